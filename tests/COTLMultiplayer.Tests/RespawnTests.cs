/*
 * Checks that extra players come back after they were lost. One test covers waking the party after
 * a player is removed, and the other starts a new run. Both tests read the plug-in log from a mark
 * taken after setup. Both finish by opening a non-co-op base scene, so no extra players are
 * carried into the next test.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class RespawnTests
{
    [Fact]
    public void WakingThePartyRespawnsALostExtraPlayerAwake()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        Host.PlugInJoysticks(4);
        FrameLoop.Run(3f);
        int mark = ManualLogSource.Lines.Count;

        // Removes playerID 3, leaving a gap between slots 2 and 4.
        CoopManager.Instance.RemoveCoopPlayer(PlayerFarming.players.First(p => p.playerID == 3), true, false, false);
        // The wake call with 2 HP is what respawns the missing slot.
        CoopManager.WakeAllKnockedOutPlayersWithHealth(2f);
        FrameLoop.Run(1f);

        Assert.Contains(ManualLogSource.Lines.Skip(mark), l => l.Contains("[MP] Auto-respawn (WakeAllKnockedOutPlayersWithHealth") && l.EndsWith("spawning missing slot 3"));
        PlayerFarming back = PlayerFarming.players.Single(p => p.playerID == 3);
        Assert.Equal(StateMachine.State.Idle, back.state.CURRENT_STATE);
        Assert.False(back.IsKnockedOut);
        // At least 1 HP is checked rather than the exact 2.
        Assert.True(back.health.HP >= 1f);

        // Runs out the pending routines before the scene is reset.
        FrameLoop.Run(7f); // lets the revive routines and the revive window run out
        Host.OpenBaseScene(coop: false);
    }

    [Fact]
    public void ANewRunRespawnsTheExtraPlayersOnceTheLambIsBack()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        Host.PlugInJoysticks(4);
        FrameLoop.Run(1f);
        int mark = ManualLogSource.Lines.Count;

        GameManager.GetInstance().NewRun();
        Host.LoadScene(FollowerLocation.Dungeon1_1);
        // Right after the load only the Lamb and playerID 1 exist; the extra players come later.
        Assert.Equal(new[] { 0, 1 }, PlayerFarming.players.Select(p => p.playerID));
        FrameLoop.Run(8.5f); // three spawns 1 s apart, then the dungeon intro window runs out

        // Three extra slots, 2 to 4, are saved before the run resets.
        Assert.Contains(ManualLogSource.Lines.Skip(mark), l => l.EndsWith("NewRun_Prefix: saved 3 extra slot(s) for dungeon respawn"));
        // The order is checked as well, so the respawned slots are added in turn.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, PlayerFarming.players.Select(p => p.playerID));
        Host.OpenBaseScene(coop: false);
    }
}
