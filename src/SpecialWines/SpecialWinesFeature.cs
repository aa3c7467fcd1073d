/*
 * Registers the special-wines feature. It applies the TraitPatches Harmony patches and creates the
 * Freyja cooldown status that FreyjaGuard later looks up by name. It also fills the English and
 * Russian text tables. SpecialWineTexts writes every entry under a shared key prefix, so the
 * $winemaking_wine_ tokens used by the status, messages and tooltips resolve against these tables.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.SpecialWines
{
    /// <summary>
    /// Особые вина: десять легенд и Дар Локи — по одному бонусу у каждого.
    /// Слёзы Фрейи спасают от смерти, после чего 20 мин не спасают.
    /// </summary>
    internal sealed class SpecialWinesFeature : Feature
    {
        public override int Order { get { return 70; } }

        public override void Patch(Harmony harmony)
        {
            // PatchAll with a type applies only the patches declared in TraitPatches.
            harmony.PatchAll(typeof(TraitPatches));
        }

        public override void RegisterPrefabs()
        {
            // A plain StatusEffect with no stats; it only shows the Freyja cooldown, and
            // FreyjaGuard.ShowSpent sets its real remaining time and its icon.
            StatusEffect spent = ScriptableObject.CreateInstance<StatusEffect>();
            // The object name must equal SpentName, since ShowSpent finds the prototype through
            // ObjectDB by the hash of that name.
            spent.name = Features.SpecialWines.FreyjaGuard.SpentName;
            spent.m_name = "$winemaking_wine_freyja_spent";
            spent.m_tooltip = "$winemaking_wine_freyja_spent_tt";
            // Default of 1200 s; each shown copy overrides it with the time actually left.
            spent.m_ttl = Features.SpecialWines.FreyjaGuard.CooldownSeconds;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(spent, false));
        }

        public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            // Passes the shared tables on; SpecialWineTexts keeps references to them and writes
            // into them directly.
            SpecialWineTexts.Add(en, ru);
        }
    }

    internal static class SpecialWineTexts
    {
        /// <summary>
        /// Prefixes every key with winemaking_wine_ and writes both languages; the indexer replaces
        /// an entry with the same key rather than throwing.
        /// </summary>
        static void T(string key, string en, string ru)
        {
            _en["winemaking_wine_" + key] = en;
            _ru["winemaking_wine_" + key] = ru;
        }

        /// <summary>
        /// Target tables for T; Add must set them before any T call, since T writes through them.
        /// </summary>
        static Dictionary<string, string> _en, _ru;

        public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            _en = en; _ru = ru;
            // Names of the ten legend wines and Loki's Gift, one per trait.
            T("name_tyrkir", "Tyrkir's Find", "Находка Тюркира");
            T("name_dryspell", "Dry Spell", "Сухим из воды");
            T("name_skinfaxi", "Skinfaxi's Mane", "Грива Скинфакси");
            T("name_volva", "Völva's Whisper", "Шёпот вёльвы");
            T("name_hearth", "Hearthside", "Вечер у очага");
            T("name_muninn", "Muninn's Memory", "Память Мунина");
            T("name_rooted", "Rooted", "Как вкопанный");
            T("name_freyja", "Freyja's Tears", "Слёзы Фрейи");
            T("name_bloodash", "Blood and Ash", "Кровь и пепел");
            T("name_odin", "Odin's Share", "Доля Одина");
            T("name_loki", "Loki's Gift", "Дар Локи");
            // Lore descriptions; they state no numbers, so balance changes need no edits here.
            T("desc_tyrkir", "Tyrkir, Leif's foster-father, was the first to find wild grapes across the sea — and came back merry and talkative. A gatherer's wine.", "Тюркир, приёмный отец Лейва, первым нашёл за морем дикий виноград — и вернулся весёлым и болтливым. Вино собирателей.");
            T("desc_dryspell", "Dry as the pitch on a longship's hull. Water runs off you like off a goose.", "Сухое, как смола на днище драккара. Вода с вас — как с гуся.");
            T("desc_skinfaxi", "Skinfaxi is the horse of Day: its shining mane lights up the sky and the earth.", "Скинфакси — конь Дня: его сияющая грива освещает небо и землю.");
            T("desc_volva", "Seeresses drank it before their seiðr, so that the spirits would speak louder.", "Вёльвы пили его перед сейдом, чтобы духи говорили громче.");
            T("desc_hearth", "A spiced wine for long evenings by the fire.", "Пряное вино для долгих вечеров у огня.");
            T("desc_muninn", "Muninn is Odin's raven of memory: every morning it flies over the world and brings back news.", "Мунин — ворон памяти: каждое утро он облетает мир и приносит Одину вести.");
            T("desc_rooted", "Dark as the roots of an old forest. Whoever drinks it stands firm.", "Тёмное, как корни старого леса. Кто его пьёт, стоит как вкопанный.");
            T("desc_freyja", "Freyja weeps tears of red gold and takes half of the fallen. Sometimes she lets one go.", "Фрейя плачет золотыми слезами и забирает к себе половину павших. Иногда — отпускает.");
            T("desc_bloodash", "Thick and smoky, like a battlefield after the fire.", "Густое и дымное, как поле битвы после пожара.");
            T("desc_odin", "Odin gives his meat to his wolves and lives on wine alone. This is his share.", "Один отдаёт мясо своим волкам, а сам живёт одним вином. Это — его доля.");
            T("desc_loki", "Not even Loki knows what's in it today. Aging tames it a little.", "Что в нём сегодня — не знает даже Локи. Выдержка его немного укрощает.");
            // Tooltip lines per trait; $1 is a placeholder filled with the trait's value when
            // localised.
            T("trait_tyrkir", "Farming skill: $1 (an extra harvest more often)", "Навык «Земледелие»: $1 (чаще лишний плод при сборе)");
            T("trait_dryspell", "You don't get wet — neither in the rain nor in water", "Вы не промокаете — ни под дождём, ни в воде");
            T("trait_skinfaxi", "Map exploration radius: ×$1", "Радиус открытия карты: ×$1");
            T("trait_volva", "Elemental and Blood magic: $1", "Стихийная и кровавая магия: $1");
            T("trait_hearth", "Comfort for Rested: $1", "Уют для «Отдыха»: $1");
            T("trait_muninn", "Skill experience: $1", "Опыт навыков: $1");
            T("trait_rooted", "Stagger resistance: $1", "Устойчивость к оглушению: $1");
            // The 20 minutes here match FreyjaGuard.CooldownSeconds of 1200 s; changing one needs
            // the other changed too.
            T("trait_freyja", "A lethal blow leaves you at 1 HP — once; then Freyja won't save you for 20 min", "Смертельный удар оставит вам 1 ОЗ — один раз; потом Фрейя 20 мин не спасает");
            T("trait_bloodash", "Hits on creatures heal you: $1 of the damage", "Удары по существам лечат: $1 урона");
            T("trait_odin", "Food runs out $1 slower", "Еда расходуется на $1 медленнее");
            T("trait_loki", "Each sip brings the trait of a random wine; a joke instead: $1", "Каждый глоток — черта случайного вина; шутка вместо неё: $1");
            // Shown by FreyjaGuard.Tick as a centre message after a save.
            T("msg_freyja_saved", "Freyja let you go — death can wait", "Фрейя отпустила вас — смерть подождёт");
            // Name and tooltip of the cooldown status created in RegisterPrefabs.
            T("freyja_spent", "Freyja has saved you", "Фрейя уже спасла вас");
            T("freyja_spent_tt", "Until this runs out, Freyja's Tears can't be drunk and won't save you.", "Пока это не пройдёт, «Слёзы Фрейи» не пьются и не спасают.");
            // Two wordings of the cooldown notice; $1 takes the remaining time.
            T("freyja_cooldown", "Freyja has already saved you — you can drink it again in $1", "Фрейя уже спасла вас — выпить снова можно через $1");
            T("freyja_wait", "Freyja has already saved you — wait $1", "Фрейя уже спасла вас — подождите $1");
            T("msg_taste_special", "An extraordinary taste!", "Необычный вкус!");
            // Flavour-note words, keyed note_ plus the note name.
            T("note_resinous", "resinous", "смолистая");
            T("note_earthy", "earthy", "землистая");
            T("note_metallic", "metallic", "металлическая");
            T("note_frosty", "frosty", "морозная");
            T("note_malty", "malty", "солодовая");
            T("note_briny", "briny", "морская");
        }
    }
}
