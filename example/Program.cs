// The start: does the loader's part and the game's part, and no more. It loads the plug-in as the
// loader does (on the loader's GameObject, with its config file in a folder), runs its Awake,
// Start and some frames, then starts the game's prefab directory holding the game's item (120)
// and lumber (217) prefabs so that the plug-in's items register, and prints the log.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "tent-and-plank-example", "config");
Chainloader.Load<CalneNia.Plugin>();
EngineLoop.Frames(3);

GameObject item = new GameObject("120 item");
item.SetActive(false);
item.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "item" };
item.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "item" };
item.AddComponent<BoxCollider>();
item.AddComponent<ShipItem>();
item.AddComponent<SaveablePrefab>();
item.AddComponent<Good>();

GameObject lumber = new GameObject("217 lumber");
lumber.SetActive(false);
lumber.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "lumber" };
lumber.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "lumber" };
lumber.AddComponent<BoxCollider>();
lumber.AddComponent<ShipItem>();
lumber.AddComponent<SaveablePrefab>();

PrefabsDirectory prefabs = new GameObject("prefabs").AddComponent<PrefabsDirectory>();
prefabs.directory = new GameObject[218];
prefabs.directory[120] = item;
prefabs.directory[217] = lumber;
EngineLoop.Frames(3);

for (int i = 641; i < prefabs.directory.Length; i++)
    Console.WriteLine("prefab " + i + ": " + (prefabs.directory[i] ? prefabs.directory[i].name : "(empty)"));
