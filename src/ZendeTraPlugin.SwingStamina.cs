/*
 * Scales or refuses roots applied by player summons using the Magic weapon-effect "Immobilized"
 * row, and splits a melee or area attack's stamina cost across its hit events instead of paying it
 * all at startup. It also follows the game's selected language to rewrite one backstab
 * translation, and tracks each player's vanilla Viking opt-out. For swing stamina,
 * PatchSwingStamina resolves the native cost getter and patches Update and the two commit methods,
 * and the Start and Update transpilers each set a ready flag only when their single call site
 * matches. PrepareSwingStaminaAttack enables the split only when every hook is ready; Update then
 * captures the total, and CommitSwingStamina pays one share per hit event bracketed by
 * Begin/EndSwingStaminaEvent. All of these share the SwingStaminaPayment state held in the
 * per-attack runtime data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the multiplier for a summon's root duration, or 1 (unchanged) when any gate
        /// fails; the row value is normalized, multiplied by the global status scale, then
        /// normalized again.
        /// </summary>
        private static float GetSummonRootDurationFactor(StatusEffect effect, Character attacker)
        {
            // Only non-player-combat attackers qualify, and only when they trace back to a
            // non-ignored staff spawn origin, apply an immobilizing effect with a positive TTL,
            // and have a Duration configured on the Magic "Immobilized" row.
            if (!WeaponModifiersActive || attacker == null || UsesPlayerCombatRules(attacker) || effect.m_ttl <= 0f ||
                !IsImmobilizingStatus(effect) || !TryGetPlayerSummonOrigin(attacker, out StaffSpawnOrigin origin) ||
                IsStaffSpawnOriginIgnored(origin) || !WeaponEffectConfigs.TryGetValue(WeaponCategory.Magic, out WeaponEffectConfig config) ||
                !config.Rows.TryGetValue("Immobilized", out WeaponEffectRowConfig row) || row.Duration == null)
            {
                return 1f;
            }

            Character victim = effect.m_character;
            // The victim may be null here, so PvP is only considered when there is a victim and
            // the PvP modifier toggle exists and is on.
            bool pvpEffect = victim != null && EnablePvpDamageModifiers != null && EnablePvpDamageModifiers.Value &&
                             IsPvpSummonHit(victim, attacker, out _);
            // Config reads inside this scope use the spawning staff's weapon profile, and the
            // scope is disposed when the method returns.
            using (ZendeTraPlugin.WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(origin.Weapon))
            {
                float globalFactor;
                float powerLevelFactor;
                ReadGlobalStatusEffectScales(0, pvpEffect, out _, out globalFactor, out powerLevelFactor);
                // Example: a Duration of 1.5 with a global factor of 0.5 gives 0.75, provided
                // normalization leaves both values as they are; in PvP the PvpDuration value is
                // used instead.
                return NormalizeWeaponEffectMultiplier(NormalizeWeaponEffectMultiplier(EffectRowValue(row.Duration, row.PvpDuration, pvpEffect)) * globalFactor);
            }
        }

        /// <summary>
        /// Applies the same gates as GetSummonRootDurationFactor, but checks the hit's status hash
        /// against the SEMan. It strips the root from the hit when the scaled duration would not be
        /// positive, so a zero-length root is never applied.
        /// </summary>
        private static void RefuseSummonRootWithoutDuration(SEMan seman, HitData hit, Character attacker,
            Character victim)
        {
            if (hit.m_statusEffectHash == 0 || !WeaponModifiersActive || attacker == null || UsesPlayerCombatRules(attacker) ||
                !IsImmobilizingStatusHash(seman, hit.m_statusEffectHash) || !TryGetPlayerSummonOrigin(attacker, out StaffSpawnOrigin origin) ||
                IsStaffSpawnOriginIgnored(origin) || !WeaponEffectConfigs.TryGetValue(WeaponCategory.Magic, out WeaponEffectConfig config) ||
                !config.Rows.TryGetValue("Immobilized", out WeaponEffectRowConfig row) || row.Duration == null)
            {
                return;
            }

            bool pvpEffect = EnablePvpDamageModifiers != null && EnablePvpDamageModifiers.Value &&
                             IsPvpSummonHit(victim, attacker, out _);
            using (ZendeTraPlugin.WeaponProfileConfigScope scope = EnterWeaponProfileConfigScope(origin.Weapon))
            {
                ReadGlobalStatusEffectScales(0, pvpEffect, out _, out float globalFactor, out _);
                // A positive product keeps the root, and its length is scaled later; a Duration of
                // 0, or a global factor of 0, gives 0 and falls through to the refusal.
                if (NormalizeWeaponEffectMultiplier(EffectRowValue(row.Duration, row.PvpDuration, pvpEffect)) * globalFactor > 0f)
                {
                    return;
                }
                if (ShouldLogDebug("WeaponEffects", "summon-root-duration", 0.5f))
                {
                    WriteDebugEvent("WeaponEffects", SafeName(attacker) + " -> " + SafeName(victim) +
                        ": a summon's root with duration 0 refused.");
                }
                // Clearing the hash leaves the hit without any status effect; a zero hash is also
                // what the first check treats as "nothing to do".
                hit.m_statusEffectHash = 0;
            }
        }

        /// <summary>
        /// Binds the per-role boolean settings for this category, keyed by category, replacing any
        /// earlier binding for the same category.
        /// </summary>
        private void BindSwingStaminaConfig(WeaponCategory category, string section,
            bool exposePrimaryChain, bool exposeSecondary)
        {
            SwingStaminaConfigs[category] = BindRoleSettings<bool>(true, exposePrimaryChain, section,
                "ConsumeStaminaOnSwing", false, false, SwingStaminaDescription, exposeSecondary);
        }

        /// <summary>
        /// Turns every swing-stamina toggle off: the per-role settings, the running entries and the
        /// jump entries. Roll attack configs are not touched here.
        /// </summary>
        private static void SetSwingStaminaDefaults()
        {
            foreach (RoleSettings<bool> settings in SwingStaminaConfigs.Values)
            {
                settings.SetAll(false, false);
            }
            foreach (ConfigEntry<bool> entry in RunningSwingStaminaConfigs.Values)
            {
                entry.Value = false;
            }
            foreach (ConfigEntry<bool> entry in JumpSwingStaminaConfigs.Values)
            {
                entry.Value = false;
            }
        }

        /// <summary>
        /// The suffix compare is ordinal against a lowercase literal, so it matches keys whose
        /// normalized form ends in the setting name, including prefixed per-category or per-role
        /// keys.
        /// </summary>
        private static bool IsSwingStaminaConfigEntry(ConfigEntryBase entry)
        {
            return NormalizeCommandKey(entry.Definition.Key).EndsWith("consumestaminaonswing", StringComparison.Ordinal);
        }

        /// <summary>
        /// When a swing-stamina entry has no value of its own in the startup config (checked under
        /// both its raw and normalized key), it inherits the older single setting.
        /// </summary>
        private void InheritSwingStaminaConfig<T>(ConfigEntry<T> entry)
        {
            if (!IsSwingStaminaConfigEntry(entry) || TryGetStartupRawConfigValue(entry.Definition.Section,
                    new[] { entry.Definition.Key, NormalizeCommandKey(entry.Definition.Key) }, out _, out _))
            {
                return;
            }

            const string name = "Consume stamina on swing";
            string[] keys = { name, "ConsumeStaminaOnSwing" };
            // The stats/resources section is preferred when it holds one of the old keys;
            // otherwise the value is taken from "Resources".
            string section = TryGetStartupRawConfigValue(StatsResourcesSection, keys, out _, out _)
                ? StatsResourcesSection
                : "Resources";
            CaptureStartupInheritedConfigValue(entry, section, keys);
        }

        /// <summary>
        /// Removes the older single swing-stamina entry from both possible sections under all three
        /// spellings, and returns how many entries were removed in total.
        /// </summary>
        private int RemoveRetiredSwingStaminaConfigEntries()
        {
            int removed = 0;
            string[] sections = { StatsResourcesSection, "Resources" };
            string[] keys =
            {
                "Consume stamina on swing",
                "ConsumeStaminaOnSwing",
                "Consume Stamina On Swing",
            };
            foreach (string section in sections)
            {
                foreach (string key in keys)
                {
                    removed += RemoveOrphanedConfigEntry(section, key);
                }
            }
            return removed;
        }

        /// <summary>
        /// Resolves the settings category from the attack context and role, then requires the
        /// Resources feature for that category.
        /// </summary>
        private static bool UsesSwingStamina(Attack attack, Character character, ItemDrop.ItemData weapon)
        {
            WeaponCategory category = ClassifyWeaponForAttackContext(character, weapon, attack);
            AttackRole role = DetermineAttackRole(character, attack, weapon);
            category = ResolveAttackSettingsCategory(attack, category, role);
            if (!IsFeatureApplied(category, ModFeature.Resources))
            {
                return false;
            }

            // Jump/roll/running resources own the ordinary swing stamina mode.
            if (HasAttackFlag(attack, AttackRuntimeFlags.Jump))
            {
                return JumpSwingStaminaConfigs.TryGetValue(category, out ConfigEntry<bool> jump) && jump.Value;
            }
            if (HasAttackFlag(attack, AttackRuntimeFlags.Roll))
            {
                return TryGetRollAttackConfig(category, out RollAttackConfig roll) && roll.ConsumeStaminaOnSwing.Value;
            }
            if (HasAttackFlag(attack, AttackRuntimeFlags.Running))
            {
                return RunningSwingStaminaConfigs.TryGetValue(category, out ConfigEntry<bool> running) && running.Value;
            }
            // Ordinary attacks read the setting for the attack's role, such as primary, chain or
            // secondary.
            return SwingStaminaConfigs.TryGetValue(category, out RoleSettings<bool> settings) && settings.Get(role).Value;
        }

        /// <summary>
        /// Resets the installed flag first, so a failed attempt never leaves a stale true value
        /// behind.
        /// </summary>
        private void PatchSwingStamina()
        {
            SwingStaminaHooksInstalled = false;
            if (!TryResolveFeature("Consume stamina on swing", () =>
                {
                    SwingAttackStaminaCost = NativeMemberLookup.MethodDelegate<Func<Attack, float>>(
                        NativeMemberLookup.Method(typeof(Attack), "GetAttackStamina", Type.EmptyTypes), "Attack.GetAttackStamina");
                }))
            {
                // Without the native cost getter nothing can be split, so the delegate is cleared
                // and no patches are installed.
                SwingAttackStaminaCost = null;
                return;
            }

            bool updateInstalled = PatchExactMethod(typeof(Attack), "Update", new[] { typeof(float) },
                null, null, "AttackUpdateSwingStaminaTranspiler", null, null, -1);
            bool meleeCommitInstalled = PatchExactMethod(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes,
                null, null, "AttackSwingStaminaCommitTranspiler", null, null, -1);
            bool areaCommitInstalled = PatchExactMethod(typeof(Attack), "DoAreaAttack", Type.EmptyTypes,
                null, null, "AttackSwingStaminaCommitTranspiler", null, null, -1);
            // Splitting needs the deferral in Update and a commit in both hit paths, so a partial
            // install counts as not installed.
            SwingStaminaHooksInstalled = updateInstalled && meleeCommitInstalled && areaCommitInstalled;
        }

        /// <summary>
        /// Marks one attack for split payment. Every hook must be ready, the character must be
        /// under GCO player combat, the weapon must not be ignored, and the settings must enable
        /// it.
        /// </summary>
        private static void PrepareSwingStaminaAttack(Attack attack, Character character, ItemDrop.ItemData weapon)
        {
            if (!SwingStaminaHooksInstalled || !SwingStaminaStartHookReady || !SwingStaminaUpdateHookReady || !WeaponModifiersActive ||
                !IsGcoPlayerCombatOwner(character) || IsAttackWeaponIgnored(attack, character) ||
                !UsesSwingStamina(attack, character, weapon))
            {
                return;
            }

            // Only Horizontal, Vertical and Area attacks are split; any other attack type keeps
            // the native single payment.
            if (attack.m_attackType != Attack.AttackType.Horizontal &&
                attack.m_attackType != Attack.AttackType.Vertical &&
                attack.m_attackType != Attack.AttackType.Area)
            {
                return;
            }

            AttackRuntimeData runtime = GetOrCreateAttackRuntimeData(attack);
            runtime.SwingStamina.Enabled = true;
        }

        /// <summary>
        /// Replaces the single GetAttackStamina call in Attack.Start with GetStartingAttackStamina.
        /// The Attack already on the stack becomes the first argument, and arguments 7 and 8 of the
        /// patched method are loaded as the previous attack and the time since the last attack.
        /// </summary>
        private static IEnumerable<CodeInstruction> AttackStartStaminaTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            // If the native getter was not resolved, Start is left untouched and marked not ready,
            // so PrepareSwingStaminaAttack never enables the split.
            if (SwingAttackStaminaCost == null)
            {
                SwingStaminaStartHookReady = false;
                return codes;
            }
            MethodInfo getCost = AccessTools.Method(typeof(Attack), "GetAttackStamina", Type.EmptyTypes);
            int index = -1;
            int count = 0;
            if (getCost != null) for (int i = 0; i < codes.Count; i++) if (codes[i].Calls(getCost)) { index = i; count++; }
            // Exactly one match is required; zero or several matches leave the method unchanged
            // and disable the feature.
            SwingStaminaStartHookReady = count == 1;
            if (!SwingStaminaStartHookReady)
            {
                return SkipTranspiler(codes,
                    "Attack.Start: expected one stamina-cost check, found " + count +
                    ". Consume Stamina on Swing is unavailable; native admission is retained.");
            }
            CodeInstruction old = codes[index];
            // Labels and exception blocks move to the first inserted load, so branches that
            // targeted the old call still run the new argument loads before the call.
            CodeInstruction loadChain = new CodeInstruction(OpCodes.Ldarg_S, (byte)7);
            loadChain.labels.AddRange(old.labels);
            loadChain.blocks.AddRange(old.blocks);
            old.labels.Clear();
            old.blocks.Clear();
            old.opcode = OpCodes.Call;
            old.operand = AccessTools.Method(typeof(ZendeTraPlugin),
                nameof(GetStartingAttackStamina), null, null);
            codes.InsertRange(index,
                new[] { loadChain, new CodeInstruction(OpCodes.Ldarg_S, (byte)8) });
            return codes;
        }

        /// <summary>
        /// Computes the admission cost for the chain step that will actually start. It temporarily
        /// sets the attack's current chain level to the predicted level, and restores the held
        /// level in finally even if the cost call throws.
        /// </summary>
        private static float GetStartingAttackStamina(Attack attack, Attack previousAttack, float timeSinceLastAttack)
        {
            if (!WeaponModifiersActive || !IsGcoPlayerCombatOwner(AttackCharacterRef(attack)) ||
                attack.m_attackChainLevels <= 1)
            {
                return GetAttackAdmissionStamina(attack);
            }

            int held = AttackCurrentChainLevelRef(attack);
            // Example: with 3 chain levels, a previous attack with the same animation and a next
            // level of 2, and 0.1 s elapsed, the cost is priced at level 2. A gap of 0.3 s, or a
            // next level of 3, resets the price to level 0.
            int startup = previousAttack != null &&
                previousAttack.m_attackAnimation == attack.m_attackAnimation
                    ? AttackNextChainLevelRef(previousAttack)
                    : held;
            if (startup >= attack.m_attackChainLevels || timeSinceLastAttack > 0.2f)
            {
                startup = 0;
            }

            try
            {
                AttackCurrentChainLevelRef(attack) = startup;
                return GetAttackAdmissionStamina(attack);
            }
            finally
            {
                AttackCurrentChainLevelRef(attack) = held;
            }
        }

        /// <summary>
        /// Always returns the full native cost; the split only changes when the cost is paid, not
        /// what admission requires.
        /// </summary>
        private static float GetAttackAdmissionStamina(Attack attack)
        {
            float cost = SwingAttackStaminaCost(attack);
            if (IsDebugLogChannelEnabled("StaminaCosts"))
            {
                WriteDebugEvent("StaminaCosts", $"attack={RuntimeHelpers.GetHashCode(attack)} admission: " +
                    $"selectedChain={AttackCurrentChainLevelRef(attack)}, fullCost={cost}, nativeGateRequest={cost + 0.1f}; " +
                    "swing splitting does not reduce the admission cost.");
            }
            return cost;
        }

        /// <summary>
        /// Finds the UseStamina call fed directly by GetAttackStamina and turns it into
        /// UseInitialAttackStamina(character, cost, attack), using the same exactly-one-match rule
        /// as the Start hook.
        /// </summary>
        private static IEnumerable<CodeInstruction> AttackUpdateSwingStaminaTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            MethodInfo useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina),
                new[] { typeof(float) });
            MethodInfo getStaminaCost = AccessTools.Method(typeof(Attack), "GetAttackStamina", Type.EmptyTypes);
            int index = -1;
            int count = 0;
            if (!AnyMissing(new MemberInfo[] { useStamina, getStaminaCost }))
            {
                // The loop starts at 1 so that the instruction before each candidate always
                // exists.
                for (int i = 1; i < codes.Count; i++)
                {
                    if (codes[i].Calls(useStamina) && codes[i - 1].Calls(getStaminaCost))
                    {
                        index = i;
                        count++;
                    }
                }
            }
            SwingStaminaUpdateHookReady = count == 1;
            if (!SwingStaminaUpdateHookReady)
            {
                return SkipTranspiler(codes,
                    "Attack.Update: expected one initial attack-stamina payment, found " + count +
                    ". Consume Stamina on Swing is unavailable; native payment timing is retained.");
            }
            CodeInstruction original = codes[index];
            // Pushing this onto the stack after the character and cost supplies the third argument
            // of the static replacement, and it takes over the original's labels and blocks.
            CodeInstruction replacement = new CodeInstruction(OpCodes.Ldarg_0);
            replacement.labels.AddRange(original.labels);
            replacement.blocks.AddRange(original.blocks);
            original.labels.Clear();
            original.blocks.Clear();
            original.opcode = OpCodes.Call;
            original.operand = AccessTools.Method(typeof(ZendeTraPlugin),
                nameof(UseInitialAttackStamina), null, null);
            codes.Insert(index, replacement);
            return codes;
        }

        /// <summary>
        /// Stands in for the native startup payment. Attacks marked for splitting record the total
        /// instead of paying it; all other attacks pay natively.
        /// </summary>
        private static void UseInitialAttackStamina(Character character, float cost, Attack attack)
        {
            if (AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData runtime) && runtime.SwingStamina.Enabled)
            {
                ref SwingStaminaPayment payment = ref runtime.SwingStamina;
                // A cost already captured by BeginSwingStaminaEvent means the hit events pay, so
                // nothing is charged here.
                if (payment.CostCaptured)
                {
                    return;
                }
                if (cost > 0f && !float.IsInfinity(cost))
                {
                    payment.TotalCost = cost;
                    payment.CostCaptured = true;
                    if (IsDebugLogChannelEnabled("StaminaCosts"))
                    {
                        WriteDebugEvent("StaminaCosts", $"attack={RuntimeHelpers.GetHashCode(attack)} deferred startup: total={cost}.");
                    }
                    return;
                }
                // A zero, negative or infinite cost cannot be split, so the split is switched off
                // and the cost is paid the native way below.
                payment.Enabled = false;
            }
            if (IsDebugLogChannelEnabled("StaminaCosts"))
            {
                WriteDebugEvent("StaminaCosts", $"attack={RuntimeHelpers.GetHashCode(attack)} startup payment: cost={cost}.");
            }
            character.UseStamina(cost);
        }

        /// <summary>
        /// Opens a hit-event window. It captures the cost if Update has not done so yet, and resets
        /// EventPaid so each event can pay at most once. An invalid cost leaves CostCaptured false,
        /// so CommitSwingStamina pays nothing for that event.
        /// </summary>
        private static void BeginSwingStaminaEvent(Attack attack)
        {
            if (attack == null || !AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData runtime) ||
                !runtime.SwingStamina.Enabled)
            {
                return;
            }
            if (!runtime.SwingStamina.CostCaptured)
            {
                float cost = SwingAttackStaminaCost(attack);
                if (cost > 0f && !float.IsInfinity(cost))
                {
                    runtime.SwingStamina.TotalCost = cost;
                    runtime.SwingStamina.CostCaptured = true;
                    if (IsDebugLogChannelEnabled("StaminaCosts"))
                    {
                        WriteDebugEvent("StaminaCosts", $"attack={RuntimeHelpers.GetHashCode(attack)} hit event captured cost before Update: total={cost}.");
                    }
                }
            }
            runtime.SwingStamina.EventActive = true;
            runtime.SwingStamina.EventPaid = false;
        }

        private static void EndSwingStaminaEvent(Attack attack)
        {
            if (attack != null && AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData runtime))
            {
                runtime.SwingStamina.EventActive = false;
            }
        }

        /// <summary>
        /// Prepends a CommitSwingStamina(this) call, so a commit runs each time DoMeleeAttack or
        /// DoAreaAttack is entered.
        /// </summary>
        private static IEnumerable<CodeInstruction> AttackSwingStaminaCommitTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ZendeTraPlugin), nameof(CommitSwingStamina)));
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
            }
        }

        /// <summary>
        /// Pays one equal share per hit event until the expected count is reached, and the last
        /// share pays whatever remains so the shares add up exactly to the total.
        /// </summary>
        private static void CommitSwingStamina(Attack attack)
        {
            if (!AttackRuntimeDataByAttack.TryGetValue(attack, out AttackRuntimeData runtime))
            {
                return;
            }
            ref SwingStaminaPayment payment = ref runtime.SwingStamina;
            if (!payment.Enabled || !payment.CostCaptured || !payment.EventActive || payment.EventPaid)
            {
                return;
            }
            // Setting this first means a second commit in the same event window pays nothing, even
            // when the method returns early below.
            payment.EventPaid = true;
            Character character = AttackCharacterRef(attack);
            PrepareAttackRecoveryEvents(attack, character);
            int expected = runtime.ExpectedHitEvents;
            // With zero expected hit events this returns at once, which also avoids dividing by
            // zero. Example: a total of 20 over 3 events pays 6.667, then 6.667, then 20 − 13.333,
            // and pays nothing after that.
            if (payment.PaidEvents >= expected)
            {
                return;
            }
            float include = ++payment.PaidEvents == expected
                ? payment.TotalCost - payment.PaidCost
                : payment.TotalCost / expected;
            payment.PaidCost += include;
            bool logStamina = IsDebugLogChannelEnabled("StaminaCosts");
            // Stamina is read only when the log channel is on, and only for players; otherwise 0
            // is logged.
            float before = logStamina && character is Player paymentPlayer ? GetPlayerStamina(paymentPlayer) : 0f;
            character.UseStamina(include);
            if (logStamina)
            {
                WriteDebugEvent("StaminaCosts", $"attack={RuntimeHelpers.GetHashCode(attack)} hit-ray payment {payment.PaidEvents}/{expected}: total={payment.TotalCost}, share={include}, paid={payment.PaidCost}, staminaBefore={before}, staminaAfter={(character is Player paymentPlayer2 ? GetPlayerStamina(paymentPlayer2) : 0f)}.");
            }
        }

        /// <summary>
        /// Resolves private Localization members and postfixes SetupLanguage; if either step fails,
        /// it warns and gives up. Because the game may already have chosen a language, an existing
        /// instance is seeded with its current selection.
        /// </summary>
        private void PatchValheimLanguageIntegration()
        {
            Localization existing = null;
            if (!TryResolveFeature("Valheim language", () =>
                {
                    LocalizationTranslationsRef = NativeMemberLookup.FieldRef<Localization, Dictionary<string, string>>("m_translations");
                    LocalizationCacheRef = NativeMemberLookup.FieldRef<Localization, LRUCache<string>>("m_cache");
                    FieldInfo instanceField = NativeMemberLookup.Field(typeof(Localization), "m_instance");
                    if (instanceField != null)
                    {
                        LocalizationInstanceRef = AccessTools.StaticFieldRefAccess<Localization>(instanceField);
                        existing = LocalizationInstanceRef();
                    }
                    NativeMemberLookup.Method(typeof(Localization), "SetupLanguage", new[] { typeof(string) });
                    NativeMemberLookup.Method(typeof(Localization), "GetSelectedLanguage", Type.EmptyTypes);
                    NativeMemberLookup.Method(typeof(LRUCache<string>), "EvictAll", Type.EmptyTypes);
                }) ||
                !PatchExactMethod(typeof(Localization), "SetupLanguage", new[] { typeof(string) },
                    null, nameof(LocalizationSetupLanguagePostfix), null, null, null, -1))
            {
                Logger.LogWarning("Valheim's language cannot be followed: Auto uses English and Valheim's backstab text keeps 背刺.");
                return;
            }
            if (existing == null)
            {
                return;
            }
            // A seeding failure is only logged, because the postfix still follows later language
            // changes.
            try
            {
                SeedValheimLanguage(existing);
            }
            catch (Exception error)
            {
                Logger.LogWarning("GCO could not read Valheim's current language; Auto follows Valheim from its next language change. " + error.Message);
            }
        }

        private static void SeedValheimLanguage(Localization instance)
        {
            LocalizationSetupLanguagePostfix(instance, instance.GetSelectedLanguage());
        }

        /// <summary>
        /// Postfix on SetupLanguage that ignores Localization objects other than the current
        /// singleton; when no singleton can be read, it applies to any instance. Any failure is
        /// logged only once.
        /// </summary>
        public static void LocalizationSetupLanguagePostfix(Localization __instance, string language)
        {
            try
            {
                Localization valheim = LocalizationInstanceRef != null ? LocalizationInstanceRef() : null;
                if (valheim != null && valheim != __instance)
                {
                    return;
                }
                GcoText.SetValheimLanguage(language);
                ApplyValheimBackstabTerm(__instance, language);
            }
            catch (Exception error)
            {
                if (_valheimLanguageFailureLogged)
                {
                    return;
                }
                _valheimLanguageFailureLogged = true;
                Log.LogWarning("GCO could not follow Valheim's language '" + language + "': " + error.Message);
            }
        }

        /// <summary>
        /// Acts only for "Chinese" and "Chinese_Trad": it swaps the term inside the backstab hint
        /// and evicts the translation cache so later lookups see the new text.
        /// </summary>
        private static void ApplyValheimBackstabTerm(Localization instance, string language)
        {
            string replacement = language == "Chinese" ? SneakTermSimplified
                : language == "Chinese_Trad" ? SneakTermTraditional : null;
            if (replacement == null || instance == null || LocalizationTranslationsRef == null)
            {
                return;
            }
            var translations = LocalizationTranslationsRef(instance);
            if (translations == null || !translations.TryGetValue(ValheimBackstabKey, out string hint) ||
                hint == null || hint.IndexOf(ValheimBackstabTerm, StringComparison.Ordinal) < 0)
            {
                return;
            }
            string gco = hint.Replace(ValheimBackstabTerm, replacement);
            translations[ValheimBackstabKey] = gco;
            LocalizationCacheRef?.Invoke(instance)?.EvictAll();
            // Records the instance together with the original and rewritten texts, which
            // RestoreValheimBackstabTerm needs to undo the change.
            _renamedBackstabLocalization = instance;
            _valheimBackstabText = hint;
            _gcoBackstabText = gco;
        }

        // Restore only if the renamed entry survived; never clobber another mod's rewrite.
        private static void RestoreValheimBackstabTerm()
        {
            // The saved state is read and cleared up front, so each rewrite is restored at most
            // once, even when the restore ends up being skipped.
            Localization instance = _renamedBackstabLocalization;
            string original = _valheimBackstabText;
            string gco = _gcoBackstabText;
            _renamedBackstabLocalization = null;
            _valheimBackstabText = null;
            _gcoBackstabText = null;
            if (instance == null || original == null || gco == null || LocalizationTranslationsRef == null)
            {
                return;
            }
            var translations = LocalizationTranslationsRef(instance);
            // Restores only when the entry still holds exactly the rewritten text.
            if (translations == null || !translations.TryGetValue(ValheimBackstabKey, out string current) || current != gco)
            {
                return;
            }
            translations[ValheimBackstabKey] = original;
            LocalizationCacheRef?.Invoke(instance)?.EvictAll();
        }

        /// <summary>
        /// Gameplay needs startup to be complete, conditional sync to be ready and the Enabled
        /// toggle to be on; an unbound Enabled counts as off.
        /// </summary>
        private static bool GcoRunning => GcoStartupComplete && ConditionalSyncGameplayReady;

        private static bool GcoGameplayEnabled => GcoRunning && Enabled != null && Enabled.Value;

        /// <summary>
        /// An unbound config entry counts as not opted out.
        /// </summary>
        private static bool LocalVanillaViking => BeAVanillaViking?.Value == true;

        /// <summary>
        /// The Character lookup runs once per VisEquipment and is cached; the actor is null when
        /// the object has no Character component.
        /// </summary>
        private static Character GetVisEquipmentActor(VisEquipment vis)
        {
            return VisEquipmentActors.GetValue(vis, _ =>
                new VisEquipmentActor(vis.GetComponent<Character>())).Actor;
        }

        /// <summary>
        /// Non-players are never vanilla Vikings. The local player uses the local setting, and
        /// remote players use the flag they published on their ZDO, which counts as false when the
        /// view is missing or invalid.
        /// </summary>
        private static bool IsVanillaViking(Character character)
        {
            if (!(character is Player player))
            {
                return false;
            }
            if (character == Player.m_localPlayer)
            {
                return LocalVanillaViking;
            }
            ZNetView view = CharacterNViewRef(player);
            return view != null && view.IsValid() && view.GetZDO().GetBool(VanillaVikingZdoKey, false);
        }

        /// <summary>
        /// When the current call has no known actor, the local player's choice decides.
        /// </summary>
        private static bool VanillaVikingBypassesCurrentCall =>
            !VanillaVikingActorKnown ? LocalVanillaViking : IsVanillaViking(VanillaVikingActor);

        private void BindVanillaVikingConfig()
        {
            BeAVanillaViking = BindBootstrapConfig("General", nameof(BeAVanillaViking), false,
                "Any player may turn it on, guests included. On skips GCO's changes to your character and weapons (stamina, attacks, movement, food, equipment, blocking, hyperarmor, effects, weapon YAML) but keeps the PvP damage multipliers and curve, the incoming PvE damage curve, One action at a time, No emote canceling and the jump and dodge fixes; non-PvP damage multipliers skip you. Allowed debug tools and Cheat Fest still work, with their 1 HP protection. World settings, server authority, sync and version checks stay. Local preference, not synced or set by weapon YAML; both rulesets keep it.",
                null);
        }

        /// <summary>
        /// Only the owner of the player's view writes the flag, so remote players read the value
        /// set by the owning client.
        /// </summary>
        private static void PublishVanillaVikingChoice()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            ZNetView view = CharacterNViewRef(player);
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(VanillaVikingZdoKey, LocalVanillaViking);
            }
        }

        /// <summary>
        /// Re-applies every local effect of a changed choice: it publishes the flag, resets combat
        /// state, refreshes items, and re-runs the player tweaks under a vanilla Viking scope.
        /// </summary>
        private static void RefreshVanillaVikingChoice()
        {
            PublishVanillaVikingChoice();
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                ResetPlayerCombatRuntime(player);
            }
            RefreshVanillaVikingItems(true);

            if (player != null)
            {
                using var vanilla = new VanillaVikingScope(player);
                ApplyPlayerRuntimeTweaks(player);
                ApplyCharacterRuntimeTweaks(player);
                try
                {
                    // Re-runs the animation setup by reflection so it picks up the new state; any
                    // error there is ignored.
                    GetCachedMethod(typeof(Humanoid), "SetupAnimationState", Type.EmptyTypes)?.Invoke(player, null);
                }
                catch
                {
                }
            }
            RefreshKnownStaffSpawnRuntimeTweaks();
            RefreshAllWeaponVisualSuppression();
            // Flags the debug privilege check to run again.
            _gcoDebugPrivilegeRecheckRequested = true;
            if (IsDebugLogChannelEnabled("Configuration"))
            {
                WriteDebugEvent("Configuration", $"Be a vanilla Viking={LocalVanillaViking}; local application gate refreshed; sync authority unchanged.");
            }
        }

        /// <summary>
        /// Wraps each collected target in a vanilla Viking scope, using a prefix with the highest
        /// priority and a finalizer with the lowest, so the scope encloses all other patches on
        /// that method.
        /// </summary>
        private void PatchVanillaVikingApplicationScopes()
        {
            PatchExactMethod(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) },
                nameof(VanillaVikingInventoryChangedPrefix), null, null, null, null, -1);
            PatchExactMethod(typeof(Player), "SetLocalPlayer", Type.EmptyTypes,
                null, nameof(VanillaVikingLocalPlayerPostfix), null, null, null, -1);

            // Iterates over a copy and clears the list only after every target has been patched;
            // targets without a prefix are skipped, and a failed install throws.
            foreach (MethodBase original in VanillaVikingScopeTargets.ToArray())
            {
                string prefix = GetVanillaVikingScopePrefix(original);
                if (prefix == null)
                {
                    continue;
                }
                if (!ApplyHarmonyPatch(original, new HarmonyMethod(typeof(VanillaVikingPatches), prefix)
                        { priority = int.MaxValue },
                        null, null, new HarmonyMethod(typeof(VanillaVikingPatches), "Finalizer")
                            { priority = int.MinValue }))
                {
                    throw new InvalidOperationException("Cannot install Vanilla Viking application scope for " + original);
                }
            }
            VanillaVikingScopeTargets.Clear();
            VanillaVikingScopesInstalled = true;
        }
    }
}
