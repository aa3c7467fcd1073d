using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation;

/// <summary>What a player remembers drinking, kept in the character's custom data. Keyed by mix, never
/// by recipe.</summary>
internal static class WineJournal
{
    /// <summary>The character save, not the world: it follows you between worlds, which is the point.</summary>
    public const string Key = "winemaking.journal";
    /// <summary>
    /// Written as the first record; Readable and Parse reject any other version.
    /// </summary>
    public const int Version = 1;

    /// <summary>mix key -> recipe id.</summary>
    private static Dictionary<string, string> _cached = new();
    /// <summary>
    /// Records that cannot be used but must survive a rewrite; replaced each time the cache is
    /// parsed again.
    /// </summary>
    private static List<string> _cachedKept = new();
    private static Player _cachedPlayer;
    private static string _cachedRaw;

    /// <summary>Mix key: fruit counts, then additives, all divided by their gcd so a 2x press still
    /// matches. Keys without external fruit keep the old seven-count order so an existing journal holds.</summary>
    public static string MixKey(int[] counts) => MixKey(counts, null);
    /// <summary>
    /// For example, counts 2-0-4-0-0-0-0 with no additives share a gcd of 2 and give the key
    /// 1-0-2-0-0-0-0.
    /// </summary>
    public static string MixKey(int[] counts, int[] adds)
    {
        var g = 0;
        foreach (var c in counts) g = Gcd(g, c);
        var hasAdds = Winemaking.Features.Press.AdditiveCounts.Any(adds);
        if (hasAdds) foreach (var c in adds) g = Gcd(g, c);
        // All zero counts give a gcd of 0; falling back to 1 avoids a division by zero.
        if (g <= 0) g = 1;
        var sb = new StringBuilder();
        if (!Features.Press.Fruit.HasExternal(counts))
        {
            // The old all-seven key, bit for bit, so a journal written before external varieties existed
            // still says what it said.
            for (var i = 0; i < Fruit.LegacyCount && i < counts.Length; i++) { if (i > 0) sb.Append('-'); sb.Append((counts[i] / g).ToString(CultureInfo.InvariantCulture)); }
        }
        else
        {
            // Only fruits with a count are written, in ordinal id order, so the key does not
            // depend on the order of Fruit.All.
            foreach (var f in Features.Press.Fruit.All.Where(f => counts[f.Index] > 0).OrderBy(f => f.Id, StringComparer.Ordinal))
                sb.Append(sb.Length == 0 ? "" : ",").Append(f.Id).Append(':').Append((counts[f.Index] / g).ToString(CultureInfo.InvariantCulture));
        }
        if (hasAdds)
        {
            // The fruit keys keep their own commas and no '=' ever appears in one, so '+' and '=' cannot
            // collide with either.
            var first = true;
            // The additives are divided by the same gcd as the fruit, so the fruit-to-additive
            // ratio is part of the key.
            foreach (var a in Winemaking.Features.Press.Additive.All.Where(a => adds[a.Index] > 0).OrderBy(a => a.Id, StringComparer.Ordinal))
            { sb.Append(first ? '+' : ',').Append(a.Id).Append(':').Append((adds[a.Index] / g).ToString(CultureInfo.InvariantCulture)); first = false; }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Gcd(0, c) is c, so the first nonzero count starts the running value.
    /// </summary>
    private static int Gcd(int a, int b) { while (b != 0) { var t = a % b; a = b; b = t; } return a < 0 ? -a : a; }

    /// <summary>True when the player has, somewhere in this save, drunk a wine of the same mix as d.</summary>
    public static bool IsKnown(Player player, WineData d)
    {
        // Only the same recipe counts.
        return player != null && d != null && d.Recipe != null
            && Entries(player).TryGetValue(MixKey(d.Counts, d.Adds), out var id) && id == d.Recipe.Id;
    }

    public static bool KnownLocally(WineData d) => IsKnown(Player.m_localPlayer, d);

    public static int Count(Player player) => player != null ? Entries(player).Count : 0;

    /// <summary>
    /// Writes the journal key only when the entry was not already present.
    /// Returns true if the key was newly written; false if already known or nothing to write.
    /// </summary>
    public static bool Learn(Player player, WineData d)
    {
        // Learn only ever writes into the player's own custom data; nothing is written to the
        // world.
        if (player == null || d == null || d.Recipe == null) return false;

        // CAUTION: an unreadable journal must never be clobbered: writing a fresh one over a save this
        // version cannot read would lose all the old entries for the sake of one new wine.
        if (!Readable(player))
        {
            WinemakingPlugin.Log.LogWarning($"wine journal of {player.GetPlayerName()} has an unknown format, not changed: '{Raw(player)}'");
            return false;
        }

        var key = MixKey(d.Counts, d.Adds);
        // A copy, because the cached dictionary is what Entries returns to other callers.
        var entries = Entries(player).ToDictionary(kv => kv.Key, kv => kv.Value);
        // A mix entered under another recipe id is entered again under this one.
        if (entries.TryGetValue(key, out var had) && had == d.Recipe.Id) return false;

        entries[key] = d.Recipe.Id;
        // The kept records come from the cache that Entries refreshed just above, so they belong
        // to this player.
        player.m_customData[Key] = Serialize(entries, _cachedKept);
        return true;
    }

    /// <summary>
    /// Removes the journal key from the player's custom data.
    /// </summary>
    internal static void Clear(Player player)
    {
        if (player != null) player.m_customData.Remove(Key);
        // Clearing the player forces the next Entries call to parse again.
        _cachedPlayer = null;
    }

    public static string Raw(Player player) =>
        player != null && player.m_customData.TryGetValue(Key, out var raw) ? raw : "";

    private static bool Readable(Player player)
    {
        // A value of another format is never reinterpreted as a journal.
        var raw = Raw(player);
        // A version with no records counts as readable, as does an empty value.
        return raw.Length == 0 || raw == Version.ToString(CultureInfo.InvariantCulture) || raw.StartsWith(Version + "|");
    }

    public static IReadOnlyDictionary<string, string> Entries(Player player)
    {
        var raw = Raw(player);
        // Parsed again only when the player or the stored value changed.
        if (ReferenceEquals(player, _cachedPlayer) && raw == _cachedRaw) return _cached;
        _cachedPlayer = player;
        _cachedRaw = raw;
        _cachedKept = new List<string>();
        _cached = Parse(raw, _cachedKept);
        return _cached;
    }

    // ---- pure, and the point ----

    public static Dictionary<string, string> Parse(string raw) => Parse(raw, null);

    /// <summary>
    /// Format 1: the version, then '|'-separated key=recipe records. Records that this
    /// version cannot use are added to kept, so a rewrite carries them on.
    /// </summary>
    public static Dictionary<string, string> Parse(string raw, List<string> kept)
    {
        var e = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(raw)) return e;

        var parts = raw.Split('|');
        // The same check as Readable, so an unknown format gives an empty dictionary and Learn
        // refuses to write over it.
        if (parts[0] != Version.ToString(CultureInfo.InvariantCulture)) return e;    // unreadable, not emptied

        for (var i = 1; i < parts.Length; i++)
        {
            var kv = parts[i];
            var q = kv.IndexOf('=');
            // A record with no '=' or an empty key is dropped, and is not kept.
            if (q <= 0) continue;

            var k = kv.Substring(0, q);
            var v = kv.Substring(q + 1);
            var plus = k.IndexOf('+');
            if (plus > 0)
            {
                // Mix and additives: used when every name is known and the recipe exists, otherwise kept
                // whole, because a saved name this version lost cannot be guessed at.
                var mix = k.Substring(0, plus);
                if (((LegacyKey(mix) || (ExternalKey(mix, out var known) && known)) && AdditivesKey(k.Substring(plus + 1))) && WineRecipe.ById(v) != null) e[k] = v;
                else kept?.Add(kv);
            }
            else if (LegacyKey(k))
            {
                // Legacy: seven counts in the fixed pre-external order, used while the recipe still exists,
                // otherwise kept.
                if (WineRecipe.ById(v) != null) e[k] = v;
                else kept?.Add(kv);
            }
            else if (ExternalKey(k, out var known))
            {
                // A mix keyed by fruit names with no recipe behind it now (a config that turned an external
                // variety off) is kept verbatim: it says what that mix is and stops it from being unlocked
                // by any other mix whose counts happen to match.
                if (known && WineRecipe.ById(v) != null) e[k] = v;
                else kept?.Add(kv);
            }
        }

        return e;
    }

    /// <summary>Legacy mix key: seven counts, in the fixed pre-external order.</summary>
    private static bool LegacyKey(string key)
    {
        var p = key.Split('-');
        // NumberStyles.None rejects signs and spaces, so only plain digits pass.
        return p.Length == Fruit.LegacyCount && p.All(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 0);
    }

    /// <summary>A current mix key: comma-separated fruit-id:count terms, any number of them. known says
    /// whether every named term is a variety this version offers, so a mix whose variety was turned off
    /// is kept verbatim instead of being unlocked by a recipe that no longer exists.</summary>
    private static bool ExternalKey(string key, out bool known)
    {
        known = true;
        foreach (var t in key.Split(','))
        {
            var c = t.LastIndexOf(':');
            // A term with a missing name, a bad count or a zero count makes the whole key invalid
            // and unknown.
            if (c <= 0 || !int.TryParse(t.Substring(c + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1) { known = false; return false; }
            // The key stays valid even when a name is unknown, so the caller keeps it rather than
            // dropping it.
            known &= Winemaking.Features.Press.Fruit.ById(t.Substring(0, c)) != null;
        }
        return true;
    }

    private static bool AdditivesKey(string key)
    {
        foreach (var t in key.Split(','))
        {
            var c = t.LastIndexOf(':');
            if (c <= 0 || !int.TryParse(t.Substring(c + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1
                || Winemaking.Features.Press.Additive.ById(t.Substring(0, c)) == null) return false;
        }
        return true;
    }

    private static string Serialize(Dictionary<string, string> entries, List<string> kept)
    {
        var sb = new StringBuilder(Version.ToString(CultureInfo.InvariantCulture));
        // Entries are written in ordinal order, so the same journal always gives the same string;
        // kept records follow in the order they were read.
        foreach (var kv in entries.OrderBy(kv => kv.Key, StringComparer.Ordinal)) sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
        foreach (var kv in kept) sb.Append('|').Append(kv);
        return sb.ToString();
    }
}
