/*
 * Turns configuration into wine parameters, serializes them as a semicolon-separated key=value
 * string, and parses such strings back. Parsed strings are accepted only if every key is present,
 * parses under the invariant culture and passes IsValid. The three per-level arrays are indexed by
 * star level 0 (young) to 3. Level maps an aging time in seconds to a star level, and Threshold
 * gives the time at which a level begins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Winemaking.Features.Fermentation;

// runtime values of the wine parameters, built from the configuration and serialized to a string;
// parsed values are validated before use.
// The star level is reached by aging: 0 = young, 1–3 = aged past the given thresholds.
internal sealed class WineParams
{
    /// <summary>
    /// Seconds, kept as 1 ≤ T1 ≤ T2 ≤ T3 by both FromConfig and IsValid.
    /// </summary>
    public long T1, T2, T3; // aging thresholds (seconds)
    public readonly int[] GoodSeconds = new int[4]; // the effect after drinking the wine, in each star separately
    public readonly int[] JokeSeconds = new int[4];
    public readonly float[] Strength = new float[4];

    // builds the parameters from the configuration, keeping the thresholds non-decreasing
    public static WineParams FromConfig()
    {
        float day = FermentationConfig.DaySeconds;
        var p = new WineParams();
        float d1 = FermentationConfig.AgingDaysStar1.Value;
        // Each day count is raised to at least the previous one, so configured days 3, 2, 5 become
        // 3, 3, 5.
        float d2 = Mathf.Max(d1, FermentationConfig.AgingDaysStar2.Value);
        float d3 = Mathf.Max(d2, FermentationConfig.AgingDaysStar3.Value);
        // The result is at least 1 even when the configured days are zero or negative; T2 and T3
        // are clamped again after rounding to keep the order.
        p.T1 = Math.Max(1L, (long)Math.Round(d1 * day));
        p.T2 = Math.Max(p.T1, (long)Math.Round(d2 * day));
        p.T3 = Math.Max(p.T2, (long)Math.Round(d3 * day));
        p.GoodSeconds[0] = Sec(FermentationConfig.MinutesYoung.Value);
        p.GoodSeconds[1] = Sec(FermentationConfig.MinutesStar1.Value);
        p.GoodSeconds[2] = Sec(FermentationConfig.MinutesStar2.Value);
        p.GoodSeconds[3] = Sec(FermentationConfig.MinutesStar3.Value);
        p.JokeSeconds[0] = Sec(FermentationConfig.JokeMinutesYoung.Value);
        p.JokeSeconds[1] = Sec(FermentationConfig.JokeMinutesStar1.Value);
        p.JokeSeconds[2] = Sec(FermentationConfig.JokeMinutesStar2.Value);
        p.JokeSeconds[3] = Sec(FermentationConfig.JokeMinutesStar3.Value);
        // Young wine always has strength 1; the others are clamped to the same 0.1…MaxStrength
        // range that IsValid checks.
        p.Strength[0] = 1f;
        p.Strength[1] = Mathf.Clamp(FermentationConfig.StrengthStar1.Value, 0.1f, FermentationConfig.MaxStrength);
        p.Strength[2] = Mathf.Clamp(FermentationConfig.StrengthStar2.Value, 0.1f, FermentationConfig.MaxStrength);
        p.Strength[3] = Mathf.Clamp(FermentationConfig.StrengthStar3.Value, 0.1f, FermentationConfig.MaxStrength);
        return p;
    }

    /// <summary>
    /// Rounds to whole seconds and clamps to 1…MaxMinutes·60, so 2.5 minutes gives 150 and 0 or a
    /// negative value gives 1.
    /// </summary>
    private static int Sec(float minutes) => Mathf.Clamp(Mathf.RoundToInt(minutes * 60f), 1, Mathf.RoundToInt(FermentationConfig.MaxMinutes * 60f));

    public string Serialize()
    {
        var sb = new StringBuilder();
        // Produces for example "t1=…;t2=…;t3=…;g0=…;j0=…;s0=…" through level 3; strengths use the
        // "R" format so that parsing returns the same float.
        sb.Append("t1=").Append(T1).Append(";t2=").Append(T2).Append(";t3=").Append(T3);
        for (var l = 0; l < 4; l++)
        {
            sb.Append(";g").Append(l).Append('=').Append(GoodSeconds[l]);
            sb.Append(";j").Append(l).Append('=').Append(JokeSeconds[l]);
            sb.Append(";s").Append(l).Append('=').Append(Strength[l].ToString("R", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    // parses a serialized string; all keys must be present and the result must be valid
    public static bool TryParse(string s, out WineParams p)
    {
        p = null;
        if (string.IsNullOrEmpty(s)) return false;
        var dictionary = new Dictionary<string, string>();
        // Segments without '=' or with an empty key are skipped, a repeated key keeps its last
        // value, and a value may itself contain '='.
        foreach (string item in s.Split(';'))
        {
            int separator = item.IndexOf('=');
            if (separator > 0)
            {
                dictionary[item.Substring(0, separator)] = item.Substring(separator + 1);
            }
        }
        var parsedParams = new WineParams();
        if (!TryLong(dictionary, "t1", out parsedParams.T1) || !TryLong(dictionary, "t2", out parsedParams.T2) || !TryLong(dictionary, "t3", out parsedParams.T3))
        {
            return false;
        }
        for (int i = 0; i < 4; i++)
        {
            if (!TryInt(dictionary, "g" + i, out parsedParams.GoodSeconds[i]) || !TryInt(dictionary, "j" + i, out parsedParams.JokeSeconds[i]) || !TryFloat(dictionary, "s" + i, out parsedParams.Strength[i]))
            {
                return false;
            }
        }
        // The ranges depend on the current MaxMinutes and MaxStrength, so a string valid under one
        // configuration can be rejected under another.
        if (!parsedParams.IsValid(out _)) return false;     // validated values only
        p = parsedParams;
        return true;
    }

    // checks the thresholds, effect durations and strengths of all levels
    public bool IsValid(out string error)
    {
        // T3 is also capped at 31536000 seconds.
        if (T1 < 1 || T2 < T1 || T3 < T2 || T3 > 31536000L)
        {
            error = $"bad aging thresholds {T1}/{T2}/{T3}";
            return false;
        }
        int maxDuration = Mathf.RoundToInt(FermentationConfig.MaxMinutes * 60f);
        for (int i = 0; i < 4; i++)
        {
            if (GoodSeconds[i] < 1 || GoodSeconds[i] > maxDuration || JokeSeconds[i] < 1 || JokeSeconds[i] > maxDuration)
            {
                error = $"bad effect duration at level {i}";
                return false;
            }
            // The NaN check is needed because comparisons with NaN are false, so NaN would pass
            // the range tests.
            if (float.IsNaN(Strength[i]) || Strength[i] < 0.1f || Strength[i] > FermentationConfig.MaxStrength)
            {
                error = $"bad strength at level {i}";
                return false;
            }
        }
        error = null;
        return true;
    }

    // the star level = the highest threshold reached
    public int Level(long aged)
    {
        // With T1=100, T2=200, T3=300: aged 50 gives 0, 150 gives 1, 299 gives 2, and 300 or more
        // gives 3; negative ages give 0.
        if (aged < T3)
        {
            if (aged >= T2) return 2;
            return aged >= T1 ? 1 : 0;
        }
        return 3;
    }

    // the threshold value of the star level
    public long Threshold(int level) => level switch { <= 0 => 0, 1 => T1, 2 => T2, _ => T3 };

    // ─────────────────── helper readings — invariant culture ───────────────────

    private static bool TryLong(Dictionary<string, string> d, string k, out long v)
    {
        // A missing key or unparsable text makes this return false with v at 0.
        v = 0L;
        return d.TryGetValue(k, out string s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }

    private static bool TryInt(Dictionary<string, string> d, string k, out int v)
    {
        v = 0;
        return d.TryGetValue(k, out string s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }

    private static bool TryFloat(Dictionary<string, string> d, string k, out float v)
    {
        v = 0f;
        return d.TryGetValue(k, out string s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
