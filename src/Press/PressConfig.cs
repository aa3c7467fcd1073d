/*
 * Binds the press tuning values to the BepInEx config under one section, each with an allowed
 * range, and then upgrades old default values once. Bind must run before anything reads these
 * entries, because every ConfigEntry field stays null until it does. MigrateDefaults depends on
 * the entries already being bound: it replaces values still equal to the old defaults and stamps a
 * version number so it never runs twice. The helpers turn a batch size into work and portions, and
 * a jump's air time into a landing weight.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Press;

/// <summary>
/// Pressing tuning.
/// </summary>
internal static class PressConfig
{
    /// <summary>
    /// Every entry uses this section, including the hidden DefaultsVersion key, so renaming it
    /// would also orphan the stored migration version.
    /// </summary>
    private const string Section = "Press";

    /// <summary>
    /// AirFactor divides a jump's air time by this value, so 0.9 s gives ×1 and 1.35 s gives 1.35 /
    /// 0.9 = ×1.5.
    /// </summary>
    public const float ReferenceAirTime = 0.9f;   // the jump that counts for ×1 on landing points
    /// <summary>
    /// Air factor bounds. A 0.2 s hop gives 0.22 and is raised to 0.5; a 3 s fall gives 3.33 and is
    /// cut to 2. MaxLandingWeight writes 2f literally, so it must be kept equal to MaxAirFactor.
    /// </summary>
    public const float MinAirFactor = 0.5f;
    public const float MaxAirFactor = 2f;
    public const float RunUpGrace = 0.35f;

    /// <summary>
    /// There are entries only for batches of 12, 24 and 36 fruits. WorkFor and PortionsFor read
    /// them through a switch on exactly these counts.
    /// </summary>
    public static ConfigEntry<float> Work12, Work24, Work36;
    public static ConfigEntry<int> Portions12, Portions24, Portions36;
    public static ConfigEntry<float> PointsPerMeter;
    public static ConfigEntry<float> MaxCountedRunSpeed, PointsPerLanding;
    public static ConfigEntry<float> RunUpMeters, RunUpLandingMultiplier;
    public static ConfigEntry<float> LandingCooldown;
    public static ConfigEntry<float> MaxPointsPerSecond; // per player
    public static ConfigEntry<float> MinRunSpeed;

    // version of the written default values, for upgrading old config files
    private static ConfigEntry<int> _defaultsVersion;

    /// <summary>
    /// Binds every entry first and migrates last, because MigrateDefaults reads PointsPerLanding
    /// and MaxPointsPerSecond and writes _defaultsVersion.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        Work12 = config.BindConfig(Section, "WorkFor12Fruits", 100f, Texts.Cfg("Work points needed for a batch of 12 fruits.", "Очки работы, нужные для партии из 12 плодов."), true, null, new AcceptableValueRange<float>(1f, 100000f));
        Work24 = config.BindConfig(Section, "WorkFor24Fruits", 200f, Texts.Cfg("Work points for a batch of 24 fruits.", "Очки работы для партии из 24 плодов."), true, null, new AcceptableValueRange<float>(1f, 100000f));
        Work36 = config.BindConfig(Section, "WorkFor36Fruits", 300f, Texts.Cfg("Work points for a batch of 36 fruits.", "Очки работы для партии из 36 плодов."), true, null, new AcceptableValueRange<float>(1f, 100000f));
        Portions12 = config.BindConfig(Section, "PortionsFor12Fruits", 3, Texts.Cfg("Portions of raw must in the vessel from a batch of 12 fruits.", "Порций сырого сусла в сосуде из партии 12 плодов."), true, null, new AcceptableValueRange<int>(1, 99));
        Portions24 = config.BindConfig(Section, "PortionsFor24Fruits", 6, Texts.Cfg("Portions of raw must from a batch of 24 fruits.", "Порций сырого сусла из партии 24 плодов."), true, null, new AcceptableValueRange<int>(1, 99));
        Portions36 = config.BindConfig(Section, "PortionsFor36Fruits", 9, Texts.Cfg("Portions of raw must from a batch of 36 fruits.", "Порций сырого сусла из партии 36 плодов."), true, null, new AcceptableValueRange<int>(1, 99));

        PointsPerMeter = config.BindConfig(Section, "PointsPerMeter", 0.8f, Texts.Cfg("Points per meter of running/sprinting on the vat floor (only movement at MinRunSpeed or faster counts).", "Очки за метр бега/спринта по дну чана (засчитывается только перемещение со скоростью не ниже MinRunSpeed)."), true, null, new AcceptableValueRange<float>(0f, 100f));
        MaxCountedRunSpeed = config.BindConfig(Section, "MaxCountedRunSpeed", 4f, Texts.Cfg("Speed (m/s) above which running gives no more points: sprinting counts as running at this speed (run ≈ 4, sprint ≈ 7). So running does not beat jumping; sprinting helps for a quick run-up.", "Скорость (м/с), выше которой бег не даёт больше очков: спринт засчитывается как бег с этой скоростью (бег ≈ 4, спринт ≈ 7). Так бег не выгоднее прыжков; спринт полезен для быстрого разбега."), true, null, new AcceptableValueRange<float>(0.5f, 20f));
        PointsPerLanding = config.BindConfig(Section, "PointsPerLanding", 4.2f, Texts.Cfg("Points per landing after a jump from the vat floor back onto it (a normal jump, ≈0.9 s in the air; a longer/shorter jump scales with air time, 0.5 to 2 times).", "Очки за приземление после прыжка с дна чана на дно (прыжок обычной высоты, ≈0.9 с в воздухе; более долгий/короткий прыжок — пропорционально времени в воздухе, от 0.5 до 2 раз)."), true, null, new AcceptableValueRange<float>(0f, 100f));
        RunUpMeters = config.BindConfig(Section, "RunUpMeters", 1.8f, Texts.Cfg("Run-up: this many meters of running on the floor since the previous jump. A jump right after a run-up lands for × RunUpLandingMultiplier, and its air path counts as running.", "Разбег: столько метров бега по дну с прошлого прыжка. У прыжка сразу после разбега приземление стоит × RunUpLandingMultiplier, а путь в воздухе засчитывается как бег."), true, null, new AcceptableValueRange<float>(0f, 20f));
        RunUpLandingMultiplier = config.BindConfig(Section, "RunUpLandingMultiplier", 1.5f, Texts.Cfg("Landing points multiplier after a run-up.", "Множитель очков приземления после разбега."), true, null, new AcceptableValueRange<float>(1f, 5f));
        LandingCooldown = config.BindConfig(Section, "LandingCooldownSeconds", 0.5f, Texts.Cfg("Minimum interval between counted landings of one player, seconds.", "Минимальный интервал между засчитанными приземлениями одного игрока, секунды."), true, null, new AcceptableValueRange<float>(0.05f, 10f));
        MaxPointsPerSecond = config.BindConfig(Section, "MaxPointsPerSecondPerPlayer", 6f, Texts.Cfg("Maximum points per second from one player (checked by the side that accepts the work).", "Предел очков в секунду от одного игрока (проверяется на стороне, принимающей работу)."), true, null, new AcceptableValueRange<float>(0.01f, 1000f));
        MinRunSpeed = config.BindConfig(Section, "MinRunSpeed", 2.5f, Texts.Cfg("Minimum horizontal speed (m/s) at which movement on the floor counts as running (walk ≈ 1.6, run ≈ 4, sprint ≈ 7).", "Минимальная горизонтальная скорость (м/с), при которой перемещение по дну считается бегом (шаг ≈ 1.6, бег ≈ 4, спринт ≈ 7)."), true, null, new AcceptableValueRange<float>(0f, 20f));
        // The version key defaults to 1, so a fresh config file also passes through
        // MigrateDefaults once. Its values already hold the new defaults (4.2 and 6), so nothing
        // changes except the stamp, which becomes 2.
        _defaultsVersion = config.BindConfig(Section, "DefaultsVersion", 1, Texts.Cfg("Internal: version of this section's default values (used to update old config files). Do not change.", "Служебное: версия значений по умолчанию этой секции (для обновления старых файлов конфига). Не меняйте."), false);
        MigrateDefaults();
    }

    /// <summary>
    /// v1 -> v2: values that still carry the old defaults (2.5 points per landing, 4 points per second per player)
    /// are upgraded to the current defaults; values edited by hand are left alone.
    /// </summary>
    private static void MigrateDefaults()
    {
        // A stored version of 2 or higher returns at once, so values edited after the upgrade are
        // never touched again.
        if (_defaultsVersion.Value >= DefaultsVersionCurrent) return;
        // Only a value still equal to the old 2.5 (within float tolerance) is replaced.
        // DefaultValue is an object and is cast back to float, giving 4.2. A hand-set 2.6 is kept.
        if (Mathf.Approximately(PointsPerLanding.Value,  /*old*/ 2.5f)) PointsPerLanding.Value = (float)PointsPerLanding.DefaultValue;
        // Same rule for the per-player rate: a stored 4 becomes the current default of 6, and any
        // other value stays.
        if (Mathf.Approximately(MaxPointsPerSecond.Value /*old*/, 4f)) MaxPointsPerSecond.Value = (float)MaxPointsPerSecond.DefaultValue;
        WinemakingPlugin.Log.LogInfo($"press config: defaults v{_defaultsVersion.Value} -> v{DefaultsVersionCurrent}: " +
            $"PointsPerLanding={PointsPerLanding.Value}, MaxPointsPerSecondPerPlayer={MaxPointsPerSecond.Value}");
        // Writing the stamp last means a run that fails before this line leaves version 1, so the
        // checks repeat on the next load.
        _defaultsVersion.Value = DefaultsVersionCurrent;
    }

    /// <summary>
    /// Compared with the stored DefaultsVersion: a file at version 1 is upgraded to 2.
    /// </summary>
    private const int DefaultsVersionCurrent = 2;

    /// <summary>Landing weight from air time: a normal jump = 1, clamped between 0.5 and 2.</summary>
    public static float AirFactor(float airTime) => Mathf.Clamp(airTime / ReferenceAirTime, MinAirFactor, MaxAirFactor);

    /// <summary>The highest weight one landing can have: the 2 from the air-time scale times the run-up premium.</summary>
    public static float MaxLandingWeight => 2f * RunUpLandingMultiplier.Value;

    /// <summary>
    /// Any other fruit count yields 0 work. For example, 24 gives Work24 (default 200) and 18 gives
    /// 0.
    /// </summary>
    public static float WorkFor(int fruits) => fruits switch { 12 => Work12.Value, 24 => Work24.Value, 36 => Work36.Value, _ => 0f };
    /// <summary>
    /// The defaults 3, 6 and 9 come to one portion per four fruits; an unsupported count gives 0
    /// portions.
    /// </summary>
    public static int PortionsFor(int fruits) => fruits switch { 12 => Portions12.Value, 24 => Portions24.Value, 36 => Portions36.Value, _ => 0 };

    /// <summary>Highest plausible movement speed, m/s.</summary>
    public static float MaxPlausibleSpeed => 11f;
}
