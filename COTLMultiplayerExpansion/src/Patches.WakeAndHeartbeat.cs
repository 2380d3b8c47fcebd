/*
 * Reacts to the co-op manager's wake and revive calls and respawns extra player slots that have
 * gone missing. Revive events record the wake health and open a time-limited sacrificial revive
 * window, then ask for respawns, which pass a chain of gates before a coroutine spawns each
 * eligible slot in turn. The Lamb's per-frame update acts as a heartbeat that drives throttled
 * watchdogs for conversations, stale animations, stuck scripted movement, controllers, post-revive
 * guards and auto-respawn, each timed by its own `_next...At` timestamp. Extra players' updates
 * run a false-downed watchdog, camera inclusion and colour tinting. Further hooks override slow
 * motion, swallow a follower cleanup failure, reframe the screen-view test and route red orbs to
 * the right Fervour bar.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Lamb.UI;
using MMTools;
using Rewired;
using Spine.Unity;
using src.UINavigator;
using Unify.Input;
using UnityEngine;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    /// <summary>
    /// Lists the reason prefixes that may trigger auto-respawn inside a dungeon, compared by
    /// ordinal StartsWith. "WakeAllKnockedOutPlayersWithHealth" passes through its
    /// "WakeAllKnockedOutPlayers" prefix, and "LambHeartbeat" passes, but
    /// "PlayerUpdate.Watchdog(slot=2)" does not. A null or empty reason is rejected, so a dungeon
    /// respawn always needs a named cause.
    /// </summary>
    private static bool IsDungeonAutoRespawnReasonAllowed(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return false;

        return reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal)
            || reason.StartsWith("WakeKnockedOutPlayer", StringComparison.Ordinal)
            || reason.StartsWith("ResetMainPlayerOnConversationEnd", StringComparison.Ordinal)
            || reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)
            || reason.StartsWith("LambHeartbeat", StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses a substring match rather than a prefix match, so a reason that merely contains
    /// "WakeAllKnockedOutPlayers", including the WithHealth variant, counts as a WakeAll reason.
    /// </summary>
    private static bool IsWakeAllRespawnReason(string reason)
    {
        return !string.IsNullOrEmpty(reason) && reason.IndexOf("WakeAllKnockedOutPlayers", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// A narrower test than the one above: only the health-carrying WakeAll variant matches.
    /// </summary>
    private static bool IsWakeAllWithHealthRespawnReason(string reason)
    {
        return !string.IsNullOrEmpty(reason) && reason.IndexOf("WakeAllKnockedOutPlayersWithHealth", StringComparison.Ordinal) >= 0;
    }

    private static bool IsSacrificialReviveFlowReason(string reason)
    {
        // Covers the original sacrificial revive path and the later system/dungeon revive flow
        // where WakeKnockedOutPlayer can arrive with wakeUpHealth = 0.
        if (IsWakeAllWithHealthRespawnReason(reason)) return true;

        // Outside the WithHealth case, the reason text is ignored and only time matters. Any
        // reason, even "LambHeartbeat", counts as part of the revive flow while unscaled time has
        // not passed the window end. If the window ends at t=105, a call at t=104 qualifies and
        // one at t=106 does not.
        try
        {
            return Time.unscaledTime <= _sacrificialReviveWindowUntil;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stretches the revive window forward from the current unscaled time, so
    /// IsSacrificialReviveFlowReason keeps returning true for calls that arrive shortly after a
    /// revive.
    /// </summary>
    private static void OpenSacrificialReviveWindow(string reason)
    {
        try
        {
            float now = Time.unscaledTime;
            float until = now + SacrificialReviveWindowSeconds; // longer window so late per-slot WakeKnockedOutPlayer calls still inherit the correct health
            // The window only ever grows. If it already ends at t=120 and this call computes
            // t=115, the end stays at 120, so a later, shorter request never cuts off an open
            // window.
            if (until > _sacrificialReviveWindowUntil)
                _sacrificialReviveWindowUntil = until;

            Plugin.Log.LogInfo($"[MP] Opened sacrificial revive window ({reason}) until t={_sacrificialReviveWindowUntil:0.00}");
        }
        catch
        {
            _sacrificialReviveWindowUntil = 7f;
        }
    }

    public static void CoopManager_WakeAllKnockedOutPlayers_Postfix()
    {
        // Intentionally no immediate WakeAll respawn burst here.
        // The native revive flow is still in progress and a synthetic extra login can overlap
        // with vanilla bring-up. Seed missing slots quietly instead.
        QueueDelayedRespawnAfterRevive("WakeAllKnockedOutPlayers");
    }


    /// <summary>
    /// Postfix for the health-carrying WakeAll call, the main entry into the sacrificial revive
    /// flow.
    /// </summary>
    public static void CoopManager_WakeAllKnockedOutPlayersWithHealth_Postfix(float wakeUpHealth)
    {
        // Only a positive health overwrites the stored values, so a zero-health call keeps the
        // health seen earlier for later per-slot wakes to inherit.
        if (wakeUpHealth > 0f)
        {
            _lastObservedWakeHealth = wakeUpHealth;
            _lastObservedSacrificialWakeHealth = wakeUpHealth;
        }

        // The window is opened before the respawn is queued, so per-slot WakeKnockedOutPlayer
        // calls that follow fall inside it.
        OpenSacrificialReviveWindow("WakeAllKnockedOutPlayersWithHealth");
        QueueDelayedRespawnAfterRevive("WakeAllKnockedOutPlayersWithHealth");
    }

    /// <summary>
    /// Runs after a single player is woken. It detects wakes that really belong to a sacrificial or
    /// system revive, extends the revive window for them, and then makes sure an extra slot is
    /// marked, reset and respawned.
    /// </summary>
    public static void CoopManager_WakeKnockedOutPlayer_Postfix(PlayerFarming playerFarming, float wakeUpHealth, PlayerFarming playerWhoIsReviving)
    {
        if (wakeUpHealth > 0f)
        {
            _lastObservedWakeHealth = wakeUpHealth;
        }

        // Leaves early for missing or inactive players, and for players that neither need wake
        // recovery nor sit in a false knocked-out state.
        if (playerFarming == null || playerFarming.gameObject == null || !playerFarming.gameObject.activeInHierarchy || (!NeedsWakeRecovery(playerFarming) && !IsFalseKnockedOutState(playerFarming)))
        {
            return;
        }

        // Stays 0 if the health component is missing or reading it throws.
        float currentHp = 0f;
        try
        {
            if (playerFarming.health != null)
                currentHp = playerFarming.health.CurrentHP;
        }
        catch { }

        // Takes the larger of the passed and current health. For example, wakeUpHealth 0 with
        // CurrentHP 2 gives 2.
        float effectiveWakeHealth = Mathf.Max(wakeUpHealth, currentHp);

        // Some revive paths still trigger WakeKnockedOutPlayer rather than WakeAllKnockedOutPlayersWithHealth,
        // and later dungeon sacrificial-door flows can do so with wakeUpHealth = 0 after an earlier
        // 8-HP-per-slot revive already happened in the same dungeon visit.
        bool treatAsReviveFlow = playerWhoIsReviving == null;

        // True only in a dungeon while a revive or cutscene flow is active. Any exception leaves
        // it false.
        bool inCutsceneFlow = false;
        try
        {
            inCutsceneFlow = GameManager.IsDungeon(PlayerFarming.Location) && IsReviveOrCutsceneFlowActive();
        }
        catch { }

        // Enters the sacrificial branch in two ways: the health is above
        // BoostedWakeHealthThreshold, or no reviver is given during a dungeon cutscene flow.
        // Trace: wakeUpHealth 0, CurrentHP 2, no reviver, cutscene active gives effective 2, which
        // is raised to 6, stored, and reopens the window.
        if (effectiveWakeHealth > BoostedWakeHealthThreshold || (treatAsReviveFlow && inCutsceneFlow))
        {
            float inheritedWakeHealth = effectiveWakeHealth;

            // On the follow-up cutscene WakeKnockedOutPlayer(slot,0) calls, raise the health to at least 6
            // so later slots do not overwrite the hearts with the small 2-HP chip value.
            if (treatAsReviveFlow && inCutsceneFlow && inheritedWakeHealth < 6f)
            {
                inheritedWakeHealth = 6f;
            }

            // This stored value is what later wakes in the window inherit, unlike
            // _lastObservedWakeHealth, which every positive wake updates.
            _lastObservedSacrificialWakeHealth = inheritedWakeHealth;
            OpenSacrificialReviveWindow($"WakeKnockedOutPlayer(hp={inheritedWakeHealth:0.##},reviver={(playerWhoIsReviving != null ? playerWhoIsReviving.playerID.ToString() : "none")})");
            Plugin.Log.LogInfo($"[MP] Detected sacrificial/system WakeKnockedOutPlayer health={inheritedWakeHealth:0.##} (raw={effectiveWakeHealth:0.##}, reviver={(playerWhoIsReviving != null ? playerWhoIsReviving.playerID.ToString() : "none")}, cutsceneFlow={inCutsceneFlow}); treating as sacrificial revive flow.");
        }


        // Applied to every player that passed the early guard, the Lamb included.
        ForceReviveVisualState(playerFarming, "WakeKnockedOutPlayer.Postfix");

        // Limited to extra slots from 1 up to MAX_PLAYERS − 1. Marking the slot as desired lets
        // the respawn routine bring it back even without a joystick. The throttle is zeroed so the
        // immediate attempt is not blocked, and a delayed attempt is queued as well.
        if (!playerFarming.isLamb && playerFarming.playerID >= 1 && playerFarming.playerID < Plugin.MAX_PLAYERS)
        {
            MarkDesiredExtraSlot(playerFarming.playerID, true);
            QueuePostReviveHardReset(playerFarming, "WakeKnockedOutPlayer.Postfix");
            _nextAutoRespawnAttemptAt = 0f;
            TryAutoRespawnMissingExtraSlots("WakeKnockedOutPlayer");
            QueueDelayedRespawnAfterRevive("WakeKnockedOutPlayer");
        }
    }

    /// <summary>
    /// Both parameters are ignored; the conversation end only queues a delayed respawn.
    /// </summary>
    public static void CoopManager_ResetMainPlayerOnConversationEnd_Postfix(bool SetPlayerToIdle, bool ShowHUD)
    {
        QueueDelayedRespawnAfterRevive("ResetMainPlayerOnConversationEnd");
    }

    /// <summary>
    /// Gate before spawning missing extra slots. Each check that fails returns quietly, and only a
    /// full pass starts the coroutine.
    /// </summary>
    private static void TryAutoRespawnMissingExtraSlots(string reason)
    {
        // Only one respawn coroutine runs at a time.
        if (CoopManager.Instance == null || !CoopManager.CoopActive || _autoRespawnRoutineRunning)
            return;

        // While a startup extra respawn is in progress (depth above 0), only reasons starting with
        // "CoopManager.Start" may continue.
        if (_startupExtraRespawnDepth > 0 &&
            (string.IsNullOrEmpty(reason) || !reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)))
        {
            return;
        }

        // Stale pending slots are pruned first, so only spawns still in flight block a new
        // attempt.
        PrunePendingSpawnSlots();
        if (_pendingSpawnSlots.Count > 0)
        {
            // The blocked message is logged at most once every 3 seconds of unscaled time.
            if (Time.unscaledTime >= _nextPendingBlockLogAt)
            {
                _nextPendingBlockLogAt = Time.unscaledTime + 3f;
                Plugin.Log.LogInfo("[MP] Auto-respawn blocked by pending slots (" + reason + "): [" + string.Join(",", _pendingSpawnSlots) + "]");
            }
            return;
        }
        if (CoopManager.Instance.IsSpawningOrRemovingPlayer || CoopManager.Instance.LockedAddRemoveCoopPlayer)
            return;
        if (Time.unscaledTime < _nextAutoRespawnAttemptAt)
            return;
        if (PlayerFarming.Instance == null || PlayerFarming.Instance.gameObject == null || !PlayerFarming.Instance.gameObject.activeInHierarchy)
            return;
        // During the dungeon intro protection period, only the startup reason may spawn players.
        if (GameManager.IsDungeon(PlayerFarming.Location) &&
            Time.unscaledTime < _dungeonIntroProtectUntil &&
            (string.IsNullOrEmpty(reason) || !reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)))
        {
            return;
        }

        if (GameManager.IsDungeon(PlayerFarming.Location) && !IsDungeonAutoRespawnReasonAllowed(reason))
            return;

        // While a revive or cutscene flow is active, only WakeAll reasons or calls inside the
        // sacrificial window may spawn players.
        bool allowDuringReviveFlow = IsWakeAllRespawnReason(reason) || IsSacrificialReviveFlowReason(reason);
        if (IsReviveOrCutsceneFlowActive() && !allowDuringReviveFlow)
            return;

        if (PlayerFarming.playersCount < 1)
            return;

        var missingSlots = GetMissingSpawnableExtraSlots();
        if (missingSlots.Count == 0)
            return;

        // The throttle is pushed 1 second ahead before the coroutine starts, so the next heartbeat
        // does not start a second pass.
        _nextAutoRespawnAttemptAt = Time.unscaledTime + 1.0f;
        // The coroutine runs on the CoopManager instance and stops with it.
        CoopManager.Instance.StartCoroutine(AutoRespawnMissingSlotsRoutine(missingSlots, reason));
    }

    /// <summary>
    /// Spawns the given slots one at a time. Each slot is checked again right before spawning,
    /// because players may join or revive during the waits.
    /// </summary>
    private static IEnumerator AutoRespawnMissingSlotsRoutine(List<int> missingSlots, string reason)
    {
        _autoRespawnRoutineRunning = true;

        bool allowDuringReviveFlow = IsWakeAllRespawnReason(reason) || IsSacrificialReviveFlowReason(reason);
        // Revive-flow reasons spawn quickly, 0.15 s apart; all others wait 0.75 s between slots.
        float interSpawnDelay   = allowDuringReviveFlow ? 0.15f : 0.75f;

        yield return new WaitForSeconds(DelayedReviveRespawnInitialDelay);

        foreach (int slot in missingSlots)
        {
            if (CoopManager.Instance == null || !CoopManager.CoopActive)
                break;
            if (_pendingSpawnSlots.Contains(slot))
                continue;
            if (FindActivePlayerBySlot(slot) != null)
                continue;

            // A slot is eligible if its input player has at least one joystick or was marked
            // desired earlier, for example a keyboard or mouse slot.
            var player = RewiredInputManager.GetPlayer(slot);
            bool hasJoystick = player?.controllers?.Joysticks != null && player.controllers.Joysticks.Count > 0;

            // Respawn if this slot has a joystick OR was explicitly desired (keyboard/mouse slot).
            if (!hasJoystick && !_desiredExtraSlots.Contains(slot))
                continue;
            if (PlayerFarming.Instance == null || PlayerFarming.Instance.state == null)
                continue;
            if (IsReviveOrCutsceneFlowActive() && !allowDuringReviveFlow)
                continue;

            // Waits in 0.1 s steps, up to about 10 s, while the manager is spawning or removing a
            // player, then continues whether or not that finished.
            float spawnWait = 0f;
            while (CoopManager.Instance.IsSpawningOrRemovingPlayer && spawnWait < 10f)
            {
                yield return new WaitForSeconds(0.1f);
                spawnWait += 0.1f;
            }

            // Checked again after the wait, because another trigger may have claimed or filled the
            // slot meanwhile.
            if (_pendingSpawnSlots.Contains(slot))
                continue;
            if (FindActivePlayerBySlot(slot) != null)
                continue;

            Plugin.Log.LogInfo($"[MP] Auto-respawn ({reason}): spawning missing slot {slot}");
            // The slot is marked pending before the spawn call, which blocks other auto-respawn
            // attempts. Both entries are removed again if the spawn throws.
            _pendingSpawnSlots.Add(slot);
            // Spawns from this routine are always non-animated. The choice is also stored per slot
            // in _pendingSpawnUseAnimation.
            bool animated = false;
            Plugin.Log.LogInfo($"[MP] Auto-respawn spawn mode slot {slot}: animated={animated}");
            _pendingSpawnUseAnimation[slot] = animated;
            try
            {
                CoopManager.Instance.SpawnCoopPlayer(slot, animated);
            }
            catch (Exception ex)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                Plugin.Log.LogWarning($"[MP] Auto-respawn failed for slot {slot}: {ex.GetType().Name}: {ex.Message}");
            }
            yield return new WaitForSeconds(interSpawnDelay);
        }

        _autoRespawnRoutineRunning = false;
        // After a full pass the next attempt is at least 1.5 s away.
        _nextAutoRespawnAttemptAt = Time.unscaledTime + 1.5f;
    }

    /// <summary>
    /// With more than one player in co-op, the slow-motion speed result is forced to 1, so spells
    /// do not slow the shared game.
    /// </summary>
    public static void PlayerSpells_SlowMotionSpeed_Postfix(ref float __result)
    {
        if (CoopManager.CoopActive && PlayerFarming.players != null && PlayerFarming.players.Count > 1)
            __result = 1f;
    }

    // Some late follower animation paths can leave follower Spine animators null while
    // FollowerAttention.Cleanup runs during destroy. Skip only the unsafe cleanup path and
    // absorb the rare NullReference race so exiting to menus is stable.
    public static bool FollowerAttention_UndoAnimations_Prefix(Follower follower)
    {
        try
        {
            // A false return skips the original UndoAnimations. It runs only when the follower is
            // active and its Moving state has a default animation, and any exception also skips
            // it.
            if (follower == null || follower.SimpleAnimator == null || !follower.gameObject.activeInHierarchy)
                return false;

            var stateData = follower.SimpleAnimator.GetAnimationData(StateMachine.State.Moving);
            return stateData != null && stateData.DefaultAnimation != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returning null swallows the exception thrown by the cleanup. The warning is logged only
    /// once, guarded by a static flag, and a null incoming exception passes through unchanged.
    /// </summary>
    public static Exception FollowerAttention_Cleanup_Finalizer(Exception __exception)
    {
        if (__exception == null) return null;
        if (!_loggedFollowerAttentionCleanupSuppression)
        {
            _loggedFollowerAttentionCleanupSuppression = true;
            Plugin.Log.LogWarning("[Stability] Suppressed follower-attention cleanup failure during unload: " + __exception.GetType().Name + ": " + __exception.Message);
        }
        return null;
    }

    // Vanilla frames each player against overlay-camera bounds. In four-player party rooms the
    // overlay may lag one tick behind, causing the base game to snap/delay a player arbitrarily.
    public static bool PlayerFarming_IsPlayerWithinScreenView_Prefix(PlayerFarming __instance, ref bool __result, ref Vector3 screenPos)
    {
        try
        {
            CameraManager manager = CameraManager.instance;
            Camera mainCamera = manager != null ? manager.CameraRef : null;
            if (__instance == null || mainCamera == null) return true;
            // Frames the camera bone when it exists, otherwise the player root.
            Vector3 worldPos = __instance.CameraBone != null ? __instance.CameraBone.transform.position : __instance.transform.position;
            screenPos = mainCamera.WorldToScreenPoint(worldPos);
            Vector3 viewportPos = mainCamera.WorldToViewportPoint(worldPos);
            // Allows a 2.5% margin past each viewport edge. For example, x = 1.02 counts as in
            // view and x = 1.03 does not.
            __result = viewportPos.x >= -0.025f && viewportPos.x <= 1.025f && viewportPos.y >= -0.025f && viewportPos.y <= 1.025f;
            // Returning false replaces the vanilla check. Any exception falls back to vanilla by
            // returning true.
            return false;
        }
        catch
        {
            return true;
        }
    }

    // Vanilla collectible pickup reads PlayerFarming.Instance. Record the actual owner's Fervour before
    // vanilla adds red-orb ammo, then route it directly to the owner when it did not change.
    public static void PlayerFarming_GetBlackSoul_Prefix(PlayerFarming __instance, out float __state)
    {
        // Captures the owner's Fervour before vanilla runs. -1 marks that no FaithAmmo was found,
        // which disables the postfix fallback.
        __state = GetCanonicalFaithAmmo(__instance)?.Ammo ?? -1f;
    }

    public static void PlayerFarming_GetBlackSoul_Postfix(PlayerFarming __instance, int delta, float __state)
    {
        if (__instance == null || delta <= 0 || !CoopManager.CoopActive) return;
        FaithAmmo ammo = GetCanonicalFaithAmmo(__instance);
        if (ammo == null) return;
        // If the owner's Fervour is unchanged after vanilla added orb ammo, vanilla credited a
        // different player, so the owner gets it directly. Example: Ammo 10, Total 12, delta 3
        // gives min(12, 10 + 6) = 12. A full bar is left alone.
        if (__state >= 0f && Mathf.Approximately(ammo.Ammo, __state) && ammo.Ammo < ammo.Total)
        {
            ammo.Ammo = Mathf.Min(ammo.Total, ammo.Ammo + delta * 2);
            ForceRefreshFaithAmmoUI(ammo, "GetBlackSoul owner fallback");
            Plugin.Log.LogInfo($"[MP] Routed red orb directly to P{__instance.playerID + 1} fervour bar");
        }
    }

    /// <summary>
    /// Prefers the FaithAmmo on the player's HUD and falls back to the one on the player's spells.
    /// Returns null if neither exists.
    /// </summary>
    private static FaithAmmo GetCanonicalFaithAmmo(PlayerFarming player)
    {
        if (player == null) return null;
        if (player.hudHearts != null && player.hudHearts.faithAmmo != null) return player.hudHearts.faithAmmo;
        return player.playerSpells != null ? player.playerSpells.faithAmmo : null;
    }

    public static void CultNameMenu_ShowCompleted_Postfix(UICultNameMenuController __instance)
    {
        CultNameAcceptFallback.Attach(__instance);
    }

    /// <summary>
    /// During a conversation outside a dungeon, frees non-speaking players who were set InActive so
    /// they can move again. It skips the input-owning speaker, hidden players and owners of an
    /// active menu overlay. The heartbeat calls it every 0.1 s.
    /// </summary>
    private static void ReleasePlayersForPersonalConversation()
    {
        if (!CoopManager.CoopActive || GameManager.IsDungeon(PlayerFarming.Location) || !MMConversation.isPlaying || LetterBox.IsPlaying || PlayerFarming.players == null) return;
        PlayerFarming speaker = UINavigatorNew.Instance != null ? UINavigatorNew.Instance.AllowInputOnlyFromPlayer : null;
        foreach (PlayerFarming other in PlayerFarming.players)
        {
            if (other == null || other == speaker || other.state == null || TransitionVotePlayerState.IsHidden(other) || CoopMenuOverlaySession.IsOwnerOfActiveSession(other)) continue;
            if (other.state.CURRENT_STATE == StateMachine.State.InActive)
            {
                other.state.LockStateChanges = false;
                other.state.CURRENT_STATE = StateMachine.State.Idle;
            }
            other.GoToAndStopping = false;
        }
    }

    /// <summary>
    /// Resets a player who is alive and not knocked out but still plays an animation whose name
    /// contains "death", "dead" or "knock" (any case). The player is unlocked and set to Idle; real
    /// downed states are left alone.
    /// </summary>
    private static void FixAlivePlayerVisual(PlayerFarming player)
    {
        if (player == null || player.health == null || player.health.CurrentHP <= 0f || player.IsKnockedOut || player.state == null || IsLikelyLegitDownedState(player))
            return;
        string currentAnimName = GetCurrentSpineAnimationName(player);
        if (string.IsNullOrEmpty(currentAnimName) || (currentAnimName.IndexOf("death", StringComparison.OrdinalIgnoreCase) < 0 && currentAnimName.IndexOf("dead", StringComparison.OrdinalIgnoreCase) < 0 && currentAnimName.IndexOf("knock", StringComparison.OrdinalIgnoreCase) < 0))
            return;
        player.state.LockStateChanges = false;
        player.state.CURRENT_STATE = StateMachine.State.Idle;
        if (player.simpleSpineAnimator != null)
            player.simpleSpineAnimator.ChangeStateAnimation(StateMachine.State.Idle, "idle");
        Plugin.Log.LogWarning($"[MP] Cleared stale death animation for P{player.playerID + 1}: {currentAnimName}");
    }

    /// <summary>
    /// Releases players stuck in scripted movement. A player counts as stuck while GoToAndStopping
    /// is set together with InActive, CustomAction0 or a state lock. The first sighting records the
    /// time, and 10 continuous seconds trigger a release: first seen at t=50, released on the first
    /// tick at or after t=60.
    /// </summary>
    private static void GeneralPlayerStabilityTick()
    {
        // Any pause condition clears every timer, so time spent in transitions, conversations,
        // menus or at time scale 0 never counts toward the 10 seconds.
        if (PlayerFarming.players == null || MMTransition.IsPlaying || MMConversation.isPlaying || LetterBox.IsPlaying || Mathf.Approximately(Time.timeScale, 0f) || CoopMenuOverlaySession.HasActiveSessions || IsTempleBusyForExit()) { _suspiciousPlayerStateSince.Clear(); return; }
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy || player.state == null || TransitionVotePlayerState.IsHidden(player) || IsLikelyLegitDownedState(player)) continue;
            bool suspicious = player.GoToAndStopping && (player.state.CURRENT_STATE == StateMachine.State.InActive || player.state.CURRENT_STATE == StateMachine.State.CustomAction0 || player.state.LockStateChanges);
            if (!suspicious) { _suspiciousPlayerStateSince.Remove(player.playerID); continue; }
            if (!_suspiciousPlayerStateSince.TryGetValue(player.playerID, out float since)) { _suspiciousPlayerStateSince[player.playerID] = Time.unscaledTime; continue; }
            if (Time.unscaledTime - since < 10f) continue;
            try
            {
                player.AbortGoTo(false);
                player.GoToAndStopping = false;
                player.state.LockStateChanges = false;
                player.state.CURRENT_STATE = StateMachine.State.Idle;
                _suspiciousPlayerStateSince.Remove(player.playerID);
                Plugin.Log.LogWarning($"[Stability] Released stale scripted movement for P{player.playerID + 1} after 10 seconds.");
            }
            catch { }
        }
    }

    /// <summary>
    /// Called from the Lamb heartbeat. No enemy-group patch is registered and nothing in the code
    /// says what it should change, so it does nothing.
    /// </summary>
    private static void EnemyGroupsChance_InitEnemies_Prefix()
    {
    }

    /// <summary>
    /// Runs for every player's update. The Lamb's update drives the global heartbeat (conversation
    /// release every 0.1 s, stability and controller checks every 0.5 s, auto-respawn every 1 s),
    /// while extra players maintain their own watchdog, camera and colours.
    /// </summary>
    public static void PlayerFarming_Update_Camera(PlayerFarming __instance)
    {
        if (__instance.isLamb)
        {
            EnemyGroupsChance_InitEnemies_Prefix();
            CoopConversationSession.Tick();
            CoopEmergencyEscape.Tick();
            if (Time.unscaledTime >= _nextConversationFreedomAt) { _nextConversationFreedomAt = Time.unscaledTime + 0.1f; ReleasePlayersForPersonalConversation(); }
            // Each interval is scheduled from the time of the run, so a late frame delays the next
            // run rather than causing a catch-up burst.
            if (CoopManager.CoopActive && Time.unscaledTime >= _nextAliveAnimationWatchdogAt && PlayerFarming.players != null)
            {
                _nextAliveAnimationWatchdogAt = Time.unscaledTime + DelayedReviveRespawnInitialDelay;
                foreach (PlayerFarming player in PlayerFarming.players) { FixAlivePlayerVisual(player); EnsureFaithAmmoVisible(player); }
            }
            if (CoopManager.CoopActive && Time.unscaledTime >= _nextGeneralStabilityAt)
            {
                _nextGeneralStabilityAt = Time.unscaledTime + 0.5f;
                GeneralPlayerStabilityTick();
            }
        }

        // Hidden players stop here. The Lamb's first block above has already run, so global ticks
        // continue even while the Lamb is hidden.
        if (TransitionVotePlayerState.IsHidden(__instance))
            return;

        if (__instance.isLamb)
        {
            // Re-check authored room metadata in the player loop while in a dungeon.
            if (CoopManager.CoopActive && GameManager.IsDungeon(PlayerFarming.Location))
            {
                LogDungeonRoomTypeIfChanged();
                TryQueueDungeonRoomStabilize("LambHeartbeat");
            }

            // Extremely comprehensive controller checking to ensure no invisible inputs.
            if (CoopManager.CoopActive && Time.unscaledTime >= _nextControllerHealHeartbeatAt)
            {
                _nextControllerHealHeartbeatAt = Time.unscaledTime + 0.5f;
                ClearFalseKnockedOutStatesForAll("LambHeartbeat");
                AggressiveControllerOwnershipHeartbeat("LambHeartbeat");
            }

            if (CoopManager.CoopActive && Time.unscaledTime >= _nextPostReviveRaceGuardHeartbeatAt)
            {
                _nextPostReviveRaceGuardHeartbeatAt = Time.unscaledTime + PostReviveRaceGuardPollInterval;
                ProcessPostReviveRaceGuards("LambHeartbeat");
            }

            // Try to seed missing extra slots.
            if (CoopManager.CoopActive && Time.unscaledTime >= _nextAutoRespawnHeartbeatAt)
            {
                _nextAutoRespawnHeartbeatAt = Time.unscaledTime + 1.0f;
                // Desired slots are refreshed from the active players before the respawn attempt,
                // so a slot that is currently present stays eligible if it later disappears.
                RefreshDesiredExtraSlotsFromActivePlayers();
                TryAutoRespawnMissingExtraSlots("LambHeartbeat");
            }
        }
        else
        {
            int pid = __instance.playerID;
            // Only playerID 2 and above get the extra-player work below; playerID 1 gets none of
            // it from this method.
            if (pid < 2 || !__instance.gameObject.activeSelf || GameManager.GetInstance() == null)
                return;

            if (CoopManager.CoopActive)
            {
                float nextWatchdogAt;
                // A slot with no entry is checked right away.
                if (!_nextExtraFalseDownedWatchdogAt.TryGetValue(pid, out nextWatchdogAt))
                    nextWatchdogAt = 0f;

                if (Time.unscaledTime >= nextWatchdogAt)
                {
                    if (IsFalseDownedVisualStateForExtra(__instance))
                    {
                        // After clearing a false downed state, the slot is checked again in 0.75
                        // s; a healthy slot is checked again in 0.2 s.
                        _nextExtraFalseDownedWatchdogAt[pid] = Time.unscaledTime + 0.75f;
                        ForceReviveVisualState(__instance, $"PlayerUpdate.Watchdog(slot={pid})");
                        SnapSpawnedPlayerToAwakeIdle(__instance, $"PlayerUpdate.Watchdog(slot={pid})");
                        QueuePostReviveHardReset(__instance, $"PlayerUpdate.Watchdog(slot={pid})");
                        Plugin.Log.LogWarning($"[MP] Watchdog cleared false downed state for playerID={pid} (HP={__instance.health.CurrentHP:0.00})");
                    }
                    else
                    {
                        _nextExtraFalseDownedWatchdogAt[pid] = Time.unscaledTime + 0.2f;
                    }
                }
            }

            // Ensure camera follows extra players.
            if (!MMTransition.IsPlaying && !LetterBox.IsPlaying && !MMConversation.isPlaying)
            {
                // Outside transitions, letterboxes and conversations, the extra player's camera
                // bone is added to the camera if it is missing.
                if (!GameManager.GetInstance().CameraContains(__instance.CameraBone))
                    GameManager.GetInstance().AddToCamera(__instance.CameraBone, 0.1f);
            }

            // Colour-code HUD elements for extra players.
            if (pid < Plugin.IndicatorColors.Length)
            {
                Color indicatorColor = Plugin.IndicatorColors[pid];
                string numStr = (pid + 1).ToString();

                HUD_Hearts hud = __instance.hudHearts;

                // A HUD bound to a different player is ignored, so this player's Fervour and icon
                // never change another player's HUD.
                if (hud != null && hud.playerFarming != __instance)
                {
                    hud = null;
                }

                if (hud != null)
                {
                    SyncFaithAmmoForOwner(__instance, hud, "PlayerUpdateSync", false);
                }

                ApplyIndicator(__instance, pid);

                // Halo sprite (the ring behind the goat).
                SpriteRenderer haloSR = FindHaloSR(__instance, pid);
                if (haloSR != null)
                {
                    Sprite targetHaloSprite = GetHaloSprite(pid);
                    if (targetHaloSprite != null && haloSR.sprite != targetHaloSprite)
                        haloSR.sprite = targetHaloSprite;
                    // The halo is reset to white, so any tint comes from its sprite alone.
                    haloSR.color = Color.white;
                }

                if (hud != null && hud.coopIndicatorIcon != null)
                {
                    CoopIndicatorIcon icon = hud.coopIndicatorIcon;

                    // Tint the goat head image.
                    if (icon.GoatImage != null)
                        icon.GoatImage.color = indicatorColor;

                    // Set the player number label.
                    if (icon.UserName != null)
                        icon.UserName.text = numStr;
                }

                // Tint the Spine goat body (playerID 2+) unless a custom skin keeps its own colours.
                if (pid < Plugin.GoatColors.Length
                    && !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(__instance)
                    && __instance.Spine != null
                    && __instance.Spine.skeleton != null)
                {
                    // GoatColors has its own bounds check and sets alpha too, unlike the indicator
                    // tints below, which change only RGB.
                    __instance.Spine.skeleton.R = Plugin.GoatColors[pid].r;
                    __instance.Spine.skeleton.G = Plugin.GoatColors[pid].g;
                    __instance.Spine.skeleton.B = Plugin.GoatColors[pid].b;
                    __instance.Spine.skeleton.A = Plugin.GoatColors[pid].a;
                }

                if (__instance.CoopIndicatorGoat != null)
                {
                    foreach (SkeletonGraphic sg in __instance.CoopIndicatorGoat.GetComponentsInChildren<SkeletonGraphic>(true))
                    {
                        if (sg.Skeleton != null)
                        {
                            sg.Skeleton.R = indicatorColor.r;
                            sg.Skeleton.G = indicatorColor.g;
                            sg.Skeleton.B = indicatorColor.b;
                        }
                    }
                }

                if (hud != null && hud.faithAmmo != null)
                {
                    // Searches the Fervour hierarchy, inactive children included, for objects
                    // whose names start with "CoopIndicatorIcon", and tints their Spine graphics.
                    foreach (Transform t in hud.faithAmmo.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.gameObject.name.StartsWith("CoopIndicatorIcon"))
                        {
                            foreach (SkeletonGraphic sg in t.GetComponentsInChildren<SkeletonGraphic>(true))
                            {
                                if (sg.Skeleton != null)
                                {
                                    sg.Skeleton.R = indicatorColor.r;
                                    sg.Skeleton.G = indicatorColor.g;
                                    sg.Skeleton.B = indicatorColor.b;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only in a dungeon with a curse equipped, this makes sure the Fervour bar is shown. It
    /// reactivates the object and its container and restores a collapsed scale (length below 0.1)
    /// to one.
    /// </summary>
    private static void EnsureFaithAmmoVisible(PlayerFarming player)
    {
        if (player == null) return;
        if (!GameManager.IsDungeon(PlayerFarming.Location)) return;
        if (player.currentCurse == EquipmentType.None) return;
        FaithAmmo ammo = GetCanonicalFaithAmmo(player);
        if (ammo == null || ammo.gameObject == null) return;
        if (!ammo.gameObject.activeSelf) ammo.gameObject.SetActive(true);
        if (ammo.transform.localScale.sqrMagnitude < 0.01f) ammo.transform.localScale = Vector3.one;
        if (ammo.Container != null && !ammo.Container.activeSelf) ammo.Container.SetActive(true);
        ForceRefreshFaithAmmoUI(ammo, "visibility watchdog");
    }

    /// <summary>
    /// Removes the keyboard and mouse from Rewired players 1 to MAX_PLAYERS − 1 and makes sure
    /// player 0 holds both, so only the main player gets keyboard and mouse input.
    /// </summary>
    private static void EnforceKeyboardOwnership()
    {
        Keyboard keyboard = ReInput.controllers.Keyboard;
        Mouse mouse = ReInput.controllers.Mouse;

        for (int playerID = 1; playerID < Plugin.MAX_PLAYERS; playerID++)
        {
            var rPlayer = RewiredInputManager.GetPlayer(playerID);
            if (rPlayer != null)
            {
                if (keyboard != null) rPlayer.controllers.RemoveController(keyboard);
                if (mouse != null) rPlayer.controllers.RemoveController(mouse);
                rPlayer.controllers.hasKeyboard = false;
                rPlayer.controllers.hasMouse = false;
            }
        }

        Player rMainPlayer = RewiredInputManager.GetPlayer(0);
        if (rMainPlayer != null)
        {
            if (keyboard != null && !rMainPlayer.controllers.ContainsController(keyboard))
                rMainPlayer.controllers.AddController(keyboard, true);
            if (mouse != null && !rMainPlayer.controllers.ContainsController(mouse))
                rMainPlayer.controllers.AddController(mouse, true);
            rMainPlayer.controllers.hasKeyboard = true;
            rMainPlayer.controllers.hasMouse = true;
        }
    }

    /// <summary>
    /// Reads the icon's animate-on-damage flag through reflection. It defaults to true when the
    /// field is unknown, the read throws or the value is not a bool; a null icon gives false.
    /// </summary>
    private static bool ShouldAnimateIndicatorOnDamage(CoopIndicatorIcon icon)
    {
        if (icon == null) return false;

        if (_coopIndicatorAnimateOnDamagedField == null) return true;

        try
        {
            object raw = _coopIndicatorAnimateOnDamagedField.GetValue(icon);
            if (raw is bool b) return b;
        }
        catch {}

        return true;
    }

    /// <summary>
    /// Returns the indicator icon from the owner's HUD, otherwise from the matching entry in the
    /// players list. Returns null when neither has one.
    /// </summary>
    private static CoopIndicatorIcon ResolveCanonicalIndicatorIcon(PlayerFarming owner)
    {
        if (owner == null) return null;

        if (owner.hudHearts != null && owner.hudHearts.coopIndicatorIcon != null)
            return owner.hudHearts.coopIndicatorIcon;

        if (PlayerFarming.players != null)
        {
            foreach (var candidate in PlayerFarming.players)
            {
                if (candidate == null || candidate != owner) continue;
                if (candidate.hudHearts != null && candidate.hudHearts.coopIndicatorIcon != null)
                    return candidate.hudHearts.coopIndicatorIcon;
            }
        }

        return null;
    }
}
