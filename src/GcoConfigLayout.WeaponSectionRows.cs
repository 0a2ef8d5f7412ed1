/*
 * Maps configuration entries, each identified by a section name and a key, to layout placements
 * that choose a tab, page, heading, label and sort order for each row. SpecialAttackRows pushes a
 * fixed list of global special-attack rows through a callback the caller supplies. Each Try method
 * inspects one entry and returns a placement, or null when the entry is not its own.
 * TryWeaponSection finds the weapon item from the section text, handles a few whole-item cases,
 * and otherwise hands off to WeaponSubRow. WeaponSubRow splits the key with ParseSlot and routes
 * on the sub-section name to ranking helpers such as SpecialAttackSlot, BlockingRow and
 * ResourcesRow. Ordering is held in small integers, so the gaps chosen in these helpers decide
 * where rows sort relative to each other.
 */
using System;

namespace ZendeTra
{
    internal static partial class GcoConfigLayout
    {
        /// <summary>
        /// Emits the global rows for one special-attack kind through r, in display order: the
        /// enable toggle, then rows specific to the kind, then one multiplier row for each entry in
        /// the multipliers table. Every row goes to the Attacks tab under the given group and
        /// section, with both trailing flags false.
        /// </summary>
        private static void SpecialAttackRows(Action<GcoLayoutTab, string, string, string, string, bool, bool> r, string group, string section, string kind)
        {
            bool running = kind == "running";
            bool jump = kind == "jump";

            // Any kind other than "running" or "jump" selects the roll keys and labels, so only
            // three kinds are told apart here.
            string enableKey = running ? "enablerunningattacks" : jump ? "enablejumpattacks" : "enablerollattacks";
            string enableLabel = running ? "Running attacks" : jump ? "Jump attacks" : "Roll attacks";
            r(GcoLayoutTab.Attacks, group, section, enableKey, enableLabel, false, false);

            // Only running and jump have extra rows; the roll kind goes straight from the toggle
            // to the multipliers.
            if (running)
            {
                r(GcoLayoutTab.Attacks, group, section, "disablerunningattacksonice", "Disabled on ice", false, false);
                r(GcoLayoutTab.Attacks, group, section, "runningattackairbornegraceseconds", "Airborne grace", false, false);
            }
            else if (jump)
            {
                r(GcoLayoutTab.Attacks, group, section, "minimumairbornetimeafterjumpseconds", "Delay after jumping", false, false);
                r(GcoLayoutTab.Attacks, group, section, "minimumairbornetimewithoutjumpseconds", "Delay after falling", false, false);
                r(GcoLayoutTab.Attacks, group, section, "disablejumpattackswhilewearingfeathercape", "Feather Cape disables jump attacks", false, false);
            }

            // Unlike the enable key, the prefix uses kind exactly as given, so for "jump" the
            // damage row key becomes "globaljumpattackdamagemultiplier".
            string prefix = "global" + kind + "attack";
            (string Suffix, string Label)[] multipliers =
            {
                ("damage", "Damage"),
                ("pvpdamage", "PvP damage"),
                ("stagger", "Stagger"),
                ("pvpstagger", "PvP stagger"),
                ("knockbackforce", "Knockback"),
                ("pvpknockbackforce", "PvP knockback"),
                ("hitstopduration", "Hit stop"),
                ("pvphitstopduration", "PvP hit stop"),
                ("staminarate", "Stamina cost"),
                ("adrenaline", "Adrenaline"),
                ("animationspeed", "Attack speed"),
                ("recoveryanimationspeed", "Recovery speed"),
                ("movement", "Movement"),
                ("rotation", "Turn rate"),
                ("lungedistance", "Lunge distance"),
            };
            // Rows appear in array order, so reordering the table reorders the rows; each key is
            // prefix + suffix + "multiplier", e.g. "globalrollattackpvpstaggermultiplier".
            foreach (var multiplier in multipliers)
            {
                r(GcoLayoutTab.Attacks, group, section, prefix + multiplier.Suffix + "multiplier", multiplier.Label, false, false);
            }
        }

        /// <summary>
        /// Looks up a placement in GlobalRows under a composite key; the NUL separator keeps
        /// section and key apart, so "ab"+"c" and "a"+"bc" cannot collide. Returns null when the
        /// key is absent, and otherwise the result of Clone, because callers in this file set
        /// fields on the placement they receive.
        /// </summary>
        private static GcoLayoutPlacement TryGlobalTable(string section, string nkey)
        {
            GcoLayoutPlacement placement;
            if (!GlobalRows.TryGetValue(Normalize(section) + "\0" + nkey, out placement))
            {
                return null;
            }
            return Clone(placement);
        }

        /// <summary>
        /// Handles four sections whose rows are derived from the key instead of a table. The
        /// section name is matched case-insensitively and the prefix ordinally against nkey;
        /// returns null when no rule applies.
        /// </summary>
        private static GcoLayoutPlacement TrySpecialSection(string section, string key, string nkey, string labelOverride)
        {
            if (section.Equals("Crosshair", StringComparison.OrdinalIgnoreCase) && nkey.StartsWith("crosshair", StringComparison.Ordinal))
            {
                // The text after the prefix becomes the reticle suffix, so an nkey of "crosshair"
                // followed by "color" yields the suffix "color".
                return ReticleRow(GcoLayoutTab.Interface, "Crosshair", nkey.Substring("crosshair".Length));
            }
            if (section.Equals("Lock On", StringComparison.OrdinalIgnoreCase) && nkey.StartsWith("lockonsymbol", StringComparison.Ordinal))
            {
                return ReticleRow(GcoLayoutTab.TargetLockOn, "Visuals", nkey.Substring("lockonsymbol".Length));
            }
            if (section.Equals("Controller Overrides", StringComparison.OrdinalIgnoreCase) && nkey.StartsWith("bind", StringComparison.Ordinal))
            {
                // Four characters strip the "bind" prefix from nkey, leaving the action name that
                // ControllerRow groups on; the raw key is passed too because labels are built from
                // it.
                return ControllerRow(key, nkey.Substring(4));
            }
            if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase) && nkey.StartsWith("debug", StringComparison.Ordinal))
            {
                // The command name comes from the raw key, not nkey, so its own spacing and case
                // survive; the first five characters are dropped and the rest trimmed. The label
                // falls back to "Log - " plus the humanized command unless labelOverride is given,
                // and every debug row gets RowOrder 10.
                string command = key.Substring(5).Trim();
                GcoLayoutPlacement placement = Global(GcoLayoutTab.Debug, "Logging", labelOverride ?? "Log - " + Humanize(command));
                placement.RowOrder = 10;
                placement.CommandLabel = command;
                return placement;
            }
            return null;
        }

        /// <summary>
        /// Builds a reticle row whose label and order come from the ReticleRows table, matched on
        /// Item1 against suffix. A suffix missing from the table keeps a humanized label and
        /// RowOrder 99, which sorts it after the listed rows.
        /// </summary>
        private static GcoLayoutPlacement ReticleRow(GcoLayoutTab tab, string group, string suffix)
        {
            int index = Array.FindIndex(ReticleRows, row => row.Item1 == suffix);
            string label = index >= 0 ? ReticleRows[index].Item2 : Humanize(suffix);
            bool lockOn = tab == GcoLayoutTab.TargetLockOn;

            // The lock-on tab puts "Symbol " in front of the label, passes the label through
            // LowerFirst, and uses the heading "Symbol"; the crosshair case keeps the label
            // unchanged under "Custom marker".
            GcoLayoutPlacement placement = Global(tab, group, lockOn ? "Symbol " + LowerFirst(label) : label);
            placement.Heading = lockOn ? "Symbol" : "Custom marker";
            placement.HeadingOrder = 1;
            placement.RowOrder = index >= 0 ? index : 99;
            return placement;
        }

        /// <summary>
        /// Picks a controller group and row order for a bind action. The tests run top to bottom
        /// and the first match wins, so an action listed in two tables lands in the earlier one.
        /// </summary>
        private static GcoLayoutPlacement ControllerRow(string key, string action)
        {
            string group;
            // order is assigned inside each else-if condition by Array.IndexOf; a -1 fails that
            // test and the next table is tried, so only the matching branch leaves its table index
            // in order.
            int order;
            if (action == "gcolockon" || action == "gcolockonhold")
            {
                group = "GCO";
                order = action == "gcolockon" ? 0 : 1;
            }
            else if ((order = Array.IndexOf(ControllerMovement, action)) >= 0)
            {
                group = "Movement & Camera";
            }
            else if ((order = Array.IndexOf(ControllerCombat, action)) >= 0)
            {
                group = "Combat";
            }
            else if (action.StartsWith("hotbar", StringComparison.Ordinal))
            {
                group = "Items & Hotbar";
                // Hotbar actions are tested before ControllerItems and take their order from
                // HotbarOrder, whose largest result is 19.
                order = HotbarOrder(action);
            }
            else if ((order = Array.IndexOf(ControllerItems, action)) >= 0)
            {
                group = "Items & Hotbar";
                // The offset of 20 places item actions after every hotbar row, since HotbarOrder
                // never exceeds 19 (slot 9 plus the alt bit).
                order += 20;
            }
            else if ((order = Array.IndexOf(ControllerBuilding, action)) >= 0)
            {
                group = "Building";
            }
            else if ((order = Array.IndexOf(ControllerMap, action)) >= 0)
            {
                group = "Map";
            }
            else if ((order = Array.IndexOf(ControllerMenus, action)) >= 0)
            {
                group = "Menus & Chat";
            }
            else if ((order = Array.IndexOf(ControllerRadial, action)) >= 0)
            {
                group = "Radial & Emotes";
            }
            else
            {
                // Actions found in no table land in "Raw Buttons" with a shared order of 50, so
                // they tie with one another.
                group = "Raw Buttons";
                order = 50;
            }

            string label;
            switch (action)
            {
                case "gcolockon":
                    label = "GCO target lock-on (toggle)";
                    break;
                case "gcolockonhold":
                    label = "GCO target lock-on (hold)";
                    break;
                case "gp":
                    label = "Forsaken power";
                    break;
                case "joygp":
                    label = "Joy forsaken power";
                    break;
                default:
                    // Default labels humanize the raw key with its first five characters removed;
                    // keys of five characters or fewer are humanized whole.
                    label = Humanize(key.Length > 5 ? key.Substring(5) : key);
                    break;
            }

            GcoLayoutPlacement placement = Global(GcoLayoutTab.Controller, group, label);
            // Adding one makes the first entry of each table RowOrder 1, and gives raw buttons 51.
            placement.RowOrder = order + 1;
            return placement;
        }

        /// <summary>
        /// Ranks hotbar binds two to a slot: the character after "hotbar" (index 6) is the slot
        /// digit, and an "alt" ending adds one. "hotbar3" gives 6 and "hotbar3alt" gives 7; with no
        /// digit at that position the slot counts as 9, giving 18 or 19. Only one digit is read, so
        /// "hotbar12" ranks as slot 1.
        /// </summary>
        private static int HotbarOrder(string action)
        {
            int slot = action.Length > 6 && char.IsDigit(action[6]) ? action[6] - '0' : 9;
            int alt = action.EndsWith("alt", StringComparison.Ordinal) ? 1 : 0;
            return slot * 2 + alt;
        }

        /// <summary>
        /// Finds the weapon item a section belongs to and the sub-page after its base name, then
        /// routes the key. Staff items are tried first, on exact section names only; non-staff
        /// items are tried afterward in WeaponItems order, and the first match wins. Returns null
        /// when no item matches.
        /// </summary>
        private static GcoLayoutPlacement TryWeaponSection(string section, string key, string nkey)
        {
            GcoLayoutWeaponItem item = null;
            string sub = string.Empty;

            foreach (GcoLayoutWeaponItem candidate in WeaponItems)
            {
                if (candidate.Staff && section.Equals(candidate.SectionBase, StringComparison.OrdinalIgnoreCase))
                {
                    item = candidate;
                    break;
                }
            }

            if (item == null)
            {
                foreach (GcoLayoutWeaponItem candidate in WeaponItems)
                {
                    if (candidate.Staff)
                    {
                        continue;
                    }
                    // SledgesAlt accepts any section that starts with its base, with or without a
                    // separator, so it never reaches the exact or " - " rules below.
                    if (candidate.Id == "SledgesAlt")
                    {
                        if (!section.StartsWith(candidate.SectionBase, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        item = candidate;
                        // The remainder is trimmed and a leading "- " removed, so base + " -
                        // Animation" and base + "Animation" both give the sub-page "Animation".
                        sub = section.Substring(candidate.SectionBase.Length).Trim();
                        if (sub.StartsWith("- ", StringComparison.Ordinal))
                        {
                            sub = sub.Substring(2);
                        }
                        break;
                    }
                    // A bare base name leaves sub empty, which reaches the default case of
                    // WeaponSubRow unless an earlier rule here claims the key.
                    if (section.Equals(candidate.SectionBase, StringComparison.OrdinalIgnoreCase))
                    {
                        item = candidate;
                        break;
                    }
                    if (section.StartsWith(candidate.SectionBase + " - ", StringComparison.OrdinalIgnoreCase))
                    {
                        item = candidate;
                        // Three characters skip the " - " separator, e.g. base + " - Hit Ray"
                        // yields the sub-page "Hit Ray".
                        sub = section.Substring(candidate.SectionBase.Length + 3).Trim();
                        break;
                    }
                }
            }

            if (item == null)
            {
                return null;
            }

            // Tool keys on the Equipment Movement sub-page of Other move to the Tools item when
            // ItemById finds one; otherwise they stay with Other.
            if (item.Id == "Other" && sub == "Equipment Movement" && nkey.Contains("tool"))
            {
                item = ItemById("Tools") ?? item;
            }

            if (nkey == "resetthisweapontypetovanilla")
            {
                // Staff items pass an empty page name and the others "General". When IdentityTitle
                // differs from Title, CommandLabel repeats the text with IdentityTitle.
                GcoLayoutPlacement reset = WeaponRow(item, item.Staff ? string.Empty : "General", "Reset to vanilla", 1, "Reset all " + item.Title + " settings to vanilla", 0);
                if (item.IdentityTitle != item.Title)
                {
                    reset.CommandLabel = "Reset all " + item.IdentityTitle + " settings to vanilla";
                }
                return reset;
            }

            // Staff sections skip sub-page routing entirely and are handled by StaffRow.
            if (item.Staff)
            {
                return StaffRow(item, key, nkey);
            }
            if (item.Id == "DualWield")
            {
                // Dual-wield and throwable rows ignore the sub-page and sit in one flat list,
                // ordered by their own tables.
                return WeaponRow(item, string.Empty, string.Empty, 0, DualWieldLabel(nkey, key), DualWieldOrder(nkey));
            }
            if (item.Id == "Throwables")
            {
                // A key missing from ThrowableKeys gets IndexOf -1 plus one, i.e. 0, which sorts
                // it ahead of the listed keys, whose orders start at 1.
                return WeaponRow(item, string.Empty, string.Empty, 0, ThrowableLabel(nkey, key), Array.IndexOf(ThrowableKeys, nkey) + 1);
            }
            if ((item.Id == "Sledges" || item.Id == "Spears") && sub == "Animation" && nkey == "usealternatemoveset")
            {
                // The moveset toggle moves from the Animation sub-page to the General page; only
                // sledges mark it Beta.
                GcoLayoutPlacement moveset = WeaponRow(item, "General", "Moveset", 2, item.Id == "Spears" ? "Alternate spear moveset" : "Use alternate moveset", 0);
                moveset.Beta = item.Id == "Sledges";
                return moveset;
            }

            return WeaponSubRow(item, sub, key, nkey);
        }

        /// <summary>
        /// Gives fixed labels to four known throwable keys; any other key gets its raw key
        /// humanized.
        /// </summary>
        private static string ThrowableLabel(string nkey, string key)
        {
            switch (nkey)
            {
                case "staminaconsumptionrate":
                    return "Stamina cost";
                case "damagemultiplier":
                    return "Damage";
                case "projectilespeedmultiplier":
                    return "Projectile speed";
                case "throwanimationspeedmultiplier":
                    return "Throw speed";
                default:
                    return Humanize(key);
            }
        }

        private static string DualWieldLabel(string nkey, string key)
        {
            switch (nkey)
            {
                case "usegcodualwieldconfigoverwrite":
                    return "Use GCO dual wield config overwrite";
                case "usegcodualwieldskillscaling":
                    return "Use GCO dual wield skill scaling";
                case "usegcosalternatestaminacalculation":
                    return "Use GCO's alternate stamina calculation";
                default:
                    return Humanize(key);
            }
        }

        /// <summary>
        /// Orders the three GCO switches 1 to 3 and puts every other dual-wield key at 10, after
        /// them and tied with one another.
        /// </summary>
        private static int DualWieldOrder(string nkey)
        {
            switch (nkey)
            {
                case "usegcodualwieldconfigoverwrite":
                    return 1;
                case "usegcodualwieldskillscaling":
                    return 2;
                case "usegcosalternatestaminacalculation":
                    return 3;
                default:
                    return 10;
            }
        }

        /// <summary>
        /// Builds a row for an ordinary weapon sub-page. ParseSlot splits the raw key into a slot
        /// name, its order, a modded flag and the remaining text. nrest, the normalized remainder,
        /// drives every ranking test below, while rest is mostly passed on as the label.
        /// </summary>
        private static GcoLayoutPlacement WeaponSubRow(GcoLayoutWeaponItem item, string sub, string key, string nkey)
        {
            string slot;
            int slotOrder;
            bool modded;
            string rest;
            ParseSlot(key, out slot, out slotOrder, out modded, out rest);
            string nrest = Normalize(rest);

            bool runningKey = nkey.StartsWith("runningattack", StringComparison.Ordinal);
            bool jumpKey = nkey.StartsWith("jumpattack", StringComparison.Ordinal);
            bool rollKey = nkey.StartsWith("rollattack", StringComparison.Ordinal);
            // Special-attack keys are recognised by their nkey prefix even when filed under
            // another sub-page, and go to the page named after their kind, so they never reach the
            // generic cases.
            if (sub != "Running Attack" && sub != "Jump Attack" && sub != "Roll Attack" && (runningKey || jumpKey || rollKey))
            {
                return SpecialAttackRow(item, runningKey ? "Running Attack" : jumpKey ? "Jump Attack" : "Roll Attack", key, nkey);
            }

            switch (sub)
            {
                case "Running Attack":
                case "Jump Attack":
                case "Roll Attack":
                    return SpecialAttackRow(item, sub, key, nkey);

                case "Destruction":
                case "Damage":
                {
                    // Chop and pickaxe keys share a "Materials" heading; a key containing both
                    // counts as chop (order 0).
                    if (nrest.Contains("chop") || nrest.Contains("pickaxe"))
                    {
                        return Slotted(item, "Damage", "Materials", 1, rest, slot, slotOrder, modded, nrest.Contains("chop") ? 0 : 1);
                    }
                    if (nrest.Contains("damagetobuilding"))
                    {
                        return Slotted(item, "Damage", "Buildings", 2, rest, slot, slotOrder, modded, 0);
                    }
                    // These keys get a rebuilt label: "PvP " plus the capitalized text after the
                    // first four characters of rest. Order 41 puts them after the lightning-chain
                    // rows at 40.
                    if (nrest.StartsWith("pvphimminafl", StringComparison.Ordinal))
                    {
                        return Slotted(item, "Damage", "Damage", 0, "PvP " + Capitalize(rest.Substring("PvP ".Length)), slot, slotOrder, modded, 41);
                    }
                    // Tested in sequence, so a "basedamage" key stays at 0 even if it also
                    // mentions airborne; general damage rows sit at 10, leaving 11 free for damage
                    // rows from the PvP sub-page.
                    int order = nrest.StartsWith("basedamage", StringComparison.Ordinal) ? 0
                        : nrest.Contains("airborne") ? 30
                        : nrest.Contains("lightningchain") ? 40
                        : 10;
                    return Slotted(item, "Damage", "Damage", 0, rest, slot, slotOrder, modded, order);
                }

                case "PvP":
                {
                    // The PvP sub-page spreads its keys over three pages: damage, blocking (ranked
                    // by BlockingOrder, which gives pvpblockarmor keys 1) and stagger.
                    if (nrest.Contains("pvpdamage"))
                    {
                        return Slotted(item, "Damage", "Damage", 0, rest, slot, slotOrder, modded, 11);
                    }
                    if (nrest.Contains("pvpblockarmor"))
                    {
                        return Slotted(item, "Blocking", "Block", 0, rest, slot, slotOrder, modded, BlockingOrder(nrest));
                    }
                    int order = nrest.Contains("canbestaggeredwhenparried") ? 6
                        : nrest.Contains("canbeparried") ? 5
                        : nrest.Contains("duration") ? 3
                        : 2;
                    return Slotted(item, "Stagger", "Stagger", 0, rest, slot, slotOrder, modded, order);
                }

                case "Stagger":
                    // Bonus damage against staggered enemies moves to the Bonuses page under
                    // "Execution". Other stagger keys rank mode 0, general 1 and airborne 4,
                    // leaving 2, 3, 5 and 6 for the stagger rows from the PvP sub-page.
                    if (nrest.Contains("damagetostaggeredenemy"))
                    {
                        return Slotted(item, "Bonuses", "Execution", 2, rest, slot, slotOrder, modded, 0);
                    }
                    return Slotted(item, "Stagger", "Stagger", 0, rest, slot, slotOrder, modded, nrest.Contains("mode") ? 0 : nrest.Contains("airborne") ? 4 : 1);

                case "Knockback":
                    // Knockback-taken keys go to the hyperarmor heading at 6 and 7; knockback
                    // dealt stays on its own page, with PvP after the base value.
                    if (nrest.Contains("taken"))
                    {
                        return Slotted(item, "Hyperarmor", "Hyperarmor", 0, rest, slot, slotOrder, modded, nrest.Contains("pvp") ? 7 : 6);
                    }
                    return Slotted(item, "Knockback", "Knockback", 0, rest, slot, slotOrder, modded, nrest.Contains("pvp") ? 1 : 0);

                case "Counter Damage":
                    return Slotted(item, "Bonuses", "Counter", 3, rest, slot, slotOrder, modded, nrest.Contains("enabled") ? 0 : nrest.Contains("pvp") ? 2 : 1);

                case "Backstab":
                {
                    // "ding" keys are kept out of order 0 even when they contain "enabled", so
                    // they rank 3, unless they also contain "pvp", which is tested first and gives
                    // 2.
                    int order = nrest.Contains("enabled") && !nrest.Contains("ding") ? 0
                        : nrest.Contains("pvp") ? 2
                        : nrest.Contains("ding") ? 3
                        : nrest.Contains("stagger") ? 4
                        : 1;
                    return Slotted(item, "Bonuses", "Flank", 1, rest, slot, slotOrder, modded, order);
                }

                case "Stealth":
                case "Sneak":
                    // The Stealth and Sneak sub-pages share the "Sneak" heading: keys containing
                    // "start" rank 1, "hitnoise" 2, and all others 0.
                    return Slotted(item, "Bonuses", "Sneak", 0, rest, slot, slotOrder, modded, nrest.Contains("start") ? 1 : nrest.Contains("hitnoise") ? 2 : 0);

                case "Hyperarmor":
                {
                    GcoLayoutPlacement placement = Slotted(item, "Hyperarmor", "Hyperarmor", 0, rest, slot, slotOrder, modded, HyperarmorOrder(nrest));
                    // Balanced hyperarmor start keys are flagged Beta after placement.
                    if (nrest.Contains("balancedhyperarmorstart"))
                    {
                        placement.Beta = true;
                    }
                    return placement;
                }

                case "Attack Movement":
                    return Slotted(item, "Motion", "Movement and lunge", 0, rest, slot, slotOrder, modded, MovementOrder(nrest));

                case "Attack Rotation":
                {
                    // Plain rotation keys come first, lock-on turning second and airborne turning
                    // third.
                    int order = nrest.StartsWith("airborne", StringComparison.Ordinal) ? 2
                        : nrest.StartsWith("lock", StringComparison.Ordinal) ? 1
                        : 0;
                    return Slotted(item, "Motion", "Turning", 1, rest, slot, slotOrder, modded, order);
                }

                case "Equipment Movement":
                    return Slotted(item, "Motion", "Equipment movement", 2, rest, slot, slotOrder, modded, nrest.StartsWith("usecustom", StringComparison.Ordinal) ? 0 : 1);

                case "Animation":
                    // Two roll-related animation keys get fixed labels under a "Roll recovery"
                    // heading instead of the parsed remainder.
                    if (nrest == "allowattackduringroll")
                    {
                        return Slotted(item, "Attack Animation", "Roll recovery", 3, "Allow attack during roll", slot, slotOrder, modded, 0);
                    }
                    if (nrest == "rollactiondelayseconds")
                    {
                        return Slotted(item, "Attack Animation", "Roll recovery", 3, "Attack delay after roll i-frames", slot, slotOrder, modded, 1);
                    }
                    return Slotted(item, "Attack Animation", "Animation", 0, rest, slot, slotOrder, modded, nrest.StartsWith("recovery", StringComparison.Ordinal) ? 1 : 0);

                case "Block Cancel":
                    return Slotted(item, "Attack Animation", "Block cancel", 1, rest, slot, slotOrder, modded, nrest.EndsWith("mode", StringComparison.Ordinal) ? 0 : 1);

                case "Hit Stop":
                    return Slotted(item, "Attack Animation", "Hit stop", 2, rest, slot, slotOrder, modded, nrest.Contains("pvp") ? 1 : 0);

                case "Hit Ray":
                    // Direct-hit-ray keys get their own heading and are ranked by DirectRayOrder
                    // from the full nkey; other hit-ray keys are ranked by HitRayOrder on nrest.
                    if (nrest.Contains("directhitray"))
                    {
                        return Slotted(item, "Hit Detection", "Direct hit rays", 1, rest, slot, slotOrder, modded, DirectRayOrder(nkey));
                    }
                    return Slotted(item, "Hit Detection", "Hit rays", 0, rest, slot, slotOrder, modded, HitRayOrder(nrest));

                case "Multi Target Penalty":
                    return Slotted(item, "Hit Detection", "Targets", 2, rest, slot, slotOrder, modded, TargetsOrder(nrest));

                case "Blocking":
                    return BlockingRow(item, "Blocking", rest, nrest, slot, slotOrder, modded);

                case "Resources":
                case "Durability":
                    return ResourcesRow(item, rest, nrest, slot, slotOrder, modded);

                case "Effects":
                    return EffectsRow(item, key, nkey);

                case "Ranged":
                    // The roll keys on the Ranged sub-page skip slotting and go through WeaponRow
                    // with fixed labels; the delay and window rows both use order 2.
                    if (nrest == "allowattackduringroll")
                    {
                        return WeaponRow(item, "Ranged", string.Empty, 0, "Allow attack during roll", 1);
                    }
                    if (nrest == "rollactiondelayseconds")
                    {
                        return WeaponRow(item, "Ranged", string.Empty, 0, "Attack delay after roll i-frames", 2);
                    }
                    if (nrest == "rollactionwindowseconds")
                    {
                        return WeaponRow(item, "Ranged", string.Empty, 0, "Roll action window after i-frames", 2);
                    }
                    // Spears file their ranged keys under a "Throwing" page, and other items under
                    // "Ranged".
                    return Slotted(item, item.Id == "Spears" ? "Throwing" : "Ranged", string.Empty, 0, rest, slot, slotOrder, modded, RangedOrder(nrest));

                case "Grappling":
                    return Slotted(item, "Grappling", string.Empty, 0, rest, slot, slotOrder, modded, nrest.StartsWith("range", StringComparison.Ordinal) ? 0 : 1);

                case "AOE":
                    return Slotted(item, "Area Attack", string.Empty, 0, rest, slot, slotOrder, modded, 0);

                default:
                {
                    // Unrecognised sub-pages fall back to the General page, heading "Other", order
                    // 50, and Placed is cleared on the result.
                    GcoLayoutPlacement placement = Slotted(item, "General", "Other", 9, rest, slot, slotOrder, modded, 50);
                    placement.Placed = false;
                    return placement;
                }
            }
        }

        /// <summary>
        /// Builds a row on a Running, Jump or Roll Attack page. The label starts as the raw key
        /// minus a case-insensitive kind prefix, enable keys become "Enabled", and a few suffixes
        /// get fixed labels. SpecialAttackSlot then supplies the heading and its two orders, and
        /// WeaponLabel formats the label.
        /// </summary>
        private static GcoLayoutPlacement SpecialAttackRow(GcoLayoutWeaponItem item, string page, string key, string nkey)
        {
            bool running = page == "Running Attack";
            bool jump = page == "Jump Attack";
            string keyPrefix = running ? "runningattack" : jump ? "jumpattack" : "rollattack";
            // A page other than running or jump selects the roll prefixes, matching how
            // SpecialAttackRows treats its kind.
            string labelPrefix = running ? "Running attack " : jump ? "Jump attack " : "Roll attack ";

            string label = key;
            if (label.StartsWith(labelPrefix, StringComparison.OrdinalIgnoreCase))
            {
                label = label.Substring(labelPrefix.Length);
            }
            else if (nkey == "enablerunningattack" || nkey == "enablejumpattack" || nkey == "enablerollattack")
            {
                label = "Enabled";
            }

            // The kind prefix is cut from nkey, e.g. "jumpattackdamagemultiplier" becomes
            // "damagemultiplier", which SpecialAttackSlot ranks as ("Damage", 1, 0); a key without
            // the prefix is ranked whole.
            string suffix = nkey.StartsWith(keyPrefix, StringComparison.Ordinal) ? nkey.Substring(keyPrefix.Length) : nkey;
            if (suffix == "used")
            {
                label = "Attack used";
            }
            else if (suffix == "startdelayseconds")
            {
                label = "Start delay after roll i-frames";
            }
            else if (suffix == "snaptolookdirection")
            {
                label = "Snap to attack direction";
            }
            else if (suffix.EndsWith("effectchancemultiplier", StringComparison.Ordinal))
            {
                label = suffix.StartsWith("pvp", StringComparison.Ordinal) ? "PvP effect chance scale" : "Effect chance scale";
            }

            var placementSlot = SpecialAttackSlot(suffix);
            GcoLayoutPlacement placement = WeaponRow(item, page, placementSlot.Item1, placementSlot.Item2, WeaponLabel(label), placementSlot.Item3);
            if (suffix.Contains("consumestaminaonswing"))
            {
                placement.Beta = true;
            }
            if (suffix.Contains("balancedhyperarmorstart"))
            {
                placement.Beta = true;
            }
            // Rows for DualAxes on the running and jump pages get PageBeta; the roll page does
            // not.
            if (item.Id == "DualAxes" && page != "Roll Attack")
            {
                placement.PageBeta = true;
            }
            return placement;
        }

        /// <summary>
        /// Ranks a special-attack suffix into (heading, heading order, row order). The tests run in
        /// sequence and the first hit wins, so their order decides keys that match several.
        /// </summary>
        private static (string, int, int) SpecialAttackSlot(string n)
        {
            // Checked first, so effect-chance keys never fall into the later tests; their PvP
            // variants follow at 1.
            if (n.EndsWith("effectchancemultiplier", StringComparison.Ordinal))
            {
                return ("Effects", 9, n.StartsWith("pvp", StringComparison.Ordinal) ? 1 : 0);
            }
            if (n.StartsWith("enable", StringComparison.Ordinal))
            {
                return ("Activation", 0, 0);
            }
            if (n == "used")
            {
                return ("Activation", 0, 1);
            }
            if (n == "startdelayseconds")
            {
                return ("Activation", 0, 2);
            }
            // Two pairs share a row order: "used" and "allowattackduringroll" at 1, and
            // "startdelayseconds" and the minimum velocity keys at 2.
            if (n == "allowattackduringroll")
            {
                return ("Activation", 0, 1);
            }
            if (n == "snaptolookdirection")
            {
                return ("Motion", 5, 6);
            }
            if (n.StartsWith("minimumvelocity", StringComparison.Ordinal))
            {
                return ("Activation", 0, 2);
            }
            if (n.StartsWith("restrictionmode", StringComparison.Ordinal))
            {
                return ("Activation", 0, 3);
            }
            if (n.Contains("consumestaminaonswing"))
            {
                return ("Activation", 0, 4);
            }
            if (n.Contains("hyperarmor"))
            {
                return ("Hyperarmor", 4, HyperarmorOrder(n));
            }
            if (n.Contains("hitray") || n.Contains("hitbox") || n.Contains("multitarget") || n.Contains("multihit") || n.Contains("hitthrough"))
            {
                // The offsets lift multi-target, multi-hit, mob and wall rows above the plain
                // hit-ray rows; the offset is added to whatever HitRayOrder returns for the same
                // key.
                int extra = n.Contains("multitarget") ? 10
                    : n.Contains("multihit") ? 11
                    : n.Contains("mobs") ? 12
                    : n.Contains("walls") ? 13
                    : 0;
                return ("Hit detection", 7, HitRayOrder(n) + extra);
            }
            if (n.Contains("animationspeed") || n.Contains("blockcancel") || n.Contains("hitstop"))
            {
                // "animationspeed" ranks 0 and "recoveryanimationspeed" 1, block cancel mode 2 and
                // other block-cancel keys 3, then hit stop at 4 with PvP at 5.
                int order = n.StartsWith("animation", StringComparison.Ordinal) ? 0
                    : n.StartsWith("recovery", StringComparison.Ordinal) ? 1
                    : n.Contains("blockcancelmode") ? 2
                    : n.Contains("blockcancel") ? 3
                    : n.Contains("pvp") ? 5
                    : 4;
                return ("Attack animation", 6, order);
            }
            if (n.Contains("movement") || n.Contains("rotation") || n.Contains("lunge"))
            {
                int order = n.StartsWith("movementmodifier", StringComparison.Ordinal) ? 0
                    : n.StartsWith("movementapplication", StringComparison.Ordinal) ? 1
                    : n.StartsWith("rotation", StringComparison.Ordinal) ? 2
                    : n.StartsWith("lock", StringComparison.Ordinal) ? 3
                    : n.Contains("lungedistance") ? 4
                    : 5;
                return ("Motion", 5, order);
            }
            if (n.Contains("staminarate") || n.Contains("adrenaline"))
            {
                return ("Resources", 8, n.Contains("stamina") ? 0 : 1);
            }
            // Tested before the stagger group, so "damagetostaggeredenemy", which contains
            // "stagger", lands in Bonuses at order 6.
            if (n.Contains("sneak") || n.Contains("noise") || n.Contains("counter") || n.Contains("staggeredenemy"))
            {
                int order = n.Contains("sneak") ? 0
                    : n.Contains("startnoise") ? 1
                    : n.Contains("hitnoise") ? 2
                    : n.StartsWith("counterdamageenabled", StringComparison.Ordinal) ? 3
                    : n.StartsWith("counterdamage", StringComparison.Ordinal) ? 4
                    : n.StartsWith("pvpcounter", StringComparison.Ordinal) ? 5
                    : 6;
                return ("Bonuses", 3, order);
            }
            // The parry flags come before the generic stagger test because
            // "canbestaggeredwhenparried" contains "stagger" and would otherwise be ranked there.
            if (n.Contains("canbeparried"))
            {
                return ("Stagger and knockback", 2, 5);
            }
            if (n.Contains("canbestaggeredwhenparried"))
            {
                return ("Stagger and knockback", 2, 6);
            }
            if (n.Contains("stagger") || n.Contains("knockback"))
            {
                int order = n.StartsWith("staggermultiplier", StringComparison.Ordinal) ? 0
                    : n.StartsWith("pvpstaggermultiplier", StringComparison.Ordinal) ? 1
                    : n.StartsWith("pvpstaggerduration", StringComparison.Ordinal) ? 2
                    : n.StartsWith("knockback", StringComparison.Ordinal) ? 3
                    : 4;
                return ("Stagger and knockback", 2, order);
            }

            // Anything left is treated as damage: base damage 0, PvP damage 1, chop 2, pickaxe 3,
            // building 4, and 9 for anything unmatched.
            int damageOrder = n.StartsWith("damagemultiplier", StringComparison.Ordinal) ? 0
                : n.StartsWith("pvpdamage", StringComparison.Ordinal) ? 1
                : n.StartsWith("chop", StringComparison.Ordinal) ? 2
                : n.StartsWith("pickaxe", StringComparison.Ordinal) ? 3
                : n.Contains("building") ? 4
                : 9;
            return ("Damage", 1, damageOrder);
        }

        /// <summary>
        /// Routes a blocking key to a heading on the given page. Exact keys are handled first with
        /// fixed labels. The PvP parry stagger key is caught before the generic parry test, so it
        /// keeps its own label and order 6. The generic parry test skips "running" keys so they
        /// reach the Movement heading.
        /// </summary>
        private static GcoLayoutPlacement BlockingRow(GcoLayoutWeaponItem item, string page, string rest, string nrest, string slot, int slotOrder, bool modded)
        {
            if (nrest == "blockstaminaflatcost")
            {
                // Order 4 matches what BlockingOrder gives any "blockstamina" key, so this row
                // sits with the other block stamina rows.
                return Slotted(item, page, "Block", 0, "Flat block stamina cost", slot, slotOrder, modded, 4);
            }
            if (nrest == "parrystaminaconsumptionrate" || nrest == "pvpparrystaminaconsumptionrate")
            {
                bool pvp = nrest.StartsWith("pvp", StringComparison.Ordinal);
                return Slotted(item, page, "Parry", 1, pvp ? "PvP parry stamina cost" : "Parry stamina cost", slot, slotOrder, modded, pvp ? 8 : 7);
            }
            if (nrest.Contains("damagetakenonblockedhit"))
            {
                // Blocked-hit damage rows are ordered by the first BlockedDamageTypes entry that
                // nrest starts with; no match gives 20, after the listed types.
                int index = Array.FindIndex(BlockedDamageTypes, type => nrest.StartsWith(type, StringComparison.Ordinal));
                return Slotted(item, page, "Blocked-hit damage", 3, rest, slot, slotOrder, modded, index < 0 ? 20 : index);
            }
            if (nrest.Contains("soulslike"))
            {
                return Slotted(item, page, "Souls-like guard", 4, rest, slot, slotOrder, modded, nrest.Contains("break") ? 0 : nrest.Contains("mode") ? 1 : 2);
            }
            if (nrest.StartsWith("pvpparrystaggertaken", StringComparison.Ordinal))
            {
                return Slotted(item, page, "Parry", 1, "PvP stagger taken on parry", slot, slotOrder, modded, 6);
            }
            if (nrest.Contains("parry") && !nrest.Contains("running"))
            {
                // Parry ranking: "canparry" keys 0, bonus 1, PvP 2, window 3, others 4, and any
                // key mentioning "active" 5; stagger taken at 6 and the stamina costs at 7 and 8
                // follow.
                int order = nrest.StartsWith("canparry", StringComparison.Ordinal) ? 0
                    : nrest.Contains("active") ? 5
                    : nrest.StartsWith("pvp", StringComparison.Ordinal) ? 2
                    : nrest.Contains("bonus") ? 1
                    : nrest.Contains("window") ? 3
                    : 4;
                return Slotted(item, page, "Parry", 1, rest, slot, slotOrder, modded, order);
            }
            if (nrest.Contains("running") || nrest.StartsWith("blockingmovement", StringComparison.Ordinal))
            {
                // Blocking movement keys rank 0, enable keys 1 and other running keys 2.
                int order = nrest.StartsWith("blockingmovement", StringComparison.Ordinal) ? 0
                    : nrest.StartsWith("enable", StringComparison.Ordinal) ? 1
                    : 2;
                return Slotted(item, page, "Movement", 2, rest, slot, slotOrder, modded, order);
            }
            return Slotted(item, page, "Block", 0, rest, slot, slotOrder, modded, BlockingOrder(nrest));
        }

        /// <summary>
        /// Fixed ranking by prefix, 0 to 10, with 20 for anything unmatched. Each PvP prefix needs
        /// its own test because "pvpblockarmor" does not start with "blockarmor"; likewise
        /// "blockingstaminaregen" does not match "blockstamina" and reaches its own test.
        /// </summary>
        private static int BlockingOrder(string n)
        {
            if (n.StartsWith("blockarmor", StringComparison.Ordinal))
            {
                return 0;
            }
            if (n.StartsWith("pvpblockarmor", StringComparison.Ordinal))
            {
                return 1;
            }
            if (n.StartsWith("blockforce", StringComparison.Ordinal))
            {
                return 2;
            }
            if (n.StartsWith("pvpblockforce", StringComparison.Ordinal))
            {
                return 3;
            }
            if (n.StartsWith("blockstamina", StringComparison.Ordinal))
            {
                return 4;
            }
            if (n.StartsWith("blockingstaminaregen", StringComparison.Ordinal))
            {
                return 5;
            }
            if (n.StartsWith("blockbreak", StringComparison.Ordinal))
            {
                return 6;
            }
            if (n.StartsWith("pvpblockbreak", StringComparison.Ordinal))
            {
                return 7;
            }
            if (n.StartsWith("effectiveblockangle", StringComparison.Ordinal))
            {
                return 8;
            }
            if (n.StartsWith("knockbacktakenwhileblocking", StringComparison.Ordinal))
            {
                return 9;
            }
            if (n.StartsWith("movementmodifier", StringComparison.Ordinal))
            {
                return 10;
            }
            return 20;
        }

        /// <summary>
        /// Places a resources or durability key on the Resources page. The base stamina rate gets
        /// order -1 so it sorts ahead of every ranked stamina row at 0.
        /// </summary>
        private static GcoLayoutPlacement ResourcesRow(GcoLayoutWeaponItem item, string rest, string nrest, string slot, int slotOrder, bool modded)
        {
            if (nrest == "basestaminaratemultiplier")
            {
                return WeaponRow(item, "Resources", "Stamina and adrenaline", 0, "Base stamina rate", -1);
            }
            // Durability ranking: "unbreakable" 0, consumption or burn-rate keys 1, other keys
            // starting with "base" 2, and the rest 3.
            if (nrest.Contains("durability") || nrest == "unbreakable")
            {
                int durabilityOrder = nrest == "unbreakable" ? 0
                    : nrest.Contains("consumption") ? 1
                    : nrest.StartsWith("base", StringComparison.Ordinal) ? 2
                    : nrest.Contains("burnrate") ? 1
                    : 3;
                return Slotted(item, "Resources", "Durability", 1, rest, slot, slotOrder, modded, durabilityOrder);
            }

            // Stamina keys rank 0, eitr 1, adrenaline 2 and others 3; the base stamina rate
            // returned above and never reaches this test.
            int order = nrest.StartsWith("stamina", StringComparison.Ordinal) || nrest.StartsWith("basestamina", StringComparison.Ordinal) ? 0
                : nrest.StartsWith("eitr", StringComparison.Ordinal) ? 1
                : nrest.StartsWith("adrenaline", StringComparison.Ordinal) ? 2
                : 3;
            GcoLayoutPlacement placement = Slotted(item, "Resources", "Stamina and adrenaline", 0, rest, slot, slotOrder, modded, order);
            // Rows that consume stamina on swing are flagged Beta, as in SpecialAttackRow.
            if (nrest.Contains("consumestaminaonswing"))
            {
                placement.Beta = true;
            }
            return placement;
        }
    }
}
