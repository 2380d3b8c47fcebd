/*
 * Adds more than two co-op bodies to the game's weapon podiums, room entry and room transitions. A
 * one-at-a-time coroutine frees the second player when that body stays stuck below a dungeon
 * entrance. Extra players get cloned podiums laid out in rows above the originals, and the clones
 * are kept open to any player. Each clone is mapped to its owner slot in
 * _podiumOwnerSlotByInstanceId, which is filled at spawn or parsed back from the clone's name, and
 * per-slot clone lists live in _podiumClones. Room entry and transitions bump
 * _compactRoomEntryToken or _roomTransitionWatchdogToken, so any older guard, validation or
 * watchdog coroutine sees a newer token and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using UnityEngine.SceneManagement;
using I2.Loc;
using BepInEx.Logging;

namespace COTLMultiplayerExpansion
{
    // ══════════════════════════════════════════════════════════════
    //  HARMONY PATCHES
    //  All game method interception lives here.
    // ══════════════════════════════════════════════════════════════

    public static partial class Patches
    {
        /// <summary>
        /// Collects the distinct playerIDs of non-Lamb players in the range 2 up to MAX_PLAYERS,
        /// sorted ascending; slots 0 and 1 never appear. For example, players with IDs 1, 4, 2 and
        /// 4 give [2, 4]. Active state is not checked here.
        /// </summary>
        private static List<int> GetActiveExtraSlotsForPodiums()
        {
            var list = new List<int>();
            foreach (var p in PlayerFarming.players)
            {
                if (p == null || p.isLamb) continue;
                if (p.playerID >= 2 && p.playerID < Plugin.MAX_PLAYERS && !list.Contains(p.playerID))
                    list.Add(p.playerID);
            }
            list.Sort();
            return list;
        }
        /// <summary>
        /// Returns the first non-Lamb player with the given playerID whose own GameObject is
        /// activeSelf, or null if there is none. activeSelf ignores inactive parents, unlike the
        /// activeInHierarchy checks used elsewhere.
        /// </summary>
        private static PlayerFarming FindActivePlayerBySlot(int slot)
        {
            foreach (var p in PlayerFarming.players)
            {
                if (p != null && !p.isLamb && p.playerID == slot && p.gameObject.activeSelf)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// The early exit here sits outside the try, so a second caller leaves the running guard's
        /// flag alone. Inside the try, every exit (yield break, the loop ending, the break after an
        /// intervention) passes through the finally that clears the flag.
        /// </summary>
        private static IEnumerator EnsureP2DungeonEntranceNotStuckRoutine()
        {
            if (_p2EntranceGuardRunning) yield break;
            _p2EntranceGuardRunning = true;
            try
            {
                // Outside a dungeon the routine ends at once, and the finally still resets the
                // flag.
                if (!GameManager.IsDungeon(PlayerFarming.Location)) yield break;

                // Allow intro animations and room transition to settle.
                yield return new WaitForSeconds(1.8f);

                // The counter adds 0.2 per pass, giving roughly 15 passes, but each pass really
                // waits DelayedReviveRespawnPollInterval. The real polling time therefore depends
                // on that interval, not on the 3.0 bound.
                for (float waited = 0f; waited < 3.0f; waited += 0.2f)
                {
                    if (!GameManager.IsDungeon(PlayerFarming.Location)) break;

                    var lamb = PlayerFarming.Instance;
                    // Slot 1 is the second player; the Lamb here is PlayerFarming.Instance rather
                    // than FindCanonicalLamb.
                    var p2 = FindActivePlayerBySlot(1);
                    if (lamb != null && p2 != null &&
                        lamb.gameObject != null && p2.gameObject != null &&
                        lamb.gameObject.activeInHierarchy && p2.gameObject.activeInHierarchy)
                    {
                        // Example: with the Lamb at (0,0) and P2 at (1,-4), delta.y is -4, |x| is
                        // 1 and dist is about 4.12, so likelyStuck is true. With P2 at (0,-3),
                        // dist is 3, below 3.2, so it is false.
                        var delta = p2.transform.position - lamb.transform.position;
                        float dist = delta.magnitude;

                        // Only intervene when P2 is clearly below the entrance and still locked/downed.
                        bool likelyStuck =
                            delta.y < -2.8f &&
                            Mathf.Abs(delta.x) < 4.5f &&
                            dist > 3.2f;

                        // Evaluate detailed stuck indicators.
                        bool stateLocked = false;
                        bool falseDowned = IsFalseKnockedOutState(p2);
                        // Any exception while reading the state machine leaves stateLocked false,
                        // so only the false-knockout check can then trigger an intervention.
                        try
                        {
                            if (p2.state != null)
                            {
                                var st = p2.state.CURRENT_STATE;
                                stateLocked = p2.state.LockStateChanges ||
                                              st == StateMachine.State.FallingIntoDungeon ||
                                              st == StateMachine.State.HitThrown ||
                                              st == StateMachine.State.KnockBack ||
                                              st == StateMachine.State.Dead;
                            }
                        }
                        catch { }

                        // Only intervene when we're fairly sure he's actually stuck in entrance ledge, not freely moving.
                        bool shouldIntervene = likelyStuck && (stateLocked || falseDowned);
                        // Position alone never triggers a move. The body must also be locked, in a
                        // falling, thrown, knocked-back or dead state, or falsely knocked out.
                        if (shouldIntervene)
                        {
                            // P2 is placed 1.25 units to the Lamb's right and 0.1 below it.
                            Vector3 safe = lamb.transform.position + new Vector3(1.25f, -0.1f, 0f);
                            p2.transform.position = safe;

                            try
                            {
                                if (p2.state != null)
                                {
                                    // The lock is cleared before the state is forced to Idle, so
                                    // the body is not left locked in that Idle state.
                                    p2.state.LockStateChanges = false;
                                    p2.state.CURRENT_STATE = StateMachine.State.Idle;
                                }
                            }
                            catch { }
                            try
                            {
                                // Only a body at zero or less HP is raised to 2 HP; a living body
                                // keeps its current HP.
                                if (p2.health != null && p2.health.CurrentHP <= 0f)
                                    p2.health.HP = 2f;
                            }
                            catch { }
                            p2.IsKnockedOut = false;

                            Plugin.Log.LogWarning($"[MP] P2 entrance unstuck applied (dy={delta.y:0.00}, dist={dist:0.00}, stateLocked={stateLocked}, falseDowned={falseDowned})");
                            // One intervention ends the routine; the body is not checked again
                            // afterwards.
                            break;
                        }
                    }

                    yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                }
            }
            finally
            {
                _p2EntranceGuardRunning = false;
            }
        }

        // ── WeaponPodium_OnEnable: free-for-all interaction ──
        // Clone podiums are bound to an extra player slot, looked up by instance id or
        // inferred from the clone name.
        // After OnEnable, we forcibly restore interactability if this is a slot-bound clone.
        //
        // 3+ PLAYERS: We force-clear both podiums' LambOnly/GoatOnly when 3+ players.

        private static bool TryInferPodiumOwnerSlotFromName(Interaction_WeaponSelectionPodium podium, out int slot)
        {
            // Parses the digits after the last "_P", matched case-insensitively, and stops at the
            // first non-digit. For example, "WeaponPodium_P4(Clone)" reads 4 and gives slot 3. A
            // name ending in "_P" with no digits returns false.
            slot = -1;
            if (podium == null || string.IsNullOrEmpty(podium.name)) return false;
            int idx = podium.name.LastIndexOf("_P", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            int i = idx + 2;
            int numeric = 0;
            bool any = false;
            while (i < podium.name.Length && char.IsDigit(podium.name[i]))
            {
                any = true;
                numeric = numeric * 10 + (podium.name[i] - '0');
                i++;
            }
            if (!any) return false;

            // Clone names end in _PN, where N is the 1-based UI label.
            // Internal slot id is (N-1), so P3 => slot 2, P8 => slot 7.
            int inferred = numeric - 1;
            // P1 and P2 map to slots 0 and 1 and are rejected, as is any number past MAX_PLAYERS,
            // so only extra-player slots are ever inferred.
            if (inferred < 2 || inferred >= Plugin.MAX_PLAYERS) return false;
            slot = inferred;
            return true;
        }

        /// <summary>
        /// Looks up the instance-id cache first. On a miss it parses the name and caches the
        /// result, so later calls for the same podium skip the parse. ResetPodiumFlag empties this
        /// cache.
        /// </summary>
        private static bool TryGetPodiumOwnerSlot(Interaction_WeaponSelectionPodium podium, out int slot)
        {
            slot = -1;
            if (podium == null) return false;
            int id = podium.GetInstanceID();
            if (_podiumOwnerSlotByInstanceId.TryGetValue(id, out slot)) return true;
            if (!TryInferPodiumOwnerSlotFromName(podium, out slot)) return false;
            _podiumOwnerSlotByInstanceId[id] = slot;
            Plugin.Log.LogInfo($"[MP] Inferred podium owner slot {slot} from clone name '{podium.name}'");
            return true;
        }

        private static void RelaxPodiumAffinityFor3PlusPlayers(Interaction_WeaponSelectionPodium podium)
        {
            if (podium == null) return;
            // With two or fewer entries in the players list, the flags are left exactly as the
            // game set them.
            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 2) return;
            // With 3+ players, extra bodies must be free to use either podium.
            // Keep game data for 2-player parity; relax runtime affinity for 3+ only.
            podium.LambOnly = false;
            podium.GoatOnly = false;
            Interaction_WeaponSelectionPodium twin = null;
            try
            {
                // The twin is read through the reflected _twinPodiumField. A missing field or a
                // failed read counts as having no twin, so only this podium is relaxed.
                twin = (_twinPodiumField != null ? _twinPodiumField.GetValue(podium) : null) as Interaction_WeaponSelectionPodium;
            }
            catch { twin = null; }
            if (twin != null)
            {
                twin.LambOnly = false;
                twin.GoatOnly = false;
            }
        }

        /// <summary>
        /// Slots below 2 return at once, so the game's own Lamb and P2 podiums are never touched
        /// here. The owner argument does not affect the result; the podium's playerFarming binding
        /// is always cleared.
        /// </summary>
        private static void EnsurePodiumCloneOwner(Interaction_WeaponSelectionPodium podium, int slot, PlayerFarming owner, bool forceInteractable)
        {
            if (podium == null || slot < 2) return;

            // Both fields are looked up by reflection on every call. When the playerFarming field
            // is not found, the member is cleared directly instead.
            var pfField = typeof(Interaction).GetField("playerFarming", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var activatedField = typeof(Interaction_WeaponSelectionPodium).GetField("activated", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (pfField != null) pfField.SetValue(podium, null);
            else podium.playerFarming = null;
            podium.LambOnly = false;
            podium.GoatOnly = false;
            RelaxPodiumAffinityFor3PlusPlayers(podium);

            // A podium whose weapon is already taken keeps its interaction flags; only its
            // affinity and owner binding are reset.
            if (forceInteractable && !podium.WeaponTaken)
            {
                if (activatedField != null)
                    activatedField.SetValue(podium, false);
                podium.Interactable = true;
                podium.SecondaryInteractable = true;
                podium.enabled = true;
                podium.HasChanged = true;
            }
        }

        /// <summary>
        /// Retries for about 30 passes of 0.1 s. Passes spent while the podium is inactive also
        /// count toward the limit. Every active pass reapplies the open state, and the loop stops
        /// once a player for the slot is active. A destroyed podium compares equal to null, which
        /// also ends the loop.
        /// </summary>
        private static IEnumerator DeferredEnsurePodiumOwner(Interaction_WeaponSelectionPodium podium, int slot)
        {
            for (float waited = 0f; waited < 3.0f; waited += 0.1f)
            {
                if (podium == null) break;
                if (!podium.gameObject.activeInHierarchy)
                {
                    yield return new WaitForSeconds(0.1f);
                    continue;
                }

                var owner = FindActivePlayerBySlot(slot);
                EnsurePodiumCloneOwner(podium, slot, owner, true);
                if (owner != null) break;
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Relaxes affinity first for every podium, then reapplies the open state only to podiums
        /// resolved as slot-bound clones.
        /// </summary>
        public static void WeaponPodium_OnEnable_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            if (__instance == null) return;
            RelaxPodiumAffinityFor3PlusPlayers(__instance);

            int slot;
            if (TryGetPodiumOwnerSlot(__instance, out slot))
            {
                var owner = FindActivePlayerBySlot(slot);
                EnsurePodiumCloneOwner(__instance, slot, owner, true);
            }
        }

        // Keeps slot-bound clone podiums open to the interacting player.
        public static bool WeaponPodium_OnInteract_Prefix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            // Every path returns true, so the original OnInteract always runs. This prefix only
            // reopens a slot-bound clone just before any player uses it.
            if (__instance == null) return true;

            RelaxPodiumAffinityFor3PlusPlayers(__instance);
            int slot;
            if (!TryGetPodiumOwnerSlot(__instance, out slot))
                return true;

            if (state == null) return true;
            // A state without a PlayerFarming component leaves the clone exactly as it was before
            // the original method runs.
            var pf = state.GetComponent<PlayerFarming>();
            if (pf == null) return true;

            EnsurePodiumCloneOwner(__instance, slot, pf, true);
            return true;
        }

        public static void WeaponPodium_OnInteract_Postfix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            // Runs after the original interaction, so the affinity flags are cleared again
            // whatever that method set.
            RelaxPodiumAffinityFor3PlusPlayers(__instance);
        }

        private static void SpawnExtraPodiumsOfType(
            Interaction_WeaponSelectionPodium sourcePodium,
            List<int> extraSlots,
            FieldInfo isCoopField,
            string podLabel)
        {
            // An empty or null slot list creates no clones and destroys none of the earlier ones.
            if (extraSlots == null || extraSlots.Count == 0) return;

            // Each field looked up by reflection is skipped if it is missing. isCoopField is
            // written without a check, so callers must pass a valid field.
            var pfField = typeof(Interaction).GetField("playerFarming", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var usedField = typeof(Interaction_WeaponSelectionPodium).GetField("Used", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var actField = typeof(Interaction_WeaponSelectionPodium).GetField("activated", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var wtField = typeof(Interaction_WeaponSelectionPodium).GetField("<WeaponTaken>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            var coopPodField = typeof(Interaction_WeaponSelectionPodium).GetField("CoopPodium", BindingFlags.NonPublic | BindingFlags.Instance);
            var twinPodField = typeof(Interaction_WeaponSelectionPodium).GetField("TwinPodium", BindingFlags.NonPublic | BindingFlags.Instance);
            var initEnterField = typeof(Interaction_WeaponSelectionPodium).GetField("initialDungeonEnter", BindingFlags.NonPublic | BindingFlags.Instance);
            var coopInitEnterField = typeof(Interaction_WeaponSelectionPodium).GetField("coopInitialDungeonEnterSet", BindingFlags.NonPublic | BindingFlags.Instance);
            var owOptionsField = typeof(Interaction_WeaponSelectionPodium).GetField("otherWeaponOptions", BindingFlags.NonPublic | BindingFlags.Instance);

            Vector3 basePos = sourcePodium.transform.position;

            // Pedestal level: STARTING+1 (at least 1), or the source podium's own level when set.
            int extraWeaponLevel = Mathf.Max(1, DataManager.StartingEquipmentLevel + 1);
            try
            {
                var lvObj = _podiumWeaponLevelField != null ? _podiumWeaponLevelField.GetValue(sourcePodium) : null;
                if (lvObj is int podiumLevel && podiumLevel > 0) extraWeaponLevel = podiumLevel;
            }
            catch { /* ignore */ }

            // Save the run levels so each clone restores them.
            int savedRunWeaponLevel = DataManager.Instance.CurrentRunWeaponLevel;
            int savedRunCurseLevel = DataManager.Instance.CurrentRunCurseLevel;

            {
                foreach (int slot in extraSlots)
                {
                    // Lay out extra spots in rows of 3, centered above the source podium.
                    int idx = Mathf.Max(0, slot - 2);
                    int col = (idx % 3) - 1;       // -1, 0, +1
                    int row = (idx / 3) + 1;       // rows above the podium
                    Vector3 spotPos = basePos + new Vector3(col * 1.45f, row * 1.35f, 0f);

                    // Track existing clones for this slot so we don't duplicate or accumulate stale ones.
                    if (!_podiumClones.TryGetValue(slot, out var cloneList))
                    {
                        cloneList = new List<Interaction_WeaponSelectionPodium>();
                        _podiumClones[slot] = cloneList;
                    }

                    // Drop missing entries and destroy earlier clones of this podium type.
                    for (int k = cloneList.Count - 1; k >= 0; k--)
                    {
                        var existing = cloneList[k];
                        if (existing == null) { cloneList.RemoveAt(k); continue; }
                        if (existing.name.StartsWith(podLabel + "Podium_", StringComparison.Ordinal))
                        {
                            // The id mapping is removed before the destroy, so a stale instance id
                            // can no longer resolve to a slot.
                            _podiumOwnerSlotByInstanceId.Remove(existing.GetInstanceID());
                            UnityEngine.Object.Destroy(existing.gameObject);
                            cloneList.RemoveAt(k);
                        }
                    }

                    // The clone shares the source's parent, so it stays under the same part of the
                    // scene.
                    var clone = UnityEngine.Object.Instantiate(sourcePodium.gameObject, sourcePodium.transform.parent);
                    clone.transform.position = spotPos;
                    clone.transform.rotation = sourcePodium.transform.rotation;
                    // Tag the name with the owner slot so it can be inferred later.
                    clone.name = $"{podLabel}Podium_P{slot + 1}";
                    // Force-enable all renderers.
                    foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = true;

                    var newPod = clone.GetComponent<Interaction_WeaponSelectionPodium>();

                    // Restore the run levels and give the clone the pedestal level.
                    DataManager.Instance.CurrentRunWeaponLevel = savedRunWeaponLevel;
                    DataManager.Instance.CurrentRunCurseLevel = savedRunCurseLevel;
                    _podiumWeaponLevelField?.SetValue(newPod, extraWeaponLevel);
                    _podiumIncreaseWeaponLevelField?.SetValue(newPod, false);

                    // The copy drops the coop flag and its links to any coop podium, twin podium
                    // or other weapon options, so it acts on its own and never removes another
                    // podium's weapon. The options become an empty array rather than null.
                    isCoopField.SetValue(newPod, false);
                    newPod.DestroyOtherWeaponInCoop = false;

                    pfField?.SetValue(newPod, null);
                    if (usedField != null) usedField.SetValue(newPod, false);
                    if (actField != null) actField.SetValue(newPod, false);
                    if (wtField != null) wtField.SetValue(newPod, false);

                    if (coopPodField != null) coopPodField.SetValue(newPod, null);
                    if (twinPodField != null) twinPodField.SetValue(newPod, null);
                    if (initEnterField != null) initEnterField.SetValue(newPod, false);
                    if (coopInitEnterField != null) coopInitEnterField.SetValue(newPod, false);
                    if (owOptionsField != null) owOptionsField.SetValue(newPod, new Interaction_WeaponSelectionPodium[0]);

                    // Free interaction for any player.
                    newPod.LambOnly = false;
                    newPod.GoatOnly = false;
                    // The interaction flags are opened only while the weapon is untaken, but
                    // HasChanged is set either way.
                    if (!newPod.WeaponTaken)
                    {
                        newPod.Interactable = true;
                        newPod.SecondaryInteractable = true;
                        newPod.enabled = true;
                    }
                    newPod.HasChanged = true;
                    cloneList.Add(newPod);
                    // The slot is registered before EnsurePodiumCloneOwner runs. The deferred
                    // retry is started on the clone itself, so destroying the clone also stops
                    // that coroutine.
                    _podiumOwnerSlotByInstanceId[newPod.GetInstanceID()] = slot;
                    EnsurePodiumCloneOwner(newPod, slot, null, true);
                    if (FindActivePlayerBySlot(slot) == null) newPod.StartCoroutine(DeferredEnsurePodiumOwner(newPod, slot));

                    Plugin.Log.LogInfo($"Extra {podLabel} podium P{slot + 1} at {spotPos} (free interact)");
                }
            }
        }

        /// <summary>
        /// _podiumClones is not cleared here. Its leftover entries are dropped or destroyed by the
        /// next spawn pass through the null and name-prefix checks.
        /// </summary>
        public static void ResetPodiumFlag()
        {
            _spawnedExtraWeaponPodiums = false;
            _spawnedExtraSpellPodiums = false;
            _podiumOwnerSlotByInstanceId.Clear();
        }

        // ── PositionAllPlayers postfix: spawn all players tightly around entry ──
        // Must run AFTER the base game positions the players.
        // Ensures players spawn together, not scattered across the world.
        // With 3+ simultaneous players, snap *all* active bodies into the compact formation.
        public static void PositionAllPlayers_Postfix(Vector3 pos)
        {
            // Runs only in co-op with more than two entries in the players list. Incrementing the
            // token makes any older guard coroutine exit on its next pass.
            if (!CoopManager.CoopActive || PlayerFarming.players == null || PlayerFarming.players.Count <= 2)
                return;

            int entryToken = ++_compactRoomEntryToken;
            ApplyCompactRoomEntryFormation(pos, snapOnlyOutliers: true, reason: "PositionAllPlayers");

            if (CoopManager.Instance != null)
                CoopManager.Instance.StartCoroutine(CompactRoomEntryGuardRoutine(pos, entryToken));
        }

        private static IEnumerator CompactRoomEntryGuardRoutine(Vector3 entryPosition, int token)
        {
            // The guard makes up to 6 passes, 0.2 s of real time apart, so it lasts about one
            // second and is not stalled by timeScale. The first pass always runs; later passes run
            // only while a transition is still playing.
            for (int i = 0; i < 6; i++)
            {
                if (token != _compactRoomEntryToken) yield break;
                if (i > 0 && !MMTools.MMTransition.IsPlaying) yield break;
                ApplyCompactRoomEntryFormation(entryPosition, snapOnlyOutliers: true, reason: "RoomEntryGuard");
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }

        /// <summary>
        /// Every active body is moved, with no distance test. The Lamb uses offset 0, and others
        /// use their playerID clamped into [1, Length-1]. For example, with four offsets a playerID
        /// of 6 clamps to 3 and shares the offset of player 3.
        /// </summary>
        private static void ApplyCompactRoomEntryFormation(
            Vector3 entryPosition,
            bool snapOnlyOutliers,
            string reason)
        {
            if (PlayerFarming.players == null) return;

            foreach (var player in PlayerFarming.players)
            {
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy) continue;

                int offsetIndex = player.isLamb ? 0 : Mathf.Clamp(player.playerID, 1, SpawnOffsets.Length - 1);
                player.transform.position = entryPosition + SpawnOffsets[offsetIndex];
            }
        }

        /// <summary>
        /// Returns false, which skips the base method, only in a dungeon with saved extra slots, no
        /// deferral already pending, and fewer players than the target. Example: two saved extras
        /// give a target of 4; with 3 players present, positioning is deferred to the coroutine.
        /// </summary>
        public static bool PositionAllPlayers_Prefix(Vector3 pos, bool increment)
        {
            // Log the dungeon room type as early as possible.
            LogDungeonRoomTypeIfChanged();

            // Defer until all extra players exist.
            if (_savedExtraSlotCount <= 0)
                return true; // Solo — let game handle it
            if (_positioningDeferred)
                return true; // Already positioning

            if (!GameManager.IsDungeon(PlayerFarming.Location))
                return true; // Not a dungeon — let game handle it

            int targetCount = 1 + _savedExtraSlotCount + 1; // Lamb + extras + P2
            if (PlayerFarming.playersCount >= targetCount)
                return true; // All players exist — let game handle it

            _positioningDeferred = true;
            Plugin.Log.LogInfo($"PositionAllPlayers deferred — waiting for {targetCount} players (have {PlayerFarming.playersCount})");

            if (CoopManager.Instance != null)
            {
                CoopManager.Instance.StartCoroutine(DeferredPositionAllPlayers(pos, increment, targetCount));
            }
            return false; // Suppress base PositionAllPlayers
        }
        /// <summary>
        /// Prefers the first active Lamb in the players list. Otherwise it falls back to
        /// PlayerFarming.Instance when that is a Lamb, even if inactive, and returns null when
        /// neither is found. Exceptions from either lookup are swallowed.
        /// </summary>
        private static PlayerFarming FindCanonicalLamb()
        {
            try
            {
                if (PlayerFarming.players != null)
                {
                    foreach (var player in PlayerFarming.players)
                    {
                        if (player != null && player.isLamb && player.gameObject != null && player.gameObject.activeInHierarchy)
                            return player;
                    }
                }
            }
            catch { }

            try
            {
                var instance = PlayerFarming.Instance;
                if (instance != null && instance.isLamb)
                    return instance;
            }
            catch { }

            return null;
        }



        // ── Door single-trigger patch ──
        // Converts a body-local dungeon door contact into the canonical Lamb door event.
        public static bool Door_OnTriggerEnter2D_Prefix(Door __instance, ref Collider2D collision)
        {
            // A blocked vote skips the door's handler entirely, before any co-op check.
            if (DoorTransitionVote.ShouldBlockDoorTrigger(__instance, collision))
                return false;

            if (!CoopManager.CoopActive || collision == null)
                return true;

            try
            {
                var player = collision.gameObject.GetComponent<PlayerFarming>();
                // The Lamb and P2 (playerID 1) reach the door unchanged; only extra bodies are
                // rerouted.
                if (player == null || player.isLamb || player.playerID < 2)
                    return true;

                var lamb = FindCanonicalLamb();
                if (lamb == null)
                {
                    Plugin.Log.LogWarning($"[MP] Could not route door trigger from playerID={player.playerID}: Lamb not found");
                    return true;
                }

                // The ref argument is swapped for the Lamb's collider, so the original handler
                // sees the Lamb. If no collider is found, the handler still runs with the extra
                // body's own collider.
                var lambCollider = lamb.GetComponent<Collider2D>();
                if (lambCollider == null) lambCollider = lamb.GetComponentInChildren<Collider2D>(true);
                if (lambCollider != null)
                {
                    collision = lambCollider;
                    Plugin.Log.LogInfo($"[MP] Routed room door trigger from playerID={player.playerID} through Lamb");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MP] Door trigger routing failed: {ex.Message}");
            }

            return true;
        }

        // ── Building: defer to the building transition vote ──
        public static bool EnterBuilding_OnTriggerEnter2D_Prefix(EnterBuilding __instance, Collider2D __0)
        {
            // __0 is the trigger's first argument. The original runs unless the building vote
            // blocks it.
            return !BuildingTransitionVote.ShouldBlockBuildingTrigger(__instance, __0);
        }

        // ══════════════════════════════════════════════════════════════
        //  ROOM TRANSITION WATCHDOG
        // ══════════════════════════════════════════════════════════════

        public static void MMTransition_Play_Postfix(MMTools.MMTransition.TransitionType transitionType)
        {
            // Personal menus and any conversation are closed on every transition start in co-op,
            // even when no watchdog is started below.
            if (CoopManager.CoopActive)
            {
                int closedPanels = CoopMenuOverlaySession.CloseAllForTransition();
                bool closedConversation = false;
                if (CoopConversationSession.Active)
                {
                    closedConversation = CoopEmergencyEscape.TryForceCloseConversation("room transition");
                    CoopConversationSession.EmergencyRecoverAll();
                }
                if (closedPanels > 0 || closedConversation)
                    Plugin.Log.LogInfo($"[QoL] Transition cleanup closed {closedPanels} personal menu(s) and conversation={closedConversation}");
            }

            if (!CoopManager.CoopActive || CoopManager.Instance == null || !MMTools.MMTransition.IsPlaying)
                return;

            int token = ++_roomTransitionWatchdogToken;
            // A ChangeRoom transition gets a 6 s timeout and any other type gets 12 s. Both
            // coroutines share one token, so a later transition cancels them together.
            float timeout = transitionType == MMTools.MMTransition.TransitionType.ChangeRoom ? 6f : 12f;
            CoopManager.Instance.StartCoroutine(PostTransitionGroupValidationRoutine(token, transitionType.ToString(), false));
            CoopManager.Instance.StartCoroutine(RoomTransitionWatchdogRoutine(token, timeout, transitionType.ToString()));
        }

        private static IEnumerator PostTransitionGroupValidationRoutine(int token, string reason, bool regroupAll)
        {
            // Waits up to 0.5 s of real time for the transition to start, then up to 12 s for it
            // to end. A newer token, or a transition still playing after that, abandons the
            // regroup.
            float startDeadline = Time.unscaledTime + 0.5f;
            while (token == _roomTransitionWatchdogToken && !MMTools.MMTransition.IsPlaying && Time.unscaledTime < startDeadline)
                yield return null;
            float endDeadline = Time.unscaledTime + 12f;
            while (token == _roomTransitionWatchdogToken && MMTools.MMTransition.IsPlaying && Time.unscaledTime < endDeadline)
                yield return null;
            if (token != _roomTransitionWatchdogToken || MMTools.MMTransition.IsPlaying) yield break;
            yield return new WaitForSecondsRealtime(0.15f);
            TransitionVotePlayerState.RestoreAll();

            var lamb = FindCanonicalLamb();
            if (lamb == null || PlayerFarming.players == null) yield break;
            int regrouped = 0;
            foreach (var p in PlayerFarming.players)
            {
                if (p == null || p == lamb) continue;
                if (p.gameObject == null || !p.gameObject.activeInHierarchy) continue;
                Vector3 pos = p.transform.position;
                bool invalid = float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsInfinity(pos.x) || float.IsInfinity(pos.y);
                bool legitimatelyDowned = IsLikelyLegitDownedState(p);
                // Example: with the Lamb at (0,0), a body at (20,0) is 20 units away and is
                // regrouped, while one at (10,5) is about 11.2 away and stays. NaN or infinite
                // coordinates always regroup, and with regroupAll every body that is not
                // legitimately downed does too.
                if ((regroupAll && !legitimatelyDowned) || invalid || Vector2.Distance(pos, lamb.transform.position) > 16f)
                {
                    // Uses InitialSpawnOffsets, not SpawnOffsets. playerID is clamped into [1,
                    // Length-1], so index 0 is never used for these bodies.
                    int offsetIndex = Mathf.Clamp(p.playerID, 1, InitialSpawnOffsets.Length - 1);
                    p.transform.position = lamb.transform.position + InitialSpawnOffsets[offsetIndex];
                    if (p.state != null)
                    {
                        p.state.LockStateChanges = false;
                        // Downed bodies are unlocked and moved but keep their current state, so
                        // they are not forced to Idle.
                        if (!legitimatelyDowned) p.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                    regrouped++;
                }
            }
            if (regrouped > 0)
                Plugin.Log.LogWarning($"[MP] Post-transition validation regrouped/recovered {regrouped} player(s) in the loaded area ({reason})");
        }

        /// <summary>
        /// As a Harmony finalizer, returning null swallows the exception. With no exception it
        /// returns null and nothing changes.
        /// </summary>
        public static Exception BiomeChangeRoomRoutine_Finalizer(Exception __exception)
        {
            if (__exception == null) return null;

            Plugin.Log.LogError($"[MP] Biome room change failed; scheduling transition recovery: {__exception}");
            QueueImmediateTransitionRecovery("Biome ChangeRoom exception");

            // Suppress the native exception so the run is not left frozen behind an active transition.
            return null;
        }

        /// <summary>
        /// Handles a failed room fade the same way, scheduling recovery and swallowing the
        /// exception.
        /// </summary>
        public static Exception MMTransitionChangeRoomRoutine_Finalizer(Exception __exception)
        {
            if (__exception == null) return null;

            Plugin.Log.LogError($"[MP] MMTransition room fade failed; recovering immediately: {__exception}");
            QueueImmediateTransitionRecovery("MMTransition ChangeRoom exception");
            return null;
        }

        private static void QueueImmediateTransitionRecovery(string reason)
        {
            // Incrementing the token cancels any pending watchdog or validation that used the old
            // value. The new watchdog acts after only 0.1 s.
            int token = ++_roomTransitionWatchdogToken;
            if (CoopManager.Instance != null)
            {
                CoopManager.Instance.StartCoroutine(RoomTransitionWatchdogRoutine(token, 0.1f, reason));
            }
            else
            {
                // Without a CoopManager to run coroutines, the transition is stopped at once, time
                // scale is reset to 1, and the simulation is unpaused directly.
                try { MMTools.MMTransition.ForceStopMMTransition(); } catch { }
                Time.timeScale = 1f;
                SimulationManager.UnPause();
            }
        }

        private static IEnumerator RoomTransitionWatchdogRoutine(int token, float timeoutSeconds, string reason)
        {
            // Real time is used because a stuck transition may leave timeScale at zero.
            yield return new WaitForSecondsRealtime(timeoutSeconds);
            if (token != _roomTransitionWatchdogToken || !MMTools.MMTransition.IsPlaying)
                yield break;

            Plugin.Log.LogWarning($"[MP] Transition watchdog timed out after {timeoutSeconds:0.0}s ({reason}); attempting ResumePlay");
            try
            {
                MMTools.MMTransition.ResumePlay();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MP] ResumePlay recovery failed: {ex.Message}");
            }

            // Gives ResumePlay up to 0.75 s to finish the transition before escalating to a force
            // stop.
            float waitUntil = Time.realtimeSinceStartup + 0.75f;
            while (token == _roomTransitionWatchdogToken && MMTools.MMTransition.IsPlaying && Time.realtimeSinceStartup < waitUntil)
                yield return null;

            if (token != _roomTransitionWatchdogToken)
                yield break;

            if (MMTools.MMTransition.IsPlaying)
            {
                try
                {
                    MMTools.MMTransition.ForceStopMMTransition();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[MP] ForceStopMMTransition recovery failed: {ex.Message}");
                }
            }

            // Player recovery runs whenever this watchdog's token is still current, including when
            // ResumePlay alone ended the transition.
            RecoverPlayersAfterStuckTransition(reason);
        }
    }
}
