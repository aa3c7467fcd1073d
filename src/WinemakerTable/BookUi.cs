/*
 * Shows the contents of a winemaker table's book as a two-page spread on the mod's UI canvas and
 * drives it with mouse, keyboard, wheel and gamepad. One shared component is created on the first
 * Open: Build makes the fixed frame, and Show binds a table, rebuilds the page list and returns to
 * the spread last seen at that table. Each Update closes the book when the player dies, walks off,
 * opens the menu or loses the table, and otherwise reads page keys and wheel steps. Update also
 * redraws when the book, the journal, the language or the wait state changes. Render destroys both
 * pages' content and redraws the current spread through DrawPage, then rebuilds gamepad navigation
 * and restores focus by slot. Game input is blocked from opening until the LateUpdate after
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Winemaking.Core;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Planting;
using Winemaking.Features.Press;
using Winemaking.Ui;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// One instance, kept in _instance, serves every table. It is hidden and shown rather than
    /// destroyed; only OnDestroy clears the static reference.
    /// </summary>
    internal sealed class BookUi : MonoBehaviour
    {
        /// <summary>
        /// Sizes are in canvas units at scale 1. Each page is centred 4 units off the book's
        /// middle, so the two 740-wide pages span 1488 of the book's 1560 width and leave an 8-unit
        /// gap at the gutter.
        /// </summary>
        private const float BookW = 1560f, BookH = 900f, PageW = 740f, PageH = 852f;
        private const float PadX = 46f, PadTop = 30f, PadBottom = 58f;
        /// <summary>
        /// The usable column width: 740 - 2 * 46 = 648.
        /// </summary>
        private const float ContentW = PageW - PadX * 2f;
        /// <summary>
        /// The first body line's offset from the top of the content rect: 30 + 14 = 44.
        /// </summary>
        private const float BodyTop = PadTop + 14f;
        /// <summary>
        /// The content rect's height and the bottom limit for fitting text: 852 - 30 - 58 = 764.
        /// DrawContents, DrawCraft and DrawMargins size their text against this value.
        /// </summary>
        private const float BodyBottom = PageH - PadTop - PadBottom;

        /// <summary>
        /// Set once by Open and cleared in OnDestroy. Every static entry point goes through it.
        /// </summary>
        private static BookUi _instance;
        private static readonly Color Ink = new Color(0.20f, 0.13f, 0.08f);
        private static readonly Color HeadInk = new Color(0.36f, 0.11f, 0.06f);
        private static readonly Color Muted = new Color(0.42f, 0.34f, 0.26f);
        private static readonly Color Grey = new Color(0.50f, 0.47f, 0.43f);
        private static readonly Color Accent = new Color(0.55f, 0.16f, 0.10f);
        private static readonly Color GreyPage = new Color(0.86f, 0.85f, 0.83f);
        private static readonly Color FadedInk = new Color(0.42f, 0.34f, 0.26f, 0.70f);
        /// <summary>
        /// Last spread shown per table, keyed by the table's ZDOID and shared by all opens in the
        /// process. Show reads it back clamped to the current spread count.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> LastSpread = new Dictionary<ZDOID, int>();

        // Ribbon colours: an oxblood body under red flanks, and a lit set of
        // the same for when the cursor is on it.
        private static readonly Color RibbonBody = new Color(0.52f, 0.09f, 0.12f);
        private static readonly Color RibbonEdge = new Color(0.78f, 0.30f, 0.30f);
        private static readonly Color RibbonBodyLit = new Color(0.68f, 0.14f, 0.14f);
        private static readonly Color RibbonEdgeLit = new Color(1.00f, 0.84f, 0.50f);
        private static readonly Color RibbonGlow = new Color(1.00f, 0.74f, 0.32f);

        // Wash and ink of a lit contents row or title button.
        private static readonly Color BandWine = new Color(0.56f, 0.13f, 0.10f);
        private static readonly Color LinkInkOn = new Color(0.12f, 0.05f, 0.03f);

        // Wash behind a lit contents row.
        private const float LinkBandAlpha = 0.34f;

        // Wash behind a lit title button, fuller so its label still holds.
        private const float ButtonBandAlpha = 0.48f;

        // How far a contents row's wash reaches past the row.
        private const float LinkBandLeft = 22f;
        private const float LinkBandRight = 16f;
        private const float LinkBandPadY = 6f;

        // Smallest margin-note size before a wine page switches to its
        // compact layout.
        internal const float MarginMin = 13f;

        /// <summary>
        /// The lowest value of _maxDistance. Show sets the reach to the player's distance at
        /// opening plus one, so a player 8 units away may drift to 9 before Update closes the book.
        /// A player 2 units away still gets 6.
        /// </summary>
        internal const float MinDistance = 6f;

        // Mouse wheel: a notch is one flip, detents arriving within the pause
        // are dropped, and an idle gap starts a new scroll.
        internal const float WheelStep = 0.1f;
        internal const float WheelPause = 0.15f;
        internal const float WheelIdle = 0.3f;

        private WinemakerTable _table;
        private List<BookPage> _pages = new List<BookPage>();
        /// <summary>
        /// The frame Show ran. Update and focus restoring skip this frame so the key that opened
        /// the book does not also act on it.
        /// </summary>
        private int _openedFrame;
        /// <summary>
        /// Starts at -10 so Guarding is false before the first close.
        /// </summary>
        private int _closedFrame = -10;
        /// <summary>
        /// Set by Show; Update compares the player's distance to this on each frame.
        /// </summary>
        private float _maxDistance = MinDistance;
        /// <summary>
        /// Starts at -10 so page keys work at once. Update stamps it while the console or chat has
        /// focus.
        /// </summary>
        private int _textInputFrame = -10;

        // A wheel notch is one flip, and the events it fans into within
        // moments of each other stay one flip. Seconds, not frames.
        private float _wheelAcc;
        /// <summary>
        /// Far in the past, so the first wheel detent is neither inside WheelPause nor within
        /// WheelIdle of a previous one.
        /// </summary>
        private float _wheelFlip = -1e9f;
        private float _wheelSeen = -1e9f;

        private GameObject _root;
        private RectTransform _book;
        /// <summary>
        /// Index 0 is the left page and 1 the right, in both arrays. The Image tint is reset to
        /// white on each render and greyed for pages whose entry is not found.
        /// </summary>
        private readonly RectTransform[] _pageContent = new RectTransform[2];
        private readonly Image[] _pageImage = new Image[2];
        private CanvasGroup _fade;
        private AudioSource _audio;
        private Button _prev;
        private Button _next;
        private TMP_FontAsset _font;
        private TMP_FontAsset _bold;
        private TMP_Text _hint;
        private Button _bookmark;
        /// <summary>
        /// The input method UpdateHint last wrote the hint for. UpdatePad rewrites the hint when
        /// Pad no longer matches it.
        /// </summary>
        private bool _hintPad;

        /// <summary>
        /// Negative means no fade is running. Render sets it to the current unscaled time, and
        /// UpdateFade resets it to -1 when the fade is done.
        /// </summary>
        private float _fadeStart = -1f;
        /// <summary>
        /// When set, Pad reports a gamepad whatever ZInput says.
        /// </summary>
        internal static bool ForceGamepad;

        private const float NoticeShow = 3.5f;
        private const float NoticeFade = 0.6f;
        private RectTransform _notice;
        private TMP_Text _noticeText;
        private CanvasGroup _noticeGroup;

        // True while a gamepad drives the book (or tests force it).
        internal static bool Pad
        {
            get { return ForceGamepad || ZInput.IsGamepadActive(); }
        }
        /// <summary>
        /// The controls gamepad focus may rest on for the current spread. SetupNavigation rebuilds
        /// it on every Render.
        /// </summary>
        private readonly List<Selectable> _focusables = new List<Selectable>();
        internal IReadOnlyList<BookPage> Pages { get { return _pages; } }
        private readonly List<Button> _links = new List<Button>();

        /// <summary>
        /// TitleButtons, OverflowPages and CompactPages are cleared at the start of each Render and
        /// refilled while it draws. The two page lists hold one-based page numbers of the spread on
        /// show.
        /// </summary>
        internal readonly List<Button> TitleButtons = new List<Button>();
        internal readonly List<int> OverflowPages = new List<int>();
        internal readonly List<int> CompactPages = new List<int>();

        internal static bool IsOpen
        {
            get { return Current != null; }
        }

        // Open, or closed within the last frame.
        internal static bool Guarding
        {
            get
            {
                // True on the frame of a close and the frame after, because the difference from
                // _closedFrame is at most 1.
                return IsOpen
                    || (_instance != null && Time.frameCount - _instance._closedFrame <= 1);
            }
        }

        /// <summary>
        /// Does nothing with no table, in a headless process, or before the custom canvas exists.
        /// The first successful call creates and builds the book under that canvas.
        /// </summary>
        public static void Open(WinemakerTable table)
        {
            if (table == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
                return;
            if (_instance == null)
            {
                var go = new GameObject("WinemakingBook", typeof(RectTransform));
                // False keeps the local layout, so the object's rect can stretch over the canvas
                // in Build.
                go.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
                // BookUi.Open reuses this instance for each table.
                _instance = go.AddComponent<BookUi>();
                _instance.Build();
            }
            // Show returns at once if this table's book is already open, so a repeated Open keeps
            // the current spread.
            _instance.Show(table);
        }

        public static void Close()
        {
            // Safe to call when the book was never built; Hide also returns early when it is
            // already closed.
            if (_instance != null) _instance.Hide();
        }

        internal void ResetWheel()
        {
            // Clears the accumulated delta and pushes both timestamps far into the past, so the
            // next detent starts a fresh scroll.
            _wheelAcc = 0f;
            _wheelFlip = _wheelSeen = -1e9f;
        }

        // The book when it is open, else null.
        internal static BookUi Current
        {
            get
            {
                // The instance counts as open only while its root object is active. A built but
                // hidden book yields null.
                return _instance != null && _instance._root != null
                    && _instance._root.activeSelf ? _instance : null;
            }
        }

        internal static GameObject Selected
        {
            get
            {
                return EventSystem.current != null
                    ? EventSystem.current.currentSelectedGameObject : null;
            }
        }

        public static void Notify(WinemakerTable table, string text)
        {
            // Only the table on show may post a notice. Empty text is ignored, and the text goes
            // through Localization before display.
            if (Current != null && _instance._table == table && !string.IsNullOrEmpty(text))
                _instance.ShowNotice(Localization.instance.Localize(text));
        }

        public static void Refresh(WinemakerTable table)
        {
            // Redraws without the page fade, and only when the book open is this table's.
            if (Current != null && _instance._table == table)
                _instance.Render(false);
        }

        /// <summary>
        /// Binds a table and shows the spread last seen there, or spread 0. Called for a first open
        /// and for a switch from one table to another.
        /// </summary>
        private void Show(WinemakerTable table)
        {
            // Reopening the table on show is a no-op, so its spread, focus and fade are not reset.
            if (_root.activeSelf && _table == table) return;
            var alreadyOpen = _root.activeSelf;
            // A handoff saves the spread of the table it leaves, as Hide does.
            if (alreadyOpen && _table != null && _table.IsValid) LastSpread[_table.Id] = _spread;
            _table = table;
            // The page list is rebuilt on every show, so SpreadCount can differ from the last time
            // this table was open.
            _pages = BookPages.Build();
            int remembered;
            // A stored spread past the new end is pulled back. For example, a stored 9 with 6
            // spreads becomes 5.
            _spread = LastSpread.TryGetValue(table.Id, out remembered)
                ? Mathf.Clamp(remembered, 0, SpreadCount - 1) : 0;
            _openedFrame = Time.frameCount;
            var p = Player.m_localPlayer;
            // Without a local player the reach falls back to MinDistance.
            _maxDistance = p != null
                ? Mathf.Max(MinDistance,
                    Vector3.Distance(p.transform.position, table.transform.position) + 1f)
                : MinDistance;
            // Fresh wheel state and no stale selection.
            ResetWheel();
            // Clears only a selection inside the book, dropping any control from the previous
            // table's pages.
            ClearSelection();
            _root.SetActive(true);
            FitToScreen();
            // Input is blocked only when the book was closed; a table handoff
            // keeps the block it already has.
            if (!alreadyOpen)
            {
                if (_unblockPending)
                {
                    // The last close is still waiting to unblock; keep the
                    // block instead of releasing it.
                    _unblockPending = false;
                }
                else
                {
                    GUIManager.BlockInput(true);
                }
            }
            // True starts the 0.18-second page fade-in.
            Render(true);
            PlayFlip();
            // The spread is logged one-based next to the spread count.
            WinemakingPlugin.Log.LogInfo(string.Format(
                "book: opened (spread {0}/{1}, {2} recipes, {3} notes, {4} recipe books)",
                _spread + 1, SpreadCount, _table.Book.Recipes.Count, _table.Book.Notes.Count,
                _table.Book.Books.Count));
        }

        // Keys still queued when the book closes must not reach the inventory
        // or the menus, so input stays blocked until the frame after.
        private bool _unblockPending;

        /// <summary>
        /// Saves the spread for the table, hides the notice and the book, and defers the input
        /// unblock. A second call on a closed book returns at once.
        /// </summary>
        private void Hide()
        {
            if (_root == null || !_root.activeSelf) return;
            if (_table != null && _table.IsValid) LastSpread[_table.Id] = _spread;
            ClearSelection();
            if (_notice != null) _notice.gameObject.SetActive(false);
            _root.SetActive(false);
            _table = null;
            // Feeds Guarding, which stays true through the next frame.
            _closedFrame = Time.frameCount;
            // The block is released in LateUpdate, so a close key pressed this
            // frame opens nothing behind the book.
            _unblockPending = true;
        }

        /// <summary>
        /// Releases the input block once, after a close, and only if the book is still closed. A
        /// reopen in between has already cleared the flag in Show.
        /// </summary>
        private void LateUpdate()
        {
            if (!_unblockPending) return;
            if (_root == null || !_root.activeSelf)
            {
                _unblockPending = false;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// Releases the block if the book dies while open or with an unblock pending, so game input
        /// is not left blocked.
        /// </summary>
        private void OnDestroy()
        {
            if ((_root != null && _root.activeSelf) || _unblockPending)
                GUIManager.BlockInput(false);
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Per frame while open: close checks, fade and notice timers, canvas refit, input, change
        /// detection, then gamepad focus.
        /// </summary>
        private void Update()
        {
            if (_root == null || !_root.activeSelf) return;
            var player = Player.m_localPlayer;
            // Any one of these closes the book: the table gone or invalid, no local player, a dead
            // player, the player past _maxDistance, or the game menu visible.
            if (_table == null || !_table.IsValid || player == null || player.IsDead()
                || Vector3.Distance(player.transform.position, _table.transform.position)
                    > _maxDistance || Menu.IsVisible())
            {
                Hide();
                return;
            }
            UpdateFade();
            UpdateNotice();
            // The book is rescaled only when the canvas size differs from the size of the last
            // fit.
            if (CanvasSize() != _fitSize) FitToScreen();
            if (Time.frameCount == _openedFrame) return; // the opening press is not a page key

            // Keys typed into the console or chat don't drive the book, for
            // this frame and the next.
            if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
                _textInputFrame = Time.frameCount;
            // Page keys wait two frames after the last text-input frame. With input on frame 100,
            // frames 100 and 101 are ignored and frame 102 reads keys again.
            if (Time.frameCount - _textInputFrame > 1)
            {
                // Escape, Use, Inventory and the pad's B button all close. On the opening frame
                // this block is not reached, so the Use press that opened the book does not close
                // it.
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("Use")
                    || ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB"))
                {
                    Hide();
                    return;
                }
                if (ZInput.GetKeyDown(KeyCode.Home, true) || ZInput.GetButtonDown("JoyButtonY"))
                    GoToContents();

                var wheel = ZInput.GetMouseScrollWheel();
                // Wheel collapses a burst of scroll events into at most one step, signed toward
                // the front or back of the book.
                var steps = Wheel(wheel, Time.unscaledTime);
                // Left wins when both directions arrive on the same frame, so at most one turn
                // happens per frame.
                if (ZInput.GetButtonDown("Left") || ZInput.GetKeyDown(KeyCode.LeftArrow, true)
                    || ZInput.GetButtonDown("JoyTabLeft") || steps < 0)
                    Turn(-1);
                else if (ZInput.GetButtonDown("Right") || ZInput.GetKeyDown(KeyCode.RightArrow, true)
                    || ZInput.GetButtonDown("JoyTabRight") || steps > 0)
                    Turn(1);
            }

            // Redraw when the book, the journal, the language or the table's
            // wait state changes while it is open.
            if (!ReferenceEquals(_table.Book, _renderedBook)
                || WineJournal.Raw(player) != _renderedJournal
                || Localization.instance.GetSelectedLanguage() != _renderedLanguage
                || _table.Waiting != _renderedWaiting)
                Render(false);
            // Runs after any Render of this frame, so the focus check sees the rebuilt focusables.
            UpdatePad();
        }

        /// <summary>
        /// Returns -1, 0 or 1 for one wheel event. With delta 0.05 at t=1.00 the sum is 0.05 and
        /// nothing happens. A further 0.06 at t=1.05 reaches 0.11, so it returns -1 and marks
        /// t=1.05 as a flip. Another 0.05 at t=1.10 falls within the 0.15 pause and is dropped.
        /// </summary>
        internal int Wheel(float delta, float now)
        {
            // A zero delta does not refresh _wheelSeen, so frames without scroll count toward
            // WheelIdle.
            if (delta == 0f) return 0;

            // A stale or reversed batch is a different scroll, not a late
            // detent of the last one.
            if (now - _wheelSeen > WheelIdle || (_wheelAcc != 0f
                    && Mathf.Sign(delta) != Mathf.Sign(_wheelAcc)))
                _wheelAcc = 0f;
            _wheelSeen = now;

            // The detents of the click that just flipped are still landing.
            if (now - _wheelFlip < WheelPause)
            {
                _wheelAcc = 0f;
                return 0;
            }

            _wheelAcc += delta;
            // Below one step the delta is only stored; it carries over to the next event of the
            // same scroll.
            if (Mathf.Abs(_wheelAcc) < WheelStep) return 0;

            // A positive delta, the wheel rolled up, gives -1, which Update turns into a turn
            // toward page 1.
            var steps = _wheelAcc > 0f ? -1 : 1; // wheel up moves toward the front
            _wheelAcc = 0f;
            _wheelFlip = now;
            return steps;
        }

        /// <summary>
        /// Leaves a selection that belongs to other UI untouched; only a selected object under this
        /// book is deselected.
        /// </summary>
        private void ClearSelection()
        {
            var s = Selected;
            if (s != null && s.transform.IsChildOf(transform))
                EventSystem.current.SetSelectedGameObject(null);
        }

        // A control's slot rather than its instance, so focus survives a
        // rebuild.
        private string FocusKey(GameObject go)
        {
            if (go == null) return null;
            if (ReferenceEquals(go, _bookmark.gameObject)) return "bookmark";
            var i = TitleButtons.FindIndex(b => b != null && ReferenceEquals(b.gameObject, go));
            if (i >= 0) return "button" + i;
            i = _links.FindIndex(b => b != null && ReferenceEquals(b.gameObject, go));
            return i < 0 ? null : "link" + i;
        }

        /// <summary>
        /// The state the last Render drew from. Update compares these with live values to decide on
        /// a redraw.
        /// </summary>
        private TableBook _renderedBook;
        private string _renderedLanguage;
        private bool _renderedWaiting;
        private int _spread;

        internal int Spread { get { return _spread; } }
        /// <summary>
        /// Two pages per spread, using integer division of the page count.
        /// </summary>
        internal int SpreadCount { get { return _pages.Count / 2; } }
        internal Button Bookmark { get { return _bookmark; } }
        internal IReadOnlyList<Selectable> Focusables { get { return _focusables; } }
        internal IReadOnlyList<Button> Links { get { return _links; } }

        internal float Scale
        {
            // The book's current uniform scale from FitToScreen, or 0 before Build.
            get { return _book != null ? _book.localScale.x : 0f; }
        }

        /// <summary>
        /// Reverses FocusKey against the lists rebuilt by the new render. The index after the
        /// six-letter "button" or four-letter "link" prefix must be below the list's count, or the
        /// result is null.
        /// </summary>
        private Selectable FromFocusKey(string key)
        {
            if (key == null) return null;
            if (key == "bookmark") return _bookmark;
            int i;
            if (key.StartsWith("button") && int.TryParse(key.Substring(6), out i)
                    && i < TitleButtons.Count) return TitleButtons[i];
            if (key.StartsWith("link") && int.TryParse(key.Substring(4), out i)
                    && i < _links.Count) return _links[i];
            return null;
        }

        // Switches the hint when the input method changes, and keeps a pad
        // user's focus on one of the book's controls.
        private void UpdatePad()
        {
            var pad = Pad;
            if (pad != _hintPad) UpdateHint();
            if (pad && Time.frameCount > _openedFrame && !ZInput.GetButton("JoyButtonA"))
            {
                var sel = Selected;
                if (sel == null || !_focusables.Any(f => f != null && ReferenceEquals(f.gameObject, sel)))
                    SelectDefault();
            }
        }

        /// <summary>
        /// The first interactable focusable. On spread 0 that is the first enabled title button,
        /// else the first link; on later spreads it is the bookmark. Nothing happens with no
        /// EventSystem.
        /// </summary>
        internal void SelectDefault()
        {
            var first = _focusables.FirstOrDefault(f => f != null && f.IsInteractable());
            if (first != null && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(first.gameObject);
        }

        internal float MaxDistance { get { return _maxDistance; } }

        internal void GoToContents()
        {
            // Page 1 maps to spread 0, the title and contents spread.
            GoToPage(1);
        }

        internal void GoToPage(int number)
        {
            // Page numbers are one-based: pages 1 and 2 are spread 0, and page 7 is spread (7 - 1)
            // / 2 = 3. Out-of-range numbers are clamped, and a page already on show does nothing.
            var next = Mathf.Clamp((number - 1) / 2, 0, SpreadCount - 1);
            if (next == _spread) return;
            _spread = next;
            Render(true);
            PlayFlip();
        }

        // The hint names the keys currently bound for the active input method.
        private void UpdateHint()
        {
            _hintPad = Pad;
            _hint.text = _hintPad
                ? L("$winemaking_book_hint_pad", Key("JoyTabLeft") + "/" + Key("JoyTabRight"),
                    Key("JoyButtonY"), Key("JoyButtonA"), Key("JoyButtonB"))
                : L("$winemaking_book_hint", Key("Left"), Key("Right"));
        }

        private static string Key(string binding)
        {
            // The false argument is passed straight to Localization.GetBoundKeyString.
            return Localization.instance.GetBoundKeyString(binding, false);
        }

        internal void Turn(int delta)
        {
            // A turn past the first or last spread clamps to the spread on show, so nothing
            // redraws and no sound plays.
            var next = Mathf.Clamp(_spread + delta, 0, SpreadCount - 1);
            if (next == _spread) return;   // end of book: no flip
            _spread = next;
            Render(true);
            PlayFlip();
        }

        internal string VisibleText
        {
            get
            {
                if (_root == null) return "";
                // Joins the text of every active TMP field under the book, including the hint and
                // a visible notice. The measuring field sits outside the book, so it is never
                // included.
                return string.Join("\n",
                    _book.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            }
        }

        internal string HintText
        {
            get { return _hint != null ? _hint.text : ""; }
        }

        internal string NoticeText
        {
            // Empty once the notice has faded out and been deactivated, even though its text field
            // still holds the last message.
            get { return _notice != null && _notice.gameObject.activeSelf ? _noticeText.text : ""; }
        }

        // ───────────────────────── layout ─────────────────────────

        // Ribbon: its width, the V notch at the bottom, and how far it drops
        // below the book's top edge.
        private const float RibbonW = 34f, RibbonNotch = 13f, RibbonDrop = 210f;
        /// <summary>
        /// Glow padding and blur go to BookArt.RibbonShadow. The glow image is RibbonW + 32 by
        /// height + 32, twice the padding on each axis.
        /// </summary>
        private const float GlowPad = 16f;
        private const float GlowBlur = 7f;

        // The lit ribbon slides down by RibbonSlide out of its hidden tail;
        // its shadow and glow follow it.
        private const float RibbonSlide = 22f;
        private const float RibbonHidden = 26f;
        private const float RibbonPad = 9f;
        private const float RibbonBlur = 3.5f;
        /// <summary>
        /// Created on first use by Measure.
        /// </summary>
        private TMP_Text _measure;

        /// <summary>
        /// Plays the page sound through the wine SFX mixer group. Pitch is varied by up to 8% each
        /// way, so repeated flips do not sound identical.
        /// </summary>
        private void PlayFlip()
        {
            if (_audio == null) return;
            _audio.outputAudioMixerGroup = JokeWines.WineAudio.SfxGroup;
            _audio.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            _audio.PlayOneShot(BookArt.Flip, 0.7f);
        }

        /// <summary>
        /// A dark, sliced panel anchored 70 units above the book's bottom centre. Its CanvasGroup
        /// neither blocks raycasts nor takes input, so clicks pass through to the pages. It stays
        /// hidden until ShowNotice.
        /// </summary>
        private void BuildNotice()
        {
            _notice = Rect("notice", _book);
            _notice.anchorMin = _notice.anchorMax = new Vector2(0.5f, 0f);
            _notice.pivot = new Vector2(0.5f, 0f);
            _notice.anchoredPosition = new Vector2(0f, 70f);
            var bg = _notice.gameObject.AddComponent<Image>();
            bg.sprite = BookArt.Wash;
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.12f, 0.06f, 0.04f, 0.88f);
            bg.raycastTarget = false;
            _noticeGroup = _notice.gameObject.AddComponent<CanvasGroup>();
            _noticeGroup.blocksRaycasts = false;
            _noticeGroup.interactable = false;
            _noticeText = Text(_notice, "", 20, new Color(0.98f, 0.92f, 0.80f));
            _noticeText.rectTransform.anchorMin = Vector2.zero;
            _noticeText.rectTransform.anchorMax = Vector2.one;
            // Text is inset 34 on each side and 14 top and bottom. ShowNotice's size padding of 68
            // by 28 matches these insets.
            _noticeText.rectTransform.offsetMin = new Vector2(RibbonW, 14f);
            _noticeText.rectTransform.offsetMax = new Vector2(-34f, -14f);
            _notice.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sizes the panel to the text wrapped at 752: text that measures 300 by 24 gives a 368 by
        /// 52 panel. The width is capped at 820, which is 752 plus the 68 of insets. Moving the
        /// panel to the last sibling draws it over the pages.
        /// </summary>
        private void ShowNotice(string text)
        {
            _noticeText.text = text;
            var preferred = _noticeText.GetPreferredValues(text, 752f, 0f);
            _notice.sizeDelta = new Vector2(Mathf.Min(820f, preferred.x + 68f), preferred.y + 28f);
            _notice.SetAsLastSibling();
            _notice.gameObject.SetActive(true);
            _noticeGroup.alpha = 1f;
            _noticeStart = Time.unscaledTime;
        }
        private float _noticeStart = -100f;

        /// <summary>
        /// Full opacity for 3.5 seconds, then a linear fade over 0.6 seconds. At t = 3.8 the alpha
        /// is 1 - 0.3 / 0.6 = 0.5, and from t = 4.1 the panel is deactivated.
        /// </summary>
        private void UpdateNotice()
        {
            if (_notice == null || !_notice.gameObject.activeSelf) return;
            var t = Time.unscaledTime - _noticeStart;
            _noticeGroup.alpha = t < NoticeShow ? 1f
                : Mathf.Clamp01(1f - (t - NoticeShow) / NoticeFade);
            if (t >= NoticeShow + NoticeFade) _notice.gameObject.SetActive(false);
        }

        /// <summary>
        /// Ramps the spread's alpha from 0 to 1 over 0.18 unscaled seconds; 0.09 seconds in it is
        /// 0.5. Unscaled time keeps the fade running even if game time is scaled.
        /// </summary>
        private void UpdateFade()
        {
            if (_fadeStart < 0f) return;
            var a = Mathf.Clamp01((Time.unscaledTime - _fadeStart) / 0.18f);
            _fade.alpha = a;
            if (a >= 1f) _fadeStart = -1f;
        }

        // ───────────────────── building (static skeleton) ─────────────────────

        private void Build()
        {
            // The component's own rect and the root both stretch over the whole canvas. The root's
            // dim Image is a raycast target, so it covers every click outside the book.
            var own = (RectTransform)transform;
            own.anchorMin = Vector2.zero;
            own.anchorMax = Vector2.one;
            own.offsetMin = own.offsetMax = Vector2.zero;

            var rootRt = Rect("root", transform);
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;
            _root = rootRt.gameObject;
            var dim = _root.AddComponent<Image>();
            dim.sprite = BookArt.White;
            dim.color = new Color(0f, 0f, 0f, 0.55f);

            // With spatialBlend 0 the sound is 2D and does not depend on the camera's position.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 0f;

            // The inventory's recipe description font for the body and its
            // recipe name font for heads. Fonts exist once the main menu is
            // up; fall back to TMP's default.
            var body = InventoryGui.instance != null ? InventoryGui.instance.m_recipeDecription : null;
            var head = InventoryGui.instance != null ? InventoryGui.instance.m_recipeName : null;
            _font = body != null ? body.font : TMP_Settings.defaultFontAsset;
            _bold = head != null ? head.font : _font;
            WinemakingPlugin.Log.LogInfo("book: fonts '" + _font?.name + "', '" + _bold?.name + "'");

            // The book is centred on the canvas at its native 1560 by 900. FitToScreen later
            // scales only this rect.
            _book = Rect("book", _root.transform);
            _book.anchorMin = _book.anchorMax = new Vector2(0.5f, 0.5f);
            _book.pivot = new Vector2(0.5f, 0.5f);
            _book.sizeDelta = new Vector2(BookW, BookH);
            var backing = _book.gameObject.AddComponent<Image>();
            backing.sprite = BookArt.Leather;
            backing.type = Image.Type.Tiled;
            backing.color = new Color(0.95f, 0.85f, 0.80f);

            // Holds the pages, gutter and arrows. Its CanvasGroup is what Render fades, so the
            // ribbon, hint, close button and notice outside it stay fully visible through a page
            // turn.
            var spread = Rect("spread", _book);
            spread.anchorMin = spread.anchorMax = new Vector2(0.5f, 0.5f);
            spread.sizeDelta = new Vector2(BookW, BookH);
            _fade = spread.gameObject.AddComponent<CanvasGroup>();

            // The left page is centred at -374 and the right at +374. Each RectMask2D clips what
            // the page draws to its own parchment.
            for (var side = 0; side < 2; side++)
            {
                var page = Rect(side == 0 ? "page_left" : "page_right", spread);
                page.anchorMin = page.anchorMax = new Vector2(0.5f, 0.5f);
                page.sizeDelta = new Vector2(PageW, PageH);
                page.anchoredPosition = new Vector2(side == 0 ? -PageW / 2f - 4f : PageW / 2f + 4f, 0f);
                _pageImage[side] = page.gameObject.AddComponent<Image>();
                _pageImage[side].sprite = BookArt.Parchment;
                page.gameObject.AddComponent<RectMask2D>();

                // Anchored at the page's top-left, inset 46 by 30, and 648 by 764. The drawing
                // code places children at a positive y measured downward, which Label and Img
                // negate.
                var content = Rect("content", page);
                content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
                content.pivot = new Vector2(0f, 1f);
                content.sizeDelta = new Vector2(ContentW, BodyBottom);
                content.anchoredPosition = new Vector2(PadX, -PadTop);
                _pageContent[side] = content;
            }

            // The gutter shading between the pages.
            var gutter = Rect("gutter", spread).gameObject.AddComponent<Image>();
            gutter.sprite = BookArt.White;
            gutter.color = new Color(0.18f, 0.10f, 0.05f, 0.45f);
            gutter.rectTransform.sizeDelta = new Vector2(10f, PageH);

            // Both arrows sit 710 units from centre near the bottom of the spread and call Turn.
            // Render disables the one with nowhere to go.
            _prev = ArrowButton(spread, "←", new Vector2(-710f, -392f), () => Turn(-1));
            _next = ArrowButton(spread, "→", new Vector2(710f, -392f), () => Turn(1));

            _hint = Text(_book, "", 16, new Color(0.88f, 0.80f, 0.66f), align: TextAlignmentOptions.Top);
            _hint.rectTransform.anchorMin = _hint.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _hint.rectTransform.pivot = new Vector2(0.5f, 1f);
            // The strip below the book.
            _hint.rectTransform.sizeDelta = new Vector2(BookW, PadTop);
            _hint.rectTransform.anchoredPosition = new Vector2(0f, -8f);

            // The close glyph sits at the book's top-right corner and calls Hide. With navigation
            // off, gamepad focus never lands on it.
            var quit = ArrowButton(_book, "×", new Vector2(756f, 428f), Hide);
            var quitLabel = quit.GetComponentInChildren<TMP_Text>();
            quitLabel.fontSize = 34;
            quitLabel.color = new Color(0.92f, 0.84f, 0.68f);
            quit.navigation = new Navigation { mode = Navigation.Mode.None };

            BuildBookmark();
            BuildNotice();
            _root.SetActive(false);
        }

        /// <summary>
        /// The holder is 34 + 2 * 22 wide, from a margin of max(9, 16) + 6 = 22. It is 234 + 22 +
        /// 22 = 278 tall, since shown = 24 + 210 = 234. The ribbon itself is 260 tall, 234 shown
        /// plus the 26-unit tail.
        /// </summary>
        private void BuildBookmark()
        {
            // The ribbon hangs from the book's top edge: a top part, the
            // showing drop, and a hidden tail that slides out when it is lit.
            const float top = 24f;
            const float shown = top + RibbonDrop;
            const float height = shown + RibbonHidden;
            var margin = Mathf.Max(RibbonPad, GlowPad) + 6f;

            var holder = Rect("bookmark", _book);
            holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 1f);
            holder.pivot = new Vector2(0.5f, 1f);
            holder.anchoredPosition = Vector2.zero;
            holder.sizeDelta = new Vector2(RibbonW + 2f * margin, shown + RibbonSlide + margin);

            // The RectMask2D clips to the holder. At rest the ribbon is raised 26 units, so its
            // tail sits above the book's top edge out of sight. Lit, it is raised only 4 and
            // slides down.
            var clip = Rect("bookmark_clip", holder);
            clip.anchorMin = Vector2.zero;
            clip.anchorMax = Vector2.one;
            clip.offsetMax = clip.offsetMin = Vector2.zero;
            clip.gameObject.AddComponent<RectMask2D>();

            var glow = TopImage(clip, "ribbon_glow",
                BookArt.RibbonShadow(RibbonW, height, RibbonNotch, GlowPad, GlowBlur),
                RibbonW + 32f, height + 32f);
            // The shadow sprite is padded 9 on each side, hence 18 added to both dimensions.
            var shadow = TopImage(clip, "ribbon_shadow",
                BookArt.RibbonShadow(RibbonW, height, RibbonNotch, RibbonPad, RibbonBlur),
                RibbonW + 18f, height + 18f);
            var ribbon = TopImage(clip, "ribbon",
                BookArt.Ribbon(RibbonW, height, RibbonNotch,
                    RibbonBody, RibbonEdge, 3f, 0.7f), RibbonW, height);
            // The only raycast-receiving image in the holder, so pointer events on the red ribbon
            // reach the holder's Button.
            ribbon.raycastTarget = true;

            // A lit version of the ribbon stretched over it. The focus animation only changes its
            // alpha.
            var litRect = Rect("ribbon_lit", ribbon.rectTransform);
            litRect.anchorMin = Vector2.zero;
            litRect.anchorMax = Vector2.one;
            litRect.offsetMax = litRect.offsetMin = Vector2.zero;
            var lit = litRect.gameObject.AddComponent<Image>();
            lit.sprite = BookArt.Ribbon(RibbonW, height, RibbonNotch,
                RibbonBodyLit, RibbonEdgeLit, 2.6f, 1.15f);
            lit.raycastTarget = false;

            // Shades the fold at the book's top edge.
            var fold = TopImage(clip, "ribbon_fold", BookArt.FadeDown, RibbonW, 12f);
            fold.color = new Color(0.08f, 0.03f, 0.02f, 0.5f);

            var labelRest = new Color(0.93f, 0.80f, 0.58f);   // cream at rest
            var labelOn = new Color(1f, 0.96f, 0.84f);        // bright at the cursor
            var labels = new List<TMP_Text>();
            // Two rotated copies of the label: the first is a dark shadow 1 unit right and 1.2
            // units down, the second the cream label. Only the second is kept for recolouring.
            // Each is 234 - 24 - 13 = 197 long and 34 thick, centred 26 + 24 + 98.5 = 148.5 below
            // the top.
            for (var i = 0; i < 2; i++)
            {
                var label = Text(ribbon.rectTransform, "", 15,
                    i == 0 ? new Color(0.16f, 0.02f, 0.03f, 0.80f) : labelRest,
                    style: FontStyles.Bold, align: TextAlignmentOptions.Center);
                label.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
                label.characterSpacing = 6f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.name = i == 0 ? "bookmark_label_shadow" : "bookmark_label";
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                label.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                label.rectTransform.sizeDelta = new Vector2(
                    shown - top - RibbonNotch, RibbonW);
                // A -90° turn runs the text down the ribbon, which is why the size is given as
                // length by ribbon width.
                label.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -90f);
                label.rectTransform.anchoredPosition = new Vector2(i == 0 ? 1f : 0f,
                    -(RibbonHidden + top + (shown - top - RibbonNotch) / 2f)
                    - (i == 0 ? 1.2f : 0f));
                if (i == 1) labels.Add(label);
            }

            // The whole holder is the hit area: the label alone is a small
            // target, and pointing at the red should open.
            _bookmark = holder.gameObject.AddComponent<Button>();
            _bookmark.targetGraphic = ribbon;
            // With no transition the Button leaves the ribbon's colours alone; the focus animation
            // sets them.
            _bookmark.transition = Selectable.Transition.None;
            // Explicit mode with no targets, so a gamepad cannot move off the bookmark;
            // SetupNavigation keeps this on later spreads.
            _bookmark.navigation = new Navigation { mode = Navigation.Mode.Explicit };
            _bookmark.onClick.AddListener(GoToContents);

            var rest = new Color(0.86f, 0.86f, 0.86f);
            // The bookmark's focus component calls Apply with a progress value k. Apply(0) at the
            // end puts the ribbon in its rest state.
            var focus = holder.gameObject.AddComponent<BookFocus>();
            focus.Target = _bookmark;
            focus.Duration = 0.15f;
            // Slides the ribbon down and brightens it; shadow and glow follow.
            focus.Apply = k =>
            {
                // Eases the raw k. At k = 0.5, t = 0.5 and the ribbon is raised 26 - 11 = 15. The
                // shadow then moves to x = 4.25 and y = 15 + 9 - 5.75 = 18.25, and its alpha
                // becomes 0.34 + 0.11 = 0.45.
                var t = Mathf.SmoothStep(0f, 1f, k);
                var offset = RibbonHidden - RibbonSlide * t;
                ribbon.rectTransform.anchoredPosition = new Vector2(0f, offset);
                ribbon.color = Color.Lerp(rest, Color.white, t);
                lit.color = new Color(1f, 1f, 1f, t);
                glow.rectTransform.anchoredPosition = new Vector2(0f, offset + GlowPad);
                glow.color = new Color(RibbonGlow.r, RibbonGlow.g, RibbonGlow.b, 0.7f * t);
                shadow.rectTransform.anchoredPosition = new Vector2(
                    2.5f + 3.5f * t, offset + RibbonPad - (3.5f + 4.5f * t));
                shadow.color = new Color(0.1f, 0.05f, 0.02f, LinkBandAlpha + 0.22f * t);
                foreach (var label in labels)
                    label.color = Color.Lerp(labelRest, labelOn, t);
            };
            focus.Apply(0f);
        }

        /// <summary>
        /// A fixed-size image hanging from its parent's top centre that ignores raycasts. The
        /// ribbon pieces then move it by changing only the y offset.
        /// </summary>
        private static Image TopImage(RectTransform parent, string name, Sprite sprite, float w, float h)
        {
            var rt = Rect(name, parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// A sliced wash that starts fully clear; the focus animations of title buttons and
        /// contents rows raise its alpha.
        /// </summary>
        private static Image Band(RectTransform parent, string name, float x, float y, float w, float h)
        {
            var band = Img(parent, BookArt.Wash, Color.clear, x, y, w, h, false);
            band.type = Image.Type.Sliced;
            band.name = name;
            return band;
        }

        // A 10×12 lozenge centred on (cx, cy); BookFocus fades it in.
        private static Image Mark(RectTransform parent, string name, float cx, float cy)
        {
            // The top-left corner is the centre minus half the 10 by 12 size.
            var mark = Img(parent, BookArt.Lozenge, Color.clear, cx - 5f, cy - 6f, 10f, 12f, false);
            mark.name = name;
            return mark;
        }

        private static Vector2 CanvasSize()
        {
            // Zero when the custom canvas is missing, which FitToScreen clamps to the 0.4 minimum.
            return GUIManager.CustomGUIFront == null ? Vector2.zero
                : ((RectTransform)GUIManager.CustomGUIFront.transform).rect.size;
        }

        // The custom canvas is 1:1 with the screen, so the book's native size
        // (1560x900 + edge room) is often wider than a laptop display. Shrink
        // the whole book as one unit whenever the canvas changes; everything
        // inside sits at the book's native pixel coordinates.
        private Vector2 _fitSize;

        /// <summary>
        /// The scale is the smaller of width / 1640 and height / 990. A 1366 by 768 canvas gives
        /// min(0.833, 0.776) = 0.776. The result is clamped to 0.4–2, so very small screens can
        /// still cut off the book.
        /// </summary>
        private void FitToScreen()
        {
            _fitSize = CanvasSize();
            var scale = Mathf.Min(_fitSize.x / (BookW + 80f), _fitSize.y / (BookH + 90f));
            _book.localScale = Vector3.one * Mathf.Clamp(scale, 0.4f, 2f);
        }

        /// <summary>
        /// The button's Image is fully transparent and only catches clicks. The glyph is the target
        /// graphic, so hover and press tint the arrow itself. Navigation is off, leaving these
        /// buttons out of gamepad travel.
        /// </summary>
        private Button ArrowButton(RectTransform parent, string glyph, Vector2 pos, UnityAction onClick)
        {
            var rt = Rect("button_" + glyph, parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(56f, 44f);
            rt.anchoredPosition = pos;
            var background = rt.gameObject.AddComponent<Image>();
            background.sprite = BookArt.White;
            background.color = new Color(1f, 1f, 1f, 0f);
            var button = rt.gameObject.AddComponent<Button>();
            var label = Rect("label", rt);
            label.anchorMin = Vector2.zero;
            label.anchorMax = Vector2.one;
            label.offsetMax = label.offsetMin = Vector2.zero;
            var text = label.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = _bold;
            text.fontSize = 30;
            text.alignment = TextAlignmentOptions.Center;
            text.text = glyph;
            text.color = HeadInk;
            text.raycastTarget = false;
            button.targetGraphic = text;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.55f, 0.35f);
            colors.pressedColor = new Color(0.70f, 0.40f, 0.30f);
            colors.disabledColor = new Color(1f, 1f, 1f, 0.25f);
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(onClick);
            return button;
        }

        // ──────────────────────── spreads (re-rendered on turn) ────────────────────────

        private string _renderedJournal;

        /// <summary>
        /// Redraws the spread from scratch and records what it drew from. The focused control's
        /// slot is saved before the old controls are destroyed and restored afterward. Animate
        /// fades the spread in; otherwise it appears at full alpha.
        /// </summary>
        private void Render(bool animate)
        {
            if (_table == null) return;
            _renderedBook = _table.Book;
            _renderedJournal = WineJournal.Raw(Player.m_localPlayer);
            _renderedLanguage = Localization.instance.GetSelectedLanguage();
            _renderedWaiting = _table.Waiting;
            UpdateHint();

            // Remember the focused control by slot so focus survives the
            // rebuild.
            var prev = Selected;
            // Only a focus inside the book is remembered; a selection elsewhere gives no key.
            var key = prev != null && prev.transform.IsChildOf(transform)
                ? FocusKey(prev) : null;
            ClearSelection();
            TitleButtons.Clear();
            _links.Clear();
            OverflowPages.Clear();
            CompactPages.Clear();

            for (var side = 0; side < 2; side++)
            {
                var content = _pageContent[side];
                for (var i = content.childCount - 1; i >= 0; i--)
                {
                    var child = content.GetChild(i).gameObject;
                    // Destroy takes effect at the end of the frame, so each child is first hidden.
                    // DetachChildren then removes them from the content rect, so the overflow scan
                    // and DrawWine's child counts see only the new content.
                    child.SetActive(false);
                    Destroy(child);
                }
                content.DetachChildren();

                // Spread 2 shows pages 4 and 5 by list index. A missing index, as at the end of
                // the list, leaves that side blank.
                var index = _spread * 2 + side;
                var page = index < _pages.Count ? _pages[index] : null;
                // Reset to white on each render; DrawCraft and DrawWine grey the page when its
                // entry is not found.
                _pageImage[side].color = Color.white;
                if (page == null) continue;
                DrawPage(content, page, left: side == 0);
                // Everything the page actually wrote, not the mask's fixed
                // height.
                float written = 0f;
                // The lowest bottom edge of any child, measured downward from the content rect's
                // top. Page numbers whose content passes 766, beyond the 764-unit content rect, go
                // into OverflowPages.
                foreach (RectTransform child in content)
                    written = Mathf.Max(written, -child.anchoredPosition.y + child.sizeDelta.y);
                if (written > 766f) OverflowPages.Add(page.Number);
            }

            // _spread 0 is the title and contents: no bookmark there.
            _prev.interactable = _spread > 0;
            _next.interactable = _spread < SpreadCount - 1;
            _bookmark.gameObject.SetActive(_spread > 0);
            // Both ribbon labels, the shadow and the cream one, are set. Passing true includes
            // them while the bookmark is hidden on spread 0.
            foreach (var t in _bookmark.GetComponentsInChildren<TMP_Text>(true))
                t.text = L("$winemaking_book_contents");
            // Navigation is rebuilt before the saved focus is restored, so the check against
            // _focusables uses this render's controls.
            SetupNavigation();
            if (Pad && Time.frameCount > _openedFrame && !ZInput.GetButton("JoyButtonA"))
            {
                // The saved slot is reused only if the control there is active, interactable and a
                // focus stop. Otherwise focus goes to the default. The opening frame and a held A
                // button skip this step, as in UpdatePad.
                var restored = FromFocusKey(key);
                if (restored != null && restored.gameObject.activeInHierarchy
                    && restored.IsInteractable() && _focusables.Contains(restored))
                    EventSystem.current.SetSelectedGameObject(restored.gameObject);
                else
                    SelectDefault();
            }

            if (animate) { _fade.alpha = 0f; _fadeStart = Time.unscaledTime; }
            else _fade.alpha = 1f;
        }

        /// <summary>
        /// Spread 0 links the enabled title buttons and the contents links as two columns. The
        /// title buttons come first in _focusables, so SelectDefault prefers them. Every later
        /// spread offers only the bookmark.
        /// </summary>
        private void SetupNavigation()
        {
            _focusables.Clear();
            if (_spread == 0)
            {
                var titles = TitleButtons.Where(b => b.interactable).Cast<Selectable>().ToList();
                var links = _links.Cast<Selectable>().ToList();
                Chain(titles, links);
                Chain(links, titles);
                _focusables.AddRange(titles);
                _focusables.AddRange(links);
            }
            else
            {
                // The bookmark is the only stop; explicit navigation with no
                // neighbours keeps the cursor on it.
                _bookmark.navigation = new Navigation { mode = Navigation.Mode.Explicit };
                _focusables.Add(_bookmark);
            }
        }

        /// <summary>
        /// Up and down follow list order; the first entry has no up and the last no down. Across
        /// goes to the other list's entry nearest in height: at y 300, rows at 310 and 280 give the
        /// one at 310. A tie goes to the one listed first.
        /// </summary>
        private static void Chain(List<Selectable> col, List<Selectable> other)
        {
            for (var i = 0; i < col.Count; i++)
            {
                // Across: whichever of the other column's entries sits
                // nearest this one in height.
                Selectable across = other.Count > 0
                    ? other.OrderBy(o => Mathf.Abs(o.transform.position.y - col[i].transform.position.y)).First()
                    : null;
                // Across goes right from the left column, left from the right.
                bool inward = other.Count == 0 || col[i].transform.position.x < other[0].transform.position.x;
                col[i].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = i > 0 ? col[i - 1] : null,
                    selectOnDown = i < col.Count - 1 ? col[i + 1] : null,
                    selectOnRight = inward ? across : null,
                    selectOnLeft = inward ? null : across,
                };
            }
        }

        /// <summary>
        /// The chapter name goes in the page's outer corner and the page number in the inner
        /// corner. Blank pages get no number, and pages of chapter 0 no chapter name.
        /// </summary>
        private void DrawPage(RectTransform c, BookPage page, bool left)
        {
            if (page.Chapter != 0)
            {
                var name = L(BookPages.ChapterToken(page.Chapter));
                Label(c, name, 17f, Muted, FontStyles.Italic, left ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.TopRight);
            }

            if (page.Kind != PageKind.Blank)
                Label(c, page.Number.ToString(), 17f, Muted, FontStyles.Normal, left ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft);

            var pageIndex = left ? 0 : 1;
            switch (page.Kind)
            {
                case PageKind.Title: DrawTitle(c); break;
                case PageKind.Contents: DrawContents(c); break;
                case PageKind.Craft: DrawCraft(c, page.CraftId, pageIndex); break;
                case PageKind.Wine:
                    // The child count after the header labels. Only wine content added after this
                    // index is removed before a compact redraw.
                    var chapterMark = c.childCount;
                    // DrawWine returns float.MaxValue when there are no margin notes to fit, so
                    // only a page whose notes shrank to 12 or 11 points is redrawn compact.
                    if (DrawWine(c, page.Wine, pageIndex, compact: false) < MarginMin)
                    {
                        // The margin notes had to shrink too far: clear the
                        // page and write the compact layout instead.
                        for (var i = c.childCount - 1; i >= chapterMark; i--)
                        {
                            var child = c.GetChild(i).gameObject;
                            child.SetActive(false);
                            // Unparenting at once keeps the compact draw and the overflow scan
                            // from meeting children whose Destroy is still pending.
                            child.transform.SetParent(null, false);
                            Destroy(child);
                        }
                        DrawWine(c, page.Wine, pageIndex, compact: true);
                        CompactPages.Add(page.Number);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the title, the collection statistics, a progress row per wine chapter, then the
        /// three action buttons. A running y offset grows by each label's preferred height plus a
        /// gap.
        /// </summary>
        private void DrawTitle(RectTransform c)
        {
            var player = Player.m_localPlayer;
            var book = _table.Book;
            var y = PadTop;
            y += Label(c, L("$winemaking_book_title"), 40, HeadInk, FontStyles.Bold,
                TextAlignmentOptions.Top, y: y).preferredHeight + 10f;
            // Counts for the statistics line, in the order the token uses them. Craft pages and
            // epigraphs are counted from what this book holds, and margin notes from the book's
            // notes across all wines.
            var craft = Lore.CraftPages.Count(id => book.HasCraftPage(id));
            var epigraphs = Lore.Wines.Count(w => book.ShowsEpigraph(w));
            var epigraphed = Lore.Wines.Count(w => w.EpigraphToken != null);
            var margins = Lore.Wines.Sum(w => w.Notes.Count(n => book.Notes.ContainsKey(n.Id)));
            var notes = Lore.Wines.Sum(w => w.Notes.Count);
            var stats = L("$winemaking_book_stats", Lore.WineCount.ToString(),
                Lore.KnownWines(player).Count().ToString(),
                Lore.Wines.Count(w => book.Recipes.ContainsKey(w.Id)).ToString(),
                craft.ToString(), Lore.CraftPageCount.ToString(),
                epigraphs.ToString(), epigraphed.ToString(), margins.ToString(), notes.ToString());
            y += Label(c, stats, 17f, Ink, FontStyles.Normal, TextAlignmentOptions.Top, y: y).preferredHeight + 26f;

            foreach (var chapter in BookPages.WineChapters())
            {
                // Written counts recipes in the book and known counts wines the player knows. Each
                // fraction is 0 for an empty chapter. With 3 of 8 written, the fill is 0.375,
                // which is 93.75 of the 250-unit bar.
                var written = chapter.Value.Count(w => book.Recipes.ContainsKey(w.Id));
                var known = chapter.Value.Count(w => Lore.Knows(player, w));
                Label(c, L(BookPages.ChapterToken(chapter.Key)), 18f, Ink, x: 0f, y: y, width: 250f);
                Bar(c, 250f, y + 6f, 250f, 14f,
                    chapter.Value.Count > 0 ? (float)written / chapter.Value.Count : 0f,
                    chapter.Value.Count > 0 ? (float)known / chapter.Value.Count : 0f);
                Label(c, L("$winemaking_book_bar", written.ToString(), chapter.Value.Count.ToString()),
                    16f, Muted, FontStyles.Normal, TextAlignmentOptions.TopRight, x: 0f, y: y + 1f, width: ContentW);
                y += 32f;
            }

            y += 30f;
            // Write is offered when the player has recipes the book lacks and no write is pending.
            // Read is offered when the book has recipes new to the player. Insert is offered when
            // the player has notes to put in and no insert is pending.
            var writable = _table.NewForBook(player).Count;
            AddButton(c, L("$winemaking_book_btn_write") + (writable > 0 ? $" (+{writable})" : ""),
                y, enabled: writable > 0 && !_table.WaitingWrite,
                onClick: () => _table.WriteMyRecipes(Player.m_localPlayer));
            y += 62f;
            var fresh = _table.NewForPlayer(player).Count;
            AddButton(c, L("$winemaking_book_btn_read") + (fresh > 0 ? " (" + New(fresh) + ")" : ""),
                y, enabled: fresh > 0, onClick: () =>
                {
                    _table.ReadBook(Player.m_localPlayer);
                    Render(animate: false);
                });
            y += 62f;

            var alsoInsertable = _table.Insertable(player, null).Count;
            AddButton(c,
                L("$winemaking_book_btn_insert") + (alsoInsertable > 0 ? $" ({alsoInsertable})" : ""),
                y, enabled: alsoInsertable > 0 && !_table.WaitingInsert,
                onClick: () => _table.InsertNotes(Player.m_localPlayer));
        }

        /// <summary>
        /// For Russian, the singular token is used when Fmt.RuPlural picks its first form for n;
        /// every other case uses the general token.
        /// </summary>
        private static string New(int n)
        {
            return Fmt.Russian && Fmt.RuPlural(n, "1", "2", "5") == "1"
                ? L("$winemaking_book_new_one", n.ToString())
                : L("$winemaking_book_new", n.ToString());
        }

        /// <summary>
        /// A faint full-width track, a wine-red fill for the written fraction, and a 3-unit amber
        /// strip 2 units below for the known fraction. Both fractions are clamped to 0–1, and a
        /// zero fraction draws nothing.
        /// </summary>
        private void Bar(RectTransform c, float x, float y, float w, float h, float fill, float known)
        {
            Img(c, BookArt.White, new Color(0.55f, 0.45f, 0.32f, 0.35f), x, y, w, h, false);
            if (fill > 0f)
                Img(c, BookArt.White, new Color(0.50f, 0.12f, 0.12f, 0.85f), x, y, w * Mathf.Clamp01(fill), h, false);
            if (known > 0f)
                Img(c, BookArt.White, new Color(0.8f, 0.55f, 0.15f, 0.95f), x, y + h + 2f, w * Mathf.Clamp01(known), 3f, false);
        }

        private void AddButton(RectTransform c, string text, float y, bool enabled, Action onClick)
        {
            // The button is 440 by 48, pivoted at its top centre, and placed at x = 324, the
            // column's middle.
            var go = GUIManager.Instance.CreateButton(text, c, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 440f, 48f);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(ContentW / 2f, -y);
            var button = go.GetComponent<Button>();
            button.interactable = enabled;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => onClick());
            // The wash and lozenges behind the button, slotted where the
            // button sits in its parent's order.
            var band = Band(c, "button_band", 62f, y - 12f, 524f, 72f);
            band.transform.SetSiblingIndex(go.transform.GetSiblingIndex());
            // The lozenges sit at 324 ∓ 239 and at y + 24, the vertical middle of the 48-tall
            // button.
            var markL = Mark(c, "button_mark", 85f, y + 24f);
            var markR = Mark(c, "button_mark", 563f, y + 24f);

            var focus = go.AddComponent<BookFocus>();
            focus.Target = button;
            focus.Apply = k =>
            {
                band.color = new Color(BandWine.r, BandWine.g, BandWine.b, ButtonBandAlpha * k);
                markL.color = markR.color = new Color(Accent.r, Accent.g, Accent.b, k);
            };

            // A smaller caption; disabled buttons grey theirs.
            var caption = go.GetComponentInChildren<Text>();
            if (caption != null)
            {
                caption.fontSize = 19;
                if (!enabled) caption.color = new Color(0.62f, 0.58f, 0.52f);
            }
            TitleButtons.Add(button);
        }

        // Contents: the craft pages, then each wine chapter with its wines,
        // every row a link to its page.
        private void DrawContents(RectTransform c)
        {
            var player = Player.m_localPlayer;
            var book = _table.Book;
            // The bands and marks go in a layer added before any row, so they draw behind the
            // rows' text.
            var link = Rect("link_marks", c);
            link.anchorMin = Vector2.zero;
            link.anchorMax = Vector2.one;
            link.offsetMin = link.offsetMax = Vector2.zero;
            var y = PadTop;

            y += Label(c, L("$winemaking_book_contents"), PadTop, HeadInk, FontStyles.Bold,
                TextAlignmentOptions.Top, y: y).preferredHeight + 14f;
            // Rows share the body height, within readable bounds.
            var chapters = BookPages.WineChapters();
            var entries = 1 + chapters.Count + chapters.Sum(ch => ch.Value.Count);
            var band = Mathf.Clamp((BodyBottom - y) / entries, 14f, 24f);
            var line = Mathf.Clamp(band * 0.72f, 11f, 17f);

            // The craft row links to the first craft page, and each chapter row to its first
            // wine's page.
            var craftFirst = _pages.First(pg => pg.Kind == PageKind.Craft).Number;
            Link(c, link, L("$winemaking_book_craft"), craftFirst, 0f, y, band, line + 1f, Ink, FontStyles.Bold);
            y += band;
            foreach (var chapter in chapters)
            {
                var first = _pages.First(pg => pg.Kind == PageKind.Wine && pg.Wine == chapter.Value[0]).Number;
                Link(c, link, L(BookPages.ChapterToken(chapter.Key)), first, 0f, y, band, line + 1f, Ink, FontStyles.Bold);
                y += band;

                foreach (var w in chapter.Value)
                {
                    var page = _pages.First(pg => pg.Wine == w).Number;
                    // A wine's name shows when the book holds its recipe or the player knows it.
                    // Otherwise the row reads as unknown in grey, still linking to its page.
                    var known = book.Recipes.ContainsKey(w.Id) || Lore.Knows(player, w);
                    Link(c, link, known ? L(w.Recipe.NameToken) : L("$winemaking_book_unknown"),
                        page, RibbonHidden, y, band, line, known ? Ink : Grey, FontStyles.Normal);
                    y += band;
                }
            }
        }

        // A link is its whole row band, so the entire row is clickable.
        private void Link(RectTransform parent, RectTransform marks, string text, int page, float x, float y, float h, float size,
            Color color, FontStyles style)
        {
            var rt = Rect("link", parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(ContentW - x, h);
            rt.anchoredPosition = new Vector2(x, -y);
            var background = rt.gameObject.AddComponent<Image>();
            background.sprite = BookArt.White;
            background.color = new Color(1f, 1f, 1f, 0f);
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.transition = Selectable.Transition.None;
            // Navigation is wired up by SetupNavigation.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => GoToPage(page));
            _links.Add(button);

            // The wash reaches past the row, with the mark in its left end.
            var band = Band(marks, "link_band", x - LinkBandLeft, y - LinkBandPadY,
                ContentW - x + LinkBandLeft + LinkBandRight, h + LinkBandPadY * 2f);
            var mark = Mark(marks, "link_mark", x - LinkBandLeft + 11f, y + h / 2f);

            var left = Text(rt, text, size, color, style, TextAlignmentOptions.MidlineLeft);
            left.name = "contents_line";
            left.rectTransform.anchorMin = Vector2.zero;
            left.rectTransform.anchorMax = Vector2.one;
            left.rectTransform.offsetMin = left.rectTransform.offsetMax = Vector2.zero;
            var right = Text(rt, page.ToString(), size, Muted, FontStyles.Normal, TextAlignmentOptions.MidlineRight);
            right.rectTransform.anchorMin = Vector2.zero;
            right.rectTransform.anchorMax = Vector2.one;
            right.rectTransform.offsetMin = right.rectTransform.offsetMax = Vector2.zero;
            // The lit name colour is 60% of the way from the row's colour to LinkInkOn. The focus
            // animation blends toward it by k.
            var nameOn = Color.Lerp(color, LinkInkOn, 0.6f);

            var focus = rt.gameObject.AddComponent<BookFocus>();
            focus.Target = button;
            focus.Apply = k =>
            {
                band.color = new Color(BandWine.r, BandWine.g, BandWine.b, LinkBandAlpha * k);
                mark.color = new Color(Accent.r, Accent.g, Accent.b, k);
                left.color = Color.Lerp(color, nameOn, k);
                right.color = Color.Lerp(Muted, Ink, k);
            };
        }

        /// <summary>
        /// A craft page the book lacks gets grey parchment, dimmed icons, a hint of the note's
        /// biome when the note exists, and a missing line. A found page gets its text and bullet
        /// rules, set at the largest size from 21 down to 12 that fits the page.
        /// </summary>
        private void DrawCraft(RectTransform c, string id, int pageIndex)
        {
            var book = _table.Book;
            var note = Lore.Note(id);
            var found = book.HasCraftPage(id);
            // The book page has its own title token. Other ids use the note's title, or show the
            // raw id when there is no note.
            var title = id == Lore.BookPageId ? L("$winemaking_craft_title_book")
                : note != null ? L(note.TitleToken) : id;
            var topic = id.StartsWith(Lore.CraftPrefix) ? id.Substring(Lore.CraftPrefix.Length) : null;

            var y = BodyTop;
            if (!found)
                _pageImage[pageIndex].color = GreyPage;

            // The topic's icons in a row, the title beside them.
            var icons = CraftIcons(note != null ? note.Topic : topic);
            var x = 0f;
            // Icons are 56 units square, spaced every 62, and the title starts 8 past the last
            // one. Without icons the title is not lowered, and the body starts a further 44 down.
            foreach (var icon in icons)
            {
                Img(c, icon, found ? Color.white : new Color(0.25f, 0.23f, 0.21f, 0.5f), x, y, 56f, 56f);
                x += 62f;
            }
            var titleY = y + (icons.Count > 0 ? 6f : 0f);
            Label(c, title, 28, found ? HeadInk : Grey, FontStyles.Bold, TextAlignmentOptions.TopLeft, x: x + 8f, y: titleY, width: ContentW - x - 8f);
            y += icons.Count > 0 ? 70f : BodyTop;
            if (!found)
            {
                if (note != null)
                    y += Label(c, L("$winemaking_book_note_lies", L(Lore.BiomeToken(note.Biome))), 21f, Muted, x: 0f, y: y, width: ContentW).preferredHeight + 12f;
                Label(c, L("$winemaking_book_note_missing"), 18f, Grey, FontStyles.Italic, TextAlignmentOptions.TopLeft, x: 0f, y: y, width: ContentW);
                return;
            }

            var body = L(id == Lore.BookPageId ? "$winemaking_craft_text_book" : note.TextToken);
            var lines = id == Lore.BookPageId ? CraftShort.Lines("book") : CraftShort.Lines(note);
            for (var size = 21f; size >= 12f; size -= 1f)
            {
                var smaller = size - 3f;
                // The estimate counts the body at size plus a 32 gap, and each bullet at size - 3
                // plus 3. At size 12 the text is drawn even if the estimate still exceeds the
                // space left.
                var cost = Measure(body, size, ContentW) + 32f
                    + lines.Sum(l => Measure("• " + l, smaller, ContentW)) + lines.Count * 3f;
                if (cost <= BodyBottom - y || size <= 12f)
                {
                    y += Named(Label(c, body, size, Ink, y: y), "craft_text").preferredHeight + 14f;
                    // With no rule lines, the divider and bullets are skipped.
                    if (lines.Count <= 0) break;
                    Img(c, BookArt.White, new Color(0.42f, 0.30f, 0.20f, 0.55f),
                        x: 0f, y: y, w: ContentW, h: 1.5f, preserveAspect: false).name = "rules_line";
                    y += 12f;
                    foreach (var line in lines)
                        y += Named(Label(c, "• " + Paper(line), smaller, Muted,
                            x: 0f, y: y, width: ContentW), "craft_rule").preferredHeight + 3f;
                    break;
                }
            }
        }

        // The topic's icons: items from ObjectDB, pieces from ZNetScene;
        // anything not loaded is skipped, since a blank square reads as a bug.
        private static List<UnityEngine.Sprite> CraftIcons(string topic)
        {
            var sprites = new List<UnityEngine.Sprite>();
            void Item(string prefab)
            {
                var s = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()
                    ?.m_itemData.GetIcon();
                if (s != null) sprites.Add(s);
            }
            void PieceIcon(string prefab)
            {
                var s = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Piece>()?.m_icon;
                if (s != null) sprites.Add(s);
            }

            switch (topic)
            {
                case "book": PieceIcon(TablePrefab.Prefab); break;
                case "light" : Item(GrapeVariety.Light.GrapePrefab); Item(GrapeVariety.Light.CuttingPrefab); break;
                case "dark" : Item(GrapeVariety.Dark.GrapePrefab); Item(GrapeVariety.Dark.CuttingPrefab); break;
                case "sun": Item(GrapeVariety.Sun.GrapePrefab); Item(GrapeVariety.Sun.CuttingPrefab); break;
                case "vineberry": Item("Vineberry"); break;
                case "berries": Item("Raspberry"); Item("Blueberries"); Item("Cloudberry"); break;
                case "planting": PieceIcon(PlantingPrefabs.TrellisPrefab); Item("Cultivator"); break;
                case "press": PieceIcon(PressFeature.PiecePrefabName); Item(VesselItem.PrefabName); break;
                case "blends" : Item(GrapeVariety.Light.GrapePrefab); Item(GrapeVariety.Dark.GrapePrefab); Item(GrapeVariety.Sun.GrapePrefab); break;
                case "additives": PieceIcon(PressFeature.PiecePrefabName); break;
                case "ferment": PieceIcon(BarrelPrefabs.FermentPrefab); Item(VesselItem.PrefabName); break;
                case "aging": PieceIcon(BarrelPrefabs.AgingPrefab); break;
                case "tasting":
                    var icon = WineItems.Icon(10); if (icon != null) sprites.Add(icon); break;
            }
            return sprites;
        }

        // Returns the size the margin notes fit at, or float.MaxValue when
        // there are none to fit.
        private float DrawWine(RectTransform c, WineLore w, int pageIndex, bool compact)
        {
            // The compact layout sets the text a step smaller with tighter
            // ingredient rows.
            var stepDown = compact ? 2f : 0f;
            var rowHeight = compact ? 32f : 38f;
            var rowIcon = compact ? 30f : 34f;
            var player = Player.m_localPlayer;
            var book = _table.Book;
            // Known means the book holds the recipe; tried means the player knows the wine. A wine
            // that is neither gets the grey page and the unknown heading.
            var known = book.Recipes.TryGetValue(w.Id, out var entryRecipe);
            var tried = Lore.Knows(player, w);
            var found = known || tried;
            if (!found)
                _pageImage[pageIndex].color = GreyPage;

            var y = BodyTop;
            // The icon follows the colour index derived from the fruit counts, and is dimmed for
            // an unknown wine.
            var icon = WineItems.Icon(WineColor.Index(w.Counts));
            Img(c, icon, found ? Color.white : new Color(0.22f, 0.2f, 0.18f, 0.55f), x: 0f, y: y, w: 100f, h: 100f);

            const float tx = 116f;
            var ty = y + 4f;
            if (found)
            {
                ty += Label(c, L(w.Recipe.NameToken), 32f, HeadInk, FontStyles.Bold,
                    TextAlignmentOptions.TopLeft, tx, ty, ContentW - tx).preferredHeight + 2f;
                ty += Label(c, L(LoreTooltip.KindToken(w)), 19f, Muted, FontStyles.Italic,
                    TextAlignmentOptions.TopLeft, tx, ty, ContentW - tx).preferredHeight + 4f;
                // Whether the book or the player still lacks this recipe.
                if (known && !tried)
                    ty += Label(c, L("$winemaking_book_mark_read"), 18f, Accent,
                        FontStyles.Bold, TextAlignmentOptions.TopLeft, tx, ty, ContentW - tx).preferredHeight;
                else if (!known && tried)
                    ty += Label(c, L("$winemaking_book_mark_write"), 18f, Accent,
                        FontStyles.Bold, TextAlignmentOptions.TopLeft, tx, ty, ContentW - tx).preferredHeight;
            }
            else
            {
                ty += Label(c, L("$winemaking_book_unknown"), 32f, Grey, FontStyles.Bold, TextAlignmentOptions.TopLeft, tx, ty, ContentW - tx).preferredHeight + 6f;
                if (w.Biome != Heightmap.Biome.None)
                    ty += Label(c, L("$winemaking_book_opens", L(Lore.BiomeToken(w.Biome))), 22f, Muted, FontStyles.Normal, TextAlignmentOptions.TopLeft, tx, ty, ContentW - tx).preferredHeight;
            }
            // The body starts below whichever is lower: the 100-unit icon with 8 units spare, or
            // the heading text plus 10.
            y = Mathf.Max(y + 108f, ty + 10f);

            if (found)
            {
                // The book's epigraph when it shows one, a faded placeholder when the wine has an
                // epigraph the book lacks, and nothing for a wine with none.
                if (book.ShowsEpigraph(w))
                    y += Label(c, L(w.EpigraphToken), 19f - stepDown, Ink, FontStyles.Italic,
                        TextAlignmentOptions.TopLeft, x: 0f, y: y, width: ContentW).preferredHeight + 8f - stepDown;
                else if (w.EpigraphToken != null)
                    y += Label(c, L("$winemaking_book_epigraph_missing"), 17f - stepDown, FadedInk,
                        FontStyles.Italic, TextAlignmentOptions.TopLeft,
                        x: 0f, y: y, width: ContentW).preferredHeight + 8f - stepDown;
                // Special, joke and external wines carry their description.
                if (w.Recipe.Kind == WineKind.Special || w.Recipe.Kind == WineKind.Joke || w.Recipe.External)
                    y += Label(c, L(w.Recipe.DescToken), 17f - stepDown, Muted, FontStyles.Normal, TextAlignmentOptions.TopLeft,
                        x: 0f, y: y, width: ContentW).preferredHeight + 8f - stepDown;
                y += Label(c, L(LoreTooltip.BatchToken(w.Batch)) + ":", 19f - stepDown, HeadInk, FontStyles.Bold, TextAlignmentOptions.TopLeft, x: 0f, y: y, width: ContentW).preferredHeight + 4f;

                // Ingredients two to a row, each icon beside its text.
                var rows = new List<KeyValuePair<UnityEngine.Sprite, string>>();
                foreach (var f in Press.Fruit.All.Where(f => w.Counts[f.Index] > 0))
                    rows.Add(new KeyValuePair<UnityEngine.Sprite, string>(f.Icon,
                        L(f.NameToken) + " <b>×" + w.Counts[f.Index] + "</b>"));
                foreach (var a in Press.Additive.All.Where(a => w.Adds[a.Index] > 0))
                {
                    var prefab = a.ItemPrefab?.GetComponent<ItemDrop>();
                    rows.Add(new KeyValuePair<UnityEngine.Sprite, string>(
                        prefab != null ? prefab.m_itemData.GetIcon() : null,
                        "+ " + L(a.NameToken) + " <b>×" + w.Adds[a.Index] + "</b>"));
                }
                for (var i = 0; i < rows.Count; i++)
                {
                    // Two columns 324 apart. The y offset advances after each second entry and
                    // after the last, so 5 entries take 3 rows.
                    var rowX = (i % 2) * 324f;
                    if (rows[i].Key != null)
                        Img(c, rows[i].Key, Color.white, x: rowX, y: y, w: rowIcon, h: rowIcon);
                    // The text is centred on the row by offsetting (row height - 24) / 2: 7 units
                    // in the normal layout and 4 in compact.
                    Label(c, rows[i].Value, 18f - stepDown, Ink, FontStyles.Normal, TextAlignmentOptions.TopLeft, x: rowX + rowIcon + 6f, y: y + (rowHeight - 24f) / 2f, width: 324f - rowIcon - 10f);
                    if (i % 2 == 1 || i == rows.Count - 1) y += rowHeight;
                }
                if (w.Batch == 12)
                    y += Label(c, L("$winemaking_lore_double"), 16f - stepDown, Muted, FontStyles.Italic, TextAlignmentOptions.TopLeft, x: 0f, y: y, width: ContentW).preferredHeight + 8f - stepDown;

                // The effects at each aging mark.
                for (var mark = 0; mark <= 3; mark++)
                {
                    // Mark 0 is labelled young, and marks 1 to 3 by that many stars. The effect
                    // text is set 100 units in beside its label.
                    var markLabel = mark == 0 ? L("$winemaking_book_young") : new string('★', mark);
                    Label(c, markLabel, 17f - stepDown, HeadInk, FontStyles.Bold, TextAlignmentOptions.TopLeft, x: 0f, y: y, width: 96f);
                    y += Label(c, Paper(LoreTooltip.EffectText(w, mark, " · ")), 17f - stepDown, Ink, FontStyles.Normal,
                        TextAlignmentOptions.TopLeft, x: 100f, y: y, width: ContentW - 100f).preferredHeight + 3f;
                }

                if (known)
                {
                    y += 4f;
                    // Who wrote the recipe into the book, and on which day.
                    y += Label(c, L("$winemaking_book_written", entryRecipe.Author, entryRecipe.Day.ToString()),
                        17f - stepDown, Muted, FontStyles.Italic, TextAlignmentOptions.TopLeft, x: 0f, y: y, width: ContentW).preferredHeight;
                }

                // In compact mode the gaps shrink along with the text, leaving more height for the
                // margin notes.
                y += compact ? 6f : 10f;
            }
            else
                y += 16f;

            return DrawMargins(c, w, book, y);
        }

        /// <summary>
        /// Returns float.MaxValue for a wine without notes and for one whose notes the book lacks.
        /// The latter shows a count of what is missing. Otherwise the notes are drawn at the size
        /// the loop settles on, and that size is returned.
        /// </summary>
        private float DrawMargins(RectTransform c, WineLore w, TableBook book, float y)
        {
            // Only the margin notes this book carries.
            if (w.Notes.Count == 0) return float.MaxValue; // not every wine has them
            var mine = w.Notes.Where(n => book.Notes.ContainsKey(n.Id)).ToList();
            if (mine.Count == 0)
            {
                Label(c, L("$winemaking_book_margins_none", w.Notes.Count.ToString()), 18f, Muted, FontStyles.Italic,
                    TextAlignmentOptions.TopLeft, x: 0f, y: y, width: ContentW);
                return float.MaxValue;
            }

            var head = L("$winemaking_book_margins", mine.Count.ToString(), w.Notes.Count.ToString());
            var lines = mine.Select(n => L(n.TextToken)).ToList();
            // The height left to the content bottom. If y is already past 764 it is negative, and
            // the loop below runs down to its floor.
            var budget = BodyBottom - y;

            // Shrink the notes a point at a time until they fit the page.
            var size = 19f;
            // Tries 19, 18, … and stops at 11 even if the notes still do not fit. With a 200-unit
            // budget, a 24-unit head and two 80-unit notes, 19 needs 24 + 6 + 2 × 88 = 206, so the
            // loop goes on to 18.
            while (size > 11f)
            {
                var height = Measure(head, size, ContentW) + 6f
                    + lines.Sum(t => Measure(t, size, 630f) + 8f);
                if (height <= budget) break;
                size -= 1f;
            }

            y += Named(Label(c, head, size, HeadInk, FontStyles.Bold,
                TextAlignmentOptions.TopLeft, x: 0f, y: y, width: ContentW), "margins_head").preferredHeight + 6f;
            foreach (var text in lines)
            {
                // Each note gets a thin wine-red bar at its left, 2 units shorter than the note's
                // measured height.
                Img(c, BookArt.White, new Color(0.55f, 0.16f, 0.10f, 0.35f),
                    x: 4f, y: y + 2f, w: 3f, h: Measure(text, size, 630f) - 2f, preserveAspect: false);
                y += Named(Label(c, text, size, Ink, FontStyles.Italic,
                    TextAlignmentOptions.TopLeft, x: 18f, y: y, width: 630f), "margins_note").preferredHeight + 8f;
            }
            return size;
        }

        // Recolours the tooltip tints so they read on parchment.
        private static string Paper(string s)
        {
            return s.Replace("<color=orange>", "<color=#8a3c0a>")
                .Replace("<color=#aaaaaa>", "<color=#6b5a48>")
                .Replace("<color=#ff9a60>", "<color=#8a3c0a>")
                .Replace("<color=#ffd24a>", "<color=#8a5a0a>");
        }

        // ──────────────────────── primitives ────────────────────────

        private static string L(string token, params string[] words)
        {
            return Localization.instance.Localize(token, words);
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5; // UI
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// A bold style takes the heading font, and every other style the body font. Rich text is
        /// on, raycasts are off, and text overflows its rect rather than being cut.
        /// </summary>
        private TMP_Text Text(RectTransform parent, string text, float size, Color color,
            FontStyles style = FontStyles.Normal, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            var t = Rect("text", parent);
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
            t.pivot = new Vector2(0.5f, 0.5f);
            var tmp = t.gameObject.AddComponent<TextMeshProUGUI>();
            tmp.font = style == FontStyles.Bold ? _bold : _font;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.fontStyle = style;
            tmp.alignment = align;
            tmp.richText = true;
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.text = text;
            return tmp;
        }

        // A wrapped text block laid out from the top of its parent column.
        // Returns the laid-out field so callers chain off preferredHeight.
        private TMP_Text Label(RectTransform parent, string text, float size, Color color,
            FontStyles style = FontStyles.Normal, TextAlignmentOptions align = TextAlignmentOptions.TopLeft,
            float x = 0f, float y = 0f, float width = ContentW)
        {
            var tmp = Text(parent, text, size, color, style, align);
            var rt = tmp.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            var height = tmp.GetPreferredValues(text, width, 0f).y;
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(x, -y);
            return tmp;
        }

        private static TMP_Text Named(TMP_Text t, string name)
        {
            t.name = name;
            return t;
        }

        // Preferred height of a block, measured on one hidden text field.
        private float Measure(string text, float size, float width)
        {
            if (_measure == null)
            {
                _measure = Text(Rect("measure", transform), "", size, Color.clear,
                    align: TextAlignmentOptions.TopLeft);
                _measure.gameObject.SetActive(false);
            }
            _measure.fontSize = size;
            return _measure.GetPreferredValues(text, width, 0f).y;
        }

        /// <summary>
        /// Places an image by its top-left corner, with y measured downward. It keeps its aspect by
        /// default and ignores raycasts.
        /// </summary>
        private static Image Img(RectTransform parent, Sprite sprite, Color color, float x, float y, float w, float h, bool preserveAspect = true)
        {
            var rt = Rect("image", parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.preserveAspect = preserveAspect;
            image.raycastTarget = false;
            return image;
        }
    }
}
