/*
 * Skips one silk deduction after the harpoon dash's availability is read, linking two Harmony
 * prefixes through one shared static flag. Reading CanHarpoonDash sets the flag and notes the frame.
 * The next TakeSilk call in that same frame clears it and returns false, so the original deduction
 * never runs. A TakeSilk in a later frame is not the dash's, so its cost is taken.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("com.ralralin.ClawlineNoCostSilk", "ClawlineNoCostSilk", "1.0")]
[BepInProcess("Hollow Knight Silksong.exe")]
public class ClawlineNoCostSilk : BaseUnityPlugin
{
    // Global flag to track state
    private static bool _isHarpoonActive = false;
    private static int _harpoonCheckFrame;

    // Helper reference for logging output
    internal static ManualLogSource LoggerStatic;

    private void Awake()
    {
        // Kept in a static field because the patch methods are static and have no plugin instance.
        LoggerStatic = this.Logger;
        LoggerStatic.LogInfo("ClawlineNoCostSilk by RalraLin is loaded!");

        // Apply all patches decorated with Harmony attributes automatically
        Harmony.CreateAndPatchAll(typeof(ClawlineNoCostSilk));
    }

    /* ====================================================================
       PATCH 1: Setting the custom temporary flag
       Fires whenever the game reads whether the harpoon dash is available.
       ==================================================================== */
    [HarmonyPatch(typeof(HeroControllerConfig), "get_CanHarpoonDash")]
    [HarmonyPrefix]
    private static void CanHarpoonDash_Getter_Prefix(HeroControllerConfig __instance)
    {
        // Set the flag to true whenever the game reads the status
        _isHarpoonActive = true;
        _harpoonCheckFrame = Time.frameCount;
    }

    /* ====================================================================
       PATCH 2: Silk Consumption Interception
       Fires when the player data is asked to spend silk.
       ==================================================================== */
    [HarmonyPatch(typeof(PlayerData), "TakeSilk")]
    [HarmonyPrefix]
    private static bool TakeSilk_Prefix(PlayerData __instance, int amount)
    {
        // Several reads before one deduction still skip only one, since the flag is a bool, not a
        // count.
        if (_isHarpoonActive && _harpoonCheckFrame == Time.frameCount)
        {
            // Reset tracking state immediately
            _isHarpoonActive = false;

            // Block the execution of TakeSilk if the harpoon was checked in this frame
            return false; 
        }

        // Allow standard silk consumption
        return true; 
    }
}
