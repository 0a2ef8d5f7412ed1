/*
 * Controls the plugin's lifecycle and sorts its config entries. Awake runs a fixed, ordered list
 * of named startup steps; the first exception logs the step's name, shuts the runtime down and
 * removes the component. CompleteStartup subscribes to Config.SettingChanged, and
 * OnGcoSettingChanged then passes each changed entry to every subsystem handler and either queues
 * it for a batch refresh or refreshes it at once. Update polls queues and input every frame. When
 * gameplay is switched off, Update cleans up once, and when gameplay returns it refreshes once,
 * using _modDisabledRuntimeCleanupApplied to tell the two apart. ShutdownRuntime runs only once
 * and isolates each teardown step, so one failing step does not stop the rest.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Puts a config entry into a weapon feature group by matching substrings of its normalized
        /// key and suffixes of its section. The shared flags above the switch let some features
        /// exclude others. For example, a key containing "damagetostaggeredenemy" sets execution,
        /// so Staggering rejects it even though it contains "stagger", and Damage rejects it too.
        /// Features are not exclusive in general: a key containing both "runningattack" and
        /// "damage" returns true for RunningAttacks and for Damage.
        /// </summary>
        private static bool EntryBelongsToWeaponFeature(ConfigEntryBase entry, ModFeature feature)
        {
            // Sections are matched with case-insensitive EndsWith. Keys are matched with plain
            // Contains and == against the lowercase, run-together literals below.
            string section = entry.Definition.Section;
            string key = NormalizeCommandKey(entry.Definition.Key);
            bool hyperArmor = key.Contains("hyperarmor");
            bool execution = key.Contains("damagetostaggeredenemy") || key.Contains("execution");
            // Every key in a section ending in "Backstab" counts as flank, whatever its name.
            bool flank = key.Contains("flank") || section.EndsWith("Backstab", StringComparison.OrdinalIgnoreCase);
            // Because && binds tighter than ||, a key containing "backstab" counts as stealth only
            // when it is not already flank, so flank wins for backstab keys in a Backstab section.
            bool stealthAttributes = key.Contains("sneak") || key.Contains("noise")
                || !flank && key.Contains("backstab")
                || section.EndsWith(" - Sneak", StringComparison.OrdinalIgnoreCase)
                || section.EndsWith(" - Stealth", StringComparison.OrdinalIgnoreCase);
            // Keys with "taken" or "mitigation" describe damage received, so both Staggering and
            // Damage reject them.
            bool defensiveMitigation = key.Contains("mitigation") || key.Contains("taken");

            switch (feature)
            {
                case ModFeature.Spread:
                    return key.Contains("spread");
                case ModFeature.RunningAttacks:
                    return key.Contains("runningattack")
                        || section.EndsWith("Running Attack", StringComparison.OrdinalIgnoreCase);
                case ModFeature.JumpAttacks:
                    return key.Contains("jumpattack")
                        || section.EndsWith("Jump Attack", StringComparison.OrdinalIgnoreCase);
                case ModFeature.RollAttacks:
                    return key.Contains("rollattack")
                        || section.EndsWith("Roll Attack", StringComparison.OrdinalIgnoreCase);
                case ModFeature.Pvp:
                    // This key has no "pvp" in it, so it needs an exact match to join the PvP
                    // group.
                    return key.Contains("pvp") || key == "damagetakenfromplayersmultiplier";
                case ModFeature.HyperArmor:
                    return hyperArmor;
                case ModFeature.Execution:
                    return execution;
                case ModFeature.Flanking:
                    return flank;
                case ModFeature.HitStop:
                    return key.Contains("hitstop");
                case ModFeature.Knockback:
                    // A hyper-armor knockback key stays in HyperArmor only. Apart from that, any
                    // key containing "knockbackforce" qualifies, but a key that merely contains
                    // "knockbackmultiplier" does not; only the exact key does.
                    return !hyperArmor
                        && (key.Contains("knockbackforce") || key == "knockbackmultiplier");
                case ModFeature.CounterDamage:
                    return key.Contains("counterdamage");
                case ModFeature.Staggering:
                    // Stagger and poise keys that already belong to hyper armor, execution, flank
                    // or damage-taken are left out here.
                    return !hyperArmor && !execution && !flank && !defensiveMitigation
                        && (key.Contains("stagger") || key.Contains("poise"));
                case ModFeature.Blocking:
                    // A key that mentions both block and hitbox goes to HitRay instead of
                    // Blocking. Parry keys always count here unless they are hyper-armor keys.
                    return !hyperArmor
                        && ((key.Contains("block") && !key.Contains("hitbox"))
                            || key.Contains("parry"));
                case ModFeature.AttackMovement:
                    // A movement speed multiplier counts as attack movement only when it is tied
                    // to jump, running or roll.
                    return key.Contains("lunge")
                        || key.Contains("attackmovement")
                        || (key.Contains("movementspeedmultiplier")
                            && (key.Contains("jump") || key.Contains("running") || key.Contains("roll")));
                case ModFeature.AttackRotation:
                    return key.Contains("rotation");
                case ModFeature.Animation:
                    return key.Contains("usealternatemoveset")
                        || key.Contains("animationspeed")
                        || key.Contains("recoveryspeed")
                        || key.Contains("reload")
                        || key.Contains("drawspeed")
                        || key.Contains("rollactiondelay")
                        || key == "rollactionwindowseconds"
                        || key.Contains("allowattackduringroll");
                case ModFeature.HitRay:
                    return key.Contains("hitray") || key.Contains("hitbox") || key.Contains("hitterrain");
                case ModFeature.MultiTargetPenalty:
                    return key.Contains("multitarget") || key.Contains("multihit")
                        || key.Contains("hitthrough") || key.Contains("lowerdamageperhit");
                case ModFeature.StealthAttributes:
                    return stealthAttributes;
                case ModFeature.Resources:
                    // Block stamina and parry adrenaline keys are left out here because Blocking
                    // takes block and parry keys.
                    return (key.Contains("stamina") && !key.Contains("block"))
                        || key.Contains("eitr")
                        || (key.Contains("adrenaline") && !key.Contains("parry"))
                        || key.Contains("durability")
                        || key.Contains("unbreakable")
                        || key.Contains("healthconsumption");
                case ModFeature.Damage:
                    // Damage is the catch-all group. It takes any remaining damage, chop or
                    // pickaxe key once the hyper-armor, execution, flank, stealth, damage-taken,
                    // block and counter keys are removed.
                    return !hyperArmor && !execution && !flank && !stealthAttributes && !defensiveMitigation
                        && !key.Contains("block") && !key.Contains("counter")
                        && (key.Contains("damage") || key.Contains("chop") || key.Contains("pickaxe"));
                // Any feature not listed above owns no entries.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns its argument unchanged. Binding and reset both go through it, so the two flank
        /// facing controls share one default rule.
        /// </summary>
        private static bool DefaultStaggerFacingProtection(bool recommended)
        {
            return recommended;
        }

        /// <summary>
        /// Binds both controls with the recommended default (true). The Staggering entry covers
        /// flank-caused facing; the Backstab entry covers the PvP staggered-target rule.
        /// </summary>
        private void BindFlankFacingControls()
        {
            KeepFacingWhenStaggeredByFlank = BindConfig("Staggering", "KeepFacingWhenStaggeredByFlank", DefaultStaggerFacingProtection(true),
                "On: players, PvP dummies and creatures keep their facing when a qualifying GCO flank hit causes their stagger, even with their general Keep facing when staggered setting Off. Uses that hit's flank eligibility, including the PvP staggered-target rule; a previous flank hit, parry or unrelated stagger does not qualify. A stronger nonstacking damage bonus winning does not cancel the flank's facing protection. Only facing changes. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
            FlankDoesNotTriggerOnStaggeredInPvp = BindConfig("Backstab", "FlankDoesNotTriggerOnStaggeredInPvp", DefaultStaggerFacingProtection(true),
                "On: a player's hit cannot trigger GCO flank damage, flank stagger, flank-facing protection or the flank ding on another player or PvP dummy who is already staggered. The target's owner checks before this hit acts, including a pending stagger animation; the first hit that causes stagger can still flank. PvE, other bonuses and other sounds are unchanged. Off keeps the normal flank conditions. Not set by weapon YAML. Server-authoritative when Sync config is On; recommended On, vanilla Off.");
        }

        /// <summary>
        /// Sets both controls back to the chosen preset. It skips any entry that is still null,
        /// which happens when binding never ran.
        /// </summary>
        private static void ResetFlankFacingControls(bool recommended)
        {
            if (KeepFacingWhenStaggeredByFlank != null)
                KeepFacingWhenStaggeredByFlank.Value = DefaultStaggerFacingProtection(recommended);
            if (FlankDoesNotTriggerOnStaggeredInPvp != null)
                FlankDoesNotTriggerOnStaggeredInPvp.Value = DefaultStaggerFacingProtection(recommended);
        }

        /// <summary>
        /// Suppresses the flank only when all four conditions hold, and it checks the cheap config
        /// tests before the per-hit ones. If the entry is missing or Off, this returns false and
        /// the normal flank rules apply.
        /// </summary>
        private static bool SuppressFlankOnStaggeredPvpTarget(Character victim, Character attacker)
        {
            return FlankDoesNotTriggerOnStaggeredInPvp != null
                && FlankDoesNotTriggerOnStaggeredInPvp.Value
                && IsPvpHyperArmorHit(victim, attacker)
                && IsInStaggerWindow(victim);
        }

        /// <summary>
        /// A hit qualifies only if it is non-null, has bound metadata and that metadata is marked
        /// FlankEligible. A hit without metadata never counts as a flank.
        /// </summary>
        private static bool IsQualifyingFlankHit(HitData hit)
        {
            return hit != null && TryGetBoundHitMetadata(hit, out HitMetadataRecord metadata) && metadata.FlankEligible;
        }

        /// <summary>
        /// Maps keys that used to sit in the old "Player" section to the section they now belong
        /// to. Unknown keys return null, which lets callers choose their own fallback.
        /// </summary>
        private static string GetFormerPlayerConfigSection(string key)
        {
            switch (NormalizeCommandKey(key))
            {
                case "globalplayerdamagetakenmultiplier":
                case "playerdamagetobuildingsmultiplier":
                    return "Damage";
                case "playerjumpforcemultiplier":
                case "falldamagebasestartheight":
                case "disablejumpattackswhilewearingfeathercape":
                case "airbornenaturaldecelerationratemultiplier":
                case "attackmovementgroundingmode":
                case "airbornerotationfactor":
                case "airbornemovementmultiplier":
                case "airbornehorizontaldecelerationfloor":
                case "falldamagestartheight":
                case "falldamagescaleswithjumplevel":
                case "falldamagestartheightgainperjumplevel":
                case "falldamagepermeter":
                case "falldamagecap":
                    return JumpAttackSection;
                case "playerwalkspeedmultiplier":
                case "playercrouchspeedmultiplier":
                case "equipunequiparmorwhilerunning":
                case "walkrotationfactor":
                case "playerrunspeedmultiplier":
                case "playerjogspeedmultiplier":
                case "sprintrotationfactor":
                case "jogrotationfactor":
                case "equipunequipweaponwhilerunning":
                    return RunningAttackSection;
                case "rollanimationspeed":
                    return "Animation";
                case "rolldistancemultiplier":
                    return "Attack movement and lunge";
                case "playerbasecarryweight":
                case "playersizemultiplier":
                case "playerbasearmor":
                    return StatsResourcesSection;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives the current section for an entry that used to sit in an older section. For
        /// example, ("Player", a key normalizing to "playerrunspeedmultiplier") returns
        /// RunningAttackSection, and any other Player key falls back to StatsResourcesSection.
        /// Sections with no special rule come back unchanged.
        /// </summary>
        private static string GetOrganizedGlobalConfigSection(string section, string key)
        {
            string normalizedKey = NormalizeCommandKey(key);
            if (section.Equals("Player", StringComparison.OrdinalIgnoreCase))
            {
                return GetFormerPlayerConfigSection(key) ?? StatsResourcesSection;
            }

            // Every old Resources key moves to the stats section, except the run-stamina drain
            // key, which moves to the jump attack section.
            if (section.Equals("Resources", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedKey == "drainrunstaminaduringattacksandairborne"
                    ? JumpAttackSection
                    : StatsResourcesSection;
            }

            // Only the two airborne lunge keys leave this section; its other keys stay where they
            // are.
            if (section.Equals("Attack movement and lunge", StringComparison.OrdinalIgnoreCase)
                && (normalizedKey == "normalizelungewhileairborne"
                    || normalizedKey == "disablelungemultiplierwhilegliding"))
            {
                return JumpAttackSection;
            }

            return section;
        }

        /// <summary>
        /// Lets an entry that moved sections pick up values saved under its old section. Each
        /// old-section alias is mapped to the new definition in RelocatedConfigDefinitions. The old
        /// value is then captured only when the startup config holds no value for the entry under
        /// its new section, so an explicit new-section value wins. An entry whose section did not
        /// change is left alone.
        /// </summary>
        private void InheritOrganizedGlobalConfig<T>(ConfigEntry<T> entry, string previousSection, string key)
        {
            if (entry.Definition.Section.Equals(previousSection, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Saved files may use any of three key spellings. The indexer assignment below
            // overwrites existing keys, so spellings that turn out to be identical cause no error.
            string[] aliases = new[] { PrettyConfigKey(key), key, LegacyTitleConfigKey(key) };
            foreach (string alias in aliases)
            {
                RelocatedConfigDefinitions[new ConfigDefinition(previousSection, alias)] = entry.Definition;
            }

            if (!TryGetStartupRawConfigValue(entry.Definition.Section, aliases, out _, out _))
            {
                CaptureStartupInheritedConfigValue(entry, previousSection, aliases);
            }
        }

        /// <summary>
        /// True only when the key is one of the former Player keys and the entry now sits in
        /// exactly its mapped section. For example, a key normalizing to "rollanimationspeed"
        /// qualifies in "Animation" and in no other section.
        /// </summary>
        private static bool IsFormerPlayerGlobalEntry(ConfigEntryBase entry)
        {
            string formerSection = GetFormerPlayerConfigSection(entry.Definition.Key);
            return formerSection != null
                && formerSection.Equals(entry.Definition.Section, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers extra old-section spellings for an entry. Unlike InheritOrganizedGlobalConfig,
        /// it does not skip an unchanged section and does not check the new section's raw value. It
        /// captures a value only when _startupInheritedConfigValues has no key for this entry yet,
        /// so the first capture for an entry is kept.
        /// </summary>
        private void InheritAdditionalGlobalConfigAliases<T>(ConfigEntry<T> entry, string previousSection, params string[] aliases)
        {
            foreach (string alias in aliases)
            {
                RelocatedConfigDefinitions[new ConfigDefinition(previousSection, alias)] = entry.Definition;
            }

            if (!_startupInheritedConfigValues.ContainsKey(entry))
            {
                CaptureStartupInheritedConfigValue(entry, previousSection, aliases);
            }
        }

        /// <summary>
        /// Usable only after Awake has assigned Instance, because it reads the logger through that
        /// instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log
        {
            get { return Instance.Logger; }
        }

        /// <summary>
        /// Batches are counted rather than flagged, so nested batches keep the batch active until
        /// the outermost one ends.
        /// </summary>
        private static bool _configRuntimeRefreshBatchActive
        {
            get { return _configRuntimeRefreshBatchDepth > 0; }
        }

        /// <summary>
        /// Both category properties return the same AllFeatureWeaponCategories array.
        /// </summary>
        private static WeaponCategory[] StaggerFeatureWeaponCategories
        {
            get { return AllFeatureWeaponCategories; }
        }

        private static WeaponCategory[] StealthAttributeWeaponCategories
        {
            get { return AllFeatureWeaponCategories; }
        }

        /// <summary>
        /// False while gameplay is off, and also while the current call is running in the Vanilla
        /// Viking bypass.
        /// </summary>
        private static bool ModActive
        {
            get { return GcoGameplayEnabled && !VanillaVikingBypassesCurrentCall; }
        }

        private void Awake()
        {
            // Set before any startup step runs, so Log and other static helpers can reach the
            // instance during startup.
            Instance = this;
            // The order matters. The config value hooks are installed before settings are bound
            // and checked only after the save hook is in place. Saved configuration loads only
            // after binding and the setting policies. Weapon YAML loads before its sync and game
            // hooks are registered. CompleteStartup comes last, so startup is marked complete only
            // after every earlier step has returned.
            var startupSteps = new[]
            {
                ("checking game members", (Action)VerifyRequiredNativeMembers),
                ("installing the config value hooks", (Action)PatchConfigEntryValueAccessors),
                ("checking Smoothbrain Dual Wield", (Action)InitializeSmoothbrainDualWieldCompatibility),
                ("starting ConditionalConfigSync", (Action)InitializeConditionalConfigSync),
                ("binding settings", (Action)BindConfig),
                ("finishing setting policies", (Action)FinalizeConfigEntryPolicies),
                ("building setting views", (Action)InitializeConfigViewScopes),
                ("building setting pages", (Action)BuildLayoutPages),
                ("installing the config save hook", (Action)PatchGcoConfigFileSave),
                ("checking the config value hooks", (Action)VerifyConfigValueAccessors),
                ("loading the saved configuration", (Action)FinalizeBoundConfiguration),
                ("checking feature toggles", (Action)AuditFeatureToggleCoverage),
                ("loading weapon YAML", (Action)InitializeWeaponProfiles),
                ("registering weapon YAML sync", (Action)InitializeConditionalWeaponProfileSync),
                ("registering settings with ConditionalConfigSync", (Action)FinalizeConditionalConfigSyncRegistration),
                ("installing weapon YAML hooks", (Action)PatchWeaponProfileIntegration),
                ("installing damage and stagger hooks", (Action)PatchCoreDamageAndStagger),
                ("installing attack hooks", (Action)PatchAttackLifecycle),
                ("installing player and system hooks", (Action)PatchPlayerAndSystemTuning),
                ("installing durability hooks", (Action)PatchDurabilityConsumptionSites),
                ("installing staff and projectile hooks", (Action)PatchStaffSpawnAndProjectileSystems),
                ("installing config menu hooks", (Action)PatchConfigMenuIntegration),
                ("installing language hooks", (Action)PatchValheimLanguageIntegration),
                ("installing Vanilla Viking scopes", (Action)PatchVanillaVikingApplicationScopes),
                ("installing action rules", (Action)PatchActionRules),
                ("installing lag compensation hooks", (Action)PatchLagCompensation),
                ("installing Smoothbrain Dual Wield hooks", (Action)InstallSdwRuntimePatches),
                ("offering Smoothbrain Dual Wield settings", (Action)OfferSdwSettings),
                ("installing sparring partner hooks", (Action)PatchDebugSparringPartners),
                ("registering console commands", (Action)RegisterConsoleCommands),
                ("integrating with Configuration Manager", (Action)PatchConfigurationManagerCategoryOrdering),
                ("finishing startup", (Action)CompleteStartup)
            };

            // Holds the name of the running step for the error message. It is set before each
            // call, so it names the step that threw.
            string currentStartupStep = string.Empty;
            try
            {
                foreach ((string name, Action step) in startupSteps)
                {
                    currentStartupStep = name;
                    step();
                }
            }
            catch (Exception exception)
            {
                // After the error is logged, ShutdownRuntime undoes whatever the earlier steps
                // installed and Destroy removes the component. The OnDestroy that follows finds
                // _runtimeShutDown already set and returns at once.
                Logger.LogError($"{ModName} {ModVersion} could not start at '{currentStartupStep}' and is off for this session. {exception}");
                ShutdownRuntime();
                Destroy(this);
                return;
            }

            Logger.LogInfo($"{ModName} {ModVersion} loaded.");
        }

        private static void RegisterConsoleCommands()
        {
            // Checks the command coverage before either command set is registered.
            EnsureConsoleCommandCoverage();
            RegisterGcoFlatConsoleCommands();
            RegisterWeaponProfileConsoleCommands();
        }

        private void CompleteStartup()
        {
            // The peer loop and ObjectDB postfix below handle a world or database that already
            // exists when the plugin finishes loading. Without them, they would be picked up only
            // by later events.
            GcoStartupComplete = true;
            if (ZNet.instance != null)
                foreach (ZNetPeer connectedPeer in ZNet.instance.GetPeers())
                    Sparring.Authority.Register(connectedPeer, ZNet.instance.IsServer());
            if (ObjectDB.instance != null)
                ObjectDbWeaponProfilePostfix();
            // Weapon particle suppression is applied now only if the mod is active and the option
            // is On.
            if (ModActive && DisableWeaponParticles != null && DisableWeaponParticles.Value)
                RefreshAllWeaponVisualSuppression();
            // Subscribed only here, so setting changes made by earlier startup steps never reach
            // OnGcoSettingChanged.
            Config.SettingChanged += OnGcoSettingChanged;
            DeferConfigSaves();
        }

        /// <summary>
        /// Every subsystem handler sees every change, including a null entry when eventArgs is
        /// null, and each one decides whether the change is its own. The runtime refresh at the end
        /// runs once per change, or once per batch.
        /// </summary>
        private void OnGcoSettingChanged(object sender, SettingChangedEventArgs eventArgs)
        {
            bool visibilityChanged = HandleGcoConfigSettingChanged(eventArgs);
            ConfigEntryBase changedSetting = eventArgs?.ChangedSetting;
            OnControllerConfigChanged(changedSetting);
            OnLockOnConfigChanged(changedSetting);
            OnCrosshairConfigChanged(changedSetting);
            OnLanguageConfigChanged(changedSetting);
            OnConfigMenuSettingChanged(changedSetting);
            OnReachCheckSettingChanged(changedSetting);
            OnDebugOverlayConfigChanged(changedSetting);
            // Runs before the lock-on check below, which reads LocalVanillaViking.
            if (ReferenceEquals(changedSetting, BeAVanillaViking))
                RefreshVanillaVikingChoice();
            // Turning Vanilla Viking on, or switching gameplay off with either toggle, drops any
            // current lock-on.
            if ((ReferenceEquals(changedSetting, BeAVanillaViking) || ReferenceEquals(changedSetting, Enabled))
                && (LocalVanillaViking || !GcoGameplayEnabled))
                ReleaseLockOn("configuration disabled lock-on");
            // The call runs only for its effect; its result and the bounds are discarded.
            if (ReferenceEquals(changedSetting, AllowLockOnWithRangedWeapons) && Player.m_localPlayer != null)
                TryGetLockOnTarget(Player.m_localPlayer, null, out Bounds _);
            // While a batch is open, changed entries are collected for a single refresh later
            // instead of being refreshed one by one.
            if (_configRuntimeRefreshBatchActive)
            {
                if (changedSetting != null)
                    ConfigRuntimeRefreshBatchEntries.Add(changedSetting);
            }
            else if (!visibilityChanged && changedSetting != null)
            {
                // Skipped when HandleGcoConfigSettingChanged reports a visibility change, and when
                // there is no changed entry.
                RefreshRuntimeAfterConfigChanges(new[] { changedSetting });
            }
        }

        /// <summary>
        /// Clears everything derived from ObjectDB, so the next lookup rebuilds it from the current
        /// database. Each cached template is reset together with its LookupAttempted flag; without
        /// that, a cleared cache would not be looked up again.
        /// </summary>
        private static void ResetObjectDbDerivedRuntimeCaches()
        {
            ResetOutOfCombatStaminaTracking();
            SwordPrimaryRotationBaseline = 0f;
            SwordPrimaryRotationLookupAttempted = false;
            CachedLightningChainSpawnOnHitTemplate = null;
            LightningChainSpawnOnHitLookupAttempted = false;
            CachedAlternateSledgeTwoHandedAxeHitEffect = null;
            AlternateSledgeTwoHandedAxeHitEffectLookupAttempted = false;
            CachedTwoHandedAxePrimaryAttackTemplate = null;
            TwoHandedAxePrimaryAttackTemplateLookupAttempted = false;
            CachedTwoHandedAxeSecondaryAttackTemplate = null;
            TwoHandedAxeSecondaryAttackTemplateLookupAttempted = false;
            CachedAtgeirPrimaryAttackTemplate = null;
            AtgeirPrimaryAttackTemplateLookupAttempted = false;
            StaffStatusEffectSourcesByHash.Clear();
            StaffShieldSourceItems.Clear();
            StaffStatusEffectSourceObjectDb = null;
            StaffStatusEffectSourcesBuilt = false;
            ProjectileLandingAreaPrefabs.Clear();
            AttackTriggerStems.Clear();
            AttackTriggerStemsSource = null;
            // -1 can never equal a real item count, so the stems are rebuilt on their next use.
            AttackTriggerStemsItemCount = -1;
            InvalidateGearIdentities();
            ImmobilizingStatusHashes.Clear();
        }

        private void OnApplicationQuit()
        {
            // The true argument flushes any pending save while the process is exiting.
            FlushGcoConfigSave(true);
        }

        private void OnDestroy()
        {
            // Also reached after a failed Awake; the guard in ShutdownRuntime keeps this harmless.
            ShutdownRuntime();
        }

        private void ShutdownRuntime()
        {
            // The flag is set before any step runs, so a second call, such as OnDestroy after a
            // failed startup, returns immediately.
            if (_runtimeShutDown)
                return;
            _runtimeShutDown = true;
            GcoStartupComplete = false;
            // Unsubscribed first, so config writes made during teardown do not trigger handlers
            // that are being shut down.
            Config.SettingChanged -= OnGcoSettingChanged;
            // May be null when startup failed before settings were bound.
            if (EffectApplicationModeConfig != null)
                EffectApplicationModeConfig.SettingChanged -= RefreshEffectDisplayNames;
            // Pending saves are flushed before the config bookkeeping below is cleared.
            RunShutdownStep("pending config save", () => FlushGcoConfigSave(true));
            RunShutdownStep("console commands", UnregisterGcoConsoleCommands);
            RunShutdownStep("config menu", ShutdownConfigMenu);
            RunShutdownStep("controller overrides", ShutdownControllerOverrides);
            RunShutdownStep("sparring partners", Sparring.Partner.Shutdown);
            RunShutdownStep("sparring authority", Sparring.Authority.Reset);
            RunShutdownStep("target lock-on", ShutdownLockOn);
            RunShutdownStep("attack bookkeeping", () =>
            {
                CurrentAmmoConsumptionAttack = null;
                ClearDebugLogThrottle();
                ShutdownActionRules();
            });
            RunShutdownStep("mod compatibility", ShutdownModCompatibility);
            RunShutdownStep("Smoothbrain Dual Wield", ShutdownSdwRuntime);
            RunShutdownStep("ObjectDB caches", ResetObjectDbDerivedRuntimeCaches);
            RunShutdownStep("weapon YAML sync", ShutdownConditionalWeaponProfileSync);
            RunShutdownStep("ConditionalConfigSync", ShutdownConditionalConfigSyncIntegration);
            RunShutdownStep("weapon YAML", ShutdownWeaponProfiles);
            RunShutdownStep("weapon visuals", RestoreAllWeaponVisualSuppression);
            RunShutdownStep("Valheim language text", RestoreValheimBackstabTerm);
            // Removes only the patches registered under this plugin's Harmony id, leaving other
            // mods' patches in place. It runs before the patched getter and setter sets are
            // cleared.
            RunShutdownStep("GCO hooks", () => _harmony.UnpatchAll(_harmony.Id));
            RunShutdownStep("config bookkeeping", () =>
            {
                GcoOwnedConfigEntries.Clear();
                PvpParryStaggerPermissions.Clear();
                BlockStaminaConfigs.Clear();
                BlockStaminaCostEntries.Clear();
                ConfigEntryPolicies.Clear();
                PatchedConfigEntryValueGetters.Clear();
                PatchedConfigEntryValueSetters.Clear();
                StagedPresetValues.Clear();
                PresetValueStagingActive = false;
                PresetValueWriteThrough = false;
                NativePatchFailures.Clear();
            });
            RunShutdownStep("attack state", ReleaseAllAttackState);
            RunShutdownStep("character tweaks", () =>
            {
                RestoreAllPlayerRuntimeTweaks();
                RestoreAllStaffSpawnRuntimeTweaks();
                RestoreAllCharacterRuntimeTweaks();
                RestoreAllCharacterMovementAnimationSpeeds();
                PlayerRuntimeDefaultsByPlayer.Clear();
                CharacterRuntimeDefaultsByCharacter.Clear();
            });
            RunShutdownStep("character state", () => ResetCharacterStates(StateReset.PluginTeardown));
            RunShutdownStep("staff, projectile and area state", () =>
            {
                // The weak tables are replaced with new instances, which drops all their entries
                // at once.
                StaffSpawnAbilityOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
                PlayerSummonAbilityOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
                CurrentPlayerSummonOrigin = null;
                StaffRuntimeTweakStates.Clear();
                StaffStatusEffectSourcesByHash.Clear();
                StaffShieldSourceItems.Clear();
                StaffStatusEffectSourceObjectDb = null;
                StaffStatusEffectSourcesBuilt = false;
                StaffGreenRootCaps.Clear();
                StaffSpiritCaps.Clear();
                CurrentStaffDirectSpawnOrigin = null;
                StaffSpawnProjectileOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
                StaffSpawnAoeOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
                ProjectileAttackContexts = new ConditionalWeakTable<object, AttackRuntimeContextHolder>();
                AoeAttackContexts = new ConditionalWeakTable<object, AttackRuntimeContextHolder>();
                AoeParryStaggerSources = new ConditionalWeakTable<object, IncomingParryStaggerSourceHolder>();
                CurrentStaffAoeSource = null;
                CurrentInheritedHitData = null;
                SpawnedSkillRolls = new ConditionalWeakTable<object, SkillRollState>();
                CurrentSpawnedSkillRoll = null;
                CurrentAoeRollTracked = false;
                LastSkillRollCharacterId = 0;
            });
            RunShutdownStep("PvP state", ResetPvpBlockArmorContext);
            RunShutdownStep("hit metadata", ShutdownHitMetadata);
            RunShutdownStep("reach check", ShutdownReachCheck);
            RunShutdownStep("lag compensation", ShutdownLagCompensation);
            RunShutdownStep("debug overlays", ShutdownDebugOverlays);
            RunShutdownStep("status meters", ShutdownStatusMeters);
            RunShutdownStep("status meter HUD", ShutdownStatusMeterHud);
        }

        /// <summary>
        /// Catches and logs each step's failure as a warning with only the exception message, so
        /// the remaining shutdown steps still run.
        /// </summary>
        private void RunShutdownStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"GCO shutdown step '{name}' failed; continuing with the rest. {exception.Message}");
            }
        }

        /// <summary>
        /// Runs once each time gameplay is switched off. It releases lock-on, restores the runtime
        /// tweaks and weapon overrides, and resets character state with the ModDisabled reason. It
        /// leaves Harmony hooks and config bookkeeping in place, so Update can refresh everything
        /// when gameplay returns.
        /// </summary>
        private static void CleanupRuntimeStateForDisabledMod()
        {
            ReleaseLockOn("GCO disabled");
            ResetOutOfCombatStaminaTracking();
            // Debug player toggles are forced off only if debug mode was last seen active; the
            // flag is then cleared.
            if (_lastValreZaDebugModeActive)
            {
                ForceDisableGooDebugPlayerToggles(Player.m_localPlayer);
                _lastValreZaDebugModeActive = false;
            }
            ReleaseAllAttackState();
            RestoreAllPlayerRuntimeTweaks();
            RestoreAllStaffSpawnRuntimeTweaks();
            RestoreAllCharacterRuntimeTweaks();
            RestoreAllCharacterMovementAnimationSpeeds();
            RestoreAllWeaponProfileNativeOverrides();
            RestoreAllWeaponVisualSuppression();
            ResetWeaponProfileRuntimeState();
            ResetCharacterStates(StateReset.ModDisabled);
            StaffSpawnAbilityOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
            PlayerSummonAbilityOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
            CurrentStaffAoeSource = null;
            ResetPvpBlockArmorContext();
            ClearLagDiary();
            EndJumpInvincibility("Enable mod Off");
        }

        /// <summary>
        /// Losing focus resets any held lock-on input and releases the target. Regaining focus
        /// queues one YAML reload check.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
            {
                ResetLockOnHoldInput("application focus lost");
                ReleaseLockOn("application focus lost");
                return;
            }
            // When local YAML is not in use or client config sync is active, a reload is queued
            // only if the config menu is open.
            if (!GetRawLocalYamlUseEnabled() || _clientMultiplayerConfigSyncActive)
            {
                if (ConfigMenuOpen)
                    QueueWeaponProfileReload(true);
                return;
            }

            QueueWeaponProfileReload(true);
            if (DebugYamlEnabled())
                Log.LogInfo($"[YAML] Application focus regained; queued one check for changed YAML files.");
        }

        /// <summary>
        /// The steps before the gameplay check run every frame, even while gameplay is off: saves,
        /// sync failure handling, YAML reloads, menu and lock-on input, and the reach, clock, lag
        /// and stagger flags.
        /// </summary>
        private void Update()
        {
            if (_configSaveTimerArmed)
                FlushGcoConfigSaveIfDue();
            ProcessConditionalSyncFailure();
            ProcessWeaponProfileReloadQueue();
            ProcessConfigMenuInput();
            ProcessLockOnInput();
            UpdateReachCheckFlag();
            UpdateHitClockPing();
            UpdateLagLinkSilence();
            UpdateStaggerPriorityFlag();
            // Respect the master switch every frame.
            if (!GcoGameplayEnabled)
            {
                // On the first frame with gameplay off, cleanup runs and the flag is set. Later
                // frames with gameplay off return here without doing anything more.
                if (!_modDisabledRuntimeCleanupApplied)
                {
                    CleanupRuntimeStateForDisabledMod();
                    _modDisabledRuntimeCleanupApplied = true;
                }

                return;
            }

            SampleLagDiary();
            // On the first frame after gameplay returns, the flag is cleared and weapon YAML
            // activation, character, player and staff tweaks, and weapon visuals are refreshed
            // once.
            if (_modDisabledRuntimeCleanupApplied)
            {
                _modDisabledRuntimeCleanupApplied = false;
                RefreshWeaponProfileNativeActivationIfReady("mod re-enabled");
                RefreshAllCharacterRuntimeTweaks();
                RefreshAllPlayerRuntimeTweaks();
                RefreshKnownStaffSpawnRuntimeTweaks();
                RefreshAllWeaponVisualSuppression();
            }

            // Once the local player exists, a privilege recheck is requested, and the block below
            // enforces it in the same frame.
            if (_gcoDebugPrivilegeAwaitingLocalPlayer && Player.m_localPlayer != null)
            {
                _gcoDebugPrivilegeAwaitingLocalPlayer = false;
                _gcoDebugPrivilegeRecheckRequested = true;
            }

            if (_gcoDebugPrivilegeRecheckRequested)
            {
                _gcoDebugPrivilegeRecheckRequested = false;
                EnforceGcoDebugCheatPrivilege();
            }

            ProcessDebugTestDummyToggles();
            ProcessDebugSparringActions();
            ProcessGooDebugKeybinds();
            ProcessValreZaDebugMode();
            ProcessGcoGeneralDebugLogging();
            ProcessGcoVerboseDebugLogging();
        }

        /// <summary>
        /// Uses Unity's real time since startup, which ignores Time.timeScale, plus HitClockOffset.
        /// For example, 100.0 seconds with an offset of 0.25 gives 100.25.
        /// </summary>
        private static double HitClockNow
        {
            get { return Time.realtimeSinceStartupAsDouble + HitClockOffset; }
        }

    }
}
