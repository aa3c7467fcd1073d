/*
 * Names the three shapes a wild vine can take. Trellis is listed first, so it is the zero default.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Planting;
using Object = UnityEngine.Object;

namespace Winemaking.Features.WildVines;

internal enum VineStyle {
    Trellis,
    Fence,
    Wall
}
