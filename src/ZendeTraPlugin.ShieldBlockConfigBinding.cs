/*
 * Defines the plugin's settings for fall damage, the sledge alternate-moveset hit rays, the three
 * shield types, per-category weapon blocking and damage let through on blocked hits, and builds
 * the PvP description text some shield settings use. Each setting goes through BindConfig, and the
 * returned entries are passed positionally into small holder objects (WeaponBlockExtraConfig,
 * BlockedHitDamageTakenConfig, ShieldTypeBlockConfig), so argument order must match those
 * constructors. AddShieldTypeConfigs calls the shield and blocked-hit binders once per shield
 * section, and many shield defaults are picked from the section name itself. Separately, true
 * values are reset on boolean command entries, and the config migration runs with BepInEx's
 * save-on-set switched off.
 */
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resets every owned boolean command entry found On back to Off, so an action button saved
        /// as pressed does not fire again. Entries that are not bool, or that
        /// IsRunnableCommandEntry rejects, are left alone.
        /// </summary>
        private void ClearPendingOneShotActions()
        {
            // Counts only entries actually switched from true to false; entries already false add
            // nothing.
            int cleared = 0;
            foreach (ConfigEntryBase ownedConfigEntry in GcoOwnedConfigEntries)
            {
                // The type test comes first, so IsRunnableCommandEntry is only asked about bool
                // entries because && stops at the first false operand.
                if (ownedConfigEntry.SettingType != typeof(bool) || !IsRunnableCommandEntry(ownedConfigEntry)) continue;
                object value = ownedConfigEntry.BoxedValue;
                // The pattern match is false for a null or non-bool boxed value, so only a real
                // true is reset.
                if (value is bool b && b)
                {
                    ownedConfigEntry.BoxedValue = false;
                    cleared++;
                }
            }

            // Nothing is logged when no entry was On. The suffix follows the count: 1 gives
            // "button", 3 gives "buttons".
            if (cleared > 0)
            {
                Logger.LogInfo($"Switched off {cleared} action button{(cleared == 1 ? "" : "s")} saved as On; actions never run at startup.");
            }
        }

        /// <summary>
        /// Binds the five Player fall-damage settings. The base height and the per-level gain
        /// combine additively; per the descriptions, 4 + 50 × 0.04 = 6 m and 4 + 100 × 0.04 = 8 m.
        /// </summary>
        private void BindFallDamageConfig()
        {
            FallDamageBaseStartHeight = BindConfig(
                "Player",
                "FallDamageBaseStartHeight",
                4f,
                "Base fall height in meters before fall damage begins. When skill scaling is enabled, the threshold is this base plus effective Jump skill level times Fall Damage Start Height Gain Per Jump Level. Recommended and vanilla base default is 4 meters.");
            // The base entry must already be bound here because it is passed in. The same three
            // alternate key spellings are given first for JumpAttackSection and then for Player.
            InheritAdditionalGlobalConfigAliases(FallDamageBaseStartHeight, JumpAttackSection,
                "Fall damage start height", "FallDamageStartHeight", "Fall Damage Start Height");
            InheritAdditionalGlobalConfigAliases(FallDamageBaseStartHeight, "Player",
                "Fall damage start height", "FallDamageStartHeight", "Fall Damage Start Height");
            // Default is true. The description states that Set to vanilla and migration of new
            // settings use false instead; that logic is not in this method.
            FallDamageScalesWithJumpLevel = BindConfig(
                "Player",
                "FallDamageScalesWithJumpLevel",
                true,
                "If true, add effective Jump skill level times Fall Damage Start Height Gain Per Jump Level to the fall damage base start height. Recommended default is on: base 4 plus 0.04 meters per level gives 6 meters at level 50 and 8 at level 100. The gain is additive and does not change when the base changes. Set to vanilla (All) and migration of newly added settings use off. Valheim's status-effect fall-damage reductions and immunity still apply afterward.");
            // The description says negative values are treated as zero, so a gain of -0.1 acts
            // like 0. The clamp itself is not done here.
            FallDamageStartHeightGainPerJumpLevel = BindConfig(
                "Player",
                "FallDamageStartHeightGainPerJumpLevel",
                0.04f,
                "Meters added to the base fall-damage threshold per effective Jump skill level while Fall Damage Scales With Jump Level is enabled. Default is 0.04 meters per level (1% of the default 4-meter base). This is a fixed additive gain, not a percentage of a custom base. Zero disables the gain; negative values are treated as zero.");
            // The default comes from the shared VanillaFallDamagePerMeter constant, not a literal,
            // so it tracks that constant.
            FallDamagePerMeter = BindConfig("Player", "FallDamagePerMeter", VanillaFallDamagePerMeter, "Damage per meter above the effective fall-damage start height (base plus optional Jump skill gain). Vanilla is 6.25 damage per meter.");
            FallDamageCap = BindConfig("Player", "FallDamageCap", 100f, "Maximum fall damage after modifiers. Vanilla is 100.");
        }

        /// <summary>
        /// Runs the config migration only when ShouldRunConfigMigration allows it, while BepInEx's
        /// SaveOnConfigSet is off. That keeps each value the migration writes from triggering its
        /// own save of the config file.
        /// </summary>
        private void FinalizeBoundConfiguration()
        {
            // Stores the caller's setting so it can be restored exactly, whether it was true or
            // false.
            bool previousSaveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                if (ShouldRunConfigMigration())
                {
                    ProcessConfigVersionOverwrite();
                }
            }
            finally
            {
                // The restore sits in finally, so an exception thrown during migration cannot
                // leave automatic saving off for the rest of the session.
                Config.SaveOnConfigSet = previousSaveOnConfigSet;
            }
        }

        /// <summary>
        /// Binds twelve entries: Primary1, Primary2 and running attacks, each with start height,
        /// range, fan angle and thickness. All three attacks share the same four default constants,
        /// so they start out identical and only diverge when edited.
        /// </summary>
        private void BindSledgeAlternateMovesetHitRayConfigs()
        {
            // A single local keeps all twelve keys in one config section; renaming it moves every
            // key at once.
            string section = "Sledge - Alt Moveset Hit Ray";
            SledgePrimary1DirectHitRayStartHeightMeters = BindConfig(
                section,
                "Primary1DirectHitRayStartHeightMeters",
                SledgeAltDirectHitRayStartHeightDefaultMeters,
                "[Experimental] Absolute hit-ray start height in meters for sledge Primary1 when UseAlternateMoveset is true. This is not a multiplier and has no effect in the normal sledge moveset.");
            SledgePrimary1DirectHitRayRangeMeters = BindConfig(
                section,
                "Primary1DirectHitRayRangeMeters",
                SledgeAltDirectHitRayRangeDefaultMeters,
                "[Experimental] Absolute hit-ray range in meters for sledge Primary1 when UseAlternateMoveset is true. Recommended default is 2.4 meters. This is not a multiplier and has no effect in the normal sledge moveset.");
            SledgePrimary1DirectHitRayAngleDegrees = BindConfig(
                section,
                "Primary1DirectHitRayAngleDegrees",
                SledgeAltDirectHitRayAngleDefaultDegrees,
                "[Experimental] Absolute horizontal fan angle in degrees for sledge Primary1 when UseAlternateMoveset is true. This is not a multiplier and has no effect in the normal sledge moveset.");
            SledgePrimary1DirectHitRayThicknessMeters = BindConfig(
                section,
                "Primary1DirectHitRayThicknessMeters",
                SledgeAltDirectHitRayThicknessDefaultMeters,
                "[Experimental] Absolute hit-ray thickness in meters for sledge Primary1 when UseAlternateMoveset is true. This is not a multiplier and has no effect in the normal sledge moveset.");

            SledgePrimary2DirectHitRayStartHeightMeters = BindConfig(
                section,
                "Primary2DirectHitRayStartHeightMeters",
                SledgeAltDirectHitRayStartHeightDefaultMeters,
                "[Experimental] Absolute hit-ray start height in meters for sledge Primary2 when UseAlternateMoveset is true. This is not a multiplier and has no effect in the normal sledge moveset.");
            SledgePrimary2DirectHitRayRangeMeters = BindConfig(
                section,
                "Primary2DirectHitRayRangeMeters",
                SledgeAltDirectHitRayRangeDefaultMeters,
                "[Experimental] Absolute hit-ray range in meters for sledge Primary2 when UseAlternateMoveset is true. Recommended default is 2.4 meters. This is not a multiplier and has no effect in the normal sledge moveset.");
            SledgePrimary2DirectHitRayAngleDegrees = BindConfig(
                section,
                "Primary2DirectHitRayAngleDegrees",
                SledgeAltDirectHitRayAngleDefaultDegrees,
                "[Experimental] Absolute horizontal fan angle in degrees for sledge Primary2 when UseAlternateMoveset is true. This is not a multiplier and has no effect in the normal sledge moveset.");
            SledgePrimary2DirectHitRayThicknessMeters = BindConfig(
                section,
                "Primary2DirectHitRayThicknessMeters",
                SledgeAltDirectHitRayThicknessDefaultMeters,
                "[Experimental] Absolute hit-ray thickness in meters for sledge Primary2 when UseAlternateMoveset is true. This is not a multiplier and has no effect in the normal sledge moveset.");

            // The running-attack entries are bound whether or not running attacks are enabled;
            // their descriptions say they need both UseAlternateMoveset and EnableRunningAttack.
            SledgeRunningDirectHitRayStartHeightMeters = BindConfig(
                section,
                "RunningDirectHitRayStartHeightMeters",
                SledgeAltDirectHitRayStartHeightDefaultMeters,
                "[Experimental] Absolute hit-ray start height in meters for sledge running attacks when UseAlternateMoveset and EnableRunningAttack are both true. This is not a multiplier.");
            SledgeRunningDirectHitRayRangeMeters = BindConfig(
                section,
                "RunningDirectHitRayRangeMeters",
                SledgeAltDirectHitRayRangeDefaultMeters,
                "[Experimental] Absolute hit-ray range in meters for sledge running attacks when UseAlternateMoveset and EnableRunningAttack are both true. Recommended default is 2.4 meters. This is not a multiplier.");
            SledgeRunningDirectHitRayAngleDegrees = BindConfig(
                section,
                "RunningDirectHitRayAngleDegrees",
                SledgeAltDirectHitRayAngleDefaultDegrees,
                "[Experimental] Absolute horizontal fan angle in degrees for sledge running attacks when UseAlternateMoveset and EnableRunningAttack are both true. This is not a multiplier.");
            SledgeRunningDirectHitRayThicknessMeters = BindConfig(
                section,
                "RunningDirectHitRayThicknessMeters",
                SledgeAltDirectHitRayThicknessDefaultMeters,
                "[Experimental] Absolute hit-ray thickness in meters for sledge running attacks when UseAlternateMoveset and EnableRunningAttack are both true. This is not a multiplier.");
        }

        /// <summary>
        /// Gives each of the three shield sections a block config, a blocked-hit damage config and
        /// a block-angle multiplier, in that order per section.
        /// </summary>
        private void AddShieldTypeConfigs()
        {
            // Arguments map to blockArmorDefault 1 and movementDefault -3, so
            // MovementModifierPercent defaults to -3. Block-break and stamina keep their parameter
            // defaults of 1.
            ShieldBucklerBlockConfig = BindShieldTypeBlockConfig("Shields - Bucklers", 1f, -3f);
            ShieldBucklerDamageTakenOnBlockedHit = BindBlockedHitDamageTakenConfig("Shields - Bucklers");
            ShieldBucklerEffectiveBlockAngleMultiplier = BindConfig(
                "Shields - Bucklers",
                "EffectiveBlockAngleMultiplier",
                1f,
                "Block angle multiplier for bucklers. Valheim's default block sector is 180 degrees; 1 is vanilla/no-op.");

            ShieldMediumBlockConfig = BindShieldTypeBlockConfig("Shields - Medium Shields", 1f, -3f);
            ShieldMediumDamageTakenOnBlockedHit = BindBlockedHitDamageTakenConfig("Shields - Medium Shields");
            ShieldMediumEffectiveBlockAngleMultiplier = BindConfig(
                "Shields - Medium Shields",
                "EffectiveBlockAngleMultiplier",
                1f,
                "Block angle multiplier for medium shields. Valheim's default block sector is 180 degrees; 1 is vanilla/no-op.");

            // The fourth argument fills blockBreakDefault, so the tower section's
            // BlockBreakThresholdMultiplier defaults to GcoEnabledParryBaseBonus, while bucklers
            // and medium shields keep 1. Movement defaults to -8.
            ShieldTowerBlockConfig = BindShieldTypeBlockConfig("Shields - Tower Shields", 1f, -8f, GcoEnabledParryBaseBonus);
            // physicalDefault 0.5 sets blunt, slash, pierce, chop and pickaxe pass-through to 0.5
            // for towers; generic and the five elemental types stay at 1. false keeps the
            // unprefixed key names.
            ShieldTowerDamageTakenOnBlockedHit = BindBlockedHitDamageTakenConfig(
                "Shields - Tower Shields",
                false,
                0.5f);
            // Per the description, 180° × 1.2 = 216° of block sector; bucklers and medium shields
            // default to 1, leaving 180°.
            ShieldTowerEffectiveBlockAngleMultiplier = BindConfig(
                "Shields - Tower Shields",
                "EffectiveBlockAngleMultiplier",
                1.2f,
                "Block angle multiplier for tower shields. Recommended default is 1.2x, turning Valheim's 180-degree block sector into a 216-degree effective sector.");
        }

        /// <summary>
        /// Binds thirteen per-category blocking settings in one section and packs them positionally
        /// into WeaponBlockExtraConfig. defaultsCategory only affects the PvP block-break default
        /// and its text. neutralCompatibilityDefaults turns run-blocking Off and its speed
        /// multiplier to 1 instead of On and 0.7.
        /// </summary>
        private WeaponBlockExtraConfig BindWeaponBlockExtras(string section, WeaponCategory defaultsCategory, bool neutralCompatibilityDefaults = false)
        {
            // The PvP block-break description calls the same default helper as the entry and
            // formats it with "0.###" in the invariant culture. So the text always shows the bound
            // default with a dot, e.g. 1.5 as "1.5", 2 as "2", 0.3333 as "0.333".
            return new WeaponBlockExtraConfig(
                BindConfig(
                    section,
                    "CanParry",
                    true,
                    "If false, this weapon, tool or fists category can still block normally but cannot perform timed parries. If true and the item has no native parry bonus, GCO supplies a 1.5x base timed-block bonus so the toggle genuinely enables parrying."),
                BindConfig(section, "ParryBonusMultiplier", 1f, "Multiplier for this weapon category's parry bonus. Multiplies vanilla and updates tooltip. 1 is vanilla/no-op."),
                BindConfig(section, "ParryWindowTimeMultiplier", 1f, $"Multiplier for this weapon category's parry/timed-block input window. Stacks with GlobalParryWindowTimeMultiplier. 1 keeps Valheim's 0.25 second window; 2 doubles it; 0 disables timed parries with this blocker."),
                BindConfig(section, "PvpParryBonusMultiplier", 1f, "PvP-only parry bonus multiplier for this weapon category. Stacks on ParryBonusMultiplier and does not change tooltip."),
                BindConfig(section, "PvpBlockForceMultiplier", 1f, "PvP-only Block Force multiplier for this weapon category. Stacks on BlockForceMultiplier and does not change tooltip."),
                BindConfig(section, "PvpBlockBreakThresholdMultiplier", DefaultGooPvpBlockBreakThresholdMultiplier(defaultsCategory), $"PvP-only block-break threshold multiplier for this weapon category, on top of BlockBreakThresholdMultiplier. It divides the stagger from PvP hits your guard blocks: its own stagger, which carries the attacker's PvP stagger multiplier, and what a held block lets through; not hits from behind, unblockable hits or what a broken guard lets through. With Souls-like block stamina it also divides the stamina cost. Recommended: two-handed swords and axes and sledges hold heavy hits, other weapons light and medium ones. Server-authoritative when Sync config is On; recommended {DefaultGooPvpBlockBreakThresholdMultiplier(defaultsCategory).ToString("0.###", CultureInfo.InvariantCulture)}, vanilla 1."),
                BindConfig(section, "SoulsLikeBlockBreak", false, "Souls-like guard break. On: this guard holds every blocked hit until a blocked attack empties your stamina bar, then it breaks and you stagger. The bar is empty at 0, even with Negative stamina On: a block's stamina cost never takes stamina below 0 (blocking never puts stamina into debt) and never lowers a bar that is already below 0, and a block at 0 or below breaks the guard. Off: Valheim's own block break. Server-authoritative when Sync config is On; recommended and vanilla Off."),
                BindConfig(section, "SoulsLikeBlockStaminaMode", false, "If true, block stamina cost with this weapon/tool uses the configured Souls-like formula. This replaces Valheim's vanilla block stamina formula for this blocker."),
                BindConfig(section, "SoulsLikeBlockStaminaBaseRate", 0.7f, "Base rate used by Souls-like block stamina for this weapon/tool. Formula: stamina consumed = stagger damage x max(0, 1 - max(0, base rate + effective block armor / 1000 - 0.05)) / block-break threshold. Recommended default is 0.7."),
                BindConfig(section, "KnockbackTakenWhileBlockingMultiplier", 1f, $"Knockback/push-force taken multiplier while this weapon category successfully blocks. Does not apply when block breaks. 1 is vanilla/no-op."),
                BindConfig(section, "BlockingMovementSpeedMultiplier", 1f, $"Movement speed multiplier while actively blocking with this weapon category. Stacks with GlobalBlockingMovementSpeedMultiplier. 1 is vanilla/no-op."),
                BindConfig(section, "EnableRunningWhileBlocking", !neutralCompatibilityDefaults, "If true, holding Run while actively blocking with this weapon category is allowed. Valheim's normal run stamina drain is used, so this costs run stamina instead of being a free block-speed boost."),
                BindConfig(section, "RunningWhileBlockingMovementSpeedMultiplier", neutralCompatibilityDefaults ? 1f : 0.7f, "Extra blocking movement-speed multiplier while holding Run and actively blocking with this weapon category. Recommended default is 0.7x; 1 leaves normal blocking speed unchanged."));
        }

        /// <summary>
        /// Binds eleven pass-through multipliers: generic uses genericDefault,
        /// blunt/slash/pierce/chop/pickaxe use physicalDefault, and
        /// fire/frost/lightning/poison/spirit use elementalDefault. The eleven entries go
        /// positionally into BlockedHitDamageTakenConfig in that order.
        /// </summary>
        private BlockedHitDamageTakenConfig BindBlockedHitDamageTakenConfig(
            string section,
            bool globalPrefix = false,
            float physicalDefault = 1f,
            float elementalDefault = 1f,
            float genericDefault = 1f)
        {
            // With globalPrefix the keys become e.g.
            // "GlobalBluntDamageTakenOnBlockedHitMultiplier" instead of
            // "BluntDamageTakenOnBlockedHitMultiplier". This lets one binder feed both a global
            // section and per-type sections without key clashes.
            string Prefix(string key) => globalPrefix ? $"Global{key}" : key;
            // Only the opening words of each description change with the prefix; the rest of the
            // text is shared.
            string multiplierDescription = globalPrefix
                ? "Global multiplier"
                : "Multiplier";
            return new BlockedHitDamageTakenConfig(
                BindConfig(
                    section,
                    Prefix("GenericDamageTakenOnBlockedHitMultiplier"),
                    genericDefault,
                    $"{multiplierDescription} for generic/untyped damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("BluntDamageTakenOnBlockedHitMultiplier"),
                    physicalDefault,
                    $"{multiplierDescription} for blunt damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("SlashDamageTakenOnBlockedHitMultiplier"),
                    physicalDefault,
                    $"{multiplierDescription} for slash damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("PierceDamageTakenOnBlockedHitMultiplier"),
                    physicalDefault,
                    $"{multiplierDescription} for pierce damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("ChopDamageTakenOnBlockedHitMultiplier"),
                    physicalDefault,
                    $"{multiplierDescription} for chop damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("PickaxeDamageTakenOnBlockedHitMultiplier"),
                    physicalDefault,
                    $"{multiplierDescription} for pickaxe damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("FireDamageTakenOnBlockedHitMultiplier"),
                    elementalDefault,
                    $"{multiplierDescription} for fire damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("FrostDamageTakenOnBlockedHitMultiplier"),
                    elementalDefault,
                    $"{multiplierDescription} for frost damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("LightningDamageTakenOnBlockedHitMultiplier"),
                    elementalDefault,
                    $"{multiplierDescription} for lightning damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("PoisonDamageTakenOnBlockedHitMultiplier"),
                    elementalDefault,
                    $"{multiplierDescription} for poison damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    Prefix("SpiritDamageTakenOnBlockedHitMultiplier"),
                    elementalDefault,
                    $"{multiplierDescription} for spirit damage that slips through a successful non-broken block. Applies only after the hit is actually blocked. 1 is vanilla/no-op."));
        }

        /// <summary>
        /// Binds twenty-two shield settings for one section. Several defaults come from the section
        /// string rather than parameters: section.Contains("Tower") picks CanParry,
        /// SoulsLikeBlockBreak, SoulsLikeBlockStaminaMode, knockback and run-blocking defaults.
        /// Exact equality with "Shields - Tower Shields" picks the stamina base rate and PvP text,
        /// so renaming a section changes its defaults.
        /// </summary>
        private ShieldTypeBlockConfig BindShieldTypeBlockConfig(
            string section,
            float blockArmorDefault = 1f,
            float movementDefault = 0f,
            float blockBreakDefault = 1f,
            float blockStaminaDefault = 1f)
        {
            // Argument order must match the ShieldTypeBlockConfig constructor, since every entry
            // is passed positionally.
            return new ShieldTypeBlockConfig(
                BindConfig(
                    section,
                    "CanParry",
                    !section.Contains("Tower"),
                    "If false, this shield type can still block normally but cannot perform timed parries. Vanilla and recommended: Off for tower shields (Valheim's tower shields cannot parry), On for bucklers and medium shields. On for a shield without its own parry gives it a 1.5x timed-block bonus."),
                BindConfig(
                    section,
                    "BlockArmorMultiplier",
                    blockArmorDefault,
                    "Multiplier for this shield type's Block Armor. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    "BlockForceMultiplier",
                    0f,
                    "Multiplier for this shield type's Block Force. 1 is vanilla/no-op; 0 removes Block Force and hides the tooltip line."),
                BindConfig(
                    section,
                    "ParryBonusMultiplier",
                    1f,
                    "Multiplier for this shield type's native parry bonus; also applies in PvP and updates the tooltip. Recommended defaults: all shield types 1x (native parry bonus unchanged). Vanilla uses 1x."),
                BindConfig(
                    section,
                    "ParryWindowTimeMultiplier",
                    1f,
                    "Multiplier for this shield type's parry/timed-block input window. Stacks with GlobalParryWindowTimeMultiplier. 1 keeps Valheim's 0.25 second window; 2 doubles it; 0 disables timed parries with this shield type."),
                BindConfig(
                    section,
                    "ParryAdrenalineMultiplier",
                    1f,
                    "Multiplier for this shield type's parry adrenaline. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    "BlockStaminaConsumptionRate",
                    blockStaminaDefault,
                    "Multiplier for final vanilla block stamina usage with this shield type when SoulsLikeBlockStaminaMode is disabled. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    "BlockingStaminaRegenMultiplier",
                    1f,
                    $"Stamina regeneration multiplier while actively blocking with this shield type. Stacks with GlobalBlockingStaminaRegenMultiplier. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    "BlockBreakThresholdMultiplier",
                    blockBreakDefault,
                    "Multiplier for general block-break threshold with this shield type. Divides the stagger from hits your guard blocks: the block's own stagger and what a held block lets through. Hits from behind, unblockable hits and what a broken guard lets through are not divided. With Souls-like block stamina it also divides the stamina cost. Recommended default is 1 for bucklers/medium shields and 1.5 for tower shields; vanilla/no-op is 1."),
                BindConfig(
                    section,
                    "PvpBlockArmorMultiplier",
                    DefaultGooShieldPvpBlockArmorMultiplier(section),
                    ShieldPvpBlockArmorDescription(section)),
                BindConfig(
                    section,
                    "PvpBlockForceMultiplier",
                    1f,
                    "PvP-only Block Force multiplier for this shield type. Stacks on BlockForceMultiplier and does not change tooltip."),
                BindConfig(
                    section,
                    "PvpParryBonusMultiplier",
                    1f,
                    "PvP-only parry bonus multiplier for this shield type. Stacks on ParryBonusMultiplier and does not change tooltip."),
                BindConfig(
                    section,
                    "PvpParryStaggerTakenMultiplier",
                    DefaultGooPvpParryStaggerTakenMultiplier(section),
                    PvpParryStaggerTakenDescription(section)),
                BindConfig(
                    section,
                    "PvpBlockBreakThresholdMultiplier",
                    DefaultGooShieldPvpBlockBreakThresholdMultiplier(section),
                    $"PvP-only block-break threshold multiplier for this shield type, on top of BlockBreakThresholdMultiplier. It divides the stagger from PvP hits your guard blocks: its own stagger, which carries the attacker's PvP stagger multiplier, and what a held block lets through; not hits from behind, unblockable hits or what a broken guard lets through. With Souls-like block stamina it divides the stamina cost; an empty bar still breaks the guard. Recommended: {(section == "Shields - Tower Shields" ? "towers hold every attack, kicks and level-3 secondaries included" : section == "Shields - Medium Shields" ? "medium shields also hold heavy hits" : "bucklers hold light and medium hits")}. Server-authoritative when Sync config is On; recommended {DefaultGooShieldPvpBlockBreakThresholdMultiplier(section).ToString("0.###", CultureInfo.InvariantCulture)}, vanilla 1."),
                BindConfig(
                    section,
                    "SoulsLikeBlockBreak",
                    section.Contains("Tower"),
                    $"Souls-like guard break. On: this guard holds every blocked hit until a blocked attack empties your stamina bar, then it breaks and you stagger. The bar is empty at 0, even with Negative stamina On: a block's stamina cost never takes stamina below 0 (blocking never puts stamina into debt) and never lowers a bar that is already below 0, and a block at 0 or below breaks the guard. Off: Valheim's own block break. Server-authoritative when Sync config is On; {(section.Contains("Tower") ? "recommended On, vanilla Off." : "recommended and vanilla Off.")}"),
                BindConfig(
                    section,
                    "SoulsLikeBlockStaminaMode",
                    section.Contains("Tower"),
                    "If true, block stamina cost with this shield uses the configured Souls-like formula. This replaces Valheim's vanilla block stamina formula for this shield."),
                BindConfig(
                    section,
                    "SoulsLikeBlockStaminaBaseRate",
                    section == "Shields - Tower Shields"
                        ? GooTowerShieldSoulsLikeBlockStaminaBaseRate
                        : 0.7f,
                    "Base rate used by Souls-like block stamina for this shield. Formula: stamina consumed = stagger damage x max(0, 1 - max(0, base rate + effective block armor / 1000 - 0.05)) / block-break threshold. The recommended settings use 0.6 for tower shields and 0.7 for other shields."),
                BindConfig(
                    section,
                    "KnockbackTakenWhileBlockingMultiplier",
                    section.Contains("Tower")
                        ? 0f
                        : 1f,
                    "Knockback/push-force taken multiplier while this shield successfully blocks. Does not apply when block breaks. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    "MovementModifierPercent",
                    movementDefault,
                    "Equipment movement modifier for this shield type in percent. Recommended default is -3 for shields and -8 for tower shields; 0 leaves vanilla/no extra modifier."),
                BindConfig(
                    section,
                    "BlockingMovementSpeedMultiplier",
                    1f,
                    "Movement speed multiplier while actively blocking with this shield type. 1 is vanilla/no-op."),
                BindConfig(
                    section,
                    "EnableRunningWhileBlocking",
                    !section.Contains("Tower"),
                    "If true, holding Run while actively blocking with this shield type is allowed. Recommended default enables this for bucklers/medium shields and disables it for tower shields."),
                BindConfig(
                    section,
                    "RunningWhileBlockingMovementSpeedMultiplier",
                    section.Contains("Tower")
                        ? 1f
                        : 0.7f,
                    "Extra blocking movement-speed multiplier while holding Run and actively blocking with this shield type. Recommended default is 0.7x for bucklers/medium shields and unused/1x for tower shields because tower-shield run-blocking is disabled."));
        }

        /// <summary>
        /// Builds the PvpParryStaggerTakenMultiplier description from the same default the entry is
        /// bound with, so the stated recommendation matches the actual default.
        /// </summary>
        private static string PvpParryStaggerTakenDescription(string section)
        {
            float recommended = DefaultGooPvpParryStaggerTakenMultiplier(section);
            // Mathf.Approximately absorbs float rounding, so a default near 1 yields the combined
            // "recommended and vanilla 1." wording. A default of, say, 1.5 would yield
            // "recommended 1.5, vanilla 1."
            string defaults = Mathf.Approximately(recommended, 1f)
                ? "recommended and vanilla 1."
                : $"recommended {recommended.ToString("0.###", CultureInfo.InvariantCulture)}, vanilla 1.";
            // Matching is on exact section strings; tower shields and any unmatched section get
            // the last text, which notes the setting only matters once Can parry is On.
            string effect = section switch
            {
                "Shields - Bucklers" => "PvP only: multiplies the stagger you take from a hit you parry with a buckler: the guard's own stagger and what the parry lets through. 0: a buckler's parry never breaks the guard or staggers you; 1: as much as the same block without the parry. Damage blocked is unchanged; the attacker's PvP can be parried decides what can be parried.",
                "Shields - Medium Shields" => "PvP only: multiplies the stagger you take from a hit you parry with a medium shield: the guard's own stagger and what the parry lets through. 1.5 offsets the parry's 1.5x block power, so a parry takes about the stagger of a normal block; 0: a parry never breaks the guard or staggers you. Damage blocked is unchanged.",
                _ => "PvP only: multiplies the stagger you take from a hit you parry with this shield type: the guard's own stagger and what the parry lets through. Tower shields cannot parry, so it changes nothing unless Can parry is On. Damage blocked is unchanged."
            };
            // The Souls-like sentence and the defaults clause are appended to every variant.
            return effect + $" A Souls-like guard ignores it. Server-authoritative when Sync config is On; {defaults}";
        }

        /// <summary>
        /// Builds the PvpBlockArmorMultiplier description. The tower check is an exact match, so
        /// only "Shields - Tower Shields" gets the tower wording and extra sentence.
        /// </summary>
        private static string ShieldPvpBlockArmorDescription(string section)
        {
            float recommended = DefaultGooShieldPvpBlockArmorMultiplier(section);
            bool tower = section == "Shields - Tower Shields";
            // The tower-only recommendation sentence is fixed text. The closing defaults clause
            // below is formatted from DefaultGooShieldPvpBlockArmorMultiplier.
            string effect = "PvP only: multiplies "
                + (tower ? "tower shields'" : "this shield type's")
                + " Block Armor against another player's hits, on top of Block armor multiplier; the tooltip is unchanged. More block armor lets less of a blocked hit's damage through, puts less stagger on the guard and, with Souls-like block stamina, lowers each block's stamina cost."
                + (tower ? " Recommended 1.5 so tower shields hold every attack from a full stamina bar, the strongest lightning weapons included." : string.Empty);
            // Same rounding-tolerant rule as the parry description: a default close to 1 merges
            // recommended and vanilla into one phrase.
            string defaults = Mathf.Approximately(recommended, 1f)
                ? "recommended and vanilla 1."
                : $"recommended {recommended.ToString("0.###", CultureInfo.InvariantCulture)}, vanilla 1.";
            return $"{effect} Server-authoritative when Sync config is On; {defaults}";
        }
    }
}
