/*
 * Works out how blocking with shields, staffs and other weapons behaves: block-break threshold
 * multipliers, PvP guard detection, souls-like guard stagger and stamina costs, per-damage-type
 * damage taken on blocked hits, and knockback while blocking. Most getters use the same lookup
 * order (shield type config, then staff block config, then weapon category extras) and then fold
 * in clamped global multipliers. A Harmony transpiler rewrites the native block routine so that
 * PrepareBlockStaminaCost runs just before its stamina-drain branch and FinalizeBlockStaminaCost
 * replaces both SEMan.ModifyBlockStaminaUsage calls. The two share per-block data through
 * CurrentBlockAttack. If the IL does not have the expected shape, the rewrite is skipped and
 * BlockStaminaCostsAvailable stays false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the factor applied to the block-break threshold, or a neutral 1 when blocking is
        /// off for the item, the weapon is ignored or shared data is missing. The per-item value is
        /// scaled by the global multiplier. For PvP guard hits it is also scaled by the item's PvP
        /// value and the global PvP multiplier. The result is clamped to [0.05,
        /// MaxBlockBreakThresholdMultiplier]. Example: shield 1.5 with global 2 and no PvP gives 3
        /// before the final clamp.
        /// </summary>
        private static float GetConfiguredBlockBreakThresholdMultiplier(ItemDrop.ItemData blocker, Character attacker = null, Character victim = null)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
            {
                return 1f;
            }

            if (IsWeaponIgnored(blocker))
            {
                return 1f;
            }

            if (blocker?.m_shared == null)
            {
                return 1f;
            }

            float threshold;
            // Starts at 1 so that a weapon category without block extras leaves PvP hits unscaled
            // by a per-item PvP factor.
            float pvpThreshold = 1f;

            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                ShieldTypeBlockConfig shieldConfig = GetShieldTypeBlockConfig(blocker);
                threshold = shieldConfig.BlockBreakThresholdMultiplier.Value;
                pvpThreshold = shieldConfig.PvpBlockBreakThresholdMultiplier.Value;
            }
            else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                threshold = staffConfig.BlockBreakThresholdMultiplier.Value;
                pvpThreshold = staffConfig.PvpBlockBreakThresholdMultiplier.Value;
            }
            else
            {
                // Items that are neither shields nor configured staffs fall back to their weapon
                // category config. Extras are looked up through WeaponGuardExtrasCategory, so
                // grappling hooks read the Other extras.
                WeaponCategory category = ClassifyWeaponForEquipmentContext(blocker);
                threshold = GetConfig(category).GetBlockBreakThresholdMultiplier();
                if (TryGetWeaponBlockExtras(WeaponGuardExtrasCategory(category), out WeaponBlockExtraConfig extras))
                {
                    pvpThreshold = extras.PvpBlockBreakThresholdMultiplier.Value;
                }
            }

            // The global value is clamped to the same range as the final result, and a missing
            // entry counts as 1.
            threshold *= GlobalBlockBreakThresholdMultiplier != null
                ? Mathf.Clamp(GlobalBlockBreakThresholdMultiplier.Value, 0.05f, MaxBlockBreakThresholdMultiplier)
                : 1f;

            // PvP factors stack on the PvE result rather than replace it. Example: item 2, global
            // 1, item PvP 0.5 and global PvP 0.5 give 2 × 1 × 0.5 × 0.5 = 0.5.
            if (IsPvpGuardHit(blocker, attacker, victim))
            {
                threshold *= pvpThreshold;
                threshold *= GlobalPvpBlockBreakThresholdMultiplier != null
                    ? Mathf.Clamp(GlobalPvpBlockBreakThresholdMultiplier.Value, 0.05f, MaxBlockBreakThresholdMultiplier)
                    : 1f;
            }

            // The lower bound of 0.05 keeps the threshold positive, which matters because
            // ComputeSoulsLikeBlockStaminaCostForIncomingHit divides by it.
            return Mathf.Clamp(threshold, 0.05f, MaxBlockBreakThresholdMultiplier);
        }

        /// <summary>
        /// True only when every gate passes. Blocking and PvP must both be enabled for the item,
        /// the weapon not ignored, PvP damage modifiers on, the attacker under player combat rules,
        /// and the victim non-null, PvP-like and distinct from the attacker. PvP must also be
        /// applied to the item's guard category. The m_shared null check sits before
        /// IsWeaponGuardPvpApplied, which reads m_shared without a guard.
        /// </summary>
        private static bool IsPvpGuardHit(ItemDrop.ItemData blocker, Character attacker, Character victim)
        {
            return IsItemFeatureEnabled(blocker, ModFeature.Blocking)
                && IsItemFeatureEnabled(blocker, ModFeature.Pvp)
                && !IsWeaponIgnored(blocker)
                && blocker?.m_shared != null
                && EnablePvpDamageModifiers.Value
                && UsesPlayerCombatRules(attacker)
                && victim != null
                && IsPvpLikeTarget(victim)
                && attacker != victim
                && IsWeaponGuardPvpApplied(blocker);
        }

        /// <summary>
        /// Shields and items with a staff block config count at once. Other weapons count only if
        /// PvP is applied to their guard extras category.
        /// </summary>
        private static bool IsWeaponGuardPvpApplied(ItemDrop.ItemData blocker)
        {
            return blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                || TryGetStaffBlockConfig(blocker, out _)
                || IsFeatureApplied(WeaponGuardExtrasCategory(ClassifyWeaponForEquipmentContext(blocker)), ModFeature.Pvp);
        }

        /// <summary>
        /// Maps GrapplingHook to Other, so grappling hooks share the Other category's guard extras
        /// and PvP flag. Every other category maps to itself.
        /// </summary>
        private static WeaponCategory WeaponGuardExtrasCategory(WeaponCategory category)
        {
            return category == WeaponCategory.GrapplingHook
                ? WeaponCategory.Other
                : category;
        }

        /// <summary>
        /// Only shields carry a PvP parry stagger multiplier. Other items and non-PvP hits get 1,
        /// and the shield value is clamped to [0, 10].
        /// </summary>
        private static float GetConfiguredPvpParryStaggerTakenMultiplier(ItemDrop.ItemData blocker, Character attacker, Character victim)
        {
            if ((blocker?.m_shared == null) || (blocker.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield))
            {
                return 1f;
            }

            return !IsPvpGuardHit(blocker, attacker, victim)
                ? 1f
                : Mathf.Clamp(GetShieldTypeBlockConfig(blocker).PvpParryStaggerTakenMultiplier.Value, 0f, 10f);
        }

        /// <summary>
        /// Counts as a native timed block only if the item's timed block bonus is above 1 and the
        /// humanoid's block timer is neither -1 nor at or above 0.25.
        /// </summary>
        private static bool IsNativeTimedBlock(Humanoid blocker, ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            float time = HumanoidBlockTimerRef.Invoke(blocker);
            return item.m_shared.m_timedBlockBonus > 1f
                && time != -1f
                && time < 0.25f;
        }

        /// <summary>
        /// Finds the block state whose stagger this damage belongs to, or returns null. Victims
        /// outside player combat rules always get null.
        /// </summary>
        private static BlockAttackPatchState GetGuardedStagger(Character victim, HitData hit)
        {
            if (!UsesPlayerCombatRules(victim))
            {
                return null;
            }

            // With no hit, the current block attack is used only if it belongs to this victim and
            // its own stagger has not been seen yet.
            if (hit == null)
            {
                BlockAttackPatchState active = CurrentBlockAttack;
                // The object casts make these reference comparisons, bypassing Unity's overloaded
                // equality on engine objects.
                return active == null || active.OwnStaggerSeen || (object)active.Blocker != victim
                    ? null
                    : active;
            }

            // With a hit, the state stored for that hit in HeldBlockHits must belong to the
            // victim.
            return HeldBlockHits.TryGetValue(hit, out BlockAttackPatchState held)
                && (object)held.Blocker == victim
                ? held
                : null;
        }

        /// <summary>
        /// Chooses how a guard stagger is handled. It returns None without a souls-like guard and
        /// Skip when a hit is supplied or the blocker can still absorb it. It returns
        /// StoppedByHyperArmor when active hyper armor zeroes the incoming stagger. Otherwise it
        /// opens a hyper-armor stagger scope through the ref parameter, raises damage and returns
        /// Exhaust.
        /// </summary>
        private static SoulsLikeGuardStagger HandleSoulsLikeGuardStagger(
            HitData hit,
            BlockAttackPatchState guard,
            ref float damage,
            ref HyperArmorStaggerHitScopeState scope)
        {
            if (guard == null || !guard.SoulsLikeGuard)
            {
                return SoulsLikeGuardStagger.None;
            }

            if (hit != null)
            {
                return SoulsLikeGuardStagger.Skip;
            }

            Humanoid blocker = guard.Blocker;
            // Only a blocker with no stamina left and a positive stagger damage factor is
            // staggered through this path.
            if (((Character)blocker).HaveStamina()
                || ((Character)blocker).m_staggerDamageFactor <= 0f)
            {
                return SoulsLikeGuardStagger.Skip;
            }

            Character stunAttacker = GetAttacker(guard.Hit);
            // The hyper-armor check reads its configuration inside the blocker's current weapon
            // profile scope. The using block closes that scope before the stagger scope is opened.
            using (WeaponProfileConfigScope blockerWeaponScope = EnterWeaponProfileConfigScope(GetCurrentWeapon(blocker)))
            {
                if (TryGetActiveHyperArmor(
                        (Character)blocker,
                        out WeaponCategory hyperCategory,
                        out AttackRole hyperRole,
                        out var hyperArmorState)
                    && GetIncomingHyperArmorStaggerMultiplier(
                        hyperArmorState,
                        hyperCategory,
                        hyperRole,
                        IsPvpHyperArmorHit(blocker, stunAttacker)) <= 0f)
                {
                    return SoulsLikeGuardStagger.StoppedByHyperArmor;
                }
            }

            // scope is a ref parameter, so the caller receives the opened stagger scope, its
            // duration candidate and the stored meter value.
            scope = BeginHyperArmorStaggerHit(
                blocker, stunAttacker, IsQualifyingFlankHit(guard.Hit));
            MarkHyperArmorBarBreak(blocker);
            scope.DurationState = BeginPvpStaggerDurationCandidate(
                blocker, stunAttacker, guard.Hit);
            // The stagger meter value before this hit is recorded and flagged for restoring, so
            // that value can be put back afterwards.
            scope.RestoreStaggerMeter = true;
            scope.StaggerMeterBefore = CharacterStaggerDamageRef.Invoke((Character)blocker);
            // Damage is raised to at least max health × stagger damage factor × 10. Example: max
            // health 100 and factor 0.4 give a floor of 400, while a larger incoming damage is
            // kept.
            damage = Mathf.Max(
                damage,
                ((Character)blocker).GetMaxHealth() * ((Character)blocker).m_staggerDamageFactor * 10f);
            return SoulsLikeGuardStagger.Exhaust;
        }

        /// <summary>
        /// Stamina a souls-like block costs for an incoming hit. Stagger power is scaled by one
        /// minus block quality, then divided by the block-break threshold. Missing player, item
        /// data or hit, or a hit with no stagger power, cost 0.
        /// </summary>
        private static float ComputeSoulsLikeBlockStaminaCostForIncomingHit(Humanoid player, ItemDrop.ItemData blocker, HitData hit, Character attacker)
        {
            if (player == null || blocker?.m_shared == null || hit == null)
            {
                return 0f;
            }

            // A negative stagger multiplier counts as 0, so such a hit yields no stagger power and
            // costs nothing.
            float staggerPower = Mathf.Max(0f, hit.m_damage.GetTotalStaggerDamage() * Mathf.Max(0f, hit.m_staggerMultiplier));
            if (staggerPower <= 0f)
            {
                return 0f;
            }

            // The base rate is clamped to [0, 1] and then scaled by a global multiplier clamped to
            // [0, 10]. The combined rate can therefore exceed 1 until block quality is clamped.
            float configuredRate = Mathf.Clamp(
                GetConfiguredSoulsLikeBlockStaminaBaseRate(blocker),
                0f,
                1f);
            configuredRate *=
                GlobalSoulsLikeBlockStaminaBaseRateMultiplier != null
                    ? Mathf.Clamp(GlobalSoulsLikeBlockStaminaBaseRateMultiplier.Value, 0f, 10f)
                    : 1f;
            float effectiveArmor = Mathf.Max(
                0f,
                GetEffectiveBlockArmorForSoulsLikeBlockStamina(player, blocker));
            // The threshold is computed with the player as victim, so PvP threshold factors apply
            // when IsPvpGuardHit holds.
            float breakThreshold = GetConfiguredBlockBreakThresholdMultiplier(
                blocker,
                attacker,
                player);
            // Example: rate 0.3 and armor 200 give quality 0.3 + 0.2 - 0.05 = 0.45, so 55% of
            // stagger power is charged. With stagger power 40 and threshold 2, the cost is 40 ×
            // 0.55 / 2 = 11.
            float blockQuality = Mathf.Clamp01(
                configuredRate + effectiveArmor / 1000f - 0.05f);
            float powerStaminaRate = Mathf.Max(0f, 1f - blockQuality);

            return Mathf.Max(
                0f,
                staggerPower * powerStaminaRate / Mathf.Max(0.05f, breakThreshold));
        }

        /// <summary>
        /// Block power at the player's blocking skill factor. On a native timed block it is
        /// multiplied by the item's timed block bonus and adjusted by status effects, and it is
        /// floored at 0.
        /// </summary>
        private static float GetEffectiveBlockArmorForSoulsLikeBlockStamina(
            Humanoid player,
            ItemDrop.ItemData blocker)
        {
            if (player == null || blocker?.m_shared == null)
            {
                return 0f;
            }

            float blockSkill = ((Character)player).GetSkillFactor(Skills.SkillType.Blocking);
            float armor = blocker.GetBlockPower(blockSkill);
            if (IsNativeTimedBlock(player, blocker))
            {
                armor *= blocker.m_shared.m_timedBlockBonus;
                ((Character)player).GetSEMan().ModifyTimedBlockBonus(ref armor);
            }

            return Mathf.Max(0f, armor);
        }

        /// <summary>
        /// Reads the souls-like stamina mode flag. It returns false if any gate fails or the weapon
        /// category has no block extras. Unlike the threshold lookup, the category is passed to
        /// TryGetWeaponBlockExtras without the WeaponGuardExtrasCategory mapping.
        /// </summary>
        private static bool UseSoulsLikeBlockStaminaMode(ItemDrop.ItemData blocker)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
            {
                return false;
            }

            if (IsWeaponIgnored(blocker))
            {
                return false;
            }

            if (blocker?.m_shared == null)
            {
                return false;
            }

            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                return GetShieldTypeBlockConfig(blocker).SoulsLikeBlockStaminaMode.Value;
            }

            if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                return staffConfig.SoulsLikeBlockStaminaMode.Value;
            }

            return TryGetWeaponBlockExtras(ClassifyWeaponForEquipmentContext(blocker), out WeaponBlockExtraConfig config)
                && config.SoulsLikeBlockStaminaMode.Value;
        }

        /// <summary>
        /// Uses the same shield, staff, weapon lookup as the other getters but checks no feature or
        /// ignore gate. Missing data or missing extras give 1, and the result is clamped to [0, 1].
        /// </summary>
        private static float GetConfiguredSoulsLikeBlockStaminaBaseRate(ItemDrop.ItemData blocker)
        {
            if (blocker?.m_shared == null)
            {
                return 1f;
            }

            float rate;
            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                rate = GetShieldTypeBlockConfig(blocker).SoulsLikeBlockStaminaBaseRate.Value;
            }
            else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                rate = staffConfig.SoulsLikeBlockStaminaBaseRate.Value;
            }
            else
            {
                rate = TryGetWeaponBlockExtras(
                    ClassifyWeaponForEquipmentContext(blocker),
                    out WeaponBlockExtraConfig config)
                        ? config.SoulsLikeBlockStaminaBaseRate.Value
                        : 1f;
            }

            return Mathf.Clamp(rate, 0f, 1f);
        }

        /// <summary>
        /// Same gates and lookup as UseSoulsLikeBlockStaminaMode, reading the SoulsLikeBlockBreak
        /// flag instead.
        /// </summary>
        private static bool UseSoulsLikeBlockBreak(ItemDrop.ItemData blocker)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
            {
                return false;
            }

            if (IsWeaponIgnored(blocker))
            {
                return false;
            }

            if (blocker?.m_shared == null)
            {
                return false;
            }

            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                return GetShieldTypeBlockConfig(blocker).SoulsLikeBlockBreak.Value;
            }

            if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                return staffConfig.SoulsLikeBlockBreak.Value;
            }

            return TryGetWeaponBlockExtras(
                    ClassifyWeaponForEquipmentContext(blocker),
                    out WeaponBlockExtraConfig config)
                && config.SoulsLikeBlockBreak.Value;
        }

        /// <summary>
        /// Picks the per-item damage-taken config, or null when no local multipliers apply. Shield
        /// type configs are matched by reference to tower and medium, and any other shield type
        /// config falls through to the buckler entries.
        /// </summary>
        private static BlockedHitDamageTakenConfig GetLocalDamageTakenOnBlockedHitConfig(ItemDrop.ItemData blocker)
        {
            if (blocker?.m_shared == null)
            {
                return null;
            }

            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                ShieldTypeBlockConfig shieldConfig = GetShieldTypeBlockConfig(blocker);
                if (shieldConfig == ShieldTowerBlockConfig)
                {
                    return ShieldTowerDamageTakenOnBlockedHit;
                }

                if (shieldConfig == ShieldMediumBlockConfig)
                {
                    return ShieldMediumDamageTakenOnBlockedHit;
                }

                return ShieldBucklerDamageTakenOnBlockedHit;
            }

            // Staffs are matched by prefab name. Other weapons get a local config only when
            // overwrite is enabled for their category and an entry exists.
            if (TryGetStaffConfig(blocker, out StaffConfig staffConfig)
                && StaffDamageTakenOnBlockedHitConfigs.TryGetValue(staffConfig.PrefabName, out BlockedHitDamageTakenConfig staffLocalConfig))
            {
                return staffLocalConfig;
            }

            WeaponCategory category = ClassifyWeaponForEquipmentContext(blocker);
            return IsSdwConfigOverwriteEnabled(category)
                && WeaponDamageTakenOnBlockedHitConfigs.TryGetValue(category, out BlockedHitDamageTakenConfig weaponLocalConfig)
                    ? weaponLocalConfig
                    : null;
        }

        /// <summary>
        /// Each side is clamped to [0, 20], a missing entry counts as 1, and the product is clamped
        /// again. Example: global 2 and local 15 give 30, clamped to 20, while no global and local
        /// 0.5 give 0.5.
        /// </summary>
        private static float ResolveBlockedHitDamageTakenMultiplier(ConfigEntry<float> global, ConfigEntry<float> local)
        {
            return Mathf.Clamp(
                (global != null ? Mathf.Clamp(global.Value, 0f, 20f) : 1f)
                    * (local != null ? Mathf.Clamp(local.Value, 0f, 20f) : 1f),
                0f,
                20f);
        }

        /// <summary>
        /// Scales each damage type of the hit in place. Calling it twice on the same hit multiplies
        /// the damage again.
        /// </summary>
        private static void ApplyDamageTakenOnBlockedHitMultipliers(ItemDrop.ItemData blocker, HitData hit)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
            {
                return;
            }

            if (hit == null || IsWeaponIgnored(blocker))
            {
                return;
            }

            BlockedHitDamageTakenConfig localConfig = GetLocalDamageTakenOnBlockedHitConfig(blocker);
            BlockedHitDamageTakenConfig globalConfig = GlobalDamageTakenOnBlockedHit;
            // With neither config the hit is untouched. If only one exists, the null-conditional
            // reads pass null for the other, which counts as 1.
            if (globalConfig == null && localConfig == null)
            {
                return;
            }

            hit.m_damage.m_damage *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Generic, localConfig?.Generic);
            hit.m_damage.m_blunt *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Blunt, localConfig?.Blunt);
            hit.m_damage.m_slash *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Slash, localConfig?.Slash);
            hit.m_damage.m_pierce *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Pierce, localConfig?.Pierce);
            hit.m_damage.m_chop *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Chop, localConfig?.Chop);
            hit.m_damage.m_pickaxe *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Pickaxe, localConfig?.Pickaxe);
            hit.m_damage.m_fire *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Fire, localConfig?.Fire);
            hit.m_damage.m_frost *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Frost, localConfig?.Frost);
            hit.m_damage.m_lightning *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Lightning, localConfig?.Lightning);
            hit.m_damage.m_poison *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Poison, localConfig?.Poison);
            hit.m_damage.m_spirit *= ResolveBlockedHitDamageTakenMultiplier(globalConfig?.Spirit, localConfig?.Spirit);
        }

        /// <summary>
        /// Knockback multiplier while blocking, 1 when blocking is off or the weapon is ignored. It
        /// is the item value times the global value, each clamped to [0, 20], with the product
        /// clamped again.
        /// </summary>
        private static float GetKnockbackTakenWhileBlockingMultiplier(ItemDrop.ItemData blocker)
        {
            if (!IsItemFeatureEnabled(blocker, ModFeature.Blocking))
            {
                return 1f;
            }

            if (IsWeaponIgnored(blocker))
            {
                return 1f;
            }

            // Without shared data only the global value applies, since no item config can be
            // looked up.
            if (blocker?.m_shared == null)
            {
                return GlobalKnockbackTakenWhileBlockingMultiplier == null
                    ? 1f
                    : Mathf.Clamp(GlobalKnockbackTakenWhileBlockingMultiplier.Value, 0f, 20f);
            }

            float multiplier;
            if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                ShieldTypeBlockConfig shieldConfig = GetShieldTypeBlockConfig(blocker);
                multiplier = Mathf.Clamp(shieldConfig.KnockbackTakenWhileBlockingMultiplier.Value, 0f, 20f);
            }
            else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staffConfig))
            {
                multiplier = Mathf.Clamp(staffConfig.KnockbackTakenWhileBlockingMultiplier.Value, 0f, 20f);
            }
            else
            {
                // A weapon category without block extras contributes 1, leaving only the global
                // factor.
                multiplier = TryGetWeaponBlockExtras(
                        ClassifyWeaponForEquipmentContext(blocker),
                        out WeaponBlockExtraConfig config)
                    ? Mathf.Clamp(config.KnockbackTakenWhileBlockingMultiplier.Value, 0f, 20f)
                    : 1f;
            }

            multiplier *= GlobalKnockbackTakenWhileBlockingMultiplier != null
                ? Mathf.Clamp(GlobalKnockbackTakenWhileBlockingMultiplier.Value, 0f, 20f)
                : 1f;

            return Mathf.Clamp(multiplier, 0f, 20f);
        }

        /// <summary>
        /// The left-hand item is preferred as the blocker, and the current weapon is used only when
        /// the left hand is empty.
        /// </summary>
        private static ItemDrop.ItemData GetActiveBlocker(Humanoid player)
        {
            if (player == null)
            {
                return null;
            }

            ItemDrop.ItemData leftItem = HumanoidLeftItemRef.Invoke(player);
            return leftItem ?? GetCurrentWeapon(player);
        }

        /// <summary>
        /// Returns "none" when the item or its shared data is missing, and "unnamed item" when the
        /// name is null.
        /// </summary>
        private static string SafeItemName(ItemDrop.ItemData item)
        {
            return item?.m_shared == null
                ? "none"
                : item.m_shared.m_name ?? "unnamed item";
        }

        /// <summary>
        /// Called by injected IL just before the native branch that picks the timed-block drain,
        /// receiving the timed flag already on the stack. Its result replaces that branch
        /// condition. When any gate fails it returns timedBlock unchanged, so native behaviour
        /// continues.
        /// </summary>
        private static bool PrepareBlockStaminaCost(bool timedBlock, Humanoid owner, Character attacker)
        {
            BlockAttackPatchState state = CurrentBlockAttack;
            ItemDrop.ItemData blocker = state?.ActiveBlocker;
            if (!BlockStaminaCostsAvailable
                || !WeaponModifiersActive
                || state == null
                || state.Blocker != owner
                || blocker?.m_shared == null
                || IsWeaponIgnored(blocker)
                || !IsItemFeatureEnabled(blocker, ModFeature.Blocking)
                || !TryGetBlockStaminaConfig(blocker, out BlockStaminaConfig config))
            {
                return timedBlock;
            }

            // Config values are read inside the blocker's weapon profile scope.
            using (EnterWeaponProfileConfigScope(blocker))
            {
                bool pvp = IsPvpGuardHit(blocker, attacker, state.Blocker);
                // Marks the cost as prepared and not yet consumed, so FinalizeBlockStaminaCost
                // applies the flat cost and parry factor exactly once for this block attack.
                state.StaminaCostPrepared = true;
                state.StaminaCostConsumed = false;
                state.StaminaFlatCost = Mathf.Clamp(config.FlatCost.Value, 0f, 1000f);
                // For a timed block the factor is the global parry rate times the item's parry
                // rate, each clamped to [0, 10], using the PvP variants on PvP guard hits.
                // Ordinary blocks get 1.
                state.StaminaParryFactor = timedBlock
                    ? Mathf.Clamp((pvp ? GlobalPvpParryStaminaConsumptionRate : GlobalParryStaminaConsumptionRate).Value, 0f, 10f)
                        * Mathf.Clamp((pvp ? config.PvpParryRate : config.ParryRate).Value, 0f, 10f)
                    : 1f;
                // Returning false sends the native code down its ordinary drain branch even for
                // timed blocks, since the parry discount now comes from StaminaParryFactor.
                return false;
            }
        }

        /// <summary>
        /// Stands in for both native ModifyBlockStaminaUsage calls and always runs the native
        /// modifier first. When a cost is prepared, the first call adds the flat cost and applies
        /// the parry factor, and later calls set staminaUse to 0. Example: native 10, flat 12 and
        /// factor 0.5 give (10 + 12) × 0.5 = 11.
        /// </summary>
        private static void FinalizeBlockStaminaCost(SEMan seman, float baseStamina, ref float staminaUse, bool minZero)
        {
            BlockAttackPatchState state = CurrentBlockAttack;
            seman.ModifyBlockStaminaUsage(baseStamina, ref staminaUse, minZero);
            if (state == null || !state.StaminaCostPrepared)
            {
                return;
            }

            if (state.StaminaCostConsumed)
            {
                staminaUse = 0f;
                return;
            }

            state.StaminaCostConsumed = true;
            staminaUse = (staminaUse + state.StaminaFlatCost) * state.StaminaParryFactor;
        }

        /// <summary>
        /// Rewrites the native block routine only if its IL matches one exact shape: a single
        /// m_blockStaminaDrain load inside the timed/normal drain branch, followed by exactly two
        /// ModifyBlockStaminaUsage calls. Otherwise it leaves the code as is.
        /// </summary>
        private static IEnumerable<CodeInstruction> BlockStaminaCostTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo prepare = FindMethod(typeof(ZendeTraPlugin), "PrepareBlockStaminaCost");
            MethodInfo finalize = FindMethod(typeof(ZendeTraPlugin), "FinalizeBlockStaminaCost");
            MethodInfo native = AccessTools.Method(
                typeof(SEMan),
                "ModifyBlockStaminaUsage",
                new[] { typeof(float), typeof(float).MakeByRefType(), typeof(bool) });
            int branch = -1;
            int drains = 0;
            int first = -1;
            int second = -1;
            int calls = 0;

            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldfld
                    && code[i].operand is FieldInfo field
                    && field.DeclaringType == typeof(Humanoid)
                    && field.Name == "m_blockStaminaDrain")
                {
                    ++drains;
                    // Expected shape: a local load, a brtrue to the perfect-drain load, and
                    // this.m_blockStaminaDrain times a local. A br then jumps to the store, and
                    // the perfect path loads this.m_perfectBlockStaminaDrain before that store.
                    // The label checks confirm both branch targets.
                    if (i >= 3
                        && i + 6 < code.Count
                        && code[i - 1].opcode == OpCodes.Ldarg_0
                        && (code[i - 2].opcode == OpCodes.Brtrue || code[i - 2].opcode == OpCodes.Brtrue_S)
                        && code[i - 3].IsLdloc()
                        && code[i + 1].IsLdloc()
                        && code[i + 2].opcode == OpCodes.Mul
                        && (code[i + 3].opcode == OpCodes.Br || code[i + 3].opcode == OpCodes.Br_S)
                        && code[i + 4].opcode == OpCodes.Ldarg_0
                        && code[i + 5].opcode == OpCodes.Ldfld
                        && code[i + 5].operand is FieldInfo perfectField
                        && perfectField.DeclaringType == typeof(Humanoid)
                        && perfectField.Name == "m_perfectBlockStaminaDrain"
                        && code[i + 6].IsStloc()
                        && code[i - 2].operand is Label zeroBranch
                        && code[i + 4].labels.Contains(zeroBranch)
                        && code[i + 3].operand is Label joinBranch
                        && code[i + 6].labels.Contains(joinBranch))
                    {
                        branch = i - 2;
                    }
                }

                // A third call would overwrite second and raise calls to 3, which fails the
                // availability check.
                if (native != null && code[i].Calls(native))
                {
                    if (calls == 0)
                    {
                        first = i;
                    }
                    else
                    {
                        second = i;
                    }

                    ++calls;
                }
            }

            // PrepareBlockStaminaCost also reads this flag, so a failed match disables the custom
            // costs at runtime as well.
            BlockStaminaCostsAvailable = prepare != null
                && finalize != null
                && drains == 1
                && branch >= 0
                && calls == 2
                && first > branch
                && second > first;
            if (!BlockStaminaCostsAvailable)
            {
                return SkipTranspiler(
                    code,
                    "BlockAttack: native stamina branches differ; flat block costs and parry stamina rates are unavailable. Native costs are retained.");
            }

            // Swapping only the opcode and operand keeps labels and blocks on these instructions.
            // The static finalize consumes the same stack as the instance call, with the SEMan
            // instance as its first argument.
            code[first].opcode = OpCodes.Call;
            code[first].operand = finalize;
            code[second].opcode = OpCodes.Call;
            code[second].operand = finalize;

            // The new first instruction takes over the branch's labels and exception blocks, so
            // any jump that targeted the branch now also runs the prepare call.
            CodeInstruction testerole = new CodeInstruction(OpCodes.Ldarg_0);
            testerole.labels.AddRange(code[branch].labels);
            testerole.blocks.AddRange(code[branch].blocks);
            code[branch].labels.Clear();
            code[branch].blocks.Clear();
            // The inserted code pushes this and the attacker argument after the timed flag, so
            // prepare's bool result feeds the original brtrue.
            code.InsertRange(
                branch,
                new[]
                {
                    testerole,
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Call, prepare)
                });
            return code;
        }

        /// <summary>
        /// Default global parry stamina rate: 0 when not recommended, otherwise 1 for PvP and 0.5
        /// for PvE.
        /// </summary>
        private static float DefaultGlobalParryStaminaRate(bool recommended, bool pvp)
        {
            return !recommended ? 0f : pvp ? 1f : 0.5f;
        }

        /// <summary>
        /// Default per-type parry rate is 1, except recommended bucklers, which get 0.8 in PvP and
        /// 0 in PvE.
        /// </summary>
        private static float DefaultTypeParryStaminaRate(
            bool recommended,
            bool pvp,
            bool buckler)
        {
            return recommended && buckler
                ? (pvp ? 0.8f : 0f)
                : 1f;
        }

        private static float DefaultBlockFlatCost(
            bool recommended,
            float typeCost)
        {
            // Outside recommended defaults the flat cost is 0, leaving only the native stamina
            // cost.
            return recommended ? typeCost : 0f;
        }

        // Keep recommended flat block costs roughly comparable across offhand tools.
        private static float RecommendedWeaponBlockFlatCost(WeaponCategory category)
        {
            // The listed categories get a recommended flat cost of 12, and every other category
            // gets 14.
            switch (category)
            {
                case WeaponCategory.TwoHandedSword:
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.Sledge:
                case WeaponCategory.SledgeAlt:
                case WeaponCategory.Pickaxe:
                case WeaponCategory.DualAxes:
                case WeaponCategory.DualWieldAxes:
                case WeaponCategory.DualWieldSwords:
                case WeaponCategory.DualWieldDaggers:
                case WeaponCategory.DualWieldClubs:
                case WeaponCategory.Atgeir:
                case WeaponCategory.DualKnives:
                case WeaponCategory.Bow:
                case WeaponCategory.Crossbow:
                case WeaponCategory.Magic:
                    return 12f;
                default:
                    return 14f;
            }
        }
    }
}
