/*
 * Handles several player-combat hooks: airborne checks for jump attacks and stamina, and a
 * lightning-chain spawn-on-hit overlay whose original attack fields are saved and put back. It
 * finds which staff's config owns a shield or react status effect, then scales shield health,
 * damage taken from players, and frost-orb react projectile speed. It also computes staff summon
 * caps and attaches a StaffSpawnOrigin to each SpawnAbility. The methods that take __instance,
 * __state or __result follow HarmonyLib's prefix, postfix and finalizer conventions. The summon
 * flow runs Setup prefix, then Setup postfix, then Spawn postfix, which wraps the native coroutine
 * so each step runs with the origin in shared static state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using ZendeTra;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A missing config entry counts as Off, so this is false until the setting is bound; the
        /// shoulder item's prefab id is compared case-insensitively.
        /// </summary>
        private static bool IsJumpAttackBlockedByFeatherCape(Humanoid player)
        {
            return (DisableJumpAttacksWhileWearingFeatherCape?.Value ?? false)
                && string.Equals(GetItemPrefabId(HumanoidShoulderItemRef(player)), "CapeFeather", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires the player to be off the ground, not swimming, and airborne for at least a
        /// threshold that depends on whether a jump happened since the last ground contact.
        /// </summary>
        private static bool PlayerStartedAttackAirborne(Character player)
        {
            if (player == null)
            {
                return false;
            }

            // Swimming is excluded separately because a swimming character is also not on the
            // ground.
            if (player.IsOnGround() || PlayerIsSwimming(player))
            {
                return false;
            }

            // With no jump and the default of 1, walking off a ledge needs one second of fall
            // before an attack counts as airborne. An unbound after-jump entry gives 0, so any
            // jump qualifies. Negative settings are clamped to 0.
            float minimumAirTime = PlayerJumpedSinceGroundContact(player)
                ? Mathf.Max(0f, JumpAttackMinimumTimeAfterJumpSeconds?.Value ?? 0f)
                : Mathf.Max(0f, JumpAttackMinimumTimeWithoutJumpSeconds?.Value ?? 1f);

            return GetPlayerPhysicalAirborneTime(player) >= minimumAirTime;
        }

        private static bool PlayerJumpedSinceGroundContact(Character player)
        {
            // Compares the two character timer values. For example, 2.0 and 1.2 give 0.8, which is
            // above 0.5, so this counts as a jump since the last ground contact.
            return CharacterLastGroundTouchRef(player) - CharacterJumpTimerRef(player) > 0.5f;
        }

        private static bool IsPlayerAirborneForStaminaRegeneration(Player player)
        {
            // Same airborne idea as the attack check, but it also excludes attached players and
            // uses a fixed one-second threshold instead of the config entries.
            return !player.IsOnGround()
                && !PlayerIsSwimming(player)
                && !player.IsAttached()
                && (PlayerJumpedSinceGroundContact(player) || GetPlayerPhysicalAirborneTime(player) >= 1f);
        }

        /// <summary>
        /// Only Himmin Afl and Dundr weapons get the overlay. If no template can be found, the
        /// attack's own spawn-on-hit fields are left untouched.
        /// </summary>
        private static void TryApplyLightningChainToAttack(object attackInstance, ItemDrop.ItemData weapon)
        {
            if (attackInstance == null || weapon?.m_shared == null)
            {
                return;
            }

            if (!IsHimminAflWeapon(weapon) && !IsDundrWeapon(weapon))
            {
                return;
            }

            if (!TryGetLightningChainSpawnOnHitTemplate(out GameObject template) || template == null)
            {
                return;
            }

            // Himmin Afl is tested first, so a weapon matching both checks uses the Himmin Afl
            // chance. Unbound entries fall back to 0.25 and 0.02, and every value is clamped to
            // 0..1.
            if (IsHimminAflWeapon(weapon))
            {
                ApplyLightningChainSpawnOnHit(attackInstance, template, Mathf.Clamp01(HimminAflLightningChainChance != null ? HimminAflLightningChainChance.Value : 0.25f));
                return;
            }

            if (IsDundrWeapon(weapon))
            {
                ApplyLightningChainSpawnOnHit(attackInstance, template, Mathf.Clamp01(DundrLightningChainChancePerPellet != null ? DundrLightningChainChancePerPellet.Value : 0.02f));
            }
        }

        /// <summary>
        /// Each PvP twin is bound only when its PvE entry already exists, because it reuses that
        /// entry's section name. That means this must run after the PvE entries are bound.
        /// </summary>
        private void BindLightningChainChanceTwins()
        {
            if (HimminAflLightningChainChance != null)
            {
                PvpHimminAflLightningChainChance = BindConfig<float>(
                    HimminAflLightningChainChance.Definition.Section,
                    "PvpHimminAflLightningChainChance",
                    -2f,
                    "PvP twin of the Himmin Afl lightning chain chance, for a player's hits on players and PvP dummies (every other hit uses the PvE row). -2 is the same as PvE; 0 to 1 is the chance the Atgeirs Status Effects page's PvP rows read as the native chain chance (its PvP native chance remap and Lightning rows apply on top). Off while Use per-weapon PvP rows or Atgeirs' Apply GCO PvP is Off. Server-authoritative when Sync config is On; recommended and vanilla -2 (same as PvE).");
                // Registers the twin under the Atgeir category so feature resets for that category
                // include it.
                AddEntryToWeaponFeatureResets(PvpHimminAflLightningChainChance, WeaponCategory.Atgeir);
            }

            if (DundrLightningChainChancePerPellet != null)
            {
                PvpDundrLightningChainChancePerPellet = BindConfig<float>(
                    DundrLightningChainChancePerPellet.Definition.Section,
                    "PvpDundrLightningChainChancePerPellet",
                    -2f,
                    "PvP twin of the Dundr lightning chain chance per pellet, for a player's hits on players and PvP dummies (every other hit uses the PvE row). -2 is the same as PvE; 0 to 1 is the chance per pellet the Magic Status Effects page's PvP rows read as the native chain chance (its PvP native chance remap and Lightning rows apply on top). Off while Use per-weapon PvP rows or All Magic's Apply GCO PvP is Off. Server-authoritative when Sync config is On; recommended and vanilla -2 (same as PvE).");
                // The Dundr twin is registered under the Magic category instead.
                AddEntryToWeaponFeatureResets(PvpDundrLightningChainChancePerPellet, WeaponCategory.Magic);
            }
        }

        /// <summary>Records the attack's original spawn-on-hit and chance (once), then overlays the lightning-chain
        /// template with the given chance. RestoreLightningChainAttackSpawn puts the original back.</summary>
        private static void ApplyLightningChainSpawnOnHit(object attackInstance, GameObject spawnTemplate, float chance)
        {
            if (attackInstance == null || spawnTemplate == null)
            {
                return;
            }

            // The original is saved only on the first overlay for an attack instance. A second
            // apply would otherwise record the lightning template itself as the original, and
            // restore could never undo it.
            if (!LightningChainOriginalAttackSpawnStates.ContainsKey(attackInstance))
            {
                // The attack fields are read by name through reflection. A missing or non-float
                // chance is stored as 0.
                LightningChainOriginalAttackSpawnStates[attackInstance] =
                    new LightningAttackSpawnState(
                        GetFieldValueRaw(attackInstance, "m_spawnOnHit") as GameObject,
                        GetFieldValueRaw(attackInstance, "m_spawnOnHitChance") is float rawChance ? rawChance : 0f);
            }

            // Both fields are overwritten on every call, so the most recent chance wins while the
            // saved original stays from the first call.
            SetFieldValueRaw(attackInstance, "m_spawnOnHit", spawnTemplate);
            SetFieldValueRaw(attackInstance, "m_spawnOnHitChance", Mathf.Clamp01(chance));
        }

        private static void RestoreLightningChainAttackSpawn(object attackInstance)
        {
            if (attackInstance == null)
            {
                return;
            }

            // Attacks that were never overlaid have no entry and are left alone.
            if (!LightningChainOriginalAttackSpawnStates.TryGetValue(attackInstance, out LightningAttackSpawnState original))
            {
                return;
            }

            // The entry is removed before writing back, so a later apply saves a fresh original.
            LightningChainOriginalAttackSpawnStates.Remove(attackInstance);
            SetFieldValueRaw(attackInstance, "m_spawnOnHit", original.SpawnOnHit);
            SetFieldValueRaw(attackInstance, "m_spawnOnHitChance", original.SpawnOnHitChance);
        }

        private static void RestoreAllLightningChainAttackSpawns()
        {
            if (LightningChainOriginalAttackSpawnStates.Count == 0)
            {
                return;
            }

            // Iterates over a copied key list because RestoreLightningChainAttackSpawn removes
            // entries from the dictionary, and removing while enumerating its live Keys would
            // throw.
            foreach (object attackInstance in LightningChainOriginalAttackSpawnStates.Keys.ToList())
            {
                RestoreLightningChainAttackSpawn(attackInstance);
            }
        }

        /// <summary>True if the weapon could plausibly chain-lightning (Dundr, Himmin Afl, or any weapon with innate lightning damage / a lightning-sounding display name).</summary>
        private static bool WeaponLooksLightningCapable(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null)
            {
                return false;
            }

            // Dundr, Himmin Afl or a lightning-sounding name match first. Otherwise it falls back
            // to nonzero lightning damage, either base or per level.
            var id = GetGearIdentity(weapon);
            if (id.Dundr || id.HimminAfl || id.LightningByName)
            {
                return true;
            }

            // Any exception while reading the damage structs is swallowed and treated as not
            // lightning-capable.
            try
            {
                if (weapon.m_shared.m_damages.m_lightning > 0f || weapon.m_shared.m_damagesPerLevel.m_lightning > 0f)
                {
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// Result is cached after the first success. A failed scan sets the attempted flag, so
        /// later calls return false without rescanning.
        /// </summary>
        private static bool TryGetLightningChainSpawnOnHitTemplate(out GameObject template)
        {
            template = null;
            if (CachedLightningChainSpawnOnHitTemplate != null)
            {
                template = CachedLightningChainSpawnOnHitTemplate;
                return true;
            }

            // When ObjectDB is not ready, the flag is left unset, so a later call can still try
            // the scan.
            if (LightningChainSpawnOnHitLookupAttempted || ObjectDB.instance == null)
            {
                return false;
            }

            LightningChainSpawnOnHitLookupAttempted = true;
            try
            {
                foreach (GameObject gameObject in ObjectDB.instance.m_items)
                {
                    if (gameObject == null)
                    {
                        continue;
                    }

                    ItemDrop itemDrop = gameObject.GetComponent<ItemDrop>();
                    ItemDrop.ItemData item = itemDrop?.m_itemData;
                    // Himmin Afl items are skipped, so the template always comes from another
                    // lightning-capable item in ObjectDB's item order.
                    if (item?.m_shared == null || !WeaponLooksLightningCapable(item) || IsHimminAflWeapon(item))
                    {
                        continue;
                    }

                    // GetBestSpawnOnHitTemplate falls back to any spawn-on-hit when none has a
                    // chain Aoe. So the first qualifying item's non-chain template can also be
                    // cached here.
                    GameObject chainTemplate = GetBestSpawnOnHitTemplate(item, preferChainAoe: true);
                    if (chainTemplate != null)
                    {
                        template = chainTemplate;
                        CachedLightningChainSpawnOnHitTemplate = chainTemplate;
                        return true;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// Candidates are checked in a fixed order: primary attack, secondary attack, then the
        /// shared item field.
        /// </summary>
        private static GameObject GetBestSpawnOnHitTemplate(ItemDrop.ItemData item, bool preferChainAoe)
        {
            if (item?.m_shared == null)
            {
                return null;
            }

            GameObject attackSpawnOnHit = GetFieldValueRaw(item.m_shared.m_attack, "m_spawnOnHit") as GameObject;
            GameObject secondarySpawnOnHit = GetFieldValueRaw(item.m_shared.m_secondaryAttack, "m_spawnOnHit") as GameObject;
            GameObject sharedSpawnOnHit = item.m_shared.m_spawnOnHit;

            if (preferChainAoe)
            {
                // With preferChainAoe, a chain-capable candidate wins even if an earlier slot
                // holds a non-chain prefab.
                if (IsChainAoeTemplate(attackSpawnOnHit)) return attackSpawnOnHit;
                if (IsChainAoeTemplate(secondarySpawnOnHit)) return secondarySpawnOnHit;
                if (IsChainAoeTemplate(sharedSpawnOnHit)) return sharedSpawnOnHit;
            }

            // Otherwise returns the first non-null candidate in the same order, or null when all
            // three are empty.
            return attackSpawnOnHit ?? secondarySpawnOnHit ?? sharedSpawnOnHit;
        }

        private static bool IsChainAoeTemplate(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            try
            {
                // Searches child objects too, including inactive ones, so an Aoe on a disabled
                // child still counts.
                Aoe aoe = prefab.GetComponentInChildren<Aoe>(true);
                if (aoe == null)
                {
                    return false;
                }

                object chainObj = GetFieldValueRaw(aoe, "m_chainObj");
                object chainChance = GetFieldValueRaw(aoe, "m_chainStartChance");
                object chainPerTarget = GetFieldValueRaw(aoe, "m_chainChancePerTarget");
                // A prefab counts as chaining if it has a chain object, a positive start chance,
                // or a positive per-target chance. Fields that are missing or not floats count as
                // absent.
                return chainObj is GameObject ||
                       (chainChance is float floatChainChance && floatChainChance > 0f) ||
                       (chainPerTarget is float floatChainPerTarget && floatChainPerTarget > 0f);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Maps a shield or react status effect to the staff config that grants it. Returns false
        /// for ignored weapons. The out values can still be filled on a false return, so callers
        /// should rely only on the return value.
        /// </summary>
        private static bool TryResolveStaffShieldSource(
            StatusEffect statusEffect,
            out StaffConfig staffCfg,
            out StaffShieldActiveConfig activeCfg)
        {
            staffCfg = null;
            activeCfg = null;
            if (statusEffect == null || (!(statusEffect is SE_Shield) && !(statusEffect is SE_React)))
            {
                return false;
            }

            ObjectDB objectDb = ObjectDB.instance;
            // The caches are keyed to one ObjectDB instance by reference. A new or null ObjectDB
            // clears them so stale prefab data is not reused.
            if (!ReferenceEquals(objectDb, StaffStatusEffectSourceObjectDb))
            {
                StaffStatusEffectSourcesByHash.Clear();
                StaffShieldSourceItems.Clear();
                StaffStatusEffectSourcesBuilt = false;
                StaffStatusEffectSourceObjectDb = objectDb;
            }

            int hash = statusEffect.NameHash();
            // The fast path uses a cached name-hash-to-prefab mapping. It succeeds only if both
            // config tables still contain that prefab.
            if (StaffStatusEffectSourcesByHash.TryGetValue(hash, out string cachedPrefab)
                && StaffConfigs.TryGetValue(cachedPrefab, out staffCfg)
                && StaffShieldActiveConfigs.TryGetValue(cachedPrefab, out activeCfg))
            {
                return !IsWeaponIgnored(staffCfg.PrefabName);
            }

            // The reverse map is built at most once per ObjectDB. It covers only prefabs that have
            // a shield-active config, across the four status-effect slots of each item.
            if (objectDb != null && !StaffStatusEffectSourcesBuilt)
            {
                StaffStatusEffectSourcesBuilt = true;
                foreach (string prefabName in StaffShieldActiveConfigs.Keys)
                {
                    ItemDrop component = objectDb.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
                    ItemDrop.ItemData.SharedData shared = component?.m_itemData?.m_shared;
                    if (shared != null)
                    {
                        RegisterStaffStatusEffectSource(shared.m_consumeStatusEffect, prefabName);
                        RegisterStaffStatusEffectSource(shared.m_attackStatusEffect, prefabName);
                        RegisterStaffStatusEffectSource(shared.m_equipStatusEffect, prefabName);
                        RegisterStaffStatusEffectSource(shared.m_setStatusEffect, prefabName);
                    }
                }
                if (StaffStatusEffectSourcesByHash.TryGetValue(hash, out string preparedPrefab)
                    && StaffConfigs.TryGetValue(preparedPrefab, out staffCfg)
                    && StaffShieldActiveConfigs.TryGetValue(preparedPrefab, out activeCfg))
                {
                    return !IsWeaponIgnored(staffCfg.PrefabName);
                }
            }

            // Last resort for effects not found in the map: check whether the owning player's
            // current weapon carries an effect with this hash.
            if (!TryGetPlayerCombatant(statusEffect.m_character, out Character owner))
            {
                return false;
            }

            ItemDrop.ItemData weapon = GetCurrentWeapon(owner);
            if (weapon == null || !StaffItemHasStatusEffect(weapon, hash))
            {
                return false;
            }

            if (TryGetStaffConfig(weapon, out StaffConfig equippedCfg)
                && StaffShieldActiveConfigs.TryGetValue(equippedCfg.PrefabName, out StaffShieldActiveConfig equippedActiveCfg))
            {
                staffCfg = equippedCfg;
                activeCfg = equippedActiveCfg;
                // Caches the mapping found this way so the next lookup for the same hash takes the
                // fast path.
                StaffStatusEffectSourcesByHash[hash] = equippedCfg.PrefabName;
                return !IsWeaponIgnored(staffCfg.PrefabName);
            }

            return false;
        }

        private static bool StaffItemHasStatusEffect(ItemDrop.ItemData item, int hash)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            // Matches by status-effect name hash across the consume, attack, equip and set slots.
            // Empty slots compare as not equal.
            return shared != null &&
                   (shared.m_consumeStatusEffect?.NameHash() == hash ||
                    shared.m_attackStatusEffect?.NameHash() == hash ||
                    shared.m_equipStatusEffect?.NameHash() == hash ||
                    shared.m_setStatusEffect?.NameHash() == hash);
        }

        private static ItemDrop.ItemData GetStaffShieldSourceItem(StaffConfig staffCfg)
        {
            // Lookups are cached per prefab name, including a null result for a missing prefab.
            // The cache is cleared whenever TryResolveStaffShieldSource sees a different ObjectDB.
            if (StaffShieldSourceItems.TryGetValue(staffCfg.PrefabName, out ItemDrop.ItemData item))
            {
                return item;
            }

            ObjectDB objectDb = ObjectDB.instance;
            if (objectDb == null)
            {
                // Nothing is cached while ObjectDB is null, so a later call retries.
                return null;
            }

            item = objectDb.GetItemPrefab(staffCfg.PrefabName)?.GetComponent<ItemDrop>()?.m_itemData;
            StaffShieldSourceItems[staffCfg.PrefabName] = item;
            return item;
        }

        private static WeaponProfileConfigScope EnterStaffShieldConfigScope(StaffConfig staffCfg)
        {
            // The profile is resolved from the staff's prefab item, not from the caster's item
            // instance. When profiles are disabled, no profile context is pushed.
            return WeaponProfilesEnabled
                ? PushWeaponProfileContext(new WeaponProfileRuntimeContext(ResolveWeaponProfileUnchecked(GetStaffShieldSourceItem(staffCfg)), null, null, false), true)
                : default(WeaponProfileConfigScope);
        }

        private static bool TryGetActiveStaffShieldConfig(
            Character character,
            out StaffConfig staffCfg,
            out StaffShieldActiveConfig activeCfg)
        {
            staffCfg = null;
            activeCfg = null;
            if (character == null)
            {
                return false;
            }

            try
            {
                // Returns the first status effect on the character that resolves to a staff shield
                // source.
                foreach (StatusEffect statusEffect in character.GetSEMan().GetStatusEffects())
                {
                    if (TryResolveStaffShieldSource(statusEffect, out staffCfg, out activeCfg))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Ignore transient invalid Character/SEMan states.
            }

            return false;
        }

        /// <summary>
        /// Scales the shield's total absorb after native SetLevel. For example, a native 100 with a
        /// multiplier of 1.5 becomes 150. The multiplier is clamped to 0..20.
        /// </summary>
        public static void SEShieldSetLevelPostfix(SE_Shield __instance)
        {
            if (!ModActive || __instance == null || !TryResolveStaffShieldSource(__instance, out StaffConfig staffCfg, out StaffShieldActiveConfig activeCfg))
                return;

            if (staffCfg.ShieldHealthMultiplier == null) return;

            float shieldHealthFactor;
            // The multiplier is read inside the profile scope so per-weapon profile values apply.
            // The scope ends before the field is written.
            using (EnterStaffShieldConfigScope(staffCfg))
            {
                shieldHealthFactor = Mathf.Clamp(staffCfg.ShieldHealthMultiplier.Value, 0f, 20f);
            }
            float nativeAbsorb = SEShieldTotalAbsorbDamageRef(__instance);
            // Shields with no absorb value, and factors of about 1, are left as native.
            if (nativeAbsorb > 0f && !Mathf.Approximately(shieldHealthFactor, 1f))
            {
                SEShieldTotalAbsorbDamageRef(__instance) = nativeAbsorb * shieldHealthFactor;
            }
            if (ShouldLogDebug("Magic", "shield-health", 0.5f))
            {
                WriteDebugEvent("Magic",
                    $"Staff={staffCfg.PrefabName}: shieldHealthFactor={shieldHealthFactor}, nativeAbsorb={nativeAbsorb}, resultingAbsorb={SEShieldTotalAbsorbDamageRef(__instance)}.");
            }
        }

        /// <summary>
        /// Scales an incoming hit before the native shield handler absorbs it, only when
        /// UsesPlayerCombatRules accepts the second argument. For example, a factor of 0.5 halves
        /// the hit.
        /// </summary>
        public static void SEShieldOnDamagedPrefix(SE_Shield __instance, HitData __0, Character __1)
        {
            HitData hit = __0;
            Character character = __1;

            if (!ModActive || __instance == null || hit == null || !UsesPlayerCombatRules(character)
                || !TryResolveStaffShieldSource(__instance, out StaffConfig staffCfg, out StaffShieldActiveConfig activeCfg))
                return;

            if (staffCfg.DamageTakenFromPlayersMultiplier == null) return;

            float takenFactor;
            using (EnterStaffShieldConfigScope(staffCfg))
            {
                // Returning inside the using block still disposes the scope, so the pushed profile
                // context is popped when Magic PvP is off.
                if (!IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Pvp)) return;
                takenFactor = Mathf.Clamp(staffCfg.DamageTakenFromPlayersMultiplier.Value, 0f, 20f);
            }
            if (!Mathf.Approximately(takenFactor, 1f))
            {
                hit.m_damage.Modify(takenFactor);
            }
        }

        /// <summary>
        /// NaN in __state means nothing was changed, so the postfix and finalizer skip the restore.
        /// </summary>
        public static void SEReactOnDamagedPrefix(SE_React __instance, ref float __state)
        {
            __state = float.NaN;

            if (!ModActive || __instance == null || __instance.m_character == null)
            {
                return;
            }

            // If the react effect itself does not map to a staff, any active staff shield effect
            // on the same character is used instead.
            if (!TryResolveStaffShieldSource(__instance, out StaffConfig staffConfig, out StaffShieldActiveConfig _))
            {
                Character character = __instance.m_character;
                if (!TryGetActiveStaffShieldConfig(character, out staffConfig, out _))
                {
                    return;
                }
            }

            // Only the StaffFrostOrbs config changes react projectile speed.
            if (!string.Equals(staffConfig.PrefabName, "StaffFrostOrbs", StringComparison.OrdinalIgnoreCase) ||
                staffConfig.ProjectileSpeedMultiplier == null)
            {
                return;
            }

            float reactProjectileSpeedFactor;
            using (EnterStaffShieldConfigScope(staffConfig))
            {
                reactProjectileSpeedFactor = Mathf.Clamp(staffConfig.ProjectileSpeedMultiplier.Value, 0f, 20f);
            }
            if (Mathf.Approximately(reactProjectileSpeedFactor, 1f))
            {
                return;
            }

            // Saves the native velocity before scaling. For example, 20 with a factor of 1.5
            // becomes 30 for this call and is set back to 20 afterwards.
            __state = __instance.m_projectileVelocity;
            __instance.m_projectileVelocity = __state * reactProjectileSpeedFactor;
        }

        private static void RestoreSEReactProjectileVelocity(SE_React instance, float originalVelocity)
        {
            if (instance == null || float.IsNaN(originalVelocity))
            {
                return;
            }

            // Puts the native velocity back so the scaling lasts only for one damage call.
            instance.m_projectileVelocity = originalVelocity;
        }

        public static void SEReactOnDamagedPostfix(SE_React __instance, float __state)
        {
            RestoreSEReactProjectileVelocity(__instance, __state);
        }

        /// <summary>
        /// Also restores when the native method throws. Returning the exception unchanged lets it
        /// propagate. On a normal run the postfix and finalizer write the same value.
        /// </summary>
        public static Exception SEReactOnDamagedFinalizer(Exception __exception, SE_React __instance, float __state)
        {
            RestoreSEReactProjectileVelocity(__instance, __state);
            return __exception;
        }

        /// <summary>
        /// -1 means no configured cap, either because no summon config exists or because the base
        /// cap is negative.
        /// </summary>
        private static int GetStaffSummonConfiguredSpawnCap(StaffSummonConfig summonCfg, int quality)
        {
            if (summonCfg == null)
            {
                return -1;
            }

            return ResolveStaffSummonCap(summonCfg.BaseSummonCap.Value, summonCfg.SummonCapPerItemLevel.Value, quality);
        }

        private static int ResolveStaffSummonCap(int baseCap, int perLevel, int quality)
        {
            // The base cap is clamped to -1..200, and per-level is clamped to 0..200. Quality
            // counts from 1, so level 1 adds nothing.
            baseCap = Mathf.Clamp(baseCap, -1, 200);
            if (baseCap < 0)
            {
                return -1;
            }

            perLevel = Mathf.Clamp(perLevel, 0, 200);
            // Multiplies in long to avoid overflow, then caps at 200. For example, base 2,
            // per-level 1 and quality 3 give 4. Base 150, per-level 50 and quality 4 give 300,
            // which is capped to 200.
            return (int)Math.Min(200L, baseCap + (long)perLevel * (Math.Max(1, quality) - 1));
        }
        private static int GetStaffSummonConfiguredSpawnCapForItem(StaffSummonConfig summonCfg, ItemDrop.ItemData item)
        {
            // A null item is treated as quality 1.
            return GetStaffSummonConfiguredSpawnCap(summonCfg, item?.m_quality ?? 1);
        }

        public static void SpawnAbilitySetupPrefix(SpawnAbility __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ref ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // The StaffRedTroll origin is recorded whenever gameplay is enabled, even when weapon
            // modifiers are off. The Spawn postfix checks these origins first.
            if (GcoGameplayEnabled && __instance != null && TryGetPlayerCombatant(owner, out Character playerOwner) &&
                item != null && string.Equals(GetItemPrefabId(item), "StaffRedTroll", StringComparison.OrdinalIgnoreCase))
            {
                // Removes any earlier entry first, because Add on an existing key would throw.
                PlayerSummonAbilityOrigins.Remove(__instance);
                // Without a staff config, a minimal origin is built from the player id and prefab
                // name. A non-player owner is identified by its ZDOID instead.
                PlayerSummonAbilityOrigins.Add(__instance,
                    TryGetStaffConfig(item, out StaffConfig trollStaffCfg)
                        ? new StaffSpawnOrigin(playerOwner, trollStaffCfg, item)
                        : new StaffSpawnOrigin((playerOwner as Player)?.GetPlayerID() ?? 0L, "StaffRedTroll", playerOwner is Player ? ZDOID.None : playerOwner.GetZDOID()));
            }

            if (!WeaponModifiersActive || __instance == null || !TryGetPlayerCombatant(owner, out Character weaponOwner))
            {
                return;
            }

            // With no item passed, the weapon comes from the current staff damage origin if the
            // owner matches. Because item is by ref, native Setup also receives that weapon.
            if (item == null)
            {
                StaffSpawnOrigin runtimeStaffOrigin = CurrentStaffSpawnDamageOrigin;
                if (runtimeStaffOrigin != null && runtimeStaffOrigin.IsOwner(weaponOwner))
                {
                    item = runtimeStaffOrigin.Weapon;
                }
            }

            if (item == null || !TryGetStaffConfig(item, out StaffConfig staffCfg))
            {
                return;
            }

            // The cap fields and origin are set inside the item's profile scope so profile values
            // are used.
            using (EnterWeaponProfileConfigScope(item))
            {
                ApplyNativeStaffSpawnCapFields(__instance, item, staffCfg);
                // Only green roots and owned summons get a spawn origin here. Other staffs only
                // have their cap fields adjusted.
                if (IsStaffGreenRoots(staffCfg) || IsStaffOwnedSummon(staffCfg))
                {
                    SetStaffSpawnAbilityOrigin(__instance, new StaffSpawnOrigin(owner, staffCfg, item));
                }

                if (ShouldLogDebug("Summons", "spawn-origin", 0.5f))
                {
                    WriteDebugEvent("Summons", $"Staff={staffCfg.PrefabName}, itemQuality={item.m_quality}, owner={SafeName(owner)}: spawn attribution prepared before native coroutine.");
                }
            }
        }

        private static void ApplyNativeStaffSpawnCapFields(SpawnAbility spawnAbility, ItemDrop.ItemData item, StaffConfig staffCfg)
        {
            if (spawnAbility == null || item == null || staffCfg == null)
            {
                return;
            }

            // Green roots always get a native spawn limit of 0.
            if (IsStaffGreenRoots(staffCfg))
            {
                spawnAbility.m_maxSpawned = 0;
                return;
            }

            if (!StaffSummonConfigs.TryGetValue(staffCfg.PrefabName, out StaffSummonConfig summonCfg))
            {
                return;
            }

            int configuredCap = GetStaffSummonConfiguredSpawnCapForItem(summonCfg, item);
            // A configured cap of 0 or more zeroes the native limit, as the log line says. A cap
            // of -1 leaves the native field as it was.
            if (configuredCap >= 0)
            {
                if (ShouldLogDebug("Summons", "spawn-cap", 0.5f))
                {
                    WriteDebugEvent("Summons", $"Staff={staffCfg.PrefabName}, quality={item.m_quality}, configuredPerOwnerCap={configuredCap}; global prefab cap bypassed.");
                }

                spawnAbility.m_maxSpawned = 0;
            }
        }

        // Writes the owner's configured summon cap into the commanded summon's ZDO max-instances value
        // (0 for spirit-caller origins).
        private static void TameableCommandPrefix(Tameable __instance, Humanoid user, bool message)
        {
            if (!ModActive || __instance == null || !TryGetPlayerCombatant(user, out Character summonOwner))
            {
                return;
            }

            // The summoned object must be a Character with a recorded staff origin that belongs to
            // the commanding player, or nothing is written.
            Character summonedCharacter = ((Component)__instance).GetComponent<Character>();
            if (summonedCharacter == null || !StaffSpawnCharacterOrigins.TryGetValue(summonedCharacter, out StaffSpawnOrigin origin) ||
                !origin.IsOwner(summonOwner) || origin.ItemQuality <= 0 || IsStaffSpawnOriginIgnored(origin) ||
                !StaffSummonConfigs.TryGetValue(origin.StaffPrefabName, out StaffSummonConfig summonCfg))
            {
                return;
            }

            using (EnterWeaponProfileConfigScope(origin.Weapon))
            {
                int configuredCap = GetStaffSummonConfiguredSpawnCap(summonCfg, origin.ItemQuality);
                ZNetView summonView = ((Component)__instance).GetComponent<ZNetView>();
                // Only the current owner of the ZDO writes, and only when a cap is configured.
                if (configuredCap >= 0 && summonView != null && summonView.IsValid() && summonView.IsOwner())
                {
                    summonView.GetZDO().Set(ZDOVars.s_maxInstances, origin.IsSpiritCaller ? 0 : configuredCap, false);
                }
            }
        }

        /// <summary>
        /// Records an origin only when the Setup prefix did not already record one. The owner is
        /// tested with UsesPlayerCombatRules instead of TryGetPlayerCombatant.
        /// </summary>
        public static void SpawnAbilitySetupPostfix(SpawnAbility __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (!WeaponModifiersActive || __instance == null || StaffSpawnAbilityOrigins.TryGetValue(__instance, out _) || !UsesPlayerCombatRules(owner) || item == null ||
                !TryGetStaffConfig(item, out StaffConfig staffCfg) || (!IsStaffGreenRoots(staffCfg) && !IsStaffOwnedSummon(staffCfg)))
            {
                return;
            }

            SetStaffSpawnAbilityOrigin(__instance, new StaffSpawnOrigin(owner, staffCfg, item));
        }

        private static void SetStaffSpawnAbilityOrigin(SpawnAbility ability, StaffSpawnOrigin origin)
        {
            // Replaces any existing origin for the ability, because Add would throw on a duplicate
            // key.
            StaffSpawnAbilityOrigins.Remove(ability);
            StaffSpawnAbilityOrigins.Add(ability, origin);
        }

        public static void SpawnAbilitySpawnPostfix(SpawnAbility __instance, ref IEnumerator __result)
        {
            // A troll origin takes precedence and skips the staff wrapper entirely.
            if (__instance != null && __result != null && GcoGameplayEnabled && PlayerSummonAbilityOrigins.TryGetValue(__instance, out StaffSpawnOrigin selectedTrollOrigin))
            {
                __result = RunPlayerSummonAbilityWithOrigin(__instance, __result, selectedTrollOrigin);
                return;
            }

            if (!WeaponModifiersActive || __instance == null || __result == null)
            {
                return;
            }

            if (!StaffSpawnAbilityOrigins.TryGetValue(__instance, out StaffSpawnOrigin abilityOrigin))
            {
                // With no recorded origin, it uses the current direct-spawn origin or the origin
                // of an outer wrapped coroutine step. That value is set because
                // RunStaffSpawnAbilityWithOrigin assigns it around each MoveNext.
                StaffSpawnOrigin runtimeOrigin = CurrentStaffDirectSpawnOrigin ?? CurrentSpawnAbilityRuntimeOrigin;
                if (runtimeOrigin == null) return;
                abilityOrigin = runtimeOrigin;
                SetStaffSpawnAbilityOrigin(__instance, abilityOrigin);

                if (abilityOrigin.Weapon != null && StaffConfigs.TryGetValue(abilityOrigin.StaffPrefabName, out StaffConfig abilityStaffConfig))
                {
                    // An origin adopted this way has not had its cap fields applied yet, so they
                    // are applied now.
                    ApplyNativeStaffSpawnCapFields(__instance, abilityOrigin.Weapon, abilityStaffConfig);
                }
            }

            __result = RunStaffSpawnAbilityWithOrigin(__instance, __result, abilityOrigin);
        }

        /// <summary>
        /// Runs the native spawn coroutine one step at a time with the origin set in shared static
        /// state. It then applies runtime behavior to characters added to the per-step list that
        /// have a registered origin.
        /// </summary>
        private static IEnumerator RunStaffSpawnAbilityWithOrigin(SpawnAbility ability, IEnumerator original, StaffSpawnOrigin origin)
        {
            try
            {
                while (true)
                {
                    // The outer values are saved so they can be restored after each step, which
                    // lets one wrapped ability step inside another without losing the outer
                    // context.
                    StaffSpawnOrigin previousOrigin = CurrentSpawnAbilityRuntimeOrigin;
                    List<Character> previousNewCharacters = CurrentSpawnAbilityNewCharacters;
                    List<Character> resumeNewCharacters = new List<Character>();
                    CurrentSpawnAbilityRuntimeOrigin = origin;
                    CurrentSpawnAbilityNewCharacters = resumeNewCharacters;
                    bool moved;
                    try
                    {
                        moved = original.MoveNext();
                    }
                    finally
                    {
                        CurrentSpawnAbilityRuntimeOrigin = previousOrigin;
                        CurrentSpawnAbilityNewCharacters = previousNewCharacters;
                    }

                    foreach (Character spawnedCharacter in resumeNewCharacters)
                    {
                        if (spawnedCharacter == null || spawnedCharacter.gameObject == null || !StaffSpawnCharacterOrigins.TryGetValue(spawnedCharacter, out StaffSpawnOrigin registeredOrigin))
                        {
                            continue;
                        }

                        ApplyStaffSpawnRuntimeBehavior(spawnedCharacter, registeredOrigin);
                    }

                    // Characters from the final step are processed before the loop exits.
                    if (!moved)
                    {
                        break;
                    }

                    yield return original.Current;
                }
            }
            finally
            {
                // The origin is dropped when the coroutine ends, or when the iterator is disposed
                // early.
                if (ability != null)
                {
                    StaffSpawnAbilityOrigins.Remove(ability);
                }
            }
        }
    }
}
