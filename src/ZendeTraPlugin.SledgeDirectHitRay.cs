/*
 * Gives an alternate sledge moveset the secondary attack of a two-handed axe and resolves its hits
 * with a custom ray sweep. A template attack is found once from the item database and copied field
 * by field into the live attack through a cached reflection plan; a separate check later confirms
 * the copied animation and attack type have not drifted. A postfix and a refresh helper switch
 * eligible humanoids to the axe animation state. The hit path opens a weapon-effect scope and a
 * reach context, commits stamina, sweeps rays to collect targets, and then applies damage nearest
 * first. Both scopes are closed in a finally block.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the cached template at once when there is one. Otherwise it searches only once:
        /// the two named prefabs are tried in order, and then every item classified as a two-handed
        /// axe whose secondary attack has a non-blank animation. A null ObjectDB returns false
        /// without setting the attempted flag, so a later call can still search once the database
        /// exists.
        /// </summary>
        private static bool TryGetTwoHandedAxeSecondaryAttackTemplate(out Attack attack)
        {
            attack = null;
            if (CachedTwoHandedAxeSecondaryAttackTemplate != null)
            {
                attack = CachedTwoHandedAxeSecondaryAttackTemplate;
                return true;
            }

            if (TwoHandedAxeSecondaryAttackTemplateLookupAttempted || ObjectDB.instance == null)
            {
                return false;
            }

            // The flag is set before the search starts. If the search finds nothing, later calls
            // return false straight away instead of scanning the item list again.
            TwoHandedAxeSecondaryAttackTemplateLookupAttempted = true;
            string[] preferredPrefabNames = new string[]
            {
                "BattleaxeCrystal",
                "Battleaxe"
            };
            for (int i = 0; i < preferredPrefabNames.Length; i++)
            {
                // The extra null check keeps a helper that reports success with a null attack from
                // being cached.
                if (TryGetSecondaryAttackFromItemPrefab(preferredPrefabNames[i], out attack) && attack != null)
                {
                    CachedTwoHandedAxeSecondaryAttackTemplate = attack;
                    return true;
                }
            }

            // Any exception during the scan ends the lookup with false. The attempted flag stays
            // set, so this method does not retry.
            try
            {
                for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
                {
                    GameObject prefab = ObjectDB.instance.m_items[i];
                    if (prefab == null)
                    {
                        continue;
                    }

                    ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                    ItemDrop.ItemData itemData = itemDrop != null ? itemDrop.m_itemData : null;
                    if (itemData?.m_shared == null)
                    {
                        continue;
                    }

                    if (ClassifyWeapon(itemData) != WeaponCategory.TwoHandedAxe)
                    {
                        continue;
                    }

                    Attack candidate = itemData.m_shared.m_secondaryAttack;
                    // Candidates with a blank animation are skipped because normalization later
                    // rejects a template that has none.
                    string animation = candidate != null ? (GetFieldValue<string>(candidate, "m_attackAnimation") ?? string.Empty) : string.Empty;
                    if (candidate != null && !string.IsNullOrWhiteSpace(animation))
                    {
                        attack = candidate;
                        CachedTwoHandedAxeSecondaryAttackTemplate = candidate;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Builds and caches the list of (target, source) field pairs for one pair of types. It
        /// walks the target type and each base type with DeclaredOnly, so every field is visited at
        /// the level that declares it. Readonly and const fields are skipped. A pair is kept only
        /// when the source type has a field of the same name and exactly the same type. For Attack
        /// copied to Attack, every writable instance field is matched.
        /// </summary>
        private static ValueTuple<FieldInfo, FieldInfo>[] GetAttackFieldCopyPlan(Type targetType, Type sourceType)
        {
            if (AttackFieldCopyPlans.TryGetValue(new ValueTuple<Type, Type>(targetType, sourceType), out ValueTuple<FieldInfo, FieldInfo>[] cachedPlan))
            {
                return cachedPlan;
            }

            List<ValueTuple<FieldInfo, FieldInfo>> plan = new List<ValueTuple<FieldInfo, FieldInfo>>();
            for (Type current = targetType; current != null; current = current.BaseType)
            {
                FieldInfo[] fields = current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo targetField = fields[i];
                    if (targetField.IsInitOnly || targetField.IsLiteral)
                    {
                        continue;
                    }

                    FieldInfo sourceField = GetCachedField(sourceType, targetField.Name);
                    if (sourceField == null || sourceField.FieldType != targetField.FieldType)
                    {
                        continue;
                    }

                    plan.Add(new ValueTuple<FieldInfo, FieldInfo>(targetField, sourceField));
                }
            }

            cachedPlan = plan.ToArray();
            // An empty plan is stored too, so later calls for the same type pair skip reflection
            // even when nothing matched.
            AttackFieldCopyPlans[new ValueTuple<Type, Type>(targetType, sourceType)] = cachedPlan;
            return cachedPlan;
        }

        /// <summary>
        /// Runs the copy plan. A field whose SetValue throws is skipped, and the rest are still
        /// copied. The result is true if at least one field was written. Reference-typed fields are
        /// assigned, not cloned, so afterwards the target shares those objects with the template.
        /// </summary>
        private static bool TryCopyAttackFields(object targetAttack, object sourceAttack)
        {
            if (targetAttack == null || sourceAttack == null)
            {
                return false;
            }

            bool copiedAnyField = false;
            ValueTuple<FieldInfo, FieldInfo>[] plan = GetAttackFieldCopyPlan(targetAttack.GetType(), sourceAttack.GetType());
            for (int i = 0; i < plan.Length; i++)
            {
                FieldInfo targetField = plan[i].Item1;
                FieldInfo sourceField = plan[i].Item2;

                try
                {
                    targetField.SetValue(targetAttack, sourceField.GetValue(sourceAttack));
                    copiedAnyField = true;
                }
                catch
                {
                }
            }

            return copiedAnyField;
        }

        /// <summary>
        /// Overwrites the given attack with the template's fields and then reads them back to
        /// confirm the result. The template is checked first: it must exist, have a non-blank
        /// animation and not be an Area attack. After the copy, the animation must match exactly
        /// (ordinal) and the type must match ignoring case and must not be Area. Each failure sets
        /// a readable reason string and returns false.
        /// </summary>
        private static bool TryNormalizeAlternateSledgeSecondaryAttack(object attackInstance, out string failureReason)
        {
            failureReason = string.Empty;
            if (attackInstance == null)
            {
                failureReason = "attack instance was null";
                return false;
            }

            if (!TryGetTwoHandedAxeSecondaryAttackTemplate(out Attack sourceAttack) || sourceAttack == null)
            {
                failureReason = "two-handed-axe secondary template was unavailable";
                return false;
            }

            string expectedAnimation = GetFieldValue<string>(sourceAttack, "m_attackAnimation") ?? string.Empty;
            // The attack type is read as a raw object and turned into its enum name, so every type
            // comparison below works on strings.
            string expectedAttackType = GetFieldValueRaw(sourceAttack, "m_attackType")?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(expectedAnimation))
            {
                failureReason = "two-handed-axe secondary template had no attack animation";
                return false;
            }

            // Area is rejected before copying, so the live attack is never overwritten by a
            // template of that type.
            if (string.Equals(expectedAttackType, nameof(Attack.AttackType.Area), StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "resolved two-handed-axe secondary template was unexpectedly an Area attack";
                return false;
            }

            // The copy happens before the read-back checks. If a check below fails, the attack
            // keeps whatever fields were already copied.
            bool copiedFields = TryCopyAttackFields(attackInstance, sourceAttack);
            if (!copiedFields)
            {
                failureReason = "no compatible Attack fields could be copied from the two-handed-axe secondary template";
                return false;
            }

            string actualAnimation = GetFieldValue<string>(attackInstance, "m_attackAnimation") ?? string.Empty;
            string actualAttackType = GetFieldValueRaw(attackInstance, "m_attackType")?.ToString() ?? string.Empty;
            if (!string.Equals(actualAnimation, expectedAnimation, StringComparison.Ordinal))
            {
                failureReason = "normalized animation mismatch: expected '" + expectedAnimation + "', got '" + actualAnimation + "'";
                return false;
            }

            if (string.Equals(actualAttackType, nameof(Attack.AttackType.Area), StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "normalized attack still had AttackType.Area";
                return false;
            }

            if (!string.Equals(actualAttackType, expectedAttackType, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "normalized attack type mismatch: expected '" + expectedAttackType + "', got '" + actualAttackType + "'";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the same comparisons as normalization but copies nothing. It only reports whether
        /// the live attack still carries the template's animation and non-Area type. All four
        /// values are read before the template itself is validated, and each kind of mismatch gets
        /// its own reason text.
        /// </summary>
        private static bool TryValidateAlternateSledgeSecondaryAttack(object attackInstance, out string failureReason)
        {
            failureReason = string.Empty;
            if (attackInstance == null)
            {
                failureReason = "attack instance was null";
                return false;
            }

            if (!TryGetTwoHandedAxeSecondaryAttackTemplate(out Attack expectedAttack) || expectedAttack == null)
            {
                failureReason = "two-handed-axe secondary template was unavailable";
                return false;
            }

            string expectedAnimation = GetFieldValue<string>(expectedAttack, "m_attackAnimation") ?? string.Empty;
            string expectedAttackType = GetFieldValueRaw(expectedAttack, "m_attackType")?.ToString() ?? string.Empty;
            string actualAnimation = GetFieldValue<string>(attackInstance, "m_attackAnimation") ?? string.Empty;
            string actualAttackType = GetFieldValueRaw(attackInstance, "m_attackType")?.ToString() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(expectedAnimation) ||
                string.Equals(expectedAttackType, nameof(Attack.AttackType.Area), StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "invalid two-handed-axe secondary template: animation='" + expectedAnimation + "', type='" + expectedAttackType + "'";
                return false;
            }

            if (!string.Equals(actualAnimation, expectedAnimation, StringComparison.Ordinal))
            {
                failureReason = "animation drifted before hitbox: expected '" + expectedAnimation + "', got '" + actualAnimation + "'";
                return false;
            }

            if (string.Equals(actualAttackType, nameof(Attack.AttackType.Area), StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "attack type drifted to Area before hitbox";
                return false;
            }

            if (!string.Equals(actualAttackType, expectedAttackType, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "attack type drifted before hitbox: expected '" + expectedAttackType + "', got '" + actualAttackType + "'";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Produces a one-line summary of an attack for debug logs. The hash comes from
        /// RuntimeHelpers.GetHashCode, an identity hash, so lines logged for the same instance can
        /// be matched. Floats are formatted with the invariant culture. If any field read throws,
        /// for example the chain-level accessor, a shorter line with the hash and the exception
        /// type name is returned instead.
        /// </summary>
        private static string DescribeAttackForSledgeDebug(object attackInstance)
        {
            if (attackInstance == null)
            {
                return "<null attack>";
            }

            Attack attackData = attackInstance as Attack;
            if (attackData == null)
            {
                return "<unexpected attack type " + attackInstance.GetType().Name + ">";
            }

            try
            {
                string animation = attackData.m_attackAnimation ?? string.Empty;
                string attackType = attackData.m_attackType.ToString();
                int currentChainLevel = AttackCurrentChainLevelRef(attackData);
                int configuredChainLevelCount = attackData.m_attackChainLevels;
                float attackRange = attackData.m_attackRange;
                float attackRayWidth = attackData.m_attackRayWidth;
                bool hasTriggerEffect = attackData.m_triggerEffect != null;
                bool hasHitEffect = attackData.m_hitEffect != null;
                bool hasSpawnOnTrigger = attackData.m_spawnOnTrigger != null;
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "hash={0}, animation='{1}', type={2}, chain={3}/{4}, range={5}, rayWidth={6}, triggerEffect={7}, hitEffect={8}, spawnOnTrigger={9}",
                    RuntimeHelpers.GetHashCode(attackData),
                    animation,
                    attackType,
                    currentChainLevel,
                    configuredChainLevelCount,
                    attackRange.ToString(CultureInfo.InvariantCulture),
                    attackRayWidth.ToString(CultureInfo.InvariantCulture),
                    hasTriggerEffect,
                    hasHitEffect,
                    hasSpawnOnTrigger);
            }
            catch (Exception ex)
            {
                return string.Format(CultureInfo.InvariantCulture, "hash={0}, describeFailed={1}", RuntimeHelpers.GetHashCode(attackData), ex.GetType().Name);
            }
        }

        /// <summary>
        /// Uses the Harmony __instance convention. It does nothing unless the mod is active and the
        /// humanoid follows player combat rules. When the sledge alternate moveset is active for
        /// the current weapon, the axe state is forced and the spear stance step is skipped.
        /// Otherwise the spear stance handling runs.
        /// </summary>
        public static void HumanoidSetupAnimationStatePostfix(object __instance)
        {
            if (!ModActive || !(__instance is Humanoid humanoid) || !UsesPlayerCombatRules(humanoid))
            {
                return;
            }

            ItemDrop.ItemData weapon = GetCurrentWeapon(humanoid);
            if (IsSledgeAlternateMovesetActiveForWeapon(weapon))
            {
                SetSledgeAnimationState(humanoid, weapon, true);
                return;
            }

            ApplySpearAlternateStance(humanoid, weapon);
        }

        private static void SetSledgeAnimationState(Humanoid player, ItemDrop.ItemData weapon, bool useAlternateState)
        {
            if (player == null)
            {
                return;
            }

            // With the alternate state, the result is always TwoHandedAxe. Otherwise it is the
            // weapon's own state, or TwoHandedClub when the weapon or its shared data is null.
            ItemDrop.ItemData.AnimationState desiredState = useAlternateState
                ? ItemDrop.ItemData.AnimationState.TwoHandedAxe
                : (weapon?.m_shared != null ? weapon.m_shared.m_animationState : ItemDrop.ItemData.AnimationState.TwoHandedClub);

            try
            {
                // The method is looked up on the runtime type and invoked by reflection. A missing
                // method yields null and nothing happens, and exceptions are swallowed.
                GetCachedMethod(player.GetType(), "SetAnimationState", new[] { typeof(ItemDrop.ItemData.AnimationState) })?.Invoke(player, new object[] { desiredState });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls the game's SetupAnimationState again for each player holding a sledge that is
        /// eligible for the alternate moveset, so the state can be chosen anew. The player list is
        /// copied to an array first, so the loop does not run over the live collection while
        /// invoking.
        /// </summary>
        private static void RefreshSledgeAnimationStates()
        {
            Player[] players = Player.GetAllPlayers().ToArray();
            for (int i = 0; i < players.Length; i++)
            {
                Player player = players[i];
                if (player == null || !IsSledgeEligibleForAlternateMoveset(GetCurrentWeapon(player)))
                {
                    continue;
                }

                try
                {
                    GetCachedMethod(typeof(Humanoid), "SetupAnimationState", Type.EmptyTypes)?.Invoke(player, null);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Aim direction is chosen in priority order: the listed combatant's look direction, then
        /// the transform's forward vector, then world forward. Each of the first two is used only
        /// when its squared length is above 0.0001, that is, when the vector is longer than 0.01.
        /// </summary>
        private static Vector3 GetCharacterAimDirection(Character character, Vector3 originPosition)
        {
            if (TryGetPlayerCombatant(character, out Character listedCharacter))
            {
                try
                {
                    Vector3 lookDir = listedCharacter.GetLookDir();
                    if (lookDir.sqrMagnitude > 0.0001f)
                    {
                        return lookDir.normalized;
                    }
                }
                catch
                {
                }
            }

            try
            {
                Vector3 forward = character.transform.forward;
                if (forward.sqrMagnitude > 0.0001f)
                {
                    return forward.normalized;
                }
            }
            catch
            {
            }

            return Vector3.forward;
        }

        /// <summary>
        /// Returns a printable name for log lines and does not let an exception from reading the
        /// name escape.
        /// </summary>
        private static string SafeObjectName(GameObject go)
        {
            if (go == null)
            {
                return "<null>";
            }

            try
            {
                return string.IsNullOrWhiteSpace(go.name) ? "<unnamed>" : go.name;
            }
            catch
            {
                return "<object>";
            }
        }

        /// <summary>
        /// Enables the sledge trace when its own debug switch is on, or when both verbose logging
        /// and general debug logging are on.
        /// </summary>
        private static bool DebugSledgeAlternate()
        {
            return Debug(DebugSledgeAlternateMoveset) ||
                   (VerboseDebugLogging != null && VerboseDebugLogging.Value && DebugLogging != null && DebugLogging.Value);
        }

        /// <summary>
        /// A hit counts as ground only if it is on terrain and faces upward enough. It is terrain
        /// when a Heightmap is found in the parents of the object or of its collider, or when the
        /// layer is named terrain. The normal's y value must be at least 0.5, which means a slope
        /// of no more than 60 degrees. A 45 degree slope (y ≈ 0.71) counts as ground; a 70 degree
        /// face (y ≈ 0.34) does not.
        /// </summary>
        private static bool IsGroundTerrainMeleeHit(GameObject go, Collider collider, Vector3 hitNormal)
        {
            GameObject colliderGo = collider != null ? collider.gameObject : null;
            bool isTerrain = go != null && go.GetComponentInParent<Heightmap>() != null ||
                             colliderGo != null && colliderGo.GetComponentInParent<Heightmap>() != null;
            if (!isTerrain)
            {
                // The collider's layer is preferred over the resolved object's layer. The value -1
                // means neither is available and gives an empty name.
                int layer = colliderGo != null ? colliderGo.layer : go != null ? go.layer : -1;
                string layerName = layer >= 0 ? LayerMask.LayerToName(layer) : string.Empty;
                isTerrain = layerName.Equals("terrain", StringComparison.OrdinalIgnoreCase);
            }

            return isTerrain && hitNormal.y >= 0.5f;
        }

        /// <summary>
        /// Checks run in this order: with both inputs null the hit is treated as a wall; any
        /// Character in the parents means the hit is not a wall, so creatures never block the
        /// sweep. A Heightmap, Piece or WearNTear in the parents means a wall. After that, the
        /// layer names terrain, piece, piece_nonsolid and static_solid count as walls, and anything
        /// else does not.
        /// </summary>
        private static bool IsWallLikeMeleeHit(GameObject go, Collider collider = null)
        {
            if (go == null && collider == null)
            {
                return true;
            }

            GameObject colliderGo = collider != null ? collider.gameObject : null;

            if ((go != null && go.GetComponentInParent<Character>() != null) ||
                (colliderGo != null && colliderGo.GetComponentInParent<Character>() != null))
            {
                return false;
            }

            if ((go != null && (go.GetComponentInParent<Heightmap>() != null ||
                                go.GetComponentInParent<Piece>() != null ||
                                go.GetComponentInParent<WearNTear>() != null)) ||
                (colliderGo != null && (colliderGo.GetComponentInParent<Heightmap>() != null ||
                                        colliderGo.GetComponentInParent<Piece>() != null ||
                                        colliderGo.GetComponentInParent<WearNTear>() != null)))
            {
                return true;
            }

            int layer = colliderGo != null ? colliderGo.layer : go != null ? go.layer : -1;
            string layerName = layer >= 0 ? LayerMask.LayerToName(layer) : string.Empty;

            if (layerName.Equals("terrain", StringComparison.OrdinalIgnoreCase) ||
                layerName.Equals("piece", StringComparison.OrdinalIgnoreCase) ||
                layerName.Equals("piece_nonsolid", StringComparison.OrdinalIgnoreCase) ||
                layerName.Equals("static_solid", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false without touching stamina or either scope when no hit-ray settings apply.
        /// Otherwise the weapon-effect scope is opened and a reach context is pushed at depth 1
        /// before the sweep. Stamina is committed inside the try, and the finally block pops the
        /// context and closes the scope in reverse order, even if the sweep throws.
        /// </summary>
        private static bool TryRunAlternateSledgeDirectHitRay(Attack attackInstance, Character character, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role)
        {
            if (!TryGetAlternateSledgeDirectHitRaySettings(attackInstance, character, weapon, category, role, out float rayHeight, out float radius, out float angle, out float thickness))
            {
                return false;
            }

            WeaponEffectAttackScopeState weaponEffectScope;
            WeaponEffectAttackPatches.WeaponEffectAttackScopePrefix(attackInstance, out weaponEffectScope);
            int reachContextDepth = PushReachCastContext(attackInstance, character, 1);

            try
            {
                CommitSwingStamina(attackInstance);
                return RunAlternateSledgeDirectHitRay(attackInstance, character, weapon, category, role, rayHeight, radius, angle, thickness);
            }
            finally
            {
                // The depth returned by the push is passed back here, so the context stack unwinds
                // to the level it had before this attack.
                PopReachCastContext(reachContextDepth);
                WeaponEffectAttackPatches.WeaponEffectAttackScopeFinalizer(attackInstance, null, weaponEffectScope);
            }
        }

        /// <summary>
        /// Casts a fan of rays or sphere casts to collect targets, then damages them in order of
        /// distance. It returns true whenever it runs, including on a clean miss.
        /// </summary>
        private static bool RunAlternateSledgeDirectHitRay(Attack attackInstance, Character character, ItemDrop.ItemData weapon, WeaponCategory category, AttackRole role, float height, float range, float angle, float thickness)
        {
            Transform originTransform = GetAlternateSledgeAttackOrigin(attackInstance, character);
            Vector3 origin = originTransform.position;
            Vector3 characterForward = character.transform.forward;
            Vector3 baseDirection = characterForward;
            try
            {
                // The lock-on aim may give both yaw and pitch, but x and z are then replaced with
                // the character's forward vector, so only the pitch of the aim is kept. For
                // example, forward (0,0,1) and aim (0.6,0.3,0.74) become (0,0.3,1), which
                // normalizes to about (0,0.29,0.96).
                baseDirection = GetCharacterAimDirection(character, originTransform.position);
                baseDirection = ResolveLockOnAim(baseDirection, attackInstance, originTransform.position, false);
                baseDirection.x = characterForward.x;
                baseDirection.z = characterForward.z;
                baseDirection.Normalize();
            }
            catch
            {
                baseDirection = characterForward;
            }

            // If replacing x and z leaves a near-zero vector, or an exception fell back already,
            // the flat forward vector is used.
            if (baseDirection.sqrMagnitude < 0.0001f)
            {
                baseDirection = characterForward;
            }

            // Limits the ray to at most 60 degrees from the character's forward vector. The
            // magnitude allowance of 10 is large enough that it never limits a unit vector, so an
            // 80 degree pitch becomes 60.
            Vector3 rayDirection = Vector3.RotateTowards(characterForward, baseDirection, 60f * Mathf.Deg2Rad, 10f);
            // The direction is stored in local space so each yaw step can rotate it about the
            // character's own up axis.
            Vector3 localRayDirection = character.transform.InverseTransformDirection(rayDirection);
            // The sideways shift is the attack offset times a multiplier clamped to the range 0 to
            // 20, applied along the character's right vector. An offset of 0.5 with a multiplier
            // of 2 moves the ray origin 1 m to the right.
            float effectiveOffsetMultiplier = Mathf.Clamp(
                GetEffectiveAttackOffsetMultiplier(attackInstance, category, role),
                0f,
                20f);
            float baseAttackOffsetMeters = attackInstance.m_attackOffset;
            Vector3 rayOrigin = origin + Vector3.up * height + character.transform.right * (baseAttackOffsetMeters * effectiveOffsetMultiplier);
            // The sweep steps 4 degrees at a time from -half to +half. An angle of 30 gives yaws
            // -15, -11, -7, -3, 1, 5, 9, 13, which is eight rays, and +15 itself is not reached.
            // An angle of 0 or less gives a single ray at yaw 0.
            float halfAngle = Mathf.Max(0f, angle) * 0.5f;
            const float step = 4f;

            FillReachDirectRayContext(attackInstance, character, rayOrigin, rayDirection, angle, range, thickness);

            int attackMask = GetAlternateSledgeAttackMask(attackInstance);
            // When the multi-target feature is not applied, each flag falls back to the attack's
            // own fields instead of the configured values.
            bool multiTargetFeatureApplied = IsFeatureApplied(WeaponCategory.Sledge, ModFeature.MultiTargetPenalty);
            AttackMultiTargetDamagePenaltyMode effectiveMultiTargetDamagePenaltyMode = multiTargetFeatureApplied
                ? GetEffectiveMultiTargetDamagePenaltyMode(attackInstance, category, role)
                : attackInstance.m_lowerDamagePerHit ? AttackMultiTargetDamagePenaltyMode.Enabled : AttackMultiTargetDamagePenaltyMode.Disabled;
            bool hitThroughTargets = multiTargetFeatureApplied ? GetEffectiveAttackHitThroughTargetsEnabled(attackInstance, category, role) : attackInstance.m_hitThroughWalls;
            bool hitThroughWalls = multiTargetFeatureApplied ? GetEffectiveAttackHitThroughWallsEnabled(attackInstance, category, role) : attackInstance.m_hitThroughWalls;
            bool multiHit = multiTargetFeatureApplied ? GetEffectiveAttackMultiHitEnabled(attackInstance, category, role) : attackInstance.m_multiHit;
            List<DirectSledgeHitPoint> hitPoints = new List<DirectSledgeHitPoint>();
            // The set of added targets is shared across all rays, so each object is collected at
            // most once. Its hit point comes from the first ray in sweep order that reaches it.
            HashSet<GameObject> addedTargets = new HashSet<GameObject>();

            for (float yaw = -halfAngle; yaw <= halfAngle; yaw += step)
            {
                Quaternion yawRotation = Quaternion.Euler(0f, -yaw, 0f);
                Vector3 direction = character.transform.TransformDirection(yawRotation * localRayDirection);
                if (direction.sqrMagnitude < 0.0001f)
                {
                    continue;
                }

                direction.Normalize();
                RaycastHit[] hits;
                // A sphere cast is shortened by its radius so the sphere's far edge ends at the
                // range. A range of 3 with a thickness of 0.5 casts 2.5. A plain raycast uses the
                // full range.
                float castDistance = Mathf.Max(0f, range - Mathf.Max(0f, thickness));
                try
                {
                    hits = thickness > 0f
                        ? Physics.SphereCastAll(rayOrigin, thickness, direction, castDistance, attackMask, QueryTriggerInteraction.Ignore)
                        : Physics.RaycastAll(rayOrigin, direction, range, attackMask, QueryTriggerInteraction.Ignore);
                }
                catch
                {
                    continue;
                }

                // Hits are sorted nearest first because the blocking and first-target rules below
                // depend on the order in which hits are met.
                System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit hit = hits[i];
                    if (hit.collider == null || hit.collider.gameObject == character.gameObject)
                    {
                        continue;
                    }

                    GameObject go;
                    try
                    {
                        // FindHitObject maps a collider to the object that owns it. If that call
                        // throws, the collider's own GameObject is used.
                        go = Projectile.FindHitObject(hit.collider);
                    }
                    catch
                    {
                        go = hit.collider.gameObject;
                    }

                    if (go == null || go == character.gameObject)
                    {
                        continue;
                    }

                    // An upward-facing ground hit is never a blocker, so a ray that grazes the
                    // floor keeps going past it.
                    bool isWallLikeHit = !IsGroundTerrainMeleeHit(go, hit.collider, hit.normal) &&
                                         IsWallLikeMeleeHit(go, hit.collider);
                    bool validTarget = IsValidAlternateSledgeDirectHitTarget(character, weapon, go);
                    if (validTarget && !addedTargets.Contains(go))
                    {
                        Vector3 hitPoint = hit.point;
                        // A zero point, which Unity reports for colliders that already overlap the
                        // sphere at the start, is replaced by the closest point to the ray origin.
                        // If that call fails, a point along the ray at the hit distance is used
                        // instead.
                        if (hitPoint == Vector3.zero)
                        {
                            try
                            {
                                hitPoint = hit.collider.ClosestPoint(rayOrigin);
                            }
                            catch
                            {
                                hitPoint = rayOrigin + direction * Mathf.Min(range, Mathf.Max(0f, hit.distance));
                            }
                        }

                        hitPoints.Add(new DirectSledgeHitPoint
                        {
                            Go = go,
                            Collider = hit.collider,
                            Point = hitPoint,
                            Distance = hit.distance
                        });
                        addedTargets.Add(go);
                    }

                    // A wall-like hit ends this ray unless hits through walls are allowed. An
                    // object that is both a valid target and wall-like, such as a building piece,
                    // is collected first and then blocks the ray.
                    if (isWallLikeHit)
                    {
                        if (DebugSledgeAlternate() &&
                            TryBeginDebugLog(
                                "sledge-alt:" + string.Format(
                                    CultureInfo.InvariantCulture,
                                    "ray-blocker:{0}:{1}",
                                    RuntimeHelpers.GetHashCode(attackInstance),
                                    RuntimeHelpers.GetHashCode(hit.collider)),
                                0.05f))
                        {
                            Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                                CultureInfo.InvariantCulture,
                                "Ray hit terrain/building blocker '{0}' at distance={1}; hitThroughWalls={2}. validTarget={3}.",
                                SafeObjectName(go),
                                hit.distance.ToString(CultureInfo.InvariantCulture),
                                hitThroughWalls,
                                validTarget));
                        }

                        if (hitThroughWalls)
                        {
                            continue;
                        }

                        break;
                    }

                    // Without hits through targets, the first valid target stops this ray.
                    if (validTarget && !hitThroughTargets)
                    {
                        break;
                    }
                }
            }

            if (DebugSledgeAlternate() &&
                TryBeginDebugLog("sledge-alt:" + string.Format(CultureInfo.InvariantCulture, "direct-cast-result:{0}", RuntimeHelpers.GetHashCode(attackInstance)), 0.05f))
            {
                Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                    CultureInfo.InvariantCulture,
                    "Direct sledge hit-ray cast complete: role={0}, running={1}, height={2}, range={3}, angle={4}, thickness={5}, hitRayFeature={6}, multiTargetFeature={7}, multiTargetPenalty={8}, hitThroughTargets={9}, hitThroughWalls={10}, multiHit={11}, candidateHitPoints={12}.",
                    role,
                    HasAttackFlag(attackInstance, AttackRuntimeFlags.Running),
                    height.ToString(CultureInfo.InvariantCulture),
                    range.ToString(CultureInfo.InvariantCulture),
                    angle.ToString(CultureInfo.InvariantCulture),
                    thickness.ToString(CultureInfo.InvariantCulture),
                    IsFeatureApplied(WeaponCategory.Sledge, ModFeature.HitRay),
                    multiTargetFeatureApplied,
                    effectiveMultiTargetDamagePenaltyMode,
                    hitThroughTargets,
                    hitThroughWalls,
                    multiHit,
                    hitPoints.Count));
            }

            // On a miss, players gain their miss adrenaline. The method still returns true because
            // the swing was resolved here.
            if (hitPoints.Count == 0)
            {
                try
                {
                    Player missPlayer = character as Player;
                    if (missPlayer != null)
                    {
                        character.AddAdrenaline(missPlayer.m_attackMissAdrenaline);
                    }
                }
                catch
                {
                }
                return true;
            }

            int damagedCount = 0;
            Character alertCharacter = null;
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            float raiseSkillAmount = attackInstance.m_raiseSkillAmount;
            float attackHitNoise = attackInstance.m_attackHitNoise;
            float attackHealthReturnHit = attackInstance.m_attackHealthReturnHit;
            float forceMultiplier = attackInstance.m_forceMultiplier;
            float staggerMultiplier = attackInstance.m_staggerMultiplier;
            // Candidates are taken nearest first, so a single-hit swing damages the closest one.
            // Objects without IDestructible are skipped, are not counted, and do not end a
            // single-hit loop.
            foreach (DirectSledgeHitPoint hit in hitPoints.OrderBy(h => h.Distance))
            {
                IDestructible destructible = hit.Go.GetComponent<IDestructible>();
                if (destructible == null)
                {
                    continue;
                }

                float skillFactor = 1f;
                try
                {
                    skillFactor = character.GetRandomSkillFactor(skill);
                }
                catch
                {
                }
                // The penalty divides the skill factor by the candidate count times a constant. It
                // applies only with multi-hit, the penalty enabled and more than one candidate.
                // The count covers all candidate points, including any later skipped as not
                // destructible.
                if (multiHit && effectiveMultiTargetDamagePenaltyMode == AttackMultiTargetDamagePenaltyMode.Enabled && hitPoints.Count > 1)
                {
                    skillFactor /= hitPoints.Count * AtgeirGripFromButtMeters;
                }

                HitData hitData = new HitData();
                hitData.m_toolTier = (short)weapon.m_shared.m_toolTier;
                hitData.m_skillLevel = character.GetSkillLevel(skill);
                hitData.m_itemLevel = (short)weapon.m_quality;
                hitData.m_itemWorldLevel = (byte)weapon.m_worldLevel;
                hitData.m_pushForce = weapon.m_shared.m_attackForce * skillFactor * forceMultiplier;
                hitData.m_backstabBonus = weapon.m_shared.m_backstabBonus;
                hitData.m_staggerMultiplier = staggerMultiplier;
                hitData.m_dodgeable = weapon.m_shared.m_dodgeable;
                hitData.m_blockable = weapon.m_shared.m_blockable;
                hitData.m_skill = skill;
                hitData.m_skillRaiseAmount = raiseSkillAmount;
                hitData.m_damage = weapon.GetDamage();
                hitData.m_point = hit.Point;
                // The hit direction runs from the ray origin to the hit point. It falls back to
                // the character's forward vector when the two points coincide.
                hitData.m_dir = (hit.Point - rayOrigin).sqrMagnitude > 0.0001f ? (hit.Point - rayOrigin).normalized : character.transform.forward;
                hitData.m_hitCollider = hit.Collider;
                hitData.SetAttacker(character);
                hitData.m_hitType = UsesPlayerCombatRules(character) ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
                hitData.m_healthReturn = attackHealthReturnHit;
                ApplyDirectSledgeNativeHitFields(attackInstance, weapon, hitData);

                // Damage is modified by the attack and then by the status-effect manager before it
                // is applied, and on-hit spawns and hit effects are created before the damage
                // call.
                TryInvokeAttackModifyDamage(attackInstance, hitData, skillFactor);
                TryInvokeAttackSpawnOnHit(attackInstance, hit.Go);
                ZDOID attackerZDOID = character.GetZDOID();
                try
                {
                    weapon.m_shared.m_hitEffect.Create(hit.Point, Quaternion.identity, null, 1f, -1, attackerZDOID);
                }
                catch
                {
                }
                TryCreateAttackEffectList(attackInstance, "m_hitEffect", hit.Point, Quaternion.identity, null, attackerZDOID);

                // With several targets hit, the last character damaged, which is the farthest one
                // because of the nearest-first order, becomes the source for skill and adrenaline
                // bonuses.
                Character target = destructible as Character;
                if (target != null)
                {
                    alertCharacter = target;
                }

                character.GetSEMan().ModifyAttack(skill, ref hitData);
                DamageWithWeaponEffects(destructible, hitData, attackInstance);

                damagedCount++;
                // Health return is applied once for each character damaged, not once per swing.
                if (attackHealthReturnHit > 0f && target != null)
                {
                    try
                    {
                        character.Heal(attackHealthReturnHit, true);
                    }
                    catch
                    {
                    }
                }

                if (attackInstance.m_attackEitrAdd > 0f && target != null)
                {
                    character.AddEitr(attackInstance.m_attackEitrAdd);
                }

                if (!multiHit)
                {
                    break;
                }
            }

            if (DebugSledgeAlternate() &&
                TryBeginDebugLog("sledge-alt:" + string.Format(CultureInfo.InvariantCulture, "direct-damage-result:{0}", RuntimeHelpers.GetHashCode(attackInstance)), 0.05f))
            {
                Log.LogInfo("[GCO SledgeAlt] " + string.Format(
                    CultureInfo.InvariantCulture,
                    "Direct sledge hit-ray damage complete: candidateHitPoints={0}, damaged={1}, multiHit={2}.",
                    hitPoints.Count,
                    damagedCount,
                    multiHit));
            }

            // Durability, noise, freeze frame, skill gain and adrenaline are applied once per
            // swing when at least one target was damaged. Each step has its own try, so a failure
            // in one does not skip the others.
            if (damagedCount > 0)
            {
                try
                {
                    if (weapon.m_shared.m_useDurability && character.IsPlayer())
                    {
                        float durabilityMultiplier = GetDurabilityConsumptionMultiplier(weapon, out bool unbreakable);
                        if (!unbreakable && durabilityMultiplier > 0.0001f)
                        {
                            // Durability is clamped at zero. A drain of 1 with a global rate of 1
                            // and a multiplier of 0.5 removes 0.5.
                            weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate * durabilityMultiplier);
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    character.AddNoise(attackHitNoise);
                }
                catch
                {
                }

                try
                {
                    character.FreezeFrame(LockOnSwapRearmSeconds);
                }
                catch
                {
                }

                try
                {
                    // Skill gain is scaled by the bonus constant only when a character was among
                    // the damaged targets, and otherwise uses a factor of 1.
                    character.RaiseSkill(skill, raiseSkillAmount * (alertCharacter != null ? GcoEnabledParryBaseBonus : 1f));
                }
                catch
                {
                }

                try
                {
                    if (alertCharacter != null)
                    {
                        character.AddAdrenaline(attackInstance.m_attackAdrenaline * alertCharacter.m_enemyAdrenalineMultiplier);
                    }
                }
                catch
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Sets native hit fields that the hit builder above does not set. The status effect is
        /// applied when the chance is exactly 1 or when a random roll in [0,1) falls below it; a
        /// hash of 0 means no effect is attached. A chance of 0.25 attaches it on roughly one hit
        /// in four.
        /// </summary>
        private static void ApplyDirectSledgeNativeHitFields(Attack attack, ItemDrop.ItemData weapon, HitData hit)
        {
            ItemDrop.ItemData.SharedData shared = weapon.m_shared;
            float statusChance = ReadWeaponStatusChance(shared, attack);
            hit.m_statusEffectHash = shared.m_attackStatusEffect != null &&
                (statusChance == 1f || UnityEngine.Random.Range(0f, 1f) < statusChance)
                ? shared.m_attackStatusEffect.NameHash()
                : 0;
            hit.m_eitrAdd = attack.m_attackEitrAdd;
            hit.m_variant = shared.m_hitVariant;
        }

        /// <summary>
        /// Uses the attack's GetAttackOrigin, found by reflection on its runtime type, when that
        /// returns a live Transform. If the method is missing, throws or returns null, the
        /// character's own transform is used.
        /// </summary>
        private static Transform GetAlternateSledgeAttackOrigin(object attackInstance, Character character)
        {
            try
            {
                MethodInfo method = GetCachedMethod(attackInstance.GetType(), "GetAttackOrigin");
                if (method?.Invoke(attackInstance, Array.Empty<object>()) is Transform origin && origin != null)
                {
                    return origin;
                }
            }
            catch
            {
            }

            return character.transform;
        }
    }
}
