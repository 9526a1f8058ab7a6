// Stand-in for SeneaL API (seneaL.valheim.api), the plug-in whose character screen shows a row of
// tabs that other plug-ins add: the plug-in itself, its feature check and its tabs. The screen lists
// the added tabs in their order, and a click on one calls the onOpen it was added with.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace SeneaL.API;

[BepInPlugin("seneaL.valheim.api", "SeneaL API", "1.1.0")]
public sealed class SenealApiPlugin : BaseUnityPlugin
{
}

public static class Api
{
    /// <summary>What this API offers; an older one has no "tabs".</summary>
    public static readonly HashSet<string> Features = new() { "tabs" };

    public static bool Has(string feature) => Features.Contains(feature);
}

public sealed class CharacterTab
{
    internal CharacterTab(string owner, string id, Func<string> label, Action onOpen)
    {
        Owner = owner;
        Id = id;
        Label = label;
        OnOpen = onOpen;
    }

    public string Owner { get; }
    public string Id { get; }
    public Func<string> Label { get; }
    private Action OnOpen { get; }
    public string IconName { get; set; }
    public int Order { get; set; }
    public Func<bool> Active { get; set; }
    public Func<string> Tip { get; set; }

    /// <summary>A click on the tab in the character screen.</summary>
    public void Click() => OnOpen?.Invoke();
}

public static class CharacterTabs
{
    private static readonly List<CharacterTab> Added = new();

    /// <summary>The tabs of the character screen, by their order, then as they were added.</summary>
    public static IReadOnlyList<CharacterTab> Screen => Added.OrderBy(t => t.Order).ToList();

    public static CharacterTab Add(string owner, string id, Func<string> label, Action onOpen)
    {
        Remove(owner, id);
        var tab = new CharacterTab(owner, id, label, onOpen);
        Added.Add(tab);
        return tab;
    }

    public static void Remove(string owner, string id) => Added.RemoveAll(t => t.Owner == owner && t.Id == id);
}
