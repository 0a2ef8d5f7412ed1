/*
 * Applies PvP rules to staff-spawned creatures. It scales damage taken by player summons, zeroes
 * hits from spawns that may not attack a player-like target, and scales knockback on characters
 * with an active staff shield. Spawn origins come first from CurrentStaffSpawnDamageOrigin, a
 * damage-time override, then from per-character origin maps. Helpers find staff configs by
 * case-insensitive prefab name.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The taken multiplier is clamped to 0..10 and applied to every damage type; for example
        /// 1.5 gives ×1.5 and 25 gives ×10. Values close to 1 are skipped.
        /// </summary>
        private static void ApplySummonPvpDamageTakenIfNeeded(Character victim, Character attacker, HitData hit)
        {
            if (attacker == null || victim == null || hit == null
                || !TryGetPvpSummonVictimOrigin(victim, attacker, out StaffSpawnOrigin origin)
                || !TryGetSummonPvpRows(origin, out StaffSummonPvpConfig rows)) return;
            // Config values are read inside the weapon's profile scope so they resolve for that
            // staff.
            using (EnterWeaponProfileConfigScope(origin.Weapon))
            {
                float multiplier = Mathf.Clamp(rows.DamageTakenMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(multiplier, 1f)) hit.m_damage.Modify(multiplier);
                if (ShouldLogDebug("Summons", "pvp-rows", 0.5f))
                    WriteDebugEvent("Summons", "Summon PvP rows (" + origin.StaffPrefabName + ") " + SafeName(attacker) + " -> " + SafeName(victim) + ": taken, damage x" + multiplier + ".");
            }
        }
        /// <summary>
        /// rows can be non-null even when this returns false, if the lookup found rows but a later
        /// toggle is off. Callers must use only the result.
        /// </summary>
        private static bool TryGetSummonPvpRows(StaffSpawnOrigin origin, out StaffSummonPvpConfig rows)
        {
            rows = null;
            return !IsStaffSpawnOriginIgnored(origin) && StaffSummonPvpConfigs.TryGetValue(origin.StaffPrefabName, out rows) && EnablePvpDamageModifiers != null
                && EnablePvpDamageModifiers.Value && IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp);
        }

        /// <summary>
        /// The scoped current origin wins and returns true even when attacker is null. Otherwise
        /// the attacker's entry in the spawn-origin map is used.
        /// </summary>
        private static bool TryGetCurrentStaffSpawnOrigin(Character attacker, out StaffSpawnOrigin origin)
        {
            origin = null;
            if (CurrentStaffSpawnDamageOrigin != null) { origin = CurrentStaffSpawnDamageOrigin; return true; }
            return attacker != null && StaffSpawnCharacterOrigins.TryGetValue(attacker, out origin);
        }
        /// <summary>
        /// Falls back to PlayerSummonedCreatureOrigins, then rejects a found origin whose fallen
        /// spawn is inactive.
        /// </summary>
        private static bool TryGetPlayerSummonOrigin(Character attacker, out StaffSpawnOrigin origin)
        {
            return (TryGetCurrentStaffSpawnOrigin(attacker, out origin)
                || (attacker != null && PlayerSummonedCreatureOrigins.TryGetValue(attacker, out origin)))
                && !IsFallenSpawnInactive(origin);
        }
        /// <summary>
        /// Only origins with an owner character id can be inactive. That happens when GCO gameplay
        /// is off, for other owners when FallenWarriorsFollowPvpRules is not On (null counts as
        /// off), and for sparring partners when debug sparring is not active. origin must be
        /// non-null.
        /// </summary>
        private static bool IsFallenSpawnInactive(StaffSpawnOrigin origin)
        {
            return origin.OwnerCharacterId != ZDOID.None
                && (!GcoGameplayEnabled || (!origin.OwnerIsSparringPartner ? FallenWarriorsFollowPvpRules?.Value != true : !DebugSparringActive));
        }
        /// <summary>
        /// Uses the origin's item when one is set, otherwise its staff prefab name.
        /// </summary>
        private static bool IsStaffSpawnOriginIgnored(StaffSpawnOrigin origin)
        {
            return IsFallenSpawnInactive(origin) || (origin.Weapon != null ? IsWeaponIgnored(origin.Weapon) : IsWeaponIgnored(origin.StaffPrefabName));
        }
        /// <summary>
        /// Green roots use their own toggle. Other spawns need a summon config row with
        /// AttackPlayersInPvp on, so an unknown prefab is not allowed.
        /// </summary>
        private static bool IsPvpStaffSpawnAllowed(StaffSpawnOrigin origin)
        {
            if (origin == null) return false;
            if (origin.IsGreenRoots) return StaffGreenRootsAttackPlayersInPvp != null && StaffGreenRootsAttackPlayersInPvp.Value;
            return StaffSummonConfigs.TryGetValue(origin.StaffPrefabName, out StaffSummonConfig cfg) && cfg.AttackPlayersInPvp.Value;
        }
        /// <summary>
        /// A hit is blocked only on a PvP-like victim, from a known and non-ignored origin, and not
        /// a self-hit. Victims under player combat rules use the caster-to-player check; other
        /// PvP-like victims use the config permission.
        /// </summary>
        private static bool IsPvpStaffSpawnBlockedForHit(Character victim, Character attacker, HitData hit)
        {
            if (victim == null || hit == null || !IsPvpLikeTarget(victim)
                || !TryGetCurrentStaffSpawnOrigin(attacker, out StaffSpawnOrigin origin) || IsStaffSpawnOriginIgnored(origin)
                || (attacker != null && attacker == victim)) return false;
            return !UsesPlayerCombatRules(victim) ? !IsPvpStaffSpawnAllowed(origin) : !CanStaffSpawnAttackPlayer(origin, victim);
        }
        private static void SuppressBlockedPvpStaffSpawnDamageIfNeeded(Character victim, Character attacker, HitData hit)
        {
            if (!IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp)) return;
            if (IsPvpStaffSpawnBlockedForHit(victim, attacker, hit))
            {
                // Modify(0) zeroes every damage type but leaves the hit itself in place.
                hit.m_damage.Modify(0f);
                if (ShouldLogDebug("Summons", "pvp-permission", 0.5f)) WriteDebugEvent("Summons", "Summon hit suppressed by caster/target PvP permission.");
            }
        }

        /// <summary>
        /// Null or ignored items give false; otherwise the item's gear identity supplies the staff
        /// config, which may be null.
        /// </summary>
        private static bool TryGetStaffConfig(ItemDrop.ItemData item, out StaffConfig cfg)
        {
            cfg = null;
            if (item?.m_shared == null || IsWeaponIgnored(item)) return false;
            cfg = GetGearIdentity(item).Staff;
            return cfg != null;
        }
        private static bool TryGetAttackerStaffConfig(Character attacker, out StaffConfig cfg)
        {
            cfg = null;
            return UsesPlayerCombatRules(attacker) && TryGetStaffConfig(GetCurrentWeapon(attacker), out cfg);
        }
        /// <summary>
        /// These checks compare prefab names case-insensitively, and a null config gives false.
        /// </summary>
        private static bool IsStaffGreenRoots(StaffConfig cfg) { return cfg != null && string.Equals(cfg.PrefabName, "StaffGreenRoots", StringComparison.OrdinalIgnoreCase); }
        private static bool IsStaffSkeleton(StaffConfig cfg) { return cfg != null && string.Equals(cfg.PrefabName, "StaffSkeleton", StringComparison.OrdinalIgnoreCase); }
        private static bool IsStaffSpiritCaller(StaffConfig cfg) { return cfg != null && string.Equals(cfg.PrefabName, "StaffSpiritCaller", StringComparison.OrdinalIgnoreCase); }
        private static bool IsValheim10NewStaffPrefabName(string prefabName)
        {
            return string.Equals(prefabName, "StaffOrbofAhri", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "StaffSpiritCaller", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "StaffFrostOrbs", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "StaffThunderBlood", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A staff AoE in progress overrides the attacker's current weapon as the damage source.
        /// </summary>
        private static bool TryGetDamageSourceStaffConfig(Character attacker, out StaffConfig cfg)
        { if (CurrentStaffAoeSource != null) { cfg = CurrentStaffAoeSource; return true; } return TryGetAttackerStaffConfig(attacker, out cfg); }
        private static bool IsStaffOwnedSummon(StaffConfig cfg) { return cfg != null && StaffSummonConfigs.ContainsKey(cfg.PrefabName); }
        private static bool IsStaffLightning(StaffConfig cfg) { return cfg != null && string.Equals(cfg.PrefabName, "StaffLightning", StringComparison.OrdinalIgnoreCase); }
        private static bool IsStaffIceShardsPrefabName(string prefabName) { return string.Equals(prefabName, "StaffIceShards", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// The base multiplier is clamped to 0..20 and, for a player-rules attacker hitting another
        /// PvP-like target, multiplied by the PvP multiplier, also clamped to 0..20. For example
        /// 0.5 × 0.5 gives push force ×0.25.
        /// </summary>
        private static void ApplyStaffShieldActiveMitigationIfNeeded(Character victim, Character attacker, HitData hit)
        {
            if (!ModActive || victim == null || hit == null || !TryGetActiveStaffShieldConfig(victim, out StaffConfig cfg, out StaffShieldActiveConfig active)) return;
            using (EnterStaffShieldConfigScope(cfg))
            {
                float multiplier = Mathf.Clamp(active.KnockbackMitigationMultiplier.Value, 0f, 20f);
                if (UsesPlayerCombatRules(attacker) && IsPvpLikeTarget(victim) && attacker != victim
                    && IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp))
                    multiplier *= Mathf.Clamp(active.PvpKnockbackMitigationMultiplier.Value, 0f, 20f);
                if (!Mathf.Approximately(multiplier, 1f)) hit.m_pushForce *= multiplier;
            }
        }
    }
}
