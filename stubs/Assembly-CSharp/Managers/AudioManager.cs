// Stand-in for the game's AudioManager (music and footstep sounds): only the members the plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;
    public string playerFootstepOverride;
    private readonly Dictionary<string, float> musicFilters = new Dictionary<string, float>();

    private void Awake()
    {
        Instance = this;
    }

    public void SetMusicFilter(string filter, float value)
    {
        musicFilters[filter] = value;
    }
}
