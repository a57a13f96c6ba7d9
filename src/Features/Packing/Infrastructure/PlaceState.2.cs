namespace CargoToGo.Features.Packing.Infrastructure
{
  /// <summary>The piece being placed and the cargo it comes from.</summary>
  internal static class PlaceState
  {
    public static Piece Piece;
    public static ItemDrop.ItemData Cargo;

    /// <summary>
    /// Both fields are reset together, so neither outlives the other.
    /// </summary>
    public static void Clear()
    {
      Piece = null;
      Cargo = null;
    }
  }
}
