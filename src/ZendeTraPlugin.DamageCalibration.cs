/*
 * Adjusts the damage and push force of a hit: outgoing tuning for player attacks, PvP scaling, an
 * optional damage curve for PvP and for incoming PvE damage, and knockback changes. It also binds
 * the debug log switches. Outgoing calibration runs once per HitData. It multiplies base and
 * global values, then exactly one movement or role multiplier, then airborne and throwable
 * bonuses, and finally the chop, pickaxe and physical damage channels. Each curve evaluation is
 * first written into a HitMetadataRecord, so CompensateDamageCurve can later rescale a bonus as if
 * it had gone through the same curve.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
#pragma warning disable 1591

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BepInEx.BaseUnityPlugin
{
    private static void ApplyPvpDamageCalibrationIfNeeded(Character victim, Character attacker, [CanBeNull] HitData hit)
    {
        // A missing victim, attacker or hit leaves the hit untouched, and so does a self-hit. This
        // check also ensures that hit is not null when ApplyPvpSummonGlobalDamage is called below.
        if (victim == null || attacker == null || hit == null || victim == attacker)
        {
            return;
        }

        if (EnablePvpDamageModifiers == null || !EnablePvpDamageModifiers.Value)
        {
            return;
        }

        if (!IsPvpLikeTarget(victim))
        {
            return;
        }

        // When the attacker does not resolve to a player combatant, only summon hits get PvP
        // scaling. Any other non-player hit passes through unchanged.
        if (!TryGetPlayerCombatant(attacker, out Character attackerCombatant))
        {
            if (IsPvpSummonHit(victim, attacker, out StaffSpawnOrigin summonOrigin))
            {
                ApplyPvpSummonGlobalDamage(victim, attacker, hit, summonOrigin);
            }

            return;
        }

        ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
        WeaponCategory category = ResolveActiveAttackCategory(attacker, weapon);
        AttackRole role = GetCurrentAttackRole(attacker, category);
        // When the category does not own both PvP and damage tuning, only the defender's
        // damage-taken multiplier applies. For example, a taken value of 0.8 turns a 50 damage hit
        // into 40.
        if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp) || !IsWeaponFeatureEnabled(category, ModFeature.Damage))
        {
            // Keep the global PvP damage-taken control usable when the selected category
            // does not own its combat damage.
            hit.m_damage.Modify(Mathf.Clamp(GlobalPvpDamageTakenMultiplier?.Value ?? 1f, 0f, 10f));
            return;
        }
        CategoryConfig config = GetConfig(category);

        // The staff that produced this damage, if any. The result is only read when sourceStaff is
        // not null.
        TryGetDamageSourceStaffConfig(attacker, out StaffConfig sourceStaff);
        // Green-roots hits on players are zeroed rather than skipped, so the hit still lands with
        // no damage.
        if (sourceStaff != null && IsStaffGreenRoots(sourceStaff) && !StaffGreenRootsAttackPlayersInPvp.Value)
        {
            hit.m_damage.Modify(0f);
            return;
        }

        // A summon staff whose AttackPlayersInPvp setting is off also deals zero damage to PvP
        // targets.
        if (sourceStaff != null && StaffSummonConfigs.TryGetValue(sourceStaff.PrefabName, out StaffSummonConfig summonConfig) &&
            !summonConfig.AttackPlayersInPvp.Value)
        {
            hit.m_damage.Modify(0f);
            return;
        }

        // Only the first matching source supplies the multiplier, in this order: a direct-attack
        // staff's own PvP value, then the jump, roll and running attack overrides, and last the
        // category's per-role PvP value.
        float pvpMultiplier;
        if (sourceStaff != null && sourceStaff.DirectAttack && sourceStaff.PvpDamageMultiplier != null)
        {
            pvpMultiplier = Mathf.Clamp(sourceStaff.PvpDamageMultiplier.Value, 0f, 10f);
        }
        else if (TryGetJumpAttackPvpDamageMultiplier(attackerCombatant, category, out float jumpPvpMultiplier))
        {
            pvpMultiplier = jumpPvpMultiplier;
        }
        else if (TryGetRollAttackPvpDamageMultiplier(attackerCombatant, category, out float rollPvpMultiplier))
        {
            pvpMultiplier = rollPvpMultiplier;
        }
        else if (TryGetRunningAttackPvpDamageMultiplier(attackerCombatant, category, out float runningPvpMultiplier))
        {
            pvpMultiplier = runningPvpMultiplier;
        }
        else
        {
            pvpMultiplier = Mathf.Clamp(config.GetPvpDamageMultiplier(role), 0f, 10f);
        }

        // The global outgoing and incoming multipliers stack on top of the chosen one. For
        // example, role 1.2 × global 0.5 × taken 0.8 gives 0.48, so 100 damage becomes 48.
        pvpMultiplier *= Mathf.Clamp(GlobalPvpDamageMultiplier?.Value ?? 1f, 0f, 10f);
        // Defender-owned, but deliberately kept in the same stage as the outgoing values so
        // the PvP debug output still shows one final per-hit damage adjustment.
        pvpMultiplier *= Mathf.Clamp(GlobalPvpDamageTakenMultiplier?.Value ?? 1f, 0f, 10f);

        // A multiplier of about 1 is skipped, so a neutral setup leaves the damage values as they
        // were.
        if (!Mathf.Approximately(pvpMultiplier, 1f))
        {
            hit.m_damage.Modify(pvpMultiplier);
        }

        if (ShouldLogDebug("Pvp", "damage", 0.5f))
        {
            WriteDebugEvent("Pvp", $"PvP scaling {SafeName(attacker)} -> {SafeName(victim)} {category}/{role}: combinedOutgoingAndIncoming={pvpMultiplier}.");
        }
    }

    private static void ApplyPvpSummonGlobalDamage(Character victim, Character attacker, [CanBeNull] HitData hit, StaffSpawnOrigin origin)
    {
        // The defender's damage-taken multiplier always applies to summon hits. The global
        // outgoing PvP multiplier is added only when the spawn origin is not ignored and Magic
        // damage tuning is enabled. For example, taken 1 with global 1.5 gives 1.5, but an ignored
        // origin gives 1.
        float multiplier = Mathf.Clamp(GlobalPvpDamageTakenMultiplier?.Value ?? 1f, 0f, 10f);
        if (!IsStaffSpawnOriginIgnored(origin) && IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Damage))
        {
            multiplier *= Mathf.Clamp(GlobalPvpDamageMultiplier?.Value ?? 1f, 0f, 10f);
        }

        if (!Mathf.Approximately(multiplier, 1f))
        {
            hit.m_damage.Modify(multiplier);
        }

        if (ShouldLogDebug("Pvp", "damage", 0.5f))
        {
            WriteDebugEvent("Pvp", $"PvP scaling {SafeName(attacker)} -> {SafeName(victim)} (summon, {origin.StaffPrefabName}): combinedOutgoingAndIncoming={multiplier}.");
        }
    }

    private static void ApplyIncomingPveDamageCurveIfNeeded(Character victim, Character attacker, [CanBeNull] HitData hit, ref HitMetadataRecord outgoing)
    {
        // This curve applies only when a player-rules victim is hit by an attacker that is not
        // under player rules. Player-versus-player hits go through the PvP curve instead.
        if (!UsesPlayerCombatRules(victim) || hit == null)
        {
            return;
        }

        if (UsesPlayerCombatRules(attacker))
        {
            return;
        }

        if (UseDamageCurveInPve == null || !UseDamageCurveInPve.Value)
        {
            return;
        }

        // With the defaults (anchor 100, exponent 0.5, max 1), the PvE curve only ever reduces
        // damage. A 400 raw hit gives sqrt(100/400) = 0.5, while a 25 raw hit gives 2, which is
        // clamped down to 1.
        float baseRawDamage = PveAlternateDamageCurveBaseRawDamage?.Value ?? 100f;
        float exponent = PveAlternateDamageCurveExponent?.Value ?? 0.5f;
        float minimum = PveAlternateDamageCurveMinimumMultiplier?.Value ?? 0f;
        float maximum = PveAlternateDamageCurveMaximumMultiplier?.Value ?? 1f;
        float rawDamage = EstimateHitRawDamageForDamageCurve(hit);
        // The curve inputs are stored before the hit is modified, so later bonuses can be
        // compensated against the same curve. PvE hits are always recorded with the status-effect
        // flag set to false.
        RecordDamageCurve(victim, ref outgoing, false, rawDamage, baseRawDamage, exponent, minimum, maximum);
        float curveMultiplier = EvaluateAlternateDamageCurve(rawDamage, baseRawDamage, exponent, minimum, maximum);
        if (!Mathf.Approximately(curveMultiplier, 1f))
        {
            hit.m_damage.Modify(curveMultiplier);
        }

        // The log key combines the victim instance and the identity of this HitData, so repeated
        // calls for one hit share a single log gate.
        if (IsDebugLogChannelEnabled("Damage") &&
            TryBeginDebugLog($"damage-curve:PvEIncoming:{victim.GetInstanceID()}:{RuntimeHelpers.GetHashCode(hit)}", 0.25f))
        {
            Log.LogInfo("PvE incoming alternate damage curve for " + SafeName(attacker) + " -> " + SafeName(victim) + ": rawDamage=" +
                        rawDamage.ToString("0.###", CultureInfo.InvariantCulture) + ", anchor=" +
                        baseRawDamage.ToString("0.###", CultureInfo.InvariantCulture) + ", exponent=" +
                        exponent.ToString("0.###", CultureInfo.InvariantCulture) + ", min=" +
                        minimum.ToString("0.###", CultureInfo.InvariantCulture) + ", max=" +
                        maximum.ToString("0.###", CultureInfo.InvariantCulture) + ", curve=" +
                        curveMultiplier.ToString("0.###", CultureInfo.InvariantCulture) + ".");
        }
    }

    private static bool ApplyPvpAlternateDamageCurveIfNeeded(Character victim, Character attacker, [CanBeNull] HitData hit, WeaponCategory category, AttackRole role, ref HitMetadataRecord outgoing)
    {
        // Returns true only when the curve was actually evaluated, so the caller can tell whether
        // the PvP curve took over this hit. The category must own PvP tuning first.
        if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp))
        {
            return false;
        }

        if (victim == null || attacker == null || hit == null || victim == attacker)
        {
            return false;
        }

        if (EnablePvpDamageModifiers == null || !EnablePvpDamageModifiers.Value)
        {
            return false;
        }

        if (UseDamageCurveInPvp == null || !UseDamageCurveInPvp.Value)
        {
            return false;
        }

        float baseRawDamage = PvpAlternateDamageCurveBaseRawDamage?.Value ?? 100f;
        float exponent = PvpAlternateDamageCurveExponent?.Value ?? 0.5f;
        float minimum = PvpAlternateDamageCurveMinimumMultiplier?.Value ?? 0f;
        // The PvP default maximum is 2, so unlike the PvE default, small hits can be raised. A 25
        // raw hit becomes sqrt(100/25) = 2, doubling its damage.
        float maximum = PvpAlternateDamageCurveMaximumMultiplier?.Value ?? 2f;
        float rawDamage = EstimateHitRawDamageForDamageCurve(hit);
        // The status-effect flag is true when the hit carries a nonzero status effect hash.
        RecordDamageCurve(victim, ref outgoing, hit.m_statusEffectHash != 0, rawDamage, baseRawDamage, exponent, minimum, maximum);
        float curveMultiplier = EvaluateAlternateDamageCurve(rawDamage, baseRawDamage, exponent, minimum, maximum);
        if (!Mathf.Approximately(curveMultiplier, 1f))
        {
            hit.m_damage.Modify(curveMultiplier);
        }

        if (IsDebugLogChannelEnabled("Pvp") && TryBeginDebugLog($"damage-curve:PvP:{victim.GetInstanceID()}:{RuntimeHelpers.GetHashCode(hit)}", 0.25f))
        {
            Log.LogInfo($"PvP alternate damage curve for {SafeName(attacker)} -> {SafeName(victim)} using {category}/{role}{(attacker is Player ? string.Empty : " (summon)")}: rawBeforeFlankAndCounter={rawDamage.ToString("0.###", CultureInfo.InvariantCulture)}, anchor={baseRawDamage.ToString("0.###", CultureInfo.InvariantCulture)}, exponent={exponent.ToString("0.###", CultureInfo.InvariantCulture)}, min={minimum.ToString("0.###", CultureInfo.InvariantCulture)}, max={maximum.ToString("0.###", CultureInfo.InvariantCulture)}, curve={curveMultiplier.ToString("0.###", CultureInfo.InvariantCulture)}.");
        }

        return true;
    }

    private static float EvaluateAlternateDamageCurve(float rawDamage, float anchor, float exponent, float minimum, float maximum)
    {
        // Zero or negative damage, or a non-positive anchor, gives the neutral multiplier 1. This
        // also avoids dividing by zero in the Pow call.
        if (rawDamage <= 0f || anchor <= 0f)
        {
            return 1f;
        }

        // Negative bounds are raised to 0, and reversed bounds are swapped. For example, min 2 and
        // max 0.5 become min 0.5 and max 2 instead of producing an empty range.
        minimum = Mathf.Max(0f, minimum);
        maximum = Mathf.Max(0f, maximum);
        if (maximum < minimum)
        {
            (minimum, maximum) = (maximum, minimum);
        }

        // The curve is (anchor / rawDamage) ^ exponent. It equals 1 at the anchor, drops for
        // larger hits and rises for smaller ones. A zero exponent gives 1 everywhere.
        float curve = Mathf.Pow(anchor / rawDamage, exponent);
        if (float.IsNaN(curve) || float.IsInfinity(curve))
        {
            return 1f;
        }

        return Mathf.Clamp(curve, minimum, maximum);
    }

    private static float CompensateDamageCurve(float bonus, HitMetadataRecord record)
    {
        // Recomputes the curve multiplier the hit was given, from the inputs stored in the record.
        // If that multiplier is at or near zero, the bonus is returned as is, because dividing by
        // it is not meaningful.
        float oldMultiplier = EvaluateAlternateDamageCurve(record.CurveInput, record.CurveAnchor, record.CurveExponent, record.CurveMinimum, record.CurveMaximum);
        if (oldMultiplier <= 1e-06f)
        {
            return bonus;
        }

        // Evaluates the curve as if the raw damage had been scaled by the bonus, and keeps only
        // the part of the bonus that survives the curve. Example with anchor 100, exponent 0.5 and
        // input 100: old = 1, and a bonus of 1.44 gives new = sqrt(100/144) ≈ 0.833, so the result
        // is 1.44 × 0.833 / 1 = 1.2.
        float newMultiplier = EvaluateAlternateDamageCurve(record.CurveInput * bonus, record.CurveAnchor, record.CurveExponent, record.CurveMinimum, record.CurveMaximum);
        float compensated = bonus * newMultiplier / oldMultiplier;
        if (float.IsNaN(compensated) || float.IsInfinity(compensated))
        {
            return bonus;
        }

        // The result is clamped to between 0 and ReachValueLimit. A NaN or infinite value falls
        // back to the uncompensated bonus.
        return Mathf.Clamp(compensated, 0f, ReachValueLimit);
    }

    private static float EstimateHitRawDamageForDamageCurve(HitData? hit)
    {
        if (hit == null)
        {
            return 0f;
        }

        try
        {
            // Negative channels count as 0 in the sum. For example, blunt 30, fire 10 and poison
            // −5 give 40.
            HitData.DamageTypes damage = hit.m_damage;
            float channelTotal = 0f;
            channelTotal += Mathf.Max(0f, damage.m_damage);
            channelTotal += Mathf.Max(0f, damage.m_blunt);
            channelTotal += Mathf.Max(0f, damage.m_slash);
            channelTotal += Mathf.Max(0f, damage.m_pierce);
            channelTotal += Mathf.Max(0f, damage.m_chop);
            channelTotal += Mathf.Max(0f, damage.m_pickaxe);
            channelTotal += Mathf.Max(0f, damage.m_fire);
            channelTotal += Mathf.Max(0f, damage.m_frost);
            channelTotal += Mathf.Max(0f, damage.m_lightning);
            channelTotal += Mathf.Max(0f, damage.m_poison);
            channelTotal += Mathf.Max(0f, damage.m_spirit);
            // A zero total, or an exception while reading the channels, falls through to the
            // general estimate below.
            if (channelTotal > 0f)
            {
                return channelTotal;
            }
        }
        catch
        {
        }

        float estimate = TryEstimateHitTotalDamage(hit);
        // Estimates of 999999 or more, or not above 0, count as 0. A 0 makes
        // EvaluateAlternateDamageCurve return the neutral multiplier 1.
        return estimate is > 0f and < 999999f ? estimate : 0f;
    }

    private static void ApplyOutgoingAttackDamageCalibration([CanBeNull] Character attacker, [CanBeNull] HitData hit)
    {
        // Resolves the active weapon category and attack role from the attacker's current weapon,
        // then passes them to the full overload.
        if (attacker == null || !UsesPlayerCombatRules(attacker) || hit == null)
        {
            return;
        }

        ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
        WeaponCategory category = ResolveActiveAttackCategory(attacker, weapon);
        AttackRole role = GetCurrentAttackRole(attacker, category);
        ApplyOutgoingAttackDamageCalibration(attacker, hit, category, role, GetConfig(category));
    }

    private static void ApplyOutgoingAttackDamageCalibration(Character attacker, [CanBeNull] HitData hit, WeaponCategory category, AttackRole role, CategoryConfig cfg)
    {
        if (!UsesPlayerCombatRules(attacker) || hit == null || cfg == null)
        {
            return;
        }

        // An attack from a staff spawn origin is checked against Magic damage tuning, whatever
        // category was resolved.
        if (!IsWeaponFeatureEnabled(TryGetCurrentStaffSpawnOrigin(attacker, out _) ? WeaponCategory.Magic : category, ModFeature.Damage))
        {
            return;
        }

        // Continues only on the first call for a given HitData. A hit that is passed in again
        // keeps the multipliers it already received, instead of having them applied twice.
        if (!MarkOutgoingDamageCalibration(hit))
        {
            return;
        }

        // Each factor is clamped to between 0 and 10 before multiplying. For example, base 1.1 ×
        // global 0.9 = 0.99.
        float multiplier = Mathf.Clamp(cfg.GetBaseDamageMultiplier(), 0f, 10f) * Mathf.Clamp(GlobalDamageMultiplier.Value, 0f, 10f);
        if (!Mathf.Approximately(multiplier, 1f))
        {
            hit.m_damage.Modify(multiplier);
        }
        // At most one of these movement multipliers applies, in the order jump, roll, running. The
        // per-role damage rate is used only when none of them matches. Unlike the others, the roll
        // check also takes cfg.
        if (TryGetPlayerCombatant(attacker, out Character jumpPlayer) && TryGetJumpAttackDamageMultiplier(jumpPlayer, category, out float jumpExtraMultiplier))
        {
            if (!Mathf.Approximately(jumpExtraMultiplier, 1f)) hit.m_damage.Modify(jumpExtraMultiplier);
        }
        else if (TryGetPlayerCombatant(attacker, out Character rollPlayer) && TryGetRollAttackDamageMultiplier(rollPlayer, category, cfg, out float rollMultiplier))
        {
            if (!Mathf.Approximately(rollMultiplier, 1f)) hit.m_damage.Modify(rollMultiplier);
        }
        else if (TryGetPlayerCombatant(attacker, out Character runningPlayer) && TryGetRunningAttackDamageMultiplier(runningPlayer, category, out float runningMultiplier))
        {
            if (!Mathf.Approximately(runningMultiplier, 1f)) hit.m_damage.Modify(runningMultiplier);
        }
        else
        {
            float roleDamageMultiplier = Mathf.Clamp(cfg.GetDamageRateMultiplier(role), 0f, 10f);
            if (!Mathf.Approximately(roleDamageMultiplier, 1f))
            {
                hit.m_damage.Modify(roleDamageMultiplier);
            }
        }

        // The airborne bonus stacks on top of the multiplier chosen above. It stays 1 in the debug
        // output when no airborne state applies.
        float airborneDamageMultiplier = 1f;
        if (TryGetPlayerCombatant(attacker, out Character airbornePlayer) &&
            TryGetAirborneMeleeDamageMultiplier(airbornePlayer, category, role, out airborneDamageMultiplier) &&
            !Mathf.Approximately(airborneDamageMultiplier, 1f))
        {
            hit.m_damage.Modify(airborneDamageMultiplier);
        }

        // A throwable attack is recognised from the attack instance the player started. Its
        // multiplier is clamped to between 0 and 100, a wider range than the other multipliers
        // here.
        if (TryGetPlayerCombatant(attacker, out Character throwablePlayer))
        {
            ItemDrop.ItemData throwableWeapon = GetCurrentWeapon(throwablePlayer);
            if (TryGetOriginatingAttackInstance(throwablePlayer, out object throwableAttackInstance) &&
                IsThrowableAttack(throwableAttackInstance, throwableWeapon))
            {
                float throwableDamageMultiplier = ThrowableDamageMultiplier != null
                    ? Mathf.Clamp(ThrowableDamageMultiplier.Value, 0f, 100f)
                    : 1f;
                if (!Mathf.Approximately(throwableDamageMultiplier, 1f))
                {
                    hit.m_damage.Modify(throwableDamageMultiplier);
                }

                if (Debug(DebugRanged) && TryBeginDebugLog($"throwable-damage:{RuntimeHelpers.GetHashCode(hit)}", 0.25f))
                {
                    Log.LogInfo($"Applied bomb-style throwable damage multiplier x{throwableDamageMultiplier.ToString(CultureInfo.InvariantCulture)} once to propagated projectile/AOE HitData for {SafeName(throwablePlayer)}; attackHash={RuntimeHelpers.GetHashCode(throwableAttackInstance)}.");
                }
            }
        }

        // The chop and pickaxe channels and the physical damage types are adjusted last, after all
        // the scaling above has been applied.
        ApplyUtilityDamageChannelMultipliers(attacker, hit, category, cfg, role);
        ApplyPhysicalDamageTypes(attacker, hit, category, role);

        if (ShouldLogDebug("Damage", "outgoing", 0.5f))
        {
            WriteDebugEvent("Damage", $"Applied outgoing tuning for {SafeName(attacker)} {category}/{role}: baseAndGlobal={multiplier}, airborne={airborneDamageMultiplier}, blunt={hit.m_damage.m_blunt}, slash={hit.m_damage.m_slash}, pierce={hit.m_damage.m_pierce}, chop={hit.m_damage.m_chop}, pickaxe={hit.m_damage.m_pickaxe}.");
        }
    }

    private static void ApplyUtilityDamageChannelMultipliers([CanBeNull] Character attacker, [CanBeNull] HitData hit, WeaponCategory category, [CanBeNull] CategoryConfig cfg, AttackRole role)
    {
        if (hit == null || cfg == null)
        {
            return;
        }

        // Per-role chop and pickaxe values are the defaults. A jump, roll or running override
        // replaces chop, and replaces pickaxe only when that same state also has a pickaxe
        // override. A state is only considered when its chop override is found.
        float chopMultiplier = Mathf.Clamp(cfg.GetChopDamageMultiplier(role), 0f, 10f);
        float pickaxeMultiplier = Mathf.Clamp(cfg.GetPickaxeDamageMultiplier(role), 0f, 10f);
        if (TryGetPlayerCombatant(attacker, out Character jumpPlayer) &&
            TryGetJumpAttackChopDamageMultiplier(jumpPlayer, category, out float jumpChopMultiplier))
        {
            chopMultiplier = jumpChopMultiplier;
            if (TryGetJumpAttackPickaxeDamageMultiplier(jumpPlayer, category, out float jumpPickaxeMultiplier))
            {
                pickaxeMultiplier = jumpPickaxeMultiplier;
            }
        }
        else if (TryGetPlayerCombatant(attacker, out Character rollPlayer) &&
            TryGetRollAttackChopDamageMultiplier(rollPlayer, category, out float rollChopMultiplier))
        {
            chopMultiplier = rollChopMultiplier;
            if (TryGetRollAttackPickaxeDamageMultiplier(rollPlayer, category, out float rollPickaxeMultiplier))
            {
                pickaxeMultiplier = rollPickaxeMultiplier;
            }
        }
        else if (TryGetPlayerCombatant(attacker, out Character runningPlayer) &&
            TryGetRunningAttackChopDamageMultiplier(runningPlayer, category, out float runningChopMultiplier))
        {
            chopMultiplier = runningChopMultiplier;
            if (TryGetRunningAttackPickaxeDamageMultiplier(runningPlayer, category, out float runningPickaxeMultiplier))
            {
                pickaxeMultiplier = runningPickaxeMultiplier;
            }
        }

        // A non-pickaxe weapon that already deals pickaxe damage keeps it unscaled when its
        // category's default pickaxe multiplier is 0 or less, so that damage is not wiped out.
        if (category != WeaponCategory.Pickaxe &&
            !Mathf.Approximately(hit.m_damage.m_pickaxe, 0f) &&
            DefaultPickaxeDamageMultiplier(category) <= 0f)
        {
            pickaxeMultiplier = 1f;
        }

        // These channels are multiplied directly, with no skip near 1. For example, chop 20 × 0.5
        // = 10.
        hit.m_damage.m_chop *= chopMultiplier;
        hit.m_damage.m_pickaxe *= pickaxeMultiplier;
    }

    private static bool MarkOutgoingDamageCalibration([CanBeNull] HitData hit)
    {
        if (hit == null)
        {
            return false;
        }

        // Returns true only for the first caller that marks this hit, and false when it is already
        // present.
        if (OutgoingDamageCalibratedHits.TryGetValue(hit, out _))
        {
            return false;
        }

        try
        {
            // If Add throws, false is returned, so the caller skips calibration for this hit.
            OutgoingDamageCalibratedHits.Add(hit, ProcessedHitMarker.Instance);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetAirborneMeleeDamageMultiplier(Character player, WeaponCategory category, AttackRole role, out float multiplier)
    {
        multiplier = 1f;
        // Only airborne-bonus categories with a recorded attack state can get a multiplier. When
        // false is returned, the out value stays 1.
        if (player == null || !IsAirborneBonusWeaponCategory(category))
        {
            return false;
        }

        if (!AttackStates.TryGetValue(player, out AttackRuntimeState state))
        {
            return false;
        }

        // A stale attack state is cleaned up here, so later lookups for this player no longer find
        // it.
        if (!IsAttackRuntimeStateLive(player, state))
        {
            CleanupAttackInstance(state.AttackInstance, player);
            return false;
        }

        // The attack must still be running, must have started while airborne, and must belong to
        // the same public weapon category. A missing attack instance is allowed, but a present one
        // must be melee or area.
        if (!CharacterReportsInAttack(player) || !state.StartedAirborne || !SamePublicWeaponCategory(state.Category, category))
        {
            return false;
        }
        if (state.AttackInstance != null && !IsMeleeOrAreaAttackInstance(state.AttackInstance))
        {
            return false;
        }

        AttackRole effectiveRole = state.Role;
        // If the current role differs from the stored one and is not Active, prefer the current role.
        if (effectiveRole != role && role != AttackRole.Active)
        {
            effectiveRole = role;
        }

        // The value is read from the config of the stored category, not from the category that was
        // passed in.
        multiplier = Mathf.Clamp(GetConfig(state.Category).GetAirborneDamageMultiplier(effectiveRole), 0f, 10f);
        return true;
    }

    private static bool TryGetAirborneMeleeStaggerMultiplier(Character player, WeaponCategory category, AttackRole role, out float multiplier)
    {
        multiplier = 1f;
        // Same gates as the airborne damage multiplier, plus the Staggering feature must be
        // applied for this category.
        if (player == null || !IsAirborneBonusWeaponCategory(category) || !IsFeatureApplied(category, ModFeature.Staggering))
        {
            return false;
        }

        if (!AttackStates.TryGetValue(player, out AttackRuntimeState state))
        {
            return false;
        }

        if (!IsAttackRuntimeStateLive(player, state))
        {
            CleanupAttackInstance(state.AttackInstance, player);
            return false;
        }

        if (!CharacterReportsInAttack(player) || !state.StartedAirborne || !SamePublicWeaponCategory(state.Category, category))
        {
            return false;
        }
        if (state.AttackInstance != null && !IsMeleeOrAreaAttackInstance(state.AttackInstance))
        {
            return false;
        }

        // Keeps the stored role unless the current role differs and is not Active. For example, if
        // the stored role is A and the current role is B, then B is used; if the current role is
        // Active, A is kept.
        AttackRole effectiveRole = state.Role;
        if (effectiveRole != role && role != AttackRole.Active)
        {
            effectiveRole = role;
        }

        multiplier = Mathf.Clamp(GetConfig(state.Category).GetAirborneStaggerMultiplier(effectiveRole), 0f, 10f);
        return true;
    }

    private static bool TryGetAirborneMeleeRotationMultiplier(Character player, WeaponCategory category, AttackRole role, out float multiplier)
    {
        multiplier = 1f;
        if (player == null || !IsAirborneBonusWeaponCategory(category))
        {
            return false;
        }

        if (!AttackStates.TryGetValue(player, out AttackRuntimeState state))
        {
            return false;
        }

        if (!IsAttackRuntimeStateLive(player, state))
        {
            CleanupAttackInstance(state.AttackInstance, player);
            return false;
        }

        if (!CharacterReportsInAttack(player) || !state.StartedAirborne || !SamePublicWeaponCategory(state.Category, category))
        {
            return false;
        }
        // Same gates as the airborne damage multiplier, except that a spear throw that qualifies
        // for rotation is accepted as well as melee or area attacks.
        if (state.AttackInstance != null && !IsMeleeOrAreaAttackInstance(state.AttackInstance) &&
            !IsSpearThrowForRotation(state.AttackInstance, category, role))
        {
            return false;
        }

        AttackRole effectiveRole = state.Role;
        if (effectiveRole != role && role != AttackRole.Active)
        {
            effectiveRole = role;
        }

        multiplier = Mathf.Clamp(GetConfig(state.Category).GetAirborneRotationFactor(effectiveRole), 0f, 10f);
        return true;
    }

    private static void ApplyKnockbackForceModifiers(Character? victim, Character attacker, [CanBeNull] HitData hit)
    {
        if (hit == null || victim == null)
        {
            return;
        }

        // Player combatants get weapon-based knockback tuning. Other attackers are handled in the
        // enemy branch below, and only when they hit a PvP-like target.
        if (TryGetPlayerCombatant(attacker, out Character attackerCombatant))
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon(attackerCombatant);
            WeaponCategory category = ResolveActiveAttackCategory(attackerCombatant, weapon);
            if (!IsWeaponFeatureEnabled(category, ModFeature.Knockback))
            {
                return;
            }
            AttackRole role = GetCurrentAttackRole(attackerCombatant, category);

            float playerMultiplier;
            // The grappling hook uses its own multiplier, clamped to between 0 and 20. Otherwise
            // the first match among jump, roll and running is used, and then the per-role value.
            if (IsGrapplingHook(weapon))
            {
                playerMultiplier = Mathf.Clamp(GrapplingHookKnockbackMultiplier?.Value ?? 1f, 0f, 20f);
            }
            else if (TryGetJumpAttackKnockbackForceMultiplier(attackerCombatant, category, out float jumpPlayerMultiplier))
            {
                playerMultiplier = jumpPlayerMultiplier;
            }
            else if (TryGetRollAttackKnockbackForceMultiplier(attackerCombatant, category, out float rollPlayerMultiplier))
            {
                playerMultiplier = rollPlayerMultiplier;
            }
            else if (TryGetRunningAttackKnockbackForceMultiplier(attackerCombatant, category, out float runningPlayerMultiplier))
            {
                playerMultiplier = runningPlayerMultiplier;
            }
            else
            {
                playerMultiplier = Mathf.Clamp(GetConfig(category).GetKnockbackForceMultiplier(role), 0f, 10f);
            }
            // For example, a role value of 1.5 × global 0.5 gives 0.75, so a push force of 40
            // becomes 30.
            playerMultiplier *= Mathf.Clamp(GlobalPlayerKnockbackMultiplier.Value, 0f, 10f);
            if (!Mathf.Approximately(playerMultiplier, 1f))
            {
                hit.m_pushForce *= playerMultiplier;
            }

            if (IsWeaponFeatureEnabled(category, ModFeature.Pvp) && EnablePvpDamageModifiers.Value && IsPvpLikeTarget(victim) && attacker != victim)
            {
                // The PvP knockback of a direct-attack staff replaces all other PvP knockback
                // scaling, including the global PvP multiplier, and the method returns before the
                // debug log.
                if (TryGetDamageSourceStaffConfig(attacker, out StaffConfig sourceStaff) &&
                    sourceStaff.DirectAttack && sourceStaff.PvpKnockbackForceMultiplier != null)
                {
                    float staffMultiplier = Mathf.Clamp(sourceStaff.PvpKnockbackForceMultiplier.Value, 0f, 10f);
                    hit.m_pushForce *= staffMultiplier;
                    return;
                }

                float pvpKnockbackMultiplier;
                // The grappling hook gets no per-role PvP knockback, but the global PvP knockback
                // multiplier still applies to it.
                if (IsGrapplingHook(weapon))
                {
                    pvpKnockbackMultiplier = 1f;
                }
                else if (TryGetJumpAttackPvpKnockbackForceMultiplier(attackerCombatant, category, out float jumpPvpMultiplier))
                {
                    pvpKnockbackMultiplier = jumpPvpMultiplier;
                }
                else if (TryGetRollAttackPvpKnockbackForceMultiplier(attackerCombatant, category, out float rollPvpMultiplier))
                {
                    pvpKnockbackMultiplier = rollPvpMultiplier;
                }
                else if (TryGetRunningAttackPvpKnockbackForceMultiplier(attackerCombatant, category, out float runningPvpMultiplier))
                {
                    pvpKnockbackMultiplier = runningPvpMultiplier;
                }
                else
                {
                    pvpKnockbackMultiplier = Mathf.Clamp(GetConfig(category).GetPvpKnockbackForceMultiplier(role), 0f, 10f);
                }
                pvpKnockbackMultiplier *= GlobalPvpKnockbackMultiplier != null ? Mathf.Clamp(GlobalPvpKnockbackMultiplier.Value, 0f, 10f) : 1f;
                if (!Mathf.Approximately(pvpKnockbackMultiplier, 1f))
                {
                    hit.m_pushForce *= pvpKnockbackMultiplier;
                }
            }
        }
        else if (IsPvpLikeTarget(victim) && attacker != null && attacker != victim)
        {
            float enemyMultiplier = Mathf.Clamp(EnemyKnockbackDealtMultiplier.Value, 0f, 10f);
            // Ranged enemy hits multiply the projectile factor onto the general enemy factor. For
            // example, 1.2 × 0.5 = 0.6.
            if (hit.m_ranged && EnemyProjectileKnockbackMultiplier != null)
            {
                enemyMultiplier *= Mathf.Clamp(EnemyProjectileKnockbackMultiplier.Value, 0f, 10f);
            }
            if (!Mathf.Approximately(enemyMultiplier, 1f))
            {
                hit.m_pushForce *= enemyMultiplier;
            }
        }

        if (ShouldLogDebug("Knockback", "outgoing", 0.5f))
        {
            WriteDebugEvent("Knockback", $"Push force after outgoing tuning {SafeName(attacker)} -> {SafeName(victim)}: {hit.m_pushForce}.");
        }
    }

    private void BindDebugLogChannels()
    {
        // Clearing the channels first lets this method run again without keeping entries from an
        // earlier call.
        DebugLogChannels.Clear();
        foreach ((string key, string configKey, string label, string description) in DebugLogChannelDefinitions)
        {
            // Only the YAMLConfigs channel leaves out the "Requires Debug Logging" note in its
            // description.
            string scope = key == "YAMLConfigs" ? string.Empty : "Requires Debug Logging. ";
            DebugLogChannels[key] = BindConfig(
                "Debug",
                configKey,
                false,
                scope + description + " Local diagnostics only; Off by default and preserved by both rulesets.");
        }

        // Each named channel is cached in its own field. Every key read here must be present in
        // DebugLogChannelDefinitions.
        DebugAttackLifecycle = DebugLogChannels["AttackLifecycle"];
        DebugSledgeAlternateMoveset = DebugLogChannels["SledgeAlternateMoveset"];
        DebugSpearAlternateMoveset = DebugLogChannels["SpearAlternateMoveset"];
        DebugCounterDamage = DebugLogChannels["CounterDamage"];
        DebugHitStop = DebugLogChannels["HitStop"];
        DebugMovement = DebugLogChannels["Movement"];
        DebugYamlConfigs = DebugLogChannels["YAMLConfigs"];
        DebugHyperArmorLifecycle = DebugLogChannels["HyperArmorLifecycle"];
        DebugHyperArmorDamageMitigation = DebugLogChannels["HyperArmorDamageMitigation"];
        DebugPlayerSystems = DebugLogChannels["PlayerSystems"];
        DebugNegativeStamina = DebugLogChannels["NegativeStamina"];
        DebugRanged = DebugLogChannels["Ranged"];
        DebugBlocking = DebugLogChannels["Blocking"];
        DebugPvpTestDummyOutput = DebugLogChannels["PvpTestDummyOutput"];
    }

    /// <summary>
    /// On no match, returns false with an empty label and order 0.
    /// </summary>
    private static bool TryGetDebugLogPresentation(string normalizedKey, out string label, out int order)
    {
        label = string.Empty;
        order = 0;
        for (int i = 0; i < DebugLogChannelDefinitions.Length; i++)
        {
            (string _, string configKey, string boolLabel, string _) = DebugLogChannelDefinitions[i];
            // The key is matched against the config key, not the channel key, and case is ignored.
            if (string.Equals(configKey, normalizedKey, StringComparison.OrdinalIgnoreCase))
            {
                label = "Log - " + boolLabel;
                // Earlier definitions get higher order values, spaced 10 apart: index 0 gives 1800
                // and index 3 gives 1770.
                order = 1800 - i * 10;
                return true;
            }
        }
        return false;
    }

    // Native Valheim god mode and this mod's debug mode both leave 1 HP of lethal damage (Valheim's own protection).
    private static bool IsGcoOrNativeGodModeForDamage(Character character)
    {
        // Debug mode counts only for the local player.
        return character.InGodMode() || (character is Player player && player == Player.m_localPlayer && IsValreZaDebugModeActive());
    }
}
