// Stand-in for Unity's UI: RectTransform, Canvas, CanvasGroup and KeyCode (UnityEngine), the uGUI
// components (UnityEngine.UI), UnityEvent (UnityEngine.Events) and the EventSystem with its pointer
// handlers (UnityEngine.EventSystems). Nothing is drawn and nothing is raycast, but state is kept:
// rects with their anchors, pivot, size and position, colors, sprites, texts, interactable,
// navigation, and Button.onClick is a real event whose Invoke calls its listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>A Transform with a rect, laid out as Unity does: the rect's size comes from the
    /// parent rect, the anchors and sizeDelta; the local position (the pivot in the parent's space)
    /// follows the anchored position, and moving the transform directly moves the anchored position.
    /// A root canvas's rect is the display.</summary>
    public partial class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_AnchorMin = new(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition = Vector2.zero;
        [SerializeField] private Vector2 m_SizeDelta = new(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new(0.5f, 0.5f);

        // The local position and parent this rect was last laid out with: a different local
        // position means the transform was moved directly, a different parent that it was reparented.
        [NonSerialized] private bool _laid;
        [NonSerialized] private Vector3 _laidLocal;
        [NonSerialized] private Transform _laidParent;

        public Vector2 anchorMin { get { Sync(); return m_AnchorMin; } set { Sync(); m_AnchorMin = value; Layout(); } }
        public Vector2 anchorMax { get { Sync(); return m_AnchorMax; } set { Sync(); m_AnchorMax = value; Layout(); } }
        public Vector2 pivot { get { Sync(); return m_Pivot; } set { Sync(); m_Pivot = value; Layout(); } }
        public Vector2 sizeDelta { get { Sync(); return m_SizeDelta; } set { Sync(); m_SizeDelta = value; Layout(); } }
        public Vector2 anchoredPosition { get { Sync(); return m_AnchoredPosition; } set { Sync(); m_AnchoredPosition = value; Layout(); } }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                Sync();
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Layout();
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                Sync();
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Layout();
            }
        }

        /// <summary>The rect in local space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size()
        {
            Canvas canvas = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
            if (canvas != null && canvas.renderMode != RenderMode.WorldSpace && canvas.IsRoot) return Canvas.Display;
            if (parent is RectTransform p) return Vector2.Scale(m_AnchorMax - m_AnchorMin, p.rect.size) + m_SizeDelta;
            return m_SizeDelta;
        }

        /// <summary>Where the anchored position is measured from, in the parent's space.</summary>
        private Vector2 AnchorReference()
        {
            if (parent is not RectTransform p) return Vector2.zero;
            Rect pr = p.rect;
            Vector2 anchor = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return pr.min + Vector2.Scale(pr.size, anchor);
        }

        /// <summary>Takes up a direct move of the transform (the anchored position follows it) or a
        /// reparenting that kept the local values (the anchored position stays, as in Unity).</summary>
        private void Sync()
        {
            if (!_laid || !ReferenceEquals(parent, _laidParent) && localPosition.Equals(_laidLocal)) { Layout(); return; }
            if (!localPosition.Equals(_laidLocal))
            {
                m_AnchoredPosition = (Vector2)localPosition - AnchorReference();
                _laidLocal = localPosition;
                _laidParent = parent;
            }
        }

        /// <summary>Puts the pivot where the anchored position says, and lays out the child rects,
        /// whose anchors hang on this rect.</summary>
        private void Layout()
        {
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            localPosition = new Vector3(p.x, p.y, localPosition.z);
            _laidLocal = localPosition;
            _laidParent = parent;
            _laid = true;
            foreach (Transform c in children)
                if (c is RectTransform r) r.Layout();
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        /// <summary>The size of the display a root screen-space canvas fills.</summary>
        internal static Vector2 Display = new(1920f, 1080f);

        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public bool overrideSorting;
        public int sortingOrder;

        /// <summary>No canvas above it.</summary>
        internal bool IsRoot
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
    }

    /// <summary>Fades and blocks a UI subtree: Selectable.IsInteractable honours its interactable.</summary>
    public partial class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public partial class Font : Object { }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4 }

    public enum KeyCode { None = 0, Escape = 27, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278 }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>A list of listeners; Invoke calls them in the order they were added.</summary>
    public partial class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The selection: the first enabled EventSystem is the current one.</summary>
    public partial class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> Systems = new();
        [NonSerialized] private GameObject _selected;

        public static EventSystem current => Systems.FirstOrDefault(s => s != null);
        public GameObject currentSelectedGameObject => _selected != null ? _selected : null;
        public void SetSelectedGameObject(GameObject selected) => _selected = selected;

        private void OnEnable() { if (!Systems.Contains(this)) Systems.Add(this); }
        private void OnDisable() => Systems.Remove(this);
    }

    public partial class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    /// <summary>What is drawn on a canvas: its color and whether it takes raycasts.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    public partial class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
    }

    public enum HorizontalWrapMode { Wrap = 0 }

    /// <summary>The legacy uGUI text.</summary>
    public partial class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set => m_HorizontalOverflow = value; }
    }

    /// <summary>Which selectable a pad move goes to.</summary>
    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }

        [SerializeField] private Mode m_Mode;
        [SerializeField] private Selectable m_SelectOnUp, m_SelectOnDown, m_SelectOnLeft, m_SelectOnRight;
        public Mode mode { get => m_Mode; set => m_Mode = value; }
        public Selectable selectOnUp { get => m_SelectOnUp; set => m_SelectOnUp = value; }
        public Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        public Selectable selectOnLeft { get => m_SelectOnLeft; set => m_SelectOnLeft = value; }
        public Selectable selectOnRight { get => m_SelectOnRight; set => m_SelectOnRight = value; }
    }

    /// <summary>The tints of a selectable's states; Unity's defaults.</summary>
    public struct ColorBlock
    {
        [SerializeField] private Color m_NormalColor, m_HighlightedColor, m_PressedColor, m_DisabledColor;
        public Color normalColor { get => m_NormalColor; set => m_NormalColor = value; }
        public Color highlightedColor { get => m_HighlightedColor; set => m_HighlightedColor = value; }
        public Color pressedColor { get => m_PressedColor; set => m_PressedColor = value; }
        public Color disabledColor { get => m_DisabledColor; set => m_DisabledColor = value; }

        internal static ColorBlock Default => new()
        {
            m_NormalColor = new Color32(255, 255, 255, 255),
            m_HighlightedColor = new Color32(245, 245, 245, 255),
            m_PressedColor = new Color32(200, 200, 200, 255),
            m_DisabledColor = new Color32(200, 200, 200, 128),
        };
    }

    public partial class Selectable : MonoBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1 }

        [SerializeField] private Navigation m_Navigation = new() { mode = Navigation.Mode.Automatic };
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.Default;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private bool m_Interactable = true;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>Interactable, and no CanvasGroup above it (or on it) says otherwise.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public partial class Button : Selectable
    {
        /// <summary>The click event; its listeners are added at run time, so a copy of the button
        /// starts with none (Unity copies only listeners saved in the scene).</summary>
        public partial class ButtonClickedEvent : UnityEvent { }

        [NonSerialized] private ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }

    /// <summary>Clips its children to its rect when drawn.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : MonoBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0 }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
    }
}
