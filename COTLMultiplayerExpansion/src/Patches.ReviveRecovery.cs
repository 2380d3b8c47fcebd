/*
 * Brings co-op players back to a normal awake state after spawns and revives, and keeps a living
 * player from sliding back into a downed look. A coroutine places extra players (slot 2 and up)
 * beside the host after they spawn, waits out spawn locks, and restores their colour, camera
 * target, podium ownership and heart bar before waking them. Waking goes through
 * EnsurePlayerAwakeAfterRespawn, which picks a target HP, raises health capacity by reflection
 * when needed, queues at most one hard-reset coroutine per slot and arms a timed race guard.
 * ProcessPostReviveRaceGuards then walks the armed slots, throttled by per-slot timestamps on
 * unscaled time, and forces awake visuals on any living player who still looks downed. Most engine
 * reads are wrapped in try/catch, so an exception counts as "no".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Lamb.UI;
using MMTools;
using Spine.Unity;
using UnityEngine;
using Unify;
using UnityEngine.SceneManagement;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Slots waiting for ApplyVisualDelayed to finish. Every exit path of that coroutine
        /// removes the slot from this set and from the animation map below.
        /// </summary>
        private static readonly HashSet<int>                      _pendingSpawnSlots     = new HashSet<int>();
        /// <summary>
        /// Per slot, whether the pending spawn should keep the game's animated spawn. A missing
        /// entry reads as false, which means the renderer is hidden and the player is snapped into
        /// place.
        /// </summary>
        private static readonly Dictionary<int, bool>             _pendingSpawnUseAnimation = new Dictionary<int, bool>();
        /// <summary>
        /// Slots that already have a post-revive hard-reset coroutine queued.
        /// QueuePostReviveHardReset checks this set so the same slot never gets a second coroutine.
        /// </summary>
        private static readonly HashSet<int>                      _postReviveHardResetSlots = new HashSet<int>();
        /// <summary>
        /// Reference HP for non-sacrificial wakes. GetReviveWakeHealth clamps it into the range 1
        /// to 2, and treats NaN or a value of zero or less as 1.
        /// </summary>
        private static          float                             _lastObservedWakeHealth = 1f;
        /// <summary>
        /// NaN means no sacrificial wake HP has been recorded yet. GetReviveWakeHealth then falls
        /// back to _lastObservedWakeHealth.
        /// </summary>
        private static          float                             _lastObservedSacrificialWakeHealth = float.NaN;
        /// <summary>
        /// Per slot, the Time.unscaledTime before which the race guard skips that slot. It is
        /// pushed forward during conversations and after each correction.
        /// </summary>
        private static readonly Dictionary<int, float>            _nextExtraFalseDownedWatchdogAt = new Dictionary<int, float>();
        /// <summary>
        /// Per slot, the unscaled time at which the race guard expires. ArmPostReviveRaceGuard only
        /// ever moves this value later, and ProcessPostReviveRaceGuards removes it once it has
        /// passed or once the player is outside a dungeon.
        /// </summary>
        private static readonly Dictionary<int, float>            _postReviveRaceGuardUntil = new Dictionary<int, float>();
        /// <summary>
        /// A second per-slot throttle on forced corrections. It is set to 1.1 s after a hard
        /// correction and 0.5 s after a soft one, and is cleared whenever the player is seen awake.
        /// </summary>
        private static readonly Dictionary<int, float>            _nextPostReviveForceApplyAt = new Dictionary<int, float>();

        /// <summary>
        /// Offsets from the host, indexed by slot number. Only slots 2 and 3 pass the `slot &lt;
        /// Length` checks, so they land 0.3 units to the host's left and right on x. Entries 0 and
        /// 1 are never used here, because slots below 2 return early.
        /// </summary>
        private static readonly Vector3[] InitialSpawnOffsets = new Vector3[]
        {
            new Vector3(-0.6f, 0f, 0f),
            new Vector3( 0.6f, 0f, 0f),
            new Vector3(-0.3f, 0f, 0f),
            new Vector3( 0.3f, 0f, 0f),
        };

        /// <summary>
        /// Health type that the FieldInfo, PropertyInfo and MethodInfo cache below was built for. A
        /// Health object of a different runtime type rebuilds the whole cache, so only one type is
        /// cached at a time.
        /// </summary>
        private static Type _cachedHealthReflectionType                = null;
        /// <summary>
        /// The reflection lookups below may stay null when no member matches. Each setter and
        /// raiser checks for null before use.
        /// </summary>
        private static FieldInfo _healthInvincibleField                 = null;
        private static FieldInfo _healthUntouchableField                = null;
        private static FieldInfo _healthIgnoreProjectilesField          = null;
        private static FieldInfo _healthMaxHpField                      = null;
        private static FieldInfo _healthTotalHpField                    = null;
        private static PropertyInfo _healthIgnoreProjectilesProperty    = null;
        private static PropertyInfo _healthMaxHpProperty                = null;
        private static PropertyInfo _healthTotalHpProperty              = null;
        private static MethodInfo _healthClearAllStasisEffectsMethod    = null;
        /// <summary>
        /// Seconds the race guard skips a slot while a conversation or letterbox is playing, or
        /// after a soft correction.
        /// </summary>
        private const float DelayedReviveRespawnInitialDelay = 0.35f;
        /// <summary>
        /// Poll step for finding the spawned player, and the skip time after a player is seen
        /// awake. While polling for the player, 10 s at 0.2 s steps allows up to 50 polls.
        /// </summary>
        private const float DelayedReviveRespawnPollInterval = 0.2f;

        // Track podium clones per extra player slot so they can be destroyed on disconnect
        private static readonly Dictionary<int, List<Interaction_WeaponSelectionPodium>> _podiumClones
            = new Dictionary<int, List<Interaction_WeaponSelectionPodium>>();

        // Track extra HUD heart bar rectTransforms per slot (not part of HUD_Hearts list)
        private static readonly Dictionary<int, GameObject> _extraHeartBars
            = new Dictionary<int, GameObject>();

        /// <summary>
        /// Coroutine run after a player slot spawns. Slots 0 and 1 only clear their pending
        /// entries. Extra slots are found, hidden, placed beside the host, unhidden, coloured,
        /// added to the camera, woken, and bound to their podium clones and heart bar.
        /// </summary>
        private static IEnumerator ApplyVisualDelayed(int slot)
        {
            // Host (slot 0) and Client (slot 1) don't need this delayed visual setup.
            if (slot < 2)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                yield break;
            }

            // The player object may not exist yet when the coroutine starts, so the loop scans
            // PlayerFarming.players by playerID until it appears or 10 s of polling has passed.
            PlayerFarming player = null;
            float waited = 0f;
            while (player == null && waited < 10f)
            {
                foreach (var p in PlayerFarming.players)
                    if (p != null && p.playerID == slot) { player = p; break; }
                if (player == null) { yield return new WaitForSeconds(DelayedReviveRespawnPollInterval); waited += DelayedReviveRespawnPollInterval; }
            }
            if (player == null)
            {
                Plugin.Log.LogWarning($"ApplyVisualDelayed: gave up waiting for playerID={slot}");
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                yield break;
            }

            // TryGetValue leaves useAnimatedSpawn false when the slot has no entry.
            bool useAnimatedSpawn = false;
            _pendingSpawnUseAnimation.TryGetValue(slot, out useAnimatedSpawn);
            bool inDungeon = GameManager.IsDungeon(PlayerFarming.Location);
            // The mesh renderer is hidden for non-animated spawns so the player is not drawn at
            // its old position before the snap. It is shown again after the final placement.
            MeshRenderer meshR = null;
            if (slot >= 2 && player.Spine != null)
            {
                meshR = player.Spine.GetComponent<MeshRenderer>();
                if (!useAnimatedSpawn && meshR != null && meshR.enabled)
                    meshR.enabled = false;
            }

            // Places the player beside the host right away. Inside a dungeon with an animated
            // spawn, the game's own spawn placement is left alone.
            if (slot >= 2 && PlayerFarming.Instance != null && slot < InitialSpawnOffsets.Length)
            {
                // Keep vanilla animated spawn inside the dungeon.
                if (!useAnimatedSpawn || !inDungeon)
                    player.transform.position = PlayerFarming.Instance.transform.position + InitialSpawnOffsets[slot];
            }

            // Dungeon and overworld wait for different things: here the spawned player's own lock,
            // in the overworld only the host's spawn animation.
            if (slot >= 2 && inDungeon)
            {
                // In dungeon respawns, wait for the spawned player's own spawn lock to end
                // before handing control back.
                const float waitLimit = 8f;
                // `w` advances by 0.1 per iteration rather than by measured time, so the limit is
                // about 80 waits of 0.1 s. A null state machine ends the wait at once.
                for (float w = 0f; w < waitLimit; w += 0.1f)
                {
                    if (player.state == null)
                        break;

                    var spawnState = player.state.CURRENT_STATE;
                    // The wait ends as soon as state changes are unlocked and the state is neither
                    // the spawn animation nor sleep.
                    if (!player.state.LockStateChanges &&
                        spawnState != StateMachine.State.SpawnAnimationNoWeapon &&
                        spawnState != StateMachine.State.Sleeping)
                        break;

                    yield return new WaitForSeconds(0.1f);
                }

                // One extra frame before the final snap, so any position change made by the game
                // on the frame the lock ends is overwritten. In this branch inDungeon is true, so
                // the snap happens only for non-animated spawns.
                yield return null;
                if ((!useAnimatedSpawn || !inDungeon) && PlayerFarming.Instance != null && slot < InitialSpawnOffsets.Length)
                    player.transform.position = PlayerFarming.Instance.transform.position + InitialSpawnOffsets[slot];
            }
            else
            {
                // Original overworld flow: wait for host and position additional spawns.
                const float waitLimit = 0.4f;   // max 0.4s
                // Waits at most 0.4 s in 0.1 s steps for the host to leave SpawnAnimationNoWeapon,
                // then snaps the extra player beside the host whether or not the host has left it.
                float waitHost = 0f;
                while (waitHost < waitLimit)
                {
                    if (PlayerFarming.Instance != null && PlayerFarming.Instance.state != null &&
                        PlayerFarming.Instance.state.CURRENT_STATE != StateMachine.State.SpawnAnimationNoWeapon)
                        break;
                    yield return new WaitForSeconds(0.1f);
                    waitHost += 0.1f;
                }

                yield return null;
                if (slot < InitialSpawnOffsets.Length && PlayerFarming.Instance != null)
                    player.transform.position = PlayerFarming.Instance.transform.position + InitialSpawnOffsets[slot];
            }

            // Shows the renderer again only when it is disabled here, whether this code hid it or
            // it was already off.
            if (slot >= 2 && meshR != null && !meshR.enabled)
                meshR.enabled = true;

            // Sacrificial extra players get their final colour here rather than
            // in the poller. Skip custom Spine characters that already carry their own 
            // colouring profile (for example Momocat), otherwise we wash out their
            // manifest-driven palette.
            if (slot < Plugin.GoatColors.Length &&
                !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(player) &&
                player.Spine != null && player.Spine.skeleton != null)
            {
                // Channels are copied one by one onto the Spine skeleton, so the tint covers the
                // whole character.
                player.Spine.skeleton.R = Plugin.GoatColors[slot].r;
                player.Spine.skeleton.G = Plugin.GoatColors[slot].g;
                player.Spine.skeleton.B = Plugin.GoatColors[slot].b;
                player.Spine.skeleton.A = Plugin.GoatColors[slot].a;
            }

            // A weight of 0.1 adds the player's camera bone to the shared camera framing.
            if (GameManager.GetInstance() != null)
                GameManager.GetInstance().AddToCamera(player.CameraBone, 0.1f);

            // Wakes the player only if it still looks downed or the reason marks a sacrificial
            // revive. Extra slots are then also released from any leftover spawn lock.
            EnsurePlayerAwakeAfterRespawn(player, $"ApplyVisualDelayed(slot={slot})");
            if (slot >= 2)
                EnsureExtraSpawnStateUnlocked(player, $"ApplyVisualDelayed(slot={slot})");

            // Set correct PlayerID + ownerPlayer on any cloned podiums for this slot.
            if (_podiumClones.TryGetValue(slot, out var clones))
            {
                // Clones tracked for this slot get this player as owner and are forced
                // interactable again. Null entries left by destroyed objects are skipped.
                foreach (var p in clones)
                {
                    if (p != null)
                    {
                        EnsurePodiumCloneOwner(p, slot, player, forceInteractable: true);
                        Plugin.Log.LogInfo($"[MP] Refreshed podium clone state for slot {slot} on {p.name}");
                    }
                }
            }

            // The player's own hudHearts is used only when that bar points back at this player.
            // Otherwise the slot's extra heart bar is tried, and it is adopted only if it also
            // belongs to this player.
            HUD_Hearts hearts = player.hudHearts;
            if (hearts != null && hearts.playerFarming != player)
            {
                Plugin.Log.LogWarning($"[MP] ApplyVisualDelayed: stale hudHearts owner for slot {slot}, skipping direct faithAmmo init");
                hearts = null;
            }
            if (hearts == null && _extraHeartBars.TryGetValue(slot, out var heartBar) && heartBar != null)
            {
                HUD_Hearts heartsComp = heartBar.GetComponent<HUD_Hearts>();
                if (heartsComp != null && heartsComp.playerFarming == player)
                {
                    hearts = heartsComp;
                    player.hudHearts = heartsComp;
                }
            }
            // Faith ammo is synced only when a heart bar owned by this player was found. With no
            // matching bar the step is skipped, and only the earlier stale-owner case logs a
            // warning.
            if (slot >= 2 && hearts != null)
                SyncFaithAmmoForOwner(player, hearts, $"ApplyVisualDelayed(slot={slot})", true);

            // Clearing the pending entries last means the slot stays marked as pending for the
            // whole time the coroutine is waiting.
            _pendingSpawnSlots.Remove(slot);
            _pendingSpawnUseAnimation.Remove(slot);
            Plugin.Log.LogInfo($"ApplyVisualDelayed done for slot {slot}");
        }

        /// <summary>
        /// Returns true when the game reports a dungeon location, or when the active scene name
        /// contains "Dungeon" ignoring case. Any exception while reading the scene is treated as
        /// not a dungeon.
        /// </summary>
        private static bool IsDungeonContextLikely()
        {
            if (GameManager.IsDungeon(PlayerFarming.Location))
                return true;

            try
            {
                string sceneName = SceneManager.GetActiveScene().name;
                if (!string.IsNullOrEmpty(sceneName) && sceneName.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Broad set of states a revived player can get stuck in, including cinematic and
        /// idle-animation states. CoopReviving is matched by its name through ToString, so the
        /// check compiles even when that enum member does not exist and then simply never matches.
        /// </summary>
        private static bool IsReviveDesyncState(StateMachine.State st)
        {
            return st == StateMachine.State.SpawnAnimationNoWeapon ||
                   st == StateMachine.State.Sleeping ||
                   st == StateMachine.State.Meditate ||
                   st == StateMachine.State.Spin ||
                   string.Equals(st.ToString(), "CoopReviving", StringComparison.Ordinal) ||
                   st == StateMachine.State.HeartAttack ||
                   st == StateMachine.State.KnockedOut ||
                   st == StateMachine.State.Spawning ||
                   st == StateMachine.State.CustomAnimation ||
                   st == StateMachine.State.CustomIdle ||
                   st == StateMachine.State.Scrying ||
                   st == StateMachine.State.Dead ||
                   st == StateMachine.State.GameOver ||
                   st == StateMachine.State.Resurrecting;
        }

        /// <summary>
        /// Narrower set used where a state must mean "truly downed or being revived". It leaves out
        /// sleep, meditation, spin and the custom animation states, so scripted awake states are
        /// not overridden.
        /// </summary>
        private static bool IsHardDownedOrReviveState(StateMachine.State st)
        {
            return st == StateMachine.State.HeartAttack ||
                   string.Equals(st.ToString(), "CoopReviving", StringComparison.Ordinal) ||
                   st == StateMachine.State.KnockedOut ||
                   st == StateMachine.State.Spawning ||
                   st == StateMachine.State.Scrying ||
                   st == StateMachine.State.Dead ||
                   st == StateMachine.State.GameOver ||
                   st == StateMachine.State.Resurrecting;
        }

        /// <summary>
        /// True only for an extra player (not the Lamb, ID 2 or higher) who has HP above zero, no
        /// enemies in Health.team2, no sign of a legitimate down, and still reads knocked out or
        /// HeartAttack. A failed HP read returns false.
        /// </summary>
        private static bool IsFalseDownedVisualStateForExtra(PlayerFarming player)
        {
            if (player == null || player.isLamb || player.playerID < 2)
                return false;

            try
            {
                if (player.health == null || player.health.CurrentHP <= 0f)
                    return false;
            }
            catch
            {
                return false;
            }

            try
            {
                // Any living enemy in team2 counts as active combat, and the function then never
                // reports a false down.
                if (Health.team2 != null && Health.team2.Count > 0)
                    return false;
            }
            catch
            {
            }

            if (IsLikelyLegitDownedState(player))
                return false;

            bool knockedOut = false;
            try { knockedOut = player.IsKnockedOut; } catch { }
            if (!knockedOut)
            {
                try { knockedOut = player.state != null && player.state.CURRENT_STATE == StateMachine.State.HeartAttack; } catch { }
            }

            return knockedOut;
        }

        /// <summary>
        /// Decides whether a down is real. A hard downed or revive state always counts. A
        /// knocked-out flag counts only with an enabled revive interaction, a Sleeping state or HP
        /// at zero or below.
        /// </summary>
        private static bool IsLikelyLegitDownedState(PlayerFarming player)
        {
            if (player == null)
                return false;

            bool hasRevive = false;
            try
            {
                Interaction_CoopRevive revive = player.GetComponent<Interaction_CoopRevive>();
                hasRevive = revive != null && revive.enabled;
            }
            catch
            {
            }

            bool hasState = false;
            // Idle is only a placeholder; hasState records whether the state was really read, so a
            // failed read never counts as Idle.
            StateMachine.State state = StateMachine.State.Idle;
            try
            {
                if (player.state != null)
                {
                    state = player.state.CURRENT_STATE;
                    hasState = true;
                }
            }
            catch
            {
            }

            if (hasState && IsHardDownedOrReviveState(state))
                return true;

            bool knockedOut = false;
            try { knockedOut = player.IsKnockedOut; } catch { }
            // With no hard state and no knocked-out flag, the player is treated as not downed.
            if (!knockedOut)
                return false;

            if (hasRevive)
                return true;

            if (hasState && state == StateMachine.State.Sleeping)
                return true;

            try
            {
                if (player.health != null && player.health.CurrentHP <= 0f)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Idle is forced only out of hard downed or revive states. Awake scripted states such as
        /// CustomAnimation or Sleeping return false.
        /// </summary>
        private static bool ShouldForceIdleForSpawnUnlock(StateMachine.State st)
        {
            // Do not clobber valid awake cinematic/scripted states on normal extra players.
            return IsHardDownedOrReviveState(st);
        }

        /// <summary>
        /// Returns false for a missing player, missing health or HP at zero or below, so only
        /// living players count as desynced. Otherwise the knocked-out flag or any state in
        /// IsReviveDesyncState is enough.
        /// </summary>
        private static bool IsLikelyReviveDesyncState(PlayerFarming player)
        {
            if (player == null || player.health == null || player.health.CurrentHP <= 0f)
                return false;

            if (player.IsKnockedOut)
                return true;

            try
            {
                if (player.state != null && IsReviveDesyncState(player.state.CURRENT_STATE))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True when any of four signals shows a down: HP at zero or below, the knocked-out flag,
        /// an enabled revive interaction, or a hard downed state. Unlike the desync checks, a dead
        /// player also needs recovery. Only the revive-component and state reads are guarded
        /// against exceptions.
        /// </summary>
        private static bool NeedsWakeRecovery(PlayerFarming player)
        {
            if (player == null || player.health == null)
                return false;

            bool dead = player.health.CurrentHP <= 0f;
            bool knockedOut = player.IsKnockedOut;
            bool hasRevive = false;
            bool reviveState = false;

            try
            {
                Interaction_CoopRevive revive = player.GetComponent<Interaction_CoopRevive>();
                hasRevive = revive != null && revive.enabled;
            }
            catch
            {
            }

            try
            {
                if (player.state != null)
                    reviveState = IsHardDownedOrReviveState(player.state.CURRENT_STATE);
            }
            catch
            {
            }

            return dead || knockedOut || hasRevive || reviveState;
        }

        /// <summary>
        /// Skips the Lamb and inactive objects, and returns on the first other player that needs
        /// recovery.
        /// </summary>
        private static bool AnyNonLambPlayerNeedsWakeRecovery()
        {
            if (PlayerFarming.players == null)
                return false;

            foreach (var possibleCandidate in PlayerFarming.players)
            {
                if (possibleCandidate == null || possibleCandidate.isLamb ||
                    possibleCandidate.gameObject == null || !possibleCandidate.gameObject.activeInHierarchy)
                    continue;

                if (NeedsWakeRecovery(possibleCandidate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the HP to wake a player with. For example, a non-sacrificial reason with last
        /// observed HP 3 gives Clamp(3, 1, 2) = 2, and one with 0.5 gives 1. A wake-all reason
        /// always gives 1. A sacrificial reason with no sacrificial value recorded and last HP 3
        /// gives Max(2, 3) = 3; for an extra slot, a slot-1 player at 4 HP lifts that to 4.
        /// </summary>
        private static float GetReviveWakeHealth(PlayerFarming player, string reason)
        {
            bool wakeAllReason = IsWakeAllRespawnReason(reason);
            bool sacrificialReviveFlow = IsSacrificialReviveFlowReason(reason);
            float referenceHealth = _lastObservedWakeHealth;
            // A sacrificial value is used only when it is a real positive number; otherwise the
            // general reference stays in place.
            if (sacrificialReviveFlow)
            {
                float sacrificialHealth = _lastObservedSacrificialWakeHealth;
                if (!float.IsNaN(sacrificialHealth) && sacrificialHealth > 0f)
                    referenceHealth = sacrificialHealth;
            }
            if (float.IsNaN(referenceHealth) || referenceHealth <= 0f)
                referenceHealth = 1f;
            if (!sacrificialReviveFlow)
                return wakeAllReason ? 1f : Mathf.Clamp(referenceHealth, 1f, 2f);

            // The Lamb, slots below 2 and a null player get the sacrificial floor of 2 without
            // looking at slot 1.
            if (player == null || player.isLamb || player.playerID < 2)
                return Mathf.Max(2f, referenceHealth);

            float targetHealth = Mathf.Max(2f, referenceHealth);
            try
            {
                PlayerFarming slotOnePlayer = FindActivePlayerBySlot(1);
                if (slotOnePlayer != null && slotOnePlayer.health != null)
                {
                    float slotOneHealth = slotOnePlayer.health.CurrentHP;
                    if (slotOneHealth > targetHealth)
                        targetHealth = slotOneHealth;
                }
            }
            catch
            {
            }

            return Mathf.Max(2f, targetHealth);
        }

        /// <summary>
        /// Wakes the player with the HP from GetReviveWakeHealth, makes sure current HP reaches
        /// that target, clears the knocked-out flag, unlocks spawn state and queues the hard reset.
        /// A player who needs no wake and has no sacrificial reason is left untouched.
        /// </summary>
        private static void EnsurePlayerAwakeAfterRespawn(PlayerFarming player, string reason)
        {
            if (player == null)
                return;

            bool sacrificialReviveFlow = IsSacrificialReviveFlowReason(reason);
            bool wakeNeeded = NeedsWakeRecovery(player);
            if (!wakeNeeded && !sacrificialReviveFlow)
                return;

            float targetHealth = GetReviveWakeHealth(player, reason);
            if (wakeNeeded)
            {
                try
                {
                    // The wake call runs only when a down was detected. Its exceptions are
                    // swallowed so the manual HP and flag fixes below still run.
                    CoopManager.WakeKnockedOutPlayer(player, targetHealth, null, Interaction_HeartPickupBase.HeartPickupType.SPIRIT_HEART, false);
                }
                catch
                {
                }
            }

            try
            {
                if (player.health != null)
                {
                    // Capacity is raised before HP is set so the assignment has room to reach the
                    // target. The warning that follows logs an extra player whose HP still ended
                    // more than 0.01 below the target.
                    if (sacrificialReviveFlow)
                        TryRaiseHealthCapacity(player.health, targetHealth);
                    if (player.health.CurrentHP < targetHealth)
                        player.health.HP = targetHealth;
                    if (sacrificialReviveFlow && player.playerID >= 2 && player.health.CurrentHP + 0.01f < targetHealth)
                        Plugin.Log.LogWarning($"[MP] Sacrificial wake health clamp suspected for playerID={player.playerID}: hp={player.health.CurrentHP:0.00}, target={targetHealth:0.00} ({reason})");
                }
            }
            catch
            {
            }

            // The flag is cleared directly as well, so the player is no longer marked knocked out
            // even when the wake call threw or was skipped.
            player.IsKnockedOut = false;
            EnsureExtraSpawnStateUnlocked(player, reason);
            QueuePostReviveHardReset(player, reason);
            Plugin.Log.LogInfo($"[MP] Cleared downed state for playerID={player.playerID} ({reason})");
        }

        /// <summary>
        /// Slots 1 to MAX_PLAYERS-1 only, not the Lamb, and only while a CoopManager instance
        /// exists to host the coroutine. The race guard is re-armed on every call, even when a
        /// reset is already queued.
        /// </summary>
        private static void QueuePostReviveHardReset(PlayerFarming player, string reason)
        {
            if (player == null || player.isLamb || player.playerID < 1 || player.playerID >= Plugin.MAX_PLAYERS || CoopManager.Instance == null)
                return;

            int slot = player.playerID;
            ArmPostReviveRaceGuard(slot);

            if (_postReviveHardResetSlots.Contains(slot))
                return;

            _postReviveHardResetSlots.Add(slot);
            Plugin.Log.LogInfo($"[MP] Queued post-revive hard reset for playerID={slot} ({reason})");
            CoopManager.Instance.StartCoroutine(PostReviveHardResetRoutine(slot, reason));
        }

        /// <summary>
        /// Queues a reset for every active non-Lamb player. QueuePostReviveHardReset's own checks
        /// drop duplicates and out-of-range slots.
        /// </summary>
        private static void QueuePostReviveHardResetForAll(string reason)
        {
            if (PlayerFarming.players == null)
                return;

            foreach (PlayerFarming candidate in PlayerFarming.players)
            {
                if (candidate == null || candidate.isLamb || candidate.gameObject == null || !candidate.gameObject.activeInHierarchy)
                    continue;
                QueuePostReviveHardReset(candidate, reason);
            }
        }

        /// <summary>
        /// Extends the slot's guard to now plus PostReviveRaceGuardSeconds and never shortens it.
        /// On a first arm TryGetValue leaves existingUntil at 0, so the stored value is just
        /// `until`.
        /// </summary>
        private static void ArmPostReviveRaceGuard(int slot)
        {
            if (slot < 1 || slot >= Plugin.MAX_PLAYERS)
                return;

            float until = Time.unscaledTime + PostReviveRaceGuardSeconds;
            float existingUntil;
            if (!_postReviveRaceGuardUntil.TryGetValue(slot, out existingUntil) || existingUntil <= until)
                _postReviveRaceGuardUntil[slot] = Mathf.Max(existingUntil, until);
        }

        /// <summary>
        /// For a living player who is not legitimately downed, reports leftover downed visuals: a
        /// false knocked-out state, a hard downed state, Sleeping or Spin outside conversations and
        /// letterbox, or an enabled revive interaction.
        /// </summary>
        private static bool IsLikelyStaleDownedPresentation(PlayerFarming player)
        {
            if (player == null)
                return false;

            try
            {
                if (player.health == null || player.health.CurrentHP <= 0f)
                    return false;
            }
            catch
            {
                return false;
            }

            if (IsLikelyLegitDownedState(player))
                return false;

            if (IsFalseKnockedOutState(player))
                return true;

            try
            {
                if (player.state != null)
                {
                    StateMachine.State st = player.state.CURRENT_STATE;
                    if (IsHardDownedOrReviveState(st))
                        return true;

                    // Sleeping and Spin are allowed while a conversation or letterbox plays,
                    // because scripted scenes may use them.
                    if (st == StateMachine.State.Sleeping || st == StateMachine.State.Spin)
                    {
                        if (!MMConversation.isPlaying && !LetterBox.IsPlaying)
                            return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                Interaction_CoopRevive reviveComp = player.GetComponent<Interaction_CoopRevive>();
                if (reviveComp != null && reviveComp.enabled)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Checks each armed slot from 1 to MAX_PLAYERS-1. Expired guards, and all guards outside a
        /// dungeon, are dropped. A slot is skipped while a cutscene plays or a throttle timestamp
        /// is in the future. A living player who still looks downed gets a soft or hard correction,
        /// and each correction reschedules the slot.
        /// </summary>
        private static void ProcessPostReviveRaceGuards(string reason)
        {
            if (CoopManager.Instance == null || !CoopManager.CoopActive || _postReviveRaceGuardUntil.Count == 0)
                return;

            float now = Time.unscaledTime;
            for (int slot = 1; slot < Plugin.MAX_PLAYERS; slot++)
            {
                float guardUntil;
                if (!_postReviveRaceGuardUntil.TryGetValue(slot, out guardUntil))
                    continue;

                if (now > guardUntil)
                {
                    _postReviveRaceGuardUntil.Remove(slot);
                    _nextPostReviveForceApplyAt.Remove(slot);
                    continue;
                }

                if (!GameManager.IsDungeon(PlayerFarming.Location))
                {
                    _postReviveRaceGuardUntil.Remove(slot);
                    _nextPostReviveForceApplyAt.Remove(slot);
                    continue;
                }

                if (MMConversation.isPlaying || LetterBox.IsPlaying)
                {
                    // During conversations only the watchdog time is pushed back by 0.35 s, so
                    // checking resumes shortly after the scene ends.
                    _nextExtraFalseDownedWatchdogAt[slot] = now + DelayedReviveRespawnInitialDelay;
                    continue;
                }

                float nextForceApply;
                // Both throttles must have passed. The watchdog time covers the seen-awake and
                // cutscene cases, the force-apply time covers spacing between corrections.
                if (_nextExtraFalseDownedWatchdogAt.TryGetValue(slot, out nextForceApply) && now < nextForceApply)
                    continue;

                if (_nextPostReviveForceApplyAt.TryGetValue(slot, out nextForceApply) && now < nextForceApply)
                    continue;

                PlayerFarming player = FindActivePlayerBySlot(slot);
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy)
                    continue;

                if (!IsLikelyStaleDownedPresentation(player))
                {
                    // A player seen awake is checked again after 0.2 s, and the force-apply
                    // throttle is cleared so a later relapse can be corrected right away.
                    _nextExtraFalseDownedWatchdogAt[slot] = now + DelayedReviveRespawnPollInterval;
                    _nextPostReviveForceApplyAt.Remove(slot);
                    continue;
                }

                string guardReason = $"RaceGuard:{reason}(slot={slot})";
                StateMachine.State st = StateMachine.State.Idle;
                bool stateHard = false;
                bool stateSoftLocked = false;
                bool hasRevive = false;
                bool knockedOut = false;
                bool falseKnockedOut = false;
                try { falseKnockedOut = IsFalseKnockedOutState(player); } catch { }
                try { knockedOut = player.IsKnockedOut; } catch { }

                try
                {
                    if (player.state != null)
                    {
                        st = player.state.CURRENT_STATE;
                        stateHard = IsHardDownedOrReviveState(st);
                        stateSoftLocked = st == StateMachine.State.Sleeping || st == StateMachine.State.Spin;
                    }
                }
                catch
                {
                }

                try
                {
                    Interaction_CoopRevive reviveComp = player.GetComponent<Interaction_CoopRevive>();
                    hasRevive = reviveComp != null && reviveComp.enabled;
                }
                catch
                {
                }

                // Any single downed signal makes the correction hard. Only a stale look with none
                // of these signals gets the soft, visual-only path.
                bool hardReset = falseKnockedOut || knockedOut || stateHard || stateSoftLocked || hasRevive;
                ForceReviveVisualState(player, guardReason + (hardReset ? ".hard" : ".soft"));
                if (hardReset)
                {
                    SnapSpawnedPlayerToAwakeIdle(player, guardReason);
                    QueuePostReviveHardReset(player, guardReason);
                    // A hard correction keeps the guard alive for at least 1.25 s more and waits
                    // 0.9 s before the next check, giving the queued reset time to run.
                    _postReviveRaceGuardUntil[slot] = Mathf.Max(guardUntil, now + 1.25f);
                    _nextExtraFalseDownedWatchdogAt[slot] = now + 0.9f;
                    _nextPostReviveForceApplyAt[slot] = now + 1.1f;
                }
                else
                {
                    // Keep hammering the awake feedback path, but skip destructive hard resets.
                    _nextExtraFalseDownedWatchdogAt[slot] = now + DelayedReviveRespawnInitialDelay;
                    _nextPostReviveForceApplyAt[slot] = now + 0.5f;
                }

                float hpNow = 0f;
                try
                {
                    if (player.health != null)
                        hpNow = player.health.CurrentHP;
                }
                catch
                {
                }

                Plugin.Log.LogWarning($"[MP] Post-revive race guard corrected stale downed presentation for playerID={slot} ({reason}, hp={hpNow:0.00}, hardReset={hardReset})");
            }
        }

        /// <summary>
        /// Walks from `t` up through its base types and returns the first bool field matching a
        /// name. At each level the names are tried in order, so a match on a more derived type wins
        /// over an earlier name found only on a base. Walking the chain reaches private fields
        /// declared on base types, which GetField on the derived type does not return.
        /// </summary>
        private static FieldInfo FindBoolFieldOnTypeChain(Type t, params string[] names)
        {
            while (t != null)
            {
                foreach (string name in names)
                {
                    FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    if (fi != null && fi.FieldType == typeof(bool))
                        return fi;
                }
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Same chain walk for bool properties. Read-only properties are accepted here, and
        /// TrySetBoolProperty later checks CanWrite.
        /// </summary>
        private static PropertyInfo FindBoolPropertyOnTypeChain(Type t, params string[] names)
        {
            while (t != null)
            {
                foreach (string name in names)
                {
                    PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    if (pi != null && pi.PropertyType == typeof(bool))
                        return pi;
                }
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Only float, int and double count as numeric. Other types such as long or decimal are
        /// ignored, so the raise helpers never receive them.
        /// </summary>
        private static bool IsNumericType(Type t)
        {
            return t == typeof(float) || t == typeof(int) || t == typeof(double);
        }

        /// <summary>
        /// Returns the first float, int or double field matching a name on the type chain. Unlike
        /// the property version, it does not check whether the field can be written.
        /// </summary>
        private static FieldInfo FindNumericFieldOnTypeChain(Type t, params string[] names)
        {
            while (t != null)
            {
                foreach (string name in names)
                {
                    FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    if (fi != null && IsNumericType(fi.FieldType))
                        return fi;
                }
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Only writable numeric properties qualify, so a getter-only MaxHP is skipped in favour of
        /// a later name or base type.
        /// </summary>
        private static PropertyInfo FindNumericPropertyOnTypeChain(Type t, params string[] names)
        {
            while (t != null)
            {
                foreach (string name in names)
                {
                    PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    if (pi != null && pi.CanWrite && IsNumericType(pi.PropertyType))
                        return pi;
                }
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Builds the member cache once per runtime Health type and returns early while the type is
        /// unchanged. Each lookup tries several spellings and may stay null.
        /// </summary>
        private static void EnsureHealthReflection(object health)
        {
            if (health == null)
                return;

            Type t = health.GetType();
            if (t == _cachedHealthReflectionType)
                return;

            _cachedHealthReflectionType = t;

            _healthInvincibleField = FindBoolFieldOnTypeChain(t, "invincible");
            _healthUntouchableField = FindBoolFieldOnTypeChain(t, "untouchable");
            _healthIgnoreProjectilesField = FindBoolFieldOnTypeChain(t, "IgnoreProjectiles", "ignoreProjectiles");

            _healthMaxHpField = FindNumericFieldOnTypeChain(t, "MaxHP", "maxHP", "MaxHealth", "maxHealth");
            _healthTotalHpField = FindNumericFieldOnTypeChain(t, "TotalHP", "totalHP", "TotalHealth", "totalHealth");

            _healthIgnoreProjectilesProperty = FindBoolPropertyOnTypeChain(t, "IgnoreProjectiles", "ignoreProjectiles");
            _healthMaxHpProperty = FindNumericPropertyOnTypeChain(t, "MaxHP", "maxHP", "MaxHealth", "maxHealth");
            _healthTotalHpProperty = FindNumericPropertyOnTypeChain(t, "TotalHP", "totalHP", "TotalHealth", "totalHealth");

            // AccessTools.Method may return null when no such method exists.
            _healthClearAllStasisEffectsMethod = AccessTools.Method(t, "ClearAllStasisEffects");
        }

        /// <summary>
        /// Raises a numeric field to `target` but never lowers it; a null read counts as 0. Int
        /// fields round up, so a target of 2.5 stores 3. Any reflection or conversion error leaves
        /// the field unchanged.
        /// </summary>
        private static void TryRaiseNumericField(FieldInfo fi, object instance, float target)
        {
            try
            {
                if (fi == null || instance == null)
                    return;

                object raw = fi.GetValue(instance);
                float current = raw == null ? 0f : Convert.ToSingle(raw);
                if (current >= target)
                    return;

                if (fi.FieldType == typeof(float)) fi.SetValue(instance, target);
                else if (fi.FieldType == typeof(int)) fi.SetValue(instance, Mathf.CeilToInt(target));
                else if (fi.FieldType == typeof(double)) fi.SetValue(instance, (double)target);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same raise-only rule for properties. A getter that throws counts as 0, so the setter is
        /// still tried.
        /// </summary>
        private static void TryRaiseNumericProperty(PropertyInfo pi, object instance, float target)
        {
            try
            {
                if (pi == null || instance == null || !pi.CanWrite)
                    return;

                object raw = null;
                try { raw = pi.GetValue(instance, null); } catch { }
                float current = raw == null ? 0f : Convert.ToSingle(raw);
                if (current >= target)
                    return;

                if (pi.PropertyType == typeof(float)) pi.SetValue(instance, target, null);
                else if (pi.PropertyType == typeof(int)) pi.SetValue(instance, Mathf.CeilToInt(target), null);
                else if (pi.PropertyType == typeof(double)) pi.SetValue(instance, (double)target, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lifts every max-HP and total-HP member that was found to at least targetHp, so a later
        /// HP assignment has room. Targets of zero or less are ignored.
        /// </summary>
        private static void TryRaiseHealthCapacity(object health, float targetHp)
        {
            if (health == null || targetHp <= 0f)
                return;

            EnsureHealthReflection(health);

            TryRaiseNumericField(_healthMaxHpField, health, targetHp);
            TryRaiseNumericField(_healthTotalHpField, health, targetHp);
            TryRaiseNumericProperty(_healthMaxHpProperty, health, targetHp);
            TryRaiseNumericProperty(_healthTotalHpProperty, health, targetHp);
        }

        /// <summary>
        /// Writes only when the field's type is exactly float. Any other type, or a null field or
        /// instance, is skipped without error.
        /// </summary>
        private static void TrySetFloatField(FieldInfo fi, object instance, float value)
        {
            try
            {
                if (fi != null && instance != null && fi.FieldType == typeof(float))
                    fi.SetValue(instance, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes only to an int field, with the same silent skip on a mismatched type or null
        /// input.
        /// </summary>
        private static void TrySetIntField(FieldInfo fi, object instance, int value)
        {
            try
            {
                if (fi != null && instance != null && fi.FieldType == typeof(int))
                    fi.SetValue(instance, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes only to a bool field, with the same silent skip on a mismatched type or null
        /// input.
        /// </summary>
        private static void TrySetBoolField(FieldInfo fi, object instance, bool value)
        {
            try
            {
                if (fi != null && instance != null && fi.FieldType == typeof(bool))
                    fi.SetValue(instance, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes only to a writable bool property. A setter that throws is caught.
        /// </summary>
        private static void TrySetBoolProperty(PropertyInfo pi, object instance, bool value)
        {
            try
            {
                if (pi != null && instance != null && pi.CanWrite && pi.PropertyType == typeof(bool))
                    pi.SetValue(instance, value, null);
            }
            catch
            {
            }
        }
    }
}
