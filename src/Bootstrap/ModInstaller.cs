/*
 * Starts and stops the mod's feature modules through one FeatureRegistry, with the mod's hub page
 * registered alongside them. Install records this instance as Current, registers the page, adds
 * the six features, and refreshes the registry only if all of that succeeded. The plugin calls
 * Refresh again on every setting change. Uninstall stops every feature, removes the page, and
 * clears Current only when it still points here.
 */
using BepInEx;
using KydlCore.Common;
using KydlCore.Core;
using System;
using CargoToGo.Configuration;
using CargoToGo.Core;
using CargoToGo.Features.AdminView.Infrastructure;
using CargoToGo.Features.CargoTab.Infrastructure;
using CargoToGo.Features.Gravestone.Infrastructure;
using CargoToGo.Features.KeyHints.Infrastructure;
using CargoToGo.Features.Packing.Infrastructure;
using CargoToGo.Features.Repack.Infrastructure;
using CargoToGo.Presentation.Hub.Registration;

namespace CargoToGo.Bootstrap
{
    internal sealed class ModInstaller
    {
        private readonly BepInEx.Configuration.ConfigFile _config;

        internal ModInstaller(BepInEx.Configuration.ConfigFile config)
        {
            _config = config;
            // The registry's progress lines go to the verbose log, so they appear only when debug
            // logging is on.
            this.Features = new FeatureRegistry(delegate (string line)
            {
                ModLog.Verbose(line);
            });
        }

        internal static ModInstaller Current { get; private set; }

        internal FeatureRegistry Features { get; }

        internal bool Install()
        {
            // Set before anything can fail, and left set even if Install returns false.
            Current = this;
            bool ok = HubTabs.RegisterModPage(_config);

            bool defaults = true;
            IFeature[] features = new IFeature[]
            {
                new PackingFeature(),
                new RepackFeature(),
                new KeyHintsFeature(),
                new CargoTabFeature(),
                new GravestoneFeature(),
                new AdminViewFeature()
            };
            // A feature that fails to add is logged, and the loop goes on with the remaining ones.
            foreach (IFeature feature in features)
            {
                OperationResponse<int> added = this.Features.Add(feature);
                if (!added.IsSuccess)
                {
                    defaults = false;
                    ModLog.Error("ModInstaller: " + added.Reason);
                }
            }

            // Short-circuit evaluation: if the page or any feature failed, Refresh is never called
            // and Install returns false.
            bool result = ok && defaults && this.Refresh();
            if (RuleLog.IsOn()) ModLog.Every("ModInstaller.Install:32", RuleLog.StatusSeconds, "ModInstaller.Install: returns " + result + " (line 32)");
            return result;
        }

        internal bool Refresh()
        {
            OperationResponse<int> applied = this.Features.Refresh();
            // Only a Failed status is warned about. Any other status that is not a success is
            // logged verbosely and still makes Refresh return false.
            if (applied.Status == ResponseStatus.Failed)
            {
                ModLog.Warn("ModInstaller: " + applied.Reason);
            }
            else
            {
                ModLog.Verbose("ModInstaller: refresh - " + Convert.ToString(applied));
            }

            return applied.IsSuccess;
        }

        internal bool Uninstall()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ModInstaller.Uninstall: stopping the features and the hub page of " + CargoToGoPlugin.ModGuid);

            OperationResponse<int> stopped = this.Features.StopAll();
            bool removedTab = HubTabs.UnregisterModPage();
            // Keeps a newer installer set as Current from being cleared by an older one.
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }

            bool result = stopped.IsSuccess && removedTab;
            if (RuleLog.IsOn()) ModLog.Verbose("ModInstaller.Uninstall: returns " + result + " (line 48)");
            return result;
        }
    }
}
