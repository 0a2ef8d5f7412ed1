/*
 * Groups the plugin's BepInEx config entries into small holder classes for blocked-hit damage by
 * type, weapon blocking, shield and staff blocking, staff summons, summon PvP tuning and the
 * active staff shield. GooAttackDefenseRow is the exception: it holds plain values rather than
 * config entries. Each entry holder receives already-bound ConfigEntry objects through its
 * constructor and exposes them as get-only properties. It reads no values and binds nothing
 * itself. Because the entries themselves are kept, code that reads an entry's Value later sees the
 * current setting, not a snapshot taken when the holder was built.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Holds eleven float entries, one for each damage category named by its properties.
        /// </summary>
        internal sealed class BlockedHitDamageTakenConfig
        {
            /// <summary>
            /// Every parameter has the same type, so passing two categories in the wrong order
            /// still compiles and silently swaps their settings; callers must keep exactly this
            /// order. No argument is checked for null: a null entry is stored as is and only fails
            /// when a caller dereferences that property.
            /// </summary>
            public BlockedHitDamageTakenConfig(
                ConfigEntry<float> generic,
                ConfigEntry<float> blunt,
                ConfigEntry<float> slash,
                ConfigEntry<float> pierce,
                ConfigEntry<float> chop,
                ConfigEntry<float> pickaxe,
                ConfigEntry<float> fire,
                ConfigEntry<float> frost,
                ConfigEntry<float> lightning,
                ConfigEntry<float> poison,
                ConfigEntry<float> spirit)
            {
                // Each argument maps one to one onto the property of the same name, and the
                // get-only properties can be set only here, so the holder never changes after
                // construction.
                Generic = generic;
                Blunt = blunt;
                Slash = slash;
                Pierce = pierce;
                Chop = chop;
                Pickaxe = pickaxe;
                Fire = fire;
                Frost = frost;
                Lightning = lightning;
                Poison = poison;
                Spirit = spirit;
            }

            /// <summary>
            /// The reference to each entry is fixed, but the entry's Value can still change
            /// whenever the config changes.
            /// </summary>
            public ConfigEntry<float> Generic { get; }
            public ConfigEntry<float> Blunt { get; }
            public ConfigEntry<float> Slash { get; }
            public ConfigEntry<float> Pierce { get; }
            public ConfigEntry<float> Chop { get; }
            public ConfigEntry<float> Pickaxe { get; }
            public ConfigEntry<float> Fire { get; }
            public ConfigEntry<float> Frost { get; }
            public ConfigEntry<float> Lightning { get; }
            public ConfigEntry<float> Poison { get; }
            public ConfigEntry<float> Spirit { get; }
        }

        /// <summary>
        /// Holds the blocking options for weapons: the parry switch, the parry and PvP multipliers,
        /// the SoulsLike block-break and stamina entries, knockback while blocking, and the
        /// blocking and running-while-blocking movement speeds. Unlike the shield and staff
        /// holders, it has no block armor, block force, adrenaline, stamina consumption, stamina
        /// regen or non-PvP block break threshold entry.
        /// </summary>
        internal sealed class WeaponBlockExtraConfig
        {
            /// <summary>
            /// Takes thirteen bool and float entries. The five consecutive floats from
            /// parryBonusMultiplier to pvpBlockBreakThresholdMultiplier can be transposed without a
            /// compile error, so callers must follow this exact order.
            /// </summary>
            public WeaponBlockExtraConfig(
                ConfigEntry<bool> canParry,
                ConfigEntry<float> parryBonusMultiplier,
                ConfigEntry<float> parryWindowTimeMultiplier,
                ConfigEntry<float> pvpParryBonusMultiplier,
                ConfigEntry<float> pvpBlockForceMultiplier,
                ConfigEntry<float> pvpBlockBreakThresholdMultiplier,
                ConfigEntry<bool> soulsLikeBlockBreak,
                ConfigEntry<bool> soulsLikeBlockStaminaMode,
                ConfigEntry<float> soulsLikeBlockStaminaBaseRate,
                ConfigEntry<float> knockbackTakenWhileBlockingMultiplier,
                ConfigEntry<float> blockingMovementSpeedMultiplier,
                ConfigEntry<bool> enableRunningWhileBlocking,
                ConfigEntry<float> runningWhileBlockingMovementSpeedMultiplier)
            {
                // Each argument is copied one to one, with no defaults, validation or clamping, so
                // the holder applies no range of its own to any setting.
                CanParry = canParry;
                ParryBonusMultiplier = parryBonusMultiplier;
                ParryWindowTimeMultiplier = parryWindowTimeMultiplier;
                PvpParryBonusMultiplier = pvpParryBonusMultiplier;
                PvpBlockForceMultiplier = pvpBlockForceMultiplier;
                PvpBlockBreakThresholdMultiplier = pvpBlockBreakThresholdMultiplier;
                SoulsLikeBlockBreak = soulsLikeBlockBreak;
                SoulsLikeBlockStaminaMode = soulsLikeBlockStaminaMode;
                SoulsLikeBlockStaminaBaseRate = soulsLikeBlockStaminaBaseRate;
                KnockbackTakenWhileBlockingMultiplier = knockbackTakenWhileBlockingMultiplier;
                BlockingMovementSpeedMultiplier = blockingMovementSpeedMultiplier;
                EnableRunningWhileBlocking = enableRunningWhileBlocking;
                RunningWhileBlockingMovementSpeedMultiplier = runningWhileBlockingMovementSpeedMultiplier;
            }

            public ConfigEntry<bool> CanParry { get; }
            public ConfigEntry<float> ParryBonusMultiplier { get; }
            public ConfigEntry<float> ParryWindowTimeMultiplier { get; }
            public ConfigEntry<float> PvpParryBonusMultiplier { get; }
            public ConfigEntry<float> PvpBlockForceMultiplier { get; }
            public ConfigEntry<float> PvpBlockBreakThresholdMultiplier { get; }
            public ConfigEntry<bool> SoulsLikeBlockBreak { get; }
            public ConfigEntry<bool> SoulsLikeBlockStaminaMode { get; }
            public ConfigEntry<float> SoulsLikeBlockStaminaBaseRate { get; }
            public ConfigEntry<float> KnockbackTakenWhileBlockingMultiplier { get; }
            public ConfigEntry<float> BlockingMovementSpeedMultiplier { get; }
            public ConfigEntry<bool> EnableRunningWhileBlocking { get; }
            public ConfigEntry<float> RunningWhileBlockingMovementSpeedMultiplier { get; }
        }

        /// <summary>
        /// Holds the shield-type blocking options and is the widest holder here. It carries both
        /// normal and PvP versions of block armor, block force, parry bonus and block break
        /// threshold. It also carries adrenaline on parry, stamina use and regen while blocking,
        /// PvP parry stagger taken, and a percent movement modifier next to the blocking speed
        /// multipliers.
        /// </summary>
        internal sealed class ShieldTypeBlockConfig
        {
            /// <summary>
            /// Takes twenty-two parameters, eighteen of them float entries. Normal and PvP
            /// multipliers differ only by the Pvp prefix, so a transposed pair compiles and
            /// silently applies one mode's value in the other.
            /// </summary>
            public ShieldTypeBlockConfig(
                ConfigEntry<bool> canParry,
                ConfigEntry<float> blockArmorMultiplier,
                ConfigEntry<float> blockForceMultiplier,
                ConfigEntry<float> parryBonusMultiplier,
                ConfigEntry<float> parryWindowTimeMultiplier,
                ConfigEntry<float> parryAdrenalineMultiplier,
                ConfigEntry<float> blockStaminaConsumptionRate,
                ConfigEntry<float> blockingStaminaRegenMultiplier,
                ConfigEntry<float> blockBreakThresholdMultiplier,
                ConfigEntry<float> pvpBlockArmorMultiplier,
                ConfigEntry<float> pvpBlockForceMultiplier,
                ConfigEntry<float> pvpParryBonusMultiplier,
                ConfigEntry<float> pvpParryStaggerTakenMultiplier,
                ConfigEntry<float> pvpBlockBreakThresholdMultiplier,
                ConfigEntry<bool> soulsLikeBlockBreak,
                ConfigEntry<bool> soulsLikeBlockStaminaMode,
                ConfigEntry<float> soulsLikeBlockStaminaBaseRate,
                ConfigEntry<float> knockbackTakenWhileBlockingMultiplier,
                ConfigEntry<float> movementModifierPercent,
                ConfigEntry<float> blockingMovementSpeedMultiplier,
                ConfigEntry<bool> enableRunningWhileBlocking,
                ConfigEntry<float> runningWhileBlockingMovementSpeedMultiplier)
            {
                CanParry = canParry;
                BlockArmorMultiplier = blockArmorMultiplier;
                BlockForceMultiplier = blockForceMultiplier;
                ParryBonusMultiplier = parryBonusMultiplier;
                ParryWindowTimeMultiplier = parryWindowTimeMultiplier;
                ParryAdrenalineMultiplier = parryAdrenalineMultiplier;
                BlockStaminaConsumptionRate = blockStaminaConsumptionRate;
                BlockingStaminaRegenMultiplier = blockingStaminaRegenMultiplier;
                BlockBreakThresholdMultiplier = blockBreakThresholdMultiplier;
                PvpBlockArmorMultiplier = pvpBlockArmorMultiplier;
                PvpBlockForceMultiplier = pvpBlockForceMultiplier;
                PvpParryBonusMultiplier = pvpParryBonusMultiplier;
                // PvpParryStaggerTakenMultiplier exists only on this holder; the staff holder has
                // no matching entry.
                PvpParryStaggerTakenMultiplier = pvpParryStaggerTakenMultiplier;
                PvpBlockBreakThresholdMultiplier = pvpBlockBreakThresholdMultiplier;
                SoulsLikeBlockBreak = soulsLikeBlockBreak;
                SoulsLikeBlockStaminaMode = soulsLikeBlockStaminaMode;
                SoulsLikeBlockStaminaBaseRate = soulsLikeBlockStaminaBaseRate;
                KnockbackTakenWhileBlockingMultiplier = knockbackTakenWhileBlockingMultiplier;
                // MovementModifierPercent is named as a percent, while the entry beside it is
                // named as a multiplier. Both are stored untouched, so any conversion between the
                // two scales is left to the code that reads them.
                MovementModifierPercent = movementModifierPercent;
                BlockingMovementSpeedMultiplier = blockingMovementSpeedMultiplier;
                EnableRunningWhileBlocking = enableRunningWhileBlocking;
                RunningWhileBlockingMovementSpeedMultiplier = runningWhileBlockingMovementSpeedMultiplier;
            }

            public ConfigEntry<bool> CanParry { get; }
            public ConfigEntry<float> BlockArmorMultiplier { get; }
            public ConfigEntry<float> BlockForceMultiplier { get; }
            public ConfigEntry<float> ParryBonusMultiplier { get; }
            public ConfigEntry<float> ParryWindowTimeMultiplier { get; }
            public ConfigEntry<float> ParryAdrenalineMultiplier { get; }
            public ConfigEntry<float> BlockStaminaConsumptionRate { get; }
            public ConfigEntry<float> BlockingStaminaRegenMultiplier { get; }
            public ConfigEntry<float> BlockBreakThresholdMultiplier { get; }
            public ConfigEntry<float> PvpBlockArmorMultiplier { get; }
            public ConfigEntry<float> PvpBlockForceMultiplier { get; }
            public ConfigEntry<float> PvpParryBonusMultiplier { get; }
            public ConfigEntry<float> PvpParryStaggerTakenMultiplier { get; }
            public ConfigEntry<float> PvpBlockBreakThresholdMultiplier { get; }
            public ConfigEntry<bool> SoulsLikeBlockBreak { get; }
            public ConfigEntry<bool> SoulsLikeBlockStaminaMode { get; }
            public ConfigEntry<float> SoulsLikeBlockStaminaBaseRate { get; }
            public ConfigEntry<float> KnockbackTakenWhileBlockingMultiplier { get; }
            public ConfigEntry<float> MovementModifierPercent { get; }
            public ConfigEntry<float> BlockingMovementSpeedMultiplier { get; }
            public ConfigEntry<bool> EnableRunningWhileBlocking { get; }
            public ConfigEntry<float> RunningWhileBlockingMovementSpeedMultiplier { get; }
        }

        /// <summary>
        /// Holds the staff blocking options: the same block, parry, PvP and SoulsLike entries as
        /// the shield holder. It lacks PvP parry stagger taken, the percent movement modifier and
        /// the blocking movement speed multiplier, and adds attack movement and attack rotation
        /// entries.
        /// </summary>
        internal sealed class StaffBlockConfig
        {
            /// <summary>
            /// Takes twenty-one parameters, with attackMovementModifier and attackRotationFactor
            /// last, after the running-while-blocking pair. A call adapted from the shield
            /// constructor must drop three arguments and append these two.
            /// </summary>
            public StaffBlockConfig(
                ConfigEntry<bool> canParry,
                ConfigEntry<float> blockArmorMultiplier,
                ConfigEntry<float> blockForceMultiplier,
                ConfigEntry<float> parryBonusMultiplier,
                ConfigEntry<float> parryWindowTimeMultiplier,
                ConfigEntry<float> parryAdrenalineMultiplier,
                ConfigEntry<float> blockStaminaConsumptionRate,
                ConfigEntry<float> blockingStaminaRegenMultiplier,
                ConfigEntry<float> blockBreakThresholdMultiplier,
                ConfigEntry<float> pvpBlockArmorMultiplier,
                ConfigEntry<float> pvpBlockForceMultiplier,
                ConfigEntry<float> pvpParryBonusMultiplier,
                ConfigEntry<float> pvpBlockBreakThresholdMultiplier,
                ConfigEntry<bool> soulsLikeBlockBreak,
                ConfigEntry<bool> soulsLikeBlockStaminaMode,
                ConfigEntry<float> soulsLikeBlockStaminaBaseRate,
                ConfigEntry<float> knockbackTakenWhileBlockingMultiplier,
                ConfigEntry<bool> enableRunningWhileBlocking,
                ConfigEntry<float> runningWhileBlockingMovementSpeedMultiplier,
                ConfigEntry<float> attackMovementModifier,
                ConfigEntry<float> attackRotationFactor)
            {
                CanParry = canParry;
                BlockArmorMultiplier = blockArmorMultiplier;
                BlockForceMultiplier = blockForceMultiplier;
                ParryBonusMultiplier = parryBonusMultiplier;
                ParryWindowTimeMultiplier = parryWindowTimeMultiplier;
                ParryAdrenalineMultiplier = parryAdrenalineMultiplier;
                BlockStaminaConsumptionRate = blockStaminaConsumptionRate;
                BlockingStaminaRegenMultiplier = blockingStaminaRegenMultiplier;
                BlockBreakThresholdMultiplier = blockBreakThresholdMultiplier;
                PvpBlockArmorMultiplier = pvpBlockArmorMultiplier;
                PvpBlockForceMultiplier = pvpBlockForceMultiplier;
                PvpParryBonusMultiplier = pvpParryBonusMultiplier;
                PvpBlockBreakThresholdMultiplier = pvpBlockBreakThresholdMultiplier;
                SoulsLikeBlockBreak = soulsLikeBlockBreak;
                SoulsLikeBlockStaminaMode = soulsLikeBlockStaminaMode;
                SoulsLikeBlockStaminaBaseRate = soulsLikeBlockStaminaBaseRate;
                KnockbackTakenWhileBlockingMultiplier = knockbackTakenWhileBlockingMultiplier;
                EnableRunningWhileBlocking = enableRunningWhileBlocking;
                RunningWhileBlockingMovementSpeedMultiplier = runningWhileBlockingMovementSpeedMultiplier;
                AttackMovementModifier = attackMovementModifier;
                AttackRotationFactor = attackRotationFactor;
            }

            public ConfigEntry<bool> CanParry { get; }
            public ConfigEntry<float> BlockArmorMultiplier { get; }
            public ConfigEntry<float> BlockForceMultiplier { get; }
            public ConfigEntry<float> ParryBonusMultiplier { get; }
            public ConfigEntry<float> ParryWindowTimeMultiplier { get; }
            public ConfigEntry<float> ParryAdrenalineMultiplier { get; }
            public ConfigEntry<float> BlockStaminaConsumptionRate { get; }
            public ConfigEntry<float> BlockingStaminaRegenMultiplier { get; }
            public ConfigEntry<float> BlockBreakThresholdMultiplier { get; }
            public ConfigEntry<float> PvpBlockArmorMultiplier { get; }
            public ConfigEntry<float> PvpBlockForceMultiplier { get; }
            public ConfigEntry<float> PvpParryBonusMultiplier { get; }
            public ConfigEntry<float> PvpBlockBreakThresholdMultiplier { get; }
            public ConfigEntry<bool> SoulsLikeBlockBreak { get; }
            public ConfigEntry<bool> SoulsLikeBlockStaminaMode { get; }
            public ConfigEntry<float> SoulsLikeBlockStaminaBaseRate { get; }
            public ConfigEntry<float> KnockbackTakenWhileBlockingMultiplier { get; }
            public ConfigEntry<bool> EnableRunningWhileBlocking { get; }
            public ConfigEntry<float> RunningWhileBlockingMovementSpeedMultiplier { get; }
            public ConfigEntry<float> AttackMovementModifier { get; }
            public ConfigEntry<float> AttackRotationFactor { get; }
        }

        /// <summary>
        /// Holds the staff summon options: a PvP targeting switch, size, attack speed and health
        /// multipliers, a health consumption rate, and three integer entries for the level and the
        /// summon cap terms.
        /// </summary>
        internal sealed class StaffSummonConfig
        {
            /// <summary>
            /// Mixing bool, float and int entries means many argument swaps fail to compile. Swaps
            /// within the floats (size, attack speed, health, health consumption) or within the
            /// ints (level, base cap, cap per item level) still compile silently.
            /// </summary>
            public StaffSummonConfig(
                ConfigEntry<bool> attackPlayersInPvp,
                ConfigEntry<float> sizeMultiplier,
                ConfigEntry<float> attackSpeedMultiplier,
                ConfigEntry<int> level,
                ConfigEntry<float> healthMultiplier,
                ConfigEntry<float> healthConsumptionRate,
                ConfigEntry<int> baseSummonCap,
                ConfigEntry<int> summonCapPerItemLevel)
            {
                AttackPlayersInPvp = attackPlayersInPvp;
                SizeMultiplier = sizeMultiplier;
                AttackSpeedMultiplier = attackSpeedMultiplier;
                Level = level;
                HealthMultiplier = healthMultiplier;
                HealthConsumptionRate = healthConsumptionRate;
                BaseSummonCap = baseSummonCap;
                SummonCapPerItemLevel = summonCapPerItemLevel;
            }

            public ConfigEntry<bool> AttackPlayersInPvp { get; }
            public ConfigEntry<float> SizeMultiplier { get; }
            public ConfigEntry<float> AttackSpeedMultiplier { get; }
            /// <summary>
            /// Level, BaseSummonCap and SummonCapPerItemLevel are int entries, so they hold whole
            /// numbers only; this holder does not combine them into a cap.
            /// </summary>
            public ConfigEntry<int> Level { get; }
            public ConfigEntry<float> HealthMultiplier { get; }
            public ConfigEntry<float> HealthConsumptionRate { get; }
            public ConfigEntry<int> BaseSummonCap { get; }
            public ConfigEntry<int> SummonCapPerItemLevel { get; }
        }

        /// <summary>
        /// Holds three float entries for summons in PvP: damage dealt, damage taken and stagger
        /// multipliers, kept apart from the general summon holder.
        /// </summary>
        internal sealed class StaffSummonPvpConfig
        {
            public StaffSummonPvpConfig(
                ConfigEntry<float> damageMultiplier,
                ConfigEntry<float> damageTakenMultiplier,
                ConfigEntry<float> staggerMultiplier)
            {
                // All three parameters are float entries, so the order damage, damage taken,
                // stagger must be matched exactly.
                DamageMultiplier = damageMultiplier;
                DamageTakenMultiplier = damageTakenMultiplier;
                StaggerMultiplier = staggerMultiplier;
            }

            public ConfigEntry<float> DamageMultiplier { get; }
            public ConfigEntry<float> DamageTakenMultiplier { get; }
            public ConfigEntry<float> StaggerMultiplier { get; }
        }

        internal sealed partial class StaffShieldActiveConfig
        {
            /// <summary>
            /// These are get-only auto-properties of a partial class, so they can be assigned only
            /// in a constructor or initializer of this class and are fixed once an instance is
            /// built. Each PvP mitigation entry sits beside its non-PvP counterpart for stagger and
            /// knockback.
            /// </summary>
            public ConfigEntry<float> HealthConsumptionRate { get; }
            public ConfigEntry<float> StaggerMitigationMultiplier { get; }
            public ConfigEntry<float> PvpStaggerMitigationMultiplier { get; }
            public ConfigEntry<float> KnockbackMitigationMultiplier { get; }
            public ConfigEntry<float> PvpKnockbackMitigationMultiplier { get; }
            public ConfigEntry<float> ActiveParryBonusMultiplier { get; }
        }

        /// <summary>
        /// An immutable value row of plain numbers rather than config entries: a hyper armor mode,
        /// damage, stagger and knockback taken values, and a counter flag. As a readonly struct it
        /// is copied on assignment and cannot be changed after construction, so a copy handed to
        /// other code cannot alter the original.
        /// </summary>
        private readonly struct GooAttackDefenseRow
        {
            /// <summary>
            /// The floats are stored as given, with no clamping. A default instance has the zero
            /// value of Mode, 0 for all three floats, and Counter false.
            /// </summary>
            public GooAttackDefenseRow(
                HyperArmorMode mode,
                float damageTaken,
                float staggerTaken,
                float knockbackTaken,
                bool counter)
            {
                Mode = mode;
                DamageTaken = damageTaken;
                StaggerTaken = staggerTaken;
                KnockbackTaken = knockbackTaken;
                Counter = counter;
            }

            public readonly HyperArmorMode Mode;
            public readonly float DamageTaken;
            public readonly float StaggerTaken;
            public readonly float KnockbackTaken;
            public readonly bool Counter;
        }
    }
}
