/*
 * Turns a player walking into a building entrance during co-op into a group vote whenever more
 * than one player is active. The building's trigger hook asks ShouldBlockBuildingTrigger first.
 * The first player to enter starts a vote and is hidden. Later players who touch the same entrance
 * are counted as entered, while the others may toggle DENY. When the vote resolves, approval
 * replays the building's private OnTriggerEnter2D by reflection; denial resets the building's
 * _triggered flag and places the hidden players back beside the group. A single runner component
 * on CoopManager's GameObject holds this state, reached through a static instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MMTools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// Co-op vote for entering a temple or other building while several players are active.
    /// Kept separate from DoorTransitionVote.
    /// </summary>
    internal sealed partial class BuildingTransitionVote : MonoBehaviour
    {
        /// <summary>
        /// Starting countdown length in seconds. RefreshVoteUI also divides _remaining by it to
        /// size the progress bar, so 5 seconds left gives a bar 52 of 104 units wide.
        /// </summary>
        private const float BaseCountdownSeconds = 10.0f;

        /// <summary>
        /// Reflection handles to EnterBuilding's private trigger method and fields. AccessTools
        /// yields null when a member is not found, so every use below checks for null or swallows
        /// the failure instead of calling through.
        /// </summary>
        private static readonly MethodInfo BuildingTriggerMethod =
            AccessTools.Method(typeof(EnterBuilding), "OnTriggerEnter2D", new[] { typeof(Collider2D) });
        private static readonly FieldInfo TriggeredField =
            AccessTools.Field(typeof(EnterBuilding), "_triggered");
        private static readonly FieldInfo DestinationField =
            AccessTools.Field(typeof(EnterBuilding), "Destination");

        /// <summary>
        /// The one runner, created lazily by EnsureRunner; the static entry points all go through
        /// it.
        /// </summary>
        private static BuildingTransitionVote _instance;
        /// <summary>
        /// Set only while CommitVote replays the trigger, so that ShouldBlockBuildingTrigger lets
        /// that one building's trigger run instead of starting a new vote.
        /// </summary>
        private static EnterBuilding _replayingBuilding;

        private EnterBuilding _selectedBuilding;
        private Collider2D _initiatorCollider;
        /// <summary>
        /// Initiator's position when the vote began; MovePlayerInside falls back to it when no
        /// visible players are left to average.
        /// </summary>
        private Vector3 _roomAnchor;
        private float _remaining;
        /// <summary>
        /// Unscaled time before which the repeated "blocked" log lines are suppressed, limiting
        /// them to one per second.
        /// </summary>
        private float _nextBlockedLogAt;
        private bool _active;
        private Canvas _canvas;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _statusText;
        private TextMeshProUGUI _timerText;
        private RectTransform _progressFill;
        private Button _denyButton;
        /// <summary>
        /// Clamped slot of the player who started the vote, or -1 when no vote is running;
        /// CancelVote passes it on for the initiator cooldown.
        /// </summary>
        private int _initiatorSlot = -1;
        /// <summary>
        /// Vote sets keyed by player slot. A slot is in at most one of entered and denied, because
        /// RegisterEntry removes it from denied and ToggleDeny refuses entered slots.
        /// </summary>
        private readonly HashSet<int> _enteredPlayers = new HashSet<int>();
        private readonly HashSet<int> _deniedPlayers = new HashSet<int>();
        /// <summary>
        /// Slots whose deny input was held at the last poll, used to count a held button only once
        /// instead of toggling every frame.
        /// </summary>
        private readonly HashSet<int> _denyHeldPlayers = new HashSet<int>();

        internal static bool HasActiveVote => _instance != null && _instance._active;

        /// <summary>
        /// Returns true when the building's own trigger should be skipped. It lets the trigger
        /// through when co-op is off, during this building's replay, for non-player colliders, for
        /// a single active player, or when no runner can be made. While a door vote is running, the
        /// player is only nudged aside and blocked.
        /// </summary>
        internal static bool ShouldBlockBuildingTrigger(EnterBuilding building, Collider2D collision)
        {
            if (building == null || collision == null || !CoopManager.CoopActive || _replayingBuilding == building)
                return false;

            PlayerFarming triggerPlayer = ResolvePlayer(collision);
            if (triggerPlayer == null || CountActivePlayers() <= 1)
                return false;

            var runner = EnsureRunner();
            if (runner == null)
                return false;

            if (DoorTransitionVote.HasActiveVote)
            {
                runner.MovePlayerInside(building, triggerPlayer, triggerPlayer.transform.position);
                return true;
            }

            return runner.HandleBuildingTrigger(building, collision, triggerPlayer);
        }

        /// <summary>
        /// Used by other transitions while a building vote is active. It pushes the colliding
        /// player back toward the vote's group and always blocks that transition, logging at most
        /// once per second.
        /// </summary>
        internal static bool BlockCompetingTrigger(Component transition, Collider2D collision)
        {
            if (!HasActiveVote)
                return false;

            var player = ResolvePlayer(collision);
            if (player != null)
                _instance.MovePlayerInside(_instance._selectedBuilding, player, _instance._roomAnchor);

            if (Time.unscaledTime >= _instance._nextBlockedLogAt)
            {
                _instance._nextBlockedLogAt = Time.unscaledTime + 1f;
                Plugin.Log.LogInfo("[RoomVote] Blocked another transition while the temple/building vote was active.");
            }
            return true;
        }

        /// <summary>
        /// Ends a running vote as a denial without the initiator cooldown; does nothing when no
        /// vote is active.
        /// </summary>
        internal static void EmergencyCancel()
        {
            if (HasActiveVote)
                _instance.CancelVote("emergency exit");
        }

        /// <summary>
        /// Finds or adds the runner on CoopManager's GameObject. It returns null while there is no
        /// CoopManager, which makes ShouldBlockBuildingTrigger let the trigger through.
        /// </summary>
        private static BuildingTransitionVote EnsureRunner()
        {
            if (_instance != null)
                return _instance;

            if (CoopManager.Instance == null || CoopManager.Instance.gameObject == null)
                return null;

            _instance = CoopManager.Instance.gameObject.GetComponent<BuildingTransitionVote>();
            if (_instance == null)
                _instance = CoopManager.Instance.gameObject.AddComponent<BuildingTransitionVote>();
            return _instance;
        }

        /// <summary>
        /// Brings back any players hidden by a vote and removes the overlay. The static reference
        /// is cleared only if it points at this component, so a second copy being destroyed cannot
        /// orphan the live one.
        /// </summary>
        private void OnDestroy()
        {
            TransitionVotePlayerState.RestoreAll();
            DestroyVoteUI();
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Checks run in priority order, and true means the original trigger is suppressed. First
        /// come a busy temple (player sent to the altar), a running screen transition and a
        /// blocking cinematic. An already-triggered building is passed through. With no vote
        /// running, a new one starts unless the player is on initiator cooldown. During a vote,
        /// touching the selected entrance counts as entering and any other entrance is refused.
        /// </summary>
        private bool HandleBuildingTrigger(EnterBuilding building, Collider2D collision, PlayerFarming player)
        {
            if (Patches.IsTempleBusyForExit())
            {
                var altar = FindObjectOfType<Interaction_TempleAltar>();
                if (altar != null)
                    player.transform.position = altar.transform.position;
                else
                    MovePlayerInside(building, player, player.transform.position);
                return true;
            }

            if (MMTransition.IsPlaying)
            {
                MovePlayerInside(building, player, player.transform.position);
                return true;
            }

            if (IsBlockingCinematicActive())
            {
                MovePlayerInside(building, player, player.transform.position);
                return true;
            }

            // If the building's private _triggered flag is already true, the trigger is handed
            // back unchanged rather than starting or joining a vote.
            if (GetTriggered(building))
                return false;

            if (!_active)
            {
                if (TransitionVotePlayerState.IsInitiatorBlocked(player, out _))
                {
                    MovePlayerInside(building, player, player.transform.position);
                    return true;
                }

                BeginVote(building, collision, player);
                return true;
            }

            if (_selectedBuilding == building)
            {
                RegisterEntry(player);
                EvaluateFullyResolvedVote();
            }
            else
            {
                MovePlayerInside(building, player, _roomAnchor);
                if (Time.unscaledTime >= _nextBlockedLogAt)
                {
                    _nextBlockedLogAt = Time.unscaledTime + 1f;
                    Plugin.Log.LogInfo("[RoomVote] Blocked a different building entrance while a vote was active.");
                }
            }
            return true;
        }

        /// <summary>
        /// Letterbox bars or a non-bark conversation count as a blocking cinematic. Any exception
        /// while reading them counts as none playing.
        /// </summary>
        private static bool IsBlockingCinematicActive()
        {
            try
            {
                if (LetterBox.IsPlaying)
                    return true;
                return MMConversation.isPlaying && !MMConversation.isBark;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The initiator is registered as entered at once. With two active players, a deny from the
        /// other then gives entered 1, denied 1, so the tie commits the entry immediately in
        /// EvaluateFullyResolvedVote.
        /// </summary>
        private void BeginVote(
            EnterBuilding building,
            Collider2D collision,
            PlayerFarming initiator)
        {
            _selectedBuilding = building;
            _initiatorCollider = collision;
            _roomAnchor = initiator.transform.position;
            // Clamped to 0..7 so the slot matches the eight-position spreading used in
            // MovePlayerInside.
            _initiatorSlot = Mathf.Clamp(initiator.playerID, 0, 7);
            _remaining = BaseCountdownSeconds;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            _active = true;

            RegisterEntry(initiator);
            CreateVoteUI();
            RefreshVoteUI();
            Plugin.Log.LogInfo(
                "[RoomVote] P" + (initiator.playerID + 1) +
                " started " + GetBuildingLabel(building) + " vote (" +
                CountActivePlayers() + " active players).");
        }

        /// <summary>
        /// Entering overrides an earlier DENY by the same slot. The player is hidden and logged
        /// only on the first add, so repeated contacts with the entrance do nothing more.
        /// </summary>
        private void RegisterEntry(PlayerFarming player)
        {
            if (player == null)
                return;

            int slot = Mathf.Clamp(player.playerID, 0, 7);
            bool added = _enteredPlayers.Add(slot);
            _deniedPlayers.Remove(slot);
            if (added)
            {
                TransitionVotePlayerState.Hide(player);
                Plugin.Log.LogInfo(
                    "[RoomVote] P" + (slot + 1) +
                    " entered the selected building door; countdown speed is now x" +
                    GetCountdownSpeed().ToString("0.0") + ".");
            }
        }

        /// <summary>
        /// Players who already entered are skipped. A deny counts on the frame IsDown reports or
        /// when a hold first appears, so holding the button toggles once. Polling stops as soon as
        /// a toggle ends the vote, because the sets have just been cleared. An exception for one
        /// player's input skips only that player.
        /// </summary>
        private void PollDenyInputs()
        {
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (_enteredPlayers.Contains(player.playerID))
                    continue;
                try
                {
                    bool held = TransitionDenyInput.IsHeld(player);
                    bool triggered = TransitionDenyInput.IsDown(player) ||
                                     (held && !_denyHeldPlayers.Contains(player.playerID));
                    if (held)
                        _denyHeldPlayers.Add(player.playerID);
                    else
                        _denyHeldPlayers.Remove(player.playerID);
                    if (triggered)
                    {
                        ToggleDeny(player);
                        if (!_active)
                            return;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Flips the slot between denying and undecided; entered players cannot deny. Every change
        /// redraws the overlay and may end the vote.
        /// </summary>
        private void ToggleDeny(PlayerFarming player)
        {
            if (!_active || player == null)
                return;
            int slot = Mathf.Clamp(player.playerID, 0, 7);
            if (_enteredPlayers.Contains(slot))
                return;
            if (_deniedPlayers.Contains(slot))
            {
                _deniedPlayers.Remove(slot);
                Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) + " withdrew DENY ENTRY.");
            }
            else
            {
                _deniedPlayers.Add(slot);
                Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) + " voted DENY ENTRY.");
            }
            RefreshVoteUI();
            EvaluateFullyResolvedVote();
        }

        /// <summary>
        /// Checked in this order: all active players entered commits; strictly more denies than
        /// entries cancels with the initiator cooldown; everyone resolved either way commits. With
        /// four players, 2 entered and 2 denied commits, while 1 entered and 2 denied cancels. Only
        /// currently active players are counted.
        /// </summary>
        private void EvaluateFullyResolvedVote()
        {
            if (!_active)
                return;
            int active = CountActivePlayers();
            int entered = CountActiveVotes(_enteredPlayers);
            int denied = CountActiveVotes(_deniedPlayers);
            if (entered >= active)
            {
                CommitVote("everyone entered");
            }
            else if (denied > entered)
            {
                CancelVote("DENY votes exceeded entered players", true);
            }
            else if (entered + denied >= active)
            {
                CommitVote("all players resolved without DENY exceeding entry");
            }
        }

        /// <summary>
        /// On expiry undecided players are ignored and ties go to entry. For example, 1 entered
        /// against 1 denied commits, and 1 entered against 2 denied cancels.
        /// </summary>
        private void ResolveTimedVote()
        {
            int entered = CountActiveVotes(_enteredPlayers);
            int denied = CountActiveVotes(_deniedPlayers);
            if (denied > entered)
                CancelVote("timer expired with DENY exceeding entry", true);
            else
                CommitVote("timer expired without DENY exceeding entry");
        }

        /// <summary>
        /// The building and collider are read before ClearVoteState wipes the fields. The vote is
        /// closed before the replay runs, and _replayingBuilding is set around the call so the
        /// replayed trigger is not intercepted again. If nothing can be replayed, _triggered is
        /// reset and hidden players return at once.
        /// </summary>
        private void CommitVote(string reason)
        {
            if (!_active)
                return;

            var building = _selectedBuilding;
            var collision = FindReplayCollider();
            int entered = CountActiveVotes(_enteredPlayers);
            int denied = CountActiveVotes(_deniedPlayers);
            Plugin.Log.LogInfo(
                "[RoomVote] BUILDING ENTRY APPROVED (" + entered + " entered, " + denied + " denied): " + reason + ".");

            TransitionVotePlayerState.PrepareForApprovedTransition();
            ClearVoteState(false);

            if (building == null || collision == null || BuildingTriggerMethod == null)
            {
                Plugin.Log.LogWarning("[RoomVote] Approved building entry could not replay safely.");
                SetTriggered(building, false);
                TransitionVotePlayerState.RestoreAll();
                return;
            }

            try
            {
                _replayingBuilding = building;
                BuildingTriggerMethod.Invoke(building, new object[] { collision });
            }
            catch (Exception exception)
            {
                SetTriggered(building, false);
                // Player colliders are switched back on when the replay throws, so players are not
                // left without collision.
                try { PlayerFarming.SetCollidersActive(true); } catch { }
                // MethodInfo.Invoke wraps the callee's exception, so the innermost one is logged
                // to show the real cause.
                Plugin.Log.LogWarning("[RoomVote] Approved building replay failed: " + GetInnermostMessage(exception));
                TransitionVotePlayerState.RestoreAll();
            }
            finally
            {
                _replayingBuilding = null;
            }

            // Hidden players stay hidden until the scene transition has had time to run.
            StartCoroutine(RestoreHiddenPlayersAfterTransition());
        }

        /// <summary>
        /// Resets _triggered so the entrance can be used again, then brings hidden players back and
        /// places each beside the group. The building is copied to a local so the callback still
        /// has it after ClearVoteState nulls _selectedBuilding. The initiator cooldown applies only
        /// to deny-driven cancels.
        /// </summary>
        private void CancelVote(string reason, bool applyInitiatorCooldown = false)
        {
            if (!_active)
                return;

            int entered = CountActiveVotes(_enteredPlayers);
            int denied = CountActiveVotes(_deniedPlayers);
            var building = _selectedBuilding;
            int initiator = _initiatorSlot;
            Plugin.Log.LogInfo("[RoomVote] BUILDING ENTRY DENIED (" + entered + " entered, " + denied + " denied): " + reason + ".");

            SetTriggered(building, false);
            TransitionVotePlayerState.RestoreAndSpread(player => MovePlayerInside(building, player, _roomAnchor));
            if (applyInitiatorCooldown)
                TransitionVotePlayerState.BlockDeniedInitiator(initiator);
            ClearVoteState(false);
        }

        /// <summary>
        /// Returns to the idle state. _roomAnchor and _remaining are left as they are; BeginVote
        /// overwrites both.
        /// </summary>
        private void ClearVoteState(bool restoreHiddenPlayers = false)
        {
            if (restoreHiddenPlayers)
                TransitionVotePlayerState.RestoreAll();
            _active = false;
            _selectedBuilding = null;
            _initiatorCollider = null;
            _initiatorSlot = -1;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            _denyHeldPlayers.Clear();
            DestroyVoteUI();
        }

        /// <summary>
        /// Waits up to 0.6 seconds for a transition to start, then up to 12 seconds for it to
        /// finish, then unhides everyone. If no transition starts, players reappear after about 0.6
        /// seconds.
        /// </summary>
        private IEnumerator RestoreHiddenPlayersAfterTransition()
        {
            float transitionStartDeadline = Time.unscaledTime + 0.6f;
            while (!MMTransition.IsPlaying && Time.unscaledTime < transitionStartDeadline)
                yield return null;
            float transitionEndDeadline = Time.unscaledTime + 12f;
            while (MMTransition.IsPlaying && Time.unscaledTime < transitionEndDeadline)
                yield return null;
            TransitionVotePlayerState.RestoreAll();
        }

        /// <summary>
        /// Prefers the initiator's collider while it still resolves to a player. Otherwise it takes
        /// the first active player that has a Collider2D, and null makes CommitVote abort the
        /// replay.
        /// </summary>
        private Collider2D FindReplayCollider()
        {
            if (_initiatorCollider != null && ResolvePlayer(_initiatorCollider) != null)
                return _initiatorCollider;

            foreach (PlayerFarming player in GetActivePlayers())
            {
                var collider = player.GetComponent<Collider2D>();
                if (collider != null)
                    return collider;
            }
            return null;
        }

        /// <summary>
        /// Counts only set members who are active now, so a player who left after voting no longer
        /// counts.
        /// </summary>
        private static int CountActiveVotes(HashSet<int> votes)
        {
            int count = 0;
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (votes.Contains(player.playerID))
                    count++;
            }
            return count;
        }

        private static int CountActivePlayers()
        {
            return GetActivePlayers().Count;
        }

        /// <summary>
        /// Keeps players with a slot in 0..MAX_PLAYERS-1 whose GameObject is active in the
        /// hierarchy. Only the first entry per slot is kept, so duplicates in PlayerFarming.players
        /// count once. Returns an empty list when the players list is null.
        /// </summary>
        private static List<PlayerFarming> GetActivePlayers()
        {
            var active = new List<PlayerFarming>();
            var seenSlots = new HashSet<int>();
            if (PlayerFarming.players == null)
                return active;

            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.playerID < 0 || player.playerID >= Plugin.MAX_PLAYERS)
                    continue;
                if (player.gameObject == null || !player.gameObject.activeInHierarchy || !seenSlots.Add(player.playerID))
                    continue;
                active.Add(player);
            }
            return active;
        }

        /// <summary>
        /// Looks for PlayerFarming on the collider's own object first, then on its parents, for
        /// colliders on child objects.
        /// </summary>
        private static PlayerFarming ResolvePlayer(Collider2D collision)
        {
            if (collision == null)
                return null;
            var player = collision.gameObject.GetComponent<PlayerFarming>();
            if (player == null)
                player = collision.gameObject.GetComponentInParent<PlayerFarming>();
            return player;
        }

        /// <summary>
        /// Places a player beside the group near the building rather than letting them go through.
        /// All errors are swallowed, so a failure leaves the player where they were.
        /// </summary>
        private void MovePlayerInside(EnterBuilding building, PlayerFarming player, Vector3 roomAnchor)
        {
            if (building == null || player == null)
                return;

            try
            {
                // Remote building approvals must converge on the visible main group. Without
                // this, a player joining later can appear at the stale initiator anchor while
                // everybody else has already arrived.
                Vector3 groupAnchor = GetVisibleGroupAnchor(player, roomAnchor);
                // A player more than 0.1 units from the anchor is set on a ring of radius 1.25
                // around it at slot times 45 degrees. For example, slot 2 gives angle pi/2 and
                // offset (0, 1.25), so players do not stack on one point.
                if ((groupAnchor - player.transform.position).sqrMagnitude > 0.01f)
                {
                    float angle = Mathf.Clamp(player.playerID, 0, 7) * Mathf.PI * 2.0f / 8.0f;
                    player.transform.position = groupAnchor + new Vector3(
                        Mathf.Cos(angle),
                        Mathf.Sin(angle),
                        0.0f) * 1.25f;
                }

                // Aim members directly at the approved building instead of inheriting the
                // leader's facing/off-angle approach vector.
                Vector3 inward = groupAnchor - building.transform.position;
                // Falls back to the player's own offset, then to straight down, when the anchor
                // lies within 0.2 units of the building, because a near-zero vector cannot be
                // normalized into a usable direction.
                if (inward.sqrMagnitude < 0.04f)
                    inward = player.transform.position - building.transform.position;
                if (inward.sqrMagnitude < 0.04f)
                    inward = Vector3.down;
                inward.z = 0.0f;
                Vector3 forward = inward.normalized;

                // Pull every active member toward the visible entrance and spread them left/right
                // instead of replaying the initiator's single body position eight times.
                Vector3 right = new Vector3(-forward.y, forward.x, 0.0f);
                // Lateral offset centred on slot 3.5: slot 0 gives -0.98 and slot 7 gives +0.98
                // along the right vector.
                float lateralSlot = (Mathf.Clamp(player.playerID, 0, 7) - 3.5f) * 0.28f;
                if ((player.transform.position - groupAnchor).sqrMagnitude > 16.0f)
                {
                    player.transform.position = building.transform.position +
                        forward * 2.25f + right * lateralSlot;
                }

                // State changes are unlocked and a dodge or attack is reset to Idle, so a moved
                // player is not left mid-action.
                if (player.state != null)
                {
                    player.state.LockStateChanges = false;
                    StateMachine.State current = player.state.CURRENT_STATE;
                    if (current == StateMachine.State.Dodging ||
                        current == StateMachine.State.PerformingAttack)
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Averages the positions of active, non-hidden players other than the one being moved. For
        /// example, (0,0) and (4,2) give (2,1). Falls back to the given anchor when nobody else is
        /// visible.
        /// </summary>
        private static Vector3 GetVisibleGroupAnchor(PlayerFarming excluded, Vector3 fallback)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (player == excluded || TransitionVotePlayerState.IsHidden(player))
                    continue;
                sum += player.transform.position;
                count++;
            }
            return count > 0 ? sum / count : fallback;
        }

        /// <summary>
        /// Reads EnterBuilding's private _triggered flag. It reports false for a null building, a
        /// missing field or any read error.
        /// </summary>
        private static bool GetTriggered(EnterBuilding building)
        {
            try
            {
                return building != null && TriggeredField != null && Convert.ToBoolean(TriggeredField.GetValue(building));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the private flag, silently doing nothing if the building or field is missing or
        /// the write throws.
        /// </summary>
        private static void SetTriggered(EnterBuilding building, bool value)
        {
            try
            {
                if (building != null && TriggeredField != null)
                    TriggeredField.SetValue(building, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any earlier overlay is destroyed first, so at most one canvas exists. The overlay sits
        /// on top of other overlays through its high sorting order and scales from a 1920x1080
        /// reference, weighting width and height equally.
        /// </summary>
        private void CreateVoteUI()
        {
            DestroyVoteUI();

            var canvasObj = new GameObject(
                "COTLMP Building Vote Canvas",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            canvasObj.transform.SetParent(transform, false);
            _canvas = canvasObj.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 32700;
            var scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920.0f, 1080.0f);
            scaler.matchWidthOrHeight = 0.5f;

            // Panel sprite, with a flat-fill fallback when the sprite is unavailable.
            var panel = new GameObject("Building Vote Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(canvasObj.transform, false);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            // Anchored to the bottom-right corner, inset 14 units. Child elements below anchor to
            // the panel's top-left, so their negative y values run downward.
            panelRect.anchorMin = new Vector2(1.0f, 0.0f);
            panelRect.anchorMax = new Vector2(1.0f, 0.0f);
            panelRect.pivot = new Vector2(1.0f, 0.0f);
            panelRect.anchoredPosition = new Vector2(-14.0f, 14.0f);
            panelRect.sizeDelta = new Vector2(350.0f, 101.0f);
            Image panelImage = panel.GetComponent<Image>();
            panelImage.sprite = TransitionVoteSkin.GetPanelSprite();
            panelImage.preserveAspect = true;
            // With a sprite the panel is tinted translucent white to keep its art. Without one it
            // becomes a dark translucent block.
            panelImage.color = panelImage.sprite != null
                ? new Color(1f, 1f, 1f, 0.88f)
                : new Color(0.018f, 0.015f, 0.013f, 0.76f);
            panelImage.raycastTarget = false;

            _titleText = CreateText(panel.transform, "Vote Title",
                new Vector2(67.0f, -12.0f), new Vector2(194.0f, 29.0f), 20.0f,
                TextAlignmentOptions.Left, new Color(0.96f, 0.9f, 0.74f, 1.0f));
            _timerText = CreateText(panel.transform, "Vote Timer",
                new Vector2(278.0f, -12.0f), new Vector2(52.0f, 29.0f), 21.0f,
                TextAlignmentOptions.Right, new Color(1.0f, 0.8f, 0.24f, 1.0f));
            _statusText = CreateText(panel.transform, "Vote Status",
                new Vector2(67.0f, -43.0f), new Vector2(260.0f, 20.0f), 14.0f,
                TextAlignmentOptions.Left, new Color(0.88f, 0.86f, 0.78f, 1.0f));

            var track = new GameObject("Vote Timer Track", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(panel.transform, false);
            RectTransform trackRect = track.GetComponent<RectTransform>();
            trackRect.anchorMin = new Vector2(0.0f, 1.0f);
            trackRect.anchorMax = new Vector2(0.0f, 1.0f);
            trackRect.pivot = new Vector2(0.0f, 1.0f);
            trackRect.anchoredPosition = new Vector2(67.0f, -78.0f);
            trackRect.sizeDelta = new Vector2(104.0f, 3.0f);
            track.GetComponent<Image>().color = new Color(0.21f, 0.17f, 0.14f, 0.72f);
            var fill = new GameObject("Vote Timer Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            _progressFill = fill.GetComponent<RectTransform>();
            _progressFill.anchorMin = new Vector2(0.0f, 0.0f);
            _progressFill.anchorMax = new Vector2(0.0f, 1.0f);
            _progressFill.pivot = new Vector2(0.0f, 0.5f);
            _progressFill.anchoredPosition = Vector2.zero;
            // The fill starts at the track's full 104-unit width; RefreshVoteUI shrinks it as time
            // runs out.
            _progressFill.sizeDelta = new Vector2(104.0f, 0.0f);
            fill.GetComponent<Image>().color = new Color(0.82f, 0.035f, 0.025f, 1.0f);

            var deny = new GameObject("Deny Entry Button", typeof(RectTransform), typeof(Image), typeof(Button));
            deny.transform.SetParent(panel.transform, false);
            RectTransform denyRect = deny.GetComponent<RectTransform>();
            denyRect.anchorMin = new Vector2(0.0f, 1.0f);
            denyRect.anchorMax = new Vector2(0.0f, 1.0f);
            denyRect.pivot = new Vector2(0.0f, 1.0f);
            denyRect.anchoredPosition = new Vector2(242.0f, -65.0f);
            denyRect.sizeDelta = new Vector2(88.0f, 25.0f);
            var image = deny.GetComponent<Image>();
            image.color = new Color(0.58f, 0.035f, 0.025f, 0.94f);
            _denyButton = deny.GetComponent<Button>();
            _denyButton.targetGraphic = image;
            var buttonNavigation = _denyButton.navigation;
            // Navigation is turned off so controller input does not move selection onto the
            // button.
            buttonNavigation.mode = Navigation.Mode.None;
            _denyButton.navigation = buttonNavigation;
            // A fresh event replaces any existing listeners, so the button runs only the handler
            // below.
            _denyButton.onClick = new Button.ButtonClickedEvent();
            _denyButton.onClick.AddListener(() =>
            {
                // A mouse click is treated as a DENY toggle by the slot 0 player. If that slot is
                // not active, the click does nothing.
                PlayerFarming player = FindPlayerBySlot(0);
                if (player != null)
                    ToggleDeny(player);
            });

            TextMeshProUGUI label = CreateText(deny.transform, "Deny Entry Label", Vector2.zero, new Vector2(88.0f, 25.0f), 13.0f,
                TextAlignmentOptions.Center, new Color(1.0f, 0.93f, 0.8f, 1.0f));
            label.text = "RT  DENY";
        }

        /// <summary>
        /// Skipped when no vote is running or the overlay is gone. The timer shows whole seconds
        /// rounded up and never below zero, so 3.2 seconds shows "4". The status reads like "READY
        /// 2/4        NO  1".
        /// </summary>
        private void RefreshVoteUI()
        {
            if (!_active || _titleText == null || _statusText == null || _timerText == null)
                return;
            int active = CountActivePlayers();
            int entered = CountActiveVotes(_enteredPlayers);
            int denied = CountActiveVotes(_deniedPlayers);
            _titleText.text = GetBuildingLabel(_selectedBuilding);
            _timerText.text = Mathf.CeilToInt(Mathf.Max(0.0f, _remaining)).ToString();
            _statusText.text = "READY  " + entered + "/" + active + "        NO  " + denied;
            if (_progressFill != null)
                _progressFill.sizeDelta = new Vector2(104.0f * Mathf.Clamp01(_remaining / BaseCountdownSeconds), 0.0f);
        }

        /// <summary>
        /// Builds one outlined label anchored to its parent's top-left. It ignores raycasts so it
        /// never takes clicks from the deny button.
        /// </summary>
        private static TextMeshProUGUI CreateText(
            Transform parent,
            string name,
            Vector2 anchoredPosition,
            Vector2 size,
            float fontSize,
            TextAlignmentOptions alignment,
            Color color)
        {
            var textObj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObj.transform.SetParent(parent, false);
            RectTransform rect = textObj.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.0f, 1.0f);
            rect.anchorMax = new Vector2(0.0f, 1.0f);
            rect.pivot = new Vector2(0.0f, 1.0f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
            TextMeshProUGUI text = textObj.GetComponent<TextMeshProUGUI>();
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
        /// Unity's Destroy takes effect at the end of the frame. The references are nulled now so
        /// RefreshVoteUI stops writing to the old objects at once.
        /// </summary>
        private void DestroyVoteUI()
        {
            if (_canvas != null && _canvas.gameObject != null)
                Destroy(_canvas.gameObject);
            _canvas = null;
            _titleText = null;
            _statusText = null;
            _timerText = null;
            _progressFill = null;
            _denyButton = null;
        }

        /// <summary>
        /// Returns the active player with that exact slot, or null.
        /// </summary>
        private static PlayerFarming FindPlayerBySlot(int slot)
        {
            foreach (PlayerFarming player in GetActivePlayers())
            {
                if (player.playerID == slot)
                    return player;
            }
            return null;
        }

        /// <summary>
        /// Uses the Destination value's text when it is non-empty and does not start with a digit;
        /// a destination printing as "Shop" gives "SHOP ENTRY". Otherwise a location name
        /// containing "Church" gives "CULT ENTRY", and any other case or error gives "TEMPLE
        /// ENTRY".
        /// </summary>
        private static string GetBuildingLabel(EnterBuilding building)
        {
            try
            {
                object destination = DestinationField?.GetValue(building);
                string text = destination != null ? destination.ToString() : string.Empty;
                if (!string.IsNullOrEmpty(text) && !char.IsDigit(text[0]))
                    return text.ToUpperInvariant() + " ENTRY";
            }
            catch
            {
            }
            try
            {
                string location = PlayerFarming.Location.ToString();
                if (location.IndexOf("Church", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "CULT ENTRY";
            }
            catch
            {
            }
            return "TEMPLE ENTRY";
        }

        /// <summary>
        /// Walks InnerException to the deepest exception and formats its type name and message. It
        /// returns "unknown error" only when given null.
        /// </summary>
        private static string GetInnermostMessage(Exception exception)
        {
            Exception current = exception;
            while (current != null && current.InnerException != null)
                current = current.InnerException;
            return current == null ? "unknown error" : current.GetType().Name + ": " + current.Message;
        }
    }
}
