using System.Collections.Generic;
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

    // Opens the pause menu, checks its co-op label, presses the co-op button, moves the given pads
    // (+1 right to a new goat, -1 left to the Lamb), confirms with Enter and returns the log lines.
    private static List<string> AssignThroughPauseMenu(UIManager ui, Joystick[] pads, string label, params (int pad, float side)[] moves)
    {
        UIPauseMenuController pause = ui.ShowPauseMenu(PlayerFarming.Instance);
        FrameLoop.Step();
        Assert.Equal(label, ((TextMeshProUGUI)Field(pause, "_coopButtonText")).text);
        ((MMButton)Field(pause, "_coopButton")).onClick.Invoke();
        FrameLoop.Step();
        UICoopAssignController assign = Object.FindObjectOfType<UICoopAssignController>();
        Assert.Equal(8, assign.displayedConnectedGamepads.Length);
        Assert.Equal(pads.Length, assign.displayedConnectedGamepads.Count(row => row.gameObject.activeSelf));
        foreach (var move in moves) pads[move.pad].SetAxis(0, move.side);
        FrameLoop.Step();
        foreach (var move in moves) pads[move.pad].SetAxis(0, 0f);
        FrameLoop.Run(0.5f);
        int logStart = ManualLogSource.Lines.Count;
        FrameLoop.PressKey(KeyCode.Return);
        FrameLoop.Run(2.5f);
        return ManualLogSource.Lines.Skip(logStart).ToList();
    }

    [Fact]
    public void CoopButtonOpensAssignMenuAndMovedPadsSpawnInLowestFreeSlots()
    {
        // The Lamb and the goat; four pads sit on the Lamb's side.
        Host.OpenBaseScene();
        CoopManager.CoopActive = false;
        Host.PlugInJoysticks(4);
        CoopManager.CoopActive = true;
        Joystick[] pads = ReInput.controllers.Joysticks.ToArray();
        foreach (Joystick pad in pads) ReInput.players.GetPlayer(0).controllers.AddController(pad, true);
        UIManager ui = UIManager.Instance;
        FrameLoop.Step();

        // Pads 2 and 4 move right.
        var log = AssignThroughPauseMenu(ui, pads, "Add Player (2/8)", (1, 1f), (3, 1f));
        Assert.Contains(log, l => l.EndsWith("Joystick [1] -> new goat slot 2"));
        Assert.Contains(log, l => l.EndsWith("Joystick [3] -> new goat slot 3"));
        Assert.Contains(log, l => l.EndsWith("Spawn complete"));
        Assert.Equal(new[] { 0, 1, 2, 3 }, PlayerFarming.players.Select(p => p.playerID).OrderBy(id => id));

        // Pad 2 drops out of slot 2; pad 3 then joins and takes the freed slot, not the taken slot 3.
        log = AssignThroughPauseMenu(ui, pads, "Add Player (4/8)", (1, -1f));
        Assert.Contains(log, l => l.EndsWith("Joystick [1] moved to Lamb side — removing goat slot 2 (dropout)"));
        log = AssignThroughPauseMenu(ui, pads, "Add Player (3/8)", (2, 1f));
        Assert.Contains(log, l => l.EndsWith("Joystick [2] -> new goat slot 2"));
        Assert.Equal(new[] { 0, 1, 2, 3 }, PlayerFarming.players.Select(p => p.playerID).OrderBy(id => id));
    }
}
