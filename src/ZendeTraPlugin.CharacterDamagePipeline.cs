/*
 * Runs Character damage hooks, written as Harmony patch methods (`__instance`, `__state`,
 * `__exception`), that reshape each hit before it lands. `CharacterDamagePrefix` builds a
 * `HitMetadataRecord` section by section while running an ordered chain of calibrations on the
 * `HitData`. Unless sending is ready at invoke time, it also runs `ApplyFinalDamageStage` for
 * damage curves and global damage taken, then stages the record in `__state`. Helper methods
 * supply the execution multiplier, sneak XP, flanking settings and block-angle scaling;
 * block-angle scaling temporarily rewrites `hit.m_dir`, and the original is kept in a dictionary
 * until it is restored. The ApplyDamage and RPC damage hooks open PvP test dummy scopes, capture
 * before/after health for debug logs, arm crit-sound suppression for planned flank dings and heal
 * dummies that reach zero health.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns false and leaves `multiplier` at 1 when Execution is off for the active attack
    /// category. Otherwise it multiplies the global multiplier (clamped 0–20, or 2 when the config
    /// entry is null) by the local role and attack-state multiplier, then clamps the product to
    /// 0–100. Example: global 2 × local 1.5 gives 3, while global 20 × local 20 gives 400, which is
    /// clamped to 100.
    /// </summary>
    private static bool TryGetOutgoingExecutionMultiplier(Character player, out float multiplier)
    {
        multiplier = 1f;
        ItemDrop.ItemData currentWeapon = GetCurrentWeapon(player);
        WeaponCategory category = ResolveActiveAttackCategory(player, currentWeapon);

        if (!IsWeaponFeatureEnabled(category, ModFeature.Execution))
        {
            return false;
        }

        AttackRole role = GetCurrentAttackRole(player, category);
        float global = GlobalDamageToStaggeredEnemiesMultiplier != null
            ? Mathf.Clamp(GlobalDamageToStaggeredEnemiesMultiplier.Value, 0f, 20f)
            : 2f;
        float local = GetLocalDamageToStaggeredEnemyMultiplier(player, category, role);
        multiplier = Mathf.Clamp(global * local, 0f, 100f);

        // Only the log line is throttled; the multiplier is computed and returned whether or not
        // the debug event is written.
        if (ShouldLogDebug(
                "Execution",
                "multiplier-sent",
                0.25f))
        {
            WriteDebugEvent(
                "Execution",
                $"Damage-to-staggered-enemy multiplier sent for {SafeName(player)} " +
                $"using {category} {role}: " +
                $"{multiplier.ToString(CultureInfo.InvariantCulture)}.");
        }

        return true;
    }

    /// <summary>
    /// Returns 0 unless the feature is on. Otherwise it starts from the base amount (default 1,
    /// clamped 0–100), optionally multiplies by the hit's backstab bonus clamped 1–100 so a bonus
    /// below 1 never shrinks the XP, multiplies ranged hits by the ranged factor (default 0.5,
    /// clamped 0–10) and clamps the result to 0–1000. Example: base 1, backstab bonus 3, ranged 0.5
    /// gives 1.5.
    /// </summary>
    private static float ComputeOutgoingSneakXp(HitData hit)
    {
        if (SneakXpOnSuccessfulSneakAttack == null ||
            !SneakXpOnSuccessfulSneakAttack.Value)
        {
            return 0f;
        }

        float amount = Mathf.Clamp(
            SneakXpOnSuccessfulSneakAttackBaseAmount != null
                ? SneakXpOnSuccessfulSneakAttackBaseAmount.Value
                : 1f,
            0f,
            100f);

        // A zero base ends here, so the scaling steps below cannot turn it into anything else.
        if (amount <= 0f)
        {
            return 0f;
        }

        if (SneakXpScalesWithSneakDamageMultiplier != null &&
            SneakXpScalesWithSneakDamageMultiplier.Value)
        {
            amount *= Mathf.Clamp(hit.m_backstabBonus, 1f, 100f);
        }

        if (hit.m_ranged)
        {
            amount *= Mathf.Clamp(
                SneakXpRangedAttackMultiplier != null
                    ? SneakXpRangedAttackMultiplier.Value
                    : 0.5f,
                0f,
                10f);
        }

        return Mathf.Clamp(amount, 0f, 1000f);
    }

    /// <summary>
    /// Three gates apply in order: the Flanking feature for the category, the category's
    /// config-overwrite flag, then the per-category role setting. When the category has no entry,
    /// the hard-coded defaults decide.
    /// </summary>
    private static bool GetConfiguredFlankingDamageEnabled(
        WeaponCategory category,
        AttackRole role)
    {
        if (!IsWeaponFeatureEnabled(
                category,
                ModFeature.Flanking))
        {
            return false;
        }

        if (!IsSdwConfigOverwriteEnabled(category))
        {
            return false;
        }

        if (AttackFlankingDamageEnabled.TryGetValue(
                category,
                out RoleSettings<bool> settings))
        {
            return settings.Get(role).Value;
        }

        return DefaultGooFlankingDamageEnabled(category, role);
    }

    /// <summary>
    /// A category with its own ding setting uses it. Otherwise the ding follows whether flank
    /// damage is enabled, including that method's feature and overwrite gates.
    /// </summary>
    private static bool GetConfiguredFlankingDingEnabled(
        WeaponCategory category,
        AttackRole role)
    {
        return AttackFlankingDingEnabled.TryGetValue(
                   category,
                   out RoleSettings<bool> settings)
            ? settings.Get(role).Value
            : GetConfiguredFlankingDamageEnabled(category, role);
    }

    /// <summary>
    /// PvP and non-PvP hits read separate dictionaries. A category missing from the chosen one gets
    /// a neutral 1, and stored values are clamped to 0–20. No feature or overwrite gate is checked
    /// here.
    /// </summary>
    private static float GetConfiguredFlankingDamageMultiplier(
        WeaponCategory category,
        AttackRole role,
        bool pvp)
    {
        Dictionary<WeaponCategory, RoleSettings<float>> settingsByCategory = pvp
            ? AttackPvpFlankingDamageMultipliers
            : AttackFlankingDamageMultipliers;

        return settingsByCategory.TryGetValue(
            category,
            out RoleSettings<float> settings)
            ? Mathf.Clamp(settings.Get(role).Value, 0f, 20f)
            : 1f;
    }

    /// <summary>
    /// Stagger uses one value per category with no role split; a missing category yields 1, and
    /// values are clamped to 0–20.
    /// </summary>
    private static float GetConfiguredFlankingStaggerMultiplier(WeaponCategory category)
    {
        return FlankingStaggerMultipliers.TryGetValue(
            category,
            out ConfigEntry<float> entry)
            ? Mathf.Clamp(entry.Value, 0f, 20f)
            : 1f;
    }

    /// <summary>
    /// By default, bow, crossbow and magic never flank, and spear flanks on every role except
    /// Secondary.
    /// </summary>
    private static bool DefaultGooFlankingDamageEnabled(
        WeaponCategory category,
        AttackRole role)
    {
        if (category == WeaponCategory.Bow ||
            category == WeaponCategory.Crossbow ||
            category == WeaponCategory.Magic)
        {
            return false;
        }

        return !(category == WeaponCategory.Spear && role == AttackRole.Secondary);
    }

    /// <summary>
    /// The Sledge check comes first, so sledges always get 1. Knife and DualKnives get 2, and every
    /// other category returns one of the two named constants depending on `pvp`.
    /// </summary>
    private static float DefaultGooFlankingDamageMultiplier(
        WeaponCategory category,
        bool pvp)
    {
        if (category == WeaponCategory.Sledge)
        {
            return 1f;
        }

        return category == WeaponCategory.Knife ||
               category == WeaponCategory.DualKnives
            ? 2f
            : pvp
                ? SledgeAltDirectHitRayStartHeightDefaultMeters
                : GcoEnabledParryBaseBonus;
    }

    /// <summary>
    /// Scales the frontal block cone without touching the block check itself. It rewrites
    /// `hit.m_dir` so that the same test used for `currentlyFrontalBlock` (dot of hit direction and
    /// facing ≤ 0) gives the answer the scaled cone wants. Does nothing for a neutral multiplier,
    /// missing inputs or a near-vertical facing or hit direction.
    /// </summary>
    private static void ApplyEffectiveBlockAngleMultiplier(
        Humanoid blocker,
        ItemDrop.ItemData activeBlocker,
        HitData hit)
    {
        if (blocker == null || activeBlocker?.m_shared == null || hit == null)
        {
            return;
        }

        float multiplier = GetConfiguredEffectiveBlockAngleMultiplier(activeBlocker);

        if (Mathf.Approximately(multiplier, 1f))
        {
            return;
        }

        // The unscaled cone is a 90° half-angle, i.e. the whole front hemisphere. The threshold is
        // −cos(halfAngle), and the clamp below 180° keeps the cone from covering every direction.
        // Example: multiplier 1.5 gives 135° and threshold ≈ 0.707, so a side hit (alignment 0)
        // becomes frontal. Multiplier 0.5 gives 45° and threshold ≈ −0.707, so that side hit no
        // longer counts.
        float originalHalfAngleDegrees = 90f;
        float blockThreshold = -Mathf.Cos(
            Mathf.Clamp(originalHalfAngleDegrees * multiplier, 0f, 179.9f)
            * Mathf.Deg2Rad);

        Vector3 blockerForward = blocker.transform.forward;
        // Both vectors are flattened to the horizontal plane so the cone comparison ignores
        // height; the current-state test below still uses the raw 3D vectors.
        Vector3 blockerForwardPlanar = Vector3.ProjectOnPlane(blockerForward, Vector3.up);
        Vector3 hitDirectionPlanar = Vector3.ProjectOnPlane(hit.m_dir, Vector3.up);

        if (blockerForwardPlanar.sqrMagnitude < 0.0001f ||
            hitDirectionPlanar.sqrMagnitude < 0.0001f)
        {
            return;
        }

        blockerForwardPlanar.Normalize();
        hitDirectionPlanar.Normalize();

        float alignment = Vector3.Dot(hitDirectionPlanar, blockerForwardPlanar);

        bool currentlyFrontalBlock = Vector3.Dot(hit.m_dir, blockerForward) <= 0f;
        bool desiredFrontalBlock = alignment <= blockThreshold;

        // Rewrites only when the outcome must change, and only in the direction of the multiplier:
        // widening (> 1) can only turn a rear or side hit frontal, and narrowing (< 1) can only
        // turn a frontal hit into a non-frontal one.
        if (currentlyFrontalBlock == desiredFrontalBlock ||
            desiredFrontalBlock != multiplier > 1f)
        {
            return;
        }

        // Only the first original is stored, so a second call on the same hit cannot replace the
        // true direction with an already rewritten one. The entry lives until
        // `RestoreEffectiveBlockAngleHitDir` removes it.
        if (!EffectiveBlockAngleOriginalHitDirs.ContainsKey(hit))
        {
            EffectiveBlockAngleOriginalHitDirs[hit] = hit.m_dir;
        }

        if (desiredFrontalBlock)
        {
            // The new direction runs sideways along the horizontal perpendicular of the facing,
            // toward the side the hit came from, and keeps the original vertical component.
            Vector3 rotationAxis = Vector3.Cross(Vector3.up, blockerForwardPlanar);

            if (rotationAxis.sqrMagnitude < 0.0001f)
            {
                rotationAxis = Vector3.right;
            }

            rotationAxis.Normalize();

            float rotationDirection = Mathf.Sign(
                Vector3.Dot(hitDirectionPlanar, rotationAxis));

            if (Mathf.Approximately(rotationDirection, 0f))
            {
                rotationDirection = 1f;
            }

            Vector3 newDir = rotationAxis * rotationDirection
                             + Vector3.up * hit.m_dir.y;
            // Removing the facing component plus 0.05 makes the dot with the unit `blockerForward`
            // exactly −0.05, which stays negative after normalizing. The hit therefore lands just
            // inside the frontal test.
            newDir -= blockerForward
                      * (Vector3.Dot(newDir, blockerForward) + 0.05f);

            hit.m_dir = newDir.normalized;
        }
        else
        {
            // The facing direction itself has a dot of 1 with the facing, so the frontal test
            // fails and the block is treated as non-frontal.
            hit.m_dir = blockerForward;
        }
    }

    /// <summary>
    /// Puts back the direction saved by `ApplyEffectiveBlockAngleMultiplier` and drops the
    /// dictionary entry. Hits that were never rewritten are left untouched.
    /// </summary>
    private static void RestoreEffectiveBlockAngleHitDir(HitData hit)
    {
        if (hit == null)
        {
            return;
        }

        if (EffectiveBlockAngleOriginalHitDirs.TryGetValue(
                hit,
                out Vector3 originalDirection))
        {
            hit.m_dir = originalDirection;
            EffectiveBlockAngleOriginalHitDirs.Remove(hit);
        }
    }

    /// <summary>
    /// Returns 1 when Blocking is off for the item. Otherwise the global multiplier (0–4, default
    /// 1) is combined with one item-specific factor: the shield-size entry for shields, the
    /// prefab-keyed entry for staffs, or the category entry for other weapons when their overwrite
    /// flag is on. The result is always clamped to 0–4. Example: global 1.5 × tower 2 = 3, while
    /// global 2 × 3 = 6, clamped to 4.
    /// </summary>
    private static float GetConfiguredEffectiveBlockAngleMultiplier(
        ItemDrop.ItemData blocker)
    {
        if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
        {
            return 1f;
        }

        float multiplier = GlobalEffectiveBlockAngleMultiplier != null
            ? Mathf.Clamp(GlobalEffectiveBlockAngleMultiplier.Value, 0f, 4f)
            : 1f;

        // An item without shared data gets the global multiplier alone.
        if (blocker?.m_shared == null)
        {
            return multiplier;
        }

        if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            ConfigEntry<float> shieldEntry = GetShieldEffectiveBlockAngleEntry(blocker);
            multiplier *= shieldEntry != null
                ? Mathf.Clamp(shieldEntry.Value, 0f, 4f)
                : 1f;

            return Mathf.Clamp(multiplier, 0f, 4f);
        }

        if (TryGetStaffConfig(blocker, out StaffConfig staffConfig) &&
            StaffEffectiveBlockAngleMultipliers.TryGetValue(
                staffConfig.PrefabName,
                out ConfigEntry<float> staffEntry))
        {
            multiplier *= Mathf.Clamp(staffEntry.Value, 0f, 4f);
            return Mathf.Clamp(multiplier, 0f, 4f);
        }

        WeaponCategory category =
            ClassifyWeaponForEquipmentContext(blocker);

        return IsSdwConfigOverwriteEnabled(category) &&
               WeaponEffectiveBlockAngleMultipliers.TryGetValue(
                   category,
                   out ConfigEntry<float> weaponEntry)
            ? Mathf.Clamp(
                multiplier * Mathf.Clamp(weaponEntry.Value, 0f, 4f),
                0f,
                4f)
            : Mathf.Clamp(multiplier, 0f, 4f);
    }

    /// <summary>
    /// The tower check runs before the buckler check, and any shield matching neither uses the
    /// medium entry.
    /// </summary>
    private static ConfigEntry<float> GetShieldEffectiveBlockAngleEntry(ItemDrop.ItemData blocker)
    {
        if (IsTowerShield(blocker))
        {
            return ShieldTowerEffectiveBlockAngleMultiplier;
        }

        if (IsBuckler(blocker))
        {
            return ShieldBucklerEffectiveBlockAngleMultiplier;
        }

        return ShieldMediumEffectiveBlockAngleMultiplier;
    }

    /// <summary>
    /// The order of steps matters because each calibration mutates the same `HitData` seen by the
    /// next. Reach and sent sections are always collected. With gameplay disabled, only those are
    /// staged; otherwise the weapon-modifier chain runs, then PvP damage and summon damage-taken
    /// calibration, then optionally the final stage. `__state` carries the staged record out of the
    /// prefix.
    /// </summary>
    private static void CharacterDamagePrefix(
        Character __instance,
        HitData hit,
        out HitMetadataRecord __state)
    {
        __state = null;

        if (hit == null ||
            __instance == null)
        {
            return;
        }

        HitMetadataRecord outgoing = null;
        TryAddReachSection(__instance, hit, ref outgoing);
        TryAddSentSection(__instance, hit, ref outgoing);

        // With gameplay off, the record is staged only if a reach or sent section exists, so plain
        // hits leave `__state` null.
        if (!GcoGameplayEnabled)
        {
            if (outgoing != null)
            {
                __state = StageOutgoingHitMetadata(__instance, hit, outgoing);
            }

            return;
        }

        Character attacker = GetAttacker(hit);
        TryAddWeaponEffectSection(hit, ref outgoing);
        if (WeaponModifiersActive)
        {
            MarkMeleeHitStopPvpIfNeeded(__instance, attacker);

            SuppressBlockedPvpStaffSpawnDamageIfNeeded(
                __instance,
                attacker,
                hit);

            ApplyStaffSpawnDamageIfNeeded(
                __instance,
                attacker,
                hit);

            ApplySummonPvpRowsIfNeeded(
                __instance,
                attacker,
                hit);

            ApplyAlwaysMaxDamageInPvpIfNeeded(
                __instance,
                attacker,
                hit);

            PrepareRollStaggerDamage(
                __instance,
                attacker,
                hit,
                ref outgoing);

            // The returned flag is passed to `AddBonusSection` later, so the sneak step has to run
            // before bonuses are added.
            bool hasSneakMultiplier = SetOutgoingSneakMultiplier(attacker, hit);

            ApplyKnockbackForceModifiers(__instance, attacker, hit);

            if (UsesPlayerCombatRules(attacker))
            {
                ApplyOutgoingDamageAndPvpCalibration(
                    __instance,
                    attacker,
                    hit);
            }

            ApplyOutgoingStaggerCalibration(attacker, hit);

            // A null result means no PvP stagger calibration applied, and then neither the PvP
            // stagger nor the parry section is added.
            float? pvpStaggerMultiplier = ApplyPvpStaggerCalibration(
                __instance,
                attacker,
                hit);

            if (IsPvpTestDummy(__instance) &&
                UsesPlayerCombatRules(attacker))
            {
                hit.m_ignorePVP = true;
            }

            IncomingParryStaggerSource incomingParry =
                GetCurrentIncomingParryStaggerSource();

            if (pvpStaggerMultiplier.HasValue)
            {
                AddPvpStaggerSection(
                    ref outgoing,
                    pvpStaggerMultiplier.Value);

                // A parry section needs a player-rules victim and a player attacker owned by this
                // instance, since the flags come from that attacker's local parry state.
                if (UsesPlayerCombatRules(__instance) &&
                    TryGetPlayerCombatant(attacker, out Character playerAttacker) &&
                    playerAttacker.IsOwner())
                {
                    AddParrySection(
                        ComputeOutgoingParryFlags(playerAttacker, incomingParry),
                        ref outgoing);
                }
            }

            AddHitSourceSection(__instance, incomingParry, ref outgoing);

            ApplyAdrenalineMultiplierIfEligible(attacker, hit);

            // Bonus sections are only built by the attacker's owner and never for self-hits.
            if (attacker != null &&
                attacker != __instance &&
                attacker.IsOwner())
            {
                AddBonusSection(
                    __instance,
                    attacker,
                    hit,
                    hasSneakMultiplier,
                    ref outgoing);
            }
        }

        if (WeaponModifiersActive || VanillaVikingBypassesCurrentCall)
        {
            // Both scopes are `using` declarations, so they stay open until the end of this block.
            // A new weapon profile scope is entered only when no context is already active;
            // otherwise `default` is disposed as a no-op.
            using var vikingScope = new VanillaVikingScope(null);
            using WeaponProfileConfigScope scope = HasWeaponProfileConfigContext()
                ? default
                : EnterWeaponProfileConfigScope(
                    attacker != null ? GetCurrentWeapon(attacker) : null);
            ApplyPvpDamageCalibrationIfNeeded(__instance, attacker, hit);
        }

        using (new VanillaVikingScope(null))
        {
            ApplySummonPvpDamageTakenIfNeeded(__instance, attacker, hit);
        }
        // Snapshots the damage after PvP and summon calibration, so roll-stagger handling can
        // later compare it with the final value.
        if (outgoing != null && outgoing.HasRollStaggerDamage)
        {
            outgoing.RollStaggerObservedDamage = hit.m_damage;
        }

        // When `HitMetadataSendAtInvokeReady` is true, the final stage does not run in this
        // prefix.
        if (!HitMetadataSendAtInvokeReady)
        {
            ApplyFinalDamageStage(__instance, hit, ref outgoing);
        }

        if (outgoing != null)
        {
            __state = StageOutgoingHitMetadata(
                __instance,
                hit,
                outgoing);
        }
    }

    /// <summary>
    /// Returns true when a curved PvP damage formula was applied. Players whose weapons take part
    /// in modifiers use the post-bonus curve; the other branch handles ignored weapon profiles.
    /// Global player damage taken follows for victims that are not vanilla Vikings, and the
    /// roll-stagger finish and curved-hit window use the curve result.
    /// </summary>
    private static bool ApplyFinalDamageStage(
        Character victim,
        HitData hit,
        ref HitMetadataRecord outgoing)
    {
        if (!GcoGameplayEnabled ||
            victim == null ||
            hit == null)
        {
            return false;
        }

        // Observes the roll-stagger damage before any curve or multiplier below changes
        // `hit.m_damage`.
        ObserveRollStaggerDamage(outgoing, hit);

        Character attacker = GetAttacker(hit);
        bool appliedCurvedPvpDamage = false;

        if (WeaponModifiersActive || VanillaVikingBypassesCurrentCall)
        {
            using var vikingScope = new VanillaVikingScope(null);
            using WeaponProfileConfigScope scope = HasWeaponProfileConfigContext()
                ? default
                : EnterWeaponProfileConfigScope(
                    attacker != null ? GetCurrentWeapon(attacker) : null);
            appliedCurvedPvpDamage =
                ApplyAlternateDamageCurveAfterConditionalBonusesIfNeeded(
                    victim,
                    attacker,
                    hit,
                    ref outgoing);
        }
        else
        {
            appliedCurvedPvpDamage =
                ApplyIgnoredWeaponPvpDamageCurveIfNeeded(
                    victim,
                    attacker,
                    hit,
                    ref outgoing);
        }

        if (!IsVanillaViking(victim))
        {
            ApplyGlobalPlayerDamageTakenIfNeeded(victim, hit);
        }

        FinishOutgoingRollStaggerDamage(
            victim,
            hit,
            outgoing,
            appliedCurvedPvpDamage);

        if (appliedCurvedPvpDamage &&
            attacker != null &&
            UsesPlayerCombatRules(attacker))
        {
            OpenCurvedHitWindow(hit, attacker);
        }

        return appliedCurvedPvpDamage;
    }

    private static bool ApplyIgnoredWeaponPvpDamageCurveIfNeeded(
        Character victim,
        Character attacker,
        HitData hit,
        ref HitMetadataRecord outgoing)
    {
        // All gates must pass: a player combatant attacker that is not the victim, the mod active,
        // an ignored weapon profile context, PvP damage modifiers enabled and a PvP-like victim.
        if (!TryGetPlayerCombatant(attacker, out Character playerAttacker) ||
            attacker == victim ||
            !ModActive ||
            !IsIgnoredWeaponProfileContext() ||
            EnablePvpDamageModifiers == null ||
            !EnablePvpDamageModifiers.Value ||
            !IsPvpLikeTarget(victim))
        {
            return false;
        }

        // A share of an already curved hit is not curved a second time.
        if (IsShareOfCurvedHit(victim, playerAttacker))
        {
            return false;
        }

        // The global PvP damage-taken factor (0–10, default 1) is applied before the curve.
        // Example: 0.5 halves every damage type, and the curve then works on the halved values.
        float global =
            Mathf.Clamp(
                GlobalPvpDamageTakenMultiplier != null
                    ? GlobalPvpDamageTakenMultiplier.Value
                    : 1f,
                0f,
                10f);

        if (!Mathf.Approximately(global, 1f))
        {
            hit.m_damage.Modify(global);
        }

        WeaponCategory category = ResolveActiveAttackCategory(
            playerAttacker,
            GetCurrentWeapon(playerAttacker));

        // Ignored weapons have no role data here, so the curve is always looked up as `Primary1`
        // for the resolved category.
        return ApplyPvpAlternateDamageCurveIfNeeded(
            victim,
            playerAttacker,
            hit,
            category,
            AttackRole.Primary1,
            ref outgoing);
    }

    /// <summary>
    /// Scales all damage for PvP-like victims by a factor clamped to 0–10. A null config entry or a
    /// value of 1 changes nothing.
    /// </summary>
    private static void ApplyGlobalPlayerDamageTakenIfNeeded(
        Character victim,
        HitData hit)
    {
        if (!IsPvpLikeTarget(victim) ||
            hit == null ||
            GlobalPlayerDamageTakenMultiplier == null)
        {
            return;
        }

        float multiplier =
            Mathf.Clamp(GlobalPlayerDamageTakenMultiplier.Value, 0f, 10f);

        if (!Mathf.Approximately(multiplier, 1f))
        {
            hit.m_damage.Modify(multiplier);
        }
    }

    /// <summary>
    /// Snapshots health and stagger meter before damage, for player-rules hits on a PvP test dummy.
    /// The first snapshot for a hit wins. Any exception while reading them is swallowed, so debug
    /// capture cannot interrupt damage.
    /// </summary>
    private static void CapturePvpTestDummyDebugBeforeDamage(
        Character victim,
        Character attacker,
        HitData hit)
    {
        if (victim == null ||
            !UsesPlayerCombatRules(attacker) ||
            hit == null ||
            !IsPvpTestDummy(victim))
        {
            return;
        }

        if (PvpTestDummyDebugHits.TryGetValue(hit, out _))
        {
            return;
        }

        try
        {
            PvpTestDummyDebugHits.Add(
                hit,
                new PvpDummyDebugState(
                    victim.GetHealth(),
                    CharacterStaggerDamageRef.Invoke(victim)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Logs HP and stagger change for a dummy hit and consumes the snapshot entry. After-values
    /// recorded by the ApplyDamage postfix are used when they are ≥ 0; otherwise live values are
    /// read. The maximum stagger is max health × stagger factor (minimum 0.001). Example: 1000 HP
    /// with factor 0.5 gives a meter of 500.
    /// </summary>
    private static void LogPvpTestDummyDamageIfNeeded(
        Character victim,
        HitData hit)
    {
        if (victim == null ||
            hit == null ||
            DebugPvpTestDummyOutput == null ||
            !DebugPvpTestDummyOutput.Value ||
            !IsPvpTestDummy(victim))
        {
            return;
        }

        Character attacker = GetAttacker(hit);

        if (!UsesPlayerCombatRules(attacker))
        {
            return;
        }

        // Without a snapshot, the before-health defaults to max health and the before-stagger to
        // 0, so damage dealt is measured from full health.
        float healthBefore = victim.GetMaxHealth();
        float staggerBefore = 0f;

        if (PvpTestDummyDebugHits.TryGetValue(hit, out PvpDummyDebugState debug))
        {
            healthBefore = debug.HealthBefore;
            staggerBefore = debug.StaggerBefore;
            PvpTestDummyDebugHits.Remove(hit);
        }

        float maxHealth = Mathf.Max(1f, victim.GetMaxHealth());
        float healthAfter = Mathf.Clamp(
            debug != null && debug.HealthAfterDamage >= 0f
                ? debug.HealthAfterDamage
                : victim.GetHealth(),
            0f,
            maxHealth);

        // Damage dealt never goes negative, so healing between the snapshot and the reading is
        // logged as 0.
        float damageDealt = Mathf.Max(0f, healthBefore - healthAfter);
        float staggerAfter = debug != null && debug.StaggerAfterDamage >= 0f
            ? debug.StaggerAfterDamage
            : CharacterStaggerDamageRef.Invoke(victim);

        float maxStagger = maxHealth * Mathf.Max(0.001f, victim.m_staggerDamageFactor);

        Log.LogInfo(
            "GCO PvP dummy hit: damage dealt " +
            damageDealt.ToString("0.###", CultureInfo.InvariantCulture) +
            ", HP " +
            healthBefore.ToString("0.###", CultureInfo.InvariantCulture) +
            " -> " +
            healthAfter.ToString("0.###", CultureInfo.InvariantCulture) +
            ", stagger meter " +
            staggerBefore.ToString("0.###", CultureInfo.InvariantCulture) +
            " -> " +
            staggerAfter.ToString("0.###", CultureInfo.InvariantCulture) +
            " / " +
            maxStagger.ToString("0.###", CultureInfo.InvariantCulture) +
            ".");
    }

    /// <summary>
    /// Returns 1 when Execution or the category's overwrite flag is off. Otherwise the first
    /// matching special attack wins in the order jump, roll, running, and the per-role table is
    /// used last; a category missing from that table gives 1, and table values are clamped to 0–20.
    /// </summary>
    private static float GetLocalDamageToStaggeredEnemyMultiplier(
        Character player,
        WeaponCategory category,
        AttackRole role)
    {
        if (!IsWeaponFeatureEnabled(
                category,
                ModFeature.Execution))
        {
            return 1f;
        }

        if (!IsSdwConfigOverwriteEnabled(category))
        {
            return 1f;
        }

        if (player != null &&
            TryGetJumpAttackStaggeredEnemyDamageMultiplier(
                player,
                category,
                out float jumpMultiplier))
        {
            return jumpMultiplier;
        }

        if (player != null &&
            TryGetRollAttackStaggeredEnemyDamageMultiplier(
                player,
                category,
                out float rollMultiplier))
        {
            return rollMultiplier;
        }

        if (player != null &&
            TryGetRunningAttackStaggeredEnemyDamageMultiplier(
                player,
                category,
                out float runningMultiplier))
        {
            return runningMultiplier;
        }

        return AttackStaggeredEnemyDamageMultipliers.TryGetValue(
            category,
            out RoleSettings<float> multiplier)
            ? Mathf.Clamp(multiplier.Get(role).Value, 0f, 20f)
            : 1f;
    }

    /// <summary>
    /// Applies only while the player's current attack carries the Jump flag and the category has a
    /// jump entry. Otherwise it returns false with `multiplier` = 1, and the caller moves on to the
    /// next attack state.
    /// </summary>
    private static bool TryGetJumpAttackStaggeredEnemyDamageMultiplier(
        Character player,
        WeaponCategory category,
        out float multiplier)
    {
        multiplier = 1f;

        if (player == null)
        {
            return false;
        }

        object attackInstance = GetCurrentAttackInstance(player);

        if (attackInstance == null ||
            !HasAttackFlag(
                attackInstance,
                AttackRuntimeFlags.Jump))
        {
            return false;
        }

        if (!JumpAttackStaggeredEnemyDamageMultipliers.TryGetValue(
                category,
                out ConfigEntry<float> configuredMultiplier))
        {
            return false;
        }

        multiplier = Mathf.Clamp(configuredMultiplier.Value, 0f, 20f);
        return true;
    }
    /// <summary>
    /// Same contract as the jump variant, but it requires the Running flag and reads the
    /// running-attack dictionary.
    /// </summary>
    private static bool TryGetRunningAttackStaggeredEnemyDamageMultiplier(
        Character player,
        WeaponCategory category,
        out float multiplier)
    {
        multiplier = 1f;

        if (player == null)
        {
            return false;
        }

        object attackInstance = GetCurrentAttackInstance(player);

        if (attackInstance == null ||
            !HasAttackFlag(
                attackInstance,
                AttackRuntimeFlags.Running))
        {
            return false;
        }

        if (!RunningAttackStaggeredEnemyDamageMultipliers.TryGetValue(
                category,
                out ConfigEntry<float> configuredMultiplier))
        {
            return false;
        }

        multiplier = Mathf.Clamp(configuredMultiplier.Value, 0f, 20f);
        return true;
    }

    /// <summary>
    /// `__state` is true only when a dummy or fallen-warrior processing scope was actually begun,
    /// so the finalizer ends exactly the scopes opened here.
    /// </summary>
    public static void CharacterApplyDamagePrefix(
        Character __instance,
        ref bool __state)
    {
        __state = false;

        if (!ModActive || __instance == null)
        {
            return;
        }

        if (IsPvpTestDummy(__instance) || IsGcoFallenWarrior(__instance))
        {
            __state = BeginPvpTestDummyDamageProcessing(__instance);
        }
    }

    /// <summary>
    /// Runs only for PvP test dummies, and only where this instance owns the dummy or the net view
    /// is missing or invalid. It records after-damage values, logs, then revives a dummy at zero
    /// health. Logging comes first so the lethal health still appears in the log.
    /// </summary>
    public static void CharacterApplyDamagePostfix(
        Character __instance,
        HitData hit)
    {
        if (!ModActive || __instance == null || !IsPvpTestDummy(__instance))
        {
            return;
        }

        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && !nview.IsOwner())
        {
            return;
        }

        float health = __instance.GetHealth();

        if (hit != null &&
            PvpTestDummyDebugHits.TryGetValue(hit, out PvpDummyDebugState debug))
        {
            debug.HealthAfterDamage = health;
            debug.StaggerAfterDamage = CharacterStaggerDamageRef.Invoke(__instance);
        }

        LogPvpTestDummyDamageIfNeeded(__instance, hit);

        if (health > 0f)
        {
            return;
        }

        // Health is restored to max health, but never below 1, and the stagger meter is cleared
        // through the field reference, so a revived dummy starts fresh.
        float maxHealth = GetPvpTestDummyMaxHealth(__instance);

        __instance.SetMaxHealth(maxHealth);
        __instance.SetHealth(Mathf.Max(1f, maxHealth));

        CharacterStaggerDamageRef.Invoke(__instance) = 0f;
    }

    /// <summary>
    /// Runs whether or not ApplyDamage threw. It ends the scope opened by the prefix and returns
    /// the exception unchanged, so errors still propagate.
    /// </summary>
    public static Exception CharacterApplyDamageFinalizer(
        Character __instance,
        Exception __exception,
        bool __state)
    {
        if (__state)
        {
            EndPvpTestDummyDamageProcessing();
        }

        return __exception;
    }

    /// <summary>
    /// Flank-ding suppression is armed before the `ModActive` check, so it depends only on its own
    /// gates. For dummies and fallen warriors, the prefix opens a processing scope, temporarily
    /// nulls the `BaseAI` field, makes the player attacker the damage-modifier template, and
    /// snapshots pre-damage values. `__state` keeps every previous value so each can be put back.
    /// </summary>
    public static void CharacterRpcDamagePrefix(
        Character __instance,
        long sender,
        HitData hit,
        ref RpcDamageFlankSoundState __state)
    {
        __state = null;

        if (__instance == null || hit == null)
        {
            return;
        }

        ArmPlannedFlankDingSuppression(__instance, hit, ref __state);

        if (!ModActive)
        {
            return;
        }

        Character attacker = GetAttacker(hit);

        ApplyStaffShieldActiveMitigationIfNeeded(
            __instance,
            attacker,
            hit);

        // Debug logging only: reports a dodgeable hit that passed through jump-only dodge
        // i-frames, and changes nothing about the hit.
        if (_jumpIFrameActive && hit.m_dodgeable &&
            __instance is Player jumpDodgedPlayer &&
            IsJumpOnlyDodge(jumpDodgedPlayer) &&
            jumpDodgedPlayer.IsDodgeInvincible() &&
            ShouldLogDebug("Movement", "jump-iframes-dodge", 0.25f))
        {
            WriteDebugEvent("Movement",
                SafeName(jumpDodgedPlayer) + ": a hit by " + SafeName(attacker)
                + " passed through the jump's i-frames.");
        }

        if (IsPvpTestDummy(__instance) || IsGcoFallenWarrior(__instance))
        {
            if (BeginPvpTestDummyDamageProcessing(__instance))
            {
                // If flank suppression already created the state, it is reused, so its saved
                // crit-suppression values are not overwritten.
                if (__state == null)
                {
                    __state = new RpcDamageFlankSoundState(
                        CurrentRpcDamageCritEffectListToSuppress,
                        CurrentRpcDamageCritEffectSuppressionDepth);
                }

                __state.PvpDummyDamageScopePushed = true;

                // Any failure while detaching the AI is swallowed; the restore fields are set only
                // after a non-null AI was read, and they are set before the field is cleared.
                try
                {
                    BaseAI dummyBaseAi = CharacterBaseAIRef.Invoke(__instance);

                    if (dummyBaseAi != null)
                    {
                        __state.PvpDummyBaseAiToRestore = dummyBaseAi;
                        __state.PvpDummyBaseAiSuppressed = true;
                        CharacterBaseAIRef.Invoke(__instance) = null;
                    }
                }
                catch
                {
                }
            }
        }

        if (__state != null && __state.PvpDummyDamageScopePushed)
        {
            if (attacker is Player playerAttacker)
            {
                // The previous template is saved before the current one is replaced, so nested
                // dummy hits can unwind in order.
                __state.PreviousPvpDummyPlayerDamageModifierTemplate =
                    CurrentPvpTestDummyPlayerDamageModifierTemplate;
                __state.PvpDummyPlayerDamageModifierTemplatePushed = true;
                CurrentPvpTestDummyPlayerDamageModifierTemplate = playerAttacker;
            }
        }

        CapturePvpTestDummyDebugBeforeDamage(
            __instance,
            attacker,
            hit);
    }

    /// <summary>
    /// Arms suppression only when the accepted-hit hook is ready, the hit has bound metadata with a
    /// planned flank ding, and the victim has a crit effect list. The new state saves the previous
    /// list and depth; the depth counter is then incremented, so nested RPC damage calls each undo
    /// one level.
    /// </summary>
    private static void ArmPlannedFlankDingSuppression(
        Character victim,
        HitData hit,
        ref RpcDamageFlankSoundState state)
    {
        if (!AcceptedHitHookReady ||
            !TryGetBoundHitMetadata(
                hit,
                out HitMetadataRecord metadata) ||
            !metadata.FlankDingPlanned)
        {
            return;
        }

        EffectList criticalSound = victim.m_critHitEffects;

        if (criticalSound == null)
        {
            return;
        }

        state = new RpcDamageFlankSoundState(
            CurrentRpcDamageCritEffectListToSuppress,
            CurrentRpcDamageCritEffectSuppressionDepth)
        {
            FlankSuppressionArmed = true
        };
        CurrentRpcDamageCritEffectListToSuppress = criticalSound;
        CurrentRpcDamageCritEffectSuppressionDepth++;

        // The throttle key combines the victim instance ID with the identity hash of this
        // `HitData`, so each hit on each victim throttles its own log line.
        if (Debug(DebugAttackLifecycle) &&
            TryBeginDebugLog(
                "flank-native-crit-armed:" +
                victim.GetInstanceID() + ":" +
                RuntimeHelpers.GetHashCode(hit),
                0.1f))
        {
            Log.LogInfo(
                "Armed exact EffectList interception for same-hit native " +
                "stagger critical sound on " + SafeName(victim) + ".");
        }
    }

    /// <summary>
    /// Finds the alternate-moveset sledge attack behind the current hit. It prefers the top of the
    /// hit-context stack and falls back to the local player's current attack only when that attack
    /// has the SledgeAlternate flag. On any failed check it returns false with null outputs and
    /// `Primary1`.
    /// </summary>
    private static bool TryGetCurrentAlternateSledgeEffectContext(
        out object attackInstance,
        out ItemDrop.ItemData weapon,
        out AttackRole role)
    {
        attackInstance = null;
        weapon = null;
        role = AttackRole.Primary1;

        if (!WeaponModifiersActive)
        {
            return false;
        }

        AttackRuntimeState? currentContext = CurrentAttackHitContexts != null &&
                                             CurrentAttackHitContexts.Count > 0
            ? CurrentAttackHitContexts.Peek()
            : (AttackRuntimeState?)null;

        object currentAttackInstance = currentContext.HasValue
            ? currentContext.Value.AttackInstance
            : null;

        if (currentAttackInstance == null)
        {
            Player localPlayer = Player.m_localPlayer;
            object localAttackInstance = localPlayer != null
                ? GetCurrentAttackInstance(localPlayer)
                : null;

            if (localAttackInstance != null &&
                HasAttackFlag(
                    localAttackInstance,
                    AttackRuntimeFlags.SledgeAlternate))
            {
                currentAttackInstance = localAttackInstance;
            }
        }

        if (currentAttackInstance == null ||
            !HasAttackFlag(
                currentAttackInstance,
                AttackRuntimeFlags.SledgeAlternate))
        {
            return false;
        }

        attackInstance = currentAttackInstance;

        // When the typed lookup fails, the weapon is read from the attack's `m_weapon` field
        // instead.
        if (!TryGetAttackWeapon(attackInstance, out ItemDrop.ItemData attackWeapon))
        {
            attackWeapon =
                GetFieldValueRaw(attackInstance, "m_weapon")
                    as ItemDrop.ItemData;
        }

        // The attack flag alone is not enough; the weapon must also classify as Sledge and have
        // the alternate moveset active.
        if (attackWeapon?.m_shared == null ||
            ClassifyWeapon(attackWeapon) != WeaponCategory.Sledge ||
            !IsSledgeAlternateMovesetActiveForWeapon(attackWeapon))
        {
            return false;
        }

        weapon = attackWeapon;

        // The role comes from the attack instance when it can be parsed, then from the hit
        // context, and last from the primary-chain resolution.
        role = TryGetAttackRole(
            attackInstance,
            out AttackRole parsedRole)
            ? parsedRole
            : currentContext.HasValue
              ? currentContext.Value.Role
              : ResolvePrimaryChainRole(attackInstance);
        return true;
    }
}
