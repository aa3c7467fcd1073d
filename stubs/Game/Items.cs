// Stand-in for the game's items: ItemDrop with its ItemData and SharedData, ObjectDB (the item
// prefabs, recipes and status effects, found by name and hash), and Inventory, which really holds,
// stacks, adds and removes items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_isDrink;
            public float m_foodEatAnimTime = 1f;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_variants;
            public float m_maxDurability = 100f;
            public bool m_useDurability;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public SharedData m_shared = new();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
        public float GetNonStackedWeight() => m_shared.m_weight;
        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield
            or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Hands or ItemType.TwoHandedWeapon
            or ItemType.Torch or ItemType.Shoulder or ItemType.Utility or ItemType.Tool;
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>
        /// This tooltip holds only the description, the food values, the weight and the consume
        /// effect's text; the game's own item tooltip also lists things such as quality,
        /// durability, damage and value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(item.m_shared.m_description);
            sb.Append("\n");
            if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f)
            {
                sb.Append($"\n$item_food_health: <color=orange>{item.m_shared.m_food}</color>");
                sb.Append($"\n$item_food_stamina: <color=orange>{item.m_shared.m_foodStamina}</color>");
                sb.Append($"\n$item_food_duration: <color=orange>{item.m_shared.m_foodBurnTime}s</color>");
                sb.Append($"\n$item_food_regen: <color=orange>{item.m_shared.m_foodRegen} hp/tick</color>");
            }
            sb.Append($"\n$item_weight: <color=orange>{item.GetWeight(stackOverride)}</color>");
            if (item.m_shared.m_consumeStatusEffect != null)
                sb.Append("\n").Append(item.m_shared.m_consumeStatusEffect.GetTooltipString());
            return sb.ToString();
        }
    }

    public ItemData m_itemData = new();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        // An instance shares its prefab's shared data, as the game's items do.
        ItemDrop prefab = m_itemData.m_dropPrefab != null ? m_itemData.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (prefab != null && prefab != this) m_itemData.m_shared = prefab.m_itemData.m_shared;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetInt("stack") > 0) LoadFromZDO(m_itemData, zdo);
            else SaveToZDO(m_itemData, zdo);
        }
    }

    public ZNetView GetNetView() => m_nview;

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", 1);
        item.m_variant = zdo.GetInt("variant");
        item.m_worldLevel = zdo.GetInt("worldLevel");
        item.m_crafterID = zdo.GetLong("crafterID");
        item.m_crafterName = zdo.GetString("crafterName");
        item.m_customData.Clear();
        int n = zdo.GetInt("dataCount");
        for (int i = 0; i < n; i++) item.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (drop.m_nview != null && drop.m_nview.IsValid()) SaveToZDO(drop.m_itemData, drop.m_nview.GetZDO());
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_itemData.m_shared.m_name;
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; internal set; }
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    private void Awake() { instance = this; UpdateRegisters(); }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject g) && g != null ? g : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public List<ItemDrop.ItemData> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.name.StartsWith(startWith))
            .Select(d => d.m_itemData).ToList();
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored in this stub, while the game's Inventory keeps it for its
    /// inventory grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// The matchWorldLevel argument is ignored in this stub, so items of every world level are
    /// counted; the game's CountItems also takes the item's world level into account when it is
    /// set.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab?.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));
    /// <summary>
    /// The matchWorldLevel argument is ignored here too, so any item with the name counts, unlike
    /// the game, which also checks world level when it is set.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    private bool FindEmpty(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
        && a.m_shared.m_maxStackSize > 1 && a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any();

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = m_inventory.Where(i => Stacks(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => Stacks(i, item)).ToList())
        {
            int n = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            left -= n;
            if (left == 0) break;
        }
        while (left > 0 && FindEmpty(out Vector2i pos))
        {
            ItemDrop.ItemData c = item.Clone();
            c.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            c.m_gridPos = pos;
            left -= c.m_stack;
            m_inventory.Add(c);
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge = true)
    {
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (!allowMerge || !Stacks(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData c = item.Clone();
            c.m_stack = amount;
            c.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(c);
        }
        Changed();
        return true;
    }

    /// <summary>A new item of a prefab, as the game makes one from its ItemDrop.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        ItemDrop.OnCreateNew(item);
        int slots = m_inventory.Count;
        if (!AddItem(item)) return null;
        // The item as the inventory holds it: the last new slot, or the stack it joined.
        return m_inventory.Count > slots ? m_inventory[^1] : m_inventory.LastOrDefault(i => Stacks(i, item));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>
    /// The worldLevelBased argument is ignored in this stub, so stacks are taken in list order
    /// whatever their world level; the game takes world level into account when it is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int n = Math.Min(i.m_stack, amount);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) break;
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        AddItem(item);
        fromInventory.RemoveItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
            if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (!m_inventory.Any(i => Stacks(i, item)) || !CanAddItem(item)) continue;
            AddItem(item);
            fromInventory.RemoveItem(item);
            moved++;
        }
        return moved;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() => m_onChanged?.Invoke();

    /// <summary>
    /// No format version is written ahead of the item count in this stub, unlike the game's
    /// Inventory.Save, so these packages and the game's saved inventories do not read back into
    /// each other.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_pickedUp);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int dc = pkg.ReadInt();
            for (int d = 0; d < dc; d++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool picked = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = data; item.m_worldLevel = worldLevel; item.m_pickedUp = picked;
            m_inventory.Add(item);
        }
        Changed();
    }
}
