/*
 * Registers per-weapon roll-attack settings and applies them while a roll attack runs.
 * AddRollAttackConfig binds one row per setting, seeding most defaults from the swing that
 * DefaultRollAttackUsed picks for the category. It stores the finished RollAttackConfig in
 * RollAttackConfigs and adds entries to RollAttackEntries, which ApplyRollAttackRecommendedValues
 * and AddRollAttackRowsToFeatureResets later walk. When an attack starts, TryStartRollAttack
 * checks the gates, rewrites the Attack to the chosen swing or secondary, tags it with the Roll
 * flag and stores a damage compensation factor on its runtime data. Later hit-time queries use
 * TryGetRollAttackContext to find the player's live roll-tagged attack and return the settings for
 * that attack's category.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Runtime.InteropServices;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Binds every roll-attack row for one weapon category and records the result. Defaults come
    /// from the per-role defaults of the category returned by RollDefaultSourceCategory, read at
    /// the designated swing's role, so the rows start as copies of that swing.
    /// </summary>
    private void AddRollAttackConfig(WeaponCategory category, string baseSection)
    {
        var section = WeaponFeatureSection(baseSection, "Roll Attack");
        // Alternate sledges read their defaults from the two-handed axe, so the two-handed-axe
        // special cases below, which test sourceCategory, cover both categories.
        var sourceCategory = RollDefaultSourceCategory(category);
        var source = GetConfig(sourceCategory);
        // The designated swing is fixed at bind time, so every default below is taken from this
        // role. Changing RollAttackUsed later does not rewrite any of them.
        var defaultUsed = DefaultRollAttackUsed(category);
        var defaultRole = RoleFromRunningAttackUsed(defaultUsed);
        // The arguments are positional, so the order of these rows must match the RollAttackConfig
        // constructor's parameter order. Moving or inserting a row shifts every later setting into
        // the wrong field.
        var settings = new RollAttackConfig(
            BindRollRow(section, "EnableRollAttack", DefaultRollAttackEnabled(category),
                "A primary press during a roll or its recovery selects this weapon type's roll attack when the press can start. Secondary attacks keep their own behavior; a held button alone does not select a roll attack. Attack cancels roll recovery controls whether it may cut recovery. The natural combo continues from the played swing. Follows the Roll attacks master and this weapon's Apply GCO roll attacks gate. Server-authoritative when Sync config is On; recommended On, vanilla Off."),
            BindRollRow(section, "RollAttackUsed", defaultUsed,
                "The primary swing or secondary used for a roll attack. A missing swing leaves the ordinary attack path. The alternate spear uses Primary 1 if Secondary is selected. Recommended follows this weapon type's designated roll swing; the hit-ray defaults copy that swing. Changing this does not rewrite other roll settings."),
            BindRollRow(section, "RollAttackDamageMultiplier", DefaultRollAttackDamageMultiplier(category),
                "Damage per hit relative to Primary 1, after removing the played swing's native damage bonus. Multiplies Primary 1's damage setting and the global roll damage factor. Recommended 0.9, or 1.4 for two-handed swords; a two-hit swing deals this on both hits. PvP stagger uses a separate damage basis. The vanilla ruleset disables roll attacks."),
            BindRollRow(section, "RollAttackStaggerMultiplier", source.StaggerPowerValue.Get(defaultRole).DefaultValue,
                "Stagger power for each roll-attack hit. Recommended copies the designated swing's power and application mode. PvP calculates stagger separately from roll health damage, using that swing's recommended damage before the curve, blocking and armor. The global roll stagger and separate PvP factors still apply. Changing Attack used does not rewrite defaults."),
            BindRollRow(section, "RollAttackStaminaRateMultiplier", source.StaminaRateMultiplier.Get(defaultRole).DefaultValue,
                "Stamina cost multiplier for the played swing. Recommended copies the designated swing's stamina setting; the global roll stamina factor also applies. The resource gate and payment use the same cost. Pay stamina per swing can split the payment over hit events. The vanilla ruleset disables roll attacks."),
            BindRollRow(section, "RollAttackAnimationSpeedMultiplier",
                DefaultRollAttackAnimationSpeed(category, source.AttackAnimationSpeedMultiplier.Get(defaultRole).DefaultValue),
                "Swing speed for this roll attack, replacing the played swing's own speed setting. Recommended copies the designated swing, except two-handed swords use 1.1. Global animation and roll speed factors still apply; 1 keeps native swing speed."),
            BindRollRow(section, "RollAttackRecoveryAnimationSpeedMultiplier", source.RecoveryAnimationSpeedMultiplier.Get(defaultRole).DefaultValue,
                "Recovery speed after this roll attack's final hit event. Recommended copies the designated swing. Global recovery and roll recovery factors still apply; 1 keeps native recovery speed."),
            BindRollRow(section, "RollAttackBlockCancelMode", source.BlockCancelMode.Get(defaultRole).DefaultValue,
                "When blocking may cancel this roll attack: Off (Disabled), Startup (BeforeHitbox), Recovery (AfterHitbox) or Startup or recovery (FullAnimation). A startup cancel suppresses its hit. Recommended copies the designated swing's block-cancel window."),
            BindRollRow(section, "RollAttackBlockCancelAnimationSpeedMultiplier", source.BlockCancelAnimationSpeedMultiplier.Get(defaultRole).DefaultValue,
                "Speed applied when block cancel begins during this roll attack. Recommended copies the designated swing; 1 keeps the attack's current animation speed."),
            BindRollRow(section, "RollAttackHyperArmorMode", source.HyperArmorMode.Get(defaultRole).DefaultValue,
                "Hyperarmor window for this roll attack. Recommended copies the designated swing's mode. Hyperarmor reduces the configured incoming contributions but never prevents a full stagger bar from staggering you. Balanced uses this roll attack's separate start percentage."),
            BindRollRow(section, "RollAttackHyperArmorDamageTakenMultiplier", source.DamageTakenMultiplier.Get(defaultRole).DefaultValue,
                "Damage taken during this roll attack's active hyperarmor for PvE or unknown-source hits. Recommended copies the designated swing. PvP uses its separate row; 1 gives no reduction and 0 removes this contribution."),
            BindRollRow(section, "RollAttackHyperArmorStaggerTakenMultiplier", source.StaggerTakenMultiplier.Get(defaultRole).DefaultValue,
                "Stagger build-up taken during this roll attack's active hyperarmor for PvE or unknown-source hits. Recommended copies the designated swing. A full stagger bar still interrupts you. PvP uses its separate row; 1 gives no reduction."),
            BindRollRow(section, "RollAttackHyperArmorKnockbackTakenMultiplier", source.KnockbackTakenMultiplier.Get(defaultRole).DefaultValue,
                "Knockback taken during this roll attack's active hyperarmor for PvE or unknown-source hits. Recommended copies the designated swing. PvP uses its separate row; 1 gives no reduction."),
            BindRollRow(section, "RollAttackPvpHyperArmorDamageTakenMultiplier", source.PvpDamageTakenMultiplierDuringHyperArmor.Get(defaultRole).DefaultValue,
                "PvP damage taken during this roll attack's active hyperarmor. Replaces its PvE value and stacks with armor and other mitigation. Recommended copies the designated swing's PvP value; 1 gives no reduction."),
            BindRollRow(section, "RollAttackPvpHyperArmorStaggerTakenMultiplier", source.PvpStaggerTakenMultiplierDuringHyperArmor.Get(defaultRole).DefaultValue,
                "PvP stagger build-up taken during this roll attack's active hyperarmor. Recommended copies the designated swing's PvP stance. A full stagger bar still interrupts you. Below 1 at a hit, its parry cannot stagger you; 1 gives no reduction."),
            BindRollRow(section, "RollAttackPvpHyperArmorKnockbackTakenMultiplier", source.PvpKnockbackTakenMultiplierDuringHyperArmor.Get(defaultRole).DefaultValue,
                "PvP knockback taken during this roll attack's active hyperarmor. Replaces its PvE value and stacks with other mitigation. Recommended copies the designated swing's PvP value; 1 gives no reduction."),
            BindRollRow(section, "RollAttackCounterDamageEnabled", source.CounterDamageEnabled.Get(defaultRole).DefaultValue,
                "Allows this roll attack to deal counter damage when the target is counter-vulnerable. Recommended copies the designated swing's toggle; the roll counter multiplier sets its strength."),
            BindRollRow(section, "RollAttackCounterDamageMultiplier", source.CounterDamageMultiplier.Get(defaultRole).DefaultValue,
                "PvE counter-damage multiplier for this roll attack. Recommended copies the designated swing. Multiplies the global PvE counter setting; PvP uses its own settings."),
            BindRollRow(section, "RollAttackPvpCounterDamageMultiplier", source.PvpCounterDamageMultiplier.Get(defaultRole).DefaultValue,
                "PvP counter-damage multiplier for this roll attack, before the PvP damage curve. Recommended 1.15. Multiplies the global PvP counter setting; PvE counter settings do not apply. Ignored while this weapon type's Apply GCO PvP is Off."),
            BindRollRow(section, "RollAttackHitStopDurationMultiplier",
                sourceCategory == WeaponCategory.TwoHandedAxe ? 5f : source.HitStopDurationMultiplier.Get(defaultRole).DefaultValue,
                "Hit-stop duration multiplier for this roll attack outside PvP. Recommended copies the designated swing, except two-handed axes and alternate sledges use 5. The global roll hit-stop factor also applies; PvP uses its own row."),
            BindRollRow(section, "RollAttackPvpHitStopDurationMultiplier",
                sourceCategory == WeaponCategory.TwoHandedAxe ? 5f : source.PvpHitStopDurationMultiplier.Get(defaultRole).DefaultValue,
                "PvP hit-stop duration multiplier for this roll attack, replacing its PvE value. Recommended copies the designated swing's PvP row, except two-handed axes and alternate sledges use 5. The global roll PvP hit-stop factor also applies."),
            BindRollRow(section, "RollAttackChopDamageMultiplier", source.ChopDamageMultiplier.Get(defaultRole).DefaultValue,
                "Chop-damage multiplier for this roll attack. Recommended copies the designated swing; 0 removes chop damage and 1 leaves this contribution unchanged."),
            BindRollRow(section, "RollAttackPickaxeDamageMultiplier", source.PickaxeDamageMultiplier.Get(defaultRole).DefaultValue,
                "Pickaxe-damage multiplier for this roll attack. Recommended copies the designated swing; 0 removes pickaxe damage and 1 leaves this contribution unchanged."),
            BindRollRow(section, "RollAttackBackstabDamageMultiplier", BackstabDamageMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "Sneak-damage multiplier for this roll attack against an unaware target. Recommended copies the designated swing. This is separate from flank damage against a target already in combat."),
            BindRollRow(section, "RollAttackMovementSpeedMultiplier", 0f,
                "Input movement during this roll attack. Recommended 0 stops normal input movement for its full animation. Other values use the same movement basis as running attacks, with the category, global attack and global roll movement factors. Lunge is configured separately."),
            BindRollRow(section, "RollAttackMovementApplicationMode", AttackMovementApplicationMode.FullAnimation,
                "When this roll attack's input-movement setting applies. Recommended Whole attack (FullAnimation) keeps it through recovery. Startup (BeforeHitbox) ends it at the hit event."),
            BindRollRow(section, "RollAttackRotationFactor",
                sourceCategory == WeaponCategory.TwoHandedAxe ? 2f : source.AttackRotationFactor.Primary1.DefaultValue,
                "Turning multiplier during this roll attack. Recommended copies Primary 1, except two-handed axes and alternate sledges use 2. Global attack and roll rotation factors also apply. Initial snapping has its own control. -1 preserves the selected attack's native turning."),
            BindRollRow(section, "RollAttackLockRotationAfterAttackTrigger", source.LockRotationAfterAttackTrigger.Primary1.DefaultValue,
                "Stops this roll attack from turning after its hit event. Recommended copies Primary 1's setting. The initial direction snap and rotation before that event still apply."),
            BindRollRow(section, "RollAttackPvpDamageMultiplier", 1f,
                "PvP damage factor for this roll attack, multiplying its normal damage and Primary 1's PvP damage setting before the curve. Recommended 1 adds no further PvP scaling. Ignored while this weapon type's Apply GCO PvP is Off."),
            BindRollRow(section, "RollAttackPvpStaggerMultiplier", DefaultRollAttackPvpStagger(category, source.PvpStaggerMultiplier.Get(defaultRole).DefaultValue),
                "PvP stagger multiplier for each roll-attack hit. Recommended copies the designated swing, except knives use 16, dual knives 10 and [SDW] daggers 12 for a one-hit stagger against an unguarded opponent without hyperarmor in the tested equipment bands. The separate stagger damage calculation keeps roll health damage from reducing build-up after armor. Global roll PvP stagger and the target's defenses still apply; each hit is independent."),
            BindRollRow(section, "RollAttackPvpCanBeParried", source.PvpCanBeParried.Get(defaultRole).DefaultValue,
                PvpCanBeParriedDescription(source.PvpCanBeParried.Get(defaultRole).DefaultValue, "this roll attack")),
            BindRollRow(section, "RollAttackPvpStaggerDurationSeconds", source.PvpStaggerDurationSeconds.Get(defaultRole).DefaultValue,
                "PvP stagger duration when this roll attack breaks a player's or PvP dummy's stagger bar. Recommended copies the designated swing. 0 disables PvP stagger damage for this roll attack."),
            BindRollRow(section, "RollAttackPvpKnockbackForceMultiplier", source.PvpKnockbackForceMultiplier.Get(defaultRole).DefaultValue,
                "PvP push-force multiplier for this roll attack. Recommended copies the designated swing and retains its native push bonus. The global roll PvP knockback factor also applies."),
            BindRollRow(section, "RollAttackKnockbackForceMultiplier", source.KnockbackForceMultiplier.Get(defaultRole).DefaultValue,
                "Push-force multiplier for this roll attack. Recommended copies the designated swing and retains its native push bonus. The global roll knockback factor also applies."),
            BindRollRow(section, "RollAttackAdrenalineMultiplier", source.AdrenalineMultiplier.Get(defaultRole).DefaultValue,
                "Adrenaline gained from this roll attack. Recommended copies the designated swing; the global roll adrenaline factor also applies. Values above 1 add extra adrenaline; values at or below 1 leave the native gain unchanged."),
            BindRollRow(section, "RollAttackLungeDistanceMultiplier", DefaultRollAttackLunge(),
                "Forward root motion during this roll attack. Recommended 1 preserves the played swing's forward lunge before category, global attack and global roll factors. Sideways and backward root motion are preserved."),
            BindRollRow(section, "RollAttackLungeApplicationMode", LungeApplicationMode.BeforeHitbox,
                "When this roll attack's lunge multiplier applies. Recommended Startup (BeforeHitbox) stops scaling at the hit event; Whole attack (FullAnimation) scales forward root motion through the full animation."),
            BindRollRow(section, "Roll Attack Start Noise Multiplier", AttackStartNoiseMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "AI noise-radius multiplier when this roll attack starts. Recommended copies the designated swing; 1 preserves native start noise."),
            BindRollRow(section, "Roll Attack Hit Noise Multiplier", AttackHitNoiseMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "AI noise-radius multiplier when this roll attack hits. Recommended copies the designated swing; 1 preserves native hit noise."),
            BindRollRow(section, "Roll Attack Hit Ray Range", AttackRangeMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "Hit-ray range multiplier for this roll attack. Recommended copies its designated swing's reach. Changing Attack used does not rewrite this value. 1 preserves native range."),
            BindRollRow(section, "Roll Attack Hit Ray Thickness", AttackRayWidthMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "Hit-ray thickness multiplier for this roll attack. Recommended copies its designated swing; 1 preserves native thickness."),
            BindRollRow(section, "Roll Attack Hit Ray Start Height", AttackHitboxHeightMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "Hit-ray start-height multiplier for this roll attack. Recommended copies its designated swing; 1 preserves native start height."),
            BindRollRow(section, "Roll Attack Hit Ray Offset", AttackOffsetMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "Sideways hit-ray offset multiplier for this roll attack. Recommended copies its designated swing; 1 preserves native offset."),
            BindRollRow(section, "Roll Attack Hitbox Type", AttackHitboxTypes[sourceCategory].Get(defaultRole).DefaultValue,
                "Hit-ray fan direction for this roll attack. Recommended copies its designated swing. Horizontal uses a yaw fan; Vertical uses a pitch fan."),
            BindCategorySetting(category != WeaponCategory.DualWieldAxes, section, "Roll Attack Hit Ray Angle", AttackAngleMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "Hit-ray fan-angle multiplier for the roll attack. Recommended copies the played swing's angle; 1 keeps its native angle. The vanilla ruleset disables roll attacks."),
            BindRollRow(section, "Roll Attack Multi Target Damage Penalty", AttackMultiTargetDamagePenaltyModes[sourceCategory].Get(defaultRole).DefaultValue,
                "Multi-target damage falloff for this roll attack. Recommended copies its designated swing. On (Enabled) permits Valheim's falloff and forces Hit through enemies Off; Off (Disabled) prevents this falloff."),
            BindRollRow(section, "RollAttackConsumeStaminaOnSwing", SwingStaminaConfigs[sourceCategory].Get(defaultRole).DefaultValue,
                SwingStaminaDescription),
            BindRollRow(section, "RollAttackDamageToBuildingsMultiplier", AttackBuildingDamageMultipliers[sourceCategory].Get(defaultRole).DefaultValue,
                "Building-damage multiplier for this roll attack. Recommended copies the designated swing; 1 leaves building damage unchanged."),
            BindRollRow(section, "RollAttackDamageToStaggeredEnemyMultiplier", source.DamageToStaggeredEnemyMultiplier.Get(defaultRole).DefaultValue,
                "Damage multiplier against a staggered target for this roll attack. Recommended copies the designated swing and follows the existing staggered-target damage rules."),
            BindRollRow(section, "Roll Attack Multi Hit", AttackMultiHitEnabled[sourceCategory].Get(defaultRole).DefaultValue,
                "Allows this roll attack to damage multiple targets collected by its hit ray. Recommended copies its designated swing. This controls target count, separately from whether a ray passes through a target."),
            BindRollRow(section, "Roll Attack Hit Through Mobs", AttackHitThroughTargetsEnabled[sourceCategory].Get(defaultRole).DefaultValue,
                "Allows each roll-attack ray to pass through character targets. Recommended copies its designated swing. Multi-target damage falloff On (Enabled) always forces this Off."),
            BindRollRow(section, "Roll Attack Hit Through Walls", AttackHitThroughWallsEnabled[sourceCategory].Get(defaultRole).DefaultValue,
                "Allows each roll-attack ray to pass through terrain, buildings, trees, rocks and other non-character obstructions. Recommended copies its designated swing; independent of Hit through enemies."));
        // These three values are plain copies of the source defaults, not bound rows. They never
        // follow later edits to the source swing, and the recommended-values reset does not touch
        // them. Stagger is computed from the designated swing's recommended damage, separately
        // from the roll damage row.
        settings.StaggerMode = source.StaggerMode.Get(defaultRole).DefaultValue;
        settings.StaggerDamageBasis = source.DamageRateMultiplier.Get(defaultRole).DefaultValue;
        settings.PvpStaggerDamageBasis = source.PvpDamageMultiplier.Get(defaultRole).DefaultValue;
        // Keyed by the requested category, not sourceCategory, so an alternate sledge gets its own
        // settings object even though its defaults came from the two-handed axe.
        RollAttackConfigs.Add(category, settings);
        // The angle row is bound through BindCategorySetting with a condition that excludes
        // dual-wield axes, not through BindRollRow. The null check skips it when no entry exists,
        // so it is registered here only when present.
        if (settings.AngleMultiplier.Entry != null)
        {
            RollAttackEntries.Add(settings.AngleMultiplier.Entry);
        }

        // The effects table is indexed by the category's integer value. A null slot means the
        // category has no effect-chance rows, and both roll effect rows are then skipped.
        var effects = AttackEffectChanceTable[(int)category];
        if (effects != null)
        {
        	var effectsSection = WeaponFeatureSection(baseSection, "Effects");
        	// Slot 7 of the PvE and PvP arrays holds the roll rows. The default is computed twice
        	// with the same arguments, once for the value and once for the description text, so
        	// both must stay in step.
        	effects.Pve[7] = BindRollRow(effectsSection, "RollAttackEffectChanceMultiplier",
        		DefaultAttackEffectChanceMultiplier(category, AttackEffectSlot.Roll, true),
        		DescribeAttackEffectChanceRow(category, AttackEffectSlot.Roll,
        			DefaultAttackEffectChanceMultiplier(category, AttackEffectSlot.Roll, true)));
        	// The PvP twin row defaults to -2 rather than to a computed value.
        	effects.Pvp[7] = BindRollRow(effectsSection, "RollAttackPvpEffectChanceMultiplier", -2f,
        		DescribePvpAttackEffectChanceTwin(AttackEffectSlot.Roll));
        }
        // Binds the balanced hyperarmor start percentage for the roll slot, tied to this roll
        // attack's hyperarmor mode row.
        BindBalancedHyperArmorStartRow(category, BalancedStartSlot.Roll, settings.HyperArmorMode,
            "RollAttack", "this roll attack");
        // The balanced-start row is looked up by the hyperarmor mode row and registered here, so
        // the recommended-values and feature-reset passes also restore it.
        RollAttackEntries.Add(BalancedStartByModeRow[settings.HyperArmorMode]);
    }

    /// <summary>
    /// Restores every collected roll-attack entry to its default. While preset staging is active,
    /// the defaults only go into StagedPresetValues and no entry changes. Otherwise each entry is
    /// written at once through BoxedValue, which goes through the entry's normal value setter.
    /// </summary>
    private static void ApplyRollAttackRecommendedValues()
    {
        foreach (var entry in RollAttackEntries)
        {
            if (PresetValueStagingActive)
            {
                StagedPresetValues[entry] = entry.DefaultValue;
            }
            else
            {
                entry.BoxedValue = entry.DefaultValue;
            }
        }
    }

    /// <summary>
    /// Adds each roll-attack entry to every reset list whose key matches both its weapon (Item2)
    /// and its feature (Item1). An entry that matches several keys lands in several lists. The loop
    /// runs entries times targets, so it is meant to run after the entries and the reset targets
    /// exist.
    /// </summary>
    private static void AddRollAttackRowsToFeatureResets()
    {
        foreach (var entry in RollAttackEntries)
        {
            foreach (var target in WeaponFeatureResetTargets)
            {
                if (EntryBelongsToWeapon(entry, target.Key.Item2) &&
                    EntryBelongsToWeaponFeature(entry, target.Key.Item1))
                {
                    target.Value.Add(entry);
                }
            }
        }
    }

    /// <summary>
    /// Roll attacks default to enabled for every category, and the argument is ignored.
    /// </summary>
    private static bool DefaultRollAttackEnabled(WeaponCategory category) => true;

    /// <summary>
    /// Maps each category to its designated roll swing. Dual axes use Primary4. The listed heavy,
    /// dual-wield and knife categories use Primary3. Atgeir, spear, alternate spear and unarmed use
    /// Primary1. Any other category falls back to Primary2.
    /// </summary>
    private static RunningAttackUsed DefaultRollAttackUsed(WeaponCategory category)
    {
        return category switch
        {
            WeaponCategory.DualAxes => RunningAttackUsed.Primary4,
            WeaponCategory.TwoHandedSword or WeaponCategory.TwoHandedAxe or WeaponCategory.SledgeAlt or
            WeaponCategory.DualWieldAxes or WeaponCategory.DualWieldSwords or WeaponCategory.DualWieldDaggers or
            WeaponCategory.DualWieldClubs or WeaponCategory.Knife or WeaponCategory.DualKnives => RunningAttackUsed.Primary3,
            WeaponCategory.Atgeir or WeaponCategory.Spear or WeaponCategory.Unarmed or WeaponCategory.SpearAlt => RunningAttackUsed.Primary1,
            _ => RunningAttackUsed.Primary2
        };
    }

    /// <summary>
    /// Alternate sledges borrow the two-handed axe's defaults, and every other category uses its
    /// own.
    /// </summary>
    private static WeaponCategory RollDefaultSourceCategory(WeaponCategory category) => category == WeaponCategory.SledgeAlt ? WeaponCategory.TwoHandedAxe : category;

    /// <summary>
    /// Two-handed swords get 1.4; every other category gets the shared GooRollAttackPrimary1Share
    /// value.
    /// </summary>
    private static float DefaultRollAttackDamageMultiplier(WeaponCategory category) => category == WeaponCategory.TwoHandedSword ? 1.4f : GooRollAttackPrimary1Share;

    /// <summary>
    /// Two-handed swords get a fixed 1.1; other categories copy the designated swing's speed passed
    /// in as playedSpeed.
    /// </summary>
    private static float DefaultRollAttackAnimationSpeed(WeaponCategory category, float playedSpeed) => category == WeaponCategory.TwoHandedSword ? 1.1f : playedSpeed;

    private static float DefaultRollAttackLunge() => 1f;

    /// <summary>
    /// Knives default to 16, dual knives to 10 and dual-wield daggers to 12. Every other category
    /// keeps the designated swing's PvP stagger passed in as playedPower.
    /// </summary>
    private static float DefaultRollAttackPvpStagger(WeaponCategory category, float playedPower) =>
        category switch
        {
            WeaponCategory.Knife => 16f,
            WeaponCategory.DualKnives => 10f,
            WeaponCategory.DualWieldDaggers => 12f,
            _ => playedPower
        };

    /// <summary>
    /// Replaces a Secondary choice on the alternate spear with that category's designated swing,
    /// which DefaultRollAttackUsed makes Primary1. Any other category or choice passes through
    /// unchanged.
    /// </summary>
    private static RunningAttackUsed NormalizeRollAttackUsed(WeaponCategory category, RunningAttackUsed used)
    {
        return category == WeaponCategory.SpearAlt && used == RunningAttackUsed.Secondary
            ? DefaultRollAttackUsed(category)
            : used;
    }

    /// <summary>
    /// Returns false with a null config unless the category's roll-attack feature gate and its SDW
    /// overwrite gate both pass and a config was registered. The &amp;&amp; chain stops at the
    /// first failing check.
    /// </summary>
    private static bool TryGetRollAttackConfig(WeaponCategory category, out RollAttackConfig config)
    {
        config = null;
        return IsWeaponFeatureEnabled(category, ModFeature.RollAttacks) &&
            IsSdwConfigOverwriteEnabled(category) &&
            RollAttackConfigs.TryGetValue(category, out config);
    }

    /// <summary>
    /// Finds the player's running roll attack and its settings. The current hit context is checked
    /// first, then the stored attack state. On either path the config lookup uses the category
    /// recorded on the attack, not the argument.
    /// </summary>
    private static bool TryGetRollAttackContext(Character player, WeaponCategory category, out RollAttackConfig config, out object attack)
    {
        config = null;
        attack = null;
        if (player == null)
        {
            return false;
        }

        // If a roll-tagged hit context exists, its result is final. A failed config lookup here
        // returns false without trying AttackStates, and attack is still set.
        if (TryGetCurrentHitAttackContext(player, category, out var current) &&
            current.AttackInstance != null &&
            HasAttackFlag(current.AttackInstance, AttackRuntimeFlags.Roll))
        {
            attack = current.AttackInstance;
            return TryGetRollAttackConfig(current.Category, out config);
        }

        // The fallback accepts a stored attack state only while that state is live for this
        // player, its category matches the requested one as a public category, and the attack
        // carries the Roll flag.
        if (AttackStates.TryGetValue(player, out var valued) &&
            valued.AttackInstance != null &&
            IsAttackRuntimeStateLive(player, valued) &&
            SamePublicWeaponCategory(valued.Category, category) &&
            HasAttackFlag(valued.AttackInstance, AttackRuntimeFlags.Roll))
        {
            attack = valued.AttackInstance;
            return TryGetRollAttackConfig(valued.Category, out config);
        }

        return false;
    }

    /// <summary>
    /// Wrapper that discards the attack instance. Used by the per-hit multiplier getters below.
    /// </summary>
    private static bool TryGetRollAttackConfigForPlayer(Character player, WeaponCategory category, out RollAttackConfig config)
    {
        return TryGetRollAttackContext(player, category, out config, out _);
    }

    /// <summary>
    /// True only when a roll-tagged attack is found and its category's config lookup also succeeds.
    /// </summary>
    private static bool IsRollAttackActive(Character player, WeaponCategory category)
    {
        return TryGetRollAttackContext(player, category, out _, out _);
    }

    /// <summary>
    /// Tries to turn a just-started attack into a roll attack by forcing the configured swing or
    /// secondary onto it. Returns false, leaving the attack otherwise unchanged, when any gate
    /// fails. The only exception is a failed secondary data copy, which may already have touched
    /// the attack.
    /// </summary>
    private static bool TryStartRollAttack(Attack attack, ref Attack previousAttack, ref float timeSinceLastAttack,
        Humanoid player, WeaponCategory category, ItemDrop.ItemData weapon, bool startedWhileAlreadyInAttack)
    {
        // A null RollAttackGlobals makes the comparison null == false, which is false, so a
        // missing globals object does not block roll attacks. Only an explicit Off does.
        if (!IsCombatRollAttackStart(player, startedWhileAlreadyInAttack) ||
            RollAttackGlobals?.Enabled.Value == false ||
            IsWeaponProfileAttackSwapActive(player) ||
            IsWeaponIgnored(GetWeaponProfileAttackItem(weapon, player)))
        {
            return false;
        }

        // Settings come from the category resolved for this attack and its role, which may differ
        // from the weapon's category, for example for a profile or paired weapon.
        var settingsCategory = ResolveAttackSettingsCategory(attack, category, DetermineAttackRole(player, attack, weapon));
        if (!TryGetRollAttackConfig(settingsCategory, out var config) || !config.Enabled.Value)
        {
            return false;
        }

        // Normalised before use, so an alternate spear set to Secondary plays Primary1 instead.
        var used = NormalizeRollAttackUsed(settingsCategory, config.UsedAttack.Value);
        var level = 0;
        if (used == RunningAttackUsed.Secondary)
        {
            // A secondary roll attack first copies the weapon's secondary attack data onto this
            // Attack instance. If the copy fails, the roll attack is refused.
            if (!TryCopySecondaryAttackDataOntoAttackInstance(attack, weapon))
            {
                return false;
            }

            SetAttackRole(attack, AttackRole.Secondary);
        }
        else
        {
            // For a multi-level chain the mapped level must lie inside the chain. For example,
            // with 3 chain levels any level of 3 or more is refused. A single-level attack accepts
            // only level 0.
            level = RunningAttackUsedToChainLevel(used);
            if (attack.m_attackChainLevels > 1)
            {
                if (attack.m_attackChainLevels <= level)
                {
                    return false;
                }

                // Rewrites the caller's combo state through the ref parameters so the chain plays
                // the forced level. The level is also stored on the attack so later code sees the
                // roll's chain level.
                SetForcedPrimaryChainLevel(attack, ref previousAttack, ref timeSinceLastAttack, level);
                SetAttackRollForcedChainLevel(attack, level);
            }
            else if (level != 0)
            {
                // A single-level attack has no other swing to force, so any request other than
                // level 0 is refused.
                return false;
            }

            // The role follows the forced level, so per-role settings looked up later match the
            // swing actually played.
            SetAttackRole(attack, RoleForForcedPrimaryChainLevel(level));
        }

        // The Roll flag is what TryGetRollAttackContext checks later. The compensation factor must
        // be stored before hits read it.
        AddAttackFlag(attack, AttackRuntimeFlags.Roll);
        SetRollAttackCompensation(attack, weapon, used, level);
        if (ShouldLogDebug("Movement", "roll-attack", 0.5f))
        {
            // The message shows whether the press cut the roll's recovery or came at its end,
            // based on _rollCancelStarting.
            WriteDebugEvent("Movement", $"{SafeName(player)}: roll attack, {settingsCategory} {used}{(_rollCancelStarting ? " (cuts the roll's recovery)" : " (at the roll's end)")}.");
        }
        return true;
    }

    /// <summary>
    /// Computes the factor that brings the played swing's damage back to the Primary 1 basis and
    /// stores it as RollDamageCompensation. It removes the final-chain bonus, the
    /// secondary-to-primary damage ratio and the SDW per-level damage ratio.
    /// </summary>
    private static void SetRollAttackCompensation(Attack attack, ItemDrop.ItemData weapon, RunningAttackUsed used, int level)
    {
        var multiplier = 1f;
        // Only the last level of a multi-level chain carries a bonus. An area finisher divides out
        // m_lastChainDamageMultiplier, so 2.0 gives 0.5 and 1.0 or less gives 1. Any other
        // finisher is halved.
        if (attack.m_attackChainLevels > 1 && level == attack.m_attackChainLevels - 1)
        {
            multiplier = attack.m_attackType == Attack.AttackType.Area
                ? (attack.m_lastChainDamageMultiplier > 1f ? 1f / attack.m_lastChainDamageMultiplier : 1f)
                : 0.5f;
        }
        var item = weapon?.m_shared?.m_attack;
        // item is the weapon's primary attack definition, while attack now holds secondary data.
        // For example, a primary multiplier of 1 and a secondary of 3 gives a factor of 1/3. Both
        // must be positive to avoid dividing by zero.
        if (used == RunningAttackUsed.Secondary && item != null && item.m_damageMultiplier > 0f && attack.m_damageMultiplier > 0f)
        {
            multiplier *= item.m_damageMultiplier / attack.m_damageMultiplier;
        }
        // The SDW ratio applies only to an SDW pair without a GCO dual-wield skill whose category
        // has damage settings.
        if (TryGetSdwPair(attack, out var sdwPair) &&
            !TryGetGcoDualWieldSkill(sdwPair, out _) &&
            SdwDamageSettings.TryGetValue(sdwPair.Category, out var sdwDamage))
        {
            // Index 0 is the secondary's entry and primary levels start at index 1, so index 1 is
            // the Primary 1 reference. For example, a row of 1.0 at [1] and 1.5 at [3] gives about
            // 0.667, and at level 0 the ratio is 1.
            var sdwLevel = used == RunningAttackUsed.Secondary ? 0 : level + 1;
            if (sdwLevel < sdwDamage.Length && sdwDamage.Length > 1 &&
                sdwDamage[1].Value > 0f && sdwDamage[sdwLevel].Value > 0f)
            {
                multiplier *= sdwDamage[1].Value / sdwDamage[sdwLevel].Value;
            }
        }

        GetOrCreateAttackRuntimeData(attack).RollDamageCompensation = multiplier;
    }

    /// <summary>
    /// Returns 1, meaning no compensation, for any attack that has no runtime data.
    /// </summary>
    private static float GetRollDamageCompensation(object attack)
    {
        return AttackRuntimeDataByAttack.TryGetValue(attack, out var data)
            ? data.RollDamageCompensation
            : 1f;
    }

    /// <summary>
    /// Turns the character to the attack's starting direction, as a chain start does. Attacks of
    /// type None are left alone.
    /// </summary>
    private static void SnapRollAttackLikeChainStart(Attack attack, Character player)
    {
        if (attack.m_attackType == Attack.AttackType.None)
        {
            return;
        }

        Quaternion attackStartRotation;
        Player localPlayer = Player.m_localPlayer;
        // Non-Player characters, sessions with no local player, a local player whose
        // look-direction option is off, and projectile attacks all aim from the look yaw. The
        // option is read from the local player even when another Player is attacking.
        if (player is not Player || localPlayer == null || !localPlayer.AttackTowardsPlayerLookDir ||
            attack.m_attackType == Attack.AttackType.Projectile)
        {
            attackStartRotation = AdjustNativeAttackStartRotation(player.GetLookYaw(), player, attack);
        }
        else
        {
            var moveDir = ResolveLockOnAttackStartMoveDirection(player.GetMoveDir(), player, attack);
            // With no movement input the facing is left unchanged rather than snapping toward a
            // zero vector.
            if (moveDir.sqrMagnitude <= 0f)
            {
                return;
            }
            attackStartRotation = AdjustNativeAttackStartRotation(Quaternion.LookRotation(moveDir), player, attack);
        }
        player.transform.rotation = attackStartRotation;
        // The body reference is updated to the same rotation so it matches the transform.
        var body = CharacterBodyRef(player);
        if (body != null)
        {
            body.rotation = player.transform.rotation;
        }
    }

    /// <summary>
    /// Returns false and 1 when no roll attack with settings is active. Otherwise returns the
    /// staggered-target multiplier clamped to 0 through 20.
    /// </summary>
    private static bool TryGetRollAttackStaggeredEnemyDamageMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
        multiplier = 1f;
        if (!TryGetRollAttackConfigForPlayer(player, category, out var config))
        {
            return false;
        }

        multiplier = Mathf.Clamp(config.StaggeredEnemyDamageMultiplier.Value, 0f, 20f);
        return true;
    }

    /// <summary>
    /// Same pattern as the staggered-enemy getter, but the building-damage multiplier is clamped to
    /// 0 through 10.
    /// </summary>
    private static bool TryGetRollAttackBuildingDamageMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
        multiplier = 1f;
        if (!TryGetRollAttackConfigForPlayer(player, category, out var config))
        {
            return false;
        }

        multiplier = Mathf.Clamp(config.BuildingDamageMultiplier.Value, 0f, 10f);
        return true;
    }
}
