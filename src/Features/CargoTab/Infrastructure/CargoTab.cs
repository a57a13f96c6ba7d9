/*
 * Keeps a virtual build-menu tab in step with the cargo items the local player carries. Install
 * clears the tab's index and menu and lets CargoTabInstaller set them on success; Tick then polls
 * that one menu at most every 0.2 seconds. While the cargo tab is the list shown, each poll builds
 * an order-free signature of the carried cargo piece names. A signature differing from
 * LastSignature is stored and triggers a grid rebuild. CargoTabFeature reports whether the tab's
 * settings are on.
 */
using System;
using System.Collections.Generic;
using CargoToGo.Core;
using HarmonyLib;
using KydlCore.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CargoToGo.Features.CargoTab.Infrastructure
{
    // The "Cargos" build-menu tab: a virtual piece list that follows the
    // cargos in the local player's inventory and rebuilds the grid when
    // they change
    internal static class CargoTab
    {
        /// <summary>
        /// The menu's currently shown list index; if the field is missing, Refresh treats the tab
        /// as closed.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_CurrentList =
            AccessTools.Field(typeof(BuildUi), "m_currentPieceList");

        // Index of the virtual list in BuildUi's piece lists; set at install
        internal static int Index { get; set; } = -1;

        // Translated tab label
        internal static string TabLabel => Loc.T("cg_tab_cargos");

        // The BuildUi that actually got the tab; only that menu is refreshed
        internal static BuildUi InstalledOn { get; set; }

        // How often the inventory is polled
        private const float PollSeconds = 0.2f;
        /// <summary>
        /// Advanced before each refresh, so a failing refresh is also retried only once per
        /// interval.
        /// </summary>
        private static float _nextPoll;

        // Distinct cargo piece names in the inventory
        internal static List<string> CargoPieceNames(Inventory inv)
        {
            List<string> list = new List<string>();
            List<ItemDrop.ItemData> items = inv != null ? inv.GetAllItems() : new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in items)
            {
                string pieceName = CargoToGo.Features.Packing.Infrastructure.CargoLookup.IsCargo(item)
                    ? CargoToGo.Features.Packing.Infrastructure.CargoLookup.PieceNameOf(item)
                    : null;
                // Non-cargo items give null and are skipped, and a repeated name is kept once in
                // first-seen order, so two crates of one piece yield one entry.
                if (pieceName != null && !list.Contains(pieceName))
                    list.Add(pieceName);
            }
            if (RuleLog.IsOn())
                ModLog.Verbose($"CargoTab.CargoPieceNames: {list.Count} name(s) from {items.Count} item(s) " +
                               $"(inventory {(inv != null)})");
            return list;
        }

        internal static string Signature(List<string> names)
        {
            // Sorts a copy so the caller's list keeps its order; the sort makes the signature
            // ignore inventory order, so [b, a] and [a, b] both give "a|b".
            List<string> copy = new List<string>(names);
            copy.Sort(StringComparer.Ordinal);
            string sig = string.Join("|", copy.ToArray());
            if (RuleLog.IsOn())
                ModLog.Verbose($"CargoTab.Signature: returns '{sig}' for {names.Count} name(s)");
            return sig;
        }

        // Signature of the cargo names last seen in the inventory
        internal static string LastSignature { get; set; } = "";

        internal static void Install(BuildUi ui)
        {
            // Reset before each install
            Index = -1;
            InstalledOn = null;
            // Index and InstalledOn are set only when the tab is actually added, so a blocked
            // install leaves Index at -1 and Tick idle.
            CargoTabInstaller.Install(ui);
            ModLog.Verbose($"CargoTab.Install: tab index {Index}, installed " +
                           $"{InstalledOn != null}");
        }

        internal static void Tick(BuildUi ui)
        {
            // unscaledTime keeps polling while game time is paused; the InstalledOn check stops
            // another BuildUi from refreshing the list.
            if (Index < 0 || ui == null || InstalledOn != ui || Time.unscaledTime < _nextPoll)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("CargoTab.Tick:idle", RuleLog.StatusSeconds,
                        $"CargoTab.Tick: nothing to poll (tab index {Index}, menu " +
                        $"matches {InstalledOn == ui && ui != null})");
                return;
            }
            _nextPoll = Time.unscaledTime + PollSeconds;
            try
            {
                string change = Refresh(ui);
                if (RuleLog.IsOn())
                    ModLog.Every("CargoTab.Tick", RuleLog.StatusSeconds, "CargoTab.Tick: " + change);
            }
            catch (Exception e)
            {
                ModLog.Error("Cargos tab refresh failed | " + e);
            }
        }

        private static string Refresh(BuildUi ui)
        {
            bool open = F_CurrentList != null && Convert.ToInt32(F_CurrentList.GetValue(ui)) == Index;
            Player p = open ? Player.m_localPlayer : null;
            // While another tab is shown, the inventory isn't read and the last signature is
            // reused, so nothing changes; a change made meanwhile shows on the first poll after
            // the tab is selected again.
            string names = p != null ? Signature(CargoPieceNames(p.GetInventory())) : LastSignature;
            bool changed = names != LastSignature;
            if (changed)
            {
                ModLog.Verbose("Cargos tab: inventory cargos changed ('" +
                               LastSignature + "' -> '" + names + "'), rebuilding the grid.");
                LastSignature = names;
                CargoTabInstaller.UpdatePieceButtons(ui);
            }
            string result = $"tab open {open}, player {p != null}, cargos changed {changed}";
            ModLog.Verbose("CargoTab.Refresh: " + result);
            return result;
        }
    }

    // Lifecycle scope for the Cargos tab
    internal sealed class CargoTabFeature : KydlCore.Core.IFeature
    {
        internal const string FeatureId = "cargo-tab";

        public string Id => FeatureId;
        public bool IsEnabled()
        {
            // Needs both the mod's main switch and ShowCargoTab, the same pair CargoTabInstaller
            // checks before adding the tab.
            bool on = CargoToGo.Configuration.ModSettings.On && CargoToGo.Configuration.ModSettings.ShowCargoTab.Value;
            if (RuleLog.IsOn())
                RuleLog.Every("CargoTabFeature.IsEnabled", RuleLog.StatusSeconds,
                    $"CargoTabFeature.IsEnabled: {on} " +
                    $"(Enable Mod {CargoToGo.Configuration.ModSettings.On})");
            return on;
        }
        internal static bool Running { get; private set; }

        /// <summary>
        /// Start and Stop only flip the static Running flag, which all instances share, and both
        /// return true.
        /// </summary>
        public bool Start()
        {
            Running = true;
            ModLog.Verbose("CargoTabFeature: started (running " + Running + ", gate " +
                           IsEnabled() + ")");
            return Running;
        }
        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("CargoTabFeature: stopped (running " + Running + ", gate " +
                           IsEnabled() + ")");
            return !Running;
        }
    }
}
