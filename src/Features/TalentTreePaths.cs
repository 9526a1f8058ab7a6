/*
 * Recolours TalentTree's hint paths after each redraw of its path view. Resolve runs once after
 * all plugins load and finds the path view and theme types by reflection. It then follows the path
 * list's element type to its Curve field, and the curve's type to InnerColor and Refresh, before
 * attaching UpdatePostfix to the view's UpdateVisuals. On each refresh the postfix reads the
 * current default theme's hint and locked inner colours, moves each curve drawn in the hint colour
 * onto the locked one and has it redraw.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Draws the white hint paths of TalentTree's tree as locked paths: a path whose
    /// inner colour is the theme's hint colour is given the theme's locked colour.
    /// Turn QuietPathHints off to keep the hint paths.
    /// </summary>
    internal static class TalentTreePaths
    {
        private const string PathViewTypeName = "UI.TalentTreePathView";
        private const string ThemeTypeName = "UI.TalentUiTheme";

        private static Harmony _harmony;
        /// <summary>
        /// The view's path collection; its first generic argument is taken as the path type that
        /// holds the Curve field.
        /// </summary>
        private static System.Reflection.FieldInfo _paths;
        private static System.Reflection.FieldInfo _curve;
        private static System.Reflection.FieldInfo _inner;
        private static System.Reflection.FieldInfo _hint;
        private static System.Reflection.FieldInfo _locked;
        /// <summary>
        /// The theme's static Default property, read anew on every refresh.
        /// </summary>
        private static System.Reflection.PropertyInfo _themeDefault;
        /// <summary>
        /// Must take no parameters, since it is invoked with a null argument array.
        /// </summary>
        private static System.Reflection.MethodInfo _refresh;
        private static bool _failureLogged;
        /// <summary>
        /// Set after the first exception in UpdatePostfix; the patch stays attached but returns at
        /// once from then on.
        /// </summary>
        private static bool _failed;

        /// <summary>Nothing to prepare: the change is made when TalentTree refreshes its tree.</summary>
        internal static void Init()
        {
        }

        /// <summary>
        /// Removes only this feature's patches, and does nothing when Resolve never got as far as
        /// patching.
        /// </summary>
        internal static void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        /// <summary>Called once every plugin has loaded; decides whether the hint path stays white.</summary>
        internal static void Resolve()
        {
            // The setting is read only here; UpdatePostfix assumes it was on.
            if (!QolConfig.QuietPathHints.Value) return;

            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out PluginInfo tree) || tree == null || tree.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; the paths of its tree are left alone.");
                return;
            }

            try
            {
                System.Reflection.Assembly assembly = tree.Instance.GetType().Assembly;
                Type pathType = assembly.GetType(PathViewTypeName);
                Type themeType = assembly.GetType(ThemeTypeName);
                if (pathType == null || themeType == null) { Unexpected("UI.TalentTreePathView / UI.TalentUiTheme do not exist"); return; }

                System.Reflection.MethodInfo update = AccessTools.Method(pathType, "UpdateVisuals");
                _paths = AccessTools.Field(pathType, "_paths");
                _themeDefault = AccessTools.Property(themeType, "Default");
                _hint = AccessTools.Field(themeType, "PathInnerHint");
                _locked = AccessTools.Field(themeType, "PathInnerLocked");
                // _paths must be enumerable for the foreach in UpdatePostfix and generic so its
                // element type can be read; both theme colours must be Color for the casts there.
                if (update == null || _paths == null || !typeof(System.Collections.IEnumerable).IsAssignableFrom(_paths.FieldType) || !_paths.FieldType.IsGenericType ||
                    _themeDefault == null || _hint == null || _hint.FieldType != typeof(Color) || _locked == null || _locked.FieldType != typeof(Color))
                {
                    Unexpected("the path view or the theme are not as expected");
                    return;
                }

                // For a List<T> field this is T, the path type that owns the curve.
                Type pathElementType = _paths.FieldType.GetGenericArguments()[0];
                _curve = AccessTools.Field(pathElementType, "Curve");
                if (_curve == null) { Unexpected("a path has no Curve"); return; }
                // InnerColor and Refresh are looked up on the field's declared type.
                Type curveType = _curve.FieldType;
                _inner = AccessTools.Field(curveType, "InnerColor");
                _refresh = AccessTools.Method(curveType, "Refresh", Type.EmptyTypes);
                if (_inner == null || _inner.FieldType != typeof(Color) || _refresh == null)
                {
                    Unexpected("a path's curve is not as expected");
                    return;
                }

                _harmony = new Harmony("LansaNor.TalentTreeTweaks.Paths");
                _harmony.Patch(update, postfix: new HarmonyMethod(typeof(TalentTreePaths), nameof(UpdatePostfix)));
                Plugin.Log.LogInfo("The white hint paths of TalentTree's tree will be drawn like the other locked paths.");
            }
            catch (Exception ex)
            {
                // A patch may already be in place when a later step throws, so it is removed
                // before the reason is logged.
                _harmony?.UnpatchSelf();
                _harmony = null;
                Unexpected(ex.Message);
            }
        }

        /// <summary>
        /// After TalentTree has refreshed a tree: a path drawn in the hint colour is
        /// put back on the locked colour. Nothing is changed when the theme uses one
        /// colour for both.
        /// </summary>
        private static void UpdatePostfix(object __instance)
        {
            if (_failed || __instance == null) return;
            try
            {
                object theme = _themeDefault.GetValue(null, null);
                if (theme == null) return;
                Color hint = (Color)_hint.GetValue(theme);
                Color locked = (Color)_locked.GetValue(theme);
                // With equal colours every locked path would match and be refreshed for no change,
                // so nothing is done.
                if (hint == locked) return;

                System.Collections.IEnumerable paths = _paths.GetValue(__instance) as System.Collections.IEnumerable;
                if (paths == null) return;
                foreach (object path in paths)
                {
                    object curve = path != null ? _curve.GetValue(path) : null;
                    // Only an exact match with the hint colour is changed; a path already in the
                    // locked colour, for example, is skipped and not refreshed again.
                    if (curve == null || (Color)_inner.GetValue(curve) != hint) continue;
                    // The colour is set before Refresh so that the redraw uses it.
                    _inner.SetValue(curve, locked);
                    // The curve is redrawn with its new colour.
                    _refresh.Invoke(curve, null);
                }
            }
            catch (Exception ex)
            {
                // One failure turns the postfix off for the session, so a changed path layout is
                // logged once instead of throwing on every refresh.
                _failed = true;
                Unexpected("a path could not be changed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by Resolve and UpdatePostfix; only the first reason ever reaches the log.
        /// </summary>
        private static void Unexpected(string why)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            Plugin.Log.LogWarning("The paths of TalentTree's tree stay as TalentTree draws them (" + why + "); a different TalentTree version may have changed it.");
        }
    }
}
