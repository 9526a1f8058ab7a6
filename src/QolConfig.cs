/*
 * Binds every user setting of the plugin to BepInEx's config file and exposes each as a static
 * ConfigEntry that the feature classes read. Plugin.Awake calls Init before any feature's Init, so
 * every field is null until then and a feature touching an entry earlier fails. Each Bind pairs a
 * section constant with a key; that pair, not the field name, locates the stored value, and a
 * value already saved in the file wins over the default given here. Ranged entries carry an
 * AcceptableValueRange, which BepInEx applies to values read from the file or set later.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TalentTreeTweaks
{
    /// <summary>
    /// Config entries for the TalentTree window tweaks.
    /// One entry per feature so each one can be switched off on its own.
    /// </summary>
    internal static class QolConfig
    {
        /// <summary>
        /// Section names are written to the config file as headers; renaming one makes BepInEx look
        /// under a new heading, so values users saved under the old one are no longer read.
        /// </summary>
        private const string TalentTreeHotkeySection = "TalentTree Hotkey";

        private const string TalentTreeTooltipSection = "TalentTree Tooltip";

        /// <summary>
        /// Four sections each hold a key named Enabled; only the section keeps the hotkey, icons,
        /// search and tab switches apart, so two entries must not share both section and key.
        /// </summary>
        private const string TalentTreeTabSection = "TalentTree Tab";
        private const string TalentTreeSearchSection = "TalentTree Search";
        private const string TalentTreeNodesSection = "TalentTree Nodes";
        private const string TalentTreeIconsSection = "TalentTree Icons";
        /// <summary>
        /// Read by TalentTreeHotkey.RefreshConfig, which also runs from these two entries'
        /// SettingChanged events, so edits made while the game runs reach the hotkey without a
        /// restart.
        /// </summary>
        internal static ConfigEntry<bool> TalentTreeHotkeyEnabled;
        internal static ConfigEntry<KeyboardShortcut> TalentTreeHotkey;

        // TalentTree window / round nodes
        internal static ConfigEntry<bool> RoundMinorNodes;
        internal static ConfigEntry<bool> ReplaceTalentIcons;
        internal static ConfigEntry<string> TalentIconsFolder;
        internal static ConfigEntry<bool> SoftSelection;
        internal static ConfigEntry<float> SelectionLighten;

        internal static ConfigEntry<bool> SearchHighlightEnabled;
        internal static ConfigEntry<float> SearchDimAlpha;
        internal static ConfigEntry<bool> SearchHideDropdown;
        internal static ConfigEntry<bool> SearchGlow;
        /// <summary>
        /// A Unity Color; BepInEx stores it in the file as an RRGGBBAA hex string rather than as
        /// separate channels.
        /// </summary>
        internal static ConfigEntry<Color> SearchHighlightColor;

        // TalentTree tab in the character screen (SeneaL-API)
        internal static ConfigEntry<bool> TalentTreeTabEnabled;
        internal static ConfigEntry<string> TalentTreeTabIcon;

        // TalentTree node tooltip
        internal static ConfigEntry<bool> HideSelectButtonWhenMaxed;
        internal static ConfigEntry<bool> HideSelectButtonWhenUnavailable;
        internal static ConfigEntry<bool> ReleaseNodeAfterSelect;
        internal static ConfigEntry<bool> QuietPathHints;
        internal static ConfigEntry<bool> QuietAvailableNodes;
        internal static ConfigEntry<bool> TitleColorByBranch;
        internal static ConfigEntry<bool> SubtitleColorByBranch;
        internal static ConfigEntry<bool> CostTokenColorByBranch;
        internal static ConfigEntry<float> CostTokenOutline;
        internal static ConfigEntry<string> TooltipFont;
        internal static ConfigEntry<float> CostTokenSize;
        internal static ConfigEntry<int> CostTokenFontSize;

        /// <summary>
        /// Call order among these Bind calls does not change which value an entry gets, since each
        /// one is looked up by its own section and key.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            // Bind returns the entry with the value already in the file when its section and key
            // match, so the defaults below only matter for a fresh file or a newly added key.
            TalentTreeHotkeyEnabled = config.Bind(
                TalentTreeHotkeySection,
                "Enabled",
                true,
                "Open and close the TalentTree window with a hotkey. Useful when your inventory UI hides the Talents button. Does nothing if TalentTree is not installed.");

            // Default is P with no modifier keys; TalentTreeHotkey.Tick acts on the frame IsDown
            // reports it, and only when CanTrigger lets it through.
            TalentTreeHotkey = config.Bind(
                TalentTreeHotkeySection,
                "Hotkey",
                new KeyboardShortcut(KeyCode.P),
                "Key that toggles the TalentTree window. Ignored while typing in chat, with the console open, or while any text field is active.");

            RoundMinorNodes = config.Bind(
                TalentTreeNodesSection,
                "RoundMinorNodes",
                true,
                "Draws the small nodes of the TalentTree window (Health, Stamina, Armor...) as circles, like the big ones, instead of octagons. Does nothing if TalentTree is not installed. Needs a game restart.");

            ReplaceTalentIcons = config.Bind(
                TalentTreeIconsSection,
                "Enabled",
                true,
                "Replaces TalentTree's talent icons with the PNG files of the talent icons folder. The same icon is used in the tree, in the buff icons of the talents' effects and in the debuff icons TalentTree shows on enemies. A talent without a file keeps TalentTree's icon. Does nothing if TalentTree is not installed. Needs a game restart.");

            TalentIconsFolder = config.Bind(
                TalentTreeIconsSection,
                "Folder",
                "talent-icons",
                "Folder with the icon files, next to TalentTreeTweaks.dll. Each file is named like TalentTree's icon id, for example warrior.focus.png or mid.warrior.png (the six mid.* ones are the sector hubs). Square PNGs, 128x128 or larger. Needs a game restart.");

            SoftSelection = config.Bind(
                TalentTreeNodesSection,
                "SoftSelection",
                true,
                "The ring around the node you hover or select takes the node's own colour (its branch colour, or grey while it is locked), lightened, instead of Valheim yellow. Does nothing if TalentTree is not installed. Needs a game restart.");

            // BepInEx enforces the range on values loaded from the file or set later: a
            // hand-written 1.5 is read back as 1, and -0.2 as 0.
            SelectionLighten = config.Bind(
                TalentTreeNodesSection,
                "SelectionLighten",
                0.6f,
                new ConfigDescription(
                    "How far that ring is lightened toward white: 0 = the node's own colour, 1 = white. Takes effect at once.",
                    new AcceptableValueRange<float>(0f, 1f)));

            SearchHighlightEnabled = config.Bind(
                TalentTreeSearchSection,
                "Enabled",
                true,
                "The search box of the TalentTree window also looks at what a node gives (its description and stat rows, like \"health\" or \"stamina\"), keeps the nodes that match at full brightness and dims all the others. Clearing the box brings everything back. Does nothing if TalentTree is not installed. Needs a game restart.");

            // Clamped to 0..1 like SelectionLighten, so a value such as 2 in the file is read back
            // as 1, which the description defines as leaving unmatched nodes unchanged.
            SearchDimAlpha = config.Bind(
                TalentTreeSearchSection,
                "DimAlpha",
                0.12f,
                new ConfigDescription(
                    "How visible the nodes that don't match are while you search: 0 hides them, 1 leaves them as they are.",
                    new AcceptableValueRange<float>(0f, 1f)));

            SearchGlow = config.Bind(
                TalentTreeSearchSection,
                "Glow",
                true,
                "Puts a softly pulsing ring of light around the nodes that match the search, so they stand out from the dimmed ones.");

            // Worked through the hex format: 1 becomes FF, 0.84 × 255 = 214.2 rounds to D6, 0.28 ×
            // 255 = 71.4 rounds to 47, and alpha 1 is FF, giving the FFD647FF the description
            // names.
            SearchHighlightColor = config.Bind(
                TalentTreeSearchSection,
                "GlowColor",
                new Color(1f, 0.84f, 0.28f, 1f),
                "Colour of that ring, as RRGGBBAA hex. FFD647FF is gold (the default), FFFFFFFF is white.");

            SearchHideDropdown = config.Bind(
                TalentTreeSearchSection,
                "HideDropdown",
                true,
                "Hides the list of suggestions under the search box (it only lists node names). Without it you can't jump to a node by name; the matches are highlighted instead.");

            // Plugin declares soft dependencies on both TalentTree and SeneaL API through their
            // guid constants, so when present they load before this plugin and the tab's Resolve
            // can find them.
            TalentTreeTabEnabled = config.Bind(
                TalentTreeTabSection,
                "Enabled",
                true,
                "Adds a Talents tab to the character screen when SeneaL UI (through SeneaL API) draws its row of tabs. Clicking it opens and closes the TalentTree window. Does nothing without SeneaL API or TalentTree. Needs a game restart.");

            // Stored as a plain string; nothing here checks it against an icon set, so whatever
            // name the user types is accepted and saved as is.
            TalentTreeTabIcon = config.Bind(
                TalentTreeTabSection,
                "Icon",
                "tree-structure",
                "Icon of the tab: the name of any Phosphor icon (phosphoricons.com), for example tree-structure, star, sparkle, graph. Needs a game restart.");

            // This and HideSelectButtonWhenUnavailable are independent bools; their descriptions
            // give the Unavailable switch the final say when on, with this one deciding only when
            // that is off.
            HideSelectButtonWhenMaxed = config.Bind(
                TalentTreeTooltipSection,
                "HideSelectButtonWhenMaxed",
                true,
                "Hides the Select button in TalentTree's node tooltip once the node has no rank left to take, and trims the tooltip to fit. A node you can't take only for lack of points or an unmet requirement keeps its button. Does nothing if TalentTree is not installed.");

            HideSelectButtonWhenUnavailable = config.Bind(
                TalentTreeTooltipSection,
                "HideSelectButtonWhenUnavailable",
                true,
                "Hides the Select button on every node you can't take right now (no points left, a requirement not met, or no rank left), so only nodes you can level up show it. With this off, HideSelectButtonWhenMaxed decides. Does nothing if TalentTree is not installed.");

            ReleaseNodeAfterSelect = config.Bind(
                TalentTreeTooltipSection,
                "ReleaseNodeAfterSelect",
                true,
                "A click on a node pins its tooltip, and while it is pinned the other nodes show nothing when you hover them until you click an empty spot. With this on, pressing Select (or Select all) in the tooltip takes the point and lets go of the node at once, so hovering other nodes works again. Before you take the point nothing changes. Does nothing if TalentTree is not installed. Applies at once.");

            QuietPathHints = config.Bind(
                TalentTreeNodesSection,
                "QuietPathHints",
                true,
                "TalentTree paints in bright white the path from a node you have to a node you could take next, which makes the tree noisy. With this on they look like any other path that is not lit. Paths between nodes you have keep their orange. Does nothing if TalentTree is not installed. Needs a game restart.");

            QuietAvailableNodes = config.Bind(
                TalentTreeNodesSection,
                "QuietAvailableNodes",
                true,
                "TalentTree paints in bright white the small nodes you could take next. With this on they look like any other small node you can't take yet. Nodes you have keep their look. Does nothing if TalentTree is not installed. Needs a game restart.");

            // TitleColorByBranch, SubtitleColorByBranch and CostTokenColorByBranch each switch one
            // part of the tooltip on its own, so any mix of the three is a valid setting.
            TitleColorByBranch = config.Bind(
                TalentTreeTooltipSection,
                "TitleColorByBranch",
                true,
                "The node's name in TalentTree's tooltip takes the colour of its branch (the same colour as the node's ring) instead of orange. Does nothing if TalentTree is not installed.");

            CostTokenSize = config.Bind(
                TalentTreeTooltipSection,
                "CostTokenSize",
                24f,
                new ConfigDescription(
                    "Diameter of the round token with the point cost in TalentTree's tooltip. TalentTree's own value is 18. Needs a game restart.",
                    new AcceptableValueRange<float>(10f, 60f)));

            // Its 6..40 range is checked on its own; nothing here ties it to CostTokenSize, so
            // keeping the number within about 60 % of the token, as the description advises, is
            // left to the user.
            CostTokenFontSize = config.Bind(
                TalentTreeTooltipSection,
                "CostTokenFontSize",
                15,
                new ConfigDescription(
                    "Size of the number inside that token. TalentTree's own value is 11. Keep it below about 60 % of CostTokenSize so the number fits. Needs a game restart.",
                    new AcceptableValueRange<int>(6, 40)));

            // Clamped to 0..6 pixels; 0 is the value the description reserves for leaving
            // TalentTree's outline untouched, so the entry doubles as an on/off switch.
            CostTokenOutline = config.Bind(
                TalentTreeTooltipSection,
                "CostTokenOutline",
                2f,
                new ConfigDescription(
                    "Thickness of the black outline around the number in the point-cost token, in pixels. TalentTree's own is about 1. 0 leaves TalentTree's outline as it is.",
                    new AcceptableValueRange<float>(0f, 6f)));

            SubtitleColorByBranch = config.Bind(
                TalentTreeTooltipSection,
                "SubtitleColorByBranch",
                true,
                "The sub-titles of the stat rows in TalentTree's tooltip (like \"Bonus Health Points\") take the colour of the node's branch instead of orange. Does nothing if TalentTree is not installed.");

            CostTokenColorByBranch = config.Bind(
                TalentTreeTooltipSection,
                "CostTokenColorByBranch",
                true,
                "The round point-cost token takes the colour of the node's branch instead of orange. Does nothing if TalentTree is not installed.");

            TooltipFont = config.Bind(
                TalentTreeTooltipSection,
                "Font",
                "RussoOne-Regular.ttf",
                "Font file for the text of TalentTree's tooltip: a .ttf or .otf next to TalentTreeTweaks.dll or in its \"fonts\" folder. Empty keeps TalentTree's own font. Needs a game restart.");
        }
    }
}
