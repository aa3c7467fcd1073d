// The game's vanilla prefabs around wild vines, built in code: the raspberry bush (a Pickable with
// its model, view block and destruction parts), the location proxy, the fence and stone wall pieces
// with their colliders, and two locations holding them (a Meadows farm, a ruined stone tower).
using System.Collections.Generic;
using UnityEngine;

public static partial class Catalog
{
    private static readonly Dictionary<string, ZoneSystem.ZoneLocation> Locations = new();

    /// <summary>A vanilla location by its prefab name.</summary>
    public static ZoneSystem.ZoneLocation Location(string name) => Locations[name];

    private static void VanillaWildVines()
    {
        ItemDrop raspberry = Item("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
        GameObject bush = Prefab("RaspberryBush", "viewblock");
        Visual(bush, "model/bush", new Vector3(1.2f, 1f, 1.2f), "raspberry_bush_mat");
        var pickable = bush.AddComponent<Pickable>();
        pickable.m_itemPrefab = raspberry.gameObject;
        pickable.m_respawnTimeMinutes = 300f;
        pickable.m_hideWhenPicked = Visual(bush, "model/berries", new Vector3(1f, 0.6f, 1f), "raspberry_mat");
        bush.AddComponent<DropOnDestroyed>();
        bush.AddComponent<Destructible>();

        Prefab("LocationProxy").AddComponent<LocationProxy>();
        GameObject fence = Solid(Prefab("wood_fence"), "$piece_woodfence", new Vector3(2f, 1.2f, 0.2f));
        fence.GetComponent<Piece>().m_icon = Sprite.Create(new Texture2D(64, 64) { name = "wood_fence" }, new Rect(0, 0, 64, 64), Vector2.zero);
        fence.AddComponent<WearNTear>();
        GameObject wall = Solid(Prefab("stone_wall_4x2"), "$piece_stonewall4x2", new Vector3(4f, 2f, 1f));

        Location("WoodFarm1", 12f, true,
            (fence, new Vector3(-7f, 0f, 6f), 0f), (fence, new Vector3(0f, 0f, 6f), 0f), (fence, new Vector3(7f, 0f, 6f), 0f),
            (bush, new Vector3(0f, 0f, 3f), 0f));
        Location("StoneTowerRuins03", 8f, false,
            (wall, new Vector3(0f, 0f, 2f), 0f), (wall, new Vector3(0f, 0f, -2f), 0f),
            (wall, new Vector3(2f, 0f, 0f), 90f), (wall, new Vector3(-2f, 0f, 0f), 90f));
    }

    /// <summary>A piece standing on the ground with a box collider of its size.</summary>
    private static GameObject Solid(GameObject go, string token, Vector3 size)
    {
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<Piece>().m_name = token;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return go;
    }

    private static void Location(string name, float radius, bool clearArea, params (GameObject prefab, Vector3 at, float yaw)[] parts)
    {
        var root = new GameObject(name);
        root.transform.SetParent(_root.transform, false);
        for (int i = 0; i < parts.Length; i++)
        {
            GameObject part = Object.Instantiate(parts[i].prefab, root.transform);
            part.name = $"{parts[i].prefab.name} ({i})";
            part.transform.localPosition = parts[i].at;
            part.transform.localRotation = Quaternion.Euler(0f, parts[i].yaw, 0f);
        }
        Locations[name] = new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = root, m_exteriorRadius = radius, m_clearArea = clearArea };
    }
}
