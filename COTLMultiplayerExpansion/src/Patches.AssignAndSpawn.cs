/*
 * Harmony-style prefix and postfix hooks that manage extra co-op players, from the
 * controller-assignment menu through spawning, removal and run resets. The menu prefix replaces
 * the vanilla per-frame update on Rewired and UWP. It flips the keyboard row and up to MAX_PLAYERS
 * joystick rows between selections -1 and 1, then calls the controller's own spawn check and
 * confirm methods through cached reflection handles. RemovePlayerFromMenu tears down one extra
 * player behind a reentry guard and an auto-remove cooldown. NewRun_Prefix saves how many extra
 * slots existed and resets shared caches. CoopManager_Start_Postfix later uses that count to start
 * RespawnExtraSlots, which fills _pendingSpawnSlots and _pendingSpawnUseAnimation;
 * PlayerFarming_OnEnable_Prefix reads these to decide whether a new player's mesh starts hidden.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using I2.Loc;
using BepInEx;
using Fingers;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.BiomeMap;
using Lamb.UI.FollowerSelect;
using Lamb.UI.PauseScreen;
using MMTools;
using MapChallengeMode;
using Map;
using Rewired;
using src.UI;
using src.UI.Menus;
using Spine.Unity;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using src.Map;
using Unify;
using Unify.Input;
using UnityEngine.UI;
using UnityEngine.Events;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        // ---------------------------------------------------------------- Assignment menu
        // Controller assignment uses one safe update for the keyboard row and up to
        // eight joystick rows. Rows beyond the detected joysticks are hidden.

        public static bool CoopAssign_UpdateDisplayedConnectedGamepads_Prefix(Lamb.UI.UICoopAssignController __instance)
        {
            // Other platforms keep the vanilla update.
            if (Unify.UnifyManager.platform != Unify.UnifyManager.Platform.Rewired
                && Unify.UnifyManager.platform != Unify.UnifyManager.Platform.UWP)
            {
                // Returning true from a Harmony prefix lets the original method run, so
                // non-Rewired platforms are untouched.
                return true;
            }

            // The whole replacement is wrapped so any exception is logged once and still returns
            // false, which keeps the vanilla update skipped even on failure.
            try
            {
                // Keep original NRE guard (end of original method)
                CoopAssignInputOption[] displayedConnectedGamepads = __instance.displayedConnectedGamepads;
                if (displayedConnectedGamepads == null || displayedConnectedGamepads.Length == 0)
                    return false;

                // Keyboard and mouse use keyboardInputOption; only joysticks get pad rows.
                List<Joystick> joysticks = new List<Joystick>(ReInput.controllers.Joysticks);

                // With no joysticks the menu is hidden, except in the test scene, and the keyboard
                // row is not updated this frame.
                if (joysticks.Count == 0)
                {
                    // Keep original empty-check behavior
                    if (SceneManager.GetActiveScene().name != "TestUIScene")
                        __instance.Hide(false);

                    return false;
                }

                // The keyboard row is handled first and displays pad number -1; its presses
                // re-stamp the same spawn buffer as joystick rows.
                CoopAssignInputOption keyboardInputOption = __instance.keyboardInputOption;
                int controllerEntryCount;

                if (keyboardInputOption != null)
                {
                    keyboardInputOption.gameObject.SetActive(true);
                    keyboardInputOption.SetpadNumDisplay(-1);

                    // A left click only counts as confirm while mouseToggleDisabled is false;
                    // Space always counts.
                    bool mouseClicked =
                        UnityEngine.Input.GetMouseButtonDown(0) &&
                        !__instance.mouseToggleDisabled;

                    bool keyboardConfirm =
                        mouseClicked ||
                        UnityEngine.Input.GetKeyDown(KeyCode.Space);

                    bool keyboardLeft =
                        UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow);

                    bool keyboardRight =
                        UnityEngine.Input.GetKeyDown(KeyCode.RightArrow);

                    // Because && binds tighter than ||, this reads (selection 1 and confirm) or
                    // left arrow: a left-arrow press always selects -1, and confirm flips 1 to -1.
                    // With selection -1 and Space, this test fails and the next branch sets 1; a
                    // right-arrow press sets 1 unless left was also pressed.
                    if (keyboardInputOption.selection == 1 && keyboardConfirm || keyboardLeft)
                    {
                        keyboardInputOption.SetSelection(-1, false);
                        // Each selection change stamps the current real time into the controller's
                        // spawn-buffer field.
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else if (keyboardInputOption.selection == -1 && keyboardConfirm || keyboardRight)
                    {
                        keyboardInputOption.SetSelection(1, false);
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else
                    {
                        // A frame with no keyboard input clears inputLock so the next press is
                        // accepted.
                        keyboardInputOption.inputLock = false;
                    }
                }

                // At most eight joystick rows.
                controllerEntryCount = Math.Min(displayedConnectedGamepads.Length,
                    Math.Min(Plugin.MAX_PLAYERS, joysticks.Count));

                // Rows used are the smallest of displayed rows, MAX_PLAYERS and detected
                // joysticks; for example 8 rows, a MAX_PLAYERS of 8 and 10 joysticks give 8, and
                // the warning is logged only once per process because the flag is static and never
                // reset here.
                if (joysticks.Count > controllerEntryCount && !_assignmentJoystickClampLogged)
                {
                    _assignmentJoystickClampLogged = true;
                    Plugin.Log.LogWarning($"[MP8] Assignment menu is using the first {controllerEntryCount} of {joysticks.Count} detected joysticks");
                }

                // Row j is bound to joystick j in Rewired's enumeration order and shows pad number
                // j + 1.
                for (int j = 0; j < controllerEntryCount; j++)
                {
                    CoopAssignInputOption option = displayedConnectedGamepads[j];
                    Joystick joystick = joysticks[j];

                    if (option == null || joystick == null)
                        continue;

                    option.gameObject.SetActive(true);
                    option.SetpadNumDisplay(j + 1);

                    // Element ids are resolved by name every frame; -1 means not found and
                    // disables that D-pad check.
                    int dpadLeftId = GetControllerElementIdByIdentifierSafe(joystick, "D-Pad Left");
                    int dpadRightId = GetControllerElementIdByIdentifierSafe(joystick, "D-Pad Right");
                    // A joystick with no owning slot gives a null owner Player, which is still
                    // passed to EnsureVJoyMapForPlayer.
                    int ownerSlot = FindJoystickOwnerSlot(joystick);
                    Player ownerPlayer = ownerSlot >= 0 ? RewiredInputManager.GetPlayer(ownerSlot) : null;
                    EnsureVJoyMapForPlayer(ownerPlayer, joystick, "AssignmentMenu");

                    // On a vJoy device any button press counts as a right move; left is tested
                    // first, so left wins when both are true.
                    bool vJoyAnyButton = IsVJoyJoystick(joystick) && joystick.GetAnyButtonDown();
                    // Axis 0 and the D-pad button read the current held state rather than a press
                    // edge, so a held stick keeps setting the selection and re-stamping the spawn
                    // buffer every frame.
                    bool isLeft =
                        joystick.GetAxis(0) < -0.8f ||
                        (dpadLeftId >= 0 && joystick.GetButtonById(dpadLeftId)) ||
                        InputManager.UI.GetPageNavigateLeftDown(joystick);

                    bool isRight =
                        vJoyAnyButton ||
                        joystick.GetAxis(0) > 0.8f ||
                        (dpadRightId >= 0 && joystick.GetButtonById(dpadRightId)) ||
                        InputManager.UI.GetPageNavigateRightDown(joystick);

                    if (isLeft)
                    {
                        option.SetSelection(-1, false);
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else if (isRight)
                    {
                        option.SetSelection(1, false);
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else
                    {
                        option.inputLock = false;
                    }
                }

                // Hide rows that have no joystick.
                for (int j = controllerEntryCount; j < displayedConnectedGamepads.Length; j++)
                {
                    // Rows beyond the bound joysticks are hidden, so unplugging a pad drops its
                    // row on the next frame; null entries are skipped.
                    if (displayedConnectedGamepads[j] != null)
                        displayedConnectedGamepads[j].gameObject.SetActive(false);
                }

                // The cached MethodInfo may be null, in which case the spawn-button check is
                // silently skipped.
                _coopAssignCheckInputsForSpawnButtonMethod?.Invoke(__instance, null);

                // The spawn shortcut only works while the spawn button is visible, which the
                // preceding check presumably decides.
                if (__instance.spawnButton != null && __instance.spawnButton.gameObject.activeSelf)
                {
                    bool spawnPressed =
                        UnityEngine.Input.GetKeyDown(KeyCode.Return) ||
                        UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter);

                    // Enter, keypad Enter, or action id 38 pressed on any Rewired player triggers
                    // the confirm; a null player list counts as zero players.
                    int playerCount = ReInput.players == null ? 0 : ReInput.players.playerCount;

                    // The loop stops at the first player that pressed the action.
                    for (int p = 0; !spawnPressed && p < playerCount; p++)
                    {
                        Player player =
                            ReInput.players.GetPlayer(p);

                        bool playerPressed =
                            player != null &&
                            player.GetButtonDown(38);

                        if (playerPressed)
                            spawnPressed = true;
                    }

                    if (spawnPressed)
                    {
                        _coopAssignConfirmSpawnButtonPressMethod?.Invoke(__instance, null);
                    }
                }

                // Returning false prevents the vanilla update from also running this frame.
                return false;
            }
            catch (Exception ex)
            {
                // Later failures are swallowed silently because the flag stays set.
                if (!_assignmentUpdateFailureLogged)
                {
                    _assignmentUpdateFailureLogged = true;
                    Plugin.Log.LogError($"[MP8] Safe controller-assignment update failed: {ex.GetType().Name}: {ex.Message}");
                }
                return false;
            }
        }

        private static void SetCoopAssignPreventSpawnBuffer(Lamb.UI.UICoopAssignController instance)
        {
            // When the reflected field could not be resolved, the null-conditional call does
            // nothing.
            _coopAssignPreventSpawnBufferTimeField?.SetValue(
                instance,
                UnityEngine.Time.realtimeSinceStartup);
        }

        private static int GetControllerElementIdByIdentifierSafe(Controller controller, string identifier)
        {
            // Scans indices 0 to elementCount - 1 and returns the first index whose identifier
            // name matches exactly; a null controller, no match or any exception gives -1.
            if (controller == null) return -1;

            try
            {
                for (int i = 0; i < controller.elementCount; i++)
                {
                    if (controller.GetElementIdentifierById(i).name == identifier)
                        return i;
                }
            }
            catch { }

            return -1;
        }

        public static void CoopAssign_OnShowStarted(Lamb.UI.UICoopAssignController __instance)
        {
            // Outside co-op the vanilla selection defaults are left alone.
            if (!CoopManager.CoopActive) return;

            // Both fields are looked up by reflection on every show; if either is missing, no
            // defaults are applied.
            FieldInfo gpField = typeof(Lamb.UI.UICoopAssignController).GetField(
                "displayedConnectedGamepads", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            FieldInfo kbField = typeof(Lamb.UI.UICoopAssignController).GetField(
                "keyboardInputOption", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (gpField == null || kbField == null) return;

            var gpOptions = gpField.GetValue(__instance) as CoopAssignInputOption[];
            var kbOption = kbField.GetValue(__instance) as CoopAssignInputOption;

            if (gpOptions == null) return;

            // The static previous-selection field is optional; if it is missing, only the visible
            // keyboard selection is set.
            FieldInfo prevSelField = typeof(Lamb.UI.UICoopAssignController).GetField(
                "keyboardInputOptionPreviousSelection", BindingFlags.Static | BindingFlags.NonPublic);

            if (kbOption != null)
            {
                // The keyboard row defaults to -1 when Rewired player 0 holds the keyboard,
                // otherwise to 1; this reads GetPlayer(0) without a null check.
                int kbDefaultSelection = RewiredInputManager.GetPlayer(0).controllers.hasKeyboard ? -1 : 1;
                prevSelField?.SetValue(null, kbDefaultSelection);

                kbOption.SetSelection(kbDefaultSelection, true);
            }

            List<Joystick> joysticks = new List<Joystick>(ReInput.controllers.Joysticks);
            // Rows are bounded by the displayed rows, detected joysticks and MAX_PLAYERS, matching
            // the per-frame update's binding of row i to joystick i.
            for (int i = 0; i < gpOptions.Length && i < joysticks.Count && i < Plugin.MAX_PLAYERS; i++)
            {
                Joystick joy = joysticks[i];
                // Find which player slot this joystick belongs to
                int ownerSlot = -1;
                // The first slot whose Rewired player holds this joystick wins; an unowned
                // joystick leaves ownerSlot at -1.
                for (int ps = 0; ps < Plugin.MAX_PLAYERS; ps++)
                {
                    Player p = RewiredInputManager.GetPlayer(ps);
                    if (p != null && p.controllers.ContainsController(joy))
                    {
                        ownerSlot = ps;
                        break;
                    }
                }

                // Only a joystick owned by slot 0 defaults to -1; any other owner or no owner
                // defaults to 1, for example ownerSlot 3 gives 1.
                int defaultSelection = (ownerSlot == 0) ? -1 : 1;

                // The vanilla static previous-selection array is written directly at index i,
                // alongside the visible row.
                Lamb.UI.UICoopAssignController.displayedConnectedGamepadsPreviousSelection[i] = defaultSelection;
                gpOptions[i].SetSelection(defaultSelection, true);

                Plugin.Log.LogInfo($"CoopAssign_OnShowStarted: joystick[{i}] ownerSlot={ownerSlot} → selection={defaultSelection}");
            }
        }

        public static bool RemovePlayerFromMenu()
        {
            // The guard set below stays on until the delayed callback at the end clears it about 2
            // seconds later, so every call in that window does nothing.
            if (_removingPlayer)
            {
                Plugin.Log.LogInfo("Remove guard active, skipping");
                return false;
            }

            if (PlayerFarming.playersCount > 1 && CoopManager.CoopActive)
            {
                // The manual request flag is consumed here, so each request affects only one call
                // that reaches this point.
                bool manualRemove = _manualRemoveRequested;
                _manualRemoveRequested = false;

                // Manual removal bypasses the cooldown; for example, with suppression until 10.0
                // and the current time 8.5, an auto removal is skipped and logs 1.50s left.
                if (!manualRemove && Time.unscaledTime < _autoRemoveSuppressedUntil)
                {
                    float wait = Math.Max(0f, _autoRemoveSuppressedUntil - Time.unscaledTime);
                    Plugin.Log.LogInfo($"Auto remove suppressed ({wait:0.00}s left)");
                    return false;
                }

                // Automatic removal only takes an extra slot which lost all joystick
                // assignments; a manual removal takes the last active extra player.
                PlayerFarming fp = null;
                // Scans from the end so the last listed player wins; the Lamb, null entries and
                // inactive objects are never chosen.
                for (int i = PlayerFarming.players.Count - 1; i >= 0; i--)
                {
                    PlayerFarming candidate = PlayerFarming.players[i];
                    if (candidate == null || candidate.isLamb)
                        continue;
                    if (candidate.gameObject == null)
                        continue;
                    if (!candidate.gameObject.activeSelf)
                        continue;

                    if (manualRemove)
                    {
                        fp = candidate;
                        break;
                    }

                    int candidateSlot = candidate.playerID;
                    // Automatic removal only picks a player whose playerID is between 1 and
                    // MAX_PLAYERS - 1 and whose slot has no joystick.
                    if (candidateSlot > 0 && candidateSlot < Plugin.MAX_PLAYERS && !SlotHasJoystick(candidateSlot))
                    {
                        fp = candidate;
                        break;
                    }
                }

                if (fp == null)
                {
                    if (!manualRemove)
                        Plugin.Log.LogInfo("Auto remove ignored: no goat slot lost joystick ownership");
                    else
                        Plugin.Log.LogWarning("No Goat found to remove");
                    return false;
                }

                // Setting the guard before teardown makes any nested call during RemoveCoopPlayer
                // return early.
                _removingPlayer = true;
                CoopManager.AddtionalUser = null;

                int removedSlot = fp.playerID;
                // Slot bookkeeping is cleared before the player is removed, so the slot is no
                // longer desired or pending when spawn routines look again.
                MarkDesiredExtraSlot(removedSlot, false);
                _pendingSpawnSlots.Remove(removedSlot);
                _pendingSpawnUseAnimation.Remove(removedSlot);

                if (_cachedSprites.ContainsKey(removedSlot))
                    _cachedSprites.Remove(removedSlot);
                if (_cachedTextImages.ContainsKey(removedSlot))
                    _cachedTextImages.Remove(removedSlot);
                if (_cachedHaloSR.ContainsKey(removedSlot))
                    _cachedHaloSR.Remove(removedSlot);
                if (_cachedHaloSprites.ContainsKey(removedSlot))
                    _cachedHaloSprites.Remove(removedSlot);
                _haloLogged.Remove(removedSlot);

                Plugin.Log.LogInfo($"Removing playerID {removedSlot} ({(manualRemove ? "manual" : "auto-disconnect")})");

                // Detach the vanilla co-op delegates before the player is torn down.
                UnhookVanillaCoopDelegates();
                // Teardown goes through CoopManager only after the vanilla delegates are detached.
                CoopManager.Instance.RemoveCoopPlayer(fp, true, false, true);

                // The extra heart bar for the slot is destroyed after teardown, and its dictionary
                // entry is removed even if the object was already gone.
                if (_extraHeartBars.TryGetValue(removedSlot, out GameObject bar) && bar != null)
                    UnityEngine.Object.Destroy(bar);
                _extraHeartBars.Remove(removedSlot);

                // Remaining players are counted after removal; any non-Lamb player counts.
                int remainingGoats = 0;
                foreach (PlayerFarming pf in PlayerFarming.players)
                {
                    if (!pf.isLamb)
                        remainingGoats++;
                }

                // With no extra players left, input returns to solo play and user 1 is disengaged.
                if (remainingGoats <= 0)
                {
                    _desiredExtraSlots.Clear();

                    // Back to solo input.
                    Lamb.UI.UICoopAssignController.SetInputForSoloPlay();
                    UserHelper.DisengagePlayer(1);
                }
                else
                {
                    // Otherwise the removed slot's joysticks are released; the list is copied
                    // first because RemoveController changes the collection being iterated.
                    Player removedPlayer = RewiredInputManager.GetPlayer(removedSlot);
                    if (removedPlayer != null)
                    {
                        foreach (Joystick controller in new List<Joystick>(removedPlayer.controllers.Joysticks))
                            removedPlayer.controllers.RemoveController(controller);
                    }

                    // Keyboard ownership is re-enforced before co-op players' Rewired bindings are
                    // refreshed.
                    EnforceKeyboardOwnership();
                    CoopManager.RefreshCoopPlayerRewired();
                }

                // At one player or fewer, co-op is switched off and the current difficulty
                // reloaded.
                if (PlayerFarming.playersCount <= 1)
                {
                    CoopManager.CoopActive = false;
                    CoopManager.EnableCoopBlockers(false, true);
                    DifficultyManager.LoadCurrentDifficulty();
                }

                TryStopAllRumble($"RemovePlayerFromMenu(slot={removedSlot})");

                if (!manualRemove)
                {
                    // Only automatic removals arm the cooldown, so a burst of disconnect events
                    // removes at most one player per window.
                    _autoRemoveSuppressedUntil = Time.unscaledTime + AutoRemoveSuppressSeconds;
                    Plugin.Log.LogInfo($"Auto remove cooldown armed for {AutoRemoveSuppressSeconds:0.0}s");
                }

                // The guard is cleared from a 2-second wait scheduled on GameManager, not at the
                // end of this method.
                GameManager.GetInstance().WaitForSeconds(2f, () =>
                {
                    _removingPlayer = false;
                    Plugin.Log.LogInfo("Remove guard released");
                });
            }

            return false;
        }

        // Hide mesh BEFORE OnEnable so Demon spawn can't inherit _meshRenderer.enabled=true
        public static void PlayerFarming_OnEnable_Prefix(PlayerFarming __instance)
        {
            // Only non-Lamb players with playerID above 1, in a dungeon, with a Spine object are
            // handled; since playerID 0 and 1 return here, the fallback below only runs for
            // playerID at or above MAX_PLAYERS.
            if (__instance == null || __instance.isLamb || __instance.playerID <= 1
                || !GameManager.IsDungeon(PlayerFarming.Location)
                || __instance.Spine == null) return;
            int slot = __instance.playerID;
            // Resolve the slot from AllPlayerGameObjects when playerID is out of range
            if (slot < 2 || slot >= Plugin.MAX_PLAYERS)
            {
                // Resolves the slot by finding this GameObject in AllPlayerGameObjects, checking
                // slots 2 to MAX_PLAYERS - 1.
                for (int s = 2; s < Plugin.MAX_PLAYERS; s++)
                {
                    if (CoopManager.AllPlayerGameObjects != null && s < CoopManager.AllPlayerGameObjects.Length
                        && CoopManager.AllPlayerGameObjects[s] == __instance.gameObject)
                    {
                        slot = s;
                        break;
                    }
                }
            }
            if (slot < 2 || slot >= Plugin.MAX_PLAYERS) return;
            // If this spawn is going through PlayNewAnimation, keep it visible.
            bool animated = false;
            // A slot with no entry leaves animated false, so spawns not registered as animated
            // start hidden.
            _pendingSpawnUseAnimation.TryGetValue(slot, out animated);

            if (animated)
            {
                Plugin.Log.LogInfo($"[MP] PlayerFarming_OnEnable_Prefix: keeping mesh visible for animated spawn slot {slot}");
                return;
            }

            // The Spine MeshRenderer stays disabled until other code turns it back on.
            var smr = __instance.Spine.GetComponent<MeshRenderer>();
            if (smr != null) smr.enabled = false;
            Plugin.Log.LogInfo($"[MP] PlayerFarming_OnEnable_Prefix: hid mesh for slot {slot}");
        }

        // ---------------------------------------------------------------- Spawn
        public static void SpawnCoopPlayer_Postfix(int slot)
        {
            // Place every newly spawned co-op player in formation around player 1.
            if (slot >= 1 && slot < Plugin.MAX_PLAYERS && CoopManager.Instance != null)
                CoopManager.Instance.StartCoroutine(PlaceSpawnedPlayerInFormation(slot));

            // Slot 1 still gets formation placement above but skips extra-slot visuals, and its
            // pending entries are cleared; slot 0 only has its pending entries cleared.
            if (slot < 2)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                return;
            }

            // Slots 2 and above are recorded as desired and get their visuals applied by a
            // coroutine rather than in this call.
            MarkDesiredExtraSlot(slot, true);
            CoopManager.Instance.StartCoroutine(ApplyVisualDelayed(slot));
        }

        private static IEnumerator PlaceSpawnedPlayerInFormation(int slot)
        {
            // Polls every 0.05 real seconds for up to about 3 seconds, roughly 60 attempts, for
            // the new player to appear.
            PlayerFarming player = null;
            for (float waited = 0f; waited < 3.0f && player == null; waited += 0.05f)
            {
                player = FindActivePlayerBySlot(slot);
                if (player == null)
                    yield return new WaitForSecondsRealtime(0.05f);
            }

            // The slot must index InitialSpawnOffsets; a missing player, missing player 1 or
            // too-high slot ends the routine without moving anyone.
            if (player == null || PlayerFarming.Instance == null || slot >= InitialSpawnOffsets.Length)
                yield break;

            // Let SpawnCoopPlayer's deliberate owner/controls init complete.
            yield return null;

            // The position is player 1's position plus the slot's offset; for slot 2 the log reads
            // P3.
            player.transform.position = PlayerFarming.Instance.transform.position
                + InitialSpawnOffsets[slot];
            Plugin.Log.LogInfo($"[MP] Fast spawn formation placed P{slot + 1} at offset {InitialSpawnOffsets[slot]}");
        }

        // Wait for player 1 to be ready, then respawn missing extra slots
        private static IEnumerator RespawnExtraSlots(int count)
        {
            // The depth counter is raised here and lowered in the finally block, clamped at 0,
            // when the iterator finishes, including through yield break.
            _startupExtraRespawnDepth++;

            try
            {
                // The dungeon flag is taken once at start and used for the whole routine.
                bool inDungeon = GameManager.IsDungeon(PlayerFarming.Location);
            float timeout = 30f;
            float waited = 0f;

            // Checks every 0.25 seconds for up to 30 seconds, 120 checks; outside a dungeon player
            // 1 must also not be in DeathNotification.
            while (waited < timeout)
            {
                if (PlayerFarming.Instance != null
                    && PlayerFarming.Instance.gameObject.activeSelf
                    && PlayerFarming.playersCount >= 1
                    && PlayerFarming.Instance.state != null
                    && (inDungeon || PlayerFarming.Instance.state.CURRENT_STATE != StateMachine.State.DeathNotification))
                {
                    break;
                }
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }

            if (waited >= timeout)
            {
                Plugin.Log.LogWarning("RespawnExtraSlots: timed out waiting for PlayerFarming.Instance");
                yield break;
            }

            // In a dungeon an 8-second intro protection window starts from the moment player 1 is
            // ready.
            if (inDungeon)
                _dungeonIntroProtectUntil = Time.unscaledTime + 8f;

            // Extra safety: wait another second for Lamb to settle
            yield return new WaitForSeconds(1f);

            // Fills slots 2 to count + 1, capped below MAX_PLAYERS; for example a count of 3 tries
            // slots 2, 3 and 4.
            for (int slot = 2; slot < 2 + count && slot < Plugin.MAX_PLAYERS; slot++)
            {
                // A slot already pending, already active or with an active GameObject is skipped
                // so a startup respawn never spawns a duplicate.
                if (_pendingSpawnSlots.Contains(slot))
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} already pending, skipping duplicate startup spawn");
                    continue;
                }

                if (FindActivePlayerBySlot(slot) != null)
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} already active, skipping startup spawn");
                    continue;
                }

                if (CoopManager.AllPlayerGameObjects != null
                    && slot < CoopManager.AllPlayerGameObjects.Length)
                {
                    GameObject existingGameObject = CoopManager.AllPlayerGameObjects[slot];
                    if (existingGameObject != null && existingGameObject.activeInHierarchy)
                    {
                        Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} already has active gameobject, skipping startup spawn");
                        continue;
                    }
                }

                Player rewiredPlayer = RewiredInputManager.GetPlayer(slot);
                // A slot without a joystick on its Rewired player is skipped, not retried.
                if (rewiredPlayer == null || rewiredPlayer.controllers == null || rewiredPlayer.controllers.Joysticks == null || rewiredPlayer.controllers.Joysticks.Count <= 0)
                {
                    Plugin.Log.LogWarning($"RespawnExtraSlots: slot {slot} has no joystick, skipping");
                    continue;
                }

                Plugin.Log.LogInfo($"RespawnExtraSlots: spawning slot {slot}");

                // Wait for any in-progress spawn to finish before starting next
                float waitedForSpawnLock = 0f;
                // Waits in 0.1-second steps for up to 10 seconds while CoopManager reports a spawn
                // or removal in progress, then continues whether or not it finished.
                while (CoopManager.Instance != null
                    && (CoopManager.Instance.IsSpawningOrRemovingPlayer)
                    && waitedForSpawnLock < 10f)
                {
                    yield return new WaitForSeconds(0.1f);
                    waitedForSpawnLock += 0.1f;
                }

                // The pending and active checks are repeated because another routine may have
                // claimed the slot during the wait.
                if (_pendingSpawnSlots.Contains(slot))
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} became pending during wait, skipping duplicate startup spawn");
                    continue;
                }

                if (FindActivePlayerBySlot(slot) != null)
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} became active during wait, skipping duplicate startup spawn");
                    continue;
                }

                // The slot is marked pending with animation false before the spawn call, so
                // PlayerFarming_OnEnable_Prefix hides its mesh.
                _pendingSpawnSlots.Add(slot);

                // Startup respawns use the non-animated spawn.
                const bool animatedSpawn = false;
                _pendingSpawnUseAnimation[slot] = animatedSpawn;

                Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} spawn mode animated={animatedSpawn}");

                try
                {
                    CoopManager.Instance.SpawnCoopPlayer(slot, animatedSpawn, -1f);
                }
                catch (Exception ex)
                {
                    // A failed spawn rolls back both pending entries so later routines can retry
                    // the slot.
                    _pendingSpawnSlots.Remove(slot);
                    _pendingSpawnUseAnimation.Remove(slot);
                    Plugin.Log.LogWarning($"RespawnExtraSlots: failed spawning slot {slot}: {ex.GetType().Name}: {ex.Message}");
                }

                // Spawns are spaced one second apart.
                yield return new WaitForSeconds(1.0f);
            }
        }
        finally
        {
            _startupExtraRespawnDepth = Math.Max(0, _startupExtraRespawnDepth - 1);
        }
        }

        // ---------------------------------------------------------------- Reset
        public static void NewRun_Prefix()
        {
            // Balance counters are reset to -1 so the next balance pass sees them as unset.
            _lastRegularBalancePlayerCount = -1;
            _lastBossBalancePlayerCount = -1;

            _spawnedExtraWeaponPodiums = false;
            _spawnedExtraSpellPodiums = false;
            _podiumClones.Clear();
            _podiumOwnerSlotByInstanceId.Clear();
            // Save extra slot count so CoopManager_Start_Postfix can queue respawns
            int count = 0;
            foreach (PlayerFarming pf in PlayerFarming.players)
            {
                if (!pf.isLamb && pf.playerID >= 2) count++;
            }
            if (count > 0)
            {
                _savedExtraSlotCount = count;
                Plugin.Log.LogInfo($"NewRun_Prefix: saved {count} extra slot(s) for dungeon respawn");
            }

            // Clear all caches so stale sprite state doesn't confuse new-dungeon setup
            _cachedHaloSR.Clear();
            _cachedHaloSprites.Clear();
            _cachedTextImages.Clear();
            _cachedSprites.Clear();
            _haloLogged.Clear();
            // Heart bar objects are destroyed before the dictionary is cleared so none are left
            // orphaned.
            foreach (var kvp in _extraHeartBars)
            {
                if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
            }
            _extraHeartBars.Clear();
            _positioningDeferred = false;
            _podiumExtraCount = 0;
            _autoRespawnRoutineRunning = false;
            _nextAutoRespawnAttemptAt = 0f;
            _nextAutoRespawnHeartbeatAt = 0f;
            _pendingSpawnSlots.Clear();
            _pendingSpawnUseAnimation.Clear();
            _pendingSpawnFirstSeenAt.Clear();
            _nextPendingBlockLogAt = 0f;
            _delayedRespawnAfterReviveQueued = false;
            _lastObservedWakeHealth = 2f;
            _lastObservedSacrificialWakeHealth = 2f;
            _sacrificialReviveWindowUntil = 0f;
            _nextExtraFalseDownedWatchdogAt.Clear();
            _postReviveRaceGuardUntil.Clear();
            _nextPostReviveForceApplyAt.Clear();
            _nextPostReviveRaceGuardHeartbeatAt = 0f;
            _lastLoggedDungeonRoomPath = null;
            _p2EntranceGuardRunning = false;
            _dungeonRoomStabilizeRunning = false;
            _lastStabilizedDungeonRoomId = int.MinValue;
            _nextDungeonRoomStabilizeCheckAt = 0f;
            _roomEntryDistanceRepositionGraceUntil = 0f;
            // The room-entry token is incremented rather than reset, so anything holding an older
            // token sees it as changed.
            _compactRoomEntryToken++;
            _initialWeaponAutoEquipRunning = false;
            _initialWeaponAutoEquipRoomId = int.MinValue;
            Plugin.Log.LogInfo("NewRun_Prefix: all visual caches cleared");
        }

        // ---------------------------------------------------------------- Spawn / CoopActive
        public static void CoopManager_Start_Postfix()
        {
            // All the work is done in the inner method.
            CoopManager_Start_Postfix_Inner();
        }

        public static void CoopManager_Start_Postfix_Inner()
        {
            // Capacity and desired-slot refresh run on every CoopManager start, even outside
            // co-op.
            EnsureRanchFollowingCapacity();
            RefreshDesiredExtraSlotsFromActivePlayers();
            _spawnedExtraWeaponPodiums = false;
            _spawnedExtraSpellPodiums = false;
            _delayedRespawnAfterReviveQueued = false;
            _nextAutoRespawnHeartbeatAt = 0f;
            _nextDungeonRoomStabilizeCheckAt = 0f;
            // Nothing more to do outside co-op.
            if (!CoopManager.CoopActive)
            {
                return;
            }
            // The dungeon entrance guard is started only if one is not already running.
            if (GameManager.IsDungeon(PlayerFarming.Location)
                && CoopManager.Instance != null
                && !_p2EntranceGuardRunning)
            {
                CoopManager.Instance.StartCoroutine(EnsureP2DungeonEntranceNotStuckRoutine());
            }

            // The saved count is used once: it is copied to _podiumExtraCount, cleared, and
            // automatic respawn attempts are held off for 5 seconds while RespawnExtraSlots runs.
            int saved = _savedExtraSlotCount;
            if (saved > 0)
            {
                if (GameManager.IsDungeon(PlayerFarming.Location))
                    _dungeonIntroProtectUntil = Time.unscaledTime + 8f;
                _podiumExtraCount = saved;
                _savedExtraSlotCount = 0;
                Plugin.Log.LogInfo($"CoopManager_Start_Postfix: scheduling respawn of {saved} extra slot(s)");
                CoopManager.Instance.StartCoroutine(RespawnExtraSlots(saved));
                _nextAutoRespawnAttemptAt = Time.unscaledTime + 5f;
            }
            else
            {
                // With no saved count, missing extra slots go through the automatic respawn path
                // instead.
                TryAutoRespawnMissingExtraSlots("CoopManager.Start");
            }
        }
    }
}
