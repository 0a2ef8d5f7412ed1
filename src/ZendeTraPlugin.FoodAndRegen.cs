/*
 * Changes how players eat, spend and regain stamina, health and eitr, take fall damage, gain
 * adrenaline and keep timed buffs, through Harmony prefixes, postfixes and transpilers. Prefixes
 * that return false skip the native method entirely, and postfixes adjust the native result or a
 * ref multiplier after it runs. Transpilers search the native IL for exactly one expected
 * instruction pattern and swap in calls to static helpers here; on any mismatch they report it and
 * leave that behaviour native. Prefix/postfix pairs on status-effect regen share the pre-call
 * value through Harmony's __state, so the postfix can scale only the native contribution. Most
 * behaviour is gated on ModActive or Cheat Fest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ConditionalConfigSync;
using static ZendeTra.ZendeTraPlugin;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        /// <summary>
        /// Replaces the genuine repeated vanilla removal calls without changing vanilla's
        /// argument validation/setup. The replacement is staged immediately before each call.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceConsumptionRemoval(
            IEnumerable<CodeInstruction> instructions,
            MethodInfo native,
            string replacement)
        {
            var code = instructions.ToList();
            // Both the first position and the total count are taken, so a method that calls the
            // native removal twice is left untouched rather than half patched.
            int index = native == null ? -1 : code.FindIndex(instruction => instruction.Calls(native));
            int count = native == null ? 0 : code.Count(instruction => instruction.Calls(native));
            if (index < 0 || count != 1)
                return SkipTranspiler(code, $"Expected one native {native?.Name ?? "item removal"} call for {replacement}; consumption was left native.");

            // The Ldarg_0 is inserted just before the replaced call, after the native arguments
            // are already on the stack. The replacement therefore receives the native call's stack
            // operands followed by the patched method's first argument.
            var stateInstance = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception blocks move to the new first instruction, so branches that
            // targeted the original call still land at the start of the replacement sequence.
            code[index].MoveLabelsTo(stateInstance);
            code[index].MoveBlocksTo(stateInstance);
            code[index] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), replacement));
            code.Insert(index, stateInstance);
            return code;
        }

        private static bool IsNoConsumptionActiveForPlayer(Player player)
        {
            // Only the local player qualifies, so remote or null players always consume normally.
            if (player == null || Player.m_localPlayer != player)
                return false;

            // A missing NoConsumption entry counts as off, so only Cheat Fest can enable it then.
            return IsCheatFestActive() || (ModActive && (NoConsumption?.Value ?? false));
        }

        public static bool PlayerEatFoodPrefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The custom path runs only under Cheat Fest, or with the mod active and
            // MustEatUniqueFood explicitly false; a null entry is not false, so native eating
            // runs. Non-food items (m_food <= 0) also go native.
            if ((!IsCheatFestActive() && (!ModActive || MustEatUniqueFood?.Value != false)) || __instance == null || item is null || item.m_shared is null || item.m_shared.m_food <= 0f)
                return true;

            var foods = GetPlayerFoodList(__instance);
            // If the food list cannot be read, native eating runs instead of failing the eat.
            if (foods is null)
                return true;

            Player.Food destination = null;
            bool createdDestination = false;
            // Three slots are assumed; with fewer in use a fresh entry is created but only added
            // once all its fields are filled.
            if (foods.Count < 3)
            {
                destination = new Player.Food();
                createdDestination = true;
            }
            else
            {
                // With all slots full, the replaceable food with the least remaining time is
                // overwritten; foods that cannot be eaten again are never chosen. No uniqueness
                // check is made, so the same food can fill several slots.
                destination = foods.Where(food => food is not null && food.CanEatAgain()).OrderBy(food => food.m_time).FirstOrDefault();
            }

            if (destination == null)
            {
                // Returning false with a false result skips native eating entirely, so no food is
                // consumed and no native message appears.
                __result = false;
                return false;
            }

            // Only positive stats are shown, formatted with the invariant culture so decimal
            // separators do not depend on the player's locale.
            string text = "";
            if (item.m_shared.m_food > 0f) text += " +" + item.m_shared.m_food.ToString(CultureInfo.InvariantCulture) + " $item_food_health ";
            if (item.m_shared.m_foodStamina > 0f) text += " +" + item.m_shared.m_foodStamina.ToString(CultureInfo.InvariantCulture) + " $item_food_stamina ";
            if (item.m_shared.m_foodEitr > 0f) text += " +" + item.m_shared.m_foodEitr.ToString(CultureInfo.InvariantCulture) + " $item_food_eitr ";
            __instance.Message(MessageHud.MessageType.Center, text);
            // The drop prefab name is preferred over the shared display name when a prefab exists.
            destination.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            destination.m_item = item;
            destination.m_time = item.m_shared.m_foodBurnTime;
            destination.m_health = item.m_shared.m_food;
            destination.m_stamina = item.m_shared.m_foodStamina;
            destination.m_eitr = item.m_shared.m_foodEitr;
            if (createdDestination) foods.Add(destination);

            Game.instance.IncrementPlayerStat(PlayerStatType.FoodEaten, 1f);
            Game.instance.GetPlayerProfile().IncrementStatFoodEaten(item.m_shared.m_name, 1f, item.m_cheated);
            // Native UpdateFood is run immediately so the player's maximum health, stamina and
            // eitr reflect the new slot without waiting for the next tick.
            InvokePlayerUpdateFood(__instance);

            if (IsDebugLogChannelEnabled("Consumables"))
            {
                string itemName = item.m_shared.m_name ?? destination.m_name;
                // Logging is throttled per player to once every half second.
                if (TryBeginDebugLog($"food-unique-disabled:{__instance.GetInstanceID()}", 0.5f))
                    Log.LogInfo($"Duplicate food allowed {SafeName(__instance)} to eat {itemName}; food slots now {foods.Count}/3; Cheat Fest={IsCheatFestActive()}.");
            }

            __result = true;
            return false;
        }

        private static List<Player.Food> GetPlayerFoodList(Player player)
        {
            // Any exception yields null, which makes the eating prefix fall back to native eating.
            try { return player.GetFoods(); }
            catch { return null; }
        }

        private static void InvokePlayerUpdateFood(Player player)
        {
            // The method is looked up by reflection on each call and invoked with a zero time step
            // and a true flag; a missing method makes the null-conditional skip the call.
            try { AccessTools.Method(typeof(Player), "UpdateFood")?.Invoke(player, new object[] { 0f, true }); }
            catch (Exception ex)
            {
                // Failures are only logged, throttled to once every two seconds per player,
                // because the food slot has already been written.
                if (IsDebugLogChannelEnabled("Consumables") && TryBeginDebugLog($"food-update-failed:{player.GetInstanceID()}", 2f))
                    Log.LogInfo("Could not invoke Player.UpdateFood after custom food-slot update: " + ex.Message);
            }
        }

        public static void PlayerHaveStaminaPostfix(Player __instance, float amount, ref bool __result)
        {
            // Negative requests are left to native, and the souls-like zero-floor scope keeps the
            // native result as well.
            if (!ModActive || !EnableNegativeStamina.Value || __instance == null || amount < 0f)
                return;
            if (IsSoulsLikeZeroFloorScope(__instance))
                return;

            float current = GetPlayerStamina(__instance);
            float floor = GetNegativeStaminaFloor();
            // Without a gate config entry, the PositiveOnlyLegacy mode is used.
            NegativeStaminaActionGateMode gateMode = NegativeStaminaActionGate != null ? (NegativeStaminaActionGateMode)NegativeStaminaActionGate.Value : NegativeStaminaActionGateMode.PositiveOnlyLegacy;
            bool allowed = IsNegativeStaminaActionAllowed(current, amount, floor, gateMode);
            // A debug line is written only when the modded answer differs from native, so
            // unchanged checks stay silent.
            if (__result != allowed && Debug(DebugNegativeStamina))
            {
                if (TryBeginDebugLog("neg-stamina-gate:" + __instance.GetInstanceID().ToString(), 0.5f))
                    Log.LogInfo($"Negative stamina gate for {SafeName(__instance)}: current={current.ToString(CultureInfo.InvariantCulture)}, requested={amount.ToString(CultureInfo.InvariantCulture)}, floor={floor.ToString(CultureInfo.InvariantCulture)}, mode={gateMode}, vanilla={__result}, modded={allowed}.");
            }
            __result = allowed;
        }

        public static bool PlayerRpcUseStaminaPrefix(Player __instance, float v)
        {
            if (!ModActive || !EnableNegativeStamina.Value || __instance == null)
                return true;
            // A zero or NaN spend is swallowed completely: native is skipped and stamina and the
            // regen timer stay unchanged.
            if (v == 0f || float.IsNaN(v))
                return false;
            // Negative amounts go to native handling.
            if (v < 0f)
                return true;

            float current = GetPlayerStamina(__instance);
            float floor = GetNegativeStaminaFloor();
            bool soulsLikeZeroFloor = IsSoulsLikeZeroFloorScope(__instance);
            // Outside the souls-like scope, stamina may go below zero down to the floor; for
            // example current 10, spend 25, floor -30 gives -15, while current -20, spend 25
            // clamps to -30.
            float next = soulsLikeZeroFloor
                ? SoulsLikeZeroFloorStamina(current, v)
                : Mathf.Max(floor, current - v);

            SetPlayerStamina(__instance, next);
            // The regen delay timer is restarted by hand, since the native spend that would do so
            // is skipped by returning false.
            PlayerStaminaRegenTimerRef.Invoke(__instance) = __instance.m_staminaRegenDelay;
            if (Debug(DebugNegativeStamina))
            {
                if (TryBeginDebugLog("neg-stamina-spend:" + __instance.GetInstanceID().ToString(), 0.25f))
                    Log.LogInfo($"Negative stamina spend for {SafeName(__instance)}: {current.ToString(CultureInfo.InvariantCulture)} - {v.ToString(CultureInfo.InvariantCulture)} => {next.ToString(CultureInfo.InvariantCulture)}; floor={floor.ToString(CultureInfo.InvariantCulture)}, soulsLikeZeroFloor={soulsLikeZeroFloor}.");
            }
            return false;
        }

        public static void PlayerUpdateDodgePostfix(Player __instance)
        {
            if (__instance == null)
                return;

            // While a roll-cancel attack is starting, the animation speed is neither applied nor
            // restored.
            if (IsRollCancelAttackStarting(GetCurrentAttackInstance(__instance)))
                return;

            // Configured speed is clamped to 0.05–5; a speed of 1, an inactive mod or not dodging
            // restores any earlier tweak.
            float speed = ModActive ? Mathf.Clamp(RollAnimationSpeed.Value, 0.05f, 5f) : 1f;
            if (!ModActive || Mathf.Approximately(speed, 1f) || !__instance.InDodge())
            {
                RestoreDodgeAnimationSpeedTweaks(__instance);
                return;
            }

            ApplyDodgeAnimationSpeedIfConfigured(__instance, speed);
        }

        public static void SEManApplyArmorModsPrefix(SEMan __instance, ref float armor)
        {
            if (!ModActive || __instance is null)
                return;

            if (!TryGetSEManCharacter(__instance, out var character) || !UsesPlayerCombatRules(character))
                return;

            // Negative configured armor becomes 0, which adds nothing.
            float baseArmor = Mathf.Max(0f, PlayerBaseArmor.Value);
            if (baseArmor <= 0f)
                return;

            // Being a prefix, the base armor is added to the incoming value before the native
            // status-effect armor modifiers act on it.
            armor += baseArmor;
            if (Debug(DebugPlayerSystems) && TryBeginDebugLog("base-armor:" + character.GetInstanceID().ToString(), 5f))
                Log.LogInfo($"Added base armor {baseArmor.ToString(CultureInfo.InvariantCulture)} before status armor modifiers for {SafeName(character)}.");
        }

        public static void SEManModifyStaminaRegenPostfix(SEMan __instance, ref float staminaMultiplier)
        {
            if (!ModActive || __instance is null)
                return;

            if (!TryGetSEManCharacter(__instance, out var character) || !TryGetPlayerCombatHumanoid(character, out var player))
                return;

            // Both the public blocking state and the internal blocking flag must be set.
            if (!player.IsBlocking() || !HumanoidInternalBlockingRef.Invoke(player))
                return;

            ItemDrop.ItemData blocker = GetActiveBlocker(player);
            // The weapon-profile scope stays open until the method returns, so every config read
            // below resolves against the blocker's profile.
            using var scope = EnterWeaponProfileConfigScope(blocker);
            if (IsWeaponIgnored(blocker) || !IsItemFeatureEnabled(blocker, ModFeature.Blocking))
                return;

            // The global factor and the per-item factor are each clamped to 0–10 and multiplied;
            // for example global 0.5 with a shield factor of 0.5 gives 0.25. Without a blocker
            // item only the global factor applies.
            float globalMultiplier = Mathf.Clamp(GlobalBlockingStaminaRegenMultiplier.Value, 0f, 10f);
            if (blocker?.m_shared != null)
            {
                if (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    // Shields use their shield-type config, staffs their staff block config, and
                    // everything else the config of its classified weapon type.
                    globalMultiplier *= Mathf.Clamp(GetShieldTypeBlockConfig(blocker).BlockingStaminaRegenMultiplier.Value, 0f, 10f);
                }
                else if (TryGetStaffBlockConfig(blocker, out var staffBlock))
                {
                    globalMultiplier *= Mathf.Clamp(staffBlock.BlockingStaminaRegenMultiplier.Value, 0f, 10f);
                }
                else
                {
                    globalMultiplier *= Mathf.Clamp(GetConfig(ClassifyWeaponForEquipmentContext(blocker)).GetBlockingStaminaRegenMultiplier(), 0f, 10f);
                }
            }

            // A factor approximately equal to 1 leaves the multiplier untouched.
            if (!Mathf.Approximately(globalMultiplier, 1f))
                staminaMultiplier *= globalMultiplier;

            if (ShouldLogDebug("PlayerSystems", "block-regen", 0.5f))
                WriteDebugEvent("PlayerSystems", $"Blocking stamina regen factor={globalMultiplier}; combined status/block result={staminaMultiplier}.");
        }

        /// <summary>
        /// Last priority makes this postfix run after other postfixes on the same method, including
        /// the blocking one, so its zero cannot be scaled back up.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void SEManModifyStaminaRegenAirbornePostfix(SEMan __instance, ref float staminaMultiplier)
        {
            // The check applies only when the option is on, the mod is active and the SEMan
            // belongs to the local player.
            if (!(NoStaminaRegenerationWhileAirborne?.Value ?? false) ||
                !ModActive ||
                !TryGetSEManCharacter(__instance, out var character) ||
                !ReferenceEquals(character, Player.m_localPlayer) ||
                !(character is Player player))
            {
                return;
            }

            // A standalone Resources off switch disables GCO's airborne disable policy
            // as well, even if the global feature selector remains on.
            if (TryGetFeatureGlobalToggle(ModFeature.Resources, out var resourcesEnabled) &&
                !resourcesEnabled.Value)
            {
                return;
            }

            // Setting the multiplier to zero stops all stamina regeneration while airborne,
            // whatever earlier factors produced.
            if (IsPlayerAirborneForStaminaRegeneration(player))
                staminaMultiplier = 0f;
        }

        public static void SEManModifyHealthRegenPostfix(SEMan __instance, ref float regenMultiplier)
        {
            if (!ModActive || __instance is null)
                return;

            if (!TryGetSEManCharacter(__instance, out var character) || !UsesPlayerCombatRules(character))
                return;

            // The rate is clamped to 0–10; 0 stops regeneration for players under combat rules.
            float healingRate = Mathf.Clamp(PlayerHealingRate.Value, 0f, 10f);
            if (Mathf.Approximately(healingRate, 1f))
                return;

            regenMultiplier *= healingRate;
            if (ShouldLogDebug("PlayerSystems", "healing-regen", 0.5f))
                WriteDebugEvent("PlayerSystems", $"Healing factor={healingRate}; resulting native/status regen factor={regenMultiplier}.");
        }

        public static IEnumerable<CodeInstruction> CharacterUpdateGroundContactFallDamageTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var clamp01 = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp01), new[] { typeof(float) });
            var candidates = new List<int>();
            // Looks for the native damage formula: subtract 4, divide by 16, Clamp01, times 100.
            for (int index = 0; index + 6 < code.Count; index++)
            {
                if (code[index].LoadsConstant(4d)
                    && code[index + 1].opcode == OpCodes.Sub
                    && code[index + 2].LoadsConstant(16d)
                    && code[index + 3].opcode == OpCodes.Div
                    && code[index + 4].Calls(clamp01)
                    && code[index + 5].LoadsConstant(100d)
                    && code[index + 6].opcode == OpCodes.Mul)
                {
                    candidates.Add(index);
                }
            }
            // Exactly one match is required; zero or several matches leave fall damage native.
            int formulaIndex = candidates.Count == 1 ? candidates[0] : -1;
            // The height gate is expected three instructions before the formula as a load of 4
            // followed by a ble.un branch that skips damage when the height is not above 4.
            int thresholdIndex = formulaIndex >= 3
                && code[formulaIndex - 3].LoadsConstant(4d)
                && (code[formulaIndex - 2].opcode == OpCodes.Ble_Un || code[formulaIndex - 2].opcode == OpCodes.Ble_Un_S)
                ? formulaIndex - 3 : -1;
            var isPlayer = AccessTools.Method(typeof(Character), nameof(Character.IsPlayer), Type.EmptyTypes);
            // An IsPlayer call must sit three instructions before the gate, and none of the six
            // instructions to be removed may carry labels or exception blocks, because removing
            // them would drop jump targets.
            if (thresholdIndex < 3 || !code[thresholdIndex - 3].Calls(isPlayer)
                || code.Skip(formulaIndex + 1).Take(6).Any(instruction => instruction.labels.Count > 0 || instruction.blocks.Count > 0))
            {
                return SkipTranspiler(code, "Native fall-height gate/formula did not match; fall damage was left native.");
            }

            // The instance IsPlayer call becomes a static call taking the same character already
            // on the stack.
            code[thresholdIndex - 3].opcode = OpCodes.Call;
            code[thresholdIndex - 3].operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(IsPlayerFallDamageTarget));
            // The formula is edited before the gate because it lies later in the list; inserting
            // at the gate first would shift the formula's indices.
            code[formulaIndex].opcode = OpCodes.Ldarg_0;
            code[formulaIndex].operand = null;
            code.RemoveRange(formulaIndex + 1, 6);
            // The stack now holds height then character, matching GetConfiguredFallDamage(height,
            // character).
            code.Insert(formulaIndex + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(GetConfiguredFallDamage))));
            // The gate's constant 4 becomes the character argument, and the inserted call turns it
            // into the configured start height used by the unchanged branch.
            code[thresholdIndex].opcode = OpCodes.Ldarg_0;
            code[thresholdIndex].operand = null;
            code.Insert(thresholdIndex + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(GetFallDamageStartHeight))));
            return code;
        }

        /// <summary>
        /// Also admits characters for which IsGcoFallenWarrior is true, not only players.
        /// </summary>
        private static bool IsPlayerFallDamageTarget(Character character) => character.IsPlayer() || IsGcoFallenWarrior(character);

        private static float GetFallDamageStartHeight(Character character)
        {
            if (!ModActive || !UsesPlayerCombatRules(character))
                return 4f;

            float height = Mathf.Max(0f, FallDamageBaseStartHeight.Value);
            // For example base 4, gain 0.1 per level and Jump skill 50 give a start height of 9.
            if (FallDamageScalesWithJumpLevel.Value)
                height += Mathf.Max(0f, character.GetSkillLevel(Skills.SkillType.Jump)) * Mathf.Max(0f, FallDamageStartHeightGainPerJumpLevel.Value);
            return height;
        }

        private static float GetConfiguredFallDamage(float height, Character character)
        {
            if (!ModActive || !UsesPlayerCombatRules(character))
                return Mathf.Clamp01((height - 4f) / 16f) * 100f;

            float startHeight = GetFallDamageStartHeight(character);
            // With start 9, 10 damage per meter and cap 100, a 15 meter fall gives 60; heights
            // below the start clamp to 0.
            return Mathf.Clamp((height - startHeight) * Mathf.Max(0f, FallDamagePerMeter.Value), 0f, Mathf.Max(0f, FallDamageCap.Value));
        }

        public static void SEManModifyRunStaminaDrainPostfix(SEMan __instance, ref float drain)
        {
            // When DrainRunStaminaDuringAttacksAndAirborne is on, or there is no positive drain,
            // native drain is kept.
            if (!ModActive || DrainRunStaminaDuringAttacksAndAirborne.Value || __instance is null || drain <= 0f)
                return;

            if (!TryGetSEManCharacter(__instance, out var character) || !TryGetPlayerCombatHumanoid(character, out var player))
                return;

            // Drain is removed only while attacking or not on the ground.
            if (!(player.InAttack() || !player.IsOnGround()))
                return;

            if (Debug(DebugPlayerSystems) && TryBeginDebugLog("run-stamina-suppressed:" + player.GetInstanceID().ToString(), 1f))
                Log.LogInfo($"Suppressed Shift/run stamina drain for {SafeName(player)} while {(player.InAttack() ? "attacking" : "airborne")}: drain={drain.ToString(CultureInfo.InvariantCulture)}.");

            drain = 0f;
        }

        public static void PlayerAddAdrenalinePrefix(Character __instance, ref float v)
        {
            // Only positive gains for characters under player combat rules are scaled, before
            // native adds them.
            if (!ModActive || !UsesPlayerCombatRules(__instance) || v <= 0f)
                return;

            using var scope = EnterWeaponProfileConfigScope(GetCurrentWeapon(__instance));
            if (!WeaponModifiersActive)
                return;

            float amount = v;
            // Parry scaling applies only inside a block context for this same character.
            if (CurrentBlockAdrenalineContextDepth > 0 && ReferenceEquals(__instance, CurrentBlockAdrenalineContextPlayer))
            {
                var blocker = CurrentBlockAdrenalineContextBlocker;
                // Capture the vanilla parry intent before applying a per-weapon AnimSpeed
                // adrenaline override. This relationship is independent of the weapon class.
                if (blocker?.m_shared is { } shared)
                {
                    float perfectAdrenaline = shared.m_perfectBlockAdrenaline;
                    // A gain equal to the blocker's perfect-block adrenaline is treated as a
                    // parry; the comparison uses the unscaled amount so later changes to v do not
                    // affect detection.
                    if (perfectAdrenaline > 0f && Mathf.Approximately(amount, perfectAdrenaline))
                    {
                        float parryMultiplier = Mathf.Clamp(GetConfiguredParryAdrenalineMultiplier(blocker), 0f, 20f);
                        if (!Mathf.Approximately(parryMultiplier, 1f))
                            v *= parryMultiplier;
                    }
                }
            }

            // With resources disabled for the active attack category, parry scaling stays but the
            // global rate is skipped.
            if (!IsWeaponFeatureEnabled(ResolveActiveAttackCategory(__instance, GetCurrentWeapon(__instance)), ModFeature.Resources))
                return;

            // Factors stack: perfect-block 5 with parry factor 2 and global 1.5 gives 15.
            float multiplier = GlobalAdrenalineRate != null ? Mathf.Clamp(GlobalAdrenalineRate.Value, 0f, 20f) : 1f;
            if (!Mathf.Approximately(multiplier, 1f))
                v *= multiplier;
        }

        public static IEnumerable<CodeInstruction> PlayerUpdateFoodTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var foodTime = AccessTools.Field(typeof(Player.Food), nameof(Player.Food.m_time));
            var foodRegen = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_foodRegen));
            var subtractionIndices = new List<int>();
            var regenIndices = new List<int>();
            // If either field cannot be resolved the loop does not run, both counts stay zero and
            // both mismatches are reported.
            for (int index = 0; !AnyMissing(foodTime, foodRegen) && index < code.Count; index++)
            {
                if (code[index].LoadsField(foodRegen))
                {
                    regenIndices.Add(index);
                }

                if (index + 3 >= code.Count || !code[index].LoadsField(foodTime))
                    continue;
                // The vanilla local is declared later, and operand equality is stricter
                // than the required stack instruction.
                bool decrementsRemainingTime = code[index + 1].IsLdloc() || code[index + 1].LoadsConstant(1d);
                if (decrementsRemainingTime &&
                    code[index + 2].opcode == OpCodes.Sub &&
                    code[index + 3].StoresField(foodTime))
                {
                    // The Sub itself is recorded, because a static call taking two floats and
                    // returning one leaves the stack exactly as Sub did.
                    subtractionIndices.Add(index + 2);
                }
            }

            // The time and regen patches are independent; one can apply while the other is left
            // native.
            if (subtractionIndices.Count == 1)
            {
                code[subtractionIndices[0]].opcode = OpCodes.Call;
                code[subtractionIndices[0]].operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(GetFoodTimeAfterTick));
            }
            else
            {
                ReportTranspilerMismatch($"Expected one native food-time decrement, found {subtractionIndices.Count}; permanent food was left native.");
            }

            if (regenIndices.Count == 1)
            {
                // Replacing the field load with a static call taking SharedData keeps the stack
                // shape: the object is consumed and a float is pushed.
                code[regenIndices[0]].opcode = OpCodes.Call;
                code[regenIndices[0]].operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(GetConfiguredFoodRegen));
            }
            else
            {
                ReportTranspilerMismatch($"Expected one native food-regen read, found {regenIndices.Count}; food healing was left native.");
            }

            return code;
        }

        /// <summary>
        /// Under Cheat Fest or with permanent food enabled, remaining time is returned unchanged,
        /// so food never runs out.
        /// </summary>
        private static float GetFoodTimeAfterTick(float remaining, float delta)
            => IsCheatFestActive() || (ModActive && (PermanentFoodBuffs?.Value ?? false))
                ? remaining
                : remaining - delta;

        public static float GetConfiguredFoodRegen(ItemDrop.ItemData.SharedData shared)
        {
            // A null SharedData yields zero regen instead of throwing.
            if (shared is null)
                return 0f;

            float vanillaRegen = shared.m_foodRegen;
            if (!ModActive)
                return vanillaRegen;

            // The multiplier is clamped to 0–50; vanilla regen 2 with multiplier 3 gives 6.
            float multiplier = FoodHealingRateMultiplier != null
                ? Mathf.Clamp(FoodHealingRateMultiplier.Value, 0f, 50f) : 1f;
            return Mathf.Max(0f, vanillaRegen * multiplier);
        }

        public static void SEStatsModifyStaminaRegenPrefix(SE_Stats __instance, ref float staminaRegen, ref float __state)
        {
            // The value before this effect's native modification is kept so the postfix can
            // isolate this effect's own contribution.
            __state = staminaRegen;
        }

        public static void SEStatsModifyStaminaRegenPostfix(SE_Stats __instance, float __state, ref float staminaRegen)
        {
            ApplyMeadRecoveryBonusMultiplier(__instance, __state, ref staminaRegen, MeadStaminaRecoveryBonusMultiplier);
        }

        public static void SEStatsModifyEitrRegenPrefix(SE_Stats __instance, ref float staminaRegen, ref float __state)
        {
            __state = staminaRegen;
        }

        public static void SEStatsModifyEitrRegenPostfix(SE_Stats __instance, float __state, ref float staminaRegen)
        {
            ApplyMeadRecoveryBonusMultiplier(__instance, __state, ref staminaRegen, MeadEitrRecoveryBonusMultiplier);
        }

        public static void SEStatsModifyHealthRegenPrefix(SE_Stats __instance, ref float regenMultiplier, ref float __state)
        {
            __state = regenMultiplier;
        }

        public static void SEStatsModifyHealthRegenPostfix(SE_Stats __instance, float __state, ref float regenMultiplier)
        {
            ApplyMeadRecoveryBonusMultiplier(__instance, __state, ref regenMultiplier, MeadHealthRegenBonusMultiplier);
        }

        private static void ApplyMeadRecoveryBonusMultiplier(StatusEffect effect, float before, ref float after, ConfigEntry<float> config)
        {
            // Only effects classified as meads are rescaled.
            if (!ModActive || effect == null || config == null || !IsMeadStatusEffect(effect))
                return;

            float multiplier = Mathf.Clamp(config.Value, 0f, 50f);
            if (Mathf.Approximately(multiplier, 1f))
                return;

            // Only this effect's change is scaled: before 1.0 and after 1.5 give a contribution of
            // 0.5; with multiplier 2 the result is 2.0.
            float contribution = after - before;
            if (Mathf.Approximately(contribution, 0f))
                return;

            after = before + contribution * multiplier;
            if (ShouldLogDebug("Consumables", "mead-contribution", 0.5f))
                WriteDebugEvent("Consumables", $"Mead recovery scaling: prior={before}, nativeContribution={contribution}, GCOFactor={multiplier}, result={after}.");
        }

        public static void StatusEffectUpdateStatusEffectPostfix(StatusEffect __instance)
        {
            if (__instance == null)
                return;

            // Cheat Fest applies only to effects on players, while the config options apply to any
            // character.
            bool cheatFest = IsCheatFestActive() && __instance.m_character is Player;
            if (cheatFest || (ModActive && (PermanentRestedBuff?.Value ?? false)))
            {
                if (__instance.NameHash() == SEMan.s_statusEffectRested)
                {
                    // Resetting the timer on every update keeps Rested from expiring; the return
                    // stops Rested from also being checked as a mead.
                    __instance.ResetTime();
                    return;
                }
            }

            if (cheatFest || (ModActive && (PermanentMeadBuffs?.Value ?? false)))
            {
                if (IsMeadStatusEffect(__instance))
                    __instance.ResetTime();
            }
        }

        private static bool IsMeadStatusEffect(StatusEffect se)
        {
            if (se == null)
                return false;
            // The classification is computed once per status effect instance and reused
            // afterwards.
            return MeadStatusEffectClassifications.GetValue(se, effect => new MeadStatusEffectClassification(ComputeMeadStatusEffectClassification(effect))).IsMead;
        }

        private static bool ComputeMeadStatusEffectClassification(StatusEffect se)
        {
            // Lowercased object name, display name, category and tooltip are joined, so a keyword
            // in any of them counts.
            string text = SafeLower(se.name) + " " + SafeLower(se.m_name) + " " + SafeLower(se.m_category) + " " + SafeLower(se.m_tooltip);
            // Plain substring matching counts any effect whose text contains one of these words,
            // including names that only embed one.
            return text.Contains("mead")
                || text.Contains("potion")
                || text.Contains("barleywine")
                || text.Contains("wine")
                || text.Contains("fire resistance")
                || text.Contains("frost resistance")
                || text.Contains("poison resistance")
                || text.Contains("lingering");
        }

        /// <summary>
        /// Explosive projectiles use VanillaPlayerBaseHealth as the radius value; others use 10
        /// meters.
        /// </summary>
        private static float DefaultProjectileLandingAlertRadiusMeters(bool explosive)
            => explosive ? VanillaPlayerBaseHealth : 10f;
    }
}
