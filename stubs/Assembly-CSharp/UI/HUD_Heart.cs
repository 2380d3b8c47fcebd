// Stand-in for the game's HUD_Heart (one heart of a player's health bar): only the members the plug-ins use.
using UnityEngine;

public class HUD_Heart : MonoBehaviour
{
    private HeartState _state;
    private HeartType _type;
    private bool _active;
    private int _effectsPlayed;

    public void SetSprite(HeartState state, bool DoEffects, HeartType type)
    {
        if (DoEffects && (state != _state || type != _type))
            _effectsPlayed++;
        _state = state;
        _type = type;
    }

    public void Activate(bool active, bool DoEffects)
    {
        if (DoEffects && active != _active)
            _effectsPlayed++;
        _active = active;
        gameObject.SetActive(active);
    }

    public enum HeartState
    {
        Empty,
        Half,
        Full
    }

    public enum HeartType
    {
        Red
    }
}
