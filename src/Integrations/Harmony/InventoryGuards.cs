/*
 * Patches game methods so cargo items exist and stay under the mod's rules. After the object
 * database or network scene wakes, CargoFactory.Ensure runs against the database. Inventory
 * prefixes then block a cargo from being added, moved, dropped or used, and Ctrl+Alt right-click
 * unpacks it instead. Other hooks refresh cargo teleport flags, install and tick the Cargo build
 * tab, and raise Rules.AllowDepth around every Inventory.Load. Tombstone creation is bracketed by
 * GravestoneTracker.Begin and End.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CargoToGo.Features.CargoTab.Infrastructure;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using KydlCore.Common;
using Logger = Jotunn.Logger;

namespace CargoToGo.Integrations.Harmony
{
    /// <summary>
    /// Priority.Last orders this postfix after other patches' postfixes on ObjectDB.Awake, so
    /// Ensure sees the database as they left it.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyPriority(Priority.Last)]
    internal static class ObjectDB_Awake
    {
        private static void Postfix(ObjectDB __instance)
        {
            // Exceptions are caught and logged so a failure in Ensure does not propagate out of
            // ObjectDB.Awake.
            try {
                CargoFactory.Ensure(__instance);
            } catch (Exception error) {
                ModLog.Error("ObjectDB.Awake hook failed | " + error); }
        }
    }

    /// <summary>
    /// Ensure runs again after CopyOtherDB so the database is checked once more after its contents
    /// are copied in.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    [HarmonyPriority(Priority.Last)]
    internal static class ObjectDB_Copy
    {
        private static void Postfix(ObjectDB __instance)
        {
            try {
                CargoFactory.Ensure(__instance);
            } catch (Exception error) {
                ModLog.Error("ObjectDB.CopyOtherDB hook failed | " + error); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    [HarmonyPriority(Priority.Last)]
    internal static class ZNetScene_Awake
    {
        private static void Postfix()
        {
            try {
                // ZNetScene's postfix receives no database, so the static ObjectDB.instance is
                // used.
                CargoFactory.Ensure(ObjectDB.instance);
            } catch (Exception error) {
                ModLog.Error("ZNetScene.Awake hook failed | " + error); }
        }
    }

    /// <summary>All three Inventory.AddItem overloads.</summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    internal static class Inv_Add1
    {
        // Returning false skips the original AddItem, and setting __result to false makes the
        // caller see the item as not added; unlike the move paths, no warning is shown.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rules.Blocked(__instance, item)) { return true; }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class Inv_Add2
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rules.Blocked(__instance, item)) { return true; }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem",
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    internal static class Inv_Add3
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rules.Blocked(__instance, item)) { return true; }
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// This overload returns nothing, so skipping the original is enough, plus a warning to the
    /// player.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class Inv_Move1
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            if (!Rules.Blocked(__instance, item)) { return true; }
            Rules.Warn(Loc.T("cg_cant_leave"));
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
        new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class Inv_Move2
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // __instance is the destination inventory, so Rules.Blocked judges whether the item
            // may enter it.
            if (!Rules.Blocked(__instance, item)) { return true; }
            Rules.Warn(Loc.T("cg_cant_leave"));
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class Grid_Drop
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The grid's own inventory is passed as the inventory to check.
            if (!Rules.Blocked(__instance.GetInventory(), item)) { return true; }
            Rules.Warn(Loc.T("cg_cant_leave"));
            __result = false;
            return false;
        }
    }

    /// <summary>Refuses to drop a cargo from any inventory.</summary>
    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    internal static class Hum_Drop
    {
        private static bool Prefix(Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Any cargo drop is refused, without consulting Rules.Blocked.
            if (!CargoFactory.IsCargo(item)) { return true; }
            Player player = Player.m_localPlayer;
            // Example: dropping a cargo from a chest while a local player exists picks
            // "cg_cant_drop_foreign"; from the player's own inventory, or with no local player or
            // a null inventory, it picks "cg_cant_drop".
            Rules.Warn(Loc.T(player != null && inventory != null && inventory != player.GetInventory()
                ? "cg_cant_drop_foreign" : "cg_cant_drop"));
            __result = false;
            return false;
        }
    }

    /// <summary>Refuses to use a cargo as an item.</summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class Hum_Use
    {
        private static bool Prefix(ItemDrop.ItemData item)
        {
            // Returning false skips UseItem entirely, so a cargo is never equipped or consumed
            // this way.
            if (!CargoFactory.IsCargo(item)) { return true; }
            Rules.Warn(Loc.T("cg_use_only_build"));
            return false;
        }
    }

    /// <summary>Ctrl+Alt+Right-click: unpacks a cargo of your own inventory.</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class Gui_RightClick
    {
        private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            try {
                // Both Ctrl and Alt must be held; any other right-click on a cargo falls through
                // to the original handler.
                if (!CargoFactory.IsCargo(item) || !Packer.Ctrl || !Packer.Alt) { return true; }

                Player player = Player.m_localPlayer;
                // With no local player the click is swallowed rather than passed on.
                if (player == null) { return false; }
                if (grid.GetInventory() != player.GetInventory())
                {
                    Rules.Warn(Loc.T("cg_unpack_own"));
                    return false;
                }
                Packer.Unpack(player, item);
                return false;
            } catch (Exception error) {
                ModLog.Error("OnRightClickItem hook failed | " + error);
                // On error the original right-click handler still runs, so the game's click
                // behaviour is kept.
                return true; }
        }
    }

    /// <summary>Refreshes each cargo's teleportable flag before the inventory is checked.</summary>
    [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
    internal static class Inv_IsTeleportable
    {
        /// <summary>
        /// As a prefix, this updates cargo flags before the original IsTeleportable reads them; if
        /// it throws, the error is logged and the original still runs.
        /// </summary>
        private static void Prefix(Inventory __instance)
        {
            try
            {
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    if (CargoFactory.IsCargo(item)) { CargoFactory.RefreshTeleportable(item); }
                }
            }
            catch (Exception error) {
                ModLog.Error("Inventory.IsTeleportable hook failed | " + error); }
        }
    }

    /// <summary>Adds the Cargo tab once the build menu exists.</summary>
    [HarmonyPatch(typeof(BuildUi), "Awake")]
    internal static class BuildUi_Awake
    {
        private static void Postfix(BuildUi __instance)
        {
            try {
                CargoTab.Install(__instance);
            } catch (Exception error) {
                ModLog.Error("Adding the Cargos tab failed; the build menu keeps its 4 vanilla tabs | " + error); }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "Update")]
    internal static class BuildUi_Update
    {
        private static void Postfix(BuildUi __instance)
        {
            // Called after every BuildUi.Update, letting CargoTab keep the tab in step with the
            // menu each frame.
            CargoTab.Tick(__instance);
        }
    }

    [HarmonyPatch]
    internal static class Inv_Load_Allow
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Every method declared on Inventory named Load is patched, covering all overloads.
            return AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m => m.Name == "Load").Cast<MethodBase>();
        }

        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch class instead of failing, after
            // logging why.
            if (TargetMethods().Any()) { return true; }
            ModLog.Error("Inventory.Load not found: cargos inside a gravestone can be lost when the gravestone reloads. Game version incompatible?");
            return false;
        }

        private static void Prefix(out bool __state)
        {
            // A counter rather than a flag, so nested or overlapping loads each add and remove
            // their own share.
            Rules.AllowDepth++;
            // __state records that this Prefix incremented, so the Finalizer removes only what was
            // added.
            __state = true;
        }

        /// <summary>
        /// A Finalizer runs even when Load throws, so AllowDepth is restored either way.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state) { Rules.AllowDepth--; }
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Player_CreateTombStone
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // Begin's result travels to End through __state.
            __state = Features.Gravestone.Infrastructure.GravestoneTracker.Begin(__instance);
        }

        /// <summary>
        /// Being a Finalizer, End runs even when CreateTombStone throws, so every Begin is paired
        /// with an End.
        /// </summary>
        private static void Finalizer(Player __instance, bool __state)
        {
            Features.Gravestone.Infrastructure.GravestoneTracker.End(__instance, __state);
        }
    }
}
