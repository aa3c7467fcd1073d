/*
 * Registers the English and Russian lore strings for wines by writing them straight into two
 * dictionaries supplied by the caller. Add stores both dictionaries in static fields, then calls
 * Epi once per recipe and Note for each of that recipe's numbered notes. Both helpers build one
 * key and write it into both maps, so each key they write exists in both languages. Epi and Note
 * read only the fields, so they work only after Add has assigned them; they are private and are
 * called only from inside Add.
 */
using System.Collections.Generic;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// Тексты летописи: эпиграфы вин и записки, на английском и русском.
    /// </summary>
    internal static class LoreTexts
    {
        /// <summary>
        /// English target map; null until Add runs, and afterwards still referencing the caller's
        /// dictionary, so every write through Epi or Note goes into that caller-owned object.
        /// </summary>
        private static Dictionary<string, string> _en = null!;
        /// <summary>
        /// Russian counterpart of _en, assigned in the same call so the two maps always receive
        /// matching keys.
        /// </summary>
        private static Dictionary<string, string> _ru = null!;

        /// <summary>
        /// Forms the epigraph key by plain concatenation, e.g. recipe "meadow" gives
        /// "winemaking_lore_epi_meadow" in both maps; the indexer overwrites an existing entry
        /// instead of throwing, so a repeated recipe id silently keeps its last text.
        /// </summary>
        private static void Epi(string recipe, string en, string ru)
        {
            _en["winemaking_lore_epi_" + recipe] = en;
            _ru["winemaking_lore_epi_" + recipe] = ru;
        }

        private static void Note(string id, string en, string ru)
        {
            // The key suffix is whatever Lore.NoteToken returns for the id with true as its second
            // argument, not the raw id, so any code reading these note keys back has to derive
            // them through the same call or the lookup will miss.
            string key = "winemaking_lore_note_" + Lore.NoteToken(id, true);
            _en[key] = en;
            _ru[key] = ru;
        }

        /// <summary>
        /// Fills the given dictionaries in place and returns nothing; passing null for either makes
        /// the first Epi call throw when it indexes the null field. Calling it again retargets both
        /// fields to the new dictionaries and writes every entry again.
        /// </summary>
        public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            // Both fields have to be set before the first helper call below, because the helpers
            // never see the parameters, only the fields.
            _en = en;
            _ru = ru;

            // Each recipe block is one Epi call followed by one to three Note calls with ids
            // "<recipe>.1", "<recipe>.2" and so on. The English and Russian strings of a pair must
            // carry the same facts and quantities, since either may be the one a player reads.
            Epi("meadow",
                "My first wine in this world I made from a pale vine gone wild by an abandoned garden. Who planted it, I cannot say. The wine is plain as bread, but after a cup even the axe feels lighter. — T.",
                "Первое вино в этом мире я сделал из светлой лозы, что одичала у брошенного огорода. Кто её сажал — не знаю. Вино простое, как хлеб, но после кружки и топор легче. — Т.");
            // The only meadow note states that the pale vine is used unmixed and gives no
            // proportion; several later notes refer back to this first barrel as a base, so its
            // description has to stay consistent with them.
            Note("meadow.1",
                "Mix the pale vine with nothing. Bunches into the press, must into the barrel — and wait. Good wine loves plainness and patience. — T.",
                "Светлую лозу ни с чем не мешай. Гроздья — в давильню, сусло — в бочку, и жди. Хорошее вино любит простоту и терпение. — Т.");

            // Epigraph ids are bare recipe names, while the notes below add a numeric suffix, so
            // one recipe name feeds two different key families.
            Epi("berrymeadow",
                "Raspberry in the must is like a girl at a feast: a little — and everyone is merrier; too much — and the feast ends in a brawl. — T.",
                "Малина в сусле — как девушка на пиру: чуть-чуть — и всем веселее, много — и пир кончится дракой. — Т.");
            // The first berry note leaves the amount out; the second supplies it, so the pair is
            // meant to be read together.
            Note("berrymeadow.1",
                "To the pale vine I added raspberries from the forest's edge. The taste grew brighter, the breath longer. How many I put in, I never wrote down — and my memory is no raven's. — T.",
                "К светлой лозе я добавил малины с опушки. Вкус стал ярче, дыхание — дольше. Сколько клал — не записал, а память у меня не воронья. — Т.");
            // The ratio is three of grapes to one of berries; at the batch sizes the tooltip names
            // (12, 24, 36) that comes to 9+3, 18+6 or 27+9.
            Note("berrymeadow.2",
                "Remember: in wine the berry is a guest, not the mistress of the house. Three handfuls of grapes to one handful of berries, no more. — T.",
                "Запомни: ягода в вине — гостья, а не хозяйка. На три горсти винограда — горсть ягод, не больше. — Т.");

            Epi("tyrkir",
                "A gatherer needs luck, and luck, they say, is yellow, like the sun in the grass. Drink before the harvest — and your basket grows heavier. — T.",
                "Собирателю нужна удача, а удача, говорят, жёлтая, как солнце в траве. Выпей перед жатвой — и корзина станет тяжелее. — Т.");
            // Every three-note recipe follows the same layout: note 1 names a base wine or vine
            // and hints at the additions, and note 2 is a verse riddle. Here note 3 sums the
            // recipe up as one vine and one flower.
            Note("tyrkir.1",
                "Tyrkir took what I took for my first barrel — the pale vine alone, no berries. But he put something more into the must, from the same meadow. What it was, the old man took with him. — T.",
                "Тюркир брал то же, что я для первой своей бочки, — одну светлую лозу, без ягод. Но клал в сусло ещё кое-что с того же луга. Что — старик унёс с собой. — Т.");
            // Verse notes break lines with \n inside the string; both language versions of this
            // one have four lines.
            Note("tyrkir.2",
                "Sun in the grass\nthat shuts its eyes at nightfall,\nturns grey in its old age\nand flies off on the wind. — Aud",
                "Солнце в траве,\nчто к ночи смыкает веки,\nа к старости седеет\nи улетает с ветром. — Ауд");
            Note("tyrkir.3",
                "Tyrkir found a wild vine across the sea and came back merry and talkative. His wine is simple: one vine and one flower. To whoever drinks it at harvest time, the earth gives more — an extra ear of grain, an extra berry. — T.",
                "Тюркир нашёл за морем дикую лозу и вернулся весёлым и болтливым. Вино его простое: одна лоза и один цветок. Кто пьёт его в страду, тому земля отдаёт больше — лишний колос, лишнюю ягоду. — Т.");

            Epi("muninn",
                "Huginn teaches with words, Muninn with wine. What you learned in the day is in your hands by evening. — T.",
                "Хугин учит словами, Мунин — вином. Что выучил за день, к вечеру уже в руках. — Т.");
            // Names the Berry meadow wine and repeats its three-to-one ratio, so changing the
            // proportion stated in berrymeadow.2 would leave this note contradicting it.
            Note("muninn.1",
                "Muninn likes what I like: Berry meadow wine, one handful of raspberries to three of the pale vine. But berries are not enough for a raven — he wants something of his own. — T.",
                "Мунину по вкусу то же, что и мне: Ягодное луговое, где на три горсти светлой лозы — горсть малины. Но ворону мало ягод — ему подай своё. — Т.");
            Note("muninn.2",
                "Leaves of the arrow,\nthe raven's cloak;\nthey fall from the sky\nwhen the bowstring sings. — Aud",
                "Листва стрелы,\nодежда ворона;\nпадает с неба,\nкогда поёт тетива. — Ауд");
            Note("muninn.3",
                "Every morning Muninn flies over the world, and by evening he returns to Odin and tells him all he has seen. Odin fears that one day Muninn will not come back. Drink — and nothing you have learned will go to waste. Only remember: the raven loves a berry. — T.",
                "Каждое утро Мунин облетает мир, а к вечеру возвращается к Одину и рассказывает всё, что видел. Один боится, что однажды Мунин не вернётся. Выпей — и то, чему учился, не пропадёт даром. Только помни: ворон любит ягоду. — Т.");

            // The forest recipe has a single note, like meadow, and that note also states only
            // that the vine is used unmixed.
            Epi("forest",
                "The dark vine clings to the walls of the old towers, as if holding them up so they won't fall. Its wine is thick and closes wounds as well as any bandage. — T.",
                "Тёмная лоза цепляется за стены старых башен, будто держит их, чтобы не упали. Вино из неё густое и затягивает раны не хуже повязки. — Т.");
            Note("forest.1",
                "By the ruined towers in the thicket a vine climbs — dark and heavy. Add nothing to it: the forest knows what its wine should be. — T.",
                "У разрушенных башен в чаще вьётся лоза — тёмная, тяжёлая. Ничего к ней не добавляй: лес сам знает, каким быть его вину. — Т.");

            Epi("twilight",
                "A wine for a road that begins in the meadow and by nightfall leads into the forest. It gives a little strength and a little health. — T.",
                "Вино для дороги, что начинается на лугу, а к ночи заводит в лес. Понемногу даёт и сил, и здоровья. — Т.");
            // The shares are left out here; note 2 implies them only as an even balance between
            // the two vines, without giving a number.
            Note("twilight.1",
                "I mixed the vine from the gardens with the vine from the towers. What came out was something between day and night. The shares I don't remember — only that the second time it came out sour. — T.",
                "Я смешал лозу с огородов и лозу от башен. Вышло что-то между днём и ночью. Доли не помню — помню только, что второй раз вышла кислятина. — Т.");
            Note("twilight.2",
                "Twilight is when neither day nor night has the upper hand. So it is in the barrel. — T.",
                "Сумерки — это когда ни день, ни ночь не берёт верх. Так и в бочке. — Т.");

            // Blueforest is the forest counterpart of berrymeadow: a dark vine base with one
            // berry.
            Epi("blueforest",
                "Blueberries stain your hands, your lips and your wine. But after a cup, wounds close faster. — T.",
                "Черника красит руки, губы и вино. Зато после кружки раны затягиваются быстрее. — Т.");
            Note("blueforest.1",
                "Into the dark must I threw blueberries — they grow right there, under the same firs. The wine turned bluer than the night. How many? First fewer than needed, then more than needed. — T.",
                "В тёмное сусло я бросил черники — она растёт тут же, под теми же елями. Вино стало синее ночи. Сколько бросил? Сначала меньше, чем надо, потом больше, чем надо. — Т.");
            // The same three-to-one split as berrymeadow.2, stated as a quarter, i.e. one share
            // out of four: 9+3 in a batch of 12.
            Note("blueforest.2",
                "A forest berry is modest in wine: a quarter, no more. Three shares of vine hold the wine up, one share of berry gives it colour. — T.",
                "Лесная ягода в вине скромна: четверть, не больше. Три доли лозы держат вино, одна доля ягоды его красит. — Т.");

            // This recipe's epigraph and notes carry a different signature from most others; keep
            // the English and Russian signatures paired the same way.
            Epi("fart",
                "The best wine for oarsmen: after it the wind is always at your back. Well — at the back of whoever sits in front of you. — Bjarni",
                "Лучшее вино для гребцов: после него ветер всегда попутный. Правда, только для тех, кто сидит впереди тебя. — Бьярни");
            Note("fart.1",
                "Dark grapes, raspberries and blueberries —\nI drank this wine at the stern, and the longship\nran faster than the oarsmen could curse.\nHow much of each? Ask the wind. — Bjarni",
                "Тёмный виноград, малина да черника —\nпил я это вино на корме, и драккар\nшёл быстрее, чем гребцы успевали ругаться.\nСколько чего — спроси у ветра. — Бьярни");
            // Half dark vine, the other half split equally between two berries: a batch of 12
            // works out to 6, 3 and 3, a batch of 24 to 12, 6 and 6.
            Note("fart.2",
                "Half the barrel is dark vine, and the other half two berries share equally, like two oarsmen on one bench. And sit at the stern, not at the bow. — Bjarni",
                "Половина бочки — тёмная лоза, а другую половину делят две ягоды поровну, как два гребца одну скамью. И садись на корму, а не на нос. — Бьярни");

            Epi("dryspell",
                "Sailors take it to sea instead of a cloak. — T.",
                "Моряки берут его в плавание вместо плаща. — Т.");
            // Names the forest wine as the base and speaks of two additions; notes 2 and 3 are one
            // riddle each, one per addition.
            Note("dryspell.1",
                "Forest wine, pure, from the dark vine alone. But sailors put two different things into it — and then water runs off you as off a goose's back: into the downpour or into the river, all the same. — T.",
                "Лесное вино, чистое, из одной тёмной лозы. Но моряки кладут в него две разные вещи — и тогда с тебя вода как с гуся: хоть под ливень, хоть в реку. — Т.");
            Note("dryspell.2",
                "Tears of the pine,\nfood of the torch,\narmour of the hull\nagainst the salt wave. — Aud",
                "Слёзы сосны,\nпища факела,\nброня днища\nпротив солёной волны. — Ауд");
            Note("dryspell.3",
                "The goose's cloak\nthat the rain rolls off;\nwithout it the arrow is blind. — Aud",
                "Плащ гуся,\nс которого скатывается дождь;\nбез него стрела слепа. — Ауд");

            Epi("hearth",
                "When the wind howls behind the wall and greydwarfs knock at the door, pour this and sit closer to the fire. — T.",
                "Когда за стеной воет ветер, а грейдворфы стучат в дверь, налей этого и садись ближе к огню. — Т.");
            // Builds on the twilight blend with two additions; as in dryspell, notes 2 and 3 each
            // riddle one of them.
            Note("hearth.1",
                "Twilight blend, seasoned with two spices — a prickly one and a sweet one. With it an evening by the fire lasts longer, and in the morning you rise well rested. — T.",
                "Сумеречный купаж, сдобренный двумя пряностями — колючей и сладкой. С ним вечер у огня длится дольше, а утром встаёшь отдохнувшим. — Т.");
            Note("hearth.2",
                "A blue flame under the firs\nthat shines but gives no warmth,\nand pricks the hand that picks it. — Aud",
                "Синий огонёк под елями,\nчто светит, не грея,\nи колет руку, что его сорвёт. — Ауд");
            Note("hearth.3",
                "Gold guarded by stings\nin the abandoned houses of the meadows.\nTake it — and your nose will swell. — Aud",
                "Золото, что стерегут жала,\nв брошенных домах на лугах.\nОтнимешь — распухнет нос. — Ауд");

            Epi("rooted",
                "Drink it before you go down into a sunken crypt. Whoever strikes you — you'll stand. — T.",
                "Пей перед тем, как спускаться в затонувший склеп. Кто бы ни бил — устоишь. — Т.");
            // Repeats the blueforest ratio of one handful to three, so both notes must change
            // together if that proportion does.
            Note("rooted.1",
                "Blueberry forest wine — one handful of blueberries to three of the dark vine — but with a piece of the swamp thrown in. It tastes of peat. — T.",
                "Черничное лесное — на три горсти тёмной лозы горсть черники, — но с болотом в придачу. Вкус как у торфа. — Т.");
            Note("rooted.2",
                "The heart of the snag\nthat walks the bog\nand strikes like a falling tree. — Aud",
                "Сердце коряги,\nчто ходит по топи\nи бьёт, как падает дерево. — Ауд");
            Note("rooted.3",
                "In a sunken crypt I saw a warrior standing knee-deep in water, and no blow could move him. He drank a dark wine that smelled of the swamp — and stood like an oak. — T.",
                "В затонувшем склепе я видел воина: стоял по колено в воде, и ни один удар не мог сдвинуть его с места. Он пил тёмное вино, пахнущее болотом, — и стоял, как дуб. — Т.");

            // Sunny is a single-vine recipe like meadow and forest; its only note states that
            // nothing else is added.
            Epi("sunny",
                "Fulings don't drink wine. They simply don't know what grows under their own palisades. — T.",
                "Фулинги не пьют вина. Они просто не знают, что растёт у них под частоколом. — Т.");
            Note("sunny.1",
                "Beyond the mountains, where the grass is waist-high and the heat is fierce, a vine climbs by the fuling camps — golden as the sun. That vine alone and nothing else: such a wine is a sun in itself. — T.",
                "За горами, где трава по пояс и жара, у лагерей фулингов вьётся лоза — золотая, как солнце. Одна она, и больше ничего: такое вино само как солнце. — Т.");

            Epi("golden",
                "The strongest wine for a long road. Gold in the cup, not in the purse. — T.",
                "Самое сильное вино для долгой дороги. Золото в кружке, а не в кошеле. — Т.");
            Note("golden.1",
                "The sun vine and cloudberries from the plains — gold to gold. How many cloudberries, I can't say: I was fighting off mosquitoes the size of a crow at the time, and it wasn't berries I was counting. — T.",
                "Солнечная лоза и морошка с равнин — золото к золоту. Сколько морошки — не скажу: я тогда отбивался от комаров величиной с ворону и считал не ягоды. — Т.");
            // Three measures to one, the same split as berrymeadow.2 and blueforest.2: 9+3 at 12,
            // 27+9 at 36.
            Note("golden.2",
                "Three measures of vine, one measure of berry — and the wine comes out the colour of red gold. — T.",
                "Три меры лозы, одна мера ягоды — и вино выходит цвета червонного золота. — Т.");

            Epi("triple",
                "Three vines from three lands — meadow, forest and plains. Whoever has walked them all has earned this cup. — T.",
                "Три лозы из трёх земель — луга, леса и равнин. Кто прошёл их все, заслужил эту кружку. — Т.");
            // Triple joins the three vines named separately in the meadow, forest and sunny
            // entries.
            Note("triple.1",
                "I joined the three vines I found in this world — from the gardens, from the towers and from the fulings. The wine came out glorious, but only on the third try. — T.",
                "Я соединил три лозы, которые нашёл в этом мире, — с огородов, от башен и от фулингов. Вино вышло на славу, но только с третьего раза. — Т.");
            // Half of the first vine, the rest evenly between the other two: with 12 that is 6, 3
            // and 3; with 36 it is 18, 9 and 9.
            Note("triple.2",
                "Of the vine I started with — half. The other two share the rest equally. — T.",
                "Той лозы, с которой я начинал, — половина. Двум другим — поровну. — Т.");

            Epi("firefly",
                "Drink it, and you glow like rotten wood in the dark. But at night they can see you from the other end of the village. — Bjarni",
                "Выпил — и светишься, как гнилушка. Зато ночью тебя видно с другого конца деревни. — Бьярни");
            Note("firefly.1",
                "Pale grapes, sun grapes\nand cloudberries — that's the whole secret.\nI drank, and I twinkled all night,\nand the wolves took me for the moon. — Bjarni",
                "Светлый виноград, солнечный виноград\nда морошка — вот и вся тайна.\nВыпил я — и всю ночь мерцал,\nа волки думали, что я луна. — Бьярни");
            // Same half-and-two-equal-shares layout as triple.2, with the pale vine as the half
            // and the sun grapes and cloudberries named in firefly.1 as the two equal shares.
            Note("firefly.2",
                "Half of it pale vine, and the rest two golden ones share equally. — Bjarni",
                "Светлой лозы — половина, а остальное поровну делят двое золотых. — Бьярни");

            Epi("skinfaxi",
                "Drink it at dawn — and you will see the land to its very edge. — T.",
                "Выпей на рассвете — и увидишь землю до самого края. — Т.");
            // Names the sunny wine as the base and speaks of one addition, which note 2 gives as a
            // riddle.
            Note("skinfaxi.1",
                "Sunny wine, from the golden vine alone — and one addition from the same plains. — T.",
                "Солнечное вино, из одной золотой лозы, — и одна добавка с тех же равнин. — Т.");
            Note("skinfaxi.2",
                "Grain behind the palisade:\nthe little folk sow, and you reap.\nFrom it comes bread,\nand a wine against fire. — Aud",
                "Зерно за частоколом:\nкарлики сеют, а ты жнёшь.\nИз него и хлеб,\nи вино против огня. — Ауд");
            Note("skinfaxi.3",
                "Skinfaxi, the horse of Day, carries light over the world, and his mane lights up the earth. Whoever drinks this wine sees farther, and the land lays itself onto the map. A wine of one vine and one grain. — T.",
                "Скинфакси, конь Дня, несёт над миром свет, и грива его озаряет землю. Кто пьёт это вино, видит дальше, и земля сама ложится на карту. Вино из одной лозы и одного зерна. — Т.");

            Epi("freyja",
                "A valkyrie carried you into this world. This wine is so you are in no hurry to return to her arms. — T.",
                "Валькирия принесла тебя в этот мир. Это вино — чтобы не спешить обратно в её руки. — Т.");
            // Names the golden blend as the base and speaks of two additions, one riddled in each
            // of notes 2 and 3.
            Note("freyja.1",
                "Golden blend — and two tears: one cold, the other ringing. The valkyrie will one day carry whoever drinks it past the halls. But only once: after that Freyja won't look your way for a long while. — T.",
                "Золотой купаж — и две слезы: одна холодная, другая звонкая. Кто его пьёт, того валькирия однажды пронесёт мимо чертогов. Но лишь однажды: потом Фрейя долго не смотрит в твою сторону. — Т.");
            Note("freyja.2",
                "A tear of the mother of dragons\nwho builds her nest above the clouds.\nIt does not melt in your palm. — Aud",
                "Слеза матери драконов,\nчто вьёт гнездо над облаками.\nВ ладони она не тает. — Ауд");
            Note("freyja.3",
                "Freyja weeps red gold.\nGive the wine your gold as well —\nwhat rings in your purse\nand what the forest trader counts twice. — Aud",
                "Фрейя плачет красным золотом.\nДай вину и ты своё золото —\nто, что звенит в кошеле\nи что лесной торговец считает дважды. — Ауд");

            Epi("odin",
                "The Allfather feasts on wine alone. Pour some — and your stew can wait. — T.",
                "Всеотец пирует одним вином. Налей — и твоя похлёбка подождёт. — Т.");
            // Names the triple blend as the base and speaks of two additions; again notes 2 and 3
            // each carry one riddle.
            Note("odin.1",
                "Triple blend. Two additions, and both are about Odin: one about his sacrifice, the other about his retinue. Drink it — and you'll stay full longer. — T.",
                "Тройной купаж. Добавок две, и обе — об Одине: одна о его жертве, другая о его свите. Выпьешь — и сыт будешь дольше. — Т.");
            Note("odin.2",
                "The Allfather gave his eye to the well.\nYou give another's —\nhis who throws stones from behind the firs. — Aud",
                "Всеотец отдал свой глаз колодцу.\nТы отдай чужой —\nтого, кто кидает камни из-за ёлок. — Ауд");
            Note("odin.3",
                "Geri and Freki eat their fill from Odin's table.\nTake a tooth from their mountain kin\nthat howls on the snow beneath the moon. — Aud",
                "Гери и Фреки сыты с Одинова стола.\nВозьми зуб у их горного родича,\nчто воет на снегу под луной. — Ауд");

            Epi("loki",
                "Don't ask what's in this cup. Loki himself doesn't know. — Bjarni",
                "Не спрашивай, что в этой кружке. Локи и сам не знает. — Бьярни");
            // Six ingredients in equal shares: a batch of 12 gives 2 of each, 24 gives 4 and 36
            // gives 6. The text also rules out the ash berry.
            Note("loki.1",
                "Three vines and three berries — from the meadows, the forest and the plains — all in equal shares, none more than another. Only leave out the berry of the ash: even Loki is afraid of that one. — Bjarni",
                "Три лозы и три ягоды — с лугов, из леса и с равнин, — всего поровну, ни одной больше другой. Только пепельную ягоду не клади: её даже Локи боится. — Бьярни");
            Note("loki.2",
                "Loki's son holds the world in a ring.\nHis lesser kin rise from the waves in a storm\nand sink the ships.\nStrip off its armour. — Aud",
                "Сын Локи держит мир в кольце.\nЕго младшая родня встаёт из волн в бурю\nи топит ладьи.\nСдери с неё броню. — Ауд");
            Note("loki.3",
                "Three times I drank Loki's Gift. The first time the downpour didn't wet me, the second time I slipped away from death, and the third… better not to sing about the third. A young one jokes more often, an old one less. — Bjarni",
                "Пил я «Дар Локи» трижды. В первый раз не промок под ливнем, во второй ушёл от смерти, а в третий… про третий лучше не петь. Молодое шутит чаще, старое — реже. — Бьярни");

            Epi("ash",
                "The vine grows even here, where the earth burns. Its berries are sour and sweet, yet they smell of smoke, and its wine wakes the strength that spells are woven with. — T.",
                "Лоза растёт даже здесь, где горит земля. Ягоды её кисло-сладкие, но пахнут дымом, а вино будит силу, которой колдуют. — Т.");
            // Ash is the fourth single-vine base, and its note, like the other three, states that
            // nothing is added.
            Note("ash.1",
                "I have reached the ash. Here, among charred walls, a vine with dark berries climbs. Add nothing to it — the fire has added everything already. — T.",
                "Я дошёл до пепла. Здесь, среди обугленных стен, вьётся лоза с тёмными ягодами. Ничего к ней не добавляй — огонь уже добавил всё. — Т.");

            Epi("ashblend",
                "Forest and ash in one cup: it closes wounds and adds strength for sorcery. — T.",
                "Лес и пепел в одной кружке: раны затягивает и прибавляет силы для колдовства. — Т.");
            // Ashblend pairs the ash berries with the dark grapes of the forest recipe.
            Note("ashblend.1",
                "I mixed the ash berries with dark grapes — the last I had left from the Black Forest. — T.",
                "Пепельные ягоды я смешал с тёмным виноградом — последним, что у меня оставалось из Чёрного леса. — Т.");
            // Two ingredients in equal shares: 6 and 6 in a batch of 12, 18 and 18 in a batch of
            // 36.
            Note("ashblend.2",
                "Let neither the forest drown out the ash nor the ash the forest: equal shares. — T.",
                "Ни лес не перебьёт пепел, ни пепел — лес: поровну. — Т.");

            Epi("skald",
                "A song that is never sung alone. — Bjarni",
                "Песня, которую не поют в одиночку. — Бьярни");
            // Lists all four vines from the meadow, forest, sunny and ash entries; skald.2 sets
            // them equal, which is 3 of each in a batch of 12.
            Note("skald.1",
                "All four vines that grow in this world —\nfrom the gardens, the towers, the fulings and the ash —\nin one barrel. Drink, and you'll sing,\nand whoever drank with you will join in. — Bjarni",
                "Все четыре лозы, что растут в этом мире, —\nс огородов, от башен, от фулингов и из пепла —\nв одной бочке. Выпьешь — запоёшь,\nа кто пил с тобой — подхватит. — Бьярни");
            Note("skald.2",
                "In a good song no one is louder than another: all the voices sound in equal measure. — Bjarni",
                "В хорошей песне никто не громче другого: голоса звучат поровну. — Бьярни");

            Epi("volva",
                "This is my wine. I drink it when I need the staff to obey and the blood to answer. — Aud",
                "Это моё вино. Я пью его, когда нужно, чтобы посох слушался, а кровь отзывалась. — Ауд");
            // Names the ashen wine as the base with one addition from the mist, which note 2 gives
            // as a riddle.
            Note("volva.1",
                "Ashen wine, from the ash vine alone. But seeresses put something from the mist into it. — T.",
                "Пепельное вино, из одной пепельной лозы. Но вёльвы кладут в него кое-что из тумана. — Т.");
            Note("volva.2",
                "A wizard's cap\nthat glows in the mist\nwhere the dvergr light their lanterns. — Aud",
                "Колпак колдуна,\nчто светится в тумане\nтам, где дверги зажигают фонари. — Ауд");
            Note("volva.3",
                "Before the seiðr I drink it — and the spirits answer. Whoever casts with a staff or with blood will grow stronger. It needs one vine and one gift of the mist, nothing more. — Aud",
                "Перед сейдом я пью его — и духи отвечают. Кто колдует посохом или кровью, станет сильнее. Нужны одна лоза и один дар тумана, больше ничего. — Ауд");

            Epi("bloodash",
                "The Charred know no weariness. This wine is so you don't either, as long as you keep striking. — T.",
                "Обугленные не знают усталости. Это вино — чтобы и ты её не знал, пока бьёшь. — Т.");
            // Builds on ashblend's equal split plus one more ingredient, so changing ashblend's
            // proportion means updating this note too.
            Note("bloodash.1",
                "Ashen blend, forest and ash in equal shares, but it needs one more thing. I brought it from the swamps long ago, not yet knowing why. — T.",
                "Пепельный купаж, лес и пепел поровну, но в него нужно ещё кое-что. Я привёз это с болот давным-давно, ещё не зная зачем. — Т.");
            Note("bloodash.2",
                "A full sack of what\nthe swamp leeches drink.\nWring it into the wine —\nand the wine turns fierce. — Aud",
                "Полный мешок того,\nчто пьют болотные пиявки.\nВыжми его в вино —\nи вино станет злым. — Ауд");
            // Registration order matters only for duplicate keys, where the later write wins; a
            // new recipe block appended after this one behaves the same as one inserted anywhere
            // else.
            Note("bloodash.3",
                "This is the last thing I write. The Charred are coming, and I cannot get away. But every blow gives me back my strength, and I will stand a while yet… — T.",
                "Это последнее, что я пишу. Обугленные идут, и мне не уйти. Но каждый удар возвращает мне силы, и я ещё постою… — Т.");
        }
    }
}
