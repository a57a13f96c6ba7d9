/*
 * Harmony prefixes that keep cargo items inside the inventory they sit in and stop them being used
 * like ordinary items. The add, move and grid-drop hooks ask Rules.Blocked whether the item may go
 * where it is headed. When it may not, the prefix returns false so the game's own method is
 * skipped. Where that method returns a bool, the prefix also sets __result to false so the caller
 * sees a failed add, move or drop. Humanoid drops and uses of a cargo are refused outright, a
 * right-click on a cargo with Ctrl and Alt held unpacks it in the player's own grid, and the
 * teleport check first refreshes each cargo's teleport state.
 */
using System.Linq;
using CargoToGo.Configuration;
using CargoToGo.Core;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;

namespace CargoToGo.Integrations.Harmony
{
    /// <summary>
    /// Each AddItem overload is a distinct method to Harmony, so each is patched separately. The
    /// veto here is silent: unlike the move and drop hooks, it shows no warning.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class Inv_Add2
    {
        // Harmony passes the target inventory as __instance. Writing __result only matters when
        // the prefix returns false; otherwise the original runs and its own return value replaces
        // it.
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rules.Blocked(__instance, item))
            {
                if (RuleLog.IsOn())
                    RuleLog.Every("Inv_Add2.Prefix:allowed", RuleLog.StatusSeconds, $"Inv_Add2.Prefix: item={item?.m_shared?.m_name} allowed (not a cargo leaving its owner)");
                return true;
            }

            // Reports the add as failed, and returning false below skips the original, so the item
            // never enters this inventory.
            __result = false;
            if (RuleLog.IsOn())
                RuleLog.Every("Inv_Add2.Prefix:vetoed", RuleLog.StatusSeconds, $"Inv_Add2.Prefix: item={item?.m_shared?.m_name} vetoed (a cargo stays in its owner's inventory), original skipped");
            return false;
        }
    }

    /// <summary>
    /// Applies the same rule to the five-argument AddItem overload, so that path also goes through
    /// Rules.Blocked.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    internal static class Inv_Add3
    {
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rules.Blocked(__instance, item))
            {
                if (RuleLog.IsOn())
                    RuleLog.Every("Inv_Add3.Prefix:allowed", RuleLog.StatusSeconds, $"Inv_Add3.Prefix: item={item?.m_shared?.m_name} allowed (not a cargo leaving its owner)");
                return true;
            }

            __result = false;
            if (RuleLog.IsOn())
                RuleLog.Every("Inv_Add3.Prefix:vetoed", RuleLog.StatusSeconds, $"Inv_Add3.Prefix: item={item?.m_shared?.m_name} vetoed (a cargo stays in its owner's inventory), original skipped");
            return false;
        }
    }

    /// <summary>
    /// This move overload takes no __result, so skipping the original and warning the player is the
    /// whole veto.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class Inv_Move1
    {
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            if (!Rules.Blocked(__instance, item))
            {
                if (RuleLog.IsOn())
                    RuleLog.Every("Inv_Move1.Prefix:allowed", RuleLog.StatusSeconds, $"Inv_Move1.Prefix: item={item?.m_shared?.m_name} allowed (not a cargo leaving its owner)");
                return true;
            }

            // A refused move tells the player why, using the localized cg_cant_leave text.
            Rules.Warn(Loc.T("cg_cant_leave"));
            if (RuleLog.IsOn())
                RuleLog.Every("Inv_Move1.Prefix:vetoed", RuleLog.StatusSeconds, $"Inv_Move1.Prefix: item={item?.m_shared?.m_name} vetoed (a cargo stays in its owner's inventory), original skipped");
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class Inv_Move2
    {
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rules.Blocked(__instance, item))
            {
                if (RuleLog.IsOn())
                    RuleLog.Every("Inv_Move2.Prefix:allowed", RuleLog.StatusSeconds, $"Inv_Move2.Prefix: item={item?.m_shared?.m_name} allowed (not a cargo leaving its owner)");
                return true;
            }

            Rules.Warn(Loc.T("cg_cant_leave"));
            __result = false;
            if (RuleLog.IsOn())
                RuleLog.Every("Inv_Move2.Prefix:vetoed", RuleLog.StatusSeconds, $"Inv_Move2.Prefix: item={item?.m_shared?.m_name} vetoed (a cargo stays in its owner's inventory), original skipped");
            return false;
        }
    }

    /// <summary>
    /// A drag out of a grid is judged against that grid's own inventory, which
    /// __instance.GetInventory() hands to Rules.Blocked.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class Grid_Drop
    {
        internal static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rules.Blocked(__instance.GetInventory(), item))
            {
                if (RuleLog.IsOn())
                    RuleLog.Every("Grid_Drop.Prefix:allowed", RuleLog.StatusSeconds, $"Grid_Drop.Prefix: item={item?.m_shared?.m_name} allowed (not a cargo leaving its owner)");
                return true;
            }

            Rules.Warn(Loc.T("cg_cant_leave"));
            __result = false;
            if (RuleLog.IsOn())
                RuleLog.Every("Grid_Drop.Prefix:vetoed", RuleLog.StatusSeconds, $"Grid_Drop.Prefix: item={item?.m_shared?.m_name} vetoed (a cargo stays in its owner's inventory), original skipped");
            return false;
        }
    }

    /// <summary>
    /// Drops through Humanoid are refused for every cargo, wherever it lies. Only
    /// CargoLookup.IsCargo is consulted here, not Rules.Blocked.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    internal static class Hum_Drop
    {
        internal static bool Prefix(Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Hum_Drop.Prefix", RuleLog.StatusSeconds, $"Hum_Drop.Prefix(inventory={inventory}, item={item}, __result={__result})");
            if (!CargoLookup.IsCargo(item))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("Hum_Drop.Prefix:40", RuleLog.StatusSeconds, $"Hum_Drop.Prefix: returns true (line 40) - inputs (inventory={inventory}, item={item}, " +
                        $"__result={__result})");
                return true;
            }

            Player me = Player.m_localPlayer;
            // A drop counts as foreign only when there is a local player, an inventory is given,
            // and that inventory is not the player's own. The flag picks the warning text and the
            // recorded veto label.
            bool foreign = me != null && inventory != null && inventory != me.GetInventory();
            string veto = foreign ? "foreign drop" : "drop";
            // The status text comes from a lambda that captures me and veto, so the cargo count is
            // read whenever the recorder calls it. The null check handles the case where there is
            // no local player.
            FlightRecorder.Track(me, "cargo carrier", () => me == null
                ? "player gone"
                : "cargos " + me.GetInventory().GetAllItems().Count(CargoLookup.IsCargo).ToString() + ", last veto " + veto);
            Rules.Warn(Loc.T(foreign ? "cg_cant_drop_foreign" : "cg_cant_drop"));
            __result = false;
            if (RuleLog.IsOn())
                ModLog.Every("Hum_Drop.Prefix:45", RuleLog.StatusSeconds, $"Hum_Drop.Prefix: returns false (line 45) - inputs (inventory={inventory}, item={item}, " +
                    $"__result={__result})");
            return false;
        }
    }

    /// <summary>
    /// Using a cargo is always refused. The warning points the player to the build menu, where the
    /// placement hooks let a cargo pay for a piece.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class Hum_Use
    {
        internal static bool Prefix(ItemDrop.ItemData item)
        {
            if (!CargoLookup.IsCargo(item))
            {
                if (RuleLog.IsOn())
                    RuleLog.Every("Hum_Use.Prefix:allowed", RuleLog.StatusSeconds, $"Hum_Use.Prefix: item={item?.m_shared?.m_name} is not a cargo, use allowed");
                return true;
            }

            Rules.Warn(Loc.T("cg_use_only_build"));
            if (RuleLog.IsOn())
                RuleLog.Every("Hum_Use.Prefix:vetoed", RuleLog.StatusSeconds, $"Hum_Use.Prefix: cargo {item?.m_shared?.m_name} vetoed (a cargo is used from the build menu only)");
            return false;
        }
    }

    /// <summary>
    /// A right-click unpacks a cargo only while both Packer.Ctrl and Packer.Alt are true. Any other
    /// right-click falls through to the game.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    internal static class Gui_RightClick
    {
        internal static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            try
            {
                if (!CargoLookup.IsCargo(item) || !Packer.Ctrl || !Packer.Alt)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Gui_RightClick.Prefix:61", RuleLog.StatusSeconds, $"Gui_RightClick.Prefix: returns true (line 61) - inputs (grid={grid}, item={item})");
                    return true;
                }

                Player player = Player.m_localPlayer;
                // With no local player, the chord click is still swallowed, so the game's handler
                // never sees it.
                if (player == null)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Gui_RightClick.Prefix:63", RuleLog.StatusSeconds, $"Gui_RightClick.Prefix: returns false (line 63) - inputs (grid={grid}, item={item})");
                    return false;
                }

                // Unpacking is limited to the player's own grid, so a cargo shown in another
                // inventory's grid is refused with a warning.
                if (grid.GetInventory() != player.GetInventory())
                {
                    Rules.Warn(Loc.T("cg_unpack_own"));
                    if (RuleLog.IsOn())
                        ModLog.Every("Gui_RightClick.Prefix:64", RuleLog.StatusSeconds, $"Gui_RightClick.Prefix: returns false (line 64) - inputs (grid={grid}, item={item})");
                    return false;
                }

                // Returning false after the unpack stops the game from also running its normal
                // right-click action on the same item.
                CargoUnpacker.Unpack(player, item);
                if (RuleLog.IsOn())
                    ModLog.Every("Gui_RightClick.Prefix:66", RuleLog.StatusSeconds, $"Gui_RightClick.Prefix: returns false (line 66) - inputs (grid={grid}, item={item})");
                return false;
            }
            catch (System.Exception error)
            {
                // On an exception the click is handed back to the game, so a failing unpack path
                // never blocks ordinary right-clicks.
                ModLog.Error("OnRightClickItem hook failed | " + error);
                return true;
            }
        }
    }

    /// <summary>
    /// This is a void prefix, so the original teleport check always runs afterwards. It runs over
    /// the same items CargoFactory.RefreshTeleportable has just updated.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
    internal static class Inv_IsTeleportable
    {
        internal static void Prefix(Inventory __instance)
        {
            try
            {
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    if (CargoLookup.IsCargo(item))
                        CargoFactory.RefreshTeleportable(item);
                }
            }
            catch (System.Exception error)
            {
                // Errors are logged and swallowed, so the teleport check still runs.
                ModLog.Error("Inventory.IsTeleportable hook failed | " + error);
            }
        }
    }
}
