/*
 * Fills two caller-supplied string tables, English and Russian, with the texts of the winemaker's
 * book pages and their short reference lines. Add first stores both dictionaries in static fields,
 * then makes a fixed series of Page and S calls that write through those fields, so the helpers
 * work only after Add has set them. Each entry gets the same key in both tables, built from a
 * fixed prefix plus a topic or key name, so one key finds the matching line in either language.
 * Entries are assigned by indexer, so running Add again overwrites earlier values instead of
 * failing.
 */
using System.Collections.Generic;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// Тексты страниц «Книги винодела» — craft-записок на английском и русском.
    /// Для каждой темы страница задаёт заголовок и основной текст, а короткие
    /// строки (S) — справочные пункты с подстановками $1, $2 и т. д.
    /// </summary>
    internal static class CraftTexts
    {
        /// <summary>
        /// Both fields stay null until Add runs, and afterwards keep pointing at the last pair of
        /// dictionaries passed in; a Page or S call before that would throw NullReferenceException
        /// when writing.
        /// </summary>
        private static Dictionary<string, string> _en;
        private static Dictionary<string, string> _ru;

        /// <summary>
        /// Writes four entries, a title and a text in each language, under keys derived from topic.
        /// For topic "press" the keys are winemaking_craft_title_press and
        /// winemaking_craft_text_press, each set once in the English table and once in the Russian
        /// one. The topic is used exactly as passed, so any lookup of these pages must build its
        /// key from the same topic string.
        /// </summary>
        private static void Page(string topic, string titleEn, string titleRu,
            string textEn, string textRu)
        {
            // Indexer assignment replaces an existing value for the key without an exception, so a
            // topic registered twice keeps its last texts; Dictionary.Add would throw
            // ArgumentException on the same key.
            _en["winemaking_craft_title_" + topic] = titleEn;
            _ru["winemaking_craft_title_" + topic] = titleRu;
            // Text keys differ from title keys only in the prefix, so a topic's title and text are
            // found by swapping winemaking_craft_title_ for winemaking_craft_text_.
            _en["winemaking_craft_text_" + topic] = textEn;
            _ru["winemaking_craft_text_" + topic] = textRu;
        }

        /// <summary>
        /// Short lines get their own prefix, winemaking_craft_s_, so a short key can never collide
        /// with a page title or text key even when it equals a topic name: S("harvest", ...) yields
        /// winemaking_craft_s_harvest. Placeholders such as $1 are stored as literal text; nothing
        /// here fills them.
        /// </summary>
        private static void S(string key, string en, string ru)
        {
            _en["winemaking_craft_s_" + key] = en;
            _ru["winemaking_craft_s_" + key] = ru;
        }

        /// <summary>
        /// Both arguments must be non-null, and they are written in place rather than copied, so
        /// the caller's own tables gain the entries. With 13 Page calls and 39 S calls and no
        /// repeated keys, each table receives 65 keys: 26 page keys plus 39 short lines. Values
        /// already present under these keys are overwritten.
        /// </summary>
        public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            // The fields must be set before the first Page or S call below, because those helpers
            // write only through them.
            _en = en;
            _ru = ru;

            // Pages and their short lines are grouped by topic for reading; since every key is
            // distinct, the order of calls does not change the resulting tables.
            Page("light", "Pale grapes", "Светлый виноград",
                "The pale vine has gone wild by abandoned gardens, in villages and by empty huts in the meadows — someone planted it long before us. The bunches are sweet and filling: you eat them like berries, and the best ones go to the press. When you pick them, the vine now and then drops a cutting. Keep it: from a cutting grows a vine of your own, right by your house. — T.",
                "Светлая лоза одичала у брошенных огородов, в деревнях и у пустых домиков на лугах — кто-то сажал её задолго до нас. Гроздья сладкие и сытные: их едят, как ягоды, а лучшие несут в давильню. Снимаешь урожай — лоза иногда роняет черенок. Береги его: из черенка вырастет своя лоза, у самого дома. — Т.");
            S("light_1", "Where it grows: farms, villages and abandoned huts of the Meadows.",
                "Где растёт: фермы, деревни и заброшенные домики Лугов.");

            Page("dark", "Dark grapes", "Тёмный виноград",
                "The dark vine holds on to the walls of ruined stone towers in the Black Forest — only on the outside, where there's at least a little sun. Its bunches are heavier and more filling than the pale ones. And one more thing: greydwarfs are roots, moss and stones — the forest's rot come alive — and in shamans the dark vine sometimes takes root too. Fell one — and look among the splinters and moss for a living cutting. — T.",
                "Тёмная лоза держится за стены разрушенных каменных башен в Чёрном лесу — только снаружи, где хоть немного солнца. Гроздья тяжелее и сытнее светлых. И ещё: грейдворфы — это корни, мох да камни, ожившая лесная гниль, а в шаманах, бывает, прорастает и тёмная лоза. Свалишь такого — поищи среди щепок и мха живой черенок. — Т.");
            S("dark_1", "Where it grows: outside the walls of ruined towers in the Black Forest.",
                "Где растёт: снаружи у стен разрушенных башен Чёрного леса.");

            Page("sun", "Sun grapes", "Солнечный виноград",
                "Beyond the mountains, by the fuling camps, the vine is golden and generous: it bears more bunches than any other, but it also takes longer to ripen. The fulings guard their fields — come with a shield and leave with a basket. — T.",
                "За горами, у лагерей фулингов, лоза золотая и щедрая: гроздей на ней больше, чем на любой другой, но и зреет она дольше. Фулинги стерегут свои поля — приходи со щитом и уходи с корзиной. — Т.");
            S("sun_1", "Where it grows: by the fuling camps in the Plains.",
                "Где растёт: у лагерей фулингов на Равнинах.");

            // These shared templates are not tied to one grape variety, and their placeholders are
            // filled by whatever formats them. The English and Russian versions give each
            // placeholder the same meaning, with $1 the bunch count, $2 the regrowth time and $3
            // the cutting value in both, so one set of arguments serves either language.
            S("harvest", "Harvest: $1 bunches, again in $2. Cutting: $3.",
                "Урожай: $1 грозди, снова — через $2. Черенок — $3.");
            // Same as harvest plus a fourth value, $4, for the greydwarf shaman; the first three
            // placeholders keep their meaning, so both lines take arguments in the same order.
            S("harvest_shaman", "Harvest: $1 bunches, again in $2. Cutting: $3; greydwarf shaman: $4.",
                "Урожай: $1 грозди, снова — через $2. Черенок — $3; грейдворф-шаман — $4.");
            S("food", "Food: $1 health, $2 stamina, $3 min.",
                "Еда: $1 здоровья, $2 выносливости, $3 мин.");
            // One of two variants of the native-biome line: this one needs a second value, $2, for
            // the extra bunches, while native_none takes only the biome name.
            S("native", "Native biome: $1 — a trellis vine there gives $2 more.",
                "Родной биом: $1 — на шпалере там гроздей на $2 больше.");
            S("native_none", "Native biome: $1.", "Родной биом: $1.");

            Page("vineberry", "Vineberries", "Пепельная ягода",
                "Even in the ash a vine grows — with dark berries, sour and sweet, that smell of smoke. It needs no trellis: it keeps its own ways. And the press doesn't care where a berry comes from — it will take this one too. — T.",
                "Даже в пепле растёт лоза — с тёмными кисло-сладкими ягодами, что пахнут дымом. Шпалера ей не нужна: у неё свои порядки. А давильне всё равно, откуда ягода, — примет и эту. — Т.");
            // Here $1 stands for the name of an item; the Russian sentence puts $1 first while the
            // English one does not, so the argument must be a bare name that reads correctly in
            // either position.
            S("vineberry_1", "The game's own $1 goes into the press as a fruit.",
                "$1 из самой игры идёт в давильню как плод.");
            S("vineberry_2", "The mod doesn't change how it is planted: it can't be planted on a trellis.",
                "Мод его посадку не меняет: на шпалеру он не сажается.");

            Page("berries", "Berries in wine", "Ягоды в вине",
                "Raspberries from the meadows, blueberries from the forest, cloudberries from the plains — all of it goes into the press too. A berry alone won't make a wine, but with the vine it changes both the taste and the strength. Only don't overdo it: in wine the berry is a guest. — T.",
                "Малина с лугов, черника из леса, морошка с равнин — всё это тоже идёт в давильню. Одна ягода вина не сделает, но с лозой она меняет и вкус, и силу. Только не переборщи: ягода в вине — гостья. — Т.");
            S("berries_1", "Fruits for the press: $1.", "Плоды давильни: $1.");
            S("berries_2", "Berries without grapes make a spoiled wine.",
                "Без винограда ягоды дают испорченное вино.");

            Page("planting", "Trellis and planting", "Шпалера и посадка",
                "A wild vine is far to seek, your own is close at hand. Put up a trellis by your house — two posts and two rails — till the ground at its foot with a cultivator and plant a cutting on either side. The vine grows by itself, day by day, even if you go off to the other end of the world. It dislikes cold, shade and scorching heat: in the mountains, under a roof and in the ash it won't take without protection. A ripe vine can be pruned — you'll get a cutting but lose half the bunches. And in its native lands a vine gives one bunch more. — T.",
                "Дикую лозу далеко искать, свою — близко. Поставь у дома шпалеру — два столба и две жерди, — вспаши у подножия культиватором и посади черенок с любой стороны. Лоза растёт сама, по дням, хоть уходи на другой край мира. Холода, тени и пекла она не любит: в горах, под крышей и в пепле без защиты не приживётся. Созревшую можно подрезать — получишь черенок, но потеряешь половину гроздей. А в родных землях лоза даёт на гроздь больше. — Т.");
            S("planting_1", "Trellis: hammer, near a workbench, $1; one vine on each side.",
                "Шпалера: молот, у верстака, $1; по лозе с каждой стороны.");
            S("planting_2", "Cultivator: “Cultivate”, then “Plant a vine” (1 cutting). The option appears once you have held a cutting of that variety.",
                "Культиватор: «Вспахать», затем «Посадить лозу» (1 черенок). Пункт появляется, когда у вас побывал черенок этого сорта.");
            S("planting_3", "$1 — pick the harvest; $2 — prune a ripe vine or dig up an unripe one (the cutting comes back).",
                "$1 — собрать урожай; $2 — подрезать созревшую лозу или выкопать несозревшую (черенок вернётся).");
            // Six placeholders in a fixed order: $1 to $3 are first-harvest times for pale, dark
            // and sun, and $4 to $6 the regrowth times in the same order. Both languages keep this
            // order, so the arguments must follow it too.
            S("planting_4", "First harvest: pale $1, dark $2, sun $3; again in $4 / $5 / $6.",
                "Первый урожай: светлая — $1, тёмная — $2, солнечная — $3; снова — через $4 / $5 / $6.");
            // Counts follow pale / dark / sun order, with $4 the native-biome bonus; the planting
            // page text above states the bonus in words as one bunch, independently of $4.
            S("planting_5", "Bunches: $1 / $2 / $3, in the native biome $4 more.",
                "Гроздей: $1 / $2 / $3, в родном биоме — на $4 больше.");
            S("planting_6", "Can't plant: Mountains, Deep North, Ashlands outside a shield dome, under a roof, in a cramped spot, in someone else's ward.",
                "Нельзя сажать: Горы, Дальний север, Пепельные земли вне купола щита, под крышей, в тесноте, в чужой охранной зоне.");

            Page("press", "The grape press", "Давильня",
                "Grapes are trodden with feet, and bare feet at that — the press won't stand for boots. Pour twelve fruits into the vat, or twice or thrice as many — not one fruit less, not one more — climb in after them and dance! Running in circles is good, jumping on the spot is better, and a run-up with a jump is best of all. Just not at full tilt, or you'll fly over the side. Two dance twice as fast. What you squeeze out, you take from the vat in a vessel of must. — Bjarni",
                "Виноград давят ногами, и ногами босыми — сапог давильня не терпит. Ссыпь в чан двенадцать плодов, или вдвое, или втрое больше — ни плодом меньше, ни плодом больше, — залезай следом и пляши! Бегать по кругу — хорошо, прыгать на месте — лучше, а разбежаться и прыгнуть — лучше всего. Только не со всех ног, не то улетишь за борт. Вдвоём пляшется вдвое быстрее. Что выдавишь — заберёшь из чана сосудом сусла. — Бьярни");
            S("press_1", "Grape press: hammer, near a workbench, $1.",
                "Давильня: молот, у верстака, $1.");
            // The fruit counts 12, 24 and 36 are literal text, matching the press page; only the
            // resulting portion counts are placeholders, one for each allowed batch size.
            S("press_2", "Fruits: exactly 12, 24 or 36 → must for $1, $2 or $3 portions; then press “Start pressing” in the press window.",
                "Плодов: ровно 12, 24 или 36 → сусло на $1, $2 или $3 порций; затем — «Начать выжимку» в окне давильни.");
            // Rates $1 to $3 are treading speeds ordered running, jumping in place, run-up jump;
            // the Russian line uses the same order.
            S("press_3", "Tread without leg armour. Running ≈ $1 points/s, jumping on the spot ≈ $2, a run-up with a jump — up to $3.",
                "Давят без брони ног. Бег ≈ $1 очка/с, прыжки на месте ≈ $2, разбег с прыжком — до $3.");
            S("press_4", "Take the must from the press slot; while it's there, no new fruits go in.",
                "Сусло забирают из слота давильни; пока оно там, новые плоды не кладутся.");

            Page("blends", "Shares and blends", "Доли и купажи",
                "It's not the fruits alone that decide a wine, but their shares too. The same bunches put in equally and unequally make two different wines — or one wine and one disaster. But twelve, twenty-four and thirty-six fruits in the same shares give the same thing: there is no chance in the barrel. Write down everything you press — and one day you'll write down a success. — T.",
                "Вино решают не одни плоды, но и их доли. Одни и те же гроздья, положенные поровну и не поровну, — два разных вина, а то и одно вино и одна беда. Зато двенадцать, двадцать четыре и тридцать шесть плодов в тех же долях дают одно и то же: случая в бочке нет. Записывай всё, что давишь, — и однажды запишешь удачу. — Т.");
            S("blends_1", "A wine depends only on the set of fruits, their shares and the additives.",
                "Вино зависит только от набора плодов, их долей и добавок.");
            S("blends_2", "12, 24 and 36 fruits in the same shares make the same wine. There is no chance.",
                "12, 24 и 36 плодов одной доли — одно и то же вино. Случайности нет.");

            Page("additives", "Additives", "Добавки",
                "Some wines wait for more than fruit. Put into the vat, with the fruits, things you find in the world — one thing for every six fruits, no more than two kinds, and if two, then in equal number — and the wine gains a gift no mead has. But the wrong thing spoils it all. Which things go with which fruits — Aud's notes whisper that. — T.",
                "Иное вино ждёт не только плодов. Положи в чан к плодам то, что найдёшь в мире, — по одной вещи на каждые шесть плодов, не больше двух родов, а если родов два — поровну, — и вино обретёт дар, какого нет ни у одной медовухи. Но не та вещь испортит всё. Какие вещи к каким плодам — шепчут записки Ауд. — Т.");
            // $1 is fruits per additive and $2 to $4 the additive counts for 12, 24 and 36 fruits.
            // The additives page above says six fruits per additive in words, so with $1 = 6 the
            // counts are 12 / 6 = 2, 24 / 6 = 4 and 36 / 6 = 6.
            S("additives_1", "One additive per $1 fruits: $2 / $3 / $4 for 12 / 24 / 36 fruits. No more than two kinds; two kinds in equal number.",
                "Одна добавка на $1 плодов: $2 / $3 / $4 на 12 / 24 / 36 плодов. Не больше двух видов, два вида — поровну.");
            S("additives_2", "Without additives — an ordinary wine. With the wrong additive — a spoiled one.",
                "Без добавок — обычное вино. С не той добавкой — испорченное.");
            S("additives_3", "The press accepts only items that can be additives.",
                "Давильня принимает только предметы, которые годятся в добавки.");

            Page("ferment", "Fermentation", "Брожение",
                "Must goes into the fermenting barrel — and you wait. The barrel won't tell you whether it worked; it only lets you smell. The smell is a hint, not a promise: similar mixes smell alike, but no note vouches for success. Out of the barrel comes an unknown wine, and there is only one way to learn what it is. — T.",
                "Сусло — в бродильную бочку, и жди. Бочка не скажет, удалось ли, только даст понюхать. Запах — подсказка, а не обещание: похожие смеси пахнут похоже, но ни одна нота не ручается за удачу. Из бочки выходит неизвестное вино, и узнать его можно лишь одним путём. — Т.");
            S("ferment_1", "Fermenting barrel: hammer, near a workbench, $1.",
                "Бродильная бочка: молот, у верстака, $1.");
            S("ferment_2", "Fermentation takes $1. Then come the aroma notes and an “Unknown wine”.",
                "Брожение — $1. Потом — ноты аромата и «Неизвестное вино».");

            Page("aging", "Aging", "Выдержка",
                "Good wine loves rest. Lay the vessel in an aging barrel — on iron nails, or it won't hold — and forget about it. The longer it lies, the stronger it gets — up to a point; past that, keep it a year if you like, it won't grow any stronger. Only the barrel doesn't care what's inside: it makes a bad wine just as strong as a good one. Aging adds strength, not luck. — T.",
                "Хорошее вино любит покой. Положи сосуд в бочку для выдержки — на железных гвоздях, иначе не сдержит, — и забудь о нём. Чем дольше лежит, тем оно сильнее — до поры, а дальше хоть год держи, сильнее не станет. Только бочке всё равно, что в ней: плохое вино она сделает таким же сильным, как хорошее. Выдержка прибавляет силы, а не удачи. — Т.");
            S("aging_1", "Aging barrel: hammer, near a workbench, $1. One vessel.",
                "Бочка для выдержки: молот, у верстака, $1. Один сосуд.");
            // The three durations are totals, not increments, as the words "in total" say: $2 is
            // the whole time in the barrel for two stars, not the time added after the first.
            S("aging_2", "★ — $1 in the barrel, ★★ — $2, ★★★ — $3 (in total). You can take it out and put it back — the aging is kept.",
                "★ — $1 в бочке, ★★ — $2, ★★★ — $3 (всего). Забрать и вернуть можно — выдержка сохраняется.");
            // $1 and $3 are minutes for helpful and joke wines, and $2 is a strength multiplier
            // printed right after the × sign in both languages.
            S("aging_3", "Helpful wine: $1 min, strength ×$2. Joke wine: $3 min.",
                "Полезное вино: $1 мин, сила ×$2. Шуточное: $3 мин.");

            Page("tasting", "The first sip", "Первый глоток",
                "You learn an unknown wine by tasting it. The first sip tells you everything — what wine it is and how strong — and from then on you'll know that wine in any vessel. But remember: a failed batch is wine too. It will poison you, turn your guts inside out, take away what you've eaten; I know eight such misfortunes and wouldn't wish a single one on a friend. Taste at home, by the hearth, not in battle. — T.",
                "Неизвестное вино узнают, попробовав. Первый глоток скажет всё — что это за вино и какова его сила, — и дальше ты узнаешь это вино в любом сосуде. Но помни: неудачная партия — тоже вино. Она отравит, вывернет нутро, отнимет съеденное; я знаю восемь таких бед и ни одну не пожелаю другу. Пробуй дома, у очага, а не в бою. — Т.");
            // The key range 1–8 is literal text in both languages, not a placeholder.
            S("tasting_1", "A sip — right-click or 1–8. The portion is spent whatever the outcome.",
                "Глоток — ПКМ или 1–8. Порция тратится при любом исходе.");
            S("tasting_2", "A discovered wine is known only to you and is kept with your character; you can share it through this book.",
                "Открытое вино известно только вам и хранится у персонажа; поделиться можно через эту книгу.");
            S("tasting_3", "Spoiled wines you can only learn yourself — they don't go into the book.",
                "Испорченные вина узнают только сами — в книгу они не пишутся.");

            Page("book", "The winemaker's book", "Книга винодела",
                "I started this book when I understood that no one discovers every wine alone. Write in it what you know, read what others know, and put in the notes you find — each will lie on its own page. Blank pages are what isn't here yet; on them I've marked in which lands to look. — T.",
                "Эту книгу я начал, когда понял, что одному всех вин не открыть. Пиши в неё то, что знаешь, читай то, что знают другие, и вкладывай найденные записки — каждая ляжет на свою страницу. Пустые страницы — то, чего здесь ещё нет; на них я пометил, в каких землях искать. — Т.");
            S("book_1", "“Write my recipes” — the wines you have discovered go into the book.",
                "«Вписать мои рецепты» — открытые вами вина попадают в книгу.");
            S("book_2", "“Read the book” — the wines in the book go into your journal: you will recognize their vessels.",
                "«Прочитать книгу» — вина из книги попадают в ваш журнал: вы узнаёте их сосуды.");
            S("book_3", "“Insert notes” — notes and recipes from your inventory are bound to the pages (you learn the recipes as well).",
                "«Вложить записи» — записки и рецепты из инвентаря подшиваются к страницам (рецепты вы заодно выучиваете).");
            // Last entry written; after Add returns, the static fields still reference the
            // caller's tables.
            S("book_4", "Every table has its own book. Dismantle or destroy the table — and the book is lost.",
                "У каждого стола своя книга. Разберёте или разрушите стол — пропадёт и книга.");
        }
    }
}
