using System;
using System.Collections.Generic;
using CargoToGo.Configuration;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using AzuCraftyBoxes;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Util;
using AzuCraftyBoxes.Util.Functions;

// Exposes AzuCraftyBoxes containers in range as material sources, honoring its chest filter,
// range and pull gate.
namespace CargoToGo.Features.Packing.Infrastructure;

internal static class AzuBridge
{
    private static bool _resolved;
    private static bool _lookupFailureLogged;
    private static Func<bool> _shouldPrevent;   // AzuCraftyBoxes.Util.Functions.MiscFunctions.ShouldPrevent()
    private static Func<int, int> _leaveOne;    // AzuCraftyBoxes.Util.Functions.Boxes.CheckAndDecrement(int)

    /// <summary>
    /// Returns the containers in Azu's range whose inventory is not in alreadyCovered, so no
    /// inventory is counted twice. The result is empty for a null player, a closed pull gate or any
    /// error.
    /// </summary>
    public static List<Source> Collect(Player p, HashSet<Inventory> alreadyCovered)
    {
        var result = new List<Source>();
        try
        {
            if (p == null || Prevented(p)) return result;

            var nearby = API.GetNearbyContainers<Player>(p, AzuCraftyBoxesPlugin.mRange.Value);
            if (nearby == null) return result;

            foreach (var c in nearby)
            {
                if (c == null) continue;
                var inv = c.GetInventory();
                // Skip inventories that are already covered.
                if (inv != null && alreadyCovered.Contains(inv)) continue;
                result.Add(new AzuSource(c));
            }
        }
        catch (Exception e)
        {
            // Logged only once so repeated lookups don't flood the log.
            if (!_lookupFailureLogged)
            {
                _lookupFailureLogged = true;
                ModLog.Error("AzuCraftyBoxes lookup failed, continuing without it (logged once) | " + e);
            }
        }
        return result;
    }

    // Resolves the Azu internals once; missing hooks fall back safely.
    private static void Resolve()
    {
        if (_resolved) return;
        // Set before the lookup so a failed hook is not retried on every call.
        _resolved = true;
        try
        {
            var pm = AccessTools.Method(typeof(MiscFunctions), "ShouldPrevent");
            // A delegate stays null when its method is not found, and the callers then use their
            // fallbacks.
            if (pm != null) _shouldPrevent = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), pm);
            var lo = AccessTools.Method(typeof(Boxes), "CheckAndDecrement", new[] { typeof(int) });
            if (lo != null) _leaveOne = (Func<int, int>)Delegate.CreateDelegate(typeof(Func<int, int>), lo);
        }
        catch (Exception e)
        {
            ModLog.Warn("Could not hook AzuCraftyBoxes internals, using fallbacks: " + e.GetType().Name + ": " + e.Message);
        }
        ModLog.Info("AzuCraftyBoxes integration ready (pull gate: "
                    + (_shouldPrevent != null ? "Azu ShouldPrevent" : "IsPullingAllowed fallback")
                    + ", leave-one rule: " + (_leaveOne != null ? "mirrored" : "not available") + ").");
    }

    // True when pulling from containers is currently prevented for the player.
    private static bool Prevented(Player p)
    {
        Resolve();
        try
        {
            if (_shouldPrevent != null) return _shouldPrevent();
            return !p.IsPullingAllowed();
        }
        catch (Exception e)
        {
            ModLog.Verbose("Azu pull gate check failed, treating as 'prevented': " + e.GetType().Name + ": " + e.Message);
            // A failing gate check counts as prevented, so nothing is pulled.
            return true;
        }
    }

    // Applies Azu's Boxes.CheckAndDecrement to the count when available.
    private static int LeaveOne(int count)
    {
        Resolve();
        // Without Azu's rule, the full count is offered.
        if (_leaveOne == null) return count;
        return _leaveOne(count);
    }

    private static void ClaimOwnership(IContainer c)
    {
        // Only vanilla chests are claimed.
        if (!(c is VanillaContainer)) return;
        try
        {
            var inv = c.GetInventory();
            if (inv == null) return;
            // Resolve the live chest by its inventory.
            foreach (var col in Physics.OverlapSphere(c.GetPosition(), 3f))
            {
                var ch = col.GetComponentInParent<Container>();
                if (ch == null || ch.GetInventory() != inv) continue;
                var nv = ch.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) nv.ClaimOwnership();
                return;
            }
            ModLog.Verbose("Could not locate the chest at " + c.GetPosition() + " to claim ownership.");
        }
        catch (Exception e)
        {
            ModLog.Verbose("Claiming ownership of an AzuCraftyBoxes chest failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    private sealed class AzuSource : Source
    {
        private readonly IContainer _box;

        public AzuSource(object container)
        {
            _box = (IContainer)container;
        }

        public override SourceKind Kind => SourceKind.Azu;

        public override int Count(string sharedName, string itemPrefab)
        {
            try
            {
                string name = _box.GetPrefabName();
                if (string.IsNullOrWhiteSpace(name)) return 0;
                if (!API.CanItemBePulled(name, itemPrefab)) return 0;   // chest filter
                // Clamped at zero so the leave-one rule can never produce a negative count.
                return Mathf.Max(0, LeaveOne(_box.ItemCount(sharedName)));
            }
            catch (Exception e)
            {
                ModLog.Verbose("Counting in an AzuCraftyBoxes container failed: " + e.GetType().Name + ": " + e.Message);
                return 0;
            }
        }

        public override int Take(string sharedName, string itemPrefab, int amount)
        {
            try
            {
                // Bounded by Count, so the chest filter and leave-one rule also limit Take. For
                // example, a request of 10 with a count of 4 takes at most 4.
                int limit = Mathf.Min(amount, Count(sharedName, itemPrefab));
                if (limit <= 0) return 0;
                ClaimOwnership(_box);
                // The reported amount is clamped into 0..limit whatever the container returns.
                return Mathf.Clamp(_box.ProcessContainerInventory(sharedName, 0, limit), 0, limit);
            }
            catch (Exception e)
            {
                ModLog.Error("Taking items from an AzuCraftyBoxes container failed | " + e);
                return 0;
            }
        }
    }
}
