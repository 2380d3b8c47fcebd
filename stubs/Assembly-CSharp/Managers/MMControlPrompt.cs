// Stand-in for the game's MMTools.MMControlPrompt (a button prompt shown for an action): only the members the plug-ins use.
using System.Collections.Generic;
using Rewired;
using UnityEngine;

namespace MMTools;

public class MMControlPrompt : MonoBehaviour
{
    // The button art the game ships, per controller name and element; a controller it has no art for has no entry.
    public static readonly Dictionary<string, Sprite[]> ControllerArt = new Dictionary<string, Sprite[]>();

    public Sprite sprite;

    // The prompt shows the art of the action's element on that controller.
    public void AssignPrompt(ActionElementMap actionElementMap, Controller controller, bool forceUpdate)
    {
        ControllerArt.TryGetValue(controller.name, out Sprite[] art);
        sprite = art[actionElementMap.elementIndex];
    }
}
