// Stand-in for TalentTree (M2Valheim.TalentTree): its texts, its icons, the status effects it shows
// over enemies' health bars, and Lethal Patience's status effect, which reuses Sneak's icon.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Integration
{
    public static class JotunnLocalization
    {
        /// <summary>The texts by key, in the player's language.</summary>
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        /// <summary>A key's text; the fallback, or else the key itself, when the table has none.</summary>
        public static string TranslateSmart(string key, string fallback = null) =>
            key != null && Texts.TryGetValue(key, out var text) ? text : fallback ?? key;
    }

    public static class IconRegistry
    {
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>TalentTree's own sprite for an icon id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sprite Get(string id)
        {
            if (!Sprites.TryGetValue(id, out var sprite)) Sprites[id] = sprite = UI.UiFactory.Shape("TalentTree " + id, (x, y) => true);
            return sprite;
        }
    }

    public static class HealthBarStatusEffects
    {
        public sealed class Entry
        {
            public string StatusEffect;
            public string IconId;
        }

        public static List<Entry> Entries { get; private set; }

        internal static void Reset() => Entries = new List<Entry>
        {
            new Entry { StatusEffect = "SE_ValkyrieLethalPatience", IconId = "vanilla:skill_sneak" },
            new Entry { StatusEffect = "SE_WarriorFocus", IconId = "warrior.focus" },
        };
    }
}

namespace Talents.Valkyrie
{
    public sealed class SE_ValkyrieLethalPatience : StatusEffect
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_icon = Integration.IconRegistry.Get("vanilla:skill_sneak");
        }
    }
}
