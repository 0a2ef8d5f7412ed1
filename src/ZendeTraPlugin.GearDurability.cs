/*
 * Rewrites item tooltip lines for backstab, flank, block, parry and guard boost, and builds
 * skill-scaled damage lines. It also scales how fast gear loses durability, picks per-gear
 * durability and movement-speed config entries, and reports whether a roll attack opening exists.
 * Durability scaling works in two ways. The first records each item's durability before a native
 * call and rescales only the drop seen afterward. The second is a Harmony prefix that scales or
 * cancels the equipped-gear drain time step directly. Tooltip methods share the regex matchers
 * reset by RefreshTooltipMatchers. Weapon durability lookups index GearDurabilityByCategory, so
 * FillGearDurabilityByCategory must have run before them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin {
    /// <summary>
    /// Removes sneak lines, then finds the backstab line only in the text before the "\n\nAOE"
    /// marker and reuses its color. If its number differs from m_backstabBonus by more than 0.051,
    /// the ratio becomes legacyScale: a line showing 6 on an item with bonus 3 gives 2. When the
    /// multiplier lookup fails, the method returns before assigning, so the tooltip keeps even its
    /// sneak lines.
    /// </summary>
    private static void ApplyBackstabTooltipOverride(
        ItemDrop.ItemData item,
        WeaponCategory category,
        ref string tooltip) {
        if (item?.m_shared == null
            || IsAbyssalHarpoon(item)) return;

        RefreshTooltipMatchers();
        string cleaned = _sneakTooltipMatcher.Replace(tooltip, string.Empty);

        // An ordinal search for a fixed marker; when it is missing, the match range runs to the
        // end of the text.
        int localizedEnd = cleaned.IndexOf(
            "\n\nAOE",
            StringComparison.Ordinal);
        Match existing = BackstabTooltipLine.Match(
            cleaned,
            0,
            localizedEnd >= 0 ? localizedEnd : cleaned.Length);

        string color = "orange";
        float legacyScale = 1f;
        if (existing.Success) {
            color = existing.Groups[1].Value;

            float shown = item.m_shared.m_backstabBonus;
            // A comma becomes a dot so that numbers written with either decimal separator parse
            // under the invariant culture. A bonus of zero or less leaves legacyScale at 1, which
            // also avoids dividing by zero.
            if (shown > 0f
                && float.TryParse(
                    existing.Groups[2].Value.Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float displayed)
                && Mathf.Abs(displayed - shown) > 0.051f) {
                legacyScale = displayed / shown;
            }
        }
        if (!TryGetTooltipBackstabDamageMultiplier(
            item,
            category,
            out float multiplier,
            legacyScale)) {
            return;
        }

        // The tooltip takes the cleaned text only now, so existing.Index, which was measured on
        // the cleaned text, stays valid for the Remove and Insert below.
        tooltip = cleaned;
        multiplier = Mathf.Clamp(
            multiplier,
            1f,
            100f);
        // After the clamp, a multiplier of exactly 1 gives an empty addition, so an existing
        // backstab line is deleted rather than replaced.
        string addition = multiplier > 1f
            ? "\n" + SneakLine.Format(color, FormatMultiplierForTooltip(multiplier))
            : string.Empty;

        if (existing.Success) {
            tooltip = tooltip.Remove(existing.Index, existing.Length)
                .Insert(existing.Index, addition);
            return;
        }

        // With no existing line to replace, a new line goes at the end, and only when there is
        // something to show.
        if (addition.Length > 0) {
            tooltip += addition;
        }
    }

    /// <summary>
    /// Strips any earlier flank lines and the PvP flank and backstab lines, then appends one PvE
    /// flank line at the end when the multiplier is not about 1. A failed lookup counts as 1, so
    /// the tooltip then has no flank line.
    /// </summary>
    private static void ApplyFlankTooltipOverride(
        ItemDrop.ItemData item,
        WeaponCategory category,
        ref string tooltip) {
        if (item?.m_shared == null
            || string.IsNullOrEmpty(tooltip)) return;

        RefreshTooltipMatchers();
        tooltip = _flankTooltipMatcher.Replace(tooltip, string.Empty);
        tooltip = Regex.Replace(tooltip, @"\nPvP flank damage:[^\n]*", string.Empty);
        tooltip = Regex.Replace(tooltip, @"\nPvP backstab damage:[^\n]*", string.Empty);
        if (!TryGetTooltipFlankDamageMultiplier(category, false, out float multiplier)) {
            multiplier = 1f;
        }
        if (!Mathf.Approximately(multiplier, 1f)) {
            tooltip += "\n"
                + FlankLine.Format(FormatMultiplierForTooltip(multiplier));
        }
    }

    /// <summary>
    /// Fails when flanking is switched off globally, when its config entry is missing, when the
    /// category is Sledge, or when the category's Primary1 flank setting is off. Otherwise the
    /// shared backstab multiplier (the PvP entry when pvp is set, each clamped to 0–20) is
    /// multiplied by the weapon value: 1.5 × 2 gives 3, and the result is capped at 100.
    /// </summary>
    private static bool TryGetTooltipFlankDamageMultiplier(
        WeaponCategory category,
        bool pvp,
        out float multiplier) {
        multiplier = 1f;
        if (EnableFlankingDamage == null || !EnableFlankingDamage.Value || category == WeaponCategory.Sledge) {
            return false;
        }

        if (!GetConfiguredFlankingDamageEnabled(category, AttackRole.Primary1)) {
            return false;
        }
        float shared = pvp
            ? GlobalPvpBackstabDamageMultiplier != null
                ? Mathf.Clamp(GlobalPvpBackstabDamageMultiplier.Value, 0f, 20f)
                : 1f
            : GlobalBackstabDamageMultiplier != null
                ? Mathf.Clamp(GlobalBackstabDamageMultiplier.Value, 0f, 20f)
                : 1f;

        float weapon = GetConfiguredFlankingDamageMultiplier(category, AttackRole.Primary1, pvp);
        multiplier = Mathf.Clamp(
            shared * weapon,
            0f,
            100f);
        return true;
    }

    /// <summary>
    /// Tooltip lines change in a fixed order. The block armor line is rewritten as base value plus
    /// tooltip value; if that throws, the line stays as it was. The block force line is dropped
    /// when its multiplier is about 0. The parry line is moved to the end and re-added only when it
    /// is above 1x. Guard boost is handled last.
    /// </summary>
    private static void ApplyBlockTooltipOverrides(
        ItemDrop.ItemData item,
        int qualityLevel,
        ref string tooltip) {
        if (item?.m_shared == null) return;

        if (tooltip.Contains("$item_blockarmor")) {
            try {
                int baseArmor = Mathf.RoundToInt(item.GetBaseBlockPower(qualityLevel));
                int tooltipArmor = Mathf.RoundToInt(item.GetBlockPowerTooltip(qualityLevel));
                string replacement = string.Format(
                    "\n$item_blockarmor: <color=orange>{0}</color> <color=yellow>({1})</color>",
                    baseArmor,
                    tooltipArmor);
                tooltip = Regex.Replace(
                    tooltip,
                    @"\n\$item_blockarmor:[^\n]*",
                    replacement);
            } catch { }
        }

        if (Mathf.Approximately(GetConfiguredBlockForceMultiplier(item), 0f)) {
            string pattern = @"\n\$item_blockforce:[^\n]*";
            tooltip = Regex.Replace(tooltip, pattern, string.Empty);
        }

        tooltip = Regex.Replace(tooltip, @"\n\$item_parrybonus:[^\n]*", string.Empty);
        if (CanBlockerParry(item)) {
            // For example, a base timed-block bonus of 2 times a configured multiplier of 1.5
            // shows as "3x"; a product of 1 or less leaves no parry line at all.
            float multiplier = GetEffectiveBaseTimedBlockBonus(item)
                * GetConfiguredParryBonusMultiplier(item, false);
            if (multiplier > 1f) {
                tooltip += "\n$item_parrybonus: <color=orange>"
                    + FormatMultiplierForTooltip(multiplier)
                    + "x</color>";
            }
        }

        float adrenalineMultiplier = GetConfiguredParryAdrenalineMultiplier(item);
        if (!Mathf.Approximately(adrenalineMultiplier, 1f)
            && item.m_shared.m_perfectBlockAdrenaline > 0f) {
            // The new value replaces the native line only when the tooltip holds that exact text.
            // The native value is rendered with the invariant culture, so a line worded or
            // formatted differently is left untouched.
            string native = "\n$item_parryadrenaline: <color=orange>"
                + item.m_shared.m_perfectBlockAdrenaline.ToString(
                    CultureInfo.InvariantCulture)
                + "</color>";
            string updated = "\n$item_parryadrenaline: <color=orange>"
                + FormatMultiplierForTooltip(
                    item.m_shared.m_perfectBlockAdrenaline
                    * adrenalineMultiplier)
                + "</color>";
            if (tooltip.Contains(native)) {
                tooltip = tooltip.Replace(native, updated);
            }
        }

        ApplyGuardBoostTooltipOverride(item, qualityLevel, ref tooltip);
    }

    /// <summary>
    /// Outside souls-like block stamina mode, or for an item with no shared data, the guard boost
    /// line is just removed. Otherwise the line shows clamp01(baseRate × global + blockPower / 1000
    /// − 0.05) × 100. Example: rate 0.3, global 1 and block power 50 give 0.3 + 0.05 − 0.05 = 0.3,
    /// shown as 30.
    /// </summary>
    private static void ApplyGuardBoostTooltipOverride(
        ItemDrop.ItemData item,
        int qualityLevel,
        ref string tooltip) {
        RefreshTooltipMatchers();
        if (item?.m_shared == null || !UseSoulsLikeBlockStaminaMode(item)) {
            tooltip = _guardBoostTooltipMatcher.Replace(tooltip, string.Empty);
            return;
        }
        float baseRate = Mathf.Clamp(
            GetConfiguredSoulsLikeBlockStaminaBaseRate(item),
            0f,
            1f);
        baseRate *= GlobalSoulsLikeBlockStaminaBaseRateMultiplier != null
            ? Mathf.Clamp(
                GlobalSoulsLikeBlockStaminaBaseRateMultiplier.Value,
                0f,
                10f)
            : 1f;
        float equipmentBlock = 0f;
        try {
            // If the block power lookup throws, equipmentBlock stays 0 and only the base rate
            // counts; negative power is floored at 0.
            equipmentBlock = Mathf.Max(0f, item.GetBlockPowerTooltip(qualityLevel));
        } catch { }
        float duration = Mathf.Clamp01(
            baseRate
            + (equipmentBlock / 1000f)
            - 0.05f)
            * 100f;
        string line = "\n" + GuardBoostLine.Format(
            Mathf.RoundToInt(duration).ToString(CultureInfo.InvariantCulture));
        // An existing line is replaced where it stands; otherwise the new line is appended.
        if (_guardBoostTooltipMatcher.IsMatch(tooltip)) {
            tooltip = _guardBoostTooltipMatcher.Replace(tooltip, line);
        } else {
            tooltip += line;
        }
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped and a dot separator: 2 gives "2", 1.5 gives
    /// "1.5" and 1.23456 gives "1.235".
    /// </summary>
    private static string FormatMultiplierForTooltip(float value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns an empty string when there is no local player, because the skill range comes from
    /// that player. Each of the nine damage types adds one line, in a fixed order, and a type whose
    /// value is about 0 adds nothing.
    /// </summary>
    private static string GetDamageTooltipStringTruncated(
        HitData.DamageTypes damage,
        Skills.SkillType skillType,
        float multiplier,
        bool showMaxOnly) {
        if (Player.m_localPlayer == null)
            return string.Empty;

        Player.m_localPlayer.GetSkills().GetRandomSkillRange(
            out float minSkill,
            out float maxSkill,
            skillType);

        StringBuilder sb = new StringBuilder();

        AppendDamageTooltipLine(sb, "$inventory_damage",
            damage.m_damage, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_blunt",
            damage.m_blunt, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_slash",
            damage.m_slash, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_pierce",
            damage.m_pierce, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_fire",
            damage.m_fire, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_frost",
            damage.m_frost, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_lightning",
            damage.m_lightning, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_poison",
            damage.m_poison, minSkill, maxSkill, multiplier, showMaxOnly);
        AppendDamageTooltipLine(sb, "$inventory_spirit",
            damage.m_spirit, minSkill, maxSkill, multiplier, showMaxOnly);

        return sb.ToString();
    }

    /// <summary>
    /// The flat value is the base damage times the multiplier, rounded. The range multiplies that
    /// scaled value by the skill factors. Example: 20 × 1.5 = 30; with factors 0.4 and 0.8 the line
    /// reads 30 (12-24), or 30 (24) with showMaxOnly. Each line starts with a newline and has a
    /// space before the closing color tag.
    /// </summary>
    private static void AppendDamageTooltipLine(
        StringBuilder sb,
        string label,
        float value,
        float skillMin,
        float skillMax,
        float multiplier,
        bool showMaxOnly) {
        if (Mathf.Approximately(value, 0f))
            return;

        float scaled = value * multiplier;

        int flat = Mathf.RoundToInt(scaled);
        int min = Mathf.RoundToInt(scaled * skillMin);
        int max = Mathf.RoundToInt(scaled * skillMax);

        if (showMaxOnly) {
            sb.Append(string.Format(
                "\n{0}: <color=orange>{1}</color> <color=yellow>({2}) </color>",
                label, flat, max));
        } else {
            sb.Append(string.Format(
                "\n{0}: <color=orange>{1}</color> <color=yellow>({2}-{3}) </color>",
                label, flat, min, max));
        }
    }

    /// <summary>
    /// An item counts as using durability if its maximum durability is above 0. If that call throws
    /// or returns 0, the shared flags and drain rates decide instead.
    /// </summary>
    private static bool ItemUsesDurability(ItemDrop.ItemData item) {
        if (item?.m_shared == null) return false;
        try {
            if (item.GetMaxDurability() > 0f) return true;
        } catch { }
        return item.m_shared.m_useDurability
            || item.m_shared.m_useDurabilityDrain > 0f
            || item.m_shared.m_durabilityDrain > 0f;
    }

    /// <summary>
    /// Returns null when neither the mod nor cheat fest is active, or when no items are passed, so
    /// the later apply step does nothing. Null entries are dropped before the state is built.
    /// </summary>
    private static DurabilityPatchState CaptureDurabilityState(
        params ItemDrop.ItemData[] items) {
        if (!ModActive && !IsCheatFestActive()) {
            return null;
        }
        return items == null || items.Length == 0
            ? null
            : new DurabilityPatchState(
                items.Where(item => item != null).Cast<ItemDrop.ItemData>());
    }

    /// <summary>
    /// Only a fall in durability since the capture is rescaled; a rise, as from a repair, stays as
    /// the native code left it. Example: before 100, native result 90 and factor 0.5 give 95.
    /// Unbreakable gear goes back to 100. The upper bound is the larger of before and the item's
    /// maximum, so an item already above its maximum is not cut down.
    /// </summary>
    private static void ApplyDurabilityState(DurabilityPatchState state) {
        if (!ModActive && !IsCheatFestActive()) {
            return;
        }
        if (state == null) {
            return;
        }
        foreach (KeyValuePair<ItemDrop.ItemData, float> pair in state.Before) {
            ItemDrop.ItemData item = pair.Key;
            if (item == null || item.m_shared == null) {
                continue;
            }
            float before = pair.Value;
            float nativeAfter = item.m_durability;
            if (nativeAfter >= before) continue;
            float decrease = before - nativeAfter;
            float multiplier = GetDurabilityConsumptionMultiplier(item, out bool unbreakable);
            float final = unbreakable
                ? before
                : before - (decrease * multiplier);
            try {
                float maxDurability = Mathf.Max(
                    before,
                    item.GetMaxDurability());
                item.m_durability = Mathf.Clamp(
                    final,
                    0f,
                    maxDurability);
            } catch {
                // If GetMaxDurability throws, the value is only floored at 0 and has no upper
                // bound.
                item.m_durability = Mathf.Max(0f, final);
            }
            if (ShouldLogDebug("Durability", "consumption", 0.5f)) {
                WriteDebugEvent(
                    "Durability",
                    $"{item.m_shared?.m_name}: before={before}, nativeAfter={nativeAfter}, factor={multiplier}, unbreakable={unbreakable}, final={item.m_durability}.");
            }
        }
    }

    /// <summary>
    /// The checks run in order: cheat fest gear is unbreakable with factor 0; with the mod inactive
    /// the factor is 1; ignored weapons, or gear without a durability config, also use 1, and the
    /// global unbreakable flag is not applied to them. Otherwise the global factor (0–20), the
    /// grappling hook factor and the config factor are multiplied and capped at 100. Example: 2 ×
    /// 0.5 gives 1.
    /// </summary>
    private static float GetDurabilityConsumptionMultiplier(
        ItemDrop.ItemData item,
        out bool unbreakable) {
        unbreakable = IsCheatFestGear(item);
        if (unbreakable) return 0f;
        if (!ModActive)
            return 1f;

        using WeaponProfileConfigScope _ = EnterWeaponProfileConfigScope(item);
        if (IsWeaponIgnored(item)
            || !TryGetGearDurabilityConfig(item, out GearDurabilityConfig config)) {
            return 1f;
        }

        float value = GlobalDurabilityConsumptionMultiplier != null
            ? Mathf.Clamp(
                GlobalDurabilityConsumptionMultiplier.Value,
                0f,
                20f)
            : 1f;
        if (GlobalUnbreakableGear != null && GlobalUnbreakableGear.Value) {
            unbreakable = true;
        }
        if (IsGrapplingHook(item)
            && GrapplingHookDurabilityBurnRateMultiplier != null) {
            value *= Mathf.Clamp(
                GrapplingHookDurabilityBurnRateMultiplier.Value,
                0f,
                20f);
        }
        // A config can be null even when the lookup succeeded, for a grappling hook or an empty
        // category slot, so only global and hook values apply then.
        if (config != null) {
            if (config.Unbreakable.Value) {
                unbreakable = true;
            }
            value *= Mathf.Clamp(
                config.DurabilityConsumptionMultiplier.Value,
                0f,
                20f);
        }
        return Mathf.Clamp(
            value,
            0f,
            100f);
    }

    /// <summary>
    /// Both multipliers stay 1 when the item has no durability config. Otherwise each is its global
    /// value times its config value, each clamped to 0–20, with the product capped at 100: 3 × 2 =
    /// 6, while 20 × 20 becomes 100.
    /// </summary>
    private static void GetMaxDurabilityMultipliers(
        ItemDrop.ItemData item,
        out float baseMultiplier,
        out float maxMultiplier) {
        baseMultiplier = maxMultiplier = 1f;
        if (!TryGetGearDurabilityConfig(item, out GearDurabilityConfig config)) return;
        baseMultiplier = GlobalBaseDurabilityMultiplier != null
            ? Mathf.Clamp(
                GlobalBaseDurabilityMultiplier.Value,
                0f,
                20f)
            : 1f;
        maxMultiplier = GlobalDurabilityMultiplier != null
            ? Mathf.Clamp(
                GlobalDurabilityMultiplier.Value,
                0f,
                20f)
            : 1f;
        if (config != null) {
            baseMultiplier *= Mathf.Clamp(
                config.BaseDurabilityMultiplier.Value,
                0f,
                20f);
            maxMultiplier *= Mathf.Clamp(
                config.DurabilityMultiplier.Value,
                0f,
                20f);
        }
        baseMultiplier = Mathf.Clamp(
            baseMultiplier,
            0f,
            100f);
        maxMultiplier = Mathf.Clamp(
            maxMultiplier,
            0f,
            100f);
    }

    /// <summary>
    /// A null item or one without shared data returns whether the Unarmed Resources feature is on,
    /// with no config. Shields and armor skip the feature check; other gear is checked under its
    /// weapon category. A grappling hook succeeds with a null config. Callers must therefore treat
    /// success with a null config as "use global values only".
    /// </summary>
    private static bool TryGetGearDurabilityConfig(
        ItemDrop.ItemData item,
        out GearDurabilityConfig config) {
        config = null;
        if (item?.m_shared == null) {
            return IsWeaponFeatureEnabled(
                WeaponCategory.Unarmed,
                ModFeature.Resources);
        }
        ItemDrop.ItemData.ItemType itemType = item.m_shared.m_itemType;
        bool isShield = itemType == ItemDrop.ItemData.ItemType.Shield;
        bool isArmor = !isShield && IsArmorLikeItem(item);
        WeaponCategory category = WeaponCategory.Other;
        if (!isShield && !isArmor) {
            category = ClassifyWeaponForEquipmentContext(item);
            if (!IsWeaponFeatureEnabled(
                category,
                ModFeature.Resources)) {
                return false;
            }
        }
        if (IsGrapplingHook(item)) {
            return true;
        }
        if (isShield) {
            config = IsTowerShield(item)
                ? TowerShieldDurability
                : IsBuckler(item)
                    ? BucklerDurability
                    : MediumShieldDurability;
        } else if (isArmor) {
            // Armor tier comes from the movement modifier: -0.005 or above is light, above -0.035
            // is medium, and anything lower is heavy. For example, -0.02 is medium and -0.05 is
            // heavy.
            float movement = item.m_shared.m_movementModifier;
            config = movement >= -0.005f
                ? LightArmorDurability
                : movement > -0.035f
                    ? MediumArmorDurability
                    : HeavyArmorDurability;
        } else if (
            itemType == ItemDrop.ItemData.ItemType.Tool
            || itemType == ItemDrop.ItemData.ItemType.Torch) {
            config = ToolDurability;
        } else if (
            itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || itemType == ItemDrop.ItemData.ItemType.Bow) {
            // The uint cast turns a negative category into a large number, so any value outside
            // 0–23 falls back to slot 22. The slot can hold null when no config matched its name.
            config = GearDurabilityByCategory[(uint)category < 24u
                ? (int)category
                : 22];
        } else {
            config = OtherGearDurability;
        }
        return true;
    }

    /// <summary>
    /// Each slot from 0 up to CategoryCount gets the config whose normalized key matches that
    /// category's durability section name, or null when there is none. It must run after
    /// GearDurabilityConfigs is filled, because lookups read this array by index.
    /// </summary>
    private static void FillGearDurabilityByCategory() {
        for (int i = 0; i < CategoryCount; i++) {
            GearDurabilityByCategory[i] = GearDurabilityConfigs.TryGetValue(
                NormalizeCommandKey(WeaponDurabilityName((WeaponCategory)i)),
                out GearDurabilityConfig config)
                    ? config
                    : null;
        }
    }
    /// <summary>
    /// A matching SdwCategories definition supplies its section name first. Otherwise fixed names
    /// are used, and Magic shares "Other" with every unlisted category.
    /// </summary>
    private static string WeaponDurabilityName(WeaponCategory category) {
        foreach (SdwCategoryDefinition definition in SdwCategories) {
            if (definition.Category == category) {
                return definition.Section;
            }
        }
        return category switch {
            WeaponCategory.TwoHandedSword => "Two-Handed Swords",
            WeaponCategory.TwoHandedAxe => "Two-Handed Axes",
            WeaponCategory.Sledge => "Sledges",
            WeaponCategory.Pickaxe => "Pickaxes",
            WeaponCategory.DualAxes => "Dual Axes",
            WeaponCategory.Atgeir => "Atgeirs",
            WeaponCategory.OneHandedSword => "One-Handed Swords",
            WeaponCategory.OneHandedAxe => "One-Handed Axes",
            WeaponCategory.Club => "Clubs and Maces",
            WeaponCategory.Knife => "Knives",
            WeaponCategory.DualKnives => "Dual Knives",
            WeaponCategory.Spear => "Spears",
            WeaponCategory.Bow => "Bows",
            WeaponCategory.Crossbow => "Crossbows",
            WeaponCategory.Magic => "Other",
            WeaponCategory.Unarmed => "Unarmed",
            _ => "Other"
        };
    }

    /// <summary>
    /// As a Harmony prefix, returning true runs the native drain and returning false skips it.
    /// Because &amp;&amp; binds tighter than ||, the early pass-through covers a missing item or
    /// shared data, or an item with no drain rate that still has durability left. Unbreakable gear,
    /// or a factor at or below 0.0001, skips the native drain entirely. Any other factor scales the
    /// time step, for example 0.02 × 0.5 = 0.01.
    /// </summary>
    public static bool HumanoidDrainEquippedItemDurabilityPrefix(
        ItemDrop.ItemData item,
        ref float dt) {
        if (item == null || item.m_shared == null
            || item.m_shared.m_durabilityDrain == 0f
                && item.m_durability > 0f) return true;
        if (!ModActive && !IsCheatFestGear(item)) return true;
        float multiplier = GetDurabilityConsumptionMultiplier(
            item,
            out bool unbreakable);
        if (unbreakable || multiplier <= 0.0001f) return false;
        if (!Mathf.Approximately(
            multiplier,
            1f
        )) dt *= multiplier;
        return true;
    }

    /// <summary>
    /// Patches each durability site found and counts them for the summary log. The four
    /// parameterless Attack methods, the equipped-item drain and the place-durability call log a
    /// warning when missing. BlockAttack, Repair and DamageArmorDurability are skipped silently
    /// when missing.
    /// </summary>
    private void PatchDurabilityConsumptionSites() {
        int count = 0;
        foreach (string name in new[] {
            "ProjectileAttackTriggered",
            "DoNonAttack",
            "DoAreaAttack",
            "DoMeleeAttack"
        }) {
            MethodInfo method = AccessTools.Method(
                typeof(Attack),
                name,
                Type.EmptyTypes);
            if (method == null) {
                Logger.LogWarning(
                    $"Could not find Attack.{name}() for direct durability scaling.");
                continue;
            }
            // The finalizer is paired with the prefix so that it runs after the native method even
            // when that method throws.
            ApplyHarmonyPatch(
                method,
                prefix: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.AttackDurabilityPrefix)),
                finalizer: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.DurabilityFinalizer)));
            count++;
        }

        MethodInfo equipped = AccessTools.Method(
            typeof(Humanoid),
            "DrainEquipedItemDurability",
            new[] { typeof(ItemDrop.ItemData), typeof(float) });
        if (equipped != null) {
            ApplyHarmonyPatch(
                equipped,
                prefix: new HarmonyMethod(
                    typeof(ZendeTraPlugin),
                    nameof(HumanoidDrainEquippedItemDurabilityPrefix)));
            count++;
        } else {
            Logger.LogWarning(
                "Could not find Humanoid.DrainEquipedItemDurability(ItemData,float) for direct equipped-gear durability scaling.");
        }

        MethodInfo block = AccessTools.Method(
            typeof(Humanoid),
            "BlockAttack",
            new[] { typeof(HitData), typeof(Character) });
        if (block != null) {
            ApplyHarmonyPatch(
                block,
                prefix: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.BlockDurabilityPrefix)),
                finalizer: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.DurabilityFinalizer)));
            count++;
        }

        MethodInfo place = AccessTools.Method(
            typeof(Player),
            "GetPlaceDurability",
            new[] { typeof(ItemDrop.ItemData) });
        if (place != null) {
            ApplyHarmonyPatch(
                place,
                postfix: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.GetPlaceDurabilityPostfix)));
            count++;
        } else {
            Logger.LogWarning(
                "Could not find Player.GetPlaceDurability(ItemData) for direct building-tool durability scaling.");
        }

        MethodInfo repair = AccessTools.Method(
            typeof(Player),
            "Repair",
            new[] { typeof(ItemDrop.ItemData), typeof(Piece) });
        if (repair != null) {
            ApplyHarmonyPatch(
                repair,
                prefix: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.SingleItemDurabilityPrefix)),
                finalizer: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.DurabilityFinalizer)));
            count++;
        }

        MethodInfo armor = AccessTools.Method(
            typeof(Player),
            "DamageArmorDurability",
            new[] { typeof(HitData) });
        if (armor != null) {
            ApplyHarmonyPatch(
                armor,
                prefix: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.ArmorDurabilityPrefix)),
                finalizer: new HarmonyMethod(
                    typeof(DurabilityPatches),
                    nameof(DurabilityPatches.DurabilityFinalizer)));
            count++;
        }
        Logger.LogInfo(
            $"Patched {count} exact Valheim durability-consumption sites; removed per-Attack.Update and whole-inventory durability snapshots.");
    }

    /// <summary>
    /// The profile scope is entered before the null check and is disposed when the method returns
    /// on any path. Shields use their block config percentage, where 0 keeps the vanilla value and
    /// -5 becomes -0.05. Staff items keep the vanilla value. Everything else uses an override only
    /// when its custom flag is on, clamped to ±100% and divided by 100.
    /// </summary>
    private static float GetConfiguredMovementModifier(ItemDrop.ItemData item) {
        using WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(item);
        if (item?.m_shared == null) return 0f;
        float vanilla = item.m_shared.m_movementModifier;
        if (IsWeaponIgnored(item)) return vanilla;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) {
            float percent = Mathf.Clamp(
                GetShieldTypeBlockConfig(item)
                    .MovementModifierPercent.Value,
                -100f,
                100f);
            return Mathf.Approximately(percent, 0f)
                ? vanilla
                : percent / 100f;
        }
        if (TryGetStaffConfig(item, out _)) return vanilla;
        if (!TryGetMovementModifierOverride(item, vanilla, out float percentOverride))
            return vanilla;
        return Mathf.Clamp(
            percentOverride,
            -100f,
            100f)
            / 100f;
    }

    /// <summary>
    /// For an ignored weapon the method returns false and sets percent to vanilla × 100, so -0.05
    /// becomes -5. In all other cases it passes on the configured value and the custom flag.
    /// </summary>
    private static bool TryGetMovementModifierOverride(
        ItemDrop.ItemData item,
        float vanilla,
        out float percent) {
        percent = vanilla * 100f;
        if (IsWeaponIgnored(item)) return false;
        GetMovementModifierConfig(
            item,
            vanilla,
            out ConfigEntry<bool> useCustom,
            out ConfigEntry<float> value);
        percent = value.Value;
        return useCustom.Value;
    }

    /// <summary>
    /// The caller must have checked that m_shared is not null. Every armor slot, including Utility
    /// and Trinket, is tiered by the vanilla modifier; any unlisted item type uses the
    /// other-equipment entries.
    /// </summary>
    private static void GetMovementModifierConfig(
        ItemDrop.ItemData item,
        float vanilla,
        out ConfigEntry<bool> useCustom,
        out ConfigEntry<float> value) {
        switch (item.m_shared.m_itemType) {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                GetArmorMovementModifierConfig(vanilla, out useCustom, out value);
                return;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                useCustom = UseCustomToolMovementModifier;
                value = ToolMovementModifierPercent;
                return;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                GetWeaponMovementModifierConfig(
                    ClassifyWeaponForEquipmentContext(item),
                    out useCustom,
                    out value);
                return;
            default:
                useCustom = UseCustomOtherEquipmentMovementModifier;
                value = OtherEquipmentMovementModifierPercent;
                return;
        }
    }

    /// <summary>
    /// Uses the same thresholds as the armor durability tiers, so a piece is in the same tier for
    /// both settings.
    /// </summary>
    private static void GetArmorMovementModifierConfig(
        float vanilla,
        out ConfigEntry<bool> useCustom,
        out ConfigEntry<float> value) {
        if (vanilla >= -0.005f) {
            useCustom = UseCustomLightArmorMovementModifier;
            value = LightArmorMovementModifierPercent;
        } else if (vanilla > -0.035f) {
            useCustom = UseCustomMediumArmorMovementModifier;
            value = MediumArmorMovementModifierPercent;
        } else {
            useCustom = UseCustomHeavyArmorMovementModifier;
            value = HeavyArmorMovementModifierPercent;
        }
    }

    private static void GetWeaponMovementModifierConfig(
        WeaponCategory category,
        out ConfigEntry<bool> useCustom,
        out ConfigEntry<float> value) {
        // Dual-wield variants are mapped to their base category first, so they take the base
        // category's entries. Categories not listed below fall back to the other-equipment
        // entries.
        category = SmoothbrainDualWieldBaseCategory(category);
        switch (category) {
            case WeaponCategory.OneHandedSword:
                useCustom = UseCustomOneHandedSwordMovementModifier;
                value = OneHandedSwordMovementModifierPercent;
                break;
            case WeaponCategory.OneHandedAxe:
                useCustom = UseCustomOneHandedAxeMovementModifier;
                value = OneHandedAxeMovementModifierPercent;
                break;
            case WeaponCategory.Club:
                useCustom = UseCustomClubMovementModifier;
                value = ClubMovementModifierPercent;
                break;
            case WeaponCategory.Knife:
                useCustom = UseCustomKnifeMovementModifier;
                value = KnifeMovementModifierPercent;
                break;
            case WeaponCategory.DualKnives:
                useCustom = UseCustomDualKnivesMovementModifier;
                value = DualKnivesMovementModifierPercent;
                break;
            case WeaponCategory.Spear:
                useCustom = UseCustomSpearMovementModifier;
                value = SpearMovementModifierPercent;
                break;
            case WeaponCategory.Atgeir:
                useCustom = UseCustomAtgeirMovementModifier;
                value = AtgeirMovementModifierPercent;
                break;
            case WeaponCategory.TwoHandedSword:
                useCustom = UseCustomTwoHandedSwordMovementModifier;
                value = TwoHandedSwordMovementModifierPercent;
                break;
            case WeaponCategory.TwoHandedAxe:
                useCustom = UseCustomTwoHandedAxeMovementModifier;
                value = TwoHandedAxeMovementModifierPercent;
                break;
            case WeaponCategory.Sledge:
                useCustom = UseCustomSledgeMovementModifier;
                value = SledgeMovementModifierPercent;
                break;
            case WeaponCategory.DualAxes:
                useCustom = UseCustomDualAxesMovementModifier;
                value = DualAxesMovementModifierPercent;
                break;
            case WeaponCategory.Bow:
                useCustom = UseCustomBowMovementModifier;
                value = BowMovementModifierPercent;
                break;
            case WeaponCategory.Crossbow:
                useCustom = UseCustomCrossbowMovementModifier;
                value = CrossbowMovementModifierPercent;
                break;
            default:
                useCustom = UseCustomOtherEquipmentMovementModifier;
                value = OtherEquipmentMovementModifierPercent;
                break;
        }
    }

    /// <summary>
    /// A non-player actor has an opening only if it is a Gco fallen warrior that is either the
    /// current roll-cancel actor or has tracked roll state. A player has one only while roll-attack
    /// tracking applies to it, it is the player being tracked, and the shared opportunity flag is
    /// set.
    /// </summary>
    private static bool HasCombatRollAttackOpportunity(Humanoid actor) {
        if (actor is not Player player) {
            return IsGcoFallenWarrior(actor)
                && (
                    ReferenceEquals(FallenRollCancelActor, actor)
                    || TryGetFallenRollState(actor, out _)
                );
        }
        return RollAttackTrackingInForce(player)
            && ReferenceEquals(_rollAttackPlayer, player)
            && _rollAttackOpportunity;
    }
}
