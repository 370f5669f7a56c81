/*
 * Unit tests that fix the rules behind trail wear: how wear is capped, decays, regrows and is
 * pruned; how regions serialize; how a tracked walk turns into per-cell weights; how soils, paint
 * stages and grass thinning respond to wear; and how mud, carts, crops and the wear-speed setting
 * behave in play. Worn and Walk build fresh state for each test. Tests that touch game-wide
 * statics do so inside a using block on Game.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Trails.Tests
{
    /// The rules the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Cell key most tests wear; its neighbours are Local + 1 and Local + 2.
        /// </summary>
        const ushort Local = 5;

        /// <summary>
        /// Region holding one cell at Local with the given wear stamped on day (0 by default).
        /// </summary>
        static RegionData Worn(float wear, ushort day = 0)
        {
            var data = new RegionData();
            data.Add(Local, wear, day);
            return data;
        }

        [Fact]
        public void WearIsCappedAndNotesTheDay()
        {
            // Adding 200 on top of 200 goes past the cap, so the cell is expected to hold exactly
            // Stages.Cap. The later day, 7, replaces the first.
            var data = Worn(200f);
            data.Add(Local, 200f, 7);
            Assert.Equal(Stages.Cap, data.Cells[Local].Wear);
            Assert.Equal(7, data.Cells[Local].Day);
        }

        [Fact]
        public void WearKeepsThroughTheGraceThenHalvesEveryHalfLife()
        {
            // Wear of 40 is laid on day 10. Decay on that same day reports no change and keeps 40.
            // One day later it reports a change, and the wear is 20 to three decimals.
            var data = Worn(40f, 10);
            Assert.False(data.Decay(10, 8, 8, 1));
            Assert.Equal(40f, data.Cells[Local].Wear);
            Assert.True(data.Decay(11, 8, 8, 1));
            Assert.Equal(20f, data.Cells[Local].Wear, 3);
        }

        [Fact]
        public void RoadsAndRoofedCellsNeverGrowBack()
        {
            // Local gets a gravel road and Local + 1 is roofed. SetCovered returns true only when
            // it changes a cell, so repeating it gives false, as does Local + 2, which was never
            // added. Decay on day 30 then changes neither cell, and both stay at 40.
            var data = Worn(40f);
            data.Add(Local + 1, 40f, 0);
            data.SetRoad(Local, Roads.Gravel);
            Assert.True(data.SetCovered(Local + 1, true));
            Assert.False(data.SetCovered(Local + 1, true));
            Assert.False(data.SetCovered(Local + 2, true));
            Assert.False(data.Decay(30, 20, 8, 1));
            Assert.Equal(new[] { 40f, 40f }, data.Cells.Values.Select(cell => cell.Wear));
        }

        [Fact]
        public void PruneForgetsOnlyEmptyCells()
        {
            // Local, with 0.01 wear and no road, counts as empty and is dropped. Local + 1 has the
            // same wear but keeps its stone road, and Local + 2 holds wear 1.
            var data = Worn(0.01f);
            data.Add(Local + 1, 0.01f, 0);
            data.SetRoad(Local + 1, Roads.Stone);
            data.Add(Local + 2, 1f, 0);
            data.Prune();
            Assert.Equal(new ushort[] { Local + 1, Local + 2 }, data.Cells.Keys.OrderBy(k => k));
        }

        [Fact]
        public void WhatIsWrittenReadsBack()
        {
            // Sets wear, day, cover and Painted, plus a road on cell 9, which has no wear. The
            // edited cell is stored back into Cells before writing, so every field is compared
            // after the round trip.
            var data = Worn(12.5f, 3);
            data.SetRoad(9, Roads.Stone);
            data.SetCovered(Local, true);
            var cell = data.Cells[Local];
            cell.Painted = 2;
            data.Cells[Local] = cell;
            var read = RegionData.Read(data.Write());
            Assert.Equal(data.Cells, read.Cells);
            // A null buffer reads as an empty region.
            Assert.Empty(RegionData.Read(null).Cells);
        }

        /// <summary>
        /// Feeds each sample to one fresh Tracker with the same fixed remaining arguments and
        /// returns the weights it collected per grid key.
        /// </summary>
        static Dictionary<long, float> Walk(params (double x, double z)[] samples)
        {
            var tracker = new Tracker();
            var pending = new Dictionary<long, float>();
            foreach (var (x, z) in samples) tracker.MoveTo(x, 0, z, 0.4, true, 1f, pending);
            return pending;
        }

        [Fact]
        public void ACrossingCountsOnceWithTheHighestWeight()
        {
            // Walking from x 0 to 6 in steps of 1.5 leaves cell (2,0,0) near 1 and its neighbour
            // (2,0,1) near 0.4. One crossing is counted once at its highest weight, not once per
            // sample.
            var pending = Walk((0, 0), (1.5, 0), (3, 0), (4.5, 0), (6, 0));
            Assert.InRange(pending[Grid.Key(2, 0, 0)], 0.99f, 1f);
            Assert.InRange(pending[Grid.Key(2, 0, 1)], 0.4f, 0.42f);
            // Out and back crosses cell (3,0,0) twice, so its weight comes close to 2.
            var back = Walk((0, 0), (6, 0), (0, 0));
            Assert.InRange(back[Grid.Key(3, 0, 0)], 1.98f, 2f);
        }

        [Fact]
        public void StandingStillAndTeleportsAddNothing()
        {
            // Repeated or tiny moves add no entries, and neither does a 50-unit jump.
            Assert.Empty(Walk((0, 0), (0, 0), (0.01, 0), (0, 0)));
            Assert.Empty(Walk((0, 0), (50, 0), (0, 0)));
        }

        [Fact]
        public void SoilsDecideRegrowthPaintAndMud()
        {
            Assert.Equal(Soil.Sand, Surface.SoilOf(Heightmap.Biome.Plains));
            Assert.Equal(Soil.Snow, Surface.SoilOf(Heightmap.Biome.Mountain));
            Assert.Equal(Soil.Earth, Surface.SoilOf(Heightmap.Biome.BlackForest));
            // Earth 1, sand 3, snow 0.5, and snow with the flag set 0.25.
            Assert.Equal(new[] { 1.0, 3.0, 0.5, 0.25 }, new[] { Soils.HalfLifeFactor(Soil.Earth, false), Soils.HalfLifeFactor(Soil.Sand, false),
                Soils.HalfLifeFactor(Soil.Snow, false), Soils.HalfLifeFactor(Soil.Snow, true) });
            Assert.Equal(2, Soils.MaxPaint(Soil.Snow));
            Assert.Equal(new[] { true, false, false }, new[] { Soil.Earth, Soil.Sand, Soil.Snow }.Select(Soils.Muddy));
        }

        [Fact]
        public void PaintFollowsWearSlowerOnTheWayDown()
        {
            // Rising from stage 0, wear 16 reaches stage 2. Falling from 2, wear 14 still holds it
            // and only 12 drops it to 1.
            Assert.Equal(2, Stages.Paint(16f, 0));
            Assert.Equal(2, Stages.Paint(14f, 2));
            Assert.Equal(1, Stages.Paint(12f, 2));
            Assert.Equal(2, Stages.Paint(45f, 0, 2, false));
            Assert.Equal(3, Stages.Paint(0f, 3, 4, true));
        }

        [Fact]
        public void GrassThinsByWearFromFourToFourteen()
        {
            // Thinning is 0 at wear 4 and climbs linearly to 0.75 at 14; at 9, halfway, it is
            // 0.375. Above 14 it stays at 0.75.
            Assert.Equal(new[] { 0f, 0.375f, 0.75f, 0.75f }, new[] { 4f, 9f, 14f, 30f }.Select(Stages.Thin));
        }

        [Fact]
        public void MudSlowsOnlyOnceTheGroundIsWetEnough()
        {
            using (new Game())
            {
                Walkers.LocalMuddy = true;
                Walkers.LocalTrail = 1f;
                Walkers.Wet = 0.05f;
                // On a muddy trail, nearly dry ground gives a speed of 1.10, while fully wet
                // ground gives 0.90.
                Assert.Equal(1.10f, Effects.Speed(), 3);
                Walkers.Wet = 1f;
                Assert.Equal(0.90f, Effects.Speed(), 3);
            }
        }

        [Fact]
        public void ACartIsNeverEasedBelowSeventyPercent()
        {
            using (new Game())
            {
                var cart = World.Cart(new Vector3(50f, 0f, 50f));
                Walkers.CartFactor[cart.GetInstanceID()] = 0.5f;
                // A stored factor of 0.5 is raised to 0.7. With no entry, the factor is 1.
                Assert.Equal(0.7f, Api.CartFactor(cart));
                Walkers.CartFactor.Clear();
                Assert.Equal(1f, Api.CartFactor(cart));
            }
        }

        [Fact]
        public void TheFifthStepCountsFromANewDay()
        {
            using (new Game())
            {
                // A 10-second day means the 10-second wait falls on a new day between the three
                // step cycles and the last one. The crop is expected to survive.
                EnvMan.instance.m_dayLengthSec = 10;
                World.Build("cultivate");
                var prefab = ZNetScene.instance.GetPrefab("sapling_carrot".GetStableHashCode());
                var crop = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Plant>();
                World.Wait(0.5f);
                for (var i = 0; i < 3; i++) Game.StepOffAndOn();
                World.Wait(10f);
                Game.StepOffAndOn();
                Assert.True(crop != null);
            }
        }

        [Fact]
        public void WearSpeedScalesWhatIsAdded()
        {
            using (new Game(config: "[General]\nWearSpeed = VeryFast\n"))
            {
                Game.Stamp(5f);
                // With VeryFast, stamping 5 reads back as 20 wear.
                Assert.Equal(20f, Game.Wear(), 1);
            }
        }
    }
}
