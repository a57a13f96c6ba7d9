/*
 * Tags where a packing resource is taken from.
 */
namespace CargoToGo.Features.Packing.Infrastructure
{
    // Where a resource comes from.
    internal enum SourceKind
    {
        Inventory,
        Chest,
        Azu,
    }
}
