/*
 * Decides from plain flags whether a container may be drawn from, and clamps stack sizes and free
 * space. ContainerFacts holds the read-only flags that IsUsable judges. StackRules gives the
 * single stack cap that both inventory room checks and settle math use. Everything here is
 * stateless apart from the immutable facts object.
 */
using global::System;
using global::CargoToGo.Core;

namespace CargoToGo.Features.Packing.Domain {
    // What a container's owner reports, reduced to plain values so the policy can be judged
    // without the game: is it networked, is it a gravestone, does somebody else hold it
    // right now, is it a vehicle and in use, and does this character have access.
    internal sealed class ContainerFacts {
        /// <summary>
        /// Every flag is fixed at construction; the properties have only getters, so a facts object
        /// never changes after it is built.
        /// </summary>
        internal ContainerFacts(bool networked, bool gravestone, bool inUse,
            bool vehicle, bool vehicleInUse, bool access) {
            Networked   = networked;
            Gravestone  = gravestone;
            InUse       = inUse;
            Vehicle     = vehicle;
            VehicleInUse = vehicleInUse;
            Access      = access;
            if (RuleLog.IsOn()) RuleLog.Every("ContainerFacts.ContainerFacts", RuleLog.StatusSeconds, "ContainerFacts.ContainerFacts(" + Summary + ")");
        }

        internal bool Networked    { get; }
        internal bool Gravestone   { get; }
        internal bool InUse        { get; }
        internal bool Vehicle      { get; }
        internal bool VehicleInUse { get; }
        internal bool Access       { get; }

        internal string Summary {
            get {
                return "networked=" + Networked + ", gravestone=" + Gravestone + ", inUse=" + InUse +
                    ", vehicle=" + Vehicle + ", vehicleInUse=" + VehicleInUse + ", access=" + Access;
            }
        }
    }

    // Which containers are ours to read from. Pure, so the policy is decided here and the
    // game adapters only report what they see.
    internal static class SourceRules {
        internal static bool IsUsable(ContainerFacts facts, bool includeVehicles) {
            // These four conditions apply to every container, vehicle or not. Facts must not be
            // null, since the code reads them without a check.
            bool sameRules = facts.Networked && !facts.Gravestone && !facts.InUse && facts.Access;
            // A non-vehicle passes this part regardless of the vehicle flags. A vehicle passes
            // only when vehicles are included and it is not in use, so VehicleInUse is ignored for
            // anything that isn't a vehicle.
            bool allowed = !facts.Vehicle || (includeVehicles && !facts.VehicleInUse);
            bool result = sameRules && allowed;
            if (RuleLog.IsOn()) RuleLog.Every("SourceRules.IsUsable", RuleLog.StatusSeconds, "SourceRules.IsUsable: returns " + result + " - " + facts.Summary + ", includeVehicles=" + includeVehicles);
            return result;
        }
    }

    // Stacks are capped at 100, so one item never holds more than that. Kept here so the
    // inventory and the settle math agree.
    internal static class StackRules {
        internal const int MaxStackSize = 100;

        internal static int StackSize(int configured) {
            // The configured value is clamped to the range 1 to 100: 0 becomes 1, and 250 becomes
            // 100. So a stack size is never zero, which keeps it safe to divide by.
            int result = Math.Min(MaxStackSize, Math.Max(1, configured));
            if (RuleLog.IsOn()) RuleLog.Every("StackRules.StackSize", RuleLog.StatusSeconds, "StackRules.StackSize: returns " + result + " - configured=" + configured);
            return result;
        }

        // One placement has room when the inventory has a free slot of its own, or the same
        // piece kind already sits there with space left in that stack.
        internal static bool HasRoom(bool emptySlot, int freeInMatchingStacks) {
            // Either condition alone is enough; a matching stack that is already full (0 free)
            // does not count.
            bool result = emptySlot || freeInMatchingStacks > 0;
            if (RuleLog.IsOn()) RuleLog.Every("StackRules.HasRoom", RuleLog.StatusSeconds, "StackRules.HasRoom: returns " + result + " - emptySlot=" + emptySlot + ", freeInMatchingStacks=" + freeInMatchingStacks);
            return result;
        }

        internal static int FreeIn(int stack, int stackSize) {
            // A stack already over the size gives 0 rather than a negative space. For example, a
            // stack of 120 with size 100 gives 0.
            int result = Math.Max(0, stackSize - stack);
            if (RuleLog.IsOn()) RuleLog.Every("StackRules.FreeIn", RuleLog.StatusSeconds, "StackRules.FreeIn: returns " + result + " - stack=" + stack + ", stackSize=" + stackSize);
            return result;
        }
    }
}
