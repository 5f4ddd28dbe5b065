/*
 * Stand-in for the one Harmony call that the loader's own Harmony build has and the served
 * Lib.Harmony lacks: Harmony.CreateAndPatchAll(Type), which patches the annotated methods of one
 * class through Harmony's class processor.
 */
using System;

namespace HarmonyLib;

public static class HarmonyStandIn
{
    extension(Harmony)
    {
        public static Harmony CreateAndPatchAll(Type type)
        {
            var harmony = new Harmony(type.FullName);
            harmony.CreateClassProcessor(type).Patch();
            return harmony;
        }
    }
}
