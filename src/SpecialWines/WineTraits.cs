using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.SpecialWines
{
    /// <summary>
    /// Reading a wine, and what the special ones do.
    /// </summary>
    internal static class WineTraits
    {
        // ---- The four levels the numbers are picked for ---------------------------

        public static int Level(int stars) => Mathf.Clamp(stars, 0, 3);

        /// <summary>Farming level added.</summary>
        public static readonly int[] FarmingLevels = { 10, 12, 14, 16 };
        /// <summary>How much further the map is revealed.</summary>
        public static readonly float[] ExploreMultiplier = { 1.25f, 1.50f, 1.75f, 2.00f };
        /// <summary>Added to both elemental and blood magic.</summary>
        public static readonly int[] MagicLevels = { 5, 6, 7, 8 };
        /// <summary>Added to the comfort the wearer already has where there is any at all.</summary>
        public static readonly int[] ComfortBonus = { 1, 2, 3, 4 };
        /// <summary>Percent added to skill gain, in every skill.</summary>
        public static readonly int[] SkillGainPercent = { 10, 12, 14, 15 };
        /// <summary>Percent of an attack's stagger taken off.</summary>
        public static readonly int[] StaggerPercent = { 8, 9, 10, 12 };
        /// <summary>Percent of the damage the wearer deals that is healed back.</summary>
        public static readonly float[] LifestealPercent = { 2.0f, 2.5f, 3.0f, 3.5f };

        /// <summary>Percent of the way food wears off that is taken off it.</summary>
        public static readonly int[] FoodSlowPercent = { 15, 18, 21, 24 };
        /// <summary>
        /// Unlike the other tables this one falls as the stars rise, down to 0 at the highest
        /// level.
        /// </summary>
        public static readonly int[] LokiJokePercent = { 25, 15, 10, 0 };

        /// <summary>
        /// <b>Freyja's Cloak</b> cooldown, in seconds.
        /// </summary>
        public const float FreyjaCooldownSeconds = 20 * 60f;

        // ---- What the player has, and how it is worn ------------------------------

        /// <summary>The special wine the player is wearing, if any.</summary>
        public static WineTrait Current(Player player, out int stars)
        {
            // Stars stay 0 whenever no special wine is worn.
            stars = 0;
            // A missing player counts as wearing nothing.
            var wine = player ? WineDrinking.Active(player) : null;
            if (wine == null || wine.Trait == WineTrait.None)
                return WineTrait.None;
            // Stars are clamped to 0..3 so they always index the four-entry tables.
            stars = Level(wine.m_wineStars);
            return wine.Trait;
        }

        /// <summary>Whether the player is wearing this one. Every patch in this feature reads through
        /// this, so a wine that is gone stops everything it was doing.</summary>
        public static bool LocalHas(WineTrait trait, out int stars) => Current(Player.m_localPlayer, out stars) == trait;

        /// <summary>Sets the status effect's own modifiers for the traits that use them.</summary>
        public static void Apply(SE_Wine se, WineTrait trait, int stars)
        {
            // Clamping keeps out-of-range stars inside the tables; any star count above 3 reads
            // the last entry.
            int lvl = Level(stars);
            switch (trait)
            {
                // Traits without a case here work through the patches instead of the effect's own
                // fields.
                case WineTrait.Tyrkir:
                    se.m_skillLevel = Skills.SkillType.Farming;
                    se.m_skillLevelModifier = FarmingLevels[lvl];
                    break;
                case WineTrait.Volva:
                    se.m_skillLevel = Skills.SkillType.ElementalMagic;
                    se.m_skillLevelModifier = MagicLevels[lvl];
                    se.m_skillLevel2 = Skills.SkillType.BloodMagic;
                    se.m_skillLevelModifier2 = MagicLevels[lvl];
                    break;
                case WineTrait.Muninn:
                    se.m_raiseSkill = Skills.SkillType.All;
                    se.m_raiseSkillModifier = SkillGainPercent[lvl] / 100f;
                    break;
                case WineTrait.Rooted:
                    // Negative so the effect's stagger modifier takes the share off; 12% becomes
                    // -0.12.
                    se.m_staggerModifier = -StaggerPercent[lvl] / 100f;
                    break;
            }
        }

        /// <summary>When a wine starts: Dry Spell dries the wearer, and the lifesteal share is
        /// published, zero unless it is Blood Ash.</summary>
        public static void OnStarted(Character character, SE_Wine se)
        {
            // A destroyed or missing character is skipped so nothing is published to it.
            if (!character)
                return;
            // Wetness already on the wearer is taken off at once, as the patch only stops new
            // wetness.
            if (se.Trait == WineTrait.DrySpell)
                character.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            // Every wine publishes a share, so starting a plain wine resets any earlier lifesteal
            // to zero.
            Lifesteal.Publish(character,
                se.Trait == WineTrait.BloodAsh ? LifestealPercent[Level(se.m_wineStars)] : 0f);
        }

        /// <summary>When a wine stops: Blood Ash's lifesteal share is cleared.</summary>
        public static void OnStopped(Character character, SE_Wine se)
        {
            if (character && se.Trait == WineTrait.BloodAsh)
                Lifesteal.Publish(character, 0);
        }

        // ---- Naming and describing ------------------------------------------------

        public static WineRecipe RecipeOf(WineTrait trait)
            => WineRecipe.Specials.FirstOrDefault(r => r.Trait == trait);

        /// <summary>
        /// Falls back to the enum name when no special recipe carries this trait.
        /// </summary>
        public static string NameToken(WineTrait trait) => RecipeOf(trait)?.NameToken ?? trait.ToString();

        /// <summary>
        /// The effect lines a trait puts under a special wine's description.</summary>
        public static void AppendLines(StringBuilder sb, WineTrait trait, int stars, bool forVessel)
        {
            int lvl = Level(stars);
            switch (trait)
            {
                case WineTrait.Tyrkir:
                    sb.Append(Arg("tyrkir", "+" + FarmingLevels[lvl])).Append('\n'); break;
                case WineTrait.DrySpell:
                    sb.Append("$winemaking_wine_trait_dryspell").Append('\n'); break;
                case WineTrait.Skinfaxi:
                    sb.Append(Arg("skinfaxi", ExploreMultiplier[lvl].ToString("0.##", CultureInfo.InvariantCulture))).Append('\n'); break;
                case WineTrait.Volva:
                    sb.Append(Arg("volva", "+" + MagicLevels[lvl])).Append('\n'); break;
                case WineTrait.Hearth:
                    sb.Append(Arg("hearth", "+" + ComfortBonus[lvl])).Append('\n'); break;
                case WineTrait.Muninn:
                    sb.Append(Arg("muninn", "+" + SkillGainPercent[lvl] + "%")).Append('\n'); break;
                case WineTrait.Rooted:
                    sb.Append(Arg("rooted", "+" + StaggerPercent[lvl] + "%")).Append('\n'); break;
                case WineTrait.Freyja:
                    sb.Append("$winemaking_wine_trait_freyja").Append('\n'); break;
                case WineTrait.BloodAsh:
                    sb.Append(Arg("bloodash", LifestealPercent[lvl].ToString("0.#", CultureInfo.InvariantCulture) + "%")).Append('\n'); break;
                case WineTrait.Odin:
                    sb.Append(Arg("odin", FoodSlowPercent[lvl] + "%")).Append('\n'); break;
                case WineTrait.Loki:
                    sb.Append(Arg("loki", LokiJokePercent[lvl] + "%")).Append('\n'); break;
            }

            // The local player's cooldown, while it runs.
            if (trait == WineTrait.Freyja && Player.m_localPlayer
                && FreyjaGuard.OnCooldown(Player.m_localPlayer, out double left))
            {
                // The cooldown line only shows on a Freyja wine while the local player's guard is
                // cooling down.
                sb.Append("<color=#ff9a60>")
                    .Append(Localization.instance.Localize("$winemaking_wine_freyja_cooldown",
                        StatusEffect.GetTimeString((float)left)))
                    .Append("</color>\n");
            }

        }

        /// <summary>
        /// The value is wrapped in colour and handed to the token's own text as its argument.
        /// </summary>
        static string Arg(string id, string value)
            => Localization.instance.Localize("$winemaking_wine_trait_" + id, "<color=orange>" + value + "</color>");
    }
}
