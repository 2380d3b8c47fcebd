/*
 * Harmony patches that keep the base game's co-op features working when more than two players
 * exist: the damage indicator icon, the teleporter, fishing and the temple altar. For indicator
 * icons, the patches colour and label players from the third onward and animate damage only on the
 * hurt player's icon. The teleporter's per-player stencil array is widened when too short, and an
 * out-of-range exception triggers a player-state recovery. Fishing and the altar see at most two
 * players, either through clamped counts or by trimming PlayerFarming.players between a prefix and
 * its finalizer, using a stack of saved states. The altar's sin onboarding is replaced, and
 * delayed coroutines release stuck extra players and recover the exit state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Lamb.UI;
using MMTools;
using Spine;
using UnityEngine;
using DG.Tweening;
using TMPro;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    /// <summary>
    /// Animate only the indicator icon that belongs to the damaged player.
    /// When no icon can be resolved, the vanilla animation runs for the Lamb
    /// only and is suppressed for everyone else.
    /// </summary>
    public static bool CoopIndicatorIcon_AnimateDamageOnIcons_Prefix(PlayerFarming playerFarming)
    {
        // Without a player there is nothing to resolve, so the vanilla animation runs.
        if (playerFarming == null) return true;

        CoopIndicatorIcon canonicalIcon = ResolveCanonicalIndicatorIcon(playerFarming);
        if (canonicalIcon == null)
        {
            int missingPlayerId = playerFarming.playerID;
            // The warning is only written when Add reports a new player ID, so repeated hits on
            // the same unresolved player log once.
            if (_missingDamageIconLogs.Add(missingPlayerId))
                Plugin.Log.LogWarning($"[MP] Damage icon unresolved for playerID={missingPlayerId}; suppressing shared bounce fallback");
            // Returning isLamb lets the original run for the Lamb (true) and skips it for every
            // other player (false).
            return playerFarming.isLamb;
        }

        // An icon was found, so only it is animated and the vanilla shared animation is skipped.
        AnimateIndicatorDamageSingle(canonicalIcon);
        return false;
    }

    /// <summary>
    /// Correct the indicator icon for any player assigned after the base
    /// CoopIndicatorIcon.SetUserName() call. The owning player is found by
    /// matching the HUD indicator instance.
    /// </summary>
    public static void SetUsername_Postfix(CoopIndicatorIcon __instance, int playernumber)
    {
        // Owners are matched by reference against each player's HUD indicator; the first match
        // wins.
        PlayerFarming player = null;
        if (PlayerFarming.players != null)
        {
            foreach (var candidate in PlayerFarming.players)
            {
                if (candidate == null || candidate.hudHearts == null || candidate.hudHearts.coopIndicatorIcon != __instance)
                    continue;
                player = candidate;
                break;
            }
        }
        if (player == null)
        {
            // With no owner, indices 4 and up still get a one-based label, e.g. playernumber 4
            // shows "5"; the colour is left as it is.
            if (playernumber >= 4 && __instance != null && __instance.UserName != null)
                __instance.UserName.text = (playernumber + 1).ToString();
            return;
        }

        int playerId = player.playerID;
        // IDs 0 and 1 keep the base game's styling, and IDs past the colour table are left alone,
        // so indexing below stays in range.
        if (playerId < 2 || playerId >= Plugin.IndicatorColors.Length)
            return;

        var indicatorColor = Plugin.IndicatorColors[playerId];
        // The label is one-based: playerID 2 shows "3".
        string label = (playerId + 1).ToString();

        if (__instance.GoatImage) __instance.GoatImage.color = indicatorColor;
        if (__instance.UserName) __instance.UserName.text = label;

        // ApplyIndicator runs after the colour and label are written.
        ApplyIndicator(player, playerId);
    }

    public static bool SetUsername_Prefix(CoopIndicatorIcon __instance, int playernumber)
    {
        // Indices 0 to 3 go through the original method; from 4 on, the postfix logic does the
        // work, any exception is logged instead of thrown, and the original is skipped.
        if (playernumber < 4) return true;

        try { SetUsername_Postfix(__instance, playernumber); }
        catch (Exception e) { Plugin.Log.LogWarning($"[MP] Safe extra username fallback failed for index={playernumber}: {e.Message}"); }
        return false;
    }

    public static void RefreshPlayersCount_Postfix()
    {
        // The loop starts at list position 2, and the playerID check below also skips any player
        // with ID 0 or 1 that sits at those positions.
        for (int i = 2; i < PlayerFarming.players.Count; i++)
        {
            var p = PlayerFarming.players[i];
            if (p == null) continue;
            int pid = p.playerID;
            if (pid < 2) continue;

            // The skeleton tint is only replaced when a GoatColors entry exists and the
            // custom-spine check does not ask for the skin colour to be kept; ApplyIndicator still
            // runs either way.
            if (pid < Plugin.GoatColors.Length && !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(p) && p.Spine != null && p.Spine.skeleton != null)
            {
                p.Spine.skeleton.R = Plugin.GoatColors[pid].r;
                p.Spine.skeleton.G = Plugin.GoatColors[pid].g;
                p.Spine.skeleton.B = Plugin.GoatColors[pid].b;
                p.Spine.skeleton.A = Plugin.GoatColors[pid].a;
            }

            ApplyIndicator(p, pid);
        }
    }

    private static void AnimateIndicatorDamageSingle(CoopIndicatorIcon icon)
    {
        // ShouldAnimateIndicatorOnDamage gates the whole effect, so a filtered icon keeps its
        // current colour and scale.
        if (icon == null || !ShouldAnimateIndicatorOnDamage(icon))
            return;

        // Running tweens are killed before the colour and scale are reset. Otherwise overlapping
        // damage hits would fight over the same properties. The colour tweens take their image as
        // target, so Kill finds them.
        try { DOTween.Kill(icon.transform); } catch { }
        if (icon.isLambIcon)
        {
            if (icon.LambImage != null)
            {
                try { DOTween.Kill(icon.LambImage); } catch { }
                // Flash red, then tween back to white over 0.5 seconds. SetTarget ties the tween
                // to the image so a later hit's Kill(image) stops it.
                icon.LambImage.color = Color.red;
                DOTween.To(() => icon.LambImage.color, delegate (Color c) { icon.LambImage.color = c; }, Color.white, 0.5f).SetTarget(icon.LambImage);
            }
        }
        else if (icon.GoatImage != null)
        {
            try { DOTween.Kill(icon.GoatImage); } catch { }
            icon.GoatImage.color = Color.red;
            DOTween.To(() => icon.GoatImage.color, delegate (Color c) { icon.GoatImage.color = c; }, Color.white, 0.5f).SetTarget(icon.GoatImage);
        }

        // The icon pops to 1.5x and eases back to 1x over 0.25 seconds. SetUpdate(true) runs the
        // tween on unscaled time, so it still plays while the game is paused.
        icon.transform.localScale = Vector3.one * 1.5f;
        Tween scale = ShortcutExtensions.DOScale(icon.transform, Vector3.one, 0.25f);
        if (scale != null)
        {
            scale.SetEase(Ease.OutBack);
            scale.SetUpdate(true);
        }
    }
    // Teleporter ---------------------------------------------------------

    private static int ResolveTeleporterSlot(PlayerFarming playerFarming)
    {
        if (playerFarming == null) return -1;

        // The Lamb always maps to slot 0 whatever its playerID; other players use their playerID.
        int slot = playerFarming.isLamb ? 0 : playerFarming.playerID;
        if (slot >= 0 && slot < _teleporterOffsets.Length)
            return slot;

        // Fallback to the list position, e.g. with four offsets a player with playerID 5 at index
        // 3 gets slot 3; -1 means neither value fits.
        int index = PlayerFarming.players.IndexOf(playerFarming);
        if (index >= 0 && index < _teleporterOffsets.Length)
            return index;
        return -1;
    }

    public static bool TeleporterAnimEvent_Prefix(Interaction_BaseTeleporter __instance, TrackEntry trackEntry, Spine.Event e)
    {
        // Events without data are left to the original. Otherwise the stencil array is widened
        // before the original indexes it by player, and the original always runs.
        if (e == null || e.Data == null) return true;
        EnsureTeleporterStencilCapacity(__instance);
        return true;
    }

    public static Exception TeleporterAnimEvent_Finalizer(Exception __exception, Interaction_BaseTeleporter __instance)
    {
        if (__exception == null) return null;
        // Only IndexOutOfRangeException is handled; any other exception is passed back unchanged.
        if (!(__exception is IndexOutOfRangeException)) return __exception;

        // The array is widened again for later events, players whose teleport was cut short are
        // restored, and returning null swallows the exception.
        EnsureTeleporterStencilCapacity(__instance);
        RecoverTeleporterPlayerState("[MP] Recovered teleporter player state after stencil bounds exception");
        return null;
    }

    private static void EnsureTeleporterStencilCapacity(Interaction_BaseTeleporter teleporter)
    {
        if (teleporter == null || _teleporterStencilField == null) return;
        // The stencil array is read by reflection; a missing or empty array is left untouched,
        // since there is no material to copy.
        if (!(_teleporterStencilField.GetValue(teleporter) is Material[] original) || original.Length == 0)
            return;

        // required is the largest of MAX_PLAYERS, the list length and playersCount.
        int required = Plugin.MAX_PLAYERS;
        if (PlayerFarming.players != null)
            required = Mathf.Max(required, PlayerFarming.players.Count);
        required = Mathf.Max(required, PlayerFarming.playersCount);
        if (original.Length >= required)
            return;

        var expanded = new Material[required];
        for (int i = 0; i < expanded.Length; i++)
            expanded[i] = original[Mathf.Clamp(i, 0, original.Length - 1)];
        _teleporterStencilField.SetValue(teleporter, expanded);
        Plugin.Log.LogInfo($"[MP] Expanded PlayerStencilRT to {expanded.Length} for teleporter safety");
    }

    private static void RecoverTeleporterPlayerState(string reason)
    {
        if (PlayerFarming.players == null) return;
        for (int p = 0; p < PlayerFarming.players.Count; p++)
        {
            var player = PlayerFarming.players[p];
            if (player == null) continue;
            try
            {
                if (player.Spine != null)
                {
                    // Material overrides are cleared and the renderer re-enabled so a player
                    // hidden mid-teleport becomes visible. Each player has its own try, so one
                    // failure does not stop the rest.
                    player.Spine.CustomMaterialOverride?.Clear();
                    MeshRenderer mr = player.Spine.GetComponent<MeshRenderer>();
                    if (mr != null) mr.enabled = true;
                }
                if (player.state != null)
                    player.state.LockStateChanges = false;
            }
            catch { }
        }
        // Logged once after all players are processed.
        Plugin.Log.LogWarning(reason);
    }

    // Fishing ------------------------------------------------------------

    public static IEnumerable<CodeInstruction> FishingTwoPlayerCount_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var codes = new List<CodeInstruction>(instructions);
        var playersCountGetter = AccessTools.PropertyGetter(typeof(List<PlayerFarming>), "Count");
        var clampMethod = AccessTools.Method(typeof(Patches), nameof(GetFishingParticipantCount));
        var playersCountField = AccessTools.Field(typeof(PlayerFarming), nameof(PlayerFarming.playersCount));
        var staticCountMethod = AccessTools.Method(typeof(Patches), nameof(GetFishingParticipantStaticCount));
        for (int i = 0; i < codes.Count; i++)
        {
            var code = codes[i];
            // Each call to List<PlayerFarming>.Count is swapped for a static call taking the list.
            // The list already on the stack becomes its argument, so the stack shape stays the
            // same.
            if (playersCountGetter != null && clampMethod != null && code.Calls(playersCountGetter))
            {
                codes[i] = new CodeInstruction(OpCodes.Call, clampMethod);
                continue;
            }
            // A load of the static playersCount field becomes a call with no arguments that pushes
            // an int, again leaving the stack shape unchanged.
            if (playersCountField != null && staticCountMethod != null
                && code.opcode == OpCodes.Ldsfld && Equals(code.operand, playersCountField))
            {
                codes[i] = new CodeInstruction(OpCodes.Call, staticCountMethod);
            }
        }
        return codes;
    }

    public static int GetFishingParticipantCount(List<PlayerFarming> players)
    {
        if (players == null) return 0;
        // A null list counts as 0; otherwise the count is capped, e.g. 4 players give 2 and 1
        // player gives 1.
        return Mathf.Min(players.Count, 2);
    }

    public static int GetFishingParticipantStaticCount()
    {
        int staticCount = PlayerFarming.playersCount;
        if (PlayerFarming.players != null)
            staticCount = Mathf.Max(staticCount, PlayerFarming.players.Count);
        // The larger of the two counts is capped: playersCount 3 with 4 listed players gives 2.
        return Mathf.Min(staticCount, 2);
    }

    /// <summary>
    /// Limit the global player list to two players while the patched fishing
    /// method runs and restore the original list in the Finalizer.
    /// </summary>
    public static void FishingTwoPlayerScope_Prefix()
    {
        BeginTwoPlayerListScope("fishing");
    }

    public static Exception FishingTwoPlayerScope_Finalizer(Exception __exception)
    {
        // The scope is popped before the exception check, so the list is restored even when the
        // fishing method throws.
        EndTwoPlayerListScope();
        return FishingBounds_Finalizer(__exception);
    }

    /// <summary>
    /// Limit the global player list to two players while the patched temple
    /// altar method runs; restoring from the Finalizer prevents an exception
    /// from leaving the extra players removed from the list.
    /// </summary>
    public static void TempleAltarTwoPlayerScope_Prefix()
    {
        BeginTwoPlayerListScope("temple altar");
    }

    public static Exception TempleAltarTwoPlayerScope_Finalizer(Exception __exception)
    {
        EndTwoPlayerListScope();
        // After the list is restored, every exception from the altar method is logged and
        // swallowed.
        if (__exception == null) return null;
        Plugin.Log.LogWarning($"[MP] Suppressed temple altar presentation exception: {__exception.GetType().Name}: {__exception.Message}");
        return null;
    }

    /// <summary>
    /// Snapshot for one scope: the count to write back and the players taken out of the list.
    /// </summary>
    private sealed class PlayerListScopeState
    {
        public int SavedPlayersCount;
        public List<PlayerFarming> HiddenPlayers;
    }

    private static void BeginTwoPlayerListScope(string reason)
    {
        // The state is pushed even if trimming fails, so each Begin is matched by exactly one End
        // pop.
        var state = new PlayerListScopeState { SavedPlayersCount = PlayerFarming.playersCount };
        try
        {
            // Players from index 2 onward are copied, then removed. A nested scope sees a list
            // already cut to two and records no hidden players.
            if (PlayerFarming.players != null && PlayerFarming.players.Count > 2)
            {
                state.HiddenPlayers = new List<PlayerFarming>(PlayerFarming.players.Count - 2);
                for (int i = 2; i < PlayerFarming.players.Count; i++)
                    state.HiddenPlayers.Add(PlayerFarming.players[i]);
                PlayerFarming.players.RemoveRange(2, PlayerFarming.players.Count - 2);
            }
            // The static count is only lowered, never raised.
            if (PlayerFarming.playersCount > 2) PlayerFarming.playersCount = 2;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[MP] Failed to limit {reason} player list: {e.Message}");
        }
        _twoPlayerListScopes.Push(state);
    }

    private static void EndTwoPlayerListScope()
    {
        // An End without a matching Begin does nothing.
        if (_twoPlayerListScopes.Count == 0) return;
        var state = _twoPlayerListScopes.Pop();
        try
        {
            if (PlayerFarming.players != null && state.HiddenPlayers != null)
            {
                for (int i = 0; i < state.HiddenPlayers.Count; i++)
                {
                    var hidden = state.HiddenPlayers[i];
                    // Hidden players are appended at the end in their saved order, and any player
                    // already back in the list is skipped so nobody appears twice.
                    if (hidden != null && !PlayerFarming.players.Contains(hidden))
                        PlayerFarming.players.Add(hidden);
                }
            }
            // The saved count is written back even if it changed while the scope was open.
            PlayerFarming.playersCount = state.SavedPlayersCount;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[MP] Failed to restore scoped player list: {e.Message}");
        }
    }

    public static bool InteractionFishing_BlockExtraPlayers_Prefix(StateMachine state)
    {
        PlayerFarming farmer = null;
        try { farmer = state != null ? state.GetComponent<PlayerFarming>() : null; }
        catch { }
        // When the state has no PlayerFarming, or there is no list, the original interaction runs.
        if (farmer == null || PlayerFarming.players == null) return true;

        int idx = PlayerFarming.players.IndexOf(farmer);
        // Both the list position and playerID must be below 2. A player not in the list (index -1)
        // passes on its ID alone, while playerID 2 at index 2 is blocked and the interaction is
        // skipped.
        if (idx < 2 && farmer.playerID < 2) return true;

        Plugin.Log.LogInfo($"[MP] Ignored fishing interaction for unsupported playerID={farmer.playerID} index={idx}");
        return false;
    }

    public static Exception FishingBounds_Finalizer(Exception __exception)
    {
        if (__exception == null) return null;
        if (!(__exception is IndexOutOfRangeException)) return __exception;

        // The static flag limits the warning to one per session, though every such exception is
        // still swallowed.
        if (!_loggedFishingBoundsSuppressed)
        {
            _loggedFishingBoundsSuppressed = true;
            Plugin.Log.LogWarning("[MP] Suppressed fishing two-slot bounds exception");
        }
        return null;
    }

    // Temple altar -------------------------------------------------------

    public static void TempleAltar_OnInteract_Postfix(Interaction_TempleAltar __instance)
    {
        QueueTempleExtraRelease(__instance, "OnInteract");
    }

    public static bool TempleAltar_TryOnboardSin_Prefix(
        Interaction_TempleAltar __instance,
        System.Action callback,
        ref IEnumerator __result)
    {
        // Outside co-op, or with two or fewer players, the original onboarding runs. Otherwise
        // __result is set to the replacement routine and the original is skipped.
        if (!ShouldUseCoopSafeSinOnboarding()) return true;

        __result = TempleAltarCoopSafeSinOnboardingRoutine(__instance, callback);
        Plugin.Log.LogWarning("[MP] Replaced temple sin onboarding cinematic for 3+ player coop");
        return false;
    }

    private static IEnumerator TempleAltarCoopSafeSinOnboardingRoutine(Interaction_TempleAltar altar, System.Action callback)
    {
        // Waits for the end of the frame, then until any running conversation ends, before
        // deciding anything.
        yield return new WaitForEndOfFrame();
        while (MMConversation.isPlaying) yield return null;

        // When the onboarding conditions are not met, the caller's callback is invoked directly
        // and the routine ends.
        if (!WillTempleSinOnboardingRun())
        {
            callback?.Invoke();
            yield break;
        }

        try
        {
            // Unpauses time and the simulation, lets pause through, blocks menus, and marks the
            // pleasure doctrine as revealed and enabled so the ritual can open.
            Time.timeScale = 1f;
            SimulationManager.UnPause();
            UIManager.Instance.ForceBlockPause = false;
            UIManager.Instance.ForceBlockMenus = true;
            DataManager.Instance.PleasureRevealed = true;
            DataManager.Instance.PleasureDoctrineEnabled = true;

            // Sin onboarding is chosen when unlocked, discipline onboarding otherwise. Its
            // cooldown is cleared and it is written into the altar's force-ritual field by
            // reflection.
            UpgradeSystem.Type ritual = UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_SinOnboarding)
                ? UpgradeSystem.Type.Ritual_SinOnboarding
                : UpgradeSystem.Type.Ritual_DisciplineOnboarding;
            UpgradeSystem.ClearCooldown(ritual);
            if (_templeAltarForceRitualField != null && altar != null)
                _templeAltarForceRitualField.SetValue(altar, ritual);

            Plugin.Log.LogWarning($"[MP] Skipped fragile sin onboarding cinematic; opening forced ritual {ritual}");
            // When DoRitual is reached, the callback is not invoked here; it runs only with no
            // altar or after an exception.
            if (altar != null)
                altar.DoRitual();
            else
                callback?.Invoke();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[MP] Coop-safe sin onboarding handoff failed: {e.GetType().Name}: {e.Message}");
            callback?.Invoke();
        }
    }

    private static bool ShouldUseCoopSafeSinOnboarding()
    {
        if (!CoopManager.CoopActive) return false;
        // The larger of the static count and the list length is used: playersCount 2 with 3 listed
        // players gives true.
        int count = PlayerFarming.playersCount;
        if (PlayerFarming.players != null)
            count = Mathf.Max(count, PlayerFarming.players.Count);
        return count > 2;
    }

    public static void TempleAltar_DoCancel_Postfix(Interaction_TempleAltar __instance)
    {
        QueueTempleCancelExitCheck(__instance, "DoCancel");
    }

    public static void TempleAltar_CancelCleanup_Postfix(Interaction_TempleAltar __instance)
    {
        QueueTemplePresentationNormalize(__instance, "DoCancel.cleanup");
    }

    public static Exception TempleAltar_Finalizer(Exception __exception, Interaction_TempleAltar __instance)
    {
        // Every exception is swallowed after the exit state is recovered, with the exception type
        // name added to the reason.
        if (__exception == null) return null;

        RecoverTempleAltarExitState(__instance, "exception:" + __exception.GetType().Name);
        Plugin.Log.LogWarning($"[MP] Suppressed temple altar exception: {__exception.GetType().Name}: {__exception.Message}");
        return null;
    }

    private static void QueueTempleExtraRelease(Interaction_TempleAltar altar, string reason)
    {
        // The static deadline lets only one release routine run at a time across all altars. It is
        // set inside the routine, so it only takes effect once the coroutine starts, and it runs
        // out with the routine's waits, so a routine stopped with its altar blocks no later one.
        if (altar == null || Time.realtimeSinceStartup < _templeExtraReleaseQueuedUntil || !HasExtraTemplePlayers()) return;
        // The coroutine runs on the altar, so it stops if the altar object goes away.
        try { altar.StartCoroutine(TempleExtraReleaseRoutine(reason)); }
        catch (Exception e) { Plugin.Log.LogWarning($"[MP] Failed to queue temple extra-player release: {e.Message}"); }
    }

    private static IEnumerator TempleExtraReleaseRoutine(string reason)
    {
        // The deadline covers both waits: initial delay plus 0.45 seconds. There are two release
        // passes, "stage" after the initial delay and "settle" 0.45 seconds later, and the
        // deadline is cleared at the end.
        _templeExtraReleaseQueuedUntil = Time.realtimeSinceStartup + DelayedReviveRespawnInitialDelay + 0.45f;
        yield return new WaitForSecondsRealtime(DelayedReviveRespawnInitialDelay);
        ReleaseTempleExtraPlayers(reason + ".stage");
        yield return new WaitForSecondsRealtime(0.45f);
        ReleaseTempleExtraPlayers(reason + ".settle");
        _templeExtraReleaseQueuedUntil = 0f;
    }

    private static void QueueTempleCancelExitCheck(Interaction_TempleAltar altar, string reason)
    {
        if (altar == null) return;
        try { altar.StartCoroutine(TempleCancelExitCheckRoutine(altar, reason)); }
        catch (Exception e) { Plugin.Log.LogWarning($"[MP] Failed to queue temple cancel exit check: {e.Message}"); }
    }

    private static IEnumerator TempleCancelExitCheckRoutine(Interaction_TempleAltar altar, string reason)
    {
        // A first release runs 0.25 seconds after the cancel.
        yield return new WaitForSecondsRealtime(0.25f);
        ReleaseTempleExtraPlayers(reason + ".early");

        // While the flow stays active, extra players are released every 0.25 seconds of unscaled
        // time, for up to 12 seconds.
        float waitUntil = Time.unscaledTime + 12f;
        while (IsTempleSinOrConversationFlowActive() && Time.unscaledTime < waitUntil)
        {
            ReleaseTempleExtraPlayers(reason + ".conversation");
            yield return new WaitForSecondsRealtime(0.25f);
        }

        // Watchdog branch: the conversation is force-closed, sessions are recovered, and after one
        // poll interval the exit state is recovered and the presentation normalized.
        if (IsTempleSinOrConversationFlowActive())
        {
            Plugin.Log.LogWarning($"[MP] Temple conversation did not finish after 12 seconds; applying automatic recovery ({reason})");
            CoopEmergencyEscape.TryForceCloseConversation("temple altar watchdog");
            CoopConversationSession.EmergencyRecoverAll();
            yield return new WaitForSecondsRealtime(DelayedReviveRespawnPollInterval);
            RecoverTempleAltarExitState(altar, reason + ".watchdog");
            NormalizeTemplePresentation(reason + ".watchdog");
            yield break;
        }

        // After the delay, an inactive flow leads either to exit recovery when the altar still
        // needs it, or to a 2.5 second town-event recovery plus normalizing. If the flow is active
        // again, nothing happens.
        yield return new WaitForSecondsRealtime(DelayedReviveRespawnInitialDelay);
        if (!IsTempleSinOrConversationFlowActive() && NeedsTempleExitRecovery(altar))
        {
            RecoverTempleAltarExitState(altar, reason + ".delayed");
        }
        else if (!IsTempleSinOrConversationFlowActive())
        {
            CoopConversationSession.BeginTownEventRecovery(2.5f, "temple altar " + reason);
            NormalizeTemplePresentation(reason + ".completed");
        }
    }

    private static void QueueTemplePresentationNormalize(Interaction_TempleAltar altar, string reason)
    {
        if (altar == null) return;
        try { altar.StartCoroutine(TemplePresentationNormalizeRoutine(reason)); }
        catch (Exception e) { Plugin.Log.LogWarning($"[MP] Failed to queue temple presentation normalize: {e.Message}"); }
    }

    private static IEnumerator TemplePresentationNormalizeRoutine(string reason)
    {
        // Two normalize passes: one after the initial delay and one 1.25 seconds later.
        yield return new WaitForSecondsRealtime(DelayedReviveRespawnInitialDelay);
        NormalizeTemplePresentation(reason + ".early");
        yield return new WaitForSecondsRealtime(1.25f);
        NormalizeTemplePresentation(reason + ".late");
    }

    private static void NormalizeTemplePresentation(string reason)
    {
        if (PlayerFarming.players == null) return;
        // Nothing is changed while a conversation, letterbox or pause block is still running.
        if (IsTempleSinOrConversationFlowActive()) return;

        bool repaired = false;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            var p = PlayerFarming.players[i];
            if (p == null || !p.gameObject.activeInHierarchy) continue;

            try
            {
                if (p.Spine != null)
                {
                    // The Spine playback speed is reset for every active player, stuck or not.
                    p.Spine.UseDeltaTime = true;
                    p.Spine.timeScale = 1f;
                }
            }
            catch { }

            if (!IsStuckTempleAnimation(p)) continue;

            try
            {
                // Only an unlocked Idle or SinAltar state is set to Idle here; the branches below
                // handle locked states.
                if (p.state != null && !p.state.LockStateChanges
                    && (p.state.CURRENT_STATE == StateMachine.State.Idle || p.state.CURRENT_STATE == StateMachine.State.SinAltar))
                    p.state.CURRENT_STATE = StateMachine.State.Idle;
            }
            catch { }

            string currentAnim = GetCurrentSpineAnimationName(p);
            try
            {
                // A stuck second-player sermon animation gets its stop animation, with the unlock
                // in that animation's callback. Any other stuck animation is unlocked and set to
                // Idle at once.
                if (!string.IsNullOrEmpty(currentAnim) && currentAnim.IndexOf("sermons/second-player", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    p.CustomAnimationWithCallback("sermons/second-player-stop", false, delegate
                    {
                        try
                        {
                            if (p.state != null)
                            {
                                p.state.LockStateChanges = false;
                                p.state.CURRENT_STATE = StateMachine.State.Idle;
                            }
                        }
                        catch { }
                    });
                    repaired = true;
                }
                else if (p.state != null)
                {
                    p.state.LockStateChanges = false;
                    p.state.CURRENT_STATE = StateMachine.State.Idle;
                    repaired = true;
                }
            }
            catch { }
        }

        // One log line per call, however many players were repaired.
        if (repaired)
            Plugin.Log.LogInfo($"[MP] Normalized stuck temple player animation ({reason})");
    }

    private static string GetCurrentSpineAnimationName(PlayerFarming player)
    {
        try
        {
            if (player == null || player.Spine == null || player.Spine.AnimationState == null) return null;
            // The name comes from track 0; a missing Spine, state, entry or animation, or any
            // exception, gives null.
            return player.Spine.AnimationState.GetCurrent(0)?.Animation?.Name;
        }
        catch { return null; }
    }

    private static bool IsStuckTempleAnimation(PlayerFarming player)
    {
        try
        {
            string name = GetCurrentSpineAnimationName(player);
            if (string.IsNullOrEmpty(name)) return false;
            // Case-insensitive substring match on the two animation families the altar flow uses.
            return name.IndexOf("sermons/second-player", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("rituals/sin-onboarding", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    private static bool HasExtraTemplePlayers()
    {
        if (PlayerFarming.players == null) return false;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            if (IsExtraTemplePlayer(PlayerFarming.players[i])) return true;
        return false;
    }

    private static bool IsExtraTemplePlayer(PlayerFarming player)
    {
        // List position is not checked: any non-Lamb player with playerID 2 or more counts.
        return player != null && !player.isLamb && player.playerID >= 2;
    }

    private static void ReleaseTempleExtraPlayers(string reason)
    {
        if (PlayerFarming.players == null) return;
        bool repaired = false;

        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            var player = PlayerFarming.players[i];
            // Inactive objects are skipped, and each step below has its own try so one failure
            // does not block the rest.
            if (!IsExtraTemplePlayer(player) || !player.gameObject.activeInHierarchy) continue;

            bool changed = false;
            try
            {
                if (player.GoToAndStopping)
                {
                    player.GoToAndStopping = false;
                    changed = true;
                }
            }
            catch { }
            try
            {
                if (player.Spine != null)
                {
                    player.Spine.UseDeltaTime = true;
                    player.Spine.timeScale = 1f;
                }
            }
            catch { }
            try
            {
                if (player.state != null)
                {
                    if (player.state.LockStateChanges)
                    {
                        player.state.LockStateChanges = false;
                        changed = true;
                    }
                    // Altar, prayer and custom-animation states are reset to Idle. Only flag and
                    // state changes count toward the log; the Spine reset does not.
                    StateMachine.State state = player.state.CURRENT_STATE;
                    if (state == StateMachine.State.SinAltar
                        || state == StateMachine.State.CustomAnimation
                        || state == StateMachine.State.InteractingPrayer
                        || state == StateMachine.State.InGoToPrayer
                        || state == StateMachine.State.SinAltar)
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                        changed = true;
                    }
                }
            }
            catch { }

            repaired |= changed;
        }

        if (repaired)
            Plugin.Log.LogInfo($"[MP8] Released extra players from temple staging state ({reason})");
    }

    private static bool IsTempleSinOrConversationFlowActive()
    {
        try
        {
            // Any one of conversation, letterbox or UI pause block counts as active; an exception
            // in a check counts as inactive.
            if (MMConversation.isPlaying || LetterBox.IsPlaying) return true;
        }
        catch { }

        try
        {
            UIManager ui = UIManager.Instance;
            if (ui != null && ui.ForceBlockPause) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// True while the temple cannot be left: the altar is activated, activating or holds a frozen
    /// co-op player, or the sin/sermon flow at the altar (conversation, letterbox, blocked pause) runs.
    /// </summary>
    internal static bool IsTempleBusyForExit()
    {
        // Only the first altar FindObjectOfType returns is checked; with no altar in the scene,
        // the temple is never busy.
        Interaction_TempleAltar altar = UnityEngine.Object.FindObjectOfType<Interaction_TempleAltar>();
        if (altar == null) return false;
        if (GetBoolField(_templeAltarActivatedField, altar) || GetBoolField(_templeAltarActivatingField, altar)
            || GetBoolField(_templeAltarCoopPlayerFrozenField, altar))
            return true;
        return IsTempleSinOrConversationFlowActive();
    }

    private static bool WillTempleSinOnboardingRun()
    {
        try
        {
            if (DataManager.Instance == null) return false;
            // Onboarding needs all of: at least three completed bosses, the pleasure doctrine not
            // already revealed alongside a known onboarding ritual, a follower queued for the
            // sermon, and the sermon ritual unlocked. Missing data or any exception gives false.
            bool ritualKnown = UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_SinOnboarding)
                || UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_DisciplineOnboarding);
            bool pleasureRevealed = DataManager.Instance.PleasureRevealed && ritualKnown;
            if (DataManager.Instance.BossesCompleted == null || DataManager.Instance.BossesCompleted.Count < 3) return false;
            if (pleasureRevealed) return false;
            if (Ritual.FollowerToAttendSermon == null || Ritual.FollowerToAttendSermon.Count <= 0) return false;
            return UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_Sermon);
        }
        catch { return false; }
    }

    private static bool NeedsTempleExitRecovery(Interaction_TempleAltar altar)
    {
        // Any single sign means recovery is needed: zero time scale, blocked menus or saving,
        // disabled player camera look, a set altar flag, or a locked extra player. Each check is
        // guarded separately.
        try { if (Mathf.Approximately(Time.timeScale, 0f)) return true; }
        catch { }
        try
        {
            UIManager ui = UIManager.Instance;
            if (ui != null)
            {
                if (ui.ForceBlockMenus || ui.ForceDisableSaving)
                    return true;
            }
        }
        catch { }
        try
        {
            GameManager gm = GameManager.GetInstance();
            if (gm != null && gm.CamFollowTarget != null && gm.CamFollowTarget.DisablePlayerLook)
                return true;
        }
        catch { }
        if (GetBoolField(_templeAltarActivatedField, altar) || GetBoolField(_templeAltarActivatingField, altar)
            || GetBoolField(_templeAltarCoopPlayerFrozenField, altar))
            return true;
        return HasLockedExtraTemplePlayer();
    }
}
