/*
 * Supplies the planting feature's English and Russian strings, plus helpers that turn planting
 * results and durations into localization tokens and text. Add writes every key into both
 * dictionaries with the winemaking_planting_ prefix, which the $-tokens used elsewhere refer to.
 * Reason maps each PlantResult to a token. FormatGameTime converts real seconds into game hours
 * and days, and AltUseKey picks the key hint for the active input method.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Winemaking.Features.Planting;

internal static class PlantingTexts
{
    /// <summary>
    /// The caller passes in the two dictionaries to fill. Keys are set by index, so an existing
    /// entry is overwritten rather than duplicated.
    /// </summary>
    public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
    {
        // Writing both languages in one call keeps a key from being added to only one dictionary.
        void T(string key, string english, string russian)
        {
            en["winemaking_planting_" + key] = english;
            ru["winemaking_planting_" + key] = russian;
        }

        T("trellis", "Vine trellis", "Шпалера для винограда");
        T("trellis_desc",
            "Wooden vine support with two planting places, one on each side. Cultivate the soil under a side and plant a vine cutting there with the cultivator. Demolishing the trellis removes its vines and returns one cutting per vine.",
            "Деревянная опора для лоз с двумя местами — по одному с каждой стороны. Вспашите землю под стороной и посадите туда черенок культиватором. При сносе шпалеры её лозы снимаются, за каждую возвращается один черенок.");
        T("plant_light", "Plant pale vine", "Посадить светлую лозу");
        T("plant_dark", "Plant dark vine", "Посадить тёмную лозу");
        T("plant_sun", "Plant sun vine", "Посадить солнечную лозу");
        // Each triple is the variety Id, the English biome name and the Russian biome name. From
        // one template it produces plant_light_desc, plant_dark_desc and plant_sun_desc.
        foreach (var b in new[] { new[] { "light", "Meadows", "Луга" }, new[] { "dark", "Black Forest", "Чёрный лес" }, new[] { "sun", "Plains", "Равнины" } })
            T("plant_" + b[0] + "_desc",
                "Plant a cutting under a free side of a vine trellis, on cultivated soil. Grows in any land biome where crops grow; in its native biome (" + b[1] + ") the vine gives one extra bunch.",
                "Посадите черенок под свободную сторону шпалеры, на вспаханную землю. Растёт в любом сухопутном биоме, где растут посевы; в родном биоме (" + b[2] + ") лоза даёт на одну гроздь больше.");

        T("vine_light", "Pale vine", "Светлая лоза");
        T("vine_dark", "Dark vine", "Тёмная лоза");
        T("vine_sun", "Sun vine", "Солнечная лоза");
        T("stage_cutting", "cutting", "черенок");
        T("stage_young", "young", "молодая");
        T("stage_ripe", "ripe", "созрела");
        T("stage_harvested", "harvested", "собрана");
        T("side_near", "This side", "Эта сторона");
        T("side_far", "Other side", "Другая сторона");
        T("side_empty", "free — cultivate the soil and plant a cutting with the cultivator",
            "свободно — вспашите землю и посадите черенок культиватором");
        T("trellis_hint", "Demolishing returns one cutting per planted vine; ripe grapes are lost",
            "При сносе за каждую лозу вернётся черенок; созревшие грозди пропадут");
        // $1 and $2 are filled from the arguments given to Localize, as FormatGameTime does for
        // the time texts.
        T("ripe_bunches", "Bunches: $1", "Гроздей: $1");
        T("harvest", "Harvest", "Собрать");
        T("prune", "Prune: 1 cutting + $1 bunches", "Подрезать: 1 черенок + гроздей: $1");
        T("first_harvest_in", "First harvest in $1", "Первый урожай через $1");
        T("regrows_in", "Grapes ripen again in $1", "Грозди созреют снова через $1");
        T("native_bonus", "Native biome ($1): bunches +$2", "Родной биом ($1): гроздей +$2");
        T("digup", "Dig up (returns 1 cutting)", "Выкопать (вернётся 1 черенок)");
        T("digup_free", "Dig up (planted without cost: no cutting)", "Выкопать (посажена бесплатно: без черенка)");
        T("digup_confirm", "Press again to dig up the vine", "Нажмите ещё раз, чтобы выкопать лозу");
        T("preview_ok", "Free place, soil cultivated", "Место свободно, земля вспахана");
        T("preview_native", "Native biome ($1): bunches +$2", "Родной биом ($1): гроздей +$2");
        T("preview_foreign", "Biome: $1 (native: $2)", "Биом: $1 (родной: $2)");
        T("reason_no_trellis", "Aim at a free side of a vine trellis", "Наведите на свободную сторону шпалеры");
        T("reason_slot_taken", "This side of the trellis is already planted", "Эта сторона шпалеры уже занята");
        T("reason_trellis_full", "Both sides of this trellis are planted", "Обе стороны шпалеры заняты");
        T("reason_not_cultivated", "The soil under this side is not cultivated", "Земля под этой стороной не вспахана");
        T("reason_under_water", "Under water", "Под водой");
        T("reason_too_cold", "Too cold for a vine", "Слишком холодно для лозы");
        T("reason_too_hot", "Too hot for a vine", "Слишком жарко для лозы");
        T("reason_inside_building", "Inside another building", "Внутри другой постройки");
        T("reason_no_space", "Too little space: something is in the way", "Слишком тесно: мешает другой объект");
        T("reason_vine_near", "Too close to another vine", "Слишком близко к другой лозе");
        T("reason_roof", "Under a roof: a vine needs open sky", "Под крышей: лозе нужно открытое небо");
        T("reason_too_far", "Too far away", "Слишком далеко");
        T("reason_unknown", "Unknown vine variety", "Неизвестный сорт лозы");
        T("reason_no_response", "The trellis did not respond; the cutting was returned", "Шпалера не ответила; черенок возвращён");
        T("reason_not_ripe", "Not ripe yet", "Ещё не созрела");
        T("reason_nothing", "Nothing to do here", "Здесь ничего нет");
        T("msg_harvested", "Harvested: $1", "Собрано: $1");
        T("msg_pruned", "Pruned: $1", "Подрезано: $1");
        T("msg_dugup", "Vine dug up: $1", "Лоза выкопана: $1");
        T("msg_dugup_free", "Vine dug up", "Лоза выкопана");
        T("msg_inventory_full", "Inventory is full: items are on the ground by the vine",
            "Инвентарь полон: предметы лежат у лозы");
        T("time_soon", "under an hour", "< 1 ч");
        T("time_h", "about $1 h", "≈ $1 ч");
        T("time_dh", "about $1 d $2 h", "≈ $1 д $2 ч");
    }

    /// <summary>
    /// NoBuildZone, PrivateZone and NotInDungeon reuse vanilla message tokens, and Ok maps to the
    /// preview success line. Any code not listed falls to the "nothing to do" text.
    /// </summary>
    public static string Reason(PlantResult code)
    {
        switch (code)
        {
            case PlantResult.Ok: return "$winemaking_planting_preview_ok";
            case PlantResult.NoTrellis: return "$winemaking_planting_reason_no_trellis";
            case PlantResult.SlotTaken: return "$winemaking_planting_reason_slot_taken";
            case PlantResult.TrellisFull: return "$winemaking_planting_reason_trellis_full";
            case PlantResult.NotCultivated: return "$winemaking_planting_reason_not_cultivated";
            case PlantResult.UnderWater: return "$winemaking_planting_reason_under_water";
            case PlantResult.TooCold: return "$winemaking_planting_reason_too_cold";
            case PlantResult.TooHot: return "$winemaking_planting_reason_too_hot";
            case PlantResult.NoBuildZone: return "$msg_nobuildzone";
            case PlantResult.PrivateZone: return "$msg_privatezone";
            case PlantResult.InsideBuilding: return "$winemaking_planting_reason_inside_building";
            case PlantResult.NoSpace: return "$winemaking_planting_reason_no_space";
            case PlantResult.VineTooClose: return "$winemaking_planting_reason_vine_near";
            case PlantResult.Roof: return "$winemaking_planting_reason_roof";
            case PlantResult.NotInDungeon: return "$msg_notindungeon";
            case PlantResult.TooFar: return "$winemaking_planting_reason_too_far";
            case PlantResult.UnknownVariety: return "$winemaking_planting_reason_unknown";
            case PlantResult.NoResponse: return "$winemaking_planting_reason_no_response";
            case PlantResult.NotRipe: return "$winemaking_planting_reason_not_ripe";
            default: return "$winemaking_planting_reason_nothing";
        }
    }

    // the alternative placement key of the active input method
    public static string AltUseKey()
    {
        // The gamepad combination is shown only when non-classic input is on and a gamepad is
        // active; otherwise the hint uses the alternate place key.
        return ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
            ? "$KEY_AltKeys + $KEY_Use"
            : "$KEY_AltPlace + $KEY_Use";
    }

    public static string FormatGameTime(double realSeconds)
    {
        // 1800 seconds is used as the day length when EnvMan is not available.
        var day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
        // Rounds up to whole game hours. With an 1800 s day, 100 s gives 1.33 h, which becomes 2
        // h; 2700 s gives 36 h, which is shown as 1 d 12 h.
        int hours = Mathf.CeilToInt((float)(realSeconds / day * 24d));
        // Anything up to one game hour shows the "soon" text, including zero and negative input.
        if (hours <= 1) return Localization.instance.Localize("$winemaking_planting_time_soon");
        int days = hours / 24;
        int rest = hours % 24;
        // Days appear only from 24 hours up; below that, only the hour count is passed to the
        // text.
        return days > 0
            ? Localization.instance.Localize("$winemaking_planting_time_dh", days.ToString(), rest.ToString())
            : Localization.instance.Localize("$winemaking_planting_time_h", rest.ToString());
    }
}
