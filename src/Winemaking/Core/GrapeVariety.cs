using System.Collections.Generic;
using UnityEngine;

namespace Winemaking.Core
{
    /// <summary>One of the three grape varieties: its prefab names (saved in worlds, never
    /// renamed), its texts, its native biome, the harvest defaults of its config entries and its
    /// colours.</summary>
    internal sealed class GrapeVariety
    {
        public static readonly GrapeVariety Light = new GrapeVariety("light", "Light", Heightmap.Biome.Meadows,
            2, 3, 2f, 0.25f, new Color(0.62f, 0.78f, 0.36f), 0.20f, 0.58f, new Vector2(0.35f, 0.85f));
        public static readonly GrapeVariety Dark = new GrapeVariety("dark", "Dark", Heightmap.Biome.BlackForest,
            2, 3, 2f, 0.2f, new Color(0.42f, 0.55f, 0.30f), 0.80f, 0.70f, new Vector2(0.2f, 0.75f));
        public static readonly GrapeVariety Sun = new GrapeVariety("sun", "Sun", Heightmap.Biome.Plains,
            3, 4, 3f, 0.15f, new Color(0.70f, 0.72f, 0.32f), 0.10f, 0.80f, new Vector2(0.4f, 0.9f));

        /// <summary>Declared after the three, since other static initialisers read them.</summary>
        public static readonly IReadOnlyList<GrapeVariety> All = new[] { Light, Dark, Sun };

        public readonly string Id;
        public readonly string GrapePrefab, CuttingPrefab, WildVinePrefab;
        public readonly string GrapeToken, CuttingToken, WildVineToken;
        public readonly Heightmap.Biome Biome;
        public readonly int HarvestMin, HarvestMax;
        public readonly float RegrowDays, CuttingChance;
        public readonly Color LeafTint;
        public readonly float BerryHue, BerrySaturation;
        /// <summary>Min and max value the berry texture is mapped into.</summary>
        public readonly Vector2 BerryValueRange;

        private GrapeVariety(string id, string name, Heightmap.Biome biome, int harvestMin, int harvestMax,
            float regrowDays, float cuttingChance, Color leafTint, float berryHue, float berrySaturation, Vector2 berryValueRange)
        {
            Id = id;
            GrapePrefab = "Winemaking_Grape" + name;
            CuttingPrefab = "Winemaking_Cutting" + name;
            WildVinePrefab = "Winemaking_WildVine" + name;
            GrapeToken = "$winemaking_grape_" + id;
            CuttingToken = "$winemaking_cutting_" + id;
            WildVineToken = "$winemaking_wildvine_" + id;
            Biome = biome;
            HarvestMin = harvestMin;
            HarvestMax = harvestMax;
            RegrowDays = regrowDays;
            CuttingChance = cuttingChance;
            LeafTint = leafTint;
            BerryHue = berryHue;
            BerrySaturation = berrySaturation;
            BerryValueRange = berryValueRange;
        }

        /// <summary>Null for null, "" or an unknown id.</summary>
        public static GrapeVariety ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (GrapeVariety v in All) if (v.Id == id) return v;
            return null;
        }

        public override string ToString() => Id;
    }
}
