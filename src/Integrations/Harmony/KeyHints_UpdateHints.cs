using HarmonyLib;
using CargoToGo.Features.KeyHints.Infrastructure;

// Drives the key hint UI from the vanilla key-hint refresh.
namespace CargoToGo.Integrations.Harmony;

[HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
internal static class KeyHints_UpdateHints
{
    /// <summary>
    /// Runs after vanilla has refreshed its hints, so the mod's hint UI is applied on top.
    /// </summary>
    private static void Postfix(KeyHints __instance)
    {
        KeyHintUi.Tick(__instance);
    }
}
