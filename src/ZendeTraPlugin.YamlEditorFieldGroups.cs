/*
 * Builds the field groups that the YAML profile editor shows for one weapon, and runs the console
 * command that opens a weapon's profile either there or in an external text editor.
 * BuildYamlEditorGroups puts together a fixed profile group, two damage-type groups, one group per
 * applicable config section and reflected native groups from the item's shared data and attacks.
 * Each field carries the value it inherits when the YAML leaves it null. For native fields, a
 * recorded original value is preferred over the live field. The command resolves a prefab name,
 * finds its profile file and then either launches the external editor or opens the config menu's
 * editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private readonly Harmony _harmony = new Harmony("goo.valheim.melbetia");
        private bool _bindPrimary3ForCurrentCategory = true;
        /// <summary>
        /// Keys compare case-insensitively, so "Foo" and "foo" share one slot.
        /// </summary>
        private readonly Dictionary<string, string> _startupRawConfigValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by config entry reference, not by section or key text.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _startupInheritedConfigValues = new Dictionary<ConfigEntryBase, string>();
        private readonly List<string> _startupConfigInheritanceFailures = new List<string>();

        /// <summary>
        /// Groups come out in a fixed order: profile, physical damage, elemental damage, config
        /// sections in alphabetical order, then native shared, primary and secondary. A null item,
        /// or one without shared data, gives no detected category and no native groups.
        /// </summary>
        private static List<YamlEditorGroup> BuildYamlEditorGroups(WeaponProfileDefinition profile, ItemDrop.ItemData item)
        {
            var groups = new List<YamlEditorGroup>();
            // Classification ignores the profile so that the Auto text shows what the weapon would
            // be without any override.
            WeaponCategory? detectedCategory = item?.m_shared == null
                ? default(WeaponCategory?)
                : ClassifyWeaponIgnoringProfile(item);

            var profileGroup = new YamlEditorGroup { Id = "profile", Title = "Profile", Kind = YamlEditorGroupKind.Profile };
            profileGroup.Fields.Add(new YamlEditorField
            {
                Path = new[] { "enabled" },
                Label = "Enabled",
                LocalizedLabel = true,
                Type = typeof(bool),
                Inherited = true,
                InheritedText = "On",
                Help = "Off keeps this file but makes GCO skip the profile. Inherit (null) means On."
            });
            // The YAML key doubles as the label and is not marked for localization.
            profileGroup.Fields.Add(new YamlEditorField
            {
                Path = new[] { IgnoreWeaponYamlKey },
                Label = IgnoreWeaponYamlKey,
                Type = typeof(bool),
                Inherited = false,
                InheritedText = "Off",
                Help = "On: GCO leaves this weapon exactly as Valheim and other mods make it and skips every other value in this file (needs Enabled and Use YAML profiles). Inherit (null) means Off."
            });
            // The inherited value is the detected category. For example, detection of Axes shows
            // "Auto: Axes", and with no item it shows just "Auto".
            profileGroup.Fields.Add(new YamlEditorField
            {
                Path = new[] { "categoryOverride" },
                Label = "Category override",
                LocalizedLabel = true,
                Type = typeof(WeaponCategory),
                Choices = YamlEditorCategories,
                Inherited = detectedCategory,
                InheritedText = detectedCategory.HasValue ? "Auto: " + detectedCategory.Value : "Auto",
                InheritKind = YamlEditorInherit.Auto,
                Help = "The GCO weapon category whose settings this weapon uses; it also decides which GCO sections are listed below. Inherit (null) uses the detected category. Dual wielding belongs to the one-handed category: use its 'Dual Wielding - ...' sections."
            });
            groups.Add(profileGroup);
            groups.Add(BuildPhysicalDamageTypeEditorGroup());
            groups.Add(BuildElementalDamageTypeEditorGroup());

            // Only the prefab name and category override are copied, so the applicability filter
            // reacts to the profile's override but to none of its other values.
            var context = new WeaponProfileDefinition { PrefabName = profile.PrefabName, CategoryOverride = profile.CategoryOverride };
            // Distinct lists an entry once even if several dictionary keys point to it. Only
            // string, bool, int, float and enum settings that are not runnable commands pass the
            // filter. Sorting by section and then key before GroupBy keeps that order inside and
            // across groups. A null section falls into the empty-string group.
            var sections = GcoConfigSyncEntries.Values
                .Distinct()
                .Where(entry => IsYamlEditorGcoType(entry.SettingType) && !IsRunnableCommandEntry(entry) && IsWeaponProfileGcoEntryApplicable(context, entry))
                .OrderBy(entry => entry.Definition.Section, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.Definition.Key, StringComparer.OrdinalIgnoreCase)
                .GroupBy(entry => entry.Definition.Section ?? string.Empty);

            foreach (IGrouping<string, ConfigEntryBase> section in sections)
            {
                // The first entry's layout stands for the whole section. Weapons-tab sections are
                // placed by page and heading, and all others by tab title and group.
                GcoLayoutPlacement layout = GetConfigLayout(section.First());
                string[] placeParts = layout.Tab == GcoLayoutTab.Weapons
                    ? new[] { layout.Page, layout.Heading }
                    : new[] { layout.TabTitle, layout.Group };
                // Empty parts are dropped so the joined title has no stray separators. For
                // example, { "Melee", "" } becomes "Melee".
                placeParts = placeParts.Where(part => part.Length > 0).ToArray();

                var gcoGroup = new YamlEditorGroup
                {
                    Id = "gco\n" + section.Key,
                    Title = "GCO: " + section.Key + " (" + string.Join(" › ", placeParts) + ")",
                    Kind = YamlEditorGroupKind.Gco,
                    TitleArg = section.Key,
                    PlaceParts = placeParts,
                    GlobalPlace = layout.Tab != GcoLayoutTab.Weapons
                };

                foreach (ConfigEntryBase entry in section)
                {
                    // This value is what the field inherits when the YAML leaves it null.
                    object settingValue = GetRawLocalConfigValue(entry);
                    string help = entry.Description?.Description ?? string.Empty;
                    // The marker prefix is removed from the help text, using an ordinal
                    // comparison, before display.
                    if (help.StartsWith(SdwConfigMarker, StringComparison.Ordinal))
                    {
                        help = help.Substring(SdwConfigMarker.Length);
                    }

                    gcoGroup.Fields.Add(new YamlEditorField
                    {
                        Path = new[] { "gco", section.Key, entry.Definition.Key },
                        Label = entry.Definition.Key,
                        Type = entry.SettingType,
                        Choices = ConfigMenuView.GetChoices(entry),
                        Inherited = settingValue,
                        InheritedText = FormatYamlEditorDisplay(settingValue) + " (GCO setting)",
                        InheritKind = YamlEditorInherit.Setting,
                        Entry = entry,
                        Help = help
                    });
                }

                groups.Add(gcoGroup);
            }

            // Title 2 or title 3 is chosen depending on whether the item has a secondary attack.
            if (item?.m_shared != null)
            {
                AddYamlEditorNativeGroup(groups, "shared", YamlEditorNativeTitles[0], item.m_shared);
                AddYamlEditorNativeGroup(groups, "primary", YamlEditorNativeTitles[1], item.m_shared.m_attack);
                AddYamlEditorNativeGroup(groups, "secondary", item.HaveSecondaryAttack() ? YamlEditorNativeTitles[2] : YamlEditorNativeTitles[3], item.m_shared.m_secondaryAttack);
            }

            return groups;
        }

        private static bool IsYamlEditorGcoType(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;
        }

        /// <summary>
        /// Reads the target's public instance fields in case-insensitive name order. The nested
        /// attack fields are skipped because they get their own groups, and status-effect chance
        /// fields are skipped too. DamageTypes is expanded into one float field per component, and
        /// other fields are added only if their type is supported. A null target, or one with no
        /// usable fields, adds no group.
        /// </summary>
        private static void AddYamlEditorNativeGroup(List<YamlEditorGroup> groups, string key, string title, object target)
        {
            if (target == null)
            {
                return;
            }

            var group = new YamlEditorGroup { Id = "native\n" + key, Title = "Native: " + title, Kind = YamlEditorGroupKind.Native, TitleArg = title };
            // Every field in the group shares this help text, looked up by title with the default
            // language value.
            string help = NativeHelp.In(default(GcoUiLanguage), title);
            Type targetType = target.GetType();

            foreach (FieldInfo field in targetType.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (field.Name == "m_attack" || field.Name == "m_secondaryAttack" || IsNativeStatusEffectChanceField(targetType, field.Name))
                {
                    continue;
                }

                // The baseline is read once per field. For DamageTypes it is a boxed copy whose
                // float components are read one by one, and a null baseline makes every component
                // null.
                object baseline = GetYamlEditorNativeBaseline(target, field);
                if (field.FieldType == typeof(HitData.DamageTypes))
                {
                    var damageFields = typeof(HitData.DamageTypes).GetFields(BindingFlags.Instance | BindingFlags.Public)
                        .Where(f => f.FieldType == typeof(float))
                        .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);
                    foreach (FieldInfo damageField in damageFields)
                    {
                        group.Fields.Add(YamlEditorNativeField(
                            new[] { "native", key, field.Name, damageField.Name },
                            field.Name + "." + damageField.Name,
                            typeof(float),
                            baseline != null ? damageField.GetValue(baseline) : null,
                            help));
                    }
                    continue;
                }

                if (IsSupportedNativeProfileFieldType(field.FieldType))
                {
                    group.Fields.Add(YamlEditorNativeField(new[] { "native", key, field.Name }, field.Name, field.FieldType, baseline, help));
                }
            }

            if (group.Fields.Count > 0)
            {
                groups.Add(group);
            }
        }

        /// <summary>
        /// Only enums without [Flags] get a choice list, so combined flag values are not restricted
        /// to single members. Distinct merges enum names that share a numeric value, because boxed
        /// enums compare by value.
        /// </summary>
        private static YamlEditorField YamlEditorNativeField(string[] path, string label, Type type, object value, string help)
        {
            return new YamlEditorField
            {
                Path = path,
                Label = label,
                Type = type,
                Inherited = value,
                InheritedText = FormatYamlEditorDisplay(value) + " (prefab)",
                InheritKind = YamlEditorInherit.Prefab,
                Help = help,
                Choices = type.IsEnum && type.GetCustomAttributes(typeof(FlagsAttribute), false).Length == 0
                    ? Enum.GetValues(type).Cast<object>().Distinct().ToArray()
                    : null
            };
        }

        /// <summary>
        /// When an override state exists for this target and field, its OriginalValue is returned,
        /// so a field already changed by a profile still shows its prefab value. Any exception
        /// while reading gives null.
        /// </summary>
        private static object GetYamlEditorNativeBaseline(object target, FieldInfo field)
        {
            try
            {
                return WeaponProfileNativeOverrideStates.TryGetValue(new NativeFieldKey(target, field), out NativeFieldOverrideState state)
                    ? state.OriginalValue
                    : field.GetValue(target);
            }
            catch
            {
                return null;
            }
        }

        private static void WeaponProfileEditCommand(Terminal.ConsoleEventArgs args)
        {
            // Skip(1) drops the command name, and blank words are removed. Accepted forms are no
            // words, one word other than "external", or a word followed by "external". For
            // example, "gco_yaml_edit Sword external" gives ["Sword", "external"].
            List<string> words = args.Args.Skip(1).Select(word => word.Trim()).Where(word => word.Length > 0).ToList();
            bool external = words.Count == 2 && words[1].Equals("external", StringComparison.OrdinalIgnoreCase);
            if (words.Count > 2
                || (words.Count == 2 && !external)
                || (words.Count == 1 && words[0].Equals("external", StringComparison.OrdinalIgnoreCase)))
            {
                args.Context.AddString("Usage: gco_yaml_edit [held|PrefabName] [external]. 'external' opens the weapon's profile in your system's text editor instead of the GCO menu.");
                return;
            }

            string filePath = null;
            if (words.Count > 0)
            {
                string weaponArg = words[0];
                string prefabName = weaponArg;
                // If resolution fails for anything other than "held", the raw argument is used as
                // the prefab name. Only a failed "held" stops the command with the resolver's
                // error.
                if (TryResolveProfileCommandPrefab(weaponArg, out GameObject prefab, out ItemDrop.ItemData _, out string resolveError) && prefab != null)
                {
                    prefabName = prefab.name;
                }
                else if (weaponArg.Equals("held", StringComparison.OrdinalIgnoreCase))
                {
                    args.Context.AddString("Could not resolve weapon: " + resolveError);
                    return;
                }

                filePath = PickYamlProfileFile(prefabName, FindYamlProfileFiles(prefabName), null);
                if (filePath == null)
                {
                    args.Context.AddString(prefabName + " has no YAML profile file yet. Create one with gco_yaml_generate " + weaponArg
                        + (external ? ", then run gco_yaml_edit " + weaponArg + " external." : ", then edit it."));
                    return;
                }

                if (external)
                {
                    string message = TryOpenYamlProfileExternally(filePath, out string openError, GcoUiLanguage.English)
                        ? string.Join(" ", new[] { ExternalYamlOpenedText(filePath, GcoUiLanguage.English) }.Concat(YamlEditorNotices(null, GcoUiLanguage.English)))
                        : ExternalYamlFailedText(filePath, openError, GcoUiLanguage.English);
                    // The warning is added when the menu's draft of this same file has unsaved
                    // changes, since the external edit and the draft would then differ.
                    YamlProfileDraft draft = YamlEditorDraft;
                    if (draft != null && draft.Dirty && SameYamlPath(draft.FilePath, filePath))
                    {
                        message = message + " " + draft.FileName + " has unsaved changes in the GCO menu's YAML editor; Save or Revert them there first.";
                    }
                    args.Context.AddString(message);
                    return;
                }
            }

            // With no words, filePath stays null and the editor opens without choosing a file. A
            // false result means the menu cannot open in the current state.
            if (!OpenConfigMenuYamlEditor(filePath))
            {
                args.Context.AddString("The GCO config menu opens from the main menu, from Valheim's Esc menu, or in game when no other window is open.");
                return;
            }

            args.Context.AddString((filePath != null ? "Opened " + Path.GetFileName(filePath) + " in" : "Opened") + " the GCO menu's YAML editor. Close the console to use it.");
        }

        /// <summary>
        /// Completion offers "held" plus every listed profile file name without its extension.
        /// </summary>
        private static List<string> GetYamlEditCommandOptions()
        {
            return new[] { "held" }
                .Concat(ListYamlProfileFiles().Select(file => Path.GetFileNameWithoutExtension(file)))
                .ToList();
        }
    }
}
