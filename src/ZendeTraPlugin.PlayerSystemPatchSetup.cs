/*
 * Installs Harmony hooks on game methods for player stamina, food, movement, HUD bars, equipment,
 * items, status effects, spawn abilities, projectiles and AI. Every hook goes through
 * PatchExactMethod, which looks up one exact signature, records a failure and returns false when
 * the method is absent, and otherwise hands the named hook methods to ApplyHarmonyPatch.
 * ApplyHarmonyPatch installs them with TryPatch on the shared _harmony instance and remembers
 * patched targets in VanillaVikingScopeTargets until VanillaVikingScopesInstalled is set.
 * TryResolveFeature runs a member resolver and turns any missing members it adds into one logged
 * failure. The tail of the file refuses new immobilizing status effects through two
 * SEMan.AddStatusEffect prefixes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Installs every player, character, HUD, item and status-effect hook. A missing target or
        /// failed install is recorded by PatchExactMethod and does not stop the calls after it, so
        /// each hook is attempted even when earlier ones fail.
        /// </summary>
        private void PatchPlayerAndSystemTuning()
        {
            // The out-of-combat stamina and equip-while-running lookups both run before any hook
            // in this method is installed.
            ResolveOutOfCombatStaminaMembers();
            ResolveEquipWhileRunningMembers();
            // Awake, OnEnable, SetAlerted and UpdateAI all share one stamina-state postfix, so the
            // state is refreshed on creation, re-enable, alert change and each AI tick.
            PatchPostfix(typeof(BaseAI), nameof(BaseAI.Awake), Type.EmptyTypes,
                nameof(BaseAiStaminaStatePostfix));
            PatchPostfix(typeof(BaseAI), nameof(BaseAI.OnEnable), Type.EmptyTypes,
                nameof(BaseAiStaminaStatePostfix));
            PatchPostfix(typeof(BaseAI), nameof(BaseAI.SetAlerted), new[] { typeof(bool) },
                nameof(BaseAiStaminaStatePostfix));
            PatchPostfix(typeof(BaseAI), nameof(BaseAI.UpdateAI), new[] { typeof(float) },
                nameof(BaseAiStaminaStatePostfix));
            // OnDisable, OnDestroy and OnDeath share the removal postfix, so an AI that is
            // disabled, destroyed or killed is dropped by the same code.
            PatchPostfix(typeof(BaseAI), nameof(BaseAI.OnDisable), Type.EmptyTypes,
                nameof(BaseAiStaminaRemovedPostfix));
            PatchPostfix(typeof(BaseAI), nameof(BaseAI.OnDestroy), Type.EmptyTypes,
                nameof(BaseAiStaminaRemovedPostfix));
            PatchPostfix(typeof(BaseAI), nameof(BaseAI.OnDeath), Type.EmptyTypes,
                nameof(BaseAiStaminaRemovedPostfix));

            // When the Jump transpiler cannot be installed, this flag is cleared so that code
            // reading it can tell the jump check is absent. It is only ever cleared here, never
            // set true.
            if (!PatchExactMethod(typeof(Character), nameof(Character.Jump), new[] { typeof(bool) },
                    transpiler: nameof(CharacterJumpOutOfCombatTranspiler)))
            {
                OutOfCombatJumpCheckReady = false;
            }

            // Same pattern for the jump-spend transpiler on Player.OnJump, using a separate flag.
            // The two flags can end up different if only one of the two installs succeeds.
            if (!PatchExactMethod(typeof(Player), nameof(Player.OnJump), Type.EmptyTypes,
                    transpiler: nameof(PlayerOnJumpOutOfCombatTranspiler)))
            {
                OutOfCombatJumpSpendReady = false;
            }
            // Player.CheckRun gets a second transpiler further down (the equipment one). Each call
            // is its own install, so either one can fail while the other succeeds.
            PatchExactMethod(typeof(Player), "CheckRun", new[] { typeof(Vector3), typeof(float) },
                transpiler: nameof(PlayerCheckRunOutOfCombatTranspiler));
            PatchPostfix(typeof(Player), nameof(Player.Awake), Type.EmptyTypes,
                nameof(PlayerAwakePostfix));
            PatchPrefix(typeof(Player), nameof(Player.UpdateStats), new[] { typeof(float) },
                nameof(PlayerUpdateStatsFixedPrefix));
            PatchPostfix(typeof(Player), nameof(Player.HaveStamina), new[] { typeof(float) },
                nameof(PlayerHaveStaminaPostfix));
            PatchPrefix(typeof(Player), "RPC_UseStamina", new[] { typeof(long), typeof(float) },
                nameof(PlayerRpcUseStaminaPrefix));
            PatchPostfix(typeof(Player), "UpdateDodge", new[] { typeof(float) },
                nameof(PlayerUpdateDodgePostfix));
            PatchPrefix(typeof(Player), nameof(Player.HitWhileDodging), Type.EmptyTypes,
                nameof(PlayerHitWhileDodgingPrefix));
            // Priority.First makes this postfix run ahead of normal-priority postfixes on
            // GetEquipmentMovementModifier.
            PatchExactMethod(typeof(Player), nameof(Player.GetEquipmentMovementModifier),
                Type.EmptyTypes, postfix: nameof(PlayerGetEquipmentMovementModifierPostfix),
                priority: Priority.First);
            PatchPostfix(typeof(Player), nameof(Player.AppendEquipmentModifierTooltips),
                new[] { typeof(ItemDrop.ItemData), typeof(StringBuilder) },
                nameof(PlayerAppendEquipmentModifierTooltipsPostfix));
            // SetMaxStamina and SetMaxEitr each get a prefix and a postfix through separate calls.
            // A failure is therefore reported per hook, and one half of a pair can be installed
            // without the other.
            PatchPrefix(typeof(Player), nameof(Player.SetMaxStamina), new[] { typeof(float), typeof(bool) },
                nameof(PlayerSetMaxStaminaPrefix));
            PatchPostfix(typeof(Player), nameof(Player.SetMaxStamina), new[] { typeof(float), typeof(bool) },
                nameof(PlayerSetMaxStaminaPostfix));
            PatchPrefix(typeof(Player), nameof(Player.SetMaxEitr), new[] { typeof(float), typeof(bool) },
                nameof(PlayerSetMaxEitrPrefix));
            PatchPostfix(typeof(Player), nameof(Player.SetMaxEitr), new[] { typeof(float), typeof(bool) },
                nameof(PlayerSetMaxEitrPostfix));
            // SetControls is matched on its full parameter list: one Vector3 followed by eleven
            // bools. Any change to that list makes the lookup miss and neither the prefix nor the
            // jump-block transpiler is installed.
            PatchExactMethod(typeof(Player), nameof(Player.SetControls), new[]
                {
                    typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                    typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                    typeof(bool)
                }, nameof(PlayerSetControlsPrefix), transpiler: nameof(PlayerSetControlsJumpBlockRollTranspiler));
            PatchPrefix(typeof(Player), nameof(Player.AddAdrenaline), new[] { typeof(float) },
                nameof(PlayerAddAdrenalinePrefix));
            // The StartEmote prefix is installed only when the emote-cancel members resolve, so it
            // never runs without them.
            if (ResolveEmoteCancelingMembers())
            {
                PatchPrefix(typeof(Player), nameof(Player.StartEmote), new[] { typeof(string), typeof(bool) },
                    nameof(PlayerStartEmotePrefix));
            }
            PatchPostfix(typeof(Player), nameof(Player.GetStamina), Type.EmptyTypes,
                nameof(PlayerGetStaminaHudClampPostfix));
            PatchPostfix(typeof(Player), nameof(Player.GetStaminaPercentage), Type.EmptyTypes,
                nameof(PlayerGetStaminaPercentageHudClampPostfix));
            // GetRandomSkillFactor gets two postfixes on Player and two on Character.
            // CharacterGetRandomSkillFactorPostfix is registered on both types, and each type also
            // gets one extra postfix of its own.
            PatchPostfix(typeof(Player), nameof(Player.GetRandomSkillFactor), new[] { typeof(Skills.SkillType) },
                nameof(CharacterGetRandomSkillFactorPostfix));
            PatchPostfix(typeof(Player), nameof(Player.GetRandomSkillFactor), new[] { typeof(Skills.SkillType) },
                nameof(PlayerGetRandomSkillFactorRecordPostfix));
            PatchPostfix(typeof(Character), nameof(Character.GetRandomSkillFactor), new[] { typeof(Skills.SkillType) },
                nameof(CharacterGetRandomSkillFactorPostfix));
            PatchPostfix(typeof(Character), nameof(Character.GetRandomSkillFactor), new[] { typeof(Skills.SkillType) },
                nameof(FallenWarriorSkillRollPostfix));
            // The same adrenaline prefix is registered on Character.AddAdrenaline as on
            // Player.AddAdrenaline above.
            PatchPrefix(typeof(Character), nameof(Character.AddAdrenaline), new[] { typeof(float) },
                nameof(PlayerAddAdrenalinePrefix));
            PatchPrefix(typeof(Player), nameof(Player.CanEat), new[] { typeof(ItemDrop.ItemData), typeof(bool) },
                nameof(PlayerCanEatPrefix));
            PatchPrefix(typeof(Player), nameof(Player.EatFood), new[] { typeof(ItemDrop.ItemData) },
                nameof(PlayerEatFoodPrefix));
            PatchExactMethod(typeof(Player), nameof(Player.ConsumeItem),
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) },
                transpiler: nameof(PlayerConsumeItemNoConsumptionTranspiler));
            PatchPlayerUpdateFood();
            // MakeByRefType matches the three ref/out float parameters of GetTotalFoodValue. A
            // plain typeof(float) would not match this signature.
            PatchPostfix(typeof(Player), nameof(Player.GetTotalFoodValue),
                new[] { typeof(float).MakeByRefType(), typeof(float).MakeByRefType(),
                        typeof(float).MakeByRefType() }, nameof(PlayerGetTotalFoodValuePostfix));

            // A Harmony finalizer runs after the original even when it throws, so the stamina
            // finalizer runs whatever happens between the prefix and the postfix.
            PatchExactMethod(typeof(Hud), nameof(Hud.UpdateStamina), new[] { typeof(Player), typeof(float) },
                nameof(HudUpdateStaminaPrefix), nameof(HudUpdateStaminaPostfix),
                finalizer: nameof(HudUpdateStaminaFinalizer));
            HudHealthFastBarField = AccessTools.Field(typeof(Hud), "m_healthBarFast");
            // The bar type is taken from the fast health-bar field's declared type, so if that
            // field is missing the other bar fields are never looked up and the else branch logs
            // instead.
            Type barType = HudHealthFastBarField?.FieldType;
            if (barType != null)
            {
                HudHealthSlowBarField = AccessTools.Field(typeof(Hud), "m_healthBarSlow");
                HudStaminaFastBarField = AccessTools.Field(typeof(Hud), "m_staminaBar2Fast");
                HudStaminaSlowBarField = AccessTools.Field(typeof(Hud), "m_staminaBar2Slow");
                GuiBarFillRectField = AccessTools.Field(barType, "m_bar");
                // Because && short-circuits, ResolveResourceBarSmoothing is called only after all
                // five fields were found. UpdateHealth is patched only when it also returns true.
                if (HudHealthFastBarField != null && HudHealthSlowBarField != null &&
                    HudStaminaFastBarField != null && HudStaminaSlowBarField != null &&
                    GuiBarFillRectField != null && ResolveResourceBarSmoothing(barType))
                {
                    PatchExactMethod(typeof(Hud), "UpdateHealth", new[] { typeof(Player) },
                        postfix: nameof(HudUpdateHealthPostfix));
                }
                else
                {
                    Logger.LogWarning("Hud/GuiBar fields required for exact resource-bar geometry " +
                                      "and directional grey-band controls were not found; Valheim's native " +
                                      "health/stamina bar presentation will remain unchanged.");
                }
            }
            else
            {
                Logger.LogWarning("GuiBar type was not found; directional health/stamina grey-band " +
                                  "controls are unavailable on this Valheim build.");
            }
            // The bow draw percentage, attack speed factors and run-while-blocking are hooked on
            // Humanoid, so every Humanoid subtype reaches these postfixes.
            PatchPostfix(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage), Type.EmptyTypes,
            nameof(PlayerBowDrawPercentagePostfix));
            PatchPostfix(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement), Type.EmptyTypes,
                nameof(HumanoidGetAttackSpeedFactorMovementPostfix));
            PatchPostfix(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorRotation), Type.EmptyTypes,
                nameof(HumanoidGetAttackSpeedFactorRotationPostfix));
            PatchPostfix(typeof(Humanoid), "CheckRun", new[] { typeof(Vector3), typeof(float) },
                nameof(HumanoidCheckRunWhileBlockingPostfix));
            // This is the second transpiler on Player.CheckRun. Both transform the same method
            // body.
            PatchExactMethod(typeof(Player), "CheckRun", new[] { typeof(Vector3), typeof(float) },
                transpiler: nameof(PlayerCheckRunEquipmentTranspiler));
            PatchPostfix(typeof(Player), nameof(Player.InMinorActionSlowdown), Type.EmptyTypes,
                nameof(PlayerInMinorActionSlowdownPostfix));
            PatchEquipmentActionTuning();
            PatchPostfix(typeof(Humanoid), nameof(Humanoid.SetupAnimationState), Type.EmptyTypes,
                nameof(HumanoidSetupAnimationStatePostfix));
            PatchPostfix(typeof(Humanoid), "SetupEquipment", Type.EmptyTypes, nameof(HumanoidSetupEquipmentPostfix));
            PatchExactMethod(typeof(VisEquipment), "SetRightHandEquipped", new[] { typeof(int), typeof(int) },
                postfix: nameof(VisEquipmentSetRightHandEquippedPostfix));
            PatchExactMethod(typeof(VisEquipment), "SetLeftHandEquipped",
                new[] { typeof(int), typeof(int), typeof(int) },
                postfix: nameof(VisEquipmentSetLeftHandEquippedPostfix));
            PatchExactMethod(typeof(VisEquipment), "SetBackEquipped",
                new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int) },
                postfix: nameof(VisEquipmentSetBackEquippedPostfix));
            PatchExactMethod(typeof(VisEquipment), "SetWeaponTrails", new[] { typeof(bool) },
                nameof(VisEquipmentSetWeaponTrailsPrefix));
            PatchExactMethod(typeof(ZSyncAnimation), "RPC_SetTrigger", new[] { typeof(long), typeof(string) },
                postfix: nameof(ZSyncAnimationRpcSetTriggerPostfix));
            PatchPostfix(typeof(Character), nameof(Character.Awake), Type.EmptyTypes,
                nameof(CharacterAwakePostfix));
            PatchPostfix(typeof(Character), nameof(Character.Start), Type.EmptyTypes,
                nameof(CharacterStartPostfix));
            PatchPostfix(typeof(Character), nameof(Character.OnDestroy), Type.EmptyTypes,
                nameof(CharacterOnDestroyPostfix));
            PatchPostfix(typeof(Character), nameof(Character.CustomFixedUpdate), new[] { typeof(float) },
                nameof(CharacterCustomFixedUpdatePostfix));
            PatchPrefix(typeof(Character), nameof(Character.UpdateRotation),
                new[] { typeof(float), typeof(float), typeof(bool) },
                nameof(CharacterUpdateRotationPrefix));
            // Prefix, postfix, transpiler and finalizer are passed in one ApplyHarmonyPatch call,
            // and the info line is logged only when that call reports success.
            if (PatchExactMethod(typeof(Character), nameof(Character.UpdateWalking), new[] { typeof(float) },
                    nameof(CharacterUpdateWalkingBlockingMovementPrefix),
                    nameof(CharacterUpdateWalkingBlockingMovementPostfix),
                    nameof(CharacterUpdateWalkingAirborneDecelerationTranspiler),
                    nameof(CharacterUpdateWalkingBlockingMovementFinalizer)))
            {
                Logger.LogInfo("Patched Character.UpdateWalking(float) for blocking/airborne movement " +
                               "scaling, configurable neutral-air deceleration rate/floor, and " +
                               "exception-safe temporary-field restoration.");
            }
            PatchExactMethod(typeof(Character), nameof(Character.UpdateStagger), new[] { typeof(float) },
                nameof(CharacterUpdateStaggerPrefix), nameof(CharacterUpdateStaggerPostfix));
            PatchPostfix(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate),
                new[] { typeof(float) }, nameof(CharacterAnimEventCustomFixedUpdatePostfix));
            PatchPrefix(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed),
                new[] { typeof(float) }, nameof(CharacterAnimEventSpeedPrefix));

            // The item hooks below all target ItemDrop.ItemData instance methods, so they affect
            // any item's values wherever the game asks for them, not only the player's.
            PatchPostfix(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime),
                Type.EmptyTypes, nameof(ItemDataGetWeaponLoadingTimePostfix));
            PatchPostfix(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability),
                new[] { typeof(int) }, nameof(ItemDataGetMaxDurabilityPostfix));
            // GetTooltip is matched on its six-parameter overload; other overloads of that name
            // are left unpatched.
            PatchExactMethod(typeof(ItemDrop.ItemData), "GetTooltip",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int),
            typeof(bool) }, postfix: nameof(ItemDataGetTooltipPostfix));
            PatchPostfix(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower),
                new[] { typeof(int) }, nameof(ItemDataGetBaseBlockPowerPostfix));
            PatchPostfix(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDeflectionForce),
                new[] { typeof(int) }, nameof(ItemDataGetDeflectionForcePostfix));
            PatchPostfix(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor),
                new[] { typeof(int), typeof(float) }, nameof(ItemDataGetArmorPostfix));
            // Priority.First puts the elemental damage postfix ahead of normal-priority GetDamage
            // postfixes, so later postfixes see its adjusted result.
            PatchExactMethod(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
                new[] { typeof(int), typeof(float) }, postfix: nameof(ItemDataGetDamageElementalPostfix),
                priority: Priority.First);
          PatchPrefix(typeof(SEMan), "ApplyArmorMods", new[] { typeof(float).MakeByRefType() },
              nameof(SEManApplyArmorModsPrefix));
            // ModifyStaminaRegen receives two independent postfixes. Both run, and neither
            // replaces the other.
            PatchPostfix(typeof(SEMan), "ModifyStaminaRegen", new[] { typeof(float).MakeByRefType() },
                nameof(SEManModifyStaminaRegenPostfix));
            PatchPostfix(typeof(SEMan), "ModifyStaminaRegen", new[] { typeof(float).MakeByRefType() },
                nameof(SEManModifyStaminaRegenAirbornePostfix));
            PatchPostfix(typeof(SEMan), "ModifyHealthRegen", new[] { typeof(float).MakeByRefType() },
                nameof(SEManModifyHealthRegenPostfix));
          // ApplyRootMotion is patched twice, once with the ice prefix/postfix pair and once with
          // the lunge-stop postfix. Each is a separate install and can fail on its own.
          PatchExactMethod(typeof(Character), "ApplyRootMotion", new[] { typeof(Vector3).MakeByRefType() },
              nameof(CharacterApplyRootMotionIcePrefix), nameof(CharacterApplyRootMotionIcePostfix));
            PatchExactMethod(typeof(Character), "ApplyRootMotion", new[] { typeof(Vector3).MakeByRefType() },
                postfix: nameof(CharacterApplyRootMotionLungeStopPostfix));
            // Ground contact gets a landing postfix and a fall-damage transpiler in one call.
            PatchExactMethod(typeof(Character), "UpdateGroundContact", new[] { typeof(float) },
                postfix: nameof(JumpAttackLandingPostfix),
                transpiler: nameof(CharacterUpdateGroundContactFallDamageTranspiler));
      PatchPostfix(typeof(SEMan), "ModifyRunStaminaDrain", new[]
      {
          typeof(float), typeof(float).MakeByRefType(), typeof(Vector3), typeof(bool)
      }, nameof(SEManModifyRunStaminaDrainPostfix));
      PatchPostfix(typeof(SEMan), "ModifyBlockStaminaUsage", new[]
          {
              typeof(float), typeof(float).MakeByRefType(), typeof(bool)
          }, nameof(SEManModifyBlockStaminaUsagePostfix));
      PatchPostfix(typeof(SEMan), "ModifyTimedBlockBonus", new[] {typeof(float).MakeByRefType()},
          nameof(SEManModifyParryBonusPostfix));
      // The no-reimmobilize prefixes are installed here whatever the config value is.
      PatchNoReimmobilize();
            // The SE_Stats regen methods each get a prefix/postfix pair, installed as separate
            // hooks like the max stamina and eitr pairs above.
            PatchPostfix(typeof(StatusEffect), nameof(StatusEffect.UpdateStatusEffect), new[] { typeof(float) },
                nameof(StatusEffectUpdateStatusEffectPostfix));
            PatchPrefix(typeof(SE_Stats), "ModifyStaminaRegen", new[] { typeof(float).MakeByRefType() },
            nameof(SEStatsModifyStaminaRegenPrefix));
            PatchPostfix(typeof(SE_Stats), "ModifyStaminaRegen", new[] { typeof(float).MakeByRefType() },
                nameof(SEStatsModifyStaminaRegenPostfix));
            PatchPrefix(typeof(SE_Stats), "ModifyEitrRegen", new[] { typeof(float).MakeByRefType() },
                nameof(SEStatsModifyEitrRegenPrefix));
            PatchPostfix(typeof(SE_Stats), "ModifyEitrRegen", new[] { typeof(float).MakeByRefType() },
                nameof(SEStatsModifyEitrRegenPostfix));
            PatchPrefix(typeof(SE_Stats), "ModifyHealthRegen", new[] { typeof(float).MakeByRefType() },
            nameof(SEStatsModifyHealthRegenPrefix));
            PatchPostfix(typeof(SE_Stats), "ModifyHealthRegen", new[] { typeof(float).MakeByRefType() },
                nameof(SEStatsModifyHealthRegenPostfix));
            PatchPostfix(typeof(SE_Shield), "SetLevel", new[] { typeof(int), typeof(float) },
                nameof(SEShieldSetLevelPostfix));
            PatchPrefix(typeof(SE_Shield), "OnDamaged", new[] { typeof(HitData), typeof(Character) },
                nameof(SEShieldOnDamagedPrefix));
            PatchPrefix(typeof(SE_React), "OnDamaged", new[] { typeof(HitData), typeof(Character) },
                nameof(SEReactOnDamagedPrefix));
            PatchPostfix(typeof(SE_React), "OnDamaged", new[] { typeof(HitData), typeof(Character) },
                nameof(SEReactOnDamagedPostfix));
            // SE_React.OnDamaged gets prefix, postfix and finalizer in three separate installs.
            // The finalizer still runs when the original or an earlier hook throws.
            PatchFinalizer(typeof(SE_React), "OnDamaged", new[] { typeof(HitData), typeof(Character) },
                nameof(SEReactOnDamagedFinalizer));
            // All three stagger hooks go in one call, and the info line follows only its success.
            if (PatchExactMethod(typeof(Character), nameof(Character.AddStaggerDamage),
                    new[] { typeof(float), typeof(Vector3), typeof(HitData) },
                    nameof(CharacterAddStaggerDamagePrefix), nameof(CharacterAddStaggerDamagePostfix),
                    finalizer: nameof(CharacterAddStaggerDamageFinalizer)))
            {
                Logger.LogInfo("Patched Character.AddStaggerDamage for stagger/poise tuning and " +
                               "exact PvP stagger-duration binding.");
            }
            // This line is logged even if some hooks above failed; those failures were already
            // recorded one by one.
            Logger.LogInfo("Patched exact supplied-Valheim Player/Character/Humanoid/status-effect hooks for player-system tuning.");
        }
        /// <summary>
        /// Installs the spawn-ability, projectile, area-of-effect and AI-targeting hooks the same
        /// way, one exact signature per call.
        /// </summary>
        private void PatchStaffSpawnAndProjectileSystems()
        {
            // SpawnAbility.Setup, Projectile.Setup and Aoe.Setup are matched on the same
            // six-parameter list.
            PatchPrefix(typeof(SpawnAbility), "Setup",
                new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) },
                nameof(SpawnAbilitySetupPrefix));
            PatchPostfix(typeof(SpawnAbility), "Setup", new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) },
                nameof(SpawnAbilitySetupPostfix));
            PatchPostfix(typeof(SpawnAbility), "Spawn", Type.EmptyTypes, nameof(SpawnAbilitySpawnPostfix));
            PatchPrefix(typeof(Tameable), nameof(Tameable.Command),
                new[] { typeof(Humanoid), typeof(bool) }, nameof(TameableCommandPrefix));

            PatchPostfix(typeof(SpawnAbility), "SetupProjectile", new[] { typeof(Projectile), typeof(Vector3) },
                nameof(SpawnAbilitySetupProjectilePostfix));
            PatchPrefix(typeof(SpawnAbility), "SetupAoe", new[] { typeof(Character), typeof(Vector3) },
                nameof(SpawnAbilitySetupAoePrefix));
            PatchPostfix(typeof(SpawnAbility), "SetupAoe", new[] { typeof(Character), typeof(Vector3) },
                nameof(SpawnAbilitySetupAoePostfix));
            // SetupAoe has a prefix, a postfix and a finalizer, each installed separately. The
            // finalizer runs even when SetupAoe throws.
            PatchFinalizer(typeof(SpawnAbility), "SetupAoe", new[] { typeof(Character), typeof(Vector3) },
      nameof(SpawnAbilitySetupAoeFinalizer));

            PatchPostfix(typeof(Projectile), "Setup", new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) },
                nameof(ProjectileSetupPostfix));
            PatchPrefix(typeof(Projectile), "SpawnOnHit", new[] { typeof(GameObject), typeof(Collider), typeof(Vector3) },
                nameof(ProjectileSpawnOnHitPrefix));
            PatchPostfix(typeof(Projectile), "SpawnOnHit", new[] { typeof(GameObject), typeof(Collider), typeof(Vector3) },
                nameof(ProjectileSpawnOnHitPostfix));
            // ProjectileOnHitFinalizer serves both SpawnOnHit here and OnHit below.
            PatchFinalizer(typeof(Projectile), "SpawnOnHit", new[] { typeof(GameObject), typeof(Collider), typeof(Vector3) }, nameof(ProjectileOnHitFinalizer));
            PatchPostfix(typeof(GrapplingPoint), "Awake", Type.EmptyTypes, nameof(GrapplingPointAwakePostfix));
            PatchPostfix(typeof(Projectile), "FindHitObject", new[] { typeof(Collider) }, nameof(ProjectileFindHitObjectPostfix));
            PatchPrefix(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }, nameof(ProjectileOnHitPrefix));
            PatchPostfix(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }, nameof(ProjectileOnHitPostfix));
            PatchFinalizer(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }, nameof(ProjectileOnHitFinalizer));

            PatchPostfix(typeof(Aoe), "Setup", new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) },
                nameof(AoeSetupPostfix));
            PatchPrefix(typeof(Aoe), "OnHit", new[] { typeof(Collider), typeof(Vector3) }, nameof(AoeOnHitPrefix));
            PatchPostfix(typeof(Aoe), "OnHit", new[] { typeof(Collider), typeof(Vector3) }, nameof(AoeOnHitPostfix));
            PatchFinalizer(typeof(Aoe), "OnHit", new[] { typeof(Collider), typeof(Vector3) }, nameof(AoeOnHitFinalizer));

            // IsEnemy and FindEnemy postfixes change BaseAI targeting results after the game
            // computes them.
            PatchPostfix(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) },
                nameof(BaseAIIsEnemyPostfix));
            PatchPostfix(typeof(BaseAI), "FindEnemy", Type.EmptyTypes, nameof(BaseAIFindEnemyPostfix));
            PatchProjectileLandingAlerts();
            Logger.LogInfo("Patched SpawnAbility, Projectile, Aoe, and BaseAI using exact supplied-Valheim signatures.");
        }
        /// <summary>
        /// Installs the given hooks on one method. It returns false, after recording an error, when
        /// the method is null or TryPatch fails, and true otherwise.
        /// </summary>
        private bool ApplyHarmonyPatch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null, HarmonyMethod finalizer = null)
        {
            if (original == null)
            {
                // No target name exists when original is null, so the message names the hooks
                // through DescribeHooks instead.
                RecordNativePatchFailure("GCO could not install native hook " + DescribeHooks(prefix, postfix, transpiler, finalizer) + ": target method not found", LogLevel.Error);
                return false;
            }
            // A null DeclaringType concatenates as an empty string, giving ".Name" rather than
            // throwing.
            string target = original.DeclaringType?.FullName + "." + original.Name;
            if (!TryPatch(_harmony, original, prefix, postfix, transpiler, finalizer, out string failure))
            {
                RecordNativePatchFailure("GCO could not install native hook " + target + ": " + failure,
                    LogLevel.Error);
                return false;
            }
            // Targets are collected only until VanillaVikingScopesInstalled is set. Methods
            // patched after that point are not added to the list.
            if (!VanillaVikingScopesInstalled)
            {
                VanillaVikingScopeTargets.Add(original);
            }
            return true;
        }

        /// <summary>
        /// Looks up type.methodName with exactly these parameter types, then installs whichever of
        /// the four named hooks are non-null. A priority of -1 matches HarmonyMethod's unset value.
        /// </summary>
        private bool PatchExactMethod(Type type, string methodName, Type[] parameters, string prefix = null,
            string postfix = null, string transpiler = null, string finalizer = null, Type statePatchType = null,
            int priority = -1)
        {
            MethodInfo exact = AccessTools.Method(type, methodName, parameters);

            // A missing method is a warning, not an error. For example, a missing
            // SEMan.ApplyArmorMods(float&) is reported as "SEMan.ApplyArmorMods(Single&)" with the
            // namespace-qualified type name in front, because by-ref types carry a trailing & in
            // their Name.
            if (exact == null)
            {
                RecordNativePatchFailure("Missing native method " + type.FullName + "." + methodName + "(" +
                                              string.Join(", ", parameters.Select(t => t.Name)) + ")", LogLevel.Warning);
                return false;
            }

            // The transpiler is always taken from ZendeTraPlugin, even when statePatchType is
            // given. Only the prefix, postfix and finalizer are looked up on statePatchType.
            return ApplyHarmonyPatch(exact, Hook(statePatchType ?? typeof(ZendeTraPlugin), prefix),
        Hook(statePatchType ?? typeof(ZendeTraPlugin), postfix),
        Hook(typeof(ZendeTraPlugin), transpiler),
        Hook(statePatchType ?? typeof(ZendeTraPlugin), finalizer));

            // Returns null for an unnamed hook, so unused slots reach ApplyHarmonyPatch as absent.
            // The shared priority is applied to every hook created in this call, including the
            // transpiler.
            HarmonyMethod Hook(Type owner, string name)
            {
                return name == null ? null : new HarmonyMethod(owner, name) { priority = priority };
            }
        }
        /// <summary>
        /// Food time decrement and food healing are changed through one transpiler on
        /// UpdateFood(float, bool). The info line confirms only that install.
        /// </summary>
        private void PatchPlayerUpdateFood()
        {
            if (PatchExactMethod(typeof(Player), nameof(Player.UpdateFood),
                    new[] { typeof(float), typeof(bool) }, transpiler: nameof(PlayerUpdateFoodTranspiler)))
            {
                Logger.LogInfo("Patched native food-time decrement and food-healing read; native totals, " +
                               "stat multipliers and regeneration remain in control.");
            }
        }
        /// <summary>
        /// The three helpers below each install a single hook and discard the success result that
        /// PatchExactMethod returns.
        /// </summary>
        private void PatchPrefix(Type type, string methodName, Type[] parameters, string patchName)
        {
            PatchExactMethod(type, methodName, parameters, prefix: patchName);
        }

        private void PatchPostfix(Type type, string methodName, Type[] parameters, string patchName)
        {
            PatchExactMethod(type, methodName, parameters, postfix: patchName);
        }

        private void PatchFinalizer(Type type, string methodName, Type[] parameters, string patchName)
        {
            PatchExactMethod(type, methodName, parameters, finalizer: patchName);
        }
        /// <summary>
        /// Throws once with every recorded missing member joined by ", ". When nothing is recorded
        /// it returns without effect.
        /// </summary>
        private static void VerifyRequiredNativeMembers()
        {
            if (NativeMemberLookup.Missing.Count > 0)
            {
                throw new MissingMemberException(
                    "This Valheim build lacks or changed members GCO needs: " +
                    string.Join(", ", NativeMemberLookup.Missing.ToArray()) + ". GCO stays off until it is updated.");
            }
        }

        /// <summary>
        /// Runs resolve and reports whether the feature can be used. A thrown exception and any
        /// members that resolve added to NativeMemberLookup.Missing are combined into one logged
        /// error.
        /// </summary>
        private static bool TryResolveFeature(string feature, Action resolve)
        {
            // The count before resolve marks where this feature's own missing entries begin in the
            // list.
            int mark = NativeMemberLookup.Missing.Count;
            string error = null;
            // Only the exception message is kept, and it is not rethrown, so one failing feature
            // does not stop the caller.
            try { resolve(); } catch (Exception ex) { error = ex.Message; }
            // The entries added past mark are joined and then removed. They are still logged
            // below, but they no longer make VerifyRequiredNativeMembers throw. For example, with
            // mark 2 and entries A and B added, the count is 4, GetRange(2,2) yields "A, B", and
            // the list is cut back to 2.
            if (NativeMemberLookup.Missing.Count > mark)
            {
                string missing = string.Join(", ",
                    NativeMemberLookup.Missing.GetRange(mark,
                        NativeMemberLookup.Missing.Count - mark).ToArray());
                NativeMemberLookup.Missing.RemoveRange(mark, NativeMemberLookup.Missing.Count - mark);
                // With both problems present the message reads "<exception message>; missing A,
                // B". With only missing members it reads "missing A, B".
                error = error == null ? "missing " + missing : error + "; missing " + missing;
            }
            if (error == null) return true;
            RecordNativePatchFailure(feature + " is off: " + error, LogLevel.Error);
            return false;
        }
        private static bool DefaultNoReimmobilizeWhileImmobilized() { return true; }

        /// <summary>
        /// Binds the on/off switch for refusing a second immobilizing effect. The default comes
        /// from DefaultNoReimmobilizeWhileImmobilized, which returns true.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<bool> BindNoReimmobilizeConfig()
        {
            return BindConfig(StatusEffectsSection, "NoReimmobilizeWhileImmobilized",
                DefaultNoReimmobilizeWhileImmobilized(),
                "While a player or creature is immobilized (rooted), a new immobilizing effect is refused " +
                "until the current one ends: no second root, and the one in place is neither restarted nor " +
                "lengthened, whatever applies it (a weapon, a monster, another mod). The rest of that hit " +
                "lands as usual. Off: a new root restarts the one in place, as in Valheim. Follows Enable " +
                "mod; not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, " +
                "vanilla Off.");
        }

        /// <summary>
        /// Both AddStatusEffect paths are hooked, the one taking a name hash and the one taking a
        /// StatusEffect object, so an effect added by either route goes through the refusal check.
        /// </summary>
        private void PatchNoReimmobilize()
        {
            PatchExactMethod(typeof(SEMan), "Internal_AddStatusEffect",
                new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) },
                prefix: nameof(SEManAddStatusEffectByNamePrefix));
            PatchExactMethod(typeof(SEMan), nameof(SEMan.AddStatusEffect),
                new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) },
                prefix: nameof(SEManAddStatusEffectPrefix));
        }

        /// <summary>
        /// The immobilizing status is noted before the refusal check, so it is noted whether or not
        /// the effect is refused. Returning false skips the original, and __result is set to null
        /// so the caller receives no effect.
        /// </summary>
        public static bool SEManAddStatusEffectByNamePrefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            NoteLocalImmobilizingStatus(__instance, nameHash, null);
            if (!RefusesImmobilizingStatus(__instance, nameHash, null)) return true;
            __result = null;
            return false;
        }

        /// <summary>
        /// This overload passes 0 as the hash and lets the refusal check read the hash from the
        /// effect itself. A null effect is still noted, then passed straight to the original.
        /// </summary>
        public static bool SEManAddStatusEffectPrefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
        {
            NoteLocalImmobilizingStatus(__instance, 0, statusEffect);
            if (statusEffect == null ||
                !RefusesImmobilizingStatus(__instance, statusEffect.NameHash(), statusEffect)) return true;
            __result = null;
            return false;
        }

        /// <summary>
        /// Clears only the hit's status-effect hash when it would be refused, so the rest of the
        /// hit is applied unchanged. A hash of 0 is skipped by the check and is also the value
        /// written to drop the effect.
        /// </summary>
        private static void RefuseReimmobilizingHit(SEMan seman, HitData hit)
        {
            if (hit.m_statusEffectHash != 0 && RefusesImmobilizingStatus(seman, hit.m_statusEffectHash, null))
                hit.m_statusEffectHash = 0;
        }
    }
}
