/*
 * Binds each weapon category's jump-attack settings, plus the running- and jump-attack multipliers
 * for building damage and staggered-enemy damage. Each resulting entry is stored on the plugin
 * under its weapon category. AddJumpAttackConfig first works out a few facts about the category
 * that decide its defaults, then turns the caller's section into the jump-attack feature section
 * and binds every setting under it. Most of those settings go into one JumpAttackConfig. The
 * Register helpers each bind one float entry in a Destruction or Stagger feature section, record
 * it by category and return that same entry. No value is read back here; the stored entries carry
 * the live settings for other code to look up by category.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Binds one category's jump-attack settings from the caller's base section and the per-weapon
    /// damage and enable defaults. animationSpeedDefault and pvpDamageDefault default to 1, which
    /// the descriptions treat as no change. Every entry is stored under the category exactly as
    /// passed. SpearAlt therefore keeps its own entries, separate from Atgeir, even though most of
    /// its defaults are looked up as Atgeir.
    /// </summary>
    private void AddJumpAttackConfig(WeaponCategory category, string section, bool enabledByDefault, float damageDefault, float animationSpeedDefault = 1f, float pvpDamageDefault = 1f)
    {
        // When true, most jump-specific defaults below are skipped. Many float settings become 1,
        // and counter damage, rotation lock and both hit-through flags default to false.
        bool smoothbrainDualWield = IsSmoothbrainDualWieldCategory(category);
        // Only SpearAlt is remapped, to Atgeir. Every other category maps to itself. For example,
        // SpearAlt reads DefaultGooJumpAttackStaggerMultiplier(Atgeir), while OneHandedAxe reads
        // its own value.
        WeaponCategory rawCategory = category == WeaponCategory.SpearAlt ? WeaponCategory.Atgeir : category;
        // Read only on the dual-wield path. There, the multi-target penalty and multi-hit defaults
        // come from this base moveset category paired with rawCategory's jump role, not from the
        // jump-attack tables.
        WeaponCategory moveSetCategory = smoothbrainDualWield ? SmoothbrainDualWieldBaseCategory(category) : rawCategory;
        // Affects only description text: it swaps in wording for the Dual Axes jump attack. No
        // default value depends on it.
        bool dualAxes = category == WeaponCategory.DualAxes;
        // Looked up with the unmapped category, unlike most defaults. The same value is bound as
        // the PvP stagger default and printed into that setting's description with "0.###" and the
        // invariant culture. For example, 1.5 prints as "1.5" and 2 prints as "2", with a dot
        // separator in any locale, so the text always matches the default.
        float pvpStaggerMultiplier = DefaultGooJumpAttackPvpStaggerMultiplier(category);
        // Sets the JumpAttackPvpCanBeParried default and picks the parry wording in both the PvP
        // stagger description and the can-be-parried description.
        bool pvpStaggerCanBeParried = DefaultGooSpecialAttackPvpCanBeParried(rawCategory);
        // This reassignment must come before any binding below. Every entry, including the
        // Destruction and Stagger ones derived from it, is placed relative to the jump-attack
        // section rather than the caller's base section.
        section = WeaponFeatureSection(section, "Jump Attack");
        // Stored in its own category-keyed collection outside JumpAttackConfig, defaulting to
        // false.
        JumpSwingStaminaConfigs[category] = BindConfig(section, "JumpAttackConsumeStaminaOnSwing", false, SwingStaminaDescription);
        // Bound before the JumpAttackConfig is built because the result is passed as that
        // constructor's second argument.
        JumpAttackUsedSetting used = BindJumpAttackUsedConfig(category, section);
        // Both helpers receive the jump-attack section and remove a trailing " - Jump Attack"
        // before adding their own feature name. Their entries therefore sit beside the jump-attack
        // section, not inside it.
        RegisterJumpAttackBuildingDamageMultiplier(category, section);
        RegisterJumpAttackStaggeredEnemyDamageMultiplier(category, section);
        // Only the one-handed axe binds this additive thickness. For any other category the field
        // is not assigned here and keeps whatever value it already holds.
        if (category == WeaponCategory.OneHandedAxe)
        {
            // Default 0.4 meters. Per the description, this is added after the thickness
            // multipliers rather than multiplied by them.
            OneHandedAxeJumpAttackHitRayAddedThicknessMeters = BindConfig(section, "JumpAttackHitRayAddedThicknessMeters", 0.4f,
                "Additive melee hit-ray thickness in meters for the one-handed axe jump attack only. This is added after normal jump-attack thickness multipliers because the source 1H axe secondary-style ray has no meaningful vanilla ray thickness. Recommended 0.4 m. Like the rest of the jump-attack tuning, Set to vanilla (All) keeps this value and turns jump attacks off.");
        }
        // The arguments are positional, so their order must match the JumpAttackConfig
        // constructor's parameters. Inserting, removing or moving one BindConfig call shifts every
        // later value into the wrong parameter, and same-typed floats would not produce a compile
        // error. The common default pattern is 1 for dual-wield, otherwise a rawCategory table
        // value. Fixed defaults include block cancel AfterHitbox, hyperarmor Off, movement
        // FullAnimation, lunge BeforeHitbox with multiplier 0 (1 for dual-wield), PvP counter
        // damage 1.15, and recovery speed 0.8 for the one-handed axe, otherwise 1.
        JumpAttackConfigs[category] = new JumpAttackConfig(
            BindConfig(section, "EnableJumpAttack", enabledByDefault,
                "If true, a primary melee attack initiated while airborne and not swimming uses this weapon category's configured jump-attack moveset. This is independent of running attacks."),
            used,
            BindConfig(section, "JumpAttackDamageMultiplier", damageDefault,
                "Damage multiplier used only by this weapon category's jump attack. This overrides normal attack-slot damage multipliers for the special jump attack. Recommended defaults use 0.75x for every jump attack whose selected Primary3 is Valheim's native 2x end-of-chain finisher; unrelated jump sources keep their authored defaults."),
            BindConfig(section, "JumpAttackStaggerMultiplier", smoothbrainDualWield ? 1f : DefaultGooJumpAttackStaggerMultiplier(rawCategory),
                "Outgoing stagger multiplier used only by this weapon category's jump attack. This overrides normal attack-slot stagger calibration before airborne stagger is applied. Recommended defaults are 2.8x for Two-Handed Swords, Two-Handed Axes, and Atgeirs; 1.4x for One-Handed Swords, One-Handed Axes, and Clubs/Maces; and 1x otherwise."),
            BindConfig(section, "JumpAttackStaminaRateMultiplier", smoothbrainDualWield ? 1f : DefaultJumpAttackStaminaRateMultiplier(rawCategory),
                "Attack stamina-cost multiplier used only by this weapon category's jump attack. This is keyed to the real weapon category, not the borrowed/selected moveset. Recommended defaults are 1.4x for Two-Handed Swords and Two-Handed Axes and 1x for other jump-attack categories; 1 leaves vanilla stamina cost unchanged."),
            BindConfig(section, "JumpAttackAnimationSpeedMultiplier", animationSpeedDefault,
                "Swing animation-speed multiplier used only by this weapon category's jump attack. This overrides normal attack-slot animation speed for the special moveset."),
            BindConfig(section, "JumpAttackRecoveryAnimationSpeedMultiplier", category == WeaponCategory.OneHandedAxe ? 0.8f : 1f,
                "Recovery animation-speed multiplier used only by this weapon category's jump attack after the animation's final hit event. This does not inherit the selected vanilla attack slot's recovery-speed config."),
            BindConfig(section, "JumpAttackBlockCancelMode", BlockCancelMode.AfterHitbox,
                "Block-cancel window used only by this weapon category's jump attack. Off (Disabled) prevents block canceling. Startup (BeforeHitbox) allows startup cancel and suppresses the hitbox. Recovery (AfterHitbox) allows recovery cancel after the hitbox. Startup or recovery (FullAnimation) allows either."),
            BindConfig(section, "JumpAttackBlockCancelAnimationSpeedMultiplier", DefaultBlockCancelAnimationSpeedMultiplier(rawCategory),
                "Animation-speed multiplier applied when block cancel starts for this jump attack. 2 means the remaining attack animation plays at 2x speed. 1 leaves animation speed unchanged."),
            BindConfig(section, "JumpAttackHyperArmorMode", HyperArmorMode.Off,
                "Hyperarmor mode used only by this weapon category's jump attack. Hyperarmor never stops a full stagger bar. Recommended default is Off for every jump attack."),
            BindConfig(section, "JumpAttackHyperArmorDamageTakenMultiplier", 1f,
                "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. Damage taken multiplier while this jump attack's hyperarmor is active. Recommended default is 1 because jump attacks do not have hyperarmor by default."),
            BindConfig(section, "JumpAttackHyperArmorStaggerTakenMultiplier", DefaultJumpAttackHyperArmorStaggerTakenMultiplier(rawCategory),
                "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. How fast hits fill your stagger bar while this jump attack's hyperarmor is active; a full bar always staggers you and ends the attack. Recommended defaults: two-handed swords/axes 0.55, atgeirs 0.65, others 1. Activation is controlled separately by JumpAttackHyperArmorMode."),
            BindConfig(section, "JumpAttackHyperArmorKnockbackTakenMultiplier", 1f,
                "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. Knockback taken multiplier while this jump attack's hyperarmor is active. Recommended default is 1 because jump attacks do not have hyperarmor by default."),
            BindConfig(section, "JumpAttackPvpHyperArmorDamageTakenMultiplier", 1f,
                "Incoming damage multiplier while this attack's hyperarmor is active against another player. Replaces the corresponding PvE hyperarmor multiplier. The selected value stacks multiplicatively with applicable armor, global and other mitigation. 0 grants immunity to this contribution; 1 gives no per-attack hyperarmor reduction."),
            BindConfig(section, "JumpAttackPvpHyperArmorStaggerTakenMultiplier", DefaultPvpHyperArmorStaggerTakenMultiplier(rawCategory, DefaultJumpAttackHyperArmorStaggerTakenMultiplier(rawCategory)),
                "Your PvP stance: how fast another player's hits fill your stagger bar while this attack's hyperarmor is active. Replaces the PvE value and multiplies with armor and other mitigation. A full bar always staggers you and ends the attack. Below 1 at a hit, a parry of that hit does not stagger you. 0 adds nothing to the bar; 1 gives no reduction."),
            BindConfig(section, "JumpAttackPvpHyperArmorKnockbackTakenMultiplier", 1f,
                "Incoming knockback multiplier while this attack's hyperarmor is active against another player. Replaces the corresponding PvE hyperarmor multiplier. The selected value stacks multiplicatively with applicable armor, global and other mitigation. 0 grants immunity to this contribution; 1 gives no per-attack hyperarmor reduction."),
            BindConfig(section, "JumpAttackCounterDamageEnabled", !smoothbrainDualWield && DefaultJumpAttackCounterDamageEnabled(rawCategory),
                "If true, this jump attack can deal counter damage. Recommended default mirrors the selected jump moveset's counter-damage setting, so spear Primary1 jump attacks keep counter damage."),
            BindConfig(section, "JumpAttackCounterDamageMultiplier", smoothbrainDualWield ? 1f : DefaultJumpAttackCounterDamageMultiplier(rawCategory),
                dualAxes
                    ? "PvE counter-damage multiplier for this jump attack. Recommended 1 because the Dual Axes jump attack is off by default. Multiplies the global PvE counter setting; PvP uses its own settings."
                    : "PvE counter-damage multiplier for this jump attack. Recommended mirrors the selected jump moveset; the alternate spear moveset uses 1.5x. Multiplies the global PvE counter setting; PvP uses its own settings."),
            BindConfig(section, "JumpAttackPvpCounterDamageMultiplier", 1.15f,
                "PvP counter-damage multiplier for this jump attack, before the PvP damage curve. Multiplies the global PvP counter setting; PvE counter settings do not apply. Recommended 1.15 adds 15% before the curve, about 7% on large hits. Ignored while this weapon type's Apply GCO PvP is Off; vanilla disables jump attacks."),
            BindConfig(section, "JumpAttackHitStopDurationMultiplier", smoothbrainDualWield ? 1f : DefaultJumpAttackHitStopDurationMultiplier(rawCategory),
                dualAxes
                    ? "Hit-stop duration multiplier for this jump attack. Recommended default is 1x because the Dual Axes jump attack is off by default."
                    : "Hit-stop duration multiplier for this jump attack. Recommended default follows this weapon type's hit-stop multiplier, except 2H Axe jump attack defaults to 5x."),
            BindConfig(section, "JumpAttackPvpHitStopDurationMultiplier", smoothbrainDualWield ? 1f : DefaultJumpAttackPvpHitStopDurationMultiplier(rawCategory),
                "PvP-only hit-stop duration multiplier for this jump attack. This multiplies vanilla hit-stop directly and does not stack with PvE hit-stop duration multipliers; 2H Axe jump attack defaults to 5x."),
            BindConfig(section, "JumpAttackChopDamageMultiplier", smoothbrainDualWield ? 1f : DefaultGooJumpAttackChopDamageMultiplier(rawCategory),
                dualAxes
                    ? "Chop damage multiplier used only by this jump attack. Recommended default is 1 because the Dual Axes jump attack is off by default."
                    : "Chop damage multiplier used only by this jump attack. Recommended default is 0.5 so jump attacks do reduced chop damage."),
            BindConfig(section, "JumpAttackPickaxeDamageMultiplier", smoothbrainDualWield ? 1f : DefaultGooJumpAttackPickaxeDamageMultiplier(rawCategory),
                dualAxes
                    ? "Pickaxe damage multiplier used only by this jump attack. Recommended default is 1 because the Dual Axes jump attack is off by default."
                    : "Pickaxe damage multiplier used only by this jump attack. Recommended default is 0 so jump attacks do no pickaxe damage."),
            BindConfig(section, "JumpAttackSneakDamageMultiplier", smoothbrainDualWield ? 1f : DefaultGooJumpAttackSneakDamageMultiplier(rawCategory),
                "Local sneak damage multiplier used only by this jump attack. Final runtime sneak damage equals Global Sneak Damage Multiplier x this local value."),
            BindConfig(section, "JumpAttackMovementModifier", smoothbrainDualWield ? 1f : DefaultGooJumpAttackMovementModifier(rawCategory),
                "Attack movement-speed factor used only during jump attacks for live Attack.m_speedFactor / Humanoid.GetAttackSpeedFactorMovement. This does not inherit the selected vanilla attack slot's attack movement config. 0 disables normal input movement; 1 allows full normal movement during the jump attack."),
            BindConfig(section, "JumpAttackMovementApplicationMode", AttackMovementApplicationMode.FullAnimation,
                "Controls when JumpAttackMovementModifier applies. Startup (BeforeHitbox) lasts until the first hit event; First to last hit (DuringHitbox) covers all hit events and at least the next physics update, even for one hit; Recovery (AfterHitbox) applies afterward; Whole attack (FullAnimation) covers the full native attack animation."),
            BindConfig(section, "JumpAttackRotationFactor", smoothbrainDualWield ? 1f : DefaultGooJumpAttackRotationFactor(rawCategory),
                "Attack-rotation multiplier used only by this weapon category's jump attack. It replaces the ordinary weapon-role Attack Rotation Factor. Knives and paired Dual Knives use the unmodified one-handed sword Primary1 baseline; other weapons use the selected attack's native/base rotation. 1x keeps that baseline, while Global Attack Rotation Multiplier still applies. 0 prevents turning. Recommended local default is 1x for two-handed swords/axes and 1.5x for other categories."),
            BindConfig(section, "JumpAttackLockRotationAfterAttackTrigger", !smoothbrainDualWield && DefaultGooJumpAttackLockRotationAfterAttackTrigger(rawCategory),
                dualAxes
                    ? "If true, this jump attack locks rotation to 0 after Valheim's hitbox event until recovery ends. Recommended default is false because the Dual Axes jump attack is off by default."
                    : "If true, this jump attack locks rotation to 0 after Valheim's hitbox event until recovery ends. Recommended default is true."),
            BindConfig(section, "JumpAttackPvpDamageMultiplier", pvpDamageDefault,
                "PvP damage multiplier used only by this weapon category's jump attack when the victim is a player/PvP-test-dummy. 1 leaves PvP damage unchanged."),
            BindConfig(section, "JumpAttackPvpStaggerMultiplier", pvpStaggerMultiplier,
                "PvP stagger multiplier used only by this weapon category's jump attack. " + (dualAxes
                    ? "The recommended settings keep 99 because the Dual Axes jump attack is off by default."
                    : "Every jump attack is level 3: it breaks every stance and every guard's normal block except a tower's" + (pvpStaggerCanBeParried ? "; a buckler's parry holds it, and a heavy weapon's parry sometimes does" : "; this one cannot be parried") + ". The recommended settings use " + pvpStaggerMultiplier.ToString("0.###", CultureInfo.InvariantCulture) + " for this jump attack.") + " This changes stagger buildup, not stagger duration; 1 leaves the PvP stagger unchanged. Like the rest of the jump-attack tuning, Set to vanilla (All) keeps this value and turns jump attacks off."),
            BindConfig(section, "JumpAttackPvpCanBeParried", pvpStaggerCanBeParried, PvpCanBeParriedDescription(pvpStaggerCanBeParried, "this attack")),
            BindConfig(section, "JumpAttackPvpStaggerDurationSeconds", smoothbrainDualWield ? DefaultPvpStaggerDuration(category, DefaultJumpAttackRole(rawCategory)) : DefaultGooJumpAttackPvpStaggerDurationSeconds(rawCategory),
                "PvP-only stagger animation duration when this jump attack actually breaks a player/PvP-test-dummy stagger bar. 0 disables PvP stagger damage for this jump attack."),
            BindConfig(section, "JumpAttackPvpKnockbackForceMultiplier", 1f,
                "PvP-only knockback/push-force multiplier used only by this weapon category's jump attack. 1 leaves vanilla PvP knockback unchanged."),
            BindConfig(section, "JumpAttackKnockbackForceMultiplier", DefaultGooKnockbackForceMultiplier(rawCategory),
                "Outgoing knockback/push-force multiplier used only by this weapon category's jump attack. This overrides normal attack-slot knockback; 1 leaves vanilla knockback unchanged."),
            BindConfig(section, "JumpAttackAdrenalineMultiplier", DefaultGooAttackAdrenalineMultiplier(rawCategory),
                "Adrenaline multiplier used only by this weapon category's jump attack. This overrides normal attack-slot adrenaline; 1 leaves vanilla adrenaline unchanged."),
            BindConfig(section, "JumpAttackLungeDistanceMultiplier", smoothbrainDualWield ? 1f : 0f,
                "Root-motion/lunge-distance multiplier used only by this weapon category's jump attack. It scales only positive forward animation-authored root motion; backward and sideways root motion are preserved. Recommended default is 0 so jump attacks do not lunge forward; the alternate spear moveset uses 1.2."),
            BindConfig(section, "JumpAttackLungeApplicationMode", LungeApplicationMode.BeforeHitbox,
                "Controls when the jump-attack lunge multiplier applies. Startup (BeforeHitbox) stops scaling root motion at Valheim's hitbox event; Whole attack (FullAnimation) keeps scaling for the full attack animation."),
            BindConfig(section, "Jump Attack Start Noise Multiplier", 1f, "AI aggro/noise radius multiplier for jump-attack start noise. 1 is vanilla/no-op."),
            BindConfig(section, "Jump Attack Hit Noise Multiplier", 1f, "AI aggro/noise radius multiplier for jump-attack hit noise. 1 is vanilla/no-op."),
            BindConfig(section, "Jump Attack Hit Ray Range", 1f, "Melee hit-ray range multiplier used only during jump attacks. Scales Attack.m_attackRange. 1 is vanilla/no-op."),
            BindConfig(section, "Jump Attack Hit Ray Thickness", DefaultGooJumpAttackHitRayThicknessMultiplier(rawCategory), "Melee hit-ray thickness multiplier used only during jump attacks. Scales Attack.m_attackRayWidth and m_attackRayWidthCharExtra. 1 is vanilla/no-op; in the recommended settings, atgeir jump attacks use 2.0x."),
            BindConfig(section, "Jump Attack Hit Ray Start Height", DefaultGooJumpAttackHitRayStartHeight(), "Melee hit-ray start-height multiplier used only during jump attacks. Scales Attack.m_attackHeight. 1 is vanilla/no-op."),
            BindConfig(section, "Jump Attack Hit Ray Offset", 1f, "Melee hit-ray sideways offset multiplier used only during jump attacks. Scales Attack.m_attackOffset. 1 is vanilla/no-op."),
            BindConfig(section, "Jump Attack Hitbox Type", DefaultGooJumpAttackHitboxType(rawCategory), "Hitbox fan direction used only during jump attacks. Horizontal uses Valheim's yaw fan; Vertical uses Valheim's pitch fan. Vanilla/no-op values restore the mod's best-known vanilla direction for this attack."),
            BindConfig(section, "Jump Attack Hit Ray Angle", 1f, "Multiplier for jump-attack hit-ray fan angle, Attack.m_attackAngle. 1 is vanilla/no-op."),
            BindConfig(section, "Jump Attack Multi Target Damage Penalty", smoothbrainDualWield ? DefaultGooBaseMultiTargetDamagePenaltyMode(moveSetCategory, DefaultJumpAttackRole(rawCategory)) : DefaultGooJumpAttackMultiTargetDamagePenaltyMode(rawCategory), "Controls Attack.m_lowerDamagePerHit for this jump attack. On (Enabled) allows Valheim's multi-target damage falloff and forces Hit through enemies off; Off (Disabled) prevents damage loss across multiple targets.")
        );
        // Multi-hit and the two hit-through flags are stored in separate category-keyed
        // collections, not in JumpAttackConfig. For dual-wield categories, the multi-hit default
        // comes from the base moveset with the jump role. Otherwise it comes from rawCategory's
        // jump-attack table.
        JumpAttackMultiHitEnabled[category] = BindConfig(section, "Jump Attack Multi Hit",
            smoothbrainDualWield ? DefaultGooBaseMultiHitEnabled(moveSetCategory, DefaultJumpAttackRole(rawCategory)) : DefaultGooJumpAttackMultiHitEnabled(rawCategory),
            "If true, this jump attack may damage multiple valid targets collected by the melee hit ray. Multi Hit controls how many collected targets receive damage; it does not control whether an individual ray continues through a target.");
        // Defaults to false for dual-wield categories. Otherwise the default comes from
        // rawCategory's jump-attack table. The value is bound and stored here without being
        // checked against the multi-target penalty setting.
        JumpAttackHitThroughTargetsEnabled[category] = BindConfig(section, "Jump Attack Hit Through Mobs", !smoothbrainDualWield && DefaultGooJumpAttackHitThroughMobsEnabled(rawCategory),
            "If true, each individual jump-attack hit ray continues through characters, creatures, and players instead of stopping at the first valid character target. This is always forced off while Multi-target damage falloff is On (Enabled).");
        // Follows the same default rule as hit-through-mobs. Dual-wield categories get false;
        // other categories use rawCategory's table.
        JumpAttackHitThroughWallsEnabled[category] = BindConfig(section, "Jump Attack Hit Through Walls", !smoothbrainDualWield && DefaultGooJumpAttackHitThroughWallsEnabled(rawCategory),
            "If true, each individual jump-attack hit ray continues through non-character obstructions such as terrain, buildings, rocks, trees, and other destructibles. This is independent from Hit through enemies.");
    }

    /// <summary>
    /// Binds the running attack's building-damage multiplier with default 1. It stores the entry
    /// under the category and returns the same entry.
    /// </summary>
    private ConfigEntry<float> RegisterRunningAttackBuildingDamageMultiplier(WeaponCategory category, string baseSection)
    {
        // baseSection is used as given, with no suffix removal, unlike the jump-attack helpers
        // below.
        string destructionSection = WeaponFeatureSection(baseSection, "Destruction");
        ConfigEntry<float> entry = BindConfig(destructionSection, "RunningAttackDamageToBuildingsMultiplier", 1f,
            "Multiplier for damage dealt by this weapon category's modded running attack to WearNTear buildings/pieces. Stacks after player/global building damage and normal outgoing damage tuning. 1 is vanilla/no-op.");
        // Assigning through the indexer replaces any entry already stored under this category.
        RunningAttackBuildingDamageMultipliers[category] = entry;
        return entry;
    }

    /// <summary>
    /// Jump-attack counterpart of the running-attack helper. It takes the jump-attack section,
    /// which AddJumpAttackConfig has already derived, and binds a default of 1 under the
    /// Destruction feature.
    /// </summary>
    private ConfigEntry<float> RegisterJumpAttackBuildingDamageMultiplier(WeaponCategory category, string jumpSection)
    {
        // Removes an exact trailing " - Jump Attack" using an ordinal, case-sensitive comparison.
        // For example, "Clubs - Jump Attack" becomes "Clubs", and "Clubs" then goes to
        // WeaponFeatureSection with "Destruction". A section without that exact suffix, such as
        // one ending in lower-case " - jump attack", is passed through unchanged.
        string destructionSection = WeaponFeatureSection(jumpSection.EndsWith(" - Jump Attack", StringComparison.Ordinal) ? jumpSection.Substring(0, jumpSection.Length - " - Jump Attack".Length) : jumpSection, "Destruction");
        ConfigEntry<float> entry = BindConfig(destructionSection, "JumpAttackDamageToBuildingsMultiplier", 1f,
            "Multiplier for damage dealt by this weapon category's modded jump attack to WearNTear buildings/pieces. Stacks after player/global building damage and normal outgoing damage tuning. 1 is vanilla/no-op.");
        // Written under the category as passed, so SpearAlt and Atgeir keep separate building
        // multipliers.
        JumpAttackBuildingDamageMultipliers[category] = entry;
        return entry;
    }
    /// <summary>
    /// Binds the running attack's staggered-enemy damage multiplier under the Stagger feature of
    /// the base section and returns the stored entry. The description treats it as local: it is
    /// combined with the global staggered-enemy multiplier as global times local.
    /// </summary>
    private ConfigEntry<float> RegisterRunningAttackStaggeredEnemyDamageMultiplier(WeaponCategory category, string baseSection)
    {
        string staggerSection = WeaponFeatureSection(baseSection, "Stagger");
        // The default comes from DefaultGooExecutionLocalMultiplier using the category as passed.
        // No SpearAlt-to-Atgeir remapping happens in these helpers.
        ConfigEntry<float> entry = BindConfig(staggerSection, "RunningAttackDamageToStaggeredEnemyMultiplier", DefaultGooExecutionLocalMultiplier(category),
            "Local final damage multiplier for this weapon category's running attack against staggered PvE enemies. Stacks with GlobalDamageToStaggeredEnemiesMultiplier as global x local and replaces Valheim's normal staggered-enemy execution-damage result. 1 leaves the global value unchanged.");
        RunningAttackStaggeredEnemyDamageMultipliers[category] = entry;
        return entry;
    }
    /// <summary>
    /// Jump-attack counterpart of the running-attack stagger helper, called by AddJumpAttackConfig
    /// with the jump-attack section.
    /// </summary>
    private ConfigEntry<float> RegisterJumpAttackStaggeredEnemyDamageMultiplier(WeaponCategory category, string jumpSection)
    {
        // Uses the same suffix removal as the building-damage helper, so "Atgeirs - Jump Attack"
        // would become "Atgeirs" before "Stagger" is added. A section without the exact suffix is
        // used unchanged.
        string staggerSection = WeaponFeatureSection(jumpSection.EndsWith(" - Jump Attack", StringComparison.Ordinal) ? jumpSection.Substring(0, jumpSection.Length - " - Jump Attack".Length) : jumpSection, "Stagger");
        // AddJumpAttackConfig passes the unmapped category here. SpearAlt's default therefore
        // comes from DefaultGooExecutionLocalMultiplier(SpearAlt), not from the Atgeir lookup most
        // jump defaults use.
        ConfigEntry<float> entry = BindConfig(staggerSection, "JumpAttackDamageToStaggeredEnemyMultiplier", DefaultGooExecutionLocalMultiplier(category),
            "Local final damage multiplier for this weapon category's jump attack against staggered PvE enemies. Stacks with GlobalDamageToStaggeredEnemiesMultiplier as global x local and replaces Valheim's normal staggered-enemy execution-damage result. 1 leaves the global value unchanged.");
        // Replaces any earlier entry for this category, keeping one staggered-enemy multiplier per
        // jump-attack category.
        JumpAttackStaggeredEnemyDamageMultipliers[category] = entry;
        return entry;
    }
}
