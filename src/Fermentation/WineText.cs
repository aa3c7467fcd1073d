/*
 * Builds the player-facing text for wine items: names, star levels, birth and cellar age lines,
 * aroma, effect lines and the full tooltip. The helpers return either raw $ tokens or strings
 * already passed through Localization.instance.Localize, and the tooltip mixes both. Tooltip reads
 * the item with WineData.TryRead and calls the other helpers in turn. A wine the local journal
 * does not know still shows its level, portions, age, aroma and contents, but no effect, and
 * DisplayName hides its name.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation
{
    internal static class WineText
    {
        public const char Star = '★';

        /// <summary>
        /// Zero or less gives an empty string, and more than three is capped, so Stars(5) is '★★★'.
        /// </summary>
        public static string Stars(int n) => n > 0 ? new string(Star, Mathf.Clamp(n, 1, 3)) : "";

        /// <summary>
        /// Gives the recipe's name token only once the local journal knows this wine; null data or
        /// an unknown wine gets the generic unknown name.
        /// </summary>
        public static string DisplayName(WineData d)
        {
            if (d == null || !WineJournal.KnownLocally(d)) return WineItems.UnknownName;
            return d.Recipe.NameToken;
        }

        public static string DisplayName(ItemDrop.ItemData item)
            => WineData.TryRead(item, out var d, out _) ? DisplayName(d) : WineItems.UnknownName;

        /// <summary>
        /// The star count picks the key: 2 stars use $winemaking_wine_level_stars2 with '★★' as the
        /// argument, and no stars read as young.
        /// </summary>
        public static string LevelWords(WineData d)
            => d.Stars > 0
                ? global::Localization.instance.Localize("$winemaking_wine_level_stars" + d.Stars, Stars(d.Stars))
                : "$winemaking_wine_level_young";

        // The game's day count when the environment is there, else whole days of world time.
        public static int Day(double worldSeconds)
            => EnvMan.instance != null
                ? EnvMan.instance.GetDay(worldSeconds)
                : (int)(worldSeconds / FermentationConfig.DaySeconds);

        /// <summary>
        /// A birth time after now shows only the day. Example: born on day 5 with now on day 8
        /// gives ago 3 and the 'ago' line with 5 and 3; now on day 6 gives the yesterday line.
        /// </summary>
        public static string BornLine(long born, double now)
        {
            int day = Day(born);
            if (born > now)
                return global::Localization.instance.Localize("$winemaking_wine_tt_born_day", day.ToString());
            int ago = Day(now) - day;
            if (ago > 0)
                return ago == 1
                    ? global::Localization.instance.Localize("$winemaking_wine_tt_born_yesterday", day.ToString())
                    : global::Localization.instance.Localize("$winemaking_wine_tt_born_ago", day.ToString(), ago.ToString());
            return global::Localization.instance.Localize("$winemaking_wine_tt_born_today", day.ToString());
        }

        // Whole days, or hours when it is under a day.
        public static string CellarText(long seconds)
        {
            // Zero or negative ages give null, which AppendAgeLines takes as no cellar line.
            if (seconds <= 0) return null;
            float day = FermentationConfig.DaySeconds;
            long days = (long)System.Math.Floor((double)seconds / day);
            if (days >= 1)
                return global::Localization.instance.Localize("$winemaking_wine_age_days", days.ToString());
            // Under a day, the age counts whole hours of a 24-hour day; under one hour it reads as
            // soon.
            long hours = (long)System.Math.Floor(seconds / (day / 24d));
            return hours >= 1
                ? global::Localization.instance.Localize("$winemaking_wine_age_hours", hours.ToString())
                : global::Localization.instance.Localize("$winemaking_wine_time_soon");
        }

        public static void AppendAgeLines(StringBuilder sb, WineData d)
        {
            if (d.Born >= 0)
            {
                // Without a running world there is no clock; the wine counts as just born.
                double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : d.Born;
                sb.Append('\n').Append(BornLine(d.Born, now));
            }
            // Shows the larger of Cellar and Aged; the pattern skips the line when CellarText
            // returns null.
            if (CellarText(System.Math.Max(d.Cellar, d.Aged)) is string age)
                sb.Append('\n').Append(global::Localization.instance.Localize("$winemaking_wine_tt_cellar", age));
        }

        public static string AromaLine(int[] counts, long batch)
            => AromaLine(counts, null, batch);

        /// <summary>
        /// Localizes the aroma text first, then passes it as the argument of the outer aroma line.
        /// </summary>
        public static string AromaLine(int[] counts, int[] adds, long batch)
            => global::Localization.instance.Localize("$winemaking_wine_tt_aroma",
                global::Localization.instance.Localize(WineAroma.Text(WineAroma.Notes(counts, adds, batch))));

        // In game hours, 24 to a day.
        public static string GameTime(double seconds)
        {
            float day = FermentationConfig.DaySeconds;
            // Hours round up, so part of an hour counts as a whole one, and one hour or less reads
            // as soon. Example: 26 hours give days 1 and h 2.
            int hours = Mathf.CeilToInt((float)(seconds / day * 24d));
            if (hours <= 1) return global::Localization.instance.Localize("$winemaking_wine_time_soon");
            int days = hours / 24, h = hours % 24;
            return days > 0
                ? global::Localization.instance.Localize("$winemaking_wine_time_dh", days.ToString(), h.ToString())
                : global::Localization.instance.Localize("$winemaking_wine_time_h", h.ToString());
        }

        // Minutes, with the seconds only when there are any.
        public static string Minutes(int seconds)
        {
            // Example: 125 seconds give 2 and '05', while 120 give just 2.
            int m = seconds / 60, s = seconds % 60;
            return s == 0
                ? global::Localization.instance.Localize("$winemaking_wine_minutes", m.ToString())
                : global::Localization.instance.Localize("$winemaking_wine_minsec", m.ToString(), s.ToString("00"));
        }

        // One line per regeneration bonus above zero.
        public static void AppendBonusLines(StringBuilder sb,
            float stamina, float health, float eitr)
        {
            if (stamina > 0) sb.Append("$se_staminaregen: <color=orange>+").Append(WineDrinking.F1(stamina)).Append("%</color>\n");
            if (health > 0) sb.Append("$se_healthregen: <color=orange>+").Append(WineDrinking.F1(health)).Append("%</color>\n");
            if (eitr > 0) sb.Append("$se_eitrregen: <color=orange>+").Append(WineDrinking.F1(eitr)).Append("%</color>\n");
        }

        // What the wine does: its duration and its effect lines.
        public static string EffectLines(WineData d)
        {
            var recipe = d.Recipe;
            var sb = new StringBuilder();

            // Spoiled wines describe their own effects through SpoiledWine and get no duration
            // line; newlines are trimmed at both ends.
            if (recipe.Kind == WineKind.Spoiled)
            {
                Spoilage.SpoiledWine.AppendEffectLines(sb, recipe.Id, d.Stars);
                return sb.ToString().Trim('\n');
            }

            sb.Append(Minutes(d.EffectSeconds)).Append('\n');

            if (recipe.Kind == WineKind.Joke)
            {
                // The fart joke uses the tailwind sail token and lines. If those add nothing, or
                // for any other joke, a no-bonus note follows.
                sb.Append(recipe.Joke == JokeEffect.Fart
                    ? TailwindSail.TailwindSailText.EffectToken
                    : recipe.EffectToken).Append('\n');
                if (recipe.Joke != JokeEffect.Fart || !TailwindSail.TailwindSailText.AppendLines(sb, d.Stars))
                    sb.Append("<color=#aaaaaa>$winemaking_wine_tt_nobonus</color>");
            }
            else if (recipe.Kind == WineKind.Special)
            {
                SpecialWines.WineTraits.AppendLines(sb, recipe.Trait, d.Stars, true);
            }
            else
            {
                // Good wines pass each base bonus through d.Percent before printing it.
                AppendBonusLines(sb, d.Percent(recipe.StaminaRegen),
                    d.Percent(recipe.HealthRegen), d.Percent(recipe.EitrRegen));
            }
            return sb.ToString().TrimEnd('\n');
        }

        // Level, portions, age, aroma, effect and contents of a wine item.
        public static string Tooltip(ItemDrop.ItemData item)
        {
            var sb = new StringBuilder();
            // For unreadable data, logs the reason, marks the item invalid, adds the legacy note
            // when IsLegacySpoiled recognizes the custom data, and shows the reason itself.
            if (!WineData.TryRead(item, out var d, out var reason))
            {
                WineUi.LogBadData(reason);
                sb.Append("\n<color=#ff6060>$winemaking_wine_tt_invalid</color>");
                if (WineData.IsLegacySpoiled(item?.m_customData))
                    sb.Append("\n<color=#ff6060>$winemaking_wine_tt_legacy</color>");
                sb.Append("\n<color=#aaaaaa>").Append(reason).Append("</color>");
                return sb.ToString();
            }

            bool known = WineJournal.KnownLocally(d);
            sb.Append("\n<color=#ffd24a>").Append(LevelWords(d)).Append("</color>");
            sb.Append("\n$winemaking_wine_tt_portions: <color=orange>").Append(d.Portions)
                .Append('/').Append(d.Size).Append("</color>");

            AppendAgeLines(sb, d);
            sb.Append('\n').Append(AromaLine(d.Counts, d.Adds, d.Batch));

            if (known)
            {
                var effect = EffectLines(d);
                sb.Append("\n\n$winemaking_wine_tt_effect:");
                // Spoiled effect lines start on a new line; other effects follow the label on the
                // same line.
                sb.Append(d.Recipe.Kind == WineKind.Spoiled ? "\n" : " ").Append(effect);
            }
            else
            {
                sb.Append("\n\n<color=#ff9a60>$winemaking_wine_tt_unknown</color>");
            }

            if (d.Stars >= 3)
                sb.Append("\n<color=#aaaaaa>$winemaking_wine_tt_maxstar</color>");

            // When the local player has an active wine effect, names it and its remaining time
            // under the replaces line.
            var replaces = WineDrinking.Active(Player.m_localPlayer);
            if (replaces != null)
                sb.Append("\n<color=#aaaaaa>").Append(global::Localization.instance.Localize("$winemaking_wine_tt_replaces",
                    global::Localization.instance.Localize(replaces.m_name),
                    StatusEffect.GetTimeString(replaces.RemainingSeconds, false, false))).Append("</color>");

            // Lists only fruits with a positive count, in Fruit.All order.
            var used = Fruit.All.Where(f => d.Counts[f.Index] > 0).ToList();
            sb.Append("\n\n$winemaking_wine_tt_contents:");
            foreach (var f in used) sb.Append("\n  ").Append(f.NameToken)
                .Append(" <color=orange>×").Append(d.Counts[f.Index]).Append("</color>");

            VesselItem.AppendAdditives(sb, d.Adds);

            return sb.ToString();
        }
    }
}
