/*
 * Runs the build-up meter for weapon status effects and the global per-kind scale rows that feed
 * it. Config rows are bound per kind, indexed 0 for Immobilized, 1 for Lightning and 2 for every
 * other effect, and each has a PvP twin read through EffectRowValue. On a hit, a rule is first
 * scaled by the global rows, then given a meter key by WithStatusMeter, and its chance is stashed
 * by TryPushPendingStatusMeter until ResolveStatusMeterAfterPushback pops it and calls
 * ApplyStatusMeterHit. That call adds units to one of four slots in the target's StatusMeterSet,
 * and the HUD and debug code read those slots back. A separate check strips a summon's root from
 * PvP targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra;

/// Status Effects rows: weapon chances as build-up units, global rows, and the summon PvP root ban.
public sealed partial class ZendeTraPlugin
{
    /// <summary>
    /// Tears down the HUD objects, then destroys the cached sprites and textures and nulls each
    /// field, so no field keeps a destroyed object. It also clears the warning latch so a later HUD
    /// failure is logged again.
    /// </summary>
    private static void ShutdownStatusMeterHud()
    {
        DestroyStatusMeterHud();
        LocalStatusMetersShown = false;
        UnityEngine.Object[] sprites =
        {
            StatusMeterFrameSprite,
            StatusMeterFillSprite,
            StatusMeterRootIconSprite,
            StatusMeterLightningIconSprite,
            StatusMeterFrameTexture,
            StatusMeterFillTexture,
            StatusMeterRootIconTexture,
            StatusMeterLightningIconTexture
        };
        for (int i = 0; i < sprites.Length; i++)
        {
            if (sprites[i] != null)
                Destroy(sprites[i]);
        }
        StatusMeterLightningIconSprite = null;
        StatusMeterRootIconSprite = null;
        StatusMeterFillSprite = null;
        StatusMeterFrameSprite = null;
        StatusMeterLightningIconTexture = null;
        StatusMeterRootIconTexture = null;
        StatusMeterFillTexture = null;
        StatusMeterFrameTexture = null;
        StatusMeterHudWarned = false;
    }
    /// <summary>
    /// True selects the build-up meter and false selects per-hit rolls. Binding always passes true,
    /// while ResetStatusMeterRows passes its caller's flag.
    /// </summary>
    private static EffectApplicationMode DefaultEffectApplicationMode(bool goo)
    {
        return goo ? EffectApplicationMode.StatusMeter : EffectApplicationMode.RandomChance;
    }

    private void BindStatusMeterConfigs()
    {
        EffectApplicationModeConfig = BindConfig(
            StatusEffectsSection,
            "EffectApplicationMode",
            DefaultEffectApplicationMode(true),
            "How weapon Status Effects rows work. Build-up meter (StatusMeter): hits add their final chance "
            + "as units to the target's meter (30% adds 30 of 100). At 100, the effect applies; build-up resets and resumes after it ends. "
            + "Meters are shared by attackers and drain after a cooldown; yours show above stamina. "
            + "Random chance (RandomChance): roll on each hit. 0% and 100% act the same in both modes. Not set by weapon YAML. "
            + "Server-authoritative when Sync config is On; recommended Build-up meter, vanilla Random chance.");
        StatusMeterDecayPerSecond = BindConfig(
            StatusEffectsSection,
            "StatusMeterDecayPerSecond",
            1f,
            "How many units a status meter loses each second once its decay cooldown has passed, while Status effect rule is set to "
            + "Build-up meter (StatusMeter). A meter holds 100 units. This row is for meters on creatures; meters on players and PvP dummies use its PvP twin. 0 to "
            + "100; 0: meters never drain. Not set by weapon YAML. "
            + "Server-authoritative when Sync config is On; recommended and vanilla 1.",
            new AcceptableValueRange<float>(0f, 100f));
        // Binds one decay-cooldown row per kind. Each key is prefixed with that kind's key name,
        // and the three entries sit at the same indexes as the kinds.
        for (int i = 0; i < 3; i++)
        {
            StatusMeterDecayCooldowns[i] = BindConfig(
                StatusEffectsSection,
                StatusEffectKindKeys[i] + "MeterDecayCooldownSeconds",
                2f,
                "Seconds " + StatusEffectKindMeters[i] + " waits after its last build-up before it starts to drain, while Status effect rule is set to "
                + "Build-up meter (StatusMeter); each new build-up restarts the wait (as in Elden Ring). "
                + "Meters on players and PvP dummies use its PvP twin. 0 to 10; 0 drains at once. Not set by weapon YAML. "
                + "Server-authoritative when Sync config is On; recommended and vanilla 2.",
                new AcceptableValueRange<float>(0f, 10f));
        }

        for (int i = 0; i < 3; i++)
        {
            StatusEffectGlobalRows rows = StatusEffectGlobals[i];
            string kind = StatusEffectKindKeys[i];
            rows.Chance = BindConfig(StatusEffectsSection, kind + "ChanceMultiplier", 1f, DescribeStatusEffectGlobalRow(i, "chance"));
            // A PvP twin defaults to -2, which the row text defines as "same as the PvE row".
            rows.PvpChance = BindConfig(StatusEffectsSection, kind + "PvpChanceMultiplier", -2f, DescribeStatusEffectGlobalTwin(i, "chance"));
            // Kind 1 gets no duration rows here. If its Duration entry stays null,
            // GlobalStatusEffectScale reads it as a neutral 1, and ResetStatusMeterRows and
            // IsStatusMeterGlobalEntry skip it.
            if (i != 1)
            {
                rows.Duration = BindConfig(StatusEffectsSection, kind + "DurationMultiplier", 1f, DescribeStatusEffectGlobalRow(i, "duration"));
                rows.PvpDuration = BindConfig(StatusEffectsSection, kind + "PvpDurationMultiplier", -2f, DescribeStatusEffectGlobalTwin(i, "duration"));
            }
            rows.Damage = BindConfig(StatusEffectsSection, kind + "DamageMultiplier", 1f, DescribeStatusEffectGlobalRow(i, "damage"));
            rows.PvpDamage = BindConfig(StatusEffectsSection, kind + "PvpDamageMultiplier", -2f, DescribeStatusEffectGlobalTwin(i, "damage"));
        }
    }
    private void BindStatusMeterPvpTwins()
    {
        // Unlike the other twins, this one defaults to 2 and is bound without an
        // AcceptableValueRange. StatusMeterDecayRate clamps it to 0–100 when it is read.
        PvpStatusMeterDecayPerSecond = BindConfig(
            StatusEffectsSection,
            "PvpStatusMeterDecayPerSecond",
            2f,
            "PvP twin of Status meter decay per second, for meters on players and PvP dummies (creatures' meters use the PvE row). "
            + "-2 is the same as PvE; 0 to 100"
            + " units per second once the decay cooldown has passed. Off while Use per-weapon PvP rows is Off. Not set by weapon YAML. "
            + "Server-authoritative when Sync config is On; recommended and vanilla 2.");
        for (int i = 0; i < 3; i++)
        {
            PvpStatusMeterDecayCooldowns[i] = BindConfig(
                StatusEffectsSection,
                StatusEffectKindKeys[i] + "PvpMeterDecayCooldownSeconds",
                -2f,
                "PvP twin of the " + StatusEffectKindRows[i] + " decay cooldown, for meters on players and PvP dummies (creatures' meters use the PvE row). "
                + "-2 is the same as PvE; 0 to 10 is the seconds a meter waits after its last build-up before it starts to drain. "
                + "Off while Use per-weapon PvP rows is Off. Not set by weapon YAML. "
                + "Server-authoritative when Sync config is On; recommended and vanilla -2 (same as PvE).");
        }
    }
    /// <summary>
    /// Builds the help text for a PvE global row. "chance" and "duration" share wording across
    /// kinds, and any other stat string is taken as damage, with a sentence chosen per kind. Every
    /// result ends with the shared range and sync suffix.
    /// </summary>
    private static string DescribeStatusEffectGlobalRow(int kind, string stat)
    {
        string subject = StatusEffectKindSubjects[kind];
        string effect;
        switch (stat)
        {
            case "chance":
                effect = "Scales the chance of every weapon's " + subject +
                    ", after its Status Effects page's rows and its attack's effect chance multiplier: the chance in Random chance (RandomChance) mode, " +
                    "the build-up per hit in Build-up meter (StatusMeter) mode, capped at 100%, conditions included. 1 leaves them unchanged; 0 means no weapon applies them.";
                break;
            case "duration":
                effect = "Scales how long every weapon's " + subject +
                    " last, on top of its Effects page's duration rows. 1 keeps them; 0 means no new one applies.";
                break;
            default:
                switch (kind)
                {
                    case 0:
                        effect = "Scales the damage of every weapon's " + subject + ", on top of its Effects page's damage rows; " +
                            "Valheim's roots deal none, so only a mod's damaging root changes. 1 keeps it.";
                        break;
                    case 1:
                        effect = "Scales the damage of every weapon's " + subject + ", on top of its Effects page's damage rows, " +
                            "never the weapon's own hit. 1 keeps it.";
                        break;
                    default:
                        effect = "Scales the damage of every weapon's " + subject + " (their status ticks or a spawned effect), on top of its Effects page's damage rows, " +
                            "never the weapon's own hit. 1 keeps it.";
                        break;
                }
                break;
        }
        return effect + " 0 to 10. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla 1.";
    }
    /// <summary>
    /// The twin text differs only by the kind's row name and the stat word.
    /// </summary>
    private static string DescribeStatusEffectGlobalTwin(int kind, string stat)
    {
        return "PvP twin of " + StatusEffectKindRows[kind] + " " + stat +
            " multiplier, for a player's hits on players and PvP dummies (every other hit uses the PvE row). " +
            "-2 is the same as PvE (the PvE row's value); any other value works as the PvE row does, on top of the Status Effects pages' PvP rows." +
            " Off while Use per-weapon PvP rows or the weapon type's Apply GCO PvP is Off. " +
            "Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla -2 (same as PvE).";
    }
    /// <summary>
    /// Puts every status-meter row back to its bound default: decay rate 1, cooldowns 2, PvP decay
    /// 2, PvP cooldowns -2, global rows 1 and their twins -2. Each entry is null-checked, so
    /// calling this before binding only writes what exists.
    /// </summary>
    private static void ResetStatusMeterRows(bool goo)
    {
        if (EffectApplicationModeConfig != null)
            EffectApplicationModeConfig.Value = DefaultEffectApplicationMode(goo);
        if (StatusMeterDecayPerSecond != null)
            StatusMeterDecayPerSecond.Value = 1f;
        foreach (ConfigEntry<float> cooldown in StatusMeterDecayCooldowns)
        {
            if (cooldown != null)
                cooldown.Value = 2f;
        }
        if (PvpStatusMeterDecayPerSecond != null)
            PvpStatusMeterDecayPerSecond.Value = 2f;
        foreach (ConfigEntry<float> cooldown in PvpStatusMeterDecayCooldowns)
        {
            if (cooldown != null)
                cooldown.Value = -2f;
        }

        foreach (StatusEffectGlobalRows rows in StatusEffectGlobals)
        {
            // A null Duration, as kind 1 may have, is skipped by the null check.
            foreach (ConfigEntry<float> entry in new[] { rows.Chance, rows.Duration, rows.Damage })
            {
                if (entry != null)
                    entry.Value = 1f;
            }
            foreach (ConfigEntry<float> entry in new[] { rows.PvpChance, rows.PvpDuration, rows.PvpDamage })
            {
                if (entry != null)
                    entry.Value = -2f;
            }
        }
    }
    /// <summary>
    /// Reports whether an entry belongs to this group, by reference comparison against every row
    /// bound in this file.
    /// </summary>
    private static bool IsStatusMeterGlobalEntry(ConfigEntryBase entry)
    {
        if (entry == EffectApplicationModeConfig || entry == StatusMeterDecayPerSecond ||
            entry == PvpStatusMeterDecayPerSecond)
            return true;
        foreach (ConfigEntry<float> cooldown in StatusMeterDecayCooldowns)
        {
            if (entry == cooldown)
                return true;
        }
        foreach (ConfigEntry<float> cooldown in PvpStatusMeterDecayCooldowns)
        {
            if (entry == cooldown)
                return true;
        }
        foreach (StatusEffectGlobalRows rows in StatusEffectGlobals)
        {
            if (entry == rows.Chance || entry == rows.PvpChance || entry == rows.Duration ||
                entry == rows.PvpDuration || entry == rows.Damage || entry == rows.PvpDamage)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Gives the debug command the duration factor a meter effect would get. Kinds 1 and 2 use only
    /// the global row. Kind 0 also multiplies in the Bow category's Immobilized row when it has a
    /// duration. For example, a row value of 1.5 times a global 2 gives 3 before normalizing.
    /// </summary>
    private static float DebugStatusMeterDurationFactor(int kind, bool pvp)
    {
        ReadGlobalStatusEffectScales(kind, pvp, out float _, out float globalDuration, out float _);
        if (kind != 0)
            return globalDuration;
        // Without a Bow config, an Immobilized row or a duration value, the row factor is a
        // neutral 1.
        float rowDuration = WeaponEffectConfigs.TryGetValue(WeaponCategory.Bow, out WeaponEffectConfig? bow) &&
            bow.Rows.TryGetValue("Immobilized", out WeaponEffectRowConfig? row) && row.Duration != null
            ? NormalizeWeaponEffectMultiplier(EffectRowValue(row.Duration, row.PvpDuration, pvp))
            : 1f;
        return NormalizeWeaponEffectMultiplier(rowDuration * globalDuration);
    }
    // Debug console command entry; logic stays in RunStatusMeterDebug.
    private static void StatusMeterDebugCommand(Terminal.ConsoleEventArgs args)
    {
        // Copies every argument after args[0], the command word itself. Math.Max keeps the array
        // length at 0 when no arguments are given.
        string[] commandArgs = new string[Math.Max(0, args.Length - 1)];
        for (int i = 1; i < args.Length; i++)
            commandArgs[i - 1] = args[i];
        args.Context.AddString(RunStatusMeterDebug(Player.m_localPlayer, commandArgs));
    }
    private static System.Collections.Generic.List<string> StatusMeterDebugOptions()
    {
        return new System.Collections.Generic.List<string> { "root", "lightning", "other" };
    }
    // "Immobilized"/"Lightning" carry known names; anything else (a yaml row's name) is other.
    private static int StatusEffectKindOf(string? alias)
    {
        // Matching ignores case, and a null alias falls through to kind 2 like any other name.
        if (alias != null && alias.Equals("Immobilized", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (alias != null && alias.Equals("Lightning", StringComparison.OrdinalIgnoreCase))
            return 1;
        return 2;
    }
    private static bool StatusMeterModeActive =>
        EffectApplicationModeConfig != null && EffectApplicationModeConfig.Value == EffectApplicationMode.StatusMeter;
    /// <summary>
    /// Meters need both hooks; if either is missing, hits never reach ApplyStatusMeterHit through
    /// the pending stash.
    /// </summary>
    private static bool StatusMeterReceiverReady => HitMetadataBindReady && AcceptedHitHookReady;
    // Meter rows need the hit receiver; without it, weapon effects roll.
    private static bool StatusMetersInForce()
    {
        // With the mode set but the receiver missing, this logs one warning per run and returns
        // false. Callers then leave rules unkeyed, so they roll as in RandomChance.
        if (!StatusMeterModeActive)
            return false;
        if (StatusMeterReceiverReady)
            return true;
        if (!StatusMeterFallbackWarned)
        {
            StatusMeterFallbackWarned = true;
            Log.LogWarning("Status meters: GCO's hit receiver is not installed on this game; weapon effects use Random chance.");
        }
        return false;
    }
    private static float StatusMeterDecayRate(bool pvp)
    {
        // An unbound PvE row gives the default 1. PvP reads the twin through EffectRowValue. NaN
        // or infinity falls back to 1, and anything else is clamped to 0–100, so a twin set to 150
        // drains 100 units a second.
        float rate = StatusMeterDecayPerSecond == null ? 1f : pvp
            ? EffectRowValue(StatusMeterDecayPerSecond, PvpStatusMeterDecayPerSecond, true)
            : StatusMeterDecayPerSecond.Value;
        return float.IsNaN(rate) || float.IsInfinity(rate) ? 1f : Mathf.Clamp(rate, 0f, 100f);
    }
    private static float StatusMeterDecayCooldown(int kind, bool pvp)
    {
        // A kind outside 0–2 or an unbound row gives 2 seconds. The twin array is only indexed
        // once the kind is known to be in range.
        ConfigEntry<float>? entry = kind >= 0 && kind < 3 ? StatusMeterDecayCooldowns[kind] : null;
        float seconds = entry == null ? 2f : pvp
            ? EffectRowValue(entry, PvpStatusMeterDecayCooldowns[kind], true)
            : entry.Value;
        return float.IsNaN(seconds) || float.IsInfinity(seconds) ? 2f : Mathf.Clamp(seconds, 0f, 10f);
    }
    /// <summary>
    /// A set counts as PvP only while its target is flagged PvP and the PvP modifier switch is on.
    /// Otherwise even a player's meter uses the PvE decay rows.
    /// </summary>
    private static bool IsPvpStatusMeterSet(StatusMeterSet set) => set.PvpTarget && EnablePvpDamageModifiers != null && EnablePvpDamageModifiers.Value;
    // The three global kind rows as one factor set; neutral when unbound.
    private static void ReadGlobalStatusEffectScales(int kind, bool pvp, out float chance, out float duration, out float damage)
    {
        // Each factor is the PvE row or its PvP twin, normalized, and is 1 when the PvE row is
        // unbound.
        StatusEffectGlobalRows rows = StatusEffectGlobals[kind];
        chance = GlobalStatusEffectScale(rows.Chance, rows.PvpChance, pvp);
        duration = GlobalStatusEffectScale(rows.Duration, rows.PvpDuration, pvp);
        damage = GlobalStatusEffectScale(rows.Damage, rows.PvpDamage, pvp);
    }
    private static float GlobalStatusEffectScale(ConfigEntry<float>? pve, ConfigEntry<float>? twin, bool pvp)
    {
        return pve == null ? 1f : NormalizeWeaponEffectMultiplier(EffectRowValue(pve, twin, pvp));
    }
    private static bool HasGlobalStatusEffectTwinSet(int kind)
    {
        StatusEffectGlobalRows rows = StatusEffectGlobals[kind];
        // True when any of the kind's three PvP twins is set, as judged by IsPvpEffectTwinSet.
        return IsPvpEffectTwinSet(rows.PvpChance) || IsPvpEffectTwinSet(rows.PvpDuration) || IsPvpEffectTwinSet(rows.PvpDamage);
    }
    // A rule with every scale neutral skips the copy, so unset rows cost nothing per hit.
    private static WeaponEffectChanceRule? ApplyGlobalStatusEffectScales(WeaponEffectChanceRule? rule, int kind, bool pvp)
    {
        // A null rule stays null, so callers can chain this without checks.
        if (rule == null)
            return null;
        ReadGlobalStatusEffectScales(kind, pvp, out float chanceScale, out float durationScale, out float damageScale);
        // Returning the same instance skips an allocation on hits where all three rows are
        // neutral.
        if (chanceScale == 1f && durationScale == 1f && damageScale == 1f)
            return rule;
        // The base chance is multiplied as is, while Wet, Staggered and Unaware go through
        // ScaleWeaponEffectConditionChance. Overrides and MeterKey are carried over unchanged. For
        // example, a chance scale of 0.5 turns a base of 0.4 into 0.2.
        return new WeaponEffectChanceRule(
            rule.Base * chanceScale,
            ScaleWeaponEffectConditionChance(rule.Wet, chanceScale),
            ScaleWeaponEffectConditionChance(rule.Staggered, chanceScale),
            ScaleWeaponEffectConditionChance(rule.Unaware, chanceScale),
            rule.Overrides,
            NormalizeWeaponEffectMultiplier(rule.Duration * durationScale),
            NormalizeWeaponEffectMultiplier(rule.Damage * damageScale),
            rule.MeterKey);
    }
    // Spawned effects: chance, duration and damage take the other kind's global rows.
    private static void ApplyGlobalOtherEffectScales(ref float chance, ref float duration, ref float damage, bool pvp)
    {
        // Spawned effects always use kind 2's rows. The chance is multiplied unnormalized, while
        // duration and damage are normalized after scaling.
        ReadGlobalStatusEffectScales(2, pvp, out float chanceScale, out float durationScale, out float damageScale);
        chance *= chanceScale;
        duration = NormalizeWeaponEffectMultiplier(duration * durationScale);
        damage = NormalizeWeaponEffectMultiplier(damage * damageScale);
    }

    // Meter rows on open or full chances; slot keys: the two known names, then a name hash.
    private static WeaponEffectChanceRule? WithStatusMeter(WeaponEffectChanceRule? rule, string? name, string? alias)
    {
        // A rule that already has a key is returned untouched, so repeated calls never re-key it.
        if (rule == null || rule.MeterKey != 0)
            return rule;
        // Only rules with some chance strictly between 0 and 1, or at 1 or above, are keyed; a
        // rule whose chances are all 0 keeps rolling. Nothing is keyed while meters are not in
        // force.
        if (!(HasOpenEffectChance(rule) || rule.Base >= 1f || rule.Wet >= 1f ||
            rule.Staggered >= 1f || rule.Unaware >= 1f) || !StatusMetersInForce())
            return rule;
        // The copy sets the Overrides argument to true and stores the slot key. A missing name is
        // hashed as an empty string.
        return new WeaponEffectChanceRule(
            rule.Base, rule.Wet, rule.Staggered, rule.Unaware, true,
            rule.Duration, rule.Damage, GetStatusMeterKey(name ?? string.Empty, alias));
    }
    private static bool HasOpenEffectChance(WeaponEffectChanceRule rule)
    {
        return IsOpenEffectChance(rule.Base) || IsOpenEffectChance(rule.Wet) ||
            IsOpenEffectChance(rule.Staggered) || IsOpenEffectChance(rule.Unaware);
    }
    private static bool IsOpenEffectChance(float chance)
    {
        return chance > 0f && chance < 1f;
    }
    private static int GetStatusMeterKey(string name, string? alias)
    {
        switch (StatusEffectKindOf(alias))
        {
            case 0:
                return StatusMeterKeyImmobilized;
            case 1:
                return StatusMeterKeyLightning;
            default:
                // Names other than the two known aliases key their slot by the name's stable hash.
                return NonZeroStatusMeterKey(name.GetStableHashCode());
        }
    }
    // Zero marks an unset slot, so an unlucky hash gets a neighbour.
    private static int NonZeroStatusMeterKey(int key)
    {
        return key == 0 ? 1 : key;
    }
    private static int StatusMeterKindOfKey(int key)
    {
        return key == StatusMeterKeyImmobilized ? 0 : key == StatusMeterKeyLightning ? 1 : 2;
    }
    // Decay: nothing until the cooldown passes, then the rate per second, floored at 0.
    private static float DecayStatusMeter(float value, float setAt, float now, float rate, float cooldown)
    {
        // With value 50 set at time 10, a cooldown of 2 and a rate of 1, reading at time 15 gives
        // 50 − 1×(15−10−2) = 47. Reading at time 11 gives 50, because the elapsed part is held at
        // 0 until the cooldown passes. A rate at or below 0 never drains.
        return rate <= 0f ? value : Mathf.Max(0f, value - rate * Mathf.Max(0f, now - setAt - cooldown));
    }
    // True (and back to 0) when the cap is reached; the small margin absorbs float error.
    private static bool AddStatusMeterUnits(ref float value, float units)
    {
        // Units past the cap are not carried over. For example, 90 + 30 reaches the cap and the
        // meter restarts at 0, not 20.
        value += units;
        if (value < 99.999f)
            return false;
        value = 0f;
        return true;
    }

    /// <summary>
    /// Decay is computed on read from the stored value and time, and never written back. An empty
    /// slot (key 0) reads 0.
    /// </summary>
    private static float CurrentStatusMeterValue(StatusMeterSet set, int slot, float now)
    {
        if (set.Keys[slot] == 0)
            return 0f;
        bool pvp = IsPvpStatusMeterSet(set);
        return DecayStatusMeter(set.Values[slot], set.Times[slot], now,
            StatusMeterDecayRate(pvp), StatusMeterDecayCooldown(StatusMeterKindOfKey(set.Keys[slot]), pvp));
    }
    // The key's slot, else a free slot, else the lowest one with nothing in it, else the
    // lowest; slots still showing a trigger last.
    private static int FindStatusMeterSlot(StatusMeterSet set, int key, float now, SEMan? seman)
    {
        // Four slots per set. Slots whose trigger is still showing are kept out of the idle and
        // lowest picks. If all four are showing, the one with the lowest current value is taken.
        int free = -1;
        int idle = -1;
        int lowest = -1;
        int protectedSlot = 0;
        float lowestValue = float.PositiveInfinity;
        float protectedValue = float.PositiveInfinity;
        for (int i = 0; i < 4; i++)
        {
            // An existing slot for the key wins over a free slot that appeared earlier in the
            // scan.
            if (set.Keys[i] == key)
                return i;
            if (set.Keys[i] == 0)
            {
                if (free < 0)
                    free = i;
                continue;
            }
            float value = CurrentStatusMeterValue(set, i, now);
            if (StatusMeterTriggerShowing(set, i, seman, now))
            {
                if (value < protectedValue)
                {
                    protectedValue = value;
                    protectedSlot = i;
                }
                continue;
            }
            if (idle < 0 && value <= 0f)
                idle = i;
            if (value < lowestValue)
            {
                lowestValue = value;
                lowest = i;
            }
        }
        if (free >= 0)
            return free;
        if (idle >= 0)
            return idle;
        return lowest >= 0 ? lowest : protectedSlot;
    }
    // Shows while its trigger still does; a timed install's own effect ties the expiry.
    private static bool StatusMeterTriggerShowing(StatusMeterSet set, int slot, SEMan? seman, float now)
    {
        // A slot that never filled keeps Filled at negative infinity, so its age is infinite and
        // it reports false. A negative or NaN age also reports false.
        float age = now - set.Filled[slot];
        if (!(age >= 0f) || float.IsInfinity(age))
            return false;
        // For the first half second after a fill, every kind shows.
        if (age < 0.5f)
            return true;
        // Lightning stores no status to follow, so it only gets the half-second window.
        if (set.Keys[slot] == StatusMeterKeyLightning || seman == null)
            return false;
        StatusEffect? effect = seman.GetStatusEffect(set.Statuses[slot]);
        // After that window, the slot shows only while its stored status exists and that status's
        // GetDuration is no more than the slot's age plus 0.05 s.
        return effect != null && effect.GetDuration() <= age + 0.05f;
    }

    // The meter's fill test: the target has the effect; any immobilizing status counts for the root key.
    private static bool IsStatusMeterEffectActive(Character target, int key, int statusHash)
    {
        // Lightning never counts as active, so its meter keeps building while the effect runs.
        SEMan? seman = target.GetSEMan();
        if (seman == null || key == StatusMeterKeyLightning)
            return false;
        if (key == StatusMeterKeyImmobilized)
            return HasActiveImmobilizingStatus(seman);
        return statusHash != 0 && seman.HaveStatusEffect(statusHash);
    }

    // True when this meter hit applies its effect and the slot resets. Only an open hit
    // opens a set.
    private static bool ApplyStatusMeterHit(Character target, WeaponEffectChanceRule rule, float chance, int statusHash, bool spawn)
    {
        // A chance at or below 0, or NaN, adds nothing and applies nothing.
        if (!(chance > 0f))
            return false;
        int key = rule.MeterKey;
        float now = Time.time;
        // Spawns skip the active check.
        if (chance < 1f && !spawn && IsStatusMeterEffectActive(target, key, statusHash))
            return false;
        if (!StatusMeters.TryGetValue(target, out StatusMeterSet set))
        {
            // A full chance on a target with no set applies at once and creates no set.
            if (chance >= 1f)
                return true;
            set = new StatusMeterSet(target);
            StatusMeters[target] = set;
        }
        int slot;
        if (chance >= 1f)
        {
            // A full chance empties its own slot, or applies at once.
            slot = -1;
            // A full chance only looks for its own key's slot. If none is found, the effect
            // applies without touching any slot.
            for (int i = 0; i < 4; i++)
            {
                if (set.Keys[i] == key)
                {
                    slot = i;
                    break;
                }
            }
            if (slot < 0)
                return true;
        }
        else
        {
            slot = FindStatusMeterSlot(set, key, now, target.GetSEMan());
        }
        // When the chosen slot held another key, it is taken over from 0. Its Filled time is reset
        // so the earlier occupant's trigger stops protecting it.
        bool inUse = set.Keys[slot] == key;
        float before = inUse ? CurrentStatusMeterValue(set, slot, now) : 0f;
        float value = before;
        bool filled;
        if (chance >= 1f)
        {
            value = 0f;
            filled = true;
        }
        else
        {
            // For example, a 30% hit on a meter reading 80 makes 110. That fills the meter, stores
            // 0 and returns true.
            filled = AddStatusMeterUnits(ref value, chance * 100f);
        }
        if (!inUse)
            set.Filled[slot] = float.NegativeInfinity;
        set.Keys[slot] = key;
        set.Values[slot] = value;
        set.Times[slot] = now;
        // Spawned hits store the game's lightning status hash only for the Lightning key and 0
        // otherwise. Direct hits store the hit's own status hash, which StatusMeterTriggerShowing
        // looks up later.
        set.Statuses[slot] = spawn
            ? key == StatusMeterKeyLightning ? SEMan.s_statusEffectLightning : 0
            : statusHash;
        if (filled)
            set.Filled[slot] = now;
        // Any meter change on the local player turns the local meter display on.
        if (ReferenceEquals(target, Player.m_localPlayer))
            LocalStatusMetersShown = true;
        if (ShouldLogDebug("WeaponEffects", "status-meter", 0.5f))
        {
            WriteDebugEvent(
                "WeaponEffects",
                $"Status meter {StatusMeterKindName(StatusMeterKindOfKey(key))} on {SafeName(target)}: " +
                $"+{chance * 100f:0.##} units, {before:0.##} -> {(filled ? 100f : value):0.##}" +
                (filled ? " (filled: the effect applies, the meter empties)" : string.Empty) + ".");
        }
        return filled;
    }
    private static string StatusMeterKindName(int kind)
    {
        return kind == 1 ? "Lightning" : kind == 0 ? "Immobilized" : "Other";
    }

    // HUD clock: the longest immobilizing status's time, as a fraction of its duration.
    private static float StatusMeterImmobilizedCountdown(SEMan? seman)
    {
        // Returns -1 when there is no SEMan or no active immobilizing status.
        if (seman == null)
            return -1f;
        List<StatusEffect> effects = seman.GetStatusEffects();
        float fraction = -1f;
        float countdown = -1f;
        for (int i = 0; i < effects.Count; i++)
        {
            StatusEffect effect = effects[i];
            if (effect is null || effect.IsDone() || !IsImmobilizingStatus(effect))
                continue;
            // An untimed status (m_ttl ≤ 0) counts as infinite time left with a full fraction of
            // 1. It therefore beats any timed status, since the status with the most time left
            // sets the result.
            float remaining = effect.m_ttl > 0f ? effect.GetRemaningTime() : float.PositiveInfinity;
            if (remaining > countdown)
            {
                countdown = remaining;
                fraction = effect.m_ttl > 0f
                    ? StatusMeterHudLayout.RemainingFraction(remaining, effect.m_ttl)
                    : 1f;
            }
        }
        return fraction;
    }

    // The local meters show once the local player gets an immobilizing status.
    private static void NoteLocalImmobilizingStatus(SEMan seman, int nameHash, StatusEffect? effect)
    {
        // This latch only turns on. Once meters are shown, later calls return at once.
        if (LocalStatusMetersShown)
            return;
        Player? player = Player.m_localPlayer;
        if (player is null || !ReferenceEquals(SEManCharacterRef(seman), player))
            return;
        // A given effect instance is checked directly; otherwise a nonzero name hash is looked up
        // through the SEMan.
        if (effect is not null ? IsImmobilizingStatus(effect) : nameHash != 0 && IsImmobilizingStatusHash(seman, nameHash))
            LocalStatusMetersShown = true;
    }

    // Pending handoff across RPC_Damage.
    private static bool TryPushPendingStatusMeter(HitData hit, WeaponEffectChanceRule rule, float chance, int statusHash)
    {
        // The stash is a fixed stack of 8 kept in four parallel arrays that share one index. When
        // it is full, the push fails after a single warning, and the caller is expected to roll
        // the status instead.
        if (PendingStatusMeterCount >= 8)
        {
            if (!PendingStatusMeterFullWarned)
            {
                PendingStatusMeterFullWarned = true;
                Log.LogWarning("Status meters: more than " + 8.ToString(CultureInfo.InvariantCulture) +
                    " hits are waiting inside one another's RPC_Damage; the next ones roll their status effect as in RandomChance mode.");
            }
            return false;
        }
        int index = PendingStatusMeterCount++;
        PendingStatusMeterHits[index] = hit;
        PendingStatusMeterRules[index] = rule;
        PendingStatusMeterChances[index] = chance;
        PendingStatusMeterHashes[index] = statusHash;
        return true;
    }
    // Newest match first.
    private static bool TryPopPendingStatusMeter(HitData hit, out WeaponEffectChanceRule? rule, out float chance, out int statusHash)
    {
        // Scanning from the newest entry means a hit re-entered inside another's RPC_Damage
        // resolves its innermost stash first. Matching is by reference, not by value.
        for (int i = PendingStatusMeterCount - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(PendingStatusMeterHits[i], hit))
                continue;
            rule = PendingStatusMeterRules[i];
            chance = PendingStatusMeterChances[i];
            statusHash = PendingStatusMeterHashes[i];
            RemovePendingStatusMeterAt(i);
            return true;
        }
        // With no match, the outs are null, 0 and 0.
        rule = null;
        chance = 0f;
        statusHash = 0;
        return false;
    }
    private static void RemovePendingStatusMeterAt(int index)
    {
        // Later entries shift down a place to keep push order. The vacated last entry is cleared
        // so the stash holds no stale hit or rule.
        int last = PendingStatusMeterCount - 1;
        for (int i = index; i < last; i++)
        {
            PendingStatusMeterHits[i] = PendingStatusMeterHits[i + 1];
            PendingStatusMeterRules[i] = PendingStatusMeterRules[i + 1];
            PendingStatusMeterChances[i] = PendingStatusMeterChances[i + 1];
            PendingStatusMeterHashes[i] = PendingStatusMeterHashes[i + 1];
        }
        PendingStatusMeterHits[last] = null!;
        PendingStatusMeterRules[last] = null;
        PendingStatusMeterChances[last] = 0f;
        PendingStatusMeterHashes[last] = 0;
        PendingStatusMeterCount = last;
    }
    private static void DropPendingStatusMeter(HitData hit)
    {
        // Removes only the newest entry for the hit, with nothing applied.
        for (int i = PendingStatusMeterCount - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(PendingStatusMeterHits[i], hit))
                continue;
            RemovePendingStatusMeterAt(i);
            return;
        }
    }
    // After pushback: pop the stash and either apply the fill or clear.
    private static void ResolveStatusMeterAfterPushback(Character target, HitData hit)
    {
        // The count check skips the scan on hits that stashed nothing.
        if (PendingStatusMeterCount == 0 || !TryPopPendingStatusMeter(hit, out WeaponEffectChanceRule? rule, out float chance, out int statusHash))
            return;
        // If the hit's status was cleared or changed after the push, the stash entry is still
        // consumed but the meter is left alone.
        if (rule == null || hit.m_statusEffectHash == 0 || hit.m_statusEffectHash != statusHash)
            return;
        // A hit that does not fill the meter loses its status hash, so the effect is not applied
        // this hit. A filling hit keeps the hash and applies normally.
        if (!ApplyStatusMeterHit(target, rule, chance, statusHash, false))
            hit.m_statusEffectHash = 0;
    }
    private static void ShutdownStatusMeters()
    {
        // Pops every stashed hit so none outlives the session, then resets the anchor and display
        // flags.
        while (PendingStatusMeterCount > 0)
            RemovePendingStatusMeterAt(PendingStatusMeterCount - 1);
        StatusMeterAnchorReady = false;
        LocalStatusMetersShown = false;
    }

    // A summon's root on a PvP target is refused when All Magic's PvP Unconditional
    // Immobilized chance comes to 0.
    private static void RefuseSummonPvpRoot(SEMan seman, HitData hit, Character attacker, Character victim)
    {
        // Only summon hits qualify: an attacker that is not under player combat rules, hitting a
        // PvP target, with an immobilizing status and the refusal rule met. Any other hit returns
        // untouched.
        if (hit.m_statusEffectHash == 0 || !WeaponModifiersActive || attacker == null || UsesPlayerCombatRules(attacker) ||
            !IsPvpSummonHit(victim, attacker, out StaffSpawnOrigin origin) ||
            !IsImmobilizingStatusHash(seman, hit.m_statusEffectHash) || !SummonPvpRootsRefused(origin))
        {
            return;
        }
        if (ShouldLogDebug("WeaponEffects", "summon-pvp-root", 0.5f))
        {
            WriteDebugEvent(
                "WeaponEffects",
                $"{SafeName(attacker)} -> {SafeName(victim)}: a summon's root on a PvP target, status {hit.m_statusEffectHash} refused (All Magic's PvP Unconditional Immobilized chance 0).");
        }
        // Zeroing the hash strips the root from this hit only.
        hit.m_statusEffectHash = 0;
    }
    private static bool SummonPvpRootsRefused(StaffSpawnOrigin origin)
    {
        // Nothing is refused while PvP modifiers are off, when there is no Magic config, or when
        // the Magic config has no PvP chance.
        if (EnablePvpDamageModifiers == null || !EnablePvpDamageModifiers.Value ||
            !WeaponEffectConfigs.TryGetValue(WeaponCategory.Magic, out WeaponEffectConfig? config) || config.PvpChance == null)
            return false;
        using WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(origin.Weapon);
        // Resolves the Magic category's PvP Unconditional chance for Immobilized under the origin
        // weapon's profile scope. The using declaration disposes that scope when the method
        // returns.
        float chance = ResolveEffectRowChance(
            EffectRowMap(config.Unconditional, config.PvpMaps[0], true), ResolveWeaponEffectRow(config, "Immobilized"),
            0, string.Empty, "Immobilized", 1f, true);
        ReadGlobalStatusEffectScales(0, true, out float chanceScale, out float _, out float _);
        // The root's PvP global chance scale is applied too. The root is refused when the product
        // is 0 or below, or NaN, because the negated test treats those the same.
        return !(chance * chanceScale > 0f);
    }
}
