using System;
using BepInEx;
using BepInEx.Bootstrap;
using SeneaL.API;

namespace TalentTreeTweaks.Features;

/// <summary>
/// Opens TalentTree from a tab of SeneaL's character screen. Only when SeneaL API is
/// installed and its tab API is there; nothing else depends on it. The tab's active state
/// and its tooltip come from TalentTree itself, through <see cref="TalentTreeHotkey"/>.
/// </summary>
internal static class TalentTreeTab
{
    internal const string SenealApiGuid = "seneaL.valheim.api";

    private static bool _registered;

    internal static void Init()
    {
    }

    internal static void Resolve()
    {
        if (!QolConfig.TalentTreeTabEnabled.Value)
        {
            return;
        }

        // SeneaL types are named only inside SenealTabApi, so this check comes before any call
        // into it.
        if (!Chainloader.PluginInfos.ContainsKey(SenealApiGuid))
        {
            Plugin.Log.LogInfo("SeneaL API is not installed; the TalentTree tab is not added.");
            return;
        }

        if (!TalentTreeHotkey.Available)
        {
            Plugin.Log.LogInfo("TalentTree is not available; the TalentTree tab is not added.");
            return;
        }

        try
        {
            // False when the tabs API is missing or Add gives no tab; Shutdown then skips Remove.
            _registered = SenealTabApi.Register(Plugin.PluginGuid, QolConfig.TalentTreeTabIcon.Value);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                "Could not add the TalentTree tab to SeneaL (" + e.GetType().Name + ": " +
                e.Message + ").");
        }
    }

    internal static void Shutdown()
    {
        if (!_registered)
        {
            return;
        }

        // Cleared first, so a Remove that throws is not tried again; errors at shutdown are
        // dropped.
        _registered = false;
        try
        {
            SenealTabApi.Remove(Plugin.PluginGuid);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Everything that names SeneaL's tab types, so that this plugin runs without SeneaL
/// installed. An installed API that does not have the tab API yet is told about and
/// ignored (<see cref="SeneaL.API.Api.Has"/> for "tabs").
/// </summary>
internal static class SenealTabApi
{
    private const string TabId = "talents";

    internal static bool Register(string owner, string iconName)
    {
        // Older APIs lack CharacterTabs, so Add must not be reached without this check.
        if (!Api.Has("tabs"))
        {
            Plugin.Log.LogInfo(
                "The installed SeneaL API has no character tabs (needs 1.1.0 or newer); the " +
                "TalentTree tab is not added.");
            return false;
        }

        var tab = CharacterTabs.Add(
            owner,
            TabId,
            () => "Talents",
            OnOpen);
        if (tab == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(iconName))
        {
            tab.IconName = iconName.Trim();
        }

        tab.Order = 50;
        // Read each time it is asked, so the tab follows the window even when the hotkey opens it.
        tab.Active = () => TalentTreeHotkey.IsWindowOpen;
        tab.Tip = Tip;

        Plugin.Log.LogInfo("TalentTree tab added to SeneaL's character screen.");
        return true;
    }

    internal static void Remove(string owner)
    {
        CharacterTabs.Remove(owner, TabId);
    }

    private static void OnOpen()
    {
        TalentTreeHotkey.TryToggle();
    }

    private static string Tip()
    {
        var hotkey = TalentTreeHotkey.HotkeyText;
        // With no hotkey the tip is plain; with "K" it reads "Talent tree (K)".
        return hotkey.Length == 0 ? "Talent tree" : "Talent tree (" + hotkey + ")";
    }
}
