/*
 * Checks the temple altar with four players. When the Lamb uses the altar the extra players must
 * stay free. A cancel that comes while the menu is still opening must still leave everything
 * unlocked. The altar's menu is a plain inactive object, so whether it is active shows whether the
 * altar opened it.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class TempleAltarTests
{
    [Fact]
    public void AltarFreesExtraPlayersAndCancelRecovers()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(3);
        // A Collider2D is added with the altar.
        var altar = new GameObject("Temple Altar", typeof(Collider2D), typeof(Interaction_TempleAltar)).GetComponent<Interaction_TempleAltar>();
        altar.Menu = new GameObject("Altar Menu");
        altar.Menu.SetActive(false);
        StateMachine lamb = PlayerFarming.Instance.state;

        altar.OnInteract(lamb);
        FrameLoop.Run(1f);
        Assert.True(altar.Menu.activeSelf);
        // playerID 2 and above are the players beyond the game's two.
        var extras = PlayerFarming.players.Where(p => p.playerID >= 2).ToList();
        Assert.Equal(2, extras.Count);
        Assert.All(extras, p => Assert.True(p.state.CURRENT_STATE == StateMachine.State.Idle && !p.GoToAndStopping));

        // Cancelled while the menu is still opening: the late menu would hold the altar and player 2.
        altar.DoCancel();
        altar.OnInteract(lamb);
        // Cancelling at once means the menu has not finished opening yet.
        altar.DoCancel();
        FrameLoop.Run(1f);
        Assert.False(altar.Menu.activeSelf);
        // Reads the private Activated flag to check that the altar can be used again.
        Assert.False((bool)AccessTools.Field(typeof(Interaction_TempleAltar), "Activated").GetValue(altar));
        Assert.All(PlayerFarming.players, p => Assert.False(p.state.LockStateChanges));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("[MP8] Released extra players"));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("[MP] Temple altar exit recovery applied (DoCancel.delayed)"));
    }
}
