/*
 * Helper types here remember game values before the plugin changes them, and later write them
 * back. OwnedFloatRuntimeValue and OwnedVector3RuntimeValue track an original and a last applied
 * value for each field, and write back only while the field still holds what they wrote.
 * CharacterRuntimeDefaults and PlayerRuntimeDefaults group these trackers so that each call works
 * out its targets from the tracked base, not from the field it already changed.
 * AttackAnimatorSpeedState builds an animator speed from several factors, holds off its writes
 * while the animator speed is at or below 0.001, and for some updates hands the new speed back to
 * the caller. The other readonly structs and holders carry snapshots for attacks, hit stop, hyper
 * armor and parry.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using ZendeTra.Sparring;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using GUIFramework;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private sealed partial class WeaponParticleSystemState
        {
            /// <summary>
            /// With a null system this does nothing. The emission and renderer flags are put back
            /// first, because they can be set on an inactive object; playback is only touched while
            /// the GameObject is active in the hierarchy. A paused system is paused again and the
            /// method returns early, so a system that was both paused and playing ends up paused.
            /// If it was neither, playback is left as it is. Both calls pass true, so child
            /// particle systems follow.
            /// </summary>
            public void Restore()
            {
                if (_system == null)
                {
                    return;
                }

                // EmissionModule is a struct handle, but setting enabled on this copy writes
                // through to the system, so the module needs no reassignment.
                ParticleSystem.EmissionModule emission = _system.emission;
                emission.enabled = _emissionEnabled;
                if (_renderer != null)
                {
                    _renderer.enabled = _rendererEnabled;
                }

                if (!_system.gameObject.activeInHierarchy)
                {
                    return;
                }

                if (_wasPaused)
                {
                    _system.Pause(true);
                    return;
                }

                if (_wasPlaying)
                {
                    _system.Play(true);
                }
            }
        }

        /// <summary>
        /// Delta is the part of Total above the native value. With total 0.15 and native 0.05,
        /// Delta is 0.1; it goes negative when total is below native. Both values are fixed at
        /// construction.
        /// </summary>
        private sealed class EquipmentMovementModifierCache
        {
            public float Total { get; }
            public float Delta { get; }

            public EquipmentMovementModifierCache(float total, float native)
            {
                Total = total;
                Delta = total - native;
            }
        }

        /// <summary>
        /// Records only the first attacker. Later Suppress calls are ignored until Restore clears
        /// it, so the saved flag can't be replaced by a value that was already changed. Suppress
        /// does not change m_staggerWhenBlocked itself; it only takes the snapshot.
        /// </summary>
        private sealed class ParryStaggerSuppressionState
        {
            private Character _attacker;
            private bool _originalStaggerWhenBlocked;

            public void Suppress(Character attacker)
            {
                if (attacker == null || _attacker != null)
                {
                    return;
                }

                _attacker = attacker;
                _originalStaggerWhenBlocked = attacker.m_staggerWhenBlocked;
            }

            public void Restore()
            {
                if (_attacker == null)
                {
                    return;
                }

                // The saved flag is written back whatever the field holds now. Clearing _attacker
                // lets the next Suppress record again, and makes a second Restore do nothing.
                _attacker.m_staggerWhenBlocked = _originalStaggerWhenBlocked;
                _attacker = null;
            }
        }

        /// <summary>
        /// An immutable triple of a target object, a reflected field and a value held as object.
        /// Nothing in this type reads or writes the field.
        /// </summary>
        private readonly struct SuppressedFieldValue
        {
            public SuppressedFieldValue(object target, FieldInfo field, object originalValue)
            {
                Target = target;
                Field = field;
                OriginalValue = originalValue;
            }

            public object Target { get; }
            public FieldInfo Field { get; }
            public object OriginalValue { get; }
        }

        /// <summary>
        /// Holds one attack instance as object; it carries no other data.
        /// </summary>
        private readonly struct CounterVulnerableState
        {
            public CounterVulnerableState(object attackInstance)
            {
                AttackInstance = attackInstance;
            }

            public object AttackInstance { get; }
        }

        /// <summary>
        /// An immutable snapshot of one attack. StartedAirborne is false unless the caller passes
        /// it.
        /// </summary>
        private readonly struct AttackRuntimeState
        {
            public AttackRuntimeState(WeaponCategory category, AttackRole role, object attackInstance, bool startedAirborne = false)
            {
                Category = category;
                Role = role;
                AttackInstance = attackInstance;
                StartedAirborne = startedAirborne;
            }

            public WeaponCategory Category { get; }
            public AttackRole Role { get; }
            public object AttackInstance { get; }
            public bool StartedAirborne { get; }
        }

        /// <summary>
        /// An immutable record of one hit stop. It holds the category and role, the end time as the
        /// caller computed it, the attack instance as object, and the IsPvpHitStop flag, which is
        /// false unless passed.
        /// </summary>
        private readonly struct MeleeHitStopRuntimeState
        {
            public MeleeHitStopRuntimeState(WeaponCategory category, AttackRole role, float endTime, object attackInstance, bool isPvpHitStop = false)
            {
                Category = category;
                Role = role;
                EndTime = endTime;
                AttackInstance = attackInstance;
                IsPvpHitStop = isPvpHitStop;
            }

            public WeaponCategory Category { get; }
            public AttackRole Role { get; }
            public float EndTime { get; }
            public object AttackInstance { get; }
            public bool IsPvpHitStop { get; }
        }

        /// <summary>
        /// A role paired with an end time; it is immutable once built.
        /// </summary>
        private readonly struct PendingAttackRoleState
        {
            public PendingAttackRoleState(AttackRole role, float endTime)
            {
                Role = role;
                EndTime = endTime;
            }

            public AttackRole Role { get; }
            public float EndTime { get; }
        }

        /// <summary>
        /// An immutable record of the hyper armor mode chosen for one attack, along with its
        /// category, role and attack instance.
        /// </summary>
        private readonly struct HyperArmorRuntimeState
        {
            public HyperArmorRuntimeState(
                WeaponCategory category,
                AttackRole role,
                HyperArmorMode mode,
                object attackInstance)
            {
                Category = category;
                Role = role;
                Mode = mode;
                AttackInstance = attackInstance;
            }

            public WeaponCategory Category { get; }
            public AttackRole Role { get; }
            public HyperArmorMode Mode { get; }
            public object AttackInstance { get; }
        }

        /// <summary>
        /// Tracks one float field that the plugin may override, so that targets can be computed
        /// from the base without compounding, and the base can be put back. _owns is true only from
        /// an Apply that sets a non-base target until the next Restore, or until an outside change
        /// is seen. Whenever the field holds something other than _lastApplied, that value is taken
        /// as the new original.
        /// </summary>
        private sealed class OwnedFloatRuntimeValue
        {
            private float _original;
            private float _lastApplied;
            private bool _owns;

            public OwnedFloatRuntimeValue(float original)
            {
                _original = original;
                _lastApplied = original;
            }

            /// <summary>
            /// Returns the last observed base without reading the field, so it can lag behind until
            /// GetBase, Apply or Restore runs again.
            /// </summary>
            public float Original => _original;

            /// <summary>
            /// Reads the current field value to resync before returning the base. After Apply(8 →
            /// 12), GetBase(12) still returns 8; GetBase(10) returns 10 and gives up ownership.
            /// </summary>
            public float GetBase(float current)
            {
                ObserveExternal(current);
                return _original;
            }

            /// <summary>
            /// Example: original 8 and target 12 set the field to 12 and take ownership. A target
            /// roughly equal to the original goes through Restore instead, so a neutral setting
            /// writes the base back and releases the field.
            /// </summary>
            public void Apply(ref float field, float target)
            {
                ObserveExternal(field);

                if (Mathf.Approximately(target, _original))
                {
                    Restore(ref field);
                    return;
                }

                // The write is skipped when the field already holds the target, but ownership is
                // still taken so that a later Restore can undo it.
                if (!Mathf.Approximately(field, target))
                {
                    field = target;
                }

                _lastApplied = target;
                _owns = true;
            }

            /// <summary>
            /// When nothing is owned, the field's current value becomes the base. When owned, the
            /// original is written back only if the field still holds _lastApplied. If other code
            /// has changed it since, that value is kept and adopted as the new original. In both
            /// cases ownership ends.
            /// </summary>
            public void Restore(ref float field)
            {
                if (!_owns)
                {
                    _original = field;
                    return;
                }

                if (Mathf.Approximately(field, _lastApplied))
                {
                    field = _original;
                }
                else
                {
                    _original = field;
                }

                _owns = false;
            }

            /// <summary>
            /// While owning, any value that differs from _lastApplied counts as an outside change.
            /// If the game sets 10 while 12 is applied, the original becomes 10 and ownership
            /// drops, so the next Apply multiplies 10. While not owning, every observation simply
            /// refreshes the original.
            /// </summary>
            private void ObserveExternal(float current)
            {
                if (_owns)
                {
                    if (!Mathf.Approximately(current, _lastApplied))
                    {
                        _original = current;
                        _owns = false;
                    }
                }
                else
                {
                    _original = current;
                }
            }
        }

        /// <summary>
        /// Follows the same rules as the float tracker, but for Transform.localScale. A squared
        /// distance of at most 0.000001 (a distance of 0.001) counts as equal. A null transform is
        /// ignored and leaves the state untouched.
        /// </summary>
        private sealed class OwnedVector3RuntimeValue
        {
            private Vector3 _original;
            private Vector3 _lastApplied;
            private bool _owns;

            public OwnedVector3RuntimeValue(Vector3 original)
            {
                _original = original;
                _lastApplied = original;
            }

            public Vector3 GetBase(Vector3 current)
            {
                ObserveExternal(current);
                return _original;
            }

            public void Apply(Transform transform, Vector3 target)
            {
                if (transform == null)
                {
                    return;
                }

                // The scale is read straight from the transform on each call, so an outside
                // rescale is noticed before the new target is judged.
                Vector3 current = transform.localScale;
                ObserveExternal(current);

                if ((target - _original).sqrMagnitude <= 0.000001f)
                {
                    Restore(transform);
                    return;
                }

                if ((current - target).sqrMagnitude > 0.000001f)
                {
                    transform.localScale = target;
                }

                _lastApplied = target;
                _owns = true;
            }

            public void Restore(Transform transform)
            {
                if (transform == null)
                {
                    return;
                }

                Vector3 current = transform.localScale;
                if (!_owns)
                {
                    _original = current;
                    return;
                }

                if ((current - _lastApplied).sqrMagnitude <= 0.000001f)
                {
                    transform.localScale = _original;
                }
                else
                {
                    _original = current;
                }

                _owns = false;
            }

            private void ObserveExternal(Vector3 current)
            {
                if (_owns)
                {
                    if ((current - _lastApplied).sqrMagnitude > 0.000001f)
                    {
                        _original = current;
                        _owns = false;
                    }
                }
                else
                {
                    _original = current;
                }
            }
        }

        /// <summary>
        /// Bases come from the character's values at construction. Each Apply method reads the
        /// bases and then writes, so repeated calls with the same multiplier give the same result.
        /// </summary>
        private sealed class CharacterRuntimeDefaults
        {
            private readonly OwnedVector3RuntimeValue _localScale;
            private readonly OwnedFloatRuntimeValue _jogSpeed;
            private readonly OwnedFloatRuntimeValue _walkSpeed;
            private readonly OwnedFloatRuntimeValue _runSpeed;

            public CharacterRuntimeDefaults(Character character)
            {
                _localScale = new OwnedVector3RuntimeValue(character.transform.localScale);
                _jogSpeed = new OwnedFloatRuntimeValue(character.m_speed);
                _walkSpeed = new OwnedFloatRuntimeValue(character.m_walkSpeed);
                _runSpeed = new OwnedFloatRuntimeValue(character.m_runSpeed);
            }

            /// <summary>
            /// The multiplier is clamped to 0.2–5. With a base of (1,1,1), a multiplier of 10 gives
            /// (5,5,5). A multiplier of 1 gives a target equal to the base, which restores the
            /// scale and releases it.
            /// </summary>
            public void ApplyScale(Character character, float multiplier)
            {
                Vector3 baseScale = _localScale.GetBase(character.transform.localScale);
                _localScale.Apply(character.transform, baseScale * Mathf.Clamp(multiplier, 0.2f, 5f));
            }

            /// <summary>
            /// The multiplier is clamped to 0.05–10. With a jog base of 4 and a multiplier of 2,
            /// every call writes 8, never 16, because the base comes from the tracker and not from
            /// the changed field.
            /// </summary>
            public void ApplyMovementSpeeds(Character character, float multiplier)
            {
                multiplier = Mathf.Clamp(multiplier, 0.05f, 10f);
                float jog = _jogSpeed.GetBase(character.m_speed);
                float walk = _walkSpeed.GetBase(character.m_walkSpeed);
                float run = _runSpeed.GetBase(character.m_runSpeed);

                _jogSpeed.Apply(ref character.m_speed, jog * multiplier);
                _walkSpeed.Apply(ref character.m_walkSpeed, walk * multiplier);
                _runSpeed.Apply(ref character.m_runSpeed, run * multiplier);
            }

            /// <summary>
            /// Each value is written back only where the character still holds the plugin's value;
            /// values changed by others are kept.
            /// </summary>
            public void Restore(Character character)
            {
                _localScale.Restore(character.transform);
                _jogSpeed.Restore(ref character.m_speed);
                _walkSpeed.Restore(ref character.m_walkSpeed);
                _runSpeed.Restore(ref character.m_runSpeed);
            }
        }
        /// <summary>
        /// Keeps one tracker for each player stat the plugin changes. The public properties expose
        /// the last observed originals, and there are none for the regen time multiplier or the
        /// regen delay.
        /// </summary>
        private sealed class PlayerRuntimeDefaults
        {
            private readonly OwnedFloatRuntimeValue _baseHealth;
            private readonly OwnedFloatRuntimeValue _baseStamina;
            private readonly OwnedFloatRuntimeValue _carryWeight;
            private readonly OwnedFloatRuntimeValue _eitrRegen;
            private readonly OwnedFloatRuntimeValue _jumpForce;
            private readonly OwnedFloatRuntimeValue _jumpStaminaUsage;
            private readonly OwnedFloatRuntimeValue _runStaminaDrain;
            private readonly OwnedFloatRuntimeValue _dodgeStaminaUsage;
            private readonly OwnedFloatRuntimeValue _sneakStaminaDrain;
            private readonly OwnedFloatRuntimeValue _runSpeed;
            private readonly OwnedFloatRuntimeValue _jogSpeed;
            private readonly OwnedFloatRuntimeValue _walkSpeed;
            private readonly OwnedFloatRuntimeValue _crouchSpeed;
            private readonly OwnedFloatRuntimeValue _staminaRegen;
            private readonly OwnedFloatRuntimeValue _staminaRegenTimeMultiplier;
            private readonly OwnedFloatRuntimeValue _staminaRegenDelay;

            /// <summary>
            /// These read Original without looking at the player, so each shows the base as of the
            /// last GetBase, Apply or Restore on that stat.
            /// </summary>
            public float BaseHealth => _baseHealth.Original;
            public float BaseStamina => _baseStamina.Original;
            public float CarryWeight => _carryWeight.Original;
            public float EitrRegen => _eitrRegen.Original;
            public float JumpForce => _jumpForce.Original;
            public float JumpStaminaUsage => _jumpStaminaUsage.Original;
            public float RunStaminaDrain => _runStaminaDrain.Original;
            public float DodgeStaminaUsage => _dodgeStaminaUsage.Original;
            public float SneakStaminaDrain => _sneakStaminaDrain.Original;
            public float RunSpeed => _runSpeed.Original;
            public float JogSpeed => _jogSpeed.Original;
            public float WalkSpeed => _walkSpeed.Original;
            public float CrouchSpeed => _crouchSpeed.Original;
            public float StaminaRegen => _staminaRegen.Original;

            /// <summary>
            /// Bases are taken from the player's values at the time of construction.
            /// </summary>
            public PlayerRuntimeDefaults(Player player)
            {
                _baseHealth = new OwnedFloatRuntimeValue(player.m_baseHP);
                _baseStamina = new OwnedFloatRuntimeValue(player.m_baseStamina);
                _carryWeight = new OwnedFloatRuntimeValue(player.m_maxCarryWeight);
                _eitrRegen = new OwnedFloatRuntimeValue(player.m_eiterRegen);
                _jumpForce = new OwnedFloatRuntimeValue(player.m_jumpForce);
                _jumpStaminaUsage = new OwnedFloatRuntimeValue(player.m_jumpStaminaUsage);
                _runStaminaDrain = new OwnedFloatRuntimeValue(player.m_runStaminaDrain);
                _dodgeStaminaUsage = new OwnedFloatRuntimeValue(player.m_dodgeStaminaUsage);
                _sneakStaminaDrain = new OwnedFloatRuntimeValue(player.m_sneakStaminaDrain);
                _runSpeed = new OwnedFloatRuntimeValue(player.m_runSpeed);
                _jogSpeed = new OwnedFloatRuntimeValue(player.m_speed);
                _walkSpeed = new OwnedFloatRuntimeValue(player.m_walkSpeed);
                _crouchSpeed = new OwnedFloatRuntimeValue(player.m_crouchSpeed);
                _staminaRegen = new OwnedFloatRuntimeValue(player.m_staminaRegen);
                _staminaRegenTimeMultiplier = new OwnedFloatRuntimeValue(player.m_staminaRegenTimeMultiplier);
                _staminaRegenDelay = new OwnedFloatRuntimeValue(player.m_staminaRegenDelay);
            }

            /// <summary>
            /// Health, stamina, regen delay and carry weight take absolute config values: at least
            /// 1 for health and stamina, 0–60 for the delay, and at least 0 for carry weight. For
            /// these, the original only matters for spotting a config equal to it, which releases
            /// the field. The other stats scale their tracked base.
            /// </summary>
            public void ApplyStatic(Player player)
            {
                _baseHealth.Apply(ref player.m_baseHP, Mathf.Max(1f, PlayerBaseHealth.Value));
                _baseStamina.Apply(ref player.m_baseStamina, Mathf.Max(1f, PlayerBaseStamina.Value));
                _staminaRegenDelay.Apply(ref player.m_staminaRegenDelay, Mathf.Clamp(StaminaRegenerationDelaySeconds.Value, 0f, 60f));
                _carryWeight.Apply(ref player.m_maxCarryWeight, Mathf.Max(0f, PlayerBaseCarryWeight.Value));

                // The rate is clamped to 0–10, so 0 turns eitr regen off. With a base of 2 and a
                // rate of 1.5, the target is 3.
                float eitr = _eitrRegen.GetBase(player.m_eiterRegen);
                _eitrRegen.Apply(ref player.m_eiterRegen, eitr * Mathf.Clamp(PlayerBaseEitrRegenRate.Value, 0f, 10f));

                // Every base is read before any write. Take a jump base of 10 and a multiplier of
                // 1.5: each call writes 15. Stamina costs and drains use a 0–10 range, which
                // allows them to be zeroed; speeds and jump force use 0.05–10.
                float jump = _jumpForce.GetBase(player.m_jumpForce);
                float jumpStamina = _jumpStaminaUsage.GetBase(player.m_jumpStaminaUsage);
                float run = _runStaminaDrain.GetBase(player.m_runStaminaDrain);
                float dodge = _dodgeStaminaUsage.GetBase(player.m_dodgeStaminaUsage);
                float sneak = _sneakStaminaDrain.GetBase(player.m_sneakStaminaDrain);
                float runSpeed = _runSpeed.GetBase(player.m_runSpeed);
                float jogSpeed = _jogSpeed.GetBase(player.m_speed);
                float walkSpeed = _walkSpeed.GetBase(player.m_walkSpeed);
                float crouchSpeed = _crouchSpeed.GetBase(player.m_crouchSpeed);

                _jumpForce.Apply(ref player.m_jumpForce, jump * Mathf.Clamp(PlayerJumpForceMultiplier.Value, 0.05f, 10f));
                _jumpStaminaUsage.Apply(ref player.m_jumpStaminaUsage, jumpStamina * Mathf.Clamp(JumpStaminaConsumptionRate.Value, 0f, 10f));
                _runStaminaDrain.Apply(ref player.m_runStaminaDrain, run * Mathf.Clamp(RunStaminaConsumptionRate.Value, 0f, 10f));
                _dodgeStaminaUsage.Apply(ref player.m_dodgeStaminaUsage, dodge * Mathf.Clamp(RollStaminaConsumptionRate.Value, 0f, 10f));
                _sneakStaminaDrain.Apply(ref player.m_sneakStaminaDrain, sneak * Mathf.Clamp(CrouchStaminaConsumptionRate.Value, 0f, 10f));
                _runSpeed.Apply(ref player.m_runSpeed, runSpeed * Mathf.Clamp(PlayerRunSpeedMultiplier.Value, 0.05f, 10f));
                _jogSpeed.Apply(ref player.m_speed, jogSpeed * Mathf.Clamp(PlayerJogSpeedMultiplier.Value, 0.05f, 10f));
                _walkSpeed.Apply(ref player.m_walkSpeed, walkSpeed * Mathf.Clamp(PlayerWalkSpeedMultiplier.Value, 0.05f, 10f));
                _crouchSpeed.Apply(ref player.m_crouchSpeed, crouchSpeed * Mathf.Clamp(PlayerCrouchSpeedMultiplier.Value, 0.05f, 10f));
            }

            /// <summary>
            /// Copies bases, not the changed values, into the snapshot. Because GetBase observes
            /// the field, it also resyncs any tracker whose field other code has changed. Only
            /// these nine values are written to the snapshot.
            /// </summary>
            public void CaptureSparringBases(Player player, Snapshot snapshot)
            {
                snapshot.Speed = _jogSpeed.GetBase(player.m_speed);
                snapshot.WalkSpeed = _walkSpeed.GetBase(player.m_walkSpeed);
                snapshot.RunSpeed = _runSpeed.GetBase(player.m_runSpeed);
                snapshot.CrouchSpeed = _crouchSpeed.GetBase(player.m_crouchSpeed);
                snapshot.JumpForce = _jumpForce.GetBase(player.m_jumpForce);
                snapshot.JumpStamina = _jumpStaminaUsage.GetBase(player.m_jumpStaminaUsage);
                snapshot.DodgeCost = _dodgeStaminaUsage.GetBase(player.m_dodgeStaminaUsage);
                snapshot.RunDrain = _runStaminaDrain.GetBase(player.m_runStaminaDrain);
                snapshot.EitrRegen = _eitrRegen.GetBase(player.m_eiterRegen);
            }

            /// <summary>
            /// Returns the unchanged regen base. Callers can use it to work out the absolute value
            /// they then pass to ApplyStaminaRegen.
            /// </summary>
            public float GetStaminaRegenBase(Player player)
            {
                return _staminaRegen.GetBase(player.m_staminaRegen);
            }

            public float GetStaminaRegenTimeMultiplierBase(Player player)
            {
                return _staminaRegenTimeMultiplier.GetBase(player.m_staminaRegenTimeMultiplier);
            }

            /// <summary>
            /// Takes absolute targets, not multipliers. Passing the bases back releases each field
            /// through the Restore path inside Apply.
            /// </summary>
            public void ApplyStaminaRegen(Player player, float regen, float timeMultiplier)
            {
                _staminaRegen.Apply(ref player.m_staminaRegen, regen);
                _staminaRegenTimeMultiplier.Apply(ref player.m_staminaRegenTimeMultiplier, timeMultiplier);
            }

            /// <summary>
            /// Lets stamina regen be released on its own; Restore(Player) calls it last.
            /// </summary>
            public void RestoreStaminaRegen(Player player)
            {
                _staminaRegen.Restore(ref player.m_staminaRegen);
                _staminaRegenTimeMultiplier.Restore(ref player.m_staminaRegenTimeMultiplier);
            }

            /// <summary>
            /// Each stat goes back to its original only if the player still holds the plugin's last
            /// value.
            /// </summary>
            public void Restore(Player player)
            {
                _baseHealth.Restore(ref player.m_baseHP);
                _baseStamina.Restore(ref player.m_baseStamina);
                _staminaRegenDelay.Restore(ref player.m_staminaRegenDelay);
                _carryWeight.Restore(ref player.m_maxCarryWeight);
                _eitrRegen.Restore(ref player.m_eiterRegen);
                _jumpForce.Restore(ref player.m_jumpForce);
                _jumpStaminaUsage.Restore(ref player.m_jumpStaminaUsage);
                _runStaminaDrain.Restore(ref player.m_runStaminaDrain);
                _dodgeStaminaUsage.Restore(ref player.m_dodgeStaminaUsage);
                _sneakStaminaDrain.Restore(ref player.m_sneakStaminaDrain);
                _runSpeed.Restore(ref player.m_runSpeed);
                _jogSpeed.Restore(ref player.m_speed);
                _walkSpeed.Restore(ref player.m_walkSpeed);
                _crouchSpeed.Restore(ref player.m_crouchSpeed);
                RestoreStaminaRegen(player);
            }
        }
        /// <summary>
        /// Wraps a single bool in a reference type; it holds no other data.
        /// </summary>
        private sealed class MeadStatusEffectClassification
        {
            public bool IsMead { get; }

            public MeadStatusEffectClassification(bool isMead)
            {
                IsMead = isMead;
            }
        }

        /// <summary>
        /// A plain snapshot of five movement values supplied by the caller. Unlike the owned
        /// trackers, Restore writes them back whatever the fields hold now. _restored makes it
        /// one-shot, and a null player makes it do nothing.
        /// PreservePhysicalAirborneMomentumBaseline is only carried along; nothing here reads it.
        /// </summary>
        public sealed class BlockingMovementSpeedPatchState
        {
            public BlockingMovementSpeedPatchState(
                Character player,
                float speed,
                float walkSpeed,
                float runSpeed,
                float crouchSpeed,
                float acceleration,
                bool preservePhysicalAirborneMomentumBaseline)
            {
                _player = player;
                _speed = speed;
                _walkSpeed = walkSpeed;
                _runSpeed = runSpeed;
                _crouchSpeed = crouchSpeed;
                _acceleration = acceleration;
                PreservePhysicalAirborneMomentumBaseline = preservePhysicalAirborneMomentumBaseline;
            }

            public bool PreservePhysicalAirborneMomentumBaseline { get; }

            public void Restore()
            {
                if (_restored || _player == null)
                {
                    return;
                }

                _restored = true;
                _player.m_speed = _speed;
                _player.m_walkSpeed = _walkSpeed;
                _player.m_runSpeed = _runSpeed;
                _player.m_crouchSpeed = _crouchSpeed;
                _player.m_acceleration = _acceleration;
            }

            private readonly Character _player;
            private readonly float _speed;
            private readonly float _walkSpeed;
            private readonly float _runSpeed;
            private readonly float _crouchSpeed;
            private readonly float _acceleration;
            private bool _restored;
        }

        /// <summary>
        /// Drives one animator's speed as native × baseline × foreign factor × multiplier, clamped
        /// to 0.0001–20 and, when _marked, passed through MarkSpeedManagerComposed. An animator
        /// speed at or below 0.001 counts as frozen: no write happens and _pendingPostFreezeReapply
        /// is set for EnsureApplied to act on later. The constructor, SetMultiplier, EnsureApplied
        /// and Restore write the animator themselves. ApplyNativeSpeed, UnfoldMarkedEntry,
        /// UpdateSdwBaseline and UpdateForeignFactor only update _lastAppliedSpeed, so the caller
        /// does the assignment.
        /// </summary>
        private sealed class AttackAnimatorSpeedState
        {
            public AttackAnimatorSpeedState(Animator animator, float nativeSpeed, float multiplier, CharacterAnimEvent animEvent = null, bool sdw = false, float foreignFactor = 1f)
            {
                _animator = animator;
                _animEvent = animEvent;
                _hasSdwBaseline = sdw;
                // Read once, so this instance keeps the value it had at construction.
                _marked = MarkComposedAttackSpeed;
                _foreignFactor = Mathf.Clamp(foreignFactor, 0.05f, 20f);
                // The entry speed is saved before any division; Restore and UnfoldMarkedEntry use
                // it.
                _restoreSpeed = Mathf.Clamp(nativeSpeed, 0.0001f, 20f);
                // The foreign factor is divided out because Compose multiplies it back in. For
                // example, an entry of 1.8 that passes IsSpeedManagerMarked with a factor of 1.2
                // stores a native speed of 1.5. With a multiplier of 1, Compose then gives 1.8
                // again rather than 2.16.
                if (_marked && IsSpeedManagerMarked(nativeSpeed))
                {
                    nativeSpeed /= _foreignFactor;
                    _entryUnfoldPending = true;
                }

                _nativeSpeed = Mathf.Clamp(nativeSpeed, 0.0001f, 20f);
                _multiplier = Mathf.Clamp(multiplier, 0.05f, 20f);
                // This seeds the applied speed so that MatchesAppliedSpeed has a value to compare
                // against if the first apply is held off by a frozen animator.
                _lastAppliedSpeed = _nativeSpeed;
                ApplyCurrentMultiplier();
            }

            /// <summary>
            /// Compares object identity, without Unity's destroyed-object equality.
            /// </summary>
            public bool IsFor(Animator animator)
            {
                return ReferenceEquals(_animator, animator);
            }

            public float NativeSpeed
            {
                get { return _nativeSpeed; }
            }

            public float Multiplier
            {
                get { return _multiplier; }
            }

            public bool DrivesAnimEvent
            {
                get { return _animEvent != null; }
            }

            public float EntrySpeed
            {
                get { return _restoreSpeed; }
            }

            public bool EntryUnfoldPending
            {
                get { return _entryUnfoldPending; }
            }

            /// <summary>
            /// Replaces the native speed and multiplier, clears both pending flags, and returns the
            /// new speed without writing it. With native 1, multiplier 1.25 and neutral factors, it
            /// returns 1.25 for the caller to assign.
            /// </summary>
            public float ApplyNativeSpeed(float nativeSpeed, float multiplier)
            {
                _nativeSpeed = Mathf.Clamp(nativeSpeed, 0.0001f, 20f);
                _multiplier = Mathf.Clamp(multiplier, 0.05f, 20f);
                _pendingPostFreezeReapply = false;
                _entryUnfoldPending = false;
                _lastAppliedSpeed = Compose();
                return _lastAppliedSpeed;
            }

            /// <summary>
            /// Acts only once, while the flag set by the constructor is still pending. The native
            /// speed is worked out again from the entry speed: 1.8 with a factor of 1.2 gives 1.5.
            /// It returns true even when a frozen animator defers the work, because true means the
            /// flag was used up. The animator is never written here.
            /// </summary>
            public bool UnfoldMarkedEntry(float factor)
            {
                if (!_entryUnfoldPending)
                {
                    return false;
                }

                _entryUnfoldPending = false;
                _foreignFactor = Mathf.Clamp(factor, 0.05f, 20f);
                _nativeSpeed = Mathf.Clamp(_restoreSpeed / _foreignFactor, 0.0001f, 20f);
                if (_animator != null && _animator.speed <= 0.001f)
                {
                    _pendingPostFreezeReapply = true;
                    return true;
                }

                _lastAppliedSpeed = Compose();
                return true;
            }

            /// <summary>
            /// The baseline becomes one of the factors. Setting _hasSdwBaseline widens the
            /// tolerance in MatchesAppliedSpeed, and makes ApplyCurrentMultiplier skip writes that
            /// already match. While frozen, it returns the animator's current speed so the caller
            /// keeps the freeze; otherwise it returns the new speed for the caller to assign.
            /// </summary>
            public float UpdateSdwBaseline(float baseline)
            {
                _hasSdwBaseline = true;
                _sdwBaseline = baseline;
                if (_animator != null && _animator.speed <= 0.001f)
                {
                    _pendingPostFreezeReapply = true;
                    return _animator.speed;
                }

                _lastAppliedSpeed = Compose();
                return _lastAppliedSpeed;
            }

            /// <summary>
            /// Returns false, recomputing nothing, when the clamped factor is about the same as
            /// before. It returns true when the factor changed, even if the work is deferred; the
            /// caller writes the speed.
            /// </summary>
            public bool UpdateForeignFactor(float factor)
            {
                factor = Mathf.Clamp(factor, 0.05f, 20f);
                if (Mathf.Approximately(factor, _foreignFactor))
                {
                    return false;
                }

                _foreignFactor = factor;
                if (_animator != null && _animator.speed <= 0.001f)
                {
                    _pendingPostFreezeReapply = true;
                    return true;
                }

                _lastAppliedSpeed = Compose();
                return true;
            }

            /// <summary>
            /// Unlike the update methods above, this writes the animator directly unless it is null
            /// or frozen.
            /// </summary>
            public void SetMultiplier(float multiplier)
            {
                _multiplier = Mathf.Clamp(multiplier, 0.05f, 20f);
                if (_animator == null)
                {
                    return;
                }

                if (_animator.speed <= 0.001f)
                {
                    _pendingPostFreezeReapply = true;
                    return;
                }

                ApplyCurrentMultiplier();
            }

            /// <summary>
            /// Safe to call again and again. While frozen it does nothing, so any pending reapply
            /// waits. After a freeze it reapplies in full; otherwise it writes _lastAppliedSpeed
            /// back whenever the animator has drifted outside tolerance, which overrides other
            /// speed changes for as long as this state is in use.
            /// </summary>
            public void EnsureApplied()
            {
                if (_animator == null || _animator.speed <= 0.001f)
                {
                    return;
                }

                if (_pendingPostFreezeReapply)
                {
                    _pendingPostFreezeReapply = false;
                    ApplyCurrentMultiplier();
                    return;
                }

                if (!MatchesAppliedSpeed(_animator.speed))
                {
                    _animator.speed = _lastAppliedSpeed;
                }
            }

            public void Restore()
            {
                if (_animator == null)
                {
                    return;
                }

                // When the anim event's pause timer, read through a ref accessor, is positive, its
                // stored paused speed is set to the entry speed if it equals the speed applied
                // here. This runs before the frozen check, so it works even while the animator
                // stands at zero.
                if (_animEvent != null && ZendeTraPlugin.SdwPauseTimerRef.Invoke(_animEvent) > 0f)
                {
                    ref float pausedTargetSpeed = ref ZendeTraPlugin.SdwPauseSpeedRef.Invoke(_animEvent);
                    if (MatchesAppliedSpeed(pausedTargetSpeed))
                    {
                        pausedTargetSpeed = _restoreSpeed;
                    }
                }

                if (_animator.speed <= 0.001f)
                {
                    return;
                }

                // The entry speed is written back only if the animator still runs at this state's
                // speed, so a speed set by other code stays.
                if (MatchesAppliedSpeed(_animator.speed))
                {
                    _animator.speed = _restoreSpeed;
                }
            }

            /// <summary>
            /// Mathf.Approximately uses a relative tolerance, about 0.0000015 near 1.5. When a
            /// baseline is tracked or the speed is marked, an absolute gap of up to 0.0000115 also
            /// counts as a match. Applied 1.5 against an animator at 1.50001 fails the first test
            /// but passes the second.
            /// </summary>
            private bool MatchesAppliedSpeed(float speed)
            {
                return Mathf.Approximately(speed, _lastAppliedSpeed) ||
                       ((_hasSdwBaseline || _marked) && Mathf.Abs(speed - _lastAppliedSpeed) <= 0.0000115f);
            }

            /// <summary>
            /// Example: native 1.2 × baseline 1 × foreign 1.5 × multiplier 1.25 gives 2.25. With
            /// native 10 and multiplier 3, the product of 30 is clamped to 20.
            /// </summary>
            private float Compose()
            {
                float composed = Mathf.Clamp(
                    _nativeSpeed * _sdwBaseline * _foreignFactor * _multiplier,
                    0.0001f,
                    20f);
                if (!_marked)
                {
                    return composed;
                }

                return MarkSpeedManagerComposed(composed);
            }

            /// <summary>
            /// While frozen, this only marks the reapply as pending. Otherwise it recomputes the
            /// speed; when a baseline is tracked and the animator already matches the new value
            /// within tolerance, the write is skipped.
            /// </summary>
            private void ApplyCurrentMultiplier()
            {
                if (_animator == null)
                {
                    return;
                }

                if (_animator.speed <= 0.001f)
                {
                    _pendingPostFreezeReapply = true;
                    return;
                }

                _lastAppliedSpeed = Compose();
                if (!_hasSdwBaseline || !MatchesAppliedSpeed(_animator.speed))
                {
                    _animator.speed = _lastAppliedSpeed;
                }
            }

            private readonly Animator _animator;
            private readonly CharacterAnimEvent _animEvent;
            private readonly float _restoreSpeed;
            private float _nativeSpeed;
            private float _multiplier;
            /// <summary>
            /// Stays at 1, which is neutral in Compose, until UpdateSdwBaseline sets it.
            /// </summary>
            private float _sdwBaseline = 1f;
            private bool _pendingPostFreezeReapply;
            private float _lastAppliedSpeed;
            private bool _hasSdwBaseline;
            private float _foreignFactor;
            private readonly bool _marked;
            private bool _entryUnfoldPending;
        }

        /// <summary>
        /// Holds an animator and a saved speed, and writes the saved speed back with no check on
        /// what the animator holds now. The null test uses Unity's overloaded operator, so a
        /// destroyed animator is skipped.
        /// </summary>
        private readonly struct AnimatorSpeedValue
        {
            public AnimatorSpeedValue(Animator animator, float originalSpeed)
            {
                _animator = animator;
                _originalSpeed = originalSpeed;
            }

            public bool IsFor(Animator animator)
            {
                return ReferenceEquals(_animator, animator);
            }

            public void Restore()
            {
                if (_animator != null)
                {
                    _animator.speed = _originalSpeed;
                }
            }

            private readonly Animator _animator;
            private readonly float _originalSpeed;
        }

        private sealed partial class StaffSummonCapRegistry
        {
            /// <summary>
            /// Empties both lookups together, so neither keeps entries the other has lost.
            /// </summary>
            public void Clear()
            {
                ByOwner.Clear();
                OwnerByCharacter.Clear();
            }
        }

        /// <summary>
        /// A reference-type holder for one AttackRuntimeState; State is get-only, so the snapshot
        /// stays fixed after construction.
        /// </summary>
        private sealed class AttackRuntimeContextHolder
        {
            public AttackRuntimeContextHolder(AttackRuntimeState state)
            {
                State = state;
            }

            public AttackRuntimeState State { get; }
        }

        /// <summary>
        /// A reference-type holder for one IncomingParryStaggerSource, which stays fixed after
        /// construction.
        /// </summary>
        private sealed class IncomingParryStaggerSourceHolder
        {
            public IncomingParryStaggerSourceHolder(IncomingParryStaggerSource source)
            {
                Source = source;
            }

            public IncomingParryStaggerSource Source { get; }
        }
    }
}
