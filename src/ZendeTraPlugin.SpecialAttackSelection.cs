/*
 * Fits a spear model into the hand from its rendered size, binds and resets the global jump and
 * running attack settings, and decides which moveset a jump or running attack uses. The spear seat
 * is measured from the bounds of active renderers in model space, then turned into a local
 * position and rotation that put the grip at the hand origin. Attack selection runs in gates:
 * enable switches, category config, a pending secondary window and the airborne check. It then
 * either copies the weapon's secondary attack data or forces a primary chain level, writing the
 * chain level and clearing the caller's previous-attack state by ref. The forced level is also
 * recorded on the attack, so ApplyForcedChainPostStart can read it back and reassert both chain
 * levels and the animation trigger. Relocated settings are registered in
 * RelocatedConfigDefinitions while binding, and RemoveRelocatedConfigEntries later walks that map.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns false and leaves the vanilla pose when no active renderer gives geometry or when
        /// the model's z extent is not its longest side. Otherwise the measured model-space box
        /// goes to ComputeSpearSeat.
        /// </summary>
        private static bool TryMeasureSpearSeat(
            Transform model, Vector3 nativePosition, Quaternion nativeRotation,
            float buttwardShiftFraction,
            out Vector3 position, out Quaternion rotation, out bool headAtMinZ)
        {
            // The outs are set to the native pose first, so a false return hands the caller the
            // unchanged vanilla pose.
            position = nativePosition;
            rotation = nativeRotation;
            headAtMinZ = true;
            // Accumulate the model's visible local box corners. This deliberately
            // uses only enabled, visible renderer bounds.
            var min = Vector3.positiveInfinity;
            // Starting min at +infinity and max at -infinity lets the first corner set both
            // bounds.
            var max = Vector3.negativeInfinity;
            // This flag is required. With no corners, size is -infinity on every axis, neither
            // "less than" test fires, and infinite bounds would reach ComputeSpearSeat.
            var found = false;
            // Passing true also returns renderers on inactive objects, which the next check then
            // drops.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are disabled, forced off or inside an inactive hierarchy would
                // not be seen, so they do not count toward the size.
                if (!renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Bounds bounds;
                // A mesh renderer uses its shared mesh's local bounds and a skinned renderer uses
                // its localBounds. Any other renderer type is skipped.
                if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
                {
                    bounds = filter.sharedMesh.bounds;
                }
                else if (renderer is SkinnedMeshRenderer skinned)
                {
                    bounds = skinned.localBounds;
                }
                else continue;
                // All eight corners keep rotated proportions exact without per-vertex work.
                for (var corner = 0; corner < 8; corner++)
                {
                    // Each of the three low bits of corner picks the sign on one axis. For
                    // example, corner 5 (binary 101) gives (+x, -y, +z) times the extents.
                    var extent = Vector3.Scale(bounds.extents, new Vector3((corner & 1) != 0 ? 1f : -1f,
                        (corner & 2) != 0 ? 1f : -1f, (corner & 4) != 0 ? 1f : -1f));
                    // The corner moves from renderer-local space to world space and then into the
                    // model's local space, so child rotation and scale count. The result is an
                    // axis-aligned box in model space.
                    var point = model.InverseTransformPoint(renderer.transform.TransformPoint(bounds.center + extent));
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                    found = true;
                }
            }
            var size = max - min;
            // The z axis must be at least as long as x and y, and ties pass. For example, size
            // (0.1, 0.1, 2) is accepted, while (0.3, 2, 0.3) is rejected as not lying along z.
            if (!found || size.z < size.x || size.z < size.y)
            {
                // No usable non-degenerate geometry; keep the vanilla pose.
                return false;
            }
            // lossyScale.z is used to convert meter constants, and localScale is used to scale the
            // final offset.
            ComputeSpearSeat(min, max, model.lossyScale.z, model.localScale, nativeRotation, buttwardShiftFraction, out position, out rotation, out headAtMinZ);
            return true;
        }

        /// <summary>
        /// Chooses which z end is the head, measures the grip back from the butt end, and places an
        /// anchor at the box's x/y center at that grip depth. It then builds a rotation that lays
        /// the head axis exactly on AtgeirShaftDirectionInHand, and a position that moves the
        /// anchor onto the parent origin.
        /// </summary>
        private static void ComputeSpearSeat(
            Vector3 min, Vector3 max, float lossyScaleZ, Vector3 localScale, Quaternion nativeRotation,
            float buttwardShiftFraction, out Vector3 position, out Quaternion rotation, out bool headAtMinZ)
        {
            // The RH mesh axis toward its head, in the vanilla hand coordinate.
            var headDirection = nativeRotation * Vector3.forward;
            // A dot of zero or more counts as head-at-minimum, so a forward axis perpendicular to
            // the shaft direction also yields true.
            headAtMinZ = Vector3.Dot(headDirection, AtgeirShaftDirectionInHand) >= 0f;
            // Meter constants divided by parent scale belong to the RH root.
            var parentScaleZ = Mathf.Max(0.0001f, Mathf.Abs(lossyScaleZ));
            // Converts meters to model-local units. For example, a lossy z scale of 2 gives 0.5
            // units per meter.
            var parentToMeters = 1f / parentScaleZ;
            // The grip distance from the butt is capped so at least 1.2 m of shaft stays beyond
            // the grip, with a floor of zero. For example, a shaft 2 units long at parentToMeters
            // 1 caps the grip at 0.8.
            var grip = Mathf.Min(AtgeirGripFromButtMeters * parentToMeters, Mathf.Max(0f, max.z - min.z - 1.2f * parentToMeters));
            // This moves the grip toward the butt by a fraction of the full length. For example,
            // 0.1 of 2.0 takes a 0.8 grip to 0.6. It never goes below zero.
            grip = Mathf.Max(0f, grip - (max.z - min.z) * buttwardShiftFraction);
            // Local render anchor and exact RH-hand rotation.
            var gripAlongRightHandZ = headAtMinZ ? max.z - grip : min.z + grip;
            var anchor = new Vector3((min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, gripAlongRightHandZ);
            // SpearTurnAround is multiplied on the right, so it turns the model about its own
            // local axes before the hand rotation applies.
            var nativeRightRotation = nativeRotation * SpearTurnAround;
            // Keep hand roll while making the head axis exact.
            rotation = Quaternion.FromToRotation(
                nativeRightRotation * (headAtMinZ ? Vector3.back : Vector3.forward), AtgeirShaftDirectionInHand)
                * nativeRightRotation;
            // The hand root may be scaled; convert the required root offset to local units.
            position = -(rotation * Vector3.Scale(localScale, anchor));
        }

        /// <summary>
        /// Binds one enable switch and one multiplier per tuning value for a single attack kind.
        /// Keys are built from kind, for example "EnableJumpAttacks" for kind "Jump".
        /// </summary>
        private SpecialAttackGlobalConfig BindSpecialAttackGlobalConfig(string section, string kind)
        {
            SpecialAttackGlobalConfig cfg = new SpecialAttackGlobalConfig();

            cfg.Enabled = BindConfig(
                section,
                "Enable" + kind + "Attacks",
                true,
                "Master switch for GCO " + kind.ToLowerInvariant() + " attacks. Category toggles still apply. " +
                "Disabling this leaves the ordinary attack path available and preserves stored tuning."
            );
            cfg.Damage = BindGlobalAttackMultiplier(section, kind, "Damage", "damage");
            cfg.Stagger = BindGlobalAttackMultiplier(section, kind, "Stagger", "stagger");
            cfg.StaminaRate = BindGlobalAttackMultiplier(section, kind, "StaminaRate", "stamina cost");
            cfg.AnimationSpeed = BindGlobalAttackMultiplier(section, kind, "AnimationSpeed", "attack animation speed");
            cfg.RecoveryAnimationSpeed = BindGlobalAttackMultiplier(section, kind, "RecoveryAnimationSpeed", "recovery animation speed");
            cfg.Movement = BindGlobalAttackMultiplier(section, kind, "Movement", "input movement");
            cfg.Rotation = BindGlobalAttackMultiplier(section, kind, "Rotation", "rotation");
            cfg.KnockbackForce = BindGlobalAttackMultiplier(section, kind, "KnockbackForce", "knockback");
            cfg.HitStopDuration = BindGlobalAttackMultiplier(section, kind, "HitStopDuration", "hit-stop duration");
            // The trailing true marks the PvP variants. How they are bound differs inside
            // BindGlobalAttackMultiplier.
            cfg.PvpDamage = BindGlobalAttackMultiplier(section, kind, "PvpDamage", "PvP damage", true);
            // These remaining PvP multipliers pass true like PvpDamage, while Adrenaline below
            // goes back to the ordinary form.
            cfg.PvpStagger = BindGlobalAttackMultiplier(section, kind, "PvpStagger", "PvP stagger", true);
            cfg.PvpKnockbackForce = BindGlobalAttackMultiplier(section, kind, "PvpKnockbackForce", "PvP knockback", true);
            cfg.PvpHitStopDuration = BindGlobalAttackMultiplier(section, kind, "PvpHitStopDuration", "PvP hit-stop duration", true);
            cfg.Adrenaline = BindGlobalAttackMultiplier(section, kind, "Adrenaline", "adrenaline");
            return cfg;
        }

        /// <summary>
        /// Binds the jump and running global groups, then the lunge, airborne timing, ice and grace
        /// settings. Several of these move values over from older sections through
        /// BindRelocatedConfig.
        /// </summary>
        private void BindSpecialAttackGlobals()
        {
            JumpAttackGlobals = BindSpecialAttackGlobalConfig(JumpAttackSection, "Jump");
            RunningAttackGlobals = BindSpecialAttackGlobalConfig(RunningAttackSection, "Running");

            // A value saved under the same key in "Attack movement and lunge" is carried into the
            // jump section if the new location has none.
            GlobalJumpAttackLungeDistanceMultiplier = BindRelocatedConfig(
                JumpAttackSection,
                "GlobalJumpAttackLungeDistanceMultiplier",
                1.0f,
                "Global jump-attack lunge distance multiplier. Stacks with the category and general " +
                "lunge settings; context-specific native-lunge normalization still takes precedence.",
                "Attack movement and lunge"
            );
            GlobalRunningAttackLungeDistanceMultiplier = BindRelocatedConfig(
                RunningAttackSection,
                "GlobalRunningAttackLungeDistanceMultiplier",
                1.0f,
                "Global running-attack lunge distance multiplier. Stacks with the category and general " +
                "lunge settings; context-specific native-lunge normalization still takes precedence.",
                "Attack movement and lunge"
            );
            // The old location uses a different key, so the oldKey argument maps
            // "AirborneAttackMinimumAirTimeSeconds" in "Player" onto this setting.
            JumpAttackMinimumTimeAfterJumpSeconds = BindRelocatedConfig(
                JumpAttackSection, "MinimumAirborneTimeAfterJumpSeconds",
                0.0f,
                "Minimum elapsed airborne time following a successful native jump or forced launch. " +
                "0 allows an immediate jump attack. Landing ends this interval. This does not queue an attack.",
                "Player",
                oldKey: "AirborneAttackMinimumAirTimeSeconds"
            );
            // This uses plain BindConfig, so no old location is registered and no old value is
            // inherited.
            JumpAttackMinimumTimeWithoutJumpSeconds = BindConfig(
                JumpAttackSection,
                "MinimumAirborneTimeWithoutJumpSeconds",
                1.0f,
                "Minimum continuous airborne time when walking/running off terrain without jumping. " +
                "Used instead of Minimum Airborne Time After Jump Seconds, so tiny floor gaps do not " +
                "select jump attacks. Native ground grace and swimming exclusions still apply."
            );
            BindJumpAttackRestrictionConfig();
            DisableRunningAttacksOnIce = BindRelocatedConfig(
                RunningAttackSection,
                "DisableRunningAttacksOnIce",
                true,
                "Use the ordinary attack path while on native slippery terrain without ice shoes. " +
                "Stored running-attack tuning is preserved.",
                "Attack movement and lunge");
            RunningAttackAirborneGraceSeconds = BindRelocatedConfig(
                RunningAttackSection, "RunningAttackAirborneGraceSeconds",
                0.3f,
                "Maximum physical airborne time that still allows running-attack substitution. " +
                "0 disables airborne running starts. Jump attacks take priority only after their " +
                "applicable airborne gate passes.",
                "Attack movement and lunge");
        }

        // Bind a value in its new section and remember how its old locations (the singular key,
        // its free form and, for older files, the legacy Title Case form) named the same setting.
        private ConfigEntry<T> BindRelocatedConfig<T>(
            string section, string key, T fallback, string description, string oldSection, string oldKey = null)
        {
            // Binds the new entry, registers three spellings of the old key under oldSection as
            // aliases of it, and copies a stored old value only when the new section has no
            // startup value of its own.
            var entry = BindConfig(section, key, fallback, description);
            // With no oldKey, the setting kept its key name and only changed section.
            var relocatedFrom = oldKey ?? key;
            var legacyKeys =
                new[] { PrettyConfigKey(relocatedFrom), relocatedFrom, LegacyTitleConfigKey(relocatedFrom) };
            foreach (var legacyKey in legacyKeys)
            {
                // The indexer overwrites, so if two bindings name the same old location, the later
                // one wins. RemoveRelocatedConfigEntries reads these keys later.
                RelocatedConfigDefinitions[new ConfigDefinition(oldSection, legacyKey)] =
                    entry.Definition;
            }
            // The new location is checked under its stored key, the given key and the Title Case
            // form. Any hit means the new value takes precedence and nothing is inherited. The
            // found value and its detail are discarded.
            if (!TryGetStartupRawConfigValue(section,
                    new[] { entry.Definition.Key, key, LegacyTitleConfigKey(key) }, out _, out _))
            {
                CaptureStartupInheritedConfigValue(entry, oldSection, legacyKeys);
            }
            return entry;
        }

        // Remove each relocation source's saved line once nothing else recognizes it.
        // Reports the number of lines removed.
        private int RemoveRelocatedConfigEntries()
        {
            int removed = 0;
            // Only sources registered by BindRelocatedConfig are visited, so this has an effect
            // only after the binding methods have run.
            foreach (var source in RelocatedConfigDefinitions.Keys)
            {
                removed += RemoveOrphanedConfigEntry(source.Section, source.Key);
            }
            // ResetThisFunctionToVanilla variants are cleared from both the "Player" and
            // "Resources" sections, and the count adds to the total.
            removed += RemoveScopedPresetEntryVariants("Player", "ResetThisFunctionToVanilla");
            removed += RemoveScopedPresetEntryVariants("Resources", "ResetThisFunctionToVanilla");
            removed += RemoveRetiredScopedResetEntries();
            return removed;
        }

        /// <summary>
        /// A missing entry and a NaN or infinite value both mean 1, which is neutral. Other values
        /// are clamped to [minimum, 10]. For example, 25 becomes 10, and -3 with the default
        /// minimum becomes 0.
        /// </summary>
        private static float SpecialAttackFactor(ConfigEntry<float> entry, float minimum = 0.0f)
        {
            float value = entry?.Value ?? 1.0f;
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 1.0f;
            }
            return Mathf.Clamp(value, minimum, 10.0f);
        }

        /// <summary>
        /// Flags are checked in the order Jump, Roll, Running. An attack carrying both the Jump and
        /// Running flags gets the jump globals, and one with none of these flags gets null.
        /// </summary>
        private static SpecialAttackGlobalConfig GetSpecialAttackGlobals(object attack)
        {
            if (attack == null)
            {
                return null;
            }

            if (HasAttackFlag(attack, AttackRuntimeFlags.Jump))
            {
                return JumpAttackGlobals;
            }

            if (HasAttackFlag(attack, AttackRuntimeFlags.Roll))
            {
                return RollAttackGlobals;
            }

            return HasAttackFlag(attack, AttackRuntimeFlags.Running)
                ? RunningAttackGlobals
                : null;
        }

        /// <summary>
        /// The three enable switches and the feather cape toggle take goo, every multiplier goes
        /// back to 1, and the two airborne timings go back to 0 and 1 seconds, the same defaults
        /// used when binding them.
        /// </summary>
        private static void ResetSpecialAttackGlobals(bool goo)
        {
            if (JumpAttackGlobals != null) JumpAttackGlobals.Enabled.Value = goo;
            if (RunningAttackGlobals != null) RunningAttackGlobals.Enabled.Value = goo;
            if (RollAttackGlobals != null) RollAttackGlobals.Enabled.Value = goo;
            // The roll lunge multiplier is reset here. The jump and running lunge multipliers
            // bound above are not changed by this method.
            if (GlobalRollAttackLungeDistanceMultiplier != null)
                GlobalRollAttackLungeDistanceMultiplier.Value = 1.0f;
            foreach (var cfg in new[] { JumpAttackGlobals, RunningAttackGlobals, RollAttackGlobals })
            {
                if (cfg == null) continue;
                cfg.Damage.Value = 1.0f;
                cfg.Stagger.Value = 1.0f;
                cfg.StaminaRate.Value = 1.0f;
                cfg.AnimationSpeed.Value = 1.0f;
                cfg.RecoveryAnimationSpeed.Value = 1.0f;
                cfg.Movement.Value = 1.0f;
                cfg.Rotation.Value = 1.0f;
                cfg.KnockbackForce.Value = 1.0f;
                cfg.HitStopDuration.Value = 1.0f;
                cfg.PvpDamage.Value = 1.0f;
                cfg.PvpStagger.Value = 1.0f;
                cfg.PvpKnockbackForce.Value = 1.0f;
                cfg.PvpHitStopDuration.Value = 1.0f;
                cfg.Adrenaline.Value = 1.0f;
            }
            JumpAttackMinimumTimeAfterJumpSeconds.Value = 0.0f;
            JumpAttackMinimumTimeWithoutJumpSeconds.Value = 1.0f;
            ResetJumpAttackRestrictions(goo);
            DisableJumpAttacksWhileWearingFeatherCape.Value = goo;
        }

        /// <summary>
        /// Returns true only after every gate passes: non-null inputs, unspent allowance, enabled
        /// global and category config without a Feather Cape block, no live pending secondary, and
        /// the airborne gate. It then applies either the secondary data or a forced primary chain
        /// level and tags the attack with the Jump flag.
        /// </summary>
        private static bool TryStartJumpAttack(
            Attack attackInstance,
            ref Attack previousAttack,
            ref float timeSinceLastAttack,
            Humanoid player,
            WeaponCategory category,
            ItemDrop.ItemData weapon)
        {
            if (attackInstance == null || player == null)
            {
                if (ShouldLogDebug("JumpAttacks", "selection-rejected", 0.5f))
                {
                    WriteDebugEvent("JumpAttacks", $"Jump selection rejected for {category}: missing attack or player.");
                }
                return false;
            }

            // A spent allowance is rejected without a debug event.
            if (IsJumpAttackAllowanceSpent(player, weapon))
            {
                return false;
            }

            // When JumpAttackGlobals is null, null == false evaluates false, so missing globals do
            // not block. Only an explicit disabled switch does.
            if (JumpAttackGlobals?.Enabled.Value == false ||
                IsJumpAttackBlockedByFeatherCape(player) ||
                !TryGetJumpAttackConfig(category, out JumpAttackConfig cfg) ||
                !cfg.Enabled.Value)
            {
                if (ShouldLogDebug("JumpAttacks", "disabled-or-cape", 0.5f))
                {
                    WriteDebugEvent("JumpAttacks", $"Jump rejected for {category}: global/local enable, supported category or Feather Cape requirement failed.");
                }
                return false;
            }

            // A pending secondary attack keeps priority until its window ends.
            if (PendingAttackRoles.TryGetValue(player, out var pendingJump) &&
                pendingJump.Role == AttackRole.Secondary &&
                Time.time <= pendingJump.EndTime)
            {
                return false;
            }

            if (!PlayerStartedAttackAirborne(player))
            {
                if (ShouldLogDebug("JumpAttacks", "airborne-gate", 0.5f))
                {
                    WriteDebugEvent("JumpAttacks", $"Jump rejected for {category}: grounded or airborne timing gate not satisfied.");
                }
                return false;
            }

            // Normalizing turns Secondary for SpearAlt, and Primary4 for minimal ranged
            // categories, into the category default before any use.
            JumpAttackUsed used = NormalizeJumpAttackUsed(category, cfg.UsedAttack.Value);
            if (used == JumpAttackUsed.Secondary)
            {
                // A secondary that cannot be copied rejects the jump attack outright instead of
                // falling back to a primary level.
                if (!TryCopySecondaryAttackDataOntoAttackInstance(attackInstance, weapon))
                {
                    return false;
                }

                // The secondary path records no forced chain level, so the jump branch of
                // ApplyForcedChainPostStart does not apply to it.
                SetAttackRole(attackInstance, AttackRole.Secondary);
                AddAttackFlag(attackInstance, AttackRuntimeFlags.Jump);
                if (IsDebugLogChannelEnabled("JumpAttacks") && TryBeginDebugLog($"jump-attack:{player.GetInstanceID()}:{category}", 0.5f))
                {
                    Log.LogInfo($"Jump attack detected for {SafeName(player)} using {category}; using secondary attack moveset.");
                }
                return true;
            }

            int currentChainLevel = attackInstance.m_attackChainLevels;
            // Dual axes with exactly three chain levels cannot reach Primary4 (level 3, since 3 <=
            // 3 fails), so it drops to Primary3 (level 2), which passes.
            if (category == WeaponCategory.DualAxes && used == JumpAttackUsed.Primary4 && currentChainLevel == 3)
            {
                used = JumpAttackUsed.Primary3;
            }

            int forcedChainLevel = JumpAttackUsedToChainLevel(used);

            // Never force downward. If the current weapon does not have the requested attack
            // level, leave the normal attack untouched rather than selecting a lower attack.
            if (forcedChainLevel < 0 || currentChainLevel <= forcedChainLevel)
            {
                return false;
            }

            // previousAttack and timeSinceLastAttack are changed through ref, so the caller's
            // chain-tracking state no longer points at the earlier attack.
            SetForcedPrimaryChainLevel(attackInstance, ref previousAttack, ref timeSinceLastAttack, forcedChainLevel);
            AttackRole selectedRole = RoleForForcedPrimaryChainLevel(forcedChainLevel);
            SetAttackRole(attackInstance, selectedRole);
            // The recorded level is what ApplyForcedChainPostStart later compares against and
            // reapplies.
            SetAttackJumpForcedChainLevel(attackInstance, forcedChainLevel);
            AddAttackFlag(attackInstance, AttackRuntimeFlags.Jump);

            if (IsDebugLogChannelEnabled("JumpAttacks") && TryBeginDebugLog($"jump-attack:{player.GetInstanceID()}:{category}", 0.5f))
            {
                Log.LogInfo($"Jump attack detected for {SafeName(player)} using {category}; using {used}, forcing chain level {forcedChainLevel} (primary chain {forcedChainLevel + 1}).");
            }

            return true;
        }

        /// <summary>
        /// Copies the weapon's secondary attack fields onto the instance. It fails for a null
        /// instance, a null weapon, a null secondary, or a secondary with an empty animation name.
        /// </summary>
        private static bool TryCopySecondaryAttackDataOntoAttackInstance(object attackInstance, ItemDrop.ItemData weapon)
        {
            if (attackInstance == null || weapon == null)
            {
                return false;
            }

            object source = weapon.m_shared.m_secondaryAttack;
            if (source == null)
            {
                return false;
            }

            // Only copy from an actually-populated secondary attack.
            string animationName = GetFieldValue<string>(source, "m_attackAnimation") ?? string.Empty;
            if (string.IsNullOrEmpty(animationName))
            {
                return false;
            }

            // The result depends on the field copy itself, so a partial copy failure is reported
            // to the caller as false.
            return TryCopyAttackFields(attackInstance, source);
        }

        /// <summary>
        /// Maps Primary1 through Primary4 to chain indices 0 through 3. Any other value, Secondary
        /// included, gives -1, which callers treat as a rejection.
        /// </summary>
        private static int JumpAttackUsedToChainLevel(JumpAttackUsed used)
        {
            switch (used)
            {
                case JumpAttackUsed.Primary1:
                    return 0;
                case JumpAttackUsed.Primary2:
                    return 1;
                case JumpAttackUsed.Primary3:
                    return 2;
                case JumpAttackUsed.Primary4:
                    return 3;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Writes the attack's current chain level through the ref accessor. A negative level or a
        /// null attack is ignored and leaves the caller's state unchanged.
        /// </summary>
        private static void SetForcedPrimaryChainLevel(
            Attack attackInstance,
            ref Attack previousAttack,
            ref float timeSinceLastAttack,
            int forcedChainLevel)
        {
            if (attackInstance == null || forcedChainLevel < 0)
            {
                return;
            }

            AttackCurrentChainLevelRef.Invoke(attackInstance) = forcedChainLevel;

            previousAttack = null;
            timeSinceLastAttack = 0f;
        }

        /// <summary>
        /// Reads the forced level recorded by jump, running or roll selection, checked in that
        /// order. If the current chain level already matches it does nothing. Otherwise it rewrites
        /// both chain levels and fires the animation trigger for that step.
        /// </summary>
        private static void ApplyForcedChainPostStart(Attack attackInstance)
        {
            if (attackInstance == null)
            {
                return;
            }

            string mode;
            int forcedChainLevel;
            if (TryGetAttackJumpForcedChainLevel(attackInstance, out forcedChainLevel))
            {
                mode = "jump attack";
            }
            else if (TryGetAttackRunningForcedChainLevel(attackInstance, out forcedChainLevel))
            {
                mode = "running attack";
            }
            else if (TryGetAttackRollForcedChainLevel(attackInstance, out forcedChainLevel))
            {
                mode = "roll attack";
            }
            else
            {
                return;
            }

            if (AttackCurrentChainLevelRef.Invoke(attackInstance) == forcedChainLevel)
            {
                return;
            }

            AttackCurrentChainLevelRef.Invoke(attackInstance) = forcedChainLevel;
            // The next level is forced plus one, so for example forcing 2 makes the chain continue
            // at 3.
            AttackNextChainLevelRef.Invoke(attackInstance) = forcedChainLevel + 1;

            string targetAnimation = attackInstance.m_attackAnimation ?? string.Empty;
            ZSyncAnimation zanim = AttackZAnimRef.Invoke(attackInstance);
            if (zanim != null && !string.IsNullOrEmpty(targetAnimation))
            {
                try
                {
                    // The trigger is the animation name with the level appended, for example
                    // "swing" and level 2 give "swing2". Any exception from the trigger or the log
                    // is ignored, so the attack goes on.
                    zanim.SetTrigger(targetAnimation + forcedChainLevel.ToString());
                    if (Debug(DebugAttackLifecycle) && TryBeginDebugLog($"forced-chain-retrigger:{attackInstance.GetHashCode()}", 0.5f))
                    {
                        Log.LogInfo($"{mode} post-start corrected chain animation to {targetAnimation}{forcedChainLevel}.");
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// All three conditions must hold, and they are checked in order with short-circuiting. If
        /// an earlier one fails, config stays null.
        /// </summary>
        private static bool TryGetRunningAttackConfig(WeaponCategory category, out RunningAttackConfig config)
        {
            config = null;

            return IsWeaponFeatureEnabled(category, ModFeature.RunningAttacks) &&
                IsSdwConfigOverwriteEnabled(category) &&
                RunningAttackConfigs.TryGetValue(category, out config);
        }

        /// <summary>
        /// Applies the running attack choice from the category config. Secondary copies the
        /// weapon's secondary data, and a primary option forces that chain level and records it for
        /// the post-start step. forcedText returns a summary for the caller, and stays empty on
        /// failure.
        /// </summary>
        private static bool TryApplyRunningAttackSelection(
            Attack attackInstance,
            ref Attack previousAttack,
            ref float timeSinceLastAttack,
            WeaponCategory category,
            ItemDrop.ItemData weapon,
            RunningAttackConfig cfg,
            out string forcedText)
        {
            forcedText = "";

            if (attackInstance == null || cfg == null)
            {
                return false;
            }

            RunningAttackUsed used = cfg.UsedAttack.Value;
            // SpearAlt cannot use Secondary, so it falls back to its default, which is Primary2
            // through the default branch.
            if (used == RunningAttackUsed.Secondary && category == WeaponCategory.SpearAlt)
            {
                used = DefaultRunningAttackUsed(category);
            }

            if (used == RunningAttackUsed.Secondary)
            {
                if (!TryCopySecondaryAttackDataOntoAttackInstance(attackInstance, weapon))
                {
                    return false;
                }

                SetAttackRole(attackInstance, AttackRole.Secondary);
                forcedText = "using secondary attack moveset";
                if (ShouldLogDebug("RunningAttacks", "selection", 0.5f))
                {
                    WriteDebugEvent("RunningAttacks", $"{category}: {forcedText}.");
                }
                return true;
            }

            int forcedChainLevel = RunningAttackUsedToChainLevel(used);

            if (forcedChainLevel < 0)
            {
                return false;
            }

            int currentChainLevel = attackInstance.m_attackChainLevels;
            // Same rule as for jumps: a level not below the weapon's chain count leaves the
            // ordinary attack untouched.
            if (currentChainLevel <= forcedChainLevel)
            {
                // Never force downward.
                return false;
            }

            SetForcedPrimaryChainLevel(attackInstance, ref previousAttack, ref timeSinceLastAttack, forcedChainLevel);
            SetAttackRole(attackInstance, RoleForForcedPrimaryChainLevel(forcedChainLevel));
            SetAttackRunningForcedChainLevel(attackInstance, forcedChainLevel);

            // For example, Primary3 yields "using Primary3, forcing chain level 2 (primary chain
            // 3)".
            forcedText = $"using {used}, forcing chain level {forcedChainLevel} (primary chain {forcedChainLevel + 1})";

            if (ShouldLogDebug("RunningAttacks", "selection", 0.5f))
            {
                WriteDebugEvent("RunningAttacks", $"{category}: {forcedText}.");
            }

            return true;
        }

        private static int RunningAttackUsedToChainLevel(RunningAttackUsed used)
        {
            switch (used)
            {
                case RunningAttackUsed.Primary1:
                    return 0;
                case RunningAttackUsed.Primary2:
                    return 1;
                case RunningAttackUsed.Primary3:
                    return 2;
                case RunningAttackUsed.Primary4:
                    return 3;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Dual-wield categories start at Primary1. The listed one-handed, club and knife
        /// categories use Primary3, and all others, two-handed swords included, use Primary2.
        /// </summary>
        private static RunningAttackUsed DefaultRunningAttackUsed(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.DualWieldAxes:
                case WeaponCategory.DualWieldSwords:
                case WeaponCategory.DualWieldDaggers:
                case WeaponCategory.DualWieldClubs:
                    return RunningAttackUsed.Primary1;

                case WeaponCategory.OneHandedAxe: return RunningAttackUsed.Primary3;
                case WeaponCategory.OneHandedSword: return RunningAttackUsed.Primary3;
                case WeaponCategory.TwoHandedSword: return RunningAttackUsed.Primary2;
                case WeaponCategory.Club: return RunningAttackUsed.Primary3;
                case WeaponCategory.Knife: return RunningAttackUsed.Primary3;
                case WeaponCategory.DualKnives: return RunningAttackUsed.Primary3;

                default:
                    return RunningAttackUsed.Primary2;
            }
        }

        /// <summary>
        /// Primary1 and any unlisted value map to the Primary1 role.
        /// </summary>
        private static AttackRole RoleFromRunningAttackUsed(RunningAttackUsed used)
        {
            switch (used)
            {
                case RunningAttackUsed.Primary2: return AttackRole.Primary2;
                case RunningAttackUsed.Primary3: return AttackRole.Primary3;
                case RunningAttackUsed.Primary4: return AttackRole.Primary4;
                case RunningAttackUsed.Secondary: return AttackRole.Secondary;
                default: return AttackRole.Primary1;
            }
        }

        /// <summary>
        /// The default stored for each category comes from DefaultJumpAttackUsed, and the entry is
        /// wrapped together with its category.
        /// </summary>
        private JumpAttackUsedSetting BindJumpAttackUsedConfig(WeaponCategory category, string section)
        {
            string description =
                "Which underlying attack moveset this category uses for its special jump attack. " +
                "Primary options force that primary-chain attack; Secondary copies the weapon's " +
                "secondary attack data when available. Primary4 is a normal option for Dual Axes " +
                "and a modded-slot option for other melee categories.";

            ConfigEntry<JumpAttackUsed> cfg = BindConfig(section, "JumpAttackUsed", DefaultJumpAttackUsed(category), description);
            return new JumpAttackUsedSetting(category, cfg);
        }

        /// <summary>
        /// The basic enum has no Primary4. Its Primary1 and any other value map to Primary1.
        /// </summary>
        private static JumpAttackUsed ToFullJumpAttackUsed(JumpAttackUsedBasic used)
        {
            switch (used)
            {
                case JumpAttackUsedBasic.Primary2:
                    return JumpAttackUsed.Primary2;
                case JumpAttackUsedBasic.Primary3:
                    return JumpAttackUsed.Primary3;
                case JumpAttackUsedBasic.Secondary:
                    return JumpAttackUsed.Secondary;
                default:
                    return JumpAttackUsed.Primary1;
            }
        }

        /// <summary>
        /// This mapping loses information: Primary4 and any other unlisted value collapse to
        /// Primary1, so a full-to-basic-to-full round trip turns Primary4 into Primary1.
        /// </summary>
        private static JumpAttackUsedBasic ToBasicJumpAttackUsed(JumpAttackUsed used)
        {
            switch (used)
            {
                case JumpAttackUsed.Primary2:
                    return JumpAttackUsedBasic.Primary2;
                case JumpAttackUsed.Primary3:
                    return JumpAttackUsedBasic.Primary3;
                case JumpAttackUsed.Secondary:
                    return JumpAttackUsedBasic.Secondary;
                default:
                    return JumpAttackUsedBasic.Primary1;
            }
        }

        /// <summary>
        /// Secondary on SpearAlt and Primary4 on minimal ranged categories are replaced by the
        /// category default. All other values pass through unchanged.
        /// </summary>
        private static JumpAttackUsed NormalizeJumpAttackUsed(WeaponCategory category, JumpAttackUsed used)
        {
            if (used == JumpAttackUsed.Secondary && category == WeaponCategory.SpearAlt)
            {
                return DefaultJumpAttackUsed(category);
            }
            if (used != JumpAttackUsed.Primary4 || !IsMinimalRangedConfigCategory(category))
            {
                return used;
            }

            return DefaultJumpAttackUsed(category);
        }

        /// <summary>
        /// Dual-wield categories use Primary1 and one-handed axes use Secondary. Two-handed axes,
        /// dual axes and all others use Primary3.
        /// </summary>
        private static JumpAttackUsed DefaultJumpAttackUsed(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.DualWieldAxes:
                case WeaponCategory.DualWieldSwords:
                case WeaponCategory.DualWieldDaggers:
                case WeaponCategory.DualWieldClubs:
                    return JumpAttackUsed.Primary1;

                case WeaponCategory.OneHandedAxe:
                    return JumpAttackUsed.Secondary;

                case WeaponCategory.TwoHandedAxe:
                    return JumpAttackUsed.Primary3;

                case WeaponCategory.DualAxes:
                    return JumpAttackUsed.Primary3;

                default:
                    return JumpAttackUsed.Primary3;
            }
        }

        private static AttackRole RoleFromJumpAttackUsed(JumpAttackUsed used)
        {
            switch (used)
            {
                case JumpAttackUsed.Primary2: return AttackRole.Primary2;
                case JumpAttackUsed.Primary3: return AttackRole.Primary3;
                case JumpAttackUsed.Primary4: return AttackRole.Primary4;
                case JumpAttackUsed.Secondary: return AttackRole.Secondary;
                default: return AttackRole.Primary1;
            }
        }

        /// <summary>
        /// The default role comes from the default used-attack, for example Secondary for
        /// one-handed axes.
        /// </summary>
        private static AttackRole DefaultJumpAttackRole(WeaponCategory category)
        {
            return RoleFromJumpAttackUsed(DefaultJumpAttackUsed(category));
        }

        /// <summary>
        /// Secondary special cases for dual-wield swords (1.0) and dual-wield daggers (0.8) are
        /// checked before the dual-wield remap, so they do not take their base category's value.
        /// The remap and the ranged checks follow, and then the per-category switch.
        /// </summary>
        private static float DefaultPvpStaggerDuration(WeaponCategory category, AttackRole role)
        {
            if (role == AttackRole.Secondary && category == WeaponCategory.DualWieldSwords)
            {
                return 1.0f;
            }
            if (role == AttackRole.Secondary && category == WeaponCategory.DualWieldDaggers)
            {
                return 0.8f;
            }
            if (role == AttackRole.Secondary && (category == WeaponCategory.OneHandedSword ||
                category == WeaponCategory.OneHandedAxe || category == WeaponCategory.Club ||
                category == WeaponCategory.Unarmed))
            {
                return 0.8f;
            }
            // For a category where IsSmoothbrainDualWieldCategory holds, the rest of this method
            // uses the value from SmoothbrainDualWieldBaseCategory.
            if (IsSmoothbrainDualWieldCategory(category))
            {
                // Dual-wield categories resolve like their main hand's base category.
                category = SmoothbrainDualWieldBaseCategory(category);
            }
            // These checks run after the remap, so a remapped category that lands on Bow, Crossbow
            // or Magic returns here.
            if (category == WeaponCategory.Bow)
            {
                return 0.5f;
            }
            if (category == WeaponCategory.Crossbow)
            {
                return 0.8f;
            }
            if (category == WeaponCategory.Magic)
            {
                return 0.0f;
            }
            switch (category)
            {
                case WeaponCategory.Knife:
                case WeaponCategory.DualKnives:
                    return role == AttackRole.Secondary ? 0.83f : 0.5f;
                case WeaponCategory.DualAxes:
                    return role == AttackRole.Secondary ? 0.83f : GooTowerShieldSoulsLikeBlockStaminaBaseRate;
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.OneHandedAxe:
                case WeaponCategory.Club:
                case WeaponCategory.Unarmed:
                    return role == AttackRole.Secondary
                        ? GooLevel3JumpPvpStaggerDuration
                        : GooTowerShieldSoulsLikeBlockStaminaBaseRate;
                case WeaponCategory.Spear:
                    return role == AttackRole.Secondary ? 0.8f : 0.5f;
                case WeaponCategory.Atgeir:
                    return GooTowerShieldSoulsLikeBlockStaminaBaseRate;
                case WeaponCategory.SpearAlt:
                    return 0.5f;
                case WeaponCategory.TwoHandedAxe:
                    return role == AttackRole.Secondary ? GooTowerShieldSoulsLikeBlockStaminaBaseRate : 0.8f;
                case WeaponCategory.TwoHandedSword:
                case WeaponCategory.Sledge:
                case WeaponCategory.SledgeAlt:
                    return 0.8f;
                default:
                    return 0.83f;
            }
        }

        /// <summary>
        /// Unlike the general duration, this value does not depend on the attack role. Ranged
        /// categories give zero, and any category not listed, SledgeAlt and Unarmed among them,
        /// gets 0.83.
        /// </summary>
        private static float DefaultGooJumpAttackPvpStaggerDuration(WeaponCategory category)
        {
            switch (category)
            {
                // Ranged weapons get no jump-attack stagger duration.
                case WeaponCategory.Bow:
                case WeaponCategory.Crossbow:
                case WeaponCategory.Magic:
                    return 0.0f;
                case WeaponCategory.Sledge:
                    return GooLevel3JumpPvpStaggerDuration;
                case WeaponCategory.TwoHandedSword:
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.OneHandedSword:
                case WeaponCategory.OneHandedAxe:
                case WeaponCategory.Club:
                    return 0.8f;
                case WeaponCategory.Atgeir:
                    return GooTowerShieldSoulsLikeBlockStaminaBaseRate;
                case WeaponCategory.Spear:
                case WeaponCategory.SpearAlt:
                    return 0.5f;
                case WeaponCategory.DualAxes:
                case WeaponCategory.DualWieldDaggers:
                case WeaponCategory.Knife:
                case WeaponCategory.DualKnives:
                    return 0.67f;
                default:
                    return 0.83f;
            }
        }
    }
}
