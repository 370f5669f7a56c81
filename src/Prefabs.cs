/*
 * Builds, once, a disabled holder kept across scenes, with the region prefab (a persistent
 * ZNetView plus TrailRegion) and one TerrainOp for every ordered pair of different paint stages.
 * Postfixes on ZNetScene.Awake and ObjectDB.Awake then add these to the game's prefab and
 * terrain-op tables, skipping any hash already present, so repeated Awakes add nothing twice.
 * Paint finds the op for moving the ground from one stage to another.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Trails
{
    /// The plugin's prefabs: terrain ops that paint the ground from one wear stage to another,
    /// and the networked object that carries the wear of one region. Everything lives under a
    /// disabled holder kept across scenes, so nothing floats around or collides.
    internal static class Prefabs
    {
        /// <summary>
        /// ZDO keys and the prefab name are hashed with GetStableHashCode, so every peer computes
        /// the same values.
        /// </summary>
        internal const string RegionName = "welvotra_trails_region";
        internal static readonly int RegionHash = RegionName.GetStableHashCode();
        internal static readonly int KeyHash = "welvotra_trails_key".GetStableHashCode();
        internal static readonly int CellsHash = "welvotra_trails_cells".GetStableHashCode();
        internal static readonly int BornHash = "welvotra_trails_born".GetStableHashCode();
        internal static readonly int FlowersHash = "welvotra_trails_flowers".GetStableHashCode();

        static GameObject holder;
        static GameObject region;
        static readonly Dictionary<int, TerrainOp> paints = new Dictionary<int, TerrainOp>();

        /// <summary>
        /// Calls Make first, so a caller such as the gravel road clone never gets a null holder.
        /// </summary>
        internal static Transform Holder { get { Make(); return holder.transform; } }

        internal static void Make()
        {
            // Makes repeated calls from Awake and Holder harmless.
            if (holder != null) return;
            holder = new GameObject("Trails prefabs");
            // Deactivated before any child is added, so the prefabs' components stay inactive.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            region = new GameObject(RegionName);
            region.transform.SetParent(holder.transform, false);
            var view = region.AddComponent<ZNetView>();
            // Persistent, so the region's ZDO is saved with the world.
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Default;
            region.AddComponent<TrailRegion>();

            for (var a = 0; a <= Stages.MaxPaint; a++)
                for (var b = 0; b <= Stages.MaxPaint; b++)
                {
                    // There is no op for staying on the same stage, and Paint(a, a) returns null.
                    if (a == b) continue;
                    var effect = new GameObject(PaintName(a, b));
                    effect.transform.SetParent(holder.transform, false);
                    var op = effect.AddComponent<TerrainOp>();
                    op.m_settings = new TerrainOp.Settings
                    {
                        m_level = false, m_raise = false, m_smooth = false, m_halfOffset = false,
                        m_paintCleared = true, m_paintHeightCheck = false,
                        m_paintType = b > a ? TerrainModifier.PaintType.Dirt : TerrainModifier.PaintType.Reset,
                        m_paintRadius = 1.5f, m_paintExp = 1f,
                        m_paintStrength = Stages.PaintStrength(a, b),
                    };
                    paints[Key(a, b)] = op;
                }
        }

        /// <summary>
        /// Packs the pair into one int, e.g. from 2 to 5 gives 37. Distinct while stages stay below
        /// 16.
        /// </summary>
        static int Key(int from, int to) { return from * 16 + to; }
        /// <summary>
        /// From 1 to 3 ends in "u13" and from 3 to 1 in "d31". The name is hashed again in
        /// RegisterObjects.
        /// </summary>
        static string PaintName(int from, int to) { return "welvotra_trails_paint_" + (to > from ? 'u' : 'd') + from + to; }
        internal static TerrainOp Paint(int from, int to) { return paints.TryGetValue(Key(from, to), out var op) ? op : null; }

        internal static void RegisterScene(ZNetScene scene)
        {
            if (scene == null || region == null) return;
            // Skips a scene that already has the region, so it is never added to m_prefabs twice.
            if (scene.m_namedPrefabs.ContainsKey(RegionHash)) return;
            scene.m_namedPrefabs[RegionHash] = region;
            scene.m_prefabs.Add(region);
        }

        internal static void RegisterObjects(ObjectDB db)
        {
            if (db == null) return;
            foreach (var op in paints.Values)
            {
                var hash = op.gameObject.name.GetStableHashCode();
                // An op already registered under the same hash is kept and not overwritten.
                if (!db.m_terrainOpsByHash.ContainsKey(hash)) db.m_terrainOpsByHash[hash] = op;
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class RegisterRegionPrefab
    {
        static void Postfix(ZNetScene __instance)
        {
            try { Prefabs.RegisterScene(__instance); } catch (System.Exception error) { Plugin.Warn("region prefab: " + error.Message); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class RegisterPaintOps
    {
        static void Postfix(ObjectDB __instance)
        {
            try { Prefabs.RegisterObjects(__instance); } catch (System.Exception error) { Plugin.Warn("paint ops: " + error.Message); }
        }
    }
}
