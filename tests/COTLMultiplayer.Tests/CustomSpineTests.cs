/*
 * Tests how extra players look, with and without the optional COTL_API and CustomSpineLoader
 * plug-ins. The first test runs in this process: with no optional plug-ins, players from the third
 * onward get a tint. The second test runs Main in a child dotnet process against a temporary game
 * folder that holds the optional plug-ins, then matches the lines Main prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using COTL_API.CustomSettings;
using COTL_API.CustomSkins;
using Spine.Unity;
using UnityEngine;
using Xunit;

public class CustomSpineTests
{
    [Fact]
    public void WithoutTheOptionalPluginsExtraPlayersAreTinted()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(7);

        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("[MP][CustomSpine] Optional COTL_API/CustomSpineLoader integration inactive"));
        // playerIDs 2 and up are the six players beyond the first two. Each must have at least one
        // tint channel that is not 1.
        var extra = PlayerFarming.players.Where(p => p.playerID >= 2).Select(p => p.Spine.skeleton).ToList();
        Assert.Equal(6, extra.Count);
        Assert.All(extra, s => Assert.False(s.R == 1f && s.G == 1f && s.B == 1f));
    }

    // The plug-ins load once per process, so a game with both stand-ins beside them runs in its own process (Main).
    [Fact]
    public void WithBothOptionalPluginsPlayerFiveKeepsItsOwnSpine()
    {
        // Each run gets a fresh temp folder. The built plug-ins and the optional plug-ins are both
        // copied into its BepInEx/plugins.
        string game = Path.Combine(Path.GetTempPath(), "cotlmp-spine-" + Guid.NewGuid().ToString("N"));
        string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
        foreach (string dll in Directory.GetFiles(Path.Combine(Host.Root, "BepInEx", "plugins"), "*.dll").Concat(Directory.GetFiles(Path.Combine(Host.Root, "OptionalPlugins"))))
            File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
        using Process run = Process.Start(new ProcessStartInfo("dotnet", new[] { typeof(CustomSpineTests).Assembly.Location, game }) { RedirectStandardOutput = true });
        // Output is read to the end before waiting for exit, so the child can't stall on a full
        // output pipe.
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        // The temp game folder is removed before the asserts run.
        Directory.Delete(game, true);

        Assert.Contains("P3-P8 compatibility enabled", output);
        Assert.Contains("Applied full spine selection to player 5", output);
        Assert.Contains("dropdowns: Player 3 custom spine, Player 4 custom spine, Player 5 custom spine, Player 6 custom spine, Player 7 custom spine, Player 8 custom spine", output);
        // P1 and P2 wear Fox, so player 4 (matching player 2) wears Fox; player 5 chose Owl and keeps it through SetSkin, untinted.
        Assert.Contains("P4 Fox (1, 1, 1)", output);
        Assert.Contains("P5 Owl (1, 1, 1)", output);
    }

    /// <summary>
    /// Entry point for the child process. It loads the plug-ins from the game folder in args[0],
    /// registers Fox and Owl, and gives Fox to player indices 0 and 1. Then it starts eight
    /// players, picks Owl in P5's dropdown, and calls SetSkin on P5 to check that the choice holds.
    /// Finally it prints the dropdown names and one line per player.
    /// </summary>
    public static void Main(string[] args)
    {
        Host.LoadPlugins(args[0]);
        CustomSkinManager.AddPlayerSpine("Fox", new SkeletonDataAsset { name = "Fox" });
        CustomSkinManager.AddPlayerSpine("Owl", new SkeletonDataAsset { name = "Owl" });
        CustomSkinManager.ChangeSelectedPlayerSpine("Fox", 0);
        CustomSkinManager.ChangeSelectedPlayerSpine("Fox", 1);
        Host.OpenBaseScene();
        Host.PlugInJoysticks(7);
        SavedDropdown five = CustomSettingsManager.Dropdowns.Single(d => d.Text == "Player 5 custom spine");
        five.Select(Array.IndexOf(five.Options, "Owl"));
        FrameLoop.Run(1f);
        // playerID 4 is P5. Its skin is set again after the dropdown choice, and the printed line
        // must still show Owl.
        PlayerFarming.players.Single(p => p.playerID == 4).SetSkin(false);
        FrameLoop.Step();

        Console.WriteLine("dropdowns: " + string.Join(", ", CustomSettingsManager.Dropdowns.Select(d => d.Text)));
        foreach (PlayerFarming p in PlayerFarming.players)
            Console.WriteLine($"P{p.playerID + 1} {p.Spine.skeletonDataAsset?.name} ({p.Spine.skeleton.R:0.##}, {p.Spine.skeleton.G:0.##}, {p.Spine.skeleton.B:0.##})");
    }
}
