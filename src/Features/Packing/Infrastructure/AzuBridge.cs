/*
 * Feeds containers from the storage add-on into the material-source list. Collect asks the
 * add-on's API for nearby containers within its configured range, skips any whose inventory is
 * already in alreadyCovered, and wraps each remaining one in an AzuSource. Each AzuSource counts
 * items through the add-on's pull filter and leave-one rule. It takes items after claiming network
 * ownership of the chest behind the container. Two internal helpers of the add-on are bound by
 * reflection on first use and kept in static delegates. When binding fails, the code falls back to
 * the public pull check or to raw counts, and caught failures become zero items or no sources.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure
{
    /// <summary>
    /// Optional integration with the <c>AzuCraftyBoxes</c> mod: its nearby containers become
    /// sources of crafting materials.
    /// </summary>
    internal static class AzuBridge
    {
        /// <summary>Search radius for the chest behind a container.</summary>
        private const float ChestSearchRadius = 3f;

        /// <summary>
        /// _resolved is set before any binding is tried, so Resolve makes one attempt even if that
        /// attempt throws. Delegates that could not be bound stay null for the rest of the session.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// This keeps a repeatedly failing lookup from flooding the log. The error is written once;
        /// later failures only change the outcome text.
        /// </summary>
        private static bool _lookupFailureLogged;
        private static Func<bool>? _shouldPrevent;
        private static Func<int, int>? _leaveOne;

        /// <summary>
        /// Add every usable Azu box as a <see cref="SourceKind.Azu" /> source, in list order. Boxes
        /// whose inventory is already covered by another source are skipped, so the same items are
        /// not counted twice.
        /// </summary>
        internal static List<Source> Collect(Player p, HashSet<Inventory> alreadyCovered)
        {
            List<Source> result = new List<Source>();
            string outcome;
            try
            {
                outcome = AddAzuSources(p, alreadyCovered, result);
            }
            catch (Exception ex)
            {
                // result is filled in place by AddAzuSources, so sources added before an exception
                // are still returned.
                outcome = "lookup failed: " + ex.GetType().FullName;
                if (!_lookupFailureLogged)
                {
                    _lookupFailureLogged = true;
                    ModLog.Error("AzuCraftyBoxes lookup failed, continuing without it (logged once) | " + ex);
                }
            }
            if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.Collect:result", Core.RuleLog.StatusSeconds, $"AzuBridge.Collect: returns {result.Count} source(s) - {outcome}");
            return result;
        }

        /// <summary>Add the usable, non-duplicate Azu boxes to <paramref name="result" />; returns outcome.</summary>
        private static string AddAzuSources(Player p, HashSet<Inventory> alreadyCovered, List<Source> result)
        {
            // A missing player or a closed pull gate skips the container query. The loop then runs
            // over an empty list and adds no sources.
            bool blocked = p == null || Prevented(p);
            List<AzuCraftyBoxes.IContainers.IContainer>? boxes = blocked ? null : AzuCraftyBoxes.API.GetNearbyContainers(p, AzuCraftyBoxes.AzuCraftyBoxesPlugin.mRange.Value);
            int skipped = 0;
            foreach (AzuCraftyBoxes.IContainers.IContainer c in boxes ?? new List<AzuCraftyBoxes.IContainers.IContainer>())
            {
                Inventory? inv = c?.GetInventory();
                // Null entries are skipped, as are containers whose inventory another source
                // already covers. A container whose inventory is null is not skipped and is still
                // added.
                if (c == null || (inv != null && alreadyCovered.Contains(inv))) { skipped++; continue; }
                result.Add(new AzuSource(c));
            }
            string outcome = $"blocked {blocked} (no player or Azu pulling off), container list {boxes != null}, " +
                             $"added {result.Count}, skipped {skipped} (null or already found by CargoToGo)";
            if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.AddAzuSources", Core.RuleLog.StatusSeconds, "AzuBridge.AddAzuSources: " + outcome);
            return outcome;
        }

        /// <summary>Bind Azu's internal pull-gate and leave-one helpers once (optional — fallbacks exist).</summary>
        private static void Resolve()
        {
            if (_resolved) { if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.Resolve:80", Core.RuleLog.StatusSeconds, $"AzuBridge.Resolve: already resolved ({_resolved}), nothing to do"); return; }
            _resolved = true;
            try
            {
                // Each binding needs a static method that matches the delegate type. A mismatch
                // throws and is caught below; when the first binding throws, the second is never
                // tried, so both delegates stay null.
                System.Reflection.MethodInfo? prevent = AccessTools.Method(typeof(AzuCraftyBoxes.Util.Functions.MiscFunctions), "ShouldPrevent");
                if (prevent != null) _shouldPrevent = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), prevent);

                System.Reflection.MethodInfo? leave = AccessTools.Method(typeof(AzuCraftyBoxes.Util.Functions.Boxes), "CheckAndDecrement", new[] { typeof(int) });
                if (leave != null) _leaveOne = (Func<int, int>)Delegate.CreateDelegate(typeof(Func<int, int>), leave);
            }
            catch (Exception ex) { ModLog.Warn("Could not hook AzuCraftyBoxes internals, using fallbacks: " + ex.GetType().Name + ": " + ex.Message); }
            // This is written once per session, because later calls return at the _resolved check.
            ModLog.Info("AzuCraftyBoxes integration ready (pull gate: " + (_shouldPrevent != null ? "Azu ShouldPrevent" : "IsPullingAllowed fallback") +
                 ", leave-one rule: " + (_leaveOne != null ? "mirrored" : "not available") + ").");
        }

        /// <summary>Azu's pull gate, failing safe to "prevented".</summary>
        private static bool Prevented(Player p)
        {
            // Resolve runs here, so the first Collect binds the helpers before the gate is first
            // checked.
            Resolve();
            // Any exception counts as prevented, so a failing gate check yields no containers from
            // the add-on rather than letting items be pulled.
            try
            {
                // The bound helper takes no player. The fallback asks the public per-player check
                // and inverts its answer.
                if (_shouldPrevent != null) { bool prevent = _shouldPrevent!.Invoke(); if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.Prevented:104", Core.RuleLog.StatusSeconds, $"AzuBridge.Prevented: returns {prevent} (line 104)"); return prevent; }
                bool disallowed = !AzuCraftyBoxes.Util.PlayerPullingExtensions.IsPullingAllowed(p); if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.Prevented:105", Core.RuleLog.StatusSeconds, $"AzuBridge.Prevented: returns {disallowed} (line 105)"); return disallowed;
            }
            catch (Exception ex) { ModLog.Verbose($"Azu pull gate check failed, treating as 'prevented': {ex.GetType().Name}: {ex.Message}"); return true; }
        }

        /// <summary>Azu's own leave-one rule applied to a count; the count unchanged when the rule is not available.</summary>
        private static int LeaveOne(int count)
        {
            if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.LeaveOne", Core.RuleLog.StatusSeconds, $"AzuBridge.LeaveOne(count={count})");
            Resolve();
            // Without the bound helper the count is returned unchanged, so the leave-one rule is
            // simply not applied.
            int result = _leaveOne == null ? count : _leaveOne!.Invoke(count);
            if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.LeaveOne:119", Core.RuleLog.StatusSeconds, $"AzuBridge.LeaveOne: returns {result} (line 119)");
            return result;
        }

        /// <summary>
        /// Claim ownership of the chest behind a vanilla-backed container before taking from it.
        /// No-op without a valid network view.
        /// </summary>
        private static void ClaimOwnership(AzuCraftyBoxes.IContainers.IContainer c)
        {
            // Only vanilla-backed containers have a chest to look up. Other container kinds are
            // taken from without claiming ownership.
            if (!(c is AzuCraftyBoxes.IContainers.VanillaContainer))
            {
                if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.ClaimOwnership:126", Core.RuleLog.StatusSeconds, $"AzuBridge.ClaimOwnership: returns (line 126) - inputs (c={c})");
                return;
            }
            try
            {
                Inventory? inv = c.GetInventory();
                // The chest is found by a physics overlap around the container's position and
                // matched by the inventory reference, not by name.
                Container? chest = inv != null ? ChestOf(inv, c.GetPosition()) : null;
                ZNetView? nview = chest != null ? chest.GetComponent<ZNetView>() : null;
                bool claimed = nview != null && nview.IsValid();
                // Ownership is claimed only on a valid network view. Otherwise the take goes ahead
                // without a claim.
                if (claimed) nview!.ClaimOwnership();
                ModLog.Verbose($"AzuBridge.ClaimOwnership: chest at {c.GetPosition()} - inventory {inv != null}, " +
                        $"chest found {chest != null}, ownership claimed {claimed}");
            }
            catch (Exception ex) { ModLog.Verbose("Claiming ownership of an AzuCraftyBoxes chest failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>First container near <paramref name="at" /> wrapping <paramref name="inv" />, or null.</summary>
        private static Container? ChestOf(Inventory inv, Vector3 at)
        {
            Container? found = null;
            // Every collider within ChestSearchRadius is scanned. The first one whose parent
            // Container holds this exact inventory is kept, and later matches are ignored.
            foreach (Collider col in Physics.OverlapSphere(at, ChestSearchRadius))
            {
                Container? cand = col.GetComponentInParent<Container>();
                if (found == null && cand != null && cand.GetInventory() == inv) found = cand;
            }
            if (Core.RuleLog.IsOn()) ModLog.Every("AzuBridge.ChestOf", Core.RuleLog.StatusSeconds, $"AzuBridge.ChestOf: at {at}, radius {ChestSearchRadius} m - found {found != null}");
            return found;
        }

        /// <summary>Source backed by one AzuCraftyBoxes container.</summary>
        private sealed class AzuSource : Source
        {
            /// <summary>
            /// The container is stored as object and cast back to the add-on's IContainer on each
            /// Count and Take call. A failed cast is caught there and gives 0.
            /// </summary>
            private readonly object _box;

            internal AzuSource(object container)
            {
                _box = container;
                if (Core.RuleLog.IsOn()) Core.RuleLog.Every("AzuSource.ctor", Core.RuleLog.StatusSeconds, "AzuSource: wraps the AzuCraftyBoxes container " + container?.GetType().Name);
            }

            internal override SourceKind Kind => SourceKind.Azu;

            internal override int Count(string sharedName, string itemPrefab)
            {
                try
                {
                    AzuCraftyBoxes.IContainers.IContainer c = (AzuCraftyBoxes.IContainers.IContainer)_box;
                    string boxPrefab = c.GetPrefabName();
                    // A container with a blank prefab name cannot be checked against the pull
                    // filter, so it offers nothing.
                    if (string.IsNullOrWhiteSpace(boxPrefab)) { if (Core.RuleLog.IsOn()) ModLog.Every("AzuSource.Count:163", Core.RuleLog.StatusSeconds, "AzuSource.Count: returns 0 (line 163) - inputs (sharedName=" + sharedName + ", itemPrefab=" + itemPrefab + ")"); return 0; }
                    if (!AzuCraftyBoxes.API.CanItemBePulled(boxPrefab, itemPrefab)) { if (Core.RuleLog.IsOn()) ModLog.Every("AzuSource.Count:165", Core.RuleLog.StatusSeconds, "AzuSource.Count: returns 0 (line 165) - inputs (sharedName=" + sharedName + ", itemPrefab=" + itemPrefab + ")"); return 0; }
                    // Items are counted by shared name, passed through the leave-one rule, and
                    // then floored at 0. For example, a helper result of -1 becomes 0.
                    int raw = AzuBridge.LeaveOne(c.ItemCount(sharedName));
                    int count = Mathf.Max(0, raw); if (Core.RuleLog.IsOn()) ModLog.Every("AzuSource.Count:166", Core.RuleLog.StatusSeconds, $"AzuSource.Count: returns {count} (line 166)"); return count;
                }
                catch (Exception ex) { ModLog.Verbose("Counting in an AzuCraftyBoxes container failed: " + ex.GetType().Name + ": " + ex.Message); return 0; }
            }

            internal override int Take(string sharedName, string itemPrefab, int amount)
            {
                try
                {
                    AzuCraftyBoxes.IContainers.IContainer c = (AzuCraftyBoxes.IContainers.IContainer)_box;
                    // Take is capped by Count, so it obeys the same filter and leave-one rule. For
                    // example, asking for 10 when Count gives 4 takes at most 4, and a cap of 0
                    // returns before any ownership claim.
                    int take = Mathf.Min(amount, Count(sharedName, itemPrefab));
                    if (take <= 0) { if (Core.RuleLog.IsOn()) ModLog.Every("AzuSource.Take:181", Core.RuleLog.StatusSeconds, "AzuSource.Take: returns 0 (line 181) - inputs (sharedName=" + sharedName + ", " + $"itemPrefab={itemPrefab}, amount={amount})"); return 0; }
                    AzuBridge.ClaimOwnership(c);
                    // The amount the container reports is clamped to 0..take before it is
                    // returned. For example, a report of 6 with take 4 returns 4.
                    int taken = Mathf.Clamp(c.ProcessContainerInventory(sharedName, 0, take), 0, take); if (Core.RuleLog.IsOn()) ModLog.Every("AzuSource.Take:185", Core.RuleLog.StatusSeconds, $"AzuSource.Take: returns {taken} (line 185)"); return taken;
                }
                catch (Exception ex) { ModLog.Error("Taking items from an AzuCraftyBoxes container failed | " + ex); return 0; }
            }
        }
    }
}
