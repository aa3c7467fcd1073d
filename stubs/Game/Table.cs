// Stand-in for the game's parts the winemaker's table, its lore items and chest loot use besides
// the containers (Containers.cs) and the GUI (Gui.cs): the world generator's biome at a point
// of the map, the menu, console and chat, picking an item up with its message, and a dropped
// item's hover text.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WorldGenerator
{
    /// <summary>The biome of the host's map (Heightmap.BiomeAt) at a world point.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        Heightmap.BiomeAt(new Vector3(wx, 0f, wy));
}

/// <summary>The game's menu: the escape key shows it.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance { get; internal set; }
    [NonSerialized] public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;

    private void Update()
    {
        if (Player.m_localPlayer != null && !m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Show();
    }
}

/// <summary>The developer console; the host opens it.</summary>
public partial class Console : MonoBehaviour
{
    public static Console instance { get; internal set; }
    [NonSerialized] public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The chat window; it has focus while the player types.</summary>
public partial class Chat : MonoBehaviour
{
    public static Chat instance { get; internal set; }
    [NonSerialized] public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

public partial class Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
}

public partial class Humanoid
{
    /// <summary>Picks a dropped item up into the inventory, with the pickup message.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        ShowPickupMessage(item, amount);
        ZNetScene.instance.Destroy(go);
        return true;
    }
}

public partial class ItemDrop : Hoverable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }
}
