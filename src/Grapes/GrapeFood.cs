using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Winemaking.Core;

namespace Winemaking.Features.Grapes;

/// <summary>
/// Food stats of grapes (ItemData.SharedData food fields). Health, stamina, duration and
/// regeneration all live in the item's data, so each variety gets its own profile.
/// </summary>
internal static class GrapeFood
{
    /// <summary>Defaults per variety and their config entries.</summary>
    internal sealed class Food
    {
        public float Health, Stamina, Minutes, Regen;
        public ConfigEntry<float> HealthEntry, StaminaEntry, MinutesEntry, RegenEntry;
    }

    internal static readonly Dictionary<string, Food> Defaults = new()
    {
        ["light"] = new() { Health = 7f, Stamina = 22f, Minutes = 10f, Regen = 1f },
        ["dark"]  = new() { Health = 12f, Stamina = 20f, Minutes = 10f, Regen = 1f },
        ["sun"]   = new() { Health = 11f, Stamina = 43f, Minutes = 15f, Regen = 1f },
    };

    /// <summary>Binds synced ConfigEntries per variety (section "Grape.&lt;id&gt;") with defaults; null only before BindConfig.</summary>
    public static void Bind(ConfigFile config)
    {
        foreach (var v in GrapeVariety.All)
        {
            // Every variety in GrapeVariety.All needs a key here, or the indexer throws.
            var food = Defaults[v.Id];
            string section = "Grape." + v.Id;
            // Entries are synced, so a server's values override client settings. Ranges clamp the
            // accepted values.
            food.HealthEntry = config.BindConfig(section, "FoodHealth", food.Health,
                Texts.Cfg("Health a bunch gives in a food slot.", "Сколько здоровья даёт гроздь в слоте еды."),
                synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 500f));
            food.StaminaEntry = config.BindConfig(section, "FoodStamina", food.Stamina,
                Texts.Cfg("Stamina a bunch gives in a food slot.", "Сколько выносливости даёт гроздь в слоте еды."),
                synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 500f));
            food.MinutesEntry = config.BindConfig(section, "FoodDurationMinutes", food.Minutes,
                Texts.Cfg("How many minutes (real time) an eaten bunch lasts.", "Сколько минут (реального времени) действует съеденная гроздь."),
                synced: true, acceptableValues: new AcceptableValueRange<float>(1f, 240f));
            food.RegenEntry = config.BindConfig(section, "FoodRegen", food.Regen,
                Texts.Cfg("Health regeneration: HP per tick (a tick is every 10 seconds).", "Восстановление здоровья: HP за тик (тик — раз в 10 секунд)."),
                synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 50f));
        }
    }

    /// <summary>Applies a bunch's food parameters to shared data from config (or defaults).</summary>
    public static void Apply(GrapeVariety v, ItemDrop.ItemData.SharedData shared)
    {
        var food = Defaults[v.Id];
        // Config entries are null until Bind runs, so the compiled defaults stand in until then.
        shared.m_food = food.HealthEntry?.Value ?? food.Health;
        shared.m_foodStamina = food.StaminaEntry?.Value ?? food.Stamina;
        // Config stores minutes and the game field takes seconds: 10 minutes becomes 600.
        shared.m_foodBurnTime = (food.MinutesEntry?.Value ?? food.Minutes) * 60f;
        shared.m_foodRegen = food.RegenEntry?.Value ?? food.Regen;
    }

    /// <summary>Reapplies food parameters from config to the created grape prefabs (on config sync).</summary>
    public static void ApplyAll()
    {
        // Varieties whose grape was never registered are skipped, so this is a no-op if it runs
        // before Register.
        foreach (var v in GrapeVariety.All)
            if (GrapeItems.Grapes.TryGetValue(v.Id, out var grape))
                Apply(v, grape.ItemDrop.m_itemData.m_shared);
    }
}
