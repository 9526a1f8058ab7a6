// The start of TalentTree Tweaks: what BepInEx and Unity do for the plug-in in the game, and no more.
// BepInEx loads the plug-ins that are there (SeneaL API, TalentTree with some talents, TalentTree
// Tweaks) onto its manager object, where Unity runs their Awake; then the engine's frames run
// Start and Update, and quitting destroys the object (OnDestroy).
using System;
using BepInEx;
using BepInEx.Bootstrap;
using Core;
using UnityEngine;

namespace Example
{
    /// <summary>BepInEx's chainloader and its manager object.</summary>
    public sealed class Host : IDisposable
    {
        public readonly GameObject Manager = new GameObject("BepInEx_Manager");

        /// <summary>Adds the plug-in to the manager object (Awake runs) and lists it by its GUID.</summary>
        public T Load<T>() where T : BaseUnityPlugin
        {
            var plugin = Manager.AddComponent<T>();
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }

        /// <summary>Quitting the game: every plug-in's OnDestroy runs.</summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(Manager);
            Chainloader.PluginInfos.Clear();
        }
    }

    public static class Program
    {
        /// <summary>
        /// Loads the plug-ins that are installed, TalentTree Tweaks last, as BepInEx does at the
        /// game's start. Their Start runs on the first frame.
        /// </summary>
        public static Host Start(bool talentTree = true, bool senealApi = true)
        {
            var host = new Host();
            if (senealApi) host.Load<SeneaL.API.SenealApiPlugin>();
            if (talentTree)
            {
                AddTalents();
                host.Load<TalentTree.TalentTreePlugin>();
            }
            host.Load<TalentTreeTweaks.Plugin>();
            return host;
        }

        /// <summary>A warrior branch with one talent taken, and a valkyrie branch.</summary>
        private static void AddTalents()
        {
            var red = new Color(0.86f, 0.2f, 0.16f);
            var blue = new Color(0.3f, 0.55f, 1f);
            TalentRegistry.All.Clear();
            TalentRegistry.All.AddRange(new[]
            {
                Talent("warrior.focus", "Focus", "Your strikes land true.", red, null, false, 3),
                Talent("warrior.vigor", "Vigor", "More health for the front line.", red, "warrior.focus", true, 5, "Bonus Health Points"),
                Talent("warrior.grit", "Grit", "Hold your ground.", red, "warrior.vigor", true, 2, "Block Power"),
                Talent("valkyrie.lethal_patience", "Lethal Patience", "Wait, then strike.", blue, null, false, 1),
                Talent("valkyrie.swift", "Swift Wings", "Run farther.", blue, "valkyrie.lethal_patience", true, 3, "Bonus Stamina", "Run Speed"),
            });
            TalentRegistry.Ranks.Clear();
            TalentRegistry.Staged.Clear();
            TalentRegistry.Ranks["warrior.focus"] = 3;
            TalentRegistry.Points = 4;
        }

        private static TalentDefinition Talent(string id, string name, string description, Color branch, string requires, bool minor, int maxRank, params string[] rows)
        {
            Integration.JotunnLocalization.Texts["$" + id] = name;
            Integration.JotunnLocalization.Texts["$" + id + "_desc"] = description;
            var def = new TalentDefinition
            {
                Id = id, NameKey = "$" + id, DescKey = "$" + id + "_desc", MaxRank = maxRank,
                IsMinor = minor, BranchColor = branch, Requires = requires,
            };
            foreach (var row in rows) def.StatRows.Add(new StatProgressionRow(row));
            return def;
        }

        public static void Main()
        {
            using var host = Start();
            EngineLoop.Frame();
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            EngineLoop.Frame();
            System.Console.WriteLine("TalentTree's window open: " + UI.TalentWindow.IsOpen);
            EngineLoop.Frame(KeyCode.P);
            System.Console.WriteLine("P pressed; TalentTree's window open: " + UI.TalentWindow.IsOpen);
            EngineLoop.Frame();
        }
    }
}
