/*
 * Adds three mechanics to the plugin and the config rows behind them. The first is a per-attack
 * start percent for the Balanced hyperarmor window. Each percent row is bound beside its mode row
 * and kept in a category-by-slot table that GetEffectiveBalancedHyperArmorStartPercent reads by
 * attack kind. The second is a base stamina cost for crossbow and magic attacks that have none,
 * plus per-category base stamina rates that the item tooltip reflects: ApplyBaseAttackStaminaCost
 * writes the cost into the Attack and records its original in AttackRuntimeData, and the restore
 * methods put that original back and clear it. The third is a pair of Harmony patches around
 * Character.UpdateStagger that scale the stagger meter's decay or hold it still during a hit's
 * cooldown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Only the Roll slot consults the table: it reads the row of the category
        /// RollDefaultSourceCategory picks, at the slot of that category's default roll role, and
        /// returns that entry's declared default rather than its current value. Every other slot,
        /// and a roll whose source row is not bound, gets 75.
        /// </summary>
        private static float DefaultBalancedHyperArmorStartPercentFor(WeaponCategory category, BalancedStartSlot slot)
        {
            ConfigEntry<float> row = slot == BalancedStartSlot.Roll
                ? BalancedHyperArmorStartTable[(int)RollDefaultSourceCategory(category)]
                ?[(int)BalancedStartSlotOf(RoleFromRunningAttackUsed(DefaultRollAttackUsed(category)))]
                : null;
            return row == null ? 75f : (float)row.DefaultValue;
        }

        /// <summary>
        /// Primary1 and any role not listed here share the Primary1 slot.
        /// </summary>
        private static BalancedStartSlot BalancedStartSlotOf(AttackRole role)
        {
            switch (role)
            {
                case AttackRole.Primary2: return BalancedStartSlot.Primary2;
                case AttackRole.Primary3: return BalancedStartSlot.Primary3;
                case AttackRole.Primary4: return BalancedStartSlot.Primary4;
                case AttackRole.Secondary: return BalancedStartSlot.Secondary;
                default: return BalancedStartSlot.Primary1;
            }
        }

        /// <summary>
        /// For each category it binds one percent row per configurable role that has a hyperarmor
        /// mode row, then one for the running attack and one for the jump attack where the category
        /// has those configs. No Roll row is bound here, so a roll attack's value comes from
        /// DefaultBalancedHyperArmorStartPercentFor.
        /// </summary>
        private void BindBalancedHyperArmorStartRows()
        {
            foreach (KeyValuePair<WeaponCategory, CategoryConfig> pair in CategoryConfigs)
            {
                WeaponCategory category = pair.Key;
                foreach (AttackRole role in ConfigurableAttackRoles)
                {
                    ConfigEntry<HyperArmorMode> row = pair.Value.HyperArmorMode.Get(role).Entry;
                    if (row != null)
                    {
                        BindBalancedHyperArmorStartRow(
                            category,
                            BalancedStartSlotOf(role),
                            row,
                            RoleConfigKeyPrefix(category, role),
                            "this attack");
                    }
                }

                RunningAttackConfig running;
                if (RunningAttackConfigs.TryGetValue(category, out running))
                {
                    BindBalancedHyperArmorStartRow(
                        category,
                        BalancedStartSlot.Running,
                        running.HyperArmorMode,
                        "RunningAttack",
                        "this running attack");
                }

                JumpAttackConfig jump;
                if (JumpAttackConfigs.TryGetValue(category, out jump))
                {
                    BindBalancedHyperArmorStartRow(
                        category,
                        BalancedStartSlot.Jump,
                        jump.HyperArmorMode,
                        "JumpAttack",
                        "this jump attack");
                }
            }

            // The rows bind after the per-feature reset lists are filled, so a
            // feature reset would otherwise skip them.
            AddBalancedHyperArmorStartRowsToFeatureResets();
        }

        private void BindBalancedHyperArmorStartRow(
            WeaponCategory category,
            BalancedStartSlot slot,
            ConfigEntry<HyperArmorMode> modeRow,
            string keyPrefix,
            string subject)
        {
            // The percent row goes into the same section as its mode row, with a 0 to 100 range
            // and a key built from the caller's prefix.
            ConfigEntry<float> percent = BindConfig(
                modeRow.Definition.Section,
                keyPrefix + "BalancedHyperArmorStartPercent",
                DefaultBalancedHyperArmorStartPercentFor(category, slot),
                DescribeBalancedHyperArmorStartRow(subject),
                new AcceptableValueRange<float>(0f, 100f));
            // A category's slot array is created on first use, sized 8 and indexed by the slot's
            // integer value; later binds for that category reuse it.
            ConfigEntry<float>[] rows = BalancedHyperArmorStartTable[(int)category]
                ?? (BalancedHyperArmorStartTable[(int)category] = new ConfigEntry<float>[8]);
            rows[(int)slot] = percent;
            // Both maps are filled together, so every row reachable from a mode row also has an
            // identity that StageBalancedStartRowsBesideModeRows and
            // AddBalancedHyperArmorStartRowsToFeatureResets can look up.
            BalancedStartByModeRow.Add(modeRow, percent);
            BalancedStartRowIdentity.Add(percent, new ValueTuple<WeaponCategory, BalancedStartSlot>(category, slot));
            // Only slots ordered up to Secondary stand for attack roles; this switch is
            // BalancedStartSlotOf in reverse. A row whose role is not vanilla for its category is
            // also listed in ModdedSlotConfigEntries.
            if (slot <= BalancedStartSlot.Secondary)
            {
                AttackRole role;
                switch (slot)
                {
                    case BalancedStartSlot.Primary2: role = AttackRole.Primary2; break;
                    case BalancedStartSlot.Primary3: role = AttackRole.Primary3; break;
                    case BalancedStartSlot.Primary4: role = AttackRole.Primary4; break;
                    case BalancedStartSlot.Secondary: role = AttackRole.Secondary; break;
                    default: role = AttackRole.Primary1; break;
                }
                if (!IsVanillaAttackRole(category, role))
                {
                    ModdedSlotConfigEntries.Add(percent);
                }
            }
        }

        // Values that are not finite take the documented default.
        private static float GetEffectiveBalancedHyperArmorStartPercent(
            object attackInstance,
            WeaponCategory category,
            AttackRole role)
        {
            // The category can be swapped for the one ResolveAttackSettingsCategory returns, and
            // both the slot test and the table lookup below use the swapped value.
            category = ResolveAttackSettingsCategory(attackInstance, category, role);
            // Jump wins over Roll, which wins over Running, and each flag counts only if the
            // resolved category has that kind of config. Example: an attack flagged Jump and
            // Running in a category with a jump config reads the Jump slot; a Roll-flagged attack
            // in a category without a roll config falls through to Running or its role. A null
            // attack always uses its role's slot.
            BalancedStartSlot slot = attackInstance != null
                && HasAttackFlag(attackInstance, AttackRuntimeFlags.Jump)
                && TryGetJumpAttackConfig(category, out JumpAttackConfig _)
                ? BalancedStartSlot.Jump
                : attackInstance != null
                && HasAttackFlag(attackInstance, AttackRuntimeFlags.Roll)
                && TryGetRollAttackConfig(category, out RollAttackConfig _)
                ? BalancedStartSlot.Roll
                : attackInstance != null
                && HasAttackFlag(attackInstance, AttackRuntimeFlags.Running)
                && TryGetRunningAttackConfig(category, out RunningAttackConfig _)
                ? BalancedStartSlot.Running
                : BalancedStartSlotOf(role);
            // A missing row resolves to the default.
            float configured = BalancedHyperArmorStartTable[(int)category]?[(int)slot]?.Value
                ?? DefaultBalancedHyperArmorStartPercentFor(category, slot);
            // Finite values are clamped: 120 reads as 100, -5 as 0.
            return float.IsNaN(configured) || float.IsInfinity(configured)
                ? DefaultBalancedHyperArmorStartPercentFor(category, slot)
                : Mathf.Clamp(configured, 0f, 100f);
        }

        /// <summary>
        /// The 75 named here as recommended is the same fallback
        /// DefaultBalancedHyperArmorStartPercentFor returns.
        /// </summary>
        private static string DescribeBalancedHyperArmorStartRow(string subject)
        {
            return "[Beta] Used only when " + subject + "'s Hyperarmor window is Balanced [Beta] "
                + "(PercentToHitRayEnd). The armor starts once this share of the time from the attack's start "
                + "to its hit has passed and lasts until the hit ray ends: 75 armors the last quarter. "
                + "Measured in the attack animation: speed changes and hit stop do not shift that point. "
                + "0 is Before hit ray end (BeforeHitRayEnd), 100 is At the hit only (DuringHitRay). "
                + "An animation with no hit or several hits acts as Before hit ray end. Same in PvE and PvP. "
                + "Server-authoritative when Sync config is On; recommended and vanilla 75.";
        }

        /// <summary>
        /// With staging on, each percent row whose mode row holds a staged preset value is staged
        /// at its own default, so a preset that sets a mode also resets its start percent. Rows
        /// whose mode row is not staged are left alone, and with staging off nothing happens.
        /// </summary>
        private static void StageBalancedStartRowsBesideModeRows()
        {
            if (!PresetValueStagingActive)
            {
                return;
            }
            foreach (KeyValuePair<ConfigEntryBase, ConfigEntry<float>> pair in BalancedStartByModeRow)
            {
                if (StagedPresetValues.ContainsKey(pair.Key))
                {
                    ValueTuple<WeaponCategory, BalancedStartSlot> identity =
                        BalancedStartRowIdentity[pair.Value];
                    StagedPresetValues[pair.Value] =
                        DefaultBalancedHyperArmorStartPercentFor(identity.Item1, identity.Item2);
                }
            }
        }

        /// <summary>
        /// Each percent row joins every reset set whose category equals the row's public feature
        /// category and whose feature EntryBelongsToWeaponFeature accepts, so one row can join
        /// several sets.
        /// </summary>
        private static void AddBalancedHyperArmorStartRowsToFeatureResets()
        {
            foreach (KeyValuePair<ConfigEntryBase, ValueTuple<WeaponCategory, BalancedStartSlot>>
                pair in BalancedStartRowIdentity)
            {
                WeaponCategory publicCategory = PublicFeatureCategory(pair.Value.Item1);
                foreach (KeyValuePair<ValueTuple<ModFeature, WeaponCategory>, HashSet<ConfigEntryBase>>
                    target in WeaponFeatureResetTargets)
                {
                    if (target.Key.Item2 == publicCategory
                        && EntryBelongsToWeaponFeature(pair.Key, target.Key.Item1))
                    {
                        target.Value.Add(pair.Key);
                    }
                }
            }
        }

        private ConfigEntry<float> BindCrossbowBaseStaminaCost()
        {
            // The default and the recommended figure in the description both come from
            // DefaultGooBaseAttackStaminaCost with an empty prefab name, so the two cannot drift
            // apart.
            return BindConfig("Crossbows - Resources", "BaseStaminaCost", DefaultGooBaseAttackStaminaCost(WeaponCategory.Crossbow, ""),
                "Stamina each crossbow shot costs, counted like a melee weapon's own cost: your Crossbows skill, gear and status effects change it as Valheim does, then "
                + "Stamina cost. With too little stamina you cannot shoot (Negative stamina's rules apply). Only for a crossbow without a stamina cost of its own (Valheim's have none); "
                + "reloading is unchanged. 0: shots cost no stamina. Follows Apply GCO stamina and durability; weapon YAML can set it. "
                + BaseAttackStaminaCostEnding(DefaultGooBaseAttackStaminaCost(WeaponCategory.Crossbow, "")));
        }

        private ConfigEntry<float> BindMagicBaseStaminaCost()
        {
            return BindConfig(MagicResourcesSection, "BaseStaminaCost", DefaultGooBaseAttackStaminaCost(WeaponCategory.Magic, ""),
                "Stamina per cast for a magic weapon without its own staff page (a modded staff), added to its eitr or health cost: your magic skill, gear and status effects change it as Valheim does, then "
                + "Stamina cost. With too little stamina you cannot cast (Negative stamina's rules apply). Only for a weapon without a stamina cost of its own; one that pays per projectile "
                + "pays it once, with its first projectile. 0: casts cost no stamina. Follows Apply GCO stamina and durability; weapon YAML can set it. "
                + BaseAttackStaminaCostEnding(DefaultGooBaseAttackStaminaCost(WeaponCategory.Magic, "")));
        }

        private void BindStaffBaseStaminaCost(string section, string prefabName)
        {
            // One row per staff prefab, stored by prefab name; binding the same prefab again
            // replaces the stored row. GetBaseAttackStaminaCost and SetBaseAttackStaminaCosts read
            // this map.
            StaffBaseStaminaCosts[prefabName] = BindConfig(section, "BaseStaminaCost", DefaultGooBaseAttackStaminaCost(WeaponCategory.Magic, prefabName),
                "Stamina each cast of this staff costs, on top of its eitr or health cost, counted like a melee weapon's own cost: your magic skill, gear and status effects change it as Valheim does, then "
                + "All Magic's Stamina cost. With too little stamina you cannot cast (Negative stamina's rules apply). Only for a staff without a stamina cost of its own (Valheim's have none); "
                + "one that pays per projectile pays it once, with its first projectile. 0: casts cost no stamina. Follows Apply GCO stamina and durability; weapon YAML can set it. "
                + BaseAttackStaminaCostEnding(DefaultGooBaseAttackStaminaCost(WeaponCategory.Magic, prefabName)));
        }

        private ConfigEntry<float> BindMagicStaminaRate()
        {
            return BindConfig(MagicResourcesSection, "StaminaRateMultiplier", 1.0f,
                "Stamina cost for magic weapons: multiplies the stamina every staff cast costs (its Base stamina cost, or a modded staff's own cost) after your magic skill, gear and status effects, as each weapon type's Stamina cost does for its attacks. Every staff uses it, modded ones included. 1 leaves the cost unchanged. Follows Apply GCO stamina and durability; weapon YAML can set it. Server-authoritative when Sync config is On; recommended and vanilla 1.");
        }

        private static string BaseAttackStaminaCostEnding(float recommended)
        {
            // The negated test sends zero, negative and NaN to the vanilla-0 wording. Example: 5.5
            // gives "recommended 5.5, vanilla 0."; the invariant "0.###" format prints 2.1234 as
            // 2.123 with a dot in any locale.
            return !(recommended > 0f)
                ? "Server-authoritative when Sync config is On; recommended and vanilla 0."
                : "Server-authoritative when Sync config is On; recommended " + recommended.ToString("0.###", CultureInfo.InvariantCulture) + ", vanilla 0.";
        }

        private static bool IsBaseAttackStaminaCostEntry(ConfigEntryBase entry)
        {
            // Matching the normalized key alone means the crossbow, general magic and every staff
            // row all count, whatever their section.
            return NormalizeCommandKey(entry.Definition.Key) == "basestaminacost";
        }

        /// <summary>
        /// Recommended sets each cost row to its default and otherwise to 0. The magic rate goes to
        /// 1 either way, since 1 is both its recommended and vanilla value. The null checks let
        /// this run before the rows are bound.
        /// </summary>
        private static void SetBaseAttackStaminaCosts(bool recommended)
        {
            if (CrossbowBaseStaminaCost != null)
            {
                CrossbowBaseStaminaCost.Value = recommended ? DefaultGooBaseAttackStaminaCost(WeaponCategory.Crossbow, "") : 0f;
            }

            if (MagicBaseStaminaCost != null)
            {
                MagicBaseStaminaCost.Value = recommended ? DefaultGooBaseAttackStaminaCost(WeaponCategory.Magic, "") : 0f;
            }

            foreach (KeyValuePair<string, ConfigEntry<float>> pair in StaffBaseStaminaCosts)
            {
                pair.Value.Value = recommended ? DefaultGooBaseAttackStaminaCost(WeaponCategory.Magic, pair.Key) : 0f;
            }

            if (MagicStaminaRateMultiplier != null)
            {
                MagicStaminaRateMultiplier.Value = 1f;
            }
        }

        /// <summary>
        /// Three gates must pass: the Resources feature is enabled for the category, the global
        /// Resources toggle is on, and the per-weapon toggle is on. A toggle that does not exist
        /// counts as on.
        /// </summary>
        private static bool IsBaseAttackStaminaApplied(WeaponCategory category)
        {
            if (!IsWeaponFeatureEnabled(category, ModFeature.Resources))
            {
                return false;
            }

            ConfigEntry<bool> row;
            if (TryGetFeatureGlobalToggle(ModFeature.Resources, out row) && !row.Value)
            {
                return false;
            }

            return !TryGetFeatureWeaponToggle(ModFeature.Resources, category, out row) || row.Value;
        }

        private static void ApplyBaseAttackStaminaCost(Attack attack, Humanoid player, ItemDrop.ItemData weapon, WeaponCategory category)
        {
            // The cost is written only for crossbow or magic weapons with shared data, when the
            // attack has no cost of its own, the player is not IsVanillaViking, the feature
            // applies, and the attack is a separate instance rather than the item's shared primary
            // or secondary attack. That last test keeps the item's own definition at zero.
            if ((category != WeaponCategory.Crossbow && category != WeaponCategory.Magic)
                || weapon?.m_shared == null
                || attack.m_attackStamina > 0f
                || IsVanillaViking(player)
                || attack == weapon.m_shared.m_attack
                || attack == weapon.m_shared.m_secondaryAttack
                || !IsBaseAttackStaminaApplied(category))
            {
                return;
            }

            float cost = GetBaseAttackStaminaCost(category, weapon);
            // Zero, negative, NaN or infinite costs leave the attack as it is.
            if (!(cost > 0f) || float.IsInfinity(cost))
            {
                return;
            }

            AttackRuntimeData data = GetOrCreateAttackRuntimeData(attack);
            // The original is recorded only once, so a second apply before a restore keeps the
            // attack's own value (not above zero, per the guard) instead of saving the injected
            // cost.
            data.BaseStaminaOriginal = data.BaseStaminaOriginal ?? attack.m_attackStamina;
            attack.m_attackStamina = cost;
            if (IsDebugLogChannelEnabled("StaminaCosts"))
            {
                WriteDebugEvent("StaminaCosts", string.Format(
                    "attack={0} base stamina cost {1}: {2} (the attack's own {3}); Valheim's factors and GCO's stamina rate follow.",
                    RuntimeHelpers.GetHashCode(attack),
                    category,
                    cost,
                    data.BaseStaminaOriginal));
            }
        }

        /// <summary>
        /// A crossbow uses its single row. A magic weapon uses its staff's row when it matches a
        /// staff config with a bound row, and otherwise the general magic row. An unbound row
        /// yields 0, which callers treat as no cost.
        /// </summary>
        private static float GetBaseAttackStaminaCost(WeaponCategory category, ItemDrop.ItemData weapon)
        {
            ConfigEntry<float> cost;
            if (category == WeaponCategory.Crossbow)
            {
                cost = CrossbowBaseStaminaCost;
            }
            else if (TryGetStaffConfig(weapon, out StaffConfig staff)
                && StaffBaseStaminaCosts.TryGetValue(staff.PrefabName, out ConfigEntry<float> staffCost))
            {
                cost = staffCost;
            }
            else
            {
                cost = MagicBaseStaminaCost;
            }

            return cost?.Value ?? 0f;
        }

        private static float GetMagicStaminaRateMultiplier()
        {
            // Gives 1 when the row is unbound or the feature does not apply, otherwise the value
            // clamped to 0..10, so 12 reads as 10.
            return MagicStaminaRateMultiplier == null || !IsBaseAttackStaminaApplied(WeaponCategory.Magic)
                ? 1f
                : Mathf.Clamp(MagicStaminaRateMultiplier.Value, 0f, 10f);
        }

        // A per-projectile burst pays its base cost once, with its first projectile.
        private static void EndPerProjectileBaseStaminaCost(Attack attack)
        {
            AttackRuntimeData data;
            // Only per-burst attacks that still hold a recorded original are restored. Restoring
            // clears the record, so later projectiles of the same cast return here and pay the
            // attack's own cost.
            if (!attack.m_perBurstResourceUsage
                || !AttackRuntimeDataByAttack.TryGetValue(attack, out data)
                || data.BaseStaminaOriginal == null)
            {
                return;
            }

            RestoreBaseAttackStaminaCost(attack);
            if (IsDebugLogChannelEnabled("StaminaCosts"))
            {
                WriteDebugEvent("StaminaCosts", string.Format(
                    "attack={0} paid its base stamina cost with its first projectile; the rest of the cast pays its own {1}.",
                    RuntimeHelpers.GetHashCode(attack),
                    attack.m_attackStamina));
            }
        }

        // Skipped when Valheim's own stamina line exists or when the attack
        // costs nothing.
        private static void ApplyBaseStaminaCostTooltipLine(ItemDrop.ItemData item, WeaponCategory category, ref string tooltip)
        {
            if ((category != WeaponCategory.Crossbow && category != WeaponCategory.Magic)
                || item.m_shared.m_attack == null
                || item.m_shared.m_attack.m_attackStamina > 0f
                || !IsBaseAttackStaminaApplied(category))
            {
                return;
            }

            // An existing stamina line blocks the insert, which also keeps a repeated call on the
            // same tooltip from adding a second line.
            if (tooltip.IndexOf(TooltipStaminaUseHead, StringComparison.Ordinal) >= 0)
            {
                return;
            }

            float cost = GetBaseAttackStaminaCost(category, item);
            if (!(cost > 0f) || float.IsInfinity(cost))
            {
                return;
            }

            // The new line starts with a newline, so it follows whatever line ends at the chosen
            // index. The figure uses the current culture's number format.
            tooltip = tooltip.Insert(
                BaseStaminaCostTooltipIndex(tooltip),
                "\n$item_staminause: <color=orange>" + cost.ToString(CultureInfo.CurrentCulture) + "</color>");
        }

        // Replaces the tooltip's stamina line with the cost times the base rate.
        private static void ApplyBaseStaminaRateTooltipLine(ItemDrop.ItemData item, WeaponCategory category, ref string tooltip)
        {
            // Unlike the insert above, this runs for every weapon category.
            if (item.m_shared.m_attack == null || !IsBaseAttackStaminaApplied(category))
            {
                return;
            }

            float baseCost = item.m_shared.m_attack.m_attackStamina;
            // For crossbow and magic with no cost of their own, the configured base cost stands
            // in, matching the line ApplyBaseStaminaCostTooltipLine inserts. Other categories with
            // no cost stop at the next check. Example: base cost 10 and rate 1.4 show 14.
            if (baseCost <= 0f
                && (category == WeaponCategory.Crossbow || category == WeaponCategory.Magic))
            {
                baseCost = GetBaseAttackStaminaCost(category, item);
            }

            float rate = GetBaseStaminaRate(category);
            // A rate within float tolerance of 1 leaves the tooltip untouched.
            if (!(baseCost > 0f) || Mathf.Approximately(rate, 1f))
            {
                return;
            }

            float updatedCost = baseCost * rate;
            // Written as a negated test so that NaN is rejected as well.
            if (!(updatedCost >= 0f) || float.IsInfinity(updatedCost))
            {
                return;
            }

            // The search runs from the end of the last common line (or the start, since Max turns
            // -1 into 0) to the first blank line after it. Only a stamina line inside that section
            // is replaced.
            int lineStart = Math.Max(0, LastTooltipLineEnd(tooltip, TooltipCommonLineHeads));
            int sectionEnd = tooltip.IndexOf("\n\n", lineStart, StringComparison.Ordinal);
            if (sectionEnd < 0)
            {
                sectionEnd = tooltip.Length;
            }

            int lineIndex = tooltip.IndexOf(TooltipStaminaUseHead, lineStart, sectionEnd - lineStart, StringComparison.Ordinal);
            if (lineIndex < 0)
            {
                return;
            }

            // The removed span runs from the head up to, not including, the next newline, or to
            // the section end if that comes first. The rebuilt line shows at most two decimals.
            int lineEnd = tooltip.IndexOf('\n', lineIndex + 1);
            if (lineEnd < 0 || lineEnd > sectionEnd)
            {
                lineEnd = sectionEnd;
            }

            string line = "\n$item_staminause: <color=orange>" + updatedCost.ToString("0.##", CultureInfo.CurrentCulture) + "</color>";
            tooltip = tooltip.Remove(lineIndex, lineEnd - lineIndex).Insert(lineIndex, line);
        }

        // The cost line goes after the damage lines when they come before
        // Valheim's cost lines, else before those cost lines, else after the
        // common lines.
        private static int BaseStaminaCostTooltipIndex(string tooltip)
        {
            // The window is the same as in ApplyBaseStaminaRateTooltipLine: from the end of the
            // last common line to the next blank line or the end of the text.
            int lastCommon = LastTooltipLineEnd(tooltip, TooltipCommonLineHeads);
            int from = lastCommon < 0 ? 0 : lastCommon;
            int sectionEnd = tooltip.IndexOf("\n\n", from, StringComparison.Ordinal);
            if (sectionEnd < 0)
            {
                sectionEnd = tooltip.Length;
            }

            // cost is where the first of Valheim's lines that follow the stamina line starts, or
            // -1.
            int cost = FirstTooltipLine(tooltip, TooltipLinesAfterStaminaUse, from, sectionEnd);
            int firstDamage = FirstTooltipLine(tooltip, TooltipDamageLineHeads, from, sectionEnd);
            if (firstDamage >= 0)
            {
                // Example: damage lines start at 120 and the first cost line at 200. The loop
                // steps newline by newline while each position still begins a damage line and
                // returns the newline that ends the run, so the insert lands after the last damage
                // line's text.
                if (cost < 0 || firstDamage < cost)
                {
                    // Past the whole damage run.
                    int pos = firstDamage;
                    while (pos < sectionEnd && TooltipLineStartsWithAny(tooltip, pos, TooltipDamageLineHeads))
                    {
                        int nextLine = tooltip.IndexOf('\n', pos + 1);
                        pos = nextLine < 0 || nextLine > sectionEnd ? sectionEnd : nextLine;
                    }

                    return pos;
                }
            }

            if (cost >= 0)
            {
                return cost;
            }

            // With no anchor lines at all, the insert goes at the section end. Otherwise it goes
            // at the end of the last common line.
            if (lastCommon < 0)
            {
                return sectionEnd;
            }

            return lastCommon;
        }

        /// <summary>
        /// Gives the index of the newline ending the line that holds the last occurrence of any
        /// head, the text length if that line is the last, or -1 if no head occurs. Example: heads
        /// found at 40 and 90 use 90.
        /// </summary>
        private static int LastTooltipLineEnd(string tooltip, string[] heads)
        {
            int lastHead = -1;
            for (int i = 0; i < heads.Length; i++)
            {
                int h = tooltip.LastIndexOf(heads[i], StringComparison.Ordinal);
                if (h > lastHead)
                {
                    lastHead = h;
                }
            }

            if (lastHead < 0)
            {
                return -1;
            }

            int end = tooltip.IndexOf('\n', lastHead + 1);
            return end < 0 ? tooltip.Length : end;
        }

        /// <summary>
        /// Gives the earliest start of any head within [from, to), or -1. Callers pass a to found
        /// by searching from from, so the count passed to IndexOf is never negative.
        /// </summary>
        private static int FirstTooltipLine(string tooltip, string[] heads, int from, int to)
        {
            int firstHead = -1;
            for (int i = 0; i < heads.Length; i++)
            {
                int h = tooltip.IndexOf(heads[i], from, to - from, StringComparison.Ordinal);
                if (h >= 0 && (firstHead < 0 || h < firstHead))
                {
                    firstHead = h;
                }
            }

            return firstHead;
        }

        /// <summary>
        /// An ordinal prefix test: true when any head's full text appears at index.
        /// </summary>
        private static bool TooltipLineStartsWithAny(string tooltip, int index, string[] heads)
        {
            for (int i = 0; i < heads.Length; i++)
            {
                if (string.CompareOrdinal(tooltip, index, heads[i], 0, heads[i].Length) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only an attack with a recorded original is restored. Clearing the record makes a
        /// repeated call a no-op and lets ApplyBaseAttackStaminaCost record afresh next time.
        /// </summary>
        private static void RestoreBaseAttackStaminaCost(object attackInstance)
        {
            if (!(attackInstance is Attack attack)
                || !AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData data)
                || !data.BaseStaminaOriginal.HasValue)
            {
                return;
            }

            attack.m_attackStamina = data.BaseStaminaOriginal.Value;
            data.BaseStaminaOriginal = null;
        }

        /// <summary>
        /// Restores every tracked attack in one pass; entries stay in the map with their record
        /// cleared.
        /// </summary>
        private static void RestoreAllBaseAttackStaminaCosts()
        {
            foreach (KeyValuePair<object, AttackRuntimeData> pair in AttackRuntimeDataByAttack)
            {
                if (!pair.Value.BaseStaminaOriginal.HasValue
                    || !(pair.Key is Attack attack))
                {
                    continue;
                }

                attack.m_attackStamina = pair.Value.BaseStaminaOriginal.Value;
                pair.Value.BaseStaminaOriginal = null;
            }
        }

        /// <summary>
        /// Example: at 1.4, a two-handed axe attack costing 20 stamina costs 28 before its
        /// per-attack and special rates. Dual-wield categories share one constant.
        /// </summary>
        private static float DefaultBaseStaminaRate(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.TwoHandedAxe:
                case WeaponCategory.SledgeAlt:
                    return 1.4f;
                case WeaponCategory.Sledge:
                    return 1.25f;
                case WeaponCategory.SpearAlt:
                    return 1.1f;
                case WeaponCategory.DualWieldAxes:
                case WeaponCategory.DualWieldSwords:
                case WeaponCategory.DualWieldDaggers:
                case WeaponCategory.DualWieldClubs:
                    return GooSdwAttackStaminaRateMultiplier;
                default:
                    return 1f;
            }
        }

        private void BindBaseStaminaRates()
        {
            // Clearing first lets the method run again without keeping rows from an earlier bind.
            BaseStaminaRates.Clear();
            // Categories are visited in enum order. Each row goes into the section of that
            // category's Primary1 stamina rate source row. Categories without that source get no
            // row, and GetBaseStaminaRate gives them 1.
            foreach (KeyValuePair<WeaponCategory, CategoryConfig> pair in CategoryConfigs.OrderBy(pair => (int)pair.Key))
            {
                ConfigEntry<float> source = pair.Value.StaminaRateMultiplier.Primary1.SourceEntry;
                if (source == null)
                {
                    continue;
                }

                string section = source.Definition.Section;
                float defaultValue = DefaultBaseStaminaRate(pair.Key);
                ConfigEntry<float> entry = BindConfig(
                    section,
                    "BaseStaminaRateMultiplier",
                    defaultValue,
                    "Base stamina rate for this weapon type. Multiplies every attack's stamina cost, including Running, Jump and Roll, before its independent per-attack rate and special-attack global rate. The item tooltip includes this base rate, but not per-attack rates, skills or equipment effects. Follows "
                    + "Apply GCO stamina and durability; weapon YAML can set it. Server-authoritative when Sync config is On; recommended "
                    + defaultValue.ToString("0.###", CultureInfo.InvariantCulture)
                        + ", vanilla 1.",
                    new AcceptableValueRange<float>(0f, 10f));
                BaseStaminaRates.Add(pair.Key, entry);
                string rawBaseRate;
                string rateKey;
                // An existing config file with no value under the current, plain or legacy key
                // sets the row to 1, the vanilla value. A fresh file keeps the recommended
                // default.
                if (_startupHadExistingConfigFile
                    && !TryGetStartupRawConfigValue(
                        entry.Definition.Section,
                        new[] { entry.Definition.Key, "BaseStaminaRateMultiplier", LegacyTitleConfigKey("BaseStaminaRateMultiplier") },
                        out rawBaseRate,
                        out rateKey))
                {
                    entry.Value = 1f;
                }
                // The row joins each reset set that holds its source stamina-rate row, so
                // resetting that feature resets this rate too.
                foreach (KeyValuePair<ValueTuple<ModFeature, WeaponCategory>, HashSet<ConfigEntryBase>> target in WeaponFeatureResetTargets)
                {
                    if (target.Value.Contains(source))
                    {
                        target.Value.Add(entry);
                    }
                }
            }
        }

        private static void ResetBaseStaminaRates(bool recommended)
        {
            foreach (KeyValuePair<WeaponCategory, ConfigEntry<float>> pair in BaseStaminaRates)
            {
                // Recommended restores each category's DefaultBaseStaminaRate; otherwise every row
                // goes to 1.
                pair.Value.Value = recommended
                    ? DefaultBaseStaminaRate(pair.Key)
                    : 1f;
            }
        }

        private static bool IsBaseStaminaRateEntry(ConfigEntryBase entry)
        {
            return NormalizeCommandKey(entry.Definition.Key) == "basestaminaratemultiplier";
        }

        private static float GetBaseStaminaRate(WeaponCategory category)
        {
            // Gives 1 when the feature does not apply. Magic reads its own multiplier and never
            // this map. Other categories get their row clamped to 0..10, so 15 reads as 10, or 1
            // if the category has no row.
            if (!IsBaseAttackStaminaApplied(category))
            {
                return 1f;
            }

            if (category == WeaponCategory.Magic)
            {
                return GetMagicStaminaRateMultiplier();
            }

            return BaseStaminaRates.TryGetValue(category, out ConfigEntry<float> entry)
                ? Mathf.Clamp(entry.Value, 0f, 10f)
                : 1f;
        }

        private static WeaponCategory BaseStaminaCategory(Character character, ItemDrop.ItemData weapon, WeaponCategory category)
        {
            // A spear in its alternate moveset counts as SpearAlt and so gets the 1.1 default. A
            // character that is not Humanoid keeps Spear.
            return category == WeaponCategory.Spear
                && character is Humanoid player
                && IsSpearAlternateMovesetActive(player, weapon)
                ? WeaponCategory.SpearAlt
                : category;
        }

        /// <summary>
        /// Running first captures the meter before any other prefix or the method itself changes
        /// it, and Harmony hands __state to the postfix.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        public static void CharacterUpdateStaggerPrefix(Character __instance, ref float __state)
        {
            __state = CharacterStaggerDamageRef(__instance);
        }

        // Runs after Character.UpdateStagger: the observed drop of the meter
        // is scaled by the configured decay factor, or undone while a hit's
        // decay cooldown lasts.
        [HarmonyPriority(Priority.Last)]
        public static void CharacterUpdateStaggerPostfix(Character __instance, float dt, float __state)
        {
            if (!ModActive
                || __instance == null)
            {
                return;
            }

            float current = CharacterStaggerDamageRef(__instance);
            // A rise or no change, for example from damage added this frame, leaves the meter as
            // it is; NaN does too.
            float observedDrop = __state - current;
            if (!(observedDrop > 0f))
            {
                return;
            }

            bool pvp = IsPvpLikeTarget(__instance);
            // A hit postpones decay for its own cooldown.
            StaggerDecayPause pause;
            // While the recorded pause has not expired and the victim's cooldown is above zero,
            // the meter is put back to its value before the update, so this frame does not decay.
            // A cooldown set to 0 ends the pause early even if its end time lies ahead.
            if (StaggerDecayCooldownUntil.TryGetValue(__instance, out pause)
                && Time.time < pause.Until
                && GetStaggerDecayCooldown(__instance, pause.Pvp) > 0f)
            {
                CharacterStaggerDamageRef(__instance) = __state;
                return;
            }
            // PvP-like targets use the player multiplier and others the enemy one, clamped to
            // 0..20.
            float decayFactor = Mathf.Clamp(pvp ? PlayerStaggerDecaySpeedMultiplier.Value : EnemyStaggerDecaySpeedMultiplier.Value, 0f, 20f);
            if (Mathf.Approximately(decayFactor, 1f))
            {
                return;
            }

            // The meter bottoms out at 0, which cuts the observed drop short:
            // take at least the full native step for this frame.
            if (current <= 0f)
            {
                observedDrop = Mathf.Max(observedDrop, __instance.GetMaxHealth() * __instance.m_staggerDamageFactor / 5f * dt);
            }

            // Example: a meter going from 10 to 9 with factor 2 ends at 8, and with factor 0 stays
            // at 10. It never goes below 0.
            float decayed = Mathf.Max(0f, __state - observedDrop * decayFactor);
            CharacterStaggerDamageRef(__instance) = decayed;
            if (ShouldLogDebug("Stagger", "decay", 1f))
            {
                WriteDebugEvent("Stagger", string.Format(
                    "{0}: meter={1}->{2}, nativeStep={3}, decayFactor={4}, dt={5}.",
                    SafeName(__instance), __state, decayed, observedDrop, decayFactor, dt));
            }
        }

        private static float DefaultStaggerDecayCooldownSeconds()
        {
            // Enemy and player cooldowns both default to 2 seconds.
            return 2f;
        }

        private static float DefaultPvpStaggerDecayCooldownSeconds()
        {
            return 2f;
        }

        private static bool IsPvpStaggerDecayHit(Character victim, Character attacker)
        {
            // A hit counts as PvP for decay only when the PvP damage modifier row exists, is on,
            // and IsPvpHyperArmorHit holds.
            return EnablePvpDamageModifiers != null
                && EnablePvpDamageModifiers.Value
                && IsPvpHyperArmorHit(victim, attacker);
        }

        private static float GetStaggerDecayCooldown(Character victim, bool pvp)
        {
            // A PvP-like victim picks between the player and PvP cooldown rows through
            // EffectRowValue using the hit's pvp flag; others use the enemy row. Negative values
            // become 0, which the postfix treats as no pause.
            return IsPvpLikeTarget(victim)
                ? Mathf.Max(0f, EffectRowValue(
                    PlayerStaggerDecayCooldownSeconds,
                    PvpStaggerDecayCooldownSeconds,
                    pvp))
                : Mathf.Max(0f, EnemyStaggerDecayCooldownSeconds.Value);
        }

    }
}
