using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking;
using Winemaking.Api;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Winemaking.Tests
{
    /// <summary>The world every test runs in: started once per process through the host's part,
    /// with this plug-in and the test plug-in beside it.</summary>
    internal static class World
    {
        public static void Boot() => Host.Start(typeof(WinemakingPlugin).Assembly, typeof(World).Assembly);

        /// <summary>The local player, spawned once.</summary>
        public static Player Player
        {
            get
            {
                Boot();
                if (global::Player.m_localPlayer == null) Host.SpawnPlayer(new Vector3(0f, 32f, 0f));
                return global::Player.m_localPlayer;
            }
        }

        /// <summary>The local player looks at a point.</summary>
        public static void Aim(Vector3 target) => Player.SetLookDir(target - Player.GetEyePoint());

        /// <summary>One of the player's buttons pressed, for a frame.</summary>
        public static void Press(string button)
        {
            ZInput.Press(button);
            Host.Step();
        }

        /// <summary>An item in the first inventory row used with its hotbar key.</summary>
        public static void UseFromHotbar(ItemDrop.ItemData item)
        {
            Assert.Equal(0, item.m_gridPos.y);
            Press("Hotbar" + (item.m_gridPos.x + 1));
        }

        /// <summary>With a build tool in hand and a piece selected, the player aims and presses a
        /// button (Attack builds, Remove removes), then puts the tool away.</summary>
        public static void Tool(string tool, string piece, Vector3 aim, string button)
        {
            ItemDrop.ItemData item = Hold(tool, piece);
            Aim(aim);
            Press(button);
            Player.UnequipItem(item);
            Player.GetInventory().RemoveItem(item);
            Host.Step();
        }

        /// <summary>A build tool (from the inventory, or given) in hand with a piece selected.</summary>
        public static ItemDrop.ItemData Hold(string tool, string piece)
        {
            ItemDrop.ItemData item = Player.GetInventory().GetItem(tool, -1, true) ?? Player.GetInventory().AddItem(tool, 1, 1, 0, 0, "");
            Player.EquipItem(item);
            item.m_shared.m_buildPieces.SetSelected(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>());
            return item;
        }

        /// <summary>The player builds a piece with the tool (the hammer) where it aims, given its
        /// resources first, and pays them; returns the piece placed.</summary>
        public static GameObject Build(string prefab, Vector3 at, string tool = "Hammer")
        {
            Inventory inventory = Player.GetInventory();
            Piece.Requirement[] cost = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>().m_resources;
            int[] Have() => cost.Select(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name)).ToArray();
            int[] had = Have();
            foreach (Piece.Requirement r in cost) inventory.AddItem(r.m_resItem.name, r.m_amount, 1, 0, 0, "");
            Tool(tool, prefab, at, "Attack");
            Assert.Equal(had, Have());
            return Object.FindObjectsOfType<Piece>().Single(p => Utils.GetPrefabName(p.gameObject) == prefab
                && p.GetComponent<ZNetView>().GetZDO() != null && Vector3.Distance(p.transform.position, at) < 0.01f).gameObject;
        }
    }

    /// <summary>Another plug-in that uses the API from its own Awake, before the world starts.</summary>
    [BepInPlugin("tests.winemaking.client", "API client", "1.0.0")]
    [BepInDependency(WinemakingPlugin.PluginGuid)]
    internal class ApiClientPlugin : BaseUnityPlugin
    {
        public static readonly Dictionary<string, bool> Results = new();

        private void Awake()
        {
            // Registered out of id order: the indexes settle by id at freeze.
            Results["pear"] = WinemakingApi.RegisterIngredient("tests.pear", "TestPear", Color.green, Color.yellow);
            Results["apple"] = WinemakingApi.RegisterIngredient("tests.apple", "TestApple", Color.red, Color.yellow, 2f, "sweet");
            Results["bad id"] = WinemakingApi.RegisterIngredient("Apple", "TestApple2", Color.red, Color.red);
            Results["taken prefab"] = WinemakingApi.RegisterIngredient("tests.vine", "Vineberry", Color.red, Color.red);
            Results["unknown note"] = WinemakingApi.RegisterIngredient("tests.plum", "TestPlum", Color.red, Color.red, 2f, "salty");
            Results["cider"] = WinemakingApi.RegisterWineRecipe("tests.cider", new Dictionary<string, int> { ["tests.apple"] = 1, ["light"] = 1 },
                10f, 0f, 0f, "Cider", "", "An apple wine.", "");
            Results["no name"] = WinemakingApi.RegisterWineRecipe("tests.nameless", new Dictionary<string, int> { ["tests.pear"] = 1 },
                10f, 0f, 0f, "", "", "", "");
            Results["bad ratio"] = WinemakingApi.RegisterWineRecipe("tests.zero", new Dictionary<string, int> { ["tests.pear"] = 0 },
                10f, 0f, 0f, "Zero", "", "No wine.", "");
            // Accepted here, dropped at the freeze: 3 + 2 shares fit neither 24 nor 36 fruits.
            WinemakingApi.RegisterWineRecipe("tests.odd", new Dictionary<string, int> { ["tests.apple"] = 3, ["tests.pear"] = 2 },
                10f, 0f, 0f, "Odd", "", "An odd wine.", "");
            Results["perry"] = WinemakingApi.RegisterWineRecipe("tests.perry", new Dictionary<string, int> { ["tests.pear"] = 2, ["dark"] = 1 },
                0f, 12f, 0f, "Perry", "Грушевица", "A pear wine.", "");
            Results["perry lore"] = WinemakingApi.SetRecipeLore("tests.perry", Heightmap.Biome.Mistlands, "Pears remember the frost.", "Груши помнят мороз.");
            Results["no epigraph"] = WinemakingApi.SetRecipeLore("tests.cider", Heightmap.Biome.Meadows, " ", "");
            Results["unknown biome"] = WinemakingApi.SetRecipeLore("tests.cider", Heightmap.Biome.None, "Apples.", "");
            Results["perry note"] = WinemakingApi.RegisterRecipeNote("tests.perry.1", "tests.perry", "Pick pears after the first frost.", "");
            Results["own note id"] = WinemakingApi.RegisterRecipeNote("meadow.9", "tests.perry", "Not ours.", "");
            Results["orchard"] = WinemakingApi.RegisterCraftNote("tests.orchard", Heightmap.Biome.Mistlands, "Orchards", "Сады",
                "Pears grow where the mist lies.", "", "Pears like frost.\nPick them late.", "");
            Results["no title"] = WinemakingApi.RegisterCraftNote("tests.untitled", Heightmap.Biome.Meadows, "", "", "Text.", "", null, null);
            Results["chest"] = WinemakingApi.RegisterLootContainer("TestChest");
            Results["no chest"] = WinemakingApi.RegisterLootContainer("");
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
        }

        /// <summary>Its fruits and its chest, made from vanilla prefabs once they are there.</summary>
        private static void AddPrefabs()
        {
            ItemManager.Instance.AddItem(new CustomItem("TestApple", "Raspberry", new ItemConfig { Name = "Apple" }));
            ItemManager.Instance.AddItem(new CustomItem("TestPear", "Raspberry", new ItemConfig { Name = "Pear" }));
            PrefabManager.Instance.AddPrefab(PrefabManager.Instance.CreateClonedPrefab("TestChest", "piece_chest_wood"));
        }
    }
}

namespace Winemaking.Tests
{
    internal static class Config
    {
        public static BepInEx.Configuration.ConfigFile File =>
            System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<WinemakingPlugin>(Host.Plugins)).Config;

        public static BepInEx.Configuration.ConfigEntry<T> Entry<T>(string section, string key)
        {
            World.Boot();
            Assert.True(File.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry), section + "." + key);
            return entry;
        }

        /// <summary>Sets an entry for the length of a test, then puts the old value back.</summary>
        public static System.IDisposable Set<T>(string section, string key, T value)
        {
            var entry = Entry<T>(section, key);
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore : System.IDisposable
        {
            private readonly System.Action _undo;
            public Restore(System.Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }
}
