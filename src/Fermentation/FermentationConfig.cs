/*
 * Registers every setting of the wine feature with BepInEx through the Jotunn BindConfig
 * extension, and exposes each entry as a static field that the rest of the feature reads. Bind
 * must run before any field is read, because every field stays null until then. Gameplay values go
 * into the Fermentation section with the sync flag set. The two sound settings go into WineClient
 * with that flag cleared, so each player keeps their own. Every numeric entry carries an
 * AcceptableValueRange, and DaySeconds reports the world day length that the day-based settings
 * are measured in.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// Config bindings of the fermentation feature: fermentation time and aging
    /// thresholds in game days, effect durations in minutes, strength multipliers
    /// per star, and the client-only decorative sound settings.
    /// </summary>
    internal static class FermentationConfig
    {
        /// <summary>
        /// Section for every gameplay entry. Entries bound here pass true in the sync slot of
        /// BindConfig.
        /// </summary>
        private const string Section = "Fermentation";
        /// <summary>
        /// Section for the per-player sound entries. They are bound with the sync flag false, so
        /// they stay local to each client.
        /// </summary>
        private const string ClientSection = "WineClient";

        //
        // --- fermentation ---
        //
        public static ConfigEntry<float> FermentationDays;

        //
        // --- aging thresholds (accumulated game days, cumulative) ---
        //
        public static ConfigEntry<float> AgingDaysStar1;
        /// <summary>
        /// Thresholds are running totals, not steps. With the defaults 1, 3 and 6, the second star
        /// needs two more days after the first, and the third needs three more after the second.
        /// </summary>
        public static ConfigEntry<float> AgingDaysStar2;
        public static ConfigEntry<float> AgingDaysStar3;

        //
        // --- beneficial duration (minutes) ---
        //
        public static ConfigEntry<float> MinutesYoung;
        /// <summary>
        /// Duration fields follow the star count: young, then one to three stars. The defaults 8,
        /// 10, 12 and 14 add two minutes per star.
        /// </summary>
        public static ConfigEntry<float> MinutesStar1;
        public static ConfigEntry<float> MinutesStar2;
        public static ConfigEntry<float> MinutesStar3;

        //
        // --- beneficial strength (multiplier of the base bonus, ≤ 2) ---
        //
        public static ConfigEntry<float> StrengthStar1;
        /// <summary>
        /// Strength exists only for one to three stars. The defaults 1.1, 1.2 and 1.3 scale the
        /// base bonus up by 10, 20 and 30 percent.
        /// </summary>
        public static ConfigEntry<float> StrengthStar2;
        public static ConfigEntry<float> StrengthStar3;

        //
        // --- joke duration (minutes) ---
        //
        public static ConfigEntry<float> JokeMinutesYoung;
        /// <summary>
        /// Joke durations follow the same star order, with defaults of 2, 3, 4 and 5 minutes. No
        /// strength entry exists for joke wines.
        /// </summary>
        public static ConfigEntry<float> JokeMinutesStar1;
        public static ConfigEntry<float> JokeMinutesStar2;
        public static ConfigEntry<float> JokeMinutesStar3;

        //
        // --- decorative layer client (WineClient section, per-player opt-out) ---
        //
        public static ConfigEntry<bool> DecorativeSounds;
        /// <summary>
        /// Client-only like DecorativeSounds, and limited to the 0..1 range.
        /// </summary>
        public static ConfigEntry<float> DecorativeVolume;

        /// <summary>
        /// Upper limit of every Strength entry's range. A value of 2.5 written in the config file
        /// is clamped to 2.
        /// </summary>
        public const float MaxStrength = 2f;
        public const float MaxRegenPercent = 40f;
        /// <summary>
        /// Upper limit of every duration entry in minutes, so no effect duration setting can exceed
        /// two hours.
        /// </summary>
        public const float MaxMinutes = 120f;

        /// <summary>
        /// Binds all entries in one pass. Call it once with the plugin's ConfigFile before reading
        /// any entry field; the constants and DaySeconds do not depend on it.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // The trailing true, null and range fill the same parameters that DecorativeSounds
            // names as synced: false, so true marks the entry as server-synced. The 0.01 to 60
            // range keeps zero or negative day counts out. At the 1800-second fallback day, the
            // default 2 days is 3600 seconds.
            FermentationDays = config.BindConfig(
                Section,
                "FermentationDays",
                2f,
                Core.Texts.Cfg(
                    "Fermentation time in game days (a world day is 30 min). Fixed in the barrel when the vessel is loaded.",
                    "Длительность брожения в игровых днях (сутки мира — 30 мин). Фиксируется в бочке при загрузке сосуда."),
                true,
                null,
                new AcceptableValueRange<float>(0.01f, 60f));

            // Each threshold is range-checked on its own, from 0.01 to 365, so nothing in Bind
            // keeps Star2 at or above Star1 or Star3 at or above Star2.
            AgingDaysStar1 = config.BindConfig(
                Section,
                "AgingDaysStar1",
                1f,
                Core.Texts.Cfg(
                    "Accumulated aging (game days) for the first star. Thresholds are cumulative.",
                    "Накопленная выдержка (игровые дни) для первой звезды. Пороги суммарные."),
                true,
                null,
                new AcceptableValueRange<float>(0.01f, 365f));
            AgingDaysStar2 = config.BindConfig(
                Section,
                "AgingDaysStar2",
                3f,
                Core.Texts.Cfg(
                    "Accumulated aging (game days) for the second star (not less than the first).",
                    "Накопленная выдержка (игровые дни) для второй звезды (не меньше первой)."),
                true,
                null,
                new AcceptableValueRange<float>(0.01f, 365f));
            AgingDaysStar3 = config.BindConfig(
                Section,
                "AgingDaysStar3",
                6f,
                Core.Texts.Cfg(
                    "Accumulated aging (game days) for the third star (not less than the second). Aging stops after it.",
                    "Накопленная выдержка (игровые дни) для третьей звезды (не меньше второй). Дальше выдержка останавливается."),
                true,
                null,
                new AcceptableValueRange<float>(0.01f, 365f));

            // Durations run from 0.1 to MaxMinutes. The default of 8 minutes is 480 seconds, the
            // same value the status effect registration sets as its m_ttl.
            MinutesYoung = config.BindConfig(
                Section,
                "EffectMinutesYoung",
                8f,
                Core.Texts.Cfg(
                    "Effect duration of a beneficial wine without stars, minutes.",
                    "Длительность эффекта полезного вина без звёзд, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));
            MinutesStar1 = config.BindConfig(
                Section,
                "EffectMinutesStar1",
                10f,
                Core.Texts.Cfg(
                    "Effect duration of a beneficial wine ★, minutes.",
                    "Длительность эффекта полезного вина ★, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));
            MinutesStar2 = config.BindConfig(
                Section,
                "EffectMinutesStar2",
                12f,
                Core.Texts.Cfg(
                    "Effect duration of a beneficial wine ★★, minutes.",
                    "Длительность эффекта полезного вина ★★, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));
            MinutesStar3 = config.BindConfig(
                Section,
                "EffectMinutesStar3",
                14f,
                Core.Texts.Cfg(
                    "Effect duration of a beneficial wine ★★★, minutes.",
                    "Длительность эффекта полезного вина ★★★, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));

            // The 0.1 floor lets a setting below 1 shrink the base bonus rather than raise it.
            StrengthStar1 = config.BindConfig(
                Section,
                "StrengthStar1",
                1.1f,
                Core.Texts.Cfg(
                    "Base bonus multiplier of a beneficial wine ★ (at most 2).",
                    "Множитель базового бонуса полезного вина ★ (не больше 2)."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxStrength));
            StrengthStar2 = config.BindConfig(
                Section,
                "StrengthStar2",
                1.2f,
                Core.Texts.Cfg(
                    "Base bonus multiplier ★★ (at most 2).",
                    "Множитель базового бонуса ★★ (не больше 2)."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxStrength));
            StrengthStar3 = config.BindConfig(
                Section,
                "StrengthStar3",
                1.3f,
                Core.Texts.Cfg(
                    "Base bonus multiplier ★★★ (at most 2).",
                    "Множитель базового бонуса ★★★ (не больше 2)."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxStrength));

            // Joke durations share the 0.1 to MaxMinutes range of the beneficial ones.
            JokeMinutesYoung = config.BindConfig(
                Section,
                "JokeMinutesYoung",
                2f,
                Core.Texts.Cfg(
                    "Joke wine effect duration without stars, minutes.",
                    "Длительность шуточного эффекта без звёзд, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));
            JokeMinutesStar1 = config.BindConfig(
                Section,
                "JokeMinutesStar1",
                3f,
                Core.Texts.Cfg(
                    "Joke wine effect duration ★, minutes.",
                    "Длительность шуточного эффекта ★, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));
            JokeMinutesStar2 = config.BindConfig(
                Section,
                "JokeMinutesStar2",
                4f,
                Core.Texts.Cfg(
                    "Joke wine effect duration ★★, minutes.",
                    "Длительность шуточного эффекта ★★, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));
            JokeMinutesStar3 = config.BindConfig(
                Section,
                "JokeMinutesStar3",
                5f,
                Core.Texts.Cfg(
                    "Joke wine effect duration ★★★, minutes.",
                    "Длительность шуточного эффекта ★★★, минуты."),
                true,
                null,
                new AcceptableValueRange<float>(0.1f, MaxMinutes));

            // This call passes only the named synced argument and leaves the remaining optional
            // parameters at their defaults, so no range is attached.
            DecorativeSounds = config.BindConfig(
                ClientSection,
                "DecorativeSounds",
                true,
                Core.Texts.Cfg(
                    "Joke wine sounds (farting, singing) for this player. Turning them off does not change the effect for other players.",
                    "Звуки шуточных вин (пук, пение) у этого игрока. Выключение не меняет эффект для других игроков."),
                synced: false);
            // Passes false positionally in the slot that DecorativeSounds names synced, which
            // keeps the volume local to each client.
            DecorativeVolume = config.BindConfig(
                ClientSection,
                "DecorativeVolume",
                0.8f,
                Core.Texts.Cfg(
                    "Volume of joke wine sounds for this player (0..1), on top of the game's sound effects volume.",
                    "Громкость звуков шуточных вин у этого игрока (0..1), поверх громкости эффектов игры."),
                false,
                null,
                new AcceptableValueRange<float>(0f, 1f));
        }

        /// <summary>Current world day length in seconds; 1800 when the
        /// environment is not available.</summary>
        public static float DaySeconds
        {
            // Read from EnvMan on every access rather than cached, so it follows the live
            // instance. The 1800 fallback equals the 30-minute day named in the FermentationDays
            // description.
            get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; }
        }
    }
}
