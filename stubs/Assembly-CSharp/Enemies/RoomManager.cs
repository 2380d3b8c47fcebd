// Stand-in for the game's RoomManager (the combat room that is loaded now): only the members the plug-ins use.
using UnityEngine;

public class RoomManager : MonoBehaviour
{
    // The room manager of the current room; null between rooms.
    public static RoomManager r;

    private void OnEnable()
    {
        r = this;
    }

    private void OnDisable()
    {
        if (r == this)
            r = null;
    }
}
