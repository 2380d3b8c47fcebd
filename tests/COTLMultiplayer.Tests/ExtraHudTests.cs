/*
 * Checks the per-player HUD for extra co-op players, running as one long scenario in a four-player
 * dungeon. It covers heart bars, fervour, coloured widgets, the low-health alert, the trinket
 * cards and the off-screen arrow. The small helpers read private HUD state by reflection, so the
 * asserts see what the bar has drawn rather than what the health component holds. The steps share
 * one scene, and each later step expects the state the earlier ones left.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ExtraHudTests
{
    /// <summary>
    /// Maps the 1-based player number used in the asserts to playerID n - 1, so P(3) is playerID 2.
    /// </summary>
    private static PlayerFarming P(int n) => PlayerFarming.players.First(p => p.playerID == n - 1);
    /// <summary>
    /// Reads the private _shownHP of a player's heart bar, which is the HP value the bar currently
    /// displays.
    /// </summary>
    private static float Shown(int n) => (float)typeof(HUD_Hearts).GetField("_shownHP", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(P(n).hudHearts);
    /// <summary>
    /// Reads the private createdLoop flag of a heart bar, which is taken as that bar's low-health
    /// alert running.
    /// </summary>
    private static bool Alerting(HUD_Hearts bar) => (bool)typeof(HUD_Hearts).GetField("createdLoop", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bar);

    [Fact]
    public void EachExtraPlayerHasOwnHeartsFervourWidgetAndSharedLowHealthAlert()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        // Marks the start of this test's Unity log lines, so the final exception check ignores
        // earlier tests.
        int start = Debug.Lines.Count;
        Host.PlugInJoysticks(3);
        FrameLoop.Run(1f);

        float Y(int n) => ((RectTransform)P(n).hudHearts.transform).anchoredPosition.y;
        // Heart bars for the extra players are named by the 1-based player number, P3 and P4.
        Assert.Equal(new[] { "HUD_Hearts_P3", "HUD_Hearts_P4" }, new[] { P(3).hudHearts.name, P(4).hudHearts.name });
        // Anchored y falls with each later player, so the bars stack downward below P2's.
        Assert.True(Y(2) > Y(3) && Y(3) > Y(4));

        P(3).health.HP = 4f;
        FrameLoop.Step();
        // Only P3's bar shows 4, so an HP change reaches only that player's bar after one frame.
        Assert.Equal(new[] { 6f, 6f, 4f, 6f }, Enumerable.Range(1, 4).Select(Shown));

        P(4).GetBlackSoul(1, true, true);
        // The soul given to P4 fills no other player's fervour.
        Assert.Equal(new[] { 0f, 0f, 0f }, Enumerable.Range(1, 3).Select(n => P(n).hudHearts.faithAmmo.Ammo));
        Assert.True(P(4).hudHearts.faithAmmo.Ammo > 0f);

        var widgets = HUD_Manager.Instance.GetComponentsInChildren<Image>(true).Where(i => i.name == "PlayerTwoWidget(Clone)").Select(i => i.color);
        // Superset lets other widget colours exist, as long as all three extra colours appear.
        Assert.Superset(new[] { new Color(0.6f, 0.3f, 0.9f, 1f), new Color(1f, 0.6f, 0.1f, 1f), new Color(0.4f, 0.7f, 1f, 1f) }.ToHashSet(), widgets.ToHashSet());

        P(2).health.HP = 2f;
        FrameLoop.Step();
        // P2 alone at 2 HP starts no alert on any bar.
        Assert.DoesNotContain(PlayerFarming.players, p => Alerting(p.hudHearts));
        P(3).health.HP = P(4).health.HP = 2f;
        FrameLoop.Run(0.1f);
        // With three players at 2 HP exactly one bar alerts, so the alert is shared and not
        // repeated per bar.
        Assert.Single(PlayerFarming.players, p => Alerting(p.hudHearts));

        // The game tells both trinket cards of a player's trinket change; only that player's own card updates.
        var cards = HUD_Manager.Instance.GetComponentsInChildren<HUD_ActiveTrinketsCoOp>(true);
        // Only two trinket cards exist, bound to P1 and P2; P3's trinkets have no card of their
        // own.
        Assert.Equal(new[] { P(1), P(2) }, cards.Select(c => c.playerFarming));
        P(3).RunTrinkets.Add("Trinket");
        foreach (var card in cards) card.OnTrinketsChanged(P(3));
        P(2).RunTrinkets.Add("Trinket");
        foreach (var card in cards) card.OnTrinketsChanged(P(2));
        // Card 0 stays hidden through both changes, and card 1 shows only after P2's own change.
        Assert.Equal(new[] { false, true }, cards.Select(c => c.CardPrefab.gameObject.activeSelf));
        Assert.Equal("1", cards[1].CardPrefab.CardQuantity.text);

        // P3 far off screen: its arrow sits on its clamped widget and points toward P3.
        P(3).transform.position = PlayerFarming.Instance.transform.position + new Vector3(200f, 0f, 0f);
        FrameLoop.Step();
        // Reads element 2, which is playerID 2 or P3, from a static array on the plug-in's Patches
        // type.
        object Slot3(string field) => ((System.Array)AccessTools.Field(AccessTools.TypeByName("COTLMultiplayerExpansion.Patches"), field).GetValue(null)).GetValue(2);
        Transform widget = ((Image)Slot3("_playerWidgets")).transform, arrow = (RectTransform)Slot3("_playerArrows");
        // The widget is clamped 60 px inside the right edge of the screen.
        Assert.Equal(Screen.width - 60f, widget.position.x);
        Assert.Equal(widget.position, arrow.position);
        // up.x above 0.99 means the arrow points almost straight right, toward P3 at +200 on x.
        Assert.True(arrow.up.x > 0.99f, "arrow.up " + arrow.up);
        Assert.DoesNotContain(Debug.Lines.Skip(start), l => l.StartsWith("[Unity Exception]"));
    }
}
