// Stand-in for TalentTree (M2Valheim.TalentTree): the node tooltip (title, stat sub-titles and the
// point-cost token in orange, then the unlock block with the Select button), the selection that
// hovers, pins and stages nodes, and the search box with its dropdown of names.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Core;
using Integration;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public sealed class TalentHoverTooltip
    {
        private const float LineHeight = 20f, SeparatorHeight = 2f, Padding = 8f;

        /// <summary>TalentTree's own font.</summary>
        public static readonly Font Font = new Font("Norsebold");

        public readonly RectTransform _rootRt;
        public readonly Text _titleText;
        public readonly List<Text> _subtitleTexts = new List<Text>();
        public readonly Image _costTokenImage;
        public readonly Text _costText;
        public readonly RectTransform[] _separatorRts;
        public readonly RectTransform _unlockButtonRt;

        public TalentHoverTooltip()
        {
            _rootRt = UiFactory.Child("TalentHoverTooltip", null);
            _rootRt.sizeDelta = new Vector2(280f, 0f);
            _rootRt.gameObject.SetActive(false);
            _titleText = UiFactory.Text("Title", _rootRt, 20);
            _costTokenImage = UiFactory.Child("CostToken", _rootRt).gameObject.AddComponent<Image>();
            _costTokenImage.sprite = UiFactory.GetCircleSprite();
            _costText = UiFactory.Text("Cost", (RectTransform)_costTokenImage.transform, 11);
            _costText.gameObject.AddComponent<Outline>();
            _separatorRts = Enumerable.Range(1, 3).Select(i => UiFactory.Child("Separator" + i, _rootRt)).ToArray();
            _unlockButtonRt = UiFactory.Child("Select", _rootRt);
            _unlockButtonRt.sizeDelta = new Vector2(120f, 28f);
        }

        public TalentDefinition Shown { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowFor(TalentDefinition def, int currentRank, int stagedDelta, bool canUnlock)
        {
            var orange = TalentUiTheme.Default.Orange;
            Shown = def;
            _rootRt.gameObject.SetActive(true);
            _titleText.text = JotunnLocalization.TranslateSmart(def.NameKey);
            _titleText.color = orange;

            var rows = def.GetStatProgressionRows().ToList();
            while (_subtitleTexts.Count < rows.Count) _subtitleTexts.Add(UiFactory.Text("Subtitle", _rootRt, 14));
            for (var i = 0; i < _subtitleTexts.Count; i++)
            {
                _subtitleTexts[i].gameObject.SetActive(i < rows.Count);
                _subtitleTexts[i].text = i < rows.Count ? rows[i].Label : "";
                _subtitleTexts[i].color = orange;
            }

            _costTokenImage.color = orange;
            ((RectTransform)_costTokenImage.transform).sizeDelta = new Vector2(18f, 18f);
            _costText.text = "1";
            _costText.fontSize = 11;
            _costText.GetComponent<Outline>().effectDistance = new Vector2(1f, -1f);
            foreach (var text in _rootRt.GetComponentsInChildren<Text>(true)) text.font = Font;

            _unlockButtonRt.gameObject.SetActive(true);
            _separatorRts[2].gameObject.SetActive(true);
            var top = 30f + LineHeight * (rows.Count + 1) + SeparatorHeight;   // title, rows and the cost
            LayoutUnlockBlock(top, LineHeight, SeparatorHeight, Padding);
        }

        /// <summary>A separator, the rank line, the third separator, then the Select button; the root fits them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LayoutUnlockBlock(float top, float lineHeight, float separatorHeight, float padding)
        {
            _separatorRts[1].anchoredPosition = new Vector2(0f, -top);
            var y = top + separatorHeight + lineHeight;
            _separatorRts[2].anchoredPosition = new Vector2(0f, -y);
            y += separatorHeight;
            _unlockButtonRt.anchoredPosition = new Vector2(0f, -y);
            _rootRt.sizeDelta = new Vector2(_rootRt.sizeDelta.x, y + _unlockButtonRt.sizeDelta.y + padding);
        }

        public void Hide()
        {
            Shown = null;
            _rootRt.gameObject.SetActive(false);
        }
    }

    public sealed class TalentWindowSelectionController
    {
        private string _pinned;

        public bool Pinned => _pinned != null;

        /// <summary>The pointer is over a node: its tooltip shows, unless a node is pinned.</summary>
        public void OnNodeHover(string id)
        {
            if (!Pinned) Show(id);
        }

        /// <summary>A click on a node pins its tooltip.</summary>
        public void OnNodeClick(string id)
        {
            _pinned = id;
            Show(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StageById(string id)
        {
            if (TalentRegistry.Stage(id)) Staged(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StageAllById(string id)
        {
            var any = false;
            while (TalentRegistry.Stage(id)) any = true;
            if (any) Staged(id);
        }

        public void CloseAndUnpin()
        {
            _pinned = null;
            TalentWindow.Tooltip.Hide();
        }

        // The views show the new ranks, and the tooltip the node's.
        private static void Staged(string id)
        {
            TalentWindow.Refresh();
            Show(id);
        }

        private static void Show(string id)
        {
            var def = TalentRegistry.Get(id);
            if (def != null) TalentWindow.Tooltip.ShowFor(def, TalentRegistry.RankOf(id), TalentRegistry.StagedOf(id), TalentRegistry.CanUnlock(def));
        }
    }

    public sealed class TalentSearchController
    {
        public string Query { get; private set; } = "";

        /// <summary>The names listed under the search box, and whether that list shows.</summary>
        public List<string> Dropdown { get; } = new List<string>();
        public bool DropdownVisible { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSearchChanged(string raw)
        {
            Query = raw ?? "";
            var q = Query.Trim();
            Dropdown.Clear();
            if (q.Length > 0)
            {
                Dropdown.AddRange(TalentRegistry.All.Select(d => JotunnLocalization.TranslateSmart(d.NameKey))
                    .Where(name => name.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0));
            }
            DropdownVisible = Dropdown.Count > 0;
        }

        public void HideDropdown() => DropdownVisible = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            Query = "";
            Dropdown.Clear();
            DropdownVisible = false;
        }
    }
}
