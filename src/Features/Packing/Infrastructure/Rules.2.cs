using KydlCore.Common;

namespace CargoToGo.Features.Packing.Infrastructure
{
  /// <summary>
  /// Keeps cargo out of every inventory but the local player's. While AllowDepth is above zero nothing is blocked.
  /// </summary>
  internal static class Rules
  {
    /// <summary>
    /// A counter rather than a flag: every increment needs its own decrement, or blocking stays
    /// lifted.
    /// </summary>
    internal static int AllowDepth;

    internal static bool Blocked(Inventory target, ItemDrop.ItemData item)
    {
      if (AllowDepth > 0) return false;
      if (!CargoFactory.IsCargo(item)) return false;
      var player = Player.m_localPlayer;
      // Without a local player nothing is blocked; otherwise cargo may only go into the local
      // player's own inventory.
      return player != null && target != player.GetInventory();
    }

    internal static void Warn(string text)
    {
      if (Player.m_localPlayer != null)
      {
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
      }

      ModLog.Verbose("Blocked action: " + text);
    }
  }
}
