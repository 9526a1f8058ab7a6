/*
 * Starts the game without TalentTree, runs one frame with the P key held, and then checks the log
 * for the load line, the skip messages and the absence of warnings.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TalentTreeTweaks.Tests;

public class StartupTests
{
    [Fact]
    public void WithoutTalentTreeItLoadsAndEveryFeatureStaysOff()
    {
        string log;
        using (var game = new Game(talentTree: false).Started())
        {
            UnityEngine.EngineLoop.Frame(UnityEngine.KeyCode.P);
            log = game.Log;
        }

        Assert.Contains("[Info   :TalentTree Tweaks] TalentTree Tweaks 1.1.1 loaded.", log);
        // Expects the not-installed line exactly nine times.
        Assert.Equal(9, Regex.Matches(log, "TalentTree is not installed;").Count);
        Assert.Contains("TalentTree is not available; the TalentTree tab is not added.", log);
        Assert.DoesNotContain("Warning", log);
    }
}
