/*
 * Keeps a separate roll-stagger damage set on each hit's metadata record and keeps it in step with
 * the native damage as the hit is scaled, resisted, armored and blocked. Stagger build-up can then
 * come from that set instead of the native damage. Harmony prefixes mirror each native HitData
 * change onto the record and snapshot the native damage before and after through
 * ObserveRollStaggerDamage. Two transpilers redirect the native block armor call and the stagger
 * basis calculation into helpers here, and add a stagger path for hits whose total damage is at
 * most 0.1; each sets its ready flag only when its pattern matched. Roll stagger data is written
 * to a ZPackage and validated when read back.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        /// <summary>
        /// Final outgoing adjustment of the roll damage. With curving on and a Curve section, the
        /// curve input is the sum of all scalar fields except m_nonPlayer, e.g. blunt 30 plus slash
        /// 10 gives 40. When that sum is not positive, GetTotalDamage is used instead. The roll
        /// damage is then multiplied by the curve value for that input. The input is stored because
        /// ApplyOwnerRollStaggerBonus and the network write read it.
        /// </summary>
        private static void FinishOutgoingRollStaggerDamage(
            Character victim,
            HitData hit,
            HitMetadataRecord r,
            bool curved)
        {
            if (r == null || !r.HasRollStaggerDamage)
            {
                return;
            }
            if (curved
                && r.Has(HitSections.Curve))
            {
                var damage = r.RollStaggerDamage;
                float scalarInput =
                    damage.m_damage + damage.m_blunt +
                    damage.m_slash + damage.m_pierce +
                    damage.m_chop + damage.m_pickaxe +
                    damage.m_fire + damage.m_frost +
                    damage.m_lightning + damage.m_poison +
                    damage.m_spirit;
                r.RollStaggerCurveInput = scalarInput > 0f
                    ? scalarInput
                    : damage.GetTotalDamage();
                r.RollStaggerDamage.Modify(EvaluateAlternateDamageCurve(
                    r.RollStaggerCurveInput,
                    r.CurveAnchor,
                    r.CurveExponent,
                    r.CurveMinimum,
                    r.CurveMaximum));
            }
            // Victims that IsVanillaViking rejects also get the global damage-taken multiplier,
            // clamped to 0..10.
            if (!IsVanillaViking(victim))
            {
                r.RollStaggerDamage.Modify(
                    Mathf.Clamp(GlobalPlayerDamageTakenMultiplier.Value, 0f, 10f));
            }
            // Snapshots the native damage as it stands after these adjustments.
            r.RollStaggerObservedDamage = hit.m_damage;
        }

        /// <summary>
        /// Scales the roll damage by an owner bonus; the record must not be null. When curving
        /// applies, the bonus is rescaled to match the curve evaluated at the boosted input:
        /// effective = bonus * curve(input * bonus) / curve(input). Example: bonus 1.2,
        /// curve(input) 1.0 and curve(1.2 * input) 0.9 give 1.08.
        /// </summary>
        private static void ApplyOwnerRollStaggerBonus(
            HitData hit,
            HitMetadataRecord r,
            float bonus)
        {
            if (!r.HasRollStaggerDamage)
            {
                return;
            }
            float effective = bonus;
            if (r.Has(HitSections.Curve))
            {
                float currentMultiplier = EvaluateAlternateDamageCurve(
                    r.RollStaggerCurveInput,
                    r.CurveAnchor,
                    r.CurveExponent,
                    r.CurveMinimum,
                    r.CurveMaximum);
                // A near-zero current multiplier or a non-finite result leaves the plain bonus in
                // place, so there is no division by zero and no NaN is stored. A valid result is
                // clamped to 0..ReachValueLimit.
                if (currentMultiplier > 0.000001f)
                {
                    float adjusted = bonus * EvaluateAlternateDamageCurve(
                        r.RollStaggerCurveInput * bonus,
                        r.CurveAnchor,
                        r.CurveExponent,
                        r.CurveMinimum,
                        r.CurveMaximum) / currentMultiplier;
                    if (IsFiniteHitValue(adjusted))
                    {
                        effective = Mathf.Clamp(
                            adjusted,
                            0f,
                            ReachValueLimit);
                    }
                }
            }
            r.RollStaggerDamage.Modify(effective);
            r.RollStaggerObservedDamage = hit.m_damage;
        }

        /// <summary>
        /// Mirrors a flat damage multiplier on the typed fields; m_damage and m_nonPlayer are not
        /// scaled here.
        /// </summary>
        private static void ModifyRollStaggerDamage(
            ref HitData.DamageTypes d,
            float factor)
        {
            d.m_blunt *= factor;
            d.m_slash *= factor;
            d.m_pierce *= factor;
            d.m_chop *= factor;
            d.m_pickaxe *= factor;
            d.m_fire *= factor;
            d.m_frost *= factor;
            d.m_lightning *= factor;
            d.m_poison *= factor;
            d.m_spirit *= factor;
        }

        /// <summary>
        /// Maps a damage modifier to the factor applied to that roll damage type. Immune and Ignore
        /// give 0, Resistant 0.5, VeryResistant 0.25, SlightlyWeak 1.25 and VeryWeak 2, and any
        /// value not listed gives 1. Weak and SlightlyResistant take the values of the named
        /// constants.
        /// </summary>
        private static float RollResistanceFactor(HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore:
                    return 0f;
                case HitData.DamageModifier.Weak:
                    return GcoEnabledParryBaseBonus;
                case HitData.DamageModifier.SlightlyWeak:
                    return 1.25f;
                case HitData.DamageModifier.SlightlyResistant:
                    return AtgeirGripFromButtMeters;
                case HitData.DamageModifier.VeryResistant:
                    return 0.25f;
                case HitData.DamageModifier.Resistant:
                    return 0.5f;
                case HitData.DamageModifier.VeryWeak:
                    return 2f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Applies each type's factor to its field, m_nonPlayer included; m_damage is left alone.
        /// </summary>
        private static void ResistRollStaggerDamage(
            ref HitData.DamageTypes d,
            HitData.DamageModifiers mods)
        {
            d.m_blunt *= RollResistanceFactor(mods.m_blunt);
            d.m_slash *= RollResistanceFactor(mods.m_slash);
            d.m_pierce *= RollResistanceFactor(mods.m_pierce);
            d.m_chop *= RollResistanceFactor(mods.m_chop);
            d.m_pickaxe *= RollResistanceFactor(mods.m_pickaxe);
            d.m_fire *= RollResistanceFactor(mods.m_fire);
            d.m_frost *= RollResistanceFactor(mods.m_frost);
            d.m_lightning *= RollResistanceFactor(mods.m_lightning);
            d.m_poison *= RollResistanceFactor(mods.m_poison);
            d.m_spirit *= RollResistanceFactor(mods.m_spirit);
            d.m_nonPlayer *= RollResistanceFactor(mods.m_nonPlayer);
        }

        /// <summary>
        /// Removes a flat blocked amount by scaling proportionally: factor = max(0, total -
        /// removed) / total. A total of 40 with 10 removed gives 0.75, and 50 removed gives 0. With
        /// no blockable damage nothing changes, which also avoids a division by zero. m_chop,
        /// m_pickaxe and m_damage are not scaled.
        /// </summary>
        private static void BlockRollStaggerDamage(
            ref HitData.DamageTypes d,
            float removed)
        {
            float total = d.GetTotalBlockableDamage();
            if (total <= 0f)
            {
                return;
            }

            float factor = Mathf.Max(0f, total - removed) / total;
            d.m_blunt *= factor;
            d.m_slash *= factor;
            d.m_pierce *= factor;
            d.m_fire *= factor;
            d.m_frost *= factor;
            d.m_lightning *= factor;
            d.m_poison *= factor;
            d.m_spirit *= factor;
            d.m_nonPlayer *= factor;
        }

        /// <summary>
        /// Harmony prefix for the native flat multiplier. The record is found and passed to the
        /// postfix in __state even when the original is skipped, and ObserveRollStaggerDamage runs
        /// before any change. Only when the original will run is the multiplier mirrored on both
        /// the roll damage and the observed snapshot, so the two keep pace with the native damage.
        /// </summary>
        private static void RollStaggerModifierPrefix(
            HitData __instance,
            float multiplier,
            out HitMetadataRecord __state,
            bool __runOriginal = true)
        {
            __state = null;
            if (!TryGetRollStaggerRecord(__instance, out var r))
            {
                return;
            }
            __state = r;
            ObserveRollStaggerDamage(r, __instance);
            if (!__runOriginal)
            {
                return;
            }
            ModifyRollStaggerDamage(ref r.RollStaggerDamage, multiplier);
            ModifyRollStaggerDamage(
                ref r.RollStaggerObservedDamage,
                multiplier);
        }

        /// <summary>
        /// Same pattern as RollStaggerModifierPrefix, mirroring the native resistance step with the
        /// given modifiers.
        /// </summary>
        private static void RollStaggerResistancePrefix(
            HitData __instance,
            HitData.DamageModifiers modifiers,
            out HitMetadataRecord __state,
            bool __runOriginal = true)
        {
            __state = null;
            if (!TryGetRollStaggerRecord(__instance, out var r))
            {
                return;
            }
            __state = r;
            ObserveRollStaggerDamage(r, __instance);
            if (!__runOriginal)
            {
                return;
            }
            ResistRollStaggerDamage(ref r.RollStaggerDamage, modifiers);
            ResistRollStaggerDamage(
                ref r.RollStaggerObservedDamage,
                modifiers);
        }

        /// <summary>
        /// Same pattern, mirroring the native armor reduction with the same armor value.
        /// </summary>
        private static void RollStaggerArmorPrefix(
            HitData __instance,
            float ac,
            out HitMetadataRecord __state,
            bool __runOriginal = true)
        {
            __state = null;
            if (!TryGetRollStaggerRecord(__instance, out var r))
            {
                return;
            }
            __state = r;
            ObserveRollStaggerDamage(r, __instance);
            if (!__runOriginal)
            {
                return;
            }
            r.RollStaggerDamage.ApplyArmor(ac);
            r.RollStaggerObservedDamage.ApplyArmor(ac);
        }

        /// <summary>
        /// Same pattern for blocking. Once ApplyArmorWithRollStaggerGuard has prepared the record,
        /// the roll damage loses the amount armor took off it instead of the native blocked amount.
        /// The observed snapshot always loses the native amount.
        /// </summary>
        private static void RollStaggerBlockDamagePrefix(
            HitData __instance,
            float damage,
            out HitMetadataRecord __state,
            bool __runOriginal = true)
        {
            __state = null;
            if (!TryGetRollStaggerRecord(__instance, out var r))
            {
                return;
            }
            __state = r;
            ObserveRollStaggerDamage(r, __instance);
            if (!__runOriginal)
            {
                return;
            }
            BlockRollStaggerDamage(
                ref r.RollStaggerDamage,
                r.RollStaggerGuardReady
                    ? r.RollStaggerBlockRemoval
                    : damage);
            BlockRollStaggerDamage(
                ref r.RollStaggerObservedDamage,
                damage);
        }

        /// <summary>
        /// Re-observes the native damage after the original ran, using the record captured by the
        /// matching prefix; that record is null when the hit had none.
        /// </summary>
        private static void RollStaggerMutationPostfix(
            HitData __instance,
            HitMetadataRecord __state)
        {
            ObserveRollStaggerDamage(__state, __instance);
        }

        /// <summary>
        /// Stands in for the single native block armor call through RollStaggerBlockTranspiler. The
        /// native damage is reduced as before. Armor is then applied to the roll damage as direct,
        /// whose stagger total becomes the guard damage, and the blockable amount armor took away
        /// becomes RollStaggerBlockRemoval, e.g. 50 before and 30 after gives 20. GuardReady makes
        /// the block prefix and ReplaceRollGuardStaggerBuildUp use these values.
        /// </summary>
        private static void ApplyArmorWithRollStaggerGuard(
            ref HitData.DamageTypes damage,
            float armor,
            HitData hit)
        {
            damage.ApplyArmor(armor);
            if (!TryGetRollStaggerRecord(hit, out var r))
            {
                return;
            }
            ObserveRollStaggerDamage(r, hit);
            var direct = r.RollStaggerDamage;
            direct.ApplyArmor(armor);
            r.RollStaggerGuardDamage =
                direct.GetTotalStaggerDamage();
            r.RollStaggerBlockRemoval = Mathf.Max(
                0f,
                r.RollStaggerDamage.GetTotalBlockableDamage() -
                direct.GetTotalBlockableDamage());
            r.RollStaggerGuardReady = true;
        }

        /// <summary>
        /// Called from the inserted check while the native total is still on the stack. Hits with a
        /// total above 0.1 use the native path. Below that, roll stagger applies once per record,
        /// and only when a PvP stagger duration is set, the direct roll damage exceeds 0.1 and its
        /// stagger total is positive.
        /// </summary>
        private static bool ShouldApplyZeroHealthRollStagger(
            float total,
            HitData hit)
        {
            if (total > 0.1f ||
                !TryGetRollStaggerRecord(hit, out var r) ||
                r.RollStaggerApplied)
            {
                return false;
            }
            ObserveRollStaggerDamage(r, hit);
            return r.PvpStaggerDuration > 0f &&
                RollStaggerDirectDamage(r.RollStaggerDamage) > 0.1f &&
                r.RollStaggerDamage.GetTotalStaggerDamage() > 0f;
        }

        /// <summary>
        /// Sums only part of the fields: fire, poison and spirit are left out, so a hit with only
        /// those types counts as having no direct roll damage.
        /// </summary>
        private static float RollStaggerDirectDamage(
            HitData.DamageTypes d)
        {
            return d.m_damage +
                d.m_blunt +
                d.m_slash +
                d.m_pierce +
                d.m_chop +
                d.m_pickaxe +
                d.m_frost +
                d.m_lightning +
                d.m_nonPlayer;
        }

        /// <summary>
        /// Swaps the stagger build-up of a guarded hit for the precomputed guard damage. Without a
        /// hit, a record or a prepared guard, the value passed in stays.
        /// </summary>
        private static void ReplaceRollGuardStaggerBuildUp(
            BlockAttackPatchState guard,
            ref float damage)
        {
            var hit = guard?.Hit;
            if (hit == null ||
                !TryGetRollStaggerRecord(hit, out var r))
            {
                return;
            }
            if (r.RollStaggerGuardReady)
            {
                damage = r.RollStaggerGuardDamage;
            }
        }

        /// <summary>
        /// Replaces GetTotalStaggerDamage in the native stagger code. Without a record, or once the
        /// record is used, the native basis is returned. Otherwise the roll stagger total becomes
        /// the basis, or 0 when direct roll damage is 0.1 or less. The record is then marked
        /// applied, so this path and the zero-health path never both add stagger for one hit. A
        /// non-finite basis falls back to the native one.
        /// </summary>
        private static float NativeStaggerBasisWithRoll(
            ref HitData.DamageTypes nativeDamage,
            HitData hit)
        {
            float nativeBasis = nativeDamage.GetTotalStaggerDamage();
            if (!TryGetRollStaggerRecord(hit, out var r) ||
                r.RollStaggerApplied)
            {
                return nativeBasis;
            }

            ObserveRollStaggerDamage(r, hit);
            float basis = RollStaggerDirectDamage(
                r.RollStaggerDamage) > 0.1f
                    ? r.RollStaggerDamage.GetTotalStaggerDamage()
                    : 0f;
            r.RollStaggerApplied = true;
            return IsFiniteHitValue(basis)
                ? Mathf.Max(0f, basis)
                : nativeBasis;
        }

        /// <summary>
        /// Build-up for the zero-health path: the roll basis times the hit's stagger multiplier,
        /// e.g. 20 and 1.5 give 30; non-finite results become 0. Going through
        /// NativeStaggerBasisWithRoll marks the record applied.
        /// </summary>
        private static float ZeroHealthRollStaggerBuildUp(HitData hit)
        {
            float build = NativeStaggerBasisWithRoll(
                ref hit.m_damage,
                hit) * hit.m_staggerMultiplier;
            return IsFiniteHitValue(build)
                ? Mathf.Max(0f, build)
                : 0f;
        }

        /// <summary>
        /// Finds the one call to DamageTypes.ApplyArmor(float) in the patched method and turns it
        /// into a call to ApplyArmorWithRollStaggerGuard, which takes the same damage address and
        /// armor plus the HitData from argument 1. With no such call, more than one, or no guard
        /// method, the code is returned through SkipTranspiler and RollStaggerBlockReady stays
        /// false.
        /// </summary>
        public static IEnumerable<CodeInstruction>
            RollStaggerBlockTranspiler(
                IEnumerable<CodeInstruction> instructions)
        {
            RollStaggerBlockReady = false;
            var code = new List<CodeInstruction>(instructions);
            var applyArmor = FindMethod(
                typeof(HitData.DamageTypes),
                "ApplyArmor",
                new[] { typeof(float) });
            var guard = FindMethod(
                typeof(ZendeTraPlugin),
                "ApplyArmorWithRollStaggerGuard",
                new[]
                {
                    typeof(HitData.DamageTypes).MakeByRefType(),
                    typeof(float),
                    typeof(HitData)
                });
            int armor = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (applyArmor != null &&
                    code[i].Calls(applyArmor))
                {
                    if (armor >= 0)
                    {
                        return SkipTranspiler(
                            code,
                            "Roll stagger: multiple block armor " +
                            "calls; separate stagger disabled.");
                    }
                    armor = i;
                }
            }
            if (armor < 0 || guard == null)
            {
                return SkipTranspiler(
                    code,
                    "Roll stagger: block armor call changed; " +
                    "separate stagger disabled.");
            }
            // The extra argument goes directly before the call, and the call's labels move onto it
            // so any branch to the call still pushes the HitData first.
            var arg = new CodeInstruction(OpCodes.Ldarg_1);
            arg.labels.AddRange(code[armor].labels);
            code[armor].labels.Clear();
            code.Insert(armor, arg);
            // The instance call becomes a static call; the struct address and armor already on the
            // stack become its first two arguments.
            code[armor + 1].opcode = OpCodes.Call;
            code[armor + 1].operand = guard;
            RollStaggerBlockReady = true;
            return code;
        }

        /// <summary>
        /// Requires exactly two HitData.GetTotalDamage calls and one GetTotalStaggerDamage call
        /// placed after the last of them. Otherwise the method is returned through SkipTranspiler
        /// and RollStaggerZeroDamageReady stays false.
        /// </summary>
        public static IEnumerable<CodeInstruction>
            RollStaggerZeroDamageTranspiler(
                IEnumerable<CodeInstruction> instructions,
                ILGenerator generator)
        {
            RollStaggerZeroDamageReady = false;
            var code = new List<CodeInstruction>(instructions);
            var total = FindMethod(
                typeof(HitData),
                "GetTotalDamage",
                Type.EmptyTypes);
            var apply = FindMethod(
                typeof(ZendeTraPlugin),
                "ShouldApplyZeroHealthRollStagger",
                new[] { typeof(float), typeof(HitData) });
            var staggerTotal = FindMethod(
                typeof(HitData.DamageTypes),
                "GetTotalStaggerDamage",
                Type.EmptyTypes);
            var nativeBasis = FindMethod(
                typeof(ZendeTraPlugin),
                "NativeStaggerBasisWithRoll",
                new[]
                {
                    typeof(HitData.DamageTypes).MakeByRefType(),
                    typeof(HitData)
                });
            var buildUp = FindMethod(
                typeof(ZendeTraPlugin),
                "ZeroHealthRollStaggerBuildUp",
                new[] { typeof(HitData) });
            var add = FindMethod(
                typeof(Character),
                "AddStaggerDamage",
                new[] { typeof(float), typeof(Vector3), typeof(HitData) });
            var direction = AccessTools.Field(typeof(HitData), "m_dir");
            int totalCalls = 0;
            int firstTotal = -1;
            int staggerCalls = 0;
            int firstStagger = -1;
            // firstTotal and firstStagger end up holding the index of the last matching call,
            // since each match overwrites them.
            for (int i = 0; i < code.Count; i++)
            {
                if (total != null && code[i].Calls(total))
                {
                    totalCalls++;
                    firstTotal = i;
                }
                if (staggerTotal != null &&
                    code[i].Calls(staggerTotal))
                {
                    staggerCalls++;
                    firstStagger = i;
                }
            }
            if (totalCalls != 2 ||
                staggerCalls != 1 ||
                firstStagger <= firstTotal ||
                AnyMissing(apply, add, nativeBasis, buildUp) ||
                direction == null)
            {
                return SkipTranspiler(
                    code,
                    "Roll stagger: native damage threshold changed; " +
                    "separate stagger disabled.");
            }
            // The stagger basis call is rewritten first: it lies after firstTotal, so inserting
            // here does not shift the index used for the second insertion.
            var nativeArg = new CodeInstruction(OpCodes.Ldarg_1);
            nativeArg.labels.AddRange(code[firstStagger].labels);
            code[firstStagger].labels.Clear();
            code.Insert(firstStagger, nativeArg);
            code[firstStagger + 1].opcode = OpCodes.Call;
            code[firstStagger + 1].operand = nativeBasis;
            var done = generator.DefineLabel();
            var doneNop = new CodeInstruction(OpCodes.Nop);
            doneNop.labels.Add(done);
            // Inserted right after the last GetTotalDamage call. Dup keeps the total for the
            // original code, and the check consumes the copy together with the HitData. When the
            // check passes, argument 0, which must be a Character, receives AddStaggerDamage with
            // the zero-health build-up, the hit direction and the HitData. Pop discards that
            // call's return value, so the stack is unchanged when execution reaches the original
            // code at the Nop.
            code.InsertRange(firstTotal + 1, new[]
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, apply),
                new CodeInstruction(OpCodes.Brfalse, done),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, buildUp),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldfld, direction),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, add),
                new CodeInstruction(OpCodes.Pop),
                doneNop
            });
            RollStaggerZeroDamageReady = true;
            return code;
        }

        /// <summary>
        /// Accepts finite values from 0 up to 1e9 and rejects negatives, infinities and NaN in
        /// received data.
        /// </summary>
        private static bool ValidRollStaggerValue(float value)
        {
            return IsFiniteHitValue(value) &&
                value >= 0f &&
                value <= 1e9f;
        }

        private static bool ValidRollStaggerDamage(
            HitData.DamageTypes d)
        {
            return ValidRollStaggerValue(d.m_damage) &&
                ValidRollStaggerValue(d.m_blunt) &&
                ValidRollStaggerValue(d.m_slash) &&
                ValidRollStaggerValue(d.m_pierce) &&
                ValidRollStaggerValue(d.m_chop) &&
                ValidRollStaggerValue(d.m_pickaxe) &&
                ValidRollStaggerValue(d.m_fire) &&
                ValidRollStaggerValue(d.m_frost) &&
                ValidRollStaggerValue(d.m_lightning) &&
                ValidRollStaggerValue(d.m_poison) &&
                ValidRollStaggerValue(d.m_spirit) &&
                ValidRollStaggerValue(d.m_nonPlayer);
        }

        /// <summary>
        /// Wire format: a 0 or 1 flag byte, then, only when the flag is set, the twelve damage
        /// fields in fixed order and the curve input. ReadRollStaggerDamage must read in the same
        /// order.
        /// </summary>
        private static void WriteRollStaggerDamage(
            ZPackage p,
            HitMetadataRecord r)
        {
            p.Write((byte)(r.HasRollStaggerDamage ? 1 : 0));
            if (!r.HasRollStaggerDamage) { return; }
            var d = r.RollStaggerDamage;
            p.Write(d.m_damage);
            p.Write(d.m_blunt);
            p.Write(d.m_slash);
            p.Write(d.m_pierce);
            p.Write(d.m_chop);
            p.Write(d.m_pickaxe);
            p.Write(d.m_fire);
            p.Write(d.m_frost);
            p.Write(d.m_lightning);
            p.Write(d.m_poison);
            p.Write(d.m_spirit);
            p.Write(d.m_nonPlayer);
            p.Write(r.RollStaggerCurveInput);
        }

        private static bool ReadRollStaggerDamage(
            ZPackage p,
            HitMetadataRecord r)
        {
            // A flag above 1 marks the data as malformed, and reading stops.
            byte has = p.ReadByte();
            if (has > 1)
            {
                return false;
            }
            r.HasRollStaggerDamage = has == 1;
            // Without roll data nothing more is read and the record is accepted.
            if (!r.HasRollStaggerDamage) { return true; }
            r.RollStaggerDamage = new HitData.DamageTypes
            {
                m_damage = p.ReadSingle(),
                m_blunt = p.ReadSingle(),
                m_slash = p.ReadSingle(),
                m_pierce = p.ReadSingle(),
                m_chop = p.ReadSingle(),
                m_pickaxe = p.ReadSingle(),
                m_fire = p.ReadSingle(),
                m_frost = p.ReadSingle(),
                m_lightning = p.ReadSingle(),
                m_poison = p.ReadSingle(),
                m_spirit = p.ReadSingle(),
                m_nonPlayer = p.ReadSingle()
            };
            r.RollStaggerCurveInput = p.ReadSingle();
            // Values are stored before validation, so on false the record may already hold the
            // received numbers.
            return ValidRollStaggerDamage(r.RollStaggerDamage) &&
                ValidRollStaggerValue(r.RollStaggerCurveInput);
        }
    }
}
