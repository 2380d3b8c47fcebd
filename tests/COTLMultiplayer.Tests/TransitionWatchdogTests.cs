/*
 * Checks the transition watchdog. A room-change fade that never ends and a time scale of 0 are set
 * up on purpose. The test shows that the watchdog ends the transition and puts gameplay back: time
 * runs again, locks are cleared and players are brought back near the Lamb.
 */
using System.Linq;
using BepInEx.Logging;
using MMTools;
using UnityEngine;
using Xunit;

public class TransitionWatchdogTests
{
    [Fact]
    public void RoomChangeStuckOnBlackIsStoppedAndGameplayRecovered()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        Host.PlugInJoysticks(3);
        PlayerFarming[] p = PlayerFarming.players.OrderBy(x => x.playerID).ToArray();
        // P3 is locked and P4 is placed 30 units away, so the recovery has both to undo.
        p[2].state.LockStateChanges = true;
        p[3].transform.position = new Vector3(30f, 0f, 0f);

        // A room change whose fade to black never ends, with time stopped.
        MMTransition.Play(MMTransition.TransitionType.ChangeRoom, MMTransition.Effect.BlackFade, null, float.PositiveInfinity, null, null, null);
        Time.timeScale = 0f;
        // Still playing after 5.9 s, so the watchdog does not fire early.
        FrameLoop.Run(5.9f);
        Assert.True(MMTransition.IsPlaying);
        // It fires by 7.4 s in total, even though the time scale is still 0.
        FrameLoop.Run(1.5f);

        Assert.False(MMTransition.IsPlaying);
        Assert.Equal(1f, Time.timeScale);
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("[MP] Transition watchdog recovered gameplay after: ChangeRoom"));
        Assert.All(p, x =>
        {
            Assert.False(x.state.LockStateChanges);
            // P4 began 30 units away, so it must have been moved within 16 units of the Lamb.
            Assert.True(Vector3.Distance(x.transform.position, p[0].transform.position) < 16f);
        });
    }
}
