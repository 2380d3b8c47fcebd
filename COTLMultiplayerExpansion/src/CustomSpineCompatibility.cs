/*
 * Lets players in slots 2 and up use custom player spines from COTL_API and CustomSpineLoader,
 * which keep only two selections in static globals. Initialize reflects into those libraries and
 * installs Harmony patches. Around PlayerFarming.Start and SetSkin, a prefix writes an extra
 * player's resolved choice into the player-one global and a finalizer restores the old value, so
 * the libraries' own patches build that player's spine. Other prefix/finalizer pairs hide the
 * loader's fleece index and the GOAT/LAMB skin and bleat overrides during those calls. Choices
 * come from settings dropdowns or the API's change method and reach live players through a
 * coroutine that re-runs Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using I2.Loc;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// All state is static and shared by every patch. Arrays indexed by player slot leave indices 0
    /// and 1 unused, because every entry point rejects slots below 2.
    /// </summary>
    internal static class CustomSpineCompatibility
    {
        /// <summary>
        /// BepInEx plugin GUIDs. Both must be loaded for Initialize to do anything, and they also
        /// order this file's patches before or after those plugins' patches.
        /// </summary>
        private const string ApiGuid = "io.github.xhayper.COTL_API";
        private const string LoaderGuid = "InfernoDragon0.cotl.CustomSpineLoader";
        /// <summary>
        /// Choice strings stored in SlotChoices and shown as the first dropdown entries.
        /// ResolveSelection maps them to the player-one or player-two global, or to the
        /// Default/Goat registry key.
        /// </summary>
        private const string MatchPlayerOne = "Match Player 1";
        private const string MatchPlayerTwo = "Match Player 2";
        private const string CotlmpDefault = "COTLMP default goat";

        /// <summary>
        /// Raw per-slot choice: one of the three constants above or a registry key. Initialize sets
        /// it to Match Player 1 for even slots and Match Player 2 for odd slots, e.g. slot 4
        /// (player 5) follows player one.
        /// </summary>
        private static readonly string[] SlotChoices = new string[Plugin.MAX_PLAYERS];
        /// <summary>
        /// Registry key each slot resolves to, or empty when nothing registered fits.
        /// ResolvedAssets holds that key's registry value, and RefreshResolvedSelection rewrites
        /// both together.
        /// </summary>
        private static readonly string[] ResolvedSelections = new string[Plugin.MAX_PLAYERS];
        private static readonly object[] ResolvedAssets = new object[Plugin.MAX_PLAYERS];
        /// <summary>
        /// Dropdown objects returned by COTL_API's AddSavedDropdown, read and written only through
        /// reflected Value and Options properties; null when creation failed.
        /// </summary>
        private static readonly object[] SlotDropdowns = new object[Plugin.MAX_PLAYERS];
        /// <summary>
        /// Per-slot flag that keeps at most one ApplySelectionDelayed coroutine queued for a slot.
        /// </summary>
        private static readonly bool[] ApplyScheduled = new bool[Plugin.MAX_PLAYERS];
        /// <summary>
        /// Current option list shared by all slot dropdowns; rebuilt by RefreshDropdownOptions.
        /// </summary>
        private static string[] _dropdownOptions = Array.Empty<string>();

        private static Plugin _host;
        /// <summary>
        /// Reflected library members. Initialize gives up unless the two selection fields, the
        /// registry field and PlayerFarming.Start are found. The rest are optional, and the code
        /// that needs them checks for null.
        /// </summary>
        private static Type _skinManagerType;
        private static FieldInfo _selectedSpineField;
        private static FieldInfo _selectedSpineTwoField;
        private static IDictionary _customPlayerSpines;
        private static MethodInfo _playerStartMethod;
        private static MethodInfo _apiPlayerStartPatchMethod;
        private static MethodInfo _apiPlayerSetSkinPatchMethod;
        private static FieldInfo _startCompleteField;
        private static FieldInfo _dropdownDisplayTypeField;
        private static FieldInfo _cultTweakerFleeceIndexP1Field;
        private static MethodInfo _refreshAnimationFromStateMethod;
        private static PropertyInfo _playerBleatOverrideProperty;
        private static PropertyInfo _playerSkinOverrideProperty;
        /// <summary>
        /// Set only after the required members resolve, and cleared if patching throws. Every patch
        /// checks it first, so patches installed before a failure turn into pass-throughs.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// One-shot flags, so each kind of failure is logged only the first time it happens.
        /// </summary>
        private static bool _routeWarningLogged;
        private static bool _settingsWarningLogged;
        private static bool _onEnableWarningLogged;
        private static bool _fleeceWarningLogged;
        private static bool _animationWarningLogged;
        private static bool _bleatWarningLogged;
        private static bool _skinIdentityWarningLogged;
        private static bool _hurtSkinWarningLogged;
        /// <summary>
        /// Per-slot flag so the hurt-skin success message is logged once for each player.
        /// </summary>
        private static readonly bool[] HurtSkinGuardLogged = new bool[Plugin.MAX_PLAYERS];

        internal static void Initialize(Plugin host, Harmony harmony)
        {
            // Both plugins must be present in the chainloader. Otherwise nothing is patched and
            // _active stays false, leaving normal behaviour untouched.
            if (!Chainloader.PluginInfos.ContainsKey(ApiGuid) || !Chainloader.PluginInfos.ContainsKey(LoaderGuid))
            {
                Plugin.Log.LogInfo("[MP][CustomSpine] Optional COTL_API/CustomSpineLoader integration inactive");
                return;
            }

            _host = host;
            _skinManagerType = AccessTools.TypeByName("COTL_API.CustomSkins.CustomSkinManager");
            if (_skinManagerType == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] Installed API layout is unsupported; compatibility disabled without changing normal COTLMP behavior");
                return;
            }

            // A null result from any of these lookups is tolerated on its own; only the four
            // checked below abort the integration.
            _selectedSpineField = AccessTools.Field(_skinManagerType, "SelectedSpine");
            _selectedSpineTwoField = AccessTools.Field(_skinManagerType, "SelectedSpine2");
            var registryField = AccessTools.Field(_skinManagerType, "CustomPlayerSpines");
            _playerStartMethod = AccessTools.Method(typeof(PlayerFarming), "Start");
            _apiPlayerStartPatchMethod = AccessTools.Method(_skinManagerType, "PlayerFarming_Start");
            _apiPlayerSetSkinPatchMethod = AccessTools.Method(_skinManagerType, "PlayerFarming_SetSkin");
            _startCompleteField = AccessTools.Field(typeof(PlayerFarming), "StartComplete");
            _dropdownDisplayTypeField = AccessTools.Field(typeof(Lamb.UI.MMDropdown), "_displayType");
            Type cultTweakerType = AccessTools.TypeByName("CustomSpineLoader.SpineLoaderHelper.PlayerSpineLoader");
            _cultTweakerFleeceIndexP1Field = cultTweakerType != null ? AccessTools.Field(cultTweakerType, "currentFleeceIndexP1") : null;
            _refreshAnimationFromStateMethod = AccessTools.Method(typeof(SimpleSpineAnimator), "UpdateAnimFromState");
            _playerBleatOverrideProperty = AccessTools.Property(_skinManagerType, "PlayerBleatOverride");
            _playerSkinOverrideProperty = AccessTools.Property(_skinManagerType, "PlayerSkinOverride");
            if (_selectedSpineField == null || _selectedSpineTwoField == null || registryField == null || _playerStartMethod == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] Installed API layout is unsupported; compatibility disabled without changing normal COTLMP behavior");
                return;
            }

            // The registry value is captured once here. GetRegisteredAsset, RefreshDropdownOptions
            // and every resolution read this captured dictionary.
            _customPlayerSpines = registryField.GetValue(null) as IDictionary;
            if (_customPlayerSpines == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] COTL_API player-spine registry was unavailable; compatibility disabled");
                return;
            }

            // Default choices alternate by parity: slot 2 follows player one, slot 3 player two,
            // slot 4 player one again, and so on.
            for (int slot = 2; slot < Plugin.MAX_PLAYERS; slot++)
                SlotChoices[slot] = slot % 2 == 0 ? MatchPlayerOne : MatchPlayerTwo;
            // Set before patching so the patches are live as soon as they are installed. The catch
            // below clears it again if any step throws.
            _active = true;

            try
            {
                // Start and SetSkin(bool) both get the selection-routing prefix and finalizer.
                // SetSkin is resolved once and shared by the three helpers below, each of which
                // returns early when it is null.
                PatchPlayerLifecycle(harmony, _playerStartMethod);
                var setSkinMethod = AccessTools.Method(typeof(PlayerFarming), "SetSkin", new Type[] { typeof(bool) });
                PatchPlayerLifecycle(harmony, setSkinMethod);
                PatchCultTweakerFleeceCompatibility(harmony, setSkinMethod);
                PatchCotlApiPlayerSkinCompatibility(harmony, setSkinMethod);
                PatchCotlApiBleatCompatibility(harmony);
                // A second Start postfix, ordered last and after COTL_API, so the animation
                // refresh runs after the API's own Start patches.
                var refreshPostfix = new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(PlayerStart_RefreshCustomAnimation_Postfix)) { priority = Priority.Last, after = new[] { ApiGuid } };
                harmony.Patch(_playerStartMethod, postfix: refreshPostfix);

                // The API's change method is intercepted so that choices for slots 2 and up stay
                // in this file's state, and changes for players one and two re-apply the slots
                // that match them.
                var changeMethod = AccessTools.Method(_skinManagerType, "ChangeSelectedPlayerSpine");
                if (changeMethod != null)
                    harmony.Patch(changeMethod,
                        prefix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(ChangeSelectedPlayerSpine_Prefix)),
                        postfix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(ChangeSelectedPlayerSpine_Postfix)));

                // When a spine is registered later, the option list and the extra slots'
                // resolutions are rebuilt.
                var addSpineMethod = AccessTools.Method(_skinManagerType, "AddPlayerSpine");
                if (addSpineMethod != null)
                    harmony.Patch(addSpineMethod, postfix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(AddPlayerSpine_Postfix)));

                // Only installed when the API's Start helper was found, because the replacement
                // prefix calls that helper directly.
                var apiOnEnableMethod = AccessTools.Method(_skinManagerType, "PlayerFarming_OnEnable");
                if (apiOnEnableMethod != null && _apiPlayerStartPatchMethod != null)
                {
                    harmony.Patch(apiOnEnableMethod, prefix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(ApiPlayerOnEnable_Prefix)));
                    Plugin.Log.LogInfo("[MP][CustomSpine] Guarded COTL_API player OnEnable from premature full Start/HUD initialization");
                }

                // The open prefix needs the private _displayType field to switch the display mode.
                var dropdownOpenMethod = AccessTools.Method(typeof(Lamb.UI.MMDropdown), "Open");
                if (dropdownOpenMethod != null && _dropdownDisplayTypeField != null)
                    harmony.Patch(dropdownOpenMethod,
                        prefix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(CustomSpineDropdown_Open_Prefix)));

                CreateSettingsDropdowns();
                // Slots 2 and 3 are resolved here. Slots 4 and up are first resolved when they are
                // routed, changed or a spine is added.
                RefreshResolvedSelection(2);
                RefreshResolvedSelection(3);
                Plugin.Log.LogInfo("[MP8][CustomSpine] P3-P8 compatibility enabled (alternating P1/P2 matches by default)");
            }
            catch (Exception exception)
            {
                // Clearing _active leaves any patches already installed in place, but makes each
                // of them pass straight through.
                _active = false;
                Plugin.Log.LogWarning("[MP][CustomSpine] Compatibility initialization failed safely: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Prefix on COTL_API's PlayerFarming_OnEnable, which takes the player as its first
        /// argument and returns bool. Returning false here skips the API method, and setting
        /// __result to true makes that skipped method yield true to its caller.
        /// </summary>
        private static bool ApiPlayerOnEnable_Prefix(PlayerFarming __0, ref bool __result)
        {
            if (!_active || __0 == null)
                return true;

            __result = true;
            // Before the player's own Start has completed, the API method is skipped entirely and
            // nothing else runs.
            if (!HasCompletedStart(__0))
                return false;

            // COTL_API's OnEnable also restarts the full Start/HUD path during spawn.
            // That path owns global health/teleport state and crashes when it runs before
            // the first complete PlayerFarming initialization. Keep API's reusable skin
            // helper, but only refresh visuals after the original player Start has fully completed.
            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 0 || PlayerFarming.Instance == null)
                return false;

            // Routes this player's resolved selection into the player-one global around the API's
            // Start helper, as the Start/SetSkin patches do, and the finally block restores it
            // even if the helper throws. The route prefix exits early for slots 0 and 1, so for
            // them the helper sees the unmodified globals.
            PlayerSpineRoute_Prefix(__0, out SelectionRouteState state);
            try
            {
                // Reflection wraps a thrown exception in TargetInvocationException, which is why
                // the log uses GetBaseException.
                _apiPlayerStartPatchMethod.Invoke(null, new object[] { __0 });
                RefreshCustomSpineAnimation(__0, "OnEnable", logSuccess: true);
            }
            catch (Exception exception)
            {
                if (!_onEnableWarningLogged)
                {
                    _onEnableWarningLogged = true;
                    Plugin.Log.LogWarning("[MP][CustomSpine] Safe OnEnable spine refresh failed; the next normal player Start/SetSkin will retry: " + exception.GetBaseException().Message);
                }
            }
            finally
            {
                PlayerSpineRoute_Finalizer(null, state);
            }

            return false;
        }

        /// <summary>
        /// The prefix runs first and before COTL_API's patches, so the API reads the swapped
        /// selection. The finalizer runs last and after them, and as a finalizer it runs whether or
        /// not the call throws, so the global is put back in both cases.
        /// </summary>
        private static void PatchPlayerLifecycle(Harmony harmony, MethodInfo target)
        {
            if (target == null)
                return;
            var prefix = new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(PlayerSpineRoute_Prefix)) { priority = Priority.First, before = new[] { ApiGuid } };
            var finalizer = new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(PlayerSpineRoute_Finalizer)) { priority = Priority.Last, after = new[] { ApiGuid } };
            harmony.Patch(target, prefix: prefix, finalizer: finalizer);
        }

        /// <summary>
        /// Priority 900 and before LoaderGuid put the prefix ahead of CustomSpineLoader's SetSkin
        /// patches so they see the cleared index. The finalizer restores the index after them.
        /// </summary>
        private static void PatchCultTweakerFleeceCompatibility(Harmony harmony, MethodInfo target)
        {
            if (target == null || _cultTweakerFleeceIndexP1Field == null)
            {
                Plugin.Log.LogWarning("[MP8][CustomSpine] CultTweaker fleece compatibility unavailable; extra-player fleece isolation was not installed");
                return;
            }

            var prefix = new HarmonyMethod(typeof(CultTweakerFleecePatch), nameof(CultTweakerFleecePatch.Prefix)) { priority = 900, before = new[] { LoaderGuid } };
            var finalizer = new HarmonyMethod(typeof(CultTweakerFleecePatch), nameof(CultTweakerFleecePatch.Finalizer)) { priority = Priority.Last, after = new[] { LoaderGuid } };
            harmony.Patch(target, prefix: prefix, finalizer: finalizer);
            Plugin.Log.LogInfo("[MP8][CustomSpine] Isolated P3-P8 from CultTweaker's two-player fleece override");
        }

        /// <summary>
        /// The bleat logic lives in the BleatRoutine iterator, so the patch targets its MoveNext,
        /// found by Patches.FindNestedMoveNext. The prefix and finalizer therefore run on every
        /// resume of the routine, not once per bleat.
        /// </summary>
        private static void PatchCotlApiBleatCompatibility(Harmony harmony)
        {
            MethodInfo moveNext = Patches.FindNestedMoveNext(typeof(PlayerFarming), "BleatRoutine");
            if (moveNext == null || _playerBleatOverrideProperty == null)
            {
                Plugin.Log.LogWarning("[MP8][CustomSpine] COTL_API bleat compatibility unavailable; extra-player bleat routing was not installed");
                return;
            }

            var prefix = new HarmonyMethod(typeof(CotlApiExtraPlayerBleatPatch), nameof(CotlApiExtraPlayerBleatPatch.Prefix)) { priority = 900, before = new[] { ApiGuid } };
            var finalizer = new HarmonyMethod(typeof(CotlApiExtraPlayerBleatPatch), nameof(CotlApiExtraPlayerBleatPatch.Finalizer)) { priority = Priority.Last, after = new[] { ApiGuid } };
            harmony.Patch(moveNext, prefix: prefix, finalizer: finalizer);
            Plugin.Log.LogInfo("[MP8][CustomSpine] Routed P3-P8 bleats to their own player instances");
        }

        /// <summary>
        /// Three-part patch on SetSkin(bool). The prefix, ordered before COTL_API, hides the skin
        /// override and records IsGoat; the postfix, ordered last, rebuilds hurt visuals for custom
        /// skins; the finalizer restores both. Harmony runs postfixes before finalizers, so the
        /// override is still hidden while the postfix calls the API's SetSkin helper.
        /// </summary>
        private static void PatchCotlApiPlayerSkinCompatibility(Harmony harmony, MethodInfo target)
        {
            if (target == null || _apiPlayerSetSkinPatchMethod == null)
            {
                Plugin.Log.LogWarning("[MP8][CustomSpine] COTL_API player-skin compatibility unavailable; extra-player skin identity guards were not installed");
                return;
            }

            var prefix = new HarmonyMethod(typeof(CotlApiExtraPlayerSkinPatch), nameof(CotlApiExtraPlayerSkinPatch.Prefix)) { priority = 850, before = new[] { ApiGuid } };
            var postfix = new HarmonyMethod(typeof(CotlApiExtraPlayerSkinPatch), nameof(CotlApiExtraPlayerSkinPatch.Postfix)) { priority = Priority.Last, after = new[] { ApiGuid, LoaderGuid } };
            var finalizer = new HarmonyMethod(typeof(CotlApiExtraPlayerSkinPatch), nameof(CotlApiExtraPlayerSkinPatch.Finalizer)) { priority = Priority.Last, after = new[] { ApiGuid } };

            harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
            Plugin.Log.LogInfo("[MP8][CustomSpine] Isolated P3-P8 skin, hurt, and player-type state from COTL_API's two-player globals");
        }

        /// <summary>
        /// Runs on every PlayerFarming.Start; RefreshCustomSpineAnimation filters out the players
        /// it does not apply to.
        /// </summary>
        private static void PlayerStart_RefreshCustomAnimation_Postfix(PlayerFarming __instance)
        {
            RefreshCustomSpineAnimation(__instance, "Start");
        }

        /// <summary>
        /// Re-runs the animator's private UpdateAnimFromState so the current state's tracks are set
        /// on the rebuilt skeleton. It acts only on slots 2 and up whose spine asset is the
        /// resolved custom one, per ShouldPreserveCustomSpineColor. When the player had no animator
        /// reference, the one found among its children is cached on the player.
        /// </summary>
        private static void RefreshCustomSpineAnimation(PlayerFarming player, string source, bool logSuccess = true)
        {
            if (!_active || player == null || player.playerID < 2 || player.playerID >= Plugin.MAX_PLAYERS ||
                !ShouldPreserveCustomSpineColor(player) || _refreshAnimationFromStateMethod == null)
                return;

            try
            {
                SimpleSpineAnimator animator = player.simpleSpineAnimator;
                if (animator == null)
                    animator = player.simpleSpineAnimator = player.GetComponentInChildren<SimpleSpineAnimator>();
                if (animator == null)
                    return;

                _refreshAnimationFromStateMethod.Invoke(animator, null);

                // Apply the refreshed track list immediately when the SkeletonRenderer is
                // still in its own initialization window. This avoids waiting a frame and
                // keeps third-player idle/move/hurt/rebirth/dodge tracks aligned.
                if (player.Spine != null && player.Spine.AnimationState != null && player.Spine.skeleton != null)
                {
                    // Update is called with a zero delta, so the tracks are applied without
                    // advancing animation time.
                    player.Spine.AnimationState.Apply(player.Spine.skeleton);
                    player.Spine.Update(0f);
                }

                if (logSuccess)
                    Plugin.Log.LogInfo($"[MP][CustomSpine] Refreshed player {player.playerID + 1} animation after spine rebuild ({source})");
            }
            catch (Exception exception)
            {
                if (!_animationWarningLogged)
                {
                    _animationWarningLogged = true;
                    Plugin.Log.LogWarning("[MP][CustomSpine] Animation refresh failed safely: " + exception.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Captured by the fleece prefix. Changed is true only when the prefix overwrote the index,
        /// so the finalizer never writes a value it did not read.
        /// </summary>
        private sealed class CultTweakerFleeceState
        {
            public bool Changed;
            public int PreviousIndex;
        }

        private static class CultTweakerFleecePatch
        {
            /// <summary>
            /// For slots 2 and up, sets the loader's static player-one fleece index to -1 for the
            /// duration of SetSkin and remembers the old value. A non-int field value, or an index
            /// already at -1, leaves nothing to restore.
            /// </summary>
            public static void Prefix(PlayerFarming __instance, out CultTweakerFleeceState __state)
            {
                __state = new CultTweakerFleeceState();
                if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= Plugin.MAX_PLAYERS || _cultTweakerFleeceIndexP1Field == null)
                    return;

                try
                {
                    object value = _cultTweakerFleeceIndexP1Field.GetValue(null);
                    if (value is int previousIndex)
                    {
                        __state.PreviousIndex = previousIndex;
                        if (__state.PreviousIndex != -1)
                        {
                            _cultTweakerFleeceIndexP1Field.SetValue(null, -1);
                            __state.Changed = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogFleeceWarning(exception);
                }
            }

            /// <summary>
            /// Returns __exception unchanged so any exception from SetSkin still propagates; this
            /// method only puts the index back.
            /// </summary>
            public static Exception Finalizer(Exception __exception, CultTweakerFleeceState __state)
            {
                if (__state == null || !__state.Changed || _cultTweakerFleeceIndexP1Field == null)
                    return __exception;

                try { _cultTweakerFleeceIndexP1Field.SetValue(null, __state.PreviousIndex); }
                catch (Exception exception) { LogFleeceWarning(exception); }
                return __exception;
            }
        }

        private static void LogFleeceWarning(Exception exception)
        {
            if (_fleeceWarningLogged) return;
            _fleeceWarningLogged = true;
            Plugin.Log.LogWarning("[MP][CustomSpine] CultTweaker fleece isolation failed safely: " + exception.GetBaseException().Message);
        }

        /// <summary>
        /// Holds the bleat-override entry removed by the prefix, so the finalizer can reinsert the
        /// same key and value.
        /// </summary>
        private sealed class CotlApiBleatState
        {
            public IDictionary Overrides;
            public object Key;
            public object Value;
            public bool Removed;
        }

        private static class CotlApiExtraPlayerBleatPatch
        {
            /// <summary>
            /// __instance is normally the BleatRoutine enumerator, so the owning player is read
            /// from its &lt;&gt;4__this field when __instance is not itself a PlayerFarming. Only
            /// players in slots 2 and up are affected.
            /// </summary>
            public static void Prefix(object __instance, out CotlApiBleatState __state)
            {
                __state = new CotlApiBleatState();
                if (!_active || __instance == null || _playerBleatOverrideProperty == null)
                    return;

                try
                {
                    PlayerFarming player = __instance as PlayerFarming;
                    if (player == null)
                        player = AccessTools.Field(__instance.GetType(), "<>4__this")?.GetValue(__instance) as PlayerFarming;
                    if (player == null || player.playerID < 2 || player.playerID >= Plugin.MAX_PLAYERS)
                        return;

                    var overrides = _playerBleatOverrideProperty.GetValue(null, null) as IDictionary;
                    if (overrides == null)
                        return;

                    // Identity key is GOAT when the player is not the lamb or is flagged as goat,
                    // otherwise LAMB; e.g. isLamb true and IsGoat false gives LAMB. The matching
                    // entry is removed while this resume runs, so the API finds no override for
                    // that identity until the finalizer reinserts it.
                    string identity = !player.isLamb || player.IsGoat ? "GOAT" : "LAMB";
                    // The key is matched by name because the dictionary's key type is not known
                    // here; comparing ToString works for string or enum keys alike.
                    object key = FindDictionaryKey(overrides, identity);
                    if (key != null && overrides.Contains(key))
                    {
                        __state.Overrides = overrides;
                        __state.Key = key;
                        __state.Value = overrides[key];
                        overrides.Remove(key);
                        __state.Removed = true;
                    }
                }
                catch (Exception exception)
                {
                    LogBleatWarning(exception);
                }
            }

            /// <summary>
            /// Reinserts the removed entry under its original key object, then passes any exception
            /// through unchanged.
            /// </summary>
            public static Exception Finalizer(Exception __exception, CotlApiBleatState __state)
            {
                if (__state == null || !__state.Removed || __state.Overrides == null || __state.Key == null)
                    return __exception;

                try { __state.Overrides[__state.Key] = __state.Value; }
                catch (Exception exception) { LogBleatWarning(exception); }
                return __exception;
            }
        }

        private static void LogBleatWarning(Exception exception)
        {
            if (_bleatWarningLogged) return;
            _bleatWarningLogged = true;
            Plugin.Log.LogWarning("[MP][CustomSpine] Extra-player bleat routing failed safely: " + exception.GetBaseException().Message);
        }

        /// <summary>
        /// Per-call state shared by the SetSkin prefix, postfix and finalizer: the player's
        /// original IsGoat flag and any skin-override entry that was removed.
        /// </summary>
        private sealed class CotlApiPlayerSkinState
        {
            public PlayerFarming Player;
            public bool OriginalIsGoat;
            public bool CapturedIdentity;
            public IDictionary Overrides;
            public object Key;
            public object Value;
            public bool Removed;
        }

        private static class CotlApiExtraPlayerSkinPatch
        {
            /// <summary>
            /// IsGoat is captured for slots 2 and up before anything else, so the finalizer can
            /// restore it even when the override property is missing or reading it throws.
            /// </summary>
            public static void Prefix(PlayerFarming __instance, out CotlApiPlayerSkinState __state)
            {
                __state = new CotlApiPlayerSkinState();
                if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= Plugin.MAX_PLAYERS)
                    return;

                __state.Player = __instance;
                __state.OriginalIsGoat = __instance.IsGoat;
                __state.CapturedIdentity = true;
                if (_playerSkinOverrideProperty == null)
                    return;

                try
                {
                    var overrides = _playerSkinOverrideProperty.GetValue(null, null) as IDictionary;
                    if (overrides == null)
                        return;

                    // Same GOAT/LAMB identity rule as the bleat patch; the entry stays removed
                    // until the finalizer runs, which is after this type's postfix.
                    string identity = !__instance.isLamb || __instance.IsGoat ? "GOAT" : "LAMB";
                    object key = FindDictionaryKey(overrides, identity);
                    if (key != null && overrides.Contains(key))
                    {
                        __state.Overrides = overrides;
                        __state.Key = key;
                        __state.Value = overrides[key];
                        overrides.Remove(key);
                        __state.Removed = true;
                    }
                }
                catch (Exception exception)
                {
                    LogSkinIdentityWarning(exception);
                }
            }

            /// <summary>
            /// For an extra player that is hurt and wearing its resolved custom spine, re-runs
            /// COTL_API's SetSkin helper and adds a hurt skin named after the custom skin. Skipped
            /// when the player is not hurt, when nothing is resolved, or when the skin is the
            /// vanilla Lamb or Goat.
            /// </summary>
            public static void Postfix(PlayerFarming __instance, bool BlackAndWhite)
            {
                if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= Plugin.MAX_PLAYERS ||
                    _apiPlayerSetSkinPatchMethod == null || !ShouldPreserveCustomSpineColor(__instance))
                    return;

                int hurtLevel = GetCustomHurtLevel(__instance);
                // e.g. a resolved selection of 'Default/Goat' gives the skin name 'Goat', which
                // the check below leaves to vanilla handling.
                string skinName = GetSelectionSkinName(ResolvedSelections[__instance.playerID]);
                if (hurtLevel <= 0 || string.IsNullOrEmpty(skinName) || IsVanillaHurtCompatibleSkin(skinName))
                    return;

                HealthPlayer health = __instance.health;
                if (health == null)
                    return;

                float previousHealth = health.PLAYER_HEALTH;
                try
                {
                    // PLAYER_HEALTH is raised to at least 3 only for the helper call, e.g. 1.5
                    // becomes 3; the finally block puts 1.5 back whether or not the call throws.
                    health.PLAYER_HEALTH = Mathf.Max(previousHealth, 3f);
                    // The first argument slot receives the Skin built by the helper. A bool result
                    // of false is taken as success, and true or a non-bool result as refusal.
                    object[] arguments = { null, __instance, BlackAndWhite };
                    object result = _apiPlayerSetSkinPatchMethod.Invoke(null, arguments);
                    if (!(result is bool) || (bool)result)
                        throw new InvalidOperationException("COTL_API declined the routed custom-spine skin rebuild");

                    // After Invoke, arguments[0] holds the rebuilt Skin. The hurt variant is
                    // layered onto it, and the animation is then refreshed without logging.
                    ApplyMatchingHurtSkin(__instance, arguments[0] as Skin, skinName, hurtLevel);
                    RefreshCustomSpineAnimation(__instance, "hurt skin", logSuccess: false);
                    // The success message is logged only the first time for each player slot.
                    if (!HurtSkinGuardLogged[__instance.playerID])
                    {
                        HurtSkinGuardLogged[__instance.playerID] = true;
                        Plugin.Log.LogInfo($"[MP][CustomSpine] Player {__instance.playerID + 1} now uses only '{skinName}'-compatible hurt visuals");
                    }
                }
                catch (Exception exception)
                {
                    LogHurtSkinWarning(exception);
                }
                finally
                {
                    health.PLAYER_HEALTH = previousHealth;
                }
            }

            /// <summary>
            /// Reinserts the removed override entry and overwrites whatever the call left in IsGoat
            /// with the value captured by the prefix. The original exception is returned unchanged.
            /// </summary>
            public static Exception Finalizer(Exception __exception, CotlApiPlayerSkinState __state)
            {
                if (__state == null)
                    return __exception;

                try
                {
                    if (__state.Removed && __state.Overrides != null && __state.Key != null)
                        __state.Overrides[__state.Key] = __state.Value;
                    if (__state.CapturedIdentity && __state.Player != null)
                        __state.Player.IsGoat = __state.OriginalIsGoat;
                }
                catch (Exception exception)
                {
                    LogSkinIdentityWarning(exception);
                }
                return __exception;
            }
        }

        private static void LogSkinIdentityWarning(Exception exception)
        {
            if (_skinIdentityWarningLogged) return;
            _skinIdentityWarningLogged = true;
            Plugin.Log.LogWarning("[MP][CustomSpine] Extra-player skin identity isolation failed safely: " + exception.GetBaseException().Message);
        }

        /// <summary>
        /// Previous value of the player-one selection global; PlayerSpineRoute_Finalizer writes it
        /// back only when Changed is true.
        /// </summary>
        private sealed class SelectionRouteState
        {
            public bool Changed;
            public string PreviousSelection;
        }

        private static void LogHurtSkinWarning(Exception exception)
        {
            if (_hurtSkinWarningLogged) return;
            _hurtSkinWarningLogged = true;
            Plugin.Log.LogWarning("[MP][CustomSpine] Extra-player hurt-skin correction failed safely: " + exception.GetBaseException().Message);
        }

        /// <summary>
        /// Linear scan of all keys that returns the first one whose ToString matches name ignoring
        /// case, or null when none does.
        /// </summary>
        private static object FindDictionaryKey(IDictionary dictionary, string name)
        {
            foreach (object key in dictionary.Keys)
            {
                if (key != null && string.Equals(key.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return key;
            }
            return null;
        }

        /// <summary>
        /// Hurt tiers from total hearts (HP plus black, blue and spirit). When PLAYER_TOTAL_HEALTH
        /// is not 2: total 1 or less gives 2, up to 2 gives 1, above 2 gives 0; e.g. 1.5 gives 1.
        /// With total health exactly 2, tier 2 is never returned: total 1 or less gives 1, e.g. 0.5
        /// gives 1, and 2 gives 0.
        /// </summary>
        private static int GetCustomHurtLevel(PlayerFarming player)
        {
            if (player == null || player.health == null)
                return 0;

            float health = player.health.HP + player.health.BlackHearts + player.health.BlueHearts + player.health.SpiritHearts;
            bool oneHeart = Mathf.Approximately(player.health.PLAYER_TOTAL_HEALTH, 2f);
            if (health <= 1f && !oneHeart)
                return 2;
            if ((health <= 2f && !oneHeart) || (health <= 1f && oneHeart))
                return 1;
            return 0;
        }

        /// <summary>
        /// Drops the first path segment: 'Default/Goat' gives 'Goat', 'A/B/C' gives 'B/C', and a
        /// value without '/' is returned as is. Null or empty gives empty.
        /// </summary>
        private static string GetSelectionSkinName(string selection)
        {
            if (string.IsNullOrEmpty(selection))
                return string.Empty;
            string[] parts = selection.Split(new[] { '/' }, 2);
            return parts.Length == 2 ? parts[1] : selection;
        }

        private static bool IsVanillaHurtCompatibleSkin(string skinName)
        {
            // Leave vanilla goat/lamb fleeces to vanilla and replace only custom visual identities.
            return string.Equals(skinName, "Lamb", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(skinName, "Goat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up a hurt skin in the player's skeleton data under three naming forms, taking the
        /// first that exists; e.g. skin 'Fox' at level 2 tries 'Fox_Hurt2', 'FoxHurt2', then
        /// 'Fox/Hurt2'. A found skin is merged into the rebuilt skin, which is set on the skeleton
        /// and reset to setup pose. When none exists, the skeleton is left unchanged.
        /// </summary>
        private static void ApplyMatchingHurtSkin(PlayerFarming player, Skin playerSkin, string skinName, int hurtLevel)
        {
            if (player.Spine == null || player.Spine.skeleton == null || playerSkin == null)
                return;

            var skeleton = player.Spine.skeleton;
            var data = skeleton.Data;
            if (data == null)
                return;

            string[] candidates =
            {
                skinName + "_Hurt" + hurtLevel,
                skinName + "Hurt" + hurtLevel,
                skinName + "/Hurt" + hurtLevel
            };

            Skin hurtSkin = null;
            for (int i = 0; i < candidates.Length; i++)
            {
                hurtSkin = data.FindSkin(candidates[i]);
                if (hurtSkin != null)
                    break;
            }

            if (hurtSkin != null)
            {
                playerSkin.AddSkin(hurtSkin);
                skeleton.SetSkin(playerSkin);
                skeleton.SetToSetupPose();
            }
        }

        /// <summary>
        /// Resolves this slot's selection fresh, so it follows the current player-one and
        /// player-two globals. When the result differs from the player-one global, it is written
        /// there for the duration of the patched call. An empty or null resolution also overwrites
        /// the global (as empty), so the API then sees no custom selection for this player.
        /// </summary>
        private static void PlayerSpineRoute_Prefix(PlayerFarming __instance, out SelectionRouteState __state)
        {
            __state = new SelectionRouteState();
            if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= Plugin.MAX_PLAYERS)
                return;

            try
            {
                string selection = RefreshResolvedSelection(__instance.playerID);
                string current = _selectedSpineField.GetValue(null) as string;
                if (current != selection)
                {
                    __state.PreviousSelection = current;
                    _selectedSpineField.SetValue(null, selection ?? string.Empty);
                    __state.Changed = true;
                }
            }
            catch (Exception exception)
            {
                LogRouteWarning(exception);
            }
        }

        /// <summary>
        /// Writes the remembered value back, storing null as empty, and passes the original
        /// exception through unchanged.
        /// </summary>
        private static Exception PlayerSpineRoute_Finalizer(Exception __exception, SelectionRouteState __state)
        {
            if (__state == null || !__state.Changed)
                return __exception;

            try { _selectedSpineField.SetValue(null, __state.PreviousSelection ?? string.Empty); }
            catch (Exception exception) { LogRouteWarning(exception); }
            return __exception;
        }

        /// <summary>
        /// __0 is the selection key and __1 the player index. Slots 2 and up are fully handled
        /// here, and the original never runs for them: a registered key becomes that slot's choice
        /// and updates its dropdown, while an unknown key is only logged.
        /// </summary>
        public static bool ChangeSelectedPlayerSpine_Prefix(string __0, int __1)
        {
            if (!_active || __1 < 2 || __1 >= Plugin.MAX_PLAYERS)
                return true;

            if (IsRegisteredSelection(__0))
            {
                SetSlotChoice(__1, __0, updateDropdown: true);
            }
            else
            {
                Plugin.Log.LogWarning($"[MP][CustomSpine] Ignored unavailable spine '{__0}' for player {__1 + 1}");
            }
            return false;
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original. Only changes to player
        /// one or two act here, re-applying every extra slot set to match that player.
        /// </summary>
        public static void ChangeSelectedPlayerSpine_Postfix(int __1)
        {
            if (!_active)
                return;
            if (__1 == 0)
                ScheduleMatchingPlayers(MatchPlayerOne);
            else if (__1 == 1)
                ScheduleMatchingPlayers(MatchPlayerTwo);
        }

        /// <summary>
        /// Rebuilds the option list and every extra slot's resolution after COTL_API registers a
        /// new spine.
        /// </summary>
        public static void AddPlayerSpine_Postfix()
        {
            if (!_active)
                return;
            RefreshDropdownOptions();
            for (int slot = 2; slot < Plugin.MAX_PLAYERS; slot++)
                RefreshResolvedSelection(slot);
        }

        /// <summary>
        /// Walks from the dropdown up through its parents and switches it to Box display when any
        /// ancestor is named like 'Player N custom spine', the pattern of the labels created in
        /// CreateSettingsDropdowns. Other dropdowns are untouched.
        /// </summary>
        private static void CustomSpineDropdown_Open_Prefix(Lamb.UI.MMDropdown __instance)
        {
            if (!_active || __instance == null || _dropdownDisplayTypeField == null)
                return;

            Transform current = __instance.transform;
            while (current != null)
            {
                string name = current.gameObject.name;
                if (name.StartsWith("Player ", StringComparison.Ordinal) && name.EndsWith(" custom spine", StringComparison.Ordinal))
                {
                    _dropdownDisplayTypeField.SetValue(__instance, Lamb.UI.MMDropdown.Display.Box);
                    return;
                }
                current = current.parent;
            }
        }

        /// <summary>
        /// True only for a player in slot 2 or higher that is not set to the COTLMP default choice,
        /// and whose current skeletonDataAsset is the very same object as the slot's resolved
        /// registry asset. Inside this file it gates the animation refresh and the hurt-skin
        /// postfix. The default choice returns false even when it resolved to Default/Goat.
        /// </summary>
        internal static bool ShouldPreserveCustomSpineColor(PlayerFarming player)
        {
            if (!_active || player == null || player.playerID < 2 || player.playerID >= Plugin.MAX_PLAYERS ||
                SlotChoices[player.playerID] == CotlmpDefault || player.Spine == null)
                return false;

            object expectedAsset = ResolvedAssets[player.playerID];
            if (expectedAsset == null || string.IsNullOrEmpty(ResolvedSelections[player.playerID]))
                return false;

            return ReferenceEquals(player.Spine.skeletonDataAsset, expectedAsset);
        }

        /// <summary>
        /// Builds the option list first, because every dropdown is created with it, then makes one
        /// saved dropdown per extra slot through COTL_API's settings manager. Without that API, the
        /// slots keep their Initialize defaults.
        /// </summary>
        private static void CreateSettingsDropdowns()
        {
            RefreshDropdownOptions();
            var managerType = AccessTools.TypeByName("COTL_API.CustomSettings.CustomSettingsManager");
            var addSavedDropdown = managerType == null ? null : AccessTools.Method(managerType, "AddSavedDropdown");
            if (addSavedDropdown == null)
            {
                LogSettingsWarning("COTL_API settings API was not found; using automatic extra-player matching");
                return;
            }

            for (int slot = 2; slot < Plugin.MAX_PLAYERS; slot++)
            {
                string defaultValue = slot % 2 == 0 ? MatchPlayerOne : MatchPlayerTwo;
                SlotDropdowns[slot] = CreateDropdown(addSavedDropdown, slot, $"Player {slot + 1} custom spine", defaultValue);
                LoadSavedDropdownChoice(slot, defaultValue);
            }
        }

        /// <summary>
        /// Arguments are passed to AddSavedDropdown by position: category, id, label, default
        /// value, options and a change callback. The lambda captures slot, so each dropdown reports
        /// to its own slot. A failure returns null, which later code treats as no dropdown.
        /// </summary>
        private static object CreateDropdown(MethodInfo addSavedDropdown, int slot, string label, string defaultValue)
        {
            try
            {
                Action<int> onChanged = (index) => OnDropdownChanged(slot, index);
                return addSavedDropdown.Invoke(null, new object[]
                {
                    "COTL Multiplayer",
                    "com.cotlmp.multiplayerexpansion",
                    label,
                    defaultValue,
                    _dropdownOptions,
                    onChanged
                });
            }
            catch (Exception exception)
            {
                LogSettingsWarning("Could not create extra-player spine settings: " + exception.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Copies the dropdown's saved value into SlotChoices. A saved choice that is no longer
        /// available, e.g. a spine that is no longer registered, is replaced by the fallback both
        /// here and in the dropdown.
        /// </summary>
        private static void LoadSavedDropdownChoice(int slot, string fallback)
        {
            object dropdown = SlotDropdowns[slot];
            if (dropdown == null)
            {
                SlotChoices[slot] = fallback;
                return;
            }

            PropertyInfo valueProperty = AccessTools.Property(dropdown.GetType(), "Value");
            string value = valueProperty?.GetValue(dropdown, null) as string;
            if (!IsChoiceAvailable(value))
            {
                value = fallback;
                valueProperty?.SetValue(dropdown, value, null);
            }
            SlotChoices[slot] = value;
        }

        private static void OnDropdownChanged(int slot, int index)
        {
            // The index refers to the options the dropdown itself shows.
            string[] options = GetDropdownOptions(SlotDropdowns[slot]) ?? _dropdownOptions;
            // Out-of-range indices are ignored and leave the slot's choice unchanged.
            if (index >= 0 && index < options.Length)
                SetSlotChoice(slot, options[index], updateDropdown: false);
        }

        /// <summary>
        /// Central setter for a slot's choice. Unavailable choices and slots outside 2 to
        /// MAX_PLAYERS - 1 are ignored. Otherwise the resolution is refreshed, the dropdown is
        /// mirrored only when asked (not when the change came from the dropdown itself), and a live
        /// re-apply is queued.
        /// </summary>
        private static void SetSlotChoice(int slot, string choice, bool updateDropdown)
        {
            if (slot < 2 || slot >= Plugin.MAX_PLAYERS || !IsChoiceAvailable(choice))
                return;

            SlotChoices[slot] = choice;
            RefreshResolvedSelection(slot);
            if (updateDropdown)
                SetDropdownValue(SlotDropdowns[slot], choice);
            ScheduleApply(slot);
            Plugin.Log.LogInfo($"[MP][CustomSpine] Player {slot + 1} selection set to '{choice}'");
        }

        /// <summary>
        /// Re-resolves and re-applies only slots whose raw choice is exactly the given match
        /// constant; slots with explicit spines or the default choice are unaffected.
        /// </summary>
        private static void ScheduleMatchingPlayers(string matchChoice)
        {
            for (int slot = 2; slot < Plugin.MAX_PLAYERS; slot++)
            {
                if (SlotChoices[slot] != matchChoice)
                    continue;
                RefreshResolvedSelection(slot);
                ScheduleApply(slot);
            }
        }

        /// <summary>
        /// Needs the plugin host to run coroutines. The per-slot flag merges repeated requests into
        /// one pending apply.
        /// </summary>
        private static void ScheduleApply(int slot)
        {
            if (_host == null || ApplyScheduled[slot])
                return;
            ApplyScheduled[slot] = true;
            _host.StartCoroutine(ApplySelectionDelayed(slot));
        }

        /// <summary>
        /// Waits one frame, then up to 30 more while the player exists but has not finished Start.
        /// The flag is cleared before applying, so a later change can queue again. Applying calls
        /// PlayerFarming.Start again through reflection, which passes through this file's Start
        /// patches and so rebuilds the spine with the routed selection. A missing player just ends
        /// the routine.
        /// </summary>
        private static IEnumerator ApplySelectionDelayed(int slot)
        {
            yield return null;
            PlayerFarming player = FindPlayer(slot);
            for (int attempt = 0; attempt < 30 && player != null && !HasCompletedStart(player); attempt++)
            {
                yield return null;
                player = FindPlayer(slot);
            }

            ApplyScheduled[slot] = false;
            if (player == null || !HasCompletedStart(player))
                yield break;

            try
            {
                _playerStartMethod.Invoke(player, null);
                Plugin.Log.LogInfo($"[MP][CustomSpine] Applied full spine selection to player {slot + 1}");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"[MP][CustomSpine] Live player {slot + 1} spine refresh deferred until its next spawn/enable: {exception.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Returns the first entry in PlayerFarming.players with this playerID, or null.
        /// </summary>
        private static PlayerFarming FindPlayer(int slot)
        {
            if (PlayerFarming.players == null)
                return null;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player != null && player.playerID == slot)
                    return player;
            }
            return null;
        }

        /// <summary>
        /// If StartComplete could not be found, every player is treated as started; a non-bool
        /// value counts as not started.
        /// </summary>
        private static bool HasCompletedStart(PlayerFarming player)
        {
            if (_startCompleteField == null)
                return true;
            object value = _startCompleteField.GetValue(player);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Recomputes and stores both the key and its registry asset for a slot, and returns the
        /// key, which is empty when nothing resolves.
        /// </summary>
        private static string RefreshResolvedSelection(int slot)
        {
            string selection = ResolveSelection(slot);
            ResolvedSelections[slot] = selection;
            ResolvedAssets[slot] = GetRegisteredAsset(selection);
            return selection;
        }

        /// <summary>
        /// Match choices follow the matching global only if it names a registered spine; e.g. Match
        /// Player 2 while the player-two global holds an unregistered key yields empty. An explicit
        /// choice that is no longer registered falls back by slot parity: even slots to player one,
        /// odd slots to player two.
        /// </summary>
        private static string ResolveSelection(int slot)
        {
            string choice = SlotChoices[slot];
            switch (choice)
            {
                case MatchPlayerOne:
                    return ResolveInheritedSelection(_selectedSpineField);
                case MatchPlayerTwo:
                    return ResolveInheritedSelection(_selectedSpineTwoField);
                case CotlmpDefault:
                    return ResolveDefaultGoat();
                default:
                    if (IsRegisteredSelection(choice))
                        return choice;
                    return ResolveInheritedSelection(slot % 2 == 0 ? _selectedSpineField : _selectedSpineTwoField);
            }
        }

        private static string ResolveInheritedSelection(FieldInfo field)
        {
            string selection = field?.GetValue(null) as string;
            return IsRegisteredSelection(selection) ? selection : string.Empty;
        }

        private static string ResolveDefaultGoat()
        {
            // Resolves to the registry key 'Default/Goat' when that key is registered, otherwise
            // empty.
            const string goat = "Default/Goat";
            return IsRegisteredSelection(goat) ? goat : string.Empty;
        }

        /// <summary>
        /// A choice is available if it is one of the three fixed choices or a registered key with a
        /// non-null asset.
        /// </summary>
        private static bool IsChoiceAvailable(string choice)
        {
            return choice == MatchPlayerOne || choice == MatchPlayerTwo || choice == CotlmpDefault || IsRegisteredSelection(choice);
        }

        private static bool IsRegisteredSelection(string selection)
        {
            return !string.IsNullOrEmpty(selection) && GetRegisteredAsset(selection) != null;
        }

        /// <summary>
        /// Returns null when the registry is missing, the key is null or empty, or the key is
        /// absent. A present key with a null value also yields null, so IsRegisteredSelection
        /// rejects it.
        /// </summary>
        private static object GetRegisteredAsset(string selection)
        {
            if (_customPlayerSpines == null || string.IsNullOrEmpty(selection) || !_customPlayerSpines.Contains(selection))
                return null;
            return _customPlayerSpines[selection];
        }

        /// <summary>
        /// Options are the three fixed choices followed by registered keys. Non-string or empty
        /// keys, null assets and keys starting with 'Placeholder/' are skipped, and the rest are
        /// de-duplicated and sorted case-insensitively; e.g. keys 'b/X' and 'A/Y' give Match Player
        /// 1, Match Player 2, COTLMP default goat, A/Y, b/X. The new array is then pushed to every
        /// existing dropdown.
        /// </summary>
        private static void RefreshDropdownOptions()
        {
            var choices = new List<string>();
            choices.Add(MatchPlayerOne);
            choices.Add(MatchPlayerTwo);
            choices.Add(CotlmpDefault);

            if (_customPlayerSpines != null)
            {
                var selections = new List<string>();
                foreach (DictionaryEntry entry in _customPlayerSpines)
                {
                    string selection = entry.Key as string;
                    if (!string.IsNullOrEmpty(selection) && entry.Value != null && !selection.StartsWith("Placeholder/", StringComparison.Ordinal))
                        selections.Add(selection);
                }
                choices.AddRange(selections.Distinct().OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            }

            _dropdownOptions = choices.ToArray();
            for (int slot = 2; slot < Plugin.MAX_PLAYERS; slot++)
                SetDropdownOptions(SlotDropdowns[slot], _dropdownOptions);
        }

        /// <summary>
        /// Reads the dropdown's Options by reflection. Returns null when there is no dropdown, no
        /// such property, or the value is not a string array.
        /// </summary>
        private static string[] GetDropdownOptions(object dropdown)
        {
            if (dropdown == null)
                return null;
            var property = AccessTools.Property(dropdown.GetType(), "Options");
            return property?.GetValue(dropdown, null) as string[];
        }

        private static void SetDropdownOptions(object dropdown, string[] options)
        {
            if (dropdown == null)
                return;
            var property = AccessTools.Property(dropdown.GetType(), "Options");
            property?.SetValue(dropdown, options, null);
        }

        /// <summary>
        /// Mirrors a choice into the dropdown's Value property; does nothing without a dropdown or
        /// when the property is missing.
        /// </summary>
        private static void SetDropdownValue(object dropdown, string value)
        {
            if (dropdown == null)
                return;
            var property = AccessTools.Property(dropdown.GetType(), "Value");
            property?.SetValue(dropdown, value, null);
        }

        /// <summary>
        /// Logs only the first routing failure; later failures are silent and the affected call
        /// proceeds with the globals as they stood.
        /// </summary>
        private static void LogRouteWarning(Exception exception)
        {
            if (_routeWarningLogged)
                return;
            _routeWarningLogged = true;
            Plugin.Log.LogWarning("[MP][CustomSpine] Selection routing failed safely; current player will use its normal appearance: " + exception.GetBaseException().Message);
        }

        private static void LogSettingsWarning(string message)
        {
            if (_settingsWarningLogged)
                return;
            _settingsWarningLogged = true;
            Plugin.Log.LogWarning("[MP][CustomSpine] " + message);
        }
    }
}
