/*
 * Binds the Tailwind ini entries and turns them into one validated TailwindParams, which the rest
 * of the feature reads through Params. Bind creates every entry, then calls Refresh once, and
 * again on each SyncedConfig.Changed. Each Refresh replaces Params with a new object built from
 * the current values instead of editing it in place. SailPuffs sits in a separate client section
 * and is read directly through PuffsWanted, not through Params. Until Bind has run, Refresh does
 * nothing and Params keeps the defaults of a fresh TailwindParams.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;
using Winemaking.Core;

namespace Winemaking.Features.TailwindSail
{
    /// Its own section, switch and percentages, with no effect on any other wine.
    /// The constant boost and all gusts of all drinkers aboard count together under one limit.
    internal static class TailwindSailConfig
    {
        private const string Section = "Tailwind";
        private const string ClientSection = "WineClient";

        public static ConfigEntry<bool> SailEnabled;
        public static ConfigEntry<float> SailBoostYoung;
        public static ConfigEntry<float> SailBoostStar1;
        public static ConfigEntry<float> SailBoostStar2;
        public static ConfigEntry<float> SailBoostStar3;
        public static ConfigEntry<float> GustBoost;
        public static ConfigEntry<float> GustBoostSpecial;
        public static ConfigEntry<float> GustSeconds;
        public static ConfigEntry<float> MaxBoost;
        public static ConfigEntry<float> HeadwindVsOarsYoung;
        public static ConfigEntry<float> HeadwindVsOarsStar1;
        public static ConfigEntry<float> HeadwindVsOarsStar2;
        public static ConfigEntry<float> HeadwindVsOarsStar3;
        public static ConfigEntry<bool> SailPuffs;

        /// <summary>
        /// True while SailPuffs is unbound, so the sail puffs stay on if this is read before Bind.
        /// </summary>
        public static bool PuffsWanted => SailPuffs == null || SailPuffs.Value;

        public static void Bind(ConfigFile config)
        {
            // Shared 0..100 range for every percentage entry except the headwind ones, which use
            // 100..300 from TailwindParams.
            AcceptableValueRange<float> percent = new AcceptableValueRange<float>(0f, 100f);
            // Both the English and the Russian text go to Texts.Cfg for the entry's description.
            SailEnabled = config.BindConfig(Section, "SailEnabled", true, Texts.Cfg(
                "Tailwind wine speeds up the ship its drinker is aboard (sounds and puffs of gas stay either way).",
                "«Попутный ветер» ускоряет корабль, на котором плывёт выпивший (звуки и клубки газа — в любом случае)."));
            // One boost entry per level; the defaults 4, 6, 8 and 10 match those in
            // TailwindParams.
            SailBoostYoung = Boost(config, "SailBoostYoung", 4f, "young", "молодое", percent);
            SailBoostStar1 = Boost(config, "SailBoostStar1", 6f, "★", "★", percent);
            SailBoostStar2 = Boost(config, "SailBoostStar2", 8f, "★★", "★★", percent);
            SailBoostStar3 = Boost(config, "SailBoostStar3", 10f, "★★★", "★★★", percent);
            GustBoost = config.BindConfig(Section, "GustBoost", 10f, Texts.Cfg(
                "Gust on each ordinary Tailwind sound: extra ship speed for a moment, %.",
                "Порыв на каждом обычном звуке «Попутного ветра»: прибавка к скорости корабля ненадолго, %."),
                true, null, percent);
            GustBoostSpecial = config.BindConfig(Section, "GustBoostSpecial", 20f, Texts.Cfg(
                "Gust on a special sound (only from ★★), %.", "Порыв на особом звуке (только со ★★), %."),
                true, null, percent);
            // The upper bound is TailwindParams.MaxGustSeconds, so the ini range and Validated
            // agree on 30 seconds; zero turns gusts off.
            GustSeconds = config.BindConfig(Section, "GustSeconds", 2f, Texts.Cfg(
                "Gust duration, seconds (0 — no gusts).", "Длительность порыва, секунды (0 — без порывов)."),
                true, null, new AcceptableValueRange<float>(0f, TailwindParams.MaxGustSeconds));
            MaxBoost = config.BindConfig(Section, "MaxBoost", 30f, Texts.Cfg(
                "Limit of the speed boost together with all gusts of all drinkers aboard, % (at most 100).",
                "Предел прибавки к скорости вместе со всеми порывами всех выпивших на борту, % (не больше 100)."),
                true, null, percent);
            AcceptableValueRange<float> oars = new AcceptableValueRange<float>(TailwindParams.MinHeadwindVsOars, TailwindParams.MaxHeadwindVsOars);
            HeadwindVsOarsYoung = Headwind(config, "HeadwindVsOarsYoung", 105f, "young", "молодое", oars);
            HeadwindVsOarsStar1 = Headwind(config, "HeadwindVsOarsStar1", 109f, "★", "★", oars);
            HeadwindVsOarsStar2 = Headwind(config, "HeadwindVsOarsStar2", 113f, "★★", "★★", oars);
            HeadwindVsOarsStar3 = Headwind(config, "HeadwindVsOarsStar3", 115f, "★★★", "★★★", oars);
            // Bound in the client section with false, where the Tailwind entries pass true, null
            // and a range.
            SailPuffs = config.BindConfig(ClientSection, "SailPuffs", true, Texts.Cfg(
                "The sail fills out on each puff of a Tailwind drinker aboard, for this player. Look only: the ship's speed is the same either way; other players are not affected.",
                "Парус вздувается на каждом клубке выпившего «Попутный ветер» на борту — у этого игрока. Только вид: скорость корабля та же в любом случае; другие игроки не затрагиваются."),
                false);
            // Called right away so that Params holds the loaded values before any change event
            // fires.
            Refresh();
            SyncedConfig.Changed += Refresh;
        }

        private static ConfigEntry<float> Boost(ConfigFile config, string key, float value, string en, string ru, AcceptableValueBase range)
        {
            return config.BindConfig(Section, key, value, Texts.Cfg(
                "Constant boost to ship speed under sail while a drinker of Tailwind (" + en + ") is aboard, %. The strongest wine aboard counts.",
                "Постоянная прибавка к скорости корабля под парусом, пока на борту выпивший «Попутный ветер» (" + ru + "), %. Считается самое сильное вино на борту."),
                true, null, range);
        }

        /// <summary>
        /// Same pattern as Boost but with the headwind description; the caller passes the 100..300
        /// oars range.
        /// </summary>
        private static ConfigEntry<float> Headwind(ConfigFile config, string key, float value, string en, string ru, AcceptableValueBase range)
        {
            return config.BindConfig(Section, key, value, Texts.Cfg(
                "Own wind of Tailwind (" + en + "): ship speed under full sail against the wind, % of the same ship's speed on oars (100..300; the constant boost is added on top, half sail pulls half as hard). Works only when the real wind pulls worse.",
                "Свой ветер «Попутного ветра» (" + ru + "): скорость корабля под полным парусом против ветра, % от скорости того же корабля на вёслах (100..300; постоянная прибавка — сверху, половинный парус тянет вдвое слабее). Действует, только когда настоящий ветер тянет хуже."),
                true, null, range);
        }

        public static void Refresh()
        {
            // All entries are bound together in Bind, so a null SailEnabled means Bind has not run
            // and the default Params is kept.
            if (SailEnabled == null)
            {
                return;
            }
            TailwindParams configured = new TailwindParams
            {
                Enabled = SailEnabled.Value,
                GustPercent = GustBoost.Value,
                GustSpecialPercent = GustBoostSpecial.Value,
                GustSeconds = GustSeconds.Value,
                MaxPercent = MaxBoost.Value
            };
            // Index 0 is the young wine and 1 to 3 are the star counts, matching the entry names.
            configured.BoostPercent[0] = SailBoostYoung.Value;
            configured.BoostPercent[1] = SailBoostStar1.Value;
            configured.BoostPercent[2] = SailBoostStar2.Value;
            configured.BoostPercent[3] = SailBoostStar3.Value;
            configured.HeadwindVsOarsPercent[0] = HeadwindVsOarsYoung.Value;
            configured.HeadwindVsOarsPercent[1] = HeadwindVsOarsStar1.Value;
            configured.HeadwindVsOarsPercent[2] = HeadwindVsOarsStar2.Value;
            configured.HeadwindVsOarsPercent[3] = HeadwindVsOarsStar3.Value;
            // Params is assigned only after Validated, so readers of Params get clamped values.
            Params = configured.Validated();
        }

        public static TailwindParams Params { get; private set; } = new TailwindParams();
    }
}
