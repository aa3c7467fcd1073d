/*
 * Static entry point through which other mods add ingredients, wine recipes, recipe lore, notes
 * and loot containers. Each Register or Set method checks its English texts first, hands storage
 * and validation to Fruit, WineRecipe or Lore, and only after that call succeeds adds English and
 * Russian localization tokens. On any refusal it logs a warning with the reason and returns false,
 * adding no texts. An empty Russian text falls back to the English one. Ingredients, Notes and
 * LootContainers build a new list on each read, while AromaNotes hands out WineAroma.Pool itself.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;
using Winemaking.Features.WinemakerTable;
using Biome = Heightmap.Biome;

namespace Winemaking.Api;

/// Other mods may add ingredients and wine recipes.
///
/// Add by reference:
///   [BepInDependency("zalvolin.winemaking")]
///   WinemakingApi.RegisterIngredient("berry", "Berry", skin, juice);
///   WinemakingApi.RegisterWineRecipe("morningdew", new() { ["berry"]=2, ["honey"]=1 },
///       2f, 0f, 0f, "Morning Dew", "Утренняя роса", "A berry morning",
///       "Ягодное утро");
public static class WinemakingApi {
    /// <summary>
    /// A const, so a caller compiled against it keeps the value in its own assembly and does not
    /// pick up later changes here.
    /// </summary>
    public const int ApiVersion = 2;
    /// <summary>
    /// The same id the dependency example above names.
    /// </summary>
    public const string PluginGuid = "zalvolin.winemaking";

    /// <summary>
    /// Log source shared by every method here; warnings carry the reason a registration was
    /// refused.
    /// </summary>
    static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Vines and Wine API");

    /// The aroma notes an ingredient may carry.
    public static IReadOnlyList<string> AromaNotes => WineAroma.Pool;

    public static bool IsFrozen => Fruit.Frozen;

    /// Ids of the registered ingredients.
    public static IReadOnlyList<string> Ingredients =>
        Fruit.All.Select(f => f.Id).ToList();

    /// <summary>
    /// True when Fruit.Of resolves the item to a registered ingredient; only the non-null result is
    /// checked.
    /// </summary>
    public static bool IsIngredient(ItemDrop.ItemData item) => Fruit.Of(item) != null;

    /// <summary>
    /// Fruit.Register validates and stores the ingredient and reports the reason in err; this
    /// method only logs the outcome and turns it into a bool.
    /// </summary>
    public static bool RegisterIngredient(string id, string itemPrefab,
        Color skinColor, Color juiceColor,
        float modelScale = 1.9f, string aromaNote = "berry") {
        if (!Fruit.Register(id, itemPrefab, skinColor, juiceColor,
            modelScale, aromaNote, out var err)) {
            Log.LogWarning($"ingredient '{id}' ({itemPrefab}) is not added: {err}");
            return false;
        }
        Log.LogInfo($"ingredient '{id}' ({itemPrefab}) registered");
        return true;
    }

    /// <summary>
    /// Writes one token into both the English and Russian tables. A null or empty Russian text
    /// falls back to the English one, so both languages get an entry. lang is reassigned between
    /// the two calls because AddTranslation takes it by ref.
    /// </summary>
    private static void AddTexts(string token, string english, string russian) {
        var loc = LocalizationManager.Instance.GetLocalization();
        string lang = "English";
        loc.AddTranslation(ref lang, new Dictionary<string, string> { [token] = english });
        lang = "Russian";
        loc.AddTranslation(ref lang, new Dictionary<string, string> { [token] = string.IsNullOrEmpty(russian) ? english : russian });
    }

    /// <summary>
    /// Texts are checked before WineRecipe.Register, so a recipe without an English name or
    /// description never reaches the registry. Token keys use ExternalTokenId(id), not the raw id,
    /// for both the name and the description.
    /// </summary>
    public static bool RegisterWineRecipe(string id, IDictionary<string, int> ratio,
        float staminaRegen, float healthRegen, float eitrRegen,
        string nameEnglish, string nameRussian,
        string descriptionEnglish, string descriptionRussian) {
        if (string.IsNullOrEmpty(nameEnglish) || string.IsNullOrEmpty(descriptionEnglish)) {
            Log.LogWarning($"wine recipe '{id}' is not added: it needs an English name and description");
            return false;
        }
        if (!WineRecipe.Register(id, ratio, staminaRegen, healthRegen, eitrRegen, out var err)) {
            Log.LogWarning($"wine recipe '{id}' is not added: {err}");
            return false;
        }
        var token = WineRecipe.ExternalTokenId(id);
        var en = new Dictionary<string, string> {
            ["winemaking_wine_name_" + token] = nameEnglish,
            ["winemaking_wine_desc_" + token] = descriptionEnglish };
        var ru = new Dictionary<string, string> {
            ["winemaking_wine_name_" + token] = string.IsNullOrEmpty(nameRussian) ? nameEnglish : nameRussian,
            ["winemaking_wine_desc_" + token] = string.IsNullOrEmpty(descriptionRussian) ? descriptionEnglish : descriptionRussian };
        var loc = LocalizationManager.Instance.GetLocalization();
        var lang = "English";
        loc.AddTranslation(ref lang, en);
        lang = "Russian";
        loc.AddTranslation(ref lang, ru);
        // The ratio prints as pairs; for example {berry:2, honey:1} logs "berry 2, honey 1".
        Log.LogInfo($"wine recipe '{id}' registered: {string.Join(", ", ratio.Select(kv => $"{kv.Key} {kv.Value}"))}");
        return true;
    }

    /// Attaches an epigraph and a biome to an external wine recipe's lore.
    public static bool SetRecipeLore(string recipeId, Biome biome, string epigraphEnglish, string epigraphRussian) {
        // Uses IsNullOrWhiteSpace, so a blank epigraph made only of spaces is refused too, unlike
        // the IsNullOrEmpty check in RegisterWineRecipe.
        if (string.IsNullOrWhiteSpace(epigraphEnglish)) {
            Log.LogWarning($"lore of recipe '{recipeId}' is not added: it needs an English epigraph");
            return false;
        }
        if (!Lore.AddRecipeLore(recipeId, biome, out var err)) {
            Log.LogWarning($"lore of recipe '{recipeId}' is not added: {err}");
            return false;
        }
        // Built with the same ExternalTokenId as the recipe's name and description, so the
        // epigraph key lines up with that recipe.
        var token = WineRecipe.ExternalTokenId(recipeId);
        AddTexts($"winemaking_lore_epi_{token}", epigraphEnglish, epigraphRussian);
        Log.LogInfo($"lore of recipe '{recipeId}' registered ({biome})");
        return true;
    }

    /// A lore note that belongs to a wine recipe.
    public static bool RegisterRecipeNote(string noteId, string recipeId,
        string textEnglish, string textRussian) {
        if (string.IsNullOrWhiteSpace(textEnglish)) {
            Log.LogWarning($"note '{noteId}' is not added: it needs an English text");
            return false;
        }
        // Recipe notes carry no biome, so Biome.None is passed.
        if (!Lore.AddNote(noteId, recipeId, false, Biome.None, out var err)) { Log.LogWarning($"note '{noteId}' is not added: {err}"); return false; }
        // The text key comes from Lore.NoteToken and is added only after AddNote accepted the
        // note.
        AddTexts($"winemaking_lore_note_{Lore.NoteToken(noteId, false)}", textEnglish, textRussian);
        Log.LogInfo($"note '{noteId}' of recipe '{recipeId}' registered");
        return true;
    }

    /// <summary>
    /// A craft note carries no recipe, so null goes to AddNote. Title and text are required, while
    /// the short text is optional: a null English short text becomes an empty string, and the
    /// Russian one falls back to it.
    /// </summary>
    public static bool RegisterCraftNote(string noteId, Biome biome,
        string titleEnglish, string titleRussian, string textEnglish,
        string textRussian, string shortEnglish, string shortRussian) {
        if (string.IsNullOrWhiteSpace(titleEnglish) || string.IsNullOrWhiteSpace(textEnglish)) {
            Log.LogWarning($"craft note '{noteId}' is not added: it needs an English title and text");
            return false;
        }
        if (!Lore.AddNote(noteId, null, true, biome, out var err)) { Log.LogWarning($"craft note '{noteId}' is not added: {err}"); return false; }
        var token = Lore.NoteToken(noteId, false);
        AddTexts($"winemaking_craft_title_{token}", titleEnglish, titleRussian);
        AddTexts($"winemaking_craft_text_{token}", textEnglish, textRussian);
        AddTexts($"winemaking_craft_short_{token}", shortEnglish ?? "", string.IsNullOrEmpty(shortRussian) ? (shortEnglish ?? "") : shortRussian);
        Log.LogInfo($"craft note '{noteId}' registered ({biome})");
        return true;
    }

    /// Registers a loot container prefab by name.
    public static bool RegisterLootContainer(string prefabName) {
        // Lore.AddContainer does the validation; err gives the reason for a refusal.
        if (!Lore.AddContainer(prefabName, out var err)) { Log.LogWarning($"loot container '{prefabName}' is not added: {err}"); return false; }
        Log.LogInfo($"loot container '{prefabName}' registered");
        return true;
    }

    /// <summary>
    /// Read from TableConfig.ContainerNames rather than from Lore, and copied into a new list on
    /// each read.
    /// </summary>
    public static IReadOnlyList<string> LootContainers =>
        TableConfig.ContainerNames.ToList();

    /// <summary>
    /// Ids of Lore.AllNotes, copied into a new list on each read.
    /// </summary>
    public static IReadOnlyList<string> Notes => Lore.AllNotes.Select(n => n.Id).ToList();
}
