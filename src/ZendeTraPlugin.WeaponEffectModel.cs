/*
 * Supplies nested helper types for the plugin's Harmony patches and per-weapon effect settings.
 * The SDW hit patch captures an attack's weapon, angle, hit point type, the shared data of both
 * paired items and the active skill context before a native Attack.Hit, and puts them back in its
 * finalizer. The vanilla viking patches set a static actor and an actor-known flag from each
 * patched method's arguments and restore the caller's values on exit. A MonoBehaviour eases a
 * spear model between its own grip and a measured seat pose, driven by animator state and throw
 * triggers. A projectile patch records the struck destructible and surface normal while an impact
 * runs, and the other classes hold config entries, meter rows, condition-based chance rules and
 * status effect baselines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Key = UnityEngine.InputSystem.Key;
using HarmonyLib;
using TMPro;
using UnityEngine.UI;
using ConditionalConfigSync;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Keeps the SDW target identity alive through one native <c>Attack.Hit</c> call.
        /// Native collision can reselect weapons, so the weapon-specific damage skill must not be
        /// inferred from the hit or later combat state.
        /// </summary>
        private static class SdwHitSnapshotPatches
        {
            /// <summary>
            /// Runs for every patched hit, SDW or not, so the finalizer always has a snapshot to
            /// restore. For a non-pair attack the context is set to default, whose null Attack and
            /// Player make TryGetDamageSkill return false.
            /// </summary>
            public static void Prefix(Attack __instance, out SdwHitSnapshot __state)
            {
                bool isSdw = TryGetSdwPair(__instance, out SdwPair pair);
                // The snapshot must be built before ActiveSdwSkillContext is overwritten on the
                // next line, because its constructor saves the caller's context. Swapping the two
                // lines would lose an outer context during nested hits.
                __state = new SdwHitSnapshot(__instance, isSdw ? pair : null);
                // A context is created only when the attack is a pair and a dual-wield skill
                // resolves. A pair without a dual skill still gets its fields snapshotted through
                // the pair passed above, but has no skill context.
                ActiveSdwSkillContext = isSdw && TryGetGcoDualWieldSkill(pair, out Skills.SkillType dualSkill)
                    ? new SdwSkillContext(__instance, pair, dualSkill)
                    : default;
            }

            /// <summary>
            /// Runs whether or not the native hit threw. Restore always puts back the previous
            /// skill context, but returns true only for pair attacks.
            /// </summary>
            public static Exception Finalizer(Exception __exception, SdwHitSnapshot __state)
            {
                // The pair-specific side tables are cleared only when a pair hit fails, since the
                // normal path is expected to consume them. Returning the original exception
                // rethrows it; returning null would swallow it.
                if (__state.Restore() && __exception != null)
                {
                    SdwAlteredSharedData?.Clear();
                    SdwOriginalHitPointType?.SetValue(null, null);
                }
                return __exception;
            }
        }
        /// <summary>Native attack fields captured across a pair-collision fallback.</summary>
        private readonly partial struct SdwHitSnapshot
        {
            /// <summary>
            /// The _entered flag separates a real snapshot from default(SdwHitSnapshot), whose
            /// Restore does nothing. Weapon, angle and hit point type are read for every attack,
            /// but _attack stays null for non-pairs, so only pairs get those fields written back.
            /// </summary>
            public SdwHitSnapshot(Attack attack, SdwPair pair)
            {
                _entered = true;
                _previousSkillContext = ActiveSdwSkillContext;
                _attack = pair != null ? attack : null;
                _weapon = attack.GetWeapon();
                _angle = attack.m_attackAngle;
                _hitPointType = attack.m_hitPointtype;
                _left = pair == null ? default(SdwSharedSnapshot) : new SdwSharedSnapshot(pair.Left.m_shared);
                _right = pair == null ? default(SdwSharedSnapshot) : new SdwSharedSnapshot(pair.Right.m_shared);
            }

            /// <summary>
            /// Restores the skill context before the pair check, so non-pair hits also unwind
            /// nested context changes. AttackWeaponRef returns a writable reference, which lets the
            /// private weapon field be assigned directly.
            /// </summary>
            public bool Restore()
            {
                if (!_entered) return false;
                ActiveSdwSkillContext = _previousSkillContext;
                if (_attack == null) return false;
                _left.Restore();
                _right.Restore();
                AttackWeaponRef(_attack) = _weapon;
                _attack.m_attackAngle = _angle;
                _attack.m_hitPointtype = _hitPointType;
                return true;
            }
        }
        /// <summary>
        /// Captures one pair hit. TryGetDamageSkill answers only for the same Attack instance: the
        /// left item maps to DualSkill and the right item maps to WeaponSkill. Any other weapon
        /// leaves the default value, which reports false.
        /// </summary>
        private readonly struct SdwSkillContext
        {
            public readonly Attack Attack;
            public readonly Player Player;
            public readonly Skills.SkillType WeaponSkill;
            public readonly Skills.SkillType DualSkill;
            public SdwSkillContext(Attack attack, SdwPair pair, Skills.SkillType dualSkill)
            {
                Attack = attack; 
                Player = pair.Owner;
                WeaponSkill = pair.Skill;
                DualSkill = dualSkill;
                _left = pair.Left;
                _right = pair.Right;
            }

            /// <summary>
            /// Example: if a collision reselects the right-hand item during the hit, GetWeapon
            /// returns _right and the result is WeaponSkill. If the reselected item is neither
            /// stored item, the method returns false. A resolved skill equal to the enum's default
            /// value is also treated as not found.
            /// </summary>
            public bool TryGetDamageSkill(Attack attack, out Skills.SkillType skill)
            {
                skill = default;
                if (Attack != attack || Player == null) return false;
                ItemDrop.ItemData weapon = attack.GetWeapon();
                if (ReferenceEquals(weapon, _left)) skill = DualSkill;
                else if (ReferenceEquals(weapon, _right)) skill = WeaponSkill;
                return skill != default;
            }
            private readonly ItemDrop.ItemData _left;
            private readonly ItemDrop.ItemData _right;
        }
        private readonly struct SdwCategoryDefinition
        {
            public readonly WeaponCategory Category;
            public readonly WeaponCategory BaseCategory;
            public readonly Skills.SkillType Skill;
            public readonly string Section;
            public readonly string FeaturePrefix;
            public readonly string CommandName;
            public SdwCategoryDefinition(WeaponCategory category, WeaponCategory baseCategory, Skills.SkillType skill, string section, string commandName)
            {
                Category = category;
                BaseCategory = baseCategory;
                Skill = skill;
                Section = section;
                // The prefix is the section name followed by " - "; for section "Axes" it becomes
                // "Axes - ".
                FeaturePrefix = section + " - ";
                CommandName = commandName;
            }
        }
        /// <summary>
        /// Plain holder for one hit candidate: the object, its collider, the contact point and its
        /// distance.
        /// </summary>
        private sealed class DirectSledgeHitPoint
        {
            public GameObject Go;
            public Collider Collider;
            public Vector3 Point;
            public float Distance;
        }
        /// <summary>
        /// Each instance is registered in SpearSeats under its ZSyncAnimation and unregisters
        /// itself in OnDestroy. The native pose is captured at Init, so Init must run before any
        /// seat blend moves the transform.
        /// </summary>
        private sealed class GcoSpearSeat : MonoBehaviour
        {
            /// <summary>
            /// Maximum wait after the throw trigger for the owner to enter an attack. Without it, a
            /// trigger that never starts an attack would keep the spear unseated forever.
            /// </summary>
            private const float ThrowStartGraceSeconds = 0.6f;
            internal Character _owner;
            private string _throwTrigger = string.Empty;
            private ZSyncAnimation _zanim;
            private Animator _animator;
            private Vector3 _nativePosition;
            private Vector3 _seatPosition;
            private Vector3 _fromPosition;
            private Quaternion _nativeRotation;
            private Quaternion _seatRotation;
            private Quaternion _fromRotation;
            private bool _measured;
            private bool _measurable;
            private bool _seated;
            private bool _throwing;
            private bool _throwAttackSeen;
            private float _throwStart;
            private float _blend = 1f;
            private float _buttwardShiftFraction;
            internal void Init(Character owner, ZSyncAnimation zanim, Animator animator, string throwTrigger, float buttwardShiftFraction)
            {
                _owner = owner;
                _zanim = zanim;
                _animator = animator;
                _throwTrigger = throwTrigger;
                _buttwardShiftFraction = buttwardShiftFraction;
                _nativePosition = transform.localPosition;
                _nativeRotation = transform.localRotation;
                // Overwrites any earlier seat for the same animation component. The older seat's
                // OnDestroy then leaves this entry alone, because it checks reference identity
                // first.
                SpearSeats[zanim] = this;
            }
            /// <summary>Restores the unmodified spear pose.</summary>
            internal void Release()
            {
                // Snaps straight to the native pose without blending, then destroys the component,
                // so no later LateUpdate can move the spear again.
                transform.localPosition = _nativePosition;
                transform.localRotation = _nativeRotation;
                enabled = false;
                UnityEngine.Object.Destroy(this);
            }
            internal void OnTrigger(string name)
            {
                // An empty trigger name disables throw detection entirely. Setting _throwing
                // forces the seat off in LateUpdate, which blends the spear back to its native
                // pose.
                if (string.IsNullOrEmpty(_throwTrigger) || name != _throwTrigger) return;
                _throwing = true;
                _throwAttackSeen = false;
                _throwStart = Time.time;
                // Return the model to its native pose before the projectile is created.
                if (ShouldLogDebug("SpearAlternateMoveset", "throw", 0.5f)) WriteDebugEvent("SpearAlternateMoveset", SafeName(_owner) + " throws; the spear returns to its own grip.");
            }
            /// <summary>Applies the atgeir grip and cancels the seat when the spear is thrown.</summary>
            private void LateUpdate()
            {
                // Throw state ends on the first frame out of attack once an attack has been seen.
                // If no attack appears, it ends by the grace period: a trigger at t=10 clears
                // after t=10.6.
                if (_throwing)
                {
                    bool attacking = _owner != null && _owner.InAttack();
                    if (attacking) _throwAttackSeen = true;
                    else if (_throwAttackSeen || Time.time - _throwStart > ThrowStartGraceSeconds) _throwing = false;
                }
                // The seat applies only while the animator's state integer equals 7 and no throw
                // is in progress.
                bool seat = !_throwing && _animator != null && _animator.GetInteger(AnimatorStateIntHash) == 7;
                // Measurement happens once per component lifetime, on the first seated frame. A
                // model that fails measurement never seats, even on later frames.
                if (seat && !_measured)
                {
                    _measured = true;
                    _measurable = TryMeasureSpearSeat(transform, _nativePosition, _nativeRotation, _buttwardShiftFraction, out _seatPosition, out _seatRotation, out bool pointsAlongZ);
                    if (ShouldLogDebug("SpearAlternateMoveset", "seat", 0.5f))
                        WriteDebugEvent("SpearAlternateMoveset", _measurable
                            ? string.Format("{0}'s spear seated along the atgeir shaft, turned end for end with its point at {1}: position {2}, rotation {3}.", SafeName(_owner), pointsAlongZ ? "-Z" : "+Z", _seatPosition, _seatRotation.eulerAngles)
                            : SafeName(_owner) + "'s spear model has no shaft along its own Z; it keeps its own grip.");
                }
                if (seat && !_measurable) seat = false;
                // Each change of target starts a new blend from the current transform. An
                // interrupted blend therefore continues from where it stopped instead of jumping.
                if (seat != _seated)
                {
                    _seated = seat;
                    _fromPosition = transform.localPosition;
                    _fromRotation = transform.localRotation;
                    _blend = 0f;
                }
                // Once the blend completes, the transform is no longer written, so other code may
                // move it until the next seat change.
                if (_blend >= 1f) return;
                // The blend spans SpearSeatBlendSeconds of frame time, then SmoothStep eases it.
                // For example, _blend 0.25 gives s = 0.15625, and _blend 0.5 gives s = 0.5.
                _blend = Mathf.Min(1f, _blend + Time.deltaTime / SpearSeatBlendSeconds);
                float s = Mathf.SmoothStep(0f, 1f, _blend);
                transform.localPosition = Vector3.Lerp(_fromPosition, _seated ? _seatPosition : _nativePosition, s);
                transform.localRotation = Quaternion.Slerp(_fromRotation, _seated ? _seatRotation : _nativeRotation, s);
            }
            /// <summary>Removes the registry entry when this seat leaves its instance.</summary>
            private void OnDestroy()
            {
                GcoSpearSeat seat;
                // Removes the entry only if it still points to this seat, so a replacement
                // registered by a later Init survives.
                if (_zanim != null && SpearSeats.TryGetValue(_zanim, out seat) && ReferenceEquals(seat, this))
                    SpearSeats.Remove(_zanim);
            }
        }
        /// <summary>
        /// Global special attack settings, each paired with a PvP variant for damage, stagger,
        /// knockback and hit stop.
        /// </summary>
        private sealed class SpecialAttackGlobalConfig
        {
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<float> Damage;
            public ConfigEntry<float> Stagger;
            public ConfigEntry<float> StaminaRate;
            public ConfigEntry<float> AnimationSpeed;
            public ConfigEntry<float> RecoveryAnimationSpeed;
            public ConfigEntry<float> Movement;
            public ConfigEntry<float> Rotation;
            public ConfigEntry<float> KnockbackForce;
            public ConfigEntry<float> HitStopDuration;
            public ConfigEntry<float> PvpDamage;
            public ConfigEntry<float> PvpStagger;
            public ConfigEntry<float> PvpKnockbackForce;
            public ConfigEntry<float> PvpHitStopDuration;
            public ConfigEntry<float> Adrenaline;
        }
        /// <summary>
        /// Each prefix pulls the acting character from a different patched method's instance or
        /// argument and opens a scope. Harmony passes that scope to Finalizer, which restores the
        /// outer actor.
        /// </summary>
        private static class VanillaVikingPatches
        {
            public static void OwnerArgumentPrefix(Character owner, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(owner); }

            public static void CharacterArgumentPrefix(Character character, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(character); }

            public static void CharacterPrefix(Character __instance, ref VanillaVikingScope __state)
            {
                __state = new VanillaVikingScope(__instance);
                // Only this entry point also refreshes the character's remote choice before native
                // code runs.
                RefreshRemoteVanillaVikingChoice(__instance);
            }

            public static void AttackStartPrefix(Humanoid character, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(character); }

            public static void AttackPrefix(Attack __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(AttackCharacterRef(__instance)); }

            public static void DamagePrefix(HitData hit, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(GetAttacker(hit)); }

            public static void AiPrefix(BaseAI __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(BaseAICharacterRef(__instance)); }

            public static void ProjectilePrefix(Projectile __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(VanillaVikingProjectileOwnerRef(__instance)); }

            public static void AoePrefix(Aoe __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(VanillaVikingAoeOwnerRef(__instance)); }

            public static void SpawnPrefix(SpawnAbility __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(VanillaVikingSpawnOwnerRef(__instance)); }

            public static void StatusPrefix(StatusEffect __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(__instance.m_character); }

            public static void SeManPrefix(SEMan __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(SEManCharacterRef(__instance)); }

            public static void AnimationPrefix(CharacterAnimEvent __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(CharacterAnimEventOwnerRef(__instance)); }

            /// <summary>
            /// Armor stands and non-player equipment get a null actor, but the scope still marks
            /// the actor as known.
            /// </summary>
            public static void EquipmentPrefix(VisEquipment __instance, ref VanillaVikingScope __state) { __state = new VanillaVikingScope(__instance.m_isPlayer && !__instance.m_isArmorStand ? GetVisEquipmentActor(__instance) : null); }

            /// <summary>
            /// If the prefix did not run, __state is default, _entered is false, and Dispose
            /// changes nothing. The exception is returned so it still propagates.
            /// </summary>
            public static Exception Finalizer(Exception __exception, VanillaVikingScope __state) { __state.Dispose(); return __exception; }
        }
        /// <summary>
        /// Sets the actor context while native gameplay is resolving
        /// and restores the caller's context on exit.
        /// </summary>
        private readonly struct VanillaVikingScope : IDisposable
        {
            private readonly Character _previous;
            private readonly bool _known;
            private readonly bool _entered;

            /// <summary>
            /// Saves the current actor and flag before replacing them, so nested scopes unwind in
            /// last-in-first-out order. A null actor still sets the known flag to true.
            /// </summary>
            public VanillaVikingScope(Character actor)
            {
                _previous = VanillaVikingActor;
                _known = VanillaVikingActorKnown;
                _entered = true;
                VanillaVikingActor = actor;
                VanillaVikingActorKnown = true;
            }

            public void Dispose()
            {
                if (!_entered) return;
                VanillaVikingActor = _previous;
                VanillaVikingActorKnown = _known;
            }
        }
        private sealed class VanillaVikingRemoteChoice
        {
            public bool Enabled;

            public VanillaVikingRemoteChoice(bool enabled) { Enabled = enabled; }
        }
        private sealed class VisEquipmentActor
        {
            public readonly Character Actor;

            public VisEquipmentActor(Character actor) { Actor = actor; }
        }
        /// <summary>
        /// Extra payload for a stagger call. Slot 1 of Arguments is fixed to this object at
        /// construction; slot 0 is left for the caller to fill.
        /// </summary>
        private sealed class StaggerFacingTail : ISerializableParameter
        {
            internal ZDOID Source;
            internal readonly object[] Arguments = new object[2];

            internal StaggerFacingTail() { Arguments[1] = this; }

            /// <summary>
            /// The wire format is the magic number, then version 1, then the source ZDOID.
            /// Deserialize reads the fields in the same order.
            /// </summary>
            public void Serialize(ref ZPackage pkg)
            {
                pkg.Write(StaggerFacingMagic);
                pkg.Write(1);
                pkg.Write(Source);
            }

            public void Deserialize(ref ZPackage pkg)
            {
                // Short-circuit evaluation skips the version read when the magic is wrong. Either
                // mismatch throws, so an unknown payload is never half-read into Source.
                if (pkg.ReadInt() != StaggerFacingMagic || pkg.ReadInt() != 1)
                    throw new InvalidDataException("Unsupported stagger facing context.");
                Source = pkg.ReadZDOID();
            }
        }
        private sealed class StatusMeterHudRow
        {
            public RectTransform Root, Fill;
            public Image FillImage, EdgeImage, IconImage;
            public GameObject Edge;
            public int Key, IconHash, Kind = -1;
            public float Shown, Width = -1f;
            public bool Triggered, Visible;
        }
        private sealed class StatusEffectGlobalRows
        {
            public ConfigEntry<float> Chance, PvpChance, Duration, PvpDuration, Damage, PvpDamage;
        }
        /// <summary>
        /// The four arrays are parallel: index i of Keys, Values, Times, Filled and Statuses all
        /// describe the same meter slot. PvpTarget is recomputed from the target on every read.
        /// </summary>
        private sealed class StatusMeterSet
        {
            private readonly Character Target;
            public bool PvpTarget { get { return IsPvpLikeTarget(Target); } }
            public readonly int[] Keys = new int[4];
            public readonly float[] Values = new float[4];
            public readonly float[] Times = new float[4];
            public readonly float[] Filled = new float[4];
            public readonly int[] Statuses = new int[4];

            public StatusMeterSet(Character target)
            {
                Target = target;
                // Filled starts at negative infinity rather than zero, so any recorded time
                // compares later than an unused slot.
                for (int i = 0; i < 4; i++) Filled[i] = float.NegativeInfinity;
            }
        }
        private sealed class GearIdentity
        {
            public int Generation;
            public string PrefabName = string.Empty;
            public bool PrefabUnresolved;
            public int TriedDropPrefabId;
            public bool GrapplingHook, NamedTowerShield, NamedBuckler, Dundr, HimminAfl, LightningByName, AbyssalHarpoon, Bomb, BuiltinWeaponExcluded;
            public ArmorWeightClass? NamedArmorWeight;
            public StaffConfig Staff;
            public object ProfileSource;
            public WeaponProfileDefinition ProfileEntry;
        }
        private sealed class WeaponEffectChanceMap
        {
            public string Text = string.Empty;
            /// <summary>
            /// Keys compare without regard to case.
            /// </summary>
            public readonly Dictionary<string, float> Values = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        }
        private sealed class WeaponEffectChanceRule
        {
            public readonly float Base;
            public readonly float Wet, Staggered, Unaware;
            public readonly float Duration, Damage;
            public readonly bool Overrides;
            public readonly int MeterKey;

            public WeaponEffectChanceRule(float baseChance, float wet, float staggered, float unaware, bool overrides = true, float duration = 1f, float damage = 1f, int meterKey = 0)
            {
                // Only Base is clamped to 0 to 1; the three condition values are stored as given.
                Base = Mathf.Clamp01(baseChance);
                Wet = wet;
                Staggered = staggered;
                Unaware = unaware;
                Overrides = overrides;
                Duration = duration;
                Damage = damage;
                MeterKey = meterKey;
            }
            /// <summary>
            /// Any nonzero MeterKey marks the rule as meter-driven.
            /// </summary>
            public bool Meter { get { return MeterKey != 0; } }

            /// <summary>
            /// A negative condition value means the condition is not configured. The highest
            /// applicable configured value wins, and Base is used only when none apply. Example:
            /// Base 0.2, Wet 0.5, Staggered 0.8, Unaware -1. A wet, staggered target gets 0.8, a
            /// wet-only target gets 0.5, and an unaware-only target gets 0.2. A configured 0 still
            /// overrides Base.
            /// </summary>
            public float Resolve(bool wet, bool staggered, bool unaware)
            {
                float condition = -1f;
                if (wet && Wet >= 0f) condition = Wet;
                if (staggered && Staggered >= 0f) condition = Mathf.Max(condition, Staggered);
                if (unaware && Unaware >= 0f) condition = Mathf.Max(condition, Unaware);
                return condition < 0f ? Base : condition;
            }
        }
        private sealed class WeaponEffectTargetState
        {
            public readonly bool Wet, Staggered, Unaware;

            /// <summary>
            /// Reads wetness and stagger once at construction, so later changes to the victim are
            /// not reflected. The victim must not be null.
            /// </summary>
            public WeaponEffectTargetState(Character victim, bool unaware)
            {
                Wet = victim.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
                Staggered = victim.IsStaggering();
                Unaware = unaware;
            }
        }
        private sealed class WeaponEffectProcPlacement
        {
            public readonly Vector3 Position;
            public readonly Quaternion Rotation;
            public readonly int Count;

            public WeaponEffectProcPlacement(Vector3 position, Quaternion rotation, int count)
            {
                Position = position;
                Rotation = rotation;
                Count = count;
            }
        }
        private static class WeaponEffectProjectilePatches
        {
            /// <summary>
            /// Records a target only when modifiers are active, the projectile has a registered
            /// source, and its own or PvP spawn rule overrides. Otherwise the returned state is not
            /// entered and the finalizer does nothing.
            /// </summary>
            public static void Prefix(Projectile __instance, Collider collider, Vector3 normal, out State __state)
            {
                __state = new State();
                if (!WeaponModifiersActive || !WeaponEffectSources.TryGetValue(__instance, out WeaponEffectSource source))
                    return;
                if (source.SpawnRule?.Overrides != true && source.Pvp?.SpawnRule?.Overrides != true) return;
                // Any existing record is saved so a nested impact can put it back.
                // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
                // before adding.
                Targets.TryGetValue(__instance, out ImpactTarget previous);
                __state.Previous = previous;
                __state.Entered = true;
                Targets.Remove(__instance);
                GameObject hit = collider != null ? Projectile.FindHitObject(collider) : null;
                // The target is null when there is no collider, no hit object, or no IDestructible
                // on it.
                Targets.Add(__instance, new ImpactTarget(hit != null ? hit.GetComponent<IDestructible>() : null, normal));
            }
            public static Exception Finalizer(Projectile __instance, State __state, Exception __exception)
            {
                if (__state == null || !__state.Entered) return __exception;
                Targets.Remove(__instance);
                // Restores the outer record if there was one; otherwise the projectile is left
                // with no record.
                if (__state.Previous is ImpactTarget previous) Targets.Add(__instance, previous);
                return __exception;
            }
            /// <summary>
            /// Matches by reference only. A null recorded target therefore also matches a null
            /// query.
            /// </summary>
            public static bool IsImpactTarget(Projectile projectile, IDestructible target)
            {
                return Targets.TryGetValue(projectile, out ImpactTarget impact) && ReferenceEquals(impact.Target, target);
            }
            public static Vector3 GetImpactNormal(Projectile projectile)
            {
                // Returns Vector3.zero when the projectile has no active impact record.
                return Targets.TryGetValue(projectile, out ImpactTarget impact) ? impact.Normal : Vector3.zero;
            }
            /// <summary>
            /// Weak keys let destroyed projectiles drop their entries without explicit cleanup.
            /// </summary>
            private static readonly ConditionalWeakTable<Projectile, ImpactTarget> Targets = new ConditionalWeakTable<Projectile, ImpactTarget>();
            private sealed class ImpactTarget
            {
                public ImpactTarget(IDestructible target, Vector3 normal) { Target = target; Normal = normal; }

                public readonly IDestructible Target;
                public readonly Vector3 Normal;
            }
            public sealed class State
            {
                internal object Previous;
                internal bool Entered;
            }
        }
        private sealed class NativeChanceMapCache
        {
            public string Text = string.Empty;
            /// <summary>
            /// Holds parsed float pairs alongside the text they were read from.
            /// </summary>
            public readonly List<KeyValuePair<float, float>> Pairs = new List<KeyValuePair<float, float>>();
        }
        private sealed class WeaponEffectConditionConfig
        {
            public ConfigEntry<float> Percent, Multiplier, PvpPercent, PvpMultiplier;
        }
        private sealed class WeaponEffectRowConfig
        {
            public ConfigEntry<float> Duration, Damage, PvpDuration, PvpDamage;
            /// <summary>
            /// All four slots start null until filled.
            /// </summary>
            public readonly WeaponEffectConditionConfig[] Conditions = new WeaponEffectConditionConfig[4];
        }
        private sealed class WeaponEffectConfig
        {
            public ConfigEntry<float> Chance, Duration, Damage;
            public ConfigEntry<string> Unconditional, OnWet, OnStaggered, OnUnaware;
            public ConfigEntry<float> PvpChance, PvpDuration, PvpDamage;
            public ConfigEntry<string> NativeChanceMap, PvpNativeChanceMap;
            /// <summary>
            /// Row names compare without regard to case.
            /// </summary>
            public readonly Dictionary<string, WeaponEffectRowConfig> Rows = new Dictionary<string, WeaponEffectRowConfig>(StringComparer.OrdinalIgnoreCase);
            public readonly ConfigEntry<string>[] PvpMaps = new ConfigEntry<string>[4];
            public string Section = string.Empty;
        }
        private sealed class WeaponEffectSource
        {
            public readonly float Chance;
            public readonly float Duration;
            public readonly float Damage;
            public readonly GameObject SpawnPrefab;
            public readonly bool IsProc;
            public readonly WeaponEffectChanceRule StatusRule, SpawnRule;
            public readonly ItemDrop.ItemData.SharedData StatusShared;
            public readonly int StatusHash;
            public readonly string WeaponPrefab;
            public WeaponEffectSource Pvp;
            public Character Owner;
            public readonly int ItemQuality, ItemWorldLevel;
            public readonly WeaponEffectProcPlacement Placement;
            public bool DeferStatus;
            public bool DeferAmmoStatus, DeferSpawn;
            public float SpawnNativeChance, AmmoStatusChance;
            public int AmmoStatusHash;

            public WeaponEffectSource(float chance, float duration, float damage, GameObject spawn = null, bool isProc = false, WeaponEffectChanceRule statusRule = null, WeaponEffectChanceRule spawnRule = null, ItemDrop.ItemData.SharedData statusShared = null, int statusHash = 0, string weaponPrefab = "", int quality = 1, int worldLevel = 0, WeaponEffectProcPlacement placement = null)
            {
                Chance = chance;
                Duration = duration;
                Damage = damage;
                SpawnPrefab = spawn;
                IsProc = isProc;
                StatusRule = statusRule;
                SpawnRule = spawnRule;
                StatusShared = statusShared;
                StatusHash = statusHash;
                WeaponPrefab = weaponPrefab;
                ItemQuality = quality;
                ItemWorldLevel = worldLevel;
                Placement = placement;
            }

            /// <summary>
            /// Returns this object if it is already a proc. Otherwise it builds a proc copy whose
            /// duration and damage come from SpawnRule when present, and from this source when not.
            /// The copy keeps Chance, SpawnPrefab and WeaponPrefab. It drops both rules, the status
            /// data, Placement, Pvp, Owner and the defer fields, and resets quality to 1 and world
            /// level to 0.
            /// </summary>
            public WeaponEffectSource AsProc()
            {
                return IsProc ? this : new WeaponEffectSource(
                    Chance,
                    SpawnRule?.Duration ?? Duration,
                    SpawnRule?.Damage ?? Damage,
                    SpawnPrefab,
                    true,
                    weaponPrefab: WeaponPrefab);
            }
        }
        private sealed class WeaponEffectBaseline
        {
            /// <summary>
            /// Captures the effect's time to live and, for SE_Stats only, its health per tick;
            /// other effect types record 0 for the tick value.
            /// </summary>
            public WeaponEffectBaseline(StatusEffect effect)
            {
                Ttl = effect.m_ttl;
                SE_Stats stats = effect as SE_Stats;
                HealthPerTick = stats != null ? stats.m_healthPerTick : 0f;
            }

            /// <summary>
            /// Writes the captured values back so changes made to the effect can be undone. A
            /// non-SE_Stats effect has only its time to live restored.
            /// </summary>
            public void Restore(StatusEffect effect)
            {
                effect.m_ttl = Ttl;
                SE_Stats stats = effect as SE_Stats;
                if (stats != null) stats.m_healthPerTick = HealthPerTick;
            }

            public readonly float Ttl, HealthPerTick;
        }
    }
}
