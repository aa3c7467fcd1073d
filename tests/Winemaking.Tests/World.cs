using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Winemaking;
using Winemaking.Api;
using Xunit;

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
