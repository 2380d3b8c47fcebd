/*
 * Checks the look of the extra players with eight players in a dungeon. It covers their body tint,
 * goat indicator colour, number badge and a damage flash that stays on one icon. LitDots measures
 * a badge by counting pure white pixels in its sprite texture, so different badges give different
 * counts.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlayerLookTests
{
    private static PlayerFarming P(int n) => PlayerFarming.players.First(p => p.playerID == n - 1);

    /// <summary>
    /// Counts the pure white pixels in the sprite of the badge child "Text (1)".
    /// </summary>
    private static int LitDots(PlayerFarming p) =>
        p.CoopIndicatorGoat.transform.Find("Text (1)").GetComponent<Image>().sprite.texture.GetPixels().Count(c => c == Color.white);

    [Fact]
    public void ExtraPlayersGetTheirColoursBadgesAndOwnDamageFlash()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        Host.PlugInJoysticks(7);
        FrameLoop.Run(2f);

        // P1 and P2 keep the game's untinted white.
        Assert.All(new[] { P(1), P(2) }, p => Assert.Equal((1f, 1f, 1f), (p.Spine.skeleton.R, p.Spine.skeleton.G, p.Spine.skeleton.B)));
        var skeleton = P(3).Spine.skeleton;
        // The tint is reset first, so the assert below shows that SetSkin applies it again.
        skeleton.R = skeleton.G = skeleton.B = 1f; // a skin reload resets the tint
        P(3).SetSkin(true);
        Assert.Equal((0.4f, 0.7f, 1f, 1f), (skeleton.R, skeleton.G, skeleton.B, skeleton.A));
        // P8 has its own tint, 0.25, 1, 1.
        Assert.Equal((0.25f, 1f, 1f), (P(8).Spine.skeleton.R, P(8).Spine.skeleton.G, P(8).Spine.skeleton.B));
        Assert.Equal(new Color(0.2f, 0.9f, 0.3f, 1f), P(5).CoopIndicatorGoat.transform.Find("Goat").GetComponent<Image>().color);
        // The HUD icon uses the same green as the indicator above P5.
        Assert.Equal(new Color(0.2f, 0.9f, 0.3f, 1f), P(5).hudHearts.coopIndicatorIcon.GoatImage.color);
        Assert.Equal("5", P(5).hudHearts.coopIndicatorIcon.UserName.text);
        // Range(3, 6) yields 3 to 8, so every extra player has a badge with lit pixels.
        Assert.All(Enumerable.Range(3, 6), n => Assert.True(LitDots(P(n)) > 0));
        Assert.NotEqual(LitDots(P(3)), LitDots(P(8)));

        CoopIndicatorIcon.AnimateDamageOnIcons(P(4));
        // No frame is stepped; the red shows at once after the call.
        Assert.Equal(Color.red, P(4).hudHearts.coopIndicatorIcon.GoatImage.color);
        Assert.DoesNotContain(PlayerFarming.players, p => p != P(4) && p.hudHearts.coopIndicatorIcon.GoatImage.color == Color.red);
    }
}
