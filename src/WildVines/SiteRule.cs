/*
 * Holds one placement rule per grape site and turns the rules into a lookup from vanilla location
 * prefab name to rule. Each rule carries hard-coded defaults. Bind creates synced config entries
 * for a rule's locations, chance and vine counts, then Rebuild splits the Locations strings into
 * the lookup and runs again whenever synced config changes. ForLocation is the read side and
 * returns null for unknown names or before Bind has run. The anchoring and weighting fields are
 * plain data with no logic here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Winemaking.Core;

namespace Winemaking.Features.WildVines;

/// <summary>
/// Где искать лозу одного сорта и к чему её крепить.
/// Якоря — префабы из <see cref="AnchorPieces"/> и (при <see cref="AllowTrellis"/>) своя шпалера лозы;
/// растения одного сорта не ближе <see cref="Separation"/> м.
/// </summary>
internal sealed class SiteRule
{
    /// <summary>
    /// Key names the config section Sites.&lt;Key&gt;, so renaming it moves the settings to a new
    /// section.
    /// </summary>
    public string Key;
    public GrapeVariety Variety;

    /// <summary>
    /// These defaults are used only when Bind creates the config entries; after that, the
    /// ConfigEntry values below are what counts.
    /// </summary>
    public string DefaultLocations;
    public float DefaultChance;
    public int DefaultMin;
    public int DefaultMax;

    /// <summary>Текст в описании конфига, по-русски.</summary>
    public string Description;
    /// <summary>То же по-английски.</summary>
    public string DescriptionEn;

    /// <summary>Стиль лозы у якоря (забор или стена).</summary>
    public VineStyle AnchorStyle;

    /// <summary>
    /// Null until VineSites.Bind runs. Min, Max and Rebuild read these entries, so they must be
    /// bound first.
    /// </summary>
    public ConfigEntry<string> Locations;
    public ConfigEntry<float> Chance;
    public ConfigEntry<int> VinesMin;
    public ConfigEntry<int> VinesMax;

    /// <summary>
    /// Both counts accept 1..10 independently, so VinesMin may exceed VinesMax; these properties
    /// order them. Example: VinesMin 4, VinesMax 2 gives Min 2 and Max 4.
    /// </summary>
    public int Min => Math.Min(VinesMin.Value, VinesMax.Value);
    public int Max => Math.Max(VinesMin.Value, VinesMax.Value);

    /// <summary>Короткие имена префабов ванильных заборов/стен.</summary>
    public string[] AnchorPieces = Array.Empty<string>();
    /// <summary>
    /// Defaults to true; among the rules below, only the tower rule turns it off.
    /// </summary>
    public bool AllowTrellis = true;
    /// <summary>Добавка к весу вдоль забора или стены.</summary>
    public float AnchorBonus = 3f;
    /// <summary>Добавка к весу вдоль стены, повернутой наружу.</summary>
    public float OutsideBonus = 0.5f;
    /// <summary>Растения, рядом с которыми хочется расти, в радиусе <see cref="NearRadius"/>.</summary>
    public string[] NearPrefabs = Array.Empty<string>();
    /// <summary>
    /// NearRadius and NearBonus matter only for rules that list NearPrefabs. EdgeBonus defaults to
    /// 0 and is set only by the village and Fuling camp rules.
    /// </summary>
    public float NearRadius = 6f;
    public float NearBonus = 1f;
    public float EdgeBonus = 0f;
    /// <summary>Между растениями одного сорта не ближе этого расстояния.</summary>
    public float Separation = 5f;
}

/// <summary>Правила расстановки лозы по локациям, сведённые в один справочник.</summary>
internal static class VineSites
{
    /// <summary>
    /// List order matters: when two rules name the same location, Rebuild keeps the earlier rule.
    /// </summary>
    public static readonly List<SiteRule> Rules = new()
    {
        new SiteRule
        {
            // Default counts stay inside the 1..10 range that Bind enforces for VinesMin and
            // VinesMax.
            Key = "MeadowsFarm",
            Variety = GrapeVariety.Light,
            DefaultLocations = "WoodFarm1",
            DefaultChance = 1f, DefaultMin = 2, DefaultMax = 3,
            AnchorStyle = VineStyle.Fence,
            AnchorPieces = new[] { "wood_fence", "stake_wall" },
            NearPrefabs = new[] { "RaspberryBush", "BlueberryBush" },
            NearRadius = 7f, NearBonus = 1f, Separation = 6f,
            Description = "заброшенная ферма Лугов", DescriptionEn = "abandoned Meadows farm",
        },
        new SiteRule
        {
            Key = "MeadowsVillage",
            Variety = GrapeVariety.Light,
            DefaultLocations = "WoodVillage1,WoodVillage2",
            DefaultChance = 0.75f, DefaultMin = 2, DefaultMax = 4,
            AnchorStyle = VineStyle.Fence,
            AnchorPieces = new[] { "wood_fence", "stake_wall" },
            EdgeBonus = 0.5f, Separation = 6f,
            Description = "деревня Лугов (часто с драуграми)",
            DescriptionEn = "Meadows village (often with draugr)",
        },
        new SiteRule
        {
            Key = "MeadowsHouse",
            Variety = GrapeVariety.Light,
            DefaultLocations = "WoodHouse1,WoodHouse2,WoodHouse3,WoodHouse4,WoodHouse5,WoodHouse6,WoodHouse7,WoodHouse8,WoodHouse9,WoodHouse10,WoodHouse11,WoodHouse12,WoodHouse13",
            DefaultChance = 0.15f, DefaultMin = 1, DefaultMax = 1,
            AnchorStyle = VineStyle.Fence,
            AnchorPieces = new[] { "wood_fence", "stake_wall" }, Separation = 4f,
            Description = "одиночные заброшенные домики Лугов",
            DescriptionEn = "single abandoned Meadows houses",
        },
        new SiteRule
        {
            Key = "BlackForestTower",
            Variety = GrapeVariety.Dark,
            DefaultLocations = "StoneTowerRuins03,StoneTowerRuins07,StoneTowerRuins08,StoneTowerRuins09,StoneTowerRuins10",
            DefaultChance = 0.55f, DefaultMin = 1, DefaultMax = 2,
            AnchorStyle = VineStyle.Wall,
            // уцелевшая каменная стена; шпалеры у башни нет (AllowTrellis = false)
            AnchorPieces = new[] { "stone_wall_2x1", "stone_wall_4x2", "stone_wall_1x1" },
            AllowTrellis = false, OutsideBonus = 2f, Separation = 3f,
            Description = "каменные башни-руины Чёрного леса; лоза растёт у уцелевшей стены снаружи",
            DescriptionEn = "ruined stone towers of the Black Forest; the vine grows outside by a surviving wall",
        },
        new SiteRule
        {
            Key = "PlainsFulingCamp",
            Variety = GrapeVariety.Sun,
            DefaultLocations = "GoblinCamp2",
            DefaultChance = 0.65f, DefaultMin = 2, DefaultMax = 3,
            AnchorStyle = VineStyle.Fence,
            AnchorPieces = new[] { "goblin_woodwall_1m", "goblin_woodwall_2m", "goblin_woodwall_2m_ribs" },
            NearPrefabs = new[] { "Pickable_Barley_Wild" },
            NearRadius = 9f, NearBonus = 1.5f, EdgeBonus = 1f, Separation = 6f,
            Description = "поселение фулингов на Равнинах; лоза на ограде или своей опоре у ячменя, на краю лагеря",
            DescriptionEn = "Fuling camp in the Plains; the vine grows on the fence or on its own support by the barley, at the camp edge",
        },
    };

    /// <summary>
    /// Rebuild replaces this map as a whole and never edits it in place, so readers see either the
    /// old map or the complete new one.
    /// </summary>
    private static Dictionary<string, SiteRule> _byLocation = new();

    /// <summary>Правило для префаба локации (например "WoodVillage1"), либо null.</summary>
    public static SiteRule ForLocation(string prefabName)
        => prefabName != null && _byLocation.TryGetValue(prefabName, out var r) ? r : null;

    /// <summary>
    /// Only locations that have a rule appear here, and each appears once.
    /// </summary>
    public static IEnumerable<string> AllLocations => _byLocation.Keys;

    /// <summary>
    /// Binds four synced entries per rule under Sites.&lt;Key&gt;; the variety Id is spliced into
    /// both the English and the Russian description.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        foreach (var r in Rules)
        {
            var section = $"Sites.{r.Key}";
            var v = r.Variety.Id;
            r.Locations = config.BindConfig(section, "Locations", r.DefaultLocations,
                Texts.Cfg("Vanilla locations (comma-separated prefab names) where the wild " + v + " vine grows: "
                    + r.DescriptionEn + ". Applies only to locations that have not appeared in the world yet.",
                "Ванильные локации (имена prefab-ов через запятую), у которых растёт дикая лоза сорта «"
                    + v + "»: " + r.Description + ". Действует только на локации, которые ещё не появились в мире."),
                synced: true);
            r.Chance = config.BindConfig(section, "Chance", r.DefaultChance,
                Texts.Cfg("Chance that one instance of such a location gets vines (0 = never, 1 = always).",
                "Вероятность, что у одного экземпляра такой локации вырастут лозы (0 — никогда, 1 — всегда)."),
                synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            r.VinesMin = config.BindConfig(section, "VinesMin", r.DefaultMin,
                Texts.Cfg("Minimum vines at a location when the chance succeeds.",
                "Минимум лоз у локации, если шанс сработал."),
                synced: true, acceptableValues: new AcceptableValueRange<int>(1, 10));
            r.VinesMax = config.BindConfig(section, "VinesMax", r.DefaultMax,
                Texts.Cfg("Maximum vines at a location. With fewer suitable spots there will be fewer vines.",
                "Максимум лоз у локации. Если подходящих мест меньше, лоз будет меньше."),
                synced: true, acceptableValues: new AcceptableValueRange<int>(1, 10));
        }
        // Built once now from the bound values, and again on each SyncedConfig.Changed, so synced
        // edits reach the lookup.
        Rebuild();
        SyncedConfig.Changed += Rebuild;
    }

    private static void Rebuild()
    {
        var map = new Dictionary<string, SiteRule>();
        foreach (var r in Rules)
            foreach (var loc in (r.Locations.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                                          .Select(s => s.Trim()))
                if (!map.ContainsKey(loc))
                    map[loc] = r;
        _byLocation = map;
    }
}
