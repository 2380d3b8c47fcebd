/*
 * Keeps extra co-op player slots in step with controllers and spawn state: it reassigns joysticks
 * to slots that should own one, installs Rewired maps for vJoy devices, stops stray rumble, and
 * retries respawns after a revive. AggressiveControllerOwnershipHeartbeat finds expected slots
 * without a joystick, moves a joystick to each, calls EnsureVJoyMapForPlayer, refreshes co-op
 * input and then triggers a respawn attempt and a rumble check. QueueDelayedRespawnAfterRevive
 * starts one DelayedRespawnAfterReviveRoutine at a time; that routine calls
 * TryAutoRespawnMissingExtraSlots repeatedly and uses PrunePendingSpawnSlots,
 * GetMissingSpawnableExtraSlots and IsReviveOrCutsceneFlowActive to decide when to stop. These
 * methods share the pending-spawn collections, _desiredExtraSlots, the vJoy attempt and install
 * records, and several unscaled-time throttle fields.
 */
using Lamb.UI.DeathScreen;
using Lamb.UI.FollowerSelect;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using HarmonyLib;
using MMTools;
using Rewired;
using Rewired.Integration.UnityUI;
using SimpleJSON;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI;
using Unify.Input;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    /// <summary>
    /// Settles the pending-spawn bookkeeping. Out-of-range keys and orphaned first-seen times are
    /// dropped first. Each remaining slot is confirmed once an active player exists, has its clock
    /// restarted while any spawn or remove is in flight, and otherwise times out. Example: slot 3
    /// with no cached object is first seen at t=10; a pass at t=21.9 keeps it and a pass at t=22
    /// removes it with a warning.
    /// </summary>
    private static void PrunePendingSpawnSlots()
    {
        // Only slots 2 through MAX_PLAYERS-1 are valid pending spawns here, so any slot 0 or 1
        // entry is discarded.
        if (_pendingSpawnSlots.Count > 0)
            _pendingSpawnSlots.RemoveWhere(slot => slot < 2 || slot >= Plugin.MAX_PLAYERS);

        if (_pendingSpawnUseAnimation.Count > 0)
        {
            // Stale keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating its Keys throws. The list is allocated only when a
            // stale key is actually found.
            List<int> staleAnimKeys = null;
            foreach (var key in _pendingSpawnUseAnimation.Keys)
            {
                if (key < 2 || key >= Plugin.MAX_PLAYERS)
                {
                    if (staleAnimKeys == null)
                        staleAnimKeys = new List<int>();
                    staleAnimKeys.Add(key);
                }
            }

            if (staleAnimKeys != null)
            {
                foreach (int key in staleAnimKeys)
                    _pendingSpawnUseAnimation.Remove(key);
            }
        }

        if (_pendingSpawnFirstSeenAt.Count > 0)
        {
            List<int> staleSeenKeys = null;
            foreach (var key in _pendingSpawnFirstSeenAt.Keys)
            {
                // Times left behind by slots that already left _pendingSpawnSlots are removed, so
                // a slot queued again later starts with a fresh clock.
                if (!_pendingSpawnSlots.Contains(key))
                {
                    if (staleSeenKeys == null)
                        staleSeenKeys = new List<int>();
                    staleSeenKeys.Add(key);
                }
            }

            if (staleSeenKeys != null)
            {
                foreach (int key in staleSeenKeys)
                    _pendingSpawnFirstSeenAt.Remove(key);
            }
        }

        if (_pendingSpawnSlots.Count == 0)
            return;

        // Read once for the whole pass, so every slot in this pass sees the same in-flight answer.
        bool spawnInFlight = CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer;
        float now = Time.unscaledTime;
        List<int> confirmed = null;
        List<int> timedOut = null;

        foreach (var slot in _pendingSpawnSlots)
        {
            bool hasActivePlayer = FindActivePlayerBySlot(slot) != null;
            // This is true only when the cached object for the slot exists and is active in the
            // hierarchy. The length check covers an array shorter than the slot index.
            bool hasCachedObject = CoopManager.AllPlayerGameObjects != null
                                   && slot < CoopManager.AllPlayerGameObjects.Length
                                   && CoopManager.AllPlayerGameObjects[slot] != null
                                   && CoopManager.AllPlayerGameObjects[slot].activeInHierarchy;

            // An active player means the spawn finished. Slots are collected rather than removed
            // because _pendingSpawnSlots is being enumerated.
            if (hasActivePlayer)
            {
                if (confirmed == null)
                    confirmed = new List<int>();
                confirmed.Add(slot);
                continue;
            }

            // While a spawn/remove is in flight, restart the timeout clock for this slot.
            if (spawnInFlight)
            {
                _pendingSpawnFirstSeenAt.Remove(slot);
                continue;
            }

            // The first pass that is not blocked by an in-flight spawn only records the time. The
            // timeout is measured from that pass.
            if (!_pendingSpawnFirstSeenAt.TryGetValue(slot, out var firstSeen))
            {
                _pendingSpawnFirstSeenAt[slot] = now;
                continue;
            }

            // A slot whose cached object is already active but still has no active player gives up
            // after 6 s. A slot with no object gets 12 s.
            float timeoutSec = hasCachedObject ? 6f : 12f;
            if (now - firstSeen >= timeoutSec)
            {
                if (timedOut == null)
                    timedOut = new List<int>();
                timedOut.Add(slot);
            }
        }

        if (confirmed != null)
        {
            foreach (var slot in confirmed)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                _pendingSpawnFirstSeenAt.Remove(slot);
            }
        }

        // All three records are cleared together, so the slot can be queued again without leftover
        // animation or timing state.
        if (timedOut != null && timedOut.Count > 0)
        {
            foreach (var slot in timedOut)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                _pendingSpawnFirstSeenAt.Remove(slot);
                Plugin.Log.LogWarning($"[MP] Cleared stale pending spawn slot {slot} after timeout");
            }
        }
    }

    /// <summary>
    /// Returns true if the given Rewired player slot has at least one joystick assigned.
    /// </summary>
    private static bool SlotHasJoystick(int slot)
    {
        // Counts joysticks only. A slot holding just a keyboard or mouse reports false.
        var p = Unify.Input.RewiredInputManager.GetPlayer(slot);
        return p != null && p.controllers != null && p.controllers.Joysticks != null
               && p.controllers.Joysticks.Count > 0;
    }

    /// <summary>
    /// Matches "vJoy" case-insensitively anywhere in the name, hardware name or hardware
    /// identifier. Null fields become empty strings so that building the text cannot throw.
    /// </summary>
    private static bool IsVJoyJoystick(Joystick joystick)
    {
        if (joystick == null)
            return false;
        string text = $"{joystick.name ?? string.Empty} {joystick.hardwareName ?? string.Empty} {joystick.hardwareIdentifier ?? string.Empty}";
        return text.IndexOf("vJoy", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A joystick counts as usable when its category 0 maps, taken together, bind both action 1 and
    /// action 0. Maps in other categories are ignored, and so is a joystick with no maps.
    /// </summary>
    private static bool HasUsableJoystickMap(Player player, Joystick joystick)
    {
        if (player == null || joystick == null || player.controllers == null || player.controllers.maps == null)
            return false;

        IList<ControllerMap> maps = player.controllers.maps.GetMaps(joystick);
        if (maps == null)
            return false;

        bool horizontalMoveAction = false;
        bool verticalMoveAction = false;
        for (int i = 0; i < maps.Count; i++)
        {
            ControllerMap map = maps[i];
            // The flags are OR-ed across every category 0 map, so the two actions may come from
            // different maps.
            if (map == null || map.categoryId != 0)
                continue;
            foreach (var binding in map.AllMaps)
            {
                if (binding == null)
                    continue;
                horizontalMoveAction |= binding.actionId == 1;
                verticalMoveAction |= binding.actionId == 0;
            }
        }

        return horizontalMoveAction && verticalMoveAction;
    }

    /// <summary>
    /// Looks up the layout 0 map for the given category and creates an empty one only if it is
    /// missing. It then fetches the map again and enables it. The result can still be null, and
    /// callers check for that.
    /// </summary>
    private static ControllerMap GetOrCreateVJoyMap(Player player, Joystick joystick, int categoryId)
    {
        ControllerMap map = player.controllers.maps.GetMap(
            ControllerType.Joystick, joystick.id, categoryId, 0);
        if (map == null)
        {
            player.controllers.maps.AddEmptyMap(
                ControllerType.Joystick, joystick.id, categoryId, 0);
            map = player.controllers.maps.GetMap(
                ControllerType.Joystick, joystick.id, categoryId, 0);
        }
        if (map != null)
            map.enabled = true;
        return map;
    }

    /// <summary>
    /// True if any binding in the map targets the action, whatever element it uses.
    /// </summary>
    private static bool MapContainsAction(ControllerMap map, int actionId)
    {
        if (map == null)
            return false;
        foreach (var binding in map.AllMaps)
        {
            if (binding != null && binding.actionId == actionId)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns 1 or 0 so callers can add up the results. It skips a negative element id (the
    /// element was not found on the joystick) and any action the map already binds, so running it
    /// again never duplicates a binding and an existing binding for that action is kept.
    /// </summary>
    private static int CreateVJoyBinding(
        ControllerMap map,
        int actionId,
        Pole pole,
        int elementId,
        ControllerElementType elementType,
        AxisRange axisRange,
        bool invert = false)
    {
        if (map == null || elementId < 0 || MapContainsAction(map, actionId))
            return 0;
        return map.CreateElementMap(
            actionId,
            pole,
            elementId,
            elementType,
            axisRange,
            invert)
            ? 1
            : 0;
    }

    /// <summary>
    /// buttonIndex is the position among the joystick's button elements, translated to an element
    /// identifier id, and every listed action is bound to that one button. Example: index 5 with
    /// actions 26 and 17 gives up to two bindings on the sixth button.
    /// </summary>
    private static int CreateVJoyButtonBindings(
        ControllerMap map,
        Joystick joystick,
        int buttonIndex,
        params int[] actionIds)
    {
        int elementId = TranslateElementIdentifierByIndex(joystick, ControllerElementType.Button, buttonIndex);
        if (elementId < 0)
            return 0;
        int created = 0;
        for (int i = 0; i < actionIds.Length; i++)
            created += CreateVJoyBinding(map, actionIds[i], Pole.Positive, elementId, ControllerElementType.Button, AxisRange.Full);
        return created;
    }

    /// <summary>
    /// Builds a fixed layout without a template. Axes 0 and 1 go to actions 1 and 0 in category 0
    /// and to actions 35 and 34 in category 1, plus the button table. createdMaps counts maps that
    /// gained bindings. Success is judged by HasUsableJoystickMap, so a joystick whose maps already
    /// bind both move actions also succeeds.
    /// </summary>
    private static bool TryCreateStandaloneVJoyMaps(Player player, Joystick joystick, out int createdMaps, out int createdBindings)
    {
        createdMaps = 0;
        createdBindings = 0;
        ControllerMap gameplayMap = GetOrCreateVJoyMap(
            player, joystick, 0);
        ControllerMap menusMap = GetOrCreateVJoyMap(
            player, joystick, 1);
        // Either value is -1 when the joystick has fewer than two axes, and CreateVJoyBinding then
        // skips that axis binding.
        int axisX = TranslateElementIdentifierByIndex(joystick, ControllerElementType.Axis, 0);
        int axisY = TranslateElementIdentifierByIndex(joystick, ControllerElementType.Axis, 1);
        if (gameplayMap != null)
        {
            int before = gameplayMap.elementMapCount;
            createdBindings += CreateVJoyBinding(gameplayMap, 1, Pole.Positive,
                axisX, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyBinding(gameplayMap, 0, Pole.Positive,
                axisY, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 0, 9, 64);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 1, 2);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 2, 16);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 3, 13);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 4, 23);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 5, 26, 17);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 6, 58);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 7, 71);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 8, 93);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 9, 94);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 10, 59);
            createdBindings += CreateVJoyButtonBindings(gameplayMap, joystick, 11, 31);
            if (gameplayMap.elementMapCount > before)
                createdMaps++;
        }
        if (menusMap != null)
        {
            int before = menusMap.elementMapCount;
            createdBindings += CreateVJoyBinding(menusMap, 35, Pole.Positive,
                axisX, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyBinding(menusMap, 34, Pole.Positive,
                axisY, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyButtonBindings(menusMap, joystick, 0, 38);
            createdBindings += CreateVJoyButtonBindings(menusMap, joystick, 2, 39);
            createdBindings += CreateVJoyButtonBindings(menusMap, joystick, 4, 43);
            createdBindings += CreateVJoyButtonBindings(menusMap, joystick, 5, 44);
            createdBindings += CreateVJoyButtonBindings(menusMap, joystick, 6, 56);
            if (menusMap.elementMapCount > before)
                createdMaps++;
        }

        // Enables every map for this joystick on the player, including maps that existed before
        // this call.
        player.controllers.maps.SetAllMapsEnabled(true, joystick);
        return HasUsableJoystickMap(player, joystick);
    }

    /// <summary>
    /// Takes the first non-vJoy joystick, scanning players in ascending slot order, that has at
    /// least one map with bindings. It returns all of that joystick's maps, including empty ones,
    /// and callers skip the empty maps.
    /// </summary>
    private static bool TryFindJoystickMapTemplate(
        out Player sourcePlayer,
        out Joystick sourceJoystick,
        out IList<ControllerMap> sourceMaps)
    {
        sourcePlayer = null;
        sourceJoystick = null;
        sourceMaps = null;

        if (!ReInput.isReady || ReInput.players == null)
            return false;

        for (int slot = 0; slot < ReInput.players.playerCount; slot++)
        {
            Player player = ReInput.players.GetPlayer(slot);
            if (player == null || player.controllers == null)
                continue;

            foreach (var joystick in player.controllers.Joysticks)
            {
                if (joystick == null || IsVJoyJoystick(joystick))
                    continue;

                IList<ControllerMap> maps = player.controllers.maps.GetMaps(joystick);
                if (maps == null)
                    continue;

                for (int i = 0; i < maps.Count; i++)
                {
                    if (maps[i] == null || maps[i].elementMapCount <= 0)
                        continue;
                    sourcePlayer = player;
                    sourceJoystick = joystick;
                    sourceMaps = maps;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Turns a position among elements of one type into that element's identifier id. Example: Axis
    /// with index 1 returns the id of the second axis element in Elements. It returns -1 when the
    /// index is negative or the joystick has too few matching elements.
    /// </summary>
    private static int TranslateElementIdentifierByIndex(Joystick targetJoystick, ControllerElementType elementType, int elementIndex)
    {
        if (targetJoystick == null || elementIndex < 0)
            return -1;

        int seen = 0;
        foreach (var element in targetJoystick.Elements)
        {
            if (element == null || element.type != elementType)
                continue;
            if (seen == elementIndex && element.elementIdentifier != null)
                return element.elementIdentifier.id;
            seen++;
        }

        return -1;
    }

    /// <summary>
    /// Makes sure a vJoy joystick has usable maps for this player. An already usable pair is
    /// recorded under "playerId:joystickId" and returns at once with no throttling. Otherwise one
    /// attempt is made per key every 2 s: clone the first real joystick's maps by element position,
    /// or build the standalone layout if there is no template. Example: if an attempt fails at t=5,
    /// a call at t=6 returns false and a call at t=7 tries again.
    /// </summary>
    private static bool EnsureVJoyMapForPlayer(Player player, Joystick joystick, string reason)
    {
        if (player == null || joystick == null || !IsVJoyJoystick(joystick))
            return false;

        string key = player.id + ":" + joystick.id;
        if (HasUsableJoystickMap(player, joystick))
        {
            _installedVJoyMaps.Add(key);
            return true;
        }

        float now = Time.unscaledTime;
        if (_nextVJoyMapAttemptAt.TryGetValue(key, out var nextAttempt) && now < nextAttempt)
            return false;
        // The next attempt time is set before trying, so failed attempts and attempts that throw
        // both wait the full 2 s.
        _nextVJoyMapAttemptAt[key] = now + 2.0f;

        try
        {
            if (!TryFindJoystickMapTemplate(out Player sourcePlayer, out Joystick sourceJoystick, out IList<ControllerMap> sourceMaps))
            {
                if (TryCreateStandaloneVJoyMaps(player, joystick, out int standaloneMapCount, out int standaloneBindingCount))
                {
                    _installedVJoyMaps.Add(key);
                    Plugin.Log.LogInfo(
                        $"[MP8][vJoy] Installed standalone map with {standaloneBindingCount} bindings in {standaloneMapCount} map(s) for joystick id={joystick.id} -> slot {player.id} ({reason})");
                    return true;
                }
                // HashSet.Add returns true only the first time, so this warning appears once per
                // joystick id.
                if (_loggedVJoyDevices.Add(joystick.id))
                    Plugin.Log.LogWarning($"[MP8][vJoy] Standalone map creation failed for joystick id={joystick.id}; axes or controller elements are missing");
                return false;
            }

            int mapsCreated = 0;
            int bindingsCreated = 0;
            for (int i = 0; i < sourceMaps.Count; i++)
            {
                ControllerMap source = sourceMaps[i];
                if (source == null || source.elementMapCount <= 0)
                    continue;

                // Each target map matches the source map's category and layout. Each binding is
                // moved to the vJoy element that has the same position among elements of its type,
                // and bindings with no matching element are dropped.
                player.controllers.maps.AddEmptyMap(ControllerType.Joystick, joystick.id, source.categoryId, source.layoutId);
                ControllerMap target = player.controllers.maps.GetMap(ControllerType.Joystick, joystick.id, source.categoryId, source.layoutId);
                if (target == null)
                    continue;

                target.enabled = true;
                foreach (var binding in source.AllMaps)
                {
                    if (binding == null)
                        continue;

                    int translatedId = TranslateElementIdentifierByIndex(joystick, binding.elementType, binding.elementIndex);
                    if (translatedId < 0)
                        continue;
                    if (target.CreateElementMap(binding.actionId, binding.axisContribution, translatedId, binding.elementType, binding.axisRange, binding.invert))
                        bindingsCreated++;
                }

                if (target.elementMapCount > 0)
                    mapsCreated++;
            }

            // Success needs a target map that holds bindings and at least one binding created in
            // this pass. Otherwise a warning is logged and the method falls through to return
            // false.
            if (mapsCreated > 0 && bindingsCreated > 0)
            {
                player.controllers.maps.SetAllMapsEnabled(true, joystick);
                _installedVJoyMaps.Add(key);
                Plugin.Log.LogInfo(
                    $"[MP8][vJoy] Installed {bindingsCreated} bindings in {mapsCreated} map(s) for joystick id={joystick.id} -> slot {player.id} from {sourceJoystick.name} slot {sourcePlayer.id} ({reason})");
                return true;
            }

            Plugin.Log.LogWarning($"[MP8][vJoy] Generic map creation produced no bindings for joystick id={joystick.id} -> slot {player.id} ({reason})");
        }
        catch (Exception ex)
        {
            // Exceptions are logged rather than thrown. The 2 s throttle already set still applies
            // to the next attempt.
            Plugin.Log.LogWarning($"[MP8][vJoy] Map creation failed for joystick id={joystick.id} -> slot {player.id}: {ex.GetType().Name}: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Finds which initialized Rewired slot currently owns this joystick.
    /// Returns -1 if no referenced slot claims it.
    /// </summary>
    private static int FindJoystickOwnerSlot(Joystick joystick)
    {
        // Slots are checked in ascending order, so if several slots hold the joystick, the lowest
        // one is reported.
        if (joystick == null)
            return -1;

        for (int i = 0; i < Plugin.MAX_PLAYERS; i++)
        {
            var p = Unify.Input.RewiredInputManager.GetPlayer(i);
            if (p != null && p.controllers != null && p.controllers.ContainsController(joystick))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Slot 0 and out-of-range slots never count. Slot 1 counts whenever there is more than one
    /// PlayerFarming. Other slots count when they hold an active goat or are marked as desired
    /// extra slots.
    /// </summary>
    private static bool IsSlotExpectedToKeepJoystick(int slot, HashSet<int> activeGoatSlots)
    {
        if (slot <= 0 || slot >= Plugin.MAX_PLAYERS)
            return false;

        if (activeGoatSlots != null && activeGoatSlots.Contains(slot))
            return true;

        if (_desiredExtraSlots.Contains(slot))
            return true;

        if (slot == 1 && PlayerFarming.playersCount > 1)
            return true;

        return false;
    }

    /// <summary>
    /// Keep controller ownership aligned with expected co-op roster.
    ///
    /// Invariant:
    /// - Every active extra goat slot always owns a controller.
    /// - Ownership is reclaimed from slot-0/stale slots before rumble pruning,
    ///   avoiding persistent desync where a slot is shown as occupied but has no controller.
    /// </summary>
    private static void AggressiveControllerOwnershipHeartbeat(string reason)
    {
        // Does nothing outside co-op and while any player spawn or remove is running, because the
        // roster and ownership are not stable then.
        if (!CoopManager.CoopActive || CoopManager.Instance == null || ReInput.controllers == null)
            return;

        if (CoopManager.Instance.IsSpawningOrRemovingPlayer || _removingPlayer)
            return;

        // Keep keyboard ownership aligned so a slot-0 reclaim never leaves keyboard unowned.
        EnforceKeyboardOwnership();

        // Prefer restoring expected co-op controllers when spawn-state data is available.
        RefreshDesiredExtraSlotsFromActivePlayers();

        // A copy is taken so the list stays fixed while ownership changes during the loop.
        var joysticks = new List<Joystick>(ReInput.controllers.Joysticks);
        if (joysticks.Count == 0)
            return;

        var activeGoatSlots = new HashSet<int>();
        // Active goats are non-lamb players that are active themselves and have a playerID from 1
        // to MAX_PLAYERS-1.
        foreach (var p in PlayerFarming.players)
        {
            if (p == null || p.isLamb || !p.gameObject.activeSelf)
                continue;
            if (p.playerID >= 1 && p.playerID < Plugin.MAX_PLAYERS)
                activeGoatSlots.Add(p.playerID);
        }

        // These are the slots that should hold a joystick but currently have none.
        var missingExpectedSlots = new List<int>();
        for (int slot = 1; slot < Plugin.MAX_PLAYERS; slot++)
        {
            if (!IsSlotExpectedToKeepJoystick(slot, activeGoatSlots))
                continue;
            if (SlotHasJoystick(slot))
                continue;
            missingExpectedSlots.Add(slot);
        }

        if (missingExpectedSlots.Count == 0)
            return;

        var assignedJoystickIds = new HashSet<int>();
        bool anyAssigned = false;

        foreach (int slot in missingExpectedSlots)
        {
            var targetPlayer = Unify.Input.RewiredInputManager.GetPlayer(slot);
            if (targetPlayer == null || targetPlayer.controllers == null)
                continue;

            Joystick candidate = null;
            int candidateOwner = -1;
            Joystick fallbackSlot0Owned = null;

            // A joystick with no owner, or one owned by a slot that is not expected to keep it, is
            // taken at once. A slot 0 joystick is used only as a fallback, and joysticks held by
            // other expected slots are never taken. Example: slot 2 is missing; A is owned by 0
            // and B by an unexpected slot 3, so B is chosen; without B, A is taken from slot 0.
            foreach (var j in joysticks)
            {
                // assignedJoystickIds stops one joystick from being given to two slots in the same
                // pass.
                if (j == null || assignedJoystickIds.Contains(j.id))
                    continue;

                int owner = FindJoystickOwnerSlot(j);
                if (owner < 0 || (owner != 0 && !IsSlotExpectedToKeepJoystick(owner, activeGoatSlots)))
                {
                    candidate = j;
                    candidateOwner = owner;
                    break;
                }

                if (owner == 0 && fallbackSlot0Owned == null)
                    fallbackSlot0Owned = j;
            }

            if (candidate == null && fallbackSlot0Owned != null)
            {
                candidate = fallbackSlot0Owned;
                candidateOwner = 0;
            }

            if (candidate == null)
                continue;

            // Ensure fresh exclusive ownership for this slot.
            for (int i = 0; i < Plugin.MAX_PLAYERS; i++)
            {
                var p = Unify.Input.RewiredInputManager.GetPlayer(i);
                if (p != null && p.controllers != null)
                    p.controllers.RemoveController(candidate);
            }

            targetPlayer.controllers.AddController(candidate, true);

            // Returns false without doing anything for a joystick that is not vJoy.
            EnsureVJoyMapForPlayer(targetPlayer, candidate, "ControllerHeal");

            assignedJoystickIds.Add(candidate.id);
            // Slots 2 and up are marked desired, so GetMissingSpawnableExtraSlots still counts
            // them as missing even if the joystick is lost later. Slot 1 is never marked.
            if (slot >= 2)
                MarkDesiredExtraSlot(slot, true);
            anyAssigned = true;

            Plugin.Log.LogInfo($"[MP] Controller-heal ({reason}): joystick id={candidate.id} owner={candidateOwner} -> slot {slot}");
        }

        if (anyAssigned)
        {
            // A failed refresh is only logged. The respawn attempt and the rumble check below
            // still run.
            try
            {
                CoopManager.RefreshCoopPlayerRewired();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MP] Controller-heal refresh failed ({reason}): {ex.GetType().Name}: {ex.Message}");
            }

            TryAutoRespawnMissingExtraSlots($"ControllerHeal:{reason}");
            StopOrphanedRumbleHeartbeat($"ControllerHeal:{reason}");
        }
    }

    /// <summary>
    /// Errors are logged and not thrown, so callers inside heartbeats continue.
    /// </summary>
    private static void TryStopAllRumble(string reason)
    {
        try
        {
            // null stops all rumble so stale per-player effects do not linger.
            MMVibrate.StopRumble(null);
            Plugin.Log.LogInfo($"[MP] Forced rumble stop ({reason})");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[MP] Failed to stop rumble ({reason}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Lightweight rumble maintenance heartbeat.
    ///
    /// Only prunes rumble when some slot owns a controller with no active lamb object
    /// and no pending spawn.
    /// </summary>
    private static void StopOrphanedRumbleHeartbeat(string reason)
    {
        // Runs at most once every 0.5 s of unscaled time. The next time is set before the
        // controllers check, so the throttle applies even when Rewired controllers are
        // unavailable.
        if (Time.unscaledTime < _nextRumbleCleanupAt)
            return;

        _nextRumbleCleanupAt = Time.unscaledTime + 0.5f;
        if (ReInput.controllers == null)
            return;

        bool shouldPruneRumble = false;
        // One slot that owns a joystick but has neither an active player nor a pending spawn is
        // enough. That stops all rumble, not just that slot's rumble.
        for (int slot = 1; slot < Plugin.MAX_PLAYERS; slot++)
        {
            bool hasController = SlotHasJoystick(slot);
            bool hasActivePlayer = FindActivePlayerBySlot(slot) != null;
            bool pendingSpawn = _pendingSpawnSlots.Contains(slot);

            if (hasController && !hasActivePlayer && !pendingSpawn)
            {
                shouldPruneRumble = true;
                break;
            }
        }

        if (shouldPruneRumble)
            TryStopAllRumble(reason + ":orphan-slot");
    }

    /// <summary>
    /// Returns slots 2 through MAX_PLAYERS-1 that are not pending and have no active player, and
    /// that either own a joystick or are marked desired. A slot with no controller that was never
    /// marked desired is not returned.
    /// </summary>
    private static List<int> GetMissingSpawnableExtraSlots()
    {
        var missing = new List<int>();
        for (int slot = 2; slot < Plugin.MAX_PLAYERS; slot++)
        {
            if (_pendingSpawnSlots.Contains(slot))
                continue;

            if (FindActivePlayerBySlot(slot) != null)
            {
                _warnedOrphanSlotObjects.Remove(slot);
                continue;
            }

            bool hasCachedObject = CoopManager.AllPlayerGameObjects != null
                                   && slot < CoopManager.AllPlayerGameObjects.Length
                                   && CoopManager.AllPlayerGameObjects[slot] != null
                                   && CoopManager.AllPlayerGameObjects[slot].activeInHierarchy;

            // Cached slot object without an active PlayerFarming means "missing", but
            // during a spawn/remove transaction that can be a transient in-between state.
            if (hasCachedObject)
            {
                if (CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer)
                    continue;

                // The warning appears once per slot and is reset when the slot gets an active
                // player or loses its cached object, so a later orphan is reported again.
                if (_warnedOrphanSlotObjects.Add(slot))
                    Plugin.Log.LogWarning($"[MP] Slot {slot} has active player object but no active PlayerFarming; treating as missing.");
            }
            else
            {
                _warnedOrphanSlotObjects.Remove(slot);
            }

            var rewiredPlayer = Unify.Input.RewiredInputManager.GetPlayer(slot);
            bool hasOwnedController = rewiredPlayer != null && rewiredPlayer.controllers != null
                                      && rewiredPlayer.controllers.Joysticks != null
                                      && rewiredPlayer.controllers.Joysticks.Count > 0;

            if (hasOwnedController || _desiredExtraSlots.Contains(slot))
                missing.Add(slot);
        }
        return missing;
    }

    /// <summary>
    /// Returns true while spawning should wait. That includes a visible death screen, a
    /// conversation or letterbox, a missing leader or leader state, blocking leader states, a
    /// TempPlayer-named leader, and any player that is knocked out or in a revive desync. A missing
    /// leader counts as blocked.
    /// </summary>
    private static bool IsReviveOrCutsceneFlowActive()
    {
        // Only block spawning when the death screen overlay is actually showing.
        var deathScreen = UIDeathScreenOverlayController.Instance;
        if (deathScreen != null && deathScreen.gameObject != null && deathScreen.gameObject.activeInHierarchy)
            return true;

        if (MMTools.MMConversation.isPlaying || LetterBox.IsPlaying)
            return true;

        if (PlayerFarming.Instance == null || PlayerFarming.Instance.state == null)
            return true;

        var leaderState = PlayerFarming.Instance.state.CURRENT_STATE;
        if (leaderState == StateMachine.State.KNOCKED_OUT ||
            leaderState == StateMachine.State.KNOCKED_DOWN ||
            leaderState == StateMachine.State.InActive ||
            leaderState == StateMachine.State.CustomAnimation) {
            return true;
        }

        var inst = PlayerFarming.Instance; // already null-checked above
        string instName = inst.name;
        if (!string.IsNullOrEmpty(instName)
            && instName.IndexOf("TempPlayer", StringComparison.OrdinalIgnoreCase) >= 0) {
            return true;
        }

        foreach (var p in PlayerFarming.players)
        {
            if (p == null)
                continue;

            // Clearing a false knocked-out state happens during this query, and only when none of
            // the earlier checks already returned true.
            if (IsFalseKnockedOutState(p))
            {
                ClearFalseKnockedOutState(p, "IsReviveOrCutsceneFlowActive");
                continue;
            }

            if (p.IsKnockedOut || IsLikelyReviveDesyncState(p))
                return true;
        }

        return false;
    }

    // ────────────────────────────────────────
    // Dedicated revive-respawn poller
    // ────────────────────────────────────────
    // After a short initial delay this loop polls every 0.2 s (max 15 s),
    // retrying TryAutoRespawnMissingExtraSlots with _nextAutoRespawnAttemptAt
    // reset to 0 until no extra slot is missing, pending or being spawned,
    // then runs a final respawn pass.
    private static IEnumerator DelayedRespawnAfterReviveRoutine(string reason)
    {
        // The finally block resets the queued flag when the routine finishes, including every
        // yield break exit.
        try
        {
            if (CoopManager.Instance == null)
                yield break;

            // Wake-all and sacrificial revive reasons start almost at once and may settle even
            // while the revive or cutscene check still blocks.
            bool allowDuringReviveFlow = IsWakeAllRespawnReason(reason)
                                         || IsSacrificialReviveFlowReason(reason);

            float initialDelay = allowDuringReviveFlow
                ? 0.05f
                : DelayedReviveRespawnInitialDelay;
            yield return new WaitForSeconds(initialDelay);

            float deadline = Time.unscaledTime + DelayedReviveRespawnMaxDuration;
            int attempts = 0;
            while (Time.unscaledTime < deadline)
            {
                if (CoopManager.Instance == null || !CoopManager.CoopActive)
                    yield break;

                _nextAutoRespawnAttemptAt = 0f;
                // The poll index is appended to the reason, so each attempt can be told apart in
                // the logs.
                TryAutoRespawnMissingExtraSlots($"{reason}.poll{attempts}");

                if (reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal)
                    || IsSacrificialReviveFlowReason(reason))
                {
                    if (AnyNonLambPlayerNeedsWakeRecovery())
                    {
                        EnsureAllPlayersAwake($"{reason}.DelayedRespawnAfterReviveRoutine");
                        EnsureAllExtraPlayersUnlocked($"{reason}.DelayedRespawnAfterReviveRoutine");
                        QueuePostReviveHardResetForAll($"{reason}.DelayedRespawnAfterReviveRoutine");
                    }
                }

                // Pruning first stops confirmed or timed-out slots from counting as pending and
                // keeping the loop running.
                PrunePendingSpawnSlots();
                var missing = GetMissingSpawnableExtraSlots();
                bool hasPending = _pendingSpawnSlots.Count > 0;
                bool isBusy = CoopManager.Instance.IsSpawningOrRemovingPlayer;
                bool blocked = IsReviveOrCutsceneFlowActive();

                // Stop once nothing is missing, pending or in flight, and either the
                // revive/cutscene flow has cleared or this reason may run during it.
                bool nothingToDo = !missing.Any() && !hasPending && !isBusy;

                if (nothingToDo && (!blocked || allowDuringReviveFlow))
                {
                    // Only log when at least one poll ran.
                    if (attempts > 0)
                    {
                        Plugin.Log.LogInfo(
                            $"[MP] Delayed revive respawn settled after {attempts} poll(s) ({reason})");
                    }
                    break;
                }

                // Logs on polls 0, 8, 16 and so on, so a long wait leaves a periodic trace without
                // logging every poll.
                if (attempts % 8 == 0)
                {
                    Plugin.Log.LogInfo(
                        $"[MP] Delayed revive respawn polling ({reason}): " +
                        $"missing={missing.Count}, pending={_pendingSpawnSlots.Count}, " +
                        $"blocked={blocked}, spawning={isBusy}");
                }
                attempts++;
                yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
            }

            // The final pass runs whether the loop settled or reached the deadline. It is skipped
            // only when an earlier yield break ended the routine.
            _nextAutoRespawnAttemptAt = 0f;
            TryAutoRespawnMissingExtraSlots(reason + ".final");

            // Belt and suspenders: restorative sweeps after the poll.
            if (!reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal)
                && !IsSacrificialReviveFlowReason(reason))
                yield break;

            if (AnyNonLambPlayerNeedsWakeRecovery())
            {
                EnsureAllPlayersAwake(
                    $"{reason}.DelayedRespawnAfterReviveRoutine.final");
                EnsureAllExtraPlayersUnlocked(
                    $"{reason}.DelayedRespawnAfterReviveRoutine.final");
                QueuePostReviveHardResetForAll(
                    $"{reason}.DelayedRespawnAfterReviveRoutine.final");
            }

            // Up to eight more checks, 0.25 s apart, repeat the wake, unlock and reset sweep for
            // players that still need it. The checks stop early if co-op ends.
            for (int i = 0; i < 8; i++)
            {
                if (CoopManager.Instance == null || !CoopManager.CoopActive)
                    break;

                yield return new WaitForSeconds(0.25f);
                if (AnyNonLambPlayerNeedsWakeRecovery())
                {
                    EnsureAllPlayersAwake(
                        $"{reason}.DelayedRespawnAfterReviveRoutine.stabilize");
                    EnsureAllExtraPlayersUnlocked(
                        $"{reason}.DelayedRespawnAfterReviveRoutine.stabilize");
                    QueuePostReviveHardResetForAll(
                        $"{reason}.DelayedRespawnAfterReviveRoutine.stabilize");
                }
            }
        }
        finally
        {
            // Clearing the flag here lets QueueDelayedRespawnAfterRevive start a new routine once
            // this one has ended.
            _delayedRespawnAfterReviveQueued = false;
        }
    }

    // Convenience: fire EnsurePlayerAwakeAfterRespawn for every active non-lamb
    // PlayerFarming.
    private static void EnsureAllPlayersAwake(string reason)
    {
        // Only non-lamb players that are active in the hierarchy get the wake call, and null
        // entries are skipped.
        if (PlayerFarming.players == null) return;
        foreach (var p in PlayerFarming.players)
        {
            if (p == null) continue;
            if (p.isLamb) continue;
            if (!p.gameObject.activeInHierarchy) continue;
            EnsurePlayerAwakeAfterRespawn(p, reason);
        }
    }

    private static void QueueDelayedRespawnAfterRevive(string reason)
    {
        if (CoopManager.Instance == null) return;
        // At most one routine runs at a time. A call made while one is running is dropped, not
        // queued for later.
        if (_delayedRespawnAfterReviveQueued) return;

        // Inside a dungeon, requests made before _dungeonIntroProtectUntil are logged and dropped.
        if (GameManager.IsDungeon(PlayerFarming.Location)
            && Time.unscaledTime < _dungeonIntroProtectUntil)
        {
            Plugin.Log.LogInfo(
                $"[MP] Suppressed delayed respawn during dungeon intro window ({reason})");
            return;
        }

        // The flag is set before the coroutine starts, so a second call during the same frame is
        // also rejected.
        _delayedRespawnAfterReviveQueued = true;
        CoopManager.Instance.StartCoroutine(DelayedRespawnAfterReviveRoutine(reason));
    }
}
