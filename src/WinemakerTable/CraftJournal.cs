using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// The set of winemaking notes a player has opened. None of them is a recipe, so this is the only
/// place a reader records that. Kept in the character, as the lore is, so it follows the character;
/// nothing in the world counts a chest as taken, this is only what has been read.
/// </summary>
internal static class CraftJournal
{
    public const string Key = "winemaking.craft";
    public const string Version = "1";

    /// <summary>The stored journal: the version followed by pipe-separated note ids, or empty.</summary>
    public static string Raw(Player player) =>
        player != null && player.m_customData.TryGetValue(Key, out var v) ? v : "";

    public static HashSet<string> Found(Player player)
    {
        var set = new HashSet<string>();
        var raw = Raw(player);
        // An empty or missing journal gives an empty set.
        if (raw.Length == 0) return set;
        var parts = raw.Split('|');
        // A journal stored under another version reads as empty, but MarkFound will not overwrite
        // it.
        if (parts[0] != Version) return set;
        for (var i = 1; i < parts.Length; i++)
        {
            if (parts[i].Length > 0) set.Add(parts[i]);
        }

        return set;
    }

    public static bool IsFound(Player player, string noteId) => Found(player).Contains(noteId);

    /// <summary>
    /// Returns whether anything was added, and writes nothing when it makes no change, so the caller decides
    /// when it is worth saving.
    /// </summary>
    public static bool MarkFound(Player player, IEnumerable<string> noteIds)
    {
        if (player == null) return false;
        var raw = Raw(player);
        // Both a bare "1" and "1|..." count as this version. Anything else is kept as stored.
        if (raw.Length > 0 && raw != Version && !raw.StartsWith(Version + "|"))
        {
            // Another version stored here: keep it rather than overwrite what it holds.
            return false;
        }

        var found = Found(player);
        var any = false;
        foreach (var id in noteIds)
        {
            // Ids containing the pipe would split the format, so they are skipped. Duplicates add
            // nothing.
            if (!string.IsNullOrEmpty(id) && id.IndexOf('|') < 0 && found.Add(id)) any = true;
        }

        if (!any) return false;
        var sb = new StringBuilder(Version);
        // Ordinal sorting makes the same set always produce the same string, for example "1|a|b".
        foreach (var id in found.OrderBy(x => x, StringComparer.Ordinal)) sb.Append('|').Append(id);
        player.m_customData[Key] = sb.ToString();
        return true;
    }

    /// <summary>Forgets every note the player has found.</summary>
    internal static void Clear(Player player)
    {
        if (player != null) player.m_customData.Remove(Key);
    }
}
