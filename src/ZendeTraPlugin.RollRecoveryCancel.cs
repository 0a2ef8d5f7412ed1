/*
 * Supplies the roll-attack tuning values and the rules that let an attack cut a roll's recovery,
 * keep a crossbow or Dundr reload or a bow draw going through a roll, and carry a separate PvP
 * stagger damage record for roll attacks. Most TryGetRollAttack getters set a neutral out value,
 * return false when a feature gate or roll lookup fails, and otherwise clamp a config value and
 * scale it by a global factor. A roll cancel runs as a pair: TryBeginRollCancel clears the
 * player's in-dodge flag so an attack can start, and EndRollCancel sets it back and records the
 * attack for IsRollCancelAttackStarting. PrepareRollStaggerDamage puts companion damage on the
 * outgoing metadata, and ObserveRollStaggerDamage makes it follow each later change to the real
 * hit.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
namespace ZendeTra {
  public sealed partial class ZendeTraPlugin : BaseUnityPlugin
  {
    /// <summary>
    /// The result multiplies four factors: the clamped config multiplier, the global special-attack
    /// factor, the clamped primary slot damage rate, and the roll damage compensation for the live
    /// attack. For example, 1.5 × 1 × 2 × 1 gives 3. On false the multiplier stays 1.
    /// </summary>
    private static bool TryGetRollAttackDamageMultiplier(Character player, WeaponCategory category, CategoryConfig slots, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      object attack;
      // The context lookup needs both the roll config and the live attack object, because the
      // compensation factor is read from that attack.
      if (!IsFeatureApplied(category, ModFeature.Damage) || !TryGetRollAttackContext(player, category, out config, out attack))
        return false;
      multiplier = Mathf.Clamp(config.DamageMultiplier.Value, 0f, 10f) * SpecialAttackFactor(RollAttackGlobals?.Damage) * Mathf.Clamp(slots.GetDamageRateMultiplier(AttackRole.Primary1), 0f, 10f) * GetRollDamageCompensation(attack);
      return true;
    }

    /// <summary>
    /// Chop damage uses only the clamped config value, with no global factor and no slot rate. A
    /// setting of 12 becomes 10. This lookup needs only the player's config, not a live attack.
    /// </summary>
    private static bool TryGetRollAttackChopDamageMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Damage) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      multiplier = Mathf.Clamp(config.ChopDamageMultiplier.Value, 0f, 10f);
      return true;
    }

    private static bool TryGetRollAttackPickaxeDamageMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Damage) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      multiplier = Mathf.Clamp(config.PickaxeDamageMultiplier.Value, 0f, 10f);
      return true;
    }

    private static bool TryGetRollAttackBackstabDamageMultiplier(Character player, WeaponCategory category, out float rate)
    {
      // The vanilla per-category backstab rate is the fallback, so a caller can use rate even when
      // this returns false.
      rate = DefaultVanillaBackstabDamageMultiplier(category);
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Damage) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      // The lower bound of 1 means a roll backstab is never weaker than a plain hit. A setting of
      // 0.5 becomes 1, and 25 becomes 20.
      rate = Mathf.Clamp(config.BackstabDamageMultiplier.Value, 1f, 20f);
      return true;
    }

    private static bool TryGetRollAttackStaggerMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      object attack;
      if (!IsFeatureApplied(category, ModFeature.Staggering) || !TryGetRollAttackContext(player, category, out config, out attack))
        return false;
      // The stagger ceiling is MaxBlockBreakThresholdMultiplier rather than the 10 used for
      // damage.
      multiplier = Mathf.Clamp(config.StaggerMultiplier.Value, 0f, MaxBlockBreakThresholdMultiplier) * SpecialAttackFactor(RollAttackGlobals?.Stagger);
      return true;
    }

    /// <summary>
    /// This has no feature gate, so it applies whenever the player has a roll config for the
    /// category.
    /// </summary>
    private static bool TryGetRollAttackAnimationSpeedMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      if (!TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      // The lower bound of 0.05 keeps the animation from stopping or running backwards. A setting
      // of 0 becomes 0.05 before the global factor is applied.
      multiplier = Mathf.Clamp(config.AnimationSpeedMultiplier.Value, 0.05f, 5f) * SpecialAttackFactor(RollAttackGlobals?.AnimationSpeed, 0.05f);
      return true;
    }

    private static bool TryGetRollAttackRecoveryAnimationSpeedMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      if (!TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      multiplier = Mathf.Clamp(config.RecoveryAnimationSpeedMultiplier.Value, 0.05f, 5f) * SpecialAttackFactor(RollAttackGlobals?.RecoveryAnimationSpeed, 0.05f);
      return true;
    }

    private static bool TryGetRollAttackRotationFactor(Character player, WeaponCategory category, out float factor)
    {
      // A factor of -1 means no rotation override. It is also the value left in factor whenever
      // this returns false.
      factor = -1f;
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.AttackRotation) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      factor = Mathf.Clamp(config.RotationFactor.Value, -1f, MaxBlockBreakThresholdMultiplier);
      // The clamp starts at -1, so any negative setting turns the override off, and the global
      // factor is never applied to it.
      if (factor < 0f)
        return false;
      factor *= SpecialAttackFactor(RollAttackGlobals?.Rotation);
      return true;
    }

    private static bool TryGetRollAttackPvpDamageMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Pvp) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      // The third factor comes from the category's own primary PvP damage multiplier, read through
      // GetConfig, rather than from a slot argument.
      multiplier = Mathf.Clamp(config.PvpDamageMultiplier.Value, 0f, 10f) * SpecialAttackFactor(RollAttackGlobals?.PvpDamage) * Mathf.Clamp(GetConfig(category).GetPvpDamageMultiplier(AttackRole.Primary1), 0f, 10f);
      return true;
    }

    private static bool TryGetRollAttackPvpStaggerMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Pvp) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      // The ceiling here is 9999, so PvP stagger can be raised far beyond the other multipliers.
      multiplier = Mathf.Clamp(config.PvpStaggerMultiplier.Value, 0f, 9999f) * SpecialAttackFactor(RollAttackGlobals?.PvpStagger);
      return true;
    }

    private static bool TryGetRollAttackPvpCanBeParried(Character player, WeaponCategory category, out bool canBeParried)
    {
      canBeParried = true;
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Pvp) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      canBeParried = config.PvpCanBeParried.Value;
      return true;
    }

    private static bool TryGetRollAttackPvpKnockbackForceMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      object attack;
      if (!IsFeatureApplied(category, ModFeature.Pvp) || !TryGetRollAttackContext(player, category, out config, out attack))
        return false;
      multiplier = Mathf.Clamp(config.PvpKnockbackForceMultiplier.Value, 0f, 10f) * SpecialAttackFactor(RollAttackGlobals?.PvpKnockbackForce);
      return true;
    }

    private static bool TryGetRollAttackPvpStaggerDuration(Character player, WeaponCategory category, out float duration)
    {
      // The category's primary-role PvP stagger duration is the fallback when the roll override
      // does not apply.
      duration = DefaultPvpStaggerDuration(category, AttackRole.Primary1);
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Pvp) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      duration = Mathf.Clamp(config.PvpStaggerDurationSeconds.Value, 0f, 10f);
      return true;
    }

    private static bool TryGetRollAttackKnockbackForceMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      object attack;
      // Knockback has no feature gate, but it still needs a live roll attack, not only a config.
      if (!TryGetRollAttackContext(player, category, out config, out attack))
        return false;
      multiplier = Mathf.Clamp(config.KnockbackForceMultiplier.Value, 0f, 10f) * SpecialAttackFactor(RollAttackGlobals?.KnockbackForce);
      return true;
    }

    private static bool TryGetRollAttackAdrenalineMultiplier(Character player, WeaponCategory category, out float multiplier)
    {
      multiplier = 1f;
      RollAttackConfig config;
      if (!IsFeatureApplied(category, ModFeature.Resources) || !TryGetRollAttackConfigForPlayer(player, category, out config))
        return false;
      multiplier = Mathf.Clamp(config.AdrenalineMultiplier.Value, 0f, 10f) * SpecialAttackFactor(RollAttackGlobals?.Adrenaline);
      return true;
    }

    /// <summary>
    /// This takes the attack instance directly and checks its Roll flag, so it works for any
    /// character under player combat rules. The config is looked up by category alone. The defaults
    /// are a multiplier of 1 and BeforeHitbox.
    /// </summary>
    private static bool TryGetRollAttackLungeSettings(Character character, WeaponCategory category, object attackInstance, out float multiplier, out LungeApplicationMode mode)
    {
      multiplier = 1f;
      mode = LungeApplicationMode.BeforeHitbox;
      if (!UsesPlayerCombatRules(character) || attackInstance == null || !HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll) || !IsFeatureApplied(category, ModFeature.AttackMovement))
        return false;
      RollAttackConfig config;
      if (!TryGetRollAttackConfig(category, out config))
        return false;
      multiplier = Mathf.Clamp(config.LungeDistanceMultiplier.Value, 0f, 5f);
      mode = config.LungeApplicationMode.Value;
      return true;
    }

    private static bool DefaultAttackCancelsRollRecovery() => true;

    private ConfigEntry<bool> BindRollCancelConfig()
    {
      // The Value of this entry is read by RollCancelInForce. It defaults to true through
      // DefaultAttackCancelsRollRecovery.
      return BindConfig("Animation", "AttackCancelsRollRecovery", DefaultAttackCancelsRollRecovery(), "After roll invincibility and the chosen attack's local delay, an attack with Allow attack during roll On may cut recovery; an earlier stored press starts when that window opens. Dedicated roll attacks use their own permission and start delay. Bow actions, crossbow shots, throws and staff casts are Off by default and can be enabled individually. A stagger still wins. Follows Enable mod and Be a vanilla Viking. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
    }

    /// <summary>
    /// Returns true once the dodge animation has passed the end of invincibility plus the attack's
    /// delay, with the delay converted to normalized time. For example, a 0.2 s delay adds 0.2 /
    /// RollSecondsAtDodgeSpeed1 to RollInvincibilityEndNormalized. A disallowed attack always gives
    /// false.
    /// </summary>
    private static bool IsRollRecoveryAttackDelayOver(Humanoid player, bool secondary)
    {
      if (!IsRollRecoveryAttackAllowed(player, secondary))
        return false;
      float delay = GetRollRecoveryAttackDelay(player, secondary);
      // A zero or negative delay opens the window as soon as invincibility ends.
      if (delay <= 0f)
        return true;
      Animator animator = GetActionAnimator(player);
      // With no animator there is nothing to measure, so the delay is treated as over.
      if (animator == null)
        return true;
      AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
      // While blending away from a non-dodge state, the target state decides. A state that is
      // still dodge is read as it is, even during a transition.
      if (current.tagHash != DodgeHash && animator.IsInTransition(0))
        current = animator.GetNextAnimatorStateInfo(0);
      // If no dodge state is playing, the roll has ended and the delay counts as over.
      return current.tagHash != DodgeHash
        || current.normalizedTime >= RollInvincibilityEndNormalized + delay / RollSecondsAtDodgeSpeed1;
    }

    private static bool ResolveRollCancelMembers()
    {
      // Binds the Player fields m_inDodge and m_dodgeInvincible by name. If either lookup fails,
      // TryResolveFeature's result is what this returns.
      return TryResolveFeature("Attack cancels roll recovery", delegate {
        RollCancelInDodgeRef = NativeMemberLookup.FieldRef<Player, bool>("m_inDodge");
        RollCancelDodgeInvincibleRef = NativeMemberLookup.FieldRef<Player, bool>("m_dodgeInvincible");
      });
    }

    private static void ShutdownRollCancel()
    {
      // Resets every piece of shared static roll-cancel state, so no recorded attack or player
      // outlives the feature.
      ShutdownRollAttackInput();
      RollCancelAvailable = false;
      _rollCancelAttack = null;
      _rollCancelPlayer = null;
      _rollCancelStarting = false;
      _rollCancelDelaySeconds = 0f;
      _bowRollHeldPlayer = null;
    }

    private static bool RollCancelInForce(Character character)
    {
      // Applies only to the local player, with gameplay enabled, outside vanilla-Viking mode, and
      // with the config entry bound and On.
      return RollCancelAvailable
        && character != null && ReferenceEquals(character, Player.m_localPlayer)
        && GcoGameplayEnabled && !LocalVanillaViking
        && AttackCancelsRollRecovery != null && AttackCancelsRollRecovery.Value;
    }

    /// <summary>
    /// Decides whether the weapon's primary or secondary attack may cut recovery. Bow draws,
    /// attacks with no animation and ignored weapons never qualify.
    /// </summary>
    private static bool IsRollCancelAttack(Player player, bool secondary)
    {
      ItemDrop.ItemData weapon = player.GetCurrentWeapon();
      Attack attack;
      WeaponCategory category = GetRollStartCategory(player, weapon, secondary, out attack);
      if (attack == null || attack.m_bowDraw || string.IsNullOrEmpty(attack.m_attackAnimation)
        || IsWeaponIgnored(GetWeaponProfileAttackItem(weapon, player)))
        return false;
      // For a staff, only the primary attack qualifies, and only when the staff's prefab has a row
      // in StaffRollActionRows.
      if (category == WeaponCategory.Magic)
      {
        StaffConfig staff;
        return !secondary && TryGetStaffConfig(weapon, out staff) && StaffRollActionRows.ContainsKey(staff.PrefabName);
      }
      // Crossbows and grappling hooks qualify only for their primary attack.
      if (category == WeaponCategory.Crossbow || category == WeaponCategory.GrapplingHook)
        return !secondary;
      // A melee weapon qualifies with a horizontal, vertical or area attack, and a spear also with
      // its secondary projectile attack.
      return IsMeleeWeaponCategory(category)
        && (attack.m_attackType == Attack.AttackType.Horizontal
          || attack.m_attackType == Attack.AttackType.Vertical
          || attack.m_attackType == Attack.AttackType.Area
          || (category == WeaponCategory.Spear && secondary && attack.m_attackType == Attack.AttackType.Projectile));
    }

    /// <summary>
    /// A press counts if the button is down now or if a queued timer for that attack is still
    /// positive.
    /// </summary>
    private static bool HasRollCancelPress(Player player, bool secondary)
    {
      if (!secondary)
        return ActionAttackPressRef(player) || ActionQueuedAttackTimerRef(player) > 0f;
      return ActionSecondaryPressRef(player) || ProfileQueuedSecondaryRef(player) > 0f;
    }

    private static bool KeepsRollCancelPress(Player player, bool secondary)
    {
      return RollCancelInForce(player) && IsRollCancelAttack(player, secondary);
    }

    /// <summary>
    /// While the roll is invincible, or its attack delay is still running, this adds one fixed step
    /// to each qualifying queued timer on every call. A press stored during the roll therefore
    /// stays positive until the cancel window opens. It does nothing unless buffer freezing is on,
    /// using the default when the entry is missing.
    /// </summary>
    private static void HoldRollCancelPresses(Player player)
    {
      if (!(FreezeAttackBuffersDuringRolls?.Value ?? DefaultFreezeInputBuffers()) || !RollCancelInForce(player) || !RollCancelInDodgeRef(player))
        return;
      bool invincible = RollCancelDodgeInvincibleRef(player);
      if (ActionQueuedAttackTimerRef(player) > 0f && IsRollCancelAttack(player, false)
        && (invincible || !IsRollRecoveryAttackDelayOver(player, false)))
        ActionQueuedAttackTimerRef(player) += Time.fixedDeltaTime;
      if (ProfileQueuedSecondaryRef(player) > 0f && IsRollCancelAttack(player, true)
        && (invincible || !IsRollRecoveryAttackDelayOver(player, true)))
        ProfileQueuedSecondaryRef(player) += Time.fixedDeltaTime;
    }

    private static bool TryBeginRollCancel(Humanoid character, bool secondary)
    {
      Player player = character as Player;
      // A cancel needs an active dodge past invincibility and past the attack delay, a grounded
      // player, no stagger now or waiting, and no pending attack.
      if (player == null || !RollCancelInForce(player) || !RollCancelInDodgeRef(player) || RollCancelDodgeInvincibleRef(player)
        || !IsRollRecoveryAttackDelayOver(player, secondary)
        || !player.IsOnGround() || player.IsStaggering() || IsOwnStaggerWaiting(player) || IsAttackPending(player))
        return false;
      // A bow draw that is charging and already released, inside an open bow roll-action window,
      // skips the press and attack checks. Every other case needs a press and a qualifying attack.
      if (!(!secondary && BowRollActionWindowOpen(player) && ActionAttackDrawTimeRef(player) > 0f && !ActionAttackHoldRef(player))
        && (!HasRollCancelPress(player, secondary) || !IsRollCancelAttack(player, secondary)))
        return false;
      // The delay is stored only for the debug message in EndRollCancel.
      _rollCancelDelaySeconds = GetRollRecoveryAttackDelay(player, secondary);
      RestoreDodgeAnimationSpeedTweaks(player);
      // Clearing m_inDodge lets the attack start. EndRollCancel must always follow, because it
      // sets the flag back.
      RollCancelInDodgeRef(player) = false;
      _rollCancelStarting = true;
      return true;
    }

    private static void EndRollCancel(Humanoid character, bool started)
    {
      // Runs whether or not the attack started, so the starting flag and the in-dodge flag are
      // always restored.
      _rollCancelStarting = false;
      Player player = character as Player;
      if (player == null)
        return;
      RollCancelInDodgeRef(player) = true;
      // If no attack started, the dodge postfix runs again to reapply the speed tweaks that
      // TryBeginRollCancel removed.
      if (!started)
      {
        PlayerUpdateDodgePostfix(player);
        return;
      }
      // The started attack and its player are recorded so IsRollCancelAttackStarting can recognize
      // this exact attack object later.
      _rollCancelAttack = HumanoidCurrentAttackRef(player);
      _rollCancelPlayer = player;
      if (ShouldLogDebug("Movement", "roll-canceled", 0.5f))
        WriteDebugEvent("Movement", string.Format("{0}: the attack cuts the roll's recovery ({1:0.##} s after the i-frames).", SafeName(player), _rollCancelDelaySeconds));
    }

    private static bool IsRollCancelAttackStarting(object attack)
    {
      // True only for the recorded attack object, while the recorded player is still the local
      // player, is still flagged in dodge, and the attack is not done.
      return attack != null && ReferenceEquals(attack, _rollCancelAttack)
        && _rollCancelPlayer != null && ReferenceEquals(_rollCancelPlayer, Player.m_localPlayer)
        && RollCancelInDodgeRef != null && RollCancelInDodgeRef(_rollCancelPlayer)
        && AttackDoneRef != null && !AttackDoneRef(_rollCancelAttack);
    }

    /// <summary>
    /// The dundr argument makes the default On for Dundr and Off for crossbows.
    /// </summary>
    private static bool DefaultContinueReloadWhileRolling(bool dundr) => dundr;
    private static bool DefaultContinueChargingWhileRolling() => false;

    private void BindRollRangedChargeRows()
    {
      CrossbowContinueReloadWhileRolling = BindConfig(
        "Crossbows - Ranged", "ContinueReloadWhileRolling", DefaultContinueReloadWhileRolling(false),
        "Keeps a crossbow's reload going through a roll. In Valheim a roll throws the reload in progress away, with the stamina already used, and loading restarts from the beginning. On: the reload keeps its progress and continues during the roll. Running still cancels reloading; rolling still cancels equipping. Follows Apply GCO attack animation, Enable mod and Be a vanilla Viking. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla Off.");
      DundrContinueReloadWhileRolling = BindConfig(
        "Magic - Dundr", "ContinueReloadWhileRolling", DefaultContinueReloadWhileRolling(true),
        "Keeps Dundr's charge (its reload) going through a roll. In Valheim a roll throws the charge in progress away, with the eitr already used, and charging restarts from the beginning. On: the charge keeps its progress and continues during the roll. Running still cancels charging. Follows Apply GCO attack animation for magic, Enable mod and Be a vanilla Viking. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
      BowContinueChargingWhileRolling = BindConfig(
        "Bows - Ranged", "ContinueChargingWhileRolling", DefaultContinueChargingWhileRolling(),
        "Keeps an existing bow draw charging through a roll while you hold the button and Allow attack during roll is On. With One action at a time On, rolling normally ends the draw; this permits it to continue. Letting go before the Roll action window loses the shot, as in Valheim; a stagger still ends the draw. The separate Roll action window allows a new draw or shot during recovery. Allow attack during roll Off stops charging with either action-rule mode. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended and vanilla Off.");
    }

    private void PatchRollRangedCharge()
    {
      // If the action-queue field cannot be resolved, nothing is patched and RollReloadAvailable
      // keeps its earlier value.
      if (!TryResolveFeature("Continue reload while rolling", delegate {
        RollReloadActionQueueRef = NativeMemberLookup.FieldRef<Player, List<Player.MinorActionData>>("m_actionQueue"); }))
        return;
      // A single UpdateDodge prefix and postfix pair serves both the reload and the bow-draw
      // options.
      RollReloadAvailable = PatchExactMethod(typeof(Player), "UpdateDodge", new Type[] { typeof(float) }, "UpdateDodgePrefix", "UpdateDodgePostfix", null, null, typeof(RollRangedChargePatches), -1);
      if (!RollReloadAvailable)
        RecordNativePatchFailure("Continue reload while rolling is off on this game: its hook did not install; reloads follow Valheim.", LogLevel.Warning);
    }

    private static bool KeepsReloadThroughRoll(Player player, ItemDrop.ItemData weapon)
    {
      // Applies only to the local player with gameplay on, and only to a weapon whose attack needs
      // a reload and that is not ignored.
      if (!RollReloadAvailable || !ReferenceEquals(player, Player.m_localPlayer) || !GcoGameplayEnabled || LocalVanillaViking
        || weapon?.m_shared?.m_attack == null || !weapon.m_shared.m_attack.m_requiresReload || IsWeaponIgnored(weapon))
        return false;
      StaffConfig staffConfig;
      // A lightning staff is checked against the Dundr option and the magic Animation feature. Any
      // other weapon must classify as a crossbow.
      if (TryGetStaffConfig(weapon, out staffConfig) && IsStaffLightning(staffConfig))
        return DundrContinueReloadWhileRolling != null && DundrContinueReloadWhileRolling.Value
          && IsWeaponFeatureEnabled(WeaponCategory.Magic, ModFeature.Animation);
      return ClassifyWeaponForEquipmentContext(weapon) == WeaponCategory.Crossbow
        && CrossbowContinueReloadWhileRolling != null && CrossbowContinueReloadWhileRolling.Value
        && IsWeaponFeatureEnabled(WeaponCategory.Crossbow, ModFeature.Animation);
    }

    private static bool KeepBowDrawThroughRoll(Player player)
    {
      ItemDrop.ItemData weapon = player.GetCurrentWeapon();
      // The check runs inside the weapon's profile scope, so ReadRollAttackPermission reads that
      // weapon's profile.
      using (EnterWeaponProfileConfigScope(weapon))
      {
        bool keep = BowContinueChargingWhileRolling != null && BowContinueChargingWhileRolling.Value
          && ReadRollAttackPermission(WeaponCategory.Bow, RollDelaySlot.Primary1)
          && IsBowDrawWeapon(weapon)
          && !IsWeaponIgnored(weapon)
          && ClassifyWeaponForEquipmentContext(weapon) == WeaponCategory.Bow
          && ActionAttackDrawTimeRef(player) > 0f;
        // The result is also stored as shared state. A refusal clears the stored player, so
        // IsRollKeptBowDraw then returns false.
        _rollKeptBowDrawPlayer = keep ? player : null;
        return keep;
      }
    }

    private static bool IsRollKeptBowDraw(Player player)
    {
      // The stored player must match and the draw must still have time, so an ended draw stops
      // counting even before the stored player is cleared.
      return ReferenceEquals(_rollKeptBowDrawPlayer, player) && ActionAttackDrawTimeRef(player) > 0f;
    }

    /// <summary>
    /// Stagger damage is used only when the mutation patches, the block patch and the zero-damage
    /// patch are all in place.
    /// </summary>
    private static bool RollStaggerDamageReady
      => RollStaggerMutationsReady && RollStaggerBlockReady && RollStaggerZeroDamageReady;

    private void PatchRollStaggerDamage()
    {
      bool mutations = PatchExactMethod(
        typeof(HitData), "ApplyModifier", new Type[] { typeof(float) },
        nameof(RollStaggerModifierPrefix), nameof(RollStaggerMutationPostfix));
      // The &= operator still calls each PatchExactMethod, so every patch is attempted after an
      // earlier one fails. The flag is true only if all four install.
      mutations &= PatchExactMethod(
        typeof(HitData), "ApplyResistance", new Type[] { typeof(HitData.DamageModifiers), typeof(HitData.DamageModifier).MakeByRefType() },
        nameof(RollStaggerResistancePrefix), nameof(RollStaggerMutationPostfix));
      mutations &= PatchExactMethod(
        typeof(HitData), "ApplyArmor", new Type[] { typeof(float) },
        nameof(RollStaggerArmorPrefix), nameof(RollStaggerMutationPostfix));
      mutations &= PatchExactMethod(
        typeof(HitData), "BlockDamage", new Type[] { typeof(float) },
        nameof(RollStaggerBlockDamagePrefix), nameof(RollStaggerMutationPostfix));
      RollStaggerMutationsReady = mutations;
      // The result of this transpiler patch, and of the next one, is not stored here.
      PatchExactMethod(
        typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) },
        null, null, nameof(RollStaggerBlockTranspiler));
      PatchExactMethod(
        typeof(Character), "ApplyDamage", new Type[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) },
        null, null, nameof(RollStaggerZeroDamageTranspiler));
    }

    /// <summary>
    /// Builds the damage a roll attack uses for PvP stagger and stores it on the outgoing metadata.
    /// Self hits, non-PvP targets, vanilla-Viking victims and hits already marked as calibrated are
    /// skipped.
    /// </summary>
    private static void PrepareRollStaggerDamage(Character victim, Character attacker, HitData hit, ref HitMetadataRecord outgoing)
    {
      Character source;
      ProcessedHitMarker marker;
      if (!RollStaggerDamageReady || !TryGetPlayerCombatant(attacker, out source)
          || !source.IsOwner() || source == victim || !IsPvpLikeTarget(victim)
          || IsVanillaViking(victim) || !EnablePvpDamageModifiers.Value
          || !CanDeliverHitMetadata(victim) || OutgoingDamageCalibratedHits.TryGetValue(hit, out marker))
        return;
      WeaponCategory category = ResolveActiveAttackCategory(source, GetCurrentWeapon(source));
      object attack;
      RollAttackConfig config;
      // Both the Pvp and Staggering features must apply, and a live roll attack must exist.
      if (!IsFeatureApplied(category, ModFeature.Pvp)
          || !IsFeatureApplied(category, ModFeature.Staggering)
          || !TryGetRollAttackContext(source, category, out config, out attack))
        return;
      CategoryConfig slots = GetConfig(category);
      HitData.DamageTypes damage = hit.m_damage;
      if (IsFeatureApplied(category, ModFeature.Damage))
      {
        // The five clamped factors multiply together. For example, base 1, global 1, stagger basis
        // 2, PvP stagger basis 0.5 and global PvP 1 give 1.
        damage.Modify(
          Mathf.Clamp(slots.GetBaseDamageMultiplier(), 0f, 10f)
          * Mathf.Clamp(GlobalDamageMultiplier.Value, 0f, 10f)
          * Mathf.Clamp(config.StaggerDamageBasis, 0f, 10f)
          * Mathf.Clamp(config.PvpStaggerDamageBasis, 0f, 10f)
          * Mathf.Clamp(GlobalPvpDamageMultiplier.Value, 0f, 10f));
        // The scaled damage is placed on the hit for a moment so the airborne, utility-channel and
        // physical-type helpers act on it. The finally block then restores the hit's own damage.
        HitData.DamageTypes originalDamage = hit.m_damage;
        try
        {
          hit.m_damage = damage;
          AttackRole emittingRole = GetCurrentAttackRole(source, category);
          float airborneMultiplier;
          if (TryGetAirborneMeleeDamageMultiplier(source, category, emittingRole, out airborneMultiplier))
            hit.m_damage.Modify(airborneMultiplier);
          ApplyUtilityDamageChannelMultipliers(
            source, hit, category, slots, emittingRole);
          ApplyPhysicalDamageTypes(source, hit, category, emittingRole);
          damage = hit.m_damage;
        }
        finally { hit.m_damage = originalDamage; }
      }
      // The PvP damage-taken factor applies even when the Damage feature is off.
      damage.Modify(Mathf.Clamp(GlobalPvpDamageTakenMultiplier.Value, 0f, 10f));
      // Nothing is recorded for invalid damage. A metadata record is rented only when a value is
      // about to be stored.
      if (!ValidRollStaggerDamage(damage))
        return;
      if (outgoing == null)
        outgoing = RentHitMetadata();
      outgoing.HasRollStaggerDamage = true;
      outgoing.RollStaggerDamage = damage;
    }

    private static bool TryGetRollStaggerRecord(HitData hit, out HitMetadataRecord record)
    {
      // Metadata bound to the hit must also carry the PvpStagger section. The outgoing list
      // checked below needs only the stagger damage.
      if (TryGetBoundHitMetadata(hit, out record))
        return RollStaggerDamageReady && GcoGameplayEnabled
          && record.Has(HitSections.PvpStagger) && record.HasRollStaggerDamage;
      // Searches newest-first and matches the hit by reference, so the most recent record for that
      // hit wins.
      for (int i = OutgoingHitMetadataCount - 1; i >= 0; i--)
      {
        if (ReferenceEquals(OutgoingHitMetadataHits[i], hit))
        {
          record = OutgoingHitMetadataRecords[i];
          return RollStaggerDamageReady && GcoGameplayEnabled && record.HasRollStaggerDamage;
        }
      }
      record = null;
      return false;
    }

    /// <summary>
    /// With a positive before, the reference scales by the same ratio: reference 30, before 20 and
    /// after 10 give 15. With no before, a positive after is added: 5 and 4 give 9, and a negative
    /// after adds 0.
    /// </summary>
    private static float FollowRollStaggerChannel(float reference, float before, float after)
    => before > 0f ? reference * (after / before) : reference + Mathf.Max(0f, after);

    /// <summary>
    /// Every damage channel of the companion follows the real hit's change since the last
    /// observation.
    /// </summary>
    private static void ObserveRollStaggerDamage(HitMetadataRecord r, HitData hit)
    {
      if (r == null || !r.HasRollStaggerDamage)
        return;
      HitData.DamageTypes before = r.RollStaggerObservedDamage;
      HitData.DamageTypes after = hit.m_damage;
      HitData.DamageTypes companion = r.RollStaggerDamage;
      companion.m_damage = FollowRollStaggerChannel(companion.m_damage, before.m_damage, after.m_damage);
      companion.m_blunt = FollowRollStaggerChannel(companion.m_blunt, before.m_blunt, after.m_blunt);
      companion.m_slash = FollowRollStaggerChannel(companion.m_slash, before.m_slash, after.m_slash);
      companion.m_pierce = FollowRollStaggerChannel(companion.m_pierce, before.m_pierce, after.m_pierce);
      companion.m_chop = FollowRollStaggerChannel(companion.m_chop, before.m_chop, after.m_chop);
      companion.m_pickaxe = FollowRollStaggerChannel(companion.m_pickaxe, before.m_pickaxe, after.m_pickaxe);
      companion.m_fire = FollowRollStaggerChannel(companion.m_fire, before.m_fire, after.m_fire);
      companion.m_frost = FollowRollStaggerChannel(companion.m_frost, before.m_frost, after.m_frost);
      companion.m_lightning = FollowRollStaggerChannel(companion.m_lightning, before.m_lightning, after.m_lightning);
      companion.m_poison = FollowRollStaggerChannel(companion.m_poison, before.m_poison, after.m_poison);
      companion.m_spirit = FollowRollStaggerChannel(companion.m_spirit, before.m_spirit, after.m_spirit);
      companion.m_nonPlayer = FollowRollStaggerChannel(companion.m_nonPlayer, before.m_nonPlayer, after.m_nonPlayer);
      r.RollStaggerDamage = companion;
      // The current hit damage becomes the new baseline, so the next call measures only later
      // changes.
      r.RollStaggerObservedDamage = after;
      // If the companion stops being valid, the record no longer reports stagger damage.
      if (!ValidRollStaggerDamage(companion))
        r.HasRollStaggerDamage = false;
    }
  }
}
