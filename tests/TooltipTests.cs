/*
 * Checks the TalentTree tooltip tweaks from the "TalentTree Tooltip" config section: hiding the
 * Select button on nodes that can't be taken, releasing a pinned node after selecting it, and the
 * branch colours, cost token size, outline and font. Each test builds a Game and sets options
 * before Started so they apply at startup. It then opens the talent window with Toggle and drives
 * hover, click and staging through TalentWindow.Selection. Some tests change an option after start
 * to show that it takes effect on the next hover or select.
 */
using System.IO;
using Core;
using UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalentTreeTweaks.Tests;

public class TooltipTests
{
    private const string Section = "TalentTree Tooltip";
    /// <summary>
    /// Shortcuts into the tooltip's internal layout: Height is the root rect's height, and the
    /// button counts as shown only when both it and the third separator are active.
    /// </summary>
    private static TalentHoverTooltip Tooltip => TalentWindow.Tooltip;
    private static float Height => Tooltip._rootRt.sizeDelta.y;
    private static bool ButtonShown => Tooltip._unlockButtonRt.gameObject.activeSelf && Tooltip._separatorRts[2].gameObject.activeSelf;

    [Fact]
    public void SelectButtonIsHiddenOnceTheNodeIsMaxed()
    {
        using var game = new Game().Started();
        Assert.Contains("TalentTree found; its Select button will be hidden on nodes that can't be taken.", game.Log);
        TalentWindow.Toggle();

        TalentWindow.Selection.OnNodeHover("valkyrie.lethal_patience");
        Assert.True(ButtonShown);
        // Height with the button row present, kept to compare after staging.
        var full = Height;

        // After this stage the node can't be taken again, so the button and its separator must
        // hide.
        TalentWindow.Selection.StageById("valkyrie.lethal_patience");
        Assert.False(ButtonShown);
        // The tooltip shrinks by 2 * 2 + 20 + 28 = 52 units when that row is dropped.
        Assert.Equal(full - (2 * 2f + 20f + 28f), Height);
    }

    [Fact]
    public void SelectButtonWithHideWhenUnavailableOff()
    {
        using var game = new Game();
        // Set before Started so the option is read as off at startup.
        game.Set(Section, "HideSelectButtonWhenUnavailable", false);
        game.Started();
        TalentWindow.Toggle();
        // With no points left, vigor can't be taken, yet with the option off its button still
        // shows.
        TalentRegistry.Points = 0;

        TalentWindow.Selection.OnNodeHover("warrior.vigor");
        Assert.True(ButtonShown);
        TalentWindow.Selection.OnNodeHover("warrior.focus");
        Assert.False(ButtonShown);

        // Turning the option on after start applies from the next hover, so vigor now hides the
        // button.
        game.Set(Section, "HideSelectButtonWhenUnavailable", true);
        TalentWindow.Selection.OnNodeHover("warrior.vigor");
        Assert.False(ButtonShown);
    }

    [Fact]
    public void SelectLetsGoOfThePinnedNode()
    {
        using var game = new Game().Started();
        Assert.Contains("TalentTree found; a node is released as soon as you select it.", game.Log);
        TalentWindow.Toggle();
        var selection = TalentWindow.Selection;

        selection.OnNodeClick("warrior.vigor");
        // Clicking pins the node, and staging one rank must unpin it, so a later hover switches
        // the tooltip to the hovered node.
        Assert.True(selection.Pinned);
        selection.StageById("warrior.vigor");
        Assert.Equal(1, TalentRegistry.StagedOf("warrior.vigor"));
        Assert.False(selection.Pinned);
        selection.OnNodeHover("valkyrie.lethal_patience");
        Assert.Equal("valkyrie.lethal_patience", Tooltip.Shown.Id);

        selection.OnNodeClick("warrior.grit");
        // StageAllById takes both ranks of grit in one call and releases the pin as well.
        selection.StageAllById("warrior.grit");
        Assert.Equal(2, TalentRegistry.StagedOf("warrior.grit"));
        Assert.False(selection.Pinned);

        // With release off, the pin survives staging, and hovering another node leaves the tooltip
        // on the pinned one.
        game.Set(Section, "ReleaseNodeAfterSelect", false);
        selection.OnNodeClick("valkyrie.lethal_patience");
        selection.StageById("valkyrie.lethal_patience");
        Assert.True(selection.Pinned);
        selection.OnNodeHover("warrior.focus");
        Assert.Equal("valkyrie.lethal_patience", Tooltip.Shown.Id);
    }

    [Fact]
    public void TooltipTakesTheRingColourTokenSizesAndFont()
    {
        // Puts a small TestFont.ttf in a fonts folder beside the plugin assembly, where the Font
        // option is looked up.
        var fonts = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "fonts");
        Directory.CreateDirectory(fonts);
        File.WriteAllBytes(Path.Combine(fonts, "TestFont.ttf"), new byte[] { 0, 1, 0, 0 });

        using var game = new Game();
        game.Set(Section, "Font", "TestFont.ttf");
        game.Started();
        Assert.Contains("TalentTree found; its tooltip will take the colour of each node's branch.", game.Log);
        TalentWindow.Toggle();
        TalentWindow.Selection.OnNodeHover("warrior.vigor");

        // The ring takes the node's branch colour, and the title, first subtitle and cost token
        // must all match it.
        var ring = TalentWindow._tree._nodes["warrior.vigor"].StateColor;
        Assert.Equal(TalentRegistry.Get("warrior.vigor").BranchColor, ring);
        Assert.All(new Graphic[] { Tooltip._titleText, Tooltip._subtitleTexts[0], Tooltip._costTokenImage },
            g => Assert.Equal(ring, g.color));
        Assert.Equal(24f, ((RectTransform)Tooltip._costTokenImage.transform).sizeDelta.x);
        Assert.Equal(15, Tooltip._costText.fontSize);
        Assert.Equal(2f, Tooltip._costText.GetComponent<Outline>().effectDistance.x);
        // The loaded font is named by its full path in the fonts folder.
        Assert.All(new[] { Tooltip._titleText, Tooltip._costText }, t => Assert.Equal(Path.Combine(fonts, "TestFont.ttf"), t.font.name));
    }

    [Fact]
    public void TooltipOptionsOffOrAMissingFontKeepTalentTreesLook()
    {
        using var game = new Game();
        foreach (var option in new[] { "TitleColorByBranch", "SubtitleColorByBranch", "CostTokenColorByBranch" })
        {
            game.Set(Section, option, false);
        }
        // An outline of 0 leaves the outline distance at 1, while size 18 and font size 11 are
        // applied as given.
        game.Set(Section, "CostTokenOutline", 0f);
        game.Set(Section, "CostTokenSize", 18f);
        game.Set(Section, "CostTokenFontSize", 11);
        game.Set(Section, "Font", "Missing.ttf");
        game.Started();
        Assert.Contains("Tooltip font \"Missing.ttf\" is not next to TalentTreeTweaks.dll nor in its fonts folder", game.Log);
        TalentWindow.Toggle();
        TalentWindow.Selection.OnNodeHover("valkyrie.swift");

        // With branch colouring off, all three graphics stay at the theme's orange.
        var orange = TalentUiTheme.Default.Orange;
        Assert.All(new Graphic[] { Tooltip._titleText, Tooltip._subtitleTexts[0], Tooltip._costTokenImage }, g => Assert.Equal(orange, g.color));
        Assert.Equal(18f, ((RectTransform)Tooltip._costTokenImage.transform).sizeDelta.x);
        Assert.Equal(11, Tooltip._costText.fontSize);
        Assert.Equal(1f, Tooltip._costText.GetComponent<Outline>().effectDistance.x);
        // The missing font is only logged, and the title keeps the tooltip's shared Font.
        Assert.Same(TalentHoverTooltip.Font, Tooltip._titleText.font);
    }
}
