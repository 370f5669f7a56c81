using UnityEngine;

namespace Trails
{
  /// <summary>
  /// What other mods may read. Use it by reflection, or keep a local copy of these methods (same names, any namespace).
  /// "How much do I slow a wagon" - its operator's trail factor capped at 70%: a third of the game's cart penalty is
  /// intentionally not given back.
  /// </summary>
  public static class Api
  {
    public static float CartFactor(Vagon cart)
    {
      // A missing cart, a world with trails off, or a cart with no recorded factor always means no
      // change.
      if (cart == null || !Rules.Enabled || !Walkers.CartFactor.TryGetValue(cart.GetInstanceID(), out var f)) return 1f;
      // Clamped to [0.7, 1]. For example, a factor of 0.5 reads as 0.7, so a cart never sheds more
      // than 30% of its mass.
      return f < 0.7f ? 0.7f : (f > 1f ? 1f : f);
    }
  }
}
