/*
 * Scales a player's ranged-attack object in place through reflection: projectile speed, spread,
 * projectile count and recoil. Every changed field's first-seen value is recorded so all changes
 * can be written back later. The file also times a "balanced" hyper armor window. It reads the
 * base animator layer and takes hit and speed events from the heaviest hit clip. From these it
 * computes the clip time at which a configured share of the wind-up to the first hit has played.
 * Per-attack runtime data moves from None through Pending and Bound to Armed, or to HitRayOnly or
 * Done, and cases that can't be timed fall back to arming at once. CaptureAttackStartAnimatorState
 * must run at attack start, before UpdateBalancedHyperArmorWindow is called repeatedly with the
 * frame delta.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Acts only when the wielder resolves to a player combatant. Every change goes through the
        /// Try* helpers, which record the field's first-seen value for
        /// RestoreAttackRangedFieldTweaks. Grappling hooks stop after their speed change, but
        /// throwables continue into the staff and category branches, so several multipliers can
        /// stack on the same velocity fields. Multipliers within Mathf.Approximately of 1 are
        /// skipped, so those fields get no restore record.
        /// </summary>
        private static void ApplyRangedAttackTweaksIfConfigured(object attackInstance, Character character, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role)
        {
            if (attackInstance == null || weapon == null || !TryGetPlayerCombatant(character, out Character player))
            {
                return;
            }
            // These run before the weapon-type branches, so the grappling hook's early return does
            // not skip them.
            RecordRangedSpreadPenalty(attackInstance, player, weapon);
            ApplyRangedStealthIfConfigured(attackInstance, character, weapon, category, role);
            if (IsGrapplingHook(weapon))
            {
                // A missing config entry counts as 1, which the check below treats as no change.
                // The 0 to 20 range lets speed be zeroed but never reversed.
                float speedMultiplier = Mathf.Clamp(GrapplingHookProjectileSpeedMultiplier != null ? GrapplingHookProjectileSpeedMultiplier.Value : 1f, 0f, 20f);
                if (!Mathf.Approximately(speedMultiplier, 1f))
                {
                    // The base and minimum velocity fields are scaled together, so the pair keeps
                    // its ratio.
                    TryMultiplyFloatField(attackInstance, "m_projectileVel", speedMultiplier);
                    TryMultiplyFloatField(attackInstance, "m_projectileVelMin", speedMultiplier);
                }
                return;
            }

            if (IsThrowableAttack(attackInstance, weapon))
            {
                float throwableSpeedMultiplier = ThrowableProjectileSpeedMultiplier != null
                    ? Mathf.Clamp(ThrowableProjectileSpeedMultiplier.Value, 0f, 20f)
                    : 1f;
                // Set when either velocity field existed and was written; it is only used for the
                // debug line.
                bool throwableVelocityChanged = false;
                if (!Mathf.Approximately(throwableSpeedMultiplier, 1f))
                {
                    throwableVelocityChanged |= TryMultiplyFloatField(attackInstance, "m_projectileVel", throwableSpeedMultiplier);
                    throwableVelocityChanged |= TryMultiplyFloatField(attackInstance, "m_projectileVelMin", throwableSpeedMultiplier);
                }

                // Logging is keyed per character and per attack object, and 0.25 is the interval
                // passed to the limiter.
                if (Debug(DebugRanged) && TryBeginDebugLog("throwable-ranged:" + character.GetInstanceID() + ":" + RuntimeHelpers.GetHashCode(attackInstance), 0.25f))
                {
                    Log.LogInfo(
                        "Throwable launch tuning resolved for " + SafeName(character) +
                        ": projectileSpeed=" + throwableSpeedMultiplier.ToString(CultureInfo.InvariantCulture) +
                        ", changed=" + throwableVelocityChanged +
                        ", attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) +
                        ". Damage is applied once at the propagated projectile/AOE HitData stage.");
                }
            }

            // Staff tweaks depend on a per-prefab StaffConfig, and each of its optional
            // multipliers is skipped when null.
            if (TryGetStaffConfig(weapon, out StaffConfig staff))
            {
                if (staff.SpreadMultiplier != null)
                {
                    float spreadMultiplier = Mathf.Clamp(staff.SpreadMultiplier.Value, 0f, 10f);
                    if (!Mathf.Approximately(spreadMultiplier, 1f))
                    {
                        bool spreadFieldChanged = false;
                        spreadFieldChanged |= TryMultiplyFloatField(attackInstance, "m_projectileAccuracy", spreadMultiplier);
                        spreadFieldChanged |= TryMultiplyFloatField(attackInstance, "m_projectileAccuracyMin", spreadMultiplier);
                        if (spreadFieldChanged && Debug(DebugRanged) && TryBeginDebugLog("staff-spread:" + character.GetInstanceID(), 1f))
                        {
                            Log.LogInfo("Staff spread fields multiplied by " + spreadMultiplier.ToString(CultureInfo.InvariantCulture) + " for " + staff.PrefabName + ".");
                        }
                    }
                }

                // Staff speed scaling only reaches attacks that IsMagicProjectileAttack accepts.
                if (staff.ProjectileSpeedMultiplier != null && IsMagicProjectileAttack(attackInstance))
                {
                    float projectileSpeedMultiplier = Mathf.Clamp(staff.ProjectileSpeedMultiplier.Value, 0f, 20f);
                    if (!Mathf.Approximately(projectileSpeedMultiplier, 1f))
                    {
                        bool speedFieldChanged = TryMultiplyFloatField(attackInstance, "m_projectileVel", projectileSpeedMultiplier);
                        speedFieldChanged |= TryMultiplyFloatField(attackInstance, "m_projectileVelMin", projectileSpeedMultiplier);
                        if (speedFieldChanged && Debug(DebugRanged) && TryBeginDebugLog("staff-projectile-speed:" + staff.PrefabName + ":" + character.GetInstanceID(), 0.5f))
                        {
                            Log.LogInfo("Magic projectile-speed fields multiplied by " + projectileSpeedMultiplier.ToString(CultureInfo.InvariantCulture) + " for " + staff.PrefabName + "; attackHash=" + RuntimeHelpers.GetHashCode(attackInstance) + ".");
                        }
                    }
                }

                if (IsStaffLightning(staff))
                {
                    // The lower clamp of 0.01 plus TryMultiplyIntField's floor of 1 mean no
                    // setting removes every projectile. For example, 4 projectiles × 0.1 = 0.4
                    // rounds to 0 and is raised to 1.
                    float lightningProjectileCountMultiplier = Mathf.Clamp(StaffLightningProjectileCountMultiplier.Value, 0.01f, 10f);
                    if (!Mathf.Approximately(lightningProjectileCountMultiplier, 1f))
                    {
                        TryMultiplyIntField(attackInstance, "m_projectiles", lightningProjectileCountMultiplier);
                    }
                    float recoilMultiplier = Mathf.Clamp(StaffLightningRecoilStrengthMultiplier.Value, 0f, 10f);
                    if (!Mathf.Approximately(recoilMultiplier, 1f))
                    {
                        TryMultiplyFloatField(attackInstance, "m_recoilPushback", recoilMultiplier);
                    }
                }
            }

            if (category == WeaponCategory.Bow)
            {
                // Bow spread is the product of two settings, clamped to 0..10; for example 0.5 ×
                // 0.8 = 0.4. With the Spread feature off it is 1 and the accuracy fields are left
                // alone.
                float spread = IsWeaponFeatureEnabled(category, ModFeature.Spread)
                    ? Mathf.Clamp(BowSpreadMultiplier.Value * BowBaseSpreadMultiplier.Value, 0f, 10f)
                    : 1f;
                if (!Mathf.Approximately(spread, 1f))
                {
                    bool anyChanged = false;

                    anyChanged |= TryMultiplyFloatField(attackInstance, "m_projectileAccuracy", spread);
                    anyChanged |= TryMultiplyFloatField(attackInstance, "m_projectileAccuracyMin", spread);

                    if (anyChanged && Debug(DebugRanged) && TryBeginDebugLog("bow-spread:" + character.GetInstanceID(), 1f))
                    {
                        Log.LogInfo("Bow accuracy/spread fields multiplied by " + spread.ToString(CultureInfo.InvariantCulture) + " on cloned Attack for " + SafeName(character) + ".");
                    }
                }

                // Bow projectile speed is applied whether or not the Spread feature is enabled.
                float speed = Mathf.Clamp(BowProjectileSpeedMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(speed, 1f))
                {
                    TryMultiplyFloatField(attackInstance, "m_projectileVel", speed);
                    TryMultiplyFloatField(attackInstance, "m_projectileVelMin", speed);
                }
            }
            else if (category == WeaponCategory.Crossbow)
            {
                // Crossbow spread uses only the base spread setting.
                float crossbowSpread = IsWeaponFeatureEnabled(category, ModFeature.Spread)
                    ? Mathf.Clamp(CrossbowBaseSpreadMultiplier.Value, 0f, 10f)
                    : 1f;
                if (!Mathf.Approximately(crossbowSpread, 1f))
                {
                    TryMultiplyFloatField(attackInstance, "m_projectileAccuracy", crossbowSpread);
                    TryMultiplyFloatField(attackInstance, "m_projectileAccuracyMin", crossbowSpread);
                }

                float speed = Mathf.Clamp(CrossbowProjectileSpeedMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(speed, 1f))
                {
                    TryMultiplyFloatField(attackInstance, "m_projectileVel", speed);
                    TryMultiplyFloatField(attackInstance, "m_projectileVelMin", speed);
                }

                // Recoil scaling for crossbows works independently of the spread and speed
                // settings above.
                float recoilStrength = Mathf.Clamp(CrossbowRecoilStrengthMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(recoilStrength, 1f))
                {
                    TryMultiplyFloatField(attackInstance, "m_recoilPushback", recoilStrength);
                }
            }
            else if (category == WeaponCategory.Spear && role == AttackRole.Secondary)
            {
                // Only the secondary spear attack gets projectile-speed scaling; other spear
                // attacks pass through unchanged.
                float speed = Mathf.Clamp(SpearProjectileSpeedMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(speed, 1f))
                {
                    TryMultiplyFloatField(attackInstance, "m_projectileVel", speed);
                    TryMultiplyFloatField(attackInstance, "m_projectileVelMin", speed);
                }
            }
        }
        /// <summary>
        /// Iterates over a snapshot of the keys because RestoreAttackRangedFieldTweaks removes each
        /// key, and removing entries while enumerating the dictionary directly would throw. The
        /// final Clear drops anything left over.
        /// </summary>
        private static void RestoreAllAttackRangedFieldTweaks()
        {
            foreach (object attackInstance in AttackRangedFieldContexts.Keys.ToList())
            {
                RestoreAttackRangedFieldTweaks(attackInstance);
            }
            AttackRangedFieldContexts.Clear();
        }
        /// <summary>
        /// Writes back every recorded original for one attack and then forgets it. The entry is
        /// removed before the writes, so a second call does nothing. Each write is caught on its
        /// own, so one failing field does not stop the rest.
        /// </summary>
        private static void RestoreAttackRangedFieldTweaks(object attackInstance)
        {
            if (attackInstance == null)
            {
                return;
            }

            if (!AttackRangedFieldContexts.TryGetValue(attackInstance, out List<SuppressedFieldValue> values))
            {
                return;
            }

            AttackRangedFieldContexts.Remove(attackInstance);
            foreach (SuppressedFieldValue value in values)
            {
                try
                {
                    value.Field.SetValue(value.Target, value.OriginalValue);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Keeps only the first value seen per target and field. Later tweaks multiply the
        /// already-changed value, but the record still holds the value from before any tweak. For
        /// example, a velocity of 50 scaled by 2 and then by 1.5 reads 150, and restore writes back
        /// 50.
        /// </summary>
        private static void CaptureRangedFieldOriginal(object target, FieldInfo field)
        {
            if (target == null || field == null)
            {
                return;
            }

            if (!AttackRangedFieldContexts.TryGetValue(target, out List<SuppressedFieldValue> values))
            {
                values = new List<SuppressedFieldValue>();
                AttackRangedFieldContexts[target] = values;
            }

            // A matching field means an original is already held, so it is not replaced by an
            // already-tweaked value.
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i].Target != target)
                {
                    continue;
                }

                if (values[i].Field == field)
                {
                    return;
                }
            }

            values.Add(new SuppressedFieldValue(target, field, field.GetValue(target)));
        }
        /// <summary>
        /// Sets a bool field found by name on the runtime type. Returns false when the field is
        /// absent, of another type, readonly or const, or when the write throws. The original is
        /// captured first, so the ranged restore undoes this change too.
        /// </summary>
        private static bool TrySetBoolField(object target, string fieldName, bool value)
        {
            if (target == null)
            {
                return false;
            }

            FieldInfo field = GetCachedField(target.GetType(), fieldName);
            if (field == null || field.FieldType != typeof(bool) || field.IsInitOnly || field.IsLiteral)
            {
                return false;
            }

            try
            {
                CaptureRangedFieldOriginal(target, field);
                field.SetValue(target, value);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Resolves the enum member by name, so it works with whatever enum type m_attackType
        /// declares. Enum.Parse throws when that name is missing, and because parsing happens
        /// before the capture, a failed lookup leaves no restore record. Every hitbox type other
        /// than Vertical maps to "Horizontal".
        /// </summary>
        private static bool TrySetAttackTypeField(object target, AttackHitboxType hitboxType)
        {
            if (target == null)
            {
                return false;
            }

            FieldInfo field = GetCachedField(target.GetType(), "m_attackType");
            if (field == null || !field.FieldType.IsEnum || field.IsInitOnly || field.IsLiteral)
            {
                return false;
            }

            string name = hitboxType == AttackHitboxType.Vertical ? "Vertical" : "Horizontal";
            try
            {
                object value = Enum.Parse(field.FieldType, name);
                CaptureRangedFieldOriginal(target, field);
                field.SetValue(target, value);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// True only for the DualAxes secondary attack.
        /// </summary>
        private static bool UsesZeroWidthHitRayBase(WeaponCategory category, AttackRole role)
        {
            return role == AttackRole.Secondary && category == WeaponCategory.DualAxes;
        }
        /// <summary>
        /// Like TryMultiplyFloatField, but takes any transform. The transform receives the field's
        /// value at call time, while the restore record keeps the first value ever seen.
        /// </summary>
        private static bool TrySetFloatFieldFromOriginal(object target, string fieldName, Func<float, float> transform)
        {
            if (target == null || transform == null)
            {
                return false;
            }

            FieldInfo field = GetCachedField(target.GetType(), fieldName);
            if (field == null || field.FieldType != typeof(float) || field.IsInitOnly || field.IsLiteral)
            {
                return false;
            }

            try
            {
                CaptureRangedFieldOriginal(target, field);
                float original = (float)field.GetValue(target);
                field.SetValue(target, transform(original));
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true only when the field was written. Callers OR these results together to learn
        /// whether any of the named fields existed on this attack type.
        /// </summary>
        private static bool TryMultiplyFloatField(object target, string fieldName, float multiplier)
        {
            if (target == null)
            {
                return false;
            }

            FieldInfo field = GetCachedField(target.GetType(), fieldName);
            if (field == null || field.FieldType != typeof(float) || field.IsInitOnly || field.IsLiteral)
            {
                return false;
            }

            try
            {
                CaptureRangedFieldOriginal(target, field);
                float original = (float)field.GetValue(target);
                field.SetValue(target, original * multiplier);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Rounds with Mathf.RoundToInt and never stores less than 1. For example, 4 × 1.6 = 6.4
        /// becomes 6, and 4 × 0.1 = 0.4 becomes 1.
        /// </summary>
        private static bool TryMultiplyIntField(object target, string fieldName, float multiplier)
        {
            if (target == null)
            {
                return false;
            }

            FieldInfo field = GetCachedField(target.GetType(), fieldName);
            if (field == null || field.FieldType != typeof(int) || field.IsInitOnly || field.IsLiteral)
            {
                return false;
            }

            try
            {
                CaptureRangedFieldOriginal(target, field);
                int original = (int)field.GetValue(target);
                int value = Mathf.Max(1, Mathf.RoundToInt(original * multiplier));
                field.SetValue(target, value);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// NaN or infinite speeds become 1, and all other values are clamped to 0.05..20. The lower
        /// bound keeps the divisions by speed in BalancedArmorClipTime finite, even for zero or
        /// negative event values.
        /// </summary>
        private static float BalancedNativeSpeed(float speed)
        {
            return !float.IsNaN(speed) && !float.IsInfinity(speed) ? Mathf.Clamp(speed, 0.05f, 20f) : 1f;
        }
        /// <summary>
        /// Turns raw clip events into ascending hit-trigger times and speed changes, and counts how
        /// many speed changes precede the first hit.
        /// </summary>
        private static AttackClipTiming BuildAttackClipTiming(List<ClipEventData> events)
        {
            // Events with non-finite times are dropped. Sorting first leaves both lists in
            // ascending order, and OrderBy is stable, so equal times keep their event order.
            ClipEventData[] ordered = events.Where(e => !float.IsNaN(e.Time) && !float.IsInfinity(e.Time)).OrderBy(e => e.Time).ToArray();
            List<float> hitTimes = new List<float>();
            List<float> speedTimes = new List<float>();
            List<float> speedValues = new List<float>();
            foreach (ClipEventData e in ordered)
            {
                // Both "Hit" and "OnAttackTrigger" count as hit triggers, and negative times are
                // treated as the clip start.
                if (e.Function == "Hit" || e.Function == "OnAttackTrigger")
                {
                    hitTimes.Add(Mathf.Max(0f, e.Time));
                }
                else if (e.Function == "Speed")
                {
                    speedTimes.Add(Mathf.Max(0f, e.Time));
                    speedValues.Add(BalancedNativeSpeed(e.Value));
                }
            }
            // With no hit events the first hit is infinite, so every speed event counts as before
            // it. For example, speed events at 0.2 and 0.6 with a first hit at 0.5 give a count of
            // 1.
            float firstHit = hitTimes.Count == 0 ? float.PositiveInfinity : hitTimes[0];
            int speedCountBeforeFirstHit = 0;
            while (speedCountBeforeFirstHit < speedTimes.Count && speedTimes[speedCountBeforeFirstHit] < firstHit)
            {
                speedCountBeforeFirstHit++;
            }
            return new AttackClipTiming(hitTimes.ToArray(), speedTimes.ToArray(), speedValues.ToArray(), speedCountBeforeFirstHit);
        }
        /// <summary>
        /// Returns the clip time at which the given percent of the wind-up to the first hit has
        /// elapsed in played time, not clip time. The first loop adds up each span between speed
        /// changes divided by the speed in force, starting from entrySpeed. The second loop walks
        /// the same spans until the target share is reached, then turns the leftover back into clip
        /// time by multiplying by speed. For example, hit at 1.0, entry speed 1, speed 2 from 0.5:
        /// total 0.5 + 0.25 = 0.75. At 80% the target is 0.6, which passes the first span, so the
        /// result is 0.5 + 0.1 × 2 = 0.7.
        /// </summary>
        internal static float BalancedArmorClipTime(float firstHit, float[] speedTimes, float[] speedValues, int speedCount, float percent, float entrySpeed)
        {
            // A non-finite percent defaults to 75. 0% returns the clip start and 100% returns the
            // hit itself, without walking speed events.
            float fraction = (float.IsNaN(percent) || float.IsInfinity(percent) ? 75f : Mathf.Clamp(percent, 0f, 100f)) / 100f;
            if (fraction <= 0f)
            {
                return 0f;
            }
            if (fraction >= 1f)
            {
                return firstHit;
            }

            float targetProgress = 0f;
            float time = 0f;
            float speed = BalancedNativeSpeed(entrySpeed);
            // Only speed events before the first hit count, and the loop never reads past either
            // array.
            int regionCount = Math.Min(speedCount, Math.Min(speedTimes.Length, speedValues.Length));
            for (int i = 0; i < regionCount && speedTimes[i] < firstHit; i++)
            {
                // Max keeps each span non-negative if a speed time lies behind the current
                // position.
                float nextTime = Mathf.Max(time, speedTimes[i]);
                targetProgress += (nextTime - time) / speed;
                time = nextTime;
                speed = BalancedNativeSpeed(speedValues[i]);
            }
            targetProgress += (firstHit - time) / speed;
            float target = fraction * targetProgress;

            float progress = 0f;
            time = 0f;
            speed = BalancedNativeSpeed(entrySpeed);
            for (int i = 0; i < regionCount && speedTimes[i] < firstHit; i++)
            {
                float nextTime = Mathf.Max(time, speedTimes[i]);
                float duration = (nextTime - time) / speed;
                if (progress + duration >= target)
                {
                    // Leftover played time multiplied by the current speed gives the clip time
                    // inside this span.
                    return time + (target - progress) * speed;
                }
                progress += duration;
                time = nextTime;
                speed = BalancedNativeSpeed(speedValues[i]);
            }
            // The last span runs up to firstHit, and Min keeps float rounding from landing past
            // the hit.
            return Mathf.Min(firstHit, time + (target - progress) * speed);
        }
        /// <summary>
        /// Returns the value of the last speed event at or before clipTime, or NaN if none has
        /// fired yet, which BalancedNativeSpeed maps to 1. Stopping at the first later event relies
        /// on SpeedTimes being ascending.
        /// </summary>
        private static float SpeedAtClipTime(AttackClipTiming timing, float clipTime)
        {
            float speed = float.NaN;
            for (int i = 0; i < timing.SpeedTimes.Length && timing.SpeedTimes[i] <= clipTime; i++)
            {
                speed = timing.SpeedValues[i];
            }
            return speed;
        }
        /// <summary>
        /// Takes the snapshot that UpdateBalancedHyperArmorWindow compares against. The state hash
        /// and normalized time identify whatever is already playing, so a later change or restart
        /// can be recognised as the attack's own state. Any earlier window on this attack is
        /// cleared first.
        /// </summary>
        private static void CaptureAttackStartAnimatorState(Attack attackInstance, Character character)
        {
            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attackInstance);
            ResetBalancedHyperArmorWindow(attackInstance);
            data.StartEntrySpeed = 1f;
            data.StartStateSeen = ReadBaseLayerState(character, out BaseLayerState state);
            if (!data.StartStateSeen)
            {
                return;
            }
            // During a transition the incoming state is recorded, since that is where the animator
            // is heading.
            bool hasNext = state.InTransition;
            data.StartStateHash = hasNext ? state.NextHash : state.CurrentHash;
            data.StartStateTime = hasNext ? state.NextTime : state.CurrentTime;

            int tag = hasNext ? state.NextTag : state.CurrentTag;
            // Entry speed is read only for attack-tagged states with a readable hit clip;
            // otherwise it stays 1. Normalized time is clamped to 0..1 before conversion, so 0.4
            // of a 1.5 s clip looks up the speed at 0.6 s.
            if (tag == AttackTagHash && ReadBaseLayerHeaviestHitClip(character, hasNext, out _, out AttackClipTiming timing, out float length, out _, out _))
            {
                data.StartEntrySpeed = BalancedNativeSpeed(SpeedAtClipTime(timing, Mathf.Clamp01(data.StartStateTime) * length));
            }
        }
        /// <summary>
        /// Returns the window to None so the next update decides again. The start snapshot fields
        /// are left for CaptureAttackStartAnimatorState to overwrite.
        /// </summary>
        private static void ResetBalancedHyperArmorWindow(object attackInstance)
        {
            if (!AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data))
            {
                return;
            }
            data.Balanced = BalancedWindow.None;
            data.BalancedPendingTime = 0f;
            data.BalancedStateHash = 0;
            data.BalancedClipLength = data.BalancedArmorClipTime = 0f;
        }
        /// <summary>
        /// Advances the per-attack window by one step; attacks without runtime data are ignored.
        /// None picks the path from the effective start percent. Pending waits for the attack's own
        /// animator state and binds to it. Bound arms once the clip passes the computed time, and
        /// Armed reapplies the mode on every call.
        /// </summary>
        private static void UpdateBalancedHyperArmorWindow(Character player, Attack attackInstance, WeaponCategory category, AttackRole role, float dt)
        {
            if (!AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data))
            {
                return;
            }
            if (data.Balanced == BalancedWindow.None)
            {
                data.BalancedCategory = category;
                data.BalancedRole = role;
                data.BalancedStartPercent = GetEffectiveBalancedHyperArmorStartPercent(attackInstance, category, role);
                // A start of 0% or less needs no timing, so armor starts right away. A start of
                // 100% or more sets HitRayOnly, which this method never arms.
                if (data.BalancedStartPercent <= 0f)
                {
                    ArmBalancedHyperArmor(player, category, role, attackInstance);
                    return;
                }
                if (data.BalancedStartPercent >= 100f)
                {
                    data.Balanced = BalancedWindow.HitRayOnly;
                    return;
                }
                // Without a start snapshot there is nothing to tell the attack's state apart from
                // the one before it.
                if (!data.StartStateSeen)
                {
                    FallBackBalancedHyperArmor(player, attackInstance, data, BalancedFallback.NoStartSnapshot, null, "an attack without a start snapshot");
                    return;
                }
                data.Balanced = BalancedWindow.Pending;
            }

            if (data.Balanced == BalancedWindow.Pending)
            {
                bool readCurrent = ReadBaseLayerState(player, out BaseLayerState state);
                int hash = state.InTransition ? state.NextHash : state.CurrentHash;
                int tag = state.InTransition ? state.NextTag : state.CurrentTag;
                float time = state.InTransition ? state.NextTime : state.CurrentTime;
                // The attack state counts as entered when it carries the attack tag and is either
                // a different state from the start, or the same state whose normalized time went
                // back by more than 0.02, meaning it restarted. This keeps the window from binding
                // to the previous animation still playing.
                if (readCurrent && tag == AttackTagHash && (hash != data.StartStateHash || time + 0.02f < data.StartStateTime))
                {
                    // Timing needs exactly one hit event. No hit, two or more hits, a non-positive
                    // length, or a clip already past its hit all fall back to immediate arming.
                    if (!ReadBaseLayerHeaviestHitClip(player, state.InTransition, out object clipKey, out AttackClipTiming timing, out float length, out string clipName, out int clipsWithHits)
                        || timing.TriggerTimes.Length == 0)
                    {
                        FallBackBalancedHyperArmor(player, attackInstance, data, BalancedFallback.NoHitEvent, clipKey, clipName);
                        return;
                    }
                    if (timing.TriggerTimes.Length >= 2)
                    {
                        FallBackBalancedHyperArmor(player, attackInstance, data, BalancedFallback.SeveralHitEvents, clipKey, clipName);
                        return;
                    }
                    if (length <= 0f)
                    {
                        FallBackBalancedHyperArmor(player, attackInstance, data, BalancedFallback.ZeroLength, clipKey, clipName);
                        return;
                    }
                    float firstHit = timing.TriggerTimes[0];
                    // Normalized time times length gives the current clip second. If the hit lies
                    // at or before it, the window start has already been missed.
                    if (firstHit <= time * length)
                    {
                        FallBackBalancedHyperArmor(player, attackInstance, data, BalancedFallback.BoundAfterHit, clipKey, clipName);
                        return;
                    }

                    // After binding, execution falls through to the Bound check below, so the same
                    // call can arm if the computed time has already been reached.
                    data.BalancedStateHash = hash;
                    data.BalancedClipLength = length;
                    data.BalancedArmorClipTime = BalancedArmorClipTime(firstHit, timing.SpeedTimes, timing.SpeedValues, timing.SpeedCountBeforeFirstHit, data.BalancedStartPercent, data.StartEntrySpeed);
                    data.Balanced = BalancedWindow.Bound;
                    if (ShouldLogDebug("HyperArmorLifecycle", "balanced-bound", 0.5f))
                    {
                        WriteDebugEvent("HyperArmorLifecycle",
                            $"Balanced hyperarmor bound {clipName}: hit {firstHit:0.00}, armor from {data.BalancedArmorClipTime:0.00} ({data.BalancedStartPercent:0}%), entry {data.StartEntrySpeed:0.##}.");
                    }
                }
                else
                {
                    // The wait clock only runs while the animator can't be read or plays at a
                    // speed of at least 0.01. A paused animator therefore does not use up the 0.5
                    // s before the NoAttackState fallback.
                    if (!readCurrent || state.Speed >= 0.01f)
                    {
                        data.BalancedPendingTime += Mathf.Max(0f, dt);
                    }
                    if (data.BalancedPendingTime >= 0.5f)
                    {
                        FallBackBalancedHyperArmor(player, attackInstance, data, BalancedFallback.NoAttackState, null, "an attack without an attack state");
                    }
                    return;
                }
            }

            if (data.Balanced == BalancedWindow.Bound)
            {
                TryArmBoundBalancedHyperArmor(player, attackInstance, data);
                return;
            }
            if (data.Balanced == BalancedWindow.Armed)
            {
                SetHyperArmorIfChanged(player, data.BalancedCategory, data.BalancedRole, HyperArmorMode.PercentToHitRayEnd, attackInstance);
            }
        }
        /// <summary>
        /// Arms once the bound state reaches the armor time. A missing animator, or a state that no
        /// longer matches the bound hash, ends the window as Done, so an attack that left its state
        /// never arms. An earlier point returns false and keeps the window Bound for the next try.
        /// </summary>
        private static bool TryArmBoundBalancedHyperArmor(Character character, Attack attackInstance, AttackRuntimeData data)
        {
            if (!ReadBaseLayerState(character, out BaseLayerState state))
            {
                data.Balanced = BalancedWindow.Done;
                return false;
            }
            float progress;
            // Either side of a transition may be the bound state, and the incoming side is checked
            // first.
            if (state.InTransition && state.NextHash == data.BalancedStateHash)
            {
                progress = state.NextTime;
            }
            else if (state.CurrentHash == data.BalancedStateHash)
            {
                progress = state.CurrentTime;
            }
            else
            {
                data.Balanced = BalancedWindow.Done;
                return false;
            }

            // Progress is normalized, so the product is in clip seconds, the same units as
            // BalancedArmorClipTime. For example, 0.5 × 1.4 = 0.7 reaches an armor time of 0.7 and
            // arms.
            if (progress * data.BalancedClipLength < data.BalancedArmorClipTime)
            {
                return false;
            }
            ArmBalancedHyperArmor(character, data.BalancedCategory, data.BalancedRole, attackInstance);
            return true;
        }
        /// <summary>
        /// Arms the current attack outside the update. The guards short-circuit in order, so the
        /// animator is read only when the attack is Bound, its hit-ray armor hasn't completed, it
        /// isn't interrupted and the character reports attacking. Returns true only when this call
        /// armed.
        /// </summary>
        private static bool TryArmBalancedHyperArmorNow(Character player)
        {
            Attack attackInstance = GetCurrentAttackInstance(player);
            return attackInstance != null
                && AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data)
                && data.Balanced == BalancedWindow.Bound
                && !IsHitRayEndHyperArmorCompleted(attackInstance)
                && !IsAttackAnimationInterrupted(attackInstance, player)
                && CharacterReportsInAttack(player)
                && TryArmBoundBalancedHyperArmor(player, attackInstance, data);
        }
        /// <summary>
        /// True when the hit ray still lacks balanced cover: always in HitRayOnly, and otherwise
        /// whenever the window isn't Armed and hit-ray-end armor hasn't completed. An attack with
        /// no runtime data counts as None.
        /// </summary>
        private static bool IsBalancedHitRayUncovered(Attack attackInstance)
        {
            BalancedWindow window = AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data)
                ? data.Balanced
                : BalancedWindow.None;
            return window == BalancedWindow.HitRayOnly
                || window != BalancedWindow.Armed && !IsHitRayEndHyperArmorCompleted(attackInstance);
        }
        /// <summary>
        /// Creates runtime data when it is missing, so immediate arming works even without a
        /// snapshot. It calls SetHyperArmor directly, while later updates use the IfChanged
        /// variant.
        /// </summary>
        private static void ArmBalancedHyperArmor(Character character, WeaponCategory category, AttackRole role, object attackInstance)
        {
            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attackInstance);
            data.Balanced = BalancedWindow.Armed;
            data.BalancedCategory = category;
            data.BalancedRole = role;
            SetHyperArmor(character, category, role, HyperArmorMode.PercentToHitRayEnd, attackInstance);
        }
        /// <summary>
        /// Arms immediately with the category and role held in data, which
        /// UpdateBalancedHyperArmorWindow fills in before any fallback can be reached.
        /// </summary>
        private static void FallBackBalancedHyperArmor(Character character, Attack attackInstance, AttackRuntimeData data, BalancedFallback reason, object clipKey, string what)
        {
            ArmBalancedHyperArmor(character, data.BalancedCategory, data.BalancedRole, attackInstance);
            if (ShouldLogDebug("HyperArmorLifecycle", "balanced-fallback", 0.5f))
            {
                // Static table: at most one message per distinct condition for each Unity clip.
                object key = clipKey ?? BalancedMissingClipLogKey;
                // Each reason gets one bit of a byte, so reason values must stay below 8.
                byte bit = (byte)(1 << (byte)reason);
                // For a key not seen before, TryGetValue leaves seen at 0, so the message is
                // written.
                BalancedFallbackLogBits.TryGetValue(key, out byte seen);
                if ((seen & bit) == 0)
                {
                    BalancedFallbackLogBits[key] = (byte)(seen | bit);
                    WriteDebugEvent("HyperArmorLifecycle", $"Balanced hyperarmor for {what} falls back to BeforeHitRayEnd: {reason}.");
                }
            }
        }
        /// <summary>
        /// Reads layer 0 into a value snapshot. Next-state fields are filled only during a
        /// transition and stay default otherwise. The animator speed is included for the pending
        /// wait clock. Returns false only when no animator is found.
        /// </summary>
        private static bool ReadBaseLayerState(Character character, out BaseLayerState state)
        {
            state = default(BaseLayerState);
            Animator animator = SdwAnimatorRef(character);
            if (animator == null)
            {
                return false;
            }
            bool inTransition = animator.IsInTransition(0);
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            AnimatorStateInfo next = inTransition ? animator.GetNextAnimatorStateInfo(0) : default(AnimatorStateInfo);
            state = new BaseLayerState(
                inTransition,
                current.fullPathHash, current.tagHash, current.normalizedTime,
                next.fullPathHash, next.tagHash, next.normalizedTime,
                animator.speed);
            return true;
        }
        /// <summary>
        /// Picks the clip on the current or incoming side of layer 0 whose hit events drive the
        /// timing. Null or weightless clips are ignored. Clips without hits are held only until one
        /// with hits turns up, so their key and name can still label a fallback. Returns true only
        /// when the pick has hit events.
        /// </summary>
        private static bool ReadBaseLayerHeaviestHitClip(Character character, bool next, out object clipKey, out AttackClipTiming timing, out float length, out string name, out int clipsWithHits)
        {
            clipKey = null;
            timing = null;
            length = 0f;
            name = "an unreadable clip";
            clipsWithHits = 0;
            Animator animator = SdwAnimatorRef(character);
            if (animator == null)
            {
                return false;
            }
            // One static list is reused across calls, and the finally clears it so the next call
            // starts empty even after an exception.
            List<AnimatorClipInfo> infos = BalancedClipBuffer ?? (BalancedClipBuffer = new List<AnimatorClipInfo>(4));
            try
            {
                if (next)
                {
                    animator.GetNextAnimatorClipInfo(0, infos);
                }
                else
                {
                    animator.GetCurrentAnimatorClipInfo(0, infos);
                }
                float bestWeight = float.NegativeInfinity;
                for (int i = 0; i < infos.Count; i++)
                {
                    AnimatorClipInfo info = infos[i];
                    AnimationClip clipObject = info.clip;
                    if (clipObject == null || info.weight <= 0f)
                    {
                        continue;
                    }
                    AttackClipTiming candidateTiming = GetAttackClipTiming(clipObject);
                    if (candidateTiming.TriggerTimes.Length == 0)
                    {
                        // Among clips without hits the heaviest wins, but only while no clip with
                        // hits has been picked.
                        if (clipKey == null || (timing.TriggerTimes.Length == 0 && info.weight > bestWeight))
                        {
                            clipKey = clipObject;
                            timing = candidateTiming;
                            length = clipObject.length;
                            name = candidateTiming.Name;
                            bestWeight = info.weight;
                        }
                        continue;
                    }

                    // The same clip can appear twice in a blend, and clipsWithHits counts it once.
                    bool duplicate = false;
                    for (int j = 0; j < i; j++)
                    {
                        if (infos[j].weight > 0f && infos[j].clip == clipObject)
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate)
                    {
                        clipsWithHits++;
                    }
                    // A hit clip replaces the pick when nothing with hits is held yet, when it has
                    // positive length and the held clip doesn't, or when both lengths are on the
                    // same side of zero and it is heavier. A zero-length clip never replaces a
                    // positive-length one. For example, a held 1.2 s clip at weight 0.3 loses to a
                    // 0.9 s clip at weight 0.6, but not to a 0 s clip at weight 0.9.
                    if (clipKey == null || timing.TriggerTimes.Length == 0
                        || (!(length > 0f) || clipObject.length > 0f)
                            && ((length > 0f) != (clipObject.length > 0f) || info.weight > bestWeight))
                    {
                        clipKey = clipObject;
                        timing = candidateTiming;
                        length = clipObject.length;
                        name = candidateTiming.Name;
                        bestWeight = info.weight;
                    }
                }
                return clipKey != null && timing.TriggerTimes.Length != 0;
            }
            finally
            {
                infos.Clear();
            }
        }
        /// <summary>
        /// Appends one entry per event, without clearing the list, keeping the function name, time
        /// and float parameter.
        /// </summary>
        private static void ReadClipEvents(AnimationClip clip, List<ClipEventData> into)
        {
            AnimationEvent[] animationEvents = clip.events;
            for (int i = 0; i < animationEvents.Length; i++)
            {
                AnimationEvent e = animationEvents[i];
                into.Add(new ClipEventData(e.functionName, e.time, e.floatParameter));
            }
        }

    }
}
