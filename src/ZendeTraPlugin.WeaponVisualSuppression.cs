/*
 * Holds several nested parts of the plugin class, each working from config entries or game
 * objects. A reticle style turns reticle settings into drawing sizes, colors and offsets. A
 * Harmony prefix and postfix around a dodge update keep a queued crossbow-style reload alive
 * through a roll: the prefix saves the matching queue entry in `__state`, and the postfix puts
 * that same entry back if the dodge removed it. Snapshot classes record gear durability, or the
 * enabled and emitting flags of a weapon's particles, trails and lights, so callers can turn those
 * effects off and later write the recorded values back. The config holders only store entries that
 * other code reads.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private readonly partial struct ReticleStyle
        {
            /// <summary>
            /// Builds the style from the config in one pass. Fields that depend on others are set
            /// in order: Bloom first, then the glow values, then Color, then the offsets, Margin
            /// and finally Extent.
            /// </summary>
            internal ReticleStyle(ReticleConfig c)
            {
                Shape = c.Shape.Value;
                Color = c.Color.Value;
                OutlineColor = c.OutlineColor.Value;
                // Bloom needs both the toggle and a glow color entry. Without it, the glow width,
                // strength and hot core are zero and GlowColor falls back to the main color.
                Bloom = (c.Bloom?.Value ?? false) && c.GlowColor != null;
                GlowColor = Bloom ? c.GlowColor.Value : Color;
                GlowWidth = Bloom ? ReticleValue(c.GlowSize) : 0f;
                GlowStrength = Bloom ? ReticleValue(c.GlowStrength) : 0f;
                HotCore = Bloom ? ReticleValue(c.GlowHotCore) : 0f;
                // Color is replaced after GlowColor has been taken, so the glow keeps the
                // unwhitened color. Each channel moves toward white by HotCore and alpha is kept;
                // for example r 0.2 with HotCore 0.25 becomes 0.2 + 0.8 × 0.25 = 0.4.
                Color = new Color(Mathf.Lerp(Color.r, 1f, HotCore), Mathf.Lerp(Color.g, 1f, HotCore), Mathf.Lerp(Color.b, 1f, HotCore), Color.a);
                // Size and DotSize are diameters, so they are halved into radii here and below.
                Radius = ReticleValue(c.Size) * 0.5f;
                Length = ReticleValue(c.Length);
                Thickness = ReticleValue(c.Thickness);
                Gap = ReticleValue(c.Gap);
                DotRadius = ReticleValue(c.DotSize) * 0.5f;
                CenterDot = c.CenterDot.Value;
                TShape = c.TShape.Value;
                // With the outline turned off, OutlineWidth is zero and adds nothing to Margin.
                OutlineWidth = c.Outline.Value ? ReticleValue(c.OutlineWidth) : 0f;
                bool chromatic = c.Chromatic?.Value ?? false;
                Separation = chromatic ? ReticleValue(c.ChromaticSeparation) : 0f;
                Blend = chromatic ? ReticleValue(c.ChromaticOpacity) : 0f;
                // The angle setting is in degrees and is turned into radians with π/180. With
                // chromatic off, the angle, Separation and Blend are all zero, so both offsets are
                // zero.
                float angle = chromatic ? ReticleValue(c.ChromaticAngle) * 0.017453292f : 0f;
                // The color split is Separation long in the angle's direction; 90° with a
                // separation of 2 gives an offset of (0, 2).
                OffsetX = Mathf.Cos(angle) * Separation;
                OffsetY = Mathf.Sin(angle) * Separation;
                // Margin is the room that the outline, the split and the glow need around the
                // shape, plus one unit. For example outline 1, separation 2 and glow 3 give 7.
                Margin = OutlineWidth + Separation + (Bloom ? GlowWidth : 0f) + 1f;
                // A cross reaches Gap + Length from the center, but never less than half its
                // thickness. Circles and squares reach their radius, and any other shape
                // contributes nothing, so only the dot and the margin count for it.
                float shapeExtent = Shape == ReticleShape.Cross
                    ? Mathf.Max(Gap + Length, Thickness * 0.5f)
                    : (Shape == ReticleShape.Circle || Shape == ReticleShape.Square ? Radius : 0f);
                // Extent is the farthest drawn point plus the margin. For a cross with gap 4,
                // length 6 and thickness 2, no dot, and a margin of 7, that is max(10, 1) + 7 =
                // 17.
                Extent = Mathf.Max(shapeExtent, CenterDot ? DotRadius : 0f) + Margin;
            }
        }

        /// <summary>
        /// Groups the settings of a roll attack. StaggerMode and the two stagger damage bases are
        /// plain settable values, and the bases start at 1. Every other member is a live config
        /// entry fixed at construction. AngleMultiplier is the only Setting rather than a
        /// ConfigEntry.
        /// </summary>
        internal sealed class RollAttackConfig
        {
            public StaggerApplicationMode StaggerMode { get; set; }
            public ConfigEntry<bool> Enabled { get; }
            public ConfigEntry<RunningAttackUsed> UsedAttack { get; }
            public ConfigEntry<float> DamageMultiplier { get; }
            public ConfigEntry<float> StaggerMultiplier { get; }
            public float StaggerDamageBasis { get; set; } = 1f;
            public ConfigEntry<float> StaminaRateMultiplier { get; }
            public ConfigEntry<float> AnimationSpeedMultiplier { get; }
            public ConfigEntry<float> RecoveryAnimationSpeedMultiplier { get; }
            public ConfigEntry<BlockCancelMode> BlockCancelMode { get; }
            public ConfigEntry<float> BlockCancelAnimationSpeedMultiplier { get; }
            public ConfigEntry<HyperArmorMode> HyperArmorMode { get; }
            public ConfigEntry<float> DamageTakenMultiplier { get; }
            public ConfigEntry<float> StaggerTakenMultiplier { get; }
            public ConfigEntry<float> KnockbackTakenMultiplier { get; }
            public ConfigEntry<float> PvpDamageTakenMultiplier { get; }
            public ConfigEntry<float> PvpStaggerTakenMultiplier { get; }
            public ConfigEntry<float> PvpKnockbackTakenMultiplier { get; }
            public ConfigEntry<bool> CounterDamageEnabled { get; }
            public ConfigEntry<float> CounterDamageMultiplier { get; }
            public ConfigEntry<float> PvpCounterDamageMultiplier { get; }
            public ConfigEntry<float> HitStopDurationMultiplier { get; }
            public ConfigEntry<float> PvpHitStopDurationMultiplier { get; }
            public ConfigEntry<float> ChopDamageMultiplier { get; }
            public ConfigEntry<float> PickaxeDamageMultiplier { get; }
            public ConfigEntry<float> BackstabDamageMultiplier { get; }
            public ConfigEntry<float> MovementSpeedMultiplier { get; }
            public ConfigEntry<AttackMovementApplicationMode> MovementApplicationMode { get; }
            public ConfigEntry<float> RotationFactor { get; }
            public ConfigEntry<bool> LockRotationAfterAttackTrigger { get; }
            public ConfigEntry<float> PvpDamageMultiplier { get; }
            public ConfigEntry<float> PvpStaggerMultiplier { get; }
            public ConfigEntry<bool> PvpCanBeParried { get; }
            public ConfigEntry<float> PvpStaggerDurationSeconds { get; }
            public ConfigEntry<float> PvpKnockbackForceMultiplier { get; }
            public ConfigEntry<float> KnockbackForceMultiplier { get; }
            public ConfigEntry<float> AdrenalineMultiplier { get; }
            public ConfigEntry<float> LungeDistanceMultiplier { get; }
            public ConfigEntry<LungeApplicationMode> LungeApplicationMode { get; }
            public ConfigEntry<float> StartNoiseMultiplier { get; }
            public ConfigEntry<float> HitNoiseMultiplier { get; }
            public ConfigEntry<float> RangeMultiplier { get; }
            public ConfigEntry<float> RayWidthMultiplier { get; }
            public ConfigEntry<float> HitboxHeightMultiplier { get; }
            public ConfigEntry<float> OffsetMultiplier { get; }
            public ConfigEntry<AttackHitboxType> HitboxType { get; }
            public Setting<float> AngleMultiplier { get; }
            public ConfigEntry<AttackMultiTargetDamagePenaltyMode> MultiTargetDamagePenalty { get; }
            public float PvpStaggerDamageBasis { get; set; } = 1f;
            public ConfigEntry<bool> ConsumeStaminaOnSwing { get; }

            public ConfigEntry<float> BuildingDamageMultiplier { get; }
            public ConfigEntry<float> StaggeredEnemyDamageMultiplier { get; }
            public ConfigEntry<bool> MultiHit { get; }
            public ConfigEntry<bool> HitThroughTargets { get; }
            public ConfigEntry<bool> HitThroughWalls { get; }

            /// <summary>
            /// Stores each argument in the property of the same name, as given. A null argument
            /// leaves that property null for readers to handle.
            /// </summary>
            public RollAttackConfig(ConfigEntry<bool> enabled, ConfigEntry<RunningAttackUsed> usedAttack, ConfigEntry<float> damageMultiplier, ConfigEntry<float> staggerMultiplier, ConfigEntry<float> staminaRateMultiplier, ConfigEntry<float> animationSpeedMultiplier, ConfigEntry<float> recoveryAnimationSpeedMultiplier, ConfigEntry<BlockCancelMode> blockCancelMode, ConfigEntry<float> blockCancelAnimationSpeedMultiplier, ConfigEntry<HyperArmorMode> hyperArmorMode, ConfigEntry<float> damageTakenMultiplier, ConfigEntry<float> staggerTakenMultiplier, ConfigEntry<float> knockbackTakenMultiplier, ConfigEntry<float> pvpDamageTakenMultiplier, ConfigEntry<float> pvpStaggerTakenMultiplier, ConfigEntry<float> pvpKnockbackTakenMultiplier, ConfigEntry<bool> counterDamageEnabled, ConfigEntry<float> counterDamageMultiplier, ConfigEntry<float> pvpCounterDamageMultiplier, ConfigEntry<float> hitStopDurationMultiplier, ConfigEntry<float> pvpHitStopDurationMultiplier, ConfigEntry<float> chopDamageMultiplier, ConfigEntry<float> pickaxeDamageMultiplier, ConfigEntry<float> backstabDamageMultiplier, ConfigEntry<float> movementSpeedMultiplier, ConfigEntry<AttackMovementApplicationMode> movementApplicationMode, ConfigEntry<float> rotationFactor, ConfigEntry<bool> lockRotationAfterAttackTrigger, ConfigEntry<float> pvpDamageMultiplier, ConfigEntry<float> pvpStaggerMultiplier, ConfigEntry<bool> pvpCanBeParried, ConfigEntry<float> pvpStaggerDurationSeconds, ConfigEntry<float> pvpKnockbackForceMultiplier, ConfigEntry<float> knockbackForceMultiplier, ConfigEntry<float> adrenalineMultiplier, ConfigEntry<float> lungeDistanceMultiplier, ConfigEntry<LungeApplicationMode> lungeApplicationMode, ConfigEntry<float> startNoiseMultiplier, ConfigEntry<float> hitNoiseMultiplier, ConfigEntry<float> rangeMultiplier, ConfigEntry<float> rayWidthMultiplier, ConfigEntry<float> hitboxHeightMultiplier, ConfigEntry<float> offsetMultiplier, ConfigEntry<AttackHitboxType> hitboxType, Setting<float> angleMultiplier, ConfigEntry<AttackMultiTargetDamagePenaltyMode> multiTargetDamagePenalty, ConfigEntry<bool> consumeStaminaOnSwing, ConfigEntry<float> buildingDamageMultiplier, ConfigEntry<float> staggeredEnemyDamageMultiplier, ConfigEntry<bool> multiHit, ConfigEntry<bool> hitThroughTargets, ConfigEntry<bool> hitThroughWalls)
            {
                Enabled = enabled;
                UsedAttack = usedAttack;
                DamageMultiplier = damageMultiplier;
                StaggerMultiplier = staggerMultiplier;
                StaminaRateMultiplier = staminaRateMultiplier;
                AnimationSpeedMultiplier = animationSpeedMultiplier;
                RecoveryAnimationSpeedMultiplier = recoveryAnimationSpeedMultiplier;
                BlockCancelMode = blockCancelMode;
                BlockCancelAnimationSpeedMultiplier = blockCancelAnimationSpeedMultiplier;
                HyperArmorMode = hyperArmorMode;
                DamageTakenMultiplier = damageTakenMultiplier;
                StaggerTakenMultiplier = staggerTakenMultiplier;
                KnockbackTakenMultiplier = knockbackTakenMultiplier;
                PvpDamageTakenMultiplier = pvpDamageTakenMultiplier;
                PvpStaggerTakenMultiplier = pvpStaggerTakenMultiplier;
                PvpKnockbackTakenMultiplier = pvpKnockbackTakenMultiplier;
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
                ConsumeStaminaOnSwing = consumeStaminaOnSwing;
                BuildingDamageMultiplier = buildingDamageMultiplier;
                StaggeredEnemyDamageMultiplier = staggeredEnemyDamageMultiplier;
                MultiHit = multiHit;
                HitThroughTargets = hitThroughTargets;
                HitThroughWalls = hitThroughWalls;
            }
        }

        /// <summary>
        /// Prefix and postfix for a dodge update. With priority 800 the prefix runs ahead of
        /// lower-priority prefixes, and with priority 0 the postfix runs after higher-priority
        /// postfixes. The only link between the two is the `__state` reload entry.
        /// </summary>
        private static class RollRangedChargePatches
        {
            [HarmonyPriority(800)]
            public static void UpdateDodgePrefix(Player __instance, out Player.MinorActionData __state)
            {
                // A null state tells the postfix to do nothing, so each early return below turns
                // the pair into a no-op.
                __state = null;
                // Acts only for the local player, with the feature available and gameplay enabled,
                // not under LocalVanillaViking, and with at least one of the two continue-reload
                // settings on. A missing setting counts as off.
                if (!RollReloadAvailable || !GcoGameplayEnabled || LocalVanillaViking
                    || !ReferenceEquals(__instance, Player.m_localPlayer)
                    || !(CrossbowContinueReloadWhileRolling?.Value ?? false) && !(DundrContinueReloadWhileRolling?.Value ?? false))
                    return;

                var weapon = __instance.GetCurrentWeapon();
                // Skips the capture when a dodge trigger is already pending. The postfix then only
                // acts when the trigger became pending during this call, which means the roll
                // started inside it.
                if (!KeepsReloadThroughRoll(__instance, weapon) || IsTriggerPending(GetActionAnimator(__instance), DodgeHash))
                    return;

                var queue = RollReloadActionQueueRef(__instance);
                // Only the first reload entry for the current weapon is saved; later matching
                // entries are ignored.
                for (int i = 0; i < queue.Count; i++)
                {
                    if (queue[i].m_type == Player.MinorActionData.ActionType.Reload && queue[i].m_item == weapon)
                    {
                        __state = queue[i];
                        return;
                    }
                }
            }

            [HarmonyPriority(0)]
            public static void UpdateDodgePostfix(Player __instance, Player.MinorActionData __state)
            {
                if (__state == null)
                    return;

                var queue = RollReloadActionQueueRef(__instance);
                // Puts the entry back only if it has left the queue, the same weapon is still
                // held, and the dodge trigger is now pending. If the reload survived or the weapon
                // changed, the queue is left as it is.
                if (queue.Contains(__state) || __state.m_item != __instance.GetCurrentWeapon() || !IsTriggerPending(GetActionAnimator(__instance), DodgeHash))
                    return;

                // The same instance goes back at the front of the queue, so its elapsed m_time
                // carries over. A reload at 0.8 of 2.0 s resumes from 0.8 instead of restarting.
                queue.Insert(0, __state);
                if (ShouldLogDebug("Movement", "roll-keeps-reload", 0.5f))
                    WriteDebugEvent("Movement", string.Format("{0}: the reload keeps its progress through the roll ({1:0.00} of {2:0.00} s).", SafeName(__instance), __state.m_time, __state.m_duration));
            }
        }

        /// <summary>
        /// Holds the four durability entries for a gear group, stored exactly as passed.
        /// </summary>
        internal sealed class GearDurabilityConfig
        {
            public ConfigEntry<bool> Unbreakable { get; }
            public ConfigEntry<float> DurabilityConsumptionMultiplier { get; }
            public ConfigEntry<float> BaseDurabilityMultiplier { get; }
            public ConfigEntry<float> DurabilityMultiplier { get; }

            public GearDurabilityConfig(ConfigEntry<bool> unbreakable, ConfigEntry<float> durabilityConsumptionMultiplier, ConfigEntry<float> baseDurabilityMultiplier, ConfigEntry<float> durabilityMultiplier)
            {
                Unbreakable = unbreakable;
                DurabilityConsumptionMultiplier = durabilityConsumptionMultiplier;
                BaseDurabilityMultiplier = baseDurabilityMultiplier;
                DurabilityMultiplier = durabilityMultiplier;
            }
        }

        /// <summary>
        /// Records each item's durability at construction so later code can compare it with the
        /// value after an action.
        /// </summary>
        public sealed class DurabilityPatchState
        {
            public readonly Dictionary<ItemDrop.ItemData, float> Before = new Dictionary<ItemDrop.ItemData, float>();

            public DurabilityPatchState(IEnumerable<ItemDrop.ItemData> items)
            {
                foreach (var item in items)
                {
                    // Skips null items, items without shared data, and items that don't use
                    // durability. A duplicate item keeps the value from its first appearance,
                    // which in any case is the same value read at the same moment.
                    if (item != null && item.m_shared != null && ItemUsesDurability(item) && !Before.ContainsKey(item))
                        Before[item] = item.m_durability;
                }
            }
        }

        /// <summary>
        /// Snapshot of every effect component under a weapon root. Disable turns them all off, and
        /// Restore writes back the flags recorded at capture. Repeated Disable and Restore calls
        /// therefore always return to the capture-time state, not to whatever the flags were just
        /// before Disable.
        /// </summary>
        private sealed class WeaponVisualSuppressionState
        {
            private readonly List<WeaponParticleSystemState> _systems;
            private readonly List<WeaponTrailRendererState> _trailRenderers;
            private readonly List<WeaponMeleeTrailState> _meleeTrails;
            private readonly List<WeaponLightState> _lights;
            private readonly List<WeaponLightLodState> _lightLods;

            /// <summary>
            /// Private, so Capture is the way to build one; the root must be non-null because its
            /// children are read right away.
            /// </summary>
            private WeaponVisualSuppressionState(GameObject root)
            {
                // Passing true includes inactive children, so effects on hidden parts are recorded
                // too. The null filters matter because each state constructor reads its component
                // directly.
                _systems = root.GetComponentsInChildren<ParticleSystem>(true)
                    .Where(system => system != null)
                    .Select(system => new WeaponParticleSystemState(system))
                    .ToList();
                _trailRenderers = root.GetComponentsInChildren<TrailRenderer>(true)
                    .Where(trail => trail != null)
                    .Select(trail => new WeaponTrailRendererState(trail))
                    .ToList();
                _meleeTrails = root.GetComponentsInChildren<MeleeWeaponTrail>(true)
                    .Where(trail => trail != null)
                    .Select(trail => new WeaponMeleeTrailState(trail))
                    .ToList();
                _lights = root.GetComponentsInChildren<Light>(true)
                    .Where(light => light != null)
                    .Select(light => new WeaponLightState(light))
                    .ToList();
                _lightLods = root.GetComponentsInChildren<LightLod>(true)
                    .Where(lod => lod != null)
                    .Select(lod => new WeaponLightLodState(lod))
                    .ToList();
            }

            public static WeaponVisualSuppressionState Capture(GameObject root)
            {
                return new WeaponVisualSuppressionState(root);
            }

            /// <summary>
            /// Light LODs are turned off before lights, and Restore uses the opposite order for
            /// these two.
            /// </summary>
            public void Disable()
            {
                foreach (var state in _systems)
                    state.Disable();
                foreach (var state in _trailRenderers)
                    state.Disable();
                foreach (var state in _meleeTrails)
                    state.Disable();
                foreach (var state in _lightLods)
                    state.Disable();
                foreach (var state in _lights)
                    state.Disable();
            }

            /// <summary>
            /// The trail, melee trail, light and LOD states skip any component destroyed since
            /// capture, through Unity's null check.
            /// </summary>
            public void Restore()
            {
                foreach (var state in _systems)
                    state.Restore();
                foreach (var state in _trailRenderers)
                    state.Restore();
                foreach (var state in _meleeTrails)
                    state.Restore();
                foreach (var state in _lights)
                    state.Restore();
                foreach (var state in _lightLods)
                    state.Restore();
            }
        }

        /// <summary>
        /// Records the LightLod's enabled flag once, at construction. Disable forces it off and
        /// Restore writes the recorded flag back.
        /// </summary>
        private sealed class WeaponLightLodState
        {
            private readonly LightLod _lod;
            private readonly bool _enabled;
            /// <summary>
            /// Reads lod.enabled without a null check, so it relies on callers passing a live
            /// component, as the capture's filters do.
            /// </summary>
            public WeaponLightLodState(LightLod lod)
            {
                _lod = lod;
                _enabled = lod.enabled;
            }

            public void Disable()
            {
                if (_lod != null)
                    _lod.enabled = false;
            }

            public void Restore()
            {
                if (_lod != null)
                    _lod.enabled = _enabled;
            }
        }

        private sealed class WeaponMeleeTrailState
        {
            private readonly MeleeWeaponTrail _trail;
            private readonly bool _emit;
            public WeaponMeleeTrailState(MeleeWeaponTrail trail)
            {
                _trail = trail;
                // The emit flag is read through MeleeWeaponTrailEmitRef; a null trail records
                // false.
                _emit = trail != null && MeleeWeaponTrailEmitRef(trail);
            }

            public void Disable()
            {
                // Switches emitting off through the Emit property, and Restore sets it back to the
                // recorded flag.
                if (_trail != null)
                    _trail.Emit = false;
            }

            public void Restore()
            {
                if (_trail != null)
                    _trail.Emit = _emit;
            }
        }

        /// <summary>
        /// Records a Light's enabled flag, which Disable forces off and Restore writes back.
        /// </summary>
        private sealed class WeaponLightState
        {
            private readonly Light _light;
            private readonly bool _enabled;

            /// <summary>
            /// Reads light.enabled directly, so the light must be non-null here.
            /// </summary>
            public WeaponLightState(Light light)
            {
                _light = light;
                _enabled = light.enabled;
            }

            public void Disable()
            {
                if (_light != null)
                    _light.enabled = false;
            }

            public void Restore()
            {
                if (_light != null)
                    _light.enabled = _enabled;
            }
        }

        /// <summary>
        /// Records a TrailRenderer's enabled flag, which Disable forces off and Restore writes
        /// back.
        /// </summary>
        private sealed class WeaponTrailRendererState
        {
            private readonly TrailRenderer _renderer;
            private readonly bool _enabled;

            /// <summary>
            /// Reads renderer.enabled directly, so the renderer must be non-null here.
            /// </summary>
            public WeaponTrailRendererState(TrailRenderer renderer)
            {
                _renderer = renderer;
                _enabled = renderer.enabled;
            }

            public void Disable()
            {
                if (_renderer != null)
                    _renderer.enabled = false;
            }

            public void Restore()
            {
                if (_renderer != null)
                    _renderer.enabled = _enabled;
            }
        }

        private sealed partial class WeaponParticleSystemState
        {
            private readonly ParticleSystem _system;
            private readonly ParticleSystemRenderer _renderer;
            private readonly bool _emissionEnabled;
            private readonly bool _rendererEnabled;
            private readonly bool _wasPlaying;
            private readonly bool _wasPaused;

            /// <summary>
            /// Records the emission flag, the renderer flag and whether the system was playing or
            /// paused, all before any change is made.
            /// </summary>
            public WeaponParticleSystemState(ParticleSystem system)
            {
                _system = system;
                _renderer = system.GetComponent<ParticleSystemRenderer>();
                _emissionEnabled = system.emission.enabled;
                // A system without a ParticleSystemRenderer records the renderer as disabled, and
                // later renderer steps are skipped.
                _rendererEnabled = _renderer != null && _renderer.enabled;
                _wasPlaying = system.isPlaying;
                _wasPaused = system.isPaused;
            }

            public void Disable()
            {
                if (_system == null)
                    return;

                // The emission module is a struct handle. C# won't let a property be set on a
                // returned struct, so it is copied to a local first; setting enabled on that copy
                // still writes through to the system.
                var emission = _system.emission;
                emission.enabled = false;
                // Stopping with children true and StopEmittingAndClear also removes particles
                // already alive, in this system and its child systems. Turning off emission alone
                // would leave those visible until they expire.
                _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (_renderer != null)
                    _renderer.enabled = false;
            }
        }
    }
}
