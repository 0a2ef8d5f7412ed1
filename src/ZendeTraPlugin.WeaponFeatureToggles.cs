/*
 * Reroutes parts of the game's native combat and manages per-weapon feature switches for the
 * plugin. Harmony transpilers rewrite attack, projectile and area-of-effect methods so that Fallen
 * Warrior identity, PvP, dodge and hostility checks go through the plugin's helpers, and they add
 * a stamina scaling step. If a method's IL does not match the expected shape, it is left as it
 * was. A per-actor network state publishes reach and lag-compensation bits in the character's ZDO.
 * Feature gates live in flat tables indexed by feature and weapon category, and the binding
 * methods fill these tables together with the Apply/Reset config pairs, their file order and the
 * entries each reset affects.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZendeTra;
using ConditionalConfigSync;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Checks the method body's shape first, then rewrites it. Identity sites are calls to IsPlayer
    /// or IsPVPEnabled that come straight after a load of ownerField. The static helper takes the
    /// owner value that load pushed, in place of the instance receiver. If the counts differ from
    /// the expected player/PvP counts, or from the IsEnemy count the context requires, nothing is
    /// rewritten and the native list is returned.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceFallenSourceIdentity(
        IEnumerable<CodeInstruction> instructions, FieldInfo ownerField, int expectedPlayer,
        int expectedPvp, string context)
    {
        // All three Fallen source queries happen in characters implicit this owner. Replacing the
        // exact checked owner reads makes the whole source-identity policy inspectable in IL.
        var actual = instructions.ToList();
        MethodInfo isPlayer = AccessTools.Method(typeof(Character), nameof(Character.IsPlayer), Type.EmptyTypes);
        MethodInfo isPvpEnabled = AccessTools.Method(
            typeof(Character), nameof(Character.IsPVPEnabled), Type.EmptyTypes);
        MethodInfo nativeEnemy = AccessTools.Method(
            typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });
        var playerSites = new List<int>();
        var pvpSites = new List<int>();

        // Starts at 1 because each candidate call is checked against the instruction before it.
        for (int i = 1; i < actual.Count; i++)
        {
            if (!actual[i - 1].LoadsField(ownerField))
            {
                continue;
            }

            // These calls are only decoy-safe in the implicit owner body; explicit calls on another
            // Character parameter or local are deliberately left untouched.
            if (actual[i].Calls(isPlayer))
            {
                playerSites.Add(i);
            }
            else if (actual[i].Calls(isPvpEnabled))
            {
                pvpSites.Add(i);
            }
        }

        // IsEnemy calls are counted anywhere in the body, not only after an owner load. The
        // context "DoAreaAttack" must have none and every other context exactly one, so a mismatch
        // in either direction blocks the rewrite.
        int nativeSites = actual.Count(code => code.Calls(nativeEnemy));
        int expectedNative = string.Equals(context, "DoAreaAttack", StringComparison.Ordinal) ? 0 : 1;
        if (playerSites.Count != expectedPlayer || pvpSites.Count != expectedPvp || nativeSites != expectedNative)
        {
            ReportTranspilerMismatch(
                $"Fallen Warrior {context} expected {expectedPlayer}/{expectedPvp}/{expectedNative} source " +
                $"identity and hostility sites, found {playerSites.Count}/{pvpSites.Count}/{nativeSites}; " +
                "native filtering retained.");
            // Returns the untouched instructions, which keeps the native hit filtering for this
            // method.
            return actual;
        }

        MethodInfo sourceHelper = AccessTools.Method(
            typeof(ZendeTraPlugin), nameof(IsPlayerDamageSource));
        MethodInfo pvpHelper = AccessTools.Method(
            typeof(ZendeTraPlugin), nameof(IsPvpEnabledForDamageReceiver));
        foreach (int site in playerSites)
        {
            // Switching to a plain Call is needed because the helper is static, while the original
            // could be a virtual instance call.
            actual[site].opcode = OpCodes.Call;
            actual[site].operand = sourceHelper;
        }
        foreach (int site in pvpSites)
        {
            actual[site].opcode = OpCodes.Call;
            actual[site].operand = pvpHelper;
        }

        // Dodge and native hostility queries are routed through the Fallen-aware helpers.
        MethodInfo dodgeInvincible = AccessTools.Method(typeof(Character), nameof(Character.IsDodgeInvincible));
        MethodInfo dodgeHelper = AccessTools.Method(
            typeof(ZendeTraPlugin), nameof(IsFallenAwareDodgeHit));
        MethodInfo enemyHelper = AccessTools.Method(
            typeof(ZendeTraPlugin), nameof(IsEnemyForCombatHit));
        // This pass covers every IsDodgeInvincible and IsEnemy call in the body, including those
        // not preceded by an owner load. Dodge calls are not counted in the shape check, so a body
        // without them still passes.
        foreach (CodeInstruction code in actual)
        {
            if (code.Calls(dodgeInvincible))
            {
                code.opcode = OpCodes.Call;
                code.operand = dodgeHelper;
            }
            else if (code.Calls(nativeEnemy))
            {
                code.opcode = OpCodes.Call;
                code.operand = enemyHelper;
            }
        }

        return actual;
    }

    /// <summary>
    /// Takes the place of the single SEMan.ModifyAttackStaminaUsage call inside GetAttackStamina.
    /// The original arguments stay on the stack, and the transpiler pushes the Attack instance as
    /// the last one. Only for a Fallen Warrior are both values scaled, by 1 plus the home-item or
    /// attack-stamina equipment modifier. For example, a modifier of -0.2 gives 0.8 and turns a
    /// base of 20 into 16. The native status-effect step then runs as usual.
    /// </summary>
    private static void ModifyCombatAttackStamina(
        SEMan effects, float baseStamina, ref float stamina, bool minZero, Attack attack)
    {
        Character attacker = AttackCharacterRef(attack);
        if (IsGcoFallenWarrior(attacker))
        {
            float percent = 1f + (attack.m_isHomeItem
                ? attacker.GetEquipmentHomeItemModifier() : attacker.GetEquipmentAttackStaminaModifier());
            baseStamina *= percent;
            stamina *= percent;
        }

        effects.ModifyAttackStaminaUsage(baseStamina, ref stamina, minZero);
    }

    /// <summary>
    /// Needs exactly one call to the native stamina method. Zero or several calls leave the method
    /// unpatched and report the mismatch.
    /// </summary>
    private static IEnumerable<CodeInstruction> FallenAttackStaminaTranspiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var actual = instructions.ToList();
        MethodInfo modifyAttackStamina = RequireMethod(typeof(SEMan), nameof(SEMan.ModifyAttackStaminaUsage),
            new[] { typeof(float), typeof(float).MakeByRefType(), typeof(bool) });
        int boundary = -1;
        int boundaries = 0;
        for (int i = 0; i < actual.Count; i++)
        {
            if (actual[i].Calls(modifyAttackStamina))
            {
                boundary = i;
                boundaries++;
            }
        }
        if (boundaries != 1)
        {
            ReportTranspilerMismatch(
                $"Fallen Warrior attack stamina expected one status-effect boundary, found {boundaries}; " +
                "native stamina retained.");
            return actual;
        }

        // Any labels and exception-block markers move from the call onto the new ldarg.0. Without
        // this, jumps that targeted the call would skip pushing the Attack argument and leave the
        // stack unbalanced.
        CodeInstruction instance = new(OpCodes.Ldarg_0);
        instance.labels.AddRange(actual[boundary].labels);
        actual[boundary].labels.Clear();
        instance.blocks.AddRange(actual[boundary].blocks);
        actual[boundary].blocks.Clear();
        actual[boundary].opcode = OpCodes.Call;
        actual[boundary].operand = AccessTools.Method(
            typeof(ZendeTraPlugin), nameof(ModifyCombatAttackStamina));
        // Inserting at the boundary index puts ldarg.0 just before the call, which shifts to
        // boundary + 1.
        actual.Insert(boundary, instance);
        return actual;
    }

    /// <summary>
    /// Patches every combat entry point with its own transpiler. Each transpiler keeps the native
    /// IL when its shape check fails, so a failed patch falls back to vanilla behavior for that
    /// method only.
    /// </summary>
    private void PatchFallenWarriorNativeCombat()
    {
        // Native hit computation is kept; only Fallen identity and hostility queries are rerouted.
        PatchExactMethod(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes, null, null, nameof(FallenAttackFilterTranspiler));
        PatchExactMethod(typeof(Attack), "DoAreaAttack", Type.EmptyTypes, null, null, nameof(FallenAttackFilterTranspiler));
        // Finds the nested hit-check method of DoAreaAttack by name prefix. SingleOrDefault
        // returns null when nothing matches and throws if more than one method matches.
        MethodInfo checker = typeof(Attack).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .SingleOrDefault(method => method.Name.StartsWith("<DoAreaAttack>g__checkHits|", StringComparison.Ordinal));
        if (checker != null)
        {
            // Passes the found method's own parameter types so that PatchExactMethod resolves
            // exactly this method.
            PatchExactMethod(typeof(Attack), checker.Name, checker.GetParameters()
                .Select(parameter => parameter.ParameterType).ToArray(), null, null, nameof(FallenAttackFilterTranspiler));
        }
        else
        {
            RecordNativePatchFailure("Fallen Warrior area hit filter was not found; native area filtering retained.", LogLevel.Warning);
        }
        PatchExactMethod(typeof(Attack), "GetAttackStamina", Type.EmptyTypes, null, null, nameof(FallenAttackStaminaTranspiler));
        PatchExactMethod(typeof(Projectile), "IsValidTarget", new[] { typeof(IDestructible) }, null, null, nameof(FallenProjectileFilterTranspiler));
        PatchExactMethod(typeof(Projectile), "DoAOE", new[] { typeof(Vector3), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() }, null, null, nameof(FallenProjectileFilterTranspiler));
        PatchExactMethod(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }, null, null, nameof(FallenProjectileFilterTranspiler));
        PatchExactMethod(typeof(Aoe), "ShouldHit", new[] { typeof(Collider) }, null, null, nameof(FallenAoeHostilityTranspiler));
    }

    /// <summary>
    /// Clears the shared ZDO value only when this client owns the view and the value still equals
    /// what this state published, so a value written by someone else is kept. The diary array is
    /// then zeroed.
    /// </summary>
    private static void ReleaseFallenNetworkState(Character actor, FallenNetworkState state)
    {
        var id = CharacterNViewRef(actor);
        // Clear the published reach bits only if they are still the ones this state wrote.
        if (state.Published && id != null && id.IsValid() && id.IsOwner()
            && id.GetZDO().GetInt(ReachCheckZdoKey) == state.PublishedBits)
        {
            id.GetZDO().Set(ReachCheckZdoKey, 0);
        }
        if (state.Diary != null)
        {
            Array.Clear(state.Diary, 0, state.Diary.Length);
        }
    }

    /// <summary>
    /// Runs per actor. Non-owners drop and release any state they held, because only the owner
    /// publishes. On the owner, bits combine the reach-check bits with 4 when lag compensation is
    /// active. For example, reach bits 1 with lag compensation on give 5.
    /// </summary>
    private static void UpdateFallenWarriorNetworking(Character actor)
    {
        if (!IsGcoFallenWarrior(actor))
        {
            return;
        }

        if (!actor.IsOwner())
        {
            if (FallenNetworkStates.TryGetValue(actor, out FallenNetworkState state))
            {
                FallenNetworkStates.Remove(actor);
                ReleaseFallenNetworkState(actor, state);
            }
            return;
        }

        int bits = GetReachCheckInForceBits()
            | ((GetLagCompensationInForce() != 0) ? 4 : 0);
        bool known = FallenNetworkStates.TryGetValue(actor, out FallenNetworkState retained);
        // When no state exists yet and nothing is in force, no state object is created.
        if (bits == 0 && !known)
        {
            return;
        }
        if (!known)
        {
            FallenNetworkStates[actor] = retained = new FallenNetworkState();
        }

        ZNetView id = CharacterNViewRef(actor);
        // Writes the ZDO only the first time or when the bits change. When the bits drop to 0, a 0
        // is written here before the state is removed below.
        if (id != null && id.IsValid() && (!retained.Published || bits != retained.PublishedBits))
        {
            id.GetZDO().Set(ReachCheckZdoKey, bits);
            retained.Published = true;
            retained.PublishedBits = bits;
        }

        // The diary is sampled inside a scope tied to this actor. When lag compensation is off, an
        // existing diary is zeroed and its counters and owner reference are reset.
        if ((bits & 4) != 0)
        {
            using FallenLagDiaryScope _ = new(actor);
            SampleCombatLagDiary((Humanoid)actor);
        }
        else if (retained.Diary != null)
        {
            Array.Clear(retained.Diary, 0, retained.Diary.Length);
            retained.Count = retained.Next = 0;
            retained.DiaryActor = null;
            retained.Diary = null;
        }

        if (bits == 0)
        {
            FallenNetworkStates.Remove(actor);
        }
    }

    /// <summary>
    /// The slot is computed as feature * CategoryCount + category even when the result is invalid,
    /// so callers must check the return value. Casting to uint turns negative enum values into very
    /// large numbers, so they fail the 21 and 24 bounds.
    /// </summary>
    private static bool TryGetFeatureSlot(ModFeature feature, WeaponCategory category, out int slot)
    {
        uint featureIndex = (uint)feature;
        uint categoryIndex = (uint)category;
        slot = (int)featureIndex * CategoryCount + (int)categoryIndex;
        return featureIndex < 21u && categoryIndex < 24u;
    }

    /// <summary>
    /// Returns null both for an out-of-range pair and for a slot that has no bound control.
    /// </summary>
    private static ConfigEntry<bool> GetWeaponFeaturePermission(ModFeature feature, WeaponCategory category)
    {
        return TryGetFeatureSlot(feature, category, out int slot) ? WeaponFeaturePermissionTable[slot] : null;
    }

    private static bool TryGetFeatureWeaponToggle(ModFeature feature, WeaponCategory category, out ConfigEntry<bool> toggle)
    {
        toggle = TryGetFeatureSlot(feature, category, out int slot) ? FeatureWeaponToggleTable[slot] : null;
        return toggle != null;
    }

    private static bool TryGetFeatureGlobalToggle(ModFeature feature, out ConfigEntry<bool> toggle)
    {
        // The global table is indexed by the feature alone. Values from 21 upward, and negative
        // values, give null.
        toggle = (uint)feature < 21u ? FeatureGlobalToggleTable[(int)feature] : null;
        return toggle != null;
    }

    private static void SetFeatureWeaponToggle(ModFeature feature, WeaponCategory category, ConfigEntry<bool> toggle)
    {
        // A pair that is out of range is ignored without any signal.
        if (TryGetFeatureSlot(feature, category, out int slot))
        {
            FeatureWeaponToggleTable[slot] = toggle;
        }
    }

    private static void ValidateFeatureTableSizes()
    {
        // Runs as a startup guard. If either enum's value count differs from the constants used to
        // size the tables, it throws InvalidOperationException.
        if (Enum.GetValues(typeof(ModFeature)).Length != FeatureCount || Enum.GetValues(typeof(WeaponCategory)).Length != CategoryCount)
        {
            throw new InvalidOperationException(
                "GCO feature tables: ModFeature or WeaponCategory gained a value; update " +
                "FeatureCount/CategoryCount (FeatureControls.cs).");
        }
    }

    /// <summary>
    /// Decides which feature and weapon pairs get a generated control. Features not listed return
    /// true for every category.
    /// </summary>
    private static bool SupportsWeaponFeature(WeaponCategory category, ModFeature feature)
    {
        switch (feature)
        {
            case ModFeature.HyperArmor:
            case ModFeature.CounterDamage:
            case ModFeature.HitStop:
                return MeleeCombatFeatureWeaponCategories.Contains(category);
            case ModFeature.HitRay:
            case ModFeature.MultiTargetPenalty:
                return HitRayFeatureWeaponCategories.Contains(category);
            case ModFeature.AttackMovement:
                return MeleeCombatFeatureWeaponCategories.Contains(category) || category == WeaponCategory.Magic;
            case ModFeature.AttackRotation:
                return MeleeCombatFeatureWeaponCategories.Contains(category)
                    || category == WeaponCategory.Magic || category == WeaponCategory.Bow;
            case ModFeature.Flanking:
                return category != WeaponCategory.Sledge && category != WeaponCategory.Magic;
            case ModFeature.RunningAttacks:
                // A Sledge also counts as supported when only the SledgeAlt variant has a running
                // or roll config.
                return RunningAttackConfigs.ContainsKey(category)
                    || (category == WeaponCategory.Sledge && RunningAttackConfigs.ContainsKey(WeaponCategory.SledgeAlt));
            case ModFeature.JumpAttacks:
                return JumpAttackConfigs.ContainsKey(category) || JumpAttackRestrictions.ContainsKey(category);
            case ModFeature.RollAttacks:
                return RollAttackConfigs.ContainsKey(category)
                    || (category == WeaponCategory.Sledge && RollAttackConfigs.ContainsKey(WeaponCategory.SledgeAlt));
            case ModFeature.Spread:
                return category == WeaponCategory.Bow || category == WeaponCategory.Crossbow;
            default:
                return true;
        }
    }

    /// <summary>
    /// Rebuilds all controls from scratch: the dictionaries, lists and permission table are cleared
    /// first, so calling it again does not leave stale entries.
    /// </summary>
    private void BindWeaponFeatureControls()
    {
        WeaponFeatureControls.Clear();
        Array.Clear(WeaponFeaturePermissionTable, 0, WeaponFeaturePermissionTable.Length);
        WeaponFeatureControlEntries.Clear();
        WeaponFeatureFileOrder.Clear();
        WeaponFeatureResetTargets.Clear();
        var rankByCategory = WeaponFeatureAlphabeticalRanks();

        int groups = 0;
        foreach (WeaponFeatureDefinition feature in WeaponFeatureDefinitions)
        {
            int before = WeaponFeatureControls.Count;
            for (int i = 0; i < FeatureToggleWeapons.Length; i++)
            {
                (WeaponCategory category, string section, string label) = FeatureToggleWeapons[i];
                // Surface only meaningful weapon decisions; runtime predicates stay in their policy
                // helpers so hidden entries remain untouched rather than mutated.
                if (SupportsWeaponFeature(category, feature.Feature))
                {
                    BindWeaponFeatureControl(feature, (category, section, label), rankByCategory[category]);
                }
            }

            // A feature counts as a group only if at least one weapon received a control for it.
            if (WeaponFeatureControls.Count > before)
            {
                groups++;
            }
        }
        // Null rebuilds the reset targets for every bound control.
        BuildWeaponFeatureResetTargets(null);
        Log.LogInfo($"GCO feature controls: {WeaponFeatureControls.Count} Apply/Reset pairs across {groups} global categories.");
    }

    /// <summary>
    /// Ranks are 0-based positions after a case-insensitive sort by display name. ToDictionary
    /// throws if a category appears twice in FeatureToggleWeapons.
    /// </summary>
    private static Dictionary<WeaponCategory, int> WeaponFeatureAlphabeticalRanks()
    {
        return FeatureToggleWeapons
            .OrderBy(weapon => FeatureWeaponDisplayName(weapon.Category, weapon.Section), StringComparer.OrdinalIgnoreCase)
            .Select((weapon, rank) => (weapon.Category, rank))
            .ToDictionary(weapon => weapon.Category, weapon => weapon.rank);
    }

    private void BindWeaponFeatureControl(WeaponFeatureDefinition feature, (WeaponCategory Category, string Section, string Label) weapon, int rank)
    {
        string applyKey = "ApplyMod" + feature.Feature + "OptionsTo" + weapon.Label;
        string resetKey = "Reset" + feature.Feature + "For" + weapon.Label + "ToVanilla";
        string categoryLabel = FeatureWeaponText(weapon.Category, FeatureWeaponDisplayName(weapon.Category, weapon.Section));
        // The "\0" separator must match the one used in TryGetWeaponFeatureFileOrder, or the
        // lookups will miss.
        string fileGroup = feature.Section + "\0";
        // Put the generated control pair before its Running/Jump children, in the canonical
        // alphabetical weapon order. Use disjoint ranges so group-level order still precedes them.
        WeaponFeatureFileOrder[fileGroup + NormalizeCommandKey(applyKey)] = -100 - rank;
        WeaponFeatureFileOrder[fileGroup + NormalizeCommandKey(resetKey)] = -300 - rank;
        ConfigEntry<bool> enabled = BindConfig(feature.Section, applyKey, true,
            $"On: allow the stored GCO {feature.Label} options for {categoryLabel}.\n" +
            $"Off: bypass this feature's global and local weapon tuning, including Running, Jump and PvP.\n" +
            "This toggle does not load the recommended settings. Player-wide and enemy-wide settings remain global. " +
            "Missing gates default to On during upgrades to preserve existing behavior.");
        // The same entry goes into the keyed dictionary, the flat permission table and the list
        // used by IsWeaponFeatureControl.
        WeaponFeatureControls[(feature.Feature, weapon.Category)] = enabled;
        if (TryGetFeatureSlot(feature.Feature, weapon.Category, out int featureSlot))
        {
            WeaponFeaturePermissionTable[featureSlot] = enabled;
        }
        WeaponFeatureControlEntries.Add(enabled);
        string resetScope = feature.Feature == ModFeature.RollAttacks
            ? "Mod-added attack tuning is preserved; resetting roll attacks disables them."
            : "Mod-added attack tuning is preserved; Running/Jump reset disables that attack.";
        ConfigEntry<bool> revert = BindConfig(feature.Section, resetKey, false,
            $"One-shot action: reset {feature.Label} settings for {categoryLabel} to Vanilla and switch its Apply toggle Off.\n" +
            $"Shared globals and other weapons stay unchanged. {resetScope}\nThe action returns to Off immediately.");
        // Links the Reset action to its section, feature and category, so that a reset affects
        // only this pair.
        ScopedVanillaResetActions[revert] = new ScopedVanillaResetScope(
            ScopedVanillaResetKind.WeaponFeature, feature.Section, feature.Label + " for " + categoryLabel,
            weapon.Category, feature.Feature);
    }

    /// <summary>
    /// Binds only the RollAttacks controls, without clearing existing state, and then rebuilds
    /// reset targets for that feature alone.
    /// </summary>
    private void BindRollAttackFeatureControls()
    {
        var rankByCategory = WeaponFeatureAlphabeticalRanks();
        foreach (WeaponFeatureDefinition feature in WeaponFeatureDefinitions)
        {
            if (feature.Feature != ModFeature.RollAttacks)
            {
                continue;
            }
            foreach ((WeaponCategory category, string section, string label) in FeatureToggleWeapons)
            {
                if (SupportsWeaponFeature(category, feature.Feature))
                {
                    BindWeaponFeatureControl(feature, (category, section, label), rankByCategory[category]);
                }
            }
        }
        BuildWeaponFeatureResetTargets(ModFeature.RollAttacks);
    }

    /// <summary>
    /// For each control in scope, the reset set holds the control itself, every owned non-command
    /// entry that belongs to both the weapon and the feature, and the per-weapon feature toggle if
    /// one exists. A non-null argument limits the rebuild to that feature.
    /// </summary>
    private static void BuildWeaponFeatureResetTargets(ModFeature? only)
    {
        foreach (KeyValuePair<(ModFeature Feature, WeaponCategory Category), ConfigEntry<bool>> pair in WeaponFeatureControls)
        {
            if (only != null && pair.Key.Feature != only.Value)
            {
                continue;
            }
            var selected = new HashSet<ConfigEntryBase> { pair.Value };
            foreach (ConfigEntryBase entry in GcoOwnedConfigEntries)
            {
                if (!IsRunnableCommandEntry(entry)
                    && EntryBelongsToWeapon(entry, pair.Key.Category)
                    && EntryBelongsToWeaponFeature(entry, pair.Key.Feature))
                {
                    selected.Add(entry);
                }
            }
            if (TryGetFeatureWeaponToggle(pair.Key.Feature, pair.Key.Category, out ConfigEntry<bool> featureToggle))
            {
                selected.Add(featureToggle);
            }
            WeaponFeatureResetTargets[pair.Key] = selected;
        }
    }

    /// <summary>
    /// Any category not listed falls back to the section name the caller supplies.
    /// </summary>
    private static string FeatureWeaponDisplayName(WeaponCategory category, string fallback)
    {
        return category switch
        {
            WeaponCategory.OneHandedSword => "1H Swords",
            WeaponCategory.TwoHandedSword => "2H Swords",
            WeaponCategory.OneHandedAxe => "1H Axes",
            WeaponCategory.TwoHandedAxe => "2H Axes",
            WeaponCategory.DualWieldSwords => "dual wield swords",
            WeaponCategory.DualWieldAxes => "dual wield axes",
            WeaponCategory.DualWieldDaggers => "dual wield daggers",
            WeaponCategory.DualWieldClubs => "dual wield clubs",
            WeaponCategory.Club => "Clubs and Maces",
            WeaponCategory.Bow => "Bows",
            WeaponCategory.Crossbow => "Crossbows",
            _ => fallback
        };
    }

    private static string FeatureWeaponText(WeaponCategory category, string label)
    {
        return category == WeaponCategory.Unarmed ? "fists" : label;
    }

    /// <summary>
    /// The category is mapped to its public form before lookup. If no control is bound, the feature
    /// counts as enabled. Otherwise the raw local config value decides.
    /// </summary>
    private static bool IsWeaponFeatureEnabled(WeaponCategory category, ModFeature feature)
    {
        category = PublicFeatureCategory(category);
        ConfigEntry<bool> toggle = GetWeaponFeaturePermission(feature, category);
        bool enabled = toggle == null || GetRawLocalConfigValue(toggle);
        if (ShouldLogDebug("FeatureGates", "weapon-permission", 0.5f))
        {
            WriteDebugEvent("FeatureGates", $"{category}/{feature}: effectivePermission={enabled} (host config; YAML cannot override this gate).");
        }
        return enabled;
    }

    private static bool IsItemFeatureEnabled(ItemDrop.ItemData item, ModFeature feature)
    {
        // A missing item or missing shared data is treated as fists.
        if (item == null || item.m_shared == null)
        {
            return IsWeaponFeatureEnabled(WeaponCategory.Unarmed, feature);
        }

        // Bows and armor-like items skip the weapon gate and always return true, whatever the
        // feature.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || IsArmorLikeItem(item))
        {
            return true;
        }

        return IsWeaponFeatureEnabled(ClassifyWeaponForEquipmentContext(item), feature);
    }

    private static bool IsWeaponFeatureControl(ConfigEntryBase entry)
    {
        return WeaponFeatureControlEntries.Contains(entry);
    }

    // Host/global resets are category-specific. Player-local application uses the category of the
    // weapon actually equipped, so another weapon's generated control remains unchanged.
    private static bool IsWeaponFeatureControlFor(ConfigEntryBase entry, WeaponCategory category)
    {
        // This is a linear scan that compares by reference, so an equal-valued entry that is a
        // different object does not match.
        WeaponCategory publicCategory = PublicFeatureCategory(category);
        return WeaponFeatureControls.Any(pair => pair.Key.Category == publicCategory && ReferenceEquals(pair.Value, entry));
    }

    private static bool IsWeaponFeatureResetTarget(ConfigEntryBase entry, WeaponCategory category, ModFeature feature)
    {
        // Uses the public category so that variant categories share one reset set.
        return WeaponFeatureResetTargets.TryGetValue((feature, PublicFeatureCategory(category)), out HashSet<ConfigEntryBase> targets)
            && targets.Contains(entry);
    }

    private static bool IsWeaponFeatureResetKey(string normalizedKey)
    {
        // The key must already be normalized. Its prefix must be "reset" followed by the
        // normalized name of a defined feature and "for", and it must end in "tovanilla".
        return normalizedKey.StartsWith("reset", StringComparison.Ordinal)
            && normalizedKey.EndsWith("tovanilla", StringComparison.Ordinal)
            && WeaponFeatureDefinitions.Any(def => normalizedKey.StartsWith(
                "reset" + NormalizeCommandKey(def.Feature.ToString()) + "for", StringComparison.Ordinal));
    }

    private static bool TryGetWeaponFeatureFileOrder(string section, string normalizedKey, out int order)
    {
        // Builds the same section + "\0" + key form used when the order was stored.
        return WeaponFeatureFileOrder.TryGetValue(section + "\0" + normalizedKey, out order);
    }

    private static bool IsLegacyLocalFeatureControl(string normalizedKey)
    {
        // Matches keys of the form applymod…for<label>. The Apply keys bound above use "OptionsTo"
        // before the label instead.
        return normalizedKey.StartsWith("applymod", StringComparison.Ordinal)
            && FeatureToggleWeapons.Any(weapon => normalizedKey.EndsWith("for" + NormalizeCommandKey(weapon.Label), StringComparison.Ordinal));
    }

    private static bool EntryBelongsToWeapon(ConfigEntryBase entry, WeaponCategory category)
    {
        // Magic and Grappling Hook match by section prefix alone. Sledge also accepts its Alt
        // Moveset sections. Any other category is decided by its first matching preset section,
        // which accepts an exact match or a " - " subsection of it.
        string entrySection = entry.Definition.Section;
        if (category == WeaponCategory.Magic)
        {
            return entrySection.StartsWith("Magic - ", StringComparison.OrdinalIgnoreCase);
        }

        if (category == WeaponCategory.GrapplingHook)
        {
            return entrySection.StartsWith("Grappling Hook - ", StringComparison.OrdinalIgnoreCase);
        }

        if (category == WeaponCategory.Sledge && entrySection.StartsWith("Sledge - Alt Moveset", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach ((string presetSection, string _, string _) in WeaponPresetSections)
        {
            if (TryGetWeaponCategoryForPresetSection(presetSection, out WeaponCategory presetCategory)
                && category == presetCategory)
            {
                return entrySection.Equals(presetSection, StringComparison.OrdinalIgnoreCase)
                    || entrySection.StartsWith(presetSection + " - ", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Returns false when no preset section maps to the category.
        return false;
    }
}
