/*
 * Holds the small state objects the plugin uses to remember and later undo temporary changes to
 * characters, items, attacks and shared global contexts, along with bookkeeping for staff summons.
 * Most classes capture earlier values when built and put them back once. A flag guards each
 * restore so that repeated calls do nothing, and several restores leave a value alone if something
 * else changed it in between. CharacterStateTable and CharacterStateSet register themselves in
 * CharacterStateTables.All as they are built, so a caller can forget one character, or clear whole
 * tables, by StateReset flags across every registered collection. StaffSpawnOrigin records who
 * caused a staff spawn and looks that owner up again lazily. MethodLookupKey gives value equality
 * to method lookup cache keys.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ZendeTra;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Central registry of every character-keyed state collection, so resets can reach all of
        /// them without naming each one.
        /// </summary>
        private static class CharacterStateTables
        {
            /// <summary>
            /// Appended to by each CharacterStateTable and CharacterStateSet constructor, so every
            /// instance built is registered, including instances of the same generic type.
            /// </summary>
            public static readonly List<ICharacterStateTable> All = new();
        }

        private sealed partial class StaffSummonCapRegistry
        {
            /// <summary>
            /// Per-owner lists of summon spawn records, in the order the caller appends them; each
            /// SpawnTicks value lets entries be compared by age.
            /// </summary>
            public readonly Dictionary<ZDOID, List<StaffSummonSpawnRecord>> ByOwner = new();
            /// <summary>
            /// Reverse index from a summoned character to the owner key it is filed under in
            /// ByOwner, so a removal does not have to scan every owner list.
            /// </summary>
            public readonly Dictionary<Character, ZDOID> OwnerByCharacter = new();
        }

        /// <summary>
        /// Immutable pair of a summoned character and the tick count recorded when it spawned.
        /// </summary>
        private sealed class StaffSummonSpawnRecord
        {
            public Character Character { get; }
            public long SpawnTicks { get; }

            public StaffSummonSpawnRecord(Character character, long spawnTicks)
            {
                Character = character;
                SpawnTicks = spawnTicks;
            }
        }

        /// <summary>
        /// Tracks the scale and max health this plugin last applied to one character, so each can
        /// be reverted later without overwriting a value some other code set in the meantime.
        /// </summary>
        private sealed class StaffRuntimeTweakState
        {
            private Vector3 _originalScale;
            private Vector3 _lastAppliedScale;
            private bool _ownsScale;
            private float _lastAppliedMaxHealth;
            private bool _ownsMaxHealth;

            public StaffRuntimeTweakState(Vector3 originalScale)
            {
                _originalScale = originalScale;
                _lastAppliedScale = originalScale;
            }

            public void ApplyScale(Character character, float multiplier)
            {
                if (character == null)
                {
                    return;
                }

                // If the live scale drifted from what was last applied (squared difference above
                // 1e-6, about 0.001 units), another writer changed it, so that value becomes the
                // new baseline. Example: base 1, applied 1.5, someone sets 2; the next call takes
                // 2 as original and targets 2 × 1.5 = 3.
                var currentScale = character.transform.localScale;
                if (_ownsScale && (currentScale - _lastAppliedScale).sqrMagnitude > 1e-6f)
                {
                    _originalScale = currentScale;
                    _ownsScale = false;
                }

                // The multiplier is clamped to 0.05–10, so 20 acts as 10 and 0 acts as 0.05.
                var targetScale = _originalScale * Mathf.Clamp(multiplier, 0.05f, 10.0f);
                // Writes only on a real difference, which avoids touching the transform on every
                // call once the target is reached.
                if ((currentScale - targetScale).sqrMagnitude > 1e-6f)
                {
                    character.transform.localScale = targetScale;
                }

                // Recorded even when no write happened, so Restore and the drift check above
                // always compare against the current target.
                _lastAppliedScale = targetScale;
                _ownsScale = true;
            }

            public void ApplyMaxHealth(Character character, float multiplier)
            {
                if (character == null)
                {
                    return;
                }

                // Only the owner of a valid network view changes health. Characters without a
                // view, or with an invalid one, are handled locally. Non-owners return early and
                // do not claim ownership of max health.
                var view = character.GetComponent<ZNetView>();
                if (view && view.IsValid() && !view.IsOwner())
                {
                    return;
                }

                // Baseline is base max health times level, with level treated as at least 1 and
                // the result floored at CloseRangeMinimumRadius. Example: base 100 at level 3
                // gives 300.
                var scalarTarget = Mathf.Max(CloseRangeMinimumRadius, character.GetMaxHealthBase() * Mathf.Max(1, character.GetLevel()));
                // The multiplier's upper bound is 20 and its lower bound is
                // CloseRangeMinimumRadius. Example: 300 × 1.5 = 450.
                var targetMaxHealth = scalarTarget * Mathf.Clamp(multiplier, CloseRangeMinimumRadius, 20f);
                var currentMaxHealth = character.GetMaxHealth();
                if (!Mathf.Approximately(currentMaxHealth, targetMaxHealth))
                {
                    // Keeps the health fraction across the change: 150 of 300 is 0.5, so a new max
                    // of 450 gives 225 health. A current max of 0 or less counts as full health.
                    var currentRatio = currentMaxHealth > 0f
                        ? Mathf.Clamp01(character.GetHealth() / currentMaxHealth)
                        : 1f;
                    character.SetMaxHealth(targetMaxHealth);
                    character.SetHealth(Mathf.Clamp(targetMaxHealth * currentRatio, 0f, targetMaxHealth));
                }

                // Ownership is recorded even when max health already matched the target, so
                // Restore will later reset it to the baseline.
                _lastAppliedMaxHealth = targetMaxHealth;
                _ownsMaxHealth = true;
            }

            public void Restore(Character character)
            {
                if (character == null)
                {
                    return;
                }

                // Scale is reverted only if it still equals what was last applied; otherwise the
                // other writer's value stays. Ownership is dropped in both cases.
                if (_ownsScale)
                {
                    if ((character.transform.localScale - _lastAppliedScale).sqrMagnitude <= 1e-6f)
                    {
                        character.transform.localScale = _originalScale;
                    }

                    _ownsScale = false;
                }

                if (_ownsMaxHealth)
                {
                    var view = character.GetComponent<ZNetView>();
                    var currentMaxHealth = character.GetMaxHealth();
                    // Reverts health only on the owning or unnetworked side, and only while max
                    // health still equals the last value written here.
                    if ((!view || !view.IsValid() || view.IsOwner()) &&
                        Mathf.Approximately(currentMaxHealth, _lastAppliedMaxHealth))
                    {
                        // Reverts to the level-scaled baseline rather than to the max health seen
                        // before the tweak, keeping the health fraction. Example: 225 of 450
                        // becomes 150 of 300.
                        var levelScaledBase = Mathf.Max(CloseRangeMinimumRadius, character.GetMaxHealthBase() * Mathf.Max(1, character.GetLevel()));
                        var currentRatio = currentMaxHealth > 0f
                            ? Mathf.Clamp01(character.GetHealth() / currentMaxHealth)
                            : 1f;
                        character.SetMaxHealth(levelScaledBase);
                        character.SetHealth(Mathf.Clamp(levelScaledBase * currentRatio, 0f, levelScaledBase));
                    }

                    // Cleared even when the revert was skipped, so a later Restore will not touch
                    // max health.
                    _ownsMaxHealth = false;
                }
            }
        }

        /// <summary>
        /// Describes who caused a staff spawn and which staff it came from, captured once when
        /// built and read later when that spawn deals damage or needs its owner.
        /// </summary>
        private sealed class StaffSpawnOrigin
        {
            /// <summary>
            /// Cached owner, replaced whenever a resolve method finds a matching live instance.
            /// </summary>
            private Character _owner;

            public Character Owner => _owner;
            public long OwnerPlayerId { get; }
            public ZDOID OwnerCharacterId { get; }
            public bool OwnerIsSparringPartner { get; }
            /// <summary>
            /// Players are keyed by player id packed into a ZDOID with a zero second part, e.g. id
            /// 42 gives ZDOID(42, 0). Non-players fall back to OwnerCharacterId, which is None
            /// unless the owner was a fallen warrior.
            /// </summary>
            public ZDOID OwnerKey => OwnerPlayerId == 0L ? OwnerCharacterId : new ZDOID(OwnerPlayerId, 0U);

            /// <summary>
            /// Ownership is decided by comparing keys, not by reference to the cached Owner
            /// instance.
            /// </summary>
            public bool IsOwner(Character actor)
            {
                return GetCombatOwnerKey(actor) == OwnerKey;
            }
            public string StaffPrefabName { get; }
            public ItemDrop.ItemData Weapon { get; }
            public int ItemQuality { get; }
            public bool IsGreenRoots { get; }
            public bool IsSkeleton { get; }
            public bool IsSpiritCaller { get; }
            public float CreatedTime { get; }

            /// <summary>
            /// Built from a live owner. The player id is 0 for non-players, the character id is set
            /// only for fallen warriors, and the staff flags come from the staff config. Quality is
            /// at least 1 when an item is given and 0 without one.
            /// </summary>
            public StaffSpawnOrigin(Character owner, StaffConfig staffConfig, ItemDrop.ItemData item = null)
            {
                _owner = owner;
                var player = owner as Player;
                OwnerPlayerId = player ? player.GetPlayerID() : 0L;
                OwnerCharacterId = IsGcoFallenWarrior(owner) ? owner.GetZDOID() : ZDOID.None;
                OwnerIsSparringPartner = IsGcoSparringPartner(owner);
                StaffPrefabName = staffConfig.PrefabName;
                Weapon = item;
                ItemQuality = item != null ? Math.Max(1, item.m_quality) : 0;
                IsGreenRoots = IsStaffGreenRoots(staffConfig);
                IsSkeleton = IsStaffSkeleton(staffConfig);
                IsSpiritCaller = IsStaffSpiritCaller(staffConfig);
                CreatedTime = Time.time;
            }

            public StaffSpawnOrigin(long ownerPlayerId, string staffPrefabName)
                : this(ownerPlayerId, staffPrefabName, ZDOID.None)
            {
            }

            public StaffSpawnOrigin(long ownerPlayerId, string staffPrefabName, ZDOID ownerCharacterId)
                : this(ownerPlayerId, staffPrefabName, ownerCharacterId, false)
            {
            }

            /// <summary>
            /// Built from ids alone, so Weapon stays null and ItemQuality is 0. A null prefab name
            /// becomes empty, which makes all three staff flags false. The owner is looked up now
            /// by player id and may be null if that player is not loaded.
            /// </summary>
            public StaffSpawnOrigin(
                long ownerPlayerId,
                string staffPrefabName,
                ZDOID ownerCharacterId,
                bool sparringPartner)
            {
                OwnerIsSparringPartner = sparringPartner;
                OwnerPlayerId = ownerPlayerId;
                OwnerCharacterId = ownerCharacterId;
                StaffPrefabName = staffPrefabName ?? string.Empty;
                ItemQuality = 0;
                // The staff kind is matched by prefab name, ignoring case.
                IsGreenRoots = string.Equals(StaffPrefabName, "StaffGreenRoots", StringComparison.OrdinalIgnoreCase);
                IsSkeleton = string.Equals(StaffPrefabName, "StaffSkeleton", StringComparison.OrdinalIgnoreCase);
                IsSpiritCaller = string.Equals(StaffPrefabName, "StaffSpiritCaller", StringComparison.OrdinalIgnoreCase);
                _owner = ownerPlayerId != 0L
                    ? Player.GetPlayer(ownerPlayerId)
                    : null;
                CreatedTime = Time.time;
            }

            /// <summary>
            /// Spawns owned by a player resolve through ResolveOwnerPlayer. Spawns owned by a
            /// fallen warrior resolve to null while FallenCombatEnabled is off. Otherwise the cache
            /// is reused if it is still the same fallen warrior, or the id is looked up in the
            /// scene.
            /// </summary>
            public Character ResolveCombatOwner()
            {
                if (OwnerCharacterId == ZDOID.None)
                {
                    return ResolveOwnerPlayer();
                }
                if (!FallenCombatEnabled)
                {
                    return null;
                }

                var resolvedOwner = _owner;
                // The cache is rejected if it was destroyed, is no longer a fallen warrior, or now
                // carries a different ZDOID.
                if (resolvedOwner == null || !IsGcoFallenWarrior(resolvedOwner) || resolvedOwner.GetZDOID() != OwnerCharacterId)
                {
                    resolvedOwner = ZNetScene.instance?.FindInstance(OwnerCharacterId)?.GetComponent<Character>();
                }
                // A missing scene, a missing instance, or a character that is not a fallen warrior
                // all produce null, and the cache is left unchanged.
                if (!IsGcoFallenWarrior(resolvedOwner))
                {
                    return null;
                }

                _owner = resolvedOwner;
                return resolvedOwner;
            }

            /// <summary>
            /// Returns the cached player while it is alive and matches the stored id, or whenever
            /// no id is stored. Otherwise it looks the player up by id.
            /// </summary>
            public Player ResolveOwnerPlayer()
            {
                var cached = _owner as Player;
                if (cached && (OwnerPlayerId == 0L || cached.GetPlayerID() == OwnerPlayerId))
                {
                    return cached;
                }

                // With no player id and no live cached player there is nothing to look up.
                if (OwnerPlayerId == 0L)
                {
                    return null;
                }

                var player = Player.GetPlayer(OwnerPlayerId);
                // Only a found player replaces the cache, so a failed lookup keeps the earlier
                // value.
                if (player)
                {
                    _owner = player;
                }

                return player;
            }
        }

        /// <summary>
        /// Immutable record of a skill roll, its maximum and the numeric character id it belongs
        /// to.
        /// </summary>
        private sealed class SkillRollState
        {
            public float Roll { get; }
            public float Max { get; }
            public int CharacterId { get; }

            public SkillRollState(float roll, float max, int characterId)
            {
                Roll = roll;
                Max = max;
                CharacterId = characterId;
            }
        }

        /// <summary>
        /// Saves whether a stagger duration existed before a scope and what it was, so the scope
        /// can put back the exact earlier state.
        /// </summary>
        public sealed class PvpStaggerDurationScopeState
        {
            public bool HadPrevious { get; }
            public float PreviousDuration { get; }
            public PvpStaggerDurationScopeState(bool hadPrevious, float previousDuration) {HadPrevious = hadPrevious; PreviousDuration=previousDuration;}
        }

        /// <summary>
        /// Values captured around one hit on a dummy. The after-damage fields start at -1 to mark
        /// that they have not been captured yet.
        /// </summary>
        private sealed class PvpDummyDebugState
        {
            public float HealthBefore { get; }
            public float StaggerBefore { get; }
            public float HealthAfterDamage { get; set; } = -1f;
            public float StaggerAfterDamage { get; set; } = -1f;
            public PvpDummyDebugState(float healthBefore, float staggerBefore)
            {
                HealthBefore = healthBefore;
                StaggerBefore = staggerBefore;
            }
        }

        /// <summary>
        /// Carries no data; its single shared Instance serves only as a recognisable marker value.
        /// </summary>
        private sealed class ProcessedHitMarker
        {
            public static readonly ProcessedHitMarker Instance = new();
        }

        /// <summary>
        /// Saves an attack's spawn-on-hit object and chance so they can be put back after a
        /// temporary change.
        /// </summary>
        private sealed class LightningAttackSpawnState
        {
            public GameObject SpawnOnHit { get; }
            public float SpawnOnHitChance { get; }

            public LightningAttackSpawnState(GameObject spawnOnHit, float spawnOnHitChance)
            {
                SpawnOnHit = spawnOnHit;
                SpawnOnHitChance = spawnOnHitChance;
            }
        }

        /// <summary>
        /// Saves the effect list and depth that were current before a damage RPC. Each flag records
        /// which side scope was actually entered, so cleanup undoes only those, and Restored keeps
        /// cleanup from running twice.
        /// </summary>
        public sealed class RpcDamageFlankSoundState
        {
            public EffectList PreviousEffectList { get; }
            public int PreviousDepth { get; }
            public bool FlankSuppressionArmed { get; set; }
            public bool PvpDummyDamageScopePushed { get; set; }
            public bool PvpDummyBaseAiSuppressed { get; set; }
            public BaseAI PvpDummyBaseAiToRestore { get; set; }
            public bool PvpDummyPlayerDamageModifierTemplatePushed { get; set; }
            public Player PreviousPvpDummyPlayerDamageModifierTemplate { get; set; }
            public bool Restored { get; set; }

            public RpcDamageFlankSoundState(EffectList previousEffectList, int previousDepth)
            {
                PreviousEffectList = previousEffectList;
                PreviousDepth = previousDepth;
            }
        }

        /// <summary>
        /// Saves an attack's ray widths before scaling and the context flags pushed for one sledge
        /// area attack, so each can be undone once.
        /// </summary>
        public sealed class SledgeAreaAttackScaleState
        {
            private readonly Attack _attackInstance;
            private float _originalRadius;
            private float _originalCharacterExtraRadius;
            private bool _hasScaleRestore;
            private bool _scaleRestored;
            public bool AttackHitContextPushed { get; set; }
            public bool IncomingParrySourcePushed { get; set; }
            public bool ShouldEndHyperArmorAtHitRayEnd { get; set; }
            public bool Cleaned { get; set; }

            public SledgeAreaAttackScaleState(Attack attackInstance)
            {
                _attackInstance = attackInstance;
            }

            public void SetScaleRestore(float originalRadius, float originalCharacterExtraRadius)
            {
                _originalRadius = originalRadius;
                _originalCharacterExtraRadius = originalCharacterExtraRadius;
                _hasScaleRestore = true;
            }

            public void RestoreScale()
            {
                // Does nothing until SetScaleRestore has captured originals, and does nothing
                // after the first restore.
                if (_scaleRestored || !_hasScaleRestore)
                {
                    return;
                }

                // Marked before writing, so a write that throws is not tried again on a later
                // call.
                _scaleRestored = true;
                try
                {
                    _attackInstance.m_attackRayWidth = _originalRadius;
                    _attackInstance.m_attackRayWidthCharExtra = _originalCharacterExtraRadius;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Flags and previous values for one attack event. The melee ray fields hold the outer
        /// context to put back when MeleeRayContextOwned is set.
        /// </summary>
        private sealed class AttackEventPatchState
        {
            public bool AttackHitContextPushed;
            public bool MeleeRayContextOwned;
            public object PreviousMeleeRayAttackInstance;
            public GameObject PreviousMeleeRayHitObject;
            public bool PreviousMeleeRayAddedCharacterHit;
            public bool Cleaned;
        }

        /// <summary>
        /// Saves the spawn origin that was current before an AoE setup, so it can be put back once.
        /// </summary>
        private sealed class SpawnAbilityAoeSetupPatchState
        {
            public StaffSpawnOrigin PreviousOrigin { get; }
            public bool Restored { get; set; }

            public SpawnAbilityAoeSetupPatchState(StaffSpawnOrigin previousOrigin)
            {
                PreviousOrigin = previousOrigin;
            }
        }

        /// <summary>
        /// Saved context for one spawned hit. Each ScopeEntered flag marks that the Previous values
        /// next to it were captured and belong to that scope.
        /// </summary>
        private sealed class SpawnedHitPatchState
        {
            public StaffSpawnOrigin PreviousStaffSpawnDamageOrigin { get; }
            public StaffConfig PreviousStaffAoeSource { get; }
            public bool DirectSpawnScopeEntered;
            public StaffSpawnOrigin PreviousDirectSpawnOrigin;
            public HitData PreviousInheritedHitData;
            public bool SkillRollScopeEntered;
            public SkillRollState PreviousSpawnedSkillRoll;
            public bool PreviousAoeRollTracked;
            public int PreviousAoeRollSequence;
            public bool PlayerSummonScopeEntered;
            public StaffSpawnOrigin PreviousPlayerSummonOrigin;
            public bool AttackHitContextPushed { get; set; }
            public bool IncomingParrySourcePushed { get; set; }
            public bool CurvedHitShareEntered;
            public bool Cleaned { get; set; }

            public SpawnedHitPatchState(
                StaffSpawnOrigin previousStaffSpawnDamageOrigin,
                StaffConfig previousStaffAoeSource)
            {
                PreviousStaffSpawnDamageOrigin = previousStaffSpawnDamageOrigin;
                PreviousStaffAoeSource = previousStaffAoeSource;
            }
        }

        /// <summary>
        /// Undoes a temporary swap of a weapon's secondary attack, and can also clear the pending
        /// request data kept for the character.
        /// </summary>
        public sealed class AlternateSledgeSecondarySwapState
        {
            private readonly Character _character;
            private readonly ItemDrop.ItemData _weapon;
            private readonly Attack _originalSecondary;
            private readonly Attack _temporarySecondary;
            private bool _restored;
            private bool _requestCleaned;

            public AlternateSledgeSecondarySwapState(
                Character character,
                ItemDrop.ItemData weapon,
                Attack originalSecondary,
                Attack temporarySecondary)
            {
                _character = character;
                _weapon = weapon;
                _originalSecondary = originalSecondary;
                _temporarySecondary = temporarySecondary;
            }

            /// <summary>
            /// Works in two guarded phases. The attack swap is undone at most once. The request
            /// cleanup runs at most once, and only on a call that passes true.
            /// </summary>
            public void Restore(bool cleanRequestState = false)
            {
                if (!_restored)
                {
                    _restored = true;
                    try
                    {
                        // Puts the original back only while the weapon still holds the temporary
                        // attack, so a replacement made by other code is kept. Exceptions are
                        // swallowed.
                        if (_weapon?.m_shared != null && _weapon.m_shared.m_secondaryAttack == _temporarySecondary)
                        {
                            _weapon.m_shared.m_secondaryAttack = _originalSecondary;
                        }
                    }
                    catch
                    {
                    }
                }

                if (!cleanRequestState || _requestCleaned)
                {
                    return;
                }

                _requestCleaned = true;
                // Clears both per-character request maps, so the character no longer counts as
                // having a pending alternate secondary.
                PendingAttackRoles.Remove(_character);
                AlternateSledgeSecondaryRequests.Remove(_character);
            }
        }
        /// <summary>
        /// State for one block attempt. Building it snapshots the enclosing block scope and every
        /// global block, adrenaline and PvP context value, so nested blocks can put each back in
        /// reverse order.
        /// </summary>
        private sealed class BlockAttackPatchState
        {
            public Humanoid Blocker { get; }
            public HitData Hit { get; }
            public ItemDrop.ItemData ActiveBlocker { get; }
            public BlockAttackPatchState PreviousScope { get; set; }
            public ParryCapabilityPatchState ParryCapability { get; set; }
            public bool ParryFramePushed { get; set; }
            public bool BlockAdrenalineContextApplied { get; set; }
            public bool PvpBlockContextApplied { get; set; }
            public bool SoulsLikeGuard { get; set; }
            public bool SoulsLikeZeroFloor { get; set; }
            public bool OwnStaggerSeen { get; set; }
            public bool GuardHeld { get; set; }
            public bool TimedBlock { get; set; }
            public bool StaminaCostPrepared { get; set; }
            public bool StaminaCostConsumed { get; set; }
            public float StaminaFlatCost { get; set; }
            public float StaminaParryFactor { get; set; }
            public bool HitPhaseDone { get; set; }
            public bool Cleaned { get; set; }
            public bool BlockTimerWritten { get; set; }
            public float OriginalBlockTimer { get; set; }
            public float WrittenBlockTimer { get; set; }
            public SoulsLikeBlockStaminaState PreviousSoulsStamina { get; }
            public Humanoid PreviousBlockAdrenalinePlayer { get; }
            public ItemDrop.ItemData PreviousBlockAdrenalineBlocker { get; }
            public int PreviousBlockAdrenalineDepth { get; }
            public ItemDrop.ItemData PreviousPvpBlocker { get; }
            public float PreviousPvpArmorMultiplier { get; }
            public float PreviousPvpForceMultiplier { get; }
            public float PreviousPvpParryMultiplier { get; }
            public int PreviousPvpBlockDepth { get; }

            public BlockAttackPatchState(Humanoid blocker, HitData hit, ItemDrop.ItemData activeBlocker)
            {
                Blocker = blocker;
                Hit = hit;
                ActiveBlocker = activeBlocker;
                // Links to the enclosing scope, which forms a stack through PreviousScope.
                PreviousScope = CurrentBlockAttack;
                // If the blocker has no entry, this stays null.
                SoulsLikeBlockStaminaStates.TryGetValue(blocker, out var previousSoulsStamina);
                PreviousSoulsStamina = previousSoulsStamina;
                PreviousBlockAdrenalinePlayer = CurrentBlockAdrenalineContextPlayer;
                PreviousBlockAdrenalineBlocker = CurrentBlockAdrenalineContextBlocker;
                PreviousBlockAdrenalineDepth = CurrentBlockAdrenalineContextDepth;
                PreviousPvpBlocker = CurrentPvpBlockArmorContextBlocker;
                PreviousPvpArmorMultiplier = CurrentPvpBlockArmorContextMultiplier;
                PreviousPvpForceMultiplier = CurrentPvpBlockForceContextMultiplier;
                PreviousPvpParryMultiplier = CurrentPvpParryBonusContextMultiplier;
                PreviousPvpBlockDepth = CurrentPvpBlockArmorContextDepth;
            }
        }

        /// <summary>
        /// Scopes a temporary change to a blocker's timed block bonus. Active scopes form a
        /// per-thread stack, so nested changes and classification lookups stay consistent.
        /// </summary>
        public sealed class ParryCapabilityPatchState
        {
            [ThreadStatic]
            private static ParryCapabilityPatchState _active;
            private readonly ItemDrop.ItemData.SharedData _shared;
            private readonly ParryCapabilityPatchState _previous;
            private readonly float _originalTimedBlockBonus;
            private readonly float _writtenTimedBlockBonus;
            private readonly float _classificationTimedBlockBonus;
            private bool _restored;

            public ParryCapabilityPatchState(ItemDrop.ItemData blocker, float originalTimedBlockBonus, float writtenTimedBlockBonus)
            {
                _shared = blocker.m_shared;
                // Read before this scope is pushed, so a nested scope on the same shared data
                // inherits the outer scope's classification value instead of the bonus just
                // written.
                _classificationTimedBlockBonus = GetClassificationTimedBlockBonus(blocker);
                _originalTimedBlockBonus = originalTimedBlockBonus;
                _writtenTimedBlockBonus = writtenTimedBlockBonus;
                _previous = _active;
                _active = this;
            }

            /// <summary>
            /// Walks from the innermost scope outward and returns the classification value of the
            /// first unrestored scope over the same shared data; with none, it returns the live
            /// field.
            /// </summary>
            internal static float GetClassificationTimedBlockBonus(ItemDrop.ItemData item)
            {
                for (var scope = _active; scope != null; scope = scope._previous)
                {
                    if (!scope._restored && ReferenceEquals(scope._shared, item.m_shared))
                    {
                        return scope._classificationTimedBlockBonus;
                    }
                }

                return item.m_shared.m_timedBlockBonus;
            }

            public void Restore()
            {
                if (_restored)
                {
                    return;
                }

                _restored = true;
                try
                {
                    // Reverts only if the field still holds the value written here, so a later
                    // change by other code is kept.
                    if (_shared.m_timedBlockBonus == _writtenTimedBlockBonus)
                    {
                        _shared.m_timedBlockBonus = _originalTimedBlockBonus;
                    }
                }
                finally
                {
                    // Pops restored scopes off the top. A scope restored out of order stays linked
                    // but is skipped by lookups until the scopes above it are restored too.
                    while (_active != null && _active._restored)
                    {
                        _active = _active._previous;
                    }
                }
            }
        }

        /// <summary>
        /// Immutable pairing of a victim with the damage multiplier applied under hyper armor.
        /// </summary>
        private sealed class HyperArmorDamageState
        {
            internal readonly Character Victim;
            internal readonly float Multiplier;

            internal HyperArmorDamageState(Character victim, float multiplier)
            {
                Victim = victim;
                Multiplier = multiplier;
            }
        }

        /// <summary>
        /// Common surface of the registered collections: drop one character, or clear everything,
        /// when a StateReset flag matches.
        /// </summary>
        private interface ICharacterStateTable
        {
            void Forget(Character character, StateReset reset);
            void Reset(StateReset reset);
        }

        /// <summary>
        /// Dictionary keyed by character that clears itself on matching StateReset flags and can
        /// hand removed values to a release callback.
        /// </summary>
        private sealed class CharacterStateTable<TKey, TValue> : Dictionary<TKey, TValue>, ICharacterStateTable
            where TKey : Character
        {
            private readonly StateReset _resets;
            private readonly StateReset _releaseOn;
            private readonly Action<TKey, TValue> _release;

            public CharacterStateTable(StateReset resets, Action<TKey, TValue> release = null, StateReset releaseOn = StateReset.None)
            {
                _resets = resets;
                _release = release;
                // Release fires only for flags that are also reset flags, and never without a
                // callback. Example: resets A|B with releaseOn B|C gives B.
                _releaseOn = release != null ? releaseOn & resets : StateReset.None;
                CharacterStateTables.All.Add(this);
            }

            public void Forget(Character character, StateReset reset)
            {
                // Does nothing when the flags do not overlap, when the character is not a TKey, or
                // when it has no entry.
                if ((_resets & reset) == 0 ||
                    character is not TKey key ||
                    !TryGetValue(key, out var value))
                {
                    return;
                }
                // The entry is removed before release runs, so the callback sees the table without
                // it.
                Remove(key);
                if ((_releaseOn & reset) != 0)
                {
                    _release(key, value);
                }
            }

            public void Reset(StateReset reset)
            {
                if ((_resets & reset) == 0 || Count == 0)
                {
                    return;
                }
                if ((_releaseOn & reset) == 0)
                {
                    Clear();
                    return;
                }
                // Entries are copied and the table is cleared before any callback runs, so
                // callbacks can use the table safely. Every release is tried, and only the first
                // exception is logged.
                var entries = new KeyValuePair<TKey, TValue>[Count];
                ((ICollection<KeyValuePair<TKey, TValue>>)this).CopyTo(entries, 0);
                Clear();
                Exception firstFailure = null;
                foreach (var entry in entries)
                {
                    try
                    {
                        _release(entry.Key, entry.Value);
                    }
                    catch (Exception exception)
                    {
                        firstFailure ??= exception;
                    }
                }
                if (firstFailure != null)
                {
                    LogCharacterStateReleaseFailure(reset, firstFailure);
                }
            }
        }

        /// <summary>
        /// Set form of the registered collections: membership only, with no release callback.
        /// </summary>
        private sealed class CharacterStateSet<TKey> : HashSet<TKey>, ICharacterStateTable
            where TKey : Character
        {
            private readonly StateReset _resets;

            public CharacterStateSet(StateReset resets)
            {
                _resets = resets;
                CharacterStateTables.All.Add(this);
            }

            public void Forget(Character character, StateReset reset)
            {
                // Removal is a no-op for characters that are absent or not a TKey.
                if ((_resets & reset) != 0 && character is TKey key)
                {
                    Remove(key);
                }
            }

            public void Reset(StateReset reset)
            {
                if ((_resets & reset) != 0 && Count > 0)
                {
                    Clear();
                }
            }
        }
        /// <summary>
        /// Value key for method lookups made of type, name and argument types. The name is compared
        /// ordinally, and argument types are compared in order, so (int, string) and (string, int)
        /// differ.
        /// </summary>
        private readonly struct MethodLookupKey : IEquatable<MethodLookupKey>
        {
            private readonly Type _type;
            private readonly string _name;
            private readonly Type[] _arguments;

            public MethodLookupKey(Type type, string name, Type[] arguments)
            {
                _type = type;
                _name = name;
                _arguments = arguments;
            }

            public bool Equals(MethodLookupKey other)
            {
                // Lengths are compared first, so the element loop never reads past the shorter
                // array.
                if (_type != other._type ||
                    !string.Equals(_name, other._name, StringComparison.Ordinal) ||
                    _arguments.Length != other._arguments.Length)
                {
                    return false;
                }

                for (var i = 0; i < _arguments.Length; i++)
                {
                    if (_arguments[i] != other._arguments[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            public override bool Equals(object obj)
            {
                return obj is MethodLookupKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the hashes with multiply-by-397 and XOR in argument order, which
                    // matches the order-sensitive Equals. Overflow wraps because of unchecked.
                    var hash = _type.GetHashCode() * 397 ^ StringComparer.Ordinal.GetHashCode(_name);
                    foreach (var argument in _arguments)
                    {
                        hash = hash * 397 ^ argument.GetHashCode();
                    }

                    return hash;
                }
            }
        }

        /// <summary>
        /// Describes one scoped reset request. Category and Feature are null when the scope does
        /// not narrow to one of them.
        /// </summary>
        private sealed class ScopedVanillaResetScope
        {
            public ScopedVanillaResetKind Kind { get; }
            public string Section { get; }
            public string Label { get; }
            public WeaponCategory? Category { get; }
            public ModFeature? Feature { get; }

            public ScopedVanillaResetScope(
                ScopedVanillaResetKind kind,
                string section,
                string label,
                WeaponCategory? category = null,
                ModFeature? feature = null)
            {
                Kind = kind;
                Section = section;
                Label = label;
                Category = category;
                Feature = feature;
            }
        }

        /// <summary>
        /// A player's left and right items used together as a pair in one weapon category. The
        /// skill comes from the right item and the animation speeds from SdwAnimationSettings for
        /// that category.
        /// </summary>
        private sealed class SdwPair
        {
            public readonly Player Owner;
            public readonly ItemDrop.ItemData Left;
            public readonly ItemDrop.ItemData Right;
            public readonly WeaponCategory Category;
            public readonly Skills.SkillType Skill;
            public readonly ConfigEntry<float>[] AnimationSpeeds;
            /// <summary>
            /// Reused buffer for animator clip queries, with room for four entries up front.
            /// </summary>
            public readonly List<AnimatorClipInfo> Clips = new(4);
            public AnimationClip SpeedClip;
            public ConfigEntry<float> ClipSpeed;

            public SdwPair(Player owner, ItemDrop.ItemData left, ItemDrop.ItemData right, WeaponCategory category)
            {
                Owner = owner;
                Left = left;
                Right = right;
                Category = category;
                Skill = right.m_shared.m_skillType;
                AnimationSpeeds = SdwAnimationSettings[category];
            }

            /// <summary>
            /// True only while the owner still holds these exact item instances in the same hands,
            /// both still qualify as pair items, and both report an expected skill.
            /// </summary>
            public bool IsEquipped =>
                Owner != null &&
                ReferenceEquals(HumanoidLeftItemRef(Owner), Left) &&
                ReferenceEquals(HumanoidRightItemRef(Owner), Right) &&
                IsSdwPairItem(Left) &&
                IsSdwPairItem(Right) &&
                IsExpectedSkill(Left.m_shared.m_skillType) &&
                IsExpectedSkill(Right.m_shared.m_skillType);

            /// <summary>
            /// The pair's own skill always matches. While an offhand scope is active (depth above
            /// 0), the offhand skill mapped from it also matches.
            /// </summary>
            private bool IsExpectedSkill(Skills.SkillType skill)
            {
                return skill == Skill ||
                       (SdwOffhandScopeDepth > 0 &&
                        SdwSkillMap != null &&
                        SdwSkillMap.TryGetValue(Skill, out var offhandSkill) &&
                        skill == offhandSkill);
            }
        }

        /// <summary>
        /// Copies four fields of an item's shared data. Restore writes all four back without
        /// checking, so any change made in between is overwritten.
        /// </summary>
        private readonly struct SdwSharedSnapshot
        {
            private readonly ItemDrop.ItemData.SharedData _shared;
            private readonly HitData.DamageTypes _damage;
            private readonly float _backstab;
            private readonly float _force;
            private readonly Skills.SkillType _skill;

            public SdwSharedSnapshot(ItemDrop.ItemData.SharedData shared)
            {
                _shared = shared;
                _damage = shared.m_damages;
                _backstab = shared.m_backstabBonus;
                _force = shared.m_attackForce;
                _skill = shared.m_skillType;
            }

            public void Restore()
            {
                _shared.m_damages = _damage;
                _shared.m_backstabBonus = _backstab;
                _shared.m_attackForce = _force;
                _shared.m_skillType = _skill;
            }
        }

        private readonly partial struct SdwHitSnapshot
        {
            /// <summary>
            /// A readonly snapshot of one hit: the attack, weapon, angle and hit point type, left
            /// and right shared-data snapshots, and the skill context in force before; _entered
            /// records whether the snapshot was taken.
            /// </summary>
            private readonly bool _entered;
            private readonly Attack _attack;
            private readonly ItemDrop.ItemData _weapon;
            private readonly float _angle;
            private readonly Attack.HitPointType _hitPointType;
            private readonly SdwSharedSnapshot _left;
            private readonly SdwSharedSnapshot _right;
            private readonly SdwSkillContext _previousSkillContext;
        }
    }
}
