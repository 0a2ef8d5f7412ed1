/*
 * Binds the block and parry stamina settings for each weapon, staff and shield type, and finds
 * which set applies to a given blocking item. Saves each character's original scale and movement
 * speeds before any change, applies the size and enemy speed multipliers, restores them, and
 * drives enemy movement animation speed. Character Awake, Start, OnDestroy and CustomFixedUpdate
 * postfixes tag staff-spawned and summoned creatures, keep their origins stored and clean up
 * per-character state. A transpiler inserts a close range hit ray call into the melee attack, with
 * geometry helpers for front-only targeting. Static dictionaries keyed by Character carry the
 * state between these paths.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using ConditionalConfigSync;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private void BindBlockStaminaCosts()
        {
            // Both collections are cleared first, so a second bind starts empty and no owner is
            // added twice.
            BlockStaminaConfigs.Clear();
            BlockStaminaCostEntries.Clear();
            // The first argument of the default helpers is the recommended flag, as
            // ResetBlockStaminaCosts shows, so the recommended values are the initial defaults.
            GlobalParryStaminaConsumptionRate = BindConfig(
                "Blocking and Parry",
                "GlobalParryStaminaConsumptionRate",
                DefaultGlobalParryStaminaRate(true, false),
                "PvE parry stamina cost multiplier. A timed block uses the ordinary block cost, including equipment, status effects and GCO block modifiers, then adds the blocker's flat cost. This global rate and its weapon or shield type's parry rate multiply that entire total once. 0 makes the parry free. Does not change block power, timing or rewards. Server-authoritative when Sync config is On; recommended 0.5, vanilla 0.",
                new AcceptableValueRange<float>(0f, 10f));
            GlobalPvpParryStaminaConsumptionRate = BindConfig(
                "Blocking and Parry",
                "GlobalPvpParryStaminaConsumptionRate",
                DefaultGlobalParryStaminaRate(true, true),
                "PvP parry stamina cost multiplier. Replaces the PvE global rate when the blocker's GCO PvP guard rules apply. Multiplies the entire ordinary block cost plus its flat addition, together with the type's PvP parry rate, once per hit. 0 makes the parry free. Does not change block power, timing or rewards. Server-authoritative when Sync config is On; recommended 1, vanilla 0.",
                new AcceptableValueRange<float>(0f, 10f));
            // The two global rates also count as block stamina entries, so IsBlockStaminaCostEntry
            // recognises them alongside the per-type entries.
            BlockStaminaCostEntries.Add(GlobalParryStaminaConsumptionRate);
            BlockStaminaCostEntries.Add(GlobalPvpParryStaminaConsumptionRate);
            // Keys are sorted so weapon sections are bound in the same order every run. Each type
            // gets three entries in the section of its CanParry toggle.
            foreach (KeyValuePair<WeaponCategory, WeaponBlockExtraConfig> pair in WeaponBlockExtras.OrderBy(pair => pair.Key))
            {
                BindBlockStaminaType(
                    pair.Value.CanParry,
                    RecommendedWeaponBlockFlatCost(pair.Key),
                    false);
            }
            // Ordinal comparison keeps the staff order independent of the current culture. Every
            // staff uses a recommended flat cost of 12.
            foreach (KeyValuePair<string, StaffBlockConfig> pair in StaffBlockConfigs.OrderBy(
                pair => pair.Key,
                StringComparer.Ordinal))
            {
                BindBlockStaminaType(pair.Value.CanParry, 12f, false);
            }
            // Only the buckler passes true, which selects the buckler variant of the type parry
            // rate defaults and descriptions. Medium shields use 10 and tower shields use 8.
            BindBlockStaminaType(
                ShieldBucklerBlockConfig.CanParry,
                10f,
                true);
            BindBlockStaminaType(
                ShieldMediumBlockConfig.CanParry,
                10f,
                false);
            BindBlockStaminaType(
                ShieldTowerBlockConfig.CanParry,
                8f,
                false);
        }

        /// <summary>
        /// The CanParry entry is the key for the whole set. TryGetBlockStaminaConfig later reaches
        /// it through the blocker's shield, staff or weapon type.
        /// </summary>
        private void BindBlockStaminaType(ConfigEntry<bool> owner, float flat, bool buckler)
        {
            // Reusing the owner's section places the flat cost and both parry rates beside that
            // type's CanParry toggle.
            string section = owner.Definition.Section;
            ConfigEntry<float> flatCost = BindConfig(
                section,
                "BlockStaminaFlatCost",
                DefaultBlockFlatCost(true, flat),
                "Flat stamina added once per blocked hit with this weapon or shield type, after the ordinary block-cost calculations and modifiers. Also added in Souls-like stamina mode. A parry's global and type rates then multiply the entire cost, including this addition. This is not a drain for holding block. Uses the actual blocker. Server-authoritative when Sync config is On; recommended " + flat.ToString("0.###", CultureInfo.InvariantCulture) + ", vanilla 0.",
                new AcceptableValueRange<float>(0f, 1000f));
            ConfigEntry<float> parryRate = BindConfig(
                section,
                "ParryStaminaConsumptionRate",
                DefaultTypeParryStaminaRate(true, false, buckler),
                TypeParryStaminaDescription(false, buckler),
                new AcceptableValueRange<float>(0f, 10f));
            ConfigEntry<float> pvpParryRate = BindConfig(
                section,
                "PvpParryStaminaConsumptionRate",
                DefaultTypeParryStaminaRate(true, true, buckler),
                TypeParryStaminaDescription(true, buckler),
                new AcceptableValueRange<float>(0f, 10f));
            // The recommended flat cost and the buckler flag are stored with the entries so
            // ResetBlockStaminaCosts can rebuild the defaults without the original arguments.
            BlockStaminaConfigs.Add(
                owner,
                new BlockStaminaConfig(flatCost, parryRate, pvpParryRate, flat, buckler));
            // New entries join each group the owner is already in: modded slot entries and every
            // weapon feature reset target. The owner must be added to those groups before this
            // call, or its stamina entries are left out.
            foreach (ConfigEntryBase entry in new ConfigEntryBase[]
            {
                flatCost,
                parryRate,
                pvpParryRate
            })
            {
                BlockStaminaCostEntries.Add(entry);
                if (ModdedSlotConfigEntries.Contains(owner))
                    ModdedSlotConfigEntries.Add(entry);
                foreach (HashSet<ConfigEntryBase> targets in WeaponFeatureResetTargets.Values)
                {
                    if (targets.Contains(owner))
                    {
                        targets.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Recommended values are formatted with the invariant culture and "0.###", so 0.5 reads
        /// "0.5" and 1 reads "1" on any locale.
        /// </summary>
        private static string TypeParryStaminaDescription(bool pvp, bool buckler)
        {
            return (pvp ? "PvP" : "PvE") + " parry stamina cost multiplier for this weapon or shield type. A timed block uses the ordinary cost plus Flat block stamina cost; this rate and the matching global parry rate multiply that entire total once. 0 makes the parry free, including the flat addition. " + (pvp ? "Applies under this blocker's GCO PvP guard rules. " : "Used for other hits. ") + "Does not change block power, timing or rewards. Server-authoritative when Sync config is On; recommended " + DefaultTypeParryStaminaRate(true, pvp, buckler).ToString("0.###", CultureInfo.InvariantCulture) + ", vanilla 1.";
        }

        /// <summary>
        /// The recommended flag is passed through to the default helpers, so one loop writes either
        /// default set. The global entries are null-checked because they exist only after
        /// BindBlockStaminaCosts has run.
        /// </summary>
        private static void ResetBlockStaminaCosts(bool recommended)
        {
            if (GlobalParryStaminaConsumptionRate != null)
            {
                GlobalParryStaminaConsumptionRate.Value =
                    DefaultGlobalParryStaminaRate(recommended, false);
            }
            if (GlobalPvpParryStaminaConsumptionRate != null)
            {
                GlobalPvpParryStaminaConsumptionRate.Value =
                    DefaultGlobalParryStaminaRate(recommended, true);
            }
            foreach (BlockStaminaConfig config in BlockStaminaConfigs.Values)
            {
                config.FlatCost.Value =
                    DefaultBlockFlatCost(recommended, config.RecommendedFlatCost);
                config.ParryRate.Value =
                    DefaultTypeParryStaminaRate(recommended, false, config.Buckler);
                config.PvpParryRate.Value =
                    DefaultTypeParryStaminaRate(recommended, true, config.Buckler);
            }
        }

        /// <summary>
        /// Covers the two global rates and every per-type entry added in BindBlockStaminaType.
        /// </summary>
        private static bool IsBlockStaminaCostEntry(ConfigEntryBase entry)
        {
            return BlockStaminaCostEntries.Contains(entry);
        }

        /// <summary>
        /// Resolves a blocking item to its stamina set in three steps: shields by shield type, then
        /// staffs, then weapons by their guard category. The blocker is dereferenced without a null
        /// check, so callers must pass an item. The method returns false when the weapon category
        /// has no block extras or when the owner has no bound set.
        /// </summary>
        private static bool TryGetBlockStaminaConfig(ItemDrop.ItemData blocker,
            out BlockStaminaConfig config)
        {
            config = null;
            ConfigEntry<bool> owner;
            if (blocker.m_shared.m_itemType ==
                ItemDrop.ItemData.ItemType.Shield)
            {
                owner = GetShieldTypeBlockConfig(blocker).CanParry;
            }
            else if (TryGetStaffBlockConfig(blocker, out StaffBlockConfig staff))
            {
                owner = staff.CanParry;
            }
            else
            {
                WeaponCategory category = WeaponGuardExtrasCategory(ClassifyWeaponForEquipmentContext(blocker));
                // Alternate spear and sledge categories fold into the base category, so they share
                // its stamina entries.
                if (category == WeaponCategory.SpearAlt)
                    category = WeaponCategory.Spear;
                else if (category == WeaponCategory.SledgeAlt)
                    category = WeaponCategory.Sledge;
                if (!TryGetWeaponBlockExtras(category, out WeaponBlockExtraConfig weapon))
                    return false;
                owner = weapon.CanParry;
            }
            return BlockStaminaConfigs.TryGetValue(owner, out config);
        }

        /// <summary>
        /// The first call takes a snapshot of the character's current values and later calls reuse
        /// it. The baseline therefore stays the pre-tweak state until ApplyCharacterRuntimeTweaks
        /// removes the entry.
        /// </summary>
        private static CharacterRuntimeDefaults GetOrCaptureCharacterRuntimeDefaults(
            Character character)
        {
            if (!CharacterRuntimeDefaultsByCharacter.TryGetValue(
                character,
                out CharacterRuntimeDefaults defaults))
            {
                defaults = new CharacterRuntimeDefaults(character);
                CharacterRuntimeDefaultsByCharacter[character] = defaults;
            }
            return defaults;
        }

        private static void ApplyCharacterRuntimeTweaks(Character character)
        {
            if (character == null)
                return;
            using (new VanillaVikingScope(character))
            {
            // Players use the player size multiplier. Other characters use the enemy size
            // multiplier and the enemy speed multiplier; the speed is 1 while that entry is
            // unbound. Both are clamped, so a size of 7 becomes 5.
            bool playerCombatCharacter = UsesPlayerCombatRules(character);
            float sizeMultiplier = playerCombatCharacter
                ? Mathf.Clamp(PlayerSizeMultiplier.Value, 0.2f, 5f)
                : Mathf.Clamp(EnemySizeMultiplier.Value, 0.2f, 5f);
            float speedMultiplier = !playerCombatCharacter && EnemySpeedMultiplier != null
                ? Mathf.Clamp(EnemySpeedMultiplier.Value, 0.05f, 10f)
                : 1f;
            bool applyScale = ModActive
                && !Mathf.Approximately(sizeMultiplier, 1f);
            bool applyEnemySpeed = ModActive
                && !playerCombatCharacter
                && !Mathf.Approximately(speedMultiplier, 1f);
            // When neither change applies, for example because the mod is off or both factors are
            // 1, the saved values are restored and the snapshot is dropped. The next active call
            // then captures a fresh baseline.
            if (!applyScale && !applyEnemySpeed)
            {
                if (CharacterRuntimeDefaultsByCharacter.TryGetValue(
                    character,
                    out CharacterRuntimeDefaults staleDefaults))
                {
                    staleDefaults.Restore(character);
                    CharacterRuntimeDefaultsByCharacter.Remove(character);
                }
                return;
            }
            CharacterRuntimeDefaults defaults =
                GetOrCaptureCharacterRuntimeDefaults(character);
            // The inactive half receives a factor of 1, so it returns to baseline. For an enemy
            // with size 1 and speed 1.5, ApplyScale gets 1 and ApplyMovementSpeeds gets 1.5.
            defaults.ApplyScale(character, applyScale ? sizeMultiplier : 1f);
            defaults.ApplyMovementSpeeds(character, applyEnemySpeed ? speedMultiplier : 1f);
            if (!playerCombatCharacter
                && ShouldLogDebug("Enemies", "character-tuning", 1f))
            {
                WriteDebugEvent("Enemies", string.Format(
                    "{0}: isPlayer={1}, sizeFactor={2}, speedFactor={3}, applyScale={4}, applyEnemySpeed={5}.",
                    SafeName(character),
                    playerCombatCharacter,
                    sizeMultiplier,
                    speedMultiplier,
                    applyScale,
                    applyEnemySpeed));
            }
            }
        }

        private static void RefreshAllCharacterRuntimeTweaks()
        {
            List<Character> all = null;
            // Any failure while listing characters ends the refresh silently. Iterating over a
            // copy keeps the loop valid if the live list changes.
            try { all = Character.GetAllCharacters(); } catch { return; }
            if (all == null)
                return;
            foreach (Character current in all.ToArray())
            {
                if (current == null)
                    continue;
                using (new VanillaVikingScope(current))
                {
                // Staff spawn tweaks are removed before the base pass and reapplied after it, so
                // the staff layer ends up on top. When the mod is inactive, the staff layer stays
                // removed.
                StaffSpawnOrigin savedOrigin = null;
                if (StaffSpawnCharacterOrigins.TryGetValue(current, out StaffSpawnOrigin staffOrigin))
                {
                    savedOrigin = staffOrigin;
                    RestoreStaffSpawnRuntimeTweaks(current);
                }
                ApplyCharacterRuntimeTweaks(current);
                if (ModActive && savedOrigin != null)
                    ApplyStaffSpawnRuntimeTweaks(current, savedOrigin);
                }
            }
        }

        private static void RestoreAllCharacterRuntimeTweaks()
        {
            // A copy is iterated because Restore runs on each pair before the map is cleared.
            // Destroyed characters compare equal to null under Unity's equality and are skipped,
            // but their entries are still cleared.
            foreach (KeyValuePair<Character, CharacterRuntimeDefaults> pair in CharacterRuntimeDefaultsByCharacter.ToList())
            {
                if (pair.Key != null)
                    pair.Value.Restore(pair.Key);
            }
            CharacterRuntimeDefaultsByCharacter.Clear();
        }

        /// <summary>
        /// The speed is clamped to 0.05–5, so the enemy movement multiplier, which allows up to 10,
        /// is capped at 5 here. A cached equal value skips the work.
        /// </summary>
        private static void TrySetCharacterAnimationSpeed(Character character, float speed)
        {
            if (character == null)
                return;
            speed = Mathf.Clamp(speed, 0.05f, 5f);
            if (CharacterAnimationSpeedByCharacter.TryGetValue(character, out float cached) &&
                Mathf.Approximately(cached, speed))
                return;
            bool applied = false;
            try
            {
                // A ZSyncAnimation component is preferred. When it is missing or throws, every
                // child Animator, inactive ones included, is set directly.
                ZSyncAnimation sync = character.GetComponent<ZSyncAnimation>();
                if (sync != null)
                {
                    sync.SetSpeed(speed);
                    applied = true;
                }
            }
            catch { }
            if (!applied)
            {
                // A shared buffer is reused to avoid allocating on every call. It is cleared in
                // the finally block so it holds no animator references between calls.
                List<Animator> animators = AnimatorScanBuffer ?? (AnimatorScanBuffer = new List<Animator>(4));
                try
                {
                    character.GetComponentsInChildren(true, animators);
                    foreach (Animator animator in animators)
                    {
                        if (animator != null)
                        {
                            animator.speed = speed;
                            applied = true;
                        }
                    }
                }
                catch { }
                finally { animators.Clear(); }
            }
            // The speed is cached even when nothing was set, so repeated calls with the same value
            // do not search again.
            CharacterAnimationSpeedByCharacter[character] = speed;
        }

        private static void RestoreAllCharacterMovementAnimationSpeeds()
        {
            // A snapshot of the keys is needed because TrySetCharacterAnimationSpeed writes into
            // the same dictionary while the loop runs.
            foreach (Character character in CharacterAnimationSpeedByCharacter.Keys
                         .Where(character => character != null).ToArray())
            {
                TrySetCharacterAnimationSpeed(character, 1f);
            }
            CharacterAnimationSpeedByCharacter.Clear();
        }

        public static void CharacterAwakePostfix(Character __instance)
        {
            if (__instance == null)
                return;
            EnsurePvpTestDummyBehavior(__instance);
            EnsureHitMetadataRpc(__instance);
            ApplyCharacterRuntimeTweaks(__instance);
            // The spawn-ability origin takes precedence over the direct staff origin. Each Awake
            // takes only the first matching tag: staff spawn, then player summon for non-players,
            // then a stored origin.
            StaffSpawnOrigin directOrigin = CurrentSpawnAbilityRuntimeOrigin ?? CurrentStaffDirectSpawnOrigin;
            if (directOrigin != null &&
                IsLikelyStaffSpawnedObject(__instance.gameObject, directOrigin))
            {
                TagStaffCharacter(__instance, directOrigin);
                return;
            }
            if (CurrentPlayerSummonOrigin != null && !(__instance is Player))
            {
                TagPlayerSummonedCreature(__instance, CurrentPlayerSummonOrigin);
                return;
            }
            TryRestorePersistedStaffSpawnOrigin(__instance);
        }

        public static void CharacterStartPostfix(Character __instance)
        {
            if (__instance == null)
                return;
            EnsurePvpTestDummyBehavior(__instance);
            EnsureHitMetadataRpc(__instance);
            // An origin tagged during Awake is stored here at Start. Only spirit caller origins
            // also get their runtime behaviour at this point.
            if (StaffSpawnCharacterOrigins.TryGetValue(__instance,
                    out StaffSpawnOrigin deferredOrigin))
            {
                PersistStaffSpawnOrigin(__instance, deferredOrigin);
                if (deferredOrigin.IsSpiritCaller)
                {
                    ApplyStaffSpawnRuntimeBehavior(__instance, deferredOrigin);
                }
            }
            else if (PlayerSummonedCreatureOrigins.TryGetValue(
                __instance,
                out StaffSpawnOrigin summonOrigin))
            {
                PersistStaffSpawnOrigin(__instance, summonOrigin);
            }
            else
            {
                TryRestorePersistedStaffSpawnOrigin(__instance);
            }
        }

        public static void CharacterOnDestroyPostfix(Character __instance)
        {
            // The cast to object compares references and bypasses Unity's overloaded equality.
            // Cleanup still runs for an object that Unity already reports as destroyed.
            if ((object)__instance == null) return;
            CleanupOwnedAttackContexts(__instance, null);
            ForgetCharacter(__instance, StateReset.CharacterGone);
            // The destroyed character is removed from both the green root and the spirit summon
            // caps, whichever it was counted in.
            UnregisterCappedStaffSummon(StaffGreenRootCaps, __instance);
            UnregisterCappedStaffSummon(StaffSpiritCaps, __instance);
            Player destroyedPlayer = __instance as Player;
            if ((object)destroyedPlayer != null)
                RemoveSdwPair(destroyedPlayer);
        }

        public static void CharacterCustomFixedUpdatePostfix(Character __instance)
        {
            if (__instance == null)
                return;
            // Fallen warrior dodge and networking update every tick. An active PvP stagger speed
            // is then reapplied and overrides all movement animation scaling. Fallen warriors and
            // players are never scaled.
            bool fallenWarrior = IsGcoFallenWarrior(__instance);
            if (fallenWarrior)
            {
                UpdateFallenWarriorDodge(__instance);
                UpdateFallenWarriorNetworking(__instance);
            }
            if (ActivePvpStaggerAnimationSpeeds.ContainsKey(__instance))
            {
                ReapplyActivePvpStaggerAnimationSpeed(__instance);
                return;
            }
            if (fallenWarrior)
                return;
            if (__instance is Player)
                return;
            bool cachedSpeed = CharacterAnimationSpeedByCharacter.ContainsKey(__instance);
            // When the character is dead, staggering or the mod is off, a speed this code changed
            // is reset to 1. Characters it never touched are left alone.
            if (!ModActive || IsCharacterDead(__instance) || __instance.IsStaggering())
            {
                if (cachedSpeed)
                    TrySetCharacterAnimationSpeed(__instance, 1f);
                return;
            }
            // During an attack the current animation speed is left as it is, so attack animations
            // are not rescaled here.
            if (CharacterReportsInAttack(__instance))
                return;
            // The multiplier is the enemy speed times the movement animation multiplier. For
            // example, 1.5 × 1.2 gives 1.8, clamped to 0.05–10 before
            // TrySetCharacterAnimationSpeed applies its own 5 cap.
            float movementMultiplier = Mathf.Clamp(
                (EnemySpeedMultiplier != null ? EnemySpeedMultiplier.Value : 1f)
                * EnemyMovementAnimationSpeedMultiplier.Value,
                0.05f,
                10f);
            if (Mathf.Approximately(movementMultiplier, 1f))
            {
                if (cachedSpeed)
                    TrySetCharacterAnimationSpeed(__instance, 1f);
                return;
            }
            Vector3 currentVelocity = CharacterCurrentVelRef(__instance);
            // The multiplier applies only while the squared velocity is above
            // CloseRangeMinimumRadius. Otherwise a previously changed speed returns to 1.
            if (currentVelocity.sqrMagnitude > CloseRangeMinimumRadius)
                TrySetCharacterAnimationSpeed(__instance, movementMultiplier);
            else if (cachedSpeed)
                TrySetCharacterAnimationSpeed(__instance, 1f);
        }

        private static bool IsCheatFestActive()
        {
            // Requires GCO gameplay to be enabled and the CheatFest entry to be bound and set.
            return GcoGameplayEnabled
                && CheatFest != null
                && CheatFest.Value;
        }

        private static bool IsCheatFestGear(ItemDrop.ItemData item)
        {
            // Counts weapons, shields and the helmet, chest, legs and shoulder slots. A null item
            // or one without shared data is never cheat gear.
            return IsCheatFestActive()
                && item?.m_shared != null
                && (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder);
        }

        private static Vector3 GetCloseRangeFlatDirection(Vector3 attackDir, Vector3 facing)
        {
            // The vertical part is dropped. A near-vertical attack direction falls back to the
            // flat facing, and if both are degenerate the result is world forward, so the returned
            // vector always has unit length.
            Vector3 flat = new Vector3(attackDir.x, 0f, attackDir.z);
            if (flat.sqrMagnitude < 0.000001f)
                flat = new Vector3(facing.x, 0f, facing.z);
            float length = flat.magnitude;
            return length > 0.000001f ? flat / length : Vector3.forward;
        }

        private static bool IsCloseRangeTargetInFront(
            Vector3 centre,
            Vector3 target,
            Vector3 flatDir,
            bool frontOnly,
            float halfAngle,
            float castRadius,
            float bodyRadius)
        {
            // Works only on the horizontal plane. The variable along is the target's offset
            // projected onto the swing direction, and frontOnly rejects anything at or behind the
            // attacker's side plane.
            float dx = target.x - centre.x;
            float dz = target.z - centre.z;
            float along = dx * flatDir.x + dz * flatDir.z;
            if (frontOnly && along <= 0f)
                return false;
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            float targetAngle = distance > 0.0001f
                ? Mathf.Acos(Mathf.Clamp(along / distance, -1f, 1f)) * Mathf.Rad2Deg
                : 0f;
            // The tolerance is the angle that the combined cast and body radius covers at this
            // distance. With radii of 0.3 and 0.5 at 1.6 m, the tolerance is asin(0.5) = 30°, so a
            // 45° half angle accepts up to 75°. Inside the combined radius the tolerance becomes
            // 90°.
            float engagementRadius = castRadius + bodyRadius;
            float playerTolerance = distance > engagementRadius
                ? Mathf.Asin(engagementRadius / distance) * Mathf.Rad2Deg
                : 90f;
            return targetAngle <= halfAngle + playerTolerance;
        }

        private static Vector3 GetCloseRangeHitPoint(
            Vector3 origin,
            Vector3 closest,
            Vector3 bodyCentre,
            float bottom,
            float top,
            Vector3 flatDir)
        {
            // When the closest point coincides with the origin, the body centre is used at the
            // origin's height, clamped between the body's bottom and top.
            Vector3 hitPoint = closest;
            if ((hitPoint - origin).sqrMagnitude < 0.000001f)
            {
                hitPoint = new Vector3(
                    bodyCentre.x,
                    Mathf.Clamp(origin.y, bottom, top),
                    bodyCentre.z);
            }
            // A point still within 1 cm of the origin (0.0001 squared) is moved along the flat
            // swing direction by CloseRangeMinimumRadius.
            if ((hitPoint - origin).sqrMagnitude < 0.0001f)
                hitPoint = origin + flatDir * CloseRangeMinimumRadius;
            return hitPoint;
        }

        // Close range hit ray: Valheim's melee hit rays miss any collider their start point is already
        // inside, so an enemy pressed against the attacker takes no hit. With this option the swing also
        // casts a short ray from the middle of the attacker's body to where the weapon's rays begin,
        // using the attack's own width, and counts the enemies it meets in front of the attacker.
        private static bool DefaultCloseRangeHitRay()
        {
            return true;
        }

        private BepInEx.Configuration.ConfigEntry<bool> BindCloseRangeHitRayConfig()
        {
            return BindConfig(
                "Hit Ray",
                "CloseRangeHitRay",
                DefaultCloseRangeHitRay(),
                "Valheim's melee hit rays miss a body their start is already inside, so an enemy pressed into you (after a lunge, or in a crowd) takes no hit. On: each swing also casts a short ray from the middle of your body to where the weapon's rays begin, with the attack's own width, hitting such an enemy in front of you within the attack's angle, never one behind. Each target counts once per swing; with Hit through enemies Off it stops at the nearest. Melee weapons with GCO hit rays; not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
        }

        // Inserts the call before the hit-list loop, after the melee rays have been cast.
        private static bool InsertCloseRangeHitRayCall(List<CodeInstruction> codes)
        {
            // The character mask field is resolved and kept in a static for use by the close range
            // code at swing time.
            CloseRangeCharacterMaskField = AccessTools.Field(typeof(Attack), "m_attackMaskCharacters");
            MethodInfo getMeleeDir = FindMethod(typeof(Attack), "GetMeleeAttackDir", null);
            MethodInfo addMethod = AccessTools.Method(
                typeof(ZendeTraPlugin),
                nameof(AddCloseRangeHitPoints));
            int dirIndex = -1;
            int dirCalls = 0;
            int loopIndex = -1;
            int loopCount = 0;
            // Counts calls to GetMeleeAttackDir and GetEnumerator calls on the hit point list,
            // recording the last index of each.
            for (int i = 0; i < codes.Count; i++)
            {
                if (getMeleeDir != null && codes[i].Calls(getMeleeDir))
                {
                    dirIndex = i;
                    dirCalls++;
                }
                else if (codes[i].operand is MethodInfo enumerator
                         && enumerator.Name == "GetEnumerator"
                         && enumerator.DeclaringType == typeof(List<Attack.HitPoint>))
                {
                    loopIndex = i;
                    loopCount++;
                }
            }
            // The patch applies only when the mask is a static int, there is exactly one of each
            // call with the loop after it, and the two instructions before the direction call load
            // local addresses. These are the origin and direction out arguments. On any mismatch
            // the code is left unchanged.
            if (CloseRangeCharacterMaskField == null
                || CloseRangeCharacterMaskField.FieldType != typeof(int)
                || !CloseRangeCharacterMaskField.IsStatic
                || dirCalls != 1 || loopCount != 1
                || dirIndex < 2 || loopIndex < dirIndex
                || !TryGetCloseRangeLocalLoad(codes[dirIndex - 2],
                    out OpCode originLoad, out object originLocal)
                || !TryGetCloseRangeLocalLoad(codes[dirIndex - 1],
                    out OpCode dirLoad, out object dirLocal))
            {
                ReportTranspilerMismatch(
                    $"Close range hit ray: Attack.DoMeleeAttack no longer has one GetMeleeAttackDir call into two locals before one hit-list loop (found {dirCalls} and {loopCount}); the row does nothing on this Valheim build.");
                return false;
            }
            // The insert goes just before GetEnumerator, with the hit list already on the stack.
            // The call takes list, attack, origin and direction, and returns the list for
            // GetEnumerator to consume, so the stack stays balanced.
            codes.InsertRange(loopIndex, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0), // Attack.
                new CodeInstruction(originLoad, originLocal),
                new CodeInstruction(dirLoad, dirLocal),
                new CodeInstruction(OpCodes.Call, addMethod)
            });
            return true;
        }

        private static bool TryGetCloseRangeLocalLoad(CodeInstruction address, out OpCode load, out object local)
        {
            // An address load of a local becomes a value load of the same local: ldloca.s becomes
            // ldloc.s and ldloca becomes ldloc. Any other opcode gives Nop and a false result.
            local = address.operand;
            load = address.opcode == OpCodes.Ldloca_S
                ? OpCodes.Ldloc_S
                : address.opcode == OpCodes.Ldloca
                    ? OpCodes.Ldloc
                    : OpCodes.Nop;
            return load != OpCodes.Nop && local != null;
        }

        private static List<Attack.HitPoint> AddCloseRangeHitPoints(
            List<Attack.HitPoint> list,
            Attack attack,
            Transform originJoint,
            Vector3 attackDir)
        {
            // The list is returned unchanged whenever the option does not apply. The caller's
            // GetEnumerator needs the list back on every path.
            if (list == null || originJoint == null
                || !TryGetCloseRangeSwing(attack, out Character player, out ItemDrop.ItemData weapon))
            {
                return list;
            }
            // The melee ray hit object is saved here and restored in finally, because adding close
            // range targets may change it during the swing.
            GameObject savedMeleeRayOwner = CurrentMeleeRayHitObject;
            try
            {
                AddCloseRangeTargets(list, attack, player, weapon, originJoint, attackDir);
            }
            catch (Exception ex)
            {
                // The warning is logged only while the failure flag is unset, so a repeated
                // failure does not flood the log. The swing continues with the rays it already
                // had.
                if (!CloseRangeHitRayFailureReported)
                {
                    CloseRangeHitRayFailureReported = true;
                    Log.LogWarning($"GCO: the close range hit ray failed and was skipped for this swing: {ex.Message}");
                }
            }
            finally
            {
                CurrentMeleeRayHitObject = savedMeleeRayOwner;
                // The scratch arrays are cleared so they hold no character or collider references
                // between swings, and the candidate count is reset for the next call.
                Array.Clear(CloseRangeCandidates, 0, CloseRangeCandidateCount);
                Array.Clear(CloseRangeCandidateColliders, 0, CloseRangeCandidateCount);
                Array.Clear(CloseRangeOverlaps, 0, CloseRangeOverlaps.Length);
                CloseRangeCandidateCount = 0;
            }
            return list;
        }

        private static bool TryGetCloseRangeSwing(Attack attack, out Character player, out ItemDrop.ItemData weapon)
        {
            player = null;
            weapon = null;
            // Every condition must hold: the patch was inserted, the option is on, weapon
            // modifiers are active, no alternate environment ray pass is running, and this attack
            // owns the current melee rays. Its context must also resolve to a player combatant
            // holding a melee weapon with the hit ray feature applied.
            if (!CloseRangeHitRayPatchReady || CloseRangeHitRay == null || !CloseRangeHitRay.Value
                || !WeaponModifiersActive || AlternateEnvironmentHitRayPassDepth > 0
                || attack == null || CurrentMeleeRayAttackInstance != attack
                || !TryGetAttackContext(attack, out Character character, out ItemDrop.ItemData item)
                || !TryGetPlayerCombatant(character, out Character combatant)
                || item?.m_shared == null
                || !IsMeleeWeaponCategory(ClassifyWeaponForAttackContext(combatant, item, attack))
                || !IsFeatureApplied(ClassifyWeaponForAttackContext(combatant, item, attack), ModFeature.HitRay))
            {
                return false;
            }
            player = combatant;
            weapon = item;
            return true;
        }
    }
}
