using System;
using System.Text;
using Jotunn.Managers;
using Winemaking.Features.Press;
using UnityEngine;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// A wine barrel holding one bottled wine to rest. The vessel is stored
    /// as item data in the barrel's zdo and aged by the time since it went
    /// in, capped at the T3 threshold; taking it out (or removing the
    /// barrel) writes the new levels onto the vessel.
    /// </summary>
    internal sealed class AgingBarrel : WineBarrel
    {
        // ---- persistence keys
        internal static readonly int KeyVersion =
            StringExtensionMethods.GetStableHashCode("winemaking_aging_ver");
        internal static readonly int KeyItem =
            StringExtensionMethods.GetStableHashCode("winemaking_aging_item");
        internal static readonly int KeySince =
            StringExtensionMethods.GetStableHashCode("winemaking_aging_since");
        public const int DataVersion = 1;

        private bool _hasItem;
        private WineData _wine;     // bookkeeping fields as of the last put
        private long _since;        // when that record was written (game ticks)
        private AgingVisual _visual;

        protected override void Awake()
        {
            base.Awake();
            _visual = new AgingVisual(transform);
            // A disabled component still sets the bung hidden so the model never shows an occupied
            // state without loaded data.
            if (!enabled)
            {
                _visual.Apply(false);
                return;
            }
            OnStateChanged();
        }

        // ------------------------------------------------------------ state

        protected override void OnStateChanged()
        {
            var zdo = _nview.GetZDO();
            byte[] blob = zdo.GetByteArray(KeyItem);
            // An empty byte array, as written by Clear, counts as no item, the same as a missing
            // key.
            _hasItem = blob != null && blob.Length > 0;
            _wine = null;
            if (_hasItem)
            {
                var item = LoadItem(blob);
                string reason;
                // An unreadable vessel leaves _hasItem true with _wine null, so the barrel stays
                // occupied and TryTake refuses with the bad-data message.
                if (item == null || !WineData.TryRead(item, out _wine, out reason))
                    WinemakingPlugin.Log.LogWarning(string.Format(
                        "aging barrel {0}: stored vessel is unreadable, kept as is", zdo.m_uid));
            }
            _since = zdo.GetLong(KeySince, 0);
        }

        public override bool IsEmpty => !_hasItem;

        /// <summary>The bookkeeping fields as of the last put. Never mutated:
        /// NowTicks is read fresh every call.</summary>
        public WineData Wine => _wine;

        /// <summary>Aged seconds as of right now, capped at the T3 threshold.</summary>
        public long AgedNow
        {
            get
            {
                if (_wine == null || _wine.Params == null) return 0;
                // With _since at 0 from a cleared or missing key, the gap is the whole clock
                // value, which the T3 cap then limits.
                double age = Math.Max(0, SecondsBetween(_since, NowTicks));
                // Elapsed time is floored to whole seconds and added to the stored age, then
                // capped at T3, so aging stops at the top threshold; a negative gap (clock behind
                // the put time) counts as zero.
                return Math.Min(_wine.Params.T3, _wine.Aged + (long)Math.Floor(age));
            }
        }

        public int StarsNow
        {
            get
            {
                if (_wine == null || _wine.Params == null) return 0;
                return _wine.Params.Level(AgedNow);
            }
        }

        /// <summary>Cellar seconds as of right now.</summary>
        public long CellarNow
        {
            get
            {
                if (_wine == null) return 0;
                double age = Math.Max(0, SecondsBetween(_since, NowTicks));
                // Cellar time is not capped: it starts from the larger of the stored cellar and
                // aged seconds and keeps growing while the vessel rests.
                return Math.Max(_wine.Cellar, _wine.Aged) + (long)Math.Floor(age);
            }
        }

        // ----------------------------------------------------- visual state

        private int _shownOccupied = -1;

        protected override void UpdateVisual()
        {
            // the bung plugs the barrel while its vessel rests
            int occupied = _hasItem ? 1 : 0;
            // The bung is toggled only when occupancy changes; -1 forces the first call to apply.
            if (occupied != _shownOccupied)
            {
                _shownOccupied = occupied;
                _visual.Apply(_hasItem);
            }
        }

        // ------------------------------------------------------ interaction

        public override string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            var loc = Localization.instance;
            var sb = new StringBuilder(loc.Localize(GetHoverName()));
            if (!_hasItem)
            {
                sb.Append('\n').Append(loc.Localize("$winemaking_wine_aging_empty"));
                sb.Append('\n')
                  .Append(loc.Localize("[<color=yellow><b>$KEY_Use</b></color>] $winemaking_wine_aging_put"));
                sb.Append('\n')
                  .Append(loc.Localize("[<color=yellow><b>1-8</b></color>] $winemaking_wine_aging_putitem"));
                return sb.ToString();
            }
            if (_wine != null)
            {
                // The hover works on a clone so the stored record stays as of the last put; only
                // the shown copy carries the live levels.
                var now = _wine.Clone();
                now.Aged = AgedNow;
                now.Cellar = CellarNow;
                now.Stars = StarsNow;
                sb.Append('\n').Append(loc.Localize(WineText.DisplayName(_wine)))
                  .Append(" · <color=#ffd24a>").Append(loc.Localize(WineText.LevelWords(now)))
                  .Append("</color>");
                // Below three stars the hint shows the time left to the next threshold, e.g.
                // Threshold(2)=3600 and Aged=1000 gives 2600 seconds.
                if (now.Stars < 3)
                    sb.Append('\n').Append(loc.Localize("$winemaking_wine_aging_next",
                        WineText.Stars(now.Stars + 1), WineText.GameTime(
                            _wine.EffectiveParams.Threshold(now.Stars + 1) - now.Aged)));
                else
                    sb.Append('\n').Append(loc.Localize("$winemaking_wine_aging_max"));
                WineText.AppendAgeLines(sb, now);
                sb.Append('\n').Append(loc.Localize("$winemaking_wine_tt_portions"))
                  .Append(": ").Append(_wine.Portions).Append('/').Append(_wine.Size);
            }
            sb.Append('\n').Append(loc.Localize("[<color=yellow><b>$KEY_Use</b></color>] $winemaking_wine_aging_take"));
            sb.Append('\n').Append(loc.Localize("<color=#ffa040>$winemaking_wine_noremove</color>"));
            return sb.ToString();
        }

        public override bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !CheckAccess(user)) return false;
            if (_hasItem)
                RunOwned(player => TryTake(player));
            else
                RunOwned(player => TryPut(player, null));
            return true;
        }

        /// <summary>The player's held item: a wine over an empty barrel puts
        /// it in to age. A must vessel is refused with a message; anything
        /// else passes through untouched.</summary>
        public override bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || _nview == null || !_nview.IsValid()) return false;
            // Must vessels are consumed here with a message, so they never fall through to other
            // handlers.
            if (VesselItem.Is(item))
            {
                user.Message(MessageHud.MessageType.Center, "$winemaking_wine_msg_mustfirst");
                return true;
            }
            if (!WineItems.Is(item)) return false;
            // Returning true after a failed ward check keeps the item from being used elsewhere;
            // the check flashes the ward itself.
            if (!PrivateArea.CheckAccess(transform.position, 0f, flash: true)) return true;
            RunOwned(player => TryPut(player, item));
            return true;
        }

        /// <summary>Puts a bottled wine in (result text
        /// only, the caller flashes it).</summary>
        internal BarrelResult TryPut(Player player, ItemDrop.ItemData item)
        {
            string refusal;
            if (!CanOperate(player, out refusal)) return BarrelResult.Fail(refusal);
            // State is reread from the zdo before checking, since another client may have filled
            // the barrel since the last change event.
            OnStateChanged();
            if (!IsEmpty) return BarrelResult.Fail("$winemaking_wine_msg_occupied");

            var inv = player.GetInventory();
            WineData wine = null;
            string firstRefusal = null;
            if (item == null)
            {
                // `put` does not say which vessel: the first readable wine
                // in the inventory goes in.
                foreach (var each in inv.GetAllItems())
                {
                    if (!WineItems.Is(each)) continue;
                    WineData candidate;
                    string reason = Refusal(each, out candidate);
                    // The first readable wine wins; if none is readable, the first refusal reason
                    // is reported instead of the generic no-wine message.
                    if (reason == null) { item = each; wine = candidate; break; }
                    firstRefusal = firstRefusal ?? reason;
                }
                if (item == null)
                    return BarrelResult.Fail(firstRefusal ?? "$winemaking_wine_msg_nowine");
            }
            else
            {
                if (!inv.ContainsItem(item))
                    return BarrelResult.Fail("$winemaking_wine_msg_nowine");
                string reason = Refusal(item, out wine);
                if (reason != null) return BarrelResult.Fail(reason);
            }

            // older records are rewritten in the current format
            if (wine.Params == null || wine.ReadVersion != WineData.FormatVersion)
                wine.WriteTo(item);

            byte[] blob = SaveItem(item);
            // The item is serialised before it leaves the inventory; if either step fails nothing
            // is written to the zdo.
            if (blob == null || !inv.RemoveItem(item))
                return BarrelResult.Fail("$winemaking_wine_msg_notready");

            var zdo = _nview.GetZDO();
            zdo.Set(KeyVersion, DataVersion);
            zdo.Set(KeyItem, blob);
            // The put time is the start of this resting period; AgedNow adds time since here onto
            // the stored Aged.
            zdo.Set(KeySince, NowTicks);
            OnStateChanged();

            WinemakingPlugin.Log.LogInfo(string.Format(
                "aging barrel {0}: vessel put by {1}: {2}",
                zdo.m_uid, player.GetPlayerName(), wine));
            return BarrelResult.Success(Localization.instance.Localize(
                "$winemaking_wine_msg_put", Localization.instance.Localize(WineText.DisplayName(wine))));
        }

        /// <summary>Why this vessel will not age here (its wine data is
        /// unreadable), or null.</summary>
        internal static string Refusal(ItemDrop.ItemData item, out WineData data)
        {
            string reason;
            if (!WineData.TryRead(item, out data, out reason))
            {
                WineUi.LogBadData(reason);
                return "$winemaking_wine_msg_baddata";
            }
            return null;
        }

        /// <summary>Takes the vessel back with its aged levels, empty
        /// barrel out (result text only, the caller flashes it).</summary>
        internal BarrelResult TryTake(Player player)
        {
            string refusal;
            if (!CanOperate(player, out refusal)) return BarrelResult.Fail(refusal);
            OnStateChanged();
            if (IsEmpty) return BarrelResult.Fail("$winemaking_wine_msg_empty");
            if (_wine == null) return BarrelResult.Fail("$winemaking_wine_msg_baddata");

            var inv = player.GetInventory();
            // A free slot is required up front because AddItem failing after TakeAged would leave
            // the stamped copy unused.
            if (!inv.HaveEmptySlot())
                return BarrelResult.Fail("$winemaking_wine_msg_invfull");

            var zdo = _nview.GetZDO();
            WineData aged;
            var item = TakeAged(zdo, out aged);
            if (item == null || !inv.AddItem(item))
                return BarrelResult.Fail("$winemaking_wine_msg_invfull");
            // The zdo is cleared only after the item is in the inventory, so a failed add leaves
            // the vessel resting.
            Clear(zdo);

            WinemakingPlugin.Log.LogInfo(string.Format(
                "aging barrel {0}: vessel taken by {1}: {2}",
                zdo.m_uid, player.GetPlayerName(), aged));
            return BarrelResult.Success(Localization.instance.Localize(
                "$winemaking_wine_msg_taken", Localization.instance.Localize(WineText.DisplayName(aged)),
                Localization.instance.Localize(WineText.LevelWords(aged))));
        }

        /// <summary>Reads the stored item and stamps it as of now; the item
        /// stays resting in the barrel's zdo. Null if unreadable.</summary>
        private ItemDrop.ItemData TakeAged(ZDO zdo, out WineData aged)
        {
            aged = null;
            var item = LoadItem(zdo.GetByteArray(KeyItem));
            if (item == null || _wine == null) return item;
            aged = _wine.Clone();
            aged.Aged = AgedNow;
            aged.Cellar = CellarNow;
            // Stars are recomputed from the capped age so the returned vessel matches its new
            // level.
            aged.Stars = aged.EffectiveParams.Level(aged.Aged);
            aged.WriteTo(item.m_customData);
            return item;
        }

        private void Clear(ZDO zdo)
        {
            zdo.Set(KeyItem, new byte[0]);
            zdo.Set(KeySince, 0L);
            OnStateChanged();
        }

        // ---------------------------------------------------------- removal

        protected override ItemDrop.ItemData TakeContentsForDrop()
        {
            var zdo = _nview.GetZDO();
            OnStateChanged();
            if (!_hasItem) return null;
            WineData aged;
            // Removal returns the aged vessel; an unreadable one comes back as stored, with no new
            // levels.
            var item = TakeAged(zdo, out aged);   // the aged levels, not the stored ones
            Clear(zdo);
            return item;
        }

        // ------------------------------------------------------------ debug

        internal string Describe()
        {
            if (!_hasItem) return "empty";
            return string.Format("aging {0} agedNow={1}s starsNow={2}", _wine, AgedNow, StarsNow);
        }
    }
}
