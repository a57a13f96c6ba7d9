/*
 * Serves as the BepInEx entry point, and the startup order in Awake matters. Logging is set up
 * first, then texts, then settings are bound, then admin-only settings are shared. Sharing needs
 * the entries Bind creates, and the startup log line reads their values. Harmony patches are
 * applied next; a failure is logged and startup continues. Then the features are installed, and
 * every later config change triggers a refresh. Each frame, Update ticks the admin view page.
 * OnDestroy removes that page and uninstalls the features.
 */
using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using System;
using System.Reflection;
using CargoToGo.Configuration;
using CargoToGo.Features.AdminView.Infrastructure;
using CargoToGo.Features.Packing.Infrastructure;
using CargoToGo.Presentation.Hub.Registration;
using CargoToGo.Core;
using CargoToGo.Shared;

namespace CargoToGo.Bootstrap
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    // AzuCraftyBoxes is not a hard dependency: the mod detects it at runtime and runs without it.
    [BepInDependency("com.velvemex.KydlCore", "1.2.3")]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    public class CargoToGoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID.
        /// </summary>
        internal const string ModGuid = "com.velvemex.CargoToGo";
        internal const string ModName = "CargoToGo";
        internal const string ModVersion = "2.0.3";

        private ModInstaller _installer;
        private bool _tickFailed;

        private void Awake()
        {
            // Verbosity is passed as a delegate, so toggling DebugLog takes effect without
            // initializing again.
            ModLog.Init(this.Logger, ModName, () => ModSettings.Verbose);
            Loc.Register(CgText.En);
            ModSettings.Bind(Config);
            // Must follow Bind, because the admin-only entries have to exist before they can be
            // shared.
            ModSync.ShareAdminOnly(Config);

            // The rule log reports into the mod's own log, switched by the mod's DebugLog setting.
            RuleLog.Sink = ModLog.Verbose;
            // Read live on each check, like the ModLog switch above.
            RuleLog.DebugOn = () => ModSettings.Verbose;

            ModLog.Info(ModName + " " + ModVersion + " starting. EnableMod=" + ModSettings.EnableMod.Value + " Range=" + ModSettings.ContainerRange.Value + " PullFromContainers=" + ModSettings.PullFromContainers.Value + " UseAzuCraftyBoxes=" + ModSettings.UseAzuCraftyBoxes.Value + " (AzuCraftyBoxes installed: " + AzuCompat.Installed + ") ContainersFirst=" + ModSettings.ContainersFirst.Value + " PackInWorld=" + ModSettings.PackInWorld.Value + " Repack=" + ModSettings.Repack.Value + " PackEffects=" + ModSettings.PackEffects.Value + " ShowKeyHints=" + ModSettings.ShowKeyHints.Value + " ShowCargoTab=" + ModSettings.ShowCargoTab.Value + " AltDestroyAnyPiece=" + ModSettings.AltDestroyAnyPiece.Value + " WeightMultiplier=" + ModSettings.WeightMultiplier.Value);

            try
            {
                Harmony harmony = new Harmony(ModGuid);
                harmony.PatchAll();
                // GetPatchedMethods yields a sequence with no count, so the methods are counted by
                // walking it.
                int patched = 0;
                foreach (MethodBase method in harmony.GetPatchedMethods())
                {
                    patched++;
                }
                ModLog.Info("Harmony patched " + patched + " methods.");
            }
            catch (Exception ex)
            {
                ModLog.Error("Harmony patching failed, the mod will not work | " + ex);
            }

            _installer = new ModInstaller(Config);
            bool started = _installer.Install();

            // Any setting change, in any section, re-runs the feature refresh. The null check
            // covers events that arrive after OnDestroy has released the installer.
            Config.SettingChanged += (s, e) =>
            {
                if (_installer != null)
                {
                    _installer.Refresh();
                }
            };

            ModLog.Verbose("Plugin: Awake finished (architecture " + Architecture.Tag + ", features " + ((!started) ? "had failures" : "started") + ")");
        }

        // Ticks the admin view page.
        private void Update()
        {
            try
            {
                PlayerCargosPage.Tick();
            }
            catch (Exception ex)
            {
                // Logged once per run so a failing tick does not flood the log.
                if (!_tickFailed)
                {
                    // The flag is never reset, so only the first exception of a run is logged;
                    // later ones are swallowed silently.
                    _tickFailed = true;
                    ModLog.Error("Admin view tick threw - type=" + ex.GetType().FullName + ", message=" + ex.Message + " | " + ex);
                }
            }
        }

        private void OnDestroy()
        {
            // Removed before uninstalling, matching Update, which ticks it directly outside the
            // installer.
            PlayerCargosPage.Remove();
            if (_installer != null)
            {
                _installer.Uninstall();
                _installer = null;
            }
            ModLog.Verbose("Plugin: destroyed (installer released " + (_installer == null) + ")");
        }
    }
}
