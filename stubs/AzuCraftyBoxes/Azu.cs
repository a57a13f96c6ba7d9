// Stand-in for the optional crafting-from-containers plug-in's public surface (not that plug-in):
// its API, range setting, container wrappers and the helpers the bridge binds by reflection.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AzuCraftyBoxes
{
    /// <summary>A setting with a Value, like the plug-in's configured range.</summary>
    public class Setting<T> { public T Value; public Setting(T value) { Value = value; } }

    public class AzuCraftyBoxesPlugin
    {
        public static Setting<float> mRange = new Setting<float>(20f);
    }

    public static class API
    {
        /// <summary>Prefabs of items a container (by prefab name) refuses to give out.</summary>
        public static readonly Dictionary<string, HashSet<string>> Excluded = new Dictionary<string, HashSet<string>>();

        /// <summary>Every Container within <paramref name="rangeToUse"/> of the object, wrapped.</summary>
        public static List<IContainers.IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            Vector3 at = gameObject.transform.position;
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.InstanceID)
                .Where(c => (c.transform.position - at).magnitude <= rangeToUse)
                .Select(c => (IContainers.IContainer)new IContainers.VanillaContainer(c)).ToList();
        }

        public static bool CanItemBePulled(string container, string prefab)
        {
            return !(Excluded.TryGetValue(container, out HashSet<string> set) && set.Contains(prefab));
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        int ProcessContainerInventory(string reqName, int totalAmount, int totalRequirement);
        string GetPrefabName();
        Inventory GetInventory();
        int ItemCount(string name);
        Vector3 GetPosition();
    }

    public class VanillaContainer : IContainer
    {
        private readonly Container _container;
        public VanillaContainer(Container container) { _container = container; }

        /// <summary>Removes up to totalRequirement - totalAmount of the named item; returns how many were taken.</summary>
        public int ProcessContainerInventory(string reqName, int totalAmount, int totalRequirement)
        {
            Inventory inv = _container.GetInventory();
            int take = Mathf.Min(inv.CountItems(reqName), totalRequirement - totalAmount);
            if (take <= 0) return 0;
            inv.RemoveItem(reqName, take);
            return take;
        }
        public string GetPrefabName() { return Utils.GetPrefabName(_container.gameObject); }
        public Inventory GetInventory() { return _container.GetInventory(); }
        public int ItemCount(string name) { return _container.GetInventory().CountItems(name); }
        public Vector3 GetPosition() { return _container.transform.position; }
    }
}

namespace AzuCraftyBoxes.Util
{
    public static class PlayerPullingExtensions
    {
        public static bool PullingAllowed = true;
        public static bool IsPullingAllowed(this Player player) { return PullingAllowed && player != null; }
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        public static bool Prevent;
        public static bool ShouldPrevent() { return Prevent; }
    }

    public static class Boxes
    {
        /// <summary>With LeaveOne on, one item stays behind in each container.</summary>
        public static bool LeaveOne;
        public static int CheckAndDecrement(int count) { return LeaveOne && count > 0 ? count - 1 : count; }
    }
}
