using System.Text;
using UnityEngine;
using Winemaking;
using Winemaking.Features.JokeWines;
using Winemaking.Features.SpecialWines;
using Winemaking.Features.TailwindSail;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// A status effect that adds plain regeneration bonuses for health, stamina and eitr.
    /// Joke wines and special-wine traits add their own managers when selected.
    /// </summary>
    internal sealed class SE_Wine : SE_Stats
    {
        public const string SEName = "Winemaking_SE_Wine";
        /// <summary>
        /// The stable hash is the key used to find both the registered template and the live
        /// instance on a player.
        /// </summary>
        public static readonly int Hash = SEName.GetStableHashCode();

        /// <summary>Recipe id string.</summary>
        public string m_wineRecipe = "";
        /// <summary>The star level at drinking time, for the tooltip.</summary>
        public int m_wineStars;
        /// <summary>The regeneration bonuses, in percent, for the tooltip lines - 0 where the recipe has none.</summary>
        public float m_staminaPct;
        public float m_healthPct;
        public float m_eitrPct;
        /// <summary>The joke effect as a number; 0 for none.</summary>
        public int m_jokeKind;
        /// <summary>Special wine trait id (see <see cref="WineTrait"/>).</summary>
        public int m_trait;
        /// <summary>The Loki roll happened when the effect was configured (<see cref="LokiRoll"/>).</summary>
        public bool m_loki;

        internal WineRecipe Recipe
        {
            get { return WineRecipe.ById(m_wineRecipe); }
        }

        internal WineTrait Trait
        {
            get { return (WineTrait)m_trait; }
        }

        /// <summary>Fills the effect from the drunk item: regen bonuses, joke mischief. No-op fields stay zero.</summary>
        public void Configure(WineData d, Sprite icon)
        {
            WineRecipe r = d.Recipe;
            m_wineRecipe = r.Id;
            m_wineStars = d.Stars;
            m_ttl = d.EffectSeconds;
            // Reset because the instance comes from a template; the full duration starts now.
            m_time = 0;
            m_name = r.NameToken + (d.Stars > 0 ? " " + WineText.Stars(d.Stars) : "");
            m_icon = icon;

            m_staminaPct = d.Percent(r.StaminaRegen);
            m_healthPct = d.Percent(r.HealthRegen);
            m_eitrPct = d.Percent(r.EitrRegen);
            // A percentage becomes a multiplier: for example, 25 gives 1.25.
            m_staminaRegenMultiplier = 1f + m_staminaPct / 100f;
            m_healthRegenMultiplier = 1f + m_healthPct / 100f;
            m_eitrRegenMultiplier = 1f + m_eitrPct / 100f;

            m_jokeKind = (int)r.Joke;
            m_tooltip = r.Kind == WineKind.Joke ? r.EffectToken : "";

            if (r.Kind == WineKind.Special)
            {
                WineTrait trait = r.Trait;
                if (trait == WineTrait.Loki)
                {
                    m_loki = true;
                    // The Freyja outcome is allowed in the roll only while the drinker is off its
                    // cooldown.
                    trait = LokiRoll.Roll(d.Stars, !FreyjaGuard.OnCooldown(m_character as Player, out _), out JokeEffect j);
                    if (j != JokeEffect.None)
                    {
                        WineRecipe jr = LokiRoll.JokeRecipe(j);
                        m_jokeKind = (int)j;
                        // A Loki joke uses the joke duration in place of the good-wine duration
                        // set above.
                        m_ttl = d.Params.JokeSeconds[Mathf.Clamp(d.Stars, 0, 3)];
                        m_tooltip = jr.EffectToken;
                        // The name shows which joke hit.
                        m_name += ": " + jr.NameToken;
                    }
                }
                m_trait = (int)trait;

                if (trait != WineTrait.None)
                {
                    // The trait name is appended only after a Loki roll, since a fixed special
                    // wine's recipe name already says it.
                    if (m_loki) m_name += ": " + WineTraits.NameToken(trait);
                    WineTraits.Apply(this, trait, d.Stars);
                }
            }

            // The managers are notified last so they see the fully configured fields.
            JokeFxState.OnWineStarted(m_character, this);
            WineTraits.OnStarted(m_character, this);
        }

        /// <summary>Kind line plus the regeneration rows - used by the HUD and the character screen tooltips.</summary>
        public override string GetTooltipString()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(m_tooltip))
            {
                // Tailwind Sail shows its own effect text in place of the recipe's.
                sb.Append(m_jokeKind == (int)JokeEffect.Fart ? TailwindSailText.EffectToken : m_tooltip).Append('\n');
            }
            WineText.AppendBonusLines(sb, m_staminaPct, m_healthPct, m_eitrPct);
            if (m_jokeKind == (int)JokeEffect.Fart)
            {
                TailwindSailText.AppendLines(sb, m_wineStars);
            }
            if (Trait != WineTrait.None)
            {
                WineTraits.AppendLines(sb, Trait, m_wineStars, false);
            }
            return sb.ToString();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // The owner keeps a running joke effect in step.
            if (m_jokeKind != (int)JokeEffect.None) JokeFxState.OwnerTick(m_character, this);
        }

        public override void Stop()
        {
            base.Stop();
            JokeFxState.OnWineStopped(m_character, this);
            WineTraits.OnStopped(m_character, this);
        }

        /// <summary>Seconds left of the effect.</summary>
        public float RemainingSeconds
        {
            // This can go below zero once time passes the duration.
            get { return m_ttl - m_time; }
        }
    }
}
