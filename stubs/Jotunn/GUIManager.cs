// Stand-in for Jotunn's GUIManager: the custom canvases in front of and behind the game's GUI (made
// on first use in a world, as Jotunn makes them when the game's GUI loads), the game's fonts and
// colors, texts and buttons made as Jotunn makes them (a button: an Image, a Button and a "Text"
// child), and input blocking, counted per call. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        public static GUIManager Instance { get; } = new();

        private static GameObject _front, _back;
        public static GameObject CustomGUIFront => _front != null ? _front : _front = NewCanvas("CustomGUIFront", 1);
        public static GameObject CustomGUIBack => _back != null ? _back : _back = NewCanvas("CustomGUIBack", 0);

        /// <summary>BlockInput(true) calls not yet released; the game's input is blocked above zero.</summary>
        public static int InputBlocks { get; private set; }

        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        public static void BlockInput(bool block) => InputBlocks = Mathf.Max(0, InputBlocks + (block ? 1 : -1));

        private static GameObject NewCanvas(string name, int order)
        {
            var go = new GameObject(name);
            go.AddComponent<Canvas>().sortingOrder = order;
            Object.DontDestroyOnLoad(go);
            return go;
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

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 150f, float height = 40f)
        {
            var go = new GameObject("Button", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = position;
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();

            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            var lt = (RectTransform)label.transform;
            lt.anchorMin = Vector2.zero;
            lt.anchorMax = Vector2.one;
            lt.sizeDelta = Vector2.zero;
            var t = label.AddComponent<Text>();
            t.text = text;
            t.fontSize = 16;
            t.alignment = TextAnchor.MiddleCenter;
            return go;
        }
    }
}
