/*
 * Builds and recognises the prefab names of carried-supplies items by prefixing a piece prefab
 * name, and strips that prefix off again. CargoFor and PieceOf are inverses: CargoFor("X") gives
 * the prefix followed by X, and PieceOf gives back "X".
 */
using global::System;
using global::CargoToGo.Core;

namespace CargoToGo.Features.Packing.Domain {
    // Names of the carried-supplies items: one per piece kind, identified by a shared
    // prefab prefix followed by that kind's prefab name.
    internal static class CargoNames {
        internal const string PrefabPrefix = "CC_Cargo_";
        internal const string NamePrefix   = "Cargo: ";

        /// <summary>
        /// A null piece name joins as empty text, so this returns just the prefix, which IsCargo
        /// rejects.
        /// </summary>
        internal static string CargoFor(string piecePrefab) {
            if (RuleLog.IsOn()) RuleLog.Verbose("CargoNames.CargoFor(piecePrefab=" + piecePrefab + ")");
            string result = PrefabPrefix + piecePrefab;
            if (RuleLog.IsOn()) RuleLog.Verbose("CargoNames.CargoFor: returns " + result + " (line 66)");
            return result;
        }

        internal static bool IsCargo(string prefabName) {
            if (RuleLog.IsOn()) RuleLog.Every("CargoNames.IsCargo", RuleLog.StatusSeconds, "CargoNames.IsCargo(prefabName=" + prefabName + ")");
            // The name must be strictly longer than the prefix, so the bare prefix with no piece
            // name is not cargo. The comparison is ordinal, so it is case-sensitive and ignores
            // culture.
            bool result = prefabName != null && prefabName.Length > PrefabPrefix.Length
                && prefabName.StartsWith(PrefabPrefix, StringComparison.Ordinal);
            if (RuleLog.IsOn()) RuleLog.Every("CargoNames.IsCargo:73", RuleLog.StatusSeconds, "CargoNames.IsCargo: returns " + result + " (line 73)");
            return result;
        }

        // The piece kind a carried-supplies prefab stands for, or null when it isn't one.
        internal static string PieceOf(string cargoPrefab) {
            if (RuleLog.IsOn()) RuleLog.Every("CargoNames.PieceOf", RuleLog.StatusSeconds, "CargoNames.PieceOf(cargoPrefab=" + cargoPrefab + ")");
            // The IsCargo check comes first, so Substring always has at least one character to
            // return and never throws on null.
            string result = IsCargo(cargoPrefab) ? cargoPrefab.Substring(PrefabPrefix.Length) : null;
            if (RuleLog.IsOn()) RuleLog.Every("CargoNames.PieceOf:80", RuleLog.StatusSeconds, "CargoNames.PieceOf: returns " + result + " (line 80)");
            return result;
        }
    }
}
