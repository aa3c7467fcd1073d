using System.Globalization;
using UnityEngine;

namespace Winemaking.Ui;

/// <summary>
/// Numbers, percentages and day counts for the book pages. In Russian the decimal point becomes a
/// comma and day counts take the matching plural form.
/// </summary>
internal static class Fmt
{
    public static bool Russian => Localization.instance != null &&
                                  Localization.instance.GetSelectedLanguage() == "Russian";

    public static string Num(float x)
    {
        // Rounds to two decimals using the invariant culture, so 1.456 becomes "1.46", or "1,46"
        // in Russian.
        var s = (Mathf.Round(x * 100f) / 100f).ToString("0.##", CultureInfo.InvariantCulture);
        return Russian ? s.Replace('.', ',') : s;
    }

    /// <summary>
    /// Russian puts a space before the percent sign.
    /// </summary>
    public static string Pct(float share) => Num(share * 100f) + (Russian ? " %" : "%");

    public static string Days(float days) =>
        Russian ? Num(days) + " " + RuPlural(days, "день", "дня", "дней") :
        Num(days) + (Num(days) == "1" ? " day" : " days");

    public static string GameDays(float days) =>
        Russian
            ? Num(days) + " " + RuPlural(days, "игровой день", "игровых дня", "игровых дней", "игрового дня")
            : Num(days) + (Num(days) == "1" ? " game day" : " game days");

    /// <summary>
    /// Picks the Russian plural form for a count. A fractional count takes its own form, or the
    /// form for a few when none is given.
    /// </summary>
    public static string RuPlural(float x, string one, string few, string many, string fraction = null)
    {
        // The count is rounded to two decimals, as Num shows it; counts within 0.001 of a whole
        // number are then treated as whole. For example, 2.5 takes the fraction form.
        x = Mathf.Round(x * 100f) / 100f;
        if (Mathf.Abs(x - Mathf.Round(x)) > 0.001f) return fraction ?? few;
        // The sign is dropped here, before the integer rules apply.
        return RuPlural(Mathf.RoundToInt(Mathf.Abs(x)), one, few, many);
    }

    public static string RuPlural(int n, string one, string few, string many)
    {
        // Examples: 1 and 21 take "one", 11 takes "many", 2–4 and 22 take "few", 12–14 take
        // "many".
        var mod = n % 10;
        var mod100 = n % 100;
        if (mod == 1 && mod100 != 11) return one;
        if (mod is >= 2 and <= 4 && mod100 is < 12 or > 14) return few;
        return many;
    }
}
