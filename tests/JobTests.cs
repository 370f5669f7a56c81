using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Trails.Tests
{
    /// One test a job, through the plugin loaded into the stand-in world.
    public class JobTests
    {
        /// <summary>
        /// The newest console line, which holds the reply to whatever was typed last.
        /// </summary>
        static string Last => World.Console.m_lines.Last();

        /// <summary>
        /// Loading checks: the version appears in the log with no warning, and 14 methods are
        /// patched. The region prefab and 20 paint terrain ops are registered. The config file gets
        /// 15 settings and carries the localized host note.
        /// </summary>
        [Fact]
        public void J1_LoadBindsSettingsAppliesPatchesAndLogs()
        {
            using (var game = new Game(config: "[General]\nRunBonus = 20\n"))
            {
                Assert.Contains("Trails 0.3.0", game.Log);
                Assert.DoesNotContain("Warning", game.Log);
                Assert.Equal(14, new Harmony(Plugin.Guid).GetPatchedMethods().Count());
                Assert.NotNull(ZNetScene.instance.GetPrefab(Prefabs.RegionHash));
                Assert.Equal(20, ObjectDB.instance.m_terrainOpsByHash.Values.Count(op => op.name.StartsWith("welvotra_trails_paint_")));
                Assert.Equal(15, File.ReadAllLines(game.ConfigFile).Count(line => line.Contains(" = ")));
                Assert.Contains("В мультиплеере действует значение хоста.", File.ReadAllText(game.ConfigFile));
                Game.Stamp(45);
                Assert.Equal(1.20f, Game.Speed(), 2);
            }
            // A second game gets a fresh config folder with RunBonus 7. The same stamp then gives
            // x1.10, not the first game's x1.20, so the earlier value is not carried over.
            using (new Game(config: "[General]\nRunBonus = 7\n"))
            {
                Game.Stamp(45);
                Assert.Equal(1.10f, Game.Speed(), 2);
            }
        }

        /// <summary>
        /// Not a client, so this game is the host.
        /// </summary>
        [Fact]
        public void J2_TheHostAnswersHelloAndSendsChangedRulesAgain()
        {
            using (new Game())
            {
                // The peer must be known to ZNet before its hello arrives, so the answer can be
                // addressed to uid 2002.
                ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 2002 });
                Game.Rpc.Deliver(2002, Rules.HelloRpc, new ZPackage());
                Assert.Equal((2002L, Rules.RulesRpc), (Game.Rpc.m_sent.Last().target, Game.Rpc.m_sent.Last().method));
                // Changing a setting on the host resends the rules to everybody, not just the peer
                // that asked. The value is put back to 10 because the config entry is a static
                // shared by later tests.
                Plugin.RunBonus.Value = 20;
                Assert.Equal((ZRoutedRpc.Everybody, Rules.RulesRpc), (Game.Rpc.m_sent.Last().target, Game.Rpc.m_sent.Last().method));
                Plugin.RunBonus.Value = 10;
            }
        }

        /// <summary>
        /// The rules package is taken from a real host game first, so the client receives it in the
        /// host's own format.
        /// </summary>
        [Fact]
        public void J2_AClientWaitsForTheHostsRules()
        {
            ZPackage rules;
            using (new Game())
            {
                Game.Rpc.Deliver(2002, Rules.HelloRpc, new ZPackage());
                rules = Game.Sent(Rules.RulesRpc);
            }
            using (var game = new Game(server: false))
            {
                Assert.Contains("waiting for the host", Game.Status());
                // Seventy seconds with no answer lead to six hellos in all and a log line saying
                // the host does not answer.
                World.Wait(70f);
                Assert.Equal(6, Game.Rpc.m_sent.Count(m => m.method == Rules.HelloRpc));
                Assert.Contains("the host does not answer", game.Log);
                Game.Rpc.Deliver(World.HostID, Rules.RulesRpc, rules);
                // Delivering the same rules twice must log them once, which the single regex match
                // checks.
                Game.Rpc.Deliver(World.HostID, Rules.RulesRpc, rules);
                Assert.Single(Regex.Matches(game.Log, "host rules: trails on, run \\+10%"));
                Assert.StartsWith("trails 0.3.0: on", Game.Status());
            }
        }

        /// <summary>
        /// Each value is clamped to its range: run bonus 500 becomes 100, stamina saving -5 becomes
        /// 0, and road step 80 becomes 50. Rules of version 4 then turn the client off.
        /// </summary>
        [Fact]
        public void J2_AClientClampsTheRulesAndTurnsOffForAnotherVersion()
        {
            using (var game = new Game(server: false))
            {
                Game.Rpc.Deliver(World.HostID, Rules.RulesRpc, Game.HostRules(runBonus: 500, staminaSaving: -5, roadStep: 80));
                Assert.Equal((100, 0, 50), (Rules.RunBonus, Rules.StaminaSaving, Rules.RoadStep));
                Game.Rpc.Deliver(World.HostID, Rules.RulesRpc, Game.HostRules(version: 4));
                Assert.Contains("the host's Trails is of another version", game.Log);
                Assert.StartsWith("trails 0.3.0: off", Game.Status());
            }
        }

        /// <summary>
        /// Twenty-five round trips between x=0 and x=20 cross x=10 fifty times. Because Tracker
        /// counts a cell only when the foot leaves it, the final stop at x=10 adds nothing. The
        /// test expects 40 to 50 wear there, and none 4 m to the side.
        /// </summary>
        [Fact]
        public void J3_WalkingToAndFroWearsATrail()
        {
            using (new Game())
            {
                for (var i = 0; i < 25; i++) { World.Walk(20f, 0f); World.Walk(0f, 0f); }
                World.Walk(10f, 0f);
                // Seven seconds let the host store the wear and the regions read it before the
                // status is taken.
                World.Wait(7f);
                var status = Game.Status();
                Assert.InRange(Game.Number(status, "wear here "), 40f, 50f);
                Assert.True(Game.Number(status, "on trail ") > 0.5f);
                Assert.Equal(0f, TrailRegion.WearAt(new Vector3(10f, 0f, 4f)));
            }
        }

        /// <summary>
        /// Paint is checked in three places: the client part of the status, the part after "host:",
        /// and the heightmap's paint mask at the origin.
        /// </summary>
        [Fact]
        public void J4_WornGroundIsPainted()
        {
            using (new Game())
            {
                Game.Stamp(45);
                var status = Game.Status();
                Assert.True(Game.Number(status, "painted ") > 0);
                Assert.True(Game.Number(status.Substring(status.IndexOf("host:")), "painted ") > 0);
                Assert.True(Heightmap.FindHeightmap(Vector3.zero).GetPaintMask(Vector3.zero).r > 0.9f);
            }
        }

        /// <summary>
        /// After nine game days unwalked, Normal regrowth should leave half of the stamped 45 and
        /// Off should leave all of it. Precision 1 rounds both sides to one decimal, so 0.45 to
        /// 0.55 passes as 0.5.
        /// </summary>
        [Theory]
        [InlineData("Normal", 0.5f)]
        [InlineData("Off", 1f)]
        public void J5_AnUnwalkedTrailGrowsBack(string regrowth, float share)
        {
            using (new Game(config: $"[General]\nRegrowth = {regrowth}\n"))
            {
                Game.Stamp(45);
                World.Wait(9 * EnvMan.instance.m_dayLengthSec);
                Assert.Equal(share, Game.Wear() / 45f, 1);
            }
        }

        [Fact]
        public void J6_PlantsComeUpBesideAnOldTrail()
        {
            // Regrowth is off so the 60 wear stays put while plants are sown beside it.
            using (new Game(config: "[General]\nRegrowth = Off\n"))
            {
                // Shortening the day to 120 s makes the 3600 s wait thirty game days.
                EnvMan.instance.m_dayLengthSec = 120;
                var sown = Painter.Sown;
                Game.Stamp(60);
                World.Wait(3600f);
                Assert.True(Painter.Sown > sown);
                var plants = new[] { "Pickable_Dandelion", "Bush01" }.Select(name => name.GetStableHashCode()).ToList();
                // A dandelion or bush must have been spawned within 9 m of the stamped origin.
                Assert.Contains(ZDOMan.instance.m_objectsByID.Values, zdo => plants.Contains(zdo.GetPrefab()) && zdo.GetPosition().magnitude < 9f);
            }
        }

        /// <summary>
        /// With the host defaults, a trail of 45 gives x1.10 speed and a run stamina drain of 0.85.
        /// Gravel then gives x1.15 and stamina regen x1.25, and paving raises speed to x1.20.
        /// </summary>
        [Fact]
        public void J7_TrailsAndRoadsAreFasterAndEasier()
        {
            using (new Game())
            {
                Game.Stamp(45);
                Assert.Equal(1.10f, Game.Speed(), 2);
                var drain = 1f;
                Game.Player.m_seman.ModifyRunStaminaDrain(1f, ref drain, true);
                Assert.Equal(0.85f, drain, 2);
                // Building replaces the trail under the player with gravel; the six-second wait
                // lets the host record the road and the region read it back.
                World.Build(RoadPieces.GravelName);
                World.Wait(6f);
                Assert.Equal(1.15f, Game.Speed(), 2);
                var regen = 1f;
                Game.Player.m_seman.ModifyStaminaRegen(ref regen);
                Assert.Equal(1.25f, regen, 2);
                World.Build("paved_road");
                World.Wait(6f);
                Assert.Equal(1.20f, Game.Speed(), 2);
            }
        }

        /// <summary>
        /// Stamping with radius 6 covers a mount standing 2 m from the origin. A second mount at
        /// (50, 50) is well off the trail.
        /// </summary>
        [Fact]
        public void J7_ARiddenMountRunsFasterOnATrail()
        {
            using (new Game())
            {
                Game.Stamp(45, 6f);
                var on = World.Spawn<Character>("Lox", new Vector3(-2f, 0f, 0f));
                var off = World.Spawn<Character>("Lox", new Vector3(50f, 0f, 50f));
                foreach (var mount in new[] { on, off }) mount.m_tamed = mount.m_haveRider = true;
                World.Wait(0.5f);
                on.m_moveTarget = new Vector3(100f, 0f, 0f);
                off.m_moveTarget = new Vector3(150f, 0f, 50f);
                World.Wait(0.5f);
                // Both mounts run the same half second, so the ratio of their distances covered is
                // the speed factor: 1.10 on the trail.
                Assert.Equal(1.10f, (on.transform.position.x + 2f) / (off.transform.position.x - 50f), 2);
            }
        }

        [Fact]
        public void J8_RainTurnsAnEarthTrailToMud()
        {
            using (new Game())
            {
                // Rain is set as a wet environment after the stamp. A minute later the earth trail
                // reads as mud and is slower than bare ground.
                Game.Stamp(45);
                EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Rain", m_isWet = true };
                World.Wait(60f);
                var status = Game.Status();
                Assert.Contains("(mud)", status);
                Assert.True(Game.Number(status, "speed x") < 1f);
            }
        }

        /// <summary>
        /// On gravel a cart weighs three quarters of its base mass. Api.CartFactor reports that
        /// same 0.75.
        /// </summary>
        [Fact]
        public void J9_ACartIsLighterOnGravel()
        {
            using (new Game())
            {
                World.Build(RoadPieces.GravelName);
                World.Wait(6f);
                var cart = World.Cart(Vector3.zero);
                World.Wait(0.5f);
                Assert.Equal(0.75f * cart.m_baseMass, cart.m_body.mass, 3);
                Assert.Equal(0.75f, Api.CartFactor(cart), 3);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void J10_TamedCreaturesWearTrailsWhenAllowed(bool allowed)
        {
            // A tamed wolf walks from x=0 to x=20 at z=20 for ten seconds. Wear at its midpoint
            // appears only when TamedWear is true.
            using (new Game(config: $"[Creatures]\nTamedWear = {allowed}\n"))
            {
                var wolf = World.Spawn<Character>("Wolf", new Vector3(0f, 0f, 20f));
                wolf.m_tamed = true;
                wolf.m_moveTarget = new Vector3(20f, 0f, 20f);
                World.Wait(10f);
                Assert.Equal(allowed, TrailRegion.WearAt(new Vector3(10f, 0f, 20f)) > 0f);
            }
        }

        /// <summary>
        /// A crop is built on cultivated ground at the player's feet. Sneaking leaves it alone,
        /// while a plain step pushes its plant time forward 300 seconds. Four more off-and-on steps
        /// make five in all, which kills it.
        /// </summary>
        [Fact]
        public void J11_StepsOnACropSetItBackAndTheFifthKillsIt()
        {
            using (new Game())
            {
                World.Build("cultivate");
                var prefab = ZNetScene.instance.GetPrefab("sapling_carrot".GetStableHashCode());
                var crop = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Plant>();
                var zdo = crop.m_nview.GetZDO();
                var planted = zdo.GetLong(ZDOVars.s_plantTime);
                Game.Player.m_sneaking = true;
                // Half a second lets the player be sampled while still standing on the crop.
                World.Wait(0.5f);
                Assert.Equal(planted, zdo.GetLong(ZDOVars.s_plantTime));
                Game.Player.m_sneaking = false;
                var trampled = Walkers.Trampled;
                World.Wait(0.5f);
                Assert.Equal(planted + System.TimeSpan.FromSeconds(300).Ticks, zdo.GetLong(ZDOVars.s_plantTime));
                for (var i = 0; i < 4; i++) Game.StepOffAndOn();
                Assert.False(zdo.IsValid());
                // Unity's overloaded equality treats a destroyed component as null.
                Assert.True(crop == null);
                Assert.Equal(trampled + 5, Game.Number(Game.Status(), "trampled "));
            }
        }

        /// <summary>
        /// A 14-wear stamp of radius 4 should leave 18% to 32% of the grass found 30 m away. With
        /// thinning off both patches match, and the clutter system is never reset.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J12_GrassThinsOnWornGround(bool thinning)
        {
            using (new Game(config: $"[Visual]\nGrassThinning = {thinning}\n"))
            {
                Game.Stamp(14, 4f);
                var grass = ClutterSystem.instance;
                float worn = grass.GenerateVegPatch(Vector3.zero, 2f), beside = grass.GenerateVegPatch(new Vector3(30f, 0f, 30f), 2f);
                if (thinning) Assert.InRange(worn / beside, 0.18f, 0.32f);
                else Assert.Equal(beside, worn);
                Assert.Equal(thinning, grass.m_resets > 0);
            }
        }

        [Fact]
        public void J13_TheHoeBuildsRoads()
        {
            // Under the Russian language, the gravel piece sits just before paved_road in the
            // hoe's table, with a localized name and a cost of one Stone.
            using (new Game(language: "Russian"))
            {
                var pieces = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
                var gravel = pieces.FindIndex(piece => piece.name == RoadPieces.GravelName);
                Assert.Equal(pieces.FindIndex(piece => piece.name == "paved_road") - 1, gravel);
                var made = pieces[gravel].GetComponent<Piece>();
                Assert.Equal("Гравийная дорога", Localization.instance.Localize(made.m_name));
                Assert.Equal(("Stone", 1), (made.m_resources.Single().m_resItem.name, made.m_resources.Single().m_amount));
                // Each build overwrites the cell's road value: gravel gives 1, paving gives 2, and
                // a plain path brings it back to 0.
                foreach (var (piece, road) in new[] { (RoadPieces.GravelName, 1), ("paved_road", 2), ("path", 0) })
                {
                    World.Build(piece);
                    World.Wait(6f);
                    Assert.Equal(road, Game.Number(Game.Status(), "road "));
                }
            }
        }

        /// <summary>
        /// A 4 by 4 m slab 3 m above the stamp marks cells as covered within 30 s. Once destroyed,
        /// none stay covered.
        /// </summary>
        [Fact]
        public void J14_ARoofCoversTheTrailUnderIt()
        {
            using (new Game())
            {
                Game.Stamp(45);
                var roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
                var box = roof.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 3f, 0f);
                box.size = new Vector3(4f, 0.2f, 4f);
                World.Wait(30f);
                Assert.Contains(TrailRegion.Loaded.Values, region => region.Data.Cells.Values.Any(cell => cell.Covered));
                Object.Destroy(roof);
                World.Wait(30f);
                Assert.DoesNotContain(TrailRegion.Loaded.Values, region => region.Data.Cells.Values.Any(cell => cell.Covered));
            }
        }

        /// <summary>
        /// The player moves to (10, 10) first so that exactly one region is loaded, which Single
        /// needs. Each frame then draws one mesh with 60 vertices for every gravel cell. Turning
        /// GravelPebbles off stops the draws.
        /// </summary>
        [Fact]
        public void J15_PebblesAreDrawnOnGravel()
        {
            using (new Game())
            {
                Game.Go(10f, 10f);
                World.Build(RoadPieces.GravelName);
                World.Wait(6f);
                var cells = TrailRegion.Loaded.Values.Single().Data.Cells.Values.Count(cell => cell.Road == 1);
                var draws = Graphics.Draws;
                World.Frame();
                Assert.Equal(draws + 1, Graphics.Draws);
                Assert.Equal(60 * cells, Graphics.LastDrawn.vertexCount);
                Plugin.GravelPebbles.Value = false;
                draws = Graphics.Draws;
                World.Frame();
                Assert.Equal(draws, Graphics.Draws);
            }
        }

        [Fact]
        public void J16_TheConsoleStampsAndClearsForTheHostWithCheats()
        {
            using (new Game())
            {
                // Without devcommands the stamp is refused even on the host.
                World.Type("trails stamp 45 2");
                Assert.Equal("trails: host with devcommands only", Last);
                World.Type("devcommands");
                World.Type("trails stamp 45 2");
                Assert.Matches(@"^trails: \d+ cells \+45$", Last);
                World.Wait(7f);
                Assert.Contains("wear here 45.0", Game.Status());
                // The brush's edge gets its weight's share of the 45, not the whole of it.
                Assert.InRange(TrailRegion.WearAt(new Vector3(2f, 0f, 0f)), 25f, 35f);
                // Clearing with radius 4 removes roads as well as wear. After 15 s the emptied
                // region is no longer loaded.
                World.Type("trails clear 4");
                Assert.Matches(@"^trails: \d+ cells cleared \(roads too\)$", Last);
                World.Wait(15f);
                Assert.Contains("wear here 0.0", Game.Status());
                Assert.Contains("loaded regions 0", Game.Status());
            }
        }

        /// <summary>
        /// The planet is switched on and the cached lookups are reset. A ground box is placed so
        /// its top is at the planet radius, with the player standing there. Walking then wears a
        /// trail on the sphere grid.
        /// </summary>
        [Fact]
        public void J17_TrailsFollowAPlanet()
        {
            using (var game = new Game())
            try
            {
                PlanetPrototype.PlanetApi.Active = true;
                Game.LookAgain();
                var top = new GameObject("planet top") { layer = LayerMask.NameToLayer("terrain") };
                var ground = top.AddComponent<BoxCollider>();
                ground.center = new Vector3(0f, PlanetPrototype.PlanetApi.Radius - 50f, 0f);
                ground.size = new Vector3(200f, 100f, 200f);
                Game.Player.transform.position = new Vector3(0f, PlanetPrototype.PlanetApi.Radius, 0f);
                for (var i = 0; i < 5; i++) { World.Walk(10f, 0f); World.Walk(0f, 0f); }
                World.Walk(5f, 0f);
                World.Wait(7f);
                Assert.Contains("PlanetApi found", game.Log);
                Assert.Contains(", planet,", Game.Status());
                Assert.True(Game.Wear() > 0f);
            }
            finally
            {
                // The finally resets the static planet state even when an assertion fails, so
                // later tests see the flat grid again.
                PlanetPrototype.PlanetApi.Active = false;
                Game.LookAgain();
            }
        }

        /// <summary>
        /// A planet reporting ApiVersion 1 is logged as too old, and the grid stays flat.
        /// </summary>
        [Fact]
        public void J17_AnOlderPlanetLeavesTheFlatGrid()
        {
            using (var game = new Game())
            try
            {
                PlanetPrototype.PlanetApi.ApiVersion = 1;
                PlanetPrototype.PlanetApi.Active = true;
                Game.LookAgain();
                Assert.Contains(", flat,", Game.Status());
                Assert.Contains("PlanetApi is older than v2", game.Log);
            }
            finally
            {
                PlanetPrototype.PlanetApi.ApiVersion = 2;
                PlanetPrototype.PlanetApi.Active = false;
                Game.LookAgain();
            }
        }

        [Fact]
        public void J18_NothingWearsInsideALeashPen()
        {
            using (new Game())
            try
            {
                // The pen spans x 7 to 13 around its centre at x=10. Ground at x=3 and x=17,
                // outside it, wears, but the centre stays at zero.
                Leash.Api.Pens.Add((new Vector3(10f, 0f, 0f), 3f));
                Game.LookAgain();
                for (var i = 0; i < 5; i++) { World.Walk(20f, 0f); World.Walk(0f, 0f); }
                World.Wait(7f);
                Assert.True(TrailRegion.WearAt(new Vector3(3f, 0f, 0f)) > 0f);
                Assert.True(TrailRegion.WearAt(new Vector3(17f, 0f, 0f)) > 0f);
                Assert.Equal(0f, TrailRegion.WearAt(new Vector3(10f, 0f, 0f)));
            }
            finally
            {
                // Pens is a static list, so it is emptied whether or not the test passed.
                Leash.Api.Pens.Clear();
            }
        }

        /// <summary>
        /// Three games run in sequence, with packages carried between them. A host records the
        /// paint jobs and the region cell bytes. A client records the steps, road, painted and
        /// cover messages it would send. A new host then receives those messages as if they came
        /// from peer 2002.
        /// </summary>
        [Fact]
        public void Clients_StepsRoadsPaintAndRoofsReachTheHost()
        {
            ZPackage steps, road, job, painted, cover;
            byte[] cells;
            long key;
            using (new Game())
            {
                ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 3003, m_refPos = new Vector3(60f, 0f, 0f) });
                // Two peers at different distances. Every paint job is addressed to 2002, the one
                // 5 m from the stamp rather than 60 m away.
                ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 2002, m_refPos = new Vector3(5f, 0f, 0f) });
                World.Type("devcommands");
                World.Type("trails stamp 45 3");
                // Moving the host player far off leaves only the peer's position near the stamp.
                Game.Go(500f, 500f);
                World.Wait(7f);
                Assert.All(Game.Rpc.m_sent.Where(m => m.method == Painter.PaintRpc), m => Assert.Equal(2002L, m.target));
                job = Game.Sent(Painter.PaintRpc);
                key = TrailRegion.Loaded.Keys.First();
                cells = TrailRegion.Loaded[key].GetComponent<ZNetView>().GetZDO().GetByteArray(Prefabs.CellsHash);
            }
            using (new Game(server: false))
            {
                Game.Rpc.Deliver(World.HostID, Rules.RulesRpc, Game.HostRules());
                World.Walk(10f, 0f);
                World.Wait(5f);
                steps = Game.Sent(Host.StepsRpc);
                World.Build(RoadPieces.GravelName);
                road = Game.Sent(Host.RoadRpc);
                Game.Rpc.Deliver(World.HostID, Painter.PaintRpc, job);
                World.Wait(3f);
                painted = Game.Sent(Host.PaintedRpc);
                // A region object with the captured key and cells is created, so the client has
                // stamped cells for the roof to cover.
                var zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, Prefabs.RegionHash);
                zdo.Set(Prefabs.KeyHash, key);
                zdo.Set(Prefabs.CellsHash, cells);
                var roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
                // The 80 by 80 m roof 3 m up spans every stamped cell.
                roof.AddComponent<BoxCollider>().size = new Vector3(80f, 0.2f, 80f);
                roof.transform.position = new Vector3(0f, 3f, 0f);
                World.Wait(3f);
                cover = Game.Sent(Host.CoverRpc);
            }
            using (new Game())
            {
                World.Type("devcommands");
                // The new host stamps the same spot first, so the region exists when the client's
                // messages arrive.
                World.Type("trails stamp 45 3");
                Game.Go(500f, 500f);
                foreach (var (method, package) in new[] { (Host.StepsRpc, steps), (Host.RoadRpc, road), (Host.PaintedRpc, painted), (Host.CoverRpc, cover) })
                    Game.Rpc.Deliver(2002, method, package);
                World.Wait(6f);
                // Everything after "host: " in the status is the host's own count, so painted and
                // road cells are read from there.
                var host = Game.Status().Split("host: ")[1];
                Assert.True(Game.Number(host, "painted ") > 0);
                Assert.True(Game.Number(host, "road cells ") > 0);
                Assert.True(TrailRegion.WearAt(new Vector3(8f, 0f, 0f)) > 0f);
                Assert.Contains(TrailRegion.Loaded[key].Data.Cells.Values, cell => cell.Covered);
            }
        }
    }
}
