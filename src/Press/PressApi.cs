/*
 * Enums for additive-mix problems and press phases; None and Empty are their zero defaults.
 */
using Winemaking.Core;

namespace Winemaking.Features.Press;

internal enum AdditiveProblem {
    None,
    Kinds,
    Count,
    Halves
}

internal enum PressPhase {
    Empty,
    Loading,
    Pressing,
    Done
}
