using HarmonyLib;
using CargoToGo.Features.Gravestone.Infrastructure;

// Notifies the gravestone tracker once a tombstone has been set up.
namespace CargoToGo.Integrations.Harmony;

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
internal static class TombStone_Setup
{
    /// <summary>
    /// Runs after vanilla setup, so the tracker only sees a fully set-up tombstone.
    /// </summary>
    private static void Postfix(TombStone __instance)
    {
        GravestoneTracker.SetupDone(__instance);
    }
}
