/*
 * Defines spoiled wines: eight string ids, a per-star table of the penalties each carries, the
 * texts that name them and describe those penalties, and the statuses they need. SpoilageTable.For
 * is the single source of numbers, and AppendEffectLines turns its result into tooltip lines.
 * Drinking goes through SpoiledWine, which checks CanDrink and forwards applying and status
 * removal to SpoilageEffects. SpoilageFeature registers four bare named statuses and hands the
 * texts to the game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.Spoilage
{
    /// <summary>Испорченные вина: тексты и статусы, которые они оставляют.</summary>
    internal sealed class SpoilageFeature : Feature
    {
        public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            SpoilageTexts.Add(en, ru);
        }

        public override void RegisterPrefabs()
        {
            // The statuses a spoiled wine leaves are known to the game by name; each drink adds
            // its own copy with the numbers of its stars.
            string[,] statuses =
            {
                { SpoilageEffects.HeavyName, "$winemaking_spoilage_se_heavy" },
                { SpoilageEffects.SlowName, "$winemaking_spoilage_se_slow" },
                { SpoilageEffects.SluggishName, "$winemaking_spoilage_se_sluggish" },
                { SpoilageEffects.MalaiseName, "$winemaking_spoilage_se_malaise" },
            };
            // GetLength(0) is the row count, four here; each row pairs the registered object name
            // with its display token.
            for (int i = 0; i < statuses.GetLength(0); i++)
            {
                // Only the name and display token are set, so the registered statuses carry no
                // stat changes of their own.
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = statuses[i, 0];
                se.m_name = statuses[i, 1];
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
        }
    }

    /// <summary>
    /// Таблица порчи: восемь видов испорченного вина и сила расплаты по звёздам (0–3).
    /// Гнилое — рвота и яд; горькое — яд; тяжёлое — меньше переносимый вес; туманное — слепота;
    /// тошнотворное — рвота, у выдержанного ещё и слабость; косолапое — замедление;
    /// заблудшее — слепота и замедление; вязкое — выносливость восстанавливается медленнее.
    /// </summary>
    internal static class SpoilageTable
    {
        /// <summary>
        /// Linear search over Ids; an id outside those eight is unknown, and For returns null for
        /// it.
        /// </summary>
        public static bool IsKnown(string id) { return Array.IndexOf(SpoiledWine.Ids, id) >= 0; }

        /// <summary>
        /// Every per-star array below holds MaxStars + 1 = 4 entries, indexed by the clamped level
        /// 0..3.
        /// </summary>
        public const int MaxStars = 3;

        /// <summary>
        /// Shared duration for the weight, blindness, speed and stamina penalties, so at a given
        /// level they last equally long.
        /// </summary>
        private static readonly float[] Seconds = { 60f, 75f, 90f, 120f };

        /// <summary>Ближе круг видимости — темнее.</summary>
        private static readonly float[] BlindCircles = { 0.30f, 0.26f, 0.22f, 0.18f };

        /// <summary>Урон яда до сопротивления.</summary>
        private static readonly float[] RotPoison = { 12f, 16f, 20f, 24f };
        private static readonly float[] BitterPoison = { 18f, 24f, 30f, 36f };
        private static readonly float[] HeavyWeight = { 75f, 100f, 125f, 150f };
        /// <summary>
        /// Level 0 gives zero weakness and zero seconds, so a 0-star queasy wine adds no weakness
        /// line.
        /// </summary>
        private static readonly float[] QueasyMalaise = { 0f, 0.20f, 0.30f, 0.40f };
        private static readonly float[] QueasyMalaiseSeconds = { 0f, 30f, 45f, 60f };

        /// <summary>
        /// Speed penalties are fractions, negated in For: 0.30 becomes -0.30 and shows as -30%.
        /// </summary>
        private static readonly float[] ClumsySpeed = { 0.25f, 0.30f, 0.35f, 0.40f };
        private static readonly float[] StaggerSpeed = { 0.20f, 0.25f, 0.30f, 0.35f };
        /// <summary>
        /// Stored as a positive fraction; the tooltip shows it negated, 0.50 as -50%.
        /// </summary>
        private static readonly float[] SluggishStamina = { 0.30f, 0.40f, 0.50f, 0.60f };

        public static SpoiledEffect For(string id, int stars)
        {
            // Out-of-range stars are clamped, not rejected: 5 reads level 3 and -1 reads level 0,
            // so the array indexes stay valid.
            int level = Mathf.Clamp(stars, 0, MaxStars);
            var effect = new SpoiledEffect { Id = id, Stars = level };

            switch (id)
            {
                case SpoiledWine.Rot:
                    effect.Puke = true;
                    effect.Poison = RotPoison[level];
                    break;
                case SpoiledWine.Bitter:
                    effect.Poison = BitterPoison[level];
                    break;
                // Example: Heavy at 2 stars gives carry weight -125 for 90 s.
                case SpoiledWine.Heavy:
                    effect.CarryWeight = -HeavyWeight[level];
                    effect.CarrySeconds = Seconds[level];
                    break;
                case SpoiledWine.Misty:
                    effect.BlindSeconds = Seconds[level];
                    effect.BlindCircle = BlindCircles[level];
                    break;
                case SpoiledWine.Queasy:
                    effect.Puke = true;
                    effect.Malaise = QueasyMalaise[level];
                    effect.MalaiseSeconds = QueasyMalaiseSeconds[level];
                    break;
                case SpoiledWine.Clumsy:
                    effect.Speed = -ClumsySpeed[level];
                    effect.SpeedSeconds = Seconds[level];
                    break;
                // Combines the Misty blindness with a speed penalty, both using the same duration.
                case SpoiledWine.BlindStagger:
                    effect.BlindSeconds = Seconds[level];
                    effect.BlindCircle = BlindCircles[level];
                    effect.Speed = -StaggerSpeed[level];
                    effect.SpeedSeconds = Seconds[level];
                    break;
                case SpoiledWine.Sluggish:
                    effect.StaminaRegen = SluggishStamina[level];
                    effect.StaminaSeconds = Seconds[level];
                    break;
                // Every id in Ids has a case, so null comes only from an id outside that list.
                default:
                    return null;
            }

            return effect;
        }
    }

    /// <summary>Тексты порчи: названия и описания вин, статусы и строки подсказки.</summary>
    internal static class SpoilageTexts
    {
        /// <summary>
        /// Target tables for T, set at the start of Add before any entry is written.
        /// </summary>
        static Dictionary<string, string> _en, _ru;

        /// <summary>
        /// Unlike the special-wine helper, keys here are written in full, without a prefix.
        /// </summary>
        static void T(string key, string en, string ru)
        {
            _en[key] = en;
            _ru[key] = ru;
        }

        public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            _en = en; _ru = ru;
            // Wine keys join a prefix and the id, such as winemaking_wine_name_spoiled_rot,
            // sharing the key space with the special wines.
            Wine(SpoiledWine.Rot, "Rotten wine", "Гнилое вино", "Rot got into this batch. The stomach throws it out at once, but the poison stays.", "В партию попала гниль. Желудок сразу выбрасывает его, а яд остаётся.");
            Wine(SpoiledWine.Bitter, "Bitter wine", "Горькое вино", "Bitterness that turns into poison.", "Горечь, которая оборачивается отравой.");
            Wine(SpoiledWine.Heavy, "Heavy wine", "Тяжёлое вино", "Sits like a stone: for a while you can carry less.", "Ложится камнем: какое-то время унесёшь меньше.");
            Wine(SpoiledWine.Misty, "Misty wine", "Туманное вино", "A murky wine that darkens the eyes.", "Мутное вино, от которого темнеет в глазах.");
            Wine(SpoiledWine.Queasy, "Queasy wine", "Тошнотворное вино", "Turns the stomach. An aged one leaves you weak for a while afterwards.", "Выворачивает желудок. После выдержанного ещё долго слабость.");
            Wine(SpoiledWine.Clumsy, "Clumsy wine", "Косолапое вино", "Your legs stop listening to you.", "Ноги перестают слушаться.");
            Wine(SpoiledWine.BlindStagger, "Wayward wine", "Заблудшее вино", "You lose both your sight and your way.", "Теряешь и зрение, и дорогу.");
            Wine(SpoiledWine.Sluggish, "Viscous wine", "Вязкое вино", "Thick and cloying: your breath comes back slowly.", "Густое и приторное: дыхание возвращается медленно.");
            // Display names for the four registered statuses; the keys match the tokens set in
            // RegisterPrefabs.
            T("winemaking_spoilage_se_heavy", "Burdened", "Тяжесть");
            T("winemaking_spoilage_se_slow", "Slowed", "Замедление");
            T("winemaking_spoilage_se_sluggish", "Sluggish", "Вялость");
            T("winemaking_spoilage_se_malaise", "Weakness", "Слабость");
            // Tooltip templates; Line fills $1 and $2 in order with the formatted numbers.
            T("winemaking_spoilage_tt_puke", "Vomiting for $1 s: the food you have eaten is lost", "Рвота на $1 с: съеденная пища пропадает");
            T("winemaking_spoilage_tt_poison", "Poison: $1 damage over $2 s (before resistance)", "Яд: $1 урона за $2 с (до сопротивления)");
            T("winemaking_spoilage_tt_weight", "Carry weight $1 for $2 s", "Переносимый вес $1 на $2 с");
            T("winemaking_spoilage_tt_blind", "Blindness for $1 s, visible circle $2%", "Слепота на $1 с, видимый круг $2 %");
            T("winemaking_spoilage_tt_speed", "Walking and running speed $1% for $2 s", "Скорость ходьбы и бега $1 % на $2 с");
            T("winemaking_spoilage_tt_stamina", "Stamina regeneration $1% for $2 s", "Восстановление выносливости $1 % на $2 с");
            T("winemaking_spoilage_tt_malaise", "Then weakness: stamina regeneration $1% for $2 s", "Затем слабость: восстановление выносливости $1 % на $2 с");
        }

        static void Wine(string id, string nameEn, string nameRu, string descEn, string descRu)
        {
            T("winemaking_wine_name_" + id, nameEn, nameRu);
            T("winemaking_wine_desc_" + id, descEn, descRu);
        }

        public static void AppendEffectLines(StringBuilder sb, string id, int stars)
        {
            // The table is queried before the null checks, so an unknown id or a null builder
            // appends nothing.
            SpoiledEffect effect = SpoilageTable.For(id, stars);
            if (sb == null || effect == null) { return; }

            // Lines come in a fixed order: vomiting, poison, weight, blindness, speed, stamina,
            // weakness; each is emitted only when its value is set.
            if (effect.Puke)
            {
                StatusEffect puke = SpoiledWine.PukeEffect;
                // Before ObjectDB loads, the vomiting duration falls back to 15 s.
                Line(sb, "$winemaking_spoilage_tt_puke", Num(puke != null ? puke.m_ttl : 15f));
            }
            if (effect.Poison > 0f)
            {
                float duration, damage;
                int ticks;
                // The shown damage and duration come from SpoilageEffects' forecast for this
                // poison amount rather than the raw table value; the tick count is not shown.
                SpoilageEffects.PoisonForecast(SpoilageEffects.PoisonInput(effect.Poison), out duration, out damage, out ticks);
                Line(sb, "$winemaking_spoilage_tt_poison", Num(damage), Num(duration));
            }
            if (effect.CarryWeight != 0f)
            {
                Line(sb, "$winemaking_spoilage_tt_weight", Signed(effect.CarryWeight), Num(effect.CarrySeconds));
            }
            if (effect.BlindSeconds > 0f)
            {
                // The circle is a fraction: 0.22 shows as 22.
                Line(sb, "$winemaking_spoilage_tt_blind", Num(effect.BlindSeconds), Num(effect.BlindCircle * 100f));
            }
            if (effect.Speed != 0f)
            {
                Line(sb, "$winemaking_spoilage_tt_speed", Signed(effect.Speed * 100f), Num(effect.SpeedSeconds));
            }
            if (effect.StaminaRegen > 0f)
            {
                // Negated for display, since the table stores the slowdown as a positive number.
                Line(sb, "$winemaking_spoilage_tt_stamina", Signed(-effect.StaminaRegen * 100f), Num(effect.StaminaSeconds));
            }
            if (effect.Malaise > 0f)
            {
                Line(sb, "$winemaking_spoilage_tt_malaise", Signed(-effect.Malaise * 100f), Num(effect.MalaiseSeconds));
            }
        }

        /// <summary>
        /// Each number is wrapped in an orange colour tag before Localize substitutes it for $1, $2
        /// and so on; each line ends with a newline.
        /// </summary>
        static void Line(StringBuilder sb, string token, params string[] numbers)
        {
            var colored = new string[numbers.Length];
            for (int i = 0; i < numbers.Length; i++) { colored[i] = "<color=orange>" + numbers[i] + "</color>"; }
            sb.Append(Localization.instance.Localize(token, colored)).Append('\n');
        }

        static string Num(float v)
        {
            // Rounds to one decimal and drops a zero fraction: 12.34 gives 12.3, 90 gives 90.
            string text = Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);
            // Russian uses a decimal comma, so 12.3 becomes 12,3; other languages keep the dot.
            return Localization.instance.GetSelectedLanguage() == "Russian" ? text.Replace('.', ',') : text;
        }

        /// <summary>
        /// Only positive values get a plus; negative ones carry their own minus from formatting,
        /// and zero gets no sign.
        /// </summary>
        static string Signed(float v) { return (v > 0f ? "+" : "") + Num(v); }
    }

    /// <summary>
    /// Испорченное вино: идентификаторы вариантов порчи и вход для питья, применения и подсказок.
    /// </summary>
    internal static class SpoiledWine
    {
        /// <summary>Мёртвому пить нельзя; пока тошнит — тоже.</summary>
        public static bool CanDrink(Player player, string id, int stars, out string message)
        {
            // A dead or missing player is refused with no message to show.
            if (player == null || player.IsDead()) { message = null; return false; }
            // While SpoilageEffects reports the player sick, the game's standard cannot-consume
            // token is returned.
            if (SpoilageEffects.IsSick(player)) { message = "$msg_cantconsume"; return false; }
            message = null; return true;
        }

        /// <inheritdoc cref="SpoilageEffects.Apply"/>
        public static bool Apply(Player player, string id, int stars)
        {
            return SpoilageEffects.Apply(player, id, stars);
        }

        /// <inheritdoc cref="SpoilageEffects.RemoveWineStatuses"/>
        public static void RemoveWineStatuses(Player player)
        {
            SpoilageEffects.RemoveWineStatuses(player);
        }

        /// <inheritdoc cref="SpoilageTexts.AppendEffectLines"/>
        public static void AppendEffectLines(System.Text.StringBuilder sb, string id, int stars)
        {
            SpoilageTexts.AppendEffectLines(sb, id, stars);
        }

        /// <summary>
        /// Статус рвоты — тот же, что у ягоды Pukeberries (ItemDrop.ItemData.m_consumeStatusEffect).
        /// Пока нет ObjectDB — null.
        /// </summary>
        public static StatusEffect PukeEffect
        {
            get
            {
                // Looked up on every read, not cached.
                GameObject pukeberries = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Pukeberries") : null;
                ItemDrop drop = pukeberries != null ? pukeberries.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
            }
        }

        public const string Rot = "spoiled_rot";
        public const string Bitter = "spoiled_bitter";
        public const string Heavy = "spoiled_heavy";
        public const string Misty = "spoiled_misty";
        public const string Queasy = "spoiled_queasy";
        public const string Clumsy = "spoiled_clumsy";
        public const string BlindStagger = "spoiled_blind_stagger";
        public const string Sluggish = "spoiled_sluggish";

        /// <summary>
        /// The eight ids IsKnown accepts; each needs a matching case in SpoilageTable.For.
        /// </summary>
        public static readonly string[] Ids = { Rot, Bitter, Heavy, Misty, Queasy, Clumsy, BlindStagger, Sluggish };
    }
}
