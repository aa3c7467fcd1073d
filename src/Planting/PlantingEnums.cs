/*
 * Enums for vine growth stages, the actions taken on a vine and the outcomes an attempt can
 * report. PlantResult lists Ok first, so Ok is its zero default, and the later values name the
 * reasons an attempt can end.
 */
using UnityEngine;

namespace Winemaking.Features.Planting;

internal enum VineStage {
    Empty,
    Cutting,
    Young,
    Ripe,
    Harvested
}

internal enum VineAction {
    Plant,
    Harvest,
    Prune,
    DigUp
}

internal enum PlantResult {
    Ok,
    NoTrellis,
    SlotTaken,
    TrellisFull,
    NotCultivated,
    UnderWater,
    TooCold,
    TooHot,
    NoBuildZone,
    PrivateZone,
    InsideBuilding,
    NoSpace,
    VineTooClose,
    Roof,
    NotInDungeon,
    TooFar,
    UnknownVariety,
    NoResponse,
    NotRipe,
    NothingThere,
    Busy
}
