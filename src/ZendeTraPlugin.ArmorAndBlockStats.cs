/*
 * Harmony patches and helpers that adjust equipment: movement and timing during equip and unequip
 * actions, block armor and block force, base armor, armor knockback and stagger resistance,
 * durability, weapon particle visuals, and item tooltips. Most postfixes scale the game's own
 * result by clamped configuration multipliers chosen per item. For blocking, grappling hooks,
 * shields, staffs and weapon categories each have their own settings, and global multipliers apply
 * on top. The equip-timer transpiler rewrites the timer's add so a plugin method supplies the time
 * step, and it records in EquipmentActionTimerShapeReady whether that rewrite happened. Weapon
 * visual suppression keeps captured per-object state in a weak table, so turning suppression off
 * restores what was there before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reports the movement multiplier for a player whose equip or unequip action is being
        /// tracked, and returns false when tuning is off or nothing is tracked. Tracking is dropped
        /// as soon as the player attacks or the action's item is ignored, so later calls find
        /// nothing until the action is tracked again.
        /// </summary>
        private static bool TryGetEquipmentMovement(Player player, out float multiplier)
        {
            // Set before any check so that every false return leaves the neutral multiplier.
            multiplier = 1f;
            if (!EquipmentActionTuningReady || !ModActive || !EquipWhileRunningAvailable
                || !EquipmentActionStates.TryGetValue(player, out var state)) return false;
            if (player.InAttack() || IsWeaponIgnored(state.Action.m_item))
            {
                EquipmentActionStates.Remove(player);
                return false;
            }
            multiplier = ReadEquipmentActionValue(EquipmentActionEntry(state, true), true);
            return true;
        }

        /// <summary>
        /// Drops the tracked state once the player's action queue no longer has that exact action
        /// at its head, compared by reference, and also when the queue is empty.
        /// </summary>
        private static void ForgetFinishedEquipmentAction(Player player)
        {
            if (!EquipWhileRunningAvailable
                || !EquipmentActionStates.TryGetValue(player, out var state))
                return;
            var queue = PlayerActionQueueRef(player);
            if (queue.Count == 0 || queue[0] != state.Action)
                EquipmentActionStates.Remove(player);
        }
        /// <summary>
        /// Scales the movement result only while the character is in a minor-action slowdown.
        /// Negative multipliers are ignored and exactly 1 skips the multiply. Example: a result of
        /// 0.5 with multiplier 1.4 becomes 0.7.
        /// </summary>
        public static void HumanoidEquipmentMovementPostfix(
            Humanoid __instance, ref float __result)
        {
            if (__instance is Player player && TryGetEquipmentMovement(
                    player, out var multiplier) && multiplier >= 0f
                && multiplier != 1f
                && (player as Character).InMinorActionSlowdown())
                __result *= multiplier;
        }
        /// <summary>
        /// Looks for the single store to MinorActionData.m_time shaped as ldloc; dup; ldfld m_time;
        /// ldarg.1; add; stfld m_time, which is action.m_time += argument 1. If m_time is also
        /// stored anywhere else, or if the shape or labels differ, the method goes back unchanged
        /// through SkipTranspiler and the ready flag stays false.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerEquipmentActionTimeTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // Reset first so that a failed or repeated patch never leaves an earlier success
            // showing.
            EquipmentActionTimerShapeReady = false;
            var timeField = AccessTools.Field(
                typeof(Player.MinorActionData), "m_time");
            int insertAt = -1;
            int storeCount = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].StoresField(timeField)) continue;
                // Every store is counted, matching or not, so a second write to the timer
                // elsewhere disables the rewrite.
                storeCount++;
                // The i < 5 guard keeps the five-back lookups inside the list.
                if (i < 5 || !code[i - 5].IsLdloc()
                    || code[i - 4].opcode != OpCodes.Dup
                    || !code[i - 3].LoadsField(timeField)
                    || code[i - 2].opcode != OpCodes.Ldarg_1
                    || code[i - 1].opcode != OpCodes.Add)
                    continue;
                // Reject label/block-sensitive variants rather than insert
                // before an invisible control-flow edge.
                bool labelled = false;
                // Only the four instructions after the load are checked. A label on the ldloc at
                // i-5 is harmless because the insertion comes after it. A label or exception block
                // on any later instruction would let a branch skip or split the inserted code.
                for (int j = i - 4; j < i; j++)
                    labelled |= code[j].labels.Count > 0 || code[j].blocks.Count > 0;
                if (!labelled) insertAt = i;
            }
            if (storeCount != 1 || insertAt < 0)
                return SkipTranspiler(code,
                    "Equip/unequip tuning: the native action timer shape changed; " +
                    "timing and equipment movement tuning are unavailable.");
            // The new code goes just before the add, where the stack holds the action, its m_time
            // and argument 1. It pushes the same action local and this, then calls
            // EquipmentActionDelta, so the add applies the call's return value to m_time in place
            // of argument 1.
            code.InsertRange(insertAt - 1, new[]
            {
                new CodeInstruction(code[insertAt - 5].opcode, code[insertAt - 5].operand),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(
                    typeof(ZendeTraPlugin), nameof(EquipmentActionDelta)))
            });
            EquipmentActionTimerShapeReady = true;
            return code;
        }
        /// <summary>
        /// Multiplies block power by the configured block armor multiplier. Zero results are
        /// skipped, so items without block power stay untouched. Example: a config of 1.5 with a
        /// PvP factor of 0.5 gives 0.75, so a block power of 40 becomes 30.
        /// </summary>
        public static void ItemDataGetBaseBlockPowerPostfix(object __instance, ref float __result)
        {
            if (!WeaponModifiersActive
                || !(__instance is ItemDrop.ItemData item)
                || IsWeaponIgnored(item)
                || Mathf.Approximately(__result, 0f))
                return;

            float multiplier = GetConfiguredBlockArmorMultiplier(item);
            // Reference equality means only the item object that is doing the blocking gets the
            // PvP factor, not other copies of the same item.
            if (CurrentPvpBlockArmorContextDepth > 0
                && ReferenceEquals(CurrentPvpBlockArmorContextBlocker, item))
                multiplier *= CurrentPvpBlockArmorContextMultiplier;
            if (!Mathf.Approximately(multiplier, 1f))
                __result *= multiplier;
        }

        /// <summary>
        /// Uses the same gates as block power. The PvP force factor is folded in by
        /// GetConfiguredBlockForceMultiplier itself rather than here.
        /// </summary>
        public static void ItemDataGetDeflectionForcePostfix(object __instance, ref float __result)
        {
            if (!WeaponModifiersActive
                || !(__instance is ItemDrop.ItemData item)
                || IsWeaponIgnored(item)
                || Mathf.Approximately(__result, 0f))
                return;

            float multiplier = GetConfiguredBlockForceMultiplier(item);
            if (!Mathf.Approximately(multiplier, 1f))
                __result *= multiplier;
        }

        /// <summary>
        /// Scales armor by the weight-class multiplier of armor-like items. The throttled debug
        /// line shows the result after scaling, and it is written even when the factor is 1.
        /// </summary>
        public static void ItemDataGetArmorPostfix(object __instance, ref float __result)
        {
            if (!WeaponModifiersActive
                || !(__instance is ItemDrop.ItemData item)
                || IsWeaponIgnored(item)
                || Mathf.Approximately(__result, 0f))
                return;

            float factor = GetConfiguredArmorBaseMultiplier(item);
            if (!Mathf.Approximately(factor, 1f))
                __result *= factor;
            if (ShouldLogDebug("ArmorEquipment", "armor", 0.5f))
                WriteDebugEvent("ArmorEquipment", item?.m_shared?.m_name
                    + ": armorFactor=" + factor + ", armorResult=" + __result + ".");
        }

        /// <summary>
        /// Null items count as Light. A named weight from the gear identity wins. Otherwise the
        /// movement modifier decides: -0.035 or lower is Heavy (for example -0.05), below -0.005 is
        /// Medium (for example -0.02), and anything else, including 0 or positive values, is Light.
        /// </summary>
        private static ArmorWeightClass ClassifyArmorWeight(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
                return ArmorWeightClass.Light;
            // Explicit GCO weight tokens are authoritative; movement remains the
            // fallback so unknown modded armor still uses prefab data.
            ArmorWeightClass? namedWeight = GetGearIdentity(item).NamedArmorWeight;
            if (namedWeight.HasValue) return namedWeight.Value;

            float movement = item.m_shared.m_movementModifier;
            if (movement <= -0.035f)
                return ArmorWeightClass.Heavy;
            return movement < -0.005f ? ArmorWeightClass.Medium : ArmorWeightClass.Light;
        }

        /// <summary>
        /// Only the four body slots count for knockback and stagger resistance. Trinkets and
        /// utility items, which IsArmorLikeItem accepts, get none.
        /// </summary>
        private static bool IsArmorResistancePiece(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Returns 1 for items that are not armor-like. Otherwise it returns the multiplier for the
        /// item's weight class, clamped to 0..20 so a config value can never make armor negative.
        /// </summary>
        private static float GetConfiguredArmorBaseMultiplier(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || !IsArmorLikeItem(item))
                return 1f;

            switch (ClassifyArmorWeight(item))
            {
                case ArmorWeightClass.Heavy:
                    return Mathf.Clamp(HeavyArmorBaseArmorMultiplier.Value, 0f, 20f);
                case ArmorWeightClass.Medium:
                    return Mathf.Clamp(MediumArmorBaseArmorMultiplier.Value, 0f, 20f);
                default:
                    return Mathf.Clamp(LightArmorBaseArmorMultiplier.Value, 0f, 20f);
            }
        }

        /// <summary>
        /// Percent from the weight-class setting, clamped to 0..100; pieces that are not resistance
        /// pieces give 0.
        /// </summary>
        private static float GetArmorKnockbackResistancePercent(ItemDrop.ItemData item)
        {
            if (!IsArmorResistancePiece(item)) return 0f;
            switch (ClassifyArmorWeight(item))
            {
                case ArmorWeightClass.Heavy:
                    return Mathf.Clamp(HeavyArmorKnockbackResistancePercent.Value, 0f, 100f);
                case ArmorWeightClass.Medium:
                    return Mathf.Clamp(MediumArmorKnockbackResistancePercent.Value, 0f, 100f);
                default:
                    return Mathf.Clamp(LightArmorKnockbackResistancePercent.Value, 0f, 100f);
            }
        }

        /// <summary>
        /// Same shape as the knockback lookup, reading the stagger settings instead.
        /// </summary>
        private static float GetArmorStaggerResistancePercent(ItemDrop.ItemData item)
        {
            if (!IsArmorResistancePiece(item)) return 0f;
            switch (ClassifyArmorWeight(item))
            {
                case ArmorWeightClass.Heavy:
                    return Mathf.Clamp(HeavyArmorStaggerResistancePercent.Value, 0f, 100f);
                case ArmorWeightClass.Medium:
                    return Mathf.Clamp(MediumArmorStaggerResistancePercent.Value, 0f, 100f);
                default:
                    return Mathf.Clamp(LightArmorStaggerResistancePercent.Value, 0f, 100f);
            }
        }

        /// <summary>
        /// Multiplies the running factor by the share that is not resisted; null slots and pieces
        /// that are not resistance pieces pass the factor through unchanged. Example: 20 percent
        /// turns 1.0 into 0.8. The debug line recomputes the same product that is returned.
        /// </summary>
        private static float ApplyArmorPieceResistanceFactor(
            float factor,
            ItemDrop.ItemData item,
            bool stagger)
        {
            if (!IsArmorResistancePiece(item)) return factor;
            float resistance = stagger
                ? GetArmorStaggerResistancePercent(item) : GetArmorKnockbackResistancePercent(item);
            if (ShouldLogDebug("ArmorEquipment", "resistance", 0.5f))
                WriteDebugEvent("ArmorEquipment", "Armor resistance piece="
                    + item?.m_shared?.m_name + ": stagger=" + stagger
                    + ", percent=" + resistance + ", incomingFactor=" + factor
                    + ", resultingFactor=" + factor
                        * (1f - Mathf.Clamp01(resistance / 100f)) + ".");
            return factor * (1f - Mathf.Clamp01(resistance / 100f));
        }

        /// <summary>
        /// Chains the four body slots by multiplication, so resistances stack as products, not
        /// sums. Example: chest 20 percent and legs 10 percent give 0.8 * 0.9 = 0.72, not 0.7. The
        /// result stays in 0..1, where 1 means no reduction.
        /// </summary>
        private static float GetEquippedArmorResistanceFactor(Humanoid player, bool stagger)
        {
            if (player == null) return 1f;
            float factor = 1f;
            factor = ApplyArmorPieceResistanceFactor(factor,
                HumanoidChestItemRef(player), stagger);
            factor = ApplyArmorPieceResistanceFactor(factor,
                HumanoidLegItemRef(player), stagger);
            factor = ApplyArmorPieceResistanceFactor(factor,
                HumanoidHelmetItemRef(player), stagger);
            factor = ApplyArmorPieceResistanceFactor(factor,
                HumanoidShoulderItemRef(player), stagger);
            return Mathf.Clamp01(factor);
        }

        /// <summary>
        /// Adds knockback and stagger resistance lines to body-armor tooltips and leaves empty
        /// tooltips alone. Trailing line breaks are trimmed first so the new lines follow the last
        /// text with no blank line between. Numbers use the current culture with at most one
        /// decimal, such as 12.5 or 20.
        /// </summary>
        private static void AppendArmorResistanceTooltip(ItemDrop.ItemData item, ref string tooltip)
        {
            if (!IsArmorResistancePiece(item) || string.IsNullOrEmpty(tooltip)) return;
            float knockback = GetArmorKnockbackResistancePercent(item);
            float stagger = GetArmorStaggerResistancePercent(item);
            CultureInfo culture = CultureInfo.CurrentCulture;
            tooltip = tooltip.TrimEnd('\r', '\n')
                + "\n" + KnockbackResistLine.Format(knockback.ToString("0.#", culture))
                + "\n" + StaggerResistLine.Format(stagger.ToString("0.#", culture));
        }

        /// <summary>
        /// This check is wider than IsArmorResistancePiece: trinket and utility items also count,
        /// so they take the base armor multiplier.
        /// </summary>
        private static bool IsArmorLikeItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;

            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
        }

        /// <summary>
        /// Picks one source in this order: grappling hook, shield type, staff config, then the
        /// weapon category if blocking applies to it (1 if not), each clamped to 0..20. The global
        /// block armor multiplier, also clamped, then multiplies the result, so the product can
        /// reach 400. A null hook or global setting counts as 1.
        /// </summary>
        private static float GetConfiguredBlockArmorMultiplier(ItemDrop.ItemData item)
        {
            if (!IsItemFeatureEnabled(item, ModFeature.Blocking)) return 1f;
            if (item == null || item.m_shared == null) return 1f;

            float factor;
            if (IsGrapplingHook(item))
            {
                factor = Mathf.Clamp(
                    GrapplingHookBlockArmorMultiplier == null ? 1f : GrapplingHookBlockArmorMultiplier.Value,
                    0f,
                    20f);
            }
            else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                factor = Mathf.Clamp(
                    GetShieldTypeBlockConfig(item).BlockArmorMultiplier.Value,
                    0f,
                    20f);
            }
            else if (TryGetStaffBlockConfig(item, out StaffBlockConfig staffConfig))
            {
                factor = Mathf.Clamp(staffConfig.BlockArmorMultiplier.Value, 0f, 20f);
            }
            else
            {
                WeaponCategory category = ClassifyWeaponForEquipmentContext(item);
                factor = IsFeatureApplied(category, ModFeature.Blocking)
                    ? Mathf.Clamp(GetConfig(category).BlockArmorMultiplier.Value, 0f, 20f)
                    : 1f;
            }

            factor *= GlobalBlockArmorMultiplier == null
                ? 1f
                : Mathf.Clamp(GlobalBlockArmorMultiplier.Value, 0f, 20f);
            return factor;
        }

        /// <summary>
        /// Uses the same source order and clamps as the block armor multiplier, reading the force
        /// settings. Unlike block armor, the PvP context factor is applied in here, clamped to
        /// 0..20, and only when the blocker is this exact item object.
        /// </summary>
        private static float GetConfiguredBlockForceMultiplier(ItemDrop.ItemData item)
        {
            if (!IsItemFeatureEnabled(item, ModFeature.Blocking)) return 1f;
            if (item == null || item.m_shared == null) return 1f;

            float factor;
            if (IsGrapplingHook(item))
            {
                factor = Mathf.Clamp(
                    GrapplingHookBlockForceMultiplier == null
                        ? 1f
                        : GrapplingHookBlockForceMultiplier.Value,
                    0f,
                    20f);
            }
            else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                factor = Mathf.Clamp(
                    GetShieldTypeBlockConfig(item).BlockForceMultiplier.Value,
                    0f,
                    20f);
            }
            else if (TryGetStaffBlockConfig(item, out StaffBlockConfig staffConfig))
            {
                factor = Mathf.Clamp(staffConfig.BlockForceMultiplier.Value, 0f, 20f);
            }
            else
            {
                WeaponCategory category = ClassifyWeaponForEquipmentContext(item);
                factor = IsFeatureApplied(category, ModFeature.Blocking)
                    ? Mathf.Clamp(GetConfig(category).BlockForceMultiplier.Value, 0f, 20f)
                    : 1f;
            }

            factor *= GlobalBlockForceMultiplier == null
                ? 1f
                : Mathf.Clamp(GlobalBlockForceMultiplier.Value, 0f, 20f);
            if (CurrentPvpBlockArmorContextDepth > 0
                && ReferenceEquals(CurrentPvpBlockArmorContextBlocker, item))
            {
                factor *= Mathf.Clamp(CurrentPvpBlockForceContextMultiplier, 0f, 20f);
            }
            return factor;
        }

        /// <summary>
        /// Runs after the right-hand model is set, and only when that call reported success. The
        /// spear seat is attached even when the mod is inactive, but particle suppression is not
        /// applied then. Exempt hashes keep their visuals, and passing false restores any earlier
        /// suppressed state.
        /// </summary>
        public static void VisEquipmentSetRightHandEquippedPostfix(
            VisEquipment __instance,
            int hash,
            bool __result)
        {
            if (!__result || __instance == null) return;
            TryAttachSpearSeat(__instance, hash);
            if (!ModActive) return;
            bool suppress = DisableWeaponParticles != null
                && DisableWeaponParticles.Value
                && !IsWeaponVisualExempt(hash);
            ApplyWeaponVisualSuppression(VisEquipmentRightItemInstanceRef(__instance), suppress);
        }

        /// <summary>
        /// Left-hand counterpart, with no spear seat and with ModActive checked up front.
        /// </summary>
        public static void VisEquipmentSetLeftHandEquippedPostfix(
            VisEquipment __instance,
            int hash,
            bool __result)
        {
            if (!__result || !ModActive || __instance == null) return;
            bool suppress = DisableWeaponParticles != null
                && DisableWeaponParticles.Value
                && !IsWeaponVisualExempt(hash);
            ApplyWeaponVisualSuppression(VisEquipmentLeftItemInstanceRef(__instance), suppress);
        }

        /// <summary>
        /// Each back side is handled separately, using the hash currently on that back slot for its
        /// exemption check.
        /// </summary>
        public static void VisEquipmentSetBackEquippedPostfix(
            VisEquipment __instance,
            bool __result)
        {
            if (!__result || !ModActive || __instance == null) return;
            bool enabled = DisableWeaponParticles != null
                && DisableWeaponParticles.Value;
            ApplyWeaponVisualSuppression(
                VisEquipmentLeftBackItemInstanceRef(__instance),
                enabled && !IsWeaponVisualExempt(VisEquipmentCurrentLeftBackItemHashRef(__instance)));
            ApplyWeaponVisualSuppression(
                VisEquipmentRightBackItemInstanceRef(__instance),
                enabled && !IsWeaponVisualExempt(VisEquipmentCurrentRightBackItemHashRef(__instance)));
        }

        /// <summary>
        /// Forces weapon trails off when particles are disabled. If either hand holds an exempt
        /// item, the requested value is kept as it is.
        /// </summary>
        public static void VisEquipmentSetWeaponTrailsPrefix(
            VisEquipment __instance,
            ref bool enabled)
        {
            if (!ModActive
                || DisableWeaponParticles == null
                || !DisableWeaponParticles.Value
                || __instance == null
                || IsWeaponVisualExempt(VisEquipmentCurrentRightItemHashRef(__instance))
                || IsWeaponVisualExempt(VisEquipmentCurrentLeftItemHashRef(__instance)))
                return;
            enabled = false;
        }

        private static bool IsTorchItem(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// Resolves an item hash through ObjectDB. A hash of 0, a missing ObjectDB, prefab or
        /// ItemDrop, and any exception all give false.
        /// </summary>
        private static bool IsTorchItemHash(int hash)
        {
            if (hash == 0 || ObjectDB.instance == null) return false;
            try
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                return IsTorchItem(drop == null ? null : drop.m_itemData);
            }
            catch { return false; }
        }

        /// <summary>
        /// Suppressing captures the object's state only the first time, through the weak table, and
        /// then disables it. Later suppress calls reuse that first capture, so restoring returns to
        /// the state from before any suppression. Unsuppressing restores and removes the entry so
        /// the next suppress captures afresh; with no entry it does nothing.
        /// </summary>
        private static void ApplyWeaponVisualSuppression(GameObject attachedItem, bool suppressVisuals)
        {
            if (attachedItem == null) return;
            if (ShouldLogDebug("HudVisuals", "weapon-visuals", 0.5f))
                WriteDebugEvent("HudVisuals", "Weapon object="
                    + attachedItem.name + ", suppress=" + suppressVisuals + ".");
            if (suppressVisuals)
            {
                WeaponVisualSuppressionStates.GetValue(
                    attachedItem,
                    root => WeaponVisualSuppressionState.Capture(root))
                    .Disable();
                return;
            }
            if (WeaponVisualSuppressionStates.TryGetValue(
                attachedItem,
                out WeaponVisualSuppressionState state))
            {
                state.Restore();
                WeaponVisualSuppressionStates.Remove(attachedItem);
            }
        }

        /// <summary>
        /// The instance list is copied first so changes during the loop cannot break enumeration.
        /// The item != null test uses Unity's overloaded null comparison, which also skips
        /// destroyed components.
        /// </summary>
        private static void RefreshAllWeaponVisualSuppression()
        {
            foreach (var updater in VisEquipment.Instances.ToArray())
            {
                if (updater is VisEquipment item && item != null) RefreshWeaponVisualSuppression(item);
            }
        }

        /// <summary>
        /// Overload for a player; it does nothing when the player has no VisEquipment.
        /// </summary>
        private static void RefreshWeaponVisualSuppression(Player player)
        {
            VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis != null) RefreshWeaponVisualSuppression(vis);
        }

        /// <summary>
        /// Recomputes suppression for all four slots. Suppression is on only when gameplay is
        /// enabled, the character is not a vanilla viking and particles are disabled in config. An
        /// exception in any slot silently ends the pass and leaves the later slots as they were.
        /// </summary>
        private static void RefreshWeaponVisualSuppression(VisEquipment vis)
        {
            bool enabled = GcoGameplayEnabled
                && !IsVanillaViking(vis.GetComponent<Character>())
                && DisableWeaponParticles != null
                && DisableWeaponParticles.Value;
            try
            {
                ApplyWeaponVisualSuppression(
                    VisEquipmentRightItemInstanceRef(vis),
                    enabled && !IsWeaponVisualExempt(VisEquipmentCurrentRightItemHashRef(vis)));
                ApplyWeaponVisualSuppression(
                    VisEquipmentLeftItemInstanceRef(vis),
                    enabled && !IsWeaponVisualExempt(VisEquipmentCurrentLeftItemHashRef(vis)));
                ApplyWeaponVisualSuppression(
                    VisEquipmentRightBackItemInstanceRef(vis),
                    enabled && !IsWeaponVisualExempt(VisEquipmentCurrentRightBackItemHashRef(vis)));
                ApplyWeaponVisualSuppression(
                    VisEquipmentLeftBackItemInstanceRef(vis),
                    enabled && !IsWeaponVisualExempt(VisEquipmentCurrentLeftBackItemHashRef(vis)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores every slot of every VisEquipment, then swaps in a fresh table so that captures
        /// for objects not reached here are dropped and never restored later.
        /// </summary>
        private static void RestoreAllWeaponVisualSuppression()
        {
            foreach (var updater in VisEquipment.Instances.ToArray())
            {
                if (!(updater is VisEquipment item) || item == null) continue;
                try
                {
                    ApplyWeaponVisualSuppression(
                        VisEquipmentRightItemInstanceRef(item), false);
                    ApplyWeaponVisualSuppression(
                        VisEquipmentLeftItemInstanceRef(item), false);
                    ApplyWeaponVisualSuppression(
                        VisEquipmentRightBackItemInstanceRef(item), false);
                    ApplyWeaponVisualSuppression(
                        VisEquipmentLeftBackItemInstanceRef(item), false);
                }
                catch { }
            }
            WeaponVisualSuppressionStates =
                new ConditionalWeakTable<GameObject, WeaponVisualSuppressionState>();
        }
        /// <summary>
        /// Replaces the maximum only for positive results on items that are not ignored and have a
        /// factor other than 1. The base durability is scaled by baseFactor, the per-level bonus is
        /// added unscaled for each quality above 1, and maxFactor scales the sum, floored at 0.
        /// Example: base 200, baseFactor 1.5, quality 3, 50 per level and maxFactor 2 give (300 +
        /// 100) * 2 = 800. Quality 0 or 1 adds no bonus.
        /// </summary>
        public static void ItemDataGetMaxDurabilityPostfix(
            object __instance,
            int quality,
            ref float __result)
        {
            if (!ModActive
                || !(__instance is ItemDrop.ItemData item)
                || item.m_shared == null
                || IsWeaponIgnored(item)
                || __result <= 0f)
                return;

            GetMaxDurabilityMultipliers(item, out float baseFactor, out float maxFactor);
            if (Mathf.Approximately(baseFactor, 1f) && Mathf.Approximately(maxFactor, 1f))
                return;

            float baseMax = item.m_shared.m_maxDurability * baseFactor;
            float qualityBonus = Mathf.Max(0, quality - 1) * item.m_shared.m_durabilityPerLevel;
            __result = Mathf.Max(0f, (baseMax + qualityBonus) * maxFactor);
            if (ShouldLogDebug("Durability", "maximum", 0.5f))
                WriteDebugEvent("Durability", item.m_shared?.m_name
                    + " quality=" + quality + ": baseFactor=" + baseFactor
                    + ", maxFactor=" + maxFactor + ", maximum=" + __result + ".");
        }
        /// <summary>
        /// Edits an item tooltip by text replacement and appended lines. When modifiers are off or
        /// the item is ignored, only CheatFest gear gets the durability line. Weapons, tools and
        /// torches get damage, stamina, backstab and flank edits, shields and those same types get
        /// block lines, and every remaining item then gets the durability and armor resistance
        /// additions.
        /// </summary>
        public static void ItemDataGetTooltipPostfix(
            ItemDrop.ItemData item,
            int qualityLevel,
            bool crafting,
            float worldLevel,
            int stackOverride,
            ref string __result)
        {
            if (string.IsNullOrEmpty(__result)
                || item == null
                || item.m_shared == null)
                return;

            if (!WeaponModifiersActive || IsWeaponIgnored(item))
            {
                if (IsCheatFestGear(item))
                    ApplyDurabilityTooltipOverride(item, ref __result);
                return;
            }

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool isWeapon = type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.Bow
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.Torch
                || type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            if (isWeapon)
            {
                WeaponCategory category = ClassifyWeaponForEquipmentContext(item);
                // Alternate movesets switch to their own category so the tooltip reads that
                // category's damage settings; the spear check is made against the local player.
                if (category == WeaponCategory.Sledge && IsSledgeAlternateMovesetActiveForWeapon(item))
                    category = WeaponCategory.SledgeAlt;
                if (category == WeaponCategory.Spear && IsSpearAlternateMovesetActive(Player.m_localPlayer, item))
                    category = WeaponCategory.SpearAlt;
                // The damage factor is clamped to 0..10 and is 1 when damage tuning is off for the
                // category.
                float damageFactor = IsWeaponFeatureEnabled(
                        category,
                        ModFeature.Damage)
                    ? Mathf.Clamp(GetConfig(category).GetBaseDamageMultiplier(), 0f, 10f)
                    : 1f;
                bool alwaysMax = IsWeaponFeatureEnabled(
                    category,
                    ModFeature.Damage)
                    && AlwaysDoMaxDamage != null
                    && AlwaysDoMaxDamage.Value;
                // The skill starts as the item's own and is replaced only when the item is part of
                // a dual-wield pair with a GCO dual-wield skill. In that case the dual-wield
                // damage factor also applies.
                Skills.SkillType horizontalSwingSkill = item.m_shared.m_skillType;
                bool usesGcoDualWieldSkill = TryGetSdwItemPair(
                        item,
                        out SdwPair dualWieldPair)
                    && TryGetGcoDualWieldSkill(
                        dualWieldPair,
                        out horizontalSwingSkill);
                // A failed lookup may have written to the out argument, so the item's own skill is
                // put back.
                if (!usesGcoDualWieldSkill)
                    horizontalSwingSkill = item.m_shared.m_skillType;
                if (usesGcoDualWieldSkill)
                    damageFactor *= GcoDualWieldDamageFactor;
                PhysicalDamageSplit physicalSplit = default(PhysicalDamageSplit);
                ElementalDamageSplit elementalSplit = default(ElementalDamageSplit);
                bool hasElementalSplit = IsWeaponFeatureEnabled(
                        category,
                        ModFeature.Damage)
                    && TryGetTooltipPhysicalDamageSplit(
                        item,
                        out physicalSplit);
                bool hasElementalMapping = IsWeaponFeatureEnabled(
                        category,
                        ModFeature.Damage)
                    && TryGetTooltipElementalDamageSplit(
                        item,
                        out elementalSplit);
                // The damage text is rebuilt only when some setting would change it.
                if (!Mathf.Approximately(damageFactor, 1f) || alwaysMax
                    || usesGcoDualWieldSkill || hasElementalSplit
                    || hasElementalMapping)
                {
                    HitData.DamageTypes damage =
                        item.GetDamage(qualityLevel, worldLevel);
                    string originalDamage =
                        damage.GetTooltipString(item.m_shared.m_skillType);
                    // The edit is a plain substring swap. It happens only if the game's own damage
                    // string for this quality and world level appears verbatim in the tooltip, so
                    // text already changed elsewhere is left alone.
                    if (!string.IsNullOrEmpty(originalDamage)
                        && __result.Contains(originalDamage))
                    {
                        // When present, the elemental mapping replaces the base damage, and the
                        // physical split is then applied to whichever value was chosen.
                        HitData.DamageTypes displayDamage =
                            hasElementalMapping
                            ? GetTooltipElementalSplitDamage(
                                item,
                                qualityLevel,
                                worldLevel,
                                elementalSplit)
                            : damage;
                        if (hasElementalSplit)
                            SplitPhysicalDamage(ref displayDamage, physicalSplit);
                        // The new text is built with the tooltip skill, which may be the
                        // dual-wield skill, while the search string used the item's own skill.
                        string replacement = GetDamageTooltipStringTruncated(
                            displayDamage,
                            horizontalSwingSkill,
                            damageFactor,
                            alwaysMax);
                        if (!string.IsNullOrEmpty(replacement))
                            __result = __result.Replace(
                                originalDamage,
                                replacement);
                    }
                }

                ApplyBaseStaminaCostTooltipLine(item, category, ref __result);
                ApplyBaseStaminaRateTooltipLine(item, category, ref __result);

                ApplyBackstabTooltipOverride(item, category, ref __result);
                ApplyFlankTooltipOverride(item, category, ref __result);
            }

            // Block lines are added for shields and for every type counted as a weapon above.
            if (type == ItemDrop.ItemData.ItemType.Shield || isWeapon)
                ApplyBlockTooltipOverrides(item, qualityLevel, ref __result);

            ApplyDurabilityTooltipOverride(item, ref __result);
            AppendArmorResistanceTooltip(item, ref __result);
        }

        /// <summary>
        /// Adds the localized unbreakable line to items that use durability, when the consumption
        /// multiplier came from a category setting or is at most 0.0001. CheatFest gear is still
        /// handled while the mod is inactive. The line is skipped if the tooltip already says
        /// Unbreakable in any case or already holds the localized line, so repeated calls add it
        /// only once.
        /// </summary>
        private static void ApplyDurabilityTooltipOverride(ItemDrop.ItemData item, ref string tooltip)
        {
            if (item == null
                || item.m_shared == null
                || (!ModActive && !IsCheatFestGear(item))
                || !ItemUsesDurability(item))
                return;
            float factor = GetDurabilityConsumptionMultiplier(item, out bool categoryUsed);
            if (!categoryUsed && factor > 0.0001f)
                return;

            string line = GcoText.T(UnbreakableLine);
            if (tooltip.IndexOf("Unbreakable", StringComparison.OrdinalIgnoreCase) < 0
                && tooltip.IndexOf(line, StringComparison.Ordinal) < 0)
                tooltip = tooltip + "\n" + line;
        }

        /// <summary>
        /// Rebuilds the three line matchers only when GcoText's generation differs from the one
        /// they were built for, so localized names stay current without compiling regexes on every
        /// tooltip.
        /// </summary>
        private static void RefreshTooltipMatchers()
        {
            int generation = GcoText.Generation;
            if (generation == _tooltipMatcherGeneration) return;
            _sneakTooltipMatcher = TooltipLineRegex(
                SneakLine, "Backstab damage", "Sneak damage");
            _flankTooltipMatcher = TooltipLineRegex(FlankLine, "Flank damage");
            _guardBoostTooltipMatcher = TooltipLineRegex(
                GuardBoostLine, "Guard Boost");
            // Stored last, so a throw while building keeps the old generation and the build is
            // retried on the next call.
            _tooltipMatcherGeneration = generation;
        }

        /// <summary>
        /// Builds one regex that matches a whole tooltip line starting with any of the given
        /// English names or the current localized head. The name is followed by optional space, an
        /// ASCII or full-width colon, and the rest of the line. The match includes the leading
        /// newline, so a line at the very start of the tooltip does not match. Names are escaped,
        /// so characters such as parentheses match literally. Example: "Flank damage" matches
        /// "\nFlank damage: 15%" up to the end of the line.
        /// </summary>
        private static Regex TooltipLineRegex(GcoTemplate line, params string[] english)
        {
            var names = new List<string>(english);
            string head = line.Head(GcoText.Current);
            // An empty head is skipped, and a head equal to an English name is not added twice.
            if (head.Length > 0 && !names.Contains(head)) names.Add(head);
            var pattern = new StringBuilder("\\n(?:");
            for (int i = 0; i < names.Count; i++)
                pattern.Append(i > 0 ? "|" : string.Empty)
                       .Append(Regex.Escape(names[i]));
            return new Regex(
                pattern.Append(")\\s*[:：][^\\n]*").ToString(),
                RegexOptions.CultureInvariant);
        }
    }
}
