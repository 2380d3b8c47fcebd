// Stand-in for the game's repair timing minigame (press interact while the needle is in the zone): only the members the plug-ins use.
using Lamb.UI;
using UnityEngine;

public class UIRebuildBedMinigameOverlayController : MonoBehaviour
{
    private StructuresData _structure;
    private Interaction kitchen;
    private string _label;
    private float _speed = 1f;
    private float _needle;
    private float _direction = 1f;
    private bool _closed;

    public void Initialise(StructuresData structure, Interaction kitchen)
    {
        _structure = structure;
        this.kitchen = kitchen;
        Restart();
    }

    public void Initialise(string label, float speed)
    {
        _label = label;
        _speed = speed;
        Restart();
    }

    private void Restart()
    {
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

        // The needle sweeps from 0 to 1 and back at the given speed.
        _needle += _direction * _speed * Time.unscaledDeltaTime;
        if (_needle >= 1f) { _needle = 1f; _direction = -1f; }
        else if (_needle <= 0f) { _needle = 0f; _direction = 1f; }

        if (InputManager.Gameplay.GetInteractButtonDown(null))
        {
            PlayerFarming repairer = PlayerFarming.Instance;
            bool hit = _needle >= 0.4f && _needle <= 0.6f;
            Debug.Log("Repair minigame" + (string.IsNullOrEmpty(_label) ? "" : " (" + _label + ")") + ": P" + (repairer != null ? repairer.playerID + 1 : 0) + (hit ? " repaired it" : " missed"));
            Close();
        }
    }

    public void Close()
    {
        _closed = true;
        Destroy(gameObject);
    }
}
