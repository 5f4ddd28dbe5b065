/*
 * Keeps the registered boss health bars in one static list and packs the displayed ones into
 * consecutive slots. Register and Unregister change the list and then call RefreshLayout.
 * RefreshLayout drops destroyed bars and gives each displayed bar the next slot, in registration
 * order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HealthbarPlugin
{
    public static class BossHealthBarManager
    {
        private static readonly List<BossHealthBar> Bars = new();
        /// <summary>
        /// Set while a layout pass runs, so a nested call to RefreshLayout returns at once instead
        /// of starting a second pass.
        /// </summary>
        private static bool refreshing;

        public static void Register(BossHealthBar bar)
        {
            if (bar != null && !Bars.Contains(bar))
            {
                Bars.Add(bar);
                RefreshLayout();
            }
        }

        public static void Unregister(BossHealthBar bar)
        {
            // Unlike Unity's overloaded ==, `is not null` lets a bar that has been destroyed but
            // is still referenced be removed.
            if (bar is not null && Bars.Remove(bar))
                RefreshLayout();
        }

        public static void RegisterBossHealthBar(BossHealthBar bar) => Register(bar);
        public static void UnregisterBossHealthBar(BossHealthBar bar) => Unregister(bar);

        public static void RefreshLayout()
        {
            if (refreshing) return;
            refreshing = true;
            try
            {
                // Unity's == reports destroyed bars as null. Walking backwards keeps RemoveAt from
                // skipping the entry after each removal.
                for (int i = Bars.Count - 1; i >= 0; i--)
                    if (Bars[i] == null)
                        Bars.RemoveAt(i);

                // Hidden bars take no slot. With A shown, B hidden and C shown, A gets slot 0 and
                // C gets slot 1.
                int slot = 0;
                foreach (BossHealthBar bar in Bars)
                    if (bar.IsDisplayed)
                        bar.ApplyManagedPosition(slot++);
            }
            finally
            {
                refreshing = false;
            }
        }
    }
}
