// Stand-in for HarmonyX's PatchAll(Type), which Lib.Harmony lacks: it patches the [HarmonyPatch]
// methods of one class, handing on to Lib.Harmony's class processor (or RunOriginal, see there).
// Declared in the global namespace, as callers see HarmonyX's without a using.
using System;
using HarmonyLib;

public static class HarmonyExtensions
{
    public static void PatchAll(this Harmony harmony, Type type)
    {
        if (!RunOriginal.Patch(harmony, type)) harmony.CreateClassProcessor(type).Patch();
    }
}
