/*
 * Registers every global, per-category and per-feature setting of the plugin in one pass and
 * stores each returned entry in a field of the partial plugin class. The method turns off the
 * config file's save-on-set flag and loads a raw snapshot. It binds the bootstrap entries and
 * evaluates a version decision before any gameplay entry exists. It then binds combat, stealth,
 * movement, resource, enemy, debug, YAML, weapon-category and helper-owned groups in a fixed
 * order. Alias calls and a value check depend on entries bound earlier in the same body. A finally
 * block restores the caller's save flag even if a bind throws.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every this.BindConfig(...) call passes arguments, so it resolves to a different overload
        /// than this parameterless method and does not recurse. Statement order carries rules. Each
        /// alias call, the dummy-armor check and many trailing helpers come after the entries they
        /// take or name. The first four calls run before any combat entry is bound. Moving a call
        /// above the bind of an entry it receives would hand it an unset field.
        /// </summary>
        void BindConfig()
        {
            // Local helper shared by the Atgeir and SpearAlt categories, so both get identical
            // literal defaults from one place. The four damage-rate defaults are always looked up
            // for WeaponCategory.Atgeir, whatever category is passed in. SpearAlt therefore starts
            // from the atgeir's primary rates. Editing a literal here changes the defaults of both
            // categories at once.
            void AddAtgeirCategory(WeaponCategory category, string section)
            {
                // Twenty positional values. Slots 10 to 13 carry the Primary1 to Primary4
                // damage-rate defaults, the same slots the other categories below use for them.
                // Slots 5 and 6 get MultiplyVanilla, as in every AddCategory call in this method.
                AddCategory(
                    category,
                    section,
                    2.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.15f,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Atgeir, AttackRole.Primary4),
                    1.0f,
                    1.0f,
                    0.8f,
                    1.0f,
                    0.8f,
                    0.8f,
                    1.0f);
            }

            // Captures the caller's current flag so the finally block can put back exactly this
            // value rather than forcing it on. If saving was already off, it stays off after the
            // method returns.
            bool saveOnConfigSet = Config.SaveOnConfigSet;

            // With this flag true, a BepInEx ConfigFile rewrites the whole file after a bind or a
            // value set. Turning it off spares hundreds of rewrites during the binds below and the
            // dummy-armor write further down. Restoring the flag later does not save anything by
            // itself, so unsaved in-memory changes wait for the next save.
            Config.SaveOnConfigSet = false;

            // The try/finally guarantees the save flag is restored even when a bind or helper
            // throws partway through. The exception still propagates to the caller, and entries
            // bound before the failure stay bound.
            try
            {
                // Runs before any entry in this method is bound, so the snapshot it loads predates
                // every bind and write below. The next three calls keep a fixed order. Bootstrap
                // general entries are bound first, then the version decision is evaluated, then
                // the general application toggles are bound. Anything the decision reads from the
                // bootstrap entries therefore already exists.
                LoadStartupRawConfigSnapshot();
                BindBootstrapGeneralConfig();
                EvaluateStartupConfigVersionDecision();
                BindGeneralApplicationToggles();

                // View, menu and mod-compatibility entries are bound by their helpers ahead of
                // every gameplay setting. Each helper owns its own group, so these lines only fix
                // binding order.
                BindConfigView();
                BindConfigMenuConfig();
                BindModCompatibilityConfig();

                // Reach-check, crosshair, lock-on, controller and jump/block/roll groups are bound
                // by helpers before the damage section begins. Nothing later in this method
                // receives their results, so only their relative order with the first four calls
                // is fixed here.
                BindReachCheckConfig();
                BindCrosshairConfig();
                BindLockOnConfig();
                BindControllerConfig();

                BindJumpBlockRollConfig();

                // The two max-damage switches differ in default: false for all targets, true for
                // PvP. Out of the box only player-versus-player hits take the top of the roll.
                // Where a field name and its key string differ further down, the key is what the
                // file stores. Renaming a field is harmless. Editing a key string leaves the old
                // saved value unread under the new key.
                AlwaysDoMaxDamage = this.BindConfig(
                    "Damage",
                    "AlwaysDoMaxDamage",
                    false,
                    "If true, player attacks use the maximum skill damage factor instead of Valheim's random damage roll against all targets. Recommended default is false. Tooltips show base damage with max damage in parentheses instead of a min-max damage range.");

                // Covers melee, ranged and staff hits and their area effects by its description.
                // It is a separate switch from the all-targets one above, so either can be on
                // alone.
                AlwaysDoMaxDamageInPvp = this.BindConfig(
                    "Damage",
                    "AlwaysDoMaxDamageInPvp",
                    true,
                    "If true, player hits on players or GCO PvP test dummies use the top of Valheim's skill damage range instead of its random roll, for melee, ranged and staff hits and their area effects. Multi-target falloff and bow draw still apply. Recommended default is true. This does not alter item tooltips.");

                // Like most globals in this run, it defaults to 1, the neutral factor of a
                // product. An untouched config leaves the damage path it feeds unscaled.
                GlobalDamageMultiplier = this.BindConfig(
                    "Damage",
                    "GlobalDamageMultiplier",
                    1f,
                    "Global outgoing player damage multiplier after weapon/category damage tuning. 1 is vanilla/no-op.");

                // The hyperarmor damage factor sits in section "Hyperarmor", while its knockback
                // twin right after sits in "Knockback". The pair therefore appears in two
                // different groups of the file despite being bound side by side.
                GlobalHyperArmorDamageTakenMultiplier = this.BindConfig(
                    "Hyperarmor",
                    "GlobalHyperArmorDamageTakenMultiplier",
                    1f,
                    "Global incoming damage multiplier while player hyperarmor is active. Multiplies the selected per-attack PvE or PvP hyperarmor damage-taken setting. 1 is vanilla/no-op.");

                GlobalHyperArmorKnockbackTakenMultiplier = this.BindConfig(
                    "Knockback",
                    "GlobalHyperArmorKnockbackTakenMultiplier",
                    1f,
                    "Global incoming knockback multiplier while player hyperarmor is active. Multiplies the selected per-attack PvE or PvP hyperarmor knockback-taken setting. 1 is vanilla/no-op.");

                // Both PvP globals here live in "PvP Damage" with the PvP curve entries below. By
                // their descriptions they multiply per-weapon PvP values rather than replace them.
                // With both at 1 and a per-weapon PvP factor of 1.2, the outgoing factor stays
                // 1.2.
                GlobalPvpDamageMultiplier = this.BindConfig(
                    "PvP Damage",
                    "GlobalPvpDamageMultiplier",
                    1f,
                    "Global outgoing PvP damage multiplier for player attacks against players or GCO PvP test dummies, and for player summons' hits on other players. Multiplies per-weapon PvP damage settings. 1 is vanilla/no-op.");

                // Incoming-side counterpart of the outgoing PvP global. Its description says it
                // leaves tooltips unchanged, so a change here shows only in combat numbers.
                GlobalPvpDamageTakenMultiplier = this.BindConfig(
                    "PvP Damage",
                    "GlobalPvpDamageTakenMultiplier",
                    1f,
                    "Global incoming PvP damage-taken multiplier for player/PvP-test-dummy victims, on hits from other players and their summons. Does not alter tooltips. 1 is vanilla/no-op.");

                // The PvE curve fields bind to keys with no Pve prefix in section "Damage". With
                // the defaults (anchor 100, exponent 0.5, floor 0, ceiling 1) and the formula the
                // descriptions give, a 400-damage hit yields (100/400)^0.5 = 0.5. A 25-damage hit
                // yields 2 and is clamped down to the ceiling of 1.
                UseDamageCurveInPve = this.BindConfig(
                    "Damage",
                    "UseDamageCurveInPve",
                    true,
                    "If true, incoming non-player damage dealt to players is multiplied by the configurable alternate damage curve. This includes mobs/NPCs/environment-style hits where the attacker is not a player. A player's summons (the Trollstav troll and blob-bomb blobs too) use the PvP curve on other players instead, unless Magic's Apply GCO PvP is Off. Recommended default is true; vanilla/no-op reset disables it.");

                PveAlternateDamageCurveBaseRawDamage = this.BindConfig(
                    "Damage",
                    "AlternateDamageCurveBaseRawDamage",
                    100f,
                    "PvE incoming-damage alternate curve anchor raw damage. With the default equation, this incoming raw damage receives a 1x curve multiplier before clamping.");

                PveAlternateDamageCurveExponent = this.BindConfig(
                    "Damage",
                    "AlternateDamageCurveExponent",
                    0.5f,
                    "PvE incoming-damage alternate curve exponent. Recommended default 0.5 means sqrt-style normalization: (BaseRawDamage / rawDamage)^0.5.");

                PveAlternateDamageCurveMinimumMultiplier = this.BindConfig(
                    "Damage",
                    "AlternateDamageCurveMinimumMultiplier",
                    0f,
                    "PvE incoming-damage alternate curve floor. Recommended default is 0, so the equation is not forced upward by a minimum multiplier.");

                PveAlternateDamageCurveMaximumMultiplier = this.BindConfig(
                    "Damage",
                    "AlternateDamageCurveMaximumMultiplier",
                    1f,
                    "PvE incoming-damage alternate curve ceiling. Recommended default is 1x, so low incoming damage is not boosted above vanilla/GCO-scaled incoming damage.");

                // The three PvP curve parameters below reuse the exact key strings of the PvE
                // ones. BepInEx identifies an entry by section plus key, so "PvP Damage" versus
                // "Damage" is the only thing keeping the two sets apart. Moving either block into
                // the other's section would make them collide.
                UseDamageCurveInPvp = this.BindConfig(
                    "PvP Damage",
                    "UseDamageCurveInPvp",
                    true,
                    "If true, every hit a player or a player's summon lands on another player or a GCO PvP test dummy is multiplied by the configurable alternate damage curve after attack, PvP, sneak, flank, counter, other mods' and other applicable damage multipliers have been included in the curve input. Every attack is curved, atgeir secondaries and kicks too. The curve is the final GCO outgoing-damage multiplier before Valheim armor/resistance processing. Recommended default is true; vanilla/no-op reset disables it.");

                PvpAlternateDamageCurveBaseRawDamage = this.BindConfig(
                    "PvP Damage",
                    "AlternateDamageCurveBaseRawDamage",
                    100f,
                    "PvP alternate damage-curve anchor raw damage. With the default equation, this raw damage receives a 1x curve multiplier.");

                PvpAlternateDamageCurveExponent = this.BindConfig(
                    "PvP Damage",
                    "AlternateDamageCurveExponent",
                    0.5f,
                    "PvP alternate damage-curve exponent. Recommended default 0.5 means sqrt-style normalization: (BaseRawDamage / rawDamage)^0.5.");

                PvpAlternateDamageCurveMinimumMultiplier = this.BindConfig(
                    "PvP Damage",
                    "AlternateDamageCurveMinimumMultiplier",
                    0f,
                    "PvP alternate damage-curve floor. Recommended default is 0, so the equation is not forced upward by a minimum multiplier.");

                // This is the only default that differs between the PvE and PvP curve blocks: 2
                // here against 1 there. A 25-damage PvP hit keeps its (100/25)^0.5 = 2x, where the
                // PvE ceiling clamps the same hit to 1x. The floor of 0 in both blocks never lifts
                // a positive result.
                PvpAlternateDamageCurveMaximumMultiplier = this.BindConfig(
                    "PvP Damage",
                    "AlternateDamageCurveMaximumMultiplier",
                    2f,
                    "PvP alternate damage-curve ceiling. The curve multiplier is clamped no higher than this value.");

                // Defaults to 0.5, not 1, so a fresh config halves player push force for every
                // weapon. The PvP-only factor next defaults to 1 and stacks on top. With defaults
                // a PvP hit gets 0.5 x 1 = 0.5 of the weapon-tuned force.
                GlobalPlayerKnockbackMultiplier = this.BindConfig(
                    "Knockback",
                    "GlobalPlayerKnockbackMultiplier",
                    0.5f,
                    "Global outgoing player knockback/push-force multiplier after weapon/category knockback tuning, for every weapon, PvE and PvP. Recommended default is 0.5x; Set to vanilla (All) restores 1x (vanilla/no-op).");

                GlobalPvpKnockbackMultiplier = this.BindConfig(
                    "Knockback",
                    "GlobalPvpKnockbackMultiplier",
                    1f,
                    "Global PvP-only outgoing knockback/push-force multiplier for player attacks against players or PvP test dummies. Stacks with per-attack PvP knockback settings. 1 is vanilla/no-op.");

                // Neutral at 1 and applied after weapon/category stagger tuning by its
                // description. The flank stagger factor further down stacks on top for rear hits.
                GlobalPlayerStaggerPowerMultiplier = this.BindConfig(
                    "Staggering",
                    "GlobalPlayerStaggerPowerMultiplier",
                    1f,
                    "Global outgoing player stagger/poise power multiplier after weapon/category stagger tuning. 1 is vanilla/no-op.");

                // The field and the stored key disagree: the field speaks of staggered enemies,
                // the file holds "Execution"/"GlobalExecutionDamageMultiplier". The default 2 is
                // not neutral. By its description it replaces the game's staggered-hit result and
                // combines as global x local, so a per-weapon local factor of 1.5 gives 2 x 1.5 =
                // 3x.
                GlobalDamageToStaggeredEnemiesMultiplier = this.BindConfig(
                    "Execution",
                    "GlobalExecutionDamageMultiplier",
                    2f,
                    "Global Execution Damage Multiplier. Final global damage multiplier for player attacks against staggered PvE enemies. This replaces Valheim's normal staggered-enemy execution damage result instead of multiplying it. Final result is global x per-weapon/per-attack local multiplier. 2 is the vanilla and recommended default.");

                // Stored as "ExecutionDamageStackableWithOtherDamage". The stacking toggles
                // default to execution false, sneak true, counter false and flank true. With those
                // defaults, sneak 2 and flank 1.5 multiply on one path to 3, execution 2 forms its
                // own path, and the larger path (3) is applied per the descriptions.
                StaggeredEnemyDamageStackableWithOtherBonuses = this.BindConfig(
                    "Execution",
                    "ExecutionDamageStackableWithOtherDamage",
                    false,
                    "Execution Damage Stackable With Other Damage. Stackable bonuses form one combined multiplicative path; non-stackable bonuses form competing single-bonus paths, and GCO applies whichever resulting path is larger. Recommended default is false; Set to vanilla (All) restores Valheim-compatible stacking.");

                BackstabDamageStackableWithOtherBonuses = this.BindConfig(
                    "Stealth",
                    "SneakDamageStackableWithOtherBonuses",
                    true,
                    "If true, sneak/backstab damage contributes to the combined multiplicative stackable path. If false, it becomes a competing single-bonus path; GCO applies whichever resulting path is larger. Recommended default is true; Set to vanilla (All) also preserves Valheim-compatible stacking.");

                CounterDamageStackableWithOtherBonuses = this.BindConfig(
                    "Counter Damage",
                    "CounterDamageStackableWithOtherBonuses",
                    false,
                    "If true, counter damage contributes to the combined multiplicative stackable path. If false, it becomes a competing single-bonus path; GCO applies whichever resulting path is larger. Recommended default is false.");

                // A boolean defaulting true, with its description stating the effect plays once
                // per qualifying hit. The flank twin below follows the same pattern under
                // "Backstab".
                CounterDamageDing = this.BindConfig(
                    "Counter Damage",
                    "CounterDamageDing",
                    true,
                    "If true, successful counter-damage hits play Valheim's existing critical-hit effect once per qualifying hit. Uses the game's normal EffectList cleanup path and does not spawn persistent custom audio objects.");

                // Both execution entries reach the alias helper only after they are bound above.
                // The helper gets section "Staggering" and three key forms built from the field
                // name: a prettified one, the raw nameof and a legacy-title one. Because nameof is
                // used, renaming either field changes these alias strings while the bound key
                // stays as written.
                InheritAdditionalGlobalConfigAliases(
                    GlobalDamageToStaggeredEnemiesMultiplier,
                    "Staggering",
                    PrettyConfigKey(nameof(GlobalDamageToStaggeredEnemiesMultiplier)),
                    nameof(GlobalDamageToStaggeredEnemiesMultiplier),
                    LegacyTitleConfigKey(nameof(GlobalDamageToStaggeredEnemiesMultiplier)));
                InheritAdditionalGlobalConfigAliases(
                    StaggeredEnemyDamageStackableWithOtherBonuses,
                    "Staggering",
                    PrettyConfigKey(nameof(StaggeredEnemyDamageStackableWithOtherBonuses)),
                    nameof(StaggeredEnemyDamageStackableWithOtherBonuses),
                    LegacyTitleConfigKey(nameof(StaggeredEnemyDamageStackableWithOtherBonuses)));

                // Flank entries mostly store under "Backstab" with Backstab in their keys, while
                // their fields say Flanking. The stacking toggle next is the exception and gets a
                // "Flanking" section of its own.
                EnableFlankingDamage = this.BindConfig(
                    "Backstab",
                    "EnableBackstabDamage",
                    true,
                    "If true, player attacks can receive configurable flank bonus damage when they hit the configured horizontal rear sector of a PvE enemy or PvP target.");

                // Defaults true, so with default settings flank sits on the shared multiplicative
                // path together with sneak. Execution competes against that combined path instead
                // of joining it.
                FlankingDamageStackableWithOtherBonuses = this.BindConfig(
                    "Flanking",
                    "FlankDamageStackableWithOtherBonuses",
                    true,
                    "If true, flank damage contributes to the combined multiplicative stackable path. If false, it becomes a competing single-bonus path; GCO applies whichever resulting path is larger. Recommended default is true. With default settings, the combined stealth x flank path competes against non-stackable Execution and the larger resulting multiplier wins. Set to vanilla (All) disables flank and keeps this GCO-only toggle false.");

                // The flank stacking toggle is aliased under "Backstab" with key forms derived
                // from a different field, BackstabDamageStackableWithOtherBonuses. That field is
                // itself bound under "Stealth" as SneakDamageStackableWithOtherBonuses and aliased
                // under "Sneak" further down. Renaming it therefore also changes the aliases
                // handed over for this flank entry.
                InheritAdditionalGlobalConfigAliases(
                    FlankingDamageStackableWithOtherBonuses,
                    "Backstab",
                    PrettyConfigKey(nameof(BackstabDamageStackableWithOtherBonuses)),
                    nameof(BackstabDamageStackableWithOtherBonuses),
                    LegacyTitleConfigKey(nameof(BackstabDamageStackableWithOtherBonuses)));

                // Per its description the effect plays even when execution or another path wins
                // the damage comparison. It is tied to the flank check, not to which path is
                // applied.
                SuccessfulFlankDing = this.BindConfig(
                    "Backstab",
                    "SuccessfulBackstabDing",
                    true,
                    "If true, qualifying flank attacks play Valheim's existing critical-hit effect once per hit, even when Execution or another stronger damage-bonus path wins. Uses the game's normal EffectList cleanup path and does not spawn persistent custom audio objects.");

                // The angles are totals centered on the target's back. The PvE default of 120
                // accepts hits within 60 degrees either side of straight behind, and the PvP
                // default of 90 accepts 45 either side. By the descriptions, 0 turns the angle
                // check off and 360 accepts every horizontal direction.
                FlankingPveRearAngleDegrees = this.BindConfig(
                    "Backstab",
                    "BackstabPveRearAngleDegrees",
                    120f,
                    "Total horizontal rear-sector angle used for PvE flank checks. 120 means a 120-degree slice centered on the target's back; 0 disables PvE flank by angle; 360 makes every horizontal direction count.");

                FlankingPvpRearAngleDegrees = this.BindConfig(
                    "Backstab",
                    "BackstabPvpRearAngleDegrees",
                    90f,
                    "Total horizontal rear-sector angle used for PvP flank checks. 90 means a 90-degree slice centered on the target's back; 0 disables PvP flank by angle; 360 makes every horizontal direction count.");

                // The PvE and PvP flank damage globals both default to 1, while flank stagger
                // below defaults to 2. The flank damage globals multiply the per-weapon flank
                // values, so a per-weapon 1.5 stays 1.5 with these defaults.
                GlobalBackstabDamageMultiplier = this.BindConfig(
                    "Backstab",
                    "GlobalBackstabDamageMultiplier",
                    1f,
                    "Global PvE flank damage multiplier for rear-sector hits. Stacks with per-weapon flank damage. 1 leaves per-weapon values unchanged.");

                GlobalPvpBackstabDamageMultiplier = this.BindConfig(
                    "Backstab",
                    "GlobalPvpBackstabDamageMultiplier",
                    1f,
                    "Global PvP flank damage multiplier for rear-sector hits. Stacks with per-weapon PvP flank damage. 1 leaves per-weapon values unchanged.");

                // By its description the final stagger multiplier is base x global flank x
                // per-weapon flank. A base of 1.2 with this default 2 and a per-weapon 1 gives 1.2
                // x 2 x 1 = 2.4 on a qualifying rear hit.
                GlobalFlankStaggerMultiplier = this.BindConfig(
                    "Backstab",
                    "GlobalFlankStaggerMultiplier",
                    2f,
                    "Global stagger multiplier applied to qualifying flank hits after normal weapon/attack/global/PvP stagger calibration. Final HitData stagger multiplier = base stagger multiplier x global flank stagger x per-weapon flank stagger. Recommended default is 2x; vanilla is 1x.");

                // Applied after outgoing and PvP tuning and before the final hyperarmor
                // correction, per its description. The hyperarmor factors above therefore still
                // act on what this one produces.
                GlobalPlayerDamageTakenMultiplier = this.BindConfig(
                    "Player",
                    "GlobalPlayerDamageTakenMultiplier",
                    1f,
                    "Global incoming player damage-taken multiplier after outgoing/PvP tuning and before final hyperarmor correction. 1 is vanilla/no-op.");

                // The player-owned building factor sits in "Player". Its enemy-owned twin sits in
                // "Enemies" further down, and both default to 1.
                PlayerDamageToBuildingsMultiplier = this.BindConfig(
                    "Player",
                    "PlayerDamageToBuildingsMultiplier",
                    1f,
                    "Global multiplier for damage that player-owned hits deal to WearNTear buildings/pieces. Stacks after ordinary outgoing damage tuning and per-weapon Destruction settings. 1 is vanilla/no-op.");

                GlobalCounterDamageMultiplier = this.BindConfig(
                    "Counter Damage",
                    "GlobalCounterDamageMultiplier",
                    1f,
                    "Global PvE counter-damage multiplier. Multiplies each attack's PvE counter multiplier. PvP uses its own global and per-attack settings. 1 leaves the per-attack value unchanged.");

                // The hit-stop settings are split across this switch, a PvP duration factor, a
                // duration factor and an absolute override. All share "Hit-Stop / Hitlag" but are
                // bound at different points in this method. The section string, not the position
                // in code, groups them in the file.
                GlobalHitStopEnabled = this.BindConfig(
                    "Hit-Stop / Hitlag",
                    "GlobalHitStopEnabled",
                    true,
                    "Global hit-stop enable switch. If false, GCO suppresses player melee hit-stop for supported attacks. If true, hit-stop duration is controlled by the global and per-attack duration multipliers.");

                // Blocking and parry globals. Most are neutral at 1. The exceptions are the
                // block-break threshold at 1.1 and the parry-stagger permissions, whose defaults
                // differ by source and side.
                GlobalBlockingStaminaRegenMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalBlockingStaminaRegenMultiplier",
                    1f,
                    "Global stamina regeneration multiplier while a player is actively blocking. Stacks with shield/weapon/staff block stamina regen settings. 1 is vanilla/no-op.");

                GlobalBlockArmorMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalBlockArmorMultiplier",
                    1f,
                    "Global Block Armor multiplier for all blockers. Stacks with weapon/shield/staff Block Armor settings. 1 is vanilla/no-op.");

                GlobalBlockForceMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalBlockForceMultiplier",
                    1f,
                    "Global Block Force multiplier for all blockers. Stacks with weapon/shield/staff Block Force settings. 1 is vanilla/no-op.");

                GlobalParryBonusMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalParryBonusMultiplier",
                    1f,
                    "Global parry/timed-block bonus multiplier for all blockers. Stacks with weapon/shield/staff parry settings. 1 is vanilla/no-op.");

                // These factors scale fixed game constants by their descriptions. A window factor
                // of 2 turns the 0.25-second window into 0.5 seconds, and an angle factor of 1.5
                // turns the 180-degree block sector into 270. A value of 0 removes either.
                GlobalParryWindowTimeMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalParryWindowTimeMultiplier",
                    1f,
                    "Global parry/timed-block window duration multiplier for all blockers. Stacks with weapon/shield/staff parry-window settings. 1 keeps Valheim's 0.25 second window; 2 doubles it; 0 disables timed parries.");

                GlobalEffectiveBlockAngleMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalEffectiveBlockAngleMultiplier",
                    1f,
                    "Global block angle multiplier. Valheim's default block sector is 180 degrees; 1 keeps vanilla, 1.5 makes the effective sector 270 degrees, and 0 disables blocking by angle.");

                GlobalParryAdrenalineMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalParryAdrenalineMultiplier",
                    1f,
                    "Global parry adrenaline multiplier for all blockers. Stacks with shield/staff parry adrenaline settings. 1 is vanilla/no-op.");

                // Four permissions are split by source (direct ranged versus standalone AOE) and
                // by side (PvE versus PvP). The defaults are ranged PvE false, ranged PvP true,
                // AOE PvE false and AOE PvP false. Projectile splash counts as ranged, not AOE.
                CanStaggerRangedAttacksWithParryPve = this.BindConfig(
                    "Blocking and Parry",
                    "CanStaggerRangedAttacksWithParryPve",
                    false,
                    "If true, a player perfect-block/parry can stagger a PvE attacker when the incoming attack is a direct ranged/projectile hit. Recommended default is false; vanilla/no-op is true.");

                CanStaggerRangedAttacksWithParryPvp = this.BindConfig(
                    "Blocking and Parry",
                    "CanStaggerRangedAttacksWithParryPvp",
                    true,
                    "If true, a player perfect-block/parry can stagger a PvP attacker when the incoming attack is a direct ranged/projectile hit. Recommended and vanilla defaults are true.");

                CanStaggerAoeAttacksWithParryPve = this.BindConfig(
                    "Blocking and Parry",
                    "CanStaggerAoeAttacksWithParryPve",
                    false,
                    "If true, a player perfect-block/parry can stagger a PvE attacker when the incoming attack is a standalone AOE hit. Projectile splash is treated as ranged/projectile. Recommended default is false; vanilla/no-op is true.");

                CanStaggerAoeAttacksWithParryPvp = this.BindConfig(
                    "Blocking and Parry",
                    "CanStaggerAoeAttacksWithParryPvp",
                    false,
                    "If true, a player perfect-block/parry can stagger a PvP attacker when the incoming attack is a standalone AOE hit. Projectile splash is treated as ranged/projectile. Recommended default is false; vanilla/no-op is true.");

                GlobalBlockStaminaConsumptionRate = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalBlockStaminaConsumptionRate",
                    1f,
                    "Global block stamina consumption multiplier for all blockers. Stacks with weapon/shield/staff block stamina settings. 1 is vanilla/no-op.");

                // This is a divisor, not a factor: by its description the blocked stagger is
                // divided by it. The default 1.1 turns 55 stagger into 50. Hits from behind,
                // unblockable hits and a broken guard's leak are not divided.
                GlobalBlockBreakThresholdMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalBlockBreakThresholdMultiplier",
                    1.1f,
                    "Global block-break threshold multiplier for all blockers. Divides the stagger from hits your guard blocks: the block's own stagger and what a held block lets through. Hits from behind, unblockable hits and what a broken guard lets through are not divided. With Souls-like block stamina it also divides the stamina cost. Recommended default is 1.1; vanilla/no-op is 1.");

                GlobalPvpBlockArmorMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalPvpBlockArmorMultiplier",
                    1f,
                    "Global PvP-only Block Armor multiplier for all blockers. Stacks on normal global and item-specific block armor. 1 is vanilla/no-op.");

                GlobalPvpBlockForceMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalPvpBlockForceMultiplier",
                    1f,
                    "Global PvP-only Block Force multiplier for all blockers. Stacks on normal global and item-specific block force. 1 is vanilla/no-op.");

                GlobalPvpParryBonusMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalPvpParryBonusMultiplier",
                    1f,
                    "Global PvP-only parry/timed-block bonus multiplier for all blockers. Stacks on normal global and item-specific parry bonus. 1 is vanilla/no-op.");

                // The PvP twin stacks on the normal threshold. With its default 1, PvP guards
                // divide by 1.1 x 1 = 1.1, the same as PvE.
                GlobalPvpBlockBreakThresholdMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalPvpBlockBreakThresholdMultiplier",
                    1f,
                    "Global PvP-only block-break threshold multiplier for all blockers. Stacks on normal global and item-specific PvP block-break settings. Divides the stagger from PvP hits your guard blocks: the block's own stagger and what a held block lets through. Hits from behind, unblockable hits and what a broken guard lets through are not divided. With Souls-like block stamina it also divides the stamina cost. 1 is vanilla/no-op.");

                // The PvP-only block armor, block force and parry-bonus twins above all stack on
                // the normal global and item-specific values and default to 1. This movement
                // factor likewise stacks with shield and weapon values.
                GlobalBlockingMovementSpeedMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalBlockingMovementSpeedMultiplier",
                    1f,
                    "Global movement-speed multiplier while actively blocking. Stacks with shield-type/per-weapon blocking movement settings. Recommended default is 1x; 1 is vanilla/no-op.");

                // Applies only while a block succeeds. A broken block lets the full knockback
                // through regardless of this value, per its description.
                GlobalKnockbackTakenWhileBlockingMultiplier = this.BindConfig(
                    "Knockback",
                    "GlobalKnockbackTakenWhileBlockingMultiplier",
                    1f,
                    "Global knockback/push-force taken multiplier while a block succeeds. Stacks with weapon/shield/staff blocking knockback-taken settings. Does not apply when block breaks. 1 is vanilla/no-op.");

                GlobalSoulsLikeBlockStaminaBaseRateMultiplier = this.BindConfig(
                    "Blocking and Parry",
                    "GlobalSoulsLikeBlockStaminaBaseRateMultiplier",
                    1f,
                    "Global multiplier applied to each blocker category's SoulsLikeBlockStaminaBaseRate. 1 leaves per-blocker base rates unchanged.");

                // The blocked-hit damage entry comes from a dedicated helper given the section and
                // globalPrefix: true, not from the generic overload. Its result is stored like
                // every other entry.
                GlobalDamageTakenOnBlockedHit = BindBlockedHitDamageTakenConfig(
                    "Blocking and Parry",
                    globalPrefix: true);

                // The five hit-ray globals each default to 1 and stack with the
                // per-weapon/per-attack HitRay values. With range factor 1.2 and a per-attack
                // range of 1.5, a ray reaches 1.8x the attack's base range.
                GlobalHitRayRangeMultiplier = this.BindConfig(
                    "Hit Ray",
                    "GlobalHitRayRangeMultiplier",
                    1f,
                    "Global multiplier for melee hit-ray range. Stacks with per-weapon/per-attack HitRayRange. 1 is vanilla/no-op.");

                GlobalHitRayThicknessMultiplier = this.BindConfig(
                    "Hit Ray",
                    "GlobalHitRayThicknessMultiplier",
                    1f,
                    "Global multiplier for melee hit-ray thickness. Stacks with per-weapon/per-attack HitRayThickness. 1 is vanilla/no-op.");

                GlobalHitRayStartHeightMultiplier = this.BindConfig(
                    "Hit Ray",
                    "GlobalHitRayStartHeightMultiplier",
                    1f,
                    "Global multiplier for melee hit-ray start height. Stacks with per-weapon/per-attack HitRayStartHeight. 1 is vanilla/no-op.");

                GlobalHitRayOffsetMultiplier = this.BindConfig(
                    "Hit Ray",
                    "GlobalHitRayOffsetMultiplier",
                    1f,
                    "Global multiplier for melee hit-ray sideways offset. Stacks with per-weapon/per-attack HitRayOffset. 1 is vanilla/no-op.");

                GlobalHitRayAngleMultiplier = this.BindConfig(
                    "Hit Ray",
                    "GlobalHitRayAngleMultiplier",
                    1f,
                    "Global multiplier for melee hit-ray fan angle. Stacks with per-weapon/per-attack HitRayAngle. 1 is vanilla/no-op.");

                // Defaults true, so a fresh config already runs the two-ray split. The environment
                // ray keeps the attack's untouched shape, so hit-ray factors above do not change
                // what it reaches.
                AlternateEnvironmentHitRay = this.BindConfig(
                    "Hit Ray",
                    "AlternateEnvironmentHitRay",
                    true,
                    "If true, GCO splits player melee collision into two synchronized rays at Valheim's native melee-hit event: the configurable main ray handles character targets and passes through terrain/structures, while a second environment-only ray uses the attack's untouched vanilla ray shape, range, orientation, hit-through-walls/creatures, and terrain behavior to hit terrain and non-character destructibles. The alternate ray never damages, staggers, or knocks back creatures. Recommended default is on; vanilla is off.");

                // The attack-start and attack-hit noise factors are separate, so an attack can be
                // made quiet to start yet loud on impact. Both default to 1.
                GlobalAttackStartNoiseMultiplier = this.BindConfig(
                    "Stealth",
                    "GlobalAttackStartNoiseMultiplier",
                    1f,
                    "Global multiplier for attack-start AI noise radius. Stacks with per-weapon/per-attack AttackStartNoiseMultiplier. 1 is vanilla/no-op.");

                GlobalAttackHitNoiseMultiplier = this.BindConfig(
                    "Stealth",
                    "GlobalAttackHitNoiseMultiplier",
                    1f,
                    "Global multiplier for attack-hit AI noise radius. Stacks with per-weapon/per-attack AttackHitNoiseMultiplier. 1 is vanilla/no-op.");

                // The sneak base defaults to 2. With the scaling entries below, by the
                // descriptions, the final factor is global x local x (base + step x level). A
                // local 1 at level 50 with a step of 0.01 gives 2 x 1 x (1 + 0.5) = 3. With
                // scaling off, the parenthesis drops out and the result is 2.
                GlobalSneakDamageMultiplier = this.BindConfig(
                    "Stealth",
                    "GlobalSneakDamageMultiplier",
                    2f,
                    "Base/global sneak damage multiplier. Final tooltip/runtime sneak damage equals this base value multiplied by the weapon/attack local Sneak Damage Multiplier and optional Sneak skill scaling; another mod's raise of the weapon's sneak bonus (such as Epic Loot's Modify Backstab) multiplies on top. Recommended default is 2x. Vanilla uses a neutral 1x global value and restores each weapon/attack local value to its native final backstab multiplier.");

                SneakDamageScalesWithSneakLevel = this.BindConfig(
                    "Stealth",
                    "SneakDamageScalesWithSneakLevel",
                    true,
                    "If true, player sneak damage gains an extra multiplier from the player's Sneak skill. Final sneak damage = global x local x (Sneak Damage Scale Base Multiplier + Sneak Damage Multiplier Per Sneak Level x Sneak skill level). Recommended default is true; Set to vanilla (All) disables this.");

                SneakDamageScaleBaseMultiplier = this.BindConfig(
                    "Stealth",
                    "SneakDamageScaleBaseMultiplier",
                    1f,
                    "Base multiplier for Sneak-skill sneak-damage scaling. With recommended defaults, level 0 Sneak keeps normal configured sneak damage at 1x skill scale.");

                SneakDamageMultiplierPerSneakLevel = this.BindConfig(
                    "Stealth",
                    "SneakDamageMultiplierPerSneakLevel",
                    CloseRangeMinimumRadius,
                    "Additional sneak damage multiplier added per Sneak skill level when Sneak Damage Scales With Sneak Level is enabled. Recommended default is 0.01x per level, so level 100 doubles the configured sneak-damage value.");

                // The sneak entries are aliased under "Sneak" with two key forms, a spaced title
                // and the compact key, after all of them are bound. The first alias passes the
                // literal "SneakDamageStackableWithOtherBonuses" rather than nameof. Renaming that
                // field does not change this alias, unlike the "Backstab" aliases above.
                InheritAdditionalGlobalConfigAliases(
                    BackstabDamageStackableWithOtherBonuses,
                    "Sneak",
                    "Sneak Damage Stackable With Other Bonuses",
                    "SneakDamageStackableWithOtherBonuses");
                InheritAdditionalGlobalConfigAliases(
                    GlobalSneakDamageMultiplier,
                    "Sneak",
                    "Global Sneak Damage Multiplier",
                    nameof(GlobalSneakDamageMultiplier));
                InheritAdditionalGlobalConfigAliases(
                    SneakDamageScalesWithSneakLevel,
                    "Sneak",
                    "Sneak Damage Scales With Sneak Level",
                    nameof(SneakDamageScalesWithSneakLevel));
                InheritAdditionalGlobalConfigAliases(
                    SneakDamageScaleBaseMultiplier,
                    "Sneak",
                    "Sneak Damage Scale Base Multiplier",
                    nameof(SneakDamageScaleBaseMultiplier));
                InheritAdditionalGlobalConfigAliases(
                    SneakDamageMultiplierPerSneakLevel,
                    "Sneak",
                    "Sneak Damage Multiplier Per Sneak Level",
                    nameof(SneakDamageMultiplierPerSneakLevel));

                // By the descriptions, sneak XP is base x final sneak multiplier (when scaling is
                // on) x the ranged factor (for projectiles). A ranged sneak hit with base 1,
                // multiplier 3 and the default 0.5 grants 1.5. With scaling off it grants 0.5.
                SneakXpOnSuccessfulSneakAttack = this.BindConfig(
                    "Stealth",
                    "SneakXpOnSuccessfulSneakAttack",
                    true,
                    "If true, successful player sneak attacks raise the Sneak skill. This is event-based on real hit damage calls and does not scan enemies. Recommended default is true; Set to vanilla (All) disables this.");

                SneakXpOnSuccessfulSneakAttackBaseAmount = this.BindConfig(
                    "Stealth",
                    "SneakXpOnSuccessfulSneakAttackBaseAmount",
                    1f,
                    "Base Sneak XP awarded for a successful sneak attack before optional scaling. 1 matches a normal vanilla skill-raise unit.");

                // The final sneak multiplier used here includes other mods' sneak bonuses by its
                // description. Raising sneak damage elsewhere therefore also raises XP while this
                // is on.
                SneakXpScalesWithSneakDamageMultiplier = this.BindConfig(
                    "Stealth",
                    "SneakXpScalesWithSneakDamageMultiplier",
                    true,
                    "If true, Sneak XP from a successful sneak attack is multiplied by the attack's final sneak damage multiplier (other mods' sneak bonuses included). If false, only the base amount and ranged multiplier apply.");

                // A melee sneak hit skips this factor. Only projectile sneak attacks are
                // multiplied by the default 0.5.
                SneakXpRangedAttackMultiplier = this.BindConfig(
                    "Stealth",
                    "SneakXpRangedAttackMultiplier",
                    0.5f,
                    "Multiplier for Sneak XP awarded by ranged/projectile sneak attacks. Recommended default is 0.5 so ranged sneak attacks still progress Sneak but are less farmable than melee sneak attacks.");

                InheritAdditionalGlobalConfigAliases(
                    SneakXpOnSuccessfulSneakAttack,
                    "Sneak",
                    "Sneak XP On Successful Sneak Attack",
                    nameof(SneakXpOnSuccessfulSneakAttack));
                InheritAdditionalGlobalConfigAliases(
                    SneakXpOnSuccessfulSneakAttackBaseAmount,
                    "Sneak",
                    "Sneak XP On Successful Sneak Attack Base Amount",
                    nameof(SneakXpOnSuccessfulSneakAttackBaseAmount));
                InheritAdditionalGlobalConfigAliases(
                    SneakXpScalesWithSneakDamageMultiplier,
                    "Sneak",
                    "Sneak XP Scales With Sneak Damage Multiplier",
                    nameof(SneakXpScalesWithSneakDamageMultiplier));
                InheritAdditionalGlobalConfigAliases(
                    SneakXpRangedAttackMultiplier,
                    "Sneak",
                    "Sneak XP Ranged Attack Multiplier",
                    nameof(SneakXpRangedAttackMultiplier));

                // The enum default is Suspicious. BepInEx writes enum entries as the member name,
                // so renaming a ProjectileLandingAlertMode member changes the text existing files
                // must contain for it.
                ProjectileLandingAlertModeConfig = this.BindConfig(
                    "Stealth",
                    "ProjectileLandingAlertMode",
                    ProjectileLandingAlertMode.Suspicious,
                    "What a projectile you shoot or throw does to enemies near where it lands (a hit creature counts). NoEffect: only Valheim's own impact noise. Suspicious: awake, unalerted monsters with no target show \"?\" and come to look. Alerted: enemies show \"!\" and turn on you (animals are only startled). Arrows, bolts and thrown spears use the straight radius; bombs, fireballs and lightning the explosive one. Tamed creatures never react. Follows Apply GCO sneak and noise; not for vanilla Vikings. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended Suspicious, vanilla NoEffect.");

                // Both radii take their defaults from the same helper, told apart only by the
                // explosive flag, and both attach a 0 to 100 AcceptableValueRange. A range
                // attached to a BepInEx entry clamps its value, so 150 becomes 100 and -5 becomes
                // 0. A value of 0 turns the landing alert off for that projectile group.
                StraightProjectileAlertRadiusMeters = this.BindConfig(
                    "Stealth",
                    "StraightProjectileAlertRadiusMeters",
                    DefaultProjectileLandingAlertRadiusMeters(explosive: false),
                    "How far, in metres, Projectile landings alert enemies reaches around an arrow, crossbow bolt or thrown spear where it lands, and around any other projectile whose impact has no area effect (Staff of Frost shards, snowballs, the grappling hook). 0 to 100; 0 turns it off for these projectiles. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla 10 m.",
                    new AcceptableValueRange<float>(0f, 100f));

                ExplosiveProjectileAlertRadiusMeters = this.BindConfig(
                    "Stealth",
                    "ExplosiveProjectileAlertRadiusMeters",
                    DefaultProjectileLandingAlertRadiusMeters(explosive: true),
                    "How far, in metres, Projectile landings alert enemies reaches around a bomb, fireball or lightning bolt where it lands, and around any other projectile whose impact has an area effect (Staff of the Wild, Staff of Fracturing, Echo Spike). 0 to 100; 0 turns it off for these projectiles. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla 25 m.",
                    new AcceptableValueRange<float>(0f, 100f));

                // The attack movement and lunge globals default to 1. By their descriptions they
                // stack with per-weapon/per-attack values, so a global 0.8 with a per-attack 1.25
                // leaves the result at 1.0.
                GlobalAttackMovementMultiplier = this.BindConfig(
                    "Attack movement and lunge",
                    "GlobalAttackMovementMultiplier",
                    1f,
                    "Global attack movement-speed multiplier. Stacks with per-weapon/per-attack attack movement settings. 1 is vanilla/no-op.");

                GlobalLungeDistanceMultiplier = this.BindConfig(
                    "Attack movement and lunge",
                    "GlobalLungeDistanceMultiplier",
                    1f,
                    "Global root-motion/lunge-distance multiplier for normal attacks. Stacks with per-weapon/per-attack lunge settings. 1 is vanilla/no-op.");

                // Three switches follow, each defaulting true and each bypassing the extra lunge
                // scaling in its own situation: under a fall-speed-limiting effect, after leaving
                // the ground, and on slippery ground without ice shoes. The game's own root motion
                // stays at 1x in each case.
                DisableLungeMultipliersWhileGliding = this.BindConfig(
                    "Attack movement and lunge",
                    "DisableLungeMultipliersWhileGliding",
                    true,
                    "Use Vanilla Lunge While Gliding. If true, only GCO's extra lunge/root-motion distance multiplier is bypassed while airborne/descending under a Valheim fall-speed-limiting status effect. Valheim's native root motion, attack execution, attack movement, and gliding behavior remain intact. Airborne and ice/slippery normalization are controlled separately. Recommended default is on; Set to vanilla (All) disables this behavior. The persisted key keeps its legacy name for config compatibility.");

                NormalizeLungeWhileAirborne = this.BindConfig(
                    "Attack movement and lunge",
                    "NormalizeLungeWhileAirborne",
                    true,
                    "Use Vanilla Lunge While Airborne. If true, as soon as Valheim's physical ground-contact timer shows the player has left the ground, GCO bypasses all extra normal/running/jump lunge multipliers and keeps animation-authored root motion at vanilla 1x until ground contact resumes. Recommended default is on; vanilla is off.");

                NormalizeLungeOnIce = this.BindConfig(
                    "Attack movement and lunge",
                    "NormalizeLungeOnIce",
                    true,
                    "Normalize Lunge on Ice. If true, GCO attack lunge/root-motion distance multipliers are bypassed whenever Valheim reports the player on a native slippery surface (m_slipping) without ice shoes. Also prevents attack root motion from replacing sliding momentum with an opposing velocity; dodge and later native knockback remain independent. Recommended default is on; vanilla is off.");

                // Defaults true. Sideways and backward motion are untouched by its description,
                // and a lunge with nothing in the way still travels its full distance.
                LungesStopAtTargets = this.BindConfig(
                    "Attack movement and lunge",
                    "LungesStopAtTargets",
                    true,
                    "Lunges stop at targets. Before your melee swing hits, a lunge or run that would carry you into an enemy stops at its body instead of sliding around or past it, and the enemy the swing aims at (your locked target, else the reachable one closest to where you face) stays in front of you, so the swing lands. Players count only with PvP on for both. Sideways and backward motion are unchanged; with nothing in the way the lunge goes its full distance. Follows Apply GCO attack movement and lunge. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");

                // Special-attack globals are bound by their own helper here, between the lunge
                // group and the rotation global.
                BindSpecialAttackGlobals();

                // Defaults to 4, not 1. By its description ordinary melee rotation is base x
                // global x weapon-local factor, so a base of 1 with a local 1.25 turns at 1 x 4 x
                // 1.25 = 5. Running and jump attacks swap the local factor for their own but still
                // get this 4.
                GlobalAttackRotationMultiplier = this.BindConfig(
                    "Attack rotation",
                    "GlobalAttackRotationMultiplier",
                    4f,
                    "Global multiplier for attack rotation. Ordinary melee rotation is resolved base x this global value x the weapon-local Attack Rotation Factor. Running/jump attacks use their dedicated rotation factor instead of the ordinary weapon-role local factor, while this global multiplier still stacks on top. Recommended default is 4x; vanilla is 1x.");

                // PvP hit-stop replaces the PvE duration chain rather than stacking with it, per
                // its description. It is vanilla x this x the per-attack PvP factor, so a
                // 0.15-second freeze with default 1 and a per-attack 0.5 lasts 0.075 seconds.
                GlobalPvpHitStopDurationMultiplier = this.BindConfig(
                    "Hit-Stop / Hitlag",
                    "GlobalPvpHitStopDurationMultiplier",
                    1f,
                    "Global PvP-only hit-stop duration multiplier. PvP hit-stop is vanilla hit-stop multiplied by this and the per-attack PvP hit-stop multiplier; it does not stack with PvE hit-stop duration. 1 is vanilla/no-op.");

                GlobalAttackAnimationSpeedMultiplier = this.BindConfig(
                    "Animation",
                    "GlobalAttackAnimationSpeedMultiplier",
                    1f,
                    "Global attack animation-speed multiplier. Stacks with per-weapon/per-attack attack animation speed. 1 is vanilla/no-op.");

                // Recovery speed applies only after an animation's final hit event. It can be
                // tuned apart from the attack-speed global above, and both default to 1.
                GlobalRecoveryAnimationSpeedMultiplier = this.BindConfig(
                    "Animation",
                    "GlobalRecoveryAnimationSpeedMultiplier",
                    1f,
                    "Global recovery animation-speed multiplier after the animation's final hit event. Stacks with per-weapon/per-attack recovery animation speed. 1 is vanilla/no-op.");

                // Covers attacks, parries and other adrenaline gain calls alike. Per-source
                // factors such as the parry adrenaline global above stack with it.
                GlobalAdrenalineRate = this.BindConfig(
                    "Resources",
                    "GlobalAdrenalineRate",
                    1f,
                    "Global multiplier for player adrenaline gained from attacks, parries, and other adrenaline gain calls. 1 is vanilla/no-op.");

                // Food and mead group. The unique-food switch defaults true, keeping the game's
                // distinct-slot rule. The food multipliers and mead bonus multipliers default to
                // 1, and the permanence switches and no-consumption switch default false, so none
                // is active on a fresh config.
                MustEatUniqueFood = this.BindConfig(
                    "Resources",
                    "MustEatUniqueFood",
                    true,
                    "If true, preserves vanilla Valheim behavior: each food slot must be a distinct food unless an existing matching food is depleted enough to refresh. If false, players may fill multiple food slots with the same food. Recommended default is true.");

                FoodHealthMultiplier = this.BindConfig(
                    "Resources",
                    "FoodHealthMultiplier",
                    1f,
                    "Multiplier for health gained from food. Scales the food portion only, not base player health. 1 is vanilla/no-op.");

                FoodStaminaMultiplier = this.BindConfig(
                    "Resources",
                    "FoodStaminaMultiplier",
                    1f,
                    "Multiplier for stamina gained from food. Scales the food portion only, not base player stamina. 1 is vanilla/no-op.");

                FoodEitrMultiplier = this.BindConfig(
                    "Resources",
                    "FoodEitrMultiplier",
                    1f,
                    "Multiplier for eitr gained from food. 1 is vanilla/no-op.");

                FoodHealingRateMultiplier = this.BindConfig(
                    "Resources",
                    "FoodHealingRateMultiplier",
                    1f,
                    "Multiplier for healing ticks from eaten food. 1 is vanilla/no-op. Works even when PermanentFoodBuffs freezes food timers.");

                // Freezing food timers does not stop healing ticks, per its description.
                // FoodHealingRateMultiplier above still scales healing while this is on.
                PermanentFoodBuffs = this.BindConfig(
                    "Resources",
                    "PermanentFoodBuffs",
                    false,
                    "If true, player food timers are frozen while the mod is active, so eaten food does not tick down. Food healing ticks still run.");

                PermanentMeadBuffs = this.BindConfig(
                    "Resources",
                    "PermanentMeadBuffs",
                    false,
                    "If true, mead/potion-like timed status effects are kept from expiring while the mod is active. Mead over-time effects still run.");

                PermanentRestedBuff = this.BindConfig(
                    "Resources",
                    "PermanentRestedBuff",
                    false,
                    "If true, the Rested status effect is kept from expiring while the mod is active.");

                // Applies to the local player's consumable actions only. Dropping and trading
                // items remain normal, per its description.
                NoConsumption = this.BindConfig(
                    "Resources",
                    "NoConsumption",
                    false,
                    "If true, local-player consumable actions do not consume their item resources. Covers food, meads/potions, arrows/bolts, and ammo/bait-style attack resources without blocking normal inventory dropping or trading.");

                MeadStaminaRecoveryBonusMultiplier = this.BindConfig(
                    "Resources",
                    "MeadStaminaRecoveryBonusMultiplier",
                    1f,
                    "Multiplier for stamina-regeneration bonuses provided by mead/potion-like status effects. 1 is vanilla/no-op.");

                MeadEitrRecoveryBonusMultiplier = this.BindConfig(
                    "Resources",
                    "MeadEitrRecoveryBonusMultiplier",
                    1f,
                    "Multiplier for eitr-regeneration bonuses provided by mead/potion-like status effects. 1 is vanilla/no-op.");

                MeadHealthRegenBonusMultiplier = this.BindConfig(
                    "Resources",
                    "MeadHealthRegenBonusMultiplier",
                    1f,
                    "Multiplier for health-regeneration bonuses provided by mead/potion-like status effects. 1 is vanilla/no-op.");

                // An unbreakable switch defaulting false, plus three durability multipliers at 1.
                // By the descriptions, a consumption factor of 0 stops loss and 2 doubles it, and
                // a maximum factor of 0.5 halves the cap.
                GlobalUnbreakableGear = this.BindConfig(
                    "Resources",
                    "GlobalUnbreakableGear",
                    false,
                    "If true, all gear durability loss is restored after use. Applies to weapons, shields, armor, tools, staffs, bows, and other durability-using equipment.");

                GlobalDurabilityConsumptionMultiplier = this.BindConfig(
                    "Resources",
                    "GlobalDurabilityConsumptionMultiplier",
                    1f,
                    "Global gear durability consumption multiplier. 1 is vanilla/no-op, 0 prevents durability loss, 2 doubles durability loss. Stacks with per-gear durability consumption multipliers.");

                // Base durability is multiplied before quality-level durability is added, per its
                // description. A base factor does not scale the per-quality part, while the
                // maximum factor next stacks on the result.
                GlobalBaseDurabilityMultiplier = this.BindConfig(
                    "Resources",
                    "GlobalBaseDurabilityMultiplier",
                    1f,
                    "Global base gear durability multiplier. 1 is vanilla/no-op. Multiplies the item's base durability before quality-level durability is added, and stacks with per-gear base durability and maximum durability multipliers.");

                GlobalDurabilityMultiplier = this.BindConfig(
                    "Resources",
                    "GlobalDurabilityMultiplier",
                    1f,
                    "Global maximum gear durability multiplier. 1 is vanilla/no-op, 2 doubles max durability, 0.5 halves max durability. Stacks with per-gear durability multipliers.");

                // EnableCounterDamage is the master switch. OnlyPlayersCanDealCounterDamage
                // defaults true, so mobs trigger counter damage only once it is set false.
                EnableCounterDamage = this.BindConfig(
                    "Counter Damage",
                    "EnableCounterDamage",
                    true,
                    "Master switch for counter-damage. Category settings decide which weapon types and which attack buttons can use it.");

                OnlyPlayersCanDealCounterDamage = this.BindConfig(
                    "Counter Damage",
                    "OnlyPlayersCanDealCounterDamage",
                    true,
                    "If true, only player attacks can trigger counter-damage. If false, mobs using eligible melee attacks can also trigger it.");

                // The enum default is RawHitData, stored by member name. The three modes differ in
                // when the hyperarmor factor is applied: before armor, after armor, or both. In
                // the both-stages mode the same factor acts twice, so 0.5 cuts more than in either
                // single-stage mode.
                HyperArmorMitigationMode = this.BindConfig(
                    "Hyperarmor",
                    "HyperArmorDamageMitigationMode",
                    HyperArmorDamageMitigationMode.RawHitData,
                    "How hyperarmor damage scaling is applied on the victim owner. Before armor (RawHitData) scales accepted damage before armor; After armor (FinalHealthRestore) (legacy name) scales the final native damage before health is removed; Before and after armor (RawHitDataAndFinalHealthRestore) applies the multiplier at both stages. No mode restores health afterward.");

                // Defaults true. It extends hyperarmor mitigation to hits whose attacker lookup
                // fails, which by its description can include some non-environmental
                // unknown-source damage.
                MitigateUnknownAttackerDamageDuringHyperArmor = this.BindConfig(
                    "Hyperarmor",
                    "MitigateUnknownAttackerDamageDuringHyperArmor",
                    true,
                    "If true, hyperarmor can mitigate incoming damage even when HitData.GetAttacker() fails. This fixes some enemy hits but may also affect non-environmental unknown-source damage.");

                // Defaults true. Its description lists the PvP damage, stagger, knockback,
                // block-armor and status-effect rows it gates, several of which are bound by
                // helpers near the end of this method.
                EnablePvpDamageModifiers = this.BindConfig(
                    "PvP Damage",
                    "EnablePvpDamageModifiers",
                    true,
                    "Master switch for per-category PvP damage, PvP stagger duration, PvP stagger power, PvP knockback, PvP-only per-weapon Block Armor controls and the Status Effects pages' PvP rows.");

                // The player and enemy meter-clear switches both default true and are separate
                // entries. One can be kept while the other is turned off.
                ClearStaggerMeterWhenStaggered = this.BindConfig(
                    "Staggering",
                    "ClearStaggerMeterWhenStaggered",
                    true,
                    "If true, clears a player/PvP-test-dummy stagger meter when an actual stagger break occurs. This prevents leftover meter from carrying through the stagger animation.");

                ClearEnemyStaggerMeterWhenStaggered = this.BindConfig(
                    "Staggering",
                    "ClearEnemyStaggerMeterWhenStaggered",
                    true,
                    "If true, clears enemy stagger/poise meters when an actual enemy stagger occurs. Recommended default is true.");

                // The facing keepers are split by victim: mobs here, players next. Both default
                // true, and a stagger caused by another player uses the PvP facing setting bound
                // near the end instead.
                MobMaintainDirectionWhenStaggered = this.BindConfig(
                    "Staggering",
                    "MobMaintainDirectionWhenStaggered",
                    true,
                    "If true, non-player characters keep their current facing direction when staggered instead of snapping to face opposite the incoming stagger force. Recommended default is true; Set to vanilla (All) disables it.");

                PlayerMaintainDirectionWhenStaggered = this.BindConfig(
                    "Staggering",
                    "PlayerMaintainDirectionWhenStaggered",
                    true,
                    "On: players and PvP dummies keep their facing when a creature or an unidentified source staggers them. A stagger caused by another player uses Keep facing when staggered (PvP). Off: Valheim turns toward the stagger force. Only facing changes; stagger eligibility, duration, damage and knockback are unchanged. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");

                // Debug one-shot buttons default false and, by their descriptions, return to false
                // after running. ClearPendingOneShotActions runs last in this method, after every
                // one-shot entry has been bound.
                SpawnPvpTestDummy = this.BindConfig(
                    "Debug",
                    "SpawnPvpTestDummy",
                    false,
                    "One-shot debug button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set true to spawn a persistent GCO-marked TrainingDummy in front of the local player for PvP damage/stagger testing, then this automatically returns to false.");

                RemovePvpTestDummies = this.BindConfig(
                    "Debug",
                    "RemovePvpTestDummies",
                    false,
                    "One-shot debug button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set true to remove all GCO-marked PvP test dummies in the loaded area, then this automatically returns to false.");

                // Dummy stats default to health 250, armor 150 and threshold factor 1. By the
                // threshold description, a dummy with these defaults and a player stagger factor
                // of 0.4 breaks at 250 x 0.4 x 1 = 100.
                PvpTestDummyHealth = this.BindConfig(
                    "Debug",
                    "PvpTestDummyHealth",
                    250f,
                    "Max health for GCO PvP test dummies. Default is 250. A dummy immediately restores to full health only when its health bar is completely depleted, allowing repeat testing without a timed heal. Server-authoritative when Sync config is On.");

                PvpTestDummyArmor = this.BindConfig(
                    "Debug",
                    "PvpTestDummyArmor",
                    150f,
                    "Armor points applied to incoming player attacks on GCO PvP test dummies using Valheim's normal armor formula. Default is 150. Server-authoritative when Sync config is On.");

                // This check must follow the bind, since it reads the value loaded from the file
                // and the field is unset before. A stored value within Mathf.Approximately's
                // tolerance of 118 is replaced by 150 on every launch, a typed one included. Any
                // other value is left alone, and the write stays in memory until a later save
                // because save-on-set is off here.
                if (Mathf.Approximately(PvpTestDummyArmor.Value, 118f))
                {
                    PvpTestDummyArmor.Value = 150f;
                }

                PvpTestDummyStaggerThresholdMultiplier = this.BindConfig(
                    "Debug",
                    "PvpTestDummyStaggerThresholdMultiplier",
                    1f,
                    "Multiplier over the vanilla player stagger break point for GCO PvP test dummies. Effective threshold is max health × player stagger factor × this value. Server-authoritative when Sync config is On.");

                // Enemy stagger dealt defaults to 1. Enemy knockback dealt defaults to 0.7 and the
                // projectile layer stacks on it at 1, so an enemy arrow pushes with 0.7 x 1 = 0.7
                // of its force. Setting either one to 0 removes the push.
                EnemyStaggerDamageDealtMultiplier = this.BindConfig(
                    "Staggering",
                    "EnemyStaggerDamageDealtMultiplier",
                    1f,
                    "Multiplier for stagger/poise damage dealt by enemies. 1 is vanilla.");

                EnemyKnockbackDealtMultiplier = this.BindConfig(
                    "Knockback",
                    "EnemyKnockbackDealtMultiplier",
                    0.7f,
                    "Multiplier for knockback/push force dealt by enemies to players. Recommended default is 0.7; 1 is vanilla/no-op; 0 disables enemy knockback.");

                EnemyProjectileKnockbackMultiplier = this.BindConfig(
                    "Knockback",
                    "EnemyProjectileKnockbackMultiplier",
                    1f,
                    "Additional multiplier for knockback/push force from enemy ranged/projectile hits against players. Stacks with EnemyKnockbackDealtMultiplier. Recommended and vanilla settings use 1x, leaving the projectile-specific layer unchanged.");

                // Enemy-owned twin of the player building factor. It scales only hits owned by
                // enemies.
                EnemyDamageToBuildingsMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyDamageToBuildingsMultiplier",
                    1f,
                    "Global multiplier for damage that enemy-owned hits deal to WearNTear buildings/pieces. Recommended and vanilla defaults are 1. Lower values reduce structure damage; higher values increase it.");

                // Scales the stored launch velocity only for hostile, non-tamed, non-player
                // owners. A value of 0 leaves those projectiles with no initial velocity, while
                // player and tamed projectiles keep theirs.
                EnemyProjectileSpeedMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyProjectileSpeedMultiplier",
                    1f,
                    "Multiplier for the native launch velocity stored by Projectile.Setup for hostile/non-tamed non-player projectile owners. 1x is exact vanilla/no-op; 0 stops the initial projectile velocity. Player-owned and tamed/summoned-friendly projectiles are not changed. Recommended and vanilla settings use 1x.");

                EnemySpeedMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemySpeedMultiplier",
                    1f,
                    "Generic enemy speed multiplier. Scales enemy movement speed and stacks with enemy attack/movement animation-speed multipliers. 1 is vanilla/no-op.");

                EnemyAttackAnimationSpeedMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyAttackAnimationSpeedMultiplier",
                    1f,
                    "Multiplier for enemy attack animation speed. Stacks with EnemySpeedMultiplier and vanilla/world-difficulty behavior. 1 is vanilla.");

                EnemyMovementAnimationSpeedMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyMovementAnimationSpeedMultiplier",
                    1f,
                    "Experimental multiplier for enemy non-attack movement animation speed. Stacks with EnemySpeedMultiplier. 1 is vanilla.");

                // Enemy size also multiplies the four enemy hit-ray factors below, by their
                // descriptions. With size 1.5 and a range factor of 1.2, enemy melee range becomes
                // vanilla x 1.2 x 1.5 = 1.8x.
                EnemySizeMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemySizeMultiplier",
                    1f,
                    "Multiplier for enemy transform scale after vanilla/world-difficulty size scaling. 1 is vanilla. Enemy melee hit-ray range, size/thickness, height, and offset scale proportionally with this size multiplier.");

                // Each of the four ray factors composes as vanilla x factor x EnemySizeMultiplier.
                // Leaving a ray factor at 1 still lets size alone resize that ray.
                EnemyAttackHitRayRangeMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyAttackHitRayRangeMultiplier",
                    1f,
                    "Enemy melee attack hit-ray range multiplier. Final enemy melee range is vanilla range x this value x EnemySizeMultiplier. 1 is vanilla/no-op.");

                EnemyAttackHitRaySizeMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyAttackHitRaySizeMultiplier",
                    1f,
                    "Enemy melee attack hit-ray size/thickness multiplier. Final enemy ray width is vanilla width x this value x EnemySizeMultiplier. 1 is vanilla/no-op.");

                EnemyAttackHitRayHeightMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyAttackHitRayHeightMultiplier",
                    1f,
                    "Enemy melee attack hit-ray start-height multiplier. Final enemy hit-ray height is vanilla height x this value x EnemySizeMultiplier. 1 is vanilla/no-op.");

                EnemyAttackHitRayOffsetMultiplier = this.BindConfig(
                    "Enemies",
                    "EnemyAttackHitRayOffsetMultiplier",
                    1f,
                    "Enemy melee attack hit-ray offset multiplier. Final enemy offset is vanilla offset x this value x EnemySizeMultiplier. 1 is vanilla/no-op.");

                EnemyBaseRotationFactor = this.BindConfig(
                    "Enemies",
                    "EnemyBaseRotationFactor",
                    1f,
                    "Multiplier for enemy generic movement rotation speed. This stacks on top of vanilla/world-difficulty behavior. 1 is vanilla.");

                EnemyAttackRotationFactor = this.BindConfig(
                    "Enemies",
                    "EnemyAttackRotationFactor",
                    1f,
                    "Multiplier for enemy attack-rotation speed. This stacks on top of vanilla/world-difficulty behavior. 1 is vanilla.");

                // Defaults true. Rotation is zeroed only after the last hit event of an attack, so
                // a multi-hit attack keeps turning until its final ray, and rotation is restored
                // when the animation ends.
                EnemyLockRotationAfterHitRay = this.BindConfig(
                    "Enemies",
                    "EnemyLockRotationAfterHitRay",
                    true,
                    "If true, enemy/mob attacks set their current Attack.m_speedFactorRotation to 0 after the attack's final hit ray/hitbox event has fired, then restore normal attack rotation when the attack animation ends. An attack with several hit rays keeps turning as it normally would until its last one. Recommended default is true; vanilla/no-op is false.");

                // Poise 2 means twice the accumulated stagger before a break. By the decay
                // description, a decay factor of 2 halves the 5-second full-bar drain to 2.5
                // seconds.
                EnemyPoiseMultiplier = this.BindConfig(
                    "Staggering",
                    "EnemyPoiseMultiplier",
                    1f,
                    "Multiplier for enemy stagger threshold/poise. 2 means enemies require twice as much accumulated stagger damage to stagger. 1 is vanilla.");

                EnemyStaggerDecaySpeedMultiplier = this.BindConfig(
                    "Staggering",
                    "EnemyStaggerDecaySpeedMultiplier",
                    1f,
                    "Multiplier for enemy stagger/poise decay speed after cooldown. Vanilla full-bar decay time is 5 seconds; 2 decays twice as fast. 1 is vanilla.");

                // The enemy cooldown and the player cooldown further down both take their default
                // from DefaultStaggerDecayCooldownSeconds(). By the description the last
                // stagger-adding hit decides the wait, and a hit that staggers starts none.
                EnemyStaggerDecayCooldownSeconds = this.BindConfig(
                    "Staggering",
                    "EnemyStaggerDecayCooldownSeconds",
                    DefaultStaggerDecayCooldownSeconds(),
                    "Seconds after a hit adds stagger to a creature before its stagger bar starts to drain; Valheim drains it at once. The last hit that added stagger decides the wait; a hit that staggers starts none, so the bar drains during the stagger. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended 2, vanilla 0.");

                // Neutral at 1 and multiplied with per-attack duration factors. A 0.15-second
                // freeze at 0.5 here and a per-attack 2 lasts 0.15 x 0.5 x 2 = 0.15 seconds.
                HitStopDurationMultiplier = this.BindConfig(
                    "Hit-Stop / Hitlag",
                    "HitStopDurationMultiplier",
                    1f,
                    "Global multiplier for Valheim's hardcoded melee hit FreezeFrame duration on categories where hit-stop is supported. 1 keeps vanilla 0.15s; 0 disables it; 0.5 halves it. Per-attack duration multipliers stack with this value.");

                // The default -1 is the value its description reserves for using the multiplier
                // chain. A value of 0 disables hit-stop, and any positive value sets the duration
                // outright, bypassing HitStopDurationMultiplier.
                HitStopDurationOverrideSeconds = this.BindConfig(
                    "Hit-Stop / Hitlag",
                    "HitStopDurationOverrideSeconds",
                    -1f,
                    "Optional absolute hit-stop duration in seconds for supported hit-stop attacks. -1 uses HitStopDurationMultiplier and the per-attack duration multiplier. 0 disables hit-stop. This only applies to player melee hit FreezeFrame calls during tracked attacks.");

                // The enum default GroundOnly is stored by member name. Under it, a 0x attack
                // movement setting does not strip air control during jumps.
                AttackMovementGroundingModeConfig = this.BindConfig(
                    "Player",
                    "AttackMovementGroundingMode",
                    AttackMovementGroundingMode.GroundOnly,
                    "Controls whether per-weapon AttackMovementModifier applies while airborne. Always applies the multiplier during the configured attack timing even in air. GroundOnly applies it only while the player is grounded, so 0x attack movement does not remove air control during jumps/airborne attacks.");

                // YAML keys spell YAML in capitals while the fields use Yaml, so the key strings,
                // not the field names, must be kept for existing files to load. The master switch
                // defaults true. The prefab name defaults to the literal "held", and the category
                // defaults to AutoDetect.
                UseYamlConfigs = this.BindConfig(
                    "YAML Configs",
                    "UseYAMLConfigs",
                    true,
                    "Master switch for per-weapon YAML profiles. On: a profile's values replace the matching GCO and native values for that weapon, custom attack chains included. Off: YAML files are ignored. The first launch installs bundled weapon profiles (hit-ray lengths, and the atgeirs' damage types) even while this is Off; existing profiles, custom names included, are kept, and deleted ones are not recreated; Install default YAML profiles (under Files) puts them back. Rulesets never delete profile files. Server-authoritative when Sync config is On; recommended On, vanilla Off.");

                YamlWeaponPrefabToGenerate = this.BindConfig(
                    "YAML Configs",
                    "WeaponPrefabToGenerate",
                    "held",
                    "Prefab name used by Generate Weapon YAML. Use 'held' to generate a file for the local player's currently equipped weapon, or enter an exact ObjectDB prefab name.");

                YamlWeaponCategoryToGenerate = this.BindConfig(
                    "YAML Configs",
                    "WeaponCategoryToGenerate",
                    YamlWeaponCategory.AutoDetect,
                    "Local YAML generation choice. AutoDetect uses the weapon's native metadata; if it resolves to Other, choose a category and generate again. Explicit choices generate that category's settings and save categoryOverride so GCO uses the chosen category when the profile is active. Native skill and attack data remain inherited. SDW settings remain a separate dual-wield context. Recommended and vanilla settings keep this utility selection. Fresh/missing default is AutoDetect.");

                // The four YAML utilities are one-shot booleans defaulting false. By their
                // descriptions, generation never overwrites an existing profile, while the
                // installer overwrites a weapon's file after keeping a .bak copy that is never
                // loaded.
                GenerateWeaponYaml = this.BindConfig(
                    "YAML Configs",
                    "GenerateWeaponYAML",
                    false,
                    "One-shot local utility. Set true to generate a YAML template for Weapon Prefab To Generate using Weapon Category To Generate, then this automatically returns to false. Existing profile files are never overwritten. Generation does not enable YAML; if Use YAML Configs is already on, the new profile reloads normally.");

                GenerateModdedWeaponYaml = this.BindConfig(
                    "YAML Configs",
                    "GenerateModdedWeaponYAML",
                    false,
                    "One-shot local tool: writes a compact AutoDetect profile for every modded weapon (a held weapon not in Valheim's own item list) that has none yet, then returns to false. A weapon AutoDetect cannot sort gets Let GCO ignore this weapon set to true, so GCO leaves it alone until you set its categoryOverride. Existing profiles, under any file name, are never overwritten, and generating does not turn YAML on. The console command is gco_yaml_generate modded.");

                ReloadYamlConfigs = this.BindConfig(
                    "YAML Configs",
                    "ReloadYAMLConfigs",
                    false,
                    "One-shot local utility. Set true to reload YAML weapon files from disk, validate them, and reapply them only when Use YAML Configs is enabled. This automatically returns to false.");

                InstallDefaultYamlConfigs = this.BindConfig(
                    "YAML Configs",
                    "InstallDefaultYAMLConfigs",
                    false,
                    "One-shot local tool: installs GCO's bundled weapon YAML in the YAML folder, then returns to false. The file holding a weapon (by its prefab line, whatever its name; of two, the one GCO loads) is overwritten, its old text kept with .bak added (SwordIron.yml.bak), which GCO never loads; a weapon without a file gets one. Identical files and all other files are left alone. The GCO menu asks first with the counts; F1 and the console token run it at once. YAML reloads afterwards. While a server's YAML is in use, it writes your own files only. Console: gco_yaml_installdefaults.");

                // Negative stamina is on by default with floor -50 and gate
                // RequireCostWithinFloor. Under that gate, stamina 10 and cost 40 gives -30, which
                // is within the floor, so the action is allowed. Cost 70 would give -60 and is
                // refused, while PositiveOnlyLegacy allows both and clamps the second to -50.
                EnableNegativeStamina = this.BindConfig(
                    "Resources",
                    "EnableNegativeStamina",
                    true,
                    "Recommended: true. If true, stamina-consuming actions may spend below 0 down to NegativeStaminaFloor.");

                NegativeStaminaFloor = this.BindConfig(
                    "Resources",
                    "NegativeStaminaFloor",
                    -50f,
                    "Fixed lower stamina floor used by EnableNegativeStamina. Recommended default is -50. Spending cannot push stamina below this value.");

                NegativeStaminaActionGate = this.BindConfig(
                    "Resources",
                    "NegativeStaminaActionGate",
                    NegativeStaminaActionGateMode.RequireCostWithinFloor,
                    "Controls when negative stamina allows a stamina-consuming action. RequireCostWithinFloor allows an action only if current stamina is above 0 and current - cost stays at or above NegativeStaminaFloor. PositiveOnlyLegacy reproduces the old behavior where any positive stamina allowed the action, then spending clamped to the floor.");

                StaminaRecoveryRate = this.BindConfig(
                    "Resources",
                    "StaminaRecoveryRate",
                    GcoEnabledParryBaseBonus,
                    "Multiplier for player stamina regeneration. Recommended default is 1.5; vanilla is 1.");

                // The enum default is Vanilla. By its description Constant is a flat 9 stamina per
                // second before StaminaRecoveryRate and other multipliers, so a recovery rate of
                // 1.5 on Constant gives 13.5 per second.
                StaminaRegenCurve = this.BindConfig(
                    "Resources",
                    "StaminaRegenCurve",
                    StaminaRegenCurveMode.Vanilla,
                    "Controls the stamina regeneration curve. Vanilla is faster at low stamina. Constant is a flat 9 stamina/sec before StaminaRecoveryRate and status/global multipliers. Reverted is the vanilla curve inverted so regeneration is slower at low stamina and faster at high stamina.");

                RunStaminaConsumptionRate = this.BindConfig(
                    "Resources",
                    "RunStaminaConsumptionRate",
                    1f,
                    "Multiplier for the player's base run stamina drain. 1 is vanilla.");

                // Both out-of-combat exemptions default false. Out of combat means no living,
                // loaded creature of any allegiance is alerted, counted without a distance filter.
                NoRunStaminaConsumptionOutOfCombat = this.BindConfig(
                    "Resources",
                    "NoRunStaminaConsumptionOutOfCombat",
                    false,
                    "[Beta] Running consumes no stamina while no living, loaded creature is alerted. Counts hostile, friendly and neutral creatures, with no distance filter. Normal running eligibility and equipment actions remain; empty/negative stamina alone does not prevent this free run. Does not affect attack, dodge, swimming or other costs. Default is off in both the recommended and vanilla settings.");

                NoJumpStaminaConsumptionOutOfCombat = this.BindConfig(
                    "Resources",
                    "NoJumpStaminaConsumptionOutOfCombat",
                    false,
                    "[Beta] Jumping consumes no stamina while no living, loaded creature is alerted. Counts hostile, friendly and neutral creatures, with no distance filter. Empty/negative stamina alone does not weaken a free jump. Does not exempt grappling pulls, jump-attack costs or other actions. Default is off in both the recommended and vanilla settings.");

                // False is the default and suppresses the extra run drain during attacks and
                // airborne time. True restores the game's continuous drain, while direct action
                // costs apply either way.
                DrainRunStaminaDuringAttacksAndAirborne = this.BindConfig(
                    "Resources",
                    "DrainRunStaminaDuringAttacksAndAirborne",
                    false,
                    "If false, suppresses extra Shift/run stamina drain while the player is in an attack animation or airborne. Attack, jump, dodge, and other direct stamina costs still apply normally. Recommended default is false; vanilla is true.");

                // Defaults true. By its description, short drops, swimming, seats and mounts do
                // not count as airborne, and the normal regeneration delay still runs from the
                // last stamina use.
                NoStaminaRegenerationWhileAirborne = this.BindConfig(
                    "Resources",
                    "NoStaminaRegenerationWhileAirborne",
                    true,
                    "Stops stamina regeneration while you are in the air after a jump or launch, or after a second of falling; short drops off stairs and ledges, swimming, seats and mounts do not count. Valheim's regeneration delay and rate are otherwise unchanged: on landing, regeneration resumes once the delay since your last stamina use has passed. Follows Apply GCO stamina and durability (all weapons). Not for vanilla Vikings or while Enable mod is Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");

                JumpStaminaConsumptionRate = this.BindConfig(
                    "Resources",
                    "JumpStaminaConsumptionRate",
                    1f,
                    "Multiplier for the player's base jump stamina cost. Recommended and vanilla defaults are 1.");

                RollStaminaConsumptionRate = this.BindConfig(
                    "Resources",
                    "RollStaminaConsumptionRate",
                    1f,
                    "Multiplier for the player's base roll/dodge stamina cost. 1 is vanilla.");

                // The crouch drain multiplier defaults to 0, so crouched movement costs no stamina
                // on a fresh config. The run, jump and roll rates above stay at 1.
                CrouchStaminaConsumptionRate = this.BindConfig(
                    "Resources",
                    "CrouchStaminaConsumptionRate",
                    0f,
                    "Multiplier for the player's base sneak/crouch stamina drain while moving crouched. Recommended default is 0; vanilla is 1.");

                // Health and carry weight take their defaults from the VanillaPlayerBaseHealth and
                // VanillaPlayerBaseCarryWeight constants. Stamina is a literal 50. Eitr and armor
                // default to 0 and eitr regen to 1.
                PlayerBaseHealth = this.BindConfig(
                    "Resources",
                    "PlayerBaseHealth",
                    VanillaPlayerBaseHealth,
                    "Direct player base health value before food. Source-current vanilla in this Valheim build is 25.");

                PlayerBaseStamina = this.BindConfig(
                    "Resources",
                    "PlayerBaseStamina",
                    50f,
                    "Player base stamina before food. Recommended default is 50; Set to vanilla (All) restores 75.");

                // The delay carries a 0 to 60 AcceptableValueRange, so out-of-range values are
                // clamped into it. The default 1 second lies inside, and by its description
                // editing it does not restart a running timer.
                StaminaRegenerationDelaySeconds = this.BindConfig(
                    "Resources",
                    "StaminaRegenerationDelaySeconds",
                    1.0f,
                    "Seconds before stamina can regenerate after stamina is spent. Vanilla and recommended default is 1 second. Native regeneration conditions still apply; this does not change regeneration speed or restart an existing timer when edited.",
                    new AcceptableValueRange<float>(0f, 60f));

                PlayerBaseEitr = this.BindConfig(
                    "Resources",
                    "PlayerBaseEitr",
                    0f,
                    "Direct bonus max eitr added after food/status max-eitr calculation. Recommended default is 0, matching vanilla/no free base eitr.");

                PlayerBaseEitrRegenRate = this.BindConfig(
                    "Resources",
                    "PlayerBaseEitrRegenRate",
                    1f,
                    "Multiplier for the player's base eitr regeneration value. Recommended default is 1; vanilla is 1.");

                PlayerBaseArmor = this.BindConfig(
                    "Player",
                    "PlayerBaseArmor",
                    0f,
                    "Direct player base armor added before status-effect armor modifiers. Vanilla is 0.");

                PlayerBaseCarryWeight = this.BindConfig(
                    "Player",
                    "PlayerBaseCarryWeight",
                    VanillaPlayerBaseCarryWeight,
                    "Direct player base carry weight before status-effect carry modifiers. Recommended default is 300; vanilla is 300.");

                // The carry-weight entry is aliased under "Player" with a spaced title and
                // "PlayerMaxCarryWeight", using the same two-key form as the sneak aliases. The
                // call comes after the entry is bound above.
                InheritAdditionalGlobalConfigAliases(
                    PlayerBaseCarryWeight,
                    "Player",
                    "Player max carry weight",
                    "PlayerMaxCarryWeight");

                // The jump, run, jog, walk and crouch multipliers all default to 1. They are
                // separate entries, so one movement speed can change without the others.
                PlayerJumpForceMultiplier = this.BindConfig(
                    "Player",
                    "PlayerJumpForceMultiplier",
                    1f,
                    "Multiplier for the player prefab/runtime jump force. 1 is vanilla. This replaces the old direct PlayerJumpForce override.");

                PlayerRunSpeedMultiplier = this.BindConfig(
                    "Player",
                    "PlayerRunSpeedMultiplier",
                    1f,
                    "Multiplier for the player prefab/runtime run speed. 1 is vanilla.");

                PlayerJogSpeedMultiplier = this.BindConfig(
                    "Player",
                    "PlayerJogSpeedMultiplier",
                    1f,
                    "Multiplier for the player's normal jog speed. 1 is vanilla.");

                PlayerWalkSpeedMultiplier = this.BindConfig(
                    "Player",
                    "PlayerWalkSpeedMultiplier",
                    1f,
                    "Multiplier for the player prefab/runtime walk speed. 1 is vanilla.");

                PlayerCrouchSpeedMultiplier = this.BindConfig(
                    "Player",
                    "PlayerCrouchSpeedMultiplier",
                    1f,
                    "Multiplier for the player prefab/runtime crouch speed. 1 is vanilla.");

                // Sprint rotation defaults to 2, and the jog and walk factors default to 1. The
                // sprint entry is aliased right after to the "Player Base Rotation Factor" keys
                // under "Player", once it is bound.
                SprintRotationFactor = this.BindConfig(
                    "Player",
                    "SprintRotationFactor",
                    2f,
                    "Direct multiplier for grounded sprint rotation. Recommended default is 2x; vanilla is 1x. This replaces the old Player Base Rotation Factor, which applied to every non-attack movement state.");

                InheritAdditionalGlobalConfigAliases(
                    SprintRotationFactor,
                    "Player",
                    "Player Base Rotation Factor",
                    "PlayerBaseRotationFactor");

                JogRotationFactor = this.BindConfig(
                    "Player",
                    "JogRotationFactor",
                    1f,
                    "Direct multiplier for grounded ordinary jogging rotation. Recommended and vanilla defaults are 1x.");

                WalkRotationFactor = this.BindConfig(
                    "Player",
                    "WalkRotationFactor",
                    1f,
                    "Direct multiplier for grounded explicit slow-walk rotation. Recommended and vanilla defaults are 1x.");

                // Weapon equips while running default to on, armor equips to off. Both are
                // player-wide settings that weapon YAML does not override.
                EquipUnequipWeaponWhileRunning = this.BindConfig(
                    "Player",
                    "EquipUnequipWeaponWhileRunning",
                    true,
                    "Allow queued equip/unequip actions for handheld weapons, shields, tools and torches to continue while running. Movement and action timing use the Equip/Unequip settings; normal run stamina costs remain. Reload actions still cancel. Recommended default is on; Set to vanilla (All) and newly added settings on migration are off. This is a global player setting, not a per-weapon YAML override.");

                EquipUnequipArmorWhileRunning = this.BindConfig(
                    "Player",
                    "EquipUnequipArmorWhileRunning",
                    false,
                    "Allow queued equip/unequip actions for worn armor, capes and accessories to continue while running. Movement and action timing use the Equip/Unequip settings; normal run stamina costs remain. Recommended and vanilla defaults are off. This is a global player setting, not a per-weapon YAML override.");

                DisableJumpAttacksWhileWearingFeatherCape = this.BindConfig(
                    "Player",
                    "DisableJumpAttacksWhileWearingFeatherCape",
                    true,
                    "If true, GCO jump attacks are disabled while the equipped shoulder item is the Feather Cape (CapeFeather). Ordinary attacks remain available. Recommended default is on; vanilla is off.");

                // Airborne rotation and movement default to 1. A movement factor of 0 removes
                // input-driven translation, but input can still turn the player through the
                // rotation factor.
                AirborneRotationFactor = this.BindConfig(
                    "Player",
                    "AirborneRotationFactor",
                    1f,
                    "Multiplier on player-driven airborne facing. Scales Valheim movement rotation and both native look-facing and movement-facing attack-start snaps while airborne. 0 locks player-driven airborne facing; 1 is vanilla/full correction. Recommended and vanilla defaults are 1x.");

                AirborneMovementMultiplier = this.BindConfig(
                    "Player",
                    "AirborneMovementMultiplier",
                    1f,
                    "Multiplier on player-input-driven horizontal movement while airborne. This scales directional air control without scaling knockback, root-motion lunges, explosions, gravity, or other external forces. 0 removes airborne translation from movement input while still allowing directional input to rotate the player. Recommended and vanilla defaults are 1x.");

                AirborneNaturalDecelerationRateMultiplier = this.BindConfig(
                    "Player",
                    "AirborneNaturalDecelerationRateMultiplier",
                    1f,
                    "Multiplier for Valheim's neutral-air horizontal internal deceleration. 1x is vanilla, values above 1 decelerate faster, and 0x preserves horizontal momentum for bunny-hopping. Applies only while airborne with no translational air-control target; external forces, root motion, gravity, and active directional air control are not scaled. Recommended and vanilla defaults are 1x.");

                // Deceleration at 0 keeps horizontal momentum, and the floor of 0 disables itself.
                // With a floor of 3 m/s, a player drifting at 7 m/s slows naturally to 3, then
                // stops slowing until input or a force changes speed.
                AirborneHorizontalDecelerationFloor = this.BindConfig(
                    "Player",
                    "AirborneHorizontalDecelerationFloor",
                    0f,
                    "Horizontal internal speed floor in m/s for neutral-air natural deceleration. Once the player's internal horizontal speed reaches this value or lower, GCO stops further neutral-air deceleration until another force/input changes the baseline. 0 disables the floor and is vanilla. Recommended and vanilla defaults are 0.");

                // By its description, values other than 1 scale both the model and player-owned
                // melee reach together.
                PlayerSizeMultiplier = this.BindConfig(
                    "Player",
                    "PlayerSizeMultiplier",
                    1f,
                    "Player size multiplier. 1 is vanilla. Non-1 values scale the player model and GCO player-owned melee attack reach/range alongside it.");

                // The player poise and decay factors mirror the enemy ones above and default to 1.
                // The player cooldown below shares the enemy cooldown's default call.
                PlayerPoiseMultiplier = this.BindConfig(
                    "Staggering",
                    "PlayerPoiseMultiplier",
                    1f,
                    "Multiplier for player stagger threshold/poise. 2 means the player requires twice as much accumulated stagger damage to stagger. 1 is vanilla.");

                PlayerStaggerDecaySpeedMultiplier = this.BindConfig(
                    "Staggering",
                    "PlayerStaggerDecaySpeedMultiplier",
                    1f,
                    "Multiplier for player stagger/poise decay speed after cooldown. Vanilla full-bar decay time is 5 seconds; 2 decays twice as fast. 1 is vanilla.");

                PlayerStaggerDecayCooldownSeconds = this.BindConfig(
                    "Staggering",
                    "PlayerStaggerDecayCooldownSeconds",
                    DefaultStaggerDecayCooldownSeconds(),
                    "Seconds after a hit adds stagger to a player or PvP dummy before that stagger bar starts to drain; Valheim drains it at once. The last hit that added stagger decides the wait; a hit that staggers starts none, so the bar drains during the stagger. Another player's hit uses PvP stagger decay cooldown. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended 2, vanilla 0.");

                PlayerHealingRate = this.BindConfig(
                    "Resources",
                    "PlayerHealingRate",
                    1f,
                    "Multiplier for player food/status healing tick rate after vanilla/status calculations. 1 is vanilla.");

                // Fall damage settings are bound by their helper between the healing rate and the
                // roll settings.
                BindFallDamageConfig();

                // Roll animation speed and roll distance are independent. Distance scales only the
                // horizontal root-motion displacement, leaving speed, stamina cost and
                // invulnerability timing as they were.
                RollAnimationSpeed = this.BindConfig(
                    "Player",
                    "RollAnimationSpeed",
                    1f,
                    "Temporary Animator.speed multiplier while the player is in the dodge/roll animation. 1 is vanilla.");

                RollDistanceMultiplier = this.BindConfig(
                    "Player",
                    "RollDistanceMultiplier",
                    1f,
                    "Multiplier for horizontal dodge-roll displacement from root motion. Applies to native rolls without changing animation speed, stamina cost, invulnerability timing, or recovery. 1 is vanilla.");

                // Emote-canceling and action-rule groups come from their helpers before the
                // throwable settings.
                BindEmoteCancelingConfig();
                BindActionRulesConfig();

                // The throwable keys are generic ("StaminaConsumptionRate", "DamageMultiplier",
                // ...) and stay unique only through the "Throwables" section. The grappling hook
                // sections below reuse "ProjectileSpeedMultiplier" the same way.
                ThrowableStaminaConsumptionRate = this.BindConfig(
                    "Throwables",
                    "StaminaConsumptionRate",
                    1f,
                    "Multiplier for attack stamina consumed by bomb-style thrown consumables/projectiles such as Ooze Bombs. Spears, the Abyssal Harpoon, arrows, bolts, and magic projectiles are excluded. 1 is vanilla/no-op.");

                // Applied once through propagated HitData, per its description. A factor of 1.5
                // gives 1.5x on both the direct hit and the lingering area, not 1.5 x 1.5 = 2.25x.
                ThrowableDamageMultiplier = this.BindConfig(
                    "Throwables",
                    "DamageMultiplier",
                    1f,
                    "Multiplier for outgoing damage from bomb-style thrown consumables/projectiles, including direct projectile damage and projectile-created lingering AOE damage. Applied once through propagated HitData so direct and lingering damage are not double-multiplied. Spears, the Abyssal Harpoon, arrows, bolts, and magic projectiles are excluded. 1 is vanilla/no-op.");

                ThrowableProjectileSpeedMultiplier = this.BindConfig(
                    "Throwables",
                    "ProjectileSpeedMultiplier",
                    1f,
                    "Multiplier for launch velocity of bomb-style thrown consumables/projectiles. Spears, the Abyssal Harpoon, arrows, bolts, and magic projectiles are excluded. 1 is vanilla/no-op.");

                ThrowableThrowAnimationSpeedMultiplier = this.BindConfig(
                    "Throwables",
                    "ThrowAnimationSpeedMultiplier",
                    1f,
                    "Multiplier for the throw attack animation speed of bomb-style thrown consumables/projectiles. Stacks with the applicable attack/category and global animation-speed multipliers. Spears, the Abyssal Harpoon, arrows, bolts, and magic projectiles are excluded. 1 is vanilla/no-op.");

                // Verbose logging depends on this switch, by its description. BindDebugLogChannels
                // runs after both switches are bound.
                DebugLogging = this.BindConfig(
                    "Debug",
                    "DebugLogging",
                    false,
                    "Master switch for local GCO diagnostic logging. Enable this and the relevant Log channel. Repeated hot-path messages are sampled; warnings/errors remain visible. Does not enable cheat tools and is preserved by rulesets. YAML Profiles can also be enabled independently.");

                VerboseDebugLogging = this.BindConfig(
                    "Debug",
                    "VerboseDebugLogging",
                    false,
                    "Requires Debug Logging. Temporarily enables every diagnostic channel, including YAML, and a once-per-second local-player snapshot. Intended for short troubleshooting sessions. No per-frame state collection while the snapshot is throttled.");

                BindDebugLogChannels();

                // Debug mode defaults false. The three enable toggles after it default true and
                // the three one-shot toggles false. Each toggle action needs debug mode plus its
                // enable toggle, or the elevated multiplayer permission named in the descriptions.
                ValreZaDebugMode = this.BindConfig(
                    "Debug",
                    "ValreZaDebugMode",
                    false,
                    "Master switch for GCO debug mode (combat testing): lethal damage leaves you 1 HP (Valheim's own protection) and the debug buttons and keys work. Host/Valheim-admin only in multiplayer unless Cheat Fest is on, which grants the same powers by itself. Not god mode: no free stamina or eitr, no stagger or knockback immunity. Works with Be a vanilla Viking. Outside Cheat Fest, turning it off also turns debug fly, ghost mode and no placement cost off. With Sync config Off each player's own value counts. Server-authoritative when Sync config is On; both rulesets keep it.");

                EnableDebugFlyToggle = this.BindConfig(
                    "Debug",
                    "EnableDebugFlyToggle",
                    true,
                    "Allows GCO debug mode to toggle Valheim debug fly using its button or keybind. Outside Cheat Fest, turning this off also turns debug fly off. Server-authoritative when Sync config is On; both rulesets keep it.");

                EnableNoPlacementCostToggle = this.BindConfig(
                    "Debug",
                    "EnableNoPlacementCostToggle",
                    true,
                    "Allows GCO debug mode to toggle Valheim no placement cost using its button or keybind. Outside Cheat Fest, turning this off also turns no placement cost off. Server-authoritative when Sync config is On; both rulesets keep it.");

                EnableGhostModeToggle = this.BindConfig(
                    "Debug",
                    "EnableGhostModeToggle",
                    true,
                    "Allows GCO debug mode to toggle Valheim ghost mode using its button or keybind. Outside Cheat Fest, turning this off also turns ghost mode off. Server-authoritative when Sync config is On; both rulesets keep it.");

                // The one-shot toggles default false and, by their descriptions, are reset to
                // false after processing. A stored true therefore means an action is still
                // pending.
                ToggleDebugFly = this.BindConfig(
                    "Debug",
                    "ToggleDebugFly",
                    false,
                    "One-shot button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set to true to toggle Valheim debug fly while Cheat Fest is active or both ValreZaDebugMode and EnableDebugFlyToggle are enabled. GCO resets this back to false after processing it.");

                // KeyCode entries are stored by member name. The defaults are Z for fly, N for
                // placement cost, P for ghost mode, H for heal and O for rested.
                ToggleDebugFlyKeybind = this.BindConfig(
                    "Debug",
                    "ToggleDebugFlyKeybind",
                    KeyCode.Z,
                    "Physical key that toggles Valheim debug fly while Cheat Fest is active or both ValreZaDebugMode and EnableDebugFlyToggle are enabled. Uses Valheim's ZInput.GetKeyDown path, so movement keys like W/A/S/D do not cover it up. Set to None to disable.");

                ToggleNoPlacementCost = this.BindConfig(
                    "Debug",
                    "ToggleNoPlacementCost",
                    false,
                    "One-shot button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set to true to toggle Valheim's no-placement-cost mode while Cheat Fest is active or both ValreZaDebugMode and EnableNoPlacementCostToggle are enabled. GCO resets this back to false after processing it.");

                ToggleNoPlacementCostKeybind = this.BindConfig(
                    "Debug",
                    "ToggleNoPlacementCostKeybind",
                    KeyCode.N,
                    "Physical key that toggles Valheim's no-placement-cost mode while Cheat Fest is active or both ValreZaDebugMode and EnableNoPlacementCostToggle are enabled. Uses Valheim's ZInput.GetKeyDown path, so movement keys like W/A/S/D do not cover it up. Set to None to disable.");

                ToggleGhostMode = this.BindConfig(
                    "Debug",
                    "ToggleGhostMode",
                    false,
                    "One-shot button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set to true to toggle Valheim ghost mode while Cheat Fest is active or both ValreZaDebugMode and EnableGhostModeToggle are enabled. GCO resets this back to false after processing it.");

                ToggleGhostModeKeybind = this.BindConfig(
                    "Debug",
                    "ToggleGhostModeKeybind",
                    KeyCode.P,
                    "Physical key that toggles Valheim ghost mode while Cheat Fest is active or both ValreZaDebugMode and EnableGhostModeToggle are enabled. Uses Valheim's ZInput.GetKeyDown path, so movement keys like W/A/S/D do not cover it up. Set to None to disable.");

                DebugModeHeal = this.BindConfig(
                    "Debug",
                    "DebugModeHeal",
                    false,
                    "One-shot button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set to true to heal the local player's health, stamina, and eitr while ValreZaDebugMode or Cheat Fest is active. GCO resets this back to false after processing it.");

                DebugModeHealKeybind = this.BindConfig(
                    "Debug",
                    "DebugModeHealKeybind",
                    KeyCode.H,
                    "Physical key that heals the local player's health, stamina, and eitr while ValreZaDebugMode or Cheat Fest is active. Uses Valheim's ZInput.GetKeyDown path, so movement keys like W/A/S/D do not cover it up. Set to None to disable.");

                DebugModeAddRested = this.BindConfig(
                    "Debug",
                    "DebugModeAddRested",
                    false,
                    "One-shot button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set to true to add or refresh the Rested status effect on the local player while ValreZaDebugMode or Cheat Fest is active. GCO resets this back to false after processing it.");

                DebugModeAddRestedKeybind = this.BindConfig(
                    "Debug",
                    "DebugModeAddRestedKeybind",
                    KeyCode.O,
                    "Physical key that adds or refreshes the Rested status effect while ValreZaDebugMode or Cheat Fest is active. Uses Valheim's ZInput.GetKeyDown path, so movement keys like W/A/S/D are intentionally supported.");

                DebugModeKillAllCreatures = this.BindConfig(
                    "Debug",
                    "DebugModeKillAllCreatures",
                    false,
                    "One-shot button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set to true to kill all loaded non-player creatures within Valheim's normal killall safety radius while ValreZaDebugMode or Cheat Fest is active. GCO resets this back to false after processing it.");

                // Kill-all and remove-loot keys default to KeyCode.None, so a fresh config has no
                // key for them. BepInEx uses a default only when the key is missing from the file,
                // so a file that already names a key keeps it.
                DebugModeKillAllCreaturesKeybind = this.BindConfig(
                    "Debug",
                    "DebugModeKillAllCreaturesKeybind",
                    KeyCode.None,
                    "Physical key that kills all loaded non-player creatures within Valheim's normal killall safety radius while ValreZaDebugMode or Cheat Fest is active. Uses Valheim's ZInput.GetKeyDown path. None (no key) on new installations and after Set to recommended (Page), so it cannot be pressed by accident; choose a key to use it. A config that already has a key keeps it.");

                DebugModeRemoveLoots = this.BindConfig(
                    "Debug",
                    "DebugModeRemoveLoots",
                    false,
                    "One-shot button. Host/Valheim-admin only in multiplayer unless Cheat Fest is enabled. Set to true to remove owned loose item drops using Valheim's native removedrops filtering while ValreZaDebugMode or Cheat Fest is active. GCO resets this back to false after processing it.");

                DebugModeRemoveLootsKeybind = this.BindConfig(
                    "Debug",
                    "DebugModeRemoveLootsKeybind",
                    KeyCode.None,
                    "Physical key that removes owned loose item drops using Valheim's native removedrops filtering while ValreZaDebugMode or Cheat Fest is active. Uses Valheim's ZInput.GetKeyDown path. None (no key) on new installations and after Set to recommended (Page), so it cannot be pressed by accident; choose a key to use it. A config that already has a key keeps it.");

                // AddCategory calls here pass 9, 13, 16, 17, 20, 25 or 26 positional values, so
                // shorter calls rely on defaulted trailing parameters or overloads. Slots 10 to 13
                // hold the four primary damage-rate defaults. Two-handed swords, one-handed swords
                // and clubs also fill slot 9 with a Secondary rate, and two-handed swords put a
                // named secondary stagger constant in slot 4.
                AddCategory(
                    WeaponCategory.TwoHandedSword,
                    "Two-Handed Swords",
                    2.0f,
                    GooTwoHandedSwordSecondaryStaggerMultiplier,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.4f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Secondary),
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedSword, AttackRole.Primary4),
                    1.0f,
                    1.0f,
                    1.0f,
                    DefaultGooSecondaryAttackRotationFactor(WeaponCategory.TwoHandedSword));

                // Each supplementary bind repeats the section text of its AddCategory call. When a
                // section is renamed, both strings have to change together.
                BindWeaponSupplementaryConfigs(WeaponCategory.TwoHandedSword, "Two-Handed Swords");

                // Two-handed axes use the long form, whose tail of three nulls, two trues and
                // three floats is shared with SledgeAlt and Unarmed.
                AddCategory(
                    WeaponCategory.TwoHandedAxe,
                    "Two-Handed Axes",
                    2.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.4f,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.TwoHandedAxe, AttackRole.Primary4),
                    1.0f,
                    1.0f,
                    1.0f,
                    DefaultGooSecondaryAttackRotationFactor(WeaponCategory.TwoHandedAxe),
                    null,
                    null,
                    null,
                    true,
                    true,
                    1.0f,
                    1.0f,
                    1.0f);

                BindWeaponSupplementaryConfigs(WeaponCategory.TwoHandedAxe, "Two-Handed Axes");

                // Both stagger slots take DefaultGooSledgeStaggerPower(). Only the third primary
                // damage-rate slot gets a default: Primary1 and Primary2 are null, and slot 13 is
                // an explicit 1.0, a different input from null.
                AddCategory(
                    WeaponCategory.Sledge,
                    "Sledges",
                    DefaultGooSledgeStaggerPower(),
                    DefaultGooSledgeStaggerPower(),
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f,
                    null,
                    null,
                    DefaultGooDamageRateMultiplier(WeaponCategory.Sledge, AttackRole.Primary3),
                    1.0f);

                BindWeaponSupplementaryConfigs(WeaponCategory.Sledge, "Sledges");

                // The SledgeAlt category is stored under "Sledge - Alt Moveset". It passes a plain
                // 1.0 in slot 17, where two-handed axes pass a secondary rotation default.
                AddCategory(
                    WeaponCategory.SledgeAlt,
                    "Sledge - Alt Moveset",
                    2.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.4f,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.SledgeAlt, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.SledgeAlt, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.SledgeAlt, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.SledgeAlt, AttackRole.Primary4),
                    1.0f,
                    1.0f,
                    1.0f,
                    1.0f,
                    null,
                    null,
                    null,
                    true,
                    true,
                    1.0f,
                    1.0f,
                    1.0f);

                // Pickaxes use the nine-value form with every multiplier at 1, as do Spears, Bows
                // and Other further down except for Spears' slot 4.
                AddCategory(
                    WeaponCategory.Pickaxe,
                    "Pickaxes",
                    1.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f);

                BindWeaponSupplementaryConfigs(WeaponCategory.Pickaxe, "Pickaxes");

                // Dual axes put GcoEnabledParryBaseBonus in slot 4.
                // BindSmoothbrainDualWieldCategories runs right after the dual-axe supplementary
                // bind and before the atgeir.
                AddCategory(
                    WeaponCategory.DualAxes,
                    "Dual Axes",
                    1.0f,
                    GcoEnabledParryBaseBonus,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualAxes, AttackRole.Primary4));

                BindWeaponSupplementaryConfigs(WeaponCategory.DualAxes, "Dual Axes");
                BindSmoothbrainDualWieldCategories();

                // Atgeir and SpearAlt both go through the local helper above and so share every
                // literal default and the atgeir rate lookups. The atgeir gets its supplementary
                // bind, while SpearAlt gets running and jump attack configs bound directly under
                // SpearAltSection.
                AddAtgeirCategory(WeaponCategory.Atgeir, "Atgeirs");
                BindWeaponSupplementaryConfigs(WeaponCategory.Atgeir, "Atgeirs");

                // One-handed swords and clubs fill slot 9 with a Secondary rate default and slot 4
                // with 1.6. One-handed axes pass 1.0 in slot 9.
                AddCategory(
                    WeaponCategory.OneHandedSword,
                    "One-Handed Swords",
                    1.0f,
                    1.6f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Secondary),
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedSword, AttackRole.Primary4));

                BindWeaponSupplementaryConfigs(WeaponCategory.OneHandedSword, "One-Handed Swords");

                AddCategory(
                    WeaponCategory.OneHandedAxe,
                    "One-Handed Axes",
                    GcoEnabledParryBaseBonus,
                    1.6f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.OneHandedAxe, AttackRole.Primary4));

                BindWeaponSupplementaryConfigs(WeaponCategory.OneHandedAxe, "One-Handed Axes");

                AddCategory(
                    WeaponCategory.Club,
                    "Clubs and Maces",
                    GcoEnabledParryBaseBonus,
                    1.6f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Secondary),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Club, AttackRole.Primary4));

                BindWeaponSupplementaryConfigs(WeaponCategory.Club, "Clubs and Maces");

                // Knives and dual knives pass DefaultGooPrimaryAttackRotationFactor in slot 16.
                // Two-handed categories place their secondary rotation default in slot 17.
                AddCategory(
                    WeaponCategory.Knife,
                    "Knives",
                    1.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.Knife, AttackRole.Primary4),
                    1.0f,
                    1.0f,
                    DefaultGooPrimaryAttackRotationFactor(WeaponCategory.Knife));

                BindWeaponSupplementaryConfigs(WeaponCategory.Knife, "Knives");

                AddCategory(
                    WeaponCategory.DualKnives,
                    "Dual Knives",
                    1.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f,
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualKnives, AttackRole.Primary1),
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualKnives, AttackRole.Primary2),
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualKnives, AttackRole.Primary3),
                    DefaultGooDamageRateMultiplier(WeaponCategory.DualKnives, AttackRole.Primary4),
                    1.0f,
                    1.0f,
                    DefaultGooPrimaryAttackRotationFactor(WeaponCategory.DualKnives));

                BindWeaponSupplementaryConfigs(WeaponCategory.DualKnives, "Dual Knives");

                // Spears differ from the plain nine-value form only by 2.0 in slot 4.
                AddCategory(
                    WeaponCategory.Spear,
                    "Spears",
                    1.0f,
                    2.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f);

                BindWeaponSupplementaryConfigs(WeaponCategory.Spear, "Spears");
                AddAtgeirCategory(WeaponCategory.SpearAlt, SpearAltSection);
                AddRunningAttackConfig(WeaponCategory.SpearAlt, SpearAltSection);
                // The jump attack damage default for SpearAlt is looked up for
                // WeaponCategory.Atgeir. Like the helper's rate lookups, this ties SpearAlt's
                // defaults to the atgeir.
                AddJumpAttackConfig(WeaponCategory.SpearAlt, SpearAltSection, true, DefaultGooJumpAttackDamageMultiplier(WeaponCategory.Atgeir));

                AddCategory(
                    WeaponCategory.Bow,
                    "Bows",
                    1.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f);

                BindWeaponSupplementaryConfigs(WeaponCategory.Bow, "Bows");

                // Crossbows leave all four primary damage-rate slots null. They set slots 23 and
                // 26 to 0.8 and leave 24 and 25 null.
                AddCategory(
                    WeaponCategory.Crossbow,
                    "Crossbows",
                    1.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f,
                    null,
                    null,
                    null,
                    null,
                    1.0f,
                    1.0f,
                    1.0f,
                    1.0f,
                    null,
                    null,
                    null,
                    true,
                    true,
                    0.8f,
                    null,
                    null,
                    0.8f);

                BindWeaponSupplementaryConfigs(WeaponCategory.Crossbow, "Crossbows");

                // The last slot passes SledgeAltDirectHitRayStartHeightDefaultMeters as Unarmed's
                // default, so changing that constant changes both users. Slot 25 is null.
                AddCategory(
                    WeaponCategory.Unarmed,
                    "Unarmed",
                    1.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f,
                    null,
                    null,
                    null,
                    null,
                    1.0f,
                    1.0f,
                    1.0f,
                    DefaultGooSecondaryAttackRotationFactor(WeaponCategory.Unarmed),
                    null,
                    null,
                    null,
                    true,
                    true,
                    1.0f,
                    1.0f,
                    null,
                    SledgeAltDirectHitRayStartHeightDefaultMeters);

                BindWeaponSupplementaryConfigs(WeaponCategory.Unarmed, "Unarmed");

                // Other takes the plain nine-value form with every multiplier at 1.
                AddCategory(
                    WeaponCategory.Other,
                    "Other",
                    1.0f,
                    1.0f,
                    StaggerApplicationMode.MultiplyVanilla,
                    StaggerApplicationMode.MultiplyVanilla,
                    1.0f,
                    1.0f,
                    1.0f);

                BindWeaponSupplementaryConfigs(WeaponCategory.Other, "Other");

                // Grappling hook settings are spread over sections named "Grappling Hook - ...".
                // By its description, a reload factor of 2 doubles speed and 0.5 halves it,
                // applied after the game's own loading-time calculation.
                GrapplingHookReloadSpeedMultiplier = this.BindConfig(
                    "Grappling Hook - Ranged",
                    "ReloadSpeedMultiplier",
                    1f,
                    "Reload-speed multiplier for the Grappling Hook. 1 is vanilla; 2 reloads twice as fast; 0.5 reloads twice as slowly. Applied after Valheim's native loading-time calculation.");

                GrapplingHookProjectileSpeedMultiplier = this.BindConfig(
                    "Grappling Hook - Ranged",
                    "ProjectileSpeedMultiplier",
                    1f,
                    "Projectile launch-speed multiplier for the Grappling Hook. 1 is vanilla/no-op.");

                // The range factor scales both the flight lifetime cap and the maximum rope
                // length. The fly factor scales pull force and its distance term together, so
                // every point of the distance curve moves by the same factor, for example 1.5x.
                GrapplingHookRangeMultiplier = this.BindConfig(
                    "Grappling Hook - Grappling",
                    "RangeMultiplier",
                    1f,
                    "Grappling Hook range multiplier. Scales both the projectile flight lifetime/range cap and GrapplingPoint.m_maxLength after attachment. 1 is vanilla/no-op.");

                GrapplingHookFlySpeedMultiplier = this.BindConfig(
                    "Grappling Hook - Grappling",
                    "FlySpeedMultiplier",
                    1f,
                    "Multiplier for Grappling Hook pull/fly speed. Scales both GrapplingPoint.m_pullForce and its distance-force term so Valheim's native distance curve is preserved. 1 is vanilla/no-op.");

                GrapplingHookDurabilityBurnRateMultiplier = this.BindConfig(
                    "Grappling Hook - Durability",
                    "DurabilityBurnRateMultiplier",
                    1f,
                    "Multiplier for Grappling Hook durability consumed per use. 1 is vanilla/no-op; 0 prevents durability burn from hook use while leaving maximum durability unchanged.");

                // The hook's blocking factors stack with the matching globals. With global block
                // force 1.2 and this 1.5, the hook blocks with 1.2 x 1.5 = 1.8x force.
                GrapplingHookBlockForceMultiplier = this.BindConfig(
                    "Grappling Hook - Blocking",
                    "BlockForceMultiplier",
                    1f,
                    "Grappling Hook Block Force multiplier. Stacks with Global Block Force. 1 is vanilla/no-op.");

                GrapplingHookBlockArmorMultiplier = this.BindConfig(
                    "Grappling Hook - Blocking",
                    "BlockArmorMultiplier",
                    1f,
                    "Grappling Hook Block Armor multiplier. Stacks with Global Block Armor. 1 is vanilla/no-op.");

                GrapplingHookParryAdrenalineMultiplier = this.BindConfig(
                    "Grappling Hook - Blocking",
                    "ParryAdrenalineMultiplier",
                    1f,
                    "Grappling Hook perfect-parry adrenaline multiplier. Stacks with Global Parry Adrenaline. 1 is vanilla/no-op.");

                GrapplingHookParryWindowTimeMultiplier = this.BindConfig(
                    "Grappling Hook - Blocking",
                    "ParryWindowTimeMultiplier",
                    1f,
                    "Grappling Hook timed-parry window multiplier. Stacks with Global Parry Window Time. 1 keeps Valheim's native window.");

                GrapplingHookParryBonusMultiplier = this.BindConfig(
                    "Grappling Hook - Blocking",
                    "ParryBonusMultiplier",
                    1f,
                    "Grappling Hook parry/timed-block bonus multiplier. Stacks with Global Parry Bonus. 1 is vanilla/no-op.");

                // Local sneak factor for the hook. It still passes through the global sneak
                // multiplier and skill scaling, so with the global 2 and this 1 the hook's sneak
                // hit is 2x before skill scaling.
                GrapplingHookSneakDamageMultiplier = this.BindConfig(
                    "Grappling Hook - Stealth",
                    "SneakDamageMultiplier",
                    1f,
                    "Local Grappling Hook sneak/backstab damage multiplier. Final configured sneak multiplier uses the normal global Stealth multiplier and skill scaling. 1 leaves the hook's local value neutral.");

                GrapplingHookKnockbackMultiplier = this.BindConfig(
                    "Grappling Hook - Knockback",
                    "KnockbackMultiplier",
                    1f,
                    "Outgoing Grappling Hook knockback/push-force multiplier. Stacks with Global Player Knockback. 1 is vanilla/no-op.");

                // Shield-type entries are bound by their helper just before the armor tiers.
                AddShieldTypeConfigs();

                // Each armor tier has a base armor multiplier at 1. By the descriptions, tooltips
                // read the same value, so displayed and applied armor move together.
                LightArmorBaseArmorMultiplier = this.BindConfig(
                    "Armor",
                    "LightArmorBaseArmorMultiplier",
                    1f,
                    "Base armor multiplier for light/no-penalty armor. 1 is vanilla and tooltips update through the same value.");

                MediumArmorBaseArmorMultiplier = this.BindConfig(
                    "Armor",
                    "MediumArmorBaseArmorMultiplier",
                    1f,
                    "Base armor multiplier for medium/roughly -2% movement armor. 1 is vanilla and tooltips update through the same value.");

                HeavyArmorBaseArmorMultiplier = this.BindConfig(
                    "Armor",
                    "HeavyArmorBaseArmorMultiplier",
                    1f,
                    "Base armor multiplier for heavy/roughly -5% movement armor. 1 is vanilla and tooltips update through the same value.");

                // Knockback resistance is per equipped piece and compounds. Three heavy pieces at
                // the default 15% leave (1 - 0.15)^3 ≈ 0.614 of the incoming push, and four light
                // pieces at 5% leave 0.95^4 ≈ 0.815.
                LightArmorKnockbackResistancePercent = this.BindConfig(
                    "Armor",
                    "LightArmorKnockbackResistancePercent",
                    5f,
                    "Knockback resistance contributed by each equipped light armor piece. Incoming push is multiplied by (1 - resistance) once per equipped piece. Recommended default 5%; vanilla 0%.");

                MediumArmorKnockbackResistancePercent = this.BindConfig(
                    "Armor",
                    "MediumArmorKnockbackResistancePercent",
                    10f,
                    "Knockback resistance contributed by each equipped medium armor piece. Incoming push is multiplied by (1 - resistance) once per equipped piece. Recommended default 10%; vanilla 0%.");

                HeavyArmorKnockbackResistancePercent = this.BindConfig(
                    "Armor",
                    "HeavyArmorKnockbackResistancePercent",
                    15f,
                    "Knockback resistance contributed by each equipped heavy armor piece. Incoming push is multiplied by (1 - resistance) once per equipped piece. Recommended default 15%; vanilla 0%.");

                // Stagger resistance compounds per piece the same way. Two medium pieces at 10%
                // and one heavy at 15% leave 0.9 x 0.9 x 0.85 ≈ 0.689 of the stagger buildup.
                LightArmorStaggerResistancePercent = this.BindConfig(
                    "Armor",
                    "LightArmorStaggerResistancePercent",
                    5f,
                    "Stagger resistance contributed by each equipped light armor piece. Incoming stagger buildup is multiplied by (1 - resistance) once per equipped piece. Recommended default 5%; vanilla 0%.");

                MediumArmorStaggerResistancePercent = this.BindConfig(
                    "Armor",
                    "MediumArmorStaggerResistancePercent",
                    10f,
                    "Stagger resistance contributed by each equipped medium armor piece. Incoming stagger buildup is multiplied by (1 - resistance) once per equipped piece. Recommended default 10%; vanilla 0%.");

                HeavyArmorStaggerResistancePercent = this.BindConfig(
                    "Armor",
                    "HeavyArmorStaggerResistancePercent",
                    15f,
                    "Stagger resistance contributed by each equipped heavy armor piece. Incoming stagger buildup is multiplied by (1 - resistance) once per equipped piece. Recommended default 15%; vanilla 0%.");

                // Each tier pairs a Use switch defaulting true with a percent defaulting 0, so by
                // default all three tiers set the final movement modifier to 0%. A percent matters
                // only while its switch is on.
                UseCustomLightArmorMovementModifier = this.BindConfig(
                    "Armor",
                    "UseCustomLightArmorMovementModifier",
                    true,
                    "If true, override the final movement modifier for light/no-penalty armor; if false, use the item's vanilla movement modifier.");

                LightArmorMovementModifierPercent = this.BindConfig(
                    "Armor",
                    "LightArmorMovementModifierPercent",
                    0f,
                    "Final movement modifier percent for light/no-penalty armor when UseCustomLightArmorMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");

                UseCustomMediumArmorMovementModifier = this.BindConfig(
                    "Armor",
                    "UseCustomMediumArmorMovementModifier",
                    true,
                    "If true, override the final movement modifier for medium/roughly -2% movement armor; if false, use the item's vanilla movement modifier.");

                MediumArmorMovementModifierPercent = this.BindConfig(
                    "Armor",
                    "MediumArmorMovementModifierPercent",
                    0f,
                    "Final movement modifier percent for medium/roughly -2% movement armor when UseCustomMediumArmorMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");

                UseCustomHeavyArmorMovementModifier = this.BindConfig(
                    "Armor",
                    "UseCustomHeavyArmorMovementModifier",
                    true,
                    "If true, override the final movement modifier for heavy/roughly -5% movement armor; if false, use the item's vanilla movement modifier.");

                HeavyArmorMovementModifierPercent = this.BindConfig(
                    "Armor",
                    "HeavyArmorMovementModifierPercent",
                    0f,
                    "Final movement modifier percent for heavy/roughly -5% movement armor when UseCustomHeavyArmorMovementModifier is true. -10 means 10% slower; +5 means 5% faster; 0 hides the movement tooltip line.");

                // From here on, groups are bound by helpers, several of which return the entry the
                // field stores. Staff, gear durability and misc groups come before
                // BindScopedVanillaResetActions.
                AddStaffConfigs();
                BindGearDurabilityConfigs();
                BindMiscConfigs();
                BindScopedVanillaResetActions();

                // These helpers return their entries instead of assigning them inside. Each
                // assignment here is the only place the corresponding field gets its value in this
                // method.
                MagicStaminaRateMultiplier = BindMagicStaminaRate();

                AttackCancelsRollRecovery = BindRollCancelConfig();
                CompensateProjectileDrop = BindLockOnDropCompensationConfig();
                CloseRangeHitRay = BindCloseRangeHitRayConfig();
                LocalizationPingCap = BindLocalizationPingCapConfig();
                NoReimmobilizeWhileImmobilized = BindNoReimmobilizeConfig();
                BindPvpWeaponEffectRows();
                // Runs after BindPvpWeaponEffectRows and after BindScopedVanillaResetActions, so
                // the rows and reset actions it may use are already bound.
                AddPvpEffectTwinsToFeatureResets();
                BindAttackEffectChanceRows();
                BindStatusMeterConfigs();
                BindNativeChanceMapRows();
                BindDebugOverlayConfigs();
                // Lag compensation returns its entry for storage, like the block at the start of
                // this run.
                LagCompensation = BindLagCompensationConfig();
                // Twin helpers run after their base groups: native chance-map twins after
                // BindNativeChanceMapRows, status-meter PvP twins after BindStatusMeterConfigs,
                // and lightning-chain twins after the dual-wield effect rows.
                BindNativeChanceMapTwins();
                BindDualWieldEffectRows();
                BindLightningChainChanceTwins();
                BindStatusMeterPvpTwins();
                BindPvpStaggerDecayCooldownConfig();
                BindNoStaggerBuildUpConfig();
                BindPvpStaggerFacingConfig();
                BindBalancedHyperArmorStartRows();

                // Jump invincibility, roll, input buffer, parry-stagger, block-cost and other late
                // groups are each bound by their own helper. None of them receives an entry from
                // this method, so their relative order is not tied to the fields above.
                BindJumpInvincibilityConfig();
                BindRollAttackRows();
                BindRollRangedChargeRows();
                BindInputBufferSettings();
                BindPvpParryStaggerPermissions();
                BindBlockStaminaCosts();
                BindDundrPvpStaggerDuration();
                BindFlankFacingControls();
                BindEquipmentActionControls();
                BindRollActionRows();
                BindCounterDamageDomains();
                BindRollAttackPermissions();
                BindBaseStaminaRates();
                BindFallenWarriorCombat();
                BindSparringPartners();
                // The language entry is bound before InitializeEffectDisplayNames, so the display
                // names are initialized after the language setting exists.
                BindLanguageConfig();
                InitializeEffectDisplayNames();
                // Comes last, after every one-shot entry in this method and in the helpers above
                // is bound, so any pending one-shot value it reads already has an entry.
                ClearPendingOneShotActions();
            }
            finally
            {
                // Puts back the flag captured before the try. A caller that had saving on gets it
                // back and one that had it off keeps it off. Nothing is written to disk here.
                Config.SaveOnConfigSet = saveOnConfigSet;
            }
        }
    }
}
