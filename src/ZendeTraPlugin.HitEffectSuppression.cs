/*
 * Hooks game effect, damage and stagger paths for combat changes. EffectList.Create is intercepted
 * twice. A prefix swaps or skips specific effect lists while an alternate-sledge context or a
 * flank crit-suppression scope is open. A postfix turns off particles, trails and lights on
 * objects spawned for weapon-owned lists. Character.RPC_Damage and RPC_Stagger get prefix, postfix
 * and finalizer hooks that open per-call state and close it again. The remaining helpers scale
 * building damage, grant adrenaline and compose stagger multipliers, each choosing Jump, then
 * Roll, then Running, then the per-role configuration.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resolves the effect list once and caches it. It returns the cache when present.
        /// Otherwise it tries the named prefabs in order, then scans every loaded item for one
        /// classified as TwoHandedAxe. The first non-null shared hit effect found wins. Any failure
        /// here only means no replacement sound plays; it never changes damage.
        /// </summary>
        private static bool TryGetAlternateSledgeTwoHandedAxeHitEffect(out EffectList effectList)
        {
            // Assigning the cache first sets the out parameter on every path, and a non-null cache
            // skips all lookup work.
            effectList = CachedAlternateSledgeTwoHandedAxeHitEffect;
            if (effectList != null)
                return true;

            // A null ObjectDB.instance returns without setting the attempt flag, so a call made
            // before the item database exists can still search later.
            if (AlternateSledgeTwoHandedAxeHitEffectLookupAttempted || ObjectDB.instance == null)
                return false;

            // The flag is set before searching, so a search that finds nothing is not repeated;
            // later calls return false until the cache is filled some other way.
            AlternateSledgeTwoHandedAxeHitEffectLookupAttempted = true;
            // Names are tried in array order, so a usable "Battleaxe" hit effect is chosen over
            // "BattleaxeCrystal".
            foreach (var prefabName in new[] { "Battleaxe", "BattleaxeCrystal" })
            {
                try
                {
                    // A missing prefab, a missing ItemDrop component or null item data each
                    // collapse to null through the chain and fall through to the next name.
                    var item = ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>()?.m_itemData;
                    var candidate = item?.m_shared?.m_hitEffect;
                    if (candidate == null)
                        continue;

                    CachedAlternateSledgeTwoHandedAxeHitEffect = candidate;
                    effectList = candidate;
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:two-handed-axe-hit-effect-resolved", 0.10f))
                        Log.LogInfo("[GCO SledgeAlt] Resolved alternate-sledge hit effect from vanilla prefab '" + prefabName + "'.");
                    return true;
                }
                catch
                {
                    // Optional cosmetic lookup only. Resolve failure must never affect damage.
                }
            }

            // Fallback to any loaded vanilla two-handed-axe prefab.
            try
            {
                // Fallback scan in m_items list order. Null prefabs and items with no shared data
                // are skipped. Unlike the named pass, one try wraps the whole loop, so an
                // exception ends the scan rather than just skipping one item.
                var fallbackItems = ObjectDB.instance.m_items;
                for (int i = 0; i < fallbackItems.Count; i++)
                {
                    GameObject prefab = fallbackItems[i];
                    if (prefab == null)
                        continue;

                    var item = prefab.GetComponent<ItemDrop>()?.m_itemData;
                    if (item?.m_shared == null || ClassifyWeapon(item) != WeaponCategory.TwoHandedAxe)
                        continue;

                    var candidate = item.m_shared.m_hitEffect;
                    if (candidate == null)
                        continue;

                    CachedAlternateSledgeTwoHandedAxeHitEffect = candidate;
                    effectList = candidate;
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:two-handed-axe-hit-effect-resolved-fallback", 0.10f))
                        Log.LogInfo("[GCO SledgeAlt] Resolved alternate-sledge hit effect from fallback vanilla two-handed-axe prefab '" + prefab.name + "'.");
                    return true;
                }
            }
            catch
            {
                // Optional cosmetic lookup only.
            }

            // Reached only when both the named pass and the fallback scan found nothing.
            if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:two-handed-axe-hit-effect-unavailable", 1.0f))
                Log.LogInfo("[GCO SledgeAlt] Could not resolve a vanilla two-handed-axe shared hit EffectList for alternate-sledge impact sound.");

            return false;
        }

        /// <summary>
        /// Plays the resolved list at the impact point with identity rotation, no parent, scale 1
        /// and variant -1, passing the given owner through. If no list resolves, it returns without
        /// doing anything.
        /// </summary>
        private static void TryPlayAlternateSledgeTwoHandedAxeHitEffect(Vector3 point, ZDOID effectOwner)
        {
            EffectList effectList;
            if (!TryGetAlternateSledgeTwoHandedAxeHitEffect(out effectList) || effectList == null)
                return;

            // Exceptions from spawning are swallowed; with sledge debugging on, they are only
            // logged.
            try
            {
                // The replacement effect is owned by the same ZDOID as the effect it replaces.
                effectList.Create(point, Quaternion.identity, null, 1f, -1, effectOwner);
                // The debug key rounds x and z times ten. Example: point (12.34, 0, -5.67) gives
                // "two-handed-axe-hit-effect-play:123:-57", so impacts in the same 0.1-unit cell
                // share one key.
                if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + string.Format("two-handed-axe-hit-effect-play:{0}:{1}", Mathf.RoundToInt(point.x * 10f), Mathf.RoundToInt(point.z * 10f)), CloseRangeMinimumRadius))
                    Log.LogInfo("[GCO SledgeAlt] " + string.Format("Played vanilla two-handed-axe hit effect for alternate-sledge impact at {0}.", point));
            }
            catch (Exception ex)
            {
                if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:two-handed-axe-hit-effect-failed", 0.10f))
                    Log.LogInfo("[GCO SledgeAlt] Failed to play alternate-sledge two-handed-axe hit effect: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony prefix whose parameters match EffectList.Create; returning false skips the
        /// original, so nothing is spawned for that list. Checks run in this order. With an
        /// alternate-sledge context open, the sledge's shared trigger list is dropped for every
        /// role except Primary3. The shared hit list is swapped for the two-handed-axe list. The
        /// attack's own hit list is dropped except for Secondary. Otherwise only the exact crit
        /// list recorded for the current RPC_Damage is dropped.
        /// </summary>
        public static bool EffectListCreateFlankPriorityPrefix(
            EffectList __instance,
            Vector3 basePos,
            Quaternion baseRot,
            Transform baseParent,
            float scale,
            int variant,
            ZDOID gamepadEffectsExclusiveToPlayer)
        {
            object alternateAttack;
            ItemDrop.ItemData alternateWeapon;
            AttackRole alternateRole;
            if (TryGetCurrentAlternateSledgeEffectContext(out alternateAttack, out alternateWeapon, out alternateRole))
            {
                // Matching is by reference identity against the equipped weapon's shared lists,
                // not by effect content.
                if (alternateRole != AttackRole.Primary3 && ReferenceEquals(__instance, alternateWeapon.m_shared.m_triggerEffect))
                {
                    // Alternate sledge suppresses the equipped sledge's shared trigger
                    // effect for every role except Primary3, which keeps the native slam trigger.
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + string.Format("direct-role-shared-trigger-suppressed:{0}", RuntimeHelpers.GetHashCode(alternateAttack)), CloseRangeMinimumRadius))
                        Log.LogInfo("[GCO SledgeAlt] " + string.Format("Suppressed the equipped sledge shared trigger EffectList for direct-ray alternate role {0}. Native sledge start/swing effects remain unchanged; Primary3 retains the native slam trigger. attack={1}.", alternateRole, DescribeAttackForSledgeDebug(alternateAttack)));
                    return false;
                }

                // Applies to every role. The replacement is spawned at the same position with the
                // same owner ZDOID, and then the sledge's own list is skipped.
                if (ReferenceEquals(__instance, alternateWeapon.m_shared.m_hitEffect))
                {
                    TryPlayAlternateSledgeTwoHandedAxeHitEffect(basePos, gamepadEffectsExclusiveToPlayer);
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + string.Format("shared-hit-replaced:{0}", RuntimeHelpers.GetHashCode(alternateAttack)), CloseRangeMinimumRadius))
                        Log.LogInfo("[GCO SledgeAlt] " + string.Format("Replaced the equipped sledge shared hit EffectList with the vanilla two-handed-axe hit effect. role={0}, attack={1}.", alternateRole, DescribeAttackForSledgeDebug(alternateAttack)));
                    return false;
                }

                // The attack is held as object, so its m_hitEffect is read by field name rather
                // than through a typed member.
                object alternateAttackHitEffect = GetFieldValueRaw(alternateAttack, "m_hitEffect");
                if (alternateRole != AttackRole.Secondary
                    && alternateAttackHitEffect != null
                    && ReferenceEquals(__instance, alternateAttackHitEffect))
                {
                    if (DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + string.Format("attack-hit-suppressed:{0}", RuntimeHelpers.GetHashCode(alternateAttack)), CloseRangeMinimumRadius))
                        Log.LogInfo("[GCO SledgeAlt] " + string.Format("Suppressed the original sledge attack-specific hit EffectList after playing the replacement two-handed-axe shared hit effect. role={0}, attack={1}.", alternateRole, DescribeAttackForSledgeDebug(alternateAttack)));
                    return false;
                }
            }

            // Crit suppression is inactive unless a suppression scope is open (depth above zero)
            // and a target list is recorded. It is also inactive while the planned ding itself is
            // playing, so the ding's own effect is never caught here.
            if (PlannedHitDingPlaying || CurrentRpcDamageCritEffectSuppressionDepth <= 0 || CurrentRpcDamageCritEffectListToSuppress == null)
                return true;

            // Only the one recorded instance is skipped; every other list still spawns normally.
            if (!ReferenceEquals(__instance, CurrentRpcDamageCritEffectListToSuppress))
                return true;

            if (Debug(DebugAttackLifecycle) && TryBeginDebugLog("flank-native-crit-suppressed", 0.10f))
                Log.LogInfo("Suppressed the exact same-hit native staggered-enemy critical EffectList because flank ding has priority.");
            return false;
        }

        /// <summary>
        /// Harmony postfix on the same Create call. __result holds the spawned objects, so it runs
        /// after they exist. It acts only when weapon modifiers are active and the
        /// DisableWeaponParticles option is on. Null or empty results are ignored.
        /// </summary>
        public static void EffectListCreateWeaponVisualsPostfix(EffectList __instance, Transform baseParent, ref GameObject[] __result)
        {
            if (!WeaponModifiersActive || DisableWeaponParticles == null || !DisableWeaponParticles.Value || __instance == null || __result == null || __result.Length == 0)
                return;
            if (!IsWeaponOwnedEffectListForVisualSuppression(__instance, baseParent))
                return;

            foreach (var spawned in __result)
                SuppressSpawnedWeaponVisuals(spawned);
        }

        /// <summary>
        /// Decides by reference equality whether a list belongs to a weapon or an attack. The
        /// current attack and weapon come first from the attack-hit context, then from the Humanoid
        /// above baseParent to fill gaps. Last, the local player's right hand, left hand and
        /// current attack are checked independently.
        /// </summary>
        private static bool IsWeaponOwnedEffectListForVisualSuppression(EffectList effectList, Transform baseParent)
        {
            Attack currentAttack = null;
            ItemDrop.ItemData currentWeapon = null;
            if (CurrentAttackHitContexts != null && CurrentAttackHitContexts.Count > 0)
            {
                // Only the context returned by Peek is used; other entries in
                // CurrentAttackHitContexts are not consulted.
                object attackObject = CurrentAttackHitContexts.Peek().AttackInstance;
                currentAttack = attackObject as Attack;
                currentWeapon = currentAttack?.GetWeapon();
                // If the context object is not a vanilla Attack, or GetWeapon gives null, the
                // weapon is recovered through TryGetAttackWeapon on the raw object.
                if (currentWeapon == null && attackObject != null && TryGetAttackWeapon(attackObject, out ItemDrop.ItemData attachedAttackWeapon))
                    currentWeapon = attachedAttackWeapon;
            }

            if (baseParent != null)
            {
                Humanoid owner = null;
                // Lookup exceptions are swallowed and leave owner null, which skips the
                // owner-based fill-in.
                try { owner = baseParent.GetComponentInParent<Humanoid>(); } catch { }
                if (owner != null)
                {
                    // Values from the hit context take precedence; the owner only supplies what is
                    // still null.
                    if (currentAttack == null)
                        currentAttack = HumanoidCurrentAttackRef(owner);
                    if (currentWeapon == null && currentAttack != null && TryGetAttackWeapon(currentAttack, out ItemDrop.ItemData ownerAttackWeapon))
                        currentWeapon = ownerAttackWeapon;
                    if (currentWeapon == null)
                        currentWeapon = GetCurrentWeapon(owner);
                }
            }

            // A torch resolved here returns false at once, so the local-player fallbacks below are
            // never tried for this list.
            if (IsTorchItem(currentWeapon))
                return false;
            if (!IsWeaponIgnored(currentWeapon) && (IsAttackOwnedEffectList(effectList, currentAttack) || IsSharedWeaponEffectList(effectList, currentWeapon)))
                return true;

            // The fallback covers lists spawned by the local player's equipment when neither a hit
            // context nor a parent Humanoid identified the weapon.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                ItemDrop.ItemData rightWeapon = HumanoidRightItemRef(localPlayer);
                if (!IsTorchItem(rightWeapon) && !IsWeaponIgnored(rightWeapon) && IsSharedWeaponEffectList(effectList, rightWeapon))
                    return true;

                ItemDrop.ItemData leftWeapon = HumanoidLeftItemRef(localPlayer);
                if (!IsTorchItem(leftWeapon) && !IsWeaponIgnored(leftWeapon) && IsSharedWeaponEffectList(effectList, leftWeapon))
                    return true;

                // The local attack's weapon is resolved only to apply the torch and ignore
                // filters; the match itself is against the attack's own lists.
                Attack localCurrentAttack = HumanoidCurrentAttackRef(localPlayer);
                ItemDrop.ItemData localCurrentWeapon = null;
                if (localCurrentAttack != null && TryGetAttackWeapon(localCurrentAttack, out ItemDrop.ItemData localAttackWeapon))
                    localCurrentWeapon = localAttackWeapon;
                if (localCurrentWeapon == null)
                    localCurrentWeapon = GetCurrentWeapon(localPlayer);
                if (!IsTorchItem(localCurrentWeapon) && !IsWeaponIgnored(localCurrentWeapon) && IsAttackOwnedEffectList(effectList, localCurrentAttack))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares against eleven shared lists, including equip, unequip, build and destroy, so
        /// those effects are suppressed too when the option is on. A null weapon or null shared
        /// data matches nothing.
        /// </summary>
        private static bool IsSharedWeaponEffectList(EffectList effectList, ItemDrop.ItemData weapon)
        {
            var shared = weapon?.m_shared;
            if (shared == null)
                return false;
            return ReferenceEquals(effectList, shared.m_hitEffect)
                || ReferenceEquals(effectList, shared.m_hitTerrainEffect)
                || ReferenceEquals(effectList, shared.m_blockEffect)
                || ReferenceEquals(effectList, shared.m_startEffect)
                || ReferenceEquals(effectList, shared.m_holdStartEffect)
                || ReferenceEquals(effectList, shared.m_equipEffect)
                || ReferenceEquals(effectList, shared.m_unequipEffect)
                || ReferenceEquals(effectList, shared.m_triggerEffect)
                || ReferenceEquals(effectList, shared.m_trailStartEffect)
                || ReferenceEquals(effectList, shared.m_buildEffect)
                || ReferenceEquals(effectList, shared.m_destroyEffect);
        }

        /// <summary>
        /// Compares against six per-attack lists; a null attack matches nothing.
        /// </summary>
        private static bool IsAttackOwnedEffectList(EffectList effectList, Attack attack)
        {
            if (attack == null)
                return false;
            return ReferenceEquals(effectList, attack.m_hitEffect)
                || ReferenceEquals(effectList, attack.m_hitTerrainEffect)
                || ReferenceEquals(effectList, attack.m_startEffect)
                || ReferenceEquals(effectList, attack.m_triggerEffect)
                || ReferenceEquals(effectList, attack.m_trailStartEffect)
                || ReferenceEquals(effectList, attack.m_burstEffect);
        }

        /// <summary>
        /// Walks every child, including inactive ones because of the true argument. It silences
        /// particle systems, trail renderers, melee trails and lights. The spawned objects stay
        /// alive, and components of other types are not touched. An exception ends the rest of the
        /// walk silently.
        /// </summary>
        private static void SuppressSpawnedWeaponVisuals(GameObject root)
        {
            if (root == null)
                return;
            try
            {
                foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particle == null)
                        continue;
                    // The emission module is a struct, but in Unity it proxies the particle
                    // system, so setting enabled on the copy takes effect.
                    var emission = particle.emission;
                    emission.enabled = false;
                    // Stopping with children and StopEmittingAndClear removes particles that were
                    // already emitted, not just future ones.
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var renderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null)
                        renderer.enabled = false;
                }
                foreach (var trail in root.GetComponentsInChildren<TrailRenderer>(true))
                {
                    if (trail != null)
                        trail.enabled = false;
                }
                foreach (var meleeTrail in root.GetComponentsInChildren<MeleeWeaponTrail>(true))
                {
                    if (meleeTrail != null)
                        meleeTrail.Emit = false;
                }
                foreach (var light in root.GetComponentsInChildren<Light>(true))
                {
                    if (light != null)
                        light.enabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Harmony finalizer on Character.RPC_Damage; it runs whether or not the original threw. It
        /// undoes the scopes recorded in the per-call state. Returning __exception unchanged makes
        /// Harmony rethrow it, so failures still propagate.
        /// </summary>
        public static Exception CharacterRpcDamageFinalizer(
            Character __instance,
            HitData __1,
            Exception __exception,
            RpcDamageFlankSoundState __state)
        {
            // Restored is set before anything is undone, so this state is restored at most once
            // even if it reaches here again.
            if (__state != null && !__state.Restored)
            {
                __state.Restored = true;
                // Each piece is restored only if its flag shows it was pushed. The saved previous
                // values are written back rather than cleared, so an enclosing RPC_Damage keeps
                // its own scope.
                if (__state.FlankSuppressionArmed)
                {
                    CurrentRpcDamageCritEffectListToSuppress = __state.PreviousEffectList;
                    CurrentRpcDamageCritEffectSuppressionDepth = __state.PreviousDepth;
                }
                if (__state.PvpDummyBaseAiSuppressed && __instance != null)
                {
                    // CharacterBaseAIRef returns a writable reference, so this assignment puts the
                    // saved AI back into the character; failures are ignored.
                    try { CharacterBaseAIRef(__instance) = __state.PvpDummyBaseAiToRestore; }
                    catch { }
                }
                if (__state.PvpDummyPlayerDamageModifierTemplatePushed)
                    CurrentPvpTestDummyPlayerDamageModifierTemplate = __state.PreviousPvpDummyPlayerDamageModifierTemplate;
                // Closes the dummy damage scope only when this call opened one, keeping opens and
                // closes paired.
                if (__state.PvpDummyDamageScopePushed)
                    EndPvpTestDummyDamageProcessing();
            }

            // Logging only, for exceptions thrown during alternate-sledge processing. The key
            // combines the attack's identity hash with the victim's instance ID, or 0 for a null
            // victim.
            if (__exception != null
                && TryGetCurrentAlternateSledgeEffectContext(out object failingAttack, out ItemDrop.ItemData failingWeapon, out AttackRole failingRole)
                && DebugSledgeAlternate() && TryBeginDebugLog("sledge-alt:" + string.Format("rpc-damage-exception:{0}:{1}", RuntimeHelpers.GetHashCode(failingAttack), __instance?.GetInstanceID() ?? 0), CloseRangeMinimumRadius))
            {
                Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                    "Character.RPC_Damage threw during alternate-sledge hit processing: victim={0}, role={1}, exception={2}: {3}, weakSpot={4}, attack={5}.",
                    SafeName(__instance),
                    failingRole,
                    __exception.GetType().Name,
                    __exception.Message,
                    __1 != null ? __1.m_weakSpot.ToString(CultureInfo.InvariantCulture) : "<null hit>",
                    DescribeAttackForSledgeDebug(failingAttack)));
            }

            return __exception;
        }

        /// <summary>
        /// Harmony prefix on Character.RPC_Stagger; __1 is the stagger direction passed by
        /// reference. If another prefix already cancelled the original (__runOriginal false), the
        /// call is marked Skipped so the postfix does nothing. State starts at default, so every
        /// early return leaves OwnStaggerLanding false and the finalizer inert.
        /// </summary>
        public static bool CharacterRpcStaggerPrefix(Character __instance, long sender, ref Vector3 __1, out RpcStaggerPatchState __state, bool __runOriginal = true)
        {
            __state = default(RpcStaggerPatchState);
            if (!__runOriginal)
            {
                __state.Skipped = true;
                return true;
            }

            if (__instance == null)
                return true;

            // Hyper armor cancels the stagger entirely: returning false skips the original, and
            // Skipped keeps the postfix from touching timers.
            if (ModActive && UsesPlayerCombatRules(__instance) && IsStaggerStoppedByHyperArmor(__instance, sender))
            {
                __state.Skipped = true;
                return false;
            }

            // BeginOwnStaggerLanding runs even when the mod is inactive. Its result is stored so
            // the finalizer calls EndOwnStaggerLanding exactly when this began one.
            __state.OwnStaggerLanding = BeginOwnStaggerLanding(__instance);
            if (!ModActive)
                return true;

            // A PvP duration is taken only for a victim not already staggering, and only if
            // positive; otherwise PvpDuration stays 0.
            if (!__instance.IsStaggering() && CurrentPvpStaggerDurationCandidates.TryGetValue(__instance, out float rpcDuration) && rpcDuration > 0f)
                __state.PvpDuration = rpcDuration;

            // Retire an attack that is still executing when the stagger lands, so
            // its timing, staff, weapon, and particle state stop at the same point.
            if (!__instance.IsStaggering())
            {
                // An attack is retired if the character reports being in an attack, or if the
                // attack still has an animation-speed context entry.
                object vanillaInterruptionAttack = GetCurrentAttackInstance(__instance);
                if (vanillaInterruptionAttack != null
                    && (CharacterReportsInAttack(__instance) || AttackAnimationSpeedContexts.ContainsKey(vanillaInterruptionAttack)))
                {
                    RetireInterruptedAttackAnimation(vanillaInterruptionAttack, __instance, startingStagger: true);
                }
            }

            // KeepFacingWhenStaggered forces a zero knockback/facing vector.
            if (KeepsFacingWhenStaggered(__instance))
                __1 = Vector3.zero;

            return true;
        }

        /// <summary>
        /// Harmony postfix; it runs only when the original ran, the mod is active and the prefix
        /// did not mark the call Skipped.
        /// </summary>
        public static void CharacterRpcStaggerPostfix(Character __instance, RpcStaggerPatchState __state, bool __runOriginal = true)
        {
            if (!__runOriginal || !ModActive || __instance == null || __state.Skipped)
                return;

            // The stagger just restarted; drop the stale decay cooldown anchor.
            StaggerDecayCooldownUntil.Remove(__instance);

            // The candidate duration captured in the prefix is applied after the original has
            // started the stagger; it is 0 when no candidate was found.
            ApplyPvpStaggerDuration(__instance, __state.PvpDuration);
        }

        /// <summary>
        /// Runs even if RPC_Stagger threw, so a landing begun in the prefix is always ended.
        /// </summary>
        public static Exception CharacterRpcStaggerFinalizer(Exception __exception, RpcStaggerPatchState __state)
        {
            if (__state.OwnStaggerLanding)
                EndOwnStaggerLanding();
            return __exception;
        }

        /// <summary>
        /// Prefix on a damage method whose first argument is HitData; Character targets are
        /// excluded. Outgoing calibration runs before the building multiplier, so the building
        /// factor scales damage that has already been calibrated.
        /// </summary>
        public static void DestructibleDamagePrefix(object __instance, HitData __0)
        {
            HitData hit = __0;
            if (!WeaponModifiersActive || __instance == null || hit == null)
                return;
            if (__instance is Character)
                return;

            Character attacker = GetAttacker(hit);
            ApplyOutgoingAttackDamageCalibration(attacker, hit);
            ApplyDamageToBuildingMultiplierIfNeeded(__instance, attacker, hit);
        }

        /// <summary>
        /// Only WearNTear targets are scaled. For a player attacker with the Damage feature
        /// enabled, the global player slider (clamped 0 to 10) is multiplied by the attack-specific
        /// factor. Example: slider 2 and attack factor 1.5 give 3. Other attackers use only the
        /// enemy slider. A null attacker leaves the factor at 1.
        /// </summary>
        private static void ApplyDamageToBuildingMultiplierIfNeeded(object target, Character attacker, HitData hit)
        {
            if (target == null || hit == null || !IsWearNTearBuildingTarget(target))
                return;

            float wearNTearAttackDamageMultiplier = 1f;
            if (TryGetPlayerCombatant(attacker, out Character player))
            {
                ItemDrop.ItemData currentPlayerWeapon = GetCurrentWeapon(player);
                WeaponCategory category = ResolveActiveAttackCategory(player, currentPlayerWeapon);
                // A player whose category has Damage disabled returns here, before logging, and
                // the hit is left unchanged.
                if (!IsWeaponFeatureEnabled(category, ModFeature.Damage))
                    return;

                if (PlayerDamageToBuildingsMultiplier != null)
                    wearNTearAttackDamageMultiplier *= Mathf.Clamp(PlayerDamageToBuildingsMultiplier.Value, 0f, 10f);

                // The category/role/jump/running multiplier composes with the
                // global building slider above.
                wearNTearAttackDamageMultiplier *= GetPlayerAttackBuildingDamageMultiplier(player, hit);
            }
            else if (attacker != null && EnemyDamageToBuildingsMultiplier != null)
            {
                wearNTearAttackDamageMultiplier *= Mathf.Clamp(EnemyDamageToBuildingsMultiplier.Value, 0f, 10f);
            }

            if (ShouldLogDebug("Damage", "building", 0.50f))
                WriteDebugEvent("Damage", string.Format("Building damage: playerSource={0}, factor={1}.", attacker is Player, wearNTearAttackDamageMultiplier));

            // A factor of about 1 is skipped so the damage values are not touched at all.
            if (!Mathf.Approximately(wearNTearAttackDamageMultiplier, 1f))
                hit.m_damage.Modify(wearNTearAttackDamageMultiplier);
        }

        /// <summary>
        /// Walks the base-type chain comparing simple type names, so a subclass of any type named
        /// "WearNTear" also counts. Reflection errors give false.
        /// </summary>
        private static bool IsWearNTearBuildingTarget(object target)
        {
            try
            {
                for (Type current = target.GetType(); current != null; current = current.BaseType)
                {
                    if (string.Equals(current.Name, "WearNTear", StringComparison.Ordinal))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Attack-specific building factor, chosen in priority order: Jump, Roll, Running, then the
        /// per-role table for the category. It is 1 when the overwrite option is off for the
        /// category, when the category has no table, or on any exception.
        /// </summary>
        private static float GetPlayerAttackBuildingDamageMultiplier(Character player, HitData hit)
        {
            try
            {
                ItemDrop.ItemData weapon = GetCurrentWeapon(player);
                WeaponCategory category = ResolveActiveAttackCategory(player, weapon);
                if (!IsSdwConfigOverwriteEnabled(category))
                    return 1f;

                if (TryGetJumpAttackBuildingDamageMultiplier(player, category, out float jumpMultiplier))
                    return jumpMultiplier;

                // Roll is checked after Jump and before Running.
                if (TryGetRollAttackBuildingDamageMultiplier(player, category, out float rollMultiplier))
                    return rollMultiplier;

                if (TryGetRunningAttackBuildingDamageMultiplier(player, category, out float runningMultiplier))
                    return runningMultiplier;

                AttackRole role = GetCurrentAttackRole(player, category);
                if (AttackBuildingDamageMultipliers.TryGetValue(category, out RoleSettings<float> roles))
                    return Mathf.Clamp(roles.Get(role).Value, 0f, 10f);
            }
            catch { }

            return 1f;
        }

        /// <summary>
        /// True only when the current attack carries the Jump flag and the category has a
        /// configured entry; the value is clamped to 0 to 10. Otherwise multiplier stays 1.
        /// </summary>
        private static bool TryGetJumpAttackBuildingDamageMultiplier(Character player, WeaponCategory category, out float multiplier)
        {
            multiplier = 1f;
            if (player == null)
                return false;

            object attack = GetCurrentAttackInstance(player);
            if (attack == null || !HasAttackFlag(attack, AttackRuntimeFlags.Jump))
                return false;

            if (!JumpAttackBuildingDamageMultipliers.TryGetValue(category, out ConfigEntry<float> entry))
                return false;

            multiplier = Mathf.Clamp(entry.Value, 0f, 10f);
            return true;
        }

        /// <summary>
        /// Same rule as the Jump lookup, keyed on the Running flag and its own table.
        /// </summary>
        private static bool TryGetRunningAttackBuildingDamageMultiplier(Character player, WeaponCategory category, out float multiplier)
        {
            multiplier = 1f;
            if (player == null)
                return false;

            object attack = GetCurrentAttackInstance(player);
            if (attack == null || !HasAttackFlag(attack, AttackRuntimeFlags.Running))
                return false;

            if (!RunningAttackBuildingDamageMultipliers.TryGetValue(category, out ConfigEntry<float> entry))
                return false;

            multiplier = Mathf.Clamp(entry.Value, 0f, 10f);
            return true;
        }

        /// <summary>
        /// Grants multiplier minus one as extra adrenaline. Example: 1.5 adds 0.5. The priority is
        /// Jump, then Roll, then Running, then the role configuration. Values of 1.0001 or less
        /// grant nothing, so a multiplier below 1 never removes adrenaline.
        /// </summary>
        private static void ApplyAdrenalineMultiplierIfEligible(Character attacker, HitData hit)
        {
            if (!TryGetPlayerCombatant(attacker, out Character player) || hit == null)
                return;

            ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
            WeaponCategory category = ResolveActiveAttackCategory(player, weapon);
            if (!IsWeaponFeatureEnabled(category, ModFeature.Resources))
                return;

            AttackRole role = GetCurrentAttackRole(player, category);
            float multiplier;
            if (TryGetJumpAttackAdrenalineMultiplier(player, category, out float jumpMultiplier))
                multiplier = jumpMultiplier;
            else if (TryGetRollAttackAdrenalineMultiplier(player, category, out float rollMultiplier))
                multiplier = rollMultiplier;
            else if (TryGetRunningAttackAdrenalineMultiplier(player, category, out float runningMultiplier))
                multiplier = runningMultiplier;
            else
                multiplier = Mathf.Max(0f, GetConfig(category).GetAdrenalineMultiplier(role));
            if (multiplier <= 1.0001f)
                return;

            float grantedAdrenaline = multiplier - 1f;
            try
            {
                player.AddAdrenaline(grantedAdrenaline);
            }
            catch { }
        }

        /// <summary>
        /// Builds hit.m_staggerMultiplier in this order. First one of Jump, Roll, Running or the
        /// role setting. Then the airborne-melee factor, the global player factor (clamped 0 to
        /// 9999) and a direct-attack staff factor (clamped 0 to 10). Example: a role
        /// SetFinalMultiplier of 0.8 with a global factor of 2 ends at 1.6. A "final" value is
        /// therefore still scaled by later factors. hit is dereferenced without a null check.
        /// </summary>
        private static void ApplyOutgoingStaggerCalibration(Character attacker, HitData hit)
        {
            if (attacker == null)
                return;
            if (!UsesPlayerCombatRules(attacker))
                return;

            ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
            WeaponCategory category = ResolveActiveAttackCategory(attacker, weapon);
            if (!IsWeaponFeatureEnabled(category, ModFeature.Staggering))
                return;

            AttackRole role = GetCurrentAttackRole(attacker, category);
            // Each branch resolves the player combatant again into its own variable, so a later
            // branch is reached only when an earlier lookup or multiplier fails.
            if (TryGetPlayerCombatant(attacker, out Character player)
                && TryGetJumpAttackStaggerMultiplier(player, category, out float jumpMultiplier))
            {
                if (!Mathf.Approximately(jumpMultiplier, 1f))
                    hit.m_staggerMultiplier *= jumpMultiplier;
            }
            else if (TryGetPlayerCombatant(attacker, out Character rollAttackerForStagger)
                && TryGetRollAttackStaggerMultiplier(rollAttackerForStagger, category, out float rollMultiplier))
            {
                // A Roll config in SetFinalMultiplier mode replaces the multiplier even when the
                // value is 1.
                if (TryGetRollAttackConfig(category, out RollAttackConfig rollConfigForStagger)
                    && rollConfigForStagger.StaggerMode == StaggerApplicationMode.SetFinalMultiplier)
                {
                    // Explicit replacement; otherwise the Roll stagger value
                    // composes with HitData.m_staggerMultiplier.
                    hit.m_staggerMultiplier = rollMultiplier;
                }
                else if (!Mathf.Approximately(rollMultiplier, 1f))
                {
                    hit.m_staggerMultiplier *= rollMultiplier;
                }
            }
            else if (TryGetPlayerCombatant(attacker, out Character runningAttackerForStagger)
                && TryGetRunningAttackStaggerMultiplier(runningAttackerForStagger, category, out float runningMultiplier))
            {
                if (!Mathf.Approximately(runningMultiplier, 1f))
                    hit.m_staggerMultiplier *= runningMultiplier;
            }
            else
            {
                CategoryConfig config = GetConfig(category);
                StaggerApplicationMode mode = config.GetStaggerMode(role);
                float staggerMultiplier = Mathf.Max(0f, config.GetStaggerPowerValue(role));
                // SetFinalMultiplier overwrites whatever earlier code put in the hit. The other
                // mode multiplies, so a value of 1.5 on an incoming 1.2 gives 1.8.
                if (mode == StaggerApplicationMode.SetFinalMultiplier)
                {
                    if (!Mathf.Approximately(hit.m_staggerMultiplier, staggerMultiplier))
                        hit.m_staggerMultiplier = staggerMultiplier;
                }
                else if (!Mathf.Approximately(staggerMultiplier, 1f))
                {
                    hit.m_staggerMultiplier *= staggerMultiplier;
                }
            }

            // These composites are the last attacker-side stagger factors and
            // compose on top of the ordinary, jump, roll, and sprint values.
            if (TryGetPlayerCombatant(attacker, out Character airborneStaggerAttacker)
                && TryGetAirborneMeleeStaggerMultiplier(airborneStaggerAttacker, category, role, out float airborneMeleeStaggerMultiplier)
                && !Mathf.Approximately(airborneMeleeStaggerMultiplier, 1f))
            {
                hit.m_staggerMultiplier *= airborneMeleeStaggerMultiplier;
            }

            if (UsesPlayerCombatRules(attacker))
                hit.m_staggerMultiplier *= Mathf.Clamp(GlobalPlayerStaggerPowerMultiplier.Value, 0f, 9999f);

            if (TryGetDamageSourceStaffConfig(attacker, out StaffConfig staffConfigForStagger)
                && staffConfigForStagger.DirectAttack && staffConfigForStagger.StaggerMultiplier != null)
            {
                float sourceStaggerMultiplier = Mathf.Clamp(staffConfigForStagger.StaggerMultiplier.Value, 0f, 10f);
                if (!Mathf.Approximately(sourceStaggerMultiplier, 1f))
                    hit.m_staggerMultiplier *= sourceStaggerMultiplier;
            }
            if (ShouldLogDebug("Stagger", "outgoing", 0.50f))
                WriteDebugEvent("Stagger", string.Format("Outgoing stagger for {0} {1}/{2}: resultingMultiplier={3}.", SafeName(attacker), category, role, hit.m_staggerMultiplier));
        }

        /// <summary>
        /// Returns null when PvP stagger rules do not apply: the option is off, there is no player
        /// attacker, the target is not PvP-like or is the attacker, the victim is vanilla, or hit
        /// metadata cannot be delivered. Otherwise it returns a duration, with 0 meaning no
        /// stagger. Example: raw duration 1.2, role multiplier 0.5 and incoming multiplier 2 leave
        /// the multiplier at 1 and return 1.2.
        /// </summary>
        private static float? ApplyPvpStaggerCalibration(Character victim, Character attacker, HitData hit)
        {
            if (!EnablePvpDamageModifiers.Value || attacker == null || hit == null)
                return null;
            if (!TryGetPlayerCombatant(attacker, out Character player))
                return null;
            if (!IsPvpLikeTarget(victim) || attacker == victim)
                return null;
            if (IsVanillaViking(victim))
                return null;
            if (!CanDeliverHitMetadata(victim))
                return null;

            ItemDrop.ItemData weapon = GetCurrentWeapon(attacker);
            WeaponCategory category = ResolveActiveAttackCategory(player, weapon);
            if (!IsWeaponFeatureEnabled(category, ModFeature.Pvp) || !IsWeaponFeatureEnabled(category, ModFeature.Staggering))
                return null;

            AttackRole role = GetCurrentAttackRole(attacker, category);
            float rawDuration = GetConfiguredPvpStaggerDuration(player, category, role);
            // A direct-attack staff with a PvP multiplier is decided first, before the
            // raw-duration check and the Jump, Roll and Running lookups.
            if (TryGetDamageSourceStaffConfig(attacker, out StaffConfig pvpStaffConfig)
                && pvpStaffConfig.DirectAttack && pvpStaffConfig.PvpStaggerMultiplier != null)
            {
                float staffPvpDuration = GetStaffPvpStaggerDuration(pvpStaffConfig, rawDuration);
                if (staffPvpDuration <= 0f)
                {
                    // A zero duration must not leave a huge contact-frame write in hit.m_staggerMultiplier.
                    hit.m_staggerMultiplier = 0f;
                    return 0f;
                }
                hit.m_staggerMultiplier *= Mathf.Clamp(pvpStaffConfig.PvpStaggerMultiplier.Value, 0f, 9999f);
                return staffPvpDuration;
            }
            if (rawDuration <= 0f)
            {
                // A zero duration must not leave a huge contact-frame write in hit.m_staggerMultiplier.
                hit.m_staggerMultiplier = 0f;
                return 0f;
            }
            // Jump wins before Roll, and Roll before Running.
            if (TryGetJumpAttackPvpStaggerMultiplier(player, category, out float jumpMultiplier))
            {
                if (!Mathf.Approximately(jumpMultiplier, 1f))
                    hit.m_staggerMultiplier *= jumpMultiplier;
            }
            else if (TryGetRollAttackPvpStaggerMultiplier(player, category, out float rollMultiplier))
            {
                if (!Mathf.Approximately(rollMultiplier, 1f))
                    hit.m_staggerMultiplier *= rollMultiplier;
            }
            else if (TryGetRunningAttackPvpStaggerMultiplier(player, category, out float runningMultiplier))
            {
                if (!Mathf.Approximately(runningMultiplier, 1f))
                    hit.m_staggerMultiplier *= runningMultiplier;
            }
            else
            {
                // The role multiplier is clamped 0 to 9999 and applied only if it differs from 1.
                float pvpMultiplier = Mathf.Clamp(GetConfig(category).GetPvpStaggerMultiplier(role), 0f, 9999f);
                if (!Mathf.Approximately(pvpMultiplier, 1f))
                    hit.m_staggerMultiplier *= pvpMultiplier;
            }
            return rawDuration;
        }

        /// <summary>
        /// Uses the same staff condition as the PvP stagger calibration, so both agree on when
        /// staff settings are in use. A staff with no PvpCanBeParried entry counts as parryable.
        /// Otherwise the order is Jump, Roll, Running, then the role configuration.
        /// </summary>
        private static bool IsOutgoingPvpAttackParryable(Character attacker, WeaponCategory category, AttackRole role)
        {
            if (TryGetDamageSourceStaffConfig(attacker, out StaffConfig parryableStaffConfig)
                && parryableStaffConfig.DirectAttack && parryableStaffConfig.PvpStaggerMultiplier != null)
            {
                return parryableStaffConfig.PvpCanBeParried == null || parryableStaffConfig.PvpCanBeParried.Value;
            }
            if (TryGetJumpAttackPvpCanBeParried(attacker, category, out bool jumpParryable))
                return jumpParryable;
            if (TryGetRollAttackPvpCanBeParried(attacker, category, out bool rollParryable))
                return rollParryable;

            if (TryGetRunningAttackPvpCanBeParried(attacker, category, out bool parryable))
                return parryable;
            return GetConfig(category).GetPvpCanBeParried(role);
        }
    }
}
