/*
 * Checks the "TalentTree Nodes" tweaks on the talent tree view: round small nodes, a selection
 * ring lightened from the node's own colour, and available small nodes and hint paths drawn as
 * locked. Each test starts a Game, opens the window with OpenTree, and reads node and path visuals
 * from TalentWindow's internal collections. The last test turns every option off before start and
 * expects TalentTree's stock sprites and theme colours.
 */
using System.Linq;
using UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalentTreeTweaks.Tests;

public class TreeViewTests
{
    private static readonly TalentUiTheme Theme = TalentUiTheme.Default;

    private static TalentTreeView OpenTree()
    {
        TalentWindow.Toggle();
        return TalentWindow._tree;
    }

    /// <summary>
    /// The Image on the border's parent masks the node, so its sprite gives the node's shape.
    /// </summary>
    private static Sprite StackSprite(TalentTreeView.Node node) => node.Border.transform.parent.GetComponent<Image>().sprite;

    /// <summary>
    /// Finds the one drawn path between two node ids; Single throws if there is none or more than
    /// one.
    /// </summary>
    private static TalentTreePathView.PathCurve Curve(string from, string to) =>
        TalentWindow._paths._paths.Single(p => p.From == from && p.To == to).Curve;

    [Fact]
    public void SmallNodesAreDrawnRound()
    {
        using var game = new Game().Started();
        Assert.Contains("TalentTree's small nodes will be drawn round.", game.Log);
        var nodes = OpenTree()._nodes.Values;

        Assert.All(nodes.Where(n => n.IsMinor), n =>
        {
            // Minor nodes get the circle mask and a circle background sprite.
            Assert.Same(UiFactory.GetCircleMaskSprite(), StackSprite(n));
            Assert.Same(UiFactory.GetCircleSprite(), ((Image)n.Background).sprite);
        });
        var big = nodes.First(n => !n.IsMinor);
        // Major nodes keep their icon from IconRegistry as background.
        Assert.Same(Integration.IconRegistry.Get(big.Def.Id), ((Image)big.Background).sprite);
    }

    [Fact]
    public void SelectionRingIsTheNodesColourLightened()
    {
        using var game = new Game().Started();
        Assert.Contains("The selection ring of TalentTree's nodes will use the node's own colour", game.Log);
        var tree = OpenTree();
        var node = tree._nodes["warrior.vigor"];

        tree.SetHighlighted("warrior.vigor", true, 1f);
        // With the default lighten of 0.6, the ring sits 60% of the way to white and keeps the
        // node colour's alpha.
        var expected = Color.Lerp(node.StateColor, Color.white, 0.6f);
        expected.a = node.StateColor.a;
        Assert.Equal(expected, node.Border.color);

        // A new lighten value applies on the next highlight without restarting.
        game.Set("TalentTree Nodes", "SelectionLighten", 0.25f);
        tree.SetHighlighted("warrior.vigor", true, 1f);
        Assert.Equal(Color.Lerp(node.StateColor, Color.white, 0.25f), node.Border.color);

        // Removing the highlight puts the ring back to the plain node colour.
        tree.SetHighlighted("warrior.vigor", false, 0f);
        Assert.Equal(node.StateColor, node.Border.color);
    }

    [Fact]
    public void AvailableSmallNodesLookLocked()
    {
        using var game = new Game().Started();
        Assert.Contains("The small nodes you could take next will be drawn like the other locked ones.", game.Log);
        var vigor = OpenTree()._nodes["warrior.vigor"];
        // Before staging, vigor is available but drawn with the locked background; once staged, it
        // takes its branch colour.
        Assert.Equal(Theme.MinorLockedBackground, vigor.Background.color);

        TalentWindow.Selection.StageById("warrior.vigor");
        Assert.Equal(vigor.Def.BranchColor, vigor.Background.color);
    }

    [Fact]
    public void HintPathsLookLockedAndTakenPathsStayOrange()
    {
        using var game = new Game().Started();
        Assert.Contains("The white hint paths of TalentTree's tree will be drawn like the other locked paths.", game.Log);
        OpenTree();
        // The focus-to-vigor path is a hint while vigor is unstaged, so its inner colour and line
        // both use the locked colour.
        var hint = Curve("warrior.focus", "warrior.vigor");
        Assert.Equal(Theme.PathInnerLocked, hint.InnerColor);
        Assert.Equal(Theme.PathInnerLocked, hint.Line.color);

        TalentWindow.Selection.StageById("warrior.vigor");
        // After vigor is staged, that path turns orange, while the vigor-to-grit path stays
        // locked.
        Assert.Equal(Theme.Orange, hint.Line.color);
        Assert.Equal(Theme.PathInnerLocked, Curve("warrior.vigor", "warrior.grit").Line.color);
    }

    [Fact]
    public void OptionsOffLeaveTalentTreesDrawing()
    {
        using var game = new Game();
        foreach (var option in new[] { "RoundMinorNodes", "SoftSelection", "QuietAvailableNodes", "QuietPathHints" })
        {
            game.Set("TalentTree Nodes", option, false);
        }
        game.Started();
        var tree = OpenTree();
        var vigor = tree._nodes["warrior.vigor"];

        // With all four options off, vigor gets the octagon sprite, the available background, the
        // hint path colour and a yellow ring.
        Assert.Same(UiFactory.GetOctagonSprite(), StackSprite(vigor));
        Assert.Equal(Theme.MinorAvailableBackground, vigor.Background.color);
        Assert.Equal(Theme.PathInnerHint, Curve("warrior.focus", "warrior.vigor").Line.color);
        tree.SetHighlighted("warrior.vigor", true, 1f);
        Assert.Equal(Theme.ValheimYellow, vigor.Border.color);
    }
}
