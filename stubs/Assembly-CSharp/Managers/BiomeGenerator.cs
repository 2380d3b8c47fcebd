// Stand-in for the game's MMBiomeGeneration.BiomeGenerator (the dungeon's rooms and the move between them): only the members the plug-ins use.
using System;
using System.Collections;
using MMTools;
using UnityEngine;

namespace MMBiomeGeneration;

public class BiomeRoom
{
    public string GameObjectPath;
}

public class BiomeGenerator : MonoBehaviour
{
    public static BiomeGenerator Instance;
    public static event Action OnBiomeChangeRoom;

    public BiomeRoom CurrentRoom;

    private void Awake()
    {
        Instance = this;
    }

    public void ChangeRoom(BiomeRoom room)
    {
        StartCoroutine(ChangeRoomRoutine(room));
    }

    // The room changes behind the transition's full black.
    private IEnumerator ChangeRoomRoutine(BiomeRoom room)
    {
        bool black = false;
        MMTransition.Play(MMTransition.TransitionType.ChangeRoom, MMTransition.Effect.BlackFade, null, 1f, null, () => black = true, null);
        while (!black && MMTransition.IsPlaying)
            yield return null;
        CurrentRoom = room;
        OnBiomeChangeRoom?.Invoke();
    }
}
