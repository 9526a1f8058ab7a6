/*
 * Recolours the selection ring of TalentTree's nodes by reflecting into TalentTree's view type and
 * adding a Harmony postfix to its highlight method. Init subscribes to the lighten setting and
 * caches its clamped value. Resolve needs TalentTree's plugin instance in the chainloader; it
 * checks the method's signature and the node fields, caches those fields, and only then patches.
 * On each highlight the postfix reads the cached fields, so any shape mismatch or exception leaves
 * TalentTree's own drawing in place, with at most one warning logged. Shutdown removes the setting
 * handler and the patch.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalentTreeTweaks.Features;

/// <summary>
/// Optional (<see cref="QolConfig.SoftSelection"/>): the selection ring of TalentTree's
/// nodes gets the node's own colour, lightened. Postfix on SetHighlighted(id, on, ratio)
/// re-paints the ring after TalentTree has done it. The colour comes from TalentTree
/// itself (node.StateColor). If TalentTree's view or its nodes look different, nothing is
/// changed.
/// </summary>
internal static class TalentTreeSelectionStyle
{
    /// <summary>
    /// Full type name, looked up only in the assembly of TalentTree's plugin instance.
    /// </summary>
    private const string ViewTypeName = "UI.TalentTreeView";

    private static Harmony _harmony;
    private static FieldInfo _nodes;
    private static FieldInfo _border;
    private static FieldInfo _state;
    /// <summary>
    /// Shared by Resolve and the postfix, so the whole session logs at most one warning.
    /// </summary>
    private static bool _failureLogged;
    /// <summary>
    /// Once set by a postfix exception, the patch stays installed but the postfix returns at once.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Fraction from 0 to 1 of the way from the state colour to white.
    /// </summary>
    private static float _lighten;

    internal static void Init()
    {
        QolConfig.SelectionLighten.SettingChanged += OnConfigChanged;
        // Clamping keeps the Lerp fraction in range: 1.5 becomes 1, which paints a white ring.
        _lighten = Mathf.Clamp01(QolConfig.SelectionLighten.Value);
    }

    internal static void Shutdown()
    {
        if (QolConfig.SelectionLighten != null)
        {
            QolConfig.SelectionLighten.SettingChanged -= OnConfigChanged;
        }

        _harmony?.UnpatchSelf();
        _harmony = null;
    }

    /// <summary>
    /// Takes effect the next time a node is highlighted.
    /// </summary>
    private static void OnConfigChanged(object sender, EventArgs e)
    {
        _lighten = Mathf.Clamp01(QolConfig.SelectionLighten.Value);
    }

    internal static void Resolve()
    {
        if (!QolConfig.SoftSelection.Value)
        {
            return;
        }

        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                TalentTreeHotkey.TalentTreeGuid, out var info)
            || info == null
            || info.Instance == null)
        {
            Plugin.Log.LogInfo(
                "TalentTree is not installed; the selection ring of its nodes is left alone.");
            return;
        }

        try
        {
            var view = info.Instance.GetType().Assembly.GetType(ViewTypeName, throwOnError: false);
            if (view == null)
            {
                Unexpected("UI.TalentTreeView does not exist");
                return;
            }

            var setHighlighted = AccessTools.Method(view, "SetHighlighted");
            if (setHighlighted == null)
            {
                Unexpected("SetHighlighted was not found");
                return;
            }

            var parameters = setHighlighted.GetParameters();
            // The postfix casts __args[1] to bool and looks up __args[0] as a string key, so other
            // parameter types would make it fail; the ratio is not read.
            if (parameters.Length != 3
                || parameters[0].ParameterType != typeof(string)
                || parameters[1].ParameterType != typeof(bool)
                || parameters[2].ParameterType != typeof(float))
            {
                Unexpected("SetHighlighted has other parameters");
                return;
            }

            _nodes = AccessTools.Field(view, "_nodes");
            if (_nodes == null
                || !typeof(IDictionary).IsAssignableFrom(_nodes.FieldType)
                || !_nodes.FieldType.IsGenericType)
            {
                Unexpected("_nodes is not as expected");
                return;
            }

            // The dictionary's value type is the node type whose Border and StateColor fields are
            // read.
            var nodeType = _nodes.FieldType.GetGenericArguments()[1];
            _border = AccessTools.Field(nodeType, "Border");
            _state = AccessTools.Field(nodeType, "StateColor");
            if (_border == null
                || !typeof(Image).IsAssignableFrom(_border.FieldType)
                || _state == null
                || _state.FieldType != typeof(Color))
            {
                Unexpected("the node's fields are not as expected");
                return;
            }

            _harmony = new Harmony("LansaNor.TalentTreeTweaks.SelectionStyle");
            _harmony.Patch(setHighlighted,
                postfix: new HarmonyMethod(typeof(TalentTreeSelectionStyle), nameof(HighlightPostfix)));

            Plugin.Log.LogInfo(
                "The selection ring of TalentTree's nodes will use the node's own colour, " +
                "lightened.");
        }
        catch (Exception e)
        {
            // Undoes the patch if the exception came after the Harmony instance was created.
            _harmony?.UnpatchSelf();
            _harmony = null;
            Unexpected(e.Message);
        }
    }

    /// <summary>
    /// SetHighlighted(id, on, ratio). On selection, the ring is the node's state colour,
    /// lightened and at the node's own alpha; everything else is untouched.
    /// </summary>
    private static void HighlightPostfix(object __instance, object[] __args)
    {
        if (_failed || __instance == null || __args == null || __args.Length < 2)
        {
            return;
        }

        try
        {
            // On deselection, TalentTree's own painting is kept.
            if (!(bool)__args[1])
            {
                return;
            }

            var nodes = _nodes.GetValue(__instance) as IDictionary;
            // A missing dictionary, a non-string id or an unknown id all lead to no change.
            var node = nodes == null || !(__args[0] is string id) ? null : nodes[id];
            if (node == null)
            {
                return;
            }

            var ring = _border.GetValue(node) as Image;
            if (ring == null)
            {
                return;
            }

            var state = (Color)_state.GetValue(node);
            // Example: state (0.2, 0.4, 0.6, 0.8) with lighten 0.5 gives RGB (0.6, 0.7, 0.8); Lerp
            // would also raise alpha to 0.9, which the next line sets back to 0.8.
            var colour = Color.Lerp(state, Color.white, _lighten);
            colour.a = state.a;
            ring.color = colour;
        }
        catch (Exception e)
        {
            // One failing node turns the feature off for every later highlight, so the same error
            // is not repeated each frame.
            _failed = true;
            Unexpected("a node could not be changed: " + e.Message);
        }
    }

    private static void Unexpected(string why)
    {
        if (_failureLogged)
        {
            return;
        }

        _failureLogged = true;
        Plugin.Log.LogWarning(
            "The selection ring of TalentTree's nodes stays as TalentTree draws it (" + why +
            "); a different TalentTree version may have changed it.");
    }
}
