/*
 * Binds the BepInEx configuration entries for magic staves, summons, gear durability and a few
 * miscellaneous options, and groups them into per-staff and per-category config objects held in
 * shared dictionaries and fields. AddStaffConfigs drives the staff path: shared Magic settings
 * first, then each staff's direct or utility rows, then summon control, vine caps, summon PvP
 * rows, and last an audit that logs any expected binding that is absent. Section names come from
 * StaffSection, so each staff's rows land on a "Magic - <display name>" page. Summon cap binding
 * also migrates values from older per-level cap keys found in the startup raw config snapshot.
 * Gear durability binding fills a dictionary keyed by normalized names and then hands it to
 * FillGearDurabilityByCategory.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using GUIFramework;
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Globalization;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the per-staff block and parry rows in one section. The arguments are positional,
        /// so their order must match the StaffBlockConfig constructor; reordering two rows of the
        /// same type would compile and still bind each value to the wrong setting.
        /// </summary>
        private StaffBlockConfig BindStaffBlockConfig(string section, string prefabName)
        {
            // Staves that IsValheim10NewStaffPrefabName picks out get different defaults and
            // descriptions below: run-blocking defaults to false and its speed multiplier to 1, so
            // their native blocking is left alone. Every other staff defaults to true and 0.7.
            bool valheim10PrefabNamespace = IsValheim10NewStaffPrefabName(prefabName);
            // The "0.###" format with InvariantCulture writes the recommended PvP value with at
            // most three decimals and a dot separator on any system locale, so 1.25 becomes "1.25"
            // and 2 becomes "2".
            return new StaffBlockConfig(
                BindConfig(section, "CanParry", true, valheim10PrefabNamespace
                    ? "If false, this staff cannot perform timed parries. If true, GCO preserves this Valheim 1.0 staff's serialized native timed-block capability and does not synthesize a parry bonus."
                    : "If false, this staff can still block normally but cannot perform timed parries. If true and the staff has no native parry bonus, GCO supplies a 1.5x base timed-block bonus so the toggle genuinely enables parrying."),
                BindConfig(section, "BlockArmorMultiplier", 1f, "Multiplier for this staff's Block Armor. 1 is vanilla/no-op."),
                BindConfig(section, "BlockForceMultiplier", DefaultGooStaffBlockForceMultiplier(prefabName), "Multiplier for this staff's Block Force. 1 is vanilla/no-op; 0 removes Block Force and hides the tooltip line."),
                BindConfig(section, "ParryBonusMultiplier", 1f, "Multiplier for this staff's parry bonus. Multiplies vanilla and updates tooltip. 1 is vanilla/no-op."),
                BindConfig(section, "ParryWindowTimeMultiplier", 1f, "Multiplier for this staff's parry/timed-block input window. Stacks with GlobalParryWindowTimeMultiplier. 1 keeps Valheim's 0.25 second window; 2 doubles it; 0 disables timed parries with this staff."),
                BindConfig(section, "ParryAdrenalineMultiplier", 1f, "Multiplier for this staff's parry adrenaline. 1 is vanilla/no-op."),
                BindConfig(section, "BlockStaminaConsumptionRate", 1f, "Multiplier for this staff's final block stamina usage. 1 is vanilla/no-op."),
                BindConfig(section, "BlockingStaminaRegenMultiplier", 1f, "Stamina regeneration multiplier while actively blocking with this staff. Stacks with GlobalBlockingStaminaRegenMultiplier. 1 is vanilla/no-op."),
                BindConfig(section, "BlockBreakThresholdMultiplier", 1f, "Multiplier for this staff's general block-break threshold. Divides the stagger from hits your guard blocks: the block's own stagger and what a held block lets through. Hits from behind, unblockable hits and what a broken guard lets through are not divided. With Souls-like block stamina it also divides the stamina cost. 1 is vanilla/no-op."),
                BindConfig(section, "PvpBlockArmorMultiplier", 1f, "PvP-only Block Armor multiplier for this staff. Stacks on BlockArmorMultiplier and does not change tooltip."),
                BindConfig(section, "PvpBlockForceMultiplier", 1f, "PvP-only Block Force multiplier for this staff. Stacks on BlockForceMultiplier and does not change tooltip."),
                BindConfig(section, "PvpParryBonusMultiplier", 1f, "PvP-only parry bonus multiplier for this staff. Stacks on ParryBonusMultiplier and does not change tooltip."),
                BindConfig(section, "PvpBlockBreakThresholdMultiplier", DefaultGooPvpBlockBreakThresholdMultiplier(WeaponCategory.Magic), "PvP-only block-break threshold multiplier for this staff, on top of BlockBreakThresholdMultiplier. It divides the stagger from PvP hits your guard blocks: its own stagger, which carries the attacker's PvP stagger multiplier, and what a held block lets through; not hits from behind, unblockable hits or what a broken guard lets through. With Souls-like block stamina it also divides the stamina cost. Recommended: a staff guard holds light and medium hits. Server-authoritative when Sync config is On; recommended " + DefaultGooPvpBlockBreakThresholdMultiplier(WeaponCategory.Magic).ToString("0.###", CultureInfo.InvariantCulture) + ", vanilla 1."),
                BindConfig(section, "SoulsLikeBlockBreak", false, "Souls-like guard break. On: this guard holds every blocked hit until a blocked attack empties your stamina bar, then it breaks and you stagger. The bar is empty at 0, even with Negative stamina On: a block's stamina cost never takes stamina below 0 (blocking never puts stamina into debt) and never lowers a bar that is already below 0, and a block at 0 or below breaks the guard. Off: Valheim's own block break. Server-authoritative when Sync config is On; recommended and vanilla Off."),
                BindConfig(section, "SoulsLikeBlockStaminaMode", false, "If true, block stamina cost with this staff uses the configured Souls-like formula. This replaces Valheim's vanilla block stamina formula for this staff."),
                BindConfig(section, "SoulsLikeBlockStaminaBaseRate", 0.7f, "Base rate used by Souls-like block stamina for this staff. Formula: stamina consumed = stagger damage x max(0, 1 - max(0, base rate + effective block armor / 1000 - 0.05)) / block-break threshold. Recommended default is 0.7."),
                BindConfig(section, "KnockbackTakenWhileBlockingMultiplier", 1f, "Knockback/push-force taken multiplier while this staff successfully blocks. Does not apply when block breaks. 1 is vanilla/no-op."),
                BindConfig(section, "EnableRunningWhileBlocking", !valheim10PrefabNamespace, valheim10PrefabNamespace
                    ? "If true, holding Run while actively blocking with this staff is allowed. Recommended default is false for this Valheim 1.0 staff so its native blocking behavior is unchanged."
                    : "If true, holding Run while actively blocking with this staff is allowed. Valheim's normal run stamina drain is used."),
                BindConfig(section, "RunningWhileBlockingMovementSpeedMultiplier", valheim10PrefabNamespace ? 1f : 0.70f, valheim10PrefabNamespace
                    ? "Extra blocking movement-speed multiplier while GCO run-blocking is enabled for this staff. Recommended default is 1x and the run-block feature is disabled, so native behavior is unchanged."
                    : "Extra blocking movement-speed multiplier while holding Run and actively blocking with this staff. Recommended default is 0.7x; 1 leaves normal blocking speed unchanged."),
                BindConfig(section, "AttackMovementModifier", 1f, "Attack movement-speed multiplier for staff cast/attack movement. 1 leaves vanilla attack movement unchanged."),
                BindConfig(section, "AttackRotationFactor", GcoEnabledParryBaseBonus, "Staff-local attack rotation multiplier. Final staff rotation is the staff cast's serialized Valheim rotation factor x Global Attack Rotation Multiplier x this value. 0 prevents turning; 1x adds no staff-local scaling. Recommended local default is 1.5x (with the global recommended default applied separately); vanilla is 1x. Legacy negative values are treated as neutral 1x at runtime."));
        }

        /// <summary>
        /// Binds the rows for staves that cast a shield bubble. Every default is 1, so binding
        /// alone changes nothing until a user edits a value.
        /// </summary>
        private StaffShieldActiveConfig BindStaffShieldActiveConfig(string section)
        {
            return new StaffShieldActiveConfig(
                BindConfig(section, "HealthConsumptionRate", 1f, "Multiplier for health cost deducted when casting this shield-bubble staff. 1 is vanilla/no-op."),
                BindConfig(section, "StaggerMitigationMultiplier", 1f, "Incoming stagger multiplier while this staff's SE_Shield is active. 1 is vanilla/no-op; 0 prevents stagger buildup."),
                BindConfig(section, "PvpStaggerMitigationMultiplier", 1f, "PvP-only incoming stagger multiplier while this staff's SE_Shield is active. Stacks on StaggerMitigationMultiplier."),
                BindConfig(section, "KnockbackMitigationMultiplier", 1f, "Incoming knockback multiplier while this staff's SE_Shield is active. 1 is vanilla/no-op; 0 prevents knockback."),
                BindConfig(section, "PvpKnockbackMitigationMultiplier", 1f, "PvP-only incoming knockback multiplier while this staff's SE_Shield is active. Stacks on KnockbackMitigationMultiplier."),
                BindConfig(section, "ActiveParryBonusMultiplier", 1f, "Parry bonus multiplier while this staff's SE_Shield is active. 1 is vanilla/no-op."));
        }
        /// <summary>
        /// Rebuilds the gear durability lookup from scratch. Each weapon category's "&lt;name&gt; -
        /// Resources" section and each armor, shield, tool and other-gear section gets its own
        /// config, stored under NormalizeCommandKey of its display name.
        /// </summary>
        private void BindGearDurabilityConfigs()
        {
            // Clearing first means that binding again leaves no entries behind from an earlier
            // run.
            GearDurabilityConfigs.Clear();
            foreach (var weapon in WeaponPresetSections)
            {
                var displayName = weapon.Item1;
                var section = WeaponFeatureSection(displayName, "Resources");
                // Keyed by the normalized display name, so lookups must normalize the same way.
                // Two names that normalize to the same key leave only the later config in place.
                GearDurabilityConfigs[NormalizeCommandKey(displayName)] = BindGearDurabilityConfig(section, "this weapon category");
                // Registers the same config under the same normalized key again. This goes through
                // the alias path that the fixed categories below also use.
                RegisterGearDurabilityAlias(displayName, GearDurabilityConfigs[NormalizeCommandKey(displayName)]);
            }

            // Each line binds the section, stores the result in its dedicated field through the
            // inner assignment, and registers it in the dictionary in one step.
            RegisterGearDurabilityAlias("Light Armor", LightArmorDurability = BindGearDurabilityConfig("Light Armor - Resources", "light armor"));
            RegisterGearDurabilityAlias("Medium Armor", MediumArmorDurability = BindGearDurabilityConfig("Medium Armor - Resources", "medium armor"));
            RegisterGearDurabilityAlias("Heavy Armor", HeavyArmorDurability = BindGearDurabilityConfig("Heavy Armor - Resources", "heavy armor"));
            RegisterGearDurabilityAlias("Bucklers", BucklerDurability = BindGearDurabilityConfig("Bucklers - Resources", "bucklers"));
            RegisterGearDurabilityAlias("Medium Shields", MediumShieldDurability = BindGearDurabilityConfig("Medium Shields - Resources", "medium shields"));
            RegisterGearDurabilityAlias("Tower Shields", TowerShieldDurability = BindGearDurabilityConfig("Tower Shields - Resources", "tower shields"));
            RegisterGearDurabilityAlias("Tools", ToolDurability = BindGearDurabilityConfig("Tools - Resources", "tools and build equipment"));
            RegisterGearDurabilityAlias("Other Gear", OtherGearDurability = BindGearDurabilityConfig("Other Gear - Resources", "other durability-using gear"));
            // Runs last, after every category and alias entry exists in GearDurabilityConfigs.
            FillGearDurabilityByCategory();
        }

        /// <summary>
        /// The label only fills in the description text. All four rows default to no change (false,
        /// 1, 1, 1), and the same keys repeat in every "- Resources" section.
        /// </summary>
        private GearDurabilityConfig BindGearDurabilityConfig(string section, string label)
        {
            return new GearDurabilityConfig(
                BindConfig(section, "Unbreakable", false, $"If true, durability loss for {label} is restored after use."),
                BindConfig(section, "DurabilityConsumptionRate", 1f, $"Durability consumption rate for {label}. 1 is vanilla/no-op, 0 prevents durability loss, 2 doubles durability loss. Stacks with GlobalDurabilityConsumptionMultiplier."),
                BindConfig(section, "BaseDurabilityMultiplier", 1f, $"Base durability multiplier for {label}. 1 is vanilla/no-op. Multiplies the item's base durability before quality-level durability is added, and stacks with GlobalBaseDurabilityMultiplier."),
                BindConfig(section, "DurabilityMultiplier", 1f, $"Maximum durability multiplier for {label}. 1 is vanilla/no-op, 2 doubles max durability, 0.5 halves max durability. Stacks with GlobalDurabilityMultiplier."));
        }

        /// <summary>
        /// Static, so it writes to the shared GearDurabilityConfigs dictionary. A later alias that
        /// normalizes to an existing key replaces that key's config.
        /// </summary>
        private static void RegisterGearDurabilityAlias(string alias, GearDurabilityConfig config)
        {
            GearDurabilityConfigs[NormalizeCommandKey(alias)] = config;
        }
        /// <summary>
        /// Binds the two Misc rows. DisableWeaponParticles may also inherit a value from its older
        /// section.
        /// </summary>
        private void BindMiscConfigs()
        {
            CheatFest = BindConfig(MiscSection, "CheatFest", false,
                "Gives every player GCO's debug powers while Enable mod is On. Warning: when the host plays with Sync config Off, each player's own Cheat Fest counts, so anyone can turn it on in the host's world. Powers: fly, ghost mode, free building, kill loaded creatures within 1 km (tamed too), remove nearby drops, PvP test dummies, heal, Rested, a 1 HP floor, no weapon, shield or armor wear, no use of food, potions or ammo, the same food twice, and endless food, mead and Rested buffs. Not god mode, free stamina or eitr, or stagger or knockback immunity. It gives guests no config rights. Works for vanilla Vikings and changes no saved setting. Not set by weapon YAML. Server-authoritative when Sync config is On; both rulesets keep it.");
            DisableWeaponParticles = BindConfig(MiscSection, "DisableWeaponParticles", false,
                "[Beta] Turns off weapon particles, trails and weapon lights; sounds and other effects stay. Torches are never changed. Turning it Off restores held weapons at once. Local preference, not synced or set by weapon YAML; both rulesets keep it.");
            // Captures a legacy startup value only when none has been recorded for this entry yet,
            // so an inherited value that is already stored is not replaced. The capture searches
            // the legacy effect section under three key spellings: pretty, plain and legacy title.
            if (!_startupInheritedConfigValues.ContainsKey(DisableWeaponParticles))
            {
                CaptureStartupInheritedConfigValue(
                    DisableWeaponParticles,
                    LegacyEffectApplyingSection,
                    PrettyConfigKey(nameof(DisableWeaponParticles)),
                    nameof(DisableWeaponParticles),
                    LegacyTitleConfigKey(nameof(DisableWeaponParticles)));
            }
        }

        /// <summary>
        /// The order of these calls matters. The shared Magic rows are bound first.
        /// BindStaffSummonPvpConfigs then indexes StaffConfigs for StaffSkeleton and
        /// StaffSpiritCaller directly, so those entries must already exist, or a
        /// KeyNotFoundException is thrown. The audit runs last so it sees every binding made above.
        /// </summary>
        private void AddStaffConfigs()
        {
            BindWeaponEffectConfigs(WeaponCategory.Magic, "Magic");
            MagicBaseStaminaCost = BindMagicBaseStaminaCost();
            // The accuracy and aoe flags differ per staff. For example, Staff of Frost and Dundr
            // get accuracy rows, while Staff of Embers, Echo Spike and Lightning Strike get AOE
            // rows.
            AddDirectStaffConfig("StaffFireball", accuracy: false, aoe: true);
            AddDirectStaffConfig("StaffIceShards", accuracy: true, aoe: false);
            AddDirectStaffConfig("StaffClusterbomb", accuracy: false, aoe: false);
            AddDirectStaffConfig("StaffGreenRoots", accuracy: false, aoe: false);
            AddDirectStaffConfig("StaffLightning", accuracy: true, aoe: false);
            AddDirectStaffConfig("StaffOrbofAhri", accuracy: false, aoe: true);
            AddDirectStaffConfig("StaffThunderBlood", accuracy: false, aoe: true);
            // Northern Vengeance is the only staff here with both shield and reactiveProjectile
            // set. The audit below expects its shield-active and shield-health bindings.
            AddUtilityStaffConfig("StaffShield", shield: true, summon: false, reactiveProjectile: false);
            AddUtilityStaffConfig("StaffFrostOrbs", shield: true, summon: false, reactiveProjectile: true);
            AddUtilityStaffConfig("StaffSkeleton", shield: false, summon: true, reactiveProjectile: false);
            AddUtilityStaffConfig("StaffRedTroll", shield: false, summon: false, reactiveProjectile: false);
            AddUtilityStaffConfig("StaffSpiritCaller", shield: false, summon: true, reactiveProjectile: false);
            // Dead Raiser defaults to a base cap of 1 with 1 more per quality level, which gives
            // 1, 2, 3 and 4 at qualities 1 to 4. It has no health multiplier row.
            StaffSummonConfigs["StaffSkeleton"] = BindStaffSummonConfig("StaffSkeleton", "Skeleton", 1, 1, includeHealthMultiplier: false);
            // Spirit Caller defaults to a base cap of -1, which keeps the native cap and ignores
            // the per-level value. It gets a health multiplier row.
            StaffSummonConfigs["StaffSpiritCaller"] = BindStaffSummonConfig("StaffSpiritCaller", "Summon", -1, 0, includeHealthMultiplier: true);
            // Staff of the Wild's PvP targeting row is bound directly into its own section, not
            // through BindStaffSummonConfig, because the vines have no StaffSummonConfig.
            StaffGreenRootsAttackPlayersInPvp = BindConfig("Magic - Staff of the Wild", "AttackPlayersInPvp", DefaultGooSummonAttackPlayersInPvp(),
                $"{StaffSummonAttackPlayersDescription("Staff of the Wild vines", "vine", "they still stagger players like creatures.")} While Off, the staff's own projectile does no damage to players either. {SummonPvpRowEnding("On", "Off")}");
            StaffLightningReloadSpeedMultiplier = BindConfig("Magic - Dundr", "ReloadSpeedMultiplier", 1f, "Reload speed multiplier for Dundr / StaffLightning. 1 is vanilla/no-op; 2 reloads twice as fast.");
            // The recoil default is 0, not 1, so recoil is removed unless the user sets it back.
            StaffLightningRecoilStrengthMultiplier = BindConfig("Magic - Dundr", "RecoilStrengthMultiplier", 0f, "Multiplier for the backward recoil/pushback applied to the firing player by Dundr / StaffLightning. Recommended default is 0, which removes recoil; 1 preserves vanilla recoil.");
            StaffLightningProjectileCountMultiplier = BindConfig("Magic - Dundr", "ProjectileCountMultiplier", 1f, "Projectile count multiplier for Dundr / StaffLightning. 1 is vanilla/no-op.");
            DundrLightningChainChancePerPellet = BindConfig("Magic - Dundr", "DundrLightningChainChancePerPellet", 0.02f, "Chance per Dundr pellet to apply the Ashlands-style lightning-chain damage effect, 0 to 1. The Magic Status Effects page reads it as the native chance: its Lightning rows apply on top, and in Build-up meter (StatusMeter) mode each pellet adds its share of build-up. Recommended default is 0.02.");
            StaffGreenRootsVineDamageMultiplier = BindConfig("Magic - Staff of the Wild", "VineDamageMultiplier", 1f, "Best-effort Staff of the Wild vine damage multiplier. 1 is vanilla/no-op.");
            StaffGreenRootsVineSizeMultiplier = BindConfig("Magic - Staff of the Wild", "VineSizeMultiplier", 1f, "Best-effort Staff of the Wild spawned vine/root size multiplier. 1 is vanilla/no-op.");
            StaffGreenRootsVineAttackSpeedMultiplier = BindConfig("Magic - Staff of the Wild", "VineAttackSpeedMultiplier", 1f, "Best-effort Staff of the Wild vine/root attack animation or attack interval multiplier. 1 is vanilla/no-op.");
            // An integer row where 0 means "leave the level alone". Negative values are not
            // range-checked here.
            StaffGreenRootsVineLevel = BindConfig("Magic - Staff of the Wild", "VineLevel", 0, "Best-effort forced spawned vine/root character level. 0 leaves Valheim's spawned level unchanged; 1+ calls Character.SetLevel on confirmed StaffGreenRoots-spawned characters.");
            BindStaffGreenRootCapConfigs();
            BindStaffSummonPvpConfigs();
            AuditValheim10StaffConfigBindings();
        }
        /// <summary>
        /// Clears and rebuilds the summon PvP rows for all four summoning staves. Dead Raiser and
        /// Spirit Caller reuse their staff's existing PvP damage entry, so the summon and the staff
        /// share one setting and no second damage row is created.
        /// </summary>
        private void BindStaffSummonPvpConfigs()
        {
            StaffSummonPvpConfigs.Clear();
            StaffSummonPvpConfigs["StaffSkeleton"] = BindStaffSummonPvpConfig("StaffSkeleton", "Skeleton", "Dead Raiser skeletons",
                StaffConfigs["StaffSkeleton"].PvpDamageMultiplier);
            StaffSummonPvpConfigs["StaffSpiritCaller"] = BindStaffSummonPvpConfig("StaffSpiritCaller", "Summon", "Spirit Caller animals",
                StaffConfigs["StaffSpiritCaller"].PvpDamageMultiplier);
            // Passing null makes BindStaffSummonPvpConfig bind a separate
            // "VinePvpDamageMultiplier" row, because vines and trolls have no staff PvP damage row
            // to reuse.
            StaffSummonPvpConfigs["StaffGreenRoots"] = BindStaffSummonPvpConfig("StaffGreenRoots", "Vine", "Staff of the Wild vines", null);
            StaffSummonPvpConfigs["StaffRedTroll"] = BindStaffSummonPvpConfig("StaffRedTroll", "Troll", "Trollstav trolls", null);
        }

        /// <summary>
        /// Key names are built from summonPrefix; for example, "Troll" gives
        /// "TrollPvpDamageTakenMultiplier" in the "Magic - Trollstav" section.
        /// </summary>
        private StaffSummonPvpConfig BindStaffSummonPvpConfig(string prefabName, string summonPrefix, string subjects, ConfigEntry<float> staffPvpDamage)
        {
            // The summon damage row stays on the staff page, named after the summon.
            var section = StaffSection(prefabName);
            // The ?? keeps the caller's entry whenever one is passed, and the damage description
            // text is used only when a new row is bound.
            return new StaffSummonPvpConfig(
                staffPvpDamage ?? BindConfig(section, $"{summonPrefix}PvpDamageMultiplier", DefaultGooSummonPvpDamageMultiplier(),
                    SummonPvpDamageDescription(subjects)),
                BindConfig(section, $"{summonPrefix}PvpDamageTakenMultiplier", DefaultGooSummonPvpDamageTakenMultiplier(),
                    $"Multiplies the damage {subjects} take from other players and from other players' summons. {SummonPvpTakenCondition(prefabName)}No damage curve applies to hits on summons, so it multiplies the whole hit. Hits from their own caster and the caster's other summons, and from monsters, are unchanged. {SummonPvpRowEnding(DefaultGooSummonPvpDamageTakenMultiplier().ToString("0.###", CultureInfo.InvariantCulture), "1")}"),
                BindConfig(section, $"{summonPrefix}PvpStaggerMultiplier", 1f,
                    $"Multiplies the stagger of the hits {subjects} land on other players and PvP dummies, and of what a block lets through. They stagger players like creatures, from the damage they deal, so the PvP damage curve and their PvP damage row already scale it; this row comes on top. It fills the stagger bar faster but never staggers at once. A blocked hit's guard stagger stays a creature's: only their PvP damage row and the curve scale it. {SummonPvpRowEnding("1", "1")}"));
        }

        /// <summary>
        /// Returns the condition sentence for the damage-taken row. Only StaffRedTroll gets the
        /// "applies whatever PvP setting" wording; every other prefab gets the both-sides-PvP
        /// condition. The trailing space lets the sentence be joined directly to the next one.
        /// </summary>
        private static string SummonPvpTakenCondition(string prefabName)
        {
            if (prefabName == "StaffRedTroll")
            {
                return "Trolls attack everyone, so it applies whatever PvP setting their caster or the attacker has. ";
            }

            return "It applies only when their caster has PvP on and so does the attacking player, or the attacking summon's caster (trolls and blob bomb blobs attack everyone and always count). ";
        }

        /// <summary>
        /// Shared by every newly bound summon PvP damage row, so the recommended value in the text
        /// always comes from the same default method as the row's actual default.
        /// </summary>
        private static string SummonPvpDamageDescription(string subjects)
        {
            return $"Multiplies the damage {subjects} deal to other players and PvP dummies, before the PvP damage curve, like a weapon's PvP damage row. Their hits on monsters are unchanged. {SummonPvpRowEnding(DefaultGooSummonPvpDamageMultiplier().ToString("0.###", CultureInfo.InvariantCulture), "1")}";
        }

        /// <summary>
        /// The reactions argument completes the final sentence. The Staff of the Wild caller passes
        /// a sentence that ends with a period, and BindStaffSummonConfig passes one that ends with
        /// a period and a space.
        /// </summary>
        private static string StaffSummonAttackPlayersDescription(string subjects, string rows, string reactions)
        {
            return $"If On, {subjects} can target and damage other players when both the caster and the target have PvP enabled; the caster is never targeted. Valheim's own perception and target choice stay. Their hits on players follow PvP damage rules (the PvP damage curve, the global PvP damage rows and this page's {rows} PvP rows); {reactions}";
        }
        /// <summary>
        /// Joins the two values into one phrase when they match. ("1", "1") gives "recommended and
        /// vanilla 1", while ("On", "Off") gives "recommended On, vanilla Off". The comparison is
        /// an exact string match, so "1" and "1.0" would not be merged.
        /// </summary>
        private static string SummonPvpRowEnding(string recommended, string vanilla)
        {
            return recommended == vanilla
                ? $"Server-authoritative when Sync config is On; recommended and vanilla {recommended}."
                : $"Server-authoritative when Sync config is On; recommended {recommended}, vanilla {vanilla}.";
        }

        /// <summary>
        /// Binds the vine cap rows. Both are clamped to 0 to 200 by AcceptableValueRange, and
        /// unlike the other summon caps there is no -1 "native" value here. For example, base 10
        /// with 2 per level at quality 3 describes a cap of 14.
        /// </summary>
        private void BindStaffGreenRootCapConfigs()
        {
            const string section = "Magic - Staff of the Wild";
            const string baseKey = "BaseSummonCap";
            const string perLevelKey = "SummonCapPerItemLevel";
            StaffGreenRootsBaseSummonCap = BindConfig(section, baseKey, 10,
                "Maximum active vines per caster at item quality 1. Final cap = Base Summon Cap + Summon Cap Per Item Level * (quality - 1), capped at 200. A final cap of 0 means unlimited. Defaults/reset: 10 base, 0 per upgrade. Replaces Max Vines Spawned.", new AcceptableValueRange<int>(0, 200));
            StaffGreenRootsSummonCapPerItemLevel = BindConfig(section, perLevelKey, 0,
                "Additional active vines allowed for each item-quality level above 1, including qualities above 4. Uses the casting staff's quality and YAML profile, independently per caster.", new AcceptableValueRange<int>(0, 200));
            // Looks for the new base key in the startup raw snapshot under its defined key and the
            // plain key. If neither is present, the value is inherited from the old "Max Vines
            // Spawned" row, so upgraded configs keep their earlier vine limit.
            if (!TryGetStartupRawConfigValue(section, new[] { StaffGreenRootsBaseSummonCap.Definition.Key, baseKey }, out _, out _))
            {
                CaptureStartupInheritedConfigValue(StaffGreenRootsBaseSummonCap, section, "Max Vines Spawned", "MaxVinesSpawned");
            }
        }

        /// <summary>
        /// Only logs errors and changes nothing. For each Valheim 1.0 staff whose StaffConfig is
        /// present, it checks that the multiplier fields the staff relies on are not null, and it
        /// checks that the shield-active and summon-control dictionaries hold their entries.
        /// </summary>
        private void AuditValheim10StaffConfigBindings()
        {
            // The null checks run only when IsStaffConfigMissing returns false, so this line logs
            // about absent fields but not about an absent staff entry.
            if (!IsStaffConfigMissing("StaffOrbofAhri", out var echoSpike)
                && (echoSpike.ProjectileSpeedMultiplier == null
                || echoSpike.AoeRadiusMultiplier == null))
            {
                Logger.LogError("Echo Spike is missing its live projectile-speed or AOE config binding.");
            }

            if (!IsStaffConfigMissing("StaffThunderBlood", out var lightningStrike)
                && (lightningStrike.ProjectileSpeedMultiplier == null
                || lightningStrike.AoeRadiusMultiplier == null))
            {
                Logger.LogError("Lightning Strike is missing its live projectile-speed or AOE config binding.");
            }

            if (!IsStaffConfigMissing("StaffFrostOrbs", out var northernVengeance)
                && (northernVengeance.ProjectileSpeedMultiplier == null
                || northernVengeance.ShieldHealthMultiplier == null))
            {
                Logger.LogError("Northern Vengeance is missing its live retaliation-projectile or shield-health config binding.");
            }

            // Checked separately from the StaffConfig fields because shield-active settings live
            // in their own dictionary.
            if (!StaffShieldActiveConfigs.ContainsKey("StaffFrostOrbs"))
            {
                Logger.LogError("Northern Vengeance is missing its live shield-active config binding.");
            }

            if (!IsStaffConfigMissing("StaffSpiritCaller", out var spiritCaller)
                && (spiritCaller.DamageMultiplier == null
                || spiritCaller.PvpDamageMultiplier == null))
            {
                Logger.LogError("Spirit Caller is missing its live summon damage/PvP config binding.");
            }

            if (!StaffSummonConfigs.ContainsKey("StaffSpiritCaller"))
            {
                Logger.LogError("Spirit Caller is missing its live summon-control config binding.");
            }
        }

        /// <summary>
        /// Builds the summon control rows for Dead Raiser or Spirit Caller, then migrates older
        /// per-level cap keys into the two new cap settings. The migration runs after construction
        /// so it can overwrite the bound values.
        /// </summary>
        private StaffSummonConfig BindStaffSummonConfig(string prefabName, string summonPrefix, int baseCap, int capPerLevel, bool includeHealthMultiplier)
        {
            var section = StaffSection(prefabName);
            var staffName = StaffDisplayName(prefabName);
            // The comparison ignores case, and any prefab other than StaffSkeleton is described as
            // a phantom animal.
            var summonName = string.Equals(prefabName, "StaffSkeleton", StringComparison.OrdinalIgnoreCase) ? "summoned skeleton" : "summoned phantom animal";
            var attackPlayersSubject = string.Equals(prefabName, "StaffSkeleton", StringComparison.OrdinalIgnoreCase) ? "skeleton" : "summon";
            // Positional arguments again: the health row is passed as null when it is not wanted,
            // so the slot count stays the same for both staves. BaseSummonCap accepts -1 to 200,
            // while the per-level value accepts 0 to 200.
            var config = new StaffSummonConfig(
                BindConfig(section, "AttackPlayersInPvp", DefaultGooSummonAttackPlayersInPvp(),
                    $"{StaffSummonAttackPlayersDescription($"{staffName} summons", attackPlayersSubject, "they still stagger, block and get parried like creatures. ")}{SummonPvpRowEnding("On", "Off")}"),
                BindConfig(section, $"{summonPrefix}SizeMultiplier", 1f, $"{staffName} {summonName} size multiplier. 1 is vanilla/no-op."),
                BindConfig(section, $"{summonPrefix}AttackSpeedMultiplier", 1f, $"{staffName} {summonName} attack animation-speed multiplier. 1 is vanilla/no-op."),
                BindConfig(section, $"{summonPrefix}Level", 0, $"Forced {staffName} {summonName} character level. 0 leaves Valheim's spawned level unchanged; 1+ calls Character.SetLevel on confirmed summons."),
                includeHealthMultiplier ? BindConfig(section, $"{summonPrefix}HealthMultiplier", 1f, $"Maximum-health multiplier for {staffName} {summonName}s. 1 is vanilla/no-op.") : null,
                BindConfig(section, "HealthConsumptionRate", 1f, $"Multiplier for health cost deducted when casting {staffName}. 1 is vanilla/no-op."),
                BindConfig(section, "BaseSummonCap", baseCap,
                    $"{staffName} summon cap at item quality 1. Final cap = Base Summon Cap + Summon Cap Per Item Level * (item quality - 1), up to 200. -1 preserves the native cap and ignores the per-level setting; a final cap of 0 means unlimited. Uses Valheim's per-owner, same-summon-type replacement behavior.",
                    new AcceptableValueRange<int>(-1, 200)),
                BindConfig(section, "SummonCapPerItemLevel", capPerLevel, $"Additional {staffName} summons allowed per item-quality level above 1. 0 keeps the base cap constant. Ignored while Base Summon Cap is -1.",
                    new AcceptableValueRange<int>(0, 200)));
            MigrateStaffSummonCapConfig(section, config, baseCap, capPerLevel);
            return config;
        }

        /// <summary>
        /// Converts up to four old caps (BaseSpawnCapLevel1 to BaseSpawnCapLevel4) into a base
        /// value plus a per-level step. It does this only when the startup snapshot is loaded and
        /// at least one new key is absent from it. It writes only the new settings that are
        /// missing, so a value the user already set is never replaced.
        /// </summary>
        private void MigrateStaffSummonCapConfig(string section, StaffSummonConfig config, int defaultBase, int defaultPerLevel)
        {
            // Without the raw snapshot there is no way to tell which keys the file held, so
            // nothing is migrated.
            if (!_startupRawConfigSnapshotLoaded)
            {
                return;
            }

            // Each new key is looked up under its defined key and its plain name, covering both
            // spellings a saved file may use.
            var hasNewBase = TryGetStartupRawConfigValue(section, new[] { config.BaseSummonCap.Definition.Key, "BaseSummonCap" }, out _, out _);
            var hasNewPerLevel = TryGetStartupRawConfigValue(section, new[] { config.SummonCapPerItemLevel.Definition.Key, "SummonCapPerItemLevel" }, out _, out _);
            if (hasNewBase && hasNewPerLevel)
            {
                return;
            }

            // Old levels that are absent from the file are filled with what the current defaults
            // would give at that level. For Dead Raiser the defaults are 1, 2, 3 and 4; for Spirit
            // Caller they are all -1.
            var oldCaps = new int[4];
            var anyOldCap = false;
            for (var index = 0; index < oldCaps.Length; ++index)
            {
                oldCaps[index] = defaultBase < 0 ? -1 : defaultBase + defaultPerLevel * index;
                var oldKey = $"BaseSpawnCapLevel{index + 1}";
                // Each old key is tried under its pretty, plain and legacy-title spellings.
                if (TryGetStartupRawConfigValue(section, new[] { PrettyConfigKey(oldKey), oldKey, LegacyTitleConfigKey(oldKey) }, out var rawValue, out _))
                {
                    anyOldCap = true;
                    // A single unparsable old value stops the whole migration, even if the other
                    // levels parsed, and the new defaults stay.
                    if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCap))
                    {
                        Logger.LogWarning($"[{section}] Old summon cap '{oldKey}' is invalid; using the new cap defaults. Review Base Summon Cap and Summon Cap Per Item Level.");
                        return;
                    }

                    // Clamped to the same -1 to 200 range that the new base setting accepts.
                    oldCaps[index] = Math.Max(-1, Math.Min(200, parsedCap));
                }
            }

            // None of the old keys is present, so the defaults bound above stay as they are.
            if (!anyOldCap)
            {
                return;
            }

            var baseCap = oldCaps[0];
            // The step is taken from levels 1 and 2. A base of -1 means native, and in that case
            // the step is forced to 0, so every level must also be -1 to count as linear.
            var perLevel = baseCap < 0 ? 0 : oldCaps[1] - baseCap;
            // A negative step is rejected. For example, old caps 4, 3, 2, 1 do not migrate.
            var linearProgression = perLevel >= 0;
            for (var index = 0; index < oldCaps.Length; ++index)
            {
                // Each level is compared with base + step × index, capped at 200. Caps 2, 4, 6, 8
                // give base 2 and step 2. Caps 150, 180, 200, 200 also pass, because 210 and 240
                // are capped to 200. A single old Spirit Caller value of 3 with the other levels
                // defaulting to -1 gives a step of -4 and fails.
                linearProgression &= oldCaps[index] == (baseCap < 0 ? -1 : Math.Min(200, baseCap + perLevel * index));
            }

            // Two settings can only express a straight line, so any other shape is refused with a
            // warning instead of being approximated.
            if (!linearProgression)
            {
                Logger.LogWarning($"[{section}] The old summon caps are not a linear progression and cannot be preserved by two settings. Using the new cap defaults; review Base Summon Cap and Summon Cap Per Item Level.");
                return;
            }

            // Records the serialized migrated value in the inherited-values map, next to the other
            // values inherited at startup.
            if (!hasNewBase)
            {
                config.BaseSummonCap.Value = baseCap;
                _startupInheritedConfigValues[config.BaseSummonCap] = config.BaseSummonCap.GetSerializedValue();
            }

            if (!hasNewPerLevel)
            {
                config.SummonCapPerItemLevel.Value = perLevel;
                _startupInheritedConfigValues[config.SummonCapPerItemLevel] = config.SummonCapPerItemLevel.GetSerializedValue();
            }
        }

        /// <summary>
        /// Maps each staff prefab to the name used in section headings and descriptions. An
        /// unlisted prefab falls back to its own prefab name.
        /// </summary>
        private static string StaffDisplayName(string prefabName)
        {
            switch (prefabName)
            {
                case "StaffFireball": return "Staff of Embers";
                case "StaffIceShards": return "Staff of Frost";
                case "StaffClusterbomb": return "Staff of Fracturing";
                case "StaffGreenRoots": return "Staff of the Wild";
                case "StaffLightning": return "Dundr";
                case "StaffShield": return "Staff of Protection";
                case "StaffSkeleton": return "Dead Raiser";
                case "StaffRedTroll": return "Trollstav";
                case "StaffOrbofAhri": return "Echo Spike";
                case "StaffSpiritCaller": return "Spirit Caller";
                case "StaffFrostOrbs": return "Northern Vengeance";
                case "StaffThunderBlood": return "Lightning Strike";
                default: return prefabName;
            }
        }

        /// <summary>
        /// Every staff section has the form "Magic - &lt;display name&gt;"; for example,
        /// StaffGreenRoots gives "Magic - Staff of the Wild", which matches the literal section
        /// used for the vine rows.
        /// </summary>
        private static string StaffSection(string prefabName)
        {
            return $"Magic - {StaffDisplayName(prefabName)}";
        }
    }
}
