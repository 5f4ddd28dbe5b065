/*
 * Finds a boss's display name by trying journal records on the enemy, on its parent and on its
 * children, and also a cleaned object name mapped to a journal key and looked up in the Journal
 * and Bay text sheets. Every candidate must pass Usable, which rejects blank text and text with
 * certain prefixes, and for Chinese rejects text with no ideographs. If nothing passes, Resolve
 * sets pending and returns either the cleaned raw name or a generic word. ReportMissing logs each
 * unresolved scene and name pair once, up to 64 pairs, until ClearReports runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HealthbarPlugin
{
    internal static class BossNames
    {
        /// <summary>
        /// Reads the private journalRecord field through reflection. FromRecord uses ?. because
        /// this field lookup can yield null.
        /// </summary>
        private static readonly FieldInfo Journal = AccessTools.Field(typeof(EnemyDeathEffects), "journalRecord");
        private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

        internal static void ClearReports() => Reported.Clear();
        internal static bool IsChinese(LanguageCode language) =>
            language == LanguageCode.ZH || language == LanguageCode.ZH_SC ||
            language == LanguageCode.ZH_CH || language == LanguageCode.ZH_TW || language == LanguageCode.ZH_MO;

        /// <summary>
        /// A candidate that fails here counts as no name, so the caller moves on to its next
        /// source. NAME_ is also the prefix of the keys built in FromObjectName.
        /// </summary>
        internal static bool Usable(string name, LanguageCode language)
        {
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("!!", StringComparison.Ordinal) ||
                name.StartsWith("BLANK CELL (", StringComparison.Ordinal) || name.StartsWith("NAME_", StringComparison.Ordinal))
                return false;
            if (!IsChinese(language)) return true;
            // For Chinese, at least one character must fall in the CJK Unified Ideographs range
            // (including Extension A) or the Compatibility Ideographs range. A Latin-only name
            // therefore fails under ZH.
            foreach (char ch in name)
                if ((ch >= 0x3400 && ch <= 0x9FFF) || (ch >= 0xF900 && ch <= 0xFAFF)) return true;
            return false;
        }

        private static string FromRecord(EnemyDeathEffects effects, LanguageCode language)
        {
            if (effects == null || !(Journal?.GetValue(effects) is EnemyJournalRecord record) || record == null)
                return null;
            string name = record.DisplayName;
            return Usable(name, language) ? name : null;
        }

        private static string Lookup(string sheet, string key, LanguageCode language)
        {
            // Checking Has first means Get only runs for keys that exist in the sheet.
            if (!Language.Has(key, sheet)) return null;
            string name = Language.Get(key, sheet);
            return Usable(name, language) ? name : null;
        }

        /// <summary>
        /// Strips "(Clone)", turns underscores into spaces, then repeatedly removes trailing
        /// numeric groups. For example, "Mother_A (1) (2)(Clone)" becomes "Mother A (1) (2)", then
        /// "Mother A (1)", then "Mother A".
        /// </summary>
        private static string Clean(string name)
        {
            string value = (name ?? "").Replace("(Clone)", "").Replace('_', ' ').Trim();
            while (value.EndsWith(")", StringComparison.Ordinal))
            {
                int start = value.LastIndexOf(" (", StringComparison.Ordinal);
                // Stops when no text comes before the group, or when the parentheses are empty, as
                // in " ()".
                if (start < 1 || start + 3 >= value.Length) break;
                for (int i = start + 2; i < value.Length - 1; i++)
                    if (value[i] < '0' || value[i] > '9') return value;
                value = value.Substring(0, start).TrimEnd();
            }
            return value;
        }

        /// <summary>
        /// Maps an object id to the journal id its name is stored under. Some cases depend on the
        /// lower-cased scene name. Unmatched ids lose a leading BAY_, so "BAY_GULL_SMALL" becomes
        /// "GULL_SMALL".
        /// </summary>
        private static string JournalId(string id, string scene)
        {
            switch (id)
            {
                case "BLUE_ANGEL": case "BAY_BLUE_ANGEL": return "BLUEBLOOD_ANGEL";
                case "BLUE_WHALE": case "BAY_BLUE_WHALE": return "BLUEBLOOD_WHALE";
                case "HEAD": if (scene == "bay_island_basement_boss") return "BLUEBLOOD_WHALE"; break;
                case "BAY_PIRATE_BOSS": return "PIRATE_BOSS";
                case "BAY_PIRATE_KELP": case "BAY_PIRATE_HULK_KELP_VARIANT": return "PIRATE_BOSS_KELP";
                case "BAY_PIRATE_HULK": return "PIRATE_HUGE";
                case "BAY_GULL_HUGE": return "GULL_BOSS";
                case "BAY_GULL_LARGE": return "GULL_MID";
                case "BAY_JELLY_TINY_EGGHATCH_VARIANT": return "JELLY_TINY";
                case "BLACK_THREAD_CORE_CITADEL": return "BLACK_THREAD_CORE";
                // In any other scene the dancer ids are returned unchanged.
                case "DANCER_A": case "DANCER_B":
                    return scene == "cog_dancers_boss" ? "CLOCKWORK_DANCER" :
                           scene == "clover_10" ? "CLOVER_DANCER" : id;
                // In other scenes the case breaks, and "DRILLER_A" falls through to the BAY_ rule
                // unchanged.
                case "DRILLER_A":
                    if (scene == "coral_11") return "CORAL_CONCH_DRILLER_GIANT";
                    if (scene == "coral_27") return "CORAL_CONCH_DRILLER";
                    break;
                case "GARMOND_FIGHTER": return "GARMOND_ZAZA";
                case "GARMOND_BLACK_THREADED_FIGHTER": return "GARMOND";
                case "GIANT_CENTIPEDE_HEAD": case "GIANT_CENTIPEDE_BUTT": return "GIANT_CENTIPEDE";
                case "LOST_LACE_BOSS": return "LOST_LACE";
                case "MAPPER_SPAR_NPC": return "SHAKRA";
                case "MOSSBONE_MOTHER_A": case "MOSSBONE_MOTHER_B": case "MOSSBONE_MOTHER_AMBIENT": return "MOSSBONE_MOTHER";
                case "LACE_BOSS1": case "LACE_BOSS2_NEW": return "LACE";
                case "SG_HEAD": return "SONG_GOLEM";
                case "BONE_HUNTER_FLY_CHIEF": return "BONE_HUNTER_CHIEF";
                case "CLOVERSTAG_WHITE_BOSS": return "CLOVERSTAG_WHITE";
                case "FLOWER_QUEEN_BOSS": return "FLOWER_QUEEN";
                case "HUNTER_QUEEN_BOSS": return "HUNTER_QUEEN";
                case "CORAL_CONCH_DRILLER_GIANT_SOLO": return "CORAL_CONCH_DRILLER_GIANT";
                case "SONG_AUTOMATON_BALL_L": case "SONG_AUTOMATON_BALL_R": return "SONG_AUTOMATON_BALL";
                case "SONG_REED_GRAND_SK": return "SONG_REED_GRAND";
                case "VOID_TENDRILS": return "ABYSS_TENDRIL";
            }
            return id.StartsWith("BAY_", StringComparison.Ordinal) ? id.Substring(4) : id;
        }

        internal static string FromObjectName(string name, string scene)
        {
            // For example, "Lace_Boss1(Clone)" becomes "Lace Boss1", then "LACE_BOSS1". JournalId
            // maps that to "LACE", giving the key "NAME_LACE".
            string id = Clean(name).ToUpperInvariant().Replace(' ', '_');
            if (id.Length == 0) return null;
            LanguageCode language = Language.CurrentLanguage();

            // These two ids first try the Titles sheet. If that lookup fails, they fall through to
            // the journal key path.
            if (id == "DOCK_GUARD_SLASHER" || id == "DOCK_GUARD_THROWER")
            {
                string title = Lookup("Titles", id == "DOCK_GUARD_SLASHER" ? "DOCK_GUARD_SOLO_MAIN" : "DOCK_GUARD_THROWER_MAIN", language);
                if (title != null) return title;
            }

            string key = "NAME_" + JournalId(id, (scene ?? "").ToLowerInvariant());
            // The Journal sheet is tried before the Bay sheet.
            return Lookup("Journal", key, language) ?? Lookup("Bay", key, language);
        }

        internal static string Resolve(HealthManager owner, out bool pending)
        {
            // Stays false whenever any lookup source produces a usable name.
            pending = false;
            LanguageCode language = Language.CurrentLanguage();
            GameObject gameObject = owner.gameObject;
            string scene = gameObject.scene.name;
            string raw = gameObject.name;

            try
            {
                // The owner's own record is tried first, then its object name.
                string resolved = FromRecord(owner.GetComponent<EnemyDeathEffects>(), language) ?? FromObjectName(raw, scene);
                if (resolved != null) return resolved;

                Transform parent = owner.transform.parent;
                if (parent != null)
                {
                    HealthManager parentHealth = parent.GetComponent<HealthManager>();
                    // The parent's record is used only when the parent has no HealthManager of its
                    // own, or when its HealthManager is the owner or forwards damage to the owner.
                    if (parentHealth == null || parentHealth == owner || parentHealth.SendDamageTo == owner)
                    {
                        resolved = FromRecord(parent.GetComponent<EnemyDeathEffects>(), language);
                        if (resolved != null) return resolved;
                    }
                }

                // The true argument includes inactive children.
                foreach (EnemyDeathEffects effects in owner.GetComponentsInChildren<EnemyDeathEffects>(true))
                {
                    // The owner's own record was already tried above.
                    if (effects.gameObject == gameObject) continue;
                    HealthManager child = effects.GetComponentInParent<HealthManager>(true);
                    // GetComponentInParent starts at the record's own object. A record whose
                    // nearest HealthManager is a different one, and which does not forward damage
                    // to the owner, belongs to another enemy and is skipped.
                    if (child != null && child != owner && child.SendDamageTo != owner) continue;
                    resolved = FromRecord(effects, language);
                    if (resolved != null) return resolved;
                }
            }
            catch (Exception e)
            {
                // A failure is logged at debug level only, and resolution continues to the
                // fallback.
                Plugin.logger?.LogDebug($"Boss name lookup failed for {raw} in {scene}. {e.Message}");
            }

            // Tells the caller that the returned name is only a fallback.
            pending = true;
            string fallback = Clean(raw);
            // Usable rejects a Latin-only raw name under Chinese, so that name is replaced there.
            // ZH_CH and ZH_TW get one generic string, the other Chinese codes get another, and all
            // other languages get "Boss".
            return Usable(fallback, language) ? fallback :
                   language == LanguageCode.ZH_CH || language == LanguageCode.ZH_TW ? "強敵" :
                   IsChinese(language) ? "强敌" : "Boss";
        }

        internal static void ReportMissing(HealthManager owner)
        {
            if (owner == null) return;
            // Uses the scene name plus the cleaned object name, so clones and numbered copies
            // share one key.
            string key = owner.gameObject.scene.name + " / " + Clean(owner.name);
            // Add returns false for a duplicate key, so each key is logged once. After 64 keys,
            // nothing new is logged until ClearReports runs.
            if (Reported.Count < 64 && Reported.Add(key))
                Plugin.logger?.LogInfo($"[BossName] {Language.CurrentLanguage()} / {key}");
        }
    }
}
