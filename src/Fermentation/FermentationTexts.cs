/*
 * Fills the English and Russian translation dictionaries handed in by the feature with every text
 * of the wine block. Add first stores both dictionaries in static fields, then calls T for each
 * entry. T prefixes the key with winemaking_wine_ and writes both languages together, so every key
 * exists in both. Entries are grouped by where they appear: wine names and descriptions, joke
 * effect text, the status effect, tooltip blocks, aroma words, durations, the two barrel pieces,
 * barrel feedback and drinking messages. Texts containing $1, $2 or $3 are templates with numbered
 * slots, and both languages keep the same slots.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Winemaking.Core;
using Logger = Jotunn.Logger;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// Translations of the fermentation feature: every visible string of the two
    /// barrels, the wine consumables and the effect, in English and Russian.
    /// Keys live under the winemaking_wine_ prefix.
    /// </summary>
    internal static class FermentationTexts
    {
        /// <summary>
        /// Targets of T, set by Add. They refer to the caller's dictionaries, so writes land there
        /// directly. They stay null until the first Add, so a T call before that throws a
        /// NullReferenceException.
        /// </summary>
        private static Dictionary<string, string> _en;
        private static Dictionary<string, string> _ru;

        /// <summary>
        /// Writes one key into both languages under the shared prefix. For example, T("se", ...)
        /// sets winemaking_wine_se, the key behind the status effect's $winemaking_wine_se name. It
        /// uses the indexer, so a repeated key replaces the earlier text instead of throwing.
        /// </summary>
        private static void T(string key, string en, string ru)
        {
            _en["winemaking_wine_" + key] = en;
            _ru["winemaking_wine_" + key] = ru;
        }

        /// <summary>
        /// Every key written here is distinct, so call order only decides grouping. If a key were
        /// repeated, the later T would win.
        /// </summary>
        public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            // Must come before any T call, since every later T in this method writes through these
            // two fields.
            _en = en;
            _ru = ru;

            // --- the consumables ---
            T("name_meadow", "Meadow wine", "Луговое вино");
            T("name_forest", "Forest wine", "Лесное вино");
            T("name_sunny", "Sunny wine", "Солнечное вино");
            T("name_ash", "Ashen wine", "Пепельное вино");
            T("name_twilight", "Twilight blend", "Сумеречный купаж");
            T("name_berrymeadow", "Berry meadow wine", "Ягодное луговое");
            T("name_blueforest", "Blueberry forest wine", "Черничное лесное");
            T("name_golden", "Golden blend", "Золотой купаж");
            T("name_ashblend", "Ashen blend", "Пепельный купаж");
            T("name_triple", "Triple blend", "Тройной купаж");
            T("name_fart", "Tailwind", "Попутный ветер");
            T("name_firefly", "Firefly wine", "Вино светлячка");
            T("name_skald", "Skalds' wine", "Вино скальдов");
            // Generic name for a wine the player does not know yet. It pairs with unknown_desc and
            // with the warning in tt_unknown.
            T("unknown", "Unknown wine", "Неизвестное вино");

            // --- long descriptions ---
            T("unknown_desc", "A vessel of wine. What kind of wine it is, you will only find out by tasting it.",
              "Сосуд вина. Что это за вино, вы узнаете, только попробовав его.");
            // The ten beneficial kinds share one description. The loop builds desc_meadow through
            // desc_triple, matching the first ten name_ keys.
            foreach (var key in new[]
            {
                "meadow", "forest", "sunny", "ash", "twilight",
                "berrymeadow", "blueforest", "golden", "ashblend", "triple"
            })
            {
                T("desc_" + key,
                  "A vessel of wine. Every sip is one portion; the effect lasts longer and grows a little stronger with aging.",
                  "Сосуд вина. Один глоток — одна порция; с выдержкой эффект длится дольше и становится немного сильнее.");
            }
            // With this entry and the two below, each of the thirteen name_ keys has a desc_
            // partner: ten from the loop, plus fart, firefly and skald.
            T("desc_fart", "A light sparkling wine for long voyages. Any longship sails faster with it — just don't stand downwind.",
              "Лёгкое игристое для долгих плаваний. С ним любой драккар идёт резвее — только не стойте с подветренной стороны.");
            T("desc_firefly", "A merry wine for good company. Aging only makes the fun last longer.",
              "Весёлое вино для компании. Выдержка лишь продлевает веселье.");
            // Firefly and skald carry identical text in both languages, yet under separate keys,
            // so editing one leaves the other unchanged.
            T("desc_skald", "A merry wine for good company. Aging only makes the fun last longer.",
              "Весёлое вино для компании. Выдержка лишь продлевает веселье.");

            // --- what the sip does (joke kinds) ---
            T("effect_fart", "Now and then you let out a short rude noise and a small puff of gas behind you. The ship you are aboard sails faster, every puff fills the sail, and even a headwind will not stop it — only slow it down.",
              "Время от времени — короткий неприличный звук и клубок газа позади. Корабль, на котором вы плывёте, идёт резвее, каждый клубок надувает парус, и даже встречный ветер его не остановит — только замедлит.");
            T("effect_firefly", "Soft glowing sparks drift around you and trail behind you as you walk.",
              "Вокруг кружат мягкие светящиеся искры, при ходьбе за вами тянется короткий след.");
            T("effect_skald", "Now and then you hum a short drinking tune; friends nearby who drank it too join in.",
              "Время от времени вы напеваете короткую застольную мелодию; выпившие рядом друзья подхватывают.");

            // --- status effect ---
            T("se", "Wine", "Вино");
            // The four level_ keys cover no stars and one to three stars. In the starred ones, $1
            // holds the aging amount shown beside the star count.
            T("level_young", "Young", "Молодое");
            T("level_stars1", "Aged: $1 (1 star)", "Выдержка: $1 (1 звезда)");
            T("level_stars2", "Aged: $1 (2 stars)", "Выдержка: $1 (2 звезды)");
            T("level_stars3", "Aged: $1 (3 stars)", "Выдержка: $1 (3 звезды)");

            // --- hotkey bar label ---
            T("slot_young", "Young", "Молодое");

            // --- hover and inspect blocks ---
            T("tt_portions", "Portions", "Порции");
            T("tt_effect", "Effect of one portion", "Действие одной порции");
            // Warns that aging strengthens bad effects too, in line with the aging barrel's own
            // description.
            T("tt_unknown", "You don't know this wine. A failed batch may poison you, make you sick and cost you the food you have eaten. Aging strengthens both the good and the bad.",
              "Это вино вам неизвестно. Неудачная партия может отравить, вызвать тошноту и лишить съеденной пищи. Выдержка усиливает и полезное, и вредное.");
            // $1 takes words from the note_ group. The Russian note words are feminine singular
            // adjectives, agreeing with «нота».
            T("tt_aroma", "Aroma notes: $1", "Ноты аромата: $1");
            T("tt_nobonus", "No bonus to stats", "Без бонусов к характеристикам");
            T("tt_maxstar", "★★★ — its strength no longer grows", "★★★ — сила больше не растёт");
            // Four phrasings of the production day: days ago, yesterday, today and a plain day.
            // Only the first uses a second slot, $2, for the elapsed count.
            T("tt_born_ago", "Made on day $1 ($2 days ago)", "Сброжено: день $1 ($2 д назад)");
            T("tt_born_yesterday", "Made on day $1 (yesterday)", "Сброжено: день $1 (вчера)");
            T("tt_born_today", "Made on day $1 (today)", "Сброжено: день $1 (сегодня)");
            T("tt_born_day", "Made on day $1", "Сброжено: день $1");
            T("tt_cellar", "Aged in a barrel: $1", "Выдержка в бочке: $1");
            // Short day and hour units with one numeric slot each. Russian abbreviates them to д
            // and ч.
            T("age_days", "$1 d", "$1 д");
            T("age_hours", "$1 h", "$1 ч");
            // Two slots: $1 for the active effect and $2 for its remaining time. The text says a
            // sip replaces the current effect rather than stacking with it.
            T("tt_replaces", "Now active: $1 ($2 left). A sip replaces it.", "Сейчас действует: $1 (осталось $2). Глоток заменит его.");
            T("tt_contents", "Made from", "Сделано из");
            // Tooltip line for unreadable wine data. Its message counterpart, msg_baddata, points
            // to the log instead.
            T("tt_invalid", "Unreadable wine data — the vessel is kept unchanged for recovery",
              "Данные вина не читаются — сосуд сохранён без изменений для восстановления");
            T("tt_legacy", "This is an old spoiled wine whose kind can't be determined from its composition",
              "Это старое испорченное вино, вид которого по составу определить нельзя");

            // --- aroma note words ---
            T("note_berry", "berry", "ягодная");
            T("note_herbal", "herbal", "травяная");
            T("note_smoky", "smoky", "дымная");
            T("note_spicy", "spicy", "пряная");
            T("note_fresh", "fresh", "свежая");
            T("note_honey", "honey", "медовая");
            T("note_floral", "floral", "цветочная");
            T("note_forest", "forest", "лесная");
            T("note_sour", "sour", "кислая");
            T("note_tart", "tart", "терпкая");
            T("note_sweet", "sweet", "сладкая");
            T("note_musty", "musty", "прелая");

            // --- durations ---
            T("time_soon", "less than an hour", "меньше часа");
            // Approximate remaining-time forms, coarsest first: days with hours, then hours alone.
            // time_soon covers anything under an hour and is the only one without ≈.
            T("time_dh", "≈ $1 d $2 h", "≈ $1 д $2 ч");
            T("time_h", "≈ $1 h", "≈ $1 ч");
            T("minutes", "$1 min", "$1 мин");
            // Minute-and-second form with two slots, $1 for minutes and $2 for seconds, beside the
            // whole-minute form.
            T("minsec", "$1:$2 min", "$1:$2 мин");

            // --- the fermentation vessel piece ---
            T("ferment_piece", "Fermentation barrel", "Бродильная бочка");
            T("ferment_piece_desc", "Takes one vessel of raw must and turns it into wine over a couple of in-game days. What kind of wine it is, you will only find out by tasting it.",
              "Принимает один сосуд с сырым суслом и за пару игровых дней превращает его в вино. Что за вино получилось, узнаете, только попробовав.");
            // The ferment_ keys follow the piece's states: empty, loading prompts, busy with time
            // left, portion count, done and taking the vessel.
            T("ferment_empty", "Empty — takes one vessel of raw must", "Пусто — примет один сосуд с сырым суслом");
            T("ferment_load", "Load a vessel of raw must", "Загрузить сосуд с суслом");
            T("ferment_loaditem", "Load the vessel from the hotbar", "Загрузить сосуд с панели");
            T("ferment_busy", "Fermenting · $1 left", "Бродит · осталось $1");
            T("ferment_portions", "Portions: $1", "Порций: $1");
            T("ferment_done", "Fermentation complete", "Брожение завершено");
            T("ferment_take", "Take the vessel", "Забрать сосуд");
            // States the same rule as the CanBeRemoved postfix in FermentationPatches, which
            // refuses removal while an enabled barrel still holds a vessel. It has no barrel
            // prefix because that postfix applies to any WineBarrel.
            T("noremove", "Can't be dismantled until empty", "Нельзя разобрать, пока бочка не пуста");

            // --- the aging barrel piece ---
            T("aging_piece", "Aging barrel", "Бочка для выдержки");
            T("aging_piece_desc", "Holds one vessel of wine. The wine earns stars while it rests here — aging strengthens its effect, good or bad; take it out any time.",
              "Вмещает один сосуд вина. Пока вино лежит, оно набирает звёзды выдержки — выдержка усиливает его действие, и полезное, и вредное; забрать можно в любой момент.");
            T("aging_empty", "Empty — takes one vessel of wine", "Пусто — примет один сосуд вина");
            T("aging_put", "Put a vessel of wine", "Поставить сосуд вина");
            T("aging_putitem", "Put the vessel from the hotbar", "Поставить сосуд с панели");
            // Word order differs by language: English reads "$1 in $2" and Russian «До $1: $2».
            // The slot numbers, not their positions, carry the values.
            T("aging_next", "$1 in $2", "До $1: $2");
            // Same wording as tt_maxstar but a separate key, so the barrel hover text and the
            // tooltip can change independently.
            T("aging_max", "★★★ — its strength no longer grows", "★★★ — сила больше не растёт");
            T("aging_take", "Take the vessel", "Забрать сосуд");

            // --- barrel protocol feedback (both barrel types) ---
            T("msg_inuse", "Someone else is using the barrel", "Бочкой уже пользуется другой игрок");
            T("msg_noresponse", "The barrel did not respond, try again", "Бочка не ответила, попробуйте ещё раз");
            T("msg_notready", "The barrel is not ready, try again", "Бочка не готова, попробуйте ещё раз");
            T("msg_toofar", "Too far from the barrel", "Слишком далеко от бочки");
            T("msg_occupied", "The barrel is already occupied", "Бочка уже занята");
            T("msg_nomust", "You have no vessel of raw must", "У вас нет сосуда с сырым суслом");
            T("msg_mustbad", "The must's batch data is unreadable", "Данные партии сусла не читаются");
            T("msg_notmust", "Only a vessel of raw must ferments here", "Сюда кладут только сосуд с сырым суслом");
            T("msg_mustfirst", "Ferment the must first", "Сначала сбродите сусло в бродильной бочке");
            // msg_loaded and msg_put take one value each, while msg_gotwine and msg_taken take
            // two. msg_gotwine's $2 is a portion count.
            T("msg_loaded", "Fermentation started: $1", "Брожение началось: $1");
            T("msg_empty", "The barrel is empty", "Бочка пуста");
            // The text tells the player the outcome of a full inventory: the vessel remains in the
            // barrel.
            T("msg_invfull", "Inventory full: the vessel stays in the barrel", "Инвентарь полон: сосуд остаётся в бочке");
            T("msg_baddata", "The vessel's data is unreadable (see the log)", "Данные сосуда не читаются (подробности в логе)");
            T("msg_gotwine", "You took: $1 ($2 portions)", "Вы забрали: $1 ($2 порц.)");
            T("msg_nowine", "You have no vessel of wine to age", "У вас нет сосуда вина для выдержки");
            T("msg_put", "Aging: $1", "На выдержке: $1");
            T("msg_taken", "You took: $1 — $2", "Вы забрали: $1 — $2");

            // --- drinking ---
            T("msg_drank", "$1: one portion, $2/$3 left", "$1: выпита порция, осталось $2/$3");
            // One taste line per category: good, joke and bad. The bad one matches the
            // failed-batch risk described in tt_unknown.
            T("msg_taste_good", "A pleasant, rounded taste.", "Приятный, мягкий вкус.");
            T("msg_taste_joke", "A strange, playful taste…", "Странный, озорной вкус…");
            T("msg_taste_bad", "Ugh! A foul taste.", "Фу! Мерзкий вкус.");
            // $1 is the wine's real name, revealed once tasted, in place of the generic unknown
            // name.
            T("msg_discovered", "Now you know this wine: $1", "Теперь вы знаете это вино: $1");
        }
    }
}
