/*
 * Checks the TalentTree hotkey and the SeneaL character-screen tab by running engine frames and
 * reading TalentWindow.IsOpen afterwards. Each test builds its own Game inside a using, so the
 * game is disposed at the end of the test. Settings are changed through Game.Set while the game
 * runs, and the tests check that the hotkey and the tab follow them. Chat, the console, the text
 * input dialog and focused input fields are set up one at a time to show that each of them alone
 * blocks the hotkey.
 */
using System.Linq;
using SeneaL.API;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using InputField = UnityEngine.UI.InputField;

namespace TalentTreeTweaks.Tests;

public class HotkeyAndTabTests
{
    /// <summary>
    /// Runs one frame with P held down. It returns the window state after that frame, so true after
    /// a closed window means the press opened it.
    /// </summary>
    private static bool PressP()
    {
        EngineLoop.Frame(KeyCode.P);
        return TalentWindow.IsOpen;
    }

    [Fact]
    public void HotkeyTogglesTheWindowAndFollowsItsSettings()
    {
        using var game = new Game().WithLocalPlayer().Started();
        Assert.Contains("TalentTree found; the TalentTree hotkey is ready.", game.Log);

        Assert.True(PressP());
        EngineLoop.Frame();
        Assert.True(TalentWindow.IsOpen);   // only the frame the key goes down
        Assert.False(PressP());

        // The press at 632 closed the window. After the rebind to O, P must leave it closed and O
        // must open it.
        game.Set("TalentTree Hotkey", "Hotkey", new BepInEx.Configuration.KeyboardShortcut(KeyCode.O));
        Assert.False(PressP());
        EngineLoop.Frame(KeyCode.O);
        Assert.True(TalentWindow.IsOpen);

        // With the hotkey off, pressing O leaves the window open. The change applies in a running
        // game, without a restart.
        game.Set("TalentTree Hotkey", "Enabled", false);
        EngineLoop.Frame(KeyCode.O);
        Assert.True(TalentWindow.IsOpen);
    }

    [Fact]
    public void HotkeyIsIgnoredWithoutPlayerAndWhileTyping()
    {
        // The game starts with no local player, and the player is only added after the first
        // check.
        using var game = new Game().Started();
        Assert.False(PressP());   // no local player
        game.WithLocalPlayer();

        // The chat's input field is focused, so the chat has focus and the press is ignored.
        var chat = new GameObject("Chat").AddComponent<Chat>();
        chat.m_input = chat.gameObject.AddComponent<InputField>();
        chat.m_input.ActivateInputField();
        Assert.False(PressP());
        Object.Destroy(chat.gameObject);

        // Console and TextInput are added by type, and each counts as shown while its object is
        // active.
        foreach (var window in new[] { typeof(Console), typeof(TextInput) })
        {
            var shown = new GameObject(window.Name).AddComponent(window);
            Assert.False(PressP());
            Object.Destroy(shown.gameObject);
        }

        // Both fields are focused, but they are selected in the event system one at a time, so
        // each one blocks the key on its own.
        var events = new GameObject("EventSystem").AddComponent<EventSystem>();
        EventSystem.current = events;
        var legacy = new GameObject("InputField").AddComponent<InputField>();
        var tmp = new GameObject("TMP_InputField").AddComponent<TMP_InputField>();
        legacy.ActivateInputField();
        tmp.ActivateInputField();
        foreach (var selected in new[] { legacy.gameObject, tmp.gameObject })
        {
            events.SetSelectedGameObject(selected);
            Assert.False(PressP());
        }
        // Clearing the current event system removes the last blocker, so this press opens the
        // window.
        EventSystem.current = null;

        Assert.True(PressP());
    }

    [Fact]
    public void TabOnSeneaLsCharacterScreenTogglesTheWindow()
    {
        CharacterTab tab;
        // The game is disposed in an inner block, so the check after it can see that the tab was
        // removed.
        using (var game = new Game().Started())
        {
            tab = Assert.Single(CharacterTabs.Screen);
            Assert.Equal(("LansaNor.TalentTreeTweaks", "talents", "Talents", "tree-structure", 50),
                (tab.Owner, tab.Id, tab.Label(), tab.IconName, tab.Order));
            Assert.Equal("Talent tree (P)", tab.Tip());

            tab.Click();
            Assert.True(TalentWindow.IsOpen);
            Assert.True(tab.Active());
            tab.Click();
            Assert.False(tab.Active());

            // With the hotkey disabled, the tip drops its "(P)" hint.
            game.Set("TalentTree Hotkey", "Enabled", false);
            Assert.Equal("Talent tree", tab.Tip());
        }
        Assert.Empty(CharacterTabs.Screen);
    }

    [Fact]
    public void NoTabWithoutSeneaLApiOrItsTabs()
    {
        using (var game = new Game(senealApi: false).Started())
        {
            Assert.Contains("SeneaL API is not installed; the TalentTree tab is not added.", game.Log);
        }

        // Removing "tabs" makes the installed API report no character tabs. The finally block
        // restores it because Api.Features is shared with later tests.
        Api.Features.Remove("tabs");
        try
        {
            using var game = new Game().Started();
            Assert.Contains("The installed SeneaL API has no character tabs", game.Log);
            Assert.Empty(CharacterTabs.Screen);
        }
        finally { Api.Features.Add("tabs"); }
    }
}
