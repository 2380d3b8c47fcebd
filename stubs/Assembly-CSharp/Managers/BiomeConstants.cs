// Stand-in for the game's BiomeConstants (a biome's ambient effects, reset on each room change): only the members the plug-ins use.
using MMBiomeGeneration;
using UnityEngine;

public class BiomeConstants : MonoBehaviour
{
    private void OnEnable()
    {
        BiomeGenerator.OnBiomeChangeRoom += BiomeGenerator_OnBiomeChangeRoom;
    }

    private void OnDisable()
    {
        BiomeGenerator.OnBiomeChangeRoom -= BiomeGenerator_OnBiomeChangeRoom;
    }

    private void BiomeGenerator_OnBiomeChangeRoom()
    {
        foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
            particles.Clear();
    }
}
