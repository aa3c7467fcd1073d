/*
 * Enums for fermentation state, wine kinds, joke effects and wine traits. Each enum's first member
 * is its zero default, so unset values read as Empty, Good or None.
 */
using UnityEngine;

namespace Winemaking.Features.Fermentation;

internal enum FermentPhase {
    Empty,
    Fermenting,
    Done
}

internal enum WineKind {
    Good,
    Joke,
    Spoiled,
    Special
}

internal enum JokeEffect {
    None,
    Fart,
    Firefly,
    Skald
}

internal enum WineTrait {
    None,
    Tyrkir,
    DrySpell,
    Skinfaxi,
    Volva,
    Hearth,
    Muninn,
    Rooted,
    Freyja,
    BloodAsh,
    Odin,
    Loki
}
