// The plug-in's own plumbing as the loader starts it: features, settings, sync, hub tab, self tests.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using CargoToGo.Bootstrap;
using CargoToGo.Configuration;
using CargoToGo.Example;
using KydlCore.Features.Diagnostics.Contracts;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace CargoToGo.Tests
{
    public class PluginTests
    {
        [Fact]
        public void A_setting_change_stops_its_feature_and_stop_removes_the_hub_tab()
        {
            var plugin = Loader.Start();
            Assert.True(ModInstaller.Current.Features.IsRunning("key-hints"));
            Assert.True(KyHub.HasTab("com.velvemex.CargoToGo", "settings"));

            // Writing BoxedValue on the General entry is enough; one tick later the feature has
            // stopped.
            plugin.Config["General", "Enable Key Hints"].BoxedValue = false;
            EngineLoop.Tick();
            Assert.False(ModInstaller.Current.Features.IsRunning("key-hints"));

            // Object.Destroy takes effect at the end of the frame, so the tick is what lets the
            // tab be removed.
            Object.Destroy(plugin.gameObject);
            EngineLoop.Tick();
            Assert.False(KyHub.HasTab("com.velvemex.CargoToGo", "settings"));
        }

        [Fact]
        public void Settings_are_saved_and_an_old_key_is_migrated()
        {
            // The file holds only the old [KeyHints] Enable key. Its false reaches ShowKeyHints,
            // survives Reload, and is written back as Enable Key Hints.
            var plugin = Loader.Start("[KeyHints]\nEnable = false\n");
            Assert.False(ModSettings.ShowKeyHints.Value);

            plugin.Config.Reload();
            Assert.False(ModSettings.ShowKeyHints.Value);
            Assert.Contains("Enable Key Hints = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.velvemex.CargoToGo.cfg")));
            Object.Destroy(plugin.gameObject);
            EngineLoop.Tick();
        }

        [Fact]
        public void A_client_takes_the_servers_admin_only_values_and_cannot_change_them()
        {
            var plugin = Loader.Start();
            // As a client without admin rights, the server's false for Enable Mod is taken, and a
            // local write of true leaves it false. Disconnect ends the sync before the plug-in is
            // destroyed.
            ModSync.Sync.IsServer = false;
            ModSync.Sync.IsAdmin = false;
            ModSync.Sync.ReceiveFromServer(new Dictionary<ConfigDefinition, string> { { new ConfigDefinition("General", "Enable Mod"), "false" } });
            Assert.False(ModSettings.EnableMod.Value);

            ModSettings.EnableMod.Value = true;
            Assert.False(ModSettings.EnableMod.Value);

            ModSync.Sync.Disconnect();
            Object.Destroy(plugin.gameObject);
            EngineLoop.Tick();
        }

        [Fact]
        public void The_selftest_hook_reports_passes_for_a_started_plugin()
        {
            var plugin = Loader.Start();
            World.Build();
            EngineLoop.Tick();
            string report = (string)TestHookRunner.Call("CargoToGo.selftest");
            Assert.Contains("PASS", report);
            // The report is the failure message, so any FAIL line shows in the output.
            Assert.True(!report.Contains("FAIL"), report);
            Object.Destroy(plugin.gameObject);
            EngineLoop.Tick();
        }
    }
}
