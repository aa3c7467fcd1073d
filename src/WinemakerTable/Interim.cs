// INTERIM — delete this file once Planting/PlantingFeature.cs (issue 4), Fermentation/WineItems.cs
// and Fermentation/WineText.cs (issue 7) and JokeWines/WineAudio.cs come into the build: the
// compiler then reports each type below twice. Until then these are the members of those files the
// winemaker's table calls, as they answer while those features are not loaded: no wine item is
// registered (no prefab, no icon), no planting config is bound (For throws, as before Bind), no
// sound group of the game's was found, and no wine's effect lines are known. FindMaterial and Day
// are the files' own.
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Fermentation
{
    internal static class WineItems
    {
        public static Material FindMaterial(string prefab, string namePrefix)
        {
            var go = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
            if (go == null) return null;

            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            foreach (var mat in renderer.sharedMaterials)
                if (mat != null && mat.name.StartsWith(namePrefix)) return mat;

            WinemakingPlugin.Log.LogWarning($"wine: material {namePrefix}* not found on {prefab}");
            return null;
        }

        public static GameObject Prefab(WineRecipe r) => null;

        public static Sprite Icon(int variant) => null;
    }

    internal static class WineText
    {
        public static int Day(double worldSeconds)
            => EnvMan.instance != null
                ? EnvMan.instance.GetDay(worldSeconds)
                : (int)(worldSeconds / FermentationConfig.DaySeconds);

        public static string EffectLines(WineData d) => "";
    }
}

namespace Winemaking.Features.JokeWines
{
    internal static class WineAudio
    {
        public static UnityEngine.Audio.AudioMixerGroup SfxGroup => null;
    }
}

namespace Winemaking.Features.Planting
{
    internal static class PlantingConfig
    {
        internal sealed class VarietyConfig
        {
            public ConfigEntry<float> FirstHarvestDays;
            public ConfigEntry<int> Bunches;
            public ConfigEntry<int> NativeBiomeBonus;
            public ConfigEntry<float> RegrowDays;
        }

        private static readonly Dictionary<string, VarietyConfig> Varieties = new Dictionary<string, VarietyConfig>();

        public static VarietyConfig For(GrapeVariety v) => Varieties[v.Id];
    }
}
