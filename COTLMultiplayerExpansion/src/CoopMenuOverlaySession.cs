/*
 * Lets one co-op player open a menu or timing minigame while the other players keep moving and
 * playing. Attach adds this component to the menu's object, records the owner's state, and pins
 * the owner in place. Its Start coroutine then unpauses the world, limits UI navigation to the
 * owner, and after a short delay shrinks, fades and moves the menu into that player's screen slot.
 * Each LateUpdate keeps the owner held, gives navigation to whichever session was last touched,
 * and frees other players left InActive. Hiding, disabling or destroying the menu runs EndSession,
 * which restores the owner and returns input control. Static lists and snapshots are shared across
 * all sessions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using I2.Loc;
using Lamb.UI;
using MMTools;
using Rewired;
using src.UINavigator;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// One instance lives on each menu object. The static fields track every open session across
    /// players. The instance fields hold one menu's owner, layout settings and lifecycle flags, and
    /// Attach resets them all again when the menu is reused.
    /// </summary>
    internal sealed class CoopMenuOverlaySession : MonoBehaviour
    {
        /// <summary>
        /// Last owner recorded by CapturePlayerStates or EndSession. ResolveRecentOwner returns it
        /// only while it is still active and recent enough.
        /// </summary>
        private static PlayerFarming _capturedOwner;
        /// <summary>
        /// Starts far in the past, so no captured owner counts as recent until one is actually
        /// recorded.
        /// </summary>
        private static float _capturedOwnerAt = -100f;
        /// <summary>
        /// Player states keyed by playerID, taken before a menu opens. CaptureAndHoldOwner and
        /// RestoreNonOwnerPlayers fall back to these when a player has already been switched to
        /// InActive.
        /// </summary>
        private static readonly Dictionary<int, StateMachine.State> StateSnapshot = new Dictionary<int, StateMachine.State>();
        /// <summary>
        /// Live sessions in the order they were added. EndSession hands focus to the last entry,
        /// and PruneSessions drops dead ones.
        /// </summary>
        private static readonly List<CoopMenuOverlaySession> ActiveSessions = new List<CoopMenuOverlaySession>();
        /// <summary>
        /// The session whose owner is given UINavigatorNew input each frame. Pressing any button or
        /// cancel moves focus to the presser's session.
        /// </summary>
        private static CoopMenuOverlaySession _focusedSession;
        private PlayerFarming _owner;
        private RectTransform _visualRoot;
        private readonly List<RectTransform> _visualRoots = new List<RectTransform>();
        /// <summary>
        /// Clamped to 0.24..1 by Attach. At 0.99 or more, the menu is faded and tagged but not
        /// scaled or moved.
        /// </summary>
        private float _visualScale;
        /// <summary>
        /// Upper bound applied to the alpha of background-like images by MakeBackgroundTransparent.
        /// </summary>
        private float _backgroundAlpha;
        private bool _restoreConversationCamera;
        private string _sessionName;
        /// <summary>
        /// Set before the release work runs, so a release that throws partway is not retried every
        /// LateUpdate.
        /// </summary>
        private bool _worldReleased;
        /// <summary>
        /// Stays false until ApplyCompactVisual succeeds. LateUpdate skips all focus, camera and
        /// cancel handling until then.
        /// </summary>
        private bool _visualApplied;
        /// <summary>
        /// Makes EndSession run its work once per session, even though OnHide, OnDisable and
        /// OnDestroy can all call it.
        /// </summary>
        private bool _sessionEnded;
        private UIMenuBase _boundMenu;
        private GameObject _ownerTag;
        /// <summary>
        /// State the owner returns to when the session ends. It is never InActive, because
        /// CaptureAndHoldOwner maps that state to Idle.
        /// </summary>
        private StateMachine.State _ownerStateBeforeMenu;
        private bool _ownerStateCaptured;
        /// <summary>
        /// Position the owner is pinned to each frame while the menu is open.
        /// </summary>
        private Vector3 _ownerWorldPosition;
        /// <summary>
        /// Guards CancelTimingMinigame against running twice, since closing the minigame can itself
        /// disable the object and end the session.
        /// </summary>
        private bool _timingCloseRequested;

        public static bool HasActiveSessions
        {
            get
            {
                // Prunes first so that ended or destroyed sessions do not keep the count above
                // zero.
                PruneSessions();
                return ActiveSessions.Count > 0;
            }
        }

        public static bool BlocksFollowerWheelPresentation
        {
            get
            {
                // Scans without pruning, and uses the session-ended flag to skip closed sessions.
                for (int i = 0; i < ActiveSessions.Count; i++)
                {
                    CoopMenuOverlaySession session = ActiveSessions[i];
                    // Ordinal comparison against the exact session name passed to Attach.
                    if (session != null && !session._sessionEnded && string.Equals(session._sessionName, "follower wheel", StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
        }

        public static bool AllowsWorldInputWhileOpen
        {
            get
            {
                // Has the same result as HasActiveSessions: world input is allowed whenever any
                // live session exists.
                PruneSessions();
                return ActiveSessions.Count > 0;
            }
        }

        /// <summary>
        /// Meant to run before a menu opens, while players still have their real states. The
        /// timestamp lets ResolveOwner trust this owner for 2.5 seconds.
        /// </summary>
        public static void CapturePlayerStates(PlayerFarming owner)
        {
            _capturedOwner = owner;
            _capturedOwnerAt = Time.unscaledTime;

            // Cleared before filling, so players that no longer exist do not keep stale entries.
            StateSnapshot.Clear();
            if (PlayerFarming.players == null) return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player != null && player.state != null)
                    StateSnapshot[player.playerID] = player.state.CURRENT_STATE;
            }
        }

        /// <summary>
        /// Tries sources in order: the explicit owner, an owner captured within the last 2.5
        /// seconds, the player UINavigatorNew is limited to, then PlayerFarming.Instance. For
        /// example, with no explicit owner and a capture 1 second ago, the captured player wins
        /// over the navigator's player.
        /// </summary>
        public static PlayerFarming ResolveOwner(PlayerFarming explicitOwner = null)
        {
            if (explicitOwner != null) return explicitOwner;
            PlayerFarming recentOwner = ResolveRecentOwner(2.5f);
            if (recentOwner != null) return recentOwner;
            if (MonoSingleton<UINavigatorNew>.Instance != null && MonoSingleton<UINavigatorNew>.Instance.AllowInputOnlyFromPlayer != null)
                return MonoSingleton<UINavigatorNew>.Instance.AllowInputOnlyFromPlayer;
            return PlayerFarming.Instance;
        }

        /// <summary>
        /// Finds the player linked to the interaction through currentInteraction,
        /// previousInteraction or the interactor's CurrentInteraction. The first player that
        /// matches wins. Otherwise it falls back to ResolveOwner.
        /// </summary>
        public static PlayerFarming ResolveOwnerForInteraction(Interaction interaction)
        {
            if (interaction != null && PlayerFarming.players != null)
            {
                foreach (PlayerFarming player in PlayerFarming.players)
                {
                    if (player == null) continue;
                    if (player.currentInteraction == interaction || player.previousInteraction == interaction || (player.interactor != null && player.interactor.CurrentInteraction == interaction))
                        return player;
                }
            }
            return ResolveOwner();
        }

        /// <summary>
        /// Reads the interact press for the menu's session owner, so only that player's button
        /// confirms. A null or ended session falls back to ResolveOwner. Any exception from the
        /// input query is reported as not pressed.
        /// </summary>
        public static bool GetInteractButtonDownFor(Component menu)
        {
            PlayerFarming owner = null;
            if (menu != null)
            {
                CoopMenuOverlaySession session = menu.GetComponent<CoopMenuOverlaySession>();
                if (session != null && !session._sessionEnded)
                    owner = session._owner;
            }
            owner = ResolveOwner(owner);
            try { return InputManager.Gameplay.GetInteractButtonDown(owner); }
            catch { return false; }
        }

        /// <summary>
        /// Same result as the one-argument overload. The first parameter is never read.
        /// </summary>
        public static bool GetInteractButtonDownFor(object ignoredInputSource, Component menu)
        {
            return GetInteractButtonDownFor(menu);
        }

        /// <summary>
        /// Returns the live session's owner for the component, or ResolveOwner when the component
        /// has no live session.
        /// </summary>
        public static PlayerFarming ResolveOwnerForComponent(Component component)
        {
            if (component != null)
            {
                CoopMenuOverlaySession session = component.GetComponent<CoopMenuOverlaySession>();
                if (session != null && !session._sessionEnded && session._owner != null)
                    return session._owner;
            }
            return ResolveOwner();
        }

        public static bool IsOwnerOfActiveSession(PlayerFarming player)
        {
            if (player == null) return false;
            PruneSessions();
            foreach (CoopMenuOverlaySession session in ActiveSessions)
            {
                if (session != null && !session._sessionEnded && session._owner == player)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only while a session that has not ended is attached to the component's object.
        /// </summary>
        public static bool OwnsComponent(Component component)
        {
            if (component == null) return false;
            CoopMenuOverlaySession session = component.GetComponent<CoopMenuOverlaySession>();
            return session != null && !session._sessionEnded;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift elements that are still to be checked.
        /// Unity's overloaded null check also catches components that have been destroyed.
        /// </summary>
        private static void PruneSessions()
        {
            for (int i = ActiveSessions.Count - 1; i >= 0; i--)
            {
                CoopMenuOverlaySession session = ActiveSessions[i];
                if (session == null || session._sessionEnded || session.gameObject == null)
                    ActiveSessions.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns null when the captured owner is gone, inactive, or older than maxAge. A negative
        /// maxAge counts as 0. Example: captured at 10.0 s and queried at 12.0 s with 2.5 gives
        /// 2.0, which is not more than 2.5, so the owner is returned; at 13.0 s the age is 3.0 and
        /// the result is null.
        /// </summary>
        public static PlayerFarming ResolveRecentOwner(float maxAge)
        {
            if (_capturedOwner == null || _capturedOwner.gameObject == null || !_capturedOwner.gameObject.activeInHierarchy)
                return null;
            if (Time.unscaledTime - _capturedOwnerAt > Mathf.Max(0f, maxAge))
                return null;
            return _capturedOwner;
        }

        public static int EmergencyCloseAll()
        {
            // Iterates a copy, because EndSession removes sessions from ActiveSessions, and
            // changing a List while a foreach runs over it throws.
            List<CoopMenuOverlaySession> snapshot = new List<CoopMenuOverlaySession>(ActiveSessions);
            int closed = 0;
            foreach (CoopMenuOverlaySession session in snapshot)
            {
                if (session == null || session._sessionEnded)
                    continue;
                // Counts each live session it tries to close, whether or not the close below
                // succeeds.
                closed++;
                try
                {
                    // Three routes: hide a visible bound menu, which raises OnHide and so
                    // EndSession; cancel a timing minigame; or deactivate the object and end the
                    // session directly. If any route throws, the session is still ended.
                    if (session._boundMenu != null && session._boundMenu.gameObject.activeInHierarchy)
                        session._boundMenu.Hide(true);
                    else if (session.IsTimingMinigame())
                        session.CancelTimingMinigame(true);
                    else
                    {
                        if (session.gameObject != null)
                            session.gameObject.SetActive(false);
                        session.EndSession();
                    }
                }
                catch
                {
                    session.EndSession();
                }
            }
            return closed;
        }

        /// <summary>
        /// Closes every live session before a scene transition, then resets all shared state. This
        /// frees the navigator, unpauses, and forces a time scale of 1 even if individual closes
        /// fail.
        /// </summary>
        public static int CloseAllForTransition()
        {
            List<CoopMenuOverlaySession> snapshot = new List<CoopMenuOverlaySession>(ActiveSessions);
            int closed = 0;
            foreach (CoopMenuOverlaySession session in snapshot)
            {
                if (session == null || session._sessionEnded)
                    continue;
                closed++;
                try
                {
                    if (session._boundMenu != null && session._boundMenu.gameObject.activeInHierarchy)
                    {
                        session._boundMenu.Hide(true);
                    }
                    // Deactivating also runs OnDisable, which ends the session. The finally block
                    // below covers the case where neither hide nor deactivate got that far.
                    if (session != null && session.gameObject != null && session.gameObject.activeSelf)
                        session.gameObject.SetActive(false);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[QoL] Transition menu close was partial for " + session._sessionName + ": " + ex.Message);
                }
                finally
                {
                    if (session != null && !session._sessionEnded)
                        session.EndSession();
                }
            }
            // Cleared outright because the loop may leave entries that were already ended or null.
            ActiveSessions.Clear();
            _focusedSession = null;
            _capturedOwner = null;
            _capturedOwnerAt = -100f;
            StateSnapshot.Clear();
            UINavigatorNew navigator = MonoSingleton<UINavigatorNew>.Instance;
            if (navigator != null)
                navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
            SimulationManager.UnPause();
            Time.timeScale = 1f;
            return closed;
        }

        /// <summary>
        /// Does nothing with one player or fewer, so solo play keeps the game's normal blocking
        /// menu. A component already on the object is reused rather than duplicated.
        /// </summary>
        public static void Attach(Component menu, PlayerFarming owner, float visualScale, float backgroundAlpha, bool restoreConversationCamera, string sessionName)
        {
            if (menu == null || menu.gameObject == null)
                return;
            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
                return; // No hidden overlay behavior in solo sessions.

            CoopMenuOverlaySession session = menu.gameObject.GetComponent<CoopMenuOverlaySession>();
            bool reattached = session != null;
            if (session == null)
                session = menu.gameObject.AddComponent<CoopMenuOverlaySession>();
            // A reattached component is reset in full and its Start routine run again below, so a
            // menu opened again starts as a new session.
            session._owner = ResolveOwner(owner);
            // Example: a visual scale of 0.1 becomes 0.24, and 1.5 becomes 1, which takes the
            // full-size path in ApplyCompactVisual.
            session._visualScale = Mathf.Clamp(visualScale, 0.24f, 1f);
            session._backgroundAlpha = Mathf.Clamp01(backgroundAlpha);
            session._restoreConversationCamera = restoreConversationCamera;
            session._sessionName = sessionName ?? "context menu";
            session._sessionEnded = false;
            session._worldReleased = false;
            session._visualApplied = false;
            session._timingCloseRequested = false;
            session._visualRoots.Clear();
            // Runs before the session is listed, so the owner's current state and position are
            // recorded before any other session logic touches the owner.
            session.CaptureAndHoldOwner();
            if (!ActiveSessions.Contains(session))
                ActiveSessions.Add(session);
            _focusedSession = session;
            if (session._restoreConversationCamera)
                CoopConversationSession.RecoverHubPresentation();
            // Removes a tag left over from an earlier use of this component, so CreateOwnerTag can
            // build a new one.
            if (session._ownerTag != null)
            {
                UnityEngine.Object.Destroy(session._ownerTag);
                session._ownerTag = null;
            }
            // Rebinds OnHide so that hiding the menu ends this session.
            session.BindMenu(menu.GetComponent<UIMenuBase>());
            // Unity calls Start only once per component, so a reused component starts the open
            // sequence again by hand.
            if (reattached)
                session.StartCoroutine(session.Start());
        }

        /// <summary>
        /// Time of the last cancel handled by TryDirectOwnerCancel. It starts far in the past so
        /// the first press is never throttled.
        /// </summary>
        private float _lastDirectCancelAt = -100f;

        private void BindMenu(UIMenuBase menu)
        {
            // Returns early when the menu is unchanged, so EndSession is never subscribed twice to
            // the same OnHide.
            if (_boundMenu == menu)
                return;
            if (_boundMenu != null)
                _boundMenu.OnHide -= EndSession;
            _boundMenu = menu;
            if (_boundMenu != null)
                _boundMenu.OnHide += EndSession;
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine. Each wait is followed by an ended check,
        /// because the menu may close during the wait.
        /// </summary>
        private IEnumerator Start()
        {
            // Let the game finish its Show/open animations first.
            yield return null;
            if (_sessionEnded) yield break;
            ReleaseWorldForOtherPlayers();

            // Uses real time, so the 0.25 s delay is the same whatever Time.timeScale is.
            yield return new WaitForSecondsRealtime(0.25f);
            if (_sessionEnded) yield break;
            ApplyCompactVisual();
        }

        private void LateUpdate()
        {
            // Stops all per-frame work when the session has ended or the game has dropped to one
            // player.
            if (_sessionEnded || PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
                return;

            // If the owner leaves or is deactivated, the menu is hidden and the session ended, so
            // the UI is not left without a controller.
            if (_owner == null || _owner.gameObject == null || !_owner.gameObject.activeInHierarchy)
            {
                if (gameObject != null) gameObject.SetActive(false);
                EndSession();
                return;
            }

            if (!_worldReleased)
                ReleaseWorldForOtherPlayers();
            // Runs every frame after Update so the owner stays pinned even if game code moved them
            // or changed their state earlier in the frame.
            HoldOwnerStationary();
            if (!_visualApplied)
                return;
            if (IsTimingMinigame())
                MoveVisualsAboveOwner();
            // Any button from this owner takes focus. With several menus open, the most recent
            // presser drives navigation.
            if (OwnerRequestedMenuFocus())
                _focusedSession = this;

            UINavigatorNew navigator = MonoSingleton<UINavigatorNew>.Instance;
            // Only the focused session writes the navigator, so sessions do not overwrite each
            // other's owner every frame.
            if (ReferenceEquals(_focusedSession, this) && navigator != null && navigator.AllowInputOnlyFromPlayer != _owner)
                navigator.AllowInputOnlyFromPlayer = _owner;
            if (_restoreConversationCamera)
                CoopConversationSession.RecoverHubPresentation();
            TryDirectOwnerCancel();
            // Restore only non-owners, while leaving the overlay-owning player
            // in their native menu state.
            RestoreNonOwnerPlayers();
        }

        /// <summary>
        /// Undoes the pause and menu block the game applies when a menu opens, so that players
        /// other than the owner keep playing.
        /// </summary>
        private void ReleaseWorldForOtherPlayers()
        {
            if (_worldReleased || _owner == null)
                return;
            _worldReleased = true;

            try
            {
                if (!ActiveSessions.Contains(this))
                    ActiveSessions.Add(this);
                _focusedSession = this;
                // Forces normal speed and unpauses the simulation, which the menu opening may have
                // stopped.
                Time.timeScale = 1f;
                SimulationManager.UnPause();
                UIManager manager = MonoSingleton<UIManager>.Instance;
                if (manager != null)
                {
                    manager.ForceBlockPause = false;
                    manager.ForceBlockMenus = false;
                }

                // Only the context-menu owner may navigate this UI.
                UINavigatorNew navigator = MonoSingleton<UINavigatorNew>.Instance;
                if (navigator != null)
                    navigator.AllowInputOnlyFromPlayer = _owner;

                HoldOwnerStationary();
                // Skipped while a conversation is playing. Otherwise it leaves conversation camera
                // mode and puts every player's camera bone back on the camera, with weight 1 for
                // the lamb and 0.1 for the others.
                if (_restoreConversationCamera && GameManager.GetInstance() != null && !MMConversation.isPlaying)
                {
                    GameManager.GetInstance().CameraSetConversationMode(false);
                    GameManager.GetInstance().CameraSetOffset(Vector3.zero);
                    LetterBox.Hide(true);
                    foreach (PlayerFarming player in PlayerFarming.players)
                    {
                        if (player != null && player.CameraBone != null && !GameManager.GetInstance().CameraContains(player.CameraBone))
                            GameManager.GetInstance().AddToCamera(player.CameraBone, player.isLamb ? 1f : 0.1f);
                    }
                }
                RestoreNonOwnerPlayers();
                // playerID is zero-based, so player 0 is logged as player 1.
                Plugin.Log.LogInfo("[QoL] Opened non-blocking " + _sessionName + " for player " + (_owner.playerID + 1));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[QoL] Could not fully release co-op world for " + _sessionName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Idempotent. Runs from OnHide, OnDisable, OnDestroy or a cancel, and does its work only
        /// the first time.
        /// </summary>
        private void EndSession()
        {
            if (_sessionEnded)
                return;
            _sessionEnded = true;
            ActiveSessions.Remove(this);
            if (ReferenceEquals(_focusedSession, this))
                _focusedSession = ActiveSessions.Count > 0 ? ActiveSessions[ActiveSessions.Count - 1] : null;
            if (_ownerTag != null)
            {
                UnityEngine.Object.Destroy(_ownerTag);
                _ownerTag = null;
            }
            if (_owner != null)
            {
                // Recording the owner here lets ResolveOwner pick the same player for 2.5 seconds
                // after the menu closes.
                _capturedOwner = _owner;
                _capturedOwnerAt = Time.unscaledTime;
            }
            if (string.Equals(_sessionName, "follower wheel", StringComparison.Ordinal))
                CoopConversationSession.BeginTownEventRecovery(1.5f, "follower wheel closed");
            // Done before resetting the time scale and menus, so the owner's state is restored
            // even if the later calls throw.
            RestoreOwnerMovement();
            try
            {
                Time.timeScale = 1f;
                SimulationManager.UnPause();
                UIManager manager = MonoSingleton<UIManager>.Instance;
                if (manager != null)
                {
                    manager.ForceBlockPause = false;
                    // ForceBlockMenus is cleared only when no other session is open.
                    // ForceBlockPause is cleared every time.
                    if (ActiveSessions.Count == 0)
                        manager.ForceBlockMenus = false;
                }
            }
            catch { }
            UINavigatorNew nav = MonoSingleton<UINavigatorNew>.Instance;
            // Resets the navigator only if it still points at this owner, so it does not take
            // input away from another session's owner.
            if (nav != null && nav.AllowInputOnlyFromPlayer == _owner)
                nav.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
            Plugin.Log.LogInfo("[QoL] Closed non-blocking " + _sessionName + " and released its input owner");
        }

        /// <summary>
        /// Records the state to return to and the position to pin. If the owner is already
        /// InActive, the snapshot from CapturePlayerStates is used instead, and a state that is
        /// still InActive becomes Idle. Example: Moving is kept, while InActive with no snapshot
        /// becomes Idle.
        /// </summary>
        private void CaptureAndHoldOwner()
        {
            _ownerStateCaptured = false;
            if (_owner == null || _owner.gameObject == null || _owner.state == null)
                return;
            StateMachine.State state = _owner.state.CURRENT_STATE;
            StateMachine.State saved;
            if (state == StateMachine.State.InActive && StateSnapshot.TryGetValue(_owner.playerID, out saved))
                state = saved;
            _ownerStateBeforeMenu = state == StateMachine.State.InActive ? StateMachine.State.Idle : state;
            _ownerWorldPosition = _owner.transform.position;
            _ownerStateCaptured = true;
            HoldOwnerStationary();
        }

        private void HoldOwnerStationary()
        {
            // Skipped when the owner has not been captured, is gone or inactive, or
            // TransitionVotePlayerState reports them hidden.
            if (!_ownerStateCaptured || _owner == null || _owner.gameObject == null || !_owner.gameObject.activeInHierarchy ||
                _owner.state == null || TransitionVotePlayerState.IsHidden(_owner))
                return;
            // The lock is lifted so the InActive state can be written, then set again so game code
            // cannot change it before the next frame.
            _owner.state.LockStateChanges = false;
            _owner.state.CURRENT_STATE = StateMachine.State.InActive;
            _owner.state.LockStateChanges = true;
            _owner.transform.position = _ownerWorldPosition;
            Rigidbody2D body = _owner.GetComponent<Rigidbody2D>();
            if (body != null)
            {
                // Zeroes physics motion as well, so the body does not drift from the pinned
                // position between frames.
                body.velocity = Vector2.zero;
                body.angularVelocity = 0f;
            }
        }

        /// <summary>
        /// Gives the owner back the state from before the menu, but only when no other live session
        /// has the same owner. In that case the other session keeps holding them.
        /// </summary>
        private void RestoreOwnerMovement()
        {
            if (!_ownerStateCaptured || _owner == null || _owner.gameObject == null || _owner.state == null)
            {
                _ownerStateCaptured = false;
                return;
            }
            foreach (CoopMenuOverlaySession session in ActiveSessions)
            {
                if (session != null && !ReferenceEquals(session, this) && !session._sessionEnded && ReferenceEquals(session._owner, _owner))
                {
                    _ownerStateCaptured = false;
                    return;
                }
            }
            _owner.state.LockStateChanges = false;
            // Writes the state only if the owner is still InActive, so a state the game set in the
            // meantime is kept. The state lock is left off either way.
            if (_owner.state.CURRENT_STATE == StateMachine.State.InActive)
                _owner.state.CURRENT_STATE = _ownerStateBeforeMenu == StateMachine.State.InActive ? StateMachine.State.Idle : _ownerStateBeforeMenu;
            _ownerStateCaptured = false;
        }

        private bool OwnerRequestedMenuFocus()
        {
            // Reads the owner's Rewired player directly, so only that player's input can move
            // focus. Errors count as no press.
            try { return _owner != null && _owner.rewiredPlayer != null && _owner.rewiredPlayer.GetAnyButtonDown(); }
            catch { return false; }
        }

        private void TryDirectOwnerCancel()
        {
            // Ignores presses within 0.25 s of the last handled cancel, so a single press is not
            // handled twice.
            if (_owner == null || Time.unscaledTime - _lastDirectCancelAt < 0.25f)
                return;
            try
            {
                if (InputManager.UI.GetCancelButtonDown(_owner))
                {
                    _lastDirectCancelAt = Time.unscaledTime;
                    _focusedSession = this;
                    // A bound menu gets its own cancel handling. A timing minigame without a bound
                    // menu is closed directly.
                    if (_boundMenu != null)
                        _boundMenu.OnCancelButtonInput();
                    else if (IsTimingMinigame())
                        CancelTimingMinigame(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes the cooking or bed-repair overlay through its controller, or deactivates the
        /// object if neither controller exists or closing throws. It then makes the interaction
        /// usable again in the Idle state and ends the session.
        /// </summary>
        private void CancelTimingMinigame(bool recoverConversation)
        {
            if (_timingCloseRequested) return;
            _timingCloseRequested = true;
            // The interaction is read before closing, while the controller and its field are still
            // reachable.
            Interaction interaction = ResolveTimingInteraction();
            try
            {
                UICookingMinigameOverlayController cooking = GetComponent<UICookingMinigameOverlayController>();
                UIRebuildBedMinigameOverlayController repair = GetComponent<UIRebuildBedMinigameOverlayController>();
                if (cooking != null) cooking.Close();
                else if (repair != null) repair.Close();
                else if (gameObject != null) gameObject.SetActive(false);
            }
            catch
            {
                if (gameObject != null) gameObject.SetActive(false);
            }
            try
            {
                if (interaction != null)
                {
                    interaction.HasChanged = true;
                    interaction.Interactable = true;
                    if (interaction.state != null)
                    {
                        interaction.state.LockStateChanges = false;
                        interaction.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                }
                // Ends the game's conversation so that camera and input left in conversation mode
                // are restored.
                if (recoverConversation && GameManager.GetInstance() != null)
                    GameManager.GetInstance().OnConversationEnd(true, true);
            }
            catch { }
            EndSession();
            Plugin.Log.LogWarning("[QoL] Cancelled personal " + _sessionName + " for P" + (_owner != null ? (_owner.playerID + 1).ToString() : "?") + ".");
        }

        /// <summary>
        /// Reads the controller's non-public instance field named kitchen through reflection, and
        /// returns it only if it is an Interaction. Any failure returns null.
        /// </summary>
        private Interaction ResolveTimingInteraction()
        {
            try
            {
                Component minigame = GetComponent<UICookingMinigameOverlayController>();
                if (minigame == null)
                    minigame = GetComponent<UIRebuildBedMinigameOverlayController>();
                if (minigame == null)
                    return null;
                FieldInfo kitchen = minigame.GetType().GetField("kitchen", BindingFlags.Instance | BindingFlags.NonPublic);
                return kitchen != null ? kitchen.GetValue(minigame) as Interaction : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deactivating the menu object ends the session, which is how SetActive(false) calls
        /// elsewhere close sessions.
        /// </summary>
        private void OnDisable() { EndSession(); }

        private void OnDestroy()
        {
            EndSession();
            // Unsubscribes so the menu's OnHide no longer refers to a destroyed component.
            if (_boundMenu != null)
                _boundMenu.OnHide -= EndSession;
        }

        /// <summary>
        /// Frees other players that the menu left InActive, giving them their snapshot state, or
        /// Idle. Owners of other live sessions are skipped so their own sessions keep holding them.
        /// </summary>
        private void RestoreNonOwnerPlayers()
        {
            if (PlayerFarming.players == null)
                return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player == _owner || IsOwnerOfActiveSession(player) || player.state == null || player.state.CURRENT_STATE != StateMachine.State.InActive)
                    continue;
                StateMachine.State restore = StateMachine.State.Idle;
                StateMachine.State saved;
                if (StateSnapshot.TryGetValue(player.playerID, out saved))
                    restore = saved == StateMachine.State.InActive ? StateMachine.State.Idle : saved;
                player.state.LockStateChanges = false;
                player.state.CURRENT_STATE = restore;
            }
        }

        private void ApplyCompactVisual()
        {
            // Runs once per session. Requires an owner, because the slot and the tag depend on
            // playerID.
            if (_visualApplied || _owner == null)
                return;
            try
            {
                // Full-size path: fades backgrounds and adds the tag, but leaves scale and
                // position alone.
                if (_visualScale >= 0.99f)
                {
                    _visualRoots.Clear();
                    FindVisualRoots(_visualRoots);
                    for (int i = 0; i < _visualRoots.Count; i++)
                    MakeBackgroundTransparent(_visualRoots[i]);
                    CreateOwnerTag();
                    _visualApplied = true;
                    return;
                }

                _visualRoots.Clear();
                FindVisualRoots(_visualRoots);
                // Returns without setting the flag, so LateUpdate keeps skipping its
                // visual-dependent steps.
                if (_visualRoots.Count == 0)
                    return;

                for (int i = 0; i < _visualRoots.Count; i++)
                {
                    RectTransform visual = _visualRoots[i];
                    visual.localScale = Vector3.one * _visualScale;
                    MakeBackgroundTransparent(visual);
                }
                _visualRoot = _visualRoots[0];
                // Timing minigames follow the owner in the world. Other menus go to the fixed
                // screen slot for that player.
                if (IsTimingMinigame())
                    MoveVisualsAboveOwner();
                else
                    MoveVisualsToReservedSlot(_visualRoots);
                // Text enlargement is applied only to these two exact session names.
                if (_sessionName == "cooking menu" || _sessionName == "kitchen menu")
                    ImproveCompactCookingReadability(_visualRoots);
                CreateOwnerTag();
                _visualApplied = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[QoL] Compact overlay layout failed for " + _sessionName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Measures the combined screen bounds of all roots, enlarges labels, and hides one kind of
        /// decorative image. Screen points are computed with no camera, as for an overlay canvas.
        /// </summary>
        private void ImproveCompactCookingReadability(List<RectTransform> visuals)
        {
            if (visuals == null || visuals.Count == 0)
                return;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform visual in visuals)
            {
                visual.GetWorldCorners(corners);
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, corners[i]);
                    min = Vector2.Min(min, screen);
                    max = Vector2.Max(max, screen);
                }
            }

            // Labels on the right side of the compact panel get a larger boost
            // than those on the left.
            float visualWidth = Mathf.Max(1f, max.x - min.x);
            float visualHeight = Mathf.Max(1f, max.y - min.y);
            // Labels at or right of 48% of the panel width are scaled by 2.15, the rest by 1.55,
            // and the result is clamped to 22..62. Example: 20 becomes 43 on the right, 8 becomes
            // 12.4 and is raised to 22, and 40 becomes 86 and is capped at 62.
            float referenceX = min.x + visualWidth * 0.48f;
            foreach (RectTransform visual in visuals)
            {
                foreach (TextMeshProUGUI label in visual.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (label == null || string.IsNullOrWhiteSpace(label.text))
                        continue;
                    Vector2 labelScreen = RectTransformUtility.WorldToScreenPoint(null, label.rectTransform.position);
                    float scale = labelScreen.x >= referenceX ? 2.15f : 1.55f;
                    // Auto-sizing is turned off, or TextMeshPro would override the font size set
                    // next.
                    label.enableAutoSizing = false;
                    label.fontSize = Mathf.Clamp(label.fontSize * scale, 22f, 62f);
                    // Only raises the outline width, never lowers it.
                    label.outlineWidth = Mathf.Max(label.outlineWidth, 0.08f);
                }

                foreach (Graphic graphic in visual.GetComponentsInChildren<Graphic>(true))
                {
                    if (graphic == null || !(graphic is Image || graphic is RawImage))
                        continue;
                    graphic.rectTransform.GetWorldCorners(corners);
                    Vector2 p0 = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
                    Vector2 p2 = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
                    float spriteWidth = Mathf.Abs(p2.x - p0.x);
                    float spriteHeight = Mathf.Abs(p2.y - p0.y);
                    float centerX = (p0.x + p2.x) * 0.5f;
                    Color color = graphic.color;
                    // Rec. 709 luma weights applied to the image tint, ignoring alpha.
                    float luminance = color.r * 0.2126f + color.g * 0.7152f + color.b * 0.0722f;
                    // Hide tall, narrow, dark images near the compact root's
                    // left edge.
                    if (centerX < min.x + visualWidth * 0.20f && spriteHeight > visualHeight * 0.22f && spriteWidth < visualWidth * 0.18f && luminance < 0.16f)
                    {
                        color.a = 0f;
                        graphic.color = color;
                    }
                }
            }
            Plugin.Log.LogInfo("[QoL] Enlarged compact food text and removed the dark left-side decoration");
        }

        /// <summary>
        /// Without a Canvas on this object, the object itself is the root. With one, each direct
        /// child containing any Graphic is a root. If there are none, it falls back to the object
        /// itself, so a RectTransform always yields at least one root.
        /// </summary>
        private void FindVisualRoots(List<RectTransform> results)
        {
            RectTransform self = transform as RectTransform;
            if (self == null)
                return;
            if (GetComponent<Canvas>() == null)
            {
                results.Add(self);
                return;
            }

            for (int i = 0; i < self.childCount; i++)
            {
                RectTransform child = self.GetChild(i) as RectTransform;
                if (child == null)
                    continue;
                // The search includes inactive children, so panels that are hidden at this moment
                // are still collected.
                if (child.GetComponentsInChildren<Graphic>(true).Length > 0)
                    results.Add(child);
            }
            if (results.Count == 0)
                results.Add(self);
        }

        /// <summary>
        /// Moves all roots by the same screen offset, so the centre of their combined bounds lands
        /// on the owner's reserved slot and their layout relative to each other is kept.
        /// </summary>
        private void MoveVisualsToReservedSlot(List<RectTransform> visuals)
        {
            if (visuals == null || visuals.Count == 0 || _owner == null)
                return;
            Canvas canvas = visuals[0].GetComponentInParent<Canvas>();
            // Overlay canvases convert with a null camera. Other render modes use the canvas's
            // world camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform visual in visuals)
            {
                visual.GetWorldCorners(corners);
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                    min = Vector2.Min(min, screen);
                    max = Vector2.Max(max, screen);
                }
            }
            Vector2 visualCenter = (min + max) * 0.5f;
            Vector2 target = GetReservedScreenPoint(_owner.playerID);
            Vector2 delta = target - visualCenter;
            foreach (RectTransform visual in visuals)
            {
                RectTransform parent = visual.parent as RectTransform;
                if (parent == null)
                    continue;
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, visual.position) + delta;
                Vector3 world;
                // A root is left where it is if the shifted point cannot be mapped onto its
                // parent's plane.
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, camera, out world))
                    visual.position = world;
            }
        }

        /// <summary>
        /// Example: playerID 4 gives column 1 and row 1, which is 50% of the width and 50% of the
        /// height. On 1920x1080 that is (960, 540). IDs outside 0..7 are clamped, so 9 lands on
        /// slot 7: column 1, row 2, 19% of the height.
        /// </summary>
        private static Vector2 GetReservedScreenPoint(int playerID)
        {
            // Each player gets a fixed screen slot on a three-column grid
            // starting in the upper part of the screen.
            int slot = Mathf.Clamp(playerID, 0, 7);
            int column = slot % 3;
            int row = slot / 3;
            float x = Screen.width * (0.17f + 0.33f * column);
            float y = Screen.height * (0.81f - 0.31f * row);
            return new Vector2(x, y);
        }

        private bool IsTimingMinigame()
        {
            // Exact session names decide the minigame behaviour: following the owner, and the
            // cancel route used in EmergencyCloseAll and TryDirectOwnerCancel.
            return _sessionName == "cooking minigame" || _sessionName == "repair minigame";
        }

        /// <summary>
        /// Keep the acting player's own timing indicator and hints together
        /// above that player. Only this temporary canvas is translated; the
        /// timing state remains owned by the ordinary minigame controller.
        /// </summary>
        private void MoveVisualsAboveOwner()
        {
            // Runs every LateUpdate for timing minigames, so the panel follows the owner as the
            // camera moves.
            if (_visualRoots.Count == 0 || _owner == null || CameraManager.instance == null || CameraManager.instance.CameraRef == null)
                return;
            Canvas canvas = _visualRoots[0].GetComponentInParent<Canvas>();
            Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform visual in _visualRoots)
            {
                visual.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[i]);
                    min = Vector2.Min(min, screen);
                    max = Vector2.Max(max, screen);
                }
            }
            Vector2 visualCenter = (min + max) * 0.5f;
            // Aims 2.15 world units above the owner, clamped to 12..88% of the screen width and
            // 16..88% of its height so the panel stays on screen near the edges.
            Vector2 target = CameraManager.instance.CameraRef.WorldToScreenPoint(_owner.transform.position + new Vector3(0f, 2.15f, 0f));
            target.x = Mathf.Clamp(target.x, Screen.width * 0.12f, Screen.width * 0.88f);
            target.y = Mathf.Clamp(target.y, Screen.height * 0.16f, Screen.height * 0.88f);
            Vector2 delta = target - visualCenter;
            foreach (RectTransform visual in _visualRoots)
            {
                RectTransform parent = visual.parent as RectTransform;
                if (parent == null) continue;
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(uiCamera, visual.position) + delta;
                Vector3 world;
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, uiCamera, out world))
                    visual.position = world;
            }
            if (_ownerTag != null)
            {
                RectTransform tag = _ownerTag.transform as RectTransform;
                if (tag != null)
                {
                    // The tag follows the clamped target, 8% of the screen height higher, as a
                    // normalized anchor. Screen sizes are floored at 1 to avoid dividing by zero.
                    Vector2 normalized = new Vector2(target.x / Mathf.Max(1f, Screen.width), Mathf.Clamp01(target.y / Mathf.Max(1f, Screen.height) + 0.08f));
                    tag.anchorMin = normalized;
                    tag.anchorMax = normalized;
                }
            }
        }

        /// <summary>
        /// Builds at most one coloured "P&lt;n&gt;" badge per session on the nearest canvas. It is
        /// placed 14% of the screen height above the player's reserved slot.
        /// </summary>
        private void CreateOwnerTag()
        {
            if (_ownerTag != null || _owner == null)
                return;
            // Looks for a Canvas on this object, then on its parents, then on its children,
            // including inactive ones.
            Canvas canvas = GetComponent<Canvas>() ?? GetComponentInParent<Canvas>() ?? GetComponentInChildren<Canvas>(true);
            if (canvas == null)
                return;

            _ownerTag = new GameObject("COTLMP Menu Owner P" + (_owner.playerID + 1), typeof(RectTransform), typeof(Image));
            _ownerTag.transform.SetParent(canvas.transform, false);
            // Set as the last sibling so it draws above the menu's other elements.
            _ownerTag.transform.SetAsLastSibling();
            RectTransform tag = _ownerTag.GetComponent<RectTransform>();
            Vector2 reserved = GetReservedScreenPoint(_owner.playerID);
            tag.anchorMin = new Vector2(reserved.x / Screen.width, Mathf.Clamp01(reserved.y / Screen.height + 0.14f));
            tag.anchorMax = tag.anchorMin;
            tag.pivot = new Vector2(0.5f, 0.5f);
            tag.sizeDelta = new Vector2(72f, 34f);
            Image image = _ownerTag.GetComponent<Image>();
            // The colour index is clamped to the size of the colour table, so higher player IDs
            // reuse its last colour.
            Color color = Plugin.IndicatorColors[Mathf.Clamp(_owner.playerID, 0, Plugin.IndicatorColors.Length - 1)];
            // Disabling raycast targets keeps the badge from blocking clicks on the menu beneath
            // it.
            color.a = 0.88f; image.color = color; image.raycastTarget = false;

            GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(_ownerTag.transform, false);
            RectTransform label = labelObject.GetComponent<RectTransform>();
            label.anchorMin = Vector2.zero; label.anchorMax = Vector2.one; label.offsetMin = Vector2.zero; label.offsetMax = Vector2.zero;
            TextMeshProUGUI text = labelObject.GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI source = GetComponentInChildren<TextMeshProUGUI>(true);
            // Copies the font of the first TextMeshPro label in the menu, so the badge matches the
            // game's lettering.
            if (source != null) { text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial; }
            text.text = "P" + (_owner.playerID + 1); text.fontSize = 22f; text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center; text.color = Color.white; text.raycastTarget = false;
        }

        /// <summary>
        /// Caps the alpha of images at the background alpha when their object names match
        /// background-like words, or when they are large. Images that are already fainter keep
        /// their alpha. Example: alpha 1 with a cap of 0.3 becomes 0.3, while 0.2 stays 0.2.
        /// </summary>
        private void MakeBackgroundTransparent(RectTransform visual)
        {
            foreach (Graphic graphic in visual.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == null || !(graphic is Image || graphic is RawImage))
                    continue;
                // Names are lowercased before matching. Only the exact name "bg" matches as a
                // whole word; the other words match anywhere in the name.
                string name = graphic.gameObject.name.ToLowerInvariant();
                bool background = name.Contains("background") || name.Contains("backdrop") || name.Contains("vignette") || name.Contains("fade") ||
                    name.Contains("overlay") || name.Contains("info card") || name.Contains("infocard") || name.Contains("detail") || name == "bg";

                // Some panels are unnamed Images/RawImages rather than
                // Background objects, so large images are faded as well.
                Vector3[] corners = new Vector3[4];
                graphic.rectTransform.GetWorldCorners(corners);
                Vector2 p0 = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
                Vector2 p2 = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
                float spriteWidth = Mathf.Abs(p2.x - p0.x);
                float spriteHeight = Mathf.Abs(p2.y - p0.y);
                Color color = graphic.color;
                // Large means more than 5.5% of the screen in both directions, for example more
                // than 105.6 by 59.4 pixels on 1920x1080.
                bool largeGeometry = spriteWidth > Screen.width * 0.055f && spriteHeight > Screen.height * 0.055f;
                if (background || largeGeometry)
                {
                    color.a = Mathf.Min(color.a, _backgroundAlpha);
                    graphic.color = color;
                }
            }
        }
    }
}
