/*
 * Harmony patches that keep cargo prefabs in the game's item database and enforce the cargo
 * ownership rule. Three postfixes call CargoFactory.Ensure: after ObjectDB wakes, after it copies
 * another database, and after ZNetScene wakes. A prefix on Inventory.AddItem(ItemData) refuses
 * items that Rules.Blocked names. The postfixes run last among patches and log any exception
 * instead of letting it escape into the game's method.
 */
using System;
using BepInEx.Configuration;
using CargoToGo.Core;
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Integrations.Harmony
{
    // Adds the cargos to the ObjectDB as it wakes.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyPriority(Priority.Last)]
    internal static class ObjectDB_Awake
    {
        internal static void Postfix(ObjectDB __instance)
        {
            try { CargoFactory.Ensure(__instance); }
            catch (Exception e) { ModLog.Error("ObjectDB.Awake hook failed | " + e); }
        }
    }

    // Adds the cargos to an ObjectDB that copied another one.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    [HarmonyPriority(Priority.Last)]
    internal static class ObjectDB_Copy
    {
        internal static void Postfix(ObjectDB __instance)
        {
            try { CargoFactory.Ensure(__instance); }
            catch (Exception e) { ModLog.Error("ObjectDB.CopyOtherDB hook failed | " + e); }
        }
    }

    // As the ZNetScene gains its prefabs.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    [HarmonyPriority(Priority.Last)]
    internal static class ZNetScene_Awake
    {
        internal static void Postfix()
        {
            // ZNetScene.Awake has no database argument, so ObjectDB.instance is used.
            try { CargoFactory.Ensure(ObjectDB.instance); }
            catch (Exception e) { ModLog.Error("ZNetScene.Awake hook failed | " + e); }
        }
    }

    // Cargos are the owner's own; an inventory the rules block does not accept them.
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[]{typeof(ItemDrop.ItemData)})]
    internal static class Inv_Add1
    {
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Allowed items return true, so the game's own AddItem runs as usual.
            if (!Rules.Blocked(__instance, item))
            {
                // Logged at most every two seconds.
                if (RuleLog.IsOn()) RuleLog.Every("Inv_Add1.Prefix:allowed", RuleLog.StatusSeconds, "Inv_Add1.Prefix: item=" + item?.m_shared?.m_name + " allowed (not a cargo leaving its owner)");
                return true;
            }
            // Setting __result to false and returning false skips the original, so the caller sees
            // an ordinary failed add.
            __result = false;
            if (RuleLog.IsOn()) RuleLog.Every("Inv_Add1.Prefix:vetoed", RuleLog.StatusSeconds, "Inv_Add1.Prefix: item=" + item?.m_shared?.m_name + " vetoed (a cargo stays in its owner's inventory), original skipped");
            return false;
        }
    }
}
