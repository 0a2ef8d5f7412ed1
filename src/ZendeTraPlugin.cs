/*
 * Declares the shared state and tuning constants of a BepInEx plugin class split across partial
 * files: timing windows, gameplay multipliers, network message names, storage keys, cached lookups
 * and feature-ready flags that the class's other parts read and set. The attributes make BepInEx
 * require one config-sync plugin at version 1.0.9 or later and load three optional plugins first
 * when they are installed. Nearly all fields are static, so every patch and instance shares one
 * copy. ThreadStatic fields give each thread its own copy, and the few instance fields belong to
 * the plugin object. No field has an initializer, so each starts at its type's default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ZendeTra
{
    [BepInDependency("_shudnal.ConditionalConfigSync", "1.0.9")]
    [BepInDependency(
        "org.bepinex.plugins.dualwield",
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(
        "_shudnal.ConfigurationManager",
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(
        "com.bepis.bepinex.configurationmanager",
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("goo.valheim.melbetia", "Goo's Combat Overhaul", ModVersion)]
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Starts false, like every Available and Ready flag here, so any check on it treats the
        /// feature as off until it is set.
        /// </summary>
        private static bool ActionRulesAvailable;
        /// <summary>
        /// Normalized points of the roll clip, rising from 0.47 to 0.62 to 0.71. On a clip
        /// stretched to 1 s they fall at 0.47 s, 0.62 s and 0.71 s, with the roll value first, then
        /// eat, then attack or jump.
        /// </summary>
        private const float RollInputOpenRoll = 0.47f;
        private const float RollInputOpenEat = 0.62f;
        private const float RollInputOpenAttackJump = 0.71f;
        /// <summary>
        /// Also a normalized fraction of a clip, not seconds: 0.7 on a 2 s clip is 1.4 s.
        /// </summary>
        private const float DodgeCrouchExitNormalized = 0.7f;
        /// <summary>
        /// Constants named Seconds are absolute durations, while those named Normalized or
        /// RollInputOpen are fractions of an animation. The two kinds can't be compared or swapped
        /// without the clip length.
        /// </summary>
        private const float StaggerInputOpenSeconds = 0.35f;
        private const float EatInputOpenNormalized = 0.545f;
        private const float InteractLockSeconds = 0.25f;
        private const float JumpAttackInputOpenSeconds = 0.2f;
        private const float MaxChainGapSeconds = 0.2f;
        /// <summary>
        /// A time far in the past. A check made at any non-negative time sees at least 1000 s
        /// elapsed since it, which is past every window above.
        /// </summary>
        private const float NoActionTime = -1000f;
        /// <summary>
        /// Per-player action state. It is shared by all players, so it can describe only the one
        /// Player held here.
        /// </summary>
        private static Player _actionRulePlayer;
        private static CommittedAction _lastKind;
        private static bool _lastAttackHasNextStep;
        /// <summary>
        /// Attack references are held, not copied. Comparing against them checks whether the same
        /// Attack object is seen again.
        /// </summary>
        private static Attack _w1Attack;
        private static Attack _w1CheckedAttack;
        private static Attack _committedAttack;
        /// <summary>
        /// A buffered jump, plus a buffered eat whose inventory, item and opened-from-GUI flag must
        /// be set and cleared as one group. Otherwise they could describe different requests.
        /// </summary>
        private static bool _storedJump;
        private static Inventory _storedEatInventory;
        private static ItemDrop.ItemData _storedEatItem;
        private static bool _storedEatFromGui;
        private static ActionClass _stepWinner;
        private static bool _actionRuleBypass;
        private static bool _rolledSinceAttack;
        private static int _attackTriggerHashA;
        private static int _attackTriggerHashB;
        /// <summary>
        /// Ints rather than bools, so these depths can count nested scopes: each entry adds one,
        /// each exit subtracts one, and zero means outside.
        /// </summary>
        private static int _localAttackStartDepth;
        private static int _refusedStartAttackDepth;
        private static int _jumpRefusedDepth;
        private static int _wipeCount;
        private static int _staminaFlashCount;
        /// <summary>
        /// ThreadStatic fields start null on every thread, because a field initializer would run on
        /// only one thread. Each thread must create its own list before using it.
        /// </summary>
        [ThreadStatic]
        private static List<AnimatorClipInfo> ActionRuleClipBuffer;
        private static Attack _staggerStoppedAttack;
        private static int _ownStaggerLandingDepth;
        private static int _remoteAttackTriggerNext;
        private static Player _staggerPriorityPublishedPlayer;
        private static Humanoid _creatureAttackStarting;
        private static ObjectDB AttackTriggerStemsSource;
        /// <summary>
        /// A Harmony static field reference with no instance argument. Calling it yields the field
        /// by ref, so reads and writes go straight to that field without reflection on each access.
        /// </summary>
        private static AccessTools.FieldRef<int> EpicLootMultiJumpComboRef;
        [ThreadStatic]
        private static Attack CurrentAmmoConsumptionAttack;
        [ThreadStatic]
        private static List<Animator> AnimatorScanBuffer;
        /// <summary>
        /// Fixed slot count for attack effects. Indexes from 0 to 7 fit, and an index of 8 or
        /// higher falls outside it.
        /// </summary>
        private const int AttackEffectSlotCount = 8;
        private static float SwordPrimaryRotationBaseline;
        private static bool SwordPrimaryRotationLookupAttempted;
        [ThreadStatic]
        private static List<AnimatorClipInfo> RecoveryClipBuffer;
        /// <summary>
        /// Combines three flags with OR, so a test such as (flags &amp; GcoSpecialAttackFlags) != 0
        /// is true for a running, jump or roll attack, alone or in any mix.
        /// </summary>
        private const AttackRuntimeFlags GcoSpecialAttackFlags =
            AttackRuntimeFlags.Running |
            AttackRuntimeFlags.Jump |
            AttackRuntimeFlags.Roll;
        [ThreadStatic]
        private static List<AnimatorClipInfo> BalancedClipBuffer;
        private const int BalancedStartSlotCount = 8;
        /// <summary>
        /// A percent, not a fraction: 75 means three quarters of the way through.
        /// </summary>
        private const float DefaultBalancedHyperArmorStartPercent = 75f;
        /// <summary>
        /// Multiplying by 1 leaves a value as it is, so settings at this default change nothing.
        /// </summary>
        private const float DefaultUnchangedMultiplier = 1f;
        private const string MagicResourcesSection = "Magic - Resources";
        private const float GooMagicStaminaRateMultiplier = 1f;
        /// <summary>
        /// Starts with a newline so it begins its own tooltip line. The $ token is in Valheim's
        /// localization key form and is translated when shown.
        /// </summary>
        private const string TooltipStaminaUseHead = "\n$item_staminause:";
        /// <summary>
        /// Upper bound for the block-break threshold multiplier. At 999, a threshold of 10 becomes
        /// 9990.
        /// </summary>
        private const float MaxBlockBreakThresholdMultiplier = 999f;
        private static bool BlockStaminaCostsAvailable;
        /// <summary>
        /// Lower bound on the close-range radius, which keeps it from reaching zero.
        /// </summary>
        private const float CloseRangeMinimumRadius = 0.01f;
        private static bool CloseRangeHitRayPatchReady;
        /// <summary>
        /// Reflection handle for a mask field, with the int mask value kept beside it.
        /// </summary>
        private static FieldInfo CloseRangeCharacterMaskField;
        private static int CloseRangeCharacterMask;
        private static bool CloseRangeHitRayFailureReported;
        /// <summary>
        /// Candidate count is held in a plain int against a fixed limit of 16.
        /// </summary>
        private const int CloseRangeCandidateLimit = 16;
        private static int CloseRangeCandidateCount;
        /// <summary>
        /// A double, in seconds. Together with the long due-time field, these hold config save
        /// requests that wait, counted by requests and failures.
        /// </summary>
        private const double ConfigSaveDelaySeconds = 0.5;
        private static bool _configSaveDeferred;
        private static bool _configSavePending;
        private static bool _configSaveTimerArmed;
        private static long _configSaveDueAt;
        private static int _configSaveRequests;
        private static int _configSaveFailures;
        private static bool _configSaveSwapBlocked;
        private static bool _configSaveBypass;
        private static bool _configWriterFallbackReported;
        /// <summary>
        /// Current config menu view, with whether opening it paused the game and which menu object
        /// it hid.
        /// </summary>
        private static ConfigMenuView _configMenu;
        private static bool _configMenuPausedGame;
        private static GameObject _configMenuHiddenMenu;
        /// <summary>
        /// Harmony instance field reference: given a Menu, it yields that menu's int field by ref.
        /// </summary>
        private static AccessTools.FieldRef<Menu, int> _menuHiddenFrames;
        /// <summary>
        /// Paired vanilla and Goo values. A sneak hit worth 50 stays at 50 at 1 and becomes 100 at
        /// 2.
        /// </summary>
        private const float VanillaGlobalSneakDamageMultiplier = 1f;
        private const float GooGlobalSneakDamageMultiplier = 2f;
        /// <summary>
        /// Scales atgeir base damage by 1.15, so 100 becomes 115.
        /// </summary>
        private const float GooAtgeirBaseDamageMultiplier = 1.15f;
        private const float GooAtgeirSecondaryStaggerMultiplier = 1f;
        private const float GooTwoHandedAxeSecondaryStaggerMultiplier = 1f;
        /// <summary>
        /// Zero multipliers cancel a force entirely: any force times 0 is 0.
        /// </summary>
        private const float GooWeaponBlockForceMultiplier = 0f;
        private const float GooShieldParryBonusMultiplier = 1f;
        /// <summary>
        /// A large multiplier. A stagger value of 10 becomes 990.
        /// </summary>
        private const float GooHighPvpStaggerMultiplier = 99f;
        private const float GooTowerShieldSoulsLikeBlockStaminaBaseRate = 0.6f;
        /// <summary>
        /// Halves physical damage that gets through a tower shield block: 40 becomes 20.
        /// </summary>
        private const float GooTowerShieldPhysicalBlockedDamageMultiplier = 0.5f;
        /// <summary>
        /// Scales movement while running with a weapon block to 0.7: a speed of 10 becomes 7.
        /// </summary>
        private const float GooWeaponRunBlockMovementMultiplier = 0.7f;
        private const float GooMeleeAttackAdrenalineMultiplier = 2f;
        private const BlockCancelMode GooMeleeBlockCancelMode = BlockCancelMode.AfterHitbox;
        private const float GooShieldBlockForceMultiplier = 0f;
        /// <summary>
        /// Scales PvP knockback force for running attacks to a tenth: 50 becomes 5.
        /// </summary>
        private const float GooRunningAttackPvpKnockbackForceMultiplier = 0.1f;
        private const float GooBaseAttackStaminaCost = 10f;
        private const float GooHorizontalHitRayThicknessMultiplier = 1.15f;
        private const float GooAtgeirPrimary1HitRayRangeMultiplier = 1.2f;
        private const float GooAtgeirSecondaryHitRayRangeMultiplier = 1.2f;
        private const float GooAtgeirPrimary1HitRayAngleMultiplier = 0.8f;
        private const float GooBowPvpDamageMultiplier = 1f;
        /// <summary>
        /// Scales crossbow PvP damage to 0.8, so 100 becomes 80, while the bow keeps 1.
        /// </summary>
        private const float GooCrossbowPvpDamageMultiplier = 0.8f;
        private const string ConfigViewSection = "Config View";
        /// <summary>
        /// A WeakReference does not keep the view alive. Once the view is collected, Target returns
        /// null and IsAlive is false, so readers must check before use.
        /// </summary>
        private static WeakReference _configurationManagerView;
        private static MethodInfo _configurationManagerRebuild;
        private static bool _configurationViewRefreshQueued;
        /// <summary>
        /// Hash sets give constant-time membership tests for whether a config entry belongs to the
        /// vanilla or recommended preset.
        /// </summary>
        private static HashSet<ConfigEntryBase> _vanillaPresetEntries;
        private static HashSet<ConfigEntryBase> _recommendedPresetEntries;
        private static bool ConfigValueHooksVerified;
        /// <summary>
        /// Probe state: one entry and whether its getter was observed to run.
        /// </summary>
        private static ConfigEntryBase ConfigGetterProbeEntry;
        private static bool ConfigGetterProbeHit;
        /// <summary>
        /// User-facing text that lists what is turned off when the value hooks fail their check,
        /// and what keeps working.
        /// </summary>
        private const string ConfigValueHooksRefusal = "GCO's config value hooks failed their startup check (see the log), so rulesets, page actions and resets are off for this session. Individual settings still work.";
        private const string LegacyBalancedHyperArmorName = "Balanced";
        /// <summary>
        /// Batch depth allows nested batches. The file and its save-on-set flag are kept together
        /// with it.
        /// </summary>
        private static int _configRuntimeRefreshBatchDepth;
        private static ConfigFile _configRuntimeRefreshBatchFile;
        private static bool _configRuntimeRefreshBatchSaveOnSet;
        private const float GooTwoHandedSwordSecondaryStaggerMultiplier = 1.75f;
        /// <summary>
        /// Fixed number of entries per sync group: 5000 entries would take three groups of 2048.
        /// </summary>
        private const int ConditionalSyncEntriesPerGroup = 2048;
        private static bool ConditionalSyncRuntimeRefreshFlushScheduled;
        private static bool ConditionalSyncWeaponProfilesPending;
        private static bool ConditionalSyncInitialized;
        private static bool _configurationManagerCategoryOrderLogged;
        /// <summary>
        /// RPC name built from the mod GUID plus a word, so it stays distinct from other mods' RPC
        /// names. It must match on both ends of a connection.
        /// </summary>
        private const string GcoSyncModeRpc = "goo.valheim.melbetia SyncMode";
        private static ZNet GcoSyncModeSession;
        /// <summary>
        /// The ZNet session and server RPC are kept together, so a stored RPC can be checked
        /// against the session it came from.
        /// </summary>
        private static ZRpc GcoSyncModeServerRpc;
        private static bool GcoSyncModeReceived;
        private static bool GcoSyncOffAvailable;
        private static bool GcoSyncOffUnavailableLogged;
        /// <summary>
        /// Shown when sync Off isn't supported. It states that syncing stays on for every session.
        /// </summary>
        private const string GcoSyncOffUnavailableMessage = "Sync config Off is unavailable with this ConditionalConfigSync build (see the error above); GCO keeps syncing every session.";
        /// <summary>
        /// Holds the same text as ModVersion, but is a separate constant, so changing one does not
        /// change the other.
        /// </summary>
        private const string ConditionalSyncLayoutRevision = "2.3.0";
        /// <summary>
        /// 120 s, so two minutes.
        /// </summary>
        private const float ConditionalSyncTimeoutSeconds = 120f;
        private static bool ConditionalSyncRegistrationComplete;
        private static bool ConditionalSyncClientSession;
        private static bool ConditionalSyncPeerInfoSent;
        private static bool ConditionalSyncTimeoutWaitsForPeerInfo;
        private static bool ConditionalSyncDisconnectRequested;
        private static bool ConditionalSyncUpdatingLocks;
        private static string ConditionalSyncFailure;
        private static string ConditionalSyncFailureToDisplay;
        private static Coroutine ConditionalSyncTimeout;
        /// <summary>
        /// An int generation counter. Work tagged with an older value can be told apart from the
        /// current session's.
        /// </summary>
        private static int ConditionalSyncSessionGeneration;
        private const string AllCommandBranch = "All";
        private const string ControllerSection = "Controller Overrides";
        private const string ControllerBindInherit = "Preset";
        /// <summary>
        /// The following controller fields hold device handles, a native layout, the applied
        /// preset, the previous context and a raw uint input word. Ready flags track which hooks
        /// were set up.
        /// </summary>
        private static bool _processingControllerLayoutAction;
        private static bool ControllerHooksInstalled;
        private static bool ControllerMembersReady;
        private static ZInput ControllerInput;
        private static Gamepad ControllerDevice;
        private static bool ControllerApplyingLayout;
        private static bool ControllerRunning;
        private static bool ControllerUpdateTickReady;
        private static bool ControllerFixedTickReady;
        private static InputLayout ControllerNativeLayout;
        private static ControllerPreset ControllerAppliedPreset;
        private static ControllerContext ControllerPreviousContext;
        private static bool ControllerPreviouslyAccepted;
        private static uint ControllerRaw;
        private const float RecommendedPvpCounterDamageMultiplier = 1.15f;
        private static bool CustomCrosshairWasActive;
        /// <summary>
        /// The lookup flag is separate from the reference. After a lookup, a null ref means "not
        /// found" rather than "not tried yet", and the same pairing recurs in later LookedUp and
        /// LookupAttempted fields.
        /// </summary>
        private static AccessTools.FieldRef<GuiBar, float> GuiBarWidthRef;
        private static bool GuiBarWidthLookedUp;
        /// <summary>
        /// Arrow charge bar layout values, cached with the bar and fill RectTransforms they
        /// describe.
        /// </summary>
        private const float ArrowChargeBarClearance = 4f;
        private static RectTransform ArrowChargeBar;
        private static RectTransform ArrowChargeFill;
        private static Vector2 ArrowChargeOffset;
        private static float ArrowChargeFillWidth;
        private static float ArrowChargeTop;
        private static float ArrowChargeMiddle;
        /// <summary>
        /// A small bias of 0.05 toward the front when judging the block arc.
        /// </summary>
        private const float BlockArcFrontBias = 0.05f;
        private static bool DebugStaggerBarsOn;
        private static bool DebugStatusMetersOn;
        private static bool DebugOverlaysWanted;
        private static bool DebugOverlaysAvailable;
        /// <summary>
        /// The overlay slot count is fixed at 32. The in-use count can't grow past it without spare
        /// slots.
        /// </summary>
        private const int DebugOverlayCapacity = 32;
        private static int DebugOverlaySlotsInUse;
        private static EnemyHud DebugOverlayHud;
        private static bool DebugOverlayWarned;
        /// <summary>
        /// A delegate over Character, so the answer is a plain call once it is bound.
        /// </summary>
        private static Func<Character, bool> CharacterTakeInput;
        private static bool CharacterTakeInputLookedUp;
        /// <summary>
        /// Two strikes per hit event. SdwEffectTotalOff is negative, which keeps it apart from real
        /// totals that top out at MaxSdwEffectTotal, 20.
        /// </summary>
        private const float SdwStrikesPerHitEvent = 2f;
        private const float SdwEffectTotalOff = -1f;
        private const float MaxSdwEffectTotal = 20f;
        /// <summary>
        /// YAML key text. Renaming it changes which key files are read by.
        /// </summary>
        private const string ElementalDamageTypeYamlKey = "elementalDamageType";
        /// <summary>
        /// The item and its elemental split are cached as a per-thread pair. The split is
        /// meaningful only while the item field still refers to the same item.
        /// </summary>
        [ThreadStatic]
        private static ItemDrop.ItemData TooltipElementalSplitItem;
        [ThreadStatic]
        private static ElementalDamageSplit TooltipElementalSplit;
        private static bool EmoteCancelingAvailable;
        /// <summary>
        /// Half a second.
        /// </summary>
        private const float StartingAttackSeconds = 0.5f;
        /// <summary>
        /// An int array of trigger values, sized wherever it is filled.
        /// </summary>
        private static int[] _oneShotEmoteTriggers;
        private const string EquipmentActionSection = "Equip/Unequip";
        private static bool EquipmentActionHooksReady;
        private static bool EquipmentActionTimerShapeReady;
        private static List<string> EquipmentSdwExclusions;
        /// <summary>
        /// Unity rich-text color tag, so the word shows orange when rich text is on.
        /// </summary>
        private const string UnbreakableLine = "<color=orange>Unbreakable</color>";
        [ThreadStatic]
        private static Humanoid FallenRollCancelActor;
        /// <summary>
        /// Fixed counts: 21 features and 24 categories.
        /// </summary>
        private const int FeatureCount = 21;
        private const int CategoryCount = 24;
        private const string StatsResourcesSection = "Stats & Resources";
        /// <summary>
        /// ModVersion feeds the BepInPlugin attribute, so it must stay const: attribute arguments
        /// have to be compile-time constants.
        /// </summary>
        public const string ModGuid = "goo.valheim.melbetia";
        public const string ModName = "Goo's Combat Overhaul";
        public const string ModVersion = "2.3.0";
        /// <summary>
        /// Same text as SdwGuid and the soft-dependency attribute. All three must change together,
        /// or the dependency and the lookups would name different plugins.
        /// </summary>
        internal const string SmoothbrainDualWieldGuid = "org.bepinex.plugins.dualwield";
        /// <summary>
        /// Instance fields, unlike the statics, belong to this plugin object and aren't shared
        /// through the class.
        /// </summary>
        private bool _bindPrimary4ForCurrentCategory;
        private WeaponCategory _bindCategoryForCurrentCategory;
        private bool _processingGlobalRulesetButton;
        private static bool _suppressGcoChatBroadcast;
        private bool _startupConfigVersionDecisionInitialized;
        private bool _startupConfigVersionNeedsBump;
        private bool _startupRawConfigSnapshotLoaded;
        private bool _startupHadExistingConfigFile;
        private static bool _clientMultiplayerConfigSyncActive;
        private static bool _modDisabledRuntimeCleanupApplied;
        /// <summary>
        /// The ASCII unit separator control character. Typed section or key names don't normally
        /// contain it, so it can join path parts and still split them back apart.
        /// </summary>
        private const char ConfigSyncPathSeparator = '\u001F';
        private static bool PresetValueStagingActive;
        private static bool PresetValueWriteThrough;
        /// <summary>
        /// Per-thread flag, so suppressing the getter overlay on one thread does not affect another
        /// thread reading config values.
        /// </summary>
        [ThreadStatic]
        private static bool ConfigValueGetterOverlaySuppressed;
        private const string MiscSection = "Misc";
        private const string LegacyEffectApplyingSection = "Effect Applying";
        /// <summary>
        /// Eight durability configs, one per gear group, with OtherGearDurability for the rest.
        /// </summary>
        private static GearDurabilityConfig BucklerDurability;
        private static GearDurabilityConfig MediumShieldDurability;
        private static GearDurabilityConfig TowerShieldDurability;
        private static GearDurabilityConfig LightArmorDurability;
        private static GearDurabilityConfig MediumArmorDurability;
        private static GearDurabilityConfig HeavyArmorDurability;
        private static GearDurabilityConfig ToolDurability;
        private static GearDurabilityConfig OtherGearDurability;
        private static bool _gcoFlatConsoleCommandsRegistered;
        /// <summary>
        /// Count of feature-name collisions among console commands.
        /// </summary>
        private static int GcoConsoleFeatureCollisionCount;
        /// <summary>
        /// Desired states for debug fly, free placement and ghost mode, kept apart from the actual
        /// game state.
        /// </summary>
        private static bool _gcoDebugFlyDesired;
        private static bool _gcoNoPlacementCostDesired;
        private static bool _gcoGhostModeDesired;
        private static bool _lastValreZaDebugModeActive;
        private static bool _gcoDebugPrivilegeConfigEnforcementActive;
        private static bool _gcoDebugPrivilegeAwaitingLocalPlayer;
        /// <summary>
        /// Reflection handles for the fast and slow health and stamina bars and a bar's fill rect.
        /// </summary>
        private static FieldInfo HudHealthFastBarField;
        private static FieldInfo HudHealthSlowBarField;
        private static FieldInfo HudStaminaFastBarField;
        private static FieldInfo HudStaminaSlowBarField;
        private static FieldInfo GuiBarFillRectField;
        [ThreadStatic]
        private static int HudStaminaReadScopeDepth;
        /// <summary>
        /// Internal, so other types in this assembly can read these config entries directly.
        /// </summary>
        internal static ConfigEntry<float> PvpHimminAflLightningChainChance;
        internal static ConfigEntry<float> PvpDundrLightningChainChancePerPellet;
        /// <summary>
        /// Vanilla baselines. The Goo base stamina of 50 is two thirds of vanilla's 75.
        /// </summary>
        private const float VanillaPlayerBaseHealth = 25f;
        private const float VanillaPlayerBaseStamina = 75f;
        private const float GooPlayerBaseStamina = 50f;
        private const float VanillaStaminaRegenerationDelaySeconds = 1f;
        private const float VanillaPlayerBaseArmor = 0f;
        private const float VanillaPlayerBaseCarryWeight = 300f;
        /// <summary>
        /// With these values, a fall 4 m past the start height costs 4 × 6.25 = 25, and the 100 cap
        /// equals 16 m past the start, since 100 / 6.25 = 16.
        /// </summary>
        private const float VanillaFallDamageStartHeight = 4f;
        private const float VanillaFallDamagePerMeter = 6.25f;
        private const float VanillaFallDamageCap = 100f;
        /// <summary>
        /// Defaults in meters and degrees: a 135° fan reaching 2.4 m, starting 1.3 m up and 0.65 m
        /// thick.
        /// </summary>
        private const float SledgeAltDirectHitRayStartHeightDefaultMeters = 1.3f;
        private const float SledgeAltDirectHitRayRangeDefaultMeters = 2.4f;
        private const float SledgeAltDirectHitRayAngleDefaultDegrees = 135f;
        private const float SledgeAltDirectHitRayThicknessDefaultMeters = 0.65f;
        [ThreadStatic]
        private static StaffSpawnOrigin CurrentStaffDirectSpawnOrigin;
        private static ObjectDB StaffStatusEffectSourceObjectDb;
        private static bool StaffStatusEffectSourcesBuilt;
        /// <summary>
        /// Per-thread effect list paired with a depth. The depth lets nested suppression scopes on
        /// one thread count up and down.
        /// </summary>
        [ThreadStatic]
        private static EffectList CurrentRpcDamageCritEffectListToSuppress;
        [ThreadStatic]
        private static int CurrentRpcDamageCritEffectSuppressionDepth;
        [ThreadStatic]
        private static bool PlannedHitDingPlaying;
        [ThreadStatic]
        private static Player CurrentPvpTestDummyPlayerDamageModifierTemplate;
        private static GameObject CachedLightningChainSpawnOnHitTemplate;
        private static bool LightningChainSpawnOnHitLookupAttempted;
        private static EffectList CachedAlternateSledgeTwoHandedAxeHitEffect;
        private static bool AlternateSledgeTwoHandedAxeHitEffectLookupAttempted;
        /// <summary>
        /// A per-thread stack, so nested attack hits can each push their own state and pop back to
        /// the outer one. It starts null on each thread.
        /// </summary>
        [ThreadStatic]
        private static Stack<AttackRuntimeState> CurrentAttackHitContexts;
        [ThreadStatic]
        private static object CurrentMeleeRayAttackInstance;
        [ThreadStatic]
        private static GameObject CurrentMeleeRayHitObject;
        [ThreadStatic]
        private static bool CurrentMeleeRayAddedCharacterHit;
        /// <summary>
        /// Depth and main-pass result for an environment ray pass, kept per thread.
        /// </summary>
        [ThreadStatic]
        private static int AlternateEnvironmentHitRayPassDepth;
        [ThreadStatic]
        private static bool AlternateEnvironmentRayMainHadCharacterHit;
        private static bool AlternateEnvironmentHitRayPatchReady;
        [ThreadStatic]
        private static StaffSpawnOrigin CurrentStaffSpawnDamageOrigin;
        [ThreadStatic]
        private static StaffConfig CurrentStaffAoeSource;
        [ThreadStatic]
        private static HitData CurrentInheritedHitData;
        [ThreadStatic]
        private static SkillRollState CurrentSpawnedSkillRoll;
        [ThreadStatic]
        private static bool CurrentAoeRollTracked;
        [ThreadStatic]
        private static int CurrentAoeRollSequence;
        [ThreadStatic]
        private static StaffSpawnOrigin CurrentSpawnAbilityAoeSetupOrigin;
        [ThreadStatic]
        private static StaffSpawnOrigin CurrentSpawnAbilityRuntimeOrigin;
        [ThreadStatic]
        private static List<Character> CurrentSpawnAbilityNewCharacters;
        [ThreadStatic]
        private static StaffSpawnOrigin CurrentPlayerSummonOrigin;
        /// <summary>
        /// Stacks of parry stagger sources and suppression frames, per thread, so nested handling
        /// restores the outer frame when done.
        /// </summary>
        [ThreadStatic]
        private static Stack<IncomingParryStaggerSource> CurrentIncomingParryStaggerSources;
        [ThreadStatic]
        private static int CurrentAttackAreaHitDepth;
        [ThreadStatic]
        private static Stack<ParryStaggerSuppressionState> CurrentParryStaggerSuppressionFrames;
        /// <summary>
        /// Cached attack templates. Each has an attempted flag, so a template that was looked up
        /// and not found stays null without another lookup.
        /// </summary>
        private static Attack CachedTwoHandedAxePrimaryAttackTemplate;
        private static bool TwoHandedAxePrimaryAttackTemplateLookupAttempted;
        private static Attack CachedTwoHandedAxeSecondaryAttackTemplate;
        private static bool TwoHandedAxeSecondaryAttackTemplateLookupAttempted;
        private static Attack CachedAtgeirPrimaryAttackTemplate;
        private static bool AtgeirPrimaryAttackTemplateLookupAttempted;
        /// <summary>
        /// The last skill roll, with its skill, a character id and a sequence number that tells
        /// repeated rolls apart.
        /// </summary>
        private static float LastSkillRoll;
        private static Skills.SkillType LastSkillRollSkill;
        private static int LastSkillRollCharacterId;
        private static int SkillRollSequence;
        /// <summary>
        /// Plain static contexts with depths, not ThreadStatic, so all threads share them.
        /// </summary>
        private static ItemDrop.ItemData CurrentPvpBlockArmorContextBlocker;
        private static int CurrentPvpBlockArmorContextDepth;
        private static Humanoid CurrentBlockAdrenalineContextPlayer;
        private static ItemDrop.ItemData CurrentBlockAdrenalineContextBlocker;
        private static int CurrentBlockAdrenalineContextDepth;
        /// <summary>
        /// Current block attack state shared across the class.
        /// </summary>
        private static BlockAttackPatchState CurrentBlockAttack;
        private static int SoulsLikeZeroFloorDepth;
        [ThreadStatic]
        private static int PvpTestDummyDamageProcessingDepth;
        /// <summary>
        /// Prefab name compared as text, so the exact spelling matters.
        /// </summary>
        private const string PvpTestDummyPrefabName = "TrainingDummy";
        /// <summary>
        /// ZDO keys for per-dummy values. Values stored on a ZDO are found again by these exact
        /// strings, so a renamed key reads nothing that was written under the old name.
        /// </summary>
        private const string PvpTestDummyZdoFlag = "GCO_PvPTestDummy";
        private const string PvpTestDummyZdoHealth = "GCO_TestDummyHealth";
        private const string PvpTestDummyZdoArmor = "GCO_TestDummyArmor";
        private const string PvpTestDummyZdoStaggerThresholdMultiplier = "GCO_TestDummyStaggerThresholdMultiplier";
        private const string PvpTestDummyZdoStaggerFactor = "GCO_TestDummyStaggerFactor";
        private const string PvpTestDummyZdoBodyMass = "GCO_TestDummyBodyMass";
        private const string PvpTestDummyZdoEquipmentMovementModifier = "GCO_TestDummyEquipmentMovementModifier";
        private const string PvpTestDummyZdoStaggerResistanceFactor = "GCO_TestDummyStaggerResistanceFactor";
        private const string PvpTestDummyZdoKnockbackResistanceFactor = "GCO_TestDummyKnockbackResistanceFactor";
        /// <summary>
        /// ZDO keys for staff spawns and green roots: owner id, prefab name, spawn ticks and cap.
        /// </summary>
        private const string StaffSpawnOwnerIdZdo = "GCO_StaffSpawnOwnerId";
        private const string StaffSpawnPrefabNameZdo = "GCO_StaffSpawnPrefab";
        private const string StaffGreenRootOwnerIdZdo = "GCO_StaffGreenRootOwnerId";
        private const string StaffGreenRootSpawnTicksZdo = "GCO_StaffGreenRootSpawnTicks";
        private const string StaffGreenRootCapZdo = "GCO_StaffGreenRootCap";
        private static bool GcoStartupComplete;
        /// <summary>
        /// An instance flag, unlike the static startup flag beside it.
        /// </summary>
        private bool _runtimeShutDown;
        /// <summary>
        /// A 1.5 base parry bonus when enabled, and a vanilla 2 multiplier for damage to staggered
        /// enemies, so 30 becomes 60.
        /// </summary>
        private const float GcoEnabledParryBaseBonus = 1.5f;
        private const float VanillaStaggeredEnemyDamageMultiplier = 2f;
        /// <summary>
        /// Ten seconds, as a double, matching the double offsets and times below.
        /// </summary>
        private const double HitClockDecreaseHoldSeconds = 10d;
        /// <summary>
        /// Current offset, plus a pending offset with the time it became pending. Three flags mark
        /// set, pending and ready.
        /// </summary>
        private static double HitClockOffset;
        private static double HitClockPendingOffset;
        private static double HitClockPendingSince;
        private static bool HitClockSet;
        private static bool HitClockPending;
        private static bool HitClockReady;
        /// <summary>
        /// Request and reply RPC names share the mod-GUID prefix and differ only in the last word.
        /// </summary>
        private const string HitClockEchoRpc = "goo.valheim.melbetia LagEcho";
        private const string HitClockEchoReplyRpc = "goo.valheim.melbetia LagEchoReply";
        private static int CachedLocalPingMs;
        /// <summary>
        /// A count and next index for ping readings, so readings can be kept round-robin in a fixed
        /// set.
        /// </summary>
        private static int HitClockPingReadingCount;
        private static int HitClockPingReadingNext;
        private static double HitClockNextPingRead;
        private static bool HitClockPingFromEcho;
        /// <summary>
        /// Bit value 4. With ReachBitPve 1 and ReachBitPvp 2, all three fit in the low three bits:
        /// 1 | 2 | 4 = 7.
        /// </summary>
        private const int ReachBitLag = 4;
        /// <summary>
        /// Integer revision of the combat message format. Both ends must agree on it.
        /// </summary>
        private const int CombatMessageRevision = 5;
        private const string HitMetadataRpc = "GCO_HitMetadata";
        private const string SneakXpRpc = "GCO_SneakXp";
        /// <summary>
        /// Limits of 16 entries per sender and 64 per victim, each kept for 10 s.
        /// </summary>
        private const int HitMetadataPerSender = 16;
        private const int HitMetadataPerVictim = 64;
        private const float HitMetadataLifetime = 10f;
        /// <summary>
        /// Reach kinds are distinct byte codes from 1 to 7, one per shape, so one byte carries a
        /// single kind.
        /// </summary>
        private const byte ReachKindMeleeFan = 1;
        private const byte ReachKindAreaSpheres = 2;
        private const byte ReachKindProjectilePath = 3;
        private const byte ReachKindSphere = 4;
        private const byte ReachKindBox = 5;
        private const byte ReachKindBlast = 6;
        private const byte ReachKindCloseRange = 7;
        /// <summary>
        /// Reach flags are powers of two from 1 to 128 and fill all eight bits of a byte, so they
        /// combine with OR: Vertical | Mirrored = 9.
        /// </summary>
        private const byte ReachFlagVertical = 1;
        private const byte ReachFlagFrontOnly = 2;
        private const byte ReachFlagAttackerRelative = 4;
        private const byte ReachFlagMirrored = 8;
        private const byte ReachFlagPointAverage = 16;
        private const byte ReachFlagPointFirst = 32;
        private const byte ReachFlagAllContacts = 64;
        private const byte ReachFlagForceForward = 128;
        /// <summary>
        /// Bounds for reach values. 144000 is 400 × 360, and 3 is the back-length cap.
        /// </summary>
        private const float ReachValueLimit = 10000f;
        private const float ReachAngleLimit = 144000f;
        private const float ReachBackLengthLimit = 3f;
        private static int HitMetadataPoolCount;
        private static int OutgoingHitMetadataCount;
        private static int BoundHitMetadataCount;
        private static int ReceivedPlayerHitCount;
        private static bool HitMetadataSendAtInvokeReady;
        private static int CurvedHitWindowCount;
        private static int CurvedHitShareDepth;
        private static bool HitMetadataBindReady;
        /// <summary>
        /// Each overflow is reported through its own flag, so it can be reported once rather than
        /// on every hit.
        /// </summary>
        private static bool OutgoingHitMetadataOverflowReported;
        private static bool BoundHitMetadataOverflowReported;
        private static bool InputAttackSeedsAvailable;
        private static bool InputDodgeSeedAvailable;
        private static Player _inputFreshDodgePlayer;
        /// <summary>
        /// Caps: 1 s of invincibility and 50 stamina. Input below the 0.1 dead zone counts as no
        /// direction.
        /// </summary>
        private const float MaxJumpInvincibilitySeconds = 1f;
        private const float MaxJumpInvincibilityStaminaCost = 50f;
        private const float JumpDirectionDeadZone = 0.1f;
        private const float JumpDodgeRewardGraceSeconds = 1f;
        /// <summary>
        /// A sentinel far in the past, as with NoActionTime.
        /// </summary>
        private const float NoJumpIFrameTime = -1000f;
        private static Player _jumpIFramePlayer;
        private static bool _jumpIFrameActive;
        private static float _jumpIFrameUntil;
        private static bool _jumpIFramePublished;
        private static bool _jumpDodgeFeedbackShown;
        /// <summary>
        /// RPC name without the GUID prefix, like HitMetadataRpc and SneakXpRpc.
        /// </summary>
        private const string JumpDodgeFeedbackRpc = "GCO_JumpDodgeFeedback";
        private static bool JumpInvincibilityAvailable;
        private static bool LagCompensationReady;
        private static LagCompensationMode LagAnnouncedMode;
        /// <summary>
        /// 1024 samples spaced 0.01 s apart span 10.24 s, enough for the 10 s maximum rewind.
        /// </summary>
        private const int LagDiaryCapacity = 1024;
        private const double LagDiarySpacing = 0.01;
        private const double LagMaximumRewind = 10d;
        private const float LagDiaryJumpLimit = 20f;
        /// <summary>
        /// Ring buffer of lag samples with a count and next index. It is null until created.
        /// </summary>
        private static LagSample[] LagDiary;
        private static int LagDiaryCount;
        private static int LagDiaryNext;
        private static Humanoid LagDiaryPlayer;
        /// <summary>
        /// Harmony instance field reference to an int field on ZRpc.
        /// </summary>
        private static AccessTools.FieldRef<ZRpc, int> LagRecvPackagesRef;
        private static ZRpc LagSilenceRpc;
        private static int LagSilenceCount;
        private static double LagLastServerReceive;
        /// <summary>
        /// Gaps of 1.5 s are recorded, while 2 s is the stall-evidence threshold.
        /// </summary>
        private const double LagGapRecordSeconds = 1.5;
        private const double LagStallEvidenceSeconds = 2d;
        private static int LagGapCount;
        private static int LagGapNext;
        /// <summary>
        /// Counts of how hits were judged: rewound, too late, live, and live with sender delay.
        /// </summary>
        private static int LagJudgedRewound;
        private static int LagJudgedTooLate;
        private static int LagJudgedLive;
        private static int LagJudgedLiveSenderDelay;
        private static int LagFrameCount;
        private static bool LagFrameOverflowReported;
        private static readonly LagFrame LagNoFrame;
        /// <summary>
        /// A full type name kept as a string, so the type is found at runtime without a
        /// compile-time reference to its assembly.
        /// </summary>
        private const string FgnLagFairDodgeType = "FiresGhettoNetworkMod.LagFairDodge";
        private static bool LagFgnHooked;
        /// <summary>
        /// Vanilla cap of 400 ms, inside the allowed range of 50 to 5000.
        /// </summary>
        private const int VanillaLocalizationPingCap = 400;
        private const int LocalizationPingCapMinimum = 50;
        private const int LocalizationPingCapMaximum = 5000;
        /// <summary>
        /// Counts of reach checks judged unfair by ping, lateness and missing send time.
        /// </summary>
        private static int ReachUnfairPing;
        private static int ReachUnfairLate;
        private static int ReachUnfairNoSendTime;
        private const float LockOnIdleDeadZone = 45f;
        private const float LockOnIdleFacing = 1f;
        private static bool LockOnIdleTurning;
        private static bool LockOnNativeLookTurn;
        private const string LockOnSection = "Lock On";
        /// <summary>
        /// Ranges: melee 35 and ranged 50 by default, with 200 as the ceiling for both.
        /// </summary>
        private const float LockOnMaxRange = 200f;
        private const float DefaultMeleeLockOnRange = 35f;
        private const float DefaultRangedLockOnRange = 50f;
        private static bool LockOnDropCompensationAvailable;
        /// <summary>
        /// Radians: 0.7853982 is π/4, or 45°, and 1.553343 is about 89°.
        /// </summary>
        private const float LockOnOutOfReachElevation = 0.7853982f;
        private const float LockOnSteepestAim = 1.553343f;
        /// <summary>
        /// Iteration counts: 8 drag passes and up to 1000 flight steps.
        /// </summary>
        private const int LockOnDragPasses = 8;
        private const int LockOnFlightSteps = 1000;
        private const float LockOnDragHit = 0.005f;
        private const float LockOnDragKeep = 0.25f;
        /// <summary>
        /// Hold-input state: initialized, was down, active, and whether release returns to toggle
        /// mode.
        /// </summary>
        private static bool LockOnHoldInputInitialized;
        private static bool LockOnHoldWasDown;
        private static bool LockOnHoldActive;
        private static bool LockOnHoldReturnsToToggle;
        private const string HoldLockOnSection = "Target Lock-On - Hold";
        private static float LockOnMovementLogAt;
        /// <summary>
        /// Hidden crosshair images with their prior enabled states, which allows them to be
        /// restored.
        /// </summary>
        private static Image LockOnHiddenCrosshair;
        private static Image LockOnHiddenBowCrosshair;
        private static bool LockOnCrosshairWasEnabled;
        private static bool LockOnBowCrosshairWasEnabled;
        private static Image LockOnCrosshairMirror;
        private static Image LockOnBowCrosshairMirror;
        private static ReticleConfig LockOnMarkerSource;
        private static bool LockOnAvailable;
        private static Character LockOnTarget;
        private static Player LockOnOwner;
        private static bool LockOnTargetDied;
        /// <summary>
        /// A layer mask, plus the position, point and rotation of the last visibility check.
        /// </summary>
        private static int LockOnCoverMask;
        private static Vector3 LockOnVisibilityPosition;
        private static Vector3 LockOnVisibilityPoint;
        private static Quaternion LockOnVisibilityRotation;
        private static bool LockOnVisible;
        /// <summary>
        /// Camera smoothing time of 0.05 s and turn rate of 12.
        /// </summary>
        private const float LockOnCameraSmoothTime = 0.05f;
        private const float LockOnCameraTurnRate = 12f;
        private static Vector3 LockOnCameraOffset;
        /// <summary>
        /// 0.15 s before swapping rearms. Swap travel, latch, candidate and origin track one swap
        /// gesture.
        /// </summary>
        private const float LockOnSwapRearmSeconds = 0.15f;
        private static Vector2 LockOnSwapTravel;
        private static bool LockOnSwapLatched;
        private static Character LockOnSwapCandidate;
        private static Character LockOnSwapOrigin;
        private static bool LockOnSwapCandidateChosen;
        /// <summary>
        /// A const true, so code that tests it is always compiled as if lunges stop at targets.
        /// </summary>
        private const bool GooLungesStopAtTargets = true;
        private const float LungeStopAimedLead = 0.1f;
        /// <summary>
        /// Body size limit of 8 and a velocity change cap of 20 per stop.
        /// </summary>
        private const float LungeStopLargestBody = 8f;
        private const float LungeStopMaxVelocityChange = 20f;
        private static Attack LungeStopAttack;
        private static Character LungeStopAimedTarget;
        private static bool TalentTreeReplacesStaggeredMultiplier;
        private static bool _foreignSpeedFailureLogged;
        /// <summary>
        /// Depth count for nested sneak-baseline scopes.
        /// </summary>
        private static int _sneakBaselineDepth;
        [ThreadStatic]
        private static List<AnimatorClipInfo> FinalTriggerClipBuffer;
        private static bool AlertedStaminaCreaturesInitialized;
        private static bool OutOfCombatStaminaAvailable;
        private static bool OutOfCombatJumpCheckReady;
        private static bool OutOfCombatJumpSpendReady;
        private const string PhysicalDamageTypeYamlKey = "physicalDamageType";
        private static bool EquipWhileRunningAvailable;
        /// <summary>
        /// Goo mode uses Suspicious and vanilla uses NoEffect. Alerts reach at most 100 m, with 10
        /// m receive slack and a 1 s resend.
        /// </summary>
        private const ProjectileLandingAlertMode GooProjectileLandingAlertMode = ProjectileLandingAlertMode.Suspicious;
        private const ProjectileLandingAlertMode VanillaProjectileLandingAlertMode = ProjectileLandingAlertMode.NoEffect;
        private const float MaxProjectileLandingAlertRadiusMeters = 100f;
        private const float ProjectileLandingReceiveSlackMeters = 10f;
        private const float ProjectileLandingResendSeconds = 1f;
        private const string ProjectileLandingRpc = "GCO_ProjectileLanding";
        private const string NearProjectileHitRpc = "OnNearProjectileHit";
        private static bool ProjectileLandingAlertsAvailable;
        private static bool ProjectileLandingSuspicionAvailable;
        private static int ProjectileLandingSentNext;
        /// <summary>
        /// Counts of suspicious writes, remote sends and noise sends.
        /// </summary>
        private static int ProjectileLandingSuspiciousWrites;
        private static int ProjectileLandingRemoteSends;
        private static int ProjectileLandingNoiseSends;
        private static RangedSpreadPenaltyConfig BowSpreadPenalty;
        private static RangedSpreadPenaltyConfig CrossbowSpreadPenalty;
        /// <summary>
        /// Delegate for jog speed, with a lookup flag for a null result.
        /// </summary>
        private static Func<Character, float> CharacterJogSpeedFactor;
        private static bool CharacterJogSpeedFactorLookedUp;
        private static float ArrowChargeDraw;
        private static bool LoadedRangedWeapon;
        private static bool LoadedRangedRing;
        private const int ReachBitPve = 1;
        private const int ReachBitPvp = 2;
        private const string ReachCheckAnnouncementRpc = "goo.valheim.melbetia LocalizeCombat";
        /// <summary>
        /// The ping cap sits above a shift of 4, clear of reach bits 1, 2 and 4. The 8191 mask is
        /// 13 one-bits, which holds caps up to 5000: (5000 &lt;&lt; 4) | 3 unpacks to cap 5000 and
        /// bits 3.
        /// </summary>
        private const int ReachAnnouncedCapShift = 4;
        private const int ReachAnnouncedCapMask = 8191;
        /// <summary>
        /// Limit of 3 for using a sent pose.
        /// </summary>
        private const float ReachSentPoseLimit = 3f;
        private static int ReachAnnouncedBits;
        private static int ReachAnnouncedPingCap;
        private static bool ReachAnnouncementReceived;
        private static int ReachChecked;
        private static int ReachDropped;
        private static int ReachSentPoseUsed;
        private static Player ReachZdoPublishedPlayer;
        private static bool ReachGateReady;
        private static bool ReachCaptureReady;
        private static bool ReachGateFailureReported;
        private static bool ReachContextOverflowReported;
        /// <summary>
        /// Two negative sentinels that differ from each other, so "no context" and "overflowed" can
        /// be told apart.
        /// </summary>
        private const int ReachNoContext = -1;
        private const int ReachOverflowContext = -2;
        private static int ReachContextCount;
        private static int ReachDamageDepth;
        private static int ReachContextOverflowActive;
        private static int ReachCloseRangeVictimCount;
        private const string CrosshairSection = "Crosshair";
        /// <summary>
        /// Roll actions wait at most 1 s.
        /// </summary>
        private const float MaxRollActionDelaySeconds = 1f;
        private static Player _bowRollHeldPlayer;
        private static Player _rollAttackPlayer;
        private static bool _rollAttackOpportunity;
        private static bool _rollAttackPress;
        /// <summary>
        /// User-facing description texts for the config entries.
        /// </summary>
        private const string RollAttackPermissionDescription = "Allows this attack to interrupt roll recovery after its configured delay. Off waits for the roll to finish; normal input buffering still applies. Requires Attack cancels roll recovery and this weapon's attack animation feature, or its dedicated roll attack feature. A dedicated roll attack uses its own permission and delay instead of the selected ordinary swing's. Native stamina, eitr, ammo, reload and stagger checks still apply. Can be set per weapon in YAML. Server-authoritative when Sync config is On.";
        private const string RangedRollDelayDescription = "Delay after roll i-frames before this attack may interrupt recovery when Allow attack during roll is On. Seconds at Dodge animation speed 1, scaled with the roll; 0 allows the first eligible step. Requires Attack cancels roll recovery and Apply GCO attack animation. Can be set per weapon in YAML. Server-authoritative when Sync config is On.";
        /// <summary>
        /// Primary share of 0.9, so a value of 100 yields 90.
        /// </summary>
        private const float GooRollAttackPrimary1Share = 0.9f;
        /// <summary>
        /// Seconds of a roll at dodge speed 1, with the i-frame end as a fraction of it: 0.46666667
        /// × 0.8823529 ≈ 0.41 s.
        /// </summary>
        private const float RollSecondsAtDodgeSpeed1 = 0.8823529f;
        private const float RollInvincibilityEndNormalized = 0.46666667f;
        private static bool RollCancelAvailable;
        private static Attack _rollCancelAttack;
        private static Player _rollCancelPlayer;
        private static bool _rollCancelStarting;
        private static float _rollCancelDelaySeconds;
        private static bool RollReloadAvailable;
        private static Player _rollKeptBowDrawPlayer;
        private static bool RollStaggerMutationsReady;
        private static bool RollStaggerBlockReady;
        private static bool RollStaggerZeroDamageReady;
        /// <summary>
        /// Fixed capacity of 4096 for throttled debug logs.
        /// </summary>
        private const int DebugLogThrottleCapacity = 4096;
        private bool _processingScopedPreset;
        /// <summary>
        /// Plugin GUID kept as text, for matching patches by owner.
        /// </summary>
        private const string SdwSkillManagerOwner = "org.bepinex.helpers.skillmanager";
        /// <summary>
        /// Reflection handles resolved at runtime, null until found.
        /// </summary>
        private static MethodInfo SdwLegacyRaiseSkillPrefix;
        private static MethodInfo SdwNativeCheatRaiseSkill;
        private static MethodInfo SdwNativeGetSkill;
        private static bool SdwLegacyRaiseSkillWasRemoved;
        private const string SdwGuid = "org.bepinex.plugins.dualwield";
        /// <summary>
        /// Skill map and shared-data handles from the dual-wield plugin, with its Harmony instance,
        /// loaded version and types.
        /// </summary>
        private static IDictionary<Skills.SkillType, Skills.SkillType> SdwSkillMap;
        private static IDictionary SdwAlteredSharedData;
        private static FieldInfo SdwOriginalHitPointType;
        private static Harmony SdwHarmony;
        private static Version SdwLoadedVersion;
        private static Type SdwPluginType;
        private static Type SdwTriggerPatchType;
        private static MethodInfo SdwSpeedCallback;
        private static bool SdwCompatible;
        private static bool SdwReady;
        /// <summary>
        /// Per-thread depth, so nested offhand scopes on one thread are counted.
        /// </summary>
        [ThreadStatic]
        private static int SdwOffhandScopeDepth;
        /// <summary>
        /// Dual-wield damage factor of 0.85 (100 becomes 85), and a stamina rate of 1.85 (10
        /// becomes 18.5).
        /// </summary>
        private const float GcoDualWieldDamageFactor = 0.85f;
        [ThreadStatic]
        private static SdwSkillContext ActiveSdwSkillContext;
        private static bool SdwDamageFactorReady;
        private static bool SdwMeleeSkillReady;
        private static bool AttackModifyDamageHookInstalled;
        private const string DualWieldSection = "Dual Wield";
        private const string SdwConfigMarker = "[SDW] ";
        private const float GooSdwAttackStaminaRateMultiplier = 1.85f;
        private const string SpearAltSection = "Spear - Alt Moveset";
        /// <summary>
        /// Meters: grip 0.75 m from the butt, a minimum reach of 1.2 m, and a 0.12 s blend.
        /// </summary>
        private const float AtgeirGripFromButtMeters = 0.75f;
        private const float SpearSeatMinimumReachMeters = 1.2f;
        private const float SpearSeatBlendSeconds = 0.12f;
        private const string JumpAttackSection = "Jump Attacks";
        private const string RunningAttackSection = "Running Attacks";
        private const string RollAttackSection = "Roll Attacks";
        /// <summary>
        /// Stagger duration of 1.17 s, and 1 s of fall before stamina regeneration applies while
        /// airborne.
        /// </summary>
        private const float GooLevel3JumpPvpStaggerDuration = 1.17f;
        private const float AirborneStaminaRegenerationFallSeconds = 1f;
        private const string StaggerFacingRpc = "RPC_Stagger";
        /// <summary>
        /// Header constants for a 32-byte packet. Sender and receiver must use the same magic,
        /// version and size.
        /// </summary>
        private const int StaggerFacingMagic = 1195591251;
        private const int StaggerFacingVersion = 1;
        private const int StaggerFacingPacketSize = 32;
        private static bool ParryStaggerFacingReady;
        private static bool StaggerFacingSendReady;
        private static bool StaggerFacingReceiveReady;
        [ThreadStatic]
        private static StaggerFacingContext CurrentStaggerFacing;
        /// <summary>
        /// Per-thread array with a depth, so nested stagger handling keeps its own tail entries.
        /// </summary>
        [ThreadStatic]
        private static StaggerFacingTail[] StaggerFacingTails;
        [ThreadStatic]
        private static int StaggerFacingTailDepth;
        /// <summary>
        /// The usage text names the three meter kinds and the 100-unit fill, which matches
        /// StatusMeterCapacity.
        /// </summary>
        private const string StatusMeterDebugUsage = "Usage: gco_debug_meter <root|lightning|other> <units> [StatusName]. Adds build-up to your own status meter; 100 units fill it.";
        private const string StatusMeterDebugRootStatus = "ImmobilizedAshlands";
        private const string StatusMeterDebugOtherStatus = "Tared";
        private static GameObject StatusMeterHudContainer;
        private static Hud StatusMeterHudOwner;
        /// <summary>
        /// Textures and the sprites made from them, kept for the HUD container.
        /// </summary>
        private static Texture2D StatusMeterFrameTexture;
        private static Texture2D StatusMeterFillTexture;
        private static Texture2D StatusMeterRootIconTexture;
        private static Texture2D StatusMeterLightningIconTexture;
        private static Sprite StatusMeterFrameSprite;
        private static Sprite StatusMeterFillSprite;
        private static Sprite StatusMeterRootIconSprite;
        private static Sprite StatusMeterLightningIconSprite;
        private static bool StatusMeterHudWarned;
        private static float StatusMeterHudFirst;
        private static float StatusMeterHudStep;
        private static float StatusMeterHudScale;
        /// <summary>
        /// Embedded resource names in .NET's namespace.path.file form. Renaming the files or the
        /// default namespace changes these names.
        /// </summary>
        private const string StatusMeterRootIconResource = "ZendeTra.StatusMeter.root.png";
        private const string StatusMeterLightningIconResource = "ZendeTra.StatusMeter.lightning.png";
        /// <summary>
        /// A reflection handle for loading images, with a flag recording whether it was sought.
        /// </summary>
        private static MethodInfo StatusMeterLoadImage;
        private static bool StatusMeterLoadImageSought;
        private const string StatusEffectsSection = "Status Effects";
        internal static ConfigEntry<float> PvpStatusMeterDecayPerSecond;
        /// <summary>
        /// Kind indexes 0 to 2, with a count of 3 to size arrays indexed by kind.
        /// </summary>
        private const int StatusEffectKindImmobilized = 0;
        private const int StatusEffectKindLightning = 1;
        private const int StatusEffectKindOther = 2;
        private const int StatusEffectKindCount = 3;
        private const float StatusMeterCapacity = 100f;
        /// <summary>
        /// A full meter of 100 decays at 1 per second in PvE over 100 s, or at the PvP default of 2
        /// over 50 s, after a 2 s cooldown. The caps are 100 per second and 10 s.
        /// </summary>
        private const float DefaultStatusMeterDecayPerSecond = 1f;
        private const float DefaultPvpStatusMeterDecayPerSecond = 2f;
        private const float MaxStatusMeterDecayPerSecond = 100f;
        private const float DefaultStatusMeterDecayCooldownSeconds = 2f;
        private const float MaxStatusMeterDecayCooldownSeconds = 10f;
        /// <summary>
        /// Four meter slots and eight pending entries, with a 0.5 s trigger time.
        /// </summary>
        private const int StatusMeterSlots = 4;
        private const int StatusMeterPendingCapacity = 8;
        private const float StatusMeterTriggerSeconds = 0.5f;
        private static bool StatusMeterFallbackWarned;
        private static int PendingStatusMeterCount;
        private static bool PendingStatusMeterFullWarned;
        private static bool StatusMeterAnchorReady;
        private static bool LocalStatusMetersShown;
        private static bool SwingStaminaHooksInstalled;
        private static bool SwingStaminaStartHookReady;
        private static bool SwingStaminaUpdateHookReady;
        /// <summary>
        /// Delegate returning an attack's stamina cost. The flags record which hooks went in.
        /// </summary>
        private static Func<Attack, float> SwingAttackStaminaCost;
        private const string SwingStaminaDescription = "[beta] Pays this attack's stamina per swing, not at the start. Starting checks the FULL cost (factors, multipliers, bonuses) at the stamina gate, negative stamina included; each swing pays it divided by the hit events, so heavy and light attacks keep their costs. A miss pays; extra targets, both SDW hands and terrain never pay twice; an unstarted swing pays nothing. Needs Drain Run Stamina During Attacks And Airborne set to Off or another stop to running drain; this does not set it. Ranged, eitr and health costs keep their timing. Follows the Resources gate; weapon and attack-step YAML can set it. Server-authoritative when Sync config is On; recommended and vanilla Off.";
        /// <summary>
        /// Localization key and term texts compared as they stand.
        /// </summary>
        private const string ValheimBackstabKey = "item_backstab";
        private const string ValheimBackstabTerm = "背刺";
        private const string SneakTermSimplified = "偷袭";
        private const string SneakTermTraditional = "偷襲";
        /// <summary>
        /// Harmony references to the translations dictionary, the LRU cache and a static instance
        /// field.
        /// </summary>
        private static AccessTools.FieldRef<Localization, Dictionary<string, string>> LocalizationTranslationsRef;
        private static AccessTools.FieldRef<Localization, LRUCache<string>> LocalizationCacheRef;
        private static AccessTools.FieldRef<Localization> LocalizationInstanceRef;
        /// <summary>
        /// The renamed localization object is kept with both texts, which allows the change to be
        /// undone.
        /// </summary>
        private static Localization _renamedBackstabLocalization;
        private static string _valheimBackstabText;
        private static string _gcoBackstabText;
        private static bool _valheimLanguageFailureLogged;
        private static bool VanillaVikingScopesInstalled;
        [ThreadStatic]
        private static Character VanillaVikingActor;
        [ThreadStatic]
        private static bool VanillaVikingActorKnown;
        /// <summary>
        /// Generation counter for gear identity.
        /// </summary>
        private static int GearIdentityGeneration;
        private const string LightningLine = "<color=orange>Lightning</color>";
        private const string LightningPerPelletLine = "<color=orange>Lightning</color> (per pellet)";
        /// <summary>
        /// Negative sentinel shown as "Same as PvE". It sits apart from SdwEffectTotalOff's -1.
        /// </summary>
        private const float PvpSameAsPve = -2f;
        private const string PvpSameAsPveText = "Same as PvE";
        /// <summary>
        /// Chance maps written as key=value pairs separated by semicolons.
        /// </summary>
        private const string DaggerNativeChanceMap = "20=15; 25=20";
        private const string DualAxeNativeChanceMap = "20=17; 25=21.25";
        private static bool AcceptedHitHookReady;
        /// <summary>
        /// YAML key text and a built-in excluded prefab name, both matched exactly.
        /// </summary>
        private const string IgnoreWeaponYamlKey = "Let GCO ignore this weapon";
        private const string BuiltinExcludedWeaponPrefab = "Shovel";
        private const string DefaultYamlInstallGuestNote = "You are connected to a server that syncs its YAML: this writes your own files only, and the server's YAML stays in effect while you are connected; your files apply when you play without its sync. An admin can install them on the server with gco_yaml_installdefaults server confirm.";
        private const string YamlOffFiles = "Use YAML profiles is Off, so the files stay inactive until it is On.";
        /// <summary>
        /// A hash set for fast membership tests on vanilla prefab names.
        /// </summary>
        private static HashSet<string> VanillaItemPrefabNames;
        [ThreadStatic]
        private static Stack<RawOverlayFrame> WeaponProfileRawOverlayStack;
        /// <summary>
        /// The schema version and format revision below are separate constants that both hold 5.
        /// </summary>
        private const int WeaponProfileSchemaVersion = 5;
        private const string WeaponProfileFolderName = "Weapons";
        /// <summary>
        /// Sync limits: 10000 profiles, 4,000,000 characters each, and 32,000,000 characters in
        /// total, eight times the per-file limit.
        /// </summary>
        private const int WeaponProfileSyncMaxCount = 10000;
        private const int WeaponProfileSyncMaxYamlChars = 4000000;
        private const int WeaponProfileSyncMaxAggregateYamlChars = 32000000;
        private static bool WeaponProfileReloadQueued;
        private static bool WeaponProfileReloadOnlyIfChanged;
        private static int WeaponProfileBusyFiles;
        private static bool WeaponProfileCommandsRegistered;
        private static bool WeaponProfileObjectDbReady;
        /// <summary>
        /// Apply generation counter, so older apply work can be told apart.
        /// </summary>
        private static int WeaponProfileApplyGeneration;
        /// <summary>
        /// Bundle header text, with a 4096-character limit on prefab names.
        /// </summary>
        private const string ConditionalWeaponProfileBundleHeader = "GCOYAML1";
        private const int ConditionalWeaponProfileMaxPrefabChars = 4096;
        private static ConditionalConfigSync.CustomSyncedValue<string> ConditionalWeaponProfileSyncValue;
        /// <summary>
        /// A long timestamp for when the reload is due, with a retry count.
        /// </summary>
        private static long WeaponProfileReloadDueTimestamp;
        private static int WeaponProfileReloadRetry;
        /// <summary>
        /// Counts of hooks attempted and installed, so they can be compared.
        /// </summary>
        private static int WeaponProfileHooksAttempted;
        private static int WeaponProfileHooksInstalled;
        [ThreadStatic]
        private static Stack<WeaponProfileRuntimeContext> WeaponProfileContextStack;
        /// <summary>
        /// Resource name prefix in namespace.folder form, followed by the file name.
        /// </summary>
        private const string DefaultWeaponProfileResourcePrefix = "ZendeTra.DefaultWeaponProfiles.";
        private static bool _processingYamlConfigUtilityAction;
        private const int WeaponProfileFormatRevision = 5;
        /// <summary>
        /// Text view limit of 15000 characters for the editor draft.
        /// </summary>
        private const int YamlEditorTextViewLimit = 15000;
        private static YamlProfileDraft YamlEditorDraft;
        private static bool YamlEditorTextView;
    }
}
