// The host's part (what the game and BepInEx do around a plug-in): start a world session (ZNet,
// ZDOMan, routed RPCs, ZNetScene, ObjectDB, Localization; the hud, the inventory window, the minimap
// and the camera), load the plug-ins of assemblies by
// their BepInPlugin attribute as BepInEx's chainloader does, raise Jotunn's events in the game's
// order, spawn the local player, and step frames (Start/Update/LateUpdate, invokes, coroutines,
// Time and the world clock).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static bool Started { get; private set; }
    public static readonly List<BaseUnityPlugin> Plugins = new();
    public static GameObject Main { get; private set; }

    /// <summary>Starts the world once per process; later calls return at once (the game's
    /// singletons and the plug-ins' statics live as long as the process).</summary>
    public static void Start(params Assembly[] pluginAssemblies)
    {
        if (Started) return;
        Started = true;
        Engine.ThrowErrors = true;
        // A new session's config folder: nothing a previous run saved is read back.
        BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "winemaking-host", System.Environment.ProcessId.ToString(), "config");
        if (System.IO.Directory.Exists(BepInEx.Paths.ConfigPath)) System.IO.Directory.Delete(BepInEx.Paths.ConfigPath, true);
        Localization.instance.SetLanguage("English");
        Chainloader.PluginInfos[Jotunn.Main.ModGuid] = new PluginInfo { Metadata = new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.20.0") };
        LoadPlugins(pluginAssemblies);

        // The game's scene: the network, then the vanilla prefabs.
        Main = new GameObject("_GameMain");
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZNet.instance = Main.AddComponent<ZNet>();
        ZNetScene.instance = Main.AddComponent<ZNetScene>();
        WorldGenerator.instance = new WorldGenerator("HostWorld".GetStableHashCode());
        ObjectDB.instance = Main.AddComponent<ObjectDB>();
        Catalog.Build(ObjectDB.instance, ZNetScene.instance);
        PrefabManager.RaiseVanillaPrefabsAvailable();

        // What the plug-ins registered goes into the game, each manager raising its event.
        ItemManager.Instance.RegisterToObjectDB(ObjectDB.instance);
        PieceManager.Instance.RegisterAll();
        PrefabManager.Instance.RegisterToScene(ZNetScene.instance);
        Localization.instance.SetLanguage(Localization.instance.GetSelectedLanguage());

        Main.AddComponent<Game>();
        Main.AddComponent<EnvMan>();
        Main.AddComponent<ZoneSystem>();
        Main.AddComponent<MessageHud>();
        // The hud lives on the game's GUI canvas.
        var gui = new GameObject("GUI", typeof(RectTransform));
        gui.AddComponent<Canvas>();
        var hud = new GameObject("hud", typeof(RectTransform));
        hud.transform.SetParent(gui.transform, false);
        hud.AddComponent<Hud>();
        var minimap = new GameObject("Minimap", typeof(RectTransform));
        minimap.transform.SetParent(gui.transform, false);
        minimap.AddComponent<Minimap>();
        // The camera that follows the local player.
        new GameObject("Main Camera").AddComponent<GameCamera>();
        Main.AddComponent<ClutterSystem>();
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        Game.instance = Main.GetComponent<Game>();
        EnvMan.instance = Main.GetComponent<EnvMan>();
        ZoneSystem.instance = Main.GetComponent<ZoneSystem>();
        MessageHud.instance = Main.GetComponent<MessageHud>();
        Step();
    }

    private static void LoadPlugins(IEnumerable<Assembly> assemblies)
    {
        var types = assemblies.SelectMany(a => a.GetTypes())
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
            .ToList();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        while (types.Count > 0)
        {
            // A plug-in loads once every hard dependency it names has loaded.
            Type next = types.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                .All(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.SoftDependency) || Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)));
            if (next == null) throw new InvalidOperationException("missing dependency for " + string.Join(", ", types.Select(t => t.Name)));
            types.Remove(next);
            BepInPlugin meta = next.GetCustomAttribute<BepInPlugin>();
            BaseUnityPlugin.Loading = meta;
            var plugin = (BaseUnityPlugin)manager.AddComponent(next);
            BaseUnityPlugin.Loading = null;
            Plugins.Add(plugin);
            Chainloader.PluginInfos[meta.GUID] = plugin.Info;
        }
    }

    /// <summary>Spawns a player from the "Player" prefab; the first one is the local player.</summary>
    public static Player SpawnPlayer(Vector3 position, string name = "Tester")
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        var player = go.GetComponent<Player>();
        player.SetPlayerName(name);
        if (Player.m_localPlayer == null) Player.m_localPlayer = player;
        player.OnSpawned(true);
        return player;
    }

    /// <summary>Generates a zone as the game does when it first comes near: its flat ground (a
    /// terrain collider at the ground height), then its location (ZoneSystem.PlaceLocations), here
    /// the named one put at the zone's centre. In Ghost mode the objects are made for their ZDOs
    /// only and then destroyed. Returns the zone's clear areas.</summary>
    public static List<ZoneSystem.ClearArea> GenerateZone(Vector2s zone, string location = null, ZoneSystem.SpawnMode mode = ZoneSystem.SpawnMode.Full)
    {
        Vector3 center = ZoneSystem.GetZonePos(zone);
        center.y = ZoneSystem.instance.GetGroundHeight(center);
        var ground = new GameObject($"Zone {zone}", typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = center;
        var box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(ZoneSystem.c_ZoneSize, 10f, ZoneSystem.c_ZoneSize);
        box.center = new Vector3(0f, -5f, 0f);
        if (location != null)
            ZoneSystem.instance.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = Catalog.Location(location), m_position = center };
        var clearAreas = new List<ZoneSystem.ClearArea>();
        var spawned = new List<GameObject>();
        ZoneSystem.instance.PlaceLocations(zone, center, ground.transform, ground.GetComponent<Heightmap>(), clearAreas, mode, spawned);
        if (mode == ZoneSystem.SpawnMode.Ghost)
        {
            foreach (GameObject go in spawned) Object.Destroy(go);
            Object.Destroy(ground);
        }
        return clearAreas;
    }

    /// <summary>Frames of dt seconds; the world clock moves with them.</summary>
    public static void Step(int frames = 1, float dt = 0.05f)
    {
        for (int i = 0; i < frames; i++)
        {
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + dt);
            Engine.Step(dt);
        }
    }

    /// <summary>Moves the world clock on (as sleeping or a long absence does), then steps a frame.</summary>
    public static void AdvanceWorldTime(double seconds)
    {
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
        Step();
    }
}
