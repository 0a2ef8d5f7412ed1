/*
 * Gives config rows their menu sort order and applies ruleset presets as a capture-then-commit
 * transaction. It also migrates older config files to version 2.3.0. GetConfigKeyDisplayOrder maps
 * a section and key to an integer by checking rules in a fixed order, and the first rule that
 * matches decides the value. Presets run in two phases: CapturePresetTargetValues runs a preset
 * action and collects the values it wants to set, and ApplyPresetTargetValues then writes only the
 * entries whose values differ. The two ruleset buttons and the version migration both use this
 * transaction, and they share the static staging flag, the StagedPresetValues map and the
 * write-through flag.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Generic;
using System;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        // Derive display tiers from section/key naming so the config menu reads in a logical order.
        private static int GetConfigKeyDisplayOrder(string section, string prettyKey)
        {
            // The case labels below are lowercase and compact, so they only match keys after this
            // normalization. Most section checks compare the raw section case-insensitively, but
            // the blocking check uses normalizedSection.
            string normalizedKey = NormalizeCommandKey(prettyKey);
            string normalizedSection = NormalizeCommandKey(section);

            // Weapon feature ordering comes before every other rule. It receives the raw section
            // but the normalized key.
            if (TryGetWeaponFeatureFileOrder(section, normalizedKey, out int weaponFeatureOrder))
                return weaponFeatureOrder;

            // A per-weapon reset row gets 1100 in any section, which is the largest fixed value
            // outside Debug.
            if (normalizedKey == "resetthisweapontypetovanilla")
                return 1100;

            // Feature controls outside General sort above the rest of their section.
            if (normalizedKey.StartsWith("applymod", StringComparison.Ordinal)
                && !IsLegacyLocalFeatureControl(normalizedKey)
                && section != "General")
                return -50;

            // Every key in an " - Effects" section takes the helper's value here, so the later
            // section checks never see those sections.
            if (section.EndsWith(" - Effects", StringComparison.OrdinalIgnoreCase))
                return GetWeaponEffectRowDisplayOrder(normalizedKey);

            // Each listed key has its own fixed value, and any key not listed gets 100. That 100
            // ties with the final fallback, so those rows keep whatever secondary order the menu
            // applies.
            if (section.Equals(StatsResourcesSection, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "Player Base Health" normalizes to "playerbasehealth" and returns
                // 950, above "playerbasestamina" at 940. The negative-stamina trio sits in the
                // 800–780 band and the consumption rates sit in the 730–670 band.
                switch (normalizedKey)
                {
                    case "playerbasehealth": return 950;
                    case "playerbasestamina": return 940;
                    case "playerbaseeitr": return 930;
                    case "playerbasearmor": return 920;
                    case "playerbasecarryweight": return 910;
                    case "playersizemultiplier": return 900;
                    case "staminaregencurve": return 880;
                    case "staminarecoveryrate": return 870;
                    case "staminaregenerationdelayseconds": return 860;
                    case "playerbaseeitrregenrate": return 850;
                    case "enablenegativestamina": return 800;
                    case "negativestaminafloor": return 790;
                    case "negativestaminaactiongate": return 780;
                    case "runstaminaconsumptionrate": return 730;
                    case "consumestaminaonswing": return 725;
                    case "drainrunstaminaduringattacksandairborne": return 720;
                    case "jumpstaminaconsumptionrate": return 710;
                    case "rollstaminaconsumptionrate": return 700;
                    case "crouchstaminaconsumptionrate": return 690;
                    case "norunstaminaconsumptionoutofcombat": return 680;
                    case "nojumpstaminaconsumptionoutofcombat": return 670;
                    default: return 100;
                }
            }

            // These cases only see applymod keys that the earlier "applymod" rule let through,
            // because that rule returns first for any other applymod key outside General.
            if (section.Equals("Stealth", StringComparison.OrdinalIgnoreCase))
            {
                // This prefix check runs before the switch, so every per-weapon sneak toggle
                // shares 975, between "applymodsneak" at 1000 and the global multiplier at 950.
                // "applymodsneak" itself does not match the prefix because the prefix needs the
                // trailing "for".
                if (normalizedKey.StartsWith("applymodsneakfor", StringComparison.OrdinalIgnoreCase))
                    return 975;

                switch (normalizedKey)
                {
                    case "applymodsneak": return 1000;
                    case "globalsneakdamagemultiplier": return 950;
                    case "sneakdamagestackablewithotherbonuses": return 925;
                    case "sneakdamagescaleswithsneaklevel": return 900;
                    case "sneakdamagescalebasemultiplier": return 875;
                    case "sneakdamagemultiplierpersneaklevel": return 850;
                    case "sneakxponsuccessfulsneakattack": return 800;
                    case "sneakxponsuccessfulsneakattackbaseamount": return 775;
                    case "sneakxpscaleswithsneakdamagemultiplier": return 750;
                    case "sneakxprangedattackmultiplier": return 725;
                    case "globalattackstartnoisemultiplier": return 650;
                    case "globalattackhitnoisemultiplier": return 625;
                    case "projectilelandingalertmode": return 600;
                    case "straightprojectilealertradiusmeters": return 575;
                    case "explosiveprojectilealertradiusmeters": return 550;
                    default: return 100;
                }
            }

            // In Debug, keys claimed by the debug-log presentation helper take its order first.
            // Only keys it does not claim reach the switches below.
            if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase)
                && TryGetDebugLogPresentation(normalizedKey, out string normalizedDebugSubsystem, out int debugOrder))
                return debugOrder;

            // Cheat/debug controls sit between general diagnostics and actual debug logs.
            if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase))
            {
                // Two switches run in turn. The first returns for named cheat and test-dummy keys,
                // and only its default path can break out to the second switch.
                switch (normalizedKey)
                {
                    case "debuglogging": return 2000;
                    case "verbosedebuglogging": return 1990;
                    case "valrezadebugmode": return 800;
                    case "enabledebugflytoggle": return 790;
                    case "enablenoplacementcosttoggle": return 780;
                    case "enableghostmodetoggle": return 770;
                    case "toggledebugfly": return 760;
                    case "toggledebugflykeybind": return 750;
                    case "togglenoplacementcost": return 740;
                    case "togglenoplacementcostkeybind": return 730;
                    case "toggleghostmode": return 720;
                    case "toggleghostmodekeybind": return 710;
                    case "debugmodeheal": return 700;
                    case "debugmodehealkeybind": return 690;
                    case "debugmodeaddrested": return 680;
                    case "debugmodeaddrestedkeybind": return 670;
                    case "debugmodekillallcreatures": return 668;
                    case "debugmodekillallcreatureskeybind": return 667;
                    case "debugmoderemoveloots": return 666;
                    case "debugmoderemovelootskeybind": return 665;
                    case "spawnpvptestdummy": return 650;
                    case "removepvptestdummies": return 640;
                    default:
                        // This catches any other test-dummy key, for example
                        // "pvptestdummyfullhealintervalseconds", and gives it 600. The spawn and
                        // remove keys also contain "pvptestdummy", but their explicit cases above
                        // return first.
                        if (normalizedKey.Contains("pvptestdummy"))
                            return 600;
                        break;
                }

                // Every Debug key not handled so far ends here. Unlisted keys get 100, so a Debug
                // key never reaches the blocking, hit ray or backstab rules.
                switch (normalizedKey)
                {
                    case "showstaggerbars": return 590;
                    case "showstatusmeterbars": return 580;
                    default: return 100;
                }
            }

            // Blocking section: high-value global multipliers first, then PvP/advanced knobs.
            if (normalizedSection.Contains("blockingandparry"))
            {
                // The order of checks matters because keys contain one another.
                // "pvpblockarmormultiplier" contains "blockarmormultiplier", so the !pvp guard
                // keeps it out of 950 and lets it reach 900 below.
                if (normalizedKey.Contains("blockarmormultiplier") && !normalizedKey.Contains("pvp")) return 950;
                if (normalizedKey.Contains("blockforcemultiplier") && !normalizedKey.Contains("pvp")) return 940;
                // This check has no pvp guard, so a pvp variant of the stamina rate would also get
                // 930.
                if (normalizedKey.Contains("blockstaminaconsumptionrate")) return 930;
                if (normalizedKey.Contains("blockbreakthresholdmultiplier") && !normalizedKey.Contains("pvp")) return 920;
                if (normalizedKey.Contains("pvpblockarmormultiplier")) return 900;
                if (normalizedKey.Contains("pvpblockforcemultiplier")) return 890;
                if (normalizedKey.Contains("pvpblockbreakthresholdmultiplier")) return 880;
                if (normalizedKey.Contains("parrybonusmultiplier") && !normalizedKey.Contains("pvp")) return 850;
                if (normalizedKey.Contains("pvpparrybonusmultiplier")) return 840;
                if (normalizedKey.Contains("parrywindowtimemultiplier")) return 830;
                if (normalizedKey.Contains("parryadrenalinemultiplier")) return 820;
                // Each parry-stagger row needs both the attack kind and "pve" or "pvp". A key
                // carrying neither tag falls through every rule and ends at 100.
                if (normalizedKey.Contains("canstaggerrangedattackswithparry") && normalizedKey.Contains("pve")) return 818;
                if (normalizedKey.Contains("canstaggerrangedattackswithparry") && normalizedKey.Contains("pvp")) return 817;
                if (normalizedKey.Contains("canstaggeraoeattackswithparry") && normalizedKey.Contains("pve")) return 816;
                if (normalizedKey.Contains("canstaggeraoeattackswithparry") && normalizedKey.Contains("pvp")) return 815;
                if (normalizedKey.Contains("effectiveblockanglemultiplier")) return 800;
                if (normalizedKey.Contains("blockingstaminaregenmultiplier")) return 780;
                // The running variant is excluded here. No later blocking rule matches it, so it
                // falls through to the default 100.
                if (normalizedKey.Contains("blockingmovementspeedmultiplier") && !normalizedKey.Contains("running")) return 770;
                if (normalizedKey.Contains("soulslikeblockstaminabaserate")) return 710;
                // Damage-taken rows are sorted by damage type inside this block. A key with the
                // prefix always returns from this block, even when its type is not recognized.
                if (normalizedKey.Contains("damagetakenonblockedhitmultiplier"))
                {
                    // Damage-type order, not alphabetical: generic base first, then physical
                    // (blunt, slash, pierce, chop, pickaxe) and elemental types (fire, frost,
                    // lightning, poison, spirit). Earlier keys render above later ones in the config menu.
                    if (normalizedKey.Contains("generic")) return 690;
                    // For example, "damagetakenonblockedhitmultiplierslash" skips generic and
                    // blunt and returns 670. A key naming two types takes whichever one is tested
                    // first in this sequence.
                    if (normalizedKey.Contains("blunt")) return 680;
                    if (normalizedKey.Contains("slash")) return 670;
                    if (normalizedKey.Contains("pierce")) return 660;
                    if (normalizedKey.Contains("chop")) return 650;
                    if (normalizedKey.Contains("pickaxe")) return 640;
                    if (normalizedKey.Contains("fire")) return 630;
                    if (normalizedKey.Contains("frost")) return 620;
                    if (normalizedKey.Contains("lightning")) return 610;
                    if (normalizedKey.Contains("poison")) return 600;
                    if (normalizedKey.Contains("spirit")) return 590;
                    // The prefix alone, or an unrecognized type, sorts after every named type at
                    // 580.
                    return 580;
                }
            }

            // The two mode switches must match exactly, and the other rows match by substring. A
            // Hit Ray key matching none of them drops to the final 100.
            if (section.Equals("Hit Ray", StringComparison.OrdinalIgnoreCase))
            {
                // Mode switches first, then range, thickness, start height, offset and angle.
                if (normalizedKey == "alternateenvironmenthitray") return 950;
                if (normalizedKey == "closerangehitray") return 940;
                if (normalizedKey.Contains("hitrayrange")) return 900;
                if (normalizedKey.Contains("hitraythickness")) return 880;
                if (normalizedKey.Contains("hitraystartheight")) return 860;
                if (normalizedKey.Contains("hitrayoffset")) return 850;
                if (normalizedKey.Contains("hitrayangle")) return 830;
            }

            if (section.Equals("Backstab", StringComparison.OrdinalIgnoreCase))
            {
                // "enabled" is tested first, so a key containing both "enabled" and "angle" gets
                // 950, not 930.
                if (normalizedKey.Contains("enabled")) return 950;
                if (normalizedKey.Contains("angle")) return 930;
                // A PvP damage multiplier gets 900, just below the general damage multiplier at
                // 910. The else-if only runs when the first condition fails.
                if (normalizedKey.Contains("pvp") && normalizedKey.Contains("damagemultiplier")) return 900;
                else if (normalizedKey.Contains("damagemultiplier")) return 910;
                // These two checks only run when no damage-multiplier check returned, so a key
                // containing both "ding" and "damagemultiplier" never reaches 880.
                if (normalizedKey.Contains("ding")) return 880;
                if (normalizedKey.Contains("stackable")) return 860;
            }

            // Every key no rule claims shares 100, which is also the default inside the
            // per-section switches.
            return 100;
        }
        /// <summary>
        /// Runs the preset action and returns a map from each entry to the value the action wants,
        /// without committing anything. It throws on a null action, on a nested call, and on
        /// unverified hooks after startup has finished.
        /// </summary>
        private static Dictionary<ConfigEntryBase, object> CapturePresetTargetValues(Action presetAction)
        {
            if (presetAction == null)
                throw new ArgumentNullException(nameof(presetAction));
            // Nesting is rejected because both paths clear the shared StagedPresetValues map in
            // finally, so an inner call would erase what the outer call had gathered.
            if (PresetValueStagingActive)
                throw new InvalidOperationException("Nested GCO preset staging is not supported.");

            // Before the value hooks are verified, startup preset switches capture the
            // target by writing through instead of staging.
            if (!ConfigValueHooksVerified)
            {
                // Without verified hooks, values can only be captured by write-through while
                // startup is still running. After startup the call refuses with
                // ConfigValueHooksRefusal.
                if (GcoStartupComplete)
                    throw new InvalidOperationException(ConfigValueHooksRefusal);
                return CapturePresetTargetValuesWritingThrough(presetAction);
            }

            // Clearing first keeps leftovers from an earlier run out of this capture.
            StagedPresetValues.Clear();
            PresetValueStagingActive = true;
            try
            {
                presetAction();
                // The copy is taken before finally clears the shared map. Returning the shared
                // dictionary itself would hand back an empty map.
                return new Dictionary<ConfigEntryBase, object>(StagedPresetValues);
            }
            finally
            {
                // The flag is reset even when the action throws, so later captures and commits are
                // not blocked.
                PresetValueStagingActive = false;
                StagedPresetValues.Clear();
            }
        }
        /// <summary>
        /// Captures preset targets by letting the action really write, then rolls every owned entry
        /// back, so the net result is only the returned map. Saving is suspended for the whole run.
        /// </summary>
        private static Dictionary<ConfigEntryBase, object> CapturePresetTargetValuesWritingThrough(Action presetAction)
        {
            // Only GcoOwnedConfigEntries are snapshotted, so only those entries are diffed and
            // restored below.
            var originalValues = new List<KeyValuePair<ConfigEntryBase, object>>(GcoOwnedConfigEntries.Count);
            foreach (var entry in GcoOwnedConfigEntries)
                originalValues.Add(new KeyValuePair<ConfigEntryBase, object>(entry, GetRawLocalConfigValue(entry)));

            var config = Instance.Config;
            bool originalSaveOnSet = config.SaveOnConfigSet;
            // Turning off save-on-set keeps the action's temporary writes, and the rollback writes
            // in finally, from being saved one by one. The flag is put back last.
            config.SaveOnConfigSet = false;
            StagedPresetValues.Clear();
            PresetValueStagingActive = true;
            // With write-through set and staging still active, the action's writes change the
            // entries themselves, which the diff below relies on.
            PresetValueWriteThrough = true;
            try
            {
                presetAction();

                // The write-through path already changed values. Reconstruct a target map from
                // everything the action added/changed; owned entries whose values did not change stay excluded.
                var capturedValues = new Dictionary<ConfigEntryBase, object>(StagedPresetValues);
                // Values already in the staged map win. Other owned entries are added only if
                // their value changed. For example, an entry at 1.0 that the action sets to 1.5 is
                // captured as 1.5, but one set to 1.0 again is left out.
                foreach (var before in originalValues)
                {
                    if (capturedValues.ContainsKey(before.Key))
                        continue;
                    object after = GetRawLocalConfigValue(before.Key);
                    // The static Equals compares boxed values by value and handles nulls, so an
                    // unchanged float or bool is not treated as changed.
                    if (!Equals(after, before.Value))
                        capturedValues[before.Key] = after;
                }
                return capturedValues;
            }
            finally
            {
                PresetValueStagingActive = false;
                PresetValueWriteThrough = false;
                StagedPresetValues.Clear();
                // The rollback happens in finally, so an exception in the action still restores
                // the snapshot. Only entries that now differ from their snapshot are reassigned.
                foreach (var original in originalValues)
                {
                    if (!Equals(GetRawLocalConfigValue(original.Key), original.Value))
                        original.Key.BoxedValue = original.Value;
                }
                config.SaveOnConfigSet = originalSaveOnSet;
            }
        }
        /// <summary>
        /// Commits a captured map and returns the entries it actually changed. An empty list means
        /// every target already matched or was filtered out. The optional predicate limits the
        /// commit to a subset of entries.
        /// </summary>
        private static List<ConfigEntryBase> ApplyPresetTargetValues(
            IReadOnlyDictionary<ConfigEntryBase, object> targets,
            Func<ConfigEntryBase, bool> predicate = null)
        {
            // A commit is refused while staging is active, so it cannot run inside a capture.
            if (PresetValueStagingActive)
                throw new InvalidOperationException("Cannot commit GCO preset values while preset staging is active.");

            var changedEntries = new List<ConfigEntryBase>();
            foreach (var target in targets)
            {
                ConfigEntryBase entry = target.Key;
                // Null keys and entries rejected by the predicate are skipped, and neither appears
                // in the result.
                if (entry == null || (predicate != null && !predicate(entry)))
                    continue;
                // Entries already at the target value are not written, so the result lists only
                // entries whose value really changed.
                if (Equals(GetRawLocalConfigValue(entry), target.Value))
                    continue;

                entry.BoxedValue = target.Value;
                changedEntries.Add(entry);
            }
            return changedEntries;
        }
        /// <summary>
        /// Runs a capture and then a commit in one call. In write-through mode the capture rolls
        /// its own writes back, so the commit's writes are the only ones that remain.
        /// </summary>
        private static List<ConfigEntryBase> ApplyPresetTransaction(
            Action presetAction,
            Func<ConfigEntryBase, bool> predicate = null)
        {
            return ApplyPresetTargetValues(CapturePresetTargetValues(presetAction), predicate);
        }
        /// <summary>
        /// Handles the "recommended" and "vanilla" ruleset buttons. It returns true when this
        /// change was one of those buttons turned on, whether the preset was applied or refused,
        /// and false when the change should be handled elsewhere.
        /// </summary>
        private bool ProcessGeneralPresetToggles(ConfigEntryBase changed)
        {
            // _processingGlobalRulesetButton is set while a preset is being applied, so any change
            // that arrives during that time returns false here instead of starting a second run.
            if (_processingGlobalRulesetButton || SetToGoosRuleset == null || SetToVanillaRuleset == null)
                return false;
            bool isVanillaRequest = changed == SetToVanillaRuleset;
            // Only a switch to true on one of the two buttons proceeds. Resetting a button to
            // false, a non-bool value or a null change all return false.
            if ((!isVanillaRequest && changed != SetToGoosRuleset)
                || changed?.BoxedValue as bool? != true)
                return false;

            // A synced client without host or admin permission has both buttons reset to false,
            // and the change counts as consumed without touching any preset value.
            if (IsConditionalSyncClientReplica() && !HasGcoServerConfigPermission())
            {
                // Leave client-owned preference values untouched while restoring the display button.
                SetToGoosRuleset.Value = false;
                SetToVanillaRuleset.Value = false;
                Logger.LogWarning("GCO presets are server-controlled while connected. Valheim host/admin permission is required.");
                return true;
            }

            // With unverified hooks the preset is refused outright at this point, unlike the
            // startup write-through allowed in CapturePresetTargetValues.
            if (!ConfigValueHooksVerified)
            {
                SetToGoosRuleset.Value = false;
                SetToVanillaRuleset.Value = false;
                Logger.LogError(ConfigValueHooksRefusal);
                return true;
            }

            if (ShouldLogDebug("Configuration", "preset-request", 0.5f))
                WriteDebugEvent("Configuration", $"Preset request: {(isVanillaRequest ? "vanilla" : "recommended")}, clientReplica={IsConditionalSyncClientReplica()}.");

            // Chat broadcasts are suppressed and runtime refreshes are batched for the whole run.
            // All three are undone in finally.
            _processingGlobalRulesetButton = true;
            _suppressGcoChatBroadcast = true;
            BeginConfigRuntimeRefreshBatch();
            try
            {
                // Retired entries are removed before the preset runs, so the preset and the save
                // that follows only see current keys.
                RemoveRetiredInputConfigEntries();
                RemoveRetiredPrefabHitRayRangeEntries();
                RemoveRetiredSdwConfigEntries();
                RemoveRetiredSwingStaminaConfigEntries();
                RemoveRetiredStaffSummonCapEntries();
                RemoveRelocatedConfigEntries();
                RemoveRetired221ConfigEntries();

                // Apply the chosen preset family.
                ApplyPresetTransaction(
                    isVanillaRequest ? ApplyVanillaPresetValues : (Action)SetToGooRulesetValues,
                    null);

                // Both buttons are reset before Config.Save, so the saved file stores them as
                // false.
                SetToVanillaRuleset.Value = false;
                SetToGoosRuleset.Value = false;
                Config.Save();
                if (isVanillaRequest)
                {
                    Logger.LogInfo("Set to vanilla (All): combat/balance entries use vanilla/no-op Valheim values.");
                    BroadcastGcoChatMessage("Set to vanilla (All) <GCO>", false);
                }
                else
                {
                    Logger.LogInfo("Set to recommended (All): done; the button is back to false. Edit individual entries freely.");
                    BroadcastGcoChatMessage("Set to recommended (All) <GCO>", false);
                }
                return true;
            }
            finally
            {
                // The resets are repeated in finally, so the buttons still return to false when
                // the preset throws. The refresh batch is closed last, after the flags are
                // cleared.
                SetToVanillaRuleset.Value = false;
                SetToGoosRuleset.Value = false;
                _suppressGcoChatBroadcast = false;
                _processingGlobalRulesetButton = false;
                EndConfigRuntimeRefreshBatch();
            }
        }
        // Remove the retired per-attack hit-stop enable toggles from every weapon preset section.
        private int RemoveRemovedHitStopEnableConfigEntries()
        {
            // Five attack slots per weapon section, each removed in all three key spellings. The
            // total counts every spelling actually removed.
            int removed = 0;

            foreach (var weaponSection in WeaponPresetSections)
            {
                removed += RemoveScopedPresetEntryVariants(weaponSection.Section, "Primary1EnableHitStopOnHit");
                removed += RemoveScopedPresetEntryVariants(weaponSection.Section, "Primary2EnableHitStopOnHit");
                removed += RemoveScopedPresetEntryVariants(weaponSection.Section, "Primary3EnableHitStopOnHit");
                removed += RemoveScopedPresetEntryVariants(weaponSection.Section, "Primary4EnableHitStopOnHit");
                removed += RemoveScopedPresetEntryVariants(weaponSection.Section, "SecondaryEnableHitStopOnHit");
            }

            return removed;
        }
        private int RemoveRemovedAttackLifecycleFallbackConfigEntries()
        {
            // Removes FullAttackAnimationDurationSeconds rows for nine attack names from each
            // weapon's Animation section. For example, "Primary1" gives
            // "Primary1FullAttackAnimationDurationSeconds".
            int removed = 0;
            foreach (var weaponSection in WeaponPresetSections)
            {
                string animationSection = WeaponFeatureSection(weaponSection.Section, "Animation");
                foreach (string attack in new[]
                {
                    "Primary1", "Primary2", "Primary3", "Primary4",
                    "ModdedPrimary2", "ModdedPrimary3", "ModdedPrimary4",
                    "Secondary", "ModdedSecondary"
                })
                {
                    removed += RemoveScopedPresetEntryVariants(
                        animationSection,
                        attack + "FullAttackAnimationDurationSeconds");
                }
            }

            // The "Sledge - Alt Moveset" animation section is handled with the same nine names,
            // outside the weapon loop.
            string altAnimationSection = WeaponFeatureSection("Sledge - Alt Moveset", "Animation");
            foreach (string attack in new[]
            {
                "Primary1", "Primary2", "Primary3", "Primary4",
                "ModdedPrimary2", "ModdedPrimary3", "ModdedPrimary4",
                "Secondary", "ModdedSecondary"
            })
            {
                removed += RemoveScopedPresetEntryVariants(
                    altAnimationSection,
                    attack + "FullAttackAnimationDurationSeconds");
            }
            return removed;
        }
        /// <summary>
        /// Runs once per startup decision. A fresh file gets the recommended preset, and an older
        /// existing file has stale keys removed and its values migrated. Both paths stamp "2.3.0"
        /// and save once.
        /// </summary>
        private void ProcessConfigVersionOverwrite()
        {
            // With no version entry there is nothing to compare or stamp, so migration is skipped.
            if (ConfigVersion == null) return;
            // The startup decision is evaluated lazily and only once. Its flags decide whether a
            // bump is needed and whether a file already existed.
            if (!_startupConfigVersionDecisionInitialized)
                EvaluateStartupConfigVersionDecision();
            if (!_startupConfigVersionNeedsBump)
                return;

            // A fresh file returns early, so none of the removal steps below run for it.
            if (!_startupHadExistingConfigFile)
            {
                // For a fresh file, apply the recommended values before stamping the version.
                BeginConfigRuntimeRefreshBatch();
                try
                {
                    ApplyPresetTransaction(SetToGooRulesetValues);
                    // The version is stamped after the preset transaction and before the save, so
                    // the first saved file holds both.
                    ConfigVersion.Value = "2.3.0";
                    Config.Save();
                }
                finally
                {
                    EndConfigRuntimeRefreshBatch();
                }
                Logger.LogInfo("Created fresh config version 2.3.0, set to the recommended settings before first save.");
                return;
            }

            // The old version is read before it is overwritten, because the migration log below
            // reports it.
            string previousVersion = ConfigVersion.Value;

            // Each removal step returns how many entries it removed. The total only feeds the
            // summary log at the end.
            int removed = RemoveRetiredInputConfigEntries();
            removed += RemoveRetiredPrefabHitRayRangeEntries();
            removed += RemoveRetiredSdwConfigEntries();
            removed += RemoveRetiredSwingStaminaConfigEntries();
            removed += RemoveRetiredStaffSummonCapEntries();
            removed += RemoveRelocatedConfigEntries();
            removed += RemoveRenamedBlockConfigEntries();
            removed += RemoveCompactConfigEntriesReplacedBySpacedNames();
            removed += RemoveGeneralFeatureScopedPresetEntries();
            removed += RemoveRemovedHitStopEnableConfigEntries();
            removed += RemoveRemovedAttackLifecycleFallbackConfigEntries();
            removed += RemoveDeprecatedGlobalPresetEntries();
            removed += RemoveUnsupportedPrimary4ConfigEntries();
            removed += RemoveOrphanedConfigEntry("Debug", "DebugModeSetSpawnPoint");
            removed += RemoveOrphanedConfigEntry("Debug", "DebugModeSetSpawnPointKeybind");
            removed += RemoveScopedPresetEntryVariants("Debug", "PvpTestDummyFullHealIntervalSeconds");
            removed += RemoveScopedPresetEntryVariants("Spears - Animation", "UseAtgeirMoveset");
            removed += RemoveRetired221ConfigEntries();
            // This removes a whole section rather than single keys.
            removed += RemoveOrphanedConfigSection("Sledges - Running Attack");
            // Each retired sledge direct hit-ray key is removed in all three spellings through
            // RemoveScopedPresetEntryVariants.
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary1DirectHitRayStartHeightMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary1DirectHitRayRangeMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary1DirectHitRayAngleDegrees");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary1DirectHitRayThicknessMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary2DirectHitRayStartHeightMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary2DirectHitRayRangeMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary2DirectHitRayAngleDegrees");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "Primary2DirectHitRayThicknessMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "RunningDirectHitRayStartHeightMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "RunningDirectHitRayRangeMeters");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "RunningDirectHitRayAngleDegrees");
            removed += RemoveScopedPresetEntryVariants("Sledges - Hit Ray", "RunningDirectHitRayThicknessMeters");

            Logger.LogInfo($"Config version '{previousVersion}' is older than 2.3.0; preserving compatible existing values and setting only newly added or failed-to-inherit tuning entries to migration defaults (recommended for lock-on, vanilla otherwise). New per-weapon feature permission gates retain passthrough defaults.");
            // The value migration runs after every removal, so retired keys are gone before values
            // are carried over.
            ApplyVanillaFallbackThenRestoreInheritedValues();

            // Stamp the current version before the single explicit save, preserving compatible
            // customized values instead of replacing the user's file.
            ConfigVersion.Value = "2.3.0";
            // This is the only save on the migration path, so the removals, migrated values and
            // new version are written together.
            Config.Save();

            // Nothing is logged when nothing was removed. One removal reads "entry" and, for
            // example, 3 reads "entries".
            if (removed > 0)
                Logger.LogInfo($"Removed {removed} stale or renamed config entr{(removed == 1 ? "y" : "ies")} during version migration.");
        }
        // Removes retired ruleset buttons from General and the feature sections.
        private int RemoveGeneralFeatureScopedPresetEntries()
        {
            // Removes old apply and reset buttons in two passes. The first pass covers feature
            // keys in General. The second covers each feature's own section, both the plain keys
            // and per-weapon variants.
            int removed = 0;
            foreach (string feature in new[]
            {
                "FeatureDamage", "FeatureHyperArmor", "FeatureCounterDamage", "FeatureHitStop",
                "FeatureAttackMovementAndLunge", "FeatureAttackRotation", "FeatureHitRayAndAINoise",
                "FeatureHitRay", "FeatureAINoise", "FeatureStealthAttributes",
                "FeatureMultiTargetPenalty", "FeaturePvp", "FeaturePlayerStats", "FeatureResources",
                "FeatureBlockingAndParry", "FeatureStaffSpawnedEntities"
            })
            {
                // For example, "FeatureHitStop" gives "ApplyGooRulesetToFeatureHitStop" and
                // "ResetFeatureHitStopToVanilla".
                removed += RemoveScopedPresetEntryVariants("General", "ApplyGooRulesetTo" + feature);
                removed += RemoveScopedPresetEntryVariants("General", "Reset" + feature + "ToVanilla");
            }
            foreach (var feature in new[]
            {
                ("Damage", "Damage"), ("Hyperarmor", "Hyperarmor"), ("Counter Damage", "CounterDamage"),
                ("Hit-Stop / Hitlag", "HitStop"), ("Attack movement and lunge", "AttackMovementAndLunge"), ("Attack rotation", "AttackRotation"),
                ("Hit ray and AI noise", "HitRayAndAINoise"), ("Hit Ray", "HitRay"),
                ("Stealth Attributes", "StealthAttributes"), ("Stealth", "Stealth"),
                ("Multi target penalty", "MultiTargetPenalty"), ("PvP Damage", "Pvp"),
                ("Player", "PlayerStats"), ("Resources, stamina, eitr, and adrenaline", "Resources"),
                ("Blocking and Parry", "BlockingAndParry"),
                ("Staff spawned entities", "StaffSpawnedEntities")
            })
            {
                // Each tuple pairs a section title with the feature name used inside its keys. For
                // example, ("Hit Ray", "HitRay") targets keys such as "ApplyGooRulesetToHitRay" in
                // the "Hit Ray" section.
                string section = feature.Item1;
                string featureName = feature.Item2;
                removed += RemoveScopedPresetEntryVariants(section, "ApplyGooRulesetTo" + featureName);
                removed += RemoveScopedPresetEntryVariants(section, "Reset" + featureName + "ToVanilla");
                foreach (var weaponSection in WeaponPresetSections)
                {
                    string weaponLabel = weaponSection.MovesetTitle;
                    // Per-weapon variants append "For" plus the moveset title. A title T gives
                    // "ApplyGooRulesetToHitRayForT" and "ResetHitRayForTToVanilla".
                    removed += RemoveScopedPresetEntryVariants(section, "ApplyGooRulesetTo" + featureName + "For" + weaponLabel);
                    removed += RemoveScopedPresetEntryVariants(section, "Reset" + featureName + "For" + weaponLabel + "ToVanilla");
                }
            }
            return removed;
        }
        private int RemoveDeprecatedGlobalPresetEntries()
        {
            // Each of these calls also covers the pretty and legacy spellings of its key.
            int removed = 0;
            // Generic button keys, retired weapon-category switches and keys renamed or removed in earlier versions.
            removed += RemoveScopedPresetEntryVariants("General", "ApplyGooRuleset");
            removed += RemoveScopedPresetEntryVariants("General", "ApplyGooRulesetToWeaponCategories");
            removed += RemoveScopedPresetEntryVariants("General", "ResetWeaponCategoriesToVanilla");
            removed += RemoveScopedPresetEntryVariants("General", "SetToVanillaRuleset");
            removed += RemoveScopedPresetEntryVariants("General", "SyncConfigInMultiplayer");
            removed += RemoveScopedPresetEntryVariants("General", "LimitGuestsAuthority");
            removed += RemoveScopedPresetEntryVariants("General", "AffectPlayersOnlyForOutgoingStagger");
            removed += RemoveScopedPresetEntryVariants("Player", "DoMaxDamage");
            // Per-weapon keys are built from Label, so every label in FeatureToggleWeapons
            // is covered.
            foreach (var weaponToggle in FeatureToggleWeapons)
            {
                // "ApplyModFor" variants are removed from General, and hit-ray/noise variants from
                // their old combined section.
                removed += RemoveScopedPresetEntryVariants("General", "ApplyModFor" + weaponToggle.Label);
                removed += RemoveScopedPresetEntryVariants("Hit ray and AI noise", "ApplyModHitRayAndAINoiseFor" + weaponToggle.Label);
            }
            // The individual keys are removed before their section, then whole retired sections
            // are dropped. Each return value adds to the same total.
            removed += RemoveScopedPresetEntryVariants("Hit ray and AI noise", "ApplyModHitRayAndAINoise");
            removed += RemoveOrphanedConfigSection("Hit ray and AI noise");
            removed += RemoveOrphanedConfigSection("Pickaxes - Hit Ray");
            removed += RemoveOrphanedConfigSection("Pickaxes - Multi Target Penalty");
            return removed;
        }
        private int RemoveRetired221ConfigEntries()
        {
            // Retired lock-on, misc, crosshair and hold-lock-on visual or range keys are each
            // removed in all three spellings.
            int removed = RemoveScopedPresetEntryVariants(LockOnSection, "LockOnSymbolBloom");
            removed += RemoveScopedPresetEntryVariants(MiscSection, "MoreLightningVisualEffectsOnHit");
            foreach (string visualSetting in new[]
            {
                "CrosshairBloom", "CrosshairChromaticAberration", "CrosshairChromaticSeparation",
                "CrosshairChromaticAngle", "CrosshairChromaticOpacity"
            })
                removed += RemoveScopedPresetEntryVariants(CrosshairSection, visualSetting);
            removed += RemoveScopedPresetEntryVariants(HoldLockOnSection, "MeleeLockOnRange");
            removed += RemoveScopedPresetEntryVariants(HoldLockOnSection, "RangedLockOnRange");
            // Each ranged weapon name is pluralized for its section. "Bow" gives section "Bows -
            // Jump Attack", plus keys "ApplyModJumpAttacksOptionsToBow" and
            // "ResetJumpAttacksForBowToVanilla" in the jump attack section.
            foreach (string rangedWeapon in new[] { "Bow", "Crossbow" })
            {
                removed += RemoveScopedPresetEntryVariants(rangedWeapon + "s - Jump Attack", "JumpAttackRestrictionMode");
                removed += RemoveScopedPresetEntryVariants(JumpAttackSection, "ApplyModJumpAttacksOptionsTo" + rangedWeapon);
                removed += RemoveScopedPresetEntryVariants(JumpAttackSection, "ResetJumpAttacksFor" + rangedWeapon + "ToVanilla");
            }
            return removed;
        }
        // Cover all key spellings the same setting may have used.
        private int RemoveScopedPresetEntryVariants(string section, string compactKey)
        {
            // The result is the total removed across the compact key, its PrettyConfigKey form and
            // its LegacyTitleConfigKey form, all looked up in the same section.
            return RemoveOrphanedConfigEntry(section, compactKey)
                + RemoveOrphanedConfigEntry(section, PrettyConfigKey(compactKey))
                + RemoveOrphanedConfigEntry(section, LegacyTitleConfigKey(compactKey));
        }
    }
}
