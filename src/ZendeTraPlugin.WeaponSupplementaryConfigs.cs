/*
 * Binds the BepInEx configuration entries for staves and the extra per-category weapon settings on
 * the partial plugin class. AddDirectStaffConfig and AddUtilityStaffConfig each build one
 * StaffConfig from entries in that staff's own section and store it in StaffConfigs under the
 * prefab name. They then store that staff's stamina, block, blocked-hit and block-angle entries in
 * parallel dictionaries under the same key. BindWeaponSupplementaryConfigs first binds effect
 * entries for a category, then switches on it to fill plugin fields with running and jump attack,
 * movement-modifier and ranged settings. PvpCanBeParriedDescription builds the shared help text
 * for the PvP parry toggles.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Registers an attacking staff, marked by the true second argument. The positional
        /// StaffConfig arguments follow the key order shown. The AoeRadiusMultiplier slot holds an
        /// entry only when aoe is true, and the SpreadMultiplier slot only when accuracy is true;
        /// otherwise they and the two trailing slots are null.
        /// </summary>
        private void AddDirectStaffConfig(string prefabName, bool accuracy, bool aoe = false)
        {
            // Every entry below lands in the one section StaffSection returns, so all settings for
            // this staff sit together.
            string section = StaffSection(prefabName);
            // The recommended PvP values are computed once, so the same number is both the entry
            // default and the "recommended" text. The "0.###" format with InvariantCulture prints
            // 0.5 as "0.5" and 1 as "1" under any locale.
            float recommendedPvpDamageMultiplier = DefaultGooStaffPvpDamageMultiplier(prefabName);
            float recommendedPvpStaggerMultiplier = DefaultGooStaffPvpStaggerMultiplier(prefabName);
            // Chooses the PvP knockback default and its description together. Prefab names
            // accepted by IsValheim10NewStaffPrefabName get 1; all others get 0.
            bool hasValheim10Defaults = IsValheim10NewStaffPrefabName(prefabName);
            // Keyed by prefab name, so the block dictionaries filled below line up with this
            // entry. The parry entry's default and its description both call
            // DefaultGooPvpCanBeParried with Magic/Primary1, so the stated recommendation always
            // matches the bound default.
            StaffConfigs[prefabName] = new StaffConfig(
                prefabName,
                true,
                BindConfig(section, "DamageMultiplier", 1f, "General damage multiplier for this staff. 1 is vanilla/no-op."),
                BindConfig(section, "StaggerMultiplier", DefaultGooStaffStaggerMultiplier(prefabName), "General outgoing stagger multiplier for this staff. 1 is vanilla/no-op."),
                BindConfig(section, "AttackAnimationSpeedMultiplier", 1f, "Attack animation-speed multiplier for this staff. 1 is vanilla/no-op."),
                BindConfig(section, "EitrRateMultiplier", 1f, "Eitr-cost multiplier for this staff. 1 is vanilla/no-op."),
                BindConfig(section, "AttackStartNoiseMultiplier", 1f, "Multiplier for Valheim's AI aggro/noise radius when this staff attack starts. Stacks with GlobalAttackStartNoiseMultiplier. 1 is vanilla/no-op."),
                BindConfig(section, "AttackHitNoiseMultiplier", 1f, "Multiplier for Valheim's AI aggro/noise radius when this staff attack hits. Stacks with GlobalAttackHitNoiseMultiplier. 1 is vanilla/no-op."),
                BindConfig(section, "SneakDamageMultiplier", 1f, "Local sneak damage multiplier for this staff. Final tooltip/runtime sneak damage equals Global Sneak Damage Multiplier x this local value. 1 is the native/no-op local value; Set to vanilla (All) restores both this local value and the global multiplier to 1x."),
                BindConfig(section, "PvpDamageMultiplier", recommendedPvpDamageMultiplier, "PvP damage multiplier for this staff. Recommended default is " + recommendedPvpDamageMultiplier.ToString("0.###", CultureInfo.InvariantCulture) + "."),
                BindConfig(section, "PvpStaggerMultiplier", recommendedPvpStaggerMultiplier, "PvP stagger multiplier for this staff's own attacks. 0: they never fill another player's stagger bar or guard; summons are not affected. Server-authoritative when Sync config is On; recommended " + recommendedPvpStaggerMultiplier.ToString("0.###", CultureInfo.InvariantCulture) + ", vanilla 1."),
                BindConfig(section, "PvpCanBeParried", DefaultGooPvpCanBeParried(WeaponCategory.Magic, AttackRole.Primary1), PvpCanBeParriedDescription(DefaultGooPvpCanBeParried(WeaponCategory.Magic, AttackRole.Primary1), "this staff's attacks")),
                BindConfig(section, "PvpKnockbackForceMultiplier", hasValheim10Defaults ? 1f : 0f, hasValheim10Defaults ? "PvP knockback/push-force multiplier for this Valheim 1.0 staff. Recommended default is 1x so the newly added staff remains native/no-op." : "PvP knockback/push-force multiplier for this staff. Recommended default is 0."),
                BindConfig(section, "ProjectileSpeedMultiplier", 1f, "Projectile-speed multiplier for projectile-based attacks from this staff. It applies to Valheim's cloned projectile attack. 1 is vanilla/no-op."),
                aoe ? BindConfig(section, "AoeRadiusMultiplier", 1f, "AOE radius multiplier for this staff's projectile impact / spawned Aoe. GCO scales the native Projectile.m_aoe radius when present and the spawned Aoe/collider geometry as a fallback. 1 is vanilla/no-op.") : null,
                accuracy ? BindConfig(section, "SpreadMultiplier", DefaultGooStaffSpreadMultiplier(prefabName), IsStaffIceShardsPrefabName(prefabName) ? "Projectile spread multiplier for this staff. Recommended default for StaffIceShards is 0.5; 1 is vanilla/no-op; lower values reduce spread." : "Projectile spread multiplier for this staff. 1 is vanilla/no-op; lower values reduce spread.") : null,
                null,
                null);
            // Stamina cost, block settings, blocked-hit damage taken (false is passed for both
            // staff kinds) and block angle are bound after the StaffConfig, each under the same
            // prefab key and section.
            BindStaffBaseStaminaCost(section, prefabName);
            StaffBlockConfigs[prefabName] = BindStaffBlockConfig(section, prefabName);
            StaffDamageTakenOnBlockedHitConfigs[prefabName] = BindBlockedHitDamageTakenConfig(section, false);
            StaffEffectiveBlockAngleMultipliers[prefabName] = BindConfig(section, "EffectiveBlockAngleMultiplier", 1f, "Block angle multiplier while blocking with this staff. Valheim's default block sector is 180 degrees; 1 is vanilla/no-op.");
        }

        /// <summary>
        /// Registers a non-attacking staff, marked by the false second argument. The stagger, PvP
        /// stagger, parry, knockback, AOE and spread slots are always null here. The first
        /// multiplier slot holds the summon damage entry only when summon is true. The
        /// projectile-speed slot is filled only for reactiveProjectile, and the last two slots only
        /// for shield.
        /// </summary>
        private void AddUtilityStaffConfig(string prefabName, bool shield = false, bool summon = false, bool reactiveProjectile = false)
        {
            string section = StaffSection(prefabName);
            // Both name checks ignore case, so "staffskeleton" also counts as the skeleton staff
            // when choosing key names.
            bool isSkeleton = string.Equals(prefabName, "StaffSkeleton", StringComparison.OrdinalIgnoreCase);
            bool isSpiritCaller = string.Equals(prefabName, "StaffSpiritCaller", StringComparison.OrdinalIgnoreCase);
            // For example, StaffSkeleton gets the keys "SkeletonDamageMultiplier" and
            // "SkeletonPvpDamageMultiplier", while any other summoning staff gets
            // "SummonDamageMultiplier" and "SummonPvpDamageMultiplier". The summon PvP description
            // likewise names Dead Raiser skeletons only for the skeleton staff and Spirit Caller
            // animals otherwise.
            string summonKey = isSkeleton ? "Skeleton" : (isSpiritCaller ? "Summon" : "Summon");
            // For summon staves, the first multiplier slot, which direct staves use for the
            // staff's own damage, carries the damage multiplier for the summoned creatures. Its
            // PvP counterpart sits in the PvP damage slot.
            StaffConfigs[prefabName] = new StaffConfig(
                prefabName,
                false,
                summon ? BindConfig(section, summonKey + "DamageMultiplier", 1f, "Outgoing damage multiplier for creatures summoned by this staff. 1 is vanilla/no-op.") : null,
                null,
                BindConfig(section, "AttackAnimationSpeedMultiplier", 1f, "Attack animation-speed multiplier for this staff. 1 is vanilla/no-op."),
                BindConfig(section, "EitrRateMultiplier", 1f, "Eitr-cost multiplier for this staff. 1 is vanilla/no-op."),
                BindConfig(section, "AttackStartNoiseMultiplier", 1f, "Multiplier for Valheim's AI aggro/noise radius when this staff action starts. Stacks with GlobalAttackStartNoiseMultiplier. 1 is vanilla/no-op."),
                BindConfig(section, "AttackHitNoiseMultiplier", 1f, "Multiplier for Valheim's AI aggro/noise radius when this staff action hits. Stacks with GlobalAttackHitNoiseMultiplier. 1 is vanilla/no-op."),
                BindConfig(section, "SneakDamageMultiplier", 1f, "Local sneak damage multiplier for this staff. Final tooltip/runtime sneak damage equals Global Sneak Damage Multiplier x this local value. 1 is the native/no-op local value; Set to vanilla (All) restores both this local value and the global multiplier to 1x."),
                summon ? BindConfig(section, summonKey + "PvpDamageMultiplier", DefaultGooSummonPvpDamageMultiplier(), SummonPvpDamageDescription(isSkeleton ? "Dead Raiser skeletons" : "Spirit Caller animals")) : null,
                null,
                null,
                null,
                reactiveProjectile ? BindConfig(section, "ProjectileSpeedMultiplier", 1f, "Projectile-speed multiplier for this staff's reactive/retaliation projectile. For Northern Vengeance this scales the native SE_React.m_projectileVelocity without permanently mutating the shared status effect. 1 is vanilla/no-op.") : null,
                null,
                null,
                shield ? BindConfig(section, "ShieldHealthMultiplier", 1f, "Multiplier for this staff's SE_Shield total absorb health. 1 is vanilla/no-op.") : null,
                shield ? BindConfig(section, "DamageTakenFromPlayersMultiplier", 1f, "Multiplier for damage that player attacks deal to this staff's SE_Shield. 1 is vanilla/no-op.") : null);
            // These are the same trailing bindings as for direct staves, so every staff, utility
            // or not, has stamina, block, blocked-hit and block-angle entries.
            BindStaffBaseStaminaCost(section, prefabName);
            StaffBlockConfigs[prefabName] = BindStaffBlockConfig(section, prefabName);
            StaffDamageTakenOnBlockedHitConfigs[prefabName] = BindBlockedHitDamageTakenConfig(section, false);
            StaffEffectiveBlockAngleMultipliers[prefabName] = BindConfig(section, "EffectiveBlockAngleMultiplier", 1f, "Block angle multiplier while blocking with this staff. Valheim's default block sector is 180 degrees; 1 is vanilla/no-op.");
            // Only shield staves get an active-shield entry, so StaffShieldActiveConfigs has no
            // key for any other staff's prefab.
            if (shield)
            {
                StaffShieldActiveConfigs[prefabName] = BindStaffShieldActiveConfig(section);
            }
        }

        /// <summary>
        /// Effect entries are bound for every category before the switch. A category with no case
        /// here, such as Magic, reaches default and gets nothing more. Each movement pair pairs a
        /// UseCustom flag with a percent: two-handed axes and sledges default to on at -8,
        /// one-handed swords and clubs to on at -3, and every other pair to off at 0.
        /// </summary>
        private void BindWeaponSupplementaryConfigs(WeaponCategory category, string baseSection)
        {
            BindWeaponEffectConfigs(category, baseSection);
            switch (category)
            {
                // Two-handed swords bind a running attack with the default form of
                // AddRunningAttackConfig and a jump attack enabled by default. Their movement pair
                // defaults to off at 0.
                case WeaponCategory.TwoHandedSword:
                    AddRunningAttackConfig(category, baseSection);
                    // Categories that pass true have the jump attack on by default; dual axes and
                    // the dual-wield families pass false. Each passes its recommended damage
                    // multiplier.
                    AddJumpAttackConfig(category, baseSection, true, DefaultGooJumpAttackDamageMultiplier(category));
                    // The movement section names are fixed strings, not derived from baseSection,
                    // so they stay the same whatever section name the caller passes.
                    UseCustomTwoHandedSwordMovementModifier = BindConfig("Two-Handed Swords - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for two-handed swords; if false, use the item's vanilla movement modifier.");
                    TwoHandedSwordMovementModifierPercent = BindConfig("Two-Handed Swords - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for two-handed swords when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                case WeaponCategory.TwoHandedAxe:
                    AddRunningAttackConfig(category, baseSection);
                    AddJumpAttackConfig(category, baseSection, true, DefaultGooJumpAttackDamageMultiplier(category));
                    UseCustomTwoHandedAxeMovementModifier = BindConfig("Two-Handed Axes - Equipment Movement", "UseCustomMovementModifier", true, "If true, override the final movement modifier for two-handed axes; if false, use the item's vanilla movement modifier.");
                    TwoHandedAxeMovementModifierPercent = BindConfig("Two-Handed Axes - Equipment Movement", "MovementModifierPercent", -8f, "Final movement modifier percent for two-handed axes when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                // Sledges bind no jump attack. Instead they bind the alternate-moveset toggle, the
                // slam AOE radius, a second running attack for the alternate moveset, and its
                // hit-ray settings.
                case WeaponCategory.Sledge:
                    SledgeUseAlternateMoveset = BindConfig("Sledges - Animation", "UseAlternateMoveset", false, "[Experimental] If true, sledges/two-handed clubs use GCO's alternate for-fun moveset: the player holds the weapon with Valheim's two-handed-axe stance, Primary1/Primary2/running attacks use dedicated Sledge - Alt Moveset settings and direct horizontal hit rays; Secondary uses the real two-handed-axe secondary attack with native hit rays and dedicated Sledge - Alt Moveset Secondary settings; Primary3 keeps normal Sledge settings and AOE behavior. Off in the recommended settings; Set to vanilla (All) also disables it.");
                    SledgeSlamAoeRadiusMultiplier = BindConfig("Sledges - AOE", "SlamAoeRadiusMultiplier", 1f, "Multiplies the native AOE hit radius for every native Area attack made with a weapon classified as Sledge, including normal sledge attacks, modded sledges, and alternate-moveset Primary3. Direct hit-ray attacks and the alternate two-handed-axe Secondary are unaffected. Visual-effect size is not changed. 1 = vanilla radius.");
                    // The alternate moveset's running attack is bound under
                    // WeaponCategory.SledgeAlt with the fixed section "Sledge - Alt Moveset"
                    // rather than baseSection. Its values are therefore kept apart from the normal
                    // sledge running attack.
                    AddRunningAttackConfig(WeaponCategory.SledgeAlt, "Sledge - Alt Moveset");
                    BindSledgeAlternateMovesetHitRayConfigs();
                    UseCustomSledgeMovementModifier = BindConfig("Sledges - Equipment Movement", "UseCustomMovementModifier", true, "If true, override the final movement modifier for sledges/two-handed clubs; if false, use the item's vanilla movement modifier.");
                    SledgeMovementModifierPercent = BindConfig("Sledges - Equipment Movement", "MovementModifierPercent", -8f, "Final movement modifier percent for sledges/two-handed clubs when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                case WeaponCategory.DualAxes:
                    // Dual axes pass false as the third AddRunningAttackConfig argument, as spears
                    // do, while the dual-wield families pass true. Every other category uses the
                    // method's default for that argument.
                    AddRunningAttackConfig(category, baseSection, false);
                    AddJumpAttackConfig(category, baseSection, false, DefaultGooJumpAttackDamageMultiplier(category));
                    UseCustomDualAxesMovementModifier = BindConfig("Dual Axes - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for dual axes; if false, use the item's vanilla movement modifier.");
                    DualAxesMovementModifierPercent = BindConfig("Dual Axes - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for dual axes when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                // The four dual-wield categories share one body through case fall-through. They
                // get running and jump attack entries with the jump attack off by default, and no
                // movement-modifier entries.
                case WeaponCategory.DualWieldAxes:
                case WeaponCategory.DualWieldSwords:
                case WeaponCategory.DualWieldDaggers:
                case WeaponCategory.DualWieldClubs:
                    AddRunningAttackConfig(category, baseSection, true);
                    AddJumpAttackConfig(category, baseSection, false, DefaultGooJumpAttackDamageMultiplier(category));
                    break;
                // Atgeirs mirror two-handed swords: a default running attack, a jump attack on by
                // default, and a movement pair off at 0.
                case WeaponCategory.Atgeir:
                    AddRunningAttackConfig(category, baseSection);
                    AddJumpAttackConfig(category, baseSection, true, DefaultGooJumpAttackDamageMultiplier(category));
                    UseCustomAtgeirMovementModifier = BindConfig("Atgeirs - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for atgeirs; if false, use the item's vanilla movement modifier.");
                    AtgeirMovementModifierPercent = BindConfig("Atgeirs - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for atgeirs when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                case WeaponCategory.OneHandedSword:
                    AddRunningAttackConfig(category, baseSection);
                    AddJumpAttackConfig(category, baseSection, true, DefaultGooJumpAttackDamageMultiplier(category));
                    UseCustomOneHandedSwordMovementModifier = BindConfig("One-Handed Swords - Equipment Movement", "UseCustomMovementModifier", true, "If true, override the final movement modifier for one-handed swords; if false, use the item's vanilla movement modifier.");
                    OneHandedSwordMovementModifierPercent = BindConfig("One-Handed Swords - Equipment Movement", "MovementModifierPercent", -3f, "Final movement modifier percent for one-handed swords when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                case WeaponCategory.OneHandedAxe:
                    AddRunningAttackConfig(category, baseSection);
                    // One-handed axes are the only category that passes a fifth argument, 1.7f, to
                    // AddJumpAttackConfig. All other callers leave that parameter at its default.
                    AddJumpAttackConfig(category, baseSection, true, DefaultGooJumpAttackDamageMultiplier(category), 1.7f);
                    UseCustomOneHandedAxeMovementModifier = BindConfig("One-Handed Axes - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for one-handed axes; if false, use the item's vanilla movement modifier.");
                    OneHandedAxeMovementModifierPercent = BindConfig("One-Handed Axes - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for one-handed axes when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                case WeaponCategory.Club:
                    AddRunningAttackConfig(category, baseSection);
                    AddJumpAttackConfig(category, baseSection, true, DefaultGooJumpAttackDamageMultiplier(category));
                    UseCustomClubMovementModifier = BindConfig("Clubs and Maces - Equipment Movement", "UseCustomMovementModifier", true, "If true, override the final movement modifier for clubs/maces; if false, use the item's vanilla movement modifier.");
                    ClubMovementModifierPercent = BindConfig("Clubs and Maces - Equipment Movement", "MovementModifierPercent", -3f, "Final movement modifier percent for clubs/maces when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                // Knives, like dual knives below, bind a running attack but no jump attack entry.
                case WeaponCategory.Knife:
                    AddRunningAttackConfig(category, baseSection);
                    UseCustomKnifeMovementModifier = BindConfig("Knives - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for knives; if false, use the item's vanilla movement modifier.");
                    KnifeMovementModifierPercent = BindConfig("Knives - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for knives when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                case WeaponCategory.DualKnives:
                    AddRunningAttackConfig(category, baseSection);
                    UseCustomDualKnivesMovementModifier = BindConfig("Dual Knives - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for dual knives; if false, use the item's vanilla movement modifier.");
                    DualKnivesMovementModifierPercent = BindConfig("Dual Knives - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for dual knives when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                // The spear moveset toggle takes its default from DefaultSpearUseAlternateMoveset
                // instead of a literal. Spears bind no jump attack entry here.
                case WeaponCategory.Spear:
                    SpearUseAlternateMoveset = BindConfig("Spears - Animation", "UseAlternateMoveset", DefaultSpearUseAlternateMoveset(), "Alternate spear moveset. With nothing in the left hand, a melee spear takes the atgeir stance and three-hit combo, and its running and jump attacks follow; the secondary stays the spear's throw. The spear is turned end for end so its point leads, and it returns to its own grip for the throw. It keeps its own weapon damage, stamina cost, hit effects and Spears skill; Spear - Alt Moveset holds its speed, damage, lunge, hyperarmor (none) and PvP tuning, the rest copied from the Atgeirs. A shield or torch in the left hand keeps the normal moveset; the Abyssal Harpoon is not affected. Weapon YAML can set it per spear. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
                    AddRunningAttackConfig(category, baseSection, false);
                    UseCustomSpearMovementModifier = BindConfig("Spears - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for spears; if false, use the item's vanilla movement modifier.");
                    SpearMovementModifierPercent = BindConfig("Spears - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for spears when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    // This single speed entry, default 1.5, covers both thrown spear secondaries
                    // and Abyssal Harpoon projectiles, so changing it affects both.
                    SpearProjectileSpeedMultiplier = BindConfig("Spears - Ranged", "ProjectileSpeedMultiplier", 1.5f, "Projectile-speed multiplier for thrown spear secondary attacks and Abyssal Harpoon projectiles. Recommended default is 1.5; 1 is vanilla/no-op.");
                    SpearLoyaltyMode = BindConfig("Spears - Ranged", "SpearLoyaltyMode", false, "If true, thrown spears are not consumed from the player's inventory and their projectiles do not create dropped spear items on hit. Stamina, durability, damage, and every other throw cost/effect remain unchanged. Recommended default is false.");
                    HarpoonRopeStrengthMultiplier = BindConfig("Spears - Ranged", "HarpoonRopeStrengthMultiplier", 1f, "Multiplier for Abyssal Harpoon attach/rope pull strength. 1 is vanilla/no-op; 2 pulls about twice as strongly; lower values soften the rope pull.");
                    break;
                // Bows and crossbows bind no running or jump attack entries, only movement and
                // ranged settings.
                case WeaponCategory.Bow:
                    UseCustomBowMovementModifier = BindConfig("Bows - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for bows; if false, use the item's vanilla movement modifier.");
                    BowMovementModifierPercent = BindConfig("Bows - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for bows when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    BowDrawSpeedMultiplier = BindConfig("Bows - Ranged", "BowDrawSpeedMultiplier", 1f, "Multiplier for bow draw percentage gain. 1 is vanilla; 2 reaches full draw twice as fast.");
                    BowDrawRotationFactor = BindConfig("Bows - Ranged", "BowDrawRotationFactor", MaxBlockBreakThresholdMultiplier, "Multiplier for the player's maximum body-turn speed while actively drawing/aiming a bow. 1 is vanilla; 0 prevents body rotation; 999 makes bow aiming rotation effectively uncapped. Applies only during bow draw and does not affect crossbows or magic.");
                    BowSpreadMultiplier = BindConfig("Bows - Ranged", "BowSpreadMultiplier", 1f, "Multiplier for bow projectile spread/accuracy angles on the cloned Attack instance. 1 is vanilla; 0.5 halves spread.");
                    BowProjectileSpeedMultiplier = BindConfig("Bows - Ranged", "ProjectileSpeedMultiplier", 1f, "Multiplier for bow projectile velocity on the cloned Attack instance. 1 is vanilla/no-op.");
                    BowBaseSpreadMultiplier = BindConfig("Bows - Ranged", "BaseSpreadMultiplier", 1f, "Multiplier for bow base projectile spread fields on the cloned Attack instance. 1 is vanilla/no-op; lower values reduce spread.");
                    // BindRangedSpreadPenalty takes a section, a plural label, a key prefix and
                    // two numeric defaults. Bows pass 0.7 and 0.3; crossbows pass 0.5 and 0.2.
                    BowSpreadPenalty = BindRangedSpreadPenalty("Bows - Ranged", "bows", "Bow", 0.7f, 0.3f);
                    break;
                case WeaponCategory.Crossbow:
                    UseCustomCrossbowMovementModifier = BindConfig("Crossbows - Equipment Movement", "UseCustomMovementModifier", false, "If true, override the final movement modifier for crossbows; if false, use the item's vanilla movement modifier.");
                    CrossbowMovementModifierPercent = BindConfig("Crossbows - Equipment Movement", "MovementModifierPercent", 0f, "Final movement modifier percent for crossbows when UseCustomMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    CrossbowReloadTimeMultiplier = BindConfig("Crossbows - Ranged", "CrossbowReloadTimeMultiplier", 1f, "Multiplier for crossbow reload/loading time after vanilla skill scaling. 1 is vanilla.");
                    CrossbowProjectileSpeedMultiplier = BindConfig("Crossbows - Ranged", "ProjectileSpeedMultiplier", 1f, "Multiplier for crossbow projectile velocity on the cloned Attack instance. 1 is vanilla/no-op.");
                    CrossbowBaseSpreadMultiplier = BindConfig("Crossbows - Ranged", "BaseSpreadMultiplier", 1f, "Multiplier for crossbow base projectile spread fields on the cloned Attack instance. 1 is vanilla/no-op; lower values reduce spread.");
                    CrossbowRecoilStrengthMultiplier = BindConfig("Crossbows - Ranged", "RecoilStrengthMultiplier", 1f, "Multiplier for the backward recoil/pushback applied to the firing player by crossbow attacks. Recommended default is 1, which preserves vanilla recoil; 0 removes recoil.");
                    CrossbowSpreadPenalty = BindRangedSpreadPenalty("Crossbows - Ranged", "crossbows and Dundr", "Crossbow", 0.5f, 0.2f);
                    // Crossbows are the only category in this switch that binds a base stamina
                    // cost, through their own binder, which takes no section argument.
                    CrossbowBaseStaminaCost = BindCrossbowBaseStaminaCost();
                    break;
                // Unarmed binds only a running attack entry, with no movement pair.
                case WeaponCategory.Unarmed:
                    AddRunningAttackConfig(category, baseSection);
                    break;
                // "Other" binds two independent movement pairs in one section, one for tools and
                // one for unclassified equipment. They use distinct key names, so the two never
                // overwrite each other.
                case WeaponCategory.Other:
                    AddRunningAttackConfig(category, baseSection);
                    UseCustomToolMovementModifier = BindConfig("Other - Equipment Movement", "UseCustomToolMovementModifier", false, "If true, override the final movement modifier for tools such as hammers and pickaxes; if false, use the item's vanilla movement modifier.");
                    ToolMovementModifierPercent = BindConfig("Other - Equipment Movement", "ToolMovementModifierPercent", 0f, "Final movement modifier percent for tools such as hammers and pickaxes when UseCustomToolMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    UseCustomOtherEquipmentMovementModifier = BindConfig("Other - Equipment Movement", "UseCustomOtherEquipmentMovementModifier", false, "If true, override the final movement modifier for unclassified equipment; if false, use the item's vanilla movement modifier.");
                    OtherEquipmentMovementModifierPercent = BindConfig("Other - Equipment Movement", "OtherEquipmentMovementModifierPercent", 0f, "Final movement modifier percent for unclassified equipment when UseCustomOtherEquipmentMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only the tail of the text depends on recommended: true ends with "recommended and
        /// vanilla On.", and false with "recommended Off, vanilla On.". Either way, vanilla is
        /// stated as On. The attack phrase defaults to "this attack" when a caller omits it.
        /// </summary>
        private static string PvpCanBeParriedDescription(bool recommended, string attack = "this attack")
        {
            return "PvP only: whether another player's timed block can parry " + attack + ". Off: their timed block is a normal block, with no parry bonus and no parry stagger on you, and other mods see no parry. On: the timed-block bonus and rewards are allowed. Staggering you also requires this attack's Can be staggered when parried setting, hyperarmor at the hit that does not take PvP stagger below 1, and the existing ranged or area parry-stagger rules. Not set by weapon YAML. Server-authoritative when Sync config is On; " + (recommended ? "recommended and vanilla On." : "recommended Off, vanilla On.");
        }
    }
}
