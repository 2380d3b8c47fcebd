// The host example's part of the game and its mod loader: loads the two plug-ins through the loader stand-in,
// initialises Rewired, opens a plain base scene (managers, camera, HUD, UI, the Lamb as player 1) or a dungeon (with its
// room generator) and plugs in joysticks.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using MMBiomeGeneration;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using src.UINavigator;

public static class Host
{
    private static bool _loaded;

    public static string Root => AppContext.BaseDirectory;

    // Loads the plug-ins once per process (Harmony patches are process-wide), then lets Rewired build its players.
    // gameFolder: a game folder with its own BepInEx/plugins (default: the host's own folder).
    public static void LoadPlugins(string gameFolder = null)
    {
        if (_loaded) return;
        _loaded = true;
        string game = gameFolder ?? Root;
        Chainloader.RootFolder = Path.Combine(game, "BepInEx");
        Chainloader.ConfigFolder = Path.Combine(game, "BepInEx", "config");
        PlayerPrefs.FilePath = Path.Combine(game, "PlayerPrefs.txt");
        Chainloader.LoadPlugins(Path.Combine(game, "BepInEx", "plugins"));
        ReInput.InitializePlayers();
    }

    // Clears the previous scene and its joysticks, waits out a loading pause, then opens the base scene with the Lamb and runs one frame.
    public static void OpenBaseScene(FollowerLocation location = FollowerLocation.Base, bool coop = true)
    {
        LoadPlugins();
        // The previous session leaves co-op, so the plug-ins forget its extra players.
        CoopManager.CoopActive = false;
        CoopManager.RefreshCoopPlayerRewired();
        FrameLoop.ClearScene(true);
        foreach (Joystick joystick in ReInput.controllers.Joysticks.ToArray()) ReInput.DisconnectJoystick(joystick);
        // A loading pause: the plug-ins' timed recovery windows of the previous scene run out before the next one.
        FrameLoop.Run(10f);
        CoopManager.CoopActive = coop;
        LoadScene(location);
    }

    // A scene change (e.g. a new run): the old scene's objects go, Rewired and its joysticks stay; the new scene's
    // camera and managers come up (CoopManager.Start brings back the Lamb) and one frame runs.
    public static void LoadScene(FollowerLocation location)
    {
        SceneManager.LoadScene(location == FollowerLocation.Base ? "Base Biome 1" : "Dungeon");
        PlayerFarming.Location = location;

        new GameObject("Main Camera", typeof(Camera), typeof(CameraManager), typeof(CameraFollowTarget)) { tag = "MainCamera" };
        new GameObject("Managers", typeof(GameManager), typeof(CoopManager), typeof(AudioManager));
        GameObject hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas), typeof(HUD_Manager));
        new GameObject("UI", typeof(RectTransform), typeof(Canvas), typeof(Lamb.UI.UIManager), typeof(UINavigatorNew));
        // A dungeon holds its room generator and biome effects, and the co-op HUD a trinket card for players 1 and 2.
        if (GameManager.IsDungeon(location))
        {
            new GameObject("BiomeGenerator", typeof(BiomeGenerator), typeof(BiomeConstants));
            HUD_ActiveTrinketsCoOp[] cards = new HUD_ActiveTrinketsCoOp[2];
            for (int slot = 0; slot < cards.Length; slot++)
            {
                cards[slot] = new GameObject("Trinkets P" + (slot + 1), typeof(RectTransform), typeof(HUD_ActiveTrinketsCoOp)).GetComponent<HUD_ActiveTrinketsCoOp>();
                cards[slot].transform.SetParent(hud.transform, false);
            }
            hud.GetComponent<HUD_Manager>().StartCoroutine(OwnTrinketCards(cards));
        }
        FrameLoop.Step();
    }

    // Each trinket card is handed to its player once that player is there.
    private static IEnumerator OwnTrinketCards(HUD_ActiveTrinketsCoOp[] cards)
    {
        while (true)
        {
            for (int slot = 0; slot < cards.Length; slot++)
            {
                if (cards[slot].playerFarming == null)
                    cards[slot].playerFarming = PlayerFarming.players.Find(p => p != null && p.playerID == slot);
            }
            yield return null;
        }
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
