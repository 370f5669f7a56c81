// A stand-in for two other mods, not the mods themselves: Leash's pens, laid out by whoever needs them, and
// PlanetPrototype's planet, a ball round the world's origin.
using System.Collections.Generic;
using UnityEngine;

namespace Leash
{
    public static class Api
    {
        /// Pens as centre and half size, in metres on the ground.
        public static readonly List<(Vector3 centre, float half)> Pens = new List<(Vector3, float)>();

        public static bool IsInPen(Vector3 point)
        {
            foreach (var (centre, half) in Pens)
                if (Mathf.Abs(point.x - centre.x) <= half && Mathf.Abs(point.z - centre.z) <= half) return true;
            return false;
        }
    }
}

namespace PlanetPrototype
{
    public static class PlanetApi
    {
        public static int ApiVersion { get; set; } = 2;
        public static bool Active { get; set; }
        public static float Radius { get; set; } = 1000f;
        public static Heightmap.Biome Ground { get; set; } = Heightmap.Biome.Meadows;

        public static bool OnSurface(Vector3 point) { return Mathf.Abs(point.magnitude - Radius) < 3f; }
        public static bool GroundReady(Vector3 point) { return Active; }

        public static bool GroundPoint(Vector3 near, out Vector3 point, out Vector3 normal)
        {
            normal = near.normalized;
            point = normal * Radius;
            return Active;
        }

        public static Heightmap.Biome Biome(Vector3 point) { return Ground; }
    }
}
