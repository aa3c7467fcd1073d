using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using Winemaking.Core;
using Winemaking.Features.Fermentation;
using UnityEngine;

namespace Winemaking.Features.Press;

/// <summary>
/// One fruit that can go into a must.
///
/// The seven in <see cref="Legacy"/> are always there, always in this order and at
/// these indexes. Other mods append theirs with <see cref="Register"/> in Awake; on
/// <see cref="Freeze"/> the added ones are sorted by id and the indexes settle.
///
/// An ingredient's id is what <see cref="MustData"/> writes; the prefab name is how
/// an inventory item finds its way back to it.
/// </summary>
internal sealed class Fruit {

    /// <summary>The built-in fruits, always in this order and at these indexes.</summary>
    public static readonly Fruit[] Legacy = BuildLegacy();

    /// <summary>
    /// Must match the length of Legacy; HasExternal and the log in Freeze treat every index from
    /// here on as an added fruit.
    /// </summary>
    public const int LegacyCount = 7;

    public readonly string Id;

    public readonly string Prefab;

    public readonly Color Skin, Juice;

    public readonly float ModelScale;

    /// <summary>An <see cref="WineAroma"/> note — where the fruit's character comes from.</summary>
    public readonly string Note;

    /// <summary>
    /// True only for the seven in Legacy; it decides whether a count's key carries the external
    /// prefix and whether TryRead accepts the id as external.
    /// </summary>
    public readonly bool BuiltIn;

    /// <summary>
    /// Index into <see cref="All"/>, handed out once the full list is known.
    /// </summary>
    public int Index { get; private set; }

    private Fruit(int index, string id, string prefab, Color skin, Color juice, float modelScale,
            string note, bool builtIn) {
        Index = index;
        Id = id;
        Prefab = prefab;
        Skin = skin;
        Juice = juice;
        ModelScale = modelScale;
        Note = note;
        BuiltIn = builtIn;
    }

    /// <summary>No registration after this: the fruit list is frozen.</summary>
    public static bool Frozen { get; private set; }

    /// <summary>
    /// A copy, so the array Freeze replaces is never Legacy itself; before Freeze, All holds only
    /// the built-ins and registered fruits are not yet findable by prefab.
    /// </summary>
    private static Fruit[] _all = (Fruit[])Legacy.Clone();

    [NotNull] public static Fruit[] All => _all;

    public static int Count => _all.Length;

    /// <summary>
    /// The key a count is written under: built-ins by their id, any other fruit
    /// behind the external prefix.
    /// </summary>
    public string DataKey => BuiltIn ? Id : FruitCounts.ExternalPrefix + Id;

    /// <summary>
    /// The key an older press kept: the id behind a fixed prefix, hashed.
    /// </summary>
    public int LegacyPressKey => ("winemaking_press_n_" + Id).GetStableHashCode();

    /// <summary>Whether any fruit beyond the built-ins has a count.</summary>
    public static bool HasExternal(int[] counts) {
        // Starts past the built-ins, so a counts array no longer than LegacyCount always gives
        // false.
        for (int i = LegacyCount; i < counts.Length; i++) {
            if (counts[i] > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Add an ingredient — only before <see cref="Freeze"/>. The id, the item prefab,
    /// the aroma note and the model scale are all checked here, and a registration
    /// that breaks one is refused with the reason.
    /// </summary>
    internal static bool Register(string id, string prefab, Color skin, Color juice,
            float modelScale, string note, out string error) {
        if (Frozen) {
            error = "too late: ingredients are registered in your plugin's Awake, before the game loads prefabs";
            return false;
        }
        // At least one dot is required, so an added id such as "mymod.apple" can never equal a
        // dotless built-in id like "light".
        if (id == null || !ExternalId.IsMatch(id)) {
            error = "bad id '" + id + "': use lowercase letters, digits and '_' with your mod's namespace, "
                + "e.g. 'mymod.apple'";
            return false;
        }
        // Checks both lists, since before Freeze a registered fruit is only in Pending and ById
        // would miss it.
        if (ById(id) != null || Pending.Any(f => f.Id == id)) {
            error = "id '" + id + "' is already registered";
            return false;
        }
        if (string.IsNullOrEmpty(prefab)) { error = "no item prefab name"; return false; }
        // Prefabs must be unique across all fruits, or the ToDictionary in ByPrefab would throw on
        // a duplicate key.
        if (Legacy.Any(f => f.Prefab == prefab) || Pending.Any(f => f.Prefab == prefab)) {
            error = "item " + prefab + " is already an ingredient";
            return false;
        }
        if (note == null || Array.IndexOf(WineAroma.Pool, note) < 0) {
            error = "unknown aroma note '" + note + "' (one of: " + string.Join(", ", WineAroma.Pool) + ")";
            return false;
        }
        // NaN fails every comparison, so it needs its own test; the accepted range is above 0 and
        // at most 10.
        if (float.IsNaN(modelScale) || modelScale <= 0f || modelScale > 10f) {
            error = $"bad model scale {modelScale}";
            return false;
        }
        // Index -1 marks a fruit with no place yet; Freeze hands out the real one.
        Pending.Add(new Fruit(-1, id, prefab, skin, juice, modelScale, note, false));
        error = null;
        return true;
    }

    /// <summary>
    /// Settle the list and its indexes — idempotent, called after Awake, so every
    /// mod that registers is already in.
    /// </summary>
    internal static void Freeze() {
        // A second call returns here, so indexes already handed out never change.
        if (Frozen) return;
        Frozen = true;
        var list = new List<Fruit>(Legacy);
        // Ordinal order by id makes the indexes independent of the order mods load in: with ids
        // "b.x" and "a.y" added, "a.y" gets index 7 and "b.x" gets 8.
        list.AddRange(Pending.OrderBy(f => f.Id, StringComparer.Ordinal));
        for (int i = 0; i < list.Count; i++) list[i].Index = i;
        _all = list.ToArray();
        // Drops the prefab cache so the next lookup rebuilds it over the full list.
        _byPrefab = null;
        Pending.Clear();
        if (_all.Length > LegacyCount) {
            WinemakingPlugin.Log.LogInfo($"press ingredients: {LegacyCount} built-in + "
                + $"{string.Join(", ", _all.Skip(LegacyCount).Select(f => f.Id + " (" + f.Prefab + ")"))}");
        }
    }

    private static readonly List<Fruit> Pending = [];

    private static readonly Regex ExternalId = new("^[a-z0-9_]+(\\.[a-z0-9_]+)+$");

    private static Dictionary<string, Fruit> _byPrefab;

    /// <summary>
    /// By item prefab name. A cache, rebuilt whenever <see cref="All"/> changes size.
    /// </summary>
    [CanBeNull] public static Fruit ByPrefab(string prefab) {
        if (string.IsNullOrEmpty(prefab)) return null;
        // The cache is only trusted while its count matches All, which after Freeze always holds
        // because prefabs are unique.
        if (_byPrefab == null || _byPrefab.Count != _all.Length) {
            _byPrefab = All.ToDictionary(f => f.Prefab);
        }
        return _byPrefab.TryGetValue(prefab, out Fruit f) ? f : null;
    }

    [CanBeNull] public static Fruit ById(string id) {
        // A linear scan over all fruits; null or an unknown id gives null.
        foreach (Fruit f in _all) if (f.Id == id) return f;
        return null;
    }

    /// <summary>The ingredient an inventory item is, or nothing.</summary>
    [CanBeNull] public static Fruit Of(ItemDrop.ItemData item) {
        return item?.m_dropPrefab != null ? ByPrefab(item.m_dropPrefab.name) : null;
    }

    /// <summary>
    /// The item prefab — null until the game has loaded its prefabs, which is why
    /// <see cref="Register"/> does not touch it.
    /// </summary>
    [CanBeNull]
    public GameObject ItemPrefab => ObjectDB.instance != null
        ? ObjectDB.instance.GetItemPrefab(Prefab) : null;

    /// <summary>The display name (a localization token) — the prefab name until it resolves.</summary>
    public string NameToken {
        get {
            GameObject prefab = ItemPrefab;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : Prefab;
        }
    }

    /// <summary>The item's icon — null until the prefabs are loaded.</summary>
    [CanBeNull]
    public Sprite Icon {
        get {
            GameObject prefab = ItemPrefab;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            return icons is { Length: > 0 } ? icons[0] : null;
        }
    }

    // --- the built-ins -------------------------------------------------------

    private static Fruit[] BuildLegacy() => [
        new(0, "light",      GrapeVariety.Light.GrapePrefab, new Color(0.70f, 0.78f, 0.33f), new Color(0.70f, 0.64f, 0.26f), 2.4f, "fresh",  true),
        new(1, "dark",       GrapeVariety.Dark.GrapePrefab,  new Color(0.26f, 0.09f, 0.30f), new Color(0.36f, 0.05f, 0.17f), 2.4f, "tart",    true),
        new(2, "sun",        GrapeVariety.Sun.GrapePrefab,   new Color(0.88f, 0.58f, 0.17f), new Color(0.78f, 0.45f, 0.12f), 2.4f, "honey",   true),
        new(3, "vineberry",  "Vineberry",                    new Color(0.30f, 0.16f, 0.42f), new Color(0.40f, 0.08f, 0.30f), 2.4f, "smoky",   true),
        new(4, "raspberry",  "Raspberry",                    new Color(0.78f, 0.13f, 0.22f), new Color(0.62f, 0.06f, 0.12f), 1.9f, "berry",   true),
        new(5, "blueberry",  "Blueberries",                  new Color(0.17f, 0.20f, 0.46f), new Color(0.20f, 0.07f, 0.30f), 1.9f, "forest",  true),
        new(6, "cloudberry", "Cloudberry",                   new Color(0.93f, 0.62f, 0.22f), new Color(0.84f, 0.52f, 0.16f), 1.9f, "sweet",   true),
    ];
}

/// <summary>The arithmetic of a must's counts, which lives as text.</summary>
internal static class FruitCounts {

    /// <summary>
    /// Contains a dot, which no built-in id has, so an external key can never collide with a
    /// built-in one.
    /// </summary>
    public const string ExternalPrefix = "x.";

    public static int Total(int[] counts) {
        int t = 0;
        foreach (int c in counts) t += c;
        return t;
    }

    /// <summary>
    /// Write one count per <see cref="Fruit.All">registered</see> fruit under a
    /// block's prefix — the built-ins always, even at zero, and any other only
    /// when it has a count. Returns whether an external fruit has one.
    /// </summary>
    public static bool Write(System.Collections.Generic.Dictionary<string, string> data,
            string prefix, int[] counts) {
        foreach (Fruit f in Fruit.All) {
            string key = prefix + f.DataKey;
            // Built-ins are written even at zero because TryRead requires all seven; an external
            // fruit at zero has its key removed so that no stale count survives.
            if (f.BuiltIn || counts[f.Index] > 0) {
                data[key] = counts[f.Index].ToString(System.Globalization.CultureInfo.InvariantCulture);
            } else {
                data.Remove(key);
            }
        }
        return Fruit.HasExternal(counts);
    }

    /// <summary>
    /// Read one must's counts — every built-in required (and capped), external
    /// keys where the format allows them. An external id that is not registered,
    /// or a count that is not an integer in range, is an error.
    /// </summary>
    public static bool TryRead(System.Collections.Generic.Dictionary<string, string> data,
            string prefix, bool allowExternal, int max, out int[] counts, out string error) {
        counts = new int[Fruit.Count];
        // A missing built-in key is an error, which is why Write never leaves one out.
        foreach (Fruit f in Fruit.Legacy) {
            if (!data.TryGetValue(prefix + f.Id, out string t)
                    || !TryInt(t, out int c) || c < 0 || c > max) {
                error = "bad count for " + f.Id + " '" + t + "'";
                return false;
            }
            counts[f.Index] = c;
        }
        string ext = prefix + ExternalPrefix;
        foreach (System.Collections.Generic.KeyValuePair<string, string> e in data) {
            // Only keys under prefix plus "x." are external, so built-in keys and other fields
            // under the same prefix are skipped.
            if (!e.Key.StartsWith(ext, System.StringComparison.Ordinal)) continue;
            string id = e.Key.Substring(ext.Length);
            if (!allowExternal) {
                error = "ingredient '" + id + "' in a format without external ingredients";
                return false;
            }
            Fruit f = Fruit.ById(id);
            // A built-in id behind the external prefix is refused as well, so the same fruit
            // cannot be counted under two keys.
            if (f == null || f.BuiltIn) {
                error = "unknown ingredient '" + id + "' (is the mod that adds it installed?)";
                return false;
            }
            // An external count must be at least 1, since Write never stores a zero.
            if (!TryInt(e.Value, out int c) || c < 1 || c > max) {
                error = "bad count for " + id + " '" + e.Value + "'";
                return false;
            }
            counts[f.Index] = c;
        }
        error = null;
        return true;
    }
    // --- the bought must's mix -------------------------------------------

    /// <summary>"id:count,id:count" — unknown leftovers kept as an opaque tail.</summary>
    public static string ToMix(int[] counts, string unknown = "") {
        var parts = new System.Collections.Generic.List<string>();
        foreach (Fruit f in Fruit.All) {
            if (counts[f.Index] > 0) {
                parts.Add(f.Id + ":" + counts[f.Index].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        // Unknown pairs are merged back in and everything is sorted together, so the text is the
        // same for the same mix: {light 3, sun 2} gives "light:3,sun:2".
        if (!string.IsNullOrEmpty(unknown)) parts.AddRange(unknown.Split(','));
        return string.Join(",", parts.OrderBy(p => p, System.StringComparer.Ordinal));
    }

    /// <summary>
    /// Unknown ids are not an error — they are kept in <paramref name="unknown"/> —
    /// but a missing, non-integer or non-positive count is.
    /// </summary>
    public static bool TryParseMix(string mix, out int[] counts, out string unknown) {
        counts = new int[Fruit.Count];
        unknown = "";
        // Null or empty is a valid empty mix, with all counts at zero.
        if (string.IsNullOrEmpty(mix)) return true;
        var otherParts = new System.Collections.Generic.List<string>();
        foreach (string pair in mix.Split(',')) {
            // The last colon splits the pair, so the count is what follows it; a leading colon or
            // no colon at all fails.
            int colon = pair.LastIndexOf(':');
            if (colon <= 0 || !TryInt(pair.Substring(colon + 1), out int c) || c < 1) return false;
            Fruit f = Fruit.ById(pair.Substring(0, colon));
            if (f == null) otherParts.Add(pair);
            else counts[f.Index] += c;
        }
        unknown = string.Join(",", otherParts);
        return true;
    }

    /// <summary>"id=count,id=count" — the readable form of the counts.</summary>
    public static string Spec(int[] counts) {
        var sb = new System.Text.StringBuilder();
        foreach (Fruit f in Fruit.All) {
            // Skips indexes past the array, so counts sized before Freeze can still be printed.
            if (f.Index >= counts.Length || counts[f.Index] <= 0) continue;
            sb.Append(sb.Length == 0 ? "" : ",").Append(f.Id).Append('=').Append(counts[f.Index]);
        }
        return sb.ToString();
    }

    private static bool TryInt(string s, out int value) =>
        int.TryParse(s,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
}
