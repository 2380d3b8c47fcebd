/*
 * Keeps game interactions that hold one entry per player working when more players join than their
 * arrays allow, using Harmony prefixes, transpilers, finalizers and postfixes. The capacity
 * helpers grow bool, int, Vector3 and animal arrays to the largest of Plugin.MAX_PLAYERS, the
 * player list count and PlayerFarming.playersCount, copying old entries to the front; the prefixes
 * call them before Update, OnInteract and coroutine MoveNext run. The finalizers catch
 * IndexOutOfRangeException from those same methods, grow the arrays again, reset the player who
 * was stuck and swallow the error. The transpilers swap IndexOf and furnace accesses for
 * null-tolerant static helpers. A temple altar recovery routine resets time, UI, camera and altar
 * fields, and the podium postfixes spawn extra podiums behind static flags that they set first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Lamb.UI;
using MMBiomeGeneration;
using MMTools;
using Spine;
using System.Collections;
using System.Linq;
using Unify;
using Rewired;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Returns true if any player that IsExtraTemplePlayer accepts is in the middle of
        /// GoToAndStop or has a state machine that locks state changes. A null player list gives
        /// false. An exception while reading one player is swallowed, so that player is skipped and
        /// the scan goes on.
        /// </summary>
        private static bool HasLockedExtraTemplePlayer()
        {
            if (PlayerFarming.players == null) return false;

            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (!IsExtraTemplePlayer(player)) continue;

                try
                {
                    if (player.GoToAndStopping)
                        return true;
                    if (player.state != null && player.state.LockStateChanges)
                        return true;
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Forces a playable state after a temple altar exit. Each stage sits in its own try block,
        /// so one failing subsystem doesn't stop the later stages. The order is: unfreeze time and
        /// the simulation, lift the UI blocks, restore the camera and end the conversation, clear
        /// the altar's flags and re-enable its collider, hide its menu and set it idle, then
        /// release the extra players and start town-event recovery with 3f.
        /// </summary>
        private static void RecoverTempleAltarExitState(Interaction_TempleAltar altar, string reason)
        {
            try
            {
                // Restoring timeScale to 1 comes first, so the later steps run with time moving
                // again.
                Time.timeScale = 1f;
                SimulationManager.UnPause();
            }
            catch { }

            try
            {
                UIManager uiManager = MonoSingleton<UIManager>.Instance;
                if (uiManager != null)
                {
                    uiManager.ForceBlockMenus = false;
                    uiManager.ForceBlockPause = false;
                    uiManager.ForceDisableSaving = false;
                }
            }
            catch { }

            try
            {
                GameManager gameManager = GameManager.GetInstance();
                if (gameManager != null)
                {
                    if (gameManager.CamFollowTarget != null)
                        gameManager.CamFollowTarget.DisablePlayerLook = false;
                    gameManager.CameraSetOffset(Vector3.zero);
                    gameManager.OnConversationEnd(true, true);
                }
            }
            catch { }

            if (altar != null)
            {
                // All four altar flags are set to false. SetBoolField ignores a null FieldInfo, so
                // any flag whose field could not be found is skipped without an error.
                SetBoolField(_templeAltarActivatedField, altar, false);
                SetBoolField(_templeAltarActivatingField, altar, false);
                SetBoolField(_templeAltarCoopPlayerFrozenField, altar, false);
                SetBoolField(_templeAltarInteractedField, altar, false);

                try
                {
                    Collider2D collider = _templeAltarColliderField?.GetValue(altar) as Collider2D;
                    if (collider != null)
                        collider.enabled = true;
                }
                catch { }

                try
                {
                    if (altar.Menu != null)
                        altar.Menu.SetActive(false);
                    altar.HasChanged = true;
                    if (altar.state != null)
                        altar.state.CURRENT_STATE = StateMachine.State.Idle;

                    // ResetSprite is looked up on each call with a single bool parameter. If no
                    // match exists, the null-conditional Invoke skips the call.
                    MethodInfo resetSprite = AccessTools.Method(typeof(Interaction_TempleAltar), "ResetSprite", new Type[] { typeof(bool) });
                    resetSprite?.Invoke(altar, new object[] { false });
                }
                catch { }
            }

            ReleaseTempleExtraPlayers(reason);
            CoopConversationSession.BeginTownEventRecovery(3f, "temple altar recovery");
            Plugin.Log.LogWarning($"[MP] Temple altar exit recovery applied ({reason})");
        }

        /// <summary>
        /// Reads a bool by reflection. It returns false for a null field or instance, for a value
        /// that is not a bool, and for any exception thrown while reading.
        /// </summary>
        private static bool GetBoolField(FieldInfo field, object instance)
        {
            if (field == null || instance == null)
                return false;

            try
            {
                object value = field.GetValue(instance);
                return value is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes by reflection and does nothing for a null field or instance. A failing SetValue,
        /// such as one with a type mismatch, is swallowed.
        /// </summary>
        private static void SetBoolField(FieldInfo field, object instance, bool value)
        {
            if (field == null || instance == null)
                return;

            try
            {
                field.SetValue(instance, value);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the spawn offset for the third and later players with a per-slot teleporter
        /// offset. It always returns true, so the original spawn still runs. The slot is playerID
        /// when that lies in 2 to Length-1; otherwise ResolveTeleporterSlot picks it. For example,
        /// playerID 3 with eight offsets uses _teleporterOffsets[3]. The lamb, IDs 0 and 1, and
        /// resolved slots that are too small or out of range keep the offset that was passed in.
        /// </summary>
        public static bool SpawnPlayerIE_Prefix(PlayerFarming playerFarming, ref Vector3 positionOffset)
        {
            if (playerFarming == null)
                return true;
            if (PlayerFarming.players.Count <= 1)
                return true;
            if (playerFarming.isLamb || playerFarming.playerID <= 1)
                return true;

            int slot = playerFarming.playerID;
            if (slot < 2 || slot >= _teleporterOffsets.Length)
                slot = ResolveTeleporterSlot(playerFarming);
            if (slot <= 1)
                return true;
            if (slot < 0 || slot >= _teleporterOffsets.Length)
                return true;

            positionOffset = _teleporterOffsets[slot];
            return true;
        }

        /// <summary>
        /// Turns off the hold-to-interact freeze of the other coop players and the use-others-first
        /// rule, then sizes the array so the interacting player's index fits.
        /// </summary>
        public static void PlayerClearRubble_OnInteract_Prefix(Interaction_PlayerClearRubble __instance, StateMachine state)
        {
            PlayerFarming player = ResolvePlayerFromStateMachine(state);
            __instance.FreezeCoopPlayersOnHoldToInteract = false;
            __instance.RequireUseOthersFirst = false;
            EnsurePlayerClearRubbleCapacity(__instance, player);
        }

        public static void PlayerClearRubble_Update_Prefix(Interaction_PlayerClearRubble __instance)
        {
            // Passes a null player, so only the global player counts decide the array size.
            EnsurePlayerClearRubbleCapacity(__instance, null);
        }

        public static void PlayerClearRubble_DoBuild_Prefix(Interaction_PlayerClearRubble __instance, PlayerFarming player)
        {
            EnsurePlayerClearRubbleCapacity(__instance, player);
        }

        /// <summary>
        /// This prefix runs on the DoBuild coroutine's MoveNext. The instance is the iterator
        /// object, so the interaction and the player are read from its fields.
        /// </summary>
        public static void PlayerClearRubble_DoBuildMoveNext_Prefix(object __instance)
        {
            Interaction_PlayerClearRubble interaction = ResolveClearRubbleFromStateMachine(__instance);
            PlayerFarming player = ResolveClearRubblePlayerFromStateMachine(__instance);
            EnsurePlayerClearRubbleCapacity(interaction, player);
        }

        /// <summary>
        /// Replaces every call to List&lt;PlayerFarming&gt;.IndexOf(PlayerFarming) with the static
        /// GetClearRubblePlayerIndex. The helper takes the list and the player in the same stack
        /// order as the instance call, so the stack stays balanced. If either method can't be
        /// found, the instructions come back unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerClearRubblePlayerIndex_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo indexOf = AccessTools.Method(typeof(List<PlayerFarming>), nameof(List<PlayerFarming>.IndexOf), new Type[] { typeof(PlayerFarming) });
            MethodInfo safeIndexOf = AccessTools.Method(typeof(Patches), nameof(GetClearRubblePlayerIndex));
            for (int i = 0; i < code.Count; i++)
            {
                if (indexOf != null && safeIndexOf != null && code[i].Calls(indexOf))
                    code[i] = new CodeInstruction(OpCodes.Call, safeIndexOf);
            }
            return code;
        }

        /// <summary>
        /// Returns the player's position in the list. When the player is not listed, it falls back
        /// to playerID if that lies in 0 to MAX_PLAYERS-1. For example, an unlisted player with
        /// playerID 2 gives 2 whenever MAX_PLAYERS is above 2. A null player, or an unlisted player
        /// whose ID is out of that range, gives -1.
        /// </summary>
        public static int GetClearRubblePlayerIndex(List<PlayerFarming> players, PlayerFarming player)
        {
            int index = -1;
            if (players != null && player != null)
                index = players.IndexOf(player);

            if (index >= 0)
                return index;

            if (player == null)
                return -1;

            int playerId = player.playerID;
            if (playerId >= 0 && playerId < Plugin.MAX_PLAYERS)
                return playerId;

            return -1;
        }

        /// <summary>
        /// In a Harmony finalizer, returning null swallows the exception and returning it rethrows.
        /// Only IndexOutOfRangeException is suppressed, after the array is regrown and the player's
        /// state is reset. The instance may be the interaction itself or its DoBuild iterator, so
        /// both are tried.
        /// </summary>
        public static Exception PlayerClearRubble_Finalizer(Exception __exception, object __instance)
        {
            if (__exception == null)
                return null;
            if (!(__exception is IndexOutOfRangeException))
                return __exception;

            Interaction_PlayerClearRubble interaction = __instance as Interaction_PlayerClearRubble
                ?? ResolveClearRubbleFromStateMachine(__instance);
            PlayerFarming player = ResolveClearRubblePlayerFromStateMachine(__instance);
            EnsurePlayerClearRubbleCapacity(interaction, player);
            RecoverClearRubblePlayer(player);
            Plugin.Log.LogWarning("[MP] Suppressed Interaction_PlayerClearRubble player-slot bounds exception");
            return null;
        }

        public static void PlayerWork_OnInteract_Prefix(object __instance, StateMachine state)
        {
            PlayerFarming player = ResolvePlayerFromStateMachine(state);
            // Sizes the array for the interacting player before OnInteract indexes buttonDown with
            // that player's index.
            EnsurePlayerWorkButtonCapacity(__instance, player);
        }

        public static void PlayerWork_Update_Prefix(object __instance)
        {
            EnsurePlayerWorkButtonCapacity(__instance, null);
        }

        /// <summary>
        /// Used on coroutine MoveNext. The owner comes from the iterator's &lt;&gt;4__this field
        /// and the player from its player field.
        /// </summary>
        public static void PlayerWork_MoveNext_Prefix(object __instance)
        {
            object owner = ResolveCoroutineOwner(__instance);
            PlayerFarming player = ResolveCoroutinePlayer(__instance);
            EnsurePlayerWorkButtonCapacity(owner, player);
        }

        /// <summary>
        /// Suppresses only out-of-range errors. The instance counts as the interaction when it is
        /// one of the four listed work types. Any other instance is treated as an iterator, and its
        /// owner is looked up instead.
        /// </summary>
        public static Exception PlayerWork_Finalizer(Exception __exception, object __instance)
        {
            if (__exception == null)
                return null;
            if (!(__exception is IndexOutOfRangeException))
                return __exception;

            object interaction = __instance;
            if (!(interaction is Interaction_Woodcutting)
                && !(interaction is Interaction_WoodcuttingRubble)
                && !(interaction is Interaction_Berries)
                && !(interaction is Interaction_ClearToxicWaste))
                interaction = ResolveCoroutineOwner(__instance);

            PlayerFarming player = ResolveCoroutinePlayer(__instance);
            EnsurePlayerWorkButtonCapacity(interaction, player);
            RecoverPlayerWorkPlayer(player);
            Plugin.Log.LogWarning("[MP] Suppressed player work interaction slot bounds exception");
            return null;
        }

        /// <summary>
        /// Returns MoveNext from the first nested type whose name contains the method name in angle
        /// brackets. For example, methodName DoBuild matches a type named with "&lt;DoBuild&gt;".
        /// The closing bracket keeps DoBuildExtra from matching DoBuild. It returns null for a null
        /// type, an empty name, or no match.
        /// </summary>
        public static MethodInfo FindNestedMoveNext(Type ownerType, string methodName)
        {
            if (ownerType == null || string.IsNullOrEmpty(methodName))
                return null;

            foreach (Type nestedType in ownerType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                if (nestedType == null)
                    continue;
                if (nestedType.Name.IndexOf("<" + methodName + ">", StringComparison.Ordinal) < 0)
                    continue;

                MethodInfo moveNext = nestedType.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (moveNext != null)
                    return moveNext;
            }

            return null;
        }

        /// <summary>
        /// Prunes stale activating players first, then grows buttonDown to the largest of
        /// MAX_PLAYERS, the list count, playersCount and playerIndex+1. The array never shrinks.
        /// Copied entries keep their values and new slots start false. For example, if MAX_PLAYERS
        /// were 4 and six players were listed, a 2-entry array would become 6 entries with the
        /// first two copied.
        /// </summary>
        private static void EnsurePlayerClearRubbleCapacity(Interaction_PlayerClearRubble interaction, PlayerFarming player)
        {
            if (interaction == null || _clearRubbleButtonDownField == null)
                return;

            PruneClearRubbleActivatingPlayers(interaction);

            int required = Plugin.MAX_PLAYERS;
            if (PlayerFarming.players != null)
                required = Mathf.Max(required, PlayerFarming.players.Count);
            required = Mathf.Max(required, PlayerFarming.playersCount);

            int playerIndex = GetPlayerListIndex(player);
            if (playerIndex >= 0)
                required = Mathf.Max(required, playerIndex + 1);

            bool[] current = _clearRubbleButtonDownField.GetValue(interaction) as bool[];
            if (current == null || current.Length < required)
            {
                bool[] expanded = new bool[required];
                if (current != null)
                    Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));

                _clearRubbleButtonDownField.SetValue(interaction, expanded);
                Plugin.Log.LogInfo($"[MP] Expanded Interaction_PlayerClearRubble.buttonDown to {expanded.Length}");
            }
        }

        /// <summary>
        /// Handles any interaction type by reflection on its runtime type. It clears
        /// FreezeCoopPlayersOnHoldToInteract and a bool RequireUseOthersFirst field before it looks
        /// for buttonDown, so those flags are cleared even when there is no array to grow. This
        /// GetField also misses private fields declared on a base class; in that case the array is
        /// left as it is.
        /// </summary>
        private static void EnsurePlayerWorkButtonCapacity(object interaction, PlayerFarming player)
        {
            if (interaction == null)
                return;

            Type interactionType = interaction.GetType();
            Interaction vanillaInteraction = interaction as Interaction;
            if (vanillaInteraction != null)
                vanillaInteraction.FreezeCoopPlayersOnHoldToInteract = false;
            FieldInfo requireUseOthersFirstField = interactionType.GetField("RequireUseOthersFirst", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (requireUseOthersFirstField != null && requireUseOthersFirstField.FieldType == typeof(bool))
                requireUseOthersFirstField.SetValue(interaction, false);
            FieldInfo buttonDownField = interactionType.GetField("buttonDown", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (buttonDownField == null)
                return;

            PrunePlayerWorkActivatingPlayers(interaction);

            int required = Plugin.MAX_PLAYERS;
            if (PlayerFarming.players != null)
                required = Mathf.Max(required, PlayerFarming.players.Count);
            required = Mathf.Max(required, PlayerFarming.playersCount);

            // The fallback to playerID means a player missing from the list can still raise the
            // size up to MAX_PLAYERS.
            int playerIndex = GetClearRubblePlayerIndex(PlayerFarming.players, player);
            if (playerIndex >= 0)
                required = Mathf.Max(required, playerIndex + 1);

            bool[] current = buttonDownField.GetValue(interaction) as bool[];
            if (current == null || current.Length < required)
            {
                bool[] expanded = new bool[required];
                if (current != null)
                    Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));

                buttonDownField.SetValue(interaction, expanded);
                Plugin.Log.LogInfo($"[MP] Expanded {interactionType.Name}.buttonDown to {expanded.Length}");
            }
        }

        /// <summary>
        /// Removes null entries and players with no resolvable index from activatingPlayers. The
        /// loop runs backwards, so RemoveAt doesn't shift entries that have not been visited yet.
        /// An unlisted player whose playerID lies in range still has an index and is kept.
        /// </summary>
        private static void PrunePlayerWorkActivatingPlayers(object interaction)
        {
            if (interaction == null)
                return;

            FieldInfo field = interaction.GetType().GetField("activatingPlayers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            List<PlayerFarming> players = field?.GetValue(interaction) as List<PlayerFarming>;
            if (players == null || players.Count == 0)
                return;

            for (int i = players.Count - 1; i >= 0; i--)
            {
                PlayerFarming player = players[i];
                if (player == null || GetClearRubblePlayerIndex(PlayerFarming.players, player) < 0)
                    players.RemoveAt(i);
            }
        }

        /// <summary>
        /// Same pruning as the work version, but it uses the cached activatingPlayers FieldInfo and
        /// does nothing when that field is missing.
        /// </summary>
        private static void PruneClearRubbleActivatingPlayers(Interaction_PlayerClearRubble interaction)
        {
            if (interaction == null || _clearRubbleActivatingPlayersField == null)
                return;

            List<PlayerFarming> players = _clearRubbleActivatingPlayersField.GetValue(interaction) as List<PlayerFarming>;
            if (players == null || players.Count == 0)
                return;

            for (int i = players.Count - 1; i >= 0; i--)
            {
                PlayerFarming player = players[i];
                if (player == null || GetPlayerListIndex(player) < 0)
                    players.RemoveAt(i);
            }
        }

        /// <summary>
        /// A null player or a null player list gives -1. Otherwise the result is the list index,
        /// with the playerID fallback.
        /// </summary>
        private static int GetPlayerListIndex(PlayerFarming player)
        {
            if (player == null || PlayerFarming.players == null)
                return -1;
            return GetClearRubblePlayerIndex(PlayerFarming.players, player);
        }

        private static Interaction_PlayerClearRubble ResolveClearRubbleFromStateMachine(object stateMachine)
        {
            return ResolveCoroutineOwner(stateMachine) as Interaction_PlayerClearRubble;
        }

        private static PlayerFarming ResolveClearRubblePlayerFromStateMachine(object stateMachine)
        {
            return ResolveCoroutinePlayer(stateMachine);
        }

        /// <summary>
        /// Reads the iterator's &lt;&gt;4__this field, which holds the object that started the
        /// coroutine. It gives null for a null argument, for a type without that field, or for a
        /// null stored value.
        /// </summary>
        private static object ResolveCoroutineOwner(object stateMachine)
        {
            FieldInfo field = stateMachine?.GetType().GetField("<>4__this", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.GetValue(stateMachine);
        }

        /// <summary>
        /// Reads a field named player from the iterator. It gives null if the field is missing or
        /// its value is not a PlayerFarming.
        /// </summary>
        private static PlayerFarming ResolveCoroutinePlayer(object stateMachine)
        {
            if (stateMachine == null)
                return null;
            FieldInfo field = stateMachine.GetType().GetField("player", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.GetValue(stateMachine) as PlayerFarming;
        }

        /// <summary>
        /// Moves a player left in the Custom state back to Idle and raises OnCrownReturn. Errors
        /// are swallowed, so the finalizer can still return null.
        /// </summary>
        private static void RecoverClearRubblePlayer(PlayerFarming player)
        {
            if (player == null)
                return;
            try
            {
                if (player.state != null
                    && player.state.CURRENT_STATE == StateMachine.State.Custom)
                {
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
                player.OnCrownReturn?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// Same as the clear-rubble reset, but a player who is Dodging is also returned to Idle.
        /// </summary>
        private static void RecoverPlayerWorkPlayer(PlayerFarming player)
        {
            if (player == null)
                return;
            try
            {
                if (player.state != null
                    && (player.state.CURRENT_STATE == StateMachine.State.Custom
                        || player.state.CURRENT_STATE == StateMachine.State.Dodging))
                {
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
                player.OnCrownReturn?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// Grows DataManager.FollowingPlayerAnimals before the patched method reads it.
        /// </summary>
        public static void RanchFollowingCapacity_Prefix()
        {
            EnsureRanchFollowingCapacity();
        }

        /// <summary>
        /// Applies only to an animal that is Following or TamperingWithFurnace. In that case, an
        /// empty playerFarming field on the interaction is filled with the PlayerFarming component
        /// found on its state object. A field that already holds a player, a null state, or a state
        /// object without that component leaves everything unchanged.
        /// </summary>
        public static void Ranchable_GetLabelOwner_Prefix(Interaction_Ranchable __instance)
        {
            if (__instance == null || _interactionPlayerFarmingField == null)
                return;

            Interaction_Ranchable.State state = __instance.CurrentState;
            if (state != Interaction_Ranchable.State.Following
                && state != Interaction_Ranchable.State.TamperingWithFurnace)
                return;

            if (_interactionPlayerFarmingField.GetValue(__instance) as PlayerFarming != null)
                return;

            if (__instance.state == null)
                return;

            PlayerFarming fallbackPlayer = __instance.state.GetComponent<PlayerFarming>();
            if (fallbackPlayer != null)
                _interactionPlayerFarmingField.SetValue(__instance, fallbackPlayer);
        }

        /// <summary>
        /// Makes furnace code tolerate null furnaces and drop-offs. Calls to CanAddFuel and loads
        /// of dropOffAnimalFurnace become static calls that take the furnace. SetOnState and
        /// SetDropOffState calls become static calls that take the drop-off. The rewrite counts are
        /// logged.
        /// </summary>
        public static IEnumerable<CodeInstruction> Ranchable_FurnaceNullSafety_Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo canAddFuel = AccessTools.Method(typeof(Interaction_DLCFurnace), nameof(Interaction_DLCFurnace.CanAddFuel), Type.EmptyTypes);
            FieldInfo dropOffAnimalFurnace = AccessTools.Field(typeof(Interaction_DLCFurnace), "dropOffAnimalFurnace");
            MethodInfo setOnState = AccessTools.Method(typeof(Interaction_DropOffItem), nameof(Interaction_DropOffItem.SetOnState), new Type[] { typeof(bool) });
            MethodInfo setDropOffState = AccessTools.Method(typeof(Interaction_DropOffItem), nameof(Interaction_DropOffItem.SetDropOffState), new Type[] { typeof(bool), typeof(bool) });
            MethodInfo safeCanAddFuel = AccessTools.Method(typeof(Patches), nameof(RanchFurnaceCanAddFuelSafe));
            MethodInfo safeGetter = AccessTools.Method(typeof(Patches), nameof(GetRanchFurnaceDropOffSafe));
            MethodInfo safeOn = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetOnStateSafe));
            MethodInfo safeDrop = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetDropOffStateSafe));
            int canAddRewrites = 0;
            int getterRewrites = 0;
            int onRewrites = 0;
            int dropRewrites = 0;

            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];

                if (canAddFuel != null && safeCanAddFuel != null && instruction.Calls(canAddFuel))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = safeCanAddFuel;
                    canAddRewrites++;
                    continue;
                }

                // Swapping ldfld for a one-parameter static call keeps the stack shape, because
                // both pop the furnace and push the drop-off.
                if (dropOffAnimalFurnace != null && safeGetter != null && instruction.LoadsField(dropOffAnimalFurnace))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = safeGetter;
                    getterRewrites++;
                    continue;
                }

                // This check works because the loop moves forward, so any dropOffAnimalFurnace
                // load at a lower index has already become a safeGetter call. A window of 2 fits
                // getter, bool, call. SetDropOffState uses 3 for getter, bool, bool, call.
                // Drop-off calls that are not fed by that getter stay unchanged.
                if (setOnState != null && safeOn != null && instruction.Calls(setOnState) && HasRecentRanchDropOffGetter(code, i, safeGetter, 2))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = safeOn;
                    onRewrites++;
                    continue;
                }

                if (setDropOffState != null && safeDrop != null && instruction.Calls(setDropOffState) && HasRecentRanchDropOffGetter(code, i, safeGetter, 3))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = safeDrop;
                    dropRewrites++;
                }
            }

            Plugin.Log.LogInfo(
                $"[MP] Ranch furnace safety rewrote " +
                $"{__originalMethod?.Name ?? "unknown"}: CanAddFuel={canAddRewrites}, DropOffField={getterRewrites}, SetOnState={onRewrites}, SetDropOffState={dropRewrites}"
            );
            return code;
        }

        /// <summary>
        /// Looks back at most maxDistance instructions before callIndex, stopping at index 0. For
        /// example, callIndex 1 with distance 3 checks only instruction 0.
        /// </summary>
        private static bool HasRecentRanchDropOffGetter(List<CodeInstruction> instructions, int callIndex, MethodInfo getter, int maxDistance)
        {
            if (instructions == null || getter == null)
                return false;
            int start = Mathf.Max(0, callIndex - maxDistance);
            for (int i = callIndex - 1; i >= start; i--)
            {
                if (instructions[i].Calls(getter))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for a null furnace, or when CanAddFuel throws NullReferenceException.
        /// Other exception types still propagate.
        /// </summary>
        public static bool RanchFurnaceCanAddFuelSafe(Interaction_DLCFurnace furnace)
        {
            if (furnace == null)
                return false;

            try
            {
                return furnace.CanAddFuel();
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }

        /// <summary>
        /// A null furnace gives a null drop-off, which the two setter helpers below then ignore.
        /// </summary>
        public static Interaction_DropOffItem GetRanchFurnaceDropOffSafe(Interaction_DLCFurnace furnace)
        {
            if (furnace == null)
                return null;
            return furnace.dropOffAnimalFurnace;
        }

        public static void RanchDropOffSetOnStateSafe(Interaction_DropOffItem dropOffItem, bool on)
        {
            if (dropOffItem != null)
                dropOffItem.SetOnState(on);
        }

        public static void RanchDropOffSetDropOffStateSafe(Interaction_DropOffItem dropOffItem, bool inProximity, bool willAccept)
        {
            if (dropOffItem != null)
                dropOffItem.SetDropOffState(inProximity, willAccept);
        }

        /// <summary>
        /// Removes the Debug.LogError("Hide adoration") call. The string load stays, and the call
        /// becomes Pop, which drops that string, so the stack is unchanged. Only LogError(object)
        /// calls directly preceded by that exact ldstr are affected.
        /// </summary>
        public static IEnumerable<CodeInstruction> AnimationAdorationUI_Hide_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo debugLogError = AccessTools.Method(typeof(Debug), nameof(Debug.LogError), new Type[] { typeof(object) });
            int removed = 0;

            for (int i = 1; i < code.Count; i++)
            {
                CodeInstruction call = code[i];
                CodeInstruction load = code[i - 1];

                if (debugLogError != null
                    && call.Calls(debugLogError)
                    && load.opcode == OpCodes.Ldstr
                    && string.Equals(load.operand as string, "Hide adoration", StringComparison.Ordinal))
                {
                    call.opcode = OpCodes.Pop;
                    call.operand = null;
                    removed++;
                }
            }

            Plugin.Log.LogInfo($"[MP] Removed {removed} vanilla animal adoration hide diagnostic call(s)");
            return code;
        }

        /// <summary>
        /// A DataManager.Instance that throws or is null skips the resize. Otherwise
        /// FollowingPlayerAnimals grows to the required capacity, keeping the existing entries and
        /// leaving default values in the new slots.
        /// </summary>
        private static void EnsureRanchFollowingCapacity()
        {
            DataManager data;
            try
            {
                data = DataManager.Instance;
            }
            catch
            {
                return;
            }

            if (data == null)
                return;

            int required = GetRequiredPlayerCapacity();
            StructuresData.Ranchable_Animal[] current = data.FollowingPlayerAnimals;
            if (current == null || current.Length < required)
            {
                StructuresData.Ranchable_Animal[] expanded = new StructuresData.Ranchable_Animal[required];
                if (current != null)
                    Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));

                data.FollowingPlayerAnimals = expanded;
                Plugin.Log.LogInfo($"[MP] Expanded FollowingPlayerAnimals from {(current != null ? current.Length : 0)} to {expanded.Length}");
            }
        }

        /// <summary>
        /// Grows playerAnimsSet to the required capacity, with new slots set to 0. The prefix does
        /// nothing if the cached field is missing or the instance is null.
        /// </summary>
        public static void DLCShrine_PlayerCapacity_Prefix(Interaction_DLCShrine __instance)
        {
            if (__instance == null || _dlcShrinePlayerAnimsSetField == null)
                return;

            int[] current = _dlcShrinePlayerAnimsSetField.GetValue(__instance) as int[];
            int required = GetRequiredPlayerCapacity();
            if (current == null || current.Length < required)
            {
                int[] expanded = new int[required];
                if (current != null)
                    Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));

                _dlcShrinePlayerAnimsSetField.SetValue(__instance, expanded);
                Plugin.Log.LogInfo($"[MP] Expanded Interaction_DLCShrine.playerAnimsSet to {expanded.Length}");
            }
        }

        public static void WaterInteraction_Update_Prefix(WaterInteraction __instance)
        {
            EnsureWaterInteractionCapacity(__instance);
        }

        /// <summary>
        /// Recomputes inTrigger from the colliders still present after an exit, so it stays true
        /// while any player remains in the water. While someone remains, the footstep override is
        /// applied again.
        /// </summary>
        public static void WaterInteraction_OnTriggerExit2D_Postfix(WaterInteraction __instance)
        {
            if (__instance == null || __instance.playerColliders == null)
                return;

            __instance.inTrigger = __instance.playerColliders.Count > 0;
            if (__instance.inTrigger && AudioManager.Instance != null)
                AudioManager.Instance.playerFootstepOverride = __instance.footstepSound;
        }

        /// <summary>
        /// Same finalizer pattern as above: only an out-of-range error is swallowed, and only after
        /// PlayerOldPosition has been regrown.
        /// </summary>
        public static Exception WaterInteraction_Finalizer(Exception __exception, WaterInteraction __instance)
        {
            if (__exception == null)
                return null;
            if (!(__exception is IndexOutOfRangeException))
                return __exception;

            EnsureWaterInteractionCapacity(__instance);
            Plugin.Log.LogWarning("[MP] Suppressed WaterInteraction player-slot bounds exception");
            return null;
        }

        /// <summary>
        /// The size also covers playerColliders.Count, so every collider that is present has a
        /// matching position slot.
        /// </summary>
        private static void EnsureWaterInteractionCapacity(WaterInteraction waterInteraction)
        {
            if (waterInteraction == null)
                return;

            int required = GetRequiredPlayerCapacity();
            if (waterInteraction.playerColliders != null)
                required = Mathf.Max(required, waterInteraction.playerColliders.Count);

            Vector3[] current = waterInteraction.PlayerOldPosition;
            if (current == null || current.Length < required)
            {
                Vector3[] expanded = new Vector3[required];
                if (current != null)
                    Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));

                waterInteraction.PlayerOldPosition = expanded;
                Plugin.Log.LogInfo($"[MP] Expanded WaterInteraction.PlayerOldPosition to {expanded.Length}");
            }
        }

        /// <summary>
        /// Returns the largest of MAX_PLAYERS, the list count and playersCount, skipping a null
        /// list. For example, if MAX_PLAYERS were 4, with 3 listed players and playersCount 5, the
        /// result would be 5.
        /// </summary>
        private static int GetRequiredPlayerCapacity()
        {
            int required = Plugin.MAX_PLAYERS;
            if (PlayerFarming.players != null)
                required = Mathf.Max(required, PlayerFarming.players.Count);
            return Mathf.Max(required, PlayerFarming.playersCount);
        }

        /// <summary>
        /// Acts only on coop podiums, read through isCoopPodium by reflection; a missing field
        /// means no action. If no active extra slots are found but _podiumExtraCount is positive,
        /// slots from 2 up are used, stopping below MAX_PLAYERS; for example, a count of 2 gives
        /// [2,3]. The flag is set before spawning, so a spawn that throws is not retried by a later
        /// call.
        /// </summary>
        public static void WeaponPodium_SetWeapon_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            FieldInfo isCoopField = typeof(Interaction_WeaponSelectionPodium).GetField("isCoopPodium",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (isCoopField == null || !(bool)isCoopField.GetValue(__instance)) return;
            if (_spawnedExtraWeaponPodiums) return;

            List<int> extraSlots = GetActiveExtraSlotsForPodiums();
            if (extraSlots.Count == 0 && _podiumExtraCount > 0)
            {
                for (int i = 2; i < 2 + _podiumExtraCount && i < Plugin.MAX_PLAYERS; i++)
                    extraSlots.Add(i);
            }

            if (extraSlots.Count == 0) return;

            _spawnedExtraWeaponPodiums = true;
            Plugin.Log.LogInfo("WeaponPodium_SetWeapon_Postfix: spawning weapon podiums for slots [" + string.Join(",", extraSlots) + "]");
            SpawnExtraPodiumsOfType(__instance, extraSlots, isCoopField, "Weapon");
        }

        /// <summary>
        /// Same flow as the weapon postfix, but with its own flag and the "Spell" type, so weapon
        /// podiums and spell podiums are spawned independently.
        /// </summary>
        public static void WeaponPodium_SetCurse_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            FieldInfo isCoopField = typeof(Interaction_WeaponSelectionPodium).GetField("isCoopPodium",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (isCoopField == null || !(bool)isCoopField.GetValue(__instance)) return;
            if (_spawnedExtraSpellPodiums) return;

            List<int> extraSlots = GetActiveExtraSlotsForPodiums();
            if (extraSlots.Count == 0 && _podiumExtraCount > 0)
            {
                for (int i = 2; i < 2 + _podiumExtraCount && i < Plugin.MAX_PLAYERS; i++)
                    extraSlots.Add(i);
            }

            if (extraSlots.Count == 0) return;

            _spawnedExtraSpellPodiums = true;
            Plugin.Log.LogInfo("WeaponPodium_SetCurse_Postfix: spawning spell podiums for slots [" + string.Join(",", extraSlots) + "]");
            SpawnExtraPodiumsOfType(__instance, extraSlots, isCoopField, "Spell");
        }
    }
}
