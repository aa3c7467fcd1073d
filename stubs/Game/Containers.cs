// Stand-in for the game's containers and their window: Container (its inventory saved into and
// loaded from its ZDO, the in-use flag, its hover, Interact asking its owner to open it: the owner
// hands over ownership unless it is in use, and the window shows it), InventoryGui (opened by the
// inventory key or a container; the container window with its name, its take-all and stack-all
// buttons and the two grids, closed when the player walks out of range or loses the container),
// InventoryGrid (a drop of a dragged stack onto a cell), UIGamePad, and the Inventory overloads
// that the game's moves go through. Nothing is drawn.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone;
    public ZNetView m_rootObjectOverride;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Inventory m_inventory;
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        m_nview.InvokeRPC("RequestOpen", ((Player)character).GetPlayerID());
        return true;
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse())
        {
            m_nview.InvokeRPC(uid, "OpenRespons", false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }

    /// <summary>The inventory as the ZDO holds it (empty when nothing was saved yet).</summary>
    public bool Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items);
        ZPackage pkg = data.Length > 0 ? new ZPackage(data) : new ZPackage(BitConverter.GetBytes(0));
        m_loading = true;
        try { m_inventory.Load(pkg); }
        finally { m_loading = false; }
        return true;
    }
}

public partial class InventoryGrid : MonoBehaviour
{

    public Inventory GetInventory() => m_inventory;

    /// <summary>A dragged stack let go over a cell: the amount moves there, or a whole stack of
    /// another kind (or of a kind that does not stack) changes places with the one in the cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData existing = m_inventory.GetItemAt(pos.x, pos.y);
        if (existing == item) return true;
        if (existing != null && item.m_stack == amount && (existing.m_shared.m_name != item.m_shared.m_name
                || (item.m_shared.m_maxQuality > 1 && existing.m_quality != item.m_quality) || existing.m_shared.m_maxStackSize == 1))
        {
            Vector2i from = item.m_gridPos;
            if (!fromInventory.RemoveItem(item) || !m_inventory.RemoveItem(existing)) return false;
            fromInventory.AddItem(existing, existing.m_stack, from.x, from.y);
            m_inventory.AddItem(item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public partial class UIGamePad : MonoBehaviour
{
    public KeyCode m_keyCode;
    public string m_zinputKey = "";
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; internal set; }
    public float m_autoCloseDistance = 4f;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        // The container panel: its title, the two buttons side by side, the grids.
        m_container = UiChild(transform, "Container", new Vector2(570f, 340f), Vector2.zero);
        m_containerName = UiChild(m_container, "topic", new Vector2(400f, 40f), new Vector2(0f, 150f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_takeAllButton = NewButton("TakeAll", new Vector2(-70f, -140f), "$inventory_takeall", "JoyButtonY", OnTakeAll);
        m_stackAllButton = NewButton("StackAll", new Vector2(70f, -140f), "$inventory_stackall", "JoyButtonX", OnStackAll);
        m_containerGrid = UiChild(m_container, "ContainerGrid", new Vector2(540f, 240f), Vector2.zero).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid = UiChild(transform, "PlayerGrid", new Vector2(570f, 300f), new Vector2(0f, -400f)).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_elementPrefab = m_containerGrid.m_elementPrefab = SlotPrefab.Make(true);
        m_container.gameObject.SetActive(false);
        m_recipeName = RecipeText("RecipeName", "GameHeadFont");
        m_recipeDecription = RecipeText("RecipeDescription", "GameBodyFont");
    }

    private static RectTransform UiChild(Transform parent, string name, Vector2 size, Vector2 at)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = at;
        return rt;
    }

    private Button NewButton(string name, Vector2 at, string label, string joyKey, Action onClick)
    {
        RectTransform rt = UiChild(m_container, name, new Vector2(130f, 40f), at);
        var button = rt.gameObject.AddComponent<Button>();
        button.onClick.AddListener(() => onClick());
        rt.gameObject.AddComponent<UIGamePad>().m_zinputKey = joyKey;
        UiChild(rt, "Text", new Vector2(130f, 40f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(label);
        return button;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_playerGrid.m_inventory = Player.m_localPlayer?.GetInventory();
        if (container != null)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
        }
        UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        CloseContainer();
    }

    private void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.m_inventory = null;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (ZInput.GetButtonDown("Inventory"))
        {
            if (m_visible) Hide(); else Show(null);
        }
        if (!m_visible) return;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
        UpdateContainer(Player.m_localPlayer);
    }

    /// <summary>The container part of the window, each frame it is open: shown with the container's
    /// name while the player owns it and is within m_autoCloseDistance, closed otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null || player == null || !m_currentContainer.IsOwner()
            || Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            if (m_currentContainer != null || m_container.gameObject.activeSelf) CloseContainer();
            return;
        }
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
    }

    private void OnTakeAll()
    {
        if (m_currentContainer != null && Player.m_localPlayer != null)
            Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    private void OnStackAll()
    {
        if (m_currentContainer != null && Player.m_localPlayer != null)
            m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }
}

public partial class Inventory
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(int index) => index >= 0 && index < m_inventory.Count && RemoveItem(m_inventory[index]);

    /// <summary>The older form of Load; the flag is what older callers passed and is not read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool oldFormat) => Load(pkg);

    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
    }
}
