using System;
using CargoToGo.Features.Packing.Infrastructure;
using KydlCore.Common;

namespace CargoToGo.Features.Gravestone.Infrastructure
{
  /// <summary>
  /// Deaths: counts the cargo in the inventory before the gravestone is created (Begin) and in the new gravestone
  /// (SetupDone), and logs afterwards (End) whether all of it moved to the gravestone. The rules are lifted while the
  /// gravestone is filled.
  /// </summary>
  internal static class GravestoneTracker
  {
    internal static bool Active;
    internal static int Before;
    internal static int InGrave;

    internal static int CountCargos(Inventory inv)
    {
      int n = 0;
      if (inv == null) return 0;
      foreach (var item in inv.GetAllItems())
      {
        if (CargoFactory.IsCargo(item)) n++;
      }

      return n;
    }

    /// <summary>
    /// Death begins: lifts the rules so the cargo can move into the gravestone and counts the cargo in the inventory.
    /// </summary>
    internal static bool Begin(Player player)
    {
      // The increment happens before anything that can throw. End decrements only when began is
      // true, which keeps AllowDepth balanced.
      Rules.AllowDepth++;
      Active = true;
      // -1 means SetupDone has not run for this death.
      InGrave = -1;
      Before = 0;
      try
      {
        Before = CountCargos(player.GetInventory());
      }
      catch (Exception e)
      {
        ModLog.Error("CreateTombStone hook (before) failed | " + e);
      }

      return true; // the original runs
    }

    internal static void End(Player player, bool began)
    {
      if (began) Rules.AllowDepth--;
      try
      {
        if (!Active) return;
        Active = false;
        // A death with no cargo before it and no gravestone count (-1) or an empty one ends here
        // without a log entry.
        if (Before == 0 && InGrave <= 0) return; // no cargo involved

        int after = CountCargos(player.GetInventory());
        string name = Packer.PName(player);
        // Success only when no cargo is left in the inventory and the gravestone holds exactly the
        // counted amount.
        if (after == 0 && InGrave == Before)
        {
          ModLog.Info("Death of " + name + ": " + Before + " cargo(s) moved to the gravestone.");
        }
        else
        {
          // Math.Max reports the -1 marker as 0.
          ModLog.Warn("Death of " + name + ": " + Before + " cargo(s) in the inventory, " + Math.Max(InGrave, 0)
            + " in the new gravestone, " + after + " still in the inventory (the world's death rules can delete items; another mod may also handle the gravestone).");
        }
      }
      catch (Exception e)
      {
        ModLog.Error("CreateTombStone hook (after) failed | " + e);
      }
    }

    internal static void SetupDone(TombStone stone)
    {
      try
      {
        // Gravestones set up outside a Begin/End pair are not counted.
        if (!Active) return; // only deaths
        var container = stone.GetComponent<Container>();
        InGrave = CountCargos(container != null ? container.GetInventory() : null);
      }
      catch (Exception e)
      {
        ModLog.Error("TombStone.Setup hook failed | " + e);
      }
    }
  }
}
