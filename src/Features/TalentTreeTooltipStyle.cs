/*
 * Restyles TalentTree's node tooltip by reflection, with no compile-time reference to TalentTree.
 * Resolve finds TalentTree's assembly through the chainloader's list of loaded plug-ins and checks
 * that the tooltip, window and tree-view types and their fields have the expected shapes. Only
 * after every check passes does it read the size and font options and patch ShowFor; any mismatch
 * logs a warning and returns with nothing patched. The postfix runs after each ShowFor and
 * overwrites what TalentTree just drew. It recolours parts with the node's ring colour, looked up
 * by the definition's Id in the window's static tree, and it resizes the token and swaps the
 * fonts. The static FieldInfo cache that Resolve fills is the state the postfix depends on, and
 * Shutdown removes the patch.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Restyles TalentTree's node hover tooltip. The node's name, the sub-titles of its stat rows and
    /// the round point-cost token take the colour of the node's ring (its StateColor in
    /// <c>TalentWindow._tree</c>, as <see cref="TalentTreeSelectionStyle"/> reads it) instead of
    /// orange; the token gets its own diameter, number size and outline, and the tooltip's text a
    /// font file given next to TalentTreeTweaks.dll. Hooks <c>UI.TalentHoverTooltip.ShowFor</c> with
    /// a postfix; each option off leaves its part as TalentTree draws it.
    /// </summary>
    internal static class TalentTreeTooltipStyle
    {
        /// <summary>
        /// These are full names with their namespace, looked up in TalentTree's own assembly, so a
        /// renamed type makes Resolve stop before patching.
        /// </summary>
        private const string TooltipTypeName = "UI.TalentHoverTooltip";
        private const string WindowTypeName = "UI.TalentWindow";
        private const string ViewTypeName = "UI.TalentTreeView";

        /// <summary>
        /// The instance has its own id so that UnpatchSelf removes only this feature's patch. It is
        /// non-null only once Resolve has reached the patching step.
        /// </summary>
        private static Harmony _harmony;

        // ShowFor's definition, matched by name, and the definition's Id
        private static int _iDef;
        private static PropertyInfo _id;

        // UI.TalentHoverTooltip fields
        private static FieldInfo _rootRt;
        private static FieldInfo _titleText;
        private static FieldInfo _subtitleTexts;
        private static FieldInfo _costTokenImage;
        private static FieldInfo _costText;

        // TalentWindow._tree's _nodes[id].StateColor: the colour of the node's ring
        private static FieldInfo _treeField;
        private static FieldInfo _nodes;
        private static FieldInfo _state;

        // read once at start (the options need a game restart)
        private static float _tokenSize;
        private static int _tokenFontSize;
        private static Font _font;

        /// <summary>
        /// This is set by the first failure in the postfix. Later failures stay silent for the rest
        /// of the session, and Shutdown does not reset it.
        /// </summary>
        private static bool _failureLogged;

        internal static void Init() { } // the options are read while resolving TalentTree

        internal static void Shutdown()
        {
            // The cached FieldInfos are kept, but with the patch gone the postfix no longer runs.
            _harmony?.UnpatchSelf();
            _harmony = null;
            _font = null;
        }

        /// <summary>
        /// This must run after TalentTree has been added to Chainloader.PluginInfos, because that
        /// list is the only place it is looked for.
        /// </summary>
        internal static void Resolve()
        {
            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out var info)
                || info == null || info.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; its tooltip keeps its look.");
                return;
            }

            try
            {
                // The types come from the assembly of TalentTree's live plug-in object. The false
                // argument makes GetType return null for a missing type rather than throw.
                var asm = info.Instance.GetType().Assembly;
                var tooltip = asm.GetType(TooltipTypeName, false);
                var window = asm.GetType(WindowTypeName, false);
                var view = asm.GetType(ViewTypeName, false);
                if (tooltip == null || window == null || view == null)
                {
                    Unexpected("UI.TalentHoverTooltip / UI.TalentWindow / UI.TalentTreeView do not exist");
                    return;
                }

                var show = AccessTools.Method(tooltip, "ShowFor");
                // If ShowFor is missing, the array is empty, FindIndex gives -1 and _id stays
                // null. This lands in the Unexpected branch below instead of throwing.
                var ps = show != null ? show.GetParameters() : new ParameterInfo[0];
                _iDef = Array.FindIndex(ps, p => p.Name == "def");
                _id = _iDef >= 0 ? ps[_iDef].ParameterType.GetProperty("Id", BindingFlags.Instance | BindingFlags.Public) : null;
                // Id must be a string because it is used as the key into the tree's node
                // dictionary.
                if (_id == null || _id.PropertyType != typeof(string))
                {
                    Unexpected("ShowFor has no def with an Id");
                    return;
                }

                _rootRt = AccessTools.Field(tooltip, "_rootRt");
                _titleText = AccessTools.Field(tooltip, "_titleText");
                _subtitleTexts = AccessTools.Field(tooltip, "_subtitleTexts");
                _costTokenImage = AccessTools.Field(tooltip, "_costTokenImage");
                _costText = AccessTools.Field(tooltip, "_costText");
                // Exact types are checked so the postfix's casts cannot come out null on a valid
                // tooltip. The sub-titles only need to be enumerable, so a List<Text> passes.
                if (_rootRt == null || _rootRt.FieldType != typeof(RectTransform)
                    || _titleText == null || _titleText.FieldType != typeof(Text)
                    || _subtitleTexts == null || !typeof(IEnumerable).IsAssignableFrom(_subtitleTexts.FieldType)
                    || _costTokenImage == null || _costTokenImage.FieldType != typeof(Image)
                    || _costText == null || _costText.FieldType != typeof(Text))
                {
                    Unexpected("the tooltip's fields are not as expected");
                    return;
                }

                // TalentWindow._tree stays null until the node view has been opened once.
                _treeField = AccessTools.Field(window, "_tree");
                _nodes = AccessTools.Field(view, "_nodes");
                // _tree must be static because RingColourOf reads it with a null target. Its type
                // must be the view so that _nodes can be read from it, and the dictionary must be
                // generic so its value type can be taken.
                if (_treeField == null || !_treeField.IsStatic || _treeField.FieldType != view
                    || _nodes == null || !typeof(IDictionary).IsAssignableFrom(_nodes.FieldType) || !_nodes.FieldType.IsGenericType)
                {
                    Unexpected("the node view is not as expected");
                    return;
                }

                // The second generic argument is the dictionary's value type, the node, and
                // StateColor is looked up on that type.
                _state = AccessTools.Field(_nodes.FieldType.GetGenericArguments()[1], "StateColor");
                if (_state == null || _state.FieldType != typeof(Color))
                {
                    Unexpected("a node has no StateColor");
                    return;
                }

                // The options are read only after every check has passed, so a failed resolve
                // loads no font.
                _tokenSize = QolConfig.CostTokenSize.Value;
                _tokenFontSize = QolConfig.CostTokenFontSize.Value;
                _font = LoadFont(QolConfig.TooltipFont.Value);

                // Patching is the last step, so every early return above leaves ShowFor untouched.
                _harmony = new Harmony("LansaNor.TalentTreeTweaks.TooltipStyle");
                _harmony.Patch(show, postfix: new HarmonyMethod(typeof(TalentTreeTooltipStyle), nameof(ShowForPostfix)));

                Plugin.Log.LogInfo("TalentTree found; its tooltip will take the colour of each node's branch.");
            }
            catch (Exception e)
            {
                // If Patch or a reflection call throws part-way, whatever this id had patched is
                // removed.
                _harmony?.UnpatchSelf();
                _harmony = null;
                Plugin.Log.LogWarning("Could not hook TalentTree's tooltip, it keeps its look: " + e.Message);
            }
        }

        /// <summary>A .ttf or .otf next to TalentTreeTweaks.dll or in its fonts folder; null keeps TalentTree's font.</summary>
        private static Font LoadFont(string file)
        {
            file = (file ?? "").Trim();
            if (file.Length == 0) { return null; }

            // If GetDirectoryName gives null, dir is empty and the paths below resolve against the
            // working directory.
            var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
            // For "my.ttf" the first path tried is <dir>/my.ttf and the second is
            // <dir>/fonts/my.ttf; the first that exists wins.
            foreach (var path in new[] { Path.Combine(dir, file), Path.Combine(dir, "fonts", file) })
            {
                if (File.Exists(path)) { return new Font(path); }
            }

            Plugin.Log.LogInfo("Tooltip font \"" + file + "\" is not next to TalentTreeTweaks.dll nor in its fonts folder; TalentTree's font is kept.");
            return null;
        }

        private static void Unexpected(string what)
        {
            Plugin.Log.LogWarning("TalentTree found, but its tooltip is not as expected ("
                + what + "; different TalentTree version?). It keeps its look.");
        }

        /// <summary>
        /// Harmony fills __instance and __args by their names. Because the postfix runs after
        /// ShowFor's body, each value it sets overrides the one ShowFor just set, on every showing.
        /// Exceptions are caught so they never reach TalentTree's caller.
        /// </summary>
        internal static void ShowForPostfix(object __instance, object[] __args)
        {
            try
            {
                var title = _titleText.GetValue(__instance) as Text;
                var subtitles = _subtitleTexts.GetValue(__instance) as IEnumerable;
                var token = _costTokenImage.GetValue(__instance) as Image;
                var number = _costText.GetValue(__instance) as Text;

                // A null ring, meaning the tree is not built or has no node with this Id, skips
                // only the colours. The size, outline and font below still apply.
                var ring = RingColourOf(__args[_iDef]);
                if (ring.HasValue)
                {
                    if (QolConfig.TitleColorByBranch.Value) { Paint(title, ring.Value); }
                    if (QolConfig.SubtitleColorByBranch.Value && subtitles != null)
                    {
                        foreach (var subtitle in subtitles) { Paint(subtitle as Graphic, ring.Value); }
                    }
                    if (QolConfig.CostTokenColorByBranch.Value) { Paint(token, ring.Value); }
                }

                if (token != null && token.transform is RectTransform tokenRt)
                {
                    tokenRt.sizeDelta = new Vector2(_tokenSize, _tokenSize);
                }

                if (number != null)
                {
                    number.fontSize = _tokenFontSize;
                    var outline = number.GetComponent<Outline>();
                    var px = QolConfig.CostTokenOutline.Value;
                    // The outline changes only if the number's object has an Outline component. A
                    // px of 1.5 gives an effectDistance of (1.5, -1.5), an offset right and down.
                    if (outline != null && px > 0f) { outline.effectDistance = new Vector2(px, -px); }   // 0 leaves TalentTree's
                }

                var root = _rootRt.GetValue(__instance) as RectTransform;
                if (_font != null && root != null)
                {
                    // Passing true includes inactive children, so hidden sub-title rows get the
                    // font before they are shown.
                    foreach (var text in root.GetComponentsInChildren<Text>(true)) { text.font = _font; }
                }
            }
            catch (Exception e) { LogOnce("styling the tooltip", e); }
        }

        // The node's StateColor, or null while the tree view has not been built.
        private static Color? RingColourOf(object def)
        {
            var tree = _treeField.GetValue(null);
            var id = def != null ? _id.GetValue(def, null) as string : null;
            var nodes = tree != null ? _nodes.GetValue(tree) as IDictionary : null;
            // The non-generic IDictionary indexer gives null for a missing key instead of
            // throwing, so an Id with no node gives no colour.
            var node = nodes != null && id != null ? nodes[id] : null;
            // The unboxing cast holds because Resolve checked that StateColor is a Color.
            return node != null ? (Color)_state.GetValue(node) : (Color?)null;
        }

        /// <summary>
        /// A ring of (0.86, 0.2, 0.16, 1) painted on a text with alpha 0.5 gives (0.86, 0.2, 0.16,
        /// 0.5).
        /// </summary>
        private static void Paint(Graphic graphic, Color colour)
        {
            if (graphic == null) { return; }
            colour.a = graphic.color.a;   // the text keeps its own alpha
            graphic.color = colour;
        }

        private static void LogOnce(string doing, Exception e)
        {
            // Only the first failure is logged, since the tooltip can be shown on every hover.
            if (_failureLogged) { return; }
            _failureLogged = true;
            Plugin.Log.LogWarning("Problem while " + doing + "; the tooltip is left as it is: " + e.Message);
        }
    }
}
