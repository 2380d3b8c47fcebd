/*
 * Checks that menus opened by extra players belong to the player who opened them. P3 opens the
 * cooking minigame and P2 the follower wheel, while P1 keeps playing. Press holds a button for one
 * frame and releases it on the next, so every press is seen as both down and up. The wheel is
 * reopened at the end to check that its ownership, or session, comes back with it.
 */
using System.Linq;
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using UnityEngine;
using Xunit;

public class PersonalMenuTests
{
    /// <summary>
    /// Maps the 1-based player number to playerID n - 1.
    /// </summary>
    private static PlayerFarming P(int n) => PlayerFarming.players.First(p => p.playerID == n - 1);

    /// <summary>
    /// Takes two frames in total, one with the button held and one released.
    /// </summary>
    private static void Press(int n, int action)
    {
        P(n).rewiredPlayer.SetButton(action, true);
        FrameLoop.Step();
        P(n).rewiredPlayer.SetButton(action, false);
        FrameLoop.Step();
    }

    [Fact]
    public void OnlyTheOpenerDrivesTheirMinigameAndOthersKeepPlaying()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(2);
        FrameLoop.Run(1f);
        new GameObject("Cauldron").AddComponent<Interaction_Cauldron>().OnInteract(P(3).state);
        FrameLoop.Run(0.5f);
        new GameObject("Follower", typeof(Follower)).AddComponent<interaction_FollowerInteraction>().OnInteract(P(2).state);
        FrameLoop.Run(0.5f);
        var minigame = Object.FindObjectOfType<UICookingMinigameOverlayController>();
        var wheel = Object.FindObjectOfType<UIFollowerInteractionWheelOverlayController>();

        // Neither personal menu blocks the menus for the whole game.
        Assert.False(UIManager.Instance.MenusBlocked);
        // Only the two openers are InActive; P1 stays Idle.
        Assert.Equal(new[] { StateMachine.State.Idle, StateMachine.State.InActive, StateMachine.State.InActive }, new[] { 1, 2, 3 }.Select(n => P(n).state.CURRENT_STATE));
        var tags = Object.FindObjectsOfType<RectTransform>().Where(r => r.name.StartsWith("COTLMP Menu Owner")).ToList();
        Assert.Equal(new[] { "COTLMP Menu Owner P2", "COTLMP Menu Owner P3" }, tags.Select(t => t.name).OrderBy(n => n));
        // The two owner tags sit at different anchors, so they do not overlap.
        Assert.NotEqual(tags[0].anchorMin, tags[1].anchorMin);

        Press(1, 9);
        // The minigame object still exists, because P1 cannot drive P3's minigame.
        Assert.True(minigame);
        Press(3, 9);
        // Unity's bool operator is false once the object is destroyed, so P3's press ended it.
        Assert.False(minigame);
        Assert.Contains(Debug.Lines, l => l.StartsWith("[Unity Log] Cooking minigame: P3"));
        Press(2, 94);
        // After P2's action 94 nobody is left locked or InActive.
        Assert.All(PlayerFarming.players, p => Assert.False(p.state.LockStateChanges || p.state.CURRENT_STATE == StateMachine.State.InActive));

        // The same wheel opened again keeps its session: the compact layout comes back and P2's cancel closes it.
        wheel.Show(null, null, true, false, P(2));
        FrameLoop.Run(0.5f);
        Assert.Contains(Object.FindObjectsOfType<RectTransform>(), r => r.name == "COTLMP Menu Owner P2");
        Press(2, 94);
        Assert.False(wheel.gameObject.activeSelf);
        // Closing the reopened wheel leaves P2 unlocked as well.
        Assert.False(P(2).state.LockStateChanges);
    }
}
