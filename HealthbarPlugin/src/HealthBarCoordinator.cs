/*
 * Tracks enemies the player damages and decides whether they get a damage number and a health bar.
 * Begin and Finish must be paired around each damage event: Begin records HP before the hit, and
 * Finish works out the damage dealt, shows the number, and adds the target to the active list.
 * Tick runs over that list each frame, and it ends, hides or refreshes each target's view.
 * Per-target state lives in a weak table keyed by HealthManager. A generation counter, raised by
 * RemoveAllViews, discards hits that were begun before a reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace HealthbarPlugin
{
    internal static class HealthBarCoordinator
    {
        /// <summary>
        /// Per-target record. Index is its slot in Active, and -1 means it is not in the list. Max
        /// only grows, and once Ended is set, FinalHp holds the HP at the time End was called.
        /// </summary>
        internal sealed class Life
        {
            /// <summary>
            /// Captures the static generation when the record is created, so Finish can reject
            /// records made before RemoveAllViews.
            /// </summary>
            internal readonly int SceneGeneration = generation;
            internal HealthManager Owner;
            internal Collider2D Collider;
            internal HealthBarView View;
            internal int Max, Last, FinalHp, Index = -1;
            internal float LastHit;
            /// <summary>
            /// Total damage credited to this target so far, which lets Finish subtract damage
            /// recorded by nested hits.
            /// </summary>
            internal long Accounted;
            internal bool Ended;
        }

        /// <summary>
        /// A snapshot taken by Begin. A default Hit has a null Life, and Finish ignores it.
        /// </summary>
        internal readonly struct Hit
        {
            internal readonly Life Life;
            internal readonly int Before;
            internal readonly long Previous;
            internal readonly bool Hero;
            internal readonly Vector3 Position;
            internal Hit(Life life, bool hero)
            {
                Life = life; Before = life.Owner.hp; Previous = life.Accounted; Hero = hero;
                // The position is captured only for player hits while damage text is enabled,
                // since only those show a number.
                Position = hero && Plugin.ShowDamageText.Value ? life.Owner.transform.position : default;
            }
        }

        /// <summary>
        /// Read through reflection and may be null, in which case the current HP alone sets the
        /// maximum.
        /// </summary>
        private static readonly FieldInfo InitialHp = AccessTools.Field(typeof(HealthManager), "initHp");
        /// <summary>
        /// A weak table, so a record does not keep its HealthManager alive.
        /// </summary>
        private static ConditionalWeakTable<HealthManager, Life> lives = new ConditionalWeakTable<HealthManager, Life>();
        private static readonly List<Life> Active = new List<Life>();
        private static int generation, errors;

        internal static bool HasWork { get { return Active.Count > 0; } }
        private static bool Alive(HealthManager owner) { return owner != null && !owner.isDead && owner.hp > 0 && owner.isActiveAndEnabled; }

        internal static Hit Begin(HealthManager owner, bool hero)
        {
            if (!Plugin.Ready || !Alive(owner)) return default(Hit);
            Life life;
            if (!lives.TryGetValue(owner, out life))
            {
                // New records are created only for player hits on targets whose HP is within
                // BossMaxHealth.
                if (!hero || owner.hp > Plugin.BossMaxHealth.Value) return default(Hit);
                int maximum = owner.hp;
                object value = InitialHp == null ? null : InitialHp.GetValue(owner);
                // The larger of the current HP and the initial HP is used, so a target that was
                // hit before being tracked still gets its full maximum.
                if (value is int) maximum = Math.Max(maximum, (int)value);
                if (maximum > Plugin.BossMaxHealth.Value) return default(Hit);
                life = new Life { Owner = owner, Max = maximum, Collider = owner.GetComponent<Collider2D>() };
                lives.Add(owner, life);
            }
            // Targets that are already tracked get a Hit even from other sources, so that damage
            // still advances Accounted.
            return new Hit(life, hero);
        }

        internal static void Finish(Hit hit)
        {
            Life life = hit.Life;
            if (life == null || !Plugin.Ready || life.SceneGeneration != generation) return;
            try
            {
                HealthManager owner = life.Owner;
                if (owner == null) { End(owner); return; }
                int current = life.Ended ? life.FinalHp : owner.hp;
                // This removes damage credited by hits nested inside this one. For example, if
                // Before is 100 and a nested hit took 20, a current HP of 70 credits only 10 here.
                long amount = hit.Before - current - (life.Accounted - hit.Previous);
                life.Accounted += amount;
                bool suitableHit = amount > 0 && hit.Hero;

                if (suitableHit && Plugin.ShowDamageText.Value && DamageTextManager.Instance != null)
                {
                    HeroController hero = HeroController.UnsafeInstance;
                    // Numbers are shown only within 35 units of the player in the 2D plane (35
                    // squared is 1225), or always when there is no player.
                    if (hero == null || ((Vector2)(hit.Position - hero.transform.position)).sqrMagnitude <= 1225f)
                        DamageTextManager.Instance.ShowDamageText(hit.Position, (int)Math.Min(int.MaxValue, amount));
                }
                // A target that ended during the hit still gets its number, but no bar.
                if (life.Ended) return;
                if (!Alive(owner)) { End(owner); return; }
                // Max grows to the largest HP seen, so a target that heals above its first maximum
                // can cross the limit and be dropped.
                life.Max = Math.Max(life.Max, Math.Max(hit.Before, current));
                if (life.Max > Plugin.BossMaxHealth.Value) { End(owner); return; }
                // Only player hits that deal damage make the bar visible or keep it visible.
                if (!suitableHit || (!Plugin.ShowEnemyHealthBar.Value && !Plugin.ShowBossHealthBar.Value && !Plugin.ShowDamageText.Value)) return;

                life.LastHit = Time.unscaledTime;
                // Active is appended to once per record, and Index guards against adding it twice.
                if (life.Index < 0) { life.Index = Active.Count; Active.Add(life); }
                bool boss = life.Max > Plugin.BossHealthThreshold.Value;
                // The view is rebuilt when it is missing or its style no longer matches, and
                // otherwise it refreshes only when the HP has changed.
                if (life.View == null || life.View.BossStyle != boss)
                    UpdateView(life, HeroController.UnsafeInstance == null ? (Vector3?)null : HeroController.UnsafeInstance.transform.position);
                else if (life.Last != current)
                {
                    life.View.RefreshValues();
                    life.Last = current;
                }
            }
            catch (Exception ex)
            {
                Fail(life, ex);
            }
        }

        private static void Fail(Life life, Exception error)
        {
            End(life.Owner);
            // Only the first three errors are logged until RemoveAllViews resets the count.
            if (errors++ < 3) Plugin.logger?.LogError("血条显示出错，已移除该目标。" + error);
        }

        internal static void End(HealthManager owner)
        {
            Life life;
            // ReferenceEquals lets an owner that Unity has destroyed but not yet released still be
            // removed from the table.
            if (ReferenceEquals(owner, null) || !lives.TryGetValue(owner, out life)) return;
            life.FinalHp = owner.hp;
            life.Ended = true;
            lives.Remove(owner);
            Deactivate(life);
        }

        /// <summary>
        /// Swap-removes in constant time: the last record moves into the gap and takes over its
        /// Index. The record stays in the table, so a later hit can show it again.
        /// </summary>
        private static void Deactivate(Life life)
        {
            if (life.Index >= 0)
            {
                int last = Active.Count - 1;
                Life moved = Active[last];
                moved.Index = life.Index;
                Active[life.Index] = moved;
                Active.RemoveAt(last);
                life.Index = -1;
            }
            Release(life);
        }

        private static void Release(Life life)
        {
            HealthBarView view = life.View;
            // The field is cleared before Retire, so the record never points at a retired view.
            life.View = null;
            if (view != null) view.Retire();
        }

        internal static void Tick(Vector3? hero, float now)
        {
            // Goes backwards because removal moves the last record, which has already been
            // visited, into the current slot, so no record is skipped or visited twice.
            for (int index = Active.Count - 1; index >= 0; index--)
            {
                Life life = Active[index];
                try
                {
                    if (!Alive(life.Owner)) { End(life.Owner); continue; }
                    life.Max = Math.Max(life.Max, life.Owner.hp);
                    if (life.Max > Plugin.BossMaxHealth.Value) { End(life.Owner); continue; }
                    // Hides after the delay without ending the target, so its maximum is kept for
                    // the next hit.
                    if (now - life.LastHit >= Plugin.HealthBarHideDelay.Value) { Deactivate(life); continue; }
                    UpdateView(life, hero);
                }
                catch (Exception ex) { Fail(life, ex); }
            }
        }

        private static void UpdateView(Life life, Vector3? hero)
        {
            HealthManager owner = life.Owner;
            bool boss = life.Max > Plugin.BossHealthThreshold.Value;
            // A view is dropped when its style is out of date or its UI has gone, so it can be
            // created again below.
            if (life.View != null && (life.View.BossStyle != boss || !life.View.HasUi))
                Release(life);

            Vector3 position = owner.transform.position;
            // The range is measured in 2D: 20 units for bosses and 50 for ordinary enemies, and it
            // is checked only when the player's position is known.
            float range = boss ? 20f : 50f;
            if ((boss ? !Plugin.ShowBossHealthBar.Value : !Plugin.ShowEnemyHealthBar.Value) ||
                (hero.HasValue && ((Vector2)(position - hero.Value)).sqrMagnitude > range * range) ||
                (!boss && life.Collider != null && !life.Collider.enabled))
            {
                if (life.View != null) life.View.HideImmediately();
                return;
            }
            if (life.View == null)
            {
                // The view is added as a component on the target's own GameObject.
                life.View = boss ? (HealthBarView)owner.gameObject.AddComponent<BossHealthBar>()
                                 : owner.gameObject.AddComponent<EnemyHealthBar>();
                life.View.Initialize(owner, life.Max);
            }
            else if (life.Last != owner.hp || life.View.MaxHealth != life.Max) life.View.RecordMaxHealth(life.Max);
            life.Last = owner.hp;
            life.View.Show(position);
        }

        internal static void RefreshAllViews()
        {
            // Releases every view and clears the sprite cache, and then Tick builds new views from
            // the current settings.
            foreach (Life life in Active) Release(life);
            RoundedSpriteCache.Dispose();
            HeroController hero = HeroController.UnsafeInstance;
            Tick(hero == null ? (Vector3?)null : hero.transform.position, Time.unscaledTime);
        }

        internal static void RemoveAllViews()
        {
            // Raising the generation makes Finish ignore hits that began before this reset.
            generation++;
            while (Active.Count > 0) Deactivate(Active[Active.Count - 1]);
            // A new table drops every record, including those that were not in Active.
            lives = new ConditionalWeakTable<HealthManager, Life>();
            errors = 0;
        }
    }
}
