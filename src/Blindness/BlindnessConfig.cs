using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using Winemaking.Core;

namespace Winemaking.Features.Blindness
{
    /// <summary>Client accessibility setting in section 'WineClient': CircleBonus widens the visible
    /// circle of wine blindness by a percentage of the short screen side
    /// (0 = as designed; 10 turns 30% into 40%). It is not synced.</summary>
    internal static class BlindnessConfig
    {
        /// <summary>Upper limit of the circle bonus (percent of the short screen side).</summary>
        public const float MaxCircleBonus = 50f;

        /// <summary>
        /// Null until Bind runs; Blindness.EffectiveCircle then uses a bonus of 0.
        /// </summary>
        public static ConfigEntry<float> CircleBonus;

        public static void Bind(ConfigFile config)
        {
            // The range rejects values outside 0..50, and the entry is not synced, so each player
            // sets only their own screen.
            CircleBonus = config.BindConfig(
                "WineClient", "BlindnessCircleBonus", 0f,
                Texts.Cfg(
                    "Accessibility: widens the visible circle of wine blindness by this many percent of "
                    + "the short screen side (0 = as designed; 10 turns 30% into 40%). Only this player's screen.",
                    "Доступность: расширяет видимый круг винной слепоты на столько процентов короткой "
                    + "стороны экрана (0 — как задумано; 10 превращает 30 % в 40 %). Только экран этого игрока."),
                false, null,
                new AcceptableValueRange<float>(0f, MaxCircleBonus));
        }
    }
}
