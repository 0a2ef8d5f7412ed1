/*
 * Installs Harmony hooks that scope game methods to weapon profiles, and parses a small
 * indentation-based YAML subset into WeaponProfileDefinition objects. TryParseFlatYaml turns the
 * text into a dictionary whose keys are path segments joined with char 31.
 * TryParseWeaponProfileYaml checks that dictionary and requires schema 5. It then sorts gco and
 * native keys into override dictionaries, and ParseAttackChain builds ordered steps for the
 * primary and secondary chains. The read helpers return their fallback when a key is missing, null
 * or unparsable. Hook installation counts attempts and successes and logs the ratio.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resets both counters first, so the summary log reports only the hooks tried in this
        /// call.
        /// </summary>
        private static void PatchWeaponProfileIntegration()
        {
            WeaponProfileHooksAttempted = 0;
            WeaponProfileHooksInstalled = 0;
            PatchProfileHook(typeof(ObjectDB), "Awake", Type.EmptyTypes, "ObjectDbAwakePrefix", "ObjectDbPostfix");
            PatchProfileHook(typeof(ObjectDB), "CopyOtherDB", new[] { typeof(ObjectDB) }, "ObjectDbCopyPrefix", "ObjectDbPostfix");
            // StartAttack is the only hook here that gets a prefix, a postfix and its own
            // finalizer.
            PatchProfileHook(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }, "StartAttackPrefix", "StartAttackPostfix", "StartAttackFinalizer");
            // Exact parameter arrays pick a single overload through AccessTools.Method. If the
            // game changes a signature, the lookup returns null and PatchProfileHook records a
            // missing target instead of patching.
            PatchProfileHook(typeof(Attack), "Start", new[] { typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation), typeof(CharacterAnimEvent), typeof(VisEquipment), typeof(ItemDrop.ItemData), typeof(Attack), typeof(float), typeof(float) }, "AttackStartPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Attack), "StartWithoutAnimation", new[] { typeof(Humanoid), typeof(Rigidbody), typeof(VisEquipment), typeof(ItemDrop.ItemData), typeof(float) }, "AttackStartPrefix", null, "ScopeFinalizer");
            // Each listed parameterless Attack method shares the same AttackPrefix and
            // ScopeFinalizer pair.
            foreach (string method in new[] { "OnAttackTrigger", "DoMeleeAttack", "DoAreaAttack", "DoNonAttack", "ProjectileAttackTriggered", "FireProjectileBurst", "Stop", "Abort", "GetAttackStamina", "GetAttackEitr", "GetAttackHealth" })
                PatchProfileHook(typeof(Attack), method, Type.EmptyTypes, "AttackPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Attack), "Update", new[] { typeof(float) }, "AttackUpdatePrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Attack), "UpdateAttach", new[] { typeof(float) }, "AttackPrefix", null, "ScopeFinalizer");
            // UseAmmo takes its ItemData by reference, so MakeByRefType is needed for the
            // signature to match.
            PatchProfileHook(typeof(Attack), "UseAmmo", new[] { typeof(ItemDrop.ItemData).MakeByRefType() }, "AttackPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Attack), "ModifyDamage", new[] { typeof(HitData), typeof(float) }, "AttackPrefix", null, "ScopeFinalizer");
            // These two chain checks get only a prefix, with no finalizer.
            PatchProfileHook(typeof(Attack), "CanStartChainAttack", Type.EmptyTypes, "CanStartChainPrefix");
            PatchProfileHook(typeof(Player), "HaveQueuedChain", Type.EmptyTypes, "HaveQueuedChainPrefix");
            PatchProfileHook(typeof(Character), "Damage", new[] { typeof(HitData) }, "DamagePrefix", null, "ScopeFinalizer");
            // Every listed hittable type is patched on its own Damage(HitData) method, each with
            // the same prefix and finalizer as Character.Damage.
            foreach (Type type in new[] { typeof(WearNTear), typeof(Destructible), typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(HitArea), typeof(Raven) })
                PatchProfileHook(type, "Damage", new[] { typeof(HitData) }, "DamagePrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Humanoid), "UpdateAttack", new[] { typeof(float) }, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Humanoid), "GetAttackDrawPercentage", Type.EmptyTypes, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Humanoid), "GetAttackSpeedFactorMovement", Type.EmptyTypes, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Humanoid), "GetAttackSpeedFactorRotation", Type.EmptyTypes, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Humanoid), "UpdateBlock", new[] { typeof(float) }, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Humanoid), "CheckRun", new[] { typeof(Vector3), typeof(float) }, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Character), "AddRootMotion", new[] { typeof(Vector3) }, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Character), "FreezeFrame", new[] { typeof(float) }, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Character), "UpdateRotation", new[] { typeof(float), typeof(float), typeof(bool) }, "CharacterPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(CharacterAnimEvent), "Speed", new[] { typeof(float) }, "AnimationEventPrefix", null, "ScopeFinalizer");
            // Each overload is a separate MethodInfo, so the parameterless, int and (int, float)
            // forms are patched in three passes.
            foreach (string method in new[] { "GetWeaponLoadingTime", "GetMaxDurability", "GetBaseBlockPower", "GetDeflectionForce", "GetArmor", "GetDamage" })
                PatchProfileHook(typeof(ItemDrop.ItemData), method, Type.EmptyTypes, "ItemPrefix", null, "ScopeFinalizer");
            foreach (string method in new[] { "GetMaxDurability", "GetBaseBlockPower", "GetDeflectionForce" })
                PatchProfileHook(typeof(ItemDrop.ItemData), method, new[] { typeof(int) }, "ItemPrefix", null, "ScopeFinalizer");
            foreach (string method in new[] { "GetArmor", "GetDamage" })
                PatchProfileHook(typeof(ItemDrop.ItemData), method, new[] { typeof(int), typeof(float) }, "ItemPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }, "TooltipPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }, "ProjectilePrefix", null, "ScopeFinalizer");
            // DoAOE takes two bools by reference, so both are given as by-ref types.
            PatchProfileHook(typeof(Projectile), "DoAOE", new[] { typeof(Vector3), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() }, "ProjectilePrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Aoe), "OnHit", new[] { typeof(Collider), typeof(Vector3) }, "AoePrefix", null, "ScopeFinalizer");
            // Projectile, Aoe and SpawnAbility all expose Setup with this same six-parameter
            // signature, so one loop covers all three.
            foreach (Type type in new[] { typeof(Projectile), typeof(Aoe), typeof(SpawnAbility) })
                PatchProfileHook(type, "Setup", new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) }, "SourceSetupPrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(Projectile), "SpawnOnHit", new[] { typeof(GameObject), typeof(Collider), typeof(Vector3) }, "ProjectilePrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(SpawnAbility), "SetupProjectile", new[] { typeof(Projectile), typeof(Vector3) }, "SourcePrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(SpawnAbility), "SetupAoe", new[] { typeof(Character), typeof(Vector3) }, "SourcePrefix", null, "ScopeFinalizer");
            PatchProfileHook(typeof(SpawnAbility), "Spawn", Type.EmptyTypes, "SourcePrefix", "SpawnPostfix", "ScopeFinalizer");
            // The ZNet hooks have only a postfix and no prefix or finalizer.
            PatchProfileHook(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) }, null, "ServerYamlCheckPostfix");
            PatchProfileHook(typeof(ZNet), "Save", new[] { typeof(bool), typeof(bool), typeof(bool) }, null, "ServerYamlCheckPostfix");
            Log.LogInfo($"[YAML] Installed {WeaponProfileHooksInstalled}/{WeaponProfileHooksAttempted} exact profile hooks.");
        }

        /// <summary>
        /// Counts the attempt before the lookup, so missing targets still lower the
        /// installed/attempted ratio. Patch methods are found by name on WeaponProfilePatches.
        /// Prefixes and postfixes use priority 800, which Harmony runs ahead of lower-priority
        /// patches. ObjectDB postfixes and all finalizers use 0, so they run after higher-priority
        /// ones. The installed count rises only when ApplyHarmonyPatch returns true.
        /// </summary>
        private static void PatchProfileHook(Type type, string name, Type[] parameters, string prefix = null, string postfix = null, string finalizer = null)
        {
            WeaponProfileHooksAttempted++;
            MethodInfo method = AccessTools.Method(type, name, parameters);
            if (method == null)
                RecordNativePatchFailure("YAML native target missing: " + type.FullName + "." + name, LogLevel.Error);
            else if (Instance.ApplyHarmonyPatch(method,
                prefix == null ? null : new HarmonyMethod(typeof(WeaponProfilePatches), prefix) { priority = 800 },
                postfix == null ? null : new HarmonyMethod(typeof(WeaponProfilePatches), postfix) { priority = type == typeof(ObjectDB) ? 0 : 800 },
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(WeaponProfilePatches), finalizer) { priority = 0 }))
                WeaponProfileHooksInstalled++;
        }

        /// <summary>
        /// Parses, checks and builds a profile. The profile is set only on full success, and on any
        /// failure error holds the reason. fallbackPrefab and the file name provide the prefab when
        /// the YAML lacks one. quiet suppresses the debug log line.
        /// </summary>
        private static bool TryParseWeaponProfileYaml(string yaml, string sourcePath, out WeaponProfileDefinition profile, out string error, string fallbackPrefab = null, bool quiet = false)
        {
            profile = null;
            error = string.Empty;
            FlatYamlDocument document;
            if (!TryParseFlatYaml(yaml, out document, out error) || !ValidateWeaponProfileDocument(document, out error))
                return false;

            // A missing schemaVersion reads as 5 and passes. A non-integer value also falls back
            // to 5, because ReadYamlInt returns its fallback on a failed parse.
            int schema = ReadYamlInt(document, FlatYamlDocument.Path(new[] { "schemaVersion" }), 5);
            if (schema != 5)
            {
                error = $"unsupported schemaVersion {schema}; expected {5}";
                return false;
            }
            // Precedence runs from the YAML prefab key, to fallbackPrefab, to the source file name
            // without its extension. For example, with no prefab key and no fallback,
            // "profiles/Sword.yml" gives "Sword". An explicit "prefab: null" is stored as null, so
            // it also falls through.
            string prefab = ReadYamlString(document, FlatYamlDocument.Path(new[] { "prefab" })) ?? fallbackPrefab ?? Path.GetFileNameWithoutExtension(sourcePath);
            if (string.IsNullOrWhiteSpace(prefab))
            {
                error = "prefab is empty";
                return false;
            }

            // RawYaml keeps the untouched input text, while PrefabName is trimmed.
            WeaponProfileDefinition definition = new WeaponProfileDefinition
            {
                PrefabName = prefab.Trim(),
                Enabled = ReadYamlBool(document, FlatYamlDocument.Path(new[] { "enabled" }), true),
                IgnoreWeapon = ReadYamlBool(document, FlatYamlDocument.Path(new[] { IgnoreWeaponYamlKey }), false),
                SourcePath = sourcePath,
                RawYaml = yaml
            };
            // An empty or absent categoryOverride leaves CategoryOverride unset rather than
            // failing.
            string category = ReadYamlString(document, FlatYamlDocument.Path(new[] { "categoryOverride" }));
            if (!string.IsNullOrWhiteSpace(category))
            {
                if (!TryParseWeaponCategoryProfileValue(category, out WeaponCategory parsed))
                {
                    error = "invalid categoryOverride: " + category;
                    return false;
                }
                // Dual-wield categories are rejected here even though the enum parse accepts them.
                // The error text directs such overrides to GCO sections.
                if (IsSmoothbrainDualWieldCategory(parsed))
                {
                    error = $"categoryOverride '{parsed}' is context-only. Keep the weapon's intrinsic category and place SDW-only overrides under the matching 'Dual Wielding - ...' GCO section instead.";
                    return false;
                }
                definition.CategoryOverride = parsed;
            }

            // Entries with a null value are skipped, so "key: null" creates no override. Only keys
            // with at least three segments whose first segment is gco or native are used here;
            // everything else is read elsewhere or ignored.
            foreach (KeyValuePair<string, string> entry in document.Values)
            {
                if (entry.Value == null)
                    continue;
                string[] parts = entry.Key.Split((char)31);
                if (parts.Length >= 3 && parts[0].Equals("gco", StringComparison.OrdinalIgnoreCase))
                {
                    // Segments after the section are rejoined with dots, so a nested key like gco
                    // → Sect → a → b becomes key "a.b". The section is resolved first because key
                    // renaming depends on the resolved section.
                    string section = NormalizeWeaponProfileGcoSection(parts[1], string.Join(".", parts.Skip(2)));
                    string key = NormalizeWeaponProfileGcoKey(section, string.Join(".", parts.Skip(2)));
                    definition.GcoOverrides[BuildConfigSyncPath(section, key)] = entry.Value;
                }
                else if (parts.Length >= 3 && parts[0].Equals("native", StringComparison.OrdinalIgnoreCase))
                {
                    Dictionary<string, string> target;
                    // Only shared, primary and secondary are recognised, case-insensitively. Any
                    // other second segment is dropped without an error.
                    switch (parts[1].ToLowerInvariant())
                    {
                        case "shared": target = definition.NativeSharedOverrides; break;
                        case "primary": target = definition.NativePrimaryOverrides; break;
                        case "secondary": target = definition.NativeSecondaryOverrides; break;
                        default: target = null; break;
                    }
                    if (target != null)
                        target[string.Join(".", parts.Skip(2))] = entry.Value;
                }
            }
            // Runs after every gco entry is collected, so it sees the complete dictionary.
            ExpandLegacyWeaponEffectOverrides(definition.GcoOverrides);

            // The secondary chain passes true so its new steps default to the Secondary template
            // attack.
            ParseAttackChain(document, definition.PrimaryChain, "primary", false);
            ParseAttackChain(document, definition.SecondaryChain, "secondary", true);
            // Both damage-type parsers write into the same error out parameter, which replaces the
            // empty value set earlier.
            if (!TryParsePhysicalDamageTypes(document, definition.PhysicalDamageTypes, out error) ||
                !TryParseElementalDamageTypes(document, definition.ElementalDamageTypes, out error))
                return false;
            profile = definition;
            if (!quiet && DebugYamlEnabled())
                Log.LogInfo($"[YAML] {$"Parsed profile source='{sourcePath}', prefab='{definition.PrefabName}', schema={schema}, enabled={definition.Enabled}."}");
            return true;
        }

        /// <summary>
        /// Scans every flat key for chains.&lt;chainName&gt;.steps.&lt;id&gt;.&lt;facet…&gt; and
        /// groups matches by step number. Steps are appended to chain.Steps without clearing it
        /// first.
        /// </summary>
        private static void ParseAttackChain(FlatYamlDocument doc, WeaponProfileAttackChain chain, string chainName, bool defaultSecondary)
        {
            chain.Enabled = ReadYamlBool(doc, FlatYamlDocument.Path(new[] { "chains", chainName, "enabled" }), false);
            // resetSeconds defaults to 0.8 and is clamped to at least 0.05, so a value of 0 or a
            // negative value becomes 0.05.
            chain.ResetSeconds = Mathf.Max(0.05f, ReadYamlFloat(doc, FlatYamlDocument.Path(new[] { "chains", chainName, "resetSeconds" }), 0.8f));
            Dictionary<int, WeaponProfileAttackStep> steps = new Dictionary<int, WeaponProfileAttackStep>();
            foreach (KeyValuePair<string, string> entry in doc.Values)
            {
                string[] parts = entry.Key.Split((char)31);
                // The step number is taken from only the digits in the id segment. For example,
                // "step2" gives 2 and "s1x0" gives 10. An id with no digits fails int.TryParse,
                // and step 0 is rejected, so both are skipped.
                if (parts.Length < 5 || !parts[0].Equals("chains", StringComparison.OrdinalIgnoreCase) ||
                    !parts[1].Equals(chainName, StringComparison.OrdinalIgnoreCase) ||
                    !parts[2].Equals("steps", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(new string(parts[3].Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int stepNumber) || stepNumber <= 0)
                    continue;
                // The step is created before the null-value checks, so a step whose only entries
                // are null still appears with default settings.
                if (!steps.TryGetValue(stepNumber, out WeaponProfileAttackStep step))
                {
                    step = new WeaponProfileAttackStep { Number = stepNumber, TemplateAttack = defaultSecondary ? ProfileTemplateAttackKind.Secondary : ProfileTemplateAttackKind.Primary };
                    steps[stepNumber] = step;
                }
                string facet = parts[4];
                // Five-segment keys are scalar facets. Unknown facet names, and templateAttack or
                // templateChainStep values that fail to parse, are ignored and leave the defaults
                // in place.
                if (parts.Length == 5)
                {
                    if (entry.Value == null)
                        continue;
                    if (facet.Equals("templatePrefab", StringComparison.OrdinalIgnoreCase))
                    {
                        step.TemplatePrefab = entry.Value;
                    }
                    else if (facet.Equals("templateAttack", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(entry.Value, true, out ProfileTemplateAttackKind kind))
                    {
                        step.TemplateAttack = kind;
                    }
                    else if (facet.Equals("templateChainStep", StringComparison.OrdinalIgnoreCase) && int.TryParse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int templateStep))
                    {
                        step.TemplateChainStep = templateStep;
                    }
                }
                else
                {
                    if (entry.Value == null)
                        continue;
                    // Native facet keys join everything after "native" with dots. A gco facet
                    // needs both a section and a key, which is why it requires at least seven
                    // segments.
                    if (facet.Equals("native", StringComparison.OrdinalIgnoreCase))
                        step.NativeAttackOverrides[string.Join(".", parts.Skip(5))] = entry.Value;
                    else if (facet.Equals("gco", StringComparison.OrdinalIgnoreCase) && parts.Length >= 7)
                    {
                        string section = NormalizeWeaponProfileGcoSection(parts[5], string.Join(".", parts.Skip(6)));
                        string key = NormalizeWeaponProfileGcoKey(section, string.Join(".", parts.Skip(6)));
                        step.GcoOverrides[BuildConfigSyncPath(section, key)] = entry.Value;
                    }
                }
            }
            // Sorting by step number allows gaps. For example, ids 1 and 3 produce a two-item list
            // in that order.
            foreach (WeaponProfileAttackStep step in steps.OrderBy(pair => pair.Key).Select(pair => pair.Value))
            {
                ExpandLegacyWeaponEffectOverrides(step.GcoOverrides);
                chain.Steps.Add(step);
            }
        }

        /// <summary>
        /// Accepts only nested mappings with scalar leaves and two-space indentation; there are no
        /// lists or flow syntax. stack holds the parent keys for the current depth. For example,
        /// "chains:", then "  primary:", then "    enabled: true" stores chains␟primary␟enabled =
        /// "true".
        /// </summary>
        private static bool TryParseFlatYaml(string yaml, out FlatYamlDocument doc, out string error)
        {
            doc = new FlatYamlDocument();
            error = string.Empty;
            List<string> stack = new List<string>();
            // Converts CRLF and lone CR line endings to LF, so files from any platform split the
            // same way.
            string[] lines = (yaml ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                int indent = 0;
                while (indent < line.Length && line[indent] == ' ') indent++;
                // Only a tab directly after the leading spaces is rejected. Tabs later in the line
                // pass through.
                if (indent < line.Length && line[indent] == '\t') { error = $"line {index + 1}: tabs are not supported; use two-space indentation"; return false; }
                // Comments are stripped before the blank check, so a comment-only line is skipped
                // at any indentation.
                string content = StripYamlComment(line.Substring(indent)).TrimEnd();
                if (string.IsNullOrWhiteSpace(content))
                    continue;
                if (indent % 2 != 0)
                {
                    error = $"line {index + 1}: indentation must use multiples of two spaces";
                    return false;
                }
                int colon = FindYamlColon(content);
                // A colon at position 0 means an empty key, so it is rejected together with a
                // missing colon.
                if (colon <= 0)
                {
                    error = $"line {index + 1}: expected 'key: value'";
                    return false;
                }
                // Popping to the current depth closes deeper mappings. A line indented more than
                // one level past its parent leaves the stack short and is rejected.
                int depth = indent / 2;
                while (stack.Count > depth) stack.RemoveAt(stack.Count - 1);
                if (stack.Count < depth)
                {
                    error = $"line {index + 1}: indentation skipped a mapping level";
                    return false;
                }
                string key = UnquoteYamlScalar(content.Substring(0, colon).Trim());
                string rawValue = content.Substring(colon + 1).Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    error = $"line {index + 1}: empty key";
                    return false;
                }
                // A key with no value becomes a parent for the following deeper lines and stores
                // nothing. A parent with no children therefore leaves no entry at all.
                if (string.IsNullOrWhiteSpace(rawValue))
                {
                    if (stack.Count == depth) stack.Add(key); else stack[depth] = key;
                    continue;
                }
                List<string> parts = new List<string>(stack) { key };
                // An explicit null is stored as a null value, which is different from a missing
                // key. Readers skip such entries or use their fallback.
                string value = IsYamlNull(rawValue) ? null : UnquoteYamlScalar(rawValue);
                string fullPath = string.Join(((char)31).ToString(), parts);
                // Duplicates are detected only on full leaf paths. A parent mapping that repeats
                // later merges without error as long as its leaves differ.
                if (doc.Values.ContainsKey(fullPath))
                {
                    error = $"line {index + 1}: duplicate key '{fullPath.Replace((char)31, '.')}'";
                    return false;
                }
                doc.Values[fullPath] = value;
            }
            return true;
        }

        /// <summary>
        /// Returns the first colon outside quotes, or -1. For example, "time: 12:30" splits at the
        /// first colon, giving key "time" and value "12:30". A double quote preceded by a backslash
        /// does not toggle the quoted state.
        /// </summary>
        private static int FindYamlColon(string content)
        {
            bool single = false, dbl = false;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '\'' && !dbl) single = !single;
                else if (c == '"' && !single && (i == 0 || content[i - 1] != '\\')) dbl = !dbl;
                else if (c == ':' && !single && !dbl) return i;
            }
            return -1;
        }

        /// <summary>
        /// Cuts at the first # outside quotes, whether or not a space comes before it. For example,
        /// "color: red#1" becomes "color: red".
        /// </summary>
        private static string StripYamlComment(string content)
        {
            bool single = false, dbl = false;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '\'' && !dbl) single = !single;
                else if (c == '"' && !single && (i == 0 || content[i - 1] != '\\')) dbl = !dbl;
                else if (c == '#' && !single && !dbl) return content.Substring(0, i);
            }
            return content;
        }

        /// <summary>
        /// Double-quoted text unescapes only \" and \\. Single-quoted text turns '' into '. Strings
        /// whose first and last quote characters differ are returned unchanged apart from trimming.
        /// </summary>
        private static string UnquoteYamlScalar(string value)
        {
            value = value.Trim();
            if (value.Length >= 2 && ((value[0] == '"' && value[value.Length - 1] == '"') || (value[0] == '\'' && value[value.Length - 1] == '\'')))
            {
                char quote = value[0];
                value = value.Substring(1, value.Length - 2);
                if (quote == '"') value = value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                else value = value.Replace("''", "'");
            }
            return value;
        }

        /// <summary>
        /// The comparison is case-insensitive and covers null and ~. A quoted "null" does not match
        /// here, so it stays the literal string.
        /// </summary>
        private static bool IsYamlNull(string value) => value.Trim().Equals("null", StringComparison.OrdinalIgnoreCase) || value.Trim() == "~";

        /// <summary>
        /// Remaps legacy placements. Movement-and-lunge keys move to the jump or running attack
        /// sections, the Player airtime key moves to the jump section, staggered-damage keys move
        /// to Execution, and backstab stacking moves to Flanking. All other cases go to
        /// GetOrganizedGlobalConfigSection.
        /// </summary>
        private static string NormalizeWeaponProfileGcoSection(string section, string key)
        {
            string normalized = NormalizeCommandKey(key);
            if (section.Equals("Attack movement and lunge", StringComparison.OrdinalIgnoreCase))
            {
                if (normalized == "globaljumpattacklungedistancemultiplier")
                    return JumpAttackSection;
                if (normalized == "globalrunningattacklungedistancemultiplier" ||
                    normalized == "disablerunningattacksonice" ||
                    normalized == "runningattackairbornegraceseconds")
                    return RunningAttackSection;
            }
            if (section.Equals("Player", StringComparison.OrdinalIgnoreCase) &&
                normalized == "airborneattackminimumairtimeseconds")
                return JumpAttackSection;
            if (section.Equals("Staggering", StringComparison.OrdinalIgnoreCase) &&
                (NormalizeCommandKey(key).Equals(NormalizeCommandKey("GlobalDamageToStaggeredEnemiesMultiplier"), StringComparison.OrdinalIgnoreCase) ||
                 NormalizeCommandKey(key).Equals(NormalizeCommandKey("StaggeredEnemyDamageStackableWithOtherBonuses"), StringComparison.OrdinalIgnoreCase)))
                return "Execution";
            if (section.Equals("Execution", StringComparison.OrdinalIgnoreCase) &&
                NormalizeCommandKey(key).Equals(NormalizeCommandKey("GlobalDamageToStaggeredEnemiesMultiplier"), StringComparison.OrdinalIgnoreCase))
                return "Execution";
            if (section.Equals("Execution", StringComparison.OrdinalIgnoreCase) &&
                NormalizeCommandKey(key).Equals(NormalizeCommandKey("StaggeredEnemyDamageStackableWithOtherBonuses"), StringComparison.OrdinalIgnoreCase))
                return "Execution";
            if (section.Equals("Backstab", StringComparison.OrdinalIgnoreCase) &&
                NormalizeCommandKey(key).Equals(NormalizeCommandKey("BackstabDamageStackableWithOtherBonuses"), StringComparison.OrdinalIgnoreCase))
                return "Flanking";
            return GetOrganizedGlobalConfigSection(section, key);
        }

        /// <summary>
        /// Renames a key only when its already-resolved section is the target section. For example,
        /// Staggering + GlobalDamageToStaggeredEnemiesMultiplier resolves to Execution, which gives
        /// the pretty form of GlobalExecutionDamageMultiplier. Other keys are returned unchanged.
        /// </summary>
        private static string NormalizeWeaponProfileGcoKey(string section, string key)
        {
            if (section.Equals(JumpAttackSection, StringComparison.OrdinalIgnoreCase) &&
                NormalizeCommandKey(key) == "airborneattackminimumairtimeseconds")
                return "Minimum Airborne Time After Jump Seconds";
            if (section.Equals("Execution", StringComparison.OrdinalIgnoreCase))
            {
                if (NormalizeCommandKey(key).Equals(NormalizeCommandKey("GlobalDamageToStaggeredEnemiesMultiplier"), StringComparison.OrdinalIgnoreCase))
                    return PrettyConfigKey("GlobalExecutionDamageMultiplier");
                if (NormalizeCommandKey(key).Equals(NormalizeCommandKey("StaggeredEnemyDamageStackableWithOtherBonuses"), StringComparison.OrdinalIgnoreCase))
                    return PrettyConfigKey("ExecutionDamageStackableWithOtherDamage");
            }
            if (section.Equals("Flanking", StringComparison.OrdinalIgnoreCase) &&
                NormalizeCommandKey(key).Equals(NormalizeCommandKey("BackstabDamageStackableWithOtherBonuses"), StringComparison.OrdinalIgnoreCase))
                return PrettyConfigKey("FlankDamageStackableWithOtherBonuses");
            return key;
        }

        /// <summary>
        /// Returns null both for a missing key and for an explicit YAML null.
        /// </summary>
        private static string ReadYamlString(FlatYamlDocument doc, string path) => doc.Values.TryGetValue(path, out string value) ? value : null;

        private static bool ReadYamlBool(FlatYamlDocument doc, string path, bool fallback)
        {
            // bool.TryParse accepts only true or false, ignoring case, so values like "yes" or "1"
            // fall back.
            return doc.Values.TryGetValue(path, out string value) && value != null && bool.TryParse(value, out bool parsed) ? parsed : fallback;
        }

        private static int ReadYamlInt(FlatYamlDocument doc, string path, int fallback)
        {
            return doc.Values.TryGetValue(path, out string value) && value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;
        }

        private static float ReadYamlFloat(FlatYamlDocument doc, string path, float fallback)
        {
            // With the invariant culture and AllowThousands, "1,000.5" parses as 1000.5.
            return doc.Values.TryGetValue(path, out string value) && value != null && float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float parsed) ? parsed : fallback;
        }

        /// <summary>
        /// The first attempt removes hyphens and spaces and parses the name ignoring case.
        /// IsDefined then rejects numeric strings that Enum.TryParse would otherwise accept. If
        /// that fails, the loop compares NormalizeCommandKey forms. A failed lookup returns false
        /// with category set to Other.
        /// </summary>
        private static bool TryParseWeaponCategoryProfileValue(string value, out WeaponCategory category)
        {
            if (Enum.TryParse(value.Replace("-", string.Empty).Replace(" ", string.Empty), true, out category) && Enum.IsDefined(typeof(WeaponCategory), category))
                return true;
            string key = NormalizeCommandKey(value);
            foreach (WeaponCategory candidate in (WeaponCategory[])Enum.GetValues(typeof(WeaponCategory)))
                if (NormalizeCommandKey(candidate.ToString()) == key)
                {
                    category = candidate;
                    return true;
                }
            category = WeaponCategory.Other;
            return false;
        }
    }
}
