/*
 * Redistributes a weapon's own elemental damage between fire, frost, lightning, poison and spirit
 * using per-attack weights read from the weapon YAML. It also holds three smaller features: config
 * text and resets for the SDW dual-wield effect rows, blocking emotes that would cut into actions,
 * and equip/unequip speed and movement multipliers. For elemental damage,
 * TryParseElementalDamageTypes turns YAML weights into normalized ElementalDamageSplit values.
 * ItemDataGetDamageElementalPostfix then rescales GetDamage results, using either a tooltip
 * override that GetTooltipElementalSplitDamage sets for one call, or the attack on top of
 * CurrentAttackHitContexts. For equipment, PatchEquipmentActionTuning hooks the action queue, and
 * EquipmentActionDelta scales each frame's timer step by the multiplier for the action's hand
 * slot.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Builds the help text for a category's SDW secondary total; the recommended figure comes from
    /// DefaultSdwSecondaryEffectTotal with goo set to true, and the text shows "4" only when that
    /// default is exactly 4f, otherwise "1".
    /// </summary>
    private static string DescribeSdwSecondaryEffectTotal(WeaponCategory category)
    {
        // Axes and clubs share the 10-hit animation wording, daggers get their own 4-hit wording,
        // and every other category falls through to the sword wording.
        string ownHand = category switch
        {
            WeaponCategory.DualWieldAxes => "(10 with SDW's own axe and mace animation). 4 on a lightning axe pair (21.25% per Primary 1 strike): 85% in all, 8.5% per strike.",
            WeaponCategory.DualWieldClubs => "(10 with SDW's own axe and mace animation). 4 on a lightning mace pair (21.25% per Primary 1 strike): 85% in all, 8.5% per strike.",
            WeaponCategory.DualWieldDaggers => "(4 with SDW's own sword and dagger animation). 1 on a lightning dagger pair (17% per Primary 1 strike): 17% in all, 4.25% per strike.",
            _ => "(4 with SDW's own sword and dagger animation). 1 on a lightning sword pair (21.25% per Primary 1 strike): 21.25% in all, about 5.3% per strike."
        };
        float recommended = DefaultSdwSecondaryEffectTotal(category, true);
        return "How much effect a whole SDW secondary applies when all its strikes land, as a multiple of one Primary 1 strike's chance, " +
               "shared evenly by the strikes: two hands times the animation's hits " + ownHand + " The secondary's effect chance scale then applies. " +
               "-1: off, each strike uses the secondary's own chance. Server-authoritative when Sync config is On; recommended " +
               (recommended == 4f ? "4" : "1") + ", vanilla -1.";
    }
    /// <summary>
    /// The table is indexed by the WeaponCategory value, so the loop index is cast back to the
    /// category; null rows are skipped. The PvP entries are set to -2 and the scale and total come
    /// from the category defaults for goo.
    /// </summary>
    private static void ResetDualWieldEffectRows(bool goo)
    {
        for (var category = 0; category < DualWieldEffectTable.Length; category++)
        {
            var row = DualWieldEffectTable[category];
            if (row is null) continue;
            row.Scale.Value = DefaultDualWieldEffectChanceScale(goo);
            row.PvpScale.Value = -2f;
            // Only some rows carry a Total and PvpTotal pair, so both are null-checked before
            // being reset.
            if (row.Total is not null) row.Total.Value = DefaultSdwSecondaryEffectTotal((WeaponCategory)category, goo);
            if (row.PvpTotal is not null) row.PvpTotal.Value = -2f;
        }
    }
    /// <summary>
    /// Registers the same four entries per row that ResetDualWieldEffectRows writes, so a
    /// per-weapon feature reset covers exactly those entries.
    /// </summary>
    private static void AddDualWieldEffectRowsToFeatureResets()
    {
        for (var category = 0; category < DualWieldEffectTable.Length; category++)
        {
            var row = DualWieldEffectTable[category];
            if (row is null) continue;
            var key = (WeaponCategory)category;
            AddEntryToWeaponFeatureResets(row.Scale, key);
            AddEntryToWeaponFeatureResets(row.PvpScale, key);
            if (row.Total is not null) AddEntryToWeaponFeatureResets(row.Total, key);
            if (row.PvpTotal is not null) AddEntryToWeaponFeatureResets(row.PvpTotal, key);
        }
    }
    /// <summary>
    /// The category is first mapped through PublicFeatureCategory, so an entry for an internal
    /// category lands in the reset lists of its public category. The entry is added to every target
    /// keyed by that category whose feature (Item1) the entry belongs to, which means it can join
    /// several feature lists.
    /// </summary>
    private static void AddEntryToWeaponFeatureResets(ConfigEntryBase entry, WeaponCategory category)
    {
        category = PublicFeatureCategory(category);
        foreach (var target in WeaponFeatureResetTargets)
        {
            if (target.Key.Item2 != category
                || !EntryBelongsToWeapon(entry, category)
                || !EntryBelongsToWeaponFeature(entry, target.Key.Item1))
                continue;
            target.Value.Add(entry);
        }
    }
    /// <summary>
    /// Trims the name and matches it case-insensitively, so " Fire " and "FIRE" both resolve to the
    /// same index; -1 means the name is not an element.
    /// </summary>
    private static int ElementalDamageTypeIndex(string name)
        => Array.FindIndex(ElementalDamageTypeNames, type => type.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Accepts only a three-part path: root key, attack name, element name. The root key itself is
    /// checked by the caller.
    /// </summary>
    private static bool IsElementalDamageTypePath(string[] parts)
        => parts.Length == 3 && TryParsePhysicalDamageAttack(parts[1], out var attack) && ElementalDamageTypeIndex(parts[2]) >= 0;
    /// <summary>
    /// Returns false with an error message on the first duplicate or unusable attack; otherwise it
    /// writes one normalized split per attack that has at least one weight. Attacks with no weights
    /// get no entry, so they keep the weapon's own elements.
    /// </summary>
    private static bool TryParseElementalDamageTypes(FlatYamlDocument doc, Dictionary<PhysicalDamageAttack, ElementalDamageSplit> splits, out string error)
    {
        error = string.Empty;
        var weights = new Dictionary<PhysicalDamageAttack, float?[]>();
        foreach (var pair in doc.Values)
        {
            // Flat YAML keys join nesting levels with the unit separator, so "elementalDamageType
            // / Secondary / fire" becomes three parts.
            var parts = pair.Key.Split('\u001F');
            // Null values, other root keys, malformed paths and unparseable weights are skipped
            // silently rather than reported.
            if (pair.Value is null || !parts[0].Equals(ElementalDamageTypeYamlKey, StringComparison.OrdinalIgnoreCase) || !IsElementalDamageTypePath(parts) || !TryParsePhysicalDamageWeight(pair.Value, out var weight)) continue;
            // The path was already validated by IsElementalDamageTypePath, so this parse succeeds
            // and only re-reads the attack.
            TryParsePhysicalDamageAttack(parts[1], out var attack);
            var element = ElementalDamageTypeIndex(parts[2]);
            // One nullable slot per element name, created the first time an attack appears, so
            // "not given" stays distinguishable from an explicit 0.
            if (!weights.TryGetValue(attack, out var profile)) weights[attack] = profile = new float?[ElementalDamageTypeNames.Length];
            // Because names are trimmed and case-insensitive, "fire" and "Fire" under the same
            // attack map to one slot and trigger this duplicate error.
            if (profile![element].HasValue)
            {
                error = "elementalDamageType." + PhysicalDamageAttackName(attack) + "." + ElementalDamageTypeNames[element] + " is set twice";
                return false;
            }
            profile[element] = weight;
        }
        foreach (var attackWeights in weights)
        {
            // Indices 0 to 4 are read as fire, frost, lightning, poison and spirit, so
            // ElementalDamageTypeNames must list the elements in that order; missing elements
            // count 0.
            var fire = attackWeights.Value[0] ?? 0f;
            var frost = attackWeights.Value[1] ?? 0f;
            var lightning = attackWeights.Value[2] ?? 0f;
            var poison = attackWeights.Value[3] ?? 0f;
            var spirit = attackWeights.Value[4] ?? 0f;
            var totalWeight = fire + frost + lightning + poison + spirit;
            // For example, Primary 1 with only "frost: 0" sums to 0, and that cannot be
            // normalized.
            if (totalWeight <= 0f)
            {
                error = "elementalDamageType." + PhysicalDamageAttackName(attackWeights.Key) + ": the weights add up to 0; give an element a weight above 0, or set them all to null to keep the weapon's own elements";
                return false;
            }
            // Guards against sums that overflow to infinity, such as two weights near
            // float.MaxValue.
            if (!IsFiniteProfileFloat(totalWeight))
            {
                error = "elementalDamageType." + PhysicalDamageAttackName(attackWeights.Key) + ": the weights are too large; use smaller numbers (they are relative)";
                return false;
            }
            // Each weight is divided by the sum so the fractions add up to 1; for example, fire 1
            // and lightning 1 give a total of 2 and a split of 0.5 fire and 0.5 lightning, with
            // the rest at 0.
            splits[attackWeights.Key] = new ElementalDamageSplit(fire / totalWeight, frost / totalWeight, lightning / totalWeight, poison / totalWeight, spirit / totalWeight);
        }
        return true;
    }
    /// <summary>
    /// Keeps the elemental total and redistributes it. For example, fire 10 and lightning 30 with a
    /// frost-only split become frost 40 and every other element 0. Physical damage fields are
    /// untouched.
    /// </summary>
    private static void SplitElementalDamage(ref HitData.DamageTypes damage, ElementalDamageSplit split)
    {
        // Any negative element leaves the whole damage as it is, so that value is never blended
        // into the total.
        if (damage.m_fire < 0f || damage.m_frost < 0f || damage.m_lightning < 0f || damage.m_poison < 0f || damage.m_spirit < 0f) return;
        var total = damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        // Nothing to move when there is no elemental damage, and a non-finite total would spread
        // NaN or infinity into every element.
        if (total <= 0f || !IsFiniteProfileFloat(total)) return;
        damage.m_fire = total * split.Fire;
        damage.m_frost = total * split.Frost;
        damage.m_lightning = total * split.Lightning;
        damage.m_poison = total * split.Poison;
        damage.m_spirit = total * split.Spirit;
    }
    /// <summary>
    /// Harmony postfix on the item's damage result. A tooltip override takes priority over attack
    /// context; otherwise it only acts when the attack currently hitting is wielding this very
    /// item, so ammunition and other items keep their damage.
    /// </summary>
    public static void ItemDataGetDamageElementalPostfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        // Set only for the duration of GetTooltipElementalSplitDamage; the return stops tooltip
        // damage from also picking up an attack split.
        if (TooltipElementalSplitItem is not null && ReferenceEquals(TooltipElementalSplitItem, __instance))
        {
            SplitElementalDamage(ref __result, TooltipElementalSplit);
            return;
        }
        var stack = CurrentAttackHitContexts;
        // Outside a hit in progress there is no context, and the item's damage stays as Valheim
        // computed it.
        if (stack is null || stack.Count == 0) return;
        var state = stack.Peek();
        if (state.AttackInstance is not Attack attack || !ReferenceEquals(attack.GetWeapon(), __instance)
            || !TryGetAttackElementalSplit(attack, __instance, in state, out var split, out var damageTypeKey, out var prefab))
            return;
        // Fast path when this debug event is not being logged; the branch below does the same
        // split and also records each element's value before and after it.
        if (!ShouldLogDebug("Damage", "elemental-types", .5f))
        {
            SplitElementalDamage(ref __result, split);
            return;
        }
        var before = __result;
        SplitElementalDamage(ref __result, split);
        WriteDebugEvent("Damage", string.Format(
            "Elemental damage types for {0} {1}: fire {2:0.#} -> {3:0.#}, frost {4:0.#} -> {5:0.#}, lightning {6:0.#} -> {7:0.#}, poison {8:0.#} -> {9:0.#}, spirit {10:0.#} -> {11:0.#}.",
            new object[] { prefab, PhysicalDamageAttackName(damageTypeKey), before.m_fire, __result.m_fire, before.m_frost, __result.m_frost,
                before.m_lightning, __result.m_lightning, before.m_poison, __result.m_poison, before.m_spirit, __result.m_spirit }));
    }
    /// <summary>
    /// Fails without a split unless the attacker follows player combat rules, weapon modifiers are
    /// active, the weapon has a non-ignored profile with at least one elemental split, and the
    /// Damage feature is on for the context's category. The out values are set first, so an early
    /// false reports Primary 1 and an empty prefab name.
    /// </summary>
    private static bool TryGetAttackElementalSplit(Attack attack, ItemDrop.ItemData weapon, in AttackRuntimeState context, out ElementalDamageSplit split, out PhysicalDamageAttack key, out string prefab)
    {
        split = default;
        key = PhysicalDamageAttack.Primary1;
        prefab = string.Empty;
        if (!UsesPlayerCombatRules(AttackCharacterRef(attack)) || !WeaponModifiersActive
            || !TryGetActiveWeaponProfile(weapon, out var profile) || profile.IgnoreWeapon || profile.ElementalDamageTypes.Count == 0
            || !IsWeaponFeatureEnabled(context.Category, ModFeature.Damage)) return false;
        // The attack slot comes from the attack, the category and the role, and the role is passed
        // on again when the split is looked up.
        key = ResolveDamageTypeAttack(attack, context.Category, context.Role);
        prefab = profile.PrefabName;
        return TryGetDamageTypeSplit(profile.ElementalDamageTypes, key, out split, context.Role);
    }
    /// <summary>
    /// The tooltip always shows the Primary 1 split and skips the combat-rule and feature checks
    /// used during real hits.
    /// </summary>
    private static bool TryGetTooltipElementalDamageSplit(ItemDrop.ItemData item, out ElementalDamageSplit split)
    {
        split = default;
        return TryGetActiveWeaponProfile(item, out var profile) && !profile.IgnoreWeapon
            && profile.ElementalDamageTypes.TryGetValue(PhysicalDamageAttack.Primary1, out split);
    }
    /// <summary>
    /// Sets the static override so the damage postfix applies this split to the GetDamage call
    /// below. The previous values are restored in finally, so nested calls and exceptions leave the
    /// outer override intact.
    /// </summary>
    private static HitData.DamageTypes GetTooltipElementalSplitDamage(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ElementalDamageSplit split)
    {
        var previousItem = TooltipElementalSplitItem;
        var previousSplit = TooltipElementalSplit;
        TooltipElementalSplitItem = item;
        TooltipElementalSplit = split;
        try { return item.GetDamage(qualityLevel, worldLevel); }
        finally
        {
            TooltipElementalSplitItem = previousItem;
            TooltipElementalSplit = previousSplit;
        }
    }
    /// <summary>
    /// A weapon counts as elemental if either its base damage or its per-level damage has any
    /// elemental amount, so one with elemental damage only from upgrades still qualifies.
    /// </summary>
    private static bool HasOwnElementalDamage(ItemDrop.ItemData item)
    {
        var damage = item.m_shared.m_damages;
        var perLevel = item.m_shared.m_damagesPerLevel;
        return damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit > 0f
            || perLevel.m_fire + perLevel.m_frost + perLevel.m_lightning + perLevel.m_poison + perLevel.m_spirit > 0f;
    }
    /// <summary>
    /// Writes a commented YAML example with the attack and element names, adding a warning line
    /// when the item is known and has no elemental damage for a split to move.
    /// </summary>
    private static void AppendElementalDamageTypeExample(StringBuilder sb, ItemDrop.ItemData item)
    {
        sb.AppendLine("# elementalDamageType: weights that split an attack's elemental damage (fire + frost + lightning + poison + spirit) between those elements.");
        sb.AppendLine("# They are relative (1 and 1 make 50/50); an element an attack leaves out counts 0; an attack left out keeps the weapon's own elements (a roll attack left out uses its played swing's).");
        sb.AppendLine("# Only the weapon's own elemental damage moves: arrows, bolts and other mods' added damage keep theirs, and physical damage stays physical.");
        sb.AppendLine("# Attacks: " + string.Join(", ", PhysicalDamageAttackNames.Select(pair => pair.Item2)) + ". Elements: " + string.Join(", ", ElementalDamageTypeNames) + ".");
        // The note is skipped when item or its shared data is null, because there is nothing to
        // inspect.
        if (item?.m_shared is not null && !HasOwnElementalDamage(item))
            sb.AppendLine("# This weapon deals no elemental damage of its own, so this block changes nothing on it.");
        sb.AppendLine("# elementalDamageType:");
        sb.AppendLine("#   Primary 1:");
        sb.AppendLine("#     frost: 1");
        sb.AppendLine("#   Secondary:");
        sb.AppendLine("#     fire: 1");
        sb.AppendLine("#     lightning: 1");
        sb.AppendLine();
    }
    /// <summary>
    /// Creates one editor field for each attack and element pair, so the group holds the number of
    /// attacks times the five element names.
    /// </summary>
    private static YamlEditorGroup BuildElementalDamageTypeEditorGroup()
    {
        var group = new YamlEditorGroup
        {
            Id = ElementalDamageTypeYamlKey,
            Title = "Elemental damage type",
            Kind = YamlEditorGroupKind.ElementalDamage
        };
        foreach (var pair in PhysicalDamageAttackNames)
            foreach (var element in ElementalDamageTypeNames)
                group.Fields.Add(DamageTypeEditorField(ElementalDamageTypeYamlKey, pair.Item1, pair.Item2, element,
                    "Weight of this element in the attack's elemental damage (fire + frost + lightning + poison + spirit). " +
                    "Weights are relative: 1 and 1 make 50/50. Once an attack has any weight, its other elements count 0; an attack with none keeps the weapon's own elements, and a roll attack with none uses its played swing's. " +
                    "Arrows, bolts and other mods' damage keep their elements. As in Valheim, fire, poison and spirit hurt over time, frost slows, lightning adds stagger and players take no spirit damage. " +
                    "Applies with Use YAML profiles and the weapon type's Apply GCO damage On. The tooltip follows Primary 1."));
        return group;
    }
    /// <summary>
    /// The assignment stores whether the Attack time field resolved and returns that same result.
    /// </summary>
    private static bool ResolveEmoteCancelingMembers()
        => EmoteCancelingAvailable = TryResolveFeature("Block emote canceling", () =>
        {
            AttackTimeRef = NativeMemberLookup.FieldRef<Attack, float>("m_time");
        });
    private void BindEmoteCancelingConfig()
        => BlockEmoteCanceling = BindConfig("Animation", nameof(BlockEmoteCanceling), true,
            "Stops emotes from ending any action. Valheim lets an emote cut a dodge roll or a starting attack. On refuses an emote from an attack's start " +
            "to its end, during a roll or stagger, while eating, interacting, drawing a weapon or starting a Guardian Power, while guarding and " +
            "in the air, and drops a queued emote when a roll, attack or stagger begins. Any input still ends an emote. Applies in PvE and PvP, " +
            "to vanilla Vikings and with Enable mod Off. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
    /// <summary>
    /// All three must hold: the member lookup succeeded, the mod is running, and the setting exists
    /// and is On.
    /// </summary>
    private static bool EmoteCancelingBlocked => EmoteCancelingAvailable && GcoRunning
        && BlockEmoteCanceling is not null && BlockEmoteCanceling.Value;
    /// <summary>
    /// Harmony prefix: returning false skips Valheim's StartEmote, and __result false reports the
    /// emote as not started. Returning true lets the original run.
    /// </summary>
    public static bool PlayerStartEmotePrefix(Player __instance, ref bool __result)
    {
        if (!EmoteCancelingBlocked || __instance == null) return true;
        // A null action means the player is doing nothing that blocks emotes.
        var action = GetEmoteBlockingAction(__instance);
        if (action is null) return true;
        __result = false;
        if (ShouldLogDebug("Movement", "emote-refused", 0.5f))
            WriteDebugEvent("Movement", SafeName(__instance) + ": emote refused during a " + action + " (Block emote canceling).");
        return false;
    }
    // Backstop for an emote queued a frame earlier: if a roll, attack or stagger begins with an
    // emote's trigger still loaded, clear the trigger so the animator cannot cut to the emote afterwards.
    private static void DropQueuedEmote(ZSyncAnimation zanim)
    {
        // Only acts on animations belonging to a Player.
        if (!EmoteCancelingBlocked || !zanim.TryGetComponent<Player>(out _)) return;
        var animator = ZSyncAnimationAnimatorRef(zanim);
        if (animator == null) return;
        // The trigger list is cached only once it is non-empty, so an animator without emote
        // triggers is scanned again on the next call.
        var triggers = _oneShotEmoteTriggers ?? GetOneShotEmoteTriggers(animator);
        if (_oneShotEmoteTriggers is null && triggers.Length > 0) _oneShotEmoteTriggers = triggers;
        foreach (var trigger in triggers) animator.ResetTrigger(trigger);
    }
    /// <summary>
    /// Collects the animator's trigger hashes and keeps the "emote_&lt;lowercase name&gt;" hash of
    /// each emote except None that is one-shot and exists as a trigger.
    /// </summary>
    private static int[] GetOneShotEmoteTriggers(Animator animator)
    {
        var triggers = new HashSet<int>();
        foreach (var parameter in animator.parameters)
            if (parameter.type == AnimatorControllerParameterType.Trigger) triggers.Add(parameter.nameHash);
        var hashes = new List<int>();
        foreach (Emotes emote in Enum.GetValues(typeof(Emotes)))
        {
            if (emote == Emotes.None) continue;
            // An emote without the Emote attribute gives null, which is not false, so it is kept
            // as one-shot.
            if (typeof(Emotes).GetField(emote.ToString())?.GetCustomAttribute<Emote>()?.OneShot == false) continue;
            var hash = Animator.StringToHash("emote_" + emote.ToString().ToLower());
            if (triggers.Contains(hash)) hashes.Add(hash);
        }
        return hashes.ToArray();
    }
    /// <summary>
    /// Tuning needs both the queue and movement hooks and the timer shape to be ready.
    /// </summary>
    private static bool EquipmentActionTuningReady => EquipmentActionHooksReady && EquipmentActionTimerShapeReady;
    /// <summary>
    /// Only recommended hand movement gives -1 (remove equip slowdown); armor movement and every
    /// speed default to 1, and a vanilla reset returns 1 for all of them.
    /// </summary>
    private static float DefaultEquipmentActionValue(bool recommended, bool movement, bool armor)
        => recommended && movement && !armor ? -1f : 1f;
    /// <summary>
    /// Movement entries accept -1 to 10 so the negative sentinel is allowed; speed entries start at
    /// 0.05 so an action can never stall.
    /// </summary>
    private BepInEx.Configuration.ConfigEntry<float> BindEquipmentActionValue(string key, string subject, bool movement, bool armor)
    {
        var effect = movement
            ? "1 keeps Valheim's equip slowdown; 0 stops input movement; positive values multiply that slowed speed. -1 (or any negative value) removes only equip slowdown, keeping normal walking, running, crouching and other speed modifiers."
            : "Completion-speed multiplier: 1 keeps normal duration; 2 finishes twice as fast. Queue pauses, reloads and run stamina costs stay unchanged.";
        // Keys starting with "MainHand" get the two-handed note; every other non-armor key gets
        // the off-hand note.
        var scope = armor ? " Includes capes and accessories." : key.StartsWith("MainHand", StringComparison.Ordinal)
            ? " Includes two-handed weapons and bows." : " Includes shields and SDW's second weapon.";
        return BindConfig(EquipmentActionSection, key, DefaultEquipmentActionValue(true, movement, armor), subject + ". " + effect + scope +
            " Running still requires the existing equip/unequip while running permission. Ignored weapons, including shovels, are excluded. " +
            "Not set by weapon YAML. Server-authoritative when Sync config is On; recommended " + (movement && !armor ? "-1" : "1") + ", vanilla 1.",
            new AcceptableValueRange<float>(movement ? -1f : .05f, 10f));
    }
    private void BindEquipmentActionControls()
    {
        MainHandEquipMovement = BindEquipmentActionValue("MainHandEquipMovementMultiplier", "Movement while equipping main hand", true, false);
        MainHandEquipSpeed = BindEquipmentActionValue("MainHandEquipSpeedMultiplier", "Main-hand equip speed", false, false);
        MainHandUnequipMovement = BindEquipmentActionValue("MainHandUnequipMovementMultiplier", "Movement while unequipping main hand", true, false);
        MainHandUnequipSpeed = BindEquipmentActionValue("MainHandUnequipSpeedMultiplier", "Main-hand unequip speed", false, false);
        OffHandEquipMovement = BindEquipmentActionValue("OffHandEquipMovementMultiplier", "Movement while equipping off hand", true, false);
        OffHandEquipSpeed = BindEquipmentActionValue("OffHandEquipSpeedMultiplier", "Off-hand equip speed", false, false);
        OffHandUnequipMovement = BindEquipmentActionValue("OffHandUnequipMovementMultiplier", "Movement while unequipping off hand", true, false);
        OffHandUnequipSpeed = BindEquipmentActionValue("OffHandUnequipSpeedMultiplier", "Off-hand unequip speed", false, false);
        ArmorEquipMovement = BindEquipmentActionValue("ArmorEquipMovementMultiplier", "Movement while equipping armor", true, true);
        ArmorEquipSpeed = BindEquipmentActionValue("ArmorEquipSpeedMultiplier", "Armor equip speed", false, true);
        ArmorUnequipMovement = BindEquipmentActionValue("ArmorUnequipMovementMultiplier", "Movement while unequipping armor", true, true);
        ArmorUnequipSpeed = BindEquipmentActionValue("ArmorUnequipSpeedMultiplier", "Armor unequip speed", false, true);
    }
    private static void ResetEquipmentActionControls(bool recommended)
    {
        // With recommended false every entry becomes 1; with true only hand movement becomes -1.
        MainHandEquipMovement.Value = MainHandUnequipMovement.Value = OffHandEquipMovement.Value = OffHandUnequipMovement.Value = DefaultEquipmentActionValue(recommended, true, false);
        ArmorEquipMovement.Value = ArmorUnequipMovement.Value = DefaultEquipmentActionValue(recommended, true, true);
        MainHandEquipSpeed.Value = MainHandUnequipSpeed.Value = OffHandEquipSpeed.Value = OffHandUnequipSpeed.Value = ArmorEquipSpeed.Value = ArmorUnequipSpeed.Value = DefaultEquipmentActionValue(recommended, false, false);
    }
    /// <summary>
    /// Compares by reference against the twelve bound entries.
    /// </summary>
    private static bool IsEquipmentActionSetting(ConfigEntryBase entry)
        => ReferenceEquals(entry, MainHandEquipMovement) || ReferenceEquals(entry, MainHandUnequipMovement)
            || ReferenceEquals(entry, OffHandEquipMovement) || ReferenceEquals(entry, OffHandUnequipMovement)
            || ReferenceEquals(entry, ArmorEquipMovement) || ReferenceEquals(entry, ArmorUnequipMovement)
            || ReferenceEquals(entry, MainHandEquipSpeed) || ReferenceEquals(entry, MainHandUnequipSpeed)
            || ReferenceEquals(entry, OffHandEquipSpeed) || ReferenceEquals(entry, OffHandUnequipSpeed)
            || ReferenceEquals(entry, ArmorEquipSpeed) || ReferenceEquals(entry, ArmorUnequipSpeed);
    /// <summary>
    /// Both ready flags are cleared first, so a failed or skipped patch leaves tuning off. The SDW
    /// exclusion list is read by reflection from a static field; when it is missing, one-handed
    /// equips fall back to main-hand controls.
    /// </summary>
    private void PatchEquipmentActionTuning()
    {
        EquipmentActionHooksReady = false;
        EquipmentActionTimerShapeReady = false;
        EquipmentSdwExclusions = SdwCompatible && SdwPluginType is not null
            ? AccessTools.Field(SdwPluginType, "DualWieldExclusion")?.GetValue(null) as List<string>
            : null;
        if (SdwCompatible && EquipmentSdwExclusions is null)
            RecordNativePatchFailure("Equip/unequip tuning: SDW's hand-assignment exclusion list was not found; new one-handed equips use main-hand controls. Actual equipment behavior is unchanged.",
                BepInEx.Logging.LogLevel.Warning);
        // Without equip-while-running support neither hook is installed and the hooks stay not
        // ready.
        if (!EquipWhileRunningAvailable) return;
        var actionSucceeded = PatchExactMethod(typeof(Player), "UpdateActionQueue", new[] { typeof(float) },
            transpiler: nameof(PlayerEquipmentActionTimeTranspiler));
        var movementSucceeded = PatchExactMethod(typeof(Humanoid), "GetAttackSpeedFactorMovement", Type.EmptyTypes,
            postfix: nameof(HumanoidEquipmentMovementPostfix));
        EquipmentActionHooksReady = actionSucceeded && movementSucceeded;
    }
    /// <summary>
    /// Maps an equip or unequip action to the hand or armor controls that govern it. Ignored items,
    /// items without shared data and other action types return None.
    /// </summary>
    private static EquipmentActionSlot GetEquipmentActionSlot(Player player, Player.MinorActionData action)
    {
        var item = action.m_item;
        if (item?.m_shared is null || IsWeaponIgnored(item) || action.m_type != Player.MinorActionData.ActionType.Equip && action.m_type != Player.MinorActionData.ActionType.Unequip)
            return EquipmentActionSlot.None;
        switch (item.m_shared.m_itemType)
        {
        case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
        case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Shoulder: case ItemDrop.ItemData.ItemType.Utility:
        case (ItemDrop.ItemData.ItemType)CategoryCount:
            return EquipmentActionSlot.Armor;
        case ItemDrop.ItemData.ItemType.Shield:
            return EquipmentActionSlot.OffHand;
        case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
        case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Attach_Atgeir: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            return EquipmentActionSlot.MainHand;
        // For unequip, the item is off-hand only if it is the current left item. For equip,
        // anything goes main-hand unless a one-handed weapon is already in the right hand.
        case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Torch:
            var leftItem = HumanoidLeftItemRef(player);
            if (action.m_type == Player.MinorActionData.ActionType.Unequip)
                return ReferenceEquals(leftItem, item) ? EquipmentActionSlot.OffHand : EquipmentActionSlot.MainHand;
            var rightItem = HumanoidRightItemRef(player);
            if (rightItem?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return EquipmentActionSlot.MainHand;
            // With a one-handed weapon in the right hand, a torch goes off-hand only when the left
            // hand is empty.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return leftItem is not null ? EquipmentActionSlot.MainHand : EquipmentActionSlot.OffHand;
            // A second one-handed weapon counts as off-hand only when it shares the right weapon's
            // skill, is not a spear, has a drop prefab, and that prefab is not on SDW's exclusion
            // list. For example, a second non-excluded sword goes off-hand, while a sword next to
            // an axe goes main-hand.
            return EquipmentSdwExclusions is not null && rightItem.m_shared.m_skillType == item.m_shared.m_skillType && item.m_shared.m_skillType != Skills.SkillType.Spears && item.m_dropPrefab != null && !EquipmentSdwExclusions.Contains(item.m_dropPrefab.name) ? EquipmentActionSlot.OffHand : EquipmentActionSlot.MainHand;
        default: return EquipmentActionSlot.None;
        }
    }
    /// <summary>
    /// The slot picks the group, then movement versus speed, then equip versus unequip; the None
    /// slot gives null.
    /// </summary>
    private static ConfigEntry<float>? EquipmentActionEntry(EquipmentActionState state, bool movement)
    {
        var equip = state.Action.m_type == Player.MinorActionData.ActionType.Equip;
        return state.Slot switch
        {
            EquipmentActionSlot.MainHand => movement ? equip ? MainHandEquipMovement : MainHandUnequipMovement : equip ? MainHandEquipSpeed : MainHandUnequipSpeed,
            EquipmentActionSlot.OffHand => movement ? equip ? OffHandEquipMovement : OffHandUnequipMovement : equip ? OffHandEquipSpeed : OffHandUnequipSpeed,
            EquipmentActionSlot.Armor => movement ? equip ? ArmorEquipMovement : ArmorUnequipMovement : equip ? ArmorEquipSpeed : ArmorUnequipSpeed,
            _ => null
        };
    }
    /// <summary>
    /// A null entry or a NaN or infinite value reads as 1. Any negative movement value becomes the
    /// -1 sentinel. Everything else is clamped: movement to 0 to 10, speed to 0.05 to 10, so speed
    /// 20 reads as 10 and 0.01 as 0.05.
    /// </summary>
    private static float ReadEquipmentActionValue(ConfigEntry<float>? entry, bool movement)
    {
        var value = entry?.Value ?? 1f;
        if (float.IsNaN(value) || float.IsInfinity(value)) return 1f;
        if (movement && value < 0f) return -1f;
        return Math.Max(movement ? 0f : .05f, Math.Min(10f, value));
    }
    /// <summary>
    /// Returns the per-frame timer step for the current action scaled by its speed multiplier; for
    /// example, dt 0.02 at speed 2 gives 0.04, so the action finishes in half the time.
    /// </summary>
    private static float EquipmentActionDelta(float dt, Player.MinorActionData action, Player player)
    {
        if (!EquipmentActionTuningReady || !ModActive) return dt;
        // The slot is cached per player and recomputed when the queued action object changes.
        if (!EquipmentActionStates.TryGetValue(player, out var state) || !ReferenceEquals(state.Action, action))
        {
            state = new EquipmentActionState { Action = action, Slot = GetEquipmentActionSlot(player, action) };
            if (state.Slot == EquipmentActionSlot.None)
            {
                // Actions that do not map to a slot drop the player's state and run at normal
                // speed.
                EquipmentActionStates.Remove(player);
                return dt;
            }
            EquipmentActionStates[player] = state;
        }
        // Checked again because a cached state can outlive the item's ignored status; ignored
        // items always run at normal speed.
        if (IsWeaponIgnored(action.m_item)) return dt;
        return dt * ReadEquipmentActionValue(EquipmentActionEntry(state, false), false);
    }
}
