// The stand-in host: loads the plug-in DLLs from BepInEx/plugins beside this program as the mod
// loader does, then runs the engine loop at 60 frames a second for the seconds given on the
// command line (default 32: the truck finder's fifteen 2-second polls).
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 32f;
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
for (int frame = 0; frame < seconds * 60f; frame++)
    EngineLoop.Frame(1f / 60f);
Console.WriteLine($"Ran {seconds} s of frames.");
