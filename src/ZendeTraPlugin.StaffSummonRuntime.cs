/*
 * Tracks the creatures and projectiles that staffs produce, keeping each one's caster and staff as
 * a StaffSpawnOrigin in shared dictionaries and, for characters, in their ZDO, so that
 * TryRestorePersistedStaffSpawnOrigin can rebuild the link later. Tagging a character records its
 * origin and persists it. It then either applies runtime behavior at once or queues the character
 * while a spawn ability is running. Runtime behavior sets size, max health and level from
 * per-staff config, and it enforces per-owner summon caps for green roots and spirit-caller
 * summons by evicting the oldest ones this client may destroy. Hit-time helpers scale damage and
 * stagger for summon hits and decide whether a hit by or on a summon counts as PvP.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using ZendeTra;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Decides whether a staff summon may hurt a player. Every check must pass: magic PvP is
        /// enabled, the target is alive and open to PvP, the target is not the summon's own owner,
        /// the staff allows PvP spawns, and the caster resolves to someone other than the target
        /// who is also in PvP. Any null input returns false.
        /// </summary>
        private static bool CanStaffSpawnAttackPlayer(StaffSpawnOrigin origin, Character target)
        {
            if (!IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp))
            {
                return false;
            }

            if (origin == null || target == null || target.IsDead() || !IsPvpEnabledForDamageReceiver(target))
            {
                return false;
            }

            // Parsed as (owner key set && target owns it) || staff spawns disallowed. An origin
            // with no owner key skips the ownership test but still needs IsPvpStaffSpawnAllowed.
            if (origin.OwnerKey != ZDOID.None && origin.IsOwner(target) || !IsPvpStaffSpawnAllowed(origin))
            {
                return false;
            }

            // If ResolveCombatOwner yields null, the summon cannot hit players at all.
            Character caster = origin.ResolveCombatOwner();

            return caster != null
                && caster != target
                && IsPvpEnabledForDamageReceiver(caster);
        }

        /// <summary>
        /// Guesses from names whether a freshly seen object came from the given staff. Green roots
        /// are tested before skeletons, so an origin flagged as both uses only the root keywords.
        /// Spirit-caller origins accept any object, and all other origins accept none.
        /// </summary>
        private static bool IsLikelyStaffSpawnedObject(GameObject go, StaffSpawnOrigin origin)
        {
            if (go == null || origin == null)
            {
                return false;
            }

            // The prefab-like name and the instance name are joined and lowered so one substring
            // test covers both; for example, an instance named "Skeleton(Clone)" gives text
            // containing "skeleton".
            string text = SafeLower(GetPrefabLikeName(go) + " " + go.name);

            if (origin.IsGreenRoots)
            {
                return text.Contains("root")
                    || text.Contains("vine")
                    || text.Contains("greenroots")
                    || text.Contains("wild");
            }

            if (origin.IsSkeleton)
            {
                return text.Contains("skeleton")
                    || text.Contains("deadraiser")
                    || text.Contains("dead_raiser")
                    || text.Contains("dead raiser");
            }

            if (origin.IsSpiritCaller)
            {
                return true;
            }

            return false;
        }

        private static void TagStaffProjectile(Projectile projectile, StaffSpawnOrigin origin)
        {
            if (projectile == null || origin == null)
            {
                return;
            }

            // Removing first makes a re-tag replace the stored origin, because Add alone throws on
            // a key that is already present.
            StaffSpawnProjectileOrigins.Remove(projectile);
            StaffSpawnProjectileOrigins.Add(projectile, origin);
        }

        /// <summary>
        /// Binds a character to its staff origin and writes the origin to the ZDO. It then applies
        /// runtime behavior at once, or defers it while a spawn ability is mid-run.
        /// </summary>
        private static void TagStaffCharacter(Character character, StaffSpawnOrigin origin)
        {
            if (character == null || origin == null)
            {
                return;
            }

            StaffSpawnCharacterOrigins[character] = origin;
            PersistStaffSpawnOrigin(character, origin);

            // Both current-spawn fields are set only while a spawn ability is running. In that
            // case the character is just queued in CurrentSpawnAbilityNewCharacters, and
            // ApplyStaffSpawnRuntimeBehavior is not called here.
            if (CurrentSpawnAbilityRuntimeOrigin != null && CurrentSpawnAbilityNewCharacters != null)
            {
                CurrentSpawnAbilityNewCharacters.Add(character);
                return;
            }

            ApplyStaffSpawnRuntimeBehavior(character, origin);
        }

        /// <summary>
        /// Applies or undoes the mod's effects on one tagged summon. While the mod is inactive,
        /// nothing changes, and earlier tweaks are kept as well.
        /// </summary>
        private static void ApplyStaffSpawnRuntimeBehavior(Character character, StaffSpawnOrigin origin)
        {
            if (!ModActive || character == null || origin == null)
            {
                return;
            }

            // Ignored origins and vanilla-viking casters have their tweaks restored and are
            // dropped from both cap registries, so they neither count toward a cap nor get evicted
            // by one.
            if (IsStaffSpawnOriginIgnored(origin) || IsVanillaViking(origin.ResolveCombatOwner()))
            {
                RestoreStaffSpawnRuntimeTweaks(character);
                UnregisterCappedStaffSummon(StaffGreenRootCaps, character);
                UnregisterCappedStaffSummon(StaffSpiritCaps, character);
                return;
            }

            // The staff's weapon profile scope is entered before WeaponModifiersActive and the
            // config values are read. It is disposed when the block ends, including on the early
            // return.
            using (EnterWeaponProfileConfigScope(origin.Weapon))
            {
                if (!WeaponModifiersActive)
                {
                    return;
                }

                // Only green roots and spirit-caller summons are capped here; other staff summons
                // get only the size, health and level tweaks.
                ApplyStaffSpawnRuntimeTweaks(character, origin);

                if (origin.IsGreenRoots)
                {
                    RegisterAndEnforceStaffGreenRootCap(character, origin);
                }
                else if (origin.IsSpiritCaller)
                {
                    RegisterAndEnforceStaffSpiritCap(character, origin);
                }
            }
        }

        /// <summary>
        /// Stores the origin on the character's ZDO so TryRestorePersistedStaffSpawnOrigin can
        /// rebuild it. Origins without an owner key or staff name are not stored. Only the ZDO
        /// owner writes; on other clients this returns silently.
        /// </summary>
        private static void PersistStaffSpawnOrigin(Character character, StaffSpawnOrigin origin)
        {
            if (character == null || origin == null || origin.OwnerKey == ZDOID.None || string.IsNullOrEmpty(origin.StaffPrefabName))
            {
                return;
            }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner())
            {
                return;
            }

            ZDO zdo = zNetView.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // The character id and sparring flag are written only when a character id exists. This
            // matches the restore side, which reads the sparring flag only alongside a character
            // id.
            zdo.Set(StaffSpawnOwnerIdZdo, origin.OwnerPlayerId);
            if (origin.OwnerCharacterId != ZDOID.None)
            {
                zdo.Set("GCO_StaffSpawnOwnerCharacter", origin.OwnerCharacterId);
            }
            if (origin.OwnerCharacterId != ZDOID.None)
            {
                zdo.Set("GCO_StaffSpawnSparringOwner", origin.OwnerIsSparringPartner);
            }
            zdo.Set(StaffSpawnPrefabNameZdo, origin.StaffPrefabName);
        }

        /// <summary>
        /// Rebuilds a character's origin from its ZDO, but only when neither origin map knows the
        /// character yet.
        /// </summary>
        private static void TryRestorePersistedStaffSpawnOrigin(Character character)
        {
            if (character == null || StaffSpawnCharacterOrigins.ContainsKey(character) || PlayerSummonedCreatureOrigins.ContainsKey(character))
            {
                return;
            }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid())
            {
                return;
            }

            ZDO zdo = zNetView.GetZDO();
            if (zdo == null)
            {
                return;
            }

            long ownerPlayerId = zdo.GetLong(StaffSpawnOwnerIdZdo, 0L);
            // The owner character id counts only while FallenCombatEnabled is on. Otherwise it
            // reads as None, and the sparring flag as false.
            ZDOID ownerCharacterId = FallenCombatEnabled ? zdo.GetZDOID("GCO_StaffSpawnOwnerCharacter") : ZDOID.None;
            bool ownerIsSparringPartner = ownerCharacterId != ZDOID.None && zdo.GetBool("GCO_StaffSpawnSparringOwner", false);
            string staffPrefabName = zdo.GetString(StaffSpawnPrefabNameZdo, string.Empty);
            // Falls back to the owner key written by RegisterAndEnforceStaffGreenRootCap. For
            // example, a ZDO holding only the green-root owner id 42 yields ownerPlayerId 42 and,
            // below, the staff name "StaffGreenRoots".
            if (ownerPlayerId == 0L)
            {
                ownerPlayerId = zdo.GetLong(StaffGreenRootOwnerIdZdo, 0L);
            }
            if (string.IsNullOrEmpty(staffPrefabName) && ownerPlayerId != 0L && zdo.GetLong(StaffGreenRootOwnerIdZdo, 0L) != 0L)
            {
                staffPrefabName = "StaffGreenRoots";
            }
            // An origin needs some owner, either player or character, plus a staff name; without
            // them the character stays untracked.
            if ((ownerPlayerId == 0L && ownerCharacterId == ZDOID.None) || string.IsNullOrEmpty(staffPrefabName))
            {
                return;
            }

            // Names that are neither green roots nor a configured staff summon become plain
            // player-summoned creatures. They take part in PvP checks but get no tweaks, caps or
            // re-persisting.
            if (!string.Equals(staffPrefabName, "StaffGreenRoots", StringComparison.OrdinalIgnoreCase) && !StaffSummonConfigs.ContainsKey(staffPrefabName))
            {
                PlayerSummonedCreatureOrigins[character] = new StaffSpawnOrigin(ownerPlayerId, staffPrefabName, ownerCharacterId, ownerIsSparringPartner);
                return;
            }

            StaffSpawnOrigin origin = new StaffSpawnOrigin(ownerPlayerId, staffPrefabName, ownerCharacterId, ownerIsSparringPartner);
            // TagStaffCharacter re-persists the origin (on the owner) and applies tweaks and caps
            // as it would for a fresh spawn.
            TagStaffCharacter(character, origin);
        }

        /// <summary>
        /// Re-runs runtime behavior for every tracked staff summon, so current config values and
        /// mod state are applied again.
        /// </summary>
        private static void RefreshKnownStaffSpawnRuntimeTweaks()
        {
            if (StaffSpawnCharacterOrigins.Count == 0)
            {
                return;
            }

            // Iterates a copy because destroyed entries are removed from the dictionary during the
            // loop.
            foreach (KeyValuePair<Character, StaffSpawnOrigin> pair in StaffSpawnCharacterOrigins.ToList())
            {
                Character character = pair.Key;
                // Unity's overloaded null check catches destroyed characters, and their tweak
                // state is dropped along with the origin.
                if (character == null || character.gameObject == null)
                {
                    StaffSpawnCharacterOrigins.Remove(pair.Key);
                    StaffRuntimeTweakStates.Remove(pair.Key);
                    continue;
                }

                using (new VanillaVikingScope(character))
                {
                    // ApplyStaffSpawnRuntimeBehavior does nothing while the mod is inactive, so
                    // this branch is what undoes the tweaks in that case. Cap registrations are
                    // left as they are.
                    if (!ModActive || IsVanillaViking(pair.Value.ResolveCombatOwner()))
                    {
                        RestoreStaffSpawnRuntimeTweaks(character);
                        continue;
                    }

                    ApplyStaffSpawnRuntimeBehavior(character, pair.Value);
                }
            }
        }

        /// <summary>
        /// A null origin maps to ZDOID.None, which callers treat as having no owner.
        /// </summary>
        private static ZDOID GetStaffGreenRootOwnerKey(StaffSpawnOrigin origin)
        {
            return origin?.OwnerKey ?? ZDOID.None;
        }

        /// <summary>
        /// Records a green-root summon under its owner and trims that owner's roots down to the
        /// cap.
        /// </summary>
        private static void RegisterAndEnforceStaffGreenRootCap(Character character, StaffSpawnOrigin origin)
        {
            if (character == null || origin == null || !origin.IsGreenRoots)
            {
                return;
            }

            ZDOID ownerKey = GetStaffGreenRootOwnerKey(origin);
            if (ownerKey == ZDOID.None)
            {
                return;
            }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            // The current time is only a default. A persisted spawn time wins, so every client
            // orders the roots by when they first spawned.
            long spawnTicks = DateTime.UtcNow.Ticks;
            int configuredCap = ResolveStaffSummonCap(
                StaffGreenRootsBaseSummonCap.Value, StaffGreenRootsSummonCapPerItemLevel.Value, origin.ItemQuality);
            if (zNetView != null && zNetView.IsValid())
            {
                ZDO zdo = zNetView.GetZDO();
                if (zdo != null)
                {
                    long persistedTicks = zdo.GetLong(StaffGreenRootSpawnTicksZdo, 0L);
                    if (persistedTicks > 0L)
                    {
                        spawnTicks = persistedTicks;
                    }

                    // Preserve the value persisted when the roots spawned. Backfill from the live cap
                    // where the variable is not stored yet. A caster item level restamps the cap at
                    // the moment of the cast.
                    if (origin.ItemQuality <= 0)
                    {
                        configuredCap = zdo.GetInt(StaffGreenRootCapZdo, configuredCap);
                    }

                    // Only the ZDO owner writes back, stamping owner id, spawn time and cap so
                    // later restores and other clients see the same values.
                    if (zNetView.IsOwner())
                    {
                        zdo.Set(StaffGreenRootOwnerIdZdo, origin.OwnerPlayerId);
                        zdo.Set(StaffGreenRootSpawnTicksZdo, spawnTicks);
                        zdo.Set(StaffGreenRootCapZdo, configuredCap);
                    }
                }
            }

            // Every client registers the root for ordering. Only the owner, or a client whose view
            // is missing or invalid, enforces the cap.
            RegisterCappedStaffSummon(StaffGreenRootCaps, character, ownerKey, spawnTicks);
            if (zNetView != null && zNetView.IsValid() && !zNetView.IsOwner())
            {
                return;
            }
            EnforceStaffSummonCap(StaffGreenRootCaps, ownerKey, character, configuredCap);
        }

        /// <summary>
        /// Uses the same scheme as the green-root cap, for configured spirit-caller staffs. With no
        /// item level and no stored cap, the cap reads as -1, and a negative cap registers the
        /// summon without ever evicting.
        /// </summary>
        private static void RegisterAndEnforceStaffSpiritCap(Character character, StaffSpawnOrigin origin)
        {
            StaffSummonConfig staffSummonConfig;
            if (origin.OwnerKey == ZDOID.None || !StaffSummonConfigs.TryGetValue(origin.StaffPrefabName, out staffSummonConfig))
            {
                return;
            }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            int configuredCap = GetStaffSummonConfiguredSpawnCap(staffSummonConfig, origin.ItemQuality);
            long spawnTicks = DateTime.UtcNow.Ticks;
            if (zNetView != null && zNetView.IsValid())
            {
                ZDO zdo = zNetView.GetZDO();
                // A persisted spawn time takes precedence over the current time.
                spawnTicks = zdo.GetLong(StaffSpiritSpawnTicksZdo, spawnTicks);

                if (origin.ItemQuality <= 0)
                {
                    configuredCap = zdo.GetInt(StaffSpiritResolvedCapZdo, -1);
                }
                if (zNetView.IsOwner())
                {
                    zdo.Set(StaffSpiritSpawnTicksZdo, spawnTicks);
                    zdo.Set(StaffSpiritResolvedCapZdo, configuredCap, false);
                    if (configuredCap >= 0)
                    {
                        zdo.Set(ZDOVars.s_maxInstances, 0, false);
                    }
                }
            }

            RegisterCappedStaffSummon(StaffSpiritCaps, character, origin.OwnerKey, spawnTicks);
            // Negative caps and summons owned by another client stop after registration.
            if (configuredCap < 0 || (zNetView != null && zNetView.IsValid() && !zNetView.IsOwner()))
            {
                return;
            }
            EnforceStaffSummonCap(StaffSpiritCaps, origin.OwnerKey, character, configuredCap);
        }

        /// <summary>
        /// Adds a character to an owner's list in a registry. Unregistering first keeps each
        /// character in at most one owner list, with OwnerByCharacter pointing back to it.
        /// </summary>
        private static void RegisterCappedStaffSummon(StaffSummonCapRegistry registry, Character character, ZDOID ownerKey, long spawnTicks)
        {
            UnregisterCappedStaffSummon(registry, character);

            if (!registry.ByOwner.TryGetValue(ownerKey, out List<StaffSummonSpawnRecord> records))
            {
                records = new List<StaffSummonSpawnRecord>();
                registry.ByOwner[ownerKey] = records;
            }

            // Dead records are pruned on each registration so the lists do not keep growing with
            // destroyed summons.
            records.RemoveAll(record => record.Character == null || record.Character.gameObject == null);
            records.Add(new StaffSummonSpawnRecord(character, spawnTicks));
            registry.OwnerByCharacter[character] = ownerKey;
        }

        /// <summary>
        /// Removes the character's record and reverse mapping, and removes any owner whose list
        /// becomes empty from ByOwner.
        /// </summary>
        private static void UnregisterCappedStaffSummon(StaffSummonCapRegistry registry, Character character)
        {
            if (character == null || !registry.OwnerByCharacter.TryGetValue(character, out ZDOID ownerKey))
            {
                return;
            }

            registry.OwnerByCharacter.Remove(character);
            if (!registry.ByOwner.TryGetValue(ownerKey, out List<StaffSummonSpawnRecord> records))
            {
                return;
            }

            records.RemoveAll(record => record.Character == null || record.Character == character);
            if (records.Count == 0)
            {
                registry.ByOwner.Remove(ownerKey);
            }
        }

        /// <summary>
        /// Evicts an owner's summons until at most cap remain. A cap of zero or less means no
        /// limit.
        /// </summary>
        private static void EnforceStaffSummonCap(StaffSummonCapRegistry registry, ZDOID ownerKey, Character newest, int cap)
        {
            if (cap <= 0 || !registry.ByOwner.TryGetValue(ownerKey, out List<StaffSummonSpawnRecord> records))
            {
                return;
            }

            records.RemoveAll(record => record.Character == null || record.Character.gameObject == null);
            // The list is sorted oldest first, so eviction takes the oldest summon this client may
            // destroy. Example: with cap 3 and five locally owned roots spawned at t1..t5, t1 and
            // t2 are destroyed; if t1 were owned by another client, t2 and t3 would go instead.
            records.Sort((a, b) => a.SpawnTicks.CompareTo(b.SpawnTicks));

            while (records.Count > cap)
            {
                StaffSummonSpawnRecord eviction = records.FirstOrDefault(
                    candidate => CanAuthoritativelyDestroyStaffSummon(candidate.Character));
                // If no record can be destroyed here, the newest summon is dropped from tracking
                // instead. DestroyCappedStaffSummon leaves it alive when another client owns it.
                if (eviction == null)
                {
                    eviction = records.FirstOrDefault(candidate => candidate.Character == newest);
                }
                // Nothing removable is left, so the loop stops rather than running forever.
                if (eviction == null)
                {
                    break;
                }

                records.Remove(eviction);
                Character evictedCharacter = eviction.Character;
                registry.OwnerByCharacter.Remove(evictedCharacter);
                DestroyCappedStaffSummon(evictedCharacter);
            }

            if (records.Count == 0)
            {
                registry.ByOwner.Remove(ownerKey);
            }
        }

        /// <summary>
        /// True for objects with no valid network view, which are purely local, or whose ZDO this
        /// client owns.
        /// </summary>
        private static bool CanAuthoritativelyDestroyStaffSummon(Character character)
        {
            if (character == null || character.gameObject == null)
            {
                return false;
            }
            ZNetView zNetView = character.GetComponent<ZNetView>();
            return zNetView == null || !zNetView.IsValid() || zNetView.IsOwner();
        }

        /// <summary>
        /// Networked summons are destroyed through ZNetScene, and only by their owner. Objects
        /// without a valid view use Unity's Destroy.
        /// </summary>
        private static void DestroyCappedStaffSummon(Character character)
        {
            if (character == null || character.gameObject == null)
            {
                return;
            }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                if (!zNetView.IsOwner())
                {
                    return;
                }
                ZNetScene.instance.Destroy(character.gameObject);
            }
            else
            {
                Destroy(character.gameObject);
            }
        }

        /// <summary>
        /// Chooses size, health and level settings for the summon and applies them through its
        /// tweak state.
        /// </summary>
        private static void ApplyStaffSpawnRuntimeTweaks(Character character, StaffSpawnOrigin origin)
        {
            if (character == null || origin == null)
            {
                return;
            }

            if (IsStaffSpawnOriginIgnored(origin) || IsVanillaViking(origin.ResolveCombatOwner()))
            {
                RestoreStaffSpawnRuntimeTweaks(character);
                return;
            }

            float sizeMultiplier = 1f;
            float healthMultiplier = 1f;
            int forcedLevel = 0;
            // Green roots take size and level from the vine settings, and their health multiplier
            // stays 1.
            if (origin.IsGreenRoots)
            {
                sizeMultiplier = Mathf.Clamp(StaffGreenRootsVineSizeMultiplier != null ? StaffGreenRootsVineSizeMultiplier.Value : 1f, 0.05f, 10f);
                forcedLevel = StaffGreenRootsVineLevel != null ? StaffGreenRootsVineLevel.Value : 0;
            }
            else if (StaffSummonConfigs.TryGetValue(origin.StaffPrefabName, out StaffSummonConfig config))
            {
                sizeMultiplier = Mathf.Clamp(config.SizeMultiplier.Value, 0.05f, 10f);
                // Health is clamped from CloseRangeMinimumRadius up to 20. A missing health entry
                // leaves it at 1.
                healthMultiplier = config.HealthMultiplier != null ? Mathf.Clamp(config.HealthMultiplier.Value, CloseRangeMinimumRadius, 20f) : 1f;
                forcedLevel = config.Level.Value;
            }
            else
            {
                // Staffs with neither setting keep whatever tweaks they already had.
                return;
            }

            // All-neutral settings, such as size 1, health 1 and level 0, undo earlier tweaks
            // instead of applying new ones.
            if (Mathf.Approximately(sizeMultiplier, 1f) && Mathf.Approximately(healthMultiplier, 1f) && forcedLevel <= 0)
            {
                RestoreStaffSpawnRuntimeTweaks(character);
                return;
            }

            TryApplyStaffSpawnForcedLevel(character, forcedLevel);
            if (!StaffRuntimeTweakStates.TryGetValue(character, out StaffRuntimeTweakState state))
            {
                // The state is created only on first application and captures the localScale at
                // that moment. Later calls reuse it instead of capturing a scale that was already
                // changed.
                state = new StaffRuntimeTweakState(character.transform.localScale);
                StaffRuntimeTweakStates[character] = state;
            }

            state.ApplyScale(character, sizeMultiplier);
            // Health is applied only when the staff has a summon config with a health entry.
            if (StaffSummonConfigs.TryGetValue(origin.StaffPrefabName, out StaffSummonConfig healthConfig) && healthConfig.HealthMultiplier != null)
            {
                state.ApplyMaxHealth(character, healthMultiplier);
            }

            if (ShouldLogDebug("Summons", "stats", 0.5f))
            {
                WriteDebugEvent("Summons", $"Summon={SafeName(character)}, staff={origin.StaffPrefabName}: size={sizeMultiplier}, health={healthMultiplier}, forcedLevel={forcedLevel}.");
            }
        }

        /// <summary>
        /// Undoes a character's tweaks and forgets its state. Characters with no stored state are
        /// left alone.
        /// </summary>
        private static void RestoreStaffSpawnRuntimeTweaks(Character character)
        {
            if (character == null || !StaffRuntimeTweakStates.TryGetValue(character, out StaffRuntimeTweakState state))
            {
                return;
            }

            state.Restore(character);
            StaffRuntimeTweakStates.Remove(character);
        }

        /// <summary>
        /// Restores every tracked character and then clears all states. Destroyed characters are
        /// skipped rather than restored, but their states are cleared too.
        /// </summary>
        private static void RestoreAllStaffSpawnRuntimeTweaks()
        {
            foreach (KeyValuePair<Character, StaffRuntimeTweakState> pair in StaffRuntimeTweakStates.ToList())
            {
                Character character = pair.Key;
                if (character != null)
                {
                    pair.Value.Restore(character);
                }
            }

            StaffRuntimeTweakStates.Clear();
        }

        /// <summary>
        /// Returns the attack animation speed factor for a tracked staff summon. It returns 1 for
        /// anything else, and also when the magic animation feature is off. Values are clamped to
        /// 0.05..10, so a configured 0 becomes 0.05.
        /// </summary>
        private static float GetStaffSpawnAttackAnimationSpeedMultiplier(Character character)
        {
            if (!IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Animation))
            {
                return 1f;
            }

            if (character == null || !StaffSpawnCharacterOrigins.TryGetValue(character, out StaffSpawnOrigin origin))
            {
                return 1f;
            }

            if (IsStaffSpawnOriginIgnored(origin))
            {
                return 1f;
            }

            if (origin.IsGreenRoots)
            {
                return Mathf.Clamp(StaffGreenRootsVineAttackSpeedMultiplier != null ? StaffGreenRootsVineAttackSpeedMultiplier.Value : 1f, 0.05f, 10f);
            }

            if (StaffSummonConfigs.TryGetValue(origin.StaffPrefabName, out StaffSummonConfig config))
            {
                return Mathf.Clamp(config.AttackSpeedMultiplier.Value, 0.05f, 10f);
            }

            return 1f;
        }

        /// <summary>
        /// A level of 0 or below means no forced level.
        /// </summary>
        private static void TryApplyStaffSpawnForcedLevel(Character character, int level)
        {
            if (character == null || level <= 0)
            {
                return;
            }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            // Only the owner, or a client whose view is missing or invalid, sets the level.
            if (zNetView != null && zNetView.IsValid() && !zNetView.IsOwner())
            {
                return;
            }

            try
            {
                // Levels are clamped to 1..200. Any exception from SetLevel is swallowed so the
                // remaining tweaks still run.
                character.SetLevel(Mathf.Clamp(level, 1, 200));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales the damage of a hit dealt by a staff summon, which is found through
        /// TryGetCurrentStaffSpawnOrigin.
        /// </summary>
        private static void ApplyStaffSpawnDamageIfNeeded(Character victim, Character attacker, HitData hit)
        {
            if (!WeaponModifiersActive || victim == null || hit == null)
            {
                return;
            }

            if (!TryGetCurrentStaffSpawnOrigin(attacker, out StaffSpawnOrigin origin))
            {
                return;
            }

            if (IsStaffSpawnOriginIgnored(origin))
            {
                return;
            }

            float damageMultiplier;
            // Green roots use the vine multiplier when that setting exists. Other summons use the
            // staff's own damage multiplier, which needs the name in both StaffSummonConfigs and
            // StaffConfigs. Either way the value is clamped to 0..10, so 12 becomes 10.
            if (origin.IsGreenRoots && StaffGreenRootsVineDamageMultiplier != null)
            {
                damageMultiplier = Mathf.Clamp(StaffGreenRootsVineDamageMultiplier.Value, 0f, 10f);
            }
            else if (StaffSummonConfigs.ContainsKey(origin.StaffPrefabName) && StaffConfigs.TryGetValue(origin.StaffPrefabName, out StaffConfig config))
            {
                damageMultiplier = config.DamageMultiplier != null ? Mathf.Clamp(config.DamageMultiplier.Value, 0f, 10f) : 1f;
            }
            else
            {
                return;
            }

            // With the magic damage feature off, the multiplier is forced to 1 and the hit is left
            // untouched.
            if (!IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Damage))
            {
                damageMultiplier = 1f;
            }

            if (!Mathf.Approximately(damageMultiplier, 1f))
            {
                hit.m_damage.Modify(damageMultiplier);
            }
        }

        /// <summary>
        /// Decides whether a summon's hit on victim counts as PvP, filling origin from whichever
        /// map matched. Attackers under player combat rules and self-hits are never summon hits.
        /// </summary>
        private static bool IsPvpSummonHit(Character victim, Character attacker, out StaffSpawnOrigin origin)
        {
            origin = null;
            if (attacker == null || UsesPlayerCombatRules(attacker) || attacker == victim)
            {
                return false;
            }

            if (TryGetCurrentStaffSpawnOrigin(attacker, out origin))
            {
                if (IsStaffSpawnOriginIgnored(origin) || !IsPvpLikeTarget(victim) || !IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp))
                {
                    return false;
                }

                // A non-player PvP-like victim only needs the staff to allow PvP spawns. A player
                // victim goes through the full CanStaffSpawnAttackPlayer checks.
                if (!UsesPlayerCombatRules(victim))
                {
                    return IsPvpStaffSpawnAllowed(origin);
                }

                return CanStaffSpawnAttackPlayer(origin, victim);
            }

            // Other player-summoned creatures need an active origin, a PvP-like victim and magic
            // PvP turned on. They never count when the victim is a player who owns them.
            return PlayerSummonedCreatureOrigins.TryGetValue(attacker, out origin)
                && !IsFallenSpawnInactive(origin)
                && IsPvpLikeTarget(victim)
                && IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp)
                && (!UsesPlayerCombatRules(victim) || origin.OwnerKey == ZDOID.None || !origin.IsOwner(victim));
        }

        /// <summary>
        /// Decides whether a hit on a summon counts as PvP, returning the summon's origin. Victims
        /// under player combat rules and self-hits do not qualify.
        /// </summary>
        private static bool TryGetPvpSummonVictimOrigin(Character victim, Character attacker, out StaffSpawnOrigin origin)
        {
            origin = null;
            if (UsesPlayerCombatRules(victim) || victim == attacker)
            {
                return false;
            }

            // wasSpawned marks a staff-spawned victim, which later needs PvP checks that plain
            // player summons skip.
            bool wasSpawned = StaffSpawnCharacterOrigins.TryGetValue(victim, out origin);
            if (!wasSpawned && !PlayerSummonedCreatureOrigins.TryGetValue(victim, out origin))
            {
                origin = null;
                return false;
            }
            if (IsFallenSpawnInactive(origin))
            {
                return false;
            }

            ZDOID attackerOwnerKey;
            StaffSpawnOrigin attackerStaffOrigin = null;
            // The attacker's owner key comes from the player itself, from its staff origin, or
            // from its player-summon origin. Any other attacker yields false.
            if (UsesPlayerCombatRules(attacker))
            {
                attackerOwnerKey = GetCombatOwnerKey(attacker);
            }
            else if (StaffSpawnCharacterOrigins.TryGetValue(attacker, out StaffSpawnOrigin attackerOrigin))
            {
                if (IsFallenSpawnInactive(attackerOrigin))
                {
                    return false;
                }
                attackerOwnerKey = attackerOrigin.OwnerKey;
                attackerStaffOrigin = attackerOrigin;
            }
            else if (PlayerSummonedCreatureOrigins.TryGetValue(attacker, out StaffSpawnOrigin playerSummonOrigin))
            {
                if (IsFallenSpawnInactive(playerSummonOrigin))
                {
                    return false;
                }
                attackerOwnerKey = playerSummonOrigin.OwnerKey;
            }
            else
            {
                return false;
            }
            // When both sides share an owner, as with an owner hitting its own summons or one
            // owner's summons hitting each other, the hit is not PvP.
            if (attackerOwnerKey == origin.OwnerKey)
            {
                return false;
            }
            if (!wasSpawned)
            {
                return true;
            }
            // Staff victims also need their caster in PvP. The attacker must be a PvP-enabled
            // player, a staff summon whose caster is in PvP, or a player-summoned creature, which
            // passes unchecked.
            return IsStaffSummonCasterInPvp(origin)
                && (UsesPlayerCombatRules(attacker)
                    ? IsPvpEnabledForDamageReceiver(attacker)
                    : attackerStaffOrigin == null || IsStaffSummonCasterInPvp(attackerStaffOrigin));
        }

        /// <summary>
        /// False when the origin is an inactive fallen spawn or when its caster cannot be resolved.
        /// </summary>
        private static bool IsStaffSummonCasterInPvp(StaffSpawnOrigin origin)
        {
            if (IsFallenSpawnInactive(origin))
            {
                return false;
            }

            Character caster = origin.ResolveCombatOwner();
            return caster != null && IsPvpEnabledForDamageReceiver(caster);
        }

        /// <summary>
        /// True for characters in either origin map whose origin is not an inactive fallen spawn.
        /// </summary>
        private static bool IsPlayerSummonCharacter(Character character)
        {
            return character != null
                && ((StaffSpawnCharacterOrigins.TryGetValue(character, out StaffSpawnOrigin staffOrigin)
                        && !IsFallenSpawnInactive(staffOrigin))
                    || (PlayerSummonedCreatureOrigins.TryGetValue(character, out StaffSpawnOrigin playerOrigin)
                        && !IsFallenSpawnInactive(playerOrigin)));
        }

        /// <summary>
        /// Applies the summon PvP damage and stagger rows to a hit that IsPvpSummonHit accepts and
        /// whose origin has rows configured.
        /// </summary>
        private static void ApplySummonPvpRowsIfNeeded(Character victim, Character attacker, HitData hit)
        {
            if (attacker == null || victim == null || hit == null || !IsPvpSummonHit(victim, attacker, out StaffSpawnOrigin origin)
                || !TryGetSummonPvpRows(origin, out StaffSummonPvpConfig config))
            {
                return;
            }

            using (EnterWeaponProfileConfigScope(origin.Weapon))
            {
                // Damage is clamped to 0..10 and applied only when it differs from 1.
                float damageMultiplier = Mathf.Clamp(config.DamageMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(damageMultiplier, 1f))
                {
                    hit.m_damage.Modify(damageMultiplier);
                }

                float staggerMultiplier = 1f;
                // Stagger is scaled only while the magic staggering feature is on, and it is
                // clamped to 0..9999.
                if (IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Staggering))
                {
                    staggerMultiplier = Mathf.Clamp(config.StaggerMultiplier.Value, 0f, 9999f);
                    if (!Mathf.Approximately(staggerMultiplier, 1f))
                    {
                        float baseStagger = hit.m_staggerMultiplier;
                        float boostedStagger = baseStagger * staggerMultiplier;
                        // A base below 100 is capped at GooHighPvpStaggerMultiplier after scaling.
                        // A base of 100 or more is scaled with no cap; for example, base 150 times
                        // 2 gives 300.
                        hit.m_staggerMultiplier = baseStagger < 100f
                            ? Mathf.Min(boostedStagger, GooHighPvpStaggerMultiplier) : boostedStagger;
                    }
                }

                if (ShouldLogDebug("Summons", "pvp-rows", 0.5f))
                {
                    WriteDebugEvent("Summons", $"Summon PvP rows ({origin.StaffPrefabName}) {SafeName(attacker)} -> {SafeName(victim)}: dealt, damage x{damageMultiplier}, stagger x{staggerMultiplier}.");
                }
            }
        }
    }
}
