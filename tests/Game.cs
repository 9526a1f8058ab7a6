using System;
using System.IO;
using BepInEx.Bootstrap;
using Example;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalentTreeTweaks.Tests;

/// <summary>The game started as the example starts it, with the log it prints.</summary>
public sealed class Game : IDisposable
{
    private static readonly StringWriter Output = new StringWriter();
    private readonly int _from;

    /// <summary>
    /// The static constructor runs before the first Game, so every console line of the test process
    /// lands in this one writer.
    /// </summary>
    static Game() => System.Console.SetOut(Output);

    public Game(bool talentTree = true, bool senealApi = true)
    {
        // Taken before Program.Start, so Log holds this game's startup messages and none from
        // earlier games.
        _from = Output.GetStringBuilder().Length;
        Host = Program.Start(talentTree, senealApi);
        // The instance the chainloader made, found by its GUID, so settings reach the running
        // plug-in.
        Plugin = (Plugin)Chainloader.PluginInfos[Plugin.PluginGuid].Instance;
    }

    public Host Host { get; }
    public Plugin Plugin { get; }
    /// <summary>What was logged since this game started, and since the tests started.</summary>
    public string Log => Output.ToString().Substring(_from);
    public static string ProcessLog => Output.ToString();

    /// <summary>A setting of TalentTree Tweaks, as the config file gives it.</summary>
    public void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value, "").Value = value;

    /// <summary>A local player is in the world.</summary>
    public Game WithLocalPlayer()
    {
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        return this;
    }

    /// <summary>The first frame runs Start.</summary>
    public Game Started()
    {
        EngineLoop.Frame();
        return this;
    }

    public void Dispose()
    {
        Host.Dispose();
        // The local player is static, so it is cleared or the next game would start with one.
        Player.m_localPlayer = null;
    }
}
