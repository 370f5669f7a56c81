// Plays the game's part: starts the stand-in world as a solo game, loads Trails as BepInEx does, then does what each
// line of standard input says.
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using Trails;

Chainloader.Load<Plugin>();
World.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    if (words.Length == 3 && words[0] == "walk") Console.WriteLine($"walked in {World.Walk(Number(1), Number(2)):0.0} s");
    else if (words.Length == 2 && words[0] == "wait") World.Wait(Number(1));
    else if (words.Length == 2 && words[0] == "build") Console.WriteLine(World.Build(words[1]) ? "built " + words[1] : "no piece " + words[1]);
    else if (words.Length > 0) World.Type(line);
}
World.Close();
