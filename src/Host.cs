/*
 * Keeps per-cell trail wear, road levels and painted stages on the server, grouped into regions
 * that are each saved as one persistent ZDO holding the serialized cells. Clients send steps,
 * road, cover and painted reports by routed RPC. Add, SetRoad, Scale and Cover change the
 * in-memory data and mark a region Dirty, and where wear changes also Unpainted. Update runs every
 * frame: it decays wear and sows roadside plants each minute, writes dirty regions back every five
 * seconds, and each second hands painting jobs to a nearby player. That player's Painted report
 * frees the region so its cells are checked again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Trails {
  // Trail wear per cell, kept in one saved object per region. Runs on the server.
  internal static class Host {
    internal const string StepsRpc = "welvotra_trails_steps";
    internal const string PaintedRpc = "welvotra_trails_painted";
    internal const string RoadRpc = "welvotra_trails_road";
    internal const string CoverRpc = "welvotra_trails_cover";

    /// <summary>
    /// Filled lazily by Index from the world's region ZDOs and extended by Get. Flush removes
    /// regions whose cells were all pruned away.
    /// </summary>
    private static readonly Dictionary<long, Region> regions = new Dictionary<long, Region>();
    private static readonly System.Random random = new System.Random();
    /// <summary>
    /// Set once Index has scanned the world. Clear resets it so the next access scans again.
    /// </summary>
    private static bool indexed;
    /// <summary>
    /// Time.time deadlines for Update. They start at 0, so all three tasks run on the first call.
    /// </summary>
    private static float nextFlush;
    private static float nextDecay;
    private static float nextJobs;
    /// <summary>
    /// Game time of the previous Decay. It stays -1 until the first Decay call, which only records
    /// the time.
    /// </summary>
    private static double lastDecayTime = -1;
    private const float FlushEvery = 5f;
    private const float DecayEvery = 60f;
    // A job must be done this long before it is handed out again. It is also the most one step
    // may carry.
    private const float JobTimeout = 20f;
    // How near a player must be to paint a region.
    private const float PainterReach = 80f;
    // The most trail cells one job may fix.
    private const int JobCells = 96;

    // Plants that may come up beside a worn trail, by biome.
    private static readonly Dictionary<Heightmap.Biome, string[]> roadside =
      new Dictionary<Heightmap.Biome, string[]> {
        { Heightmap.Biome.Meadows, new[] { "Pickable_Dandelion", "Pickable_Dandelion", "Bush01" } },
        { Heightmap.Biome.BlackForest, new[] { "Pickable_Thistle", "Bush02_en", "Bush01" } },
        { Heightmap.Biome.Plains, new[] { "Bush01_heath" } },
      };
    private const int GraceDays = 1;

    // A region must be this many days old before anything grows beside it, may hold this many
    // plants at most, and is picked with this chance per decay tick.
    private const int RoadsideAge = 3;
    private const int RoadsideMax = 4;
    private const float RoadsideChance = 1f / 30f;

    /// <summary>
    /// Each handler does nothing unless this machine is the server, so registering the same names
    /// on clients is harmless.
    /// </summary>
    internal static void Register(ZRoutedRpc rpc) {
      rpc.Register<ZPackage>(StepsRpc, (sender, pkg) => { if (Rules.Server) Steps(pkg); });
      rpc.Register<ZPackage>(PaintedRpc, (sender, pkg) => { if (Rules.Server) Painted(pkg); });
      rpc.Register<ZPackage>(RoadRpc, (sender, pkg) => { if (Rules.Server) Road(pkg); });
      rpc.Register<ZPackage>(CoverRpc, (sender, pkg) => { if (Rules.Server) Cover(pkg); });
    }

    /// <summary>
    /// Drops the cached regions without touching their ZDOs. The next access rescans the world, and
    /// the next Decay only records its start time.
    /// </summary>
    internal static void Clear() { regions.Clear(); indexed = false; lastDecayTime = -1; }
    internal static int RegionCount { get { Index(); return regions.Count; } }

    /// <summary>
    /// Falls back to 1800 seconds when there is no environment manager or the day length is not
    /// positive.
    /// </summary>
    private static double DayLength =>
      EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
        ? EnvMan.instance.m_dayLengthSec : 1800.0;
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
    /// <summary>
    /// Whole game days elapsed, truncated to 16 bits. Day comparisons elsewhere subtract in ushort
    /// so they survive wrap-around.
    /// </summary>
    private static ushort Today => (ushort)(long)(Now / DayLength);

    private static void Index() {
      if (indexed || ZDOMan.instance == null) return;
      indexed = true;
      int duplicates = 0;
      // When two region objects share a key, the first one met is kept and the others are only
      // counted.
      foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) {
        if (zdo.GetPrefab() != Prefabs.RegionHash) continue;
        long key = zdo.GetLong(Prefabs.KeyHash, 0);
        if (regions.ContainsKey(key)) { duplicates++; continue; }
        // Cells are decoded once here. After that the in-memory Data is what counts, and the byte
        // array is only rewritten by Flush.
        regions[key] = new Region { Zdo = zdo, Data = RegionData.Read(zdo.GetByteArray(Prefabs.CellsHash, null)) };
      }
      Plugin.Log(string.Format("trails: {0} regions in the world", regions.Count)
        + (duplicates > 0 ? string.Format(", {0} duplicates ignored", duplicates) : ""));
    }

    /// <summary>
    /// Returns the cached region if its ZDO is still valid. Otherwise, with create set, it makes a
    /// persistent region ZDO placed by Surface.RegionPoint near the given point, stamps it with the
    /// key and today's day as its birth, and replaces the cache entry. With create unset, a missing
    /// or stale region gives null.
    /// </summary>
    private static Region Get(long key, Vector3 near, bool create) {
      Index();
      Region found;
      if (regions.TryGetValue(key, out found) && found.Zdo != null && found.Zdo.IsValid()) return found;
      if (!create) return null;
      ZDO zdo = ZDOMan.instance.CreateNewZDO(Surface.RegionPoint(key, near), Prefabs.RegionHash);
      zdo.Persistent = true;
      zdo.SetType(ZDO.ObjectType.Default);
      zdo.SetPrefab(Prefabs.RegionHash);
      zdo.Set(Prefabs.KeyHash, key);
      zdo.Set(Prefabs.BornHash, (int)Today, false);
      found = new Region { Zdo = zdo, Data = new RegionData() };
      regions[key] = found;
      return found;
    }

    /// <summary>
    /// Biome and soil are sampled once from the region's ZDO position and then cached. A region
    /// without a ZDO stays unknown.
    /// </summary>
    private static void Know(Region r) {
      if (r.SoilKnown || r.Zdo == null) return;
      r.SoilKnown = true;
      r.Biome = Surface.Biome(r.Zdo.GetPosition());
      r.Soil = Surface.SoilOf(r.Biome);
    }

    // ---- spending steps -------------------------------------------------------------------

    private static void Steps(ZPackage pkg) {
      try {
        // Package layout: anchor position, count, then that many (cell key, wear) pairs. A short
        // package throws partway through and is only logged.
        Vector3 anchor = pkg.ReadVector3();
        int n = pkg.ReadInt();
        // Capacity is capped at 4096 so a huge count cannot force a large preallocation.
        var cells = new List<KeyValuePair<long, float>>(Mathf.Min(n, 4096));
        for (int i = 0; i < n; i++) cells.Add(new KeyValuePair<long, float>(pkg.ReadLong(), pkg.ReadSingle()));
        Add(anchor, cells);
      } catch (Exception e) { Plugin.Warn("steps: " + e.Message); }
    }

    internal static void Add(Vector3 anchor, IEnumerable<KeyValuePair<long, float>> cells) {
      if (!Rules.Enabled || ZDOMan.instance == null) return;
      // The WearSpeed setting, clamped into the table's range, picks the multiplier for every
      // amount.
      float scale = Plugin.WearScales[Mathf.Clamp((int)Plugin.WearSpeed.Value, 0, Plugin.WearScales.Length - 1)];
      ushort today = Today;
      Region last = null;
      long lastKey = long.MinValue;
      foreach (KeyValuePair<long, float> step in cells) {
        // Rejects zero, negative and NaN amounts, since NaN fails the > test.
        if (!(step.Value > 0)) continue;
        // An amount above JobTimeout (20) is dropped whole, not clamped. Stamp splits its input to
        // stay within this limit.
        if (step.Value > JobTimeout) continue;
        long rk = Grid.RegionOf(step.Key);
        // Consecutive cells usually share a region, so the lookup is reused until the region key
        // changes. Regions that don't exist yet are created here.
        if (rk != lastKey) { lastKey = rk; last = Get(rk, anchor, true); }
        last.Data.Add(Grid.Local(step.Key), step.Value * scale, today);
        // Dirty queues the region for Flush, and Unpainted makes Jobs compare its stages.
        last.Dirty = last.Unpainted = true;
      }
    }

    internal static void Cover(ZPackage pkg) {
      try {
        // Layout: region key, count, then (int local, bool covered) pairs. Every pair is read even
        // when the region is unknown, and no region is created.
        long key = pkg.ReadLong();
        int n = pkg.ReadInt();
        Index();
        Region region;
        regions.TryGetValue(key, out region);
        int changed = 0;
        for (int i = 0; i < n; i++) {
          ushort local = (ushort)pkg.ReadInt();
          bool covered = pkg.ReadBool();
          if (region != null && region.Data.SetCovered(local, covered)) changed++;
        }
        // Only Dirty is set, because covering does not change wear.
        if (changed > 0) { region.Dirty = true; Plugin.Debug(string.Format("cover: {0} cells of a region changed", changed)); }
      } catch (Exception e) { Plugin.Warn("cover: " + e.Message); }
    }

    private static void Road(ZPackage pkg) {
      try { SetRoad(pkg.ReadVector3(), pkg.ReadSingle(), pkg.ReadByte()); }
      catch (Exception e) { Plugin.Warn("road: " + e.Message); }
    }

    // Levels: 0 none, otherwise the cell keeps the highest level it was given.
    internal static int SetRoad(Vector3 world, float radius, byte level) {
      double x, y, z;
      // Returns 0 when there is no ZDO manager or the point has no grid position.
      if (ZDOMan.instance == null || !Surface.ToGrid(world, out x, out y, out z)) return 0;
      var list = new List<KeyValuePair<long, float>>();
      // Shrinks the radius by 0.9, never below zero; a radius of 3 brushes 2.1.
      Grid.Brush(x, y, z, Mathf.Max(0f, radius - 0.9f), Surface.Flat, list);
      int changed = 0; Region last = null; long lastKey = long.MinValue;
      foreach (var step in list) {
        long rk = Grid.RegionOf(step.Key);
        // Regions are created only when setting a road. Clearing (level 0) skips cells whose
        // region does not exist.
        if (rk != lastKey) { lastKey = rk; last = Get(rk, world, level > 0); }
        if (last == null) continue;
        ushort local = Grid.Local(step.Key);
        RegionData.Cell was;
        last.Data.Cells.TryGetValue(local, out was);
        // Level 0 clears the road. Otherwise the higher level wins, so stamping level 1 over a
        // level 3 cell leaves 3.
        byte now = level == 0 ? (byte)0 : (byte)Mathf.Max(was.Road, level);
        // A cell absent from the region is always passed to SetRoad and counted, even at level 0.
        if (now != was.Road || !last.Data.Cells.ContainsKey(local)) {
          last.Data.SetRoad(local, now);
          last.Dirty = true;
          changed++;
        }
      }
      return changed;
    }

    // Adds wear over a brush, split into steps no larger than one step may carry.
    internal static int Stamp(Vector3 world, float radius, float amount) {
      double x, y, z;
      if (!Surface.ToGrid(world, out x, out y, out z)) return 0;
      var brush = new List<KeyValuePair<long, float>>();
      Grid.Brush(x, y, z, radius, Surface.Flat, brush);
      var list = new List<KeyValuePair<long, float>>();
      foreach (var step in brush)
        list.Add(new KeyValuePair<long, float>(step.Key, Mathf.Clamp01(step.Value * 1.5f)));
      // Splits the amount into chunks no larger than JobTimeout so each step passes Add's limit.
      // An amount of 50 becomes Adds of 20, 20 and 10 over the whole brush.
      for (float left = amount; left > 0f; left -= JobTimeout) {
        float share = Mathf.Min(JobTimeout, left);
        var part = new List<KeyValuePair<long, float>>();
        foreach (var step in list) part.Add(new KeyValuePair<long, float>(step.Key, step.Value * share));
        Add(world, part);
      }
      // Returns the number of brush cells, not the number of Add calls.
      return list.Count;
    }

    // Multiplies the wear of every cell within the radius, and clears roads there if asked.
    internal static int Scale(Vector3 world, float radius, float factor, bool roads = false) {
      double x, y, z;
      if (!Surface.ToGrid(world, out x, out y, out z)) return 0;
      Index();
      int changed = 0;
      foreach (KeyValuePair<long, Region> entry in regions) {
        // Scans every cell of every loaded region. The keys are copied because each matching cell
        // struct is written back into the dictionary inside the loop.
        foreach (ushort local in new List<ushort>(entry.Value.Data.Cells.Keys)) {
          // With Surface.Flat, the query height passed to Distance is 0.
          if (Grid.Distance(Grid.FromLocal(entry.Key, local), x, Surface.Flat ? 0d : y, z) > radius) continue;
          RegionData.Cell cell = entry.Value.Data.Cells[local];
          cell.Wear *= factor;
          if (roads) cell.Road = 0;
          entry.Value.Data.Cells[local] = cell;
          entry.Value.Dirty = entry.Value.Unpainted = true;
          // Every cell in range counts as changed, even with a factor of 1.
          changed++;
        }
      }
      return changed;
    }

    private static void Painted(ZPackage pkg) {
      try {
        // Layout: region key, count, then (ushort local, byte stage) pairs, as both PaintedHere
        // and Painter.Report write them. Stages are stored only for cells still present, and the
        // region is never created.
        long key = pkg.ReadLong();
        int n = pkg.ReadInt();
        Region region = Get(key, Vector3.zero, false);
        for (int i = 0; i < n; i++) {
          ushort local = pkg.ReadUShort();
          byte stage = pkg.ReadByte();
          RegionData.Cell cell;
          if (region != null && region.Data.Cells.TryGetValue(local, out cell)) {
            cell.Painted = stage;
            region.Data.Cells[local] = cell;
            region.Dirty = true;
          }
        }
        // Clearing JobUntil lets Jobs send to this region again at once. Unpainted makes Jobs
        // re-check it, so cells whose wear moved during painting are caught. A region with nothing
        // left to change then drops the flag.
        if (region != null) { region.JobUntil = 0f; region.Unpainted = true; }
      } catch (Exception e) { Plugin.Warn("painted: " + e.Message); }
    }

    internal static void PaintedHere(long key, List<KeyValuePair<ushort, byte>> done) {
      // Builds the same package the routed RPC carries and rewinds it, so the server's own painter
      // is parsed by the same code.
      ZPackage pkg = new ZPackage();
      pkg.Write(key);
      pkg.Write(done.Count);
      foreach (KeyValuePair<ushort, byte> c in done) { pkg.Write(c.Key); pkg.Write(c.Value); }
      pkg.SetPos(0);
      Painted(pkg);
    }

    internal static void Update() {
      // Only runs on the server. Each deadline is set from the current time, so a long frame
      // delays a task rather than running it twice.
      if (!Rules.Server || ZDOMan.instance == null || ZNet.instance == null) return;
      float now = Time.time;
      if (now >= nextDecay) {
        nextDecay = now + DecayEvery;
        Decay();
        Roadside();
      }
      if (now >= nextFlush) {
        nextFlush = now + FlushEvery;
        Flush();
      }
      if (now >= nextJobs) {
        nextJobs = now + 1f;
        Jobs();
      }
    }

    private static bool Snowing(Vector3 point) {
      Player player = Player.m_localPlayer;
      // Reads the weather only from the local player's environment. It answers false unless this
      // machine has a player within 300 metres of the point (90000 is 300 squared). An environment
      // name containing snow counts as snowing.
      if (player == null || EnvMan.instance == null || (player.transform.position - point).sqrMagnitude > 90000f) return false;
      EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
      return env != null && env.m_name != null && env.m_name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static void Decay() {
      double now = Now;
      // The first call only records the time, so wear starts decaying from the second tick.
      if (lastDecayTime < 0) { lastDecayTime = now; return; }
      // Elapsed game time in days; with 1800-second days, 60 game seconds gives 1/30 of a day.
      double days = (now - lastDecayTime) / DayLength;
      lastDecayTime = now;
      double halfLife = Plugin.HalfLives[Mathf.Clamp((int)Plugin.Regrowth.Value, 0, Plugin.HalfLives.Length - 1)];
      // A half-life of zero or less from the Regrowth setting turns decay off.
      if (halfLife <= 0 || days <= 0) return;
      Index();
      ushort today = Today;
      foreach (Region r in regions.Values) {
        Know(r);
        // Snow soil is passed the snowing flag only while snow falls near the local player.
        double factor = Soils.HalfLifeFactor(r.Soil, r.Soil == Soil.Snow && r.Zdo != null && Snowing(r.Zdo.GetPosition()));
        if (r.Data.Decay(today, days, halfLife * factor, GraceDays)) r.Dirty = r.Unpainted = true;
      }
    }

    private static void Roadside() {
      // Each minute every region has a 1 in 30 chance to be considered. It must be in a biome from
      // the table, hold fewer than RoadsideMax plants, be at least RoadsideAge days old and have a
      // player within reach. At most 4 plants are sent per tick.
      if (!Plugin.Roadside.Value || !Rules.Enabled) return;
      ushort today = Today;
      int sown = 0;
      foreach (KeyValuePair<long, Region> entry in regions) {
        Region r = entry.Value;
        if (r.Zdo == null || !r.Zdo.IsValid() || random.NextDouble() > RoadsideChance) continue;
        Know(r);
        string[] kinds;
        if (!roadside.TryGetValue(r.Biome, out kinds) || r.Zdo.GetInt(Prefabs.FlowersHash, 0) >= RoadsideMax) continue;
        // Takes ownership before writing the ZDO, as Flush does.
        if (r.Zdo.GetOwner() != ZDOMan.GetSessionID()) r.Zdo.SetOwner(ZDOMan.GetSessionID());
        // A region without a recorded birth is stamped with today, so its age starts now.
        if (r.Zdo.GetInt(Prefabs.BornHash, -1) < 0) r.Zdo.Set(Prefabs.BornHash, (int)today, false);
        // Age in 16-bit days: born 65534 and today 1 gives 3, so wrap-around still passes.
        if ((ushort)(today - (ushort)r.Zdo.GetInt(Prefabs.BornHash, today)) < RoadsideAge) continue;
        long cell = Edge(entry.Key, r.Data);
        if (cell == 0) continue;
        long painter = Painter(r.Zdo.GetPosition());
        if (painter == 0) continue;
        int hash = kinds[random.Next(kinds.Length)].GetStableHashCode();
        // The count goes up when the request is sent, whether or not the painter manages to place
        // the plant.
        r.Zdo.Set(Prefabs.FlowersHash, r.Zdo.GetInt(Prefabs.FlowersHash, 0) + 1, false);
        ZPackage pkg = new ZPackage();
        pkg.Write(cell);
        pkg.Write(hash);
        // When the host itself is the painter, the package is rewound and handed over directly
        // instead of routed.
        if (painter == ZDOMan.GetSessionID()) { pkg.SetPos(0); Trails.Painter.Grow(painter, pkg); }
        else ZRoutedRpc.instance.InvokeRoutedRPC(painter, Trails.Painter.GrowRpc, pkg);
        if (++sown >= 4) return;
      }
    }

    // A cell a few cells off a well-worn one that is itself neither worn nor a road, or 0.
    private static long Edge(long region, RegionData data) {
      var worn = new List<ushort>();
      // Candidates are cells whose wear reaches the fourth paint threshold and that carry no road.
      foreach (KeyValuePair<ushort, RegionData.Cell> c in data.Cells)
        if (c.Value.Wear >= Stages.PaintSteps[3] && c.Value.Road == 0) worn.Add(c.Key);
      if (worn.Count == 0) return 0;
      // Up to 12 random tries. Each picks a candidate and an offset of -3 to 3 on x and z, and
      // rejects offsets under 2 on both axes, so the target lies 2 or 3 cells off on at least one
      // axis.
      for (int tries = 0; tries < 12; tries++) {
        int cx, cy, cz;
        Grid.Unpack(Grid.FromLocal(region, worn[random.Next(worn.Count)]), out cx, out cy, out cz);
        int dx = random.Next(-3, 4), dz = random.Next(-3, 4);
        if (Math.Abs(dx) < 2 && Math.Abs(dz) < 2) continue;
        long cell = Grid.Key(cx + dx, cy, cz + dz);
        long rk = Grid.RegionOf(cell);
        Region other;
        // The target may fall in a neighbouring region. A region that isn't loaded counts as bare
        // ground.
        RegionData there = rk == region ? data : regions.TryGetValue(rk, out other) ? other.Data : null;
        RegionData.Cell was;
        // Accepted when no region or cell exists there, or when the cell's wear is below ThinStart
        // (or NaN) and it is not a road.
        if (there == null || !there.Cells.TryGetValue(Grid.Local(cell), out was) || !(was.Wear >= Stages.ThinStart) && was.Road == 0)
          return cell;
      }
      return 0;
    }

    // ---- sending changes out --------------------------------------------------------------

    private static void Flush() {
      // Empty regions are collected and destroyed after the loop, since the dictionary can't
      // change while it is being enumerated.
      empty.Clear();
      long me = ZDOMan.GetSessionID();
      foreach (KeyValuePair<long, Region> entry in regions) {
        Region r = entry.Value;
        if (!r.Dirty || r.Zdo == null || !r.Zdo.IsValid()) continue;
        r.Dirty = false;
        if (r.Zdo.GetOwner() != me) r.Zdo.SetOwner(me);
        r.Data.Prune();
        if (r.Data.Cells.Count == 0) empty.Add(entry.Key);
        else r.Zdo.Set(Prefabs.CellsHash, r.Data.Write());
      }
      // A region whose cells were all pruned loses its ZDO. A later step there creates a new one
      // through Get.
      foreach (long k in empty) { ZDOMan.instance.DestroyZDO(regions[k].Zdo); regions.Remove(k); }
    }

    /// <summary>
    /// Scratch lists reused on every call to Flush and Jobs.
    /// </summary>
    private static readonly List<long> empty = new List<long>();
    private static readonly List<KeyValuePair<ushort, byte>> job = new List<KeyValuePair<ushort, byte>>();

    /// <summary>
    /// For each Unpainted region whose last job has expired, compares each cell's painted stage
    /// with what Stages.Paint wants for its wear, soil cap and road flag, collecting up to 96
    /// differences.
    /// </summary>
    private static void Jobs() {
      float now = Time.time;
      int sent = 0;
      foreach (KeyValuePair<long, Region> entry in regions) {
        Region r = entry.Value;
        if (!r.Unpainted || now < r.JobUntil || r.Zdo == null || !r.Zdo.IsValid()) continue;
        Know(r);
        int max = Soils.MaxPaint(r.Soil);
        job.Clear();
        foreach (KeyValuePair<ushort, RegionData.Cell> c in r.Data.Cells) {
          int stage = Stages.Paint(c.Value.Wear, c.Value.Painted, max, c.Value.Road != 0);
          if (stage != c.Value.Painted) job.Add(new KeyValuePair<ushort, byte>(c.Key, (byte)stage));
          if (job.Count >= JobCells) break;
        }
        // Nothing differs, so the region counts as painted until something marks it again.
        if (job.Count == 0) { r.Unpainted = false; continue; }
        long painter = Painter(r.Zdo.GetPosition());
        // No player near. The region stays flagged and is retried next second, with no timeout
        // set.
        if (painter == 0) continue;
        // The region is not sent again until Painted arrives or 20 seconds pass.
        r.JobUntil = now + JobTimeout;
        ZPackage pkg = new ZPackage();
        // Layout: region key, count, then per cell its local index, current stage and target
        // stage, as Painter.Accept reads them.
        pkg.Write(entry.Key);
        pkg.Write(job.Count);
        foreach (KeyValuePair<ushort, byte> c in job) {
          pkg.Write(c.Key);
          pkg.Write(r.Data.Cells[c.Key].Painted);
          pkg.Write(c.Value);
        }
        if (painter == ZDOMan.GetSessionID()) { pkg.SetPos(0); Trails.Painter.Accept(painter, pkg); }
        else ZRoutedRpc.instance.InvokeRoutedRPC(painter, Trails.Painter.PaintRpc, pkg);
        // At most 8 regions are sent per call.
        if (++sent >= 8) return;
      }
    }

    // The nearest ready player within reach of the point, the host first, or 0.
    private static long Painter(Vector3 point) {
      // The host's own player wins whenever it is within 80 metres, even if a peer is closer.
      // Otherwise the nearest ready peer by its reference position is chosen, compared by squared
      // distance with a strict less-than.
      float best = PainterReach * PainterReach;
      long found = 0;
      Player local = Player.m_localPlayer;
      if (local != null && (local.transform.position - point).sqrMagnitude < best) return ZDOMan.GetSessionID();
      foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
        if (peer == null || !peer.IsReady()) continue;
        float d = (peer.m_refPos - point).sqrMagnitude;
        if (d < best) { best = d; found = peer.m_uid; }
      }
      return found;
    }

    internal static string Report(Vector3 world) {
      // Counts every cell in every region, along with those having any painted stage and any road
      // level.
      Index();
      int cells = 0, painted = 0, roads = 0;
      foreach (Region r in regions.Values)
        foreach (RegionData.Cell c in r.Data.Cells.Values) {
          cells++;
          if (c.Painted > 0) painted++;
          if (c.Road > 0) roads++;
        }
      return string.Format("regions {0}, cells {1}, painted {2}, road cells {3}", regions.Count, cells, painted, roads);
    }

    /// <summary>
    /// Cached state for one region. Dirty means the cells must be written back to Zdo. Unpainted
    /// (true when created) means Jobs should compare stages. JobUntil is the Time.time before which
    /// no new job is sent.
    /// </summary>
    private sealed class Region {
      internal ZDO Zdo;
      internal RegionData Data;
      internal bool Dirty;
      internal bool SoilKnown;
      internal Soil Soil;
      internal Heightmap.Biome Biome;
      internal float JobUntil;
      internal bool Unpainted = true;
    }
  }
}
