/*
 * Keeps an NPC conversation in a multiplayer hub from freezing the whole group. One player owns
 * the conversation, while the others are put back into the states they had before it started. Time
 * and the simulation are unpaused, and the camera and letterbox are reset. Prepare snapshots every
 * player's state and picks the owner, Activate applies the unpause and the restores, and Tick is
 * polled to keep navigator input with the owner and repeat the restores. EndSession, guarded by a
 * generation number, tears the session down and arms a short recovery window; CoopEmergencyEscape
 * adds an F10 reset that force-closes transitions, menus and any playing conversation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lamb.UI;
using MMBiomeGeneration;
using MMTools;
using src.UINavigator;
using UnityEngine;
using UnityEngine.EventSystems;

namespace COTLMultiplayerExpansion
{
    // Temporary non-blocking conversation ownership.
    internal static class CoopConversationSession
    {
        /// <summary>
        /// Player whose input drives the navigator during a session. KeepInputWithOwner replaces it
        /// with PlayerFarming.Instance when its object is gone or inactive, and EndSession and
        /// EmergencyRecoverAll set it back to null.
        /// </summary>
        private static PlayerFarming _owner;
        private static bool _active;
        /// <summary>
        /// Copied from Prepare's setPlayerInactive argument. Activate calls SetInactive on the
        /// owner only when this is true.
        /// </summary>
        private static bool _lockOwner;
        /// <summary>
        /// Unscaled-time deadline up to which Tick keeps pulling non-owners out of InActive.
        /// Prepare sets it one second after the session starts.
        /// </summary>
        private static float _restoreOthersUntil;
        /// <summary>
        /// Incremented by each Prepare. EndSession acts only when given the current value, so a
        /// close captured for an earlier session cannot end a newer one.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// Player states keyed by playerID, taken in Prepare and read by RestoreNonOwnerPlayers to
        /// put non-owners back where they were.
        /// </summary>
        private static readonly Dictionary<int, StateMachine.State> StateSnapshot = new Dictionary<int, StateMachine.State>();
        /// <summary>
        /// The -100 starting values put these deadlines far in the past, so the "now &lt;=
        /// deadline" checks in Tick stay false until something arms them.
        /// </summary>
        private static float _postCloseRecoveryUntil = -100f;
        private static float _townEventRecoveryUntil = -100f;
        private static float _nextPresentationRecoveryAt = -100f;
        private static float _activeSince = -100f;

        public static bool Active => _active;
        public static PlayerFarming Owner => _owner;
        // In the temple any player may advance the conversation.
        public static bool AllowAnyPlayerAdvance => _active && IsChurchLocation();

        /// <summary>
        /// Returns true only after pinning navigator input to a live owner. It returns false and
        /// changes nothing when no session is active, the navigator is null, or the location is the
        /// church, where any player may advance.
        /// </summary>
        public static bool KeepInputWithOwner(UINavigatorNew navigator)
        {
            if (!_active || navigator == null)
                return false;
            if (AllowAnyPlayerAdvance)
                return false;
            if (_owner == null || _owner.gameObject == null || !_owner.gameObject.activeInHierarchy)
                _owner = PlayerFarming.Instance;
            if (_owner != null && navigator.AllowInputOnlyFromPlayer != _owner)
                navigator.AllowInputOnlyFromPlayer = _owner;
            return _owner != null;
        }

        /// <summary>
        /// Does nothing with fewer than two players or inside a dungeon, so those conversations
        /// keep the default blocking behavior. If no owner can be resolved it returns after bumping
        /// the generation but without activating, and Activate then does nothing.
        /// </summary>
        public static void Prepare(bool setPlayerInactive)
        {
            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 1 || GameManager.IsDungeon(PlayerFarming.Location))
                return;

            // An already active session is closed first, so two sessions never overlap and the old
            // one gets its full recovery.
            if (_active)
                EndSession(_generation);

            _generation++;
            // Prefers the player who most recently drove a menu overlay within the last 2.5
            // seconds, falling back to PlayerFarming.Instance.
            _owner = CoopMenuOverlaySession.ResolveRecentOwner(2.5f);
            if (_owner == null)
                _owner = PlayerFarming.Instance;
            if (_owner == null)
                return;

            StateSnapshot.Clear();
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player != null && player.state != null)
                    StateSnapshot[player.playerID] = player.state.CURRENT_STATE;
            }
            _lockOwner = setPlayerInactive;
            _active = true;
            _restoreOthersUntil = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Must follow a successful Prepare; otherwise it returns at once. Non-owners are restored
        /// before the owner is made inactive, so the owner is never caught by the non-owner
        /// restore.
        /// </summary>
        public static void Activate()
        {
            if (!_active || _owner == null)
                return;
            SimulationManager.UnPause();
            Time.timeScale = 1f;
            _activeSince = Time.unscaledTime;
            RestoreNonOwnerPlayers();
            if (_lockOwner && _owner.state != null)
                _owner.SetInactive();
            RestoreWorldPresentation();
            Plugin.Log.LogInfo($"[QoL] Opened non-blocking NPC conversation for player {_owner.playerID + 1}");
        }

        /// <summary>
        /// Polled repeatedly. During a session it holds input with the owner and repeats the
        /// restores; after a session it keeps resetting every player to Idle while a recovery
        /// window is open.
        /// </summary>
        public static void Tick()
        {
            if (_active)
            {
                // Watchdog for the temple. For example, a church conversation activated at 100 s
                // that is still playing at 120 s is force-closed, and every session and player
                // state is reset.
                if (IsChurchLocation() && Time.unscaledTime - _activeSince >= 20f && MMConversation.isPlaying)
                {
                    Plugin.Log.LogWarning("[QoL] Church conversation exceeded 20 seconds; closing it to prevent a permanent temple lock.");
                    CoopEmergencyEscape.TryForceCloseConversation("church conversation watchdog");
                    EmergencyRecoverAll();
                    return;
                }
                KeepInputWithOwner(UINavigatorNew.Instance);
                if (Time.unscaledTime <= _restoreOthersUntil)
                    RestoreNonOwnerPlayers();
                TryRestoreWorldPresentation();
            }
            else if (Time.unscaledTime <= _postCloseRecoveryUntil || Time.unscaledTime <= _townEventRecoveryUntil)
            {
                RecoverAllPlayersAfterConversation();
                TryRestoreWorldPresentation();
            }
        }

        /// <summary>
        /// Can only extend the town-event window, never shorten it, and the duration is at least
        /// 0.5 s. For example, at 50 s with the window already open until 52 s, a duration of 0.2
        /// gives max(52, 50.5) = 52.
        /// </summary>
        public static void BeginTownEventRecovery(float duration, string reason)
        {
            if (GameManager.IsDungeon(PlayerFarming.Location) || PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
                return;

            _townEventRecoveryUntil = Mathf.Max(_townEventRecoveryUntil, Time.unscaledTime + Mathf.Max(0.5f, duration));
            RecoverAllPlayersAfterConversation();
            RestoreWorldPresentation();
            Plugin.Log.LogInfo("[QoL] Armed town event movement/camera recovery: " + reason);
        }

        public static int CaptureGeneration() { return _generation; }

        public static void EndSession(int expectedGeneration)
        {
            // A stale generation or an already closed session is ignored, so a repeated close is
            // harmless.
            if (!_active || expectedGeneration != _generation)
                return;

            _active = false;
            _postCloseRecoveryUntil = Time.unscaledTime + 1.25f;
            RecoverAllPlayersAfterConversation();
            RestoreWorldPresentation();
            Plugin.Log.LogInfo("[QoL] Closed non-blocking NPC conversation");
            // Session state is cleared only after the recovery calls have run.
            _owner = null;
            _lockOwner = false;
            _activeSince = -100f;
            StateSnapshot.Clear();
        }

        /// <summary>
        /// Passes the current generation, so it ends whatever session is active.
        /// </summary>
        public static void ForceEndSession() => EndSession(_generation);

        /// <summary>
        /// Unlike EndSession it checks neither the generation, whether a session is active, nor the
        /// player count. In a dungeon it still clears the session and arms the 2 s window, but it
        /// skips the player and camera reset.
        /// </summary>
        public static void EmergencyRecoverAll()
        {
            _active = false;
            _owner = null;
            _lockOwner = false;
            _activeSince = -100f;
            StateSnapshot.Clear();
            _postCloseRecoveryUntil = Time.unscaledTime + 2f;
            if (!GameManager.IsDungeon(PlayerFarming.Location))
            {
                RecoverAllPlayersAfterConversation();
                RestoreWorldPresentation();
            }
        }

        /// <summary>
        /// Touches only visible non-owner players that are currently InActive. Each goes back to
        /// its snapshot state, or to Idle when the snapshot is missing or was itself InActive.
        /// LockStateChanges is cleared before every assignment.
        /// </summary>
        private static void RestoreNonOwnerPlayers()
        {
            if (PlayerFarming.players == null)
                return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player == _owner || TransitionVotePlayerState.IsHidden(player) || player.state == null || player.state.CURRENT_STATE != StateMachine.State.InActive)
                    continue;
                if (StateSnapshot.TryGetValue(player.playerID, out StateMachine.State original) && original != StateMachine.State.InActive)
                {
                    player.state.LockStateChanges = false;
                    player.state.CURRENT_STATE = original;
                }
                else
                {
                    player.state.LockStateChanges = false;
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
            }
        }

        /// <summary>
        /// Sets every active, visible player to Idle, the owner included, whatever their state. It
        /// then gives navigator input back to PlayerFarming.Instance.
        /// </summary>
        private static void RecoverAllPlayersAfterConversation()
        {
            if (PlayerFarming.players == null || GameManager.IsDungeon(PlayerFarming.Location))
                return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy || TransitionVotePlayerState.IsHidden(player) || player.state == null)
                    continue;
                player.state.LockStateChanges = false;
                player.state.CURRENT_STATE = StateMachine.State.Idle;
            }
            UINavigatorNew navigator = UINavigatorNew.Instance;
            if (navigator != null)
                navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
        }

        /// <summary>
        /// Everything runs in one try block, so an exception skips the steps after it, including
        /// LetterBox.Hide, and is logged as a partial recovery.
        /// </summary>
        private static void RestoreWorldPresentation()
        {
            try
            {
                SimulationManager.UnPause();
                Time.timeScale = 1f;
                GameManager gameManager = GameManager.GetInstance();
                if (gameManager != null)
                {
                    CameraFollowTarget cameraTarget = gameManager.CamFollowTarget;
                    if (cameraTarget != null)
                    {
                        cameraTarget.DisablePlayerLook = false;
                        cameraTarget.IN_CONVERSATION = false;
                        cameraTarget.SnappyMovement = false;
                        cameraTarget.SetOffset(Vector3.zero);
                        cameraTarget.CurrentOffset = Vector3.zero;
                        // These are floors that keep wider zooms: a targetDistance of 8 becomes
                        // 12, while 15 stays 15.
                        cameraTarget.targetDistance = Mathf.Max(cameraTarget.targetDistance, 12f);
                        cameraTarget.distance = Mathf.Max(cameraTarget.distance, 11f);
                        if (cameraTarget.TargetCamera != null)
                            cameraTarget.ResetTargetCamera(0f);
                    }
                    gameManager.CameraSetConversationMode(false);
                    gameManager.CameraSetOffset(Vector3.zero);
                    if (PlayerFarming.players != null)
                    {
                        // Drop camera targets that do not belong to any player.
                        if (cameraTarget != null && cameraTarget.targets != null)
                        {
                            // Walks backwards so that RemoveAt does not shift entries that have
                            // not been checked yet.
                            for (int i = cameraTarget.targets.Count - 1; i >= 0; i--)
                            {
                                CameraFollowTarget.Target target = cameraTarget.targets[i];
                                bool playerTarget = false;
                                foreach (PlayerFarming candidate in PlayerFarming.players)
                                {
                                    if (candidate != null && target != null && target.gameObject == candidate.CameraBone)
                                    {
                                        playerTarget = true;
                                        break;
                                    }
                                }
                                if (!playerTarget)
                                    cameraTarget.targets.RemoveAt(i);
                            }
                        }

                        foreach (PlayerFarming player in PlayerFarming.players)
                        {
                            // Re-adds each visible player's camera bone that is missing, giving
                            // the Lamb a weight of 1 and the other players 0.1.
                            if (player != null && !TransitionVotePlayerState.IsHidden(player) && player.CameraBone != null && !gameManager.CameraContains(player.CameraBone))
                                gameManager.AddToCamera(player.CameraBone, player.isLamb ? 1f : 0.1f);
                        }
                    }
                }
                LetterBox.Hide(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[QoL] Conversation presentation recovery was partial: " + e.Message);
            }
        }

        public static void RecoverHubPresentation()
        {
            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 1 || GameManager.IsDungeon(PlayerFarming.Location))
                return;
            RestoreWorldPresentation();
        }

        /// <summary>
        /// Throttled to at most one run every 0.2 s of unscaled time, because Tick calls it every
        /// poll.
        /// </summary>
        private static void TryRestoreWorldPresentation()
        {
            if (Time.unscaledTime < _nextPresentationRecoveryAt)
                return;
            _nextPresentationRecoveryAt = Time.unscaledTime + 0.2f;
            RestoreWorldPresentation();
        }

        private static bool IsChurchLocation()
        {
            // Compares the location's name as text, ignoring case. Any exception counts as not the
            // church.
            try { return string.Equals(PlayerFarming.Location.ToString(), "Church", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }

    internal static class CoopEmergencyEscape
    {
        private static float _nextAllowedAt;

        /// <summary>
        /// Runs on an F10 press, at most once every 0.75 s. The closed counter adds overlays,
        /// hidden menus and a forced conversation close only so the summary can be logged.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < _nextAllowedAt || !Input.GetKeyDown(KeyCode.F10))
                return;
            _nextAllowedAt = Time.unscaledTime + 0.75f;

            try
            {
                if (MMTransition.IsPlaying)
                    MMTransition.ForceStopMMTransition();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Emergency] Transition stop was partial: " + e.Message); }

            // Overlays and transition votes are cancelled, and hidden vote players are restored,
            // before the generic menu sweep below.
            int closed = CoopMenuOverlaySession.EmergencyCloseAll();
            DoorTransitionVote.EmergencyCancel();
            BuildingTransitionVote.EmergencyCancel();
            TransitionVotePlayerState.RestoreAll();
            // Every active UIMenuBase is hidden. A failure on one menu is logged and the sweep
            // moves on to the rest.
            foreach (UIMenuBase menu in UnityEngine.Object.FindObjectsOfType<UIMenuBase>())
            {
                if (menu == null || menu.gameObject == null || !menu.gameObject.activeInHierarchy)
                    continue;
                try
                {
                    menu.Hide(true);
                    closed++;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Emergency] Could not hide {menu.GetType().Name}: {e.Message}"); }
            }

            if (TryForceCloseConversation("F10 emergency"))
                closed++;
            SimulationManager.UnPause();
            Time.timeScale = 1f;
            UIManager manager = UIManager.Instance;
            if (manager != null)
            {
                manager.ForceBlockPause = false;
                manager.ForceBlockMenus = false;
                manager.ForceDisableSaving = false;
            }
            // Conversation recovery runs before RestorePlayers, so RestorePlayers gets the final
            // say on movement and the InActive state, including in dungeons, where
            // EmergencyRecoverAll skips players.
            CoopConversationSession.EmergencyRecoverAll();
            RestorePlayers();
            Patches.EmergencyStabilizeGroup("F10 emergency", regroup: true);
            UINavigatorNew navigator = UINavigatorNew.Instance;
            if (navigator != null)
                navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
            try
            {
                LetterBox.Hide(true);
                if (HUD_Manager.Instance != null)
                    HUD_Manager.Instance.Show(0, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Emergency] Presentation recovery was partial: " + e.Message); }
            Plugin.Log.LogWarning($"[Emergency] F10 closed {closed} active menu(s) and restored keyboard/controller ownership");
        }

        /// <summary>
        /// Returns true whenever a conversation was playing, even if the close steps threw. It
        /// returns false when nothing is playing or isPlaying cannot be read. The non-public
        /// members are looked up by name through Harmony's AccessTools; a lookup that returns null
        /// is skipped, and static or instance targets are chosen per method.
        /// </summary>
        internal static bool TryForceCloseConversation(string reason)
        {
            bool playing;
            try { playing = MMConversation.isPlaying; }
            catch { return false; }
            if (!playing)
                return false;

            try
            {
                object instance = AccessTools.Field(typeof(MMConversation), "mmConversation")?.GetValue(null);
                MethodInfo close = AccessTools.Method(typeof(MMConversation), "DoClose", new Type[] { typeof(bool), typeof(Action), typeof(bool) });
                close?.Invoke(close.IsStatic ? null : instance, new object[] { true, null, MMConversation.isBark });
                MethodInfo finish = AccessTools.Method(typeof(MMConversation), "FinishCloseFadeTweenByForce", Type.EmptyTypes);
                finish?.Invoke(finish.IsStatic ? null : instance, null);
                // ClearConversation is used only when the close and the forced fade still leave a
                // conversation playing.
                if (MMConversation.isPlaying)
                {
                    MethodInfo clear = AccessTools.Method(typeof(MMConversation), "ClearConversation", Type.EmptyTypes);
                    clear?.Invoke(clear.IsStatic ? null : instance, null);
                }
                Plugin.Log.LogWarning($"[Emergency] Forcibly closed a stuck conversation ({reason})");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Emergency] Stuck conversation close was partial ({reason}): {e.Message}"); }
            return true;
        }

        /// <summary>
        /// Stops pathing and zeroes rigidbody motion for each active player. Exceptions in that
        /// step are swallowed so that the state reset still runs.
        /// </summary>
        private static void RestorePlayers()
        {
            if (PlayerFarming.players == null)
                return;
            bool dungeon = GameManager.IsDungeon(PlayerFarming.Location);
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy || player.state == null)
                    continue;
                player.state.LockStateChanges = false;
                try
                {
                    player.AbortGoTo(false);
                    player.GoToAndStopping = false;
                    Rigidbody2D body = player.GetComponent<Rigidbody2D>();
                    if (body != null)
                    {
                        body.velocity = Vector2.zero;
                        body.angularVelocity = 0f;
                    }
                }
                catch { }
                // InActive always becomes Idle. DebugConfig becomes Idle only outside dungeons,
                // and every other state is left unchanged.
                if (player.state.CURRENT_STATE == StateMachine.State.InActive || (!dungeon && player.state.CURRENT_STATE == StateMachine.State.DebugConfig))
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
            }
        }
    }

    /// <summary>
    /// Holds only data: whether an adjustment was applied, for what player count, and with what
    /// multiplier, which defaults to 1.
    /// </summary>
    internal sealed class CoopEnemyBalanceMarker : MonoBehaviour
    {
        public bool Applied;
        public int PlayerCount;
        public float Multiplier = 1f;
    }
}
