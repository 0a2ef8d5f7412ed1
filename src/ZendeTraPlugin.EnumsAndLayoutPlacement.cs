/*
 * Declares the enums and small state structs that the plugin's partial class shares, plus two
 * layout types for the config editor. GcoLayoutWeaponItem is a fixed weapon entry set once in its
 * constructor. GcoLayoutPlacement is a mutable record whose computed properties build display
 * names and category text and turn several order fields into single integer sort ranks. The flag
 * enums use one bit per member, so reasons can be combined and tested with bitwise operators.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Byte-backed with six values numbered 0 to 5 in declaration order.
        /// </summary>
        private enum RollDelaySlot : byte
        {
            Primary1,
            Primary2,
            Primary3,
            Primary4,
            Secondary,
            Roll
        }

        /// <summary>
        /// Each member is a separate bit, so several refresh kinds can be OR-ed into one value and
        /// tested one at a time with AND.
        /// </summary>
        [Flags]
        private enum RuntimeRefreshFlags
        {
            None = 0,
            Attack = 1 << 0,
            Blocking = 1 << 1,
            Staff = 1 << 2,
            Character = 1 << 3,
            Player = 1 << 4,
            EquipmentVisual = 1 << 5,
            AlertedCreatures = 1 << 6
        }

        public struct RpcStaggerPatchState
        {
            internal bool Skipped;
            internal float PvpDuration;
            internal bool OwnStaggerLanding;
        }

        private enum SoulsLikeGuardStagger : byte
        {
            None,
            Skip,
            StoppedByHyperArmor,
            Exhaust
        }

        internal struct StaggerFacingContext
        {
            internal Character Target;
            internal Character Source;
            internal bool Pvp;
            internal bool SendParry;
        }

        public struct StaggerFacingRpcState
        {
            internal bool Entered;
            internal StaggerFacingContext Previous;
        }

        public struct StartAttackCallState
        {
            internal bool Refused;
            internal bool RollCancel;
        }

        private struct SwingStaminaPayment
        {
            public bool Enabled;
            public bool CostCaptured;
            public bool EventActive;
            public bool EventPaid;
            public float TotalCost;
            public float PaidCost;
            public int PaidEvents;
        }

        [Flags]
        private enum StateReset
        {
            None = 0,
            CharacterGone = 1 << 0,
            PersonalReset = 1 << 1,
            AttackConfigReset = 1 << 2,
            BlockingConfigReset = 1 << 3,
            ModDisabled = 1 << 4,
            PluginTeardown = 1 << 5,
            /// <summary>
            /// This mask leaves out CharacterGone and BlockingConfigReset, so a reason holding only
            /// one of those gives zero when AND-ed with AttackEnds.
            /// </summary>
            AttackEnds = PersonalReset | ModDisabled | PluginTeardown | AttackConfigReset,
            /// <summary>
            /// This matches AttackEnds except that BlockingConfigReset takes the place of
            /// AttackConfigReset.
            /// </summary>
            BlockingEnds = PersonalReset | ModDisabled | PluginTeardown | BlockingConfigReset
        }

        private enum YamlEditorGroupKind
        {
            Profile,
            PhysicalDamage,
            ElementalDamage,
            Gco,
            Native
        }

        private enum YamlEditorInherit
        {
            Fixed,
            Auto,
            Setting,
            Prefab,
            OwnTypes,
            PlayedAttackTypes
        }

        private enum ScopedVanillaResetKind
        {
            WeaponType,
            WeaponFeature
        }

        private struct SneakBaseline
        {
            public Character Owner;
            public ItemDrop.ItemData.SharedData Shared;
            public float Value;
        }

        private struct StaggerDecayPause
        {
            public float Until;
            public bool Pvp;
        }

        // SDW attacks may imbue the inactive hand. This remembers that one exchange
        // so vanilla tooltip and equipment presentation can mirror it without
        // changing the real inventory slot.
        private struct SdwHandSpawnState
        {
            public bool Swapped;
            public GameObject Prefab;
            public GameObject AppliedPrefab;
            public float Chance;
            public float AppliedChance;
        }
    }

    internal sealed class GcoLayoutWeaponItem
    {
        /// <summary>
        /// These are readonly and set only in the constructor, so an item cannot change after it is
        /// built.
        /// </summary>
        public readonly string Id, Title, IdentityTitle, Family, SectionBase, GateSuffix, Branch;
        public readonly bool Sdw, Beta, Staff;
        public readonly int Order;
        public GcoLayoutWeaponItem(int order, string id, string title, string family,
            string sectionBase, string gateSuffix, bool sdw = false, bool beta = false,
            bool staff = false, string identityTitle = null)
        {
            Order = order;
            Id = id;
            Title = title;
            // A null identityTitle falls back to title, so the identity matches the display title
            // unless one is passed in.
            IdentityTitle = identityTitle ?? title;
            Family = family;
            SectionBase = sectionBase;
            GateSuffix = gateSuffix;
            Sdw = sdw;
            Beta = beta;
            Staff = staff;
            // Staff items and the id "AllMagic" share the branch "Magic", while any other item
            // uses its own id; for example, id "Axe" with staff false gives branch "Axe".
            Branch = staff || id == "AllMagic" ? "Magic" : id;
        }
    }

    internal sealed class GcoLayoutPlacement
    {
        public GcoLayoutTab Tab;
        public int GroupOrder;
        public int PageOrder;
        public int HeadingOrder;
        public int SlotOrder;
        public bool ModdedSlot;
        public string CommandSlot;
        public bool Beta;
        public bool GroupBeta;
        public bool PageBeta;
        /// <summary>
        /// This indexes TabTitles by the enum's integer value, so the array order must follow the
        /// declaration order of GcoLayoutTab.
        /// </summary>
        public string TabTitle => GcoConfigLayout.TabTitles[(int)Tab];
        /// <summary>
        /// The Controller tab always counts as beta, and AnyBeta includes it.
        /// </summary>
        public bool TabBeta => Tab == GcoLayoutTab.Controller;
        public bool AnyBeta => Beta || GroupBeta || PageBeta || TabBeta;
        /// <summary>
        /// The string fields start as String.Empty, so the Length checks below do not need null
        /// checks unless a field is later set to null.
        /// </summary>
        public string Group = String.Empty;
        public string GroupId = String.Empty;
        public bool Pvp;
        public bool Hidden;
        public bool Retired;
        public bool Sdw;
        public string GroupTitle => (Sdw ? "[SDW] " : String.Empty) + Group;
        public bool Master;
        public string Family = String.Empty;
        public string ItemId = String.Empty;
        public string Page = String.Empty;
        public string Heading = String.Empty;
        public bool HeadingInName;
        public string Slot = String.Empty;
        public string Label = String.Empty;
        public string DisplayName => DisplayNameForLabel(Label);
        /// <summary>
        /// Empty heading and slot parts are left out; for example, Beta true, HeadingInName true,
        /// Heading "Light", Slot "Primary1", ModdedSlot false and label "Damage" give "[Beta] Light
        /// · Primary1 · Damage".
        /// </summary>
        public string DisplayNameForLabel(string label) =>
            (Beta ? "[Beta] " : String.Empty) +
            (HeadingInName && Heading.Length > 0 ? Heading + " · " : String.Empty) +
            (Slot.Length > 0 ? Slot + (ModdedSlot ? " (mod attack)" : String.Empty) + " · " : String.Empty) +
            label;
        public string RandomChanceLabel = String.Empty;
        public string Unit = String.Empty;
        /// <summary>
        /// Weapons-tab categories start with the group title and add the page after a dash, while
        /// other tabs start with the tab title and then the plain Group.
        /// </summary>
        public string Category => Tab == GcoLayoutTab.Weapons
            ? GroupTitle + (GroupBeta ? " [Beta]" : String.Empty) +
                (Page.Length > 0 ? " — " + Page + (PageBeta ? " [Beta]" : String.Empty) : String.Empty)
            : TabTitle + (TabBeta ? " [Beta]" : String.Empty) + " — " + Group + (GroupBeta ? " [Beta]" : String.Empty);
        /// <summary>
        /// Tab 2, GroupOrder 3 and PageOrder 4 give 2003004; the order holds only while PageOrder
        /// and GroupOrder stay below 1000.
        /// </summary>
        public int CategoryRank => (int)Tab * 1000000 + GroupOrder * 1000 + PageOrder;
        // A section heading may be moved above a row it introduces. YAML section
        // order is the heading key and row order repeats 0,100,200,... inside
        // each section, so row order alone would interleave adjacent sections.
        public int RowOrder = 500;
        /// <summary>
        /// HeadingOrder 2, RowOrder 500 and SlotOrder 3 give 200000 + 8000 + 3 = 208003; SlotOrder
        /// must stay below 16 and RowOrder below 6250, or a value spills into the next field.
        /// </summary>
        public int RowRank => HeadingOrder * 100000 + RowOrder * 16 + SlotOrder;
        /// <summary>
        /// A placement counts as placed unless this is cleared.
        /// </summary>
        public bool Placed = true;
        public string Branch = String.Empty;
        public string Feature = String.Empty;
        public string CommandLabel = String.Empty;
        public string LegacyLabel = String.Empty;
        public string LegacyFeature = String.Empty;
        public string LegacyBranch = String.Empty;
        public string LegacyGroupFeature = String.Empty;
        public string GateFeature = String.Empty;
        /// <summary>
        /// This starts as an empty array rather than null, so it can be enumerated at once.
        /// </summary>
        public string[] Systems = Array.Empty<string>();
    }
}
