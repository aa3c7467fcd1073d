/*
 * Builds Tailwind's tooltip lines and picks the effect token that describes the drink. AppendLines
 * reads the current or a given TailwindParams and caps each boost and gust percentage at
 * MaxPercent. It then appends up to three localized lines with the numbers in orange and reports
 * whether it added any.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Winemaking.Features.TailwindSail
{
    /// Effect token and tooltip lines of Tailwind.
    internal static class TailwindSailText
    {
        /// The third effect line when the feature is on; the drink's own first two lines are unchanged.
        public const string ShipEffectToken = "$winemaking_wine_effect_fart";

        /// The same line when the feature is off: an unenchanted drinker makes the sound and nothing more.
        public const string PlainEffectToken = "$winemaking_tailwind_effect_nosail";

        /// One line for a drink's effect list, reading what the configuration gives at the moment.
        public static string EffectToken => TailwindSailConfig.Params.Enabled ? ShipEffectToken : PlainEffectToken;

        public static bool AppendLines(StringBuilder sb, int stars)
        {
            return AppendLines(sb, stars, TailwindSailConfig.Params);
        }

        /// <summary>
        /// Returns false and appends nothing when the feature is off.
        /// </summary>
        public static bool AppendLines(StringBuilder sb, int stars, TailwindParams p)
        {
            if (sb == null || p == null || !p.Enabled)
            {
                return false;
            }
            int level = TailwindSailMath.Level(stars);
            int lines = 0;
            // With a cap of 5, a 20% special gust is shown as +5%.
            float constant = Mathf.Min(p.BoostPercent[level], p.MaxPercent);
            float gust = Mathf.Min(p.GustPercent, p.MaxPercent);
            float gustSpecial = Mathf.Min(p.GustSpecialPercent, p.MaxPercent);
            if (constant > 0f)
            {
                Line(sb, "$winemaking_tailwind_tt_sail", Pct(constant, true));
                lines++;
            }
            // Special puffs come only from two stars up, so level 2 or higher uses the two-value
            // gust line.
            if (p.GustSeconds > 0f && (gust > 0f || level >= 2 && gustSpecial > 0f))
            {
                if (level >= 2)
                {
                    Line(sb, "$winemaking_tailwind_tt_gust_special", Pct(gust, true), Pct(gustSpecial, true));
                }
                else
                {
                    Line(sb, "$winemaking_tailwind_tt_gust", Pct(gust, true));
                }
                lines++;
            }
            // Three stars with the defaults give boost 10 and headwind 115, so 115 × 110 / 100 −
            // 100 = 26.5, which rounds away from zero to 27. The young wine gives 9.2, shown as 9.
            int headwind = TailwindSailMath.HeadwindShownPercent(p, level);
            if (headwind > 0)
            {
                Line(sb, "$winemaking_tailwind_tt_headwind", Pct(headwind, false));
                lines++;
            }
            return lines > 0;
        }

        private static void Line(StringBuilder sb, string token, params string[] values)
        {
            string[] wrapped = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                wrapped[i] = "<color=orange>" + values[i] + "</color>";
            }
            sb.Append(Localization.instance.Localize(token, wrapped)).Append('\n');
        }

        private static bool Russian => Localization.instance.GetSelectedLanguage() == "Russian";

        private static string Pct(float v, bool signed)
        {
            // Keeps at most one decimal with an invariant point; Russian then swaps in a comma and
            // a spaced sign, so 7.5 gives "7.5%" or "7,5 %".
            string s = System.Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);
            if (Russian)
            {
                s = s.Replace('.', ',') + " %";
            }
            else
            {
                s += "%";
            }
            // The plus sign goes only on positive signed values; the headwind line is passed
            // unsigned.
            return (signed && v > 0f ? "+" : "") + s;
        }
    }
}
