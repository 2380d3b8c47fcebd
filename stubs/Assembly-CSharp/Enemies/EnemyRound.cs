// Stand-in for the game's EnemyRound (one authored wave of a combat room): only the members the plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class EnemyRound : MonoBehaviour
{
    // Looked up by name (Patches.cs EnemyRoundSpawnPointSetsField): the places the wave's enemies appear.
    public List<Transform> SpawnPointSets = new List<Transform>();
}
