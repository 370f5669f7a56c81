using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Trails;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Trails.Tests
{
    /// The stand-in world with Trails loaded as BepInEx loads it, its config in a folder of its own.
    sealed class Game : IDisposable
    {
        /// <summary>
        /// Static, as the world and the plugin are process-wide. The tests run one at a time for
        /// that reason.
        /// </summary>
        static Plugin plugin;
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        /// <summary>
        /// A fresh folder per game, so no config carries over.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "trails-" + Guid.NewGuid().ToString("N"));

        internal Game(bool server = true, string config = null, string language = "English")
        {
            // Set before the plugin loads, so the plugin binds its config here.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (config != null) File.WriteAllText(ConfigFile, config);
            Console.SetOut(output);
            // One plugin at a time: the one before it goes with its patches.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            if (plugin != null) UnityEngine.Object.Destroy(plugin.gameObject);
            // Walkers.Wet is static and outlives a game, so it is reset before the next one.
            Walkers.Wet = 0f;
            // Loaded before the world starts, so its patches are in place when ZNetScene and
            // ObjectDB wake.
            plugin = Chainloader.Load<Plugin>();
            World.Start(server, language);
        }

        internal string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        internal string Log => output.ToString();
        internal static Player Player => Player.m_localPlayer;
        internal static ZRoutedRpc Rpc => ZRoutedRpc.instance;

        internal static string Status()
        {
            World.Type("trails");
            return World.Console.m_lines.Last();
        }

        internal static float Number(string status, string after)
        {
            // The label must be in the status. Only digits and dots are read, so "speed x1.10"
            // gives 1.10. The invariant culture keeps the dot under Russian.
            var at = status.IndexOf(after, StringComparison.Ordinal) + after.Length;
            var end = at;
            while (end < status.Length && (char.IsDigit(status[end]) || status[end] == '.')) end++;
            return float.Parse(status.Substring(at, end - at), System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static float Wear() => Number(Status(), "wear here ");
        internal static float Speed() => Number(Status(), "speed x");

        /// Wear stamped where the player stands, then time for the host to store it and the regions to read it.
        internal static void Stamp(float wear, float radius = 3f)
        {
            // Typed only when cheats are off, since the command toggles them.
            if (!World.Console.IsCheatsEnabled()) World.Type("devcommands");
            World.Type($"trails stamp {wear} {radius}");
            World.Wait(7f);
        }

        internal static void Go(float x, float z)
        {
            Player.transform.position = new UnityEngine.Vector3(x, 0f, z);
            World.Wait(0.5f);
        }

        /// The host's rules as a host of that version writes them.
        internal static ZPackage HostRules(int version = 5, int runBonus = 10, int staminaSaving = 15, int roadStep = 5)
        {
            var rules = new ZPackage();
            rules.Write(version);
            rules.Write(true);
            rules.Write(runBonus);
            rules.Write(staminaSaving);
            rules.Write(false);
            rules.Write(true);
            rules.Write(roadStep);
            rules.Write(true);
            rules.Write(true);
            rules.Write(false);
            return rules;
        }

        /// Off a crop at the origin and back on it, standing still long enough to be sampled each time.
        internal static void StepOffAndOn()
        {
            World.Walk(3f, 0f);
            World.Wait(0.3f);
            World.Walk(0f, 0f);
            World.Wait(0.3f);
        }

        /// The last message sent to other peers under that name.
        internal static ZPackage Sent(string method) => Rpc.m_sent.Last(m => m.method == method).package;

        /// Surface and Pens look the other mods up once: here they look again.
        internal static void LookAgain()
        {
            // These statics outlive a game. Cleared here, the next query looks the mods up again.
            foreach (var type in new[] { typeof(Surface), typeof(Pens) })
                type.GetField("looked", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            typeof(Surface).GetField("sphereFrame", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, -1);
            typeof(Surface).GetField("active", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        public void Dispose()
        {
            World.Close();
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }
    }
}
