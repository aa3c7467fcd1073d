using UnityEngine;

namespace Winemaking.Features.Blindness
{
    /// <summary>Wine blindness: a status effect that darkens the screen except for a circle,
    /// for a number of seconds. Apply and Remove act directly on the owner's status effects;
    /// on other clients the effect is sent to the owner by hash.</summary>
    internal static class Blindness
    {
        /// <summary>Name of the status effect.</summary>
        public const string SEName = "Winemaking_SE_Blind";

        // --- Defaults and limits -----------------------------------------------------------

        internal const float DefaultSeconds = 60f;
        internal const float DefaultCircle = 0.3f;
        internal const float MaxSeconds = 120f;
        internal const float MinCircle = 0.05f;
        internal const float MaxCircle = 1f;

        /// <summary>The registered status effect.</summary>
        internal static StatusEffect Template;

        /// <summary>
        /// The hash is used when the effect is sent to a non-owner and when it is looked up or
        /// removed.
        /// </summary>
        internal static int Hash => SE_Blind.Hash;

        /// <summary>Blinds the player for 'seconds' seconds with a visible circle of 'circle'.</summary>
        public static void Apply(Player player, float seconds, float circle)
        {
            // Written as !(seconds > 0) so NaN is rejected as well as zero and negative values.
            if (player == null || !(seconds > 0f))
            {
                WinemakingPlugin.Log.LogWarning(
                    $"blindness: not applied (player {(player == null ? "null" : "ok")}, {seconds} s)");
                return;
            }
            seconds = ClampSeconds(seconds);
            circle = ClampCircle(circle);
            // the duration goes as item level in milliseconds, at least 1
            int durationMs = Mathf.Max(1, Mathf.RoundToInt(seconds * 1000f));
            var sem = player.GetSEMan();
            bool owner = player.IsOwner();
            if (owner && Template != null)
            {
                // The owner adds the effect from the template directly; every other case,
                // including a missing template, goes by hash.
                sem.AddStatusEffect(Template, true, durationMs, circle, -1);
            }
            else
            {
                sem.AddStatusEffect(Hash, true, durationMs, circle, -1);
            }
            WinemakingPlugin.Log.LogInfo(
                $"blindness: {player.GetPlayerName()} blinded for {seconds:0.#} s, circle {circle * 100:0.#}%"
                + (owner ? "" : " (sent to the owner)"));
        }
        public static void Remove(Player player)
        {
            if (player == null) return;
            var sem = player.GetSEMan();
            if (player.IsOwner())
            {
                sem.RemoveStatusEffect(Hash, true);
            }
            else
            {
                // An item level of -1 makes SE_Blind.SetLevel cancel the effect on the owner's
                // side.
                sem.AddStatusEffect(Hash, true, -1, 0f, -1);
            }
        }

        /// <summary>The active blindness of the player, or null if none.</summary>
        internal static SE_Blind Active(Player player)
        {
            if (player == null || player.IsDead()) return null;
            var blind = player.GetSEMan().GetStatusEffect(Hash) as SE_Blind;
            // A cancelled or expired effect counts as no blindness.
            if (blind == null || !blind.IsActive) return null;
            return blind;
        }
        /// <summary>
        /// The bonus is a percentage of the short side, e.g. circle 0.3 with bonus 10 gives 0.3 +
        /// 0.1 = 0.4; a negative bonus is ignored and the result stays within 0.05..1.
        /// </summary>
        internal static float EffectiveCircle(float circle)
        {
            float bonus = BlindnessConfig.CircleBonus?.Value ?? 0f;
            return Mathf.Clamp(circle + Mathf.Max(0f, bonus) / 100f, MinCircle, MaxCircle);
        }
        /// <summary>
        /// The lower bound of 0.1 s keeps the duration positive.
        /// </summary>
        internal static float ClampSeconds(float seconds) => Mathf.Clamp(seconds, 0.1f, MaxSeconds);
        internal static float ClampCircle(float circle) => Mathf.Clamp(circle, MinCircle, MaxCircle);
    }
}
