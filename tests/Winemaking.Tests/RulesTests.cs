/*
 * Checks the core wine rules. It covers fruits added through the public API and where they land
 * once the fruit list freezes, and how a fruit mix resolves to its recipe or to a spoiled kind. It
 * also covers the round trip of must and wine data through an item's custom data, and the
 * stability of aroma notes for a given batch. Every rule reads fruit counts as an array indexed by
 * each fruit's Index, which the Counts helper builds from id and count pairs.
 */
using System.Collections.Generic;
using System.Linq;
using Winemaking.Api;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;
using Xunit;

namespace Winemaking.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so the boot runs before each one, and the
        /// checks below find the fruit list already frozen.
        /// </summary>
        public RulesTests() => World.Boot();

        /// <summary>
        /// Starts from a zero-filled array of length Fruit.Count and sets each named fruit's slot.
        /// A fruit named twice keeps its last count. An id that ById does not know gives null, so
        /// reading Index throws.
        /// </summary>
        private static int[] Counts(params (string id, int n)[] parts)
        {
            var c = new int[Fruit.Count];
            foreach (var (id, n) in parts) c[Fruit.ById(id).Index] = n;
            return c;
        }

        [Fact]
        public void ExternalFruitsAreCheckedAndSettleByIdAtFreeze()
        {
            Assert.True(ApiClientPlugin.Results["pear"]);
            Assert.True(ApiClientPlugin.Results["apple"]);
            Assert.False(ApiClientPlugin.Results["bad id"]);
            Assert.False(ApiClientPlugin.Results["taken prefab"]);
            Assert.False(ApiClientPlugin.Results["unknown note"]);
            Assert.True(Fruit.Frozen);
            // The two added fruits sit right after the legacy fruits: apple at LegacyCount and
            // pear at the next slot.
            Assert.Equal(Fruit.LegacyCount, Fruit.ById("tests.apple").Index);
            Assert.Equal(Fruit.LegacyCount + 1, Fruit.ById("tests.pear").Index);
            Assert.Same(Fruit.ById("tests.apple"), Fruit.ByPrefab("TestApple"));
            // Once the list is frozen, a late registration returns false and leaves nothing behind
            // in the id lookup.
            Assert.False(WinemakingApi.RegisterIngredient("tests.late", "TestLate", UnityEngine.Color.red, UnityEngine.Color.red));
            Assert.Null(Fruit.ById("tests.late"));
        }

        [Fact]
        public void MixesEvaluateToTheirRecipeOrASpoiledKind()
        {
            Assert.Equal("meadow", WineRecipe.Evaluate(Counts(("light", 12))).Id);
            // 18 light to 6 raspberry is a 3:1 mix and makes the recipe, while 16 to 8 (2:1) below
            // uses the same fruits and spoils.
            Assert.Equal("berrymeadow", WineRecipe.Evaluate(Counts(("light", 18), ("raspberry", 6))).Id);
            // The right fruits in the wrong proportion spoil.
            Assert.Equal("spoiled_queasy", WineRecipe.Evaluate(Counts(("light", 16), ("raspberry", 8))).Id);
            Assert.Equal("spoiled_rot", WineRecipe.Evaluate(Counts(("vineberry", 12), ("blueberry", 12))).Id);
            // An added recipe with an added fruit.
            Assert.True(ApiClientPlugin.Results["cider"]);
            Assert.False(ApiClientPlugin.Results["no name"]);
            // The added recipe resolves from 12 added apples and 12 light fruits, so an added
            // fruit counts in a mix like a built-in one.
            Assert.Equal("tests.cider", WineRecipe.Evaluate(Counts(("tests.apple", 12), ("light", 12))).Id);
            // An array one slot longer than Fruit.Count is no valid mix and evaluates to null
            // rather than throwing.
            Assert.Null(WineRecipe.Evaluate(new int[Fruit.Count + 1]));
        }

        [Fact]
        public void MustAndWineDataRoundTripThroughItemData()
        {
            var must = new MustData { Portions = 6, Batch = 0x1234 };
            Counts(("light", 18), ("tests.apple", 6)).CopyTo(must.Counts, 0);
            var item = new ItemDrop.ItemData();
            // WriteTo fills the item's custom data dictionary, and TryRead reads it back and gives
            // the reason for a failure through error, which the assertion prints.
            must.WriteTo(item.m_customData);
            Assert.True(MustData.TryRead(item, out MustData back, out string error), error);
            Assert.Equal(must.Counts, back.Counts);
            Assert.Equal(6, back.Portions);
            Assert.Equal(0x1234, back.Batch);

            // The parameter string must parse before FromMust can turn the must into wine with it.
            Assert.True(WineParams.TryParse("t1=10;t2=20;t3=30;g0=60;j0=60;s0=1;g1=60;j1=60;s1=1;g2=60;j2=60;s2=1;g3=60;j3=60;s3=1", out WineParams p));
            WineData wine = WineData.FromMust(back, p, born: 100);
            wine.WriteTo(item);
            Assert.True(WineData.TryRead(item, out WineData read, out error), error);
            Assert.Equal(wine.Recipe.Id, read.Recipe.Id);
            Assert.Equal(wine.Counts, read.Counts);
            Assert.Equal(6, read.Portions);

            // A must whose total is no batch size is refused.
            item.m_customData["winemaking.must.light"] = "17";
            Assert.False(MustData.TryRead(item, out _, out error));
        }

        [Fact]
        public void AromaNotesAreStableForAMixAndBatchAndVaryWithTheBatch()
        {
            int[] counts = Counts(("light", 18), ("raspberry", 6));
            string[] first = WineAroma.Notes(counts, null, 42);
            // The same counts and batch must give the same notes on every call.
            Assert.Equal(first, WineAroma.Notes(counts, null, 42));
            Assert.All(first, n => Assert.Contains(n, WineAroma.Pool));
            // Across batches 0 to 19, more than one distinct note list must appear, so the batch
            // takes part in the choice.
            var byBatch = Enumerable.Range(0, 20).Select(b => string.Join(",", WineAroma.Notes(counts, null, b))).Distinct();
            Assert.True(byBatch.Count() > 1);
            // Text returns a localization token string, not resolved words.
            Assert.StartsWith("$winemaking_wine_note_", WineAroma.Text(first));
        }
    }
}
