/*
 * Harmony patches on HealthManager that wrap each damage method between HealthBarCoordinator.Begin
 * in a prefix and Finish in the postfix. The Hit value is passed between them through Harmony's
 * __state. Lifetime and heal methods call HealthBarCoordinator.End afterwards.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HealthbarPlugin;

[HarmonyPatch(typeof(HealthManager), "TakeDamage", typeof(HitInstance))]
internal static class DamagePatch
{
    static void Prefix(HealthManager __instance, HitInstance __0, out HealthBarCoordinator.Hit __state)
    {
        __state=default;
        // When the plugin is not ready or the target is already dead, Finish receives the default
        // Hit.
        if(!Plugin.Ready || __instance==null || __instance.isDead) return;
        var target=__instance.SendDamageTo;
        // Damage forwarded through SendDamageTo is tracked against the receiving manager.
        __state=HealthBarCoordinator.Begin(target!=null ? target : __instance,__0.IsHeroDamage);
    }
    static void Postfix(HealthBarCoordinator.Hit __state) => HealthBarCoordinator.Finish(__state);
}

[HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", typeof(HitInstance))]
internal static class ExtraDamagePatch
{
    static void Prefix(HealthManager __instance, HitInstance __0, out HealthBarCoordinator.Hit __state)
        => __state=HealthBarCoordinator.Begin(__instance,__0.IsHeroDamage);
    static void Postfix(HealthBarCoordinator.Hit __state) => HealthBarCoordinator.Finish(__state);
}

[HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", typeof(int))]
internal static class UnattributedDamagePatch
{
    /// <summary>
    /// The int overload has no HitInstance, so the hit is passed as not hero damage.
    /// </summary>
    static void Prefix(HealthManager __instance, out HealthBarCoordinator.Hit __state)
        => __state=HealthBarCoordinator.Begin(__instance,false);
    static void Postfix(HealthBarCoordinator.Hit __state) => HealthBarCoordinator.Finish(__state);
}

[HarmonyPatch]
internal static class LifetimePatch
{
    /// <summary>
    /// Patches five parameterless methods plus SetIsDead(bool).
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        foreach(var name in new[]{"OnDisable","SendDeathEvent","SetDead","RefillHP","HealToMax"})
            yield return AccessTools.Method(typeof(HealthManager),name,System.Type.EmptyTypes);
        yield return AccessTools.Method(typeof(HealthManager),"SetIsDead",new[]{typeof(bool)});
    }
    static void Postfix(HealthManager __instance,MethodBase __originalMethod)
    {
        // SetIsDead ends the bar only when it leaves the manager dead.
        if(!Plugin.Ready || (__originalMethod.Name=="SetIsDead" && !__instance.isDead)) return;
        HealthBarCoordinator.End(__instance);
    }
}
