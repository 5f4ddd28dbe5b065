/*
 * Stand-in for the game's own classes that the plug-ins patch and read: enemy health, hits, the
 * hero, the journal record behind an enemy's name, the hero's config and the player's silk. The
 * methods do the real bookkeeping (health goes down, death is set, silk is taken). Patched methods
 * are kept from being inlined so that the Harmony patches bite.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct HitInstance
{
    public int DamageDealt;
    public bool IsHeroDamage;
}

public class HealthManager : MonoBehaviour
{
    public int hp;
    public int initHp;
    public bool isDead;
    /// <summary>Another manager that takes this one's damage, as a body takes its parts' hits.</summary>
    public HealthManager SendDamageTo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(HitInstance hitInstance)
    {
        if (SendDamageTo != null) SendDamageTo.TakeDamage(hitInstance);
        else Damage(hitInstance.DamageDealt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyExtraDamage(HitInstance hitInstance) => Damage(hitInstance.DamageDealt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyExtraDamage(int damageAmount) => Damage(damageAmount);

    void Damage(int amount)
    {
        if (isDead) return;
        hp -= amount;
        if (hp <= 0) SendDeathEvent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendDeathEvent() => isDead = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDead() => isDead = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIsDead(bool set) => isDead = set;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefillHP() => hp = initHp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealToMax() => hp = Math.Max(hp, initHp);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDisable() { }
}

public class HeroController : MonoBehaviour
{
    public static HeroController UnsafeInstance { get; private set; }

    void Awake() => UnsafeInstance = this;
    void OnDestroy() { if (UnsafeInstance == this) UnsafeInstance = null; }
}

public class EnemyJournalRecord
{
    public string DisplayName { get; set; }
}

public class EnemyDeathEffects : MonoBehaviour
{
    public EnemyJournalRecord journalRecord;
}

public class HeroControllerConfig
{
    public bool CanHarpoonDash { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
}

public class PlayerData
{
    public int silk;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeSilk(int amount) => silk = Math.Max(0, silk - amount);
}
