// Stand-in for the one HarmonyX call that Lib.Harmony lacks: PatchAll(Type) patches the
// [HarmonyPatch] methods of one class, handing on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
