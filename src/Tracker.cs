using System;
using System.Collections.Generic;

namespace Trails;

/// <summary>One walker's feet: turns the way walked between two samples into cell wear, once a crossing.</summary>
internal sealed class Tracker
{
    /// <summary>Farther than this between two samples is no step but a teleport.</summary>
    private const double Jump = 10.0;
    /// <summary>How far apart the way between two samples is brushed.</summary>
    private const double Spacing = 0.25;

    /// <summary>The cells under the foot since it came onto them, with the highest weight each had.</summary>
    private readonly Dictionary<long, float> under = new Dictionary<long, float>();
    private readonly List<KeyValuePair<long, float>> brush = new List<KeyValuePair<long, float>>();
    private readonly HashSet<long> here = new HashSet<long>();
    private readonly List<long> left = new List<long>();
    private bool started;
    private double lastX, lastY, lastZ;

    internal void MoveTo(double x, double y, double z, double radius, bool flat, float weight, Dictionary<long, float> pending)
    {
        double dx = x - lastX, dy = flat ? 0 : y - lastY, dz = z - lastZ;
        double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (!started || distance > Jump)
        {
            under.Clear();
            started = true;
            lastX = x; lastY = y; lastZ = z;
            return;
        }

        // The way from the last sample to this one, brushed so that a fast walker leaves no gaps; the last brush is
        // what is under the foot now.
        int steps = Math.Max(1, (int)Math.Ceiling(distance / Spacing));
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps;
            Grid.Brush(lastX + dx * t, lastY + dy * t, lastZ + dz * t, radius, flat, brush);
            foreach (KeyValuePair<long, float> cell in brush)
                if (!under.TryGetValue(cell.Key, out float before) || cell.Value > before)
                    under[cell.Key] = cell.Value;
        }
        lastX = x; lastY = y; lastZ = z;

        // A cell the foot has left is crossed: it counts once, with the highest weight it had.
        here.Clear();
        foreach (KeyValuePair<long, float> cell in brush)
            here.Add(cell.Key);
        left.Clear();
        foreach (long key in under.Keys)
            if (!here.Contains(key)) left.Add(key);
        foreach (long key in left)
        {
            pending.TryGetValue(key, out float wear);
            pending[key] = wear + under[key] * weight;
            under.Remove(key);
        }
    }
}
