using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Winemaking.Features.Blindness
{
    /// <summary>Screen blindness: an own overlay canvas next to the hud with a full-screen
    /// black mask that has a soft round hole. While blind the hole shrinks to the circle,
    /// afterwards it opens up again; a short message shows in the circle.</summary>
    internal sealed class BlindnessOverlay : MonoBehaviour
    {
        /// <summary>
        /// Override sorting at 250 draws the mask above canvases with a lower sorting order.
        /// </summary>
        public const int SortingOrder = 250;
        public const float CloseSeconds = 1f;         // seconds for the darkness to close in
        public const float OpenSeconds = 0.7f;        // seconds for the view to open again
        public const float MessageSeconds = 2.5f;     // seconds the message is shown
        /// <summary>
        /// The texture hole spans 80% of the texture side; UpdateMask scales the UV rect by this
        /// value.
        /// </summary>
        private const float HoleFraction = 0.8f;      // hole diameter as a fraction of the texture side
        private const float Softness = 0.06f;         // relative width of the soft edge
        /// <summary>
        /// At 0.5 per second, a change from a 0.3 to a 0.4 circle takes 0.2 s.
        /// </summary>
        private const float CircleSpeed = 0.5f;       // circle change per second (fraction of the short side)
        private const int TextureSize = 512;

        private static Texture2D s_hole;              // shared mask texture

        private Canvas _canvas;
        private RectTransform _root;
        private RawImage _mask;
        private TextMeshProUGUI _text;
        private int _stamp;
        private float _messageTime = -1f;
        private float _closeStart = -1f;
        private float _openStart = -1f;

        internal static BlindnessOverlay Instance { get; private set; }

        internal float Progress { get; private set; }
        internal float Circle { get; private set; }
        internal float DiameterFraction { get; private set; }
        internal float LastCloseSeconds { get; private set; }
        internal float LastOpenSeconds { get; private set; }
        internal bool MaskShown => _mask != null && _mask.enabled;
        internal bool MessageShown => _text != null && _text.gameObject.activeSelf && _text.alpha > 0f;
        internal string MessageText => _text != null ? _text.text : "";
        internal Canvas Canvas => _canvas;

        /// <summary>Creates the overlay canvas as a sibling of the hud.</summary>
        public static void Attach(Hud hud)
        {
            if (hud == null || hud.transform.parent == null) return;
            Transform canvasesParent = hud.transform.parent;
            int index = hud.transform.GetSiblingIndex();

            var go = new GameObject("Winemaking_BlindnessMask", typeof(RectTransform))
            { layer = hud.gameObject.layer };
            go.transform.SetParent(canvasesParent, false);
            // The overlay takes the hud's sibling index, which places it directly before the hud
            // among its siblings.
            go.transform.SetSiblingIndex(index);

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            // Constant pixel size together with the game's GuiScaler makes the overlay follow the
            // game's UI scale.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            go.AddComponent<GuiScaler>();

            go.AddComponent<BlindnessOverlay>();
        }

        private void Awake()
        {
            Instance = this;
            _canvas = GetComponent<Canvas>();
            _root = (RectTransform)transform;

            var maskGo = new GameObject("Mask", typeof(RectTransform)) { layer = gameObject.layer };
            maskGo.transform.SetParent(_root, false);
            Stretch((RectTransform)maskGo.transform);
            _mask = maskGo.AddComponent<RawImage>();
            _mask.texture = HoleTexture();
            _mask.color = Color.white;
            _mask.raycastTarget = false;
            // The mask stays hidden until Progress rises above 0.
            _mask.enabled = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            var blind = Blindness.Active(Player.m_localPlayer);
            bool active = blind != null;
            // A new stamp means a new application, even while already blind, so the message is
            // shown again.
            if (active && blind.m_applyStamp != _stamp)      // a new application restarts the message
            {
                _stamp = blind.m_applyStamp;
                _messageTime = 0f;
            }

            float before = Progress;
            // Closing takes 1 s from 0 to 1; opening takes 0.7 s back to 0.
            Progress = active
                ? Mathf.Min(1f, Progress + dt / CloseSeconds)
                : Mathf.Max(0f, Progress - dt / OpenSeconds);
            TrackTransitions(before);

            // When not blind, the target is the current circle, so the circle stays frozen while
            // the view opens.
            float target = active ? Blindness.EffectiveCircle(blind.m_circle) : Circle;
            // When the mask was fully open or no circle is set yet, the circle jumps to its
            // target; otherwise it moves at CircleSpeed.
            Circle = before <= 0f || Circle <= 0f ? target : Mathf.MoveTowards(Circle, target, dt * CircleSpeed);

            UpdateMask();
            UpdateMessage(dt, active);
        }

        private void TrackTransitions(float before)
        {
            float now = Time.time;
            // The start time is moved back by one frame, so the frame that started the closing is
            // counted in the measured duration.
            if (Progress > before && before <= 0f) _closeStart = now - Time.deltaTime;
            if (Progress >= 1f && before < 1f && _closeStart >= 0f)
            {
                LastCloseSeconds = now - _closeStart;
                _closeStart = -1f;
            }
            if (Progress < before && before >= 1f) _openStart = now - Time.deltaTime;
            if (Progress <= 0f && before > 0f && _openStart >= 0f)
            {
                LastOpenSeconds = now - _openStart;
                _openStart = -1f;
            }
        }

        private void UpdateMask()
        {
            bool show = Progress > 0f;
            if (_mask.enabled != show) _mask.enabled = show;

            Rect rootRect = _root.rect;
            // A rect of zero width or height, e.g. before layout, would divide by zero below.
            if (!show || rootRect.width <= 0f || rootRect.height <= 0f)
            {
                DiameterFraction = 0f;
                return;
            }
            float width = rootRect.width;
            float height = rootRect.height;
            float shortSide = Mathf.Min(width, height);
            float hole = Circle * shortSide;                       // current circle diameter
            // fully open: the clear part of the hole covers the screen diagonal (+ 2 %)
            float open = Mathf.Sqrt(width * width + height * height) / (1f - Softness) * 1.02f;
            float smooth = Progress * Progress * (3f - 2f * Progress);   // smoothstep of the progress
            float diameter = Mathf.Lerp(open, hole, smooth);
            // The texture hole is 80% of its side, so a 400 px hole needs a texture 500 px across.
            float texSide = diameter / HoleFraction;               // texture side for a hole of 'diameter'
            // The UV rect shows only the screen's size out of a texture texSide pixels wide, centered,
            // e.g. width 1000 with texSide 500 gives u from -0.5 to 1.5; clamping fills the rest with
            // the edge, which is black.
            _mask.uvRect = new Rect(0.5f - width / (2f * texSide), 0.5f - height / (2f * texSide),
                width / texSide, height / texSide);
            DiameterFraction = diameter / shortSide;
        }

        private void UpdateMessage(float dt, bool active)
        {
            // The message ends when blindness ends or after MessageSeconds; -1 marks that no
            // message is running.
            if (!active || _messageTime < 0f || _messageTime >= MessageSeconds)
            {
                _messageTime = -1f;
                if (_text != null && _text.gameObject.activeSelf) _text.gameObject.SetActive(false);
                return;
            }
            EnsureText();
            // The text is set only when the message object is activated.
            if (!_text.gameObject.activeSelf)
            {
                _text.text = Localization.instance.Localize("$winemaking_blind_msg");
                _text.gameObject.SetActive(true);
            }
            // the message sits inside the circle, slightly below its center
            float hole = Circle * Mathf.Min(_root.rect.width, _root.rect.height);
            var rt = _text.rectTransform;
            rt.sizeDelta = new Vector2(hole * 0.78f, hole * 0.2f);
            rt.anchoredPosition = new Vector2(0f, -hole * 0.2f);
            float t = _messageTime;
            // Fades in over 0.25 s and out over the last 0.5 s, e.g. at t = 2.25 the alpha is 0.5.
            _text.alpha = Mathf.Clamp01(t / 0.25f) * Mathf.Clamp01((MessageSeconds - t) / 0.5f);
            _messageTime += dt;
        }

        private void EnsureText()
        {
            if (_text != null) return;
            var go = new GameObject("Message", typeof(RectTransform)) { layer = gameObject.layer };
            go.transform.SetParent(_root, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            _text = go.AddComponent<TextMeshProUGUI>();
            // The game's center message font is copied when it exists; otherwise the TMP defaults
            // are kept.
            TMP_Text source = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            if (source != null)
            {
                _text.font = source.font;
                _text.fontSharedMaterial = source.fontSharedMaterial;
                _text.color = source.color;
            }
            _text.alignment = TextAlignmentOptions.Center;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.enableAutoSizing = true;
            _text.fontSizeMin = 8f;
            _text.fontSizeMax = 36f;
            _text.raycastTarget = false;
            go.SetActive(false);
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private static Texture2D HoleTexture()
        {
            if (s_hole != null) return s_hole;
            // The radius is 512 * 0.5 * 0.8 = 204.8 px, and the edge runs from about 192.5 to
            // 217.1 px.
            float radius = TextureSize * 0.5f * HoleFraction;         // hole radius = HoleFraction of half-texture
            float inner = radius * (1f - Softness);
            float outer = radius * (1f + Softness);
            var px = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            for (int x = 0; x < TextureSize; x++)
            {
                float dx = x + 0.5f - TextureSize * 0.5f;            // pixel center relative to
                float dy = y + 0.5f - TextureSize * 0.5f;            // the texture center
                float t = Mathf.InverseLerp(inner, outer, Mathf.Sqrt(dx * dx + dy * dy));
                t = t * t * (3f - 2f * t);                          // smooth edge
                // Alpha is 0 inside the hole and 255 outside it; the color is always black.
                px[y * TextureSize + x] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(t * 255f));
            }
            var tex = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            { name = "Winemaking_BlindnessMask" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // The texture is shared by all overlays and built only once.
            s_hole = tex;
            s_hole.SetPixels32(px);
            // The pixels are set before this call, because once it is done they can no longer be
            // read or written from the CPU.
            s_hole.Apply(false, true);                               // no longer readable: CPU copy released
            return s_hole;
        }
    }
}
