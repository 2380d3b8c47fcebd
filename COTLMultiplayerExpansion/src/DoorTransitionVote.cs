/*
 * Runs a co-op vote whenever one of several active players walks into an eligible door, so that
 * the room change happens for the whole group or for no one. ShouldBlockDoorTrigger decides
 * whether a door trigger is swallowed and hands it to a single runner component on the CoopManager
 * object. Other players then either walk into the same door, which counts as an entry and hides
 * them, or toggle DENY; Update counts the vote down in real time. An approved vote replays the
 * door's private OnTriggerEnter2D through reflection, with the static _replayingDoor guard letting
 * that call through. A denied vote clears the door's Used flag, brings players back near the
 * starting point and may put the initiator on cooldown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MMTools;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    internal sealed class DoorTransitionVote : MonoBehaviour
    {
        private const float BaseCountdownSeconds = 10f;
        /// <summary>
        /// Reflection handles to Door's private trigger handler and fields; any of them may be null
        /// if the lookup fails, and every use checks for that.
        /// </summary>
        private static readonly MethodInfo DoorTriggerMethod = AccessTools.Method(typeof(Door), "OnTriggerEnter2D", new Type[] { typeof(Collider2D) });
        private static readonly FieldInfo DoorConnectionTypeField = AccessTools.Field(typeof(Door), "ConnectionType");
        private static readonly FieldInfo DoorUsedField = AccessTools.Field(typeof(Door), "Used");

        /// <summary>
        /// The one runner, found or added by EnsureRunner and cleared again in OnDestroy.
        /// </summary>
        private static DoorTransitionVote _instance;
        /// <summary>
        /// Non-null only while CommitVote re-invokes a door's trigger, so that
        /// ShouldBlockDoorTrigger lets that call run the normal door logic instead of starting a
        /// new vote.
        /// </summary>
        private static Door _replayingDoor;

        /// <summary>
        /// Keys are player slots (playerID clamped to 0..7). A slot is never in both this set and
        /// _deniedPlayers, because RegisterEntry removes denials and ToggleDeny ignores entered
        /// slots.
        /// </summary>
        private readonly HashSet<int> _enteredPlayers = new HashSet<int>();
        private readonly HashSet<int> _deniedPlayers = new HashSet<int>();
        /// <summary>
        /// Slots whose deny input was held on the previous poll, used to turn a held input into a
        /// single toggle.
        /// </summary>
        private readonly HashSet<int> _denyHeldPlayers = new HashSet<int>();
        private Door _selectedDoor;
        private Collider2D _initiatorCollider;
        /// <summary>
        /// Initiator's position when the vote began, used as the fallback point for pushing players
        /// back.
        /// </summary>
        private Vector3 _roomAnchor;
        private float _remaining;
        private float _nextBlockedDoorLogAt;
        private bool _active;
        private int _initiatorSlot = -1;

        private Canvas _canvas;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _statusText;
        private TextMeshProUGUI _timerText;
        private RectTransform _progressFill;
        private Button _denyButton;

        internal static bool HasActiveVote
        {
            get { return _instance != null && _instance._active; }
        }

        /// <summary>
        /// Cancels without the initiator cooldown that deny-driven cancellations apply.
        /// </summary>
        internal static void EmergencyCancel()
        {
            if (HasActiveVote)
            {
                _instance.CancelVote("emergency exit");
            }
        }

        /// <summary>
        /// Returning true means the caller should suppress the door's own trigger. With only one
        /// active player CountActivePlayers is 1, so this returns false and the door behaves as
        /// usual.
        /// </summary>
        internal static bool ShouldBlockDoorTrigger(Door door, Collider2D collision)
        {
            // An open building vote takes priority and decides for every door, so a room vote
            // never starts while one is running.
            if (BuildingTransitionVote.HasActiveVote) return BuildingTransitionVote.BlockCompetingTrigger(door, collision);
            if (door == null || collision == null || !CoopManager.CoopActive || _replayingDoor == door) return false;
            PlayerFarming player = ResolvePlayer(collision);
            if (player == null || CountActivePlayers() <= 1 || !IsEligibleDoor(door)) return false;
            DoorTransitionVote runner = EnsureRunner();
            return runner != null && runner.HandleDoorTrigger(door, collision, player);
        }

        /// <summary>
        /// Returns null when there is no CoopManager object, which makes ShouldBlockDoorTrigger
        /// return false and leaves the door alone.
        /// </summary>
        private static DoorTransitionVote EnsureRunner()
        {
            if (_instance != null) return _instance;
            if (CoopManager.Instance == null || CoopManager.Instance.gameObject == null) return null;
            _instance = CoopManager.Instance.gameObject.GetComponent<DoorTransitionVote>();
            if (_instance == null) _instance = CoopManager.Instance.gameObject.AddComponent<DoorTransitionVote>();
            return _instance;
        }

        /// <summary>
        /// Restores hidden players and removes the panel if the runner is destroyed while a vote is
        /// still open.
        /// </summary>
        private void OnDestroy()
        {
            TransitionVotePlayerState.RestoreAll();
            DestroyVoteUI();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Past the transition check this always swallows the trigger. With no open vote it starts
        /// one, unless the player is on initiator cooldown and is pushed back instead. The selected
        /// door counts an entry, and any other door pushes the player back.
        /// </summary>
        private bool HandleDoorTrigger(Door door, Collider2D collision, PlayerFarming player)
        {
            // Never begin a vote while an exit transition is mid-flight — scripted
            // forced-exit sequences drag the camera back to the source room.
            if (MMTransition.IsPlaying) return false;
            if (!_active)
            {
                float blockedUntil;
                if (TransitionVotePlayerState.IsInitiatorBlocked(player, out blockedUntil))
                {
                    // A player on cooldown is pushed back relative to their own position, because
                    // no vote anchor exists yet.
                    MovePlayerInside(door, player, player.transform.position);
                    return true;
                }
                BeginVote(door, collision, player);
                return true;
            }

            // A second player reaching the selected door counts as an entry, which may resolve the
            // vote at once.
            if (_selectedDoor == door)
            {
                RegisterEntry(player);
                EvaluateFullyResolvedVote();
                return true;
            }

            // Other doors stay shut during a vote. The log line is throttled to at most once per
            // second of unscaled time.
            MovePlayerInside(door, player, _roomAnchor);
            if (Time.unscaledTime >= _nextBlockedDoorLogAt)
            {
                _nextBlockedDoorLogAt = Time.unscaledTime + 1f;
                Plugin.Log.LogInfo("[RoomVote] Blocked another door while a vote was active.");
            }
            return true;
        }

        /// <summary>
        /// State is filled in and _active set before RegisterEntry, so the initiator becomes the
        /// first entry and is hidden. The UI is built afterwards so that RefreshVoteUI sees an
        /// active vote.
        /// </summary>
        private void BeginVote(Door door, Collider2D collision, PlayerFarming initiator)
        {
            _selectedDoor = door;
            _initiatorCollider = collision;
            _roomAnchor = initiator.transform.position;
            // Clamping keeps the slot in 0..7, the same key range used in the vote sets.
            _initiatorSlot = Mathf.Clamp(initiator.playerID, 0, 7);
            _remaining = BaseCountdownSeconds;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            _active = true;

            RegisterEntry(initiator);
            CreateVoteUI();
            RefreshVoteUI();
            Plugin.Log.LogInfo(string.Format("[RoomVote] P{0} started entry vote ({1}, {2} active players).", initiator.playerID + 1, GetDoorLabel(door), CountActivePlayers()));
        }

        /// <summary>
        /// A player who had denied and then walks in switches to an entry. Only the first add hides
        /// the player and logs, so repeated triggers from the same player change nothing.
        /// </summary>
        private void RegisterEntry(PlayerFarming player)
        {
            if (player == null) return;
            int slot = Mathf.Clamp(player.playerID, 0, 7);
            bool added = _enteredPlayers.Add(slot);
            _deniedPlayers.Remove(slot);
            if (added)
            {
                TransitionVotePlayerState.Hide(player);
                Plugin.Log.LogInfo(string.Format("[RoomVote] P{0} entered the selected door; countdown speed is now x{1:0.0}.", slot + 1, GetCountdownSpeed()));
            }
        }

        /// <summary>
        /// Players who have entered cannot deny. A press counts when the input reports down, or
        /// when it is held now but was not held on the last poll, so holding the input toggles only
        /// once. An exception from one player's input is swallowed so the others are still polled.
        /// </summary>
        private void PollDenyInputs()
        {
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (_enteredPlayers.Contains(player.playerID)) continue;
                try
                {
                    bool heldByThisPlayer = TransitionDenyInput.IsHeld(player);
                    bool pulledByThisPlayer = TransitionDenyInput.IsDown(player) ||
                                             (heldByThisPlayer && !_denyHeldPlayers.Contains(player.playerID));
                    if (heldByThisPlayer) _denyHeldPlayers.Add(player.playerID);
                    else _denyHeldPlayers.Remove(player.playerID);
                    if (pulledByThisPlayer)
                    {
                        ToggleDeny(player);
                        // A toggle can commit or cancel the vote, which clears every set, so
                        // polling stops there.
                        if (!_active) return;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Pressing again withdraws a denial. Entered players are ignored, so an entry can never be
        /// turned into a denial.
        /// </summary>
        private void ToggleDeny(PlayerFarming player)
        {
            if (!_active || player == null) return;
            int slot = Mathf.Clamp(player.playerID, 0, 7);
            if (_enteredPlayers.Contains(slot)) return;

            if (_deniedPlayers.Contains(slot))
            {
                _deniedPlayers.Remove(slot);
                Plugin.Log.LogInfo(string.Format("[RoomVote] P{0} withdrew DENY ENTRY.", slot + 1));
            }
            else
            {
                _deniedPlayers.Add(slot);
                Plugin.Log.LogInfo(string.Format("[RoomVote] P{0} voted DENY ENTRY.", slot + 1));
            }
            RefreshVoteUI();
            EvaluateFullyResolvedVote();
        }

        /// <summary>
        /// Runs after every entry or deny change to end the vote early. Example with 4 active: 1
        /// entered and 2 denied cancels with cooldown (2 &gt; 1); 2 entered and 2 denied commits,
        /// since a tie is not a majority and 4 &gt;= 4.
        /// </summary>
        private void EvaluateFullyResolvedVote()
        {
            if (!_active) return;
            // Only currently active players are counted, so votes from players who left or were
            // deactivated drop out.
            int activePlayers = CountActivePlayers();
            int entries = CountActiveVotes(_enteredPlayers);
            int denials = CountActiveVotes(_deniedPlayers);

            if (entries >= activePlayers)
            {
                CommitVote("everyone entered");
            }
            else if (denials > entries)
            {
                CancelVote("DENY votes exceeded entered players", true);
            }
            else if (entries + denials >= activePlayers)
            {
                CommitVote("all players resolved without DENY exceeding entry");
            }
        }

        /// <summary>
        /// At timeout, undecided players count for nothing and only a strict majority of denials
        /// cancels. With 3 active, 1 entered and 0 denied commits, and so does 1 entered against 1
        /// denied.
        /// </summary>
        private void ResolveTimedVote()
        {
            int entries = CountActiveVotes(_enteredPlayers);
            int denials = CountActiveVotes(_deniedPlayers);
            if (denials > entries)
            {
                CancelVote("timer expired with DENY exceeding entry", true);
            }
            else
            {
                CommitVote("timer expired without DENY exceeding entry");
            }
        }

        /// <summary>
        /// Door and collider are captured before ClearVoteState wipes them. The door's handler is
        /// then invoked with _replayingDoor set, and the finally block clears the guard even if the
        /// handler throws.
        /// </summary>
        private void CommitVote(string reason)
        {
            if (!_active) return;
            Door door = _selectedDoor;
            Collider2D replayCollider = FindReplayCollider();
            int acceptedCount = CountActiveVotes(_enteredPlayers);
            int deniedCount = CountActiveVotes(_deniedPlayers);
            Plugin.Log.LogInfo(string.Format(
                "[RoomVote] ENTRY APPROVED ({0} entered, {1} denied): {2}.",
                acceptedCount,
                deniedCount,
                reason));

            TransitionVotePlayerState.PrepareForApprovedTransition();
            ClearVoteState(false);
            // If any piece is missing the replay is abandoned: Used is cleared so the door can be
            // tried again, and hidden players come back.
            if (door == null || replayCollider == null || DoorTriggerMethod == null)
            {
                Plugin.Log.LogWarning("[RoomVote] Approved entry could not replay the selected door safely.");
                SetDoorUsed(door, false);
                TransitionVotePlayerState.RestoreAll();
                return;
            }
            try
            {
                _replayingDoor = door;
                DoorTriggerMethod.Invoke(door, new object[] { replayCollider });
            }
            catch (Exception ex)
            {
                SetDoorUsed(door, false);
                // Player colliders are switched back on, ignoring any failure of that call, before
                // hidden players are restored.
                try { PlayerFarming.SetCollidersActive(true); } catch { }
                Plugin.Log.LogWarning("[RoomVote] Approved door replay failed: " + GetInnermostMessage(ex));
                TransitionVotePlayerState.RestoreAll();
            }
            finally
            {
                _replayingDoor = null;
            }
            // Started on success and on a caught failure alike; a restore that has already
            // happened makes this a later second RestoreAll.
            StartCoroutine(RestoreHiddenPlayersAfterTransition());
        }

        /// <summary>
        /// Door and initiator slot are captured before the state is cleared. Each restored player
        /// is moved near the vote anchor by the callback. applyInitiatorCooldown is true only for
        /// deny outcomes.
        /// </summary>
        private void CancelVote(string reason, bool applyInitiatorCooldown = false)
        {
            if (!_active) return;
            int acceptedCount = CountActiveVotes(_enteredPlayers);
            int deniedCount = CountActiveVotes(_deniedPlayers);
            Door door = _selectedDoor;
            int initiatorSlot = _initiatorSlot;
            Plugin.Log.LogInfo(string.Format(
                "[RoomVote] ENTRY DENIED ({0} entered, {1} denied): {2}.",
                acceptedCount,
                deniedCount,
                reason));

            SetDoorUsed(door, false);
            TransitionVotePlayerState.RestoreAndSpread(player =>
            {
                MovePlayerInside(door, player, _roomAnchor);
            });
            if (applyInitiatorCooldown) TransitionVotePlayerState.BlockDeniedInitiator(initiatorSlot);

            ClearVoteState(false);
        }

        /// <summary>
        /// Resets every per-vote field and removes the panel; hidden players are restored only when
        /// the caller asks.
        /// </summary>
        private void ClearVoteState(bool restoreHiddenPlayers = false)
        {
            if (restoreHiddenPlayers) TransitionVotePlayerState.RestoreAll();
            _active = false;
            _selectedDoor = null;
            _initiatorCollider = null;
            _initiatorSlot = -1;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            _denyHeldPlayers.Clear();
            DestroyVoteUI();
        }

        /// <summary>
        /// Waits up to 0.6 s for the transition to start, then up to 12 s for it to end, and then
        /// restores players. If no transition starts, players come back after about 0.6 s.
        /// </summary>
        private IEnumerator RestoreHiddenPlayersAfterTransition()
        {
            // Only restore after the scene transition has actually started and is
            // no longer active.
            float transitionStartDeadline = Time.unscaledTime + 0.6f;
            while (!MMTransition.IsPlaying && Time.unscaledTime < transitionStartDeadline) yield return null;
            float transitionEndDeadline = Time.unscaledTime + 12f;
            while (MMTransition.IsPlaying && Time.unscaledTime < transitionEndDeadline) yield return null;
            TransitionVotePlayerState.RestoreAll();
        }

        /// <summary>
        /// The initiator's collider is preferred while it still resolves to a player; otherwise the
        /// first active player with a collider is used. Null makes CommitVote give up.
        /// </summary>
        private Collider2D FindReplayCollider()
        {
            if (_initiatorCollider != null && ResolvePlayer(_initiatorCollider) != null)
            {
                return _initiatorCollider;
            }
            foreach (PlayerFarming player in GetActivePlayers())
            {
                Collider2D collider = player.GetComponent<Collider2D>();
                if (collider != null) return collider;
            }
            return null;
        }

        /// <summary>
        /// Fixed at 1, so the countdown runs in real seconds; Update and the entry log both read
        /// it.
        /// </summary>
        private float GetCountdownSpeed()
        {
            return 1f;
        }

        /// <summary>
        /// Runs the open vote each frame: reads DENY, counts down in unscaled time and resolves the
        /// vote when the timer runs out.
        /// </summary>
        private void Update()
        {
            if (!_active) return;
            PollDenyInputs();
            // PollDenyInputs may have resolved the vote, and a cleared vote must not be counted
            // down or resolved again.
            if (!_active) return;
            // Unscaled delta keeps the timer running when the game's time scale is paused or
            // slowed.
            _remaining -= Time.unscaledDeltaTime * GetCountdownSpeed();
            RefreshVoteUI();
            if (_remaining <= 0f) ResolveTimedVote();
        }

        /// <summary>
        /// Counts only slots that belong to currently active players, so stale entries in a set are
        /// ignored.
        /// </summary>
        private static int CountActiveVotes(HashSet<int> votes)
        {
            int count = 0;
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (votes.Contains(player.playerID)) count++;
            }
            return count;
        }

        private static int CountActivePlayers()
        {
            return GetActivePlayers().Count;
        }

        /// <summary>
        /// Skips null players, IDs outside 0..MAX_PLAYERS-1 and inactive objects, and keeps only
        /// the first player for each playerID. Returns an empty list when the player list is null.
        /// </summary>
        private static List<PlayerFarming> GetActivePlayers()
        {
            List<PlayerFarming> result = new List<PlayerFarming>();
            HashSet<int> seen = new HashSet<int>();
            if (PlayerFarming.players == null) return result;

            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.playerID < 0 || player.playerID >= Plugin.MAX_PLAYERS) continue;
                if (player.gameObject == null || !player.gameObject.activeInHierarchy) continue;
                if (seen.Add(player.playerID)) result.Add(player);
            }
            return result;
        }

        /// <summary>
        /// Checks the collider's own object first, then its parents.
        /// </summary>
        private static PlayerFarming ResolvePlayer(Collider2D collision)
        {
            if (collision == null) return null;
            PlayerFarming player = collision.gameObject.GetComponent<PlayerFarming>();
            if (player == null) player = collision.gameObject.GetComponentInParent<PlayerFarming>();
            return player;
        }

        /// <summary>
        /// A door is eligible only if ConnectionType can be read, is neither listed value, and Used
        /// is not set. Any reflection or conversion error counts as not eligible, so the door keeps
        /// its own behaviour.
        /// </summary>
        private static bool IsEligibleDoor(Door door)
        {
            if (door == null || DoorConnectionTypeField == null) return false;
            try
            {
                int connection = Convert.ToInt32(DoorConnectionTypeField.GetValue(door));
                // These connection types keep the vanilla door logic.
                if (connection == 8 || connection == 0) return false;
                return !GetDoorUsed(door);
            }
            catch { return false; }
        }

        /// <summary>
        /// Any failure reads as not used.
        /// </summary>
        private static bool GetDoorUsed(Door door)
        {
            try
            {
                return door != null && DoorUsedField != null && Convert.ToBoolean(DoorUsedField.GetValue(door));
            }
            catch { return false; }
        }

        /// <summary>
        /// Failures are swallowed; the Used flag is cleared so a failed or denied vote does not
        /// lock the door.
        /// </summary>
        private static void SetDoorUsed(Door door, bool used)
        {
            try
            {
                if (door != null && DoorUsedField != null) DoorUsedField.SetValue(door, used);
            }
            catch { }
        }

        /// <summary>
        /// Pushes a player back from a door. If they are more than 0.1 units (sqrMagnitude 0.01)
        /// from the centre of the other visible players, or from the anchor when there are none,
        /// they go onto a 1.25-unit ring at slot*45°. For example, slot 2 gives π/2, straight up.
        /// Afterwards the player's state is unlocked, and InActive or CustomAnimation is reset to
        /// Idle.
        /// </summary>
        private static void MovePlayerInside(Door door, PlayerFarming player, Vector3 roomAnchor)
        {
            if (door == null || player == null) return;
            try
            {
                Vector3 groupAnchor = GetVisibleGroupAnchor(player, roomAnchor);
                if ((groupAnchor - player.transform.position).sqrMagnitude > 0.01f)
                {
                    float angle = Mathf.Clamp(player.playerID, 0, 7) * Mathf.PI * 2f / 8f;
                    player.transform.position = groupAnchor + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 1.25f;
                }

                // Direction from the door toward the group, falling back to door-to-player and
                // then straight down whenever the vector is shorter than 0.2 units.
                Vector3 inside = groupAnchor - door.transform.position;
                if (inside.sqrMagnitude < 0.04f) inside = player.transform.position - door.transform.position;
                if (inside.sqrMagnitude < 0.04f) inside = Vector3.down;
                inside.z = 0f;
                Vector3 insideDir = inside.normalized;
                Vector3 side = new Vector3(-insideDir.y, insideDir.x, 0f);
                // Sideways offset per slot: slot 0 gives -0.98, slot 7 gives +0.98.
                float lane = (Mathf.Clamp(player.playerID, 0, 7) - 3.5f) * 0.28f;
                if ((player.transform.position - groupAnchor).sqrMagnitude > 16f)
                {
                    player.transform.position = door.transform.position + insideDir * 2.25f + side * lane;
                }
                if (player.state != null)
                {
                    player.state.LockStateChanges = false;
                    if (player.state.CURRENT_STATE == StateMachine.State.InActive ||
                        player.state.CURRENT_STATE == StateMachine.State.CustomAnimation)
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Average position of active players that are not hidden, leaving out the given player;
        /// the fallback is used when no one remains.
        /// </summary>
        private static Vector3 GetVisibleGroupAnchor(PlayerFarming excluded, Vector3 fallback)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (player == excluded || TransitionVotePlayerState.IsHidden(player)) continue;
                sum += player.transform.position;
                count++;
            }
            return count > 0 ? sum / count : fallback;
        }

        /// <summary>
        /// Builds the panel from scratch each vote, under this component's object. It is scaled
        /// from a 1920×1080 reference with equal width and height weighting, and sits 14 units in
        /// from the bottom-right corner.
        /// </summary>
        private void CreateVoteUI()
        {
            DestroyVoteUI();

            GameObject canvasGo = new GameObject("COTLMP Room Vote Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);

            _canvas = canvasGo.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the panel above overlay canvases with lower orders.
            _canvas.sortingOrder = 32700;

            CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject panel = new GameObject("Room Vote Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(canvasGo.transform, false);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(1f, 0f);
            panelRect.anchorMax = new Vector2(1f, 0f);
            panelRect.pivot = new Vector2(1f, 0f);
            panelRect.anchoredPosition = new Vector2(-14f, 14f);
            panelRect.sizeDelta = new Vector2(350f, 101f);

            Image panelImage = panel.GetComponent<Image>();
            panelImage.sprite = TransitionVoteSkin.GetPanelSprite();
            panelImage.preserveAspect = true;
            // Semi-transparent white when the skin sprite is found; otherwise a dark translucent
            // fill stands in as the background.
            panelImage.color = panelImage.sprite != null
                ? new Color(1f, 1f, 1f, 0.88f)
                : new Color(0.018f, 0.015f, 0.013f, 0.76f);
            panelImage.raycastTarget = false;

            _titleText = CreateText(panel.transform, "Vote Title", new Vector2(67f, -12f), new Vector2(194f, 29f), 20f,
                TextAlignmentOptions.Left, new Color(0.96f, 0.9f, 0.74f, 1f));
            _timerText = CreateText(panel.transform, "Vote Timer", new Vector2(278f, -12f), new Vector2(52f, 29f), 21f,
                TextAlignmentOptions.Right, new Color(1f, 0.8f, 0.24f, 1f));
            _statusText = CreateText(panel.transform, "Vote Status", new Vector2(67f, -43f), new Vector2(260f, 20f), 14f,
                TextAlignmentOptions.Left, new Color(0.88f, 0.86f, 0.78f, 1f));

            GameObject track = new GameObject("Vote Timer Track", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(panel.transform, false);
            RectTransform trackRect = track.GetComponent<RectTransform>();
            trackRect.anchorMin = new Vector2(0f, 1f);
            trackRect.anchorMax = new Vector2(0f, 1f);
            trackRect.pivot = new Vector2(0f, 1f);
            trackRect.anchoredPosition = new Vector2(67f, -78f);
            trackRect.sizeDelta = new Vector2(104f, 3f);
            track.GetComponent<Image>().color = new Color(0.21f, 0.17f, 0.14f, 0.72f);

            GameObject fill = new GameObject("Vote Timer Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            _progressFill = fill.GetComponent<RectTransform>();
            _progressFill.anchorMin = new Vector2(0f, 0f);
            _progressFill.anchorMax = new Vector2(0f, 1f);
            _progressFill.pivot = new Vector2(0f, 0.5f);
            _progressFill.anchoredPosition = Vector2.zero;
            // The fill starts at the full track width of 104 and is shrunk by RefreshVoteUI as
            // time runs out.
            _progressFill.sizeDelta = new Vector2(104f, 0f);
            fill.GetComponent<Image>().color = new Color(0.82f, 0.035f, 0.025f, 1f);

            GameObject denyButton = new GameObject("Deny Entry Button", typeof(RectTransform), typeof(Image), typeof(Button));
            denyButton.transform.SetParent(panel.transform, false);
            RectTransform denyRect = denyButton.GetComponent<RectTransform>();
            denyRect.anchorMin = new Vector2(0f, 1f);
            denyRect.anchorMax = new Vector2(0f, 1f);
            denyRect.pivot = new Vector2(0f, 1f);
            denyRect.anchoredPosition = new Vector2(242f, -65f);
            denyRect.sizeDelta = new Vector2(88f, 25f);

            Image denyImage = denyButton.GetComponent<Image>();
            denyImage.color = new Color(0.58f, 0.035f, 0.025f, 0.94f);
            _denyButton = denyButton.GetComponent<Button>();
            _denyButton.targetGraphic = denyImage;
            // Navigation is turned off so controller navigation never selects the button.
            Navigation denyNavigation = _denyButton.navigation;
            denyNavigation.mode = Navigation.Mode.None;
            _denyButton.navigation = denyNavigation;
            _denyButton.onClick = new Button.ButtonClickedEvent();
            // A mouse click can only toggle DENY for the player in slot 0; others use
            // TransitionDenyInput.
            _denyButton.onClick.AddListener(() =>
            {
                PlayerFarming player = FindPlayerBySlot(0);
                if (player != null) ToggleDeny(player);
            });

            TextMeshProUGUI denyLabel = CreateText(denyButton.transform, "Deny Entry Label", Vector2.zero, new Vector2(88f, 25f), 13f, TextAlignmentOptions.Center,
                new Color(1f, 0.93f, 0.8f, 1f));
            denyLabel.text = "RT  DENY";
        }

        /// <summary>
        /// Example: with _remaining at 3.2 s, the timer shows 4 and the fill is 104 × 0.32 = 33.28
        /// units wide.
        /// </summary>
        private void RefreshVoteUI()
        {
            if (!_active || _titleText == null || _statusText == null || _timerText == null) return;

            int active = CountActivePlayers();
            int entries = CountActiveVotes(_enteredPlayers);
            int denies = CountActiveVotes(_deniedPlayers);
            _titleText.text = GetDoorLabel(_selectedDoor);
            _timerText.text = Mathf.CeilToInt(Mathf.Max(0f, _remaining)).ToString();
            _statusText.text = "READY  " + entries + "/" + active + "        NO  " + denies;
            if (_progressFill != null)
            {
                float progress = Mathf.Clamp01(_remaining / BaseCountdownSeconds);
                _progressFill.sizeDelta = new Vector2(104f * progress, 0f);
            }
        }

        /// <summary>
        /// Anchored to the parent's top-left corner, so positions are offsets from there and
        /// negative y moves down.
        /// </summary>
        private static TextMeshProUGUI CreateText(Transform parent, string name, Vector2 anchoredPosition,
            Vector2 size, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.font = TMP_Settings.defaultFontAsset;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.outlineColor = Color.black;
            text.outlineWidth = 0.16f;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Nulling the references makes RefreshVoteUI return early until a new panel is built.
        /// </summary>
        private void DestroyVoteUI()
        {
            if (_canvas != null && _canvas.gameObject != null) Destroy(_canvas.gameObject);
            _canvas = null;
            _titleText = null;
            _statusText = null;
            _timerText = null;
            _progressFill = null;
            _denyButton = null;
        }

        /// <summary>
        /// Returns null when no active player has that ID.
        /// </summary>
        private static PlayerFarming FindPlayerBySlot(int slot)
        {
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (player.playerID == slot) return player;
            }
            return null;
        }

        /// <summary>
        /// A tag ending in " Door", in any case, has that suffix swapped for " ROOM", so a tag
        /// "Shop Door" becomes "SHOP ROOM". Anything else gives "ROOM".
        /// </summary>
        private static string GetDoorLabel(Door door)
        {
            if (door == null || door.gameObject == null) return "ROOM";
            try
            {
                string tag = door.gameObject.tag ?? string.Empty;
                if (tag.EndsWith(" Door", StringComparison.OrdinalIgnoreCase))
                    return tag.Substring(0, tag.Length - 5).ToUpperInvariant() + " ROOM";
            }
            catch { }
            return "ROOM";
        }

        /// <summary>
        /// MethodInfo.Invoke wraps the handler's exception in a TargetInvocationException, so the
        /// innermost exception holds the real error.
        /// </summary>
        private static string GetInnermostMessage(Exception exception)
        {
            Exception current = exception;
            while (current != null && current.InnerException != null) current = current.InnerException;
            return current == null ? "unknown error" : current.GetType().Name + ": " + current.Message;
        }
    }
}
