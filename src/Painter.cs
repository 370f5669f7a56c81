/*
 * Does the work on whichever machine the server picks as painter. Paint jobs and plant requests
 * arrive by RPC, or directly when the painter is the host, and are queued. Update works them off a
 * few per frame: each paint job places a terrain operation at the cell's ground point unless the
 * terrain already shows the change. The stages reached are batched per region and reported back to
 * the server, through Host.PaintedHere on the server itself and by routed RPC elsewhere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Trails {
  // Puts a trail cell's stage into the terrain near a player, and sows plants
  // beside trails, on whichever machine the server asked.
  internal static class Painter {
    internal const string PaintRpc = "welvotra_trails_paint";
    internal const string GrowRpc = "welvotra_trails_grow";
    private static readonly Queue<Job> queue = new Queue<Job>();
    /// <summary>
    /// Stages reached, keyed by region, until Report sends and clears them.
    /// </summary>
    private static readonly Dictionary<long, List<KeyValuePair<ushort, byte>>> done =
      new Dictionary<long, List<KeyValuePair<ushort, byte>>>();
    private static readonly Queue<KeyValuePair<long, int>> sowing = new Queue<KeyValuePair<long, int>>();
    private static int blockMask;
    private struct Job { internal long Host; internal long Region; internal ushort Local; internal byte From, To; }
    internal static int Sown;

    internal static void Register(ZRoutedRpc rpc) {
      rpc.Register<ZPackage>(PaintRpc, Accept);
      rpc.Register<ZPackage>(GrowRpc, Grow);
    }

    internal static void Clear() { queue.Clear(); done.Clear(); sowing.Clear(); }

    /// <summary>
    /// Reads the cell key and prefab hash written by Host.Roadside.
    /// </summary>
    internal static void Grow(long sender, ZPackage pkg) {
      // Sown from the painter's own loop, one per frame.
      try { sowing.Enqueue(new KeyValuePair<long, int>(pkg.ReadLong(), pkg.ReadInt())); }
      catch (Exception e) { Plugin.Warn("grow job: " + e.Message); }
    }

    /// <summary>
    /// Returns quietly when the prefab hash is unknown or the cell has no ground.
    /// </summary>
    private static void Sow(long cell, int hash) {
      GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
      Vector3 point;
      if (prefab == null || !Surface.Ground(cell, out point)) return;
      Vector3 up = Surface.Sphere ? point.normalized : Vector3.up;
      // The layer mask is built on first use and kept.
      if (blockMask == 0)
        blockMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default",
          "Default_small", "item", "vehicle");
      // Something already stands there.
      if (Physics.CheckSphere(point + up * 0.6f, 0.7f, blockMask, QueryTriggerInteraction.Ignore)) return;
      // Random spin about the local up, then tilted so the prefab's up matches the surface
      // direction.
      UnityEngine.Object.Instantiate(prefab, point,
        Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), up) * Quaternion.FromToRotation(Vector3.up, up));
      Sown++;
    }

    internal static void Accept(long sender, ZPackage pkg) {
      try {
        // Layout: region key, count, then (ushort local, byte from, byte to) triples. On a
        // malformed package, the jobs read so far stay queued.
        long region = pkg.ReadLong();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
          queue.Enqueue(new Job { Host = sender, Region = region, Local = pkg.ReadUShort(),
            From = pkg.ReadByte(), To = pkg.ReadByte() });
      } catch (Exception e) { Plugin.Warn("paint job: " + e.Message); }
    }

    internal static void Update() {
      if (sowing.Count > 0) {
        KeyValuePair<long, int> plant = sowing.Dequeue();
        try { Sow(plant.Key, plant.Value); } catch (Exception e) { Plugin.Warn("sow: " + e.Message); }
      }
      // Up to six jobs per frame. A job whose ground can't be found is not reported, so the host
      // sends it again after its timeout.
      for (int i = 0; i < PerFrame && queue.Count > 0; i++) {
        Job job = queue.Dequeue();
        byte now;
        try { if (Paint(job, out now)) Done(job.Region, job.Local, now); }
        catch (Exception e) { Plugin.Warn("paint: " + e.Message); }
      }
      // Painted cells are reported when the queue runs out, or every two seconds.
      if (done.Count > 0 && (queue.Count == 0 || Time.time >= nextReport)) { nextReport = Time.time + 2f; Report(); }
    }

    private static void Done(long region, ushort local, byte stage) {
      List<KeyValuePair<ushort, byte>> list;
      if (!done.TryGetValue(region, out list)) done[region] = list = new List<KeyValuePair<ushort, byte>>();
      list.Add(new KeyValuePair<ushort, byte>(local, stage));
    }

    private static void Report() {
      foreach (KeyValuePair<long, List<KeyValuePair<ushort, byte>>> entry in done) {
        if (Rules.Server) Host.PaintedHere(entry.Key, entry.Value);
        else if (ZRoutedRpc.instance != null) {
          ZPackage pkg = new ZPackage();
          pkg.Write(entry.Key);
          pkg.Write(entry.Value.Count);
          foreach (KeyValuePair<ushort, byte> c in entry.Value) { pkg.Write(c.Key); pkg.Write(c.Value); }
          ZRoutedRpc.instance.InvokeRoutedRPC(Host.PaintedRpc, pkg);
        }
      }
      done.Clear();
    }
    private const int PerFrame = 6;
    private static float nextReport;
    internal static int Painted;

    private static bool Paint(Job job, out byte now) {
      now = job.From;
      Vector3 point;
      if (!Surface.Ground(Grid.FromLocal(job.Region, job.Local), out point)) return false;
      // The stage already matches, so the current stage is reported for the host to record.
      if (job.To == job.From) return true;
      Heightmap map = Heightmap.FindHeightmap(point);
      if (map != null) {
        Color paint = map.GetPaintMask(point);
        bool higher = job.To > job.From;
        // When raising, a paint-mask green or blue above 0.3 reports the target as reached without
        // painting.
        if (higher && (paint.g > 0.3f || paint.b > 0.3f)) { now = job.To; return true; }
        // When lowering, green or blue above 0.15, or red above From/4 + 0.3 (0.8 from stage 2),
        // reports stage 0 without painting.
        if (!higher && (paint.g > 0.15f || paint.b > 0.15f || paint.r > job.From / 4f + 0.3f)) { now = 0; return true; }
      }
      TerrainOp op = Prefabs.Paint(job.From, job.To);
      // No operation exists for this pair, so the cell is reported unchanged at From.
      if (op == null) return true;
      if (ObjectDB.instance != null) Prefabs.RegisterObjects(ObjectDB.instance);
      UnityEngine.Object.Instantiate(op.gameObject, point, Quaternion.identity);
      Painted++; now = job.To;
      return true;
    }
  }
}
