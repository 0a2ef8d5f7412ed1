/*
 * Rewrites Character.RPC_Damage so received status effects and hit hooks go through plugin
 * helpers, and decides whether a weapon, attack, hit or spawned object is exempt from weapon
 * profiles. Spawned projectiles, AoEs and spawn abilities get their source weapon's prefab
 * recorded in an in-memory table and, when the local peer owns them, in their ZDO. Later code can
 * then push that weapon's profile scope, including around each step of a coroutine. The rest
 * reacts to the YAML utility config entries and registers and runs the gco_yaml console commands.
 * These keep local profiles, validation errors and the host-sync state in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rewrites Character.RPC_Damage. Every call to SEMan.OnDamaged, StatusEffect.SetAttacker
        /// and StatusEffect.ResetTime is redirected to a ZendeTraPlugin helper. A status-meter call
        /// is inserted right after the single ApplyPushback call, so weapon status effects resolve
        /// after knockback.
        /// </summary>
        public static IEnumerable<CodeInstruction> WeaponEffectReceiverTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The list is built first because ApplyPushback calls must be counted over the whole
            // body before the rewrite pass decides whether to insert the status-meter call.
            List<CodeInstruction> source = instructions.ToList();
            // Both ready flags start false, so an early return or a failed match leaves the
            // dependent hooks off; each is set true only after its rewrite actually happens.
            AcceptedHitHookReady = false;
            StatusMeterAnchorReady = false;
            MethodInfo reset = FindMethod(typeof(StatusEffect), nameof(StatusEffect.ResetTime));
            MethodInfo attacker = FindMethod(typeof(StatusEffect), nameof(StatusEffect.SetAttacker));
            MethodInfo damaged = FindMethod(typeof(SEMan), nameof(SEMan.OnDamaged));
            // If any of the three targets cannot be resolved, the method returns before rewriting
            // anything and both ready flags stay false.
            if (AnyMissing(reset, attacker, damaged))
                return SkipTranspiler(source, "Weapon effects: StatusEffect.ResetTime, StatusEffect.SetAttacker or SEMan.OnDamaged changed; received weapon effects and GCO's flank and counter dings keep Valheim's behaviour.");
            // Status meters resolve right after RPC_Damage's single ApplyPushback call; with any other call count
            // the anchor stays off.
            MethodInfo pushback = AccessTools.Method(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(HitData) });
            // A missing ApplyPushback method counts as zero calls, which reports a mismatch and
            // keeps the meter insertion off.
            int pushbackCalls = pushback == null ? 0 : source.Count(code => code.Calls(pushback));
            if (pushbackCalls != 1)
                ReportTranspilerMismatch($"Status meters: Character.RPC_Damage calls ApplyPushback(HitData) {pushbackCalls} times instead of once; status effects use Random chance in StatusMeter mode.");
            // The extra capacity is only an initial size; the list still grows if more calls get
            // rewritten than expected.
            List<CodeInstruction> results = new List<CodeInstruction>(source.Count + 7);
            int damageCalls = 0;
            bool afterPushback = false;
            foreach (CodeInstruction code in source)
            {
                // The meter call is emitted in front of the instruction after ApplyPushback. That
                // instruction's labels and exception blocks move to the new Ldarg_0, so jumps to
                // that point also run ResolveStatusMeterAfterPushback first.
                if (afterPushback)
                {
                    afterPushback = false;
                    results.Add(new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code).MoveBlocksFrom(code));
                    // Ldarg_2 loads the method's second declared parameter, the argument passed on
                    // to the meter helper after the Character in Ldarg_0.
                    results.Add(new CodeInstruction(OpCodes.Ldarg_2));
                    results.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ResolveStatusMeterAfterPushback))));
                    StatusMeterAnchorReady = true;
                }
                // The pushback flag is set only when exactly one call exists, so with zero or
                // several calls nothing is inserted.
                if (pushbackCalls == 1 && code.Calls(pushback))
                    afterPushback = true;
                // The original OnDamaged call is dropped. Its receiver and arguments stay on the
                // stack, and this Character is pushed after them, so the helper's parameters must
                // match OnDamaged's followed by a Character.
                if (code.Calls(damaged))
                {
                    damageCalls++;
                    results.Add(new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code).MoveBlocksFrom(code));
                    results.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(OnDamagedWithWeaponEffects))));
                    // continue skips adding the original instruction, which is what removes the
                    // OnDamaged call.
                    continue;
                }
                // ResetTime is rewritten in place on the same instruction object, so its labels
                // stay put; the static helper receives the StatusEffect receiver as its first
                // argument.
                if (code.Calls(reset))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(ResetWeaponEffectTime));
                }
                else if (code.Calls(attacker))
                {
                    // SetAttacker is replaced the same way as OnDamaged: its stack operands stay,
                    // Ldarg_2 is appended, and the original call is skipped.
                    results.Add(new CodeInstruction(OpCodes.Ldarg_2).MoveLabelsFrom(code).MoveBlocksFrom(code));
                    results.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(SetWeaponEffectAttacker))));
                    continue;
                }
                results.Add(code);
            }
            // Only exactly one OnDamaged call enables the accepted-hit hook. With zero calls
            // nothing was redirected; with two or more every one was redirected but the hook is
            // still reported off.
            AcceptedHitHookReady = damageCalls == 1;
            if (!AcceptedHitHookReady)
                ReportTranspilerMismatch($"Accepted hits: Character.RPC_Damage calls SEMan.OnDamaged {damageCalls} times instead of once; GCO's flank and counter dings are off and Valheim's own critical-hit effect plays.");
            return results;
        }
        /// <summary>
        /// The prefab comparison ignores case, so any capitalisation of the excluded prefab name
        /// matches.
        /// </summary>
        private static bool IsBuiltinWeaponExcluded(string prefab) => string.Equals(prefab, BuiltinExcludedWeaponPrefab, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A null item or one without shared data is never treated as excluded; otherwise the
        /// cached gear identity decides.
        /// </summary>
        private static bool IsBuiltinWeaponExcluded(ItemDrop.ItemData item) => item?.m_shared != null && GetGearIdentity(item).BuiltinWeaponExcluded;
        // Weapon profile scopes apply while the mod or YAML profiles are enabled.
        private static bool WeaponConfigScopesEnabled => ModActive || WeaponProfilesEnabled;
        /// <summary>
        /// Only the innermost scope on the context stack is consulted, and only when a context
        /// exists.
        /// </summary>
        private static bool IsBuiltinWeaponExcludedContext() => HasWeaponProfileConfigContext() && WeaponProfileContextStack.Peek().BuiltinWeaponExcluded;
        private static bool WeaponModifiersActive => ModActive && !IsIgnoredWeaponProfileContext();
        /// <summary>
        /// The innermost scope counts as ignored when it is the built-in exclusion or its profile
        /// sets IgnoreWeapon; a scope with no profile is not ignored.
        /// </summary>
        private static bool IsIgnoredWeaponProfileContext() => HasWeaponProfileConfigContext()
            && (WeaponProfileContextStack.Peek().BuiltinWeaponExcluded
                || (WeaponProfileContextStack.Peek().Profile?.IgnoreWeapon ?? false));
        /// <summary>
        /// Built-in exclusion is checked first, so the profile lookup runs only for weapons that
        /// are not excluded.
        /// </summary>
        private static bool IsWeaponIgnored(ItemDrop.ItemData weapon) => IsBuiltinWeaponExcluded(weapon)
            || (TryGetActiveWeaponProfile(weapon, out WeaponProfileDefinition profile) && profile.IgnoreWeapon);
        private static bool IsWeaponIgnored(string prefab) => IsBuiltinWeaponExcluded(prefab)
            || (TryGetActiveWeaponProfile(prefab, out WeaponProfileDefinition profile) && profile.IgnoreWeapon);
        // Resolves an attack's weapon against the dual-wield pair before checking whether it is ignored.
        private static bool IsAttackWeaponIgnored(object attack, Character character = null)
        {
            // When the attack is not an Attack or has no weapon, the weapon falls back to the
            // character's current weapon, or null without a character.
            ItemDrop.ItemData weapon = (attack as Attack)?.GetWeapon();
            if (weapon == null)
                weapon = character != null ? GetCurrentWeapon(character) : null;
            // An explicitly passed character wins over the attack's own character as the owner
            // used for dual-wield resolution.
            Character owner = character ?? (attack is Attack attackInstance ? AttackCharacterRef(attackInstance) : null);
            return IsWeaponIgnored(GetWeaponProfileAttackItem(weapon, owner));
        }
        private static ItemDrop.ItemData GetWeaponProfileAttackItem(ItemDrop.ItemData weapon, Character character)
        {
            // With neither weapon profiles nor the dual-wield pair available, the weapon is
            // returned unchanged.
            if (!WeaponProfilesEnabled && !SdwReady)
                return weapon;
            return GetWeaponProfileAttackItemUnchecked(weapon, character);
        }
        private static ItemDrop.ItemData GetWeaponProfileAttackItemUnchecked(ItemDrop.ItemData weapon, Character character)
        {
            // For a player with a dual-wield pair, an ignored hand makes the whole pair ignored.
            // Left is checked before right. Example: the weapon is pair.Right and only pair.Left
            // is ignored, so pair.Left is returned and IsWeaponIgnored reports true. If neither
            // hand is ignored, the weapon passed in comes back.
            if (SdwReady && character is Player player)
            {
                SdwPair pair = RefreshSdwPair(player);
                if (pair != null && (weapon == pair.Left || weapon == pair.Right))
                {
                    if (IsWeaponIgnoredUnchecked(pair.Left))
                        return pair.Left;
                    if (IsWeaponIgnoredUnchecked(pair.Right))
                        return pair.Right;
                }
            }
            return weapon;
        }
        private static bool IsIgnoredWeaponHit(HitData hit, Character attacker)
        {
            // Hits from a vanilla-viking attacker are ignored whatever the weapon; otherwise the
            // prefab recorded for this hit decides, and a hit with no recorded or empty prefab is
            // not ignored.
            if (IsVanillaViking(attacker))
                return true;
            return WeaponEffectHits.TryGetValue(hit, out WeaponEffectSource source)
                && !string.IsNullOrEmpty(source.WeaponPrefab)
                && IsWeaponIgnored(source.WeaponPrefab);
        }
        private static bool IsWeaponVisualExempt(int hash)
        {
            // The cheap hash checks run first; the ObjectDB lookup happens only while weapon
            // profiles are enabled and ObjectDB exists.
            if (hash == BuiltinExcludedWeaponHash)
                return true;
            if (IsTorchItemHash(hash))
                return true;
            if (!WeaponProfilesEnabled)
                return false;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && IsWeaponIgnoredUnchecked(drop.m_itemData);
        }
        /// <summary>
        /// With an item, the prefab comes from its exact prefab name. Without one it comes from the
        /// current scope: the built-in excluded name, the profile's prefab, or an empty string when
        /// there is no scope or profile.
        /// </summary>
        private static void CaptureWeaponProfileOriginUnchecked(object origin, ItemDrop.ItemData item)
        {
            string prefab = string.Empty;
            if (item != null)
            {
                TryResolveExactWeaponPrefabName(item, out prefab);
            }
            else if (HasWeaponProfileConfigContext())
            {
                prefab = IsBuiltinWeaponExcludedContext()
                    ? BuiltinExcludedWeaponPrefab
                    : WeaponProfileContextStack.Peek().Profile?.PrefabName ?? string.Empty;
            }
            // Remove followed by Add replaces any earlier record for the same object, so a
            // re-capture overwrites instead of failing on a duplicate key.
            WeaponProfileOrigins.Remove(origin);
            WeaponProfileOrigins.Add(origin, new WeaponProfileOrigin(prefab));
            // Only the owner of a valid ZNetView writes the prefab into the ZDO; other peers read
            // it back in TryEnterWeaponProfileOriginScopeUnchecked when the in-memory record is
            // absent.
            if (origin is Component component)
            {
                ZNetView netView = component.GetComponentInParent<ZNetView>();
                if (netView != null && netView.IsValid() && netView.IsOwner())
                    netView.GetZDO().Set(WeaponProfileOriginZdoKey, prefab);
            }
        }
        private static bool TryEnterWeaponProfileOriginScope(object origin, out WeaponProfileConfigScope scope)
        {
            scope = default;
            // Returns false with a default scope when neither the mod nor YAML profiles are
            // enabled.
            return WeaponConfigScopesEnabled && TryEnterWeaponProfileOriginScopeUnchecked(origin, out scope);
        }
        private static bool TryEnterWeaponProfileOriginScopeUnchecked(object origin, out WeaponProfileConfigScope scope)
        {
            scope = default;
            // Lookup order is the in-memory record, then the weapon reference stored on a
            // Projectile, Aoe or SpawnAbility, then the prefab string in the object's ZDO.
            if (!WeaponProfileOrigins.TryGetValue(origin, out WeaponProfileOrigin sourceOrigin))
            {
                ItemDrop.ItemData weapon = origin switch
                {
                    Projectile projectile => ProfileProjectileWeaponRef(projectile),
                    Aoe aoe => ProfileAoeWeaponRef(aoe),
                    SpawnAbility spawn => ProfileSpawnWeaponRef(spawn),
                    _ => null
                };
                if (weapon != null)
                {
                    // A directly known weapon enters the scope from the item itself and bypasses
                    // the prefab-based profile lookup below.
                    scope = EnterWeaponProfileConfigScopeUnchecked(weapon);
                    return true;
                }
                if (!(origin is Component component))
                    return false;
                ZNetView netView = component.GetComponentInParent<ZNetView>();
                if (netView == null || !netView.IsValid())
                    return false;
                // A prefab recovered from the ZDO is cached in the table, so later calls for the
                // same object skip the network view.
                string prefab = netView.GetZDO().GetString(WeaponProfileOriginZdoKey, string.Empty);
                if (string.IsNullOrEmpty(prefab))
                    return false;
                sourceOrigin = new WeaponProfileOrigin(prefab);
                WeaponProfileOrigins.Add(origin, sourceOrigin);
            }
            // A built-in excluded prefab pushes an ignore scope with no profile. Otherwise a
            // profile is attached only when YAML profiles are on and a compiled profile matches
            // the prefab.
            bool ignoreWeapon = IsBuiltinWeaponExcluded(sourceOrigin.Prefab);
            WeaponProfileDefinition profile = WeaponProfilesEnabled && !ignoreWeapon
                && !string.IsNullOrWhiteSpace(sourceOrigin.Prefab)
                && TryGetCompiledActiveWeaponProfile(sourceOrigin.Prefab, out WeaponProfileDefinition matched)
                    ? matched
                    : null;
            // True is returned even when the profile is null, so the caller always gets a scope
            // that must be disposed.
            scope = PushWeaponProfileScopeFor(profile, ignoreWeapon);
            return true;
        }
        /// <summary>
        /// The origin's scope is entered only around each MoveNext and closed before yielding, so
        /// it never stays on the stack while other code runs between frames.
        /// </summary>
        private static IEnumerator RunWithWeaponProfileOrigin(object origin, IEnumerator routine)
        {
            try
            {
                while (true)
                {
                    object routinePart;
                    using (EnterWeaponProfileOriginScope(origin))
                    {
                        if (!routine.MoveNext())
                            break;
                        // Current is read inside the scope, because the routine may compute it
                        // lazily under the profile.
                        routinePart = routine.Current;
                    }
                    yield return routinePart;
                }
            }
            finally
            {
                // Disposing the wrapped routine runs its own finally blocks, so they also execute
                // under the origin's scope, even when the wrapper is stopped early.
                using (EnterWeaponProfileOriginScope(origin))
                    (routine as IDisposable)?.Dispose();
            }
        }
        private static WeaponProfileConfigScope EnterWeaponProfileOriginScope(object origin)
        {
            // The success flag is discarded; when no scope was entered the caller gets the default
            // scope value.
            TryEnterWeaponProfileOriginScope(origin, out WeaponProfileConfigScope scope);
            return scope;
        }
        /// <summary>
        /// A missing config entry reads as off.
        /// </summary>
        private static bool GetRawLocalYamlUseEnabled() => UseYamlConfigs != null && UseYamlConfigs.Value;

        // Each YAML utility entry runs its action the moment its value is applied; the entry then
        // acknowledges by returning to false.
        private static bool HandleYamlConfigUtilitySettingChanged(ConfigEntryBase changed)
        {
            // Resetting an entry's Value to false inside an action raises this handler again; the
            // processing flag makes those nested calls return false at once.
            if (changed == null || _processingYamlConfigUtilityAction)
                return false;

            if (changed == UseYamlConfigs)
            {
                if (DebugYamlEnabled())
                    Log.LogInfo("[YAML] " + string.Format(CultureInfo.InvariantCulture, "Use YAML Configs changed: effective={0}, conditionalReplica={1}, objectDbReady={2}.", GetRawLocalYamlUseEnabled(), IsConditionalSyncClientReplica(), WeaponProfileObjectDbReady));
                // A client replica either re-applies the host's conditional sync value or
                // activates an empty synced set. It returns before the local publish below.
                if (IsConditionalSyncClientReplica())
                {
                    if (GetRawLocalYamlUseEnabled())
                        ApplyConditionalWeaponProfileSyncValue(true);
                    else
                        ActivateSyncedWeaponProfiles(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), forceNativeApply: true);
                    return true;
                }
                else if (GetRawLocalYamlUseEnabled())
                {
                    // A failed reload queues a later retry instead of clearing the profiles
                    // already loaded.
                    if (!ReloadLocalWeaponProfiles(true, false, "Use YAML Configs enabled"))
                        QueueWeaponProfileReload(false);
                }
                else
                {
                    // Turning YAML off clears the profiles and their cached text, errors and file
                    // stamps, restores native overrides, then resets runtime state, in that order,
                    // before refreshing dependent systems.
                    ReplaceLocalWeaponProfiles(null);
                    LocalWeaponProfileRawYaml.Clear();
                    WeaponProfileValidationErrors.Clear();
                    WeaponProfileFileStamps.Clear();
                    RestoreAllWeaponProfileNativeOverrides();
                    ResetWeaponProfileRuntimeState();
                    RefreshRuntimeAfterWeaponProfilesChanged();
                    Log.LogInfo("Use YAML Configs disabled; local weapon YAML files are inert.");
                }
                // Reached after either the enable or the disable branch on a non-replica, so the
                // conditional profile set is published in both cases.
                PublishConditionalWeaponProfiles();
                return true;
            }

            if (changed == GenerateWeaponYaml && GenerateWeaponYaml != null && GenerateWeaponYaml.Value)
            {
                _processingYamlConfigUtilityAction = true;
                try
                {
                    // A blank prefab setting falls back to "held".
                    string prefabName = YamlWeaponPrefabToGenerate != null && !string.IsNullOrWhiteSpace(YamlWeaponPrefabToGenerate.Value)
                        ? YamlWeaponPrefabToGenerate.Value.Trim()
                        : "held";
                    if (TryGenerateWeaponProfileFile(prefabName, full: false,
                            GetSelectedYamlWeaponCategory(), out string fileName,
                            out WeaponCategory? actualCategory, out bool manualFallback, out string error))
                    {
                        Log.LogInfo($"Generated YAML weapon config: {fileName} ({YamlCategorySummary(actualCategory.Value, manualFallback)})");
                        string category = CategoryDisplayName(actualCategory.Value);
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            (manualFallback ? GeneratedManual : GeneratedAuto).Format(category));
                    }
                    else
                    {
                        Log.LogWarning("Could not generate YAML weapon config: " + error);
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, HudYaml.Format(error));
                    }

                    // The reset and Save happen only when generation completes without an
                    // exception. The finally block resets the value again either way, so the entry
                    // never stays true, though that state is then not saved.
                    GenerateWeaponYaml.Value = false;
                    Instance.Config.Save();
                }
                finally
                {
                    GenerateWeaponYaml.Value = false;
                    _processingYamlConfigUtilityAction = false;
                }
                return true;
            }

            if (changed == GenerateModdedWeaponYaml && GenerateModdedWeaponYaml != null && GenerateModdedWeaponYaml.Value)
            {
                _processingYamlConfigUtilityAction = true;
                try
                {
                    // Follows the same reset pattern as the single-weapon action: the entry is
                    // saved as false on success and forced back to false in finally.
                    ModdedYamlRun moded = GenerateModdedWeaponProfiles();
                    Log.LogInfo($"Generate YAML for modded weapons: {moded.Details}");
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        HudYaml.Format(moded.Brief(GcoText.Current)));

                    GenerateModdedWeaponYaml.Value = false;
                    Instance.Config.Save();
                }
                finally
                {
                    GenerateModdedWeaponYaml.Value = false;
                    _processingYamlConfigUtilityAction = false;
                }
                return true;
            }

            if (changed == ReloadYamlConfigs && ReloadYamlConfigs != null && ReloadYamlConfigs.Value)
            {
                _processingYamlConfigUtilityAction = true;
                try
                {
                    // The second text labels the guest fallback path of the reload.
                    ReloadWeaponProfilesAfterLocalWrite(
                        "YAML Configs reload button",
                        "guest fallback YAML reload");
                    ReloadYamlConfigs.Value = false;
                    Instance.Config.Save();
                }
                finally
                {
                    ReloadYamlConfigs.Value = false;
                    _processingYamlConfigUtilityAction = false;
                }
                return true;
            }

            if (changed == InstallDefaultYamlConfigs && InstallDefaultYamlConfigs != null && InstallDefaultYamlConfigs.Value)
            {
                _processingYamlConfigUtilityAction = true;
                try
                {
                    // The source tag passed here identifies the button as the trigger of the
                    // install run.
                    DefaultYamlInstallRun result = RunDefaultYamlInstallCore("button");
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        HudYaml.Format(result.Brief(GcoText.Current)));

                    InstallDefaultYamlConfigs.Value = false;
                    Instance.Config.Save();
                }
                finally
                {
                    InstallDefaultYamlConfigs.Value = false;
                    _processingYamlConfigUtilityAction = false;
                }
                return true;
            }

            return false;
        }

        private static void RegisterWeaponProfileConsoleCommands()
        {
            // Registration runs once; the flag is set only after all eight commands are
            // registered. On an exception it is reset, so a later call tries the whole set again.
            if (WeaponProfileCommandsRegistered)
                return;
            try
            {
                RegisterGcoConsoleCommand("gco_yaml_generate",
                    "Generate an exact-prefab GCO YAML profile using Weapon Category To Generate unless overridden here. Usage: gco_yaml_generate <held|PrefabName> [AutoDetect|category] [full]. Example: gco_yaml_generate held OneHandedSwords. Add 'full' for the diagnostic schema. gco_yaml_generate modded writes a profile for every modded weapon without one. Use gco_yaml_generate help to list choices.",
                    WeaponProfileGenerateCommand, null, false, false);
                RegisterGcoConsoleCommand("gco_yaml_reload",
                    "Reload all GCO YAML/Weapons/*.yml or *.yaml files and reapply active exact-prefab overrides.",
                    WeaponProfileReloadCommand, null, false, false);
                RegisterGcoConsoleCommand("gco_yaml_installdefaults",
                    "Install default YAML configs: puts GCO's bundled weapon YAML in the YAML folder; a weapon's file is overwritten (its old text kept as .bak), a missing one created, every other file left alone. Usage: gco_yaml_installdefaults [confirm]; without confirm it shows what would change. From an admin's game, gco_yaml_installdefaults server confirm installs on the connected server.",
                    WeaponProfileInstallDefaultsCommand, null, false, false);
                RegisterGcoConsoleCommand("gco_yaml_validate",
                    "Validate GCO weapon profiles/templates. Usage: gco_yaml_validate [all|held|PrefabName]",
                    WeaponProfileValidateCommand, null, false, false);
                RegisterGcoConsoleCommand("gco_yaml_list",
                    "List loaded GCO exact-prefab weapon profiles.",
                    WeaponProfileListCommand, null, false, false);
                RegisterGcoConsoleCommand("gco_yaml_show",
                    "Show the active profile source for a weapon. Usage: gco_yaml_show <held|PrefabName>",
                    WeaponProfileShowCommand, null, false, false);
                RegisterGcoConsoleCommand("gco_yaml_diagnose",
                    "Trace YAML authority, reload, hook health, exact prefab and actual override reads. Usage: gco_yaml_diagnose [held|PrefabName]",
                    WeaponProfileDiagnoseCommand, null, false, false);
                RegisterGcoConsoleCommand("gco_yaml_edit",
                    "Open a weapon's local YAML profile in the GCO menu's YAML editor (YAML > Editor), or with 'external' in your system's text editor. Usage: gco_yaml_edit [held|PrefabName] [external]; without a weapon it opens the editor's profile list. Files saved outside the game reload when the game regains focus.",
                    WeaponProfileEditCommand, GetYamlEditCommandOptions, true, false);
                WeaponProfileCommandsRegistered = true;
                // The flat terminal command lists are refreshed only after a complete
                // registration.
                RefreshFlatTerminalCommandLists();
            }
            catch (Exception error)
            {
                WeaponProfileCommandsRegistered = false;
                Log.LogWarning("Failed to register Weapon Profile console commands: " + error.Message);
            }
        }

        /// <summary>
        /// This list must match the names registered above.
        /// </summary>
        private static IEnumerable<string> GetWeaponProfileConsoleCommandNames()
        {
            yield return "gco_yaml_generate";
            yield return "gco_yaml_reload";
            yield return "gco_yaml_installdefaults";
            yield return "gco_yaml_validate";
            yield return "gco_yaml_list";
            yield return "gco_yaml_show";
            yield return "gco_yaml_diagnose";
            yield return "gco_yaml_edit";
        }

        private static void WeaponProfileGenerateCommand(Terminal.ConsoleEventArgs args)
        {
            // With no argument the held weapon is used; "help" or "?" prints the usage text
            // instead.
            string prefab = args.Length > 1 ? args[1] : "held";
            if (prefab.Equals("help", StringComparison.OrdinalIgnoreCase) || prefab == "?")
            {
                args.Context.AddString(GetYamlGenerationUsage());
                return;
            }

            // "modded" runs the batch generation only when it is the sole argument; with more
            // arguments it is treated as a prefab name.
            if (prefab.Equals("modded", StringComparison.OrdinalIgnoreCase) && args.Length == 2)
            {
                ModdedYamlRun modded = GenerateModdedWeaponProfiles();
                args.Context.AddString("Generate YAML for modded weapons: " + modded.Details
                                       + (GetRawLocalYamlUseEnabled() ? string.Empty : " (Use YAML Configs is off, so the files are not active.)"));
                return;
            }

            // Options are the arguments from index 2 on. Math.Max keeps the count at zero when
            // only the command name and prefab were given, for example Length 2 gives Range(2, 0).
            if (!TryParseYamlGenerationOptions(Enumerable.Range(2, Math.Max(0, args.Length - 2)).Select(i => args[i]),
                    out bool fullDiagnostic, out YamlWeaponCategory requestedCategory, out string optionError))
            { args.Context.AddString(optionError); return; }

            if (TryGenerateWeaponProfileFile(prefab, fullDiagnostic, requestedCategory,
                    out string generatedFile, out string category, out string error))
            {
                args.Context.AddString("Generated " + (fullDiagnostic ? "full diagnostic" : "compact")
                                       + " GCO YAML weapon config: " + generatedFile + " (" + category + ")"
                                       + (GetRawLocalYamlUseEnabled() ? string.Empty : " (Use YAML Configs is off, so the file is not active.)"));
            }
            else
            {
                args.Context.AddString("Could not generate YAML weapon config: " + error);
            }
        }

        private static void WeaponProfileReloadCommand(Terminal.ConsoleEventArgs args)
        {
            bool localUse = GetRawLocalYamlUseEnabled();
            // Borrowing is requested only when local YAML is on and no host sync is active.
            bool requestBorrow = localUse && !_clientMultiplayerConfigSyncActive;
            bool reloaded = ReloadLocalWeaponProfiles(requestBorrow, localUse, "console command");
            // A retry is queued only when a borrow was requested and the reload failed.
            if (!reloaded && requestBorrow)
                QueueWeaponProfileReload(false);
            RefreshConfigMenuYamlEditor();
            // Each validation error is one file that was skipped by the reload.
            int skipped = WeaponProfileValidationErrors.Count;
            // The count line is printed on success or when some file was busy; the busy note
            // depends on whether a retry was queued. Otherwise the failure text says the previous
            // profiles are kept. Notes about YAML being off and host sync are appended in both
            // cases.
            args.Context.AddString((reloaded || WeaponProfileBusyFiles > 0
                ? string.Format(CultureInfo.InvariantCulture, "Reloaded {0} local GCO YAML weapon profile(s)", LocalWeaponProfiles.Count)
                    + (skipped > 0 ? string.Format(CultureInfo.InvariantCulture, "; skipped {0} file(s) (gco_yaml_list shows why)", skipped) : string.Empty)
                    + (WeaponProfileBusyFiles > 0
                        ? (requestBorrow
                            ? "; a file was busy, retrying."
                            : "; a file was busy; it is read at the next reload.")
                        : ".")
                : "YAML reload failed: the YAML folder could not be read; previous profiles retained. Check LogOutput.log.")
                    + (localUse ? string.Empty : " Use YAML Configs is off, so local files remain inert.")
                    + (_clientMultiplayerConfigSyncActive ? " Host-synced profiles remain authoritative until disconnect." : string.Empty));
        }

        private static void WeaponProfileListCommand(Terminal.ConsoleEventArgs args)
        {
            // The list shows whichever profile set is active, host-synced or local, sorted by
            // prefab name ignoring case.
            IReadOnlyDictionary<string, WeaponProfileDefinition> active = ActiveWeaponProfiles;
            args.Context.AddString(string.Format(
                CultureInfo.InvariantCulture,
                "GCO Weapon Profiles ({0} active source profile(s); source={1}):",
                active.Count,
                _clientMultiplayerConfigSyncActive ? "host sync" : "local disk"));
            foreach (WeaponProfileDefinition profile in active.Values.OrderBy(
                         p => p.PrefabName, StringComparer.OrdinalIgnoreCase))
            {
                args.Context.AddString(string.Format(
                    CultureInfo.InvariantCulture,
                    "  {0}: enabled={1}, categoryOverride={2}, primaryChain={3}/{4}, secondaryChain={5}/{6}",
                    profile.PrefabName,
                    profile.Enabled,
                    profile.CategoryOverride?.ToString() ?? "null",
                    profile.PrimaryChain.Enabled,
                    profile.PrimaryChain.Steps.Count,
                    profile.SecondaryChain.Enabled,
                    profile.SecondaryChain.Steps.Count));
            }
            // Files that failed validation follow the active profiles, each with its error.
            foreach (KeyValuePair<string, string> invalid in WeaponProfileValidationErrors)
                args.Context.AddString("  SKIPPED " + invalid.Key + ": " + invalid.Value);
        }
    }
}
