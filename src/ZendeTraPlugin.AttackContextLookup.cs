/*
 * Gathers shared helpers for the plugin. Debug logging is gated by config channels and throttled
 * per event key. Other helpers tear down per-character state tables, resolve the character and
 * weapon behind an attack hook, read and write stamina with network ownership in mind, and access
 * fields through reflection. Debug output passes through IsDebugLogChannelEnabled and then
 * TryBeginDebugLog, whose throttle dictionary and insertion queue are shared static state that
 * ClearDebugLogThrottle clears together. Attack lookups first reject weapon-level template
 * attacks, then try hook arguments, stored owner data and reflected fields, and hand what they
 * find to SetAttackOwner and SetAttackWeapon. Most reflection helpers swallow failures and return
 * null or do nothing.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin
    {
        /// <summary>
        /// The YAMLConfigs channel has its own switch, which works even with the master
        /// DebugLogging toggle off. Every other channel needs DebugLogging; verbose mode then opens
        /// all channels, and otherwise the per-channel config entry decides. A missing config entry
        /// counts as off, because the null-conditional result is compared with true.
        /// </summary>
        private static bool IsDebugLogChannelEnabled(string channel)
        {
            if (channel == "YAMLConfigs" &&
                DebugYamlConfigs?.Value == true)
            {
                return true;
            }
            if (DebugLogging?.Value != true)
            {
                return false;
            }
            if (VerboseDebugLogging?.Value == true)
            {
                return true;
            }
            return DebugLogChannels.TryGetValue(
                       channel,
                       out var entry) &&
                   entry.Value;
        }

        /// <summary>
        /// Only an enabled channel reaches the throttle, so disabled channels never add throttle
        /// records. The key combines both parts, e.g. channel Parry and event hit give
        /// channel:Parry:hit, so the same event on different channels is throttled separately.
        /// </summary>
        private static bool ShouldLogDebug(
            string channel,
            string eventKey,
            float intervalSeconds = 0.5f)
        {
            return IsDebugLogChannelEnabled(channel) &&
                   TryBeginDebugLog(
                       "channel:" + channel + ":" + eventKey,
                       intervalSeconds);
        }

        private static void WriteDebugEvent(
            string channel,
            string message)
        {
            // Logging failures are swallowed so a diagnostic line can never break the calling game
            // code.
            try
            {
                Log.LogInfo("[GCO " + channel + "] " + message);
            }
            catch
            {
                // Diagnostics are never authoritative.
            }
        }

        /// <summary>
        /// Rate-limits one key: returns true and books the next allowed time, or false while
        /// Time.time is still before that time. A null or empty key is always allowed and never
        /// recorded.
        /// </summary>
        private static bool TryBeginDebugLog(
            string key,
            float intervalSeconds)
        {
            if (string.IsNullOrEmpty(key))
            {
                return true;
            }

            // Caps the number of tracked keys; the queue keeps keys in first-seen order so the
            // oldest can be evicted.
            const int maximumLogRecords = 4096;
            float now = Time.time;
            bool existed = DebugLogThrottle.TryGetValue(
                key,
                out float nextAllowed);
            if (existed && now < nextAllowed)
            {
                return false;
            }
            // Only a new key enters the queue, so in this code each tracked key is queued once and
            // the queue and dictionary hold the same keys. A refreshed key keeps its original
            // queue position.
            if (!existed)
            {
                // At the cap, the oldest first-seen key is dropped before the new one is added,
                // e.g. the 4097th distinct key evicts the first.
                if (DebugLogThrottle.Count >= maximumLogRecords)
                {
                    DebugLogThrottle.Remove(
                        DebugLogThrottleOrder.Dequeue());
                }
                DebugLogThrottleOrder.Enqueue(key);
            }
            // Intervals below half a second are raised to 0.5, e.g. 0.1 gives now + 0.5 and 2
            // gives now + 2.
            DebugLogThrottle[key] = now + Mathf.Max(
                0.5f,
                intervalSeconds);
            return true;
        }

        private static void ClearDebugLogThrottle()
        {
            DebugLogThrottle.Clear();
            DebugLogThrottleOrder.Clear();
        }

        /// <summary>
        /// Tells every registered state table to drop its data for one character. Each table runs
        /// in its own try block, so a failing table is logged and the rest still run.
        /// </summary>
        private static void ForgetCharacter(
            Character character,
            StateReset reset)
        {
            // The object cast compares the reference itself and bypasses any overloaded equality
            // operator, so only a true null returns early.
            if ((object)character == null)
            {
                return;
            }
            var tables = CharacterStateTables.All;
            for (int index = 0;
                index < tables.Count;
                index++)
            {
                try
                {
                    tables[index].Forget(character, reset);
                }
                catch (Exception ex)
                {
                    LogCharacterStateReleaseFailure(reset, ex);
                }
            }
        }

        /// <summary>
        /// Uses the same per-table isolation as ForgetCharacter, but resets whole tables for the
        /// given reset kind instead of one character.
        /// </summary>
        private static void ResetCharacterStates(StateReset reset)
        {
            var tables = CharacterStateTables.All;
            for (int index = 0;
                index < tables.Count;
                index++)
            {
                try
                {
                    tables[index].Reset(reset);
                }
                catch (Exception ex)
                {
                    LogCharacterStateReleaseFailure(reset, ex);
                }
            }
        }

        /// <summary>
        /// Reports a table failure with the reset kind, the exception type name and the message;
        /// the outer catch keeps the logging itself from throwing.
        /// </summary>
        private static void LogCharacterStateReleaseFailure(
            StateReset reset,
            Exception ex)
        {
            try
            {
                Log.LogWarning(
                    string.Format(
                        "GCO could not release a character state " +
                        "({0}): {1}: {2}",
                        reset,
                        ex.GetType().Name,
                        ex.Message));
            }
            catch
            {
                // State cleanup must never throw during teardown.
            }
        }

        /// <summary>
        /// A null character or a throwing IsDead call both read as not dead, so callers treat an
        /// unavailable character as alive instead of failing.
        /// </summary>
        private static bool IsCharacterDead(Character character)
        {
            if (character == null)
            {
                return false;
            }
            try
            {
                return character.IsDead();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves owner and weapon for a concrete Attack. Attacks that are the weapon's own
        /// m_attack or m_secondaryAttack objects are refused, so nothing is attached to a template
        /// that every use of that weapon shares.
        /// </summary>
        private static bool TryGetAttackContext(
            Attack attack,
            out Character character,
            out ItemDrop.ItemData weapon)
        {
            if (IsSharedAttackTemplate(attack))
            {
                character = null;
                weapon = null;
                return false;
            }
            return TryGetAttackHitOwner(
                attack,
                out character,
                out weapon);
        }

        /// <summary>
        /// Unlike TryGetAttackContext, this skips the template check. It succeeds whenever the
        /// attack has a non-null character reference, and the weapon may still come back null.
        /// </summary>
        private static bool TryGetAttackHitOwner(
            Attack attack,
            out Character character,
            out ItemDrop.ItemData weapon)
        {
            character = null;
            weapon = null;
            if (attack == null)
            {
                return false;
            }

            var liveOwner = AttackCharacterRef(attack);
            if (liveOwner == null)
            {
                return false;
            }
            character = liveOwner;
            weapon = AttackWeaponRef(attack);
            return true;
        }

        /// <summary>
        /// True when the attack is the very object stored on the weapon's shared data as primary or
        /// secondary attack. Reference equality is used, so a separate Attack with the same
        /// settings does not match. No weapon or no shared data gives false.
        /// </summary>
        private static bool IsSharedAttackTemplate(Attack attack)
        {
            if (attack == null)
            {
                return false;
            }
            var shared = AttackWeaponRef(attack)?.m_shared;
            return shared != null &&
                (object.ReferenceEquals(attack, shared.m_attack) ||
                    object.ReferenceEquals(
                        attack,
                        shared.m_secondaryAttack));
        }

        /// <summary>
        /// Resolves the owner for a generic patched method: instance is the patched object and args
        /// its arguments, which must not be null. The character is searched in this order: first
        /// Character argument, TryGetAttackOwner, fields m_character, m_owner, m_player and
        /// m_humanoid, then any Character field. The weapon follows the same pattern and ends with
        /// the character's current weapon.
        /// </summary>
        private static bool TryGetAttackContext(
            object instance,
            object[] args,
            out Character character,
            out ItemDrop.ItemData weapon)
        {
            if (instance is Attack attack &&
                IsSharedAttackTemplate(attack))
            {
                character = null;
                weapon = null;
                return false;
            }

            // With no arguments and an IsSdwOffhandAttack instance, only the Attack overload is
            // used, and the argument and field search below is skipped.
            if (args.Length == 0 &&
                instance is Attack sdwAttack &&
                IsSdwOffhandAttack(sdwAttack))
            {
                return TryGetAttackContext(
                    sdwAttack,
                    out character,
                    out weapon);
            }

            Character foundCharacter = null;
            weapon = null;
            // Only the first Character and the first ItemData among the arguments are kept; later
            // ones of the same type are ignored.
            foreach (var arg in args)
            {
                if (arg is Character c && (object)foundCharacter == null)
                {
                    foundCharacter = c;
                }

                if (arg is ItemDrop.ItemData iw && weapon == null)
                {
                    weapon = iw;
                }
            }

            if (foundCharacter == null &&
                instance != null &&
                TryGetAttackOwner(instance, out var owned))
            {
                foundCharacter = owned;
            }

            if (weapon == null &&
                instance != null &&
                TryGetAttackWeapon(instance, out var ownedWeapon))
            {
                weapon = ownedWeapon;
            }

            if ((object)foundCharacter == null)
            {
                foundCharacter =
                    GetFieldValue<Character>(instance, "m_character") ??
                    GetFieldValue<Character>(instance, "m_owner") ??
                    GetFieldValue<Character>(instance, "m_player") ??
                    GetFieldValue<Character>(instance, "m_humanoid") ??
                    FindFirstFieldValue<Character>(instance);
            }

            // GetCurrentWeapon runs last and may receive a null character when no character was
            // found.
            if (weapon == null)
            {
                weapon =
                    GetFieldValue<ItemDrop.ItemData>(
                        instance,
                        "m_weapon") ??
                    GetFieldValue<ItemDrop.ItemData>(
                        instance,
                        "m_currentWeapon") ??
                    FindFirstFieldValue<ItemDrop.ItemData>(instance) ??
                    GetCurrentWeapon(foundCharacter);
            }

            // On failure the weapon out value keeps whatever was found, so callers should check
            // the return value before using it.
            if (foundCharacter == null)
            {
                character = null;
                return false;
            }

            character = foundCharacter;
            // A found character, and a weapon when one is present, are passed to SetAttackOwner
            // and SetAttackWeapon on the instance.
            if (instance != null)
            {
                SetAttackOwner(instance, character);
                if (weapon != null)
                {
                    SetAttackWeapon(instance, weapon);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the configured floor but never above zero: a setting of 5 gives 0 and -20 gives
        /// -20. With no config entry the floor is 0.
        /// </summary>
        private static float GetNegativeStaminaFloor()
        {
            if (NegativeStaminaFloor == null)
            {
                return 0f;
            }

            return Mathf.Min(0f, NegativeStaminaFloor.Value);
        }

        /// <summary>
        /// Free actions (cost zero or less) need positive stamina. Paid actions also need positive
        /// stamina; legacy mode then allows any cost. The default mode, also used for unknown
        /// values, allows the action only if paying the cost keeps stamina at or above the floor.
        /// Example with stamina 10 and floor -20: cost 25 leaves -15 and is allowed, cost 35 leaves
        /// -25 and is refused.
        /// </summary>
        private static bool IsNegativeStaminaActionAllowed(
            float currentStamina,
            float cost,
            float floor,
            NegativeStaminaActionGateMode mode)
        {
            if (cost <= 0f)
            {
                return currentStamina > 0f;
            }

            if (currentStamina <= 0f)
            {
                return false;
            }

            switch (mode)
            {
                case NegativeStaminaActionGateMode.PositiveOnlyLegacy:
                    return true;

                case
                    NegativeStaminaActionGateMode
                        .RequireCostWithinFloor:
                default:
                    return currentStamina - cost >= floor;
            }
        }

        /// <summary>
        /// For a player whose network object another peer owns, the synced ZDO value is read, with
        /// max stamina as the default when none is stored. The local field is used for the owner,
        /// for an invalid or missing view, and after any exception.
        /// </summary>
        private static float GetPlayerStamina(Player player)
        {
            try
            {
                var nv = CharacterNViewRef(player);
                if (nv != null &&
                    nv.IsValid() &&
                    !nv.IsOwner())
                {
                    return nv.GetZDO().GetFloat(
                        ZDOVars.s_stamina,
                        PlayerMaxStaminaRef(player));
                }
            }
            catch
            {
                // Falls back to the local stamina value below.
            }

            return PlayerStaminaRef(player);
        }

        /// <summary>
        /// Writes the local field first so it changes even if the network write fails; the ZDO is
        /// written only on the owning peer.
        /// </summary>
        private static void SetPlayerStamina(
            Player player,
            float value)
        {
            PlayerStaminaRef(player) = value;

            try
            {
                var nv = CharacterNViewRef(player);
                if (nv != null &&
                    nv.IsValid() &&
                    nv.IsOwner())
                {
                    nv.GetZDO().Set(
                        ZDOVars.s_stamina,
                        value);
                }
            }
            catch
            {
                // Local vanilla stamina is still updated above.
            }
        }

        /// <summary>
        /// Sets a field found through GetCachedField and skips readonly and const fields. A null
        /// instance, a missing field or a failed SetValue (for example a value of the wrong type)
        /// leaves the object unchanged without error.
        /// </summary>
        private static void SetFieldValueRaw(
            object instance,
            string fieldName,
            object value)
        {
            if (instance == null)
            {
                return;
            }

            var f = GetCachedField(instance.GetType(), fieldName);
            if (f == null || f.IsInitOnly || f.IsLiteral)
            {
                return;
            }

            try
            {
                f.SetValue(instance, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Succeeds only with a non-null SEMan whose character reference is set.
        /// </summary>
        private static bool TryGetSEManCharacter(
            SEMan seMan,
            out Character character)
        {
            var owner = seMan != null
                ? SEManCharacterRef(seMan)
                : null;
            if (owner == null)
            {
                character = null;
                return false;
            }
            character = owner;
            return true;
        }

        /// <summary>
        /// Walks from the type up through its base types with DeclaredOnly, checking each level's
        /// own fields, so private fields declared on a base class are found too. Static and
        /// instance fields both match, and the most derived declaration wins.
        /// </summary>
        private static FieldInfo FindFieldSilent(
            Type type,
            string fieldName)
        {
            for (Type current = type;
                current != null;
                current = current.BaseType)
            {
                try
                {
                    FieldInfo f =
                        current.GetField(
                            fieldName,
                            BindingFlags.Instance |
                                BindingFlags.Static |
                                BindingFlags.Public |
                                BindingFlags.NonPublic |
                                BindingFlags.DeclaredOnly);

                    if (f != null)
                    {
                        return f;
                    }
                }
                catch
                {
                    // Silent by design.
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null instance, an unknown field or a failing read, so null does not
        /// tell a missing field from a field that holds null.
        /// </summary>
        private static object GetFieldValueRaw(
            object instance,
            string fieldName)
        {
            if (instance == null)
            {
                return null;
            }

            FieldInfo f = GetCachedField(
                instance.GetType(),
                fieldName);
            if (f == null)
            {
                return null;
            }

            try
            {
                return f.GetValue(instance);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Typed read: a value that is not a T comes back as null, just like a missing field or a
        /// null instance.
        /// </summary>
        private static T GetFieldValue<T>(
            object instance,
            string fieldName)
            where T : class
        {
            if (instance == null)
            {
                return null;
            }

            var f = GetCachedField(instance.GetType(), fieldName);
            return f == null
                ? null
                : f.GetValue(instance) as T;
        }

        /// <summary>
        /// Fallback search for the first field whose declared type can hold a T and whose current
        /// value is non-null; null values fail the type pattern and are skipped. The result depends
        /// on the order GetFields returns fields in, and a failure on one field moves on to the
        /// next.
        /// </summary>
        private static T FindFirstFieldValue<T>(object instance)
            where T : class
        {
            if (instance == null)
            {
                return null;
            }

            try
            {
                FieldInfo[] fields =
                    instance.GetType().GetFields(
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.Instance);

                foreach (FieldInfo f in fields)
                {
                    if (!typeof(T).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }

                    try
                    {
                        if (f.GetValue(instance) is T value)
                        {
                            return value;
                        }
                    }
                    catch
                    {
                        // Defensive compatibility.
                    }
                }
            }
            catch
            {
                // GetFields is defensive.
            }

            return null;
        }

        /// <summary>
        /// A character that is not a Humanoid has no current attack here and yields null;
        /// GetCurrentAttackIsSecondary likewise yields false.
        /// </summary>
        private static Attack GetCurrentAttackInstance(
            Character character)
        {
            return character is Humanoid humanoid
                ? HumanoidCurrentAttackRef(humanoid)
                : null;
        }

        private static bool GetCurrentAttackIsSecondary(
            Character character)
        {
            return character is Humanoid humanoid &&
                HumanoidCurrentAttackIsSecondaryRef(humanoid);
        }
    }
}
