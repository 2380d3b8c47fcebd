using System.Linq;
using BepInEx.Logging;
using Rewired;
using Unify.Input;
using UnityEngine;
using Xunit;

public class JoinAndLeaveTests
{
    [Fact]
    public void JoysticksJoinUpToEightPlayersWhoAreLaidOutAndLeaveWhenPulled()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(8); // the 9th pad finds no free slot
        FrameLoop.Run(1f);

        Assert.Equal(Enumerable.Range(0, 8), PlayerFarming.players.Select(p => p.playerID).OrderBy(id => id));
        for (int slot = 1; slot < 8; slot++)
            Assert.Single(RewiredInputManager.GetPlayer(slot).controllers.Joysticks);
        Assert.True(RewiredInputManager.GetPlayer(0).controllers.hasKeyboard);

        // Room entry: the game places everyone at the entry and the plug-in lays out the formation.
        Vector3 entry = new Vector3(5f, 2f, 0f);
        PlayerFarming.PositionAllPlayers(entry, false);
        Assert.Equal(entry, PlayerFarming.Instance.transform.position);
        Assert.Equal(8, PlayerFarming.players.Select(p => p.transform.position).Distinct().Count());
        Assert.All(PlayerFarming.players, p => Assert.True(Vector3.Distance(p.transform.position, entry) < 1.2f));

        ReInput.DisconnectJoystick(RewiredInputManager.GetPlayer(4).controllers.Joysticks[0]);
        FrameLoop.Step();
        Assert.DoesNotContain(PlayerFarming.players, p => p.playerID == 4);
        Assert.Equal(7, PlayerFarming.playersCount);
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("Removing playerID 4 (auto-disconnect)"));

        FrameLoop.Run(8.5f); // lets the remove guard and the auto-remove cooldown run out
        // A pad plugged in again fills the gap instead of doubling the last slot.
        ReInput.ConnectJoystick();
        FrameLoop.Run(1f);
        Assert.Equal(Enumerable.Range(0, 8), PlayerFarming.players.Select(p => p.playerID).OrderBy(id => id));
        Host.OpenBaseScene(coop: false);
    }
}
