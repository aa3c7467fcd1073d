/*
 * Binds the winemaker's table cost and the chest-loot settings to the BepInEx config file, each
 * entry marked synced, and works out which container prefabs may hold records. That container set
 * is the built-in list plus ExtraContainers plus Lore.ApiContainers, deduplicated, with
 * ExcludedContainers removed. ContainerHashes caches the stable hashes of that set and rebuilds it
 * when either container string changes or when SyncedConfig.Changed clears the cache. ParseCost
 * splits a cost string into name and amount pairs and sets aside the entries it rejects. Until
 * Bind has run, the entries are null, and the container getters read them as empty strings.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Winemaking.Core;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// Настройки стола винодела и находок в сундуках. Все настройки серверные: рассылаются
/// при подключении, чтобы у всех игроков сервера было одинаково.
/// </summary>
internal static class TableConfig
{
	private const string TableSection = "WinemakerTable";
	private const string LootSection = "RecipeLoot";
	/// <summary>
	/// Written in the form ParseCost accepts, so the default cost parses into three pairs with
	/// nothing rejected.
	/// </summary>
	public const string DefaultCost = "Wood:10,DeerHide:2,Feathers:2";

	public static ConfigEntry<string> Cost;

	public static ConfigEntry<bool> LootEnabled;
	public static ConfigEntry<float> ChestChance;
	public static ConfigEntry<float> RecipeShare;
	public static ConfigEntry<float> OwnShare;
	public static ConfigEntry<float> PastShare;
	public static ConfigEntry<float> NextShare;
	public static ConfigEntry<bool> Preface;
	public static ConfigEntry<float> CraftChance;
	public static ConfigEntry<float> CraftRepeatChance;
	public static ConfigEntry<string> ExtraContainers;
	public static ConfigEntry<string> ExcludedContainers;

	public const float DefaultChestChance = 0.2f;

	/// <summary>
	/// Only the chance and share entries are limited to the range 0 to 1 through
	/// AcceptableValueRange; the cost, the container lists and the two switches carry no range.
	/// </summary>
	public static void Bind(ConfigFile config)
	{
		Cost = config.BindConfig(TableSection, "Cost", DefaultCost,
			Texts.Cfg("Cost of the winemaker's table: item prefab names and amounts, e.g. Wood:10,DeerHide:2,Feathers:2 (built with a hammer next to a workbench).", "Цена стола винодела: имена prefab-ов предметов и количество, например Wood:10,DeerHide:2,Feathers:2 (строится молотом рядом с верстаком)."),
			synced: true);

		LootEnabled = config.BindConfig(LootSection, "Enabled", true,
			Texts.Cfg("Recipes and winemaker's notes can be found in location chests (dungeons, ruins, camps, shipwrecks).", "В сундуках локаций (подземелья, руины, лагеря, затонувшие корабли) попадаются рецепты и записки винодела."),
			synced: true);
		ChestChance = config.BindConfig(LootSection, "ChestChance", DefaultChestChance,
			Texts.Cfg("Chance of a wine record in a chest: a recipe book or a winemaker's note, at most one per chest. Rolled once per chest, when it is first opened. Craft notes are rolled separately (CraftNoteChance).", "Шанс записи о вине в сундуке — книжицы рецепта или записки винодела, не больше одной на сундук. Бросок один раз на сундук, при первом открытии. Записки о ремесле разыгрываются отдельно (CraftNoteChance)."),
			synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
		RecipeShare = config.BindConfig(LootSection, "RecipeShare", 0.3f,
			Texts.Cfg("Share of full recipes among wine records (the rest are notes).", "Доля полных рецептов среди записей о винах (остальное — записки)."),
			synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
		OwnShare = config.BindConfig(LootSection, "OwnShare", 0.7f,
			Texts.Cfg("Weight of the wines of the biome where the chest stands. The weights are relative: only the ratio of OwnShare, PastShare and NextShare matters.", "Вес вин того биома, где стоит сундук. Веса относительные: важно только соотношение OwnShare, PastShare и NextShare."),
			synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
		PastShare = config.BindConfig(LootSection, "PastShare", 0.25f,
			Texts.Cfg("Weight of the wines of earlier biomes. The weights are relative: only the ratio of OwnShare, PastShare and NextShare matters.", "Вес вин более ранних биомов. Веса относительные: важно только соотношение OwnShare, PastShare и NextShare."),
			synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
		NextShare = config.BindConfig(LootSection, "NextShare", 0.05f,
			Texts.Cfg("Weight of the wines of the nearest later biome that has wines. The weights are relative: only the ratio of OwnShare, PastShare and NextShare matters.", "Вес вин ближайшего более позднего биома, где есть вина. Веса относительные: важно только соотношение OwnShare, PastShare и NextShare."),
			synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
		Preface = config.BindConfig(LootSection, "Preface", true,
			Texts.Cfg("Biomes without wines of their own (Mountains, Mistlands) are a preface to the next one: their share goes to notes (never full recipes) about the next biome's wines, and craft notes of the next biome can drop there. Off: their share goes to earlier wines.", "Биомы без своих вин (Горы, Туманные земли) — «предисловие» к следующему: их доля достаётся запискам (не полным рецептам) о винах следующего биома, и там же попадаются записки о ремесле следующего биома. Выкл.: их доля достаётся винам прошлых биомов."),
			synced: true);
		CraftChance = config.BindConfig(LootSection, "CraftNoteChance", 0.25f,
			Texts.Cfg("Chance of a craft note in a chest while the opener still has undiscovered craft notes available there (separate roll; the first undiscovered one in order drops).", "Шанс записки о ремесле в сундуке, пока у открывшего есть ненайденные записки, доступные там (отдельный бросок; выпадает первая по порядку из ненайденных)."),
			synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
		CraftRepeatChance = config.BindConfig(LootSection, "CraftNoteRepeatChance", 0.03f,
			Texts.Cfg("Chance of a random craft note (a repeat) once the opener has found all craft notes available there — for a second table and friends.", "Шанс случайной записки о ремесле (повтор), когда открывший нашёл все доступные там, — для второго стола и друзей."),
			synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
		ExtraContainers = config.BindConfig(LootSection, "ExtraContainers", "", Texts.Cfg("More chests that can hold records, in addition to the built-in list of vanilla location chests (dungeons, ruins, camps, shipwrecks, Deep North): prefab names, comma-separated. Don't add chests that players build: every new chest would roll for records again. Other mods can also add their chests through the API.", "Ещё сундуки, в которых бывают записи, — к встроенному списку сундуков ванильных локаций (подземелья, руины, лагеря, затонувшие корабли, Дальний север): имена prefab-ов через запятую. Не добавляйте сундуки, которые строят игроки: каждый новый сундук снова разыгрывал бы записи. Другие моды добавляют свои сундуки и через API."),
			synced: true);
		ExcludedContainers = config.BindConfig(LootSection, "ExcludedContainers", "", Texts.Cfg("Chests that never hold records: prefab names, comma-separated. Removes them from the built-in list, ExtraContainers and the chests of other mods (e.g. TreasureChest_meadows_buried).", "Сундуки, в которых записей не бывает: имена prefab-ов через запятую. Убирает их из встроенного списка, из ExtraContainers и из сундуков других модов (например, TreasureChest_meadows_buried)."),
			synced: true);

		// Clearing the cache forces the next ContainerHashes read to rebuild. Without this, new
		// names in Lore.ApiContainers would only be picked up after one of the two container
		// strings changes, because the cache check compares only those strings.
		SyncedConfig.Changed += () => { containerHashes = null; };
	}

	// --- сундуки-дарители: встроенные ванильные локации + ExtraContainers + API, минус ExcludedContainers ---
	public static readonly string[] BuiltInContainers =
	{
		// Медовые поляны
		"TreasureChest_meadows", "TreasureChest_meadows_01", "TreasureChest_meadows_02",
		"TreasureChest_meadows_buried", "TreasureChest_meadows_combat",
		// Чёрный лес
		"TreasureChest_blackforest", "TreasureChest_forestcrypt", "TreasureChest_fCrypt",
		"TreasureChest_forestcrypt_hildir", "TreasureChest_trollcave",
		// Болото
		"TreasureChest_swamp", "TreasureChest_sunkencrypt",
		// Горы
		"TreasureChest_mountains", "TreasureChest_mountaincave", "TreasureChest_mountaincave_hildir",
		// Равнины
		"TreasureChest_plains_stone", "TreasureChest_heath", "TreasureChest_heath_hildir",
		"TreasureChest_plainsfortress_hildir", "TreasureChest_dvergrtower", "TreasureChest_dvergrtown",
		"TreasureChest_dvergr_loose_stone",
		// Пепельные земли и Дальний север
		"TreasureChest_ashland_stone", "TreasureChest_charredfortress",
		"TreasureChest_deepnorth_village", "TreasureChest_morkhalla", "Morkhalla_ChestAncient",
		// Гробницы
		"TreasureChest_memorial_buried",
		// Дальний север
		"loot_deepNorth_Granary", "loot_deepNorth_TimberHall",
		// Затонувшие корабли
		"shipwreck_karve_chest", "shipwreck_vikingship_chest"
	};

	/// <summary>
	/// Null means the set must be rebuilt; it is set to null again on every synced config change.
	/// </summary>
	private static HashSet<int> containerHashes;
	/// <summary>
	/// The combined container strings that containerHashes was last built from.
	/// </summary>
	private static string containersRaw;

	public static HashSet<int> ContainerHashes
	{
		get
		{
			// The newline keeps the two strings apart in the comparison: Extra "a" with Excluded
			// "" gives "a\n", while Extra "" with Excluded "a" gives "\na", so moving a name from
			// one list to the other still counts as a change. An unbound config gives "\n".
			string raw = ExtraContainers?.Value + "\n" + ExcludedContainers?.Value;
			if (containerHashes == null || raw != containersRaw)
			{
				containersRaw = raw;
				// The set holds hashes of the names, not the names themselves, so callers must
				// test the GetStableHashCode of a prefab name. Two names with equal hashes
				// collapse into one entry.
				containerHashes = new HashSet<int>(ContainerNames.Select(n => n.GetStableHashCode()));
			}
			return containerHashes;
		}
	}

	public static IEnumerable<string> ContainerNames
	{
		get
		{
			// The exclusion is applied after Distinct over all three sources, so an excluded name
			// is removed whether it comes from the built-in list, the config or another mod.
			var excluded = new HashSet<string>(Names(ExcludedContainers?.Value));
			// The query is lazy. Both config strings are read when the getter runs, but
			// Lore.ApiContainers is read only when the result is enumerated.
			return BuiltInContainers.Concat(Names(ExtraContainers?.Value)).Concat(Lore.ApiContainers)
				.Distinct().Where(n => !excluded.Contains(n));
		}
	}

	private static IEnumerable<string> Names(string raw)
	{
		// Splits on comma, semicolon, space and newline, so "A, B;C" gives A, B and C. Tabs are
		// not separators, but Trim removes them at the ends, and any entry left blank after
		// trimming is dropped.
		return (raw ?? "").Split(new[] { ',', ';', ' ', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
			.Select(s => s.Trim()).Where(s => s.Length > 0);
	}

	/// <summary>
	/// Состав цены: "Имя prefab-а:кол-во" через запятую. Неверные записи (нет числа / не в 1–999)
	/// собираются отдельно в bad.
	/// </summary>
	public static List<KeyValuePair<string, int>> ParseCost(string raw, out List<string> bad)
	{
		var ok = new List<KeyValuePair<string, int>>();
		bad = new List<string>();
		// Only commas and semicolons separate entries here, so unlike Names a space does not split
		// an entry. Empty pieces such as those in "Wood:10,,Feathers:2" are skipped rather than
		// reported as bad.
		foreach (string token in (raw ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
		{
			string t = token.Trim();
			// The last colon divides the name from the amount, so "Wood:10" gives Wood and 10. A
			// missing colon gives -1 and a leading colon gives 0, and both fail the colon <= 0
			// test, so the entry is rejected.
			int colon = t.LastIndexOf(':');
			// NumberStyles.Integer accepts a sign and surrounding spaces, so "-3" parses and is
			// then rejected by n < 1. "1000" fails the upper bound, and a number too large for int
			// fails TryParse, so these entries also end up in bad.
			if (colon <= 0 || !int.TryParse(t.Substring(colon + 1).Trim(), NumberStyles.Integer,
					CultureInfo.InvariantCulture, out int n) || n < 1 || n > 999)
			{
				bad.Add(t);
				continue;
			}
			// The name is trimmed again, so "Wood : 10" gives Wood and 10. Duplicate names are not
			// merged: "Wood:1,Wood:2" yields two pairs. Whether the prefab exists is not checked
			// here.
			ok.Add(new KeyValuePair<string, int>(t.Substring(0, colon).Trim(), n));
		}
		return ok;
	}
}
