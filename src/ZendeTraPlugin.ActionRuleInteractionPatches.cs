/*
 * Harmony patches that keep a player to one action at a time, plus helper types for attacks,
 * configuration and the settings menu's reticle preview. Food used during a committed action or
 * post-jump air time is either stored in shared static fields or dropped. Item use on
 * interactables, interaction, and Guardian Power are refused while a conflicting action is
 * committed or pending. Hits of attacks a stagger stopped are skipped, and blocking is turned off
 * in the air after a jump. For ammo, a UseAmmo prefix marks the attacking Attack in
 * CurrentAmmoConsumptionAttack and a finalizer restores it, so a RemoveItem prefix can keep the
 * ammo while that mark is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    private static partial class ActionRulePatches
    {
        // UseItem is shared by the number keys, mouse wheel, quickslots and click.
        [HarmonyPriority(Priority.First)]
        public static bool UseItemPrefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Returning true lets the original UseItem run, so the bypass flag, an item without
            // shared data, or a humanoid with no action-rule state all fall back to vanilla
            // behaviour.
            if (_actionRuleBypass || item?.m_shared == null || !TryGetActionRuleState(__instance, out var player, out _, out var actionState)) return true;

            // Past the early return below, a consumable never reaches the original method: it is
            // stored or dropped, and both paths end in return false.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                // A jump does not commit an action, but the player is still in the air.
                if (actionState.Kind == CommittedAction.None && !actionState.InAirAfterJump) return true;

                // Stored only while the eat input is open; a buffer of zero drops it.
                bool store = (actionState.Kind == CommittedAction.None || IsActionInputOpen(in actionState, ActionClass.Eat))
                    && (ItemUseBufferSeconds?.Value ?? DefaultStoredActionBufferSeconds()) != 0f;
                // Kind None only gets this far while in the air after a jump, so air-time food is
                // always a candidate; during a committed action it needs the eat input window
                // open. A null buffer setting uses the default, and exactly 0 drops it. Example:
                // during an Attack with the eat window closed, store is false, nothing is saved
                // and the item is not eaten.
                if (store)
                {
                    // These four fields overwrite any earlier stored eat, so only the most recent
                    // one is kept.
                    _storedEatInventory = inventory;
                    _storedEatItem = item;
                    _storedEatFromGui = fromInventoryGui;
                    // Time.time stamps when the eat was stored.
                    _inputStoredItemAt = Time.time;
                }

                // The message names the jump when Kind is None, since that is the only way None
                // reaches here.
                if (ShouldLogDebug("Movement", store ? "action-stored" : "action-dropped", 0.5f))
                    WriteDebugEvent("Movement", $"{SafeName(player)}: {item.m_shared.m_name} {(store ? "stored" : "dropped")} during a {(actionState.Kind == CommittedAction.None ? "jump" : actionState.Kind.ToString())} (One action at a time).");
                // False skips the original UseItem, whether the item was stored or dropped.
                return false;
            }

            // Equipping, inventory clicks and idle or interacting players go through.
            if (item.IsEquipable() | fromInventoryGui || actionState.Kind == CommittedAction.None || actionState.Kind == CommittedAction.Interact)
                return true;

            // Using an item on an interactable object is refused during another action.
            var hoverObject = player.GetHoverObject();
            // Only a hover object with an Interactable on itself or a parent is refused. No hover
            // target, or a plain object, lets the item use go ahead even mid-action.
            if (hoverObject == null || hoverObject.GetComponentInParent<Interactable>() == null) return true;

            // Reaching here means the kind is neither None nor Interact and the item is not
            // equipable or used from the inventory screen.
            if (ShouldLogDebug("Movement", "action-refused", 0.5f))
                WriteDebugEvent("Movement", $"{SafeName(player)}: using {item.m_shared.m_name} on an object refused during a {actionState.Kind} (One action at a time).");
            // False skips the original UseItem, so the item is not used on the object.
            return false;
        }

        // Interaction is refused during an attack, a stagger or an eat.
        [HarmonyPriority(Priority.First)]
        public static bool InteractPrefix(Player __instance)
        {
            // Without action-rule state, interaction keeps vanilla behaviour.
            if (!TryGetActionRuleState(__instance, out var player, out _, out var actionState)) return true;

            // Only these three kinds refuse; None, Interact and every other kind let the
            // interaction through.
            if (actionState.Kind != CommittedAction.Attack && actionState.Kind != CommittedAction.Stagger && actionState.Kind != CommittedAction.Eat) return true;

            // The log is keyed the same as item-use refusals, so both share one "action-refused"
            // entry.
            if (ShouldLogDebug("Movement", "action-refused", 0.5f))
                WriteDebugEvent("Movement", $"{SafeName(player)}: interaction refused during a {actionState.Kind} (One action at a time).");
            // False skips the original Interact call.
            return false;
        }

        // Skips the hits of attacks that were already stopped.
        [HarmonyPriority(Priority.First)]
        public static bool OnAttackTriggerPrefix(Humanoid __instance)
        {
            // Skipping is only done while GcoRunning is set; a null humanoid is left to the
            // original method.
            if (!GcoRunning || __instance == null) return true;
            // With no current attack there is no hit to judge, so the original trigger runs.
            var attack = HumanoidCurrentAttackRef(__instance);
            if (attack == null) return true;

            // Other characters: only a hit of the attack their stagger stopped is skipped.
            if ((object)__instance != Player.m_localPlayer)
            {
                // Other players always pass. A creature's hit is skipped only when its stagger
                // record points to this same Attack object, so a newer attack after the stagger
                // still lands.
                if (__instance is Player || !CreatureStaggerRecords.TryGetValue(__instance, out var staggerRecord)
                    || staggerRecord.StaggerStoppedAttack != attack) return true;
                if (ShouldLogDebug("Movement", "ghost-hit-skipped", 0.5f))
                    WriteDebugEvent("Movement", $"{SafeName(__instance)}: hit of an attack its stagger stopped skipped.");
                return false;
            }

            // The animator is read so a stagger trigger already set but not yet played also counts
            // as a stagger.
            var animator = GetActionAnimator(__instance);
            // A stagger that lands or is about to land stops the attack, so its
            // later hits are ghosts.
            if (attack == _staggerStoppedAttack || _ownStaggerLandingDepth > 0 || __instance.IsStaggering()
                || IsTriggerPending(animator, StaggerTriggerHash))
            {
                // This ghost-hit check runs before ActionRulesInForce, so own-stagger skipping
                // applies even when the action rules are off.
                if (ShouldLogDebug("Movement", "ghost-hit-skipped", 0.5f))
                    WriteDebugEvent("Movement", $"{SafeName(__instance)}: hit of an attack the stagger stopped skipped.");
                // False skips the original trigger, so the stopped attack deals no damage.
                return false;
            }

            // The finished, dodge and emote checks below apply only where the action rules are in
            // force.
            if (!ActionRulesInForce(__instance)) return true;

            // A finished attack, a dodge or an emote drops the hit.
            if (attack.IsDone() || __instance.InDodge() || __instance.InEmote())
            {
                // A finished attack, a dodge or an emote in progress all end in this same skip.
                if (ShouldLogDebug("Movement", "ghost-hit-skipped", 0.5f))
                    WriteDebugEvent("Movement", $"{SafeName(__instance)}: hit of a stopped attack skipped (One action at a time).");
                return false;
            }

            // Only the local player gets past the branch above, so the cast to Player holds.
            EnsureActionRulePlayer((Player)__instance);

            // _w1Attack is set to the attack whose hit is about to run through the original
            // method.
            _w1Attack = attack;
            return true;
        }

        // No blocking in the air after a jump; a fishing rod still reels.
        public static void IsBlockingPostfix(Humanoid __instance, ref bool __result)
        {
            // Only a true result for the local player is narrowed; every other case keeps the
            // original value.
            if (!__result || (object)__instance != Player.m_localPlayer || !ActionRulesAvailable) return;
            var player = (Player)__instance;
            // Blocking is removed only while the player is airborne after a jump and the rules are
            // in force.
            if (!PlayerInAirAfterJump(player) || !ActionRulesInForce(player)) return;

            var currentWeapon = __instance.GetCurrentWeapon();
            // A fishing rod keeps its blocking result so reeling still works; no weapon, or any
            // other weapon, reads as not blocking.
            if (currentWeapon == null || currentWeapon.m_shared?.m_animationState != ItemDrop.ItemData.AnimationState.FishingRod)
                __result = false;
        }

        // Guardian Power waits while another action is starting.
        [HarmonyPriority(Priority.First)]
        public static bool StartGuardianPowerPrefix(Player __instance, ref bool __result)
        {
            // Where the rules are not in force, Guardian Power starts as usual.
            if (!ActionRulesInForce(__instance)) return true;

            var animator = GetActionAnimator(__instance);
            // Any pending attack, or a stagger, dodge, jump, eat or interact trigger still waiting
            // in the animator, holds the power back; with none pending the original runs.
            if (!IsAttackPending(__instance) && !IsTriggerPending(animator, StaggerTriggerHash)
                && !IsTriggerPending(animator, DodgeHash) && !IsTriggerPending(animator, JumpTriggerHash)
                && !IsTriggerPending(animator, EatHash) && !IsTriggerPending(animator, InteractTriggerHash))
                return true;

            // Setting __result to false reports to the caller that the power did not start, since
            // the original is skipped.
            __result = false;
            if (ShouldLogDebug("Movement", "action-refused", 0.5f))
                WriteDebugEvent("Movement", $"{SafeName(__instance)}: Guardian Power refused while another action starts (One action at a time).");
            // Nothing stores this refusal, so the power must be triggered again once the other
            // action has begun.
            return false;
        }

        // Starting an emote wipes the stored actions.
        public static void StartEmotePostfix(Player __instance, bool __result)
        {
            // Only an emote that really started (__result true) wipes the buffers.
            if (__result && ActionRulesInForce(__instance))
            {
                // The action-rule player is set up before its buffers are wiped.
                EnsureActionRulePlayer(__instance);
                // "emote" is passed as the reason for the wipe.
                WipeActionBuffers(__instance, "emote");
            }
        }

        /// <summary>
        /// Each call adds one, counting how often the empty stamina bar flashed.
        /// </summary>
        public static void StaminaBarEmptyFlashPostfix() => _staminaFlashCount++;
    }

    // Sets the attack whose ammo is being consumed and restores the previous one afterwards.
    private readonly struct AmmoConsumptionScope
    {
        /// <summary>
        /// Saves the mark that was set before this scope, so nested UseAmmo calls restore the outer
        /// attack.
        /// </summary>
        private readonly Attack _previous;
        /// <summary>
        /// A default-constructed scope has _entered false, so Restore on it changes nothing.
        /// </summary>
        private readonly bool _entered;

        /// <summary>
        /// Entering saves the current mark, then sets the given attack as the one spending ammo.
        /// </summary>
        public AmmoConsumptionScope(Attack attack)
        {
            _previous = CurrentAmmoConsumptionAttack;
            _entered = true;
            CurrentAmmoConsumptionAttack = attack;
        }

        /// <summary>
        /// Puts back the saved attack; the finalizer calls it even when UseAmmo throws.
        /// </summary>
        public void Restore()
        {
            if (_entered) CurrentAmmoConsumptionAttack = _previous;
        }
    }

    /// <summary>
    /// UseAmmo marks the attack spending ammo, and RemoveItem keeps that ammo when the attack's
    /// player consumes nothing (No consumption or Cheat Fest). Without the UseAmmo hook no attack
    /// is marked, so the RemoveItem hook stays inert.
    /// </summary>
    private void PatchAmmoConsumption()
    {
        // UseAmmo takes its ItemData by reference, so MakeByRefType is needed to match that exact
        // signature. A finalizer is used because it runs on both normal return and exception.
        PatchExactMethod(typeof(Attack), "UseAmmo", new[] { typeof(ItemDrop.ItemData).MakeByRefType() },
            prefix: nameof(AmmoConsumptionPatches.UseAmmoPrefix), finalizer: nameof(AmmoConsumptionPatches.UseAmmoFinalizer),
            statePatchType: typeof(AmmoConsumptionPatches));
        // Only the RemoveItem(ItemData, int) overload is patched; it needs no finalizer because it
        // reads the mark and never sets it.
        PatchExactMethod(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData), typeof(int) },
            prefix: nameof(AmmoConsumptionPatches.RemoveItemPrefix), statePatchType: typeof(AmmoConsumptionPatches));
    }

    /// <summary>
    /// Casting with "as" gives null for an attacker that is not a Player.
    /// </summary>
    private static bool ShouldPreserveAttackAmmo(Attack attack)
    {
        return IsNoConsumptionActiveForPlayer(AttackCharacterRef(attack) as Player);
    }

    private static class AmmoConsumptionPatches
    {
        /// <summary>
        /// The scope goes to the finalizer through Harmony's __state.
        /// </summary>
        public static void UseAmmoPrefix(Attack __instance, out AmmoConsumptionScope __state)
        {
            __state = new AmmoConsumptionScope(__instance);
        }

        /// <summary>
        /// The exception, or null, is returned unchanged, so a failure in UseAmmo still reaches its
        /// caller after the mark is restored.
        /// </summary>
        public static Exception? UseAmmoFinalizer(Exception? __exception, AmmoConsumptionScope __state)
        {
            __state.Restore();
            return __exception;
        }

        public static bool RemoveItemPrefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            // Outside UseAmmo no attack is marked, so ordinary removals such as crafting or
            // dropping are not touched.
            var attack = CurrentAmmoConsumptionAttack;
            // A zero or negative amount, or an item without shared data, goes to the original
            // removal.
            if (attack == null || amount <= 0 || item?.m_shared == null) return true;
            // Every condition below must pass, or the ammo is removed as usual.
            var weapon = attack.GetWeapon();
            // Fail toward vanilla consumption when no GCO preservation setting allows this inventory.
            if (weapon?.m_shared == null || string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType)
                || item.m_shared.m_ammoType != weapon.m_shared.m_ammoType || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                || AttackCharacterRef(attack) is not Player attackPlayer || __instance != attackPlayer.GetInventory()
                || !ShouldPreserveAttackAmmo(attack)) return true;
            // Reporting success while skipping the original leaves the stack unchanged. Example: a
            // bow firing an arrow whose ammo type matches, from the attacker's own inventory with
            // preservation on, keeps the arrow count as it was.
            __result = true;
            return false;
        }
    }

    private sealed class AttackEffectChanceConfig
    {
        /// <summary>
        /// Eight slots each for PvE and PvP; an entry stays null until it is assigned.
        /// </summary>
        public readonly ConfigEntry<float>[] Pve = new ConfigEntry<float>[8];
        public readonly ConfigEntry<float>[] Pvp = new ConfigEntry<float>[8];
    }

    private sealed class AttackClipHitEvents
    {
        /// <summary>
        /// Counts the clip's events named "Hit" or "OnAttackTrigger". Example: two "Hit" events and
        /// one other event give 2.
        /// </summary>
        public readonly int Count;

        public AttackClipHitEvents(AnimationClip clip)
        {
            foreach (var clipEvent in clip.events)
            {
                if (clipEvent.functionName == "Hit" || clipEvent.functionName == "OnAttackTrigger")
                    Count++;
            }
        }
    }

    /// <summary>
    /// Per-attack state. A nullable field stays null until its value is decided. The two
    /// multipliers start at a neutral 1, and HitboxMovementUntilFixedTime starts at negative
    /// infinity, earlier than any time.
    /// </summary>
    private sealed class AttackRuntimeData
    {
        public Character Owner;
        public Character LungeStopTarget;
        public ItemDrop.ItemData Weapon;
        public WeaponCategory? Category;
        public AttackRole? Role;
        public bool? StartedAirborne;
        public int? RunningForcedChainLevel;
        public int? JumpForcedChainLevel;
        public int? RollForcedChainLevel;
        public float? BlockCancelAnimationSpeed;
        public float? SdwSecondaryMovementBaseline;
        public Dictionary<string, object> SdwPrimaryRayFields;
        /// <summary>
        /// Compared with CompletedHitEvents below, which counts hit events as they occur.
        /// </summary>
        public int ExpectedHitEvents;
        public int CompletedHitEvents;
        public SwingStaminaPayment SwingStamina;
        public float? BaseStaminaOriginal;
        public bool StartStateSeen;
        public int StartStateHash;
        public float StartStateTime;
        public BalancedWindow Balanced;
        public int BalancedStateHash;
        public float BalancedClipLength;
        public float BalancedArmorClipTime;
        public float BalancedPendingTime;
        public float BalancedStartPercent;
        public WeaponCategory BalancedCategory;
        public AttackRole BalancedRole;
        public AttackRuntimeFlags Flags;
        /// <summary>
        /// Kept so this record's own node can be found again in its owner's linked list.
        /// </summary>
        public LinkedListNode<object> OwnerNode;
        public float RollDamageCompensation = 1f;
        public float StartEntrySpeed = 1f;
        public float HitboxMovementUntilFixedTime = float.NegativeInfinity;
    }

    /// <summary>
    /// One animation clip event: its function name, its time and a float value.
    /// </summary>
    private readonly struct ClipEventData
    {
        public readonly string Function;
        public readonly float Time;
        public readonly float Value;

        public ClipEventData(string function, float time, float value)
        {
            Function = function;
            Time = time;
            Value = value;
        }
    }

    private sealed class AttackClipTiming
    {
        /// <summary>
        /// SpeedTimes and SpeedValues are parallel arrays: index i pairs a time with its speed
        /// value.
        /// </summary>
        public readonly float[] TriggerTimes;
        public readonly float[] SpeedTimes;
        public readonly float[] SpeedValues;
        /// <summary>
        /// Counts the speed entries that come before the clip's first hit.
        /// </summary>
        public readonly int SpeedCountBeforeFirstHit;
        public string Name = string.Empty;

        public AttackClipTiming(float[] triggerTimes, float[] speedTimes, float[] speedValues, int speedCountBeforeFirstHit)
        {
            TriggerTimes = triggerTimes;
            SpeedTimes = speedTimes;
            SpeedValues = speedValues;
            SpeedCountBeforeFirstHit = speedCountBeforeFirstHit;
        }
    }

    /// <summary>
    /// Matches keys by object reference. RuntimeHelpers.GetHashCode ignores any GetHashCode
    /// override, so two equal but distinct objects stay separate keys.
    /// </summary>
    private sealed class BalancedClipIdentityComparer : IEqualityComparer<object>
    {
        public bool Equals(object x, object y) => x == y;

        public int GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
    }

    private readonly struct BaseLayerState
    {
        /// <summary>
        /// A snapshot of the animator's base layer: its current and next state, each with hash, tag
        /// and time, plus speed and whether it is in a transition.
        /// </summary>
        public readonly bool InTransition;
        public readonly int CurrentHash;
        public readonly int CurrentTag;
        public readonly int NextHash;
        public readonly int NextTag;
        public readonly float CurrentTime;
        public readonly float NextTime;
        public readonly float Speed;

        public BaseLayerState(bool inTransition, int currentHash, int currentTag, float currentTime, int nextHash, int nextTag, float nextTime, float speed)
        {
            InTransition = inTransition;
            CurrentHash = currentHash;
            CurrentTag = currentTag;
            CurrentTime = currentTime;
            NextHash = nextHash;
            NextTag = nextTag;
            NextTime = nextTime;
            Speed = speed;
        }
    }

    /// <summary>
    /// Blocker, cost and expiry are fixed when the state is created; only Consumed changes
    /// afterwards.
    /// </summary>
    private sealed class SoulsLikeBlockStaminaState
    {
        public readonly ItemDrop.ItemData Blocker;
        public readonly float StaminaCost;
        public readonly float ValidUntil;
        public bool Consumed;

        public SoulsLikeBlockStaminaState(ItemDrop.ItemData blocker, float staminaCost, float validUntil)
        {
            Blocker = blocker;
            StaminaCost = staminaCost;
            ValidUntil = validUntil;
        }
    }

    /// <summary>
    /// Besides the config entries it keeps a fixed recommended flat cost and whether the block item
    /// is a buckler.
    /// </summary>
    private sealed class BlockStaminaConfig
    {
        public readonly ConfigEntry<float> FlatCost;
        public readonly ConfigEntry<float> ParryRate;
        public readonly ConfigEntry<float> PvpParryRate;
        public readonly float RecommendedFlatCost;
        public readonly bool Buckler;

        public BlockStaminaConfig(ConfigEntry<float> flatCost, ConfigEntry<float> parryRate, ConfigEntry<float> pvpParryRate, float recommendedFlatCost, bool buckler)
        {
            FlatCost = flatCost;
            ParryRate = parryRate;
            PvpParryRate = pvpParryRate;
            RecommendedFlatCost = recommendedFlatCost;
            Buckler = buckler;
        }
    }

    /// <summary>
    /// A key, its config entry and a value text, grouped under named ConfigFileSection rows.
    /// </summary>
    private readonly struct ConfigFileRow
    {
        public readonly string Key;
        public readonly ConfigEntryBase Entry;
        public readonly string Value;

        public ConfigFileRow(string key, ConfigEntryBase entry, string value)
        {
            Key = key;
            Entry = entry;
            Value = value;
        }
    }

    private sealed class ConfigFileSection
    {
        public readonly string Name;
        public readonly List<ConfigFileRow> Rows = new List<ConfigFileRow>();

        public ConfigFileSection(string name)
        {
            Name = name;
        }
    }

    private sealed partial class ConfigMenuView
    {
        /// <summary>
        /// A fixed radius used for the preview's bow ring.
        /// </summary>
        private const float VanillaBowRingRadius = 75f;
        private const float PreviewCycleSeconds = 3f;
        private const string PreviewMarkerName = "GCO Preview Marker";
        private RectTransform _preview;
        private TextMeshProUGUI _previewCaption;
        private ReticleConfig _previewSettings;
        private bool _previewShown;
        private bool _previewLockOn;
        private bool _previewDirty;
        private float _previewRest;
        /// <summary>
        /// _rowsTop and _rowsBottom hold the rows scroll view's vertical offsets, so the preview
        /// can be aligned with it and the rows restored.
        /// </summary>
        private float _rowsTop;
        private float _rowsBottom;
        private readonly Func<string, bool> _glyphFilter;
        private bool _languageRebuildPending;
        private const int SearchLimit = 80;
        private static KeyCode[] _captureKeys;
        private static Dictionary<ConfigEntryBase, string> _searchIndex;
        private const string HoverPrompt = "Hover a setting to read its description. Click its name to keep the description while you scroll it.";
        private readonly ConfigMenuStyle _style;
        public readonly RectTransform Root;
        public readonly Transform CanvasRoot;
        private readonly RectTransform _canvasRect;
        private Vector2 _fittedCanvas;
        private bool _destroyed;
        private readonly RectTransform _tabViewport;
        private readonly RectTransform _tabContent;
        private readonly RectTransform _listContent;
        private readonly RectTransform _rowsContent;
        private readonly RectTransform _descriptionContent;
        private readonly RectTransform _modal;
        private readonly ScrollRect _listScroll;
        private readonly ScrollRect _rowsScroll;
        private readonly ScrollRect _descriptionScroll;
        private readonly TextMeshProUGUI _breadcrumb;
        private readonly TextMeshProUGUI _descriptionTopic;
        private readonly TextMeshProUGUI _description;
        private readonly TextMeshProUGUI _modalText;
        private readonly TextMeshProUGUI _modalYesLabel;
        private readonly TextMeshProUGUI _footerHint;
        private readonly TextMeshProUGUI _titleLabel;
        private readonly TextMeshProUGUI _betaLabel;
        private readonly TextMeshProUGUI _gooLabel;
        private readonly TextMeshProUGUI _vanillaLabel;
        private readonly TextMeshProUGUI _closeLabel;
        private readonly TextMeshProUGUI _pageRecommendedLabel;
        private readonly TextMeshProUGUI _pageVanillaLabel;
        private readonly TextMeshProUGUI _modalNoLabel;
        private readonly Button _pageRecommended;
        private readonly Button _pageVanilla;
        private readonly Button _tabLeft;
        private readonly Button _tabRight;
        private readonly Button _gooButton;
        private readonly Button _vanillaButton;
        private readonly Button _modalYes;
        private readonly Button _modalNo;
        private const float PageActionWidth = 260f;
        private const float SliderValueWidth = 72f;
        private const float MinimumCanvasWidth = 1700f;
        private const float MinimumCanvasHeight = 810f;
        private readonly TMP_InputField _search;
        private readonly Toggle _betaToggle;
        private ConfigMenuRow _choicesRow;
        private ConfigMenuHover _keptPointer;
        private Image _keptBand;
        private ConfigMenuHover _pointerRow;
        private GcoLayoutTab _tab;
        private GcoLayoutPage _page;
        private float _tabOffset;
        private ConfigMenuPvpFilter _pvpFilter;
        private ConfigMenuRow _capturing;
        private ConfigMenuRow _slidRow;
        private int _captureStartFrame;
        private Action _modalAction;
        /// <summary>
        /// Three flags read together; _nextPermissionCheck holds the time of their next check.
        /// </summary>
        private (bool, bool, bool) _permissions;
        private float _nextPermissionCheck;
        private Button _currentListButton;
        private GameObject _focusObject;
        private Selectable _focusSelectable;
        private ConfigMenuHover _focusHover;
        private Image _focusBand;
        private ConfigEntryBase _focusEntry;
        private YamlEditorField _focusYamlField;
        private bool _focusSearchDone;
        private const float FocusBandAlpha = 0.15f;
        private const float DescriptionStickSpeed = 640f;
        private const float StickDeadZone = 0.1f;
        /// <summary>
        /// Shown in the confirm box before every gameplay setting is reset; VanillaAllQuestion
        /// below is the vanilla counterpart.
        /// </summary>
        private const string RecommendedAllQuestion = "Set to recommended (All)?\n\nEvery gameplay setting gets its recommended value. Preferences are kept: keybinds and controller bindings, debug and cheat options, and visual settings such as the crosshair, lock-on visuals, HUD bars and weapon particles. The game may pause for a moment while thousands of settings update.";
        private const string VanillaAllQuestion = "Set to vanilla (All)?\n\nEvery gameplay setting gets its vanilla value. Preferences are kept: keybinds and controller bindings, debug and cheat options, and visual settings such as the crosshair, lock-on visuals, HUD bars and weapon particles. The game may pause for a moment while thousands of settings update.";
        private const string KeyCapturePrompt = "Press the new key or button. Escape or left click cancels; Delete clears the binding.";
        private const float ReadingBoost = 2.5f;
        private const string YamlEditorListId = "yaml-editor";
        private Button _yamlExternal;
        private Button _yamlView;
        private Button _yamlRevert;
        private Button _yamlSave;
        private TextMeshProUGUI _yamlViewLabel;
        private TextMeshProUGUI _yamlExternalLabel;
        private TextMeshProUGUI _yamlRevertLabel;
        private TextMeshProUGUI _yamlSaveLabel;
        private RectTransform _yamlTextRoot;
        private YamlTextInput _yamlText;
        private YamlEditorRow _yamlChoicesRow;
        private List<YamlEditorGroup> _yamlGroups;
        private bool _yamlListDirty;
        private bool _yamlKeepScroll;
        private string _yamlShownSkip;
        private bool _yamlFollowPending;
        private const string YamlTextHelp = "Two-space indentation; tabs are not allowed. Save checks the text first and leaves the file unchanged when GCO would skip it. Rows view needs text without errors.";
        private const string ChangedOnDisk = "The file changed on disk after you opened it; saving replaces that version.";
        private const string YamlOffProfile = "Use YAML profiles is Off, so the profile stays inactive until it is On.";
        private const string ServerYamlInEffect = "The server's YAML stays in effect while you are connected; this file applies when you play without its sync.";

        // The preview panel: a caption above a night and a sky backdrop, each with a stage for the reticle.
        private void BuildPreviewChrome(RectTransform page)
        {
            // The rows view's offsets are read before the preview changes them, so UpdatePreview
            // can reuse the original top and bottom.
            var rowsRect = (RectTransform)_rowsScroll.transform;
            _rowsBottom = rowsRect.offsetMin.y;
            _rowsTop = rowsRect.offsetMax.y;
            _preview = NewRect("Preview", page);
            var brackets = AddBrackets(_preview);
            // The brackets ignore raycasts so the frame does not catch clicks on the page behind
            // it.
            brackets.raycastTarget = false;
            var inset = FrameInset(brackets);
            var captionStyle = _style.Body.OnPanel(LabelScaled(15f) + ReadingBoost, null);
            // Room for two lines at 1.25 times the font size, rounded up per line. Example: size
            // 20 gives ceil(25) × 2 = 50.
            float captionHeight = (float)Math.Ceiling(captionStyle.Size * 1.25f) * 2f;
            _previewCaption = AddText(_preview, "Caption", string.Empty, captionStyle, TextAlignmentOptions.Top);
            Anchor(_previewCaption.rectTransform, 0f, 1f, 1f, 1f, 8f + inset.x, -8f - inset.w - captionHeight, -8f - inset.z, -8f - inset.w);
            _previewCaption.textWrappingMode = TextWrappingModes.Normal;
            ShrinkToFit(_previewCaption);

            var backgrounds = NewRect("Backgrounds", _preview);
            // The backdrops fill the frame under the caption, with 12 units between them instead
            // of 8.
            Anchor(backgrounds, 0f, 0f, 1f, 1f, 8f + inset.x, 8f + inset.y, -8f - inset.z, -12f - inset.w - captionHeight);
            // i = 0 builds the night half at the top, i = 1 the sky half at the bottom. Their
            // inner edges are each pulled in by 2, leaving a gap between them.
            for (int i = 0; i < 2; i++)
            {
                bool night = i == 0;
                var half = NewRect(night ? "Night" : "Sky", backgrounds);
                Anchor(half, 0f, night ? 0.5f : 0f, 1f, night ? 1f : 0.5f, 0f, night ? 2f : 0f, 0f, night ? 0f : -2f);
                var backdrop = half.gameObject.AddComponent<Image>();
                backdrop.color = night ? PreviewNight : PreviewSky;
                backdrop.raycastTarget = false;
                // The mask clips the reticle images to their own half.
                half.gameObject.AddComponent<RectMask2D>();

                var stage = NewRect("Stage", half);
                // A zero-size stage pinned at the centre gives the reticle images a shared centre
                // point.
                stage.anchorMin = stage.anchorMax = stage.pivot = new Vector2(0.5f, 0.5f);
                stage.sizeDelta = Vector2.zero;
                _previewStages[i] = stage;
                _previewRings[i] = AddPreviewImage(stage, "Bow ring");
                _previewRings[i].color = PreviewRingColor;
                _previewVanilla[i] = AddPreviewImage(stage, "Valheim crosshair");
                _previewVanilla[i].color = PreviewVanillaCrosshairColor;
            }
            // The panel starts hidden; UpdatePreview decides when it shows.
            _preview.gameObject.SetActive(false);
        }

        /// <summary>
        /// Images begin hidden, centred on the stage, and ignore raycasts so they never take
        /// clicks.
        /// </summary>
        private static Image AddPreviewImage(RectTransform stage, string name)
        {
            var image = NewRect(name, stage).gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            image.gameObject.SetActive(false);
            return image;
        }

        // The preview shows beside the rows on a crosshair or lock-on page, not while searching.
        private void UpdatePreview()
        {
            // Once the view is destroyed its objects are not touched.
            if (_destroyed) return;

            bool show = false;
            // A YAML editor page or an active search query keeps the preview hidden.
            if (_page != null && !_page.YamlEditor && !GcoText.IsSearchQuery(_searchText))
            {
                // A page holding the lock-on shape shows the lock-on preview; the crosshair shape
                // alone shows the crosshair one.
                _previewLockOn = _page.Entries.Contains(LockOnSymbolSettings.Shape);
                show = _previewLockOn || _page.Entries.Contains(CrosshairSettings.Shape);
            }

            float width = 0f;
            if (show)
            {
                // The width is 30% of the parent's width, clamped between 220 and
                // VanillaPlayerBaseCarryWeight. Example: a 600-wide parent gives 180, raised to
                // 220.
                width = Mathf.Clamp(((RectTransform)_preview.parent).rect.width * 0.3f, 220f, VanillaPlayerBaseCarryWeight);
                // The preview sits on the right edge between the rows' bottom and top. The rows'
                // right edge is then pulled in by width + 10 when it shows, and set back to 0 when
                // it hides.
                Anchor(_preview, 1f, 0f, 1f, 1f, -width, _rowsBottom, 0f, _rowsTop);
            }
            ((RectTransform)_rowsScroll.transform).offsetMax = new Vector2(show ? -(width + 10f) : 0f, _rowsTop);
            _previewShown = show;
            // SetActive is called only when the visible state changes.
            if (_preview.gameObject.activeSelf != show)
                _preview.gameObject.SetActive(show);
            if (show)
                RefreshPreview();
        }

        private void OnPreviewSettingChanged(ConfigEntryBase entry)
        {
            // Changes while the preview is hidden are ignored. UpdatePreview calls RefreshPreview
            // each time it shows the preview.
            if (!_previewShown) return;
            // Only crosshair or lock-on entries, and the four listed toggles, mark the preview
            // dirty; it is not redrawn here.
            if (CrosshairSettings.Entries.Contains(entry) || LockOnSymbolSettings.Entries.Contains(entry)
                || entry == DynamicCrosshair || entry == MaxSpreadShownMultiplier
                || entry == UseVanillaCrosshair || entry == UseCrosshairAsLockOnVisual)
                _previewDirty = true;
        }
    }
}
