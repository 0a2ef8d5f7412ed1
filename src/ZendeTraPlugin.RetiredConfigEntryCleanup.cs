/*
 * Prunes retired, renamed or unsupported settings out of the plugin's orphaned config entries, and
 * binds and queries the persistent per-feature application toggles. Every remover re-fetches the
 * dictionary from OrphanedConfigEntries, picks ConfigDefinition keys by exact name, prefix,
 * normalized suffix or a predicate, removes them, and returns how many it removed. The binding
 * methods fill FeatureGlobalToggleTable and, through SetFeatureWeaponToggle, the per-category
 * toggles that IsStoredFeatureApplied and IsStoredAnimationFeatureApplied read back. A feature
 * counts as applied only when the weapon-side check, the SDW overwrite check and the relevant
 * toggles all allow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Sums the 0/1 results of many single-entry removals plus a few section and prefix sweeps into
    /// one count. An entry that is not orphaned, or was already removed by an earlier step, adds 0,
    /// so the order only changes which call gets credit for a removal.
    /// </summary>
    private int RemoveRenamedBlockConfigEntries()
    {
        int removed = 0;
        // Names reused by the loop further down, which strips the same set of per-attack keys from
        // each of these sections.
        string[] presetSections =
        {
            "Two-Handed Swords",
            "Two-Handed Axes",
            "Sledges",
            "Pickaxes",
            "Dual Axes",
            "Atgeirs",
            "One-Handed Swords",
            "One-Handed Axes",
            "Clubs and Maces",
            "Knives",
            "Spears",
            "Bows",
            "Crossbows",
            "Magic",
            "Unarmed",
            "Tools and Other"
        };

        // Each call looks up one exact (section, key) pair, so the key must match the stored
        // spelling and case exactly to be removed.
        removed += RemoveOrphanedConfigEntry("PvP Damage", "PvpWeaponBlockPowerMultiplier");
        removed += RemoveOrphanedConfigEntry("PvP Damage", "PvpShieldBlockPowerMultiplier");
        removed += RemoveOrphanedConfigEntry("PvP Damage", "PvpTowerShieldBlockPowerMultiplier");
        removed += RemoveOrphanedConfigEntry("PvP Damage", "PvpWeaponBlockArmorMultiplier");
        removed += RemoveOrphanedConfigEntry("PvP Damage", "PvpShieldBlockArmorMultiplier");
        removed += RemoveOrphanedConfigEntry("PvP Damage", "PvpTowerShieldBlockArmorMultiplier");
        removed += RemoveOrphanedConfigEntry("PvP Damage", "ClearStaggerWhenStaggered");
        removed += RemoveOrphanedConfigEntry("Blocking and Parry", "GlobalDamageTakenWhileBlockingMultiplier");
        removed += RemoveOrphanedConfigEntry("Blocking and Parry", "GlobalSoulsLikeBlockStaminaConsumptionRate");
        removed += RemoveOrphanedConfigEntry("Shields", "BlockPowerMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "DeflectionForceMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "TimedBlockBonusMultiplier");
        // Drops every orphan in the "Magic" section, whatever its key, not just a named list.
        removed += RemoveOrphanedConfigSection("Magic");
        removed += RemoveOrphanedConfigEntry("Bows", "BaseAccuracyMultiplier");
        removed += RemoveOrphanedConfigEntry("Crossbows", "BaseAccuracyMultiplier");

        // Per-staff sections from which three blocking and accuracy keys are stripped in the loop
        // below.
        string[] moduleSections =
        {
            "Magic - Staff of Embers",
            "Magic - Staff of Frost",
            "Magic - Staff of Fracturing",
            "Magic - Staff of the Wild",
            "Magic - Dundr",
            "Magic - Staff of Protection",
            "Magic - Dead Raiser",
            "Magic - Trollstav"
        };

        // Eight sections times three keys gives up to 24 removals from this loop.
        foreach (string section in moduleSections)
        {
            removed += RemoveOrphanedConfigEntry(section, "AccuracyMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "DamageTakenWhileBlockingMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SoulsLikeBlockStaminaConsumptionRate");
        }

        // Sixteen sections times 46 keys; for each section only the keys actually present among
        // the orphans count toward the total.
        foreach (string section in presetSections)
        {
            removed += RemoveOrphanedConfigEntry(section, "BlockPowerMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "DeflectionForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "DamageTakenWhileBlockingMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SoulsLikeBlockStaminaConsumptionRate");
            removed += RemoveOrphanedConfigEntry(section, "Primary1PvpStaggerDurationSeconds");
            removed += RemoveOrphanedConfigEntry(section, "Primary2PvpStaggerDurationSeconds");
            removed += RemoveOrphanedConfigEntry(section, "Primary3PvpStaggerDurationSeconds");
            removed += RemoveOrphanedConfigEntry(section, "Primary4PvpStaggerDurationSeconds");
            removed += RemoveOrphanedConfigEntry(section, "SecondaryPvpStaggerDurationSeconds");
            removed += RemoveOrphanedConfigEntry(section, "Primary1PvpKnockbackForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary2PvpKnockbackForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary3PvpKnockbackForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary4PvpKnockbackForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SecondaryPvpKnockbackForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "RunningAttackPvpStaggerDurationSeconds");
            removed += RemoveOrphanedConfigEntry(section, "RunningAttackPvpKnockbackForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "JumpAttackPvpStaggerDurationSeconds");
            removed += RemoveOrphanedConfigEntry(section, "JumpAttackPvpKnockbackForceMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary1AttackRangeMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary2AttackRangeMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary3AttackRangeMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary4AttackRangeMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SecondaryAttackRangeMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary1AttackRayWidthMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary2AttackRayWidthMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary3AttackRayWidthMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary4AttackRayWidthMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SecondaryAttackRayWidthMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary1AttackHitboxHeightMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary2AttackHitboxHeightMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary3AttackHitboxHeightMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary4AttackHitboxHeightMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SecondaryAttackHitboxHeightMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary1AttackAngleMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary2AttackAngleMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary3AttackAngleMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "Primary4AttackAngleMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SecondaryAttackAngleMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "RunningAttackRangeMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "RunningAttackRayWidthMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "RunningAttackHitboxHeightMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "RunningAttackAngleMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "JumpAttackRangeMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "JumpAttackRayWidthMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "JumpAttackHitboxHeightMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "JumpAttackAngleMultiplier");
        }

        // Sledge-only keys, in both compact and spaced spellings, since an exact lookup treats the
        // two forms as different entries.
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary1MultiTargetDamagePenalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary2MultiTargetDamagePenalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary3MultiTargetDamagePenalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "SecondaryMultiTargetDamagePenalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "RunningAttackMultiTargetDamagePenalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "JumpAttackMultiTargetDamagePenalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "Running Attack Multi Target Damage Penalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "Jump Attack Multi Target Damage Penalty");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary1HitRayRange");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary2HitRayRange");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary3HitRayRange");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary4HitRayRange");
        removed += RemoveOrphanedConfigEntry("Sledges", "SecondaryHitRayRange");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary1HitRayThickness");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary2HitRayThickness");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary3HitRayThickness");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary4HitRayThickness");
        removed += RemoveOrphanedConfigEntry("Sledges", "SecondaryHitRayThickness");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary1HitRayStartHeight");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary2HitRayStartHeight");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary3HitRayStartHeight");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary4HitRayStartHeight");
        removed += RemoveOrphanedConfigEntry("Sledges", "SecondaryHitRayStartHeight");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary1HitRayOffset");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary2HitRayOffset");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary3HitRayOffset");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary4HitRayOffset");
        removed += RemoveOrphanedConfigEntry("Sledges", "SecondaryHitRayOffset");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary1AttackHitboxType");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary2AttackHitboxType");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary3AttackHitboxType");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary4AttackHitboxType");
        removed += RemoveOrphanedConfigEntry("Sledges", "SecondaryAttackHitboxType");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary1HitRayAngle");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary2HitRayAngle");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary3HitRayAngle");
        removed += RemoveOrphanedConfigEntry("Sledges", "Primary4HitRayAngle");
        removed += RemoveOrphanedConfigEntry("Sledges", "SecondaryHitRayAngle");
        removed += RemoveOrphanedConfigEntry("Sledges", "RunningAttackHitRayRange");
        removed += RemoveOrphanedConfigEntry("Sledges", "RunningAttackHitRayThickness");
        removed += RemoveOrphanedConfigEntry("Sledges", "RunningAttackHitRayStartHeight");
        removed += RemoveOrphanedConfigEntry("Sledges", "RunningAttackHitRayOffset");
        removed += RemoveOrphanedConfigEntry("Sledges", "RunningAttackHitRayAngle");
        removed += RemoveOrphanedConfigEntry("Sledges", "JumpAttackHitRayRange");
        removed += RemoveOrphanedConfigEntry("Sledges", "JumpAttackHitRayThickness");
        removed += RemoveOrphanedConfigEntry("Sledges", "JumpAttackHitRayStartHeight");
        removed += RemoveOrphanedConfigEntry("Sledges", "JumpAttackHitRayOffset");
        removed += RemoveOrphanedConfigEntry("Sledges", "JumpAttackHitRayAngle");
        removed += RemoveOrphanedConfigEntry("Magic", "UseCustomMovementModifier");
        removed += RemoveOrphanedConfigEntry("Other", "MagicMovementModifierPercent");
        removed += RemoveOrphanedConfigEntry("Shields", "UseCustomShieldMovementModifier");
        removed += RemoveOrphanedConfigEntry("Shields", "ShieldMovementModifierPercent");
        removed += RemoveOrphanedConfigEntry("Shields", "BlockArmorMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "BlockForceMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "ParryBonusMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "ParryAdrenalineMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "PvpBlockArmorMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "TowerPvpBlockArmorMultiplier");
        removed += RemoveOrphanedConfigEntry("Shields", "BlockStaminaConsumptionRate");
        removed += RemoveOrphanedConfigEntry("Shields", "BlockBreakThresholdMultiplier");

        // Three shield subsections, each checked for the same two block-drain keys as the staff
        // sections above.
        string[] shieldAndParryDrainModuleSections =
        {
            "Shields - Bucklers",
            "Shields - Medium Shields",
            "Shields - Tower Shields"
        };

        foreach (string section in shieldAndParryDrainModuleSections)
        {
            removed += RemoveOrphanedConfigEntry(section, "DamageTakenWhileBlockingMultiplier");
            removed += RemoveOrphanedConfigEntry(section, "SoulsLikeBlockStaminaConsumptionRate");
        }

        // Ordinal prefix match, so "Primary3AttackRangeMultiplier" is removed but "primary3..." or
        // "Primary 3..." in Unarmed would be kept.
        removed += RemoveOrphanedConfigEntriesStartingWith("Unarmed", "Primary3");

        // The total can be 0 when nothing matched or when every lookup failed and was logged as a
        // warning.
        return removed;
    }

    /// <summary>
    /// Removes Primary4 entries from each preset section except Dual Axes, whose Primary4 entries
    /// stay untouched.
    /// </summary>
    private int RemoveUnsupportedPrimary4ConfigEntries()
    {
        int removed = 0;
        // Only the first element of each WeaponPresetSections tuple is used here, as the section
        // name.
        foreach ((string sectionName, _, _) in WeaponPresetSections)
        {
            // Exact, case-sensitive comparison, so only the literal "Dual Axes" is skipped.
            if (sectionName == "Dual Axes") continue;

            // Both prefixes are needed because matching is ordinal: "Primary4" misses "Primary 4
            // Range" and "Primary 4" misses "Primary4Range".
            removed += RemoveOrphanedConfigEntriesStartingWith(sectionName, "Primary4");
            removed += RemoveOrphanedConfigEntriesStartingWith(sectionName, "Primary 4");
        }

        return removed;
    }

    /// <summary>
    /// Removes an orphan only when its key, rewritten by PrettyConfigKey, is currently bound in the
    /// same section, so compact entries are dropped only once a spaced replacement exists.
    /// </summary>
    private int RemoveCompactConfigEntriesReplacedBySpacedNames()
    {
        try
        {
            // A null dictionary means there is nothing to inspect, and the method reports zero
            // removals.
            System.Collections.IDictionary? orphanedEntries = OrphanedConfigEntries();
            if (orphanedEntries == null) return 0;

            // Snapshot of the bound definitions; the membership test below depends on
            // ConfigDefinition comparing equal by section and key.
            HashSet<ConfigDefinition> currentDefinitions = new HashSet<ConfigDefinition>(base.Config.Keys);
            List<object> removeKeys = new List<object>();
            foreach (object? orphanedKey in orphanedEntries.Keys)
            {
                // Keys that are not ConfigDefinition are ignored rather than treated as an error.
                if (!(orphanedKey is ConfigDefinition orphanDef)) continue;

                string spacedKey = PrettyConfigKey(orphanDef.Key);
                // If PrettyConfigKey leaves the key unchanged it is already in spaced form, and it
                // has no replacement to check for.
                if (spacedKey == orphanDef.Key) continue;

                // For instance, an orphan "RunningAttackMultiTargetDamagePenalty" in Sledges would
                // be removed only if the pretty form of that key is bound under Sledges now.
                if (currentDefinitions.Contains(new ConfigDefinition(orphanDef.Section, spacedKey)))
                {
                    removeKeys.Add(orphanedKey);
                }
            }

            // Removal runs after enumeration finishes, because changing a dictionary while
            // iterating its Keys typically throws.
            foreach (object key in removeKeys)
            {
                orphanedEntries.Remove(key);
            }

            // Wording picks "entry" for 1 and "entries" otherwise, for example "Removed 3 stale
            // compact config entries...".
            if (removeKeys.Count > 0)
            {
                base.Logger.LogInfo($"Removed {removeKeys.Count} stale compact config entr{(removeKeys.Count == 1 ? "y" : "ies")} after migrating to spaced config names.");
            }

            return removeKeys.Count;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as zero removals, so startup continues even if
            // some candidates had been collected.
            base.Logger.LogWarning("Could not remove stale compact config entries: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Adds the single General/Roll removal to whatever RemoveScopedPresetEntryVariants reports for
    /// the Player/BetterFreeAim variants.
    /// </summary>
    private int RemoveRetiredInputConfigEntries()
    {
        return RemoveOrphanedConfigEntry("General", "Roll") +
               RemoveScopedPresetEntryVariants("Player", "BetterFreeAim");
    }

    /// <summary>
    /// Drops orphans in two hit-ray sections whose normalized key ends in the prefab hit-ray range
    /// multiplier suffix, whatever precedes it (for example an attack-slot prefix).
    /// </summary>
    private int RemoveRetiredPrefabHitRayRangeEntries()
    {
        try
        {
            System.Collections.IDictionary? orphansRemoved = OrphanedConfigEntries();
            if (orphansRemoved == null) return 0;

            var staleKeys = new List<ConfigDefinition>();
            foreach (object? orphanKey in orphansRemoved.Keys)
            {
                if (!(orphanKey is ConfigDefinition orphanDef)) continue;
                // Section names are compared with ==, so case and spacing must match exactly; any
                // other section is skipped.
                if (orphanDef.Section != "One-Handed Swords - Hit Ray" && orphanDef.Section != "Spears - Hit Ray") continue;
                string normalizedKey = NormalizeCommandKey(orphanDef.Key);
                // The suffix literal is lowercase with no spaces and the test is ordinal, so it
                // only matches when NormalizeCommandKey yields exactly that form at the end.
                if (!normalizedKey.EndsWith("prefabhitrayrangemultiplier", StringComparison.Ordinal)) continue;
                staleKeys.Add(orphanDef);
            }

            // Collect-then-remove keeps the dictionary unchanged while its Keys are being
            // enumerated.
            foreach (ConfigDefinition key in staleKeys)
            {
                orphansRemoved.Remove(key);
            }

            // No log line is written here; the caller only gets the count.
            return staleKeys.Count;
        }
        catch (Exception ex)
        {
            base.Logger.LogWarning("Could not remove retired prefab hit-ray entries: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Sections are matched ignoring case, while keys go through NormalizeCommandKey and must then
    /// equal one of the literals exactly.
    /// </summary>
    private static bool IsRetiredStaffSummonCapEntry(string section, string key)
    {
        // Staff of the Wild has a single retired key; every other key in that section returns
        // false.
        if (section.Equals("Magic - Staff of the Wild", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeCommandKey(key) == "maxvinesspawned";
        }

        // Dead Raiser and Spirit Caller share the same four retired keys; any other section
        // returns false.
        if (!section.Equals("Magic - Dead Raiser", StringComparison.OrdinalIgnoreCase) &&
            !section.Equals("Magic - Spirit Caller", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only levels 1 to 4 match, so a normalized "basespawncaplevel5" would be kept.
        string normalizedKey = NormalizeCommandKey(key);
        return normalizedKey == "basespawncaplevel1" ||
               normalizedKey == "basespawncaplevel2" ||
               normalizedKey == "basespawncaplevel3" ||
               normalizedKey == "basespawncaplevel4";
    }

    /// <summary>
    /// Same collect-then-remove pattern as the other predicate-based removers, with
    /// IsRetiredStaffSummonCapEntry deciding each key.
    /// </summary>
    private int RemoveRetiredStaffSummonCapEntries()
    {
        // This method has no try/catch, so an exception from the dictionary reaches the caller
        // instead of being logged here.
        System.Collections.IDictionary? orphansRemoved = OrphanedConfigEntries();
        if (orphansRemoved == null) return 0;

        var staleKeys = new List<ConfigDefinition>();
        foreach (object? orphanKey in orphansRemoved.Keys)
        {
            if (!(orphanKey is ConfigDefinition orphanDef)) continue;
            if (!IsRetiredStaffSummonCapEntry(orphanDef.Section, orphanDef.Key)) continue;

            staleKeys.Add(orphanDef);
        }

        foreach (ConfigDefinition key in staleKeys)
        {
            orphansRemoved.Remove(key);
        }

        // Returns the number of matches; nothing is logged for them.
        return staleKeys.Count;
    }

    /// <summary>
    /// Same pattern as the staff summon cap remover; IsRetiredWeaponEffectDurationEntry decides
    /// which orphans go, and exceptions are not caught here.
    /// </summary>
    private int RemoveRetiredWeaponEffectDurationEntries()
    {
        System.Collections.IDictionary? orphansRemoved = OrphanedConfigEntries();
        if (orphansRemoved == null) return 0;

        var staleKeys = new List<ConfigDefinition>();
        foreach (object? orphanKey in orphansRemoved.Keys)
        {
            if (!(orphanKey is ConfigDefinition orphanDef)) continue;
            if (!IsRetiredWeaponEffectDurationEntry(orphanDef.Section, orphanDef.Key)) continue;

            staleKeys.Add(orphanDef);
        }

        foreach (ConfigDefinition key in staleKeys)
        {
            orphansRemoved.Remove(key);
        }

        return staleKeys.Count;
    }

    /// <summary>
    /// Same pattern again, with IsRetiredSdwConfigEntry as the filter and no local exception
    /// handling.
    /// </summary>
    private int RemoveRetiredSdwConfigEntries()
    {
        System.Collections.IDictionary? orphansRemoved = OrphanedConfigEntries();
        if (orphansRemoved == null) return 0;

        var staleKeys = new List<ConfigDefinition>();
        foreach (object? orphanKey in orphansRemoved.Keys)
        {
            if (!(orphanKey is ConfigDefinition orphanDef)) continue;
            if (!IsRetiredSdwConfigEntry(orphanDef.Section, orphanDef.Key)) continue;

            staleKeys.Add(orphanDef);
        }

        foreach (ConfigDefinition key in staleKeys)
        {
            orphansRemoved.Remove(key);
        }

        return staleKeys.Count;
    }

    /// <summary>
    /// Returns 1 when the exact (section, key) orphan existed and was removed, and 0 when it was
    /// absent, the dictionary was null, or an exception was logged.
    /// </summary>
    private int RemoveOrphanedConfigEntry(string section, string key)
    {
        try
        {
            System.Collections.IDictionary? orphansRemoved = OrphanedConfigEntries();
            if (orphansRemoved != null)
            {
                // A fresh definition is enough for Contains and Remove because the lookup goes by
                // section and key, not by instance.
                var orphanKey = new ConfigDefinition(section, key);
                if (orphansRemoved.Contains(orphanKey))
                {
                    orphansRemoved.Remove(orphanKey);
                    base.Logger.LogInfo($"Removed stale config entry [{section}] {key}.");
                    return 1;
                }
            }
        }
        catch (Exception ex)
        {
            // Failure is logged as a warning and the method falls through to return 0, so one bad
            // lookup does not stop the callers' long sequences.
            base.Logger.LogWarning($"Could not remove stale config entry [{section}] {key}: " + ex.Message);
        }

        return 0;
    }

    /// <summary>
    /// Removes every orphan whose section equals the given name exactly (ordinal, case-sensitive),
    /// regardless of key.
    /// </summary>
    private int RemoveOrphanedConfigSection(string section)
    {
        try
        {
            System.Collections.IDictionary? orphansRemoved = OrphanedConfigEntries();
            if (orphansRemoved != null)
            {
                var removeKeys = new List<object>();
                foreach (object? orphanKey in orphansRemoved.Keys)
                {
                    // Non-ConfigDefinition keys, and sections differing only in case, are left in
                    // place.
                    if (orphanKey is ConfigDefinition orphanDef && orphanDef.Section == section)
                    {
                        removeKeys.Add(orphanKey);
                    }
                }

                // Deferred removal so the Keys enumeration above is not invalidated.
                foreach (object key in removeKeys)
                {
                    orphansRemoved.Remove(key);
                }

                if (removeKeys.Count > 0)
                {
                    // Logs once per call with the total, and only when at least one entry was
                    // removed.
                    base.Logger.LogInfo($"Removed {removeKeys.Count} stale config entr{(removeKeys.Count == 1 ? "y" : "ies")} from removed section [{section}].");
                }

                return removeKeys.Count;
            }
        }
        catch (Exception ex)
        {
            base.Logger.LogWarning($"Could not remove stale config section [{section}]: " + ex.Message);
        }

        return 0;
    }

    /// <summary>
    /// Like the section sweep, but also requires an ordinal StartsWith on the key, so "Primary4"
    /// matches "Primary4HitRayAngle" and not "Primary 4 Hit Ray Angle".
    /// </summary>
    private int RemoveOrphanedConfigEntriesStartingWith(string section, string keyPrefix)
    {
        try
        {
            System.Collections.IDictionary? orphansRemoved = OrphanedConfigEntries();
            if (orphansRemoved != null)
            {
                var removeKeys = new List<object>();
                foreach (object? orphanKey in orphansRemoved.Keys)
                {
                    // An empty prefix matches every key in the section, since every string starts
                    // with the empty string.
                    if (orphanKey is ConfigDefinition orphanDef &&
                        orphanDef.Section == section &&
                        orphanDef.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
                    {
                        removeKeys.Add(orphanKey);
                    }
                }

                foreach (object key in removeKeys)
                {
                    orphansRemoved.Remove(key);
                }

                if (removeKeys.Count > 0)
                {
                    base.Logger.LogInfo($"Removed {removeKeys.Count} stale config entr{(removeKeys.Count == 1 ? "y" : "ies")} from [{section}] with prefix {keyPrefix}.");
                }

                return removeKeys.Count;
            }
        }
        catch (Exception ex)
        {
            base.Logger.LogWarning($"Could not remove stale config entries in [{section}] with prefix {keyPrefix}: " + ex.Message);
        }

        return 0;
    }

    /// <summary>
    /// Compares dotted version strings numerically, so "1.2" is older than "1.10" even though it
    /// sorts later as text.
    /// </summary>
    private static bool IsVersionOlderThan(string current, string target)
    {
        // A null, empty or unparsable current version counts as older; a bare "3" also fails here
        // because TryParse needs at least major.minor.
        if (!System.Version.TryParse(current ?? string.Empty, out System.Version? currentVersion)) return true;
        // An unparsable target can never be reached, so nothing counts as older than it.
        if (!System.Version.TryParse(target, out System.Version? targetVersion)) return false;
        // Unset components count below zero, so "1.2" is older than "1.2.0".
        return currentVersion < targetVersion;
    }

    /// <summary>
    /// Binds one global toggle for the feature plus one per listed category, and registers each
    /// category toggle so the feature checks can read it.
    /// </summary>
    private void BindFeatureApplicationToggles(
        string controlSection,
        string featureLabel,
        string keySuffix,
        ModFeature feature,
        IEnumerable<WeaponCategory> weaponCategories,
        bool globalDefault = true)
    {
        // globalDefault only sets the global toggle's default and this sentence; per-category
        // defaults come from DefaultGooFeatureApplicationEnabled.
        string defaultText = globalDefault ? "Recommended default is on." : "Recommended default is off.";
        // The table is indexed by the enum's integer value, so each feature owns one slot and
        // binding again overwrites it.
        FeatureGlobalToggleTable[(int)feature] = BindConfig(
            controlSection,
            "ApplyMod" + keySuffix,
            globalDefault,
            $"Persistent feature toggle. If true, Goo's Combat Overhaul applies {featureLabel} logic globally for " +
            "supported weapon categories. If false, this feature stays vanilla/no-op everywhere without deleting stored values. " +
            defaultText);

        foreach (WeaponCategory category in weaponCategories)
        {
            (WeaponCategory cat, string sectionName, string slug) = FeatureToggleWeapons.First(entry => entry.Category == category);
            // With keySuffix "HitRay" and a slug of "Bows" the key becomes
            // "ApplyModHitRayForBows"; the lookup above throws if a category has no
            // FeatureToggleWeapons entry.
            string key = "ApplyMod" + keySuffix + "For" + slug;
            // True for every feature except HitRay, which uses the per-category hit-ray default.
            bool enabled = DefaultGooFeatureApplicationEnabled(feature, category);
            ConfigEntry<bool> control = BindConfig(
                controlSection,
                key,
                enabled,
                $"Persistent feature toggle. If true, Goo's Combat Overhaul applies {featureLabel} logic and this weapon category's stored " +
                $"{featureLabel} settings to {FeatureWeaponText(cat, sectionName)}. If false, this feature stays vanilla/no-op for " +
                $"{FeatureWeaponText(cat, sectionName)} without deleting the stored per-attack values.");
            // Registers the entry under (feature, category) so TryGetFeatureWeaponToggle can find
            // it later.
            SetFeatureWeaponToggle(feature, category, control);
        }
    }

    /// <summary>
    /// The same pattern fixed to the Staggering feature, with every toggle defaulting to true and
    /// category keys of the form "ApplyModStaggeringBehaviorFor" plus slug.
    /// </summary>
    private void BindStaggeringApplicationToggles()
    {
        FeatureGlobalToggleTable[(int)ModFeature.Staggering] = BindConfig(
            "Staggering",
            "ApplyModStaggerSystem",
            true,
            "Persistent feature toggle. If true, Goo's Combat Overhaul applies stagger/poise behavior globally for supported weapon categories. " +
            "If false, player outgoing stagger tuning stays vanilla/no-op everywhere without deleting stored values.");

        // Only StaggerFeatureWeaponCategories get per-category toggles; any other category has
        // none, and the stored check then reports the feature as off.
        foreach (WeaponCategory category in StaggerFeatureWeaponCategories)
        {
            (WeaponCategory cat, string sectionName, string slug) = FeatureToggleWeapons.First(entry => entry.Category == category);
            ConfigEntry<bool> control = BindConfig(
                "Staggering",
                "ApplyModStaggeringBehaviorFor" + slug,
                true,
                $"Persistent feature toggle. If true, Goo's Combat Overhaul applies stagger/poise behavior and this weapon category's stored stagger settings " +
                $"to {FeatureWeaponText(cat, sectionName)}. If false, this weapon category's outgoing stagger tuning stays vanilla/no-op without deleting stored values.");
            SetFeatureWeaponToggle(ModFeature.Staggering, category, control);
        }
    }

    /// <summary>
    /// Both checks must pass; &amp;&amp; stops after the weapon-side check fails, so the toggle
    /// lookups are skipped.
    /// </summary>
    private static bool IsFeatureApplied(WeaponCategory category, ModFeature feature)
    {
        return IsWeaponFeatureEnabled(category, feature) && IsStoredFeatureApplied(category, feature);
    }

    /// <summary>
    /// True only when the context is not ignored, the mapped category has SDW overwrite on, and
    /// both the global and the category toggle exist and are true.
    /// </summary>
    private static bool IsStoredFeatureApplied(WeaponCategory category, ModFeature feature)
    {
        // An ignored weapon-profile context turns every feature off here before any toggle is
        // read.
        if (IsIgnoredWeaponProfileContext()) return false;

        // Toggles are stored under the public category, so lookups must use the mapped value
        // rather than the one passed in.
        category = PublicFeatureCategory(category);
        if (!IsSdwConfigOverwriteEnabled(category)) return false;

        // A missing toggle, or a null one (caught by ?.Value == true), counts as off.
        return TryGetFeatureGlobalToggle(feature, out ConfigEntry<bool>? featureGlobalToggle) &&
               featureGlobalToggle?.Value == true &&
               TryGetFeatureWeaponToggle(feature, category, out ConfigEntry<bool>? featureWeaponToggle) &&
               featureWeaponToggle?.Value == true;
    }

    /// <summary>
    /// Sets every known toggle to the same value: all WeaponFeatureControls entries and each bound
    /// slot in both toggle tables.
    /// </summary>
    private static void SetFeatureWeaponToggles(bool enabled)
    {
        foreach (ConfigEntry<bool> featureControl in WeaponFeatureControls.Values)
        {
            featureControl.Value = enabled;
        }

        // Slots are null for features or categories that were never bound, and those are skipped.
        foreach (ConfigEntry<bool>? globalToggle in FeatureGlobalToggleTable)
        {
            if (globalToggle != null)
            {
                globalToggle.Value = enabled;
            }
        }

        foreach (ConfigEntry<bool>? weaponToggle in FeatureWeaponToggleTable)
        {
            if (weaponToggle != null)
            {
                weaponToggle.Value = enabled;
            }
        }
    }

    /// <summary>
    /// Per-category default for a feature toggle: always true, except that HitRay defers to
    /// DefaultGooHitRayFeatureEnabled.
    /// </summary>
    private static bool DefaultGooFeatureApplicationEnabled(ModFeature feature, WeaponCategory category)
    {
        return feature != ModFeature.HitRay || DefaultGooHitRayFeatureEnabled(category);
    }

    /// <summary>
    /// Animation has its own stored check with looser missing-toggle rules than
    /// IsStoredFeatureApplied.
    /// </summary>
    private static bool IsAnimationFeatureApplied(WeaponCategory category)
    {
        return IsWeaponFeatureEnabled(category, ModFeature.Animation) && IsStoredAnimationFeatureApplied(category);
    }

    /// <summary>
    /// Unlike IsStoredFeatureApplied, there is no ignored-context check here, and missing toggles
    /// count as on.
    /// </summary>
    private static bool IsStoredAnimationFeatureApplied(WeaponCategory category)
    {
        category = PublicFeatureCategory(category);
        if (!IsSdwConfigOverwriteEnabled(category)) return false;

        // A category with no animation toggle counts as applied once SDW overwrite is enabled.
        if (!TryGetFeatureWeaponToggle(ModFeature.Animation, category, out ConfigEntry<bool>? toggle))
        {
            return true;
        }

        // Truth table: no global toggle and the category toggle on gives true; global off gives
        // false; global on and the category toggle off gives false.
        return (!TryGetFeatureGlobalToggle(ModFeature.Animation, out ConfigEntry<bool>? globalToggle) || globalToggle.Value) &&
               toggle.Value;
    }

    /// <summary>
    /// Resets animation toggles to their canonical state: the global toggle and every bound melee
    /// category toggle become true, since the default for a non-HitRay feature is true.
    /// </summary>
    private static void ApplyCanonicalAnimationFeatureToggles()
    {
        if (TryGetFeatureGlobalToggle(ModFeature.Animation, out ConfigEntry<bool>? globalToggle))
        {
            globalToggle.Value = true;
        }

        // Melee categories without a bound animation toggle are left unchanged.
        foreach (WeaponCategory category in MeleeCombatFeatureWeaponCategories)
        {
            if (TryGetFeatureWeaponToggle(ModFeature.Animation, category, out ConfigEntry<bool>? toggle))
            {
                toggle.Value = DefaultGooFeatureApplicationEnabled(ModFeature.Animation, category);
            }
        }
    }

    /// <summary>
    /// Turns the global hit-ray toggle on and resets each bound category toggle to its hit-ray
    /// default, so categories whose default is false end up off even while the global toggle is on.
    /// </summary>
    private static void ApplyGooHitRayFeatureToggles()
    {
        if (TryGetFeatureGlobalToggle(ModFeature.HitRay, out ConfigEntry<bool>? globalToggle))
        {
            globalToggle.Value = true;
        }

        // Only categories with a bound hit-ray toggle are touched; the rest stay as they are.
        foreach (WeaponCategory category in HitRayFeatureWeaponCategories)
        {
            if (TryGetFeatureWeaponToggle(ModFeature.HitRay, category, out ConfigEntry<bool>? toggle))
            {
                toggle.Value = DefaultGooHitRayFeatureEnabled(category);
            }
        }
    }
}
