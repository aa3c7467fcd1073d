// The start: does the host's part (stubs/Game/Host.cs) for the plug-in, then prints the plug-in's
// log and what it registered.
using System;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

BepInEx.Logging.Logger.LineLogged += line => { if (line.Contains("Vines and Wine")) System.Console.WriteLine(line); };
Host.Start(Assembly.Load("Winemaking"));
Host.SpawnPlayer(new Vector3(0f, 32f, 0f), "Example");
Host.Step(10);

System.Console.WriteLine("prefabs:        " + string.Join(", ", PrefabManager.Instance.Prefabs.Keys.OrderBy(k => k)));
System.Console.WriteLine("items:          " + string.Join(", ", ItemManager.Instance.Items.Select(i => i.ItemPrefab.name)));
System.Console.WriteLine("pieces:         " + string.Join(", ", PieceManager.Instance.Pieces.Select(p => p.PiecePrefab.name + " (" + p.PieceTable + ")")));
System.Console.WriteLine("status effects: " + string.Join(", ", ItemManager.Instance.StatusEffects.Select(s => s.StatusEffect.name)));
