/*
 * Harmony hooks that attach the mod's build-menu tab, gravestone tracking and key hints to game
 * methods. The build menu's Awake installs the Cargos tab, and its Update ticks the tab every
 * frame. Player.CreateTombStone is bracketed by GravestoneTracker.Begin and End, and
 * TombStone.Setup reports each set-up gravestone to the tracker. Every Inventory.Load overload
 * raises Rules.AllowDepth for its duration and lowers it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CargoToGo.Configuration;
using CargoToGo.Core;
using CargoToGo.Features.CargoTab.Infrastructure;
using CargoToGo.Features.Gravestone.Infrastructure;
using CargoToGo.Features.KeyHints.Infrastructure;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;

namespace CargoToGo.Integrations.Harmony
{
    [HarmonyPatch(typeof(BuildUi), "Awake")]
    internal static class BuildUi_Awake
    {
        internal static void Postfix(BuildUi __instance)
        {
            try
            {
                // A failure is logged and not rethrown, so the build menu still opens without the
                // extra tab.
                CargoTab.Install(__instance);
            }
            catch (Exception error)
            {
                ModLog.Error("Adding the Cargos tab failed; the build menu keeps its 4 vanilla tabs | " + error);
            }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "Update")]
    internal static class BuildUi_Update
    {
        internal static void Postfix(BuildUi __instance)
        {
            if (RuleLog.IsOn())
                RuleLog.Every("BuildUi_Update.Postfix", RuleLog.StatusSeconds, "BuildUi.Update postfix: Cargos tab tick (build menu " + (__instance?.name) + ")");
            CargoTab.Tick(__instance);
        }
    }

    [HarmonyPatch]
    internal static class Inv_Load_Allow
    {
        /// <summary>
        /// Collects every declared method named Load on Inventory, so all overloads are patched
        /// without spelling out their signatures.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> overloads = AccessTools.GetDeclaredMethods(typeof(Inventory))
                .Where(method => method.Name == nameof(Inventory.Load)).Cast<MethodBase>().ToList();
            if (RuleLog.IsOn())
                ModLog.Verbose($"Inv_Load_Allow.TargetMethods: {overloads.Count} Inventory.Load method(s)");
            return overloads;
        }

        internal static bool Prepare()
        {
            // Prepare reruns the same reflection scan. When it finds no Load method, returning
            // false makes Harmony skip this patch class.
            int count = TargetMethods().Count();
            if (count > 0)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("Inv_Load_Allow.Prepare: " + count + " Inventory.Load method(s) found, patching");
                return true;
            }
            ModLog.Error("Inventory.Load not found (" + count + " methods): cargos inside a gravestone can be lost when the gravestone reloads. Game version incompatible?");
            return false;
        }

        internal static void Prefix(out bool __state)
        {
            // A counter rather than a flag, so nested Load calls each add and remove their own
            // level. The allowance lasts until the outermost call returns.
            Rules.AllowDepth++;
            __state = true;
            if (RuleLog.IsOn())
                RuleLog.Every("Gravestone.AllowPrefix", RuleLog.StatusSeconds, $"Gravestone prefix: cargo moves allowed, depth {Rules.AllowDepth}");
        }

        /// <summary>
        /// Harmony runs the finalizer even when Load throws, so the level raised in the prefix is
        /// always lowered. __state confirms the prefix reached the increment.
        /// </summary>
        internal static void Finalizer(bool __state)
        {
            if (__state) Rules.AllowDepth--;
            if (RuleLog.IsOn())
                RuleLog.Every("Gravestone.AllowFinalizer", RuleLog.StatusSeconds, $"Gravestone finalizer: state {__state}, allow depth back to {Rules.AllowDepth}");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    internal static class Player_CreateTombStone
    {
        internal static void Prefix(Player __instance, out bool __state)
        {
            // Begin's result travels through __state to the finalizer, which hands it to End
            // whether or not CreateTombStone threw.
            __state = GravestoneTracker.Begin(__instance);
            if (RuleLog.IsOn())
                RuleLog.Every("Gravestone.DeathPrefix", RuleLog.StatusSeconds, $"Gravestone death prefix: player {__instance?.GetPlayerName()}, tracking {__state}");
        }

        internal static void Finalizer(Player __instance, bool __state)
        {
            if (RuleLog.IsOn())
                RuleLog.Every("Gravestone.DeathFinalizer", RuleLog.StatusSeconds, $"Gravestone death finalizer: player {__instance?.GetPlayerName()}, tracking {__state}");
            GravestoneTracker.End(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    internal static class TombStone_Setup
    {
        internal static void Postfix(TombStone __instance)
        {
            if (RuleLog.IsOn())
                RuleLog.Every("Gravestone.SetupPostfix", RuleLog.StatusSeconds, "TombStone.Setup postfix: gravestone " + (__instance?.name) + " set up");
            // Runs after every TombStone.Setup and passes the set-up gravestone to the tracker.
            GravestoneTracker.SetupDone(__instance);
        }
    }

    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    internal static class KeyHints_UpdateHints
    {
        internal static void Postfix(KeyHints __instance)
        {
            if (RuleLog.IsOn())
                RuleLog.Every("KeyHints.Postfix", RuleLog.StatusSeconds, "KeyHints postfix: key hint tick (hints " + (__instance?.name) + ")");
            KeyHintUi.Tick(__instance);
        }
    }
}
