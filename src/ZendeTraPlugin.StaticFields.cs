/*
 * Holds the shared static state of the ZendeTraPlugin partial class. That state is BepInEx config
 * entry handles, Harmony field accessors into private game fields, precomputed animator ids and
 * stable string hashes, per-character state tables, weak side tables keyed by game objects,
 * preallocated scratch buffers, lookup rows and message templates. Readonly fields with
 * initializers are built once, when the type initializes, in the order they are written. An
 * initializer, or a method it calls, must therefore only read static fields declared above it;
 * fields further down still hold null, zero or false at that moment. Fields with no initializer
 * stay null, zero or false until something assigns them, and every static here is shared by every
 * caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Not readonly and without an initializer, so it stays null until assigned. The six
        /// Action* field accessors after it are the same, unlike the readonly accessors further
        /// down, which are resolved while the type initializes.
        /// </summary>
        private static ConfigEntry<bool> OneActionAtATime;
        /// <summary>
        /// A Harmony FieldRef hands back a ref to the named private field of the instance passed
        /// in. A caller can then read or assign a Player's float directly, with no reflection on
        /// each call. The type arguments fix which instances it accepts and what the field's type
        /// is.
        /// </summary>
        private static AccessTools.FieldRef<Player, float> ActionQueuedAttackTimerRef;
        private static AccessTools.FieldRef<Player, float> ActionQueuedDodgeTimerRef;
        /// <summary>
        /// These three read bool fields declared on Character rather than Player, so they accept
        /// any Character, players included.
        /// </summary>
        private static AccessTools.FieldRef<Character, bool> ActionAttackPressRef;
        private static AccessTools.FieldRef<Character, bool> ActionSecondaryPressRef;
        private static AccessTools.FieldRef<Character, bool> ActionAttackHoldRef;
        /// <summary>
        /// Typed over Humanoid, so it accepts humanoid characters but not a plain Character.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, float> ActionAttackDrawTimeRef;
        /// <summary>
        /// Animator.StringToHash turns a parameter or state name into Unity's int id once, at type
        /// initialization, so callers pass an int instead of hashing text each frame. The hash is
        /// taken over the exact string: "jump" and "Jump" give different ids, so each name must
        /// match the animator's spelling and case.
        /// </summary>
        private static readonly int JumpTriggerHash = Animator.StringToHash("jump");
        private static readonly int DodgeHash = Animator.StringToHash("dodge");
        private static readonly int StaggerTriggerHash = Animator.StringToHash("stagger");
        private static readonly int GpowerTriggerHash = Animator.StringToHash("gpower");
        private static readonly int EatHash = Animator.StringToHash("eat");
        private static readonly int InteractTriggerHash = Animator.StringToHash("interact");
        private static readonly int EquipHipTriggerHash = Animator.StringToHash("equip_hip");
        private static readonly int EquipHeadTriggerHash = Animator.StringToHash("equip_head");
        /// <summary>
        /// Named as a bool parameter, unlike the trigger hashes around it. The id is the same kind
        /// either way; only the Animator call that takes it differs.
        /// </summary>
        private static readonly int CrouchingBoolHash = Animator.StringToHash("crouching");
        /// <summary>
        /// Unity reports a playing state's tag as a hash made by this same function. AttackTagHash
        /// and MinorActionTagHash can therefore be compared directly with a state's tagHash; they
        /// are tag hashes, not parameter ids.
        /// </summary>
        private static readonly int AttackTagHash = Animator.StringToHash("attack");
        private static readonly int MinorActionTagHash = Animator.StringToHash("minoraction");
        /// <summary>
        /// Six priority orders over the same four action classes: each array holds Attack, Roll,
        /// Jump and Eat exactly once, in a different order. Readonly only fixes the array
        /// reference, not its elements. A write into one of these would change the order for every
        /// reader, so treat them as constants.
        /// </summary>
        private static readonly ActionClass[] ChainStepExitOrder = { ActionClass.Attack, ActionClass.Roll, ActionClass.Jump, ActionClass.Eat };
        private static readonly ActionClass[] AttackExitOrder = { ActionClass.Roll, ActionClass.Jump, ActionClass.Eat, ActionClass.Attack };
        /// <summary>
        /// RollExitOrder and StaggerExitOrder hold the same order (Attack, Jump, Roll, Eat) but are
        /// separate arrays, so editing one leaves the other unchanged.
        /// </summary>
        private static readonly ActionClass[] RollExitOrder = { ActionClass.Attack, ActionClass.Jump, ActionClass.Roll, ActionClass.Eat };
        private static readonly ActionClass[] StaggerExitOrder = { ActionClass.Attack, ActionClass.Jump, ActionClass.Roll, ActionClass.Eat };
        private static readonly ActionClass[] EatOrInteractExitOrder = { ActionClass.Jump, ActionClass.Roll, ActionClass.Attack, ActionClass.Eat };
        /// <summary>
        /// FreeTickOrder differs from AttackExitOrder only in swapping Roll and Jump at the front;
        /// both end with Eat, then Attack.
        /// </summary>
        private static readonly ActionClass[] FreeTickOrder = { ActionClass.Jump, ActionClass.Roll, ActionClass.Eat, ActionClass.Attack };
        /// <summary>
        /// These three times start at -1000 instead of 0. Measured from any clock reading of 0 or
        /// more, the gap to -1000 is at least 1000, so a time that was never written cannot fall
        /// inside any window shorter than that. A start of 0 would look recent during the first
        /// seconds of play.
        /// </summary>
        private static float _staggerStartTime = -1000f;
        private static float _interactTriggerTime = -1000f;
        private static float _stepWinnerTime = -1000f;
        /// <summary>
        /// Eight records allocated once, at type initialization; the array length caps how many can
        /// be held at one time.
        /// </summary>
        private static readonly RemoteAttackTriggers[] RemoteAttackTriggerRecords = new RemoteAttackTriggers[8];
        /// <summary>
        /// GetStableHashCode gives the same int for the same text on every machine and every run,
        /// unlike string.GetHashCode, so peers that read or write this key on a networked object
        /// agree on it. It is a 32-bit hash, so distinct key texts can in rare cases collide.
        /// </summary>
        private static readonly int StaggerPriorityZdoKey = "GCO.StaggerPriority".GetStableHashCode();
        /// <summary>
        /// Its first reset set lists only CharacterGone and PluginTeardown, with no callback. That
        /// is fewer flags than the attack and player tables further down, which also list
        /// PersonalReset, the config resets or ModDisabled.
        /// </summary>
        private static readonly CharacterStateTable<Humanoid, CreatureStaggerRecord> CreatureStaggerRecords = new CharacterStateTable<Humanoid, CreatureStaggerRecord>(StateReset.CharacterGone | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Cached per animator controller asset. A Dictionary holds its keys strongly, so an entry
        /// stays, and keeps its controller reachable, until it is removed.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, bool> StaggerTriggerControllers = new Dictionary<RuntimeAnimatorController, bool>();
        /// <summary>
        /// Trigger stems as ints; a HashSet gives constant-time membership tests and ignores a
        /// repeated add.
        /// </summary>
        private static readonly HashSet<int> AttackTriggerStems = new HashSet<int>();
        /// <summary>
        /// Starts at -1. No collection count, which is always 0 or more, can equal it, so any
        /// comparison with a real count fails until this field is set.
        /// </summary>
        private static int AttackTriggerStemsItemCount = -1;
        /// <summary>
        /// Twenty-four slots, the same size as the other per-category arrays here, such as
        /// DualWieldEffectTable and GearDurabilityByCategory. Every slot starts at its type's
        /// default value until filled.
        /// </summary>
        private static readonly AttackEffectChanceConfig[] AttackEffectChanceTable = new AttackEffectChanceConfig[24];
        /// <summary>
        /// Three sword prefab names; an array keeps them in the order written.
        /// </summary>
        private static readonly string[] SwordRotationReferencePrefabs = { "SwordBronze", "SwordIron", "SwordBlackmetal" };
        /// <summary>
        /// A ConditionalWeakTable compares keys by object reference, never by Equals, and holds
        /// each key weakly. When an AnimationClip is collected its entry goes with it, so nothing
        /// has to remove entries by hand. The same holds for every ConditionalWeakTable in this
        /// class.
        /// </summary>
        private static readonly ConditionalWeakTable<AnimationClip, AttackClipHitEvents> AttackClipHitEventCounts = new ConditionalWeakTable<AnimationClip, AttackClipHitEvents>();
        /// <summary>
        /// Unlike the weak table above, this Dictionary holds its keys strongly. An attack object
        /// stays reachable while it is a key here, so an entry lasts until it is removed, and key
        /// equality is whatever the key's own Equals provides.
        /// </summary>
        private static readonly Dictionary<object, AttackRuntimeData> AttackRuntimeDataByAttack = new Dictionary<object, AttackRuntimeData>();
        /// <summary>
        /// Per owner, a LinkedList of attack objects. A LinkedList keeps insertion order and can
        /// drop a known node without shifting the rest. The outer Dictionary holds each Character
        /// key strongly.
        /// </summary>
        private static readonly Dictionary<Character, LinkedList<object>> AttacksByOwner = new Dictionary<Character, LinkedList<object>>();
        /// <summary>
        /// The byte value leaves room for up to eight flag bits per key. Key equality comes from
        /// BalancedClipIdentityComparer rather than from reference equality, so two keys that
        /// comparer treats as equal share one entry.
        /// </summary>
        private static readonly Dictionary<object, byte> BalancedFallbackLogBits = new Dictionary<object, byte>(new BalancedClipIdentityComparer());
        /// <summary>
        /// A fresh object that only this field holds. It cannot be produced anywhere else, so it
        /// can serve as a key of its own.
        /// </summary>
        private static readonly object BalancedMissingClipLogKey = new object();
        /// <summary>
        /// new ConfigEntry&lt;float&gt;[24][] allocates only the 24 outer slots. Each row is null
        /// until an inner array is assigned to it, so a reader must check the row before indexing
        /// into it.
        /// </summary>
        private static readonly ConfigEntry<float>[][] BalancedHyperArmorStartTable = new ConfigEntry<float>[24][];
        /// <summary>
        /// Both maps are keyed by the config entry object. The second map gives back the (weapon
        /// category, slot) pair that an entry stands for.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ConfigEntry<float>> BalancedStartByModeRow = new Dictionary<ConfigEntryBase, ConfigEntry<float>>();
        private static readonly Dictionary<ConfigEntryBase, (WeaponCategory, BalancedStartSlot)> BalancedStartRowIdentity = new Dictionary<ConfigEntryBase, (WeaponCategory, BalancedStartSlot)>();
        /// <summary>
        /// Internal rather than private, so other classes in the assembly read these entries
        /// directly; each is null until bound.
        /// </summary>
        internal static ConfigEntry<float> CrossbowBaseStaminaCost;
        internal static ConfigEntry<float> MagicBaseStaminaCost;
        /// <summary>
        /// Staff names are matched by ordinal comparison that ignores case, so two names differing
        /// only in letter case reach the same entry, and the current culture plays no part.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> StaffBaseStaminaCosts = new Dictionary<string, ConfigEntry<float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Internal rate entry; null until bound.
        /// </summary>
        internal static ConfigEntry<float> MagicStaminaRateMultiplier;
        /// <summary>
        /// Each head starts with a newline and ends with a colon. A search for one therefore finds
        /// the token only at the start of a tooltip line and only as the whole label, never as part
        /// of a longer one. The $-prefixed tokens are the game's localization keys.
        /// </summary>
        private static readonly string[] TooltipCommonLineHeads = { "\n$item_weight:", "\n$item_quality:", "\n$item_durability:", "\n$item_repairlevel:" };
        /// <summary>
        /// Eleven heads for the damage lines, ending with the two damage multiplier totals.
        /// </summary>
        private static readonly string[] TooltipDamageLineHeads = { "\n$inventory_damage:", "\n$inventory_blunt:", "\n$inventory_slash:", "\n$inventory_pierce:", "\n$inventory_fire:", "\n$inventory_frost:", "\n$inventory_lightning:", "\n$inventory_poison:", "\n$inventory_spirit:", "\n$item_damagemultipliertotal:", "\n$item_damagemultiplierhp:" };
        /// <summary>
        /// Thirteen heads for lines that follow the stamina line. The last one includes its color
        /// tag around the token, so it matches only that exact rich-text form.
        /// </summary>
        private static readonly string[] TooltipLinesAfterStaminaUse = { "\n$item_eitruse:", "\n$item_healthuse:", "\n$item_healthhitreturn:", "\n$item_eitrhitreturn:", "\n$item_staminahold:", "\n$item_blockarmor:", "\n$item_blockforce:", "\n$item_parrybonus:", "\n$item_parryadrenaline:", "\n$inventory_dmgmod:", "\n$item_knockback:", "\n$item_backstab:", "\n<color=orange>$item_tamedonly</color>" };
        /// <summary>
        /// One base stamina rate entry per weapon category; the Dictionary is empty until filled.
        /// </summary>
        private static readonly Dictionary<WeaponCategory, ConfigEntry<float>> BaseStaminaRates = new Dictionary<WeaponCategory, ConfigEntry<float>>();
        /// <summary>
        /// Per-hit state held weakly. A HitData's entry disappears with the hit object, so state
        /// tied to a single hit needs no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, BlockAttackPatchState> HeldBlockHits = new ConditionalWeakTable<HitData, BlockAttackPatchState>();
        /// <summary>
        /// PvE and PvP parry stamina rates; private, and null until bound.
        /// </summary>
        private static ConfigEntry<float> GlobalParryStaminaConsumptionRate;
        private static ConfigEntry<float> GlobalPvpParryStaminaConsumptionRate;
        /// <summary>
        /// Keyed by the bool entry object, so each toggle finds its own stamina config.
        /// </summary>
        private static readonly Dictionary<ConfigEntry<bool>, BlockStaminaConfig> BlockStaminaConfigs = new Dictionary<ConfigEntry<bool>, BlockStaminaConfig>();
        /// <summary>
        /// The entries that belong to block stamina costs, kept as a set for fast membership checks
        /// by entry.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> BlockStaminaCostEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Internal bool switches; null until bound.
        /// </summary>
        internal static ConfigEntry<bool> CheatFest;
        internal static ConfigEntry<bool> CloseRangeHitRay;
        /// <summary>
        /// A collider buffer of 64 kept across calls, so queries reuse one array. If it is handed
        /// to a Unity NonAlloc query, results beyond 64 are not reported. Being static, it is
        /// shared: a second query made before the first result has been read overwrites it.
        /// </summary>
        private static readonly Collider[] CloseRangeOverlaps = new Collider[64];
        /// <summary>
        /// Four buffers of the same length, 16, so one index can address a candidate, its collider,
        /// its distance and its listed flag together. A size change must be made to all four.
        /// </summary>
        private static readonly Character[] CloseRangeCandidates = new Character[16];
        private static readonly Collider[] CloseRangeCandidateColliders = new Collider[16];
        private static readonly float[] CloseRangeCandidateDistances = new float[16];
        private static readonly bool[] CloseRangeCandidateListed = new bool[16];
        /// <summary>
        /// Type.GetProperty and GetField return null when no member matches, so these handles can
        /// be null on a ConfigFile that lacks such a member, and any use must check first. The two
        /// field lookups pass only NonPublic, so a public field of that name would not be found.
        /// </summary>
        private static readonly PropertyInfo OrphanedEntriesProperty = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo ConfigFileOwnerField = typeof(ConfigFile).GetField("_ownerMetadata", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ConfigFileIoLockField = typeof(ConfigFile).GetField("_ioLock", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Starts at -10, not 0. Any frame count of 0 or more is then at least ten frames after it,
        /// so a check for a close within the last few frames is false at startup.
        /// </summary>
        private static int _configMenuClosedFrame = -10;
        /// <summary>
        /// Key and pause switch for the config menu; null until bound.
        /// </summary>
        internal static ConfigEntry<KeyCode> ConfigMenuKey;
        internal static ConfigEntry<bool> PauseWhileConfigMenuOpen;
        /// <summary>
        /// Message templates built once at type initialization. The names in braces, such as
        /// {badges}, {name} and {label}, mark where values belong; the rest, separators like · and
        /// — included, is kept as written.
        /// </summary>
        private static readonly GcoTemplate HostBadge = new GcoTemplate("{badges} HOST");
        private static readonly GcoTemplate SdwTitle = new GcoTemplate("[SDW] {name}");
        private static readonly GcoTemplate BetaPrefix = new GcoTemplate("[Beta] {name}");
        /// <summary>
        /// Heading and slot names share the form value · label; the modded form adds "(mod attack)"
        /// after the slot.
        /// </summary>
        private static readonly GcoTemplate HeadingName = new GcoTemplate("{heading} · {label}");
        private static readonly GcoTemplate SlotName = new GcoTemplate("{slot} · {label}");
        private static readonly GcoTemplate ModdedSlotName = new GcoTemplate("{slot} (mod attack) · {label}");
        private static readonly GcoTemplate TabGroupTitle = new GcoTemplate("{tab} — {group}");
        private static readonly GcoTemplate GroupPageTitle = new GcoTemplate("{group} — {page}");
        private static readonly GcoTemplate BetaMark = new GcoTemplate("{name} [Beta]");
        /// <summary>
        /// The two crumb templates separate levels with two spaces, a &gt;, and two spaces;
        /// PageCrumb adds a third level to GroupCrumb.
        /// </summary>
        private static readonly GcoTemplate GroupCrumb = new GcoTemplate("{tab}  >  {group}");
        private static readonly GcoTemplate PageCrumb = new GcoTemplate("{tab}  >  {group}  >  {page}");
        /// <summary>
        /// Note text for a file that was skipped, with {reason} after the colon.
        /// </summary>
        private static readonly GcoTemplate SkippedAtReload = new GcoTemplate("GCO skipped this file at the last reload: {reason}");
        /// <summary>
        /// Overrides keyed by section and key name joined with a NUL character (\0). For example,
        /// "Damage" + NUL + "Base damage multiplier" maps to 1.15. None of these names contains
        /// NUL, so the join cannot blur a section's end into a key's start. Keys match ignoring
        /// case. Values are boxed as object, floats and HyperArmorMode alike, so a reader must cast
        /// to the entry's own type. The index syntax assigns through the indexer, so a repeated key
        /// would keep the later value without error. DefaultBaseStaminaRate and the Default*Stagger
        /// calls run during type initialization.
        /// </summary>
        private static readonly Dictionary<string, object> AlternateSpearGooOverrides = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Animation\0Primary 1 attack animation speed multiplier"] = 1.2f,
            ["Animation\0Primary 2 attack animation speed multiplier"] = 1.2f,
            ["Animation\0Primary 3 attack animation speed multiplier"] = 1.2f,
            ["Running Attack\0Running attack animation speed multiplier"] = 1.2f,
            ["Jump Attack\0Jump attack animation speed multiplier"] = 1.2f,
            ["Resources\0Base stamina rate multiplier"] = DefaultBaseStaminaRate(WeaponCategory.SpearAlt),
            ["Resources\0Primary 1 stamina rate multiplier"] = 1f,
            ["Resources\0Primary 2 stamina rate multiplier"] = 1f,
            ["Resources\0Primary 3 stamina rate multiplier"] = 1f,
            ["Damage\0Base damage multiplier"] = 1.15f,
            ["Attack Movement\0Primary 1 lunge distance multiplier"] = 1.5f,
            ["Attack Movement\0Primary 2 lunge distance multiplier"] = 1.5f,
            ["Attack Movement\0Primary 3 lunge distance multiplier"] = 1.5f,
            ["Running Attack\0Running attack lunge distance multiplier"] = 2f,
            ["Jump Attack\0Jump attack lunge distance multiplier"] = 1.2f,
            ["Counter Damage\0Primary 1 counter damage multiplier"] = 1.5f,
            ["Counter Damage\0Primary 2 counter damage multiplier"] = 1.5f,
            ["Counter Damage\0Primary 3 counter damage multiplier"] = 1.5f,
            ["Running Attack\0Running attack counter damage multiplier"] = 1.5f,
            ["Jump Attack\0Jump attack counter damage multiplier"] = 1.5f,
            ["Counter Damage\0Primary 1 PvP counter damage multiplier"] = 1.15f,
            ["Counter Damage\0Primary 2 PvP counter damage multiplier"] = 1.15f,
            ["Counter Damage\0Primary 3 PvP counter damage multiplier"] = 1.15f,
            ["Running Attack\0Running attack PvP counter damage multiplier"] = 1.15f,
            ["Jump Attack\0Jump attack PvP counter damage multiplier"] = 1.15f,
            ["PvP\0Primary 1 PvP stagger multiplier"] = DefaultPvpStaggerPowerMultiplier(WeaponCategory.SpearAlt, AttackRole.Primary1),
            ["PvP\0Primary 2 PvP stagger multiplier"] = DefaultPvpStaggerPowerMultiplier(WeaponCategory.SpearAlt, AttackRole.Primary2),
            ["PvP\0Primary 3 PvP stagger multiplier"] = DefaultPvpStaggerPowerMultiplier(WeaponCategory.SpearAlt, AttackRole.Primary3),
            ["Running Attack\0Running attack PvP stagger multiplier"] = DefaultGooRunningAttackPvpStaggerMultiplier(WeaponCategory.SpearAlt),
            ["Jump Attack\0Jump attack PvP stagger multiplier"] = DefaultGooJumpAttackPvpStaggerMultiplier(WeaponCategory.SpearAlt),
            ["PvP\0Primary 1 PvP stagger duration seconds"] = 0.5f,
            ["PvP\0Primary 2 PvP stagger duration seconds"] = 0.5f,
            ["PvP\0Primary 3 PvP stagger duration seconds"] = 0.5f,
            ["Running Attack\0Running attack PvP stagger duration seconds"] = 0.5f,
            ["Jump Attack\0Jump attack PvP stagger duration seconds"] = 0.5f,
            ["Hyperarmor\0Primary 1 hyper armor mode"] = HyperArmorMode.Off,
            ["Hyperarmor\0Primary 2 hyper armor mode"] = HyperArmorMode.Off,
            ["Hyperarmor\0Primary 3 hyper armor mode"] = HyperArmorMode.Off,
            ["Hyperarmor\0Primary 1 damage taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 2 damage taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 3 damage taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 1 PvP damage taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 2 PvP damage taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 3 PvP damage taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 1 stagger taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 2 stagger taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 3 stagger taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 1 PvP stagger taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 2 PvP stagger taken multiplier during hyper armor"] = 1f,
            ["Hyperarmor\0Primary 3 PvP stagger taken multiplier during hyper armor"] = 1f,
            ["Running Attack\0Running attack hyper armor mode"] = HyperArmorMode.Off,
            ["Running Attack\0Running attack hyper armor damage taken multiplier"] = 1f,
            ["Running Attack\0Running attack PvP hyper armor damage taken multiplier"] = 1f,
            ["Running Attack\0Running attack hyper armor stagger taken multiplier"] = 1f,
            ["Running Attack\0Running attack PvP hyper armor stagger taken multiplier"] = 1f,
            ["Jump Attack\0Jump attack hyper armor mode"] = HyperArmorMode.Off,
            ["Jump Attack\0Jump attack hyper armor stagger taken multiplier"] = 1f,
            ["Jump Attack\0Jump attack PvP hyper armor stagger taken multiplier"] = 1f,
        };
        /// <summary>
        /// One defense row built once and reused: mode Off, three multipliers of 1, which leave a
        /// value unchanged, and false.
        /// </summary>
        private static readonly GooAttackDefenseRow NoGooAttackDefense = new GooAttackDefenseRow(HyperArmorMode.Off, 1f, 1f, 1f, false);
        /// <summary>
        /// Three string entries and a bool for what the config view shows; all null until bound.
        /// </summary>
        private static ConfigEntry<string> ShowConfigWeapon;
        private static ConfigEntry<string> ShowConfigSystem;
        private static ConfigEntry<string> ShowConfigContext;
        private static ConfigEntry<bool> ShowBetaContent;
        /// <summary>
        /// View scope per config entry, looked up by the entry object.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ConfigViewScope> ConfigViewScopes = new Dictionary<ConfigEntryBase, ConfigViewScope>();
        /// <summary>
        /// Pairs a command with a token text and a flag. Two tokens reach each of Recommended and
        /// Vanilla: the Set* forms carry true, the Apply* forms false. ResetPage and ApplyGoo reach
        /// the two Former* commands and also carry false. A scan over the array meets the rows in
        /// the order written.
        /// </summary>
        private static readonly (PageCommand, string, bool)[] PageCommandTokens =
        {
            (PageCommand.Recommended, "SetRecommended", true),
            (PageCommand.Vanilla, "SetVanilla", true),
            (PageCommand.Recommended, "ApplyRecommended", false),
            (PageCommand.Vanilla, "ApplyVanilla", false),
            (PageCommand.FormerReset, "ResetPage", false),
            (PageCommand.FormerApplyGoo, "ApplyGoo", false),
        };
        /// <summary>
        /// Pages in the order they were added, which a List keeps.
        /// </summary>
        private static readonly List<GcoLayoutPage> LayoutPages = new List<GcoLayoutPage>();
        /// <summary>
        /// Outer keys match ignoring case; each inner dictionary compares keys with whatever
        /// comparer it was created with. Each value names the page, the command for it and whether
        /// it is listed.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, (GcoLayoutPage Page, PageCommand Command, bool Listed)>> GcoPageCommands = new Dictionary<string, Dictionary<string, (GcoLayoutPage, PageCommand, bool)>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Page result texts for the two commands; {page} names the page.
        /// </summary>
        private static readonly GcoTemplate PageDoneRecommended = new GcoTemplate("Set to recommended (Page) on {page}");
        private static readonly GcoTemplate PageDoneVanilla = new GcoTemplate("Set to vanilla (Page) on {page}");
        /// <summary>
        /// The One and Many forms are the singular and plural wording of the same message. The same
        /// pairing holds for the two Skipped templates.
        /// </summary>
        private static readonly GcoTemplate PageChangedOne = new GcoTemplate("{done}: {changed} setting changed");
        private static readonly GcoTemplate PageChangedMany = new GcoTemplate("{done}: {changed} settings changed");
        private static readonly GcoTemplate PageSkippedOne = new GcoTemplate("; {skipped} server-controlled setting was skipped (host/admin permission required).");
        private static readonly GcoTemplate PageSkippedMany = new GcoTemplate("; {skipped} server-controlled settings were skipped (host/admin permission required).");
        /// <summary>
        /// Appends a single period after {text}.
        /// </summary>
        private static readonly GcoTemplate SentenceEnd = new GcoTemplate("{text}.");
        /// <summary>
        /// Setting types handled by the value accessor. Each runtime type has one Type object, so
        /// membership by Type is exact.
        /// </summary>
        private static readonly HashSet<Type> ConfigValueAccessorSettingTypes = new HashSet<Type>();
        /// <summary>
        /// Policy per config entry, looked up by the entry object.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ConfigEntryPolicy> ConfigEntryPolicies = new Dictionary<ConfigEntryBase, ConfigEntryPolicy>();
        /// <summary>
        /// Category ranks by name with ordinal comparison, so letter case matters and culture does
        /// not.
        /// </summary>
        private static readonly Dictionary<string, int> ConfigManagerCategoryRanks = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Sync object; null until assigned.
        /// </summary>
        private static ConditionalConfigSync.ConfigSync ConditionalSync;
        private static readonly List<ConditionalConfigGroup> ConditionalSyncGroups = new List<ConditionalConfigGroup>();
        /// <summary>
        /// Entries waiting for a runtime refresh. A HashSet holds an entry once however often it is
        /// added, so each entry is refreshed at most once per pass over the set.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> ConditionalSyncPendingRuntimeRefreshEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Member cache keyed by (type, name). A value tuple compares both parts, so the same
        /// member name on two types gives two entries.
        /// </summary>
        private static readonly Dictionary<(Type, string), MemberInfo> ConfigurationManagerMembers = new Dictionary<(Type, string), MemberInfo>();
        internal static ConfigEntry<bool> SyncConfig;
        /// <summary>
        /// Starts true rather than false.
        /// </summary>
        private static bool GcoSessionSyncEnabled = true;
        private static readonly HashSet<ConditionalConfigSync.ConditionalConfigSync> GcoSyncOwners = new HashSet<ConditionalConfigSync.ConditionalConfigSync>();
        /// <summary>
        /// The Ccs* collections and handles are null until assigned, so each must be checked before
        /// use.
        /// </summary>
        private static HashSet<ConditionalConfigSync.ConditionalConfigSync> CcsConsumers;
        private static HashSet<ConditionalConfigSync.VersionCheck> CcsVersionChecks;
        /// <summary>
        /// Harmony FieldRef to the VersionCheck field of a ConditionalConfigSync instance.
        /// </summary>
        private static AccessTools.FieldRef<ConditionalConfigSync.ConditionalConfigSync, ConditionalConfigSync.VersionCheck> CcsConsumerVersionRef;
        /// <summary>
        /// Delegates typed to the exact call shape they wrap: one takes a sync object, the other a
        /// sync object and a bool.
        /// </summary>
        private static Action<ConditionalConfigSync.ConditionalConfigSync> CcsResetTransport;
        private static Action<ConditionalConfigSync.ConditionalConfigSync, bool> CcsSetInitialSyncDone;
        /// <summary>
        /// Called through reflection. CcsRestoreLocalArguments is the one-element argument array
        /// handed to MethodInfo.Invoke. Every caller reuses it to avoid allocating an array per
        /// call, so its element must be set right before each call.
        /// </summary>
        private static MethodInfo CcsRestoreLocalConfigs;
        private static readonly object[] CcsRestoreLocalArguments = new object[1];
        /// <summary>
        /// Starts as string.Empty rather than null, so string operations on it need no null check.
        /// </summary>
        private static string ConditionalSyncFormatHash = string.Empty;
        /// <summary>
        /// Popup text with a blank line before {details}.
        /// </summary>
        private static readonly GcoTemplate SyncPopupText = new GcoTemplate("The server configuration could not be loaded. Local gameplay settings were not used.\n\n{details}");
        /// <summary>
        /// Console commands registered by the plugin, in the order they were added.
        /// </summary>
        private static readonly List<Terminal.ConsoleCommand> GcoRegisteredConsoleCommands = new List<Terminal.ConsoleCommand>();
        /// <summary>
        /// Input action names in ordinal order, which is case-sensitive and puts uppercase before
        /// lowercase. That is why "GP" sits before "GcoLockOn" and "LShift" before "Left". A new
        /// name placed by culture-aware alphabetical order would not keep this order.
        /// </summary>
        private static readonly string[] ControllerActionNames = { "AltDodge", "AltPlace", "Attack", "AutoPickup", "AutoRun", "Backward", "Block", "BuildMenu", "CamZoomIn", "CamZoomOut", "Chat", "ChatDown", "ChatUp", "Console", "Crouch", "Escape", "Forward", "GP", "GcoLockOn", "GcoLockOnHold", "Hide", "Hotbar1", "Hotbar1Alt", "Hotbar2", "Hotbar2Alt", "Hotbar3", "Hotbar3Alt", "Hotbar4", "Hotbar4Alt", "Hotbar5", "Hotbar5Alt", "Hotbar6", "Hotbar6Alt", "Hotbar7", "Hotbar7Alt", "Hotbar8", "Hotbar8Alt", "Inventory", "JoyAltKeys", "JoyAltPlace", "JoyAttack", "JoyAutoPickup", "JoyBack", "JoyBlock", "JoyBuildMenu", "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyCamZoomIn", "JoyCamZoomOut", "JoyChat", "JoyCrouch", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDodge", "JoyGP", "JoyHide", "JoyHotbarLeft", "JoyHotbarRight", "JoyHotbarUse", "JoyInventory", "JoyJump", "JoyLBumper", "JoyLStick", "JoyLStickDown", "JoyLStickLeft", "JoyLStickRight", "JoyLStickUp", "JoyLTrigger", "JoyMap", "JoyMapZoomIn", "JoyMapZoomOut", "JoyMenu", "JoyMiniMapZoomIn", "JoyMiniMapZoomOut", "JoyMotionSensor", "JoyNextSnap", "JoyPlace", "JoyPrevSnap", "JoyRBumper", "JoyRStick", "JoyRStickDown", "JoyRStickLeft", "JoyRStickRight", "JoyRStickUp", "JoyRTrigger", "JoyRadial", "JoyRadialBack", "JoyRadialClose", "JoyRadialInteract", "JoyRadialSecondaryInteract", "JoyRemove", "JoyRotate", "JoyRotateRight", "JoyRun", "JoyScrollChatDown", "JoyScrollChatUp", "JoySecondaryAttack", "JoySit", "JoyStart", "JoyTabLeft", "JoyTabRight", "JoyToggleHUD", "JoyUse", "Jump", "LShift", "Left", "Map", "MapZoomIn", "MapZoomOut", "OpenEmote", "OpenRadial", "RadialSecondaryInteract", "Remove", "Right", "Run", "ScrollChatDown", "ScrollChatUp", "SecondaryAttack", "Sit", "Tab", "TabLeft", "TabRight", "ToggleWalk", "Use" };
        private static ConfigEntry<bool> EnableControllerOverrides;
        /// <summary>
        /// Preset enum entry and three bool entries, each named for one layout; null until bound.
        /// </summary>
        private static ConfigEntry<ControllerPreset> ControllerLayoutPreset;
        private static ConfigEntry<bool> SetToClassicLayout;
        private static ConfigEntry<bool> SetToDefaultLayout;
        private static ConfigEntry<bool> SetToDefault2Layout;
        /// <summary>
        /// Combo window as a float entry.
        /// </summary>
        private static ConfigEntry<float> ControllerComboWindow;
        /// <summary>
        /// Entries belonging to the controller layout, kept as a set for membership checks.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> ControllerLayoutEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Bindings by action name with ordinal comparison, so "Jump" and "jump" are different
        /// keys.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> ControllerBindings = new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Refs to the repeat delay and repeat interval floats of a ZInput.ButtonDef; null until
        /// assigned.
        /// </summary>
        private static AccessTools.FieldRef<ZInput.ButtonDef, float> ControllerRepeatDelay;
        private static AccessTools.FieldRef<ZInput.ButtonDef, float> ControllerRepeatInterval;
        /// <summary>
        /// A delegate over a ZInput method taking a bool, a predicate over an input source, and a
        /// FieldInfo; all null until assigned.
        /// </summary>
        private static Action<ZInput, bool> ControllerRefreshNative;
        private static Func<ZInput.InputSource, bool> ControllerNativeAccepts;
        private static FieldInfo ControllerNativeLayoutEvent;
        /// <summary>
        /// Overrides held twice. The Dictionary finds one by action name with ordinal comparison,
        /// and the List keeps them in insertion order for walking. Keeping the two in step means
        /// changing both.
        /// </summary>
        private static readonly Dictionary<string, ControllerActionOverride> ControllerOverrides = new Dictionary<string, ControllerActionOverride>(StringComparer.Ordinal);
        private static readonly List<ControllerActionOverride> ControllerOverrideList = new List<ControllerActionOverride>();
        /// <summary>
        /// Sized from ControllerBinding.Names.Length when this type initializes. Reading that
        /// static first runs ControllerBinding's own initialization. The length is fixed from then
        /// on, even if that names array is later replaced by a longer one.
        /// </summary>
        private static readonly ButtonControl[] ControllerControls = new ButtonControl[ControllerBinding.Names.Length];
        /// <summary>
        /// 256 uint slots, allocated once; each uint holds 32 bits.
        /// </summary>
        private static readonly uint[] ControllerChords = new uint[256];
        /// <summary>
        /// One shared chord state instance.
        /// </summary>
        private static readonly ControllerChordState ControllerChord = new ControllerChordState();
        /// <summary>
        /// Starts true, not the default false.
        /// </summary>
        private static bool ControllerBindingsDirty = true;
        internal static ConfigEntry<float> GlobalPvpCounterDamageMultiplier;
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        private static float ArrowChargeFilled = -1f;
        /// <summary>
        /// Each row is (key, config name, display name, description). Every config name is "Debug"
        /// followed by the key: "AINoise" gives "DebugAINoise", and "YAMLConfigs" gives
        /// "DebugYAMLConfigs". There are 45 rows, kept in the order written rather than
        /// alphabetical; Sync, for example, follows Movement.
        /// </summary>
        private static readonly (string, string, string, string)[] DebugLogChannelDefinitions =
        {
            ("AINoise", "DebugAINoise", "AI Noise", "Attack start/hit noise tuning."),
            ("ArmorEquipment", "DebugArmorEquipment", "Armor & Equipment", "Armor values/resistance, equipment movement and equip/unequip permissions while running."),
            ("AttackAnimation", "DebugAttackAnimation", "Attack Animation & Recovery", "Animation speed, recovery timing and restoration after interruption."),
            ("AttackLifecycle", "DebugAttackLifecycle", "Attack Lifecycle", "Attack start, hit events, stop and interruption state."),
            ("AttackRotation", "DebugAttackRotation", "Attack Rotation", "Applied attack rotation factors and their selection reason."),
            ("Blocking", "DebugBlocking", "Blocking & Parry", "Block/parry mitigation, stamina costs, guard breaks and stagger decisions."),
            ("Configuration", "DebugConfiguration", "Configuration & Rulesets", "Config changes, effective Apply gates, preset/reset requests and runtime refreshes."),
            ("Consumables", "DebugConsumables", "Consumables & Food", "Food totals, food uniqueness, consumable use and mead recovery contributions."),
            ("Controller", "DebugController", "Controller Overrides", "Controller preset/binding changes, device/context transitions, custom action presses/releases and consumed combos. No per-frame input dump."),
            ("CounterDamage", "DebugCounterDamage", "Counter Damage", "Counter eligibility, rejection and resulting bonus."),
            ("Crosshair", "DebugCrosshair", "Crosshair", "Crosshair preference changes, native/custom display transitions and cached artwork rebuilds. No per-frame logging."),
            ("Damage", "DebugDamage", "Damage", "Outgoing weapon/utility damage factors, incoming PvE curves and final damage processing."),
            ("DualWield", "DebugDualWield", "Dual Wield [SDW]", "SDW hand/skill damage assignment and per-hand scaling. Use Hit Rays and Attack Animation for collision/recovery."),
            ("Durability", "DebugDurability", "Durability", "Maximum durability, consumption multipliers and unbreakable decisions."),
            ("Enemies", "DebugEnemies", "Enemies", "Enemy size, movement, hit rays and projectile launch speed. Building damage appears under Damage."),
            ("Execution", "DebugExecution", "Execution", "Staggered-target eligibility and execution bonus arbitration."),
            ("FeatureGates", "DebugFeatureGates", "Feature Gates", "Effective per-weapon Apply decisions and weapon exclusions. Frequent lookups are sampled."),
            ("Flanking", "DebugFlanking", "Flanking", "Rear-hit eligibility, angle, damage/stagger bonuses and bonus arbitration."),
            ("HitRays", "DebugHitRays", "Hit Rays", "Resolved ray geometry, creature/environment routing, accepted hit points and, on your own game, hits dropped by Client-side dodge and parry checks and how far they missed; also why the Client-side ping cap left a hit unchecked, and hits Lag compensation judged at their send time."),
            ("HitStop", "DebugHitStop", "Hit Stop", "Melee hit-stop duration and PvE/PvP decisions."),
            ("HudVisuals", "DebugHudVisuals", "HUD & Visuals", "Resource HUD values, grey-band settings and weapon visual suppression/restoration."),
            ("HyperArmorDamageMitigation", "DebugHyperArmorDamageMitigation", "Hyperarmor - Mitigation", "Incoming damage/stagger/knockback mitigation, PvP replacement and armor composition."),
            ("HyperArmorLifecycle", "DebugHyperArmorLifecycle", "Hyperarmor windows", "Hyperarmor activation, expiry, Balanced windows (the clip, the start point and any fallback) and the hit-ray scope entry/exit."),
            ("JumpAttacks", "DebugJumpAttacks", "Jump Attacks", "Jump/airborne eligibility, selected attack, timing gates and launch tuning."),
            ("Knockback", "DebugKnockback", "Knockback", "Outgoing push force and incoming armor/hyperarmor resistance."),
            ("Magic", "DebugMagic", "Magic", "Staff projectile/AOE and shield tuning. Summon lifecycle has its own channel."),
            ("Movement", "DebugMovement", "Movement & Lunge", "Attack movement, lunge, Lunges stop at targets' stops, grounding, ice/gliding restrictions, ordinary locomotion, emotes refused by No emote canceling, One action at a time's dropped, stored, fired and wiped presses and skipped ghost hits, the jump-cut fix's resets, roll attacks' selection and the roll attack start delay."),
            ("Sync", "DebugSync", "Multiplayer Sync", "CCS authority, synchronization state, queued refreshes and YAML bundle generations. Payload contents are not dumped."),
            ("MultipleTargets", "DebugMultipleTargets", "Multiple Targets", "Multi-hit, damage splitting and target/wall penetration decisions."),
            ("NegativeStamina", "DebugNegativeStamina", "Negative Stamina", "Action eligibility, stamina debt, floor clamping and recovery."),
            ("OutOfCombatStamina", "DebugOutOfCombatStamina", "Out of Combat Stamina", "Loaded-alerted-creature count and free run/jump stamina decisions. No extra world scan is performed."),
            ("Pvp", "DebugPvp", "PvP", "PvP damage scaling/curves and stagger calibration."),
            ("PvpTestDummyOutput", "DebugPvpTestDummyOutput", "PvP Test Dummy", "Test-dummy incoming damage, health, stagger and depletion-triggered healing."),
            ("Ranged", "DebugRanged", "Ranged & Projectiles", "Bow/crossbow/throwable/spear stamina, draw, velocity, spread and projectile tuning."),
            ("RunningAttacks", "DebugRunningAttacks", "Running Attacks", "Running eligibility, speed/airtime gates and selected attack."),
            ("SledgeAlternateMoveset", "DebugSledgeAlternateMoveset", "Sledge Alternate Moveset", "Alternate sledge selection, template swaps, direct rays, native dispatch, effects and exception restoration."),
            ("SpearAlternateMoveset", "DebugSpearAlternateMoveset", "Spear Alternate Moveset", "Alternate spear moveset: atgeir attack swaps, the spear model's atgeir seat and its return to its own grip for throws."),
            ("Sneak", "DebugSneak", "Sneak", "Unaware-target bonus, skill scaling, sneak XP and bonus arbitration."),
            ("Stagger", "DebugStagger", "Stagger", "Outgoing/incoming stagger buildup, poise, decay, duration and stagger-meter clearing."),
            ("StaminaCosts", "DebugStaminaCosts", "Stamina Costs", "Event-based attack costs: raw SDW bases, move factors, skill mode, the base stamina cost of crossbow shots and staff casts, final GCO result, deferred totals and each hit-ray payment. No frame polling."),
            ("PlayerSystems", "DebugPlayerSystems", "Player", "Player stats, stamina/eitr costs, regeneration, healing and resource state."),
            ("Summons", "DebugSummons", "Summons", "Staff spawn attribution, summon caps, stat tuning and blocked PvP hits."),
            ("LockOn", "DebugLockOn", "Target lock-on", "Toggle/hold ownership, running-attack steering (sampled), marker rebuilds, lock acquisition (with its priority)/range, Turn toward target's standing re-faces, focus countdown/recovery, release reason, death retargeting, camera edge correction, gesture thresholds and swaps, and preference changes. Camera corrections are sampled; no per-frame target scans or log flood."),
            ("WeaponEffects", "DebugWeaponEffects", "Weapon Effects", "Conditional effect chances, selected condition, proc results, duration and damage tuning."),
            ("YAMLConfigs", "DebugYAMLConfigs", "YAML Profiles", "File discovery/parse, exact-prefab matching, overrides, native restoration and profile sync. This channel also works without Debug Logging; Verbose with Debug Logging enables it too."),
        };
        /// <summary>
        /// Channel entries by key with ordinal comparison. A lookup must use the key's exact case,
        /// such as "YAMLConfigs", not "YamlConfigs".
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> DebugLogChannels = new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        internal static ConfigEntry<bool> ShowStaggerBars;
        internal static ConfigEntry<bool> ShowStatusMeters;
        /// <summary>
        /// HUD field accessors, null until assigned. Those typed over object take the instance as a
        /// plain object instead of a named game type.
        /// </summary>
        private static AccessTools.FieldRef<EnemyHud, IDictionary> DebugOverlayEntriesRef;
        private static AccessTools.FieldRef<object, GameObject> DebugOverlayGuiRef;
        private static AccessTools.FieldRef<object, Component> DebugOverlayHealthRef;
        private static AccessTools.FieldRef<object, Component> DebugOverlayNameRef;
        private static AccessTools.FieldRef<object, RectTransform> DebugOverlayAlertedRef;
        private static AccessTools.FieldRef<object, RectTransform> DebugOverlayAwareRef;
        /// <summary>
        /// 32 overlay slots allocated once and reused.
        /// </summary>
        private static readonly DebugOverlaySlot[] DebugOverlaySlots = new DebugOverlaySlot[32];
        /// <summary>
        /// Computed at type initialization by calling StatusMeterHudLayout.RowHeight with 14; that
        /// call runs while this type is still initializing.
        /// </summary>
        private static readonly float DebugOverlayRowHeight = StatusMeterHudLayout.RowHeight(14f);
        /// <summary>
        /// An RGBA colour with alpha 1, so it is drawn fully opaque.
        /// </summary>
        private static readonly Color DebugStaggerTint = new Color(1f, 0.72f, 0.25f, 1f);
        /// <summary>
        /// Sparring switches; internal, and null until bound.
        /// </summary>
        internal static ConfigEntry<bool> EnableSparringPartners;
        internal static ConfigEntry<bool> SpawnSparringPartner;
        internal static ConfigEntry<bool> ClearSparringPartners;
        /// <summary>
        /// Sparring modes, faction, stat amounts and key; private, and null until bound.
        /// </summary>
        private static ConfigEntry<Sparring.StatMode> SparringStatsMode;
        private static ConfigEntry<Sparring.GearMode> SparringGearMode;
        private static ConfigEntry<Character.Faction> SparringFaction;
        private static ConfigEntry<bool> SparringInfiniteStamina;
        private static ConfigEntry<float> SparringHealth;
        private static ConfigEntry<float> SparringStamina;
        private static ConfigEntry<float> SparringEitr;
        private static ConfigEntry<int> SparringItemQuality;
        private static ConfigEntry<int> SparringAmmoCount;
        private static ConfigEntry<KeyCode> SparringSpawnKey;
        /// <summary>
        /// Sized to Sparring.GearLoadout.Slots.Length at type initialization, so it has one entry
        /// slot per element of that array. Every slot starts null.
        /// </summary>
        private static readonly ConfigEntry<string>[] SparringGear = new ConfigEntry<string>[Sparring.GearLoadout.Slots.Length];
        /// <summary>
        /// Every sparring config row, collected in one list.
        /// </summary>
        private static readonly List<ConfigEntryBase> SparringConfigRows = new List<ConfigEntryBase>();
        /// <summary>
        /// Twenty-four slots, like the other per-category arrays.
        /// </summary>
        private static readonly DualWieldEffectConfig[] DualWieldEffectTable = new DualWieldEffectConfig[24];
        /// <summary>
        /// Five elemental damage type names, all lowercase; PhysicalDamageTypeNames further down is
        /// lowercase too.
        /// </summary>
        private static readonly string[] ElementalDamageTypeNames = { "fire", "frost", "lightning", "poison", "spirit" };
        /// <summary>
        /// Emote canceling switch; null until bound.
        /// </summary>
        private static ConfigEntry<bool> BlockEmoteCanceling;
        /// <summary>
        /// Ref to Attack's time float; null until assigned.
        /// </summary>
        private static AccessTools.FieldRef<Attack, float> AttackTimeRef;
        /// <summary>
        /// Movement entries for equip and unequip, for the main hand, the off hand and armor.
        /// </summary>
        private static ConfigEntry<float> MainHandEquipMovement;
        private static ConfigEntry<float> MainHandUnequipMovement;
        private static ConfigEntry<float> OffHandEquipMovement;
        private static ConfigEntry<float> OffHandUnequipMovement;
        private static ConfigEntry<float> ArmorEquipMovement;
        private static ConfigEntry<float> ArmorUnequipMovement;
        /// <summary>
        /// Speed entries in the same six-way split as the movement entries above.
        /// </summary>
        private static ConfigEntry<float> MainHandEquipSpeed;
        private static ConfigEntry<float> MainHandUnequipSpeed;
        private static ConfigEntry<float> OffHandEquipSpeed;
        private static ConfigEntry<float> OffHandUnequipSpeed;
        private static ConfigEntry<float> ArmorEquipSpeed;
        private static ConfigEntry<float> ArmorUnequipSpeed;
        /// <summary>
        /// Player-only table. Its first reset set lists both AttackConfigReset and
        /// BlockingConfigReset, together with CharacterGone, PersonalReset, ModDisabled and
        /// PluginTeardown; it is the only table declared here that lists both config resets.
        /// </summary>
        private static readonly CharacterStateTable<Player, EquipmentActionState> EquipmentActionStates = new CharacterStateTable<Player, EquipmentActionState>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.BlockingConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Tooltip lines with Unity rich-text colour tags. SneakLine takes its colour from {color};
        /// the others fix it to orange.
        /// </summary>
        private static readonly GcoTemplate KnockbackResistLine = new GcoTemplate("Knockback Resistence: <color=orange>{value}%</color>");
        private static readonly GcoTemplate StaggerResistLine = new GcoTemplate("Stagger Resistance: <color=orange>{value}%</color>");
        private static readonly GcoTemplate SneakLine = new GcoTemplate("Sneak damage: <color={color}>{value}x</color>");
        private static readonly GcoTemplate FlankLine = new GcoTemplate("Flank damage: <color=orange>{value}x</color>");
        private static readonly GcoTemplate GuardBoostLine = new GcoTemplate("Guard Boost: <color=orange>{value}%</color>");
        /// <summary>
        /// Starts at -1 with three null regexes. A generation count of 0 or more never equals -1,
        /// so the matchers read as not built until this field is set.
        /// </summary>
        private static int _tooltipMatcherGeneration = -1;
        private static Regex _sneakTooltipMatcher;
        private static Regex _flankTooltipMatcher;
        private static Regex _guardBoostTooltipMatcher;
        /// <summary>
        /// Matches a backstab tooltip line: a newline, "$item_backstab: ", a colour tag whose value
        /// is group 1 (any text without '&gt;'), then group 2, a number of digits with an optional
        /// '.' or ',' decimal part, then "x&lt;/color&gt;". For "\n$item_backstab:
        /// &lt;color=orange&gt;3x&lt;/color&gt;", group 1 is "orange" and group 2 is "3"; "2,5x"
        /// gives "2,5". CultureInvariant only affects case-insensitive matching, which this pattern
        /// does not use, so parsing group 2 must handle the comma form itself.
        /// </summary>
        private static readonly Regex BackstabTooltipLine = new Regex("\\n\\$item_backstab: <color=([^>]*)>([0-9]+(?:[.,][0-9]+)?)x</color>", RegexOptions.CultureInvariant);
        /// <summary>
        /// The Fallen* tables list CharacterGone, AttackConfigReset, ModDisabled and
        /// PluginTeardown, without PersonalReset. This first one has no callback.
        /// </summary>
        private static readonly CharacterStateTable<Character, bool> FallenBlockInputs = new CharacterStateTable<Character, bool>(StateReset.CharacterGone | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// The four Fallen* tables with a release callback pair it with the same reset set minus
        /// CharacterGone: AttackConfigReset, ModDisabled and PluginTeardown.
        /// </summary>
        private static readonly CharacterStateTable<Character, bool> FallenDodgePublications = new CharacterStateTable<Character, bool>(StateReset.CharacterGone | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, ReleaseFallenDodgePublication, StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown);
        internal static ConfigEntry<bool> FallenWarriorsFollowPvpRules;
        private static readonly CharacterStateTable<Humanoid, FallenDefenseState> FallenDefenses = new CharacterStateTable<Humanoid, FallenDefenseState>(StateReset.CharacterGone | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, ReleaseFallenDefense, StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown);
        private static readonly CharacterStateTable<Character, FallenJumpState> FallenJumpStates = new CharacterStateTable<Character, FallenJumpState>(StateReset.CharacterGone | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, ReleaseFallenJumpState, StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown);
        private static readonly CharacterStateTable<Character, FallenNetworkState> FallenNetworkStates = new CharacterStateTable<Character, FallenNetworkState>(StateReset.CharacterGone | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, ReleaseFallenNetworkState, StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown);
        /// <summary>
        /// 21 feature rows of (feature, section name, short phrase). The count matches the 21 slots
        /// of FeatureGlobalToggleTable below.
        /// </summary>
        private static readonly WeaponFeatureDefinition[] WeaponFeatureDefinitions =
        {
            new WeaponFeatureDefinition(ModFeature.Damage, "Damage", "damage"),
            new WeaponFeatureDefinition(ModFeature.Execution, "Execution", "execution"),
            new WeaponFeatureDefinition(ModFeature.Staggering, "Staggering", "outgoing stagger"),
            new WeaponFeatureDefinition(ModFeature.HyperArmor, "Hyperarmor", "hyperarmor"),
            new WeaponFeatureDefinition(ModFeature.CounterDamage, "Counter Damage", "counter damage"),
            new WeaponFeatureDefinition(ModFeature.Flanking, "Backstab", "flank"),
            new WeaponFeatureDefinition(ModFeature.HitStop, "Hit-Stop / Hitlag", "hit stop"),
            new WeaponFeatureDefinition(ModFeature.Knockback, "Knockback", "outgoing knockback"),
            new WeaponFeatureDefinition(ModFeature.Blocking, "Blocking and Parry", "blocking and parry"),
            new WeaponFeatureDefinition(ModFeature.AttackMovement, "Attack movement and lunge", "attack movement and lunge"),
            new WeaponFeatureDefinition(ModFeature.AttackRotation, "Attack rotation", "attack rotation"),
            new WeaponFeatureDefinition(ModFeature.Animation, "Animation", "animation"),
            new WeaponFeatureDefinition(ModFeature.HitRay, "Hit Ray", "hit ray"),
            new WeaponFeatureDefinition(ModFeature.MultiTargetPenalty, "Multi target penalty", "multi-target penalty"),
            new WeaponFeatureDefinition(ModFeature.StealthAttributes, "Stealth", "stealth"),
            new WeaponFeatureDefinition(ModFeature.Pvp, "PvP Damage", "PvP"),
            new WeaponFeatureDefinition(ModFeature.Resources, "Stats & Resources", "weapon resources"),
            new WeaponFeatureDefinition(ModFeature.RunningAttacks, "Running Attacks", "running attacks"),
            new WeaponFeatureDefinition(ModFeature.JumpAttacks, "Jump Attacks", "jump attacks"),
            new WeaponFeatureDefinition(ModFeature.Spread, "Spread", "spread"),
            new WeaponFeatureDefinition(ModFeature.RollAttacks, "Roll Attacks", "roll attacks"),
        };
        /// <summary>
        /// 504 slots, which is 21 × 24: the 21 feature rows above times the 24 slots the
        /// per-category arrays here use. Both flat tables have this size.
        /// </summary>
        private static readonly ConfigEntry<bool>[] WeaponFeaturePermissionTable = new ConfigEntry<bool>[504];
        private static readonly ConfigEntry<bool>[] FeatureWeaponToggleTable = new ConfigEntry<bool>[504];
        /// <summary>
        /// One slot per feature row, 21 in all.
        /// </summary>
        private static readonly ConfigEntry<bool>[] FeatureGlobalToggleTable = new ConfigEntry<bool>[21];
        /// <summary>
        /// Keyed by a (Feature, Category) tuple. Value tuples compare both parts, so every pair has
        /// its own entry.
        /// </summary>
        private static readonly Dictionary<(ModFeature Feature, WeaponCategory Category), ConfigEntry<bool>> WeaponFeatureControls = new Dictionary<(ModFeature, WeaponCategory), ConfigEntry<bool>>();
        private static readonly HashSet<ConfigEntryBase> WeaponFeatureControlEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// File order by name, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, int> WeaponFeatureFileOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each (feature, category) pair, the set of entries tied to it.
        /// </summary>
        private static readonly Dictionary<(ModFeature, WeaponCategory), HashSet<ConfigEntryBase>> WeaponFeatureResetTargets = new Dictionary<(ModFeature, WeaponCategory), HashSet<ConfigEntryBase>>();
        /// <summary>
        /// Facing and flank switches; private, and null until bound.
        /// </summary>
        private static ConfigEntry<bool> KeepFacingWhenStaggeredByFlank;
        private static ConfigEntry<bool> FlankDoesNotTriggerOnStaggeredInPvp;
        /// <summary>
        /// Assigned through the private setter; the explicit = null is the same as the default.
        /// </summary>
        internal static ZendeTraPlugin Instance { get; private set; } = null;
        /// <summary>
        /// Resolved once at type initialization by NativeMemberLookup from the game's private field
        /// names. Each string must match the game's field name exactly, case and spelling included,
        /// because the lookup is by that text. Each FieldRef then reads or writes that field on the
        /// instance passed to it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> HumanoidCurrentAttackRef = NativeMemberLookup.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, bool> HumanoidCurrentAttackIsSecondaryRef = NativeMemberLookup.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacterRef = NativeMemberLookup.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeaponRef = NativeMemberLookup.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidRightItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidLeftItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidChestItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidLegItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidHelmetItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidShoulderItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidUtilityItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HumanoidTrinketItemRef = NativeMemberLookup.FieldRef<Humanoid, ItemDrop.ItemData>("m_trinketItem");
        /// <summary>
        /// The chain-level pair is read and written as int, the current level and the next one.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, int> AttackCurrentChainLevelRef = NativeMemberLookup.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Attack, int> AttackNextChainLevelRef = NativeMemberLookup.FieldRef<Attack, int>("m_nextAttackChainLevel");
        private static readonly AccessTools.FieldRef<Attack, ZSyncAnimation> AttackZAnimRef = NativeMemberLookup.FieldRef<Attack, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Attack, bool> AttackWasInAttackRef = NativeMemberLookup.FieldRef<Attack, bool>("m_wasInAttack");
        /// <summary>
        /// Three bool refs on Attack for its abort, done and was-in-attack flags.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, bool> AttackAbortRef = NativeMemberLookup.FieldRef<Attack, bool>("m_abortAttack");
        private static readonly AccessTools.FieldRef<Attack, bool> AttackDoneRef = NativeMemberLookup.FieldRef<Attack, bool>("m_attackDone");
        /// <summary>
        /// Four refs over an attack's attach state: target transform, offset, hit point and detach
        /// timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Transform> AttackAttachTargetRef = NativeMemberLookup.FieldRef<Attack, Transform>("m_attachTarget");
        private static readonly AccessTools.FieldRef<Attack, Vector3> AttackAttachOffsetRef = NativeMemberLookup.FieldRef<Attack, Vector3>("m_attachOffset");
        private static readonly AccessTools.FieldRef<Attack, Vector3> AttackAttachHitPointRef = NativeMemberLookup.FieldRef<Attack, Vector3>("m_attachHitPoint");
        private static readonly AccessTools.FieldRef<Attack, float> AttackDetachTimerRef = NativeMemberLookup.FieldRef<Attack, float>("m_detachTimer");
        /// <summary>
        /// Timing, physics and AI refs on Character. These are typed over Character, so they accept
        /// players and creatures alike.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> CharacterLastGroundTouchRef = NativeMemberLookup.FieldRef<Character, float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, float> CharacterJumpTimerRef = NativeMemberLookup.FieldRef<Character, float>("m_jumpTimer");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> CharacterBodyRef = NativeMemberLookup.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, BaseAI> CharacterBaseAIRef = NativeMemberLookup.FieldRef<Character, BaseAI>("m_baseAI");
        private static readonly AccessTools.FieldRef<Character, Vector3> CharacterCurrentVelRef = NativeMemberLookup.FieldRef<Character, Vector3>("m_currentVel");
        /// <summary>
        /// Humanoid blocking refs, the internal state bool and the block timer.
        /// CharacterBlockingRef further down reads a separate m_blocking field declared on
        /// Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> HumanoidInternalBlockingRef = NativeMemberLookup.FieldRef<Humanoid, bool>("m_internalBlockingState");
        private static readonly AccessTools.FieldRef<Humanoid, float> HumanoidBlockTimerRef = NativeMemberLookup.FieldRef<Humanoid, float>("m_blockTimer");
        /// <summary>
        /// Stagger, backstab, slipping, ice-shoe and run state refs on Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> CharacterStaggerDamageRef = NativeMemberLookup.FieldRef<Character, float>("m_staggerDamage");
        private static readonly AccessTools.FieldRef<Character, float> CharacterBackstabTimeRef = NativeMemberLookup.FieldRef<Character, float>("m_backstabTime");
        private static readonly AccessTools.FieldRef<Character, bool> CharacterSlippingRef = NativeMemberLookup.FieldRef<Character, bool>("m_slipping");
        private static readonly AccessTools.FieldRef<Character, bool> CharacterIceShoesRef = NativeMemberLookup.FieldRef<Character, bool>("m_iceShoes");
        private static readonly AccessTools.FieldRef<Character, bool> CharacterRunRef = NativeMemberLookup.FieldRef<Character, bool>("m_run");
        private static readonly AccessTools.FieldRef<Character, bool> CharacterBlockingRef = NativeMemberLookup.FieldRef<Character, bool>("m_blocking");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> CharacterZAnimRef = NativeMemberLookup.FieldRef<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// A plain FieldInfo rather than a FieldRef. Reads and writes go through GetValue and
        /// SetValue, which box a value-type field on each access.
        /// </summary>
        private static readonly FieldInfo ZSyncAnimationAnimSpeedField = NativeMemberLookup.Field(typeof(ZSyncAnimation), "m_animSpeed");
        private static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> ZSyncAnimationAnimatorRef = NativeMemberLookup.FieldRef<ZSyncAnimation, Animator>("m_animator");
        /// <summary>
        /// Refs to the owning Character and the Animator held by a CharacterAnimEvent.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> CharacterAnimEventOwnerRef = NativeMemberLookup.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> CharacterAnimEventAnimatorRef = NativeMemberLookup.FieldRef<CharacterAnimEvent, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<BaseAI, Character> BaseAICharacterRef = NativeMemberLookup.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacterRef = NativeMemberLookup.FieldRef<SEMan, Character>("m_character");
        /// <summary>
        /// Player stamina and eitr refs: the current and maximum value of each, plus the stamina
        /// regen timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> PlayerStaminaRegenTimerRef = NativeMemberLookup.FieldRef<Player, float>("m_staminaRegenTimer");
        private static readonly AccessTools.FieldRef<Player, float> PlayerEitrRef = NativeMemberLookup.FieldRef<Player, float>("m_eitr");
        private static readonly AccessTools.FieldRef<Player, float> PlayerMaxEitrRef = NativeMemberLookup.FieldRef<Player, float>("m_maxEitr");
        private static readonly AccessTools.FieldRef<Player, float> PlayerStaminaRef = NativeMemberLookup.FieldRef<Player, float>("m_stamina");
        private static readonly AccessTools.FieldRef<Player, float> PlayerMaxStaminaRef = NativeMemberLookup.FieldRef<Player, float>("m_maxStamina");
        /// <summary>
        /// Shield absorb total on SE_Shield as a float ref.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Shield, float> SEShieldTotalAbsorbDamageRef = NativeMemberLookup.FieldRef<SE_Shield, float>("m_totalAbsorbDamage");
        /// <summary>
        /// VisEquipment refs in pairs, the instance GameObject and the item hash, for left, right,
        /// left-back and right-back.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> VisEquipmentLeftItemInstanceRef = NativeMemberLookup.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> VisEquipmentRightItemInstanceRef = NativeMemberLookup.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> VisEquipmentLeftBackItemInstanceRef = NativeMemberLookup.FieldRef<VisEquipment, GameObject>("m_leftBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> VisEquipmentRightBackItemInstanceRef = NativeMemberLookup.FieldRef<VisEquipment, GameObject>("m_rightBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> VisEquipmentCurrentLeftItemHashRef = NativeMemberLookup.FieldRef<VisEquipment, int>("m_currentLeftItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> VisEquipmentCurrentRightItemHashRef = NativeMemberLookup.FieldRef<VisEquipment, int>("m_currentRightItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> VisEquipmentCurrentLeftBackItemHashRef = NativeMemberLookup.FieldRef<VisEquipment, int>("m_currentLeftBackItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> VisEquipmentCurrentRightBackItemHashRef = NativeMemberLookup.FieldRef<VisEquipment, int>("m_currentRightBackItemHash");
        /// <summary>
        /// A projectile's velocity and the original HitData it carries.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Vector3> ProjectileVelocityRef = NativeMemberLookup.FieldRef<Projectile, Vector3>("m_vel");
        private static readonly AccessTools.FieldRef<Projectile, HitData> ProjectileOriginalHitDataRef = NativeMemberLookup.FieldRef<Projectile, HitData>("m_originalHitData");
        /// <summary>
        /// Its field name starts with an underscore, unlike the m_ names above.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, bool> MeleeWeaponTrailEmitRef = NativeMemberLookup.FieldRef<MeleeWeaponTrail, bool>("_emit");
        /// <summary>
        /// Entries gathered for one runtime refresh, each held once.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> ConfigRuntimeRefreshBatchEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Sync entries by name, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntryBase> GcoConfigSyncEntries = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<ConfigEntryBase> GcoOwnedConfigEntries = new HashSet<ConfigEntryBase>();
        private static readonly HashSet<ConfigEntryBase> ModdedSlotConfigEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Getter and setter methods patched so far. A method appears at most once in each set; a
        /// repeated Add returns false rather than adding a duplicate.
        /// </summary>
        private static readonly HashSet<MethodBase> PatchedConfigEntryValueGetters = new HashSet<MethodBase>();
        private static readonly HashSet<MethodBase> PatchedConfigEntryValueSetters = new HashSet<MethodBase>();
        /// <summary>
        /// Staged values per entry, boxed as object, so a reader casts each to its entry's type.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> StagedPresetValues = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Two sets of entries already registered as commands.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> GcoPrimaryCommandRegisteredEntries = new HashSet<ConfigEntryBase>();
        private static readonly HashSet<ConfigEntryBase> GcoAllCommandRegisteredEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Nested maps. The outer keys ignore case; each inner Dictionary uses whatever comparer it
        /// is created with.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, ConfigEntryBase>> GcoFlatCommandEntries = new Dictionary<string, Dictionary<string, ConfigEntryBase>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Dictionary<string, ConfigEntryBase>> GcoFlatCommandAliases = new Dictionary<string, Dictionary<string, ConfigEntryBase>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A SortedSet keeps option names with no duplicates, ordered by the comparer each set is
        /// created with.
        /// </summary>
        private static readonly Dictionary<string, SortedSet<string>> GcoFlatCommandOptions = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> GcoFlatBranchDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Gear durability by name ignoring case, and by category in a 24-slot array.
        /// </summary>
        private static readonly Dictionary<string, GearDurabilityConfig> GearDurabilityConfigs = new Dictionary<string, GearDurabilityConfig>(StringComparer.OrdinalIgnoreCase);
        private static readonly GearDurabilityConfig[] GearDurabilityByCategory = new GearDurabilityConfig[24];
        /// <summary>
        /// Per shortcut name, a time until which it stays debounced. No comparer is given, so keys
        /// compare case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, float> DebugShortcutDebounceUntil = new Dictionary<string, float>();
        /// <summary>
        /// Starts true rather than false.
        /// </summary>
        private static bool _gcoDebugPrivilegeRecheckRequested = true;
        /// <summary>
        /// These two tables are not readonly, so either can be replaced by a fresh table, which
        /// drops every entry at once.
        /// </summary>
        private static ConditionalWeakTable<Player, EquipmentMovementModifierCache> EquipmentMovementModifierByPlayer = new ConditionalWeakTable<Player, EquipmentMovementModifierCache>();
        private static ConditionalWeakTable<GameObject, WeaponVisualSuppressionState> WeaponVisualSuppressionStates = new ConditionalWeakTable<GameObject, WeaponVisualSuppressionState>();
        /// <summary>
        /// Internal, so other classes in the assembly read these handles directly. Each is null
        /// until bound, and a read before binding sees null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> ConfigVersion;
        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<bool> SetToGoosRuleset;
        internal static ConfigEntry<bool> SetToVanillaRuleset;
        internal static ConfigEntry<bool> BroadcastConfigChanges;
        internal static ConfigEntry<bool> ApplyBetaResourceHudChanges;
        internal static ConfigEntry<bool> StaminaIncreaseGreyBand;
        internal static ConfigEntry<bool> StaminaDecreaseGreyBand;
        internal static ConfigEntry<bool> HealthIncreaseGreyBand;
        internal static ConfigEntry<bool> HealthDecreaseGreyBand;
        /// <summary>
        /// Debug switches. Several share their name with a config name in
        /// DebugLogChannelDefinitions, such as DebugAttackLifecycle and DebugHitStop.
        /// </summary>
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> VerboseDebugLogging;
        internal static ConfigEntry<bool> DebugAttackLifecycle;
        internal static ConfigEntry<bool> DebugSledgeAlternateMoveset;
        internal static ConfigEntry<bool> DebugSpearAlternateMoveset;
        internal static ConfigEntry<bool> DebugCounterDamage;
        /// <summary>
        /// Sound switch for counter hits; null until bound.
        /// </summary>
        internal static ConfigEntry<bool> CounterDamageDing;
        internal static ConfigEntry<bool> DebugHitStop;
        internal static ConfigEntry<bool> DebugMovement;
        internal static ConfigEntry<bool> DebugYamlConfigs;
        internal static ConfigEntry<bool> DebugHyperArmorLifecycle;
        /// <summary>
        /// Counter damage switch, plus a switch limiting counter damage to players.
        /// </summary>
        internal static ConfigEntry<bool> EnableCounterDamage;
        internal static ConfigEntry<bool> OnlyPlayersCanDealCounterDamage;
        /// <summary>
        /// Mitigation mode as an enum entry, with a separate bool for damage from attackers that
        /// are unknown.
        /// </summary>
        internal static ConfigEntry<HyperArmorDamageMitigationMode> HyperArmorMitigationMode;
        internal static ConfigEntry<bool> MitigateUnknownAttackerDamageDuringHyperArmor;
        internal static ConfigEntry<bool> DebugHyperArmorDamageMitigation;
        /// <summary>
        /// PvP modifier and stagger-meter switches.
        /// </summary>
        internal static ConfigEntry<bool> EnablePvpDamageModifiers;
        internal static ConfigEntry<bool> ClearStaggerMeterWhenStaggered;
        internal static ConfigEntry<bool> ClearEnemyStaggerMeterWhenStaggered;
        /// <summary>
        /// Facing-during-stagger switches for mobs, players and PvP players.
        /// </summary>
        internal static ConfigEntry<bool> MobMaintainDirectionWhenStaggered;
        internal static ConfigEntry<bool> PlayerMaintainDirectionWhenStaggered;
        internal static ConfigEntry<bool> PvpPlayerMaintainDirectionWhenStaggered;
        /// <summary>
        /// Max-damage switches, one for PvE and one for PvP.
        /// </summary>
        internal static ConfigEntry<bool> AlwaysDoMaxDamage;
        internal static ConfigEntry<bool> AlwaysDoMaxDamageInPvp;
        /// <summary>
        /// Global damage and hyperarmor multipliers, as floats.
        /// </summary>
        internal static ConfigEntry<float> GlobalDamageMultiplier;
        internal static ConfigEntry<float> GlobalHyperArmorDamageTakenMultiplier;
        internal static ConfigEntry<float> GlobalHyperArmorKnockbackTakenMultiplier;
        internal static ConfigEntry<float> GlobalPvpDamageMultiplier;
        internal static ConfigEntry<float> GlobalPvpDamageTakenMultiplier;
        /// <summary>
        /// The PvE and PvP curve settings come as matching sets: a switch, base raw damage,
        /// exponent, and minimum and maximum multipliers.
        /// </summary>
        internal static ConfigEntry<bool> UseDamageCurveInPve;
        internal static ConfigEntry<float> PveAlternateDamageCurveBaseRawDamage;
        internal static ConfigEntry<float> PveAlternateDamageCurveExponent;
        internal static ConfigEntry<float> PveAlternateDamageCurveMinimumMultiplier;
        internal static ConfigEntry<float> PveAlternateDamageCurveMaximumMultiplier;
        internal static ConfigEntry<bool> UseDamageCurveInPvp;
        internal static ConfigEntry<float> PvpAlternateDamageCurveBaseRawDamage;
        internal static ConfigEntry<float> PvpAlternateDamageCurveExponent;
        internal static ConfigEntry<float> PvpAlternateDamageCurveMinimumMultiplier;
        internal static ConfigEntry<float> PvpAlternateDamageCurveMaximumMultiplier;
        /// <summary>
        /// Knockback and stagger power multipliers.
        /// </summary>
        internal static ConfigEntry<float> GlobalPlayerKnockbackMultiplier;
        internal static ConfigEntry<float> GlobalPvpKnockbackMultiplier;
        internal static ConfigEntry<float> GlobalPlayerStaggerPowerMultiplier;
        internal static ConfigEntry<float> GlobalDamageToStaggeredEnemiesMultiplier;
        /// <summary>
        /// Stacking switches for staggered, backstab and counter bonuses.
        /// </summary>
        internal static ConfigEntry<bool> StaggeredEnemyDamageStackableWithOtherBonuses;
        internal static ConfigEntry<bool> BackstabDamageStackableWithOtherBonuses;
        internal static ConfigEntry<bool> CounterDamageStackableWithOtherBonuses;
        /// <summary>
        /// Flank switches, followed by the flank angle and multiplier entries.
        /// </summary>
        internal static ConfigEntry<bool> EnableFlankingDamage;
        internal static ConfigEntry<bool> FlankingDamageStackableWithOtherBonuses;
        internal static ConfigEntry<bool> SuccessfulFlankDing;
        /// <summary>
        /// Rear angles in degrees, one for PvE and one for PvP.
        /// </summary>
        internal static ConfigEntry<float> FlankingPveRearAngleDegrees;
        internal static ConfigEntry<float> FlankingPvpRearAngleDegrees;
        /// <summary>
        /// Backstab and flank multipliers for PvE and PvP, plus flank stagger.
        /// </summary>
        internal static ConfigEntry<float> GlobalBackstabDamageMultiplier;
        internal static ConfigEntry<float> GlobalPvpBackstabDamageMultiplier;
        internal static ConfigEntry<float> GlobalFlankStaggerMultiplier;
        /// <summary>
        /// Damage multipliers for players taking damage and for buildings.
        /// </summary>
        internal static ConfigEntry<float> GlobalPlayerDamageTakenMultiplier;
        internal static ConfigEntry<float> PlayerDamageToBuildingsMultiplier;
        internal static ConfigEntry<float> EnemyDamageToBuildingsMultiplier;
        internal static ConfigEntry<float> GlobalCounterDamageMultiplier;
        /// <summary>
        /// Hit-stop switch, followed by the blocking and parry multipliers.
        /// </summary>
        internal static ConfigEntry<bool> GlobalHitStopEnabled;
        internal static ConfigEntry<float> GlobalBlockingStaminaRegenMultiplier;
        internal static ConfigEntry<float> GlobalBlockArmorMultiplier;
        internal static ConfigEntry<float> GlobalBlockForceMultiplier;
        internal static ConfigEntry<float> GlobalParryBonusMultiplier;
        internal static ConfigEntry<float> GlobalParryWindowTimeMultiplier;
        internal static ConfigEntry<float> GlobalEffectiveBlockAngleMultiplier;
        internal static ConfigEntry<float> GlobalParryAdrenalineMultiplier;
        /// <summary>
        /// Parry stagger permissions by attack kind, ranged and AoE, each for PvE and for PvP.
        /// </summary>
        internal static ConfigEntry<bool> CanStaggerRangedAttacksWithParryPve;
        internal static ConfigEntry<bool> CanStaggerRangedAttacksWithParryPvp;
        internal static ConfigEntry<bool> CanStaggerAoeAttacksWithParryPve;
        internal static ConfigEntry<bool> CanStaggerAoeAttacksWithParryPvp;
        /// <summary>
        /// Block stamina rate and block-break threshold.
        /// </summary>
        internal static ConfigEntry<float> GlobalBlockStaminaConsumptionRate;
        internal static ConfigEntry<float> GlobalBlockBreakThresholdMultiplier;
        /// <summary>
        /// PvP forms of the block armor, force, parry and break-threshold multipliers.
        /// </summary>
        internal static ConfigEntry<float> GlobalPvpBlockArmorMultiplier;
        internal static ConfigEntry<float> GlobalPvpBlockForceMultiplier;
        internal static ConfigEntry<float> GlobalPvpParryBonusMultiplier;
        internal static ConfigEntry<float> GlobalPvpBlockBreakThresholdMultiplier;
        /// <summary>
        /// Movement and knockback while blocking, plus the base rate multiplier for the souls-like
        /// block stamina.
        /// </summary>
        internal static ConfigEntry<float> GlobalBlockingMovementSpeedMultiplier;
        internal static ConfigEntry<float> GlobalKnockbackTakenWhileBlockingMultiplier;
        internal static ConfigEntry<float> GlobalSoulsLikeBlockStaminaBaseRateMultiplier;
        /// <summary>
        /// Four blocked-hit configs: one global and one per shield size. Each is a
        /// BlockedHitDamageTakenConfig value rather than a ConfigEntry.
        /// </summary>
        internal static BlockedHitDamageTakenConfig GlobalDamageTakenOnBlockedHit;
        internal static BlockedHitDamageTakenConfig ShieldBucklerDamageTakenOnBlockedHit;
        internal static BlockedHitDamageTakenConfig ShieldMediumDamageTakenOnBlockedHit;
        internal static BlockedHitDamageTakenConfig ShieldTowerDamageTakenOnBlockedHit;
        /// <summary>
        /// Per-category blocked-hit configs; staffs are keyed by name, ignoring case.
        /// </summary>
        private static readonly Dictionary<WeaponCategory, BlockedHitDamageTakenConfig> WeaponDamageTakenOnBlockedHitConfigs = new Dictionary<WeaponCategory, BlockedHitDamageTakenConfig>();
        private static readonly Dictionary<string, BlockedHitDamageTakenConfig> StaffDamageTakenOnBlockedHitConfigs = new Dictionary<string, BlockedHitDamageTakenConfig>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Global hit-ray multipliers for range, thickness, start height, offset and angle.
        /// </summary>
        internal static ConfigEntry<float> GlobalHitRayRangeMultiplier;
        internal static ConfigEntry<float> GlobalHitRayThicknessMultiplier;
        internal static ConfigEntry<float> GlobalHitRayStartHeightMultiplier;
        internal static ConfigEntry<float> GlobalHitRayOffsetMultiplier;
        internal static ConfigEntry<float> GlobalHitRayAngleMultiplier;
        /// <summary>
        /// Added thickness in meters, an absolute amount rather than a multiplier, for two
        /// one-handed axe attacks.
        /// </summary>
        internal static ConfigEntry<float> OneHandedAxeSecondaryHitRayAddedThicknessMeters;
        internal static ConfigEntry<float> OneHandedAxeJumpAttackHitRayAddedThicknessMeters;
        /// <summary>
        /// Noise multipliers for attack start and attack hit.
        /// </summary>
        internal static ConfigEntry<float> GlobalAttackStartNoiseMultiplier;
        internal static ConfigEntry<float> GlobalAttackHitNoiseMultiplier;
        /// <summary>
        /// Sneak damage scaling and sneak XP settings.
        /// </summary>
        internal static ConfigEntry<float> GlobalSneakDamageMultiplier;
        internal static ConfigEntry<bool> SneakDamageScalesWithSneakLevel;
        internal static ConfigEntry<float> SneakDamageScaleBaseMultiplier;
        internal static ConfigEntry<float> SneakDamageMultiplierPerSneakLevel;
        internal static ConfigEntry<bool> SneakXpOnSuccessfulSneakAttack;
        internal static ConfigEntry<float> SneakXpOnSuccessfulSneakAttackBaseAmount;
        internal static ConfigEntry<bool> SneakXpScalesWithSneakDamageMultiplier;
        internal static ConfigEntry<float> SneakXpRangedAttackMultiplier;
        /// <summary>
        /// Landing alert mode plus two alert radii in meters.
        /// </summary>
        internal static ConfigEntry<ProjectileLandingAlertMode> ProjectileLandingAlertModeConfig;
        internal static ConfigEntry<float> StraightProjectileAlertRadiusMeters;
        internal static ConfigEntry<float> ExplosiveProjectileAlertRadiusMeters;
        /// <summary>
        /// Attack movement and lunge multipliers.
        /// </summary>
        internal static ConfigEntry<float> GlobalAttackMovementMultiplier;
        internal static ConfigEntry<float> GlobalLungeDistanceMultiplier;
        internal static ConfigEntry<float> GlobalRunningAttackLungeDistanceMultiplier;
        internal static ConfigEntry<float> GlobalJumpAttackLungeDistanceMultiplier;
        /// <summary>
        /// Lunge normalization and running-attack switches.
        /// </summary>
        internal static ConfigEntry<bool> DisableLungeMultipliersWhileGliding;
        internal static ConfigEntry<bool> NormalizeLungeWhileAirborne;
        internal static ConfigEntry<bool> NormalizeLungeOnIce;
        internal static ConfigEntry<bool> LungesStopAtTargets;
        internal static ConfigEntry<bool> DisableRunningAttacksOnIce;
        /// <summary>
        /// Airborne grace time in seconds.
        /// </summary>
        internal static ConfigEntry<float> RunningAttackAirborneGraceSeconds;
        /// <summary>
        /// Rotation, PvP hit-stop and animation speed multipliers.
        /// </summary>
        internal static ConfigEntry<float> GlobalAttackRotationMultiplier;
        internal static ConfigEntry<float> GlobalPvpHitStopDurationMultiplier;
        internal static ConfigEntry<float> GlobalAttackAnimationSpeedMultiplier;
        /// <summary>
        /// Environment hit-ray and particle switches, and the recovery animation speed.
        /// </summary>
        internal static ConfigEntry<bool> AlternateEnvironmentHitRay;
        internal static ConfigEntry<float> GlobalRecoveryAnimationSpeedMultiplier;
        internal static ConfigEntry<bool> DisableWeaponParticles;
        /// <summary>
        /// Lightning chain chances: one per attack, and one per pellet.
        /// </summary>
        internal static ConfigEntry<float> HimminAflLightningChainChance;
        internal static ConfigEntry<float> DundrLightningChainChancePerPellet;
        internal static ConfigEntry<float> StaffLightningRecoilStrengthMultiplier;
        /// <summary>
        /// Adrenaline rate, then the food and mead settings.
        /// </summary>
        internal static ConfigEntry<float> GlobalAdrenalineRate;
        internal static ConfigEntry<bool> MustEatUniqueFood;
        internal static ConfigEntry<float> FoodHealthMultiplier;
        internal static ConfigEntry<float> FoodStaminaMultiplier;
        internal static ConfigEntry<float> FoodEitrMultiplier;
        internal static ConfigEntry<float> FoodHealingRateMultiplier;
        /// <summary>
        /// Permanence and no-consumption switches.
        /// </summary>
        internal static ConfigEntry<bool> PermanentFoodBuffs;
        internal static ConfigEntry<bool> PermanentMeadBuffs;
        internal static ConfigEntry<bool> PermanentRestedBuff;
        internal static ConfigEntry<bool> NoConsumption;
        /// <summary>
        /// Mead recovery bonus multipliers.
        /// </summary>
        internal static ConfigEntry<float> MeadStaminaRecoveryBonusMultiplier;
        internal static ConfigEntry<float> MeadEitrRecoveryBonusMultiplier;
        internal static ConfigEntry<float> MeadHealthRegenBonusMultiplier;
        /// <summary>
        /// Durability switch and multipliers.
        /// </summary>
        internal static ConfigEntry<bool> GlobalUnbreakableGear;
        internal static ConfigEntry<float> GlobalDurabilityConsumptionMultiplier;
        internal static ConfigEntry<float> GlobalBaseDurabilityMultiplier;
        internal static ConfigEntry<float> GlobalDurabilityMultiplier;
        /// <summary>
        /// Test dummy controls and stats.
        /// </summary>
        internal static ConfigEntry<bool> SpawnPvpTestDummy;
        internal static ConfigEntry<bool> RemovePvpTestDummies;
        internal static ConfigEntry<float> PvpTestDummyHealth;
        internal static ConfigEntry<float> PvpTestDummyArmor;
        internal static ConfigEntry<float> PvpTestDummyStaggerThresholdMultiplier;
        internal static ConfigEntry<bool> DebugPvpTestDummyOutput;
        /// <summary>
        /// Hit-stop duration as a multiplier and as an override in seconds.
        /// </summary>
        internal static ConfigEntry<float> HitStopDurationMultiplier;
        internal static ConfigEntry<float> HitStopDurationOverrideSeconds;
        /// <summary>
        /// Grounding mode for attack movement.
        /// </summary>
        internal static ConfigEntry<AttackMovementGroundingMode> AttackMovementGroundingModeConfig;
        /// <summary>
        /// YAML profile switches and generator inputs.
        /// </summary>
        internal static ConfigEntry<bool> UseYamlConfigs;
        internal static ConfigEntry<string> YamlWeaponPrefabToGenerate;
        internal static ConfigEntry<YamlWeaponCategory> YamlWeaponCategoryToGenerate;
        internal static ConfigEntry<bool> GenerateWeaponYaml;
        internal static ConfigEntry<bool> GenerateModdedWeaponYaml;
        internal static ConfigEntry<bool> ReloadYamlConfigs;
        internal static ConfigEntry<bool> InstallDefaultYamlConfigs;
        /// <summary>
        /// Negative stamina: a switch, a floor and a gate mode.
        /// </summary>
        internal static ConfigEntry<bool> EnableNegativeStamina;
        internal static ConfigEntry<float> NegativeStaminaFloor;
        internal static ConfigEntry<NegativeStaminaActionGateMode> NegativeStaminaActionGate;
        /// <summary>
        /// Player base stats.
        /// </summary>
        internal static ConfigEntry<float> PlayerBaseHealth;
        internal static ConfigEntry<float> PlayerBaseStamina;
        internal static ConfigEntry<float> PlayerBaseEitr;
        internal static ConfigEntry<float> PlayerBaseEitrRegenRate;
        internal static ConfigEntry<float> PlayerBaseArmor;
        internal static ConfigEntry<float> PlayerBaseCarryWeight;
        /// <summary>
        /// Player jump and movement speed multipliers.
        /// </summary>
        internal static ConfigEntry<float> PlayerJumpForceMultiplier;
        internal static ConfigEntry<float> PlayerRunSpeedMultiplier;
        internal static ConfigEntry<float> PlayerJogSpeedMultiplier;
        internal static ConfigEntry<float> PlayerWalkSpeedMultiplier;
        internal static ConfigEntry<float> PlayerCrouchSpeedMultiplier;
        /// <summary>
        /// Rotation factors and equip-while-running switches.
        /// </summary>
        internal static ConfigEntry<float> SprintRotationFactor;
        internal static ConfigEntry<bool> EquipUnequipWeaponWhileRunning;
        internal static ConfigEntry<bool> EquipUnequipArmorWhileRunning;
        internal static ConfigEntry<float> JogRotationFactor;
        internal static ConfigEntry<float> WalkRotationFactor;
        /// <summary>
        /// Airborne rotation, movement and deceleration.
        /// </summary>
        internal static ConfigEntry<float> AirborneRotationFactor;
        internal static ConfigEntry<float> AirborneMovementMultiplier;
        internal static ConfigEntry<float> AirborneNaturalDecelerationRateMultiplier;
        internal static ConfigEntry<float> AirborneHorizontalDecelerationFloor;
        /// <summary>
        /// Player size, poise and stagger decay.
        /// </summary>
        internal static ConfigEntry<float> PlayerSizeMultiplier;
        internal static ConfigEntry<float> PlayerPoiseMultiplier;
        internal static ConfigEntry<float> PlayerStaggerDecaySpeedMultiplier;
        /// <summary>
        /// Decay cooldowns in seconds, for PvE and PvP.
        /// </summary>
        internal static ConfigEntry<float> PlayerStaggerDecayCooldownSeconds;
        internal static ConfigEntry<float> PvpStaggerDecayCooldownSeconds;
        /// <summary>
        /// No-buildup-while-staggered switches, for PvE and PvP.
        /// </summary>
        internal static ConfigEntry<bool> NoStaggerBuildUpWhileStaggered;
        internal static ConfigEntry<bool> PvpNoStaggerBuildUpWhileStaggered;
        /// <summary>
        /// Jump attack timing in seconds, after a jump and without one.
        /// </summary>
        internal static ConfigEntry<float> JumpAttackMinimumTimeAfterJumpSeconds;
        internal static ConfigEntry<float> JumpAttackMinimumTimeWithoutJumpSeconds;
        internal static ConfigEntry<bool> DisableJumpAttacksWhileWearingFeatherCape;
        /// <summary>
        /// Stamina consumption rates and related switches.
        /// </summary>
        internal static ConfigEntry<float> JumpStaminaConsumptionRate;
        internal static ConfigEntry<float> RunStaminaConsumptionRate;
        internal static ConfigEntry<bool> DrainRunStaminaDuringAttacksAndAirborne;
        internal static ConfigEntry<bool> NoRunStaminaConsumptionOutOfCombat;
        internal static ConfigEntry<bool> NoJumpStaminaConsumptionOutOfCombat;
        internal static ConfigEntry<bool> NoStaminaRegenerationWhileAirborne;
        internal static ConfigEntry<float> RollStaminaConsumptionRate;
        internal static ConfigEntry<float> CrouchStaminaConsumptionRate;
        /// <summary>
        /// Roll speed, distance and stamina recovery.
        /// </summary>
        internal static ConfigEntry<float> RollAnimationSpeed;
        internal static ConfigEntry<float> RollDistanceMultiplier;
        internal static ConfigEntry<float> StaminaRecoveryRate;
        internal static ConfigEntry<float> StaminaRegenerationDelaySeconds;
        /// <summary>
        /// Regen curve mode, healing rate, and the fall damage settings that follow.
        /// </summary>
        internal static ConfigEntry<StaminaRegenCurveMode> StaminaRegenCurve;
        internal static ConfigEntry<float> PlayerHealingRate;
        /// <summary>
        /// Fall damage: a base start height, a switch and amount for per-jump-level gain, damage
        /// per meter and a cap.
        /// </summary>
        internal static ConfigEntry<float> FallDamageBaseStartHeight;
        internal static ConfigEntry<bool> FallDamageScalesWithJumpLevel;
        internal static ConfigEntry<float> FallDamageStartHeightGainPerJumpLevel;
        internal static ConfigEntry<float> FallDamagePerMeter;
        internal static ConfigEntry<float> FallDamageCap;
        /// <summary>
        /// Bow draw, rotation, spread and projectile speed.
        /// </summary>
        internal static ConfigEntry<float> BowDrawSpeedMultiplier;
        internal static ConfigEntry<float> BowDrawRotationFactor;
        internal static ConfigEntry<float> BowSpreadMultiplier;
        internal static ConfigEntry<float> BowProjectileSpeedMultiplier;
        internal static ConfigEntry<float> BowBaseSpreadMultiplier;
        /// <summary>
        /// Crossbow reload, projectile and recoil.
        /// </summary>
        internal static ConfigEntry<float> CrossbowReloadTimeMultiplier;
        internal static ConfigEntry<float> CrossbowProjectileSpeedMultiplier;
        internal static ConfigEntry<float> CrossbowRecoilStrengthMultiplier;
        /// <summary>
        /// Grappling hook multipliers.
        /// </summary>
        internal static ConfigEntry<float> GrapplingHookReloadSpeedMultiplier;
        internal static ConfigEntry<float> GrapplingHookProjectileSpeedMultiplier;
        internal static ConfigEntry<float> GrapplingHookRangeMultiplier;
        internal static ConfigEntry<float> GrapplingHookFlySpeedMultiplier;
        internal static ConfigEntry<float> GrapplingHookDurabilityBurnRateMultiplier;
        internal static ConfigEntry<float> GrapplingHookBlockForceMultiplier;
        internal static ConfigEntry<float> GrapplingHookBlockArmorMultiplier;
        internal static ConfigEntry<float> GrapplingHookParryAdrenalineMultiplier;
        internal static ConfigEntry<float> GrapplingHookParryWindowTimeMultiplier;
        internal static ConfigEntry<float> GrapplingHookParryBonusMultiplier;
        internal static ConfigEntry<float> GrapplingHookSneakDamageMultiplier;
        internal static ConfigEntry<float> GrapplingHookKnockbackMultiplier;
        /// <summary>
        /// Spear projectile speed and loyalty mode.
        /// </summary>
        internal static ConfigEntry<float> SpearProjectileSpeedMultiplier;
        internal static ConfigEntry<bool> SpearLoyaltyMode;
        /// <summary>
        /// Throwable stamina, damage, projectile speed and animation speed.
        /// </summary>
        internal static ConfigEntry<float> ThrowableStaminaConsumptionRate;
        internal static ConfigEntry<float> ThrowableDamageMultiplier;
        internal static ConfigEntry<float> ThrowableProjectileSpeedMultiplier;
        internal static ConfigEntry<float> ThrowableThrowAnimationSpeedMultiplier;
        /// <summary>
        /// Alternate moveset switches for sledges and spears.
        /// </summary>
        internal static ConfigEntry<bool> SledgeUseAlternateMoveset;
        internal static ConfigEntry<bool> SpearUseAlternateMoveset;
        internal static ConfigEntry<float> SledgeSlamAoeRadiusMultiplier;
        /// <summary>
        /// Direct hit-ray geometry for three sledge attacks, each with a start height and range in
        /// meters, an angle in degrees, and a thickness in meters.
        /// </summary>
        internal static ConfigEntry<float> SledgePrimary1DirectHitRayStartHeightMeters;
        internal static ConfigEntry<float> SledgePrimary1DirectHitRayRangeMeters;
        internal static ConfigEntry<float> SledgePrimary1DirectHitRayAngleDegrees;
        internal static ConfigEntry<float> SledgePrimary1DirectHitRayThicknessMeters;
        internal static ConfigEntry<float> SledgePrimary2DirectHitRayStartHeightMeters;
        internal static ConfigEntry<float> SledgePrimary2DirectHitRayRangeMeters;
        internal static ConfigEntry<float> SledgePrimary2DirectHitRayAngleDegrees;
        internal static ConfigEntry<float> SledgePrimary2DirectHitRayThicknessMeters;
        internal static ConfigEntry<float> SledgeRunningDirectHitRayStartHeightMeters;
        internal static ConfigEntry<float> SledgeRunningDirectHitRayRangeMeters;
        internal static ConfigEntry<float> SledgeRunningDirectHitRayAngleDegrees;
        internal static ConfigEntry<float> SledgeRunningDirectHitRayThicknessMeters;
        /// <summary>
        /// Harpoon rope strength and crossbow base spread.
        /// </summary>
        internal static ConfigEntry<float> HarpoonRopeStrengthMultiplier;
        internal static ConfigEntry<float> CrossbowBaseSpreadMultiplier;
        /// <summary>
        /// Base armor multipliers by armor weight.
        /// </summary>
        internal static ConfigEntry<float> LightArmorBaseArmorMultiplier;
        internal static ConfigEntry<float> MediumArmorBaseArmorMultiplier;
        internal static ConfigEntry<float> HeavyArmorBaseArmorMultiplier;
        /// <summary>
        /// Knockback and stagger resistance as percentages, by armor weight.
        /// </summary>
        internal static ConfigEntry<float> LightArmorKnockbackResistancePercent;
        internal static ConfigEntry<float> MediumArmorKnockbackResistancePercent;
        internal static ConfigEntry<float> HeavyArmorKnockbackResistancePercent;
        internal static ConfigEntry<float> LightArmorStaggerResistancePercent;
        internal static ConfigEntry<float> MediumArmorStaggerResistancePercent;
        internal static ConfigEntry<float> HeavyArmorStaggerResistancePercent;
        /// <summary>
        /// Debug switches for player systems, negative stamina, ranged and blocking.
        /// </summary>
        internal static ConfigEntry<bool> DebugPlayerSystems;
        internal static ConfigEntry<bool> DebugNegativeStamina;
        internal static ConfigEntry<bool> DebugRanged;
        internal static ConfigEntry<bool> DebugBlocking;
        /// <summary>
        /// Debug mode and its toggles.
        /// </summary>
        internal static ConfigEntry<bool> ValreZaDebugMode;
        internal static ConfigEntry<bool> EnableDebugFlyToggle;
        internal static ConfigEntry<bool> EnableNoPlacementCostToggle;
        internal static ConfigEntry<bool> EnableGhostModeToggle;
        internal static ConfigEntry<bool> ToggleNoPlacementCost;
        internal static ConfigEntry<bool> ToggleDebugFly;
        internal static ConfigEntry<bool> ToggleGhostMode;
        /// <summary>
        /// Debug action entries.
        /// </summary>
        internal static ConfigEntry<bool> DebugModeHeal;
        internal static ConfigEntry<bool> DebugModeAddRested;
        internal static ConfigEntry<bool> DebugModeKillAllCreatures;
        internal static ConfigEntry<bool> DebugModeRemoveLoots;
        /// <summary>
        /// KeyCode binds, one for each toggle and action entry above.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleNoPlacementCostKeybind;
        internal static ConfigEntry<KeyCode> ToggleDebugFlyKeybind;
        internal static ConfigEntry<KeyCode> ToggleGhostModeKeybind;
        internal static ConfigEntry<KeyCode> DebugModeHealKeybind;
        internal static ConfigEntry<KeyCode> DebugModeAddRestedKeybind;
        internal static ConfigEntry<KeyCode> DebugModeKillAllCreaturesKeybind;
        internal static ConfigEntry<KeyCode> DebugModeRemoveLootsKeybind;
        /// <summary>
        /// Enemy combat multipliers.
        /// </summary>
        internal static ConfigEntry<float> EnemyStaggerDamageDealtMultiplier;
        internal static ConfigEntry<float> EnemyKnockbackDealtMultiplier;
        internal static ConfigEntry<float> EnemyProjectileKnockbackMultiplier;
        internal static ConfigEntry<float> EnemyProjectileSpeedMultiplier;
        /// <summary>
        /// Enemy speed, animation and size.
        /// </summary>
        internal static ConfigEntry<float> EnemySpeedMultiplier;
        internal static ConfigEntry<float> EnemyAttackAnimationSpeedMultiplier;
        internal static ConfigEntry<float> EnemyMovementAnimationSpeedMultiplier;
        internal static ConfigEntry<float> EnemySizeMultiplier;
        /// <summary>
        /// Enemy hit-ray multipliers.
        /// </summary>
        internal static ConfigEntry<float> EnemyAttackHitRayRangeMultiplier;
        internal static ConfigEntry<float> EnemyAttackHitRaySizeMultiplier;
        internal static ConfigEntry<float> EnemyAttackHitRayHeightMultiplier;
        internal static ConfigEntry<float> EnemyAttackHitRayOffsetMultiplier;
        /// <summary>
        /// Enemy rotation and rotation lock.
        /// </summary>
        internal static ConfigEntry<float> EnemyBaseRotationFactor;
        internal static ConfigEntry<float> EnemyAttackRotationFactor;
        internal static ConfigEntry<bool> EnemyLockRotationAfterHitRay;
        /// <summary>
        /// Enemy poise and stagger decay.
        /// </summary>
        internal static ConfigEntry<float> EnemyPoiseMultiplier;
        internal static ConfigEntry<float> EnemyStaggerDecaySpeedMultiplier;
        internal static ConfigEntry<float> EnemyStaggerDecayCooldownSeconds;
        /// <summary>
        /// Eighteen use-custom switches: the three armor weights, then weapon groups, tools and
        /// other equipment. The eighteen percentage entries below follow the same order.
        /// </summary>
        internal static ConfigEntry<bool> UseCustomLightArmorMovementModifier;
        internal static ConfigEntry<bool> UseCustomMediumArmorMovementModifier;
        internal static ConfigEntry<bool> UseCustomHeavyArmorMovementModifier;
        internal static ConfigEntry<bool> UseCustomOneHandedSwordMovementModifier;
        internal static ConfigEntry<bool> UseCustomOneHandedAxeMovementModifier;
        internal static ConfigEntry<bool> UseCustomClubMovementModifier;
        internal static ConfigEntry<bool> UseCustomKnifeMovementModifier;
        internal static ConfigEntry<bool> UseCustomDualKnivesMovementModifier;
        internal static ConfigEntry<bool> UseCustomSpearMovementModifier;
        internal static ConfigEntry<bool> UseCustomAtgeirMovementModifier;
        internal static ConfigEntry<bool> UseCustomTwoHandedSwordMovementModifier;
        internal static ConfigEntry<bool> UseCustomTwoHandedAxeMovementModifier;
        internal static ConfigEntry<bool> UseCustomSledgeMovementModifier;
        internal static ConfigEntry<bool> UseCustomDualAxesMovementModifier;
        internal static ConfigEntry<bool> UseCustomBowMovementModifier;
        internal static ConfigEntry<bool> UseCustomCrossbowMovementModifier;
        internal static ConfigEntry<bool> UseCustomToolMovementModifier;
        internal static ConfigEntry<bool> UseCustomOtherEquipmentMovementModifier;
        /// <summary>
        /// Percentages in the same order as the switches above.
        /// </summary>
        internal static ConfigEntry<float> LightArmorMovementModifierPercent;
        internal static ConfigEntry<float> MediumArmorMovementModifierPercent;
        internal static ConfigEntry<float> HeavyArmorMovementModifierPercent;
        internal static ConfigEntry<float> OneHandedSwordMovementModifierPercent;
        internal static ConfigEntry<float> OneHandedAxeMovementModifierPercent;
        internal static ConfigEntry<float> ClubMovementModifierPercent;
        internal static ConfigEntry<float> KnifeMovementModifierPercent;
        internal static ConfigEntry<float> DualKnivesMovementModifierPercent;
        internal static ConfigEntry<float> SpearMovementModifierPercent;
        internal static ConfigEntry<float> AtgeirMovementModifierPercent;
        internal static ConfigEntry<float> TwoHandedSwordMovementModifierPercent;
        internal static ConfigEntry<float> TwoHandedAxeMovementModifierPercent;
        internal static ConfigEntry<float> SledgeMovementModifierPercent;
        internal static ConfigEntry<float> DualAxesMovementModifierPercent;
        internal static ConfigEntry<float> BowMovementModifierPercent;
        internal static ConfigEntry<float> CrossbowMovementModifierPercent;
        internal static ConfigEntry<float> ToolMovementModifierPercent;
        internal static ConfigEntry<float> OtherEquipmentMovementModifierPercent;
        /// <summary>
        /// Readonly Dictionaries created empty and filled later. A lookup by a category not yet
        /// added gives false from TryGetValue, or throws KeyNotFoundException from the indexer.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, CategoryConfig> CategoryConfigs = new Dictionary<WeaponCategory, CategoryConfig>();
        /// <summary>
        /// Per-category role settings. The running and jump attack forms of several of these live
        /// in separate per-category ConfigEntry maps further down.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackStartNoiseMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackHitNoiseMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackRangeMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackRayWidthMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackHitboxHeightMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackOffsetMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackAngleMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        /// <summary>
        /// Hitbox type and multi-target penalty mode per category.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, RoleSettings<AttackHitboxType>> AttackHitboxTypes = new Dictionary<WeaponCategory, RoleSettings<AttackHitboxType>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<AttackMultiTargetDamagePenaltyMode>> AttackMultiTargetDamagePenaltyModes = new Dictionary<WeaponCategory, RoleSettings<AttackMultiTargetDamagePenaltyMode>>();
        /// <summary>
        /// Multi-hit and hit-through switches per category.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, RoleSettings<bool>> AttackMultiHitEnabled = new Dictionary<WeaponCategory, RoleSettings<bool>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<bool>> AttackHitThroughTargetsEnabled = new Dictionary<WeaponCategory, RoleSettings<bool>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<bool>> AttackHitThroughWallsEnabled = new Dictionary<WeaponCategory, RoleSettings<bool>>();
        /// <summary>
        /// Running and jump attack forms of the multi-hit and hit-through switches, one entry per
        /// category.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> RunningAttackMultiHitEnabled = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> RunningAttackHitThroughTargetsEnabled = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> RunningAttackHitThroughWallsEnabled = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> JumpAttackMultiHitEnabled = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> JumpAttackHitThroughTargetsEnabled = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> JumpAttackHitThroughWallsEnabled = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        /// <summary>
        /// Building and staggered-enemy damage multipliers per category.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackBuildingDamageMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackStaggeredEnemyDamageMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        /// <summary>
        /// Backstab and flank settings per category.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> BackstabDamageMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<bool>> AttackFlankingDamageEnabled = new Dictionary<WeaponCategory, RoleSettings<bool>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackFlankingDamageMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<float>> AttackPvpFlankingDamageMultipliers = new Dictionary<WeaponCategory, RoleSettings<float>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<float>> FlankingStaggerMultipliers = new Dictionary<WeaponCategory, ConfigEntry<float>>();
        internal static readonly Dictionary<WeaponCategory, RoleSettings<bool>> AttackFlankingDingEnabled = new Dictionary<WeaponCategory, RoleSettings<bool>>();
        /// <summary>
        /// Block angle, and running and jump forms of the building and staggered-enemy multipliers.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<float>> WeaponEffectiveBlockAngleMultipliers = new Dictionary<WeaponCategory, ConfigEntry<float>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<float>> RunningAttackBuildingDamageMultipliers = new Dictionary<WeaponCategory, ConfigEntry<float>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<float>> JumpAttackBuildingDamageMultipliers = new Dictionary<WeaponCategory, ConfigEntry<float>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<float>> RunningAttackStaggeredEnemyDamageMultipliers = new Dictionary<WeaponCategory, ConfigEntry<float>>();
        internal static readonly Dictionary<WeaponCategory, ConfigEntry<float>> JumpAttackStaggeredEnemyDamageMultipliers = new Dictionary<WeaponCategory, ConfigEntry<float>>();
        /// <summary>
        /// Running, jump and block-extra configs per category.
        /// </summary>
        internal static readonly Dictionary<WeaponCategory, RunningAttackConfig> RunningAttackConfigs = new Dictionary<WeaponCategory, RunningAttackConfig>();
        internal static readonly Dictionary<WeaponCategory, JumpAttackConfig> JumpAttackConfigs = new Dictionary<WeaponCategory, JumpAttackConfig>();
        internal static readonly Dictionary<WeaponCategory, WeaponBlockExtraConfig> WeaponBlockExtras = new Dictionary<WeaponCategory, WeaponBlockExtraConfig>();
        /// <summary>
        /// Staff maps are keyed by name, ignoring case.
        /// </summary>
        internal static readonly Dictionary<string, StaffConfig> StaffConfigs = new Dictionary<string, StaffConfig>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, StaffBlockConfig> StaffBlockConfigs = new Dictionary<string, StaffBlockConfig>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shield block configs per shield size.
        /// </summary>
        internal static ShieldTypeBlockConfig ShieldBucklerBlockConfig;
        internal static ShieldTypeBlockConfig ShieldMediumBlockConfig;
        internal static ShieldTypeBlockConfig ShieldTowerBlockConfig;
        /// <summary>
        /// Block angle multipliers per shield size.
        /// </summary>
        internal static ConfigEntry<float> ShieldBucklerEffectiveBlockAngleMultiplier;
        internal static ConfigEntry<float> ShieldMediumEffectiveBlockAngleMultiplier;
        internal static ConfigEntry<float> ShieldTowerEffectiveBlockAngleMultiplier;
        /// <summary>
        /// Staff block angle multipliers by name, ignoring case.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<float>> StaffEffectiveBlockAngleMultipliers = new Dictionary<string, ConfigEntry<float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Original hit directions per HitData in a strong Dictionary, unlike the weak per-hit
        /// tables. An entry stays until it is removed.
        /// </summary>
        private static readonly Dictionary<HitData, Vector3> EffectiveBlockAngleOriginalHitDirs = new Dictionary<HitData, Vector3>();
        /// <summary>
        /// Staff shield and summon configs by name, ignoring case.
        /// </summary>
        internal static readonly Dictionary<string, StaffShieldActiveConfig> StaffShieldActiveConfigs = new Dictionary<string, StaffShieldActiveConfig>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, StaffSummonConfig> StaffSummonConfigs = new Dictionary<string, StaffSummonConfig>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, StaffSummonPvpConfig> StaffSummonPvpConfigs = new Dictionary<string, StaffSummonPvpConfig>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Green roots and lightning staff settings.
        /// </summary>
        internal static ConfigEntry<bool> StaffGreenRootsAttackPlayersInPvp;
        internal static ConfigEntry<float> StaffLightningReloadSpeedMultiplier;
        internal static ConfigEntry<float> StaffLightningProjectileCountMultiplier;
        internal static ConfigEntry<float> StaffGreenRootsVineDamageMultiplier;
        internal static ConfigEntry<float> StaffGreenRootsVineSizeMultiplier;
        internal static ConfigEntry<float> StaffGreenRootsVineAttackSpeedMultiplier;
        /// <summary>
        /// Int entries for the vine level and for summon caps: a base cap plus an amount per item
        /// level.
        /// </summary>
        internal static ConfigEntry<int> StaffGreenRootsVineLevel;
        internal static ConfigEntry<int> StaffGreenRootsBaseSummonCap;
        internal static ConfigEntry<int> StaffGreenRootsSummonCapPerItemLevel;
        /// <summary>
        /// Spawn origins tracked weakly per object and, in CharacterStateTables, per character;
        /// both tables reset on CharacterGone and PluginTeardown.
        /// </summary>
        private static ConditionalWeakTable<object, StaffSpawnOrigin> StaffSpawnAbilityOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
        private static readonly CharacterStateTable<Character, StaffSpawnOrigin> StaffSpawnCharacterOrigins = new CharacterStateTable<Character, StaffSpawnOrigin>(StateReset.CharacterGone | StateReset.PluginTeardown, null, StateReset.None);
        private static readonly CharacterStateTable<Character, StaffSpawnOrigin> PlayerSummonedCreatureOrigins = new CharacterStateTable<Character, StaffSpawnOrigin>(StateReset.CharacterGone | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Summon origins per ability object, held weakly.
        /// </summary>
        private static ConditionalWeakTable<object, StaffSpawnOrigin> PlayerSummonAbilityOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
        /// <summary>
        /// Its reset set lists only CharacterGone.
        /// </summary>
        private static readonly CharacterStateTable<Character, StaffRuntimeTweakState> StaffRuntimeTweakStates = new CharacterStateTable<Character, StaffRuntimeTweakState>(StateReset.CharacterGone, null, StateReset.None);
        /// <summary>
        /// Two separate cap registries, one for green roots and one for spirits.
        /// </summary>
        private static readonly StaffSummonCapRegistry StaffGreenRootCaps = new StaffSummonCapRegistry();
        private static readonly StaffSummonCapRegistry StaffSpiritCaps = new StaffSummonCapRegistry();
        /// <summary>
        /// Stable hashes for two spirit ZDO keys.
        /// </summary>
        private static readonly int StaffSpiritSpawnTicksZdo = "GCO.SpiritSpawnTicks".GetStableHashCode();
        private static readonly int StaffSpiritResolvedCapZdo = "GCO.SpiritResolvedCap".GetStableHashCode();
        /// <summary>
        /// Staff origins held weakly per projectile and per AoE object.
        /// </summary>
        private static ConditionalWeakTable<object, StaffSpawnOrigin> StaffSpawnProjectileOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
        private static ConditionalWeakTable<object, StaffSpawnOrigin> StaffSpawnAoeOrigins = new ConditionalWeakTable<object, StaffSpawnOrigin>();
        /// <summary>
        /// Source name per status effect hash.
        /// </summary>
        private static readonly Dictionary<int, string> StaffStatusEffectSourcesByHash = new Dictionary<int, string>();
        /// <summary>
        /// Keys compare with the default, case-sensitive string comparison, unlike the staff maps
        /// above that ignore case.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> StaffShieldSourceItems = new Dictionary<string, ItemDrop.ItemData>();
        /// <summary>
        /// Hyperarmor state per hit, held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, HyperArmorDamageState> HyperArmorFinalDamageMultipliers = new ConditionalWeakTable<HitData, HyperArmorDamageState>();
        /// <summary>
        /// Attack contexts and skill rolls held weakly per object.
        /// </summary>
        private static ConditionalWeakTable<object, AttackRuntimeContextHolder> ProjectileAttackContexts = new ConditionalWeakTable<object, AttackRuntimeContextHolder>();
        private static ConditionalWeakTable<object, SkillRollState> SpawnedSkillRolls = new ConditionalWeakTable<object, SkillRollState>();
        /// <summary>
        /// Per object, the bool it held originally, in a strong Dictionary.
        /// </summary>
        private static readonly Dictionary<object, bool> SpearLoyaltyConsumeItemOriginals = new Dictionary<object, bool>();
        /// <summary>
        /// A CharacterStateSet records membership only per character. It uses the same reset set as
        /// the attack tables below.
        /// </summary>
        private static readonly CharacterStateSet<Character> AlternateSledgeSecondaryRequests = new CharacterStateSet<Character>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown);
        /// <summary>
        /// Per attack object, the list of field values suppressed for its hit ray.
        /// </summary>
        private static readonly Dictionary<object, List<SuppressedFieldValue>> AlternateSledgeHitRayContexts = new Dictionary<object, List<SuppressedFieldValue>>();
        /// <summary>
        /// Original spawn state per attack object, held strongly.
        /// </summary>
        private static readonly Dictionary<object, LightningAttackSpawnState> LightningChainOriginalAttackSpawnStates = new Dictionary<object, LightningAttackSpawnState>();
        /// <summary>
        /// Mead classification per StatusEffect, held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<StatusEffect, MeadStatusEffectClassification> MeadStatusEffectClassifications = new ConditionalWeakTable<StatusEffect, MeadStatusEffectClassification>();
        /// <summary>
        /// AoE contexts and parry stagger sources, held weakly.
        /// </summary>
        private static ConditionalWeakTable<object, AttackRuntimeContextHolder> AoeAttackContexts = new ConditionalWeakTable<object, AttackRuntimeContextHolder>();
        private static ConditionalWeakTable<object, IncomingParryStaggerSourceHolder> AoeParryStaggerSources = new ConditionalWeakTable<object, IncomingParryStaggerSourceHolder>();
        /// <summary>
        /// One empty EffectList shared by every user; anything added to it would show up for all of
        /// them.
        /// </summary>
        private static readonly EffectList EmptyAlternateEnvironmentTriggerEffects = new EffectList();
        /// <summary>
        /// Eighteen attack field names matching the game's m_ names exactly. Several also appear in
        /// CompactAttackCoreFields. m_maxYAngle, m_hitTerrain, m_hitFriendly, m_hitPointtype and
        /// m_pickaxeSpecial appear only here among the name lists in this class.
        /// </summary>
        private static readonly string[] AlternateEnvironmentVanillaRayFieldNames = { "m_attackOriginJoint", "m_attackRange", "m_attackHeight", "m_attackHeightChar1", "m_attackHeightChar2", "m_attackOffset", "m_attackAngle", "m_attackRayWidth", "m_attackRayWidthCharExtra", "m_maxYAngle", "m_attackType", "m_hitTerrain", "m_hitFriendly", "m_multiHit", "m_hitThroughWalls", "m_lowerDamagePerHit", "m_hitPointtype", "m_pickaxeSpecial" };
        /// <summary>
        /// The attack, hit-stop, hyperarmor, pending-role and counter tables share one reset set,
        /// with no callback: CharacterGone, PersonalReset, AttackConfigReset, ModDisabled and
        /// PluginTeardown.
        /// </summary>
        private static readonly CharacterStateTable<Character, AttackRuntimeState> AttackStates = new CharacterStateTable<Character, AttackRuntimeState>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        private static readonly CharacterStateTable<Character, MeleeHitStopRuntimeState> MeleeHitStopContexts = new CharacterStateTable<Character, MeleeHitStopRuntimeState>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        private static readonly CharacterStateTable<Character, HyperArmorRuntimeState> HyperArmorStates = new CharacterStateTable<Character, HyperArmorRuntimeState>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        private static readonly CharacterStateTable<Character, PendingAttackRoleState> PendingAttackRoles = new CharacterStateTable<Character, PendingAttackRoleState>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Previous attacks held for a deferred stop cleanup. The table below removes an attack
        /// from this set in its callback.
        /// </summary>
        private static readonly HashSet<object> StartAttackDeferredStopCleanup = new HashSet<object>();
        /// <summary>
        /// Its callback removes the previous attack from StartAttackDeferredStopCleanup. The
        /// callback is paired only with CharacterGone and PersonalReset out of the five reset
        /// flags.
        /// </summary>
        private static readonly CharacterStateTable<Character, object> StartAttackPreviousAttacks = new CharacterStateTable<Character, object>(
            StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown,
            (Character _, object previous) => StartAttackDeferredStopCleanup.Remove(previous),
            StateReset.CharacterGone | StateReset.PersonalReset);
        /// <summary>
        /// Its callback calls CleanupAttackInstance with the deferred attack and its character,
        /// paired with the same two flags, CharacterGone and PersonalReset.
        /// </summary>
        private static readonly CharacterStateTable<Character, object> DeferredRecoveryAttacks = new CharacterStateTable<Character, object>(
            StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown,
            (Character character, object deferred) => CleanupAttackInstance(deferred, character),
            StateReset.CharacterGone | StateReset.PersonalReset);
        /// <summary>
        /// Same five-flag reset set as the attack tables above, with no callback.
        /// </summary>
        private static readonly CharacterStateTable<Character, CounterVulnerableState> CounterVulnerableStates = new CharacterStateTable<Character, CounterVulnerableState>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Rotation factor per Attack, held strongly.
        /// </summary>
        private static readonly Dictionary<Attack, float> AttackRotationContexts = new Dictionary<Attack, float>();
        /// <summary>
        /// Suppressed ranged fields per attack object.
        /// </summary>
        private static readonly Dictionary<object, List<SuppressedFieldValue>> AttackRangedFieldContexts = new Dictionary<object, List<SuppressedFieldValue>>();
        /// <summary>
        /// Animator speed states per attack object, held until removed.
        /// </summary>
        private static readonly Dictionary<object, List<AttackAnimatorSpeedState>> AttackAnimationSpeedContexts = new Dictionary<object, List<AttackAnimatorSpeedState>>();
        /// <summary>
        /// RestoreDodgeAnimationSpeeds is paired with StateReset.AttackEnds, a flag that is not in
        /// this table's first set.
        /// </summary>
        private static readonly CharacterStateTable<Character, List<AnimatorSpeedValue>> DodgeAnimationSpeedContexts = new CharacterStateTable<Character, List<AnimatorSpeedValue>>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, RestoreDodgeAnimationSpeeds, StateReset.AttackEnds);
        /// <summary>
        /// These four tables list only CharacterGone, with no callback.
        /// </summary>
        private static readonly CharacterStateTable<Player, float> PlayerEitrBeforeMaxClamp = new CharacterStateTable<Player, float>(StateReset.CharacterGone, null, StateReset.None);
        private static readonly CharacterStateTable<Character, float> CharacterAnimationSpeedByCharacter = new CharacterStateTable<Character, float>(StateReset.CharacterGone, null, StateReset.None);
        private static readonly CharacterStateTable<Player, PlayerRuntimeDefaults> PlayerRuntimeDefaultsByPlayer = new CharacterStateTable<Player, PlayerRuntimeDefaults>(StateReset.CharacterGone, null, StateReset.None);
        private static readonly CharacterStateTable<Character, CharacterRuntimeDefaults> CharacterRuntimeDefaultsByCharacter = new CharacterStateTable<Character, CharacterRuntimeDefaults>(StateReset.CharacterGone, null, StateReset.None);
        /// <summary>
        /// It lists CharacterGone, PersonalReset, ModDisabled and PluginTeardown, without the
        /// config resets.
        /// </summary>
        private static readonly CharacterStateTable<Character, StaggerDecayPause> StaggerDecayCooldownUntil = new CharacterStateTable<Character, StaggerDecayPause>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// It lists BlockingConfigReset rather than AttackConfigReset.
        /// </summary>
        private static readonly CharacterStateTable<Player, float> NegativeStaminaBeforeMaxClamp = new CharacterStateTable<Player, float>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.BlockingConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Reflection caches keyed by (type, name) and by MethodLookupKey, so a repeated lookup
        /// skips reflection.
        /// </summary>
        private static readonly Dictionary<(Type, string), FieldInfo> FieldCache = new Dictionary<(Type, string), FieldInfo>();
        private static readonly Dictionary<MethodLookupKey, MethodInfo> MethodCache = new Dictionary<MethodLookupKey, MethodInfo>();
        /// <summary>
        /// Weak tables keyed by hit, AoE or projectile reference. A marker value records that the
        /// key has been seen.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, ProcessedHitMarker> OutgoingDamageCalibratedHits = new ConditionalWeakTable<HitData, ProcessedHitMarker>();
        private static readonly ConditionalWeakTable<HitData, SkillRollState> HitSkillRolls = new ConditionalWeakTable<HitData, SkillRollState>();
        private static readonly ConditionalWeakTable<HitData, PvpDummyDebugState> PvpTestDummyDebugHits = new ConditionalWeakTable<HitData, PvpDummyDebugState>();
        private static readonly ConditionalWeakTable<Aoe, ProcessedHitMarker> StaffAoeRadiusApplied = new ConditionalWeakTable<Aoe, ProcessedHitMarker>();
        private static readonly ConditionalWeakTable<Projectile, ProcessedHitMarker> StaffProjectileAoeRadiusApplied = new ConditionalWeakTable<Projectile, ProcessedHitMarker>();
        /// <summary>
        /// Staff configs attached weakly to projectile and AoE objects.
        /// </summary>
        private static readonly ConditionalWeakTable<object, StaffConfig> StaffProjectileAoeSources = new ConditionalWeakTable<object, StaffConfig>();
        private static readonly ConditionalWeakTable<object, StaffConfig> StaffAoeSources = new ConditionalWeakTable<object, StaffConfig>();
        /// <summary>
        /// Three context multipliers, each starting at 1, a value that leaves whatever it
        /// multiplies unchanged.
        /// </summary>
        private static float CurrentPvpBlockArmorContextMultiplier = 1f;
        private static float CurrentPvpBlockForceContextMultiplier = 1f;
        private static float CurrentPvpParryBonusContextMultiplier = 1f;
        /// <summary>
        /// The PvP stagger tables list BlockingConfigReset rather than AttackConfigReset.
        /// </summary>
        private static readonly CharacterStateTable<Character, float> CurrentPvpStaggerDurationCandidates = new CharacterStateTable<Character, float>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.BlockingConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// StopPvpStaggerSpeedCoroutine is paired with the full reset set, the same five flags as
        /// the first argument.
        /// </summary>
        private static readonly CharacterStateTable<Character, Coroutine> PvpStaggerSpeedCoroutines = new CharacterStateTable<Character, Coroutine>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.BlockingConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, StopPvpStaggerSpeedCoroutine, StateReset.CharacterGone | StateReset.PersonalReset | StateReset.BlockingConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown);
        /// <summary>
        /// ReleasePvpStaggerAnimationSpeedIfOwned is paired with BlockingEnds, which is not in this
        /// table's first set.
        /// </summary>
        private static readonly CharacterStateTable<Character, float> ActivePvpStaggerAnimationSpeeds = new CharacterStateTable<Character, float>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.BlockingConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, ReleasePvpStaggerAnimationSpeedIfOwned, StateReset.BlockingEnds);
        /// <summary>
        /// Same five-flag blocking reset set, with no callback.
        /// </summary>
        private static readonly CharacterStateTable<Humanoid, SoulsLikeBlockStaminaState> SoulsLikeBlockStaminaStates = new CharacterStateTable<Humanoid, SoulsLikeBlockStaminaState>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.BlockingConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Stable hash used as the test dummy's ZDO key.
        /// </summary>
        private static readonly int PvpTestDummyZdoHash = "GCO_PvPTestDummy".GetStableHashCode();
        /// <summary>
        /// Twenty rows of (section, label, moveset title). Magic and grappling hooks have no row
        /// here, unlike FeatureToggleWeapons below.
        /// </summary>
        private static readonly (string Section, string Label, string MovesetTitle)[] WeaponPresetSections =
        {
            ("Two-Handed Swords", "two-handed swords", "TwoHandedSwords"),
            ("Two-Handed Axes", "two-handed axes", "TwoHandedAxes"),
            ("Sledges", "sledges", "Sledges"),
            ("Pickaxes", "pickaxes", "Pickaxes"),
            ("Dual Axes", "dual axes", "DualAxes"),
            ("Dual Wielding - Axes", "dual-wielded axes", "DualWieldAxes"),
            ("Dual Wielding - Swords", "dual-wielded swords", "DualWieldSwords"),
            ("Dual Wielding - Daggers", "dual-wielded daggers", "DualWieldDaggers"),
            ("Dual Wielding - Clubs", "dual-wielded clubs", "DualWieldClubs"),
            ("Atgeirs", "atgeirs", "Atgeirs"),
            ("One-Handed Swords", "one-handed swords", "OneHandedSwords"),
            ("One-Handed Axes", "one-handed axes", "OneHandedAxes"),
            ("Clubs and Maces", "clubs and maces", "ClubsAndMaces"),
            ("Knives", "knives", "Knives"),
            ("Dual Knives", "dual knives", "DualKnives"),
            ("Spears", "spears", "Spears"),
            ("Bows", "bows", "Bows"),
            ("Crossbows", "crossbows", "Crossbows"),
            ("Unarmed", "fists", "Unarmed"),
            ("Other", "other weapons", "Other"),
        };
        /// <summary>
        /// Twenty-two rows of (category, section text, label). Each label is the category's name,
        /// except Club, which is labelled "ClubMace".
        /// </summary>
        private static readonly (WeaponCategory Category, string Section, string Label)[] FeatureToggleWeapons =
        {
            (WeaponCategory.TwoHandedSword, "2H sword", "TwoHandedSword"),
            (WeaponCategory.TwoHandedAxe, "2H axe", "TwoHandedAxe"),
            (WeaponCategory.Sledge, "sledge", "Sledge"),
            (WeaponCategory.Pickaxe, "pickaxe", "Pickaxe"),
            (WeaponCategory.DualAxes, "dual axes", "DualAxes"),
            (WeaponCategory.DualWieldAxes, "dual-wielded axes", "DualWieldAxes"),
            (WeaponCategory.DualWieldSwords, "dual-wielded swords", "DualWieldSwords"),
            (WeaponCategory.DualWieldDaggers, "dual-wielded daggers", "DualWieldDaggers"),
            (WeaponCategory.DualWieldClubs, "dual-wielded clubs", "DualWieldClubs"),
            (WeaponCategory.Atgeir, "atgeir", "Atgeir"),
            (WeaponCategory.OneHandedSword, "1H sword", "OneHandedSword"),
            (WeaponCategory.OneHandedAxe, "1H axe", "OneHandedAxe"),
            (WeaponCategory.Club, "club/mace", "ClubMace"),
            (WeaponCategory.Knife, "knife", "Knife"),
            (WeaponCategory.DualKnives, "dual knives", "DualKnives"),
            (WeaponCategory.Spear, "spear", "Spear"),
            (WeaponCategory.Bow, "bow", "Bow"),
            (WeaponCategory.Crossbow, "crossbow", "Crossbow"),
            (WeaponCategory.Magic, "magic weapons", "Magic"),
            (WeaponCategory.GrapplingHook, "grappling hooks", "GrapplingHook"),
            (WeaponCategory.Unarmed, "unarmed", "Unarmed"),
            (WeaponCategory.Other, "other weapons", "Other"),
        };
        /// <summary>
        /// Twenty categories: FeatureToggleWeapons without Magic and GrapplingHook.
        /// </summary>
        private static readonly WeaponCategory[] AllFeatureWeaponCategories = { WeaponCategory.TwoHandedSword, WeaponCategory.TwoHandedAxe, WeaponCategory.Sledge, WeaponCategory.Pickaxe, WeaponCategory.DualAxes, WeaponCategory.DualWieldAxes, WeaponCategory.DualWieldSwords, WeaponCategory.DualWieldDaggers, WeaponCategory.DualWieldClubs, WeaponCategory.Atgeir, WeaponCategory.OneHandedSword, WeaponCategory.OneHandedAxe, WeaponCategory.Club, WeaponCategory.Knife, WeaponCategory.DualKnives, WeaponCategory.Spear, WeaponCategory.Bow, WeaponCategory.Crossbow, WeaponCategory.Unarmed, WeaponCategory.Other };
        /// <summary>
        /// Eighteen categories: the list above without Bow and Crossbow.
        /// </summary>
        private static readonly WeaponCategory[] MeleeCombatFeatureWeaponCategories = { WeaponCategory.TwoHandedSword, WeaponCategory.TwoHandedAxe, WeaponCategory.Sledge, WeaponCategory.Pickaxe, WeaponCategory.DualAxes, WeaponCategory.DualWieldAxes, WeaponCategory.DualWieldSwords, WeaponCategory.DualWieldDaggers, WeaponCategory.DualWieldClubs, WeaponCategory.Atgeir, WeaponCategory.OneHandedSword, WeaponCategory.OneHandedAxe, WeaponCategory.Club, WeaponCategory.Knife, WeaponCategory.DualKnives, WeaponCategory.Spear, WeaponCategory.Unarmed, WeaponCategory.Other };
        /// <summary>
        /// Seventeen categories: the melee list without Pickaxe.
        /// </summary>
        private static readonly WeaponCategory[] HitRayFeatureWeaponCategories = { WeaponCategory.TwoHandedSword, WeaponCategory.TwoHandedAxe, WeaponCategory.Sledge, WeaponCategory.DualAxes, WeaponCategory.DualWieldAxes, WeaponCategory.DualWieldSwords, WeaponCategory.DualWieldDaggers, WeaponCategory.DualWieldClubs, WeaponCategory.Atgeir, WeaponCategory.OneHandedSword, WeaponCategory.OneHandedAxe, WeaponCategory.Club, WeaponCategory.Knife, WeaponCategory.DualKnives, WeaponCategory.Spear, WeaponCategory.Unarmed, WeaponCategory.Other };
        /// <summary>
        /// Prettified key text cached by raw key, with ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, string> PrettyConfigKeyCache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Fourteen section names in a fixed order.
        /// </summary>
        private static readonly string[] ConfigBottomSectionOrder = { "Bows", "Crossbows", "Magic", "Armor", "Shields - Bucklers", "Shields - Medium Shields", "Shields - Tower Shields", "Other", "Tools", "Throwables", "Debug", "YAML Configs", "Controller Overrides", "Misc" };
        /// <summary>
        /// Legacy key text cached by title, with ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyTitleConfigKeyCache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Twenty-one heavy armor prefab ids, matched ignoring case. The collection initializer
        /// adds through HashSet.Add, which ignores a repeat instead of throwing. No light-armor set
        /// is kept here.
        /// </summary>
        private static readonly HashSet<string> HeavyArmorPrefabIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ArmorBronzeChest", "ArmorBronzeLegs", "ArmorIronChest", "ArmorIronLegs", "ArmorWolfChest", "ArmorWolfLegs", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "ArmorCarapaceChest", "ArmorCarapaceLegs", "ArmorFlametalChest", "ArmorFlametalLegs", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "HelmetBronze", "HelmetIron", "HelmetDrake", "HelmetPadded", "HelmetCarapace", "HelmetFlametal", "HelmetDNHeavy" };
        /// <summary>
        /// Nineteen medium armor prefab ids, matched the same way.
        /// </summary>
        private static readonly HashSet<string> MediumArmorPrefabIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ArmorRootChest", "ArmorRootLegs", "ArmorMageChest", "ArmorMageLegs", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "HelmetRoot", "HelmetMage", "HelmetMage_Ashlands", "HelmetAshlandsMediumHood", "HelmetDNMediumHood", "HelmetDNMage", "HelmetCrownofValheim" };
        /// <summary>
        /// Five roles: Primary 1 to 4 and Secondary.
        /// </summary>
        private static readonly AttackRole[] ConfigurableAttackRoles = { AttackRole.Primary1, AttackRole.Primary2, AttackRole.Primary3, AttackRole.Primary4, AttackRole.Secondary };
        /// <summary>
        /// Ten ping readings in a fixed int array.
        /// </summary>
        private static readonly int[] HitClockPingReadings = new int[10];
        /// <summary>
        /// A pool of 64 records, preallocated. The Outgoing and Bound arrays below come in hit and
        /// record pairs of 8, one index for both arrays of a pair.
        /// </summary>
        private static readonly HitMetadataRecord[] HitMetadataPool = new HitMetadataRecord[64];
        private static readonly HitData[] OutgoingHitMetadataHits = new HitData[8];
        private static readonly HitMetadataRecord[] OutgoingHitMetadataRecords = new HitMetadataRecord[8];
        private static readonly HitData[] BoundHitMetadataHits = new HitData[8];
        private static readonly HitMetadataRecord[] BoundHitMetadataRecords = new HitMetadataRecord[8];
        /// <summary>
        /// Eight received-hit slots.
        /// </summary>
        private static readonly HitData[] ReceivedPlayerHits = new HitData[8];
        /// <summary>
        /// Per-character inbox, held weakly; not readonly, so it can be replaced.
        /// </summary>
        private static ConditionalWeakTable<Character, HitMetadataInbox> HitMetadataInboxes = new ConditionalWeakTable<Character, HitMetadataInbox>();
        /// <summary>
        /// Weak set of network views already registered.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetView, ProcessedHitMarker> HitMetadataRegisteredViews = new ConditionalWeakTable<ZNetView, ProcessedHitMarker>();
        /// <summary>
        /// Hits and attackers in two arrays of 8, one index for both.
        /// </summary>
        private static readonly HitData[] CurvedHitWindowHits = new HitData[8];
        private static readonly Character[] CurvedHitWindowAttackers = new Character[8];
        /// <summary>
        /// Weak set of projectile objects.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ProcessedHitMarker> CurvedHitShareProjectiles = new ConditionalWeakTable<object, ProcessedHitMarker>();
        /// <summary>
        /// Same five-flag attack reset set.
        /// </summary>
        private static readonly CharacterStateTable<Character, HitRayHyperArmorScope> HitRayHyperArmorScopes = new CharacterStateTable<Character, HitRayHyperArmorScope>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.AttackConfigReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Text of each native patch that failed, in the order recorded.
        /// </summary>
        private static readonly List<string> NativePatchFailures = new List<string>();
        /// <summary>
        /// Resource bar refs typed over object; null until assigned.
        /// </summary>
        private static AccessTools.FieldRef<object, float> ResourceBarSmoothValueRef;
        private static AccessTools.FieldRef<object, float> ResourceBarDelayTimerRef;
        /// <summary>
        /// Keyed by Character with strong keys, so an entry stays until removed.
        /// </summary>
        private static readonly Dictionary<Character, HyperArmorStaggerHitKind> HyperArmorStaggerHitKinds = new Dictionary<Character, HyperArmorStaggerHitKind>();
        /// <summary>
        /// Input buffer lengths in seconds, for primary, secondary, dodge, jump and item use.
        /// </summary>
        private static ConfigEntry<float> PrimaryAttackBufferSeconds;
        private static ConfigEntry<float> SecondaryAttackBufferSeconds;
        private static ConfigEntry<float> DodgeBufferSeconds;
        private static ConfigEntry<float> JumpBufferSeconds;
        private static ConfigEntry<float> ItemUseBufferSeconds;
        /// <summary>
        /// Two switches for freezing buffers.
        /// </summary>
        private static ConfigEntry<bool> FreezeBuffersDuringActions;
        private static ConfigEntry<bool> FreezeAttackBuffersDuringRolls;
        /// <summary>
        /// Stored press times start at -1000. From any clock reading of 0 or more, the elapsed time
        /// is then at least 1000, which exceeds any buffer window shorter than that.
        /// </summary>
        private static float _inputStoredJumpAt = -1000f;
        private static float _inputStoredItemAt = -1000f;
        /// <summary>
        /// Jump attack restriction mode per category.
        /// </summary>
        private static readonly Dictionary<WeaponCategory, ConfigEntry<JumpAttackRestrictionMode>> JumpAttackRestrictions = new Dictionary<WeaponCategory, ConfigEntry<JumpAttackRestrictionMode>>();
        /// <summary>
        /// Only CharacterGone and PluginTeardown.
        /// </summary>
        private static readonly CharacterStateTable<Character, JumpAttackState> JumpAttackStates = new CharacterStateTable<Character, JumpAttackState>(StateReset.CharacterGone | StateReset.PluginTeardown, null, StateReset.None);
        private static ConfigEntry<bool> DisableJumpBlockRoll;
        /// <summary>
        /// Jump i-frame settings: a switch, a duration in seconds and a stamina cost.
        /// </summary>
        internal static ConfigEntry<bool> JumpInvincibilityFrames;
        internal static ConfigEntry<float> JumpInvincibilitySeconds;
        internal static ConfigEntry<float> JumpInvincibilityStaminaCost;
        /// <summary>
        /// Three timestamps starting at -1000, read the same way as the stored press times above.
        /// </summary>
        private static float _jumpIFrameStart = -1000f;
        private static float _jumpIFrameEnded = -1000f;
        private static float _jumpIFrameLastRollSeen = -1000f;
        /// <summary>
        /// Stable hash key for jump i-frames.
        /// </summary>
        private static readonly int JumpIFramesZdoKey = "GCO.JumpIFrames".GetStableHashCode();
        /// <summary>
        /// Player bool refs; null until assigned.
        /// </summary>
        private static AccessTools.FieldRef<Player, bool> JumpDodgeInvincibleCachedRef;
        private static AccessTools.FieldRef<Player, bool> JumpInDodgeRef;
        /// <summary>
        /// Lag compensation mode entry.
        /// </summary>
        internal static ConfigEntry<LagCompensationMode> LagCompensation;
        /// <summary>
        /// Two double arrays of four slots for gap starts and ends, one index per gap. A double
        /// keeps more digits than a float at large time values.
        /// </summary>
        private static readonly double[] LagGapStarts = new double[4];
        private static readonly double[] LagGapEnds = new double[4];
        /// <summary>
        /// Eight frames, allocated once.
        /// </summary>
        private static readonly LagFrame[] LagFrames = new LagFrame[8];
        /// <summary>
        /// Language setting, stagger duration and ping cap entries.
        /// </summary>
        internal static ConfigEntry<GcoLanguageSetting> LanguageSetting;
        private static ConfigEntry<float> DundrPvpStaggerDurationSeconds;
        internal static ConfigEntry<int> LocalizationPingCap;
        /// <summary>
        /// Stable hash of the given effect name.
        /// </summary>
        private static readonly int TalentTreeShieldChargeHash = "TT_Bulwark_ShieldCharge".GetStableHashCode();
        /// <summary>
        /// Lock-on switches, keys and colour; null until bound.
        /// </summary>
        private static ConfigEntry<bool> EnableLockOn;
        private static ConfigEntry<bool> EnableLockOnHold;
        private static ConfigEntry<KeyCode> LockOnHoldKey;
        private static ConfigEntry<bool> AllowLockOnWithRangedWeapons;
        private static ConfigEntry<Color> LockOnSymbolColor;
        /// <summary>
        /// Focus loss time in seconds.
        /// </summary>
        private static ConfigEntry<float> FocusLossTime;
        private static ConfigEntry<KeyCode> LockOnKey;
        /// <summary>
        /// Two lock-on ranges, melee and ranged.
        /// </summary>
        private static ConfigEntry<float> MeleeLockOnRange;
        private static ConfigEntry<float> RangedLockOnRange;
        /// <summary>
        /// Camera and crosshair switches for lock-on.
        /// </summary>
        private static ConfigEntry<bool> LockOnCamera;
        private static ConfigEntry<bool> SwapTargetWithCameraMovement;
        private static ConfigEntry<bool> HideCrosshairDuringLockOn;
        private static ConfigEntry<bool> UseCrosshairAsLockOnVisual;
        private static ConfigEntry<bool> BowDrawRingOnTarget;
        private static ConfigEntry<bool> ShowLockOnTargetHealthBar;
        /// <summary>
        /// Camera leeway, horizontal and vertical, each with its own rigid switch.
        /// </summary>
        private static ConfigEntry<float> LockOnVerticalCameraLeeway;
        private static ConfigEntry<float> LockOnHorizontalCameraLeeway;
        private static ConfigEntry<bool> LockOnRigidHorizontalLeeway;
        private static ConfigEntry<bool> LockOnRigidVerticalLeeway;
        /// <summary>
        /// Target death mode and turning switch.
        /// </summary>
        private static ConfigEntry<LockOnDeathMode> LockOnTargetDeath;
        private static ConfigEntry<bool> LockOnTurnTowardTarget;
        /// <summary>
        /// Priority enums, one for the first target and one for the next.
        /// </summary>
        private static ConfigEntry<LockOnPriority> LockOnTargetPriority;
        private static ConfigEntry<LockOnPriority> LockOnNextTargetPriority;
        /// <summary>
        /// Drop compensation switch and shot refs.
        /// </summary>
        internal static ConfigEntry<bool> CompensateProjectileDrop;
        private static AccessTools.FieldRef<Attack, ItemDrop.ItemData> LockOnShotAmmoRef;
        private static AccessTools.FieldRef<Attack, float> LockOnShotDrawRef;
        /// <summary>
        /// Two lock configs, one toggle and one hold.
        /// </summary>
        private static TargetLockConfig ToggleTargetLock;
        private static TargetLockConfig HoldTargetLock;
        /// <summary>
        /// HUD map and hover timer refs.
        /// </summary>
        private static AccessTools.FieldRef<EnemyHud, IDictionary> EnemyHudHudsRef;
        private static AccessTools.FieldRef<object, float> EnemyHudHoverTimerRef;
        /// <summary>
        /// Starts at -1.
        /// </summary>
        private static float LockOnCameraLogAt = -1f;
        /// <summary>
        /// Collider, camera and look pitch refs.
        /// </summary>
        private static AccessTools.FieldRef<Character, CapsuleCollider> LockOnColliderRef;
        private static AccessTools.FieldRef<GameCamera, Camera> LockOnCameraRef;
        private static AccessTools.FieldRef<GameCamera, bool> LockOnFreeCameraRef;
        private static AccessTools.FieldRef<GameCamera, Vector3> LockOnCameraPlayerPosRef;
        private static AccessTools.FieldRef<GameCamera, Vector3> LockOnCameraBaseOffsetRef;
        private static AccessTools.FieldRef<Player, float> LockOnLookPitchRef;
        /// <summary>
        /// A 16-hit buffer for cover checks. A Unity NonAlloc cast given this array reports at most
        /// 16 hits.
        /// </summary>
        private static readonly RaycastHit[] LockOnCoverHits = new RaycastHit[16];
        /// <summary>
        /// Starts at -1, so a frame counter that begins at 0 cannot match before a frame is stored.
        /// </summary>
        private static int LockOnVisibilityFrame = -1;
        private static float LockOnSightLostAt = -1f;
        /// <summary>
        /// One point tracker, and separate edge states for yaw and pitch, so each axis keeps its
        /// own state.
        /// </summary>
        private static readonly LockOnPointTracker LockOnCameraPoint = new LockOnPointTracker();
        private static readonly LockOnRigidEdge LockOnYawEdge = new LockOnRigidEdge();
        private static readonly LockOnRigidEdge LockOnPitchEdge = new LockOnRigidEdge();
        /// <summary>
        /// Starts at -1, like the visibility frame.
        /// </summary>
        private static int LockOnCameraOffsetFrame = -1;
        /// <summary>
        /// Player ref and last-look time.
        /// </summary>
        private static AccessTools.FieldRef<PlayerController, Player> LockOnControllerPlayerRef;
        private static float LockOnLastLookAt = -1f;
        /// <summary>
        /// Fallback when stacking fails, with lists of copied foreign speed managers and of names
        /// not recognized.
        /// </summary>
        internal static ConfigEntry<ModConflictFallback> WhenStackingFails;
        private static readonly List<SpeedManagerCopy> ForeignSpeedManagers = new List<SpeedManagerCopy>();
        private static readonly List<string> UnrecognizedSpeedManagers = new List<string>();
        /// <summary>
        /// Eight baselines, allocated once.
        /// </summary>
        private static readonly SneakBaseline[] SneakBaselines = new SneakBaseline[8];
        /// <summary>
        /// Timing per clip asset in a strong Dictionary.
        /// </summary>
        private static readonly Dictionary<AnimationClip, AttackClipTiming> AttackClipTimingByClip = new Dictionary<AnimationClip, AttackClipTiming>();
        /// <summary>
        /// Immobilize switch and a bool per status hash.
        /// </summary>
        internal static ConfigEntry<bool> NoReimmobilizeWhileImmobilized;
        private static readonly Dictionary<int, bool> ImmobilizingStatusHashes = new Dictionary<int, bool>();
        /// <summary>
        /// Alerted creatures, held strongly until removed.
        /// </summary>
        private static readonly HashSet<BaseAI> AlertedStaminaCreatures = new HashSet<BaseAI>();
        private static AccessTools.FieldRef<BaseAI, ZNetView> StaminaBaseAiViewRef;
        /// <summary>
        /// Maps a bool permission entry to its PvP counterpart, keyed by the entry object.
        /// </summary>
        private static readonly Dictionary<ConfigEntry<bool>, ConfigEntry<bool>> PvpParryStaggerPermissions = new Dictionary<ConfigEntry<bool>, ConfigEntry<bool>>();
        /// <summary>
        /// Eight attacks with their display names. Primary 1 to 4 and Secondary mirror
        /// ConfigurableAttackRoles, and the running, jump and roll attacks are added.
        /// </summary>
        private static readonly (PhysicalDamageAttack Attack, string Name)[] PhysicalDamageAttackNames =
        {
            (PhysicalDamageAttack.Primary1, "Primary 1"),
            (PhysicalDamageAttack.Primary2, "Primary 2"),
            (PhysicalDamageAttack.Primary3, "Primary 3"),
            (PhysicalDamageAttack.Primary4, "Primary 4"),
            (PhysicalDamageAttack.Secondary, "Secondary"),
            (PhysicalDamageAttack.Running, "Running attack"),
            (PhysicalDamageAttack.Jump, "Jump attack"),
            (PhysicalDamageAttack.Roll, "Roll attack"),
        };
        /// <summary>
        /// Three physical damage type names, in lowercase.
        /// </summary>
        private static readonly string[] PhysicalDamageTypeNames = { "pierce", "blunt", "slash" };
        /// <summary>
        /// Action queue and projectile refs.
        /// </summary>
        private static AccessTools.FieldRef<Player, List<Player.MinorActionData>> PlayerActionQueueRef;
        private static AccessTools.FieldRef<Projectile, bool> ProjectileDidHitRef;
        /// <summary>
        /// MonsterAI target refs.
        /// </summary>
        private static AccessTools.FieldRef<MonsterAI, Character> MonsterAITargetCreatureRef;
        private static AccessTools.FieldRef<MonsterAI, Vector3> MonsterAILastKnownTargetPosRef;
        private static AccessTools.FieldRef<MonsterAI, bool> MonsterAIBeenAtLastPosRef;
        private static AccessTools.FieldRef<MonsterAI, float> MonsterAITimeSinceSensedTargetRef;
        /// <summary>
        /// A bool per prefab hash.
        /// </summary>
        private static readonly Dictionary<int, bool> ProjectileLandingAreaPrefabs = new Dictionary<int, bool>();
        /// <summary>
        /// Sent ids and send times in two arrays of 32, one index for both.
        /// </summary>
        private static readonly ZDOID[] ProjectileLandingSentIds = new ZDOID[32];
        private static readonly float[] ProjectileLandingSentTimes = new float[32];
        /// <summary>
        /// Spread shot per Attack, held weakly, plus a radius starting at -1.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, RangedSpreadShot> RangedSpreadShots = new ConditionalWeakTable<Attack, RangedSpreadShot>();
        private static float RangedSpreadLocalRadius = -1f;
        /// <summary>
        /// Localized dodge and parry switches, for PvE and PvP.
        /// </summary>
        internal static ConfigEntry<bool> LocalizeDodgeAndParryCalculationPve;
        internal static ConfigEntry<bool> LocalizeDodgeAndParryCalculationPvp;
        /// <summary>
        /// A stable hash key, plus published bits starting at -1, the int with all 32 bits set.
        /// </summary>
        private static readonly int ReachCheckZdoKey = "GCO.ReachCheck".GetStableHashCode();
        private static int ReachZdoPublishedBits = -1;
        /// <summary>
        /// Eight reach contexts; the victim and context arrays hold 16 each, one index for both.
        /// </summary>
        private static readonly ReachCastContext[] ReachContexts = new ReachCastContext[8];
        private static readonly Character[] ReachCloseRangeVictims = new Character[16];
        private static readonly int[] ReachCloseRangeContexts = new int[16];
        /// <summary>
        /// Stable hash of "RPC_Damage".
        /// </summary>
        private static readonly int RpcDamageHash = "RPC_Damage".GetStableHashCode();
        /// <summary>
        /// One HitData reused as scratch; its fields keep whatever the last use left unless they
        /// are reset.
        /// </summary>
        private static readonly HitData ReachScratchHit = new HitData();
        /// <summary>
        /// Ninety ray contacts, preallocated.
        /// </summary>
        private static readonly ReachRayContact[] ReachFanRays = new ReachRayContact[90];
        /// <summary>
        /// Three distances and three points, one index each.
        /// </summary>
        private static readonly float[] ReachCastDistances = new float[3];
        private static readonly Vector3[] ReachCastPoints = new Vector3[3];
        /// <summary>
        /// Crosshair switches and spread multiplier.
        /// </summary>
        private static ConfigEntry<bool> UseVanillaCrosshair;
        private static ConfigEntry<bool> ShowArrowChargeBar;
        private static ConfigEntry<bool> DynamicCrosshair;
        private static ConfigEntry<bool> BowRingShowsTrueSpread;
        private static ConfigEntry<float> MaxSpreadShownMultiplier;
        /// <summary>
        /// Two reticle configs.
        /// </summary>
        private static ReticleConfig CrosshairSettings;
        private static ReticleConfig LockOnSymbolSettings;
        /// <summary>
        /// Slider step per config entry.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, float> ConfigSliderSteps = new Dictionary<ConfigEntryBase, float>();
        /// <summary>
        /// Two visuals, one for the lock-on marker and one for the custom crosshair.
        /// </summary>
        private static readonly ReticleVisual LockOnMarker = new ReticleVisual();
        private static readonly ReticleVisual CustomCrosshair = new ReticleVisual();
        /// <summary>
        /// Jagged, with 24 rows, each null until its inner array is set. The snap array beside it
        /// is flat, holding one bool entry per slot.
        /// </summary>
        private static readonly ConfigEntry<float>[][] RollActionDelayRows = new ConfigEntry<float>[24][];
        private static readonly ConfigEntry<bool>[] RollAttackSnapRows = new ConfigEntry<bool>[24];
        /// <summary>
        /// Gives back the (category, slot) pair for a roll entry.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, (WeaponCategory, RollDelaySlot)> RollActionRowIdentity = new Dictionary<ConfigEntryBase, (WeaponCategory, RollDelaySlot)>();
        /// <summary>
        /// Bow roll window in seconds.
        /// </summary>
        private static ConfigEntry<float> BowRollActionWindowSeconds;
        /// <summary>
        /// Jagged bool rows; each of the 24 rows is null until set.
        /// </summary>
        private static readonly ConfigEntry<bool>[][] RollAttackPermissionRows = new ConfigEntry<bool>[24][];
        /// <summary>
        /// Staff roll rows by name with the default, case-sensitive comparer, unlike the staff maps
        /// that ignore case.
        /// </summary>
        private static readonly Dictionary<string, (ConfigEntry<bool>, ConfigEntry<float>)> StaffRollActionRows = new Dictionary<string, (ConfigEntry<bool>, ConfigEntry<float>)>();
        /// <summary>
        /// Roll permission entries, as a set.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> RollPermissionEntries = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Roll configs per category, plus a list of all roll attack entries.
        /// </summary>
        private static readonly Dictionary<WeaponCategory, RollAttackConfig> RollAttackConfigs = new Dictionary<WeaponCategory, RollAttackConfig>();
        private static readonly List<ConfigEntryBase> RollAttackEntries = new List<ConfigEntryBase>();
        /// <summary>
        /// Recovery cancel switch and dodge refs.
        /// </summary>
        internal static ConfigEntry<bool> AttackCancelsRollRecovery;
        private static AccessTools.FieldRef<Player, bool> RollCancelInDodgeRef;
        private static AccessTools.FieldRef<Player, bool> RollCancelDodgeInvincibleRef;
        /// <summary>
        /// Reload and charge switches for rolling.
        /// </summary>
        internal static ConfigEntry<bool> CrossbowContinueReloadWhileRolling;
        internal static ConfigEntry<bool> DundrContinueReloadWhileRolling;
        internal static ConfigEntry<bool> BowContinueChargingWhileRolling;
        /// <summary>
        /// Action queue ref used for reloads.
        /// </summary>
        private static AccessTools.FieldRef<Player, List<Player.MinorActionData>> RollReloadActionQueueRef;
        /// <summary>
        /// A Dictionary gives no guarantee of enumeration order. The Queue beside it records keys
        /// in the order they were added, which keeps the oldest key at its front.
        /// </summary>
        private static readonly Dictionary<string, float> DebugLogThrottle = new Dictionary<string, float>();
        private static readonly Queue<string> DebugLogThrottleOrder = new Queue<string>();
        /// <summary>
        /// Reset scope per config entry.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ScopedVanillaResetScope> ScopedVanillaResetActions = new Dictionary<ConfigEntryBase, ScopedVanillaResetScope>();
        /// <summary>
        /// Twenty-five section names.
        /// </summary>
        private static readonly string[] RetiredFunctionResetSections = { "UI and Icons", "Stats & Resources", "Jump Attacks", "Running Attacks", "Enemies", "Damage", "Misc", "PvP Damage", "Staggering", "Counter Damage", "Execution", "Backstab", "Stealth", "Hyperarmor", "Hit-Stop / Hitlag", "Knockback", "Blocking and Parry", "Attack movement and lunge", "Attack rotation", "Animation", "Hit Ray", "Multi target penalty", "Armor", "Dual Wield", "Throwables" };
        /// <summary>
        /// A List with capacity 4 set up front. The capacity is not a limit; the list grows past
        /// it.
        /// </summary>
        private static readonly List<(string Name, Skills.SkillType Type)> SdwCheatSkillNames = new List<(string, Skills.SkillType)>(4);
        /// <summary>
        /// Skill message with {skill} and {level}.
        /// </summary>
        private static readonly GcoTemplate SkillIncreased = new GcoTemplate("Skill increased {skill}: {level}");
        /// <summary>
        /// Animator, anim-event and pause refs, resolved at type initialization.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> SdwAnimatorRef = NativeMemberLookup.FieldRef<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> SdwAnimEventRef = NativeMemberLookup.FieldRef<Character, CharacterAnimEvent>("m_animEvent");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> SdwPauseTimerRef = NativeMemberLookup.FieldRef<CharacterAnimEvent, float>("m_pauseTimer");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> SdwPauseSpeedRef = NativeMemberLookup.FieldRef<CharacterAnimEvent, float>("m_pauseSpeed");
        /// <summary>
        /// Pair state held weakly per player and per item.
        /// </summary>
        private static ConditionalWeakTable<Player, SdwPair> SdwPairs = new ConditionalWeakTable<Player, SdwPair>();
        private static ConditionalWeakTable<ItemDrop.ItemData, SdwPair> SdwEquippedItems = new ConditionalWeakTable<ItemDrop.ItemData, SdwPair>();
        /// <summary>
        /// Per-category arrays of entries for animation, stamina and damage.
        /// </summary>
        private static readonly Dictionary<WeaponCategory, ConfigEntry<float>[]> SdwAnimationSettings = new Dictionary<WeaponCategory, ConfigEntry<float>[]>();
        private static readonly Dictionary<WeaponCategory, ConfigEntry<float>[]> SdwStaminaSettings = new Dictionary<WeaponCategory, ConfigEntry<float>[]>();
        private static readonly Dictionary<WeaponCategory, ConfigEntry<float>[]> SdwDamageSettings = new Dictionary<WeaponCategory, ConfigEntry<float>[]>();
        /// <summary>
        /// Attack slot by name, with ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, int> SdwAttackSlots = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// System.Version compares component by component as numbers, so 1.0.10 is greater than
        /// 1.0.9. A Version built from three parts has a Revision of -1, so new Version(1,0,10)
        /// compares as less than new Version(1,0,10,0).
        /// </summary>
        private static readonly Version SdwTestedVersion = new Version(1, 0, 10);
        /// <summary>
        /// Alternate stamina calculation switch.
        /// </summary>
        internal static ConfigEntry<bool> UseGcoAlternateStaminaCalculation;
        /// <summary>
        /// Copy plans per (source type, target type) pair, each an array of field pairs.
        /// </summary>
        private static readonly Dictionary<(Type, Type), (FieldInfo, FieldInfo)[]> AttackFieldCopyPlans = new Dictionary<(Type, Type), (FieldInfo, FieldInfo)[]>();
        /// <summary>
        /// Four rows pairing each dual-wield category with a one-handed category, a skill type,
        /// section text and a label.
        /// </summary>
        private static readonly SdwCategoryDefinition[] SdwCategories =
        {
            new SdwCategoryDefinition(WeaponCategory.DualWieldAxes, WeaponCategory.OneHandedAxe, Skills.SkillType.Axes, "Dual Wielding - Axes", "DualWieldAxes"),
            new SdwCategoryDefinition(WeaponCategory.DualWieldSwords, WeaponCategory.OneHandedSword, Skills.SkillType.Swords, "Dual Wielding - Swords", "DualWieldSwords"),
            new SdwCategoryDefinition(WeaponCategory.DualWieldDaggers, WeaponCategory.Knife, Skills.SkillType.Knives, "Dual Wielding - Daggers", "DualWieldDaggers"),
            new SdwCategoryDefinition(WeaponCategory.DualWieldClubs, WeaponCategory.Club, Skills.SkillType.Clubs, "Dual Wielding - Clubs", "DualWieldClubs"),
        };
        /// <summary>
        /// Dual-wield scaling and overwrite switches.
        /// </summary>
        internal static ConfigEntry<bool> UseGcoDualWieldSkillScaling;
        internal static ConfigEntry<bool> UseGcoDualWieldConfigOverwrite;
        /// <summary>
        /// Default values per entry, boxed as object.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> SdwGooDefaultValues = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Animator id for "statei", computed once.
        /// </summary>
        private static readonly int AnimatorStateIntHash = Animator.StringToHash("statei");
        /// <summary>
        /// Normalized once at type initialization, so the stored vector has length 1.
        /// </summary>
        private static readonly Vector3 AtgeirShaftDirectionInHand = new Vector3(0.3245f, -0.1388f, 0.9356f).normalized;
        /// <summary>
        /// The unit quaternion (x, y, z, w) = (0, 1, 0, 0) has w = cos(θ/2) = 0, so θ is 180°,
        /// about the Y axis.
        /// </summary>
        private static readonly Quaternion SpearTurnAround = new Quaternion(0f, 1f, 0f, 0f);
        /// <summary>
        /// Seat per ZSyncAnimation, with strong keys.
        /// </summary>
        private static readonly Dictionary<ZSyncAnimation, GcoSpearSeat> SpearSeats = new Dictionary<ZSyncAnimation, GcoSpearSeat>();
        /// <summary>
        /// Roll lunge multiplier and three special attack global configs.
        /// </summary>
        private static ConfigEntry<float> GlobalRollAttackLungeDistanceMultiplier;
        private static SpecialAttackGlobalConfig JumpAttackGlobals;
        private static SpecialAttackGlobalConfig RunningAttackGlobals;
        private static SpecialAttackGlobalConfig RollAttackGlobals;
        /// <summary>
        /// Maps an old config definition to its new one.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, ConfigDefinition> RelocatedConfigDefinitions = new Dictionary<ConfigDefinition, ConfigDefinition>();
        /// <summary>
        /// Stable hash of "RPC_Stagger".
        /// </summary>
        private static readonly int StaggerFacingRpcHash = "RPC_Stagger".GetStableHashCode();
        /// <summary>
        /// Four HUD rows.
        /// </summary>
        private static readonly StatusMeterHudRow[] StatusMeterHudRows = new StatusMeterHudRow[4];
        /// <summary>
        /// Starts as NaN. Every comparison with NaN is false and NaN != NaN, so only float.IsNaN
        /// can tell whether it is still unset.
        /// </summary>
        private static float StatusMeterHudX = float.NaN;
        /// <summary>
        /// RGBA colours; the track's alpha of 0.62 lets what lies behind it show through.
        /// </summary>
        private static readonly Color StatusMeterTrackColour = new Color(0.03f, 0.03f, 0.03f, 0.62f);
        private static readonly Color StatusMeterIconDim = new Color(1f, 1f, 1f, 0.78f);
        /// <summary>
        /// Three tints, in the order of the effect kinds below.
        /// </summary>
        private static readonly Color[] StatusMeterTints = { new Color(0.42f, 0.78f, 0.31f, 1f), new Color(0.38f, 0.65f, 1f, 1f), new Color(0.8f, 0.8f, 0.8f, 1f) };
        private static readonly Color StatusMeterFrameOuter = new Color(0.62f, 0.5f, 0.27f, 1f);
        private static readonly Color StatusMeterFrameInner = new Color(0.15f, 0.11f, 0.05f, 1f);
        /// <summary>
        /// Four parallel three-item arrays in the same order: immobilized, lightning, other.
        /// </summary>
        private static readonly string[] StatusEffectKindKeys = { "Immobilized", "Lightning", "OtherEffects" };
        private static readonly string[] StatusEffectKindSubjects = { "roots (Immobilized)", "lightning chains", "other special effects" };
        private static readonly string[] StatusEffectKindMeters = { "an Immobilized (root) meter", "a Lightning meter", "an Other effects meter" };
        private static readonly string[] StatusEffectKindRows = { "Immobilized", "Lightning", "Other effects" };
        /// <summary>
        /// Application mode and decay rate entries.
        /// </summary>
        internal static ConfigEntry<EffectApplicationMode> EffectApplicationModeConfig;
        internal static ConfigEntry<float> StatusMeterDecayPerSecond;
        /// <summary>
        /// Three cooldown entries each for PvE and PvP, one per kind.
        /// </summary>
        private static readonly ConfigEntry<float>[] StatusMeterDecayCooldowns = new ConfigEntry<float>[3];
        private static readonly ConfigEntry<float>[] PvpStatusMeterDecayCooldowns = new ConfigEntry<float>[3];
        /// <summary>
        /// Three separate instances; the initializer calls new for each, so they share no state.
        /// </summary>
        private static readonly StatusEffectGlobalRows[] StatusEffectGlobals = { new StatusEffectGlobalRows(), new StatusEffectGlobalRows(), new StatusEffectGlobalRows() };
        /// <summary>
        /// Meter keys, each built from a stable hash passed through NonZeroStatusMeterKey.
        /// </summary>
        private static readonly int StatusMeterKeyImmobilized = NonZeroStatusMeterKey("GCO.StatusMeter.Immobilized".GetStableHashCode());
        private static readonly int StatusMeterKeyLightning = NonZeroStatusMeterKey("GCO.StatusMeter.Lightning".GetStableHashCode());
        /// <summary>
        /// It lists CharacterGone, PersonalReset, ModDisabled and PluginTeardown.
        /// </summary>
        private static readonly CharacterStateTable<Character, StatusMeterSet> StatusMeters = new CharacterStateTable<Character, StatusMeterSet>(StateReset.CharacterGone | StateReset.PersonalReset | StateReset.ModDisabled | StateReset.PluginTeardown, null, StateReset.None);
        /// <summary>
        /// Four parallel arrays of 8 for pending hits, rules, chances and hashes, one index across
        /// all four.
        /// </summary>
        private static readonly HitData[] PendingStatusMeterHits = new HitData[8];
        private static readonly WeaponEffectChanceRule[] PendingStatusMeterRules = new WeaponEffectChanceRule[8];
        private static readonly float[] PendingStatusMeterChances = new float[8];
        private static readonly int[] PendingStatusMeterHashes = new int[8];
        /// <summary>
        /// Swing stamina switches per category, with running and jump forms.
        /// </summary>
        private static readonly Dictionary<WeaponCategory, RoleSettings<bool>> SwingStaminaConfigs = new Dictionary<WeaponCategory, RoleSettings<bool>>();
        private static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> RunningSwingStaminaConfigs = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        private static readonly Dictionary<WeaponCategory, ConfigEntry<bool>> JumpSwingStaminaConfigs = new Dictionary<WeaponCategory, ConfigEntry<bool>>();
        /// <summary>
        /// Vanilla switch and its stable hash key.
        /// </summary>
        internal static ConfigEntry<bool> BeAVanillaViking;
        private static readonly int VanillaVikingZdoKey = "GCO.VanillaViking".GetStableHashCode();
        /// <summary>
        /// Net view and owner refs.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNViewRef = NativeMemberLookup.FieldRef<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Projectile, Character> VanillaVikingProjectileOwnerRef = NativeMemberLookup.FieldRef<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Aoe, Character> VanillaVikingAoeOwnerRef = NativeMemberLookup.FieldRef<Aoe, Character>("m_owner");
        private static readonly AccessTools.FieldRef<SpawnAbility, Character> VanillaVikingSpawnOwnerRef = NativeMemberLookup.FieldRef<SpawnAbility, Character>("m_owner");
        /// <summary>
        /// Methods in scope, as a set.
        /// </summary>
        private static readonly HashSet<MethodBase> VanillaVikingScopeTargets = new HashSet<MethodBase>();
        /// <summary>
        /// Remote choices held weakly per player.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, VanillaVikingRemoteChoice> VanillaVikingRemoteChoices = new ConditionalWeakTable<Player, VanillaVikingRemoteChoice>();
        /// <summary>
        /// Actor per VisEquipment, held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, VisEquipmentActor> VisEquipmentActors = new ConditionalWeakTable<VisEquipment, VisEquipmentActor>();
        /// <summary>
        /// Delegate built at type initialization for the parameterless Inventory.UpdateTotalWeight,
        /// through NativeMemberLookup.
        /// </summary>
        private static readonly Action<Inventory> VanillaVikingUpdateInventoryWeight = NativeMemberLookup.MethodDelegate<Action<Inventory>>(NativeMemberLookup.DeclaredMethod(typeof(Inventory), "UpdateTotalWeight", Type.EmptyTypes), "Inventory.UpdateTotalWeight");
        /// <summary>
        /// object.MemberwiseClone, looked up through reflection. Invoking it returns a shallow
        /// copy: reference-type fields of the copy point to the same objects as the original.
        /// </summary>
        private static readonly MethodInfo VanillaVikingSharedClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// A strong map from each SharedData to its baseline, and per item a pair of SharedData.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> VanillaVikingSharedBaselines = new Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>();
        private static readonly Dictionary<ItemDrop.ItemData, (ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData)> VanillaVikingItems = new Dictionary<ItemDrop.ItemData, (ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData)>();
        /// <summary>
        /// Identity per SharedData, held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, GearIdentity> GearIdentities = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, GearIdentity>();
        /// <summary>
        /// Chance maps and caches keyed weakly by string entry.
        /// </summary>
        private static readonly ConditionalWeakTable<ConfigEntry<string>, WeaponEffectChanceMap> WeaponEffectChanceMaps = new ConditionalWeakTable<ConfigEntry<string>, WeaponEffectChanceMap>();
        private static readonly ConditionalWeakTable<HitData, WeaponEffectSource> ReadyWeaponEffectProcs = new ConditionalWeakTable<HitData, WeaponEffectSource>();
        private static readonly ConditionalWeakTable<HitData, WeaponEffectTargetState> WeaponEffectTargetStates = new ConditionalWeakTable<HitData, WeaponEffectTargetState>();
        private static readonly ConditionalWeakTable<ConfigEntry<string>, NativeChanceMapCache> NativeChanceMapCaches = new ConditionalWeakTable<ConfigEntry<string>, NativeChanceMapCache>();
        /// <summary>
        /// Effect tooltip lines, with orange values.
        /// </summary>
        private static readonly GcoTemplate ChanceOnLine = new GcoTemplate("Chance on {condition}: <color=orange>{value}%</color>");
        private static readonly GcoTemplate EffectDurationLine = new GcoTemplate("Effect Duration Multiplier: <color=orange>{value}x</color>");
        private static readonly GcoTemplate EffectDamageLine = new GcoTemplate("Effect Damage Multiplier: <color=orange>{value}x</color>");
        private static readonly GcoTemplate StatusBuildUpLine = new GcoTemplate("Build-up per hit: <color=orange>{value}</color>");
        private static readonly GcoTemplate StatusBuildUpOnLine = new GcoTemplate("Build-up on {condition}: <color=orange>{value}</color>");
        /// <summary>
        /// Four condition names aligned with LegacyEffectChanceKeys and PvpEffectTwinTargets:
        /// unconditional, wet, staggered, unaware.
        /// </summary>
        private static readonly string[] EffectConditionNames = { "Unconditional", "On Wet", "On Staggered", "On Unaware" };
        /// <summary>
        /// Three effect rows, in the same order as the kinds above.
        /// </summary>
        private static readonly string[] EffectRowNames = { "Immobilized", "Lightning", "Other Effects" };
        private static readonly string[] LegacyEffectChanceKeys = { "UnconditionalEffectChances", "EffectChancesOnWet", "EffectChancesOnStaggered", "EffectChancesOnUnaware" };
        private static readonly string[] PvpEffectTwinTargets = { "unconditional", "on wet targets", "on staggered targets", "on unaware targets" };
        /// <summary>
        /// Proc keys as stable hashes.
        /// </summary>
        private static readonly int WeaponProcZdoKey = "GCO.WeaponProc.v1".GetStableHashCode();
        private static readonly int WeaponProcDurationZdoKey = "GCO.WeaponProc.Duration".GetStableHashCode();
        private static readonly int WeaponProcDamageZdoKey = "GCO.WeaponProc.Damage".GetStableHashCode();
        /// <summary>
        /// Effect configs per category.
        /// </summary>
        private static readonly Dictionary<WeaponCategory, WeaponEffectConfig> WeaponEffectConfigs = new Dictionary<WeaponCategory, WeaponEffectConfig>();
        /// <summary>
        /// Effect sources and baselines, held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<object, WeaponEffectSource> WeaponEffectSources = new ConditionalWeakTable<object, WeaponEffectSource>();
        private static readonly ConditionalWeakTable<HitData, WeaponEffectSource> WeaponEffectHits = new ConditionalWeakTable<HitData, WeaponEffectSource>();
        private static readonly ConditionalWeakTable<HitData, ProcessedHitMarker> WeaponProcDamageApplied = new ConditionalWeakTable<HitData, ProcessedHitMarker>();
        private static readonly ConditionalWeakTable<StatusEffect, WeaponEffectBaseline> WeaponEffectBaselines = new ConditionalWeakTable<StatusEffect, WeaponEffectBaseline>();
        /// <summary>
        /// Stable hash of "Shovel".
        /// </summary>
        private static readonly int BuiltinExcludedWeaponHash = "Shovel".GetStableHashCode();
        /// <summary>
        /// Profile origins held weakly, and a stable hash key.
        /// </summary>
        private static readonly ConditionalWeakTable<object, WeaponProfileOrigin> WeaponProfileOrigins = new ConditionalWeakTable<object, WeaponProfileOrigin>();
        private static readonly int WeaponProfileOriginZdoKey = "GCO.WeaponProfile.Origin".GetStableHashCode();
        /// <summary>
        /// Weapon refs on Projectile, Aoe and SpawnAbility.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> ProfileProjectileWeaponRef = NativeMemberLookup.FieldRef<Projectile, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Aoe, ItemDrop.ItemData> ProfileAoeWeaponRef = NativeMemberLookup.FieldRef<Aoe, ItemDrop.ItemData>("m_itemData");
        private static readonly AccessTools.FieldRef<SpawnAbility, ItemDrop.ItemData> ProfileSpawnWeaponRef = NativeMemberLookup.FieldRef<SpawnAbility, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// YAML status templates.
        /// </summary>
        private static readonly GcoTemplate GeneratedManual = new GcoTemplate("GCO YAML generated: {category}, manual override");
        private static readonly GcoTemplate GeneratedAuto = new GcoTemplate("GCO YAML generated: {category}, auto-detected");
        private static readonly GcoTemplate HudYaml = new GcoTemplate("GCO YAML: {message}");
        private static readonly GcoTemplate ModdedWritten = new GcoTemplate("{written} modded weapon profile(s) written, {kept} already had one");
        private static readonly GcoTemplate ModdedFailed = new GcoTemplate(", {failed} failed");
        private static readonly GcoTemplate ModdedIgnored = new GcoTemplate("; {count} left to Valheim until categorized");
        private static readonly GcoTemplate ModdedFolderUnreadable = new GcoTemplate("the profile folder could not be read: {error}");
        /// <summary>
        /// Blocked-install texts: one names the holding weapon, the other does not.
        /// </summary>
        private static readonly GcoTemplate BlockedByOther = new GcoTemplate("{name} holds {weapon}, so {prefab}'s default was not installed");
        private static readonly GcoTemplate BlockedByUnknown = new GcoTemplate("{name} holds another weapon, so {prefab}'s default was not installed");
        private static readonly GcoTemplate TargetUnreadable = new GcoTemplate("{file} could not be read");
        private static readonly GcoTemplate TargetWriteFailed = new GcoTemplate("{file}: {error}");
        private static readonly GcoTemplate AlsoHoldsTarget = new GcoTemplate("{file} also holds {weapon}; GCO loads {target} and skips it, so it is left as it is.");
        private static readonly GcoTemplate UnknownUnreadable = new GcoTemplate("{file} could not be read, so GCO cannot tell which weapon it holds and leaves it as it is; if it holds a weapon that gets a new default file, GCO loads the new file instead of it.");
        private static readonly GcoTemplate UnknownInvalid = new GcoTemplate("{file} is not valid YAML, so GCO cannot tell which weapon it holds and leaves it as it is; if it holds a weapon that gets a new default file, GCO loads the new file instead of it.");
        private static readonly GcoTemplate NotInstalled = new GcoTemplate("Not installed: {items}.");
        private static readonly GcoTemplate UnsavedEdits = new GcoTemplate("Your unsaved edits to {file} stay in the YAML editor; saving them later replaces the installed default.");
        /// <summary>
        /// Install confirmation with overwrite, create and unchanged counts.
        /// </summary>
        private static readonly GcoTemplate InstallQuestion = new GcoTemplate("Install GCO's default weapon YAML?\n\n{overwrite} file(s) will be overwritten (each previous version is kept as the same name plus .bak, which GCO never loads), {create} created and {unchanged} left as they are (already the default). Other files in the YAML folder are not touched.");
        private static readonly GcoTemplate AllUpToDate = new GcoTemplate("All {count} default weapon profiles are already installed and up to date; nothing to install.");
        private static readonly GcoTemplate NothingToInstall = new GcoTemplate("Nothing to install: {count} default weapon profile(s) already up to date.");
        private static readonly GcoTemplate NothingWritten = new GcoTemplate("Install default YAML configs: nothing written; {count} default profile(s) already up to date.");
        private static readonly GcoTemplate Installed = new GcoTemplate("Installed GCO's default weapon YAML: overwrote {overwrite} (old versions kept as .bak), created {create}, {unchanged} already up to date.");
        private static readonly GcoTemplate KeptPrevious = new GcoTemplate("GCO could not read the YAML folder and kept the previous profiles: {reason}");
        /// <summary>
        /// Four reload messages for the plain, busy, skipped, and skipped-and-busy cases.
        /// </summary>
        private static readonly GcoTemplate Reloaded = new GcoTemplate("Reloaded {count} profile(s).");
        private static readonly GcoTemplate ReloadedBusy = new GcoTemplate("Reloaded {count} profile(s); a file was busy, retrying.");
        private static readonly GcoTemplate ReloadedFiles = new GcoTemplate("Reloaded {count} profile(s); skipped {others} file(s) (gco_yaml_list shows why).");
        private static readonly GcoTemplate ReloadedFilesBusy = new GcoTemplate("Reloaded {count} profile(s); skipped {others} file(s) (gco_yaml_list shows why); a file was busy, retrying.");
        /// <summary>
        /// Short install summary with an optional failure tail.
        /// </summary>
        private static readonly GcoTemplate BriefInstalled = new GcoTemplate("default YAML installed: {overwritten} overwritten, {created} created");
        private static readonly GcoTemplate BriefNotInstalled = new GcoTemplate("; {count} default(s) could not be installed (see LogOutput.log)");
        private static readonly GcoTemplate FolderUnreadableNothing = new GcoTemplate("Install default YAML configs: the YAML folder could not be read, so nothing was written: {error}");
        private static readonly GcoTemplate FolderUnreadable = new GcoTemplate("Install default YAML configs: the YAML folder could not be read: {error}");
        /// <summary>
        /// Profile header keys; the last key contains spaces.
        /// </summary>
        private static readonly string[] WeaponProfileHeaderKeys = { "schemaVersion", "prefab", "enabled", "categoryOverride", "Let GCO ignore this weapon" };
        /// <summary>
        /// Profile block keys.
        /// </summary>
        private static readonly string[] WeaponProfileBlockKeys = { "gco", "native", "chains", "physicalDamageType", "elementalDamageType" };
        /// <summary>
        /// Native groups, chain names, chain keys and step keys.
        /// </summary>
        private static readonly string[] WeaponProfileNativeGroups = { "shared", "primary", "secondary" };
        private static readonly string[] WeaponProfileChainNames = { "primary", "secondary" };
        private static readonly string[] WeaponProfileChainKeys = { "enabled", "resetSeconds" };
        private static readonly string[] WeaponProfileStepKeys = { "templatePrefab", "templateAttack", "templateChainStep" };
        /// <summary>
        /// Anim event and secondary refs.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, CharacterAnimEvent> ProfileAttackAnimEventRef = NativeMemberLookup.FieldRef<Attack, CharacterAnimEvent>("m_animEvent");
        private static readonly AccessTools.FieldRef<Player, float> ProfileQueuedSecondaryRef = NativeMemberLookup.FieldRef<Player, float>("m_queuedSecondAttackTimer");
        private static readonly AccessTools.FieldRef<Character, bool> ProfileSecondaryHoldRef = NativeMemberLookup.FieldRef<Character, bool>("m_secondaryAttackHold");
        /// <summary>
        /// Local and synced profiles, each with its raw YAML, by name ignoring case.
        /// </summary>
        private static readonly Dictionary<string, WeaponProfileDefinition> LocalWeaponProfiles = new Dictionary<string, WeaponProfileDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> LocalWeaponProfileRawYaml = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, WeaponProfileDefinition> SyncedWeaponProfiles = new Dictionary<string, WeaponProfileDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> SyncedWeaponProfileRawYaml = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Validation errors by name, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> WeaponProfileValidationErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Chain states and pending attacks list only CharacterGone.
        /// </summary>
        private static readonly CharacterStateTable<Character, WeaponProfileChainState> WeaponProfileChainStates = new CharacterStateTable<Character, WeaponProfileChainState>(StateReset.CharacterGone, null, StateReset.None);
        private static readonly CharacterStateSet<Character> WeaponProfileAttackSwapActiveCharacters = new CharacterStateSet<Character>(StateReset.CharacterGone);
        private static readonly CharacterStateTable<Character, PendingWeaponProfileAttack> PendingWeaponProfileAttacks = new CharacterStateTable<Character, PendingWeaponProfileAttack>(StateReset.CharacterGone, null, StateReset.None);
        /// <summary>
        /// Attack runtime and vanilla ray fields, held weakly per object.
        /// </summary>
        private static ConditionalWeakTable<object, WeaponProfileAttackRuntime> WeaponProfileAttackRuntimes = new ConditionalWeakTable<object, WeaponProfileAttackRuntime>();
        private static ConditionalWeakTable<object, Dictionary<string, object>> WeaponProfileVanillaRayFieldsByAttack = new ConditionalWeakTable<object, Dictionary<string, object>>();
        /// <summary>
        /// Override state per native field key.
        /// </summary>
        private static readonly Dictionary<NativeFieldKey, NativeFieldOverrideState> WeaponProfileNativeOverrideStates = new Dictionary<NativeFieldKey, NativeFieldOverrideState>();
        /// <summary>
        /// A long and a DateTime per file name, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, (long, DateTime)> WeaponProfileFileStamps = new Dictionary<string, (long, DateTime)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Warning texts held once each, with ordinal comparison.
        /// </summary>
        private static readonly HashSet<string> WeaponProfileInstallWarnings = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> LegacyYamlValueWarnings = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts as "not loaded".
        /// </summary>
        private static string WeaponProfileLastReload = "not loaded";
        /// <summary>
        /// Three rows of (file name, prefab, flag); every file name ends in -v1.txt.
        /// </summary>
        private static readonly (string, string, bool)[] DefaultWeaponProfileBatches =
        {
            ("defaults-installed-v1.txt", string.Empty, false),
            ("defaults-installed-swordgold-v1.txt", "SwordGold", false),
            ("defaults-installed-atgeir-v1.txt", "Atgeir", true),
        };
        /// <summary>
        /// Native field names grouped by kind.
        /// </summary>
        private static readonly string[] CompactSharedNativeFields = { "m_skillType", "m_damages", "m_attackForce", "m_backstabBonus", "m_blockPower", "m_timedBlockBonus", "m_movementModifier", "m_attackStaminaModifier", "m_eitrRegenModifier", "m_ammoType", "m_useDurability", "m_maxDurability", "m_durabilityPerLevel", "m_useDurabilityDrain" };
        private static readonly string[] CompactAttackCoreFields = { "m_attackType", "m_attackAnimation", "m_attackChainLevels", "m_attackStamina", "m_attackEitr", "m_speedFactor", "m_speedFactorRotation", "m_attackStartNoise", "m_attackHitNoise", "m_damageMultiplier", "m_forceMultiplier", "m_staggerMultiplier", "m_recoilPushback", "m_attackOriginJoint", "m_attackRange", "m_attackHeight", "m_attackHeightChar1", "m_attackHeightChar2", "m_attackOffset", "m_attackAngle", "m_attackRayWidth", "m_attackRayWidthCharExtra", "m_lowerDamagePerHit", "m_hitThroughWalls", "m_multiHit", "m_lastChainDamageMultiplier", "m_raiseSkillAmount" };
        private static readonly string[] CompactAttackProjectileFields = { "m_attackProjectile", "m_projectileVel", "m_projectileVelMin", "m_randomVelocity", "m_projectileAccuracy", "m_projectileAccuracyMin", "m_circularProjectileLaunch", "m_distributeProjectilesAroundCircle", "m_skillAccuracy", "m_useCharacterFacing", "m_useCharacterFacingYAim", "m_launchAngle", "m_projectiles", "m_projectileBursts", "m_burstInterval", "m_destroyPreviousProjectile", "m_perBurstResourceUsage" };
        private static readonly string[] CompactAttackSpawnFields = { "m_spawnOnTrigger", "m_spawnOnHit", "m_spawnOnHitChance" };
        private static readonly string[] CompactAttackReloadDrawFields = { "m_requiresReload", "m_reloadAnimation", "m_reloadTime", "m_reloadStaminaDrain", "m_reloadEitrDrain", "m_bowDraw", "m_drawDurationMin", "m_drawStaminaDrain", "m_drawEitrDrain", "m_drawAnimationState" };
        /// <summary>
        /// Characters with a meaning in YAML: ':' separates a key from its value, '#' starts a
        /// comment, and quote marks open quoted scalars. Text holding any of them needs quoting to
        /// round-trip.
        /// </summary>
        private static readonly char[] YamlSpecialChars = { ':', '#', '"', '\'' };
        /// <summary>
        /// Built at type initialization from YamlWeaponCategory. Enum.GetValues returns values
        /// sorted by unsigned magnitude; value 0 is skipped, and each other value n becomes
        /// WeaponCategory n−1, boxed as object. For example, a YamlWeaponCategory of 1 gives
        /// WeaponCategory 0, and 3 gives 2, so the two enums must keep that offset of one.
        /// </summary>
        private static readonly object[] YamlEditorCategories = Enum.GetValues(typeof(YamlWeaponCategory))
            .Cast<YamlWeaponCategory>()
            .Where(category => (int)category != 0)
            .Select(category => (object)(WeaponCategory)((int)category - 1))
            .ToArray();
        /// <summary>
        /// Four native section titles.
        /// </summary>
        private static readonly string[] YamlEditorNativeTitles = { "item data", "primary attack", "secondary attack", "secondary attack (unused)" };
        /// <summary>
        /// Help text for native fields.
        /// </summary>
        private static readonly GcoTemplate NativeHelp = new GcoTemplate("A field of the weapon's own {title}: an absolute value that replaces the prefab's while the profile is active; GCO's category multipliers still apply on top. Inherit (null) keeps the prefab's value.");
        /// <summary>
        /// Texts for opening a file outside the game.
        /// </summary>
        private static readonly GcoTemplate OnlyYamlInFolder = new GcoTemplate("only an existing .yml or .yaml file directly in {folder} opens outside the game");
        private static readonly GcoTemplate ExternalOpened = new GcoTemplate("Sent {file} to your system's text editor. Save it there, then return to the game: GCO reads files changed outside the game when the game regains focus. If no editor opened, open the file yourself: {path}");
        private static readonly GcoTemplate ExternalFailed = new GcoTemplate("Could not open {file} in a text editor: {error}. Open it yourself: {path}");
        /// <summary>
        /// Type hint text with {type}.
        /// </summary>
        private static readonly GcoTemplate ExpectedType = new GcoTemplate("expected {type}");
    }
}
