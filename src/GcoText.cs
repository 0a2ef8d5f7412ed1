/*
 * Translates the mod's menu text between English and Simplified Chinese. SetSetting and
 * SetValheimLanguage store their input and call Update, which resolves the effective language.
 * When that language changes to Chinese, Update first loads the embedded tab-separated table once,
 * then bumps the counters and runs every Changed handler. LoadTable checks each row with AddRow
 * and files the accepted ones into plain, per-context and template dictionaries, which T, TIndex
 * and TemplateRow read. Lookups for drawn text also ask an optional glyph filter, whose answer is
 * cached on the row, and report missing strings once each up to a cap. Static helpers give English
 * names for choice values and keys, join sentences, and decide whether a search box holds a query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZendeTra
{
    internal static class GcoText
    {
        /// <summary>
        /// Name of the embedded resource that EnsureTable opens; if no resource has this name, the
        /// stream is null and the text stays English.
        /// </summary>
        internal const string ResourceName = "ZendeTra.Localization.zh-CN.tsv";
        /// <summary>
        /// Compared ordinally in Resolve, so only this exact game language name selects Simplified
        /// Chinese automatically.
        /// </summary>
        internal const string ValheimChinese = "Chinese";
        internal const string ValheimChineseTraditional = "Chinese_Trad";

        /// <summary>
        /// The only values AddRow accepts in the context column; any other non-empty value drops
        /// the row.
        /// </summary>
        internal const string ContextBind = "bind";
        internal const string ContextBody = "body";
        internal const string ContextChoice = "choice";
        internal const string ContextGroup = "group";

        /// <summary>
        /// Skipped only when it is the first non-blank, non-comment line. Anywhere else it is
        /// parsed as a row, and its kind "kind" is dropped as not T or F.
        /// </summary>
        private const string TableHeader = "kind\tcontext\tenglish\tchinese";

        // How many distinct missing strings are reported; each is reported once.
        private const int MissLimit = 2000;

        // The characters that may follow a $ token in a translation; a token that
        // runs into any other character is not translated by the game.
        private const string ValheimTokenEnd = " (){}[]+-!?/\\&%,.:-=<>\n";

        /// <summary>
        /// Never null: SetValheimLanguage stores null as empty, so Resolve falls to English.
        /// </summary>
        private static string _valheimLanguage = string.Empty;
        private static GcoLanguageSetting _setting;
        private static GcoUiLanguage _current;
        /// <summary>
        /// Bumped only when the effective language changes.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// Bumped on a language change and also by ClearTable on every table load, so a cache keyed
        /// on Stamp is also invalidated by new table contents. A cache keyed on Generation is
        /// invalidated only by a language change.
        /// </summary>
        private static int _stamp;
        /// <summary>
        /// Set by EnsureTable before reading and by LoadTable, so a table loaded directly keeps
        /// EnsureTable from replacing it later.
        /// </summary>
        private static bool _tableLoaded;
        /// <summary>
        /// Limits the glyph filter failure warning to one per process.
        /// </summary>
        private static bool _glyphFilterWarned;
        /// <summary>
        /// Both counts describe the most recent LoadTable and are reset to zero by ClearTable.
        /// </summary>
        private static int _loadedRows;
        private static int _droppedRows;

        /// <summary>
        /// Rows with an empty context, keyed by their unescaped English text and compared
        /// ordinally.
        /// </summary>
        private static readonly Dictionary<string, Row> Plain = new Dictionary<string, Row>(StringComparer.Ordinal);
        /// <summary>
        /// Context name to English text to row. The inner dictionaries are created on first use by
        /// ContextRows.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Row>> Contexts =
            new Dictionary<string, Dictionary<string, Row>>(StringComparer.Ordinal);
        /// <summary>
        /// Rows of kind F, each holding its parsed Chinese segments.
        /// </summary>
        private static readonly Dictionary<string, Row> Templates = new Dictionary<string, Row>(StringComparer.Ordinal);
        /// <summary>
        /// English strings already reported missing. It is cleared with each table load, so a
        /// string can be reported again after a reload.
        /// </summary>
        private static readonly HashSet<string> Missed = new HashSet<string>(StringComparer.Ordinal);

        // Log sinks. Null skips the report.
        internal static Action<string> Warn { get; set; }
        /// <summary>
        /// Gets the one-line row count summary after each load.
        /// </summary>
        internal static Action<string> Info { get; set; }
        /// <summary>
        /// Besides missing strings, receives each dropped-row warning after the first five, without
        /// checking MissEnabled or MissLimit.
        /// </summary>
        internal static Action<string> Miss { get; set; }
        /// <summary>
        /// Null counts as enabled in RecordMiss.
        /// </summary>
        internal static Func<bool> MissEnabled { get; set; }

        // A translation whose glyphs the current menu font cannot show falls back to
        // English. Null skips the check.
        internal static Func<string, bool> GlyphFilter { get; set; }

        /// <summary>
        /// Raised after the language and counters are updated, so handlers already read the new
        /// values.
        /// </summary>
        internal static event Action Changed;

        internal static GcoLanguageSetting Setting => _setting;
        internal static string ValheimLanguage => _valheimLanguage;
        internal static GcoUiLanguage Current => _current;
        /// <summary>
        /// True only for Simplified Chinese.
        /// </summary>
        internal static bool Chinese => _current == GcoUiLanguage.ChineseSimplified;
        internal static int Generation => _generation;
        internal static int Stamp => _stamp;
        internal static int LoadedRows => _loadedRows;
        internal static int DroppedRows => _droppedRows;

        /// <summary>
        /// An explicit English or Chinese setting wins. Any other setting follows the game:
        /// "Chinese" gives Simplified Chinese, while "Chinese_Trad", an empty string or any other
        /// name gives English.
        /// </summary>
        internal static GcoUiLanguage Resolve(GcoLanguageSetting setting, string valheimLanguage)
        {
            switch (setting)
            {
                case GcoLanguageSetting.English:
                    return GcoUiLanguage.English;

                case GcoLanguageSetting.ChineseSimplified:
                    return GcoUiLanguage.ChineseSimplified;

                default:
                    return string.Equals(valheimLanguage, ValheimChinese, StringComparison.Ordinal)
                        ? GcoUiLanguage.ChineseSimplified
                        : GcoUiLanguage.English;
            }
        }

        /// <summary>
        /// Always stores the setting. Events fire only if the resolved language changes.
        /// </summary>
        internal static void SetSetting(GcoLanguageSetting setting)
        {
            _setting = setting;
            Update();
        }

        /// <summary>
        /// Always stores the language. Events fire only if the resolved language changes.
        /// </summary>
        internal static void SetValheimLanguage(string language)
        {
            _valheimLanguage = language ?? string.Empty;
            Update();
        }

        private static void Update()
        {
            GcoUiLanguage next = Resolve(_setting, _valheimLanguage);
            // No change means no table load, no counter bump and no event.
            if (next == _current) return;

            // The table is loaded before _current changes, so handlers see translated rows. If
            // loading fails, the language still switches and every lookup returns English.
            if (next == GcoUiLanguage.ChineseSimplified) EnsureTable();

            _current = next;
            _generation++;
            _stamp++;

            // Copying the delegate fixes the handler list for this change. Calling the handlers
            // one by one means a throwing handler is logged and the rest still run.
            Action changed = Changed;
            if (changed == null) return;
            foreach (Delegate handler in changed.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception e)
                {
                    Warn?.Invoke("GCO text: a language change handler failed: " + e.Message);
                }
            }
        }

        // ---------------------------------------------------------------- lookup --

        internal static string T(string english)
        {
            // In English no lookup is made, so nothing is recorded as missing.
            return _current != GcoUiLanguage.ChineseSimplified ? english : Lookup(null, english, true);
        }

        internal static string T(string context, string english)
        {
            return _current != GcoUiLanguage.ChineseSimplified ? english : Lookup(context, english, true);
        }

        /// <summary>
        /// Tests the given language instead of the current one. It reads whatever table is loaded
        /// and never loads it.
        /// </summary>
        internal static string T(GcoUiLanguage language, string english)
        {
            return language != GcoUiLanguage.ChineseSimplified ? english : Lookup(null, english, true);
        }

        // For text used as a key rather than shown: no glyph check and no miss report.
        internal static string TIndex(string english)
        {
            return _current != GcoUiLanguage.ChineseSimplified ? english : Lookup(null, english, false);
        }

        internal static string TIndex(string context, string english)
        {
            return _current != GcoUiLanguage.ChineseSimplified ? english : Lookup(context, english, false);
        }

        // render: the text is drawn, so its glyphs must all be in the menu font.
        private static string Lookup(string context, string english, bool render)
        {
            // Null or empty text is returned unchanged and is not reported.
            if (string.IsNullOrEmpty(english)) return english;

            Row row = null;
            // A context row is tried first, then the plain row. For example, T("choice", "Off")
            // uses a choice row for "Off" if there is one, and otherwise the plain "Off" row.
            if (!string.IsNullOrEmpty(context))
            {
                if (Contexts.TryGetValue(context, out Dictionary<string, Row> rows)) rows.TryGetValue(english, out row);
            }

            if (row == null && !Plain.TryGetValue(english, out row))
            {
                if (render) RecordMiss(english);
                return english;
            }

            // A row whose glyphs the font lacks falls back to English but is not counted as
            // missing. Index lookups skip the font check.
            return render && !RenderRow(row) ? english : row.Chinese;
        }

        // The template row for an English template, or null; a miss is reported when
        // the text is rendered in Chinese.
        internal static Row TemplateRow(string english, bool render)
        {
            // Works in any language. A miss is reported only for drawn text while Chinese is
            // current.
            if (Templates.TryGetValue(english, out Row row)) return row;

            if (render && _current == GcoUiLanguage.ChineseSimplified) RecordMiss(english);
            return null;
        }

        // Whether the menu font can draw a row; checked once per row and cached.
        internal static bool RenderRow(Row row)
        {
            // 1 or -1 is a cached answer; 0 falls through to the filter.
            if (row.Glyphs != 0) return row.Glyphs > 0;

            Func<string, bool> filter = GlyphFilter;
            // With no filter nothing is cached, so a filter set later is still asked for each row.
            if (filter == null) return true;

            bool renders;
            try
            {
                renders = filter(row.Chinese);
            }
            catch (Exception e)
            {
                // A failure is not cached: the row stays unchecked and the filter is called again
                // next time. Only the first failure is logged, and the Chinese is shown.
                if (!_glyphFilterWarned)
                {
                    _glyphFilterWarned = true;
                    Warn?.Invoke("GCO text: the menu font check failed: " + e.Message);
                }
                return true;
            }

            // The answer lives on the Row. A reload creates new rows and so clears it, but
            // replacing GlyphFilter does not.
            row.Glyphs = renders ? (sbyte)1 : (sbyte)(-1);
            return renders;
        }

        private static void RecordMiss(string english)
        {
            Action<string> sink = Miss;
            Func<bool> enabled = MissEnabled;
            if (sink == null || (enabled != null && !enabled())) return;
            // Testing the cap before Add keeps the set at 2000 entries at most; a repeated string
            // is skipped silently.
            if (Missed.Count >= MissLimit || !Missed.Add(english)) return;

            sink("GCO text: no Chinese for \"" + Shorten(english) + "\"");
        }

        // Help descriptions and notes join one sentence from English halves with a
        // space. Chinese writes no space between sentences.
        internal static string JoinSentences(string first, string second)
        {
            return JoinSentences(_current, first, second);
        }

        internal static string JoinSentences(GcoUiLanguage language, string first, string second)
        {
            // An empty half returns the other half unchanged, with no space added.
            if (string.IsNullOrEmpty(first)) return second;
            if (string.IsNullOrEmpty(second)) return first;
            // For example, "Blocks hits." and "Costs stamina." become "Blocks hits. Costs
            // stamina." in English, and the Chinese halves are joined with nothing between them.
            return language == GcoUiLanguage.ChineseSimplified ? first + second : first + " " + second;
        }

        // The English vocabulary is the value's own name. "FullAnimation" uses the
        // choice context only for the block cancel setting.
        internal static string ChineseChoice(Type type, string value)
        {
            // For every type except ZendeTra.BlockCancelMode, "FullAnimation" uses the plain row;
            // for BlockCancelMode it uses the choice row, like every other value.
            if (value == "FullAnimation" && (type.Namespace != "ZendeTra" || type.Name != "BlockCancelMode"))
                return T(value);

            return T(ContextChoice, value);
        }

        // An English display name for a choice value. A type with no arm keeps its
        // value.
        internal static string EnglishChoice(Type type, string value)
        {
            // String values that match no case fall through: typeof(string) is in System, so the
            // namespace test below returns the value.
            if (type == typeof(string))
            {
                switch (value)
                {
                    case "Ordinary": return "Normal attacks";
                    case "Bonuses": return "Bonuses & Status";
                    case "Effects": return "Status Effects";
                    case "Other": return "Other Weapons";
                    case "[SDW] Dual Wield": return "[SDW] Dual Wield Switches";
                }
            }

            // Sparring values that match no case fall through the later tests and come back
            // unchanged.
            if (type.Namespace == "ZendeTra.Sparring")
            {
                switch (type.Name)
                {
                    case "StatMode":
                    case "GearMode":
                        switch (value)
                        {
                            case "CopyPlayer": return "Copy player";
                            case "FallenWarrior": return "Fallen Warrior";
                        }
                        break;
                }
            }

            // Reflection writes a nested type's full name with '+', so this is the Faction type
            // nested in Character with no namespace. Unmatched values are returned as they are.
            if (type.FullName == "Character+Faction")
            {
                switch (value)
                {
                    case "AnimalsVeg": return "Animals";
                    case "ForestMonsters": return "Forest";
                    case "MountainMonsters": return "Mountain";
                    case "SeaMonsters": return "Sea";
                    case "PlainsMonsters": return "Plains";
                    case "MistlandsMonsters": return "Mistlands";
                    case "PlayerSpawned": return "Player spawned";
                    case "TrainingDummy": return "Training dummy";
                    case "DeepNorth": return "Deep North";
                }
                return value;
            }

            // Types nested in a ZendeTra class also report ZendeTra here and are matched by their
            // short Name below.
            if (type.Namespace != "ZendeTra") return value;

            switch (type.Name)
            {
                // The same value name can read differently per type: "FullAnimation" is "Whole
                // attack" here and "Startup or recovery" under BlockCancelMode.
                case "AttackMovementApplicationMode":
                    switch (value)
                    {
                        case "BeforeHitbox": return "Startup";
                        case "DuringHitbox": return "First to last hit";
                        case "AfterHitbox": return "Recovery";
                        case "FullAnimation": return "Whole attack";
                    }
                    break;

                case "LungeApplicationMode":
                    switch (value)
                    {
                        case "BeforeHitbox": return "Startup";
                        case "FullAnimation": return "Whole attack";
                    }
                    break;

                case "BlockCancelMode":
                    switch (value)
                    {
                        case "Disabled": return "Off";
                        case "BeforeHitbox": return "Startup";
                        case "AfterHitbox": return "Recovery";
                        case "FullAnimation": return "Startup or recovery";
                    }
                    break;

                case "HyperArmorMode":
                    switch (value)
                    {
                        case "Off": return "Off";
                        case "BeforeHitRayEnd": return "Before hit ray end";
                        case "PercentToHitRayEnd": return "Balanced [Beta]";
                        case "FullAttackAnimation": return "Whole attack";
                        case "WhileHoldingWeaponType": return "While wielded";
                        case "DuringHitRay": return "At the hit only";
                    }
                    break;

                case "HyperArmorDamageMitigationMode":
                    switch (value)
                    {
                        case "FinalHealthRestore": return "After armor";
                        case "RawHitData": return "Before armor";
                        case "RawHitDataAndFinalHealthRestore": return "Before and after armor";
                    }
                    break;

                case "StaggerApplicationMode":
                    switch (value)
                    {
                        case "MultiplyVanilla": return "Multiply vanilla";
                        case "SetFinalMultiplier": return "Set final multiplier";
                    }
                    break;

                case "EffectApplicationMode":
                    switch (value)
                    {
                        case "StatusMeter": return "Build-up meter";
                        case "RandomChance": return "Random chance";
                    }
                    break;

                case "YamlWeaponCategory":
                    switch (value)
                    {
                        case "AutoDetect": return "Auto-detect";
                        case "DualKnives": return "Dual Knives";
                        case "OneHandedSwords": return "1H Swords";
                        case "TwoHandedSwords": return "2H Swords";
                        case "ClubsAndMaces": return "Clubs & Maces";
                        case "OneHandedAxes": return "1H Axes";
                        case "TwoHandedAxes": return "2H Axes";
                        case "GrapplingHook": return "Grappling Hook";
                        case "Daggers": return "Knives";
                        case "Atgeirs": return "Atgeirs";
                        case "Sledges": return "Sledges";
                        case "Unarmed": return "Fists";
                        case "Spears": return "Spears";
                        case "Pickaxes": return "Pickaxes";
                        case "DualAxes": return "Dual Axes";
                        case "Bows": return "Bows";
                        case "Crossbows": return "Crossbows";
                        case "Magic": return "Magic";
                    }
                    break;

                case "JumpAttackRestrictionMode":
                    switch (value)
                    {
                        case "NoRestriction": return "No limit";
                        case "AllowOnlyOneJumpAttack": return "One jump attack";
                        case "AllowOnlyOneAttack": return "One attack";
                    }
                    break;

                case "NegativeStaminaActionGateMode":
                    switch (value)
                    {
                        case "RequireCostWithinFloor": return "Cost must stay above floor";
                        case "PositiveOnlyLegacy": return "Any positive stamina (legacy)";
                    }
                    break;

                case "AttackMultiTargetDamagePenaltyMode":
                    switch (value)
                    {
                        case "Enabled": return "On";
                        case "Disabled": return "Off";
                    }
                    break;

                case "AttackMovementGroundingMode":
                    switch (value)
                    {
                        case "Always": return "Applies";
                        case "GroundOnly": return "Ignored";
                    }
                    break;

                case "LockOnPriority":
                    switch (value)
                    {
                        case "CenterFirst": return "Nearest to crosshair";
                        case "DistanceFirst": return "Nearest to you";
                    }
                    break;

                case "LockOnDeathMode":
                    switch (value)
                    {
                        case "StopLockOn": return "Release lock";
                        case "FindNextTarget": return "Next target";
                    }
                    break;

                case "ModConflictFallback":
                    // Which mod owns a conflicting key.
                    switch (value)
                    {
                        case "Retreat": return "Other mod wins";
                        case "TakeOver": return "GCO wins";
                    }
                    break;

                case "ControllerPreset":
                    switch (value)
                    {
                        case "Native": return "Valheim's setting";
                        case "Default2": return "Default 2";
                    }
                    break;

                case "StaminaRegenCurveMode":
                    switch (value)
                    {
                        case "Reverted": return "Inverted";
                    }
                    break;

                case "ProjectileLandingAlertMode":
                    switch (value)
                    {
                        case "NoEffect": return "No effect";
                    }
                    break;

                // RunningAttackUsed, JumpAttackUsed and JumpAttackUsedBasic share one set of short
                // labels.
                case "RunningAttackUsed":
                    switch (value)
                    {
                        case "Primary1": return "P1";
                        case "Primary2": return "P2";
                        case "Primary3": return "P3";
                        case "Primary4": return "P4";
                        case "Secondary": return "Sec";
                    }
                    break;

                case "JumpAttackUsed":
                    switch (value)
                    {
                        case "Primary1": return "P1";
                        case "Primary2": return "P2";
                        case "Primary3": return "P3";
                        case "Primary4": return "P4";
                        case "Secondary": return "Sec";
                    }
                    break;

                case "JumpAttackUsedBasic":
                    switch (value)
                    {
                        case "Primary1": return "P1";
                        case "Primary2": return "P2";
                        case "Primary3": return "P3";
                        case "Primary4": return "P4";
                        case "Secondary": return "Sec";
                    }
                    break;
            }

            // An unknown type or value keeps the value's own name.
            return value;
        }

        // Key names, as the key row writes them: digits "Alpha5" -> "5", the keypad
        // "Keypad5" -> "Num 5", mouse buttons and punctuation by name or symbol.
        internal static string EnglishKeyName(string value)
        {
            // Only "Alpha" plus a single digit matches, so "Alpha5" becomes "5". Longer names go
            // to the word split below.
            if (value.Length == 6 && value.StartsWith("Alpha", StringComparison.Ordinal) && char.IsDigit(value[5]))
                return value.Substring(5);

            // "Keypad5" becomes "Num 5"; "KeypadPlus" is 10 characters long, so it is split into
            // "Keypad Plus" below.
            if (value.Length == 7 && value.StartsWith("Keypad", StringComparison.Ordinal) && char.IsDigit(value[6]))
                return "Num " + value.Substring(6);

            string symbol;
            switch (value)
            {
                case "Mouse0": symbol = "Left mouse"; break;
                case "Mouse1": symbol = "Right mouse"; break;
                case "Mouse2": symbol = "Middle mouse"; break;
                case "LeftControl": symbol = "Left Ctrl"; break;
                case "RightControl": symbol = "Right Ctrl"; break;
                case "LeftParen": symbol = "("; break;
                case "RightParen": symbol = ")"; break;
                case "LeftBracket": symbol = "["; break;
                case "RightBracket": symbol = "]"; break;
                case "Exclaim": symbol = "!"; break;
                case "DoubleQuote": symbol = "\""; break;
                case "Hash": symbol = "#"; break;
                case "Dollar": symbol = "$"; break;
                case "Percent": symbol = "%"; break;
                case "Ampersand": symbol = "&"; break;
                case "Quote": symbol = "'"; break;
                case "Asterisk": symbol = "*"; break;
                case "Plus": symbol = "+"; break;
                case "Comma": symbol = ","; break;
                case "Minus": symbol = "-"; break;
                case "Period": symbol = "."; break;
                case "Slash": symbol = "/"; break;
                case "Colon": symbol = ":"; break;
                case "Semicolon": symbol = ";"; break;
                case "Less": symbol = "<"; break;
                case "Equals": symbol = "="; break;
                case "Greater": symbol = ">"; break;
                case "Question": symbol = "?"; break;
                case "At": symbol = "@"; break;
                case "Backslash": symbol = "\\"; break;
                case "Caret": symbol = "^"; break;
                case "Underscore": symbol = "_"; break;
                case "BackQuote": symbol = "`"; break;
                default: symbol = string.Empty; break;
            }

            // An empty symbol means no mapping above, so the name is split into words.
            if (symbol.Length > 0) return symbol;

            // Split PascalCase names into words.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                // A space goes in only where an uppercase letter follows a lowercase one: "PageUp"
                // becomes "Page Up" and "JoystickButton0" becomes "Joystick Button0", while "F12"
                // stays as it is.
                if (i > 0 && char.IsUpper(value[i]) && char.IsLower(value[i - 1])) sb.Append(' ');
                sb.Append(value[i]);
            }
            return sb.ToString();
        }

        // Whether a settings box holds a search query. Two characters or more are a
        // query; a single character is one only when it is a CJK ideograph, which is
        // a word on its own.
        internal static bool IsSearchQuery(string trimmed)
        {
            // Null or empty text is never a query.
            if (string.IsNullOrEmpty(trimmed)) return false;
            if (trimmed.Length >= 2) return true;

            char c = trimmed[0];
            // The three ranges are the CJK Unified Ideographs block, its Extension A and the CJK
            // Compatibility Ideographs block. A single Latin letter or digit is not a query.
            return (c >= 0x3400 && c <= 0x4DBF) || (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF);
        }

        // -------------------------------------------------------------- table I/O --

        private static void EnsureTable()
        {
            // Because the flag stays set even after a failure, a missing or broken resource is
            // never retried.
            if (_tableLoaded) return;

            // Set first: the bundled table is read at most once.
            _tableLoaded = true;

            try
            {
                // The stream is null when the assembly holds no resource under ResourceName.
                using (Stream stream = typeof(GcoText).Assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Warn?.Invoke("GCO text: the Chinese table could not be read; text stays English.");
                        return;
                    }

                    // Decodes as UTF-8; a byte order mark at the start is detected and skipped.
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        LoadTable(reader);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure mid-way must not leave partial rows in the tables.
                ClearTable();
                Warn?.Invoke("GCO text: the Chinese table could not be read; text stays English (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Empties every table and the miss record, then bumps Stamp, so Stamp moves on every load,
        /// a failed one included.
        /// </summary>
        private static void ClearTable()
        {
            Plain.Clear();
            Contexts.Clear();
            Templates.Clear();
            Missed.Clear();
            _loadedRows = 0;
            _droppedRows = 0;
            _stamp++;
        }

        // Loads a table, replacing any earlier one. A malformed row is dropped and
        // shows in English; the clean rows still load.
        internal static void LoadTable(TextReader reader)
        {
            // Clears first, so rows from an earlier load never mix with this one.
            ClearTable();
            _tableLoaded = true;

            List<string> warnings = null;
            bool firstDataLine = true;
            int lineNumber = 0;

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                // Blank and '#' lines are skipped without becoming data. lineNumber still counts
                // them, so warnings name the physical line.
                if (line.Length == 0 || line[0] == '#') continue;

                if (firstDataLine)
                {
                    firstDataLine = false;
                    if (line == TableHeader) continue;
                }

                // AddRow files the row itself and returns null, or returns a reason and files
                // nothing.
                string problem = AddRow(line);
                if (problem == null)
                {
                    _loadedRows++;
                    continue;
                }

                if (warnings == null) warnings = new List<string>();
                warnings.Add("line " + lineNumber.ToString(CultureInfo.InvariantCulture) + ": " + problem);
            }

            // Every non-null reason is one dropped row, so the dropped count equals the number of
            // warnings.
            _droppedRows = warnings == null ? 0 : warnings.Count;

            if (warnings != null)
            {
                // Only the first five reasons go into one warning. With 7 drops, the warning lists
                // lines for drops 1 to 5 and ends "; ...", and drops 6 and 7 go to Miss one line
                // each.
                Warn?.Invoke("GCO text: the Chinese table dropped "
                    + warnings.Count.ToString(CultureInfo.InvariantCulture)
                    + " row(s), which show in English: "
                    + string.Join("; ", warnings.GetRange(0, Math.Min(5, warnings.Count)).ToArray())
                    + (warnings.Count > 5 ? "; ..." : "."));

                for (int i = 5; i < warnings.Count; i++) Miss?.Invoke("GCO text: dropped " + warnings[i]);
            }

            // Logged on every load, even one with zero rows.
            Info?.Invoke("GCO text: zh-CN table: "
                + LoadedRows.ToString(CultureInfo.InvariantCulture) + " rows, "
                + DroppedRows.ToString(CultureInfo.InvariantCulture) + " dropped");
        }

        // null when accepted; a short reason when the row is dropped.
        private static string AddRow(string line)
        {
            // A row needs exactly four tab-separated cells, so a tab inside text must be written
            // as \t, and a trailing tab makes five cells.
            string[] fields = line.Split('\t');
            if (fields.Length != 4)
                return "V1 " + fields.Length.ToString(CultureInfo.InvariantCulture) + " columns, not 4";

            string kind = fields[0];
            string context = fields[1];
            // T rows are plain or contextual strings; F rows are templates with placeholders.
            bool template = kind == "F";
            if (!template && kind != "T")
                return "V1 kind \"" + Shorten(kind) + "\" is not T or F";

            // A template is looked up by English text alone, so it may not have a context.
            if (template && context.Length > 0)
                return "V1 a template row has a context";

            if (context.Length > 0
                && context != ContextBind
                && context != ContextBody
                && context != ContextChoice
                && context != ContextGroup)
                return "V1 context \"" + Shorten(context) + "\" is not bind, body, choice or group";

            // Unescaping happens after splitting, so an escaped \t inside a cell does not split
            // it.
            string english = Unescape(fields[2]);
            string chinese = Unescape(fields[3]);

            if (english.Length == 0) return "V1 empty English";

            string quoted = "\"" + Shorten(english) + "\"";
            // English must be non-empty, and the Chinese must contain something besides
            // whitespace.
            if (chinese.Trim().Length == 0) return "V2 empty Chinese for " + quoted;

            GcoTemplate.Segment[] segments = null;
            if (template)
            {
                List<string> placeholders = new List<string>();
                List<GcoTemplate.Segment> forEnglish = new List<GcoTemplate.Segment>();
                List<GcoTemplate.Segment> forChinese = new List<GcoTemplate.Segment>();

                // The English is parsed first. The Chinese parse then gets the same placeholders
                // list, so both refer to the same argument indexes.
                string problem = GcoTemplate.Parse(english, placeholders, true, forEnglish);
                if (problem != null) return "V3 the English template " + quoted + " " + problem;

                problem = GcoTemplate.Parse(chinese, placeholders, false, forChinese);
                if (problem != null) return "V3 the Chinese of " + quoted + " " + problem;

                // Each placeholder index needs at least one argument segment (Text null) in the
                // Chinese. Order and repeats are allowed.
                for (int i = 0; i < placeholders.Count; i++)
                {
                    bool used = false;
                    foreach (GcoTemplate.Segment segment in forChinese) used |= segment.Text == null && segment.Argument == i;
                    if (!used)
                        return "V3 the Chinese of " + quoted + " leaves out {" + placeholders[i] + "}";
                }

                // Only the Chinese segments are kept on the row.
                segments = forChinese.ToArray();
            }

            // Tags are compared as a multiset, so the Chinese may reorder them but must have each
            // one the same number of times.
            if (!SameItems(Tags(english), Tags(chinese)))
                return "V4 markup tags differ in " + quoted;

            // The raw $ count also catches a $ that forms no token, such as "$5", appearing in
            // only one language.
            if (!SameItems(Tokens(english), Tokens(chinese)) || Count(english, '$') != Count(chinese, '$'))
                return "V5 $ tokens differ in " + quoted;

            // Only the Chinese is checked. A token at the very end of the text counts as ended.
            string unterminated = UnterminatedToken(chinese);
            if (unterminated != null)
                return "V6 " + unterminated + " is not followed by one of Valheim's word ends in the Chinese of " + quoted;

            // Templates skip this check, because their braces are placeholders already checked
            // above.
            if (!template && !SameItems(BraceGroups(english), BraceGroups(chinese)))
                return "V7 {...} groups differ in " + quoted;

            // Duplicates are per table: one English text may appear once in Plain, once in each
            // context and once in Templates. The first row wins and later ones are dropped.
            Dictionary<string, Row> table = template ? Templates : context.Length == 0 ? Plain : ContextRows(context);
            if (table.ContainsKey(english)) return "V8 duplicate " + kind + (context.Length > 0 ? " " + context : string.Empty) + " row " + quoted;

            table[english] = new Row(chinese, segments);
            return null;
        }

        /// <summary>
        /// Creates a context's dictionary the first time a row uses that context.
        /// </summary>
        private static Dictionary<string, Row> ContextRows(string context)
        {
            if (!Contexts.TryGetValue(context, out Dictionary<string, Row> rows))
                Contexts[context] = rows = new Dictionary<string, Row>(StringComparer.Ordinal);
            return rows;
        }

        // The backslash escapes written in the .tsv cell: "\n", "\t", "\r" and "\\".
        // Any other backslash is kept as written.
        private static string Unescape(string text)
        {
            // Text with no backslash is returned as it is, with no copy.
            if (text.IndexOf('\\') < 0) return text;

            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A lone backslash at the very end is kept.
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }

                // Moves past the escape letter. "\q" keeps both characters, and "\\n" decodes to a
                // backslash followed by a literal n.
                char escape = text[++i];
                switch (escape)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\\': sb.Append('\\'); break;
                    default:
                        sb.Append('\\').Append(escape);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds markup tags: '&lt;', an optional '/', one or more ASCII letters, then '&gt;' or
        /// '=' followed later by '&gt;'. "&lt;color=#fff&gt;" is taken whole, while "a &lt; b" and
        /// "&lt;b" at the end of the text are ignored.
        /// </summary>
        private static List<string> Tags(string text)
        {
            List<string> found = new List<string>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '<') continue;

                int start = i + 1;
                if (start < text.Length && text[start] == '/') start++;

                int p = start;
                while (p < text.Length && IsAsciiLetter(text[p])) p++;
                if (p == start || p >= text.Length) continue;

                if (text[p] == '=')
                {
                    // After '=', everything up to the next '>' belongs to the tag, so the search
                    // can run over a long stretch.
                    p = text.IndexOf('>', p);
                    if (p < 0) continue;
                }

                if (text[p] == '>')
                {
                    found.Add(text.Substring(i, p - i + 1));
                    // Scanning resumes after the tag, so a '<' inside an attribute value is not
                    // read as a new tag.
                    i = p;
                }
            }
            return found;
        }

        // The $ tokens a text holds, in order.
        private static List<string> Tokens(string text)
        {
            List<string> found = new List<string>();
            for (int i = 0; i < text.Length; i++)
            {
                // TokenEnd returns i itself when no token starts at i.
                int end = TokenEnd(text, i);
                if (end <= i) continue;

                found.Add(text.Substring(i, end - i));
                // Jumps to the token's last character so the loop resumes just after it.
                i = end - 1;
            }
            return found;
        }

        // The first token that runs straight into a character other than Valheim's
        // word ends, or null; such a row is dropped.
        private static string UnterminatedToken(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                int end = TokenEnd(text, i);
                if (end <= i) continue;

                // For example, a token followed directly by a CJK character or a quote is
                // returned; a space or a comma ends it properly.
                if (end < text.Length && ValheimTokenEnd.IndexOf(text[end]) < 0)
                    return text.Substring(i, end - i);

                i = end - 1;
            }
            return null;
        }

        private static int TokenEnd(string text, int index)
        {
            // A token is '$', then an ASCII letter or underscore, then letters, digits or
            // underscores: "$_a1" is one token and "$5" is none. The result is the index just past
            // the token.
            if (text[index] != '$' || index + 1 >= text.Length) return index;
            if (!IsAsciiLetter(text[index + 1]) && text[index + 1] != '_') return index;

            int p = index + 2;
            while (p < text.Length && (IsAsciiLetter(text[p]) || (text[p] >= '0' && text[p] <= '9') || text[p] == '_')) p++;
            return p;
        }

        /// <summary>
        /// Pairs each '}' with the most recent '{'. A later '{' replaces an earlier one, so "{a{b}"
        /// yields only "{b}", and a '}' with no open brace is ignored.
        /// </summary>
        private static List<string> BraceGroups(string text)
        {
            List<string> found = new List<string>();
            int open = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '{') open = i;
                else if (text[i] == '}' && open >= 0)
                {
                    found.Add(text.Substring(open, i - open + 1));
                    open = -1;
                }
            }
            return found;
        }

        /// <summary>
        /// Compares as multisets by sorting both lists in place, so callers pass freshly built
        /// lists.
        /// </summary>
        private static bool SameItems(List<string> a, List<string> b)
        {
            if (a.Count != b.Count) return false;

            a.Sort(StringComparer.Ordinal);
            b.Sort(StringComparer.Ordinal);
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;

            return true;
        }

        private static int Count(string text, char c)
        {
            int n = 0;
            foreach (char x in text) if (x == c) n++;
            return n;
        }

        /// <summary>
        /// ASCII letters only; accented letters neither start nor continue a tag or token.
        /// </summary>
        private static bool IsAsciiLetter(char c)
        {
            return c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z';
        }

        // A warning names a row by its English text; a row can be long markup.
        private static string Shorten(string text)
        {
            // Newlines are shown as \n so a warning stays on one line; long text is cut to 117
            // characters plus "...", 120 in all.
            string guarded = text.Replace("\n", "\\n");
            return guarded.Length <= 120 ? guarded : guarded.Substring(0, 117) + "...";
        }

        /// <summary>
        /// One accepted table row. Template is null for T rows.
        /// </summary>
        internal sealed class Row
        {
            internal readonly string Chinese;
            internal readonly GcoTemplate.Segment[] Template;

            // 0 unchecked, 1 renders, -1 falls back: computed once by RenderRow.
            internal sbyte Glyphs;

            /// <summary>
            /// Glyphs starts at 0, so each new row is checked by the font filter on first render.
            /// </summary>
            internal Row(string chinese, GcoTemplate.Segment[] template)
            {
                Chinese = chinese;
                Template = template;
            }
        }
    }
}
