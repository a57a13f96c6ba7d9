/*
 * Abstract material source that can be counted and taken from, with a kind.
 */
namespace CargoToGo.Features.Packing.Infrastructure
{
    internal abstract class Source
    {
        internal abstract SourceKind Kind { get; }

        internal abstract int Count(string sharedName, string itemPrefab);

        internal abstract int Take(string sharedName, string itemPrefab, int amount);
    }
}
