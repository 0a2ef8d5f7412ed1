/*
 * Holds the dual-wield (SDW) side of the plugin: config-section parsing, per-setting default
 * values, weapon classification, and reflection wrappers around attack internals. The reflection
 * helpers look up attack fields and methods by name through the cached lookups, swallow any
 * exception, and report through their return value whether the real member ran or a fallback
 * applied. Config sections are matched against SdwCategories by TryGetSdwConfigSection. The
 * default, retirement and entry-ownership checks all build on that match. TryGetSdwGooDefault
 * turns a section plus a normalized key into an attack slot and a setting name, then picks a
 * category-specific default. BindSmoothbrainDualWieldCategories binds the shared toggles and
 * registers each dual-wield category.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Picks the terrain mask field when the attack already hit terrain, otherwise the normal
        /// mask. It returns that field's value only when the field exists, is static and holds an
        /// int. A missing field, a non-static or non-int field, or any reflection exception gives
        /// -1.
        /// </summary>
        private static int GetAlternateSledgeAttackMask(Attack attackInstance)
        {
            try
            {
                bool hitTerrain = attackInstance.m_hitTerrain;
                FieldInfo maskField = GetCachedField(
                    attackInstance.GetType(),
                    hitTerrain ? "m_attackMaskTerrain" : "m_attackMask"
                );

                if (maskField != null && maskField.IsStatic && maskField.GetValue(null) is int mask)
                {
                    return mask;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Decides whether a GameObject may take a direct hit from the alternate sledge attack.
        /// Characters must not be the attacker and must be hostile or valid PvP targets. Dodgeable
        /// weapons miss targets that are dodging, and tamed-only weapons need a tamed target.
        /// Non-character objects qualify only when they carry IDestructible and the weapon is not
        /// tamed-only.
        /// </summary>
        private static bool IsValidAlternateSledgeDirectHitTarget(Character attacker, ItemDrop.ItemData weapon, GameObject go)
        {
            // Any missing input rejects the target; weapon?.m_shared also keeps the later
            // m_dodgeable and m_tamedOnly reads from dereferencing null.
            if (attacker == null || weapon?.m_shared == null || go == null)
            {
                return false;
            }

            Character character = go.GetComponent<Character>();
            if (character != null)
            {
                if (character == attacker)
                {
                    return false;
                }

                // Starts as not-enemy so an exception from the hostility check leaves the target
                // non-hostile instead of aborting the whole test.
                bool enemy = false;
                try
                {
                    enemy = IsEnemyForCombatHit(attacker, character);
                }
                catch
                {
                }

                try
                {
                    // The |= only widens hostility: an aggravatable AI counts as an enemy when the
                    // attacker follows player combat rules. An exception here leaves the earlier
                    // result unchanged.
                    enemy |=
                        character.GetBaseAI() != null &&
                        character.GetBaseAI().IsAggravatable() &&
                        UsesPlayerCombatRules(attacker);
                }
                catch
                {
                }

                // PvP needs all four conditions: both sides use player combat rules and both have
                // PvP enabled.
                bool pvp =
                    UsesPlayerCombatRules(attacker) &&
                    UsesPlayerCombatRules(character) &&
                    IsPvpEnabledForDamageReceiver(attacker) &&
                    IsPvpEnabledForDamageReceiver(character);

                if (!enemy && !pvp)
                {
                    return false;
                }

                // A dodged hit is rejected, and a dodging Player is told it was hit while dodging,
                // so the dodge still registers even though no damage follows.
                if (weapon.m_shared.m_dodgeable && IsFallenAwareDodgeHit(character))
                {
                    if (character is Player player)
                    {
                        player.HitWhileDodging();
                    }

                    return false;
                }

                if (weapon.m_shared.m_tamedOnly && !character.IsTamed())
                {
                    return false;
                }

                return true;
            }

            // For a non-character object, a tamed-only weapon never qualifies, whatever components
            // it has.
            return !weapon.m_shared.m_tamedOnly && go.GetComponent<IDestructible>() != null;
        }

        /// <summary>
        /// Returns true only when the attack's own ModifyDamage(HitData, float) was found and
        /// invoked. Otherwise the damage is scaled directly by skillFactor and false is returned. A
        /// throw during lookup or invocation also falls through to the direct scaling.
        /// </summary>
        private static bool TryInvokeAttackModifyDamage(object attackInstance, HitData hitData, float skillFactor)
        {
            try
            {
                MethodInfo modifyDamageMethod = GetCachedMethod(attackInstance.GetType(), "ModifyDamage", typeof(HitData), typeof(float));
                if (modifyDamageMethod != null)
                {
                    modifyDamageMethod.Invoke(attackInstance, new object[] { hitData, skillFactor });
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Fallback path: scales the damage values directly by skillFactor, with any
                // exception ignored.
                hitData.m_damage.Modify(skillFactor);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Calls the attack's SpawnOnHit(GameObject) when it exists; a missing method or a throw is
        /// silently ignored.
        /// </summary>
        private static void TryInvokeAttackSpawnOnHit(object attackInstance, GameObject target)
        {
            try
            {
                MethodInfo spawnOnHitMethod = GetCachedMethod(attackInstance.GetType(), "SpawnOnHit", typeof(GameObject));
                spawnOnHitMethod?.Invoke(attackInstance, new object[] { target });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads an effect-list field from the attack by name. It then calls that list's Create
        /// overload taking position, rotation, parent, a float, an int and an owner ZDOID. The
        /// fixed arguments 1f and -1 are passed for the float and int. A null field, a missing
        /// overload or a throw does nothing.
        /// </summary>
        private static void TryCreateAttackEffectList(
            object attackInstance,
            string fieldName,
            Vector3 point,
            Quaternion rotation,
            Transform parent,
            ZDOID effectOwner
        )
        {
            object effectList = GetFieldValueRaw(attackInstance, fieldName);
            if (effectList == null)
            {
                return;
            }

            try
            {
                MethodInfo createMethod = GetCachedMethod(
                    effectList.GetType(),
                    "Create",
                    typeof(Vector3),
                    typeof(Quaternion),
                    typeof(Transform),
                    typeof(float),
                    typeof(int),
                    typeof(ZDOID)
                );

                createMethod?.Invoke(effectList, new object[] { point, rotation, parent, 1f, -1, effectOwner });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the attack's parameterless DoMeleeAttack. It returns false for a null instance, a
        /// missing method or a thrown exception, so callers can tell whether the hit pass actually
        /// ran.
        /// </summary>
        private static bool TryInvokeAttackDoMeleeAttack(object attackInstance)
        {
            if (attackInstance == null)
            {
                return false;
            }

            try
            {
                MethodInfo doMeleeAttackMethod = GetCachedMethod(attackInstance.GetType(), "DoMeleeAttack");

                if (doMeleeAttackMethod == null)
                {
                    return false;
                }

                doMeleeAttackMethod.Invoke(attackInstance, Array.Empty<object>());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a config section name to its dual-wield category, case-insensitively. An exact
        /// match to the category's Section yields an empty feature. A section that starts with the
        /// category's FeaturePrefix yields the remainder as the feature, for example FeaturePrefix
        /// plus "Equipment Movement" gives "Equipment Movement". Categories are tried in
        /// SdwCategories order, so the first match wins.
        /// </summary>
        private static bool TryGetSdwConfigSection(
            string section,
            out SdwCategoryDefinition definition,
            out string feature)
        {
            definition = default(SdwCategoryDefinition);
            feature = string.Empty;
            // Cheap pre-filter: sections outside the "Dual Wielding - " family are rejected before
            // scanning the category list.
            if (!section.StartsWith("Dual Wielding - ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (SdwCategoryDefinition category in SdwCategories)
            {
                if (section.Equals(category.Section, StringComparison.OrdinalIgnoreCase))
                {
                    definition = category;
                    feature = string.Empty;
                    return true;
                }

                if (section.StartsWith(category.FeaturePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    definition = category;
                    feature = section.Substring(category.FeaturePrefix.Length);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only forwards to InitializeSdwRuntime; SdwReady and the pair state used below depend on
        /// that runtime.
        /// </summary>
        private static void InitializeSmoothbrainDualWieldCompatibility()
        {
            InitializeSdwRuntime();
        }

        /// <summary>
        /// The fixed set of four dual-wield categories, checked directly rather than through
        /// SdwCategories.
        /// </summary>
        private static bool IsSmoothbrainDualWieldCategory(WeaponCategory category)
        {
            return category == WeaponCategory.DualWieldAxes ||
                category == WeaponCategory.DualWieldSwords ||
                category == WeaponCategory.DualWieldDaggers ||
                category == WeaponCategory.DualWieldClubs;
        }

        /// <summary>
        /// Returns the single-weapon category a dual-wield category is built on. Categories not in
        /// SdwCategories come back unchanged, so callers can pass any category.
        /// </summary>
        private static WeaponCategory SmoothbrainDualWieldBaseCategory(WeaponCategory category)
        {
            foreach (SdwCategoryDefinition definition in SdwCategories)
            {
                if (category == definition.Category)
                {
                    return definition.BaseCategory;
                }
            }

            return category;
        }

        /// <summary>
        /// Flags stored SDW entries that are no longer used, by three rules. First, axe hit-ray
        /// settings inherited per IsSdwAxeInheritedRayConfig. Second, the alternate stamina formula
        /// key in a category's main section, where the feature is empty. Third, the custom movement
        /// modifier keys under the "Equipment Movement" feature.
        /// </summary>
        private static bool IsRetiredSdwConfigEntry(string section, string key)
        {
            if (IsSdwAxeInheritedRayConfig(section, key))
            {
                return true;
            }

            if (TryGetSdwConfigSection(section, out SdwCategoryDefinition definition, out string feature) &&
                feature.Length == 0 &&
                NormalizeCommandKey(key) == "alternatestaminaformula")
            {
                return true;
            }

            // The section is parsed a second time here because the earlier check may have failed
            // on its feature-length or key condition and left nothing usable.
            if (!TryGetSdwConfigSection(section, out definition, out feature) ||
                !feature.Equals("Equipment Movement", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string normalized = NormalizeCommandKey(key);
            return normalized == "usecustommovementmodifier" || normalized == "movementmodifierpercent";
        }

        /// <summary>
        /// Yields the category of the player's current dual-wield pair. It fails when the runtime
        /// is not ready, the character is not a Player or no pair exists. A null attackWeapon is
        /// accepted, but a non-null one must be the pair's left or right item.
        /// </summary>
        private static bool TryGetSmoothbrainDualWieldCategory(
            Character character,
            ItemDrop.ItemData attackWeapon,
            out WeaponCategory category)
        {
            category = WeaponCategory.Other;
            if (!SdwReady || !(character is Player player))
            {
                return false;
            }

            SdwPair pair = RefreshSdwPair(player);
            if (pair == null || (attackWeapon != null && attackWeapon != pair.Left && attackWeapon != pair.Right))
            {
                return false;
            }

            category = pair.Category;
            return true;
        }

        private static WeaponCategory ClassifyWeaponForEquipmentContext(ItemDrop.ItemData item)
        {
            // Equipment context prefers the item's own SDW classification and falls back to the
            // general classifier.
            return TryClassifySdwItem(item, out WeaponCategory category) ? category : ClassifyWeapon(item);
        }

        /// <summary>
        /// Order of precedence: a category stored on the attack instance, then the player's active
        /// dual-wield pair, then plain weapon classification of attackWeapon.
        /// </summary>
        private static WeaponCategory ClassifyWeaponForAttackContext(Character character, ItemDrop.ItemData attackWeapon, object attackInstance = null)
        {
            if (attackInstance != null && TryGetAttackCategory(attackInstance, out WeaponCategory category))
            {
                return category;
            }

            return TryGetSmoothbrainDualWieldCategory(character, attackWeapon, out WeaponCategory fallback) ? fallback : ClassifyWeapon(attackWeapon);
        }

        /// <summary>
        /// An entry belongs to SDW if its section is the shared dual-wield section or a category
        /// section. Otherwise it must be a command key: it starts with "applymod" or "reset" and
        /// ends with a category's normalized command name in one of three suffix forms. For a
        /// command normalizing to "x", "resetforx", "applymod...optionstox" and
        /// "resetforxtovanilla" all match.
        /// </summary>
        private static bool IsSdwConfigEntry(string section, string normalizedKey)
        {
            if (section.Equals(DualWieldSection, StringComparison.OrdinalIgnoreCase) ||
                TryGetSdwConfigSection(section, out _, out _))
            {
                return true;
            }

            if (!normalizedKey.StartsWith("applymod", StringComparison.Ordinal) &&
                !normalizedKey.StartsWith("reset", StringComparison.Ordinal))
            {
                return false;
            }

            foreach (SdwCategoryDefinition category in SdwCategories)
            {
                string commandSuffix = NormalizeCommandKey(category.CommandName);
                if (normalizedKey.EndsWith(
                        "for" + commandSuffix,
                        StringComparison.Ordinal
                    ) || normalizedKey.EndsWith(
                        "optionsto" + commandSuffix,
                        StringComparison.Ordinal
                    ) || normalizedKey.EndsWith(
                        "for" + commandSuffix + "tovanilla",
                        StringComparison.Ordinal
                    ))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Relies on the policy recorded for the entry; entries without a recorded policy count as
        /// non-SDW.
        /// </summary>
        private static bool IsSdwEntry(BepInEx.Configuration.ConfigEntryBase entry)
        {
            return ConfigEntryPolicies.TryGetValue(entry, out ConfigEntryPolicy policy) && policy.Sdw;
        }

        /// <summary>
        /// True for SDW entries while the SDW runtime is not ready.
        /// </summary>
        private static bool IsUnavailableSdwEntry(BepInEx.Configuration.ConfigEntryBase entry)
        {
            return !SdwReady && IsSdwEntry(entry);
        }

        /// <summary>
        /// Splits a normalized key into its attack slot and the setting name after it, returning
        /// the first matching prefix. Longer prefixes come before shorter ones that begin them, so
        /// "runningattack" is tried before "running" and "jumpattack" before "jump". For example,
        /// "runningattackstaminaratemultiplier" yields slot "Running" and setting
        /// "staminaratemultiplier" rather than "attackstaminaratemultiplier". With no match the
        /// slot is empty and the key is returned whole.
        /// </summary>
        private static bool TryStripAttackSlotPrefix(string normalizedKey, out string slot, out string remainder)
        {
            foreach ((string prefix, string value) in new[]
            {
                ("moddedprimary1", "Primary1"), ("primary1", "Primary1"),
                ("moddedprimary2", "Primary2"), ("primary2", "Primary2"),
                ("moddedprimary3", "Primary3"), ("primary3", "Primary3"),
                ("moddedprimary4", "Primary4"), ("primary4", "Primary4"),
                ("moddedsecondary", "Secondary"), ("secondary", "Secondary"),
                ("moddedrunningattack", "Running"), ("runningattack", "Running"),
                ("moddedrunning", "Running"), ("running", "Running"),
                ("moddedjumpattack", "Jump"), ("jumpattack", "Jump"),
                ("moddedjump", "Jump"), ("jump", "Jump"),
            })
            {
                if (normalizedKey.StartsWith(prefix, StringComparison.Ordinal))
                {
                    slot = value;
                    remainder = normalizedKey.Substring(prefix.Length);
                    return true;
                }
            }

            slot = string.Empty;
            remainder = normalizedKey;
            return false;
        }

        /// <summary>
        /// Supplies the built-in default for a dual-wield config setting, or false when the setting
        /// has no SDW-specific default. The slot and setting come from the key's prefix. A few
        /// settings return early, and the rest go through one switch keyed by setting. Most values
        /// depend on the category and slot.
        /// </summary>
        private static bool TryGetSdwGooDefault(string section, string key, out object value)
        {
            value = null;
            if (!TryGetSdwConfigSection(section, out SdwCategoryDefinition definition, out string feature))
            {
                return false;
            }

            // The returned bool is not checked: with no slot prefix, attackSlot is empty and
            // setting is the whole normalized key, so the slot tests below simply fail.
            TryStripAttackSlotPrefix(NormalizeCommandKey(key), out string attackSlot, out string setting);
            string normalizedSetting = NormalizeCommandKey(key);
            // This compares the full normalized key, not the stripped setting, so only an
            // unprefixed "enablejumpattack" key matches here.
            if (normalizedSetting == "enablejumpattack")
            {
                value = false;
                return true;
            }

            // Stamina rate defaults to 1 for every recognized slot; an empty slot falls through to
            // the later checks.
            if (setting == "staminaratemultiplier" && (
                    attackSlot.StartsWith("Primary", StringComparison.Ordinal) ||
                    attackSlot == "Secondary" ||
                    attackSlot == "Running" ||
                    attackSlot == "Jump"))
            {
                value = 1f;
                return true;
            }

            // "attackrotationfactor" applies to any slot, while "rotationfactor" is handled here
            // only for Running and Jump. Dual axe secondary uses 0.2, primaries use the category's
            // primary default, and everything else uses 1. The result is then scaled per category;
            // for example, dual axe "secondaryattackrotationfactor" gives 0.2 ×
            // GooWeaponAttackRotationScale(DualWieldAxes).
            if (setting == "attackrotationfactor" ||
                (setting == "rotationfactor" && (attackSlot == "Running" || attackSlot == "Jump")))
            {
                bool ludeon = setting == "attackrotationfactor" && definition.Category == WeaponCategory.DualWieldAxes && attackSlot == "Secondary";
                float rotationFactor = ludeon ? 0.2f : setting == "attackrotationfactor" && attackSlot.StartsWith("Primary", StringComparison.Ordinal)
                    ? DefaultGooPrimaryAttackRotationFactor(definition.Category)
                    : 1f;
                value = rotationFactor * GooWeaponAttackRotationScale(definition.Category);
                return true;
            }

            // Jump settings take the one-handed sword jump defaults for every dual-wield category.
            // Only settings the sword table does not know fall through to the switch below.
            if (attackSlot == "Jump" && TryGetSwordJumpGooDefault(setting, out value))
            {
                return true;
            }

            WeaponCategory category = definition.Category;
            WeaponCategory baseCategory = definition.BaseCategory;
            // secondary covers only daggers and swords, and club secondaries get their own flag.
            // Axe secondaries belong to neither, so slot-limited settings such as damage rate or
            // counter damage give no default for them.
            bool primary = attackSlot.StartsWith("Primary", StringComparison.Ordinal);
            bool dagger = category == WeaponCategory.DualWieldDaggers;
            bool secondary = attackSlot == "Secondary" && (dagger || category == WeaponCategory.DualWieldSwords);
            bool clubSecondary = attackSlot == "Secondary" && category == WeaponCategory.DualWieldClubs;
            // Hit-ray shape follows the base weapon, except club secondaries, which use the
            // one-handed axe ray values.
            WeaponCategory ray = clubSecondary
                ? WeaponCategory.OneHandedAxe
                : baseCategory;
            // role is Secondary only for a sword-based category's secondary; it feeds the
            // multi-target, multi-hit and sword ray-angle defaults.
            AttackRole role = baseCategory == WeaponCategory.OneHandedSword && attackSlot == "Secondary"
                ? AttackRole.Secondary
                : AttackRole.Primary1;
            // Full slot-to-role mapping. Running and jump roles come from the base category's
            // defaults, and Primary1 or an empty slot map to Primary1.
            AttackRole attackRole = attackSlot switch
            {
                "Primary2" => AttackRole.Primary2,
                "Primary3" => AttackRole.Primary3,
                "Primary4" => AttackRole.Primary4,
                "Secondary" => AttackRole.Secondary,
                "Running" => DefaultRunningAttackRole(baseCategory),
                "Jump" => DefaultJumpAttackRole(baseCategory),
                _ => AttackRole.Primary1,
            };

            switch (setting)
            {
                case "hitrayrange":
                case "hitrayoffset":
                    value = 1f;
                    break;
                case "hitraythickness":
                    // Example: a knife-based pair gets ray thickness 2, clubs 1.4, club
                    // secondaries and axe-based pairs 1.67 (ray is OneHandedAxe), and anything
                    // else 1.15.
                    value = ray == WeaponCategory.Knife ? 2f : ray == WeaponCategory.Club ? 1.4f : ray == WeaponCategory.OneHandedAxe ? 1.67f : 1.15f;
                    break;
                case "hitraystartheight":
                    value = ray == WeaponCategory.Knife ? GcoEnabledParryBaseBonus : ray == WeaponCategory.Club ? 1.25f : ray == WeaponCategory.OneHandedAxe ? GcoEnabledParryBaseBonus : 1f;
                    break;
                case "attackhitboxtype":
                case "hitboxtype":
                    value = AttackHitboxType.Horizontal;
                    break;
                case "hitrayangle":
                    // Axe-style rays use GcoEnabledParryBaseBonus on primaries and the secondary,
                    // and on running attacks for dual axes only. Sword-based Primary1-role slots
                    // get 1.2, and everything else gets 1.
                    value = ray == WeaponCategory.OneHandedAxe && (
                            primary ||
                            attackSlot == "Secondary" ||
                            (category == WeaponCategory.DualWieldAxes && attackSlot == "Running"))
                        ? GcoEnabledParryBaseBonus
                        : baseCategory == WeaponCategory.OneHandedSword && role == AttackRole.Primary1
                            ? 1.2f
                            : 1f;
                    break;
                case "sneakdamagemultiplier":
                    value = DefaultGooBackstabDamageMultiplier(category);
                    break;
                case "blockforcemultiplier":
                    value = 0f;
                    break;
                case "pvpblockbreakthresholdmultiplier":
                    value = DefaultGooPvpBlockBreakThresholdMultiplier(baseCategory);
                    break;
                case "enablerunningwhileblocking":
                    value = true;
                    break;
                case "whileblockingmovementspeedmultiplier":
                    // Only the Running slot gets a default for blocking movement speed; other
                    // slots report no default.
                    if (attackSlot != "Running")
                    {
                        return false;
                    }

                    value = 0.7f;
                    break;
                case "blockcancelmode":
                    value = BlockCancelMode.AfterHitbox;
                    break;
                case "adrenalinemultiplier":
                    value = DefaultGooAttackAdrenalineMultiplier(category);
                    break;
                case "multitargetdamagepenalty":
                    value = DefaultGooMultiTargetDamagePenaltyModeForHitThrough(baseCategory, role);
                    break;
                case "multihit":
                    value = DefaultGooMultiHitEnabled(baseCategory, role);
                    break;
                case "hitthroughwalls":
                case "hitthroughmobs":
                    // Hit-through settings always use the Primary1 role of the base category,
                    // regardless of slot.
                    value = DefaultGooHitThroughMobsEnabled(baseCategory, AttackRole.Primary1);
                    break;
                case "damageratemultiplier":
                    // Primaries take the chain multiplier for their own role relative to Primary3.
                    // Dagger, sword and club secondaries take 0.5. Axe secondaries, running, jump
                    // and unprefixed keys get no default.
                    if (primary)
                    {
                        value = DefaultGooPrimaryChainDamageMultiplier(attackRole, AttackRole.Primary3);
                        break;
                    }

                    if (!secondary && !clubSecondary)
                    {
                        return false;
                    }

                    value = 0.5f;
                    break;
                case "chopdamagemultiplier":
                    // Only the dual axe secondary gets a chop multiplier, set to 0.
                    if (category != WeaponCategory.DualWieldAxes || attackSlot != "Secondary")
                    {
                        return false;
                    }

                    value = 0f;
                    break;
                case "attackmovementmodifier":
                    // Zero movement during primaries for every category except daggers, and during
                    // dagger or sword secondaries; no default elsewhere.
                    if (!((primary && !dagger) || secondary))
                    {
                        return false;
                    }

                    value = 0f;
                    break;
                case "counterdamageenabled":
                    if (!secondary)
                    {
                        return false;
                    }

                    value = true;
                    break;
                case "counterdamagemultiplier":
                    if (!secondary)
                    {
                        return false;
                    }

                    value = SledgeAltDirectHitRayStartHeightDefaultMeters;
                    break;
                case "pvpcounterdamagemultiplier":
                    value = 1.15f;
                    break;
                case "lungedistancemultiplier":
                    if (primary)
                    {
                        // Example: dual swords Primary1 or Primary3 give GcoEnabledParryBaseBonus,
                        // while dual swords Primary2 or any dual axe primary give 2.5. Every
                        // dagger primary gives 1.
                        value = dagger ? 1f : ((category == WeaponCategory.DualWieldSwords || category == WeaponCategory.DualWieldClubs) && (attackSlot == "Primary1" || attackSlot == "Primary3") ? GcoEnabledParryBaseBonus : 2.5f);
                        break;
                    }

                    if (attackSlot == "Running")
                    {
                        // Running lunge: daggers use GcoEnabledParryBaseBonus and the other
                        // categories 3. Secondaries and jumps report no default.
                        value = dagger ? GcoEnabledParryBaseBonus : 3f;
                        break;
                    }

                    return false;
                case "recoveryanimationspeedmultiplier":
                    // Recovery speed: non-dagger primaries give 1 for clubs and 0.8 otherwise. The
                    // dual axe secondary gives 2 and the club secondary 1.5. Sword or club running
                    // attacks give 0.8, and no other combination has a default.
                    if (primary && !dagger)
                    {
                        value = category == WeaponCategory.DualWieldClubs ? 1f : 0.8f;
                        break;
                    }

                    if (attackSlot == "Secondary" && category == WeaponCategory.DualWieldAxes)
                    {
                        value = 2f;
                        break;
                    }

                    if (clubSecondary)
                    {
                        value = 1.5f;
                        break;
                    }

                    if (!(attackSlot == "Running" && (category == WeaponCategory.DualWieldSwords || category == WeaponCategory.DualWieldClubs)))
                    {
                        return false;
                    }

                    value = 0.8f;
                    break;
                case "attackanimationspeedmultiplier":
                    if (primary && !dagger)
                    {
                        // Example: dual axes Primary3 gives 1.7, other axe primaries 1.4, club
                        // primaries 1, and sword primaries 1.2. Daggers have no primary default,
                        // and the only secondary with one is clubs at 0.7.
                        value = category == WeaponCategory.DualWieldClubs ? 1f : category == WeaponCategory.DualWieldAxes ? (attackSlot == "Primary3" ? 1.7f : 1.4f) : 1.2f;
                        break;
                    }

                    if (!(attackSlot == "Secondary" && category == WeaponCategory.DualWieldClubs))
                    {
                        return false;
                    }

                    value = 0.7f;
                    break;
                case "lockrotationafterattacktrigger":
                    value = true;
                    break;
                case "animationspeedmultiplier":
                    // Plain animation speed and movement modifier defaults exist only for running
                    // attacks: 1.2 for swords, 1.4 for axes and 1 otherwise for speed, and 2 for
                    // movement.
                    if (!(attackSlot == "Running"))
                    {
                        return false;
                    }

                    value = category == WeaponCategory.DualWieldSwords
                        ? 1.2f
                        : category == WeaponCategory.DualWieldAxes ? 1.4f : 1f;
                    break;
                case "movementmodifier":
                    if (!(attackSlot == "Running"))
                    {
                        return false;
                    }

                    value = 2f;
                    break;
                case "hitstopdurationmultiplier":
                case "pvphitstopdurationmultiplier":
                    value = 1f;
                    break;
                case "pvpstaggermultiplier":
                    // Jump and running slots have dedicated PvP stagger defaults. All other slots
                    // use the category default for their mapped attack role.
                    value = attackSlot == "Jump"
                        ? DefaultGooJumpAttackPvpStaggerMultiplier(category)
                        : attackSlot == "Running"
                            ? DefaultGooRunningAttackPvpStaggerMultiplier(category)
                            : DefaultPvpStaggerPowerMultiplier(category, attackRole);
                    break;
                case "pvpstaggerdurationseconds":
                    value = attackSlot == "Jump"
                        ? DefaultGooJumpAttackPvpStaggerDuration(definition.BaseCategory)
                        : DefaultPvpStaggerDuration(category, attackRole);
                    break;
                case "pvpknockbackforcemultiplier":
                    value = 0.1f;
                    break;
                case "backstabdamageenabled":
                case "backstabdingenabled":
                    value = DefaultGooFlankingDamageEnabled(definition.BaseCategory, attackRole);
                    break;
                case "backstabdamagemultiplier":
                    // Running and jump slots have no PvE backstab multiplier default, while the
                    // PvP variant below applies to every slot.
                    if (attackSlot == "Running" || attackSlot == "Jump")
                    {
                        return false;
                    }

                    value = DefaultGooFlankingDamageMultiplier(definition.BaseCategory, pvp: false);
                    break;
                case "pvpbackstabdamagemultiplier":
                    value = DefaultGooFlankingDamageMultiplier(definition.BaseCategory, pvp: true);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Non-SDW categories are always enabled. SDW categories need the overwrite toggle bound
        /// and on, so before binding they count as disabled.
        /// </summary>
        private static bool IsSdwConfigOverwriteEnabled(WeaponCategory category)
        {
            return !IsSdwCategory(category) || (UseGcoDualWieldConfigOverwrite != null && UseGcoDualWieldConfigOverwrite.Value);
        }

        /// <summary>
        /// Block extras are withheld entirely, with extra left null, when the category's overwrite
        /// is off.
        /// </summary>
        private static bool TryGetWeaponBlockExtras(WeaponCategory category, out WeaponBlockExtraConfig extra)
        {
            extra = null;
            return IsSdwConfigOverwriteEnabled(category) && WeaponBlockExtras.TryGetValue(category, out extra);
        }

        /// <summary>
        /// Binds the two dual-wield toggles and the alternate stamina formula setting. It then
        /// registers every SdwCategories entry through AddCategory with neutral multipliers, where
        /// 1f, null and false fill most arguments. Only the two stagger durations are computed per
        /// category from the PvP defaults. Each category then gets its supplementary configs under
        /// its own section.
        /// </summary>
        private void BindSmoothbrainDualWieldCategories()
        {
            UseGcoDualWieldSkillScaling = BindConfig(DualWieldSection, "Use GCO dual wield skill scaling", true, "Replace SDW's damage formula: left weapon uses its existing dual-wield skill, right weapon uses its normal weapon skill. Each hand uses the vanilla martial damage curve times 0.85 over that weapon's complete quality-adjusted damage. Replace SDW's two-skill stamina discount with vanilla's 33% maximum discount from the dual-wield skill, using the active stamina base (SDW fixed costs or GCO alternate calculation). Skill progression and saved levels are unchanged. Independent of the config overwrite toggle. Recommended: on; vanilla: off.");
            UseGcoDualWieldConfigOverwrite = BindConfig(DualWieldSection, "Use GCO dual wield config overwrite", true, "Apply the four Dual Wielding weapon categories' stored GCO settings, including running/jump attacks. Off bypasses these category overrides without deleting their values or editing SDW's configuration. Global GCO player/world rules still apply; the skill-scaling and alternate-stamina toggles are independent. Recommended: on; vanilla: off.");
            BindSdwAlternateStaminaFormula();
            foreach (SdwCategoryDefinition definition in SdwCategories)
            {
                WeaponCategory category = definition.Category;
                string section = definition.Section;
                float primaryStaggerDuration = DefaultPvpStaggerDuration(definition.Category, AttackRole.Primary1);
                float secondaryStaggerDuration = DefaultPvpStaggerDuration(definition.Category, AttackRole.Secondary);
                AddCategory(
                    category,
                    section,
                    1f,
                    1f,
                    default(StaggerApplicationMode),
                    default(StaggerApplicationMode),
                    1f,
                    1f,
                    1f,
                    null,
                    null,
                    null,
                    null,
                    1f,
                    1f,
                    1f,
                    1f,
                    null,
                    null,
                    null,
                    false,
                    false,
                    1f,
                    null,
                    null,
                    1f,
                    primaryStaggerDuration,
                    secondaryStaggerDuration,
                    true,
                    true);
                BindWeaponSupplementaryConfigs(definition.Category, definition.Section);
            }
        }

        /// <summary>
        /// Jump-attack defaults taken from the one-handed sword regardless of the dual-wield
        /// category. The listed neutral settings default to 1, lunge and pickaxe damage to 0, and
        /// any other setting returns false so the caller can try its own switch.
        /// </summary>
        private static bool TryGetSwordJumpGooDefault(string setting, out object value)
        {
            value = null;
            switch (setting)
            {
                case "used": value = JumpAttackUsed.Primary1; break;
                case "hitraystartheight": value = DefaultGooJumpAttackHitRayStartHeight(); break;
                case "damagemultiplier": value = DefaultGooJumpAttackDamageMultiplier(WeaponCategory.OneHandedSword); break;
                case "staggermultiplier": value = DefaultGooJumpAttackStaggerMultiplier(WeaponCategory.OneHandedSword); break;
                case "hitstopdurationmultiplier": value = DefaultJumpAttackHitStopDurationMultiplier(WeaponCategory.OneHandedSword); break;
                case "pvphitstopdurationmultiplier": value = DefaultJumpAttackPvpHitStopDurationMultiplier(WeaponCategory.OneHandedSword); break;
                case "pvpstaggerdurationseconds": value = 0.8f; break;
                case "chopdamagemultiplier": value = 0.5f; break;
                case "pickaxedamagemultiplier":
                case "lungedistancemultiplier": value = 0f; break;
                case "movementmodifier": value = 0.5f; break;
                case "movementapplicationmode": value = AttackMovementApplicationMode.FullAnimation; break;
                case "lungeapplicationmode": value = LungeApplicationMode.BeforeHitbox; break;
                case "blockcancelmode": value = BlockCancelMode.AfterHitbox; break;
                case "hyperarmormode": value = HyperArmorMode.Off; break;
                case "counterdamageenabled": value = false; break;
                case "counterdamagemultiplier": value = SledgeAltDirectHitRayStartHeightDefaultMeters; break;
                case "pvpcounterdamagemultiplier": value = 1.15f; break;
                case "lockrotationafterattacktrigger": value = true; break;
                case "adrenalinemultiplier": value = DefaultGooAttackAdrenalineMultiplier(WeaponCategory.OneHandedSword); break;
                case "startnoisemultiplier":
                case "rotationfactor":
                case "animationspeedmultiplier":
                case "knockbackforcemultiplier":
                case "buildingdamagemultiplier":
                case "recoveryanimationspeedmultiplier":
                case "hyperarmorstaggertakenmultiplier":
                case "blockcancelanimationspeedmultiplier":
                case "pvphyperarmorstaggertakenmultiplier":
                case "hyperarmordamagetakenmultiplier":
                case "hyperarmorknockbacktakenmultiplier":
                case "pvphyperarmordamagetakenmultiplier":
                case "damagetostaggeredenemiesmultiplier":
                case "pvphyperarmorknockbacktakenmultiplier":
                case "sneakdamagemultiplier":
                case "pvpdamagemultiplier":
                case "hitnoisemultiplier": value = 1f; break;
                default: return false;
            }
            return true;
        }
    }
}
