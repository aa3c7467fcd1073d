// Stand-in for the game's Humanoid and Player: the inventory, items used (offered to the hovered
// object, else consumed), foods eaten and burnt down, consumed
// items (the food or the status effect they give), custom data saved and loaded, skills, and
// messages kept by MessageHud so they can be read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    [NonSerialized] protected Inventory m_inventory = new("Inventory", null, 8, 4);
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_utilityItem;

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public virtual GameObject GetHoverObject() => null;

    /// <summary>An item used (a hotbar key, the inventory window): offered first to what the
    /// crosshair rests on, unless used from the window; else eaten or drunk.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (!inventory.ContainsItem(item)) return;
        GameObject hover = fromInventoryGui ? null : GetHoverObject();
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (this is Player player) player.ConsumeItem(inventory, item, true);
    }
    /// <summary>
    /// triggerEquipEffects is ignored, and every equipable item other than utility and legs goes to
    /// the right hand. The game instead puts shields in the left hand, gives helmets, chests and
    /// shoulders their own slots, and unequips whatever a slot held before.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        item.m_equipped = true;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) m_utilityItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) SetLegItem(item);
        else m_rightItem = item;
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_legItem == item) SetLegItem(null);
    }
}

public partial class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    public Dictionary<string, string> m_customData = new();
    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    [NonSerialized] public List<Food> m_foods = new();
    [NonSerialized] public float m_foodUpdateTimer;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public PlacementStatus m_placementStatus;
    [NonSerialized] public bool m_inBed;
    [NonSerialized] public bool m_sleeping;
    [NonSerialized] public bool m_dead;
    [NonSerialized] public bool m_teleporting;
    [NonSerialized] public bool m_crouching;
    [NonSerialized] public bool m_swimming;
    [NonSerialized] public bool m_onGround = true;
    [NonSerialized] public int m_comfortLevel;
    private string m_playerName = "Stranger";
    private long m_playerID;
    private Skills m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_playerID = GetInstanceID();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (m_nview == null || !m_nview.IsOwner()) return;
        UpdateFood(Time.deltaTime, false);
        UpdateEnvStatusEffects(Time.deltaTime);
        if (this != m_localPlayer) return;
        UpdatePlacement(true, Time.deltaTime);
        UpdateUseInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValid) { }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p.GetPlayerID() == playerID);
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => Vector3.Distance(p.transform.position, point) <= range));
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public override bool IsDead() => m_dead;
    public bool IsSleeping() => m_sleeping;
    public bool InBed() => m_inBed;
    public override bool IsTeleporting() => m_teleporting;
    public override bool IsCrouching() => m_crouching;
    public override bool IsSwimming() => m_swimming;
    public override bool IsOnGround() => m_onGround;
    public bool InPlaceMode() => m_placementGhost != null;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType t) => m_skills.GetSkillLevel(t);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        float multiplier = 1f;
        m_seman.ModifyRaiseSkill(skill, ref multiplier);
        m_skills.RaiseSkill(skill, value * multiplier);
    }
    public float GetMaxCarryWeight() => GetMaxCarryWeightBonus(m_maxCarryWeight);
    public override float GetMaxHealth() => m_baseHP + m_foods.Sum(f => f.m_health);
    public List<Food> GetFoods() => m_foods;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetComfortLevel() => m_comfortLevel;

    protected override void OnDeath() => m_dead = true;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (checkWorldLevel && Game.m_worldLevel < item.m_worldLevel)
        {
            Message(MessageHud.MessageType.Center, "$msg_ng_item_too_powerful");
            return false;
        }
        if (item.m_shared.m_food > 0f && !CanEat(item, true)) return false;
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        if (se != null && m_seman.HaveStatusEffect(se.NameHash()))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        if (se != null) m_seman.AddStatusEffect(se, true);
        if (item.m_shared.m_food > 0f) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        Food same = m_foods.FirstOrDefault(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (same != null && !same.CanEatAgain())
        {
            if (showMessages) Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nomore", item.m_shared.m_name));
            return false;
        }
        if (same == null && m_foods.Count >= 3 && !m_foods.Any(f => f.CanEatAgain()))
        {
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
            return false;
        }
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        Food food = m_foods.FirstOrDefault(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null)
        {
            if (m_foods.Count >= 3) m_foods.Remove(m_foods.Where(f => f.CanEatAgain()).OrderBy(f => f.m_time).First());
            food = new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name };
            m_foods.Add(food);
        }
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        return true;
    }

    /// <summary>Burns the foods down once a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        float step = forceUpdate ? dt : m_foodUpdateTimer;
        m_foodUpdateTimer = forceUpdate ? m_foodUpdateTimer : 0f;
        foreach (Food f in m_foods.ToList())
        {
            f.m_time -= step;
            if (f.m_time <= 0f) m_foods.Remove(f);
        }
    }

    /// <summary>The player's save: custom data, foods, inventory.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; internal set; }

    /// <summary>What was shown, localized, newest last.</summary>
    public readonly List<(MessageType type, string text)> Shown = new();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool localize = true)
    {
        string shown = localize ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        Shown.Add((type, shown));
    }

    /// <summary>
    /// Shows the message only locally, through ShowMessage, in this stub. The game sends it as a
    /// routed call to every peer.
    /// </summary>
    public void MessageAll(MessageType type, string text) => ShowMessage(type, text);
}
