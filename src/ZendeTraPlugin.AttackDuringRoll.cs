/*
 * Binds the settings that decide when an attack may cut into roll recovery, and reads them while
 * the game runs. Binding builds four kinds of rows: per-slot delay rows, per-slot permission rows,
 * dedicated roll-attack snap rows, and a bow action window. Each row is kept in arrays indexed by
 * category and slot, and registered in identity, preset and reset collections. BindRollActionRows
 * must run before BindRollAttackPermissions, because the permission binder mirrors the delay rows
 * it finds. At runtime, static fields hold roll input state. NoteRollAttackTrigger and
 * NoteRollAttackPress update them, and IsRollAttackStart and PrepareBowRollActionWindow consume
 * them.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
/// <summary>
/// Only melee categories get delay rows here, one per configurable attack role that has an
/// animation speed entry, written in that entry's section. Categories in RollAttackConfigs also get
/// a Roll-slot delay row and a snap row. The bow window is bound last, and a final pass files every
/// registered row under matching feature reset targets.
/// </summary>
private void BindRollActionRows()
{
    foreach (KeyValuePair<WeaponCategory, CategoryConfig> entry in CategoryConfigs)
    {
        if (!IsMeleeWeaponCategory(entry.Key)) continue;
        foreach (AttackRole role in ConfigurableAttackRoles)
        {
            ConfigEntry<float> speed = entry.Value.AttackAnimationSpeedMultiplier.Get(role).Entry;
            // A role with no speed entry gets no delay row, so ReadRollActionDelay later falls
            // back to the category default for that slot.
            if (speed == null) continue;
            RollDelaySlot slot = RollDelaySlotOf(role);
            ConfigEntry<float> row = BindRollActionDelayRow(entry.Key, slot, speed.Definition.Section, RoleConfigKeyPrefix(entry.Key, role) + "RollActionDelaySeconds", "Delay after roll i-frames before this ordinary attack may cut recovery. A dedicated roll attack uses its own start delay. Seconds at Dodge animation speed 1, scaled with the roll; 0 allows the first eligible step. Requires Allow attack during roll, Attack cancels roll recovery and Apply GCO attack animation. Can be set per weapon in YAML.");
            // Rows for roles that are not vanilla attack roles are also tracked in
            // ModdedSlotConfigEntries.
            if (!IsVanillaAttackRole(entry.Key, role)) ModdedSlotConfigEntries.Add(row);
        }
        if (RollAttackConfigs.TryGetValue(entry.Key, out RollAttackConfig roll))
        {
            BindRollActionDelayRow(entry.Key, RollDelaySlot.Roll, roll.Enabled.Definition.Section, "RollAttackStartDelaySeconds",
                "Delay after roll i-frames before this dedicated roll attack may start. Takes priority over the ordinary delay of Attack used. Measured in seconds at Dodge animation speed 1; the roll's animation speed scales it. 0 allows the first step after invincibility. Requires Attack cancels roll recovery; otherwise the attack waits for the roll's end. Can be set per weapon in YAML. The vanilla ruleset disables roll attacks.");
            ConfigEntry<bool> snap = BindConfig(roll.Enabled.Definition.Section, "RollAttackSnapToLookDirection", DefaultRollAttackSnap(entry.Key),
                "Instantly faces the attack direction when this dedicated roll attack starts, as a native combo opener does. Off preserves your facing at the start; the roll attack's turn rate then controls turning. Ordinary attacks started during a roll never snap. Can be set per weapon in YAML. Server-authoritative when Sync config is On; recommended On only for one-handed swords and clubs/maces, vanilla On with roll attacks disabled.");
            // Indexed by the category's integer value; SuppressRollAttackStartSnap reads this
            // array and uses DefaultRollAttackSnap when the slot is empty.
            RollAttackSnapRows[(int)entry.Key] = snap;
            // The snap row is registered under the Roll slot. ApplyRollActionPresetValues tells it
            // apart from delay rows only by its bool setting type.
            RollActionRowIdentity.Add(snap, (entry.Key, RollDelaySlot.Roll));
        }
    }
    // The bow window is not stored in RollActionDelayRows. GetRollRecoveryAttackDelay reads it
    // directly for primary bow actions.
    BowRollActionWindowSeconds = BindConfig("Bows - Ranged", "RollActionWindowSeconds", DefaultRollActionDelaySeconds(WeaponCategory.Bow, RollDelaySlot.Primary1),
        "Opens bow actions this many seconds after roll i-frames: you may begin drawing or release a charged shot before recovery ends. Measured at Dodge animation speed 1; the roll's animation speed scales it. An existing draw continues earlier only when Continue charging while rolling allows it. Requires Allow attack during roll, Attack cancels roll recovery and Apply GCO attack animation for bows. Can be set per weapon in YAML. Server-authoritative when Sync config is On; recommended and vanilla 0.3, with recovery canceling disabled in vanilla.",
        new AcceptableValueRange<float>(0f, 1f));
    // Registered with Primary1, so its preset value comes from DefaultRollActionDelaySeconds(Bow,
    // Primary1), the same default it was bound with.
    RollActionRowIdentity.Add(BowRollActionWindowSeconds, (WeaponCategory.Bow, RollDelaySlot.Primary1));
    // Runs after every row, including the bow window, is registered. A row joins a reset target
    // when the target's weapon is the row category's public feature category and the row belongs
    // to that feature.
    foreach (KeyValuePair<ConfigEntryBase, (WeaponCategory Category, RollDelaySlot Role)> row in RollActionRowIdentity)
        foreach (KeyValuePair<(ModFeature Feature, WeaponCategory Weapon), HashSet<ConfigEntryBase>> otherResetTarget in WeaponFeatureResetTargets)
            if (otherResetTarget.Key.Weapon == PublicFeatureCategory(row.Value.Category) && EntryBelongsToWeaponFeature(row.Key, otherResetTarget.Key.Feature))
                otherResetTarget.Value.Add(row.Key);
}

/// <summary>
/// The default appended to the description uses the "0.##" invariant format, so 0.3 prints as "0.3"
/// and 0.25 as "0.25". The category's six-slot array is created on first use and filled at the
/// slot's byte index, so slot values must stay below 6.
/// </summary>
private ConfigEntry<float> BindRollActionDelayRow(WeaponCategory category, RollDelaySlot slot, string section, string key, string description)
{
    float defaultValue = DefaultRollActionDelaySeconds(category, slot);
    description += " Recommended and vanilla " + defaultValue.ToString("0.##", CultureInfo.InvariantCulture) + " s; recovery canceling is Off in vanilla. Server-authoritative when Sync config is On.";
    ConfigEntry<float> entry = BindConfig(section, key, defaultValue, description, new AcceptableValueRange<float>(0f, 1f));
    (RollActionDelayRows[(int)category] ??= new ConfigEntry<float>[6])[(byte)slot] = entry;
    RollActionRowIdentity.Add(entry, (category, slot));
    return entry;
}

/// <summary>
/// Bool rows, which are the snap rows, become true under the vanilla preset and the category's snap
/// default otherwise. Float rows always take their default delay, whichever preset is chosen. While
/// staging is active, values go to StagedPresetValues instead of the live entries.
/// </summary>
private static void ApplyRollActionPresetValues(bool vanilla)
{
    foreach (KeyValuePair<ConfigEntryBase, (WeaponCategory Category, RollDelaySlot Role)> row in RollActionRowIdentity)
    {
        object value = row.Key.SettingType == typeof(bool)
            ? vanilla || DefaultRollAttackSnap(row.Value.Category)
            : DefaultRollActionDelaySeconds(row.Value.Category, row.Value.Role);
        if (PresetValueStagingActive)
            StagedPresetValues[row.Key] = value;
        else
            row.Key.BoxedValue = value;
    }
}

/// <summary>
/// A missing row gives the default. NaN or infinite values also give the default, and other values
/// are clamped to 0 to 1, so 1.5 reads as 1 and -0.2 reads as 0.
/// </summary>
private static float ReadRollActionDelay(ConfigEntry<float> row, WeaponCategory category, RollDelaySlot slot)
{
    float value = row?.Value ?? DefaultRollActionDelaySeconds(category, slot);
    return float.IsNaN(value) || float.IsInfinity(value) ? DefaultRollActionDelaySeconds(category, slot) : Mathf.Clamp(value, 0f, 1f);
}

/// <summary>
/// Returns the category whose settings apply, and outputs the attack template that will actually
/// play. A primary spear attack in the alternate moveset uses the atgeir template and SpearAlt.
/// With the sledge alternate moveset, a primary attack uses the two-handed axe template, and a
/// secondary attack keeps its own template; both report SledgeAlt. If no axe template is available,
/// a primary attack falls through to plain Sledge.
/// </summary>
private static WeaponCategory GetRollStartCategory(Humanoid player, ItemDrop.ItemData weapon, bool secondary, out Attack template)
{
    WeaponCategory category = ClassifyWeaponForAttackContext(player, weapon);
    template = weapon?.m_shared == null ? null : (secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack);
    if (!secondary && category == WeaponCategory.Spear && IsSpearAlternateMovesetActive(player, weapon) && TryGetAtgeirPrimaryAttackTemplate(out Attack atgeir) && atgeir != null)
    {
        template = atgeir;
        return WeaponCategory.SpearAlt;
    }
    if (category == WeaponCategory.Sledge && IsSledgeAlternateMovesetActiveForWeapon(weapon))
    {
        if (!secondary && TryGetTwoHandedAxePrimaryAttackTemplate(out Attack axe) && axe != null)
        {
            template = axe;
            return WeaponCategory.SledgeAlt;
        }
        if (secondary) return WeaponCategory.SledgeAlt;
    }
    return category;
}

/// <summary>
/// Any failed gate means no dedicated roll attack: no roll opportunity, globals or category
/// disabled, swimming, an active profile swap, no config, or no primary template. A Secondary
/// choice also needs a secondary attack with a non-empty animation. Chain level 0 always qualifies.
/// Otherwise the primary must have more chain levels than the index, so level 2 needs at least 3.
/// </summary>
private static bool WillUseDedicatedRollAttack(Humanoid player, ItemDrop.ItemData weapon, WeaponCategory category, Attack primary)
{
    if (!HasCombatRollAttackOpportunity(player) || RollAttackGlobals?.Enabled.Value == false ||
        PlayerIsSwimming(player) || IsWeaponProfileAttackSwapActive(player) ||
        !TryGetRollAttackConfig(category, out RollAttackConfig config) || !config.Enabled.Value || primary == null)
        return false;

    RunningAttackUsed used = NormalizeRollAttackUsed(category, config.UsedAttack.Value);
    if (used == RunningAttackUsed.Secondary)
        return weapon?.m_shared?.m_secondaryAttack != null && !string.IsNullOrEmpty(weapon.m_shared.m_secondaryAttack.m_attackAnimation);
    int chainLevel = RunningAttackUsedToChainLevel(used);
    return chainLevel == 0 || primary.m_attackChainLevels > chainLevel;
}

/// <summary>
/// Delay is chosen in this priority: staff row, bow window for primary, dedicated roll slot, then
/// the Secondary or Primary1 slot. Every primary chain step shares the Primary1 slot. The profile
/// scope lasts until the method returns, so every read uses the weapon's profile values.
/// </summary>
private static float GetRollRecoveryAttackDelay(Humanoid player, bool secondary)
{
    ItemDrop.ItemData weapon = player.GetCurrentWeapon();
    using WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(GetWeaponProfileAttackItem(weapon, player));
    WeaponCategory category = GetRollStartCategory(player, weapon, secondary, out Attack primary);
    // Staff rows are keyed by prefab name and hold a single delay, so primary and secondary staff
    // actions both read it.
    if (category == WeaponCategory.Magic && TryGetStaffConfig(weapon, out StaffConfig staff) && StaffRollActionRows.TryGetValue(staff.PrefabName, out (ConfigEntry<bool> Permission, ConfigEntry<float> Delay) staffRow))
        return ReadRollActionDelay(staffRow.Delay, category, RollDelaySlot.Primary1);
    if (!secondary && category == WeaponCategory.Bow) return ReadRollActionDelay(BowRollActionWindowSeconds, category, RollDelaySlot.Primary1);
    RollDelaySlot slot = !secondary && WillUseDedicatedRollAttack(player, weapon, category, primary) ? RollDelaySlot.Roll : secondary ? RollDelaySlot.Secondary : RollDelaySlot.Primary1;
    // When the animation feature is off, ordinary slots return 1, the top of the allowed range;
    // the dedicated roll slot skips this check.
    if (slot != RollDelaySlot.Roll && !IsWeaponFeatureEnabled(category, ModFeature.Animation)) return 1f;
    return ReadRollActionDelay(RollActionDelayRows[(int)category]?[(byte)slot], category, slot);
}

/// <summary>
/// Follows the same slot choice as GetRollRecoveryAttackDelay. Ignored weapons are refused first.
/// The dedicated roll permission is checked before the animation feature gate, so it still applies
/// with that feature off. For staffs, only primary attacks with an enabled staff row are allowed.
/// </summary>
private static bool IsRollRecoveryAttackAllowed(Humanoid player, bool secondary)
{
    ItemDrop.ItemData weapon = player.GetCurrentWeapon();
    using WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(GetWeaponProfileAttackItem(weapon, player));
    if (IsWeaponIgnored(GetWeaponProfileAttackItem(weapon, player))) return false;
    WeaponCategory category = GetRollStartCategory(player, weapon, secondary, out Attack primary);
    if (!secondary && WillUseDedicatedRollAttack(player, weapon, category, primary))
        return ReadRollAttackPermission(category, RollDelaySlot.Roll);
    if (!IsWeaponFeatureEnabled(category, ModFeature.Animation)) return false;
    if (category == WeaponCategory.Magic)
        return !secondary && TryGetStaffConfig(weapon, out StaffConfig staff) && StaffRollActionRows.TryGetValue(staff.PrefabName, out (ConfigEntry<bool> Permission, ConfigEntry<float> Delay) row) && row.Permission.Value;
    return ReadRollAttackPermission(category, secondary ? RollDelaySlot.Secondary : RollDelaySlot.Primary1);
}

/// <summary>
/// Opens only during a roll-cancel roll that is past its invincibility, with the player grounded,
/// not staggered or waiting on stagger, and no attack pending. The weapon must also be a drawable,
/// non-ignored bow classified as Bow, with the animation feature on, permission granted and the
/// roll delay over.
/// </summary>
private static bool BowRollActionWindowOpen(Player player)
{
    if (!RollCancelInForce(player) || !RollCancelInDodgeRef(player) || RollCancelDodgeInvincibleRef(player) ||
        !player.IsOnGround() || player.IsStaggering() || IsOwnStaggerWaiting(player) || IsAttackPending(player))
        return false;
    ItemDrop.ItemData weapon = player.GetCurrentWeapon();
    if (!IsBowDrawWeapon(weapon) || IsWeaponIgnored(weapon) || ClassifyWeaponForAttackContext(player, weapon) != WeaponCategory.Bow)
        return false;
    using WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(weapon);
    return IsWeaponFeatureEnabled(WeaponCategory.Bow, ModFeature.Animation) &&
        ReadRollAttackPermission(WeaponCategory.Bow, RollDelaySlot.Primary1) &&
        IsRollRecoveryAttackDelayOver(player, false);
}

/// <summary>
/// Each call decides whether the bow may be drawn now and, if not, ends the draw.
/// _bowRollHeldPlayer remembers a player whose held attack input was blocked during the roll.
/// Tracking off, a non-bow, an ignored weapon, stagger or a disabled animation feature all clear
/// that memory and leave the draw alone.
/// </summary>
private static void PrepareBowRollActionWindow(Player player)
{
    ItemDrop.ItemData weapon = player.GetCurrentWeapon();
    if (!RollAttackTrackingInForce(player) || !IsBowDrawWeapon(weapon) || IsWeaponIgnored(weapon))
    {
        if (ReferenceEquals(_bowRollHeldPlayer, player)) _bowRollHeldPlayer = null;
        return;
    }

    if (player.IsStaggering() || IsOwnStaggerWaiting(player))
    {
        _bowRollHeldPlayer = null;
        return;
    }

    using WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(weapon);
    if (!IsWeaponFeatureEnabled(WeaponCategory.Bow, ModFeature.Animation))
    {
        _bowRollHeldPlayer = null;
        return;
    }
    // A dodge trigger still pending counts as rolling, so the window closes before InDodge turns
    // true.
    bool rolling = player.InDodge() || IsTriggerPending(GetActionAnimator(player), DodgeHash);
    bool windowAllowed = ReadRollAttackPermission(WeaponCategory.Bow, RollDelaySlot.Primary1);
    // When neither action rules nor roll cancel are in force, native held charging is kept through
    // the roll.
    bool originalHoldingAllowed = !ActionRulesInForce(player) && !RollCancelInForce(player);
    bool existingDrawAllowed = windowAllowed && (IsRollKeptBowDraw(player) || !ActionRulesInForce(player) && ActionAttackDrawTimeRef(player) > 0f);
    // Outside a roll the window is always open. Inside one it needs permission, plus native
    // holding, an existing draw that may continue, or the timed window.
    bool windowOpen = !rolling || windowAllowed && (originalHoldingAllowed || existingDrawAllowed || BowRollActionWindowOpen(player));
    if (windowOpen && ReferenceEquals(_bowRollHeldPlayer, player) && ActionAttackHoldRef(player))
    {
        // A negative draw time is reset to 0 before the remembered hold is released.
        if (ActionAttackDrawTimeRef(player) < 0f) ActionAttackDrawTimeRef(player) = 0f;
        _bowRollHeldPlayer = null;
    }
    else if (!windowOpen && ActionAttackHoldRef(player))
    {
        // A blocked hold is remembered only if drawing had not begun or the attack press is
        // active.
        if (ActionAttackDrawTimeRef(player) == 0f || ActionAttackPressRef(player))
            _bowRollHeldPlayer = player;
    }
    if (!windowOpen)
    {
        // Ending the draw while input is held and the draw time is positive also remembers the
        // player, so the draw can resume when the window opens.
        if (ActionAttackHoldRef(player) && ActionAttackDrawTimeRef(player) > 0f)
            _bowRollHeldPlayer = player;
        _rollKeptBowDrawPlayer = null;
        EndBowDraw(player);
    }
    // Releasing attack input always forgets the remembered hold.
    if (!ActionAttackHoldRef(player)) _bowRollHeldPlayer = null;
}

/// <summary>
/// Returns true when the start-of-attack facing snap should be skipped. Players need roll tracking
/// in force, and other characters must be a GCO fallen warrior. Attacks without the roll flag are
/// suppressed while roll cancel is starting, or for the fallen roll-cancel actor, or while the
/// character is in a dodge.
/// </summary>
private static bool SuppressRollAttackStartSnap(Character player, Attack attack)
{
    if (player is Player ? !RollAttackTrackingInForce((Player)player) :
        !IsGcoFallenWarrior(player)) return false;
    ItemDrop.ItemData weapon = attack != null ? AttackWeaponRef(attack) : GetCurrentWeapon(player);
    if (IsWeaponIgnored(GetWeaponProfileAttackItem(weapon, player))) return false;
    if (attack != null && HasAttackFlag(attack, AttackRuntimeFlags.Roll))
    {
        WeaponCategory category = ResolveAttackSettingsCategory(attack,
            ClassifyWeaponForAttackContext(player, weapon), DetermineAttackRole(player, attack, weapon));
        // Ordinary attacks of all weapons keep native opener facing during rolls.
        // A resolved dedicated roll attack may provide its own snap preference.
        using WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(GetWeaponProfileAttackItem(weapon, player));
        // Suppresses only when the category has a roll attack config and its snap row, or that
        // row's default, is off.
        return TryGetRollAttackConfig(category, out RollAttackConfig config) &&
            !(RollAttackSnapRows[(int)category]?.Value ?? DefaultRollAttackSnap(category));
    }
    return (player is Player ? _rollCancelStarting : ReferenceEquals(player, FallenRollCancelActor)) ||
        player.InDodge();
}

/// <summary>
/// Only the local player is tracked, and only with roll cancel available, GCO gameplay enabled and
/// the local player not on the vanilla ruleset.
/// </summary>
private static bool RollAttackTrackingInForce(Character character)
{
    return RollCancelAvailable && character != null && ReferenceEquals(character, Player.m_localPlayer) &&
        GcoGameplayEnabled && !LocalVanillaViking;
}

/// <summary>
/// Clears all roll-attack input tracking, so no opportunity or press carries over.
/// </summary>
private static void ShutdownRollAttackInput()
{
    _rollAttackPlayer = null;
    _rollAttackOpportunity = _rollAttackPress = false;
}

/// <summary>
/// Called with an animator trigger name. Only "dodge" opens an opportunity; any other trigger
/// clears both the opportunity and the press. A dodge remembers a bow holder whose draw time is not
/// negative, and clears the pending roll-cancel attack. A change of local player resets the press.
/// </summary>
private static void NoteRollAttackTrigger(Player local, string name)
{
    _bowRollHeldPlayer = name == "dodge" && ActionAttackHoldRef(local) && ActionAttackDrawTimeRef(local) >= 0f && IsBowDrawWeapon(local.GetCurrentWeapon()) ? local : null;
    if (name == "dodge") { _rollCancelAttack = null; _rollCancelPlayer = null; }
    if (!ReferenceEquals(_rollAttackPlayer, local))
    {
        _rollAttackPlayer = local;
        _rollAttackPress = false;
    }
    _rollAttackOpportunity = name == "dodge";
    if (!_rollAttackOpportunity) _rollAttackPress = false;
}

/// <summary>
/// Runs for the local player only. A press counts only while roll input is present, and a running
/// queue timer keeps an earlier press. A secondary press clears it, and the opportunity lapses once
/// there is neither roll input nor a stored press.
/// </summary>
private static void NoteRollAttackPress(Player player)
{
    if (!ReferenceEquals(player, Player.m_localPlayer)) return;
    if (!RollAttackTrackingInForce(player) || !ReferenceEquals(_rollAttackPlayer, player))
    {
        _rollAttackPress = _rollAttackOpportunity = false;
        return;
    }
    // Only an actual roll, or a dodge trigger still pending, may provide the roll opportunity.
    bool rollInput = player.InDodge() && !IsRollCancelAttackStarting(HumanoidCurrentAttackRef(player)) ||
        IsTriggerPending(GetActionAnimator(player), DodgeHash);
    // When attack is not pressed, a stored press survives only while the queued attack timer stays
    // above zero.
    if (ActionAttackPressRef(player)) _rollAttackPress = rollInput;
    else if (ActionQueuedAttackTimerRef(player) <= 0f) _rollAttackPress = false;
    if (ActionSecondaryPressRef(player)) _rollAttackPress = false;
    if (!rollInput && !_rollAttackPress) _rollAttackOpportunity = false;
}

/// <summary>
/// Needs a tracked opportunity for this player, a fresh start, ground contact, no swimming and no
/// pending secondary. It then starts either from a roll-cancel start or from a stored press once
/// the dodge has ended.
/// </summary>
private static bool IsRollAttackStart(Player player, bool startedWhileAlreadyInAttack)
{
    return RollAttackTrackingInForce(player) && ReferenceEquals(_rollAttackPlayer, player) &&
        _rollAttackOpportunity && !startedWhileAlreadyInAttack &&
        player.IsOnGround() && !PlayerIsSwimming(player) && !IsPendingSecondaryAttack(player) &&
        (_rollCancelStarting || _rollAttackPress && !player.InDodge());
}

/// <summary>
/// The Roll slot is always allowed. Other slots are allowed except on bows, crossbows, magic,
/// grappling hooks and sledges, and except the spear secondary. For example Spear Primary1 gives
/// true and Spear Secondary gives false.
/// </summary>
private static bool DefaultAllowAttackDuringRoll(WeaponCategory category, RollDelaySlot slot)
{
    return slot == RollDelaySlot.Roll ||
        (category != WeaponCategory.Bow && category != WeaponCategory.Crossbow &&
        category != WeaponCategory.Magic && category != WeaponCategory.GrapplingHook &&
        category != WeaponCategory.Sledge &&
         !(category == WeaponCategory.Spear && slot == RollDelaySlot.Secondary));
}

/// <summary>
/// Mirrors every delay row already in RollActionDelayRows with a permission row in the same
/// section, so BindRollActionRows must run first. Bow, crossbow, grappling hook and staffs are
/// bound separately. Staff permissions default off and staff delays to 0.3. Every permission entry
/// is then filed under reset targets matching both its weapon and its feature.
/// </summary>
private void BindRollAttackPermissions()
{
    foreach (KeyValuePair<WeaponCategory, CategoryConfig> entry in CategoryConfigs)
    {
        ConfigEntry<float>[] actionRows = RollActionDelayRows[(int)entry.Key];
        if (actionRows == null) continue;
        for (int i = 0; i < actionRows.Length; ++i)
        {
            ConfigEntry<float> row = actionRows[i];
            if (row == null) continue;
            // The array index is cast back to a slot, which relies on slot byte values matching
            // array positions.
            RollDelaySlot slot = (RollDelaySlot)(byte)i;
            string key = slot == RollDelaySlot.Roll
                ? "RollAttackAllowAttackDuringRoll"
                : RoleConfigKeyPrefix(entry.Key, RollSlotRole(slot)) + "AllowAttackDuringRoll";
            BindRollAttackPermission(entry.Key, slot, row.Definition.Section, key);
        }
    }
    BindRollAttackPermission(WeaponCategory.Bow, RollDelaySlot.Primary1, "Bows - Ranged", "AllowAttackDuringRoll");
    BindRangedRollPermission(WeaponCategory.Crossbow, "Crossbows - Ranged");
    BindRangedRollPermission(WeaponCategory.GrapplingHook, "Grappling Hook - Ranged");
    foreach (StaffConfig staff in StaffConfigs.Values)
    {
        string section = staff.AttackAnimationSpeedMultiplier.Definition.Section;
        var permission = BindConfig(section, "AllowAttackDuringRoll", DefaultAllowAttackDuringRoll(WeaponCategory.Magic, RollDelaySlot.Primary1),
            "Allows this attack to interrupt roll recovery after its configured delay. Off waits for the roll to finish; normal input buffering still applies. Requires Attack cancels roll recovery and this weapon's attack animation feature, or its dedicated roll attack feature. A dedicated roll attack uses its own permission and delay instead of the selected ordinary swing's. Native stamina, eitr, ammo, reload and stagger checks still apply. Can be set per weapon in YAML. Server-authoritative when Sync config is On. Recommended and vanilla Off.");
        var delay = BindConfig(section, "RollActionDelaySeconds", 0.3f,
            "Delay after roll i-frames before this attack may interrupt recovery when Allow attack during roll is On. Seconds at Dodge animation speed 1, scaled with the roll; 0 allows the first eligible step. Requires Attack cancels roll recovery and Apply GCO attack animation. Can be set per weapon in YAML. Server-authoritative when Sync config is On. Recommended and vanilla 0.3 s, with recovery canceling disabled in vanilla.",
            new AcceptableValueRange<float>(0f, 1f));
        StaffRollActionRows.Add(staff.PrefabName, (permission, delay));
        RollPermissionEntries.Add(permission);
        RollPermissionEntries.Add(delay);
    }
    foreach (ConfigEntryBase entry in RollPermissionEntries)
        foreach (KeyValuePair<(ModFeature Feature, WeaponCategory Weapon), HashSet<ConfigEntryBase>> resetTarget in WeaponFeatureResetTargets)
            if (EntryBelongsToWeapon(entry, resetTarget.Key.Weapon) && EntryBelongsToWeaponFeature(entry, resetTarget.Key.Feature))
                resetTarget.Value.Add(entry);
}

/// <summary>
/// Roll and Primary1 both fall to the default arm and map to Primary1.
/// </summary>
private static AttackRole RollSlotRole(RollDelaySlot slot)
{
    return slot switch
    {
        RollDelaySlot.Primary2 => AttackRole.Primary2,
        RollDelaySlot.Primary3 => AttackRole.Primary3,
        RollDelaySlot.Primary4 => AttackRole.Primary4,
        RollDelaySlot.Secondary => AttackRole.Secondary,
        _ => AttackRole.Primary1,
    };
}

/// <summary>
/// The bow has its own description. Other categories append "Recommended On" or "Off" from
/// DefaultAllowAttackDuringRoll. The row is stored at the slot's byte index in a lazily created
/// six-slot array.
/// </summary>
private void BindRollAttackPermission(WeaponCategory category, RollDelaySlot slot, string section, string key)
{
    string description = category == WeaponCategory.Bow
        ? "Allows bow drawing or firing after its roll action window. Off stops charging and firing throughout the roll, including an existing draw; held input can resume afterward. Requires Attack cancels roll recovery and Apply GCO attack animation. Native stamina, ammo and stagger checks still apply. Can be set per weapon in YAML. Server-authoritative when Sync config is On. Recommended Off; vanilla On preserves native held charging with recovery canceling Off."
        : RollAttackPermissionDescription + " Recommended " + (DefaultAllowAttackDuringRoll(category, slot) ? "On" : "Off") + "; vanilla Off.";
    var entry = BindConfig(section, key, DefaultAllowAttackDuringRoll(category, slot), description);
    (RollAttackPermissionRows[(int)category] ??= new ConfigEntry<bool>[6])[(byte)slot] = entry;
    RollPermissionEntries.Add(entry);
    if (slot != RollDelaySlot.Roll && !IsVanillaAttackRole(category, RollSlotRole(slot))) ModdedSlotConfigEntries.Add(entry);
}

private void BindRangedRollPermission(WeaponCategory category, string section)
{
    // Ranged delay rows are registered in RollActionRowIdentity through BindRollActionDelayRow and
    // in RollPermissionEntries, so both preset appliers write them.
    ConfigEntry<float> delay = BindRollActionDelayRow(category, RollDelaySlot.Primary1, section, "RollActionDelaySeconds", RangedRollDelayDescription);
    RollPermissionEntries.Add(delay);
    BindRollAttackPermission(category, RollDelaySlot.Primary1, section, "AllowAttackDuringRoll");
}

/// <summary>
/// Under the vanilla preset every bool entry becomes false except the bow Primary1 permission,
/// which becomes true. Its default is false, since Bow outside the Roll slot is disallowed. Float
/// entries, and every entry outside the vanilla preset, take their bound default. Staging defers
/// values as in ApplyRollActionPresetValues.
/// </summary>
private static void ApplyRollAttackPermissionPresetValues(bool vanilla)
{
    foreach (ConfigEntryBase entry in RollPermissionEntries)
    {
        object value = vanilla && entry.SettingType == typeof(bool)
            ? ReferenceEquals(entry, RollAttackPermissionRows[(int)WeaponCategory.Bow]?[(byte)RollDelaySlot.Primary1])
            : entry.DefaultValue;
        if (PresetValueStagingActive)
            StagedPresetValues[entry] = value;
        else
            entry.BoxedValue = value;
    }
}

/// <summary>
/// A missing category array or slot row falls back to DefaultAllowAttackDuringRoll.
/// </summary>
private static bool ReadRollAttackPermission(WeaponCategory category, RollDelaySlot slot)
{
    return RollAttackPermissionRows[(int)category]?[(byte)slot]?.Value ??
        DefaultAllowAttackDuringRoll(category, slot);
}

private void BindRollAttackRows()
{
    // Binds the shared roll-attack globals; WillUseDedicatedRollAttack treats an explicit false
    // Enabled as disabling every dedicated roll attack.
    RollAttackGlobals = BindSpecialAttackGlobalConfig(RollAttackSection, "Roll");
    GlobalRollAttackLungeDistanceMultiplier = BindConfig(RollAttackSection,
        "GlobalRollAttackLungeDistanceMultiplier", 1f,
        "Global roll-attack lunge distance multiplier. Stacks with the category and general lunge settings; context-specific native-lunge normalization still takes precedence.");
    AddRollAttackConfig(WeaponCategory.TwoHandedSword, "Two-Handed Swords");
    AddRollAttackConfig(WeaponCategory.TwoHandedAxe, "Two-Handed Axes");
    AddRollAttackConfig(WeaponCategory.SledgeAlt, "Sledge - Alt Moveset");
    AddRollAttackConfig(WeaponCategory.DualAxes, "Dual Axes");
    // Each category definition in SdwCategories gets a roll attack config in its own section.
    foreach (SdwCategoryDefinition definition in SdwCategories)
        AddRollAttackConfig(definition.Category, definition.Section);
    AddRollAttackConfig(WeaponCategory.Atgeir, "Atgeirs");
    AddRollAttackConfig(WeaponCategory.OneHandedSword, "One-Handed Swords");
    AddRollAttackConfig(WeaponCategory.OneHandedAxe, "One-Handed Axes");
    AddRollAttackConfig(WeaponCategory.Club, "Clubs and Maces");
    AddRollAttackConfig(WeaponCategory.Knife, "Knives");
    AddRollAttackConfig(WeaponCategory.DualKnives, "Dual Knives");
    AddRollAttackConfig(WeaponCategory.Spear, "Spears");
    AddRollAttackConfig(WeaponCategory.SpearAlt, SpearAltSection);
    AddRollAttackConfig(WeaponCategory.Unarmed, "Unarmed");
    // The feature controls and reset registrations follow the per-category configs.
    BindRollAttackFeatureControls();
    AddRollAttackRowsToFeatureResets();
    AddAttackEffectChanceRowsToFeatureResets();
    AddBalancedHyperArmorStartRowsToFeatureResets();
}

/// <summary>
/// Binds one row and also records it in RollAttackEntries.
/// </summary>
private ConfigEntry<T> BindRollRow<T>(string section, string key, T defaultValue, string description)
{
    ConfigEntry<T> entry = BindConfig(section, key, defaultValue, description);
    RollAttackEntries.Add(entry);
    return entry;
}
}
