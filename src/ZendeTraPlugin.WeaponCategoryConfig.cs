/*
 * Binds every BepInEx config entry for one weapon category and stores the results where the rest
 * of the plugin reads them. AddCategory first works out which category supplies defaults, since
 * alternate movesets borrow another category's rows. It then derives show and slot flags and
 * writes three instance fields describing the current category. Next it builds one CategoryConfig
 * and fills a series of per-category dictionaries and single config fields. The CategoryConfigs
 * entry is created before the staggered-enemy dictionary reads it back, so that order must be
 * kept.
 */
using BepInEx;
using System.Linq;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds and registers all settings for one weapon category under the given section. The
        /// stagger values, stagger modes and primary/secondary multipliers are per-call defaults.
        /// Any nullable per-slot override left null falls back to the primary value; the Primary4
        /// damage rate and rotation try Primary3 first. A PvP stagger duration below 0, such as the
        /// -1 default, means DefaultPvpStaggerDuration for the settings category is used. Any value
        /// of 0 or more is taken as given, so 0 stays 0. Calling it again for the same category
        /// runs every bind again and reassigns that category's entries.
        /// </summary>
        private void AddCategory(
            WeaponCategory category,
            string section,
            float primaryStagger,
            float secondaryStagger,
            StaggerApplicationMode primaryStaggerMode = StaggerApplicationMode.MultiplyVanilla,
            StaggerApplicationMode secondaryStaggerMode = StaggerApplicationMode.MultiplyVanilla,
            float baseDamageMultiplier = 1f,
            float primaryDamageRateMultiplier = 1f,
            float secondaryDamageRateMultiplier = 1f,
            float? primary1DamageRateMultiplier = null,
            float? primary2DamageRateMultiplier = null,
            float? primary3DamageRateMultiplier = null,
            float? primary4DamageRateMultiplier = null,
            float primaryStaminaRateMultiplier = 1f,
            float secondaryStaminaRateMultiplier = 1f,
            float primaryAttackRotationFactor = 1f,
            float secondaryAttackRotationFactor = 1f,
            float? primary2AttackRotationFactor = null,
            float? primary3AttackRotationFactor = null,
            float? primary4AttackRotationFactor = null,
            bool primaryLockRotationAfterAttackTrigger = true,
            bool secondaryLockRotationAfterAttackTrigger = true,
            float primaryPvpDamageMultiplier = 1f,
            float? primary2PvpDamageMultiplier = null,
            float? primary3PvpDamageMultiplier = null,
            float secondaryPvpDamageMultiplier = 1f,
            float primaryPvpStaggerDurationSeconds = -1f,
            float secondaryPvpStaggerDurationSeconds = -1f,
            bool exposePrimaryChain = true,
            bool exposeSecondary = true
        )
        {
            // The alternate sledge takes its base-category rows from the two-handed axe, while its
            // settings category stays SledgeAlt. Every other category is its own base here, except
            // SpearAlt, which is handled just below.
            WeaponCategory baseCategory = category == WeaponCategory.SledgeAlt ? WeaponCategory.TwoHandedAxe : category;
            // GooAttackDefense and most Default* lookups read this category. SpearAlt reads the
            // Atgeir rows, so its recommended defaults match the atgeir's, while every other
            // category reads its own rows.
            WeaponCategory defaultSettingsCategory = category == WeaponCategory.SpearAlt ? WeaponCategory.Atgeir : category;
            // SpearAlt also overrides baseCategory, so both lookups resolve to Atgeir. Traced
            // results: SpearAlt gives base Atgeir and settings Atgeir; SledgeAlt gives base
            // TwoHandedAxe and settings SledgeAlt; Bow gives Bow for both.
            if (category == WeaponCategory.SpearAlt)
            {
                baseCategory = WeaponCategory.Atgeir;
            }
            // The dual-wield flag is computed once. Below, it replaces many numeric defaults with
            // 1 and boolean defaults with false instead of reading the settings rows, and it
            // removes the separate Primary4 slot.
            bool smoothbrainDualWield = IsSmoothbrainDualWieldCategory(category);
            // Only the hitbox-type, multi-target-penalty and multi-hit defaults read this value,
            // and only in their dual-wield branches through the DefaultGooBase* lookups. For other
            // categories it equals baseCategory and is never read.
            WeaponCategory smoothbrainBaseCategory = smoothbrainDualWield
                ? SmoothbrainDualWieldBaseCategory(category)
                : baseCategory;
            // There is one defense row per side. The Primary1 row supplies the hyperarmor mode,
            // damage, stagger and knockback taken, and the counter switch for the whole primary
            // chain. The Secondary row below does the same for the secondary slot. The PvP
            // hyperarmor damage and knockback entries start from these same PvE values; PvP
            // stagger taken is derived from them.
            GooAttackDefenseRow primaryDefense = GooAttackDefense(defaultSettingsCategory, AttackRole.Primary1);
            GooAttackDefenseRow secondaryDefense = GooAttackDefense(defaultSettingsCategory, AttackRole.Secondary);
            // This value is shared by both PvP counter-damage slots. Per the setting's own text,
            // 1.15 adds 15% before the PvP damage curve.
            float pvpCounterDamageDefault = 1.15f;
            // This flag is used in four places: it drops the Primary3 slot through
            // _bindPrimary3ForCurrentCategory, maps the PvP hit-stop Primary3 default to the
            // Primary1 role, selects the additive attack-movement description, and is false for
            // every other category.
            bool sledgeBonkAttack = category == WeaponCategory.SledgeAlt;
            // Set from IsAlternateMovesetCategory. When true it drops the Primary4 slot, hides PvP
            // block armor and the other category blocking entries, and skips the block-angle,
            // block-extras and blocked-hit bindings at the end.
            bool rangedMountedSidestep = IsAlternateMovesetCategory(category);
            // Set from IsMinimalRangedConfigCategory. When true, hasMountedDefenseValues and
            // hasHyperArmor both become false, most melee entries are hidden, and swing-stamina
            // settings are not bound.
            bool rangedMountedRotationLock = IsMinimalRangedConfigCategory(category);
            // Pickaxes keep damage, animation and hit-stop settings but lose stagger, hyperarmor,
            // counter and movement entries.
            bool pickaxeCategory = category == WeaponCategory.Pickaxe;
            // This flag gates most melee-feel settings: hyperarmor, counters, movement, rotation,
            // knockback taken and most blocking. Example: Pickaxe gives false, and any
            // minimal-ranged category gives false.
            bool showAttackStagger = !rangedMountedRotationLock && !pickaxeCategory;
            // Passed as the second flag of nearly every per-slot bind. Together with the two flags
            // below it, this decides whether Primary3 and Primary4 get their own entries. It is
            // false only for minimal-ranged categories.
            bool hasMountedDefenseValues = !rangedMountedRotationLock;
            // Passed as the last flag of most per-slot binds. SpearAlt turns it off in addition to
            // minimal-ranged categories, even though SpearAlt keeps mounted defense values.
            bool hasHyperArmor = !rangedMountedRotationLock && category != WeaponCategory.SpearAlt;
            // Stamina-rate entries are hidden only for Magic.
            bool showResourceRates = category != WeaponCategory.Magic;
            // The eitr entry is shown only for Magic, and its bind passes false for both trailing
            // flags.
            bool showEitrRate = category == WeaponCategory.Magic;
            // Named for rotation, but below it gates only the two knockback-force entries, so
            // Magic hides those as well.
            bool showRotationSettings = category != WeaponCategory.Magic;
            // This reduces to "not minimal-ranged, or pickaxe". It is used for the damage-side
            // animation-speed entries, so pickaxes keep their swing and recovery speed settings.
            bool showDamageAndDefense = showAttackStagger || pickaxeCategory;
            // Adds sledges to the showAttackStagger exclusions. The hit-ray shape entries use this
            // flag.
            bool showOffensiveCounters = showAttackStagger && category != WeaponCategory.Sledge;
            // Same as showDamageAndDefense but without sledges, so pickaxes keep hit-stop entries
            // while sledges lose them.
            bool showHitStop = (showAttackStagger || pickaxeCategory) && category != WeaponCategory.Sledge;
            // These three fields are written before any bind below, so they describe this category
            // for the whole call. Nothing here resets them, so after the call they still hold the
            // last category added.
            _bindCategoryForCurrentCategory = category;
            // Primary3 keeps its own entries unless the category is minimal-ranged or the
            // alternate sledge.
            _bindPrimary3ForCurrentCategory = hasMountedDefenseValues && !sledgeBonkAttack;
            // Primary4 also drops for alternate-moveset and dual-wield categories. For example, a
            // dual-wield category that is not minimal-ranged keeps Primary3 but not Primary4.
            _bindPrimary4ForCurrentCategory = hasMountedDefenseValues && !rangedMountedSidestep && !smoothbrainDualWield;
            // Every feature gets its own section name built from the category section and a
            // feature label, so one weapon's settings are grouped by feature.
            string catDamage = WeaponFeatureSection(section, "Damage");
            string catStagger = WeaponFeatureSection(section, "Stagger");
            string catHyperArmor = WeaponFeatureSection(section, "Hyperarmor");
            string catHitStop = WeaponFeatureSection(section, "Hit Stop");
            string catCounterDamage = WeaponFeatureSection(section, "Counter Damage");
            string catResources = WeaponFeatureSection(section, "Resources");
            string catMovement = WeaponFeatureSection(section, "Attack Movement");
            string catAnimation = WeaponFeatureSection(section, "Animation");
            string catRotation = WeaponFeatureSection(section, "Attack Rotation");
            string catBlockCancel = WeaponFeatureSection(section, "Block Cancel");
            string catPvp = WeaponFeatureSection(section, "PvP");
            string catKnockback = WeaponFeatureSection(section, "Knockback");
            string catBlocking = WeaponFeatureSection(section, "Blocking");
            string catHitRay = WeaponFeatureSection(section, "Hit Ray");
            string catSneak = WeaponFeatureSection(section, "Sneak");
            string catMultiTargetPenalty = WeaponFeatureSection(section, "Multi Target Penalty");
            string catDestruction = WeaponFeatureSection(section, "Destruction");
            // Dual-wield categories default airborne damage to 1. Others read the base category,
            // so the alternate sledge gets the two-handed axe value.
            float defaultAirborneDamageMultiplier = smoothbrainDualWield
                ? 1f
                : DefaultGooAirborneDamageMultiplier(baseCategory);
            // True for TwoHandedAxe and also for SledgeAlt through baseCategory. In the
            // description chain below, the alternate-sledge test comes first, so SledgeAlt still
            // gets its own text.
            bool isTwoHandedAxeCategory = baseCategory == WeaponCategory.TwoHandedAxe;
            // The description is chosen in order: alternate sledge, then two-handed-axe base, then
            // unarmed settings category. Anything else gets one of two texts, depending on whether
            // its Primary1 recommended movement modifier is non-zero. Dual-wield categories always
            // get the last text, without calling the lookup.
            string attackMovementDescription = sledgeBonkAttack ?
                "Alternate-sledge attack movement. Primary-chain slots are authored base movement factors stacked with GlobalAttackMovementMultiplier. Secondary is additive: its configured value is added to the native two-handed-axe Secondary movement factor, then the global multiplier stacks on the sum. Root-motion lunges remain controlled separately." :
                isTwoHandedAxeCategory ?
                "Authored base movement factor for the live Attack.m_speedFactor used by this attack slot. GCO writes this value as the base, then stacks GlobalAttackMovementMultiplier. 0 disables normal input movement; 1 allows full normal input movement. Root-motion lunges remain controlled separately." :
                defaultSettingsCategory == WeaponCategory.Unarmed ?
                ("Attack movement-speed multiplier for live Attack.m_speedFactor and Humanoid.GetAttackSpeedFactorMovement. Recommended primary attacks use 1; Secondary uses 0. Use lunge settings to tune root-motion lunges. 1 leaves attack movement unchanged.") :
                (!smoothbrainDualWield && DefaultGooAttackMovementModifier(defaultSettingsCategory, AttackRole.Primary1) != 0f ?
                "Attack movement-speed multiplier for live Attack.m_speedFactor and Humanoid.GetAttackSpeedFactorMovement. The recommended settings set most melee attacks to 0 so normal input movement is disabled during attacks, but keep this weapon type's native attacks at 1; use lunge settings to tune root-motion lunges. 1 leaves attack movement unchanged." :
                "Attack movement-speed multiplier for live Attack.m_speedFactor and Humanoid.GetAttackSpeedFactorMovement. The recommended settings set melee attacks to 0 so normal input movement is disabled during attacks; use lunge settings to tune root-motion lunges. 1 leaves attack movement unchanged.");
            // Every attack-rotation default passed in is multiplied by this category-specific
            // scale before binding. Explicit Primary2 to Primary4 overrides are scaled the same
            // way.
            float attackRotationDefaultScale = GooWeaponAttackRotationScale(defaultSettingsCategory);
            // Primary4 is resolved first, from the still-unscaled Primary3 or primary value, so
            // the scale is applied only once. Example with primary 1, Primary3 null, Primary4 null
            // and scale 1.5: Primary4 = 1 x 1.5 = 1.5. Had Primary3 been scaled first and then
            // reused, Primary4 would be 1.5 x 1.5 = 2.25.
            primary4AttackRotationFactor = (primary4AttackRotationFactor ??
                primary3AttackRotationFactor ?? primaryAttackRotationFactor) * attackRotationDefaultScale;
            // Primary3 and Primary2 also fall back to the primary value before it is scaled two
            // lines down. After these assignments none of the nullable factors is null, so the ??
            // fallbacks in the AttackRotationFactor bind never apply.
            primary3AttackRotationFactor = (primary3AttackRotationFactor ?? primaryAttackRotationFactor) * attackRotationDefaultScale;
            primary2AttackRotationFactor = (primary2AttackRotationFactor ?? primaryAttackRotationFactor) * attackRotationDefaultScale;
            // The primary and secondary factors are scaled last, in place, once the Primary2 to
            // Primary4 fallbacks have read the unscaled primary.
            primaryAttackRotationFactor *= attackRotationDefaultScale;
            secondaryAttackRotationFactor *= attackRotationDefaultScale;
            // CategoryConfig takes these bound settings positionally, so any added or moved bind
            // must follow its parameter order. Per-slot overloads take two defaults (primary,
            // secondary), four (Primary1 to Primary3, Secondary) or five (Primary1 to Primary4,
            // Secondary). The five-value forms end with a description builder, which is null
            // except for PvpCanBeParried. The BlockForceMultiplier default repeats its show
            // condition, so it is 0 where shown and 1 where hidden.
            CategoryConfigs[category] = new CategoryConfig(
                category,
                BindCategorySetting(true, catDamage, "BaseDamageMultiplier", baseDamageMultiplier,
                    "Base damage multiplier for this weapon category. This scales the weapon's whole HitData damage package, including elemental/chop/pickaxe channels, and directly updates the tooltip damage block. Primary/Secondary attack multipliers do not directly change tooltips."),
                BindRoleSettings(hasMountedDefenseValues, hasMountedDefenseValues, catStagger, "StaggerMode",
                    primaryStaggerMode, secondaryStaggerMode,
                    "How this attack's stagger value is applied. Multiply vanilla (MultiplyVanilla) multiplies Valheim's current stagger multiplier. Set final multiplier (SetFinalMultiplier) replaces the final HitData stagger multiplier.",
                    hasHyperArmor),
                BindRoleSettings(true, hasMountedDefenseValues, catStagger, "StaggerPowerValue", primaryStagger, secondaryStagger,
                    "Attack stagger calibration. In Multiply vanilla (MultiplyVanilla) mode, 2 means 2x vanilla. In Set final multiplier (SetFinalMultiplier) mode, 4 means final stagger multiplier becomes 4.",
                    hasHyperArmor),
                BindRoleSettings(true, hasMountedDefenseValues, catStagger, "DamageToStaggeredEnemyMultiplier",
                    smoothbrainDualWield ? 1f : DefaultGooDamageToStaggeredEnemyMultiplier(baseCategory, AttackRole.Primary1),
                    smoothbrainDualWield ? 1f : DefaultGooDamageToStaggeredEnemyMultiplier(baseCategory, AttackRole.Primary2),
                    smoothbrainDualWield ? 1f : DefaultGooDamageToStaggeredEnemyMultiplier(baseCategory, AttackRole.Primary3),
                    smoothbrainDualWield ? 1f : DefaultGooDamageToStaggeredEnemyMultiplier(baseCategory, AttackRole.Secondary),
                    "Local final damage multiplier for this attack slot against staggered PvE enemies. Stacks with GlobalDamageToStaggeredEnemiesMultiplier as global x local and replaces Valheim's normal staggered-enemy execution-damage result. 1 leaves the global value unchanged.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catHyperArmor, "HyperArmorMode",
                    primaryDefense.Mode, secondaryDefense.Mode,
                    "Hyperarmor window for this attack: Before hit ray end (BeforeHitRayEnd) covers startup through the last hit ray. Balanced [Beta] (PercentToHitRayEnd) starts partway through startup, set by Balanced hyperarmor start. At the hit only (DuringHitRay) covers hit rays and their immediate reactions. Whole attack (FullAttackAnimation) includes recovery. While wielded (WhileHoldingWeaponType) applies while this weapon type is held. An old saved Balanced means Before hit ray end. A full stagger bar always staggers you and ends the attack.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catHyperArmor, "DamageTakenMultiplierDuringHyperArmor",
                    primaryDefense.DamageTaken, secondaryDefense.DamageTaken,
                    "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. Final HP-loss multiplier while this attack slot's hyperarmor is active. 0.70 means 30% less final damage; 1.00 means no damage reduction.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catHyperArmor, "StaggerTakenMultiplierDuringHyperArmor",
                    primaryDefense.StaggerTaken, secondaryDefense.StaggerTaken,
                    "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. How fast hits fill your stagger bar during this attack slot's hyperarmor: 0.5 fills it half as fast, and a full bar always staggers you and ends the attack. At 0 hits add nothing, and hits that always stagger (troll slams, traps) do not stagger you; 1 means vanilla.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catKnockback, "KnockbackTakenMultiplierDuringHyperArmor",
                    primaryDefense.KnockbackTaken, secondaryDefense.KnockbackTaken,
                    "Used for PvE and unknown/self-inflicted hits. PvP uses its separate value. Incoming push/knockback multiplier during this attack slot's hyperarmor. 0 means knockback immunity; 1 means vanilla.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catHyperArmor, "PvpDamageTakenMultiplierDuringHyperArmor",
                    primaryDefense.DamageTaken, secondaryDefense.DamageTaken,
                    "Incoming damage multiplier while this attack's hyperarmor is active against another player. Replaces the corresponding PvE hyperarmor multiplier. The selected value stacks multiplicatively with applicable armor, global and other mitigation. 0 grants immunity to this contribution; 1 gives no per-attack hyperarmor reduction.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catHyperArmor, "PvpStaggerTakenMultiplierDuringHyperArmor",
                    DefaultSlotPvpHyperArmorStaggerTakenMultiplier(defaultSettingsCategory, AttackRole.Primary1, primaryDefense.StaggerTaken),
                    DefaultSlotPvpHyperArmorStaggerTakenMultiplier(defaultSettingsCategory, AttackRole.Secondary, secondaryDefense.StaggerTaken),
                    "Your PvP stance: how fast another player's hits fill your stagger bar while this attack's hyperarmor is active. Replaces the PvE value and multiplies with armor and other mitigation. A full bar always staggers you and ends the attack. Below 1 at a hit, a parry of that hit does not stagger you. 0 adds nothing to the bar; 1 gives no reduction.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catKnockback, "PvpKnockbackTakenMultiplierDuringHyperArmor",
                    primaryDefense.KnockbackTaken, secondaryDefense.KnockbackTaken,
                    "Incoming knockback multiplier while this attack's hyperarmor is active against another player. Replaces the corresponding PvE hyperarmor multiplier. The selected value stacks multiplicatively with applicable armor, global and other mitigation. 0 grants immunity to this contribution; 1 gives no per-attack hyperarmor reduction.",
                    hasHyperArmor),
                BindRoleSettings(showHitStop, hasMountedDefenseValues, catHitStop, "HitStopDurationMultiplier",
                    DefaultGooHitStopDurationMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooHitStopDurationMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                    DefaultGooHitStopDurationMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                    DefaultGooHitStopDurationMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                    DefaultGooHitStopDurationMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                    "Per attack-slot multiplier for Valheim's melee hit-stop duration. This stacks with the global hit-stop duration multiplier when no absolute override is set. 1 leaves that attack's hit-stop duration unchanged; 0.5 halves it; 0 disables it.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(showHitStop, hasMountedDefenseValues, catHitStop, "PvpHitStopDurationMultiplier",
                    smoothbrainDualWield ? 1f : DefaultGooPvpHitStopDurationMultiplier(baseCategory, AttackRole.Primary1),
                    smoothbrainDualWield ? 1f : DefaultGooPvpHitStopDurationMultiplier(baseCategory, AttackRole.Primary2),
                    smoothbrainDualWield ? 1f : DefaultGooPvpHitStopDurationMultiplier(baseCategory, sledgeBonkAttack ? AttackRole.Primary1 : AttackRole.Primary3),
                    smoothbrainDualWield ? 1f : DefaultGooPvpHitStopDurationMultiplier(baseCategory, AttackRole.Primary4),
                    smoothbrainDualWield ? 1f : DefaultGooPvpHitStopDurationMultiplier(baseCategory, AttackRole.Secondary),
                    "PvP-only per attack-slot hit-stop duration multiplier. This multiplies Valheim's vanilla melee hit-stop directly and does not stack with PvE hit-stop multipliers.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catCounterDamage, "CounterDamageEnabled",
                    primaryDefense.Counter, secondaryDefense.Counter,
                    "If true, eligible melee attacks in this slot can gain counter-damage against targets during Valheim's real attack animation/combat state.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catCounterDamage, "CounterDamageMultiplier",
                    smoothbrainDualWield ? 1f : DefaultGooCounterDamageMultiplier(defaultSettingsCategory),
                    smoothbrainDualWield ? 1f : DefaultGooCounterDamageMultiplier(defaultSettingsCategory),
                    "PvE counter-damage multiplier for eligible attacks, multiplied by the global PvE counter setting. Recommended 1.5 for Spears and the alternate spear moveset; other ordinary weapon slots use 1.3. PvP uses its own settings. Enable switches remain separate.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catCounterDamage, "PvpCounterDamageMultiplier",
                    pvpCounterDamageDefault, pvpCounterDamageDefault,
                    "PvP counter-damage multiplier for this attack, before the PvP damage curve. Multiplies the global PvP counter setting; PvE counter settings do not apply. Recommended 1.15 adds 15% before the curve, about 7% on large hits. Ignored while this weapon type's Apply GCO PvP is Off; vanilla disables counter damage.",
                    hasHyperArmor),
                BindRoleSettings(true, hasMountedDefenseValues, catDamage, "DamageRateMultiplier",
                    primary1DamageRateMultiplier ?? primaryDamageRateMultiplier,
                    primary2DamageRateMultiplier ?? primaryDamageRateMultiplier,
                    primary3DamageRateMultiplier ?? primaryDamageRateMultiplier,
                    primary4DamageRateMultiplier ?? primary3DamageRateMultiplier ?? primaryDamageRateMultiplier,
                    secondaryDamageRateMultiplier,
                    "Outgoing attack damage multiplier for this slot. 1 leaves the slot-specific multiplier unchanged. Recommended defaults can use explicit per-slot values to rebalance native combo chains and their built-in finisher multipliers; there is no additional runtime chain-damage formula.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(true, hasMountedDefenseValues, catDamage, "ChopDamageMultiplier",
                    smoothbrainDualWield ? 1f : DefaultGooChopDamageMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                    smoothbrainDualWield ? 1f : DefaultGooChopDamageMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                    smoothbrainDualWield ? 1f : DefaultGooChopDamageMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                    smoothbrainDualWield ? 1f : DefaultGooChopDamageMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                    "Attack-slot multiplier applied only to HitData.m_damage.m_chop after normal damage multipliers. Recommended defaults set one-handed and two-handed axe primaries to 0.8x, one-handed axe Secondary to 0.7x, and two-handed axe Secondary to 1x; other chop-capable axe attacks remain 1x. Pickaxe/tools default to 0 here, and non-chop weapons default to 0 to match vanilla utility damage channels.",
                    hasHyperArmor),
                BindRoleSettings(true, hasMountedDefenseValues, catDamage, "PickaxeDamageMultiplier",
                    smoothbrainDualWield ? 1f : DefaultPickaxeDamageMultiplier(baseCategory),
                    smoothbrainDualWield ? 1f : DefaultPickaxeDamageMultiplier(baseCategory),
                    "Attack-slot multiplier applied only to HitData.m_damage.m_pickaxe after normal damage multipliers. Pickaxes and other tools default to 1 by the recommended settings; axes and ordinary weapons default to 0 to match vanilla utility damage channels.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catDamage, "AirborneDamageMultiplier",
                    defaultAirborneDamageMultiplier,
                    defaultAirborneDamageMultiplier,
                    "Outgoing damage multiplier applied to player-owned combat melee attacks that were initiated while airborne. Swimming does not count as airborne, and the Other/Pickaxes utility categories are excluded. This scales all HitData damage channels for eligible attacks. Recommended default is 1x for every category; vanilla/no-op is 1.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catStagger, "AirborneStaggerMultiplier", 1f, 1f,
                    "Outgoing stagger multiplier applied to player-owned combat melee attacks that were initiated while airborne. This stacks with normal, running, and jump attack stagger modifiers. 1 leaves airborne stagger unchanged.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catRotation, "AirborneRotationFactor", 1f, 1f,
                    "Attack rotation multiplier applied to player-owned combat melee attacks that were initiated while airborne. This stacks with whichever ordinary/running/jump local rotation factor is active and with the global attack-rotation multiplier. 1 leaves airborne rotation unchanged.",
                    hasHyperArmor),
                BindRoleSettings(showResourceRates, hasMountedDefenseValues, catResources, "StaminaRateMultiplier", primaryStaminaRateMultiplier, secondaryStaminaRateMultiplier,
                    "Attack stamina-cost multiplier where the Valheim stamina method is available. 1 leaves vanilla stamina unchanged.",
                    hasHyperArmor),
                BindRoleSettings(showEitrRate, false, catResources, "EitrRateMultiplier", 1f, 1f,
                    "Attack eitr-cost multiplier for magic attacks. 1 leaves vanilla eitr costs unchanged.",
                    false),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catMovement, "AttackMovementModifier",
                    DefaultGooAttackMovementModifier(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooAttackMovementModifier(defaultSettingsCategory, AttackRole.Primary2),
                    DefaultGooAttackMovementModifier(defaultSettingsCategory, AttackRole.Primary3),
                    DefaultGooAttackMovementModifier(defaultSettingsCategory, AttackRole.Primary4),
                    DefaultGooAttackMovementModifier(defaultSettingsCategory, AttackRole.Secondary),
                    attackMovementDescription,
                    hasHyperArmor,
                    null),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catMovement, "AttackMovementApplicationMode",
                    AttackMovementApplicationMode.FullAnimation, AttackMovementApplicationMode.FullAnimation,
                    "Controls when this attack slot's AttackMovementModifier applies. Startup (BeforeHitbox) lasts until the first hit event; First to last hit (DuringHitbox) covers all hit events and at least the next physics update, even for one hit; Recovery (AfterHitbox) applies afterward; Whole attack (FullAnimation) covers the full native attack animation.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catMovement, "LungeDistanceMultiplier",
                    DefaultGooLungeDistanceMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooLungeDistanceMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                    DefaultGooLungeDistanceMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                    DefaultGooLungeDistanceMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                    DefaultGooLungeDistanceMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                    "Melee attack root-motion/lunge-distance multiplier. Scales only positive forward animation-authored root motion during the tracked melee attack; backward and sideways root motion are preserved. 1 leaves vanilla lunge distance unchanged.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catMovement, "LungeApplicationMode",
                    LungeApplicationMode.BeforeHitbox, LungeApplicationMode.BeforeHitbox,
                    "Controls when this attack slot's lunge/root-motion multiplier applies. Startup (BeforeHitbox) stops at Valheim's hitbox event; Whole attack (FullAnimation) keeps scaling through the full attack animation.",
                    hasHyperArmor),
                BindRoleSettings(showDamageAndDefense, hasMountedDefenseValues, catAnimation, "AttackAnimationSpeedMultiplier",
                    DefaultGooAttackAnimationSpeedMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooAttackAnimationSpeedMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                    DefaultGooAttackAnimationSpeedMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                    DefaultGooAttackAnimationSpeedMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                    DefaultGooAttackAnimationSpeedMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                    "Actual swing animation-speed multiplier using Animator.speed during the attack. 1 leaves vanilla animation timing unchanged.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(showDamageAndDefense, hasMountedDefenseValues, catAnimation, "RecoveryAnimationSpeedMultiplier",
                    DefaultGooRecoveryAnimationSpeedMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooRecoveryAnimationSpeedMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                    "Recovery animation-speed multiplier applied after the animation's final hitbox / OnAttackTrigger event. This stacks with the attack animation speed multiplier and affects only the post-hit recovery segment. 1 leaves recovery timing unchanged.",
                    hasHyperArmor),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catRotation, "AttackRotationFactor",
                    primaryAttackRotationFactor, primary2AttackRotationFactor ?? primaryAttackRotationFactor, primary3AttackRotationFactor ?? primaryAttackRotationFactor, primary4AttackRotationFactor ?? primary3AttackRotationFactor ?? primaryAttackRotationFactor, secondaryAttackRotationFactor,
                    category == WeaponCategory.Spear
                        ? "Weapon-local attack-rotation multiplier. The secondary throw uses this spear's unmodified Primary1 rotation as its base, including with the alternate moveset. Explicit native YAML rotation values are respected, including 0. Final rotation = base x Global Attack Rotation Multiplier x this local value, with airborne rotation where applicable. Running and jump attacks use their own factor. 0 prevents turning. Recommended: 1.5x. With attack-rotation tuning Off, the throw keeps its native rotation."
                        : "Local turning multiplier for ordinary attacks. Knives and Dual Knives use the unmodified one-handed sword Primary1 baseline. Other native-zero attacks can borrow their own unmodified Primary1. Explicit native YAML rotation values are respected. Final rotation = base x Global Attack Rotation Multiplier x this local value; running and jump attacks use their own factor. 0 prevents turning. Recommended: dagger primaries 2.25x, Atgeir Primary1/2/3 1.2x, two-handed sword Secondary 1.5x, two-handed axe Secondary 4x, their primaries and Fists (the kick included) 1x, other slots 1.5x.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catRotation, "LockRotationAfterAttackTrigger",
                    primaryLockRotationAfterAttackTrigger, secondaryLockRotationAfterAttackTrigger,
                    "If true, attack rotation is forced to 0 from Valheim's OnAttackTrigger/hitbox event until the attack recovers/stops.",
                    hasHyperArmor),
                BindRoleSettings(true, hasMountedDefenseValues, catResources, "AdrenalineMultiplier",
                    DefaultGooAttackAdrenalineMultiplier(defaultSettingsCategory),
                    DefaultGooAttackAdrenalineMultiplier(defaultSettingsCategory),
                    "Multiplier over vanilla adrenaline gained by hits. 1 leaves vanilla adrenaline unchanged; 6 attempts to add 5 extra points assuming vanilla gives 1.",
                    hasHyperArmor),
                BindRoleSettings(true, hasMountedDefenseValues, catPvp, "PvpDamageMultiplier",
                    primaryPvpDamageMultiplier, primary2PvpDamageMultiplier ?? primaryPvpDamageMultiplier, primary3PvpDamageMultiplier ?? primaryPvpDamageMultiplier, secondaryPvpDamageMultiplier,
                    "PvP damage multiplier when attacker and victim are players/PvP-test-dummies. Recommended default is category-specific; 1 leaves PvP unchanged.",
                    hasHyperArmor),
                BindRoleSettings(true, hasMountedDefenseValues, catPvp, "PvpStaggerMultiplier",
                    DefaultPvpStaggerPowerMultiplier(category, AttackRole.Primary1),
                    DefaultPvpStaggerPowerMultiplier(category, AttackRole.Primary2),
                    DefaultPvpStaggerPowerMultiplier(category, AttackRole.Primary3),
                    DefaultPvpStaggerPowerMultiplier(category, AttackRole.Primary4),
                    DefaultPvpStaggerPowerMultiplier(category, AttackRole.Secondary),
                    "PvP stagger multiplier against players and PvP test dummies. Melee defaults use light, medium, heavy and level 3 strengths. Bows use 1, crossbows 5 and the spear throw 12, matching its thrusts. Dundr uses 1 through its own staff row; other staffs and Other default to 0. Stagger duration is separate; a duration of 0 disables stagger damage. 1 leaves the outgoing stagger multiplier unchanged.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(true, hasMountedDefenseValues, catPvp, "PvpCanBeParried",
                    DefaultGooPvpCanBeParried(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooPvpCanBeParried(defaultSettingsCategory, AttackRole.Primary2),
                    DefaultGooPvpCanBeParried(defaultSettingsCategory, AttackRole.Primary3),
                    DefaultGooPvpCanBeParried(defaultSettingsCategory, AttackRole.Primary4),
                    DefaultGooPvpCanBeParried(defaultSettingsCategory, AttackRole.Secondary),
                    string.Empty,
                    hasHyperArmor,
                    parryable => PvpCanBeParriedDescription(parryable, "this attack")),
                BindRoleSettings(true, hasMountedDefenseValues, catPvp, "PvpStaggerDurationSeconds",
                    primaryPvpStaggerDurationSeconds >= 0f
                        ? primaryPvpStaggerDurationSeconds
                        : DefaultPvpStaggerDuration(defaultSettingsCategory, AttackRole.Primary1),
                    secondaryPvpStaggerDurationSeconds >= 0f
                        ? secondaryPvpStaggerDurationSeconds
                        : DefaultPvpStaggerDuration(defaultSettingsCategory, AttackRole.Secondary),
                    "PvP-only stagger animation duration when this attack actually breaks a player/PvP-test-dummy stagger bar. 0 disables PvP stagger damage for this attack slot.",
                    hasHyperArmor),
                BindRoleSettings(showRotationSettings, hasMountedDefenseValues, catKnockback, "PvpKnockbackForceMultiplier",
                    DefaultGooPvpKnockbackForceMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooPvpKnockbackForceMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                    DefaultGooPvpKnockbackForceMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                    DefaultGooPvpKnockbackForceMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                    DefaultGooPvpKnockbackForceMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                    "PvP-only outgoing knockback/push-force multiplier when attacker and victim are players/PvP-test-dummies. 1 leaves PvP knockback unchanged.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(showRotationSettings, hasMountedDefenseValues, catKnockback, "KnockbackForceMultiplier",
                    DefaultGooKnockbackForceMultiplier(defaultSettingsCategory),
                    DefaultGooKnockbackForceMultiplier(defaultSettingsCategory),
                    "Outgoing player knockback/push-force multiplier for this attack slot in this weapon category. 0 removes knockback; 1 is vanilla.",
                    hasHyperArmor),
                BindCategorySetting(!rangedMountedSidestep, catPvp, "PvpBlockArmorMultiplier",
                    smoothbrainDualWield ? 1f : DefaultGooPvpBlockArmorMultiplier(baseCategory),
                    "PvP-only Block Armor multiplier when this weapon category is used to block a player attack. 1 leaves vanilla PvP Block Armor unchanged."),
                BindCategorySetting(showAttackStagger && !rangedMountedSidestep, catBlocking, "BlockArmorMultiplier", 1f,
                    "Multiplier for Block Armor when this weapon category is used to block. 1 leaves vanilla Block Armor unchanged and tooltips use the same value."),
                BindCategorySetting(showAttackStagger && !rangedMountedSidestep, catBlocking, "BlockForceMultiplier",
                    showAttackStagger && !rangedMountedSidestep ? 0f : 1f,
                    "Multiplier for Block Force when this weapon category is used to block. 1 leaves vanilla Block Force unchanged and tooltips use the same value."),
                BindCategorySetting(showAttackStagger && !rangedMountedSidestep, catBlocking, "BlockStaminaConsumptionRate", 1f,
                    "Multiplier for final block stamina usage when blocking with this weapon category. 1 is vanilla."),
                BindCategorySetting(!rangedMountedRotationLock && !rangedMountedSidestep, catBlocking, "BlockingStaminaRegenMultiplier", 1f,
                    "Stamina regeneration multiplier while actively blocking with this weapon category. Stacks with GlobalBlockingStaminaRegenMultiplier. 1 is vanilla."),
                BindCategorySetting(showAttackStagger && !rangedMountedSidestep, catBlocking, "BlockBreakThresholdMultiplier", 1f,
                    "Multiplier for effective stagger threshold while blocking with this weapon category. Divides the stagger from hits your guard blocks: the block's own stagger and what a held block lets through; 2 means half as much. Hits from behind, unblockable hits and what a broken guard lets through are not divided. With Souls-like block stamina it also divides the stamina cost. 1 is vanilla."),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catBlockCancel, "BlockCancelMode",
                    DefaultGooBlockCancelMode(defaultSettingsCategory, AttackRole.Primary1),
                    DefaultGooBlockCancelMode(defaultSettingsCategory, AttackRole.Primary2),
                    DefaultGooBlockCancelMode(defaultSettingsCategory, AttackRole.Primary3),
                    DefaultGooBlockCancelMode(defaultSettingsCategory, AttackRole.Primary4),
                    DefaultGooBlockCancelMode(defaultSettingsCategory, AttackRole.Secondary),
                    "Allows block input to cancel this attack slot by accelerating the remaining attack animation without aborting the attack. Off (Disabled) prevents block canceling. Startup (BeforeHitbox) allows only startup cancel and suppresses the hitbox. Recovery (AfterHitbox) allows only post-hit recovery cancel. Startup or recovery (FullAnimation) allows either; if used before the hitbox, the hitbox is suppressed.",
                    hasHyperArmor,
                    null),
                BindRoleSettings(showAttackStagger, hasMountedDefenseValues, catBlockCancel, "BlockCancelAnimationSpeedMultiplier",
                    DefaultBlockCancelAnimationSpeedMultiplier(defaultSettingsCategory),
                    DefaultBlockCancelAnimationSpeedMultiplier(defaultSettingsCategory),
                    "Animation-speed multiplier applied when block cancel starts for this attack slot. 2 means the remaining attack animation plays at 2x speed. 1 leaves animation speed unchanged.",
                    hasHyperArmor));
            // Swing-stamina settings are bound after the CategoryConfig entry exists, and only for
            // categories that are not minimal-ranged.
            if (!rangedMountedRotationLock)
            {
                BindSwingStaminaConfig(category, catResources, hasMountedDefenseValues, hasHyperArmor);
            }
            // This tests the category itself, not defaultSettingsCategory, so SpearAlt does not
            // bind it even though it takes its defaults from Atgeir.
            if (category == WeaponCategory.Atgeir)
            {
                // A single plugin-wide field rather than a per-category entry, so each Atgeir call
                // rebinds it. Its description gives the range 0 to 1, and the default is 0.25.
                HimminAflLightningChainChance = BindConfig(
                    catDamage,
                    "HimminAflLightningChainChance",
                    0.25f,
                    "Chance per qualifying Himmin Afl hit to apply the Ashlands-style lightning-chain damage effect, 0 to 1. The Atgeirs Status Effects page reads it as the native chance: its Native chance remap and Lightning rows apply on top, and in Build-up meter (StatusMeter) mode the result is build-up per hit. Recommended default is 0.25."
                );
            }
            // Sneak and noise entries are shown only for categories accepted by
            // IsBackstabConfigCategory.
            bool showBackstab = IsBackstabConfigCategory(category);
            // Per-slot sneak entries need a backstab category that also has mounted defense values
            // or is a bow or crossbow. Example: a minimal-ranged Bow accepted above gets true; any
            // other minimal-ranged category gets false.
            bool timingRolesEnabled = showBackstab && (hasMountedDefenseValues || category == WeaponCategory.Bow || category == WeaponCategory.Crossbow);
            // Start noise and hit noise go to separate dictionaries keyed by category. Each has
            // one primary and one secondary default of 1, with no per-category table.
            AttackStartNoiseMultipliers[category] = BindRoleSettings(showBackstab, timingRolesEnabled, catSneak, "AttackStartNoiseMultiplier", 1f, 1f,
                "Multiplier for Valheim's AI aggro/noise radius when this attack starts. Scales Attack.m_attackStartNoise on the cloned Attack instance. 1 is vanilla/no-op.",
                hasHyperArmor);
            // Per its description, this scales the hit noise on the cloned Attack, just as the
            // previous entry scales the start noise.
            AttackHitNoiseMultipliers[category] = BindRoleSettings(showBackstab, timingRolesEnabled, catSneak, "AttackHitNoiseMultiplier", 1f, 1f,
                "Multiplier for Valheim's AI aggro/noise radius when this attack hits. Scales Attack.m_attackHitNoise on the cloned Attack instance. 1 is vanilla/no-op.",
                hasHyperArmor);
            // All four slots share the base category's sneak default, so the alternate sledge
            // inherits the two-handed axe value. Dual-wield categories use 1 in every slot.
            BackstabDamageMultipliers[category] = BindRoleSettings(
                showBackstab,
                timingRolesEnabled,
                catSneak,
                "SneakDamageMultiplier",
                smoothbrainDualWield ? 1f : DefaultGooBackstabDamageMultiplier(baseCategory),
                smoothbrainDualWield ? 1f : DefaultGooBackstabDamageMultiplier(baseCategory),
                smoothbrainDualWield ? 1f : DefaultGooBackstabDamageMultiplier(baseCategory),
                smoothbrainDualWield ? 1f : DefaultGooBackstabDamageMultiplier(baseCategory),
                "Local sneak damage multiplier for this attack slot. Final tooltip/runtime sneak damage equals Global Sneak Damage Multiplier x this local value. Recommended default is 2 for knives/dual knives, 1.5 for fists and fist weapons, and 1 for other weapon types; Set to vanilla (All) restores the full native weapon-specific backstab multiplier locally while setting the global/base multiplier to 1x, preserving the same native final multiplier.",
                hasHyperArmor
            );
            // Hit-ray shape entries read five role defaults from the settings category. They are
            // hidden where showOffensiveCounters is false: sledges, pickaxes and minimal-ranged
            // categories.
            AttackRangeMultipliers[category] = BindRoleSettings(
                showOffensiveCounters, hasMountedDefenseValues, catHitRay, "HitRayRange",
                DefaultGooHitRayRangeMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                DefaultGooHitRayRangeMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                DefaultGooHitRayRangeMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                DefaultGooHitRayRangeMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                DefaultGooHitRayRangeMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                "Multiplier for melee hit-ray range. Scales Attack.m_attackRange on the cloned Attack instance. 1 is vanilla/no-op.",
                hasHyperArmor,
                null);
            // Same five-role shape as range. Per the description, it scales both the ray width and
            // the extra character width on the cloned attack.
            AttackRayWidthMultipliers[category] = BindRoleSettings(
                showOffensiveCounters, hasMountedDefenseValues, catHitRay, "HitRayThickness",
                DefaultGooHitRayThicknessMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                DefaultGooHitRayThicknessMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                DefaultGooHitRayThicknessMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                DefaultGooHitRayThicknessMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                DefaultGooHitRayThicknessMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                "Multiplier for melee hit-ray thickness. Scales Attack.m_attackRayWidth and m_attackRayWidthCharExtra on the cloned Attack instance. 1 is vanilla/no-op; in the recommended settings, atgeir attacks use 2.0x thickness; attacks with zero vanilla thickness can use 0 to preserve vanilla or positive values to give them thickness.",
                hasHyperArmor,
                null);
            // Only the one-handed axe binds an added secondary thickness. For every other category
            // this field is left untouched.
            if (category == WeaponCategory.OneHandedAxe)
            {
                // Meters added after the thickness multipliers, with a 0.4 default.
                OneHandedAxeSecondaryHitRayAddedThicknessMeters = BindConfig(
                    catHitRay,
                    "SecondaryHitRayAddedThicknessMeters",
                    0.4f,
                    "Additive melee hit-ray thickness in meters for the one-handed axe secondary attack only. This is added after normal thickness multipliers because vanilla one-handed axe secondary has no ray thickness. Recommended default is 0.4m; Set to vanilla (All) sets this to 0."
                );
            }
            // Start-height defaults come per role from the settings category, under the same
            // visibility as the other hit-ray entries.
            AttackHitboxHeightMultipliers[category] = BindRoleSettings(
                showOffensiveCounters, hasMountedDefenseValues, catHitRay, "HitRayStartHeight",
                DefaultGooHitRayStartHeightMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                DefaultGooHitRayStartHeightMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                DefaultGooHitRayStartHeightMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                DefaultGooHitRayStartHeightMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                DefaultGooHitRayStartHeightMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                "Multiplier for melee hit-ray start height. Scales Attack.m_attackHeight on the cloned Attack instance. 1 is vanilla/no-op.",
                hasHyperArmor,
                null);
            // Sideways offset has no default table, so both sides default to 1 for every category.
            AttackOffsetMultipliers[category] = BindRoleSettings(
                showOffensiveCounters, hasMountedDefenseValues, catHitRay, "HitRayOffset",
                1f, 1f,
                "Multiplier for melee hit-ray sideways offset. Scales Attack.m_attackOffset on the cloned Attack instance. 1 is vanilla/no-op.",
                hasHyperArmor);
            // Dual-wield categories take hitbox directions from their mapped base category through
            // DefaultGooBaseHitboxType. All others read the settings category, so SpearAlt uses
            // the atgeir directions.
            AttackHitboxTypes[category] = BindRoleSettings(
                showOffensiveCounters, hasMountedDefenseValues, catHitRay, "AttackHitboxType",
                smoothbrainDualWield ? DefaultGooBaseHitboxType(smoothbrainBaseCategory, AttackRole.Primary1) : DefaultGooHitboxType(defaultSettingsCategory, AttackRole.Primary1),
                smoothbrainDualWield ? DefaultGooBaseHitboxType(smoothbrainBaseCategory, AttackRole.Primary2) : DefaultGooHitboxType(defaultSettingsCategory, AttackRole.Primary2),
                smoothbrainDualWield ? DefaultGooBaseHitboxType(smoothbrainBaseCategory, AttackRole.Primary3) : DefaultGooHitboxType(defaultSettingsCategory, AttackRole.Primary3),
                smoothbrainDualWield ? DefaultGooBaseHitboxType(smoothbrainBaseCategory, AttackRole.Primary4) : DefaultGooHitboxType(defaultSettingsCategory, AttackRole.Primary4),
                smoothbrainDualWield ? DefaultGooBaseHitboxType(smoothbrainBaseCategory, AttackRole.Secondary) : DefaultGooHitboxType(defaultSettingsCategory, AttackRole.Secondary),
                "Hitbox fan direction for this attack slot. Horizontal uses Valheim's yaw fan; Vertical uses Valheim's pitch fan. Vanilla/no-op values restore the mod's best-known vanilla direction for this attack.",
                hasHyperArmor,
                null);
            // Fan-angle multipliers come per role from the settings category, under the same
            // visibility as range and thickness.
            AttackAngleMultipliers[category] = BindRoleSettings(
                showOffensiveCounters, hasMountedDefenseValues, catHitRay, "HitRayAngle",
                DefaultGooHitRayAngleMultiplier(defaultSettingsCategory, AttackRole.Primary1),
                DefaultGooHitRayAngleMultiplier(defaultSettingsCategory, AttackRole.Primary2),
                DefaultGooHitRayAngleMultiplier(defaultSettingsCategory, AttackRole.Primary3),
                DefaultGooHitRayAngleMultiplier(defaultSettingsCategory, AttackRole.Primary4),
                DefaultGooHitRayAngleMultiplier(defaultSettingsCategory, AttackRole.Secondary),
                "Multiplier for melee hit-ray fan angle, Attack.m_attackAngle. 1 is vanilla/no-op.",
                hasHyperArmor,
                null);
            // Same condition as showOffensiveCounters: false for sledges, pickaxes and
            // minimal-ranged categories.
            bool showMultiTargetPenalty = showAttackStagger && category != WeaponCategory.Sledge;
            // Stored as one mode per slot for each category. Dual-wield categories take the
            // base-category mode through DefaultGooBaseMultiTargetDamagePenaltyMode. Per the
            // description, On forces Hit Through Enemies off at runtime.
            AttackMultiTargetDamagePenaltyModes[category] = BindRoleSettings(
                showMultiTargetPenalty,
                hasMountedDefenseValues,
                catMultiTargetPenalty,
                "MultiTargetDamagePenalty",
                smoothbrainDualWield
                    ? DefaultGooBaseMultiTargetDamagePenaltyMode(smoothbrainBaseCategory, AttackRole.Primary1)
                    : DefaultGooAttackMultiTargetDamagePenaltyMode(defaultSettingsCategory, AttackRole.Primary1),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiTargetDamagePenaltyMode(smoothbrainBaseCategory, AttackRole.Primary2)
                    : DefaultGooAttackMultiTargetDamagePenaltyMode(defaultSettingsCategory, AttackRole.Primary2),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiTargetDamagePenaltyMode(smoothbrainBaseCategory, AttackRole.Primary3)
                    : DefaultGooAttackMultiTargetDamagePenaltyMode(defaultSettingsCategory, AttackRole.Primary3),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiTargetDamagePenaltyMode(smoothbrainBaseCategory, AttackRole.Primary4)
                    : DefaultGooAttackMultiTargetDamagePenaltyMode(defaultSettingsCategory, AttackRole.Primary4),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiTargetDamagePenaltyMode(smoothbrainBaseCategory, AttackRole.Secondary)
                    : DefaultGooAttackMultiTargetDamagePenaltyMode(defaultSettingsCategory, AttackRole.Secondary),
                "Controls Attack.m_lowerDamagePerHit for this cloned melee attack. On (Enabled) allows Valheim's multi-target damage falloff and forces Hit through enemies off; Off (Disabled) prevents damage loss across multiple targets. Sledges are excluded because their AOE-style identity keeps vanilla handling.",
                hasHyperArmor,
                null);
            // Uses showAttackStagger rather than the penalty flag, so multi-hit stays visible for
            // sledges while the penalty entry is hidden for them.
            AttackMultiHitEnabled[category] = BindRoleSettings(
                showAttackStagger,
                hasMountedDefenseValues,
                catMultiTargetPenalty,
                "MultiHit",
                smoothbrainDualWield
                    ? DefaultGooBaseMultiHitEnabled(smoothbrainBaseCategory, AttackRole.Primary1)
                    : DefaultGooMultiHitEnabled(defaultSettingsCategory, AttackRole.Primary1),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiHitEnabled(smoothbrainBaseCategory, AttackRole.Primary2)
                    : DefaultGooMultiHitEnabled(defaultSettingsCategory, AttackRole.Primary2),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiHitEnabled(smoothbrainBaseCategory, AttackRole.Primary3)
                    : DefaultGooMultiHitEnabled(defaultSettingsCategory, AttackRole.Primary3),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiHitEnabled(smoothbrainBaseCategory, AttackRole.Primary4)
                    : DefaultGooMultiHitEnabled(defaultSettingsCategory, AttackRole.Primary4),
                smoothbrainDualWield
                    ? DefaultGooBaseMultiHitEnabled(smoothbrainBaseCategory, AttackRole.Secondary)
                    : DefaultGooMultiHitEnabled(defaultSettingsCategory, AttackRole.Secondary),
                "If true, this melee attack may damage multiple valid targets collected by its hit rays. Multi Hit controls how many collected targets receive damage; it does not control whether an individual ray continues through a target. For sledges, this only matters for the experimental alternate direct-hit-ray moveset.",
                hasHyperArmor,
                null);
            // The && short-circuits, so dual-wield categories get false without calling the
            // default lookup. The walls entry below does the same.
            AttackHitThroughTargetsEnabled[category] = BindRoleSettings(
                showAttackStagger, hasMountedDefenseValues, catMultiTargetPenalty, "HitThroughMobs",
                !smoothbrainDualWield && DefaultGooHitThroughMobsEnabled(defaultSettingsCategory, AttackRole.Primary1),
                !smoothbrainDualWield && DefaultGooHitThroughMobsEnabled(defaultSettingsCategory, AttackRole.Primary2),
                !smoothbrainDualWield && DefaultGooHitThroughMobsEnabled(defaultSettingsCategory, AttackRole.Primary3),
                !smoothbrainDualWield && DefaultGooHitThroughMobsEnabled(defaultSettingsCategory, AttackRole.Primary4),
                !smoothbrainDualWield && DefaultGooHitThroughMobsEnabled(defaultSettingsCategory, AttackRole.Secondary),
                "If true, each individual melee hit ray continues through characters, creatures, and players instead of stopping at the first valid character target. This is always forced off while Multi-target damage falloff is On (Enabled) and remains independent from Hit Through Walls.",
                hasHyperArmor,
                null
            );
            // Kept in its own dictionary, independent of hit-through-enemies, so obstruction
            // pass-through can be set separately per slot.
            AttackHitThroughWallsEnabled[category] = BindRoleSettings(
                showAttackStagger, hasMountedDefenseValues, catMultiTargetPenalty, "HitThroughWalls",
                !smoothbrainDualWield && DefaultGooHitThroughWallsEnabled(defaultSettingsCategory, AttackRole.Primary1),
                !smoothbrainDualWield && DefaultGooHitThroughWallsEnabled(defaultSettingsCategory, AttackRole.Primary2),
                !smoothbrainDualWield && DefaultGooHitThroughWallsEnabled(defaultSettingsCategory, AttackRole.Primary3),
                !smoothbrainDualWield && DefaultGooHitThroughWallsEnabled(defaultSettingsCategory, AttackRole.Primary4),
                !smoothbrainDualWield && DefaultGooHitThroughWallsEnabled(defaultSettingsCategory, AttackRole.Secondary),
                "If true, each individual melee hit ray continues through non-character obstructions such as terrain, buildings, rocks, trees, and other destructibles. This is independent from Hit through enemies.",
                hasHyperArmor,
                null
            );
            // Shown for every category, including pickaxes and minimal-ranged ones. Both sides
            // default to 1.
            AttackBuildingDamageMultipliers[category] = BindRoleSettings(
                true, hasMountedDefenseValues, catDestruction, "DamageToBuildingsMultiplier",
                1f, 1f,
                "Attack-slot multiplier for damage dealt by this weapon/tool attack to WearNTear buildings/pieces. Stacks after player/global building damage and normal outgoing damage tuning. 1 is vanilla/no-op.",
                hasHyperArmor);
            // No new bind happens here: this dictionary takes the DamageToStaggeredEnemyMultiplier
            // already stored in CategoryConfigs, so this line must stay after that assignment.
            AttackStaggeredEnemyDamageMultipliers[category] = CategoryConfigs[category].DamageToStaggeredEnemyMultiplier;
            // Flank entries sit in a section labelled Backstab and use Backstab* keys, but they
            // are stored in the Flanking dictionaries. The Sneak section above holds
            // SneakDamageMultiplier in BackstabDamageMultipliers.
            string catFlanking = WeaponFeatureSection(section, "Backstab");
            // Bow, crossbow and magic categories keep per-slot flank roles even when they are
            // minimal-ranged.
            bool exposeRangedFlanking = category == WeaponCategory.Bow || category == WeaponCategory.Crossbow || category == WeaponCategory.Magic;
            // True unless the category is minimal-ranged and is neither bow, crossbow nor magic.
            bool rangedFlankingRolesEnabled = hasMountedDefenseValues || exposeRangedFlanking;
            // Four-value form with defaults from the base category. Dual-wield categories default
            // to false without calling the lookup.
            AttackFlankingDamageEnabled[category] = BindRoleSettings(
                true,
                rangedFlankingRolesEnabled,
                catFlanking,
                "BackstabDamageEnabled",
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Primary1),
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Primary2),
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Primary3),
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Secondary),
                "If true, this attack slot can receive flank damage when it hits the configured rear sector. Recommended default disables ranged flank attacks, including bows/crossbows/magic and spear throws.",
                hasHyperArmor);
            // The false argument selects the PvE flank default for the base category, shared by
            // all four slots. Dual-wield categories use 1.
            AttackFlankingDamageMultipliers[category] = BindRoleSettings(
                true,
                rangedFlankingRolesEnabled,
                catFlanking,
                "BackstabDamageMultiplier",
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, false),
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, false),
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, false),
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, false),
                "PvE damage multiplier for this attack slot when it hits the rear flank arc of an enemy. Stacks with the global flank multiplier. 1 is vanilla/no-op.",
                hasHyperArmor);
            // The same lookup with true selects the PvP default, bound under a separate key and
            // dictionary.
            AttackPvpFlankingDamageMultipliers[category] = BindRoleSettings(
                true,
                rangedFlankingRolesEnabled,
                catFlanking,
                "PvpBackstabDamageMultiplier",
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, true),
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, true),
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, true),
                smoothbrainDualWield ? 1f : DefaultGooFlankingDamageMultiplier(baseCategory, true),
                "PvP damage multiplier for this attack slot when it hits the rear flank arc of a player/PvP target. Stacks with the global PvP flank multiplier. 1 is vanilla/no-op.",
                hasHyperArmor);
            // One category-wide value with no per-slot split. It is bound for every category
            // regardless of the show flags.
            FlankingStaggerMultipliers[category] = BindConfig(
                catFlanking,
                "FlankStaggerMultiplier",
                1f,
                "Per-weapon-type stagger multiplier for qualifying flank hits. Final HitData stagger multiplier = normal/base stagger multiplier x Global Flank Stagger Multiplier x this value. Recommended and vanilla settings use 1x for every weapon type."
            );
            // Defaults come from the same lookup as BackstabDamageEnabled, so each slot's ding and
            // damage switches start out equal.
            AttackFlankingDingEnabled[category] = BindRoleSettings(
                true,
                rangedFlankingRolesEnabled,
                catFlanking,
                "BackstabDingEnabled",
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Primary1),
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Primary2),
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Primary3),
                !smoothbrainDualWield && DefaultGooFlankingDamageEnabled(baseCategory, AttackRole.Secondary),
                "If true, this attack slot may play the flank ding when it qualifies for flank damage, even when Execution or another stronger damage-bonus path wins. The global Successful Flank Ding switch must also be enabled.",
                hasHyperArmor);
            // Alternate-moveset categories skip all three block bindings here, so these
            // dictionaries get no entry for them from this call.
            if (!rangedMountedSidestep)
            {
                // Block angle is one multiplier per category, defaulting to 1.
                WeaponEffectiveBlockAngleMultipliers[category] = BindConfig(
                    catBlocking,
                    "EffectiveBlockAngleMultiplier",
                    1f,
                    "Block angle multiplier when blocking with this weapon/tool category. Valheim's default block sector is 180 degrees; 1 is vanilla/no-op."
                );
                // Block extras read the settings-category rows and are passed the dual-wield flag.
                WeaponBlockExtras[category] = BindWeaponBlockExtras(catBlocking, defaultSettingsCategory, smoothbrainDualWield);
                // The blocked-hit damage-taken configuration is bound with the same fixed
                // arguments for every category that reaches this point.
                WeaponDamageTakenOnBlockedHitConfigs[category] = BindBlockedHitDamageTakenConfig(catBlocking, false, 1f, 1f, 1f);
            }
        }
    }
}
