/*
 * Adjusts melee hit detection and the attack events around it through Harmony patches. During a
 * melee ray, AddCurrentMeleeRayHitPoint filters hits when the alternate environment ray applies:
 * the main pass keeps only characters, and a nested environment pass keeps only non-characters.
 * After the main DoMeleeAttack, RunAlternateEnvironmentHitRayIfEnabled invokes it again with
 * selected ray fields set back to stored earlier values and several side effects blanked, then
 * restores everything in a finally block. Static state links these steps (the current melee-ray
 * attack, its hit object, the character-hit flag and the pass depth), so the DoMeleeAttack postfix
 * must run the replay before CleanupAttackDoMeleeScope restores the previous context. Separate
 * prefix, postfix and finalizer patches bracket the attack trigger with a per-attack flag, a
 * temporary spear consume-item override and recovery bookkeeping, and a prefix replaces harpoon
 * attach updates when the rope-strength setting is not 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ZendeTra
{
public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// When the alternate environment ray applies, hits are routed by pass. Inside the environment
    /// pass (depth above 0), character hits are dropped. In the main pass, only character hits are
    /// kept, and CurrentMeleeRayAddedCharacterHit is set; the DoMeleeAttack postfix later passes
    /// that flag on as mainRayHadCharacterHit. In every other case the hit falls straight through
    /// to the vanilla accumulation.
    /// </summary>
    private static void AddCurrentMeleeRayHitPoint(Attack attackInstance, List<Attack.HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        if (attackInstance == null || list == null || go == null || collider == null) { return; }
        if (ShouldUseAlternateEnvironmentHitRay(attackInstance))
        {
            Character hitCharacter = null;
            // A throwing GetComponent counts as no character, so in the main pass such a hit is
            // dropped.
            try { hitCharacter = go.GetComponent<Character>(); }
            catch { }
            if (AlternateEnvironmentHitRayPassDepth > 0)
            {
                if (hitCharacter != null) { return; }
            }
            else
            {
                if (hitCharacter == null) { return; }
                CurrentMeleeRayAddedCharacterHit = true;
            }
        }

        // Only the log line is throttled here; the hit is added regardless of whether anything is
        // written.
        if (ShouldLogDebug("HitRays", "accepted-hitpoint", 0.5f))
        {
            WriteDebugEvent("HitRays", string.Format("Accepted hit point: object={0}, distance={1}, environmentPass={2}, multiCollider={3}.",
                go.name,
                distance,
                AlternateEnvironmentHitRayPassDepth > 0,
                multiCollider));
        }

        AddHitPointVanilla(list, go, collider, point, distance, multiCollider);
    }

    /// <summary>
    /// Merges ray hits into one HitPoint per GameObject, or per Collider when multiCollider is set,
    /// searching from the newest entry backward. A new entry keeps its first point. Each hit adds
    /// its point to avgPoint and increments count, so avgPoint is a running sum with count as its
    /// divisor. For example, two hits at distances 2 then 1.5 on the same object give count 2, and
    /// the 1.5 hit replaces the stored closest point.
    /// </summary>
    private static void AddHitPointVanilla(List<Attack.HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        Attack.HitPoint hitPoint = null;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if ((!multiCollider && list[i].go == go) || (multiCollider && list[i].collider == collider))
            {
                hitPoint = list[i];
                break;
            }
        }

        if (hitPoint == null)
        {
            hitPoint = new Attack.HitPoint
            {
                go = go,
                collider = collider,
                firstPoint = point
            };
            list.Add(hitPoint);
        }

        hitPoint.avgPoint += point;
        hitPoint.count++;
        if (distance < hitPoint.closestDistance)
        {
            hitPoint.closestPoint = point;
            hitPoint.closestDistance = distance;
        }
    }

    /// <summary>
    /// Records the patched lookup's __result, but only while a melee ray context is active.
    /// ShouldContinueMeleeRay later reads it to tell whether the current ray struck a character.
    /// </summary>
    public static void ProjectileFindHitObjectPostfix(GameObject __result)
    {
        if (CurrentMeleeRayAttackInstance != null) { CurrentMeleeRayHitObject = __result; }
    }

    /// <summary>
    /// Passes no known character-hit flag, so the hit is inferred from CurrentMeleeRayHitObject.
    /// </summary>
    private static bool ShouldContinueCurrentMeleeRay(Attack attackInstance)
    {
        return ShouldContinueMeleeRay(attackInstance, null);
    }

    /// <summary>
    /// Decides whether a melee ray continues past what it hit. It starts from the attack's own
    /// m_hitThroughWalls and keeps that value unless modifiers are active and this attack owns the
    /// current ray context. In the environment pass, the stored earlier m_hitThroughWalls is used
    /// instead. For player melee weapons, a ray that hit no character keeps going whenever the
    /// alternate environment ray applies. Otherwise the MultiTargetPenalty feature picks the wall
    /// or target through-hit setting, depending on whether a character was hit.
    /// </summary>
    private static bool ShouldContinueMeleeRay(Attack attackInstance, bool? characterHit)
    {
        bool mainRayShouldContinue = attackInstance.m_hitThroughWalls;
        if (!WeaponModifiersActive || CurrentMeleeRayAttackInstance != attackInstance) { return mainRayShouldContinue; }
        if (AlternateEnvironmentHitRayPassDepth > 0)
        {
            return GetPreGcoAttackField<bool>(attackInstance, "m_hitThroughWalls", mainRayShouldContinue);
        }

        Character character;
        ItemDrop.ItemData weapon;
        if (!TryGetAttackContext((object)attackInstance, Array.Empty<object>(), out character, out weapon) || !UsesPlayerCombatRules(character) || weapon?.m_shared == null)
        {
            return mainRayShouldContinue;
        }

        WeaponCategory category = ClassifyWeaponForAttackContext(character, weapon, attackInstance);
        if (!IsMeleeWeaponCategory(category))
        {
            return mainRayShouldContinue;
        }

        AttackRole role = DetermineAttackRole(character, attackInstance, weapon);
        // An explicit characterHit wins. When it is null, the recorded hit object is checked for a
        // Character component, and a throw leaves the result false.
        bool currentRayNativeLineOfSightOverride = characterHit ?? false;
        GameObject currentRayHitObject = CurrentMeleeRayHitObject;
        if (characterHit == null && currentRayHitObject != null)
        {
            try { currentRayNativeLineOfSightOverride = currentRayHitObject.GetComponent<Character>() != null; }
            catch { }
        }

        if (!currentRayNativeLineOfSightOverride && ShouldUseAlternateEnvironmentHitRay(attackInstance))
        {
            return true;
        }

        if (!IsFeatureApplied(category, ModFeature.MultiTargetPenalty))
        {
            return mainRayShouldContinue;
        }

        if (!currentRayNativeLineOfSightOverride)
        {
            return GetEffectiveAttackHitThroughWallsEnabled(attackInstance, category, role);
        }

        return GetEffectiveAttackHitThroughTargetsEnabled(attackInstance, category, role);
    }

    /// <summary>
    /// Returns true only for player-rule melee attacks whose category has the HitRay feature, with
    /// the config switch on and the patch ready. The attack type must also be Horizontal or
    /// Vertical; it is read through GetPreGcoAttackField, so a stored earlier value wins over the
    /// live one.
    /// </summary>
    private static bool ShouldUseAlternateEnvironmentHitRay(Attack attackInstance)
    {
        if (!WeaponModifiersActive ||
            !AlternateEnvironmentHitRayPatchReady ||
            attackInstance == null ||
            AlternateEnvironmentHitRay == null ||
            !AlternateEnvironmentHitRay.Value)
        {
            return false;
        }

        Character character;
        ItemDrop.ItemData weapon;
        if (!TryGetAttackContext(attackInstance, out character, out weapon) || !UsesPlayerCombatRules(character) || weapon?.m_shared == null)
        {
            return false;
        }

        WeaponCategory category = ClassifyWeaponForAttackContext(character, weapon, attackInstance);
        if (!IsMeleeWeaponCategory(category) || !IsFeatureApplied(category, ModFeature.HitRay)) { return false; }
        Attack.AttackType attackType = GetPreGcoAttackField<Attack.AttackType>(attackInstance, "m_attackType", attackInstance.m_attackType);
        return attackType == Attack.AttackType.Horizontal || attackType == Attack.AttackType.Vertical;
    }

    /// <summary>
    /// Reads a field's earlier value in priority order: the TryGetSdwPrimaryRayField value, then
    /// the weapon profile's vanilla ray value, then the newest matching suppressed entry in
    /// AttackRangedFieldContexts, then the live field via reflection, and finally the fallback. A
    /// source counts only if its value is of type T, so a type mismatch falls through to the next
    /// source. Reflection errors also end at the fallback.
    /// </summary>
    private static T GetPreGcoAttackField<T>(object target, string fieldName, T fallback)
    {
        if (target == null || string.IsNullOrEmpty(fieldName)) { return fallback; }
        object primaryValue;
        if (TryGetSdwPrimaryRayField(target, fieldName, out primaryValue) && primaryValue is T)
        {
            return (T)primaryValue;
        }

        object profileValue;
        if (TryGetWeaponProfileVanillaRayField(target, fieldName, out profileValue) && profileValue is T)
        {
            return (T)profileValue;
        }

        List<SuppressedFieldValue> suppressedValues;
        if (AttackRangedFieldContexts.TryGetValue(target, out suppressedValues))
        {
            // Scanning backward picks the most recently recorded suppression for this field name.
            for (int i = suppressedValues.Count - 1; i >= 0; i--)
            {
                SuppressedFieldValue suppressed = suppressedValues[i];
                if (suppressed.Target != target || !string.Equals(suppressed.Field.Name, fieldName, StringComparison.Ordinal)) { continue; }
                object value = suppressed.OriginalValue;
                if (value is T) { return (T)value; }
            }
        }

        try
        {
            FieldInfo field = GetCachedField(target.GetType(), fieldName);
            if (field != null)
            {
                object value = field.GetValue(target);
                if (value is T) { return (T)value; }
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Sets a field to its earlier value for the environment pass and records the current value in
    /// restoreValues for RestoreTemporaryFieldValues. Sources are tried in the same priority as
    /// GetPreGcoAttackField, but suppressed entries are matched by FieldInfo rather than by name.
    /// Missing, read-only and constant fields return false without recording anything. When no
    /// override is found, the current value is still recorded, so the later restore just writes
    /// back the same value.
    /// </summary>
    private static bool TryTemporarilyRestorePreGcoField(object target, string fieldName, List<SuppressedFieldValue> restoreValues)
    {
        if (target == null || string.IsNullOrEmpty(fieldName) || restoreValues == null) { return false; }
        FieldInfo field = GetCachedField(target.GetType(), fieldName);
        if (field == null || field.IsInitOnly || field.IsLiteral) { return false; }
        try
        {
            object currentValue = field.GetValue(target);
            object overrideValue = currentValue;
            bool hasOverrideValue = false;
            object primaryValue;
            if (TryGetSdwPrimaryRayField(target, fieldName, out primaryValue))
            {
                overrideValue = primaryValue;
                hasOverrideValue = true;
            }
            else
            {
                object profileValue;
                if (TryGetWeaponProfileVanillaRayField(target, fieldName, out profileValue))
                {
                    overrideValue = profileValue;
                    hasOverrideValue = true;
                }
                else
                {
                    List<SuppressedFieldValue> suppressedValues;
                    if (AttackRangedFieldContexts.TryGetValue(target, out suppressedValues))
                    {
                        for (int i = suppressedValues.Count - 1; i >= 0; i--)
                        {
                            SuppressedFieldValue suppressed = suppressedValues[i];
                            if (suppressed.Target != target || suppressed.Field != field) { continue; }
                            overrideValue = suppressed.OriginalValue;
                            hasOverrideValue = true;
                            break;
                        }
                    }
                }
            }

            Attack attackTarget = target as Attack;
            if (attackTarget != null)
            {
                // The angle is negated only when a stored source supplied it and
                // IsSdwOffhandAttack is true; for example, 30 becomes -30.
                if (hasOverrideValue && fieldName == "m_attackAngle" && overrideValue is float)
                {
                    float currentAngle = (float)overrideValue;
                    if (IsSdwOffhandAttack(attackTarget))
                    {
                        overrideValue = -currentAngle;
                    }
                }
                else if (fieldName == "m_hitPointtype")
                {
                    SdwPair pair;
                    if (TryGetSdwPair(attackTarget, out pair))
                    {
                        overrideValue = currentValue;
                    }
                }
            }

            // The original is recorded before the write. If SetValue throws, the catch returns
            // false but this entry stays, so the restore still writes the original back.
            restoreValues.Add(new SuppressedFieldValue(target, field, currentValue));
            if (!object.Equals(currentValue, overrideValue))
            {
                field.SetValue(target, overrideValue);
            }

            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Undoes entries newest-first, so when one field was recorded twice, the oldest recorded value
    /// is written last and wins. Each write is isolated, so one failure does not stop the rest.
    /// </summary>
    private static void RestoreTemporaryFieldValues(List<SuppressedFieldValue> restoreValues)
    {
        if (restoreValues == null) { return; }
        for (int i = restoreValues.Count - 1; i >= 0; i--)
        {
            SuppressedFieldValue restored = restoreValues[i];
            try { restored.Field.SetValue(restored.Target, restored.OriginalValue); }
            catch { }
        }
    }

    /// <summary>
    /// Replays the melee attack as an environment-only pass for player attacks. It saves every
    /// value it will change, restores the listed ray fields, and blanks the trigger effects,
    /// trigger spawn, harvest, snow shovel and miss adrenaline. It then raises
    /// AlternateEnvironmentHitRayPassDepth, so AddCurrentMeleeRayHitPoint discards character hits
    /// and ShouldContinueMeleeRay reads earlier values. The finally block puts back every saved
    /// value, including the depth and the main-hit flag.
    /// </summary>
    private static void RunAlternateEnvironmentHitRayIfEnabled(Attack attack, bool mainRayHadCharacterHit)
    {
        if (!ShouldUseAlternateEnvironmentHitRay(attack)) { return; }
        Character character;
        ItemDrop.ItemData weapon;
        Character player;
        if (!TryGetAttackContext(attack, out character, out weapon) || !TryGetPlayerCombatant(character, out player) || weapon?.m_shared == null)
        {
            return;
        }

        // A field that fails to restore is simply skipped; only recorded fields are written back
        // later.
        List<SuppressedFieldValue> restoredFields = new List<SuppressedFieldValue>(AlternateEnvironmentVanillaRayFieldNames.Length);
        foreach (string fieldName in AlternateEnvironmentVanillaRayFieldNames)
        {
            TryTemporarilyRestorePreGcoField(attack, fieldName, restoredFields);
        }

        ItemDrop.ItemData.SharedData itemData = weapon.m_shared;
        EffectList originalAttackTriggerEffect = attack.m_triggerEffect;
        EffectList originalItemTriggerEffect = itemData.m_triggerEffect;
        GameObject originalTriggerSpawn = attack.m_spawnOnTrigger;
        bool originalHarvest = attack.m_harvest;
        bool originalSnowShovel = attack.m_snowShovel;
        // Miss adrenaline is touched only when the combatant is an actual Player.
        Player player2 = player as Player;
        float originalMissAdrenaline = player2 != null ? player2.m_attackMissAdrenaline : 0f;
        GameObject originalHitSpawn = itemData.m_spawnOnHit;
        float originalWeaponDurability = weapon.m_durability;
        DestructibleType originalSkillHitType = attack.m_skillHitType;
        Skills.SkillType originalSpecialHitSkill = attack.m_specialHitSkill;
        float originalRaiseSkillAmount = attack.m_raiseSkillAmount;
        int previousEnvironmentPassDepth = AlternateEnvironmentHitRayPassDepth;
        bool previousMainRayHadCharacterHit = AlternateEnvironmentRayMainHadCharacterHit;

        try
        {
            attack.m_triggerEffect = EmptyAlternateEnvironmentTriggerEffects;
            itemData.m_triggerEffect = EmptyAlternateEnvironmentTriggerEffects;
            attack.m_spawnOnTrigger = null;
            attack.m_harvest = false;
            attack.m_snowShovel = false;
            if (player2 != null) { player2.m_attackMissAdrenaline = 0f; }
            // When the main ray already hit a character, the replay spawns nothing on hit and uses
            // no skill hit type. It also clears a special-hit skill that equals the weapon's own
            // skill and scales the skill raise amount by GcoEnabledParryBaseBonus. Weapon
            // durability is restored afterwards only in this case.
            if (mainRayHadCharacterHit)
            {
                itemData.m_spawnOnHit = null;
                attack.m_skillHitType = DestructibleType.None;
                if (attack.m_specialHitSkill == itemData.m_skillType)
                {
                    attack.m_specialHitSkill = Skills.SkillType.None;
                }
                attack.m_raiseSkillAmount = originalRaiseSkillAmount * GcoEnabledParryBaseBonus;
            }
            AlternateEnvironmentRayMainHadCharacterHit = mainRayHadCharacterHit;
            // Depth is set relative to the saved value rather than to 1, so a nested replay still
            // counts up and unwinds back to the previous depth.
            AlternateEnvironmentHitRayPassDepth = previousEnvironmentPassDepth + 1;
            // If the invocation fails, the main ray's results stand and only a debug warning is
            // logged.
            bool invoked = TryInvokeAttackDoMeleeAttack(attack);
            if (!invoked && Debug(DebugAttackLifecycle))
            {
                Log.LogWarning("Alternate environment hit ray could not invoke Valheim Attack.DoMeleeAttack; the main target ray completed normally and the environment pass was skipped.");
            }
            else if (invoked && Debug(DebugAttackLifecycle) && TryBeginDebugLog("alternate-environment-ray:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attack), 0.1f))
            {
                Log.LogInfo("Alternate environment hit ray replayed native DoMeleeAttack with original ray fields; mainCharacterHit=" + mainRayHadCharacterHit + ".");
            }
        }
        finally
        {
            AlternateEnvironmentHitRayPassDepth = previousEnvironmentPassDepth;
            AlternateEnvironmentRayMainHadCharacterHit = previousMainRayHadCharacterHit;
            attack.m_triggerEffect = originalAttackTriggerEffect;
            itemData.m_triggerEffect = originalItemTriggerEffect;
            attack.m_spawnOnTrigger = originalTriggerSpawn;
            attack.m_harvest = originalHarvest;
            attack.m_snowShovel = originalSnowShovel;
            if (player2 != null) { player2.m_attackMissAdrenaline = originalMissAdrenaline; }
            itemData.m_spawnOnHit = originalHitSpawn;
            attack.m_skillHitType = originalSkillHitType;
            attack.m_specialHitSkill = originalSpecialHitSkill;
            attack.m_raiseSkillAmount = originalRaiseSkillAmount;
            if (mainRayHadCharacterHit)
            {
                weapon.m_durability = originalWeaponDurability;
            }
            RestoreTemporaryFieldValues(restoredFields);
        }
    }

    /// <summary>
    /// For a player's Secondary attack with an eligible spear, turns m_consumeItem off and
    /// remembers the original in SpearLoyaltyConsumeItemOriginals, keyed by the attack instance.
    /// Nothing is stored when the field is not a bool or is already false, so the later restore
    /// finds no entry and leaves the field alone.
    /// </summary>
    private static void ApplySpearLoyaltyConsumeSuppressionIfNeeded(object attackInstance, Character character, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role)
    {
        if (attackInstance == null ||
            !UsesPlayerCombatRules(character) ||
            role != AttackRole.Secondary ||
            category != WeaponCategory.Spear ||
            !IsSpearLoyaltyEligible(weapon))
        {
            return;
        }

        object consumeObject = GetFieldValueRaw(attackInstance, "m_consumeItem");
        if (!(consumeObject is bool) || !(bool)consumeObject) { return; }
        bool original = (bool)consumeObject;
        SpearLoyaltyConsumeItemOriginals[attackInstance] = original;
        SetFieldValueRaw(attackInstance, "m_consumeItem", false);
    }

    /// <summary>
    /// Removes the entry before writing the value back. Both the trigger postfix and the finalizer
    /// call this, so the second call finds no entry and does nothing.
    /// </summary>
    private static void RestoreSpearLoyaltyConsumeSuppression(object attackInstance)
    {
        bool original;
        if (attackInstance == null || !SpearLoyaltyConsumeItemOriginals.TryGetValue(attackInstance, out original)) { return; }
        SpearLoyaltyConsumeItemOriginals.Remove(attackInstance);
        SetFieldValueRaw(attackInstance, "m_consumeItem", original);
    }

    /// <summary>
    /// Stops an eligible player spear projectile from respawning or spawning an item on hit.
    /// Instances that are not a Projectile are left unchanged.
    /// </summary>
    private static void ApplySpearLoyaltyProjectileDropSuppression(object projectileInstance, Character owner, ItemDrop.ItemData item)
    {
        if (projectileInstance == null || !UsesPlayerCombatRules(owner) || !IsSpearLoyaltyEligible(item))
        {
            return;
        }

        Projectile projectile = projectileInstance as Projectile;
        if (projectile != null)
        {
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem = null;
        }
    }

    /// <summary>
    /// Requires SpearLoyaltyMode to be on, shared data present, the item not to be the abyssal
    /// harpoon, and a Spear classification.
    /// </summary>
    private static bool IsSpearLoyaltyEligible(ItemDrop.ItemData item)
    {
        return SpearLoyaltyMode != null &&
               SpearLoyaltyMode.Value &&
               item?.m_shared != null &&
               !IsAbyssalHarpoon(item) &&
               ClassifyWeapon(item) == WeaponCategory.Spear;
    }

    /// <summary>
    /// Ordered before the named Harmony ID. Returning false skips the native trigger, which happens
    /// when an alternate-sledge Secondary fails validation or when
    /// ShouldSuppressHitboxForBlockCancel is true. __state becomes true only on the normal path,
    /// after recovery events are prepared; that value tells the postfix to complete them.
    /// </summary>
    [HarmonyBefore("org.bepinex.plugins.dualwield")]
    public static bool AttackHitboxEventPrefix(Attack __instance, out bool __state)
    {
        __state = false;
        // The stamina event begins before any early return. The finalizer ends it on every path.
        BeginSwingStaminaEvent(__instance);

        if (!WeaponModifiersActive || __instance == null || IsSharedAttackTemplate(__instance))
        {
            return true;
        }

        // The in-progress flag is cleared by both the postfix and the finalizer. While it is set,
        // the DoMeleeAttack postfix skips hit recovery and leaves it to the trigger postfix.
        AddAttackFlag(__instance, AttackRuntimeFlags.HitboxEventInProgress);

        Character character;
        ItemDrop.ItemData weapon;
        if (!TryGetAttackContext(__instance, out character, out weapon))
        {
            return true;
        }

        if (!UsesPlayerCombatRules(character) || weapon == null)
        {
            return true;
        }

        WeaponCategory category = ClassifyWeaponForAttackContext(character, weapon, __instance);
        AttackRole role = DetermineAttackRole(character, __instance, weapon);
        WeaponCategory settingsCategory = ResolveAttackSettingsCategory(__instance, category, role);
        ApplySpearLoyaltyConsumeSuppressionIfNeeded(__instance, character, weapon, category, role);

        AttackRole storedRole;
        // Accepts either the role determined now or a stored Secondary role. On success it pins
        // the role to Secondary and switches the settings category to SledgeAlt.
        if (category == WeaponCategory.Sledge &&
            IsSledgeAlternateMovesetActiveForWeapon(weapon) &&
            HasAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate) &&
            (role == AttackRole.Secondary || (TryGetAttackRole(__instance, out storedRole) && storedRole == AttackRole.Secondary)))
        {
            string invalidReason;
            if (!TryValidateAlternateSledgeSecondaryAttack(__instance, out invalidReason))
            {
                if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + "secondary-hitbox-blocked:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(__instance), CloseRangeMinimumRadius))
                {
                    Log.LogInfo("[GCO SledgeAlt] Blocked alternate-sledge Secondary at OnAttackTrigger because it was no longer the native two-handed-axe melee-ray attack. reason=" + invalidReason + "; attack=" + DescribeAttackForSledgeDebug(__instance) + ". No Area fallback was allowed.");
                }
                return false;
            }

            role = AttackRole.Secondary;
            settingsCategory = WeaponCategory.SledgeAlt;
            SetAttackRole(__instance, AttackRole.Secondary);
            if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + "secondary-hitbox-validated:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(__instance), CloseRangeMinimumRadius))
            {
                Log.LogInfo("[GCO SledgeAlt] Validated alternate-sledge Secondary immediately before native OnAttackTrigger dispatch: native two-handed-axe melee-ray payload preserved; attack=" + DescribeAttackForSledgeDebug(__instance) + ".");
            }
        }

        if (category == WeaponCategory.Sledge && IsSledgeAlternateMovesetActiveForWeapon(weapon) && DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + "hitbox-dispatch-before:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(__instance), 0.02f))
        {
            Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                CultureInfo.InvariantCulture,
                "OnAttackTrigger before route selection: role={0}, settingsCategory={1}, alternateMarked={2}, running={3}, requestMarker={4}, pendingSecondary={5}, attack={6}.",
                role,
                settingsCategory,
                HasAttackFlag(__instance, AttackRuntimeFlags.SledgeAlternate),
                HasAttackFlag(__instance, AttackRuntimeFlags.Running),
                AlternateSledgeSecondaryRequests.Contains(character),
                IsPendingSecondaryAttack(character),
                DescribeAttackForSledgeDebug(__instance)));
        }

        ApplyAlternateSledgeTriggerShapeIfNeeded(__instance, character, weapon, category, role);

        if (category == WeaponCategory.Sledge && IsSledgeAlternateMovesetActiveForWeapon(weapon))
        {
            float directHeight;
            float directRange;
            float directAngle;
            float directThickness;
            bool directRoute = TryGetAlternateSledgeDirectHitRaySettings(__instance, character, weapon, category, role, out directHeight, out directRange, out directAngle, out directThickness);
            if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + "hitbox-dispatch-after:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(__instance), 0.02f))
            {
                Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                    CultureInfo.InvariantCulture,
                    "OnAttackTrigger route resolved: role={0}, directRoute={1}, directShape=(height={2}, range={3}, angle={4}, thickness={5}), attack={6}.",
                    role,
                    directRoute,
                    directHeight.ToString(CultureInfo.InvariantCulture),
                    directRange.ToString(CultureInfo.InvariantCulture),
                    directAngle.ToString(CultureInfo.InvariantCulture),
                    directThickness.ToString(CultureInfo.InvariantCulture),
                    DescribeAttackForSledgeDebug(__instance)));
            }
        }

        // Even when the hitbox is suppressed, the lunge trigger mark and the rotation lock still
        // apply. Recovery events are not prepared, so __state stays false.
        if (ShouldSuppressHitboxForBlockCancel(__instance))
        {
            MarkLungeHitboxTriggered(__instance);
            ApplyAttackRotationLockAfterTriggerIfConfigured(__instance, weapon, settingsCategory, role);
            return false;
        }

        MarkLungeHitboxTriggered(__instance);
        ApplyAttackRotationLockAfterTriggerIfConfigured(__instance, weapon, settingsCategory, role);
        PrepareAttackRecoveryEvents(__instance, character);
        BeginAttackHitboxMovementWindow(__instance);
        __state = true;
        return true;
    }

    /// <summary>
    /// Ordered after the named Harmony ID. The rotation lock, spear restore, flag removal and
    /// hyper-armor end run whatever __state is. Hit recovery completes only when the prefix took
    /// the normal path and CompleteAttackRecoveryEvent returns true.
    /// </summary>
    [HarmonyAfter("org.bepinex.plugins.dualwield")]
    public static void AttackHitboxEventPostfix(Attack __instance, bool __state)
    {
        Character postfixCharacter;
        ItemDrop.ItemData postfixWeapon;
        if (TryGetAttackContext(__instance, out postfixCharacter, out postfixWeapon))
        {
            LockEnemyRotationAfterHitRayIfConfigured(__instance, postfixCharacter, "OnAttackTrigger");
        }
        RestoreSpearLoyaltyConsumeSuppression(__instance);
        RemoveAttackFlag(__instance, AttackRuntimeFlags.HitboxEventInProgress);
        EndHyperArmorAtHitRayEnd(__instance, "OnAttackTrigger");
        if (!__state) { return; }
        if (!CompleteAttackRecoveryEvent(__instance)) { return; }
        ApplyCompletedHitRecovery(__instance);
    }

    /// <summary>
    /// Returns the exception unchanged, so a thrown error still propagates after cleanup. Hyper
    /// armor is ended here only on an exception, because the postfix handles the normal case.
    /// </summary>
    public static Exception AttackHitboxEventFinalizer(Attack __instance, Exception __exception)
    {
        EndSwingStaminaEvent(__instance);
        RestoreSpearLoyaltyConsumeSuppression(__instance);
        RemoveAttackFlag(__instance, AttackRuntimeFlags.HitboxEventInProgress);
        if (__exception != null)
        {
            EndHyperArmorAtHitRayEnd(__instance, "OnAttackTriggerException");
        }
        return __exception;
    }

    /// <summary>
    /// Replaces the attached update for harpoon attacks when the rope-strength multiplier is not 1.
    /// A dead target stops the attack. The detach timer accumulates dt, and each time it passes 0.3
    /// it resets and stops the attack if the target is dodge-invincible. Returning false skips the
    /// original update.
    /// </summary>
    public static bool AttackUpdateAttachPrefix(Attack __instance, float dt)
    {
        if (!WeaponModifiersActive || __instance == null || HarpoonRopeStrengthMultiplier == null || Mathf.Approximately(HarpoonRopeStrengthMultiplier.Value, 1f))
        {
            return true;
        }

        if (!IsHarpoonAttackInstance(__instance))
        {
            return true;
        }

        Transform attachTarget = AttackAttachTargetRef(__instance);
        Humanoid sourceCharacter = AttackCharacterRef(__instance);
        if (attachTarget == null || sourceCharacter == null)
        {
            return true;
        }

        Character targetCharacter = attachTarget.GetComponent<Character>();
        if (targetCharacter != null)
        {
            if (targetCharacter.IsDead())
            {
                __instance.Stop();
                return false;
            }

            float detachTimer = AttackDetachTimerRef(__instance) + dt;
            if (detachTimer > 0.3f)
            {
                detachTimer = 0f;
                if (targetCharacter.IsDodgeInvincible())
                {
                    AttackDetachTimerRef(__instance) = detachTimer;
                    __instance.Stop();
                    return false;
                }
            }

            AttackDetachTimerRef(__instance) = detachTimer;
        }

        Vector3 localOffset = AttackAttachOffsetRef(__instance);
        Vector3 localHitPoint = AttackAttachHitPointRef(__instance);
        Vector3 worldPoint = attachTarget.TransformPoint(localOffset);
        Vector3 worldHitPoint = attachTarget.TransformPoint(localHitPoint);

        // The setting is clamped to the range 0 to 20, scaled by 0.1, then clamped to 0 to 1. For
        // example, 5 gives 0.5, and any value from 10 up gives 1. The result only shifts
        // desiredPosition, which sets the look direction.
        float multiplier = Mathf.Clamp01(0.1f * Mathf.Clamp(HarpoonRopeStrengthMultiplier.Value, 0f, 20f));
        Vector3 desiredPosition = Vector3.Lerp(sourceCharacter.transform.position, worldPoint, multiplier);

        Vector3 lookToTarget = worldHitPoint - desiredPosition;
        // For a near-zero vector the rotation is left unchanged. The position line then uses the
        // zero direction, which places the character exactly on the hit point.
        lookToTarget.Normalize();
        if (lookToTarget.sqrMagnitude > 0.0001f)
        {
            sourceCharacter.transform.rotation = Quaternion.LookRotation(lookToTarget);
        }

        // The character is set back from the hit point by its radius along the look direction, and
        // body velocity is zeroed so physics does not pull it away.
        sourceCharacter.transform.position = worldHitPoint - lookToTarget * sourceCharacter.GetRadius();
        Rigidbody sourceBody = CharacterBodyRef(sourceCharacter);
        if (sourceBody != null)
        {
            sourceBody.linearVelocity = Vector3.zero;
        }
        return false;
    }

    /// <summary>
    /// Checks the weapon recorded for the attack first, then the attack's own GetWeapon.
    /// </summary>
    private static bool IsHarpoonAttackInstance(Attack attackInstance)
    {
        if (attackInstance == null)
        {
            return false;
        }

        ItemDrop.ItemData weapon;
        if (TryGetAttackWeapon(attackInstance, out weapon) && IsAbyssalHarpoon(weapon))
        {
            return true;
        }

        return IsAbyssalHarpoon(attackInstance.GetWeapon());
    }

    /// <summary>
    /// Runs at most once per state because of Cleaned, since both the postfix and the finalizer
    /// call it. The rotation lock applies only on normal completion. The melee-ray context is
    /// restored only if this scope owned it and it still points at this attack. The hit-context
    /// pop, hyper-armor end and hit-stop end are each isolated from errors.
    /// </summary>
    private static void CleanupAttackDoMeleeScope(Attack __instance, AttackEventPatchState state, bool completedNormally)
    {
        if (state == null || state.Cleaned) { return; }

        try
        {
            Character meleeCharacter;
            ItemDrop.ItemData meleeWeapon;
            if (completedNormally &&
                TryGetAttackContext(__instance, out meleeCharacter, out meleeWeapon))
            {
                LockEnemyRotationAfterHitRayIfConfigured(__instance, meleeCharacter, "DoMeleeAttack");
            }
        }
        catch { }
        finally
        {
            if (state.MeleeRayContextOwned && CurrentMeleeRayAttackInstance == __instance)
            {
                CurrentMeleeRayAttackInstance = state.PreviousMeleeRayAttackInstance;
                CurrentMeleeRayHitObject = state.PreviousMeleeRayHitObject;
                CurrentMeleeRayAddedCharacterHit = state.PreviousMeleeRayAddedCharacterHit;
            }

            if (state.AttackHitContextPushed)
            {
                try { PopAttackHitContext(); }
                catch { }
            }

            try { EndHyperArmorAtHitRayEnd(__instance, "DoMeleeAttack"); }
            catch { }

            try { EndMeleeHitStopContext(__instance, null); }
            catch { }

            state.Cleaned = true;
        }
    }

    /// <summary>
    /// The environment replay runs before cleanup, so it still sees the owned context and
    /// CurrentMeleeRayAddedCharacterHit. Its errors are logged in debug and swallowed. Hit recovery
    /// here applies only when no trigger event is in progress.
    /// </summary>
    private static void AttackDoMeleeAttackPostfix(Attack __instance, AttackEventPatchState __state)
    {
        if (__state != null && __state.MeleeRayContextOwned)
        {
            try { RunAlternateEnvironmentHitRayIfEnabled(__instance, CurrentMeleeRayAddedCharacterHit); }
            catch (Exception exception)
            {
                if (Debug(DebugAttackLifecycle))
                {
                    Log.LogWarning("Alternate environment hit ray failed safely: " + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        CleanupAttackDoMeleeScope(__instance, __state, true);

        if (__state != null && !HasAttackFlag(__instance, AttackRuntimeFlags.HitboxEventInProgress))
        {
            ApplyCompletedHitRecovery(__instance);
        }
    }

    /// <summary>
    /// Cleans up with completedNormally set to false. If the postfix already ran, Cleaned makes
    /// this a no-op. The exception is returned unchanged.
    /// </summary>
    private static Exception AttackDoMeleeAttackFinalizer(Attack __instance, Exception __exception, AttackEventPatchState __state)
    {
        CleanupAttackDoMeleeScope(__instance, __state, false);
        return __exception;
    }
}
}
