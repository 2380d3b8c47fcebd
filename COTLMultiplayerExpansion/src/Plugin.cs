/*
 * Registers the mod's Harmony hooks on game methods when the plugin wakes. It also holds the
 * player limit, the per-slot colour tables and the shared logger that the patch code in Patches
 * reads. Awake stores the logger, creates one Harmony instance and attaches prefixes, postfixes,
 * finalizers and transpilers to co-op joining and removal, HUD hearts and ammo, work and fishing
 * interactions, room transitions, ranch animals, menus, conversations and the camera. Each Patch
 * call takes effect at once, so the order of calls is the order in which hooks go live; the
 * Rewired player expansion goes first and the custom spine compatibility step last. Targets that
 * may be absent are looked up first and patched only when found, often with an info or warning
 * line, while the rest are passed straight to Patch.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// The GUID string here is reused as the Harmony id in Awake. The two soft dependencies make
    /// BepInEx load this plugin after those plugins when they are installed, while still loading it
    /// when they are absent.
    /// </summary>
    [BepInPlugin("com.cotlmp.multiplayerexpansion", "COTL Multiplayer Expansion 8P", "2.33.8")]
    [BepInDependency("io.github.xhayper.COTL_API", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("InfernoDragon0.cotl.CustomSpineLoader", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake before any patch is registered, so patch code that logs can rely on it
        /// being non-null once patches are live.
        /// </summary>
        public static ManualLogSource Log;

        // Eight is the maximum number of local players supported by this mod:
        // 1 host + up to 7 co-op players.
        public const int MAX_PLAYERS = 8;

        /// <summary>
        /// Indexed by player slot, so it needs exactly MAX_PLAYERS entries; slots 0 and 1 stay
        /// white so the first two players keep their normal look.
        /// </summary>
        public static readonly Color[] GoatColors = new Color[]
        {
            Color.white,                                  // 1P - vanilla
            Color.white,                                  // 2P - vanilla
            new Color(0.4f, 0.7f, 1f, 1f),               // 3P - blue (matches joker)
            new Color(1f, 0.4f, 0.4f, 1f),               // 4P - red (matches joker)
            new Color(0.35f, 1f, 0.45f, 1f),             // 5P - green
            new Color(1f, 0.85f, 0.25f, 1f),             // 6P - yellow/gold
            new Color(0.75f, 0.45f, 1f, 1f),             // 7P - purple
            new Color(0.25f, 1f, 1f, 1f),                // 8P - cyan
        };
        /// <summary>
        /// Also sized for MAX_PLAYERS; callers index it by player slot, so removing an entry would
        /// put the last slot out of range.
        /// </summary>
        public static readonly Color[] IndicatorColors = new Color[]
        {
            new Color(0.9f, 0.2f, 0.2f, 1f),             // Crimson
            new Color(0.6f, 0.3f, 0.9f, 1f),             // Purple
            new Color(1f, 0.6f, 0.1f, 1f),               // Orange
            new Color(0.4f, 0.7f, 1f, 1f),               // Blue

            new Color(0.2f, 0.9f, 0.3f, 1f),             // Green
            new Color(1f, 0.85f, 0.15f, 1f),             // Gold
            new Color(0.15f, 0.9f, 1f, 1f),              // Cyan
            new Color(1f, 0.35f, 0.75f, 1f),             // Magenta
        };

        /// <summary>
        /// Runs once when BepInEx creates the plugin component. Every registration happens inside
        /// this one method, and nothing here removes a patch, so all hooks stay attached after it
        /// returns. There is no try/catch around the calls, so if an unguarded Patch call throws,
        /// none of the registrations after it are made.
        /// </summary>
        private void Awake()
        {
            // Assigned before anything else because every log call in this method goes through
            // this field. Patch code can also fire as soon as its own Patch call returns, which is
            // before Awake finishes.
            Log = Logger;
            // Written before any patch, so a log that shows this line but not the closing line at
            // the end of Awake points to a registration step that threw.
            Log.LogInfo("COTL Multiplayer Expansion 8P TEST8.39 Recovery and Interaction Stability loading...");

            // Uses the same id string as the BepInPlugin GUID, so every patch made through this
            // instance is recorded under that one owner id.
            var harmony = new Harmony("com.cotlmp.multiplayerexpansion");

            // Registered first, before any CoopManager patch, so the added Rewired players exist
            // before patched methods that use them run.
            Patches.RegisterRewiredPlayerExpansionPatch(harmony);

            // CoopManager
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "Awake"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopManager_Awake)));

            // Postfix, so it runs after the game has handled a newly connected controller and sees
            // whatever state that handling left behind.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "OnControllerConnected"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.OnControllerConnected)));

            // Adding from the menu, confirming a spawn on the assign screen and removing from the
            // menu are all hooked with prefixes, so the patch code sees each request before the
            // game's own method body acts on it.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "AddPlayerFromMenu"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.AddPlayerFromMenu)));

            harmony.Patch(
                original: AccessTools.Method(typeof(Lamb.UI.UICoopAssignController), "ConfirmSpawnButtonPress"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.ConfirmSpawnButtonPress)));

            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "RemovePlayerFromMenu"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.RemovePlayerFromMenu)));

            // The finalizer is shared by every temple-altar patch; it runs even when the original
            // or postfix throws, which is why each altar target gets it.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_TempleAltar), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_OnInteract_Postfix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_Finalizer)));

            // DoCancel is looked up without a type list, unlike OnInteract above, which is pinned
            // to its StateMachine overload.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_TempleAltar), "DoCancel"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_DoCancel_Postfix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_Finalizer)));

            // Plain reflection with Instance|NonPublic finds only a non-public instance method; a
            // public or static TryOnboardSin would not match and the patch would be skipped.
            var templeTryOnboardSin = typeof(Interaction_TempleAltar).GetMethod(
                "TryOnboardSin",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            // A null result means the method is absent or is no longer a non-public instance
            // method; the prefix and finalizer are then both skipped and only the warning records
            // it.
            if (templeTryOnboardSin != null)
            {
                harmony.Patch(
                    original: templeTryOnboardSin,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_TryOnboardSin_Prefix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_TempleAltar.TryOnboardSin coop-safe guard");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_TempleAltar.TryOnboardSin not found");
            }

            // The name is matched exactly; if the game changes it, AccessTools returns null and
            // this cleanup patch is skipped with only a warning.
            var templeCancelCleanup = AccessTools.Method(typeof(Interaction_TempleAltar), "<DoCancel>b__68_1");
            if (templeCancelCleanup != null)
            {
                harmony.Patch(
                    original: templeCancelCleanup,
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_CancelCleanup_Postfix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_TempleAltar.DoCancel cleanup callback finalizer");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_TempleAltar.DoCancel cleanup callback not found");
            }

            // Reuses the same postfix and finalizer as the other cleanup callback; unlike the
            // others this lookup logs nothing when the method is missing.
            var templeCancelRecovery = AccessTools.Method(typeof(Interaction_TempleAltar), "<DoCancel>b__68_0");
            if (templeCancelRecovery != null)
            {
                harmony.Patch(
                    original: templeCancelRecovery,
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_CancelCleanup_Postfix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltar_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_TempleAltar.DoCancel main cleanup recovery");
            }

            // FindNestedMoveNext patches the MoveNext of the nested iterator for DelayMenu, so the
            // prefix and finalizer run on every resume of the coroutine, not once per call.
            var templeAltarDelayMenu = Patches.FindNestedMoveNext(
                typeof(Interaction_TempleAltar), "DelayMenu");
            // Both hooks attach to the same MoveNext, so for each resume Harmony runs the prefix
            // before the step and the finalizer after it, whether the step returns normally or
            // throws.
            if (templeAltarDelayMenu != null)
            {
                harmony.Patch(
                    original: templeAltarDelayMenu,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltarTwoPlayerScope_Prefix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.TempleAltarTwoPlayerScope_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_TempleAltar.DelayMenu player presentation scope");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_TempleAltar.DelayMenu MoveNext not found");
            }

            // Prefix rather than postfix, so the change takes effect before the game's own enable
            // logic for the player runs.
            harmony.Patch(
                original: AccessTools.Method(typeof(PlayerFarming), "OnEnable"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerFarming_OnEnable_Prefix)));

            // Postfix on the spawn itself, so the new player object already exists by the time the
            // patch code runs.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "SpawnCoopPlayer"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.SpawnCoopPlayer_Postfix)));

            // Pinned to the SetSkin(bool) overload. As a postfix, any colour change it makes is
            // applied after the original has set the skin, so that same call cannot overwrite it.
            harmony.Patch(
                original: AccessTools.Method(typeof(PlayerFarming), "SetSkin", new System.Type[] { typeof(bool) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.SetSkin_Recolor)));

            // Pause menu
            harmony.Patch(
                original: AccessTools.Method(typeof(Lamb.UI.PauseMenu.UIPauseMenuController), "OnCoopButtonPressed"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.OnCoopButtonPressed)));

            // Prefix on the button press but postfix on the text refresh: the press is seen before
            // the game reacts to it, while the text hook runs after the game has written its own
            // text.
            harmony.Patch(
                original: AccessTools.Method(typeof(Lamb.UI.PauseMenu.UIPauseMenuController), "RefreshCoopText"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RefreshCoopText)));

            // Looked up separately and patched only when found; with no else branch, an absent
            // Start leaves the difficulty postfix unattached and nothing is logged.
            var pauseStart = AccessTools.Method(typeof(Lamb.UI.PauseMenu.UIPauseMenuController), "Start");
            if (pauseStart != null)
            {
                harmony.Patch(
                    original: pauseStart,
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.PauseMenu_Start_Difficulty_Postfix)));
            }

            // HUD_Manager.Update runs every frame, so this postfix does too, and any work inside
            // it is paid on every frame.
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Manager), "Update"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUD_Update)));

            // Postfix, so it runs after the game has refreshed the co-op Rewired player
            // assignments.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "RefreshCoopPlayerRewired"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RefreshCoopPlayerRewired)));

            // Post-enable repositioning — important for late joins
            harmony.Patch(
                original: AccessTools.Method(typeof(PlayerFarming), "RefreshPlayersCount"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RefreshPlayersCount_Postfix)));

            // The overload is pinned to (Vector3, bool); without the type list AccessTools could
            // resolve to a different PositionAllPlayers overload.
            harmony.Patch(
                original: AccessTools.Method(typeof(PlayerFarming), nameof(PlayerFarming.PositionAllPlayers),
                    new System.Type[] { typeof(Vector3), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PositionAllPlayers_Prefix)),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.PositionAllPlayers_Postfix)));

            // Username label for extra-player indicators
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopIndicatorIcon), nameof(CoopIndicatorIcon.SetUsername)),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.SetUsername_Prefix)),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.SetUsername_Postfix)));

            // Pinned to the AnimateDamageOnIcons(PlayerFarming) overload; the prefix runs before
            // the damage animation for the player passed in.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(CoopIndicatorIcon),
                    nameof(CoopIndicatorIcon.AnimateDamageOnIcons),
                    new System.Type[] { typeof(PlayerFarming) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopIndicatorIcon_AnimateDamageOnIcons_Prefix)));

            // Postfix on PlayerFarming.Update runs once per frame for each active player object,
            // so its cost grows with the number of players in the session.
            harmony.Patch(
                original: AccessTools.Method(typeof(PlayerFarming), "Update"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerFarming_Update_Camera)));

            // The parameter is a Vector3 passed by reference, so MakeByRefType is required; plain
            // typeof(Vector3) would not match and the patch would be silently skipped.
            var isPlayerWithinScreenView = AccessTools.Method(
                typeof(PlayerFarming),
                "IsPlayerWithinScreenView",
                new System.Type[] { typeof(Vector3).MakeByRefType() });
            // Patched only when the by-reference overload resolves; nothing is logged either way.
            if (isPlayerWithinScreenView != null)
            {
                harmony.Patch(
                    original: isPlayerWithinScreenView,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerFarming_IsPlayerWithinScreenView_Prefix)));
            }
            // Pinned to GetBlackSoul(int, bool, bool). The prefix and postfix bracket the same
            // call, but there is no finalizer, and Harmony runs postfixes only on normal return,
            // so a throw in the original skips the postfix.
            var playerFarmingGetBlackSoul = AccessTools.Method(
                typeof(PlayerFarming),
                "GetBlackSoul",
                new System.Type[] { typeof(int), typeof(bool), typeof(bool) });
            if (playerFarmingGetBlackSoul != null)
            {
                harmony.Patch(
                    original: playerFarmingGetBlackSoul,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerFarming_GetBlackSoul_Prefix)),
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerFarming_GetBlackSoul_Postfix)));
            }
            // PropertyGetter targets the get accessor, so the postfix can rewrite the value every
            // read returns.
            var slowMotionSpeed = AccessTools.PropertyGetter(typeof(PlayerSpells), "SlowMotionSpeed");
            if (slowMotionSpeed != null)
            {
                harmony.Patch(
                    original: slowMotionSpeed,
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerSpells_SlowMotionSpeed_Postfix)));
            }

            // Unlike the Cleanup finalizer below, this is a prefix, so it runs before the
            // animation changes are undone; its info line is written only when the lookup
            // succeeds.
            var followerAttentionCleanup = AccessTools.Method(
                typeof(FollowerTask_GetAttention), "UndoStateAnimationChanges");
            if (followerAttentionCleanup != null)
            {
                harmony.Patch(
                    original: followerAttentionCleanup,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FollowerAttention_UndoAnimations_Prefix)));
                Log.LogInfo("[Stability] Protected follower-attention cleanup during scene unload");
            }
            // Pinned to Cleanup(Follower) and given only a finalizer, so the original runs
            // unchanged and the patch sees only its exit, normal or thrown. A failed lookup is not
            // logged.
            var followerAttentionTaskCleanup = AccessTools.Method(
                typeof(FollowerTask_GetAttention), nameof(FollowerTask_GetAttention.Cleanup),
                new System.Type[] { typeof(Follower) });
            if (followerAttentionTaskCleanup != null)
            {
                harmony.Patch(
                    original: followerAttentionTaskCleanup,
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FollowerAttention_Cleanup_Finalizer)));
            }

            // The postfix is attached only when OnShowCompleted resolves, and no log line records
            // either outcome.
            var cultNameMenuReady = AccessTools.Method(typeof(Lamb.UI.UICultNameMenuController), "OnShowCompleted");
            if (cultNameMenuReady != null)
            {
                harmony.Patch(
                    original: cultNameMenuReady,
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CultNameMenu_ShowCompleted_Postfix)));
            }

            // The same capacity prefix guards both Update and OnDisable; SilentFinalizer on both
            // keeps an exception in either from propagating.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_DLCShrine), "Update"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.DLCShrine_PlayerCapacity_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.SilentFinalizer)));
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_DLCShrine), "OnDisable"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.DLCShrine_PlayerCapacity_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.SilentFinalizer)));

            // Update gets a water-specific finalizer here, not the shared SilentFinalizer used on
            // the DLC shrine above.
            harmony.Patch(
                original: AccessTools.Method(typeof(WaterInteraction), "Update"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.WaterInteraction_Update_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.WaterInteraction_Finalizer)));
            // Pinned to OnTriggerExit2D(Collider2D). This postfix has no finalizer, so a throw in
            // the original skips it.
            harmony.Patch(
                original: AccessTools.Method(typeof(WaterInteraction), "OnTriggerExit2D",
                    new System.Type[] { typeof(Collider2D) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.WaterInteraction_OnTriggerExit2D_Postfix)));

            // Only a finalizer is attached here, so CoopManager.Update keeps its behaviour and
            // only its exceptions are handled.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "Update"),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.SilentFinalizer)));
            // Looked up by name instead of typeof, so the plugin still loads when that type is
            // absent; both the type and its Update must resolve.
            var spineLodManagerType = AccessTools.TypeByName("SkeletonAnimationLODGlobalManager");
            // No line is logged when the type or its Update cannot be found; the info line below
            // appears only when both resolve and the patch is made.
            if (spineLodManagerType != null)
            {
                var spineLodUpdate = AccessTools.Method(spineLodManagerType, "Update");
                if (spineLodUpdate != null)
                {
                    harmony.Patch(
                        original: spineLodUpdate,
                        finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.SilentFinalizer)));
                    Log.LogInfo("[MP] Patched SkeletonAnimationLODGlobalManager.Update finalizer");
                }
            }
            // The same count transpiler is applied to Update, UpdatePlayer, CastLineIE and both
            // Fishable methods, so all fishing code sees a consistent player count.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Fishing), "Update"),
                transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerCount_Transpiler)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingBounds_Finalizer)));
            // UpdatePlayer gets a prefix/finalizer pair around the transpiler; the finalizer must
            // close whatever scope the prefix opens, even on exceptions.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Fishing), "UpdatePlayer", new System.Type[] { typeof(int) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Prefix)),
                transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerCount_Transpiler)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Finalizer)));
            // Extra players are filtered in the prefix before OnInteract runs;
            // FishingBounds_Finalizer covers exceptions from the original.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Fishing), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.InteractionFishing_BlockExtraPlayers_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingBounds_Finalizer)));

            // Each fishing coroutine gets the same scope prefix/finalizer pair; any one missing is
            // skipped with a warning rather than stopping plugin load.
            var fishingWait = Patches.FindNestedMoveNext(typeof(Interaction_Fishing), "WaitForPlayersToArriveIE");
            // WaitForPlayersToArriveIE, BeganFishingIE, FishCaughtIE and NoCatch get only the
            // scope prefix/finalizer pair; CastLineIE is the one fishing coroutine that also gets
            // the count transpiler.
            if (fishingWait != null)
            {
                harmony.Patch(
                    original: fishingWait,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Prefix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_Fishing.WaitForPlayersToArriveIE two-player scope");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_Fishing.WaitForPlayersToArriveIE MoveNext not found");
            }
            var fishingBegan = Patches.FindNestedMoveNext(typeof(Interaction_Fishing), "BeganFishingIE");
            if (fishingBegan != null)
            {
                harmony.Patch(
                    original: fishingBegan,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Prefix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_Fishing.BeganFishingIE two-player scope");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_Fishing.BeganFishingIE MoveNext not found");
            }
            // A transpiler runs once, when Patch is called, and produces the replacement MoveNext
            // body. Because the coroutine's steps run inside MoveNext, the rewritten count is used
            // on every resume, between the prefix and finalizer of that resume.
            var fishingCast = Patches.FindNestedMoveNext(typeof(Interaction_Fishing), "CastLineIE");
            if (fishingCast != null)
            {
                harmony.Patch(
                    original: fishingCast,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Prefix)),
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerCount_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_Fishing.CastLineIE two-player scope");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_Fishing.CastLineIE MoveNext not found");
            }
            var fishingCaught = Patches.FindNestedMoveNext(typeof(Interaction_Fishing), "FishCaughtIE");
            if (fishingCaught != null)
            {
                harmony.Patch(
                    original: fishingCaught,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Prefix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_Fishing.FishCaughtIE two-player scope");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_Fishing.FishCaughtIE MoveNext not found");
            }
            var fishingNoCatch = Patches.FindNestedMoveNext(typeof(Interaction_Fishing), "NoCatch");
            if (fishingNoCatch != null)
            {
                harmony.Patch(
                    original: fishingNoCatch,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Prefix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerScope_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_Fishing.NoCatch two-player scope");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_Fishing.NoCatch MoveNext not found");
            }
            // Fishable gets no scope prefix, only the count transpiler and the bounds finalizer,
            // and both Fishable targets are skipped without a log line when not found.
            var fishableUpdate = AccessTools.Method(typeof(Fishable), "Update");
            if (fishableUpdate != null)
            {
                harmony.Patch(
                    original: fishableUpdate,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerCount_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingBounds_Finalizer)));
            }
            var fishableHook = AccessTools.Method(typeof(Fishable), "HookLanded");
            if (fishableHook != null)
            {
                harmony.Patch(
                    original: fishableHook,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingTwoPlayerCount_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.FishingBounds_Finalizer)));
            }
            // The transpiler rewrites this handler's body; SilentFinalizer keeps a failure inside
            // it from breaking the room change.
            var biomeChangeRoomTransition = AccessTools.Method(typeof(BiomeConstants), "BiomeGenerator_OnBiomeChangeRoom");
            if (biomeChangeRoomTransition != null)
            {
                harmony.Patch(
                    original: biomeChangeRoomTransition,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.BiomeConstants_BiomeGenerator_OnBiomeChangeRoom_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.SilentFinalizer)));
                Log.LogInfo("[MP] Patched BiomeConstants.BiomeGenerator_OnBiomeChangeRoom (safe particle-clear transpiler)");
            }
            // Only a finalizer is attached, on the coroutine's MoveNext, so it sees the routine's
            // exit on each resume, normal or thrown. When the MoveNext is not found, nothing is
            // logged.
            var biomeRoomTransition = Patches.FindNestedMoveNext(
                typeof(MMBiomeGeneration.BiomeGenerator), "ChangeRoomRoutine");
            if (biomeRoomTransition != null)
            {
                harmony.Patch(
                    original: biomeRoomTransition,
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.BiomeChangeRoomRoutine_Finalizer)));
                Log.LogInfo("[MP] Patched BiomeGenerator.ChangeRoomRoutine transition recovery");
            }
            // The full seven-argument signature pins one Play overload; the postfix only attaches
            // when that exact overload exists.
            var vanillaTransitionPlay = AccessTools.Method(typeof(MMTools.MMTransition), "Play",
                new System.Type[] {
                    typeof(MMTools.MMTransition.TransitionType),
                    typeof(MMTools.MMTransition.Effect),
                    typeof(string),
                    typeof(float),
                    typeof(string),
                    typeof(System.Action),
                    typeof(System.Action)
                });
            // The postfix runs when this exact Play overload returns; if the overload is not
            // found, the patch is skipped without a warning.
            if (vanillaTransitionPlay != null)
            {
                harmony.Patch(
                    original: vanillaTransitionPlay,
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.MMTransition_Play_Postfix)));
                Log.LogInfo("[MP] Patched MMTransition.Play black-screen watchdog");
            }
            // This is the MMTransition coroutine, distinct from the BiomeGenerator routine of the
            // same name patched above.
            var mmTransitionRoutine = Patches.FindNestedMoveNext(
                typeof(MMTools.MMTransition), "ChangeRoomRoutine");
            if (mmTransitionRoutine != null)
            {
                harmony.Patch(
                    original: mmTransitionRoutine,
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.MMTransitionChangeRoomRoutine_Finalizer)));
                Log.LogInfo("[MP] Patched MMTransition.ChangeRoomRoutine immediate exception recovery");
            }
            // The prefix runs on every 2D trigger entry into a Door, before the door's own
            // handling; the Collider2D overload is pinned.
            var doorTrigger = AccessTools.Method(typeof(Door), "OnTriggerEnter2D", new System.Type[] { typeof(Collider2D) });
            if (doorTrigger != null)
            {
                harmony.Patch(
                    original: doorTrigger,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.Door_OnTriggerEnter2D_Prefix)));
                Log.LogInfo("[MP] Patched Door.OnTriggerEnter2D extra-player routing");
            }
            // Same pattern as the door: a pinned OnTriggerEnter2D(Collider2D) prefix, attached and
            // logged only when found.
            var buildingTrigger = AccessTools.Method(typeof(EnterBuilding), "OnTriggerEnter2D", new System.Type[] { typeof(Collider2D) });
            if (buildingTrigger != null)
            {
                harmony.Patch(
                    original: buildingTrigger,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.EnterBuilding_OnTriggerEnter2D_Prefix)));
                Log.LogInfo("[MP] Patched EnterBuilding.OnTriggerEnter2D democratic temple/building entry");
            }
            // Unguarded, and paired with a teleporter-specific finalizer rather than
            // SilentFinalizer; HandleAnimationStateEvent is looked up without a type list.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_BaseTeleporter), "HandleAnimationStateEvent"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.TeleporterAnimEvent_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.TeleporterAnimEvent_Finalizer)));
            // The prefix is on SpawnPlayerIE itself, not on a nested MoveNext, so it runs once per
            // call rather than on each resume. The method is pinned to its (PlayerFarming,
            // Vector3) signature.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_BaseTeleporter), "SpawnPlayerIE",
                    new System.Type[] { typeof(PlayerFarming), typeof(Vector3) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.SpawnPlayerIE_Prefix)));
            // Rubble OnInteract, Update and the DoBuild MoveNext all share
            // PlayerClearRubble_Finalizer, so exits from any of the three reach the same handler.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_PlayerClearRubble), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubble_OnInteract_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubble_Finalizer)));
            // The player-index transpiler is shared by rubble, woodcutting, berries and toxic
            // waste, each on Update and its MoveNext, so all these tasks read player indices the
            // same way.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_PlayerClearRubble), "Update"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubble_Update_Prefix)),
                transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubble_Finalizer)));
            // Both DoBuild itself and its nested MoveNext are patched: the prefix here runs once
            // at start, the MoveNext prefix on every resume.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_PlayerClearRubble), "DoBuild",
                    new System.Type[] { typeof(PlayerFarming) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubble_DoBuild_Prefix)));

            // The MoveNext prefix is a separate method from the DoBuild prefix registered just
            // above, while its transpiler and finalizer match the Update registration.
            var clearRubbleDoBuild = Patches.FindNestedMoveNext(
                typeof(Interaction_PlayerClearRubble), "DoBuild");
            // If this MoveNext is not found, the DoBuild prefix still runs once per call, but the
            // per-resume prefix, index transpiler and finalizer are all absent for the coroutine.
            if (clearRubbleDoBuild != null)
            {
                harmony.Patch(
                    original: clearRubbleDoBuild,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubble_DoBuildMoveNext_Prefix)),
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubble_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_PlayerClearRubble.DoBuild MoveNext safety");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_PlayerClearRubble.DoBuild MoveNext not found");
            }

            // The same PlayerWork prefix, Update prefix and finalizer set is repeated for each
            // work interaction; adding a new task type means registering all three targets.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Woodcutting), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_OnInteract_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            // Woodcutting Update reuses the rubble player-index transpiler but pairs it with the
            // generic PlayerWork prefix and finalizer rather than the rubble-specific ones.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Woodcutting), "Update"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Update_Prefix)),
                transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            // If this lookup fails, the OnInteract and Update patches above stay in place and only
            // the coroutine goes unhooked; the warning below records that.
            var woodcuttingMoveNext = Patches.FindNestedMoveNext(
                typeof(Interaction_Woodcutting), "DoWoodCutting");
            if (woodcuttingMoveNext != null)
            {
                harmony.Patch(
                    original: woodcuttingMoveNext,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_MoveNext_Prefix)),
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_Woodcutting.DoWoodCutting MoveNext safety");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_Woodcutting.DoWoodCutting MoveNext not found");
            }

            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_WoodcuttingRubble), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_OnInteract_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_WoodcuttingRubble), "Update"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Update_Prefix)),
                transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            // The nested coroutine is searched under the same name, DoWoodCutting, but on this
            // type.
            var woodcuttingRubbleMoveNext = Patches.FindNestedMoveNext(
                typeof(Interaction_WoodcuttingRubble), "DoWoodCutting");
            if (woodcuttingRubbleMoveNext != null)
            {
                harmony.Patch(
                    original: woodcuttingRubbleMoveNext,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_MoveNext_Prefix)),
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_WoodcuttingRubble.DoWoodCutting MoveNext safety");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_WoodcuttingRubble.DoWoodCutting MoveNext not found");
            }

            // Berries follow the woodcutting pattern: PlayerWork prefix and finalizer on
            // OnInteract, the PlayerWork Update prefix with the rubble index transpiler on Update,
            // and the MoveNext prefix, transpiler and finalizer on PickBerries.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Berries), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_OnInteract_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Berries), "Update"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Update_Prefix)),
                transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            var berriesMoveNext = Patches.FindNestedMoveNext(
                typeof(Interaction_Berries), "PickBerries");
            if (berriesMoveNext != null)
            {
                harmony.Patch(
                    original: berriesMoveNext,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_MoveNext_Prefix)),
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_Berries.PickBerries MoveNext safety");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_Berries.PickBerries MoveNext not found");
            }

            // Toxic waste uses the same three registrations, with DoClean as the coroutine name
            // searched on Interaction_ClearToxicWaste.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_ClearToxicWaste), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_OnInteract_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_ClearToxicWaste), "Update"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Update_Prefix)),
                transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
            var toxicMoveNext = Patches.FindNestedMoveNext(
                typeof(Interaction_ClearToxicWaste), "DoClean");
            if (toxicMoveNext != null)
            {
                harmony.Patch(
                    original: toxicMoveNext,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_MoveNext_Prefix)),
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.PlayerWork_Finalizer)));
                Log.LogInfo("[MP] Patched Interaction_ClearToxicWaste.DoClean MoveNext safety");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: Interaction_ClearToxicWaste.DoClean MoveNext not found");
            }

            // All ranch lookups are done first; each patch below attaches only when its own lookup
            // is non-null.
            var ranchLeashStart = AccessTools.Method(typeof(Interaction_Ranchable), "StartFollowingPlayer");
            var ranchLeashEnd = AccessTools.Method(typeof(Interaction_Ranchable), "EndFollowingPlayer");
            var ranchLeashThreshold = AccessTools.Method(typeof(Interaction_Ranchable), "CheckBreakingOut",
                new System.Type[] { typeof(bool) });
            // GetPlayerAnimal is a PlayerFarming method, not an Interaction_Ranchable one, and is
            // pinned to its bool overload.
            var ranchFollowUpdate = AccessTools.Method(typeof(PlayerFarming), "GetPlayerAnimal",
                new System.Type[] { typeof(bool) });
            // SpawnAnimals is on BiomeBaseManager and is looked up without a type list.
            var ranchBiomeSpawn = AccessTools.Method(typeof(BiomeBaseManager), "SpawnAnimals");
            // PropertySetter targets the set accessor, so the transpiled body runs on every
            // assignment to CurrentState.
            var ranchStateFurnace = AccessTools.PropertySetter(typeof(Interaction_Ranchable), "CurrentState");
            var ranchLabelFurnace = AccessTools.Method(typeof(Interaction_Ranchable), "GetLabel");
            var ranchInteractFurnace = AccessTools.Method(typeof(Interaction_Ranchable), "OnInteract",
                new System.Type[] { typeof(StateMachine) });
            // Counts only the three targets that get the null-safety transpiler, matching the "/3"
            // in the log line.
            int ranchFurnaceNullSafetyCount = 0;
            // Each of the three transpiler targets adds one to the counter only after its Patch
            // call returns, so the count reflects patches actually made.
            if (ranchStateFurnace != null)
            {
                harmony.Patch(original: ranchStateFurnace,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.Ranchable_FurnaceNullSafety_Transpiler)));
                ranchFurnaceNullSafetyCount++;
            }
            if (ranchLabelFurnace != null)
            {
                // GetLabel gets both a prefix and the transpiler; the prefix runs before the
                // transpiled body.
                harmony.Patch(original: ranchLabelFurnace,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.Ranchable_GetLabelOwner_Prefix)),
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.Ranchable_FurnaceNullSafety_Transpiler)));
                ranchFurnaceNullSafetyCount++;
            }
            if (ranchInteractFurnace != null)
            {
                harmony.Patch(original: ranchInteractFurnace,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.Ranchable_FurnaceNullSafety_Transpiler)));
                ranchFurnaceNullSafetyCount++;
            }
            // With one target not found this reads 2/3, for example; it gives only the count, not
            // which target was skipped.
            Log.LogInfo($"[MP] Registered ranch leash/furnace null-safety on {ranchFurnaceNullSafetyCount}/3 targets");

            // Pinned to Hide(bool). The transpiler is the only hook, so no prefix or postfix runs
            // around the rewritten body.
            var vanillaAnimalAdorationHide = AccessTools.Method(
                typeof(AnimationAdorationUI), "Hide",
                new System.Type[] { typeof(bool) });
            if (vanillaAnimalAdorationHide != null)
            {
                harmony.Patch(
                    original: vanillaAnimalAdorationHide,
                    transpiler: new HarmonyMethod(
                        typeof(Patches),
                        nameof(Patches.AnimationAdorationUI_Hide_Transpiler)));
                Log.LogInfo("[MP] Patched vanilla animal adoration hide diagnostic");
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: AnimationAdorationUI.Hide(bool) not found");
            }
            // One capacity prefix is shared by start, end, break-out, GetPlayerAnimal and
            // SpawnAnimals so leash ownership is judged the same way everywhere.
            if (ranchLeashStart != null)
            {
                // RanchFollowingCapacity_Prefix is bound to five methods with different parameter
                // lists. Harmony fills prefix parameters by name from the original, so the prefix
                // can only ask for arguments that every target has, or injected values such as the
                // instance.
                harmony.Patch(
                    original: ranchLeashStart,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.RanchFollowingCapacity_Prefix)));
            }
            if (ranchLeashEnd != null)
            {
                harmony.Patch(
                    original: ranchLeashEnd,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.RanchFollowingCapacity_Prefix)));
            }
            if (ranchLeashThreshold != null)
            {
                harmony.Patch(
                    original: ranchLeashThreshold,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.RanchFollowingCapacity_Prefix)));
            }
            if (ranchFollowUpdate != null)
            {
                harmony.Patch(
                    original: ranchFollowUpdate,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.RanchFollowingCapacity_Prefix)));
            }
            if (ranchBiomeSpawn != null)
            {
                harmony.Patch(
                    original: ranchBiomeSpawn,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.RanchFollowingCapacity_Prefix)));
            }
            // Logged unconditionally, even when some or all of the five lookups returned null.
            Log.LogInfo("[MP8] Registered eight-slot ranch follow ownership safeguards");

            // NewRun is looked up without a type list; the prefix runs before NewRun's own body.
            harmony.Patch(
                original: AccessTools.Method(typeof(GameManager), "NewRun"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.NewRun_Prefix)));

            // Unity calls Start after Awake on the same object, so for a given CoopManager the
            // Awake postfix registered earlier runs before this one.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "Start"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopManager_Start_Postfix)));

            // Three wake paths are hooked: this float overload, the parameterless overload and the
            // single-player WakeKnockedOutPlayer below, each with its own postfix.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "WakeAllKnockedOutPlayersWithHealth",
                    new System.Type[] { typeof(float) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopManager_WakeAllKnockedOutPlayersWithHealth_Postfix)));
            // EmptyTypes selects the parameterless overload, separate from the float overload
            // patched just above.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "WakeAllKnockedOutPlayers",
                    System.Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopManager_WakeAllKnockedOutPlayers_Postfix)));
            // The five-argument signature must match exactly; a change in any parameter type makes
            // AccessTools return null and Harmony fail on this call.
            harmony.Patch(
                original: AccessTools.Method(typeof(CoopManager), "WakeKnockedOutPlayer",
                    new System.Type[] {
                        typeof(PlayerFarming),
                        typeof(float),
                        typeof(PlayerFarming),
                        typeof(Interaction_HeartPickupBase.HeartPickupType),
                        typeof(bool)
                    }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopManager_WakeKnockedOutPlayer_Postfix)));
            // The conversation-freeze prefix is shared with CoopManager.OnConversationNew below,
            // so freeze handling runs both when a conversation starts and when it ends.
            var resetMainPlayerOnConversationEnd = typeof(CoopManager).GetMethod(
                "ResetMainPlayerOnConversationEnd",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic,
                null,
                new System.Type[] { typeof(bool), typeof(bool) },
                null);
            // Found with Instance|NonPublic and a (bool, bool) signature; a public or static
            // version would not match, and the warning below would be logged instead.
            if (resetMainPlayerOnConversationEnd != null)
            {
                harmony.Patch(
                    original: resetMainPlayerOnConversationEnd,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopManager_ConversationFreeze_Prefix)),
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopManager_ResetMainPlayerOnConversationEnd_Postfix)));
            }
            else
            {
                Log.LogWarning("[MP] Skipped patch: CoopManager.ResetMainPlayerOnConversationEnd(bool,bool) not found");
            }

            // Weapon/curse podium selection.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "SetWeapon",
                    new System.Type[] { typeof(int) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.WeaponPodium_SetWeapon_Postfix)));
            // SetWeapon and SetCurse are both pinned to their int overloads and hooked with
            // separate postfixes.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "SetCurse",
                    new System.Type[] { typeof(int) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.WeaponPodium_SetCurse_Postfix)));
            // Pinned to the parameterless OnEnable with EmptyTypes.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "OnEnable",
                    System.Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.WeaponPodium_OnEnable_Postfix)));
            // The prefix and postfix bracket OnInteract, but with no finalizer a throw in the
            // original leaves the postfix unrun.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.WeaponPodium_OnInteract_Prefix)),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.WeaponPodium_OnInteract_Postfix)));

            // Co-op lobby.
            harmony.Patch(
                original: AccessTools.Method(typeof(Lamb.UI.UICoopAssignController), "OnEnable"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopAssign_OnEnable_Prefix)));
            // GetMethod with Instance|NonPublic finds OnShowStarted only while it is a non-public
            // instance method; this call has no null check before patching.
            harmony.Patch(
                original: typeof(Lamb.UI.UICoopAssignController).GetMethod(
                    "OnShowStarted", System.Reflection.BindingFlags.Instance |
                                     System.Reflection.BindingFlags.NonPublic),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopAssign_OnShowStarted)));
            // The prefix runs before the game's own update of the displayed gamepads.
            harmony.Patch(
                original: AccessTools.Method(typeof(Lamb.UI.UICoopAssignController), "UpdateDisplayedConnectedGamepads"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopAssign_UpdateDisplayedConnectedGamepads_Prefix)));

            // Per-player pause/journal ownership.
            var uiShowPause = AccessTools.Method(typeof(Lamb.UI.UIManager), "ShowPauseMenu",
                new System.Type[] { typeof(PlayerFarming) });
            // Both menu hooks are pinned to overloads that take the requesting PlayerFarming, so
            // each prefix can receive the player who asked for the menu.
            if (uiShowPause != null)
            {
                harmony.Patch(
                    original: uiShowPause,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.UIManager_ShowPauseMenu_Prefix)));
            }
            var uiShowDetails = AccessTools.Method(typeof(Lamb.UI.UIManager), "ShowDetailsMenu",
                new System.Type[] { typeof(PlayerFarming) });
            if (uiShowDetails != null)
            {
                harmony.Patch(
                    original: uiShowDetails,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.UIManager_ShowDetailsMenu_Prefix)));
            }
            // This line is logged whether or not either menu hook attached.
            Log.LogInfo("[GlobalMenus] Registered per-player pause and inventory permissions");

            // The prefix runs before Init's own body.
            harmony.Patch(
                original: AccessTools.Method(typeof(Health_Manager), "Init"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HealthManager_Init)));
            // All HUD_Hearts hooks below are prefixes that run before their method's own body;
            // only lowHealthCheck is guarded, and it is skipped quietly when absent.
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Hearts), "SetWeapon"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHearts_SetWeapon_Prefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Hearts), "SetCurse"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHearts_SetCurse_Prefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Hearts), "OnHPUpdated",
                    new System.Type[] { typeof(HealthPlayer) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHearts_OnHPUpdated_Prefix)));
            var hudLowHealth = AccessTools.Method(typeof(HUD_Hearts), "lowHealthCheck",
                System.Type.EmptyTypes);
            if (hudLowHealth != null)
            {
                harmony.Patch(
                    original: hudLowHealth,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHearts_LowHealthCheck_Prefix)));
            }
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Hearts), "OnTotalHPUpdated",
                    new System.Type[] { typeof(HealthPlayer) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHearts_OnTotalHPUpdated_Prefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Hearts), "OnEnable"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHearts_OnEnable_Prefix)));
            // HUD_Heart is a different type from HUD_Hearts above; its SetSprite and Activate are
            // each pinned by their full parameter lists.
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Heart), "SetSprite",
                    new System.Type[] {
                        typeof(HUD_Heart.HeartState),
                        typeof(bool),
                        typeof(HUD_Heart.HeartType)
                    }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHeart_SetSprite_Prefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_Heart), "Activate",
                    new System.Type[] { typeof(bool), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDHeart_Activate_Prefix)));
            // OnEnable and OnGetSoul get prefixes. UseAmmo(float, bool) gets a prefix and a
            // postfix, but the postfix is skipped if the original throws.
            harmony.Patch(
                original: AccessTools.Method(typeof(FaithAmmo), "OnEnable"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FaithAmmo_OnEnable_Prefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(FaithAmmo), "OnGetSoul",
                    new System.Type[] { typeof(int), typeof(PlayerFarming) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FaithAmmo_OnGetSoul_Prefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(FaithAmmo), "UseAmmo",
                    new System.Type[] { typeof(float), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.FaithAmmo_UseAmmo_Prefix)),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.FaithAmmo_UseAmmo_Postfix)));
            // Both trinket hooks pair a prefix with SilentFinalizer, so each call's exit reaches
            // the finalizer even when the original throws.
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_ActiveTrinketsCoOp), "OnTrinketsChanged",
                    new System.Type[] { typeof(PlayerFarming) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDActiveTrinketsCoOp_OnTrinketsChanged_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.SilentFinalizer)));
            harmony.Patch(
                original: AccessTools.Method(typeof(HUD_ActiveTrinketsCoOp), "OnRomanNumeralSettingChanged",
                    new System.Type[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.HUDActiveTrinketsCoOp_OnRomanNumeralSettingChanged_Prefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.SilentFinalizer)));

            // Follower interaction wheel and related interactions: capture the
            // actual opener.
            harmony.Patch(
                original: AccessTools.Method(typeof(interaction_FollowerInteraction), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopContextInteraction_Capture_Prefix)));
            // The same capture prefix is used on the follower interaction, the cauldron and the
            // repair structure, each pinned to its OnInteract(StateMachine) overload.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Cauldron), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopContextInteraction_Capture_Prefix)));
            // The kitchen uses its own capture prefix, on the parameterless ShowMenu, rather than
            // on OnInteract.
            harmony.Patch(
                original: AccessTools.Method(typeof(Interaction_Kitchen), "ShowMenu", System.Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.Kitchen_ShowMenu_Capture_Prefix)));
            // CookAll itself is patched if present; its closures are patched separately below.
            var kitchenCookAll = AccessTools.Method(typeof(Interaction_Kitchen), "CookAll", System.Type.EmptyTypes);
            if (kitchenCookAll != null)
            {
                harmony.Patch(original: kitchenCookAll,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.KitchenOwner_Transpiler)));
            }
            // CookAll's body may also live in nested closure classes; patch only
            // the closure methods whose names contain CookAll.
            foreach (var closureType in typeof(Interaction_Kitchen).GetNestedTypes(
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Static))
            {
                // GetNestedTypes returns only types nested directly in Interaction_Kitchen, so
                // closures nested a level deeper are not searched. Without DeclaredOnly,
                // GetMethods also lists inherited methods, which matters only if one of them has
                // CookAll in its name.
                foreach (var closureMethod in closureType.GetMethods(
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static))
                {
                    // Ordinal substring match; any nested method whose name contains CookAll is
                    // transpiled, including several per closure type.
                    if (closureMethod.Name.IndexOf("CookAll", System.StringComparison.Ordinal) >= 0)
                    {
                        harmony.Patch(original: closureMethod,
                            transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.KitchenOwner_Transpiler)));
                    }
                }
            }
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(Interaction_RepairStructure), "OnInteract",
                    new System.Type[] { typeof(StateMachine) }),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CoopContextInteraction_Capture_Prefix)));
            // Pinned to the five-argument Show overload; the postfix runs after Show returns and
            // is skipped silently if that overload is not found.
            var followerWheelShow = AccessTools.Method(
                typeof(Lamb.UI.FollowerInteractionWheel.UIFollowerInteractionWheelOverlayController),
                "Show",
                new System.Type[] {
                    typeof(Follower),
                    typeof(System.Collections.Generic.List<Lamb.UI.FollowerInteractionWheel.CommandItem>),
                    typeof(bool),
                    typeof(bool),
                    typeof(PlayerFarming)
                });
            if (followerWheelShow != null)
            {
                harmony.Patch(
                    original: followerWheelShow,
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.FollowerWheel_Show_Postfix)));
            }
            // ShowCookingFireMenu and ShowKitchenMenu are looked up without type lists and get
            // postfixes, so they run after each menu call has returned.
            harmony.Patch(
                original: AccessTools.Method(typeof(Lamb.UI.UIManager), "ShowCookingFireMenu"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CookingFireMenu_Show_Postfix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(Lamb.UI.UIManager), "ShowKitchenMenu"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.KitchenMenu_Show_Postfix)));
            // The cooking and repair minigames both hook Initialise(StructuresData, Interaction),
            // each with its own postfix.
            harmony.Patch(
                original: AccessTools.Method(typeof(UICookingMinigameOverlayController), "Initialise",
                    new System.Type[] { typeof(StructuresData), typeof(Interaction) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CookingMinigame_Initialise_Postfix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(UIRebuildBedMinigameOverlayController), "Initialise",
                    new System.Type[] { typeof(StructuresData), typeof(Interaction) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RepairMinigame_Initialise_Postfix)));
            // Initialise has two overloads, each with its own postfix; both must be patched for
            // the owner to be set whichever one the game calls.
            harmony.Patch(
                original: AccessTools.Method(typeof(UIRebuildBedMinigameOverlayController), "Initialise",
                    new System.Type[] { typeof(string), typeof(float) }),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RepairMinigameSimple_Initialise_Postfix)));
            // Both minigame Update transpilers share one routine that reads input from the
            // minigame owner instead of a fixed player.
            var cookingMinigameUpdate = AccessTools.Method(typeof(UICookingMinigameOverlayController), "Update");
            // Each Update transpiler attaches only when its lookup succeeds; if a lookup fails,
            // that minigame's Update stays unchanged and nothing is logged.
            if (cookingMinigameUpdate != null)
            {
                harmony.Patch(original: cookingMinigameUpdate,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PersonalMinigameInput_Transpiler)));
            }
            var repairMinigameUpdate = AccessTools.Method(typeof(UIRebuildBedMinigameOverlayController), "Update");
            if (repairMinigameUpdate != null)
            {
                harmony.Patch(original: repairMinigameUpdate,
                    transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.PersonalMinigameInput_Transpiler)));
            }
            // The postfix on the MenusBlocked getter runs on every read, after the game has
            // computed the value.
            var menusBlockedGetter = AccessTools.PropertyGetter(
                typeof(Lamb.UI.UIManager), "MenusBlocked");
            if (menusBlockedGetter != null)
            {
                harmony.Patch(
                    original: menusBlockedGetter,
                    postfix: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.UIManager_MenusBlocked_Postfix)));
            }
            // Logged unconditionally, even if one or both minigame transpilers or the MenusBlocked
            // postfix were skipped.
            Log.LogInfo("[QoL] Routed cooking/repair timing input to each minigame owner");

            // Patched on the base Interaction, so the hold prefix applies to every interaction
            // subclass that does not override OnHoldProgressDown.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(Interaction), "OnHoldProgressDown",
                    new System.Type[] { typeof(Indicator), typeof(PlayerFarming) }),
                prefix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.IndependentHoldAction_Prefix)));
            // Postfix on the base OnInteract runs only when a subclass calls base.OnInteract or
            // does not override it.
            var interactionOnInteract = AccessTools.Method(
                typeof(Interaction), "OnInteract",
                new System.Type[] { typeof(StateMachine) });
            if (interactionOnInteract != null)
            {
                harmony.Patch(
                    original: interactionOnInteract,
                    postfix: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.Interaction_OnInteract_OwnerRecovery_Postfix)));
            }
            // As with OnInteract above, patching the getter on Interaction reaches only the
            // subclasses that use this base getter; an override does not run it.
            var interactionCanMultiple = AccessTools.PropertyGetter(
                typeof(Interaction), "CanMultiplePlayersInteract");
            if (interactionCanMultiple != null)
            {
                harmony.Patch(
                    original: interactionCanMultiple,
                    postfix: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.Interaction_CanMultiplePlayersInteract_Postfix)));
            }
            // This is a separate target from the base Interaction.OnInteract. If the override
            // calls base.OnInteract, both this prefix and the base postfix run for one
            // interaction.
            var playerBuildOnInteract = AccessTools.Method(
                typeof(Interaction_PlayerBuild), "OnInteract",
                new System.Type[] { typeof(StateMachine) });
            if (playerBuildOnInteract != null)
            {
                harmony.Patch(
                    original: playerBuildOnInteract,
                    prefix: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.PlayerBuild_OnInteract_Prefix)));
            }
            // Pinned to the Rewired (ActionElementMap, Controller, bool) overload. Only a
            // finalizer is attached, so AssignPrompt runs unchanged and the patch sees only its
            // exit.
            var controlPromptAssignPrompt = AccessTools.Method(
                typeof(MMTools.MMControlPrompt), "AssignPrompt",
                new System.Type[] { typeof(Rewired.ActionElementMap), typeof(Rewired.Controller), typeof(bool) });
            if (controlPromptAssignPrompt != null)
            {
                harmony.Patch(
                    original: controlPromptAssignPrompt,
                    finalizer: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.MMControlPrompt_AssignPrompt_Finalizer)));
                Log.LogInfo("[Input] Registered safe vJoy prompt fallback");
            }
            else
            {
                Log.LogWarning("[Input] MMControlPrompt.AssignPrompt overload not found; vJoy prompt fallback unavailable");
            }
            // Play is looked up without a type list, so it must stay a single, non-overloaded
            // method or AccessTools cannot choose one.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(MMTools.MMConversation), "Play"),
                prefix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.MMConversation_Play_Prefix)),
                postfix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.MMConversation_Play_Postfix)));
            // Pinned to DoClose(bool, Action, bool); the prefix and postfix are attached together
            // when found, and nothing is logged if the overload is absent.
            var conversationClose = AccessTools.Method(
                typeof(MMTools.MMConversation), "DoClose",
                new[] { typeof(bool), typeof(System.Action), typeof(bool) });
            if (conversationClose != null)
            {
                harmony.Patch(
                    original: conversationClose,
                    prefix: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.MMConversation_DoClose_Prefix)),
                    postfix: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.MMConversation_DoClose_Postfix)));
            }
            // ClearConversation is looked up without a type list and gets only a postfix.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(MMTools.MMConversation), "ClearConversation"),
                postfix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.MMConversation_ClearConversation_Postfix)));
            // One presentation prefix covers start, next and end of conversations so player
            // presentation stays consistent across all three.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(GameManager), "OnConversationNew", new System.Type[] {
                        typeof(bool), typeof(bool), typeof(bool), typeof(PlayerFarming)
                    }),
                prefix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.GameManager_ConversationPresentation_Prefix)));
            // The shared presentation prefix is bound to three methods with different parameter
            // lists. Because Harmony binds prefix parameters by name, it can take only arguments
            // that all three share, or injected values such as the instance.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(GameManager), "OnConversationNext", new System.Type[] {
                        typeof(GameObject), typeof(float)
                    }),
                prefix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.GameManager_ConversationPresentation_Prefix)));
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(GameManager), "OnConversationEnd", new System.Type[] {
                        typeof(bool), typeof(bool)
                    }),
                prefix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.GameManager_ConversationPresentation_Prefix)));
            var coopConversationNew = AccessTools.Method(
                typeof(CoopManager), "OnConversationNew", new System.Type[] {
                    typeof(bool), typeof(bool), typeof(bool), typeof(PlayerFarming)
                });
            // This second binding of CoopManager_ConversationFreeze_Prefix is made only when the
            // four-argument CoopManager.OnConversationNew resolves, and it is skipped silently
            // otherwise.
            if (coopConversationNew != null)
            {
                harmony.Patch(original: coopConversationNew,
                    prefix: new HarmonyMethod(typeof(Patches),
                        nameof(Patches.CoopManager_ConversationFreeze_Prefix)));
            }
            // The prefix runs on each MMConversation.Update, before the conversation's own
            // per-frame logic.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(MMTools.MMConversation), "Update"),
                prefix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.MMConversation_Update_InputRecovery_Prefix)));
            // Pinned to the parameterless ProgressCompleted; the postfix runs after the
            // structure's own completion code returns.
            harmony.Patch(
                original: AccessTools.Method(typeof(Structure), "ProgressCompleted", System.Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(Patches),
                    nameof(Patches.Structure_ProgressCompleted_Postfix)));
            Log.LogInfo("[QoL] Registered compact menus, non-blocking hub conversations and independent co-op actions");

            // Patched on Health itself, so the postfix runs for every object whose InitHP goes
            // through this method; any narrowing to enemies has to happen inside the postfix.
            harmony.Patch(
                original: AccessTools.Method(typeof(Health), "InitHP"),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.EnemyHealth_InitHP_Postfix)));
            // Prefix and postfix on LateUpdate bracket the camera's own follow step, letting the
            // full group be framed after the game computes its target.
            var cameraFollowLateUpdate = AccessTools.Method(typeof(CameraFollowTarget), "LateUpdate");
            // Guarded, so the camera hooks stay off if LateUpdate cannot be found; the balance log
            // line below is written either way.
            if (cameraFollowLateUpdate != null)
            {
                harmony.Patch(
                    original: cameraFollowLateUpdate,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.CameraFollowTarget_LateUpdate_Prefix)),
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.CameraFollowTarget_LateUpdate_Postfix)));
            }
            Log.LogInfo("[Balance] Registered scalable enemy HP and full-group dynamic camera; enemy count is owned only by the restrained spawn addon");

            // Runs last so it can build on every patch registered above.
            CustomSpineCompatibility.Initialize(this, harmony);

            // MAX_PLAYERS is a const, so the value printed here is fixed at build time. The colour
            // tables above are written out with eight literal entries and do not resize if it
            // changes.
            Log.LogInfo($"All patches applied. MAX_PLAYERS = {MAX_PLAYERS}");
        }
    }
}
