/*
 * Builds the layout that places each setting on a menu tab and inside a group, keyed by a
 * normalized section name plus a normalized setting key. BuildGlobalRows calls the local function
 * Void once per setting, and loops add families of related rows. Void turns each call into a
 * placement through Global, then sets its flags, labels and legacy link. It takes the placement's
 * row order from a counter per tab and group that every call shares, so the order of the calls
 * decides the order of rows inside each group. The config-version row is the one entry placed by
 * hand: hidden, with row order 999.
 */
using System;
using System.Collections.Generic;

namespace ZendeTra
{
    internal static partial class GcoConfigLayout
    {
        /// <summary>
        /// Every call builds a new dictionary and a new set of counters, and the method writes to
        /// no field, so calling it twice yields two independent tables whose row orders match. Both
        /// collections are captured by the local function Void and exist only for the length of one
        /// call.
        /// </summary>
        private static Dictionary<string, GcoLayoutPlacement> BuildGlobalRows()
        {
            // Keys have the form Normalize(section) + NUL + Normalize(key), compared ordinally, so
            // a lookup matches only if it builds the key the same way. Ordinal comparison is exact
            // and case-sensitive. The NUL keeps the two halves apart, so section "ab" with key "c"
            // does not meet section "a" with key "bc" unless a half itself holds a NUL. A second
            // write to the same key replaces the first placement.
            var result = new Dictionary<string, GcoLayoutPlacement>(StringComparer.Ordinal);
            // Maps the tab's integer value, a NUL and a group name to the number of rows already
            // placed in that group. Void reads it to hand out RowOrder 0, 1, 2 and so on, and
            // writes it back one higher.
            var counters = new Dictionary<string, int>(StringComparer.Ordinal);
            // The first row of the General tab's "Mod" group, so it gets RowOrder 0. The short
            // label is empty, so CommandLabel stays as Global set it, while the last argument
            // becomes the legacy label.
            Void(GcoLayoutTab.General, "Mod", "General", "applymodoptions", "Enable mod", false, false, "", "Apply mod options");
            // Both Rulesets rows give a short label and a legacy label, so each sets CommandLabel
            // as well as LegacyLabel. They take RowOrder 0 and 1 in call order.
            Void(GcoLayoutTab.General, "Rulesets", "General", "settogooruleset", "Set to recommended (All)", false, false, "Set recommended", "Apply Goo ruleset");
            Void(GcoLayoutTab.General, "Rulesets", "General", "resettovanilla", "Set to vanilla (All)", false, false, "Set vanilla", "Reset to vanilla");
            // "Personal" holds one row, so its counter stops at 1 and the row keeps RowOrder 0.
            Void(GcoLayoutTab.General, "Personal", "General", "beavanillaviking", "Be a vanilla Viking");
            Void(GcoLayoutTab.General, "Config Menu", "General", "language", "Language");
            Void(GcoLayoutTab.General, "Config Menu", "General", "configmenukey", "Menu key");
            Void(GcoLayoutTab.General, "Config Menu", "General", "pausewhileconfigmenuisopen", "Pause while open");
            // Multiplayer rows are numbered in the order they are written: syncconfig 0,
            // lockconfiguration 1, cheatfest 2, broadcastconfigchanges 3, the two localize rows 4
            // and 5, the ping cap 6 and lagcompensation 7.
            Void(GcoLayoutTab.General, "Multiplayer", "General", "syncconfig", "Sync config");
            Void(GcoLayoutTab.General, "Multiplayer", "General", "lockconfiguration", "Lock configuration");
            // The group decides where the row appears and how it is counted, but the section forms
            // the dictionary key. This row sits in the Multiplayer group, yet it is keyed under
            // "Misc", and the next row is keyed under "UI and Icons".
            Void(GcoLayoutTab.General, "Multiplayer", "Misc", "cheatfest", "Cheat Fest");
            Void(GcoLayoutTab.General, "Multiplayer", "UI and Icons", "broadcastconfigchanges", "Broadcast config changes");
            Void(GcoLayoutTab.General, "Multiplayer", "General", "localizedodgeandparrycalculationpve", "Localize dodge and parry calculation (PvE)", false, false, "Localize dodge and parry PvE");
            Void(GcoLayoutTab.General, "Multiplayer", "General", "localizedodgeandparrycalculationpvp", "Localize dodge and parry calculation (PvP)", false, false, "Localize dodge and parry PvP");
            Void(GcoLayoutTab.General, "Multiplayer", "General", "localizationpingcap", "Localization ping cap (ms)", false, false, "Localization ping cap");
            // The first flag is true, so this row is marked Beta. Its short label equals its full
            // label, so CommandLabel is set to the same text.
            Void(GcoLayoutTab.General, "Multiplayer", "General", "lagcompensation", "Lag compensation", true, false, "Lag compensation");
            Void(GcoLayoutTab.General, "Compatibility", "General", "whenstackingfails", "When stacking fails");
            // Built straight through Global rather than through Void, so it sets no Beta, Master
            // or legacy fields and leaves the General/Mod counter alone; applymodoptions therefore
            // keeps RowOrder 0.
            var hiddenVersion = Global(GcoLayoutTab.General, "Mod", "Config version");
            hiddenVersion.Hidden = true;
            // 999 places the row after any group that holds fewer than 999 counted rows, whatever
            // the order of calls.
            hiddenVersion.RowOrder = 999;
            // The key's second half is the literal "configversion", with no Normalize call, so it
            // matches only if Normalize maps the setting key to that same text. Among the rows
            // listed here, no other write uses this key.
            result[Normalize("General") + "\0configversion"] = hiddenVersion;
            // The counter key includes the tab, so the Player tab's "Base Stats" starts again at 0
            // even though it is written after the General rows.
            Void(GcoLayoutTab.Player, "Base Stats", "Stats & Resources", "playerbasehealth", "Base health");
            Void(GcoLayoutTab.Player, "Base Stats", "Stats & Resources", "playerbasestamina", "Base stamina");
            Void(GcoLayoutTab.Player, "Base Stats", "Stats & Resources", "playerbaseeitr", "Base eitr");
            Void(GcoLayoutTab.Player, "Base Stats", "Stats & Resources", "playerbasearmor", "Base armor");
            Void(GcoLayoutTab.Player, "Base Stats", "Stats & Resources", "playerbasecarryweight", "Carry weight");
            Void(GcoLayoutTab.Player, "Base Stats", "Stats & Resources", "playersizemultiplier", "Size");
            // A Master row: second flag true, first flag false, and it opens "Stamina &
            // Adrenaline" at RowOrder 0, ahead of the settings it covers. The same pattern opens
            // the other "Apply GCO … (all weapons)" groups.
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "applymodresources", "Apply GCO resources (all weapons)", false, true);
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "staminarecoveryrate", "Stamina recovery rate");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "staminaregenerationdelayseconds", "Stamina regeneration delay");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "staminaregencurve", "Stamina regeneration curve");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "enablenegativestamina", "Negative stamina");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "negativestaminafloor", "Negative stamina floor");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "negativestaminaactiongate", "Negative stamina action gate");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "runstaminaconsumptionrate", "Run stamina cost");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "jumpstaminaconsumptionrate", "Jump stamina cost");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "rollstaminaconsumptionrate", "Dodge stamina cost");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "crouchstaminaconsumptionrate", "Crouch stamina cost");
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Jump Attacks", "drainrunstaminaduringattacksandairborne", "Drain run stamina during attacks and airborne");
            // A Beta row in the middle of a group. Counting from applymodresources at 0, this row
            // gets 12 and the next one 13.
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "norunstaminaconsumptionoutofcombat", "Free running out of combat", true, false);
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "nojumpstaminaconsumptionoutofcombat", "Free jumping out of combat", true, false);
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "globaladrenalinerate", "Adrenaline rate");
            // Ends "Stamina & Adrenaline" at RowOrder 15 and sets the shorter CommandLabel.
            Void(GcoLayoutTab.Player, "Stamina & Adrenaline", "Stats & Resources", "nostaminaregenerationwhileairborne", "No stamina regeneration while airborne", false, false, "No airborne stamina regen");
            Void(GcoLayoutTab.Player, "Eitr & Healing", "Stats & Resources", "playerbaseeitrregenrate", "Eitr regeneration");
            Void(GcoLayoutTab.Player, "Eitr & Healing", "Stats & Resources", "playerhealingrate", "Healing rate");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "musteatuniquefood", "Unique foods required");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "foodhealthmultiplier", "Food health");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "foodstaminamultiplier", "Food stamina");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "foodeitrmultiplier", "Food eitr");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "foodhealingratemultiplier", "Food healing");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "permanentfoodbuffs", "Permanent food");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "permanentmeadbuffs", "Permanent meads");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "permanentrestedbuff", "Permanent Rested");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "noconsumption", "Free consumables");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "meadstaminarecoverybonusmultiplier", "Mead stamina bonus");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "meadeitrrecoverybonusmultiplier", "Mead eitr bonus");
            Void(GcoLayoutTab.Player, "Food & Meads", "Stats & Resources", "meadhealthregenbonusmultiplier", "Mead health bonus");
            Void(GcoLayoutTab.Player, "Durability", "Stats & Resources", "globalunbreakablegear", "Unbreakable gear");
            Void(GcoLayoutTab.Player, "Durability", "Stats & Resources", "globaldurabilityconsumptionmultiplier", "Durability use");
            Void(GcoLayoutTab.Player, "Durability", "Stats & Resources", "globalbasedurabilitymultiplier", "Base durability");
            Void(GcoLayoutTab.Player, "Durability", "Stats & Resources", "globaldurabilitymultiplier", "Durability");
            // The group "Input buffering" and the section "Input Buffering" differ only in case.
            // The counter key is compared ordinally, so a row that used the capitalized form as
            // its group would be counted in a separate group.
            Void(GcoLayoutTab.Player, "Input buffering", "Input Buffering", "primaryattackbufferseconds", "Primary attack buffer time");
            Void(GcoLayoutTab.Player, "Input buffering", "Input Buffering", "secondaryattackbufferseconds", "Secondary attack buffer time");
            Void(GcoLayoutTab.Player, "Input buffering", "Input Buffering", "dodgebufferseconds", "Dodge buffer time");
            Void(GcoLayoutTab.Player, "Input buffering", "Input Buffering", "jumpbufferseconds", "Jump buffer time");
            Void(GcoLayoutTab.Player, "Input buffering", "Input Buffering", "itemusebufferseconds", "Item use buffer time");
            Void(GcoLayoutTab.Player, "Input buffering", "Input Buffering", "freezebuffersduringactions", "Freeze buffers during actions");
            Void(GcoLayoutTab.Player, "Input buffering", "Input Buffering", "freezeattackbuffersduringrolls", "Freeze attack buffers during rolls");
            // Twelve rows share the "Equip/Unequip" group and section, so they take RowOrder 0 to
            // 11 in the written order: main hand, then off hand, then armor.
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "mainhandequipmovementmultiplier", "Main hand equip movement");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "mainhandequipspeedmultiplier", "Main hand equip speed");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "mainhandunequipmovementmultiplier", "Main hand unequip movement");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "mainhandunequipspeedmultiplier", "Main hand unequip speed");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "offhandequipmovementmultiplier", "Off hand equip movement");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "offhandequipspeedmultiplier", "Off hand equip speed");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "offhandunequipmovementmultiplier", "Off hand unequip movement");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "offhandunequipspeedmultiplier", "Off hand unequip speed");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "armorequipmovementmultiplier", "Armor equip movement");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "armorequipspeedmultiplier", "Armor equip speed");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "armorunequipmovementmultiplier", "Armor unequip movement");
            Void(GcoLayoutTab.Player, "Equip/Unequip", "Equip/Unequip", "armorunequipspeedmultiplier", "Armor unequip speed");
            // The Locomotion rows are keyed under "Running Attacks", the section the running
            // SpecialAttackRows call passes further down. A key that call builds with the same
            // normalized section and key would replace the placement stored here.
            Void(GcoLayoutTab.Movement, "Locomotion", "Running Attacks", "playerrunspeedmultiplier", "Run speed");
            Void(GcoLayoutTab.Movement, "Locomotion", "Running Attacks", "playerjogspeedmultiplier", "Jog speed");
            Void(GcoLayoutTab.Movement, "Locomotion", "Running Attacks", "playerwalkspeedmultiplier", "Walk speed");
            Void(GcoLayoutTab.Movement, "Locomotion", "Running Attacks", "playercrouchspeedmultiplier", "Crouch speed");
            Void(GcoLayoutTab.Movement, "Locomotion", "Running Attacks", "sprintrotationfactor", "Sprint turn rate");
            Void(GcoLayoutTab.Movement, "Locomotion", "Running Attacks", "jogrotationfactor", "Jog turn rate");
            Void(GcoLayoutTab.Movement, "Locomotion", "Running Attacks", "walkrotationfactor", "Walk turn rate");
            // The Dodge group mixes three sections, "Animation", "Attack movement and lunge" and
            // "Jump Attacks", but it has one counter: rollanimationspeed 0 through
            // jumpinvincibilitystaminacost 8.
            Void(GcoLayoutTab.Movement, "Dodge", "Animation", "rollanimationspeed", "Dodge animation speed");
            Void(GcoLayoutTab.Movement, "Dodge", "Attack movement and lunge", "rolldistancemultiplier", "Dodge distance");
            Void(GcoLayoutTab.Movement, "Dodge", "Jump Attacks", "disablejumpblockroll", "Disable jump + block roll");
            Void(GcoLayoutTab.Movement, "Dodge", "Animation", "blockemotecanceling", "Block emote canceling");
            Void(GcoLayoutTab.Movement, "Dodge", "Animation", "oneactionatatime", "One action at a time");
            Void(GcoLayoutTab.Movement, "Dodge", "Animation", "attackcancelsrollrecovery", "Attack cancels roll recovery");
            Void(GcoLayoutTab.Movement, "Dodge", "Jump Attacks", "jumpinvincibilityframes", "Jump i-frames");
            Void(GcoLayoutTab.Movement, "Dodge", "Jump Attacks", "jumpinvincibilityseconds", "Jump i-frame time");
            // Last Dodge row, RowOrder 8, with the shorter "Jump i-frame stamina" as its
            // CommandLabel.
            Void(GcoLayoutTab.Movement, "Dodge", "Jump Attacks", "jumpinvincibilitystaminacost", "Jump i-frame stamina cost", false, false, "Jump i-frame stamina");
            Void(GcoLayoutTab.Movement, "Jumping & Air Control", "Jump Attacks", "playerjumpforcemultiplier", "Jump force");
            Void(GcoLayoutTab.Movement, "Jumping & Air Control", "Jump Attacks", "airbornemovementmultiplier", "Air movement");
            Void(GcoLayoutTab.Movement, "Jumping & Air Control", "Jump Attacks", "airbornerotationfactor", "Air turn rate");
            Void(GcoLayoutTab.Movement, "Jumping & Air Control", "Jump Attacks", "airbornenaturaldecelerationratemultiplier", "Air deceleration rate");
            Void(GcoLayoutTab.Movement, "Jumping & Air Control", "Jump Attacks", "airbornehorizontaldecelerationfloor", "Air deceleration floor");
            // The Falling rows are keyed under "Jump Attacks" but counted in their own group, 0 to
            // 4.
            Void(GcoLayoutTab.Movement, "Falling", "Jump Attacks", "falldamagebasestartheight", "Fall damage start height");
            Void(GcoLayoutTab.Movement, "Falling", "Jump Attacks", "falldamagescaleswithjumplevel", "Start height scales with Jump level");
            Void(GcoLayoutTab.Movement, "Falling", "Jump Attacks", "falldamagestartheightgainperjumplevel", "Start height gain per Jump level");
            Void(GcoLayoutTab.Movement, "Falling", "Jump Attacks", "falldamagepermeter", "Damage per metre");
            Void(GcoLayoutTab.Movement, "Falling", "Jump Attacks", "falldamagecap", "Damage cap");
            Void(GcoLayoutTab.Movement, "Equipment Swapping", "Running Attacks", "equipunequipweaponwhilerunning", "Swap weapons while running");
            Void(GcoLayoutTab.Movement, "Equipment Swapping", "Running Attacks", "equipunequiparmorwhilerunning", "Swap armor while running");
            // The Attacks tab restarts counting per group. Each of Motion, Rotation, Attack
            // Animation and Hit Stop opens with a Master row at RowOrder 0.
            Void(GcoLayoutTab.Attacks, "Motion", "Attack movement and lunge", "applymodattackmovementandlunge", "Apply GCO attack movement and lunge (all weapons)", false, true);
            Void(GcoLayoutTab.Attacks, "Motion", "Attack movement and lunge", "globalattackmovementmultiplier", "Attack movement");
            Void(GcoLayoutTab.Attacks, "Motion", "Attack movement and lunge", "globallungedistancemultiplier", "Lunge distance");
            Void(GcoLayoutTab.Attacks, "Motion", "Attack movement and lunge", "lungesstopattargets", "Lunges stop at targets");
            Void(GcoLayoutTab.Attacks, "Motion", "Jump Attacks", "attackmovementgroundingmode", "Attack movement grounding");
            Void(GcoLayoutTab.Attacks, "Motion", "Attack movement and lunge", "normalizelungeonice", "Vanilla lunge on ice");
            Void(GcoLayoutTab.Attacks, "Motion", "Jump Attacks", "normalizelungewhileairborne", "Vanilla lunge while airborne");
            Void(GcoLayoutTab.Attacks, "Motion", "Jump Attacks", "disablelungemultiplierwhilegliding", "Vanilla lunge while gliding");
            Void(GcoLayoutTab.Attacks, "Rotation", "Attack rotation", "applymodattackrotation", "Apply GCO attack turning (all weapons)", false, true);
            Void(GcoLayoutTab.Attacks, "Rotation", "Attack rotation", "globalattackrotationmultiplier", "Attack turn rate");
            Void(GcoLayoutTab.Attacks, "Attack Animation", "Animation", "applymodanimationoptions", "Apply GCO animation (all weapons)", false, true);
            Void(GcoLayoutTab.Attacks, "Attack Animation", "Animation", "globalattackanimationspeedmultiplier", "Attack speed");
            Void(GcoLayoutTab.Attacks, "Attack Animation", "Animation", "globalrecoveryanimationspeedmultiplier", "Recovery speed");
            Void(GcoLayoutTab.Attacks, "Hit Stop", "Hit-Stop / Hitlag", "applymodhitstop", "Apply GCO hit stop (all weapons)", false, true);
            Void(GcoLayoutTab.Attacks, "Hit Stop", "Hit-Stop / Hitlag", "globalhitstopenabled", "Hit stop");
            Void(GcoLayoutTab.Attacks, "Hit Stop", "Hit-Stop / Hitlag", "hitstopdurationmultiplier", "Hit stop duration");
            Void(GcoLayoutTab.Attacks, "Hit Stop", "Hit-Stop / Hitlag", "globalpvphitstopdurationmultiplier", "PvP hit stop duration");
            Void(GcoLayoutTab.Attacks, "Hit Stop", "Hit-Stop / Hitlag", "hitstopdurationoverrideseconds", "Fixed hit stop duration");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "applymodhitray", "Apply GCO hit rays (all weapons)", false, true);
            // This row keeps the default flags and is keyed under "Multi target penalty", but it
            // shares the "Hit Detection" counter: applymodhitray 0, this row 1,
            // alternateenvironmenthitray 2.
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Multi target penalty", "applymodmultitargetpenalty", "Apply GCO multiple targets (all weapons)");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "alternateenvironmenthitray", "Alternate environment hit ray");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "closerangehitray", "Close-range hit ray");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "globalhitrayrangemultiplier", "Hit ray range");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "globalhitraythicknessmultiplier", "Hit ray thickness");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "globalhitraystartheightmultiplier", "Hit ray start height");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "globalhitrayoffsetmultiplier", "Hit ray offset");
            Void(GcoLayoutTab.Attacks, "Hit Detection", "Hit Ray", "globalhitrayanglemultiplier", "Hit ray angle");
            // The lambda adapts the ten-parameter local function to the seven arguments
            // SpecialAttackRows passes. Those arguments go in order into tab, group, section, key,
            // label and the Beta and Master flags, so every row added this way gets an empty short
            // label, an empty legacy label and an empty legacy link.
            SpecialAttackRows((tab, page, section, raw, name, action, actionRaw) => Void(tab, page, section, raw, name, action, actionRaw), "Running Attacks", "Running Attacks", "running");
            SpecialAttackRows((tab, page, section, raw, name, action, actionRaw) => Void(tab, page, section, raw, name, action, actionRaw), "Jump Attacks", "Jump Attacks", "jump");
            // The three calls differ only in the strings they pass. Each uses the same text as
            // group and section, plus a lowercase prefix, so each set of rows shares the counters
            // and key space of the rows already written under that section.
            SpecialAttackRows((tab, page, section, raw, name, action, actionRaw) => Void(tab, page, section, raw, name, action, actionRaw), "Roll Attacks", "Roll Attacks", "roll");
            // Damage tab, "Outgoing" group: the Master row 0, then the max-damage row 1 and the
            // multiplier row 2.
            Void(GcoLayoutTab.Damage, "Outgoing", "Damage", "applymoddamage", "Apply GCO damage (all weapons)", false, true);
            Void(GcoLayoutTab.Damage, "Outgoing", "Damage", "alwaysdomaxdamage", "Always max damage");
            Void(GcoLayoutTab.Damage, "Outgoing", "Damage", "globaldamagemultiplier", "Damage (all weapons)");
            // "Incoming" starts at 0 and runs through the four curve rows to the curve maximum at
            // 5. All six rows are keyed under "Damage".
            Void(GcoLayoutTab.Damage, "Incoming", "Damage", "globalplayerdamagetakenmultiplier", "Damage taken");
            Void(GcoLayoutTab.Damage, "Incoming", "Damage", "usedamagecurveinpve", "PvE damage curve");
            Void(GcoLayoutTab.Damage, "Incoming", "Damage", "alternatedamagecurvebaserawdamage", "Curve base damage");
            Void(GcoLayoutTab.Damage, "Incoming", "Damage", "alternatedamagecurveexponent", "Curve exponent");
            Void(GcoLayoutTab.Damage, "Incoming", "Damage", "alternatedamagecurveminimummultiplier", "Curve minimum");
            Void(GcoLayoutTab.Damage, "Incoming", "Damage", "alternatedamagecurvemaximummultiplier", "Curve maximum");
            Void(GcoLayoutTab.Damage, "Buildings", "Damage", "playerdamagetobuildingsmultiplier", "Player damage to buildings");
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "applymodpvp", "Apply GCO PvP (all weapons)", false, true);
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "enablepvpdamagemodifiers", "PvP damage modifiers");
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "globalpvpdamagemultiplier", "PvP damage");
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "globalpvpdamagetakenmultiplier", "PvP damage taken");
            // Shown in the PvP group but keyed under "Damage", so it takes PvP RowOrder 4 while
            // its key sits beside the PvE damage rows.
            Void(GcoLayoutTab.Damage, "PvP", "Damage", "alwaysdomaxdamageinpvp", "Always max damage in PvP");
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "usedamagecurveinpvp", "PvP damage curve");
            // Uses the same setting keys as the Incoming curve rows, but under section "PvP
            // Damage". The normalized keys therefore differ, and both entries survive with their
            // own labels and row orders.
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "alternatedamagecurvebaserawdamage", "PvP curve base damage");
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "alternatedamagecurveexponent", "PvP curve exponent");
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "alternatedamagecurveminimummultiplier", "PvP curve minimum");
            Void(GcoLayoutTab.Damage, "PvP", "PvP Damage", "alternatedamagecurvemaximummultiplier", "PvP curve maximum");
            // The Sneak group places fifteen rows, all keyed under "Stealth", so they take
            // RowOrder 0 to 14.
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "applymodsneak", "Apply GCO sneak and noise (all weapons)", false, true);
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "globalsneakdamagemultiplier", "Sneak damage");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakdamagestackablewithotherbonuses", "Stacks with other bonuses");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakdamagescaleswithsneaklevel", "Scales with Sneak level");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakdamagescalebasemultiplier", "Scaling base");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakdamagemultiplierpersneaklevel", "Scaling per Sneak level");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakxponsuccessfulsneakattack", "Sneak XP");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakxponsuccessfulsneakattackbaseamount", "Sneak XP amount");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakxpscaleswithsneakdamagemultiplier", "Sneak XP scales with damage");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "sneakxprangedattackmultiplier", "Ranged sneak XP");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "globalattackstartnoisemultiplier", "Attack start noise");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "globalattackhitnoisemultiplier", "Attack hit noise");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "projectilelandingalertmode", "Projectile landings alert enemies");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "straightprojectilealertradiusmeters", "Straight projectile radius");
            Void(GcoLayoutTab.Bonuses, "Sneak", "Stealth", "explosiveprojectilealertradiusmeters", "Explosive projectile radius");
            // The Flank group spans the sections "Backstab" and "Flanking". Only the dictionary
            // key changes between them; counting goes on: enablebackstabdamage 0,
            // flankdamagestackable 1, globalbackstabdamagemultiplier 2.
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "enablebackstabdamage", "Enable flank damage");
            Void(GcoLayoutTab.Bonuses, "Flank", "Flanking", "flankdamagestackablewithotherbonuses", "Stacks with other bonuses");
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "globalbackstabdamagemultiplier", "Flank damage");
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "globalpvpbackstabdamagemultiplier", "PvP flank damage");
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "backstabpverearangledegrees", "Flank angle");
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "backstabpvprearangledegrees", "PvP flank angle");
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "globalflankstaggermultiplier", "Flank stagger");
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "successfulbackstabding", "Flank ding");
            Void(GcoLayoutTab.Bonuses, "Flank", "Backstab", "flankdoesnottriggeronstaggeredinpvp", "Flank does not trigger on staggered in PvP");
            Void(GcoLayoutTab.Bonuses, "Execution", "Execution", "globalexecutiondamagemultiplier", "Execution damage");
            Void(GcoLayoutTab.Bonuses, "Execution", "Execution", "executiondamagestackablewithotherdamage", "Stacks with other bonuses");
            Void(GcoLayoutTab.Bonuses, "Counter", "Counter Damage", "applymodcounterdamage", "Apply GCO counter damage (all weapons)", false, true);
            Void(GcoLayoutTab.Bonuses, "Counter", "Counter Damage", "enablecounterdamage", "Enable counter damage");
            Void(GcoLayoutTab.Bonuses, "Counter", "Counter Damage", "onlyplayerscandealcounterdamage", "Only players deal counter damage");
            Void(GcoLayoutTab.Bonuses, "Counter", "Counter Damage", "globalcounterdamagemultiplier", "Counter damage");
            Void(GcoLayoutTab.Bonuses, "Counter", "Counter Damage", "globalpvpcounterdamagemultiplier", "PvP counter damage");
            Void(GcoLayoutTab.Bonuses, "Counter", "Counter Damage", "counterdamagestackablewithotherbonuses", "Stacks with other bonuses");
            Void(GcoLayoutTab.Bonuses, "Counter", "Counter Damage", "counterdamageding", "Counter ding");
            // StatusEffectsPage serves as both group and section. The nine fixed rows here take
            // RowOrder 0 to 8 within that group, and the loop below goes on from 9.
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "effectapplicationmode", "Effect application");
            // A short label is given, so CommandLabel drops the "(per second)" suffix that the
            // full label keeps.
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "statusmeterdecaypersecond", "Status meter decay (per second)", false, false, "Status meter decay");
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "pvpstatusmeterdecaypersecond", "PvP status meter decay (per second)", false, false, "PvP status meter decay");
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "immobilizedmeterdecaycooldownseconds", "Immobilized decay cooldown");
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "immobilizedpvpmeterdecaycooldownseconds", "PvP immobilized decay cooldown");
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "lightningmeterdecaycooldownseconds", "Lightning decay cooldown");
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "lightningpvpmeterdecaycooldownseconds", "PvP lightning decay cooldown");
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "othereffectsmeterdecaycooldownseconds", "Other effects decay cooldown");
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "othereffectspvpmeterdecaycooldownseconds", "PvP other effects decay cooldown");
            // Adds one scale row per effect and measure, plus a PvP twin, all in the
            // StatusEffectsPage group. Effects run in the order immobilized, lightning, other
            // effects, and the row order follows that.
            foreach (var effect in new[] { ("immobilized", "Immobilized"), ("lightning", "Lightning"), ("othereffects", "Other effects") })
            {
                // The first item builds setting keys, and the second builds display labels.
                var prefix = effect.Item1;
                var label = effect.Item2;
                // Within one effect the rows come as chance, then duration, then damage, so
                // RowOrder follows that order too.
                foreach (var suffix in new[] { "chance", "duration", "damage" })
                {
                    // Lightning has no duration row, so three effects times three measures give
                    // eight pairs, that is sixteen rows. With the counter at 9 when the loop
                    // starts, they take RowOrder 9 to 24.
                    if (prefix == "lightning" && suffix == "duration")
                    {
                        continue;
                    }
                    // For immobilized and chance this builds the key "immobilizedchancemultiplier"
                    // and the label "Immobilized chance scale". It is placed just before its PvP
                    // twin.
                    Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, prefix + suffix + "multiplier", label + " " + suffix + " scale");
                    // The PvP key puts "pvp" between prefix and suffix, giving
                    // "immobilizedpvpchancemultiplier". The label adds a "PvP " prefix to the
                    // effect label after passing it through LowerFirst.
                    Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, prefix + "pvp" + suffix + "multiplier", "PvP " + LowerFirst(label) + " " + suffix + " scale");
                }
            }
            // Follows the loop's sixteen rows, so it takes RowOrder 25 in the StatusEffectsPage
            // group.
            Void(GcoLayoutTab.Bonuses, StatusEffectsPage, StatusEffectsPage, "noreimmobilizewhileimmobilized", "No re-immobilize while immobilized", false, false, "No re-immobilize");
            // Stagger opens the StaggerHyperarmor tab with its Master row at 0. The twelve Stagger
            // rows run 0 to 11, all keyed under "Staggering".
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "applymodstaggersystem", "Apply GCO stagger (all weapons)", false, true);
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "globalplayerstaggerpowermultiplier", "Stagger power (all weapons)");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "playerpoisemultiplier", "Poise");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "playerstaggerdecayspeedmultiplier", "Stagger decay speed");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "playerstaggerdecaycooldownseconds", "Stagger decay cooldown");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "pvpstaggerdecaycooldownseconds", "PvP stagger decay cooldown");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "nostaggerbuildupwhilestaggered", "No stagger build-up while staggered");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "pvpnostaggerbuildupwhilestaggered", "No stagger build-up while staggered (PvP)");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "clearstaggermeterwhenstaggered", "Clear meter when staggered");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "playermaintaindirectionwhenstaggered", "Keep facing when staggered");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "pvpplayermaintaindirectionwhenstaggered", "Keep facing when staggered (PvP)");
            Void(GcoLayoutTab.StaggerHyperarmor, "Stagger", "Staggering", "keepfacingwhenstaggeredbyflank", "Keep facing when staggered by flank");
            Void(GcoLayoutTab.StaggerHyperarmor, "Hyperarmor", "Hyperarmor", "applymodhyperarmor", "Apply GCO hyperarmor (all weapons)", false, true);
            Void(GcoLayoutTab.StaggerHyperarmor, "Hyperarmor", "Hyperarmor", "globalhyperarmordamagetakenmultiplier", "Damage taken");
            // Keyed under "Knockback" but shown in the Hyperarmor group at RowOrder 2. The
            // Knockback group below is a separate counter, with its own rows at 0 and 1.
            Void(GcoLayoutTab.StaggerHyperarmor, "Hyperarmor", "Knockback", "globalhyperarmorknockbacktakenmultiplier", "Knockback taken");
            Void(GcoLayoutTab.StaggerHyperarmor, "Hyperarmor", "Hyperarmor", "hyperarmordamagemitigationmode", "Mitigation mode");
            Void(GcoLayoutTab.StaggerHyperarmor, "Hyperarmor", "Hyperarmor", "mitigateunknownattackerdamageduringhyperarmor", "Mitigate unknown attackers");
            Void(GcoLayoutTab.StaggerHyperarmor, "Knockback", "Knockback", "globalplayerknockbackmultiplier", "Knockback (all weapons)");
            Void(GcoLayoutTab.StaggerHyperarmor, "Knockback", "Knockback", "globalpvpknockbackmultiplier", "PvP knockback");
            // The Block group takes thirteen rows, 0 to 12, and Parry ten, 0 to 9. Apart from the
            // knockback-while-blocking row, all of them are keyed under "Blocking and Parry".
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "applymodblockingandparry", "Apply GCO blocking and parry (all weapons)", false, true);
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalblockarmormultiplier", "Block armor");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalpvpblockarmormultiplier", "PvP block armor");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalblockforcemultiplier", "Block force");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalpvpblockforcemultiplier", "PvP block force");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalblockstaminaconsumptionrate", "Block stamina cost");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalblockingstaminaregenmultiplier", "Stamina regeneration while blocking");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalblockbreakthresholdmultiplier", "Guard-break threshold");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalpvpblockbreakthresholdmultiplier", "PvP guard-break threshold");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globaleffectiveblockanglemultiplier", "Block angle");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalblockingmovementspeedmultiplier", "Movement while blocking");
            Void(GcoLayoutTab.BlockingParry, "Block", "Knockback", "globalknockbacktakenwhileblockingmultiplier", "Knockback taken while blocking");
            Void(GcoLayoutTab.BlockingParry, "Block", "Blocking and Parry", "globalsoulslikeblockstaminabaseratemultiplier", "Souls-like stamina base rate");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "globalparrybonusmultiplier", "Parry bonus");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "globalpvpparrybonusmultiplier", "PvP parry bonus");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "globalparrystaminaconsumptionrate", "Parry stamina cost");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "globalpvpparrystaminaconsumptionrate", "PvP parry stamina cost");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "globalparrywindowtimemultiplier", "Parry window");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "globalparryadrenalinemultiplier", "Parry adrenaline");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "canstaggerrangedattackswithparrypve", "Parry staggers ranged attackers");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "canstaggerrangedattackswithparrypvp", "PvP parry staggers ranged attackers");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "canstaggeraoeattackswithparrypve", "Parry staggers area attackers");
            Void(GcoLayoutTab.BlockingParry, "Parry", "Blocking and Parry", "canstaggeraoeattackswithparrypvp", "PvP parry staggers area attackers");
            // Adds one "Blocked-Hit Damage" row per entry of BlockedDamageTypes, in that
            // sequence's order, starting at RowOrder 0. An empty sequence adds no rows and leaves
            // the group without a counter.
            foreach (var damageType in BlockedDamageTypes)
            {
                // For an entry d the key is "global" + d + "damagetakenonblockedhitmultiplier" and
                // the label is Capitalize(d) + " damage taken". If two entries are equal, they
                // build the same key, the second placement replaces the first, and the counter
                // still moves on by two.
                Void(GcoLayoutTab.BlockingParry, "Blocked-Hit Damage", "Blocking and Parry", "global" + damageType + "damagetakenonblockedhitmultiplier", Capitalize(damageType) + " damage taken");
            }
            // The Enemies tab spreads its groups over the sections "Enemies", "Staggering" and
            // "Knockback". Each group counts from 0, so "Combat" runs 0 to 4 and "Stagger & Poise"
            // 0 to 4.
            Void(GcoLayoutTab.Enemies, "Combat", "Enemies", "enemydamagetobuildingsmultiplier", "Damage to buildings");
            Void(GcoLayoutTab.Enemies, "Combat", "Staggering", "enemystaggerdamagedealtmultiplier", "Stagger damage");
            Void(GcoLayoutTab.Enemies, "Combat", "Knockback", "enemyknockbackdealtmultiplier", "Knockback");
            Void(GcoLayoutTab.Enemies, "Combat", "Knockback", "enemyprojectileknockbackmultiplier", "Projectile knockback");
            Void(GcoLayoutTab.Enemies, "Combat", "Enemies", "enemyprojectilespeedmultiplier", "Projectile speed");
            Void(GcoLayoutTab.Enemies, "Stagger & Poise", "Staggering", "enemypoisemultiplier", "Poise");
            Void(GcoLayoutTab.Enemies, "Stagger & Poise", "Staggering", "enemystaggerdecayspeedmultiplier", "Stagger decay speed");
            Void(GcoLayoutTab.Enemies, "Stagger & Poise", "Staggering", "enemystaggerdecaycooldownseconds", "Stagger decay cooldown");
            Void(GcoLayoutTab.Enemies, "Stagger & Poise", "Staggering", "clearenemystaggermeterwhenstaggered", "Clear meter when staggered");
            Void(GcoLayoutTab.Enemies, "Stagger & Poise", "Staggering", "mobmaintaindirectionwhenstaggered", "Keep facing when staggered");
            Void(GcoLayoutTab.Enemies, "Movement & Animation", "Enemies", "enemyspeedmultiplier", "Speed");
            Void(GcoLayoutTab.Enemies, "Movement & Animation", "Enemies", "enemyattackanimationspeedmultiplier", "Attack speed");
            Void(GcoLayoutTab.Enemies, "Movement & Animation", "Enemies", "enemymovementanimationspeedmultiplier", "Movement animation speed");
            Void(GcoLayoutTab.Enemies, "Movement & Animation", "Enemies", "enemybaserotationfactor", "Turn rate");
            Void(GcoLayoutTab.Enemies, "Movement & Animation", "Enemies", "enemyattackrotationfactor", "Attack turn rate");
            Void(GcoLayoutTab.Enemies, "Movement & Animation", "Enemies", "enemylockrotationafterhitray", "Lock turning after hit");
            Void(GcoLayoutTab.Enemies, "Size & Reach", "Enemies", "enemysizemultiplier", "Size");
            Void(GcoLayoutTab.Enemies, "Size & Reach", "Enemies", "enemyattackhitrayrangemultiplier", "Hit ray range");
            Void(GcoLayoutTab.Enemies, "Size & Reach", "Enemies", "enemyattackhitraysizemultiplier", "Hit ray size");
            Void(GcoLayoutTab.Enemies, "Size & Reach", "Enemies", "enemyattackhitrayheightmultiplier", "Hit ray height");
            Void(GcoLayoutTab.Enemies, "Size & Reach", "Enemies", "enemyattackhitrayoffsetmultiplier", "Hit ray offset");
            Void(GcoLayoutTab.Interface, "Crosshair", "Crosshair", "usevanillacrosshair", "Use vanilla crosshair");
            // The short label is empty, so CommandLabel stays as Global set it, and "Show arrow
            // charge bar" becomes the legacy label.
            Void(GcoLayoutTab.Interface, "Crosshair", "Crosshair", "showarrowchargebar", "Use arrow charge bar", false, false, "", "Show arrow charge bar");
            Void(GcoLayoutTab.Interface, "Crosshair", "Crosshair", "dynamiccrosshair", "Dynamic crosshair");
            Void(GcoLayoutTab.Interface, "Crosshair", "Crosshair", "bowringshowstruespread", "Bow ring shows true spread (not recommended)", false, false, "Bow ring shows true spread");
            Void(GcoLayoutTab.Interface, "Crosshair", "Crosshair", "maxspreadshownmultiplier", "Max spread shown");
            // Five HUD rows flagged Beta, RowOrder 0 to 4. The two debug-overlay rows that follow
            // take 5 and 6.
            Void(GcoLayoutTab.Interface, "HUD Bars", "UI and Icons", "applyresourcehudchanges", "Resource HUD changes", true, false);
            Void(GcoLayoutTab.Interface, "HUD Bars", "UI and Icons", "healthincreasegreyband", "Health gain grey band", true, false);
            Void(GcoLayoutTab.Interface, "HUD Bars", "UI and Icons", "healthdecreasegreyband", "Health loss grey band", true, false);
            Void(GcoLayoutTab.Interface, "HUD Bars", "UI and Icons", "staminaincreasegreyband", "Stamina gain grey band", true, false);
            Void(GcoLayoutTab.Interface, "HUD Bars", "UI and Icons", "staminadecreasegreyband", "Stamina loss grey band", true, false);
            // The only rows with a legacy link: LegacyBranch becomes "Debug" and
            // LegacyGroupFeature "Overlays_ShowStaggerBars". Rows that pass no link keep empty
            // strings for both.
            Void(GcoLayoutTab.Interface, "HUD Bars", "Debug", "showstaggerbars", "Show stagger bars", false, false, "", "", ("Debug", "Overlays_ShowStaggerBars"));
            Void(GcoLayoutTab.Interface, "HUD Bars", "Debug", "showstatusmeterbars", "Show status meters", false, false, "", "", ("Debug", "Overlays_ShowStatusMeters"));
            Void(GcoLayoutTab.Interface, "Visual Effects", "Misc", "disableweaponparticles", "Disable weapon particles", true, false);
            // The Toggle group's six fixed rows take RowOrder 0 to 5, so the shared rows the loop
            // adds to Toggle start at 6.
            Void(GcoLayoutTab.TargetLockOn, "Toggle", "Lock On", "enablelockon", "Enabled");
            Void(GcoLayoutTab.TargetLockOn, "Toggle", "Lock On", "lockonkey", "Key");
            Void(GcoLayoutTab.TargetLockOn, "Toggle", "Lock On", "allowlockonwithrangedweapon", "Allow with ranged weapons (both modes)");
            Void(GcoLayoutTab.TargetLockOn, "Toggle", "Lock On", "meleelockonrange", "Melee range (both modes)");
            Void(GcoLayoutTab.TargetLockOn, "Toggle", "Lock On", "rangedlockonrange", "Ranged range (both modes)");
            Void(GcoLayoutTab.TargetLockOn, "Toggle", "Lock On", "compensateprojectiledrop", "Compensate projectile drop (both modes)");
            // Hold has only two fixed rows, 0 and 1, so its shared rows start at 2.
            Void(GcoLayoutTab.TargetLockOn, "Hold", "Target Lock-On - Hold", "enablelockonhold", "Enabled");
            Void(GcoLayoutTab.TargetLockOn, "Hold", "Target Lock-On - Hold", "lockonholdkey", "Key");
            // Adds the same eleven settings twice: keyed under "Lock On" and shown in Toggle, then
            // keyed under "Target Lock-On - Hold" and shown in Hold. The sections differ, so equal
            // setting keys such as targetpriority give two entries rather than one replacing the
            // other.
            foreach (var pair in new[] { ("Lock On", "Toggle"), ("Target Lock-On - Hold", "Hold") })
            {
                // The first item is the section used in the key, and the second is the group that
                // sets display and counting.
                var config = pair.Item1;
                var page = pair.Item2;
                // In the first pass targetpriority gets Toggle RowOrder 6 and turntowardtarget 16.
                // In the second pass they get Hold RowOrder 2 and 12.
                Void(GcoLayoutTab.TargetLockOn, page, config, "targetpriority", "Target priority");
                Void(GcoLayoutTab.TargetLockOn, page, config, "nexttargetpriority", "Next target priority");
                Void(GcoLayoutTab.TargetLockOn, page, config, "focuslosstime", "Focus loss time");
                Void(GcoLayoutTab.TargetLockOn, page, config, "lockontargetdeath", "On target death");
                Void(GcoLayoutTab.TargetLockOn, page, config, "lockoncamera", "Camera follow");
                Void(GcoLayoutTab.TargetLockOn, page, config, "lockonhorizontalcameraleeway", "Horizontal camera leeway");
                Void(GcoLayoutTab.TargetLockOn, page, config, "lockonrigidhorizontalleeway", "Rigid horizontal leeway");
                Void(GcoLayoutTab.TargetLockOn, page, config, "lockonverticalcameraleeway", "Vertical camera leeway");
                Void(GcoLayoutTab.TargetLockOn, page, config, "lockonrigidverticalleeway", "Rigid vertical leeway");
                Void(GcoLayoutTab.TargetLockOn, page, config, "swaptargetwithcameramovement", "Swap target with camera");
                Void(GcoLayoutTab.TargetLockOn, page, config, "turntowardtarget", "Turn toward target");
            }
            // "Visuals" is a new group on the same tab, so its four rows count 0 to 3, whatever
            // the loop placed before.
            Void(GcoLayoutTab.TargetLockOn, "Visuals", "Lock On", "usecrosshairaslockonvisual", "Use crosshair as lock-on visual");
            Void(GcoLayoutTab.TargetLockOn, "Visuals", "Lock On", "hidecrosshairduringlockon", "Hide crosshair while locked");
            Void(GcoLayoutTab.TargetLockOn, "Visuals", "Lock On", "bowdrawringontarget", "Bow draw ring on target");
            Void(GcoLayoutTab.TargetLockOn, "Visuals", "Lock On", "showlockontargethealthbar", "Show target health bar");
            // Controller and YAML rows are counted per group in the written order: Setup runs 0 to
            // 5, Generator 0 to 3, Tools 0 and 1.
            Void(GcoLayoutTab.Controller, "Setup", "Controller Overrides", "enablecontrolleroverrides", "Enabled");
            Void(GcoLayoutTab.Controller, "Setup", "Controller Overrides", "controllerlayoutpreset", "Layout preset");
            Void(GcoLayoutTab.Controller, "Setup", "Controller Overrides", "settoclassiclayout", "Set to Classic layout");
            Void(GcoLayoutTab.Controller, "Setup", "Controller Overrides", "settodefaultlayout", "Set to Default layout");
            Void(GcoLayoutTab.Controller, "Setup", "Controller Overrides", "settodefault2layout", "Set to Default 2 layout");
            Void(GcoLayoutTab.Controller, "Setup", "Controller Overrides", "controllercombowindow", "Combo window");
            Void(GcoLayoutTab.Yaml, "Settings", "YAML Configs", "useyamlconfigs", "Use YAML profiles");
            Void(GcoLayoutTab.Yaml, "Generator", "YAML Configs", "weaponprefabtogenerate", "Weapon prefab");
            Void(GcoLayoutTab.Yaml, "Generator", "YAML Configs", "weaponcategorytogenerate", "Weapon category");
            Void(GcoLayoutTab.Yaml, "Generator", "YAML Configs", "generateweaponyaml", "Generate YAML");
            Void(GcoLayoutTab.Yaml, "Generator", "YAML Configs", "generatemoddedweaponyaml", "Generate YAML for modded weapons");
            Void(GcoLayoutTab.Yaml, "Tools", "YAML Configs", "reloadyamlconfigs", "Reload YAML");
            // The shorter "Install defaults" becomes the CommandLabel. No legacy label is given,
            // so LegacyLabel is set to empty.
            Void(GcoLayoutTab.Yaml, "Tools", "YAML Configs", "installdefaultyamlconfigs", "Install default YAML configs", false, false, "Install defaults");
            Void(GcoLayoutTab.Debug, "Logging", "Debug", "debuglogging", "Debug logging");
            Void(GcoLayoutTab.Debug, "Logging", "Debug", "verbosedebuglogging", "Verbose logging");
            // valrezadebugmode opens "Debug Mode" at RowOrder 0. The seventeen pairs in the next
            // loop then take 1 to 17 in array order.
            Void(GcoLayoutTab.Debug, "Debug Mode", "Debug", "valrezadebugmode", "GCO debug mode");
            // Each pair is a setting key and a label. All go into the same group and section with
            // default flags, so only their place in the array decides their row order.
            foreach (var name in new[] { ("enabledebugflytoggle", "Fly toggle allowed"), ("toggledebugfly", "Toggle fly"), ("toggledebugflykeybind", "Fly key"), ("enablenoplacementcosttoggle", "No-placement-cost toggle allowed"), ("togglenoplacementcost", "Toggle no placement cost"), ("togglenoplacementcostkeybind", "No-placement-cost key"), ("enableghostmodetoggle", "Ghost toggle allowed"), ("toggleghostmode", "Toggle ghost mode"), ("toggleghostmodekeybind", "Ghost key"), ("debugmodeheal", "Heal"), ("debugmodehealkeybind", "Heal key"), ("debugmodeaddrested", "Refresh Rested"), ("debugmodeaddrestedkeybind", "Rested key"), ("debugmodekillallcreatures", "Kill creatures"), ("debugmodekillallcreatureskeybind", "Kill creatures key"), ("debugmoderemoveloots", "Remove loot"), ("debugmoderemovelootskeybind", "Remove loot key") })
                Void(GcoLayoutTab.Debug, "Debug Mode", "Debug", name.Item1, name.Item2);
            // "Test Dummy" counts its own five rows, 0 to 4.
            Void(GcoLayoutTab.Debug, "Test Dummy", "Debug", "spawnpvptestdummy", "Spawn test dummy");
            Void(GcoLayoutTab.Debug, "Test Dummy", "Debug", "removepvptestdummies", "Remove test dummies");
            Void(GcoLayoutTab.Debug, "Test Dummy", "Debug", "pvptestdummyhealth", "Dummy health");
            Void(GcoLayoutTab.Debug, "Test Dummy", "Debug", "pvptestdummyarmor", "Dummy armor");
            Void(GcoLayoutTab.Debug, "Test Dummy", "Debug", "pvptestdummystaggerthresholdmultiplier", "Dummy stagger threshold");
            // Twenty-two "Sparring Partners" rows follow in the written order, RowOrder 0 to 21,
            // all keyed under "Debug".
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "enablesparringpartners", "Enable sparring partners");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "spawnsparringpartner", "Spawn sparring partner");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "clearsparringpartners", "Clear sparring partners");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringstatsmode", "Stats mode");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringgearmode", "Gear mode");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringfaction", "Faction");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringinfinitestamina", "Infinite stamina");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringhealth", "Fixed health");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringstamina", "Fixed stamina");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringeitr", "Fixed eitr");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringitemquality", "Item quality");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringammocount", "Ammo count");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringweaponprefab", "Weapon prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringoffhandprefab", "Offhand prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringhelmetprefab", "Helmet prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringchestprefab", "Chest prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringlegsprefab", "Legs prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringcapeprefab", "Cape prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringutilityprefab", "Utility prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringtrinketprefab", "Trinket prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringammoprefab", "Ammo prefab");
            Void(GcoLayoutTab.Debug, "Sparring Partners", "Debug", "sparringspawnkey", "Spawn key");
            Void(GcoLayoutTab.Misc, "Fallen Warriors", "Misc", "fallenwarriorsfollowpvprules", "Fallen warriors follow pvp rules");
            // The four filter rows are keyed under "Config View" and counted 0 to 3 in the "F1
            // View Filters" group on the Misc tab.
            Void(GcoLayoutTab.Misc, "F1 View Filters", "Config View", "showweapon", "Show weapon");
            Void(GcoLayoutTab.Misc, "F1 View Filters", "Config View", "showsystem", "Show system");
            Void(GcoLayoutTab.Misc, "F1 View Filters", "Config View", "showcontext", "Show context");
            Void(GcoLayoutTab.Misc, "F1 View Filters", "Config View", "showbetacontent", "Show beta content");
            // The table is returned with every row placed, including the hidden version row. The
            // counters are left for garbage collection once the method returns.
            return result;

            // Places one setting: the first flag marks a beta row, the second an "all weapons"
            // master switch. A non-empty short label becomes the command label, the action label
            // the legacy command name, and the link a legacy branch and feature. Rows count up per
            // tab and group in call order, which keeps them below the version row's 999.
            void Void(GcoLayoutTab tab, string group, string section, string key, string label,
                bool beta = false, bool master = false, string shortLabel = "", string actionLabel = "",
                (string Branch, string Feature) link = default)
            {
                // Void edits the placement Global returns and stores that same object, so any
                // fields Global set remain unless they are overwritten below.
                GcoLayoutPlacement p = Global(tab, group, label);
                p.Beta = beta;
                p.Master = master;
                // An empty short label leaves CommandLabel as Global set it. Only non-empty text
                // replaces it.
                if (shortLabel.Length > 0) p.CommandLabel = shortLabel;
                // Unlike CommandLabel, this field is always assigned, so a row without a legacy
                // label gets an empty string rather than keeping any earlier value.
                p.LegacyLabel = actionLabel;
                // A default tuple holds null in both parts, so rows that pass no link store empty
                // strings in both legacy fields instead of null.
                p.LegacyBranch = link.Branch ?? string.Empty;
                p.LegacyGroupFeature = link.Feature ?? string.Empty;
                // The count is grouped by p.Group as Global returned it, not by the raw group
                // argument. For a tab with integer value 0 and group "Mod" the key is "0", NUL,
                // "Mod".
                string counterKey = (int)tab + "\0" + p.Group;
                int count;
                // TryGetValue sets count to 0 when the group has not been seen, so the first row
                // of each group gets RowOrder 0 with no separate setup.
                counters.TryGetValue(counterKey, out count);
                p.RowOrder = count;
                // The counter moves on even if the write below replaces an older entry with the
                // same key, so a replaced row leaves a gap in its group's numbering.
                counters[counterKey] = count + 1;
                // Tab and group are not part of the key. Two calls with the same normalized
                // section and key, even on different tabs, therefore collapse into one entry, and
                // the later call wins.
                result[Normalize(section) + "\0" + Normalize(key)] = p;
            }
        }
    }
}
