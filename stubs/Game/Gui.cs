// Stand-in for the game's GUI parts: the inventory grid and its slot elements, the hotkey bar, item
// tooltips, the inventory window's recipe texts (whose fonts the winemaker's book borrows; the window
// itself is in Containers.cs), item styles and the material manager that tints them, the minimap's
// exploring, the slot prefabs and the GUI scaler. Slots and tooltips keep what is set on them;
// nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public UITooltip m_tooltip;
}

public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_tooltipAnchor;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new();

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>One slot per cell of the inventory, then each item's icon, stack, quality and tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h)
        {
            foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            for (int i = 0; i < w * h; i++) m_elements.Add(Instantiate(m_elementPrefab, transform).GetComponent<InventoryElement>());
        }
        foreach (InventoryElement e in m_elements)
        {
            e.m_icon.enabled = false;
            e.m_amount.enabled = false;
            e.m_quality.enabled = false;
            e.m_tooltip.Set("", "");
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement e = m_elements[item.m_gridPos.y * w + item.m_gridPos.x];
            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            if (item.m_shared.m_maxStackSize > 1)
            {
                e.m_amount.enabled = true;
                e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            }
            if (item.m_shared.m_maxQuality > 1)
            {
                e.m_quality.enabled = true;
                e.m_quality.text = item.m_quality.ToString();
            }
            CreateItemTooltip(item, e.m_tooltip);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) =>
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
}

public partial class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public int m_stackText = -1;
    }

    public GameObject m_elementPrefab;
    public List<ItemDrop.ItemData> m_items = new();
    public List<ElementData> m_elements = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    /// <summary>The first inventory row, one element per slot: icon and stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        m_items.AddRange(player.GetInventory().GetAllItems().Where(i => i.m_gridPos.y == 0 && i.m_gridPos.x < 8));
        while (m_elements.Count < 8)
        {
            GameObject go = Instantiate(m_elementPrefab, transform);
            m_elements.Add(new ElementData
            {
                m_go = go,
                m_icon = go.transform.Find("icon").GetComponent<Image>(),
                m_amount = go.transform.Find("amount").GetComponent<TMP_Text>(),
            });
        }
        foreach (ElementData e in m_elements) e.m_icon.enabled = false;
        foreach (ItemDrop.ItemData item in m_items)
        {
            ElementData e = m_elements[item.m_gridPos.x];
            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            bool stacks = item.m_shared.m_maxStackSize > 1;
            e.m_amount.gameObject.SetActive(stacks);
            if (stacks && e.m_stackText != item.m_stack)
            {
                e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
                e.m_stackText = item.m_stack;
            }
        }
    }
}

/// <summary>The game's slot prefabs, kept out of the scene: an icon and an amount label, and for the
/// inventory grids a quality label, a tooltip and the InventoryElement that holds them.</summary>
internal static class SlotPrefab
{
    private static GameObject s_prefabs;

    public static GameObject Make(bool gridElement)
    {
        if (s_prefabs == null) { s_prefabs = new GameObject("SlotPrefabs"); s_prefabs.SetActive(false); }
        GameObject go = Part(s_prefabs, gridElement ? "InventoryElement" : "HotkeyElement");
        Image icon = Part(go, "icon").AddComponent<Image>();
        TMP_Text amount = Part(go, "amount").AddComponent<TextMeshProUGUI>();
        if (!gridElement) return go;
        var element = go.AddComponent<InventoryElement>();
        (element.m_icon, element.m_amount) = (icon, amount);
        element.m_quality = Part(go, "quality").AddComponent<TextMeshProUGUI>();
        element.m_tooltip = go.AddComponent<UITooltip>();
        return go;
    }

    private static GameObject Part(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}

public partial class GuiScaler : MonoBehaviour { }

public partial class MessageHud
{
    public TMP_Text m_messageCenterText;
}

/// <summary>The style (variant) of an item's visual, set up when the item shows in the world.</summary>
public partial class ItemStyle : MonoBehaviour
{
    public int m_style;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(int style) => m_style = style;
}

public partial class ItemDrop
{
    private void Start()
    {
        foreach (ItemStyle style in GetComponentsInChildren<ItemStyle>(true)) style.Setup(m_itemData.m_variant);
    }
}

/// <summary>Per-renderer material values, kept in the renderers' property blocks.</summary>
public partial class MaterialMan
{
    public static MaterialMan instance { get; } = new();

    /// <summary>Sets a colour on the object's renderers (and its children's, when recursive).</summary>
    public void SetValue(GameObject go, int nameID, Color value, bool recursive = true)
    {
        foreach (Renderer r in recursive ? go.GetComponentsInChildren<Renderer>(true) : go.GetComponents<Renderer>())
        {
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetColor(nameID, value);
            r.SetPropertyBlock(block);
        }
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance { get; private set; }
    public float m_exploreRadius = 100f;
    /// <summary>Where the map was explored, and how far around.</summary>
    public readonly List<(Vector3 point, float radius)> m_explored = new();

    private void Awake() => instance = this;
    private void Update() => UpdateExplore(Time.deltaTime, Player.m_localPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        if (player != null) m_explored.Add((player.transform.position, m_exploreRadius));
    }
}

public partial class InventoryGui
{
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;

    private TMP_Text RecipeText(string name, string font)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset { name = font };
        return text;
    }
}
