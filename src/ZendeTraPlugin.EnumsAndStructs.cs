/*
 * Declares the shared data types for the plugin's partial class: per-attack weapon profile state,
 * a disposable scope that unwinds profile config overlays, a reference-identity key for overridden
 * fields, YAML editor drafts and rows, and many small state structs and flag enums for input,
 * hits, lag compensation and reach checks. Most are plain holders with no logic. The logic sits in
 * WeaponProfileConfigScope.Dispose and WeaponProfileStartAttackState, which undo changes in a
 * fixed order and at most once. NativeFieldKey hashes and compares by object identity, so
 * equal-valued but distinct targets stay separate keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Valheim.SettingsGui;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private sealed partial class WeaponProfileChainState
        {
            public string PrimaryProfile = string.Empty;
            /// <summary>
            /// Starts at -9999 so that, before any success is recorded, the stored time lies far
            /// before any real clock value the plugin compares it with.
            /// </summary>
            public float PrimaryLastSuccessTime = -9999f;

            public string SecondaryProfile = string.Empty;
            /// <summary>
            /// Same sentinel as the primary slot; primary and secondary chains keep their profile
            /// and time apart.
            /// </summary>
            public float SecondaryLastSuccessTime = -9999f;
        }

        /// <summary>
        /// Mutable holder filled field by field; it carries the same values that
        /// WeaponProfileAttackRuntime takes in its constructor.
        /// </summary>
        private sealed class PendingWeaponProfileAttack
        {
            public WeaponProfileDefinition Profile;
            public WeaponProfileAttackStep Step;
            public bool Secondary;
            public int Index;
            public AttackRole Role;
            public bool HasVanillaPrimaryRotationBaseline;
            public float VanillaPrimaryRotationBaseline;
            /// <summary>
            /// Nullable, so null means no movement baseline was captured, while the rotation
            /// baseline uses the separate HasVanillaPrimaryRotationBaseline flag instead.
            /// </summary>
            public float? VanillaPrimaryMovementBaseline;
        }

        /// <summary>
        /// Immutable once built: every property is get-only and is set only in the constructor.
        /// </summary>
        private sealed class WeaponProfileAttackRuntime
        {
            /// <summary>
            /// The three baseline parameters are optional; when omitted the runtime has no rotation
            /// baseline (flag false, value 0) and a null movement baseline.
            /// </summary>
            public WeaponProfileAttackRuntime(
                WeaponProfileDefinition profile,
                WeaponProfileAttackStep step,
                AttackRole role,
                bool secondary,
                int stepIndex,
                bool hasExplicitRole,
                bool hasVanillaPrimaryRotationBaseline = false,
                float vanillaPrimaryRotationBaseline = 0f,
                float? vanillaPrimaryMovementBaseline = null)
            {
                Profile = profile;
                Step = step;
                Role = role;
                Secondary = secondary;
                StepIndex = stepIndex;
                HasExplicitRole = hasExplicitRole;
                HasVanillaPrimaryRotationBaseline = hasVanillaPrimaryRotationBaseline;
                VanillaPrimaryRotationBaseline = vanillaPrimaryRotationBaseline;
                VanillaPrimaryMovementBaseline = vanillaPrimaryMovementBaseline;
            }

            public WeaponProfileDefinition Profile { get; }
            public WeaponProfileAttackStep Step { get; }
            public AttackRole Role { get; }
            public bool Secondary { get; }
            public int StepIndex { get; }
            public bool HasExplicitRole { get; }
            public bool HasVanillaPrimaryRotationBaseline { get; }
            public float VanillaPrimaryRotationBaseline { get; }
            public float? VanillaPrimaryMovementBaseline { get; }
        }

        /// <summary>
        /// Read-only bundle of the profile, its per-step config overrides and the raw overlay plan
        /// in effect for one attack.
        /// </summary>
        private readonly struct WeaponProfileRuntimeContext
        {
            public WeaponProfileRuntimeContext(WeaponProfileDefinition profile, Dictionary<ConfigEntryBase, object> stepOverrides,
                RawOverlayPlan rawConfigOverrides = null, bool builtinWeaponExcluded = false)
            {
                Profile = profile;
                BuiltinWeaponExcluded = builtinWeaponExcluded;
                StepOverrides = stepOverrides;
                // Falls back in order: the plan passed in, then the profile's own
                // RawConfigOverrides, then RawOverlayPlan.Empty, so a null profile with no plan
                // still gives RawOverlayPlan.Empty here rather than null.
                RawConfigOverrides = rawConfigOverrides ?? profile?.RawConfigOverrides ?? RawOverlayPlan.Empty;
            }

            public WeaponProfileDefinition Profile { get; }
            public Dictionary<ConfigEntryBase, object> StepOverrides { get; }
            public RawOverlayPlan RawConfigOverrides { get; }
            public bool BuiltinWeaponExcluded { get; }
        }

        /// <summary>
        /// Disposable handle that undoes one profile config push: it restores and releases a raw
        /// overlay frame, trims WeaponProfileContextStack back, then resumes overlays that were
        /// suspended for it. A default instance does nothing but call
        /// ResumeWeaponProfileRawOverlays with null.
        /// </summary>
        internal readonly struct WeaponProfileConfigScope : IDisposable
        {
            private readonly bool _pushed;
            private readonly int _restoreDepth;
            private readonly RawOverlayFrame _rawOverlay;
            private readonly int _rawStamp;
            private readonly List<SuspendedRawOverlay> _suspendedRawOverlays;

            internal WeaponProfileConfigScope(bool pushed, RawOverlayFrame rawOverlay = null,
                List<SuspendedRawOverlay> suspendedRawOverlays = null)
            {
                _pushed = pushed;
                // Taken as Count minus one, so the push must already be on the stack when the
                // scope is built; with 3 entries after the push, Dispose pops back down to 2.
                // Math.Max keeps an empty or missing stack at depth 0.
                _restoreDepth = pushed ? Math.Max(0, (WeaponProfileContextStack?.Count ?? 0) - 1) : 0;
                _rawOverlay = rawOverlay;
                // Stamp is captured now so Dispose can tell whether the frame still belongs to
                // this scope.
                _rawStamp = rawOverlay?.Stamp ?? 0;
                _suspendedRawOverlays = suspendedRawOverlays;
            }

            public void Dispose()
            {
                // If the frame's Stamp differs from the captured one, restore, pop and release are
                // all skipped for it. Otherwise the values are restored first, then the frame
                // leaves the overlay stack, then it is handed back to its plan.
                if (_rawOverlay != null && _rawOverlay.Stamp == _rawStamp)
                {
                    _rawOverlay.Restore();
                    PopWeaponProfileRawOverlay(_rawOverlay);
                    _rawOverlay.Plan.Release(_rawOverlay);
                }

                // Pops every entry above the saved depth, including any pushed later and not yet
                // popped.
                if (_pushed && WeaponProfileContextStack != null)
                    while (WeaponProfileContextStack.Count > _restoreDepth)
                        WeaponProfileContextStack.Pop();
                // Runs after this scope's own overlay and context are gone, so suspended overlays
                // come back on top of the state that existed before the scope.
                ResumeWeaponProfileRawOverlays(_suspendedRawOverlays);
            }
        }


        /// <summary>
        /// Holds what the attack start path changed so it can be undone: the weapon's attack slot
        /// swap and an optional config scope.
        /// </summary>
        private sealed class WeaponProfileStartAttackState
        {
            /// <summary>
            /// A struct field; HasScope tells whether it was actually set, since a default scope
            /// cannot be told apart by itself.
            /// </summary>
            public WeaponProfileConfigScope Scope;
            public bool HasScope;
            public ItemDrop.ItemData Weapon;
            public WeaponProfileDefinition Profile;
            public bool Secondary;
            public Attack OriginalAttack;
            public Attack SuppliedAttack;
            public PendingWeaponProfileAttack Pending;
            /// <summary>
            /// Together with ScopeDisposed, makes each undo step run at most once even if Restore
            /// is called several times.
            /// </summary>
            public bool WeaponSwapRestored;
            public bool ScopeDisposed;

            /// <summary>
            /// Marks itself done before any check, so an early return still counts as restored. The
            /// original attack is put back only if the slot still holds the supplied one, leaving a
            /// later replacement by other code untouched.
            /// </summary>
            public void RestoreWeaponSwap()
            {
                if (WeaponSwapRestored)
                    return;
                WeaponSwapRestored = true;
                if (Weapon?.m_shared == null || SuppliedAttack == null)
                    return;
                if (Secondary)
                {
                    if (ReferenceEquals(Weapon.m_shared.m_secondaryAttack, SuppliedAttack))
                        Weapon.m_shared.m_secondaryAttack = OriginalAttack;
                }
                else if (ReferenceEquals(Weapon.m_shared.m_attack, SuppliedAttack))
                    Weapon.m_shared.m_attack = OriginalAttack;
            }

            /// <summary>
            /// Idempotent: the first call sets ScopeDisposed, and the scope is disposed only when
            /// HasScope is set.
            /// </summary>
            public void DisposeScope()
            {
                if (ScopeDisposed)
                    return;
                ScopeDisposed = true;
                if (HasScope)
                    Scope.Dispose();
            }

            /// <summary>
            /// Puts the weapon's attack back before unwinding the config scope.
            /// </summary>
            public void Restore()
            {
                RestoreWeaponSwap();
                DisposeScope();
            }
        }

        /// <summary>
        /// Starts with the last applied value equal to the original, so before any write the two
        /// match.
        /// </summary>
        private sealed class NativeFieldOverrideState
        {
            public NativeFieldOverrideState(object originalValue)
            {
                OriginalValue = originalValue;
                LastAppliedValue = originalValue;
            }

            public object OriginalValue { get; }
            public object LastAppliedValue { get; set; }
        }

        /// <summary>
        /// Dictionary key for one field on one object, matched by reference identity of both target
        /// and FieldInfo.
        /// </summary>
        private readonly struct NativeFieldKey : IEquatable<NativeFieldKey>
        {
            private readonly object _target;
            private readonly FieldInfo _field;
            private readonly int _targetHash;

            public NativeFieldKey(object target, FieldInfo field)
            {
                _target = target;
                _field = field;
                // RuntimeHelpers.GetHashCode gives the identity hash and ignores any GetHashCode
                // override on the target, which matches the ReferenceEquals test in Equals; it is
                // computed once here.
                _targetHash = RuntimeHelpers.GetHashCode(target);
            }

            public bool Equals(NativeFieldKey other) =>
                ReferenceEquals(_target, other._target) && ReferenceEquals(_field, other._field);

            public override bool Equals(object obj) => obj is NativeFieldKey a && Equals(a);
            /// <summary>
            /// Multiplication binds before XOR: the target hash times 397, then XOR with the
            /// field's metadata token. Field must be non-null here.
            /// </summary>
            public override int GetHashCode() => _targetHash * 397 ^ _field.MetadataToken;
            public object Target => _target;
            public FieldInfo Field => _field;
        }
        /// <summary>
        /// Flattened YAML: each nested key path is one string key, matched case-insensitively,
        /// mapped to its value text.
        /// </summary>
        private sealed class FlatYamlDocument
        {
            /// <summary>
            /// Unit separator control character used to join key parts, so dots, spaces or slashes
            /// inside a key part do not split it.
            /// </summary>
            public const char Separator = '\u001f';

            public Dictionary<string, string> Values { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public static string Path(params string[] parts) => string.Join(Separator.ToString(), parts);
        }

        // Open YAML editor's working copy of one profile: 1:1 with the file's lines.
        private sealed class YamlProfileDraft
        {
            /// <summary>
            /// Full path of the profile file; FileName takes only its last segment.
            /// </summary>
            public string FilePath = string.Empty;
            /// <summary>
            /// Text as last read from disk; Dirty compares the current Text against it.
            /// </summary>
            public string DiskText = string.Empty;
            /// <summary>
            /// Edited lines; Text joins them with "\n" regardless of CrLf.
            /// </summary>
            public List<string> Lines = new List<string>();
            /// <summary>
            /// Records whether the file used CRLF endings; nothing in this class applies it.
            /// </summary>
            public bool CrLf;
            /// <summary>
            /// Null when there are no uncommitted edits; while set, Text returns it instead of
            /// joining Lines.
            /// </summary>
            public string PendingText;

            // Text-box keystrokes stay in memory; CommitText() folds them back into Lines once when editing stops.
            public void CommitText()
            {
                if (PendingText == null)
                    return;
                // Splits on '\n' only, so any '\r' left in the pending text stays at line ends;
                // "a\nb\n" becomes "a", "b" and a final empty line.
                Lines = PendingText.Split('\n').ToList();
                PendingText = null;
            }

            public string FileName => System.IO.Path.GetFileName(FilePath);

            public string Text => PendingText ?? string.Join("\n", Lines);

            /// <summary>
            /// Ordinal and uses Text, so uncommitted edits in PendingText already count as changes
            /// before CommitText runs.
            /// </summary>
            public bool Dirty => !string.Equals(Text, DiskText, StringComparison.Ordinal);
        }

        /// <summary>
        /// Immutable record of one parsed draft line with its depth, key path, block flag and a
        /// value start and end.
        /// </summary>
        private readonly struct YamlDraftLine
        {
            public YamlDraftLine(int index, int depth, string[] path, bool block, int valueStart, int valueEnd)
            {
                Index = index;
                Depth = depth;
                Path = path;
                Block = block;
                ValueStart = valueStart;
                ValueEnd = valueEnd;
            }

            public readonly int Index;
            public readonly int Depth;
            public readonly string[] Path;
            public readonly bool Block;
            public readonly int ValueStart;
            public readonly int ValueEnd;
        }

        // One row in the open YAML editor.
        private sealed class YamlEditorField
        {
            public string[] Path = Array.Empty<string>();
            public string Label = string.Empty;
            public string Help = string.Empty;
            public Type Type = typeof(string);
            public object[] Choices;
            public ConfigEntryBase Entry;
            public object Inherited;
            public string InheritedText = string.Empty;
            public YamlEditorInherit InheritKind;
            public bool LocalizedLabel;
        }

        /// <summary>
        /// Fields is a read-only reference, but its list contents are filled and changed freely.
        /// </summary>
        private sealed class YamlEditorGroup
        {
            public YamlEditorGroupKind Kind;
            public string Id = string.Empty;
            public string Title = string.Empty;
            public string TitleArg = string.Empty;
            public bool GlobalPlace;
            public string[] PlaceParts = Array.Empty<string>();
            public readonly List<YamlEditorField> Fields = new List<YamlEditorField>();
        }
        /// <summary>
        /// Byte-sized to keep the state small.
        /// </summary>
        private enum ActionClass : byte { None, Attack, Roll, Jump, Eat }

        /// <summary>
        /// Most fields come in pairs, one for the primary action and a Secondary counterpart.
        /// </summary>
        public struct ActionInputState
        {
            internal bool Active, DroppedPress, DroppedSecondaryPress;
            internal bool Parked, ParkedSecondary;
            internal float Timer, SecondaryTimer;
            internal bool ParkedPress, ParkedSecondaryPress, ParkedHold, ParkedSecondaryHold;
            internal bool Accept, AcceptSecondary;
            internal bool StoredPress, FreezeStored;
            internal int WipeCount, FlashCount;
        }

        /// <summary>
        /// Kind says which committed action is running; the other fields track its progress and
        /// jump phase.
        /// </summary>
        private struct ActionState
        {
            public CommittedAction Kind;
            public float Progress;
            public bool AttackHitSeen;
            public bool InAirAfterJump;
            public bool EarlyInJump;
        }

        private enum ArmorWeightClass { Light, Medium, Heavy }
        /// <summary>
        /// Same eight members in the same order as BalancedStartSlot and PhysicalDamageAttack, so
        /// their numeric values line up, 0 through 7.
        /// </summary>
        private enum AttackEffectSlot
        {
            Primary1,
            Primary2,
            Primary3,
            Primary4,
            Secondary,
            Running,
            Jump,
            Roll,
        }
        /// <summary>
        /// Bit 0 is never used: the first real flag is 1 &lt;&lt; 1, so None is 0 and no member
        /// equals 1.
        /// </summary>
        [Flags]
        private enum AttackRuntimeFlags
        {
            None = 0,
            SledgeAlternate = 1 << 1,
            HitRayEndHyperArmorCompleted = 1 << 2,
            Running = 1 << 3,
            Jump = 1 << 4,
            HitboxTriggered = 1 << 5,
            HitboxEventInProgress = 1 << 6,
            RecoveryAnimationSpeedApplied = 1 << 7,
            BlockCanceled = 1 << 8,
            BlockCancelRequested = 1 << 9,
            SdwCanceledBeforeHitbox = 1 << 10,
            AnimationInterrupted = 1 << 11,
            SpearAlternate = 1 << 12,
            EnemyRotationLocked = 1 << 13,
            Roll = 1 << 14,
            FallenRollCanceled = 1 << 15,
        }

        public enum AttackStartMarker : byte { None, Local, Creature }

        /// <summary>
        /// Each member names one reason a balanced window falls back, from a missing start snapshot
        /// to a bound found after a hit.
        /// </summary>
        private enum BalancedFallback : byte
        {
            NoStartSnapshot,
            NoAttackState,
            NoHitEvent,
            SeveralHitEvents,
            ZeroLength,
            BoundAfterHit,
        }

        private enum BalancedStartSlot : byte
        {
            Primary1,
            Primary2,
            Primary3,
            Primary4,
            Secondary,
            Running,
            Jump,
            Roll,
        }

        /// <summary>
        /// Stages a balanced window moves through, from None to Done.
        /// </summary>
        private enum BalancedWindow : byte { None, Pending, Bound, Armed, HitRayOnly, Done }

        private enum CommittedAction : byte { None, Attack, Roll, Stagger, Eat, Interact }

        private enum ConfigMenuControl
        {
            Toggle,
            Number,
            Slider,
            Text,
            Choice,
            Key,
            Color,
            Action,
        }

        /// <summary>
        /// All is 63, the six context bits 0 through 5 combined.
        /// </summary>
        [Flags]
        private enum ControllerContext
        {
            None = 0,
            Play = 1 << 0,
            Build = 1 << 1,
            Map = 1 << 2,
            Menu = 1 << 3,
            Radial = 1 << 4,
            Chat = 1 << 5,
            All = Play | Build | Map | Menu | Radial | Chat,
        }

        private enum ControllerPreset
        {
            Native, Classic, Default, Default2,
        }

        private enum ConfigMenuPvpFilter
        {
            All,
            PvE,
            PvP,
        }

        /// <summary>
        /// Two attack trigger hashes plus the attack a stagger stopped.
        /// </summary>
        private struct CreatureStaggerRecord
        {
            public int AttackTriggerHashA;
            public int AttackTriggerHashB;
            public Attack StaggerStoppedAttack;
        }
        private enum DamageBonusKind
        {
            Backstab,
            StaggeredEnemy,
            Flanking,
            CounterDamage,
        }

        private enum DefaultYamlInstallAction
        {
            Create,
            Overwrite,
            Unchanged,
            Blocked,
            Failed,
        }

        private enum DefaultYamlInstallNote
        {
            None,
            BlockedByOther,
            BlockedByUnknown,
            TargetUnreadable,
            TargetWriteFailed,
        }

        /// <summary>
        /// Dodge counterpart of the parking fields in ActionInputState, with a single timer and no
        /// secondary slot.
        /// </summary>
        public struct DodgeParkState
        {
            internal bool Parked;
            internal bool Tried;
            internal bool FreezeStored;
            internal float Timer;
            internal int WipeCount, FlashCount;
        }
        private enum EquipmentActionSlot { None, MainHand, OffHand, Armor }
        private struct EquipmentActionState { internal Player.MinorActionData Action; internal EquipmentActionSlot Slot; }
        /// <summary>
        /// Each value is stored both as read and as written, alongside an Entered flag.
        /// </summary>
        private struct FallenJumpTuningState
        {
            internal bool Entered;
            internal float Force, Cost;
            internal float ForceWritten, CostWritten;
        }
        private struct FallenMovementState
        {
            internal bool Entered;
            internal float Jog, Walk, Run, Crouch;
            internal float JogWritten, WalkWritten, RunWritten, CrouchWritten;
        }
        /// <summary>
        /// All is (1 &lt;&lt; 7) - 1 = 127, exactly the seven bits 0 through 6 used by the named
        /// flags.
        /// </summary>
        [Flags]
        private enum HitBonuses : byte
        {
            None = 0,
            Sneak = 1 << 0,
            SneakXp = 1 << 1,
            Execution = 1 << 2,
            Flank = 1 << 3,
            FlankDing = 1 << 4,
            Counter = 1 << 5,
            CounterDing = 1 << 6,
            All = (1 << 7) - 1,
        }
        /// <summary>
        /// Sender and expiry time kept next to the hit record they apply to.
        /// </summary>
        private struct HitMetadataEntry
        {
            public long Sender;
            public float Expires;
            public HitMetadataRecord Record;
        }
        [Flags]
        private enum HitParryFlags : byte
        {
            None = 0,
            CannotBeParried = 1 << 0,
            StanceStopsParryStagger = 1 << 1,
            PermissionStopsParryStagger = 1 << 2,
            /// <summary>
            /// All is 7, the three parry bits together.
            /// </summary>
            All = CannotBeParried | StanceStopsParryStagger | PermissionStopsParryStagger,
        }

        [Flags]
        private enum HitSections : byte
        {
            None = 0,
            Effect = 1 << 0,
            PvpStagger = 1 << 1,
            Bonus = 1 << 2,
            Curve = 1 << 3,
            Source = 1 << 4,
            Parry = 1 << 5,
            Reach = 1 << 6,
            Sent = 1 << 7,
            /// <summary>
            /// All is 255: the eight sections fill every bit of the byte.
            /// </summary>
            All = Effect | PvpStagger | Bonus | Curve | Source | Parry | Reach | Sent,
        }
        [Flags]
        private enum HitStacking : byte
        {
            None = 0,
            Sneak = 1 << 0,
            Execution = 1 << 1,
            Flank = 1 << 2,
            Counter = 1 << 3,
            /// <summary>
            /// All is 15, the four stacking bits together.
            /// </summary>
            All = Sneak | Execution | Flank | Counter,
        }

        [Flags]
        internal enum HyperArmorStaggerHitKind : byte
        {
            None = 0,
            Pvp = 1 << 0,
            BarBreak = 1 << 1,
            Flank = 1 << 2,
        }

        /// <summary>
        /// Saves the previous stagger kind and stagger meter value so they can be put back after a
        /// scope.
        /// </summary>
        public struct HyperArmorStaggerHitScopeState
        {
            internal bool Entered;
            internal bool HadPrevious;
            internal HyperArmorStaggerHitKind PreviousKind;
            internal PvpStaggerDurationScopeState DurationState;
            internal bool DecayPausePvp;
            internal bool NativeStaggerRan;
            internal bool RestoreStaggerMeter;
            internal float StaggerMeterBefore;
        }

        // ============ Weapon profile templates/config ============

        private enum ProfileTemplateAttackKind { Primary, Secondary }

        private enum IncomingParryStaggerSource : byte
        {
            None,
            Area,
            Projectile,
            ProjectileSplash,
            StandaloneAoe,
        }
        /// <summary>
        /// None is 0 by position; the other members are explicit powers of two so they combine as
        /// flags.
        /// </summary>
        [Flags]
        private enum JumpAttackState : byte
        {
            None,
            AirborneAttack = 1,
            AirborneJumpAttack = 2,
            RestartPrimary = 4,
        }

        /// <summary>
        /// Captures the jump timer and ground-touch values before a call so they can be compared
        /// after it.
        /// </summary>
        private struct JumpIFrameCallState
        {
            public bool Entered;
            public bool Eligible;
            public float JumpTimerBefore;
            public float GroundTouchBefore;
            public byte Refusal;
        }

        public struct JumpRefusalState
        {
            internal bool Refused;
            internal int EpicLootCombo;
        }
        /// <summary>
        /// Keeps the live value and the written value of the block timer and direction side by
        /// side, each with a written flag.
        /// </summary>
        private struct LagBlockState
        {
            public bool TimerWritten;
            public bool DirWritten;
            public float LiveTimer;
            public float WrittenTimer;
            public Vector3 LiveDir;
            public Vector3 WrittenDir;
        }
        internal enum LagCompensationMode
        {
            NoCompensation,
            FullCompensation,
            OnlyAbovePingCap,
        }

        /// <summary>
        /// One hit with its victim, the judgment reached, a double target time and the sample used.
        /// </summary>
        private struct LagFrame
        {
            public HitData Hit;
            public Character Victim;
            public LagJudgment Judgment;
            public double Target;
            public LagSample Sample;
        }

        internal enum LagJudgment : byte { Live, Rewound, TooLate }

        /// <summary>
        /// Snapshot of one character at a double-precision time: body shape, pose, and dodge, block
        /// and hyper armor state.
        /// </summary>
        private struct LagSample
        {
            public double Time;
            public Vector3 BodyA, BodyB;
            public float BodyRadius;
            public bool ColliderOn;
            public Vector3 Root;
            public Quaternion Rotation;
            public Vector3 Centre;
            public bool DodgeInvincible;
            public bool Blocking;
            public double BlockStart;
            public bool HyperArmor;
            public WeaponCategory HaCategory;
            public AttackRole HaRole;
            public HyperArmorMode HaMode;
            public object HaAttack;
            public bool CounterVulnerable;
        }

        private enum LockOnDeathMode
        {
            StopLockOn,
            FindNextTarget,
        }

        private enum LockOnPriority
        {
            CenterFirst,
            DistanceFirst,
        }
        internal enum ModConflictFallback
        {
            Retreat,
            TakeOver,
        }
        private enum ModFeature
        {
            Damage, Staggering, HyperArmor, CounterDamage, HitStop, AttackMovement,
            Animation, AttackRotation, HitRay, StealthAttributes, MultiTargetPenalty, Pvp,
            Resources, Blocking, Knockback, Execution, Flanking, RunningAttacks, JumpAttacks, Spread, RollAttacks,
        }

        private enum ModdedYamlRunKind
        {
            NoDatabase,
            NoVanillaList,
            FolderUnreadable,
            Done,
        }
        private enum PageAction
        {
            Recommended,
            Vanilla,
        }

        private enum PageCommand
        {
            Recommended,
            Vanilla,
            FormerReset,
            FormerApplyGoo,
        }
        private enum PhysicalDamageAttack
        {
            Primary1,
            Primary2,
            Primary3,
            Primary4,
            Secondary,
            Running,
            Jump,
            Roll,
        }

        /// <summary>
        /// Armed gates the stored noise centre and hit noise.
        /// </summary>
        private struct ProjectileLandingState
        {
            public bool Armed;
            public Vector3 NoiseCenter;
            public float HitNoise;
        }

        /// <summary>
        /// Two points and a radius, the same shape as the BodyA, BodyB and BodyRadius fields of
        /// LagSample.
        /// </summary>
        private struct ReachBody { public Vector3 A, B; public float Radius; }

        /// <summary>
        /// Geometry and pose for one reach cast; Filled and Sent mark whether it has been populated
        /// and sent.
        /// </summary>
        private struct ReachCastContext
        {
            public object Source;
            public Character Attacker;
            public int DamageDepth;
            public bool Filled;
            public bool Sent;
            public byte Kind;
            public byte Flags;
            public Vector3 PosePosition;
            public Quaternion PoseRotation;
            public Vector3 Origin;
            public Vector3 Direction;
            public Vector3 BoxOffset;
            public Vector3 HalfSize;
            public Quaternion BoxRotation;
            public float Angle;
            public float Range;
            public float Width;
            public float ExtraWidth;
            public float Height1;
            public float Height2;
            public float Radius;
            public float Gravity;
            public float BackLength;
            public Vector3 CloseRangeCentre;
        }

        /// <summary>
        /// Fair, or the reason a reach check could not be treated as fair.
        /// </summary>
        private enum ReachFairness : byte
        {
            Fair,
            NoSendTime,
            ClockNotSynced,
            PingAboveCap,
            LateHit,
        }
        /// <summary>
        /// Holds the first contact point and distance, plus a sum and count of all contacts.
        /// </summary>
        private struct ReachRayContact
        {
            public bool Hit;
            public Vector3 First, Sum;
            public float FirstDistance;
            public int Count;
        }
        /// <summary>
        /// Animation sync component with the two trigger hashes it uses.
        /// </summary>
        private struct RemoteAttackTriggers { public ZSyncAnimation Zanim; public int HashA, HashB; }
        private enum ReticleShape { Dot, Cross, Circle, Square }
    }
}
