/*
 * Checks that PNG files in talent-icons/ replace TalentTree's icons in IconRegistry, in the
 * Valkyrie status effect and in HealthBarStatusEffects. It also checks that TalentTree's icons
 * stay when a file can't be read or when the feature is off. Icons are read once per process, so
 * the load messages are looked for in Game.ProcessLog rather than in the game's own Log.
 */
using Integration;
using Talents.Valkyrie;
using UnityEngine;
using Xunit;

namespace TalentTreeTweaks.Tests;

/// <summary>The icons of talent-icons/ (copied next to TalentTreeTweaks.dll), read once per process.</summary>
public class IconTests
{
    [Fact]
    public void PngFilesBecomeTalentIcons()
    {
        using var game = new Game().Started();
        Assert.Contains("2 talent icons loaded from", Game.ProcessLog);

        var focus = IconRegistry.Get("warrior.focus");
        Assert.Equal((8, 4), (focus.texture.width, focus.texture.height));
        var lethal = IconRegistry.Get("valkyrie.lethal_patience.rank");
        Assert.Equal(6, lethal.texture.width);

        // Setup is given a null character; it must still set the rank icon loaded above.
        var effect = new SE_ValkyrieLethalPatience();
        effect.Setup(null);
        Assert.Same(lethal, effect.m_icon);
        Assert.Equal("valkyrie.lethal_patience", HealthBarStatusEffects.Entries[0].IconId);
    }

    [Fact]
    public void TalentTreesIconsStayWithoutAFileOrWhenOff()
    {
        using (new Game().Started())
        {
            Assert.Contains("Talent icon \"warrior.broken.png\" could not be read; TalentTree's icon is kept.", Game.ProcessLog);
            Assert.Equal("TalentTree warrior.broken", IconRegistry.Get("warrior.broken").name);
            Assert.Equal("TalentTree warrior.vigor", IconRegistry.Get("warrior.vigor").name);
        }

        // The setting is changed before Started, so the first frame already sees the icons turned
        // off.
        using var game = new Game();
        game.Set("TalentTree Icons", "Enabled", false);
        game.Started();
        Assert.Equal("TalentTree warrior.focus", IconRegistry.Get("warrior.focus").name);
        Assert.Equal("vanilla:skill_sneak", HealthBarStatusEffects.Entries[0].IconId);
    }
}
