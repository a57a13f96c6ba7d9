/*
 * Holds a fixed version number and tag string as shared constants.
 */
namespace CargoToGo.Core
{
    internal static class Architecture
    {
        internal const int Version = 1;
        internal static readonly string Tag = "CargoToGo-KYDL-SPEC-V1";
    }
}
