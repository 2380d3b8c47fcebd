// Stand-in for the game's EnemyEncounterChanceEvents (sets up the authored enemies placed in a room): only the
// members the plug-ins use.
using UnityEngine;

public class EnemyEncounterChanceEvents : MonoBehaviour
{
    private void Start()
    {
        AssignShieldsAndGroups();
    }

    // Runs once when the room's encounter starts. The stand-in has no shields or enemy groups to hand out;
    // the enemies placed under this object stay as authored.
    public void AssignShieldsAndGroups()
    {
    }
}
