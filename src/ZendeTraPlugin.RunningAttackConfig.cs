/*
 * Builds every running-attack setting for one weapon category. The call maps the real category to
 * a moveset category and a tuning category, picks defaults and note text from those, and binds
 * each setting under a "Running Attack" subsection of the given base section. The results go into
 * category-keyed collections: a swing-stamina toggle, one large RunningAttackConfig record, and
 * three separate hit-ray toggles (multi hit, hit through mobs and hit through walls). Two more
 * multipliers are registered through helper calls. Categories that count as dual-wield get neutral
 * defaults (1, Off or false) for most tuning rows, while rows such as velocity, ray shape,
 * knockback and adrenaline still come from category helpers. The Globalization import exists for
 * the invariant-culture number written into one description.
 */
using System.Globalization;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        /// <summary>
        /// Binds all running-attack settings for one category and stores them under that category
        /// as key, so a later call for the same category assigns new entries over the old ones.
        /// Passing enabledByDefault overrides only the default of EnableRunningAttack; null keeps
        /// the moveset-based default. Example: passing false gives a category whose running attack
        /// starts disabled, while every other default is unchanged.
        /// </summary>
        private void AddRunningAttackConfig(WeaponCategory category, string baseSection, bool? enabledByDefault = null)
        {
            // Picks which category's defaults describe the animation actually played. The two
            // alternate movesets borrow another category's moveset: SledgeAlt takes the two-handed
            // axe defaults and SpearAlt takes the atgeir defaults. Every other category maps to
            // itself.
            WeaponCategory movesetCategory = category switch
            {
                WeaponCategory.SledgeAlt => WeaponCategory.TwoHandedAxe,
                WeaponCategory.SpearAlt => WeaponCategory.Atgeir,
                _ => category
            };
            // The tuning category differs from the moveset category only for SledgeAlt. SledgeAlt
            // keeps its own tuning defaults (stagger, knockback, hit-ray shape and so on) but uses
            // the two-handed axe's moveset defaults. SpearAlt uses Atgeir for both.
            WeaponCategory tuningCategory = category == WeaponCategory.SpearAlt ? WeaponCategory.Atgeir : category;
            // The dual-wield flag decides most defaults below. When it is true, the damage,
            // stagger, stamina, animation-speed, hyperarmor, counter, hit-stop, chop, pickaxe,
            // sneak, movement and lunge defaults collapse to neutral values.
            bool isDualWield = IsSmoothbrainDualWieldCategory(category);
            // For dual-wield categories, the base category feeds the Primary1 multi-target and
            // multi-hit defaults further down. Otherwise it is just the moveset category.
            WeaponCategory dualWieldBase = isDualWield ? SmoothbrainDualWieldBaseCategory(category) : movesetCategory;
            // Every key in this method is bound under this derived section, except the two helper
            // registrations, which receive baseSection itself.
            string section = WeaponFeatureSection(baseSection, "Running Attack");

            // The swing-stamina toggle is stored apart from the RunningAttackConfig record in its
            // own category-keyed collection. Its default is false for every category, dual-wield
            // included.
            RunningSwingStaminaConfigs[category] = this.BindConfig<bool>(section, "RunningAttackConsumeStaminaOnSwing", false, SwingStaminaDescription);

            // Minimum velocity is not neutralized for dual-wield categories; it always follows the
            // moveset category. A SledgeAlt therefore gets the two-handed axe's threshold.
            float minimumVelocity = GooRunningAttackMinimumVelocity(movesetCategory);
            // The lunge default is read from the tuning category, not the moveset category. A
            // SledgeAlt thus asks for its own lunge default while its damage default below comes
            // from the two-handed axe.
            float lungeDistance = isDualWield ? 1f : DefaultGooRunningAttackLungeDistanceMultiplier(tuningCategory);
            float damageMultiplier = isDualWield ? 1f : DefaultRunningAttackDamageMultiplier(movesetCategory);
            // PvP stagger is keyed by the raw category, with no mapping and no dual-wield
            // override. This value is also printed into its own description further down.
            float pvpStagger = DefaultGooRunningAttackPvpStaggerMultiplier(category);
            // The parry default feeds both the bound value and the generated description text, so
            // the two always agree.
            bool pvpCanBeParried = DefaultGooRunningAttackPvpCanBeParried(tuningCategory);
            bool isSpearAlt = category == WeaponCategory.SpearAlt;
            // This is asked with the raw category. It only picks description text here, and the
            // SpearAlt check below takes priority over it.
            bool hitRayHyperArmor = HasHitRayRunningAttackHyperArmor(category);

            // Chooses one of three hyperarmor mode notes. SpearAlt wins first, then categories
            // with hit-ray hyperarmor, then the general note. The chosen text is appended to the
            // RunningAttackHyperArmorMode description.
            string hyperArmorModeNote = isSpearAlt
                ? "Recommended default is Off: the alternate spear moveset's attacks have no hyperarmor."
                : hitRayHyperArmor
                    ? "Recommended At the hit only (DuringHitRay), with this weapon's Primary 1 values: hyperarmor covers only its hit ray, so hits can interrupt the rest. Its PvP stance stays at 1; whether a parry staggers you also depends on Can be staggered when parried."
                    : "Recommended mirrors the selected running moveset. Exceptions: 2H Swords and Sledges (Alt Moveset) use Before hit ray end (BeforeHitRayEnd); 2H Axes use At the hit only (DuringHitRay); Clubs & Maces have none.";
            // Uses the same three-way priority as the mode note. The result is appended to the
            // three PvE hyperarmor taken-multiplier descriptions, but not to the PvP ones.
            string hyperArmorMultiplierNote = isSpearAlt
                ? "Recommended default is 1: the alternate spear moveset's attacks have no hyperarmor."
                : hitRayHyperArmor
                    ? "Recommended: the two-handed axe's Primary 1 values (0.8x damage, 0.55x stagger, no knockback), only while its hit ray runs."
                    : "Recommended default mirrors the selected running moveset except Two-Handed Sword and Sledge Alt running attacks use 0.8x damage taken, 0.55x stagger taken, and normal knockback; the Two-Handed Axe running attack uses its Primary 1 values during its hit ray; Clubs and Maces running attacks have no hyperarmor; Atgeir running attacks use 0.65x stagger taken.";
            // The first description applies to non-dual categories whose moveset category is
            // TwoHandedAxe. Through the mapping above, that means both TwoHandedAxe and SledgeAlt.
            // Every other category, and any dual-wield one, gets the second text.
            string movementModifierDescription = !isDualWield && movesetCategory == WeaponCategory.TwoHandedAxe
                ? "Authored base movement factor used only by this running attack. Valheim multiplies character movement by the live Attack.m_speedFactor; GCO writes this value as that base factor, then stacks GlobalAttackMovementMultiplier. 0 disables normal input movement; 1 allows full normal input movement."
                : "Attack movement-speed multiplier used only during running attacks for live Attack.m_speedFactor / Humanoid.GetAttackSpeedFactorMovement. 0 disables normal input movement during the running attack; 1 leaves the chosen moveset's attack movement unchanged; in the recommended settings, Atgeir, Knives and Dual Knives running attacks use 2.0x.";

            // These two registrations receive the base section rather than the derived
            // running-attack section. They run before the main record is built.
            RegisterRunningAttackBuildingDamageMultiplier(category, baseSection);
            RegisterRunningAttackStaggeredEnemyDamageMultiplier(category, baseSection);

            // The record is filled by position. Many neighbouring arguments are floats, so moving,
            // adding or removing one line here shifts values into the wrong constructor slots
            // without any compile error. Keep the order in step with the RunningAttackConfig
            // constructor.
            RunningAttackConfigs[category] = new RunningAttackConfig(
                this.BindConfig<bool>(section, "EnableRunningAttack", enabledByDefault ?? DefaultGooRunningAttackEnabled(movesetCategory), "If true, a primary melee attack started while the player is actually running attempts to use this weapon category's configured running-attack chain animation. The moveset is controlled by RunningAttackUsed. Sledge running attacks are also gated by the experimental UseAlternateMoveset toggle."),
                this.BindConfig<float>(section, "RunningAttackMinimumVelocity", minimumVelocity, "Minimum horizontal player velocity in metres per second required for this weapon category to trigger a running attack. Recommended defaults are 3 for One-Handed Axes, 3.5 for Two-Handed Swords, 6 for Fists, and 5 for other supported running attacks, including SDW."),
                this.BindConfig<RunningAttackUsed>(section, "RunningAttackUsed", DefaultRunningAttackUsed(movesetCategory), "Which moveset this weapon category uses when a running attack triggers. Primary1/Primary2/Primary3 select a primary chain animation; Secondary uses the weapon's secondary attack data. If the chosen attack does not exist on the weapon, the running attack does not trigger."),
                this.BindConfig<float>(section, "RunningAttackDamageMultiplier", damageMultiplier, "Damage multiplier used only by this weapon category's running attack. This does not inherit the selected vanilla attack slot's damage config. 1 leaves running attack damage unchanged."),
                this.BindConfig<float>(section, "RunningAttackStaggerMultiplier", isDualWield ? 1f : DefaultGooRunningAttackStaggerMultiplier(tuningCategory), "Outgoing stagger multiplier used only by this weapon category's running attack. This does not inherit the selected vanilla attack slot's stagger config. Recommended defaults are 1.9x for Two-Handed Swords, Two-Handed Axes, Sledge Alt, and Atgeirs; and 1x for other running attacks."),
                this.BindConfig<float>(section, "RunningAttackStaminaRateMultiplier", isDualWield ? 1f : DefaultRunningAttackStaminaRateMultiplier(movesetCategory), "Attack stamina-cost multiplier used only by this weapon category's running attack. This is keyed to the real weapon category, not the borrowed/selected moveset. Recommended defaults are 1.4x for Two-Handed Swords, Two-Handed Axes, and Sledge Alt and 1x for other running-attack categories; 1 leaves running attack stamina cost unchanged."),
                this.BindConfig<float>(section, "RunningAttackAnimationSpeedMultiplier", isDualWield ? 1f : DefaultGooRunningAttackAnimationSpeedMultiplier(movesetCategory), "Swing animation-speed multiplier used only by this weapon category's running attack. This does not inherit the selected vanilla attack slot's animation-speed config. Recommended defaults are category-specific."),
                this.BindConfig<float>(section, "RunningAttackRecoveryAnimationSpeedMultiplier", DefaultRunningAttackRecoveryAnimationSpeedMultiplier(movesetCategory), "Recovery animation-speed multiplier used only by this weapon category's running attack after the animation's final hit event. This does not inherit the selected vanilla attack slot's recovery-speed config. In the recommended settings, One-Handed Axes use 0.8x; 1 leaves recovery timing unchanged."),
                this.BindConfig<BlockCancelMode>(section, "RunningAttackBlockCancelMode", BlockCancelMode.AfterHitbox, "Block-cancel window used only by this weapon category's running attack. Off (Disabled) prevents block canceling. Startup (BeforeHitbox) allows startup cancel and suppresses the hitbox. Recovery (AfterHitbox) allows recovery cancel after the hitbox. Startup or recovery (FullAnimation) allows either."),
                this.BindConfig<float>(section, "RunningAttackBlockCancelAnimationSpeedMultiplier", DefaultBlockCancelAnimationSpeedMultiplier(tuningCategory), "Animation-speed multiplier applied when block cancel starts for this running attack. 2 means the remaining attack animation plays at 2x speed. 1 leaves animation speed unchanged."),
                this.BindConfig<HyperArmorMode>(section, "RunningAttackHyperArmorMode", isDualWield ? HyperArmorMode.Off : DefaultRunningAttackHyperArmorMode(category), "Hyperarmor mode used only by this weapon category's running attack. Hyperarmor never stops a full stagger bar. " + hyperArmorModeNote),
                this.BindConfig<float>(section, "RunningAttackHyperArmorDamageTakenMultiplier", isDualWield ? 1f : DefaultRunningAttackHyperArmorDamageTakenMultiplier(category), "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. Damage taken multiplier while this running attack's hyperarmor is active. " + hyperArmorMultiplierNote),
                this.BindConfig<float>(section, "RunningAttackHyperArmorStaggerTakenMultiplier", isDualWield ? 1f : DefaultRunningAttackHyperArmorStaggerTakenMultiplier(category), "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. How fast hits fill your stagger bar while this running attack's hyperarmor is active; a full bar always staggers you and ends the attack. " + hyperArmorMultiplierNote),
                this.BindConfig<float>(section, "RunningAttackHyperArmorKnockbackTakenMultiplier", isDualWield ? 1f : DefaultRunningAttackHyperArmorKnockbackTakenMultiplier(category), "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. Knockback taken multiplier while this running attack's hyperarmor is active. " + hyperArmorMultiplierNote),
                this.BindConfig<float>(section, "RunningAttackPvpHyperArmorDamageTakenMultiplier", isDualWield ? 1f : DefaultRunningAttackHyperArmorDamageTakenMultiplier(category), "Incoming damage multiplier while this attack's hyperarmor is active against another player. Replaces the corresponding PvE hyperarmor multiplier. The selected value stacks multiplicatively with applicable armor, global and other mitigation. 0 grants immunity to this contribution; 1 gives no per-attack hyperarmor reduction."),
                this.BindConfig<float>(section, "RunningAttackPvpHyperArmorStaggerTakenMultiplier", DefaultRunningAttackPvpHyperArmorStaggerTakenMultiplier(tuningCategory, isDualWield ? 1f : DefaultRunningAttackHyperArmorStaggerTakenMultiplier(category)), "Your PvP stance: how fast another player's hits fill your stagger bar while this attack's hyperarmor is active. Replaces the PvE value and multiplies with armor and other mitigation. A full bar always staggers you and ends the attack. Below 1 at a hit, a parry of that hit does not stagger you. 0 adds nothing to the bar; 1 gives no reduction."),
                this.BindConfig<float>(section, "RunningAttackPvpHyperArmorKnockbackTakenMultiplier", isDualWield ? 1f : DefaultRunningAttackHyperArmorKnockbackTakenMultiplier(category), "Incoming knockback multiplier while this attack's hyperarmor is active against another player. Replaces the corresponding PvE hyperarmor multiplier. The selected value stacks multiplicatively with applicable armor, global and other mitigation. 0 grants immunity to this contribution; 1 gives no per-attack hyperarmor reduction."),
                this.BindConfig<bool>(section, "RunningAttackCounterDamageEnabled", !isDualWield && DefaultRunningAttackCounterDamageEnabled(movesetCategory), "If true, this running attack can deal counter damage. Recommended default mirrors the selected running moveset's counter-damage setting."),
                this.BindConfig<float>(section, "RunningAttackCounterDamageMultiplier", isDualWield ? 1f : DefaultRunningAttackCounterDamageMultiplier(movesetCategory), "PvE counter-damage multiplier for this running attack. Recommended mirrors the selected running moveset; the alternate spear moveset uses 1.5x. Multiplies the global PvE counter setting. PvP uses its own settings."),
                this.BindConfig<float>(section, "RunningAttackPvpCounterDamageMultiplier", 1.15f, "PvP counter-damage multiplier for this running attack, before the PvP damage curve. Multiplies the global PvP counter setting; PvE counter settings do not apply. Recommended 1.15 adds 15% before the curve, about 7% on large hits. Ignored while this weapon type's Apply GCO PvP is Off; vanilla disables running attacks."),
                this.BindConfig<float>(section, "RunningAttackHitStopDurationMultiplier", isDualWield ? 1f : DefaultRunningAttackHitStopDurationMultiplier(tuningCategory), "Hit-stop duration multiplier for this running attack. Recommended default follows this weapon type's hit-stop duration multiplier."),
                this.BindConfig<float>(section, "RunningAttackPvpHitStopDurationMultiplier", isDualWield ? 1f : DefaultRunningAttackPvpHitStopDurationMultiplier(tuningCategory), "PvP-only hit-stop duration multiplier for this running attack. This multiplies vanilla hit-stop directly and does not stack with PvE hit-stop duration multipliers."),
                this.BindConfig<float>(section, "RunningAttackChopDamageMultiplier", isDualWield ? 1f : 0.5f, "Chop damage multiplier used only by this running attack. Recommended default is 0.5 so running attacks do reduced chop damage."),
                this.BindConfig<float>(section, "RunningAttackPickaxeDamageMultiplier", isDualWield ? 1f : 0f, "Pickaxe damage multiplier used only by this running attack. Recommended default is 0 so running attacks do no pickaxe damage."),
                this.BindConfig<float>(section, "RunningAttackSneakDamageMultiplier", isDualWield ? 1f : DefaultGooBackstabDamageMultiplier(movesetCategory), "Local sneak damage multiplier used only by this running attack. Final runtime sneak damage equals Global Sneak Damage Multiplier x this local value."),
                this.BindConfig<float>(section, "RunningAttackMovementModifier", isDualWield ? 1f : DefaultGooRunningAttackMovementSpeedMultiplier(movesetCategory), movementModifierDescription),
                this.BindConfig<AttackMovementApplicationMode>(section, "RunningAttackMovementApplicationMode", AttackMovementApplicationMode.BeforeHitbox, "Controls when RunningAttackMovementModifier applies. Startup (BeforeHitbox) lasts until the first hit event; First to last hit (DuringHitbox) covers all hit events and at least the next physics update, even for one hit; Recovery (AfterHitbox) applies afterward; Whole attack (FullAnimation) covers the full native attack animation."),
                this.BindConfig<float>(section, "RunningAttackRotationFactor", GooWeaponAttackRotationScale(tuningCategory), "Attack-rotation multiplier used only during running attacks. It replaces the ordinary weapon-role Attack Rotation Factor. Knives and paired Dual Knives use the unmodified one-handed sword Primary1 baseline; other weapons use the selected attack's native/base rotation. 1x keeps that baseline, while Global Attack Rotation Multiplier still applies. -1 is retained as a legacy inherit sentinel and is treated as neutral 1x; 0 prevents turning. Recommended default is 1x for two-handed swords/axes and Fists and 1.5x for other categories."),
                this.BindConfig<bool>(section, "RunningAttackLockRotationAfterAttackTrigger", !isDualWield, "If true, running attacks lock rotation to 0 after Valheim's hitbox event until recovery ends. Recommended default is true."),
                this.BindConfig<float>(section, "RunningAttackPvpDamageMultiplier", 1f, "PvP damage multiplier used only by this weapon category's running attack. This does not inherit the selected vanilla attack slot's PvP damage config. 1 leaves running attack PvP damage unchanged."),
                this.BindConfig<float>(section, "RunningAttackPvpStaggerMultiplier", pvpStagger, "PvP stagger multiplier used only by this weapon category's running attack. It does not follow edits to the ordinary attack slots' PvP stagger rows. The recommended settings use " + pvpStagger.ToString("0.###", CultureInfo.InvariantCulture) + " for this running attack; 1 leaves its PvP stagger unchanged. Like the rest of the running-attack tuning, Set to vanilla (All) keeps this value and turns running attacks off."),
                this.BindConfig<bool>(section, "RunningAttackPvpCanBeParried", pvpCanBeParried, PvpCanBeParriedDescription(pvpCanBeParried, "this attack")),
                this.BindConfig<float>(section, "RunningAttackPvpStaggerDurationSeconds", isDualWield ? DefaultPvpStaggerDuration(category, RoleFromRunningAttackUsed(DefaultRunningAttackUsed(tuningCategory))) : DefaultGooRunningAttackPvpStaggerDuration(tuningCategory), "PvP-only stagger animation duration when this running attack actually breaks a player/PvP-test-dummy stagger bar. 0 disables PvP stagger damage for this running attack."),
                this.BindConfig<float>(section, "RunningAttackPvpKnockbackForceMultiplier", 0.1f, "PvP-only knockback/push-force multiplier used only by this weapon category's running attack. This does not inherit the selected vanilla attack slot's PvP knockback config. 1 leaves running attack PvP knockback unchanged."),
                this.BindConfig<float>(section, "RunningAttackKnockbackForceMultiplier", DefaultGooKnockbackForceMultiplier(tuningCategory), "Outgoing knockback/push-force multiplier used only by this weapon category's running attack. This does not inherit the selected vanilla attack slot's knockback config. 1 leaves running attack knockback unchanged."),
                this.BindConfig<float>(section, "RunningAttackAdrenalineMultiplier", DefaultGooAttackAdrenalineMultiplier(tuningCategory), "Adrenaline multiplier used only by this weapon category's running attack. This does not inherit the selected vanilla attack slot's adrenaline config. 1 leaves running attack adrenaline unchanged."),
                this.BindConfig<float>(section, "RunningAttackLungeDistanceMultiplier", lungeDistance, "Root-motion/lunge-distance multiplier used only during running attacks. This scales only positive forward animation-authored root motion while the attack is marked as running; backward and sideways root motion are preserved. 1 leaves vanilla lunge distance unchanged."),
                this.BindConfig<LungeApplicationMode>(section, "RunningAttackLungeApplicationMode", LungeApplicationMode.BeforeHitbox, "Controls when the running-attack lunge multiplier applies. Startup (BeforeHitbox) stops scaling root motion at Valheim's hitbox event; Whole attack (FullAnimation) keeps scaling for the full attack animation."),
                this.BindConfig<float>(section, "Running Attack Start Noise Multiplier", 1f, "AI aggro/noise radius multiplier for running-attack start noise. 1 is vanilla/no-op."),
                this.BindConfig<float>(section, "Running Attack Hit Noise Multiplier", 1f, "AI aggro/noise radius multiplier for running-attack hit noise. 1 is vanilla/no-op."),
                this.BindConfig<float>(section, "Running Attack Hit Ray Range", DefaultGooRunningAttackHitRayRangeMultiplier(tuningCategory), "Melee hit-ray range multiplier used only during running attacks. Scales Attack.m_attackRange. 1 is vanilla/no-op."),
                this.BindConfig<float>(section, "Running Attack Hit Ray Thickness", DefaultGooRunningAttackHitRayThicknessMultiplier(tuningCategory), "Melee hit-ray thickness multiplier used only during running attacks. Scales Attack.m_attackRayWidth and m_attackRayWidthCharExtra. 1 is vanilla/no-op; in the recommended settings, atgeir running attacks use 2.0x."),
                this.BindConfig<float>(section, "Running Attack Hit Ray Start Height", DefaultGooRunningAttackHitRayStartHeightMultiplier(tuningCategory), "Melee hit-ray start-height multiplier used only during running attacks. Scales Attack.m_attackHeight. 1 is vanilla/no-op."),
                this.BindConfig<float>(section, "Running Attack Hit Ray Offset", 1f, "Melee hit-ray sideways offset multiplier used only during running attacks. Scales Attack.m_attackOffset. 1 is vanilla/no-op."),
                this.BindConfig<AttackHitboxType>(section, "Running Attack Hitbox Type", DefaultGooRunningAttackHitboxType(tuningCategory), "Hitbox fan direction used only during running attacks. Horizontal uses Valheim's yaw fan; Vertical uses Valheim's pitch fan. Vanilla/no-op values restore the mod's best-known vanilla direction for this attack."),
                this.BindCategorySetting<float>(category != WeaponCategory.DualWieldAxes, section, "Running Attack Hit Ray Angle", DefaultGooRunningAttackHitRayAngleMultiplier(tuningCategory), "Multiplier for running-attack hit-ray fan angle, Attack.m_attackAngle. 1 is vanilla/no-op."),
                this.BindConfig<AttackMultiTargetDamagePenaltyMode>(section, "Running Attack Multi Target Damage Penalty", isDualWield ? DefaultGooBaseMultiTargetDamagePenaltyMode(dualWieldBase, AttackRole.Primary1) : DefaultGooRunningAttackMultiTargetDamagePenaltyMode(tuningCategory), "Controls Attack.m_lowerDamagePerHit for this running attack. On (Enabled) allows Valheim's multi-target damage falloff and forces Hit through enemies off; Off (Disabled) prevents damage loss across multiple targets."));

            // Multi hit and the two hit-through toggles below are stored in their own
            // category-keyed collections, outside the RunningAttackConfig record. Dual-wield multi
            // hit follows the base category's Primary1 default.
            RunningAttackMultiHitEnabled[category] = this.BindConfig<bool>(section, "Running Attack Multi Hit", isDualWield ? DefaultGooBaseMultiHitEnabled(dualWieldBase, AttackRole.Primary1) : DefaultGooRunningAttackMultiHitEnabled(tuningCategory), "If true, this running attack may damage multiple valid targets collected by the melee hit ray. Multi Hit controls how many collected targets receive damage; it does not control whether an individual ray continues through a target.");
            // Hit through mobs defaults to false for dual-wield categories. Otherwise it follows
            // the tuning category's helper.
            RunningAttackHitThroughTargetsEnabled[category] = this.BindConfig<bool>(section, "Running Attack Hit Through Mobs", !isDualWield && DefaultGooRunningAttackHitThroughMobsEnabled(tuningCategory), "If true, each individual running-attack hit ray continues through characters, creatures, and players instead of stopping at the first valid character target. This is always forced off while Multi-target damage falloff is On (Enabled).");
            // The same dual-wield rule holds for walls. The description states that the wall
            // toggle is independent of the mobs toggle, so both are bound as separate keys.
            RunningAttackHitThroughWallsEnabled[category] = this.BindConfig<bool>(section, "Running Attack Hit Through Walls", !isDualWield && DefaultGooRunningAttackHitThroughWallsEnabled(tuningCategory), "If true, each individual running-attack hit ray continues through non-character obstructions such as terrain, buildings, rocks, trees, and other destructibles. This is independent from Hit through enemies.");
        }
    }
}
