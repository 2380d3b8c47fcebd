/*
 * Covers two host-side overrides, the per-player pause-menu permission toggled with F3 and the F10
 * emergency exit. The permission lives in PlayerPrefs under P3Key. The first test deletes that key
 * before it starts and deletes and saves it again at the end, so every run begins with the
 * permission OFF.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using TMPro;
using UnityEngine;
using Xunit;

public class GlobalMenuPermissionTests
{
    /// <summary>
    /// The PlayerPrefs key holding P3's permission; 1 means ON, and a missing key counts as OFF.
    /// </summary>
    private const string P3Key = "COTLMP8P.GlobalMenuAccess.P3";

    [Fact]
    public void F3OnAssignMenuLetsPlayerThreeOpenPauseMenu()
    {
        PlayerPrefs.DeleteKey(P3Key);
        Host.OpenBaseScene();
        Host.PlugInJoysticks(2);
        UIManager ui = UIManager.Instance;
        PlayerFarming p3 = PlayerFarming.players.Single(p => p.playerID == 2);
        // A blocked request returns null instead of a menu, and the plug-in logs the refusal.
        Assert.Null(ui.ShowPauseMenu(p3));
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("[GlobalMenus] Blocked pause menu from P3; permission is OFF"));

        UICoopAssignController assign = ui.ShowCoopAssignMenu();
        FrameLoop.Step();
        // F3 only toggles while the co-op assign menu is open, and the frame before it lets the
        // menu finish opening.
        FrameLoop.PressKey(KeyCode.F3);
        FrameLoop.Step();
        // The label has two spaces between "P3" and "ON".
        Assert.Contains(assign.GetComponentsInChildren<TextMeshProUGUI>(true), t => t.text == "P3  ON");
        Assert.Equal(1, PlayerPrefs.GetInt(P3Key, 0));
        Assert.NotNull(ui.ShowPauseMenu(p3));

        // Back to OFF.
        FrameLoop.PressKey(KeyCode.F3);
        FrameLoop.Step();
        PlayerPrefs.DeleteKey(P3Key);
        PlayerPrefs.Save();
    }

    [Fact]
    public void F10CancelsDoorVoteClosesOverlayAndShowsHiddenPlayer()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        Host.PlugInJoysticks(2);
        PlayerFarming p3 = PlayerFarming.players.Single(p => p.playerID == 2);
        Door door = new GameObject("Door", typeof(Door)).GetComponent<Door>();
        // Sets the door's ConnectionType to 1 before P3 enters, then calls the private trigger
        // handler by reflection to simulate P3 walking into it.
        door.ConnectionType = 1;
        typeof(Door).GetMethod("OnTriggerEnter2D", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(door, new object[] { p3.GetComponent<Collider2D>() });
        var wheel = new GameObject("Wheel", typeof(UIFollowerInteractionWheelOverlayController)).GetComponent<UIFollowerInteractionWheelOverlayController>();
        wheel.Show(null, new List<CommandItem>(), true, false, PlayerFarming.Instance);
        FrameLoop.Run(0.5f);
        // Half a second later P3's collider is off, meaning the door vote has hidden P3.
        Assert.False(p3.GetComponent<Collider2D>().enabled);

        int logStart = ManualLogSource.Lines.Count;
        // A single F10 must close the open wheel, cancel the vote and bring P3 back.
        FrameLoop.PressKey(KeyCode.F10);
        FrameLoop.Step();
        Assert.False(wheel.gameObject.activeSelf);
        Assert.True(p3.GetComponent<Collider2D>().enabled);
        // The vote log ends with "emergency exit.", which ties the denial to F10.
        Assert.Contains(ManualLogSource.Lines.Skip(logStart), l => l.Contains("[RoomVote] ENTRY DENIED") && l.EndsWith("emergency exit."));
        Assert.Single(ManualLogSource.Lines.Skip(logStart), l => l.Contains("[Emergency] F10 closed"));

        // A second F10 within 0.75 s does nothing.
        FrameLoop.Run(0.3f);
        FrameLoop.PressKey(KeyCode.F10);
        FrameLoop.Step();
        Assert.Single(ManualLogSource.Lines.Skip(logStart), l => l.Contains("[Emergency] F10 closed"));
    }
}
