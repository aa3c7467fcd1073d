using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation;

/// <summary>Item per <see cref="WineRecipe"/>, created in code on the known mead item with its eating
/// removed and a bottle attached: one bottle shape, built in code and tinted, is used by every wine. The
/// item's own "stew" child is taken off. One shared icon per colour, rendered from that bottle.</summary>
internal static class WineItems
{
    /// <summary>
    /// Keyed by recipe prefab name; filled only by Register, so every lookup below returns nothing
    /// until it has run.
    /// </summary>
    private static readonly Dictionary<string, CustomItem> Items = new();
    /// <summary>
    /// The same names as the keys of Items, kept as a set for Is and IsWinePrefab.
    /// </summary>
    private static readonly HashSet<string> PrefabNames = new();

    // Every wine presents as one item: a bottle with nothing about it to say what is in it.
    public const string UnknownName = "$winemaking_wine_unknown";
    public const string UnknownDesc = "$winemaking_wine_unknown_desc";

    /// <summary>
    /// Must run before any lookup, Create or Icon call; with no recipes there are no items, and
    /// SetIcons returns without setting any icons.
    /// </summary>
    public static void Register()
    {
        // Either material may be missing; the glass then stays null and the bottle renders with no
        // material, and no icons are rendered.
        Material glassSource = FindMaterial("Tankard", "mead");     // the bottle's glass
        Material labelSource = FindMaterial("Tankard", "mug");       // the label and the cork
        _glass = MakeGlass(glassSource);
        Material label = labelSource != null ? Visuals.Tinted(labelSource, new Color(0.86f, 0.80f, 0.64f), "winemaking_wine_label") : null;
        Material cork = labelSource != null ? Visuals.Tinted(labelSource, new Color(0.80f, 0.62f, 0.42f), "winemaking_wine_cork") : null;

        foreach (var prefab in WineRecipe.Prefabs)
        {
            // Each wine is a copy of the mead item, so every mead setting that does not fit a wine
            // is overwritten below.
            var custom = new CustomItem(prefab, "MeadBaseHealthMinor", new ItemConfig
            {
                Name = UnknownName,
                Description = UnknownDesc,
                StackSize = 1,
                Weight = 3f
            });
            var go = custom.ItemPrefab;
            var stew = go.transform.Find("stew");
            // DestroyImmediate, because this runs on a prefab outside the frame loop, where a
            // deferred Destroy would leave the stew in the copies.
            if (stew != null) Object.DestroyImmediate(stew.gameObject);

            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // Stack size 1 lets each bottle carry its own custom data; EnforceStackSize puts the
            // value back if it drifts.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_teleportable = true;                 // out of a portal and back in are the same bottle
            shared.m_value = 0;
            shared.m_consumeStatusEffect = null;          // the mead status effect does not belong to wine
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodEatAnimTime = 1f;
            // One variant per palette colour, so a variant index can always pick a colour and an
            // icon.
            shared.m_variants = WineColor.Palette.Length;

            // The bottle is built before AddItem, so the registered prefab already carries it.
            BuildBottle(go, label, cork);
            ItemManager.Instance.AddItem(custom);

            Items[prefab] = custom;
            PrefabNames.Add(prefab);
        }

        // Runs after the loop, once Items holds every wine, so all of them share the same icon
        // array.
        SetIcons();
    }

    /// <summary>Builds a bottle under an <c>attach</c> child: a round, straight-sided glass body, a paper
    /// label around it and a cork in the mouth, with a box collider around the whole.</summary>
    private static void BuildBottle(GameObject go, Material label, Material cork)
    {
        var attach = new GameObject("attach") { layer = go.layer };
        attach.transform.SetParent(go.transform, false);
        // Everything under attach is scaled by 1.5, so the mesh sizes below are half again larger
        // in the game.
        attach.transform.localScale = Vector3.one * 1.5f;

        var body = new List<Vector2>
        {
            // base (r > 0 closes the bottom), wall, shoulder, neck
            new(0f, 0f), new(0.050f, 0f), new(0.058f, 0.008f), new(0.060f, 0.030f), new(0.060f, 0.160f),
            new(0.056f, 0.185f), new(0.040f, 0.215f), new(0.024f, 0.235f), new(0.019f, 0.250f),
            new(0.019f, 0.290f),
            // mouth
            new(0.023f, 0.296f), new(0.023f, 0.302f)
        };
        // the paper label, kept proud of the glass so the faces stand clear, and the cork in the mouth
        var paper = new List<Vector2> { new(0.0615f, 0.070f), new(0.0615f, 0.135f) };
        // The cork starts just below the top of the mouth at 0.302, so it sits inside the neck.
        var plug = new List<Vector2> { new(0.0150f, 0.295f), new(0.0160f, 0.325f), new(0.0130f, 0.330f) };

        // The bottle, label and cork each get their own mesh name, and only the glass is shared
        // with the icon renderer.
        var bottle = Part(attach, "bottle", LatheMesh.Build("winemaking_wine_bottle", body, 20, true, true), _glass);
        Part(attach, "label", LatheMesh.Build("winemaking_wine_label", paper, 20, false, false), label);
        Part(attach, "cork", LatheMesh.Build("winemaking_wine_cork", plug, 12, false, true), cork);
        bottle.AddComponent<ItemStyle>();
        bottle.AddComponent<WineGlass>();

        // The collider is in attach space, so it scales with the bottle: the centre at half of
        // 0.330 spans the whole height, and the width of 0.125 is just over twice the widest
        // radius of 0.0615.
        var col = attach.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.165f, 0f);
        col.size = new Vector3(0.125f, 0.330f, 0.125f);
    }

    private static GameObject Part(GameObject parent, string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var rend = go.AddComponent<MeshRenderer>();
        if (mat != null) rend.sharedMaterial = mat;
        return go;
    }

    /// <summary>The bottle the inventory holds, rendered once per colour. Where nothing can be rendered,
    /// every colour falls back to the item's original icon.</summary>
    private static void SetIcons()
    {
        // Every wine shares one bottle, so one prototype is enough to render every colour.
        var proto = Items.Values.FirstOrDefault();
        if (proto == null) return;

        var icons = new Sprite[WineColor.Palette.Length];
        if (!Visuals.IsHeadless && _glass != null)
        {
            for (var i = 0; i < WineColor.Palette.Length; i++)
            {
                // The shared glass material is recoloured before each render, because the renders
                // are taken from it one colour at a time.
                _glass.color = WineColor.Palette[i];
                // The cache is off because the prefab is the same for every colour; a cached
                // render would repeat the first colour.
                icons[i] = RenderManager.Instance.Render(new RenderManager.RenderRequest(proto.ItemPrefab)
                {
                    Rotation = Quaternion.Euler(8f, -30f, -32f), Width = 128, Height = 128, UseCache = false
                });
            }
            // Puts the material back to the default colour Neutral, which MakeGlass also uses.
            _glass.color = WineColor.Of(WineColor.Neutral);
        }
        var orig = proto.ItemDrop.m_itemData.m_shared.m_icons;
        var fallback = orig != null && orig.Length > 0 ? orig[0] : null;
        // A render that returned null falls back to the mead's first icon, so no slot is left
        // empty unless the mead had no icon either.
        for (var i = 0; i < icons.Length; i++) icons[i] = icons[i] != null ? icons[i] : fallback;
        _icons = icons;

        foreach (var custom in Items.Values)
            custom.ItemDrop.m_itemData.m_shared.m_icons = icons;
    }

    /// <summary>The first material on a prefab's renderers whose name begins with the given prefix.</summary>
    public static Material FindMaterial(string prefab, string namePrefix)
    {
        var go = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
        if (go == null) return null;

        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
        foreach (var mat in renderer.sharedMaterials)
            if (mat != null && mat.name.StartsWith(namePrefix)) return mat;

        WinemakingPlugin.Log.LogWarning($"wine: material {namePrefix}* not found on {prefab}");
        return null;
    }

    // ---- lookups ----

    private static Material _glass;
    private static Sprite[] _icons;

    /// <summary>
    /// Returns null for a recipe whose item was never registered.
    /// </summary>
    public static GameObject Prefab(WineRecipe r) => Items.TryGetValue(r.Prefab, out var c) ? c.ItemPrefab : null;

    public static bool IsWinePrefab(string prefab) => prefab != null && PrefabNames.Contains(prefab);
    public static IEnumerable<GameObject> AllPrefabs => Items.Values.Select(c => c.ItemPrefab);

    /// <summary>Every bottle, whatever it holds.</summary>
    public static bool Is(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // A dropped prefab decides by name; without one, the shared display name is checked, since
        // every wine has the same name.
        if (item.m_dropPrefab != null) return PrefabNames.Contains(item.m_dropPrefab.name);
        return item.m_shared != null && item.m_shared.m_name == UnknownName;
    }

    /// <summary>Carries the crafter's id and name from one item to another, when the first has a crafter.</summary>
    public static void CopyCrafter(ItemDrop.ItemData from, ItemDrop.ItemData to)
    {
        // A crafter id of 0 means no crafter, so an uncrafted source leaves the target as it was.
        if (from != null && to != null && from.m_crafterID != 0)
        {
            to.m_crafterID = from.m_crafterID;
            to.m_crafterName = from.m_crafterName;
        }
    }

    /// <summary>A bottle of wine ready to put in a player's inventory: a clone of the recipe's item with
    /// its wine data written into the custom data.</summary>
    public static ItemDrop.ItemData Create(WineData data)
    {
        // Prefab returns null for an unregistered recipe, and this line then throws.
        var prefab = Prefab(data.Recipe);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_quality = 1;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        // A new dictionary, so the clone does not share custom data with the prefab's item.
        item.m_customData = new Dictionary<string, string>();
        data.WriteTo(item);
        return item;
    }

    /// <summary>
    /// An index out of range falls back to Neutral, as WineGlass.Apply does; this assumes the palette
    /// has at least 11 colours.
    /// </summary>
    public static Sprite Icon(int variant) =>
        _icons is { Length: > 0 } ? _icons[variant >= 0 && variant < _icons.Length ? variant : WineColor.Neutral] : null;

    /// <summary>Logs and corrects any vessel stack size that has drifted from 1, as another mod or a
    /// config override may change it.</summary>
    internal static void EnforceStackSize(string when)
    {
        // Does nothing until the object database exists.
        if (ObjectDB.instance == null) return;
        var changed = new List<string>();
        // The must vessel is held to the same stack size of 1 as the wines.
        foreach (var prefab in WineRecipe.Prefabs.Concat(new[] { VesselItem.PrefabName }))
        {
            var dbItem = ObjectDB.instance.GetItemPrefab(prefab);
            var itemDrop = dbItem != null ? dbItem.GetComponent<ItemDrop>() : null;
            var shared = itemDrop != null ? itemDrop.m_itemData.m_shared : null;
            if (shared != null && shared.m_maxStackSize != 1)
            {
                changed.Add($"{prefab}={shared.m_maxStackSize}");
                shared.m_maxStackSize = 1;
            }
        }
        if (changed.Count > 0)
            WinemakingPlugin.Log.LogWarning($"wine: stack size of vessels was changed (by another mod?) — reset to 1 ({when}): {string.Join(", ", changed)}");
    }

    private static Material MakeGlass(Material glassSrc)
    {
        if (glassSrc == null) return null;
        // A copy, so changing the bottle's colour never touches the tankard's own material.
        var m = new Material(glassSrc) { name = "winemaking_wine_glass", color = WineColor.Of(WineColor.Neutral) };
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.85f);   // a flask of new glass, not a tankard
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.15f);
        return m;
    }

}

/// <summary>Tints a wine's glass to the colour it stores. On a wine item the colour comes from the item's
/// custom data, falling back to its variant; otherwise it is read from the owning player's ZDO.</summary>
internal sealed class WineGlass : MonoBehaviour
{
    /// <summary>
    /// The colour a player is drinking, stored in their ZDO, so other clients can tint the glass in
    /// the hand.
    /// </summary>
    public static readonly int KeySipColor = "winemaking_wine_sip_color".GetStableHashCode();
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    internal int Shown = -1;

    public void Apply(int style)
    {
        // Does nothing on a headless server or before the material manager exists.
        if (Visuals.IsHeadless || MaterialMan.instance == null) return;

        var color = style;   // the given style, as a fallback
        var item = GetComponentInParent<ItemDrop>();
        if (item != null)
        {
            var data = item.m_itemData;
            color = WineColor.Index(data.m_customData);
            // WineColor.Index returns a negative value when the custom data has no colour.
            if (color < 0) color = data.m_variant;   // a bottle without its colour is still a bottle
        }
        else
        {
            var p = GetComponentInParent<Player>();
            var nview = p != null ? p.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsValid()) color = nview.GetZDO().GetInt(KeySipColor, style);
        }
        // A colour out of range from any source becomes Neutral, so the palette lookup cannot overflow.
        if (color < 0 || color >= WineColor.Palette.Length) color = WineColor.Neutral;

        // Shown holds the colour actually used, after the fallback; -1 means it has never been
        // applied.
        Shown = color;
        MaterialMan.instance.SetValue(gameObject, ColorId, WineColor.Palette[color], false);
    }
}
