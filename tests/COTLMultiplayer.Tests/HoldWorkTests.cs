/*
 * Checks a hold-to-work interaction shared by two of five players. playerID 0 and playerID 4 hold
 * button 9 on the same rubble. Progress after 0.25 s shows that both players' work counts. The log
 * shows that the rubble's per-player button array was widened to eight slots, which lets playerID
 * 4 take part at all.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class HoldWorkTests
{
    // 5 players: players 5 and 1 hold interact on the same rubble and clear it together; nobody is frozen.
    [Fact]
    public void PlayersOneAndFiveClearRubbleTogether()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(4);
        int logStart = ManualLogSource.Lines.Count;
        var rubble = new GameObject("Rubble", typeof(Interaction_PlayerClearRubble)).GetComponent<Interaction_PlayerClearRubble>();
        // RequireUseOthersFirst is switched on before anyone presses.
        rubble.RequireUseOthersFirst = true;
        var workers = PlayerFarming.players.Where(p => p.playerID == 0 || p.playerID == 4).ToList();
        foreach (var player in workers)
        {
            player.interactor.CurrentInteraction = rubble;
            player.rewiredPlayer.SetButton(9, true);
        }
        // Both buttons stay held through this run and the next, and are released only after the
        // rubble is gone.
        FrameLoop.Run(0.25f);

        Assert.All(workers, p => Assert.Equal(StateMachine.State.Custom, p.state.CURRENT_STATE));
        // No player, including the three not working, is frozen in InActive.
        Assert.DoesNotContain(PlayerFarming.players, p => p.state.CURRENT_STATE == StateMachine.State.InActive);
        // Two workers: twice the progress of the time held.
        Assert.True(rubble.Progress > 0.4f, "progress " + rubble.Progress);
        FrameLoop.Run(0.4f);
        // The rubble is cleared within 0.65 s of holding in total.
        Assert.False(rubble.gameObject.activeSelf);
        foreach (var player in workers)
            player.rewiredPlayer.SetButton(9, false);
        FrameLoop.Step();

        var lines = ManualLogSource.Lines.Skip(logStart).ToList();
        // The whole line is compared, including the log source prefix and its padded "Info" level.
        Assert.Contains("[Info   :COTL Multiplayer Expansion 8P] [MP] Expanded Interaction_PlayerClearRubble.buttonDown to 8", lines);
        Assert.DoesNotContain(lines, l => l.Contains("Suppressed") || l.Contains("Exception"));
        // After the release both workers go back to Idle and are not stuck in Custom.
        Assert.All(workers, p => Assert.Equal(StateMachine.State.Idle, p.state.CURRENT_STATE));
    }
}
