// Stand-in for the game's BiomeBaseManager (the cult's base scene): only the members the plug-ins use.
using UnityEngine;

public class BiomeBaseManager : MonoBehaviour
{
    // Each player's following ranch animal comes back beside that player.
    public void SpawnAnimals()
    {
        StructuresData.Ranchable_Animal[] following = DataManager.Instance.FollowingPlayerAnimals;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player.playerID >= following.Length || following[player.playerID] == null)
                continue;
            Interaction_Ranchable animal = new GameObject("Ranchable Animal").AddComponent<Interaction_Ranchable>();
            animal.transform.position = player.transform.position;
            animal.Animal = following[player.playerID];
            animal.playerFarming = player;
            animal.CurrentState = Interaction_Ranchable.State.Following;
        }
    }
}
