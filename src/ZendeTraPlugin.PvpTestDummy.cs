/*
 * Spawns, recognizes and configures marked TrainingDummy characters that take player-style damage,
 * and runs the debug-mode shortcuts and one-shot config buttons. SpawnMarkedPvpTestDummy writes a
 * marker bool and a snapshot of config values and local-player stats into the dummy's ZDO.
 * IsPvpTestDummy requires both that marker and a matching prefab name, and every dummy getter
 * reads the ZDO first and falls back to live config. Harmony postfixes and transpilers then swap
 * vanilla armor, movement, damage-modifier and IsPlayer results for those values. A shared depth
 * counter suppresses player stat increments while dummy damage is processed, and the per-frame
 * debug handlers flip desired-state flags and apply them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Places the dummy on the local player's side of the network, so the caller's client
        /// creates and first owns the ZDO. The stats written into the ZDO here are what the getters
        /// below return on every client.
        /// </summary>
        private static void SpawnMarkedPvpTestDummy()
        {
            // Permission is checked before any lookup, so an unauthorized call has no side effects
            // beyond the warning.
            if (!HasGcoDebugCheatPermission())
            {
                Log.LogWarning("Cannot spawn PvP test dummy: Valheim host/admin permission is required in multiplayer.");
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Log.LogWarning("Cannot spawn PvP test dummy: no local player.");
                return;
            }

            if (ZNetScene.instance == null)
            {
                Log.LogWarning("Cannot spawn PvP test dummy: ZNetScene is not available.");
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(PvpTestDummyPrefabName);
            if (prefab == null)
            {
                Log.LogWarning("Cannot spawn PvP test dummy: prefab 'TrainingDummy' was not found.");
                return;
            }

            // Only the horizontal facing is used, so looking up or down does not tilt the spawn
            // point or the dummy.
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // A squared length under 0.001 means the horizontal part is shorter than about 0.03,
            // which happens when the player looks almost straight up or down. Normalizing that
            // would give an unstable direction, so world forward is used instead.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            // Example: a player at (10, 5, 0) facing +X gives (12.5, 5.05, 0). Height follows the
            // player's feet rather than the terrain under the spawn point.
            Vector3 spawnPosition = player.transform.position + forward * 2.5f;
            spawnPosition.y = player.transform.position.y + 0.05f;
            // Negating forward turns the dummy to face back toward the player.
            Quaternion rotation = Quaternion.LookRotation(-forward, Vector3.up);

            GameObject instance = UnityEngine.Object.Instantiate(prefab, spawnPosition, rotation);
            Character character = instance.GetComponent<Character>();
            ZNetView znet = instance.GetComponent<ZNetView>();
            // The marker is written only when the net view is valid. Without it, IsPvpTestDummy
            // stays false, and EnsurePvpTestDummyBehavior below returns without doing anything.
            if (znet != null && znet.IsValid())
            {
                ZDO zdo = znet.GetZDO();
                if (zdo != null)
                {
                    // Persistent keeps the ZDO in saved world data, so the marker and snapshot
                    // survive zone unloads and reloads.
                    zdo.Persistent = true;
                    zdo.Set(PvpTestDummyZdoHash, true);
                    // These floors match the ones in the getters: health at least 1, armor at
                    // least 0 and threshold multiplier at least 0.05. For example, a configured
                    // health of 0 is stored as 1.
                    zdo.Set(PvpTestDummyZdoHealth, Mathf.Max(1f, PvpTestDummyHealth.Value));
                    zdo.Set(PvpTestDummyZdoArmor, Mathf.Max(0f, PvpTestDummyArmor.Value));
                    zdo.Set(PvpTestDummyZdoStaggerThresholdMultiplier, Mathf.Max(0.05f, PvpTestDummyStaggerThresholdMultiplier.Value));
                    // The stagger factor comes from the player, not from the dummy prefab, so the
                    // dummy staggers the way the spawning player would.
                    zdo.Set(PvpTestDummyZdoStaggerFactor, Mathf.Max(0.001f, player.m_staggerDamageFactor));
                    Rigidbody playerBody = CharacterBodyRef(player);
                    if (playerBody != null)
                    {
                        // With no rigidbody on the player, the key is left absent, and
                        // EnsurePvpTestDummyPlayerSnapshot fills it later from whichever client
                        // owns the dummy.
                        zdo.Set(PvpTestDummyZdoBodyMass, Mathf.Max(CloseRangeMinimumRadius, playerBody.mass));
                    }
                    zdo.Set(PvpTestDummyZdoEquipmentMovementModifier, player.GetEquipmentMovementModifier());
                    // true selects the stagger resistance factor and false selects the knockback
                    // factor; the same helper produces both.
                    zdo.Set(PvpTestDummyZdoStaggerResistanceFactor, GetEquippedArmorResistanceFactor(player, true));
                    zdo.Set(PvpTestDummyZdoKnockbackResistanceFactor, GetEquippedArmorResistanceFactor(player, false));
                }
            }

            if (character != null)
            {
                // This runs after the ZDO marker is set, because EnsurePvpTestDummyBehavior first
                // checks IsPvpTestDummy. It disables the AI and applies mass and the stagger
                // factor.
                EnsurePvpTestDummyBehavior(character);
                float maxHealth = Mathf.Max(1f, PvpTestDummyHealth.Value);
                // Health is forced to full here, because the config apply above only resets health
                // when it is at most 1 or above the maximum.
                character.SetMaxHealth(maxHealth);
                character.SetHealth(maxHealth);
                // Clearing accumulated stagger damage makes the first test hit start from zero.
                CharacterStaggerDamageRef(character) = 0f;
            }

            Log.LogInfo("Spawned GCO PvP test dummy based on vanilla TrainingDummy prefab.");
        }

        /// <summary>
        /// Removes only characters that pass IsPvpTestDummy, so unmarked vanilla TrainingDummy
        /// instances are left alone.
        /// </summary>
        private static void RemoveMarkedPvpTestDummies()
        {
            if (!HasGcoDebugCheatPermission())
            {
                Log.LogWarning("Cannot remove PvP test dummies: Valheim host/admin permission is required in multiplayer.");
                return;
            }

            // Scans every loaded Character object in the scene, not only the Character list, so
            // instances without a valid net view are found too.
            Character[] characters = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            int removed = 0;
            foreach (Character character in characters)
            {
                if (character == null || !IsPvpTestDummy(character))
                {
                    continue;
                }

                ZNetView znet = character.GetComponent<ZNetView>();
                if (znet != null && znet.IsValid())
                {
                    // Destroying through ZNetView needs ownership, so ownership is claimed first
                    // to make the removal reach the shared ZDO.
                    if (!znet.IsOwner())
                    {
                        znet.ClaimOwnership();
                    }

                    znet.Destroy();
                }
                else
                {
                    // With no valid net view there is no network object, so only the local
                    // GameObject is removed.
                    UnityEngine.Object.Destroy(character.gameObject);
                }

                // Counts both networked and local removals.
                removed++;
            }

            Log.LogInfo("Removed " + removed + " GCO PvP test dummy instance(s).");
        }

        /// <summary>
        /// Returns false with zdo set to null when the character is null, its cached net view is
        /// missing or invalid, or the ZDO is null. The getters below use this to choose between the
        /// ZDO value and the fallback.
        /// </summary>
        private static bool TryGetZdo(Character character, out ZDO zdo)
        {
            zdo = null;
            if (character == null)
            {
                return false;
            }

            ZNetView znet = CharacterNViewRef(character);
            if (znet == null || !znet.IsValid())
            {
                return false;
            }

            zdo = znet.GetZDO();
            return zdo != null;
        }

        /// <summary>
        /// Both the ZDO marker and the prefab-name check must pass. Players are rejected first, so
        /// the local player can never count as a dummy.
        /// </summary>
        private static bool IsPvpTestDummy(Character character)
        {
            if (character == null || character is Player)
            {
                return false;
            }

            ZNetView znet = CharacterNViewRef(character);
            // GetZDO is dereferenced directly here, so this depends on a valid view always having
            // a ZDO.
            if (znet != null && znet.IsValid() && znet.GetZDO().GetBool(PvpTestDummyZdoHash, false) && LooksLikeTrainingDummy(character))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matching ignores case and accepts any name containing the prefab name. For example, with
        /// the name TrainingDummy, "TrainingDummy(Clone)" and "trainingdummy_b" both match. The
        /// Equals test is covered by the IndexOf test.
        /// </summary>
        private static bool LooksLikeTrainingDummy(Character character)
        {
            if (character == null)
            {
                return false;
            }

            string name = GetPrefabLikeName(character.gameObject);
            return string.Equals(name, PvpTestDummyPrefabName, StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf(PvpTestDummyPrefabName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Cuts the name at the first "(Clone)" and trims the rest. For example,
        /// "TrainingDummy(Clone) 2" becomes "TrainingDummy", and a null object or null name gives
        /// an empty string.
        /// </summary>
        private static string GetPrefabLikeName(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return string.Empty;
            }

            string name = gameObject.name ?? string.Empty;
            int cloneIndex = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cloneIndex >= 0)
            {
                name = name.Substring(0, cloneIndex);
            }

            return name.Trim();
        }

        /// <summary>
        /// Lets combat code treat marked dummies the same as targets that already use player combat
        /// rules.
        /// </summary>
        private static bool IsPvpLikeTarget(Character character)
        {
            return UsesPlayerCombatRules(character) || IsPvpTestDummy(character);
        }

        /// <summary>
        /// Unmarked characters pass through untouched. For marked ones, this sets mass and, for the
        /// owner, the stagger factor and max health, keeping current health unless it is out of
        /// range.
        /// </summary>
        private static void EnsurePvpTestDummyBehavior(Character character)
        {
            if (character == null || !IsPvpTestDummy(character))
            {
                return;
            }

            DisableDummyAI(character);
            ApplyPvpTestDummyConfigToInstance(character, false);
        }

        /// <summary>
        /// Every enabled BaseAI on the object is disabled, so the dummy never acts on its own.
        /// </summary>
        private static void DisableDummyAI(Character character)
        {
            if (character == null)
            {
                return;
            }

            BaseAI primaryAi = character.GetComponent<BaseAI>();
            BaseAI[] baseAis = character.GetComponents<BaseAI>();
            foreach (BaseAI baseAi in baseAis)
            {
                if (baseAi != null && baseAi.enabled)
                {
                    baseAi.enabled = false;
                }
            }

            // When the Character's cached BaseAI field is empty, it is filled with the first
            // BaseAI component found, so code reading that field sees an AI (now disabled) instead
            // of null. Any failure writing the field is ignored.
            if (primaryAi != null)
            {
                try
                {
                    if (CharacterBaseAIRef(character) == null)
                    {
                        CharacterBaseAIRef(character) = primaryAi;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The value stored at spawn wins over the current config, so config changes affect only
        /// dummies spawned afterwards or ones lacking the key. Both paths apply the same floor of
        /// 1.
        /// </summary>
        private static float GetPvpTestDummyMaxHealth(Character character)
        {
            ZDO zdo;
            if (TryGetZdo(character, out zdo))
            {
                return Mathf.Max(1f, zdo.GetFloat(PvpTestDummyZdoHealth, PvpTestDummyHealth.Value));
            }

            return Mathf.Max(1f, PvpTestDummyHealth.Value);
        }

        /// <summary>
        /// Armor read from the ZDO, or from config when there is no ZDO; negative values become 0.
        /// </summary>
        private static float GetPvpTestDummyArmor(Character character)
        {
            ZDO zdo;
            if (TryGetZdo(character, out zdo))
            {
                return Mathf.Max(0f, zdo.GetFloat(PvpTestDummyZdoArmor, PvpTestDummyArmor.Value));
            }

            return Mathf.Max(0f, PvpTestDummyArmor.Value);
        }

        /// <summary>
        /// The same ZDO-then-config order, floored at 0.05. For example, a stored 0.01 reads back
        /// as 0.05.
        /// </summary>
        private static float GetPvpTestDummyStaggerThresholdMultiplier(Character character)
        {
            ZDO zdo;
            if (TryGetZdo(character, out zdo))
            {
                return Mathf.Max(0.05f, zdo.GetFloat(PvpTestDummyZdoStaggerThresholdMultiplier, PvpTestDummyStaggerThresholdMultiplier.Value));
            }

            return Mathf.Max(0.05f, PvpTestDummyStaggerThresholdMultiplier.Value);
        }

        /// <summary>
        /// Unlike the other getters, the fallback is the dummy's own current m_staggerDamageFactor
        /// rather than a config entry. Both paths floor it at 0.001.
        /// </summary>
        private static float GetPvpTestDummyStaggerFactor(Character character)
        {
            float fallback = Mathf.Max(0.001f, character.m_staggerDamageFactor);
            ZDO zdo;
            if (TryGetZdo(character, out zdo))
            {
                return Mathf.Max(0.001f, zdo.GetFloat(PvpTestDummyZdoStaggerFactor, fallback));
            }

            return fallback;
        }

        /// <summary>
        /// Fallback is the dummy's rigidbody mass, floored at CloseRangeMinimumRadius, or 1 when
        /// there is no rigidbody. A stored mass receives the same floor.
        /// </summary>
        private static float GetPvpTestDummyBodyMass(Character character)
        {
            Rigidbody body = CharacterBodyRef(character);
            float fallback = body != null ? Mathf.Max(CloseRangeMinimumRadius, body.mass) : 1f;
            ZDO zdo;
            if (TryGetZdo(character, out zdo))
            {
                return Mathf.Max(CloseRangeMinimumRadius, zdo.GetFloat(PvpTestDummyZdoBodyMass, fallback));
            }

            return fallback;
        }

        /// <summary>
        /// Without a ZDO or stored key this returns 0, adding no equipment movement change. Stored
        /// values are clamped to [-0.95, 10]; for example, -2 reads back as -0.95.
        /// </summary>
        private static float GetPvpTestDummyEquipmentMovementModifier(Character character)
        {
            ZDO zdo;
            if (TryGetZdo(character, out zdo))
            {
                return Mathf.Clamp(zdo.GetFloat(PvpTestDummyZdoEquipmentMovementModifier, 0f), -0.95f, 10f);
            }

            return 0f;
        }

        /// <summary>
        /// The bool picks the stagger or knockback key. A missing value gives 1, and stored values
        /// are clamped to 0..1, so 1.4 reads as 1.
        /// </summary>
        private static float GetPvpTestDummyArmorResistanceFactor(Character character, bool stagger)
        {
            string key = stagger ? PvpTestDummyZdoStaggerResistanceFactor : PvpTestDummyZdoKnockbackResistanceFactor;
            ZDO zdo;
            if (TryGetZdo(character, out zdo))
            {
                return Mathf.Clamp01(zdo.GetFloat(key, 1f));
            }

            return 1f;
        }

        /// <summary>
        /// Fills in snapshot keys that are absent, only on the owning client. The values come from
        /// that client's local player, who may not be the player who spawned the dummy.
        /// </summary>
        private static void EnsurePvpTestDummyPlayerSnapshot(Character character, ZNetView nview, ZDO zdo)
        {
            if (character == null || nview == null || zdo == null || !nview.IsOwner())
            {
                return;
            }

            // NaN as the default is the "absent" signal, since GetFloat returns the default for a
            // missing key. A stored NaN is also treated as missing and gets overwritten.
            bool missingBodyMass = float.IsNaN(zdo.GetFloat(PvpTestDummyZdoBodyMass, float.NaN));
            bool missingEquipmentModifier = float.IsNaN(zdo.GetFloat(PvpTestDummyZdoEquipmentMovementModifier, float.NaN));
            bool missingStaggerResistance = float.IsNaN(zdo.GetFloat(PvpTestDummyZdoStaggerResistanceFactor, float.NaN));
            bool missingKnockbackResistance = float.IsNaN(zdo.GetFloat(PvpTestDummyZdoKnockbackResistanceFactor, float.NaN));
            // When all four keys are present, nothing is written and no player is needed.
            if (!missingBodyMass && !missingEquipmentModifier && !missingStaggerResistance && !missingKnockbackResistance)
            {
                return;
            }

            // With no local player, the missing keys stay absent, and the getters keep using their
            // fallbacks until a later call.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (missingBodyMass)
            {
                Rigidbody playerBody = CharacterBodyRef(player);
                if (playerBody != null)
                {
                    // The same floor as at spawn; without a player rigidbody, the mass key stays
                    // missing.
                    zdo.Set(PvpTestDummyZdoBodyMass, Mathf.Max(CloseRangeMinimumRadius, playerBody.mass));
                }
            }

            if (missingEquipmentModifier)
            {
                zdo.Set(PvpTestDummyZdoEquipmentMovementModifier, player.GetEquipmentMovementModifier());
            }

            if (missingStaggerResistance)
            {
                zdo.Set(PvpTestDummyZdoStaggerResistanceFactor, GetEquippedArmorResistanceFactor(player, true));
            }

            if (missingKnockbackResistance)
            {
                zdo.Set(PvpTestDummyZdoKnockbackResistanceFactor, GetEquippedArmorResistanceFactor(player, false));
            }
        }

        /// <summary>
        /// Mass is applied on every client, because each client simulates its own rigidbody. Max
        /// health, health and the stagger factor are set only by the owner, or when there is no
        /// valid net view, so non-owners do not fight the owner's networked health.
        /// </summary>
        private static void ApplyPvpTestDummyConfigToInstance(Character character, bool restoreHealth)
        {
            if (!IsPvpTestDummy(character))
            {
                return;
            }

            ZNetView znet = character.GetComponent<ZNetView>();
            if (znet != null && znet.IsValid())
            {
                ZDO zdo = znet.GetZDO();
                if (zdo != null)
                {
                    // Persistence is reasserted on each apply, and the snapshot is completed
                    // before mass is read below, so the mass getter can pick up a freshly written
                    // value.
                    zdo.Persistent = true;
                    EnsurePvpTestDummyPlayerSnapshot(character, znet, zdo);
                }
            }

            Rigidbody body = CharacterBodyRef(character);
            if (body != null)
            {
                body.mass = GetPvpTestDummyBodyMass(character);
            }

            // Non-owners stop here, after the mass update.
            if (znet != null && znet.IsValid() && !znet.IsOwner())
            {
                return;
            }

            float maxHealth = GetPvpTestDummyMaxHealth(character);
            character.m_staggerDamageFactor = GetPvpTestDummyStaggerFactor(character);
            character.SetMaxHealth(maxHealth);
            // Example with a maximum of 500: health 600 is cut to 500, health 1 or less refills to
            // 500, and health 300 is kept unless restoreHealth is true.
            if (restoreHealth || character.GetHealth() <= 1f || character.GetHealth() > maxHealth)
            {
                character.SetHealth(maxHealth);
            }
        }

        /// <summary>
        /// Stands in for Character.IsPlayer in the patched RPC_Damage and ApplyDamage, so fallen
        /// warriors and marked dummies take the player-side damage branches.
        /// </summary>
        private static bool IsPlayerOrPvpTestDummyForDamageSemantics(Character character)
        {
            return character != null && (character.IsPlayer() || IsGcoFallenWarrior(character) || IsPvpTestDummy(character));
        }

        /// <summary>
        /// Counts nested damage processing for dummies and fallen warriors only, and returns
        /// whether the depth was raised. Callers must pair a true result with exactly one
        /// EndPvpTestDummyDamageProcessing call, or stat counting stays suppressed.
        /// </summary>
        private static bool BeginPvpTestDummyDamageProcessing(Character character)
        {
            if (character == null || !IsPvpTestDummy(character) && !IsGcoFallenWarrior(character))
            {
                return false;
            }

            PvpTestDummyDamageProcessingDepth++;
            return true;
        }

        /// <summary>
        /// The depth never drops below zero, so an extra End call cannot make it negative.
        /// </summary>
        private static void EndPvpTestDummyDamageProcessing()
        {
            if (PvpTestDummyDamageProcessingDepth > 0)
            {
                PvpTestDummyDamageProcessingDepth--;
            }
        }

        /// <summary>
        /// Postfix that replaces body armor with the stored dummy armor and leaves other
        /// characters' results alone.
        /// </summary>
        public static void CharacterGetBodyArmorPostfix(Character __instance, ref float __result)
        {
            if (IsPvpTestDummy(__instance))
            {
                __result = GetPvpTestDummyArmor(__instance);
            }
        }

        /// <summary>
        /// Postfix that replaces the equipment movement modifier for marked dummies with the
        /// stored, clamped value.
        /// </summary>
        public static void CharacterGetEquipmentMovementModifierPostfix(Character __instance, ref float __result)
        {
            if (IsPvpTestDummy(__instance))
            {
                __result = GetPvpTestDummyEquipmentMovementModifier(__instance);
            }
        }

        /// <summary>
        /// Gives dummies player-style resistances. It copies the modifiers of the template player,
        /// or the local player when no template is set, then applies the dummy's own status-effect
        /// modifiers to that copy.
        /// </summary>
        public static void CharacterGetDamageModifiersPostfix(Character __instance, ref HitData.DamageModifiers __result)
        {
            if (!IsPvpTestDummy(__instance))
            {
                return;
            }

            Player template = CurrentPvpTestDummyPlayerDamageModifierTemplate ?? Player.m_localPlayer;
            if (template == null)
            {
                return;
            }

            // Cloning keeps ApplyDamageMods from changing the template player's own modifiers.
            HitData.DamageModifiers result = template.m_damageModifiers.Clone();
            try
            {
                // If applying status effects throws, the plain cloned template modifiers are still
                // returned.
                __instance.GetSEMan()?.ApplyDamageMods(ref result);
            }
            catch
            {
            }
            __result = result;
        }

        /// <summary>
        /// Harmony prefix that skips the original stat increment while any dummy or fallen-warrior
        /// damage is being processed, so hits on them do not count toward player stats.
        /// </summary>
        public static bool GameIncrementPlayerStatPrefix()
        {
            return PvpTestDummyDamageProcessingDepth == 0;
        }

        /// <summary>
        /// Rewrites IsPlayer calls whose receiver is loaded with ldarg_0, the damaged character
        /// itself, into calls to IsPlayerOrPvpTestDummyForDamageSemantics. IsPlayer calls on other
        /// receivers, such as the attacker, are untouched.
        /// </summary>
        public static IEnumerable<CodeInstruction> CharacterRpcDamagePlayerSemanticsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            MethodInfo rawIsPlayer = AccessTools.Method(typeof(Character), nameof(Character.IsPlayer), Type.EmptyTypes);
            MethodInfo semanticIsPlayer = AccessTools.Method(typeof(ZendeTraPlugin), nameof(IsPlayerOrPvpTestDummyForDamageSemantics));
            if (rawIsPlayer == null || semanticIsPlayer == null)
            {
                return codes;
            }

            int replaced = 0;
            // Starting at 1 guarantees that codes[i - 1] exists for the receiver check.
            for (int i = 1; i < codes.Count; i++)
            {
                if (!codes[i].Calls(rawIsPlayer))
                {
                    continue;
                }

                if (codes[i - 1].opcode != OpCodes.Ldarg_0)
                {
                    continue;
                }

                // The instance call becomes a static call. The stack shape is unchanged, because
                // the Character already on the stack becomes the static method's argument and a
                // bool is still returned.
                codes[i].opcode = OpCodes.Call;
                codes[i].operand = semanticIsPlayer;
                replaced++;
            }

            // Five matches are expected. Any other count is only reported, and the replacements
            // made so far are kept.
            if (replaced != 5)
            {
                ReportTranspilerMismatch(
                    "Expected five receiver-side Character.IsPlayer() calls in RPC_Damage from the supplied Valheim 1.0 source, but replaced " +
                    replaced +
                    ". PvP test-dummy player semantics may be incomplete on this Valheim build.");
            }

            // The rewritten list goes on to the fallen-warrior transpiler, so both rewrites apply
            // to the same method body.
            return ApplyFallenWarriorDamageSemantics(codes);
        }

        /// <summary>
        /// Rewrites only the first receiver-side IsPlayer call in ApplyDamage, then stops. Later
        /// matching calls keep vanilla behavior.
        /// </summary>
        public static IEnumerable<CodeInstruction> CharacterApplyDamagePlayerScalingTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            MethodInfo rawIsPlayer = AccessTools.Method(typeof(Character), nameof(Character.IsPlayer), Type.EmptyTypes);
            MethodInfo semanticIsPlayer = AccessTools.Method(typeof(ZendeTraPlugin), nameof(IsPlayerOrPvpTestDummyForDamageSemantics));
            if (rawIsPlayer == null || semanticIsPlayer == null)
            {
                return codes;
            }

            bool replaced = false;
            for (int i = 1; i < codes.Count; i++)
            {
                if (!codes[i].Calls(rawIsPlayer))
                {
                    continue;
                }

                if (codes[i - 1].opcode != OpCodes.Ldarg_0)
                {
                    continue;
                }

                codes[i].opcode = OpCodes.Call;
                codes[i].operand = semanticIsPlayer;
                replaced = true;
                break;
            }

            if (!replaced)
            {
                ReportTranspilerMismatch(
                    "Character.ApplyDamage dummy-player scaling transpiler found no receiver IsPlayer() call; " +
                    "PvP test dummies will use native TrainingDummy difficulty scaling on this Valheim build.");
            }

            // The result is chained into ApplyFinalHyperArmorDamageTranspiler.
            return ApplyFinalHyperArmorDamageTranspiler(codes);
        }

        /// <summary>
        /// Runs only while debug mode is active and the player can take gameplay input, so keys
        /// typed into chat or the console trigger nothing. Each shortcut has its own try block, so
        /// a failure in one does not block the ones after it.
        /// </summary>
        private static void ProcessGooDebugKeybinds()
        {
            if (!IsValreZaDebugModeActive())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || !GcoPlayerCanTakeGameplayInput(player))
            {
                return;
            }

            try
            {
                if (IsConfiguredKeyDown(DebugModeHealKeybind, "heal"))
                {
                    HealDebugPlayerResources(player);
                    BroadcastGcoChatMessage("Healed <GCO>", false);
                }
            }
            catch
            {
            }

            try
            {
                if (IsConfiguredKeyDown(DebugModeAddRestedKeybind, "addrested"))
                {
                    AddRestedDebugEffect(player);
                    BroadcastGcoChatMessage("Added Rested <GCO>", false);
                }
            }
            catch
            {
            }

            try
            {
                if (IsConfiguredKeyDown(DebugModeKillAllCreaturesKeybind, "killallcreatures"))
                {
                    int killed = KillAllDebugCreatures(player);
                    BroadcastGcoChatMessage("Killed " + killed + " creatures <GCO>", false);
                }
            }
            catch
            {
            }

            try
            {
                if (IsConfiguredKeyDown(DebugModeRemoveLootsKeybind, "removeloots"))
                {
                    int removed = RemoveDebugLootDrops();
                    BroadcastGcoChatMessage("Removed " + removed + " loot drops <GCO>", false);
                }
            }
            catch
            {
            }

            try
            {
                if (IsDebugNoCostToggleAllowed() && IsConfiguredKeyDown(ToggleNoPlacementCostKeybind, "nocost"))
                {
                    // A toggle flips only the desired flag, then ApplyGooDebugDesiredPlayerToggles
                    // pushes it to the player. The chat message reports the new flag value.
                    _gcoNoPlacementCostDesired = !_gcoNoPlacementCostDesired;
                    ApplyGooDebugDesiredPlayerToggles(player);
                    BroadcastGcoChatMessage((_gcoNoPlacementCostDesired ? "Enabled" : "Disabled") + " NoPlacementCost <GCO>", false);
                }
            }
            catch
            {
            }

            try
            {
                if (IsDebugFlyToggleAllowed() && IsConfiguredKeyDown(ToggleDebugFlyKeybind, "fly"))
                {
                    _gcoDebugFlyDesired = !_gcoDebugFlyDesired;
                    ApplyGooDebugDesiredPlayerToggles(player);
                    BroadcastGcoChatMessage((_gcoDebugFlyDesired ? "Enabled" : "Disabled") + " DebugFly <GCO>", false);
                }
            }
            catch
            {
            }

            try
            {
                if (IsDebugGhostToggleAllowed() && IsConfiguredKeyDown(ToggleGhostModeKeybind, "ghost"))
                {
                    _gcoGhostModeDesired = !_gcoGhostModeDesired;
                    ApplyGooDebugDesiredPlayerToggles(player);
                    BroadcastGcoChatMessage((_gcoGhostModeDesired ? "Enabled" : "Disabled") + " GhostMode <GCO>", false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Damages every non-player, non-Piece character within 1000 units of the player. Marked
        /// test dummies are not excluded.
        /// </summary>
        private static int KillAllDebugCreatures(Player player)
        {
            if (player == null)
            {
                return 0;
            }

            int killed = 0;
            // ToList takes a snapshot, because killing characters can change the underlying
            // character list during iteration.
            foreach (Character character in Character.GetAllCharacters().ToList())
            {
                if (character == null || character.IsPlayer() || character.GetComponent<Piece>() != null)
                {
                    continue;
                }

                if (Vector3.Distance(player.transform.position, character.transform.position) > 1000f)
                {
                    continue;
                }

                // The count is of hits sent, not of confirmed deaths; a character that survives or
                // ignores the hit is still counted.
                character.Damage(new HitData(10000000000f));
                killed++;
            }

            return killed;
        }

        /// <summary>
        /// Destroys loose item drops on the ground and returns how many were removed.
        /// </summary>
        private static int RemoveDebugLootDrops()
        {
            int removed = 0;
            foreach (ItemDrop itemDrop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (itemDrop == null)
                {
                    continue;
                }

                Fish fish = itemDrop.gameObject.GetComponent<Fish>();
                // Fish still in the water are live creatures rather than loot, so they are kept.
                if (fish != null && !fish.IsOutOfWater())
                {
                    continue;
                }

                if (itemDrop.IsPiece())
                {
                    continue;
                }

                ZNetView znet = itemDrop.GetComponent<ZNetView>();
                // Only drops this client owns are destroyed; drops owned by other clients are
                // skipped and not counted.
                if (znet == null || !znet.IsValid() || !znet.IsOwner())
                {
                    continue;
                }

                znet.Destroy();
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Reports a press only when the key is bound (not KeyCode.None), was pressed this frame,
        /// and its debounce name is past its cooldown. Any exception reads as not pressed.
        /// </summary>
        private static bool IsConfiguredKeyDown(ConfigEntry<KeyCode> entry, string debounceKey)
        {
            try
            {
                if (entry == null)
                {
                    return false;
                }

                KeyCode key = entry.Value;
                if (key == KeyCode.None)
                {
                    return false;
                }

                float nextAllowed;
                if (DebugShortcutDebounceUntil.TryGetValue(debounceKey, out nextAllowed) && Time.unscaledTime < nextAllowed)
                {
                    return false;
                }

                if (!ZInput.GetKeyDown(key, false))
                {
                    return false;
                }

                // Starts a 0.08 s cooldown per debounce name, using unscaled time so pausing or
                // time scaling does not stretch it. For example, a press at 10.00 blocks that name
                // until 10.08.
                DebugShortcutDebounceUntil[debounceKey] = Time.unscaledTime + 0.08f;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Character.TakeInput is looked up once. The flag is set before the attempt, so a failed
        /// lookup is not retried every frame.
        /// </summary>
        private static bool GcoPlayerCanTakeGameplayInput(Player player)
        {
            if (!CharacterTakeInputLookedUp)
            {
                CharacterTakeInputLookedUp = true;
                TryResolveFeature("Native input check for lock-on and debug keys", delegate
                {
                    CharacterTakeInput = NativeMemberLookup.MethodDelegate<Func<Character, bool>>(
                        NativeMemberLookup.Method(typeof(Character), "TakeInput", Type.EmptyTypes),
                        "Character.TakeInput");
                });
            }

            if (player == null)
            {
                return false;
            }

            if (CharacterTakeInput != null)
            {
                try
                {
                    return CharacterTakeInput(player);
                }
                catch
                {
                }
            }

            // Used when the delegate is missing or throws: input is allowed unless a chat, console
            // or text-input field is open.
            return !IsGcoTypingInputActive();
        }

        /// <summary>
        /// Each UI check has its own try block, so one unavailable UI does not hide the others. Any
        /// single focused or visible input returns true.
        /// </summary>
        private static bool IsGcoTypingInputActive()
        {
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (Console.IsVisible())
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (TextInput.IsVisible())
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Per-frame driver for the config-button side of debug mode. It catches the
        /// active-to-inactive edge to turn off player toggles, and stores the new state afterwards
        /// so the edge fires only once.
        /// </summary>
        private static void ProcessValreZaDebugMode()
        {
            Player player = Player.m_localPlayer;
            bool active = IsValreZaDebugModeActive();
            if (_lastValreZaDebugModeActive && !active)
            {
                ForceDisableGooDebugPlayerToggles(player);
            }

            _lastValreZaDebugModeActive = active;
            // While inactive, pending buttons are cleared without saving, so they cannot fire
            // later when debug mode turns on.
            if (!active)
            {
                ResetPendingGooDebugToggleButtons(false);
                return;
            }

            if (player == null)
            {
                return;
            }

            // Availability is enforced before the buttons are handled, so a toggle whose enabling
            // setting was turned off is dealt with before any new press.
            EnforceGooDebugToggleAvailability(player);
            ProcessGooDebugToggleButtons(player);
        }

        /// <summary>
        /// Config bools act as one-shot buttons: a true value is consumed and reset to false, then
        /// acted on. A press is consumed even when its toggle is not allowed, and that case only
        /// logs, at most once per second.
        /// </summary>
        private static void ProcessGooDebugToggleButtons(Player player)
        {
            bool savePending = false;

            if (ToggleNoPlacementCost != null && ToggleNoPlacementCost.Value)
            {
                ToggleNoPlacementCost.Value = false;
                savePending = true;
                if (IsDebugNoCostToggleAllowed())
                {
                    _gcoNoPlacementCostDesired = !_gcoNoPlacementCostDesired;
                    try
                    {
                        ApplyGooDebugDesiredPlayerToggles(player);
                    }
                    catch
                    {
                    }
                    // The message is sent even if applying the toggle threw, and it reports the
                    // flipped desired flag rather than a confirmed player state.
                    BroadcastGcoChatMessage((_gcoNoPlacementCostDesired ? "Enabled" : "Disabled") + " NoPlacementCost <GCO>", false);
                }
                else if (TryBeginDebugLog("debug-nocost-toggle-disabled", 1f))
                {
                    Log.LogInfo("[GCO Debug] Ignored DebugNoCost button because EnableNoPlacementCostToggle is false.");
                }
            }

            if (ToggleDebugFly != null && ToggleDebugFly.Value)
            {
                ToggleDebugFly.Value = false;
                savePending = true;
                if (IsDebugFlyToggleAllowed())
                {
                    _gcoDebugFlyDesired = !_gcoDebugFlyDesired;
                    try
                    {
                        ApplyGooDebugDesiredPlayerToggles(player);
                    }
                    catch
                    {
                    }
                    BroadcastGcoChatMessage((_gcoDebugFlyDesired ? "Enabled" : "Disabled") + " DebugFly <GCO>", false);
                }
                else if (TryBeginDebugLog("debug-fly-toggle-disabled", 1f))
                {
                    Log.LogInfo("[GCO Debug] Ignored DebugFly button because EnableDebugFlyToggle is false.");
                }
            }

            if (ToggleGhostMode != null && ToggleGhostMode.Value)
            {
                ToggleGhostMode.Value = false;
                savePending = true;
                if (IsDebugGhostToggleAllowed())
                {
                    _gcoGhostModeDesired = !_gcoGhostModeDesired;
                    try
                    {
                        ApplyGooDebugDesiredPlayerToggles(player);
                    }
                    catch
                    {
                    }
                    BroadcastGcoChatMessage((_gcoGhostModeDesired ? "Enabled" : "Disabled") + " GhostMode <GCO>", false);
                }
                else if (TryBeginDebugLog("debug-ghost-toggle-disabled", 1f))
                {
                    Log.LogInfo("[GCO Debug] Ignored DebugGhost button because EnableGhostModeToggle is false.");
                }
            }

            if (DebugModeHeal != null && DebugModeHeal.Value)
            {
                DebugModeHeal.Value = false;
                savePending = true;
                try
                {
                    HealDebugPlayerResources(player);
                }
                catch
                {
                }
                BroadcastGcoChatMessage("Healed <GCO>", false);
            }

            if (DebugModeAddRested != null && DebugModeAddRested.Value)
            {
                DebugModeAddRested.Value = false;
                savePending = true;
                try
                {
                    AddRestedDebugEffect(player);
                }
                catch
                {
                }
                BroadcastGcoChatMessage("Added Rested <GCO>", false);
            }

            if (DebugModeKillAllCreatures != null && DebugModeKillAllCreatures.Value)
            {
                DebugModeKillAllCreatures.Value = false;
                savePending = true;
                // Starting at 0 means a failed kill run still reports "Killed 0".
                int killed = 0;
                try
                {
                    killed = KillAllDebugCreatures(player);
                }
                catch
                {
                }
                BroadcastGcoChatMessage("Killed " + killed + " creatures <GCO>", false);
            }

            if (DebugModeRemoveLoots != null && DebugModeRemoveLoots.Value)
            {
                DebugModeRemoveLoots.Value = false;
                savePending = true;
                int removed = 0;
                try
                {
                    removed = RemoveDebugLootDrops();
                }
                catch
                {
                }
                BroadcastGcoChatMessage("Removed " + removed + " loot drops <GCO>", false);
            }

            // A single save persists all the buttons reset back to false in this pass.
            if (savePending)
            {
                try
                {
                    Instance.Config.Save();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Clears every pending button without acting on it. It saves only when asked and something
        /// changed; the inactive path in ProcessValreZaDebugMode passes false.
        /// </summary>
        private static void ResetPendingGooDebugToggleButtons(bool save)
        {
            bool changed = false;
            if (ToggleNoPlacementCost != null && ToggleNoPlacementCost.Value)
            {
                ToggleNoPlacementCost.Value = false;
                changed = true;
            }

            if (ToggleDebugFly != null && ToggleDebugFly.Value)
            {
                ToggleDebugFly.Value = false;
                changed = true;
            }

            if (ToggleGhostMode != null && ToggleGhostMode.Value)
            {
                ToggleGhostMode.Value = false;
                changed = true;
            }

            if (DebugModeHeal != null && DebugModeHeal.Value)
            {
                DebugModeHeal.Value = false;
                changed = true;
            }

            if (DebugModeAddRested != null && DebugModeAddRested.Value)
            {
                DebugModeAddRested.Value = false;
                changed = true;
            }

            if (DebugModeKillAllCreatures != null && DebugModeKillAllCreatures.Value)
            {
                DebugModeKillAllCreatures.Value = false;
                changed = true;
            }

            if (DebugModeRemoveLoots != null && DebugModeRemoveLoots.Value)
            {
                DebugModeRemoveLoots.Value = false;
                changed = true;
            }

            if (changed && save)
            {
                try
                {
                    Instance.Config.Save();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Allowed when the cheat fest is active, when the EnableDebugFlyToggle entry does not
        /// exist, or when it is set to true.
        /// </summary>
        private static bool IsDebugFlyToggleAllowed()
        {
            return IsCheatFestActive() || EnableDebugFlyToggle == null || EnableDebugFlyToggle.Value;
        }
    }
}
