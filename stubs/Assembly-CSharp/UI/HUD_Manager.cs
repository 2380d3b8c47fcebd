// Stand-in for the game's HUD_Manager (the in-game HUD): only the members the plug-ins use.
using UnityEngine;
using UnityEngine.UI;

public class HUD_Manager : MonoSingleton<HUD_Manager>
{
    public Health_Manager healthManager;
    private Image _playerTwoWidget;
    private RectTransform _playerTwoArrow;

    private void Awake()
    {
        if (healthManager == null)
        {
            GameObject health = new GameObject("Health", typeof(RectTransform));
            health.transform.SetParent(transform, false);
            healthManager = health.AddComponent<Health_Manager>();
        }
        if (_playerTwoWidget == null)
        {
            GameObject widget = new GameObject("PlayerTwoWidget", typeof(RectTransform));
            widget.transform.SetParent(transform, false);
            _playerTwoWidget = widget.AddComponent<Image>();
            GameObject arrow = new GameObject("Arrow", typeof(RectTransform));
            arrow.transform.SetParent(widget.transform, false);
            _playerTwoArrow = (RectTransform)arrow.transform;
            widget.SetActive(false);
        }
    }

    public void Show(int delay, bool instant)
    {
        gameObject.SetActive(true);
    }

    // The player-two widget shows while a second player is in the game.
    private void Update()
    {
        bool secondPlayer = false;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && player.playerID == 1)
                secondPlayer = true;
        }
        _playerTwoWidget.gameObject.SetActive(secondPlayer);
    }
}
