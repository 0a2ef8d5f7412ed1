/*
 * Works out how player combat hits are changed by hyperarmor, backstab (sneak) bonuses, PvP
 * max-damage rolls, outgoing damage calibration and damage curves, and which parry flags an
 * outgoing attack carries. Hyperarmor state is kept per character in HyperArmorStates, set and
 * cleared by SetHyperArmor and EndHyperArmorForAttack, and read back through
 * TryGetActiveHyperArmor. ApplyHyperArmorIfActive scales raw hit data or, depending on the
 * mitigation mode, stores a per-hit multiplier in HyperArmorFinalDamageMultipliers. The transpiled
 * damage method then consumes that multiplier through GetFinalHyperArmorDamage. Backstab
 * multipliers are resolved for melee hits, projectiles and tooltips from the same configuration
 * chain, with the attack category taken from the current hit origin when one exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Starts from CannotBeParried when PvP rules say the attack is not parryable, then ORs in
        /// PermissionStopsParryStagger and StanceStopsParryStagger. The stance flag is only
        /// considered for hits with no incoming source or from the attack's own area. It is added
        /// when the attacker holds active hyperarmor whose incoming stagger multiplier is below 1;
        /// for example a multiplier of 0.6 sets it and 1.0 does not.
        /// </summary>
        private static HitParryFlags ComputeOutgoingParryFlags(Character attacker, IncomingParryStaggerSource source)
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
            WeaponCategory category = ResolveActiveAttackCategory(attacker, weapon);
            AttackRole role = GetCurrentAttackRole(attacker, category);
            HitParryFlags flags = IsOutgoingPvpAttackParryable(attacker, category, role) ? HitParryFlags.None : HitParryFlags.CannotBeParried;
            if (!IsOutgoingPvpAttackParryStaggerable(attacker, category, role)) flags |= HitParryFlags.PermissionStopsParryStagger;
            if (source == IncomingParryStaggerSource.None || IsAttackOwnAreaHit(source))
            {
                // A new weapon profile scope is only entered when none is already active, so the
                // hyperarmor lookup reads the held weapon's profile without replacing an outer
                // one.
                WeaponProfileConfigScope configScope = HasWeaponProfileConfigContext() ? default(WeaponProfileConfigScope) : EnterWeaponProfileConfigScope(weapon);
                try
                {
                    WeaponCategory heldCategory;
                    AttackRole heldRole;
                    object heldInstance;
                    if (TryGetActiveHyperArmor(attacker, out heldCategory, out heldRole, out heldInstance)
                        && GetIncomingHyperArmorStaggerMultiplier(heldInstance, heldCategory, heldRole, true) < 1f)
                        flags |= HitParryFlags.StanceStopsParryStagger;
                }
                finally { configScope.Dispose(); }
            }
            // Logging is limited to hits that carry at least one flag and is further throttled by
            // the 0.5 second debug gate.
            if (flags != HitParryFlags.None && ShouldLogDebug("Stagger", "parry-section", 0.5f))
                WriteDebugEvent("Stagger", $"Parry section for {SafeName(attacker)} {category}/{role}: {flags}.");
            return flags;
        }
        /// <summary>
        /// Movement-attack overrides are checked in a fixed order, jump, then roll, then running,
        /// and the first match is returned as is. Only the plain per-role value is clamped, to 0
        /// through 10 seconds, so a configured 12 becomes 10 and a negative value becomes 0.
        /// </summary>
        private static float GetConfiguredPvpStaggerDuration(Character playerAttacker, WeaponCategory category, AttackRole role)
        {
            if (playerAttacker != null && TryGetJumpAttackPvpStaggerDuration(playerAttacker, category, out float jumpDuration)) return jumpDuration;
            if (playerAttacker != null && TryGetRollAttackPvpStaggerDuration(playerAttacker, category, out float rollDuration)) return rollDuration;
            if (playerAttacker != null && TryGetRunningAttackPvpStaggerDuration(playerAttacker, category, out float runningDuration)) return runningDuration;
            const float maxStaggerDuration = 10f;
            return Mathf.Clamp(GetConfig(category).GetPvpStaggerDurationSeconds(role), 0f, maxStaggerDuration);
        }

        /// <summary>
        /// Runs before damage is applied. It always scales push force when the knockback multiplier
        /// differs from 1, and then handles damage by mode. RawHitData only modifies the hit's
        /// damage. RawHitDataAndFinalHealthRestore both modifies it and records a final multiplier.
        /// Any other mode only records the multiplier, which is applied later in
        /// GetFinalHyperArmorDamage.
        /// </summary>
        private static void ApplyHyperArmorIfActive(Character victim, Character attacker, HitData hit)
        {
            if (!ModActive || !UsesPlayerCombatRules(victim))
            {
                return;
            }

            using WeaponProfileConfigScope configScope = EnterWeaponProfileConfigScope(GetCurrentWeapon(victim));
            if (IsCharacterDead(victim))
            {
                return;
            }

            if (hit == null)
            {
                return;
            }

            if (!TryGetActiveHyperArmor(victim, out WeaponCategory category, out AttackRole role, out object attackInstance))
            {
                if (ShouldLogDebug("HyperArmorDamageMitigation", "mitigation", 0.5f))
                {
                    Log.LogInfo($"Hyperarmor mitigation skipped: no active hyperarmor for {SafeName(victim)}.");
                }

                return;
            }

            // A missing attacker, or a hit dealt by the victim to itself, counts as unknown and is
            // only mitigated when the unknown-source option is on.
            if ((attacker == null || attacker == victim) && !MitigateUnknownAttackerDamageDuringHyperArmor.Value)
            {
                if (ShouldLogDebug("HyperArmorDamageMitigation", "mitigation", 0.5f))
                {
                    Log.LogInfo($"Hyperarmor mitigation skipped for {SafeName(victim)}: attacker unknown and unknown-source mitigation disabled.");
                }

                return;
            }

            bool pvpAttack = IsPvpHyperArmorHit(victim, attacker);
            // Both factors are clamped to 0 through 10 and then multiplied. For example a
            // per-attack value of 0.5 and a global value of 0.8 give 0.4, so a 100 damage hit
            // would deal 40.
            float multiplier =
                Mathf.Clamp(pvpAttack ? GetEffectivePvpHyperArmorDamageTakenMultiplier(attackInstance, category, role) : GetEffectiveHyperArmorDamageTakenMultiplier(attackInstance, category, role), 0f, 10f) *
                Mathf.Clamp(GlobalHyperArmorDamageTakenMultiplier.Value, 0f, 10f);
            // The per-attack knockback value is only floored at 0, with no upper bound, while the
            // global factor is clamped to 0 through 10.
            float knockbackMultiplier =
                Mathf.Max(0f, pvpAttack ? GetEffectivePvpHyperArmorKnockbackTakenMultiplier(attackInstance, category, role) : GetEffectiveHyperArmorKnockbackTakenMultiplier(attackInstance, category, role)) *
                Mathf.Clamp(GlobalHyperArmorKnockbackTakenMultiplier.Value, 0f, 10f);

            if (!Mathf.Approximately(knockbackMultiplier, 1f))
            {
                hit.m_pushForce *= knockbackMultiplier;
            }

            if (ShouldLogDebug("HyperArmorDamageMitigation", "selected-values", 0.5f))
            {
                WriteDebugEvent("HyperArmorDamageMitigation", $"{SafeName(victim)} {category}/{role}: pvp={pvpAttack}, selectedDamage={multiplier}, selectedKnockback={knockbackMultiplier}, mode={HyperArmorMitigationMode.Value}. Stagger is applied in AddStaggerDamage.");
            }

            // A damage multiplier of about 1 leaves damage untouched and records nothing, although
            // push force may already have been scaled above.
            if (Mathf.Approximately(multiplier, 1f))
            {
                return;
            }

            // Any older entry for this hit is removed first so the Add below never meets an
            // existing key and only the newest multiplier is kept.
            HyperArmorFinalDamageMultipliers.Remove(hit);
            if (HyperArmorMitigationMode.Value != HyperArmorDamageMitigationMode.RawHitData)
            {
                HyperArmorFinalDamageMultipliers.Add(hit, new HyperArmorDamageState(victim, multiplier));
            }

            if (HyperArmorMitigationMode.Value == HyperArmorDamageMitigationMode.RawHitData || HyperArmorMitigationMode.Value == HyperArmorDamageMitigationMode.RawHitDataAndFinalHealthRestore)
            {
                hit.m_damage.Modify(multiplier);
                if (ShouldLogDebug("HyperArmorDamageMitigation", "mitigation", 0.5f))
                {
                    Log.LogInfo($"Hyperarmor raw HitData mitigation x{multiplier.ToString(CultureInfo.InvariantCulture)} for {SafeName(victim)} using {category} {role}.");
                }
            }
        }

        /// <summary>
        /// Finds every call to HitData.GetTotalDamage() in the patched method and requires exactly
        /// two of them; any other count leaves the method unchanged. After the second call the
        /// total is on the stack, so the inserted code pushes the first two arguments (the instance
        /// and the hit) and calls GetFinalHyperArmorDamage, which replaces the total with the
        /// scaled value.
        /// </summary>
        private static IEnumerable<CodeInstruction> ApplyFinalHyperArmorDamageTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo getTotalDamage = AccessTools.Method(typeof(HitData), nameof(HitData.GetTotalDamage), Type.EmptyTypes);
            List<int> totalReads = new List<int>();
            for (int i = 0; getTotalDamage != null && i < code.Count; i++)
            {
                if (code[i].Calls(getTotalDamage))
                {
                    totalReads.Add(i);
                }
            }

            if (totalReads.Count != 2)
            {
                return SkipTranspiler(code, $"Expected two native ApplyDamage total reads, found {totalReads.Count}; final hyperarmor damage scaling was left native.");
            }

            code.InsertRange(totalReads[1] + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(GetFinalHyperArmorDamage)))
            });
            return code;
        }

        /// <summary>
        /// Each stored multiplier is used at most once: it is removed on lookup, and only when the
        /// stored victim matches, so a hit reused against another character is not scaled. While
        /// the mod is inactive the entry is still consumed but the damage passes through unchanged.
        /// </summary>
        private static float GetFinalHyperArmorDamage(float damage, Character victim, HitData hit)
        {
            if (HyperArmorFinalDamageMultipliers.TryGetValue(hit, out HyperArmorDamageState state) && state.Victim == victim)
            {
                HyperArmorFinalDamageMultipliers.Remove(hit);
                return ModActive ? damage * state.Multiplier : damage;
            }
            return damage;
        }

        /// <summary>
        /// Convenience overload for callers that do not need the hyperarmor mode.
        /// </summary>
        private static bool TryGetActiveHyperArmor(Character player, out WeaponCategory category, out AttackRole role, out object attackInstance)
        {
            return TryGetActiveHyperArmor(player, out category, out role, out attackInstance, out _);
        }

        /// <summary>
        /// Sources are checked in priority order. First the lag path, whose own active result wins
        /// whenever it reports handling the character. Then an ignored weapon ends the search. Next
        /// come a live hit-ray scope and a WhileHoldingWeaponType setting for the held weapon. Last
        /// is the stored runtime state, armed on demand through the balanced path when none exists.
        /// Stored state is only kept while the character is alive, its attack is not ignored or
        /// done, and the held weapon is still in the same public category; otherwise it is removed
        /// and false is returned.
        /// </summary>
        private static bool TryGetActiveHyperArmor(Character player, out WeaponCategory category, out AttackRole role, out object attackInstance, out HyperArmorMode mode)
        {
            if (TryGetLagHyperArmor(player, out bool lagActive, out category, out role, out attackInstance, out mode))
            {
                return lagActive;
            }

            // Defaults are set before any early return so the out values are defined on every
            // failing path.
            category = WeaponCategory.Other;
            role = AttackRole.Primary1;
            attackInstance = null;
            mode = HyperArmorMode.Off;
            ItemDrop.ItemData weapon = GetCurrentWeapon(player);
            if (IsWeaponIgnored(weapon))
            {
                return false;
            }

            if (HitRayHyperArmorScopes.TryGetValue(player, out HitRayHyperArmorScope hitRayScope))
            {
                if (!IsCharacterDead(player) && !IsAttackWeaponIgnored(hitRayScope.Attack, player))
                {
                    category = hitRayScope.Category;
                    role = hitRayScope.Role;
                    attackInstance = hitRayScope.Attack;
                    mode = hitRayScope.Mode;
                    return true;
                }
            }

            if (weapon != null)
            {
                // Holding mode needs no attack instance, since it lasts as long as a weapon of the
                // configured category and current role is held.
                WeaponCategory weaponCategory = ClassifyWeaponForAttackContext(player, weapon, null);
                AttackRole weaponRole = GetCurrentAttackRole(player, weaponCategory);
                if (GetConfig(weaponCategory).GetHyperArmorMode(weaponRole) == HyperArmorMode.WhileHoldingWeaponType)
                {
                    category = weaponCategory;
                    role = weaponRole;
                    attackInstance = null;
                    mode = HyperArmorMode.WhileHoldingWeaponType;
                    return true;
                }
            }

            if (!HyperArmorStates.TryGetValue(player, out HyperArmorRuntimeState state)
                && (!TryArmBalancedHyperArmorNow(player) || !HyperArmorStates.TryGetValue(player, out state)))
            {
                return false;
            }
            if (!IsCharacterDead(player)
                && !IsAttackWeaponIgnored(state.AttackInstance, player)
                && !(state.AttackInstance is Attack attackState && AttackDoneRef.Invoke(attackState)))
            {
                if (weapon != null && SamePublicWeaponCategory(ClassifyWeaponForAttackContext(player, weapon, null), state.Category))
                {
                    category = state.Category;
                    role = state.Role;
                    attackInstance = state.AttackInstance;
                    mode = state.Mode;
                    return true;
                }
            }

            // Reached when the stored state no longer matches the character's situation, so the
            // stale entry is dropped rather than checked again on every hit.
            HyperArmorStates.Remove(player);
            return false;
        }

        /// <summary>
        /// Skips the write, and the lifecycle log that comes with it, when the stored category,
        /// role, mode and attack instance are already identical. Attack instances are compared by
        /// reference.
        /// </summary>
        private static void SetHyperArmorIfChanged(Character character, WeaponCategory category, AttackRole role, HyperArmorMode mode, object attackInstance)
        {
            if (character == null)
            {
                return;
            }

            if (HyperArmorStates.TryGetValue(character, out HyperArmorRuntimeState state)
                && state.Category == category
                && state.Role == role
                && state.Mode == mode
                && state.AttackInstance == attackInstance)
            {
                return;
            }

            SetHyperArmor(character, category, role, mode, attackInstance);
        }

        /// <summary>
        /// Overwrites any existing state for the character. The lifecycle log is keyed by
        /// character, category, role and mode and throttled to once per second for each key.
        /// </summary>
        private static void SetHyperArmor(Character character, WeaponCategory category, AttackRole role, HyperArmorMode mode, object attackInstance)
        {
            HyperArmorStates[character] = new HyperArmorRuntimeState(category, role, mode, attackInstance);
            if (Debug(DebugHyperArmorLifecycle) && TryBeginDebugLog($"hyper-start:{character.GetInstanceID()}:{category}:{role}:{mode}", 1f))
            {
                Log.LogInfo($"Hyperarmor active for {SafeName(character)}: {category}, {role}, {mode}.");
            }
        }

        /// <summary>
        /// Only ends the state when the optional mode matches. The attack instance check applies
        /// only when both the stored and the given instance are non-null, so a null on either side
        /// ends hyperarmor no matter which attack set it.
        /// </summary>
        private static void EndHyperArmorForAttack(Character character, object attackInstance, HyperArmorMode? mode = null)
        {
            if (!HyperArmorStates.TryGetValue(character, out HyperArmorRuntimeState state))
            {
                return;
            }

            if (mode.HasValue && state.Mode != mode.Value)
            {
                return;
            }

            if (state.AttackInstance != null && attackInstance != null && state.AttackInstance != attackInstance)
            {
                return;
            }

            HyperArmorStates.Remove(character);
            if (Debug(DebugHyperArmorLifecycle) && TryBeginDebugLog($"hyper-end:{character.GetInstanceID()}:{state.Category}:{state.Role}:{state.Mode}", 1f))
            {
                Log.LogInfo($"Hyperarmor ended for {SafeName(character)}: {state.Category}, {state.Role}, {state.Mode}.");
            }
        }

        /// <summary>
        /// Tooltip values are computed for the local player and the Primary1 role. Staffs are
        /// handled before the category check, so they show a value even outside backstab
        /// categories. The result is false when stealth attributes are disabled or the item is
        /// ineligible, and the multiplier then stays 1.
        /// </summary>
        private static bool TryGetTooltipBackstabDamageMultiplier(ItemDrop.ItemData item, WeaponCategory category, out float multiplier, float otherModsFactor = 1f)
        {
            multiplier = 1f;
            if (!IsWeaponFeatureEnabled(category, ModFeature.StealthAttributes))
            {
                return false;
            }

            if (item?.m_shared == null || IsAbyssalHarpoon(item))
            {
                return false;
            }

            if (TryGetStaffConfig(item, out StaffConfig staffCfg))
            {
                multiplier = Mathf.Clamp(GetConfiguredStaffBackstabDamageMultiplier(staffCfg, Player.m_localPlayer) * otherModsFactor, 1f, 100f);
                return true;
            }

            if (!IsBackstabConfigCategory(category))
            {
                return false;
            }

            multiplier = GetConfiguredBackstabDamageMultiplier(Player.m_localPlayer, item, category, AttackRole.Primary1, otherModsFactor);
            // For these categories GetConfiguredBackstabDamageMultiplier returns the native item
            // bonus without the other-mods factor when stealth attributes are not applied, so the
            // factor is multiplied in here.
            if (IsSdwCategory(category) && !IsFeatureApplied(category, ModFeature.StealthAttributes))
            {
                multiplier *= otherModsFactor;
            }

            return true;
        }

        /// <summary>
        /// Global sneak factor, staff factor and sneak-skill factor are multiplied and clamped to 1
        /// through 100. For example 2 × 3 × 1 gives 6. A missing global entry falls back to 2.
        /// </summary>
        private static float GetConfiguredStaffBackstabDamageMultiplier(StaffConfig cfg, Character player = null)
        {
            if (cfg == null)
            {
                return 1f;
            }

            float globalMultiplier = GlobalSneakDamageMultiplier != null ? Mathf.Clamp(GlobalSneakDamageMultiplier.Value, 0f, 20f) : 2f;
            float cfgValue = Mathf.Clamp(cfg.BackstabDamageMultiplier.Value, 0f, 20f);
            float skillMultiplier = GetSneakBackstabSkillMultiplier(player);
            return Mathf.Clamp(globalMultiplier * cfgValue * skillMultiplier, 1f, 100f);
        }

        /// <summary>
        /// Linear scaling by sneak skill: base plus per-level times level. For example base 1, 0.01
        /// per level and level 50 give 1.5. A negative per-level value can lower the result, but
        /// never below 0. Returns 1 when scaling is off or there is no player.
        /// </summary>
        private static float GetSneakBackstabSkillMultiplier(Character player)
        {
            if (player == null || SneakDamageScalesWithSneakLevel == null || !SneakDamageScalesWithSneakLevel.Value)
            {
                return 1f;
            }

            float baseMultiplier = SneakDamageScaleBaseMultiplier != null ? Mathf.Clamp(SneakDamageScaleBaseMultiplier.Value, 0f, 20f) : 1f;
            float perSneakLevel = SneakDamageMultiplierPerSneakLevel != null ? Mathf.Clamp(SneakDamageMultiplierPerSneakLevel.Value, -1f, 1f) : 0f;
            float sneakLevel = 0f;
            // If reading the skill throws, the level stays 0 and the result falls back to the base
            // multiplier.
            try
            {
                sneakLevel = Mathf.Clamp(player.GetSkillLevel(Skills.SkillType.Sneak), 0f, 100f);
            }
            catch
            {
            }

            return Mathf.Clamp(baseMultiplier + perSneakLevel * sneakLevel, 0f, 100f);
        }

        /// <summary>
        /// The weapon's special cases are checked in order: grappling hook, abyssal harpoon (native
        /// bonus only), staff, then categories where stealth attributes are not configured or
        /// applied. Only the final path uses the per-role config, which is replaced by a jump, roll
        /// or running override when one matches, in that order. For example global 2 × role 1.5 ×
        /// skill 1 × other mods 1 gives 3. The result is clamped to 1 through 100.
        /// </summary>
        private static float GetConfiguredBackstabDamageMultiplier(Character player, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role, float otherModsFactor = 1f)
        {
            if (!IsWeaponFeatureEnabled(category, ModFeature.StealthAttributes))
            {
                // With the feature off the item's own backstab bonus is used unchanged, or 1
                // without item data.
                return weapon?.m_shared?.m_backstabBonus ?? 1f;
            }

            if (IsGrapplingHook(weapon))
            {
                float globalMultiplier = GlobalSneakDamageMultiplier != null ? Mathf.Clamp(GlobalSneakDamageMultiplier.Value, 0f, 20f) : 2f;
                float hookMultiplier = Mathf.Clamp(GrapplingHookSneakDamageMultiplier != null ? GrapplingHookSneakDamageMultiplier.Value : 1f, 0f, 20f);
                return Mathf.Clamp(globalMultiplier * hookMultiplier * GetSneakBackstabSkillMultiplier(player) * otherModsFactor, 1f, 100f);
            }

            if (weapon != null && IsAbyssalHarpoon(weapon))
            {
                return Mathf.Clamp(weapon.m_shared != null ? weapon.m_shared.m_backstabBonus : 1f, 1f, 100f);
            }

            if (TryGetStaffConfig(weapon, out StaffConfig staffCfg))
            {
                return Mathf.Clamp(GetConfiguredStaffBackstabDamageMultiplier(staffCfg, player) * otherModsFactor, 1f, 100f);
            }

            if (!IsBackstabConfigCategory(category) || !IsFeatureApplied(category, ModFeature.StealthAttributes))
            {
                // SDW categories keep the item's native bonus, while other unconfigured categories
                // get the vanilla default scaled by the other-mods factor.
                return IsSdwCategory(category)
                    ? weapon?.m_shared?.m_backstabBonus ?? 1f
                    : DefaultVanillaBackstabDamageMultiplier(category) * otherModsFactor;
            }

            float roleValue = GetRoleMultiplier(BackstabDamageMultipliers, category, role, DefaultGooBackstabDamageMultiplier(category));
            float globalSneakMultiplier = GlobalSneakDamageMultiplier != null ? Mathf.Clamp(GlobalSneakDamageMultiplier.Value, 0f, 20f) : 2f;
            float skillSneakMultiplier = GetSneakBackstabSkillMultiplier(player);
            if (player != null && TryGetJumpAttackBackstabDamageMultiplier(player, category, out float jumpBackstabMultiplier))
            {
                roleValue = jumpBackstabMultiplier;
            }
            else if (player != null && TryGetRollAttackBackstabDamageMultiplier(player, category, out float rollBackstabMultiplier))
            {
                roleValue = rollBackstabMultiplier;
            }
            else if (player != null && TryGetRunningAttackBackstabDamageMultiplier(player, category, out float runningBackstabMultiplier))
            {
                roleValue = runningBackstabMultiplier;
            }

            return Mathf.Clamp(
                globalSneakMultiplier *
                Mathf.Clamp(roleValue, 0f, 20f) *
                skillSneakMultiplier *
                otherModsFactor,
                1f,
                100f);
        }

        /// <summary>
        /// Writes the configured backstab multiplier into a melee hit and reports whether it is
        /// above 1. Ranged hits are not rewritten, since their bonus is set when the projectile is
        /// spawned; only that value is checked.
        /// </summary>
        private static bool SetOutgoingSneakMultiplier(Character attacker, HitData hit)
        {
            Character player;
            if (!TryGetPlayerCombatant(attacker, out player))
            {
                return false;
            }

            ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
            WeaponCategory category = ResolveActiveAttackCategory(player, weapon);
            if (!IsWeaponFeatureEnabled(category, ModFeature.StealthAttributes))
            {
                return false;
            }

            if (hit.m_ranged)
            {
                return hit.m_backstabBonus > 1f;
            }

            if (weapon != null && IsAbyssalHarpoon(weapon))
            {
                return false;
            }

            // Staffs qualify even outside backstab categories; the staff config found here is not
            // used further because the multiplier lookup looks it up again.
            if (!IsBackstabConfigCategory(category) && !TryGetStaffConfig(weapon, out StaffConfig directStaffCfg))
            {
                return false;
            }

            AttackRole role = GetCurrentAttackRole(player, category);
            hit.m_backstabBonus = GetConfiguredBackstabDamageMultiplier(player, weapon, category, role, GetOtherModsSneakFactor(player));
            return hit.m_backstabBonus > 1f;
        }

        /// <summary>
        /// Sets the backstab multiplier on a newly spawned projectile, and on the originating hit
        /// data when there is one, so both carry the same value. An inherited hit keeps its
        /// existing bonus instead. The other-mods sneak factor is only applied when originating hit
        /// data exists.
        /// </summary>
        private static void ApplyProjectileBackstabDamageMultiplierIfConfigured(Projectile projectileInstance, Character owner, HitData originalHitData, ItemDrop.ItemData weapon)
        {
            Character player;
            if (projectileInstance == null ||
                !TryGetPlayerCombatant(owner, out player) ||
                weapon?.m_shared == null ||
                IsAbyssalHarpoon(weapon))
            {
                return;
            }

            WeaponCategory category = ResolveActiveAttackCategory(player, weapon);
            if (!IsWeaponFeatureEnabled(category, ModFeature.StealthAttributes))
            {
                return;
            }

            bool backstabApplies =
                IsBackstabConfigCategory(category) ||
                TryGetStaffConfig(weapon, out _);

            if (!backstabApplies)
            {
                return;
            }

            if (TryKeepInheritedBackstabBonus(projectileInstance, player, originalHitData))
            {
                return;
            }

            AttackRole role = GetCurrentAttackRole(player, category);
            float otherModsFactor = originalHitData != null ? GetOtherModsSneakFactor(player) : 1f;
            float backstabMultiplier = GetConfiguredBackstabDamageMultiplier(player, weapon, category, role, otherModsFactor);

            projectileInstance.m_backstabBonus = backstabMultiplier;
            if (originalHitData != null)
            {
                originalHitData.m_backstabBonus = backstabMultiplier;
            }
        }

        /// <summary>
        /// The inherited bonus is kept only when this hit data is the one currently marked as
        /// inherited and no other-mods sneak factor is present. Otherwise the multiplier is
        /// recomputed.
        /// </summary>
        private static bool TryKeepInheritedBackstabBonus(Projectile projectile, Character player, HitData hitData)
        {
            if (hitData == null ||
                hitData != CurrentInheritedHitData ||
                TryGetOtherModsSneakFactor(player, out _))
            {
                return false;
            }

            projectile.m_backstabBonus = hitData.m_backstabBonus;
            return true;
        }

        /// <summary>
        /// Prefers the category recorded for the current hit origin. Next comes the category stored
        /// with the attacker's attack state, but only while that state's attack instance is the one
        /// now running. Otherwise the held weapon is classified. Any exception in the state lookup
        /// falls back to that classification.
        /// </summary>
        private static WeaponCategory ResolveActiveAttackCategory(Character attacker, ItemDrop.ItemData weapon)
        {
            if (attacker != null &&
                TryGetCurrentHitOrigin(attacker, out AttackRuntimeState origin))
            {
                return origin.Category;
            }

            WeaponCategory category = ClassifyWeaponForAttackContext(attacker, weapon, null);
            if (attacker == null)
            {
                return category;
            }

            try
            {
                if (AttackStates.TryGetValue(attacker, out AttackRuntimeState state))
                {
                    object currentAttack = GetCurrentAttackInstance(attacker);
                    if (state.AttackInstance != null && currentAttack != null && state.AttackInstance == currentAttack)
                    {
                        return state.Category;
                    }
                }

                return category;
            }
            catch
            {
            }

            return category;
        }

        /// <summary>
        /// For PvP-like hits by a player, lifts a damage roll to its maximum by multiplying damage
        /// and push force by maximum over rolled value. For example a maximum of 40 with a roll of
        /// 20 doubles both. The factor is clamped to 0 through 10, and a factor of about 1 changes
        /// nothing. Failures inside the calculation are swallowed and the hit is left as it was.
        /// </summary>
        private static void ApplyAlwaysMaxDamageInPvpIfNeeded(Character victim, Character attacker, HitData hit)
        {
            Character player;
            if (!WeaponModifiersActive ||
                AlwaysDoMaxDamageInPvp == null ||
                !AlwaysDoMaxDamageInPvp.Value ||
                victim == null ||
                !TryGetPlayerCombatant(attacker, out player) ||
                hit == null ||
                attacker == victim ||
                !IsPvpLikeTarget(victim))
            {
                return;
            }

            ItemDrop.ItemData attackerWeapon = GetCurrentWeapon(player);
            WeaponCategory attackerCategory = ResolveActiveAttackCategory(player, attackerWeapon);
            if (!IsWeaponFeatureEnabled(attackerCategory, ModFeature.Damage) ||
                !IsWeaponFeatureEnabled(attackerCategory, ModFeature.Pvp))
            {
                return;
            }

            int playerId = player.GetInstanceID();
            bool usedLatestOulOnlineRoll = false;
            SkillRollState rollState;
            if (!HitSkillRolls.TryGetValue(hit, out rollState))
            {
                // Melee hits need a roll recorded for this exact hit, while ranged hits fall back
                // to the roll captured at spawn and to the most recent skill roll.
                if (!hit.m_ranged)
                {
                    return;
                }

                rollState = CurrentSpawnedSkillRoll;
                // The most recent roll is only used when an area roll is tracked with a different
                // sequence number, it belongs to this player, and it is positive and finite, so
                // the division below is defined.
                usedLatestOulOnlineRoll = CurrentAoeRollTracked &&
                    SkillRollSequence != CurrentAoeRollSequence &&
                    LastSkillRollCharacterId == playerId &&
                    LastSkillRoll > 0f &&
                    !float.IsInfinity(LastSkillRoll);
            }

            // A roll made by another character is discarded so one player's roll never scales
            // another's hit.
            if (rollState != null && rollState.CharacterId != playerId)
            {
                rollState = null;
            }

            if (rollState == null && !usedLatestOulOnlineRoll)
            {
                return;
            }

            try
            {
                float multiplier = 1f;
                if (rollState != null)
                {
                    multiplier *= rollState.Max / rollState.Roll;
                }

                if (usedLatestOulOnlineRoll)
                {
                    float skillMaximum = GetCombatSkillMaximum(player, LastSkillRollSkill);
                    if (skillMaximum > 0f)
                    {
                        multiplier *= skillMaximum / LastSkillRoll;
                    }
                }

                multiplier = Mathf.Clamp(multiplier, 0f, 10f);
                if (Mathf.Approximately(multiplier, 1f))
                {
                    return;
                }

                hit.m_damage.Modify(multiplier);
                hit.m_pushForce *= multiplier;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks whether the damage feature is on, using Magic as the category when the damage
        /// comes from a staff spawn, while the calibration itself still uses the resolved category
        /// and role. A direct-attack staff source then applies its own damage multiplier, clamped
        /// to 0 through 10, on top of the calibration.
        /// </summary>
        private static void ApplyOutgoingDamageAndPvpCalibration(Character victim, Character attacker, HitData hit)
        {
            if (attacker == null || !UsesPlayerCombatRules(attacker) || hit == null)
            {
                return;
            }

            ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
            WeaponCategory category = ResolveActiveAttackCategory(attacker, weapon);
            WeaponCategory featureCategory = TryGetCurrentStaffSpawnOrigin(attacker, out _) ? WeaponCategory.Magic : category;

            if (!IsWeaponFeatureEnabled(featureCategory, ModFeature.Damage))
            {
                return;
            }

            AttackRole role = GetCurrentAttackRole(attacker, category);
            CategoryConfig cfg = GetConfig(category);

            ApplyOutgoingAttackDamageCalibration(attacker, hit, category, role, cfg);
            if (TryGetDamageSourceStaffConfig(attacker, out StaffConfig sourceStaffCfg) &&
                sourceStaffCfg.DirectAttack &&
                sourceStaffCfg.DamageMultiplier != null)
            {
                float staffMultiplier = Mathf.Clamp(sourceStaffCfg.DamageMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(staffMultiplier, 1f))
                {
                    hit.m_damage.Modify(staffMultiplier);
                }
            }
        }

        /// <summary>
        /// Chooses one damage curve per hit. Player-on-PvP-target hits use the attacker's category
        /// and role, PvP summon hits use Magic/Primary1, and everything else goes to the incoming
        /// PvE curve. Only the PvP paths can return true; a hit that is a share of an already
        /// curved hit returns false without a second curve.
        /// </summary>
        private static bool ApplyAlternateDamageCurveAfterConditionalBonusesIfNeeded(Character victim, Character attacker, HitData hit, ref HitMetadataRecord outgoing)
        {
            if (victim == null || hit == null)
            {
                return false;
            }

            Character player;
            if (TryGetPlayerCombatant(attacker, out player) && IsPvpLikeTarget(victim) && player != victim)
            {
                if (IsShareOfCurvedHit(victim, player)) return false;
                ItemDrop.ItemData weapon = GetCurrentWeapon(player);
                WeaponCategory category = ResolveActiveAttackCategory(player, weapon);
                AttackRole role = GetCurrentAttackRole(player, category);
                return ApplyPvpAlternateDamageCurveIfNeeded(victim, player, hit, category, role, ref outgoing);
            }

            StaffSpawnOrigin magicOrigin;
            if (IsPvpSummonHit(victim, attacker, out magicOrigin))
            {
                return ApplyPvpAlternateDamageCurveIfNeeded(victim, attacker, hit, WeaponCategory.Magic, AttackRole.Primary1, ref outgoing);
            }

            ApplyIncomingPveDamageCurveIfNeeded(victim, attacker, hit, ref outgoing);
            return false;
        }

        /// <summary>
        /// Treats the hit as a share while a curved-hit share is in progress. Otherwise, when the
        /// attacker has no current hit origin, it scans the received player hits from newest to
        /// oldest and counts the hit as a share if any of them was dealt by this victim.
        /// </summary>
        private static bool IsShareOfCurvedHit(Character victim, Character attacker)
        {
            if (CurvedHitShareDepth > 0) return true;
            AttackRuntimeState ignored;
            if (ReceivedPlayerHitCount == 0 || TryGetCurrentHitOrigin(attacker, out ignored)) return false;
            for (int i = ReceivedPlayerHitCount - 1; i >= 0; i--)
            {
                HitData received = ReceivedPlayerHits[i];
                if (received != null && GetAttacker(received) == victim) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the curve parameters into the outgoing metadata. Missing metadata is only rented
        /// for status ticks that can be delivered to the victim. Existing metadata is only filled
        /// when it already carries a flank or counter bonus, roll stagger damage, or the hit is a
        /// status tick. Otherwise nothing is recorded.
        /// </summary>
        private static void RecordDamageCurve(Character victim, ref HitMetadataRecord outgoing, bool statusTicks,
            float input, float anchor, float exponent, float minimum, float maximum)
        {
            if (outgoing == null)
            {
                if (!statusTicks || !CanDeliverHitMetadata(victim)) return;
                outgoing = RentHitMetadata();
            }
            else if ((outgoing.Bonuses & (HitBonuses.Flank | HitBonuses.Counter)) == 0 && !statusTicks && !outgoing.HasRollStaggerDamage)
            {
                return;
            }
            outgoing.Sections |= HitSections.Curve;
            outgoing.CurveInput = input;
            outgoing.CurveAnchor = anchor;
            outgoing.CurveExponent = exponent;
            outgoing.CurveMinimum = minimum;
            outgoing.CurveMaximum = maximum;
        }
    }
}
