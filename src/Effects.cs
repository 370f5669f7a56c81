using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Trails
{
  /// <summary>
  /// What walking a trail is worth: speed and stamina for the local player, on the roads for the full amounts and on
  /// open path by the local trail fraction; speed for mounts, and cart mass through the factor of the cart's
  /// operator.
  /// </summary>
  [HarmonyPatch]
  internal static class Effects
  {
    static bool Local(Character c) => c != null && c == Player.m_localPlayer && Rules.Enabled;

    /// <summary>
    /// The allowance the local player is owed right now. Roads are worth their full amounts plus their own extra
    /// step, whatever the world factor says. Open trail is the bonus by the local trail fraction, and mud pulls the
    /// other way: slower by up to ten percent while the ground still holds water.
    /// </summary>
    internal static float Speed()
    {
      var road = Walkers.LocalRoad;
      // Example: with RunBonus 10 and an extra step of 5, the factor is 1.15, whatever the trail
      // fraction.
      if (road != 0) return 1f + (Rules.RunBonus + Roads.ExtraSpeed(road, Rules.RoadStep)) / 100f;
      // Example: at Wet 0.5 the factor is 1 - 0.1 × 0.5 = 0.95. Mud is checked before open trail,
      // so it replaces the bonus rather than stacking with it.
      if (Walkers.LocalMuddy && Walkers.Wet > 0.05f) return 1f - MudSlowdown * Walkers.Wet;
      // Example: with RunBonus 20 and a trail fraction of 0.5, the factor is 1.1.
      return 1f + Rules.RunBonus / 100f * Walkers.LocalTrail;
    }

    // How far walking on ground still holding rain slows you, at its wettest.
    const float MudSlowdown = 0.1f;

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    static void Run(Player __instance, ref float __result)
    {
      if (Local(__instance)) __result *= Speed();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    static void Jog(Player __instance, ref float __result)
    {
      if (Local(__instance)) __result *= Speed();
    }

    /// <summary>
    /// The game asks what running costs; the saving is the bonus percentage times the trail fraction taken off what
    /// it would have cost. minZero is the run-state query.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
    static void Stamina(SEMan __instance, ref float drain, bool minZero)
    {
      // Only the run-state query is changed. The calls with minZero false keep the game's drain.
      if (!minZero || !Local(__instance.m_character)) return;
      var road = Walkers.LocalRoad;
      // A road is worth the full saving whatever the world factor says - same rule as the speed; open trail takes
      // the percentage off by the local fraction, and mud forfeits the saving while water still holds in the ground.
      var weight = road != 0 ? 1f : Walkers.LocalMuddy && Walkers.Wet > 0.05f ? 0f : Walkers.LocalTrail;
      // Example: with StaminaSaving 30 and a weight of 0.5, the drain is multiplied by 0.85.
      drain *= 1f - Rules.StaminaSaving / 100f * weight;
    }

    /// <summary>
    /// How fast stamina comes back: on a road it refills faster by the road's own regeneration share.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    static void Regen(SEMan __instance, ref float staminaMultiplier)
    {
      var road = Walkers.LocalRoad;
      if (Local(__instance.m_character) && road != 0) staminaMultiplier *= 1f + Roads.Regen(road);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
    static void MountRun(Character __instance, ref float __result)
    {
      // Only characters with an entry in MountFactor are touched. Everyone else keeps the game's
      // speed.
      if (Walkers.MountFactor.TryGetValue(__instance.GetInstanceID(), out var f)) __result *= f;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
    static void MountJog(Character __instance, ref float __result)
    {
      if (Walkers.MountFactor.TryGetValue(__instance.GetInstanceID(), out var f)) __result *= f;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Vagon), "SetMass")]
    static void CartMass(Vagon __instance, ref float mass)
    {
      // This uses the same [0.7, 1] clamp as Api.CartFactor, so what other mods read matches the
      // mass that is set.
      if (Walkers.CartFactor.TryGetValue(__instance.GetInstanceID(), out var f))
        mass *= Mathf.Clamp(f, 0.7f, 1f);
    }

    /// <summary>
    /// Grass goes through the one call the game's own clutter placement already passes through
    /// (Heightmap::IsCleared): where the ground is worn enough, the clutter generator is told the spot is cleared
    /// and no grass spawns there.
    /// </summary>
    [HarmonyTranspiler, HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    static IEnumerable<CodeInstruction> Lay(IEnumerable<CodeInstruction> code)
    {
      var cleared = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.IsCleared), new[] { typeof(Vector3) });
      var ours = AccessTools.Method(typeof(Effects), nameof(GrassCleared));
      var replaced = 0;
      foreach (var x in code)
      {
        // Either call opcode is matched, since the game may call IsCleared with either one.
        if ((x.opcode == OpCodes.Callvirt || x.opcode == OpCodes.Call) && Equals(x.operand, cleared))
        {
          ++replaced;
          // The static replacement takes the same stack (heightmap, point) as the instance call.
          // Labels and exception blocks move with it, so branches into the old call still land
          // here.
          yield return new CodeInstruction(OpCodes.Call, ours).MoveLabelsFrom(x).MoveBlocksFrom(x);
        }
        else yield return x;
      }
      // When nothing was replaced, the clutter code runs unchanged. Grass simply is not thinned.
      if (replaced == 0) Plugin.Warn("ClutterSystem.GenerateVegPatch has no IsCleared call (the game changed?): no grass thinning");
    }

    static bool GrassCleared(Heightmap hmap, Vector3 point)
    {
      // Ground the game already clears stays cleared. Wear only ever clears more.
      var cleared = hmap.IsCleared(point);
      if (cleared || TrailRegion.Loaded.Count == 0 || !Plugin.Thinning.Value || !Rules.Enabled) return cleared;
      try
      {
        // Worn ground grows no grass - but not all at once: the thinning share of the local wear decides, so a
        // partly worn fringe stays mottled instead of a sharp edge. The pattern is a point hash, steady for a point.
        var t = Stages.Thin(TrailRegion.WearAt(point));
        return t > 0f && Pattern(point) < t;
      }
      catch (System.Exception e) { Plugin.Debug("thinning: " + e.Message); return false; }
    }

    // A steady pseudo-random value in [0, 1) for a point, on a grid of 125 mm.
    private static float Pattern(Vector3 p)
    {
      // Scaling by 8 before rounding gives the 125 mm grid. Every point within one grid cell
      // hashes the same.
      int a = Mathf.RoundToInt(p.x * 8f) * 73856093 ^ Mathf.RoundToInt(p.z * 8f) * 19349663, b = (a ^ a >> 13) * 1540483477;
      // The low 16 bits over 65536 give a value in [0, 1). It never reaches 1, so a thinning share
      // of 1 clears every point.
      return ((b ^ b >> 15) & 0xFFFF) / 65536f;
    }
  }
}
