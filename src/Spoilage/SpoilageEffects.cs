using System.Collections;
using UnityEngine;
using Winemaking.Features.Blindness;

namespace Winemaking.Features.Spoilage
{
    /// <summary>The numbers of one spoiled wine's aftermath at its stars (SpoilageTable.For).</summary>
    internal sealed class SpoiledEffect
    {
        public string Id;
        public int Stars;
        public bool Puke;
        /// <summary>Poison damage before resistance.</summary>
        public float Poison;
        public float CarryWeight, CarrySeconds;
        public float BlindSeconds, BlindCircle;
        /// <summary>A fraction of movement speed, negative for slower.</summary>
        public float Speed, SpeedSeconds;
        /// <summary>A positive fraction by which stamina regenerates slower.</summary>
        public float StaminaRegen, StaminaSeconds;
        /// <summary>The weakness after vomiting: a fraction of stamina regeneration lost.</summary>
        public float Malaise, MalaiseSeconds;
    }

    /// <summary>
    /// What a spoiled wine does to the drinker: vomiting through the game's Pukeberries status,
    /// poison through the game's poison path (so resistance applies), and status effects for the
    /// carry weight, speed, stamina regeneration and the weakness after vomiting; blindness
    /// through <see cref="Blindness.Blindness.Apply"/>.
    /// </summary>
    internal static class SpoilageEffects
    {
        public const string HeavyName = "Winemaking_SE_SpoiledHeavy";
        public const string SlowName = "Winemaking_SE_SpoiledSlow";
        public const string SluggishName = "Winemaking_SE_SpoiledSluggish";
        public const string MalaiseName = "Winemaking_SE_SpoiledMalaise";

        private static readonly string[] StatusNames = { HeavyName, SlowName, SluggishName, MalaiseName };

        /// <summary>Sick while the vomiting lasts.</summary>
        public static bool IsSick(Player player)
        {
            StatusEffect puke = SpoiledWine.PukeEffect;
            return player != null && puke != null && player.GetSEMan().HaveStatusEffect(puke.NameHash());
        }

        /// <summary>Applies a spoiled wine's aftermath; false for an unknown id or no drinker.</summary>
        public static bool Apply(Player player, string id, int stars)
        {
            SpoiledEffect effect = SpoilageTable.For(id, stars);
            if (player == null || effect == null) return false;
            SEMan sem = player.GetSEMan();
            if (effect.Puke)
            {
                StatusEffect puke = SpoiledWine.PukeEffect;
                if (puke != null) sem.AddStatusEffect(puke, true);
                if (effect.Malaise > 0f)
                {
                    player.StartCoroutine(AfterVomiting(player, puke != null ? puke.m_ttl : 15f,
                        Stats(MalaiseName, "$winemaking_spoilage_se_malaise", effect.MalaiseSeconds, se => se.m_staminaRegenMultiplier = 1f - effect.Malaise)));
                }
            }
            if (effect.Poison > 0f)
            {
                var hit = new HitData { m_point = player.GetCenterPoint() };
                hit.m_damage.m_poison = PoisonInput(effect.Poison);
                player.Damage(hit);
            }
            if (effect.CarryWeight != 0f)
            {
                sem.AddStatusEffect(Stats(HeavyName, "$winemaking_spoilage_se_heavy", effect.CarrySeconds, se => se.m_addMaxCarryWeight = effect.CarryWeight), true);
            }
            if (effect.BlindSeconds > 0f)
            {
                Blindness.Blindness.Apply(player, effect.BlindSeconds, effect.BlindCircle);
            }
            if (effect.Speed != 0f)
            {
                sem.AddStatusEffect(Stats(SlowName, "$winemaking_spoilage_se_slow", effect.SpeedSeconds, se => se.m_speedModifier = effect.Speed), true);
            }
            if (effect.StaminaRegen > 0f)
            {
                sem.AddStatusEffect(Stats(SluggishName, "$winemaking_spoilage_se_sluggish", effect.StaminaSeconds, se => se.m_staminaRegenMultiplier = 1f - effect.StaminaRegen), true);
            }
            WinemakingPlugin.Log.LogInfo($"spoiled wine {id} ({effect.Stars}*) on {player.GetPlayerName()}");
            return true;
        }

        /// <summary>Removes the statuses a previous spoiled wine left, before a new wine.</summary>
        public static void RemoveWineStatuses(Player player)
        {
            if (player == null) return;
            foreach (string name in StatusNames) player.GetSEMan().RemoveStatusEffect(name.GetStableHashCode(), true);
            Blindness.Blindness.Remove(player);
        }

        /// <summary>The poison damage a hit carries for a table value.</summary>
        public static float PoisonInput(float poison) => Mathf.Max(0f, poison);

        /// <summary>
        /// What the game's poison makes of that damage on a player, before resistance: the whole
        /// damage over its duration, in ticks of the poison's interval.
        /// </summary>
        public static void PoisonForecast(float input, out float duration, out float damage, out int ticks)
        {
            SE_Poison poison = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison : null;
            if (poison == null) poison = ScriptableObject.CreateInstance<SE_Poison>();
            duration = poison.m_baseTTL + Mathf.Pow(input * poison.m_TTLPerDamagePlayer, poison.m_TTLPower);
            ticks = Mathf.Max(1, (int)(duration / poison.m_damageInterval));
            damage = input;
        }

        private static SE_Stats Stats(string name, string token, float seconds, System.Action<SE_Stats> set)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = token;
            se.m_ttl = seconds;
            set(se);
            return se;
        }

        private static IEnumerator AfterVomiting(Player player, float delay, SE_Stats malaise)
        {
            yield return new WaitForSeconds(delay);
            if (player != null && !player.IsDead()) player.GetSEMan().AddStatusEffect(malaise, true);
        }
    }
}
