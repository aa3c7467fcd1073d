/*
 * Checks plugin start-up. Exactly one plugin instance loads and its load line is logged, a grape
 * config value is bound, and grape names translate to English and to Russian. A second
 * vanilla-prefabs event registers nothing again, and the synced-config Changed event fires on a
 * single set and again on a file reload.
 */
using System.Linq;
using Jotunn.Managers;
using Winemaking.Core;
using Xunit;

namespace Winemaking.Tests
{
    public class StartTests
    {
        [Fact]
        public void ThePluginLoadsBindsItsConfigTranslatesAndRegistersOnce()
        {
            World.Boot();
            // Other tests may have booted already, yet there must still be a single plugin
            // instance.
            Assert.Single(Host.Plugins.OfType<WinemakingPlugin>());
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Vines and Wine 0.6.0 loaded: ") && l.Contains("GrapeItemsFeature"));
            Assert.Equal(22f, Config.Entry<float>("Grape.light", "FoodStamina").Value);

            Assert.Equal("Pale grapes", Localization.instance.Localize(GrapeVariety.Light.GrapeToken));
            try
            {
                // The language change is inside try so English is restored for other tests even if
                // the check fails.
                Localization.instance.SetLanguage("Russian");
                Assert.Equal("Светлый виноград", Localization.instance.Localize(GrapeVariety.Light.GrapeToken));
            }
            finally { Localization.instance.SetLanguage("English"); }

            // A second raise of the event does not register the prefabs again.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // Only one registration line may exist after the event is raised again.
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("registered 3 grape varieties"));

            int changed = 0;
            void Count() => changed++;
            SyncedConfig.Changed += Count;
            try
            {
                // Inside the using block one set has raised Changed exactly once. After the block
                // and a file reload, the count must reach at least 3.
                using (Config.Set("Grape.light", "FoodRegen", 3f)) Assert.Equal(1, changed);
                Config.File.Reload();
                Assert.True(changed >= 3);
            }
            finally { SyncedConfig.Changed -= Count; }
        }
    }
}
