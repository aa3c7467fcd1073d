using System.Collections.Generic;
using Jotunn.Managers;

namespace Winemaking.Core
{
    /// <summary>The plug-in's texts in English and Russian.</summary>
    internal static class Texts
    {
        /// <summary>A config description in both languages.</summary>
        public static string Cfg(string english, string russian) => english + "\n" + russian;

        /// <summary>Collects every feature's translations and adds them to Jotunn's localization
        /// as "English" and "Russian".</summary>
        public static void Register(IEnumerable<Feature> features)
        {
            var en = new Dictionary<string, string>();
            var ru = new Dictionary<string, string>();
            foreach (Feature f in features) f.AddTranslations(en, ru);
            var loc = LocalizationManager.Instance.GetLocalization();
            string lang = "English";
            loc.AddTranslation(ref lang, en);
            lang = "Russian";
            loc.AddTranslation(ref lang, ru);
        }
    }
}
