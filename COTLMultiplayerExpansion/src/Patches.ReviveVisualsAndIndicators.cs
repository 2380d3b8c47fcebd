/*
 * Restores revived or wrongly downed co-op goats to a live, awake, visible state, tints extra
 * goats and their HUD and follower indicators per slot, places off-screen pointer widgets for
 * extra players, and keeps Rewired input and the desired extra slots in step with the active
 * players. ForceReviveVisualState is the full reset: health flags, controller timers, state
 * machine, optional skin refresh and Spine playback, ending in EnsureExtraSpawnStateUnlocked.
 * PostReviveHardResetRoutine polls one slot over up to 18 ticks, repeating that reset until the
 * player stays settled, then removes the slot from _postReviveHardResetSlots.
 * ClearFalseKnockedOutState finds a knocked-out flag on a player with positive HP and hands the
 * player to QueuePostReviveHardReset. Number sprites, text images, halo renderers, halo sprites
 * and HUD widget clones are cached per slot in static collections that persist across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Rewired;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <remarks>
        /// Resets revive-related health flags, controller timers and downed
        /// state, optionally re-applies the skin, then makes sure the goat
        /// spine is live and visible before releasing the spawn state lock.
        /// </remarks>
        private static void ForceReviveVisualState(PlayerFarming player, string reason)
        {
            if (player == null) return;
            // Matches "PostRevive:" anywhere in the reason with a case-sensitive ordinal search,
            // so the routine's "PostRevive:{reason}.tickN" reasons always set this.
            bool explicitPostRevive = !string.IsNullOrEmpty(reason) && reason.IndexOf("PostRevive:", StringComparison.Ordinal) >= 0;
            bool needsIdleReset = false;
            bool wasKnockedOut = false;
            bool hadPendingRevive = false;
            // The state, knocked-out flag and revive component are sampled before anything is
            // reset, so the later animation and Idle decisions reflect the state the player
            // arrived in; a throwing read leaves the flag false.
            try { if (player.state != null) needsIdleReset = ShouldForceIdleForSpawnUnlock(player.state.CURRENT_STATE); } catch { }
            try { wasKnockedOut = player.IsKnockedOut; } catch { }
            try
            {
                if (player.health != null)
                {
                    // Runs before the reflected writes below, which go through the cached _health*
                    // field, property and method handles.
                    EnsureHealthReflection(player.health);
                    // HP is only ever raised to the wake value, never lowered: with CurrentHP 0.5
                    // and a wake value of 2 the HP becomes 2, while CurrentHP 4 is left alone.
                    float safeHp = GetReviveWakeHealth(player, reason);
                    if (IsSacrificialReviveFlowReason(reason))
                    {
                        // For sacrificial revive reasons the capacity is raised before the HP
                        // write below.
                        TryRaiseHealthCapacity(player.health, safeHp);
                    }
                    if (player.health.CurrentHP < safeHp) player.health.HP = safeHp;
                    player.health.enabled = true;
                    // All invulnerability-style flags are cleared so the revived goat can take
                    // damage again.
                    TrySetBoolField (_healthInvincibleField, player.health, false);
                    TrySetBoolField (_healthUntouchableField, player.health, false);
                    TrySetBoolField (_healthIgnoreProjectilesField, player.health, false);
                    TrySetBoolProperty (_healthIgnoreProjectilesProperty, player.health, false);
                    // Stasis clearing is optional; if the method handle was not resolved the step
                    // is skipped, and a throw inside it is swallowed.
                    if (_healthClearAllStasisEffectsMethod != null)
                    {
                        try { _healthClearAllStasisEffectsMethod.Invoke (player.health, null); } catch { }
                    }
                }
            }
            catch { }
            // The knocked-out flag is cleared only after health has been restored above.
            try { player.IsKnockedOut = false; } catch { }
            try
            {
                Interaction_CoopRevive reviveEffect = player.GetComponent<Interaction_CoopRevive>();
                // Records whether a revive interaction was still active; disabling it also counts
                // as a reason to reset movement animations below.
                hadPendingRevive = reviveEffect != null && reviveEffect.enabled;
                if (hadPendingRevive)
                {
                    reviveEffect.enabled = false;
                }
            }
            catch { }
            try
            {
                if (player.playerController != null)
                {
                    // Zeroing these controller timers removes any leftover invincibility,
                    // untouchable or projectile-immunity window and its flash counter.
                    TrySetFloatField (_playerControllerInvincibleTimerField, player.playerController, 0f);
                    TrySetFloatField (_playerControllerUntouchableTimerField, player.playerController, 0f);
                    TrySetFloatField (_playerControllerImmuneToProjectilesTimerField, player.playerController, 0f);
                    TrySetIntField (_playerControllerUntouchableTimerFlashField, player.playerController, 0);
                    // A plain call on a healthy, already-idle player with a non-PostRevive reason
                    // leaves the current movement animation untouched.
                    if (needsIdleReset || wasKnockedOut || hadPendingRevive || explicitPostRevive)
                    {
                        player.playerController.ResetSpecificMovementAnimations();
                    }
                }
            }
            catch { }
            try
            {
                if (player.state != null)
                {
                    // Unlocking precedes the state write below.
                    player.state.LockStateChanges = false;
                    var curState = player.state.CURRENT_STATE;
                    bool isFalseDownState = curState == StateMachine.State.Dead || curState == StateMachine.State.GhostAppear;
                    // Dead and GhostAppear are forced to Idle only for explicit post-revive
                    // reasons; otherwise Idle is forced only when the state sampled on entry
                    // qualified, even if it has changed since.
                    if (needsIdleReset || (explicitPostRevive && isFalseDownState)) player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
            }
            catch { }

            // Soft status ticks skip the skin refresh; re-assigning the same
            // Spine skin on every tick makes the extra goats flicker.
            bool refreshVisualSkin = true;
            // Examples: "Status.soft" skips the refresh, "PostRevive:Status.soft.tick2" and
            // "Watchdog.soft" still refresh, and a null or empty reason always refreshes.
            if (!string.IsNullOrEmpty(reason) && reason.IndexOf(".soft", StringComparison.Ordinal) >= 0 && reason.IndexOf("PostRevive:", StringComparison.Ordinal) < 0 && reason.IndexOf("Watchdog", StringComparison.Ordinal) < 0 && reason.IndexOf("WakeKnockedOutPlayer", StringComparison.Ordinal) < 0) refreshVisualSkin = false;
            if (refreshVisualSkin)
            {
                // The one-argument SetSkin overload is tried first; if it throws, the
                // parameterless overload is tried, and a second failure is swallowed.
                try { player.SetSkin(false); }
                catch
                {
                    try { player.SetSkin(); } catch { }
                }
            }

            // Presentation guardrail: after all revive skin/animation resets,
            // make sure the goat spine is live and visible.
            try
            {
                if (player.Spine != null)
                {
                    // Normal time scale and delta-time stepping make the skeleton animate again if
                    // playback was frozen or slowed.
                    player.Spine.timeScale = 1f;
                    player.Spine.UseDeltaTime = true;
                    var spineMeshRenderer = player.Spine.GetComponent<MeshRenderer>();
                    if (spineMeshRenderer != null && !spineMeshRenderer.enabled) spineMeshRenderer.enabled = true;
                    if (player.Spine.skeleton != null && player.Spine.AnimationState != null)
                    {
                        // Applying the animation state now poses the skeleton from its current
                        // tracks immediately instead of waiting for the next update.
                        player.Spine.AnimationState.Apply(player.Spine.skeleton, true);
                    }
                }
            }
            catch { }

            // Runs last, after the state and visual resets above; it acts only on extra players
            // (non-lamb, playerID above 0).
            EnsureExtraSpawnStateUnlocked(player, reason);
        }

        /// <remarks>
        /// Lightweight visual snap to an awake Idle state. Intentionally does
        /// not touch health or renderer enabled flags.
        /// </remarks>
        private static void SnapSpawnedPlayerToAwakeIdle(PlayerFarming player, string reason)
        {
            // Requires a state machine, unlike ForceReviveVisualState, because the Idle write is
            // the core of this snap.
            if (player == null || player.state == null) return;
            try { player.IsKnockedOut = false; } catch { }
            try
            {
                player.state.LockStateChanges = false;
                // Forces Idle whatever the current state is, whereas EnsureExtraSpawnStateUnlocked
                // changes only states that ShouldForceIdleForSpawnUnlock accepts.
                player.state.CURRENT_STATE = StateMachine.State.Idle;
            }
            catch { }
            try { if (player.playerController != null) player.playerController.ResetSpecificMovementAnimations(); } catch { }
            try
            {
                if (player.Spine != null)
                {
                    player.Spine.timeScale = 1f;
                    player.Spine.UseDeltaTime = true;
                    if (player.Spine.AnimationState != null && player.Spine.skeleton != null)
                    {
                        // Poses the skeleton at once so the Idle change is visible this frame.
                        player.Spine.AnimationState.Apply(player.Spine.skeleton, true);
                    }
                }
            }
            catch { }
            Plugin.Log.LogInfo($"[MP] Spawn visual snap to Idle for playerID={player.playerID} ({reason})");
        }

        private static IEnumerator PostReviveHardResetRoutine(int slot, string reason)
        {
            // The finally block removes the slot from _postReviveHardResetSlots when the loop
            // completes or breaks early.
            try
            {
                int settledTicks = 0;
                // At most 18 polls: ticks 0 to 5 wait 0.12 seconds each, and later ticks wait
                // PostReviveRaceGuardPollInterval.
                for (int tick = 0; tick < 18; tick++)
                {
                    // Stops as soon as co-op ends or the manager is gone.
                    if (CoopManager.Instance == null || !CoopManager.CoopActive) break;
                    PlayerFarming candidate = FindActivePlayerBySlot(slot);
                    // A missing player still uses up a tick and neither advances nor resets the
                    // settled count.
                    if (candidate == null)
                    {
                        yield return new WaitForSeconds(0.1f);
                        continue;
                    }

                    bool dirty = NeedsWakeRecovery(candidate) || IsFalseKnockedOutState(candidate);
                    bool keepVisualPulse = !dirty && tick < 6;
                    // Taken together this is "dirty or tick below 6": every early tick resets, and
                    // from tick 6 on only dirty ticks do.
                    if (dirty || tick < 2 || keepVisualPulse)
                    {
                        ForceReviveVisualState(candidate, $"PostRevive:{reason}.tick{tick}");
                    }

                    if (!dirty)
                    {
                        settledTicks++;
                        // Requires six consecutive clean ticks and at least tick 8: a player clean
                        // from the start reaches six at tick 5 but runs on until tick 8; a dirty
                        // tick 7 restarts the count so the earliest exit is tick 13.
                        if (settledTicks >= 6 && tick >= 8) break;
                    }
                    else
                    {
                        // Any dirty tick restarts the clean streak from zero.
                        settledTicks = 0;
                    }

                    yield return new WaitForSeconds(tick < 6 ? 0.12f : PostReviveRaceGuardPollInterval);
                }
            }
            finally
            {
                _postReviveHardResetSlots.Remove(slot);
            }
        }

        private static void EnsureExtraSpawnStateUnlocked(PlayerFarming player, string reason)
        {
            // Player one (the lamb, or playerID 0 or below) is never touched here.
            if (player == null || player.isLamb || player.playerID <= 0 || player.state == null) return;
            // Cleared unconditionally, even when the state itself is left as it is.
            try { player.state.LockStateChanges = false; } catch { }

            // Only clear the obvious spawn/downed states; any other state is
            // left to the vanilla logic.
            try
            {
                if (ShouldForceIdleForSpawnUnlock(player.state.CURRENT_STATE))
                {
                    // Only states accepted by ShouldForceIdleForSpawnUnlock are replaced with Idle
                    // and logged.
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                    Plugin.Log.LogInfo($"[MP] Restored spawn state to Idle for playerID={player.playerID} ({reason})");
                }
            }
            catch { }
        }

        private static void EnsureAllExtraPlayersUnlocked(string reason)
        {
            if (PlayerFarming.players == null) return;
            foreach (var pfp in PlayerFarming.players)
            {
                // Players that are inactive in the hierarchy are skipped.
                if (pfp == null || pfp.gameObject == null || !pfp.gameObject.activeInHierarchy) continue;
                EnsureExtraSpawnStateUnlocked(pfp, reason);
            }
        }

        private static bool IsFalseKnockedOutState(PlayerFarming player)
        {
            if (player == null) return false;
            try
            {
                // Zero or negative HP means a real down, so it is never reported as false.
                if (player.health == null || player.health.CurrentHP <= 0f) return false;
                // Downed states that IsLikelyLegitDownedState accepts are excluded before the flag
                // and state checks.
                if (IsLikelyLegitDownedState(player)) return false;
                if (player.IsKnockedOut) return true;
                // Either the knocked-out flag or a KnockOut machine state alone is enough; any
                // exception counts as not false.
                if (player.state != null && player.state.CURRENT_STATE == StateMachine.State.KnockOut) return true;
                return false;
            }
            catch { return false; }
        }

        private static void ClearFalseKnockedOutState(PlayerFarming player, string reason)
        {
            // Does nothing for players that are really down or already up.
            if (!IsFalseKnockedOutState(player)) return;

            player.IsKnockedOut = false;
            EnsureExtraSpawnStateUnlocked(player, reason);
            // Beyond clearing the flag and unlocking state, the player is queued for the repeated
            // post-revive reset.
            QueuePostReviveHardReset(player, reason);
            Plugin.Log.LogInfo($"[MP] Cleared false downed flag for playerID={player.playerID} ({reason})");
        }

        private static void ClearFalseKnockedOutStatesForAll(string reason)
        {
            if (PlayerFarming.players == null) return;
            foreach (var pfp in PlayerFarming.players)
            {
                // Inactive players are skipped, and each remaining player is checked on its own.
                if (pfp == null || pfp.gameObject == null || !pfp.gameObject.activeInHierarchy) continue;
                ClearFalseKnockedOutState(pfp, reason);
            }
        }

        // ---------- Skin colours ----------
        public static void SetSkin_Recolor(PlayerFarming __instance)
        {
            // The lamb keeps its vanilla colours and gets no indicator changes.
            if (__instance.isLamb) { return; }

            int pid = __instance.playerID;
            if (pid <= 0) { return; }

            // The whole skeleton is tinted with GoatColors[pid] unless a custom Spine colour must
            // be kept; ApplyIndicator still runs when the tint is skipped or pid is past the
            // colour table.
            if (pid < Plugin.GoatColors.Length && !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(__instance) && __instance.Spine != null && __instance.Spine.skeleton != null)
            {
                __instance.Spine.skeleton.R = Plugin.GoatColors[pid].r;
                __instance.Spine.skeleton.G = Plugin.GoatColors[pid].g;
                __instance.Spine.skeleton.B = Plugin.GoatColors[pid].b;
                __instance.Spine.skeleton.A = Plugin.GoatColors[pid].a;
            }

            ApplyIndicator(__instance, pid);
        }

        static void ApplyIndicator(PlayerFarming player, int slot)
        {
            // Slots without an indicator colour are left unchanged.
            if (slot >= Plugin.IndicatorColors.Length) { return; }
            Color col  = Plugin.IndicatorColors[slot];
            // The label is one-based: slot 2 shows "3".
            string num = (slot + 1).ToString();

            // ── Co-op indicator icon ────────────────────────────────────────
            var hud = player.hudHearts;
            // A HUD owned by another player is ignored, so this player's icon colours never land
            // on it.
            if (hud != null && hud.playerFarming != player) hud = null;
            if (hud != null && hud.coopIndicatorIcon != null)
            {
                var icon = hud.coopIndicatorIcon;
                if (icon.GoatImage != null) icon.GoatImage.color = col;
                if (icon.UserName  != null) icon.UserName.text   = num;
            }

            // ── Players 3-8 ─────────────────────────────────────────────────
            if (slot < 2) return;

            // Faith ammo UI recolour.
            if (hud != null && hud.faithAmmo != null)
            {
                // The faith bar colour is the indicator colour moved 5% toward white.
                Color lighter = Color.Lerp(col, Color.white, 0.05f);

                // The follower indicator is hidden when the camera contains this player's camera
                // bone and the follow distance is under 31.85; nothing here re-enables it.
                if (GameManager.GetInstance().CameraContains(player.CameraBone) &&
                    GameManager.GetInstance().CamFollowTarget.targetDistance < 31.85f)
                {
                    if (player.CoopIndicatorGoat != null)
                        player.CoopIndicatorGoat.SetActive(false);
                }

                // Find FaithBarContainer by name.
                Transform faithBarContainer = null;
                // The search includes inactive children and stops at the first match.
                foreach (Transform t in hud.faithAmmo.GetComponentsInChildren<Transform>(true))
                {
                    if (t.gameObject.name == "FaithBarContainer") { faithBarContainer = t; break; }
                }

                if (faithBarContainer != null)
                {
                    // Recolour all Image components under it except the effect layers.
                    foreach (Image img in faithBarContainer.GetComponentsInChildren<Image>(true))
                    {
                        // Effect and progress layers matched by exact name keep their own colours;
                        // every other Image under the container is tinted.
                        string n = img.gameObject.name;
                        // Skip: Glow, Goop, LoseFaithFeedback, GainFaithFeedback, RedGlow, FaithProgressBar, FaithProgressBar (1), White flash
                        if (n == "Glow" || n == "Goop" || n == "LoseFaithFeedback" ||
                            n == "GainFaithFeedback" || n == "RedGlow" ||
                            n == "FaithProgressBar" || n == "FaithProgressBar (1)" ||
                            n == "White flash") continue;
                        img.color = lighter;
                    }
                }

                // Goat component on FaithAmmo recolour
                foreach (Transform t in hud.faithAmmo.GetComponentsInChildren<Transform>(true))
                {
                    // Every child named "Goat" is tinted, not just the first.
                    if (t.gameObject.name == "Goat")
                    {
                        var goatImg = t.GetComponent<Image>();
                        if (goatImg != null) goatImg.color = lighter;
                    }
                }
            }

            // Players 3-8 follower indicator
            if (slot < 2 || player.CoopIndicatorGoat == null) return;

            foreach (var img in player.CoopIndicatorGoat.GetComponentsInChildren<Image>(true))
            {
                // Images named "Text (1)" are excluded from the tint.
                if (img.gameObject.name != "Text (1)")
                    img.color = col;
            }
            foreach (var sr in player.CoopIndicatorGoat.GetComponentsInChildren<SpriteRenderer>(true))
                sr.color = col;
            foreach (var ske in player.CoopIndicatorGoat.GetComponentsInChildren<SkeletonGraphic>(true))
                ske.color = col;

            // Replace the number image
            if (!_cachedTextImages.TryGetValue(slot, out var textImg) || textImg == null)
            {
                _cachedTextImages.Remove(slot);
                foreach (var t in player.CoopIndicatorGoat.GetComponentsInChildren<Transform>(true))
                {
                    // The first transform whose name contains "Text" and carries an Image is
                    // cached for this slot.
                    if (t.gameObject.name.Contains("Text"))
                    {
                        var img = t.GetComponent<Image>();
                        if (img != null) { _cachedTextImages[slot] = img; textImg = img; break; }
                    }
                }
            }
            // Re-reads the cache; with no matching Image found the number sprite step is skipped.
            if (!_cachedTextImages.TryGetValue(slot, out textImg) || textImg == null) return;

            if (!_cachedSprites.TryGetValue(slot, out var newSprite) || newSprite == null)
            {
                // Build the number sprite from a PNG beside the plugin, or from
                // a generated texture when no PNG is found.
                var orig     = textImg.sprite;
                float ppu    = orig != null ? orig.pixelsPerUnit : 100f;
                // The badge uses 12% of the original sprite's pixels-per-unit, or 12 when there is
                // no original sprite.
                float badgePpu = ppu * 0.12f;

                string dllDir  = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                // The PNG is looked up beside the plugin assembly under the one-based number, such
                // as "3.png" for slot 2.
                string pngPath = System.IO.Path.Combine(dllDir, num + ".png");
                Texture2D tex  = null;
                if (System.IO.File.Exists(pngPath))
                {
                    try
                    {
                        tex = LoadPNG(pngPath);
                        if (tex != null) Plugin.Log.LogInfo($"[MP] Loaded PNG sprite: {pngPath} {tex.width}x{tex.height}");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"[MP] Failed to load PNG {pngPath}: {ex.Message}");
                        tex = null;
                    }
                }
                if (tex == null)
                {
                    // The generated texture takes the original sprite's rect size, or 32 by 32
                    // without one.
                    int ow = orig != null ? (int)orig.rect.width  : 32;
                    int oh = orig != null ? (int)orig.rect.height : 32;
                    tex = BuildNumberTexture(num, ow, oh);
                    Plugin.Log.LogInfo($"[MP] Using generated texture {ow}x{oh} (no PNG found at {pngPath})");
                }

                // The sprite covers the whole texture with a centred pivot.
                newSprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    badgePpu);
                // Cached per slot, so each number texture is loaded or generated once.
                _cachedSprites[slot] = newSprite;
            }

            // The sprite, colour and enabled state are written only when a different sprite is
            // shown.
            if (textImg.sprite != newSprite)
            {
                textImg.sprite = newSprite;
                textImg.color  = Color.white;
                textImg.enabled = true;
            }
        }

        // ---------- SpriteRenderer halo replacement ----------
        // Look for a SpriteRenderer on the CoopIndicatorGoat root itself (not in children)
        private static SpriteRenderer FindHaloSR(PlayerFarming player, int slot)
        {
            // Only a live cached renderer is reused.
            if (_cachedHaloSR.TryGetValue(slot, out var cachedSR) && cachedSR != null) return cachedSR;
            if (player.CoopIndicatorGoat == null) return null;

            // A missing renderer is not cached, so the lookup repeats on later calls.
            var sr = player.CoopIndicatorGoat.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                _cachedHaloSR[slot] = sr;
                Plugin.Log.LogInfo($"[MP] Found halo SR on CoopIndicatorGoat root, slot={slot}");
            }
            return sr;
        }

        private static Sprite GetHaloSprite(int slot)
        {
            if (_cachedHaloSprites.TryGetValue(slot, out var cachedSprite) && cachedSprite != null) return cachedSprite;
            // Slots without an entry in _haloSpriteNames have no halo sprite.
            if (!_haloSpriteNames.TryGetValue(slot, out var fileName)) return null;

            string pngPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), fileName);
            // A missing file logs a warning and is not cached, so each call checks again.
            if (!System.IO.File.Exists(pngPath))
            {
                Plugin.Log.LogWarning($"[MP] Halo PNG not found: {pngPath}");
                return null;
            }

            try
            {
                Texture2D tex = LoadPNG(pngPath);
                if (tex == null) return null;

                // Halo sprites use a fixed 100 pixels per unit, unlike the number badge.
                float ppu = 100f;
                var haloSprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    ppu);
                // Only successful loads are cached; failures return null and are retried later.
                _cachedHaloSprites[slot] = haloSprite;
                Plugin.Log.LogInfo($"[MP] Loaded halo sprite: {fileName} {tex.width}x{tex.height} ppu={ppu}");
                return haloSprite;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MP] Failed to load halo PNG {pngPath}: {ex.Message}");
                return null;
            }
        }

        // ------------------------------------------------------------------ //
        //  HUD Update - player 2-8 widgets                                    //
        // ------------------------------------------------------------------ //
        public static void HUD_Update(HUD_Manager __instance)
        {
            // Skip the extra widget work with fewer than two players or while
            // the cutscene letterbox is playing.
            if (PlayerFarming.playersCount < 2 || LetterBox.IsPlaying) return;

            // Vanilla player-two widget fields.
            var p2f = typeof(HUD_Manager).GetField("_playerTwoWidget",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Both private fields are looked up by reflection on every call; if either is missing,
            // the extra widgets are left alone.
            var p2af = typeof(HUD_Manager).GetField("_playerTwoArrow",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (p2f == null || p2af == null) return;

            var p2  = p2f.GetValue(__instance);  var p2w = p2 as Image;
            var p2a = p2af.GetValue(__instance); var p2arrow = p2a as RectTransform;

            if (p2w == null || p2arrow == null) return;

            // The vanilla player-two widget is hidden so only the per-slot clones show.
            p2w.gameObject.SetActive(false);

            // Slot 0 is skipped; slots 1 to MAX_PLAYERS - 1 each get their own widget.
            for (int i = 1; i < Plugin.MAX_PLAYERS; i++)
            {
                if (_playerWidgets[i] == null)
                {
                    // Clones are made once per slot under the vanilla parents, tinted with that
                    // slot's indicator colour and start hidden.
                    _playerWidgets[i] = UnityEngine.Object.Instantiate(p2w,    p2w.transform.parent);
                    _playerArrows[i]  = UnityEngine.Object.Instantiate(p2arrow, p2arrow.transform.parent);
                    _playerWidgets[i].color = Plugin.IndicatorColors[i];
                    _playerWidgets[i].gameObject.SetActive(false);
                }
                UpdateExtraPlayerWidget(_playerWidgets[i], _playerArrows[i], i);
            }
        }

        static void UpdateExtraPlayerWidget(Image widget, RectTransform arrow, int slot)
        {
            if (widget == null || arrow == null) return;

            PlayerFarming target = null;
            // The widget follows the first player whose playerID matches the slot.
            foreach (var pl in PlayerFarming.players)
                if (pl != null && pl.playerID == slot) { target = pl; break; }

            if (target == null) { widget.gameObject.SetActive(false); return; }

            // A negative screen z means the target is behind the camera.
            var screenPos = CameraManager.instance.CameraRef.WorldToScreenPoint(target.transform.position);
            bool offscreen = screenPos.z < 0
                || screenPos.x < 0 || screenPos.x > Screen.width
                || screenPos.y < 0 || screenPos.y > Screen.height;

            // Also show the widget when the other goat is on screen but more
            // than 15 units away from the main player.
            if (!offscreen && PlayerFarming.Instance != null && Vector3.Distance(PlayerFarming.Instance.transform.position, target.transform.position) > 15f)
                offscreen = true;

            widget.gameObject.SetActive(offscreen);

            if (offscreen)
            {
                // Behind-camera positions are mirrored: with a 1920-pixel-wide screen, x 300
                // becomes 1620, so the widget appears on the correct side.
                if (screenPos.z < 0) { screenPos.x = Screen.width - screenPos.x; screenPos.y = Screen.height - screenPos.y; }
                // Clamping keeps the widget 60 pixels inside every edge: x -200 becomes 60, and x
                // 2000 on a 1920 screen becomes 1860.
                const int PADDING = 60;
                widget.transform.position = new Vector3(
                    Mathf.Clamp(screenPos.x, PADDING, Screen.width  - PADDING),
                    Mathf.Clamp(screenPos.y, PADDING, Screen.height - PADDING),
                    0f
                );
                // The arrow sits on the clamped widget and points from it toward the real screen
                // position, in the screen plane.
                arrow.position = widget.transform.position;
                // The arrow points from the clamped widget toward the unclamped target position.
                Vector3 toTarget = screenPos - widget.transform.position;
                toTarget.z = 0f;
                arrow.up = toTarget;

                // Distance-based scale: 50% at 30 units, 100% at 0 units
                if (PlayerFarming.Instance != null)
                {
                    float dist  = Vector3.Distance(PlayerFarming.Instance.transform.position, target.transform.position);
                    // Scale falls linearly from 1 at zero distance to 0.5 at 30 units and stays
                    // 0.5 beyond: 15 units gives 0.75.
                    float scale = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(dist / 30f));
                    widget.transform.localScale = Vector3.one * scale;
                }
            }
        }

        // ------------------------------------------------------------------ //
        //  Vanilla co-op player-2 delegates - Unhook the vanilla co-op
        //  player-2 delegates so that we don't double-activate it.
        // ------------------------------------------------------------------ //
        static void UnhookVanillaCoopDelegates()
        {
            // Looks up CoopManager's private static handlers by name so matching delegates can be
            // removed from the events.
            var userChangedMethod = typeof(CoopManager).GetMethod("OnPlayerUserChanged",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (userChangedMethod != null)
            {
                // With throwOnBindFailure false a signature mismatch yields null, and the removal
                // is skipped.
                var userChangedDelegate = Delegate.CreateDelegate(typeof(Unify.UserHelper.PlayerUserChangedDelegate),
                                                    userChangedMethod, false)
                            as Unify.UserHelper.PlayerUserChangedDelegate;
                if (userChangedDelegate != null)
                    Unify.UserHelper.OnPlayerUserChanged -= userChangedDelegate;
            }

            var gamePadChangedMethod = typeof(CoopManager).GetMethod("OnPlayerGamePadChanged",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (gamePadChangedMethod != null)
            {
                var gamePadChangedDelegate = Delegate.CreateDelegate(typeof(Unify.UserHelper.PlayerGamePadChangedDelegate),
                                                   gamePadChangedMethod, false)
                            as Unify.UserHelper.PlayerGamePadChangedDelegate;
                if (gamePadChangedDelegate != null)
                    Unify.UserHelper.OnPlayerGamePadChanged -= gamePadChangedDelegate;
            }
        }

        public static void RefreshCoopPlayerRewired()
        {
            // Keyboard ownership is enforced before the Rewired players are refreshed.
            EnforceKeyboardOwnership();

            // Refresh rewiredPlayer for all players after a new gamepad connects.
            if (ReInput.controllers == null) return;
            for (int j = 0; j < PlayerFarming.players.Count; j++)
            {
                var pfp = PlayerFarming.players[j];
                // Players whose own GameObject is inactive keep their current Rewired player.
                if (pfp == null || !pfp.gameObject.activeSelf) continue;
                // The lamb always maps to Rewired player 0; other players use their playerID.
                int lookupId = pfp.isLamb ? 0 : pfp.playerID;
                var freshRewired = Unify.Input.RewiredInputManager.GetPlayer(lookupId);
                if (freshRewired != null)
                {
                    pfp.rewiredPlayer = freshRewired;
                    // Keyboard use follows whether the fresh Rewired player currently has a
                    // keyboard assigned.
                    pfp.canUseKeyboard = freshRewired.controllers.hasKeyboard;
                    // Each joystick of the refreshed player gets a vJoy map check.
                    foreach (var joy in freshRewired.controllers.Joysticks)
                        EnsureVJoyMapForPlayer(freshRewired, joy, "RefreshCoopPlayerRewired");
                }
            }
            // The desired slots are updated before the auto-respawn, which runs before the rumble
            // cleanup.
            RefreshDesiredExtraSlotsFromActivePlayers();
            TryAutoRespawnMissingExtraSlots("RefreshCoopPlayerRewired");
            StopOrphanedRumbleHeartbeat("RefreshCoopPlayerRewired");
        }

        private static void MarkDesiredExtraSlot(int slot, bool desired)
        {
            // Only slots 2 to MAX_PLAYERS - 1 are tracked; slots 0 and 1 are ignored.
            if (slot < 2 || slot >= Plugin.MAX_PLAYERS) return;
            if (desired) _desiredExtraSlots.Add(slot);
            else _desiredExtraSlots.Remove(slot);
        }

        private static void RefreshDesiredExtraSlotsFromActivePlayers()
        {
            if (!CoopManager.CoopActive)
            {
                // Leaving co-op forgets every desired slot.
                _desiredExtraSlots.Clear();
                return;
            }

            // Active extra players are only ever added here; slots of players who are gone are not
            // removed.
            foreach (var pfp in PlayerFarming.players)
            {
                if (pfp == null || pfp.isLamb || !pfp.gameObject.activeSelf) continue;
                MarkDesiredExtraSlot(pfp.playerID, true);
            }
        }
    }
}
