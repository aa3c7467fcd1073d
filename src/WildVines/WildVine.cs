using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.WildVines;

/// <summary>Поведение дикой лозы: кулдаун в игровых днях переводится в реальные минуты.</summary>
public class WildVine : MonoBehaviour
{
    /// <summary>ZDO-ключ стиля: 0 шпалера, 1 забор, 2 стена (<see cref="VineStyle"/>).</summary>
    internal static readonly int StyleKey = "winemaking_vine_style".GetStableHashCode();

    /// <summary>
    /// Must match a GrapeVariety id; set by WildVines when the prefab is built.
    /// </summary>
    public string VarietyId;

    internal GrapeVariety Variety => GrapeVariety.ById(VarietyId);

    /// <summary>Текущий стиль, <see cref="Awake"/> сам читает из ZDO; <see cref="ApplyStyle"/> внешний.</summary>
    internal VineStyle Style { get; private set; }

    /// <summary>
    /// The style comes from the ZDO, so every client shows the same model; without a ZDO it falls
    /// back to trellis.
    /// </summary>
    private void Awake()
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        ApplyStyle(zdo != null ? (VineStyle)zdo.GetInt(StyleKey) : VineStyle.Trellis);
    }

    /// <summary>Применяет стиль к дочернему gfx и запоминает его.</summary>
    internal void ApplyStyle(VineStyle style)
    {
        // Unknown stored integers, e.g. from a corrupted ZDO, fall back to trellis instead of
        // reaching VineModels.
        if (!System.Enum.IsDefined(typeof(VineStyle), style))
            style = VineStyle.Trellis;
        Style = style;
        VineModels.Apply(transform, style);
    }

    /// <summary>Длина игровых суток в реальных секундах (время суток в игре идёт <c>m_dayLengthSec</c> на полный круг).</summary>
    public static float DayLengthSeconds =>
        EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;

    /// <summary>Кулдаун в реальных минутах, равный заданному числу игровых суток.</summary>
    public static float RegrowMinutes(float days)
        => Mathf.Max(0.05f, days) * DayLengthSeconds / 60f;

    /// <summary>
    /// Read from config each time, so changed RegrowDays apply to existing vines.
    /// </summary>
    internal float CurrentRegrowMinutes => RegrowMinutes(WildVineConfig.For(Variety).RegrowDays.Value);
}
