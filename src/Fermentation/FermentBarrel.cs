/*
 * Keeps one loaded vessel of must per barrel in the barrel's zdo: the saved item, the tick it went
 * in, and a fermentation length in seconds fixed at loading. OnStateChanged rebuilds the cached
 * fields from the zdo. Loading, taking and dropping call it again first, so they act on the latest
 * stored state rather than on the last cached copy. Phase comes from those fields and the current
 * time. It drives the hover text, the fermenter particles and whether TryTake hands out wine.
 * Loading and taking both write the zdo and then re-read it, and a removed barrel drops either the
 * finished wine or the stored vessel.
 */
using System;
using System.Text;
using UnityEngine;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// The fermentation barrel: holds one vessel of raw must, stored as item data in the
    /// barrel's zdo, for the fermentation time fixed when it was loaded; taking it out once the
    /// time is up gives the wine made from that must.
    /// </summary>
    internal sealed class FermentBarrel : WineBarrel
    {
        // ---- persistence keys
        internal static readonly int KeyVersion =
            StringExtensionMethods.GetStableHashCode("winemaking_ferment_ver");
        internal static readonly int KeyItem =
            StringExtensionMethods.GetStableHashCode("winemaking_ferment_item");
        internal static readonly int KeyStart =
            StringExtensionMethods.GetStableHashCode("winemaking_ferment_start");
        internal static readonly int KeySeconds =
            StringExtensionMethods.GetStableHashCode("winemaking_ferment_seconds");
        public const int DataVersion = 1;

        private bool _hasItem;
        private MustData _must;     // null while the stored vessel is unreadable
        private long _start;        // when the vessel went in (game ticks)
        private long _seconds;      // fermentation time, fixed at loading
        /// <summary>
        /// The phase the particles were last set for; UpdateVisual compares against it so the
        /// particle systems are only touched when the phase changes.
        /// </summary>
        private FermentPhase _shownPhase = (FermentPhase)(-1);

        protected override void Awake()
        {
            base.Awake();
            // Fills the cached fields from the zdo once the base Awake has run; a disabled
            // component skips this.
            if (enabled) OnStateChanged();
        }

        // ------------------------------------------------------------ state

        protected override void OnStateChanged()
        {
            var zdo = _nview.GetZDO();
            byte[] blob = zdo.GetByteArray(KeyItem);
            // A missing array and a zero-length one both mean empty; Clear writes a zero-length
            // array rather than removing the key.
            _hasItem = blob != null && blob.Length > 0;
            // Reset before reading, so a failed read leaves _must null while _hasItem stays true:
            // the occupied-but-unreadable state that the hover text and TryTake test for.
            _must = null;
            if (_hasItem)
            {
                var item = LoadItem(blob);
                // An unreadable vessel keeps the barrel occupied; taking it is refused.
                if (item == null || !MustData.TryRead(item, out _must, out string reason))
                    WinemakingPlugin.Log.LogWarning(string.Format(
                        "ferment barrel {0}: stored vessel is unreadable, kept as is", zdo.m_uid));
            }
            // Read even when the barrel is empty; Clear sets both to 0 in that case.
            _start = zdo.GetLong(KeyStart, 0);
            _seconds = zdo.GetLong(KeySeconds, 0);
        }

        public override bool IsEmpty => !_hasItem;

        /// <summary>
        /// Empty when nothing is stored, Fermenting while any time is left, else Done; a stored but
        /// unreadable vessel still gets Fermenting or Done from its stored times.
        /// </summary>
        public FermentPhase Phase =>
            !_hasItem ? FermentPhase.Empty : SecondsLeft > 0 ? FermentPhase.Fermenting : FermentPhase.Done;

        /// <summary>Seconds of fermentation still to go, as of right now.</summary>
        public double SecondsLeft => Math.Max(0, _seconds - SecondsBetween(_start, NowTicks));

        // ----------------------------------------------------- visual state

        protected override void UpdateVisual()
        {
            FermentPhase phase = Phase;
            // Nothing changed since the last call, so the particles keep their current state.
            if (phase == _shownPhase) return;
            _shownPhase = phase;
            // the fermenter's bubbles rise only while the must works
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                // The true arguments include child systems; StopEmitting lets bubbles already in
                // the air finish instead of clearing them.
                if (phase == FermentPhase.Fermenting) ps.Play(true);
                else ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // ------------------------------------------------------ interaction

        public override string GetHoverText()
        {
            // Without a valid network view the hover text is empty.
            if (_nview == null || !_nview.IsValid()) return "";
            var loc = Localization.instance;
            var sb = new StringBuilder(loc.Localize(GetHoverName()));
            if (!_hasItem)
            {
                sb.Append('\n').Append(loc.Localize("$winemaking_wine_ferment_empty"));
                sb.Append('\n').Append(loc.Localize("[<color=yellow><b>$KEY_Use</b></color>] $winemaking_wine_ferment_load"));
                // The 1-8 hint advertises using a hotbar item on the barrel, which arrives in
                // UseItem.
                sb.Append('\n').Append(loc.Localize("[<color=yellow><b>1-8</b></color>] $winemaking_wine_ferment_loaditem"));
                return sb.ToString();
            }
            // An item is stored but _must is null, so the vessel could not be read: only a warning
            // is shown, with no time, aroma or take prompt.
            if (_must == null)
                sb.Append('\n').Append(loc.Localize("<color=#ff6060>$winemaking_wine_msg_mustbad</color>"));
            else
            {
                // While fermenting, the line shows the time left, formatted by WineText.GameTime.
                sb.Append('\n').Append(Phase == FermentPhase.Done
                    ? loc.Localize("$winemaking_wine_ferment_done")
                    : loc.Localize("$winemaking_wine_ferment_busy", WineText.GameTime(SecondsLeft)));
                sb.Append('\n').Append(loc.Localize("$winemaking_wine_ferment_portions", _must.Portions.ToString()));
                sb.Append('\n').Append(WineText.AromaLine(_must.Counts, _must.Adds, _must.Batch));
                // The take prompt appears only when Done; Interact still calls TryTake earlier,
                // and TryTake then answers with the time left.
                if (Phase == FermentPhase.Done)
                    sb.Append('\n').Append(loc.Localize("[<color=yellow><b>$KEY_Use</b></color>] $winemaking_wine_ferment_take"));
            }
            // Shown for every occupied barrel, readable or not.
            sb.Append('\n').Append(loc.Localize("<color=#ffa040>$winemaking_wine_noremove</color>"));
            return sb.ToString();
        }

        public override bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and a failed access check returns false.
            if (hold || !CheckAccess(user)) return false;
            // An occupied barrel always goes to TryTake, even mid-fermentation; an empty one loads
            // with a null item, meaning the first readable vessel in the inventory.
            if (_hasItem)
                RunOwned(player => TryTake(player));
            else
                RunOwned(player => TryLoad(player, null));
            return true;
        }

        /// <summary>The player's held item: a vessel of must over an empty barrel is loaded; a
        /// wine is refused with a message; anything else passes through untouched.</summary>
        public override bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only the local player's use is handled; any other user gets false so the item passes
            // on.
            if (user != Player.m_localPlayer || _nview == null || !_nview.IsValid()) return false;
            // Wine is tested before VesselItem, so a wine gets the refusal message even if
            // VesselItem.Is would also accept it.
            if (WineItems.Is(item))
            {
                user.Message(MessageHud.MessageType.Center, "$winemaking_wine_msg_notmust");
                return true;
            }
            if (!VesselItem.Is(item)) return false;
            // Inside a ward the use is consumed (true) without loading, after the area flashes.
            if (!PrivateArea.CheckAccess(transform.position, 0f, flash: true)) return true;
            RunOwned(player => TryLoad(player, item));
            return true;
        }

        /// <summary>Loads a vessel of must (the given one, or the first readable one in the
        /// inventory) and starts the fermentation clock.</summary>
        internal BarrelResult TryLoad(Player player, ItemDrop.ItemData item)
        {
            if (!CanOperate(player, out string refusal)) return BarrelResult.Fail(refusal);
            // Re-read after the operate check, so the emptiness test sees the current zdo and not
            // a stale cache.
            OnStateChanged();
            if (!IsEmpty) return BarrelResult.Fail("$winemaking_wine_msg_occupied");

            var inv = player.GetInventory();
            MustData must = null;
            if (item == null)
            {
                // Set by any vessel, readable or not, so the failure can tell "no vessel at all"
                // (nomust) from "only unreadable vessels" (mustbad).
                bool any = false;
                foreach (var each in inv.GetAllItems())
                {
                    if (!VesselItem.Is(each)) continue;
                    any = true;
                    // The first readable vessel wins; unreadable ones before it are skipped.
                    if (MustData.TryRead(each, out must, out _)) { item = each; break; }
                }
                if (item == null)
                    return BarrelResult.Fail(any ? "$winemaking_wine_msg_mustbad" : "$winemaking_wine_msg_nomust");
            }
            else
            {
                // A given item must still be in the player's inventory.
                if (!inv.ContainsItem(item)) return BarrelResult.Fail("$winemaking_wine_msg_nomust");
                if (!MustData.TryRead(item, out must, out string error))
                {
                    WinemakingPlugin.Log.LogWarning("ferment barrel: vessel of must is unreadable (" + error + ")");
                    return BarrelResult.Fail("$winemaking_wine_msg_mustbad");
                }
            }

            // Saved before removal, so a failed save leaves the vessel with the player; if
            // RemoveItem fails, the blob is dropped and the zdo is not written.
            byte[] blob = SaveItem(item);
            if (blob == null || !inv.RemoveItem(item))
                return BarrelResult.Fail("$winemaking_wine_msg_notready");

            // The time is fixed now: a later change of the config leaves this batch alone.
            long seconds = Math.Max(1L, (long)Math.Round(FermentationConfig.FermentationDays.Value * FermentationConfig.DaySeconds));
            // At least 1 s: if FermentationDays × DaySeconds were 0.18, it would round to 0 and be
            // raised to 1, so a fresh load always starts in Fermenting rather than Done.
            var zdo = _nview.GetZDO();
            // Item, start tick and length are written together; the OnStateChanged below reloads
            // the cache from them.
            zdo.Set(KeyVersion, DataVersion);
            zdo.Set(KeyItem, blob);
            zdo.Set(KeyStart, NowTicks);
            zdo.Set(KeySeconds, seconds);
            OnStateChanged();

            WinemakingPlugin.Log.LogInfo(string.Format("ferment barrel {0}: must loaded by {1}: {2}, {3} s",
                zdo.m_uid, player.GetPlayerName(), must, seconds));
            return BarrelResult.Success(Localization.instance.Localize("$winemaking_wine_msg_loaded", WineText.GameTime(seconds)));
        }

        /// <summary>Takes the wine out once fermentation is done.</summary>
        internal BarrelResult TryTake(Player player)
        {
            if (!CanOperate(player, out string refusal)) return BarrelResult.Fail(refusal);
            OnStateChanged();
            if (IsEmpty) return BarrelResult.Fail("$winemaking_wine_msg_empty");
            // An unreadable vessel is refused before the phase test, so it never leaves through
            // TryTake; only TakeContentsForDrop returns it.
            if (_must == null) return BarrelResult.Fail("$winemaking_wine_msg_mustbad");
            if (Phase != FermentPhase.Done)
                return BarrelResult.Fail(Localization.instance.Localize("$winemaking_wine_ferment_busy", WineText.GameTime(SecondsLeft)));

            var inv = player.GetInventory();
            // A free slot is checked before the wine is built, so a full inventory leaves the
            // barrel untouched.
            if (!inv.HaveEmptySlot()) return BarrelResult.Fail("$winemaking_wine_msg_invfull");

            var zdo = _nview.GetZDO();
            var item = TakeWine(zdo, out WineData wine);
            // The zdo is cleared only after AddItem succeeds, so a failed add keeps the must in
            // the barrel.
            if (item == null || !inv.AddItem(item)) return BarrelResult.Fail("$winemaking_wine_msg_invfull");
            Clear(zdo);

            WinemakingPlugin.Log.LogInfo(string.Format("ferment barrel {0}: wine taken by {1}: {2}",
                zdo.m_uid, player.GetPlayerName(), wine));
            return BarrelResult.Success(Localization.instance.Localize("$winemaking_wine_msg_gotwine",
                Localization.instance.Localize(WineText.DisplayName(wine)), wine.Portions.ToString()));
        }

        /// <summary>The wine of the stored must; born at the end of fermentation, in world seconds.</summary>
        private ItemDrop.ItemData TakeWine(ZDO zdo, out WineData wine)
        {
            wine = null;
            // The stored vessel item, used here only as the source of the crafter; the wine itself
            // is built from the cached _must.
            var must = LoadItem(zdo.GetByteArray(KeyItem));
            if (must == null || _must == null) return null;
            // Without a ZNet instance the clock counts as 0, and the Max below then floors born at
            // 0.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // Now minus the time elapsed since loading, plus the fixed length, gives the world
            // time at which fermentation ended: now 10000, elapsed 5000, length 3000 gives born
            // 8000.
            long born = (long)(now - SecondsBetween(_start, NowTicks) + _seconds);
            wine = WineData.FromMust(_must, WineParams.FromConfig(), Math.Max(0L, born));
            var item = WineItems.Create(wine);
            WineItems.CopyCrafter(must, item);
            return item;
        }

        private void Clear(ZDO zdo)
        {
            // A zero-length array, not a removal; OnStateChanged treats it as empty.
            zdo.Set(KeyItem, new byte[0]);
            zdo.Set(KeyStart, 0L);
            zdo.Set(KeySeconds, 0L);
            OnStateChanged();
        }

        // ---------------------------------------------------------- removal

        protected override ItemDrop.ItemData TakeContentsForDrop()
        {
            var zdo = _nview.GetZDO();
            // Re-read so that the drop reflects the latest stored state.
            OnStateChanged();
            if (!_hasItem) return null;
            // A finished batch drops as its wine, an unfinished (or unreadable) one as the vessel.
            var item = Phase == FermentPhase.Done ? TakeWine(zdo, out _) : null;
            item = item ?? LoadItem(zdo.GetByteArray(KeyItem));
            // Cleared in every occupied case, so the contents drop only once.
            Clear(zdo);
            return item;
        }
    }
}
