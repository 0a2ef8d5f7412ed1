/*
 * Weapon status and spawn effects are decided per hit and shown in item tooltips, with separate
 * PvP variants of the rules. On damage, OnDamagedWithWeaponEffects reads per-hit side tables keyed
 * by the HitData (WeaponEffectHits, WeaponEffectTargetStates, ReadyWeaponEffectProcs). It rolls or
 * defers the status and spawn chances, then hands the hit to SEMan.OnDamaged.
 * WeaponEffectDamagePostfix spawns any proc queued for that hit, and WeaponEffectDamageFinalizer
 * clears the per-hit entries afterwards. CaptureWeaponEffectPvpSource builds a second source from
 * the PvP twin entries and AttachWeaponEffectPvpSource links it, so SelectWeaponEffectSourceForHit
 * can settle deferred draws once the victim is known. BindWeaponEffectRows creates the per-row,
 * per-condition config entries that all of these read.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Ends by calling seman.OnDamaged, so everything adjusted here is what that call sees: a
        /// cleared m_statusEffectHash, a queued spawn proc, or the root refusals. Hyper armor and
        /// the refusals run for every hit. The chance logic runs only for registered weapon hits
        /// with an overriding rule.
        /// </summary>
        private static void OnDamagedWithWeaponEffects(SEMan seman, HitData hit, Character attacker, Character victim)
        {
            HitMetadataRecord record;
            // The bound record is read once and reused below, both for the accepted-hit ding and
            // as the unaware flag of a freshly built target state.
            bool hasRecord = TryGetBoundHitMetadata(hit, out record);

            // A bound hit is announced as accepted only on its first delivery.
            if (hasRecord && !record.Accepted)
            {
                // The flag is set even when the hook is not ready, so a later delivery of the same
                // hit never plays a late ding.
                record.Accepted = true;
                if (AcceptedHitHookReady)
                {
                    PlayPlannedHitDing(victim, attacker, hit, record);
                }
            }

            // Runs before and regardless of the weapon-effect block, so weapon modifiers being off
            // does not skip hyper armor.
            ApplyHyperArmorIfActive(victim, attacker, hit);
            WeaponEffectSource source;

            // Entered only when modifiers are active, the hit is not ignored, a source was
            // registered for it, and at least one of its rules overrides; any other hit keeps the
            // status hash it arrived with.
            if (WeaponModifiersActive && !IsIgnoredWeaponHit(hit, attacker) &&
                WeaponEffectHits.TryGetValue(hit, out source) && ((source.StatusRule?.Overrides ?? false) || (source.SpawnRule?.Overrides ?? false)))
            {
                WeaponEffectTargetState target;
                // A precomputed target state is reused when one exists; a state built here is used
                // for this call only and is not stored back into the table.
                if (!WeaponEffectTargetStates.TryGetValue(hit, out target))
                {
                    // With a bound record its Unaware value is taken as is, so the unaware
                    // decision matches the one recorded for the hit instead of being recomputed.
                    target = new WeaponEffectTargetState(victim, hasRecord ? record.Unaware : IsUnawareHit(victim, attacker, hit, IsPvpLikeTarget(victim)));
                }

                // Acts only while the hit still carries this source's own status hash; a hit whose
                // hash was already changed or cleared is left alone.
                if (source.StatusRule != null && source.StatusRule.Overrides &&
                    hit.m_statusEffectHash == source.StatusHash)
                {
                    // The chance comes from the rule and the target's wet, staggered and unaware
                    // state, as the debug line below shows.
                    float chance = ResolveWeaponEffectChance(source.StatusRule, target);

                    // Meter mode hands the build-up to the pending meter
                    // when the anchor is available; otherwise the chance
                    // is rolled here.
                    if (!source.StatusRule.Meter || !StatusMeterAnchorReady || !TryPushPendingStatusMeter(hit, source.StatusRule, chance, source.StatusHash))
                    {
                        // Reached when the meter is off, the anchor is unavailable, or the push
                        // failed; a successful push keeps the hash and leaves the outcome to the
                        // pending meter.
                        if (!RollWeaponEffectChance(chance))
                        {
                            // Losing the roll zeroes the hash, so the OnDamaged call at the end
                            // applies no status from this hit.
                            hit.m_statusEffectHash = 0;
                        }
                    }
                }

                if (source.SpawnRule != null && source.SpawnRule.Overrides && source.SpawnPrefab != null)
                {
                    float chance = ResolveWeaponEffectChance(source.SpawnRule, target);
                    // In meter mode the spawn is decided by build-up on the victim through
                    // ApplyStatusMeterHit; otherwise it is a plain roll of the same chance.
                    if (source.SpawnRule.Meter ? ApplyStatusMeterHit(victim, source.SpawnRule, chance, 0, true) : RollWeaponEffectChance(chance))
                    {
                        // Removing first turns this into a replace, so a hit processed twice keeps
                        // a single queued proc and Add never meets an existing key.
                        ReadyWeaponEffectProcs.Remove(hit);
                        ReadyWeaponEffectProcs.Add(hit, source);
                    }
                }

                // Both chances are resolved again only for the log text; "after the block" means
                // the status was handed to the pending meter rather than rolled here.
                if (ShouldLogDebug("WeaponEffects", "proc-decision", 0.5f))
                {
                    WriteDebugEvent("WeaponEffects",
                        $"Weapon={source.WeaponPrefab}; wet={target.Wet}, staggered={target.Staggered}, unaware={target.Unaware}, statusChance={(source.StatusRule != null ? ResolveWeaponEffectChance(source.StatusRule, target) : -1f)}, spawnChance={(source.SpawnRule != null ? ResolveWeaponEffectChance(source.SpawnRule, target) : -1f)}, resultingStatus={hit.m_statusEffectHash}, spawnReady={ReadyWeaponEffectProcs.TryGetValue(hit, out _)}, statusMeter={((source.StatusRule?.Meter ?? false) ? (StatusMeterAnchorReady ? "after the block" : "rolled") : "none")}, spawnMeter={source.SpawnRule?.Meter ?? false}.");
                }
            }
            // The refusals run after the chance block, so they inspect the status hash as finally
            // decided above.
            RefuseSummonPvpRoot(seman, hit, attacker, victim);
            RefuseSummonRootWithoutDuration(seman, hit, attacker, victim);
            RefuseReimmobilizingHit(seman, hit);
            seman.OnDamaged(hit, attacker);
        }

        /// <summary>
        /// Consumes the proc queued for this hit by OnDamagedWithWeaponEffects and spawns the
        /// source's SpawnPrefab.
        /// </summary>
        private static void WeaponEffectDamagePostfix(Character __instance, HitData hit)
        {
            if (!ReadyWeaponEffectProcs.TryGetValue(hit, out WeaponEffectSource source))
            {
                return;
            }
            // The entry is removed before the remaining checks, so a queued proc fires at most
            // once even when the method returns early below.
            ReadyWeaponEffectProcs.Remove(hit);
            Character attackerCharacter;
            // Spawning also requires modifiers still active, a prefab, and an attacker that
            // resolves to a player combatant, which becomes the projectile owner.
            if (!WeaponModifiersActive || source.SpawnPrefab == null ||
                !TryGetPlayerCombatant(hit.GetAttacker(), out attackerCharacter))
            {
                return;
            }

            // The item is rebuilt from the ObjectDB prefab named by WeaponPrefab; a missing prefab
            // or ItemDrop yields null and no spawn.
            GameObject itemPrefab = ObjectDB.instance?.GetItemPrefab(source.WeaponPrefab);
            ItemDrop.ItemData item = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>()?.m_itemData.Clone();
            if (item == null)
            {
                return;
            }
            // Quality and world level come from the source, so the spawned projectile is set up
            // for the level of the weapon that struck.
            item.m_quality = source.ItemQuality;
            item.m_worldLevel = source.ItemWorldLevel;

            // Without a stored placement, one spawner is placed at the damaged character's
            // position and rotation.
            WeaponEffectProcPlacement placement = source.Placement ??
                new WeaponEffectProcPlacement(__instance.transform.position, __instance.transform.rotation, 1);
            // The proc copy of the source is registered only for the duration of the spawn loop;
            // the finally removes it even when instantiation or setup throws.
            WeaponEffectSource proc = source.AsProc();
            WeaponEffectSources.Add(proc, proc);
            try
            {
                // All Count spawners share one position and rotation; a Count of 3 creates three
                // instances at placement.Position.
                for (int proceedingSpawnerIndex = 0; proceedingSpawnerIndex < placement.Count; proceedingSpawnerIndex++)
                {
                    GameObject newProceedingSpawner = UnityEngine.Object.Instantiate(
                        source.SpawnPrefab,
                        placement.Position,
                        placement.Rotation);
                    // Only spawners with an IProjectile in their hierarchy are set up; others are
                    // instantiated with no owner or item.
                    IProjectile projectile = newProceedingSpawner.GetComponentInChildren<IProjectile>();
                    if (projectile != null)
                    {
                        // The projectile is aimed along the attacker's forward direction and
                        // receives the proc source, not the original.
                        SetupWeaponEffectProjectile(projectile, attackerCharacter, attackerCharacter.transform.forward, -1f, null, item, null, proc, true);
                    }
                }
            }
            finally
            {
                WeaponEffectSources.Remove(proc);
            }
        }

        /// <summary>
        /// Its returned Exception and __exception parameter follow the Harmony finalizer shape:
        /// returning the incoming exception unchanged lets it propagate. The per-hit entries are
        /// cleared whether or not the damage call threw.
        /// </summary>
        private static Exception WeaponEffectDamageFinalizer(HitData hit, Exception __exception)
        {
            if (hit != null)
            {
                ReadyWeaponEffectProcs.Remove(hit);
                WeaponEffectTargetStates.Remove(hit);
                // The count check skips the drop call when no meter push is pending.
                if (PendingStatusMeterCount > 0)
                {
                    DropPendingStatusMeter(hit);
                }
            }

            return __exception;
        }

        /// <summary>
        /// The category is classified first and config is preset to null; the result is true only
        /// when modifiers are active, that category's overwrite is enabled, and a config exists for
        /// it.
        /// </summary>
        private static bool TryGetWeaponEffectTooltipConfig(ItemDrop.ItemData item, out WeaponEffectConfig config)
        {
            WeaponCategory category = ClassifyWeaponForEquipmentContext(item);
            config = null;
            return WeaponModifiersActive && IsSdwConfigOverwriteEnabled(category) && WeaponEffectConfigs.TryGetValue(category, out config);
        }

        /// <summary>
        /// Rebuilds the chance part of a tooltip from a resolved rule: a header line, then the
        /// remaining tooltip, then one line for each conditional chance and for any non-1 duration
        /// or damage multiplier.
        /// </summary>
        private static string FormatWeaponEffectChanceTooltip(string tooltip, WeaponEffectChanceRule rule)
        {
            // Without a multiline option, ^ matches only at the start of the string, so a native
            // chance line is stripped only when it is the tooltip's first line.
            tooltip = Regex.Replace(tooltip, @"^\$item_chancetoapplyse[^\n]*\n", string.Empty);
            StringBuilder formatted = new StringBuilder();
            bool meter = rule.Meter;
            // Negative values such as -1 mean the condition is unset and produce no line; other
            // values are fractions shown as percents with up to two decimals, so 0.125 becomes
            // "12.5".
            void Add(string condition, float value)
            {
                if (value < 0f)
                {
                    return;
                }
                string displayedValue = (value * 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                formatted.Append('\n')
                    .Append(meter ? StatusBuildUpOnLine.Format(condition, displayedValue) : ChanceOnLine.Format(condition, displayedValue));
            }
            // Meter mode shows Base as build-up units per hit; otherwise it is the native-style
            // orange percent line, with Base 0.15 shown as "15%".
            if (meter)
            {
                formatted.Append(StatusBuildUpLine.Format((rule.Base * 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))
                    .Append('\n')
                    .Append(tooltip.TrimEnd());
            }
            else
            {
                formatted.Append("$item_chancetoapplyse <color=orange>")
                    .Append((rule.Base * 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                    .Append("%</color>\n")
                    .Append(tooltip.TrimEnd());
            }
            // The conditional lines always appear in the order Wet, Staggered, Unaware.
            Add(GcoText.T("Wet"), rule.Wet);
            Add(GcoText.T("Staggered"), rule.Staggered);
            Add(GcoText.T("Unaware"), rule.Unaware);
            // A multiplier of exactly 1 is treated as unchanged and gets no line; 0.5 shows as
            // "0.5".
            if (rule.Duration != 1f)
            {
                formatted.Append('\n')
                    .Append(EffectDurationLine.Format(rule.Duration.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (rule.Damage != 1f)
            {
                formatted.Append('\n')
                    .Append(EffectDamageLine.Format(rule.Damage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
            }
            return formatted.ToString();
        }

        /// <summary>
        /// Puts the effective status duration into the $se_ttl line when a duration multiplier
        /// other than 1 applies to an effect that has a positive lifetime.
        /// </summary>
        private static string FormatWeaponStatusDurationTooltip(string tooltip, StatusEffect effect, float multiplier)
        {
            // A multiplier of 1 or an effect with no positive m_ttl leaves the tooltip untouched.
            if (multiplier == 1f || effect.m_ttl <= 0f)
            {
                return tooltip;
            }

            // A zero multiplier shows zero; anything else is clamped
            // before rendering the effective value.
            float duration = multiplier == 0f ? 0f : Mathf.Max(0.0001f, effect.m_ttl * multiplier);
            string line = "$se_ttl: <color=orange>" + duration.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "</color>";
            // With no existing $se_ttl line the new one is appended; otherwise every matching line
            // in the multiline tooltip is replaced.
            if (!Regex.IsMatch(tooltip, @"(?m)^\$se_ttl:[^\r\n]*"))
            {
                return tooltip.TrimEnd() + "\n" + line;
            }
            // A match evaluator inserts the line literally, so its "$" is not read as a
            // replacement token.
            return Regex.Replace(tooltip, @"(?m)^\$se_ttl:[^\r\n]*", _ => line);
        }

        /// <summary>
        /// Rewrites a weapon's tooltip only for special status effects, and only when the resolved
        /// rule differs from the weapon's native status chance.
        /// </summary>
        private static void WeaponStatusTooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (__instance?.m_shared == null || !IsSpecialWeaponStatus(__instance.m_shared.m_attackStatusEffect))
            {
                return;
            }

            // The profile scope wraps every config lookup below and is disposed on each early
            // return.
            using (EnterWeaponProfileConfigScope(__instance))
            {
                if (!TryGetWeaponEffectTooltipConfig(__instance, out WeaponEffectConfig config))
                {
                    return;
                }

                StatusEffect effect = __instance.m_shared.m_attackStatusEffect;
                if (effect == null)
                {
                    return;
                }

                string prefabName = effect.name;
                string alias = GetWeaponStatusAlias(effect);

                // The rule is built in three steps: the row rule seeded with the weapon's native
                // chance, then the global scales for the effect kind (false here, where the PvP
                // capture passes true), then the meter setting.
                WeaponEffectChanceRule rule = WithStatusMeter(
                    ApplyGlobalStatusEffectScales(
                        GetWeaponEffectChanceRule(
                            config,
                            prefabName,
                            alias,
                            __instance.m_shared.m_attackStatusEffectChance),
                        StatusEffectKindOf(alias), false), prefabName, alias);
                // A non-overriding rule whose Base approximately equals the native chance, with
                // both multipliers at 1, leaves the native tooltip as it is.
                if (rule.Overrides ||
                    !Mathf.Approximately(rule.Base, __instance.m_shared.m_attackStatusEffectChance) ||
                    rule.Duration != 1f ||
                    rule.Damage != 1f)
                {
                    // The duration line is rewritten first, so FormatWeaponEffectChanceTooltip
                    // then carries it inside the rebuilt body.
                    __result = FormatWeaponStatusDurationTooltip(__result, effect, rule.Duration);
                    __result = FormatWeaponEffectChanceTooltip(__result, rule);
                }
            }
        }

        /// <summary>
        /// Adds chance text for a weapon's spawn-on-hit effect; the two lightning-chain weapons
        /// always get text, using the chain bolt and their own configured chance.
        /// </summary>
        private static void WeaponChainTooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (__instance?.m_shared == null)
            {
                return;
            }

            using (EnterWeaponProfileConfigScope(__instance))
            {
                if (!TryGetWeaponEffectTooltipConfig(__instance, out WeaponEffectConfig config))
                {
                    return;
                }

                bool himminAfl = IsHimminAflWeapon(__instance);
                bool dundr = IsDundrWeapon(__instance);
                // Falls back to the secondary attack when the primary
                // attack has no spawnOnHit.
                Attack spawnAttack = __instance.m_shared.m_attack;
                // The primary attack's spawn and chance are used when it has a spawnOnHit;
                // otherwise both come from the secondary attack.
                if (spawnAttack.m_spawnOnHit == null)
                {
                    spawnAttack = __instance.m_shared.m_secondaryAttack;
                }
                GameObject spawnPrefab = spawnAttack.m_spawnOnHit;
                float nativeChance = spawnAttack.m_spawnOnHitChance;
                if (himminAfl || dundr)
                {
                    // The chain bolt replaces whatever native spawnOnHit
                    // the weapon has; nothing is shown until its template
                    // is available.
                    if (!TryGetLightningChainSpawnOnHitTemplate(out spawnPrefab) || spawnPrefab == null)
                    {
                        return;
                    }
                    // The configured chance is clamped to 0..1, so 1.5 shows as 100%.
                    nativeChance = Mathf.Clamp01(himminAfl
                        ? HimminAflLightningChainChance.Value
                        : DundrLightningChainChancePerPellet.Value);
                    // For these weapons the incoming tooltip is discarded and replaced by the
                    // lightning line text before formatting.
                    __result = dundr ? GcoText.T(LightningPerPelletLine) : GcoText.T(LightningLine);
                }
                if (spawnPrefab == null)
                {
                    return;
                }
                string prefabName = spawnPrefab.name;
                string alias = GetWeaponSpawnAlias(__instance, spawnPrefab);

                WeaponEffectChanceRule rule = WithStatusMeter(
                    ApplyGlobalStatusEffectScales(
                        GetWeaponEffectChanceRule(config, prefabName, alias, nativeChance),
                        StatusEffectKindOf(alias), false), prefabName, alias);
                // The two lightning-chain weapons always get the formatted text, even when their
                // rule matches the native chance.
                if (rule.Overrides ||
                    !Mathf.Approximately(rule.Base, nativeChance) ||
                    rule.Duration != 1f ||
                    rule.Damage != 1f ||
                    himminAfl ||
                    dundr)
                {
                    // Name the spawner when the tooltip has no text yet.
                    if (string.IsNullOrEmpty(__result))
                    {
                        // The name is taken from the spawner's Aoe, then from the spawn alias,
                        // then from the prefab name, using the first that is non-empty.
                        string spawnerName = spawnPrefab.GetComponentInChildren<Aoe>()?.m_name;
                        if (string.IsNullOrEmpty(spawnerName))
                        {
                            spawnerName = GetWeaponSpawnAlias(__instance, spawnPrefab);
                        }

                        if (string.IsNullOrEmpty(spawnerName))
                        {
                            spawnerName = spawnPrefab.name;
                        }
                        __result = "<color=orange>" + spawnerName + "</color>";
                    }
                    __result = FormatWeaponEffectChanceTooltip(__result, rule);
                }
            }
        }

        /// <summary>
        /// Adds each weapon's PvP twin entries to every reset set keyed by a feature and that
        /// weapon's public category, when the entry belongs to both; the sets are HashSets, so
        /// running this again adds nothing new.
        /// </summary>
        private static void AddPvpEffectTwinsToFeatureResets()
        {
            foreach (KeyValuePair<WeaponCategory, WeaponEffectConfig> weapon in WeaponEffectConfigs)
            {
                WeaponCategory category = PublicFeatureCategory(weapon.Key);
                foreach (ConfigEntryBase twin in GetPvpEffectTwins(weapon.Value))
                {
                    foreach (KeyValuePair<(ModFeature, WeaponCategory), HashSet<ConfigEntryBase>> feature in WeaponFeatureResetTargets)
                    {
                        if (feature.Key.Item2 == category &&
                            EntryBelongsToWeapon(twin, category) &&
                            EntryBelongsToWeaponFeature(twin, feature.Key.Item1))
                        {
                            feature.Value.Add(twin);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// PvP rows need the global PvP toggle to exist and be on, and the Pvp feature to be
        /// enabled for this category.
        /// </summary>
        private static bool AreWeaponEffectPvpRowsInForce(WeaponCategory category)
        {
            return EnablePvpDamageModifiers != null && EnablePvpDamageModifiers.Value &&
                   IsWeaponFeatureEnabled(category, ModFeature.Pvp);
        }

        /// <summary>
        /// Returns a separate source for PvP targets, or null when the PvP twins would give exactly
        /// the PvE decision; rules are recomputed only when a scale, native chance or twin setting
        /// can differ.
        /// </summary>
        private static WeaponEffectSource CaptureWeaponEffectPvpSource(
            Attack attack, ItemDrop.ItemData weapon, WeaponCategory category, WeaponEffectConfig config,
            WeaponEffectChanceRule status, WeaponEffectChanceRule spawn,
            float chance, float duration, float damage, float scale, float pvpScale,
            float spawnNativeChance, float pvpSpawnNativeChance)
        {
            // A config with no PvpChance twin, or PvP rows switched off, never gets a PvP source.
            if (config.PvpChance == null || !AreWeaponEffectPvpRowsInForce(category))
            {
                return null;
            }

            // A differing PvP global scale alone forces both rules to be recomputed, even with no
            // twins set.
            bool globalScaleChanged = pvpScale != scale;

            StatusEffect nativeStatus = weapon.m_shared.m_attackStatusEffect;
            WeaponEffectChanceRule pvpStatus = status;
            if (status != null && nativeStatus != null)
            {
                string statusAlias = GetWeaponStatusAlias(nativeStatus);
                int pvpStatusKind = StatusEffectKindOf(statusAlias);
                if (globalScaleChanged ||
                    HasPvpEffectTwinSet(config, ResolveWeaponEffectRow(config, statusAlias)) ||
                    HasGlobalStatusEffectTwinSet(pvpStatusKind))
                {
                    string statusPrefab = nativeStatus.name;
                    // Same pipeline as the PvE rule, but resolved with the PvP flag, scaled by
                    // pvpScale, and given PvP global scales.
                    WeaponEffectChanceRule pvpRule = WithStatusMeter(
                        ApplyGlobalStatusEffectScales(
                            ScaleWeaponEffectChanceRule(
                                ResolveWeaponEffectChanceRule(config, statusPrefab, statusAlias, weapon.m_shared.m_attackStatusEffectChance, true),
                                pvpScale),
                            pvpStatusKind, true), statusPrefab, statusAlias);
                    // An equal recomputed rule is dropped, so pvpStatus keeps the PvE reference
                    // and the identity check near the end can return null.
                    if (!SameWeaponEffectRule(status, pvpRule))
                    {
                        pvpStatus = pvpRule;
                    }
                }
            }

            WeaponEffectChanceRule pvpSpawn = spawn;
            GetStrikeSpawn(attack, weapon, out GameObject spawnPrefab, out float nativeSpawnChance);
            if (spawn != null && spawnPrefab != null)
            {
                string spawnAlias = GetWeaponSpawnAlias(weapon, spawnPrefab);
                int pvpSpawnKind = StatusEffectKindOf(spawnAlias);
                // Besides the twin and scale checks, a differing PvP native spawn chance also
                // triggers a recompute, for example from ReadLightningChainPvpNativeChance.
                if (globalScaleChanged ||
                    pvpSpawnNativeChance != spawnNativeChance ||
                    HasPvpEffectTwinSet(config, ResolveWeaponEffectRow(config, spawnAlias)) ||
                    HasGlobalStatusEffectTwinSet(pvpSpawnKind))
                {
                    string spawnPrefabName = spawnPrefab.name;
                    WeaponEffectChanceRule pvpRule = WithStatusMeter(
                        ApplyGlobalStatusEffectScales(
                            ScaleWeaponEffectChanceRule(
                                ResolveWeaponEffectChanceRule(config, spawnPrefabName, spawnAlias, pvpSpawnNativeChance, true),
                                pvpScale),
                            pvpSpawnKind, true), spawnPrefabName, spawnAlias);
                    if (!SameWeaponEffectRule(spawn, pvpRule))
                    {
                        // A non-overriding PvP spawn rule is copied with the override argument
                        // passed as true, so the PvP spawn rule always overrides.
                        pvpSpawn = pvpRule.Overrides
                            ? pvpRule
                            : new WeaponEffectChanceRule(
                                pvpRule.Base, pvpRule.Wet, pvpRule.Staggered, pvpRule.Unaware,
                                true, pvpRule.Duration, pvpRule.Damage, pvpRule.MeterKey);
                    }
                }
            }

            // The PvP chance multiplier is the row value with its PvP twin, normalized, then times
            // pvpScale; duration and damage are not scaled.
            float pvpChance = NormalizeWeaponEffectMultiplier(EffectRowValue(config.Chance, config.PvpChance, true)) * pvpScale;
            float pvpDuration = NormalizeWeaponEffectMultiplier(EffectRowValue(config.Duration, config.PvpDuration, true));
            float pvpDamage = NormalizeWeaponEffectMultiplier(EffectRowValue(config.Damage, config.PvpDamage, true));
            ApplyGlobalOtherEffectScales(ref pvpChance, ref pvpDuration, ref pvpDamage, true);
            // Null is returned only when both rules are the very same objects and all three
            // multipliers compare exactly equal.
            if (ReferenceEquals(pvpStatus, status) && ReferenceEquals(pvpSpawn, spawn) && pvpChance == chance && pvpDuration == duration && pvpDamage == damage)
            {
                return null;
            }
            // With a status rule, its duration and damage win over the row multipliers; quality is
            // at least 1, so 0 becomes 1.
            return new WeaponEffectSource(
                pvpChance,
                pvpStatus != null ? pvpStatus.Duration : pvpDuration,
                pvpStatus != null ? pvpStatus.Damage : pvpDamage,
                spawnPrefab, false, pvpStatus, pvpSpawn,
                weapon.m_shared,
                nativeStatus != null ? nativeStatus.NameHash() : 0,
                GetItemPrefabId(weapon),
                Math.Max(1, weapon.m_quality),
                weapon.m_worldLevel,
                null);
        }

        /// <summary>
        /// Gives the PvP native chance for the two lightning-chain weapons; any other weapon, or an
        /// out-of-range entry, keeps the native value.
        /// </summary>
        private static float ReadLightningChainPvpNativeChance(ItemDrop.ItemData weapon, float native)
        {
            ConfigEntry<float> entry = IsHimminAflWeapon(weapon)
                ? PvpHimminAflLightningChainChance
                : IsDundrWeapon(weapon) ? PvpDundrLightningChainChancePerPellet : null;
            if (entry == null)
            {
                return native;
            }
            float chance = entry.Value;
            // Values below -1, NaN and infinities fall back to native; others are clamped, so -2
            // keeps native, 1.3 gives 1, and 0.25 stays 0.25.
            return chance < -1f || float.IsNaN(chance) || float.IsInfinity(chance)
                ? native : Mathf.Clamp01(chance);
        }

        /// <summary>
        /// True as soon as any PvP twin that could change this effect is set, checking the maps
        /// first and then either the row or, without a row, the weapon-wide twins.
        /// </summary>
        private static bool HasPvpEffectTwinSet(WeaponEffectConfig config, WeaponEffectRowConfig row)
        {
            // Any native-chance or lane map whose text is not the same-as-PvE value counts as set,
            // whatever the row.
            if (config.PvpNativeChanceMap != null && !IsPvpSameAsPveText(config.PvpNativeChanceMap.Value))
            {
                return true;
            }
            foreach (ConfigEntry<string> laneMap in config.PvpMaps)
            {
                if (laneMap != null && !IsPvpSameAsPveText(laneMap.Value))
                {
                    return true;
                }
            }
            if (row == null)
            {
                return IsPvpEffectTwinSet(config.PvpChance) ||
                    IsPvpEffectTwinSet(config.PvpDuration) ||
                    IsPvpEffectTwinSet(config.PvpDamage);
            }
            // A twin on any condition counts, so a PvP multiplier on the Wet condition alone makes
            // the whole row differ.
            foreach (WeaponEffectConditionConfig condition in row.Conditions)
            {
                if (IsPvpEffectTwinSet(condition.PvpPercent) || IsPvpEffectTwinSet(condition.PvpMultiplier))
                {
                    return true;
                }
            }
            return IsPvpEffectTwinSet(row.PvpDuration) || IsPvpEffectTwinSet(row.PvpDamage);
        }

        /// <summary>
        /// A twin counts as set from -1 upward; -1.5 is unset, while -1 and 0 are set.
        /// </summary>
        private static bool IsPvpEffectTwinSet(ConfigEntry<float> twin)
        {
            return twin != null && !(twin.Value < -1f);
        }

        /// <summary>
        /// Field-by-field equality with no float tolerance, so 0.1f and 0.10000001f count as
        /// different rules.
        /// </summary>
        private static bool SameWeaponEffectRule(WeaponEffectChanceRule a, WeaponEffectChanceRule b)
        {
            return a.Base == b.Base && a.Wet == b.Wet && a.Staggered == b.Staggered && a.Unaware == b.Unaware
                && a.Overrides == b.Overrides && a.Duration == b.Duration && a.Damage == b.Damage
                && a.MeterKey == b.MeterKey;
        }

        /// <summary>
        /// Links the PvP source and owner, and marks which decisions must wait until the victim is
        /// known, because the PvE and PvP tables could settle them differently.
        /// </summary>
        private static void AttachWeaponEffectPvpSource(WeaponEffectSource source, WeaponEffectSource pvp, Character owner, float spawnNativeChance)
        {
            source.Pvp = pvp;
            source.Owner = owner;
            source.SpawnNativeChance = spawnNativeChance;
            // Defer only when the two tables can decide differently.
            source.DeferStatus = source.StatusRule != null && pvp.StatusRule != null &&
                DecidesDifferently(source.StatusRule, pvp.StatusRule);
            // Ammo status is deferred whenever the chance multipliers differ at all.
            source.DeferAmmoStatus = source.Chance != pvp.Chance;
            // A spawn is deferred only when there is a prefab; with both spawn rules present the
            // rules are compared, otherwise the chance multipliers are.
            source.DeferSpawn = source.SpawnPrefab != null && (source.SpawnRule != null && pvp.SpawnRule != null
                ? DecidesDifferently(source.SpawnRule, pvp.SpawnRule) : source.Chance != pvp.Chance);
        }

        /// <summary>
        /// Two overriding rules decide alike whatever their Base; two non-overriding rules differ
        /// only on Base, so 0.2 against 0.3 decides differently.
        /// </summary>
        private static bool DecidesDifferently(WeaponEffectChanceRule pve, WeaponEffectChanceRule pvp)
        {
            return pve.Overrides != pvp.Overrides || (!pve.Overrides && pve.Base != pvp.Base);
        }

        // A PvP victim draws from the PvP rule, everything else from the
        // PvE rule.
        private static WeaponEffectSource SelectWeaponEffectSource(WeaponEffectSource source, Character victim)
        {
            // A null victim, or the owner hitting themself, uses the PvE source even for a
            // PvP-like target.
            return source.Pvp != null && victim != null && !ReferenceEquals(victim, source.Owner) && IsPvpLikeTarget(victim) ? source.Pvp : source;
        }

        /// <summary>
        /// Picks the source for this target and settles any deferred status draw on the hit, so the
        /// final status follows the PvE or PvP rules of that victim.
        /// </summary>
        private static WeaponEffectSource SelectWeaponEffectSourceForHit(IDestructible target, HitData hit, WeaponEffectSource source)
        {
            WeaponEffectSource selected = SelectWeaponEffectSource(source, target as Character);
            int status = hit.m_statusEffectHash;
            // A hit with no status has nothing to settle; only the rule selection and the optional
            // log remain.
            if (status != 0)
            {
                if (source.DeferAmmoStatus && status == source.AmmoStatusHash)
                {
                    // The ammo's chance may differ per defense; the
                    // deferred draw is settled now.
                    if (!RollWeaponEffectChance(Mathf.Clamp01(source.AmmoStatusChance * selected.Chance)))
                    {
                        // With AmmoStatusChance 0.5 and a selected multiplier of 0.6, the draw is
                        // at 0.3; losing it decides the status again instead of simply clearing
                        // it.
                        RedecideWeaponStatus(hit, source, selected);
                    }
                }
                else if (source.DeferStatus && status == source.StatusHash && selected.StatusRule != null &&
                         !selected.StatusRule.Overrides && !RollWeaponEffectChance(selected.StatusRule.Base))
                {
                    hit.m_statusEffectHash = 0;
                }
            }
            if (!ReferenceEquals(selected, source) && ShouldLogDebug("WeaponEffects", "pvp-rows", 0.5f))
            {
                WriteDebugEvent("WeaponEffects", $"Weapon={source.WeaponPrefab}; {SafeName(target as Character)} is a PvP target: the Effects page's PvP rows apply (status {hit.m_statusEffectHash}).");
            }
            return selected;
        }

        // A lost deferred draw decides the status again from the
        // selected rule, or from the item's own chance without one.
        private static void RedecideWeaponStatus(HitData hit, WeaponEffectSource source, WeaponEffectSource selected)
        {
            // Starting at 0 means a source with no status shared data, or with no status payload,
            // ends with the status cleared.
            int resolved = 0;
            ItemDrop.ItemData.SharedData status = source.StatusShared;
            if (status != null)
            {
                // The hit variant is taken from the status shared data even when no payload is
                // applied.
                hit.m_variant = status.m_hitVariant;
                StatusEffect payload = status.m_attackStatusEffect;
                WeaponEffectChanceRule rule = selected.StatusRule;
                if (payload != null)
                {
                    // With no rule the item's own chance is rolled and its payload hash used; with
                    // an overriding rule the source's status always applies.
                    resolved = rule == null
                        ? (RollWeaponEffectChance(status.m_attackStatusEffectChance) ? payload.NameHash() : 0)
                        : (rule.Overrides || RollWeaponEffectChance(rule.Base) ? source.StatusHash : 0);
                }
            }
            hit.m_statusEffectHash = resolved;
        }

        /// <summary>
        /// Stores the ammo's status hash and chance on the source and returns 1f;
        /// SelectWeaponEffectSourceForHit later rolls the stored chance times the selected
        /// multiplier.
        /// </summary>
        private static float DeferWeaponAmmoStatus(WeaponEffectSource source, ItemDrop.ItemData.SharedData ammo)
        {
            source.AmmoStatusHash = ammo.m_attackStatusEffect.NameHash();
            source.AmmoStatusChance = ammo.m_attackStatusEffectChance;
            return 1f;
        }

        /// <summary>
        /// Gives the spawn chance for a target once the PvE or PvP source has been selected for it.
        /// </summary>
        private static float ReadDeferredWeaponSpawnChance(WeaponEffectSource source, GameObject target)
        {
            Character victim = target == null ? null : target.GetComponent<IDestructible>() as Character;
            WeaponEffectSource selected = SelectWeaponEffectSource(source, victim);
            if (selected.SpawnRule?.Overrides ?? false)
            {
                // An overriding rule's Base applies only with no character victim or a vanilla
                // viking; any other character gets 0.
                return victim == null || IsVanillaViking(victim) ? selected.SpawnRule.Base : 0f;
            }
            // Without an overriding rule the rule's Base is used, or else the native chance times
            // the multiplier: 0.4 × 0.5 gives 0.2.
            return selected.SpawnRule?.Base ?? Mathf.Clamp01(source.SpawnNativeChance * selected.Chance);
        }

        /// <summary>
        /// Default chance for a row and condition; -1 keeps the native chance, and only goo
        /// requests get non-default values.
        /// </summary>
        private static float GetDefaultEffectRowChance(WeaponCategory category, string effect, int condition, bool goo)
        {
            if (!goo)
            {
                return -1f;
            }
            // Conditions 2 and 3 are Staggered and Unaware, as the override slots assigned in
            // BindWeaponEffectRows show; bows root on 15% of unconditional hits, crossbows on
            // none.
            if (effect == "Immobilized" && (category == WeaponCategory.Bow || category == WeaponCategory.Crossbow))
            {
                switch (condition)
                {
                    case 0:
                        return category == WeaponCategory.Bow ? 15f : 0f;
                    case 2:
                    case 3:
                        return 100f;
                    default:
                        return -1f;
                }
            }
            return -1f;
        }

        private static float GetDefaultEffectRowDuration(WeaponCategory category, string effect, bool goo)
        {
            // Goo requests halve the Immobilized duration; every other row keeps 1.
            return goo && effect == "Immobilized" ? 0.5f : 1f;
        }

        /// <summary>
        /// Matches the lightning duration key under any section ending in " - Effects", comparing
        /// both ignoring case and after key normalization.
        /// </summary>
        private static bool IsRetiredWeaponEffectDurationEntry(string section, string key)
        {
            return section.EndsWith(" - Effects", StringComparison.OrdinalIgnoreCase) &&
                   NormalizeCommandKey(key) == "unconditionallightningdurationmultiplier";
        }

        /// <summary>
        /// Binds, for one weapon section, a chance percent and multiplier per condition and row,
        /// duration and damage per row, and one exact-name override string per condition, then
        /// wires the weapon-wide shortcuts.
        /// </summary>
        private void BindWeaponEffectRows(WeaponCategory category, string section, WeaponEffectConfig config)
        {
            // Every row object is created first so the condition loop below can index config.Rows
            // by name.
            foreach (string row in EffectRowNames)
            {
                config.Rows.Add(row, new WeaponEffectRowConfig());
            }

            // One slot per condition; EffectConditionNames must have at most four entries, and the
            // four slots are read into the config after the loop.
            ConfigEntry<string>[] overrides = new ConfigEntry<string>[4];
            for (int condition = 0; condition < EffectConditionNames.Length; condition++)
            {
                string conditionName = EffectConditionNames[condition];
                foreach (string row in EffectRowNames)
                {
                    WeaponEffectRowConfig rowConfig = config.Rows[row];
                    // Keys read as "<condition> - <row> - Chance Percent", for example
                    // "<condition> - Other Effects - Chance Multiplier".
                    string prefix = conditionName + " - " + row + " - ";
                    rowConfig.Conditions[condition] = new WeaponEffectConditionConfig
                    {
                        Percent = BindConfig<float>(section, prefix + "Chance Percent",
                            GetDefaultEffectRowChance(category, row, condition, true),
                            condition == 0
                                ? "Chance for this effect, 0-100: a percent in Random chance (RandomChance) mode, build-up units per hit in Build-up meter (StatusMeter) mode (Status effect rule). -1 uses the native chance, after this page's Native chance remap. The adjacent multiplier then scales it once."
                                : "Chance for this effect when the target is in this condition, 0-100: a percent in Random chance (RandomChance) mode, build-up units per hit in Build-up meter (StatusMeter) mode. Replaces the base chance; the highest matching conditional chance wins and the base is not part of that comparison. -1 inherits the unconditional chance only when this row's multiplier differs from 1; otherwise this condition is inactive."),
                        Multiplier = BindConfig<float>(section, prefix + "Chance Multiplier", 1f,
                            "Scales this row's chance once; 1 leaves it unchanged. With a -1 conditional chance, a non-1 multiplier scales the unconditional chance. The result is capped at 100 (percent, or build-up units in Build-up meter (StatusMeter) mode). There is never a second roll.")
                    };
                    // Duration and damage are bound once, on the unconditional pass, and shared by
                    // every condition of the row.
                    if (condition == 0)
                    {
                        // The Lightning row gets no Duration entry and keeps whatever a new
                        // WeaponEffectRowConfig holds.
                        if (row != "Lightning")
                        {
                            rowConfig.Duration = BindConfig<float>(section, prefix + "Duration Multiplier",
                                GetDefaultEffectRowDuration(category, row, true),
                                "Special status duration multiplier shared by all conditions for this effect. 1 keeps native duration; 0 prevents new applications. Recommended immobilization is 0.5x for every weapon type, bows included (5 seconds of the native 10-second root); on players and PvP dummies its PvP twin gives 0.3x (3 seconds). Ordinary elemental damage effects are unchanged.");
                        }
                        rowConfig.Damage = BindConfig<float>(section, prefix + "Damage Multiplier", 1f,
                            "Special effect damage multiplier shared by all conditions for this effect. Scales status ticks or spawned proc damage, not the weapon's direct damage. Non-damaging immobilization has no damage to scale.");
                    }
                }
                // The exact-name override string is bound per condition, not per row.
                overrides[condition] = BindConfig<string>(section, conditionName + " - Exact Effect Names - Chance Overrides", "",
                    "Optional exact internal effect names: EffectName=chance; AnotherEffect=chance, 0-100: a percent in Random chance (RandomChance) mode, build-up units in Build-up meter (StatusMeter) mode. 0-100 bypasses the row; -1 uses the native chance (after Native chance remap) with the base multiplier for Base, or disables that condition. Exact names take precedence over the rows. Use this for additional or modded special effects; normal elemental damage over time is excluded.");
            }
            config.Unconditional = overrides[0];
            config.OnWet = overrides[1];
            config.OnStaggered = overrides[2];
            config.OnUnaware = overrides[3];
            // The weapon-wide Chance, Duration and Damage are the same entries as the Other
            // Effects row's, so changing one changes the other.
            config.Chance = config.Rows["Other Effects"].Conditions[0].Multiplier;
            config.Duration = config.Rows["Other Effects"].Duration;
            config.Damage = config.Rows["Other Effects"].Damage;
            // Legacy rows are inherited only after every entry, overrides included, has been
            // bound.
            InheritLegacyEffectRows(section, config, overrides);
        }

        /// <summary>
        /// Returns the row named by the alias, falling back to Other Effects, or null when neither
        /// exists; alias must not be null, and an empty alias goes straight to the fallback.
        /// </summary>
        private static WeaponEffectRowConfig ResolveWeaponEffectRow(WeaponEffectConfig config, string alias)
        {
            if (alias.Length > 0 && config.Rows.TryGetValue(alias, out WeaponEffectRowConfig row))
            {
                return row;
            }
            return config.Rows.TryGetValue("Other Effects", out WeaponEffectRowConfig other) ? other : null;
        }
    }
}
