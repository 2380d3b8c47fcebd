// Stand-in for the game's MMTools.MMControlPrompt (a button prompt shown for an action): only the members the plug-ins use.
using Rewired;
using UnityEngine;

namespace MMTools;

public class MMControlPrompt : MonoBehaviour
{
    public ActionElementMap actionElementMap;
    public Controller controller;

    // The prompt shows the binding of the action on that controller.
    public void AssignPrompt(ActionElementMap actionElementMap, Controller controller, bool forceUpdate)
    {
        this.actionElementMap = actionElementMap;
        this.controller = controller;
    }
}
