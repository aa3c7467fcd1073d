using System;
using HarmonyLib;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.JokeWines;

/// <summary>
/// The visual signature of a joke wine. It is written to the drinker's ZDO, so every nearby
/// player sees it and not only the drinker. All level logic lives in <see cref="FireflyTiers"/>.
/// </summary>
internal static class JokeFxState
{
    public const int MaxStars = 3;
    /// <summary>A difference this large between the remaining time and the stored end counts
    /// as a jump in world time.</summary>
    public const double ResyncSeconds = 3.0;
    /// <summary>
    /// Static and shared by every character, so Resync runs at most once a second per client, not
    /// once per character.
    /// </summary>
    private static float s_nextResync;

    /// <summary>Extra work on every tick of the owner's client.</summary>
    internal static Action<Character, SE_Wine> OwnerTickHook;

    /// <summary>Stars clamped to 0..MaxStars.</summary>
    public static int ClampStars(int stars) => stars < 0 ? 0 : stars > MaxStars ? MaxStars : stars;

    /// <summary>The wine's star level stored on a player's ZDO, 0 without one.</summary>
    public static int Stars(ZDO zdo) => zdo == null ? 0 : ClampStars(zdo.GetInt(KeyStars, 0));

    /// <summary>
    /// Server time in milliseconds, 0 when there is no network instance.
    /// </summary>
    public static long NowMs => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0;

    public static ZDO OwnZdo(Character c)
    {
        // Only players carry the effect, and only the owner's client may write the ZDO.
        if (c == null || !(c is Player)) return null;
        var nz = c.GetComponent<ZNetView>();
        return nz != null && nz.IsValid() && nz.IsOwner() ? nz.GetZDO() : null;
    }

    internal static void OnWineStarted(Character c, SE_Wine se)
    {
        var zdo = OwnZdo(c);
        if (zdo == null) return;

        if (se.m_jokeKind == (int)JokeEffect.None)
        {
            Clear(zdo); // an ordinary wine takes over the glow, too
            return;
        }
        var now = NowMs;
        zdo.Set(KeyFx, se.m_jokeKind);
        zdo.Set(KeyStart, now);
        // A ttl of 600 s stores an end 600000 ms after the start.
        zdo.Set(KeyEnd, now + (long)(se.m_ttl * 1000));
        // The seed is drawn from 1 upwards, so a stored seed is never 0.
        zdo.Set(KeySeed, UnityEngine.Random.Range(1, int.MaxValue));
        zdo.Set(KeyStars, ClampStars(se.m_wineStars));
        // -1 means no song is running.
        zdo.Set(KeySing, -1);
        zdo.Set(KeySingStop, -1);
        WinemakingPlugin.Log.LogInfo($"wine fx: {(JokeEffect)se.m_jokeKind} stars {ClampStars(se.m_wineStars)} for {se.m_ttl:F0} s on {(c as Player)?.GetPlayerName()}");
    }

    internal static void OnWineStopped(Character c, SE_Wine se)
    {
        var zdo = OwnZdo(c);
        if (zdo != null && se.m_jokeKind != (int)JokeEffect.None) // a joke wine ending takes the glow along
            Clear(zdo);
    }

    private static void Clear(ZDO zdo)
    {
        // Avoids rewriting keys on a ZDO that holds no effect.
        if (zdo.GetInt(KeyFx, 0) == (int)JokeEffect.None) return; // nothing to clear
        zdo.Set(KeyFx, (int)JokeEffect.None);
        zdo.Set(KeyEnd, 0L);
        zdo.Set(KeyStars, 0);
        zdo.Set(KeySing, -1); // a song ends with the wine
    }

    /// <summary>
    /// True while the local player sleeps or the world skips time. The stamps are not rolled
    /// along during that time.
    /// </summary>
    public static bool WorldSleeping =>
        (Player.m_localPlayer != null && Player.m_localPlayer.IsSleeping()) ||
        (EnvMan.instance != null && EnvMan.instance.IsTimeSkipping());

    internal static void OwnerTick(Character c, SE_Wine se)
    {
        // Uses local frame time, so the once-a-second throttle is unaffected by jumps in world
        // time.
        if (UnityEngine.Time.time >= s_nextResync)
        {
            s_nextResync = UnityEngine.Time.time + 1f;
            Resync(c, se);
        }
        OwnerTickHook?.Invoke(c, se);
    }

    /// <summary>
    /// A jump in world time moves the stored stamps along, so the effect keeps its remaining time.
    /// This only happens when the jump is more than a blink.
    /// </summary>
    private static void Resync(Character c, SE_Wine se)
    {
        var zdo = OwnZdo(c);
        // While the world sleeps or skips time, the stamps stay where they are.
        if (zdo == null || zdo.GetInt(KeyFx, 0) == (int)JokeEffect.None || WorldSleeping) return;

        var end = zdo.GetLong(KeyEnd, 0L);
        var nowEnd = NowMs + (long)(se.RemainingSeconds * 1000f);
        var drift = nowEnd - end;
        // Drift within 3 s is left alone.
        if (Math.Abs(drift) <= ResyncSeconds * 1000) return;

        // Start moves by the same drift as end, so the elapsed time and everything scheduled from
        // start shift together.
        zdo.Set(KeyStart, zdo.GetLong(KeyStart, 0L) + drift);
        zdo.Set(KeyEnd, nowEnd);
        WinemakingPlugin.Log.LogInfo($"wine fx: world time jumped {drift / 1000.0:F0} s, effect data shifted ({se.RemainingSeconds:F0} s left)");
    }

    /// <summary>
    /// Stable hashes give every client the same integer keys.
    /// </summary>
    public static readonly int KeyFx = "winemaking_wine_fx".GetStableHashCode();
    public static readonly int KeyStart = "winemaking_wine_fx_start".GetStableHashCode();
    public static readonly int KeyEnd = "winemaking_wine_fx_end".GetStableHashCode();
    public static readonly int KeySeed = "winemaking_wine_fx_seed".GetStableHashCode();
    public static readonly int KeyStars = "winemaking_wine_fx_stars".GetStableHashCode();
    /// <summary>The song's own keys.</summary>
    public static readonly int KeySing = "winemaking_wine_sing".GetStableHashCode();
    public static readonly int KeySingStop = "winemaking_wine_sing_stop".GetStableHashCode();
}
