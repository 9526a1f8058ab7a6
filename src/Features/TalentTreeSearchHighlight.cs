/*
 * Highlights the TalentTree nodes whose text contains every typed word. It reaches that UI through
 * reflection and adds two Harmony postfixes. Resolve has to run first: it looks up each type and
 * member by name, checks their shapes, and patches only when all of them fit; otherwise it logs a
 * warning and the game is left untouched. Each search or clear goes through Apply. Apply builds a
 * lower-cased text index of all talent definitions on first use, collects the matching ids, dims
 * the other nodes and the path lines through CanvasGroups, and shows a glow child on each matching
 * node. The glows that are shown are kept in a shared list, which Tick pulses on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Highlights the TalentTree nodes that match TalentTree's own search box. Hooks
    /// <c>TalentSearchController.OnSearchChanged</c> and <c>Clear</c>, reads the node rects of
    /// TalentWindow's tree view and matches the typed words against every TalentDefinition's name,
    /// id, description and stat row labels. Matching nodes get a pulsing glow; every other node and
    /// the path lines are dimmed.
    /// The Select-button patch lives in <see cref="TalentTreeSelectButton"/>.
    /// </summary>
    internal static class TalentTreeSearchHighlight
    {
        /// <summary>
        /// Resolve looks each of these up in the assembly of the loaded TalentTree plugin; if any
        /// one is missing, nothing is patched.
        /// </summary>
        private const string ControllerTypeName = "UI.TalentSearchController";
        private const string WindowTypeName = "UI.TalentWindow";
        private const string ViewTypeName = "UI.TalentTreeView";
        private const string RegistryTypeName = "Core.TalentRegistry";
        private const string DefinitionTypeName = "Core.TalentDefinition";
        private const string RowTypeName = "Core.StatProgressionRow";
        private const string LocalizationTypeName = "Integration.JotunnLocalization";

        /// <summary>
        /// Set only after both patches are applied; Shutdown and the catch in Resolve unpatch
        /// through it.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Filled by Resolve and used without null checks later, which works because the patches
        /// exist only after every one of these passed the checks in Resolve.
        /// </summary>
        private static FieldInfo _treeField;
        private static MethodInfo _getNodeRects;
        private static MethodInfo _hideDropdown;

        // TalentRegistry.All + the definition's localized text.
        private static PropertyInfo _all;
        private static PropertyInfo _id;
        private static PropertyInfo _nameKey;
        private static PropertyInfo _descKey;
        private static MethodInfo _statRows;
        private static FieldInfo _label;
        private static MethodInfo _translate;

        /// <summary>
        /// One searchable record per talent: its id, which is also the key in GetNodeRects, and all
        /// its text joined and lower-cased.
        /// </summary>
        private struct Entry
        {
            public string Id;
            public string Text;
        }

        /// <summary>
        /// GlowOf finds an existing glow by this child name, so a node never gets a second glow,
        /// however many searches run.
        /// </summary>
        private const string GlowName = "TTT_SearchGlow";
        private const float GlowScale = 2.3f;
        private static Sprite _glowSprite;

        // TalentTreePathView's RectTransform (its CanvasGroup fades it there)
        private static FieldInfo _pathsField;
        private static FieldInfo _pathsRoot;

        /// <summary>
        /// Built on the first non-empty search and reused after that; within this class only
        /// Shutdown clears it, so the next build reads the registry again.
        /// </summary>
        private static List<Entry> _index;
        /// <summary>
        /// Shared by both postfixes, so only the first exception from either one is logged.
        /// </summary>
        private static bool _failureLogged;
        private static bool _loggedFirstSearch;

        internal static void Init() { } // the patch is made while resolving TalentTree

        internal static void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
            _index = null;
        }

        internal static void Resolve()
        {
            // The option is read only here; switching it on later has no effect until Resolve runs
            // again.
            if (!QolConfig.SearchHighlightEnabled.Value) { return; }
            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out var info)
                || info == null || info.Instance == null) { return; }

            try
            {
                var asm = info.Instance.GetType().Assembly;
                var controller = asm.GetType(ControllerTypeName, false);
                var window = asm.GetType(WindowTypeName, false);
                var view = asm.GetType(ViewTypeName, false);
                var registry = asm.GetType(RegistryTypeName, false);
                var def = asm.GetType(DefinitionTypeName, false);
                var row = asm.GetType(RowTypeName, false);
                var loc = asm.GetType(LocalizationTypeName, false);
                if (controller == null || window == null || view == null || registry == null
                    || def == null || row == null || loc == null)
                {
                    Unexpected("a type was not found");
                    return;
                }

                var searchChanged = AccessTools.Method(controller, "OnSearchChanged", new[] { typeof(string) });
                var clear = AccessTools.Method(controller, "Clear", Type.EmptyTypes);
                _hideDropdown = AccessTools.Method(controller, "HideDropdown", Type.EmptyTypes);
                // TalentWindow._tree stays null until the node view has been opened once.
                _treeField = AccessTools.Field(window, "_tree");
                _getNodeRects = view.GetMethod("GetNodeRects", BindingFlags.Instance | BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                _all = registry.GetProperty("All", BindingFlags.Static | BindingFlags.Public);
                _id = StringProperty(def, "Id");
                _nameKey = StringProperty(def, "NameKey");
                _descKey = StringProperty(def, "DescKey");
                _statRows = def.GetMethod("GetStatProgressionRows", BindingFlags.Instance | BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                _label = row.GetField("Label", BindingFlags.Instance | BindingFlags.Public);
                _translate = FindTranslate(loc);

                // The path lines are faded through a CanvasGroup on the path view's root; optional.
                var pathType = asm.GetType("UI.TalentTreePathView", false);
                _pathsField = AccessTools.Field(window, "_paths");
                _pathsRoot = pathType != null ? AccessTools.Field(pathType, "_rootRect") : null;
                // Fading the path lines is optional. If the field is not a static of the path view
                // type, or its root is not a RectTransform, both fields are cleared, SetPaths
                // returns at once, and node highlighting still works.
                if (_pathsField == null || !_pathsField.IsStatic || _pathsField.FieldType != pathType
                    || _pathsRoot == null || _pathsRoot.FieldType != typeof(RectTransform))
                {
                    _pathsField = null;
                    _pathsRoot = null;
                }

                // Checks every member that Apply and BuildIndex use without guards, including that
                // _tree is static (read with a null instance) and that the return types can be
                // cast to IDictionary or IEnumerable.
                if (searchChanged == null || clear == null || _hideDropdown == null || _treeField == null
                    || !_treeField.IsStatic || _treeField.FieldType != view
                    || _getNodeRects == null || !typeof(IDictionary).IsAssignableFrom(_getNodeRects.ReturnType)
                    || _all == null || !typeof(IEnumerable).IsAssignableFrom(_all.PropertyType)
                    || _id == null || _nameKey == null || _descKey == null
                    || _statRows == null || !typeof(IEnumerable).IsAssignableFrom(_statRows.ReturnType)
                    || _label == null || _label.FieldType != typeof(string)
                    || _translate == null)
                {
                    Unexpected("the search or the node view are not where expected");
                    return;
                }

                _harmony = new Harmony("LansaNor.TalentTreeTweaks.SearchHighlight");
                _harmony.Patch(searchChanged,
                    postfix: new HarmonyMethod(typeof(TalentTreeSearchHighlight), nameof(SearchChangedPostfix)));
                _harmony.Patch(clear,
                    postfix: new HarmonyMethod(typeof(TalentTreeSearchHighlight), nameof(ClearPostfix)));

                Plugin.Log.LogInfo("TalentTree found; its search box can highlight the nodes that match a name, description or stat.");
            }
            catch (Exception e)
            {
                // An exception after the first Patch undoes that patch, so the search is never
                // left half hooked.
                _harmony?.UnpatchSelf();
                _harmony = null;
                Plugin.Log.LogWarning("Could not hook TalentTree's search, it keeps working as it is: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null unless the property is a readable string; a null then fails the check in
        /// Resolve.
        /// </summary>
        private static PropertyInfo StringProperty(Type type, string name)
        {
            var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            return p != null && p.PropertyType == typeof(string) && p.GetGetMethod() != null ? p : null;
        }

        /// <summary>
        /// Returns the first public static TranslateSmart that returns string, takes a string
        /// first, and has every later parameter optional, so Translate can fill those parameters
        /// with their defaults. Returns null when no overload fits.
        /// </summary>
        private static MethodInfo FindTranslate(Type loc)
        {
            // JotunnLocalization.TranslateSmart(string key, ...) with every parameter after the key optional.
            foreach (var m in loc.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (m.Name != "TranslateSmart" || m.ReturnType != typeof(string)) { continue; }
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) { continue; }
                var optional = true;
                // Checks every parameter after the key; a single required one rules the overload
                // out.
                for (var i = 1; i < ps.Length; i++) { if (!ps[i].IsOptional) { optional = false; } }
                if (optional) { return m; }
            }
            return null;
        }

        private static void Unexpected(string what)
        {
            Plugin.Log.LogWarning("TalentTree found, but its search is not as expected ("
                + what + "; different TalentTree version?). It keeps working as it is.");
        }

        /// <summary>
        /// Harmony injects __instance and raw by name, so raw must match the parameter name of
        /// OnSearchChanged. Any exception is caught here so it does not escape from the patched
        /// method.
        /// </summary>
        internal static void SearchChangedPostfix(object __instance, string raw)
        {
            try
            {
                Apply(raw);
                if (QolConfig.SearchHideDropdown.Value) { _hideDropdown.Invoke(__instance, null); }
            }
            catch (Exception e) { LogOnce("highlighting the search result", e); }
        }

        /// <summary>
        /// A clear is handled like an empty query: full alpha everywhere and no glow.
        /// </summary>
        internal static void ClearPostfix()
        {
            try { Apply(""); }
            catch (Exception e) { LogOnce("clearing the search highlight", e); }
        }

        /// <summary>
        /// The glows shown by the last SetAll; Tick reads this list.
        /// </summary>
        private static readonly List<Image> _glows = new List<Image>();

        private static void Apply(string raw)
        {
            // _tree is static, hence the null instance.
            var tree = _treeField.GetValue(null);
            if (tree == null) { return; }                       // tree view never opened -> no nodes yet
            if (!(_getNodeRects.Invoke(tree, null) is IDictionary rects)) { return; }

            // Example: "  Fire  Bolt " becomes "fire  bolt", and the split below gives ["fire",
            // "bolt"] because RemoveEmptyEntries drops the empty piece between the two spaces.
            var q = (raw ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0)
            {
                SetAll(rects, null, 1f);
                SetPaths(1f);
                return;
            }

            var terms = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (_index == null) { _index = BuildIndex(); }

            var hits = new HashSet<string>();
            for (var i = 0; i < _index.Count; i++)
            {
                var text = _index[i].Text;
                var ok = true;
                // A talent matches only if every term occurs somewhere in its text, in any order
                // and as a substring; "fir bol" matches "fire bolt". Ordinal comparison on text
                // and terms that are both lower-cased makes the match case-insensitive.
                for (var t = 0; t < terms.Length && ok; t++) { ok = text.IndexOf(terms[t], StringComparison.Ordinal) >= 0; }
                if (ok) { hits.Add(_index[i].Id); }
            }

            // the path lines fade a little less than the nodes that don't match
            var dim = QolConfig.SearchDimAlpha.Value;
            SetAll(rects, hits, dim);
            // Example: a dim alpha of 0.3 gives the paths 0.5, and 0.9 is clamped to 1.
            SetPaths(Mathf.Clamp01(dim + 0.2f));

            // Only the first search is logged; the flag is never reset.
            if (!_loggedFirstSearch)
            {
                _loggedFirstSearch = true;
                Plugin.Log.LogInfo($"TalentTree search: \"{q}\" matches {hits.Count} of {_index.Count} nodes.");
            }
        }

        private static void SetAll(IDictionary rects, HashSet<string> hits, float dimAlpha)
        {
            // Rebuilt on every call, so nodes that stop matching drop out of Tick's pulse.
            _glows.Clear();
            // A null hits set, the empty query, counts every node as a match at full alpha with no
            // glow.
            var glow = hits != null && QolConfig.SearchGlow.Value;
            var color = QolConfig.SearchHighlightColor.Value;

            foreach (DictionaryEntry e in rects)
            {
                if (!(e.Value is RectTransform rt) || rt == null) { continue; }
                // A key that is not a string becomes null here, never matches, and so is dimmed.
                var match = hits == null || hits.Contains(e.Key as string);

                // a CanvasGroup is only added to nodes that get dimmed
                var group = rt.GetComponent<CanvasGroup>();
                // Matching nodes without a group are left alone. Nodes dimmed by an earlier search
                // keep their group and get alpha 1 back here.
                if (group == null && !match) { group = rt.gameObject.AddComponent<CanvasGroup>(); }
                if (group != null) { group.alpha = match ? 1f : dimAlpha; }

                // A glow is created only when it is about to be shown. Otherwise an existing glow
                // is returned so it can be hidden, or null when the node never had one.
                var img = GlowOf(rt, glow && match);
                if (img == null) { continue; }
                var show = glow && match;
                if (img.gameObject.activeSelf != show) { img.gameObject.SetActive(show); }
                if (show)
                {
                    img.color = color;              // the pulse in Tick overwrites its alpha
                    _glows.Add(img);
                }
            }
        }

        // The path lines (GetNodeRects only exposes the circles) fade together.
        private static void SetPaths(float alpha)
        {
            if (_pathsField == null) { return; }
            var paths = _pathsField.GetValue(null);
            var root = paths != null ? _pathsRoot.GetValue(paths) as RectTransform : null;
            if (root == null) { return; }
            var group = root.GetComponent<CanvasGroup>();
            if (group == null)
            {
                // Without a group the lines were never dimmed, so full alpha needs no new
                // component.
                if (alpha >= 1f) { return; }
                group = root.gameObject.AddComponent<CanvasGroup>();
            }
            group.alpha = alpha;
            group.blocksRaycasts = true;   // the dim must not change what can still be clicked
        }

        private static Image GlowOf(RectTransform node, bool create)
        {
            // Transform.Find looks only at direct children here, which is where GlowOf puts the
            // glow.
            var existing = node.Find(GlowName);
            if (existing != null) { return existing.GetComponent<Image>(); }
            if (!create) { return null; }

            var go = new GameObject(GlowName, typeof(RectTransform));
            go.transform.SetParent(node, false);
            // As first sibling the glow draws behind the node's other children.
            go.transform.SetAsFirstSibling();

            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // The glow is a square based on the node's larger side. A node not laid out yet falls
            // back to 40, so its glow is 92 by 92.
            var s = Mathf.Max(node.rect.width, node.rect.height);
            if (s < 1f) { s = 40f; }
            // GlowScale sets the glow's size relative to the node
            rt.sizeDelta = new Vector2(s * GlowScale, s * GlowScale);

            // an actual gaussian falloff: the edge is made to disappear inside its own blur
            var img = go.AddComponent<Image>();
            img.sprite = GlowSprite();
            // Graphic.raycastTarget defaults to true: without this the glow eats the nodes' clicks
            img.raycastTarget = false;
            return img;
        }

        private static Sprite GlowSprite()
        {
            // The texture is built once and shared by every glow.
            if (_glowSprite != null) { return _glowSprite; }
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color32[size * size];
            var r = 0.43478262f;    // 50/115: the radius of the ring's peak
            const float c = 64f;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // d is the distance from the pixel center to the texture center as a fraction
                    // of the half-size: 0 at the center, 1 at the middle of each edge, about 1.41
                    // at the corners.
                    var d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c)) / c;
                    var t = (d - r) / 0.16f;
                    // A ring that peaks at d = r and falls to about 0.37 when d is 0.16 away from
                    // r.
                    var a = Mathf.Exp(-t * t);
                    // This factor is 1 up to d = 0.88, falls linearly to 0 at d = 1, and stays 0
                    // beyond that.
                    a *= Mathf.Clamp01((1f - d) / 0.12f);   // only the very corners fade to zero
                    // The pixels are white, so the Image color fully decides the glow's tint.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255));
                }
            }
            tex.SetPixels32(px);
            // No mipmaps; the second argument drops the CPU-side copy, so the pixels can't be read
            // back afterwards.
            tex.Apply(false, true);
            // Keeps the cached texture and sprite from being freed by an unused-asset unload while
            // the static field still holds them.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _glowSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            _glowSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _glowSprite;
        }

        // Pulses whatever glows are currently live, without walking the nodes again just to
        // change a color.
        internal static void Tick()
        {
            if (_glows.Count == 0) { return; }
            // Alpha swings between 0.3 and 1.0 with a period of about 1.96 s. It uses unscaled
            // time, so it keeps pulsing when the game's time scale is 0.
            var a = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 3.2f);
            // Walks backwards so that RemoveAt doesn't skip an entry; images already destroyed
            // compare equal to null and are dropped.
            for (var i = _glows.Count - 1; i >= 0; i--)
            {
                var img = _glows[i];
                if (img == null) { _glows.RemoveAt(i); continue; }
                var c = img.color;
                c.a = a;
                img.color = c;
            }
        }

        private static List<Entry> BuildIndex()
        {
            var list = new List<Entry>();
            var sb = new StringBuilder();
            // Definitions without an id are skipped, since no node key could point to them.
            foreach (var d in (IEnumerable)_all.GetValue(null, null))
            {
                if (d == null) { continue; }
                var id = _id.GetValue(d, null) as string;
                if (string.IsNullOrEmpty(id)) { continue; }

                // The builder is reused for every definition and emptied here.
                sb.Length = 0;
                Append(sb, Translate(_nameKey.GetValue(d, null) as string));
                Append(sb, id);   // the id is searchable too
                Append(sb, Translate(_descKey.GetValue(d, null) as string));

                // stat rows: only their label
                try
                {
                    if (_statRows.Invoke(d, null) is IEnumerable rows)
                    {
                        foreach (var r in rows)
                        {
                            if (r == null) { continue; }
                            Append(sb, _label.GetValue(r) as string);
                        }
                    }
                }
                catch { /* a definition with an odd stat is still findable by name */ }

                // Lower-cased once here, so Apply compares without case folding.
                list.Add(new Entry { Id = id, Text = sb.ToString().ToLowerInvariant() });
            }
            return list;
        }

        private static void Append(StringBuilder sb, string s)
        {
            if (string.IsNullOrEmpty(s)) { return; }
            // Fields are joined by a single space. Because terms are split on spaces, no term can
            // match across the border between two fields.
            if (sb.Length > 0) { sb.Append(' '); }
            sb.Append(s);
        }

        private static string Translate(string key)
        {
            if (string.IsNullOrEmpty(key)) { return null; }
            // Reflection's Invoke does not fill optional parameters, so each one after the key
            // gets its declared default.
            var ps = _translate.GetParameters();
            var args = new object[ps.Length];
            args[0] = key;
            for (var i = 1; i < ps.Length; i++) { args[i] = ps[i].DefaultValue; }
            return _translate.Invoke(null, args) as string;
        }

        private static void LogOnce(string doing, Exception e)
        {
            // Only the first failure is reported; later ones are silent.
            if (_failureLogged) { return; }
            _failureLogged = true;
            Plugin.Log.LogWarning("Problem while " + doing + "; the search is left as it is: " + e.Message);
        }
    }
}
