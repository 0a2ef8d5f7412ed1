/*
 * Applies configured player stat tweaks in a Valheim plugin through Harmony patches and restores
 * the game's values when the tweaks are switched off. The first time a player is seen, its default
 * values are captured in PlayerRuntimeDefaultsByPlayer; ApplyPlayerRuntimeTweaks then writes
 * configured stats, the stamina regen curve and a cached equipment movement modifier, and restores
 * the defaults when gameplay is off. Prefix and postfix pairs around SetMaxStamina and SetMaxEitr
 * record a value before the game clamps it and write it back afterwards, which keeps negative
 * stamina and a base eitr bonus. A CheckRun transpiler plus the slowdown postfix let queued equip
 * and unequip actions continue while running. Other patches scale food totals, allow repeated
 * foods, skip item consumption, rewrite the movement tooltip line and build the physical damage
 * type editor group.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using static ItemDrop.ItemData;
using static ItemDrop.ItemData.ItemType;
using static Player.MinorActionData;
using static StatusEffect;
using static UnityEngine.UI.Image;
using static UnityEngine.UI.Scrollbar;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        // Registry for GCO's own YAML editor: the physical damage type tab and its known fields.
        private static YamlEditorGroup BuildPhysicalDamageTypeEditorGroup()
        {
            // The group Id is the same YAML key that every field below uses as the first segment
            // of its path, so the tab and its rows address one section.
            YamlEditorGroup group = new YamlEditorGroup
            {
                Id = PhysicalDamageTypeYamlKey,
                Title = "Physical damage type",
                Kind = YamlEditorGroupKind.PhysicalDamage
            };

            // Adds one float field for each attack paired with each type, grouped by attack; every
            // row shares the same help text.
            foreach ((PhysicalDamageAttack attackKind, string attack) in PhysicalDamageAttackNames)
            {
                foreach (string type in PhysicalDamageTypeNames)
                {
                    group.Fields.Add(DamageTypeEditorField(PhysicalDamageTypeYamlKey, attackKind, attack, type,
                        "Weight of this type in the attack's physical damage (blunt + slash + pierce), which " +
                        "the weights split between the three types. Weights are relative: 1 and 1, or 200 and " +
                        "200, make 50/50. Once an attack has any weight, its other types count 0; an attack " +
                        "with none (all Inherit) keeps the weapon's own types, and a roll attack with none " +
                        "uses its played swing's. Applies with Use YAML profiles and the weapon type's Apply " +
                        "GCO damage On. The tooltip's damage numbers follow Primary 1."));
                }
            }

            return group;
        }

        // Builds one damage-type row of an attack.
        private static YamlEditorField DamageTypeEditorField(
            string key, PhysicalDamageAttack kind, string attack, string type, string help)
        {
            // Only the Roll attack kind changes what an unset (Inherit) value falls back to.
            bool roll = kind == PhysicalDamageAttack.Roll;
            // Path is key, attack, type, so each row reads and writes the value nested under that
            // attack in the YAML section.
            return new YamlEditorField
            {
                Path = new[] { key, attack, type },
                Label = attack + " · " + type,
                Type = typeof(float),
                // Roll attacks fall back to their played swing's type weighting rather than the
                // weapon's own types.
                InheritedText = roll ? "played attack's types" : "weapon's own types",
                InheritKind = roll
                    ? YamlEditorInherit.PlayedAttackTypes
                    : YamlEditorInherit.OwnTypes,
                Help = help
            };
        }
        /// <summary>
        /// Assigns and returns the same flag; while it is false, CanRunDuringQueuedEquipmentAction
        /// always returns false, so running cancels equipping as in the base game.
        /// </summary>
        private static bool ResolveEquipWhileRunningMembers()
        {
            return EquipWhileRunningAvailable = TryResolveFeature("Equip while running", () =>
            {
                // Accessor for Player.m_actionQueue, which the run check reads without changing
                // it.
                PlayerActionQueueRef = NativeMemberLookup.FieldRef<Player, List<Player.MinorActionData>>("m_actionQueue");
            });
        }

        // Called by the CheckRun transpiler with the player duplicated ahead of ClearActionQueue:
        // true keeps the queued equip/unequip action while running.
        private static bool CanRunDuringQueuedEquipmentAction(Player player)
        {
            // Every false return makes the patched CheckRun take its original path and clear the
            // queue.
            if (!EquipWhileRunningAvailable || !ModActive || player == null)
                return false;

            // Only the head of the queue is inspected, so an equip action queued behind a
            // different action does not keep the queue alive.
            List<Player.MinorActionData> actionQueue = PlayerActionQueueRef.Invoke(player);
            if (actionQueue.Count == 0)
                return false;

            Player.MinorActionData actionData = actionQueue[0];
            if (actionData == null)
                return false;

            // Items without shared data, and ignored weapons, keep the original cancel-on-run
            // behaviour.
            if (actionData.m_item?.m_shared == null || IsWeaponIgnored(actionData.m_item))
                return false;

            if (actionData.m_type != ActionType.Equip && actionData.m_type != ActionType.Unequip)
                return false;

            if (ShouldLogDebug("ArmorEquipment", "run-equipment", 0.5f))
                WriteDebugEvent("ArmorEquipment", $"Queued action={actionData.m_type}, item={actionData.m_item.m_shared.m_name}, type={actionData.m_item.m_shared.m_itemType}, weaponsAllowed={EquipUnequipWeaponWhileRunning.Value}, armorAllowed={EquipUnequipArmorWhileRunning.Value}.");

            // Weapon-like slots and armor-like slots are governed by separate config toggles; any
            // item type not listed here returns false.
            switch (actionData.m_item.m_shared.m_itemType)
            {
                case OneHandedWeapon:
                case Bow:
                case Shield:
                case TwoHandedWeapon:
                case Torch:
                case Tool:
                case Attach_Atgeir:
                case TwoHandedWeaponLeft:
                    return EquipUnequipWeaponWhileRunning.Value;
                case Helmet:
                case Chest:
                case Legs:
                case Hands:
                case Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case Trinket:
                    return EquipUnequipArmorWhileRunning.Value;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rewrites the one ClearActionQueue call in Player.CheckRun. The stack holds the receiver;
        /// Dup copies it, the helper consumes the copy and returns a bool, Brfalse jumps to the
        /// untouched original call (which consumes the receiver), and otherwise Pop drops the
        /// receiver and Br skips to the Nop. Both paths leave the stack as the original call did.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerCheckRunEquipmentTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Materialized so instructions can be indexed and replaced in place.
            List<CodeInstruction> originalInstructions = instructions.ToList();
            int clearActionQueueIndex = -1;

            for (int i = 0; i < originalInstructions.Count; i++)
            {
                if (originalInstructions[i].opcode != OpCodes.Call && originalInstructions[i].opcode != OpCodes.Callvirt)
                    continue;

                if (originalInstructions[i].operand is not MethodInfo method)
                    continue;

                if (method.Name != "ClearActionQueue")
                    continue;

                if (method.ReturnType != typeof(void))
                    continue;

                if (method.GetParameters().Length != 0)
                    continue;

                // Accepts a parameterless void ClearActionQueue declared on Character or any
                // subclass, matching both call and callvirt.
                if (method.DeclaringType == null || !typeof(Character).IsAssignableFrom(method.DeclaringType))
                    continue;

                // With two matches there is no way to tell which one to wrap, so the method is
                // returned unmodified.
                if (clearActionQueueIndex >= 0)
                    return SkipTranspiler(originalInstructions, "Equip while running: Player.CheckRun has more than one ClearActionQueue call; running still cancels equipping.");

                clearActionQueueIndex = i;
            }

            if (clearActionQueueIndex < 0)
                return SkipTranspiler(originalInstructions, "Equip while running: Player.CheckRun's ClearActionQueue call was not found; running still cancels equipping.");

            CodeInstruction originalPopInstruction = originalInstructions[clearActionQueueIndex];
            CodeInstruction duplicateCurrentAction = new CodeInstruction(OpCodes.Dup);
            // Labels and exception blocks move from the call to the new Dup, so any branch that
            // targeted the call now passes through the check; left on the call, such a branch
            // would skip the Dup and break the stack.
            duplicateCurrentAction.labels.AddRange(originalPopInstruction.labels);
            originalPopInstruction.labels.Clear();
            duplicateCurrentAction.blocks.AddRange(originalPopInstruction.blocks);
            originalPopInstruction.blocks.Clear();

            // The cancel label goes on the original call; the preserved-queue label goes on a Nop
            // placed right after it.
            Label originalCancelLabel = generator.DefineLabel();
            Label preservedQueueLabel = generator.DefineLabel();
            originalPopInstruction.labels.Add(originalCancelLabel);
            CodeInstruction preservedQueueTarget = new CodeInstruction(OpCodes.Nop);
            preservedQueueTarget.labels.Add(preservedQueueLabel);

            // The original call is removed here and reinserted inside the range, after the helper
            // call, Brfalse, Pop and Br, and before the Nop.
            originalInstructions.RemoveAt(clearActionQueueIndex);
            originalInstructions.InsertRange(clearActionQueueIndex, new[]
            {
                duplicateCurrentAction,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(CanRunDuringQueuedEquipmentAction))),
                new CodeInstruction(OpCodes.Brfalse, originalCancelLabel),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Br, preservedQueueLabel),
                originalPopInstruction,
                preservedQueueTarget
            });

            return originalInstructions;
        }

        /// <summary>
        /// A false result means no equipment action is in progress, so its tracked state is dropped
        /// before returning.
        /// </summary>
        public static void PlayerInMinorActionSlowdownPostfix(Player __instance, ref bool __result)
        {
            if (!__result)
            {
                ForgetFinishedEquipmentAction(__instance);
                return;
            }

            if (EquipmentActionTuningReady)
            {
                // Once tuning is ready, suppress the slowdown while the computed movement delta is negative.
                if (TryGetEquipmentMovement(__instance, out float delta) && delta < 0f)
                    __result = false;
            }
            else if (((Character)__instance).IsRunning() && CanRunDuringQueuedEquipmentAction(__instance))
            {
                // Tuning not ready yet: no measurement, so keep the original rule.
                __result = false;
            }
        }

        /// <summary>
        /// Defaults are captured on first sight and reused after that, so they must be captured
        /// before anything writes tweaked values onto the player, or the tweaked values would be
        /// taken as defaults.
        /// </summary>
        private static PlayerRuntimeDefaults GetOrCapturePlayerRuntimeDefaults(Player player)
        {
            if (!PlayerRuntimeDefaultsByPlayer.TryGetValue(player, out PlayerRuntimeDefaults defaults))
            {
                defaults = new PlayerRuntimeDefaults(player);
                PlayerRuntimeDefaultsByPlayer[player] = defaults;

                // Logging is throttled per player instance through a key built from its instance
                // id.
                if (Debug(DebugPlayerSystems) && TryBeginDebugLog("capture-player-defaults:" + player.GetInstanceID().ToString(), 10f))
                    Log.LogInfo($"Captured player runtime defaults for {SafeName(player)}: baseHP={defaults.BaseHealth.ToString(CultureInfo.InvariantCulture)}, baseStamina={defaults.BaseStamina.ToString(CultureInfo.InvariantCulture)}, carry={defaults.CarryWeight.ToString(CultureInfo.InvariantCulture)}, eitrRegen={defaults.EitrRegen.ToString(CultureInfo.InvariantCulture)}, jumpForce={defaults.JumpForce.ToString(CultureInfo.InvariantCulture)}, jumpStamina={defaults.JumpStaminaUsage.ToString(CultureInfo.InvariantCulture)}, runSpeed={defaults.RunSpeed.ToString(CultureInfo.InvariantCulture)}, jogSpeed={defaults.JogSpeed.ToString(CultureInfo.InvariantCulture)}, walkSpeed={defaults.WalkSpeed.ToString(CultureInfo.InvariantCulture)}, crouchSpeed={defaults.CrouchSpeed.ToString(CultureInfo.InvariantCulture)}, runDrain={defaults.RunStaminaDrain.ToString(CultureInfo.InvariantCulture)}, crouchDrain={defaults.SneakStaminaDrain.ToString(CultureInfo.InvariantCulture)}, dodgeCost={defaults.DodgeStaminaUsage.ToString(CultureInfo.InvariantCulture)}, staminaRegen={defaults.StaminaRegen.ToString(CultureInfo.InvariantCulture)}.");
            }

            return defaults;
        }

        /// <summary>
        /// Restores and forgets a player's defaults when gameplay is off or the player counts as a
        /// vanilla viking; otherwise applies the static stats, the regen curve and a rebuilt
        /// movement cache.
        /// </summary>
        private static void ApplyPlayerRuntimeTweaks(Player player)
        {
            if (player == null)
                return;

            PlayerRuntimeDefaults defaults = GetOrCapturePlayerRuntimeDefaults(player);

            if (!GcoGameplayEnabled || IsVanillaViking(player))
            {
                defaults.Restore(player);
                // Dropping the entry makes the next apply recapture from the values just restored.
                PlayerRuntimeDefaultsByPlayer.Remove(player);
                return;
            }

            // The scope object is disposed when the block ends, even if a step throws.
            using (VanillaVikingScope vanillaScope = new VanillaVikingScope(player))
            {
                defaults.ApplyStatic(player);
                ApplyConfiguredStaminaRegenCurve(player, defaults);
                RecalculateEquipmentMovementModifier(player);

                if (Debug(DebugPlayerSystems) && TryBeginDebugLog("player-traits:" + player.GetInstanceID().ToString(), 10f))
                    Log.LogInfo($"Applied persistent player traits for {SafeName(player)}: baseHP={player.m_baseHP.ToString(CultureInfo.InvariantCulture)}, baseStamina={player.m_baseStamina.ToString(CultureInfo.InvariantCulture)}, carry={player.m_maxCarryWeight.ToString(CultureInfo.InvariantCulture)}, jumpForce={((Character)player).m_jumpForce.ToString(CultureInfo.InvariantCulture)}, jumpStamina={((Character)player).m_jumpStaminaUsage.ToString(CultureInfo.InvariantCulture)}, runSpeed={((Character)player).m_runSpeed.ToString(CultureInfo.InvariantCulture)}, jogSpeed={((Character)player).m_speed.ToString(CultureInfo.InvariantCulture)}, walkSpeed={((Character)player).m_walkSpeed.ToString(CultureInfo.InvariantCulture)}, crouchSpeed={((Character)player).m_crouchSpeed.ToString(CultureInfo.InvariantCulture)}, runDrain={player.m_runStaminaDrain.ToString(CultureInfo.InvariantCulture)}, crouchDrain={player.m_sneakStaminaDrain.ToString(CultureInfo.InvariantCulture)}, dodgeCost={player.m_dodgeStaminaUsage.ToString(CultureInfo.InvariantCulture)}.");
            }
        }

        /// <summary>
        /// Any exception from GetAllPlayers is swallowed and leaves the list null, which skips the
        /// refresh.
        /// </summary>
        private static void RefreshAllPlayerRuntimeTweaks()
        {
            List<Player> players = null;
            try { players = Player.GetAllPlayers(); }
            catch { }

            if (players == null)
                return;

            // Iterates over a copy, so the game's player list is not enumerated while tweaks are
            // applied.
            foreach (Player player in players.ToArray())
                if (player != null)
                    ApplyPlayerRuntimeTweaks(player);
        }

        private static void RestoreAllPlayerRuntimeTweaks()
        {
            // Iterates over a snapshot of the dictionary because it is cleared right after.
            foreach (KeyValuePair<Player, PlayerRuntimeDefaults> entry in PlayerRuntimeDefaultsByPlayer.ToList())
                if (entry.Key != null)
                    entry.Value.Restore(entry.Key);

            PlayerRuntimeDefaultsByPlayer.Clear();
            // The movement cache table is replaced with a new instance rather than emptied.
            EquipmentMovementModifierByPlayer = new ConditionalWeakTable<Player, EquipmentMovementModifierCache>();
        }

        /// <summary>
        /// Recovery rate is clamped to 0..10. With the Vanilla curve and a rate of 1 the game's
        /// regen is restored. Otherwise, for example with baseRegen 6, multiplier 1 and 25 of 100
        /// stamina (normalized 0.25), the default branch gives 6 + 0.75 × 6 = 10.5, Reverted gives
        /// 6 + 0.25 × 6 = 7.5 and Constant gives 9; each result is then multiplied by the rate, so
        /// a rate of 1.5 turns 10.5 into 15.75.
        /// </summary>
        private static void ApplyConfiguredStaminaRegenCurve(Player player, PlayerRuntimeDefaults defaults)
        {
            float recoveryRate = Mathf.Clamp(StaminaRecoveryRate.Value, 0f, 10f);
            if (StaminaRegenCurve.Value == StaminaRegenCurveMode.Vanilla && Mathf.Approximately(recoveryRate, 1f))
            {
                defaults.RestoreStaminaRegen(player);
                return;
            }

            // Max of 1 keeps the division defined when max stamina is 0.
            float maxStamina = Mathf.Max(1f, player.GetMaxStamina());
            // Clamp01 makes negative stamina count as empty and stamina above max count as full.
            float normalized = Mathf.Clamp01(GetPlayerStamina(player) / maxStamina);
            float baseRegen = Mathf.Max(0f, defaults.GetStaminaRegenBase(player));
            float baseMultiplier = defaults.GetStaminaRegenTimeMultiplierBase(player);

            // The default branch also covers the Vanilla mode when the rate differs from 1.
            float regen = StaminaRegenCurve.Value switch
            {
                StaminaRegenCurveMode.Constant => 9f,
                StaminaRegenCurveMode.Reverted => baseRegen + normalized * baseRegen * baseMultiplier,
                _ => baseRegen + (1f - normalized) * baseRegen * baseMultiplier
            };

            defaults.ApplyStaminaRegen(player, regen * recoveryRate, 0f);
        }

        public static void PlayerAwakePostfix(Player __instance)
        {
            if (__instance == null)
                return;

            ApplyPlayerRuntimeTweaks(__instance);
        }

        /// <summary>
        /// Runs on every stats update because the regen curve depends on current stamina. When the
        /// mod is off or negative stamina is disabled, any leftover negative stamina is raised to
        /// 0.
        /// </summary>
        public static void PlayerUpdateStatsFixedPrefix(Player __instance)
        {
            if (__instance == null)
                return;

            if (ModActive)
            {
                PlayerRuntimeDefaults defaults = GetOrCapturePlayerRuntimeDefaults(__instance);
                ApplyConfiguredStaminaRegenCurve(__instance, defaults);
            }

            if (!ModActive || !EnableNegativeStamina.Value)
            {
                if (GetPlayerStamina(__instance) < 0f)
                    SetPlayerStamina(__instance, 0f);
            }
        }

        /// <summary>
        /// Sums the configured modifier across the eight equipment slots; a null player gives 0.
        /// </summary>
        private static float CalculateConfiguredEquipmentMovementModifier(Player player)
        {
            if (player == null)
                return 0f;

            return 0f +
                GetConfiguredMovementModifier(HumanoidRightItemRef.Invoke(player)) +
                GetConfiguredMovementModifier(HumanoidLeftItemRef.Invoke(player)) +
                GetConfiguredMovementModifier(HumanoidChestItemRef.Invoke(player)) +
                GetConfiguredMovementModifier(HumanoidLegItemRef.Invoke(player)) +
                GetConfiguredMovementModifier(HumanoidHelmetItemRef.Invoke(player)) +
                GetConfiguredMovementModifier(HumanoidShoulderItemRef.Invoke(player)) +
                GetConfiguredMovementModifier(HumanoidUtilityItemRef.Invoke(player)) +
                GetConfiguredMovementModifier(HumanoidTrinketItemRef.Invoke(player));
        }

        /// <summary>
        /// Same slots summed with the game's per-item modifier. Unlike the configured sum, this
        /// method has no null-player check.
        /// </summary>
        private static float CalculateNativeEquipmentMovementModifier(Player player)
        {
            return 0f +
                GetMovementModifier(HumanoidRightItemRef.Invoke(player)) +
                GetMovementModifier(HumanoidLeftItemRef.Invoke(player)) +
                GetMovementModifier(HumanoidChestItemRef.Invoke(player)) +
                GetMovementModifier(HumanoidLegItemRef.Invoke(player)) +
                GetMovementModifier(HumanoidHelmetItemRef.Invoke(player)) +
                GetMovementModifier(HumanoidShoulderItemRef.Invoke(player)) +
                GetMovementModifier(HumanoidUtilityItemRef.Invoke(player)) +
                GetMovementModifier(HumanoidTrinketItemRef.Invoke(player));
        }


        /// <summary>
        /// Stores both sums in one cache entry. ConditionalWeakTable.Add throws on an existing key,
        /// so the old entry is removed first.
        /// </summary>
        private static EquipmentMovementModifierCache RecalculateEquipmentMovementModifier(Player player)
        {
            if (player == null)
                return null;

            EquipmentMovementModifierCache cache = new EquipmentMovementModifierCache(
                CalculateConfiguredEquipmentMovementModifier(player),
                CalculateNativeEquipmentMovementModifier(player));
            EquipmentMovementModifierByPlayer.Remove(player);
            EquipmentMovementModifierByPlayer.Add(player, cache);

            if (IsDebugLogChannelEnabled("ArmorEquipment") && TryBeginDebugLog("movement-modifier-cache:" + player.GetInstanceID().ToString(), 0.5f))
                Log.LogInfo($"Rebuilt configured equipment movement modifier for {SafeName(player)} at equipment/config boundary: total={cache.Total.ToString(CultureInfo.InvariantCulture)}, change from native items={cache.Delta.ToString(CultureInfo.InvariantCulture)}.");

            return cache;
        }
        /// <summary>
        /// Non-player humanoids are ignored. RefreshSdwPair runs whether or not the mod is active;
        /// when the mod is inactive the cached modifier is discarded instead of rebuilt.
        /// </summary>
        public static void HumanoidSetupEquipmentPostfix(Humanoid __instance)
        {
            if (__instance is not Player player)
                return;

            RefreshSdwPair(player);

            if (!ModActive)
            {
                EquipmentMovementModifierByPlayer.Remove(player);
                return;
            }

            RecalculateEquipmentMovementModifier(player);
        }

        /// <summary>
        /// Adds the cached Delta, logged as the change from native items, to the game's result. If
        /// no cache exists for this player it is rebuilt lazily here.
        /// </summary>
        public static void PlayerGetEquipmentMovementModifierPostfix(Player __instance, ref float __result)
        {
            if (!ModActive || __instance == null)
                return;

            if (!EquipmentMovementModifierByPlayer.TryGetValue(__instance, out EquipmentMovementModifierCache cache))
                cache = RecalculateEquipmentMovementModifier(__instance);

            if (cache != null)
                __result += cache.Delta;
        }

        /// <summary>
        /// Replaces the first tooltip line that starts with the movement-modifier tag. For example,
        /// an item modifier of -0.1 becomes "-10%"; if the player's total is -0.25, " (total -25%)"
        /// is appended. The "+0;-0" format puts a sign on both positive and negative values. A
        /// modifier of about 0 removes the line.
        /// </summary>
        public static void PlayerAppendEquipmentModifierTooltipsPostfix(Player __instance, ItemDrop.ItemData item, StringBuilder sb)
        {
            if (!ModActive || __instance == null || item?.m_shared == null || IsWeaponIgnored(item) || sb == null)
                return;

            float itemModifier = GetConfiguredMovementModifier(item);
            string tag = "\n$item_movement_modifier:";
            int existingStart = sb.ToString().IndexOf(tag, StringComparison.Ordinal);
            string replacement = string.Empty;

            if (!Mathf.Approximately(itemModifier, 0f))
            {
                replacement = tag + " <color=orange>" + (itemModifier * 100f).ToString("+0;-0", CultureInfo.InvariantCulture) + "%</color>";
                float totalModifier = __instance.GetEquipmentMovementModifier();
                if (!Mathf.Approximately(totalModifier, itemModifier))
                    replacement += " ($item_total:<color=yellow>" + (totalModifier * 100f).ToString("+0;-0", CultureInfo.InvariantCulture) + "%</color>)";
            }

            if (existingStart < 0)
            {
                if (replacement.Length > 0)
                    sb.Append(replacement);
                return;
            }

            // Starts one past the tag's leading newline and stops at the next newline or at the
            // end, so the removed span is exactly the old line without the following line break.
            int existingEnd = existingStart + 1;
            while (existingEnd < sb.Length && sb[existingEnd] != '\n')
                existingEnd++;

            sb.Remove(existingStart, existingEnd - existingStart);

            if (replacement.Length > 0)
                sb.Insert(existingStart, replacement);
        }

        /// <summary>
        /// Records stamina only when it is negative, just before SetMaxStamina runs. The postfix
        /// writes it back if the game's method raised it to 0 or above.
        /// </summary>
        public static void PlayerSetMaxStaminaPrefix(Player __instance)
        {
            if (!ModActive || !EnableNegativeStamina.Value || __instance == null)
                return;

            float currentStamina = GetPlayerStamina(__instance);
            if (currentStamina < 0f)
                NegativeStaminaBeforeMaxClamp[__instance] = currentStamina;
        }

        public static void PlayerSetMaxStaminaPostfix(Player __instance)
        {
            if (__instance == null || !NegativeStaminaBeforeMaxClamp.TryGetValue(__instance, out float negativeStamina))
                return;

            // The record is removed before the mod checks, so a stale value cannot carry into a
            // later call.
            NegativeStaminaBeforeMaxClamp.Remove(__instance);

            if (!ModActive || !EnableNegativeStamina.Value)
                return;

            if (GetPlayerStamina(__instance) >= 0f)
            {
                SetPlayerStamina(__instance, negativeStamina);

                if (Debug(DebugNegativeStamina) && TryBeginDebugLog("neg-stamina-preserve:" + __instance.GetInstanceID().ToString(), 0.5f))
                    Log.LogInfo($"Preserved negative stamina through SetMaxStamina for {SafeName(__instance)}: {negativeStamina.ToString(CultureInfo.InvariantCulture)}.");
            }
        }

        /// <summary>
        /// Records current eitr before SetMaxEitr only when the configured base eitr bonus is above
        /// 0, so the postfix can undo a clamp to the game's lower maximum.
        /// </summary>
        public static void PlayerSetMaxEitrPrefix(Player __instance)
        {
            if (!ModActive || __instance == null || PlayerBaseEitr == null)
                return;

            if (Mathf.Max(0f, PlayerBaseEitr.Value) <= 0f)
                return;

            PlayerEitrBeforeMaxClamp[__instance] = __instance.GetEitr();
        }

        /// <summary>
        /// Adds the bonus on top of the maximum the game just set. For example, with a bonus of 20,
        /// a game maximum of 30 and eitr of 45 before the call (clamped by the game to 30), the max
        /// becomes 50 and eitr goes back to 45, then is clamped to 0..50.
        /// </summary>
        public static void PlayerSetMaxEitrPostfix(Player __instance)
        {
            if (!ModActive || __instance == null || PlayerBaseEitr == null)
                return;

            float baseEitrBonus = Mathf.Max(0f, PlayerBaseEitr.Value);
            if (baseEitrBonus <= 0f)
            {
                // With no bonus, any leftover record is cleared and the game's values stay as they
                // are.
                PlayerEitrBeforeMaxClamp.Remove(__instance);
                return;
            }

            float adjustedMaxEitr = __instance.GetMaxEitr() + baseEitrBonus;
            float adjustedEitr = __instance.GetEitr();
            float targetEitr = adjustedEitr;

            if (PlayerEitrBeforeMaxClamp.TryGetValue(__instance, out float eitrBeforeMaxClamp))
            {
                PlayerEitrBeforeMaxClamp.Remove(__instance);

                // The recorded value can only raise eitr; it never lowers it below the value after
                // the call.
                if (eitrBeforeMaxClamp > adjustedEitr)
                    targetEitr = Mathf.Max(adjustedEitr, eitrBeforeMaxClamp);
            }

            // Both values are written straight into the fields through refs, not through the
            // game's setters.
            PlayerMaxEitrRef(__instance) = adjustedMaxEitr;
            PlayerEitrRef(__instance) = Mathf.Clamp(targetEitr, 0f, adjustedMaxEitr);
        }

        /// <summary>
        /// Negative stamina reads as 0 only while HudStaminaReadScopeDepth is above 0; other reads
        /// still return the negative value.
        /// </summary>
        public static void PlayerGetStaminaHudClampPostfix(Player __instance, ref float __result)
        {
            if (!ModActive || !EnableNegativeStamina.Value || __instance == null || __result >= 0f)
                return;

            if (HudStaminaReadScopeDepth > 0)
                __result = 0f;
        }

        public static void PlayerGetStaminaPercentageHudClampPostfix(Player __instance, ref float __result)
        {
            if (!ModActive || !EnableNegativeStamina.Value || __instance == null || __result >= 0f)
                return;

            if (HudStaminaReadScopeDepth > 0)
                __result = 0f;
        }

        /// <summary>
        /// Scales only the food portion above the player's base. For example, baseHP 25, food total
        /// hp 85 and a factor of 1.5 give 25 + 60 × 1.5 = 115. Eitr has no base, so its whole total
        /// is scaled. A config entry that is null counts as a factor of 1.
        /// </summary>
        public static void PlayerGetTotalFoodValuePostfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (!ModActive || __instance == null)
                return;

            float hpFactor = FoodHealthMultiplier == null ? 1f : Mathf.Clamp(FoodHealthMultiplier.Value, 0f, 10f);
            float staminaFactor = FoodStaminaMultiplier == null ? 1f : Mathf.Clamp(FoodStaminaMultiplier.Value, 0f, 10f);
            float eitrFactor = FoodEitrMultiplier == null ? 1f : Mathf.Clamp(FoodEitrMultiplier.Value, 0f, 10f);
            if (Mathf.Approximately(hpFactor, 1f) && Mathf.Approximately(staminaFactor, 1f) && Mathf.Approximately(eitrFactor, 1f))
                return;

            // Exceptions thrown while reading or writing the values are swallowed.
            try
            {
                float baseHp = __instance.m_baseHP;
                float baseStamina = __instance.m_baseStamina;
                hp = baseHp + Mathf.Max(0f, hp - baseHp) * hpFactor;
                stamina = baseStamina + Mathf.Max(0f, stamina - baseStamina) * staminaFactor;
                eitr = Mathf.Max(0f, eitr) * eitrFactor;
            }
            catch { }

            if (ShouldLogDebug("Consumables", "food-values", 0.5f))
                WriteDebugEvent("Consumables", $"Food-adjusted totals: health={hp}, stamina={stamina}, eitr={eitr}; foodFactors={hpFactor}/{staminaFactor}/{eitrFactor}.");
        }

        /// <summary>
        /// The original method runs unless the cheat mode is active, or the mod is active and
        /// MustEatUniqueFood is explicitly false; null input or a non-food item also falls back to
        /// it. When it is overridden, eating is allowed with fewer than three food slots filled or
        /// when any food can be eaten again.
        /// </summary>
        public static bool PlayerCanEatPrefix(Player __instance, ItemDrop.ItemData item, bool showMessages, ref bool __result)
        {
            if (!IsCheatFestActive() && (!ModActive || MustEatUniqueFood?.Value != false)
                || __instance == null || item == null || item.m_shared == null || item.m_shared.m_food <= 0f)
                return true;

            List<Player.Food> foods = GetPlayerFoodList(__instance);
            if (foods == null)
                return true; // leave Valheim's native behavior intact if field layout is unavailable

            // Repeated foods are the point here: three of the same item may activate at once.
            if (foods.Count < 3 || foods.Any(food => food != null && food.CanEatAgain()))
            {
                __result = true;
                return false;
            }

            if (showMessages)
                __instance.Message(MessageHud.MessageType.Center, "$msg_isfull");

            __result = false;
            return false;
        }

        /// <summary>
        /// Swaps the inventory's RemoveOneItem(ItemData) call in ConsumeItem for
        /// RemoveConsumedItem, which is passed by name to the shared replacement helper.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerConsumeItemNoConsumptionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo removeOne = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveOneItem), new[] { typeof(ItemDrop.ItemData) });
            return ReplaceConsumptionRemoval(instructions, removeOne, nameof(RemoveConsumedItem));
        }

        /// <summary>
        /// For food or items with a consume status effect, when no-consumption is active for the
        /// player, returns true without removing anything; otherwise RemoveOneItem runs and its
        /// result is returned.
        /// </summary>
        private static bool RemoveConsumedItem(Inventory inventory, ItemDrop.ItemData item, Player player)
        {
            bool isConsumable = item?.m_shared != null && (item.m_shared.m_food > 0f || item.m_shared.m_consumeStatusEffect != null);
            return IsNoConsumptionActiveForPlayer(player) && isConsumable || inventory.RemoveOneItem(item);
        }
    }
}
