/*
 * Shows wine vessel state on inventory slots. After the inventory grid or the hotbar updates,
 * AfterGridUpdate and AfterHotbarUpdate handle each wine item. They put its age (stars, the young
 * text, or "?" for unreadable data) into a label cloned from the slot's own text, and
 * "portions/size" into the amount label. Slots not holding wine get that label disabled, because
 * slot objects are reused. Private game fields are read through reflection. The font is checked
 * once for the star glyph, and LastGridLabel and LastHotbarLabel keep the last age text written.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Winemaking.Features.Fermentation
{
    /// <summary>Stack display on wine inventory slots.
    /// <para>A wine vessel's slot shows its age level in a label in the upper right corner,
    /// cloned from the slot's quality label, and its portions ("portions/size") in the amount label.</para>
    /// <para>Slots that hold anything else get the age label hidden again.
    /// This covers the player's inventory grid and the hotbar.</para></summary>
    internal static class WineUi
    {
        private const string LabelName = "winemaking_wine_level";
        private const float LabelWidth = 40f;

        /// <summary>Diagnostic log: a bad wine vessel is logged once and kept unchanged.</summary>
        private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
        internal static void LogBadData(string error)
        {
            // HashSet.Add returns false for a message already seen, so each distinct error is
            // logged only once per session.
            if (!LoggedErrors.Add(error)) return;
            WinemakingPlugin.Log.LogWarning("wine: vessel has unreadable wine data (" + error
                + "); the item is kept unchanged");
        }

        private static bool _fontChecked;
        internal static bool FontHasStar = true;
        /// <summary>Last label content per view.</summary>
        internal static string LastGridLabel = "";
        internal static string LastHotbarLabel = "";

        /// <summary>
        /// Unreadable data gives a red "?", zero stars a pale young text, and one or more stars
        /// gold star marks.
        /// </summary>
        public static string SlotLevel(ItemDrop.ItemData item, out Color color)
        {
            if (!WineData.TryRead(item, out WineData data, out _))
            {
                color = new Color(1f, 0.4f, 0.4f);
                return "?";
            }
            if (data.Stars <= 0)
            {
                color = new Color(0.85f, 0.9f, 0.75f);
                return Localization.instance.Localize("$winemaking_wine_slot_young");
            }
            color = new Color(1f, 0.82f, 0.25f);
            // the font may lack '★' - plain '*' then
            return FontHasStar ? WineText.Stars(data.Stars) : new string('*', data.Stars);
        }

        public static string SlotPortions(ItemDrop.ItemData item)
        {
            // Unreadable data leaves the amount label empty.
            if (!WineData.TryRead(item, out WineData data, out _)) return "";
            return $"{data.Portions}/{data.Size}";
        }
        private static void CheckFont(TMP_Text text)
        {
            if (_fontChecked || text == null || text.font == null) return;
            // Only the first non-null font is checked; its result decides the star character for
            // every later label.
            _fontChecked = true;
            FontHasStar = text.font.HasCharacter('★', true, true);
            WinemakingPlugin.Log.LogInfo(
                $"wine: inventory font '{text.font.name}' has '★': {FontHasStar}");
        }

        /// <summary>
        /// Looks up the clone by name first, so repeated updates reuse one label per slot instead
        /// of cloning again.
        /// </summary>
        private static TMP_Text Label(
            Transform slot, TMP_Text template, Vector2 anchor, Vector2 offset)
        {
            Transform existing = slot.Find(LabelName);
            if (existing != null) return existing.GetComponent<TMP_Text>();
            if (template == null) return null;
            GameObject go = Object.Instantiate(template.gameObject, slot);
            go.name = LabelName;
            TMP_Text text = go.GetComponent<TMP_Text>();
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            // With the pivot at the anchor, an offset of (-3, -2) and anchor (1, 1) puts the label
            // 3 units in from the right edge and 2 down from the top.
            rt.pivot = anchor;
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(LabelWidth, 22f);
            text.alignment = anchor.x > 0.5f
                ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            // A template size of 20 gives 17; a size of 12 gives 10.2, raised to the floor of 11.
            text.fontSize = Mathf.Max(11f, template.fontSize * 0.85f);
            text.enableAutoSizing = true;
            // Auto sizing may shrink long star strings inside the 40-unit width, from this size
            // down to 6.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = 6f;
            text.isRightToLeftText = false;
            text.lineSpacing = 0f;
            text.characterSpacing = 0f;
            go.SetActive(true);
            // Disabled until the caller writes its own text, so the copied template text never
            // shows.
            text.enabled = false;
            return text;
        }

        private static readonly FieldInfo GridInventory = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        private static readonly FieldInfo GridElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        internal static void AfterGridUpdate(InventoryGrid grid)
        {
            // A missing field or unexpected value type leaves the grid untouched.
            if (!(GridInventory?.GetValue(grid) is Inventory inventory)) return;
            if (!(GridElements?.GetValue(grid) is List<InventoryElement> elements)) return;
            int w = inventory.GetWidth();
            var own = new HashSet<int>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!WineItems.Is(item)) continue;
                // Elements are in row-major order: with width 8, grid position (3, 2) gives index
                // 2 * 8 + 3 = 19.
                int index = item.m_gridPos.y * w + item.m_gridPos.x;
                if (index < 0 || index >= elements.Count) continue;
                InventoryElement el = elements[index];
                CheckFont(el.m_quality);
                TMP_Text label = Label(el.transform, el.m_quality, new Vector2(1f, 1f), new Vector2(-3f, -2f));
                if (label != null)
                {
                    label.text = SlotLevel(item, out Color color);
                    label.color = color;
                    label.enabled = true;
                    LastGridLabel = label.text;
                }
                // Forced on so the portions show even where the game would hide the amount.
                el.m_amount.enabled = true;
                el.m_amount.text = SlotPortions(item);
                own.Add(index);
            }
            // Slots holding anything else: hide our label
            for (int i = 0; i < elements.Count; i++)
            {
                // Only slots that got a wine label in this pass keep it enabled.
                if (own.Contains(i)) continue;
                Transform child = elements[i].transform.Find(LabelName);
                if (child != null) child.GetComponent<TMP_Text>().enabled = false;
            }
        }

        private static readonly FieldInfo BarItems = AccessTools.Field(typeof(HotkeyBar), "m_items");
        private static readonly FieldInfo BarElements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        private static FieldInfo _elGo;
        private static FieldInfo _elAmount;
        private static FieldInfo _elStackText;
        internal static void AfterHotbarUpdate(HotkeyBar bar)
        {
            if (!(BarItems?.GetValue(bar) is List<ItemDrop.ItemData> items)) return;
            if (!(BarElements?.GetValue(bar) is System.Collections.IList elements) || elements.Count == 0) return;
            // The hotbar element type isn't named here, so its fields are looked up from the first
            // element's type on the first call and then reused.
            if (_elGo == null)
            {
                System.Type t = elements[0].GetType();
                _elGo = AccessTools.Field(t, "m_go");
                _elAmount = AccessTools.Field(t, "m_amount");
                _elStackText = AccessTools.Field(t, "m_stackText");
            }
            var own = new HashSet<int>();
            foreach (ItemDrop.ItemData item in items)
            {
                // Hotbar slots use only the x position as their index.
                int pos = item.m_gridPos.x;
                if (!WineItems.Is(item) || pos < 0 || pos >= elements.Count) continue;
                object element = elements[pos];
                GameObject root = _elGo.GetValue(element) as GameObject;
                TMP_Text amount = _elAmount.GetValue(element) as TMP_Text;
                if (root == null || amount == null)
                    continue;
                // The portions are written always, also for unreadable items
                amount.gameObject.SetActive(true);   // the game may disable the label when amount = 1
                amount.text = SlotPortions(item);
                _elStackText?.SetValue(element, -1); // wine isn't stackable
                // Here the amount label serves as the clone template, where the grid uses the
                // quality label.
                TMP_Text label = Label(root.transform, amount, new Vector2(1f, 1f), new Vector2(-3f, -2f));
                if (label != null)
                {
                    label.text = SlotLevel(item, out Color color);
                    label.color = color;
                    label.enabled = true;
                    LastHotbarLabel = label.text;
                }
                own.Add(pos);
            }
            for (int i = 0; i < elements.Count; i++)
            {
                if (own.Contains(i)) continue;
                GameObject root = _elGo.GetValue(elements[i]) as GameObject;
                // Elements without a game object are skipped.
                Transform child = root != null ? root.transform.Find(LabelName) : null;
                if (child != null) child.GetComponent<TMP_Text>().enabled = false;
            }
        }
    }
}
