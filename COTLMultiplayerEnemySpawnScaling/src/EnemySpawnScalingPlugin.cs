/*
 * Adds extra dungeon enemies when three to eight players are present, by cloning enemies from
 * Harmony hooks on the game's spawner, round and encounter methods. A round start opens a new room
 * token and clears the per-room sets of scaled encounters, clones and boss-health ids. Encounter
 * setup clones eligible units in one batch, while spawner Create calls made while an
 * EnemyRoundsBase instance exists add copies through a fractional carry. Clones are recorded by
 * instance id and guarded by a reentrancy flag, so the spawner hooks they trigger do not multiply
 * them again. The multiplier comes from a difficulty level stored in PlayerPrefs and the live
 * player count, and boss-like enemies are kept out of cloning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace COTLMultiplayerEnemySpawnScaling
{
    /// <summary>
    /// Holds the Harmony prefix and postfix targets plus all shared per-room state, so every hook
    /// reads and writes the same static sets, carry and token.
    /// </summary>
    internal static class EnemySpawnPatches
    {
        /// <summary>
        /// PlayerPrefs key holding the difficulty level; reads default to 1 and are clamped to
        /// 0..3, so a missing or out-of-range value never selects an undefined tier.
        /// </summary>
        private const string DifficultyPlayerPrefsKey = "COTLMP.8PDifficulty";

        /// <summary>
        /// Counts players whose GameObject is active in the hierarchy, takes the larger of that and
        /// PlayerFarming.playersCount, and clamps to 1..8; e.g. 3 active but playersCount 2 gives
        /// 3, and an empty list gives 1.
        /// </summary>
        private static int GetActualPlayerCount()
        {
            int dynamicCount = 0;
            if (PlayerFarming.players != null)
            {
                foreach (PlayerFarming player in PlayerFarming.players)
                {
                    if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy)
                        continue;
                    dynamicCount++;
                }
            }

            // Trust whichever is higher. PlayerFarming.playersCount can lag during room/scene transitions.
            return Mathf.Clamp(Mathf.Max(dynamicCount, PlayerFarming.playersCount), 1, 8);
        }

        /// <summary>
        /// Runs before each round starts. Round 0 or 1, or a token never set, starts a new room:
        /// the token advances and all three dedupe sets empty, so ids reused by Unity in a later
        /// room are not mistaken for already-scaled objects.
        /// </summary>
        public static void EnemyRoundsBase_RoundStarted_Prefix(int round, int totalRounds)
        {
            bool newRoomToken = round <= 1 || _roomToken == 0;
            if (newRoomToken)
            {
                _roomToken++;
                _scaledEncounterInstanceIds.Clear();
                _scaledSpawnInstanceIds.Clear();
                _scaledBossHealthIds.Clear();
            }
            // Reset on every round, not just new rooms, so fractional extras never spill from one
            // round into the next.
            _extraSpawnCarry = 0f;

            EnemySpawnScalingPlugin.Log.LogInfo(
                $"[SpawnScale] round start {round}/{totalRounds} token={_roomToken} newRoomToken={newRoomToken} (players={GetActualPlayerCount()}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }

        /// <summary>
        /// Postfix on the static Create; each real spawn is offered to the per-spawn scaler, tagged
        /// with its hook name for the log.
        /// </summary>
        public static void EnemySpawner_Create_Postfix(Vector3 Position, Transform Parent, GameObject Spawn)
        {
            LogHookSeen("Create");
            Debug.Log("[SPAWNSCALE_HOOK_017] Create");
            TrySpawnScaledCopies(Position, Parent, Spawn, "Create");
        }

        /// <summary>
        /// Also fires for clones this class passes to CreateWithAndInitInstantiatedEnemy;
        /// TrySpawnScaledCopies rejects those through the reentrancy flag or the clone-id set.
        /// </summary>
        public static void EnemySpawner_CreateWithAndInit_Postfix(Vector3 Position, Transform Parent, GameObject Spawn)
        {
            LogHookSeen("CreateWithInit");
            Debug.Log("[SPAWNSCALE_HOOK_017] CreateWithInit");
            TrySpawnScaledCopies(Position, Parent, Spawn, "CreateWithInit");
        }

        public static void EnemySpawner_InitAndInstantiate_Postfix(EnemySpawner __instance, GameObject __0)
        {
            // Intentionally no logic here to avoid double-spawning in rooms that use static Create + InitAndInstantiate.
            LogHookSeen("InitAndInstantiate");
            Debug.Log("[SPAWNSCALE_HOOK_017] InitAndInstantiate");
        }

        public static void EnemySpawner_Init_Postfix(EnemySpawner __instance, GameObject __0)
        {
            // Diagnostic only.
            LogHookSeen("Init");
            Debug.Log("[SPAWNSCALE_HOOK_017] Init");
        }

        /// <summary>
        /// Only records that the hook fired; enemies added to a round are not scaled here.
        /// </summary>
        public static void EnemyRoundsBase_AddEnemyToRound_Postfix(Health e)
        {
            if (e == null) return;
            LogHookSeen("AddEnemyToRound");
        }

        /// <summary>
        /// Clones eligible units once per encounter after the game assigns shields and groups, so
        /// static rooms are scaled in one batch instead of per spawn.
        /// </summary>
        public static void EnemyEncounterChanceEvents_AssignShieldsAndGroups_Postfix(EnemyEncounterChanceEvents __instance)
        {
            if (__instance == null) return;
            if (!ShouldScaleDungeonSpawns(out string gateReason))
            {
                LogSkip("encounter_gate=" + gateReason);
                return;
            }

            // The encounter's instance id times 397, XORed with the room's hash (multiplication
            // binds tighter), keys the encounter so the same object in a different room is scaled
            // separately; the set's Add returning false means this encounter was already handled.
            int room = RoomManager.r != null ? RoomManager.r.GetHashCode() : 0;
            int encounterKey = __instance.gameObject.GetInstanceID() * 397 ^ room;
            if (!_scaledEncounterInstanceIds.Add(encounterKey)) return;

            UnitObject[] units;
            try
            {
                // Includes inactive children in the search, but the filter below drops inactive
                // units, so only enemies already live in the room are copied.
                units = __instance.GetComponentsInChildren<UnitObject>(true);
            }
            catch
            {
                return;
            }

            if (units == null || units.Length == 0) return;

            List<UnitObject> eligibleUnits = new List<UnitObject>();
            foreach (UnitObject unit in units)
            {
                // Keeps only active Team2 units that are not clones, not boss-like, and carry no
                // MinionProtector, LineRenderer, leader, demon or friendly component, the same
                // families the per-spawn path rejects.
                if (unit == null || unit.gameObject == null || !unit.gameObject.activeInHierarchy) continue;
                if (unit.health == null || unit.health.team != Health.Team.Team2) continue;
                if (unit.GetComponent<SpawnScaleCloneMarker>() != null) continue;
                if (IsHealthScaleOnlyEnemy(unit.gameObject)) continue;
                if (unit.GetComponent<MinionProtector>() != null) continue;
                if (unit.GetComponent<LineRenderer>() != null) continue;
                if (HasComponentInChildren(unit.gameObject, DungeonLeaderMechanicsType)) continue;
                if (HasComponentInChildren(unit.gameObject, DemonType)) continue;
                if (HasComponentInChildren(unit.gameObject, FriendlyEnemyType)) continue;
                eligibleUnits.Add(unit);
            }

            if (eligibleUnits.Count == 0) return;
            // Extra count comes from the whole eligible group, e.g. 5 eligible at x1.25 gives
            // ceil(6.25) - 5 = 2 extras.
            int extraEnemies = GetRoomExtraCount(eligibleUnits.Count);
            if (extraEnemies <= 0) return;

            int spawned = 0;
            for (int i = 0; i < extraEnemies; i++)
            {
                // Round-robin over eligible units: with 3 eligible and 5 extras, sources are units
                // 0, 1, 2, 0, 1.
                UnitObject sourceUnit = eligibleUnits[i % eligibleUnits.Count];
                if (sourceUnit == null || sourceUnit.gameObject == null) continue;

                try
                {
                    GameObject clone = Object.Instantiate(sourceUnit.gameObject, sourceUnit.transform.parent);
                    clone.name = sourceUnit.gameObject.name + "_SpawnScale";
                    // The marker lets later encounter scans skip this clone, so re-running the
                    // scan never copies a copy.
                    SpawnScaleCloneMarker marker = clone.AddComponent<SpawnScaleCloneMarker>();
                    marker.RoomToken = _roomToken;
                    SanitizeClone(clone);
                    // Recorded before the spawner call, so when the CreateWithAndInit postfix sees
                    // this clone it finds and removes the id and rejects it instead of spawning
                    // more.
                    _scaledSpawnInstanceIds.Add(clone.GetInstanceID());
                    clone.transform.position = GetNearbySpawnPoint(sourceUnit.transform.position, i);
                    // The clone is deactivated before being handed to the spawner, matching how
                    // the per-spawn path passes its clones.
                    clone.SetActive(false);
                    EnemySpawner.CreateWithAndInitInstantiatedEnemy(clone.transform.position, clone.transform.parent, clone);
                    spawned++;
                }
                catch (Exception ex)
                {
                    EnemySpawnScalingPlugin.Log.LogWarning("[SpawnScale] room clone failed: " + ex.Message);
                }
            }

            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] room-scale eligible={eligibleUnits.Count} spawnedExtra={spawned} players={GetActualPlayerCount()} loc={PlayerFarming.Location}");
        }

        /// <summary>
        /// Per-spawn scaler for rooms driven by EnemyRoundsBase. Checks run cheapest and most
        /// specific first: reentrancy, null, known clone, boss-like, static room, gate,
        /// eligibility, then the carry decides how many copies this spawn gets.
        /// </summary>
        private static void TrySpawnScaledCopies(Vector3 position, Transform parent, GameObject spawnPrefab, string source)
        {
            // True only while this method is spawning its own copies, which re-enter through the
            // patched CreateWithAndInitInstantiatedEnemy.
            if (_spawningScaledCopy) return;
            if (spawnPrefab == null) return;

            int sourceId = spawnPrefab.GetInstanceID();
            // Removing the id makes the rejection one-shot per clone id, so the set does not keep
            // it after its own spawn has been seen.
            if (_scaledSpawnInstanceIds.Remove(sourceId))
            {
                LogReject("scaled_copy_source");
                return;
            }

            if (IsHealthScaleOnlyEnemy(spawnPrefab))
            {
                LogReject("boss_health_owned_by_main");
                return;
            }

            // Static room encounters are applied at encounter/round boundaries. Per-spawn copies cause
            // persistent physical-enemy over-scaling and animation/world-load instability.
            if (EnemyRoundsBase.Instance == null)
            {
                LogSkip("static_room_owned_by_encounter");
                return;
            }

            if (!ShouldScaleDungeonSpawns(out string gateReason))
            {
                LogSkip("gate=" + gateReason);
                return;
            }

            if (!IsEligibleEnemyPrefab(spawnPrefab)) return;

            int extraEnemiesThisSpawn = GetExtraSpawnsForThisEnemy();
            if (extraEnemiesThisSpawn <= 0) return;

            try
            {
                // Set before the loop and cleared in finally, so an exception mid-loop cannot
                // leave spawning disabled.
                _spawningScaledCopy = true;
                for (int index = 0; index < extraEnemiesThisSpawn; index++)
                {
                    // Each index gets a different angle around the original spawn position, so
                    // copies do not stack on one point.
                    Vector3 spawnPoint = GetNearbySpawnPoint(position, index);
                    var clone = Object.Instantiate(spawnPrefab, parent);
                    SpawnScaleCloneMarker marker = clone.AddComponent<SpawnScaleCloneMarker>();
                    marker.RoomToken = _roomToken;
                    _scaledSpawnInstanceIds.Add(clone.GetInstanceID());
                    clone.SetActive(false);
                    EnemySpawner.CreateWithAndInitInstantiatedEnemy(spawnPoint, parent, clone);
                }

                EnemySpawnScalingPlugin.Log.LogInfo(
                    $"[SpawnScale] source={source} players={GetActualPlayerCount()} spawnedExtra={extraEnemiesThisSpawn} carry={_extraSpawnCarry:0.00}");
            }
            catch (Exception ex)
            {
                EnemySpawnScalingPlugin.Log.LogWarning("[SpawnScale] Failed to spawn scaled enemy copy: " + ex.Message);
            }
            finally
            {
                _spawningScaledCopy = false;
            }
        }

        /// <summary>
        /// Gate shared by both scaling paths; the first failing check sets blockedReason for the
        /// throttled skip log, and success leaves it empty.
        /// </summary>
        private static bool ShouldScaleDungeonSpawns(out string blockedReason)
        {
            blockedReason = string.Empty;

            // Two-player always works. Scale only when 3+ players are present.
            if (GetActualPlayerCount() <= 2) { blockedReason = "players_le_2"; return false; }
            if (!GameManager.IsDungeon(PlayerFarming.Location)) { blockedReason = "not_dungeon"; return false; }
            // Once the current rounds are completed no more extras are added.
            if (EnemyRoundsBase.Instance != null && EnemyRoundsBase.Instance.Completed) { blockedReason = "rounds_completed"; return false; }

            // CoopManager can briefly report false while the dungeon layout/enemies are being generated,
            // so it is not checked here.
            return true;
        }

        /// <summary>
        /// Per-spawn eligibility: needs a Health on Team2 and none of the leader, demon or friendly
        /// component types anywhere in its children; each rejection is logged with its reason.
        /// </summary>
        private static bool IsEligibleEnemyPrefab(GameObject spawnPrefab)
        {
            Health health = spawnPrefab.GetComponent<Health>();
            if (health == null) { LogReject("no_health"); return false; }
            if (health.team != Health.Team.Team2) { LogReject("team_" + health.team.ToString()); return false; }
            if (HasComponentInChildren(spawnPrefab, DungeonLeaderMechanicsType)) { LogReject("dungeon_leader"); return false; }
            if (HasComponentInChildren(spawnPrefab, DemonType)) { LogReject("demon"); return false; }
            if (HasComponentInChildren(spawnPrefab, FriendlyEnemyType)) { LogReject("friendly_enemy"); return false; }

            // Mini-bosses are not rejected here; IsHealthScaleOnlyEnemy handles them before this check.
            return true;
        }

        /// <summary>
        /// Multiplies HP for boss-like enemies instead of cloning them. Returns true whenever the
        /// object counts as boss-like and has Health, even when it was already scaled or no scaling
        /// applies, and false otherwise.
        /// </summary>
        private static bool TryScaleBossLikeHealth(GameObject go, string source)
        {
            if (go == null) return false;

            if (!IsHealthScaleOnlyEnemy(go))
                return false;

            Health health = go.GetComponent<Health>();
            if (health == null)
                return false;

            int id = go.GetInstanceID();
            // Add returns false for an id already scaled in this room, so HP is multiplied at most
            // once per object per room token.
            if (!_scaledBossHealthIds.Add(id))
                return true;

            int actualPlayers = GetActualPlayerCount();
            // 50% more HP for each player beyond two: 3 players gives x1.50, 8 players gives
            // x4.00; at two or fewer the multiplier is 1 and nothing changes.
            float multiplier = 1f + 0.50f * Mathf.Max(0, actualPlayers - 2);
            if (multiplier <= 1f)
                return true;

            // Both maximum and current HP are scaled, keeping the enemy's health fraction the
            // same.
            health.totalHP *= multiplier;
            health.HP *= multiplier;
            EnemySpawnScalingPlugin.Log.LogInfo(
                $"[SpawnScale] boss-health source={source} enemy={GetEnemyName(go)} mult={multiplier:0.00} players={actualPlayers}");
            return true;
        }

        /// <summary>
        /// Decides which enemies are kept out of cloning: anything with leader mechanics in its
        /// children, or whose EnemyType name contains "Boss" in any case.
        /// </summary>
        private static bool IsHealthScaleOnlyEnemy(GameObject go)
        {
            if (go == null) return false;
            if (HasComponentInChildren(go, DungeonLeaderMechanicsType)) return true;

            UnitObject unit = go.GetComponent<UnitObject>();
            if (unit == null) return false;

            // The check works on the enum's name, so it depends on enum member naming rather than
            // a flag on the unit.
            string enemyType = unit.EnemyType.ToString();
            if (string.IsNullOrEmpty(enemyType)) return false;

            // Mini bosses are boss-like. Duplicating them can softlock encounters or collapse rooms.
            // The DuplicateMiniBosses setting opts back into duplicating them; by default they are excluded.
            if (enemyType.IndexOf("MiniBoss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                enemyType.IndexOf("Miniboss", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // With DuplicateMiniBosses on, a mini-boss returns false here and becomes
                // clonable; with it off the name falls through to the "Boss" check and returns
                // true.
                if (EnemySpawnScalingPlugin.DuplicateMiniBosses != null &&
                    EnemySpawnScalingPlugin.DuplicateMiniBosses.Value)
                    return false;
            }

            // True named bosses and mini-bosses are intentionally excluded from replication.
            if (enemyType.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        /// <summary>
        /// Name used only in log lines; falls back to "Unknown" when there is no object or
        /// UnitObject.
        /// </summary>
        private static string GetEnemyName(GameObject go)
        {
            UnitObject unit = go != null ? go.GetComponent<UnitObject>() : null;
            return unit != null ? unit.EnemyType.ToString() : "Unknown";
        }

        /// <summary>
        /// Throttled to one line every 2 seconds of unscaled time, so pauses and time scaling do
        /// not change the rate, and repeated skips cannot flood the log.
        /// </summary>
        private static void LogSkip(string reason)
        {
            float now = Time.unscaledTime;
            if (now < _nextSkipLogAt) return;
            _nextSkipLogAt = now + 2f;
            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] skip {reason} (players={GetActualPlayerCount()}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }

        /// <summary>
        /// Throttled to one hook line every 1.5 seconds across all hooks, so only a sample of hook
        /// activity reaches the log.
        /// </summary>
        private static void LogHookSeen(string hook)
        {
            float now = Time.unscaledTime;
            if (now < _nextHookLogAt) return;
            _nextHookLogAt = now + 1.5f;
            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] hook={hook} seen (players={GetActualPlayerCount()}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }

        /// <summary>
        /// Same 2-second throttle as skips but on its own timer, so rejections and skips don't
        /// suppress each other.
        /// </summary>
        private static void LogReject(string reason)
        {
            float now = Time.unscaledTime;
            if (now < _nextRejectLogAt) return;
            _nextRejectLogAt = now + 2f;
            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] reject {reason} (players={GetActualPlayerCount()}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }

        /// <summary>
        /// Log-only helper; "null" means no CoopManager instance exists, otherwise the static
        /// CoopActive flag is reported.
        /// </summary>
        private static string GetCoopStateForLog()
        {
            if (CoopManager.Instance == null) return "null";
            return CoopManager.CoopActive ? "active" : "inactive";
        }

        /// <summary>
        /// A type not found by name is null and yields false, so a missing game type never rejects
        /// an enemy; any exception from the lookup also counts as not found.
        /// </summary>
        private static bool HasComponentInChildren(GameObject go, Type componentType)
        {
            if (go == null || componentType == null) return false;
            try { return go.GetComponentInChildren(componentType, true) != null; }
            catch { return false; }
        }

        /// <summary>
        /// Per-spawn count driven by a running carry: each call adds (multiplier - 1) and spawns
        /// the whole part. At x1.25 four spawns reach 1.00 and give one extra; at x3.00 each spawn
        /// gives two.
        /// </summary>
        private static int GetExtraSpawnsForThisEnemy()
        {
            int actualPlayers = GetActualPlayerCount();
            if (actualPlayers <= 2) return 0;

            float targetMultiplier = GetTargetEnemyMultiplier(actualPlayers);
            float extraThisEnemy = targetMultiplier - 1f;

            // Preserve fractional behavior over repeated Create() calls.
            _extraSpawnCarry += extraThisEnemy;

            // Only spawn new enemies after enough fractional scaling has accumulated.
            // Example at x1.25: four spawns accumulate +1.00, producing 1 extra enemy.
            int spawnExtra = Mathf.FloorToInt(_extraSpawnCarry + 0.0001f);
            if (spawnExtra > 0)
                _extraSpawnCarry -= spawnExtra;

            // Safety cap to avoid runaway rooms.
            return Mathf.Clamp(spawnExtra, 0, 4);
        }

        /// <summary>
        /// Room-batch count: ceiling of base times multiplier, minus the base, capped at 24; e.g. 4
        /// units at x1.60 gives ceil(6.4) - 4 = 3.
        /// </summary>
        private static int GetRoomExtraCount(int baseCount)
        {
            if (baseCount <= 0) return 0;
            float multiplier = GetTargetEnemyMultiplier(GetActualPlayerCount());
            int scaledCount = Mathf.CeilToInt(baseCount * multiplier);
            return Mathf.Clamp(scaledCount - baseCount, 0, 24);
        }

        /// <summary>
        /// Target enemy multiplier by difficulty and player count; two or fewer players always give
        /// 1. Easy: 3P 1.10, 4P 1.25, 5P to 8P 1.50 rising to 2.00. Normal: 1.25, 1.60, then 2.00
        /// to 3.00. Hard adds 0.5 per player beyond two (8P 4.00); Extreme starts 0.5 higher (8P
        /// 4.50).
        /// </summary>
        internal static float GetTargetEnemyMultiplier(int playerCount)
        {
            if (playerCount <= 2) return 1f;
            int difficulty = Mathf.Clamp(PlayerPrefs.GetInt(DifficultyPlayerPrefsKey, 1), 0, 3);

            // For 5 to 8 players the lerp fraction is (players - 5) / 3, e.g. 6 players on Normal
            // gives 2.00 + 1.00 * 0.333, about 2.33.
            if (difficulty == 0) return playerCount <= 4 ? (playerCount == 3 ? 1.10f : 1.25f) : Mathf.Lerp(1.50f, 2.00f, Mathf.Clamp01((playerCount - 5) / 3f));
            if (difficulty == 1) return playerCount <= 4 ? (playerCount == 3 ? 1.25f : 1.60f) : Mathf.Lerp(2.00f, 3.00f, Mathf.Clamp01((playerCount - 5) / 3f));
            if (difficulty == 2) return 1f + 0.5f * (playerCount - 2);
            return 1.5f + 0.5f * (playerCount - 2);
        }

        /// <summary>
        /// Uses the same read and clamp as the multiplier, so the name shown always matches the
        /// tier applied; 1 and any unlisted value map to NORMAL.
        /// </summary>
        internal static string GetDifficultyName()
        {
            switch (Mathf.Clamp(PlayerPrefs.GetInt(DifficultyPlayerPrefsKey, 1), 0, 3))
            {
                case 0: return "EASY";
                case 2: return "HARD";
                case 3: return "EXTREME";
                default: return "NORMAL";
            }
        }

        /// <summary>
        /// Places a point 0.75 units from the origin in the XY plane. Angle = (frame * 37 + index *
        /// 113) mod 360 degrees, e.g. frame 10, index 1 gives 483 mod 360 = 123 degrees; within one
        /// frame consecutive indices are 113 degrees apart.
        /// </summary>
        private static Vector3 GetNearbySpawnPoint(Vector3 origin, int index)
        {
            // Simple deterministic spread so cloned enemies do not spawn directly inside each other.
            float angle = ((Time.frameCount * 37 + index * 113) % 360f) * Mathf.Deg2Rad;
            Vector3 offset = new Vector3(Mathf.Cos(angle) * 0.75f, Mathf.Sin(angle) * 0.75f, 0f);
            return origin + offset;
        }

        /// <summary>
        /// Strips state a copy should not share with its source: protector and line renderer
        /// components are removed (Unity destroys them at the end of the frame), and the unit loses
        /// its order indicator and modifier and cannot receive a new one.
        /// </summary>
        private static void SanitizeClone(GameObject clone)
        {
            if (clone == null) return;

            MinionProtector protector = clone.GetComponent<MinionProtector>();
            if (protector != null)
                Object.Destroy(protector);

            LineRenderer line = clone.GetComponent<LineRenderer>();
            if (line != null)
                Object.Destroy(line);

            UnitObject unit = clone.GetComponent<UnitObject>();
            if (unit != null)
            {
                unit.orderIndicator = null;
                unit.RemoveModifier();
                unit.CanHaveModifier = false;
            }
        }

        /// <summary>
        /// Reentrancy flag for TrySpawnScaledCopies; true only inside its spawn loop.
        /// </summary>
        private static bool _spawningScaledCopy = false;
        /// <summary>
        /// Fractional extras not yet spawned in this round; always below 1 after a call that
        /// spawned.
        /// </summary>
        private static float _extraSpawnCarry = 0f;
        private static float _nextSkipLogAt = 0f;
        private static float _nextHookLogAt = 0f;
        private static float _nextRejectLogAt = 0f;
        /// <summary>
        /// Advanced at each new room; starts at 0 so the first RoundStarted always opens a room.
        /// </summary>
        private static int _roomToken = 0;

        /// <summary>
        /// Tag component added to every clone; its presence excludes the object from further
        /// scanning, and RoomToken stores the room it was created in.
        /// </summary>
        private sealed class SpawnScaleCloneMarker : MonoBehaviour
        {
            public int RoomToken;
        }
        /// <summary>
        /// Encounter keys already scaled in the current room.
        /// </summary>
        private static readonly HashSet<int> _scaledEncounterInstanceIds = new HashSet<int>();
        /// <summary>
        /// Instance ids of clones, used to recognise them when the spawner hooks fire for them.
        /// </summary>
        private static readonly HashSet<int> _scaledSpawnInstanceIds = new HashSet<int>();
        /// <summary>
        /// Ids of boss-like objects whose HP has been multiplied in the current room.
        /// </summary>
        private static readonly HashSet<int> _scaledBossHealthIds = new HashSet<int>();
        /// <summary>
        /// Resolved by name once at class load; each stays null if the game has no such type.
        /// </summary>
        private static readonly Type DungeonLeaderMechanicsType = AccessTools.TypeByName("DungeonLeaderMechanics");
        private static readonly Type DemonType = AccessTools.TypeByName("Demon");
        private static readonly Type FriendlyEnemyType = AccessTools.TypeByName("FriendlyEnemy");
    }

    /// <summary>
    /// BepInEx entry point; the dependency attribute makes BepInEx load the multiplayer expansion
    /// plugin before this one.
    /// </summary>
    [BepInPlugin("com.cotlmp.enemyspawnscaling", "COTL Multiplayer Enemy Spawn Scaling 8P", "0.7.0")]
    [BepInDependency("com.cotlmp.multiplayerexpansion")]
    public sealed class EnemySpawnScalingPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// When true, mini-bosses are treated as regular enemies and may be cloned.
        /// </summary>
        internal static ConfigEntry<bool> DuplicateMiniBosses;
        internal static ConfigEntry<float> EnemyCountMultiplier3P;
        internal static ConfigEntry<float> EnemyCountMultiplier4P;
        internal static ConfigEntry<float> EnemyCountMultiplier8P;
        private Harmony _harmony;
        private bool _heartbeatLogged;

        /// <summary>
        /// Binds and clamps settings, saves them back so clamped values are written to the config
        /// file, then patches each target; every patch is applied independently, so a missing
        /// method only disables its own hook.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            DuplicateMiniBosses = Config.Bind("Scaling", "DuplicateMiniBosses", false, "If true, mini-boss enemies can be duplicated instead of health-scaled. Can cause instability/softlocks for some encounters.");
            EnemyCountMultiplier3P = Config.Bind("Scaling", "EnemyCountMultiplier3P", 1.15f, "Restrained total regular-enemy count with 3 players. TEST8.7 caps this at 1.15.");
            EnemyCountMultiplier4P = Config.Bind("Scaling", "EnemyCountMultiplier4P", 1.25f, "Restrained total regular-enemy count with 4 players. TEST8.7 caps this at 1.25.");
            EnemyCountMultiplier8P = Config.Bind("Scaling", "EnemyCountMultiplier8P", 1.75f, "Restrained total regular-enemy count with 8 players. Players 5-7 interpolate up to 1.75.");
            // Values are clamped to 1..1.15, 1..1.25 and 1..1.75 and written back, so an edited
            // file cannot go past these caps.
            EnemyCountMultiplier3P.Value = Mathf.Clamp(EnemyCountMultiplier3P.Value, 1f, 1.15f);
            EnemyCountMultiplier4P.Value = Mathf.Clamp(EnemyCountMultiplier4P.Value, 1f, 1.25f);
            EnemyCountMultiplier8P.Value = Mathf.Clamp(EnemyCountMultiplier8P.Value, 1f, 1.75f);
            Config.Save();
            _harmony = new Harmony("com.cotlmp.enemyspawnscaling");

            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "Create", new[] { typeof(Vector3), typeof(Transform), typeof(GameObject) }), postfix: nameof(EnemySpawnPatches.EnemySpawner_Create_Postfix), label: "EnemySpawner.Create(Vector3,Transform,GameObject)");
            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "CreateWithAndInitInstantiatedEnemy", new[] { typeof(Vector3), typeof(Transform), typeof(GameObject) }), postfix: nameof(EnemySpawnPatches.EnemySpawner_CreateWithAndInit_Postfix), label: "EnemySpawner.CreateWithAndInitInstantiatedEnemy(Vector3,Transform,GameObject)");
            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "InitAndInstantiate", new[] { typeof(GameObject) }), postfix: nameof(EnemySpawnPatches.EnemySpawner_InitAndInstantiate_Postfix), label: "EnemySpawner.InitAndInstantiate(GameObject)");
            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "Init", new[] { typeof(GameObject) }), postfix: nameof(EnemySpawnPatches.EnemySpawner_Init_Postfix), label: "EnemySpawner.Init(GameObject)");
            // A prefix rather than a postfix, so the room token and carry are reset before the
            // round's enemies are spawned.
            PatchIfFound(AccessTools.Method(typeof(EnemyRoundsBase), "RoundStarted", new[] { typeof(int), typeof(int) }), prefix: nameof(EnemySpawnPatches.EnemyRoundsBase_RoundStarted_Prefix), label: "EnemyRoundsBase.RoundStarted(int,int)");
            PatchIfFound(AccessTools.Method(typeof(EnemyRoundsBase), "AddEnemyToRound", new[] { typeof(Health) }), postfix: nameof(EnemySpawnPatches.EnemyRoundsBase_AddEnemyToRound_Postfix), label: "EnemyRoundsBase.AddEnemyToRound(Health)");
            PatchIfFound(AccessTools.Method(typeof(EnemyEncounterChanceEvents), "AssignShieldsAndGroups", new Type[0]), postfix: nameof(EnemySpawnPatches.EnemyEncounterChanceEvents_AssignShieldsAndGroups_Postfix), label: "EnemyEncounterChanceEvents.AssignShieldsAndGroups()");

            Log.LogInfo("Enemy spawn scaling addon loaded.");
            Log.LogInfo("[SpawnScale] Ready v0.7.0-8P TEST8.8 DIFFICULTY SELECTOR");
            Log.LogInfo("[SpawnScale] Config DuplicateMiniBosses=" + DuplicateMiniBosses.Value);
            // Logs the active difficulty with its 5P and 8P targets, e.g. Normal shows x2.00 and
            // x3.00.
            Log.LogInfo($"[SpawnScale] 8P Difficulty={EnemySpawnPatches.GetDifficultyName()} targets: 5P x{EnemySpawnPatches.GetTargetEnemyMultiplier(5):0.00}, 8P x{EnemySpawnPatches.GetTargetEnemyMultiplier(8):0.00}");
            Log.LogInfo("[SpawnScale] Vanilla enemy rounds and room completion remain authoritative.");

            Log.LogWarning("[SPAWNSCALE_BOOT_031]");
            Debug.Log("[SPAWNSCALE_BOOT_031]");
        }

        /// <summary>
        /// Logs a single heartbeat on the first frame to show the plugin is being updated, then
        /// returns at once on every later frame.
        /// </summary>
        private void Update()
        {
            if (_heartbeatLogged) return;
            _heartbeatLogged = true;
            Log.LogWarning("[SPAWNSCALE_HEARTBEAT_031]");
            Debug.Log("[SPAWNSCALE_HEARTBEAT_031]");
        }

        /// <summary>
        /// Applies the named static methods of EnemySpawnPatches as prefix and/or postfix to one
        /// target; a null target, as returned when reflection finds no match, is logged and skipped
        /// instead of throwing.
        /// </summary>
        private void PatchIfFound(MethodInfo original, string prefix = null, string postfix = null, string label = null)
        {
            if (original == null)
            {
                Log.LogWarning("[SpawnScale] Skipped patch (missing): " + (label ?? "unknown"));
                return;
            }

            HarmonyMethod prefixMethod = null;
            HarmonyMethod postfixMethod = null;
            if (!string.IsNullOrEmpty(prefix)) prefixMethod = new HarmonyMethod(typeof(EnemySpawnPatches), prefix);
            if (!string.IsNullOrEmpty(postfix)) postfixMethod = new HarmonyMethod(typeof(EnemySpawnPatches), postfix);
            _harmony.Patch(original, prefix: prefixMethod, postfix: postfixMethod);
            Log.LogInfo("[SpawnScale] Patched: " + (label ?? original.Name));
        }
    }
}
