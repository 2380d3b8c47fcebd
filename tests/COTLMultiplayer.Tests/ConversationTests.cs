/*
 * Three players share the base while P3 holds a conversation with a follower. Input is faked
 * through each player's rewiredPlayer buttons and frame steps. The log and navigator state show
 * that the talk does not freeze the others, that only P3 can advance it, and that control returns
 * to P1 afterwards. A second scene checks that a conversation left open in the temple is closed on
 * a timer.
 */
using System.Linq;
using BepInEx.Logging;
using MMTools;
using src.UINavigator;
using UnityEngine;
using Xunit;

public class ConversationTests
{
    /// <summary>
    /// Holds the action for one frame, then releases it and steps again so the release is seen.
    /// Each press therefore costs two frames.
    /// </summary>
    private static void Press(PlayerFarming player, int action)
    {
        player.rewiredPlayer.SetButton(action, true);
        FrameLoop.Step();
        player.rewiredPlayer.SetButton(action, false);
        FrameLoop.Step();
    }

    /// <summary>
    /// Builds a conversation with the given number of lines, all spoken by npc, and starts it
    /// through MMConversation.
    /// </summary>
    private static ConversationObject Talk(GameObject npc, int lines)
    {
        var conversation = new ConversationObject();
        for (int i = 0; i < lines; i++)
            conversation.Entries.Add(new ConversationEntry { Speaker = npc, Text = "line " + i });
        MMConversation.Play(conversation, true, false, null);
        return conversation;
    }

    // 3 players in the base: player 3 talks to a follower; the others keep moving, only player 3 advances.
    // In the temple a conversation left open for 20 s is force-closed.
    [Fact]
    public void ConversationDoesNotFreezeOthersAndOwnerAdvances()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(2);
        // The asserts below skip log lines written before this point, so earlier tests cannot
        // satisfy them.
        int logStart = ManualLogSource.Lines.Count;
        var p = PlayerFarming.players.OrderBy(x => x.playerID).ToList();
        var npc = new GameObject("Follower", typeof(interaction_FollowerInteraction));
        p[2].interactor.CurrentInteraction = npc.GetComponent<interaction_FollowerInteraction>();
        Press(p[2], 9);
        Object.FindObjectOfType<Lamb.UI.FollowerInteractionWheel.UIFollowerInteractionWheelOverlayController>().Hide(); // P3 picks "talk" on the wheel
        Talk(npc, 2);
        FrameLoop.Run(1f);

        Assert.Contains(ManualLogSource.Lines.Skip(logStart), l => l.EndsWith("[QoL] Opened non-blocking NPC conversation for player 3"));
        Assert.False(LetterBox.IsPlaying);
        Assert.NotEqual(StateMachine.State.InActive, p[0].state.CURRENT_STATE);
        Vector3 before = p[1].transform.position;
        // P2 holds action 1 for a quarter second and must move more than half a unit to the right.
        // This shows P2 is not frozen by P3's conversation.
        p[1].rewiredPlayer.SetButton(1, true);
        FrameLoop.Run(0.25f);
        p[1].rewiredPlayer.SetButton(1, false);
        Assert.True(p[1].transform.position.x > before.x + 0.5f);

        // P2 pressing the same action advances nothing, because the navigator still takes input
        // only from P3.
        Press(p[1], 64);
        Assert.Same(p[2], UINavigatorNew.Instance.AllowInputOnlyFromPlayer);
        // P3's first press moves to the second line. The next press closes the two-line
        // conversation.
        Press(p[2], 64);
        Assert.True(MMConversation.isPlaying);
        Press(p[2], 64);
        Assert.False(MMConversation.isPlaying);
        Assert.Contains(ManualLogSource.Lines.Skip(logStart), l => l.EndsWith("[QoL] Closed non-blocking NPC conversation"));
        FrameLoop.Run(0.5f);
        Assert.All(p, x => Assert.Equal(StateMachine.State.Idle, x.state.CURRENT_STATE));
        // After the close, the navigator takes input from P1 again.
        Assert.Same(p[0], UINavigatorNew.Instance.AllowInputOnlyFromPlayer);

        Host.OpenBaseScene(FollowerLocation.Church);
        Host.PlugInJoysticks(2);
        Talk(null, 3);
        // Runs half a second past the 20 s limit, so the forced close has happened by the check.
        FrameLoop.Run(20.5f);
        Assert.False(MMConversation.isPlaying);
        Assert.Contains(ManualLogSource.Lines.Skip(logStart), l => l.Contains("[Emergency] Forcibly closed a stuck conversation"));
    }
}
