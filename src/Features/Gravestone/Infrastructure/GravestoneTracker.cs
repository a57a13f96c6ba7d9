/*
 * Counts cargo items around a player's death so the log can tell whether every carried cargo
 * reached the new gravestone. Begin records the inventory count and opens the tracking window.
 * SetupDone counts the grave's container while that window is open. End closes the window,
 * compares the counts with what is left in the inventory, and logs the outcome. End's began
 * argument must carry Begin's result.
 */
using System;
using CargoToGo.Core;
using CargoToGo.Features.Packing.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Gravestone.Infrastructure
{
    // What the death and the gravestone did to the cargos of the dying player: the cargos in the
    // inventory before the gravestone is created, the cargos the new gravestone took, and those
    // left in the inventory afterwards. Only items flagged as cargo are counted. While the
    // gravestone is created, Rules.AllowDepth is raised.
    internal static class GravestoneTracker
    {
        /// <summary>
        /// True from Begin until End; only inside this window does SetupDone count.
        /// </summary>
        internal static bool Active { get; private set; }
        internal static int Before { get; private set; }
        /// <summary>
        /// Stays -1 until SetupDone has counted a grave during this window.
        /// </summary>
        internal static int InGrave { get; private set; }

        // The number of cargos in an inventory; 0 when there is no inventory.
        internal static int CountCargos(Inventory inv)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("GravestoneTracker." + nameof(CountCargos) + "(" + nameof(inv) + "=" + inv + ")");
            var n = 0;
            if (inv == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("GravestoneTracker." + nameof(CountCargos) + ": returns 0 (line 46) - inputs (" +
                                   nameof(inv) + "=" + inv + ")");
                return 0;
            }

            foreach (var item in inv.GetAllItems()) if (CargoLookup.IsCargo(item)) ++n;
            if (RuleLog.IsOn())
                ModLog.Verbose("GravestoneTracker." + nameof(CountCargos) + ": returns " + n + " (line 48)");
            return n;
        }

        internal static bool Begin(Player player)
        {
            // Raised before anything can throw. End lowers it only when began is true, so the two
            // calls must be paired.
            Rules.AllowDepth++;
            Active = true;
            InGrave = -1;
            // Reset first, so a failed count leaves 0 rather than an earlier death's value.
            Before = 0;
            try
            {
                Before = CountCargos(player.GetInventory());
            }
            catch (Exception ex)
            {
                ModLog.Error("CreateTombStone hook (before) failed | " + ex);
            }

            // Always true, even when the count failed.
            return true;
        }

        internal static void End(Player player, bool began)
        {
            // Lowered before the try block, so an exception further down cannot leave the depth
            // raised.
            if (began) Rules.AllowDepth--;
            try
            {
                if (!Active)
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose("GravestoneTracker." + nameof(End) + ": returns (line 69) - inputs (" +
                                       nameof(player) + "=" + player + ", " + nameof(began) + "=" + began + ")");
                    return;
                }

                Active = false;
                // There is nothing to report when no cargo was carried and the grave held none.
                if (Before == 0 && InGrave <= 0)
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose("GravestoneTracker." + nameof(End) + ": returns (line 71) - inputs (" +
                                       nameof(player) + "=" + player + ", " + nameof(began) + "=" + began + ")");
                    return;
                }

                var after = CountCargos(player.GetInventory());
                var who = Packer.PName(player);
                // Before 3, InGrave 3 and after 0 gives the info line. Before 3, InGrave 2 and
                // after 1 gives the warning. An uncounted grave (InGrave -1) always leads to the
                // warning and is shown as 0.
                if (after == 0 && InGrave == Before)
                    ModLog.Info("Death of " + who + ": " + Before + " cargo(s) moved to the gravestone.");
                else
                    ModLog.Warn("Death of " + who + ": " + Before + " cargo(s) in the inventory, " +
                                Math.Max(InGrave, 0) + " in the new gravestone, " + after +
                                " still in the inventory (the world's death rules can delete items; another mod may also handle the gravestone).");
            }
            catch (Exception ex)
            {
                ModLog.Error("CreateTombStone hook (after) failed | " + ex);
            }
        }

        // TombStone.Setup has filled the new grave; counted only while Active, so unrelated
        // graves are never looked at.
        internal static void SetupDone(TombStone stone)
        {
            try
            {
                if (!Active)
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose("GravestoneTracker." + nameof(SetupDone) + ": returns (line 88) - inputs (" +
                                       nameof(stone) + "=" + stone + ")");
                    return;
                }

                var container = stone.GetComponent<Container>();
                // A grave without a Container counts as 0 through CountCargos' null case.
                InGrave = CountCargos(container != null ? container.GetInventory() : null);
            }
            catch (Exception ex)
            {
                ModLog.Error("TombStone.Setup hook failed | " + ex);
            }
        }
    }
}
