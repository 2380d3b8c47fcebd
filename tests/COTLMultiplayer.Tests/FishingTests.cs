/*
 * Checks that fishing stays a two-player activity when eight players are in the scene. playerID 4
 * and then playerID 0 each press button 9 for a single frame on the same spot. The test then reads
 * both the plug-in log and the Unity log to see who was turned away and who caught the fish.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class FishingTests
{
    // 8 players at a fishing spot: player 5 is turned away, player 1 fishes with only two players in each step.
    [Fact]
    public void FishingStaysTwoPlayerWithEightPresent()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(7);
        // Two marks are taken because the plug-in log and the Unity log are separate line lists.
        int logStart = ManualLogSource.Lines.Count, unityLogStart = Debug.Lines.Count;
        var spot = new GameObject("Fishing", typeof(Interaction_Fishing)).GetComponent<Interaction_Fishing>();
        spot.fishable = new GameObject("Fish", typeof(Fishable)).GetComponent<Fishable>();
        foreach (int id in new[] { 4, 0 })
        {
            // The order 4 then 0 makes the turned-away player try first, so player 0's catch shows
            // the spot was left usable.
            var player = PlayerFarming.players.Single(p => p.playerID == id);
            player.interactor.CurrentInteraction = spot;
            player.rewiredPlayer.SetButton(9, true);
            FrameLoop.Step();
            player.rewiredPlayer.SetButton(9, false);
        }
        FrameLoop.Run(1f);

        Assert.Contains(ManualLogSource.Lines.Skip(logStart), l => l.Contains("[MP] Ignored fishing interaction for unsupported playerID=4"));
        // CaughtBy holds playerID 0, which is player 1 in the one-based wording of the summary
        // above.
        Assert.Equal(0, spot.fishable.CaughtBy.playerID);
        var steps = Debug.Lines.Skip(unityLogStart).ToList();
        // "of 2" in both step lines shows the fishing steps counted two players, not eight.
        Assert.Contains("[Unity Log] Fish caught by player 0 of 2", steps);
        Assert.Contains("[Unity Log] No catch for player 1 of 2", steps);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(logStart), l => l.Contains("Exception") || l.Contains("Suppressed"));
        Assert.Equal(8, PlayerFarming.players.Count);
        // Both the list and the count stay at 8, so refusing player 5 removed nobody.
        Assert.Equal(8, PlayerFarming.playersCount);
    }
}
