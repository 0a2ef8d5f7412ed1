/*
 * Handles a console command that adds a percentage to one status meter on the local player and
 * reports the result. When the meter fills, it applies the status effect with its duration scaled
 * by the meter's duration factor. Every failure or partial result is returned as a message string,
 * not thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// args[0] picks root/immobilized, lightning or other, and args[1] gives a percent. For
        /// other, an optional args[2] names the status effect.
        /// </summary>
        private static string RunStatusMeterDebug(Player player, string[] args)
        {
            if (!IsValreZaDebugModeActive())
                return "gco_debug_meter needs Debug mode (Debug tab; host or Valheim admin in multiplayer) or Cheat Fest.";
            if (player == null || player.IsDead()) return "gco_debug_meter: no living local player.";
            if (!StatusMeterModeActive)
                return "Status effect rule is Random chance (RandomChance): status meters are off. Set it to Build-up meter first: gco_set_Bonuses StatusEffects_EffectApplication StatusMeter";
            // The percent parses with the invariant culture, so "12.5" works in any locale. NaN,
            // infinity and negatives print the usage text.
            if (args.Length < 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float percent)
                || float.IsNaN(percent) || float.IsInfinity(percent) || percent < 0f) return StatusMeterDebugUsage;
            int kind = args[0].ToLowerInvariant() == "root" || args[0].ToLowerInvariant() == "immobilized" ? 0
                : args[0].ToLowerInvariant() == "lightning" ? 1 : args[0].ToLowerInvariant() == "other" ? 2 : -1;
            if (kind < 0) return StatusMeterDebugUsage;
            string statusName = kind == 1 ? "Lightning" : kind == 0 ? StatusMeterDebugRootStatus
                : args.Length > 2 ? args[2] : StatusMeterDebugOtherStatus;
            // Lightning uses the game's own lightning hash; other names are hashed with
            // GetStableHashCode and must exist in ObjectDB.
            int statusHash = kind == 1 ? SEMan.s_statusEffectLightning : statusName.GetStableHashCode();
            if (kind != 1 && (!ObjectDB.instance || ObjectDB.instance.GetStatusEffect(statusHash) == null))
                return "gco_debug_meter: Valheim has no status effect named '" + statusName + "'.";
            string keyName = kind == 1 ? "Lightning" : kind == 0 ? "Immobilized" : string.Empty;
            // The chance is percent/100 clamped to 0..1. The meter key is built from the status
            // name plus "Immobilized", "Lightning" or an empty key name.
            WeaponEffectChanceRule rule = new WeaponEffectChanceRule(Mathf.Clamp01(percent / 100f), -1f, -1f, -1f, true, 1f, 1f,
                GetStatusMeterKey(statusName, keyName));
            bool chain = kind == 1;
            string label = StatusMeterKindName(kind) + " meter" + (kind == 2 ? " (" + statusName + ")" : string.Empty);
            // Non-chain meters are locked while their effect is active. Lightning is a chain and
            // skips this check.
            if (!chain && IsStatusMeterEffectActive(player, rule.MeterKey, statusHash))
                return label + ": locked, its effect is on you; no build-up until it ends.";
            // Left unclamped, so 250 requests 2.5 while the rule's chance stays at 1.
            float requestedAmount = percent / 100f;
            float before = ReadStatusMeterValue(player, rule.MeterKey);
            // An existing meter set decides PvP; without one, the global PvP damage toggle is
            // used.
            bool pvp = StatusMeters.TryGetValue(player, out StatusMeterSet debugPvpSet)
                ? IsPvpStatusMeterSet(debugPvpSet) : EnablePvpDamageModifiers != null && EnablePvpDamageModifiers.Value;
            // A false result is reported as build-up only, with the before and after readings and
            // the decay rate and delay.
            if (!ApplyStatusMeterHit(player, rule, requestedAmount, statusHash, chain))
                return label + ": +" + percent.ToString("0.##", CultureInfo.InvariantCulture) + " units, " + before.ToString("0.##", CultureInfo.InvariantCulture) + " -> "
                    + ReadStatusMeterValue(player, rule.MeterKey).ToString("0.##", CultureInfo.InvariantCulture) + " of 100 (it drains " + StatusMeterDecayRate(pvp).ToString("0.##", CultureInfo.InvariantCulture)
                    + " per second after " + StatusMeterDecayCooldown(kind, pvp).ToString("0.##", CultureInfo.InvariantCulture) + " s).";
            float durationFactor = DebugStatusMeterDurationFactor(kind, pvp);
            if (durationFactor <= 0f)
                return label + " filled; its duration multiplier is 0, so no effect applies.";
            // Any existing effect's baseline is replaced, then the lifetime is scaled from it; for
            // example a 10 s effect with factor 0.5 lasts 5 s. The 0.0001 floor keeps the lifetime
            // positive.
            StatusEffect se = player.GetSEMan().AddStatusEffect(statusHash, true, 0, 0f, -1);
            if (se != null && se.m_ttl > 0f && durationFactor != 1f)
            {
                WeaponEffectBaseline baseline = new WeaponEffectBaseline(se);
                WeaponEffectBaselines.Remove(se); WeaponEffectBaselines.Add(se, baseline);
                se.m_ttl = Mathf.Max(0.0001f, baseline.Ttl * durationFactor);
            }
            string duration = se != null && se.m_ttl > 0f ? " for " + se.m_ttl.ToString("0.##", CultureInfo.InvariantCulture) + " s" : string.Empty;
            return label + " filled: " + statusName + " applied to you" + duration + (chain
                ? "; a chain has no lockout, so it builds again at once." : "; no build-up until it ends.");
        }

        /// <summary>
        /// Scans the four key slots of the character's meter set. A missing set or key reads 0, and
        /// values are computed at the current Time.time.
        /// </summary>
        private static float ReadStatusMeterValue(Character character, int key)
        {
            if (!StatusMeters.TryGetValue(character, out StatusMeterSet set)) return 0f;
            float now = Time.time;
            for (int i = 0; i < 4; i++)
                if (set.Keys[i] == key) return CurrentStatusMeterValue(set, i, now);
            return 0f;
        }

    }
}
