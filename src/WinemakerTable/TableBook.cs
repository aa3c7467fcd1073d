using System.Collections.Generic;
using System.Linq;
using System.Text;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// Стопка записей на столе винодела: рецепты вин, записки и книжицы, каждая не больше одного раза.
/// Формат — строки "r|микс|вино|день|автор", "n|записка|день|автор", "b|вино|день|автор",
/// первая строка — версия. Записи, чей ключ больше не распознаётся, — «сохранённые страницы»:
/// они остаются в стопке как есть. Книга неизвестной версии не перезаписывается.
/// </summary>
internal sealed class TableBook
{
	/// <summary>
	/// ZDO key under which the serialized stack is stored; Version is the first line of every
	/// serialized book.
	/// </summary>
	public const string Key = "winemaking_table_book";
	public const string Version = "1";

	public sealed class Entry
	{
		public string Id; // id предмета: вина / записки
		public string MixKey; // для рецепта — ключ смеси
		public int Day;
		public string Author; // кто принёс
	}

	public readonly Dictionary<string, Entry> Recipes = new();
	public readonly Dictionary<string, Entry> Notes = new();
	public readonly Dictionary<string, Entry> Books = new();

	/// <summary>
	/// Holds both lines that failed to parse into a dictionary and, for a book of unknown version,
	/// every non-empty line after the first.
	/// </summary>
	private readonly List<string> _kept = new(); // строки, чьи ключи больше не распознаются
	/// <summary>
	/// Every non-empty line of a version-1 book in file order, parsed or not, so Serialize writes
	/// unrecognised lines back unchanged.
	/// </summary>
	private readonly List<string> _order = new();  // строки записей, хранимые как есть

	/// <summary>
	/// Set only by Parse when the first line differs from Version; Serialize then returns null.
	/// </summary>
	public bool UnknownFormat { get; private set; } // книга из будущей версии — не пишем поверх

	public int KeptCount { get { return _kept.Count; } }
	public bool IsEmpty { get { return _order.Count == 0 && _kept.Count == 0; } }

	public static TableBook Parse(string raw)
	{
		var b = new TableBook();
		if (string.IsNullOrEmpty(raw))
			return b;
		var lines = raw.Split('\n');
		// A trailing "\r" or any other first line makes the whole book unknown, so its lines are
		// kept but never written back.
		if (lines[0] != Version)
		{
			b._kept.AddRange(lines.Skip(1).Where(l => l.Length > 0));
			b.UnknownFormat = true;
			return b;
		}
		for (int i = 1; i < lines.Length; i++)
		{
			var l = lines[i];
			if (l.Length == 0)
				continue;
			// The line is added to _order before parsing so a rejected line still keeps its place
			// on write-back.
			b._order.Add(l);
			if (!b.TryAdd(l))
				b._kept.Add(l);
		}
		return b;
	}

	private bool TryAdd(string line)
	{
		// Limit 5 keeps any '|' inside the author field of a recipe line, e.g. "r|k|w|3|a|b" gives
		// author "a|b".
		var p = line.Split(new[] { '|' }, 5);
		if (p[0] == "r" && p.Length == 5 && int.TryParse(p[3], System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out int day))
		{
			var w = Lore.Wine(p[2]);
			// A wine whose JournalKey no longer matches the stored mix key is rejected, so the
			// line stays only as a kept page.
			if (w == null || w.JournalKey != p[1] || Recipes.ContainsKey(w.Id))
				return false; // неизвестный/устаревший id или рецепт уже есть
			Recipes[w.Id] = new Entry { Id = w.Id, MixKey = p[1], Day = day, Author = p[4] };
			return true;
		}
		if (p[0] == "n" && p.Length >= 4 && int.TryParse(p[2], System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out day))
		{
			// Re-split with limit 4 so the author of a note or book line keeps any '|' it
			// contains.
			var pp = line.Split(new[] { '|' }, 4);
			var n = Lore.Note(pp[1]);
			if (n == null || Notes.ContainsKey(n.Id))
				return false;
			Notes[n.Id] = new Entry { Id = n.Id, Day = day, Author = pp[3] };
			return true;
		}
		if (p[0] == "b" && p.Length >= 4 && int.TryParse(p[2], System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out day))
		{
			var pp = line.Split(new[] { '|' }, 4);
			var w = Lore.Wine(pp[1]);
			if (w == null || Books.ContainsKey(w.Id))
				return false;
			Books[w.Id] = new Entry { Id = w.Id, Day = day, Author = pp[3] };
			return true;
		}
		return false;
	}

	/// <summary>Есть ли запись, лежит она в стопке или в «сохранённых страницах».</summary>
	private bool HasRaw(string kind, string id, string mixKey = null) =>
		_order.Concat(_kept).Any(l =>
			l.StartsWith(kind + "|", System.StringComparison.Ordinal)
			&& Field(l, kind == "r" ? 2 : 1) == id
			&& (mixKey == null || Field(l, 1) == mixKey));

	/// <summary>
	/// Splits without a limit, so a field index counts every '|', including ones inside the author;
	/// returns null past the end.
	/// </summary>
	private static string Field(string line, int index)
	{
		var p = line.Split('|');
		return index < p.Length ? p[index] : null;
	}

	/// <summary>
	/// HasRaw also matches kept pages, so a recipe kept as raw text still blocks adding the same
	/// wine and mix again.
	/// </summary>
	public bool HasRecipe(WineLore w) => w != null && (Recipes.ContainsKey(w.Id) || HasRaw("r", w.Id, w.JournalKey));
	public bool HasNote(string id) => Notes.ContainsKey(id) || HasRaw("n", id, null);
	public bool HasBook(string id) => Books.ContainsKey(id) || HasRaw("b", id, null);

	/// <summary>
	/// Что подписывать на бумаге: имя принесшего, лишь бы влезло в одну строку стопки —
	/// разделитель "|", переводы строк и управляющие знаки заменяются пробелом, длиннее
	/// 40 знаков обрезается. А не представился — «?».
	/// </summary>
	public static string CleanAuthor(string name)
	{
		if (string.IsNullOrEmpty(name))
			return "?";
		var sb = new StringBuilder();
		foreach (char c in name)
			sb.Append(c == '|' || c == '\n' || c == '\r' || char.IsControl(c) ? ' ' : c);
		string s = sb.ToString().Trim();
		// The 40-character cut is applied after trimming, so an all-space or all-control name
		// still becomes "?".
		return s.Length > 0 ? (s.Length > 40 ? s.Substring(0, 40) : s) : "?";
	}

	public bool AddRecipe(WineLore w, int day, string author)
	{
		if (w == null || HasRecipe(w))
			return false;
		string a = CleanAuthor(author);
		// Day is written with the invariant culture to match the invariant parse in TryAdd.
		_order.Add("r|" + w.JournalKey + "|" + w.Id + "|" + day.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + a);
		Recipes[w.Id] = new Entry { Id = w.Id, MixKey = w.JournalKey, Day = day, Author = a };
		return true;
	}

	public bool AddNote(LoreNote n, int day, string author)
	{
		if (n == null || HasNote(n.Id))
			return false;
		string a = CleanAuthor(author);
		_order.Add("n|" + n.Id + "|" + day.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + a);
		Notes[n.Id] = new Entry { Id = n.Id, Day = day, Author = a };
		return true;
	}

	public bool AddBook(WineLore w, int day, string author)
	{
		if (w == null || HasBook(w.Id))
			return false;
		string a = CleanAuthor(author);
		_order.Add("b|" + w.Id + "|" + day.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + a);
		Books[w.Id] = new Entry { Id = w.Id, Day = day, Author = a };
		return true;
	}

	/// <summary>Показывать ли эпиграф вина: он у вина есть и книжица о нём лежит в стопке.</summary>
	public bool ShowsEpigraph(WineLore w) => w != null && w.EpigraphToken != null && Books.ContainsKey(w.Id);

	/// <summary>Стопка одной строкой с версией в начале; книгу неизвестного формата не пишем (null).</summary>
	public string Serialize()
	{
		// Returning null tells the caller not to overwrite a book this version cannot read.
		if (UnknownFormat)
			return null;
		var sb = new StringBuilder(Version);
		foreach (string l in _order)
			sb.Append('\n').Append(l);
		return sb.ToString();
	}

	public static WineLore CheckRecipe(string mixKey, string recipeId)
	{
		var w = Lore.Wine(recipeId);
		// Вино должно быть из этой смеси, и ключ должен снова вести к нему — иначе это
		// отредактированная цифра, а не проверка «та ли смесь».
		if (w == null || w.JournalKey != mixKey || !TryParseKey(mixKey, out var counts, out var adds))
			return null;
		var ev = WineRecipe.Evaluate(counts, adds);
		return ev != null && ev.Kind != WineKind.Spoiled && ev.Id == recipeId ? w : null;
	}

	/// <summary>
	/// Разбор ключа смеси: семь долей фруктов через дефис ("1-1-0-…") и добавки
	/// через запятую ("+sugar:1,melon:2"); форма "фрукт:доля,…" тоже принимается.
	/// Числа — только цифры: никаких знаков.
	/// </summary>
	public static bool TryParseKey(string key, out int[] counts, out int[] adds)
	{
		counts = new int[Fruit.Count];
		adds = AdditiveCounts.New();
		if (string.IsNullOrEmpty(key))
			return false;
		var fruits = key;
		// Only the first '+' splits fruits from additives; a second '+' ends up inside an additive
		// name.
		int plus = key.IndexOf('+');
		if (plus >= 0)
		{
			fruits = key.Substring(0, plus);
			foreach (string part in key.Substring(plus + 1).Split(','))
			{
				// LastIndexOf lets an id contain ':'; colon > 0 rejects an empty id, and a missing
				// colon gives null.
				int colon = part.LastIndexOf(':');
				Additive a = colon > 0 ? Additive.ById(part.Substring(0, colon)) : null;
				// NumberStyles.None accepts digits only, so "-1", "+1" and " 1" all fail; additive
				// counts must be at least 1.
				if (a == null || !int.TryParse(part.Substring(colon + 1), System.Globalization.NumberStyles.None,
						System.Globalization.CultureInfo.InvariantCulture, out int n) || n < 1)
					return false;
				adds[a.Index] = n;
			}
		}
		var numbers = fruits.Split('-');
		// Seven dash-separated numbers are read positionally; with any ':' present the named form
		// below is used instead.
		if (numbers.Length == Fruit.LegacyCount && fruits.IndexOf(':') < 0)
		{
			for (int i = 0; i < numbers.Length; i++)
			{
				if (!int.TryParse(numbers[i], System.Globalization.NumberStyles.None,
						System.Globalization.CultureInfo.InvariantCulture, out int n))
					return false;
				// Zero is allowed per fruit in the positional form, but the total must be above
				// zero.
				counts[i] = n;
			}
			// An all-zero mix like "0-0-0-0-0-0-0" is rejected.
			return counts.Sum() > 0;
		}
		foreach (string part in fruits.Split(','))
		{
			int colon = part.LastIndexOf(':');
			Fruit f = colon > 0 ? Fruit.ById(part.Substring(0, colon)) : null;
			if (f == null || !int.TryParse(part.Substring(colon + 1), System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out int n) || n < 1)
				return false;
			// A fruit named twice keeps its last count rather than adding them up.
			counts[f.Index] = n;
		}
		return counts.Sum() > 0;
	}

	/// <summary>Есть ли на столе страница о ремесле (основная книга ремесла есть всегда).</summary>
	public bool HasCraftPage(string pageId) => pageId == Lore.BookPageId || Notes.ContainsKey(pageId);

	/// <summary>Сколько записок об этом вине лежит в стопке.</summary>
	public int NotesOf(WineLore w) => w.Notes.Count(n => Notes.ContainsKey(n.Id));
}
