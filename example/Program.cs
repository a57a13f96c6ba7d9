// Starts the plug-in as the BepInEx loader does (the stand-ins in stubs/ play the game and the
// loader): the plug-in wakes first, then the world loads, a few frames run, one setting changes
// and the plug-in is destroyed. Settings are written under BepInEx/config in the temp folder.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using CargoToGo.Bootstrap;
using CargoToGo.Example;
using UnityEngine;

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
