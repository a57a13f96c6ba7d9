using System;

namespace CargoToGo.Features.Packing.Domain
{
  /// <summary>Naming contract for cargo prefabs and the cargo name prefix (detection by name).</summary>
  internal static class CargoNames
  {
    /// <summary>Prefix of packed cargo prefab names ("CC_Cargo_" + piece prefab).</summary>
    internal const string PrefabPrefix = "CC_Cargo_";

    /// <summary>Prefix of cargo names in the inventory ("Cargo: " + piece name).</summary>
    internal const string NamePrefix = "Cargo: ";

    /// <summary>
    /// Example: "Bench" becomes "CC_Cargo_Bench"; PieceOf turns it back into "Bench".
    /// </summary>
    internal static string CargoFor(string piecePrefab) => PrefabPrefix + piecePrefab;

    /// <summary>
    /// At least one character must follow the prefix, so PieceOf never returns an empty name. The
    /// comparison is ordinal and so does not depend on culture.
    /// </summary>
    internal static bool IsCargo(string prefabName) =>
      prefabName != null && prefabName.Length > PrefabPrefix.Length && prefabName.StartsWith(PrefabPrefix, StringComparison.Ordinal);

    /// <summary>The piece prefab encoded into a cargo prefab name, or null when it is not one.</summary>
    internal static string PieceOf(string cargoPrefab) =>
      IsCargo(cargoPrefab) ? cargoPrefab.Substring(PrefabPrefix.Length) : null;
  }
}
