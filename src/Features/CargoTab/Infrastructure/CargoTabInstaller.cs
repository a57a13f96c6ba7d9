/*
 * Adds the Cargos tab to a BuildUi once, and only if three checks pass in order: the settings
 * allow it, every private member it needs was found, and the menu's lists and tab buttons line up
 * one to one. Install logs the first blocker it finds and stops. Otherwise AddTab clones the last
 * tab button into the tab container and relabels it. It appends a CargoPieceList with the button
 * at the same index, adds a TabHandler entry when there is a handler, and records that index and
 * menu in CargoTab. It then asks CargoTabLayout to share the strip's width. CargoTab later
 * rebuilds the grid through UpdatePieceButtons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CargoToGo.Core;
using HarmonyLib;
using KydlCore.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CargoToGo.Features.CargoTab.Infrastructure
{
    // Assembles the Cargos tab:
    //  * adds a tab to BuildUi, cloned from the last tab
    //  * restyles that clone (strips its Localize, labels it)
    //  * registers it: appended piece list + click handler + tab entry
    //  * asks CargoTabLayout to re-layout the tab strip
    //
    // BuildUi's private members are reached by reflection
    internal static class CargoTabInstaller
    {
        private const string CloneName = "CargoToGoTab";

        // The clone's GameObject name (also how CargoTabLayout spots the tab)
        internal static string TabObjectName
        {
            get { return CloneName; }
        }

        // BuildUi members the feature reads and calls
        private static readonly FieldInfo F_Lists =
            AccessTools.Field(typeof(BuildUi), "m_pieceLists");
        private static readonly FieldInfo F_TabButtons =
            AccessTools.Field(typeof(BuildUi), "m_tabButtons");
        private static readonly FieldInfo F_TabContainer =
            AccessTools.Field(typeof(BuildUi), "m_tabContainer");
        private static readonly FieldInfo F_TabHandler =
            AccessTools.Field(typeof(BuildUi), "m_tabHandler");
        private static readonly MethodInfo M_SelectPieceList =
            AccessTools.Method(typeof(BuildUi), "SelectPieceList");
        private static readonly MethodInfo M_UpdatePieceButtons =
            AccessTools.Method(typeof(BuildUi), "UpdatePieceButtons");

        /// <summary>
        /// Calls BuildUi's private grid rebuild; it does nothing when the method wasn't found, but
        /// MembersBlocker already stops the install in that case.
        /// </summary>
        internal static void UpdatePieceButtons(BuildUi ui)
        {
            M_UpdatePieceButtons?.Invoke(ui, null);
            ModLog.Verbose($"CargoTabInstaller.UpdatePieceButtons: grid rebuild asked " +
                           $"({M_UpdatePieceButtons != null})");
        }

        // The list-and-buttons parts of a BuildUi, as they were read
        private sealed class MenuParts
        {
            /// <summary>
            /// Keeps the references as read, so adding to Lists and Buttons changes the menu's own
            /// lists.
            /// </summary>
            internal MenuParts(List<IPieceList> lists, List<Button> buttons,
                               RectTransform container, TabHandler handler)
            {
                Lists = lists;
                Buttons = buttons;
                Container = container;
                Handler = handler;
                ModLog.Verbose($"MenuParts.MenuParts: {this}");
            }

            internal List<IPieceList> Lists { get; }
            internal List<Button> Buttons { get; }
            internal RectTransform Container { get; }
            internal TabHandler Handler { get; }

            // Why these parts cannot take the tab, or null when they can
            internal string Blocker()
            {
                // Complete means lists, buttons and container are present and there is at least
                // one button to clone; the handler is optional and only affects Q/E cycling.
                bool complete = Lists != null && Buttons != null && Container != null
                                && Buttons.Count > 0;
                // A CargoPieceList already in the lists means this menu got the tab before, so a
                // second Install on it does nothing.
                bool installed = complete && Lists.Exists(l => l is CargoPieceList);
                string blocker;
                if (!complete)
                {
                    blocker = "build menu structure not as expected (" + this + ")";
                    ModLog.Error("Cargos tab: " + blocker + "; the tab was not added.");
                }
                else if (installed)
                    blocker = "already installed (" + Lists.Count + " piece lists)";
                else if (Buttons.Count != Lists.Count)
                {
                    // Each button selects the list at its own position, so the new button and list
                    // must land at the same index; with 5 buttons and 5 lists both go to index 5.
                    blocker = Buttons.Count + " tab buttons but " + Lists.Count +
                              " piece lists (indices kept aligned)";
                    ModLog.Warn("Cargos tab: " + blocker + "; the tab was not added.");
                }
                else
                {
                    blocker = null;
                }
                ModLog.Verbose("MenuParts.Blocker: " + (blocker ?? "none"));
                return blocker;
            }

            public override string ToString()
            {
                string result =
                    $"lists {(Lists != null ? Lists.Count : -1)}, " +
                    $"buttons {(Buttons != null ? Buttons.Count : -1)}" +
                    $", container {Container != null}, handler {Handler != null}";
                if (RuleLog.IsOn())
                    ModLog.Verbose("MenuParts.ToString: " + result);
                return result;
            }
        }

        // ----- installation -----

        internal static void Install(BuildUi ui)
        {
            // Each check runs only when the earlier ones passed; ReadParts needs the reflected
            // fields, so it waits for MembersBlocker.
            string blocker = SettingsBlocker() ?? MembersBlocker();
            MenuParts parts = blocker == null ? ReadParts(ui) : null;
            // parts is non-null whenever blocker is null here, since ReadParts always builds a
            // MenuParts.
            blocker = blocker ?? parts.Blocker();
            if (blocker != null)
            {
                ModLog.Info("Cargos tab not added: " + blocker);
                return;
            }
            AddTab(ui, parts);
        }

        // The user's switch
        private static string SettingsBlocker()
        {
            string blocker = CargoToGo.Configuration.ModSettings.On &&
                             CargoToGo.Configuration.ModSettings.ShowCargoTab.Value
                ? null
                : $"EnableMod {CargoToGo.Configuration.ModSettings.On}, ShowCargoTab " +
                  $"{CargoToGo.Configuration.ModSettings.ShowCargoTab.Value}";
            ModLog.Verbose("CargoTabInstaller.SettingsBlocker: " + (blocker ?? "none"));
            return blocker;
        }

        // A missing member means the game changed; fails shut and says so
        private static string MembersBlocker()
        {
            // The handler field must exist, even though a null handler value is accepted later.
            bool members = F_Lists != null && F_TabButtons != null &&
                           F_TabContainer != null && F_TabHandler != null;
            bool methods = M_SelectPieceList != null && M_UpdatePieceButtons != null;
            string blocker = members && methods ? null : "BuildUi has changed (found: lists " +
                             (F_Lists != null) + ", buttons " + (F_TabButtons != null) +
                             ", container " + (F_TabContainer != null) + ", handler " +
                             (F_TabHandler != null) + ", SelectPieceList " +
                             (M_SelectPieceList != null) + ", UpdatePieceButtons " +
                             (M_UpdatePieceButtons != null) + "). Game version incompatible?";
            if (blocker != null)
                ModLog.Error("Cargos tab: " + blocker);
            ModLog.Verbose("CargoTabInstaller.MembersBlocker: " + (blocker ?? "none"));
            return blocker;
        }

        private static MenuParts ReadParts(BuildUi ui)
        {
            // The as-casts turn a value of an unexpected type into null, which Blocker reports for
            // lists, buttons or container.
            MenuParts parts = new MenuParts(F_Lists.GetValue(ui) as List<IPieceList>,
                F_TabButtons.GetValue(ui) as List<Button>,
                F_TabContainer.GetValue(ui) as RectTransform,
                F_TabHandler.GetValue(ui) as TabHandler);
            ModLog.Verbose("CargoTabInstaller.ReadParts: " + parts?.ToString());
            return parts;
        }

        // The new tab: a clone of the last tab, restyled and registered as a
        // virtual piece list
        private static void AddTab(BuildUi ui, MenuParts parts)
        {
            // Copies the last tab so the new one shares its look and sits in the same container;
            // Blocker guaranteed at least one button.
            GameObject clone = UnityEngine.Object.Instantiate(
                parts.Buttons[parts.Buttons.Count - 1].gameObject, parts.Container);
            clone.name = CloneName;
            Button btn = clone.GetComponent<Button>();
            if (btn != null)
            {
                // Restyle must run before Register, because Restyle clears the button's listeners
                // and would drop the select handler Register adds.
                Restyle(clone, btn);
                Register(ui, parts, btn);
                CargoTabLayout.ReLayout(parts.Container);
                ModLog.Info("Cargos tab added to the build menu (tab index " + CargoTab.Index +
                            ", " + parts.Container.childCount + " tabs).");
                return;
            }
            ModLog.Error("Cargos tab: cloned tab '" + clone.name + "' has no Button; aborting.");
            // Nothing has been registered yet, so destroying the clone leaves the menu as it was.
            UnityEngine.Object.Destroy(clone);
        }

        // Strips the clone's localized label and applies our own
        private static void Restyle(GameObject go, Button btn)
        {
            // Drop Localize so the game never flips the clone back to the game's label
            foreach (Localize c in go.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.DestroyImmediate(c);

            // Every text component in the clone, of either text type, gets the label.
            string label = CargoTab.TabLabel;
            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true))
                t.text = label;
            foreach (Text t in go.GetComponentsInChildren<Text>(true))
                t.text = label;

            // Not a selected tab
            Transform selected = go.transform.Find("Selected");
            selected?.gameObject.SetActive(false);

            btn.interactable = true;
            btn.onClick.RemoveAllListeners();
            ModLog.Verbose($"CargoTabInstaller.Restyle: '{go.name}' " +
                           $"labelled '{label}', highlight {selected != null}");
        }

        // Appends the virtual list, the button and its tab entry
        private static void Register(BuildUi ui, MenuParts parts, Button btn)
        {
            // Taken before the append, so it is the new list's index; with 5 lists the Cargos list
            // goes to index 5, and the equal-count check puts the button there too.
            int index = parts.Lists.Count;
            parts.Lists.Add(new CargoPieceList());
            parts.Buttons.Add(btn);
            btn.onClick.AddListener(() =>
            {
                // The lambda captures index and ui, so a click selects exactly this list on the
                // menu it was installed on.
                M_SelectPieceList.Invoke(ui, new object[] { index, false });
            });

            TabHandler handler = parts.Handler;
            bool cycles = handler != null && handler.m_tabs != null;
            if (cycles)
                handler.m_tabs.Add(new TabHandler.Tab
                    { m_button = btn, m_default = false, m_page = null, m_onClick = null });
            else
                ModLog.Warn("Cargos tab: no TabHandler (handler " + (handler != null) +
                            ", tab " + index + "); the tab works with the mouse but Q/E " +
                            "cycling and highlight may not.");

            // Set last, after the list and button are in place; CargoTab.Tick polls only once
            // Index is non-negative and InstalledOn matches the menu.
            CargoTab.Index = index;
            CargoTab.InstalledOn = ui;
            ModLog.Verbose($"CargoTabInstaller.Register: tab index {index}, " +
                           $"Q/E cycling {cycles}");
        }
    }
}
