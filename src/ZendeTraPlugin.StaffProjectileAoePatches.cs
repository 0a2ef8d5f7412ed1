/*
 * Harmony patch bodies that carry staff, summon and attack context from the setup of projectiles,
 * spawn abilities and area effects to their later hits, and tune grappling hooks, enemy projectile
 * speed and staff-spawn targeting. Setup postfixes store per-instance links in lookup tables keyed
 * by the projectile or Aoe. Hit and spawn prefixes save the current static "ambient" values into a
 * state object, then install the values linked to that instance. Postfixes and finalizers restore
 * them exactly once through a Cleaned or Restored flag. Radius multipliers are clamped to 0..20
 * and applied at most once per instance.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using ConditionalConfigSync;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Globalization;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Wraps a summon ability coroutine so CurrentPlayerSummonOrigin holds this origin only
        /// while the wrapped MoveNext runs, then goes back to its prior value. Other code that runs
        /// between yields never sees it. The outer finally also runs when the wrapper is disposed
        /// early, so the ability's entry in PlayerSummonAbilityOrigins is dropped on completion, on
        /// an exception or on early disposal.
        /// </summary>
        private static IEnumerator RunPlayerSummonAbilityWithOrigin(SpawnAbility ability, IEnumerator original, StaffSpawnOrigin origin)
        {
            try
            {
                while (true)
                {
                    bool moved;
                    StaffSpawnOrigin previous = CurrentPlayerSummonOrigin;
                    CurrentPlayerSummonOrigin = origin;
                    try
                    {
                        moved = original.MoveNext();
                    }
                    finally
                    {
                        // Restored in finally so an exception thrown by the wrapped step cannot
                        // leave this origin installed.
                        CurrentPlayerSummonOrigin = previous;
                    }

                    if (!moved)
                    {
                        break;
                    }

                    // Yields outside the scope, so the caller's code between steps runs with the
                    // previous origin.
                    yield return original.Current;
                }
            }
            finally
            {
                if (ability != null)
                {
                    PlayerSummonAbilityOrigins.Remove(ability);
                }
            }
        }

        /// <summary>
        /// Returns an origin only when the projectile spawns a prefab that carries a Character on
        /// hit and its owner resolves to a player combatant; any other case returns null. A real
        /// Player contributes its player ID with ZDOID.None. Any other combatant gets ID 0 and its
        /// own ZDOID.
        /// </summary>
        private static StaffSpawnOrigin GetProjectileCreatureSpawnOrigin(Projectile projectile)
        {
            GameObject spawnedPrefab = projectile.m_spawnOnHit;
            Character player;
            if (spawnedPrefab == null
                || !TryGetPlayerCombatant(VanillaVikingProjectileOwnerRef(projectile), out player)
                || spawnedPrefab.GetComponent<Character>() == null)
            {
                return null;
            }

            ItemDrop.ItemData weapon = ProfileProjectileWeaponRef(projectile);
            // The weapon prefab id is preferred; an empty id (no weapon, or no id) falls back to
            // the spawned prefab's name.
            string prefabId = weapon != null ? GetItemPrefabId(weapon) : string.Empty;
            Player playerInstance = player as Player;
            return new StaffSpawnOrigin(
                playerInstance != null ? playerInstance.GetPlayerID() : 0L,
                prefabId.Length > 0 ? prefabId : spawnedPrefab.name,
                player is Player ? ZDOID.None : player.GetZDOID());
        }

        /// <summary>
        /// Keeps the origin both in the in-memory table and through PersistStaffSpawnOrigin. A null
        /// character or origin is ignored.
        /// </summary>
        private static void TagPlayerSummonedCreature(Character character, StaffSpawnOrigin origin)
        {
            if (character == null || origin == null)
            {
                return;
            }

            PlayerSummonedCreatureOrigins[character] = origin;
            PersistStaffSpawnOrigin(character, origin);
        }

        /// <summary>
        /// Only abilities already registered in StaffSpawnAbilityOrigins pass their origin on to
        /// the projectiles they set up.
        /// </summary>
        public static void SpawnAbilitySetupProjectilePostfix(SpawnAbility __instance, Projectile projectile, Vector3 targetPoint)
        {
            if (!WeaponModifiersActive || __instance == null || projectile == null)
            {
                return;
            }

            if (StaffSpawnAbilityOrigins.TryGetValue(__instance, out StaffSpawnOrigin origin))
            {
                TagStaffProjectile(projectile, origin);
            }
        }

        /// <summary>
        /// __state stays null when modifiers are off, so the postfix and finalizer skip restoring.
        /// Otherwise the outer value is saved, and the current value becomes this ability's origin
        /// or null. A nested setup of an unregistered ability therefore does not inherit an outer
        /// origin.
        /// </summary>
        private static void SpawnAbilitySetupAoePrefix(SpawnAbility __instance, Character owner, Vector3 targetPoint, ref SpawnAbilityAoeSetupPatchState __state)
        {
            __state = null;
            if (!WeaponModifiersActive || __instance == null)
            {
                return;
            }

            __state = new SpawnAbilityAoeSetupPatchState(CurrentSpawnAbilityAoeSetupOrigin);
            CurrentSpawnAbilityAoeSetupOrigin = StaffSpawnAbilityOrigins.TryGetValue(__instance, out StaffSpawnOrigin origin) ? origin : null;
        }

        /// <summary>
        /// On a normal return Harmony runs both the postfix and the finalizer. The Restored flag
        /// keeps the second call from restoring a stale value.
        /// </summary>
        private static void RestoreSpawnAbilityAoeSetupScope(SpawnAbilityAoeSetupPatchState state)
        {
            if (state == null || state.Restored)
            {
                return;
            }

            state.Restored = true;
            CurrentSpawnAbilityAoeSetupOrigin = state.PreviousOrigin;
        }

        private static void SpawnAbilitySetupAoePostfix(SpawnAbility __instance, Character owner, Vector3 targetPoint, SpawnAbilityAoeSetupPatchState __state)
        {
            RestoreSpawnAbilityAoeSetupScope(__state);
        }

        /// <summary>
        /// Returning __exception unchanged leaves any thrown exception propagating after the scope
        /// is restored.
        /// </summary>
        private static Exception SpawnAbilitySetupAoeFinalizer(Exception __exception, SpawnAbilityAoeSetupPatchState __state)
        {
            RestoreSpawnAbilityAoeSetupScope(__state);
            return __exception;
        }

        /// <summary>
        /// At most once per projectile: the marker is added before the multiplier is checked, so a
        /// 1x pass also counts as applied and blocks a later config. A projectile with m_aoe of 0
        /// or less is left unchanged. Example: m_aoe 3 with multiplier 1.5 gives 4.5. A configured
        /// 30 clamps to 20, giving 60.
        /// </summary>
        private static void ApplyStaffProjectileAoeRadiusIfConfigured(Projectile projectile, StaffConfig staffCfg)
        {
            if (projectile == null || staffCfg == null || staffCfg.AoeRadiusMultiplier == null || StaffProjectileAoeRadiusApplied.TryGetValue(projectile, out _))
            {
                return;
            }

            StaffProjectileAoeRadiusApplied.Add(projectile, ProcessedHitMarker.Instance);
            float multiplier = Mathf.Clamp(staffCfg.AoeRadiusMultiplier.Value, 0f, 20f);
            float previous = projectile.m_aoe;
            if (!Mathf.Approximately(multiplier, 1f) && previous > 0f)
            {
                projectile.m_aoe = previous * multiplier;
            }

            // Logging is throttled per projectile instance to one entry per 0.25 s window.
            if (IsDebugLogChannelEnabled("Magic") && TryBeginDebugLog("staff-projectile-aoe:" + projectile.GetInstanceID(), 0.25f))
            {
                Log.LogInfo($"{StaffDisplayName(staffCfg.PrefabName)} native Projectile.m_aoe x{multiplier.ToString(CultureInfo.InvariantCulture)}: {previous.ToString(CultureInfo.InvariantCulture)} -> {projectile.m_aoe.ToString(CultureInfo.InvariantCulture)}. This field is the radius used by decompiled Projectile.DoAOE/Physics.OverlapSphere on impact.");
            }
        }

        /// <summary>
        /// Scales a grappling point when it wakes, using the item behind its equip check. Any
        /// exception while reading that item leaves weapon null.
        /// </summary>
        public static void GrapplingPointAwakePostfix(GrapplingPoint __instance)
        {
            if (!WeaponModifiersActive || __instance == null)
            {
                return;
            }

            ItemDrop.ItemData weapon = null;
            try
            {
                weapon = __instance.m_equipCheck != null ? __instance.m_equipCheck.m_itemData : null;
            }
            catch
            {
            }

            if (!IsGrapplingHook(weapon) || IsWeaponIgnored(weapon))
            {
                return;
            }

            // A missing config entry counts as 1, and each factor is clamped to 0..20. The speed
            // factor multiplies both the pull force and the distance force multiplier. Example: 2x
            // turns pull 100 into 200.
            float rangeMultiplier = Mathf.Clamp(GrapplingHookRangeMultiplier != null ? GrapplingHookRangeMultiplier.Value : 1f, 0.0f, 20.0f);
            float speedMultiplier = Mathf.Clamp(GrapplingHookFlySpeedMultiplier != null ? GrapplingHookFlySpeedMultiplier.Value : 1f, 0.0f, 20.0f);
            if (!Mathf.Approximately(rangeMultiplier, 1f))
            {
                __instance.m_maxLength *= rangeMultiplier;
            }

            if (!Mathf.Approximately(speedMultiplier, 1f))
            {
                __instance.m_pullForce *= speedMultiplier;
                __instance.m_distanceForceMultiplier *= speedMultiplier;
            }
        }

        /// <summary>
        /// MarkCurvedHitShareProjectile runs before the active check, so curved-hit-share
        /// projectiles are marked even with modifiers off. ProjectileOnHitPrefix still tracks them
        /// in that case.
        /// </summary>
        public static void ProjectileSetupPostfix(Projectile __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            MarkCurvedHitShareProjectile(__instance, owner, hitData);
            if (!WeaponModifiersActive || __instance == null)
            {
                return;
            }

            // Only owners that are neither players nor tamed are affected. The velocity is
            // rewritten through the ref accessor: speed 40 with factor 0.5 becomes 20.
            if (owner != null && !owner.IsPlayer() && !owner.IsTamed() && EnemyProjectileSpeedMultiplier != null)
            {
                float speedMultiplier = Mathf.Clamp(EnemyProjectileSpeedMultiplier.Value, 0f, 20f);
                if (!Mathf.Approximately(speedMultiplier, 1f))
                {
                    Vector3 previousVelocity = ProjectileVelocityRef(__instance);
                    ProjectileVelocityRef(__instance) = previousVelocity * speedMultiplier;
                    if (ShouldLogDebug("Enemies", "projectile-speed", 0.5f))
                    {
                        WriteDebugEvent("Enemies", $"Enemy projectile speed: native={previousVelocity.magnitude}, factor={speedMultiplier}, result={ProjectileVelocityRef(__instance).magnitude}.");
                    }
                }
            }

            // For grappling hooks, range is scaled through lifetime (m_ttl), so a 2x factor
            // doubles how long the projectile flies. A lifetime of 0 or less is left alone.
            if (IsGrapplingHook(item))
            {
                float rangeMultiplier = Mathf.Clamp(GrapplingHookRangeMultiplier != null ? GrapplingHookRangeMultiplier.Value : 1f, 0f, 20f);
                if (!Mathf.Approximately(rangeMultiplier, 1f) && __instance.m_ttl > 0f)
                {
                    __instance.m_ttl *= rangeMultiplier;
                }
            }

            // A projectile created while a spawn-damage origin is ambient, such as inside a
            // spawn-on-hit scope, is tagged with that origin.
            if (CurrentStaffSpawnDamageOrigin != null)
            {
                TagStaffProjectile(__instance, CurrentStaffSpawnDamageOrigin);
            }

            // Removing first lets Add replace any earlier entry for this projectile.
            if (CurrentStaffAoeSource != null)
            {
                StaffProjectileAoeSources.Remove(__instance);
                StaffProjectileAoeSources.Add(__instance, CurrentStaffAoeSource);
                ApplyStaffProjectileAoeRadiusIfConfigured(__instance, CurrentStaffAoeSource);
                // Unless an inherited backstab bonus is kept, the configured staff multiplier is
                // written to both the projectile and the launching hit data.
                if (TryGetPlayerCombatant(owner, out Character player) && !TryKeepInheritedBackstabBonus(__instance, player, hitData))
                {
                    float backstabMultiplier = GetConfiguredStaffBackstabDamageMultiplier(CurrentStaffAoeSource, player);
                    __instance.m_backstabBonus = backstabMultiplier;
                    if (hitData != null)
                    {
                        hitData.m_backstabBonus = backstabMultiplier;
                    }
                }
            }
            // The item's staff config overwrites the ambient AoE source entry made above. The
            // radius multiplier, however, was already marked applied from the ambient source, so
            // the item's multiplier is then skipped.
            if (item != null && TryGetStaffConfig(item, out StaffConfig itemStaffConfig))
            {
                // Green-roots and owned-summon staffs tag the projectile with an origin built from
                // the owner, the config and the item; this needs an owner.
                if (IsStaffGreenRoots(itemStaffConfig) || IsStaffOwnedSummon(itemStaffConfig))
                {
                    if (owner != null)
                    {
                        TagStaffProjectile(__instance, new StaffSpawnOrigin(owner, itemStaffConfig, item));
                    }
                }

                StaffProjectileAoeSources.Remove(__instance);
                StaffProjectileAoeSources.Add(__instance, itemStaffConfig);
                if (itemStaffConfig.AoeRadiusMultiplier != null)
                {
                    ApplyStaffProjectileAoeRadiusIfConfigured(__instance, itemStaffConfig);
                }
            }

            ApplyProjectileBackstabDamageMultiplierIfConfigured(__instance, owner, hitData, item);
            if (owner != null && item != null)
            {
                ApplySpearLoyaltyProjectileDropSuppression(__instance, owner, item);
            }

            // Snapshots the top attack context so that the later hit can push it again.
            if (CurrentAttackHitContexts != null && CurrentAttackHitContexts.Count > 0)
            {
                ProjectileAttackContexts.Remove(__instance);
                ProjectileAttackContexts.Add(__instance, new AttackRuntimeContextHolder(CurrentAttackHitContexts.Peek()));
            }

            // Links the skill roll recorded for the launching hit to this projectile, or clears
            // any old link.
            CaptureSpawnedSkillRoll(__instance, hitData);
        }

        /// <summary>
        /// Opens the scope for the creature or object a projectile spawns on hit. With modifiers
        /// off, only the player summon origin is installed, and only when there is a creature
        /// origin. With modifiers on, the summon origin is always replaced, even by null. The
        /// spawn-damage, direct-spawn, AoE-source and inherited-hit values are also replaced, and
        /// each previous value is saved in __state.
        /// </summary>
        private static void ProjectileSpawnOnHitPrefix(Projectile __instance, ref SpawnedHitPatchState __state)
        {
            __state = null;
            if (__instance == null || !GcoGameplayEnabled)
            {
                return;
            }

            StaffSpawnOrigin creatureOrigin = GetProjectileCreatureSpawnOrigin(__instance);
            if (!WeaponModifiersActive)
            {
                if (creatureOrigin == null)
                {
                    return;
                }

                __state = new SpawnedHitPatchState(CurrentStaffSpawnDamageOrigin, CurrentStaffAoeSource)
                {
                    PlayerSummonScopeEntered = true,
                    PreviousPlayerSummonOrigin = CurrentPlayerSummonOrigin
                };
                CurrentPlayerSummonOrigin = creatureOrigin;
                return;
            }

            __state = new SpawnedHitPatchState(CurrentStaffSpawnDamageOrigin, CurrentStaffAoeSource)
            {
                DirectSpawnScopeEntered = true,
                PreviousDirectSpawnOrigin = CurrentStaffDirectSpawnOrigin,
                PreviousInheritedHitData = CurrentInheritedHitData,
                PlayerSummonScopeEntered = true,
                PreviousPlayerSummonOrigin = CurrentPlayerSummonOrigin
            };
            CurrentPlayerSummonOrigin = creatureOrigin;

            // The direct-spawn origin mirrors the projectile's recorded origin, and the inherited
            // hit data is the projectile's original hit.
            CurrentStaffSpawnDamageOrigin = StaffSpawnProjectileOrigins.TryGetValue(__instance, out StaffSpawnOrigin origin) ? origin : null;
            CurrentStaffDirectSpawnOrigin = CurrentStaffSpawnDamageOrigin;
            CurrentStaffAoeSource = StaffProjectileAoeSources.TryGetValue(__instance, out StaffConfig aoeSource) ? aoeSource : null;
            CurrentInheritedHitData = ProjectileOriginalHitDataRef(__instance);
        }

        /// <summary>
        /// Restoration is idempotent, guarded by the state's Cleaned flag.
        /// </summary>
        private static void ProjectileSpawnOnHitPostfix(SpawnedHitPatchState __state)
        {
            CleanupProjectileOnHitScope(__state);
        }

        /// <summary>
        /// The key is an object, so projectiles and Aoes share one table. A null launch hit, or a
        /// hit with no recorded roll, only removes the old link.
        /// </summary>
        private static void CaptureSpawnedSkillRoll(object spawned, HitData launchHit)
        {
            SpawnedSkillRolls.Remove(spawned);
            if (launchHit != null && HitSkillRolls.TryGetValue(launchHit, out SkillRollState roll))
            {
                SpawnedSkillRolls.Add(spawned, roll);
            }
        }

        /// <summary>
        /// Saves the three roll values before replacing them, and sets SkillRollScopeEntered so
        /// that the exit step restores only scopes it entered. The AoE sequence snapshot is the
        /// current SkillRollSequence.
        /// </summary>
        private static void EnterSpawnedSkillRollScope(object spawned, SpawnedHitPatchState state, bool aoe)
        {
            state.PreviousSpawnedSkillRoll = CurrentSpawnedSkillRoll;
            state.PreviousAoeRollTracked = CurrentAoeRollTracked;
            state.PreviousAoeRollSequence = CurrentAoeRollSequence;
            state.SkillRollScopeEntered = true;
            CurrentSpawnedSkillRoll = SpawnedSkillRolls.TryGetValue(spawned, out SkillRollState roll) ? roll : null;
            CurrentAoeRollTracked = aoe;
            CurrentAoeRollSequence = SkillRollSequence;
        }

        private static void ExitSpawnedSkillRollScope(SpawnedHitPatchState state)
        {
            if (!state.SkillRollScopeEntered)
            {
                return;
            }

            CurrentSpawnedSkillRoll = state.PreviousSpawnedSkillRoll;
            CurrentAoeRollTracked = state.PreviousAoeRollTracked;
            CurrentAoeRollSequence = state.PreviousAoeRollSequence;
        }

        /// <summary>
        /// With modifiers off, only the curved-hit-share depth is tracked. Otherwise the hit runs
        /// with the projectile's own skill roll, the parry source Projectile, its own staff origin
        /// and AoE source, and its captured attack context. Each push is flagged in the state so
        /// that cleanup pops the same items.
        /// </summary>
        private static void ProjectileOnHitPrefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, ref SpawnedHitPatchState __state)
        {
            __state = null;
            if (__instance == null)
            {
                return;
            }

            bool curvedHitShare = CurvedHitShareProjectiles.TryGetValue(__instance, out _);
            if (!WeaponModifiersActive)
            {
                if (!curvedHitShare)
                {
                    return;
                }

                __state = new SpawnedHitPatchState(CurrentStaffSpawnDamageOrigin, CurrentStaffAoeSource) { CurvedHitShareEntered = true };
                CurvedHitShareDepth++;
                return;
            }

            SpawnedHitPatchState state = new SpawnedHitPatchState(CurrentStaffSpawnDamageOrigin, CurrentStaffAoeSource);
            __state = state;
            if (curvedHitShare)
            {
                state.CurvedHitShareEntered = true;
                CurvedHitShareDepth++;
            }

            EnterSpawnedSkillRollScope(__instance, state, false);
            PushIncomingParryStaggerSource(IncomingParryStaggerSource.Projectile);
            state.IncomingParrySourcePushed = true;
            // Cleared first so that a projectile with no recorded links does not inherit values
            // from an enclosing scope.
            CurrentStaffSpawnDamageOrigin = null;
            CurrentStaffAoeSource = null;
            if (StaffProjectileAoeSources.TryGetValue(__instance, out StaffConfig projectileAoeSource))
            {
                CurrentStaffAoeSource = projectileAoeSource;
            }
            if (StaffSpawnProjectileOrigins.TryGetValue(__instance, out StaffSpawnOrigin projectileOrigin))
            {
                CurrentStaffSpawnDamageOrigin = projectileOrigin;
            }
            if (CurrentAttackHitContexts == null)
            {
                CurrentAttackHitContexts = new Stack<AttackRuntimeState>();
            }
            // A default context is pushed when none was captured, so the pop in cleanup always
            // pairs with this push.
            CurrentAttackHitContexts.Push(ProjectileAttackContexts.TryGetValue(__instance, out AttackRuntimeContextHolder context)
                ? context.State
                : default(AttackRuntimeState));
            state.AttackHitContextPushed = true;
        }

        /// <summary>
        /// Shared by the on-hit postfix, the finalizer and the spawn-on-hit postfix. The Cleaned
        /// flag makes a second call a no-op. Each restore is gated by the flag set when that scope
        /// was entered.
        /// </summary>
        private static void CleanupProjectileOnHitScope(SpawnedHitPatchState state)
        {
            if (state == null || state.Cleaned)
            {
                return;
            }

            state.Cleaned = true;

            ExitSpawnedSkillRollScope(state);
            if (state.DirectSpawnScopeEntered)
            {
                CurrentStaffDirectSpawnOrigin = state.PreviousDirectSpawnOrigin;
                CurrentInheritedHitData = state.PreviousInheritedHitData;
            }
            if (state.PlayerSummonScopeEntered)
            {
                CurrentPlayerSummonOrigin = state.PreviousPlayerSummonOrigin;
            }
            // The depth check keeps the counter from going below zero.
            if (state.CurvedHitShareEntered && CurvedHitShareDepth > 0)
            {
                CurvedHitShareDepth--;
            }

            if (state.AttackHitContextPushed)
            {
                PopAttackHitContext();
            }

            if (state.IncomingParrySourcePushed)
            {
                PopIncomingParryStaggerSource();
            }

            // Always restored, because every state captured both values at construction. On paths
            // that never changed them this writes back the same values.
            CurrentStaffSpawnDamageOrigin = state.PreviousStaffSpawnDamageOrigin;
            CurrentStaffAoeSource = state.PreviousStaffAoeSource;
        }

        private static void ProjectileOnHitPostfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, SpawnedHitPatchState __state)
        {
            CleanupProjectileOnHitScope(__state);
        }

        private static Exception ProjectileOnHitFinalizer(Exception __exception, SpawnedHitPatchState __state)
        {
            CleanupProjectileOnHitScope(__state);
            return __exception;
        }

        /// <summary>
        /// Returns how many colliders were resized. Only sphere, capsule and box colliders are
        /// scaled; other types are skipped and not counted. The HashSet stops a collider reached
        /// both as m_useCollider and in the child search from being scaled twice. Example:
        /// multiplier 1.5 turns sphere radius 2 into 3 and box size (2,1,2) into (3,1.5,3).
        /// </summary>
        private static int ScaleStaffAoeColliders(Aoe aoe, float multiplier)
        {
            if (aoe == null || Mathf.Approximately(multiplier, 1f))
            {
                return 0;
            }

            HashSet<Collider> scaled = new HashSet<Collider>();
            int count = 0;
            void ScaleCollider(Collider collider)
            {
                if (collider == null || !scaled.Add(collider))
                {
                    return;
                }

                switch (collider)
                {
                    case SphereCollider sphere:
                        sphere.radius *= multiplier;
                        break;
                    case CapsuleCollider capsule:
                        capsule.radius *= multiplier;
                        capsule.height *= multiplier;
                        break;
                    case BoxCollider box:
                        box.size *= multiplier;
                        break;
                    default:
                        return;
                }

                count++;
            }

            if (aoe.m_useCollider != null)
            {
                ScaleCollider(aoe.m_useCollider);
            }

            if (aoe.m_useTriggers)
            {
                // The search widens to the nearest parent ZNetView's hierarchy when there is one,
                // and includes inactive colliders.
                Transform scope = aoe.transform;
                ZNetView view = aoe.GetComponentInParent<ZNetView>();
                if (view != null)
                {
                    scope = view.transform;
                }

                foreach (Collider collider in scope.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null)
                    {
                        ScaleCollider(collider);
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// The ambient AoE source set during a projectile hit takes precedence over the item's
        /// staff config. The marker is stored before the 1x check, so each Aoe is processed once
        /// regardless of multiplier. Scaling changes m_radius and the physical colliders together.
        /// </summary>
        private static void ApplyStaffAoeRadiusIfConfigured(Aoe aoe, ItemDrop.ItemData item)
        {
            if (aoe == null)
            {
                return;
            }

            StaffConfig cfg = CurrentStaffAoeSource;
            // The label is chosen before the item fallback, so it reads "projectile-hit context"
            // exactly when an ambient source existed.
            string source = cfg != null ? "projectile-hit context" : "Aoe.Setup item";
            if (cfg == null && item != null && TryGetStaffConfig(item, out StaffConfig itemCfg))
            {
                cfg = itemCfg;
            }

            if (cfg == null || cfg.AoeRadiusMultiplier == null)
            {
                return;
            }

            if (StaffAoeRadiusApplied.TryGetValue(aoe, out _))
            {
                return;
            }

            float multiplier = Mathf.Clamp(cfg.AoeRadiusMultiplier.Value, 0f, 20f);
            StaffAoeRadiusApplied.Add(aoe, ProcessedHitMarker.Instance);

            if (Mathf.Approximately(multiplier, 1f))
            {
                return;
            }

            float previous = aoe.m_radius;
            aoe.m_radius = previous * multiplier;
            int scaledColliders = ScaleStaffAoeColliders(aoe, multiplier);
            if (IsDebugLogChannelEnabled("Magic") && TryBeginDebugLog("staff-aoe:" + aoe.GetInstanceID(), 0.25f))
            {
                Log.LogInfo(string.Format(
                    "{0} AOE radius x{1} via {2}: radius={3} -> {4}, useTriggers={5}, useCollider={6}, scaledPhysicalColliders={7}.",
                    StaffDisplayName(cfg.PrefabName),
                    multiplier.ToString(CultureInfo.InvariantCulture),
                    source,
                    previous.ToString(CultureInfo.InvariantCulture),
                    aoe.m_radius.ToString(CultureInfo.InvariantCulture),
                    aoe.m_useTriggers,
                    aoe.m_useCollider != null,
                    scaledColliders));
            }
        }

        /// <summary>
        /// Records what later hits of this Aoe need: the staff config (ambient first, then item),
        /// the spawn-ability origin, the top attack context and the current parry source. An
        /// incoming Projectile source is stored as ProjectileSplash. A skill roll is linked only
        /// when the Aoe uses attack settings; otherwise any old link is cleared.
        /// </summary>
        public static void AoeSetupPostfix(Aoe __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (!WeaponModifiersActive || __instance == null)
            {
                return;
            }

            StaffConfig aoeCfg = CurrentStaffAoeSource;
            if (aoeCfg == null && item != null && TryGetStaffConfig(item, out StaffConfig itemAoeCfg))
            {
                aoeCfg = itemAoeCfg;
            }
            if (aoeCfg != null)
            {
                StaffAoeSources.Remove(__instance);
                StaffAoeSources.Add(__instance, aoeCfg);
            }
            // This call resolves the config again in the same order.
            ApplyStaffAoeRadiusIfConfigured(__instance, item);
            if (CurrentSpawnAbilityAoeSetupOrigin != null)
            {
                StaffSpawnAoeOrigins.Remove(__instance);
                StaffSpawnAoeOrigins.Add(__instance, CurrentSpawnAbilityAoeSetupOrigin);
            }
            if (CurrentAttackHitContexts != null && CurrentAttackHitContexts.Count > 0)
            {
                AoeAttackContexts.Remove(__instance);
                AoeAttackContexts.Add(__instance, new AttackRuntimeContextHolder(CurrentAttackHitContexts.Peek()));
            }

            IncomingParryStaggerSource preserveIncomingParrySource = GetCurrentIncomingParryStaggerSource();
            if (preserveIncomingParrySource != IncomingParryStaggerSource.None)
            {
                if (preserveIncomingParrySource == IncomingParryStaggerSource.Projectile)
                {
                    preserveIncomingParrySource = IncomingParryStaggerSource.ProjectileSplash;
                }

                AoeParryStaggerSources.Remove(__instance);
                AoeParryStaggerSources.Add(__instance, new IncomingParryStaggerSourceHolder(preserveIncomingParrySource));
            }
            CaptureSpawnedSkillRoll(__instance, __instance.m_useAttackSettings ? hitData : null);
        }

        /// <summary>
        /// Mirrors ProjectileOnHitPrefix for Aoe hits. The roll scope is flagged as AoE, and the
        /// parry source is the one recorded at setup, or StandaloneAoe when none was recorded. The
        /// ambient origin and source are cleared before the Aoe's own links are installed.
        /// </summary>
        private static void AoeOnHitPrefix(Aoe __instance, Collider collider, Vector3 hitPoint, ref SpawnedHitPatchState __state)
        {
            __state = null;
            if (!WeaponModifiersActive || __instance == null) return;

            SpawnedHitPatchState state = new SpawnedHitPatchState(CurrentStaffSpawnDamageOrigin, CurrentStaffAoeSource);
            __state = state;
            EnterSpawnedSkillRollScope(__instance, state, true);
            PushIncomingParryStaggerSource(
                AoeParryStaggerSources.TryGetValue(__instance, out IncomingParryStaggerSourceHolder incomingSource)
                    ? incomingSource.Source
                    : IncomingParryStaggerSource.StandaloneAoe);
            state.IncomingParrySourcePushed = true;
            CurrentStaffSpawnDamageOrigin = null;
            CurrentStaffAoeSource = null;
            if (StaffAoeSources.TryGetValue(__instance, out StaffConfig aoeSource))
            {
                CurrentStaffAoeSource = aoeSource;
            }
            if (StaffSpawnAoeOrigins.TryGetValue(__instance, out StaffSpawnOrigin aoeOrigin))
            {
                CurrentStaffSpawnDamageOrigin = aoeOrigin;
            }
            if (CurrentAttackHitContexts == null)
            {
                CurrentAttackHitContexts = new Stack<AttackRuntimeState>();
            }
            CurrentAttackHitContexts.Push(AoeAttackContexts.TryGetValue(__instance, out AttackRuntimeContextHolder context)
                ? context.State
                : default(AttackRuntimeState));
            state.AttackHitContextPushed = true;
        }

        /// <summary>
        /// Same flag-guarded, run-once restoration as the projectile version, without the player
        /// summon and curved-hit-share steps.
        /// </summary>
        private static void CleanupAoeOnHitScope(SpawnedHitPatchState state)
        {
            if (state == null || state.Cleaned)
            {
                return;
            }

            state.Cleaned = true;

            ExitSpawnedSkillRollScope(state);
            if (state.DirectSpawnScopeEntered)
            {
                CurrentStaffDirectSpawnOrigin = state.PreviousDirectSpawnOrigin;
            }

            if (state.AttackHitContextPushed)
            {
                PopAttackHitContext();
            }

            if (state.IncomingParrySourcePushed)
            {
                PopIncomingParryStaggerSource();
            }

            CurrentStaffSpawnDamageOrigin = state.PreviousStaffSpawnDamageOrigin;
            CurrentStaffAoeSource = state.PreviousStaffAoeSource;
        }

        private static void AoeOnHitPostfix(Aoe __instance, Collider collider, Vector3 hitPoint, SpawnedHitPatchState __state)
        {
            CleanupAoeOnHitScope(__state);
        }

        private static Exception AoeOnHitFinalizer(Exception __exception, SpawnedHitPatchState __state)
        {
            CleanupAoeOnHitScope(__state);
            return __exception;
        }

        /// <summary>
        /// When the chosen target resolves to a player combatant and the searching AI's character
        /// is a staff spawn with a non-ignored origin, the target is dropped if
        /// CanStaffSpawnAttackPlayer denies the attack.
        /// </summary>
        public static void BaseAIFindEnemyPostfix(BaseAI __instance, ref Character __result)
        {
            if (!ModActive || __instance == null || !TryGetPlayerCombatant(__result, out Character playerTarget))
            {
                return;
            }

            Character spawnedCharacter = BaseAICharacterRef(__instance);
            if (spawnedCharacter != null && StaffSpawnCharacterOrigins.TryGetValue(spawnedCharacter, out StaffSpawnOrigin origin) && !IsStaffSpawnOriginIgnored(origin))
            {
                if (!CanStaffSpawnAttackPlayer(origin, playerTarget))
                {
                    __result = null;
                }
            }
        }

        /// <summary>
        /// Checks both directions between a staff spawn and a player combatant. The spawn-to-player
        /// case is tested first and returns at once, so the player-to-spawn case is used only when
        /// the first does not match. Null or identical characters keep the original result.
        /// </summary>
        public static void BaseAIIsEnemyPostfix(Character a, Character b, ref bool __result)
        {
            if (!ModActive || a == null || b == null || ReferenceEquals(a, b))
            {
                return;
            }

            if (TryGetPlayerCombatant(b, out Character playerTarget)
                && StaffSpawnCharacterOrigins.TryGetValue(a, out StaffSpawnOrigin spawnToPlayerOrigin)
                && !IsStaffSpawnOriginIgnored(spawnToPlayerOrigin))
            {
                __result = CanStaffSpawnAttackPlayer(spawnToPlayerOrigin, playerTarget);
                return;
            }

            if (TryGetPlayerCombatant(a, out Character playerSource)
                && StaffSpawnCharacterOrigins.TryGetValue(b, out StaffSpawnOrigin playerToSpawnOrigin)
                && !IsStaffSpawnOriginIgnored(playerToSpawnOrigin))
            {
                __result = CanStaffSpawnAttackPlayer(playerToSpawnOrigin, playerSource);
            }
        }
    }
}
