// Stand-in for the game's CoopManager (adds, removes, wakes and freezes the local co-op players): only the members the plug-ins use.
using Rewired;
using Unify;
using Unify.Input;
using UnityEngine;

public class CoopManager : MonoBehaviour
{
    public static CoopManager Instance;
    public static bool CoopActive;
    // Indexed by player slot; the game keeps room for the Lamb and one goat.
    public static GameObject[] AllPlayerGameObjects;
    public static User AddtionalUser;

    public bool IsSpawningOrRemovingPlayer;
    public bool LockedAddRemoveCoopPlayer;

    private void Awake()
    {
        Instance = this;
        AllPlayerGameObjects = new GameObject[2];
        ReInput.ControllerConnectedEvent += OnControllerConnected;
        ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;
        UserHelper.OnPlayerUserChanged += OnPlayerUserChanged;
        UserHelper.OnPlayerGamePadChanged += OnPlayerGamePadChanged;
    }

    // Each scene starts with the Lamb, and with the goat when co-op is on.
    private void Start()
    {
        if (AllPlayerGameObjects[0] == null)
        {
            if (PlayerFarming.Instance != null)
                AllPlayerGameObjects[0] = PlayerFarming.Instance.gameObject;
            else
                SpawnCoopPlayer(0);
        }
        if (CoopActive && AllPlayerGameObjects[1] == null)
            SpawnCoopPlayer(1);
    }

    // A slot whose player object was destroyed is released.
    private void Update()
    {
        for (int slot = 0; slot < AllPlayerGameObjects.Length; slot++)
        {
            if (AllPlayerGameObjects[slot] is not null && AllPlayerGameObjects[slot] == null)
                AllPlayerGameObjects[slot] = null;
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
        ReInput.ControllerConnectedEvent -= OnControllerConnected;
        ReInput.ControllerDisconnectedEvent -= OnControllerDisconnected;
        UserHelper.OnPlayerUserChanged -= OnPlayerUserChanged;
        UserHelper.OnPlayerGamePadChanged -= OnPlayerGamePadChanged;
    }

    // A pad plugged in while the goat has none becomes the goat's pad.
    private void OnControllerConnected(ControllerStatusChangedEventArgs args)
    {
        if (!CoopActive || AllPlayerGameObjects[1] == null)
            return;
        Player goat = RewiredInputManager.GetPlayer(1);
        if (goat == null || goat.controllers.Joysticks.Count > 0)
            return;
        foreach (Joystick joystick in ReInput.controllers.Joysticks)
        {
            if (joystick.id == args.controllerId)
                goat.controllers.AddController(joystick, true);
        }
    }

    // A co-op player whose pad went away leaves the game.
    private void OnControllerDisconnected(ControllerStatusChangedEventArgs args)
    {
        if (CoopActive)
            RemovePlayerFromMenu();
    }

    private static void OnPlayerUserChanged(int playerNo, User user)
    {
        if (playerNo == 1)
            AddtionalUser = user;
    }

    private static void OnPlayerGamePadChanged(int playerNo)
    {
        RefreshCoopPlayerRewired();
    }

    // Builds the player of this slot (slot 0 is the Lamb) and gives it that slot's Rewired player.
    public void SpawnCoopPlayer(int slot, bool animated = false, float delay = -1f)
    {
        IsSpawningOrRemovingPlayer = true;
        try
        {
            GameObject playerObject = new GameObject(slot == 0 ? "Lamb" : "Goat P" + (slot + 1));
            // Inactive until set up, so Awake and OnEnable see the slot.
            playerObject.SetActive(false);
            PlayerFarming playerFarming = playerObject.AddComponent<PlayerFarming>();
            playerFarming.playerID = slot;
            playerFarming.rewiredPlayer = RewiredInputManager.GetPlayer(slot);
            if (playerFarming.rewiredPlayer != null)
                playerFarming.canUseKeyboard = playerFarming.rewiredPlayer.controllers.hasKeyboard;
            if (PlayerFarming.Instance != null)
                playerObject.transform.position = PlayerFarming.Instance.transform.position;
            if (slot < AllPlayerGameObjects.Length)
                AllPlayerGameObjects[slot] = playerObject;
            playerObject.SetActive(true);

            GameManager gameManager = GameManager.GetInstance();
            if (gameManager != null)
                gameManager.AddToCamera(playerFarming.CameraBone, slot == 0 ? 1f : 0.1f);
        }
        finally
        {
            IsSpawningOrRemovingPlayer = false;
        }
    }

    public void RemoveCoopPlayer(PlayerFarming playerFarming, bool destroy, bool animated, bool disengageUser)
    {
        if (playerFarming == null)
            return;
        IsSpawningOrRemovingPlayer = true;
        try
        {
            int slot = playerFarming.playerID;
            GameManager gameManager = GameManager.GetInstance();
            if (gameManager != null && gameManager.CamFollowTarget != null)
                gameManager.CamFollowTarget.RemoveTarget(playerFarming.CameraBone);
            if (slot >= 0 && slot < AllPlayerGameObjects.Length && AllPlayerGameObjects[slot] == playerFarming.gameObject)
                AllPlayerGameObjects[slot] = null;
            // Disabling takes the player out of PlayerFarming.players at once.
            playerFarming.gameObject.SetActive(false);
            if (destroy)
                Destroy(playerFarming.gameObject);
            if (disengageUser)
                UserHelper.DisengagePlayer(slot);
        }
        finally
        {
            IsSpawningOrRemovingPlayer = false;
        }
    }

    public static void AddPlayerFromMenu()
    {
        if (Instance == null || PlayerFarming.playersCount >= 2)
            return;
        CoopActive = true;
        UserHelper.GetPlayer(1);
        Instance.SpawnCoopPlayer(1);
    }

    // Removes the most recently added co-op player; co-op ends with the last one.
    public static void RemovePlayerFromMenu()
    {
        if (Instance == null)
            return;
        for (int i = PlayerFarming.players.Count - 1; i >= 0; i--)
        {
            if (!PlayerFarming.players[i].isLamb)
            {
                Instance.RemoveCoopPlayer(PlayerFarming.players[i], true, false, true);
                break;
            }
        }
        if (PlayerFarming.playersCount <= 1)
            CoopActive = false;
    }

    public static void RefreshCoopPlayerRewired()
    {
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            player.rewiredPlayer = RewiredInputManager.GetPlayer(player.playerID);
            if (player.rewiredPlayer != null)
                player.canUseKeyboard = player.rewiredPlayer.controllers.hasKeyboard;
        }
    }

    // Co-op blockers are scene objects tagged "CoopBlocker" that close off areas.
    public static void EnableCoopBlockers(bool enable, bool instant)
    {
        foreach (Transform candidate in FindObjectsOfType<Transform>(true))
        {
            if (candidate.gameObject.CompareTag("CoopBlocker"))
                candidate.gameObject.SetActive(enable);
        }
    }

    public static void WakeAllKnockedOutPlayers()
    {
        WakeAll(1f);
    }

    public static void WakeAllKnockedOutPlayersWithHealth(float wakeUpHealth)
    {
        WakeAll(wakeUpHealth);
    }

    private static void WakeAll(float wakeUpHealth)
    {
        foreach (PlayerFarming player in PlayerFarming.players.ToArray())
        {
            if (player.IsKnockedOut)
                WakeKnockedOutPlayer(player, wakeUpHealth, null, Interaction_HeartPickupBase.HeartPickupType.SPIRIT_HEART, false);
        }
    }

    public static void WakeKnockedOutPlayer(PlayerFarming playerFarming, float wakeUpHealth, PlayerFarming playerWhoIsReviving,
        Interaction_HeartPickupBase.HeartPickupType heartType, bool animated)
    {
        if (playerFarming == null)
            return;
        playerFarming.IsKnockedOut = false;
        if (playerFarming.health != null)
            playerFarming.health.HP = Mathf.Max(playerFarming.health.HP, wakeUpHealth);
        if (playerFarming.state != null)
            playerFarming.state.CURRENT_STATE = StateMachine.State.Idle;
    }

    // The conversation freeze: every player stands still while the game talks.
    public void OnConversationNew(bool SetPlayerInactive, bool SnapLetterBox, bool ShowLetterBox, PlayerFarming playerFarming)
    {
        if (!SetPlayerInactive)
            return;
        foreach (PlayerFarming player in PlayerFarming.players)
            player.SetInactive();
    }

    internal void ResetMainPlayerOnConversationEnd(bool SetPlayerToIdle, bool ShowHUD)
    {
        if (ShowHUD && HUD_Manager.Instance != null)
            HUD_Manager.Instance.Show(0, false);
        if (!SetPlayerToIdle)
            return;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player.state != null && player.state.CURRENT_STATE == StateMachine.State.InActive)
                player.state.CURRENT_STATE = StateMachine.State.Idle;
        }
    }
}
