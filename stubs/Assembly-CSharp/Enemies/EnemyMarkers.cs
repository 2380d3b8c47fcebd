// Stand-in for the game's enemy role components (mini-boss controller, dungeon leader, demon, friendly enemy,
// minion protector): the plug-ins only check whether an enemy carries one.
using UnityEngine;

public class MiniBossController : MonoBehaviour
{
}

public class DungeonLeaderMechanics : MonoBehaviour
{
}

public class Demon : MonoBehaviour
{
}

public class FriendlyEnemy : MonoBehaviour
{
}

public class MinionProtector : MonoBehaviour
{
}
