/*
 * Decides at runtime whether a player pays stamina to run or jump, whether an immobilizing status
 * effect may land on a target, whether a parried PvP attacker can be staggered, and how a weapon
 * profile redistributes physical damage. Harmony transpilers swap the native stamina calls in
 * Player.CheckRun, Character.Jump and Player.OnJump for static wrappers that skip the cost while
 * no living alerted creature is known. That creature set is built lazily from every BaseAI, kept
 * current by BaseAI postfixes, and cleared by ResetOutOfCombatStaminaTracking. The stagger
 * permissions are config entries paired with each existing "can be parried" entry. Damage splits
 * come from flat YAML, are normalized to fractions, and are applied to each hit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns true only when the toggle is on, the hash is non-zero, the mod is active, the
        /// incoming status is immobilizing, and the target already carries a live immobilizing
        /// status. The debug line is throttled by ShouldLogDebug.
        /// </summary>
        private static bool RefusesImmobilizingStatus(SEMan seman, int nameHash, StatusEffect? effect)
        {
            // A supplied effect is classified directly; otherwise the hash is resolved through the
            // cache, the target's SEMan and ObjectDB. The scan of active statuses comes last
            // because it walks the whole list.
            if (NoReimmobilizeWhileImmobilized is null || !NoReimmobilizeWhileImmobilized.Value
                || nameHash == 0 || !ModActive
                || !(effect is not null ? IsImmobilizingStatus(effect) : IsImmobilizingStatusHash(seman, nameHash))
                || !HasActiveImmobilizingStatus(seman))
            {
                return false;
            }

            if (ShouldLogDebug("WeaponEffects", "reimmobilize-refused", 0.5f))
            {
                WriteDebugEvent("WeaponEffects", $"{SafeName(SEManCharacterRef(seman))} is already immobilized: status {nameHash} refused (No re-immobilize while immobilized).");
            }

            return true;
        }

        /// <summary>
        /// The result is cached per name hash. The first time a hash is seen, the effect counts as
        /// immobilizing when GetWeaponStatusAlias returns a non-empty alias, and every later lookup
        /// of that hash reuses that answer.
        /// </summary>
        private static bool IsImmobilizingStatus(StatusEffect effect)
        {
            int nameHash = effect.NameHash();
            if (!ImmobilizingStatusHashes.TryGetValue(nameHash, out bool immobilizing))
            {
                ImmobilizingStatusHashes[nameHash] = immobilizing = GetWeaponStatusAlias(effect).Length > 0;
            }

            return immobilizing;
        }

        /// <summary>
        /// Checks the cache before any lookup. If neither the target's SEMan nor ObjectDB knows the
        /// hash, the method returns false and leaves the cache unchanged, so a later call can still
        /// classify the hash.
        /// </summary>
        private static bool IsImmobilizingStatusHash(SEMan seman, int nameHash)
        {
            if (ImmobilizingStatusHashes.TryGetValue(nameHash, out bool immobilizing))
            {
                return immobilizing;
            }

            StatusEffect? effect = seman.GetStatusEffect(nameHash);
            if (effect is null && ObjectDB.instance != null)
            {
                effect = ObjectDB.instance.GetStatusEffect(nameHash);
            }

            return effect is not null && IsImmobilizingStatus(effect);
        }

        /// <summary>
        /// Only statuses that are not done count, and null entries are skipped. Any single match
        /// ends the scan.
        /// </summary>
        private static bool HasActiveImmobilizingStatus(SEMan seman)
        {
            List<StatusEffect> statuses = seman.GetStatusEffects();
            for (int i = 0; i < statuses.Count; i++)
            {
                StatusEffect status = statuses[i];
                if (status is not null && !status.IsDone() && IsImmobilizingStatus(status))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The assignment stores the resolution result in OutOfCombatStaminaAvailable, so later
        /// tracking stays off whenever the BaseAI.m_nview accessor could not be built.
        /// </summary>
        private static bool ResolveOutOfCombatStaminaMembers()
        {
            return OutOfCombatStaminaAvailable = TryResolveFeature("Free run and jump out of combat", () =>
            {
                StaminaBaseAiViewRef = NativeMemberLookup.FieldRef<BaseAI, ZNetView>("m_nview");
            });
        }

        /// <summary>
        /// Creature tracking is only worth its cost when the feature resolved, the mod is active,
        /// and at least one of the two free-stamina toggles is on.
        /// </summary>
        private static bool TrackOutOfCombatStamina =>
            OutOfCombatStaminaAvailable && ModActive &&
            ((NoRunStaminaConsumptionOutOfCombat?.Value ?? false) ||
             (NoJumpStaminaConsumptionOutOfCombat?.Value ?? false));

        /// <summary>
        /// Marking the set uninitialized makes the next IsOutOfCombatForStamina call rebuild it
        /// from all BaseAI instances instead of trusting stale entries.
        /// </summary>
        private static void ResetOutOfCombatStaminaTracking()
        {
            AlertedStaminaCreatures.Clear();
            AlertedStaminaCreaturesInitialized = false;
        }

        private static void UpdateAlertedStaminaCreature(BaseAI ai)
        {
            if (ai == null)
            {
                return;
            }

            Character character = BaseAICharacterRef(ai);
            ZNetView view = StaminaBaseAiViewRef(ai);
            // When the network view is valid and this client does not own it, the alert flag is
            // read from the synced ZDO. Owned creatures, and creatures without a valid view, use
            // ai.IsAlerted(). A disabled AI, or one with a missing or dead character, is removed
            // from the set.
            bool alerted = ai.isActiveAndEnabled && character != null && !character.IsDead() &&
                (view != null && view.IsValid() && !view.IsOwner()
                    ? view.GetZDO().GetBool(ZDOVars.s_alert)
                    : ai.IsAlerted());
            if (alerted)
            {
                AlertedStaminaCreatures.Add(ai);
            }
            else
            {
                AlertedStaminaCreatures.Remove(ai);
            }
        }

        /// <summary>
        /// Returns true when the set of living alerted creatures is empty. For example, two alerted
        /// creatures give Count 2, the result is false, and stamina is charged as usual. If
        /// tracking is off, the result is always false, so nothing becomes free.
        /// </summary>
        private static bool IsOutOfCombatForStamina()
        {
            if (!TrackOutOfCombatStamina)
            {
                return false;
            }

            // The first query after a reset builds the set from scratch. After that, the postfixes
            // keep it current one creature at a time.
            if (!AlertedStaminaCreaturesInitialized)
            {
                AlertedStaminaCreatures.Clear();
                foreach (BaseAI ai in BaseAI.GetAllInstances())
                {
                    UpdateAlertedStaminaCreature(ai);
                }

                AlertedStaminaCreaturesInitialized = true;
            }

            if (ShouldLogDebug("OutOfCombatStamina", "eligibility", 1f))
            {
                WriteDebugEvent("OutOfCombatStamina", $"Loaded living alerted creatures={AlertedStaminaCreatures.Count}; freeRunToggle={NoRunStaminaConsumptionOutOfCombat?.Value}, freeJumpToggle={NoJumpStaminaConsumptionOutOfCombat?.Value}.");
            }

            return AlertedStaminaCreatures.Count == 0;
        }

        /// <summary>
        /// Updates are skipped until the set has been built, because the lazy rebuild will capture
        /// this creature's state anyway.
        /// </summary>
        private static void BaseAiStaminaStatePostfix(BaseAI __instance)
        {
            if (AlertedStaminaCreaturesInitialized && TrackOutOfCombatStamina)
            {
                UpdateAlertedStaminaCreature(__instance);
            }
        }

        /// <summary>
        /// Removal runs whatever the toggles say, so the set never keeps a creature that has been
        /// removed.
        /// </summary>
        private static void BaseAiStaminaRemovedPostfix(BaseAI __instance)
        {
            if (__instance is not null)
            {
                AlertedStaminaCreatures.Remove(__instance);
            }
        }

        /// <summary>
        /// Only actual Player instances run for free.
        /// </summary>
        private static bool FreeOutOfCombatRun(Character character)
        {
            return character is Player && (NoRunStaminaConsumptionOutOfCombat?.Value ?? false) &&
                   IsOutOfCombatForStamina();
        }

        private static bool FreeOutOfCombatJump(Character character)
        {
            // Both jump transpilers must have succeeded. If only one of them patched, the stamina
            // check and the stamina spend would disagree, so the jump stays fully paid.
            return UsesPlayerCombatRules(character) && OutOfCombatJumpCheckReady && OutOfCombatJumpSpendReady &&
                   (NoJumpStaminaConsumptionOutOfCombat?.Value ?? false) && IsOutOfCombatForStamina();
        }

        /// <summary>
        /// When the run is free, the native check is short-circuited, so a player with an empty bar
        /// can still run.
        /// </summary>
        private static bool HaveRunStamina(Character character, float cost) =>
            FreeOutOfCombatRun(character) || character.HaveStamina(cost);

        private static bool HaveJumpStamina(Character character, float cost) =>
            FreeOutOfCombatJump(character) || character.HaveStamina(cost);

        private static void UseRunStamina(Character character, float cost)
        {
            if (!FreeOutOfCombatRun(character))
            {
                character.UseStamina(cost);
            }
        }

        private static void UseJumpStamina(Character character, float cost)
        {
            if (!FreeOutOfCombatJump(character))
            {
                character.UseStamina(cost);
            }
        }

        /// <summary>
        /// Matches a call or callvirt to an instance method with this name that is declared on
        /// Character or a subclass, takes one float, and returns bool for HaveStamina or void
        /// otherwise. The stack then holds the character and the cost, which is exactly what the
        /// static (Character, float) wrappers consume, so only the opcode and operand need
        /// changing.
        /// </summary>
        private static bool IsNativeStaminaCall(CodeInstruction code, string name)
        {
            return (code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) &&
                   code.operand is MethodInfo method && method.Name == name &&
                   method.DeclaringType is not null && typeof(Character).IsAssignableFrom(method.DeclaringType) &&
                   method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(float) &&
                   method.ReturnType == (name == "HaveStamina" ? typeof(bool) : typeof(void));
        }

        /// <summary>
        /// Patches only when the method has exactly two HaveStamina calls and one UseStamina call.
        /// Any other shape returns the method untouched through SkipTranspiler, so running keeps
        /// its normal cost.
        /// </summary>
        private static IEnumerable<CodeInstruction> PlayerCheckRunOutOfCombatTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            if (code.Count(c => IsNativeStaminaCall(c, "HaveStamina")) != 2 ||
                code.Count(c => IsNativeStaminaCall(c, "UseStamina")) != 1)
            {
                return SkipTranspiler(code, "Free run out of combat: Player.CheckRun's stamina calls changed; running costs stamina as usual.");
            }

            foreach (CodeInstruction instruction in code)
            {
                string? target = IsNativeStaminaCall(instruction, "HaveStamina") ? "HaveRunStamina" :
                    IsNativeStaminaCall(instruction, "UseStamina") ? "UseRunStamina" : null;
                if (target is not null)
                {
                    // Call replaces callvirt because the wrappers are static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ZendeTraPlugin), target);
                }
            }

            return code;
        }

        private static IEnumerable<CodeInstruction> CharacterJumpOutOfCombatTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // The flag is cleared before any check, so a skipped patch leaves jumping paid through
            // FreeOutOfCombatJump.
            OutOfCombatJumpCheckReady = false;

            MethodInfo? forceJump = AccessTools.Method(typeof(Character), "ForceJump", new[] { typeof(Vector3), typeof(bool) });
            int jump = forceJump == null ? -1 : code.FindIndex(c => c.Calls(forceJump));
            // Requires exactly one ForceJump(Vector3, bool) call. The second search starts after
            // the first match, and any hit there rejects the patch.
            if (jump < 0 || code.FindIndex(jump + 1, c => c.Calls(forceJump)) >= 0)
            {
                return SkipTranspiler(code, "Free jump out of combat: Character.Jump no longer has exactly one ForceJump call; jumping costs stamina as usual.");
            }

            // Searches backwards from the ForceJump call, so the patched stamina check is the
            // nearest one before the jump and any earlier checks are left alone.
            int check = code.FindLastIndex(jump, c => IsNativeStaminaCall(c, "HaveStamina"));
            if (check < 0)
            {
                return SkipTranspiler(code, "Free jump out of combat: Character.Jump has no stamina check before its jump; jumping costs stamina as usual.");
            }

            code[check].opcode = OpCodes.Call;
            code[check].operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(HaveJumpStamina));
            OutOfCombatJumpCheckReady = true;
            return code;
        }

        private static IEnumerable<CodeInstruction> PlayerOnJumpOutOfCombatTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Cleared first for the same reason as OutOfCombatJumpCheckReady: the spend is only
            // skipped when this patch actually applied.
            OutOfCombatJumpSpendReady = false;
            List<CodeInstruction> spends = code.Where(c => IsNativeStaminaCall(c, "UseStamina")).ToList();
            if (spends.Count != 1)
            {
                return SkipTranspiler(code, "Free jump out of combat: Player.OnJump's stamina spend changed; jumping costs stamina as usual.");
            }

            spends[0].opcode = OpCodes.Call;
            spends[0].operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(UseJumpStamina));
            OutOfCombatJumpSpendReady = true;
            return code;
        }

        /// <summary>
        /// For every bool entry whose normalized key ends in "pvpcanbeparried", binds a sibling
        /// permission entry in the same section. The entries are sorted by section and then key, so
        /// the binding order does not depend on collection order. The permission joins the
        /// modded-slot list and every reset group that its original belongs to.
        /// </summary>
        private void BindPvpParryStaggerPermissions()
        {
            PvpParryStaggerPermissions.Clear();
            foreach (ConfigEntry<bool> original in GcoOwnedConfigEntries.OfType<ConfigEntry<bool>>()
                .Where(entry => NormalizeCommandKey(entry.Definition.Key).EndsWith("pvpcanbeparried", StringComparison.Ordinal))
                .OrderBy(entry => entry.Definition.Section, StringComparer.Ordinal)
                .ThenBy(entry => entry.Definition.Key, StringComparer.Ordinal).ToArray())
            {
                string key = original.Definition.Key.ToLowerInvariant();
                // Lowercases the key, cuts off as many characters as "can be parried" has, and
                // appends the new suffix. For example, "PvP can be parried" becomes "pvp can be
                // staggered when parried".
                key = key.Substring(0, key.Length - "can be parried".Length) + "can be staggered when parried";
                ConfigEntry<bool> permission = BindConfig(original.Definition.Section, key,
                    DefaultPvpCanBeStaggeredWhenParried(true),
                    "PvP only: whether a successful parry of this attack can directly stagger its attacker. Off preserves the timed-block bonus and parry rewards, but prevents that attacker stagger. Can be parried still decides whether the timed-block bonus is allowed. On also requires the existing hyperarmor and ranged or area parry-stagger rules to allow it. Uses the attack that produced the hit, including delayed projectiles. Dormant when this attack's GCO PvP rules are disabled; PvE is unchanged. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended Off, vanilla On.");
                PvpParryStaggerPermissions.Add(original, permission);
                if (ModdedSlotConfigEntries.Contains(original))
                {
                    ModdedSlotConfigEntries.Add(permission);
                }

                foreach (HashSet<ConfigEntryBase> targets in WeaponFeatureResetTargets.Values)
                {
                    if (targets.Contains(original))
                    {
                        targets.Add(permission);
                    }
                }
            }
        }

        /// <summary>
        /// Passing recommended true sets every permission to false; passing false sets every
        /// permission to true, the vanilla behavior.
        /// </summary>
        private static void ResetPvpParryStaggerPermissions(bool recommended)
        {
            bool value = DefaultPvpCanBeStaggeredWhenParried(recommended);
            foreach (ConfigEntry<bool> permission in PvpParryStaggerPermissions.Values)
            {
                permission.Value = value;
            }
        }

        private static bool DefaultPvpCanBeStaggeredWhenParried(bool recommended) => !recommended;

        private static bool IsPvpParryStaggerPermission(ConfigEntryBase entry) =>
            NormalizeCommandKey(entry.Definition.Key).EndsWith("pvpcanbestaggeredwhenparried", StringComparison.Ordinal);

        /// <summary>
        /// A null original, or one without a paired permission, counts as staggerable. Only an
        /// existing permission set to false blocks the stagger.
        /// </summary>
        private static bool CanParryStaggerEntry(ConfigEntry<bool>? original) =>
            original is null || !PvpParryStaggerPermissions.TryGetValue(original, out ConfigEntry<bool>? permission) || permission.Value;

        /// <summary>
        /// Precedence: a direct staff attack with a PvP stagger multiplier comes first. Then, when
        /// PvP applies to the category, the jump, roll and running configs are checked in that
        /// order. Finally the category's per-role entry is used. When PvP is not stored as applied,
        /// the attack is always staggerable.
        /// </summary>
        private static bool IsOutgoingPvpAttackParryStaggerable(Character attacker, WeaponCategory category, AttackRole role)
        {
            if (TryGetDamageSourceStaffConfig(attacker, out StaffConfig staff) &&
                staff.DirectAttack && staff.PvpStaggerMultiplier is not null)
            {
                return CanParryStaggerEntry(staff.PvpCanBeParried);
            }

            if (IsFeatureApplied(category, ModFeature.Pvp))
            {
                if (TryGetJumpAttackConfigForPlayer(attacker, category, out JumpAttackConfig jump))
                {
                    return CanParryStaggerEntry(jump.PvpCanBeParried);
                }

                if (TryGetRollAttackConfigForPlayer(attacker, category, out RollAttackConfig roll))
                {
                    return CanParryStaggerEntry(roll.PvpCanBeParried);
                }

                if (TryGetRunningAttackConfigForPlayer(attacker, category, out RunningAttackConfig run))
                {
                    return CanParryStaggerEntry(run.PvpCanBeParried);
                }
            }

            return !IsStoredFeatureApplied(GetConfig(category).Category, ModFeature.Pvp) ||
                CanParryStaggerEntry(GetConfig(category).PvpCanBeParried.Get(role).SourceEntry);
        }

        /// <summary>
        /// Accepts either the display name or the enum name, both compared after
        /// NormalizeCommandKey. On failure the out value is Primary1 and the result is false.
        /// </summary>
        private static bool TryParsePhysicalDamageAttack(string name, out PhysicalDamageAttack attack)
        {
            string normalized = NormalizeCommandKey(name);
            foreach ((PhysicalDamageAttack candidate, string displayName) in PhysicalDamageAttackNames)
            {
                if (NormalizeCommandKey(displayName) == normalized || NormalizeCommandKey(candidate.ToString()) == normalized)
                {
                    attack = candidate;
                    return true;
                }
            }

            attack = PhysicalDamageAttack.Primary1;
            return false;
        }

        /// <summary>
        /// Returns -1 for an unknown name. TryParsePhysicalDamageTypes reads slots 0, 1 and 2 as
        /// pierce, blunt and slash, so PhysicalDamageTypeNames must keep that order.
        /// </summary>
        private static int PhysicalDamageTypeIndex(string name) =>
            Array.FindIndex(PhysicalDamageTypeNames, type => type.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Parses with the invariant culture and allows thousands separators, so "1,000" gives
        /// 1000. Negative and non-finite values are rejected.
        /// </summary>
        private static bool TryParsePhysicalDamageWeight(string raw, out float weight) =>
            float.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out weight) &&
            IsFiniteProfileFloat(weight) && weight >= 0f;

        private static bool IsPhysicalDamageTypePath(string[] parts) =>
            parts.Length == 3 && TryParsePhysicalDamageAttack(parts[1], out _) && PhysicalDamageTypeIndex(parts[2]) >= 0;

        private static bool TryParsePhysicalDamageTypes(FlatYamlDocument doc,
            Dictionary<PhysicalDamageAttack, PhysicalDamageSplit> splits, out string error)
        {
            error = string.Empty;
            var raw = new Dictionary<PhysicalDamageAttack, float?[]>();
            foreach (KeyValuePair<string, string?> value in doc.Values)
            {
                string[] parts = value.Key.Split('\u001F');
                if (value.Value is not null && parts[0].Equals(PhysicalDamageTypeYamlKey, StringComparison.OrdinalIgnoreCase) &&
                    IsPhysicalDamageTypePath(parts) && TryParsePhysicalDamageWeight(value.Value, out float weight))
                {
                    TryParsePhysicalDamageAttack(parts[1], out PhysicalDamageAttack attack);
                    int index = PhysicalDamageTypeIndex(parts[2]);
                    if (!raw.TryGetValue(attack, out float?[]? entries))
                    {
                        raw[attack] = entries = new float?[3];
                    }

                    // Two keys that resolve to the same attack and type, such as a display name
                    // and an enum name for one attack, produce an error instead of one value
                    // overwriting the other.
                    if (entries[index] is not null)
                    {
                        error = $"{PhysicalDamageTypeYamlKey}.{PhysicalDamageAttackName(attack)}.{PhysicalDamageTypeNames[index]} is set twice";
                        return false;
                    }

                    entries[index] = weight;
                }
            }

            // Splits are written attack by attack, so if a later attack fails, the splits already
            // stored for earlier attacks remain in the dictionary.
            foreach (KeyValuePair<PhysicalDamageAttack, float?[]> pair in raw)
            {
                float pierce = pair.Value[0] ?? 0f;
                float blunt = pair.Value[1] ?? 0f;
                float slash = pair.Value[2] ?? 0f;
                float sum = pierce + blunt + slash;
                // A missing type counts as 0. An attack appears here only when at least one weight
                // parsed, so a sum of 0 means every given weight was 0.
                if (sum <= 0f)
                {
                    error = $"{PhysicalDamageTypeYamlKey}.{PhysicalDamageAttackName(pair.Key)}: the weights add up to 0; give a type a weight above 0, or set them all to null to keep the weapon's own types";
                    return false;
                }

                // Each weight is finite, but their sum can still overflow, for example with two
                // weights near float.MaxValue.
                if (!IsFiniteProfileFloat(sum))
                {
                    error = $"{PhysicalDamageTypeYamlKey}.{PhysicalDamageAttackName(pair.Key)}: the weights are too large; use smaller numbers (they are relative)";
                    return false;
                }

                // Normalizes the weights to fractions. Pierce 1 and slash 1 give a sum of 2 and a
                // split of 0.5 pierce, 0 blunt and 0.5 slash.
                splits[pair.Key] = new PhysicalDamageSplit(pierce / sum, blunt / sum, slash / sum);
            }

            return true;
        }

        private static string PhysicalDamageAttackName(PhysicalDamageAttack attack) =>
            PhysicalDamageAttackNames.First(pair => pair.Attack == attack).Name;

        /// <summary>
        /// Any role other than the four primaries maps to Secondary.
        /// </summary>
        private static PhysicalDamageAttack PhysicalDamageAttackFor(AttackRole role) => role switch
        {
            AttackRole.Primary1 => PhysicalDamageAttack.Primary1,
            AttackRole.Primary2 => PhysicalDamageAttack.Primary2,
            AttackRole.Primary3 => PhysicalDamageAttack.Primary3,
            AttackRole.Primary4 => PhysicalDamageAttack.Primary4,
            _ => PhysicalDamageAttack.Secondary,
        };

        /// <summary>
        /// Jump wins over running, and running wins over roll. Each one is chosen only when its
        /// runtime flag is set and the category has a config for it; otherwise the swing's role
        /// decides.
        /// </summary>
        private static PhysicalDamageAttack ResolveDamageTypeAttack(object? attack, WeaponCategory category, AttackRole role)
        {
            if (HasAttackFlag(attack, AttackRuntimeFlags.Jump) && TryGetJumpAttackConfig(category, out _))
            {
                return PhysicalDamageAttack.Jump;
            }

            if (HasAttackFlag(attack, AttackRuntimeFlags.Running) && TryGetRunningAttackConfig(category, out _))
            {
                return PhysicalDamageAttack.Running;
            }

            return HasAttackFlag(attack, AttackRuntimeFlags.Roll) && TryGetRollAttackConfig(category, out _)
                ? PhysicalDamageAttack.Roll : PhysicalDamageAttackFor(role);
        }

        /// <summary>
        /// A roll attack without its own split falls back to the split for the swing it played. A
        /// played role of Primary1 is used when none is given.
        /// </summary>
        private static bool TryGetDamageTypeSplit<TSplit>(Dictionary<PhysicalDamageAttack, TSplit> splits,
            PhysicalDamageAttack attack, out TSplit split, AttackRole played = AttackRole.Primary1) where TSplit : struct =>
            splits.TryGetValue(attack, out split) || (attack == PhysicalDamageAttack.Roll &&
            splits.TryGetValue(PhysicalDamageAttackFor(played), out split));

        /// <summary>
        /// Keeps the physical total and only redistributes it. A total of 30 with a 0.5/0/0.5 split
        /// becomes 15 pierce, 0 blunt and 15 slash. A zero total is left untouched, so pure
        /// elemental hits stay as they are.
        /// </summary>
        private static void SplitPhysicalDamage(ref HitData.DamageTypes damage, PhysicalDamageSplit split)
        {
            float total = damage.m_blunt + damage.m_slash + damage.m_pierce;
            if (total <= 0f)
            {
                return;
            }

            damage.m_pierce = total * split.Pierce;
            damage.m_blunt = total * split.Blunt;
            damage.m_slash = total * split.Slash;
        }

        private static void ApplyPhysicalDamageTypes(Character attacker, HitData hit, WeaponCategory category, AttackRole role)
        {
            if (!TryGetActiveWeaponProfile(GetCurrentWeapon(attacker), out WeaponProfileDefinition profile) ||
                profile.IgnoreWeapon || profile.PhysicalDamageTypes.Count == 0)
            {
                return;
            }

            // Uses the same jump, running, roll and role priority as ResolveDamageTypeAttack, but
            // takes its config lookups from the player combatant behind the attacker.
            PhysicalDamageAttack attack = TryGetPlayerCombatant(attacker, out Character player) && TryGetJumpAttackConfigForPlayer(player, category, out _)
                ? PhysicalDamageAttack.Jump
                : TryGetPlayerCombatant(attacker, out player) && TryGetRunningAttackConfigForPlayer(player, category, out _)
                    ? PhysicalDamageAttack.Running
                    : TryGetPlayerCombatant(attacker, out player) && TryGetRollAttackConfigForPlayer(player, category, out _)
                        ? PhysicalDamageAttack.Roll
                        : PhysicalDamageAttackFor(role);
            if (!TryGetDamageTypeSplit(profile.PhysicalDamageTypes, attack, out PhysicalDamageSplit split, role))
            {
                return;
            }

            // The original values are captured only for the debug line.
            float blunt = hit.m_damage.m_blunt, slash = hit.m_damage.m_slash, pierce = hit.m_damage.m_pierce;
            SplitPhysicalDamage(ref hit.m_damage, split);
            if (ShouldLogDebug("Damage", "physical-types", 0.5f))
            {
                WriteDebugEvent("Damage", $"Physical damage types for {profile.PrefabName} {PhysicalDamageAttackName(attack)}: blunt {blunt:0.#} -> {hit.m_damage.m_blunt:0.#}, slash {slash:0.#} -> {hit.m_damage.m_slash:0.#}, pierce {pierce:0.#} -> {hit.m_damage.m_pierce:0.#}.");
            }
        }

        /// <summary>
        /// Tooltips show only the Primary1 split. The out value is default when there is no active,
        /// non-ignored profile or no Primary1 entry.
        /// </summary>
        private static bool TryGetTooltipPhysicalDamageSplit(ItemDrop.ItemData? item,
            out PhysicalDamageSplit split)
        {
            split = default;
            return TryGetActiveWeaponProfile(item, out WeaponProfileDefinition profile) && !profile.IgnoreWeapon &&
                profile.PhysicalDamageTypes.TryGetValue(PhysicalDamageAttack.Primary1, out split);
        }

        /// <summary>
        /// Writes a commented example block; every line starts with "#", so the generated YAML sets
        /// no weights by itself.
        /// </summary>
        private static void AppendPhysicalDamageTypeExample(StringBuilder sb)
        {
            sb.AppendLine("# physicalDamageType: weights that split an attack's physical damage (blunt + slash + pierce) between those types.");
            sb.AppendLine("# They are relative (1 and 1 make 50/50); a type an attack leaves out counts 0; an attack left out keeps the weapon's own types (a roll attack left out uses its played swing's).");
            sb.AppendLine("# Attacks: " + string.Join(", ", PhysicalDamageAttackNames.Select(pair => pair.Name)) + ". Types: " + string.Join(", ", PhysicalDamageTypeNames) + ".");
            sb.AppendLine("# physicalDamageType:");
            sb.AppendLine("#   Primary 1:");
            sb.AppendLine("#     pierce: 1");
            sb.AppendLine("#     slash: 1");
            sb.AppendLine("#   Secondary:");
            sb.AppendLine("#     slash: 1");
            sb.AppendLine();
        }
    }
}
