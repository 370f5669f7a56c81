/*
 * Adds a gravel road build piece to the hoe by cloning the game's paved clearing piece, cutting
 * its paint strength to 35 % and charging one stone. It registers the clone with ObjectDB and
 * ZNetScene in whichever order their Awakes run. Level rates a placed piece as a road level. The
 * PlacePiece postfix sends the stroke's position, paint radius and level to Host.SetRoad, either
 * directly on the host or through a routed RPC, and only for the local player while Rules.Enabled
 * is true.
 */
using HarmonyLib;
using UnityEngine;

namespace Trails
{
    /// Roads: the hoe gets a gravel road piece, a copy of the game's paving piece with weaker
    /// paint that costs a stone, placed before the paving pieces in its menu. Placing a
    /// clearing piece marks the road level of the ground on the host.
    [HarmonyPatch]
    internal static class RoadPieces
    {
        internal const string GravelName = "welvotra_trails_gravel";
        static GameObject gravel;

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        static void Items(ObjectDB __instance)
        {
            try { Make(__instance); } catch (System.Exception error) { Plugin.Warn("gravel road: " + error.Message); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        static void Scene(ZNetScene __instance)
        {
            // Does nothing until Make has built the clone. Make calls this itself once a scene
            // exists, so either Awake order ends with the prefab registered.
            if (gravel == null || __instance == null) return;
            var hash = GravelName.GetStableHashCode();
            if (!__instance.m_namedPrefabs.ContainsKey(hash))
            {
                __instance.m_namedPrefabs[hash] = gravel;
                __instance.m_prefabs.Add(gravel);
            }
        }

        static void Make(ObjectDB db)
        {
            // Any missing link, such as no Hoe or no build table, returns quietly through the
            // null-conditional chain.
            var table = db.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null) return;
            // Adds the piece's names every time ObjectDB wakes, in the language selected at that
            // moment.
            Words();

            if (gravel == null)
            {
                // Takes the first hoe piece whose TerrainOp paints Paved over cleared ground as
                // the template.
                var paved = table.m_pieces.Find(piece => piece != null && piece.GetComponent<TerrainOp>() is { } op
                    && op.m_settings.m_paintCleared && op.m_settings.m_paintType == TerrainModifier.PaintType.Paved);
                var stone = db.GetItemPrefab("Stone")?.GetComponent<ItemDrop>();
                if (paved == null || stone == null)
                {
                    Plugin.Warn("gravel road: the hoe has no paving piece (the game changed?)");
                    return;
                }
                // Parented under the inactive holder, so the clone stays out of the world and is
                // never active itself.
                gravel = Object.Instantiate(paved, Prefabs.Holder, false);
                gravel.name = GravelName;
                // Paints weaker than the paved road it copies.
                var settings = gravel.GetComponent<TerrainOp>().m_settings;
                // Copies every setting but forces cleared Paved paint and scales the strength. A
                // template strength of 0.5, for instance, becomes 0.175.
                gravel.GetComponent<TerrainOp>().m_settings = new TerrainOp.Settings
                {
                    m_levelOffset = settings.m_levelOffset, m_level = settings.m_level, m_levelRadius = settings.m_levelRadius, m_square = settings.m_square,
                    m_raise = settings.m_raise, m_raiseRadius = settings.m_raiseRadius, m_raisePower = settings.m_raisePower, m_raiseDelta = settings.m_raiseDelta,
                    m_smooth = settings.m_smooth, m_smoothRadius = settings.m_smoothRadius, m_smoothPower = settings.m_smoothPower,
                    m_paintCleared = true, m_paintHeightCheck = settings.m_paintHeightCheck, m_paintType = TerrainModifier.PaintType.Paved,
                    m_paintRadius = settings.m_paintRadius, m_paintStrength = settings.m_paintStrength * 0.35f, m_paintExp = settings.m_paintExp,
                    m_paintCurve = settings.m_paintCurve, m_rotation = settings.m_rotation, m_sides = settings.m_sides, m_halfOffset = settings.m_halfOffset,
                };
                var piece = gravel.GetComponent<Piece>();
                piece.m_name = "$welvotra_trails_gravel";
                piece.m_description = "$welvotra_trails_gravel_desc";
                // One stone, which m_recover false keeps from being returned when the piece is
                // removed.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 1, m_recover = false } };
            }

            // The Contains check keeps a second ObjectDB.Awake from inserting the piece twice. It
            // goes in at the index of the first Paved piece, so it sits just before it, or at the
            // end if there is none.
            if (!table.m_pieces.Contains(gravel))
            {
                var first = table.m_pieces.FindIndex(piece => piece != null && piece.GetComponent<TerrainOp>() is { } op && op.m_settings.m_paintType == TerrainModifier.PaintType.Paved);
                table.m_pieces.Insert(first >= 0 ? first : table.m_pieces.Count, gravel);
            }
            var hash = GravelName.GetStableHashCode();
            if (!db.m_terrainOpsByHash.ContainsKey(hash)) db.m_terrainOpsByHash[hash] = gravel.GetComponent<TerrainOp>();
            if (ZNetScene.instance != null) Scene(ZNetScene.instance);
        }

        /// <summary>
        /// Built once through reflection from Localization's AddWord method, then called with the
        /// instance as its first argument.
        /// </summary>
        static readonly System.Action<Localization, string, string> AddWord = AccessTools.MethodDelegate<System.Action<Localization, string, string>>(AccessTools.Method(typeof(Localization), "AddWord"));
        static void Words()
        {
            var localization = Localization.instance;
            if (localization == null) return;
            var ru = localization.GetSelectedLanguage() == "Russian";
            AddWord(localization, GravelName, ru ? "Гравийная дорога" : "Gravel road");
            AddWord(localization, GravelName + "_desc", ru
                ? "Засыпать тропу гравием: дорога быстрее тропы и не зарастает. Сверху можно вымостить камнем (мощёная дорога) — ещё быстрее."
                : "Lay gravel on a trail: a road, faster than the trail, that never grows back. Pave it with stone on top (paved road) to make it faster still.");
        }

        /// What a piece built by hand is worth as a road: 1 gravel, 2 the game's paved one,
        /// 0 another clearing, -1 none.
        internal static int Level(Piece piece)
        {
            // Returns -1 without a TerrainOp or cleared paint. Otherwise a Paved paint gives 1 for
            // the gravel prefab and 2 for any other. A leveling Dirt piece on a sphere gives -1,
            // as do ClearVegetation and paint type 5. Any other clearing gives 0.
            var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            if (op == null || !op.m_settings.m_paintCleared) return -1;
            var settings = op.m_settings;
            if (settings.m_paintType == TerrainModifier.PaintType.Paved)
                return Utils.GetPrefabName(piece.gameObject) == GravelName ? 1 : 2;
            if (Surface.Sphere && settings.m_level && settings.m_paintType == TerrainModifier.PaintType.Dirt) return -1;
            if (settings.m_paintType == TerrainModifier.PaintType.ClearVegetation || (int)settings.m_paintType == 5) return -1;
            return 0;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "PlacePiece")]
        static void Placed(Player __instance, Piece piece, Vector3 pos)
        {
            try
            {
                // Ignores other players' placements, so each stroke is reported only by the player
                // who placed it.
                if (__instance != Player.m_localPlayer || !Rules.Enabled) return;
                var level = Level(piece);
                if (level < 0) return;
                // Uses the piece's own paint radius, so gravel and paved strokes report their own
                // brush sizes.
                var radius = piece.GetComponent<TerrainOp>().m_settings.m_paintRadius;
                // The host applies the road directly and returns without sending anything.
                if (Rules.Server) { Host.SetRoad(pos, radius, (byte)level); return; }
                // Written as position, radius, then level byte, and the handler must read them in
                // that order.
                var package = new ZPackage();
                package.Write(pos);
                package.Write(radius);
                package.Write((byte)level);
                // Without a routed RPC instance, nothing is sent.
                ZRoutedRpc.instance?.InvokeRoutedRPC("welvotra_trails_road", package);
            }
            catch (System.Exception error) { Plugin.Warn("road stroke: " + error.Message); }
        }
    }
}
