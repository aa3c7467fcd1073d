/*
 * Connects the grape items to the plugin's feature lifecycle: config binding goes to GrapeFood,
 * prefab registration goes to GrapeItems, and the feature supplies English and Russian names and
 * descriptions for each variety's grape and cutting.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Winemaking.Core;

namespace Winemaking.Features.Grapes;

/// <summary>
/// Items per variety: grapes (ripe bunches, edible as food) and cuttings (cutting + bud).
/// </summary>
internal sealed class GrapeItemsFeature : Feature
{
    /// <summary>Registered first: other features refer to these items.</summary>
    public override int Order => 0;

    /// <summary>
    /// Creates one synced section per variety with four food entries. If prefabs were built before
    /// this ran, GrapeFood.Apply would fall back to the hard-coded Defaults, because the entries
    /// would still be null.
    /// </summary>
    public override void BindConfig(ConfigFile config) => GrapeFood.Bind(config);

    /// <summary>
    /// Builds the grape and cutting prefabs and subscribes GrapeFood.ApplyAll to
    /// SyncedConfig.Changed, so food values that change on sync are written back onto the existing
    /// grape prefabs.
    /// </summary>
    public override void RegisterPrefabs() => GrapeItems.Register();

    /// <summary>
    /// The keys cover the three ids light, dark and sun used in GrapeFood.Defaults. Each
    /// description key is its name key plus "_desc", the suffix that CreateGrape and CreateCutting
    /// append to the token.
    /// </summary>
    public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
    {
        en["winemaking_grape_light"] = "Pale grapes";
        en["winemaking_grape_light_desc"] = "Pale green bunches from a wild meadow vine. Sweet and fragrant.";
        en["winemaking_grape_dark"] = "Dark grapes";
        en["winemaking_grape_dark_desc"] = "Deep purple bunches from a wild vine of the Black Forest. Tart, with a thick skin.";
        en["winemaking_grape_sun"] = "Sun grapes";
        en["winemaking_grape_sun_desc"] = "Amber bunches ripened under the open sky of the Plains.";
        en["winemaking_cutting_light"] = "Pale vine cutting";
        en["winemaking_cutting_light_desc"] = "A cutting from a wild pale vine, taken with a bud to grow a new vine.";
        en["winemaking_cutting_dark"] = "Dark vine cutting";
        en["winemaking_cutting_dark_desc"] = "A cutting from a wild dark vine, taken with a bud to grow a new vine.";
        en["winemaking_cutting_sun"] = "Sun vine cutting";
        en["winemaking_cutting_sun_desc"] = "A cutting from a wild sun vine, taken with a bud to grow a new vine.";

        // Mirrors the twelve English keys one for one.
        ru["winemaking_grape_light"] = "Светлый виноград";
        ru["winemaking_grape_light_desc"] = "Светло-зелёные грозди с дикой луговой лозы. Сладкие и душистые.";
        ru["winemaking_grape_dark"] = "Тёмный виноград";
        ru["winemaking_grape_dark_desc"] = "Тёмно-фиолетовые грозди с дикой лозы Чёрного леса. Терпкие, с плотной кожицей.";
        ru["winemaking_grape_sun"] = "Солнечный виноград";
        ru["winemaking_grape_sun_desc"] = "Янтарные грозди, вызревшие под открытым небом Равнин.";
        ru["winemaking_cutting_light"] = "Черенок светлой лозы";
        ru["winemaking_cutting_light_desc"] = "Черенок дикой светлой лозы, срезанный с почкой, — из него вырастет новая лоза.";
        ru["winemaking_cutting_dark"] = "Черенок тёмной лозы";
        ru["winemaking_cutting_dark_desc"] = "Черенок дикой тёмной лозы, срезанный с почкой, — из него вырастет новая лоза.";
        ru["winemaking_cutting_sun"] = "Черенок солнечной лозы";
        ru["winemaking_cutting_sun_desc"] = "Черенок дикой солнечной лозы, срезанный с почкой, — из него вырастет новая лоза.";
    }
}
