// Starts the plug-in as the BepInEx loader does (stand-ins in stubs/ play the game and the loader),
// runs a few frames and stops it. The config file is written under BepInEx/config in the temp folder.
using System;
using BepInEx;
using CargoToGo.Bootstrap;
using UnityEngine;

Console.WriteLine("Config folder: " + Paths.ConfigPath);
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<CargoToGoPlugin>();
for (int frame = 0; frame < 3; frame++) EngineLoop.Tick();
UnityEngine.Object.Destroy(manager);
EngineLoop.Tick();
Console.WriteLine("Plug-in started, ran 3 frames and stopped.");
