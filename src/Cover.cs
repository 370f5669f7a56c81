using System.Collections.Generic;
using UnityEngine;

namespace Trails
{
  /// <summary>
  /// Slow local scan for a roof over a worn cell. Every so often one region looks at its worn cells - a ray out of
  /// the ground four metres up, any piece in the way, a roof or a wall alike - and the cells whose cover reads
  /// differently from what is stored are sent on. Clients ask the host, the host writes back.
  /// </summary>
  internal static class Cover
  {
    // A pass every half second tries no more than one region, the one looked at longest ago; a region is looked at
    // again no sooner than every twenty seconds, and a quiet world costs one comparison a frame.
    const float Every = 0.5f, RegionEvery = 20f, Above = 4f;
    static float next;
    static int mask;
    static readonly Dictionary<long, float> checkedAt = new Dictionary<long, float>();
    static readonly List<KeyValuePair<ushort, bool>> changes = new List<KeyValuePair<ushort, bool>>();

    internal static void Clear()
    {
      checkedAt.Clear();
    }

    internal static void Update()
    {
      var now = Time.time;
      if (now < next || !Rules.Enabled || TrailRegion.Loaded.Count == 0 || ZRoutedRpc.instance == null) return;
      next = now + Every;
      // Resolved on the first pass that gets this far, then kept.
      if (mask == 0) mask = LayerMask.GetMask("piece", "piece_nonsolid");
      long key = 0; TrailRegion pick = null; var stalest = float.MaxValue;
      foreach (var kv in TrailRegion.Loaded)
      {
        if (kv.Value == null) continue;
        checkedAt.TryGetValue(kv.Key, out var at);
        // A region never looked at reads 0 here, so it wins over any region that has a stamp.
        if (at >= stalest) continue;
        stalest = at; key = kv.Key; pick = kv.Value;
      }
      // A stamp of 0 means never looked at, and that region goes at once. Otherwise the stalest
      // region must be at least twenty seconds old.
      if (pick == null || stalest > 0f && now - stalest < RegionEvery) return;
      // Stamped before the scan, so a region that yields no changes still waits its turn.
      checkedAt[key] = now;
      Look(key, pick);
    }

    private static void Look(long key, TrailRegion region)
    {
      // The host is the only writer of region data, whether or not it walks the trails itself: solo and host send to
      // themselves and it lands as though a client had asked.
      changes.Clear();
      var sphere = Surface.Sphere;
      foreach (var kv in region.Data.Cells)
      {
        // Roads are left to Roads.
        if (kv.Value.Road != 0) continue;
        // A lightly worn, unpainted cell that is not marked covered is left alone.
        if (kv.Value.Painted == 0 && kv.Value.Wear < Stages.ThinStart && !kv.Value.Covered) continue;
        if (!Surface.Ground(Grid.FromLocal(key, kv.Key), out var ground)) continue;
        // The ray starts just below the ground and looks straight up.
        var up = sphere ? ground.normalized : Vector3.up;
        // A mask of pieces: the trigger-only pad is not a roof.
        var roofed = Physics.Raycast(ground - up * 0.3f, up, Above + 0.3f, mask, QueryTriggerInteraction.Ignore);
        // Only cells whose reading differs from the stored flag are sent.
        if (roofed != kv.Value.Covered) changes.Add(new KeyValuePair<ushort, bool>(kv.Key, roofed));
      }
      if (changes.Count == 0) return;
      var pkg = new ZPackage();
      pkg.Write(key);
      pkg.Write(changes.Count);
      // The cell key is widened to int on the wire. The reader must take an int for it, then a
      // bool.
      foreach (var c in changes) { pkg.Write((int)c.Key); pkg.Write(c.Value); }
      Plugin.Debug(string.Format("cover: {0} cells of a region", changes.Count));
      // The package is rewound so the host reads it from the start, as if it had just arrived.
      if (Rules.Server) { pkg.SetPos(0); Host.Cover(pkg); return; }
      ZRoutedRpc.instance.InvokeRoutedRPC("welvotra_trails_cover", pkg);
    }
  }
}
