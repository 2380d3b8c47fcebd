// Stand-in for the game's FaithAmmo (a player's fervour bar, spent on curses and filled by souls): only the members the plug-ins use.
using UnityEngine;
using UnityEngine.UI;

public class FaithAmmo : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public GameObject Container;
    public float Total = 12f;
    private float _ammo;
    private RectTransform _bar;

    public float Ammo
    {
        get => _ammo;
        set
        {
            _ammo = Mathf.Clamp(value, 0f, Total);
            UpdateBar();
        }
    }

    private void Awake()
    {
        if (Container == null)
        {
            Container = new GameObject("FaithBarContainer", typeof(RectTransform));
            Container.transform.SetParent(transform, false);
            GameObject bar = new GameObject("FaithProgressBar", typeof(RectTransform));
            bar.transform.SetParent(Container.transform, false);
            bar.AddComponent<Image>();
        }
    }

    private void OnEnable()
    {
        PlayerFarming.OnGetBlackSoul += OnGetSoul;
        UpdateBar();
    }

    private void OnDisable()
    {
        PlayerFarming.OnGetBlackSoul -= OnGetSoul;
    }

    public void Init(PlayerFarming playerFarming)
    {
        this.playerFarming = playerFarming;
        UpdateBar();
    }

    private void OnGetSoul(int DeltaValue, PlayerFarming playerFarming)
    {
        Ammo += DeltaValue;
    }

    public bool UseAmmo(float Amount, bool curseAttack)
    {
        if (_ammo < Amount)
            return false;
        Ammo = _ammo - Amount;
        return true;
    }

    // The progress bar's width follows the share of ammo left.
    private void UpdateBar()
    {
        if (_bar == null)
        {
            Transform bar = Container != null ? Container.transform.Find("FaithProgressBar") : null;
            _bar = bar as RectTransform;
        }
        if (_bar != null)
            _bar.localScale = new Vector3(Total > 0f ? _ammo / Total : 0f, 1f, 1f);
    }
}
