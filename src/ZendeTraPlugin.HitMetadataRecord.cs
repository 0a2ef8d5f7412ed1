/*
 * Harmony patch methods and helper types for a combat plugin, each built around one original game
 * method that is bracketed by a prefix (or constructor) and a finalizer or Dispose. Movement and
 * jump values on a Character are written only for the length of the original call. Afterwards each
 * field is put back only if it still holds the value this call wrote. A per-actor lag diary and a
 * per-character hit-ray hyper armor scope are swapped into shared static state and restored in the
 * reverse order. An incoming hit is paired with a pooled metadata record and a lag frame that are
 * pushed in the prefix and popped in the finalizer, and the jump, clock and lag patches read or
 * adjust game state around those calls.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        #region FallenMovementTimingPatches
        private static partial class FallenMovementPatches
        {
            /// <summary>
            /// Pairs with a movement prefix that fills __state. Returning __exception unchanged
            /// passes any exception from the original method on as it was, so this finalizer only
            /// restores fields and never swallows or replaces an error.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            internal static Exception Finalizer(
                Character __instance,
                Exception __exception,
                FallenMovementState __state
            )
            {
                // Entered stays false when the prefix wrote nothing, so there is nothing of this
                // call's to put back.
                if (!__state.Entered)
                {
                    return __exception;
                }

                // Only the values this call wrote are changed back. If another mod
                // changed a field while the original method was running, that new
                // value belongs to that mod and the temporary movement period ends.
                if (__instance.m_speed == __state.JogWritten)
                {
                    // Example: saved Jog 4, written 6; if m_speed still reads 6 it goes back to 4,
                    // but if another mod set it to 7 during the call, 7 stays.
                    __instance.m_speed = __state.Jog;
                }

                if (__instance.m_walkSpeed == __state.WalkWritten)
                {
                    __instance.m_walkSpeed = __state.Walk;
                }

                if (__instance.m_runSpeed == __state.RunWritten)
                {
                    __instance.m_runSpeed = __state.Run;
                }

                if (__instance.m_crouchSpeed == __state.CrouchWritten)
                {
                    __instance.m_crouchSpeed = __state.Crouch;
                }

                return __exception;
            }
        }
        #endregion

        #region FallenJumpTuningPatches
        /// <summary>
        /// Scales jump force and stamina cost for the length of the jump-start call only, and only
        /// for a character IsGcoFallenWarrior accepts; the finalizer undoes whichever of the two
        /// writes is still in place.
        /// </summary>
        private static class FallenJumpTuningPatches
        {
            /// <summary>
            /// Priority.First puts this prefix ahead of other prefixes on the same method, so they
            /// already see the scaled values.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            internal static void Prefix(
                Character __instance,
                out FallenJumpTuningState __state
            )
            {
                // A default state has Entered false, which tells the finalizer to skip the restore
                // when this prefix returns early.
                __state = default(FallenJumpTuningState);

                // The temporary values exist only for the ordinary duration of the
                // jump-start method. Nothing outside this mod's confirmed Fallen Warrior
                // capability can reach this writer.
                if (!IsGcoFallenWarrior(__instance))
                {
                    return;
                }

                // Entered is set and the live values saved before any field is written, so the
                // finalizer always has the originals to restore.
                __state.Entered = true;
                __state.Force = __instance.m_jumpForce;
                __state.Cost = __instance.m_jumpStaminaUsage;

                // The configured multiplier is held to 0.05–10. Example: a setting of 20 becomes
                // 10, so a base force of 8 is written as 80; a setting of 0 becomes 0.05, giving
                // 0.4.
                float clampedForceMultiplier = Mathf.Clamp(
                    PlayerJumpForceMultiplier.Value,
                    0.05f,
                    10f
                );

                __state.ForceWritten = __state.Force * clampedForceMultiplier;
                __instance.m_jumpForce = __state.ForceWritten;

                // An out-of-combat free jump writes a cost of 0. Otherwise the base cost is scaled
                // by a rate held to 0–10, e.g. cost 10 at rate 0.5 writes 5, and a negative rate
                // becomes 0.
                __state.CostWritten = FreeOutOfCombatJump(__instance)
                    ? 0f
                    : __state.Cost * Mathf.Clamp(
                        JumpStaminaConsumptionRate.Value,
                        0f,
                        10f
                    );

                __instance.m_jumpStaminaUsage = __state.CostWritten;
            }

            /// <summary>
            /// Priority.Last - 1 is lower than Priority.Last, so this finalizer is ordered after
            /// finalizers at Priority.Last on the same method.
            /// </summary>
            [HarmonyPriority(Priority.Last - 1)]
            internal static Exception Finalizer(
                Character __instance,
                Exception __exception,
                FallenJumpTuningState __state
            )
            {
                if (!__state.Entered)
                {
                    return __exception;
                }

                // A changed field may belong to another mod; restore only this call's
                // own unchanged temporary value.
                if (__instance.m_jumpForce == __state.ForceWritten)
                {
                    __instance.m_jumpForce = __state.Force;
                }

                if (__instance.m_jumpStaminaUsage == __state.CostWritten)
                {
                    __instance.m_jumpStaminaUsage =
                        __state.Cost;
                }

                return __exception;
            }
        }
        #endregion

        #region FallenLagDiary
        /// <summary>
        /// Per-actor saved copy of the shared lag diary: the sample ring itself, how many samples
        /// it holds (Count), the next write slot (Next) and the actor it was filled for.
        /// </summary>
        private sealed class FallenNetworkState
        {
            internal LagSample[] Diary;
            internal int Count;
            internal int Next;
            internal int PublishedBits;
            internal bool Published;
            internal Humanoid DiaryActor;
        }

        /// <summary>
        /// Used as a using-scope around an owned actor's work. It points the shared LagDiary fields
        /// at that actor's own ring and puts back whatever diary was active before when disposed.
        /// Nesting works because each scope keeps the previous values it replaced.
        /// </summary>
        private readonly struct FallenLagDiaryScope : IDisposable
        {
            private readonly FallenNetworkState state;
            private readonly LagSample[] previousDiary;
            private readonly int previousCount;
            private readonly int previousNext;
            private readonly Humanoid previousActor;

            /// <summary>
            /// A struct constructor has to assign every readonly field, so all are cleared first; a
            /// scope that returns early keeps state null and its Dispose does nothing.
            /// </summary>
            internal FallenLagDiaryScope(Character actor)
            {
                state = null;
                previousDiary = null;
                previousCount = previousNext = 0;
                previousActor = null;

                // Only an owned Fallen Warrior under an active compensation mode gets its own
                // diary; every other actor leaves the shared diary as it is.
                if (!IsGcoFallenWarrior(actor) || !actor.IsOwner()
                    || GetLagCompensationInForce() == LagCompensationMode.NoCompensation)
                {
                    return;
                }

                // The per-actor state is created on first use and kept in FallenNetworkStates for
                // later scopes.
                if (!FallenNetworkStates.TryGetValue(actor, out FallenNetworkState actorState))
                {
                    FallenNetworkStates[actor] = actorState = new FallenNetworkState();
                }

                state = actorState;
                // A nested scope for the actor whose diary is already live must not restore
                // anything on Dispose, otherwise it would swap the outer scope's diary out too
                // early; clearing state makes its Dispose a no-op.
                if (ReferenceEquals(LagDiaryPlayer, actor))
                {
                    // The actor's diary is already active; leave it in place.
                    state = null;
                    return;
                }

                // The active diary and its counters are saved so Dispose can hand them back to
                // whoever owned them.
                previousDiary = LagDiary;
                previousCount = LagDiaryCount;
                previousNext = LagDiaryNext;
                previousActor = LagDiaryPlayer;

                // The ring array is allocated once per actor at LagDiaryCapacity and reused, so
                // samples recorded in one scope are still there in the next.
                LagDiary = actorState.Diary ?? (actorState.Diary =
                    new LagSample[LagDiaryCapacity]);
                LagDiaryCount = actorState.Count;
                LagDiaryNext = actorState.Next;
                // `as Humanoid` yields null for a Character that is not a Humanoid, and that null
                // is what both fields then hold.
                LagDiaryPlayer = actorState.DiaryActor = actor as Humanoid;
            }

            public void Dispose()
            {
                if (state == null)
                {
                    return;
                }

                // Count and Next are copied back because the shared fields moved while the scope
                // was open; the array needs no copy since the actor's state holds the same
                // reference.
                state.Count = LagDiaryCount;
                state.Next = LagDiaryNext;
                state.DiaryActor = LagDiaryPlayer;

                // Restoring the saved globals last re-activates the diary that was live before
                // this scope, even when that was none.
                LagDiary = previousDiary;
                LagDiaryCount = previousCount;
                LagDiaryNext = previousNext;
                LagDiaryPlayer = previousActor;
            }
        }
        #endregion

        #region WeaponFeatures
        /// <summary>
        /// Immutable entry pairing a ModFeature with the config section and label it is shown
        /// under.
        /// </summary>
        private sealed class WeaponFeatureDefinition
        {
            public readonly ModFeature Feature;
            public readonly string Section;
            public readonly string Label;

            public WeaponFeatureDefinition(ModFeature feature, string section,
                string label)
            {
                Feature = feature;
                Section = section;
                Label = label;
            }
        }
        #endregion

        #region HitClockCompensation
        /// <summary>
        /// Feeds the hit clock filter with offsets between the authoritative session clock and
        /// local real time, one sample each time net time is received (client) or sent (host).
        /// </summary>
        private static class HitClockPatches
        {
            [HarmonyPriority(Priority.Last)]
            public static void NetTimePostfix(ZNet __instance, double __1)
            {
                // Skipped on the host, which takes its samples in SendNetTimePostfix from its own
                // clock.
                if (__instance == null || __instance.IsServer())
                {
                    return;
                }

                // Local time is read once and used both in the offset and as the sample's
                // timestamp, so the two stay consistent.
                double localBefore = Time.realtimeSinceStartupAsDouble;
                AddHitClockSample(
                    __1 + GetHitClockHalfRoundTrip() - localBefore,
                    localBefore
                );
            }

            [HarmonyPriority(Priority.Last)]
            public static void SendNetTimePostfix(ZNet __instance)
            {
                if (__instance == null || !__instance.IsServer())
                {
                    return;
                }

                // The host is already on the authoritative clock. Also return to a
                // fresh local filter when the final session player leaves.
                if (__instance.GetNrOfPlayers() == 0)
                {
                    ResetHitClockFilter();
                    return;
                }

                double localBefore = Time.realtimeSinceStartupAsDouble;
                // On the host the offset is its own session time minus local time, with no
                // round-trip term since no network delay is involved.
                AddHitClockSample(__instance.GetTimeSeconds() - localBefore,
                    localBefore);
            }
        }
        #endregion

        #region HitMetadataTransport
        /// <summary>
        /// Mutable per-hit record that carries a hit's metadata from sender to receiver and through
        /// the receive call. Records are reused, and Reset puts every field back to its default
        /// except Pooled. Multipliers such as Execution, Flank and Counter default to 1, and both
        /// rotations default to identity rather than a zero quaternion.
        /// </summary>
        private sealed class HitMetadataRecord
        {
            public ZDOID Attacker;
            public Vector3 Point;
            public HitSections Sections;
            public int EffectHitStatusHash;
            public WeaponEffectSource Effect;
            public float PvpStaggerDuration;
            public bool HasRollStaggerDamage;
            public HitData.DamageTypes RollStaggerDamage;
            public float RollStaggerCurveInput;
            public HitData.DamageTypes RollStaggerObservedDamage;
            public bool RollStaggerApplied;
            public bool RollStaggerGuardReady;
            public float RollStaggerGuardDamage;
            public float RollStaggerBlockRemoval;
            public HitBonuses Bonuses;
            public HitStacking Stackable;
            public float SneakXp;
            public float Execution = 1f;
            public float Flank = 1f;
            public float FlankStagger = 1f;
            public float FlankRearSector;
            public float Counter = 1f;
            public float CurveInput;
            public float CurveAnchor;
            public float CurveExponent;
            public float CurveMinimum;
            public float CurveMaximum;
            public IncomingParryStaggerSource Source;
            public HitParryFlags ParryFlags;
            public byte ReachKind;
            public byte ReachFlags;
            public Vector3 ReachPosePosition;
            public Quaternion ReachPoseRotation = Quaternion.identity;
            public Vector3 ReachOrigin;
            public Vector3 ReachDirection;
            public Vector3 ReachBoxOffset;
            public Vector3 ReachHalfSize;
            public Quaternion ReachBoxRotation = Quaternion.identity;
            public Vector3 ReachBodyCentre;
            public float ReachAngle;
            public float ReachRange;
            public float ReachWidth;
            public float ReachExtraWidth;
            public float ReachHeight1;
            public float ReachHeight2;
            public float ReachRadius;
            public float ReachGravity;
            public float ReachBackLength;
            public double SendTime;
            public float SenderPing;
            public bool JudgmentDecided;
            public LagJudgment Judgment;
            public double JudgmentTarget;
            public double Travel;
            public LagSample JudgedSample;
            public float BackstabTimeBefore;
            public bool ReachScreenSet;
            public bool ReachScreenDirSet;
            public Vector3 ReachScreenPoint;
            public Vector3 ReachScreenDir;
            public bool Unaware;
            public bool Accepted;
            public bool FlankEligible;
            public bool FlankDingPlanned;
            public bool CounterDingPlanned;
            public bool Pooled;

            /// <summary>
            /// Tests whether the given bit is set; if several bits are passed, any one of them
            /// makes it true.
            /// </summary>
            public bool Has(HitSections section)
            {
                return (Sections & section) != 0;
            }

            /// <summary>
            /// True only when the hit was judged unaware and the Sneak bonus bit is set; either
            /// alone is not enough.
            /// </summary>
            public bool SneakEligible
            {
                get { return Unaware && (Bonuses & HitBonuses.Sneak) != 0; }
            }

            /// <summary>
            /// Returns the record to its defaults before reuse; Pooled is not touched here.
            /// </summary>
            public void Reset()
            {
                Attacker = ZDOID.None;
                Point = Vector3.zero;
                Sections = HitSections.None;
                EffectHitStatusHash = 0;
                Effect = null;
                PvpStaggerDuration = 0f;
                HasRollStaggerDamage = RollStaggerApplied = RollStaggerGuardReady =
                    false;
                HitData.DamageTypes empty;
                RollStaggerDamage = RollStaggerObservedDamage = empty = default(
                    HitData.DamageTypes);
                RollStaggerCurveInput = 0f;
                RollStaggerGuardDamage = RollStaggerBlockRemoval = 0f;
                Bonuses = HitBonuses.None;
                Stackable = HitStacking.None;
                SneakXp = 0f;
                // The four multipliers go back to 1, matching their field initialisers, not to 0.
                Execution = Flank = FlankStagger = Counter = 1f;
                FlankRearSector = 0f;
                CurveInput = CurveAnchor = CurveExponent = CurveMinimum =
                    CurveMaximum = 0f;
                Source = IncomingParryStaggerSource.None;
                ParryFlags = HitParryFlags.None;
                // true also clears the screen point and direction, which ClearReach(false) keeps.
                ClearReach(true);
                SendTime = 0.0;
                SenderPing = 0f;
                JudgmentDecided = false;
                Judgment = LagJudgment.Live;
                JudgmentTarget = Travel = 0.0;
                JudgedSample = default(LagSample);
                BackstabTimeBefore = 0f;
                Unaware = Accepted = FlankEligible = FlankDingPlanned =
                    CounterDingPlanned = false;
            }

            /// <summary>
            /// Clears the reach geometry (kind, flags, pose, box, angles and sizes). With
            /// ownerFields false the ReachScreen point and direction and their set flags survive;
            /// with true they are cleared too.
            /// </summary>
            public void ClearReach(bool ownerFields)
            {
                ReachKind = ReachFlags = 0;
                ReachPosePosition = ReachOrigin = ReachDirection =
                    ReachBoxOffset = ReachHalfSize = ReachBodyCentre =
                    Vector3.zero;
                ReachPoseRotation = ReachBoxRotation = Quaternion.identity;
                ReachAngle = ReachRange = ReachWidth = ReachExtraWidth =
                    ReachHeight1 = ReachHeight2 = ReachRadius =
                    ReachGravity = ReachBackLength = 0f;

                if (!ownerFields)
                {
                    return;
                }

                ReachScreenSet = ReachScreenDirSet = false;
                ReachScreenPoint = ReachScreenDir = Vector3.zero;
            }
        }

        /// <summary>
        /// Entry buffer with a count of how many slots are in use; it starts with room for 4
        /// entries.
        /// </summary>
        private sealed class HitMetadataInbox
        {
            public int Count;
            public HitMetadataEntry[] Entries = new HitMetadataEntry[4];
        }

        /// <summary>
        /// Brackets a Character hit-receive method. BindPrefix pairs the incoming HitData with its
        /// metadata record and pushes a lag frame. UnbindFinalizer pops both and returns the
        /// record, whether the original returned or threw.
        /// </summary>
        private static class HitMetadataPatches
        {
            /// <summary>
            /// Priority.First binds the record before other prefixes can read or change the hit.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static void BindPrefix(
                Character __instance,
                long sender,
                HitData hit,
                out HitMetadataRecord __state
            )
            {
                // __state stays null on every early return, which tells the finalizer there is no
                // record to unbind.
                __state = null;
                if (!HitMetadataReceiveReady || __instance == null || hit == null)
                {
                    return;
                }

                // Only the owner of the target's network view processes the metadata; other peers
                // return here.
                ZNetView view = CharacterNViewRef(__instance);
                if (view == null || !view.IsOwner())
                {
                    return;
                }

                // The hit is remembered only while the fixed array has room; when full it is not
                // recorded, and the finalizer's ForgetReceivedPlayerHit handles what was stored.
                if (UsesPlayerCombatRules(__instance)
                    && ReceivedPlayerHitCount < ReceivedPlayerHits.Length)
                {
                    ReceivedPlayerHits[ReceivedPlayerHitCount++] = hit;
                }

                HitMetadataRecord record;
                // A lag frame is pushed whether or not a record matched, with a null record when
                // none did, so the finalizer's PopLagFrame always has a frame to remove for this
                // hit.
                bool hadLagFrame =
                    TryTakeHitMetadata(__instance, sender, hit, out record);
                PushLagFrame(__instance, sender, hit, hadLagFrame ? record : null);
                if (!hadLagFrame)
                {
                    return;
                }

                // When the record cannot be bound to the hit, it goes back to the pool at once and
                // __state stays null, so the finalizer will not unbind it again.
                if (!BindHitMetadata(hit, record))
                {
                    ReturnHitMetadata(record);
                    return;
                }

                __state = record;

                // Take the hit point and direction from the same short-lived pose
                // that authored the metadata.
                if (record.ReachScreenSet)
                {
                    hit.m_point = record.ReachScreenPoint;
                    if (record.ReachScreenDirSet)
                    {
                        hit.m_dir = record.ReachScreenDir;
                    }
                }

                Character attacker = hit.GetAttacker();
                bool pvp = IsPvpLikeTarget(__instance);
                // PvP stagger survives only when the attacker uses player combat rules, is not the
                // target itself, and the target counts as PvP-like; clearing it also drops the
                // roll-stagger damage.
                if (record.Has(HitSections.PvpStagger) && (!UsesPlayerCombatRules(
                    attacker) || attacker == __instance || !pvp))
                {
                    record.Sections &= ~HitSections.PvpStagger;
                    record.HasRollStaggerDamage = false;
                }

                // Parry needs PvpStagger to still be set and a target on player rules, so a PvP
                // stagger cleared just above also clears the parry section and its flags.
                if (record.Has(HitSections.Parry)
                    && (!record.Has(HitSections.PvpStagger)
                        || !UsesPlayerCombatRules(__instance)))
                {
                    record.Sections &= ~HitSections.Parry;
                    record.ParryFlags = HitParryFlags.None;
                }

                // Backstab time, awareness and the weapon effect are captured before
                // ApplyOwnerHitBonuses runs, and RollStaggerObservedDamage holds the hit's damage
                // as it is at that point, before the owner's bonuses are applied.
                record.BackstabTimeBefore = CharacterBackstabTimeRef(__instance);
                record.Unaware = IsUnawareHit(__instance, attacker, hit, pvp);
                BindReceivedWeaponEffect(__instance, hit, record);
                record.RollStaggerObservedDamage = hit.m_damage;
                ApplyOwnerHitBonuses(__instance, attacker, hit, record, pvp);
            }

            /// <summary>
            /// Priority.Last makes this one of the last finalizers to run, after other patches on
            /// the method have used the bound record.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static Exception UnbindFinalizer(
                Character __instance,
                HitData hit,
                Exception __exception,
                HitMetadataRecord __state
            )
            {
                // These run even when __state is null, because the received hit and the lag frame
                // were recorded before any record was matched.
                if (ReceivedPlayerHitCount > 0)
                {
                    ForgetReceivedPlayerHit(hit);
                }
                if (LagFrameCount > 0)
                {
                    PopLagFrame(hit);
                }

                if (__state == null)
                {
                    return __exception;
                }

                // The finally makes sure the record is unbound and returned even if the sneak XP
                // check or send throws.
                try
                {
                    // The authoritative Character is the only valid judge of whether
                    // Sneak awareness really changed its own target. Do that here,
                    // before returning the record.
                    if (IsSneakXpEarned(__instance, __state))
                    {
                        SendSneakXp(hit.GetAttacker(), __state.SneakXp);
                    }
                }
                finally
                {
                    UnbindHitMetadata(__state);
                }
                return __exception;
            }
        }
        #endregion

        #region HyperArmorLifecycleGuards
        /// <summary>
        /// Marks a character as inside a hit-ray hyper armor window. Scopes form a stack per
        /// character through _previous, with the newest stored in HitRayHyperArmorScopes, so a
        /// nested attack call keeps its parent's scope and gets it back on Dispose.
        /// </summary>
        private sealed class HitRayHyperArmorScope : IDisposable
        {
            public readonly Character Character;
            public readonly Attack Attack;
            public readonly WeaponCategory Category;
            public readonly AttackRole Role;
            public readonly HyperArmorMode Mode;
            private readonly HitRayHyperArmorScope _previous;

            public HitRayHyperArmorScope(Character character, Attack attack,
                WeaponCategory category, AttackRole role, HyperArmorMode mode)
            {
                Character = character;
                Attack = attack;
                Category = category;
                Role = role;
                Mode = mode;
                // TryGetValue leaves _previous null when the character has no active scope, making
                // this the bottom of the stack.
                HitRayHyperArmorScopes.TryGetValue(character, out _previous);
                HitRayHyperArmorScopes[character] = this;
                if (ShouldLogDebug("HyperArmorLifecycle", "hitray-enter", 0.5f))
                {
                    WriteDebugEvent("HyperArmorLifecycle",
                        string.Format(
                            "{0} entered for {1} {2}/{3}; nested={4}.",
                            Mode, SafeName(character), category, role,
                            _previous != null));
                }
            }

            public void Dispose()
            {
                // Only the scope currently on top may pop itself. Example: with A under B,
                // disposing A first changes nothing, and disposing B then restores A.
                if (!HitRayHyperArmorScopes.TryGetValue(Character, out HitRayHyperArmorScope current)
                    || !ReferenceEquals(current, this))
                {
                    return;
                }

                // Restoring the parent keeps an outer scope active after an inner one closes; with
                // no parent the entry is removed so the character no longer counts as in a hit
                // ray.
                if (_previous != null)
                {
                    HitRayHyperArmorScopes[Character] = _previous;
                }
                else
                {
                    HitRayHyperArmorScopes.Remove(Character);
                }
                if (ShouldLogDebug("HyperArmorLifecycle", "hitray-exit", 0.5f))
                {
                    WriteDebugEvent("HyperArmorLifecycle",
                        string.Format(
                            "{0} exited for {1} {2}/{3}; restoredParent={4}.",
                            Mode, SafeName(Character), Category, Role,
                            _previous != null));
                }
            }
        }

        /// <summary>
        /// Opens a hit-ray hyper armor scope around an Attack method for attackers under player
        /// combat rules, and always closes it in the finalizer.
        /// </summary>
        private static class HitRayHyperArmorPatches
        {
            [HarmonyPriority(Priority.VeryHigh)]
            public static void Prefix(Attack __instance,
                ref HitRayHyperArmorScope __state)
            {
                __state = null;
                // Any failing gate leaves __state null: modifiers off, a block-cancel hitbox
                // suppression, no attack context, non-player rules, a dead attacker or an
                // interrupted animation.
                if (!WeaponModifiersActive
                    || ShouldSuppressHitboxForBlockCancel(__instance)
                    || !TryGetAttackContext(__instance, out Character character,
                        out ItemDrop.ItemData item)
                    || !UsesPlayerCombatRules(character)
                    || IsCharacterDead(character)
                    || IsAttackAnimationInterrupted(__instance, character))
                {
                    return;
                }

                // The category is first classified from the item, then resolved again with the
                // role, so per-role settings pick the category that the hyper armor mode is looked
                // up under.
                WeaponCategory category = ClassifyWeaponForAttackContext(character,
                    item, __instance);
                AttackRole role = DetermineAttackRole(character, __instance, item);
                category = ResolveAttackSettingsCategory(__instance, category, role);
                HyperArmorMode mode = GetEffectiveHyperArmorMode(__instance,
                    category, role);
                // A scope is opened for DuringHitRay, or for PercentToHitRayEnd only when
                // IsBalancedHitRayUncovered reports the hit ray is not already covered; other
                // modes open nothing.
                if (mode == HyperArmorMode.DuringHitRay
                    || (mode == HyperArmorMode.PercentToHitRayEnd
                        && IsBalancedHitRayUncovered(__instance)))
                {
                    __state = new HitRayHyperArmorScope(character, __instance,
                        category, role, mode);
                }
            }

            [HarmonyPriority(Priority.VeryLow)]
            public static Exception Finalizer(Exception __exception,
                HitRayHyperArmorScope __state)
            {
                // Finalizers run even when the original throws, so the scope is popped on both
                // paths; null means no scope was opened.
                __state?.Dispose();
                return __exception;
            }
        }
        #endregion
        #region JumpInvincibility
        /// <summary>
        /// Jump i-frames: the prefix decides eligibility before Jump runs, the finalizer starts
        /// i-frames only if a jump really began, and the other patches extend the dodge check, keep
        /// the window up to date, end it and withhold the perfect-dodge reward.
        /// </summary>
        private static class JumpInvincibilityPatches
        {
            /// <summary>
            /// __runOriginal is false when an earlier prefix skipped Jump; no jump can start then,
            /// so nothing is prepared.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static void JumpIFramePrefix(
                Character __instance,
                bool __runOriginal,
                out JumpIFrameCallState __state
            )
            {
                __state = default(JumpIFrameCallState);
                if (!__runOriginal || !JumpInvincibilityInForce(__instance))
                {
                    return;
                }

                Player player = (Player)__instance;
                __state.Entered = true;
                // The jump timer and ground-touch values from before the call let the finalizer
                // tell whether this call itself changed them.
                __state.JumpTimerBefore = CharacterJumpTimerRef(player);
                __state.GroundTouchBefore = CharacterLastGroundTouchRef(player);

                // The original branch can return without starting a jump. The
                // finalizer rewards only the transitions created by this call.
                Vector3 moveDirection = player.GetMoveDir();
                moveDirection.y = 0f;
                // Checks run in a fixed order and the first failure sets the code: 5 not on
                // ground, 1 no horizontal input, 4 attacking or attack pending, 3 immobilized, 2
                // not enough stamina.
                if (!player.IsOnGround())
                {
                    __state.Refusal = 5;
                }
                else if (moveDirection.sqrMagnitude <= 0.010000001f)
                {
                    __state.Refusal = 1;
                }
                else if (player.InAttack() || IsAttackPending(player))
                {
                    __state.Refusal = 4;
                }
                else if (HasActiveImmobilizingStatus(player.GetSEMan()))
                {
                    __state.Refusal = 3;
                }
                else if (!HaveJumpInvincibilityStamina(player))
                {
                    __state.Refusal = 2;
                }

                // A refused jump can still happen; it just gets no i-frames, and the refusal code
                // is kept for the debug message.
                __state.Eligible = __state.Refusal == 0;
            }

            [HarmonyPriority(Priority.Last)]
            public static Exception JumpIFrameFinalizer(
                Character __instance,
                Exception __exception,
                JumpIFrameCallState __state
            )
            {
                // A thrown exception or a skipped prefix means no i-frames; a non-Player instance
                // is also passed over.
                if (!__state.Entered || __exception != null || !(__instance is Player player))
                {
                    return __exception;
                }

                // Jump() can return at its staged/cooldown gates instead of reaching
                // Character.Jump(). Both private movement values must actually move.
                float jumpInput = CharacterJumpTimerRef(player);
                float groundTouch = CharacterLastGroundTouchRef(player);
                // A jump counts only if after the call the timer is 0 and ground touch is 1, and
                // they were not both already those values. Example: before 0.3 and 0.2, after 0
                // and 1, so the jump started here.
                if (jumpInput != 0f || groundTouch != 1f
                    || (__state.JumpTimerBefore == 0f
                        && __state.GroundTouchBefore == 1f))
                {
                    return __exception;
                }

                if (__state.Eligible)
                {
                    BeginJumpInvincibility(player);
                }
                else if (ShouldLogDebug("Movement", "jump-iframes-refused", 0.5f))
                {
                    WriteDebugEvent("Movement", SafeName(player)
                        + ": jump without i-frames ("
                        + DescribeJumpIFrameRefusal(__state.Refusal) + ").");
                }

                return __exception;
            }

            [HarmonyPriority(Priority.High)]
            public static void IsDodgeInvincibleJumpPostfix(
                Player __instance,
                ref bool __result
            )
            {
                // The postfix only ever turns false into true, and only for the tracked player
                // while the window is open.
                if (__result || !_jumpIFrameActive
                    || !ReferenceEquals(__instance, _jumpIFramePlayer))
                {
                    return;
                }

                // The window is measured on the fixed-step clock, the same one that sets
                // _jumpIFrameUntil elsewhere.
                float simulation = Time.fixedTime;
                if (simulation < _jumpIFrameUntil)
                {
                    __result = true;
                }
            }

            [HarmonyPriority(Priority.Last)]
            public static void UpdateDodgeJumpPostfix(Player __instance)
            {
                // Only the local player's i-frames are tracked here; other players return.
                if (!ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    return;
                }

                // A real roll is timestamped so the hit prefix can tell a roll dodge from a jump
                // dodge.
                if (JumpInDodgeRef(__instance))
                {
                    _jumpIFrameLastRollSeen = Time.fixedTime;
                }

                // With no active or published window there is nothing to end or refresh.
                if (!_jumpIFrameActive && !_jumpIFramePublished)
                {
                    return;
                }

                if (!ReferenceEquals(__instance, _jumpIFramePlayer))
                {
                    // A new local player ends the window and then clears the tracked state, since
                    // the old player's window no longer applies.
                    EndJumpInvincibility("player changed");
                    ClearJumpInvincibility();
                    return;
                }

                float simulation = Time.fixedTime;
                // Expiry is checked before the rule check, so a window that ran out reports "time"
                // as its reason.
                if (simulation >= _jumpIFrameUntil)
                {
                    EndJumpInvincibility("time");
                    return;
                }

                if (!JumpInvincibilityInForce(__instance)
                    || __instance.IsTeleporting())
                {
                    EndJumpInvincibility("rule or teleport");
                    return;
                }

                // Republishing each update keeps the shared i-frame state in line with the local
                // window while it lasts.
                PublishJumpInvincibility(__instance, true);
            }

            /// <summary>
            /// Returning false skips the original reward handler; returning true leaves it to run
            /// normally.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static bool RpcHitWhileDodgingPrefix(Player __instance)
            {
                // A hit avoided only by jump i-frames gets no perfect-dodge reward,
                // unless a real roll was seen after the jump started.
                float simulation = Time.fixedTime;
                if (!ReferenceEquals(__instance, Player.m_localPlayer)
                    || !ReferenceEquals(__instance, _jumpIFramePlayer)
                    || !JumpInvincibilityAvailable
                    || JumpInDodgeRef(__instance) || _jumpIFrameStart <= _jumpIFrameLastRollSeen
                    || (!_jumpIFrameActive && simulation - _jumpIFrameEnded >= 1f))
                {
                    return true;
                }

                if (ShouldLogDebug("Movement", "jump-iframes-reward", 0.5f))
                {
                    WriteDebugEvent("Movement", SafeName(__instance)
                        + ": no perfect-dodge reward for a jump dodge.");
                }
                ShowJumpDodgeFeedback(__instance);
                return false;
            }

            [HarmonyPriority(Priority.Last)]
            public static Exception DeathJumpFinalizer(
                Player __instance,
                Exception __exception
            )
            {
                // A dead tracked player ends the window so no i-frames outlast death.
                if (ReferenceEquals(__instance, _jumpIFramePlayer)
                    && __instance.IsDead())
                {
                    EndJumpInvincibility("death");
                }

                return __exception;
            }
        }
        #endregion

        #region LagCompensation
        /// <summary>
        /// Lets an owner judge a delayed hit against the state recorded at its send time: dodge and
        /// block queries return the recorded state, and BlockAttack sees the guard timer and facing
        /// from then, restored afterwards.
        /// </summary>
        private static class LagCompensationPatches
        {
            /// <summary>
            /// On Player.IsDodgeInvincible and Character.IsDodgeInvincible: while a judged hit is
            /// processed, a rewound hit sees the roll as it was at the send time, and a hit too
            /// late to judge sees no roll.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static void IsDodgeInvinciblePostfix(Character __instance, ref bool __result)
            {
                // The frame is read by reference, without a copy; JudgeLagState picks the recorded
                // value, the live result, or another judged value according to the frame.
                ref readonly LagFrame frame = ref GetLagFrame(__instance);
                __result = JudgeLagState(in frame, frame.Sample.DodgeInvincible, __result);
            }

            /// <summary>
            /// The guard counterpart of IsDodgeInvinciblePostfix.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static void IsBlockingPostfix(Humanoid __instance, ref bool __result)
            {
                ref readonly LagFrame frame = ref GetLagFrame(__instance);
                __result = JudgeLagState(in frame, frame.Sample.Blocking, __result);
            }

            /// <summary>
            /// For a rewound hit, the block is judged as at the send time: the block timer is set to
            /// how long the guard had been up then, so the parry window matches, and the hit's
            /// direction is turned by the body's turn since then, so facing matches. The postfix
            /// and finalizer put back only what they find unchanged.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static void BlockAttackPrefix(Humanoid __instance, HitData hit, out LagBlockState __state)
            {
                // A default state means nothing was written, so the postfix and finalizer make no
                // change.
                __state = default(LagBlockState);
                ref readonly LagFrame frame = ref GetLagFrame(__instance);
                if (frame.Judgment != LagJudgment.Rewound || hit == null)
                {
                    return;
                }
                // Example: target 50.3 and block start 50.1 give a timer of 0.2. A start after the
                // target gives 0 because of the Max, and a NaN start skips the timer.
                if (frame.Sample.Blocking && !double.IsNaN(frame.Sample.BlockStart))
                {
                    __state.LiveTimer = HumanoidBlockTimerRef(__instance);
                    __state.WrittenTimer = (float)Math.Max(0.0, frame.Target - frame.Sample.BlockStart);
                    HumanoidBlockTimerRef(__instance) = __state.WrittenTimer;
                    __state.TimerWritten = true;
                }
                // The direction is mapped into the body frame recorded at send time, then back out
                // through the current rotation. When the two rotations match, the result equals
                // hit.m_dir and nothing is written.
                Vector3 judgedDir = __instance.transform.rotation * (Quaternion.Inverse(frame.Sample.Rotation) * hit.m_dir);
                if (!SameLagVector(judgedDir, hit.m_dir))
                {
                    __state.LiveDir = hit.m_dir;
                    __state.WrittenDir = judgedDir;
                    hit.m_dir = judgedDir;
                    __state.DirWritten = true;
                }
            }

            /// <summary>
            /// Prefix on FGN's LagFairDodge.Forgive(Character, HitData), bound by position. On a hit
            /// Lag compensation judged late (rewound or too late), GCO wins when When stacking fails
            /// is TakeOver: the hit is not forgiven, since GCO already judged the roll at its send
            /// time. Retreat keeps FGN's rule.
            /// </summary>
            public static bool FgnForgivePrefix(Character __0, ref bool __result)
            {
                // Lets the FGN method run as usual unless the setting exists, is TakeOver and the
                // hit was not judged Live; in that case the original is skipped and it reports the
                // hit as not forgiven.
                if (WhenStackingFails == null || WhenStackingFails.Value != ModConflictFallback.TakeOver
                    || GetLagFrame(__0).Judgment == LagJudgment.Live)
                {
                    return true;
                }
                __result = false;
                return false;
            }

            /// <summary>
            /// Runs right after the original so later postfixes see the live direction; clearing
            /// DirWritten stops the finalizer from repeating the restore.
            /// </summary>
            [HarmonyPriority(Priority.First - 1)]
            public static void BlockAttackPostfix(HitData hit,
                ref LagBlockState __state)
            {
                if (!__state.DirWritten || hit == null)
                {
                    return;
                }
                // A direction that no longer equals the written one was changed by another patch
                // and is left alone.
                if (SameLagVector(hit.m_dir, __state.WrittenDir))
                {
                    hit.m_dir = __state.LiveDir;
                }
                __state.DirWritten = false;
            }

            [HarmonyPriority(Priority.Last)]
            public static Exception BlockAttackFinalizer(
                Humanoid __instance, HitData hit, Exception __exception,
                ref LagBlockState __state
            )
            {
                // Failures while restoring are caught and dropped, so the original method's
                // exception is still the one returned.
                try
                {
                    // The block timer is restored only if it still holds the written value; a
                    // timer changed during the call is kept.
                    if (__state.TimerWritten && __instance != null

                        && HumanoidBlockTimerRef(__instance) == __state.WrittenTimer)
                    {
                        HumanoidBlockTimerRef(__instance) = __state.LiveTimer;
                    }

                    // If an exception escaped before the postfix ran, restore the
                    // hit's live direction here.
                    if (__state.DirWritten && hit != null)
                    {
                        if (SameLagVector(hit.m_dir, __state.WrittenDir))
                        {
                            hit.m_dir = __state.LiveDir;
                        }
                    }
                }
                catch
                {
                }
                // Clearing the state after the restore means nothing is put back twice.
                __state = default(LagBlockState);
                return __exception;
            }
        }
        #endregion

        #region TargetLockRuntime

        /// <summary>
        /// Holds the target-lock config entries: ranges, focus time, horizontal and vertical leeway
        /// and whether each is rigid, camera follow and swap, turning toward the target, death
        /// handling, and the priorities for the first and the next target.
        /// </summary>
        private sealed class TargetLockConfig
        {
            internal ConfigEntry<float> MeleeRange;
            internal ConfigEntry<float> RangedRange;
            internal ConfigEntry<float> FocusTime;
            internal ConfigEntry<float> HorizontalLeeway;
            internal ConfigEntry<float> VerticalLeeway;
            internal ConfigEntry<bool> CameraFollow;
            internal ConfigEntry<bool> CameraSwap;
            internal ConfigEntry<bool> RigidHorizontalLeeway;
            internal ConfigEntry<bool> RigidVerticalLeeway;
            internal ConfigEntry<bool> TurnTowardTarget;
            internal ConfigEntry<LockOnDeathMode> Death;
            internal ConfigEntry<LockOnPriority> Priority;
            internal ConfigEntry<LockOnPriority> NextPriority;
        }

        private sealed partial class LockOnPointTracker
        {
            /// <summary>
            /// The tracked character together with the point and velocity kept for it.
            /// </summary>
            private Character _target;
            private Vector3 _point;
            private Vector3 _velocity;
        }
        #endregion
    }
}
