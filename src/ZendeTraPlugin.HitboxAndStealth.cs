/*
 * Adjusts a game attack object's fields for the attacking character before the attack runs. The
 * Get methods resolve per-attack booleans from configuration. A jump setting wins first, then a
 * roll config when one exists, then a running setting, then the per-role setting. The Apply
 * methods scale noise, hit-ray geometry and multi-target fields through the TryMultiply, TrySet
 * and TrySetBool helpers. They OR each result into a changed flag, and only that flag lets the
 * rate-keyed debug logs run. The remaining helpers classify projectile attacks and find the attack
 * object that belongs to a player's current hit.
 */
using System;
using System.Globalization;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns whether the attack may hit several targets. With a null attackInstance, the
        /// jump, roll and running branches are skipped and only the role setting applies. Each
        /// branch falls back to a DefaultGoo function when the dictionary has no entry for the
        /// resolved category.
        /// </summary>
        private static bool GetEffectiveAttackMultiHitEnabled(object attackInstance, WeaponCategory category, AttackRole role)
        {
            // Every lookup below uses the category returned here, not the one passed in, so a
            // caller's category can be replaced before any setting is read.
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump))
            {
                return JumpAttackMultiHitEnabled.TryGetValue(category, out ConfigEntry<bool> settings) ? settings.Value : DefaultGooJumpAttackMultiHitEnabled(category);
            }
            // A roll attack takes this branch only when TryGetRollAttackConfig finds a config for
            // the category. Otherwise it falls through to the running check and then to the role
            // setting.
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig rollConfig))
            {
                return rollConfig.MultiHit.Value;
            }
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running))
            {
                return RunningAttackMultiHitEnabled.TryGetValue(category, out ConfigEntry<bool> settings) ? settings.Value : DefaultGooRunningAttackMultiHitEnabled(category);
            }
            return AttackMultiHitEnabled.TryGetValue(category, out RoleSettings<bool> roleSettings) ? roleSettings.Get(role).Value : DefaultGooMultiHitEnabled(category, role);
        }

        /// <summary>
        /// Follows the same jump, roll, running, role order as the multi-hit lookup. The
        /// penalty-mode check runs before all of them.
        /// </summary>
        private static bool GetEffectiveAttackHitThroughTargetsEnabled(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            // The Enabled penalty mode always turns off hit-through-targets, whatever the jump,
            // roll, running or role setting says.
            if (GetEffectiveMultiTargetDamagePenaltyMode(attackInstance, category, role) == AttackMultiTargetDamagePenaltyMode.Enabled)
            {
                return false;
            }
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump))
            {
                return JumpAttackHitThroughTargetsEnabled.TryGetValue(category, out ConfigEntry<bool> settings) ? settings.Value : DefaultGooJumpAttackHitThroughMobsEnabled(category);
            }
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig rollConfig))
            {
                return rollConfig.HitThroughTargets.Value;
            }
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running))
            {
                return RunningAttackHitThroughTargetsEnabled.TryGetValue(category, out ConfigEntry<bool> settings) ? settings.Value : DefaultGooRunningAttackHitThroughMobsEnabled(category);
            }
            return AttackHitThroughTargetsEnabled.TryGetValue(category, out RoleSettings<bool> roleSettings) ? roleSettings.Get(role).Value : DefaultGooHitThroughMobsEnabled(category, role);
        }

        /// <summary>
        /// Unlike the two lookups above, a missing dictionary entry yields false through the
        /// &amp;&amp; rather than a DefaultGoo value. Walls therefore stay blocked unless a setting
        /// exists and is true.
        /// </summary>
        private static bool GetEffectiveAttackHitThroughWallsEnabled(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump))
            {
                return JumpAttackHitThroughWallsEnabled.TryGetValue(category, out ConfigEntry<bool> settings) && settings.Value;
            }
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out RollAttackConfig rollConfig))
            {
                return rollConfig.HitThroughWalls.Value;
            }
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running))
            {
                return RunningAttackHitThroughWallsEnabled.TryGetValue(category, out ConfigEntry<bool> settings) && settings.Value;
            }
            return AttackHitThroughWallsEnabled.TryGetValue(category, out RoleSettings<bool> roleSettings) && roleSettings.Get(role).Value;
        }

        /// <summary>
        /// Only reaches the field writes for a non-null, melee-or-area attack instance of a melee
        /// category, used by a character under player combat rules. Three features gate separate
        /// parts: noise, hitbox geometry and multi-target flags. If none is applied, the attack is
        /// left untouched.
        /// </summary>
        private static void ApplyMeleeStealthAndHitboxIfConfigured(object attackInstance, Character character, WeaponCategory category, AttackRole role)
        {
            if (attackInstance == null || !UsesPlayerCombatRules(character) || !IsMeleeWeaponCategory(category) || !IsMeleeOrAreaAttackInstance(attackInstance))
            {
                return;
            }

            // stealthEnabled comes from the HitRay feature and gates the geometry block below.
            // attributesEnabled comes from StealthAttributes and gates the noise multipliers.
            bool stealthEnabled = IsFeatureApplied(category, ModFeature.HitRay);
            bool attributesEnabled = IsFeatureApplied(category, ModFeature.StealthAttributes);
            bool multiTargetEnabled = IsFeatureApplied(category, ModFeature.MultiTargetPenalty);
            if (!stealthEnabled && !attributesEnabled && !multiTargetEnabled)
            {
                return;
            }

            // Clamped to 0..20, so a configured 25 becomes 20 and -1 becomes 0. With attributes
            // off the value is 1, which the Approximately checks treat as no change.
            float startNoiseMultiplier = attributesEnabled
                ? Mathf.Clamp(GetEffectiveAttackStartNoiseMultiplier(attackInstance, category, role), 0f, 20f)
                : 1f;
            float hitNoiseMultiplier = attributesEnabled
                ? Mathf.Clamp(GetEffectiveAttackHitNoiseMultiplier(attackInstance, category, role), 0f, 20f)
                : 1f;

            // Sledge and Pickaxe only ever get noise scaling here. The hit-ray, geometry and
            // multi-target fields stay native even when those features are on.
            if (category == WeaponCategory.Sledge || category == WeaponCategory.Pickaxe)
            {
                if (!attributesEnabled)
                {
                    return;
                }

                bool sledgeChanged = false;
                // Skipping a factor of 1 avoids a write and keeps sledgeChanged false, so nothing
                // is logged.
                if (!Mathf.Approximately(startNoiseMultiplier, 1f))
                {
                    sledgeChanged |= TryMultiplyFloatField(attackInstance, "m_attackStartNoise", startNoiseMultiplier);
                }
                if (!Mathf.Approximately(hitNoiseMultiplier, 1f))
                {
                    sledgeChanged |= TryMultiplyFloatField(attackInstance, "m_attackHitNoise", hitNoiseMultiplier);
                }

                // The log key joins the character's instance ID with the attack object's identity
                // hash, so each character and attack pair has its own entry in TryBeginDebugLog.
                if (sledgeChanged && IsDebugLogChannelEnabled("AINoise") && TryBeginDebugLog("attack-stealth-no-hitray:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attackInstance), 0.25f))
                {
                    Log.LogInfo(
                    "Stealth/noise multipliers applied without hit-ray mutation for " +
                    SafeName(character) + " " + category + " " + role +
                    ": startNoise=" + startNoiseMultiplier.ToString(CultureInfo.InvariantCulture) +
                    ", hitNoise=" + hitNoiseMultiplier.ToString(CultureInfo.InvariantCulture) +
                    "; attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) + ".");
                }

                return;
            }

            // Runs whenever this point is reached, including when only the attribute or
            // multi-target feature is applied, and its result seeds changed.
            bool changed = TryApplySdwPrimaryHitRay(attackInstance, category, role);
            if (!Mathf.Approximately(startNoiseMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackStartNoise", startNoiseMultiplier);
            }
            if (!Mathf.Approximately(hitNoiseMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackHitNoise", hitNoiseMultiplier);
            }

            // Neutral defaults: factors of 1, zero added thickness and Horizontal. They are
            // written to the attack only inside the stealthEnabled block.
            float rangeMultiplier = 1f;
            float rayWidthMultiplier = 1f;
            float rayWidthAddedThicknessMeters = 0f;
            float hitboxHeightMultiplier = 1f;
            float offsetMultiplier = 1f;
            float angleMultiplier = 1f;
            AttackHitboxType hitboxType = AttackHitboxType.Horizontal;
            if (stealthEnabled)
            {
                rangeMultiplier = Mathf.Clamp(GetEffectiveAttackRangeMultiplier(attackInstance, category, role), 0f, 20f);
                rayWidthMultiplier = Mathf.Clamp(GetEffectiveAttackRayWidthMultiplier(attackInstance, category, role), 0f, 20f);
                // Not clamped. Only a positive value is applied below, so zero and negative values
                // add nothing.
                rayWidthAddedThicknessMeters = GetEffectiveAttackRayWidthAddedThicknessMeters(attackInstance, category, role);
                hitboxHeightMultiplier = Mathf.Clamp(GetEffectiveAttackHitboxHeightMultiplier(attackInstance, category, role), 0f, 20f);
                offsetMultiplier = Mathf.Clamp(GetEffectiveAttackOffsetMultiplier(attackInstance, category, role), 0f, 20f);
                angleMultiplier = Mathf.Clamp(GetEffectiveAttackAngleMultiplier(attackInstance, category, role), 0f, 20f);
                hitboxType = GetEffectiveAttackHitboxType(attackInstance, category, role);
                if (!Mathf.Approximately(rangeMultiplier, 1f))
                {
                    changed |= TryMultiplyFloatField(attackInstance, "m_attackRange", rangeMultiplier);
                }
                // For a zero-width base, 1 is added before scaling, and this write happens even
                // when the multiplier is 1. For example, original 0 with multiplier 1.5 gives 1.5,
                // and original 0.2 with multiplier 1 gives 1.2.
                if (UsesZeroWidthHitRayBase(category, role))
                {
                    changed |= TrySetFloatFieldFromOriginal(attackInstance, "m_attackRayWidth", delegate(float original) { return (original + 1f) * rayWidthMultiplier; });
                    changed |= TrySetFloatFieldFromOriginal(attackInstance, "m_attackRayWidthCharExtra", delegate(float original) { return (original + 1f) * rayWidthMultiplier; });
                }
                else if (!Mathf.Approximately(rayWidthMultiplier, 1f))
                {
                    changed |= TryMultiplyFloatField(attackInstance, "m_attackRayWidth", rayWidthMultiplier);
                    changed |= TryMultiplyFloatField(attackInstance, "m_attackRayWidthCharExtra", rayWidthMultiplier);
                }
                // The added thickness goes to both the base width and the character-extra width.
                if (rayWidthAddedThicknessMeters > 0f)
                {
                    changed |= TrySetFloatFieldFromOriginal(attackInstance, "m_attackRayWidth", current => current + rayWidthAddedThicknessMeters);
                    changed |= TrySetFloatFieldFromOriginal(attackInstance, "m_attackRayWidthCharExtra", current => current + rayWidthAddedThicknessMeters);
                }
                if (!Mathf.Approximately(hitboxHeightMultiplier, 1f))
                {
                    changed |= TryMultiplyFloatField(attackInstance, "m_attackHeight", hitboxHeightMultiplier);
                }
                if (!Mathf.Approximately(offsetMultiplier, 1f))
                {
                    changed |= TryMultiplyFloatField(attackInstance, "m_attackOffset", offsetMultiplier);
                }
                if (!Mathf.Approximately(angleMultiplier, 1f))
                {
                    changed |= TryMultiplyFloatField(attackInstance, "m_attackAngle", angleMultiplier);
                }
                // Written on every pass with stealthEnabled, even when the resolved type is
                // Horizontal.
                changed |= TrySetAttackTypeField(attackInstance, hitboxType);
            }

            // These defaults are never written to the attack. When multiTargetEnabled is false,
            // the log reports native behaviour instead of these values.
            AttackMultiTargetDamagePenaltyMode damagePenaltyMode = AttackMultiTargetDamagePenaltyMode.Enabled;
            bool multiHitRuleEnabled = false;
            bool hitThroughWallsEnabled = false;
            if (multiTargetEnabled)
            {
                damagePenaltyMode = GetEffectiveMultiTargetDamagePenaltyMode(attackInstance, category, role);
                multiHitRuleEnabled = GetEffectiveAttackMultiHitEnabled(attackInstance, category, role);
                hitThroughWallsEnabled = GetEffectiveAttackHitThroughWallsEnabled(attackInstance, category, role);
                // Both flags are written from the resolved rules on every pass, whatever the
                // attack held before.
                changed |= TrySetBoolField(attackInstance, "m_multiHit", multiHitRuleEnabled);
                changed |= TrySetBoolField(attackInstance, "m_hitThroughWalls", hitThroughWallsEnabled);
                // Enabled forces m_lowerDamagePerHit on and Disabled forces it off.
                if (damagePenaltyMode == AttackMultiTargetDamagePenaltyMode.Enabled)
                {
                    changed |= TrySetBoolField(attackInstance, "m_lowerDamagePerHit", true);
                }
                else if (damagePenaltyMode == AttackMultiTargetDamagePenaltyMode.Disabled)
                {
                    // Any other mode value falls through both branches and leaves
                    // m_lowerDamagePerHit as the attack already had it.
                    changed |= TrySetBoolField(attackInstance, "m_lowerDamagePerHit", false);
                }
            }

            // Logs only when at least one field write reported a change. The hitbox part shows the
            // geometry factors only when the HitRay feature was applied.
            if (changed && IsDebugLogChannelEnabled("HitRays") && TryBeginDebugLog("attack-hitbox-stealth:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attackInstance), 0.25f))
            {
                string hitboxDetails = stealthEnabled
                    ? "range=" + rangeMultiplier.ToString(CultureInfo.InvariantCulture) +
                      ", thickness=" + rayWidthMultiplier.ToString(CultureInfo.InvariantCulture) +
                      ", addedThicknessMeters=" + rayWidthAddedThicknessMeters.ToString(CultureInfo.InvariantCulture) +
                      ", startHeight=" + hitboxHeightMultiplier.ToString(CultureInfo.InvariantCulture) +
                      ", offset=" + offsetMultiplier.ToString(CultureInfo.InvariantCulture) +
                      ", angle=" + angleMultiplier.ToString(CultureInfo.InvariantCulture) +
                      ", type=" + hitboxType
                    : "hitRay=native";
                Log.LogInfo(
                    "Attack stealth/hitbox multipliers applied for " +
                    SafeName(character) + " " + category + " " + role +
                    ": startNoise=" + startNoiseMultiplier.ToString(CultureInfo.InvariantCulture) +
                    ", hitNoise=" + hitNoiseMultiplier.ToString(CultureInfo.InvariantCulture) +
                    ", " + hitboxDetails +
                    "; attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) + ".");
            }
            // These events depend only on ShouldLogDebug, so they can be written even when no
            // field changed.
            if (ShouldLogDebug("AINoise", "melee-tuning", 0.5f))
            {
                WriteDebugEvent("AINoise", SafeName(character) + " " + category + "/" + role + ": startNoiseFactor=" + startNoiseMultiplier + ", hitNoiseFactor=" + hitNoiseMultiplier + ".");
            }
            if (ShouldLogDebug("MultipleTargets", "melee-tuning", 0.5f))
            {
                // The through-targets value is computed here only for this event line.
                WriteDebugEvent("MultipleTargets", multiTargetEnabled
                    ? SafeName(character) + " " + category + "/" + role + ": gate=True, multiHit=" + multiHitRuleEnabled + ", damagePenalty=" + damagePenaltyMode + ", throughTargets=" + GetEffectiveAttackHitThroughTargetsEnabled(attackInstance, category, role) + ", throughWalls=" + hitThroughWallsEnabled + "."
                    : SafeName(character) + " " + category + "/" + role + ": gate=False: native multi-hit, falloff and walls.");
            }
        }

        /// <summary>
        /// Handles the other side of the player check: characters not under player combat rules.
        /// Null config entries count as 1. The size multiplier, clamped to 0.2..5, multiplies each
        /// hit-ray factor before that product is clamped to 0..20.
        /// </summary>
        private static void ApplyEnemyAttackHitRayIfConfigured(object attackInstance, Character character)
        {
            if (attackInstance == null || character == null || UsesPlayerCombatRules(character) || !IsMeleeOrAreaAttackInstance(attackInstance))
            {
                return;
            }

            // Example: a size of 2 with a range factor of 1.5 gives a range multiplier of 3. A
            // size of 10 clamps to 5, and with a range factor of 5 the product of 25 clamps to 20.
            float sizeMultiplier = Mathf.Clamp((EnemySizeMultiplier != null ? EnemySizeMultiplier.Value : 1f), 0.2f, 5f);
            float rangeMultiplier = Mathf.Clamp((EnemyAttackHitRayRangeMultiplier != null ? EnemyAttackHitRayRangeMultiplier.Value : 1f) * sizeMultiplier, 0f, 20f);
            float sizeHitRayMultiplier = Mathf.Clamp((EnemyAttackHitRaySizeMultiplier != null ? EnemyAttackHitRaySizeMultiplier.Value : 1f) * sizeMultiplier, 0f, 20f);
            float heightMultiplier = Mathf.Clamp((EnemyAttackHitRayHeightMultiplier != null ? EnemyAttackHitRayHeightMultiplier.Value : 1f) * sizeMultiplier, 0f, 20f);
            float offsetMultiplier = Mathf.Clamp((EnemyAttackHitRayOffsetMultiplier != null ? EnemyAttackHitRayOffsetMultiplier.Value : 1f) * sizeMultiplier, 0f, 20f);
            bool changed = false;

            if (!Mathf.Approximately(rangeMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackRange", rangeMultiplier);
            }
            // One size factor scales both width fields, and the height factor below scales all
            // three height fields, so their ratios stay as they were.
            if (!Mathf.Approximately(sizeHitRayMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackRayWidth", sizeHitRayMultiplier);
                changed |= TryMultiplyFloatField(attackInstance, "m_attackRayWidthCharExtra", sizeHitRayMultiplier);
            }
            if (!Mathf.Approximately(heightMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackHeight", heightMultiplier);
                changed |= TryMultiplyFloatField(attackInstance, "m_attackHeightChar1", heightMultiplier);
                changed |= TryMultiplyFloatField(attackInstance, "m_attackHeightChar2", heightMultiplier);
            }
            if (!Mathf.Approximately(offsetMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackOffset", offsetMultiplier);
            }

            if (changed && IsDebugLogChannelEnabled("Enemies") && TryBeginDebugLog("enemy-hitray:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attackInstance), 0.25f))
            {
                Log.LogInfo(
                    "Enemy attack hit-ray scaled for " + SafeName(character) +
                    ": range=" + rangeMultiplier.ToString(CultureInfo.InvariantCulture) +
                    ", size=" + sizeHitRayMultiplier.ToString(CultureInfo.InvariantCulture) +
                    ", height=" + heightMultiplier.ToString(CultureInfo.InvariantCulture) +
                    ", offset=" + offsetMultiplier.ToString(CultureInfo.InvariantCulture) +
                    "; attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) + ".");
            }
        }

        /// <summary>
        /// Scales all seven reach and shape fields by the player size multiplier. It applies to
        /// player melee attacks only, excluding Sledge and Pickaxe. A clamped value of 1 returns
        /// before any write.
        /// </summary>
        private static void ApplyPlayerSizeAttackRangeIfConfigured(object attackInstance, Character character, WeaponCategory category)
        {
            bool changed = false;
            if (attackInstance == null || !UsesPlayerCombatRules(character) || !IsMeleeWeaponCategory(category) || category == WeaponCategory.Sledge || category == WeaponCategory.Pickaxe)
            {
                return;
            }

            // Clamped to 0.2..5, so a configured 0.1 still shrinks the reach to a fifth and 8
            // grows it only fivefold.
            float multiplier = Mathf.Clamp(PlayerSizeMultiplier.Value, 0.2f, 5f);
            if (Mathf.Approximately(multiplier, 1f))
            {
                return;
            }

            changed |= TryMultiplyFloatField(attackInstance, "m_attackRange", multiplier);
            changed |= TryMultiplyFloatField(attackInstance, "m_attackRayWidth", multiplier);
            changed |= TryMultiplyFloatField(attackInstance, "m_attackRayWidthCharExtra", multiplier);
            changed |= TryMultiplyFloatField(attackInstance, "m_attackHeight", multiplier);
            changed |= TryMultiplyFloatField(attackInstance, "m_attackHeightChar1", multiplier);
            changed |= TryMultiplyFloatField(attackInstance, "m_attackHeightChar2", multiplier);
            changed |= TryMultiplyFloatField(attackInstance, "m_attackOffset", multiplier);

            if (changed && IsDebugLogChannelEnabled("HitRays") && TryBeginDebugLog("player-size-attack-range:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attackInstance), 0.25f))
            {
                Log.LogInfo(
                    "Player-size attack reach scaled by " + multiplier.ToString(CultureInfo.InvariantCulture) +
                    " for " + SafeName(character) + " " + category + "; attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) + ".");
            }
        }

        /// <summary>
        /// Scales only the two noise fields of a player's ranged or staff attack. The first gate is
        /// IsWeaponFeatureEnabled. The per-source check below uses IsFeatureApplied, unless a staff
        /// config is found.
        /// </summary>
        private static void ApplyRangedStealthIfConfigured(object attackInstance, Character character, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role)
        {
            if (!IsWeaponFeatureEnabled(category, ModFeature.StealthAttributes))
            {
                return;
            }

            if (attackInstance == null || weapon == null || !UsesPlayerCombatRules(character))
            {
                return;
            }

            float startNoiseMultiplier = 1f;
            float hitNoiseMultiplier = 1f;
            bool applyNoise = false;
            // A staff config takes priority over the category settings. Its factor and the global
            // factor are each clamped to 0..20 and then multiplied, so the product can reach 400.
            // For example, 0.5 and 0.8 give 0.4.
            if (TryGetStaffConfig(weapon, out StaffConfig staffConfig))
            {
                startNoiseMultiplier = Mathf.Clamp(staffConfig.AttackStartNoiseMultiplier.Value, 0f, 20f) *
                    (GlobalAttackStartNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackStartNoiseMultiplier.Value, 0f, 20f) : 1f);
                hitNoiseMultiplier = Mathf.Clamp(staffConfig.AttackHitNoiseMultiplier.Value, 0f, 20f) *
                    (GlobalAttackHitNoiseMultiplier != null ? Mathf.Clamp(GlobalAttackHitNoiseMultiplier.Value, 0f, 20f) : 1f);
                applyNoise = true;
            }
            else if (IsFeatureApplied(category, ModFeature.StealthAttributes))
            {
                startNoiseMultiplier = Mathf.Clamp(GetEffectiveAttackStartNoiseMultiplier(attackInstance, category, role), 0f, 20f);
                hitNoiseMultiplier = Mathf.Clamp(GetEffectiveAttackHitNoiseMultiplier(attackInstance, category, role), 0f, 20f);
                applyNoise = true;
            }

            // Without a staff config or an applied StealthAttributes feature, no noise field is
            // touched.
            if (!applyNoise)
            {
                return;
            }

            bool changed = false;
            if (!Mathf.Approximately(startNoiseMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackStartNoise", startNoiseMultiplier);
            }
            if (!Mathf.Approximately(hitNoiseMultiplier, 1f))
            {
                changed |= TryMultiplyFloatField(attackInstance, "m_attackHitNoise", hitNoiseMultiplier);
            }

            if (changed && IsDebugLogChannelEnabled("AINoise") && TryBeginDebugLog("ranged-stealth-noise:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attackInstance), 0.25f))
            {
                Log.LogInfo(
                    "Ranged/staff stealth noise multipliers applied for " +
                    SafeName(character) + " " + category + " " + role +
                    ": startNoise=" + startNoiseMultiplier.ToString(CultureInfo.InvariantCulture) +
                    ", hitNoise=" + hitNoiseMultiplier.ToString(CultureInfo.InvariantCulture) +
                    "; attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) + ".");
            }
        }

        /// <summary>
        /// Looks for a Projectile on the prefab root first, then on its children, with inactive
        /// children included. Returns true only when the Bomb bit is set in m_type. Any exception
        /// counts as not a bomb.
        /// </summary>
        private static bool IsBombThrowableProjectile(UnityEngine.GameObject projectilePrefab)
        {
            if (projectilePrefab == null)
            {
                return false;
            }

            try
            {
                Projectile projectile = projectilePrefab.GetComponent<Projectile>() ?? projectilePrefab.GetComponentInChildren<Projectile>(true);
                return projectile != null && (projectile.m_type & Projectile.Type.Bomb) != Projectile.Type.None;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for a projectile-type attack whose prefab has an IProjectile component on
        /// itself or a child. An Attack is read directly. Any other object is read by field name,
        /// with the type compared as text, ignoring case.
        /// </summary>
        private static bool IsMagicProjectileAttack(object attackInstance)
        {
            if (attackInstance == null)
            {
                return false;
            }

            string attackType;
            if (attackInstance is Attack attack)
            {
                attackType = attack.m_attackType.ToString();
            }
            else
            {
                // A missing field or null value becomes an empty string, which never matches, so
                // the method returns false.
                attackType = GetFieldValueRaw(attackInstance, "m_attackType")?.ToString() ?? string.Empty;
            }
            if (!string.Equals(attackType, Attack.AttackType.Projectile.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            UnityEngine.GameObject projectilePrefab = attackInstance is Attack attackData
                ? attackData.m_attackProjectile
                : GetFieldValueRaw(attackInstance, "m_attackProjectile") as UnityEngine.GameObject;
            if (projectilePrefab == null)
            {
                return false;
            }

            // Any exception from the component search is treated as no match.
            try
            {
                return projectilePrefab.GetComponent<IProjectile>() != null ||
                    projectilePrefab.GetComponentInChildren<IProjectile>(true) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When attackInstance is null, the weapon's shared attack is checked instead. Either way,
        /// the attack counts as throwable only if it is projectile-type and its prefab passes
        /// IsBombThrowableProjectile.
        /// </summary>
        private static bool IsThrowableAttack(object attackInstance, ItemDrop.ItemData weapon)
        {
            object attack = attackInstance ?? weapon?.m_shared?.m_attack;
            if (attack == null)
            {
                return false;
            }

            if (attack is Attack attackData)
            {
                return attackData.m_attackType == Attack.AttackType.Projectile && IsBombThrowableProjectile(attackData.m_attackProjectile);
            }

            // For a non-Attack object, the type is read by field name and compared as text,
            // ignoring case, mirroring IsMagicProjectileAttack.
            string attackType = GetFieldValueRaw(attack, "m_attackType")?.ToString() ?? string.Empty;
            if (!string.Equals(attackType, Attack.AttackType.Projectile.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            UnityEngine.GameObject projectilePrefab = GetFieldValueRaw(attack, "m_attackProjectile") as UnityEngine.GameObject;
            return IsBombThrowableProjectile(projectilePrefab);
        }

        /// <summary>
        /// Tries three sources in order: the entry returned by Peek on CurrentAttackHitContexts,
        /// then the player's AttackStates entry, and finally GetCurrentAttackInstance. It returns
        /// true only when one of them yields a non-null instance.
        /// </summary>
        private static bool TryGetOriginatingAttackInstance(Character player, out object attackInstance)
        {
            attackInstance = null;
            // A null or empty context collection skips this source. A context entry with a
            // non-null instance is used without checking the player or whether that entry is live.
            if (CurrentAttackHitContexts != null && CurrentAttackHitContexts.Count > 0)
            {
                AttackRuntimeState state = CurrentAttackHitContexts.Peek();
                if (state.AttackInstance != null)
                {
                    attackInstance = state.AttackInstance;
                    return true;
                }
            }

            if (AttackStates.TryGetValue(player, out AttackRuntimeState attackState))
            {
                // The stored state counts only if it still holds an instance and
                // IsAttackRuntimeStateLive confirms it for this player.
                if (attackState.AttackInstance != null && IsAttackRuntimeStateLive(player, attackState))
                {
                    attackInstance = attackState.AttackInstance;
                    return true;
                }
            }

            // The last source's result decides the return value, so a null here leaves
            // attackInstance null and returns false.
            attackInstance = GetCurrentAttackInstance(player);
            return attackInstance != null;
        }
    }
}
