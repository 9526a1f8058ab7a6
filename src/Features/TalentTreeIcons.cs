using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Hands TalentTree's own talent icons the PNG files you give TalentTreeTweaks.
    ///
    /// TalentTree asks Integration.IconRegistry.Get for each icon by its id, so a
    /// PNG whose file name matches an id TalentTree asks for is the icon it gets.
    /// The folder is read once, the first time an icon is asked for. Anything that
    /// is not a PNG, or that TalentTree does not ask for, is left alone.
    /// </summary>
    internal static class TalentTreeIcons
    {
        /// <summary>
        /// The type is looked up by this name inside TalentTree's own assembly. If it is renamed
        /// there, Resolve logs once and leaves every icon alone.
        /// </summary>
        private const string RegistryTypeName = "Integration.IconRegistry";

        private static Harmony _harmony;
        /// <summary>
        /// This is null until the first icon is asked for. Load then sets it and it is never null
        /// again, even when no PNG was read, so the folder is read at most once.
        /// </summary>
        private static Dictionary<string, Sprite> _sprites;
        /// <summary>
        /// Shared by every failure path through Unexpected, so only the first problem is logged,
        /// whichever step it came from.
        /// </summary>
        private static bool _failureLogged;

        // The Lethal Patience talent's icon id, and the vanilla Sneak skill's icon id:
        // health bar entries that use the latter are given the former.
        private const string LethalPatienceId = "valkyrie.lethal_patience";
        private const string VanillaSneakId = "vanilla:skill_sneak";

        /// <summary>
        /// The Lethal Patience icon is fetched through the patched Get. It therefore comes from the
        /// served PNG when there is one, and otherwise from TalentTree's own icon.
        /// </summary>
        private static MethodInfo _registryGet;

        /// <summary>There is nothing to prepare - the icons are picked up when TalentTree asks.</summary>
        internal static void Init()
        {
        }

        internal static void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        /// <summary>Called once every plugin has loaded; decides whether its icons are swapped.</summary>
        internal static void Resolve()
        {
            // The setting is read only here. When it is off, no patch is made at all.
            if (!QolConfig.ReplaceTalentIcons.Value) return;

            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out PluginInfo tree) || tree == null || tree.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; its talent icons are left alone.");
                return;
            }

            try
            {
                Type registryType = tree.Instance.GetType().Assembly.GetType(RegistryTypeName);
                if (registryType == null) { Unexpected("Integration.IconRegistry does not exist"); return; }
                MethodInfo get = AccessTools.Method(registryType, "Get");
                // The full signature is checked because GetPrefix reads the id from __args[0] and
                // writes a Sprite into __result. A Get of any other shape is left unpatched.
                if (get == null || !get.IsStatic || get.ReturnType != typeof(Sprite) ||
                    get.GetParameters().Length != 1 || get.GetParameters()[0].ParameterType != typeof(string))
                {
                    Unexpected("IconRegistry.Get is not as expected");
                    return;
                }
                // Checked before patching, so Load never runs without a way to decode PNG files.
                if (LoadImageMethod == null) { Unexpected("this game's Unity can't load PNG files"); return; }

                _harmony = new Harmony("LansaNor.TalentTreeTweaks.TalentIcons");
                _harmony.Patch(get, prefix: new HarmonyMethod(typeof(TalentTreeIcons), nameof(GetPrefix)));

                // This must come after the Get patch, so that GetLethalPatienceIcon already goes
                // through GetPrefix.
                FixLethalPatience(tree.Instance.GetType().Assembly, get);
            }
            catch (Exception ex)
            {
                // A failure part-way removes any patch already made, so TalentTree never runs with
                // only some of the changes.
                _harmony?.UnpatchSelf();
                _harmony = null;
                Unexpected(ex.Message);
            }
        }

        /// <summary>
        /// Gives the Lethal Patience status effect the icon served for the talent,
        /// and points the health bar entries that use the vanilla Sneak skill's icon
        /// at that icon too.
        /// </summary>
        private static void FixLethalPatience(Assembly talentTree, MethodInfo registryGet)
        {
            // Stored first, so the Setup postfix can still find the icon when the health bar step
            // below throws.
            _registryGet = registryGet;
            try
            {
                // The status effect Lethal Patience applies sets its own icon on Setup.
                Type statusEffect = talentTree.GetType("Talents.Valkyrie.SE_ValkyrieLethalPatience");
                MethodInfo setup = statusEffect == null ? null : AccessTools.Method(statusEffect, "Setup");
                if (setup != null)
                    _harmony.Patch(setup, postfix: new HarmonyMethod(typeof(TalentTreeIcons), nameof(LethalPatienceSetupPostfix)));

                // And the health bar entries whose icon id is the vanilla skill's.
                Type bars = talentTree.GetType("Integration.HealthBarStatusEffects");
                PropertyInfo entriesProp = bars == null ? null : AccessTools.Property(bars, "Entries");
                // When Get gives no icon for Lethal Patience, the entries keep the Sneak id rather
                // than one that would come up empty.
                if (!(entriesProp?.GetValue(null, null) is System.Collections.IList entries) || GetLethalPatienceIcon() == null) return;
                for (int i = 0; i < entries.Count; i++)
                {
                    object entry = entries[i];
                    // Entries with no string IconId field, or with an id other than the Sneak one,
                    // are skipped.
                    FieldInfo idField = entry?.GetType().GetField("IconId");
                    if (idField == null || idField.FieldType != typeof(string) || (string)idField.GetValue(entry) != VanillaSneakId) continue;
                    idField.SetValue(entry, LethalPatienceId);
                    // Written back into the list because, when the entries are structs, entry is a
                    // boxed copy. SetValue changed only that copy.
                    entries[i] = entry;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("Lethal Patience's icon is left as it is (" + ex.Message + ").");
            }
        }

        /// <summary>The icon TalentTreeTweaks serves for the Lethal Patience talent, or null.</summary>
        private static Sprite GetLethalPatienceIcon()
        {
            return _registryGet == null ? null : _registryGet.Invoke(null, new object[] { LethalPatienceId }) as Sprite;
        }

        /// <summary>After TalentTree builds Lethal Patience's status effect, its icon is the Lethal one.</summary>
        private static void LethalPatienceSetupPostfix(StatusEffect __instance)
        {
            // An exception here would reach TalentTree's Setup, so any failure leaves the icon as
            // TalentTree set it.
            try
            {
                Sprite icon = GetLethalPatienceIcon();
                if (icon != null && __instance != null) __instance.m_icon = icon;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asked for an icon: returns the PNG the id names - or, failing that, the one
        /// named by the part before the id's second dot, so a variant such as
        /// valkyrie.lethal_patience.rank falls back on valkyrie.lethal_patience.png.
        /// </summary>
        private static bool GetPrefix(object[] __args, ref Sprite __result)
        {
            try
            {
                if (_sprites == null) Load();
                // Returning true lets TalentTree's own Get run. Returning false skips it and hands
                // back __result.
                if (_sprites.Count == 0 || __args == null || __args.Length < 1) return true;
                if (!(__args[0] is string id) || string.IsNullOrEmpty(id)) return true;

                Sprite sprite;
                if (!_sprites.TryGetValue(id, out sprite))
                {
                    // Example: "valkyrie.lethal_patience.rank" has its first dot at 8 and its
                    // second at 24. The fallback id is therefore "valkyrie.lethal_patience". An id
                    // with fewer than two dots has no fallback.
                    int first = id.IndexOf('.');
                    int second = first < 0 ? -1 : id.IndexOf('.', first + 1);
                    if (second < 0 || !_sprites.TryGetValue(id.Substring(0, second), out sprite)) return true;
                }
                if (sprite == null) return true;

                __result = sprite;
                return false;
            }
            catch (Exception ex)
            {
                // Makes sure a failed Load is not retried on every later icon request.
                if (_sprites == null) _sprites = new Dictionary<string, Sprite>();
                Unexpected("an icon could not be replaced: " + ex.Message);
                return true;
            }
        }

        /// <summary>Reads every PNG in the folder once: the file name is the icon id.</summary>
        private static void Load()
        {
            // Case-insensitive, so "Valkyrie.Lethal_Patience.png" serves the id
            // "valkyrie.lethal_patience".
            _sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

            // GetDirectoryName can return null. The "" fallback makes the configured folder
            // relative to the working directory.
            string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
            string folder = System.IO.Path.Combine(dir, QolConfig.TalentIconsFolder.Value.Trim());
            if (!System.IO.Directory.Exists(folder))
            {
                // Icons may also sit right next to the plugin - use that folder when it holds any.
                if (System.IO.Directory.Exists(dir) && System.IO.Directory.GetFiles(dir, "*.*.png").Length > 0)
                {
                    Plugin.Log.LogInfo("Talent icon folder \"" + folder + "\" not found; using the icons next to TalentTreeTweaks.dll.");
                    // From here on folder equals dir. The loop below uses that to skip PNGs with
                    // no dot in their name.
                    folder = dir;
                }
                else
                {
                    Plugin.Log.LogInfo("Talent icon folder \"" + folder + "\" not found; TalentTree's icons are kept.");
                    return;
                }
            }

            // Only the folder itself is read, not its subfolders. Since keys ignore case, a later
            // file whose name differs only in case replaces an earlier one.
            foreach (string file in System.IO.Directory.GetFiles(folder, "*.png"))
            {
                string id = System.IO.Path.GetFileNameWithoutExtension(file);

                // Next to the plugin only files whose name holds a dot, as talent ids
                // do, are icons; the other PNG files there are left alone.
                if (folder == dir && id.IndexOf('.') < 0) continue;

                try
                {
                    // LoadImage replaces the 2x2 size with the PNG's own size. The texture is
                    // created with mipmaps, which the trilinear filter below uses.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    // The third argument marks the texture non-readable once it is uploaded, so
                    // its pixel copy in main memory is dropped.
                    if (!(bool)LoadImageMethod.Invoke(null, new object[] { texture, System.IO.File.ReadAllBytes(file), true }))
                    {
                        // Not an image: the node keeps TalentTree's icon.
                        UnityEngine.Object.Destroy(texture);
                        Plugin.Log.LogWarning("Talent icon \"" + id + ".png\" could not be read; TalentTree's icon is kept.");
                        continue;
                    }
                    texture.name = "TalentTreeTweaks " + id;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // The texture and the sprite are kept for the whole session, so
                    // UnloadUnusedAssets must not free them between the times TalentTree asks.
                    texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

                    // Centre pivot at 100 pixels per unit. A FullRect mesh keeps the whole
                    // rectangle instead of trimming transparent edges.
                    Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                    sprite.name = texture.name;
                    sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;

                    _sprites[id] = sprite;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Talent icon \"" + id + ".png\" could not be loaded (" + ex.Message + "); TalentTree's icon is kept.");
                }
            }

            Plugin.Log.LogInfo(_sprites.Count + " talent icons loaded from \"" + folder + "\".");
        }

        private static void Unexpected(string why)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            Plugin.Log.LogWarning("TalentTree's talent icons are left as they are (" + why + "); a different TalentTree version may have changed it.");
        }

        /// <summary>
        /// This is null when this Unity has no LoadImage(Texture2D, byte[], bool). Resolve then
        /// stops before patching anything.
        /// </summary>
        private static readonly MethodInfo LoadImageMethod = typeof(ImageConversion).GetMethod(
            "LoadImage", BindingFlags.Public | BindingFlags.Static, null,
            new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
    }
}
