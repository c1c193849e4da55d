// The start: does the host's part and no more. Loads both add-ons through the stand-in loader
// into an offline world with a local player, runs a few seconds of frames, destroys the plug-ins
// and exits. Its output is the loader's log.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

Host.StartOffline();
Host.EnsureUi();
Host.SpawnLocalPlayer(Vector3.zero);
var plugins = new[] { "GarleNia.dll", "SolvaVik.dll" };
Chainloader.Load(Array.ConvertAll(plugins, file => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, file))));
Engine.Run(3f);
Chainloader.Unload();
Host.Shutdown();
return Engine.Errors.Count == 0 ? 0 : 1;
