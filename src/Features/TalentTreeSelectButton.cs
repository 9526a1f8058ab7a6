/*
 * Hides the unlock button on TalentTree's node tooltip through two cooperating patches. A prefix
 * on ShowFor decides from its arguments whether this node hides the button and stores that
 * decision in a static flag. A postfix on LayoutUnlockBlock reads the flag, hides the button and
 * its separator, and shrinks the tooltip's root. Init subscribes to both config options and caches
 * whether either one is on, so the options take effect without repatching. Resolve finds the
 * tooltip's members by name and type and patches only when every one fits; Shutdown unsubscribes
 * and unpatches.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Hides the "Select" (unlock) button on TalentTree's node hover tooltip when the node can't be
    /// unlocked: always with the "when unavailable" option, otherwise only when its rank plus the
    /// staged points has reached its max rank. Hooks <c>UI.TalentHoverTooltip.ShowFor</c> and
    /// <c>LayoutUnlockBlock</c>, hides the prebuilt <c>_unlockButtonRt</c> and the third separator
    /// line, handing the height back to the tooltip's root.
    /// </summary>
    internal static class TalentTreeSelectButton
    {
        private const string TooltipTypeName = "UI.TalentHoverTooltip";

        /// <summary>
        /// Set only once both patches are built; used to unpatch on failure or shutdown.
        /// </summary>
        private static Harmony _harmony;
        private static bool _enabled;    // either Select-button option on (cached from config)
        private static bool _hideNow;    // decision made by the ShowFor prefix, used by the Layout postfix

        // parameter indices of ShowFor, matched by name so a parameter reorder doesn't shift the read
        private static int _iDef;
        private static int _iRank;
        private static int _iStaged;
        private static int _iCanUnlock;

        // UI.TalentHoverTooltip fields
        private static FieldInfo _rootRt;
        private static FieldInfo _unlockButtonRt;
        private static FieldInfo _separatorRts;

        // MaxRank of the definition type seen last
        private static Type _defType;
        private static PropertyInfo _maxRank;

        /// <summary>
        /// One warning at most, shared by both patches.
        /// </summary>
        private static bool _failureLogged;

        internal static void Init()
        {
            QolConfig.HideSelectButtonWhenMaxed.SettingChanged += OnConfigChanged;
            QolConfig.HideSelectButtonWhenUnavailable.SettingChanged += OnConfigChanged;
            // Sets _enabled right away instead of waiting for the first change event.
            RefreshConfig();
        }

        internal static void Shutdown()
        {
            // Null checks allow Shutdown to run when the config entries were never bound.
            if (QolConfig.HideSelectButtonWhenMaxed != null)
            {
                QolConfig.HideSelectButtonWhenMaxed.SettingChanged -= OnConfigChanged;
            }
            if (QolConfig.HideSelectButtonWhenUnavailable != null)
            {
                QolConfig.HideSelectButtonWhenUnavailable.SettingChanged -= OnConfigChanged;
            }
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        internal static void Resolve()
        {
            // Resolve does not check the config; the patches are installed whenever TalentTree is
            // present, and _enabled switches them on or off at run time.
            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out var info)
                || info == null || info.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; the Select button of its tooltip is left alone.");
                return;
            }

            try
            {
                var asm = info.Instance.GetType().Assembly;
                var tooltip = asm.GetType(TooltipTypeName, false);
                if (tooltip == null)
                {
                    Unexpected("UI.TalentHoverTooltip does not exist");
                    return;
                }

                var show = AccessTools.Method(tooltip, "ShowFor");
                var layout = AccessTools.Method(tooltip, "LayoutUnlockBlock");        // 4 floats
                if (show == null || layout == null)
                {
                    Unexpected("ShowFor / LayoutUnlockBlock not found");
                    return;
                }

                var ps = show.GetParameters();
                // The type of def is not checked here; MaxRankOf reads its MaxRank from the
                // runtime type.
                _iDef = IndexOf(ps, "def", null);
                _iRank = IndexOf(ps, "currentRank", typeof(int));
                _iStaged = IndexOf(ps, "stagedDelta", typeof(int));
                _iCanUnlock = IndexOf(ps, "canUnlock", typeof(bool));
                if (_iDef < 0 || _iRank < 0 || _iStaged < 0 || _iCanUnlock < 0)
                {
                    Unexpected("ShowFor has other parameters");
                    return;
                }

                // unknown shape -> stay off
                var lps = layout.GetParameters();
                // LayoutPostfix reads the second and third arguments as floats, so this check must
                // hold before patching.
                if (lps.Length != 4 || lps[0].ParameterType != typeof(float)
                    || lps[1].ParameterType != typeof(float) || lps[2].ParameterType != typeof(float)
                    || lps[3].ParameterType != typeof(float))
                {
                    Unexpected("LayoutUnlockBlock has other parameters");
                    return;
                }

                _rootRt = AccessTools.Field(tooltip, "_rootRt");
                _unlockButtonRt = AccessTools.Field(tooltip, "_unlockButtonRt");
                _separatorRts = AccessTools.Field(tooltip, "_separatorRts");
                if (_rootRt == null || _rootRt.FieldType != typeof(RectTransform)
                    || _unlockButtonRt == null || _unlockButtonRt.FieldType != typeof(RectTransform)
                    || _separatorRts == null || _separatorRts.FieldType != typeof(RectTransform[]))
                {
                    Unexpected("the tooltip's fields are not as expected");
                    return;
                }

                _harmony = new Harmony("LansaNor.TalentTreeTweaks.SelectButton");
                // the prefix records whether this show hides the button, the postfix collapses it
                // after the unlock block has been laid out
                _harmony.Patch(show, prefix: new HarmonyMethod(typeof(TalentTreeSelectButton), nameof(ShowForPrefix)));
                _harmony.Patch(layout, postfix: new HarmonyMethod(typeof(TalentTreeSelectButton), nameof(LayoutPostfix)));

                Plugin.Log.LogInfo("TalentTree found; its Select button will be hidden on nodes that can't be taken.");
            }
            catch (Exception e)
            {
                _harmony?.UnpatchSelf();
                _harmony = null;
                Plugin.Log.LogWarning("Could not hook TalentTree's tooltip, the Select button stays as it is: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first parameter with this name and, unless type is null, this exact type;
        /// otherwise -1.
        /// </summary>
        private static int IndexOf(ParameterInfo[] ps, string name, Type type)
        {
            for (var i = 0; i < ps.Length; i++)
            {
                if (ps[i].Name == name && (type == null || ps[i].ParameterType == type)) { return i; }
            }
            return -1;
        }

        private static void Unexpected(string what)
        {
            Plugin.Log.LogWarning("TalentTree found, but its tooltip is not as expected ("
                + what + "; different TalentTree version?). The Select button stays as it is.");
        }

        // The prefix decides; the postfix just consumes that throwaway flag.
        internal static void ShowForPrefix(object[] __args)
        {
            // Reset on every show, so a decision made for an earlier node can never hide this
            // node's button.
            _hideNow = false;
            if (!_enabled) { return; }
            try
            {
                // a node that can be unlocked keeps its button
                if ((bool)__args[_iCanUnlock]) { return; }

                // The unavailable option hides the button on any node that can't be unlocked,
                // without looking at ranks.
                if (QolConfig.HideSelectButtonWhenUnavailable.Value) { _hideNow = true; return; }

                var def = __args[_iDef];
                if (def == null) { return; }

                var max = MaxRankOf(def);
                // Example: max 5, rank 3, staged 2 gives 5 >= 5, so the button is hidden; with 1
                // staged it is 4 and the button stays. A max of 0, which MaxRankOf also returns
                // when the property is missing, never hides.
                _hideNow = max > 0 && (int)__args[_iRank] + (int)__args[_iStaged] >= max;   // maxed, staged points included
            }
            catch (Exception e) { LogOnce("deciding about the Select button", e); }
        }

        internal static void LayoutPostfix(object __instance, object[] __args)
        {
            // The flag is not cleared here, so every layout until the next ShowFor uses the same
            // decision.
            if (!_hideNow) { return; }
            try
            {
                var button = _unlockButtonRt.GetValue(__instance) as RectTransform;
                var separators = _separatorRts.GetValue(__instance) as RectTransform[];
                var root = _rootRt.GetValue(__instance) as RectTransform;

                // The height is read before hiding; with no button it is 0, and then the root is
                // not resized.
                var buttonH = button != null ? button.sizeDelta.y : 0f;
                if (button != null) { button.gameObject.SetActive(false); }
                if (separators != null && separators.Length > 2 && separators[2] != null)
                {
                    // the third separator line belongs to the button's block
                    separators[2].gameObject.SetActive(false);
                }

                // the root gives back the button, one line and two separators
                float lineH = (float)__args[1], sepH = (float)__args[2];
                // Example: separators of 2, a line of 20 and a button of 30 take 54 off the root's
                // height.
                var toRemove = 2f * sepH + lineH + buttonH;
                // The root shrinks only when the button height is above 0 and below 400, and
                // Mathf.Max keeps its height at least 1.
                if (root != null && buttonH > 0f && buttonH < 400f)
                {
                    var size = root.sizeDelta;
                    root.sizeDelta = new Vector2(size.x, Mathf.Max(1f, size.y - toRemove));
                }
            }
            catch (Exception e) { LogOnce("hiding the Select button", e); }
        }

        /// <summary>
        /// The MaxRank lookup is cached per runtime type and redone only when a definition of
        /// another type comes in; each such type without an int MaxRank logs a warning.
        /// </summary>
        private static int MaxRankOf(object def)
        {
            var t = def.GetType();
            if (t != _defType)
            {
                _defType = t;
                // public or non-public
                var p = t.GetProperty("MaxRank",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _maxRank = p != null && p.PropertyType == typeof(int) ? p : null;
                if (_maxRank == null) { Unexpected("a node has no MaxRank"); }
            }
            return _maxRank != null ? (int)_maxRank.GetValue(def, null) : 0;
        }

        private static void LogOnce(string doing, Exception e)
        {
            if (_failureLogged) { return; }
            _failureLogged = true;
            Plugin.Log.LogWarning("Problem while " + doing + "; the Select button is left as it is: " + e.Message);
        }

        /// <summary>
        /// Called when either Select-button option changes in the config.
        /// </summary>
        private static void OnConfigChanged(object sender, EventArgs e) { RefreshConfig(); }
        private static void RefreshConfig()
        {
            _enabled = QolConfig.HideSelectButtonWhenMaxed.Value || QolConfig.HideSelectButtonWhenUnavailable.Value;
        }
    }
}
