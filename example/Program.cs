// Starts the plug-in as the BepInEx loader does (the stand-ins in stubs/ play the game and the
// loader): the plug-in wakes first, then the world loads, a few frames run, one setting changes
// and the plug-in is destroyed. Settings go to a fresh BepInEx/config folder in the temp folder,
// with the debug log switched on so that the plug-in's start-up lines show.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CargoToGo.Bootstrap;
using CargoToGo.Example;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx-" + Path.GetRandomFileName(), "config");
Directory.CreateDirectory(Paths.ConfigPath);
File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.velvemex.CargoToGo.cfg"), "[DebugLog]\nEnable = true\n");
Console.WriteLine("Config folder: " + Paths.ConfigPath);
GameObject manager = new GameObject("BepInEx_Manager");
CargoToGoPlugin plugin = manager.AddComponent<CargoToGoPlugin>();
Player player = World.Build();
for (int frame = 0; frame < 3; frame++) EngineLoop.Tick();
Console.WriteLine("Cargo prefabs: " + string.Join(", ", ObjectDB.instance.m_items.ConvertAll(i => i.name)));
Console.WriteLine("Setting General / Enable Key Hints to false");
plugin.Config["General", "Enable Key Hints"].BoxedValue = false;
EngineLoop.Tick();
UnityEngine.Object.Destroy(manager);
EngineLoop.Tick();
Console.WriteLine("Plug-in started, ran its frames and stopped; loaded plug-ins: " + string.Join(", ", Chainloader.PluginInfos.Keys));
