// Stand-in for the game's world triggers and structures (Door, EnterBuilding, WaterInteraction, Structure, StructuresData): only the members the plug-ins use.
using System.Collections.Generic;
using MMBiomeGeneration;
using MMTools;
using UnityEngine;

// A dungeon room door: the first player who walks into it uses it, and the dungeon moves on to the next room.
public class Door : MonoBehaviour
{
    public int ConnectionType;
    public bool Used;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (Used || collision == null || collision.GetComponent<PlayerFarming>() == null)
            return;
        Used = true;
        if (BiomeGenerator.Instance != null)
            BiomeGenerator.Instance.ChangeRoom(new BiomeRoom { GameObjectPath = name });
    }
}

// A building entrance: the first player who walks into it triggers the move to Destination.
public class EnterBuilding : MonoBehaviour
{
    public FollowerLocation Destination;
    private bool _triggered;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (_triggered || collision == null || collision.GetComponent<PlayerFarming>() == null)
            return;
        _triggered = true;
        MMTransition.Play(MMTransition.TransitionType.ChangeScene, MMTransition.Effect.BlackFade, null, 1f, null,
            () => PlayerFarming.Location = Destination, null);
    }
}

// Shallow water: tracks the player colliders inside it and where each was last frame.
public class WaterInteraction : MonoBehaviour
{
    public List<Collider2D> playerColliders = new List<Collider2D>();
    public bool inTrigger;
    public string footstepSound;
    public Vector3[] PlayerOldPosition = new Vector3[2];

    private void Update()
    {
        for (int i = 0; i < playerColliders.Count; i++)
            PlayerOldPosition[i] = playerColliders[i].transform.position;
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        playerColliders.Remove(collision);
        inTrigger = false;
        if (AudioManager.Instance != null)
            AudioManager.Instance.playerFootstepOverride = null;
    }
}

public class Structure : MonoBehaviour
{
    public enum Types
    {
        NONE,
        TEMPLE
    }

    public Types Type;
    public bool Completed;

    public void ProgressCompleted()
    {
        Completed = true;
    }
}

public class StructuresData
{
    public class Ranchable_Animal
    {
    }
}
