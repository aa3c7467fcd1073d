using HarmonyLib;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.SpecialWines
{
    /// <summary>What the special wines do, patched into the base game.</summary>
    [HarmonyPatch]
    internal static class TraitPatches
    {
        // Counters and last values the traits leave behind.
        internal static int WetBlocked;
        internal static float LastLifesteal;

        // ---- Dry Spell -- kind against the game's own wet status -----------------------

        /// <summary>Refuses the wet status on the local player while Dry Spell is worn, whatever
        /// the reason the game has for wetting the character.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
            new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        static bool AddStatusEffect(SEMan __instance, int nameHash, ref StatusEffect __result,
            Character ___m_character)
        {
            // Any other status, a missing character, a remote character or no Dry Spell lets the
            // game add the effect as usual.
            if (nameHash != SEMan.s_statusEffectWet || !___m_character || ___m_character != Player.m_localPlayer
                || !WineTraits.LocalHas(WineTrait.DrySpell, out int _))
                return true;

            // Returning false skips the game's method, so the caller sees a null effect instead of
            // a wet one.
            WetBlocked++;
            __result = null;
            return false;
        }

        /// <summary>
        /// The timer is private, so it is reached by reference; the prefix writes into the player's
        /// own field.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, float> FoodUpdateTimer =
            AccessTools.FieldRefAccess<Player, float>("m_foodUpdateTimer");

        // ---- Odin's Wisdom: the wearer's food runs out slower --------------------------

        /// <summary>Runs before <see cref="Player.UpdateFood"/> and takes an extra share off its
        /// timer for the delta it is about to see. Only in the normal path: forced calls are left
        /// alone. On the local player only, like every other trait.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        static void UpdateFood(Player __instance, float dt, bool forceUpdate)
        {
            if (forceUpdate || __instance != Player.m_localPlayer
                || !WineTraits.LocalHas(WineTrait.Odin, out int stars))
                return;

            // Taking dt times the food rate times the percent off the timer before the game adds
            // dt holds it back by that share; at 1 star and rate 1, a 0.1s frame loses 0.018s, 18%
            // of the tick.
            ref float timer = ref FoodUpdateTimer(__instance);
            timer -= dt * Game.m_foodRate * WineTraits.FoodSlowPercent[stars] / 100f;
        }

        // ---- Skinfaxi: a much larger palette to explore --------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        static void ExploreStart(Minimap __instance, Player player, out float __state)
        {
            // The original radius is saved first so the finalizer can restore it even when the
            // wine is not worn.
            __state = __instance.m_exploreRadius;
            if (player == Player.m_localPlayer && WineTraits.LocalHas(WineTrait.Skinfaxi, out int stars))
                __instance.m_exploreRadius = __state * WineTraits.ExploreMultiplier[stars];
        }

        /// <summary>Back as it was, whatever happens inside.</summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        static void ExploreDone(Minimap __instance, float __state) => __instance.m_exploreRadius = __state;

        // ---- Hearth: comfort ------------------------------------------------------------

        /// <summary>Added on only while there is comfort at all.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetComfortLevel))]
        static void GetComfortLevel(Player __instance, ref int __result)
        {
            // Zero comfort stays zero, so the bonus never creates comfort where there is none.
            if (__instance == Player.m_localPlayer && __result > 0
                && WineTraits.LocalHas(WineTrait.Hearth, out int stars))
                __result += WineTraits.ComfortBonus[stars];
        }

        // ---- Blood Ash and Freyja share the point where a hit lands as damage ------------

        /// <summary>Blood Ash: while the owner of a non-player, untamed target handles a hit from a
        /// player with lifesteal, the damage the target takes is counted, and a share of it is
        /// healed back to the attacker once the hit is done.</summary>
        static Character s_stealTarget;
        /// <summary>
        /// These statics hold one hit at a time; the prefix on RPC_Damage sets them and the
        /// finalizer clears them, so nested hits on another target are not counted.
        /// </summary>
        static Player s_stealAttacker;
        static float s_stealPercent;
        static float s_stealTotal;
        static float s_stealHealth;

        /// <summary>
        /// Only the owner of the target's view runs this, so the heal is applied once, not once per
        /// client.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static void RpcDamageStart(Character __instance, HitData hit, ZNetView ___m_nview)
        {
            // Cleared first, so a hit that is refused below leaves no target from an earlier hit.
            s_stealTarget = null;
            if (hit == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()
                || __instance is Player || __instance.IsTamed()
                || !(hit.GetAttacker() is Player attacker))
                return;

            // A percent of zero or less means the attacker has no lifesteal published, and nothing
            // is tracked.
            float percent = Lifesteal.PercentOf(attacker);
            if (percent <= 0f)
                return;

            s_stealTarget = __instance;
            s_stealAttacker = attacker;
            s_stealPercent = percent;
            s_stealTotal = 0f;
        }

        /// <summary>
        /// A finalizer runs even when RPC_Damage throws, so the tracked target is always released.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static void RpcDamageDone(Character __instance)
        {
            // Only the hit that set the target pays out; any other character passing through is
            // ignored.
            if (!s_stealTarget || s_stealTarget != __instance)
                return;

            Player attacker = s_stealAttacker;
            float taken = s_stealTotal;
            // State is cleared before healing, so a heal that leads back into damage code starts
            // from nothing.
            s_stealTarget = null;
            s_stealAttacker = null;
            if (taken <= 0f || !attacker)
                return;

            // Healing is a share of what was counted; 200 damage at 3.5% heals 7.
            float heal = taken * s_stealPercent / 100f;
            LastLifesteal = heal;
            attacker.Heal(heal);
        }

        /// <summary>Counts the hit's damage when it lowered the target's health.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static void ApplyDamageStart(Character __instance)
        {
            // Health is read before the damage so the postfix can tell whether the hit actually
            // lowered it.
            if (s_stealTarget && __instance == s_stealTarget)
                s_stealHealth = __instance.GetHealth();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static void ApplyDamageDone(Character __instance, HitData hit)
        {
            // A hit that was blocked or left health unchanged adds nothing to the total.
            if (!s_stealTarget || __instance != s_stealTarget || hit == null
                || __instance.GetHealth() >= s_stealHealth)
                return;

            var d = hit.m_damage;
            // The hit's full damage is counted, not just the health actually lost, so overkill is
            // included.
            s_stealTotal += d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire
                + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        // ---- Blood Ash also counts damage over time added during the hit ------------

        /// <summary>Fire, poison and spirit damage added to the target during the same hit
        /// count too.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.AddFireDamage))]
        static void AddFire(Character __instance, float damage) => AddDot(__instance, damage);

        /// <summary>Fire, poison and spirit damage added to the target during the same hit
        /// count too.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.AddPoisonDamage))]
        static void AddPoison(Character __instance, float damage) => AddDot(__instance, damage);

        /// <summary>Fire, poison and spirit damage added to the target during the same hit
        /// count too.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.AddSpiritDamage))]
        static void AddSpirit(Character __instance, float damage) => AddDot(__instance, damage);

        static void AddDot(Character c, float damage)
        {
            // Only damage over time added to the tracked target during the hit counts, and only
            // when positive.
            if (s_stealTarget && c == s_stealTarget && damage > 0f)
                s_stealTotal += damage;
        }

        // ---- Freyja: one guarded escape per 20 minutes ----------------------------

        /// <summary>A lethal health value set on the living local player is turned into 1 health
        /// when Freyja's guard saves the player.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
        static void SetHealth(Character __instance, ref float health)
        {
            // Only a lethal value on the living local player is caught; healing, remote players
            // and the already dead pass through.
            if (health > 0f || !(__instance is Player player) || player != Player.m_localPlayer
                || player.IsDead() || player.GetHealth() <= 0f)
                return;

            // TrySave decides whether the guard is ready; when it is, the lethal value becomes 1
            // health.
            if (FreyjaGuard.TrySave(player))
                health = 1f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        static void PlayerUpdate(Player __instance)
        {
            // The guard's cooldown is ticked once per local player frame.
            if (__instance == Player.m_localPlayer)
                FreyjaGuard.Tick(__instance);
        }

        // ---- On spawn ------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static void OnSpawned(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // On spawn the guard state is reset and the lifesteal share set to zero, so a
                // share from the last life does not carry over.
                FreyjaGuard.OnSpawned(__instance);
                Lifesteal.Publish(__instance, 0f);
            }
        }
    }
}
