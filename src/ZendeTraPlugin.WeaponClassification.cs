/*
 * Sorts equipped items into weapon families and caches a per-SharedData identity record (prefab
 * name plus name-derived flags) that classification, profile lookup and the item predicates all
 * read. GearIdentities is keyed by the shared object and checked against GearIdentityGeneration,
 * so bumping that counter makes every record re-resolve on its next lookup. For a local player in
 * the VanillaViking mode, inventory items can have their m_shared swapped for baselines captured
 * earlier; any earlier swap is always undone before new ones are installed. The effect-chance
 * helpers parse semicolon-separated ConfigEntry text into caches that are rebuilt only when the
 * text changes, then combine them into per-hit chance rules.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Maps a patch target to the name of a prefix handler, or null when the method should get
        /// none. The checks run in a fixed order and the first match wins. For example,
        /// Attack.Start gives "AttackStartPrefix" while any other Attack method gives
        /// "AttackPrefix". Static methods and methods with no declaring type always yield null.
        /// </summary>
        private static string GetVanillaVikingScopePrefix(MethodBase target)
        {
            Type declaringType = target.DeclaringType;
            if (declaringType == null || target.IsStatic) return null;
            // Defense queries must observe the player's real gear and speed.
            // Their own sub-calls are already covered by the true Damage/Move root.
            if (declaringType == typeof(Character) && target.Name == "IsDodgeInvincible")
                return null;
            // This test runs before any type test, so an instance method named Damage that takes a
            // HitData parameter named hit gets DamagePrefix even on a Character-derived type.
            if (target.Name == "Damage" && target.GetParameters().Any(p => p.ParameterType == typeof(HitData) && p.Name == "hit"))
                return "DamagePrefix";

            // Every Character-derived type not caught above stops here, so the BaseAI, SEMan and
            // later tests never see Character methods.
            if (typeof(Character).IsAssignableFrom(declaringType)) return "CharacterPrefix";
            if (typeof(Attack).IsAssignableFrom(declaringType))
                return target.Name == "Start" || target.Name == "StartWithoutAnimation"
                    ? "AttackStartPrefix" : "AttackPrefix";
            if (typeof(BaseAI).IsAssignableFrom(declaringType)) return "AiPrefix";
            // A Setup taking a Character parameter named owner is matched before the StatusEffect
            // Setup rule, so it receives OwnerArgumentPrefix whatever its declaring type is.
            if (target.Name == "Setup" && target.GetParameters().Any(p => p.ParameterType == typeof(Character) && p.Name == "owner"))
                return "OwnerArgumentPrefix";
            if (target.Name == "Setup" && typeof(StatusEffect).IsAssignableFrom(declaringType))
                return "CharacterArgumentPrefix";
            if (typeof(Projectile).IsAssignableFrom(declaringType)) return "ProjectilePrefix";
            if (typeof(Aoe).IsAssignableFrom(declaringType)) return "AoePrefix";
            if (typeof(SpawnAbility).IsAssignableFrom(declaringType)) return "SpawnPrefix";
            // Only StatusEffect methods other than Setup reach this line, because Setup was
            // handled by the two tests above.
            if (typeof(StatusEffect).IsAssignableFrom(declaringType)) return "StatusPrefix";
            if (typeof(SEMan).IsAssignableFrom(declaringType)) return "SeManPrefix";
            if (typeof(CharacterAnimEvent).IsAssignableFrom(declaringType)) return "AnimationPrefix";
            if (typeof(VisEquipment).IsAssignableFrom(declaringType)) return "EquipmentPrefix";

            return null;
        }

        /// <summary>
        /// Tracks each remote player's VanillaViking setting. The local player and non-players are
        /// ignored. The first sighting only records the setting. Runtime tweaks and weapon visual
        /// suppression are reapplied only when a later call sees the setting change.
        /// </summary>
        private static void RefreshRemoteVanillaVikingChoice(Character actor)
        {
            if (!(actor is Player p) || p == Player.m_localPlayer) return;
            bool enabled = IsVanillaViking(p);
            if (!VanillaVikingRemoteChoices.TryGetValue(p, out VanillaVikingRemoteChoice choice))
            {
                // The first sighting stores the current value and applies nothing.
                VanillaVikingRemoteChoices.Add(p, new VanillaVikingRemoteChoice(enabled));
                return;
            }
            // An unchanged value does no work, so this method can be called on every tick of a
            // patched path.
            if (choice.Enabled == enabled) return;
            choice.Enabled = enabled;
            ApplyPlayerRuntimeTweaks(p);
            ApplyCharacterRuntimeTweaks(p);
            RefreshWeaponVisualSuppression(p);
        }

        public static void VanillaVikingLocalPlayerPostfix() { RefreshVanillaVikingChoice(); }

        /// <summary>
        /// Stores, at most once per live SharedData, a detached copy used as that item type's
        /// baseline. The copy is made through the VanillaVikingSharedClone reflection handle, and
        /// the dictionary is keyed by the live shared object.
        /// </summary>
        private static void CaptureVanillaVikingSharedBaseline(ItemDrop.ItemData.SharedData shared)
        {
            if (VanillaVikingSharedBaselines.ContainsKey(shared)) return;
            var baseline = (ItemDrop.ItemData.SharedData)VanillaVikingSharedClone.Invoke(shared, null);
            // The memberwise clone points at the live attack objects. Copying the
            // supported Clone contract keeps an unloaded prefab baseline inert.
            baseline.m_attack = shared.m_attack == null ? null : shared.m_attack.Clone();
            baseline.m_secondaryAttack = shared.m_secondaryAttack == null ? null : shared.m_secondaryAttack.Clone();
            // The key is the original shared object, which is what RefreshVanillaVikingItems finds
            // on items after a restore.
            VanillaVikingSharedBaselines.Add(shared, baseline);
        }

        /// <summary>
        /// Undoes every swap that RefreshVanillaVikingItems installed. Item1 of each tuple is the
        /// original shared object and Item2 is the installed baseline.
        /// </summary>
        private static void RestoreVanillaVikingItems()
        {
            foreach (var pair in VanillaVikingItems)
            {
                // Never overwrite instance-level upgrades made by another mod/player action
                // while this replacement object was installed.
                if (ReferenceEquals(pair.Key.m_shared, pair.Value.Item2))
                    pair.Key.m_shared = pair.Value.Item1;
            }
            // The map is cleared even for items that were not restored, so those items are no
            // longer tracked.
            VanillaVikingItems.Clear();
        }

        /// <summary>
        /// Restores first and then re-installs, so a baseline never becomes the recorded original
        /// and swaps never stack. Returns right after the restore when there is no local player; in
        /// that case no weight update runs either. Items are swapped only when gameplay is enabled,
        /// the local player is a VanillaViking, and at least one baseline has been captured.
        /// </summary>
        private static void RefreshVanillaVikingItems(bool recalculateWeight = true)
        {
            bool hadInstalls = VanillaVikingItems.Count > 0;
            RestoreVanillaVikingItems();
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Inventory inventory = player.GetInventory();
            // The install pass never creates a shared template. Settings
            // disabled only restores the originals above with no reflection.
            if (GcoGameplayEnabled && LocalVanillaViking && VanillaVikingSharedBaselines.Count > 0)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // An item qualifies only when its current shared object is a captured key.
                    // Installed baselines are not keys themselves, so a swapped item is never
                    // matched a second time.
                    if (item != null && item.m_shared != null &&
                        VanillaVikingSharedBaselines.TryGetValue(item.m_shared, out ItemDrop.ItemData.SharedData baseline))
                    {
                        // Records both objects so the restore can confirm the baseline is still
                        // installed before putting the original back.
                        VanillaVikingItems[item] = new ValueTuple<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>(item.m_shared, baseline);
                        item.m_shared = baseline;
                    }
                }
            }
            // Inventory.m_totalWeight caches every item's weight, and m_inWeightUpdate
            // suppresses OnChanged. Reused state objects therefore do not produce a
            // constructor/Equip callback after mutating m_shared. Weight saves and the
            // following inventory save have already completed before this save point.
            if (recalculateWeight && (hadInstalls || VanillaVikingItems.Count > 0))
                VanillaVikingUpdateInventoryWeight.Invoke(inventory);
        }

        /// <summary>
        /// Reacts only to changes in the local player's own inventory. It passes recalculateWeight
        /// false, so only the shared-data swap happens here and the weight update is not invoked.
        /// </summary>
        public static void VanillaVikingInventoryChangedPrefix(Inventory __instance)
        {
            if (Player.m_localPlayer != null && ReferenceEquals(__instance, Player.m_localPlayer.GetInventory()))
                RefreshVanillaVikingItems(false);
        }

        /// <summary>
        /// A category override from an active weapon profile takes precedence over the structural
        /// classification below.
        /// </summary>
        private static WeaponCategory ClassifyWeapon(ItemDrop.ItemData item)
        {
            if (TryGetWeaponProfileCategoryOverride(item, out WeaponCategory profileCategory)) return profileCategory;
            return ClassifyWeaponIgnoringProfile(item);
        }

        /// <summary>
        /// Classifies in three passes, and the first hit wins. First come the null and
        /// grappling-hook cases, then decisive skill types, then animation state, and last a
        /// skill-based fallback that splits on handedness. For example, an Axes item with the
        /// DualAxes animation gives DualAxes instead of OneHandedAxe, and a Knives item without the
        /// Knives animation gives Knife.
        /// </summary>
        private static WeaponCategory ClassifyWeaponIgnoringProfile(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return WeaponCategory.Unarmed;
            // Some weapon-skill gear is neither a weapon nor a shield, and its attack
            // animations do not reveal the distinction.  Exact prefab identity keeps it out of
            // every weapon family.
            if (GetGearIdentity(item).GrapplingHook) return WeaponCategory.GrapplingHook;

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // Both two-handed item types count, so a left-hand two-hander maps the same way as a
            // right-hand one in the fallback switch.
            bool twoHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

            switch (shared.m_skillType)
            {
                case Skills.SkillType.Unarmed: return WeaponCategory.Unarmed;
                case Skills.SkillType.Pickaxes: return WeaponCategory.Pickaxe;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return WeaponCategory.Magic;
                case Skills.SkillType.Bows: return WeaponCategory.Bow;
                case Skills.SkillType.Crossbows: return WeaponCategory.Crossbow;
            }

            // This switch runs before the skill fallback. An item's animation can therefore move
            // it to a different family than its skill would pick.
            switch (shared.m_animationState)
            {
                case ItemDrop.ItemData.AnimationState.DualAxes: return WeaponCategory.DualAxes;
                case ItemDrop.ItemData.AnimationState.Knives: return WeaponCategory.DualKnives;
                case ItemDrop.ItemData.AnimationState.Greatsword: return WeaponCategory.TwoHandedSword;
                case ItemDrop.ItemData.AnimationState.TwoHandedAxe: return WeaponCategory.TwoHandedAxe;
                case ItemDrop.ItemData.AnimationState.TwoHandedClub: return WeaponCategory.Sledge;
                case ItemDrop.ItemData.AnimationState.Atgeir: return WeaponCategory.Atgeir;
                case ItemDrop.ItemData.AnimationState.Bow: return WeaponCategory.Bow;
                case ItemDrop.ItemData.AnimationState.Crossbow: return WeaponCategory.Crossbow;
                case ItemDrop.ItemData.AnimationState.Staves:
                case ItemDrop.ItemData.AnimationState.MagicItem: return WeaponCategory.Magic;
            }

            // This fallback is reached only when neither switch above returned. For example, a
            // Clubs-skill TwoHandedWeapon with an unlisted animation gives Sledge, and any
            // unlisted skill gives Other.
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Swords: return twoHanded ? WeaponCategory.TwoHandedSword : WeaponCategory.OneHandedSword;
                case Skills.SkillType.Axes: return twoHanded ? WeaponCategory.TwoHandedAxe : WeaponCategory.OneHandedAxe;
                case Skills.SkillType.Clubs: return twoHanded ? WeaponCategory.Sledge : WeaponCategory.Club;
                case Skills.SkillType.Knives: return WeaponCategory.Knife;
                case Skills.SkillType.Polearms: return WeaponCategory.Atgeir;
                case Skills.SkillType.Spears: return WeaponCategory.Spear;
                default: return WeaponCategory.Other;
            }
        }

        /* Item cache
         * ----------
         * Weapon identity is stable for a SharedData object, but ObjectDB prefab lookup
         * and Unity name comparisons are not free. Every Harmony patch asks for this
         * record, so computing it once per shared data removes a large amount of equal
         * work on tool swings, hits and magic casts. Clone/buff instances use distinct
         * shared objects and are resolved independently. */
        private static void InvalidateGearIdentities() { GearIdentityGeneration++; }

        /// <summary>
        /// Returns the cached record for item.m_shared and reuses it when its generation is
        /// current. It also reuses the record when the prefab was resolved, when the item has no
        /// drop prefab, or when the drop prefab is the same instance already tried. In every other
        /// case the existing record is re-resolved in place, so references held elsewhere see the
        /// update. Callers are expected to pass an item whose m_shared is non-null.
        /// </summary>
        private static GearIdentity GetGearIdentity(ItemDrop.ItemData item)
        {
            if (GearIdentities.TryGetValue(item.m_shared, out GearIdentity id))
            {
                // Failed ObjectDB lookup retries whenever Valheim can expose a new
                // derived dropPrefab instance; resolved records stay on the fast path.
                if (id.Generation == GearIdentityGeneration &&
                    (!id.PrefabUnresolved || item.m_dropPrefab == null || item.m_dropPrefab.GetInstanceID() == id.TriedDropPrefabId))
                    return id;
            }
            else
            {
                id = new GearIdentity();
                // A new record is stored before it is resolved; ResolveGearIdentity then fills it.
                GearIdentities.Add(item.m_shared, id);
            }
            ResolveGearIdentity(item, id);
            return id;
        }

        /// <summary>
        /// Rebuilds every field of a record from the item's current state. Clearing ProfileSource
        /// forces TryResolveWeaponProfile to look the profile up again. TriedDropPrefabId is 0 when
        /// there is no drop prefab, and GetGearIdentity compares against this value to decide on a
        /// retry.
        /// </summary>
        private static void ResolveGearIdentity(ItemDrop.ItemData item, GearIdentity id)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            id.Generation = GearIdentityGeneration;
            id.ProfileSource = null;
            id.ProfileEntry = null;
            id.TriedDropPrefabId = item.m_dropPrefab != null ? item.m_dropPrefab.GetInstanceID() : 0;
            // SharedData.m_name can be a localization key, so identity deliberately
            // prefers the concrete prefab name. The ObjectDB lookup also resolves the
            // perfectly common case where SharedData was cloned and no longer points at
            // the exact source prefab object, but has not been renamed.
            string prefabName = string.Empty;
            // exactMatch only chooses the wording of the debug message below.
            bool exactMatch = false;
            try
            {
                // SharedData has no owning ObjectDB link. Reference equality against
                // the authoritative ObjectDB prefab clone's shared data is exact.
                if (ObjectDB.instance != null && ObjectDB.instance.TryGetItemPrefab(shared, out GameObject exact) &&
                    exact != null && !string.IsNullOrWhiteSpace(exact.name))
                { prefabName = exact.name; exactMatch = true; }
                else if (item.m_dropPrefab != null && !string.IsNullOrWhiteSpace(item.m_dropPrefab.name)) prefabName = item.m_dropPrefab.name;
            } catch { prefabName = string.Empty; /* Identity is advisory; damage must never fail here. */ }
            // An empty name marks the record unresolved, which lets GetGearIdentity retry when a
            // different drop prefab instance appears.
            id.PrefabName = prefabName;
            id.BuiltinWeaponExcluded = IsBuiltinWeaponExcluded(prefabName);
            id.PrefabUnresolved = prefabName.Length == 0;
            string sharedName = shared.m_name ?? string.Empty;
            // Matches either the prefab name or the shared-name key, so a record whose prefab
            // could not be resolved can still be detected.
            id.GrapplingHook = prefabName.Equals("GrapplingHook", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(sharedName, "$item_graplinghook", StringComparison.OrdinalIgnoreCase);
            id.NamedTowerShield = prefabName.Equals("ShieldGoldTower", StringComparison.OrdinalIgnoreCase) || prefabName.Equals("ShieldTowerGold", StringComparison.OrdinalIgnoreCase) || prefabName.Equals("ShieldSerpentscale", StringComparison.OrdinalIgnoreCase);
            id.NamedBuckler = prefabName.Equals("ShieldGoldBuckler", StringComparison.OrdinalIgnoreCase) || prefabName.Equals("ShieldBucklerGold", StringComparison.OrdinalIgnoreCase);
            // The Heavy set is checked first, so a name in both sets counts as Heavy. A name in
            // neither set leaves the value null.
            id.NamedArmorWeight = HeavyArmorPrefabIds.Contains(prefabName) ? (ArmorWeightClass?)ArmorWeightClass.Heavy : (MediumArmorPrefabIds.Contains(prefabName) ? (ArmorWeightClass?)ArmorWeightClass.Medium : null);
            // The checks below use lowercase literals against SafeLower of both names joined by a
            // space. A hit can therefore come from either name, and one text feeds several flags;
            // for example, "dundr" sets both Dundr and LightningByName.
            string text = SafeLower(prefabName + " " + sharedName);
            id.Dundr = text.Contains("stafflightning") || text.Contains("dundr");
            id.HimminAfl = text.Contains("atgeirhimmin") || text.Contains("himmin") || text.Contains("himin");
            id.LightningByName = text.Contains("lightning") || text.Contains("thunder") ||
                text.Contains("himmin") || text.Contains("himin") || text.Contains("dundr");
            id.AbyssalHarpoon = text.Contains("harpoon");
            id.Staff = ResolveStaffConfigByName(prefabName, sharedName);
            // Bomb is set only when no staff config matched, so an item is never both.
            id.Bomb = id.Staff == null && text.Contains("bomb");
            // The debug key includes the shared object's identity hash, so log throttling is per
            // shared object.
            if (DebugYamlEnabled() && TryBeginDebugLog("yaml:resolve-item:" + RuntimeHelpers.GetHashCode(shared), 1f))
            {
                string identitySource = prefabName.Length == 0 ? "Could not resolve an exact ObjectDB prefab for item sharedName='" + sharedName + "', dropPrefab='" + (item.m_dropPrefab?.name ?? "<null>") + "'."
                    : exactMatch ? "ObjectDB.TryGetItemPrefab(sharedData) resolved exact prefab '" + prefabName + "'."
                    : "Exact ObjectDB SharedData lookup missed; falling back to item.m_dropPrefab '" + prefabName + "'.";
                Log.LogInfo("[YAML] " + identitySource);
            }
        }

        /// <summary>
        /// Looks up the exact prefab name first. Otherwise it returns the first config, in
        /// dictionary enumeration order, whose SafeLower key appears inside SafeLower of either the
        /// prefab name or the shared name. Returns null when nothing matches.
        /// </summary>
        private static StaffConfig ResolveStaffConfigByName(string prefabName, string sharedName)
        {
            // An exact prefab match wins; the substring scan below covers renamed clones.
            if (prefabName.Length > 0 && StaffConfigs.TryGetValue(prefabName, out StaffConfig exact))
                return exact;
            string prefabLower = SafeLower(prefabName);
            string sharedLower = SafeLower(sharedName);
            foreach (KeyValuePair<string, StaffConfig> config in StaffConfigs)
            {
                string name = SafeLower(config.Key);
                if (prefabLower.Contains(name) || sharedLower.Contains(name)) return config.Value;
            }
            return null;
        }

        /// <summary>
        /// The profile lookup is cached on the gear record and tied to the ActiveWeaponProfiles
        /// dictionary it came from. An entry that is found but disabled or not compiled stays
        /// cached, yet the method still reports false.
        /// </summary>
        private static bool TryResolveWeaponProfile(ItemDrop.ItemData item, out WeaponProfileDefinition profile)
        {
            GearIdentity gear = GetGearIdentity(item);
            // Exact built-ins excluded by configuration never receive a profile.
            if (gear.BuiltinWeaponExcluded) { profile = null; return false; }

            IReadOnlyDictionary<string, WeaponProfileDefinition> profiles = ActiveWeaponProfiles;
            // The comparison is by reference, so only replacing the dictionary object causes a
            // re-lookup; edits made inside the same dictionary do not. An empty prefab name always
            // caches null.
            if (!ReferenceEquals(gear.ProfileSource, profiles))
            {
                gear.ProfileSource = profiles;
                gear.ProfileEntry = gear.PrefabName.Length > 0 && profiles.TryGetValue(gear.PrefabName, out WeaponProfileDefinition selected) ? selected : null;
                if (DebugYamlEnabled() && gear.PrefabName.Length > 0)
                {
                    WeaponProfileDefinition result = gear.ProfileEntry;
                    if (result == null || !result.Enabled || !result.Compiled)
                    {
                        // Common for ordinary vanilla weapons.  The log makes missing profile
                        // bugs distinguishable from a disabled/invalid entry.
                        if (TryBeginDebugLog("yaml:profile-miss:" + gear.PrefabName, 1f))
                            Log.LogInfo("[YAML] " + string.Format("Exact prefab '{0}' resolved for runtime item, but no enabled active YAML profile matched. authority={1}, activeProfiles={2}, effectiveEnabled={3}",
                                gear.PrefabName, _clientMultiplayerConfigSyncActive ? "CCS-server" : "local", profiles.Count, UseYamlConfigs != null && UseYamlConfigs.Value) +
                                (result != null ? string.Format(", entry='{0}', enabled={1}, compiled={2}.", result.SourcePath, result.Enabled, result.Compiled) : "."));
                    }
                    else if (TryBeginDebugLog("yaml:profile-hit:" + gear.PrefabName, 1f))
                        Log.LogInfo("[YAML] Exact prefab '" + gear.PrefabName + "' matched active YAML profile from '" + result.SourcePath + "'.");
                }
            }

            WeaponProfileDefinition selectedForRuntime = gear.ProfileEntry;
            // Both Enabled and Compiled must be true before the profile is returned to callers.
            bool active = selectedForRuntime != null && selectedForRuntime.Enabled && selectedForRuntime.Compiled;
            profile = active ? selectedForRuntime : null;
            return active;
        }

        /// <summary>
        /// Returns an empty string for a null item or null shared data. It also returns an empty
        /// string when the prefab could not be resolved.
        /// </summary>
        private static string GetItemPrefabId(ItemDrop.ItemData item)
        {
            return item?.m_shared == null ? string.Empty : GetGearIdentity(item).PrefabName;
        }

        /// <summary>
        /// This predicate and the ones below it return false for a null item or null shared data,
        /// and otherwise read the cached identity flag.
        /// </summary>
        private static bool IsGrapplingHook(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && GetGearIdentity(item).GrapplingHook;
        }

        private static bool IsDundrWeapon(ItemDrop.ItemData weapon) { return weapon?.m_shared != null && (GetGearIdentity(weapon).Dundr); }
        private static bool IsHimminAflWeapon(ItemDrop.ItemData weapon) { return weapon?.m_shared != null && (GetGearIdentity(weapon).HimminAfl); }

        private static bool IsAbyssalHarpoon(ItemDrop.ItemData item) { return item?.m_shared != null && GetGearIdentity(item).AbyssalHarpoon; }
        private static bool IsBombItem(ItemDrop.ItemData item) { return item?.m_shared != null && GetGearIdentity(item).Bomb; }

        /// <summary>
        /// Chooses where and how often a weapon-effect proc spawns. Any origin that is not a
        /// projectile uses the victim's own pose with a count of 1, so victim must be non-null
        /// there.
        /// </summary>
        private static WeaponEffectProcPlacement CaptureWeaponEffectProcPlacement(object origin, Character victim)
        {
            Projectile projectile = origin as Projectile;
            if (projectile == null) return new WeaponEffectProcPlacement(victim.transform.position, victim.transform.rotation, 1);
            // Rotation rules override in order: copy the projectile's rotation or use identity,
            // then a random yaw, then the facing yaw. The last flag that is set wins.
            Quaternion rotation = projectile.m_copyProjectileRotation ? projectile.transform.rotation : Quaternion.identity;
            // Unity's integer Random.Range excludes its maximum, so the yaw is a whole degree from
            // 0 to 359.
            if (projectile.m_spawnRandomRotation) rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
            if (projectile.m_spawnFacingRotation) rotation = Quaternion.Euler(0f, projectile.transform.rotation.eulerAngles.y, 0f);
            Vector3 normal = WeaponEffectProjectilePatches.GetImpactNormal(projectile);
            // The spawn offset is turned from projectile-local into world space, and the point is
            // nudged 0.25 along the impact normal. The count is clamped to 0..200; for example,
            // 500 becomes 200 and -3 becomes 0.
            return new WeaponEffectProcPlacement(projectile.transform.position + projectile.transform.TransformDirection(projectile.m_spawnOffset) + normal * .25f, rotation, Math.Max(0, Math.Min(200, projectile.m_spawnCount)));
        }

        /// <summary>
        /// Writes default values into every weapon-effect config entry. The goo flag picks between
        /// default sets.
        /// </summary>
        private static void ResetWeaponEffectConditions(bool goo)
        {
            foreach (KeyValuePair<WeaponCategory, WeaponEffectConfig> kvp in WeaponEffectConfigs)
            {
                // The silver preset applies only to bows and crossbows, and only to configs with
                // no effect rows (see the Rows.Count checks below).
                bool silver = goo && (kvp.Key == WeaponCategory.Bow || kvp.Key == WeaponCategory.Crossbow);
                WeaponEffectConfig c = kvp.Value;
                // With the preset, a Bow gets "Immobilized=15" and a Crossbow gets
                // "Immobilized=0". Every other config gets an empty map.
                c.Unconditional.Value = c.Rows.Count == 0 && silver ? (kvp.Key == WeaponCategory.Bow ? "Immobilized=15" : "Immobilized=0") : "";
                c.OnWet.Value = "";
                // The chained assignment gives OnStaggered and OnUnaware the same value:
                // "Immobilized=100" under the preset, otherwise empty.
                c.OnStaggered.Value = c.OnUnaware.Value = c.Rows.Count == 0 && silver ? "Immobilized=100" : "";
                foreach (KeyValuePair<string, WeaponEffectRowConfig> row in c.Rows)
                {
                    if (row.Value.Duration != null) row.Value.Duration.Value = GetDefaultEffectRowDuration(kvp.Key, row.Key, goo);
                    for (int i = 0; i < row.Value.Conditions.Length; i++) row.Value.Conditions[i].Percent.Value = GetDefaultEffectRowChance(kvp.Key, row.Key, i, goo);
                    if (row.Value.PvpDuration != null) row.Value.PvpDuration.Value = GetDefaultPvpEffectRowDuration(row.Key, goo);
                    if (row.Value.PvpDamage != null) row.Value.PvpDamage.Value = -2f;
                    for (int i = 0; i < row.Value.Conditions.Length; i++)
                    {
                        WeaponEffectConditionConfig condition = row.Value.Conditions[i];
                        if (condition.PvpPercent != null) condition.PvpPercent.Value = GetDefaultPvpEffectRowChance(row.Key, i, goo);
                        if (condition.PvpMultiplier != null) condition.PvpMultiplier.Value = -2f;
                    }
                }
                // Every PvP map is reset to the same-as-PvE marker text, and null slots are
                // skipped.
                foreach (ConfigEntry<string> pvpMap in c.PvpMaps) if (pvpMap != null) pvpMap.Value = PvpSameAsPveText;
                if (c.NativeChanceMap != null) c.NativeChanceMap.Value = GetDefaultNativeChanceMap(kvp.Key, goo);
                if (c.PvpNativeChanceMap != null) c.PvpNativeChanceMap.Value = PvpSameAsPveText;
            }
        }

        /// <summary>
        /// Returns -1 when neither the name nor the alias has an override.
        /// </summary>
        private static float GetWeaponEffectChanceOverride(ConfigEntry<string> entry, string name, string alias)
        {
            return TryGetWeaponEffectChanceOverride(entry, name, alias, out float chance) ? chance : -1f;
        }

        /// <summary>
        /// Parses text such as "Poison=25;Immobilized=-1" into fractions, here 0.25 and -1. The
        /// cache is kept per ConfigEntry and is rebuilt only when the text differs, so warnings
        /// repeat only after an edit. The name is looked up first, then the alias when it is
        /// non-empty.
        /// </summary>
        private static bool TryGetWeaponEffectChanceOverride(ConfigEntry<string> entry, string name, string alias, out float chance)
        {
            // Configuration Manager and YAML application can change the value
            // without producing an observable ConfigEntry event in this scope.
            WeaponEffectChanceMap cache = WeaponEffectChanceMaps.GetOrCreateValue(entry);
            // A null value is treated as empty text, which clears the cache and matches nothing.
            string raw = entry.Value ?? string.Empty;
            if (!string.Equals(cache.Text, raw, StringComparison.Ordinal))
            {
                cache.Text = raw;
                cache.Values.Clear();
                foreach (string item in raw.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    int separator = item.IndexOf('=');
                    // A separator at index 0 or missing rejects the item. Values are accepted only
                    // from 0 to 100, or exactly -1. NaN and infinities are rejected explicitly,
                    // and NumberStyles.Float tolerates surrounding whitespace.
                    if (separator <= 0 || !float.TryParse(item.Substring(separator + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
                        float.IsNaN(value) || float.IsInfinity(value) || (value < 0f && value != -1f) || value > 100f || item.Substring(0, separator).Trim().Length == 0)
                    {
                        Log.LogWarning($"[{entry.Definition.Section}] {entry.Definition.Key}: invalid effect chance '{item}'. Use EffectName=0..100 or EffectName=-1; this entry is ignored.");
                        continue;
                    }
                    // Names are trimmed, and a later duplicate overwrites an earlier one.
                    // Percentages are stored as fractions, while -1 is kept as -1.
                    cache.Values[item.Substring(0, separator).Trim()] = value < 0f ? -1f : value / 100f;
                }
            }
            if (cache.Values.TryGetValue(name, out chance)) return true;
            return alias.Length > 0 && cache.Values.TryGetValue(alias, out chance);
        }

        /// <summary>
        /// Replaces an exact native chance with a configured one. For example, with the map
        /// "10=25", a native 0.1 becomes key 10 and maps to 0.25, while a native 0.2 passes through
        /// unchanged. A null entry or empty text returns native directly.
        /// </summary>
        private static float MapNativeEffectChance(ConfigEntry<string> entry, float native)
        {
            string raw = entry?.Value ?? string.Empty;
            if (raw.Length == 0) return native;
            NativeChanceMapCache cache = NativeChanceMapCaches.GetOrCreateValue(entry);
            // Yaml can change the bound ConfigEntry without an observable event in
            // every Configuration Manager/Yaml path. Reparse only on distinct text.
            if (!string.Equals(cache.Text, raw, StringComparison.Ordinal)) ParseNativeChanceMap(entry, raw, cache);
            float key = native * 100f;
            // Unmapped content chances deliberately pass through unchanged instead
            // of falling to zero.
            for (int i = 0; i < cache.Pairs.Count; i++)
                if (Mathf.Abs(cache.Pairs[i].Key - key) < .001f) return cache.Pairs[i].Value / 100f;
            return native;
        }

        /// <summary>
        /// Rebuilds the pair list from text of the form "native=new;...", with both values as
        /// percentages.
        /// </summary>
        private static void ParseNativeChanceMap(ConfigEntry<string> entry, string raw, NativeChanceMapCache cache)
        {
            cache.Text = raw;
            cache.Pairs.Clear();
            foreach (string item in raw.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(item)) continue;
                int separator = item.IndexOf('=');
                // The negated comparisons also reject NaN, because every comparison with NaN is
                // false.
                if (separator <= 0 || !float.TryParse(item.Substring(0, separator).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float native) ||
                    !float.TryParse(item.Substring(separator + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float mapped) ||
                    !(native >= 0f) || !(native <= 100f) || !(mapped >= 0f) || !(mapped <= 100f))
                {
                    Log.LogWarning($"[{entry.Definition.Section}] {entry.Definition.Key}: invalid native chance pair '{item}'. Use native=new, both 0..100 percent; this pair is ignored.");
                    continue;
                }
                // A repeated native key replaces the earlier pair in its original position, so the
                // later text wins without reordering the list.
                int existing = cache.Pairs.FindIndex(pair => Mathf.Abs(pair.Key - native) < .001f);
                if (existing >= 0) cache.Pairs[existing] = new KeyValuePair<float, float>(native, mapped);
                else cache.Pairs.Add(new KeyValuePair<float, float>(native, mapped));
            }
        }

        /// <summary>
        /// Wrapper that selects the PvE maps and values.
        /// </summary>
        private static WeaponEffectChanceRule GetWeaponEffectChanceRule(WeaponEffectConfig config, string name, string alias, float nativeChance)
        {
            return ResolveWeaponEffectChanceRule(config, name, alias, nativeChance, false);
        }

        /// <summary>
        /// Builds a chance rule for one effect. The native chance is remapped first. The
        /// unconditional chance a is computed from it, and a then serves as the base for the wet,
        /// staggered and unaware chances. Without a matching row, the base is also scaled by the
        /// category's chance multiplier. The pvp flag picks, at each step, between the PvE entry
        /// and its PvP counterpart.
        /// </summary>
        private static WeaponEffectChanceRule ResolveWeaponEffectChanceRule(WeaponEffectConfig config, string name, string alias, float nativeChance, bool pvp)
        {
            // Native vanilla chances are separate from the Goo normalizers: they are
            // user-provided explicit old=new pairs and may deliberately approach 100%.
            nativeChance = MapNativeEffectChance(config.NativeChanceMap == null ? null : EffectRowMap(config.NativeChanceMap, config.PvpNativeChanceMap, pvp), nativeChance);
            WeaponEffectRowConfig row = ResolveWeaponEffectRow(config, alias);
            ConfigEntry<string> unconditional = EffectRowMap(config.Unconditional, config.PvpMaps[0], pvp);
            float a = ResolveEffectRowChance(unconditional, row, 0, name, alias, nativeChance * (row != null ? 1f : NormalizeWeaponEffectMultiplier(EffectRowValue(config.Chance, config.PvpChance, pvp))), pvp);
            float w = ResolveEffectRowChance(EffectRowMap(config.OnWet, config.PvpMaps[1], pvp), row, 1, name, alias, a, pvp);
            float s = ResolveEffectRowChance(EffectRowMap(config.OnStaggered, config.PvpMaps[2], pvp), row, 2, name, alias, a, pvp);
            float u = ResolveEffectRowChance(EffectRowMap(config.OnUnaware, config.PvpMaps[3], pvp), row, 3, name, alias, a, pvp);
            // The fifth argument is true when there is an unconditional override, a row percent of
            // at least 0, or a non-negative w, s or u. A Lightning alias always gets a duration
            // multiplier of 1. Otherwise row settings are preferred over category settings for
            // both duration and damage.
            return new WeaponEffectChanceRule(a, w, s, u, GetWeaponEffectChanceOverride(unconditional, name, alias) >= 0f || (row != null && EffectRowValue(row.Conditions[0].Percent, row.Conditions[0].PvpPercent, pvp) >= 0f) || w >= 0f || s >= 0f || u >= 0f,
                alias.Equals("Lightning", StringComparison.OrdinalIgnoreCase) ? 1f : NormalizeWeaponEffectMultiplier(row?.Duration != null ? EffectRowValue(row.Duration, row.PvpDuration, pvp) : EffectRowValue(config.Duration, config.PvpDuration, pvp)),
                NormalizeWeaponEffectMultiplier(row != null ? EffectRowValue(row.Damage, row.PvpDamage, pvp) : EffectRowValue(config.Damage, config.PvpDamage, pvp)), 0);
        }

        /// <summary>
        /// Gives "Immobilized" to effects named Root or Immobilized, and to SE_Stats effects that
        /// cut speed fully. For example, a modifier of -1 qualifies and -0.5 does not. All other
        /// effects get an empty alias.
        /// </summary>
        private static string GetWeaponStatusAlias(StatusEffect effect)
        {
            return effect.name.Equals("Root", StringComparison.OrdinalIgnoreCase) || effect.name.Equals("Immobilized", StringComparison.OrdinalIgnoreCase) ||
                (effect is SE_Stats stats && stats.m_speedModifier <= -1f) ? "Immobilized" : string.Empty;
        }

        /// <summary>
        /// Gives "Lightning" only for chain-AoE templates, and only when the weapon looks
        /// lightning-capable or a child Aoe deals lightning damage above 0.
        /// </summary>
        private static string GetWeaponSpawnAlias(ItemDrop.ItemData weapon, GameObject prefab)
        {
            return IsChainAoeTemplate(prefab) && (WeaponLooksLightningCapable(weapon) || (prefab.GetComponentInChildren<Aoe>() is Aoe aoe && aoe.m_damage.m_lightning > 0f)) ? "Lightning" : string.Empty;
        }

        // Keep the configured chance a true probability. A perfect YAML/UI chance remains exact;
        // any positive chance still gets a random roll.
        private static bool RollWeaponEffectChance(float chance)
        {
            // Chances of 1 or more skip the roll, and chances of 0 or below (including -1) never
            // fire. For example, 0.25 fires when Random.value is below 0.25.
            return chance >= 1f || (chance > 0f && UnityEngine.Random.value < chance);
        }

        /// <summary>
        /// Passes the target's wet, staggered and unaware flags to the rule, which picks the
        /// chance.
        /// </summary>
        private static float ResolveWeaponEffectChance(WeaponEffectChanceRule rule, WeaponEffectTargetState state)
        {
            return rule.Resolve(state.Wet, state.Staggered, state.Unaware);
        }
    }
}
