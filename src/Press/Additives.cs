/*
 * Additive is a fixed table of pressing additives, and a vessel's additives are an int array sized
 * to that table and indexed by each entry's Index. AdditiveCounts moves those arrays three ways:
 * into and out of a string dictionary under prefix + "a." + id keys (Write and TryRead), to and
 * from a sorted "id:n" mix string (ToMix and TryParseMix), and out to an "id=n" export string in
 * table order (Spec). Additive.Of maps a game item to its entry through the name of the item's
 * drop prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Winemaking.Features.Press
{
    /// <summary>One pressing additive: its prefab and the tag it adds.</summary>
    internal sealed class Additive
    {
        // Order is the index order.
        public static readonly Additive[] All =
        {
            new Additive(0,  "dandelion",   "Dandelion",          "floral"),
            new Additive(1,  "resin",       "Resin",              "resinous"),
            new Additive(2,  "feathers",    "Feathers",           null),
            new Additive(3,  "thistle",     "Thistle",            "herbal"),
            new Additive(4,  "honey",       "Honey",              "honey"),
            new Additive(5,  "greydwarfeye","GreydwarfEye",       null),
            new Additive(6,  "root",        "Root",               "earthy"),
            new Additive(7,  "bloodbag",    "Bloodbag",           "metallic"),
            new Additive(8,  "wolffang",    "WolfFang",           null),
            new Additive(9,  "dragontear",  "DragonTear",         "frosty"),
            new Additive(10, "barley",      "Barley",             "malty"),
            new Additive(11, "coins",        "Coins",              "metallic"),
            new Additive(12, "magecap",      "MushroomMagecap",    "earthy"),
            new Additive(13, "serpentscale", "SerpentScale",       "briny"),
        };

        /// <summary>
        /// Slot in every count array, so it has to match the entry's position in All, because New
        /// sizes arrays by Count.
        /// </summary>
        public readonly int Index;
        public readonly string Id;
        public readonly string Prefab;
        /// <summary>
        /// Null for additives that add no tag, such as feathers.
        /// </summary>
        public readonly string Note;

        private Additive(int index, string id, string prefab, string note)
        {
            Index = index;
            Id = id;
            Prefab = prefab;
            Note = note;
        }

        public static int Count => All.Length;

        /// <summary>
        /// Linear scan with an exact ordinal match, so an id with different casing or an unknown id
        /// returns null.
        /// </summary>
        public static Additive ById(string id)
        {
            foreach (Additive a in All)
                if (a.Id == id)
                    return a;
            return null;
        }

        private static Dictionary<string, Additive> _byPrefab;

        public static Additive ByPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return null;
            // Built on the first call and kept for later calls. ToDictionary throws if two entries
            // share a Prefab.
            if (_byPrefab == null)
                _byPrefab = All.ToDictionary(a => a.Prefab);
            return _byPrefab.TryGetValue(prefab, out Additive a) ? a : null;
        }

        public static Additive Of(ItemDrop.ItemData item)
        {
            // Unity's bool test on m_dropPrefab gives null for a null item and for a missing or
            // destroyed prefab.
            return item?.m_dropPrefab ? ByPrefab(item.m_dropPrefab.name) : null;
        }

        /// <summary>The item prefab, or null while ObjectDB is not there.</summary>
        public GameObject ItemPrefab => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Prefab) : null;

        public string NameToken
        {
            get
            {
                // Falls back to the raw prefab name, e.g. "Resin", when ObjectDB is not loaded or
                // the prefab has no ItemDrop.
                GameObject go = ItemPrefab;
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                return drop ? drop.m_itemData.m_shared.m_name : Prefab;
            }
        }

        public override string ToString() => Id;
    }

    /// <summary>Per-vessel counts of additives.</summary>
    internal static class AdditiveCounts
    {
        // e.g. "a.dandelion"=2, only non-zero entries stored, cap 6 per additive.
        public const string DataPrefix = "a.";

        public static int[] New() => new int[Additive.Count];

        /// <summary>
        /// A null array counts as empty. For counts {2, 0, 1, 0…} Total gives 3 and Kinds gives 2.
        /// </summary>
        public static int Total(int[] adds)
        {
            int n = 0;
            if (adds != null)
                foreach (int c in adds)
                    n += c;
            return n;
        }

        public static int Kinds(int[] adds)
        {
            int n = 0;
            if (adds != null)
                foreach (int c in adds)
                    if (c > 0)
                        n++;
            return n;
        }

        public static bool Any(int[] adds) => Total(adds) > 0;

        /// <summary>
        /// Zero counts remove their key, so an entry emptied since the last save does not linger. A
        /// null array clears every additive key under the prefix. Example: prefix "v." with 2
        /// dandelion stores "v.a.dandelion"="2".
        /// </summary>
        public static void Write(System.Collections.Generic.Dictionary<string, string> data, string prefix, int[] adds)
        {
            foreach (Additive a in Additive.All)
            {
                string key = prefix + DataPrefix + a.Id;
                int n = adds != null ? adds[a.Index] : 0;
                if (n > 0)
                    data[key] = n.ToString(CultureInfo.InvariantCulture);
                else
                    data.Remove(key);
            }
        }

        /// <summary>Parses every "<paramref name="prefix"/>a.&lt;id&gt;" entry. False with an error on an unknown additive or a bad count.</summary>
        public static bool TryRead(System.Collections.Generic.Dictionary<string, string> data, string prefix,
            bool allowed, out int[] adds, out string error)
        {
            // Keys outside prefix + "a." are skipped. On a false return, adds holds whatever was
            // parsed before the failing key.
            adds = New();
            string contentPrefix = prefix + DataPrefix;
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in data)
            {
                if (!kv.Key.StartsWith(contentPrefix, StringComparison.Ordinal))
                    continue;
                string id = kv.Key.Substring(contentPrefix.Length);
                // When additives are not allowed, any matching key fails, even one with a valid id
                // and count.
                if (!allowed)
                {
                    error = "additive '" + id + "' in a format without additives";
                    return false;
                }

                Additive a = Additive.ById(id);
                if (a == null)
                {
                    error = "unknown additive '" + id + "'";
                    return false;
                }

                // Only 1 to 6 is accepted. Zero is rejected as well, since Write never stores it.
                if (!int.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                    || n < 1
                    || n > 6)
                {
                    error = "bad count for additive " + id + " '" + kv.Value + "'";
                    return false;
                }

                adds[a.Index] = n;
            }

            error = null;
            return true;
        }

        /// <summary>Canonical key order, so equal mixes give equal strings.</summary>
        public static string ToMix(int[] adds)
        {
            List<string> parts = new List<string>();
            foreach (Additive a in Additive.All)
                if (adds != null && adds[a.Index] > 0)
                    parts.Add(a.Id + ":" + adds[a.Index].ToString(CultureInfo.InvariantCulture));
            // Whole "id:n" strings are sorted ordinally, which orders by id. For honey 1 and
            // barley 2 this gives "barley:2,honey:1".
            return string.Join(",", parts.OrderBy(x => x, StringComparer.Ordinal));
        }

        public static bool TryParseMix(string mix, out int[] adds)
        {
            // Null or empty input is a valid empty mix. On a false return, adds keeps the counts
            // parsed before the bad part.
            adds = New();
            if (string.IsNullOrEmpty(mix))
                return true;
            foreach (string part in mix.Split(','))
            {
                // The split is at the last colon, and colon <= 0 rejects a part with no id or no
                // colon, such as a trailing comma. A count has no upper cap, and a repeated id
                // adds up: "honey:1,honey:2" gives 3.
                int colon = part.LastIndexOf(':');
                if (colon <= 0 || !int.TryParse(part.Substring(colon + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int n) || n < 1)
                    return false;
                Additive a = Additive.ById(part.Substring(0, colon));
                if (a == null)
                    return false;
                adds[a.Index] += n;
            }

            return true;
        }

        /// <summary>Export formatting, "additive=count,additive=count".</summary>
        public static string Spec(int[] adds)
        {
            // Unlike ToMix, this uses table order and "=". For honey 1 and barley 2 this gives
            // "honey=1,barley=2".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Additive a in Additive.All)
                if (adds != null && adds[a.Index] > 0)
                    sb.Append(sb.Length == 0 ? "" : ",").Append(a.Id).Append('=').Append(adds[a.Index]);
            return sb.ToString();
        }
    }
}
