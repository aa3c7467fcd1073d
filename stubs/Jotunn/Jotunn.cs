// Stand-in for Jotunn: its managers register items, pieces, prefabs, status effects and
// translations into the game stand-in and raise their events in the game's order (the host calls
// the internal Raise* methods); BindConfig really binds; a config sync from the server sets the
// synced entries and raises OnConfigurationSynchronized.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
        public static void LogDebug(object data) => Source.LogDebug(data);
        public static void LogFatal(object data) => Source.LogFatal(data);
        public static void LogMessage(object data) => Source.LogMessage(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = level; EnforceSameVersion = versionStrictness;
        }
    }

    public static class AssetUtils
    {
        /// <summary>Reads a PNG's size into the texture (the pixels stay blank: nothing is drawn here).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null,
            Action<ConfigEntryBase> customDrawer = null, ConfigurationManagerAttributes configAttributes = null)
        {
            configAttributes ??= new ConfigurationManagerAttributes();
            configAttributes.IsAdminOnly = synced;
            if (order.HasValue) configAttributes.Order = order.Value;
            if (customDrawer != null) configAttributes.CustomDrawer = customDrawer;
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, configAttributes));
        }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
        public const string Cultivator = "Cultivator";
        public const string Hoe = "Hoe";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
        public const string Crafting = "Crafting";
        public const string Building = "BuildingWorkbench";
        public const string Furniture = "Furniture";
    }

    public static class CraftingStations
    {
        public const string None = "";
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string Cauldron = "piece_cauldron";
    }

    public class RequirementConfig
    {
        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public Piece.Requirement GetRequirement()
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Item) : null;
            if (prefab == null) Logger.LogWarning($"requirement item {Item} not found");
            return new Piece.Requirement { m_resItem = prefab?.GetComponent<ItemDrop>(), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
        public Sprite Icon { get => Icons?.FirstOrDefault(); set => Icons = value == null ? null : new[] { value }; }
        public int? StackSize { get; set; }
        public float? Weight { get; set; }
        public int? Value { get; set; }
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        /// <summary>
        /// Only the shared item data is changed here. CraftingStation, Amount and Requirements
        /// never become a recipe in this stub, unlike Jotunn, which builds a crafting recipe from
        /// them when the item is added.
        /// </summary>
        public void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icons != null) shared.m_icons = Icons;
            if (StackSize.HasValue) shared.m_maxStackSize = StackSize.Value;
            if (Weight.HasValue) shared.m_weight = Weight.Value;
            if (Value.HasValue) shared.m_value = Value.Value;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; } = "";
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public bool? AllowedInDungeons { get; set; }
        public string[] Usage { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        public void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            if (AllowedInDungeons.HasValue) piece.m_allowedInDungeons = AllowedInDungeons.Value;
            // A name that is not a Piece.PieceCategory member leaves the category unchanged in
            // this stub. Jotunn instead creates a custom category for an unknown name.
            if (Category != null && Enum.TryParse(Category, out Piece.PieceCategory cat)) piece.m_category = cat;
        }

        public Piece.Requirement[] GetRequirements() => Requirements.Select(r => r.GetRequirement()).ToArray();
    }

    /// <summary>The usage tags a piece config lists (kept on the config).</summary>
    public static class PieceUsages
    {
        public const string Misc = "Misc";
        public const string Crafting = "Crafting";
    }
}

namespace Jotunn
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
        public bool? Browsable;
        public bool? ReadOnly;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        public bool FixReference { get; set; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab?.GetComponent<ItemDrop>();
            Config = config;
            if (ItemPrefab != null) config?.Apply(ItemPrefab);
        }

        public CustomItem(GameObject prefab, bool fixReference, ItemConfig config)
        {
            ItemPrefab = prefab;
            ItemDrop = prefab.GetComponent<ItemDrop>();
            FixReference = fixReference;
            Config = config;
            config?.Apply(prefab);
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(invalid item)";
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public PieceConfig Config { get; }
        public bool FixReference { get; set; }

        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            FixReference = fixReference;
            Config = config;
            PieceTable = config.PieceTable;
            config.Apply(prefab);
        }

        public CustomPiece(string name, string baseName, PieceConfig config)
            : this(Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName), false, config) { }

        public bool IsValid() => PiecePrefab != null && Piece != null;
        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : "(invalid piece)";
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; FixReference = fixReference; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_map = new();
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValues)
        {
            if (!m_map.TryGetValue(language, out Dictionary<string, string> words)) m_map[language] = words = new Dictionary<string, string>();
            foreach (var kv in tokenValues) words[kv.Key.TrimStart('$')] = kv.Value;
            if (Localization.instance.GetSelectedLanguage() == language)
                foreach (var kv in tokenValues) Localization.instance.AddWord(kv.Key.TrimStart('$'), kv.Value);
        }
        public IEnumerable<string> GetLanguages() => m_map.Keys;
        public bool TryTranslate(string language, string token, out string value)
        {
            value = null;
            return m_map.TryGetValue(language, out Dictionary<string, string> w) && w.TryGetValue(token, out value);
        }
        internal IEnumerable<KeyValuePair<string, string>> Words(string language) =>
            m_map.TryGetValue(language, out Dictionary<string, string> w) ? w : Enumerable.Empty<KeyValuePair<string, string>>();
    }
}

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        /// <summary>The inactive root the clones live under, so their Awake does not run (as Jotunn keeps them).</summary>
        internal static GameObject Container;
        public readonly Dictionary<string, GameObject> Prefabs = new();

        internal static GameObject Root => Container != null ? Container : Container = NewContainer();
        private static GameObject NewContainer()
        {
            var go = new GameObject("Prefabs");
            go.SetActive(false);
            return go;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            if (addZNetView) go.AddComponent<ZNetView>().m_persistent = true;
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = Cache.GetPrefab<GameObject>(baseName);
            if (source == null) { Logger.LogWarning($"Failed to clone {baseName} as {name}"); return null; }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = Object.Instantiate(prefab, Root.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            Prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab.name) == null) ZNetScene.instance.AddPrefab(prefab);
        }

        public void AddPrefab(CustomPrefab prefab) => AddPrefab(prefab.Prefab);

        public GameObject GetPrefab(string name) =>
            Prefabs.TryGetValue(name, out GameObject p) ? p : Cache.GetPrefab<GameObject>(name);

        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        internal void RegisterToScene(ZNetScene scene)
        {
            foreach (GameObject p in Prefabs.Values) if (scene.GetPrefab(p.name) == null) scene.AddPrefab(p);
            OnPrefabsRegistered?.Invoke();
        }

        public static class Cache
        {
            /// <summary>Every vanilla asset by name (the host's catalog fills it).</summary>
            internal static readonly Dictionary<(Type, string), Object> Assets = new();

            public static T GetPrefab<T>(string name) where T : Object =>
                Assets.TryGetValue((typeof(T), name), out Object o) && o != null ? (T)o
                : typeof(T) == typeof(GameObject) && Instance.Prefabs.TryGetValue(name, out GameObject g) ? g as T : null;

            public static void Add(Object asset) => Assets[(asset.GetType(), asset.name)] = asset;
            public static Dictionary<string, Object> GetPrefabs(Type type) =>
                Assets.Where(kv => kv.Key.Item1 == type).ToDictionary(kv => kv.Key.Item2, kv => kv.Value);
        }
    }

    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>
        /// fixReference is ignored in this stub, and the FixReference flags that CustomItem and
        /// CustomPiece keep are never read here. Jotunn uses the flag to resolve mock references in
        /// the prefab to the real vanilla assets.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        public static event Action OnItemsRegistered;
        public static event Action OnItemsRegisteredFejd;
        public readonly List<CustomItem> Items = new();
        public readonly List<CustomStatusEffect> StatusEffects = new();

        public bool AddItem(CustomItem item)
        {
            if (item == null || !item.IsValid() || Items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            Items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (ObjectDB.instance != null) Register(ObjectDB.instance, item);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect se)
        {
            if (se?.StatusEffect == null || StatusEffects.Any(s => s.StatusEffect.name == se.StatusEffect.name)) return false;
            StatusEffects.Add(se);
            if (ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(se.StatusEffect)) ObjectDB.instance.m_StatusEffects.Add(se.StatusEffect);
            return true;
        }

        public CustomItem GetItem(string name) => Items.FirstOrDefault(i => i.ItemPrefab.name == name);

        private static void Register(ObjectDB db, CustomItem item)
        {
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
        }

        internal void RegisterToObjectDB(ObjectDB db)
        {
            foreach (CustomItem i in Items) Register(db, i);
            foreach (CustomStatusEffect s in StatusEffects) if (!db.m_StatusEffects.Contains(s.StatusEffect)) db.m_StatusEffects.Add(s.StatusEffect);
            db.UpdateRegisters();
            OnItemsRegistered?.Invoke();
        }
    }

    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        public static event Action OnPiecesRegistered;
        public readonly List<CustomPiece> Pieces = new();

        public bool AddPiece(CustomPiece piece)
        {
            if (piece == null || !piece.IsValid() || Pieces.Any(p => p.PiecePrefab.name == piece.PiecePrefab.name)) return false;
            Pieces.Add(piece);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            if (ObjectDB.instance != null) Register(piece);
            return true;
        }

        public CustomPiece GetPiece(string name) => Pieces.FirstOrDefault(p => p.PiecePrefab.name == name);

        public PieceTable GetPieceTable(string name)
        {
            GameObject tool = ObjectDB.instance?.GetItemPrefab(name);
            return tool != null ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        }

        private void Register(CustomPiece piece)
        {
            piece.Piece.m_resources = piece.Config.GetRequirements();
            if (!string.IsNullOrEmpty(piece.Config.CraftingStation))
            {
                GameObject station = ZNetScene.instance?.GetPrefab(piece.Config.CraftingStation);
                piece.Piece.m_craftingStation = piece.Config.CraftingStation;
                piece.Piece.m_craftingStationRef = station != null ? station.GetComponent<CraftingStation>() : null;
            }
            PieceTable table = GetPieceTable(piece.PieceTable);
            if (table == null) { Logger.LogWarning($"piece table {piece.PieceTable} not found for {piece}"); return; }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece p in Pieces) Register(p);
            OnPiecesRegistered?.Invoke();
        }
    }

    public partial class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        private readonly CustomLocalization m_local = new();
        public CustomLocalization GetLocalization() => m_local;

        internal void LoadInto(Localization loc, string language)
        {
            foreach (var kv in m_local.Words(language)) loc.AddWord(kv.Key, kv.Value);
        }
    }

    /// <summary>Renders a prefab into an icon: a blank sprite of the asked size (nothing is drawn here).</summary>
    public partial class RenderManager
    {
        public static RenderManager Instance { get; } = new();

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float FieldOfView { get; set; } = 0.5f;
            public float DistanceMultiplier { get; set; } = 1f;
            public bool UseCache { get; set; }
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>
        /// Rotation, FieldOfView, DistanceMultiplier and UseCache have no effect in this stub: the
        /// sprite depends only on Width, Height and the target's name, and nothing is cached
        /// between calls.
        /// </summary>
        public Sprite Render(RenderRequest request)
        {
            if (request?.Target == null) return null;
            var tex = new Texture2D(request.Width, request.Height) { name = request.Target.name };
            return Sprite.Create(tex, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }

        public Sprite Render(GameObject target, Quaternion rotation) => Render(new RenderRequest(target) { Rotation = rotation });
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new();
    }

    public partial class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
        /// <summary>
        /// In this stub the value stays true unless the host changes it. Jotunn sets it from the
        /// server's admin check once the player connects.
        /// </summary>
        public bool PlayerIsAdmin { get; internal set; } = true;

        /// <summary>A server's values arriving: the synced (admin-only) entries of the file take them,
        /// then the event is raised.</summary>
        public void ReceiveFromServer(string pluginGuid, ConfigFile config, IDictionary<ConfigDefinition, string> values, bool initial = false)
        {
            foreach (var kv in values)
            {
                if (!config.ContainsKey(kv.Key)) continue;
                ConfigEntryBase entry = config[kv.Key];
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true))
                    entry.SetSerializedValue(kv.Value);
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs
            {
                InitialSynchronization = initial, UpdatedPluginGUIDs = new HashSet<string> { pluginGuid },
            });
        }
    }
}
