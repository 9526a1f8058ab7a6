/*
 * Recolours TalentTree's small tree nodes after each redraw. Resolve runs once after all plugins
 * load, finds TalentTree's tree view and theme types by reflection, caches the members it needs
 * and attaches UpdatePostfix to the view's UpdateVisuals. On each refresh the postfix reads the
 * current default theme, walks the view's node dictionary and swaps the available tint for the
 * locked one on small nodes. The postfix casts the cached members without checking them, so it is
 * hooked only after every one has been found and type-checked.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Draws the small nodes TalentTree offers you to take next as locked nodes do:
    /// a small node's background in TalentTree's "available" tint is given the
    /// theme's locked background instead. Turn QuietAvailableNodes off to keep the
    /// tint.
    /// </summary>
    internal static class TalentTreeNodeHints
    {
        private static Harmony _harmony;
        /// <summary>
        /// The view's node dictionary, whose value type is the node type that owns the IsMinor and
        /// Background fields.
        /// </summary>
        private static System.Reflection.FieldInfo _nodes;
        private static System.Reflection.FieldInfo _isMinor;
        private static System.Reflection.FieldInfo _background;
        private static System.Reflection.FieldInfo _available;
        private static System.Reflection.FieldInfo _locked;
        /// <summary>
        /// The theme's static Default property, read on every refresh instead of cached, so the
        /// colours used are the ones the theme holds at that moment.
        /// </summary>
        private static System.Reflection.PropertyInfo _themeDefault;
        /// <summary>
        /// Keeps Unexpected to one warning per session, whichever step fails first.
        /// </summary>
        private static bool _failureLogged;
        /// <summary>
        /// Set once the postfix throws; after that the patch stays attached but returns at once.
        /// </summary>
        private static bool _failed;

        /// <summary>Nothing to prepare: the change is made when TalentTree refreshes its tree.</summary>
        internal static void Init()
        {
        }

        /// <summary>
        /// Removes only the patches made under this feature's Harmony id, and does nothing when
        /// Resolve never got as far as patching.
        /// </summary>
        internal static void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        /// <summary>Called once every plugin has loaded; decides whether the tint stays.</summary>
        internal static void Resolve()
        {
            // The setting is read only here; UpdatePostfix does not check it again.
            if (!QolConfig.QuietAvailableNodes.Value) return;

            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out PluginInfo tree) || tree == null || tree.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; the small nodes of its tree are left alone.");
                return;
            }

            try
            {
                System.Reflection.Assembly assembly = tree.Instance.GetType().Assembly;
                Type viewType = assembly.GetType("UI.TalentTreeView");
                Type themeType = assembly.GetType("UI.TalentUiTheme");
                if (viewType == null || themeType == null) { Unexpected("UI.TalentTreeView / UI.TalentUiTheme do not exist"); return; }

                System.Reflection.MethodInfo update = AccessTools.Method(viewType, "UpdateVisuals");
                _nodes = AccessTools.Field(viewType, "_nodes");
                _themeDefault = AccessTools.Property(themeType, "Default");
                _available = AccessTools.Field(themeType, "MinorAvailableBackground");
                _locked = AccessTools.Field(themeType, "MinorLockedBackground");
                // Each member is checked before patching: the dictionary must be generic so its
                // value type can be read, and both theme fields must be Color so the casts in
                // UpdatePostfix hold.
                if (update == null || _nodes == null || !typeof(System.Collections.IDictionary).IsAssignableFrom(_nodes.FieldType) || !_nodes.FieldType.IsGenericType ||
                    _themeDefault == null || _available == null || _available.FieldType != typeof(Color) || _locked == null || _locked.FieldType != typeof(Color))
                {
                    Unexpected("the tree view or the theme are not as expected");
                    return;
                }

                // For a Dictionary<TKey, TValue>, index 1 is TValue, which is the node type.
                Type nodeType = _nodes.FieldType.GetGenericArguments()[1];
                _isMinor = AccessTools.Field(nodeType, "IsMinor");
                _background = AccessTools.Field(nodeType, "Background");
                if (_isMinor == null || _isMinor.FieldType != typeof(bool) || _background == null || !typeof(Graphic).IsAssignableFrom(_background.FieldType))
                {
                    Unexpected("a node is not as expected");
                    return;
                }

                // If Patch throws, the catch below unpatches, so no half-applied hook is left in
                // place.
                _harmony = new Harmony("LansaNor.TalentTreeTweaks.NodeHints");
                _harmony.Patch(update, postfix: new HarmonyMethod(typeof(TalentTreeNodeHints), nameof(UpdatePostfix)));
                Plugin.Log.LogInfo("The small nodes you could take next will be drawn like the other locked ones.");
            }
            catch (Exception ex)
            {
                _harmony?.UnpatchSelf();
                _harmony = null;
                Unexpected(ex.Message);
            }
        }

        /// <summary>
        /// After TalentTree has refreshed a tree: a small node whose background is drawn
        /// in the "available" tint is put back on the locked colour. Other nodes keep
        /// their colours.
        /// </summary>
        private static void UpdatePostfix(object __instance)
        {
            if (_failed || __instance == null) return;
            try
            {
                // Default is static, hence the null target.
                object theme = _themeDefault.GetValue(null, null);
                if (theme == null) return;
                Color available = (Color)_available.GetValue(theme);
                Color locked = (Color)_locked.GetValue(theme);
                // Nothing to do when the theme uses one colour for both.
                if (available == locked) return;

                System.Collections.IDictionary nodes = _nodes.GetValue(__instance) as System.Collections.IDictionary;
                if (nodes == null) return;
                foreach (object node in nodes.Values)
                {
                    // Only small nodes are looked at; all other nodes keep whatever colour
                    // TalentTree gave them.
                    if (node == null || !(bool)_isMinor.GetValue(node)) continue;
                    Graphic background = _background.GetValue(node) as Graphic;
                    // Only an exact match with the available tint is replaced, so a small node
                    // drawn in any other colour keeps it.
                    if (background != null && background.color == available) background.color = locked;
                }
            }
            catch (Exception ex)
            {
                // One failure turns the postfix off for the session, so a changed node layout is
                // logged once instead of throwing on every refresh.
                _failed = true;
                Unexpected("a node could not be changed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by Resolve and UpdatePostfix; only the first reason ever reaches the log.
        /// </summary>
        private static void Unexpected(string why)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            Plugin.Log.LogWarning("The small nodes of TalentTree's tree stay as TalentTree draws them (" + why + "); a different TalentTree version may have changed it.");
        }
    }
}
