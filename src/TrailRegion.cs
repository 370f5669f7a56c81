using System.Collections.Generic;
using UnityEngine;

namespace Trails
{
    /// The networked record of wear for one area: the host writes its cells into the object's
    /// data, every peer reads them back, and the grass around the area is reset when the
    /// thinning of its cells changes.
    internal sealed class TrailRegion : MonoBehaviour
    {
        internal static readonly Dictionary<long, TrailRegion> Loaded = new Dictionary<long, TrailRegion>();

        ZNetView view;
        long key;
        bool registered;
        /// <summary>
        /// MaxValue, so the first Refresh reads unless the ZDO's revision is MaxValue too.
        /// </summary>
        uint revision = uint.MaxValue;
        // Bumped whenever the cells are read anew, so a step knows its shortcut is out of date.
        internal int Version;
        internal RegionData Data = new RegionData();
        float nextCheck;
        float grassAt = -1f;
        /// <summary>
        /// Far in the past, so the first grass reset is not held back: Max(time, -90) is time.
        /// </summary>
        float lastGrass = -100f;
        int thinning;

        void Awake()
        {
            view = GetComponent<ZNetView>();
            // Without a valid ZDO there is no key, so the object stays out of Loaded.
            if (view == null || !view.IsValid()) return;
            key = view.GetZDO().GetLong(Prefabs.KeyHash);
            Loaded[key] = this;
            registered = true;
            Refresh();
        }

        void OnDestroy()
        {
            // Removed only if it is still the entry, since a newer object with the same key may
            // have taken the slot.
            if (registered && Loaded.TryGetValue(key, out var me) && me == this)
                Loaded.Remove(key);
        }

        void Update()
        {
            var now = Time.time;
            if (grassAt >= 0f && now >= grassAt)
            {
                grassAt = -1f;
                if (ClutterSystem.instance != null && Plugin.Thinning.Value)
                    ClutterSystem.instance.ResetGrass(transform.position, 24f);
            }
            // The ZDO is checked at most once a second.
            if (now < nextCheck) return;
            nextCheck = now + 1f;
            try { Refresh(); } catch (System.Exception error) { Plugin.Debug("region: " + error.Message); }
        }

        void Refresh()
        {
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || zdo.DataRevision == revision) return;
            // Taken before reading, so data that fails to read is not tried again until the ZDO
            // changes.
            revision = zdo.DataRevision;
            Data = RegionData.Read(zdo.GetByteArray(Prefabs.CellsHash));
            Version++;

            var mark = 0;
            // Thinning counts in eighths, so a wear change inside one eighth does not reset grass.
            // The sum wraps freely and follows the dictionary's order.
            foreach (var pair in Data.Cells) mark = mark * 31 + pair.Key * 7 + (int)(Stages.Thin(pair.Value.Wear) * 8f);
            if (mark == thinning) return;
            thinning = mark;
            // The grass is reset at most once every ten seconds.
            if (grassAt < 0f) grassAt = Mathf.Max(Time.time, lastGrass + 10f);
            // A reset at 100 s and a change at 103 s schedule the next reset at 110 s.
            lastGrass = grassAt;
        }

        // Wear at a place: the weighted average of the cells under a small brush; Sample also
        // gives the strongest road among the cells that weigh over half.
        internal static float WearAt(Vector3 world)
        {
            return Sample(world, out _);
        }

        /// <summary>
        /// One list shared by every call, filled anew by Grid.Brush.
        /// </summary>
        static readonly List<KeyValuePair<long, float>> brush = new List<KeyValuePair<long, float>>();
        internal static float Sample(Vector3 world, out byte road)
        {
            road = 0;
            if (Loaded.Count == 0 || !Surface.ToGrid(world, out var x, out var y, out var z)) return 0f;
            var flat = Surface.Flat;
            Grid.Brush(x, y, z, 0.3, flat, brush);
            var sum = 0f;
            var weight = 0f;
            // No region yet. The lookup is kept while consecutive brush cells share a region.
            var region = long.MinValue;
            TrailRegion source = null;
            foreach (var pair in brush)
            {
                var areaKey = Grid.RegionOf(pair.Key);
                if (areaKey != region)
                {
                    region = areaKey;
                    Loaded.TryGetValue(region, out source);
                }
                // Every brush cell weighs in, even without a loaded region or cell, so missing
                // cells count as zero wear. Weights 0.6 and 0.4, with wear 45 on the first only,
                // give 27.
                weight += pair.Value;
                if (source != null && source.Data.Cells.TryGetValue(Grid.Local(pair.Key), out var cell))
                {
                    sum += cell.Wear * pair.Value;
                    if (pair.Value > 0.5f && cell.Road > road) road = cell.Road;
                }
            }
            return weight > 0f ? sum / weight : 0f;
        }
    }
}
