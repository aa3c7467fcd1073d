using System;
using System.Collections.Generic;
using System.Globalization;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// What a wine container carries in its item data: the fruit and additive counts, the
    /// portions, the aging time, the stars that go with it and the batch parameters. The
    /// recipe id is written too, but on reading it must agree with the one computed from
    /// the counts.
    ///
    /// This class is the single place the item's CustomData keys exist. Everything that has
    /// to answer "what wine is this?" goes through <see cref="TryRead"/>.
    /// </summary>
    internal sealed class WineData
    {
        /// <summary>Format of an item with only the built-in fruits and no additives.</summary>
        public const int FormatVersion = 2;

        /// <summary>
        /// The oldest format, which could carry the old Spoiled recipe; still read so that
        /// such items are reclassified instead of lost.
        /// </summary>
        public const int LegacyVersion = 1;

        /// <summary>
        /// Format of an item that carries external fruits as extra
        /// <c>winemaking.wine.&lt;id&gt;</c> counts.
        /// </summary>
        public const int ExternalVersion = 3;

        /// <summary>
        /// Format of an item that carries additives as <c>winemaking.wine.add.&lt;id&gt;</c>
        /// counts.
        /// </summary>
        public const int AdditiveVersion = 4;

        public const string Prefix = "winemaking.wine.";
        public const string KeyVersion = Prefix + "version";
        public const string KeyRecipe = Prefix + "recipe";
        public const string KeyPortions = Prefix + "portions";
        public const string KeySize = Prefix + "size";
        public const string KeyBatch = Prefix + "batch";
        public const string KeyAged = Prefix + "aged";
        public const string KeyStars = Prefix + "stars";
        public const string KeyParams = Prefix + "params";
        public const string KeyBorn = Prefix + "born";
        /// <summary>Whole seconds spent in vintage containers.</summary>
        public const string KeyCellar = Prefix + "cellar";

        /// <summary>
        /// Counts and Adds are readonly and are filled with Array.Copy, so their lengths always
        /// match Fruit.Count and the additive layout.
        /// </summary>
        public readonly int[] Counts = new int[Fruit.Count];
        /// <summary>
        /// Additive counts, indexed as in <see cref="AdditiveCounts"/>.
        /// </summary>
        public readonly int[] Adds = AdditiveCounts.New();
        public WineRecipe Recipe;
        public int Portions;
        public int Size;
        public long Batch;
        public long Aged;
        /// <summary>
        /// Whole seconds of aging in a vintage container. Not part of the recipe and never
        /// written below <see cref="Aged"/>.
        /// </summary>
        public long Cellar;
        public int Stars;
        public WineParams Params;
        /// <summary>
        /// When fermentation finished, in game time. -1 where the mould timer is not active:
        /// such a wine neither spoils nor poisons.
        /// </summary>
        public long Born = -1;

        /// <summary>Format the item was read with, or last written with by <see cref="WriteTo(Dictionary{string,string})"/>.</summary>
        public int ReadVersion = FormatVersion;

        /// <summary>The item carried the old Spoiled recipe - <see cref="TryRead"/> reclassified it by composition.</summary>
        public bool FromLegacySpoiled;

        public bool IsSpoiled
        {
            get { return Recipe != null && Recipe.Kind == WineKind.Spoiled; }
        }

        public int Total
        {
            get { return FruitCounts.Total(Counts); }
        }

        /// <summary>The CustomData key of one fruit's count.</summary>
        public static string FruitKey(Fruit f)
        {
            return Prefix + f.DataKey;
        }

        /// <summary>The parameters to use for math - falls back to the current config if the item carries none (it always should).</summary>
        public WineParams EffectiveParams
        {
            get { return Params ?? WineParams.FromConfig(); }
        }

        // ---- creation ----

        public static WineData FromMust(MustData must, WineParams p, long born = -1)
        {
            WineData d = new WineData();
            d.Recipe = WineRecipe.Evaluate(must.Counts, must.Adds);
            d.Portions = must.Portions;
            // A new wine starts full: Size records the original portion count and only Portions
            // goes down.
            d.Size = must.Portions;
            d.Batch = must.Batch;
            d.Aged = 0;
            // The default of -1 leaves the mould timer off.
            d.Born = born;
            d.Stars = 0;
            d.Params = p;
            Array.Copy(must.Counts, d.Counts, d.Counts.Length);
            Array.Copy(must.Adds, d.Adds, d.Adds.Length);
            return d;
        }

        /// <summary>A copy, independent of the item it was read from.</summary>
        public WineData Clone()
        {
            WineData d = new WineData();
            // Recipe and Params are shared references; only the count arrays are copied.
            d.Recipe = Recipe;
            d.Portions = Portions;
            d.Size = Size;
            d.Batch = Batch;
            d.Aged = Aged;
            d.Cellar = Cellar;
            d.Born = Born;
            d.Stars = Stars;
            d.Params = Params;
            d.ReadVersion = ReadVersion;
            d.FromLegacySpoiled = FromLegacySpoiled;
            Array.Copy(Counts, d.Counts, Counts.Length);
            Array.Copy(Adds, d.Adds, Adds.Length);
            return d;
        }

        // ---- effect math ----

        /// <summary>
        /// How long the effect of drinking this wine lasts - <see cref="StatusEffect.m_ttl"/>.
        /// Zero for spoiled wine: it applies the SpoiledWine statuses, those have their own
        /// durations. A joke wine reads the joke durations.
        /// </summary>
        public int EffectSeconds
        {
            get
            {
                // Without params there is no duration table, so the effect lasts 0 seconds.
                if (IsSpoiled || Params == null) return 0;
                // Stars are clamped to index 0..3, so each duration table needs four entries.
                int s = UnityEngine.Mathf.Clamp(Stars, 0, 3);
                return Recipe.Kind == WineKind.Joke ? Params.JokeSeconds[s] : Params.GoodSeconds[s];
            }
        }

        /// <summary>The strength multiplier at this item's stars; 1 for anything but a good wine.</summary>
        public float StrengthMultiplier
        {
            get
            {
                if (IsSpoiled || Params == null || Recipe.Kind != WineKind.Good) return 1f;
                return Params.Strength[UnityEngine.Mathf.Clamp(Stars, 0, 3)];
            }
        }

        /// <summary>A vanilla percentage after the multiplier: one decimal (0.5 -> 0.5, 0.75 -> 0.8), cap 40.</summary>
        public float Percent(float basePercent)
        {
            if (basePercent <= 0f) return 0f;
            // For example, base 10 at multiplier 1.25 gives 12.5, and base 30 at multiplier 1.5
            // gives 45, which is capped to 40.
            return UnityEngine.Mathf.Min(FermentationConfig.MaxRegenPercent, UnityEngine.Mathf.Round(basePercent * StrengthMultiplier * 10f) / 10f);
        }

        // ---- reading and writing ----

        public void WriteTo(Dictionary<string, string> data)
        {
            if (Params == null) Params = WineParams.FromConfig();
            // Additives take precedence over external fruits. An item with both is written as
            // format 4, and the reader still picks up its external counts because those keys are
            // read from format 3 upward.
            int version = AdditiveCounts.Any(Adds) ? AdditiveVersion : (Fruit.HasExternal(Counts) ? ExternalVersion : FormatVersion);
            data[KeyVersion] = version.ToString(CultureInfo.InvariantCulture);
            data[KeyRecipe] = Recipe.Id;
            data[KeyPortions] = Portions.ToString(CultureInfo.InvariantCulture);
            data[KeySize] = Size.ToString(CultureInfo.InvariantCulture);
            // The batch id is written as hex and read back with NumberStyles.HexNumber. A negative
            // id prints as 16 hex digits and parses back to the same negative value.
            data[KeyBatch] = Batch.ToString("X", CultureInfo.InvariantCulture);
            FruitCounts.Write(data, Prefix, Counts);
            AdditiveCounts.Write(data, Prefix, Adds);
            data[KeyAged] = Aged.ToString(CultureInfo.InvariantCulture);
            data[KeyStars] = Stars.ToString(CultureInfo.InvariantCulture);
            data[KeyParams] = Params.Serialize();
            // Barrel time never reads below the aging time.
            data[KeyCellar] = Math.Max(Cellar, Aged).ToString(CultureInfo.InvariantCulture);
            // The key is removed when the timer is off, so a later read sees no key and gets -1. A
            // stale value left over from an earlier write would switch the mould timer back on.
            if (Born >= 0)
            {
                data[KeyBorn] = Born.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                data.Remove(KeyBorn);
            }
            // After this, ToString reports the format that was just written rather than the one
            // that was read.
            ReadVersion = version;
        }

        public void WriteTo(ItemDrop.ItemData item)
        {
            // Items that have never carried custom data get a fresh dictionary before writing.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            WriteTo(item.m_customData);
            // The variant always follows the composition, so rewriting portions also keeps the
            // colour right.
            item.m_variant = WineColor.Index(Counts);
        }

        /// <summary>
        /// Validates an item before drinking: parses the data, checks that its recipe matches
        /// the item, and syncs the variant with the composition (a pre-colour item carries
        /// variant 0 - drinking it is also the way to get it recoloured).
        /// </summary>
        public static bool TryRead(ItemDrop.ItemData item, out WineData data, out string error)
        {
            data = null;
            if (item == null)
            {
                error = "no item";
                return false;
            }

            if (!TryRead(item.m_customData, out data, out error)) return false;

            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // An item without a drop prefab skips the prefab check.
            if (prefab != null && prefab != data.Recipe.Prefab)
            {
                error = "recipe '" + data.Recipe.Id + "' does not match the item " + prefab;
                data = null;
                return false;
            }

            int colour = WineColor.Index(data.Counts);
            // Assigned only on change, so an item that is already correct is left untouched.
            if (item.m_variant != colour) item.m_variant = colour;
            return true;
        }

        /// <summary>
        /// Does this item's data carry the old Spoiled recipe in the legacy format?
        /// </summary>
        public static bool IsLegacySpoiled(Dictionary<string, string> custom)
        {
            string v;
            // Only the exact text of the legacy version number counts as format 1.
            if (custom != null && custom.TryGetValue(KeyVersion, out v) && v == LegacyVersion.ToString(CultureInfo.InvariantCulture)
                && custom.TryGetValue(KeyRecipe, out string recipe))
            {
                return recipe == WineRecipe.LegacySpoiledId;
            }
            return false;
        }

        public static bool TryRead(Dictionary<string, string> custom, out WineData data, out string error)
        {
            data = null;
            string v;
            if (custom == null || !custom.TryGetValue(KeyVersion, out v))
            {
                error = "no wine data";
                return false;
            }

            int version;
            if (!TryInt(v, out version))
            {
                error = "bad format version '" + v + "'";
                return false;
            }
            if (version != FormatVersion && version != LegacyVersion && version != ExternalVersion && version != AdditiveVersion)
            {
                // Drinking must refuse it without crashing and leave the item alone.
                error = "unsupported format version " + version + " (this mod reads " + LegacyVersion + ", " + FormatVersion + ", " + ExternalVersion + " and " + AdditiveVersion + ")";
                return false;
            }

            WineData d = new WineData();
            d.ReadVersion = version;

            // A version-1 item with the old Spoiled recipe is reclassified by its composition
            // further down; nothing is written back here.
            string recipeName;
            custom.TryGetValue(KeyRecipe, out recipeName);
            // For a legacy spoiled item the recipe stays null until the composition below decides
            // which spoiled recipe it becomes.
            bool legacySpoiled = version == LegacyVersion && recipeName == WineRecipe.LegacySpoiledId;
            if (!legacySpoiled)
            {
                d.Recipe = recipeName != null ? WineRecipe.ById(recipeName) : null;
                if (d.Recipe == null)
                {
                    error = "unknown recipe '" + recipeName + "'";
                    return false;
                }
            }

            if (version == LegacyVersion && !legacySpoiled && d.Recipe.Kind == WineKind.Spoiled)
            {
                // The spoiled recipes were added after format 1.
                error = "recipe '" + recipeName + "' did not exist in format " + version;
                return false;
            }

            string sSize;
            // Size must be 1 to 99, and portions must be 1 to size. An empty vessel never reaches
            // this point, because drinking the last portion removes the item.
            if (!custom.TryGetValue(KeySize, out sSize) || !TryInt(sSize, out d.Size) || d.Size < 1 || d.Size > 99)
            {
                error = "bad size '" + sSize + "'";
                return false;
            }

            string sPortions;
            if (!custom.TryGetValue(KeyPortions, out sPortions) || !TryInt(sPortions, out d.Portions) || d.Portions < 1 || d.Portions > d.Size)
            {
                error = "bad portions '" + sPortions + "' (size " + d.Size + ")";
                return false;
            }

            string sBatch;
            // The batch key is optional. When it is missing, Batch stays 0.
            if (custom.TryGetValue(KeyBatch, out sBatch) && !long.TryParse(sBatch, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out d.Batch))
            {
                error = "bad batch id '" + sBatch + "'";
                return false;
            }

            int[] counts;
            // External fruit keys are read only from format 3 on; older formats carry only the
            // built-in fruits.
            if (!FruitCounts.TryRead(custom, Prefix, version >= ExternalVersion, 36, out counts, out error)) return false;
            Array.Copy(counts, d.Counts, d.Counts.Length);
            // The fruit total must be a size the press could have made.
            if (!PressRules.IsBatchSize(d.Total))
            {
                error = "fruit total " + d.Total + " is not 12, 24 or 36";
                return false;
            }

            // Additive keys are read from version 4 on, and a version-4 item must carry some.
            int[] adds;
            if (!AdditiveCounts.TryRead(custom, Prefix, version >= AdditiveVersion, out adds, out error)) return false;
            Array.Copy(adds, d.Adds, d.Adds.Length);
            if (version == AdditiveVersion && !AdditiveCounts.Any(d.Adds))
            {
                error = "format " + version + " without additives";
                return false;
            }

            // The press rules for additives apply, so that no item the press could not make
            // gets into the world by hand-editing a save.
            AdditiveProblem problem = PressRules.CheckAdditives(d.Total, d.Adds);
            if (problem != AdditiveProblem.None)
            {
                error = "additives [" + AdditiveCounts.Spec(d.Adds) + "] break the rules (" + problem + ") for " + d.Total + " fruits";
                return false;
            }

            WineRecipe computed = WineRecipe.Evaluate(d.Counts, d.Adds);
            if (legacySpoiled)
            {
                if (computed.Kind != WineKind.Spoiled)
                {
                    error = "composition gives '" + computed.Id + "', not '" + recipeName + "'";
                    return false;
                }
                d.Recipe = computed;
                d.FromLegacySpoiled = true;
            }
            else if (!ReferenceEquals(computed, d.Recipe) && !Fruit.HasExternal(d.Counts))
            {
                // Wines with external fruits are accepted as they come; all others must
                // match the recipe their composition gives.
                error = "composition gives '" + computed.Id + "', not '" + d.Recipe.Id + "'";
                return false;
            }

            string sAged;
            if (!custom.TryGetValue(KeyAged, out sAged) || !long.TryParse(sAged, NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Aged) || d.Aged < 0)
            {
                error = "bad aging time '" + sAged + "'";
                return false;
            }

            string sStars;
            if (!custom.TryGetValue(KeyStars, out sStars) || !TryInt(sStars, out d.Stars) || d.Stars < 0 || d.Stars > 3)
            {
                error = "bad stars '" + sStars + "'";
                return false;
            }
            // Items written before the barrel-time key existed read their cellar time as equal to
            // the aging time.
            d.Cellar = d.Aged;
            string sCellar;
            if (custom.TryGetValue(KeyCellar, out sCellar))
            {
                if (!long.TryParse(sCellar, NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Cellar) || d.Cellar < d.Aged)
                {
                    error = "bad barrel time '" + sCellar + "' (aged " + d.Aged + ")";
                    return false;
                }
            }

            // Born: -1 keeps the wine's mould timer switched off, a number >= 0 switches it
            // on. A missing key reads as off; a key with an unparseable value is a bad item,
            // not a silently harmless one.
            string sBorn;
            if (custom.TryGetValue(KeyBorn, out sBorn))
            {
                if (!long.TryParse(sBorn, NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Born) || d.Born < 0)
                {
                    error = "bad fermentation end time '" + sBorn + "'";
                    return false;
                }
            }

            // A legacy spoiled item may lack params, which leaves Params null. EffectiveParams
            // then falls back to the config, and EffectSeconds is 0 for spoiled wine anyway.
            string sParams;
            custom.TryGetValue(KeyParams, out sParams);
            if (legacySpoiled)
            {
                // An old spoiled wine never aged; one that claims otherwise is refused.
                if (d.Stars != 0 || d.Aged != 0)
                {
                    error = "old spoiled wine with aging data";
                    return false;
                }
                WineParams recorded;
                if (!string.IsNullOrEmpty(sParams) && WineParams.TryParse(sParams, out recorded))
                {
                    d.Params = recorded;
                }
            }
            else
            {
                if (!WineParams.TryParse(sParams, out d.Params))
                {
                    error = "bad batch parameters '" + sParams + "'";
                    return false;
                }
                // The item's own thresholds bound the aging time and the stars.
                if (d.Aged > d.Params.T3)
                {
                    error = "aging time " + d.Aged + " exceeds the last threshold " + d.Params.T3;
                    return false;
                }
                // Stars are never trusted on their own; they must equal the level the item's own
                // params give for its aging time.
                if (d.Stars != d.Params.Level(d.Aged))
                {
                    error = "stars " + d.Stars + " do not match aging time " + d.Aged;
                    return false;
                }
            }

            data = d;
            error = null;
            return true;
        }

        private static bool TryInt(string s, out int value)
        {
            // Invariant culture keeps saved numbers readable regardless of the player's locale.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>The fruit counts, plus the additives if any, as text for logs and messages.</summary>
        public string CountsText()
        {
            return FruitCounts.Spec(Counts) + (AdditiveCounts.Any(Adds) ? " + " + AdditiveCounts.Spec(Adds) : "");
        }

        public override string ToString()
        {
            return string.Format("{0} {1}/{2} stars={3} aged={4}s batch={5:X} [{6}]{7}",
                Recipe?.Id, Portions, Size, Stars, Aged, Batch, CountsText(),
                ReadVersion != FormatVersion ? " (format " + ReadVersion + ")" : "");
        }
    }
}
