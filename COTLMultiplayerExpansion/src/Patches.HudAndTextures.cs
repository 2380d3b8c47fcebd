/*
 * Harmony patch bodies that keep per-player HUD pieces tied to their own owner in co-op, plus a
 * few texture and IL helpers. Trinket HUDs, faith-ammo meters and heart bars are checked against
 * their owning PlayerFarming, and prefixes return false to skip the vanilla method when an
 * instance is stale or belongs to someone else. Stale cases are logged only once per instance
 * through two shared sets. Faith-ammo spending on a non-canonical meter is forwarded to the
 * owner's canonical meter, and a shared flag stops that forwarded call from being forwarded again.
 * HealthManager_Init clones the second player's heart bar for players 3 and up in dungeons, and
 * caches each clone in _extraHeartBars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Rewired;
using HarmonyLib;
using DG.Tweening;
using System.Reflection;
using System.Reflection.Emit;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    /// <summary>
    /// Warns at most once per faith-ammo instance. HashSet.Add returns false for an ID it already
    /// holds, so later suppressions of the same object are silent. The owner is logged as -1 when
    /// the meter has no playerFarming.
    /// </summary>
    private static void LogFaithAmmoSuppressed(FaithAmmo faithAmmo, string reason)
    {
        if (faithAmmo == null) return;
        int instanceId = faithAmmo.GetInstanceID();
        if (!_suppressedFaithAmmoLogs.Add(instanceId)) return;

        int ownerId = faithAmmo.playerFarming != null ? faithAmmo.playerFarming.playerID : -1;
        Plugin.Log.LogWarning($"[MP] Suppressing stale faithAmmo ({reason}) for ownerID={ownerId}, instance={instanceId}");
    }

    /// <summary>
    /// Same once-per-instance warning as the faith-ammo logger, but kept in its own set for trinket
    /// HUD instances.
    /// </summary>
    private static void LogTrinketHudSuppressed(HUD_ActiveTrinketsCoOp hud, string reason)
    {
        if (hud == null) return;
        int instanceId = hud.GetInstanceID();
        if (!_suppressedTrinketHudLogs.Add(instanceId)) return;

        int ownerId = hud.playerFarming != null ? hud.playerFarming.playerID : -1;
        Plugin.Log.LogWarning($"[MP] Suppressing stale trinket HUD update ({reason}) for ownerID={ownerId}, instance={instanceId}");
    }

    // Trinket HUD instances only run vanilla logic for their own owner,
    // and only while that owner has run trinkets.
    public static bool HUDActiveTrinketsCoOp_OnTrinketsChanged_Prefix(HUD_ActiveTrinketsCoOp __instance, ref PlayerFarming playerFarming)
    {
        // Returning false from a Harmony prefix skips the vanilla method, so a null instance does
        // nothing.
        if (__instance == null)
            return false;

        PlayerFarming owner = __instance.playerFarming;
        if (owner == null)
        {
            LogTrinketHudSuppressed(__instance, "OnTrinketsChanged.ownerNull");
            // An ownerless HUD hides its card prefab, so no stale card stays on screen.
            if (__instance.CardPrefab != null && __instance.CardPrefab.gameObject != null)
                __instance.CardPrefab.gameObject.SetActive(false);
            return false;
        }

        // A null argument is taken to mean this HUD's owner. It is written back through ref, so
        // vanilla receives the owner.
        if (playerFarming == null)
            playerFarming = owner;

        // Events for another player are dropped. For example, a change for player 2 that reaches
        // player 3's HUD returns false here.
        if (owner != playerFarming)
            return false;

        if (playerFarming.RunTrinkets == null)
        {
            LogTrinketHudSuppressed(__instance, "OnTrinketsChanged.runTrinketsNull");
            if (__instance.CardPrefab != null && __instance.CardPrefab.gameObject != null)
                __instance.CardPrefab.gameObject.SetActive(false);
            return false;
        }

        return true;
    }

    public static bool HUDActiveTrinketsCoOp_OnRomanNumeralSettingChanged_Prefix(HUD_ActiveTrinketsCoOp __instance, bool state)
    {
        if (__instance == null)
            return false;

        // Vanilla runs only when the owner, its RunTrinkets, the card prefab and its CardQuantity
        // are all non-null. Otherwise the call is skipped and logged once.
        if (__instance.playerFarming == null || __instance.playerFarming.RunTrinkets == null)
        {
            LogTrinketHudSuppressed(__instance, "OnRomanNumeralSettingChanged.ownerNull");
            return false;
        }

        if (__instance.CardPrefab == null || __instance.CardPrefab.CardQuantity == null)
        {
            LogTrinketHudSuppressed(__instance, "OnRomanNumeralSettingChanged.cardNull");
            return false;
        }

        return true;
    }

    // Only canonical or live owner faithAmmo instances run vanilla OnEnable/OnGetSoul.
    public static bool FaithAmmo_OnEnable_Prefix(FaithAmmo __instance)
    {
        if (__instance == null)
            return false;

        // Passing either check is enough. A meter that is neither the canonical one nor live for
        // its owner is skipped.
        if (!IsCanonicalFaithAmmo(__instance) && !IsLiveFaithAmmoForOwner(__instance))
        {
            LogFaithAmmoSuppressed(__instance, "OnEnable");
            return false;
        }

        // The owner's faith ammo is synced with its heart bar before vanilla OnEnable runs.
        if (__instance.playerFarming != null && __instance.playerFarming.hudHearts != null)
            SyncFaithAmmoForOwner(__instance.playerFarming, __instance.playerFarming.hudHearts, "FaithAmmo.OnEnable", false);
            
        return true;
    }

    public static bool FaithAmmo_OnGetSoul_Prefix(FaithAmmo __instance, int DeltaValue, PlayerFarming playerFarming)
    {
        if (__instance == null)
            return false;

        if (!IsCanonicalFaithAmmo(__instance) && !IsLiveFaithAmmoForOwner(__instance))
        {
            LogFaithAmmoSuppressed(__instance, "OnGetSoul");
            return false;
        }

        // The soul is only counted when the event's player is this meter's owner. A null on either
        // side skips it.
        if (__instance.playerFarming == null || playerFarming == null)
            return false;

        return __instance.playerFarming == playerFarming;
    }

    public static bool FaithAmmo_UseAmmo_Prefix(FaithAmmo __instance, float Amount, bool curseAttack, ref bool __result)
    {
        if (__instance == null)
        {
            __result = false;
            return false;
        }

        // Suppress execution entirely if the instance is inactive
        if (__instance.gameObject == null || !__instance.gameObject.activeInHierarchy || !__instance.isActiveAndEnabled)
        {
            LogFaithAmmoSuppressed(__instance, "UseAmmo.inactive");
            __result = false;
            return false;
        }

        // Re-entry guard. The forwarded canonical.UseAmmo call below passes back through this
        // prefix, and the flag makes it run vanilla directly instead of forwarding again.
        if (_reroutingFaithAmmoUse)
            return true;

        PlayerFarming owner = __instance.playerFarming;
        if (owner == null)
            return true;

        // The canonical meter is the heart bar's faithAmmo when present, else the one on
        // playerSpells.
        FaithAmmo canonical = null;
        if (owner.hudHearts != null && owner.hudHearts.faithAmmo != null)
            canonical = owner.hudHearts.faithAmmo;
        else if (owner.playerSpells != null && owner.playerSpells.faithAmmo != null)
            canonical = owner.playerSpells.faithAmmo;

        if (canonical == null)
        {
            // No canonical faithAmmo yet: sync it from the owner's hearts and let vanilla run.
            if (owner.hudHearts != null)
                SyncFaithAmmoForOwner(owner, owner.hudHearts, "FaithAmmo.UseAmmo.ResolveCanonical", true);
                
            return true;
        }

        if (__instance == canonical)
            return true;

        // From here the instance is a non-canonical meter with a known canonical one. Its spend is
        // forwarded, and vanilla on this instance is always skipped.
        LogFaithAmmoSuppressed(__instance, "UseAmmo");

        try
        {
            if (canonical.gameObject == null || !canonical.gameObject.activeInHierarchy || !canonical.isActiveAndEnabled)
            {
                LogFaithAmmoSuppressed(canonical, "UseAmmo.canonicalInactive");
                __result = false;
                return false;
            }

            // The flag is set just around the forwarded call and cleared in finally, so a throwing
            // UseAmmo cannot leave later calls stuck in pass-through mode.
            _reroutingFaithAmmoUse = true;
            __result = canonical.UseAmmo(Amount, curseAttack);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[MP] Failed rerouting UseAmmo to canonical faithAmmo for playerID={owner.playerID}: {ex.Message}");
            // A failed forward reports that no ammo was used.
            __result = false;
        }
        finally
        {
            _reroutingFaithAmmoUse = false;
        }

        // The canonical meter's UI is refreshed once here. Its own postfix ran while the flag was
        // still set, so it skipped the refresh.
        ForceRefreshFaithAmmoUI(canonical, "FaithAmmo.UseAmmo.Reroute");
        return false;
    }

    public static void FaithAmmo_UseAmmo_Postfix(FaithAmmo __instance)
    {
        // Skipped while a forward is in progress, because the forwarding prefix refreshes the
        // canonical UI itself.
        if (__instance == null || _reroutingFaithAmmoUse)
            return;

        ForceRefreshFaithAmmoUI(__instance, "FaithAmmo.UseAmmo.Postfix");
    }

    // Only the canonical heart bar reacts, and only to its own owner's health.
    public static bool HUDHearts_OnHPUpdated_Prefix(HUD_Hearts __instance, HealthPlayer Target)
    {
        // Non-canonical bars ignore all HP events. The canonical bar reacts only when the event's
        // HealthPlayer is its owner's health.
        if (!IsCanonicalHudHearts(__instance))
            return false;

        return __instance.playerFarming != null && __instance.playerFarming.health == Target;
    }

    // Each HUD_Hearts instance runs its own low-health flashing coroutine.
    // With several bars, the alert only runs while most players are low on health,
    // and only on the bar of the first such player.
    public static bool HUDHearts_LowHealthCheck_Prefix(HUD_Hearts __instance)
    {
        // Solo play and single-player lists keep vanilla behaviour.
        if (!CoopManager.CoopActive || PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
            return true;

        int activeHealthPlayers = 0;
        int lowHealthPlayers = 0;
        PlayerFarming alertOwner = null;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            // Only active players with a health component count toward the vote.
            if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy || player.health == null) continue;
            activeHealthPlayers++;
            if (!IsPlayerInVanillaLowHealthState(player)) continue;
            lowHealthPlayers++;
            // The alert owner is the first low player in PlayerFarming.players order.
            if (alertOwner == null)
                alertOwner = player;
        }

        // Low players must be strictly above 51% of active players, in integer math. With 3 active
        // and 2 low, 200 > 153 is true. With 4 active and 2 low, 200 > 204 is false. With 2 active
        // and 1 low, 100 > 102 is false.
        bool majorityLowHealth = activeHealthPlayers > 0
            && (lowHealthPlayers * 100) > (activeHealthPlayers * 51);

        if (!majorityLowHealth)
        {
            // Stop the alert on every bar and reset the music filter.
            foreach (PlayerFarming player in PlayerFarming.players)
                if (player != null && player.hudHearts != null)
                    SilenceLowHealthAlert(player.hudHearts);

            // The music filter is reset to 0. Any audio exception is swallowed.
            try { AudioManager.Instance.SetMusicFilter("filter", 0f); } catch { }
            return false;
        }

        // Under majority, only the alert owner's bar runs vanilla. Every other bar is silenced and
        // skipped, so exactly one alert plays.
        if (__instance == null || alertOwner == null || __instance.playerFarming != alertOwner)
        {
            SilenceLowHealthAlert(__instance);
            return false;
        }

        return true;
    }

    private static bool IsPlayerInVanillaLowHealthState(PlayerFarming player)
    {
        // A PlayerFleece value of 7 means no player is ever counted as low.
        if (player == null || player.health == null || DataManager.Instance.PlayerFleece == 7)
            return false;

        // Each heart type is cast to int before summing, so fractions are truncated per type. A
        // 0.5 red plus a 0.5 spirit heart sums to 0.
        int hearts = (int)player.health.PLAYER_HEALTH
            + (int)player.health.PLAYER_SPIRIT_HEARTS
            + (int)player.health.PLAYER_BLUE_HEARTS
            + (int)player.health.PLAYER_BLACK_HEARTS
            + (int)player.health.PLAYER_FIRE_HEARTS
            + (int)player.health.PLAYER_ICE_HEARTS;

        // Low means one heart, or two hearts when total health is not exactly 2. Two hearts out of
        // a total of 4 is low, and two hearts out of a total of 2 is not.
        return hearts == 1 || (hearts == 2 && player.health.PLAYER_TOTAL_HEALTH != 2f);
    }

    private static void SilenceLowHealthAlert(HUD_Hearts hearts)
    {
        if (hearts == null)
            return;

        try
        {
            // StopAllCoroutines stops every coroutine on this bar, not only the flashing one.
            hearts.StopAllCoroutines();
            hearts.StopLoopedSound();
            // The created-loop field is reset through reflection when it was resolved. Any failure
            // in these three steps is swallowed.
            _hudHeartsCreatedLoopField?.SetValue(hearts, false);
        }
        catch { }
    }

    // Same owner guard as OnHPUpdated, for total-health updates.
    public static bool HUDHearts_OnTotalHPUpdated_Prefix(HUD_Hearts __instance, HealthPlayer Target)
    {
        if (!IsCanonicalHudHearts(__instance))
            return false;

        // Identical owner check to OnHPUpdated.
        return __instance.playerFarming != null && __instance.playerFarming.health == Target;
    }

    // A heart bar whose owner already has another mapped bar is stale:
    // its health events are cleared and vanilla OnEnable is skipped.
    public static bool HUDHearts_OnEnable_Prefix(HUD_Hearts __instance)
    {
        if (__instance == null)
            return false;

        PlayerFarming owner = __instance.playerFarming;
        // A bar with no owner yet runs vanilla OnEnable unchanged.
        if (owner == null)
            return true;

        // Canonical mapped heart exists for this owner and this instance is not it: purge subscription.
        if (owner.hudHearts != null && owner.hudHearts != __instance)
        {
            TryClearHudHeartEvents(__instance);
            return false;
        }

        return true;
    }

    private static void TryClearHudHeartEvents(HUD_Hearts hearts)
    {
        // Does nothing when the ClearHealthEvents method was not resolved by reflection. An invoke
        // failure is logged, not thrown.
        if (hearts == null || _hudHeartsClearHealthEvents == null) return;
        try
        {
            _hudHeartsClearHealthEvents.Invoke(hearts, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("HealthManager: failed ClearHealthEvents invoke: " + ex.Message);
        }
    }


    // ── HealthManager.Init: spawn per-player heart bars for each extra player ──────────

    public static bool HealthManager_Init(Health_Manager __instance, PlayerFarming p)
    {
        // The lamb, players 1 and 2, and non-dungeon locations all fall through to vanilla Init.
        if (p.isLamb) return true;
        // Players 1 and 2 (playerID 0/1) use the vanilla heart bars.
        // Only players 3+ (playerID >= 2) get an independent stacked bar.
        if (p.playerID < 2) return true;
        // Extra heart bars are only spawned in dungeons.
        if (!GameManager.IsDungeon(PlayerFarming.Location)) return true;

        // The second player's bar and its dungeon container are read through reflection, with both
        // instance and static bindings allowed.
        FieldInfo hp2Field = typeof(Health_Manager).GetField("health_secondPlayer",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        FieldInfo dungeonP2Field = typeof(Health_Manager).GetField("healthDungeonTwoPlayer",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

        // Without the template bar, vanilla Init runs instead.
        if (hp2Field == null) { Plugin.Log.LogWarning("HealthManager: health_secondPlayer field not found"); return true; }
        HUD_Hearts p2Bar = hp2Field.GetValue(__instance) as HUD_Hearts;
        if (p2Bar == null) { Plugin.Log.LogWarning("HealthManager: p2Bar is null"); return true; }

        GameObject dungeonP2 = dungeonP2Field != null
            ? dungeonP2Field.GetValue(__instance) as GameObject
            : null;
        if (dungeonP2 != null)
            dungeonP2.SetActive(true);

        // Destroy any previously cached bar for this player (stale from a room/season transition).
        // This prevents duplicate bar buildup when Health_Manager.Init fires again.
        if (_extraHeartBars.TryGetValue(p.playerID, out GameObject staleBar) && staleBar != null)
        {
            UnityEngine.Object.Destroy(staleBar);
            Plugin.Log.LogInfo($"HealthManager: destroyed stale cached heart bar for playerID={p.playerID}");
        }
        _extraHeartBars.Remove(p.playerID);

        // The clone shares the second bar's parent, so anchoredPosition offsets are measured in
        // the same space.
        GameObject clone = UnityEngine.Object.Instantiate(p2Bar.gameObject, p2Bar.transform.parent);
        clone.name = $"HUD_Hearts_P{p.playerID + 1}";
        // Keep the clone inactive until it is bound to its owner; it is activated at the end.
        clone.SetActive(false);

        // Stack bars vertically: player at stack index (playerID-2) gets
        // offset downward by (barHeight + 10px) * (stackIndex+1).
        // Player 3 (playerID=2, stackIndex=0): first stack = -(barH+10)
        // Player 4 (playerID=3, stackIndex=1): second stack = -(barH+10)*2
        int stackIndex = p.playerID - 2;

        RectTransform p2Rt = p2Bar.GetComponent<RectTransform>();
        RectTransform cloneRt = clone.GetComponent<RectTransform>();
        if (p2Rt != null && cloneRt != null)
        {
            Vector2 origin = p2Rt.anchoredPosition;
            float barH = p2Rt.rect.height + 10f;
            cloneRt.anchoredPosition = origin + new Vector2(0f, -barH * (stackIndex + 1));
        }

        // The clone is cached before binding, so the next Init destroys it even if binding fails.
        _extraHeartBars[p.playerID] = clone;

        // Bind the cloned bar to this player through InitDungeon.
        HUD_Hearts cloneHearts = clone.GetComponent<HUD_Hearts>();
        if (cloneHearts != null)
        {
            // Events copied from the template are cleared, and the owner is nulled before
            // InitDungeon binds the bar to p.
            TryClearHudHeartEvents(cloneHearts);
            cloneHearts.playerFarming = null;
            cloneHearts.InitDungeon(p);
            // p.hudHearts is set before SetActive(true). When OnEnable fires, the
            // HUDHearts_OnEnable_Prefix guard finds this clone as the owner's mapped bar and does
            // not purge it.
            p.hudHearts = cloneHearts;
            clone.SetActive(true);
            SyncFaithAmmoForOwner(p, cloneHearts, $"HealthManager_Init(playerID={p.playerID})", true);
            Plugin.Log.LogInfo($"HealthManager: spawned heart bar for playerID={p.playerID} at stack index {stackIndex}");

            // Re-assert owner binding on the next frame so the spawned bar
            // survives later HUD changes.
            CoopManager ci = CoopManager.Instance;
            // The next-frame rebind is only scheduled when a CoopManager instance exists.
            if (ci != null)
                ci.StartCoroutine(ReassignHudHeartsNextFrame(p, cloneHearts));
        }
        else
        {
            clone.SetActive(true);
            Plugin.Log.LogWarning($"HealthManager: HUD_Hearts component not found on clone for playerID={p.playerID}");
        }

        return false; // skip original Init — we've replaced the behaviour entirely
    }

    // Replaces the ParticleSystem.Clear calls in
    // BiomeConstants/BiomeGenerator.OnBiomeChangeRoom with no-op helpers.
    public static IEnumerable<CodeInstruction> BiomeConstants_BiomeGenerator_OnBiomeChangeRoom_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Each Clear overload is resolved by its exact parameter list: no arguments, and a single
        // bool.
        MethodInfo clearNoArgs = AccessTools.Method(typeof(ParticleSystem), "Clear", Type.EmptyTypes);
        MethodInfo clearWithChildren = AccessTools.Method(typeof(ParticleSystem), "Clear", new[] { typeof(bool) });
        MethodInfo safeNoArgs = AccessTools.Method(typeof(Patches), nameof(SafeParticleClear_NoArgs));
        MethodInfo safeWithChildren = AccessTools.Method(typeof(Patches), nameof(SafeParticleClear_WithChildren));

        int replacedNoArgs = 0;
        int replacedWithChildren = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            // The receiver is already on the stack as the first argument. Switching callvirt to a
            // static Call with a matching parameter list keeps the stack layout valid.
            if (clearNoArgs != null && instruction.Calls(clearNoArgs))
            {
                replacedNoArgs++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = safeNoArgs;
            }
            else if (clearWithChildren != null && instruction.Calls(clearWithChildren))
            {
                replacedWithChildren++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = safeWithChildren;
            }

            yield return instruction;
        }

        int total = replacedNoArgs + replacedWithChildren;
        // The count is logged only when it differs from the last logged total, so repeated patch
        // passes with the same result log once.
        if (_safeBiomeClearPatchCountLog != total)
        {
            _safeBiomeClearPatchCountLog = total;
            Plugin.Log.LogInfo($"[MP] Safe biome particle-clear transpiler replaced {total} ParticleSystem.Clear call(s) " +
                               $"(noArgs={replacedNoArgs}, withChildren={replacedWithChildren})");
        }
    }

    /// <summary>
    /// The receiver parameter matches the instance slot the replaced call left on the stack.
    /// </summary>
    private static void SafeParticleClear_NoArgs(ParticleSystem system)
    {
        // Suppressed intentionally. See BiomeConstants transpiler note.
    }

    /// <summary>
    /// The bool stands for the original withChildren argument and is ignored.
    /// </summary>
    private static void SafeParticleClear_WithChildren(ParticleSystem system, bool _)
    {
        // Suppressed intentionally. See BiomeConstants transpiler note.
    }


    /// <summary>
    /// As a Harmony finalizer, returning null swallows any exception from the patched method.
    /// </summary>
    public static Exception SilentFinalizer(Exception __exception) => null;

    // ── Procedural 5×7 pixel-font digit texture ────────────────────────────

    private static Texture2D BuildNumberTexture(string label, int w = 32, int h = 32)
    {
        // Starts fully transparent, so unset pixels stay clear.
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false);
        Color[] pixels = new Color[w * h];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.clear;

        // Pixel-letterforms keyed by the label's first character, 5 wide × 7 tall.
        // Missing keys fall through to a blank texture.
        if (!_digitBitmaps.TryGetValue(label.Length > 0 ? label[0] : '?', out int[] bmp))
        {
            // unknown digit - return blank texture, still valid
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        // For 32x32, scaleX is 28/5 = 5.6 and scaleY is 28/7 = 4. Column 4 maps to x = 2 + 22 =
        // 24, and row 6 maps to y = 2 + 24 = 26.
        float scaleX = (w - 4f) / 5f;
        float scaleY = (h - 4f) / 7f;
        const int borderThick = 2;
        const int dotRadius = 2;
        int offX = borderThick;
        int offY = borderThick;

        // Pass 1: draw border (black, larger dots)
        for (int row = 0; row < 7; row++)
        {
            for (int col = 0; col < 5; col++)
            {
                // The bitmap is row-major, 5 entries per row and 35 in total.
                if (bmp[row * 5 + col] == 0) continue;
                for (int by = -dotRadius; by <= dotRadius; by++)
                {
                    for (int bx = -dotRadius; bx <= dotRadius; bx++)
                    {
                        int px = offX + (int)(col * scaleX) + bx;
                        int py = offY + (int)(row * scaleY) + by;
                        // Outline pixels outside the texture are clipped.
                        if (px < 0 || px >= w || py < 0 || py >= h) continue;
                        pixels[py * w + px] = Color.black;
                    }
                }
            }
        }

        // Pass 2: draw filled dots (white, normal size)
        for (int row = 0; row < 7; row++)
        {
            for (int col = 0; col < 5; col++)
            {
                if (bmp[row * 5 + col] == 0) continue;
                int px = offX + (int)(col * scaleX);
                int py = offY + (int)(row * scaleY);
                if (px < 0 || px >= w || py < 0 || py >= h) continue;
                pixels[py * w + px] = Color.white;
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    // ── Minimal PNG loader (8-bit RGB/RGBA only, not interlaced) ─────

    internal static Texture2D LoadPNG(string path)
    {
        // The whole file is read into memory. The indices below assume a PNG that starts with its
        // 8-byte signature.
        byte[] data = File.ReadAllBytes(path);

        // Parse IHDR chunk (always first, after 8-byte signature)
        int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
        int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
        int bitDepth = data[24];
        int colorType = data[25]; // 2=RGB, 6=RGBA
        int interlace = data[28]; // 0=none, 1=Adam7
        // Unsupported formats return null after a warning, so callers must handle null.
        if (bitDepth != 8 || (colorType != 6 && colorType != 2) || interlace != 0)
        {
            Plugin.Log.LogWarning($"[MP] PNG {path} unsupported format colorType={colorType} bitDepth={bitDepth} interlace={interlace}");
            return null;
        }

        bool hasAlpha = colorType == 6;
        int bpp = hasAlpha ? 4 : 3;

        // Collect all IDAT chunks
        var compressed = new System.Collections.Generic.List<byte>();
        int pos = 8;
        // Chunk layout is length, type, data, then CRC, which gives a 12 + length step. The CRC is
        // not checked.
        while (pos < data.Length - 4)
        {
            int chunkLen = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
            string chunkType = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
            if (chunkType == "IDAT")
                for (int i = 0; i < chunkLen; i++) compressed.Add(data[pos + 8 + i]);
            pos += 12 + chunkLen;
        }

        // Inflate: skip 2-byte zlib header, use DeflateStream
        byte[] raw;
        // The 2-byte zlib header is skipped so DeflateStream reads raw deflate data.
        using (var ms = new System.IO.MemoryStream(compressed.ToArray(), 2, compressed.Count - 2))
        using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
        using (var result = new System.IO.MemoryStream()) { ds.CopyTo(result); raw = result.ToArray(); }

        Color[] colors = new Color[width * height];
        // Each row starts with one filter byte. A 10-pixel RGBA row takes 41 bytes.
        int stride = width * bpp + 1; // +1 for filter byte per row
        // The row before the first is all zeros, as the PNG standard requires for Up, Average and
        // Paeth filtering.
        byte[] prev = new byte[width * bpp];

        for (int y = 0; y < height; y++)
        {
            int rowStart = y * stride;
            byte filter = raw[rowStart];
            byte[] row = new byte[width * bpp];

            for (int x = 0; x < width * bpp; x++)
            {
                byte curr = raw[rowStart + 1 + x];
                // a is the byte one pixel to the left, b is the byte above, and c is the byte
                // above-left. Each is 0 outside the image.
                byte a = x >= bpp ? row[x - bpp] : (byte)0;
                byte b = prev[x];
                byte c = x >= bpp ? prev[x - bpp] : (byte)0;
                // PNG filter types are None, Sub, Up, Average and Paeth. Byte casts wrap modulo
                // 256, so Sub with curr 250 and a 10 yields 4. Unknown filter values pass bytes
                // through.
                row[x] = filter switch
                {
                    0 => curr,
                    1 => (byte)(curr + a),
                    2 => (byte)(curr + b),
                    3 => (byte)(curr + (a + b) / 2),
                    4 => (byte)(curr + PaethPredictor(a, b, c)),
                    _ => curr
                };
            }

            // PNG rows run top-down and Unity textures bottom-up, so row 0 is written to the top
            // texture row.
            int texY = height - 1 - y; // PNG y=0 is top, Unity y=0 is bottom
            for (int x = 0; x < width; x++)
            {
                int i = x * bpp;
                float r = row[i] / 255f;
                float g = row[i + 1] / 255f;
                float b2 = row[i + 2] / 255f;
                float a2 = hasAlpha ? row[i + 3] / 255f : 1f;
                colors[texY * width + x] = new Color(r, g, b2, a2);
            }
            // The unfiltered row becomes the previous row, because filters predict from
            // reconstructed bytes.
            prev = row;
        }

        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(colors);
        tex.Apply();
        return tex;
    }

    private static byte PaethPredictor(byte a, byte b, byte c)
    {
        // Ties pick a, then b, then c. With a=10, b=20 and c=15: p=15, pa=5, pb=5 and pc=0, so c
        // is returned.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
