/*
 * A single shared Unity panel lets the local player move fruit between their inventory and a
 * pressing vat, start a press batch and collect the result. Show builds the UI once through Create
 * and Build, binds it to a vat, blocks input and marks the vat in use; Hide undoes those steps.
 * While the panel is open, Update closes it when the player can no longer use it, reads keys after
 * a short delay and redraws every 0.2 seconds. Button clicks and keys all lead to Add, Return,
 * StartBatch or Take, which call the vat's Try methods, pass the result to PressVat.Notify and
 * redraw. FruitInventory counts, removes and adds fruit in an Inventory, matching unequipped items
 * by drop prefab name.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Winemaking.Features.Press
{
    /// <summary>
    /// The pressing vat panel: add or return 1 or 6 of a fruit at a time and start the
    /// press on demand.
    /// </summary>
    internal sealed class PressPanel : MonoBehaviour
    {
        /// <summary>
        /// Created on the first Show and reused afterwards; the panel is hidden and shown by
        /// toggling its GameObject, never destroyed.
        /// </summary>
        private static PressPanel _instance;

        /// <summary>
        /// The wood panel object; its activeSelf is the open flag that Current, Show, Hide and
        /// Update all test.
        /// </summary>
        private GameObject _root;
        private PressVat _vat;
        /// <summary>
        /// Time.time of the last Show; Update ignores keys until 0.25 seconds after it.
        /// </summary>
        private float _openedAt;
        /// <summary>
        /// Counts down by frame time and is reset to 0.2 by Refresh, so an open panel redraws at
        /// least every 0.2 seconds.
        /// </summary>
        private float _refreshTimer;
        /// <summary>
        /// Index into Fruit.All of the row the keys act on; button clicks also set it, and it keeps
        /// its value across closes.
        /// </summary>
        private int _selected;

        /// <summary>
        /// Widgets for one fruit; Build fills _rows in Fruit.All order, so _rows[i] belongs to
        /// Fruit.All[i].
        /// </summary>
        private sealed class Row
        {
            public Fruit Fruit;
            public RectTransform Rect;
            public Text InVat;
            public Text Have;
            public Button Minus;
            public Button Plus;
            public Button PlusSix;
        }

        private readonly List<Row> _rows = new List<Row>();

        private Text _status;
        private Text _totals;
        private Text _hint;
        private Button _returnAll;
        private Button _start;
        private Button _take;
        private Image _highlight;

        /// <summary>The panel's current vat, or null when closed.</summary>
        [CanBeNull]
        internal static PressVat Current => _instance != null && _instance._root.activeSelf ? _instance._vat : null;

        /// <summary>
        /// True only while the panel exists, is active and holds a vat.
        /// </summary>
        internal static bool IsVisible => Current != null;

        /// <summary>Opens the panel for <paramref name="vat"/>; a panel open for another vat is
        /// closed first.</summary>
        internal static void Show(PressVat vat)
        {
            // With no GUI, no front canvas or no vat, nothing is built or shown.
            if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null || vat == null)
            {
                return;
            }
            if (_instance == null)
            {
                Create();
            }
            // When switching vats, Hide releases the old vat's in-use claim and unblocks input
            // before the new vat is bound.
            if (Current != null && Current != vat)
            {
                Hide();
            }
            _instance._vat = vat;
            _instance._openedAt = Time.time;
            // Keeps the selection in range, e.g. with 5 fruits a stored 7 becomes 4.
            _instance._selected = Mathf.Clamp(_instance._selected, 0, Fruit.Count - 1);
            // Input is blocked only on the closed-to-open change, so each BlockInput(true) pairs
            // with the single BlockInput(false) in Hide.
            if (!_instance._root.activeSelf)
            {
                _instance._root.SetActive(true);
                GUIManager.BlockInput(true); // hold the avatar still while pressing
            }
            vat.SetInUse(true);
            _instance.Refresh();
        }

        internal static void Hide()
        {
            // Hide may be called again by the close button, the keys and Update; an already closed
            // panel returns here without changes.
            if (_instance == null || !_instance._root.activeSelf)
            {
                return;
            }
            _instance._root.SetActive(false);
            GUIManager.BlockInput(false);
            if (_instance._vat != null)
            {
                _instance._vat.SetInUse(false);
            }
            // With no vat, Add, Return, StartBatch, Take and Refresh do nothing.
            _instance._vat = null;
        }

        private static void Create()
        {
            // A 640 by 640 panel centered on the custom GUI front layer.
            GameObject go = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, 640f, 640f);
            go.name = "WinemakingPressPanel";
            _instance = go.AddComponent<PressPanel>();
            _instance._root = go;
            _instance.Build(go.transform);
            // Built hidden; only Show activates it.
            go.SetActive(false);
        }

        private Text AddText(Transform parent, string text, Vector2 pos, float width, float height,
            int size, Color color, TextAnchor anchor, Font font = null)
        {
            // Text is centered on the parent and offset by pos, with a black outline and bold
            // serif as the default font.
            Text t = GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), pos, font ?? GUIManager.Instance.AveriaSerifBold, size, color,
                true, Color.black, width, height).GetComponent<Text>();
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            return t;
        }

        private Button AddButton(Transform parent, string text, Vector2 pos, float width, Action onClick)
        {
            GameObject go = GUIManager.Instance.CreateButton(
                Localization.instance.Localize(text), parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, width, 34f);
            // Named from the unlocalized text, so names such as btn_+1 stay the same in every
            // language.
            go.name = "btn_" + text;
            Button b = go.GetComponent<Button>();
            OneSoundPerClick(b);
            b.onClick.AddListener(() => onClick());
            return b;
        }

        /// <summary>
        /// Configures a panel button so a click makes exactly one sound: navigation is switched off
        /// and the ButtonSfx select-sound prefabs are cleared.
        /// </summary>
        internal static void OneSoundPerClick(Button b)
        {
            // With navigation off, arrow keys and the D-pad no longer move UI selection between
            // buttons, leaving those inputs to HandleKeys.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            ButtonSfx sfx = b.GetComponent<ButtonSfx>();
            if (sfx != null)
            {
                sfx.m_selectSfxPrefab = null;
                sfx.m_selectSfxPrefabVibrationOnly = null;
            }
        }

        private void Build(Transform p)
        {
            Color beige = GUIManager.Instance.ValheimBeige;
            Color orange = GUIManager.Instance.ValheimOrange;
            Localization loc = Localization.instance;

            AddText(p, loc.Localize("$winemaking_press_piece"), new Vector2(0f, 280f), 560f, 44f,
                30, orange, TextAnchor.MiddleCenter, GUIManager.Instance.NorseBold);
            _status = AddText(p, "", new Vector2(0f, 228f), 580f, 52f, 17, beige, TextAnchor.MiddleCenter);

            AddText(p, loc.Localize("$winemaking_press_col_invat"), new Vector2(-10f, 186f), 90f, 24f,
                15, Color.gray, TextAnchor.MiddleCenter);
            AddText(p, loc.Localize("$winemaking_press_col_have"), new Vector2(70f, 186f), 90f, 24f,
                15, Color.gray, TextAnchor.MiddleCenter);

            // Browsing highlight: a low-alpha orange bar behind the selected row.
            GameObject hl = new GameObject("highlight", typeof(RectTransform), typeof(Image));
            hl.transform.SetParent(p, false);
            _highlight = hl.GetComponent<Image>();
            _highlight.color = new Color(1f, 0.75f, 0.3f, 0.18f);
            RectTransform hrt = hl.GetComponent<RectTransform>();
            hrt.anchorMin = hrt.anchorMax = new Vector2(0.5f, 0.5f);
            hrt.sizeDelta = new Vector2(590f, 38f);

            for (int i = 0; i < Fruit.Count; i++)
            {
                Fruit f = Fruit.All[i];
                // Rows are 42 units apart from y = 148: row 0 at 148, row 3 at 22. Refresh uses
                // the same formula to place the highlight.
                float y = 148f - i * 42f;
                Row row = new Row { Fruit = f };

                // Only marks the row position; the icon, labels and buttons are parented to p
                // directly and share its y.
                GameObject rowGo = new GameObject("row_" + f.Id, typeof(RectTransform));
                rowGo.transform.SetParent(p, false);
                row.Rect = rowGo.GetComponent<RectTransform>();
                row.Rect.anchorMin = row.Rect.anchorMax = new Vector2(0.5f, 0.5f);
                row.Rect.anchoredPosition = new Vector2(0f, y);

                GameObject iconGo = new GameObject("icon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(p, false);
                Image icon = iconGo.GetComponent<Image>();
                icon.sprite = f.Icon;
                icon.preserveAspect = true;
                // With no sprite the image is disabled, so a plain white square is not drawn.
                icon.enabled = icon.sprite != null;
                RectTransform irt = iconGo.GetComponent<RectTransform>();
                irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 0.5f);
                irt.anchoredPosition = new Vector2(-272f, y);
                irt.sizeDelta = new Vector2(34f, 34f);

                AddText(p, loc.Localize(f.NameToken), new Vector2(-148f, y), 200f, 30f,
                    17, beige, TextAnchor.MiddleLeft);
                row.InVat = AddText(p, "0", new Vector2(-10f, y), 70f, 30f, 19, orange, TextAnchor.MiddleCenter);
                row.Have = AddText(p, "0", new Vector2(70f, y), 70f, 30f, 17, beige, TextAnchor.MiddleCenter);

                // A per-iteration copy, so each lambda keeps its own row index rather than the
                // shared loop variable.
                int idx = i;
                row.Minus = AddButton(p, "-1", new Vector2(148f, y), 50f, () =>
                {
                    // A mouse click moves the keyboard selection and highlight to the clicked row
                    // before the action redraws.
                    _selected = idx;
                    Return(f, 1);
                });
                row.Plus = AddButton(p, "+1", new Vector2(203f, y), 50f, () =>
                {
                    _selected = idx;
                    Add(f, 1);
                });
                row.PlusSix = AddButton(p, "+6", new Vector2(258f, y), 50f, () =>
                {
                    _selected = idx;
                    Add(f, 6);
                });
                _rows.Add(row);
            }

            _totals = AddText(p, "", new Vector2(0f, -160f), 580f, 52f, 17, beige, TextAnchor.MiddleCenter);

            // Passes no fruit and the largest count to TryReturn, the same call the gamepad X
            // button makes.
            _returnAll = AddButton(p, "$winemaking_press_btn_return", new Vector2(-200f, -220f), 180f,
                () => Return(null, int.MaxValue));
            // Start and Take sit at the same spot; Refresh shows one of them depending on whether
            // the phase is Done.
            _start = AddButton(p, "$winemaking_press_btn_start", new Vector2(0f, -220f), 180f,
                StartBatch);
            _take = AddButton(p, "$winemaking_press_btn_take", new Vector2(0f, -220f), 180f, Take);
            AddButton(p, "$winemaking_press_btn_close", new Vector2(200f, -220f), 160f, Hide);

            _hint = AddText(p, "", new Vector2(0f, -272f), 600f, 40f, 14, Color.gray, TextAnchor.MiddleCenter);
        }

        private void Add(Fruit f, int n)
        {
            // After Hide, or with no local player, clicks and keys do nothing.
            if (_vat == null || Player.m_localPlayer == null)
            {
                return;
            }
            // Redraws at once instead of waiting for the 0.2-second timer.
            PressVat.Notify(_vat.TryAdd(Player.m_localPlayer, f, n));
            Refresh();
        }

        private void Return(Fruit f, int n)
        {
            if (_vat == null || Player.m_localPlayer == null)
            {
                return;
            }
            PressVat.Notify(_vat.TryReturn(Player.m_localPlayer, f, n));
            Refresh();
        }

        private void StartBatch()
        {
            if (_vat == null || Player.m_localPlayer == null)
            {
                return;
            }
            PressVat.Notify(_vat.TryStart(Player.m_localPlayer));
            Refresh();
        }

        private void Take()
        {
            if (_vat == null || Player.m_localPlayer == null)
            {
                return;
            }
            PressVat.Notify(_vat.TryCollect(Player.m_localPlayer));
            Refresh();
        }

        private void Update()
        {
            if (!_root.activeSelf)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Closes when the vat is gone, the player is missing or dead, this client is not the
            // vat's owner, the player is more than 6 units away, or the inventory or menu is open.
            if (_vat == null || player == null || player.IsDead() || !_vat.IsOwner
                || Vector3.Distance(player.transform.position, _vat.transform.position) > 6f
                || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                Hide();
                return;
            }
            // Keep the vat claimed while the panel is open.
            _vat.SetInUse(true);

            // Keyboard / D-pad handling, with a short delay after opening so the keypress that
            // opened the panel is not also read as Close.
            if (Time.time - _openedAt > 0.25f)
            {
                HandleKeys();
            }
            // HandleKeys may have closed the panel this frame; stop before redrawing a hidden
            // panel.
            if (!_root.activeSelf)
            {
                return;
            }

            _refreshTimer -= Time.deltaTime;
            if (_refreshTimer <= 0f)
            {
                Refresh();
            }
        }

        private void HandleKeys()
        {
            // Close: Escape, gamepad B or the Use button.
            if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")
                || ZInput.GetButtonDown("Use"))
            {
                Hide();
                return;
            }
            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetKeyDown(KeyCode.UpArrow, true))
            {
                // Adding Fruit.Count - 1 wraps upward without a negative result: with 5 fruits,
                // row 0 goes to (0 + 4) % 5 = 4.
                _selected = (_selected + Fruit.Count - 1) % Fruit.Count;
                Refresh();
            }
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetKeyDown(KeyCode.DownArrow, true))
            {
                // Wraps down from the last row back to row 0.
                _selected = (_selected + 1) % Fruit.Count;
                Refresh();
            }
            // Read after up and down, so a move and an add in the same frame act on the new row.
            Fruit f = Fruit.All[_selected];
            if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetKeyDown(KeyCode.RightArrow, true))
            {
                Add(f, 1);
            }
            if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetKeyDown(KeyCode.LeftArrow, true))
            {
                Return(f, 1);
            }
            // Gamepad A adds six and X returns everything, matching the +6 and return buttons.
            if (ZInput.GetButtonDown("JoyButtonA"))
            {
                Add(f, 6);
            }
            if (ZInput.GetButtonDown("JoyButtonX"))
            {
                Return(null, int.MaxValue);
            }
            if (ZInput.GetButtonDown("JoyButtonY"))
            {
                // Y acts like whichever button Refresh shows: Take once the phase is Done,
                // otherwise Start.
                if (_vat.State.Phase == PressPhase.Done)
                {
                    Take();
                }
                else
                {
                    StartBatch();
                }
            }
        }

        private void Refresh()
        {
            // The timer is reset first, so even with no vat the next redraw waits 0.2 seconds.
            _refreshTimer = 0.2f;
            if (_vat == null)
            {
                return;
            }
            PressSnapshot s = _vat.State;
            Localization loc = Localization.instance;

            _status.text = string.Join("\n", PressVat.StatusLines(s));

            // With no local player every carried count is 0, which disables every plus button.
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            // CanLoad gates every add and return control below.
            bool open = s.CanLoad;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                // The vat's counts are indexed by Fruit.Index, not by row order.
                int inVat = s.Counts[row.Fruit.Index];
                int have = inv != null ? FruitInventory.Count(inv, row.Fruit) : 0;
                row.InVat.text = inVat.ToString();
                row.Have.text = have.ToString();
                row.Minus.interactable = open && inVat > 0;
                // Plus needs loading to be open, at least one fruit carried and a total below
                // Capacity; +6 copies this test, so it stays enabled when fewer than six fit or
                // are carried, and the vat decides how many move.
                row.Plus.interactable = open && have > 0 && s.Total < PressRules.Capacity;
                row.PlusSix.interactable = row.Plus.interactable;
            }

            // Same y formula as Build, so the bar sits behind the selected row.
            _highlight.rectTransform.anchoredPosition = new Vector2(0f, 148f - _selected * 42f);

            // Fills the sizes text with the three configured portion values.
            _totals.text = loc.Localize("$winemaking_press_sizes",
                PressConfig.Portions12.Value.ToString(),
                PressConfig.Portions24.Value.ToString(),
                PressConfig.Portions36.Value.ToString());

            _returnAll.interactable = open && s.Total > 0;
            bool done = s.Phase == PressPhase.Done;
            // Start and Take swap places at the same spot.
            _start.gameObject.SetActive(!done);
            _take.gameObject.SetActive(done);
            // Start is usable only in the Loading phase with a total that PressRules accepts as a
            // batch size.
            _start.interactable = s.Phase == PressPhase.Loading && PressRules.IsBatchSize(s.Total);
            _hint.text = ZInput.IsGamepadActive()
                ? loc.Localize("$winemaking_press_hint_pad")
                : loc.Localize("$winemaking_press_hint_keys");
        }

        /// <summary>Plain-text dump of every panel element.</summary>
        internal static string DebugText()
        {
            // Empty if the panel has never been shown.
            if (_instance == null)
            {
                return "";
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Newlines become " | " so the dump stays on one line.
            sb.Append(_instance._status.text.Replace("\n", " | ")).Append(" || ");
            foreach (Row r in _instance._rows)
            {
                // One "id=inVat/have" entry per fruit row.
                sb.Append(r.Fruit.Id).Append('=').Append(r.InVat.text).Append('/').Append(r.Have.text).Append(' ');
            }
            sb.Append("|| ").Append(_instance._totals.text.Replace("\n", " | "));
            // Start counts as usable only when it is both shown and interactable.
            sb.Append(" || start=").Append(_instance._start.gameObject.activeSelf && _instance._start.interactable)
                .Append(" take=").Append(_instance._take.gameObject.activeSelf)
                .Append(" return=").Append(_instance._returnAll.interactable);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Fruit inside player inventories: counting, removing and adding by fruit kind.
    /// </summary>
    internal static class FruitInventory
    {
        /// <summary>
        /// Sums stack sizes over every matching item.
        /// </summary>
        public static int Count(Inventory inv, Fruit f)
        {
            int total = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (Matches(it, f))
                {
                    total += it.m_stack;
                }
            }
            return total;
        }

        /// <summary>Removes up to <paramref name="amount"/> fruit, in inventory order.
        /// Returns the amount actually removed.</summary>
        public static int Remove(Inventory inv, Fruit f, int amount)
        {
            int removed = 0;
            // Iterates over a copy because RemoveItem changes the inventory's item list during the
            // loop.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (removed >= amount)
                {
                    break;
                }
                if (!Matches(it, f))
                {
                    continue;
                }
                // Takes at most what is still owed: for 10 wanted from stacks of 8 and 5, it takes
                // 8, then 2.
                int take = Mathf.Min(it.m_stack, amount - removed);
                // Counts only successful removals; a failed item is skipped and later stacks are
                // tried.
                if (inv.RemoveItem(it, take))
                {
                    removed += take;
                }
            }
            return removed;
        }

        /// <summary>Adds up to <paramref name="amount"/> fruit in steps of at most one full stack,
        /// limited by the free room. Returns the amount actually added.</summary>
        public static int Add(Inventory inv, Fruit f, int amount)
        {
            GameObject prefab = f.ItemPrefab;
            if (prefab == null || amount <= 0)
            {
                return 0;
            }
            ItemDrop.ItemData sample = prefab.GetComponent<ItemDrop>().m_itemData;
            // At least 1, so each loop step is positive even if the prefab reports a max stack of
            // 0.
            int stackSize = Mathf.Max(1, sample.m_shared.m_maxStackSize);
            // Room is free space in existing stacks plus whole empty slots, e.g. 20 free in
            // partial stacks and 2 empty slots of 50 give 120.
            int room = inv.FindFreeStackSpace(sample.m_shared.m_name, Game.m_worldLevel)
                       + inv.GetEmptySlots() * stackSize;
            // Clamped to the room, so the loop never asks for more than fits.
            int want = Mathf.Min(amount, room);
            int before = Count(inv, f);
            int left = want;
            while (left > 0)
            {
                // Adds at most one full stack per call: 120 with stacks of 50 goes as 50, 50, 20.
                int step = Mathf.Min(left, stackSize);
                // Stops at the first refused add; whatever was added stays.
                if (!inv.AddItem(prefab, step))
                {
                    break;
                }
                left -= step;
            }
            // The result is measured by counting before and after rather than by summing steps, so
            // it reports what is actually in the inventory.
            return Count(inv, f) - before;
        }

        /// <summary>Unequipped items only.</summary>
        private static bool Matches(ItemDrop.ItemData it, Fruit f)
        {
            // Equipped items never count; a match needs a drop prefab whose name equals f.Prefab.
            return it != null && !it.m_equipped
                   && it.m_dropPrefab != null && it.m_dropPrefab.name == f.Prefab;
        }
    }
}
