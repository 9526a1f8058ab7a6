// Stand-in for TalentTree (M2Valheim.TalentTree), the plug-in whose window TalentTree Tweaks changes:
// the talents, their ranks and the points left. Whoever starts TalentTree (the example, a test)
// fills the registry, as TalentTree's own talent files do in the game.
using System.Collections.Generic;
using UnityEngine;

namespace Core
{
    public sealed class StatProgressionRow
    {
        public string Label;

        public StatProgressionRow(string label) => Label = label;
    }

    public sealed class TalentDefinition
    {
        public string Id { get; set; }
        public string NameKey { get; set; }
        public string DescKey { get; set; }
        public int MaxRank { get; set; } = 1;

        /// <summary>A small node (a stat) rather than a big one (a talent).</summary>
        public bool IsMinor { get; set; }
        public Color BranchColor { get; set; }

        /// <summary>The id of the talent this one follows on, or null at a branch's root.</summary>
        public string Requires { get; set; }
        public List<StatProgressionRow> StatRows { get; } = new List<StatProgressionRow>();

        public IEnumerable<StatProgressionRow> GetStatProgressionRows() => StatRows;
    }

    public static class TalentRegistry
    {
        public static List<TalentDefinition> All { get; } = new List<TalentDefinition>();

        /// <summary>Points left to spend.</summary>
        public static int Points;

        /// <summary>Ranks taken, and ranks staged in the window but not yet confirmed.</summary>
        public static readonly Dictionary<string, int> Ranks = new Dictionary<string, int>();
        public static readonly Dictionary<string, int> Staged = new Dictionary<string, int>();

        public static TalentDefinition Get(string id) => All.Find(d => d.Id == id);
        public static int RankOf(string id) => Ranks.GetValueOrDefault(id);
        public static int StagedOf(string id) => Staged.GetValueOrDefault(id);

        public static bool IsTaken(TalentDefinition def) => def != null && RankOf(def.Id) + StagedOf(def.Id) > 0;

        /// <summary>Not taken yet, and the talent it follows on is.</summary>
        public static bool IsAvailable(TalentDefinition def) =>
            !IsTaken(def) && (def.Requires == null || IsTaken(Get(def.Requires)));

        public static bool CanUnlock(TalentDefinition def) =>
            Points > 0 && RankOf(def.Id) + StagedOf(def.Id) < def.MaxRank && (def.Requires == null || IsTaken(Get(def.Requires)));

        /// <summary>Stages one rank of the talent, if it can be taken now.</summary>
        public static bool Stage(string id)
        {
            var def = Get(id);
            if (def == null || !CanUnlock(def)) return false;
            Staged[id] = StagedOf(id) + 1;
            Points--;
            return true;
        }
    }
}
