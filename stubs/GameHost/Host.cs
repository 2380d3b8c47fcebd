// The host example's part of the game and its mod loader: loads the two plug-ins through the loader stand-in,
// initialises Rewired, opens a plain base scene (managers, camera, the Lamb as player 1) and plugs in joysticks.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    private static bool _loaded;

    public static string Root => AppContext.BaseDirectory;

    // Loads the plug-ins once per process (Harmony patches are process-wide), then lets Rewired build its players.
    public static void LoadPlugins()
    {
        if (_loaded) return;
        _loaded = true;
        Chainloader.RootFolder = Path.Combine(Root, "BepInEx");
        Chainloader.ConfigFolder = Path.Combine(Root, "BepInEx", "config");
        PlayerPrefs.FilePath = Path.Combine(Root, "PlayerPrefs.txt");
        Chainloader.LoadPlugins(Path.Combine(Root, "BepInEx", "plugins"));
        ReInput.InitializePlayers();
    }

    // Clears the previous scene and its joysticks, then opens the base scene with the Lamb and runs one frame.
    public static void OpenBaseScene(FollowerLocation location = FollowerLocation.Base, bool coop = true)
    {
        LoadPlugins();
        FrameLoop.ClearScene(true);
        foreach (Joystick joystick in ReInput.controllers.Joysticks.ToArray()) ReInput.DisconnectJoystick(joystick);
        SceneManager.LoadScene(location == FollowerLocation.Base ? "Base Biome 1" : "Dungeon");
        PlayerFarming.Location = location;
        CoopManager.CoopActive = coop;

        new GameObject("Main Camera", typeof(Camera), typeof(CameraManager), typeof(CameraFollowTarget)) { tag = "MainCamera" };
        new GameObject("Managers", typeof(GameManager), typeof(CoopManager), typeof(AudioManager));
        new GameObject("HUD", typeof(RectTransform), typeof(Canvas), typeof(HUD_Manager));
        new GameObject("UI", typeof(RectTransform), typeof(Canvas), typeof(Lamb.UI.UIManager));
        FrameLoop.Step();
    }

    // Plugs in one joystick per extra player and runs a frame after each.
    public static void PlugInJoysticks(int count)
    {
        for (int i = 0; i < count; i++)
        {
            ReInput.ConnectJoystick();
            FrameLoop.Step();
        }
    }
}
