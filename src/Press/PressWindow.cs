using HarmonyLib;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Winemaking.Features.Press
{
    /// The vat's own start button, next to the inventory's "Take all" /
    /// "Stack all". It's a clone of "Take all" so it keeps the gamepad wiring;
    /// only its gamepad key is changed and its keyboard key cleared.
    [HarmonyPatch]
    internal static class PressWindow
    {
        internal const string StartButtonName = "winemaking_press_start";
        internal const string GamepadKey = "JoyRStickRight";

        /// <summary>
        /// Reads InventoryGui's private open container, which this code has no other way to reach.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        private static Button _start;
        private static TMP_Text _label;
        /// <summary>
        /// -1 means no saved distance; otherwise it holds the range to put back when the vat window
        /// closes.
        /// </summary>
        private static float _restoreAutoClose = -1;

        internal static Button StartButton { get { return _start; } }

        /// The vat whose container is open in the inventory window, if any.
        internal static PressVat CurrentVat
        {
            get
            {
                InventoryGui gui = InventoryGui.instance;
                Container c = gui != null ? CurrentContainer(gui) : null;
                return c != null ? PressInventory.VatOf(c.GetInventory()) : null;
            }
        }

        /// Extra auto-close range while a vat's window is open; the original
        /// range comes back once it isn't.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static void AutoClose(InventoryGui __instance)
        {
            Container c = CurrentContainer(__instance);
            bool ours = c != null && PressInventory.VatOf(c.GetInventory()) != null;
            // The range is saved only once per opening; saving it again on later frames would
            // store the raised 6 and lose the real value.
            if (ours && _restoreAutoClose < 0)
            {
                _restoreAutoClose = __instance.m_autoCloseDistance;
                // Only ever widens: a range already above 6 stays as it is.
                __instance.m_autoCloseDistance = Mathf.Max(__instance.m_autoCloseDistance, 6f);
            }
            else if (!ours && _restoreAutoClose >= 0)
            {
                __instance.m_autoCloseDistance = _restoreAutoClose;
                _restoreAutoClose = -1;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static void Hide(InventoryGui __instance)
        {
            // Closing the inventory doesn't always run UpdateContainer again, so the range is
            // restored here too.
            if (_restoreAutoClose >= 0) { __instance.m_autoCloseDistance = _restoreAutoClose; _restoreAutoClose = -1; }
        }

        /// Shows, labels and enables the start button while a vat's window is
        /// open, and titles the window after the vat's state.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static void UpdateContainer(InventoryGui __instance)
        {
            Container c = CurrentContainer(__instance);
            PressVat vat = c != null ? PressInventory.VatOf(c.GetInventory()) : null;
            // The clone lives under the inventory window, so it must be hidden for any other
            // container.
            if (vat == null || !__instance.m_container.gameObject.activeSelf)
            {
                if (_start != null && _start.gameObject.activeSelf) _start.gameObject.SetActive(false);
                return;
            }
            Ensure(__instance);
            PressSnapshot s = vat.Now;
            _start.gameObject.SetActive(true);
            _start.interactable = s.CanStart;
            _label.text = PressVat.StartLabel(s);
            // Overwrites the container name every frame the vat is open, after the game has set
            // it.
            __instance.m_containerName.text = PressVat.WindowTitle(s);
        }

        /// Builds the button once, as a clone of "Take all".
        private static void Ensure(InventoryGui gui)
        {
            if (_start != null) return;
            Button take = gui.m_takeAllButton;
            // Cloned under the same parent so it keeps the button's styling and the gamepad hint
            // setup.
            GameObject go = Object.Instantiate(take.gameObject, take.transform.parent);
            go.name = StartButtonName;
            _start = go.GetComponent<Button>();
            // A new event drops the listeners copied from Take all, so a press never takes items.
            _start.onClick = new Button.ButtonClickedEvent();
            _start.onClick.AddListener(OnStart);
            _label = go.GetComponentInChildren<TMP_Text>(true);

            var gamepad = go.GetComponent<UIGamePad>();
            if (gamepad != null)
            {
                gamepad.m_zinputKey = GamepadKey;
                // Cleared so the clone doesn't also answer Take all's keyboard key.
                gamepad.m_keyCode = KeyCode.None;
            }

            // Below "Take all", spanning from the leftmost to the rightmost
            // edge of "Take all" and "Stack all".
            var self = (RectTransform)go.transform;
            var takeAllRect = (RectTransform)take.transform;
            var stackAllRect = (RectTransform)gui.m_stackAllButton.transform;
            // Edges come from the anchored position and pivot; this assumes both buttons share
            // anchors with Take all.
            float left = Mathf.Min(takeAllRect.anchoredPosition.x - takeAllRect.rect.width * takeAllRect.pivot.x,
                stackAllRect.anchoredPosition.x - stackAllRect.rect.width * stackAllRect.pivot.x);
            float right = Mathf.Max(takeAllRect.anchoredPosition.x + takeAllRect.rect.width * (1 - takeAllRect.pivot.x),
                stackAllRect.anchoredPosition.x + stackAllRect.rect.width * (1 - stackAllRect.pivot.x));
            self.anchorMin = takeAllRect.anchorMin;
            self.anchorMax = takeAllRect.anchorMax;
            self.pivot = new Vector2(0, takeAllRect.pivot.y);
            self.sizeDelta = new Vector2(right - left, takeAllRect.sizeDelta.y);
            // With a left pivot, left marks the start edge; placed one button height plus a 6-unit
            // gap below Take all.
            self.anchoredPosition = new Vector2(left, takeAllRect.anchoredPosition.y - takeAllRect.rect.height - 6f);
        }

        private static void OnStart()
        {
            // Looked up again at click time, since the open container may have changed since the
            // button was drawn.
            PressVat vat = CurrentVat;
            if (vat != null && Player.m_localPlayer != null)
                PressVat.Notify(vat.TryStart(Player.m_localPlayer));
        }
    }
}
