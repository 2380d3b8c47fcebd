// Stand-in for the game's UIManager (opens the menus and knows whether menus block play): only the members the plug-ins use.
using System.Collections.Generic;
using Lamb.UI.FollowerInteractionWheel;
using Lamb.UI.KitchenMenu;
using Lamb.UI.PauseMenu;
using UnityEngine;

namespace Lamb.UI;

public class UIManager : MonoSingleton<UIManager>
{
    private static string _lastPlayedAudio;
    private readonly List<UIMenuBase> _openMenus = new List<UIMenuBase>();

    public bool ForceBlockPause;
    public bool ForceBlockMenus;
    public bool ForceDisableSaving;

    // Menus block play while one they opened is still showing, or while they are forced to.
    public bool MenusBlocked
    {
        get
        {
            _openMenus.RemoveAll(menu => menu == null || !menu.gameObject.activeSelf);
            return ForceBlockMenus || _openMenus.Count > 0;
        }
    }

    public static void PlayAudio(string path)
    {
        _lastPlayedAudio = path;
    }

    public UIPauseMenuController ShowPauseMenu(PlayerFarming playerFarming)
    {
        if (ForceBlockPause)
            return null;
        return Open(Create<UIPauseMenuController>("PauseMenu"));
    }

    public UIMenuBase ShowDetailsMenu(PlayerFarming playerFarming)
    {
        return Open(Create<UIMenuBase>("PlayerDetailsMenu"));
    }

    public UICoopAssignController ShowCoopAssignMenu()
    {
        return Open(Create<UICoopAssignController>("CoopAssignMenu"));
    }

    public UICookingFireMenuController ShowCookingFireMenu()
    {
        return Open(Create<UICookingFireMenuController>("CookingFireMenu"));
    }

    public UIKitchenMenuController ShowKitchenMenu()
    {
        return Open(Create<UIKitchenMenuController>("KitchenMenu"));
    }

    public UIFollowerInteractionWheelOverlayController ShowFollowerInteractionWheel(Follower follower, List<CommandItem> commandItems, PlayerFarming playerFarming)
    {
        UIFollowerInteractionWheelOverlayController wheel = Create<UIFollowerInteractionWheelOverlayController>("FollowerInteractionWheel");
        _openMenus.Add(wheel);
        wheel.Show(follower, commandItems, true, false, playerFarming);
        return wheel;
    }

    private T Create<T>(string name) where T : UIMenuBase
    {
        GameObject menu = new GameObject(name, typeof(RectTransform));
        menu.transform.SetParent(transform, false);
        return menu.AddComponent<T>();
    }

    private T Open<T>(T menu) where T : UIMenuBase
    {
        _openMenus.Add(menu);
        menu.Show(false);
        return menu;
    }
}
