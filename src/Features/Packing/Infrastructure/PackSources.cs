/*
 * Builds the ordered list of places materials may come from for a pack: the player's own
 * inventory, nearby usable containers and, when enabled, AzuCraftyBoxes containers. Sources and
 * NearbyContainers each keep one list per frame, keyed only on Time.frameCount, so every call in a
 * frame shares one scan. That includes CanPack's tooltip check and HasMaterials. ScanContainers
 * finds containers through a physics sphere around the player, and Usable gathers facts about each
 * one for SourceRules to judge. Container access is checked through reflection on Container's
 * non-public CheckAccess method.
 */
using System.Collections.Generic;
using System.Reflection;
using CargoToGo.Configuration;
using CargoToGo.Core;
using CargoToGo.Features.Packing.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>Finds usable placed containers within range of the player and builds the withdrawal source list, both
/// cached per frame so repeated queries do not rescan. The scan is a sphere overlap around the player.</summary>
internal static class PackSources
{
    /// <summary>
    /// -1 never equals a real Time.frameCount, so the first call always scans.
    /// </summary>
    private static int _cacheFrame = -1;
    private static List<Container> _cache = new();
    private static int _sourcesFrame = -1;
    private static List<Source> _sourcesCache = new();

    /// <summary>Usable placed containers within the configured range of the player, cached per frame.</summary>
    internal static List<Container> NearbyContainers(Player p)
    {
        // The cache records only the frame, not the player. A second call in the same frame
        // therefore gets the first call's list, whatever player it passes.
        var cachedThisFrame = _cacheFrame == Time.frameCount;
        if (!cachedThisFrame)
        {
            _cacheFrame = Time.frameCount;
            _cache = ScanContainers(p);
        }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(PackSources)}.{nameof(NearbyContainers)}", RuleLog.StatusSeconds, $"{nameof(PackSources)}.{nameof(NearbyContainers)}: returns {_cache.Count} chests - "
                + $"p={p}, cached this frame={cachedThisFrame}");
        }
        return _cache;
    } //NearbyContainers

    /// <summary>Every withdrawal source in order: the player's carried inventory first (last when ContainersFirst is
    /// on), then nearby placed chests and AzuCraftyBoxes containers. Cached per frame.</summary>
    internal static List<Source> Sources(Player p)
    {
        var cachedThisFrame = _sourcesFrame == Time.frameCount;
        if (!cachedThisFrame)
        {
            _sourcesFrame = Time.frameCount;
            // Rebuilding the sources calls NearbyContainers, which reuses its own cache when that
            // was already filled this frame.
            _sourcesCache = CollectSources(p);
        }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(PackSources)}.{nameof(Sources)}", RuleLog.StatusSeconds, $"{nameof(PackSources)}.{nameof(Sources)}: returns {_sourcesCache.Count} sources - "
                + $"p={p}, cached this frame={cachedThisFrame}");
        }
        return _sourcesCache;
    } //Sources

    private static List<Source> CollectSources(Player p)
    {
        var sources = new List<Source>();
        // The set is built from chest inventories alone and is what AzuBridge.Collect receives,
        // which is why chests are collected first.
        var seen = new HashSet<Inventory>();
        //nearby placed chests, in scan order
        foreach (var c in NearbyContainers(p))
        {
            var inv = c.GetInventory();
            seen.Add(inv);
            sources.Add(new InventorySource(inv, c));
        }
        //AzuCraftyBoxes containers, skipping inventories already listed
        if (ModSettings.PullFromContainers.Value && AzuCompat.Active)
        {
            sources.AddRange(AzuBridge.Collect(p, seen));
        }
        var containersFirst = ModSettings.ContainersFirst.Value;
        var list = new List<Source>(sources.Count + 1);
        var carried = new InventorySource(p.GetInventory(), null);
        // ContainersFirst only moves the carried inventory between the front and the back. The
        // chests keep their scan order and come before the Azu sources either way.
        if (!containersFirst) { list.Add(carried); }
        list.AddRange(sources);
        if (containersFirst) { list.Add(carried); }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(PackSources)}.{nameof(CollectSources)}", RuleLog.StatusSeconds, $"{nameof(PackSources)}.{nameof(CollectSources)}: returns {list.Count} sources - "
                + $"own chests={seen.Count}, all chests={sources.Count}, containersFirst={containersFirst}, azu={AzuCompat.Active}");
        }
        return list;
    } //CollectSources

    private static List<Container> ScanContainers(Player p)
    {
        var list = new List<Container>();
        var range = ModSettings.ContainerRange.Value;
        // A range of zero or less, or PullFromContainers off, skips the physics query entirely and
        // yields an empty list.
        var search = ModSettings.PullFromContainers.Value && range > 0f;
        if (search)
        {
            var seen = new HashSet<Container>();
            // OverlapSphere returns colliders, not containers. Each collider is resolved to a
            // Container on itself or a parent, and the seen set keeps a container with several
            // colliders from being listed more than once.
            foreach (var hit in Physics.OverlapSphere(p.transform.position, range))
            {
                var c = hit.GetComponentInParent<Container>();
                if (c != null && seen.Add(c) && Usable(c, p))
                {
                    list.Add(c);
                }
            }
        }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(PackSources)}.{nameof(ScanContainers)}", RuleLog.StatusSeconds, $"{nameof(PackSources)}.{nameof(ScanContainers)}: returns {list.Count} chests - "
                + $"search={search}, range={range}m");
        }
        return list;
    } //ScanContainers

    /// <summary>
    /// Resolved once when the class is initialised and reused for every access check.
    /// </summary>
    private static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess");

    /// <summary>Network view of a container, taken from its root object override when one is set.</summary>
    internal static ZNetView? ViewOf(Container c)
    {
        //a container on a vehicle points at the vehicle's view through m_rootObjectOverride
        var root = c.m_rootObjectOverride;
        // A vehicle's container is judged by the vehicle's view, so its validity follows the
        // vehicle rather than the container object.
        var view = root != null ? root.GetComponent<ZNetView>() : c.GetComponent<ZNetView>();
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(PackSources)}.{nameof(ViewOf)}", RuleLog.StatusSeconds, $"{nameof(PackSources)}.{nameof(ViewOf)}: returns {view} - chest={c}, vehicle={root != null}");
        }
        return view;
    } //ViewOf

    /// <summary>Gathers the facts about a container (live view and inventory, tombstone, in use, vehicle, vehicle
    /// pulled by someone else, access) and lets the source rules decide whether it may be used.</summary>
    private static bool Usable(Container c, Player p)
    {
        var view = ViewOf(c);
        // alive needs a valid network view and a non-null inventory. Access is checked only when
        // alive, so CheckAccess is never invoked for a dead container.
        var alive = view != null && view.IsValid() && c.GetInventory() != null;
        var drag = c.m_wagon;
        // The fifth fact is true only when the container has a wagon that is in use and not
        // attached to this player, so a wagon the player is pulling stays usable.
        var facts = new ContainerFacts(alive,
            c.GetComponent<TombStone>() != null,
            c.IsInUse(),
            c.m_rootObjectOverride != null,
            drag != null && drag.InUse() && !drag.IsAttached(p),
            alive && HasAccess(c, p));
        var result = SourceRules.IsUsable(facts, ModSettings.IncludeVehicles.Value);
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(PackSources)}.{nameof(Usable)}", RuleLog.StatusSeconds, $"{nameof(PackSources)}.{nameof(Usable)}: returns {result} - chest={c}, {facts.Summary}");
        }
        return result;
    } //Usable

    /// <summary>Container.CheckAccess is private but stable; permit the player through when it cannot be resolved.</summary>
    private static bool HasAccess(Container c, Player p)
    {
        var result = CheckAccess == null || (bool)CheckAccess.Invoke(c, new object[] { p.GetPlayerID() });
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(PackSources)}.{nameof(HasAccess)}", RuleLog.StatusSeconds, $"{nameof(PackSources)}.{nameof(HasAccess)}: returns {result} - chest={c}, "
                + $"checkAccess found={CheckAccess != null}");
        }
        return result;
    } //HasAccess
}//PackSources
