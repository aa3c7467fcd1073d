/*
 * Defines the wine recipes and decides which recipe a batch of fruit and additive counts makes.
 * Built-in good, joke and special recipes live in a fixed table. Other mods queue their recipes
 * through Register, and Freeze checks that queue and publishes the final All array; once Freeze
 * has run, Register refuses. Evaluate looks through All for a recipe with the same fruit set and
 * additive set, then checks proportions by cross-multiplying. A batch with no match, or with the
 * right set in the wrong proportion, falls to Classify, which picks one of the spoiled kinds built
 * from SpoiledWine.Ids. Share dictionaries keyed by ID are turned lazily into arrays indexed by
 * Fruit and Additive indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Winemaking.Features.Press;
using Winemaking.Features.Spoilage;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// One recipe: its fruit shares, optional additive doses, kind, joke or trait, and regeneration
    /// bonuses. Instances come only from the private factory helpers below and from Register.
    /// </summary>
    internal sealed class WineRecipe
    {
        /// <summary>
        /// Key for ById; built-in recipes also use it directly as their localization token suffix.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// Item prefab: specials share SpecialPrefab, spoiled kinds share SpoiledPrefab, and
        /// external recipes use ExtraPrefab.
        /// </summary>
        public readonly string Prefab;
        public readonly WineKind Kind;
        public readonly JokeEffect Joke;
        /// <summary>
        /// Regeneration bonuses in percent; for external recipes, Register keeps each between 0 and
        /// FermentationConfig.MaxRegenPercent.
        /// </summary>
        public readonly float StaminaRegen;
        public readonly float HealthRegen;
        public readonly float EitrRegen;
        /// <summary>
        /// True only for recipes built by Register; it switches TokenId to the prefixed form.
        /// </summary>
        public readonly bool External;
        public readonly WineTrait Trait;
        /// <summary>
        /// Fruit shares keyed by fruit ID; R stores only positive shares, and Register rejects
        /// shares below 1.
        /// </summary>
        private readonly Dictionary<string, int> _ratio;
        /// <summary>
        /// Additive doses keyed by additive ID; the constructor ensures this is never null.
        /// </summary>
        private readonly Dictionary<string, int> _adds;
        /// <summary>
        /// Array forms of _ratio and _adds, filled on first read of Ratio and AddRatio.
        /// </summary>
        private int[] _compiled;
        private int[] _compiledAdds;

        /// <summary>
        /// Set by Freeze; after that, Register fails and Freeze returns at once.
        /// </summary>
        private static bool _frozen;

        public const string SpoiledPrefab = "Winemaking_WineSpoiled";
        public const string SpecialPrefab = "Winemaking_WineSpecial";
        public const string ExtraPrefab = "Winemaking_WineExtra";
        // The ID of the former single spoiled wine; old items may still carry it.
        public const string LegacySpoiledId = "spoiled";

        /// <summary>
        /// The ratio dictionary is stored as given, not copied; Register passes in a fresh copy of
        /// the caller's dictionary.
        /// </summary>
        private WineRecipe(string id, string prefab, WineKind kind, JokeEffect joke,
            Dictionary<string, int> ratio, float stamina, float health, float eitr,
            bool external = false, Dictionary<string, int> adds = null,
            WineTrait trait = WineTrait.None)
        {
            Id = id;
            Prefab = prefab;
            Kind = kind;
            Joke = joke;
            _ratio = ratio;
            // A null adds becomes an empty dictionary, so HasAdditives and AddRatio need no null
            // checks.
            _adds = adds ?? new Dictionary<string, int>();
            StaminaRegen = stamina;
            HealthRegen = health;
            EitrRegen = eitr;
            External = external;
            Trait = trait;
        }

        // Read-only: clone before you touch it.
        public int[] Ratio
        {
            get
            {
                // The array is rebuilt whenever Fruit.Count differs from the cached length, so a
                // cached array never has the wrong size. Fruit IDs that Fruit.ById does not know
                // are left at zero.
                if (_compiled == null || _compiled.Length != Fruit.Count)
                {
                    var v = new int[Fruit.Count];
                    foreach (var kv in _ratio)
                    {
                        var f = Fruit.ById(kv.Key);
                        if (f != null) v[f.Index] = kv.Value;
                    }
                    _compiled = v;
                }
                return _compiled;
            }
        }

        public IReadOnlyDictionary<string, int> RatioById => _ratio;

        public int[] AddRatio
        {
            get
            {
                // Built on first read and kept from then on; additive IDs that Additive.ById does
                // not know stay at zero.
                if (_compiledAdds == null)
                {
                    var v = new int[Additive.Count];
                    foreach (var kv in _adds)
                    {
                        var a = Additive.ById(kv.Key);
                        if (a != null) v[a.Index] = kv.Value;
                    }
                    _compiledAdds = v;
                }
                return _compiledAdds;
            }
        }

        public IReadOnlyDictionary<string, int> AddsById => _adds;

        public bool HasAdditives => _adds.Count > 0;

        // Built-ins keep their own IDs; external IDs are prefixed and lose their dots.
        public string TokenId => External ? ExternalTokenId(Id) : Id;

        /// <summary>
        /// Example: 'mymod.cider' gives 'x_mymod_cider'. Two IDs that differ only by a dot versus
        /// an underscore give the same token, which Register checks for.
        /// </summary>
        public static string ExternalTokenId(string id) => "x_" + id.Replace('.', '_');

        /// <summary>
        /// Localization keys; the built-in meadow wine, for example, uses
        /// $winemaking_wine_name_meadow.
        /// </summary>
        public string NameToken => "$winemaking_wine_name_" + TokenId;
        public string DescToken => "$winemaking_wine_desc_" + TokenId;
        public string EffectToken => "$winemaking_wine_effect_" + TokenId;

        public bool HasBonus => StaminaRegen > 0 || HealthRegen > 0 || EitrRegen > 0;

        public override string ToString() => Id;

        /// <summary>
        /// Builds a share dictionary from the seven legacy fruits, in parameter order, mapped
        /// through Fruit.Legacy. Zero shares are left out, so R() is empty and R(light:3,
        /// raspberry:1) holds two entries.
        /// </summary>
        private static Dictionary<string, int> R(int light = 0, int dark = 0, int sun = 0,
            int vineberry = 0, int raspberry = 0, int blueberry = 0, int cloudberry = 0)
        {
            var d = new Dictionary<string, int>();
            int[] shares = { light, dark, sun, vineberry, raspberry, blueberry, cloudberry };
            for (int i = 0; i < shares.Length; i++)
                if (shares[i] > 0) d[Fruit.Legacy[i].Id] = shares[i];
            return d;
        }

        private static WineRecipe Good(string id, string prefab, Dictionary<string, int> ratio,
            float stamina = 0, float health = 0, float eitr = 0)
            => new WineRecipe(id, prefab, WineKind.Good, JokeEffect.None, ratio,
                stamina, health, eitr);

        private static WineRecipe Funny(string id, string prefab, JokeEffect joke,
            Dictionary<string, int> ratio)
            => new WineRecipe(id, prefab, WineKind.Joke, joke, ratio, 0, 0, 0);

        /// <summary>
        /// Spoiled kinds have no fruit shares and no bonuses. They sit outside All, so Evaluate
        /// reaches them only through Classify.
        /// </summary>
        private static WineRecipe Bad(string id)
            => new WineRecipe(id, SpoiledPrefab, WineKind.Spoiled, JokeEffect.None,
                R(), 0, 0, 0);

        /// <summary>
        /// Each listed additive gets a dose share of 1, so the doses must be equal; ToDictionary
        /// throws if a name is listed twice.
        /// </summary>
        private static WineRecipe Special(string id, WineTrait trait,
            Dictionary<string, int> ratio, params string[] adds)
            => new WineRecipe(id, SpecialPrefab, WineKind.Special, JokeEffect.None, ratio,
                0, 0, 0, false, adds.ToDictionary(a => a, a => 1), trait);

        /// <summary>
        /// Everything ById can find: the current All followed by the spoiled kinds.
        /// </summary>
        public static IEnumerable<WineRecipe> AllWithSpoiled
            => All.Concat(SpoiledKinds);

        public static IEnumerable<WineRecipe> Specials
            => BuiltIn.Where(r => r.Kind == WineKind.Special);

        /// <summary>
        /// Lists each prefab once; the shared special prefab appears a single time, followed by the
        /// spoiled and extra prefabs, which no built-in recipe uses.
        /// </summary>
        public static IEnumerable<string> Prefabs
            => BuiltIn.Select(r => r.Prefab).Distinct()
                      .Concat(new[] { SpoiledPrefab, ExtraPrefab });

        // ---- external recipes ----

        // Called from a mod's Awake(), before the game loads prefabs.
        internal static bool Register(string id, IDictionary<string, int> ratio,
            float stamina, float health, float eitr, out string error)
        {
            if (_frozen)
            {
                error = "too late: recipes are registered in your plugin's Awake, before the game loads prefabs";
                return false;
            }
            // The pattern needs at least two dot-separated parts made of lowercase letters, digits
            // and '_'. So 'cider' fails and 'mymod.cider' passes.
            if (id == null || !ExternalId.IsMatch(id))
            {
                error = "bad id '" + id + "': use lowercase letters, digits and '_' with your mod's namespace, e.g. 'mymod.cider'";
                return false;
            }
            string token = ExternalTokenId(id);
            // Checks the ID against published and spoiled recipes, and checks both ID and token
            // against the queue, because different IDs can map to one token.
            if (ById(id) != null || Pending.Any(r => r.Id == id || r.TokenId == token))
            {
                error = "recipe id '" + id + "' is already registered";
                return false;
            }
            // Keys are fruit IDs here; unknown IDs are not caught until Freeze.
            if (ratio == null || ratio.Count == 0
                || ratio.Any(kv => kv.Key == null || kv.Value < 1))
            {
                error = "the ratio needs at least one ingredient, every share ≥ 1";
                return false;
            }
            float[] bonuses = { stamina, health, eitr };
            // NaN is refused explicitly because every comparison with NaN is false, so it would
            // pass the range test.
            if (bonuses.Any(x => float.IsNaN(x) || x < 0f || x > FermentationConfig.MaxRegenPercent)
                || bonuses.All(x => x <= 0f))
            {
                error = "regeneration bonuses must be 0..40% and at least one above 0";
                return false;
            }
            // The ratio is copied, so later changes to the caller's dictionary do not reach the
            // recipe.
            Pending.Add(new WineRecipe(id, ExtraPrefab, WineKind.Good, JokeEffect.None,
                new Dictionary<string, int>(ratio), stamina, health, eitr, true));
            error = null;
            return true;
        }

        // Each wine/ID/ratio is checked on its own: one bad recipe is skipped,
        // it does not void the rest.
        internal static void Freeze()
        {
            if (_frozen) return;
            _frozen = true;

            var all = new List<WineRecipe>(BuiltIn);
            // Ordinal ID order makes the result the same whatever order mods registered in. This
            // matters because the same-set check below lets the first of two clashing recipes win.
            foreach (var r in Pending.OrderBy(r => r.Id, StringComparer.Ordinal))
            {
                string reason = null;
                var missing = r._ratio.Keys.FirstOrDefault(id => Fruit.ById(id) == null);
                int sum = r._ratio.Values.Sum();
                if (missing != null)
                    reason = "unknown ingredient '" + missing + "'";
                else if (r._ratio.Keys.All(id => Fruit.ById(id).BuiltIn))
                    reason = "it has no ingredient from another mod (mixes of built-in fruits are fixed)";
                else if (24 % sum != 0 && 36 % sum != 0)
                    reason = $"the shares add up to {sum}, which fits neither 24 nor 36 fruits";
                else
                {
                    // Compares fruit sets only, against built-ins and externals accepted so far.
                    // Recipes with additives are skipped because their additive set already tells
                    // them apart.
                    var same = all.FirstOrDefault(o => !o.HasAdditives
                        && o._ratio.Count == r._ratio.Count
                        && o._ratio.Keys.All(r._ratio.ContainsKey));
                    if (same != null)
                        reason = "recipe '" + same.Id + "' already uses the same set of ingredients";
                }
                if (reason != null)
                    WinemakingPlugin.Log.LogWarning($"wine recipe '{r.Id}' is not added: {reason}");
                else
                    all.Add(r);
            }
            // The queue is emptied whether or not its recipes were accepted, and All is replaced
            // in one assignment after the loop.
            Pending.Clear();
            All = all.ToArray();
            if (All.Length > BuiltIn.Length)
                WinemakingPlugin.Log.LogInfo("wine recipes of other mods: "
                    + string.Join(", ", All.Skip(BuiltIn.Length).Select(r => r.Id)));
        }

        /// <summary>
        /// Linear search through All and the spoiled kinds; an unknown ID gives null.
        /// </summary>
        public static WineRecipe ById(string id)
        {
            foreach (var r in AllWithSpoiled)
                if (r.Id == id) return r;
            return null;
        }

        public static WineRecipe Evaluate(int[] counts) => Evaluate(counts, null);

        // A recipe matches when the same fruits are used in the same proportion,
        // and, for a recipe with additives, the doses are in proportion too.
        // Invalid input gives null; valid input without a match gives one of
        // the spoiled wines.
        public static WineRecipe Evaluate(int[] counts, int[] adds)
        {
            // A null adds means no additives. A non-null array needs one entry per additive, none
            // negative.
            if (!IsValidCounts(counts)
                || adds != null && (adds.Length != Additive.Count || adds.Any(n => n < 0)))
                return null;
            int total = counts.Sum();

            foreach (var w in All)
            {
                // SameSet and SameAddSet compare which entries are non-zero, not the amounts. The
                // loop stops at the first recipe whose sets match: a matching set in the wrong
                // proportion spoils the batch instead of trying later recipes.
                if (!SameSet(w.Ratio, counts) || !SameAddSet(w.AddRatio, adds)) continue;
                var r = w.Ratio;
                int rSum = r.Sum();
                bool proportional = true;
                // Cross-multiplying tests counts[i]/total == r[i]/rSum without division. For
                // triple (2:1:1, rSum 4) with 12 light, 6 dark and 6 sun: total is 24, 12*4 = 2*24
                // and 6*4 = 1*24, so it matches. The long casts keep the products from overflowing
                // int.
                for (int i = 0; i < counts.Length; i++)
                    if ((long)counts[i] * rSum != (long)r[i] * total) { proportional = false; break; }

                // The additive doses must come to one per six fruits, in the
                // recipe's proportion.
                if (proportional && w.HasAdditives)
                {
                    var c = w.AddRatio;
                    int cSum = c.Sum();
                    for (int i = 0; i < c.Length; i++)
                        if ((long)adds[i] * cSum * PressRules.FruitsPerAdditive != (long)c[i] * total)
                        {
                            proportional = false;
                            break;
                        }
                }
                if (!proportional) return Classify(counts);
                return w;
            }
            return Classify(counts);
        }

        // The first matching rule names the spoiled wine; whatever is left is sluggish.
        public static WineRecipe Classify(int[] counts)
        {
            // Reads the first seven counts as the legacy fruits, in R's parameter order; later
            // entries do not affect the choice.
            int lg = counts[0], dk = counts[1], sun = counts[2];
            int vb = counts[3], rb = counts[4], bb = counts[5], cb = counts[6];

            string id;
            // Rule order matters: vineberry with any berry is Rot before the berry rules are
            // tried. Example: 10 light and 2 raspberry skip Rot, Bitter and Heavy, fail Misty (no
            // blueberry) and land on Queasy.
            if (vb > 0 && rb + bb + cb > 0)
                id = SpoiledWine.Rot;
            else if (rb > 0 && bb > 0)
                id = SpoiledWine.Bitter;
            else if (cb > 0 && rb + bb > 0)
                id = SpoiledWine.Heavy;
            else if (bb > 0 && rb == 0 && cb == 0)
                id = SpoiledWine.Misty;
            else if (rb > 0 && bb == 0 && cb == 0)
                id = SpoiledWine.Queasy;
            else if (cb > 0 && rb == 0 && bb == 0)
                id = SpoiledWine.Clumsy;
            else if (vb > 0 && lg + dk + sun > 0 && rb + bb + cb == 0)
                id = SpoiledWine.BlindStagger;
            else
                id = SpoiledWine.Sluggish;

            return ById(id);
        }

        public static bool IsValidCounts(int[] counts)
        {
            // Needs one count per known fruit, none negative, and a positive total, so an all-zero
            // batch is invalid.
            if (counts == null || counts.Length != Fruit.Count) return false;
            int n = 0;
            foreach (var c in counts)
            {
                if (c < 0) return false;
                n += c;
            }
            return n > 0;
        }

        private static bool SameAddSet(int[] ratio, int[] adds)
        {
            // True when the recipe uses exactly the additives given; with adds null, only a recipe
            // without additive shares passes.
            for (int i = 0; i < ratio.Length; i++)
                if (ratio[i] > 0 != (adds != null && adds[i] > 0)) return false;
            return true;
        }

        private static bool SameSet(int[] ratio, int[] counts)
        {
            for (int i = 0; i < ratio.Length; i++)
                if (ratio[i] > 0 != counts[i] > 0) return false;
            return true;
        }

        /// <summary>
        /// No two entries share both a fruit set and an additive set, so Evaluate's set checks tell
        /// them apart.
        /// </summary>
        private static readonly WineRecipe[] BuiltIn = new WineRecipe[]
        {
            Good("meadow", "Winemaking_WineMeadow", R(light:1),
                stamina:8),
            Good("forest", "Winemaking_WineForest", R(dark:1),
                health:8),
            Good("sunny", "Winemaking_WineSunny", R(sun:1),
                stamina:12),
            Good("ash", "Winemaking_WineAsh", R(vineberry:1),
                eitr:10),

            Good("twilight", "Winemaking_WineTwilight", R(light:1, dark:1),
                stamina:6, health:4),
            Good("berrymeadow", "Winemaking_WineBerryMeadow", R(light:3, raspberry:1),
                stamina:10),
            Good("blueforest", "Winemaking_WineBlueForest", R(dark:3, blueberry:1),
                health:10),
            Good("golden", "Winemaking_WineGolden", R(sun:3, cloudberry:1),
                stamina:14),
            Good("ashblend", "Winemaking_WineAshBlend", R(dark:1, vineberry:1),
                health:5, eitr:6),
            Good("triple", "Winemaking_WineTriple", R(light:2, dark:1, sun:1),
                stamina:8, health:5),

            Funny("fart", "Winemaking_WineFart", JokeEffect.Fart,
                R(dark:2, raspberry:1, blueberry:1)),
            Funny("firefly", "Winemaking_WineFirefly", JokeEffect.Firefly,
                R(light:2, sun:1, cloudberry:1)),
            Funny("skald", "Winemaking_WineSkald", JokeEffect.Skald,
                R(light:1, dark:1, sun:1, vineberry:1)),

            Special("tyrkir", WineTrait.Tyrkir, R(light: 1), "dandelion"),
            Special("dryspell", WineTrait.DrySpell, R(dark: 1), "resin", "feathers"),
            Special("skinfaxi", WineTrait.Skinfaxi, R(sun: 1), "barley"),
            Special("volva", WineTrait.Volva, R(vineberry: 1), "magecap"),
            Special("hearth", WineTrait.Hearth, R(light: 1, dark: 1), "thistle", "honey"),
            Special("muninn", WineTrait.Muninn, R(light: 3, raspberry: 1), "feathers"),
            Special("rooted", WineTrait.Rooted, R(dark: 3, blueberry: 1), "root"),
            Special("freyja", WineTrait.Freyja, R(sun: 3, cloudberry: 1), "dragontear", "coins"),
            Special("bloodash", WineTrait.BloodAsh, R(dark: 1, vineberry: 1), "bloodbag"),
            Special("odin", WineTrait.Odin, R(light: 2, dark: 1, sun: 1), "greydwarfeye", "wolffang"),
            Special("loki", WineTrait.Loki,
                R(light: 1, dark: 1, sun: 1, raspberry: 1, blueberry: 1, cloudberry: 1), "serpentscale"),
        };

        /// <summary>
        /// Static initializers run in text order, so this starts as the already built BuiltIn
        /// array; Freeze later swaps in the list with the accepted external recipes.
        /// </summary>
        public static WineRecipe[] All { get; private set; } = BuiltIn;

        /// <summary>
        /// External recipes waiting for Freeze.
        /// </summary>
        private static readonly List<WineRecipe> Pending = new List<WineRecipe>();

        /// <summary>
        /// One spoiled recipe per ID in SpoiledWine.Ids, kept outside All so Evaluate never matches
        /// them by ratio.
        /// </summary>
        public static readonly WineRecipe[] SpoiledKinds
            = Spoilage.SpoiledWine.Ids.Select(Bad).ToArray();

        internal static readonly Regex ExternalId
            = new Regex(@"^[a-z0-9_]+(\.[a-z0-9_]+)+$");
    }
}
