// Stand-in for the game's Localization and its string helpers: $tokens are replaced from the
// translations of the selected language ("[token]" when there is none), $1..$n by the words given.
using System;
using System.Collections.Generic;
using System.Text;

public partial class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new();
    private string m_language = "English";

    /// <summary>Forgets the instance (a new process).</summary>
    public static void Reset() => _instance = null;

    public string GetSelectedLanguage() => m_language;

    /// <summary>Loads a language: the game's words, then each added translation (Jotunn's part).</summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        Jotunn.Managers.LocalizationManager.Instance.LoadInto(this, language);
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word, out translated);

    public string Translate(string word) => m_translations.TryGetValue(word, out string t) ? t : "[" + word + "]";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '$' && i + 1 < text.Length && IsWordChar(text[i + 1]) && !char.IsDigit(text[i + 1]))
            {
                int start = i + 1, end = start;
                while (end < text.Length && IsWordChar(text[end])) end++;
                sb.Append(Translate(text.Substring(start, end - start)));
                i = end;
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) s = s.Replace("$" + (i + 1), words[i]);
        return s;
    }

    public string GetBoundKeyString(string key, bool emptyIfNotBound = false) => "[" + key + "]";

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h = (h ^ c) * 16777619; }
            return (int)h;
        }
    }
}
