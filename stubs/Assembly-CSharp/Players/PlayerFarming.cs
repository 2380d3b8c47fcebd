// Stand-in for the game's PlayerFarming (the player character): only the members the plug-ins use.
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using Spine;
using Spine.Unity;
using UnityEngine;

public class PlayerFarming : MonoBehaviour
{
    public static List<PlayerFarming> players = new List<PlayerFarming>();
    public static int playersCount;
    public static PlayerFarming Instance;
    public static FollowerLocation Location;
    public static event Action<int, PlayerFarming> OnGetBlackSoul;

    public int playerID;
    public bool IsGoat;
    public StateMachine state;
    public HealthPlayer health;
    public Player rewiredPlayer;
    public bool canUseKeyboard;
    public SkeletonAnimation Spine;
    public SimpleSpineAnimator simpleSpineAnimator;
    public GameObject CameraBone;
    public GameObject CoopIndicatorGoat;
    public HUD_Hearts hudHearts;
    public PlayerController playerController;
    public PlayerWeapon playerWeapon;
    public PlayerSpells playerSpells;
    public Interactor interactor;
    public Interaction currentInteraction;
    public Interaction previousInteraction;
    public EquipmentType currentWeapon;
    public EquipmentType currentCurse;
    public List<string> RunTrinkets = new List<string>();
    public bool IsKnockedOut;
    public bool GoToAndStopping;
    public Action OnCrownReturn;
    public bool StartComplete;

    public bool isLamb => playerID == 0;

    private void Awake()
    {
        state = GetOrAdd<StateMachine>();
        health = GetOrAdd<HealthPlayer>();
        playerController = GetOrAdd<PlayerController>();
        playerWeapon = GetOrAdd<PlayerWeapon>();
        playerSpells = GetOrAdd<PlayerSpells>();
        interactor = GetOrAdd<Interactor>();
        if (GetComponent<Rigidbody2D>() == null)
            gameObject.AddComponent<Rigidbody2D>();
        if (GetComponent<Collider2D>() == null)
            gameObject.AddComponent<Collider2D>();

        if (Spine == null)
            Spine = GetComponentInChildren<SkeletonAnimation>();
        if (Spine == null)
        {
            GameObject spineObject = CreateChild("Spine");
            spineObject.AddComponent<MeshRenderer>();
            Spine = spineObject.AddComponent<SkeletonAnimation>();
        }
        if (simpleSpineAnimator == null)
            simpleSpineAnimator = GetComponentInChildren<SimpleSpineAnimator>();
        if (simpleSpineAnimator == null)
            simpleSpineAnimator = Spine.gameObject.AddComponent<SimpleSpineAnimator>();

        if (CameraBone == null)
            CameraBone = FindOrCreateChild("CameraBone");
        if (CoopIndicatorGoat == null)
            CoopIndicatorGoat = FindOrCreateChild("CoopIndicatorGoat");
        // The indicator over the player: its goat icon and its number image.
        foreach (string part in new[] { "Goat", "Text (1)" })
        {
            if (CoopIndicatorGoat.transform.Find(part) == null)
                new GameObject(part, typeof(UnityEngine.UI.Image)).transform.SetParent(CoopIndicatorGoat.transform, false);
        }
    }

    private void OnEnable()
    {
        if (!players.Contains(this))
            players.Add(this);
        RefreshInstance();
        RefreshPlayersCount();
    }

    private void Start()
    {
        RefreshInstance();
        SetSkin();
        StartComplete = true;
    }

    private void Update()
    {
        if (Instance == null)
            RefreshInstance();
    }

    private void OnDisable()
    {
        players.Remove(this);
        RefreshInstance();
        RefreshPlayersCount();
    }

    private static void RefreshInstance()
    {
        Instance = null;
        foreach (PlayerFarming player in players)
        {
            if (player != null && player.isLamb)
            {
                Instance = player;
                return;
            }
        }
    }

    public static void RefreshPlayersCount()
    {
        playersCount = players.Count;
    }

    public static void PositionAllPlayers(Vector3 pos, bool increment)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i] == null)
                continue;
            Vector3 step = increment ? new Vector3(0.5f * i, 0f, 0f) : Vector3.zero;
            players[i].transform.position = pos + step;
        }
    }

    public static void SetCollidersActive(bool active, bool lambOnly = false)
    {
        foreach (PlayerFarming player in players)
        {
            if (player == null || (lambOnly && !player.isLamb))
                continue;
            Collider2D collider = player.GetComponent<Collider2D>();
            if (collider != null)
                collider.enabled = active;
        }
    }

    public Skin SetSkin(bool BlackAndWhite = false)
    {
        if (Spine == null || Spine.skeleton == null || Spine.skeleton.Data == null)
            return null;
        string skinName = !isLamb || IsGoat ? "Goat" : "Lamb";
        Skin skin = Spine.skeleton.Data.FindSkin(skinName);
        if (skin == null)
            return null;
        Spine.skeleton.SetSkin(skin);
        Spine.skeleton.SetToSetupPose();
        return skin;
    }

    public bool IsPlayerWithinScreenView(ref Vector3 screenPos)
    {
        Camera camera = Camera.main;
        if (camera == null)
            return false;
        Vector3 worldPos = CameraBone != null ? CameraBone.transform.position : transform.position;
        screenPos = camera.WorldToScreenPoint(worldPos);
        Vector3 viewportPos = camera.WorldToViewportPoint(worldPos);
        return viewportPos.x >= 0f && viewportPos.x <= 1f && viewportPos.y >= 0f && viewportPos.y <= 1f;
    }

    public void GetBlackSoul(int delta, bool notify, bool fromPickup)
    {
        if (notify && OnGetBlackSoul != null)
            OnGetBlackSoul(delta, this);
    }

    public StructuresData.Ranchable_Animal GetPlayerAnimal(bool clear)
    {
        DataManager data = DataManager.Instance;
        if (data == null || data.FollowingPlayerAnimals == null || playerID < 0 || playerID >= data.FollowingPlayerAnimals.Length)
            return null;
        StructuresData.Ranchable_Animal animal = data.FollowingPlayerAnimals[playerID];
        if (clear)
            data.FollowingPlayerAnimals[playerID] = null;
        return animal;
    }

    public void AbortGoTo(bool setIdle)
    {
        GoToAndStopping = false;
        if (setIdle && state != null)
            state.CURRENT_STATE = StateMachine.State.Idle;
    }

    public void SetInactive()
    {
        if (state != null)
            state.CURRENT_STATE = StateMachine.State.InActive;
    }

    public void CustomAnimationWithCallback(string animation, bool loop, Action callback)
    {
        if (state != null)
            state.CURRENT_STATE = StateMachine.State.CustomAnimation;
        if (Spine != null && Spine.AnimationState != null)
            Spine.AnimationState.SetAnimation(0, animation, loop);
        StartCoroutine(CallbackAfterAnimation(callback));
    }

    private IEnumerator CallbackAfterAnimation(Action callback)
    {
        yield return null;
        callback?.Invoke();
    }

    private IEnumerator BleatRoutine()
    {
        StateMachine.State previous = state.CURRENT_STATE;
        state.CURRENT_STATE = StateMachine.State.CustomAnimation;
        if (Spine != null && Spine.AnimationState != null)
            Spine.AnimationState.SetAnimation(0, "bleat", false);
        yield return new WaitForSeconds(0.5f);
        if (state.CURRENT_STATE == StateMachine.State.CustomAnimation)
            state.CURRENT_STATE = previous;
    }

    private T GetOrAdd<T>() where T : Component
    {
        T component = GetComponent<T>();
        if (component == null)
            component = gameObject.AddComponent<T>();
        return component;
    }

    private GameObject FindOrCreateChild(string childName)
    {
        Transform child = transform.Find(childName);
        return child != null ? child.gameObject : CreateChild(childName);
    }

    private GameObject CreateChild(string childName)
    {
        GameObject child = new GameObject(childName);
        child.transform.SetParent(transform);
        child.transform.localPosition = Vector3.zero;
        return child;
    }
}
