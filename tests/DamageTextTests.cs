/*
 * Checks the floating damage numbers: their text, size, rise and fade, how they spread within one
 * frame, the distance cutoff, and how damage passed from one enemy to another is shown. Label
 * picks out the single active label with a given text.
 */
using System.Linq;
using HealthbarPlugin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DamageTextTests
{
    /// <summary>
    /// Single throws if no active label or more than one has this text, so each call also proves
    /// the text is unique.
    /// </summary>
    static Text Label(string text) => Resources.FindObjectsOfTypeAll<Text>().Single(label => label.name == "Label" && label.transform.parent.gameObject.activeSelf && label.text == text);

    [Fact]
    public void HitShowsNumberThatRisesFadesAndGoes()
    {
        Host.Reset();
        HealthManager enemy = Host.Enemy("Crawler", 100);
        Host.Hit(enemy, 30);
        Text label = Label("-30");
        Assert.Equal(55, label.fontSize);
        Assert.Equal(1f, label.transform.parent.position.y);
        // Over 0.5 s the alpha reaches .5 and the label rises from 1 to 1.7, a rise of 1.4 units
        // per second; after one second the label is gone.
        Host.Frames(.5f);
        Assert.Equal(.5f, label.color.a, 2);
        Assert.Equal(1.7f, label.transform.parent.position.y, 2);
        Host.Frames(.5f);
        Assert.Empty(Host.DamageTexts());
        using (Host.Set(Plugin.DamageTextUseSign, false))
        {
            Host.Hit(enemy, 5);
            Assert.Equal(new[] { "5" }, Host.DamageTexts());
        }
    }

    [Fact]
    public void HitsInOneFrameSpreadAndFarOnesShowNone()
    {
        Host.Reset();
        HealthManager enemy = Host.Enemy("Crawler", 100);
        Host.Hit(enemy, 1);
        Host.Hit(enemy, 2);
        // The second hit in the same frame is moved to x 2.85 instead of the enemy's 2.
        Assert.Equal(2.85f, Label("-2").transform.parent.position.x, 3);
        // An enemy at x 40 is too far from the hero to show a number.
        HealthManager far = Host.Enemy("Far", 100, x: 40f);
        Host.Hit(far, 3);
        Assert.DoesNotContain("-3", Host.DamageTexts());
    }

    [Fact]
    public void DamageSentOnCountsOnceForTheTaker()
    {
        Host.Reset();
        HealthManager body = Host.Enemy("Body", 100), part = Host.Enemy("Part", 50);
        // The part passes its damage on to the body, so only one "-10" appears, the body shows
        // 90/100, and the part gets no view.
        part.SendDamageTo = body;
        Host.Hit(part, 10);
        Assert.Equal(new[] { "-10" }, Host.DamageTexts());
        Assert.Equal("90/100", Host.Part<Text>(body.GetComponent<EnemyHealthBar>(), "Health").text);
        Assert.Null(part.GetComponent<HealthBarView>());
    }
}
