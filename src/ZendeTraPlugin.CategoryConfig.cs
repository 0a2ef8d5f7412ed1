/*
 * Bundles the plugin's jump-attack settings and its per-weapon-category settings, and exposes read
 * accessors that apply a feature gate before using a configured value. The two constructors only
 * copy their arguments into properties, so both types are passive holders that are filled once and
 * then read. Each CategoryConfig getter first asks IsStoredFeatureApplied for its category and one
 * feature group, or asks IsStoredAnimationFeatureApplied for animation speeds. When the gate is
 * false, the getter returns a fixed fallback and does not read the setting. Per-role values come
 * from RoleSettings.Get(role), while base damage and the blocking values are single Settings
 * shared by every attack role. Each getter reads .Value at the moment it is called and keeps no
 * copy.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        internal sealed partial class JumpAttackConfig
        {
            /// <summary>
            /// Takes the jump attack's settings as raw BepInEx ConfigEntry objects, unlike
            /// CategoryConfig, which takes Setting and RoleSettings wrappers. Because every
            /// parameter is positional and many share the type ConfigEntry&lt;float&gt;, swapping
            /// two arguments at a call site still compiles but silently wires the wrong option. The
            /// body only assigns and performs no validation or null checks, so any bad value
            /// reaches whatever code reads these properties later.
            /// </summary>
            public JumpAttackConfig(
                ConfigEntry<bool> enabled,
                JumpAttackUsedSetting usedAttack,
                ConfigEntry<float> damageMultiplier,
                ConfigEntry<float> staggerMultiplier,
                ConfigEntry<float> staminaRateMultiplier,
                ConfigEntry<float> animationSpeedMultiplier,
                ConfigEntry<float> recoveryAnimationSpeedMultiplier,
                ConfigEntry<BlockCancelMode> blockCancelMode,
                ConfigEntry<float> blockCancelAnimationSpeedMultiplier,
                ConfigEntry<HyperArmorMode> hyperArmorMode,
                ConfigEntry<float> damageTakenMultiplier,
                ConfigEntry<float> staggerTakenMultiplier,
                ConfigEntry<float> knockbackTakenMultiplier,
                ConfigEntry<float> pvpDamageTakenMultiplier,
                ConfigEntry<float> pvpStaggerTakenMultiplier,
                ConfigEntry<float> pvpKnockbackTakenMultiplier,
                ConfigEntry<bool> counterDamageEnabled,
                ConfigEntry<float> counterDamageMultiplier,
                ConfigEntry<float> pvpCounterDamageMultiplier,
                ConfigEntry<float> hitStopDurationMultiplier,
                ConfigEntry<float> pvpHitStopDurationMultiplier,
                ConfigEntry<float> chopDamageMultiplier,
                ConfigEntry<float> pickaxeDamageMultiplier,
                ConfigEntry<float> backstabDamageMultiplier,
                ConfigEntry<float> movementSpeedMultiplier,
                ConfigEntry<AttackMovementApplicationMode> movementApplicationMode,
                ConfigEntry<float> rotationFactor,
                ConfigEntry<bool> lockRotationAfterAttackTrigger,
                ConfigEntry<float> pvpDamageMultiplier,
                ConfigEntry<float> pvpStaggerMultiplier,
                ConfigEntry<bool> pvpCanBeParried,
                ConfigEntry<float> pvpStaggerDurationSeconds,
                ConfigEntry<float> pvpKnockbackForceMultiplier,
                ConfigEntry<float> knockbackForceMultiplier,
                ConfigEntry<float> adrenalineMultiplier,
                ConfigEntry<float> lungeDistanceMultiplier,
                ConfigEntry<LungeApplicationMode> lungeApplicationMode,
                ConfigEntry<float> startNoiseMultiplier,
                ConfigEntry<float> hitNoiseMultiplier,
                ConfigEntry<float> rangeMultiplier,
                ConfigEntry<float> rayWidthMultiplier,
                ConfigEntry<float> hitboxHeightMultiplier,
                ConfigEntry<float> offsetMultiplier,
                ConfigEntry<AttackHitboxType> hitboxType,
                ConfigEntry<float> angleMultiplier,
                ConfigEntry<AttackMultiTargetDamagePenaltyMode> multiTargetDamagePenalty)
            {
                // The entries themselves are stored, not their current values, so later reads of
                // .Value see edits made to the config after construction.
                Enabled = enabled;
                // usedAttack is the only argument of type JumpAttackUsedSetting rather than a
                // ConfigEntry, so it is stored as given without being wrapped.
                UsedAttack = usedAttack;
                DamageMultiplier = damageMultiplier;
                StaggerMultiplier = staggerMultiplier;
                StaminaRateMultiplier = staminaRateMultiplier;
                AnimationSpeedMultiplier = animationSpeedMultiplier;
                RecoveryAnimationSpeedMultiplier = recoveryAnimationSpeedMultiplier;
                // The block-cancel mode and its animation-speed multiplier are stored side by
                // side, and code that reads the multiplier would normally consult the mode as
                // well.
                BlockCancelMode = blockCancelMode;
                BlockCancelAnimationSpeedMultiplier = blockCancelAnimationSpeedMultiplier;
                // The hyper-armor mode is followed by three damage/stagger/knockback-taken
                // multipliers and their PvP counterparts, which together describe how the jumping
                // attacker takes hits.
                HyperArmorMode = hyperArmorMode;
                DamageTakenMultiplier = damageTakenMultiplier;
                StaggerTakenMultiplier = staggerTakenMultiplier;
                KnockbackTakenMultiplier = knockbackTakenMultiplier;
                PvpDamageTakenMultiplier = pvpDamageTakenMultiplier;
                PvpStaggerTakenMultiplier = pvpStaggerTakenMultiplier;
                PvpKnockbackTakenMultiplier = pvpKnockbackTakenMultiplier;
                // The counter-damage switch is kept separate from its PvE and PvP multipliers, so
                // turning the switch off leaves the stored multipliers unchanged.
                CounterDamageEnabled = counterDamageEnabled;
                CounterDamageMultiplier = counterDamageMultiplier;
                PvpCounterDamageMultiplier = pvpCounterDamageMultiplier;
                HitStopDurationMultiplier = hitStopDurationMultiplier;
                PvpHitStopDurationMultiplier = pvpHitStopDurationMultiplier;
                ChopDamageMultiplier = chopDamageMultiplier;
                PickaxeDamageMultiplier = pickaxeDamageMultiplier;
                BackstabDamageMultiplier = backstabDamageMultiplier;
                MovementSpeedMultiplier = movementSpeedMultiplier;
                MovementApplicationMode = movementApplicationMode;
                // RotationFactor is stored unclamped here. CategoryConfig.GetAttackRotationFactor
                // sanitises negatives, but this holder does nothing of the kind for jump attacks.
                RotationFactor = rotationFactor;
                LockRotationAfterAttackTrigger = lockRotationAfterAttackTrigger;
                PvpDamageMultiplier = pvpDamageMultiplier;
                PvpStaggerMultiplier = pvpStaggerMultiplier;
                PvpCanBeParried = pvpCanBeParried;
                PvpStaggerDurationSeconds = pvpStaggerDurationSeconds;
                PvpKnockbackForceMultiplier = pvpKnockbackForceMultiplier;
                KnockbackForceMultiplier = knockbackForceMultiplier;
                AdrenalineMultiplier = adrenalineMultiplier;
                LungeDistanceMultiplier = lungeDistanceMultiplier;
                LungeApplicationMode = lungeApplicationMode;
                StartNoiseMultiplier = startNoiseMultiplier;
                HitNoiseMultiplier = hitNoiseMultiplier;
                RangeMultiplier = rangeMultiplier;
                RayWidthMultiplier = rayWidthMultiplier;
                HitboxHeightMultiplier = hitboxHeightMultiplier;
                OffsetMultiplier = offsetMultiplier;
                HitboxType = hitboxType;
                AngleMultiplier = angleMultiplier;
                MultiTargetDamagePenalty = multiTargetDamagePenalty;
            }
        }

        internal sealed partial class CategoryConfig
        {
            /// <summary>
            /// Takes one weapon category plus its settings. Most parameters are RoleSettings,
            /// holding a separate Setting per AttackRole, while base damage and the block-related
            /// values are single Settings that apply to the whole category. The parameter order
            /// differs from the property order, and several parameter names differ from the
            /// property they fill, so callers must follow this signature exactly.
            /// </summary>
            public CategoryConfig(
                WeaponCategory category,
                Setting<float> baseDamageMultiplier,
                RoleSettings<StaggerApplicationMode> staggerMode,
                RoleSettings<float> staggerPowerValue,
                RoleSettings<float> damageToStaggeredEnemyMultiplier,
                RoleSettings<HyperArmorMode> hyperArmorMode,
                RoleSettings<float> damageTakenMultiplier,
                RoleSettings<float> staggerTakenMultiplier,
                RoleSettings<float> knockbackTakenMultiplier,
                RoleSettings<float> pvpDamageTakenMultiplierDuringHyperArmor,
                RoleSettings<float> pvpStaggerTakenMultiplierDuringHyperArmor,
                RoleSettings<float> pvpKnockbackTakenMultiplierDuringHyperArmor,
                RoleSettings<float> hitStopDurationMultiplier,
                RoleSettings<float> pvpHitStopDurationMultiplier,
                RoleSettings<bool> counterDamageEnabled,
                RoleSettings<float> counterDamageMultiplier,
                RoleSettings<float> pvpCounterDamageMultiplier,
                RoleSettings<float> damageRateMultiplier,
                RoleSettings<float> chopDamageMultiplier,
                RoleSettings<float> pickaxeDamageMultiplier,
                RoleSettings<float> airborneDamageMultiplier,
                RoleSettings<float> airborneStaggerMultiplier,
                RoleSettings<float> airborneRotationFactor,
                RoleSettings<float> staminaRateMultiplier,
                RoleSettings<float> eitrRateMultiplier,
                RoleSettings<float> attackMovementSpeedMultiplier,
                RoleSettings<AttackMovementApplicationMode> attackMovementApplicationMode,
                RoleSettings<float> lungeDistanceMultiplier,
                RoleSettings<LungeApplicationMode> lungeApplicationMode,
                RoleSettings<float> attackAnimationSpeedMultiplier,
                RoleSettings<float> recoveryAnimationSpeedMultiplier,
                RoleSettings<float> attackRotationFactor,
                RoleSettings<bool> lockRotationAfterAttackTrigger,
                RoleSettings<float> adrenalineMultiplier,
                RoleSettings<float> pvpDamageMultiplier,
                RoleSettings<float> pvpStaggerMultiplier,
                RoleSettings<bool> pvpCanBeParried,
                RoleSettings<float> pvpStaggerDurationSeconds,
                RoleSettings<float> pvpKnockbackForceMultiplier,
                RoleSettings<float> knockbackForceMultiplier,
                Setting<float> pvpBlockArmorMultiplier,
                Setting<float> blockPowerMultiplier,
                Setting<float> deflectionForceMultiplier,
                Setting<float> blockStaminaConsumptionRate,
                Setting<float> blockingStaminaRegenMultiplier,
                Setting<float> blockBreakThresholdMultiplier,
                RoleSettings<BlockCancelMode> blockCancelMode,
                RoleSettings<float> blockCancelAnimationSpeedMultiplier)
            {
                // Category is the key passed to every feature-gate check in the getters, so a
                // wrong category here makes all gates consult the wrong weapon group.
                Category = category;
                BaseDamageMultiplier = baseDamageMultiplier;
                // The stagger mode and stagger power are separate settings, and GetStaggerMode and
                // GetStaggerPowerValue gate them under the same Staggering feature.
                StaggerMode = staggerMode;
                StaggerPowerValue = staggerPowerValue;
                DamageToStaggeredEnemyMultiplier = damageToStaggeredEnemyMultiplier;
                // The hyper-armor group, meaning the mode, the taken multipliers and the PvP taken
                // multipliers, is gated by the HyperArmor feature in the getters below.
                HyperArmorMode = hyperArmorMode;
                DamageTakenMultiplier = damageTakenMultiplier;
                StaggerTakenMultiplier = staggerTakenMultiplier;
                KnockbackTakenMultiplier = knockbackTakenMultiplier;
                PvpDamageTakenMultiplierDuringHyperArmor = pvpDamageTakenMultiplierDuringHyperArmor;
                PvpStaggerTakenMultiplierDuringHyperArmor = pvpStaggerTakenMultiplierDuringHyperArmor;
                PvpKnockbackTakenMultiplierDuringHyperArmor = pvpKnockbackTakenMultiplierDuringHyperArmor;
                HitStopDurationMultiplier = hitStopDurationMultiplier;
                PvpHitStopDurationMultiplier = pvpHitStopDurationMultiplier;
                CounterDamageEnabled = counterDamageEnabled;
                CounterDamageMultiplier = counterDamageMultiplier;
                PvpCounterDamageMultiplier = pvpCounterDamageMultiplier;
                DamageRateMultiplier = damageRateMultiplier;
                ChopDamageMultiplier = chopDamageMultiplier;
                PickaxeDamageMultiplier = pickaxeDamageMultiplier;
                AirborneDamageMultiplier = airborneDamageMultiplier;
                AirborneStaggerMultiplier = airborneStaggerMultiplier;
                AirborneRotationFactor = airborneRotationFactor;
                StaminaRateMultiplier = staminaRateMultiplier;
                EitrRateMultiplier = eitrRateMultiplier;
                // The parameter attackMovementSpeedMultiplier is stored under the name
                // AttackMovementModifier, and GetAttackMovementModifier reads it from there.
                AttackMovementModifier = attackMovementSpeedMultiplier;
                AttackMovementApplicationMode = attackMovementApplicationMode;
                LungeDistanceMultiplier = lungeDistanceMultiplier;
                LungeApplicationMode = lungeApplicationMode;
                AttackAnimationSpeedMultiplier = attackAnimationSpeedMultiplier;
                RecoveryAnimationSpeedMultiplier = recoveryAnimationSpeedMultiplier;
                AttackRotationFactor = attackRotationFactor;
                LockRotationAfterAttackTrigger = lockRotationAfterAttackTrigger;
                AdrenalineMultiplier = adrenalineMultiplier;
                PvpDamageMultiplier = pvpDamageMultiplier;
                PvpStaggerMultiplier = pvpStaggerMultiplier;
                PvpCanBeParried = pvpCanBeParried;
                PvpStaggerDurationSeconds = pvpStaggerDurationSeconds;
                PvpKnockbackForceMultiplier = pvpKnockbackForceMultiplier;
                KnockbackForceMultiplier = knockbackForceMultiplier;
                // The six Setting<float> block values are category-wide. Of them, only stamina
                // consumption, stamina regen and break threshold have gated getters in this class.
                PvpBlockArmorMultiplier = pvpBlockArmorMultiplier;
                // The name changes here: blockPowerMultiplier is stored as BlockArmorMultiplier.
                BlockArmorMultiplier = blockPowerMultiplier;
                // The name changes here as well: deflectionForceMultiplier is stored as
                // BlockForceMultiplier.
                BlockForceMultiplier = deflectionForceMultiplier;
                BlockStaminaConsumptionRate = blockStaminaConsumptionRate;
                BlockingStaminaRegenMultiplier = blockingStaminaRegenMultiplier;
                BlockBreakThresholdMultiplier = blockBreakThresholdMultiplier;
                // Block cancel is per role, unlike the block values above it, because it belongs
                // to the attack being cancelled rather than to the block.
                BlockCancelMode = blockCancelMode;
                BlockCancelAnimationSpeedMultiplier = blockCancelAnimationSpeedMultiplier;
            }

            /// <summary>
            /// These read-only properties return the raw settings without any feature gate. Code
            /// that wants the gated behaviour should call the matching Get method instead.
            /// </summary>
            public Setting<float> BaseDamageMultiplier { get; }
            public RoleSettings<StaggerApplicationMode> StaggerMode { get; }
            public RoleSettings<float> StaggerPowerValue { get; }
            public RoleSettings<float> DamageToStaggeredEnemyMultiplier { get; }
            public RoleSettings<HyperArmorMode> HyperArmorMode { get; }
            public RoleSettings<float> DamageTakenMultiplier { get; }
            public RoleSettings<float> StaggerTakenMultiplier { get; }
            public RoleSettings<float> KnockbackTakenMultiplier { get; }
            public RoleSettings<float> PvpDamageTakenMultiplierDuringHyperArmor { get; }
            public RoleSettings<float> PvpStaggerTakenMultiplierDuringHyperArmor { get; }
            public RoleSettings<float> PvpKnockbackTakenMultiplierDuringHyperArmor { get; }
            public RoleSettings<float> HitStopDurationMultiplier { get; }
            public RoleSettings<float> PvpHitStopDurationMultiplier { get; }
            public RoleSettings<bool> CounterDamageEnabled { get; }
            public RoleSettings<float> CounterDamageMultiplier { get; }
            public RoleSettings<float> PvpCounterDamageMultiplier { get; }
            public RoleSettings<float> DamageRateMultiplier { get; }
            public RoleSettings<float> ChopDamageMultiplier { get; }
            public RoleSettings<float> PickaxeDamageMultiplier { get; }
            public RoleSettings<float> AirborneDamageMultiplier { get; }
            public RoleSettings<float> AirborneStaggerMultiplier { get; }
            public RoleSettings<float> AirborneRotationFactor { get; }
            public RoleSettings<float> StaminaRateMultiplier { get; }
            public RoleSettings<float> EitrRateMultiplier { get; }
            public RoleSettings<float> AttackMovementModifier { get; }
            public RoleSettings<AttackMovementApplicationMode> AttackMovementApplicationMode { get; }
            public RoleSettings<float> LungeDistanceMultiplier { get; }
            public RoleSettings<LungeApplicationMode> LungeApplicationMode { get; }
            public RoleSettings<float> AttackAnimationSpeedMultiplier { get; }
            public RoleSettings<float> RecoveryAnimationSpeedMultiplier { get; }
            public RoleSettings<float> AttackRotationFactor { get; }
            public RoleSettings<bool> LockRotationAfterAttackTrigger { get; }
            public RoleSettings<float> AdrenalineMultiplier { get; }
            public RoleSettings<float> PvpDamageMultiplier { get; }
            public RoleSettings<float> PvpStaggerMultiplier { get; }
            public RoleSettings<bool> PvpCanBeParried { get; }
            public RoleSettings<float> PvpStaggerDurationSeconds { get; }
            public RoleSettings<float> PvpKnockbackForceMultiplier { get; }
            public RoleSettings<float> KnockbackForceMultiplier { get; }
            /// <summary>
            /// These are plain Setting&lt;float&gt; rather than RoleSettings, so they have no
            /// Get(role) and are the same for primary and secondary attacks.
            /// </summary>
            public Setting<float> PvpBlockArmorMultiplier { get; }
            public Setting<float> BlockArmorMultiplier { get; }
            public Setting<float> BlockForceMultiplier { get; }
            public Setting<float> BlockStaminaConsumptionRate { get; }
            public Setting<float> BlockingStaminaRegenMultiplier { get; }
            public Setting<float> BlockBreakThresholdMultiplier { get; }
            public RoleSettings<BlockCancelMode> BlockCancelMode { get; }
            public RoleSettings<float> BlockCancelAnimationSpeedMultiplier { get; }
            /// <summary>
            /// Category stays fixed for the lifetime of the instance, so every gate check made by
            /// this object always uses the same category.
            /// </summary>
            public WeaponCategory Category { get; }
            /// <summary>
            /// These three shortcut properties return the Secondary entry of a RoleSettings
            /// directly. They bypass the feature gates and role selection, exactly like the raw
            /// properties above them.
            /// </summary>
            public Setting<float> SecondaryDamageRateMultiplier => DamageRateMultiplier.Secondary;
            public Setting<float> SecondaryAttackAnimationSpeedMultiplier => AttackAnimationSpeedMultiplier.Secondary;
            public Setting<float> SecondaryAttackRotationFactor => AttackRotationFactor.Secondary;

            /// <summary>
            /// Base damage is one value per category rather than per role, yet it shares the Damage
            /// gate with the per-role damage getters below.
            /// </summary>
            public float GetBaseDamageMultiplier()
            {
                // When the Damage feature is not applied for this category, the result is 1, and
                // BaseDamageMultiplier is never read. When it is applied, the stored value is
                // returned unchanged, for example 1.25 yields 1.25.
                return !IsStoredFeatureApplied(Category, ModFeature.Damage) ? 1f : BaseDamageMultiplier.Value;
            }

            /// <summary>
            /// The three blocking getters share the Blocking gate, so they switch on and off
            /// together and fall back to 1 together.
            /// </summary>
            public float GetBlockStaminaConsumptionRate()
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Blocking) ? 1f : BlockStaminaConsumptionRate.Value;
            }

            public float GetBlockingStaminaRegenMultiplier()
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Blocking) ? 1f : BlockingStaminaRegenMultiplier.Value;
            }

            public float GetBlockBreakThresholdMultiplier()
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Blocking) ? 1f : BlockBreakThresholdMultiplier.Value;
            }

            /// <summary>
            /// Returns an enum rather than a number, so the fallback is a specific mode instead of
            /// 1.
            /// </summary>
            public StaggerApplicationMode GetStaggerMode(AttackRole role)
            {
                // With Staggering not applied, the result is
                // StaggerApplicationMode.MultiplyVanilla, whatever the role's stored mode is.
                return !IsStoredFeatureApplied(Category, ModFeature.Staggering) ? StaggerApplicationMode.MultiplyVanilla : StaggerMode.Get(role).Value;
            }

            public float GetStaggerPowerValue(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Staggering) ? 1f : StaggerPowerValue.Get(role).Value;
            }

            /// <summary>
            /// The enum type is qualified as ZendeTra.HyperArmorMode in the body because the
            /// property HyperArmorMode shadows the type name inside this class.
            /// </summary>
            public HyperArmorMode GetHyperArmorMode(AttackRole role)
            {
                // When the HyperArmor gate is false the result is Off, so any code that decides on
                // hyper armor from this mode treats the attack as having none.
                return !IsStoredFeatureApplied(Category, ModFeature.HyperArmor) ? ZendeTra.HyperArmorMode.Off : HyperArmorMode.Get(role).Value;
            }

            /// <summary>
            /// The three taken multipliers fall back to 1 under the same HyperArmor gate as the
            /// mode, so they stay at 1 whenever GetHyperArmorMode returns Off because of the gate.
            /// </summary>
            public float GetDamageTakenMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HyperArmor) ? 1f : DamageTakenMultiplier.Get(role).Value;
            }

            public float GetStaggerTakenMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HyperArmor) ? 1f : StaggerTakenMultiplier.Get(role).Value;
            }

            public float GetKnockbackTakenMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HyperArmor) ? 1f : KnockbackTakenMultiplier.Get(role).Value;
            }

            /// <summary>
            /// The PvP variants are separate settings but share the HyperArmor gate, so disabling
            /// that feature resets both PvE and PvP taken multipliers to 1.
            /// </summary>
            public float GetPvpDamageTakenMultiplierDuringHyperArmor(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HyperArmor) ? 1f : PvpDamageTakenMultiplierDuringHyperArmor.Get(role).Value;
            }

            public float GetPvpStaggerTakenMultiplierDuringHyperArmor(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HyperArmor) ? 1f : PvpStaggerTakenMultiplierDuringHyperArmor.Get(role).Value;
            }

            public float GetPvpKnockbackTakenMultiplierDuringHyperArmor(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HyperArmor) ? 1f : PvpKnockbackTakenMultiplierDuringHyperArmor.Get(role).Value;
            }

            /// <summary>
            /// The PvE and PvP hit-stop multipliers are both gated by HitStop and fall back to 1.
            /// </summary>
            public float GetHitStopDurationMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HitStop) ? 1f : HitStopDurationMultiplier.Get(role).Value;
            }

            public float GetPvpHitStopDurationMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.HitStop) ? 1f : PvpHitStopDurationMultiplier.Get(role).Value;
            }

            /// <summary>
            /// Returns false when CounterDamage is not applied. Because &amp;&amp; short-circuits,
            /// the role's setting is then not read at all.
            /// </summary>
            public bool GetCounterDamageEnabled(AttackRole role)
            {
                return IsStoredFeatureApplied(Category, ModFeature.CounterDamage) && CounterDamageEnabled.Get(role).Value;
            }

            /// <summary>
            /// The counter multipliers fall back to 1 under the same gate, so with the feature off
            /// they carry the multiplicative identity even though the enabled flag is already
            /// false.
            /// </summary>
            public float GetCounterDamageMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.CounterDamage) ? 1f : CounterDamageMultiplier.Get(role).Value;
            }

            public float GetPvpCounterDamageMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.CounterDamage) ? 1f : PvpCounterDamageMultiplier.Get(role).Value;
            }

            /// <summary>
            /// The per-role damage rate is independent of BaseDamageMultiplier. Both fall back to 1
            /// when Damage is off, so any product of the two is then 1.
            /// </summary>
            public float GetDamageRateMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Damage) ? 1f : DamageRateMultiplier.Get(role).Value;
            }

            /// <summary>
            /// Unlike most getters, the fallback here is not a constant but
            /// DefaultChopDamageMultiplier(Category), so it can differ between weapon categories.
            /// </summary>
            public float GetChopDamageMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Damage) ? DefaultChopDamageMultiplier(Category) : ChopDamageMultiplier.Get(role).Value;
            }

            /// <summary>
            /// The pickaxe fallback likewise depends on the category, through
            /// VanillaPickaxeDamageMultiplier(Category).
            /// </summary>
            public float GetPickaxeDamageMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Damage) ? VanillaPickaxeDamageMultiplier(Category) : PickaxeDamageMultiplier.Get(role).Value;
            }

            /// <summary>
            /// Airborne damage is gated by Damage, whereas airborne stagger below is gated by
            /// Staggering, so the two can be switched independently.
            /// </summary>
            public float GetAirborneDamageMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Damage) ? 1f : AirborneDamageMultiplier.Get(role).Value;
            }

            public float GetAirborneStaggerMultiplier(AttackRole role)
            {
                // Gated by the Staggering feature, so 1 is returned when it is not applied.
                return !IsStoredFeatureApplied(Category, ModFeature.Staggering) ? 1f : AirborneStaggerMultiplier.Get(role).Value;
            }

            /// <summary>
            /// Airborne rotation shares the AttackRotation gate with GetAttackRotationFactor.
            /// Unlike that method, it returns the stored value without clamping negatives.
            /// </summary>
            public float GetAirborneRotationFactor(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.AttackRotation) ? 1f : AirborneRotationFactor.Get(role).Value;
            }

            /// <summary>
            /// Stamina and eitr rates are both gated by the Resources feature and fall back to 1.
            /// </summary>
            public float GetStaminaRateMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Resources) ? 1f : StaminaRateMultiplier.Get(role).Value;
            }

            public float GetEitrRateMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.Resources) ? 1f : EitrRateMultiplier.Get(role).Value;
            }

            /// <summary>
            /// The movement modifier, movement mode, lunge distance and lunge mode all share the
            /// AttackMovement gate, so they enable or disable as one group.
            /// </summary>
            public float GetAttackMovementModifier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.AttackMovement) ? 1f : AttackMovementModifier.Get(role).Value;
            }

            /// <summary>
            /// The fallback mode is FullAnimation. The type is qualified with its namespace because
            /// the property AttackMovementApplicationMode shadows it.
            /// </summary>
            public AttackMovementApplicationMode GetAttackMovementApplicationMode(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.AttackMovement) ? ZendeTra.AttackMovementApplicationMode.FullAnimation : AttackMovementApplicationMode.Get(role).Value;
            }

            public float GetLungeDistanceMultiplier(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.AttackMovement) ? 1f : LungeDistanceMultiplier.Get(role).Value;
            }

            /// <summary>
            /// When AttackMovement is not applied, the fallback mode is BeforeHitbox.
            /// </summary>
            public LungeApplicationMode GetLungeApplicationMode(AttackRole role)
            {
                return !IsStoredFeatureApplied(Category, ModFeature.AttackMovement) ? ZendeTra.LungeApplicationMode.BeforeHitbox : LungeApplicationMode.Get(role).Value;
            }

            /// <summary>
            /// Animation speeds use IsStoredAnimationFeatureApplied, which takes only the category
            /// and no ModFeature, so their gate differs from every other getter here.
            /// </summary>
            public float GetAttackAnimationSpeedMultiplier(AttackRole role)
            {
                return !IsStoredAnimationFeatureApplied(Category) ? 1f : AttackAnimationSpeedMultiplier.Get(role).Value;
            }

            /// <summary>
            /// Recovery speed uses the same animation gate as attack speed, so both fall back to 1
            /// together.
            /// </summary>
            public float GetRecoveryAnimationSpeedMultiplier(AttackRole role)
            {
                return !IsStoredAnimationFeatureApplied(Category) ? 1f : RecoveryAnimationSpeedMultiplier.Get(role).Value;
            }

            /// <summary>
            /// This is the only getter here that post-processes the stored value rather than
            /// returning it as is.
            /// </summary>
            public float GetAttackRotationFactor(AttackRole role)
            {
                // When the gate is false, 1 is returned immediately and the setting is never read.
                if (!IsStoredFeatureApplied(Category, ModFeature.AttackRotation))
                {
                    return 1f;
                }

                // A negative stored value is replaced by 1, and anything else passes through, so
                // -0.5 yields 1, 0 yields 0 and 0.3 yields 0.3. The outer Mathf.Max with 0 keeps
                // the result at or above 0. Get(role) is called twice, once for the test and once
                // for the value.
                return Mathf.Max(0f, AttackRotationFactor.Get(role).Value < 0f ? 1f : AttackRotationFactor.Get(role).Value);
            }
        }
    }
}
