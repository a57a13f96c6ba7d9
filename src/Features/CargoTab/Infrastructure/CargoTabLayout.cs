/*
 * Re-fits the tab strip after a tab is added by giving each active tab an equal share of the
 * container's width. ReLayout collects the active children and, when there are two or more, asks
 * Share to pick a method by the container's layout component; it then forces a layout rebuild. Any
 * exception is logged as a warning, so a failed layout leaves the tab in place. The hand-placed
 * path measures tabs in container-local units through LocalLeft and ScaledWidth.
 */
using System;
using System.Collections.Generic;
using CargoToGo.Core;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UI;

namespace CargoToGo.Features.CargoTab.Infrastructure
{
    // Spreads the build-menu tab strip's width over the active tabs.
    //  * GridLayoutGroup: the cell width is recomputed for the tab count;
    //  * HorizontalLayoutGroup not controlling width: each tab is resized;
    //  * no layout group: the tabs are sized and placed by hand;
    //  * any other layout group is left to itself.
    internal static class CargoTabLayout
    {
        /// <summary>
        /// Smallest width ShareByHand will apply; at or below it the strip is left untouched.
        /// </summary>
        private const float MinTabWidth = 1f;

        internal static void ReLayout(RectTransform container)
        {
            try
            {
                List<RectTransform> tabs = ActiveTabs(container);
                string result = tabs.Count < 2
                    ? "fewer than two tabs, nothing to share"
                    : Share(container, tabs);
                LayoutRebuilder.ForceRebuildLayoutImmediate(container);
                ModLog.Verbose($"CargoTabLayout.ReLayout: {tabs.Count} tab(s) in " +
                               $"'{container.name}' - {result}");
            }
            catch (Exception e)
            {
                ModLog.Warn("Cargos tab: re-layout failed (the tab still exists): " +
                            e.GetType().Name + ": " + e.Message);
            }
        }

        private static List<RectTransform> ActiveTabs(RectTransform container)
        {
            List<RectTransform> tabs = new List<RectTransform>();
            foreach (Transform child in container)
            {
                RectTransform rt = child as RectTransform;
                // activeSelf reads the tab's own flag, so hidden tabs are left out of the count
                // and are not resized.
                if (rt != null && rt.gameObject.activeSelf)
                    tabs.Add(rt);
            }
            ModLog.Verbose($"CargoTabLayout.ActiveTabs: {tabs.Count} of " +
                           $"{container.childCount} child(ren) active");
            return tabs;
        }

        // Picks the flavour the group really is, else sizes the tabs by hand
        private static string Share(RectTransform container, List<RectTransform> tabs)
        {
            GridLayoutGroup grid = container.GetComponent<GridLayoutGroup>();
            HorizontalLayoutGroup hlg = container.GetComponent<HorizontalLayoutGroup>();
            LayoutGroup lg = container.GetComponent<LayoutGroup>();
            // Grid is tested first, then horizontal, then the LayoutGroup base, so any other
            // group, such as a vertical one, falls to the last case; hand placement runs only with
            // no layout group at all.
            string result = grid != null
                ? ShareGrid(container, grid, tabs.Count)
                : hlg != null
                    ? ShareHorizontal(container, hlg, tabs)
                    : lg == null
                        ? ShareByHand(container, tabs)
                        : "other layout group, left to it";
            ModLog.Verbose("CargoTabLayout.Share: " + result);
            return result;
        }

        private static string ShareGrid(RectTransform container, GridLayoutGroup glg, int n)
        {
            // Example: width 600, padding 10 and 10, spacing 4, n = 6 gives 600 - 20 - 20 = 560
            // and a cell width of about 93.3; a non-positive result keeps the old cell size.
            float available = container.rect.width
                              - glg.padding.left - glg.padding.right
                              - glg.spacing.x * (n - 1);
            if (available > 0f)
                glg.cellSize = new Vector2(available / n, glg.cellSize.y);
            // A fixed column count equal to the tab count keeps all tabs on one row.
            if (glg.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                glg.constraintCount = n;
            string result = $"grid, cell width {glg.cellSize.x} " +
                            $"(available {available}, constraint {glg.constraint})";
            ModLog.Verbose("CargoTabLayout.ShareGrid: " + result);
            return result;
        }

        private static string ShareHorizontal(RectTransform container, HorizontalLayoutGroup hlg,
                                              List<RectTransform> tabs)
        {
            int n = tabs.Count;
            float available = container.rect.width
                              - hlg.padding.left - hlg.padding.right
                              - hlg.spacing * (n - 1);
            // A group that controls child width sizes the tabs itself, so the tabs are resized
            // only when it doesn't; otherwise the empty list makes the loop do nothing.
            bool resized = !hlg.childControlWidth && available > 0f;
            foreach (RectTransform tab in resized ? tabs : new List<RectTransform>())
                tab.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, available / n);
            string result = $"horizontal, resized {resized} (available {available}, " +
                            $"controls width {hlg.childControlWidth})";
            ModLog.Verbose("CargoTabLayout.ShareHorizontal: " + result);
            return result;
        }

        // Nothing automatic to set: read the strip's own size from its
        // children's world corners, size the tabs to fit within it, and lay
        // them out left to right with the cargo tab last
        private static string ShareByHand(RectTransform container, List<RectTransform> tabs)
        {
            // Sorting by left edge gives on-screen order; the cargo tab is then moved to the end
            // wherever it sorted.
            tabs.Sort((a, b) => CompareLeft(container, a, b));
            RectTransform cargo = tabs.Find(r => r.gameObject.name == CargoTabInstaller.TabObjectName);
            if (cargo != null)
            {
                tabs.Remove(cargo);
                tabs.Add(cargo);
            }

            int n = tabs.Count;
            RectTransform first = tabs[0];
            // The strip runs from the first tab to the right edge of tabs[n - 2], so with the
            // cargo tab last it is measured over the tabs that were already there.
            RectTransform last = tabs[n - 2];
            float left = LocalLeft(container, first);
            float strip = LocalLeft(container, last) + ScaledWidth(container, last) - left;
            // The gap is read between the first two tabs; with only two tabs the second is the
            // last one, and the gap is 0.
            float oldGap = n > 2
                ? Mathf.Max(0f, LocalLeft(container, tabs[1]) - (left + ScaledWidth(container, first)))
                : 0f;

            // the strip's size and its gaps are kept as they are; only the
            // tabs' own width is re-derived, from how many actually show now
            float width = (strip - oldGap * (n - 1)) / n;
            // Example: 6 tabs over a 500-wide strip with a gap of 10 give width (500 - 50) / 6 =
            // 75, and tab i starts at i * 85, so the sixth ends exactly at 500.
            bool applied = width > MinTabWidth;
            // applied is part of the loop condition, so a too-small width skips every placement.
            for (int i = 0; applied && i < n; i++)
                tabs[i].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left,
                    left + i * (width + oldGap), width);
            if (!applied)
                ModLog.Warn("Cargos tab: computed tab width " + width +
                            " is too small; layout left unchanged.");
            string result = $"hand-placed, width {width}, gap {oldGap}, applied {applied}";
            ModLog.Verbose("CargoTabLayout.ShareByHand: " + result);
            return result;
        }

        private static int CompareLeft(RectTransform container, RectTransform a, RectTransform b)
        {
            int result = LocalLeft(container, a).CompareTo(LocalLeft(container, b));
            if (RuleLog.IsOn())
                ModLog.Every("CargoTabLayout.CompareLeft", RuleLog.StatusSeconds,
                    $"CargoTabLayout.CompareLeft: {result} for {a.name} / {b.name}");
            return result;
        }

        private static float ScaledWidth(RectTransform container, RectTransform rt)
        {
            Vector3 scale = rt.lossyScale;
            Vector3 parentScale = container.lossyScale;
            // Dividing by the container's scale gives the width in container units; a tab scaled
            // 0.5 in a container at scale 1, with rect width 100, counts as 50.
            float width = rt.rect.width * scale.x / parentScale.x;
            if (RuleLog.IsOn())
                ModLog.Every("CargoTabLayout.ScaledWidth", RuleLog.StatusSeconds,
                    $"CargoTabLayout.ScaledWidth: {width} for {rt.name}");
            return width;
        }

        private static float LocalLeft(RectTransform container, RectTransform rt)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // corners[0] is the bottom-left corner; converting it into container space and
            // subtracting rect.xMin measures from the container's left edge, so a tab at that edge
            // gives 0.
            float x = container.InverseTransformPoint(corners[0]).x - container.rect.xMin;
            if (RuleLog.IsOn())
                ModLog.Every("CargoTabLayout.LocalLeft", RuleLog.StatusSeconds,
                    $"CargoTabLayout.LocalLeft: {x} for {rt.name}");
            return x;
        }
    }
}
