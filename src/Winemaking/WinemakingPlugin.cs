/*
 * Sets up the mod when the plugin loads. It finds every concrete Feature type in this assembly,
 * creates each one, and sorts them by Order, so every later step runs in that order. The synced
 * config is hooked before any feature binds its settings, and Harmony patches and text
 * registration follow. Prefab registration waits for the vanilla prefabs event, runs once, and
 * freezes the fruit and wine recipe data first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Winemaking.Core;

namespace Winemaking
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class WinemakingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zalvolin.winemaking";
        public const string PluginName = "Vines and Wine";
        public const string PluginVersion = "0.6.0";
        internal static BepInEx.Logging.ManualLogSource Log;

        private List<Feature> _features;

        private void Awake()
        {
            Log = Logger;

            // Each Feature subclass needs a public parameterless constructor for
            // Activator.CreateInstance.
            _features = typeof(WinemakingPlugin).Assembly.GetTypes()
                .Where(t => typeof(Feature).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Feature)Activator.CreateInstance(t))
                .OrderBy(f => f.Order)
                .ToList();

            // Hooked before the loop, so every feature's BindConfig sees the config already
            // hooked.
            SyncedConfig.Hook(Config);
            var harmony = new Harmony(PluginGuid);
            foreach (var f in _features)
            {
                f.BindConfig(Config);
                f.Patch(harmony);
            }

            Texts.Register(_features);

            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded: " + string.Join(", ", _features.Select(f => f.GetType().Name)));
        }

        // Prefab registration is deferred until vanilla prefabs exist.
        private void RegisterPrefabs()
        {
            // Unsubscribing first keeps registration to a single run even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            // Both freezes run before any feature registers prefabs.
            Features.Press.Fruit.Freeze();
            Features.Fermentation.WineRecipe.Freeze();
            foreach (var f in _features) f.RegisterPrefabs();
            Logger.LogInfo($"registered {GrapeVariety.All.Count} grape varieties: items, cuttings, wild vines");
        }
    }
}
