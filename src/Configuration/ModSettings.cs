/*
 * Declares the mod's settings as BepInEx config entries, which hold no value until Bind runs once
 * at startup. Bind gives several entries a starting default taken from older lines in the same
 * config file under earlier section or key names. Those lines are ones BepInEx has read but no
 * entry has claimed yet. Old and OldFloat read them through Orphans, so a player's choice under an
 * old name carries over to the new key. On and Verbose can be read before Bind: an unbound
 * EnableMod counts as on, and an unbound DebugLog counts as off.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using CargoToGo.Core;

namespace CargoToGo.Configuration
{
    // CargoToGo settings.
    internal static class ModSettings
    {
        /// <summary>
        /// Section/key arguments come in pairs, so the lookup loops advance by two, one pair at a
        /// time.
        /// </summary>
        private const int PairStride = 2;
        private const float DefaultContainerRange = 20f;                           // radius around the player searched for chests when packing into a cargo
        /// <summary>
        /// Falls inside the 1 to 100 range that Bind attaches to Cargo stack size.
        /// </summary>
        private const int DefaultCargoStackSize = 10;

        /// <summary>
        /// Every entry below is assigned only in Bind and stays null until then.
        /// </summary>
        internal static ConfigEntry<bool>  EnableMod               { get; private set; }
        // Default 1 = no change: a cargo weighs as much as its contents.
        internal static ConfigEntry<float> WeightMultiplier        { get; private set; }
        internal static ConfigEntry<bool>  PullFromContainers      { get; private set; }
        internal static ConfigEntry<float> ContainerRange          { get; private set; }
        internal static ConfigEntry<bool>  UseAzuCraftyBoxes       { get; private set; }	// also pack from what AzuCraftyBoxes can search
        internal static ConfigEntry<bool>  ContainersFirst         { get; private set; }
        internal static ConfigEntry<bool>  IncludeVehicles         { get; private set; }
        internal static ConfigEntry<int>   CargoStackSize          { get; private set; }
        internal static ConfigEntry<bool>  PackInWorld             { get; private set; }
        internal static ConfigEntry<bool>  Repack                  { get; private set; }
        internal static ConfigEntry<bool>  AltDestroyAnyPiece      { get; private set; }
        internal static KyPadCombo         PackPad                 { get; private set; }
        internal static KyPadCombo         AltPad                  { get; private set; }
        internal static ConfigEntry<bool>  PackEffects             { get; private set; }
        internal static ConfigEntry<bool>  ShowKeyHints            { get; private set; }
        internal static ConfigEntry<bool>  ShowCargoTab            { get; private set; }
        internal static ConfigEntry<bool>  DebugLog                { get; private set; }

        // One mod-wide switch. Off = the mod does nothing new; anything already placed or carried keeps working.
        internal static bool On { get { return EnableMod == null || EnableMod.Value; } }

        // One switch for every internal log line. Off = silence.
        internal static bool Verbose { get { return DebugLog != null && DebugLog.Value; } }

        // The orphaned-entries view. Reflection may be blocked: then no migration, and the defaults survive.
        private static IDictionary Orphans(ConfigFile c)
        {
            // Looks the member up whether it is public or not, so either visibility works; if it
            // is absent, p is null and no migration happens.
            PropertyInfo p = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A value that is not an IDictionary also ends up as null rather than throwing.
            IDictionary found = p != null ? p.GetValue(c, null) as IDictionary : null;
            if (RuleLog.IsOn()) ModLog.Verbose("ModSettings.Orphans: member found " + (p != null) + ", orphaned lines " + (found != null ? found.Count : 0));
            return found;
        }

        // Reads an orphaned bool line, always returning true when there is none or it does not parse.
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ModSettings.Old(c=" + c + ")");
            IDictionary orphans = Orphans(c);
            // The i + 1 < Length test skips an unpaired last argument: with three arguments, only
            // the pair at index 0 is read. Pairs are tried in order, and the first one that parses
            // wins.
            for (int i = 0; orphans != null && i + 1 < sectionAndKey.Length; i += PairStride)
            {
                ConfigDefinition def = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // A missing or non-string value becomes "" and fails to parse, so that pair is
                // skipped. bool.TryParse ignores case, so "TRUE" works, but "yes" or "1" fail and
                // the next pair is tried.
                if (orphans.Contains(def) && bool.TryParse((orphans[def] as string ?? "").Trim(), out bool value))
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("ModSettings.Old: returns " + value + " (line 50)");
                    return value;
                }
            }
            if (RuleLog.IsOn()) ModLog.Verbose("ModSettings.Old: returns true (line 54) - inputs (c=" + c + ")");
            // True is the fallback, so every switch migrated through Old defaults to on when
            // nothing old is found.
            return true;
        }

        // Reads an orphaned float line.
        private static float OldFloat(ConfigFile c, float fallback, params string[] sectionAndKey)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ModSettings.OldFloat(c=" + c + ", fallback=" + fallback + ")");
            IDictionary orphans = Orphans(c);
            for (int i = 0; orphans != null && i + 1 < sectionAndKey.Length; i += PairStride)
            {
                ConfigDefinition def = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // Invariant culture means "1.5" parses the same on every locale. "1,5" fails,
                // because Float styles allow no thousands separator, and the fallback is used
                // instead.
                if (orphans.Contains(def) && float.TryParse((orphans[def] as string ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("ModSettings.OldFloat: returns " + value + " (line 70)");
                    return value;
                }
            }
            if (RuleLog.IsOn()) ModLog.Verbose("ModSettings.OldFloat: returns " + fallback + " (line 74)");
            return fallback;
        }

        internal static void Bind(ConfigFile c)
        {
            // Checks [General] "Enable mod" first, then [General] "EnableAll". If the file already
            // has the new [General] "Enable Mod" line, BepInEx keeps that saved value over this
            // default.
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"), ConfigOrder.First("Master switch. Off = CargoToGo does nothing new (no packing, repacking, key hints or tab); cargos you already carry stay safe and can still be unpacked."));

            // The old [Containers] Enable line moves to the General section under a new key.
            PullFromContainers = c.Bind("General", "Enable Containers", Old(c, "Containers", "Enable"), "Allow packing materials from nearby chests.");
            ContainerRange = c.Bind("Containers", "Range", DefaultContainerRange, "Radius (m) around the player to search for chests when packing a cargo. 0 turns CargoToGo's own search off (combine with " + nameof(UseAzuCraftyBoxes) + " to rely only on AzuCraftyBoxes' range).");
            UseAzuCraftyBoxes = c.Bind("Containers", "UseAzuCraftyBoxes", true, "If AzuCraftyBoxes is installed, also pack from the containers it reaches: its own Container Range, chest toggles, item include/exclude rules, 'leave one', drawers and bags. Works even when Range is 0. Needs Containers Enable.");
            ContainersFirst = c.Bind("Containers", "ContainersFirst", true, "Take materials from chests before the player's inventory.");

            IncludeVehicles = c.Bind("Containers", "IncludeCartsAndShips", true, "Also pack from the storage of carts and ships in range. A cart somebody else is pulling is skipped.");

            // BepInEx clamps stored values into 1..100, so a 0 in the file is read as 1.
            CargoStackSize = c.Bind("General", "Cargo stack size", DefaultCargoStackSize, new ConfigDescription("How many cargos of the same piece share one inventory slot (1 = no stacking). Needs a game restart.", new AcceptableValueRange<int>(1, 100)));
            PackInWorld = c.Bind("General", "Enable Pack In World", Old(c, "PackInWorld", "Enable"), "Ctrl+Alt + left click with a piece selected (in the world) packs a cargo instead of placing the piece.");
            Repack = c.Bind("General", "Enable Repack", Old(c, "Repack", "Enable"), "ALT + destroy turns a piece that was built from a cargo back into a cargo.");
            PackPad = KyPadCombo.Bind(c, "General", "PackPad", "JoyLTrigger+JoyLBumper+JoyButtonX", "Gamepad: hold LT + LB + X while you place / destroy, the same as holding Ctrl + Alt (pack a piece into a cargo, unpack a cargo).");
            AltPad = KyPadCombo.Bind(c, "Repack", "AltPad", "JoyLTrigger+JoyLBumper+JoyButtonY", "Gamepad: hold LT + LB + Y, the same as holding Alt (destroying a piece returns a cargo).");
            // Has no older name to migrate from, so it defaults to off.
            AltDestroyAnyPiece = c.Bind("Repack", "AnyPiece", false, "ALT + destroy returns a cargo even for pieces that were not built from a cargo.");
            PackEffects = c.Bind("General", "Enable Effects", Old(c, "Effects", "Enable"), "Play build dust / sound / the piece's break effect when a cargo is packed.");
            ShowKeyHints = c.Bind("General", "Enable Key Hints", Old(c, "KeyHints", "Enable"), "Show the Pack cargo / Repack shortcuts in the build-mode key hint bar (keyboard only).");
            ShowCargoTab = c.Bind("General", "Enable Cargo Tab", Old(c, "CargoTab", "Enable"), "Add a 5th \"Cargos\" tab to the build menu that lists the pieces you currently hold a cargo for. Needs a game restart.");

            // Default 1 (no change): a cargo's weight is its contents' weight times this.
            WeightMultiplier = c.Bind("General", "Weight multiplier", OldFloat(c, 1f, "General", "Weight multiplier", "General", "WeightMultiplier"), ConfigOrder.Last("Cargo weight = contents weight x this. Needs a game restart."));

            // A plain bool default with no migration, so logging is off on a fresh file.
            DebugLog = c.Bind("DebugLog", "Enable", false, "Also write DEBUG lines (blocked actions, tagging, ...) to the BepInEx log.");

            // Logs every runtime toggle of the master switch, since On reads the value live.
            EnableMod.SettingChanged += (s, e) => ModLog.Info("Config: Enable Mod = " + EnableMod.Value + (EnableMod.Value ? ", the mod is on" : ", the mod is inert"));
        }
    }
}
