using System;
using System.Collections.Generic;
using System.Globalization;
using Winemaking.Core;
using Winemaking.Features.Fermentation;
using UnityEngine;

namespace Winemaking.Features.Press;

/// <summary>
/// The custom data on a must item: the fruit counts of a combined batch.
///
/// The data is versioned: version 1 holds the seven built-in counts, version 2
/// adds the external ingredients under a prefix of their own, version 3 adds the
/// additives (see <see cref="AdditiveCounts"/>). Anything else — another version,
/// a missing or bad field, a set that breaks the rules — is refused, never guessed at.
/// </summary>
internal sealed class MustData {

    /// <summary>The first format: seven built-in counts.</summary>
    public const int FormatVersion = 1;

    /// <summary>What a pressing with external ingredients is written at.</summary>
    public const int ExternalVersion = 2;

    /// <summary>What a pressing with additives is written at.</summary>
    public const int AdditiveVersion = 3;

    /// <summary>Count keys living under the version and batch lines.</summary>
    public const string Prefix = "winemaking.must.";

    /// <summary>
    /// These fields share Prefix, so a fruit id of "version", "portions" or "batch" would clash;
    /// the required dot in external ids, together with the fixed built-ins, avoids that.
    /// </summary>
    public const string KeyVersion = "winemaking.must.version";
    public const string KeyPortions = "winemaking.must.portions";
    public const string KeyBatch = "winemaking.must.batch";

    /// <summary>Count per fruit index — see <see cref="Winemaking.Features.Press.Fruit.All"/>.</summary>
    public readonly int[] Counts = new int[Fruit.Count];

    /// <summary>Additive counts — see <see cref="Winemaking.Features.Press.Additive"/>.</summary>
    public readonly int[] Adds = AdditiveCounts.New();

    public int Portions;

    public long Batch;

    /// <summary>The fruit total — 12, 24 or 36 in a valid must.</summary>
    public int Total => FruitCounts.Total(Counts);

    /// <summary>
    /// The version a pressing is <i>written</i> at: <see cref="AdditiveVersion"/> once it
    /// carries an additive, <see cref="ExternalVersion"/> once it carries an external
    /// fruit, else the first format.
    /// </summary>
    public int Version =>
        AdditiveCounts.Any(Adds) ? AdditiveVersion
        : Fruit.HasExternal(Counts) ? ExternalVersion
        : FormatVersion;

    /// <summary>The key one fruit's count is written under.</summary>
    public static string FruitKey(Fruit f) =>
        Prefix + f.DataKey;

    /// <summary>A must's data taken from a pressing.</summary>
    public static MustData FromBatch(PressSnapshot s) {
        var d = new MustData { Portions = s.Portions, Batch = s.Batch };
        Array.Copy(s.Counts, d.Counts, d.Counts.Length);
        Array.Copy(s.Adds, d.Adds, d.Adds.Length);
        return d;
    }

    public void WriteTo(Dictionary<string, string> data) {
        data[KeyVersion] = Version.ToString(CultureInfo.InvariantCulture);
        data[KeyPortions] = Portions.ToString(CultureInfo.InvariantCulture);
        // Written as hex with no prefix, matching the HexNumber parse in TryRead.
        data[KeyBatch] = Batch.ToString("X", CultureInfo.InvariantCulture);
        // Fruit counts go first; both writers use the same Prefix, and each removes only its own
        // keys.
        FruitCounts.Write(data, Prefix, Counts);
        AdditiveCounts.Write(data, Prefix, Adds);
    }

    public static bool TryRead(ItemDrop.ItemData item, out MustData data, out string error) {
        data = null;
        if (item == null) {
            error = "no item";
            return false;
        }
        return TryRead(item.m_customData, out data, out error);
    }

    public static bool TryRead(Dictionary<string, string> custom, out MustData data, out string error) {
        data = null;
        if (custom == null || !custom.TryGetValue(KeyVersion, out string vs)) {
            error = "no batch data";
            return false;
        }
        if (!TryInt(vs, out int version)) {
            error = $"bad format version '{vs}'";
            return false;
        }
        // Other versions are refused outright rather than read as the nearest one.
        if (version != FormatVersion && version != ExternalVersion && version != AdditiveVersion) {
            error = $"unsupported format version {version} (this mod reads {FormatVersion}, {ExternalVersion} and {AdditiveVersion})";
            return false;
        }
        var d = new MustData();
        if (!custom.TryGetValue(KeyPortions, out string p) || !TryInt(p, out d.Portions)
                || d.Portions < 1 || d.Portions > 99) {
            error = $"bad portions '{p}'";
            return false;
        }
        // The batch id may be missing, but when present it has to be hex.
        if (custom.TryGetValue(KeyBatch, out string bs) && !long.TryParse(bs,
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out d.Batch)) {
            error = $"bad batch id '{bs}'";
            return false;
        }
        // The built-in seven always, plus the external counts from version 2 on.
        if (!FruitCounts.TryRead(custom, Prefix, allowExternal: version >= ExternalVersion,
                max: PressRules.Capacity, out int[] counts, out error)) {
            return false;
        }
        Array.Copy(counts, d.Counts, d.Counts.Length);
        // This is checked after the counts are read, since the total can only be known once
        // external fruits are included.
        if (!PressRules.IsBatchSize(d.Total)) {
            error = $"fruit total {d.Total} is not 12, 24 or 36";
            return false;
        }

        // Additives: only version 3 carries them, and they must break no rule — a
        // must that breaks one is refused with a reason.
        if (!AdditiveCounts.TryRead(custom, Prefix, version == AdditiveVersion,
                out int[] adds, out error)) {
            return false;
        }
        Array.Copy(adds, d.Adds, d.Adds.Length);
        // Version 3 must carry an additive, because WriteTo only picks 3 when one is present;
        // anything else is not something this code would write.
        if (version == AdditiveVersion && !AdditiveCounts.Any(d.Adds)) {
            error = $"format {version} without additives";
            return false;
        }
        AdditiveProblem problem = PressRules.CheckAdditives(d.Total, d.Adds);
        if (problem != AdditiveProblem.None) {
            error = $"additives [{AdditiveCounts.Spec(d.Adds)}] break the rules ({problem}) for {d.Total} fruits";
            return false;
        }
        data = d;
        error = null;
        return true;
    }

    private static bool TryInt(string s, out int value) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    public override string ToString() =>
        $"v{Version} portions={Portions} batch={Batch:X} [{FruitCounts.Spec(Counts)}]"
        + (AdditiveCounts.Any(Adds) ? $" adds=[{AdditiveCounts.Spec(Adds)}]" : "");
}
