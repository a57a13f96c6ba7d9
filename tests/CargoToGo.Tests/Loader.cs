// Starts the plug-in the way the loader does: a fresh config folder, a log capture, then AddComponent.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CargoToGo.Bootstrap;
using CargoToGo.Features.Packing.Infrastructure;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CargoToGo.Tests
{
    internal static class Loader
    {
        internal static readonly List<string> Lines = new List<string>();

        static Loader() { BepInEx.Logging.Logger.LogEvent += (s, e) => { lock (Lines) Lines.Add(e.Data?.ToString()); }; }

        /// <summary>Clears the world left by an earlier test and starts the plug-in with the given .cfg text (DebugLog on unless the text says otherwise), AzuCraftyBoxes loaded beside it when asked.</summary>
        internal static CargoToGoPlugin Start(string cfg = "[DebugLog]\nEnable = true\n", bool azu = false)
        {
            EngineLoop.Reset();
            // A game process patches once and looks for AzuCraftyBoxes once; each test is a fresh process.
            new HarmonyLib.Harmony(CargoToGoPlugin.ModGuid).UnpatchAll(CargoToGoPlugin.ModGuid);
            HarmonyLib.AccessTools.Field(typeof(AzuCompat), "_installed").SetValue(null, null);
            Chainloader.Unregister(AzuCompat.Guid);
            if (azu) Chainloader.Register(AzuCompat.Guid, "AzuCraftyBoxes", "1.0.0");
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cargotogo-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.velvemex.CargoToGo.cfg"), cfg);
            lock (Lines) Lines.Clear();
            return new GameObject("BepInEx_Manager").AddComponent<CargoToGoPlugin>();
        }

        internal static bool Logged(string part) { lock (Lines) return Lines.Exists(l => l != null && l.Contains(part)); }
    }
}
