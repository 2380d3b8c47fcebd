// Stand-in for the game's HUD_Hearts (one player's heart bar with its fervour bar): only the members the plug-ins use.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class HUD_Hearts : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public FaithAmmo faithAmmo;
    public CoopIndicatorIcon coopIndicatorIcon;
    // Null until the bar is bound to a player.
    public EquipmentType? currentWeapon;
    public EquipmentType? currentCurse;
    private int _weaponLevel;
    private int _curseLevel;
    private List<HUD_Heart> _hearts = new List<HUD_Heart>();
    private float _shownHP = -1f;
    private bool createdLoop;

    private void Awake()
    {
        if (faithAmmo == null)
            faithAmmo = CreateChild("FaithAmmo").AddComponent<FaithAmmo>();
        if (coopIndicatorIcon == null)
            coopIndicatorIcon = CreateChild("CoopIndicatorIcon").AddComponent<CoopIndicatorIcon>();
    }

    private GameObject CreateChild(string name)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(transform, false);
        return child;
    }

    // The bar redraws whenever a player's HP or total HP changes.
    private void OnEnable()
    {
        ClearHealthEvents();
        HealthPlayer.OnHPUpdated += OnHPUpdated;
        HealthPlayer.OnTotalHPUpdated += OnTotalHPUpdated;
    }

    private void OnDisable()
    {
        ClearHealthEvents();
    }

    private void Update()
    {
        lowHealthCheck();
    }

    public void InitDungeon(PlayerFarming p)
    {
        playerFarming = p;
        currentWeapon = p.currentWeapon;
        currentCurse = p.currentCurse;
        if (faithAmmo != null)
            faithAmmo.Init(p);
        if (coopIndicatorIcon != null)
            coopIndicatorIcon.SetUsername(p.playerID);
        OnTotalHPUpdated(p.health);
    }

    private void ClearHealthEvents()
    {
        HealthPlayer.OnHPUpdated -= OnHPUpdated;
        HealthPlayer.OnTotalHPUpdated -= OnTotalHPUpdated;
    }

    public void SetWeapon(EquipmentType weapon, int level, PlayerFarming playerfarming)
    {
        if (playerfarming != playerFarming)
            return;
        currentWeapon = weapon;
        _weaponLevel = level;
    }

    public void SetCurse(EquipmentType curse, int level, PlayerFarming playerfarming)
    {
        if (playerfarming != playerFarming)
            return;
        currentCurse = curse;
        _curseLevel = level;
    }

    // One heart per two points of total HP.
    private void OnTotalHPUpdated(HealthPlayer Target)
    {
        int count = Mathf.CeilToInt(Target.totalHP / 2f);
        while (_hearts.Count < count)
        {
            GameObject heart = CreateChild("Heart " + (_hearts.Count + 1));
            _hearts.Add(heart.AddComponent<HUD_Heart>());
        }
        for (int i = 0; i < _hearts.Count; i++)
            _hearts[i].Activate(i < count, true);
        OnHPUpdated(Target);
    }

    private void OnHPUpdated(HealthPlayer Target)
    {
        _shownHP = Target.HP;
        for (int i = 0; i < _hearts.Count; i++)
        {
            float left = Target.HP - 2f * i;
            HUD_Heart.HeartState state = left >= 2f ? HUD_Heart.HeartState.Full
                : left >= 1f ? HUD_Heart.HeartState.Half
                : HUD_Heart.HeartState.Empty;
            _hearts[i].SetSprite(state, true, HUD_Heart.HeartType.Red);
        }
    }

    // At one heart or less the bar pulses until health rises again.
    private void lowHealthCheck()
    {
        bool low = playerFarming != null && playerFarming.health != null
            && playerFarming.health.HP > 0f && playerFarming.health.HP <= 2f;
        if (low && !createdLoop)
        {
            createdLoop = true;
            StartCoroutine(LowHealthPulse());
        }
        else if (!low && createdLoop)
        {
            StopAllCoroutines();
            StopLoopedSound();
        }
    }

    private IEnumerator LowHealthPulse()
    {
        while (true)
        {
            transform.localScale = Vector3.one * 1.1f;
            yield return new WaitForSecondsRealtime(0.25f);
            transform.localScale = Vector3.one;
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    public void StopLoopedSound()
    {
        createdLoop = false;
        transform.localScale = Vector3.one;
    }
}
