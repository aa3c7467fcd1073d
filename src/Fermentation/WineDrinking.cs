/*
 * Drinks one portion of a wine item. The item's data is read and validated, then the world level
 * and the drink conditions are checked, and any wine status already on the player is cleared. Next
 * it applies either the spoiled statuses or a freshly added SE_Wine configured from that data. On
 * success it writes the sip colour to the player's ZDO if this client owns it, takes one portion
 * off the item, records the mix in the journal and shows messages. A failed check returns false
 * before the player or item is touched; a failure while applying the effect returns false after
 * the old effects are gone, with the item unchanged.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Winemaking.Features.SpecialWines;
using Winemaking.Features.Spoilage;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// Drinking a portion: reads the item's composition, applies a replacement (non-stacking)
    /// regeneration effect, journals the mix, and decreases the portion counter - the item
    /// disappears at zero. Spoiled wine applies the SpoiledWine statuses instead and goes
    /// through the same portion accounting.
    /// </summary>
    internal static class WineDrinking
    {
        /// <summary>
        /// Filled lazily by Template; while ObjectDB has no instance it stays null, so the lookup
        /// is tried again on each access.
        /// </summary>
        private static StatusEffect _template;

        /// <summary>How many drinks succeeded this session - diagnostics only.</summary>
        internal static int Drinks;
        /// <summary>
        /// Outcome text of the latest Drink call, overwritten on every return path.
        /// </summary>
        internal static string LastResult = "";

        public static StatusEffect Template
        {
            get
            {
                if (_template == null && ObjectDB.instance != null)
                {
                    _template = ObjectDB.instance.GetStatusEffect(SE_Wine.Hash);
                }
                return _template;
            }
        }

        public static SE_Wine Active(Player player)
        {
            // One live instance at a time.
            if (player == null) return null;
            // Null when the player has no effect with this hash or it is not an SE_Wine.
            return player.GetSEMan().GetStatusEffect(SE_Wine.Hash) as SE_Wine;
        }

        /// <summary>The drink checks: every spoiled wine's check for an unknown wine, the recipe's own checks for a known one.</summary>
        public static bool CanDrink(Player player, WineData d, bool known, out string message)
        {
            message = null;
            // An unknown wine must pass every spoiled wine's check at the item's stars, even if it
            // is really a good wine; the first refusal gives the generic message and drops that
            // wine's own reason.
            if (!known)
            {
                // An unknown wine may turn out to be any of the spoiled wines.
                foreach (string id in SpoiledWine.Ids)
                {
                    if (!SpoiledWine.CanDrink(player, id, d.Stars, out string _))
                    {
                        message = "$msg_cantconsume";
                        return false;
                    }
                }
                return true;
            }

            // A known spoiled wine shows its own reason when it gives one.
            if (d.IsSpoiled && !SpoiledWine.CanDrink(player, d.Recipe.Id, d.Stars, out string reason))
            {
                message = string.IsNullOrEmpty(reason) ? "$msg_cantconsume" : reason;
                return false;
            }
            // Freyja wines are refused while the cooldown runs, with the time left formatted into
            // the message.
            if (d.Recipe.Trait == WineTrait.Freyja && FreyjaGuard.OnCooldown(player, out double cooldownLeft))
            {
                message = Localization.instance.Localize("$winemaking_wine_freyja_wait",
                    StatusEffect.GetTimeString((float)cooldownLeft));
                return false;
            }
            return true;
        }

        /// <summary>Drinks one wine of the given inventory (player inventory, or a container's in the preview path). True only when the item actually left the inventory.</summary>
        public static bool Drink(Player player, Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel)
        {
            // A null inventory means the player's own.
            if (inventory == null) inventory = player.GetInventory();
            if (!WineData.TryRead(item, out WineData d, out string error))
            {
                WinemakingPlugin.Log.LogWarning("wine: can't drink, unreadable wine data (" + error + "); the vessel is kept unchanged");
                player.Message(MessageHud.MessageType.Center, "$winemaking_wine_msg_baddata");
                LastResult = "bad data: " + error;
                return false;
            }
            // Applies only when the caller asks and the world level is above zero; an item from a
            // lower level is refused.
            if (checkWorldLevel && Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_ng_item_too_low");
                LastResult = "world level";
                return false;
            }

            // Taken before Learn, so a mix drunk for the first time reads known=false here and
            // discovered=true later.
            bool known = WineJournal.IsKnown(player, d);
            if (!CanDrink(player, d, known, out string message))
            {
                player.Message(MessageHud.MessageType.Center, message);
                LastResult = "can't drink now: " + message;
                return false;
            }

            SEMan seMan = player.GetSEMan();
            SE_Wine eff = null;

            // Non-stacking replacement: remove all winemaking wine effects first.
            seMan.RemoveStatusEffect(SE_Wine.Hash, true);
            // Both the SE_Wine and the spoiled statuses are removed, so a good wine replaces a
            // spoiled one and the reverse.
            SpoiledWine.RemoveWineStatuses(player);

            if (d.IsSpoiled)
            {
                if (!SpoiledWine.Apply(player, d.Recipe.Id, d.Stars))
                {
                    LastResult = "spoiled effect not applied";
                    return false;
                }
            }
            else
            {
                StatusEffect template = Template;
                if (template == null)
                {
                    WinemakingPlugin.Log.LogError("wine: status effect template not registered");
                    LastResult = "no template";
                    return false;
                }
                // If the added effect is not an SE_Wine, the drink ends here.
                eff = seMan.AddStatusEffect(template, false, 0, 0f, -1) as SE_Wine;
                if (eff == null)
                {
                    LastResult = "effect not added";
                    return false;
                }
                // Configure reads m_character, so it runs on the added instance rather than on the
                // template.
                eff.Configure(d, WineItems.Icon(WineColor.Index(d.Counts)));
            }

            // The colour rides the player as a ZDO value, written by the owning client
            // (see WineGlass).
            ZNetView playerNet = player.GetComponent<ZNetView>();
            // Only the owning client writes the ZDO.
            if (playerNet != null && playerNet.IsValid() && playerNet.IsOwner())
            {
                playerNet.GetZDO().Set(WineGlass.KeySipColor, WineColor.Index(d.Counts));
            }

            // Decrease the counter; the item vanishes at zero.
            int left = d.Portions - 1;
            // Example: 1 portion gives left 0 and the item is removed; 3 portions gives left 2 and
            // the data is rewritten, which also resets the item's colour variant and format
            // version.
            if (left <= 0)
            {
                inventory.RemoveItem(item);
            }
            else
            {
                d.Portions = left;
                d.WriteTo(item);
                // Inventory listeners are told about the rewrite that WriteTo made to the item in
                // place.
                InventoryChanged(inventory);
            }

            bool discovered = WineJournal.Learn(player, d);
            Drinks++;
            LastResult = string.Format(CultureInfo.InvariantCulture,
                "drank {0} stars={1}, left {2}/{3}, known before {4}, discovered {5}",
                d.Recipe.Id, d.Stars, left, d.Size, known, discovered)
                + (eff != null && eff.Trait != WineTrait.None ? $", trait {eff.Trait}" : "")
                + (eff != null && eff.m_loki && eff.m_jokeKind != (int)JokeEffect.None ? $", joke {(JokeEffect)eff.m_jokeKind}" : "");

            WinemakingPlugin.Log.LogInfo(
                $"wine: {player.GetPlayerName()} drank one portion of {d.Recipe.Id} (stars {d.Stars}), {left}/{d.Size} left, batch {d.Batch:X}"
                + (discovered ? ", discovered mix " + WineJournal.MixKey(d.Counts, d.Adds) : "")
                + (eff != null && eff.Trait != WineTrait.None ? $", trait {eff.Trait}{(eff.m_loki ? " (Loki)" : "")}" : "")
                + (eff != null && eff.m_loki && eff.m_jokeKind != (int)JokeEffect.None ? $", Loki joke {(JokeEffect)eff.m_jokeKind}" : ""));

            string wineName = Localization.instance.Localize(d.Recipe.NameToken);
            if (discovered)
            {
                // Anything that is not spoiled, joke or special gets the good-wine text.
                string tasteKey = d.Recipe.Kind == WineKind.Spoiled ? "$winemaking_wine_msg_taste_bad"
                    : d.Recipe.Kind == WineKind.Joke ? "$winemaking_wine_msg_taste_joke"
                    : d.Recipe.Kind == WineKind.Special ? "$winemaking_wine_msg_taste_special"
                    : "$winemaking_wine_msg_taste_good";
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(tasteKey) + "\n" +
                    Localization.instance.Localize("$winemaking_wine_msg_discovered", wineName));
            }
            // The count shown is taken after the decrement, so it reads 0 when the last portion
            // was drunk.
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$winemaking_wine_msg_drank", wineName, left.ToString(), d.Size.ToString()));
            return true;
        }

        /// <summary>
        /// Looked up once by reflection; when it is not found, InventoryChanged does nothing.
        /// </summary>
        private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed");

        public static void InventoryChanged(Inventory inv)
        {
            if (inv == null || ChangedMethod == null) return;
            ParameterInfo[] pars = ChangedMethod.GetParameters();
            object[] args = new object[pars.Length];
            for (int i = 0; i < pars.Length; i++)
            {
                // Each parameter gets its declared default, a default value-type instance or null,
                // so the call works whatever Changed's parameter list is.
                args[i] = pars[i].HasDefaultValue ? pars[i].DefaultValue
                    : (pars[i].ParameterType.IsValueType ? Activator.CreateInstance(pars[i].ParameterType) : null);
            }
            ChangedMethod.Invoke(inv, args);
        }

        /// <summary>
        /// One decimal at most, with a period and no trailing zero: 12.5 gives "12.5", 3 gives "3".
        /// </summary>
        public static string F1(float v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
