/*
 * Supports an alternate sledge moveset and an alternate dual-wield stamina formula, and bridges
 * damage and stamina with the SDW dual-wield code. A Harmony transpiler sends SDW's two
 * damage-factor reads through this plugin's own factor method. A config switch, which can inherit
 * its value from older per-category keys, turns on a stamina cost built from both weapons' base
 * stamina. Sledge attacks can borrow a two-handed axe's primary animation and get a tag. While
 * that tag and the config allow it, their hit-ray fields are rewritten by reflection. The first
 * original value of each rewritten field is kept per attack instance, so the restore helpers can
 * put the fields back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony transpiler for SDW's ApplyDmgFactor. It finds the non-public nested DmgFactor
        /// type of the patched method's declaring type and its public instance field dmgFactor. It
        /// then puts a call to SdwConfiguredDamageFactor directly after each load of that field, so
        /// the call works on the value just read. SdwDamageFactorReady reports whether the patch
        /// went in.
        /// </summary>
        private static IEnumerable<CodeInstruction> SdwDamageFactorTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // Cleared first, so every early return below leaves the flag false and other code can
            // tell the SDW formula is untouched.
            SdwDamageFactorReady = false;

            // Only non-public nested types are searched, so a public DmgFactor would not be found
            // and the method would fall through to the skip branch.
            Type dmgFactorType = __originalMethod.DeclaringType?.GetNestedType(
                "DmgFactor", BindingFlags.NonPublic);
            FieldInfo factor = dmgFactorType?.GetField(
                "dmgFactor", BindingFlags.Instance | BindingFlags.Public);
            if (factor == null)
            {
                return SkipTranspiler(
                    code,
                    "Dual wield: SDW's DmgFactor.dmgFactor was not found; "
                    + "dual-wield damage and stamina keep SDW's own formula.");
            }

            MethodInfo configuredFactor = AccessTools.DeclaredMethod(
                typeof(ZendeTraPlugin), nameof(SdwConfiguredDamageFactor));
            // Exactly two loads are expected. A count of 0, 1 or 3 means the method body differs
            // from what the patch assumes, so it is handed back through SkipTranspiler with a
            // message instead of being partly rewritten.
            int reads = code.Count(c => c.opcode == OpCodes.Ldfld
                && object.Equals(c.operand, factor));
            if (reads != 2)
            {
                return SkipTranspiler(
                    code,
                    "Dual wield: SDW's ApplyDmgFactor reads its damage factor " + reads
                    + " times instead of 2; dual-wield damage and stamina keep"
                    + " SDW's own formula.");
            }

            // Walking from the end means each Insert only shifts entries already visited, so
            // indices still to be checked stay valid and a freshly inserted call is never
            // inspected.
            for (int i = code.Count - 1; i >= 0; i--)
            {
                if (code[i].opcode == OpCodes.Ldfld
                    && object.Equals(code[i].operand, factor))
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, configuredFactor));
            }

            // Set only after both loads have their call, so the flag is never true for a
            // half-patched method.
            SdwDamageFactorReady = true;
            return code;
        }

        /// <summary>
        /// Binds the general dual-wield switch with a default of On, then tries to carry over a
        /// value from older per-category keys.
        /// </summary>
        private void BindSdwAlternateStaminaFormula()
        {
            UseGcoAlternateStaminaCalculation = BindConfig(
                DualWieldSection,
                "UseGcosAlternateStaminaCalculation",
                true,
                "SDW only. Attack stamina = (base primary stamina of both weapons) / 2 x GCO's stamina multiplier for the attack x SDW's stamina factor for the move (its default cost over its default Primary1 cost, so heavy attacks keep costing more). Equipment, status effects and the skill discount apply once. Covers primaries, Secondary, running, jump and YAML attack templates, independent of Config overwrite (Off leaves GCO's category multiplier at 1), and follows this weapon type's Resources gate. Off keeps SDW's fixed base costs. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
            // Must follow BindConfig, because the inheritance step reads the bound entry's section
            // and key.
            InheritSdwAlternateStaminaFormula();
        }

        /// <summary>
        /// Writes the live value directly; the argument becomes the switch value as it is, true or
        /// false.
        /// </summary>
        private static void SetSdwAlternateStaminaFormulaDefaults(bool gooDefaults)
        {
            UseGcoAlternateStaminaCalculation.Value = gooDefaults;
        }

        /// <summary>
        /// Both conditions are required. Before the entry is bound, the null check makes this false
        /// for every category.
        /// </summary>
        private static bool UsesAlternateSdwStaminaFormula(WeaponCategory category)
        {
            return IsSmoothbrainDualWieldCategory(category)
                && (UseGcoAlternateStaminaCalculation?.Value ?? false);
        }

        /// <summary>
        /// Migration from older per-category switches. It does nothing if the startup config
        /// already has the new key, in either its raw or normalized spelling. Otherwise it looks in
        /// each SDW category section for either legacy key and skips values that are missing or do
        /// not parse as bool. If the found values disagree, it warns and inherits nothing. For
        /// example, true and true inherits true from the last section found, while true and false
        /// logs the warning and returns.
        /// </summary>
        private void InheritSdwAlternateStaminaFormula()
        {
            ConfigEntry<bool> configEntry = UseGcoAlternateStaminaCalculation;
            // Both the key and its normalized form are checked, so a user value under either
            // spelling counts as already set and wins over migration.
            if (TryGetStartupRawConfigValue(
                    configEntry.Definition.Section,
                    new[] { configEntry.Definition.Key, NormalizeCommandKey(configEntry.Definition.Key) },
                    out _,
                    out _))
            {
                return;
            }

            bool? sharedValue = null;
            string sharedSection = null;
            string[] legacyKeys = { "Alternate stamina formula", "AlternateStaminaFormula" };
            foreach (SdwCategoryDefinition category in SdwCategories)
            {
                if (!TryGetStartupRawConfigValue(
                        category.Section,
                        legacyKeys,
                        out string valueText,
                        out _)
                    || !bool.TryParse(valueText, out bool value))
                    continue;
                // The first parsed value only sets sharedValue. Each later one is compared against
                // it, so a single mismatch anywhere stops the migration.
                if (sharedValue.HasValue && sharedValue.Value != value)
                {
                    Logger.LogWarning(
                        "Old SDW alternate-stamina switches disagree. The new general switch uses the normal install/migration default; select one shared value in Dual Wield. The existing config file is not rewritten on same-version startup.");
                    return;
                }
                sharedValue = value;
                sharedSection = category.Section;
            }

            // sharedSection stays null when no section had a parseable legacy value, and then the
            // bound default stands.
            if (sharedSection != null)
                CaptureStartupInheritedConfigValue(configEntry, sharedSection, legacyKeys);
        }

        /// <summary>
        /// Alternate base cost: the average of both weapons' primary attack stamina, scaled by this
        /// move's configured default cost over the default at index 1. For example, 20 and 10 give
        /// 15. A slot default of 30 over a reference default of 20 gives 15 × 1.5 = 22.5. It
        /// returns false, with cost 0, for a missing attack, a costs array shorter than 2, a slot
        /// out of range, a non-finite input, a reference of zero or less, or a negative slot cost.
        /// </summary>
        private static bool TryGetAlternateSdwStaminaCost(
            SdwPair pair,
            ConfigEntry<float>[] costs,
            int slot,
            out float cost)
        {
            cost = 0f;
            Attack pairAttack = pair.Left.m_shared?.m_attack;
            Attack realAttack = pair.Right.m_shared?.m_attack;
            if (pairAttack == null || realAttack == null
                || costs.Length < 2 || slot < 0 || slot >= costs.Length)
                return false;
            // DefaultValue, not the user's Value, is read, so only the shipped ratio between moves
            // is used. The object is unboxed to float here.
            float referenceCost = (float)costs[1].DefaultValue;
            float skillCost = (float)costs[slot].DefaultValue;
            if (!IsFiniteSdwStamina(pairAttack.m_attackStamina)
                || !IsFiniteSdwStamina(realAttack.m_attackStamina)
                || !IsFiniteSdwStamina(referenceCost)
                || referenceCost <= 0f
                || !IsFiniteSdwStamina(skillCost)
                || skillCost < 0f)
                return false;
            // Negative weapon stamina counts as zero before halving, so one negative weapon cannot
            // lower the other's share.
            float baseCost =
                Mathf.Max(0f, pairAttack.m_attackStamina) * 0.5f
                + Mathf.Max(0f, realAttack.m_attackStamina) * 0.5f;
            cost = baseCost * (skillCost / referenceCost);
            return IsFiniteSdwStamina(cost);
        }

        /// <summary>
        /// Rejects NaN and both infinities; any other value, negative included, passes.
        /// </summary>
        private static bool IsFiniteSdwStamina(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Skill discount in two forms. With gcoSkill it takes up to 33% off by the offhand skill
        /// factor, so a factor of 0.5 leaves cost × 0.835. Otherwise each of the pair's skill and
        /// the offhand skill takes up to a sixth. For cost 30 with both factors 0.5, the result is
        /// 30 − 2.5 − 2.5 = 25, and at both factors 1 it is two thirds of the cost.
        /// </summary>
        private static float ApplySdwStaminaSkillDiscount(
            SdwPair pair,
            float cost,
            Skills.SkillType offhand,
            bool gcoSkill)
        {
            return gcoSkill
                ? cost * (1f - 0.33f * pair.Owner.GetSkillFactor(offhand))
                : cost
                  - cost / 6f * pair.Owner.GetSkillFactor(pair.Skill)
                  - cost / 6f * pair.Owner.GetSkillFactor(offhand);
        }

        /// <summary>
        /// Applies the owner's modifiers once, in order: the equipment modifier, then status
        /// effects, then the skill discount, then the refund for missing health. A cost of zero or
        /// less returns 0 at once. For example, 20 with an equipment modifier of −0.1 becomes 18
        /// before status effects. No lower clamp follows the health refund, so the result can drop
        /// below zero.
        /// </summary>
        private static float ApplyAlternateSdwStaminaBonuses(
            Attack attack,
            SdwPair pair,
            float cost,
            Skills.SkillType offhand,
            bool gcoSkill)
        {
            if (cost <= 0f)
                return 0f;
            Player owner = pair.Owner;
            // Home items use the home-item modifier in place of the attack-stamina modifier; the
            // two are never combined.
            cost *= 1f + (attack.m_isHomeItem
                ? owner.GetEquipmentHomeItemModifier()
                : owner.GetEquipmentAttackStaminaModifier());
            // The current cost is passed both as the base and by ref, so status effects adjust the
            // equipment-scaled value in place.
            owner.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            cost = ApplySdwStaminaSkillDiscount(pair, cost, offhand, gcoSkill);
            if (attack.m_staminaReturnPerMissingHP > 0f)
                cost -= (owner.GetMaxHealth() - owner.GetHealth())
                    * attack.m_staminaReturnPerMissingHP;
            return cost;
        }

        /// <summary>
        /// True only while the character has a recorded pending role of Secondary whose end time
        /// has not passed. The comparison is inclusive, so a check at exactly EndTime still counts.
        /// </summary>
        private static bool IsPendingSecondaryAttack(Character character)
        {
            PendingAttackRoleState state;
            return character != null
                && PendingAttackRoles.TryGetValue(character, out state)
                && state.Role == AttackRole.Secondary
                && Time.time <= state.EndTime;
        }

        /// <summary>
        /// Decides whether an attack uses the SledgeAlt tuning. The SledgeAlt category always does.
        /// A Sledge attack does only if it carries the SledgeAlternate tag and is not a jump. Then
        /// a secondary, running or roll attack qualifies, and otherwise only a primary-chain role
        /// of Unknown or Primary2. A tagged Primary1 therefore keeps plain Sledge settings.
        /// </summary>
        private static bool IsAlternateSledgeTunedAttack(
            object attackInstance,
            WeaponCategory category,
            AttackRole role)
        {
            if (category == WeaponCategory.SledgeAlt)
                return true;
            if (attackInstance == null || category != WeaponCategory.Sledge)
                return false;
            if (!HasAttackFlag(attackInstance, AttackRuntimeFlags.SledgeAlternate)
                || HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump))
                return false;
            if (role == AttackRole.Secondary
                || HasAttackFlag(attackInstance, AttackRuntimeFlags.Running)
                || HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll))
                return true;
            AttackRole chainRole = ResolvePrimaryChainRole(attackInstance);
            return chainRole == AttackRole.Unknown || chainRole == AttackRole.Primary2;
        }

        /// <summary>
        /// Chooses which category's settings an attack reads. Tuned sledge attacks go to SledgeAlt,
        /// and Spear attacks tagged SpearAlternate go to SpearAlt. Every other case, and a null
        /// spear instance, keeps the category it was given.
        /// </summary>
        private static WeaponCategory ResolveAttackSettingsCategory(
            object attackInstance,
            WeaponCategory category,
            AttackRole role)
        {
            if (IsAlternateSledgeTunedAttack(attackInstance, category, role))
                return WeaponCategory.SledgeAlt;
            return category == WeaponCategory.Spear
                && attackInstance != null
                && HasAttackFlag(attackInstance, AttackRuntimeFlags.SpearAlternate)
                ? WeaponCategory.SpearAlt
                : category;
        }

        /// <summary>
        /// Maps each alternate category back to its base weapon, so feature toggles and user-facing
        /// checks treat SledgeAlt as Sledge and SpearAlt as Spear.
        /// </summary>
        private static WeaponCategory PublicFeatureCategory(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.SledgeAlt:
                    return WeaponCategory.Sledge;
                case WeaponCategory.SpearAlt:
                    return WeaponCategory.Spear;
                default:
                    return category;
            }
        }

        private static bool IsAlternateMovesetCategory(WeaponCategory category)
        {
            return category == WeaponCategory.SledgeAlt || category == WeaponCategory.SpearAlt;
        }

        /// <summary>
        /// For example, SledgeAlt and Sledge compare equal, while SledgeAlt and SpearAlt do not.
        /// </summary>
        private static bool SamePublicWeaponCategory(WeaponCategory left, WeaponCategory right)
        {
            return PublicFeatureCategory(left) == PublicFeatureCategory(right);
        }

        /// <summary>
        /// Only weapons that ClassifyWeapon puts in Sledge qualify; a null item or null shared data
        /// is rejected.
        /// </summary>
        private static bool IsSledgeEligibleForAlternateMoveset(ItemDrop.ItemData weapon)
        {
            return weapon?.m_shared != null && ClassifyWeapon(weapon) == WeaponCategory.Sledge;
        }

        /// <summary>
        /// Gives a sledge attack the donor two-handed axe's primary animation, draw state and, when
        /// the donor has more than zero levels, its chain length. It then tags the attack
        /// SledgeAlternate. Nothing is changed when the moveset is inactive for the weapon, no
        /// donor exists, or the donor's animation is blank. These writes bypass
        /// CaptureAlternateSledgeFieldOriginal, so the hit-ray restore helpers do not undo them.
        /// </summary>
        private static bool TryApplyAlternateMovesetToSledgeAttack(
            Attack attackInstance,
            ItemDrop.ItemData weapon)
        {
            if (attackInstance == null || !IsSledgeAlternateMovesetActiveForWeapon(weapon))
                return false;
            if (!TryGetTwoHandedAxePrimaryAttackTemplate(out Attack donor) || donor == null)
                return false;
            string animation = donor.m_attackAnimation ?? string.Empty;
            if (string.IsNullOrWhiteSpace(animation))
                return false;

            attackInstance.m_attackAnimation = animation;
            if (donor.m_attackChainLevels > 0)
                attackInstance.m_attackChainLevels = donor.m_attackChainLevels;
            attackInstance.m_drawAnimationState = donor.m_drawAnimationState ?? string.Empty;
            // The tag is what IsAlternateSledgeTunedAttack and the hit-ray settings later look
            // for, so it must be set here for the tuning to apply.
            AddAttackFlag(attackInstance, AttackRuntimeFlags.SledgeAlternate);
            if (weapon != null)
                SetAttackWeapon(attackInstance, weapon);
            return true;
        }

        /// <summary>
        /// All five conditions must hold: the Sledge animation feature is on, the weapon is not
        /// ignored, the switch is bound and On, and the weapon classifies as a sledge.
        /// </summary>
        private static bool IsSledgeAlternateMovesetActiveForWeapon(ItemDrop.ItemData weapon)
        {
            return IsWeaponFeatureEnabled(WeaponCategory.Sledge, ModFeature.Animation)
                && !IsWeaponIgnored(weapon)
                && SledgeUseAlternateMoveset != null
                && SledgeUseAlternateMoveset.Value
                && IsSledgeEligibleForAlternateMoveset(weapon);
        }

        /// <summary>
        /// Turns a qualifying alternate sledge attack into a horizontal direct hit ray with the
        /// resolved shape. When the attack does not qualify, it restores any earlier tweaks on this
        /// instance, so a shape left over from a previous swing does not stay.
        /// </summary>
        private static void ApplyAlternateSledgeTriggerShapeIfNeeded(
            Attack attackInstance,
            Character character,
            ItemDrop.ItemData weapon,
            WeaponCategory category,
            AttackRole role)
        {
            if (!TryGetAlternateSledgeDirectHitRaySettings(
                    attackInstance, character, weapon, category, role,
                    out float height, out float range, out float angle, out float thickness))
            {
                RestoreAlternateSledgeHitRayTweaks(attackInstance);
                return;
            }

            // Each setter records the field's first original before writing, so one later restore
            // undoes all of these writes together.
            TrySetAlternateSledgeAttackType(attackInstance, "Horizontal");
            TrySetAlternateSledgeFloatField(attackInstance, "m_attackHeight", height);
            // The per-character height and extra-width fields are zeroed, so only the resolved
            // height and thickness shape the ray.
            TrySetAlternateSledgeFloatField(attackInstance, "m_attackHeightChar1", 0f);
            TrySetAlternateSledgeFloatField(attackInstance, "m_attackHeightChar2", 0f);
            TrySetAlternateSledgeFloatField(attackInstance, "m_attackRange", range);
            TrySetAlternateSledgeFloatField(attackInstance, "m_attackAngle", angle);
            TrySetAlternateSledgeFloatField(attackInstance, "m_attackRayWidth", thickness);
            TrySetAlternateSledgeFloatField(attackInstance, "m_attackRayWidthCharExtra", 0f);
            // The multi-hit, through-walls and lower-damage flags are rewritten only when the
            // Sledge multi-target feature is applied; otherwise the attack keeps its own values.
            if (IsFeatureApplied(WeaponCategory.Sledge, ModFeature.MultiTargetPenalty))
            {
                TrySetAlternateSledgeBoolField(
                    attackInstance, "m_multiHit",
                    GetEffectiveAttackMultiHitEnabled(attackInstance, category, role));
                TrySetAlternateSledgeBoolField(
                    attackInstance, "m_hitThroughWalls",
                    GetEffectiveAttackHitThroughWallsEnabled(attackInstance, category, role));
                TrySetAlternateSledgeBoolField(
                    attackInstance, "m_lowerDamagePerHit",
                    GetEffectiveMultiTargetDamagePenaltyMode(attackInstance, category, role)
                        == AttackMultiTargetDamagePenaltyMode.Enabled);
            }
            // Clearing the spawn prefab and the trigger effect leaves the direct ray as the hit
            // source for this attack.
            TrySetAlternateSledgeObjectField(attackInstance, "m_spawnOnTrigger", null);
            TrySetAlternateSledgeDefaultValueField(attackInstance, "m_triggerEffect");
        }

        /// <summary>
        /// Resolves height, range, angle and thickness for the direct ray, or returns false with
        /// all four at zero. Each rejection can log a throttled debug line keyed by the attack
        /// instance's identity hash. Running attacks use the Running settings even when their chain
        /// role is Primary1. Otherwise Primary2 uses its own settings and every other case, Unknown
        /// included, uses Primary1. A setting whose config entry is null falls back to the shared
        /// default.
        /// </summary>
        private static bool TryGetAlternateSledgeDirectHitRaySettings(
            Attack attackInstance, Character character, ItemDrop.ItemData weapon,
            WeaponCategory category, AttackRole role,
            out float height, out float range, out float angle, out float thickness)
        {
            height = 0f;
            range = 0f;
            angle = 0f;
            thickness = 0f;
            if (attackInstance == null
                || !UsesPlayerCombatRules(character)
                || category != WeaponCategory.Sledge
                || !IsSledgeAlternateMovesetActiveForWeapon(weapon))
                return false;
            if (!IsFeatureApplied(WeaponCategory.Sledge, ModFeature.HitRay))
            {
                if (DebugSledgeAlternate()
                    && TryBeginDebugLog(
                        "sledge-alt:settings-reject-feature:"
                        + RuntimeHelpers.GetHashCode(attackInstance),
                        0.25f))
                {
                    Log.LogInfo(
                        "[GCO SledgeAlt] Direct hit-ray settings rejected because the public "
                        + "Sledge Hit Ray feature toggle is disabled.");
                }
                return false;
            }

            // Secondary and jump attacks are always rejected, before the running check, even when
            // they are running.
            if (role == AttackRole.Secondary
                || HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump))
            {
                if (DebugSledgeAlternate()
                    && TryBeginDebugLog(
                        "sledge-alt:settings-reject-role:"
                        + RuntimeHelpers.GetHashCode(attackInstance),
                        0.25f))
                {
                    Log.LogInfo("[GCO SledgeAlt] "
                        + "Direct hit-ray settings rejected by role: role=" + role
                        + ", jump=" + HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump)
                        + ".");
                }
                return false;
            }
            bool running = HasAttackFlag(attackInstance, AttackRuntimeFlags.Running);
            AttackRole chainRole = ResolvePrimaryChainRole(attackInstance);
            bool markedAlt = HasAttackFlag(
                attackInstance, AttackRuntimeFlags.SledgeAlternate);
            // A non-running attack needs both the tag and a chain role of Unknown or Primary2. A
            // tagged Primary1 that is not running is rejected here.
            bool directChainSafe = markedAlt
                && (chainRole == AttackRole.Unknown || chainRole == AttackRole.Primary2);
            if (!running && !directChainSafe)
            {
                if (DebugSledgeAlternate()
                    && TryBeginDebugLog(
                        "sledge-alt:settings-reject-direct:"
                        + RuntimeHelpers.GetHashCode(attackInstance),
                        0.25f))
                {
                    Log.LogInfo("[GCO SledgeAlt] "
                        + "Direct hit-ray settings rejected: running=" + running
                        + ", chainRole=" + chainRole
                        + ", markedAlt=" + markedAlt
                        + ", currentChain="
                        + AttackCurrentChainLevelRef.Invoke(attackInstance)
                        + ", attackType=" + attackInstance.m_attackType
                        + ".");
                }
                return false;
            }

            // Multipliers look up the caller's role for running attacks and the chain role
            // otherwise, so a Primary2 swing reads Primary2 multipliers.
            AttackRole shapeRole = running ? role : chainRole;
            float baseHeight;
            float baseRange;
            float baseAngle;
            float baseThickness;
            if (running)
            {
                baseHeight = SledgeRunningDirectHitRayStartHeightMeters == null
                    ? SledgeAltDirectHitRayStartHeightDefaultMeters
                    : SledgeRunningDirectHitRayStartHeightMeters.Value;
                baseRange = SledgeRunningDirectHitRayRangeMeters == null
                    ? SledgeAltDirectHitRayRangeDefaultMeters
                    : SledgeRunningDirectHitRayRangeMeters.Value;
                baseAngle = SledgeRunningDirectHitRayAngleDegrees == null
                    ? SledgeAltDirectHitRayAngleDefaultDegrees
                    : SledgeRunningDirectHitRayAngleDegrees.Value;
                baseThickness = SledgeRunningDirectHitRayThicknessMeters == null
                    ? SledgeAltDirectHitRayThicknessDefaultMeters
                    : SledgeRunningDirectHitRayThicknessMeters.Value;
            }
            else if (chainRole == AttackRole.Primary2)
            {
                baseHeight = SledgePrimary2DirectHitRayStartHeightMeters == null
                    ? SledgeAltDirectHitRayStartHeightDefaultMeters
                    : SledgePrimary2DirectHitRayStartHeightMeters.Value;
                baseRange = SledgePrimary2DirectHitRayRangeMeters == null
                    ? SledgeAltDirectHitRayRangeDefaultMeters
                    : SledgePrimary2DirectHitRayRangeMeters.Value;
                baseAngle = SledgePrimary2DirectHitRayAngleDegrees == null
                    ? SledgeAltDirectHitRayAngleDefaultDegrees
                    : SledgePrimary2DirectHitRayAngleDegrees.Value;
                baseThickness = SledgePrimary2DirectHitRayThicknessMeters == null
                    ? SledgeAltDirectHitRayThicknessDefaultMeters
                    : SledgePrimary2DirectHitRayThicknessMeters.Value;
            }
            else
            {
                baseHeight = SledgePrimary1DirectHitRayStartHeightMeters == null
                    ? SledgeAltDirectHitRayStartHeightDefaultMeters
                    : SledgePrimary1DirectHitRayStartHeightMeters.Value;
                baseRange = SledgePrimary1DirectHitRayRangeMeters == null
                    ? SledgeAltDirectHitRayRangeDefaultMeters
                    : SledgePrimary1DirectHitRayRangeMeters.Value;
                baseAngle = SledgePrimary1DirectHitRayAngleDegrees == null
                    ? SledgeAltDirectHitRayAngleDefaultDegrees
                    : SledgePrimary1DirectHitRayAngleDegrees.Value;
                baseThickness = SledgePrimary1DirectHitRayThicknessMeters == null
                    ? SledgeAltDirectHitRayThicknessDefaultMeters
                    : SledgePrimary1DirectHitRayThicknessMeters.Value;
            }

            // Each multiplier is held between 0 and 20 before scaling, so a negative multiplier
            // gives a zero-size ray.
            float heightMultiplier = Mathf.Clamp(
                GetEffectiveAttackHitboxHeightMultiplier(
                    attackInstance, category, shapeRole), 0f, 20f);
            float rangeMultiplier = Mathf.Clamp(
                GetEffectiveAttackRangeMultiplier(attackInstance, category, shapeRole),
                0f, 20f);
            float angleMultiplier = Mathf.Clamp(
                GetEffectiveAttackAngleMultiplier(attackInstance, category, shapeRole),
                0f, 20f);
            float thicknessMultiplier = Mathf.Clamp(
                GetEffectiveAttackRayWidthMultiplier(attackInstance, category, shapeRole),
                0f, 20f);

            // Final limits are 10 m for height and thickness, 20 m for range and 360° for angle.
            // For example, a base range of 3 with a multiplier of 1.5 gives 4.5, and a base of 3
            // with a multiplier of 30 is first held to 20 and then gives 60, capped at 20.
            height = ClampAbsoluteMeters(baseHeight * heightMultiplier, 0f, 10f);
            range = ClampAbsoluteMeters(baseRange * rangeMultiplier, 0f, 20f);
            angle = Mathf.Clamp(baseAngle * angleMultiplier, 0f, 360f);
            thickness = ClampAbsoluteMeters(baseThickness * thicknessMultiplier, 0f, 10f);
            if (DebugSledgeAlternate()
                && TryBeginDebugLog(
                    "sledge-alt:direct-shape:"
                    + RuntimeHelpers.GetHashCode(attackInstance),
                    0.05f))
            {
                Log.LogInfo("[GCO SledgeAlt] Direct sledge shape resolved: baseHeight="
                    + baseHeight.ToString(CultureInfo.InvariantCulture)
                    + ", heightMultiplier=" + heightMultiplier.ToString(CultureInfo.InvariantCulture)
                    + ", baseRange=" + baseRange.ToString(CultureInfo.InvariantCulture)
                    + ", rangeMultiplier=" + rangeMultiplier.ToString(CultureInfo.InvariantCulture)
                    + ", baseAngle=" + baseAngle.ToString(CultureInfo.InvariantCulture)
                    + ", angleMultiplier=" + angleMultiplier.ToString(CultureInfo.InvariantCulture)
                    + ", baseThickness=" + baseThickness.ToString(CultureInfo.InvariantCulture)
                    + ", thicknessMultiplier="
                    + thicknessMultiplier.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return true;
        }

        /// <summary>
        /// A NaN or infinite value maps to the lower bound; for example, with min 0, infinity
        /// becomes 0 instead of max.
        /// </summary>
        private static float ClampAbsoluteMeters(float value, float min, float max)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return min;
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Sets m_attackType by enum member name. The name is parsed before the original is
        /// captured, so an unknown name returns false without recording anything.
        /// </summary>
        private static bool TrySetAlternateSledgeAttackType(object attackInstance, string enumName)
        {
            if (attackInstance == null || string.IsNullOrWhiteSpace(enumName))
                return false;
            FieldInfo field = GetCachedField(attackInstance.GetType(), "m_attackType");
            if (field == null || !field.FieldType.IsEnum)
                return false;
            try
            {
                object enumValue = Enum.Parse(field.FieldType, enumName);
                CaptureAlternateSledgeFieldOriginal(attackInstance, field);
                field.SetValue(attackInstance, enumValue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The field must be exactly float; a field of any other numeric type is refused without
        /// change.
        /// </summary>
        private static bool TrySetAlternateSledgeFloatField(
            object attackInstance,
            string fieldName,
            float value)
        {
            if (attackInstance == null || string.IsNullOrWhiteSpace(fieldName))
                return false;
            FieldInfo field = GetCachedField(attackInstance.GetType(), fieldName);
            if (field == null || field.FieldType != typeof(float))
                return false;
            try
            {
                CaptureAlternateSledgeFieldOriginal(attackInstance, field);
                field.SetValue(attackInstance, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as the float setter, for fields typed exactly bool.
        /// </summary>
        private static bool TrySetAlternateSledgeBoolField(
            object attackInstance,
            string fieldName,
            bool value)
        {
            if (attackInstance == null || string.IsNullOrWhiteSpace(fieldName))
                return false;
            FieldInfo field = GetCachedField(attackInstance.GetType(), fieldName);
            if (field == null || field.FieldType != typeof(bool))
                return false;
            try
            {
                CaptureAlternateSledgeFieldOriginal(attackInstance, field);
                field.SetValue(attackInstance, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null value is refused for value-type fields, and a non-null value must be an instance
        /// of the field's type, so SetValue is not reached with a value it cannot assign.
        /// </summary>
        private static bool TrySetAlternateSledgeObjectField(
            object attackInstance,
            string fieldName,
            object value)
        {
            if (attackInstance == null || string.IsNullOrWhiteSpace(fieldName))
                return false;
            FieldInfo field = GetCachedField(attackInstance.GetType(), fieldName);
            if (field == null)
                return false;
            if (value == null && field.FieldType.IsValueType)
                return false;
            if (value != null && !field.FieldType.IsInstanceOfType(value))
                return false;
            try
            {
                CaptureAlternateSledgeFieldOriginal(attackInstance, field);
                field.SetValue(attackInstance, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the type's default: a zeroed instance for value types, null for reference types.
        /// </summary>
        private static bool TrySetAlternateSledgeDefaultValueField(
            object attackInstance,
            string fieldName)
        {
            if (attackInstance == null || string.IsNullOrWhiteSpace(fieldName))
                return false;
            FieldInfo field = GetCachedField(attackInstance.GetType(), fieldName);
            if (field == null)
                return false;
            try
            {
                object defaultValue = field.FieldType.IsValueType
                    ? Activator.CreateInstance(field.FieldType)
                    : null;
                CaptureAlternateSledgeFieldOriginal(attackInstance, field);
                field.SetValue(attackInstance, defaultValue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records a field's value the first time it is tweaked for this attack instance. Later
        /// calls for the same field return early, so repeated applies never replace the true
        /// original with an already tweaked value.
        /// </summary>
        private static void CaptureAlternateSledgeFieldOriginal(object attackInstance, FieldInfo field)
        {
            if (attackInstance == null || field == null)
                return;
            if (!AlternateSledgeHitRayContexts.TryGetValue(attackInstance, out List<SuppressedFieldValue> list))
            {
                list = new List<SuppressedFieldValue>();
                AlternateSledgeHitRayContexts[attackInstance] = list;
            }
            foreach (SuppressedFieldValue item in list)
            {
                if (item.Target == attackInstance && item.Field == field)
                    return;
            }
            list.Add(new SuppressedFieldValue(attackInstance, field, field.GetValue(attackInstance)));
        }

        /// <summary>
        /// The entry is removed before writing back, so the instance no longer counts as tweaked
        /// even if a write fails. Writes go in reverse capture order, and a failed write is
        /// skipped.
        /// </summary>
        private static void RestoreAlternateSledgeHitRayTweaks(object attackInstance)
        {
            if (attackInstance == null || !AlternateSledgeHitRayContexts.TryGetValue(
                    attackInstance, out List<SuppressedFieldValue> list))
                return;
            AlternateSledgeHitRayContexts.Remove(attackInstance);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                SuppressedFieldValue value = list[i];
                try { value.Field.SetValue(value.Target, value.OriginalValue); }
                catch { }
            }
        }

        /// <summary>
        /// The keys are copied to a list first, because each restore removes its key and removing
        /// during enumeration of the dictionary itself would throw.
        /// </summary>
        private static void RestoreAllAlternateSledgeHitRayTweaks()
        {
            if (AlternateSledgeHitRayContexts.Count == 0)
                return;
            foreach (object target in AlternateSledgeHitRayContexts.Keys.ToList())
                RestoreAlternateSledgeHitRayTweaks(target);
        }

        /// <summary>
        /// Reads the primary attack of a named item prefab. A blank name, a missing ObjectDB, a
        /// missing prefab or component, or any exception gives false.
        /// </summary>
        private static bool TryGetPrimaryAttackFromItemPrefab(string prefabName, out Attack attack)
        {
            attack = null;
            if (string.IsNullOrWhiteSpace(prefabName) || ObjectDB.instance == null)
                return false;
            try
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                attack = drop != null ? drop.m_itemData?.m_shared?.m_attack : null;
                return attack != null;
            }
            catch
            {
                attack = null;
                return false;
            }
        }

        /// <summary>
        /// Finds a two-handed axe primary attack to borrow animations from and caches it. The
        /// search runs at most once after ObjectDB exists; calls before that return false without
        /// setting the attempted flag, so they can retry. The named prefabs are tried in order,
        /// then the first item in ObjectDB classed as TwoHandedAxe with a non-blank attack
        /// animation. A failed search is never repeated.
        /// </summary>
        private static bool TryGetTwoHandedAxePrimaryAttackTemplate(out Attack attack)
        {
            attack = null;
            if (CachedTwoHandedAxePrimaryAttackTemplate != null)
            {
                attack = CachedTwoHandedAxePrimaryAttackTemplate;
                return true;
            }
            if (TwoHandedAxePrimaryAttackTemplateLookupAttempted)
                return false;

            if (ObjectDB.instance == null)
                return false;
            TwoHandedAxePrimaryAttackTemplateLookupAttempted = true;

            string[] preferredPrefabs =
            {
                "BattleaxeCrystal",
                "Battleaxe",
                "AxeBerzerkr"
            };
            foreach (string prefabName in preferredPrefabs)
            {
                // The named prefabs are accepted without checking that their animation is
                // non-blank; TryApplyAlternateMovesetToSledgeAttack checks that before use.
                if (TryGetPrimaryAttackFromItemPrefab(prefabName, out attack) && attack != null)
                {
                    CachedTwoHandedAxePrimaryAttackTemplate = attack;
                    return true;
                }
            }

            try
            {
                if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                {
                    foreach (GameObject itemPrefabObject in ObjectDB.instance.m_items)
                    {
                        if (itemPrefabObject == null)
                            continue;
                        ItemDrop drop = itemPrefabObject.GetComponent<ItemDrop>();
                        ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                        if (item?.m_shared == null
                            || ClassifyWeapon(item) != WeaponCategory.TwoHandedAxe)
                            continue;
                        Attack candidate = item.m_shared.m_attack;
                        if (candidate == null)
                            continue;
                        string animation = GetFieldValue<string>(candidate, "m_attackAnimation")
                            ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(animation))
                            continue;
                        attack = candidate;
                        CachedTwoHandedAxePrimaryAttackTemplate = candidate;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Like the primary lookup, but it also needs a non-blank m_attackAnimation on the
        /// secondary attack, so a secondary with no animation counts as not found.
        /// </summary>
        private static bool TryGetSecondaryAttackFromItemPrefab(string prefabName, out Attack attack)
        {
            attack = null;
            if (string.IsNullOrWhiteSpace(prefabName) || ObjectDB.instance == null)
                return false;
            try
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                attack = drop != null ? drop.m_itemData?.m_shared?.m_secondaryAttack : null;
                return attack != null
                    && !string.IsNullOrWhiteSpace(GetFieldValue<string>(attack, "m_attackAnimation") ?? string.Empty);
            }
            catch
            {
                attack = null;
                return false;
            }
        }
    }
}
