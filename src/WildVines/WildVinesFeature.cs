/*
 * Plugs the wild vines into the Feature base class. It covers config binding, Harmony patching,
 * prefab registration, and English and Russian text for the vine names, the regrow hover line and
 * its time phrases.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Winemaking.Core;

namespace Winemaking.Features.WildVines;

internal sealed class WildVinesFeature : Feature
{
    public override int Order => 10;

    public override void BindConfig(ConfigFile config)
    {
        // Each Bind creates its entries up front, so both must run before For or ForLocation are
        // used.
        WildVineConfig.Bind(config);
        VineSites.Bind(config);
    }

    public override void Patch(HarmonyLib.Harmony harmony)
    {
        harmony.PatchAll(typeof(PickablePatches));
        harmony.PatchAll(typeof(SitePlacementPatches));
    }

    public override void RegisterPrefabs() => WildVines.Register();

    public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
    {
        en["winemaking_wildvine_light"] = "Wild pale vine";
        en["winemaking_wildvine_dark"] = "Wild dark vine";
        en["winemaking_wildvine_sun"] = "Wild sun vine";
        // GetHoverText fills $1 with the result of FormatGameTime; in winemaking_time_dh, $1 is
        // days and $2 is hours.
        en["winemaking_vine_regrows"] = "<color=#aaaaaa>Picked. Grapes will ripen in $1</color>";
        en["winemaking_time_soon"] = "less than an hour";
        en["winemaking_time_h"] = "about $1 h";
        en["winemaking_time_dh"] = "about $1 d $2 h";

        ru["winemaking_wildvine_light"] = "Дикая светлая лоза";
        ru["winemaking_wildvine_dark"] = "Дикая тёмная лоза";
        ru["winemaking_wildvine_sun"] = "Дикая солнечная лоза";
        ru["winemaking_vine_regrows"] = "<color=#aaaaaa>Собрано. Грозди созреют через $1</color>";
        ru["winemaking_time_soon"] = "меньше часа";
        ru["winemaking_time_h"] = "≈ $1 ч";
        ru["winemaking_time_dh"] = "≈ $1 д $2 ч";
    }
}
