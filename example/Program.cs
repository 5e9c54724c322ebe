// The start, on the stand-in in stubs/: the mod loader's part, then the game's part.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using CursedEquipment;
using SuperFantasyKingdom;
using UnityEngine;

// The mod loader reads the plugin's metadata and puts the Plugin class on a GameObject of its own.
var metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>()!;
new ManualLogSource("BepInEx").LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
var plugin = new GameObject(metadata.Name, typeof(Plugin));

// The game wakes its item registry, runs a few frames, and destroys the plugin when it quits.
var registry = new GameObject("Addressables", typeof(AddressablesManager)).GetComponent<AddressablesManager>();
for (int frame = 0; frame < 3; frame++) Engine.Frame(1 / 60f);
foreach (var item in registry.GetAllItems().Values) Console.WriteLine($"{item.GetIdentifier()}: {item.GetTitle()}");
UnityEngine.Object.Destroy(plugin);
