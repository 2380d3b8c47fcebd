using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using Rewired;
using TMPro;
using UnityEngine;
using Xunit;

public class PauseMenuCoopTests
{
    private static object Field(UIPauseMenuController menu, string name) =>
        typeof(UIPauseMenuController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);

    [Fact]
    public void CoopButtonOpensAssignMenuAndMovedPadsSpawnInNextSlots()
    {
        // The Lamb and the goat; four pads sit on the Lamb's side.
        Host.OpenBaseScene();
        CoopManager.CoopActive = false;
        Host.PlugInJoysticks(4);
        CoopManager.CoopActive = true;
        Joystick[] pads = ReInput.controllers.Joysticks.ToArray();
        foreach (Joystick pad in pads) ReInput.players.GetPlayer(0).controllers.AddController(pad, true);
        UIManager ui = new GameObject("UIManager", typeof(UIManager)).GetComponent<UIManager>();
        FrameLoop.Step();

        UIPauseMenuController pause = ui.ShowPauseMenu(PlayerFarming.Instance);
        FrameLoop.Step();
        Assert.Equal("Add Player (2/8)", ((TextMeshProUGUI)Field(pause, "_coopButtonText")).text);
        ((MMButton)Field(pause, "_coopButton")).onClick.Invoke();
        FrameLoop.Step();
        UICoopAssignController assign = Object.FindObjectOfType<UICoopAssignController>();
        Assert.Equal(8, assign.displayedConnectedGamepads.Length);
        Assert.Equal(4, assign.displayedConnectedGamepads.Count(row => row.gameObject.activeSelf));

        // Pads 2 and 4 move right, then Enter confirms.
        pads[1].SetAxis(0, 1f); pads[3].SetAxis(0, 1f);
        FrameLoop.Step();
        pads[1].SetAxis(0, 0f); pads[3].SetAxis(0, 0f);
        FrameLoop.Run(0.5f);
        int logStart = ManualLogSource.Lines.Count;
        FrameLoop.PressKey(KeyCode.Return);
        FrameLoop.Run(0.5f);

        var log = ManualLogSource.Lines.Skip(logStart).ToList();
        Assert.Contains(log, l => l.EndsWith("Joystick [1] -> new goat slot 2"));
        Assert.Contains(log, l => l.EndsWith("Joystick [3] -> new goat slot 3"));
        Assert.Contains(log, l => l.EndsWith("Spawn complete"));
        Assert.Equal(new[] { 0, 1, 2, 3 }, PlayerFarming.players.Select(p => p.playerID).OrderBy(id => id));
        pause = ui.ShowPauseMenu(PlayerFarming.Instance);
        FrameLoop.Step();
        Assert.Equal("Add Player (4/8)", ((TextMeshProUGUI)Field(pause, "_coopButtonText")).text);
    }
}
