/*
 * Special-wine rules that run on the player. FreyjaGuard turns a lethal blow into a save at 1 HP.
 * TrySave decides on the save and records it. The next Tick then strips the wine, burning and
 * poison statuses and shows a cooldown status. The cooldown end time is kept in the player's
 * custom data, where OnCooldown, ShowSpent and OnSpawned read it back. Lifesteal puts a heal share
 * in the player's own ZDO, and PercentOf reads it back through any attacker. LokiRoll picks, for
 * each sip, between a joke effect and a random special-wine trait, honouring one-shot forced
 * results and counting outcomes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.JokeWines;

namespace Winemaking.Features.SpecialWines
{
    /// <summary>Слёзы Фрейи: смертельный удар оставляет 1 ОЗ — один раз; потом 20 мин не спасают.</summary>
    internal static class FreyjaGuard
    {
        public static readonly int SpentHash = SpentName.GetStableHashCode();
        public const string DataKey = "winemaking.freyja";
        public const string SpentName = "Winemaking_SE_FreyjaSpent";
        /// <summary>
        /// 1200 seconds, the 20 minutes quoted in the trait text.
        /// </summary>
        public const float CooldownSeconds = 1200f;
        /// <summary>
        /// For one second after a save, TrySave keeps answering true, so further lethal hits in
        /// that moment are absorbed too.
        /// </summary>
        private const float Grace = 1f;
        private static float _graceUntil = -1f;
        private static bool _pending;
        internal static int Saves;

        /// <summary>
        /// World time from ZNet, or 0 before it exists; the cooldown end is stored against this
        /// clock, not Time.time.
        /// </summary>
        private static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; } }

        public static bool OnCooldown(Player player, out double left)
        {
            left = 0;
            string raw;
            double readyAt;
            if (player == null || !player.m_customData.TryGetValue(DataKey, out raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out readyAt)) { return false; }
            // Example: a save at world time 5000 stores 6200; at 5600 left is 600 and the answer
            // is true.
            left = readyAt - Now;
            // A value more than 1201 s ahead cannot come from one save, which stores exactly 1200
            // s ahead, so it is ignored.
            if (left <= 0 || left > CooldownSeconds + 1) { left = 0; return false; }
            return true;
        }

        public static bool TrySave(Player player)
        {
            if (_pending || Time.time < _graceUntil) { return true; }
            int stars;
            double blank;
            // Only an active Freyja trait on the local player grants a save, and an unexpired
            // cooldown refuses it.
            if (!WineTraits.LocalHas(WineTrait.Freyja, out stars) || OnCooldown(player, out blank)) { return false; }
            _pending = true;
            _graceUntil = Time.time + Grace;
            Saves++;
            // Round-trip format and invariant culture let OnCooldown parse the same double back on
            // any locale.
            player.m_customData[DataKey] = (Now + CooldownSeconds).ToString("R", CultureInfo.InvariantCulture);
            WinemakingPlugin.Log.LogInfo("wine: Freyja's Tears saved " + player.GetPlayerName() + " from death (health left 1)");
            return true;
        }

        /// <summary>После спасения снимает опьянение, горение и яд — чтобы они не добили; показывает статус перезарядки.</summary>
        public static void Tick(Player player)
        {
            if (_pending)
            {
                // Clearing the flag first makes this cleanup run once per save and ends TrySave's
                // pending answer.
                _pending = false;
                SEMan se = player.GetSEMan();
                se.RemoveStatusEffect(SE_Wine.Hash, true);
                se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                se.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
                ShowSpent(player);
                player.Message(MessageHud.MessageType.Center, "$winemaking_wine_msg_freyja_saved", 0, null);
            }
        }

        public static void OnSpawned(Player player) { _pending = false; _graceUntil = -1; ShowSpent(player); }

        /// <summary>Статус-напоминание: пока идёт перезарядка, Фрейя не спасает.</summary>
        public static void ShowSpent(Player player)
        {
            double left;
            if (!OnCooldown(player, out left) || ObjectDB.instance == null) { return; }
            StatusEffect prototype = ObjectDB.instance.GetStatusEffect(SpentHash);
            if (prototype == null) { return; }
            StatusEffect spent = player.GetSEMan().GetStatusEffect(SpentHash) ?? player.GetSEMan().AddStatusEffect(prototype, false, 0, 0f);
            if (spent != null)
            {
                // The registered TTL is the full 1200 s; setting the remaining time and resetting
                // the timer make the status end with the real cooldown.
                spent.m_ttl = (float)left;
                spent.ResetTime();
                if (spent.m_icon == null) { spent.m_icon = WineItems.Icon(WineColor.Index(FreyjaCounts())); }
            }
        }

        /// <summary>Пропорции рецепта Фрейи, приведённые к 12 ячейкам, — для цвета иконки.</summary>
        private static int[] FreyjaCounts()
        {
            int[] ratio = WineTraits.RecipeOf(WineTrait.Freyja).Ratio;
            int total = 0;
            foreach (int slotCount in ratio) { total += slotCount; }
            var counted = new int[ratio.Length];
            // Integer division floors each share: {2,1,1} gives {6,3,3}, but {2,3} gives {4,7},
            // which sums to 11.
            for (int slot = 0; slot < ratio.Length; slot++) { counted[slot] = total > 0 ? ratio[slot] * 12 / total : 0; }
            return counted;
        }

        internal static void Reset(Player player)
        {
            _pending = false;
            _graceUntil = -1;
            // With the stored end time gone, Freyja can save again at once; Saves is not reset.
            if (player != null) { player.m_customData.Remove(DataKey); }
            if (player != null) { player.GetSEMan().RemoveStatusEffect(SpentHash, true); }
        }
    }

    /// <summary>Кровь и пепел: удары по существам лечат долю урона; доля публикуется в ZDO игрока.</summary>
    internal static class Lifesteal
    {
        public static readonly int Key = "winemaking_wine_lifesteal".GetStableHashCode();

        public static void Publish(Character c, float percent)
        {
            ZDO zdo = JokeFxState.OwnZdo(c);
            // Writes only when the value differs, so repeated calls with the same percent leave
            // the ZDO alone.
            if (zdo != null && !Mathf.Approximately(zdo.GetFloat(Key, 0), percent)) { zdo.Set(Key, percent); }
        }

        public static float PercentOf(Player attacker)
        {
            ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
            // Read from the attacker's ZDO, so any peer sees another player's share; no valid view
            // gives 0.
            return view != null && view.IsValid() ? view.GetZDO().GetFloat(Key, 0f) : 0f;
        }
    }

    /// <summary>Бросок Дара Локи: с шансом по звёздам — шутка вместо трейта, иначе — трейт случайного особого вина.</summary>
    internal static class LokiRoll
    {
        public const int TraitCount = 10;
        /// <summary>
        /// One-shot overrides: the next Roll consumes both, whatever its arguments.
        /// </summary>
        internal static WineTrait? ForceTrait;
        internal static JokeEffect? ForceJoke;

        public static WineTrait Roll(int stars, out JokeEffect joke) { return Roll(stars, true, out joke); }

        /// <summary>
        /// freyja:false — трейт Слёз Фрейи случайно не выпадает.
        /// </summary>
        public static WineTrait Roll(int stars, bool freyja, out JokeEffect joke)
        {
            Rolls++;
            joke = JokeEffect.None;
            if (ForceJoke.HasValue || ForceTrait.HasValue)  // принудительный бросок (отладка)
            {
                joke = ForceJoke ?? JokeEffect.None;
                // A forced joke other than None wins and yields no trait; otherwise the forced
                // trait is returned, or Tyrkir if only None was forced.
                WineTrait wanted = joke == JokeEffect.None ? (ForceTrait ?? WineTrait.Tyrkir) : WineTrait.None;
                ForceJoke = null;
                ForceTrait = null;
                if (joke != JokeEffect.None) { Jokes++; }
                return wanted;
            }
            // With a joke percent of 25, a Random.value below 0.25 gives a joke.
            if (UnityEngine.Random.value * 100f < WineTraits.LokiJokePercent[WineTraits.Level(stars)])
            {
                Jokes++;
                // Integer Random.Range excludes its maximum, so this picks 1, 2 or 3.
                joke = (JokeEffect)UnityEngine.Random.Range(1, 4);
                return WineTrait.None;
            }
            if (freyja)
            {
                return (WineTrait)UnityEngine.Random.Range(1, TraitCount + 1);   // 1..10
            }
            WineTrait rolled = (WineTrait)UnityEngine.Random.Range(1, TraitCount);   // 1..9: слот Freyja не сыплется случайно
            return rolled < WineTrait.Freyja ? rolled : (WineTrait)((int)rolled + 1);   // начиная с Freyja — сдвиг на один
        }

        public static WineRecipe JokeRecipe(JokeEffect joke)
        {
            foreach (WineRecipe r in WineRecipe.All)
            {
                if (r.Kind == WineKind.Joke && r.Joke == joke) { return r; }
            }
            return null;
        }

        internal static int Rolls;
        internal static int Jokes;
    }
}
