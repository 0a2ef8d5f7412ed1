/*
 * Carries weapon status and spawn-on-hit modifiers from the attack or projectile that made a hit
 * to the status effect that finally lands, possibly on another peer. The transpiler rewrites
 * Attack, Projectile and Aoe hit code so that chance field reads go through the Read*Chance
 * methods, new projectiles are tagged in WeaponEffectSources, and each damage call passes through
 * DamageWithWeaponEffects. DamageWithWeaponEffects may store a per-hit source in WeaponEffectHits.
 * TryAddWeaponEffectSection and WriteWeaponEffectSection serialize that entry into hit metadata,
 * and ReadWeaponEffectSection and BindReceivedWeaponEffect restore it on the receiving side.
 * SetWeaponEffectAttacker then scales the effect's duration and negative health per tick, saving a
 * baseline that ResetWeaponEffectTime restores. Proc projectiles also store their multipliers in
 * their ZDO, so peers without the local map can rebuild a source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra {
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin {
        /// <summary>
        /// Replaces reads of m_attackStatusEffectChance inside Attack methods: shared is the object
        /// the field was read from, and attack is the patched method's instance. The vanilla value
        /// comes back unchanged when modifiers are off, the status is not a special weapon status,
        /// or the attack has no recorded source. For the weapon's own status, an overriding rule or
        /// a deferred status yields 1. Otherwise the rule's Base is used if a rule exists, else the
        /// chance is scaled and clamped, e.g. 0.4 × 1.5 = 0.6, and 0.4 × 3 = 1.2 clamps to 1.
        /// </summary>
        private static float ReadWeaponStatusChance(ItemDrop.ItemData.SharedData shared, Attack attack) {
            float value = shared.m_attackStatusEffectChance;
            if (!WeaponModifiersActive || !IsSpecialWeaponStatus(shared.m_attackStatusEffect) ||
                !WeaponEffectSources.TryGetValue(attack, out WeaponEffectSource source)) {
                return value;
            }
            if (ReferenceEquals(shared, source.StatusShared)) {
                bool primaryRule = source.StatusRule?.Overrides == true;
                return primaryRule || source.DeferStatus ? 1f :
                    source.StatusRule?.Base ?? Mathf.Clamp01(value * source.Chance);
            }
            // Any other SharedData reaching this point is treated as the ammo's. A deferred ammo
            // status is delegated; otherwise the same clamped scaling applies.
            return source.DeferAmmoStatus ? DeferWeaponAmmoStatus(source, shared) :
                Mathf.Clamp01(value * source.Chance);
        }

        /// <summary>
        /// Replaces m_spawnOnHitChance reads in Attack methods other than SpawnOnHit. The field
        /// value is ignored, and the chance comes from GetStrikeSpawn for the attack's current
        /// weapon. Override and defer work as in the status case: 1, else the rule's Base, else the
        /// scaled, clamped chance.
        /// </summary>
        private static float ReadWeaponSpawnChance(Attack attack) {
            GetStrikeSpawn(attack, attack.GetWeapon(), out _, out float chance);
            if (!WeaponModifiersActive || !WeaponEffectSources.TryGetValue(attack, out WeaponEffectSource source)) {
                return chance;
            }
            bool spawnRule = source.SpawnRule?.Overrides == true;
            return spawnRule || source.DeferSpawn ? 1f :
                source.SpawnRule?.Base ?? Mathf.Clamp01(chance * source.Chance);
        }

        /// <summary>
        /// Used in Attack.SpawnOnHit, where the spawn target is known. When PvP variants exist, the
        /// source is narrowed to the victim's. Without an overriding rule, this scales like
        /// ReadWeaponSpawnChance but starts from the attack's own field. An overriding rule applies
        /// its Base only when there is no Character victim or IsVanillaViking holds. Other
        /// Character victims get 0; for such hits from an Attack, DamageWithWeaponEffects keeps the
        /// spawn rule and captures a placement instead.
        /// </summary>
        private static float ReadWeaponSpawnChanceForTarget(Attack attack, GameObject target) {
            float original = attack.m_spawnOnHitChance;
            if (!WeaponModifiersActive || !WeaponEffectSources.TryGetValue(attack, out WeaponEffectSource source)) {
                return original;
            }
            // GetComponent with an interface type returns whichever component implements
            // IDestructible. Only a Character counts as a victim, so other destructibles and a
            // null target both leave victim null.
            Character victim = target != null ? target.GetComponent<IDestructible>() as Character : null;
            if (source.Pvp != null) {
                source = SelectWeaponEffectSource(source, victim);
            }
            if (source.SpawnRule?.Overrides != true) {
                return source.SpawnRule?.Base ?? Mathf.Clamp01(original * source.Chance);
            }
            return victim == null || IsVanillaViking(victim) ? source.SpawnRule.Base : 0f;
        }

        /// <summary>
        /// Used in Projectile.SpawnOnHit. The source's rules apply only when the projectile's spawn
        /// prefab is the source's spawn prefab; any other spawn keeps the projectile's own chance.
        /// </summary>
        private static float ReadWeaponProjectileSpawnChance(Projectile projectile, GameObject target) {
            if (!WeaponModifiersActive || !WeaponEffectSources.TryGetValue(projectile, out WeaponEffectSource source)) {
                return projectile.m_spawnOnHitChance;
            }
            // A deferred spawn takes priority over an overriding rule and is delegated together
            // with the target.
            if (source.DeferSpawn && projectile.m_spawnOnHit == source.SpawnPrefab) {
                return ReadDeferredWeaponSpawnChance(source, target);
            }
            if (source.SpawnRule?.Overrides != true || projectile.m_spawnOnHit != source.SpawnPrefab) {
                return projectile.m_spawnOnHitChance;
            }
            Character victim = target != null ? target.GetComponent<IDestructible>() as Character : null;
            if (victim == null) {
                return source.SpawnRule.Base;
            }
            // For a victim where IsVanillaViking holds, the PvP-selected source's spawn Base is
            // used, falling back to the main rule's Base when the selected source has no spawn
            // rule. Any other Character gets 0.
            return IsVanillaViking(victim) ?
                (source.Pvp != null ? SelectWeaponEffectSource(source, victim) : source).SpawnRule?.Base ?? source.SpawnRule.Base :
                0f;
        }

        /// <summary>
        /// Stands in for each IDestructible.Damage call in the patched hit code; origin is the
        /// Attack, Projectile or Aoe that made the call. target.Damage(hit) is always called at the
        /// end. The steps before it only adjust hit and decide whether a per-hit source is recorded
        /// in WeaponEffectHits.
        /// </summary>
        private static void DamageWithWeaponEffects(IDestructible target, HitData hit, object origin) {
            if (WeaponModifiersActive && TryGetWeaponEffectSource(origin, out WeaponEffectSource source)) {
                if (source.Pvp != null) {
                    source = SelectWeaponEffectSourceForHit(target, hit, source);
                }
                // Proc damage scaling is applied at most once per HitData. The marker table stops
                // a hit object that passes through here again from being multiplied twice, e.g. a
                // factor of 1.5 turning into 2.25.
                if (source.IsProc && source.Damage != 1f && !WeaponProcDamageApplied.TryGetValue(hit, out _)) {
                    hit.m_damage.Modify(source.Damage);
                    WeaponProcDamageApplied.Add(hit, ProcessedHitMarker.Instance);
                }
                bool suppressStatus = false;
                // Only special weapon statuses are touched. A duration multiplier of 0 strips the
                // status from the hit. Otherwise, any non-default multiplier, or an overriding
                // rule for the weapon's own status, marks the hit so the source is recorded for
                // later scaling in SetWeaponEffectAttacker.
                if (hit.m_statusEffectHash != 0 &&
                    IsSpecialWeaponStatus(ObjectDB.instance?.GetStatusEffect(hit.m_statusEffectHash))) {
                    bool nativeDependent = source.Duration != 1f || source.Damage != 1f ||
                        (hit.m_statusEffectHash == source.StatusHash && source.StatusRule?.Overrides == true);
                    if (source.Duration == 0f) {
                        hit.m_statusEffectHash = 0;
                    } else {
                        suppressStatus = nativeDependent;
                    }
                }
                Character vanillaVictim = target as Character;
                bool vanillaPvp = vanillaVictim != null && IsVanillaViking(vanillaVictim);
                // Against victims where IsVanillaViking holds, an overriding status rule is rolled
                // here with its Base chance. On a miss, the status is removed before target.Damage
                // runs.
                if (vanillaPvp && hit.m_statusEffectHash != 0 &&
                    hit.m_statusEffectHash == source.StatusHash &&
                    source.StatusRule?.Overrides == true && !RollWeaponEffectChance(source.StatusRule.Base)) {
                    hit.m_statusEffectHash = 0;
                }
                // Such PvP hits never record a source for status reasons. The spawn path below
                // also excludes them, so these hits add no entry at all.
                if (vanillaPvp) {
                    suppressStatus = false;
                }
                // The spawn is taken over for non-PvP Character hits under an overriding spawn
                // rule. This covers any Attack, and a projectile that would itself spawn the same
                // prefab on this character at impact. It pairs with the 0 chance the spawn readers
                // return for such victims.
                bool suppressSpawn = !vanillaPvp && source.SpawnRule?.Overrides == true &&
                    target is Character && (origin is Attack ||
                        (origin is Projectile mainProjectile && mainProjectile.m_spawnOnHit == source.SpawnPrefab &&
                         mainProjectile.m_spawnOnCharacters && !mainProjectile.m_groundHitOnly && !mainProjectile.m_staticHitOnly &&
                         WeaponEffectProjectilePatches.IsImpactTarget(mainProjectile, target)));
                if (suppressStatus || suppressSpawn) {
                    if (suppressSpawn) {
                        // Copies the source with a proc placement captured for this origin and
                        // target, keeping the spawn prefab and spawn rule.
                        source = new WeaponEffectSource(source.Chance, source.Duration, source.Damage,
                            source.SpawnPrefab, false, source.StatusRule, source.SpawnRule, null, source.StatusHash,
                            source.WeaponPrefab, source.ItemQuality, source.ItemWorldLevel,
                            CaptureWeaponEffectProcPlacement(origin, (Character)target));
                    }
                    // A hit recorded only for status reasons drops the spawn prefab, the spawn
                    // rule and the weapon identity (empty prefab name, quality 1, level 0), so
                    // none of them is sent with the hit.
                    if (!suppressSpawn && source.SpawnRule != null) {
                        source = new WeaponEffectSource(source.Chance, source.Duration, source.Damage,
                            null, false, source.StatusRule, null, null, source.StatusHash, "", 1, 0, null);
                    }
                    // Removing before adding replaces an entry left by an earlier pass of the same
                    // HitData.
                    WeaponEffectHits.Remove(hit);
                    WeaponEffectHits.Add(hit, source);
                }
            }
            target.Damage(hit);
        }

        /// <summary>
        /// Stands in for IProjectile.Setup calls, and the original Setup always runs first. spawned
        /// is false only when called from FireProjectileBurst; it is true for projectiles created
        /// by spawn-on-hit, Aoe or other hit code.
        /// </summary>
        private static void SetupWeaponEffectProjectile(IProjectile projectile, Character owner, Vector3 velocity,
            float noise, HitData hit, ItemDrop.ItemData item, ItemDrop.ItemData ammo, object origin, bool spawned) {
            projectile.Setup(owner, velocity, noise, hit, item, ammo);
            // Any mapping left from a previous use of this projectile object is cleared before the
            // early returns, so a reused instance does not keep an old source.
            WeaponEffectSources.Remove(projectile);
            if (!WeaponModifiersActive || !TryGetWeaponEffectSource(origin, out WeaponEffectSource source)) {
                return;
            }
            if (spawned) {
                // A secondary projectile from a non-proc source inherits that source only when the
                // parent projectile's spawn prefab is the source's spawn prefab. A non-proc Aoe
                // never passes its source on, and inherited sources become procs.
                if (origin is Projectile mainProjectile && !source.IsProc &&
                    (source.SpawnPrefab == null || mainProjectile.m_spawnOnHit != source.SpawnPrefab)) {
                    return;
                }
                if (origin is Aoe && !source.IsProc) {
                    return;
                }
                source = source.AsProc();
            }
            WeaponEffectSources.Add(projectile, source);
            // Only the network owner writes the proc multipliers and flag into the ZDO.
            // TryGetWeaponEffectSource reads them back on peers that lack the local mapping.
            if (source.IsProc && projectile is Component projectileComponent) {
                ZNetView view = projectileComponent.GetComponentInParent<ZNetView>();
                if (view != null && view.IsValid() && view.IsOwner()) {
                    ZDO zdo = view.GetZDO();
                    zdo.Set(WeaponProcDurationZdoKey, source.Duration);
                    zdo.Set(WeaponProcDamageZdoKey, source.Damage);
                    zdo.Set(WeaponProcZdoKey, 1, false);
                }
            }
        }

        /// <summary>
        /// Checks the local map first; for an ignored weapon it returns false even though source is
        /// still set. Failing that, a Component whose ZNetView ZDO has the proc flag set to 1
        /// yields a rebuilt proc source. That source has chance 1 and the normalized stored
        /// multipliers, each 1 when absent, and it is cached so later hits skip the ZDO read.
        /// </summary>
        private static bool TryGetWeaponEffectSource(object origin, out WeaponEffectSource source) {
            if (WeaponEffectSources.TryGetValue(origin, out source)) {
                return !IsWeaponIgnored(source.WeaponPrefab);
            }
            source = null;
            if (!(origin is Component component)) {
                return false;
            }
            ZNetView view = component.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(WeaponProcZdoKey, 0) != 1) {
                return false;
            }
            source = new WeaponEffectSource(1f, NormalizeWeaponEffectMultiplier(zdo.GetFloat(WeaponProcDurationZdoKey, 1f)),
                NormalizeWeaponEffectMultiplier(zdo.GetFloat(WeaponProcDamageZdoKey, 1f)), null, true, null, null,
                null, 0, "", 1, 0, null);
            WeaponEffectSources.Add(origin, source);
            return true;
        }

        /// <summary>
        /// Attaches the recorded per-hit source to outgoing hit metadata, renting a record only
        /// when one is needed. The status hash is captured now, so the receiver can check that the
        /// hit still carries the same status.
        /// </summary>
        private static void TryAddWeaponEffectSection(HitData hit, ref HitMetadataRecord outgoing) {
            if (!WeaponEffectHits.TryGetValue(hit, out WeaponEffectSource source)) {
                return;
            }
            if (outgoing == null) {
                outgoing = RentHitMetadata();
            }
            outgoing.Sections |= HitSections.Effect;
            outgoing.EffectHitStatusHash = hit.m_statusEffectHash;
            outgoing.Effect = source;
        }

        /// <summary>
        /// Field order here must match ReadWeaponEffectSection exactly. Chance and the proc flag
        /// are not written, and the reader fixes chance at 1.
        /// </summary>
        private static void WriteWeaponEffectSection(ZPackage packet, int hitStatusHash, WeaponEffectSource source) {
            packet.Write(hitStatusHash);
            packet.Write(source.Duration);
            packet.Write(source.Damage);
            packet.Write(source.StatusHash);
            WriteWeaponEffectChanceRule(packet, source.StatusRule);
            WriteWeaponEffectChanceRule(packet, source.SpawnRule);
            // The spawn prefab travels by name, and only with an overriding spawn rule. Otherwise
            // an empty string is sent, which the reader maps to no prefab.
            packet.Write(source.SpawnRule?.Overrides == true && source.SpawnPrefab != null ? source.SpawnPrefab.name : "");
            packet.Write(source.WeaponPrefab);
            packet.Write(source.ItemQuality);
            packet.Write(source.ItemWorldLevel);
            // A bool flags the optional placement; position, rotation and count follow only when
            // it is true.
            packet.Write(source.Placement != null);
            if (source.Placement != null) {
                packet.Write(source.Placement.Position);
                packet.Write(source.Placement.Rotation);
                packet.Write(source.Placement.Count);
            }
        }

        /// <summary>
        /// A rule that is null or does not override is sent as a single false and read back as
        /// null, so non-overriding rules never reach the receiver.
        /// </summary>
        private static void WriteWeaponEffectChanceRule(ZPackage packet, WeaponEffectChanceRule rule) {
            packet.Write(rule?.Overrides == true);
            if (rule?.Overrides != true) {
                return;
            }
            packet.Write(rule.Base);
            packet.Write(rule.Wet);
            packet.Write(rule.Staggered);
            packet.Write(rule.Unaware);
            packet.Write(rule.Duration);
            packet.Write(rule.Damage);
            packet.Write(rule.MeterKey);
        }

        /// <summary>
        /// NaN or infinity aborts the whole message with an exception. Optional probabilities turn
        /// any negative value into the marker -1, and everything else is clamped, e.g. 1.7 becomes
        /// 1 and a required -0.3 becomes 0.
        /// </summary>
        private static float ReadWeaponEffectProbability(ZPackage packet, bool optional) {
            float value = packet.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value)) {
                throw new ArgumentException("Invalid effect probability");
            }
            return optional && value < 0f ? -1f : Mathf.Clamp01(value);
        }

        private static WeaponEffectChanceRule ReadWeaponEffectChanceRule(ZPackage packet) {
            // Arguments are evaluated left to right, so the reads follow the write order. That
            // order is Base (required); Wet, Staggered and Unaware (optional); then Duration,
            // Damage and MeterKey. The literal true in fifth position is not read from the packet.
            return packet.ReadBool() ? new WeaponEffectChanceRule(
                ReadWeaponEffectProbability(packet, false), ReadWeaponEffectProbability(packet, true),
                ReadWeaponEffectProbability(packet, true), ReadWeaponEffectProbability(packet, true), true,
                NormalizeWeaponEffectMultiplier(ReadFiniteHitValue(packet)),
                NormalizeWeaponEffectMultiplier(ReadFiniteHitValue(packet)), packet.ReadInt()) : null;
        }

        private static WeaponEffectSource ReadWeaponEffectSection(ZPackage packet, out int hitStatusHash) {
            // Reads the fields in the order WriteWeaponEffectSection wrote them, normalizing
            // multipliers and rejecting non-finite values.
            hitStatusHash = packet.ReadInt();
            float duration = NormalizeWeaponEffectMultiplier(ReadFiniteHitValue(packet));
            float damage = NormalizeWeaponEffectMultiplier(ReadFiniteHitValue(packet));
            int status = packet.ReadInt();
            WeaponEffectChanceRule statusRule = ReadWeaponEffectChanceRule(packet);
            WeaponEffectChanceRule spawn = ReadWeaponEffectChanceRule(packet);
            string spawnName = packet.ReadString();
            string weaponPrefab = packet.ReadString();
            // Quality is floored at 1, so a value of 0 or below is read as 1.
            int quality = Math.Max(1, packet.ReadInt());
            int level = packet.ReadInt();
            WeaponEffectProcPlacement placement = null;
            if (packet.ReadBool()) {
                Vector3 position = packet.ReadVector3();
                Quaternion rotation = packet.ReadQuaternion();
                // The count is clamped to 0..200, e.g. 500 becomes 200 and -4 becomes 0. Any
                // non-finite position or rotation component rejects the message.
                int count = Math.Max(0, Math.Min(200, packet.ReadInt()));
                if (!IsFiniteHitValue(position.x) || !IsFiniteHitValue(position.y) || !IsFiniteHitValue(position.z) ||
                    !IsFiniteHitValue(rotation.x) || !IsFiniteHitValue(rotation.y) ||
                    !IsFiniteHitValue(rotation.z) || !IsFiniteHitValue(rotation.w)) {
                    throw new ArgumentException("Non-finite proc placement in a GCO hit message");
                }
                placement = new WeaponEffectProcPlacement(position, rotation, count);
            }
            // A named prefab must be a chain Aoe template; any other prefab that is found is
            // discarded together with the spawn rule. An empty or unknown name leaves prefab null
            // but keeps the rule.
            GameObject prefab = spawnName.Length > 0 ? ZNetScene.instance?.GetPrefab(spawnName) : null;
            if (prefab != null && !IsChainAoeTemplate(prefab)) {
                prefab = null;
                spawn = null;
            }
            return new WeaponEffectSource(1f, duration, damage, prefab, false, statusRule, spawn, null,
                status, weaponPrefab, quality, level, placement);
        }

        /// <summary>
        /// Called for an incoming hit. The section binds only if its status hash equals the hit's
        /// current one, so a hit whose status changed after the section was written is left alone.
        /// Overriding rules also store the victim and the record's unaware flag for that hit.
        /// </summary>
        private static void BindReceivedWeaponEffect(Character victim, HitData hit, HitMetadataRecord record) {
            if (!ModActive || !record.Has(HitSections.Effect) || record.Effect == null ||
                record.EffectHitStatusHash != hit.m_statusEffectHash) {
                return;
            }
            WeaponEffectSource source = record.Effect;
            WeaponEffectHits.Remove(hit);
            WeaponEffectHits.Add(hit, source);
            if (source.StatusRule?.Overrides == true || source.SpawnRule?.Overrides == true) {
                WeaponEffectTargetStates.Remove(hit);
                WeaponEffectTargetStates.Add(hit, new WeaponEffectTargetState(victim, record.Unaware));
            }
        }

        /// <summary>
        /// The saved baseline is restored before ResetTime, so a reapplied effect starts from its
        /// native values rather than stacking on the last scaling.
        /// </summary>
        private static void ResetWeaponEffectTime(StatusEffect effect) {
            if (WeaponEffectBaselines.TryGetValue(effect, out WeaponEffectBaseline baseline)) {
                baseline.Restore(effect);
                WeaponEffectBaselines.Remove(effect);
            }
            effect.ResetTime();
        }

        /// <summary>
        /// After setting the attacker, scales the effect for the hit that applied it. A weapon
        /// effect uses its hit's source multipliers and skips the summon root factor. Other effects
        /// may still get a summon root duration factor, and any effect may get a received tick
        /// curve factor.
        /// </summary>
        private static void SetWeaponEffectAttacker(StatusEffect effect, Character attacker, HitData hit) {
            effect.SetAttacker(attacker);
            WeaponEffectSource source = null;
            bool weaponEffect = !IsIgnoredWeaponHit(hit, attacker) && WeaponModifiersActive && IsSpecialWeaponStatus(effect) &&
                WeaponEffectHits.TryGetValue(hit, out source);
            float rootDurationFactor = weaponEffect ? 1f : GetSummonRootDurationFactor(effect, attacker);
            float receivedTickFactor = GetReceivedStatusTickCurveFactor(effect, attacker, hit);
            // Nothing to change: no baseline is saved, and the effect keeps its native values.
            if (!weaponEffect && rootDurationFactor == 1f && Mathf.Approximately(receivedTickFactor, 1f)) {
                return;
            }
            // The baseline is captured before this call changes anything, and it replaces any
            // older one for the same effect.
            WeaponEffectBaseline baseline = new WeaponEffectBaseline(effect);
            WeaponEffectBaselines.Remove(effect);
            WeaponEffectBaselines.Add(effect, baseline);
            float durationFactor = weaponEffect ? source.Duration : rootDurationFactor;
            float damageFactor = weaponEffect ? source.Damage : 1f;
            // Duration scales only for a positive native duration, and not when the tick curve is
            // the only factor. The floor keeps a tiny positive duration, e.g. 10 s × 1.5 = 15 s,
            // while 10 s × 0 gives 0.0001 s.
            if (baseline.Ttl > 0f && (weaponEffect || rootDurationFactor != 1f)) {
                effect.m_ttl = Mathf.Max(0.0001f, baseline.Ttl * durationFactor);
            }
            // Only negative health per tick scales, e.g. -2 × 1.25 × 0.8 = -2.
            if (effect is SE_Stats statsEffect && baseline.HealthPerTick < 0f) {
                statsEffect.m_healthPerTick = baseline.HealthPerTick * damageFactor * receivedTickFactor;
            }
            // Debug output is gated by ShouldLogDebug.
            if (ShouldLogDebug("WeaponEffects", "status-scaling", 0.5f)) {
                WriteDebugEvent("WeaponEffects", string.Format("Status scaling: nativeDuration={0}, durationFactor={1}, duration={2}; nativeHealthPerTick={3}, damageFactor={4}, pvpCurve={5}, summonRoot={6}.",
                    baseline.Ttl, durationFactor, effect.m_ttl, baseline.HealthPerTick, damageFactor, receivedTickFactor, rootDurationFactor));
            }
        }

        /// <summary>
        /// Returns 1 unless all of the following hold: the attacker follows player combat rules or
        /// is a player summon, the effect is an SE_Stats with negative health per tick and a
        /// special weapon status, and the hit has bound metadata with a curve section. In that case
        /// the curve is evaluated from the record's stored input, anchor, exponent and bounds.
        /// </summary>
        private static float GetReceivedStatusTickCurveFactor(StatusEffect effect, Character attacker, HitData hit) {
            if (!UsesPlayerCombatRules(attacker) && !IsPlayerSummonCharacter(attacker)) {
                return 1f;
            }
            if (!(effect is SE_Stats stats) || stats.m_healthPerTick >= 0f ||
                !IsSpecialWeaponStatus(effect) || !TryGetBoundHitMetadata(hit, out HitMetadataRecord record) ||
                !record.Has(HitSections.Curve)) {
                return 1f;
            }
            return EvaluateAlternateDamageCurve(record.CurveInput, record.CurveAnchor, record.CurveExponent,
                record.CurveMinimum, record.CurveMaximum);
        }

        private void PatchWeaponEffects() {
            foreach (string method in new[] { "DoMeleeAttack", "FireProjectileBurst" }) {
                PatchExactMethod(typeof(Attack), method, Type.EmptyTypes, "WeaponEffectAttackScopePrefix",
                    null, "WeaponEffectAttackTranspiler", "WeaponEffectAttackScopeFinalizer", typeof(WeaponEffectAttackPatches), -1);
            }
            // DoAreaAttack gets only the scope prefix and finalizer; its hit calls are rewritten
            // in its checkHits local function below.
            PatchExactMethod(typeof(Attack), "DoAreaAttack", Type.EmptyTypes, "WeaponEffectAttackScopePrefix", null, null,
                "WeaponEffectAttackScopeFinalizer", typeof(WeaponEffectAttackPatches), -1);
            // Attack.SpawnOnHit pairs the shared transpiler with the prefix and finalizer from
            // SdwHandSpawnPatches.
            PatchExactMethod(typeof(Attack), "SpawnOnHit", new[] { typeof(GameObject) }, "Prefix", null,
                "WeaponEffectAttackTranspiler", "Finalizer", typeof(SdwHandSpawnPatches), -1);
            // The checkHits local function is matched by name prefix and shape: void, an int, then
            // a by-ref parameter. Anything other than exactly one match is recorded as a failure
            // and left unpatched.
            MethodInfo[] native = typeof(Attack).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => m.Name.StartsWith("<DoAreaAttack>g__checkHits|", StringComparison.Ordinal) &&
                    m.ReturnType == typeof(void) && m.GetParameters().Length == 2 &&
                    m.GetParameters()[0].ParameterType == typeof(int) && m.GetParameters()[1].ParameterType.IsByRef).ToArray();
            if (native.Length != 1) {
                RecordNativePatchFailure("Weapon effects: native Area hit helper missing or ambiguous.", BepInEx.Logging.LogLevel.Error);
            } else {
                ApplyHarmonyPatch(native[0], null, null, new HarmonyMethod(typeof(ZendeTraPlugin), nameof(WeaponEffectAttackTranspiler)), null);
            }
            PatchExactMethod(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) },
                "Prefix", null, "WeaponEffectAttackTranspiler", "Finalizer", typeof(WeaponEffectProjectilePatches), -1);
            PatchExactMethod(typeof(Projectile), "DoAOE", new[] { typeof(Vector3), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() },
                null, null, "WeaponEffectAttackTranspiler", null, null, -1);
            PatchExactMethod(typeof(Projectile), "SpawnOnHit", new[] { typeof(GameObject), typeof(Collider), typeof(Vector3) },
                null, null, "WeaponEffectAttackTranspiler", null, null, -1);
            PatchExactMethod(typeof(Aoe), "OnHit", new[] { typeof(Collider), typeof(Vector3) }, null, null, "WeaponEffectAttackTranspiler", null, null, -1);
            PatchExactMethod(typeof(Aoe), "CustomFixedUpdate", new[] { typeof(float) }, null, null, "WeaponEffectAttackTranspiler", null, null, -1);
            // If the receiver hook on RPC_Damage cannot be installed, the accepted-hit and status
            // meter anchor features are marked not ready.
            if (!PatchExactMethod(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, null,
                "WeaponEffectDamagePostfix", "WeaponEffectReceiverTranspiler", "WeaponEffectDamageFinalizer", null, -1)) {
                AcceptedHitHookReady = false;
                StatusMeterAnchorReady = false;
            }
            PatchExactMethod(typeof(ItemDrop.ItemData), "GetStatusEffectTooltip", new[] { typeof(int), typeof(float) },
                null, "WeaponStatusTooltipPostfix", null, null, null, -1);
            PatchExactMethod(typeof(ItemDrop.ItemData), "GetChainTooltip", new[] { typeof(int), typeof(float) },
                null, "WeaponChainTooltipPostfix", null, null, null, -1);
        }

        /// <summary>
        /// Rewrites one patched method. If the Damage or Setup definitions are missing, the method
        /// passes through unchanged. Each replacement that inserts instructions moves labels and
        /// exception blocks onto the first inserted one, so branches and try regions still start at
        /// the same point.
        /// </summary>
        public static IEnumerable<CodeInstruction> WeaponEffectAttackTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            FieldInfo statusChance = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attackStatusEffectChance");
            FieldInfo spawnChance = AccessTools.Field(typeof(Attack), "m_spawnOnHitChance");
            FieldInfo projectileSpawnChance = AccessTools.Field(typeof(Projectile), "m_spawnOnHitChance");
            MethodInfo damage = FindMethod(typeof(IDestructible), "Damage", null);
            MethodInfo setup = FindMethod(typeof(IProjectile), "Setup", null);
            if (AnyMissing(damage, setup)) {
                ReportTranspilerMismatch("Weapon effects: IDestructible.Damage or IProjectile.Setup changed; weapon status and spawn effects keep Valheim's behaviour.");
                foreach (CodeInstruction instruction in instructions) {
                    yield return instruction;
                }
                yield break;
            }
            foreach (CodeInstruction instruction in instructions) {
                if (__originalMethod.DeclaringType == typeof(Attack) && instruction.opcode == OpCodes.Ldfld &&
                    (Equals(instruction.operand, statusChance) || Equals(instruction.operand, spawnChance))) {
                    // At this point the SharedData is already on the stack, and pushing this adds
                    // the Attack as the second argument.
                    if (Equals(instruction.operand, statusChance)) {
                        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ReadWeaponStatusChance)));
                        continue;
                    }
                    // Attack.SpawnOnHit passes its GameObject argument as the target.
                    if (__originalMethod.Name == "SpawnOnHit") {
                        yield return new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ReadWeaponSpawnChanceForTarget)));
                        continue;
                    }
                    // Elsewhere the ldfld becomes a call in place. The Attack already on the stack
                    // becomes the argument, and the instruction keeps its own labels.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(ReadWeaponSpawnChance));
                    yield return instruction;
                    continue;
                }
                // In Projectile.SpawnOnHit, the projectile on the stack plus the GameObject
                // argument feed ReadWeaponProjectileSpawnChance.
                if (__originalMethod.DeclaringType == typeof(Projectile) && __originalMethod.Name == "SpawnOnHit" &&
                    instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, projectileSpawnChance)) {
                    yield return new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ReadWeaponProjectileSpawnChance)));
                    continue;
                }
                // Damage and Setup calls keep their original arguments on the stack. The method's
                // instance is appended as origin, and for Setup a spawned flag follows that is
                // false only in FireProjectileBurst.
                if (instruction.Calls(damage) || instruction.Calls(setup)) {
                    bool isSetup = instruction.Calls(setup);
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    if (isSetup) {
                        yield return new CodeInstruction(__originalMethod.Name == "FireProjectileBurst" ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1);
                    }
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin),
                        isSetup ? nameof(SetupWeaponEffectProjectile) : nameof(DamageWithWeaponEffects)));
                    continue;
                }
                yield return instruction;
            }
        }
    }
}
