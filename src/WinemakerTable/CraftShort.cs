/*
 * Builds the short text of a note as a list of localized lines. A custom note's short token is
 * localized and split into lines, while a built-in note goes to a switch on its topic. Each case
 * there adds token lines filled with live config values, build costs from Cost, and the per-grape
 * lines from Grape. Every string passes through L, so Localization.instance must exist when any of
 * these methods runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Grapes;
using Winemaking.Features.Planting;
using Winemaking.Features.Press;
using Winemaking.Ui;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// The part of a note a player asks for first: a line or two about what the thing does and
/// what it costs. The numbers are read from the config the game uses, so a server that changes the
/// rates tells the truth. Additives follow <see cref="PressRules.AdditivesFor" />.
/// </summary>
internal static class CraftShort
{
    /// <summary>
    /// The gamepad binding is used only when non-classic input and an active gamepad are both
    /// reported; otherwise the keyboard binding is used.
    /// </summary>
    private static string AltUse
    {
        get
        {
            return ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "[$KEY_AltKeys + $KEY_Use]" :
                "[$KEY_AltPlace + $KEY_Use]";
        }
    }

    /// <summary>
    /// A null note gives an empty list. A custom note's localized short text is split on newlines,
    /// trimmed, and blank entries are dropped, so "a\n\n b " gives two lines, "a" and "b".
    /// </summary>
    public static List<string> Lines(LoreNote note)
    {
        var lines = new List<string>();
        if (note == null) return lines;
        if (!note.BuiltIn)
        {
            var body = L(note.ShortToken);
            lines.AddRange(body.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
            return lines;
        }

        return Lines(note.Topic);
    }

    /// <summary>
    /// A null topic, or a topic that no case matches, returns an empty list rather than failing.
    /// </summary>
    public static List<string> Lines(string topic)
    {
        var lines = new List<string>();
        if (topic == null) return lines;
        switch (topic)
        {
            case "light":
                lines.Add(L("$winemaking_craft_s_light_1"));
                Grape(lines, GrapeVariety.Light, false);
                break;
            case "press":
            {
                lines.Add(L("$winemaking_craft_s_press_1", Cost(PressFeature.PiecePrefabName)));
                lines.Add(L("$winemaking_craft_s_press_2",
                    PressConfig.Portions12.Value.ToString(), PressConfig.Portions24.Value.ToString(),
                    PressConfig.Portions36.Value.ToString()));
                // The run rate is pointsPerMeter times the counted speed, where that speed is
                // capped at 4. Both the run and landing rates are then capped at the max rate. For
                // example, 2 points per meter and a counted speed of 6 give 2 × 4 = 8.
                var max = PressConfig.MaxPointsPerSecond.Value;
                var run = Mathf.Min(max, PressConfig.PointsPerMeter.Value *
                                         Mathf.Min(PressConfig.MaxCountedRunSpeed.Value, 4f));
                // The cooldown divisor is at least 0.93. With 3 points per landing and a 0.5
                // cooldown, this gives 3 / 0.93 ≈ 3.23, which Half shows as 3.
                var jump = Mathf.Min(max,
                    PressConfig.PointsPerLanding.Value / Mathf.Max(0.93f, PressConfig.LandingCooldown.Value));
                lines.Add(L("$winemaking_craft_s_press_3", Fmt.Num(Half(run)), Fmt.Num(Half(jump)), Fmt.Num(max)));
                lines.Add(L("$winemaking_craft_s_press_4"));
                break;
            }
            case "aging":
            {
                lines.Add(L("$winemaking_craft_s_aging_1", Cost(BarrelPrefabs.AgingPrefab)));
                var s1 = FermentationConfig.AgingDaysStar1.Value;
                // The star thresholds are raised so they never go down. If star 1 is 10 days and
                // star 2 is 8, star 2 shows as 10.
                var s2 = Mathf.Max(s1, FermentationConfig.AgingDaysStar2.Value);
                var s3 = Mathf.Max(s2, FermentationConfig.AgingDaysStar3.Value);
                lines.Add(L("$winemaking_craft_s_aging_2", Fmt.Days(s1), Fmt.Days(s2), Fmt.Days(s3)));
                var p = WineParams.FromConfig();
                // The good and joke times are stored in seconds and shown in minutes, and each
                // array is joined with " / ".
                lines.Add(L("$winemaking_craft_s_aging_3",
                    string.Join(" / ", p.GoodSeconds.Select(s => Fmt.Num(s / 60f))),
                    string.Join(" / ", p.Strength.Select(s => Fmt.Num(s))),
                    string.Join(" / ", p.JokeSeconds.Select(s => Fmt.Num(s / 60f)))));
                break;
            }
            case "dark":
                lines.Add(L("$winemaking_craft_s_dark_1"));
                Grape(lines, GrapeVariety.Dark, true);
                break;
            case "book":
                // The book topic always shows exactly four fixed token lines.
                for (var i = 1; i <= 4; i++) lines.Add(L("$winemaking_craft_s_book_" + i));
                break;
            case "vineberry":
            {
                lines.Add(L("$winemaking_craft_s_vineberry_1", L(Fruit.ById("vineberry")?.NameToken ?? "Vineberry")));
                lines.Add(L("$winemaking_craft_s_vineberry_2"));
                break;
            }
            case "additives":
            {
                // The first argument is the literal "6". The others are the additive counts for
                // 12, 24 and 36 portions.
                lines.Add(L("$winemaking_craft_s_additives_1", "6", PressRules.AdditivesFor(12).ToString(),
                    PressRules.AdditivesFor(24).ToString(),
                    PressRules.AdditivesFor(36).ToString()));
                lines.Add(L("$winemaking_craft_s_additives_2"));
                lines.Add(L("$winemaking_craft_s_additives_3"));
                break;
            }
            case "berries":
                lines.Add(L("$winemaking_craft_s_berries_1",
                    string.Join(", ", Fruit.All.Select(f => L(f.NameToken)))));
                lines.Add(L("$winemaking_craft_s_berries_2"));
                break;
            case "ferment":
            {
                lines.Add(L("$winemaking_craft_s_ferment_1", Cost(BarrelPrefabs.FermentPrefab)));
                lines.Add(L("$winemaking_craft_s_ferment_2",
                    Fmt.GameDays(FermentationConfig.FermentationDays.Value)));
                break;
            }
            case "tasting":
                lines.Add(L("$winemaking_craft_s_tasting_1"));
                lines.Add(L("$winemaking_craft_s_tasting_2"));
                lines.Add(L("$winemaking_craft_s_tasting_3"));
                break;
            case "sun":
                lines.Add(L("$winemaking_craft_s_sun_1"));
                Grape(lines, GrapeVariety.Sun, false);
                break;
            case "planting":
            {
                lines.Add(L("$winemaking_craft_s_planting_1", Cost(PlantingPrefabs.TrellisPrefab)));
                lines.Add(L("$winemaking_craft_s_planting_2"));
                lines.Add(L("$winemaking_craft_s_planting_3", L("[$KEY_Use]"), L(AltUse)));
                var varieties = new[] { GrapeVariety.Light, GrapeVariety.Dark, GrapeVariety.Sun };
                // These are the first-harvest values for light, dark and sun, followed by their
                // regrow values in the same order.
                lines.Add(L("$winemaking_craft_s_planting_4",
                    Fmt.Days(PlantingConfig.For(varieties[0]).FirstHarvestDays.Value),
                    Fmt.Days(PlantingConfig.For(varieties[1]).FirstHarvestDays.Value),
                    Fmt.Days(PlantingConfig.For(varieties[2]).FirstHarvestDays.Value),
                    Fmt.Num(PlantingConfig.For(varieties[0]).RegrowDays.Value),
                    Fmt.Num(PlantingConfig.For(varieties[1]).RegrowDays.Value),
                    Fmt.Days(PlantingConfig.For(varieties[2]).RegrowDays.Value)));
                // The bonus is shown as a single value when all three varieties agree. For
                // example, 2, 2, 2 gives "2", while 1, 2, 2 gives "1 / 2 / 2".
                var bonus = varieties.Select(v => PlantingConfig.For(v).NativeBiomeBonus.Value).ToArray();
                lines.Add(L("$winemaking_craft_s_planting_5",
                    PlantingConfig.For(varieties[0]).Bunches.Value.ToString(),
                    PlantingConfig.For(varieties[1]).Bunches.Value.ToString(),
                    PlantingConfig.For(varieties[2]).Bunches.Value.ToString(),
                    bonus.Distinct().Count() == 1 ? bonus[0].ToString() : string.Join(" / ", bonus)));
                lines.Add(L("$winemaking_craft_s_planting_6"));
                break;
            }
            case "blends":
                lines.Add(L("$winemaking_craft_s_blends_1"));
                lines.Add(L("$winemaking_craft_s_blends_2"));
                break;
        }

        return lines;
    }

    /// <summary>
    /// Adds three lines for a variety: the harvest line, the food line, and the native biome line.
    /// The shaman flag picks the harvest text that also gives the shaman cutting chance.
    /// </summary>
    private static void Grape(List<string> lines, GrapeVariety v, bool shaman)
    {
        var vc = Winemaking.Features.WildVines.WildVineConfig.For(v);
        var min = vc.HarvestMin.Value;
        // Max is clamped to at least min. A min of 2 and a max of 4 give "2–4", while a min of 3
        // and a max of 1 give "3".
        var max = Math.Max(vc.HarvestMin.Value, vc.HarvestMax.Value);
        var amount = min == max ? min.ToString() : min + "–" + max;
        lines.Add(shaman
            ? L("$winemaking_craft_s_harvest_shaman", amount, Fmt.Days(vc.RegrowDays.Value),
                Fmt.Pct(vc.CuttingChance.Value),
                Fmt.Pct(Winemaking.Features.ShamanDrop.ShamanDrop.CuttingChance.Value))
            : L("$winemaking_craft_s_harvest", amount, Fmt.Days(vc.RegrowDays.Value), Fmt.Pct(vc.CuttingChance.Value)));
        // For each food stat, the config entry's value is used when the entry exists, and the
        // stored default otherwise.
        var food = GrapeFood.Defaults[v.Id];
        lines.Add(L("$winemaking_craft_s_food",
            Fmt.Num(food.HealthEntry?.Value ?? food.Health),
            Fmt.Num(food.StaminaEntry?.Value ?? food.Stamina),
            Fmt.Num(food.MinutesEntry?.Value ?? food.Minutes)));
        var bonus = PlantingConfig.For(v).NativeBiomeBonus.Value;
        var biome = L(Lore.BiomeToken(v.Biome));
        // A bonus of zero or less switches to the native-biome line without a number.
        lines.Add(bonus > 0
            ? L("$winemaking_craft_s_native", biome, bonus.ToString())
            : L("$winemaking_craft_s_native_none", biome));
    }

    /// <summary>
    /// Rounds to the nearest half. For example, 3.2 becomes 6.4, rounds to 6, and gives 3, while
    /// 3.3 becomes 6.6, rounds to 7, and gives 3.5.
    /// </summary>
    private static float Half(float x) => Mathf.Round(x * 2f) / 2f;

    /// <summary>
    /// Returns "—" when there is no scene, no such prefab, no Piece on it, or no resource list.
    /// Otherwise it lists each resource with an item and a positive amount as its localized name
    /// followed by "×" and the amount, separated by commas. If every resource is filtered out, the
    /// result is an empty string.
    /// </summary>
    public static string Cost(string prefab)
    {
        var piece = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>()
            : null;
        if (piece == null || piece.m_resources == null) return "—";
        return string.Join(", ", piece.m_resources.Where(r => r.m_resItem != null && r.m_amount > 0)
            .Select(r => L(r.m_resItem.m_itemData.m_shared.m_name) + " ×" + r.m_amount));
    }

    /// <summary>
    /// The words fill the token's placeholders in order, so every call must pass its arguments in
    /// the order its token expects.
    /// </summary>
    private static string L(string token, params string[] words) => Localization.instance.Localize(token, words);
}
