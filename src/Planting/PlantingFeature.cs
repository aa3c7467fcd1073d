/*
 * Binds the grape planting settings from the config file and hooks planting into the feature
 * framework. For every variety in GrapeVariety.All, Bind creates a "Planting.<id>" section holding
 * the first-harvest delay, bunches per harvest, native-biome bonus and regrow delay, and it also
 * binds the trellis material costs. The live entries go into the Varieties table, so For and
 * YieldFor only work after Bind has run. Calling them for an id that was never bound throws
 * KeyNotFoundException. PlantingFeature hands config binding, Harmony patching, prefab
 * registration and translations to the planting classes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.Planting
{
    internal static class PlantingConfig
    {
        /// <summary>
        /// Per-variety starting values, used only as the defaults passed to BindConfig.
        /// </summary>
        private sealed class Defaults
        {
            public float FirstHarvestDays;
            public int Bunches;
            public float RegrowDays;
        }

        /// <summary>
        /// Keyed by variety id. Bind looks up every id in GrapeVariety.All here, so a variety with
        /// no entry makes Bind throw.
        /// </summary>
        private static readonly Dictionary<string, Defaults> DefaultValues = new Dictionary<string, Defaults>
        {
            ["light"] = new Defaults { FirstHarvestDays = 1.5f, Bunches = 3, RegrowDays = 2f },
            ["dark"] = new Defaults { FirstHarvestDays = 2f, Bunches = 3, RegrowDays = 2f },
            ["sun"] = new Defaults { FirstHarvestDays = 3f, Bunches = 4, RegrowDays = 3f },
        };

        /// <summary>
        /// Holds the bound entries for one variety. Readers take .Value each time, so edits made at
        /// runtime are picked up by later calls.
        /// </summary>
        internal sealed class VarietyConfig
        {
            public ConfigEntry<float> FirstHarvestDays;
            public ConfigEntry<int> Bunches;
            public ConfigEntry<int> NativeBiomeBonus;
            public ConfigEntry<float> RegrowDays;
        }

        private static readonly Dictionary<string, VarietyConfig> Varieties = new Dictionary<string, VarietyConfig>();

        public static ConfigEntry<int> TrellisWood;
        public static ConfigEntry<int> TrellisRoundLog;

        /// <summary>
        /// Dictionary indexer: throws if Bind has not run yet or the id was never bound.
        /// </summary>
        public static VarietyConfig For(GrapeVariety v) => Varieties[v.Id];

        public static void Bind(ConfigFile config)
        {
            foreach (var v in GrapeVariety.All)
            {
                var d = DefaultValues[v.Id];
                // For example, the "sun" variety gets the section "Planting.sun".
                var section = "Planting." + v.Id;

                // Assigning through the indexer instead of Add lets Bind run a second time without
                // a duplicate-key exception.
                Varieties[v.Id] = new VarietyConfig
                {
                    FirstHarvestDays = config.BindConfig(section, "FirstHarvestDays", d.FirstHarvestDays,
                        Texts.Cfg(
                            "Game days (world time) from planting a cutting to the first harvest. Applies to vines planted after the change.",
                            "Через сколько игровых дней (по времени мира) после посадки черенка лоза даёт первый урожай. Действует на лозы, посаженные после изменения."),
                        true, acceptableValues: new AcceptableValueRange<float>(0.01f, 100f)),
                    Bunches = config.BindConfig(section, "Bunches", d.Bunches,
                        Texts.Cfg(
                            "Bunches per harvest outside the native biome. The number for the next harvest is fixed when it starts to ripen.",
                            "Гроздей за сбор вне родного биома. Число гроздей очередного урожая фиксируется, когда урожай начинает созревать."),
                        true, acceptableValues: new AcceptableValueRange<int>(1, 20)),
                    NativeBiomeBonus = config.BindConfig(section, "NativeBiomeBonus", 1,
                        Texts.Cfg(
                            $"Extra bunches if the vine is planted in the variety's native biome ({v.Biome}). The biome is determined once, at planting, at the vine's spot.",
                            $"Дополнительные грозди, если лоза посажена в родном биоме сорта ({v.Biome}). Биом определяется один раз при посадке по месту лозы."),
                        true, acceptableValues: new AcceptableValueRange<int>(0, 20)),
                    RegrowDays = config.BindConfig(section, "RegrowDays", d.RegrowDays,
                        Texts.Cfg(
                            "Game days after harvesting or pruning until the bunches ripen again.",
                            "Через сколько игровых дней после сбора или подрезки грозди созревают снова."),
                        true, acceptableValues: new AcceptableValueRange<float>(0.01f, 100f)),
                };
            }

            // The trellis costs share the plain "Planting" section, and each accepts 0 to 100.
            TrellisWood = config.BindConfig("Planting", "TrellisWood", 10,
                Texts.Cfg(
                    "Wood per trellis.",
                    "Древесина (Wood) на одну шпалеру."),
                true, acceptableValues: new AcceptableValueRange<int>(0, 100));
            TrellisRoundLog = config.BindConfig("Planting", "TrellisRoundLog", 2,
                Texts.Cfg(
                    "Core wood (RoundLog) per trellis.",
                    "Цельная древесина (RoundLog) на одну шпалеру."),
                true, acceptableValues: new AcceptableValueRange<int>(0, 100));
        }

        /// <summary>
        /// Adds the native bonus only when native is true, and the result is never below 1. With
        /// the "sun" defaults, a native vine gives 4 + 1 = 5 bunches and a foreign vine gives 4.
        /// </summary>
        public static int YieldFor(GrapeVariety v, bool native)
        {
            var c = For(v);
            return System.Math.Max(1, c.Bunches.Value + (native ? c.NativeBiomeBonus.Value : 0));
        }
    }

    /// <summary>
    /// Посадка винограда на шпалеры: настройки, патчи, префабы и переводы.
    /// </summary>
    internal sealed class PlantingFeature : Feature
    {
        public override int Order => 30;

        public override void BindConfig(ConfigFile config) => PlantingConfig.Bind(config);

        /// <summary>
        /// Applies every Harmony patch declared in the PlantingPatches class.
        /// </summary>
        public override void Patch(Harmony harmony) => harmony.PatchAll(typeof(PlantingPatches));

        public override void RegisterPrefabs() => PlantingPrefabs.Register();

        public override void AddTranslations(Dictionary<string, string> english,
            Dictionary<string, string> russian) => PlantingTexts.Add(english, russian);
    }
}
