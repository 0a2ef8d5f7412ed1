/*
 * Exercises the plug-in's administration features end to end, mostly by typing console commands
 * through Say and checking the reply text, the config entries behind the commands and game state
 * such as the player's base health. PluginHost.Start returns an object whose Config is the
 * plug-in's ConfigFile, and Host.Step advances frames so that changes reach the game.
 * ConfigSnapshot records every entry's serialized value and writes the changed ones back on
 * disposal, so one test's settings don't carry into the next. GameMenu fakes key presses through
 * ZInput's key sets and shuts every window it may have opened. The Fake classes give the
 * configuration manager hooks objects shaped like that manager's setting list and categories, so
 * the hooks can be called directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace ZendeTra.Tests
{
    /// <summary>The plug-in's administration jobs: the master switch, the config menu, rulesets, the console, storage,
    /// languages, Vanilla Viking, starting without the mods it works with, and another mod's sneak bonus.</summary>
    public class AdministrationTests
    {
        /// <summary>
        /// Joins the reply lines with a newline, so a multi-line reply compares as one string, as
        /// in the '(matched ...)' answer for a partial name.
        /// </summary>
        private static string Say(string line)
        {
            return string.Join("\n", PluginHost.Run(line));
        }

        /// <summary>
        /// FindObjectsByType without an inactive flag skips inactive objects, so this lists only
        /// the texts of active objects. A hidden menu adds nothing, which is how the tests tell
        /// whether the config menu is open.
        /// </summary>
        private static string[] MenuTexts()
        {
            return UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Select(text => text.text).ToArray();
        }

        /// <summary>
        /// The set command changes player.m_baseHP at once, while the master switch only shows
        /// after frames are stepped. The vanilla value is read first because disabling the mod must
        /// restore exactly that value.
        /// </summary>
        [Fact]
        public void MasterSwitchRestoresPlayerTweaksAndReappliesThem()
        {
            using (new ConfigSnapshot())
            {
                Player player = Host.Player;
                // The game's own base health (25), which GCO's default keeps.
                float vanilla = player.m_baseHP;
                Assert.Equal("Set BaseStats_BaseHealth = 77", Say("gco_set_Player BaseStats_BaseHealth 77"));
                Assert.Equal(77f, player.m_baseHP);

                Say("gco_set_General Mod_EnableMod false");
                Host.Step(2);
                Assert.Equal(vanilla, player.m_baseHP);

                Say("gco_set_General Mod_EnableMod true");
                Host.Step(2);
                Assert.Equal(77f, player.m_baseHP);
            }
        }

        /// <summary>
        /// gco_menu is a toggle: the second call closes the menu and the pause is gone with it. The
        /// tab names and both All presets are looked up among active texts only, so all of them
        /// must be on screen.
        /// </summary>
        [Fact]
        public void ConsoleMenuCommandOpensTheMenuWithItsTabsAndClosesIt()
        {
            using (new GameMenu())
            {
                Assert.Equal("Opened the GCO config menu. Close the console to use it.", Say("gco_menu"));
                Assert.True(Menu.IsVisible());
                // A single-player game pauses while it is open (Pause while open is on by default).
                Assert.True(Game.s_paused);
                string[] texts = MenuTexts();
                foreach (string tab in new[] { "General", "Weapons", "Shields & Armor", "Player", "Movement", "Attacks", "Damage",
                    "Stagger & Hyperarmor", "Blocking & Parry", "Enemies", "Target Lock-On", "Interface", "Debug", "Misc" })
                {
                    Assert.Contains(tab, texts);
                }
                Assert.Contains("Set to recommended (All)", texts);
                Assert.Contains("Set to vanilla (All)", texts);

                Assert.Equal("Closed the GCO config menu.", Say("gco_menu"));
                Assert.False(Menu.IsVisible());
                Assert.False(Game.s_paused);
            }
        }

        /// <summary>
        /// Walks the menu's key rules in one scene, so each step starts from the state the step
        /// before left: Esc on, Esc off, Esc on again, then Ctrl+F3 and F3 over the open Esc menu.
        /// </summary>
        [Fact]
        public void EscTogglesTheGameMenuAndTheConfigMenuKeyOpensOnlyWhereTheMenuMayOpen()
        {
            using (GameMenu menu = new GameMenu())
            {
                // Esc shows the game's menu and Esc hides it.
                menu.Press(KeyCode.Escape);
                Assert.True(menu.Root.activeSelf);
                menu.Press(KeyCode.Escape);
                Assert.False(menu.Root.activeSelf);
                Host.Step(3);
                menu.Press(KeyCode.Escape);
                Assert.True(menu.Root.activeSelf);

                // Ctrl+F3 stays Valheim's HUD toggle.
                menu.Press(KeyCode.F3, KeyCode.LeftControl);
                Assert.True(menu.Root.activeSelf);
                // Ctrl+F3 leaves the Esc menu up and opens no config menu; the vanilla preset
                // button would be among the active texts if it had.
                Assert.DoesNotContain("Set to vanilla (All)", MenuTexts());

                // F3 opens over the Esc menu, hides it while open and brings it back on closing.
                menu.Press(KeyCode.F3);
                Assert.False(menu.Root.activeSelf);
                Assert.True(Menu.IsVisible());
                menu.Press(KeyCode.F3);
                Assert.True(menu.Root.activeSelf);

                // In game, the Esc that closes the config menu does not also open the game's menu.
                menu.Press(KeyCode.Escape);
                menu.Press(KeyCode.F3);
                Host.Step(3);
                menu.Press(KeyCode.Escape);
                Assert.False(Menu.IsVisible());
                Host.Step(3);
                Assert.False(menu.Root.activeSelf);

                // With the inventory opened by Tab, the config menu is refused.
                menu.Press(KeyCode.Tab);
                menu.Press(KeyCode.F3);
                Assert.False(Menu.IsVisible());
                Assert.Equal("The GCO config menu opens from the main menu, from Valheim's Esc menu, or in game when no other window is open.",
                    Say("gco_menu"));
            }
        }

        /// <summary>
        /// Each change sits in a different scope: base health on the Player Base Stats page, run
        /// stamina cost on another Player page, and pause-while-open as a preference.
        /// </summary>
        [Fact]
        public void RulesetsAndPagePresetsRewriteOnlyTheirScope()
        {
            using (new ConfigSnapshot())
            {
                Say("gco_set_Player BaseStats_BaseHealth 77");
                Say("gco_set_Player StaminaAdrenaline_RunStaminaCost 3");
                Say("gco_set_General ConfigMenu_PauseWhileOpen false");

                // A page preset resets its own page only.
                Assert.Equal("Set to vanilla (Page) on Player - Base Stats: 2 settings changed.", Say("gco_run_Player BaseStats_SetVanilla"));
                // The page preset rewrites the value and the player's health follows at once; run
                // stamina cost, on another page, keeps its 3.
                Assert.Equal("BaseStats_BaseHealth = 25  [Player BaseStats_BaseHealth]", Say("gco_get_Player BaseStats_BaseHealth"));
                Assert.Equal(25f, Host.Player.m_baseHP);
                Assert.StartsWith("StaminaAdrenaline_RunStaminaCost = 3 ", Say("gco_get_Player StaminaAdrenaline_RunStaminaCost"));

                // The vanilla ruleset resets every gameplay setting and keeps the preferences.
                Say("gco_set_Player BaseStats_BaseHealth 77");
                // The ruleset takes both Player pages back to their vanilla values, 25 and 1, but
                // leaves ConfigMenu_PauseWhileOpen false as it was set above.
                Assert.Equal("Set to vanilla (All).", Say("gco_setruleset vanilla"));
                Assert.StartsWith("BaseStats_BaseHealth = 25 ", Say("gco_get_Player BaseStats_BaseHealth"));
                Assert.StartsWith("StaminaAdrenaline_RunStaminaCost = 1 ", Say("gco_get_Player StaminaAdrenaline_RunStaminaCost"));
                Assert.StartsWith("ConfigMenu_PauseWhileOpen = false ", Say("gco_get_General ConfigMenu_PauseWhileOpen"));

                // A page of switches has no vanilla preset, and says which preset it has.
                Assert.Equal("General - Mod has no Set to vanilla (Page); use Mod_SetRecommended (Set to recommended (Page)) to restore its defaults.",
                    Say("gco_run_General Mod_SetVanilla"));
                // Without an argument the command prints its usage; an unknown name gets a reply
                // listing the two valid rulesets.
                Assert.Equal("Usage: gco_setruleset <recommended|vanilla>", Say("gco_setruleset"));
                Assert.Equal("Unknown ruleset 'bogus'. Use: recommended or vanilla.", Say("gco_setruleset bogus"));
            }
        }

        /// <summary>
        /// Rulesets_SetVanilla and General_ResetFlankToVanilla are button-style settings: running
        /// one does its work and the setting then reads false again, so it can run again. Each half
        /// has its own snapshot, so the second half starts from the restored values.
        /// </summary>
        [Fact]
        public void OneShotRulesetAndScopedResetButtonsRunOnceAndResetOnlyTheirScope()
        {
            using (new ConfigSnapshot())
            {
                Say("gco_set_Player BaseStats_BaseHealth 77");
                Assert.Equal("Ran Rulesets_SetVanilla", Say("gco_run_General Rulesets_SetVanilla"));
                Assert.StartsWith("BaseStats_BaseHealth = 25 ", Say("gco_get_Player BaseStats_BaseHealth"));
                Assert.StartsWith("Rulesets_SetVanilla = false ", Say("gco_get_General Rulesets_SetVanilla"));
            }

            using (new ConfigSnapshot())
            {
                // One weapon's flank bonus goes vanilla; its other bonuses and other weapons keep theirs.
                Assert.Equal("Ran General_ResetFlankToVanilla", Say("gco_run_Atgeirs General_ResetFlankToVanilla"));
                // Only the Atgeirs P1 flank values go to vanilla (factor 1, switched off). The
                // Atgeirs counter bonus keeps 1.3, and One-Handed Swords keep their flank factor
                // of 1.5.
                Assert.StartsWith("Bonuses_P1_FlankDamage = 1 ", Say("gco_get_Atgeirs Bonuses_P1_FlankDamage"));
                Assert.StartsWith("Bonuses_P1_FlankDamageEnabled = false ", Say("gco_get_Atgeirs Bonuses_P1_FlankDamageEnabled"));
                Assert.StartsWith("Bonuses_P1_CounterDamage = 1.3 ", Say("gco_get_Atgeirs Bonuses_P1_CounterDamage"));
                Assert.StartsWith("Bonuses_P1_FlankDamage = 1.5 ", Say("gco_get_1HSwords Bonuses_P1_FlankDamage"));
                Assert.StartsWith("General_ResetFlankToVanilla = false ", Say("gco_get_Atgeirs General_ResetFlankToVanilla"));
            }
        }

        /// <summary>
        /// One setting is reached three ways, and a change through one shows in the others. They
        /// are the page command's key BaseStats_BaseHealth, the All command's key with the tab in
        /// front (Player_BaseStats_BaseHealth), and the cfg entry 'Player base health' in section
        /// 'Stats &amp; Resources'.
        /// </summary>
        [Fact]
        public void ConsoleFamiliesReadChangeAndResetASetting()
        {
            using (new ConfigSnapshot())
            {
                // The list reply is searched line by line, so the whole line must match, indent
                // and type tag included.
                Assert.Contains("  BaseStats_BaseHealth = 25  [Single]", PluginHost.Run("gco_list_Player BaseStats"));
                Assert.Equal("Set Player_BaseStats_BaseHealth = 40", Say("gco_set_All Player_BaseStats_BaseHealth 40"));
                Assert.Equal(40f, (float)PluginHost.Setting("Stats & Resources", "Player base health").BoxedValue);
                Assert.Equal("BaseStats_BaseHealth = 40  [Player BaseStats_BaseHealth]", Say("gco_get_Player BaseStats_BaseHealth"));
                Assert.Equal("Set to default: Player BaseStats_BaseHealth = 25", Say("gco_reset_Player BaseStats_BaseHealth"));
                Assert.Equal(25f, (float)PluginHost.Setting("Stats & Resources", "Player base health").BoxedValue);
                // A unique part of a name finds the setting.
                Assert.Equal("(matched BaseStats_BaseHealth)\nBaseStats_BaseHealth = 25  [Player BaseStats_BaseHealth]", Say("gco_get_Player basehealth"));
            }
        }

        /// <summary>
        /// Each refused command answers with a message and changes nothing. The last two asserts
        /// read the cfg entries afterwards to confirm that neither the bad Boolean nor the bad enum
        /// value was stored.
        /// </summary>
        [Fact]
        public void ConsoleRefusesBadArgumentsWithAMessageAndChangesNothing()
        {
            using (new ConfigSnapshot())
            {
                Assert.Equal("Usage: gco_set_General <Feature> <Value>", Say("gco_set_General"));
                Assert.Equal("Usage: gco_reset_Player <Feature>", Say("gco_reset_Player"));
                Assert.Equal("Unknown Player setting 'Nope'.", Say("gco_get_Player Nope"));
                // The message ends with .NET's own Boolean parse message, after the plug-in's
                // prefix naming the value and the setting.
                Assert.Equal("'maybe' is not a valid Boolean for Mod_EnableMod: String 'maybe' was not recognized as a valid Boolean.",
                    Say("gco_set_General Mod_EnableMod maybe"));
                Assert.StartsWith("'Sideways' is not a valid ModConflictFallback for Compatibility_WhenStackingFails",
                    Say("gco_set_General Compatibility_WhenStackingFails Sideways"));
                // gco_run is for button-style actions only. Aimed at a value setting, it points to
                // gco_set for that tab instead of changing anything.
                Assert.Equal("That feature is a value, not a button-style action. Use gco_set_Player instead.",
                    Say("gco_run_Player BaseStats_BaseHealth"));
                Assert.Equal("Unknown Player action 'nope'.", Say("gco_run_Player nope"));
                Assert.Equal(true, PluginHost.Setting("General", "Apply mod options").BoxedValue);
                Assert.Equal("Retreat", PluginHost.Setting("General", "When stacking fails").GetSerializedValue());
            }
        }

        /// <summary>
        /// Works on the real cfg file: the value is saved with gco_save and then read back as text.
        /// </summary>
        [Fact]
        public void SavedSettingComesBackFromTheCfgFile()
        {
            using (new ConfigSnapshot())
            {
                ConfigFile config = PluginHost.Start().Config;
                Say("gco_set_Player BaseStats_BaseHealth 64");
                Assert.Equal("Saved GCO config.", Say("gco_save"));

                string[] lines = File.ReadAllLines(config.ConfigFilePath);
                // BepInEx writes a header comment at the top of the cfg file, and its second line
                // carries the plug-in's GUID.
                Assert.Equal("## Plugin GUID: goo.valheim.melbetia", lines[1]);
                int resources = Array.IndexOf(lines, "[Stats & Resources]");
                Assert.True(resources > 0);
                // Only rows between the section header and the next '[' header are searched, so
                // the row must sit inside its own section.
                Assert.Contains("Player base health = 64", lines.Skip(resources + 1).TakeWhile(line => !line.StartsWith("[")));
                // GCO's order puts Debug, YAML Configs and Misc after the weapon sections.
                Assert.True(Array.IndexOf(lines, "[Misc]") > Array.IndexOf(lines, "[Debug]"));
                Assert.True(Array.IndexOf(lines, "[Debug]") > Array.IndexOf(lines, "[Atgeirs]"));

                // A change that is not saved is lost when the file is read again.
                ConfigEntryBase health = PluginHost.Setting("Stats & Resources", "Player base health");
                // With SaveOnConfigSet off, setting 12 changes the entry in memory only, and
                // Reload then reads the file and brings back 64. The finally turns saving back on
                // even if the set throws, so the ConfigFile goes on saving on each set as before.
                config.SaveOnConfigSet = false;
                try
                {
                    health.BoxedValue = 12f;
                }
                finally
                {
                    config.SaveOnConfigSet = true;
                }
                config.Reload();
                Assert.Equal(64f, (float)health.BoxedValue);
            }
        }

        /// <summary>
        /// Works on the file itself rather than through a ConfigSnapshot. It keeps the saved text,
        /// then writes it back and reloads whether or not the asserts pass.
        /// </summary>
        [Fact]
        public void SavingDropsRetiredRowsAndKeepsRowsItDoesNotKnow()
        {
            ConfigFile config = PluginHost.Start().Config;
            Say("gco_save");
            string saved = File.ReadAllText(config.ConfigFilePath);
            try
            {
                // Appends a section the plug-in drops on save and one it does not know. After
                // Reload and gco_save, the first section is gone and the second is kept with its
                // row.
                File.WriteAllText(config.ConfigFilePath, saved + "[Effect Applying]\nOld row = 1\n\n[Someone Else]\nKept row = 2\n");
                config.Reload();
                Assert.Equal("Saved GCO config.", Say("gco_save"));

                string[] lines = File.ReadAllLines(config.ConfigFilePath);
                Assert.DoesNotContain("[Effect Applying]", lines);
                Assert.DoesNotContain("Old row = 1", lines);
                int other = Array.IndexOf(lines, "[Someone Else]");
                Assert.True(other > 0);
                Assert.Contains("Kept row = 2", lines.Skip(other + 1).TakeWhile(line => !line.StartsWith("[")));
            }
            finally
            {
                File.WriteAllText(config.ConfigFilePath, saved);
                config.Reload();
            }
        }

        [Fact]
        public void ConfigurationManagerViewHooksOrderAndFilterGcoSettings()
        {
            using (new ConfigSnapshot())
            {
                ConfigFile config = PluginHost.Start().Config;
                ConfigEntryBase[] gco = config.Select(pair => pair.Value).ToArray();
                // Reads the category the plug-in gave an entry through its
                // ConfigurationManagerAttributes tag; First throws if an entry has no such tag.
                string Category(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().First().Category;

                // The list builder's postfix puts GCO's categories in its own order; other plug-ins are left alone.
                string general = Category(PluginHost.Setting("General", "Apply mod options"));
                string debug = Category(PluginHost.Setting("Debug", gco.First(entry => entry.Definition.Section == "Debug").Definition.Key));
                FakeConfigurationManager manager = new FakeConfigurationManager();
                // Both fake plug-ins list their categories in the same reversed order. Only the
                // one with GCO's GUID is reordered to general, debug, then the unknown category
                // last, and has its Height reset from 500 to 0; the other plug-in's list stays as
                // given.
                manager._filteredSettings.Add(new FakePlugin("goo.valheim.melbetia", "Unknown", debug, general));
                manager._filteredSettings.Add(new FakePlugin("someone.else", "Unknown", debug, general));
                ZendeTraPlugin.ConfigurationManagerCategoryOrderPostfix(manager);
                Assert.Equal(new[] { general, debug, "Unknown" }, manager._filteredSettings[0].CategoryNames);
                Assert.Equal(0, manager._filteredSettings[0].Height);
                Assert.Equal(new[] { "Unknown", debug, general }, manager._filteredSettings[1].CategoryNames);

                // With a weapon filter the prefix hands the builder only that weapon's settings (and shared ones), and
                // the finalizer puts the whole list back.
                ConfigEntryBase atgeir = gco.First(entry => entry.Definition.Section == "Atgeirs - Damage");
                ConfigEntryBase sword = gco.First(entry => entry.Definition.Section == "One-Handed Swords - Damage");
                foreach (ConfigEntryBase entry in new[] { atgeir, sword, PluginHost.Setting("General", "Apply mod options") })
                {
                    manager._allSettings.Add(new FakeSetting { Entry = entry });
                }
                List<FakeSetting> all = manager._allSettings;
                Say("gco_set_Misc F1ViewFilters_ShowWeapon Atgeirs");
                // The third slot is filled by the prefix through a ref or out parameter, because
                // MethodInfo.Invoke writes such results back into the array. arguments[2] then
                // carries that state to the finalizer, which must put the original list object
                // back.
                object[] arguments = { manager, null, null };
                typeof(ZendeTraPlugin).GetMethod("ConfigurationManagerViewPrefix", AccessTools.all).Invoke(null, arguments);
                // With ShowWeapon set to Atgeirs, the builder sees only the Atgeirs damage entry
                // and the shared General one; the One-Handed Swords entry is left out.
                Assert.Equal(new[] { atgeir, PluginHost.Setting("General", "Apply mod options") }, manager._allSettings.Select(setting => setting.Entry));
                typeof(ZendeTraPlugin).GetMethod("ConfigurationManagerViewFinalizer", AccessTools.all).Invoke(null, new[] { manager, arguments[2] });
                Assert.Same(all, manager._allSettings);

                // A search sees past the filters.
                manager.SearchString = "damage";
                arguments = new object[] { manager, null, null };
                typeof(ZendeTraPlugin).GetMethod("ConfigurationManagerViewPrefix", AccessTools.all).Invoke(null, arguments);
                Assert.Equal(all, manager._allSettings);
                typeof(ZendeTraPlugin).GetMethod("ConfigurationManagerViewFinalizer", AccessTools.all).Invoke(null, new[] { manager, arguments[2] });
                Assert.Same(all, manager._allSettings);
            }
        }

        /// <summary>
        /// Turns on debug logging and the Configuration logging switch so that missing translations
        /// are logged. It records the log length first, so only lines written during this test are
        /// searched later.
        /// </summary>
        [Fact]
        public void ChineseLanguageSwitchesTheOpenMenusTextsAndTheTooltipLines()
        {
            using (new ConfigSnapshot())
            using (new GameMenu())
            {
                ItemDrop.ItemData chest = PluginHost.Item("ArmorChainChest");
                Say("gco_set_Debug Logging_DebugLogging true");
                Say("gco_set_Debug Logging_Configuration true");
                int logged = PluginHost.Log.Length;
                Say("gco_menu");
                Assert.Contains("Weapons", MenuTexts());

                // The open menu's texts change within two frames of the switch: tab names, preset
                // buttons, the group title and the breadcrumb joined with '  >  '. No English tab
                // or group title is left.
                Say("gco_set_General ConfigMenu_Language ChineseSimplified");
                Host.Step(2);
                string[] texts = MenuTexts();
                Assert.Contains("常规", texts);
                Assert.Contains("武器", texts);
                Assert.Contains("盾牌与护甲", texts);
                Assert.Contains("设为推荐值（全部）", texts);
                Assert.Contains("模组", texts);
                Assert.Contains("常规  >  模组", texts);
                Assert.DoesNotContain("Weapons", texts);
                Assert.DoesNotContain("Mod", texts);
                // A dropdown: the search finds its row, and a click on its value lists its choices.
                UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None)
                    .First(field => field.placeholder is TMP_Text hint && hint.text == "搜索设置……").text = "stacking fails";
                // Fifteen frames are stepped before the search heading is checked. The search is
                // typed in English and still finds the row, whose label stays English.
                Host.Step(15);
                Assert.Contains("搜索：stacking fails", MenuTexts());
                UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
                    .First(button => button.GetComponentInChildren<TMP_Text>()?.text == "其他模组优先").onClick.Invoke();
                // Clicking the dropdown's value lists its choices, and the other choice's text
                // then appears among the active texts.
                Assert.Contains("GCO 优先", MenuTexts());

                // Auto follows Valheim's language.
                Say("gco_set_General ConfigMenu_Language Auto");
                // Auto takes Valheim's language, English here, so the tabs, presets, group title
                // and the dropdown's choice all read in English again.
                Host.Step(2);
                texts = MenuTexts();
                Assert.Contains("Weapons", texts);
                Assert.Contains("Set to recommended (All)", texts);
                Assert.Contains("Mod", texts);
                Assert.Contains("Other mod wins", texts);
                // Valheim's Chinese backstab term reads with GCO's until English is loaded again.
                Localization.instance.SetupLanguage("Chinese");
                // Valheim's language is Chinese only inside this try. The finally puts English
                // back, so Localization and the menu are English for the asserts after it and for
                // later tests.
                try
                {
                    Host.Step(2);
                    Assert.Contains("武器", MenuTexts());
                    Assert.Contains("偷袭", Localization.instance.Localize("$item_backstab"));
                    // The YAML editor's buttons and crumb line, and a line GCO adds to an item's tooltip.
                    Say("gco_yaml_edit held");
                    // Subset checks that each expected text is among the active menu texts; the
                    // editor opened by gco_yaml_edit held shows SwordIron.yml in its crumb line.
                    Assert.Subset(MenuTexts().ToHashSet(), new HashSet<string> { "在文本编辑器中打开", "还原", "保存", "武器 YAML  >  编辑器  >  SwordIron.yml" });
                    // The tooltip is built for the chain chest fetched before the menu opened, at
                    // quality 1, and must hold GCO's added line in Chinese.
                    Assert.Contains("\n击退抗性：<color=orange>15%</color>", ItemDrop.ItemData.GetTooltip(chest, 1, false, 0f));
                }
                finally
                {
                    Localization.instance.SetupLanguage("English");
                }
                Host.Step(2);
                // After English is set up again and two frames pass, the backstab term, the menu
                // texts and the tooltip line are all English.
                Assert.Equal("Backstab", Localization.instance.Localize("$item_backstab"));
                Assert.Subset(MenuTexts().ToHashSet(), new HashSet<string> { "Weapons", "Open in text editor", "Revert", "Save", "Weapon YAML  >  Editor  >  SwordIron.yml" });
                Assert.Contains("\nKnockback Resistence: <color=orange>15%</color>", ItemDrop.ItemData.GetTooltip(chest, 1, false, 0f));

                // The miss log names the row labels, which stay English, and none of the texts above.
                string[] missed = PluginHost.Log.Skip(logged).Where(line => line.Contains("GCO text: no Chinese for ")).ToArray();
                // Only log lines written since the test began, and naming a missing Chinese text,
                // count as misses. The row label 'When stacking fails' is among them, while the
                // crumb templates, dropdown values, editor buttons and tooltip template have
                // Chinese and must not appear.
                Assert.Contains(missed, line => line.EndsWith("\"When stacking fails\""));
                foreach (string english in new[] { "{tab}  >  {group}", "{tab}  >  {group}  >  {page}", "Retreat", "TakeOver", "Open in text editor",
                    "Revert", "Save", "Knockback Resistence: <color=orange>{value}%</color>" })
                {
                    Assert.DoesNotContain(missed, line => line.EndsWith("\"" + english + "\""));
                }
            }
        }

        [Fact]
        public void VanillaVikingOptsTheLocalPlayerOutAndPublishesTheChoice()
        {
            PluginHost.Start();
            Player player = Host.Player;
            ZDO zdo = player.m_nview.GetZDO();
            using (new ConfigSnapshot())
            {
                Say("gco_set_Player BaseStats_BaseHealth 77");
                Assert.Equal(77f, player.m_baseHP);

                Say("gco_set_General Personal_BeAVanillaViking true");
                Host.Step(2);
                // Opting out gives the local player the game's own base health of 25, though the
                // setting still holds 77; opting back in returns 77.
                Assert.Equal(25f, player.m_baseHP);
                // The two GetBool calls use opposite defaults, so each assert fails if the key is
                // missing: true is read only when the flag was written true, and false only when
                // it was written false.
                Assert.True(zdo.GetBool("GCO.VanillaViking", false));

                Say("gco_set_General Personal_BeAVanillaViking false");
                Host.Step(2);
                Assert.Equal(77f, player.m_baseHP);
                Assert.False(zdo.GetBool("GCO.VanillaViking", true));
            }
        }

        [Fact]
        public void WithoutSmoothbrainDualWieldItsSettingsAreHiddenAndItsCommandsAbsent()
        {
            ConfigEntryBase[] dualWield = PluginHost.Start().Config.Select(pair => pair.Value)
                .Where(entry => entry.Definition.Section == "Dual Wield" || entry.Definition.Section.StartsWith("Dual Wielding - ")).ToArray();
            // Every entry under 'Dual Wield' or a 'Dual Wielding - ' section must exist but carry
            // Browsable false, so a configuration manager hides it. NotEmpty keeps the test from
            // passing when there are no such entries at all.
            Assert.NotEmpty(dualWield);
            Assert.All(dualWield, entry => Assert.Equal(false, entry.Description.Tags.OfType<ConfigurationManagerAttributes>().First().Browsable));

            // None of them gets a console name, while GCO's own weapons keep theirs.
            string[] help = PluginHost.Run("help");
            // Neither help nor the All list may hold SDW or DualWield names. The Atgeirs names
            // must be present, which shows the console names were built at all.
            Assert.DoesNotContain(help, line => line.StartsWith("gco_list_SDW") || line.StartsWith("gco_list_DualWield "));
            Assert.Contains(help, line => line.StartsWith("gco_list_Atgeirs "));
            string[] all = PluginHost.Run("gco_list_All");
            Assert.DoesNotContain(all, line => line.StartsWith("  SDW") || line.StartsWith("  DualWield_"));
            Assert.Contains(all, line => line.StartsWith("  Atgeirs_"));
        }

        [Fact]
        public void AnotherModsSneakBonusOnTheSwingScalesTheConfiguredOne()
        {
            // Another mod's prefix on Attack.DoMeleeAttack (as Epic Loot's sneak bonus) raises the weapon's
            // backstab bonus for the swing; the hit's configured sneak bonus takes the same factor.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Stealth", "Global sneak damage multiplier", 4f);
                float bonus = scene.Sword.m_shared.m_backstabBonus;
                Harmony otherMod = new Harmony("test.othermod");
                try
                {
                    Assert.True(scene.Swing());
                    // The factor 4 comes from the global sneak multiplier alone. Once the other
                    // mod's prefix raises the sword's backstab bonus by 1.5 for the swing, the hit
                    // carries 4 × 1.5 = 6, compared to three decimals.
                    Assert.Equal(4f, enemy.BackstabBonusAtHit, 3);
                    otherMod.Patch(AccessTools.Method(typeof(Attack), "DoMeleeAttack"), new HarmonyMethod(typeof(AdministrationTests), nameof(RaiseSneakBonus)));
                    scene.NextSwing();
                    Assert.True(scene.Swing());
                    Assert.Equal(6f, enemy.BackstabBonusAtHit, 3);
                }
                finally
                {
                    // The prefix changes m_backstabBonus on the sword's shared data itself, and
                    // each patched swing would multiply it again. So the patch is removed and the
                    // original bonus put back, even when an assert fails.
                    otherMod.UnpatchAll(otherMod.Id);
                    scene.Sword.m_shared.m_backstabBonus = bonus;
                }
            }
        }

        /// <summary>
        /// Harmony fills __instance with the Attack being run. The multiply is applied on every
        /// call, so two patched swings would give 1.5 × 1.5 = 2.25 times the bonus.
        /// </summary>
        private static void RaiseSneakBonus(Attack __instance)
        {
            __instance.GetWeapon().m_shared.m_backstabBonus *= 1.5f;
        }

        /// <summary>The start's Esc menu, shut, after frames enough for Esc to open it; it, the config menu and the inventory
        /// are shut again afterwards.</summary>
        private sealed class GameMenu : IDisposable
        {
            internal GameMenu()
            {
                PluginHost.Start();
                // Root's activeSelf is what the tests read as the Esc menu being open.
                Root = Menu.instance.m_root.gameObject;
                Host.Step(3);
            }

            internal GameObject Root { get; }

            /// <summary>
            /// Every key is held for one frame, but only the last is marked as pressed down that
            /// frame. Both sets are cleared afterwards even if the step throws, so no key stays
            /// held into the next frame or test.
            /// </summary>
            internal void Press(params KeyCode[] keys)
            {
                foreach (KeyCode key in keys)
                {
                    ZInput.s_keysHeld.Add(key);
                }
                ZInput.s_keysDown.Add(keys.Last());
                try
                {
                    Host.Step(1);
                }
                finally
                {
                    ZInput.s_keysDown.Clear();
                    ZInput.s_keysHeld.Clear();
                }
            }

            /// <summary>
            /// Order matters: while the config menu is open over the Esc menu, Root is inactive,
            /// and closing the config menu brings Root back. So the config menu is closed first and
            /// Root checked after it; the inventory is shut last with Tab, and a final frame lets
            /// the closes take effect.
            /// </summary>
            public void Dispose()
            {
                if (Menu.IsVisible() && !Root.activeSelf)
                {
                    Say("gco_menu");
                }
                if (Root.activeSelf)
                {
                    Press(KeyCode.Escape);
                }
                if (InventoryGui.IsVisible())
                {
                    Press(KeyCode.Tab);
                }
                Host.Step(1);
            }
        }

        /// <summary>
        /// Holds the members the hooks work on: _allSettings, which the view prefix swaps and the
        /// finalizer restores; _filteredSettings, which the category postfix reorders; and
        /// SearchString, which lets every setting through. BuildFilteredSettingList does nothing
        /// here.
        /// </summary>
        public sealed class FakeConfigurationManager
        {
            public List<FakeSetting> _allSettings = new List<FakeSetting>();
            public List<FakePlugin> _filteredSettings = new List<FakePlugin>();
            public string SearchString = string.Empty;

            public void BuildFilteredSettingList()
            {
            }
        }

        public sealed class FakeSetting
        {
            public ConfigEntryBase Entry { get; set; }
        }

        public sealed class FakePlugin
        {
            /// <summary>
            /// Info's GUID and Name are both set to the given id, and the categories keep the order
            /// they were given.
            /// </summary>
            public FakePlugin(string guid, params string[] categories)
            {
                Info = new FakeInfo { GUID = guid, Name = guid };
                Categories = categories.Select(name => new FakeCategory { Name = name }).ToList();
            }

            public FakeInfo Info;
            public List<FakeCategory> Categories;
            /// <summary>
            /// Starts at 500 so that the postfix's reset to 0 on GCO's entry can be seen.
            /// </summary>
            public int Height = 500;

            public string[] CategoryNames
            {
                get { return Categories.Select(category => category.Name).ToArray(); }
            }
        }

        public sealed class FakeInfo
        {
            public string GUID;
            public string Name;
        }

        public sealed class FakeCategory
        {
            public string Name;
        }
    }

    /// <summary>Takes every setting's value and gives the changed ones back afterwards.</summary>
    internal sealed class ConfigSnapshot : IDisposable
    {
        /// <summary>
        /// Keyed by entry object, each with its serialized text at construction; entries added
        /// later are not in it and are left alone on disposal.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _values;

        internal ConfigSnapshot()
        {
            _values = PluginHost.Start().Config.ToDictionary(pair => pair.Value, pair => pair.Value.GetSerializedValue());
        }

        public void Dispose()
        {
            foreach (KeyValuePair<ConfigEntryBase, string> pair in _values)
            {
                // Only entries whose text now differs are set back, so unchanged ones are not
                // written again.
                if (pair.Key.GetSerializedValue() != pair.Value)
                {
                    pair.Key.SetSerializedValue(pair.Value);
                }
            }
            // Two frames let the restored values reach the game, as the tests themselves step
            // frames after a change.
            Host.Step(2);
        }
    }
}
