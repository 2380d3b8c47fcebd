/*
 * Recovers co-op players after room transitions, arms a fallback that equips the first dungeon
 * room's weapon and curse, and keeps each extra player's HUD hearts and FaithAmmo bound to the
 * right owner. RecoverPlayersAfterStuckTransition and EmergencyStabilizeGroup reset global time,
 * simulation and colliders, then reset each active player's state, position and camera membership.
 * TryQueueDungeonRoomStabilize is the entry point for rooms: entrance rooms start the timed equip
 * fallback and the P2 entrance guard, and other rooms start a two-pass coroutine that runs
 * StabilizeGoatRoomEntryState. These paths share static state: the last stabilized room id, the
 * distance-reposition grace timestamp, a throttle timestamp and running flags that stop coroutines
 * from overlapping. The HUD prefixes use owner checks to decide whether heart effects and weapon
 * or curse icons on cloned hearts go through.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Unify;
using I2.Loc;
using Rewired;
using Rewired.Integration.UnityUI;
using MMTools;
using MMBiomeGeneration;
using System.Reflection.Emit;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Instance ids of hearts whose effects have already been suppressed, so the warning in
        /// ShouldSuppressHudHeartEffects is written once per heart and not on every sprite update.
        /// </summary>
        private static readonly HashSet<int> _suppressedHeartEffectLogs = new HashSet<int>();
        /// <summary>
        /// Resolved once through reflection because UpdateBar may be non-public. It can be null,
        /// and ForceRefreshFaithAmmoUI then falls back to re-assigning the Ammo property.
        /// </summary>
        private static readonly MethodInfo _faithAmmoUpdateBar =
            typeof(FaithAmmo).GetMethod("UpdateBar", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Watchdog recovery used when a transition leaves players stuck. Only Freeze and shrine
        /// states are reset here; players in any other state keep it.
        /// </summary>
        private static void RecoverPlayersAfterStuckTransition(string reason)
        {
            // The global reset has its own try so a failure here still lets each player be
            // recovered below.
            try
            {
                Time.timeScale = 1f;
                SimulationManager.UnPause();
                PlayerFarming.SetCollidersActive(true, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[MP] Transition recovery global reset failed: " + ex.Message);
            }

            // Anchor for regrouping. If no lamb is found, players are unlocked but not moved.
            PlayerFarming lamb = FindCanonicalLamb();

            if (PlayerFarming.players != null)
            {
                foreach (PlayerFarming p in PlayerFarming.players)
                {
                    // Inactive or destroyed players are skipped, so the recovery only touches
                    // players that are currently in the scene.
                    if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy) continue;

                    // A separate try per player means one failing player does not stop the loop
                    // for the rest.
                    try
                    {
                        if (p.state != null)
                        {
                            // Unlocked first, because a locked state machine may ignore the
                            // CURRENT_STATE assignment below.
                            p.state.LockStateChanges = false;

                            var current = p.state.CURRENT_STATE;
                            // A player who is really downed is left downed. Only leftover
                            // transition states (Freeze, EnteringShrine, ExitingShrine) are forced
                            // back to Idle.
                            if (!IsLikelyLegitDownedState(p) && (current == StateMachine.State.Freeze ||
                                                                 current == StateMachine.State.ExitingShrine ||
                                                                 current == StateMachine.State.EnteringShrine))
                            {
                                p.state.CURRENT_STATE = StateMachine.State.Idle;
                            }
                        }

                        if (lamb != null && p != lamb && p.playerID >= 1)
                        {
                            // Clamped so any playerID maps into SpawnOffsets. For example, with
                            // four offsets, playerID 1 uses offset 1 and playerID 6 uses offset 3.
                            // Index 0 is never used for a follower.
                            int spawnIndex = Mathf.Clamp(p.playerID, 1, SpawnOffsets.Length - 1);
                            p.transform.position = lamb.transform.position + SpawnOffsets[spawnIndex];
                        }

                        // Only extra players get the spawn-state unlock; the lamb keeps whatever
                        // EnsureExtraSpawnStateUnlocked would otherwise change.
                        if (!p.isLamb)
                            EnsureExtraSpawnStateUnlocked(p, "TransitionRecovery:" + reason);

                        // Re-adds a player's camera bone with weight 0.1 if the camera lost track
                        // of it during the transition.
                        if (GameManager.GetInstance() != null &&
                            !GameManager.GetInstance().CameraContains(p.CameraBone))
                        {
                            GameManager.GetInstance().AddToCamera(p.CameraBone, 0.1f);
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning(string.Format(
                            "[MP] Transition player recovery failed for playerID={0}: {1}",
                            p.playerID,
                            ex.Message));
                    }
                }
            }

            // After all players are reset, controller ownership is reasserted and a room stabilize
            // pass is requested. That request is throttled and runs at most once per dungeon room.
            AggressiveControllerOwnershipHeartbeat("TransitionRecovery:" + reason);
            TryQueueDungeonRoomStabilize("TransitionRecovery:" + reason);

            Plugin.Log.LogWarning("[MP] Transition watchdog recovered gameplay after: " + reason);
        }

        /// <summary>
        /// Harder reset than the watchdog. Every active non-downed player is forced to Idle
        /// whatever their state, movement and physics are stopped, and players are regrouped around
        /// the lamb only when regroup is true.
        /// </summary>
        internal static void EmergencyStabilizeGroup(string reason, bool regroup)
        {
            // Changes the watchdog token before anything else, so code holding the earlier token
            // value can tell that an emergency stabilize has run since.
            _roomTransitionWatchdogToken++;

            // Emergency escape must be able to remove a transition vote
            // immediately if the user regrouped/resumes before the watchdog
            // releases the voter.
            TransitionVotePlayerState.RestoreAll();

            try
            {
                // Failures in the global reset are ignored so the per-player release below still
                // runs.
                Time.timeScale = 1f;
                SimulationManager.UnPause();
                PlayerFarming.SetCollidersActive(true, false);
            }
            catch { }

            PlayerFarming lamb = FindCanonicalLamb();
            // With no player list, the method returns without the controller heartbeat or the
            // summary log.
            if (PlayerFarming.players == null) return;

            int released = 0;
            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy) continue;

                try
                {
                    // Cancels any scripted walk so the player does not keep moving toward an old
                    // target after being released.
                    p.AbortGoTo(false);
                    p.GoToAndStopping = false;

                    // Zeroing velocity stops leftover physics momentum from pushing the player
                    // right after the state reset.
                    Rigidbody2D rb = p.GetComponent<Rigidbody2D>();
                    if (rb != null)
                    {
                        rb.velocity = Vector2.zero;
                        rb.angularVelocity = 0f;
                    }

                    if (p.state != null)
                    {
                        p.state.LockStateChanges = false;

                        if (!IsLikelyLegitDownedState(p))
                        {
                            p.state.CURRENT_STATE = StateMachine.State.Idle;
                        }
                    }

                    // Downed players keep their position even during a regroup, so a revive spot
                    // is not moved.
                    if (regroup && lamb != null && p != lamb && !IsLikelyLegitDownedState(p))
                    {
                        int spawnIndex = Mathf.Clamp(p.playerID, 1, SpawnOffsets.Length - 1);
                        p.transform.position = lamb.transform.position + SpawnOffsets[spawnIndex];
                    }

                    if (GameManager.GetInstance() != null &&
                        p.CameraBone != null &&
                        !GameManager.GetInstance().CameraContains(p.CameraBone))
                    {
                        // The lamb is added with full camera weight and extra players with 0.1, so
                        // the camera stays centred on the lamb.
                        GameManager.GetInstance().AddToCamera(p.CameraBone, p.isLamb ? 1f : 0.1f);
                    }

                    // Visuals and the faith-ammo bar are restored for each player before they are
                    // counted as released.
                    FixAlivePlayerVisual(p);
                    EnsureFaithAmmoVisible(p);
                    // Only counts players whose whole restore finished without an exception;
                    // failures are logged with a 1-based P number.
                    released++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[Emergency] Could not fully restore P{0}: {1}",
                        p.playerID + 1,
                        ex.Message));
                }
            }

            AggressiveControllerOwnershipHeartbeat("Emergency:" + reason);
            Plugin.Log.LogWarning(string.Format(
                "[Emergency] Stabilized {0} active player(s) ({1})",
                released,
                reason));
        }

        /// <summary>
        /// Waits for late-spawning players before positioning. It polls every 0.25 seconds until
        /// playersCount reaches expectedTotal or DelayedReviveRespawnMaxDuration has passed, then
        /// positions whoever exists.
        /// </summary>
        private static IEnumerator DeferredPositionAllPlayers(Vector3 pos, bool increment, int expectedTotal) {
            float waited = 0f;
            // WaitForSeconds runs on scaled time, so this wait only advances while timeScale is
            // above zero. For example, if expectedTotal is 3 and the third player arrives after
            // 0.6 s, the loop exits on its third check with waited = 0.75.
            while (PlayerFarming.playersCount < expectedTotal && waited < DelayedReviveRespawnMaxDuration) {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            Plugin.Log.LogInfo(string.Format(
                "DeferredPositionAllPlayers: proceeding with {0} players after {1:F1}s",
                PlayerFarming.playersCount,
                waited));
            // Cleared before PositionAllPlayers, so code that checks the flag during positioning
            // sees that the deferral is over.
            _positioningDeferred = false;
            PlayerFarming.PositionAllPlayers(pos, increment);
        }

        // Logs once per dungeon room load so we can confirm clauneck/tarot room hooks.
        static void LogDungeonRoomTypeIfChanged()
        {
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return;
                if (BiomeGenerator.Instance == null || BiomeGenerator.Instance.CurrentRoom == null) return;

                // A null path is logged as the text "null", so a room with no path is still logged
                // once and not on every call.
                var path = BiomeGenerator.Instance.CurrentRoom.GameObjectPath ?? "null";
                // Ordinal compare on the full path, so a line is only written when the path
                // actually changes between calls.
                if (!string.Equals(path, _lastLoggedDungeonRoomPath, StringComparison.Ordinal))
                {
                    _lastLoggedDungeonRoomPath = path;
                    string tag = "other";
                    // Checks run in order and the first match wins. A path with none of the three
                    // markers is tagged "other".
                    if (path.IndexOf("Reward Room Tarot.prefab", StringComparison.OrdinalIgnoreCase) >= 0)
                        tag = "clauneck_tarot_room";
                    else if (path.IndexOf("Special Free Tarot Cards.prefab", StringComparison.OrdinalIgnoreCase) >= 0)
                        tag = "cards_only_tarot_room";
                    else if (path.IndexOf("Entrance Room Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
                        tag = "dungeon_entrance_room";
                    Plugin.Log.LogInfo("[MP] Dungeon room loaded: tag=" + tag + " path='" + path + "'");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[MP] Failed room-type log: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null outside a dungeon, when the generator or current room is missing, or on any
        /// exception, so callers only need a null check.
        /// </summary>
        static string GetCurrentDungeonRoomPathSafe()
        {
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return null;
                var gen = BiomeGenerator.Instance;
                if (gen == null || gen.CurrentRoom == null) return null;
                return gen.CurrentRoom.GameObjectPath;
            }
            catch { return null; }
        }

        // True only for dungeon entrance rooms. Matches the existing pattern above
        // (IndexOf("Entrance Room Dungeon", OrdinalIgnoreCase) >= 0) so behavior
        // stays consistent with the rest of the mod.
        static bool IsCurrentDungeonEntranceRoom()
        {
            // A null or empty path counts as not an entrance room.
            var path = GetCurrentDungeonRoomPathSafe();
            return !string.IsNullOrEmpty(path) &&
                   path.IndexOf("Entrance Room Dungeon", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Stable per-room identifier for the weapon fallback. We can't compare
        // CurrentRoom.GameObjectPath across rooms because different rooms can
        // share that path.
        static int GetCurrentDungeonRoomInstanceIdSafe()
        {
            // int.MinValue is the "no room" sentinel. QueueInitialWeaponAutoEquip and
            // TryQueueDungeonRoomStabilize both return early when they get it.
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return int.MinValue;
                var gen = BiomeGenerator.Instance;
                if (gen == null || gen.CurrentRoom == null) return int.MinValue;
                return gen.CurrentRoom.GetHashCode();
            }
            catch { return int.MinValue; }
        }

        /// <summary>
        /// Arms the equip fallback at most once per room id and never while a previous run is still
        /// active.
        /// </summary>
        static void QueueInitialWeaponAutoEquip(int roomId)
        {
            if (roomId == int.MinValue || CoopManager.Instance == null) return;
            if (_initialWeaponAutoEquipRunning) return;
            if (_initialWeaponAutoEquipRoomId == roomId) return;

            // The room id is stored before the coroutine starts, so a later call for the same room
            // does nothing even after the routine has finished.
            _initialWeaponAutoEquipRoomId = roomId;
            _initialWeaponAutoEquipRunning = true;
            CoopManager.Instance.StartCoroutine(InitialWeaponAutoEquipRoutine(roomId));
            Plugin.Log.LogInfo("[MP] Armed initial-room weapon/curse fallback for 20 seconds");
        }

        /// <summary>
        /// Gives players 20 real-time seconds to pick gear from the podiums, then retries the
        /// auto-equip up to 21 times at 0.5-second intervals (about 10 more seconds). Realtime
        /// waits keep counting while timeScale is 0.
        /// </summary>
        static IEnumerator InitialWeaponAutoEquipRoutine(int roomId)
        {
            int autoEquipped = 0;
            try
            {
                yield return new WaitForSecondsRealtime(20f);
                for (int i = 0; i < 21; i++)
                {
                    // Stops at once if co-op ends or the players are no longer in this same
                    // entrance room. The room-id check catches a new entrance room with the same
                    // path.
                    if (!CoopManager.CoopActive || !IsCurrentDungeonEntranceRoom() || GetCurrentDungeonRoomInstanceIdSafe() != roomId)
                        yield break;

                    // Adds up items equipped across all attempts, because players may spawn or
                    // become active between tries.
                    autoEquipped += AutoEquipMissingInitialEquipment();

                    bool allSlotsReady = true;
                    // Every desired extra slot must have an active player before the loop can
                    // stop. Otherwise it keeps retrying so late joiners also get their gear.
                    foreach (int slot in _desiredExtraSlots)
                    {
                        if (FindActivePlayerBySlot(slot) == null) { allSlotsReady = false; break; }
                    }
                    if (allSlotsReady && !HasActivePlayerWithoutInitialEquipment()) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                // Doors are refreshed only if something was auto-equipped. If every player picked
                // gear normally, the room's own podium flow is left alone.
                if (autoEquipped > 0)
                {
                    TryOpenInitialWeaponRoomDoors();
                    Plugin.Log.LogWarning("[MP] Initial-room fallback auto-equipped " + autoEquipped + " missing weapon/curse item(s)");
                }
            }
            finally
            {
                // In finally so the running flag is cleared on normal completion, on the yield
                // break and on exceptions; otherwise no later room could arm the fallback.
                _initialWeaponAutoEquipRunning = false;
            }
        }

        static bool HasActivePlayerWithoutInitialEquipment()
        {
            if (PlayerFarming.players == null) return false;
            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy) continue;
                // A player counts as missing gear when either the weapon or the curse slot is
                // still None.
                if (p.currentWeapon == EquipmentType.None || p.currentCurse == EquipmentType.None) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns how many items were equipped in this call. One player can add two, one weapon
        /// and one curse.
        /// </summary>
        static int AutoEquipMissingInitialEquipment()
        {
            if (PlayerFarming.players == null) return 0;
            int equipped = 0;
            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy) continue;

                if (p.currentWeapon == EquipmentType.None && p.playerWeapon != null)
                {
                    try
                    {
                        Interaction_WeaponSelectionPodium podium = FindInitialPodiumForPlayer(p, true);
                        // A weapon is always given: Sword is the default when no podium is found
                        // or the podium has no type. A curse, by contrast, is given only when a
                        // matching podium with a type exists.
                        EquipmentType weapon = EquipmentType.Sword;
                        int level = GetInitialPodiumEquipmentLevel(podium);
                        if (podium != null && podium.TypeOfWeapon != EquipmentType.None) weapon = podium.TypeOfWeapon;
                        // Aborts any scripted walk, for example toward a podium, before equipping,
                        // so the player does not continue an old interaction.
                        p.AbortGoTo(false);
                        p.playerWeapon.SetWeapon(weapon, level);
                        // Releasing the podium stops it from offering the same item again after
                        // the auto-equip.
                        ReleaseInitialPodium(p, podium);
                        equipped++;
                        LogInitialAutoEquip(p, weapon, level, "weapon");
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("[MP] Initial weapon auto-equip failed for playerID=" + p.playerID + ": " + ex.Message); }
                }

                if (p.currentCurse == EquipmentType.None && p.playerSpells != null)
                {
                    try
                    {
                        Interaction_WeaponSelectionPodium podium = FindInitialPodiumForPlayer(p, false);
                        if (podium != null && podium.TypeOfWeapon != EquipmentType.None)
                        {
                            int level = GetInitialPodiumEquipmentLevel(podium);
                            p.AbortGoTo(false);
                            p.playerSpells.SetSpell(podium.TypeOfWeapon, level);
                            ReleaseInitialPodium(p, podium);
                            equipped++;
                            LogInitialAutoEquip(p, podium.TypeOfWeapon, level, "curse");
                        }
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("[MP] Initial curse auto-equip failed for playerID=" + p.playerID + ": " + ex.Message); }
                }

                // Every active non-downed player, including ones who were already equipped, is
                // unlocked and set to Idle on each call, so nobody stays frozen in a podium
                // interaction.
                if (p.state != null && !IsLikelyLegitDownedState(p))
                {
                    p.state.LockStateChanges = false;
                    p.state.CURRENT_STATE = StateMachine.State.Idle;
                }
            }
            return equipped;
        }

        // Extra players (ID>=2) use their own cloned podium of the wanted kind
        // from _podiumClones. Otherwise the first untaken original podium of that
        // kind is used, falling back to the first one of that kind at all.
        static Interaction_WeaponSelectionPodium FindInitialPodiumForPlayer(PlayerFarming player, bool wantWeapon)
        {
            if (player != null && !player.isLamb && player.playerID >= 2)
            {
                if (_podiumClones.TryGetValue(player.playerID, out var clones))
                {
                    foreach (var clone in clones)
                    {
                        if (clone == null) continue;
                        bool cloneIsWeapon = clone.Type == Interaction_WeaponSelectionPodium.Types.Weapon;
                        if (cloneIsWeapon == wantWeapon) return clone;
                    }
                }
            }

            Interaction_WeaponSelectionPodium fallback = null;
            // For the shared podiums, an untaken one is returned as soon as it is found. For
            // example, if the first weapon podium is taken and the second is not, the second is
            // returned; if both are taken, the first is returned.
            foreach (Interaction_WeaponSelectionPodium podium in Interaction_WeaponSelectionPodium.Podiums)
            {
                if (podium == null) continue;
                if ((podium.Type == Interaction_WeaponSelectionPodium.Types.Weapon) != wantWeapon) continue;
                if (fallback == null) fallback = podium;
                if (!podium.WeaponTaken) return podium;
            }
            return fallback;
        }

        /// <summary>
        /// Level comes from the podium's reflected weapon-level field when it holds a positive int.
        /// Otherwise it is StartingEquipmentLevel + 1 with a floor of 1, so a starting level of 0
        /// gives 1 and a negative starting level also gives 1.
        /// </summary>
        static int GetInitialPodiumEquipmentLevel(Interaction_WeaponSelectionPodium podium)
        {
            int level = Mathf.Max(1, DataManager.StartingEquipmentLevel + 1);
            try
            {
                // The field info may be null, and reflection errors are swallowed so the default
                // level is used.
                object weaponLevelValue = podium == null ? null : _podiumWeaponLevelField?.GetValue(podium);
                if (weaponLevelValue is int weaponLevel && weaponLevel > 0) level = weaponLevel;
            }
            catch { }
            return level;
        }

        /// <summary>
        /// Clears the highlight for this player, marks the podium's weapon inactive, and drops the
        /// player's current interaction only if it points at this podium.
        /// </summary>
        static void ReleaseInitialPodium(PlayerFarming player, Interaction_WeaponSelectionPodium podium)
        {
            if (podium == null) return;
            podium.EndIndicateHighlighted(player);
            podium.SetWeaponInactive();
            if (player.interactor != null && player.interactor.CurrentInteraction == podium)
                player.interactor.CurrentInteraction = null;
        }

        static void LogInitialAutoEquip(PlayerFarming player, EquipmentType equipment, int level, string kind)
        {
            // The lamb is always reported as P1; other players are reported by playerID + 1.
            int playerNumber = player.isLamb ? 1 : player.playerID + 1;
            Plugin.Log.LogWarning("[MP] Auto-equipped " + kind + " " + equipment + " level " + level + " for P" + playerNumber + " after initial-room timeout");
        }

        static void TryOpenInitialWeaponRoomDoors()
        {
            // The door-opening method is invoked on the first non-null podium only; the break
            // stops after that one attempt, whether it succeeded or failed.
            foreach (Interaction_WeaponSelectionPodium podium in Interaction_WeaponSelectionPodium.Podiums)
            {
                if (podium == null) continue;
                // The reflected method may be null, and the call is then skipped without an error.
                try { _podiumTryToOpenDoorsMethod?.Invoke(podium, null); }
                catch (Exception ex) { Plugin.Log.LogWarning("[MP] Initial weapon door refresh failed: " + ex.Message); }
                break;
            }
        }

        // Clears stale freeze/locked state for extra players after entering a
        // room. If a player drifts far away from P1 or gets stuck after entering,
        // snap them back to P1 without disturbing already-good states.
        static void StabilizeGoatRoomEntryState(string reason)
        {
            if (PlayerFarming.players == null) return;
            // PlayerFarming.Instance is the anchor here, unlike the recovery paths that use
            // FindCanonicalLamb, and nothing is done while it is missing or inactive.
            PlayerFarming lamb = PlayerFarming.Instance;
            if (lamb == null || lamb.gameObject == null || !lamb.gameObject.activeInHierarchy) return;

            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p == null) continue;
                if (p.isLamb) continue;
                if (p.gameObject == null || !p.gameObject.activeInHierarchy) continue;

                Vector3 delta = p.transform.position - lamb.transform.position;
                float dist = delta.magnitude;
                // Room type and revive or cutscene state are checked again for each player,
                // because helpers called for an earlier player can change the scene state.
                bool entrance = IsCurrentDungeonEntranceRoom();
                bool transitionFlowActive = IsReviveOrCutsceneFlowActive();

                if (entrance)
                {
                    // Entrance rooms only wake a player left in a false downed state.
                    if (IsFalseKnockedOutState(p))
                    {
                        EnsurePlayerAwakeAfterRespawn(p, "RoomEntry:" + reason + ".EntranceFalseDowned");
                        EnsureExtraSpawnStateUnlocked(p, "RoomEntry:" + reason + ".EntranceFalseDowned");
                    }
                    continue;
                }

                // Distance-based repositioning waits until the grace window set by the room-entry
                // queue has passed. Stuck and false-downed players are handled even inside the
                // window.
                bool graceElapsed = Time.unscaledTime >= _roomEntryDistanceRepositionGraceUntil;
                bool needsReposition = graceElapsed
                                      && (dist > 7.5f
                                          || Mathf.Abs(delta.x) > 8.75f
                                          || (delta.y < -4.75f && dist > 5.5f));

                bool stuckTransitionState = false;
                // While a revive or cutscene flow is active, locked or frozen states are expected,
                // so they are not treated as stuck.
                if (!transitionFlowActive)
                {
                    try
                    {
                        if (p.state != null)
                        {
                            var state = p.state.CURRENT_STATE;
                            stuckTransitionState = p.state.LockStateChanges
                                                || state == StateMachine.State.Freeze
                                                || state == StateMachine.State.EnteringShrine
                                                || state == StateMachine.State.ExitingShrine
                                                || state == StateMachine.State.InBed;
                        }
                    }
                    catch { }
                }

                bool falseDowned = IsFalseKnockedOutState(p);

                // Stricter thresholds than needsReposition; every extreme-drift case also meets
                // the needsReposition distances.
                bool extremeDrift = dist > 10.5f || Mathf.Abs(delta.x) > 12f || (delta.y < -6f && dist > 6.5f);
                // Works out to: move if stuck or falsely downed, or if grace has passed and drift
                // is extreme. For example, dist 9 with no other problem is left alone, while dist
                // 11 after grace, or a Freeze state at any distance, is moved.
                if ((!needsReposition || stuckTransitionState || falseDowned || extremeDrift) && (needsReposition || stuckTransitionState || falseDowned))
                {
                    // IDs outside 1..Length-1 are clamped, so playerID 0 uses offset 1 and
                    // too-large IDs use the last offset.
                    int spawnIndex = p.playerID;
                    if (spawnIndex < 1 || spawnIndex >= SpawnOffsets.Length)
                        spawnIndex = Mathf.Clamp(spawnIndex, 1, SpawnOffsets.Length - 1);

                    p.transform.position = lamb.transform.position + SpawnOffsets[spawnIndex];

                    // The player is woken and unlocked after the move so they do not stay in the
                    // stuck or downed state at the new position.
                    EnsurePlayerAwakeAfterRespawn(p, "RoomEntry:" + reason);
                    EnsureExtraSpawnStateUnlocked(p, "RoomEntry:" + reason);
                    Plugin.Log.LogWarning(string.Format(
                        "[MP] Room stabilize repositioned playerID={0} (dist={1:0.00}, stuck={2}, falseDowned={3})",
                        p.playerID, dist, stuckTransitionState, falseDowned));
                }
            }
        }

        // Queues a one-time stabilize pass when a dungeon non-entrance room changes.
        // The 2P Entrance grace window gives us the existing entrance protection.
        static void TryQueueDungeonRoomStabilize(string reason)
        {
            // Only runs in active co-op dungeons with a live CoopManager to host coroutines.
            if (!CoopManager.CoopActive || CoopManager.Instance == null) return;
            if (!GameManager.IsDungeon(PlayerFarming.Location)) return;
            if (Time.unscaledTime < _nextDungeonRoomStabilizeCheckAt) return;
            // The throttle is advanced before the room checks, so every call, even one that does
            // nothing, blocks further checks for 0.25 real-time seconds.
            _nextDungeonRoomStabilizeCheckAt = Time.unscaledTime + 0.25f;

            int currentRoomId = GetCurrentDungeonRoomInstanceIdSafe();
            if (currentRoomId == int.MinValue) return;
            // Each room instance is stabilized at most once, and only when no other stabilize
            // coroutine is running.
            if (currentRoomId == _lastStabilizedDungeonRoomId) return;
            if (_dungeonRoomStabilizeRunning) return;

            if (IsCurrentDungeonEntranceRoom())
            {
                // Entrance room: arm the first-room weapon/curse fallback and the
                // P2 entrance guard instead of the regular stabilize pass.
                QueueInitialWeaponAutoEquip(currentRoomId);
                if (!_p2EntranceGuardRunning)
                    CoopManager.Instance.StartCoroutine(EnsureP2DungeonEntranceNotStuckRoutine());

                // The entrance room is marked as handled so the regular pass never runs for it.
                // Its 2.5-second grace window delays distance-based snapping while players spawn.
                _lastStabilizedDungeonRoomId = currentRoomId;
                _roomEntryDistanceRepositionGraceUntil = Time.unscaledTime + 2.5f;
                return;
            }

            // The routine started on the next line replaces this with a 3.5-second window as soon
            // as it starts, because StartCoroutine runs up to the first yield right away.
            _roomEntryDistanceRepositionGraceUntil = Time.unscaledTime + 0.65f;
            _lastStabilizedDungeonRoomId = currentRoomId;
            CoopManager.Instance.StartCoroutine(DungeonRoomTransitionStabilizeRoutine(currentRoomId, reason));
        }

        static IEnumerator DungeonRoomTransitionStabilizeRoutine(int roomId, string reason)
        {
            // The window is set before the passes. Both passes normally run within it, so they
            // only move stuck or false-downed players, not ones that are just far away.
            _roomEntryDistanceRepositionGraceUntil = Time.unscaledTime + 3.5f;
            _dungeonRoomStabilizeRunning = true;
            try
            {
                // Two passes: one immediately, one a frame later so dynamic room
                // initialization can finish before we reassert actor ownership.
                for (int pass = 0; pass < 2; pass++)
                {
                    // Each pass has its own try so a failed first pass still lets the second pass
                    // run a frame later.
                    try { StabilizeGoatRoomEntryState(reason); }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[MP] Dungeon room stabilize pass failed: " + ex.Message);
                    }
                    if (pass == 0) yield return null;
                }
            }
            finally
            {
                // Cleared in finally so TryQueueDungeonRoomStabilize can start passes for later
                // rooms even if a pass threw.
                _dungeonRoomStabilizeRunning = false;
            }
        }

        // FaithAmmo can continue animating/flashing even while its PlayerFarming
        // owner is frozen. Hearts, weapon and curse are tied to the frozen follower
        // varaibales, but FaithAmmo has its own growth timer/visuals. Force-refresh
        // it whenever a transition state must keep P2 visibly stable.
        static void ForceRefreshFaithAmmoUI(FaithAmmo faithAmmo, string reason)
        {
            if (faithAmmo == null) return;
            try
            {
                if (_faithAmmoUpdateBar != null)
                {
                    // An exception raised inside UpdateBar through Invoke ends up in the outer
                    // catch, which retries with the property setter.
                    _faithAmmoUpdateBar.Invoke(faithAmmo, null);
                }
                else
                {
                    // Property setter refreshes the same bars as UpdateBar.
                    faithAmmo.Ammo = faithAmmo.Ammo;
                }
            }
            catch
            {
                try
                {
                    // As a last resort, use the public setter.
                    faithAmmo.Ammo = faithAmmo.Ammo;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[MP] faithAmmo UI refresh failed (" + reason + "): " + ex.Message);
                }
            }
        }

        // Binds the hearts' FaithAmmo, the hearts and the player's spells to the
        // given owner, and re-initializes the FaithAmmo when anything changed or
        // when forced.
        static void SyncFaithAmmoForOwner(PlayerFarming owner, HUD_Hearts hearts, string reason, bool forceReinit)
        {
            // Hearts without a FaithAmmo are left untouched, as are null owners and null hearts.
            if (owner == null || hearts == null || hearts.faithAmmo == null) return;

            FaithAmmo faithAmmo = hearts.faithAmmo;
            bool changed = false;

            // Four links are checked one by one: the hearts' owner, the owner's hearts, the ammo's
            // owner and the spells' ammo. Any mismatch is fixed and marks the binding as changed.
            if (hearts.playerFarming != owner)
            {
                hearts.playerFarming = owner;
                changed = true;
            }

            if (owner.hudHearts != hearts)
            {
                owner.hudHearts = hearts;
                changed = true;
            }

            if (faithAmmo.playerFarming != owner)
            {
                faithAmmo.playerFarming = owner;
                changed = true;
            }

            // Only fixed when the owner has spells; this link gets its own log line.
            if (owner.playerSpells != null && owner.playerSpells.faithAmmo != faithAmmo)
            {
                owner.playerSpells.faithAmmo = faithAmmo;
                changed = true;
                Plugin.Log.LogInfo(string.Format(
                    "[MP] Synced playerSpells.faithAmmo -> HUD faithAmmo for playerID={0} ({1})",
                    owner.playerID,
                    reason));
            }

            // Without forceReinit, an already consistent binding is not re-initialized, so
            // repeated calls stay cheap and do not reset the bar.
            if (!forceReinit && !changed) return;

            try
            {
                // Init binds the ammo to the owner first; assigning Ammo to itself and the forced
                // refresh then redraw the bar from the new binding.
                faithAmmo.Init(owner);
                faithAmmo.Ammo = faithAmmo.Ammo;
                ForceRefreshFaithAmmoUI(faithAmmo, reason);
                Plugin.Log.LogInfo(string.Format(
                    "[MP] Rebound faithAmmo for playerID={0} ({1})",
                    owner.playerID,
                    reason));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format(
                    "[MP] faithAmmo sync failed playerID={0} ({1}): {2}",
                    owner.playerID,
                    reason,
                    ex.Message));
            }
        }

        // Re-binds the hearts to the player a frame later, then syncs and
        // re-initializes the hearts' FaithAmmo for that player.
        static IEnumerator ReassignHudHeartsNextFrame(PlayerFarming p, HUD_Hearts hearts)
        {
            // The first frame wait gives other code time to assign the hearts before the binding
            // is checked here.
            yield return null;
            if (p != null && hearts != null)
            {
                if (hearts.playerFarming != p)
                {
                    hearts.playerFarming = p;
                }

                if (p.hudHearts != hearts)
                {
                    p.hudHearts = hearts;
                    Plugin.Log.LogInfo("[MP] Re-assigned hudHearts for playerID=" + p.playerID + " after frame delay");
                }
            }

            // The second frame wait runs the forced sync one frame after the rebind.
            // SyncFaithAmmoForOwner returns at once if the player or hearts have gone null.
            yield return null;
            SyncFaithAmmoForOwner(p, hearts, "ReassignHudHeartsNextFrame", true);
        }

        // SetWeapon / SetCurse are skipped without a player or hearts, and when
        // the hearts' current weapon/curse field is still null. Hearts owned by
        // another player are left to the game.
        // The reflection-backed fields are optional; if a game build stops using
        // these field names we must not silently suppress all weapon/curse UI.
        public static bool HUDHearts_SetWeapon_Prefix(HUD_Hearts __instance, EquipmentType weapon, int level, PlayerFarming playerfarming)
        {
            // Harmony prefix: returning false skips the game's SetWeapon. That happens for a null
            // player, null hearts, or when the currentWeapon field is present but still null.
            if (playerfarming == null) return false;
            if (__instance == null) return false;
            if (__instance.playerFarming != null && __instance.playerFarming != playerfarming) return true;

            // Looked up on every call; a missing field lets the original run.
            FieldInfo fi = typeof(HUD_Hearts).GetField("currentWeapon",
                BindingFlags.Instance | BindingFlags.Public);
            if (fi == null) return true; // do not suppress unknown game versions
            if (fi.GetValue(__instance) == null) return false;
            return true;
        }

        /// <summary>
        /// Same rules as the weapon prefix, applied to SetCurse with the currentCurse field.
        /// </summary>
        public static bool HUDHearts_SetCurse_Prefix(HUD_Hearts __instance, EquipmentType curse, int level, PlayerFarming playerfarming)
        {
            if (playerfarming == null) return false;
            if (__instance == null) return false;
            if (__instance.playerFarming != null && __instance.playerFarming != playerfarming) return true;

            FieldInfo fi = typeof(HUD_Hearts).GetField("currentCurse",
                BindingFlags.Instance | BindingFlags.Public);
            if (fi == null) return true; // do not suppress unknown game versions
            if (fi.GetValue(__instance) == null) return false;
            return true;
        }

        // Extra-player hearts prefabs are cloned from P1's HUD branch. Only
        // suppress EFFECTS from non-canonical hearts; canonical status updates
        // still go through.
        static bool IsCanonicalHudHearts(HUD_Hearts hearts)
        {
            // Hearts with no owner are never canonical. An owner without a hudHearts reference
            // accepts any hearts that point to it.
            if (hearts == null) return false;
            PlayerFarming p = hearts.playerFarming;
            if (p == null || p.gameObject == null) return false;
            if (p.hudHearts == null) return true;
            return p.hudHearts == hearts;
        }

        /// <summary>
        /// Returns true for hearts under non-canonical parent hearts, so their effects are turned
        /// off.
        /// </summary>
        static bool ShouldSuppressHudHeartEffects(HUD_Heart heart)
        {
            if (heart == null) return false;

            HUD_Hearts parentHearts = null;
            // The search includes inactive parents, so hearts in a hidden HUD branch are still
            // matched. A heart with no HUD_Hearts parent is never suppressed.
            try { parentHearts = heart.GetComponentInParent<HUD_Hearts>(true); } catch { parentHearts = null; }
            if (parentHearts == null) return false;
            if (IsCanonicalHudHearts(parentHearts)) return false;

            int instanceId = heart.GetInstanceID();
            // HashSet.Add returns false for an id it already holds, so each heart instance is
            // logged once however often it is suppressed.
            if (_suppressedHeartEffectLogs.Add(instanceId))
            {
                int ownerId = parentHearts.playerFarming != null ? parentHearts.playerFarming.playerID : -1;
                Plugin.Log.LogWarning("[MP] Suppressing stale heart effect for ownerID="
                                    + ownerId + ", heartInstance=" + instanceId);
            }
            return true;
        }

        /// <summary>
        /// Harmony prefix through a ref argument: the original SetSprite always runs, but with
        /// DoEffects cleared on non-canonical hearts. The parent lookup only happens when effects
        /// were requested.
        /// </summary>
        public static void HUDHeart_SetSprite_Prefix(HUD_Heart __instance, ref bool DoEffects)
        {
            if (DoEffects && ShouldSuppressHudHeartEffects(__instance))
                DoEffects = false;
        }

        /// <summary>
        /// Same as the SetSprite prefix, applied to HUD_Heart.Activate.
        /// </summary>
        public static void HUDHeart_Activate_Prefix(HUD_Heart __instance, ref bool DoEffects)
        {
            if (DoEffects && ShouldSuppressHudHeartEffects(__instance))
                DoEffects = false;
        }

        /// <summary>
        /// A FaithAmmo outside any HUD_Hearts counts as canonical. One under hearts must sit under
        /// canonical hearts, be those hearts' own faithAmmo, and agree with them on the owner when
        /// both owners are set.
        /// </summary>
        static bool IsCanonicalFaithAmmo(FaithAmmo faithAmmo)
        {
            if (faithAmmo == null) return false;
            HUD_Hearts parentHearts = null;
            try { parentHearts = faithAmmo.GetComponentInParent<HUD_Hearts>(true); } catch { parentHearts = null; }

            if (parentHearts == null) return true; // native / no belongs-to-cloned-hearts path
            if (!IsCanonicalHudHearts(parentHearts)) return false;
            if (parentHearts.faithAmmo != null && parentHearts.faithAmmo != faithAmmo) return false;

            if (faithAmmo.playerFarming != null && parentHearts.playerFarming != null &&
                faithAmmo.playerFarming != parentHearts.playerFarming)
                return false;

            return true;
        }

        /// <summary>
        /// A FaithAmmo is live when its owner's hearts or spells reference this exact instance; one
        /// with no owner is never live.
        /// </summary>
        static bool IsLiveFaithAmmoForOwner(FaithAmmo faithAmmo)
        {
            if (faithAmmo == null || faithAmmo.playerFarming == null) return false;
            PlayerFarming owner = faithAmmo.playerFarming;
            if (owner.hudHearts != null && owner.hudHearts.faithAmmo == faithAmmo) return true;
            if (owner.playerSpells != null && owner.playerSpells.faithAmmo == faithAmmo) return true;
            return false;
        }

    }
}
