// Stand-in for the game's cooking timing minigame (press interact while the needle is in the zone): only the members the plug-ins use.
using Lamb.UI;
using UnityEngine;

public class UICookingMinigameOverlayController : MonoBehaviour
{
    private StructuresData _structure;
    private Interaction kitchen;
    private float _needle;
    private float _direction = 1f;
    private bool _closed;

    public void Initialise(StructuresData structure, Interaction kitchen)
    {
        _structure = structure;
        this.kitchen = kitchen;
        _needle = 0f;
        _direction = 1f;
        _closed = false;
    }

    private void Update()
    {
        if (_closed)
            return;
        UIManager manager = UIManager.Instance;
        if (manager != null && manager.MenusBlocked)
            return;

        // The needle sweeps from 0 to 1 and back, once per second of real time.
        _needle += _direction * Time.unscaledDeltaTime;
        if (_needle >= 1f) { _needle = 1f; _direction = -1f; }
        else if (_needle <= 0f) { _needle = 0f; _direction = 1f; }

        if (InputManager.Gameplay.GetInteractButtonDown(null))
        {
            PlayerFarming cook = PlayerFarming.Instance;
            bool hit = _needle >= 0.4f && _needle <= 0.6f;
            Debug.Log("Cooking minigame: P" + (cook != null ? cook.playerID + 1 : 0) + (hit ? " cooked the meal" : " burnt the meal"));
            Close();
        }
    }

    public void Close()
    {
        _closed = true;
        Destroy(gameObject);
    }
}
