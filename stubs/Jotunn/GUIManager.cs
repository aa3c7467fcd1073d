// Stand-in for Jotunn's GUIManager: the front canvas for custom GUI (made when first asked for,
// as Jotunn makes it once the game's GUI is up), the game's fonts and colors, and CreateText,
// which builds a uGUI text under a parent. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        private static GameObject _front;

        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front != null) return _front;
                _front = new GameObject("CustomGUIFront", typeof(RectTransform));
                _front.AddComponent<Canvas>();
                return _front;
            }
        }

        public Font AveriaSerifBold { get; } = new() { name = "AveriaSerifLibre-Bold" };
        public Color ValheimBeige { get; } = new(0.93f, 0.86f, 0.70f, 1f);

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            Text t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }
    }
}
