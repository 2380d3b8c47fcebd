// Stand-in for the game's MMDropdown (a settings dropdown): only the members the plug-ins use.
using UnityEngine;

namespace Lamb.UI;

public class MMDropdown : MonoBehaviour
{
    private Display _displayType;
    private bool _open;

    public void Open()
    {
        _open = true;
    }

    public enum Display
    {
        List,
        Box
    }
}
