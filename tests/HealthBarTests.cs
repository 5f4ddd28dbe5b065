/*
 * Covers plug-in start-up and the life of enemy and boss health bars: when a bar appears, what it
 * shows, where it sits, and when it is hidden or removed. It also checks how settings reshape a
 * bar. Each test begins with Host.Reset, and any setting changed through Host.Set goes back to its
 * old value at the end of its using block. Enemies with 100 or 200 health get an EnemyHealthBar,
 * those with 400 to 900 get a BossHealthBar, and one with 20000 gets none. Host.Part finds a bar's
 * pieces by child name, so "Panel", "Fill", "Health", "Name" and "Background" must match the names
 * the views create.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using HealthbarPlugin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HealthBarTests
{
    [Fact]
    public void StartBindsSettingsPatchesTheGameAndCreatesDamageTexts()
    {
        Host.Reset();
        Assert.True(Plugin.Ready);
        Assert.True(Plugin.ShowEnemyHealthBar.Value);
        Assert.NotNull(DamageTextManager.Instance);
        // Patch info on TakeDamage shows that Harmony patches were applied during start-up.
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(HealthManager), "TakeDamage")));
    }

    [Fact]
    public void PlayerHitShowsEnemyBarThatHidesAfterDelayAndAtDeath()
    {
        Host.Reset();
        HealthManager enemy = Host.Enemy("Crawler", 100);
        Host.Hit(enemy, 30);
        // A short run of frames lets the view update whether it is displayed before the checks.
        Host.Frames(.1f);
        var view = enemy.GetComponent<EnemyHealthBar>();
        Assert.True(view.IsDisplayed);
        // A 30 hit on 100 health leaves a fill of .7 and the text "70/100"; the bar sits 1.5 above
        // the enemy at y 0, and the panel has the default width of 100.
        Assert.Equal(.7f, Host.Part<Image>(view, "Fill").fillAmount, 3);
        Assert.Equal("70/100", Host.Part<Text>(view, "Health").text);
        Assert.Equal(1.5f, Host.Ui(view).transform.position.y);
        Assert.Equal(100f, Host.Part<RectTransform>(view, "Panel").sizeDelta.x);
        // Three seconds without a hit remove the component itself. The next hit (70 to 40) adds it
        // again, and the 50 hit takes the enemy below zero, which removes it.
        Host.Frames(3f);
        Assert.Null(enemy.GetComponent<EnemyHealthBar>());
        Host.Hit(enemy, 30);
        Assert.True(enemy.GetComponent<EnemyHealthBar>().IsDisplayed);
        Host.Hit(enemy, 50);
        Assert.Null(enemy.GetComponent<EnemyHealthBar>());
    }

    [Fact]
    public void NoBarForOtherDamageTooMuchHealthOrWhenOff()
    {
        Host.Reset();
        HealthManager other = Host.Enemy("Other", 100);
        // Non-hero damage and ApplyExtraDamage add no bar, and 20000 health is above the limit for
        // any bar.
        Host.Hit(other, 10, hero: false);
        other.ApplyExtraDamage(10);
        HealthManager huge = Host.Enemy("Huge", 20000);
        Host.Hit(huge, 10);
        Assert.Null(other.GetComponent<HealthBarView>());
        Assert.Null(huge.GetComponent<HealthBarView>());
        using (Host.Set(Plugin.ShowEnemyHealthBar, false))
        {
            HealthManager off = Host.Enemy("Off", 100);
            Host.Hit(off, 10);
            // With the setting off a component may still exist, but it must not be displayed.
            Assert.False(off.GetComponent<EnemyHealthBar>()?.IsDisplayed ?? false);
        }
    }

    [Fact]
    public void BarHidesOutOfRangeAndWithItsColliderOff()
    {
        HeroController hero = Host.Reset();
        HealthManager enemy = Host.Enemy("Crawler", 100);
        var collider = enemy.gameObject.AddComponent<Collider2D>();
        Host.Hit(enemy, 10);
        var view = enemy.GetComponent<EnemyHealthBar>();
        // At x 60 the hero is too far from the enemy at x 2, so the bar hides; it shows again at
        // the origin.
        hero.transform.position = new Vector3(60f, 0f, 0f);
        Host.Frames(.1f);
        Assert.False(view.IsDisplayed);
        hero.transform.position = Vector3.zero;
        Host.Frames(.1f);
        Assert.True(view.IsDisplayed);
        // Turning off the enemy's collider also hides its bar.
        collider.enabled = false;
        Host.Frames(.1f);
        Assert.False(view.IsDisplayed);
    }

    [Fact]
    public void SettingsShapeTheEnemyBar()
    {
        Host.Reset();
        HealthManager enemy = Host.Enemy("Crawler", 100);
        enemy.gameObject.AddComponent<Renderer>().bounds = new Bounds(Vector3.zero, new Vector3(2f, 6f, 0f));
        using (Host.Set(Plugin.HealthBarFillMarginTop, 6f))
        using (Host.Set(Plugin.HealthBarFillMarginBottom, 6f))
        {
            Host.Hit(enemy, 60);
            var view = enemy.GetComponent<EnemyHealthBar>();
            // Half-height 3 plus 0.5 above the enemy; margins of 6 and 6 shrink to fit a bar 10 high.
            Assert.Equal(3.5f, Host.Ui(view).transform.position.y);
            RectTransform fill = Host.Part<RectTransform>(view, "Fill");
            // Each margin ends at 4.5, leaving 1 unit of fill inside the 10-unit height.
            Assert.Equal(4.5f, fill.offsetMin.y, 3);
            Assert.Equal(-4.5f, fill.offsetMax.y, 3);
            Text numbers = Host.Part<Text>(view, "Health");
            // The 60 hit leaves 40 of 100, which is below half and gives the white text checked
            // next.
            Assert.Equal(25f, numbers.transform.GetComponent<RectTransform>().anchoredPosition.y, 3);
            // Below half health the numbers turn white.
            Assert.Equal(Color.white, numbers.color);
        }
        // Turning the numbers off rebuilds the view with no Text under its root.
        using (Host.Set(Plugin.ShowHealthBarNumbers, false))
            Assert.Empty(Host.Ui(enemy.GetComponent<EnemyHealthBar>()).transform.GetComponentsInChildren<Text>(true));
    }

    [Fact]
    public void BossesGetNamedScreenBarsThatStack()
    {
        Host.Reset();
        HealthManager first = Host.Enemy("First", 900), second = Host.Enemy("Second", 600, x: 4f);
        second.gameObject.AddComponent<EnemyDeathEffects>().journalRecord = new EnemyJournalRecord { DisplayName = "Stone Queen" };
        Host.Hit(first, 100);
        Host.Hit(second, 100);
        var top = first.GetComponent<BossHealthBar>();
        var below = second.GetComponent<BossHealthBar>();
        Assert.Equal("Stone Queen", Host.Part<Text>(below, "Name").text);
        Assert.Equal("500/600", Host.Part<Text>(below, "Health").text);
        // Boss bars stack by the order of their first hit: the first at -42 from the top and the
        // next 74 lower at -116.
        Assert.Equal(-42f, Host.Part<RectTransform>(top, "Panel").anchoredPosition.y);
        Assert.Equal(-116f, Host.Part<RectTransform>(below, "Panel").anchoredPosition.y);
        // Placing the bars at the bottom flips the offsets to 42 and 116. They are sorted before
        // comparing because the test does not check which boss gets which slot.
        using (Host.Set(Plugin.BossHealthBarBottomPosition, true))
        {
            float[] heights = { Host.Part<RectTransform>(first.GetComponent<BossHealthBar>(), "Panel").anchoredPosition.y,
                                Host.Part<RectTransform>(second.GetComponent<BossHealthBar>(), "Panel").anchoredPosition.y };
            Assert.Equal(new[] { 42f, 116f }, heights.OrderBy(y => y));
        }
    }

    [Fact]
    public void HiddenBossBarGivesUpItsSlot()
    {
        HeroController hero = Host.Reset();
        HealthManager a = Host.Enemy("A", 900), b = Host.Enemy("B", 900, x: 15f), c = Host.Enemy("C", 900, x: -2f);
        foreach (HealthManager boss in new[] { a, b, c }) Host.Hit(boss, 10);
        // B is beyond the 20 units of a boss bar once the hero walks left.
        hero.transform.position = new Vector3(-6f, 0f, 0f);
        Host.Frames(.1f);
        Assert.False(b.GetComponent<BossHealthBar>().IsDisplayed);
        // With B hidden, C (hit third) moves up into the second slot at -116.
        Assert.Equal(-116f, Host.Part<RectTransform>(c.GetComponent<BossHealthBar>(), "Panel").anchoredPosition.y);
    }

    [Fact]
    public void EnemyHealedPastTheThresholdTurnsBoss()
    {
        Host.Reset();
        HealthManager enemy = Host.Enemy("Grower", 200);
        Host.Hit(enemy, 10);
        Assert.NotNull(enemy.GetComponent<EnemyHealthBar>());
        // Raising hp above initHp makes the shown maximum 400, and the bar switches from the enemy
        // kind to the boss kind.
        enemy.hp = 400;
        Host.Hit(enemy, 10);
        Assert.Null(enemy.GetComponent<EnemyHealthBar>());
        Assert.Equal("390/400", Host.Part<Text>(enemy.GetComponent<BossHealthBar>(), "Health").text);
    }

    [Fact]
    public void HealToMaxOrDeathEndsTheBar()
    {
        Host.Reset();
        HealthManager enemy = Host.Enemy("Crawler", 100);
        Host.Hit(enemy, 10);
        // Healing to full removes the bar; SetIsDead(false) keeps it and SetIsDead(true) removes
        // it.
        enemy.HealToMax();
        Assert.Null(enemy.GetComponent<EnemyHealthBar>());
        Host.Hit(enemy, 10);
        enemy.SetIsDead(false);
        Assert.NotNull(enemy.GetComponent<EnemyHealthBar>());
        enemy.SetIsDead(true);
        Assert.Null(enemy.GetComponent<EnemyHealthBar>());
    }

    [Fact]
    public void SettingChangeRebuildsViewsAndSceneChangeRemovesThem()
    {
        Host.Reset();
        HealthManager enemy = Host.Enemy("Crawler", 100);
        Host.Hit(enemy, 10);
        // This sprite is kept so the test can later check that the rebuild destroyed it.
        Sprite before = Host.Part<Image>(enemy.GetComponent<EnemyHealthBar>(), "Fill").sprite;
        using (Host.Set(Plugin.HealthBarWidth, 150f))
        {
            var view = enemy.GetComponent<EnemyHealthBar>();
            Assert.True(view.IsDisplayed);
            Assert.Equal(150f, Host.Part<RectTransform>(view, "Panel").sizeDelta.x);
            // Unity's == treats a destroyed object as null, which Assert.Null on the plain
            // reference would not detect.
            Assert.True(before == null);
            // The rebuilt fill texture matches the new 150 width.
            Assert.Equal(150, Host.Part<Image>(view, "Fill").sprite.texture.width);
        }
        // Loading a scene removes every bar and damage number.
        UnityEngine.SceneManagement.SceneManager.LoadScene("Next");
        Assert.Null(enemy.GetComponent<EnemyHealthBar>());
        Assert.Empty(Host.DamageTexts());
    }

    [Fact]
    public void BarsShareRoundedSpriteElseSolid()
    {
        Host.Reset();
        HealthManager a = Host.Enemy("A", 100), b = Host.Enemy("B", 100);
        Host.Hit(a, 10);
        Host.Hit(b, 10);
        Sprite rounded = Host.Part<Image>(a.GetComponent<EnemyHealthBar>(), "Fill").sprite;
        // Both bars share one sprite instance; a mostly transparent corner pixel and an opaque
        // middle pixel show the rounding.
        Assert.Same(rounded, Host.Part<Image>(b.GetComponent<EnemyHealthBar>(), "Fill").sprite);
        Assert.True(rounded.texture.GetPixel(0, 0).a < .5f);
        Assert.Equal(1f, rounded.texture.GetPixel(50, 5).a);
        // At height 1 the fill uses a 1-pixel-wide texture instead of the rounded one.
        using (Host.Set(Plugin.HealthBarHeight, 1f))
            Assert.Equal(1, Host.Part<Image>(a.GetComponent<EnemyHealthBar>(), "Fill").sprite.texture.width);
    }

    [Fact]
    public void CustomPngReplacesTheBackgroundElseBuiltIn()
    {
        Host.Reset();
        // The PNG goes into CustomTextures beside the plug-in assembly, and the finally block
        // deletes the folder so other tests get the built-in textures.
        string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "CustomTextures");
        Directory.CreateDirectory(folder);
        // A 3 by 2 PNG.
        File.WriteAllBytes(Path.Combine(folder, "EnemyBackground.png"), System.Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEElEQVR4nGNgaPj/H46ROQC4Cg71MgUCWAAAAABJRU5ErkJggg=="));
        try
        {
            // With scale mode 2 the background keeps its aspect ratio and is shown untinted in
            // white, while the fill keeps the built-in 100-wide texture.
            using (Host.Set(Plugin.CustomTextureScaleMode, 2))
            {
                HealthManager enemy = Host.Enemy("Crawler", 100);
                Host.Hit(enemy, 10);
                Image background = Host.Part<Image>(enemy.GetComponent<EnemyHealthBar>(), "Background");
                Image fill = Host.Part<Image>(enemy.GetComponent<EnemyHealthBar>(), "Fill");
                Assert.Equal(3, background.sprite.texture.width);
                Assert.Equal(Color.white, background.color);
                Assert.True(background.preserveAspect);
                Assert.Equal(100, fill.sprite.texture.width);
                Assert.False(fill.preserveAspect);
            }
        }
        finally { Directory.Delete(folder, true); }
    }
}
