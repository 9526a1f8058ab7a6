// Stand-in for TalentTree (M2Valheim.TalentTree): its window, built from the registry the first time
// it opens, with the tree of nodes, the paths between them, its theme and its sprites. A node is
// taken, available (it follows on a taken one) or locked, and both views paint it so.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Core;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public static class TalentWindow
    {
        private static GameObject _root;
        public static TalentTreeView _tree;
        public static TalentTreePathView _paths;

        public static TalentHoverTooltip Tooltip { get; private set; }
        public static TalentWindowSelectionController Selection { get; private set; }
        public static TalentSearchController Search { get; private set; }

        public static bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>Opens or closes the window; the first opening builds the tree from the registry.</summary>
        public static void Toggle()
        {
            if (_root == null)
            {
                _root = new GameObject("TalentWindow", typeof(RectTransform));
                _root.SetActive(false);
                _paths = new TalentTreePathView((RectTransform)_root.transform);
                _tree = new TalentTreeView((RectTransform)_root.transform);
            }
            _root.SetActive(!_root.activeSelf);
            if (!IsOpen) Selection.CloseAndUnpin();
        }

        /// <summary>The tree and its paths are painted anew after points were staged.</summary>
        internal static void Refresh()
        {
            _tree?.UpdateVisuals();
            _paths?.UpdateVisuals();
        }

        internal static void Reset()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _tree = null;
            _paths = null;
            Tooltip = new TalentHoverTooltip();
            Selection = new TalentWindowSelectionController();
            Search = new TalentSearchController();
        }
    }

    public sealed class TalentTreeView
    {
        public sealed class Node
        {
            public TalentDefinition Def;
            public bool IsMinor;
            public RectTransform Rect;
            public Graphic Background;
            public Image Border;
            public Color StateColor;
        }

        public sealed class MinorVisuals
        {
            public Image Border;
            public Image Background;
        }

        public readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();

        public TalentTreeView(RectTransform parent)
        {
            var root = UiFactory.Child("Tree", parent);
            foreach (var def in TalentRegistry.All)
            {
                var node = new Node { Def = def, IsMinor = def.IsMinor, Rect = UiFactory.Child(def.Id, root) };
                node.Rect.sizeDelta = def.IsMinor ? new Vector2(32f, 32f) : new Vector2(56f, 56f);
                if (def.IsMinor)
                {
                    var visuals = BuildMinorVisuals();
                    visuals.Border.transform.parent.SetParent(node.Rect, false);
                    node.Border = visuals.Border;
                    node.Background = visuals.Background;
                }
                else
                {
                    // a big node: a round ring with the talent's icon inside
                    node.Border = node.Rect.gameObject.AddComponent<Image>();
                    node.Border.sprite = UiFactory.GetCircleSprite();
                    var icon = UiFactory.Child("Icon", node.Rect).gameObject.AddComponent<Image>();
                    icon.sprite = Integration.IconRegistry.Get(def.Id);
                    node.Background = icon;
                }
                _nodes[def.Id] = node;
            }
            UpdateVisuals();
        }

        /// <summary>A small node: its ring and background in an octagon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private MinorVisuals BuildMinorVisuals()
        {
            var stack = UiFactory.Child("Stack", null);
            stack.gameObject.AddComponent<Image>().sprite = UiFactory.GetOctagonSprite();
            var visuals = new MinorVisuals
            {
                Border = UiFactory.Child("Border", stack).gameObject.AddComponent<Image>(),
                Background = UiFactory.Child("Background", stack).gameObject.AddComponent<Image>(),
            };
            visuals.Border.sprite = visuals.Background.sprite = UiFactory.GetOctagonSprite();
            return visuals;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVisuals()
        {
            var theme = TalentUiTheme.Default;
            foreach (var node in _nodes.Values)
            {
                bool taken = TalentRegistry.IsTaken(node.Def), available = TalentRegistry.IsAvailable(node.Def);
                node.StateColor = taken || available ? node.Def.BranchColor : theme.Locked;
                node.Border.color = node.StateColor;
                if (node.IsMinor)
                {
                    node.Background.color = taken ? node.Def.BranchColor
                        : available ? theme.MinorAvailableBackground : theme.MinorLockedBackground;
                }
            }
        }

        /// <summary>The ring of a hovered or selected node; ratio is how far its animation has run.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHighlighted(string id, bool on, float ratio)
        {
            if (_nodes.TryGetValue(id, out var node)) node.Border.color = on ? TalentUiTheme.Default.ValheimYellow : node.StateColor;
        }

        public Dictionary<string, RectTransform> GetNodeRects() => _nodes.ToDictionary(n => n.Key, n => n.Value.Rect);
    }

    public sealed class TalentTreePathView
    {
        public sealed class PathCurve
        {
            public Color InnerColor;
            public Image Line;

            /// <summary>Draws the curve anew in its inner colour.</summary>
            public void Refresh() => Line.color = InnerColor;
        }

        public sealed class Path
        {
            public string From;
            public string To;
            public PathCurve Curve;
        }

        public readonly RectTransform _rootRect;
        public readonly List<Path> _paths = new List<Path>();

        public TalentTreePathView(RectTransform parent)
        {
            _rootRect = UiFactory.Child("Paths", parent);
            foreach (var def in TalentRegistry.All.Where(d => d.Requires != null))
            {
                var line = UiFactory.Child(def.Requires + " - " + def.Id, _rootRect).gameObject.AddComponent<Image>();
                _paths.Add(new Path { From = def.Requires, To = def.Id, Curve = new PathCurve { Line = line } });
            }
            UpdateVisuals();
        }

        /// <summary>Orange between two taken nodes, the hint colour from a taken node to an available one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVisuals()
        {
            var theme = TalentUiTheme.Default;
            foreach (var path in _paths)
            {
                bool from = TalentRegistry.IsTaken(TalentRegistry.Get(path.From)), to = TalentRegistry.IsTaken(TalentRegistry.Get(path.To));
                path.Curve.InnerColor = from && to ? theme.Orange
                    : from && TalentRegistry.IsAvailable(TalentRegistry.Get(path.To)) ? theme.PathInnerHint : theme.PathInnerLocked;
                path.Curve.Refresh();
            }
        }
    }

    public sealed class TalentUiTheme
    {
        public static TalentUiTheme Default { get; } = new TalentUiTheme();

        public Color Orange = new Color(1f, 0.62f, 0.18f);
        public Color ValheimYellow = new Color(1f, 0.83f, 0.26f);
        public Color Locked = new Color(0.45f, 0.45f, 0.45f);
        public Color MinorAvailableBackground = new Color(0.92f, 0.92f, 0.92f);
        public Color MinorLockedBackground = new Color(0.16f, 0.16f, 0.18f);
        public Color PathInnerHint = new Color(0.95f, 0.95f, 0.95f);
        public Color PathInnerLocked = new Color(0.3f, 0.3f, 0.32f);
    }

    public static class UiFactory
    {
        private static Sprite _circle, _circleMask, _octagon;

        public static Sprite GetCircleSprite() => _circle ??= Shape("Circle", Disc);
        public static Sprite GetCircleMaskSprite() => _circleMask ??= Shape("CircleMask", Disc);
        public static Sprite GetOctagonSprite() => _octagon ??= Shape("Octagon", (x, y) => Math.Abs(x) + Math.Abs(y) <= 1.42f);

        private static bool Disc(float x, float y) => x * x + y * y <= 1f;

        /// <summary>A white 64 px sprite, opaque where the shape (over -1..1) holds.</summary>
        internal static Sprite Shape(string name, Func<float, float, bool> inside)
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            var pixels = new Color32[size * size];
            for (var i = 0; i < pixels.Length; i++)
            {
                var opaque = inside((i % size + 0.5f) / size * 2f - 1f, (i / size + 0.5f) / size * 2f - 1f);
                pixels[i] = new Color32(255, 255, 255, opaque ? (byte)255 : (byte)0);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        internal static RectTransform Child(string name, RectTransform parent)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }

        internal static Text Text(string name, RectTransform parent, int fontSize)
        {
            var text = Child(name, parent).gameObject.AddComponent<Text>();
            text.fontSize = fontSize;
            return text;
        }
    }
}
