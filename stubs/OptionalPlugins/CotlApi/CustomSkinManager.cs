// Stand-in for the optional COTL_API plug-in (GUID io.github.xhayper.COTL_API): its registry of named player spines,
// the spine selected for player one and player two, and its patches that give a player the skeleton and skin of its
// selected spine. Only the members the first plug-in's CustomSpineCompatibility finds by name.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Spine;
using Spine.Unity;

namespace COTL_API.CustomSkins;

[BepInPlugin("io.github.xhayper.COTL_API", "COTL_API", "1.0.0")]
public class CotlApiPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        Harmony harmony = new Harmony("io.github.xhayper.COTL_API");
        harmony.Patch(AccessTools.Method(typeof(PlayerFarming), "Start"), postfix: new HarmonyMethod(typeof(CustomSkinManager), nameof(CustomSkinManager.PlayerFarming_Start)));
        harmony.Patch(AccessTools.Method(typeof(PlayerFarming), "SetSkin"), prefix: new HarmonyMethod(typeof(CustomSkinManager), nameof(CustomSkinManager.PlayerFarming_SetSkin)));
        harmony.Patch(AccessTools.Method(typeof(PlayerFarming), "OnEnable"), prefix: new HarmonyMethod(typeof(CustomSkinManager), nameof(CustomSkinManager.PlayerFarming_OnEnable)));
    }
}

public static class CustomSkinManager
{
    public static readonly Dictionary<string, SkeletonDataAsset> CustomPlayerSpines = new Dictionary<string, SkeletonDataAsset>();
    // Player one's and player two's selected spine; empty for the game's own.
    public static string SelectedSpine = "";
    public static string SelectedSpine2 = "";

    // Per player type ("LAMB", "GOAT"): the skin and the bleat that replace the game's.
    public static Dictionary<string, string> PlayerSkinOverride { get; } = new Dictionary<string, string>();
    public static Dictionary<string, string> PlayerBleatOverride { get; } = new Dictionary<string, string>();

    public static void AddPlayerSpine(string name, SkeletonDataAsset asset)
    {
        CustomPlayerSpines[name] = asset;
    }

    public static void ChangeSelectedPlayerSpine(string name, int playerIndex)
    {
        if (playerIndex == 0)
            SelectedSpine = name;
        else if (playerIndex == 1)
            SelectedSpine2 = name;
    }

    // Postfix on PlayerFarming.Start: the player gets the skeleton of its selected spine.
    public static void PlayerFarming_Start(PlayerFarming __instance)
    {
        if (CustomPlayerSpines.TryGetValue(Selection(__instance), out SkeletonDataAsset asset))
            UseSpine(__instance, asset);
    }

    // Prefix on PlayerFarming.SetSkin: for a selected spine, builds its skin instead of the game's.
    public static bool PlayerFarming_SetSkin(ref Skin __result, PlayerFarming __instance, bool BlackAndWhite)
    {
        string selection = Selection(__instance);
        if (!CustomPlayerSpines.TryGetValue(selection, out SkeletonDataAsset asset))
            return true;
        UseSpine(__instance, asset);
        __result = new Skin(selection);
        __instance.Spine.skeleton.SetSkin(__result);
        return false;
    }

    // Prefix on PlayerFarming.OnEnable: a player enabled again gets its selected spine back.
    public static bool PlayerFarming_OnEnable(PlayerFarming __instance)
    {
        PlayerFarming_Start(__instance);
        return true;
    }

    // A player whose spine changes gets a new skeleton made from it.
    private static void UseSpine(PlayerFarming player, SkeletonDataAsset asset)
    {
        if (player.Spine.skeletonDataAsset == asset)
            return;
        player.Spine.skeletonDataAsset = asset;
        player.Spine.skeleton = new Skeleton(new SkeletonData());
    }

    private static string Selection(PlayerFarming player)
    {
        return (player.playerID == 1 ? SelectedSpine2 : SelectedSpine) ?? "";
    }
}
