/*
 * Creates one set of synced harvest settings per grape variety, in section Grape.<Id>, seeded from
 * the variety's own defaults, and serves them by variety Id. Bind must run before For, which
 * indexes the dictionary directly and throws for an Id that was never bound.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Winemaking.Core;

namespace Winemaking.Features.WildVines;

internal static class WildVineConfig
{
    private static readonly Dictionary<string, VarietyConfig> Varieties = new();

    internal sealed class VarietyConfig
    {
        /// <summary>
        /// HarvestMin and HarvestMax are bound independently in 0..50, so Min may exceed Max;
        /// RPC_Pick orders them before rolling. Zero bunches is allowed.
        /// </summary>
        public ConfigEntry<int> HarvestMin;
        public ConfigEntry<int> HarvestMax;
        /// <summary>
        /// The lower bound of 0.05 matches the floor that WildVine.RegrowMinutes applies.
        /// </summary>
        public ConfigEntry<float> RegrowDays;
        public ConfigEntry<float> CuttingChance;
    }

    public static VarietyConfig For(GrapeVariety v) => Varieties[v.Id];

    public static void Bind(ConfigFile config)
    {
        foreach (var v in GrapeVariety.All)
        {
            var section = "Grape." + v.Id;
            // Assigning by key lets a repeated Bind replace entries instead of throwing.
            Varieties[v.Id] = new VarietyConfig
            {
                HarvestMin = config.BindConfig(section, "HarvestMin", v.HarvestMin,
                    Texts.Cfg("Minimum bunches per harvest.", "Минимум гроздей за сбор."),
                    synced: true, acceptableValues: new AcceptableValueRange<int>(0, 50)),
                HarvestMax = config.BindConfig(section, "HarvestMax", v.HarvestMax,
                    Texts.Cfg("Maximum bunches per harvest.", "Максимум гроздей за сбор."),
                    synced: true, acceptableValues: new AcceptableValueRange<int>(0, 50)),
                RegrowDays = config.BindConfig(section, "RegrowDays", v.RegrowDays,
                    Texts.Cfg("Game days (world time) until the vine bears fruit again.",
                        "Через сколько игровых дней лоза снова плодоносит (по времени мира)."),
                    synced: true, acceptableValues: new AcceptableValueRange<float>(0.05f, 100f)),
                CuttingChance = config.BindConfig(section, "CuttingChance", v.CuttingChance,
                    Texts.Cfg("Chance of getting one cutting per harvest (one roll per harvest).",
                        "Шанс получить один черенок за сбор лозы (один бросок на сбор)."),
                    synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f)),
            };
        }
    }
}
