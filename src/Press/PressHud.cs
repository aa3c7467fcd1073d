using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Winemaking.Features.Press
{
    /// <summary>
    /// Event-driven readout for the press progress bar and the squeezed juice. UI only.
    ///
    /// <see cref="Show"/> is called once per shove. The label hides itself once it has
    /// not been refreshed for a short while, and nothing touches it while idle.
    /// </summary>
    internal sealed class PressHud : MonoBehaviour
    {
        private static PressHud _instance;
        /// <summary>
        /// Starts well in the past so the label never counts as freshly shown before the first
        /// call.
        /// </summary>
        private float _lastShown = -10f;

        private Text _text;
        internal static string LastText { get; private set; } = "";

        internal static void Show(PressVat vat, float pace, bool legArmor)
        {
            var s = vat.State;
            Localization loc = Localization.instance;
            string text = loc.Localize("$winemaking_press_hud",
                Mathf.FloorToInt(s.Progress * 100f).ToString(), pace.ToString("0.0"));
            if (legArmor)
            {
                text += "\n<color=#ffa040>" + loc.Localize("$winemaking_press_barefoot") + "</color>";
            }

            LastText = text;
            // Without a GUI canvas there is nothing to show the text on; `LastText` is still kept.
            if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // The label is built on first use, so nothing is created until a press is actually
            // shoved.
            if (_instance == null) Create();
            _instance._text.text = text;
            // Each call restarts the 0.4 second window that `Update` checks before hiding the
            // label.
            _instance._lastShown = Time.time;
            _instance._text.enabled = true;
        }

        private static void Create()
        {
            GameObject go = GUIManager.Instance.CreateText(
                text: "",
                parent: GUIManager.CustomGUIFront.transform,
                anchorMin: new Vector2(0.5f, 0.78f),
                anchorMax: new Vector2(0.5f, 0.78f),
                position: Vector2.zero,
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 22,
                color: GUIManager.Instance.ValheimBeige,
                outline: true,
                outlineColor: Color.black,
                width: 900f,
                height: 70f,
                addContentSizeFitter: false);
            go.name = "WinemakingPressHud";
            var t = go.GetComponent<Text>();
            t.alignment = TextAnchor.MiddleCenter;
            t.supportRichText = true;
            _instance = go.AddComponent<PressHud>();
            _instance._text = t;
        }

        private void Update()
        {
            // Only hides; showing again is left to `Show`, so an idle label costs one comparison
            // per frame.
            if (_text.enabled && Time.time - _lastShown > 0.4f)
            {
                _text.enabled = false;
            }
        }
    }
}
