/*
 * Drives TalentWindow.Search and reads each node's CanvasGroup alpha and its TTT_SearchGlow child.
 * From these it checks which nodes a search keeps at full alpha, which it dims, and whether the
 * matches glow. Settings are set before Started, so they already hold on the first frame.
 */
using System.Linq;
using UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalentTreeTweaks.Tests;

public class SearchTests
{
    private const string Section = "TalentTree Search";

    /// <summary>
    /// A node without a CanvasGroup counts as fully visible.
    /// </summary>
    private static float Alpha(RectTransform rt) => rt.GetComponent<CanvasGroup>()?.alpha ?? 1f;

    /// <summary>
    /// Returns null when the glow child is missing and also when it is inactive, so an off glow
    /// looks the same either way.
    /// </summary>
    private static Image Glow(string id)
    {
        var glow = TalentWindow._tree.GetNodeRects()[id].Find("TTT_SearchGlow");
        return glow != null && glow.gameObject.activeSelf ? glow.GetComponent<Image>() : null;
    }

    /// <summary>The ids of the nodes left at full alpha; every other one must be at DimAlpha.</summary>
    private static string[] Search(string text)
    {
        TalentWindow.Search.OnSearchChanged(text);
        var rects = TalentWindow._tree.GetNodeRects();
        // Each node must be either at full alpha or at the dimmed 0.12.
        Assert.All(rects.Values, rt => Assert.Contains(Alpha(rt), new[] { 1f, 0.12f }));
        return rects.Where(r => Alpha(r.Value) == 1f).Select(r => r.Key).ToArray();
    }

    [Fact]
    public void MatchingNodesGlowAndTheOthersDim()
    {
        using var game = new Game().Started();
        Assert.Contains("TalentTree found; its search box can highlight the nodes that match a name, description or stat.", game.Log);
        TalentWindow.Toggle();
        var paths = TalentWindow._paths._rootRect;

        Assert.Equal(new[] { "warrior.vigor" }, Search("health"));
        // While a search is active, the paths are dimmed to 0.32 (compared to three decimals).
        Assert.Equal(0.32f, Alpha(paths), 3);
        var glow = Glow("warrior.vigor");
        // Two frames give different glow alphas, so the glow pulses over time.
        EngineLoop.Frame();
        var pulse = glow.color.a;
        EngineLoop.Frame();
        Assert.NotEqual(pulse, glow.color.a);

        // This query has two spaces between its words and still matches only valkyrie.swift. The
        // glow moves from the old match to the new one.
        Assert.Equal(new[] { "valkyrie.swift" }, Search("Bonus  run"));
        Assert.Null(Glow("warrior.vigor"));
        Assert.NotNull(Glow("valkyrie.swift"));

        Search("swift");
        // With the default settings, the dropdown stays hidden even when the search matches a
        // node.
        Assert.False(TalentWindow.Search.DropdownVisible);

        TalentWindow.Search.Clear();
        Assert.All(TalentWindow._tree.GetNodeRects().Values, rt => Assert.Equal(1f, Alpha(rt)));
        Assert.Equal(1f, Alpha(paths));
        Assert.Null(Glow("valkyrie.swift"));
    }

    [Fact]
    public void SearchBeforeTheWindowOpensKeepingTheDropdownWithoutGlow()
    {
        using var game = new Game();
        game.Set(Section, "HideDropdown", false);
        game.Set(Section, "Glow", false);
        game.Started();

        TalentWindow.Search.OnSearchChanged("swift");
        // Searching before the window opens leaves _tree null, yet the dropdown already lists the
        // match.
        Assert.Null(TalentWindow._tree);
        Assert.Contains("Swift Wings", TalentWindow.Search.Dropdown);

        TalentWindow.Toggle();
        Assert.Equal(new[] { "valkyrie.swift" }, Search("swift"));
        Assert.True(TalentWindow.Search.DropdownVisible);
        Assert.Null(Glow("valkyrie.swift"));
    }
}
