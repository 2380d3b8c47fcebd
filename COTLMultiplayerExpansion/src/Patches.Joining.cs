/*
 * Harmony patch bodies that let a co-op session grow to eight players and keep each player's input
 * and actions independent of the others. Rewired's UserData is padded to nine players (system
 * player plus eight) inside a prefix on its player-manager initializer. CoopManager's static
 * GameObject array and the controller-assignment rows are widened to MAX_PLAYERS, and pads are
 * bound to slots either when they connect or when the assign menu is confirmed. Both paths pick
 * slots through LowestFreeSlot and write shared per-slot state such as _pendingSpawnSlots, which
 * the dropout path clears. The remaining patches clear the co-op menu block, hold-to-interact
 * freezing and single-interactor rules so one player's menu or action does not stall the rest, and
 * they gate the pause and details menus through GlobalMenuPermissionPanel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using Rewired;
using Unify;
using Unify.Input;
using UnityEngine;
using TMPro;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using MMTools;


namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// Harmony patches implementing dynamic 1-8 player expansion.
    /// </summary>
    public static partial class Patches
    {
        /// <summary>
        /// Set by the prompt finalizer the first time it swallows a NullReferenceException, so only
        /// one warning is written per session; nothing here resets it.
        /// </summary>
        private static bool _loggedPromptFallback;

        // ---------------------------------------------------------------
        // Personal Lamb minigames stay online while menus are open
        // ---------------------------------------------------------------
        public static bool ShouldBlockPersonalMinigame(UIManager manager)
        {
            // With co-op on and an overlay that allows world input, minigames are never blocked,
            // whatever MenusBlocked says. Otherwise a null manager counts as not blocked, and a
            // non-null one blocks only when its MenusBlocked is true.
            if (CoopManager.CoopActive && CoopMenuOverlaySession.AllowsWorldInputWhileOpen) return false;
            return manager != null && manager.MenusBlocked;
        }


        // ---------------------------------------------------------------
        // World-action gate is intentionally per-player. A GUI menu opened by
        // one Lamb must not stop another Lamb in the same shared town.
        // ---------------------------------------------------------------
        public static void UIManager_MenusBlocked_Postfix(ref bool __result)
        {
            // This postfix can only clear a true result during co-op; it never turns false into
            // true.
            if (!__result || !CoopManager.CoopActive) return;
            // A running MMTransition or LetterBox keeps the block for every player, and this check
            // wins over the overlay and conversation checks below.
            if (MMTransition.IsPlaying || LetterBox.IsPlaying) return;
            // Either an open overlay that permits world input or an active co-op conversation
            // lifts the block.
            if (CoopMenuOverlaySession.AllowsWorldInputWhileOpen || CoopConversationSession.Active)
            {
                __result = false;
            }
        }

        // ---------------------------------------------------------------
        // COTL models many harvest/building actions as hold-to-interact.
        // Let every player hold these actions independently.
        // ---------------------------------------------------------------
        public static void IndependentHoldAction_Prefix(Interaction __instance)
        {
            // With no player list or at most one player, interactions keep their vanilla settings.
            if (__instance == null || PlayerFarming.players == null || PlayerFarming.players.Count <= 1) return;
            // The runtime type's short name is searched for substrings anywhere and without regard
            // to case. For example, a type named Interaction_Berries matches "Berries", and a
            // subclass whose name contains "Weed" also matches.
            string type = __instance.GetType().Name;
            bool holdAction = type.IndexOf("Collect", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Devotion", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Compost", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Berries", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Woodcutting", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("ClearToxicWaste", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("PlayerClearRubble", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("FarmCrop", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Weed", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Hatchery", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("PlayerBuild", StringComparison.OrdinalIgnoreCase) >= 0;
            if (holdAction)
            {
                // Keep each person's own prompt live while still using the
                // game's normal per-player timer and rewards.
                __instance.FreezeCoopPlayersOnHoldToInteract = false;
                // This substring also matches Interaction_PlayerBuildProject, because its name
                // contains "PlayerBuild".
                if (type.IndexOf("PlayerBuild", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Building accepts several players working at once.
                    __instance.allowMultipleInteractors = true;
                }
                // RequireUseOthersFirst is looked up on the concrete type, public or not. Types
                // without a bool field of that name are left untouched, so one prefix can serve
                // unrelated interaction classes.
                FieldInfo requireUseOthersFirstField = __instance.GetType().GetField("RequireUseOthersFirst", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (requireUseOthersFirstField != null && requireUseOthersFirstField.FieldType == typeof(bool)) requireUseOthersFirstField.SetValue(__instance, false);
            }
        }

        // ---------------------------------------------------------------
        // Personal player interactions recover their owner from the
        // interacting state machine.
        // ---------------------------------------------------------------
        public static void Interaction_OnInteract_OwnerRecovery_Postfix(Interaction __instance, StateMachine state)
        {
            // _interactionPlayerFarmingField is a reflected field held elsewhere in this class; if
            // it could not be resolved, this postfix does nothing.
            if (__instance == null || _interactionPlayerFarmingField == null) return;
            PlayerFarming interactingPlayer = ResolvePlayerFromStateMachine(state);
            if (interactingPlayer != null)
            {
                // The interaction's player reference is overwritten with whoever drove the state
                // machine. If no player resolves, the existing value stays.
                _interactionPlayerFarmingField.SetValue(__instance, interactingPlayer);
            }
        }

        public static void Interaction_CanMultiplePlayersInteract_Postfix(Interaction __instance, ref bool __result)
        {
            // Both build interaction types report that several players may interact, whatever the
            // original result was; every other type keeps its own result.
            if (__instance is Interaction_PlayerBuild || __instance is Interaction_PlayerBuildProject) __result = true;
        }

        public static void PlayerBuild_OnInteract_Prefix(Interaction_PlayerBuild __instance)
        {
            if (__instance == null) return;
            // These are the same two flags the hold-action prefix sets, but here they are set on
            // every interact and with no player-count check.
            __instance.allowMultipleInteractors = true;
            __instance.FreezeCoopPlayersOnHoldToInteract = false;
        }

        /// <summary>
        /// Under Harmony's finalizer contract, returning null suppresses the exception and
        /// returning it lets it propagate.
        /// </summary>
        public static Exception MMControlPrompt_AssignPrompt_Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            // Missing prompt art makes the prompt assignment throw a
            // NullReferenceException; swallow it and log once.
            if (!(__exception is NullReferenceException)) return __exception;
            if (!_loggedPromptFallback)
            {
                // The flag is set before logging, so even if logging throws no second warning
                // follows.
                _loggedPromptFallback = true;
                Plugin.Log.LogWarning("[Input] Missing vJoy prompt art was ignored; menu input remains usable and F10 is the emergency exit");
            }
            return null;
        }

        // ---------------------------------------------------------------
        // A completed temple construction starts a short town event recovery.
        // ---------------------------------------------------------------
        public static void Structure_ProgressCompleted_Postfix(Structure __instance)
        {
            // Dungeon locations are ignored, so only town structures can start the recovery.
            if (__instance == null || GameManager.IsDungeon(PlayerFarming.Location)) return;
            // The structure type's name is matched for "TEMPLE" anywhere and without regard to
            // case, so every enum value containing that text qualifies. The recovery then runs for
            // 10 seconds.
            if (__instance.Type.ToString().IndexOf("TEMPLE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                CoopConversationSession.BeginTownEventRecovery(10f, "temple construction completed");
            }
        }

        private static PlayerFarming ResolvePlayerFromStateMachine(StateMachine state)
        {
            if (state == null) return null;
            // The player component is searched on the state machine's own object, then its
            // parents, then its children including inactive ones.
            PlayerFarming host = state.GetComponent<PlayerFarming>() ?? state.GetComponentInParent<PlayerFarming>() ?? state.GetComponentInChildren<PlayerFarming>(true);
            if (host != null) return host;
            if (PlayerFarming.players != null)
            {
                // As a fallback, each listed player is compared by its state reference; null is
                // returned when nothing matches.
                foreach (PlayerFarming player in PlayerFarming.players)
                {
                    if (player != null && player.state == state) return player;
                }
            }
            return null;
        }

        public static void RegisterRewiredPlayerExpansionPatch(Harmony harmony)
        {
            // The whole registration sits in a try, so a failure is only logged and the plugin
            // keeps running without players 5-8.
            try
            {
                // The manager type and its method are first looked up by these exact names. If
                // either lookup yields nothing, the structural search on the next line is used.
                Type managerType = AccessTools.TypeByName("lNiLuHSggoLjokYLQforkkbXwySd");
                MethodInfo target = managerType?.GetMethod("nCqQXpERRSjcZexCfinOHERlXKhM", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (target == null) target = FindRewiredPlayerManagerInitializeMethod(FindRewiredPlayerManagerType());
                if (target == null)
                {
                    Plugin.Log.LogError("[MP8] Rewired player-manager initializer was not found; players 5-8 cannot be created");
                    return;
                }

                // Prefix and postfix are resolved by name among this class's public static methods
                // and are applied to the same target.
                MethodInfo prefix = typeof(Patches).GetMethod(nameof(RewiredPlayerManager_Initialize_Prefix), BindingFlags.Public | BindingFlags.Static);
                MethodInfo postfix = typeof(Patches).GetMethod(nameof(RewiredPlayerManager_Initialize_Postfix), BindingFlags.Public | BindingFlags.Static);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                Plugin.Log.LogInfo("[MP8] Registered pre-initialization Rewired player expansion");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("[MP8] Could not register Rewired player expansion: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static Type FindRewiredPlayerManagerType()
        {
            // Each static field of ReInput is tested. The first field type that declares an
            // instance method returning Player from a single int parameter, and that also has an
            // initializer candidate, is chosen.
            foreach (FieldInfo field in typeof(ReInput).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                Type managerType = field.FieldType;
                bool hasPlayerAccessor = managerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Any(method => method.ReturnType == typeof(Player) && method.GetParameters().Length == 1
                        && method.GetParameters()[0].ParameterType == typeof(int));
                if (hasPlayerAccessor && FindRewiredPlayerManagerInitializeMethod(managerType) != null) return managerType;
            }
            return null;
        }

        private static MethodInfo FindRewiredPlayerManagerInitializeMethod(Type playerManagerType)
        {
            if (playerManagerType == null) return null;
            // GetMethods returns methods in no guaranteed order, so when several candidates
            // qualify, the first one returned is used.
            foreach (MethodInfo method in playerManagerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                // An initializer candidate is a declared public instance method that returns void
                // and takes no parameters.
                if (method.ReturnType == typeof(void) && method.GetParameters().Length == 0) return method;
            }
            return null;
        }

        public static void RewiredPlayerManager_Initialize_Prefix()
        {
            // _rewiredPlayersExpanded becomes true only after the target count is reached, so a
            // partial expansion is retried on the next call.
            if (_rewiredPlayersExpanded) return;
            try
            {
                object userData = null;
                // UserData is found through whichever ReInput static property has the type name
                // Rewired.Data.UserData.
                foreach (PropertyInfo property in typeof(ReInput).GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                {
                    if (property.PropertyType.FullName == "Rewired.Data.UserData")
                    {
                        userData = property.GetValue(null, null);
                        break;
                    }
                }
                // Failures are thrown into the catch below, which logs only the first one.
                if (userData == null) throw new InvalidOperationException("Rewired UserData is unavailable");

                Type userDataType = userData.GetType();
                PropertyInfo playerCount = userDataType.GetProperty("playerCount", BindingFlags.Instance | BindingFlags.Public);
                MethodInfo duplicate = userDataType.GetMethod("DuplicatePlayer", BindingFlags.Instance | BindingFlags.Public);
                MethodInfo getPlayer = userDataType.GetMethod("GetPlayer", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                // GetPlayer is optional; only playerCount and DuplicatePlayer are required before
                // any change is made.
                if (playerCount == null || duplicate == null) throw new MissingMethodException("Rewired UserData player editor API is unavailable");

                int start = Convert.ToInt32(playerCount.GetValue(userData, null));
                // Nine entries are needed, because Rewired's list also includes its system player
                // at index 0.
                int target = 9; // Rewired system player 0 + gameplay players 1-8
                int current = start;
                while (current < target)
                {
                    // Each new player is copied from the previous one, and index 0 is never used
                    // as a source. For example, starting from 5, entry 4 is copied; the count is
                    // re-read as 6 and entry 5 is copied, and so on until the count reaches 9.
                    int sourceIndex = Math.Max(1, current - 1);
                    duplicate.Invoke(userData, new object[] { sourceIndex });
                    // The loop follows the count Rewired reports after each copy, not a local
                    // increment.
                    current = Convert.ToInt32(playerCount.GetValue(userData, null));
                }

                // Initialize these before connected controllers are assigned.
                // Do not auto-start the mouse/keyboard fallback profile.
                if (getPlayer != null)
                {
                    // Only the newly added entries, from start up to the final count, get their
                    // start flags changed; the original players keep theirs.
                    for (int rewiredId = start; rewiredId < current; rewiredId++)
                    {
                        object player = getPlayer.Invoke(userData, new object[] { rewiredId });
                        SetPrivateFieldIfPresent(player, "_startPlaying", true);
                        SetPrivateFieldIfPresent(player, "_assignMouseOnStart", false);
                        SetPrivateFieldIfPresent(player, "_assignKeyboardOnStart", false);
                        SetPrivateFieldIfPresent(player, "_excludeFromControllerAutoAssignment", false);
                    }
                }
                // Set only when the count reached nine, so if it fell short the prefix runs again
                // next time.
                _rewiredPlayersExpanded = current >= target;
                // One is subtracted on each side to leave out the system player. For example, a
                // raw count going from 5 to 9 is logged as 4 to 8.
                Plugin.Log.LogInfo($"[MP8] Rewired UserData expanded from {Math.Max(0, start - 1)} to {Math.Max(0, current - 1)} runtime players");
            }
            catch (Exception exception)
            {
                // Only the first failure is logged, so repeated calls do not flood the log.
                if (!_rewiredPlayerExpansionFailureLogged)
                {
                    _rewiredPlayerExpansionFailureLogged = true;
                    Plugin.Log.LogError("[MP8] Rewired player expansion failed: " + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        public static void RewiredPlayerManager_Initialize_Postfix()
        {
            // This runs after the initializer. A failure while reading the count only produces a
            // warning.
            try { Plugin.Log.LogInfo($"[MP8] Rewired runtime player profiles ready: {ReInput.players.playerCount}/8"); }
            catch (Exception exception) { Plugin.Log.LogWarning("[MP8] Could not verify Rewired runtime player count: " + exception.Message); }
        }

        // The lowest slot from first up that no player holds; a slot in handed (given out but not yet spawned) counts as held.
        private static int LowestFreeSlot(int first, HashSet<int> handed = null)
        {
            // The scan has no upper bound, so callers must compare the result with MAX_PLAYERS.
            // For example, with players at 0, 1 and 3, handed {2} and first 1: slot 1 is held, 2
            // is handed, 3 is held, so 4 is returned. PlayerFarming.players must not be null.
            int slot = first;
            while ((handed != null && handed.Contains(slot)) || PlayerFarming.players.Exists(p => p != null && p.playerID == slot)) slot++;
            return slot;
        }

        private static void SetPrivateFieldIfPresent(object instance, string fieldName, object value)
        {
            if (instance == null) return;
            // A missing field is silently skipped, as is a null instance, so each flag is applied
            // only where that Rewired build has it.
            instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.SetValue(instance, value);
        }

        public static void CoopManager_Awake()
        {
            // Grow the static player GameObject array so it can hold eight players.
            GameObject[] gameObjects = CoopManager.AllPlayerGameObjects;
            // The array is only ever grown, never shrunk. For example, a length of 2 becomes 8,
            // with entries 0-1 copied by index and entries 2-7 left null.
            if (gameObjects.Length < Plugin.MAX_PLAYERS)
            {
                GameObject[] expanded = new GameObject[Plugin.MAX_PLAYERS];
                for (int i = 0; i < gameObjects.Length; i++) expanded[i] = gameObjects[i];
                // The static field is replaced by reflection, so CoopManager and this code both
                // see the new array.
                typeof(CoopManager).GetField(nameof(CoopManager.AllPlayerGameObjects), BindingFlags.Public | BindingFlags.Static)
                    .SetValue(null, expanded);
                Plugin.Log.LogInfo($"AllPlayerGameObjects expanded to {Plugin.MAX_PLAYERS}");
            }
        }

        public static void OnControllerConnected(ControllerStatusChangedEventArgs args)
        {
            // Hot-plug joining happens only once co-op is already active and a slot is still free.
            if (!CoopManager.CoopActive) return;
            // With eight players every slot from 0 to 7 is taken.
            if (PlayerFarming.playersCount >= Plugin.MAX_PLAYERS) return;
            // A connection that arrives mid-spawn or mid-removal is ignored rather than queued.
            if (CoopManager.Instance == null || CoopManager.Instance.IsSpawningOrRemovingPlayer) return;

            Joystick joystick = null;
            // The event carries only an id, so the Joystick object is found by matching that id in
            // Rewired's joystick list.
            foreach (Joystick candidate in ReInput.controllers.Joysticks)
            {
                if (candidate.id == args.controllerId) { joystick = candidate; break; }
            }
            if (joystick == null) return;

            // If any slot already owns this pad, for example after a reconnect, nothing is
            // spawned.
            for (int i = 0; i < Plugin.MAX_PLAYERS; i++)
            {
                Player existingPlayer = RewiredInputManager.GetPlayer(i);
                if (existingPlayer != null && existingPlayer.controllers.ContainsController(joystick))
                {
                    Plugin.Log.LogInfo($"OnControllerConnected: already assigned to slot {i}, skipping");
                    return;
                }
            }

            // The lowest slot no player holds; a pulled pad can leave a gap below the player count.
            int newSlot = LowestFreeSlot(0);
            Plugin.Log.LogInfo($"OnControllerConnected: auto-assigning to slot {newSlot}");

            // The pad is removed from every slot before it is added, so only one player owns it.
            // A slot that Rewired has no player for (a failed or partial expansion) is skipped, and
            // no goat is spawned into one.
            for (int i = 0; i < Plugin.MAX_PLAYERS; i++) RewiredInputManager.GetPlayer(i)?.controllers.RemoveController(joystick);

            Player player = RewiredInputManager.GetPlayer(newSlot);
            if (player == null) return;
            player.controllers.AddController(joystick, true);
            // This call receives the player and pad only after the pad has been added to that
            // player.
            EnsureVJoyMapForPlayer(player, joystick, "OnControllerConnected");
            MarkDesiredExtraSlot(newSlot, true);

            // Slots 2 and above are recorded as pending before the spawn call, so the record is
            // already there while SpawnCoopPlayer runs.
            if (newSlot >= 2) _pendingSpawnSlots.Add(newSlot);
            CoopManager.Instance.SpawnCoopPlayer(newSlot, false, 0f);
            // CoopActive is set after the spawn, and Rewired bindings are refreshed afterwards so
            // the new slot is included.
            CoopManager.CoopActive = true;
            CoopManager.RefreshCoopPlayerRewired();
            TryStopAllRumble("OnControllerConnected");
            Plugin.Log.LogInfo($"Auto-spawned goat at slot {newSlot}");
        }

        public static bool AddPlayerFromMenu()
        {
            // Returning false always skips the original. When all slots are full, the method does
            // nothing at all.
            if (PlayerFarming.playersCount < Plugin.MAX_PLAYERS)
            {
                Plugin.Log.LogInfo($"AddPlayerFromMenu: players={PlayerFarming.playersCount}, opening assign menu");
                var menu = UIManager.Instance.ShowCoopAssignMenu();
                // Once the assign menu closes, additional user 1 is set only if co-op ended up
                // active.
                menu.OnHidden += () =>
                {
                    if (CoopManager.CoopActive) CoopManager.AddtionalUser = Unify.UserHelper.GetPlayer(1);
                };
            }
            return false;
        }

        public static bool OnCoopButtonPressed(UIPauseMenuController __instance)
        {
            Plugin.Log.LogInfo($"OnCoopButtonPressed: players={PlayerFarming.playersCount}, coopActive={CoopManager.CoopActive}");
            // Below the cap, the button adds a player. At the cap with co-op active, it removes
            // one. In any other case the original handler runs.
            if (PlayerFarming.playersCount < Plugin.MAX_PLAYERS)
            {
                __instance.Hide(true);
                CoopManager.AddPlayerFromMenu();
                return false;
            }
            else if (CoopManager.CoopActive)
            {
                __instance.Hide(false);
                // The flag is raised before RemovePlayerFromMenu, so it is already set during that
                // call.
                _manualRemoveRequested = true;
                CoopManager.RemovePlayerFromMenu();
                return false;
            }
            return true;
        }

        public static void RefreshCoopText(UIPauseMenuController __instance)
        {
            var textField = typeof(UIPauseMenuController).GetField("_coopButtonText", BindingFlags.Instance | BindingFlags.NonPublic);
            var coopBtnField = typeof(UIPauseMenuController).GetField("_coopButton", BindingFlags.Instance | BindingFlags.NonPublic);
            // DenyCoop is optional; if the field is missing, the menu is treated as not denied.
            var denyField = typeof(UIPauseMenuController).GetField("DenyCoop", BindingFlags.Instance | BindingFlags.NonPublic);
            if (textField == null || coopBtnField == null) return;
            var text = textField.GetValue(__instance) as TextMeshProUGUI;
            var coopBtn = coopBtnField.GetValue(__instance) as MMButton;
            bool denied = denyField != null && (bool)denyField.GetValue(__instance);
            // A denied menu, or a missing text or button, leaves the vanilla label and state
            // alone.
            if (text == null || coopBtn == null || denied) return;

            int players = PlayerFarming.playersCount;
            // For example, with 3 players and a cap of 8, the label reads "Add Player (3/8)"; with
            // 8 players it reads "Remove Player (8/8)".
            if (players < Plugin.MAX_PLAYERS)
            {
                text.text = $"Add Player ({players}/{Plugin.MAX_PLAYERS})";
            }
            else
            {
                text.text = $"Remove Player ({players}/{Plugin.MAX_PLAYERS})";
            }
            // The button is forced interactable, matching the handler, which acts both below and
            // at the cap.
            coopBtn.Interactable = true;
        }

        public static bool ConfirmSpawnButtonPress(UICoopAssignController __instance)
        {
            var displayedField = typeof(UICoopAssignController).GetField("displayedConnectedGamepads", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var kbField = typeof(UICoopAssignController).GetField("keyboardInputOption", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // If reflection fails, returning true lets the vanilla confirm run instead.
            if (displayedField == null || kbField == null)
            {
                Plugin.Log.LogError("Reflection failed");
                return true;
            }

            // Respect the native spawn buffer time and confirm lock.
            var bufferField = typeof(UICoopAssignController).GetField("preventSpawnBufferTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var confirmLockField = typeof(UICoopAssignController).GetField("confirmLock", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (bufferField != null)
            {
                float bufferTime = (float)bufferField.GetValue(__instance);
                // Presses within 0.25 seconds after the stored buffer time are dropped. For
                // example, with a buffer of 10.0, any press before 10.25 is ignored.
                if (UnityEngine.Time.realtimeSinceStartup < bufferTime + 0.25f)
                {
                    return false;
                }
            }
            // A locked confirm is ignored. The lock is taken only after the buffer check passes,
            // and this method does not release it.
            if (confirmLockField != null && (bool)confirmLockField.GetValue(__instance))
            {
                return false;
            }
            if (confirmLockField != null) confirmLockField.SetValue(__instance, true);

            var options = displayedField.GetValue(__instance) as CoopAssignInputOption[];
            if (options == null) return true;

            // Slots handed to SpawnCoopPlayer in this confirm count as held.
            HashSet<int> handedSlots = new HashSet<int>();
            // This first value is only logged; the slot actually used is read again after the
            // removal pass.
            int nextSlot = LowestFreeSlot(1, handedSlots);
            Plugin.Log.LogInfo($"ConfirmSpawnButtonPress: nextSlot={nextSlot}, players={PlayerFarming.playersCount}");

            EnforceKeyboardOwnership();

            // Option row i is paired with joystick i in Rewired's order, and both loops stop at
            // the shorter of the two lists.
            List<Joystick> joysticks = new List<Joystick>(ReInput.controllers.Joysticks);

            for (int i = 0; i < options.Length && i < joysticks.Count; i++)
            {
                CoopAssignInputOption option = options[i];
                if (option == null || !option.gameObject.activeSelf) continue;

                // A selection of -1 is handled as the pad moving to the Lamb side. If that pad
                // owns an active goat, the goat is removed.
                if (option.selection == -1)
                {
                    Joystick joystick = joysticks[i];
                    if (joystick == null) continue;

                    // Goat slots 1-7 are searched for the slot that owns this pad.
                    for (int playerId = 1; playerId < Plugin.MAX_PLAYERS; playerId++)
                    {
                        Player player = RewiredInputManager.GetPlayer(playerId);
                        if (player.controllers.ContainsController(joystick))
                        {
                            PlayerFarming goatToRemove = null;
                            foreach (var pf in PlayerFarming.players)
                            {
                                if (!pf.isLamb && pf.playerID == playerId && pf.gameObject.activeSelf)
                                {
                                    goatToRemove = pf;
                                    break;
                                }
                            }
                            // If the slot owns the pad but has no active goat, no removal happens
                            // and the search goes on.
                            if (goatToRemove == null) continue;

                            Plugin.Log.LogInfo($"Joystick [{i}] moved to Lamb side — removing goat slot {playerId} (dropout)");

                            // All per-slot caches and pending-spawn entries for the goat are
                            // cleared before it is removed, so a later goat reusing the slot
                            // starts clean.
                            int removeSlotId = goatToRemove.playerID;
                            MarkDesiredExtraSlot(removeSlotId, false);
                            _pendingSpawnSlots.Remove(removeSlotId);
                            _pendingSpawnUseAnimation.Remove(removeSlotId);
                            _cachedSprites.Remove(removeSlotId);
                            _cachedTextImages.Remove(removeSlotId);
                            _cachedHaloSR.Remove(removeSlotId);
                            _cachedHaloSprites.Remove(removeSlotId);
                            _haloLogged.Remove(removeSlotId);

                            // _removingPlayer stays true until the two-second timer below releases
                            // it.
                            _removingPlayer = true;
                            CoopManager.AddtionalUser = null;
                            UnhookVanillaCoopDelegates();

                            CoopManager.Instance.RemoveCoopPlayer(goatToRemove, true, false, true);

                            if (_extraHeartBars.TryGetValue(removeSlotId, out UnityEngine.GameObject extraBar) && extraBar != null)
                            {
                                UnityEngine.Object.Destroy(extraBar);
                            }
                            _extraHeartBars.Remove(removeSlotId);

                            // When more than one player remains, each remaining goat's health
                            // display is initialized again.
                            if (PlayerFarming.playersCount > 1 && HUD_Manager.Instance != null)
                            {
                                foreach (var pf in PlayerFarming.players)
                                {
                                    if (!pf.isLamb)
                                        HUD_Manager.Instance.healthManager.Init(pf);
                                }
                            }

                            // Vanilla coop cleanup, but only when no goats remain.
                            // Preserve surviving goat controllers; their game objects remain alive.
                            int remainingGoats = 0;
                            // The goats are counted after the removal, so this branch sees what is
                            // left.
                            foreach (var pf in PlayerFarming.players) { if (!pf.isLamb) remainingGoats++; }
                            if (remainingGoats <= 0)
                            {
                                // Only when no goats remain does the game fall back to solo input,
                                // disengage user 1, turn co-op off and reload the difficulty.
                                UICoopAssignController.SetInputForSoloPlay();
                                UserHelper.DisengagePlayer(1);
                                CoopManager.CoopActive = false;
                                CoopManager.EnableCoopBlockers(false, true);
                                DifficultyManager.LoadCurrentDifficulty();
                            }
                            else
                            {
                                // When other goats survive, every joystick is stripped from the
                                // emptied slot. Keyboard ownership and Rewired bindings are then
                                // re-applied.
                                Player emptySlot = RewiredInputManager.GetPlayer(playerId);
                                if (emptySlot != null)
                                {
                                    foreach (Joystick joystickToMove in new List<Joystick>(emptySlot.controllers.Joysticks))
                                    {
                                        emptySlot.controllers.RemoveController(joystickToMove);
                                    }
                                }
                                EnforceKeyboardOwnership();
                                CoopManager.RefreshCoopPlayerRewired();
                            }
                            GameManager.GetInstance().WaitForSeconds(2.0f, () => { _removingPlayer = false; Plugin.Log.LogInfo("Dropout remove guard released"); });

                            // The search stops after the first owning slot, so at most one goat is
                            // removed per pad.
                            break;
                        }
                    }

                    // After the removal step, the pad is checked again across goat slots 1-7.
                    bool stillAssigned = false;
                    for (int playerId = 1; playerId < Plugin.MAX_PLAYERS; playerId++)
                    {
                        if (RewiredInputManager.GetPlayer(playerId).controllers.ContainsController(joystick))
                        {
                            stillAssigned = true;
                            break;
                        }
                    }

                    if (!stillAssigned)
                    {
                        // A pad no goat slot holds is cleared from those slots and then added to
                        // the Lamb, slot 0, unless slot 0 already has it.
                        for (int playerId = 1; playerId < Plugin.MAX_PLAYERS; playerId++)
                        {
                            RewiredInputManager.GetPlayer(playerId).controllers.RemoveController(joystick);
                        }
                        if (!RewiredInputManager.GetPlayer(0).controllers.ContainsController(joystick))
                        {
                            RewiredInputManager.GetPlayer(0).controllers.AddController(joystick, true);
                        }
                        Plugin.Log.LogInfo($"Joystick [{i}] assigned to Lamb (slot 0)");
                    }
                }
            }

            // The next slot is read again after removals, so new goats fill the lowest free slots.
            // It is never below 1, because slot 0 is the Lamb.
            nextSlot = LowestFreeSlot(1, handedSlots);

            for (int i = 0; i < options.Length && i < joysticks.Count; i++)
            {
                // With a cap of 8, once slots 1-7 are held or handed out, nextSlot is 8 and no
                // further goats are spawned.
                if (nextSlot >= Plugin.MAX_PLAYERS) break;

                CoopAssignInputOption option = options[i];
                if (option == null || !option.gameObject.activeSelf) continue;

                // A selection of 1 asks for this pad to join as a goat.
                if (option.selection == 1)
                {
                    option.inputLock = false;
                    Joystick joystick = joysticks[i];
                    if (joystick == null) continue;

                    // A pad already held by a slot with an active goat is skipped. A pad held by a
                    // slot without an active goat is reassigned below.
                    bool alreadyActive = false;
                    for (int playerId = 1; playerId < Plugin.MAX_PLAYERS; playerId++)
                    {
                        if (RewiredInputManager.GetPlayer(playerId).controllers.ContainsController(joystick))
                        {
                            PlayerFarming active = null;
                            foreach (var pf in PlayerFarming.players)
                            {
                                if (!pf.isLamb && pf.playerID == playerId && pf.gameObject.activeSelf) { active = pf; break; }
                            }
                            if (active != null)
                            {
                                alreadyActive = true;
                                Plugin.Log.LogInfo($"Joystick [{i}] already active goat slot {playerId}, skipping");
                                break;
                            }
                        }
                    }
                    if (alreadyActive) continue;

                    // The pad is removed from all eight slots, including the Lamb, before being
                    // added to the new slot, so exactly one player owns it.
                    for (int playerId = 0; playerId < Plugin.MAX_PLAYERS; playerId++) RewiredInputManager.GetPlayer(playerId).controllers.RemoveController(joystick);
                    Player player = RewiredInputManager.GetPlayer(nextSlot);
                    player.controllers.AddController(joystick, true);
                    EnsureVJoyMapForPlayer(player, joystick, "ConfirmSpawnButtonPress");
                    Plugin.Log.LogInfo($"Joystick [{i}] -> new goat slot {nextSlot}");

                    MarkDesiredExtraSlot(nextSlot, true);

                    // Slots 2 and above are marked pending with animation off, matching the false
                    // passed to SpawnCoopPlayer.
                    if (nextSlot >= 2) { _pendingSpawnSlots.Add(nextSlot); _pendingSpawnUseAnimation[nextSlot] = false; }
                    CoopManager.Instance.SpawnCoopPlayer(nextSlot, false, 0f);
                    CoopManager.CoopActive = true;
                    // Handed-out slots count as held even before the new goat appears in
                    // PlayerFarming.players. For example, with a goat at 1, the first pad gets 2,
                    // handed becomes {2}, and the next slot found is 3.
                    handedSlots.Add(nextSlot);
                    nextSlot = LowestFreeSlot(1, handedSlots);
                }
            }

            Plugin.Log.LogInfo("Spawn complete");
            __instance.Hide(false);
            return false;
        }

        public static void CoopAssign_OnEnable_Prefix(UICoopAssignController __instance)
        {
            // Attach runs outside the try, so an exception there is not caught by this method.
            GlobalMenuPermissionPanel.Attach(__instance);
            try
            {
                // The previous-selection array is widened to MAX_PLAYERS, keeping old entries by
                // index; new entries start at 0.
                if (UICoopAssignController.displayedConnectedGamepadsPreviousSelection == null
                    || UICoopAssignController.displayedConnectedGamepadsPreviousSelection.Length < Plugin.MAX_PLAYERS)
                {
                    int[] oldSelections = UICoopAssignController.displayedConnectedGamepadsPreviousSelection;
                    int[] expandedSelections = new int[Plugin.MAX_PLAYERS];
                    if (oldSelections != null) Array.Copy(oldSelections, expandedSelections, Math.Min(oldSelections.Length, expandedSelections.Length));
                    UICoopAssignController.displayedConnectedGamepadsPreviousSelection = expandedSelections;
                }

                CoopAssignInputOption[] current = __instance.displayedConnectedGamepads;
                // Nothing is done when there are no rows or the rows already reach the cap.
                if (current == null || current.Length == 0 || current.Length >= Plugin.MAX_PLAYERS) return;

                // The last existing row is the template for every added row.
                CoopAssignInputOption template = current[current.Length - 1];
                if (template == null)
                {
                    Plugin.Log.LogWarning("[MP8] Could not expand controller assignment UI: template is null");
                    return;
                }

                CoopAssignInputOption[] expanded = new CoopAssignInputOption[Plugin.MAX_PLAYERS];
                Array.Copy(current, expanded, current.Length);
                for (int i = current.Length; i < Plugin.MAX_PLAYERS; i++)
                {
                    // Clones share the template's parent, are named with 1-based numbers and start
                    // inactive. For example, with 4 rows, clones 4-7 are named Gamepad 5-8 and
                    // placed at sibling positions template+1 to template+4.
                    CoopAssignInputOption option = UnityEngine.Object.Instantiate(template, template.transform.parent);
                    option.gameObject.name = $"Gamepad {i + 1} (COTLMP 8P)";
                    option.gameObject.SetActive(false);
                    option.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + (i - current.Length) + 1);
                    expanded[i] = option;
                }

                __instance.displayedConnectedGamepads = expanded;

                // Keep the extra options usable on smaller displays.
                if (__instance.GamepadContentContainer != null)
                    __instance.GamepadContentContainer.localScale = Vector3.one * 0.75f;
                Plugin.Log.LogInfo($"[MP8] Controller assignment UI expanded from {current.Length} to {expanded.Length} gamepads");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[MP8] Controller assignment UI expansion failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        public static bool UIManager_ShowPauseMenu_Prefix(PlayerFarming playerFarming)
        {
            // The prefix returns the permission result, so false skips opening the pause menu for
            // that player.
            return GlobalMenuPermissionPanel.CanOpenGlobalMenu(playerFarming, "pause menu");
        }

        public static bool UIManager_ShowDetailsMenu_Prefix(PlayerFarming playerFarming)
        {
            // The same permission check guards the player inventory, under its own label.
            return GlobalMenuPermissionPanel.CanOpenGlobalMenu(playerFarming, "player inventory");
        }
    }
}
