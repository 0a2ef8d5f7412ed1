/*
 * Keeps per-attack runtime data, keyed by the attack instance object in AttackRuntimeDataByAttack,
 * and links each attack into a per-character list in AttacksByOwner so one character's older
 * attacks can be swept together. Small accessors store and read flags, weapon, category, role,
 * airborne state, forced chain levels and block-cancel speed, and they create an entry on write
 * but never on read. Recovery logic counts the animation hit events an attack should fire and
 * reports when the last one finishes. Attack movement is resolved from category, staff-block,
 * jump, roll and running settings times a global multiplier, always clamped to 0..5. Two postfixes
 * rescale bow draw progress and reload times.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only a DualWieldDaggers Secondary attack with a baseline already stored by
        /// CaptureSdwSecondaryMovementBaseline gets a replaced value; every other case passes the
        /// native result through unchanged. ResolveAttackMovementResult calls this only in its
        /// multiplicative branch.
        /// </summary>
        private static float GetSdwAttackMovementBase(float nativeResult, object attackInstance, WeaponCategory category, AttackRole role)
        {
            if (category == WeaponCategory.DualWieldDaggers && role == AttackRole.Secondary
                && attackInstance != null && AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data)
                && data.SdwSecondaryMovementBaseline.HasValue)
                return data.SdwSecondaryMovementBaseline.Value;
            return nativeResult;
        }

        private static bool IsDaggerRotationCategory(WeaponCategory category)
        {
            return category == WeaponCategory.Knife
                || category == WeaponCategory.DualKnives
                || category == WeaponCategory.DualWieldDaggers;
        }

        /// <summary>
        /// All three dagger categories qualify for every role, while dual-wield axes and clubs
        /// qualify only on their Secondary attack.
        /// </summary>
        private static bool UsesSwordPrimaryRotationBaseline(WeaponCategory category, AttackRole role)
        {
            return IsDaggerRotationCategory(category)
                || (role == AttackRole.Secondary
                    && (category == WeaponCategory.DualWieldAxes
                        || category == WeaponCategory.DualWieldClubs));
        }

        /// <summary>
        /// Resolves the sword reference once and caches it in static fields. While ObjectDB is
        /// missing or has no items it returns false without marking the attempt, so a call made
        /// before the item database is filled retries on a later call. After the attempt is marked,
        /// the answer is read from the cached field.
        /// </summary>
        private static bool TryGetSwordPrimaryRotationBaseline(out float baseline)
        {
            baseline = SwordPrimaryRotationBaseline;
            // Success is judged only by the cached field being positive, so a failed lookup stays
            // failed and the warning below is logged once.
            if (SwordPrimaryRotationLookupAttempted)
                return baseline > 0f;
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
                return false;

            // The attempt is marked before the loop so a failed lookup is not repeated on every
            // later call.
            SwordPrimaryRotationLookupAttempted = true;
            // Prefabs are tried in list order, and the first one yielding a positive pre-profile
            // rotation factor wins.
            foreach (string prefab in SwordRotationReferencePrefabs)
            {
                if (TryGetPrimaryAttackFromItemPrefab(prefab, out Attack attack)
                    && TryGetPreProfileAttackRotationFactor(attack, out baseline)
                    && baseline > 0f)
                {
                    SwordPrimaryRotationBaseline = baseline;
                    return true;
                }
            }
            // The TryGet calls in the loop may have written a zero or negative factor to the out
            // value, so it is reset before reporting failure.
            baseline = 0f;
            Log.LogWarning("Could not resolve a native one-handed sword Primary1 rotation reference; affected attacks use their existing rotation fallbacks.");
            return false;
        }

        /// <summary>
        /// Records, at most once per attack, the movement baseline used for a dual-dagger Secondary
        /// whose m_speedFactor is approximately zero. Other categories, roles, non-Attack objects
        /// or a nonzero factor return at once. An explicit weapon-profile override of m_speedFactor
        /// also blocks the capture, so the configured value is kept.
        /// </summary>
        private static void CaptureSdwSecondaryMovementBaseline(object attackInstance, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role)
        {
            if (category != WeaponCategory.DualWieldDaggers || role != AttackRole.Secondary
                || !(attackInstance is Attack attack) || !Mathf.Approximately(attack.m_speedFactor, 0f))
                return;

            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attackInstance);
            if (data.SdwSecondaryMovementBaseline.HasValue
                || HasExplicitWeaponProfileAttackFieldOverride(attackInstance, weapon, role, "m_speedFactor"))
                return;

            // Sources are tried in priority order: the attack's own weapon-profile runtime, then
            // the pending profile attack of its owner, then the pre-profile movement factor of the
            // weapon's shared primary attack.
            float? vanilla = null;
            if (WeaponProfileAttackRuntimes.TryGetValue(attackInstance, out WeaponProfileAttackRuntime runtime) && runtime != null)
                vanilla = runtime.VanillaPrimaryMovementBaseline;
            // The owner lookup only finds something if SetAttackOwner was called for this instance
            // first.
            if (!vanilla.HasValue && TryGetAttackOwner(attackInstance, out Character owner)
                && PendingWeaponProfileAttacks.TryGetValue(owner, out PendingWeaponProfileAttack pending) && pending != null)
                vanilla = pending.VanillaPrimaryMovementBaseline;

            // The null-conditional chain lets a missing weapon or shared data fall through to the
            // TryGet, which then decides whether a value is available.
            if (!vanilla.HasValue && TryGetPreProfileAttackMovementFactor(weapon?.m_shared?.m_attack, out float preProfile))
                vanilla = preProfile;
            // When no source yields a value the baseline stays null and GetSdwAttackMovementBase
            // keeps returning the native result.
            if (vanilla.HasValue)
                data.SdwSecondaryMovementBaseline = Mathf.Clamp(vanilla.Value, 0f, 5f);
        }

        /// <summary>
        /// Works out, once per attack, how many hit events its current animation fires; a positive
        /// ExpectedHitEvents means this already ran. It reads the clips playing on animator layer 0
        /// and takes the hit count of the highest-weighted clip that has any events. Per-clip
        /// counts are cached in AttackClipHitEventCounts, so each clip is scanned only once.
        /// </summary>
        private static void PrepareAttackRecoveryEvents(Attack attack, Character character)
        {
            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attack);
            if (data.ExpectedHitEvents > 0)
                return;

            Animator animator = SdwAnimatorRef(character);
            int expectedHitEvents = 0;
            if (animator != null)
            {
                // One static buffer is reused for every call and cleared afterwards, so it holds
                // no clip references between calls.
                if (RecoveryClipBuffer == null)
                    RecoveryClipBuffer = new List<AnimatorClipInfo>(4);
                animator.GetCurrentAnimatorClipInfo(0, RecoveryClipBuffer);

                // Starting below zero lets even a zero-weight clip be chosen. Clips without events
                // are skipped without raising the bar, so a lighter clip that has events can still
                // win. For example, A (weight 0.7, 2 events) and B (weight 0.3, 1 event) give 2 in
                // either order.
                float highestWeight = -1f;
                foreach (AnimatorClipInfo clipInfo in RecoveryClipBuffer)
                {
                    if (clipInfo.clip == null || clipInfo.weight <= highestWeight)
                        continue;
                    int count = AttackClipHitEventCounts.GetValue(clipInfo.clip, static clip => new AttackClipHitEvents(clip)).Count;
                    if (count == 0)
                        continue;

                    highestWeight = clipInfo.weight;
                    expectedHitEvents = count;
                }
                RecoveryClipBuffer.Clear();
            }
            // With no animator or no clip events the attack still expects one event, so
            // CompleteAttackRecoveryEvent can finish it.
            data.ExpectedHitEvents = Math.Max(1, expectedHitEvents);
        }

        /// <summary>
        /// Returns true only on the call that brings CompletedHitEvents up to ExpectedHitEvents.
        /// With 2 expected, the first call gives 1 == 2 (false), the second gives 2 == 2 (true),
        /// and a third is rejected by the guard. Without PrepareAttackRecoveryEvents the expected
        /// count is 0, so it always returns false.
        /// </summary>
        private static bool CompleteAttackRecoveryEvent(Attack attack)
        {
            if (!AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData data)
                || data.ExpectedHitEvents <= 0 || data.CompletedHitEvents >= data.ExpectedHitEvents)
                return false;
            return ++data.CompletedHitEvents == data.ExpectedHitEvents;
        }

        private static void BeginAttackHitboxMovementWindow(Attack attack)
        {
            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attack);
            // The window ends one physics step after the current fixed time.
            data.HitboxMovementUntilFixedTime = Time.fixedTime + Time.fixedDeltaTime;
        }

        /// <summary>
        /// The window counts only after the hitbox has triggered and while the animation is not
        /// interrupted. It stays open while a hitbox event is running, while expected hit events
        /// remain, or until the one-step deadline set by BeginAttackHitboxMovementWindow. The small
        /// epsilon keeps a fixed time exactly on the deadline inside the window.
        /// </summary>
        private static bool IsAttackHitboxMovementWindowActive(object attack)
        {
            if (!AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData data)
                || !HasAttackFlag(attack, AttackRuntimeFlags.HitboxTriggered)
                || HasAttackFlag(attack, AttackRuntimeFlags.AnimationInterrupted))
                return false;
            return HasAttackFlag(attack, AttackRuntimeFlags.HitboxEventInProgress)
                || data.ExpectedHitEvents > data.CompletedHitEvents
                || Time.fixedTime <= data.HitboxMovementUntilFixedTime + 1e-6f;
        }

        /// <summary>
        /// Applies the recovery animation speed only once the final hit event is done. It returns
        /// while an event is in progress or while completed events trail expected ones. An attack
        /// with no runtime data at all is not held back by the count check.
        /// </summary>
        private static void ApplyCompletedHitRecovery(Attack attack)
        {
            if (HasAttackFlag(attack, AttackRuntimeFlags.HitboxEventInProgress))
                return;
            if (AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData data)
                && data.ExpectedHitEvents > data.CompletedHitEvents)
                return;
            if (!WeaponModifiersActive || !TryGetAttackContext(attack, out Character character, out ItemDrop.ItemData weapon)
                || !UsesPlayerCombatRules(character) || weapon == null)
                return;

            WeaponCategory category = ClassifyWeaponForAttackContext(character, weapon, attack);
            AttackRole role = DetermineAttackRole(character, attack, weapon);
            // The settings category is resolved from the classified category and role, so recovery
            // speed comes from the same config the attack's other settings use.
            ApplyRecoveryAnimationSpeedIfConfigured(attack, character, weapon, ResolveAttackSettingsCategory(attack, category, role), role);
        }

        /// <summary>
        /// Entries are created lazily, and every Set accessor and AddAttackFlag goes through here;
        /// reads never create one.
        /// </summary>
        private static AttackRuntimeData GetOrCreateAttackRuntimeData(object attackInstance)
        {
            if (!AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data))
            {
                data = new AttackRuntimeData();
                AttackRuntimeDataByAttack.Add(attackInstance, data);
            }
            return data;
        }

        /// <summary>
        /// Before a character's new attack starts, it sweeps every other attack linked to that
        /// character and drops AttackStates and MeleeHitStopContexts entries that point at a
        /// different instance. Those two entries are dropped only when keepAttackInstance is
        /// non-null, but with a null keep every owned attack is swept.
        /// </summary>
        private static void CleanupPreviousAttackContextsForCharacter(Character character, object keepAttackInstance)
        {
            if (character == null) return;
            // The pending role is read before the sweep and written back afterwards if its EndTime
            // has not passed, so an unexpired pending role survives the cleanup.
            bool hadPendingRole = PendingAttackRoles.TryGetValue(character, out PendingAttackRoleState pendingForRole);

            CleanupOwnedAttackContexts(character, keepAttackInstance);

            if (AttackStates.TryGetValue(character, out AttackRuntimeState state)
                && state.AttackInstance != null && keepAttackInstance != null && state.AttackInstance != keepAttackInstance)
                AttackStates.Remove(character);
            if (MeleeHitStopContexts.TryGetValue(character, out MeleeHitStopRuntimeState melee)
                && melee.AttackInstance != null && keepAttackInstance != null && melee.AttackInstance != keepAttackInstance)
                MeleeHitStopContexts.Remove(character);

            if (hadPendingRole && Time.time <= pendingForRole.EndTime)
                PendingAttackRoles[character] = pendingForRole;
        }

        /// <summary>
        /// With a combined mask this is true if any one of its bits is set, which
        /// UsesAdditiveAttackMovementFactor relies on.
        /// </summary>
        private static bool HasAttackFlag(object attackInstance, AttackRuntimeFlags flag)
        {
            return attackInstance != null
                && AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data)
                && (data.Flags & flag) != AttackRuntimeFlags.None;
        }

        /// <summary>
        /// Returns true only when none of the flag's bits were set before. For a multi-bit mask,
        /// any bit already present makes it return false, though the missing bits are still added.
        /// </summary>
        private static bool AddAttackFlag(object attackInstance, AttackRuntimeFlags flag)
        {
            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attackInstance);
            bool added = (data.Flags & flag) == AttackRuntimeFlags.None;
            data.Flags |= flag;
            return added;
        }

        /// <summary>
        /// Unlike AddAttackFlag this never creates an entry, so clearing a flag on an unknown
        /// attack does nothing.
        /// </summary>
        private static void RemoveAttackFlag(object attackInstance, AttackRuntimeFlags flag)
        {
            if (attackInstance != null && AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data))
                data.Flags &= ~flag;
        }

        /// <summary>
        /// Each attack sits in at most one owner list. Assigning the same owner again returns early
        /// so no duplicate node is added, and a new owner first unlinks the attack from the
        /// previous owner's list.
        /// </summary>
        private static void SetAttackOwner(object attackInstance, Character owner)
        {
            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attackInstance);
            if (ReferenceEquals(data.Owner, owner))
                return;

            UnlinkAttackOwner(data);
            data.Owner = owner;
            if (!AttacksByOwner.TryGetValue(owner, out LinkedList<object> list))
            {
                list = new LinkedList<object>();
                AttacksByOwner.Add(owner, list);
            }
            // The node is kept so UnlinkAttackOwner can remove it directly without searching the
            // list.
            data.OwnerNode = list.AddLast(attackInstance);
        }

        private static bool TryGetAttackOwner(object attackInstance, out Character owner)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.Owner != null)
            {
                owner = data.Owner;
                return true;
            }
            owner = null;
            return false;
        }

        /// <summary>
        /// An empty owner list is removed from AttacksByOwner so the dictionary holds no empty
        /// entries. A node whose List is already null is treated as detached.
        /// </summary>
        private static void UnlinkAttackOwner(AttackRuntimeData data)
        {
            if (data.Owner != null)
            {
                LinkedList<object> list = data.OwnerNode != null ? data.OwnerNode.List : null;
                if (list != null)
                {
                    list.Remove(data.OwnerNode);
                    if (list.Count == 0)
                        AttacksByOwner.Remove(data.Owner);
                }
            }
            data.OwnerNode = null;
            data.Owner = null;
        }

        /// <summary>
        /// The owner link is removed before the map entry so the owner's list keeps no reference to
        /// a discarded attack.
        /// </summary>
        private static void RemoveAttackRuntimeData(object attackInstance)
        {
            if (!AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data))
                return;
            UnlinkAttackOwner(data);
            AttackRuntimeDataByAttack.Remove(attackInstance);
        }

        /// <summary>
        /// Both maps are emptied together, so no per-entry unlinking is needed.
        /// </summary>
        private static void ClearAttackRuntimeData()
        {
            AttacksByOwner.Clear();
            AttackRuntimeDataByAttack.Clear();
        }

        /// <summary>
        /// Every attack in the character's list except keepAttackInstance, compared by reference,
        /// goes to CleanupAttackInstance.
        /// </summary>
        private static void CleanupOwnedAttackContexts(Character character, object keepAttackInstance)
        {
            if (!AttacksByOwner.TryGetValue(character, out LinkedList<object> attacks))
                return;

            LinkedListNode<object> node = attacks.First;
            while (node != null)
            {
                // The next node is read before the call so the walk continues even if that call
                // removes the current node from the list.
                LinkedListNode<object> next = node.Next;
                if (!ReferenceEquals(node.Value, keepAttackInstance))
                    CleanupAttackInstance(node.Value, character);
                node = next;
            }
        }

        /// <summary>
        /// These Set/TryGet/Clear accessors wrap nullable fields of AttackRuntimeData. A TryGet
        /// returns false when the entry is missing or the field was never set or was cleared. Its
        /// out value is then only a placeholder, so callers must check the result.
        /// </summary>
        private static void SetAttackWeapon(object attackInstance, ItemDrop.ItemData value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).Weapon = value;
        }

        private static bool TryGetAttackWeapon(object attackInstance, out ItemDrop.ItemData value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.Weapon != null)
            {
                value = data.Weapon;
                return true;
            }
            value = null;
            return false;
        }

        private static void ClearAttackWeapon(object attackInstance)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data))
                data.Weapon = null;
        }

        private static void SetAttackCategory(object attackInstance, WeaponCategory value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).Category = value;
        }

        private static bool TryGetAttackCategory(object attackInstance, out WeaponCategory value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.Category.HasValue)
            {
                value = data.Category.Value;
                return true;
            }
            // TwoHandedSword is only the out value on a miss; the false result is what marks the
            // category as unknown.
            value = WeaponCategory.TwoHandedSword;
            return false;
        }

        private static void SetAttackRole(object attackInstance, AttackRole value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).Role = value;
        }

        private static bool TryGetAttackRole(object attackInstance, out AttackRole value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.Role.HasValue)
            {
                value = data.Role.Value;
                return true;
            }
            // Primary1 is only the out value when no role is stored.
            value = AttackRole.Primary1;
            return false;
        }

        private static void ClearAttackRole(object attackInstance)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data))
                data.Role = null;
        }

        private static void SetAttackStartedAirborne(object attackInstance, bool value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).StartedAirborne = value;
        }

        private static bool TryGetAttackStartedAirborne(object attackInstance, out bool value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.StartedAirborne.HasValue)
            {
                value = data.StartedAirborne.Value;
                return true;
            }
            value = false;
            return false;
        }

        /// <summary>
        /// Chain levels are nullable, so an explicitly stored 0 reads back as true with 0 and is
        /// told apart from a level never set.
        /// </summary>
        private static void SetAttackRunningForcedChainLevel(object attackInstance, int value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).RunningForcedChainLevel = value;
        }

        private static bool TryGetAttackRunningForcedChainLevel(object attackInstance, out int value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.RunningForcedChainLevel.HasValue)
            {
                value = data.RunningForcedChainLevel.Value;
                return true;
            }
            value = 0;
            return false;
        }

        private static void SetAttackJumpForcedChainLevel(object attackInstance, int value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).JumpForcedChainLevel = value;
        }

        private static void SetAttackRollForcedChainLevel(object attackInstance, int value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).RollForcedChainLevel = value;
        }

        private static bool TryGetAttackRollForcedChainLevel(object attackInstance, out int value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.RollForcedChainLevel.HasValue)
            {
                value = data.RollForcedChainLevel.Value;
                return true;
            }
            value = 0;
            return false;
        }

        private static bool TryGetAttackJumpForcedChainLevel(object attackInstance, out int value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.JumpForcedChainLevel.HasValue)
            {
                value = data.JumpForcedChainLevel.Value;
                return true;
            }
            value = 0;
            return false;
        }

        private static void SetAttackBlockCancelAnimationSpeed(object attackInstance, float value)
        {
            GetOrCreateAttackRuntimeData(attackInstance).BlockCancelAnimationSpeed = value;
        }

        private static bool TryGetAttackBlockCancelAnimationSpeed(object attackInstance, out float value)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attackInstance, out AttackRuntimeData data) && data.BlockCancelAnimationSpeed.HasValue)
            {
                value = data.BlockCancelAnimationSpeed.Value;
                return true;
            }
            value = 0f;
            return false;
        }

        /// <summary>
        /// Scales the bow draw percentage for player combatants holding a bow. The config is
        /// clamped to 0.05..10 and the result to 0..1. For example 0.4 at x1.5 becomes 0.6, while
        /// 0.8 at x1.5 caps at 1. A multiplier near 1 leaves the result untouched. Debug output is
        /// throttled per character to once every 0.5 seconds.
        /// </summary>
        public static void PlayerBowDrawPercentagePostfix(Humanoid __instance, ref float __result)
        {
            if (!IsWeaponFeatureEnabled(WeaponCategory.Bow, ModFeature.Animation))
                return;
            if (!WeaponModifiersActive || !TryGetPlayerCombatant(__instance, out Character character))
                return;

            float multiplier = Mathf.Clamp(BowDrawSpeedMultiplier.Value, 0.05f, 10f);
            if (Mathf.Approximately(multiplier, 1f))
                return;
            if (ClassifyWeapon(GetCurrentWeapon(character)) != WeaponCategory.Bow)
                return;

            float before = __result;
            __result = Mathf.Clamp01(__result * multiplier);
            if (Debug(DebugRanged) && !Mathf.Approximately(before, __result))
            {
                if (TryBeginDebugLog("bow-draw:" + character.GetInstanceID(), 0.5f))
                    Log.LogInfo("Bow draw speed x" + multiplier.ToString(CultureInfo.InvariantCulture) + ": " + before.ToString(CultureInfo.InvariantCulture) + " -> " + __result.ToString(CultureInfo.InvariantCulture) + " for " + SafeName(character) + ".");
            }
        }

        /// <summary>
        /// Rescales weapon loading time for three cases, checked in order: grappling hook,
        /// lightning staff, crossbow. Any other weapon returns untouched. Grappling-hook and
        /// lightning-staff configs are speed multipliers, so they are inverted into a time factor.
        /// A speed of 2 gives time x0.5, and the 0.05 lower clamp caps it at time x20. The crossbow
        /// config is a time multiplier and is used directly.
        /// </summary>
        public static void ItemDataGetWeaponLoadingTimePostfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!IsItemFeatureEnabled(__instance, ModFeature.Animation))
                return;

            if (!WeaponModifiersActive || __instance == null)
                return;

            float multiplier = 1f;
            string debugKey = "weapon-reload";
            string debugName = "weapon";

            if (IsGrapplingHook(__instance))
            {
                // A missing grappling-hook config entry counts as 1, which becomes a factor of 1
                // and returns unchanged below.
                float config = Mathf.Clamp(GrapplingHookReloadSpeedMultiplier != null ? GrapplingHookReloadSpeedMultiplier.Value : 1f, 0.05f, 20f);
                multiplier = 1f / config;
                debugKey = "grappling-hook-reload";
                debugName = "GrapplingHook";
            }
            else if (TryGetStaffConfig(__instance, out StaffConfig staffConfig) && IsStaffLightning(staffConfig))
            {
                float config = Mathf.Clamp(StaffLightningReloadSpeedMultiplier.Value, 0.05f, 10f);
                multiplier = 1f / config;
                debugKey = "staff-lightning-reload";
                debugName = "StaffLightning";
            }
            else if (ClassifyWeapon(__instance) == WeaponCategory.Crossbow)
            {
                multiplier = Mathf.Clamp(CrossbowReloadTimeMultiplier.Value, 0.05f, 10f);
                debugKey = "crossbow-reload";
                debugName = "Crossbow";
            }
            else
            {
                return;
            }

            if (Mathf.Approximately(multiplier, 1f))
                return;

            float before = __result;
            __result *= multiplier;
            if (Debug(DebugRanged) && TryBeginDebugLog(debugKey, 1f))
                Log.LogInfo(debugName + " reload time x" + multiplier.ToString(CultureInfo.InvariantCulture) + ": " + before.ToString(CultureInfo.InvariantCulture) + " -> " + __result.ToString(CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Finds the lunge multiplier and mode of the character's current melee attack. The out
        /// values are set to Other, Primary1 and 1 first, so every false return leaves those
        /// defaults. Ignored weapons, stale states, non-attacking characters, interrupted
        /// animations, non-melee categories and attack-movement features not applied all return
        /// false.
        /// </summary>
        private static bool TryGetActiveMeleeLungeMultiplier(Character character, out WeaponCategory category, out AttackRole role, out float multiplier)
        {
            category = WeaponCategory.Other;
            role = AttackRole.Primary1;
            multiplier = 1f;
            if (character == null || !AttackStates.TryGetValue(character, out AttackRuntimeState state))
                return false;
            if (IsAttackWeaponIgnored(state.AttackInstance, character))
                return false;
            // A stale state is cleaned up here, so the next lookup does not see it again.
            if (!IsAttackRuntimeStateLive(character, state))
            {
                CleanupAttackInstance(state.AttackInstance, character);
                return false;
            }
            if (!CharacterReportsInAttack(character) || (state.AttackInstance != null && IsAttackAnimationInterrupted(state.AttackInstance, character)))
                return false;
            if (!IsMeleeWeaponCategory(state.Category) || !IsFeatureApplied(state.Category, ModFeature.AttackMovement))
                return false;
            if (state.AttackInstance != null && !IsMeleeOrAreaAttackInstance(state.AttackInstance))
                return false;

            category = state.Category;
            role = state.Role;
            LungeApplicationMode mode;
            // Settings are chosen by priority: a jump lunge, then a roll lunge, then a running
            // lunge, else the category config for the role, with the category multiplier clamped
            // to 0..5.
            if (TryGetJumpAttackLungeSettings(character, category, state.AttackInstance, out float jumpMultiplier, out LungeApplicationMode jumpMode))
            {
                multiplier = jumpMultiplier;
                mode = jumpMode;
            }
            else if (TryGetRollAttackLungeSettings(character, category, state.AttackInstance, out float rollMultiplier, out LungeApplicationMode rollMode))
            {
                multiplier = rollMultiplier;
                mode = rollMode;
            }
            else if (TryGetRunningAttackLungeSettings(character, category, state.AttackInstance, out float runningMultiplier, out LungeApplicationMode runningMode))
            {
                multiplier = runningMultiplier;
                mode = runningMode;
            }
            else
            {
                CategoryConfig config = GetConfig(category);
                multiplier = Mathf.Clamp(config.GetLungeDistanceMultiplier(role), 0f, 5f);
                mode = config.GetLungeApplicationMode(role);
            }

            // A BeforeHitbox lunge stops once the attack's hitbox has triggered.
            if (mode == LungeApplicationMode.BeforeHitbox && state.AttackInstance != null && HasAttackFlag(state.AttackInstance, AttackRuntimeFlags.HitboxTriggered))
                return false;

            return true;
        }

        /// <summary>
        /// A staff weapon with a staff-block config forces the override on without checking
        /// IsFeatureApplied. Every other path, including jump, roll and running attacks, ends in
        /// IsFeatureApplied for the resolved category.
        /// </summary>
        private static bool ShouldApplyAttackMovementOverride(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (!IsWeaponFeatureEnabled(category, ModFeature.AttackMovement))
                return false;

            if (attackInstance != null && TryGetAttackWeapon(attackInstance, out ItemDrop.ItemData staffWeapon) && TryGetStaffBlockConfig(staffWeapon, out _))
                return true;
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out _))
                return IsFeatureApplied(category, ModFeature.AttackMovement);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out _))
                return IsFeatureApplied(category, ModFeature.AttackMovement);
            if (attackInstance != null && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running))
            {
                TryGetRunningAttackConfig(category, out _);
                return IsFeatureApplied(category, ModFeature.AttackMovement);
            }
            return IsFeatureApplied(category, ModFeature.AttackMovement);
        }

        /// <summary>
        /// Later sources override earlier ones: category value for the role, then staff-block, then
        /// jump, then roll, or running if no roll config applies. So an attack flagged both Jump
        /// and Roll with a roll config takes the roll value. The result is clamped to 0..5 and then
        /// scaled by SpecialAttackFactor of the special-attack globals' Movement entry, or null
        /// when no globals exist.
        /// </summary>
        private static float GetConfiguredAttackMovementValue(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            float value = GetConfig(category).GetAttackMovementModifier(role);
            if (attackInstance != null
                && TryGetAttackWeapon(attackInstance, out ItemDrop.ItemData weapon)
                && TryGetStaffBlockConfig(weapon, out StaffBlockConfig block))
            {
                value = block.AttackMovementModifier.Value;
            }
            if (attackInstance != null
                && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump)
                && TryGetJumpAttackConfig(category, out JumpAttackConfig jumpConfig))
            {
                value = jumpConfig.MovementSpeedMultiplier.Value;
            }
            if (attackInstance != null
                && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll)
                && TryGetRollAttackConfig(category, out RollAttackConfig rollConfig))
            {
                value = rollConfig.MovementSpeedMultiplier.Value;
            }
            else if (attackInstance != null
                && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running)
                && TryGetRunningAttackConfig(category, out RunningAttackConfig runningConfig))
            {
                value = runningConfig.MovementSpeedMultiplier.Value;
            }
            return Mathf.Clamp(value, 0f, 5f) * SpecialAttackFactor(GetSpecialAttackGlobals(attackInstance)?.Movement, 0f);
        }

        /// <summary>
        /// No config entry means a neutral multiplier of 1, and a configured value is clamped to
        /// 0..10.
        /// </summary>
        private static float GetGlobalAttackMovementStackMultiplier()
        {
            if (GlobalAttackMovementMultiplier == null)
                return 1f;

            return Mathf.Clamp(GlobalAttackMovementMultiplier.Value, 0f, 10f);
        }

        /// <summary>
        /// Unlike ResolveAttackMovementResult, this ignores the native value. For example a
        /// configured 2 times a global 3 gives 6, clamped to 5.
        /// </summary>
        private static float GetEffectiveAttackMovementModifier(object attackInstance, WeaponCategory category, AttackRole role)
        {
            float effective = GetConfiguredAttackMovementValue(attackInstance, category, role)
                * GetGlobalAttackMovementStackMultiplier();
            return Mathf.Clamp(effective, 0f, 5f);
        }

        /// <summary>
        /// Only SledgeAlt Secondary adds its configured value to the native one. A running, jump or
        /// roll flag switches it back to the other modes.
        /// </summary>
        private static bool UsesAdditiveAttackMovementFactor(object attackInstance, WeaponCategory category, AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            if (category != WeaponCategory.SledgeAlt || role != AttackRole.Secondary)
                return false;
            if (attackInstance != null && HasAttackFlag(attackInstance,
                AttackRuntimeFlags.Running | AttackRuntimeFlags.Jump | AttackRuntimeFlags.Roll))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Combines the native movement factor with config in one of three ways, always clamped to
        /// 0..5. Additive: native 0.3 plus configured 0.5 is 0.8, times global 2 gives 1.6.
        /// Base-factor mode ignores the native value and returns configured times global. Otherwise
        /// it multiplies native, or the stored dual-dagger baseline, by configured and global, so
        /// baseline 1.2 times 1 times 1 gives 1.2.
        /// </summary>
        private static float ResolveAttackMovementResult(
            float nativeResult,
            object attackInstance,
            WeaponCategory category,
            AttackRole role)
        {
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            float configured = GetConfiguredAttackMovementValue(attackInstance, category, role);
            float globalMultiplier = GetGlobalAttackMovementStackMultiplier();
            if (UsesAdditiveAttackMovementFactor(attackInstance, category, role))
                return Mathf.Clamp((nativeResult + configured) * globalMultiplier, 0f, 5f);
            if (UsesConfiguredAttackMovementBaseFactor(attackInstance, category, role))
                return Mathf.Clamp(configured * globalMultiplier, 0f, 5f);
            nativeResult = GetSdwAttackMovementBase(nativeResult, attackInstance, category, role);
            return Mathf.Clamp(nativeResult * configured * globalMultiplier, 0f, 5f);
        }

        /// <summary>
        /// BeforeHitbox is active until the first hitbox trigger. DuringHitbox is active only while
        /// a hitbox event runs. AfterHitbox is active once triggered and no event is running. Any
        /// other mode is always active.
        /// </summary>
        private static bool IsAttackMovementPhaseActive(AttackMovementApplicationMode mode, bool hitboxTriggered, bool hitboxInProgress)
        {
            switch (mode)
            {
                case AttackMovementApplicationMode.BeforeHitbox:
                    return !hitboxTriggered;
                case AttackMovementApplicationMode.DuringHitbox:
                    return hitboxInProgress;
                case AttackMovementApplicationMode.AfterHitbox:
                    return hitboxTriggered && !hitboxInProgress;
                default:
                    return true;
            }
        }
    }
}
