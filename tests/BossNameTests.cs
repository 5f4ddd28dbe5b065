/*
 * Checks how a boss health bar picks its displayed name and how a missing name gets logged. Every
 * enemy here has 900 health, which gives it a BossHealthBar. Name hits the enemy so that a bar
 * exists, then reads the bar's "Name" text. The first test goes through the name sources in turn:
 * language sheets, a journal record on a parent, the object's own name, and a fixed word for some
 * languages. The second test captures console output and counts the report lines.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using HealthbarPlugin;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class BossNameTests
{
    /// <summary>
    /// The hit is what creates the BossHealthBar; without it GetComponent returns null and there is
    /// no bar to read.
    /// </summary>
    static string Name(HealthManager boss)
    {
        Host.Hit(boss, 10);
        return Host.Part<Text>(boss.GetComponent<BossHealthBar>(), "Name").text;
    }

    [Fact]
    public void NameComesFromRecordsThenSheetsElseTheObject()
    {
        Host.Reset();
        Language.Set("Journal", "NAME_STONE_CRAB", "Stone Crab King");
        Language.Set("Bay", "NAME_GULL_MID", "Gull Mother");
        // The index and "(Clone)" suffixes on the object name do not stop the sheet lookup from
        // finding the name.
        Assert.Equal("Stone Crab King", Name(Host.Enemy("Stone_Crab (2)(Clone)", 900)));
        Assert.Equal("Gull Mother", Name(Host.Enemy("Bay_Gull_Large", 900)));
        var parent = new GameObject("Shell");
        // The journal record sits on the parent, so the name is only found by looking up the
        // hierarchy once the enemy is reparented.
        parent.AddComponent<EnemyDeathEffects>().journalRecord = new EnemyJournalRecord { DisplayName = "Shell Knight" };
        HealthManager inner = Host.Enemy("Core", 900);
        inner.transform.SetParent(parent.transform, true);
        Assert.Equal("Shell Knight", Name(inner));
        // With no entry or record, the name falls back to the object name with "(Clone)" dropped
        // and underscores turned to spaces.
        Assert.Equal("Mystery Beast", Name(Host.Enemy("Mystery_Beast(Clone)", 900)));
        // Under these languages the fallback is a fixed word instead of the object name.
        Language.SwitchLanguage(LanguageCode.ZH_TW);
        Assert.Equal("強敵", Name(Host.Enemy("Mystery_Beast(Clone)", 900)));
        Language.SwitchLanguage(LanguageCode.ZH);
        Assert.Equal("强敌", Name(Host.Enemy("Mystery_Beast(Clone)", 900)));
        UnityEngine.Object.Destroy(parent);
    }

    [Fact]
    public void MissingNameIsReportedOncePerScene()
    {
        Host.Reset();
        // Console output is redirected so the report can be matched, and the finally block
        // restores it for later tests.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Name(Host.Enemy("Nameless", 900));
            // "Nameless (1)" counts as the same name, so two bars in one scene still give one line
            // in the form "scene / name".
            Name(Host.Enemy("Nameless (1)", 900));
            Host.Frames(1f);
            Assert.Single(Regex.Matches(log.ToString(), "BossName.*Test / Nameless"));
            // Reloading the scene, even one with the same name, starts a fresh once-per-scene
            // record, so the count rises to 2.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Test");
            Name(Host.Enemy("Nameless", 900));
            Host.Frames(1f);
            Assert.Equal(2, Regex.Matches(log.ToString(), "BossName.*Test / Nameless").Count);
        }
        finally { Console.SetOut(console); }
    }
}
