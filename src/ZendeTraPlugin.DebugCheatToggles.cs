/*
 * Gates the player debug cheats (no placement cost, debug fly, ghost mode) and the one-shot debug
 * action buttons behind Cheat Fest or host/admin permission. It also binds and drives the sparring
 * partners and the dual-wield effect chance rows. The wanted toggle states live in static
 * _gco…Desired fields, and ApplyGooDebugDesiredPlayerToggles copies them onto the player only
 * while debug mode is active; the enforce and force-disable paths clear them and post a chat line
 * for each one cleared. EnforceGcoDebugCheatPrivilege turns debug config Off when permission is
 * missing. Sparring settings become SpawnOptions, and requests go through Sparring.Authority.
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
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Allowed when Cheat Fest is on, when the EnableNoPlacementCostToggle entry is not bound
        /// (null), or when it is true. A missing entry therefore counts as allowed, not forbidden.
        /// </summary>
        private static bool IsDebugNoCostToggleAllowed()
        {
            return IsCheatFestActive() || EnableNoPlacementCostToggle == null || EnableNoPlacementCostToggle.Value;
        }

        /// <summary>
        /// Same rule as the no-cost check, read from EnableGhostModeToggle: Cheat Fest, an unbound
        /// entry or a true entry allows it.
        /// </summary>
        private static bool IsDebugGhostToggleAllowed()
        {
            return IsCheatFestActive() || EnableGhostModeToggle == null || EnableGhostModeToggle.Value;
        }

        /// <summary>
        /// Clears each wanted flag whose toggle is no longer allowed and posts one chat line per
        /// flag cleared. Only when at least one flag was cleared does it push the new wanted state
        /// onto the player. For example, if fly is wanted but no longer allowed, only the fly flag
        /// drops, and one re-apply follows.
        /// </summary>
        private static void EnforceGooDebugToggleAvailability(Player player)
        {
            bool changed = false;
            if (!IsDebugNoCostToggleAllowed() && _gcoNoPlacementCostDesired)
            {
                _gcoNoPlacementCostDesired = false;
                changed = true;
                BroadcastGcoChatMessage("Disabled NoPlacementCost <GCO>", false);
            }

            if (!IsDebugFlyToggleAllowed() && _gcoDebugFlyDesired)
            {
                _gcoDebugFlyDesired = false;
                changed = true;
                BroadcastGcoChatMessage("Disabled DebugFly <GCO>", false);
            }

            if (!IsDebugGhostToggleAllowed() && _gcoGhostModeDesired)
            {
                _gcoGhostModeDesired = false;
                changed = true;
                BroadcastGcoChatMessage("Disabled GhostMode <GCO>", false);
            }

            if (changed)
            {
                // The re-apply goes through ApplyGooDebugDesiredPlayerToggles, which does nothing
                // unless debug mode is active. When debug mode is off, the flags are cleared but
                // the player's live state is left as it is. Failures are swallowed so enforcement
                // never throws to its caller.
                try { ApplyGooDebugDesiredPlayerToggles(player); } catch { }
            }
        }

        /// <summary>
        /// Pushes the three wanted flags onto the player, but only with a player and with debug
        /// mode active; otherwise the flags just wait. Each setter has its own try, so a failure in
        /// one still lets the other two run.
        /// </summary>
        private static void ApplyGooDebugDesiredPlayerToggles(Player player)
        {
            if (player == null || !IsValreZaDebugModeActive())
            {
                return;
            }

            try { SetGcoNoPlacementCostState(player, _gcoNoPlacementCostDesired); } catch { }
            try { SetGcoDebugFlyState(player, _gcoDebugFlyDesired); } catch { }
            try { SetGcoGhostModeState(player, _gcoGhostModeDesired); } catch { }
        }

        /// <summary>
        /// Unlike the availability check, this clears all three flags no matter what is allowed and
        /// forces the live state off whether or not debug mode is active. The old values are taken
        /// before clearing, so a chat line goes out only for the toggles that were actually on.
        /// </summary>
        private static void ForceDisableGooDebugPlayerToggles(Player player)
        {
            bool hadNoCost = _gcoNoPlacementCostDesired;
            bool hadDebugFly = _gcoDebugFlyDesired;
            bool hadGhost = _gcoGhostModeDesired;

            _gcoNoPlacementCostDesired = false;
            _gcoDebugFlyDesired = false;
            _gcoGhostModeDesired = false;

            if (hadNoCost)
            {
                BroadcastGcoChatMessage("Disabled NoPlacementCost <GCO>", false);
            }
            if (hadDebugFly)
            {
                BroadcastGcoChatMessage("Disabled DebugFly <GCO>", false);
            }
            if (hadGhost)
            {
                BroadcastGcoChatMessage("Disabled GhostMode <GCO>", false);
            }

            // With no player, the flags are still cleared and the messages still sent; only the
            // live state writes are skipped.
            if (player == null)
            {
                return;
            }

            try { SetGcoNoPlacementCostState(player, false); } catch { }
            try { SetGcoDebugFlyState(player, false); } catch { }
            try { SetGcoGhostModeState(player, false); } catch { }
        }

        /// <summary>
        /// Compares the current cheat state first, so the call does nothing when the player already
        /// matches, and null players are ignored.
        /// </summary>
        private static void SetGcoNoPlacementCostState(Player player, bool value)
        {
            if (player == null || player.NoCostCheat() == value)
            {
                return;
            }

            player.SetNoPlacementCost(value);
        }

        /// <summary>
        /// Debug fly offers only a toggle, so the equality check is what keeps the call idempotent.
        /// If fly is on and the value is true, it returns. If fly is off and the value is true, it
        /// toggles once to reach on. Without the check, a repeated call would flip fly back off.
        /// </summary>
        private static void SetGcoDebugFlyState(Player player, bool value)
        {
            if (player == null || player.InDebugFlyMode() == value)
            {
                return;
            }

            player.ToggleDebugFly();
        }

        /// <summary>
        /// Same compare-then-set rule as the other two setters, for ghost mode.
        /// </summary>
        private static void SetGcoGhostModeState(Player player, bool value)
        {
            if (player == null || player.InGhostMode() == value)
            {
                return;
            }

            player.SetGhostMode(value);
        }

        /// <summary>
        /// Needs GcoGameplayEnabled in every case. Cheat Fest then bypasses both the
        /// ValreZaDebugMode entry and the permission check; otherwise the entry must exist and be
        /// true and the player must hold debug permission.
        /// </summary>
        private static bool IsValreZaDebugModeActive()
        {
            return GcoGameplayEnabled &&
                   (IsCheatFestActive() ||
                    (ValreZaDebugMode != null && ValreZaDebugMode.Value &&
                     HasGcoDebugCheatPermission()));
        }

        /// <summary>
        /// Checks permission in this order: Cheat Fest grants it. No ZNet instance or no local
        /// player also grants it, so menus and single-player setup are not blocked. A
        /// conditional-sync client replica uses the synced admin flag, and only once sync gameplay
        /// is ready. Otherwise it asks ZNet whether the local player is admin or host.
        /// </summary>
        private static bool HasGcoDebugCheatPermission()
        {
            if (IsCheatFestActive())
            {
                return true;
            }

            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                return true;
            }

            if (IsConditionalSyncClientReplica())
            {
                // Any exception while reading the sync state counts as no permission.
                try { return ConditionalSyncGameplayReady && ConditionalSync.IsAdmin; }
                catch { return false; }
            }

            // If the admin/host query throws, the fallback asks whether this instance is the
            // server; if that throws too, permission is denied.
            try { return ZNet.instance.LocalPlayerIsAdminOrHost(); }
            catch
            {
                try { return ZNet.instance.IsServer(); }
                catch { return false; }
            }
        }

        /// <summary>
        /// A reference match against the cheat-capable entries; a null entry is never a match.
        /// Unlike the reset list, this set includes ValreZaDebugMode and EnableSparringPartners.
        /// </summary>
        private static bool IsGcoDebugCheatConfigEntry(ConfigEntryBase entry)
        {
            return entry != null &&
                   (entry == EnableSparringPartners ||
                    entry == SpawnSparringPartner ||
                    entry == ClearSparringPartners ||
                    entry == ValreZaDebugMode ||
                    entry == SpawnPvpTestDummy ||
                    entry == RemovePvpTestDummies ||
                    entry == ToggleDebugFly ||
                    entry == ToggleNoPlacementCost ||
                    entry == ToggleGhostMode ||
                    entry == DebugModeHeal ||
                    entry == DebugModeAddRested ||
                    entry == DebugModeKillAllCreatures ||
                    entry == DebugModeRemoveLoots);
        }

        /// <summary>
        /// Counts as a requested action only when the entry is one of the debug entries, has a bool
        /// type and is currently true. The type test comes before the unboxing cast, so a non-bool
        /// entry cannot throw here.
        /// </summary>
        private static bool IsGcoDebugCheatActionRequested(ConfigEntryBase entry)
        {
            return IsGcoDebugCheatConfigEntry(entry) &&
                   entry.SettingType == typeof(bool) &&
                   (bool)entry.BoxedValue;
        }

        private static void EnforceGcoDebugCheatPrivilege()
        {
            // Connected to a network, but the local player does not exist yet.
            // HasGcoDebugCheatPermission would return true in that state, so the check is deferred
            // with the awaiting flag instead of passing too early, and no config is touched.
            if (ZNet.instance != null && Player.m_localPlayer == null)
            {
                _gcoDebugPrivilegeAwaitingLocalPlayer = true;
                return;
            }

            _gcoDebugPrivilegeAwaitingLocalPlayer = false;
            // With permission in hand nothing is revoked; the rest of the method runs only for a
            // player without permission.
            if (HasGcoDebugCheatPermission())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Force-disables only when debug mode was last seen active or a toggle is wanted,
            // which avoids repeated "Disabled" chat lines on every pass.
            if (_lastValreZaDebugModeActive || _gcoNoPlacementCostDesired || _gcoDebugFlyDesired || _gcoGhostModeDesired)
            {
                ForceDisableGooDebugPlayerToggles(player);
            }

            _lastValreZaDebugModeActive = false;
            bool changed = false;
            // The enforcement flag marks the config writes below as privilege enforcement while
            // they run, and the finally clears it even if a setter throws.
            _gcoDebugPrivilegeConfigEnforcementActive = true;
            try
            {
                if (ValreZaDebugMode != null && ValreZaDebugMode.Value)
                {
                    ValreZaDebugMode.Value = false;
                    changed = true;
                }
                // Passes save false, because the single save below covers both the debug mode
                // write and the button resets.
                changed |= ResetUnauthorizedGcoDebugActionButtons(false);
            }
            finally
            {
                _gcoDebugPrivilegeConfigEnforcementActive = false;
            }

            // Saves and logs only when a value actually changed, so a player without permission
            // who has everything Off causes no disk writes.
            if (changed)
            {
                try { Instance.Config.Save(); } catch { }
                // The info line is gated by TryBeginDebugLog under the "debug-admin-required" key,
                // with 2f as its second argument.
                if (TryBeginDebugLog("debug-admin-required", 2f))
                {
                    Log.LogInfo("[GCO Debug] Cheat-capable GCO debug controls require Valheim host/admin permission while connected to multiplayer.");
                }
            }
        }

        /// <summary>
        /// Turns every one-shot debug action button back Off. This list has no ValreZaDebugMode
        /// or EnableSparringPartners, because the caller handles those. Returns whether anything
        /// changed.
        /// </summary>
        private static bool ResetUnauthorizedGcoDebugActionButtons(bool save)
        {
            bool changed = false;
            foreach (var entry in new[]
            {
                SpawnPvpTestDummy,
                RemovePvpTestDummies,
                ToggleDebugFly,
                ToggleNoPlacementCost,
                SpawnSparringPartner,
                ClearSparringPartners,
                ToggleGhostMode,
                DebugModeHeal,
                DebugModeAddRested,
                DebugModeKillAllCreatures,
                DebugModeRemoveLoots
            })
            {
                // Null entries are skipped, and only entries that are On are written, so the
                // returned flag reflects real changes.
                if (entry != null && entry.Value)
                {
                    entry.Value = false;
                    changed = true;
                }
            }
            // A save happens only when the caller asks for it and at least one button was reset.
            if (changed && save)
            {
                try { Instance.Config.Save(); } catch { }
            }
            return changed;
        }

        /// <summary>
        /// Refills health, stamina and eitr to their maxima, and only for a player with debug
        /// permission. Health is held to at least 1, so a zero maximum cannot kill the player;
        /// stamina and eitr are held to at least 0. Each resource has its own try, so one failure
        /// does not block the others.
        /// </summary>
        private static void HealDebugPlayerResources(Player player)
        {
            if (player == null || !HasGcoDebugCheatPermission())
            {
                return;
            }

            try
            {
                float maxHealth = Mathf.Max(1f, player.GetMaxHealth());
                player.SetHealth(maxHealth);
            }
            catch { }

            try
            {
                SetPlayerStamina(player, Mathf.Max(0f, player.GetMaxStamina()));
            }
            catch { }

            try
            {
                SetPlayerEitr(player, Mathf.Max(0f, player.GetMaxEitr()));
            }
            catch { }
        }

        private static void AddRestedDebugEffect(Player player)
        {
            if (player == null || !HasGcoDebugCheatPermission())
            {
                return;
            }

            try
            {
                // Applies the game's Rested status effect through the player's status effect
                // manager; any failure is swallowed.
                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
            }
            catch { }
        }

        private static void SetPlayerEitr(Player player, float value)
        {
            // Writes the eitr field directly through the ref accessor, then copies the value into
            // the networked ZDO, but only when the view is valid and this client owns it.
            PlayerEitrRef(player) = value;
            try
            {
                ZNetView view = CharacterNViewRef(player);
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(ZDOVars.s_eitr, value);
                }
            }
            catch { }
        }

        private static float TryEstimateHitTotalDamage(HitData hit)
        {
            // A null hit counts as zero damage.
            return hit == null ? 0f : hit.GetTotalDamage();
        }

        /// <summary>
        /// True only with GcoGameplayEnabled and a true EnableSparringPartners entry; an unbound
        /// entry reads as false.
        /// </summary>
        internal static bool DebugSparringActive => GcoGameplayEnabled && (EnableSparringPartners?.Value ?? false);

        /// <summary>
        /// A character counts as a partner when Sparring.Partner.TryGet finds a descriptor for it;
        /// the descriptor itself is thrown away.
        /// </summary>
        private static bool IsGcoSparringPartner(Character actor)
        {
            Sparring.Partner descriptor;
            return Sparring.Partner.TryGet(actor, out descriptor);
        }

        private static bool IsServerSparringAction(ConfigEntryBase entry)
        {
            // Spawn and clear are the two sparring actions that count as server actions.
            return entry == SpawnSparringPartner || entry == ClearSparringPartners;
        }

        private void BindSparringPartners()
        {
            // The row list is emptied first, so each call rebuilds the sparring rows from the
            // bindings below.
            SparringConfigRows.Clear();
            EnableSparringPartners = BindSparringConfig("EnableSparringPartners", false,
                "Enable temporary Fallen Warrior sparring partners. They always use GCO PvP rules, even with friendly fire Off, independently of the Misc Fallen Warrior toggle. Configure them here, then use Spawn sparring partner. They use native AI attacks and choose legal blocks or dodges when idle. Off removes loaded partners owned by this game. Host/admin debug permissions apply. Server-authoritative when Sync config is On. Recommended and vanilla: Off.", null);
            SpawnSparringPartner = BindSparringConfig("SpawnSparringPartner", false,
                "Ask the server to spawn one partner on clear, level ground four meters ahead of your character. The server validates permission and uses its sparring settings; copied stats and gear are captured from your character once. Requires sparring partners enabled and host/admin permission in multiplayer unless Cheat Fest is On. One-shot action; returns to Off.", null);
            ClearSparringPartners = BindSparringConfig("ClearSparringPartners", false,
                "Ask the server to remove your sparring partners once, including partners currently owned by another peer. Ordinary creatures and other players' partners are unchanged. The server requires host/admin permission in multiplayer unless Cheat Fest is On.", null);
            SparringStatsMode = BindSparringConfig("SparringStatsMode", Sparring.StatMode.CopyPlayer,
                "Copy player: snapshot your current and maximum health, stamina, eitr and skills. Fixed: full resources at the configured maxima and level-zero skills. Fallen Warrior: native creature stats with player resource defaults. Food and active effect timers are not copied. Affects newly spawned partners. Server-authoritative when Sync config is On.", null);
            SparringGearMode = BindSparringConfig("SparringGearMode", Sparring.GearMode.CopyPlayer,
                "Copy player: clone equipped gear, quality, durability, ammo and serialized item data without removing your items. Designated: use the prefab IDs below. Fallen Warrior: native random loadout. Copied gear never drops as loot. Affects newly spawned partners. Server-authoritative when Sync config is On.", null);
            SparringFaction = BindSparringConfig("SparringFaction", Character.Faction.Undead,
                "Controls native AI alliances and target selection. Players is friendly to players; the other choices use Valheim's factions. Affects newly spawned partners. Server-authoritative when Sync config is On.", null);
            SparringInfiniteStamina = BindSparringConfig("SparringInfiniteStamina", false,
                "New partners spend no stamina and cannot become exhausted. Health, eitr, stagger and action timing still apply. Affects newly spawned partners. Server-authoritative when Sync config is On.", null);
            SparringHealth = BindSparringConfig("SparringHealth", 100f,
                "Maximum and starting health in Fixed stats mode. Affects newly spawned partners. Server-authoritative when Sync config is On.", new AcceptableValueRange<float>(1f, 1000000f));
            SparringStamina = BindSparringConfig("SparringStamina", 100f,
                "Maximum and starting stamina in Fixed stats mode. Affects newly spawned partners. Server-authoritative when Sync config is On.", new AcceptableValueRange<float>(0f, 1000000f));
            SparringEitr = BindSparringConfig("SparringEitr", 0f,
                "Maximum and starting eitr in Fixed stats mode. Affects newly spawned partners. Server-authoritative when Sync config is On.", new AcceptableValueRange<float>(0f, 1000000f));
            SparringItemQuality = BindSparringConfig("SparringItemQuality", 1,
                "Quality of designated items. Every entered prefab must support this quality. Affects newly spawned partners. Server-authoritative when Sync config is On.", new AcceptableValueRange<int>(1, 100));
            // The upper bound of the ammo count is tied to WeaponProfileSyncMaxCount.
            SparringAmmoCount = BindSparringConfig("SparringAmmoCount", 100,
                "Starting designated ammo count; cannot exceed that prefab's stack limit. Ammo is consumed normally. Affects newly spawned partners. Server-authoritative when Sync config is On.",
                new AcceptableValueRange<int>(1, WeaponProfileSyncMaxCount));
            // Binds one string row per gear slot, named "Sparring" plus the slot name plus
            // "Prefab". A slot named X becomes SparringXPrefab, with a blank default.
            for (int slot = 0; slot < SparringGear.Length; slot++)
            {
                SparringGear[slot] = BindSparringConfig("Sparring" + Sparring.GearLoadout.Slots[slot] + "Prefab", "",
                    "Exact item prefab ID for the " + Sparring.GearLoadout.Slots[slot] + " slot in Designated gear mode. Blank leaves it empty. Offhand accepts a shield or torch. Invalid items or incompatible hands/ammo prevent the spawn. Affects newly spawned partners. Server-authoritative when Sync config is On.", null);
            }
            SparringSpawnKey = BindSparringConfig("SparringSpawnKey", KeyCode.None,
                "Optional local shortcut to spawn one sparring partner on key release. Uses the same settings and permissions as the spawn action. None disables the shortcut. Recommended and vanilla: None.", null);
        }

        /// <summary>
        /// Restores the same defaults that BindSparringPartners binds, so the two must be changed
        /// together. All entries must already be bound, because none of them is null-checked here.
        /// </summary>
        private static void ResetSparringPartnerSettings()
        {
            EnableSparringPartners.Value = SpawnSparringPartner.Value = ClearSparringPartners.Value = false;
            SparringStatsMode.Value = Sparring.StatMode.CopyPlayer;
            SparringGearMode.Value = Sparring.GearMode.CopyPlayer;
            SparringFaction.Value = Character.Faction.Undead;
            SparringInfiniteStamina.Value = false;
            SparringHealth.Value = SparringStamina.Value = 100f;
            SparringEitr.Value = 0f;
            SparringItemQuality.Value = 1;
            SparringAmmoCount.Value = 100;
            // Every designated gear slot goes back to blank, which means an empty slot.
            foreach (ConfigEntry<string> v in SparringGear) v.Value = "";
        }

        /// <summary>
        /// Applies the sparring patches by hand instead of through a patch-all call. Types without
        /// a HarmonyPatch attribute are skipped. A type that declares TargetMethods supplies its
        /// own target list; otherwise the one target comes from the attribute's declaring type,
        /// method name and argument types. Each target receives whichever Prefix, Postfix,
        /// Transpiler and Finalizer the type declares.
        /// </summary>
        private void PatchDebugSparringPartners()
        {
            Type[] patchTypes =
            {
                typeof(Sparring.AwakePatch), typeof(Sparring.StartPatch), typeof(Sparring.IncomingHitPatch),
                typeof(Sparring.StatGetters), typeof(Sparring.SkillLevelPatch), typeof(Sparring.SkillFactorPatch),
                typeof(Sparring.RandomSkillPatch), typeof(Sparring.HaveStaminaPatch), typeof(Sparring.UseStaminaPatch),
                typeof(Sparring.AddStaminaPatch), typeof(Sparring.HaveEitrPatch), typeof(Sparring.UseEitrPatch),
                typeof(Sparring.AddEitrPatch), typeof(Sparring.InDodgePatch), typeof(Sparring.DodgeInvinciblePatch),
                typeof(Sparring.DodgeMortalPatch), typeof(Sparring.AttackGatePatch), typeof(Sparring.KeepEquippedWeaponPatch),
                typeof(Sparring.ArmorResistancePatch), typeof(Sparring.ArmorDurabilityPatch), typeof(Sparring.AttackEquipmentCostPatch),
                typeof(Sparring.RunCostPatch), typeof(Sparring.EquipmentChangedPatch), typeof(Sparring.EquipmentDurabilityPatch),
                typeof(Sparring.JumpCostPatch), typeof(Sparring.EquipmentUpdatePatch), typeof(Sparring.WeaponDurabilityPatch), typeof(Sparring.WorldScaling)
            };
            foreach (Type patchType in patchTypes)
            {
                HarmonyPatch marker = (HarmonyPatch)Attribute.GetCustomAttribute(patchType, typeof(HarmonyPatch));
                if (marker == null)
                {
                    continue;
                }
                MethodInfo annotated = AccessTools.DeclaredMethod(patchType, "TargetMethods");
                // TargetMethods is invoked with no instance and no arguments, so it has to be a
                // static method without parameters.
                IEnumerable<MethodBase> targets = annotated != null
                    ? (IEnumerable<MethodBase>)annotated.Invoke(null, null)
                    : new[] { AccessTools.Method(marker.info.declaringType, marker.info.methodName, marker.info.argumentTypes) };
                foreach (MethodBase target in targets)
                {
                    ApplyHarmonyPatch(target, FindPatchMethod("Prefix", patchType), FindPatchMethod("Postfix", patchType),
                        FindPatchMethod("Transpiler", patchType), FindPatchMethod("Finalizer", patchType));
                }
            }
            // Hooks ZNet.Disconnect so that Sparring.Authority drops a peer's sparring state when
            // that peer disconnects.
            PatchExactMethod(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) }, nameof(SparringDisconnectPrefix));
        }

        private static void SparringDisconnectPrefix(ZNetPeer peer)
        {
            Sparring.Authority.RemovePeer(peer);
        }

        /// <summary>
        /// Copies the sparring config into SpawnOptions, including one prefab ID per gear slot, and
        /// then validates it. Only in Designated gear mode are the prefab IDs resolved through
        /// ObjectDB, so ObjectDB.instance must exist in that mode.
        /// </summary>
        private static Sparring.SpawnOptions ReadSparringOptions()
        {
            var options = new Sparring.SpawnOptions
            {
                Stats = SparringStatsMode.Value, Gear = SparringGearMode.Value, Faction = SparringFaction.Value,
                InfiniteStamina = SparringInfiniteStamina.Value, Health = SparringHealth.Value,
                Stamina = SparringStamina.Value, Eitr = SparringEitr.Value, Quality = SparringItemQuality.Value,
                AmmoCount = SparringAmmoCount.Value
            };
            for (int slot = 0; slot < SparringGear.Length; slot++) options.Prefabs[slot] = SparringGear[slot].Value;
            options.Validate();
            if (options.Gear == Sparring.GearMode.Designated)
            {
                Sparring.GearLoadout.Designated(options, id => ObjectDB.instance.GetItemPrefab(id));
            }
            return options;
        }

        private static void ProcessDebugSparringActions()
        {
            // An unbound entry reads as not requested.
            bool spawn = SpawnSparringPartner?.Value ?? false;
            bool clear = ClearSparringPartners?.Value ?? false;
            Player player = Player.m_localPlayer;
            // The spawn key works only when sparring is active, a key is set, a player exists and
            // can take gameplay input, and the key was released in this frame. A held key
            // therefore spawns once, not every frame.
            if (!spawn && DebugSparringActive && SparringSpawnKey.Value != KeyCode.None && player != null &&
                GcoPlayerCanTakeGameplayInput(player) && ZInput.GetKeyUp(SparringSpawnKey.Value))
            {
                spawn = true;
            }
            if (!spawn && !clear) return;
            // Both buttons go back Off before any check, so a one-shot request fires only once,
            // even when it is refused below.
            if (SpawnSparringPartner != null) SpawnSparringPartner.Value = false;
            if (ClearSparringPartners != null) ClearSparringPartners.Value = false;
            if (player == null)
            {
                ReportSparringAction(Sparring.SparringText.T("Enter a world with a living character first."));
            }
            else if (!HasGcoDebugCheatPermission())
            {
                ReportSparringAction(Sparring.SparringText.T("Sparring partners require host/admin permission in multiplayer."));
            }
            else
            {
                try
                {
                    // Argument exceptions carry messages meant for the player and are shown as
                    // they are; any other failure is logged in full, and the player sees a generic
                    // message.
                    Sparring.Authority.Request(player, spawn, clear);
                }
                catch (ArgumentException ex)
                {
                    ReportSparringAction(ex.Message);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Sparring partner action failed: " + ex);
                    ReportSparringAction(Sparring.SparringText.T("Could not spawn the sparring partner; see LogOutput.log."));
                }
            }
        }

        private static void ReportSparringAction(string message)
        {
            Log.LogInfo(message);
            // The center-screen message appears only when a local player exists; the log line is
            // always written.
            if (Player.m_localPlayer) ((Character)Player.m_localPlayer).Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Gives a maximum only for partners with custom stats; all other characters return false
        /// with 0. Skill/100 is clamped to 0..1 and mapped from 0.4 to 1, LockOnSwapRearmSeconds is
        /// added, and the sum is clamped to 1. At skill 50 the mapped part is 0.7, and at skill 150
        /// it is capped at 1.
        /// </summary>
        private static bool TryGetSparringSkillMaximum(Character actor, Skills.SkillType skill, out float maximum)
        {
            maximum = 0f;
            Sparring.Partner descriptor;
            if (!Sparring.Partner.TryGet(actor, out descriptor) || !descriptor.Data.CustomStats) return false;
            maximum = Mathf.Clamp01(Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(descriptor.Skill(skill) / 100f)) + LockOnSwapRearmSeconds);
            return true;
        }

        private static float DefaultDualWieldEffectChanceScale(bool goo)
        {
            // With the GCO default the scale is GcoDualWieldDamageFactor; without it the scale is
            // a neutral 1.
            return !goo ? 1f : GcoDualWieldDamageFactor;
        }

        private static float DefaultSdwSecondaryEffectTotal(WeaponCategory category, bool goo)
        {
            // Without the GCO default the total is -1, which is off. With it, dual-wield axes and
            // clubs default to 4 and every other category to 1.
            return !goo ? -1f : category == WeaponCategory.DualWieldAxes || category == WeaponCategory.DualWieldClubs ? 4f : 1f;
        }

        private static bool HasDualWieldEffectRows(WeaponCategory category)
        {
            // Dual knives and every SDW category get dual-wield effect rows; the other categories
            // get none.
            return category == WeaponCategory.DualKnives || IsSmoothbrainDualWieldCategory(category);
        }

        /// <summary>
        /// First multiplies the PvE and PvP chance scales by the dual row, with the PvP value
        /// chosen from the PvP twin through EffectRowValue. For an SDW secondary attack with a
        /// total row, it then spreads the total over the swing's strikes and flags the scale as
        /// based on the Primary 1 row. For example, with total 1, Primary 1 row 1 and one expected
        /// hit event, there are 2 strikes, so the scale is multiplied by 0.5.
        /// </summary>
        private static void ApplyDualWieldEffectScales(Character character, Attack attack, AttackRole role,
            AttackEffectChanceConfig rows, DualWieldEffectConfig dual, ref float scale, ref float pvpScale,
            out bool primaryBasis, out bool pvpPrimaryBasis)
        {
            primaryBasis = pvpPrimaryBasis = false;
            scale = scale * NormalizeWeaponEffectMultiplier(dual.Scale.Value);
            pvpScale = pvpScale * NormalizeWeaponEffectMultiplier(EffectRowValue(dual.Scale, dual.PvpScale, true));
            // Knives (no Total row) and non-secondary attacks stop here, with both basis flags
            // left false.
            if (dual.Total == null || role != AttackRole.Secondary) return;
            float total = SdwEffectTotal(dual.Total.Value);
            float pvpTotal = SdwEffectTotal(EffectRowValue(dual.Total, dual.PvpTotal, true));
            if (total < 0f && pvpTotal < 0f) return;
            // A shared bunch is one affliction per swing, not one per strike.
            float hits = SdwSecondaryStrikes(attack, character);
            // Without chance rows the Primary 1 factor is 1. rows.Pvp[0] is read only when pve is
            // not null, and pve can only be non-null when rows is not null.
            var pve = rows?.Pve[0];
            if (total >= 0f)
            {
                scale = scale *
                    ((pve != null ? NormalizeWeaponEffectMultiplier(pve.Value) : 1f) * total / hits);
                primaryBasis = true;
            }
            if (pvpTotal >= 0f)
            {
                pvpScale = pvpScale * ((pve != null
                        ? NormalizeWeaponEffectMultiplier(EffectRowValue(pve, rows.Pvp[0], true))
                        : 1f) * pvpTotal / hits);
                pvpPrimaryBasis = true;
            }
        }

        // The configured value for -1 (off) through 20. The cap keeps the arithmetic away from
        // the infinity and NaN a corrupted configuration could carry into the context.
        private static float SdwEffectTotal(float value)
        {
            // For example, 25 becomes 20, 3 stays 3, and -3 or NaN becomes -1.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f ? Mathf.Min(value, 20f) : -1f;
        }

        // The chance rows listen for this attack's Primary 1 strikes, so the basis is measured at that
        // page. A shared bunch reports one strike for every hand, so it is expanded by the hand count.
        private static float SdwSecondaryStrikes(Attack attack, Character character)
        {
            // Recovery events are prepared first, so that ExpectedHitEvents is filled in before it
            // is read. The count is held to at least 1, so the divisor in the caller is never
            // zero. An ExpectedHitEvents of 3 gives 6 strikes; a value of 0 gives 2.
            PrepareAttackRecoveryEvents(attack, character);
            return 2f * Mathf.Max(1, GetOrCreateAttackRuntimeData(attack).ExpectedHitEvents);
        }

        // An SDW offhand strike takes its spawn object and chance from the weapon's native attack for
        // its role; every other attack keeps its own.
        private static void GetStrikeSpawn(Attack attack, ItemDrop.ItemData weapon,
            out GameObject prefab, out float nativeChance)
        {
            // Starts from the attack's own spawn object and chance, which every other attack
            // keeps.
            prefab = attack.m_spawnOnHit;
            nativeChance = attack.m_spawnOnHitChance;
            // The native swap happens only while weapon modifiers are active, for an SDW offhand
            // attack, on a weapon with shared data.
            if (!WeaponModifiersActive || !IsSdwOffhandAttack(attack) || weapon?.m_shared == null) return;
            var nativeAttack = DetermineAttackRole(AttackCharacterRef(attack), attack, weapon) == AttackRole.Secondary
                ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
            prefab = nativeAttack?.m_spawnOnHit;
            // If the weapon has no native attack for that role, the strike gets no spawn object
            // and a chance of 0.
            nativeChance = nativeAttack?.m_spawnOnHitChance ?? 0f;
        }

        private static void LogSdwLeftStrike(GameObject prefab, float chance)
        {
            // Logs the prefab name, or "none" when there is none, along with the chance.
            WriteDebugEvent("WeaponEffects", "left strike: " + (prefab != null ? prefab.name : "none")
                + " at " + chance + ".");
        }

        /// <summary>
        /// Outside an SDW pair the attack keeps its own chance. Inside one, the normal attack's
        /// chance is used when that attack spawns a chain AOE template; otherwise the own chance
        /// stays.
        /// </summary>
        private static float GetSdwPrimaryOneSpawnChance(Attack attack, float own)
        {
            SdwPair pair;
            if (!TryGetSdwPair(attack, out pair)) return own;
            var normal = attack.GetWeapon()?.m_shared?.m_attack;
            return normal?.m_spawnOnHit != null && IsChainAoeTemplate(normal.m_spawnOnHit)
                ? normal.m_spawnOnHitChance : own;
        }

        private void BindDualWieldEffectRows()
        {
            // Walks every weapon effect config and binds rows only for knife and SDW categories,
            // with the multiplier defaulting to the GCO scale. The PvP twins default to -2, the
            // same as PvE. Only SDW categories also get the secondary total rows.
            foreach (var entry in WeaponEffectConfigs)
            {
                WeaponCategory category = entry.Key;
                if (!HasDualWieldEffectRows(category))
                {
                    continue;
                }
                string section = entry.Value.Section;
                bool sdw = IsSmoothbrainDualWieldCategory(category);
                var rows = new DualWieldEffectConfig
                {
                    Scale = BindConfig(section, "DualWieldEffectChanceMultiplier",
                        DefaultDualWieldEffectChanceScale(true),
                        DescribeDualWieldEffectChanceScale(sdw)),
                    PvpScale = BindConfig(section, "DualWieldPvpEffectChanceMultiplier", -2f,
                        "PvP twin of the dual wield effect chance scale, for a player's hits on players and PvP "
                        + "dummies (every other hit uses the PvE row). -2 is the same as PvE (the PvE row's value); "
                        + "any other value works as the PvE row does: it multiplies each strike's final PvP chance, "
                        + "capped at 100%. Off while Use per-weapon PvP rows or this weapon type's Apply GCO PvP is Off. "
                        + "Server-authoritative when Sync config is On; recommended and vanilla -2 (same as PvE).")
                };
                if (sdw)
                {
                    rows.Total = BindConfig(section, "DualWieldSecondaryEffectTotal",
                        DefaultSdwSecondaryEffectTotal(category, true), DescribeSdwSecondaryEffectTotal(category));
                    rows.PvpTotal = BindConfig(section, "DualWieldSecondaryPvpEffectTotal", -2f,
                        "PvP twin of the secondary effect total, for a player's hits on players and PvP dummies "
                        + "(every other hit uses the PvE row). -2 is the same as PvE (the PvE row's value); -1 turns "
                        + "it off in PvP; 0 or more works as the PvE row does, on one Primary 1 strike's PvP chance. "
                        + "Off while Use per-weapon PvP rows or this weapon type's Apply GCO PvP is Off. "
                        + "Server-authoritative when Sync config is On; recommended and vanilla -2 (same as PvE).");
                }
                // The table is indexed by the category's integer value; slots for categories
                // without rows are not touched.
                DualWieldEffectTable[(int)category] = rows;
            }
            // Runs after the loop, once all the rows are bound.
            AddDualWieldEffectRowsToFeatureResets();
        }

        private static string DescribeDualWieldEffectChanceScale(bool sdw)
        {
            // Chooses the help text by whether the category is SDW. The percentages in the text
            // come from multiplying the recommended 0.85 into the weapon's chance.
            return sdw
                ? "Scales every effect chance of each strike of an SDW pair (roots, lightning chains, other special effects). "
                  + "Each hand strikes once per swing, so a swing applies about twice this. Each final chance, after the page's "
                  + "rows, conditions and the attack's effect chance scale, is multiplied by this value and capped at 100%. "
                  + "Recommended 0.85: a strike gets 85% of the weapon's own chance (a 20% root is 17% per strike, 34% per "
                  + "swing). 1 leaves the chances unchanged. Server-authoritative when Sync config is On; recommended 0.85, vanilla 1."
                : "Scales every effect chance of the paired knives' hits (roots, lightning chains, other special effects): "
                  + "each final chance, after the page's rows, conditions and the attack's effect chance scale, is multiplied "
                  + "by this value and capped at 100%. Recommended 0.85: a hit gets 85% of a dagger's chance "
                  + "(this page's Native chance remap holds the daggers' values, so a native 20% is 15%, then 12.75% per "
                  + "hit). 1 leaves the chances unchanged. Server-authoritative when Sync config is On; recommended 0.85, vanilla 1.";
        }
    }
}
