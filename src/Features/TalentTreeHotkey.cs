using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EventSystems = UnityEngine.EventSystems;
using UnityEngine;
using TMPro;
using InputField = UnityEngine.UI.InputField;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Toggles the TalentTree window from a hotkey.
    ///
    /// TalentTree only opens its window through the Talents button on the inventory
    /// panel, which third-party inventory mods often hide. TalentTree exposes
    /// <c>UI.TalentWindow.Toggle()</c> and <c>UI.TalentWindow.IsOpen</c>, so this
    /// wires a key to them instead of simulating a click on the button.
    ///
    /// It does not use hard references to TalentTree: it resolves everything by
    /// reflection, so the plugin loads without TalentTree and simply does nothing
    /// until TalentTree is present.
    /// </summary>
    internal static class TalentTreeHotkey
    {
        internal const string TalentTreeGuid = "M2Valheim.TalentTree";

        private const string WindowTypeName = "UI.TalentWindow";

        private static Action _toggle;
        private static Func<bool> _isOpen;

        private static bool _configEnabled;
        private static KeyboardShortcut _shortcut;
        private static bool _active;
        private static bool _toggleFailureLogged;

        /// <summary>
        /// Whether TalentTree's window is open.
        /// </summary>
        internal static bool IsWindowOpen
        {
            get
            {
                // Reflection: never let a TalentTree update break the caller.
                try { return _isOpen != null && _isOpen(); }
                catch { return false; }
            }
        }

        internal static void Init()
        {
            QolConfig.TalentTreeHotkeyEnabled.SettingChanged += OnConfigChanged;
            QolConfig.TalentTreeHotkey.SettingChanged += OnConfigChanged;

            RefreshConfig();
        }

        internal static void Shutdown()
        {
            // Null checks let Shutdown run even if config was never bound; Init has none and needs
            // both entries bound first.
            if (QolConfig.TalentTreeHotkeyEnabled != null)
                QolConfig.TalentTreeHotkeyEnabled.SettingChanged -= OnConfigChanged;

            if (QolConfig.TalentTreeHotkey != null)
                QolConfig.TalentTreeHotkey.SettingChanged -= OnConfigChanged;
        }

        /// <summary>
        /// Called from Start, once TalentTree has had a chance to initialize.
        /// </summary>
        internal static void Resolve()
        {
            // Cleared first so a later Resolve that fails keeps no delegates from an earlier one;
            // every exit then runs RefreshActive so the hotkey turns off.
            _toggle = null;
            _isOpen = null;

            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeGuid, out var info) ||
                info == null || info.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; the TalentTree hotkey stays inactive.");
                RefreshActive();
                return;
            }

            try
            {
                // The type is looked up in the assembly of TalentTree's plugin instance; passing
                // false makes a missing type return null rather than throw.
                var windowType = info.Instance.GetType().Assembly.GetType(WindowTypeName, false);
                if (windowType == null)
                {
                    Plugin.Log.LogWarning("TalentTree found, but " + WindowTypeName +
                                          " does not exist (different TalentTree version?). Hotkey disabled.");
                    RefreshActive();
                    return;
                }

                // Type.EmptyTypes with Static binding matches only a parameterless static Toggle,
                // the only shape an Action delegate can bind to.
                var toggleMethod = windowType.GetMethod("Toggle",
                    BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                var isOpenProperty = windowType.GetProperty("IsOpen",
                    BindingFlags.Public | BindingFlags.Static);
                var isOpenGetter = isOpenProperty?.GetGetMethod();

                // The ReturnType check matters because CreateDelegate to Func<bool> throws on a
                // getter of any other type; rejecting it here logs the shape warning instead of
                // the generic hook failure.
                if (toggleMethod == null || isOpenGetter == null || isOpenGetter.ReturnType != typeof(bool))
                {
                    Plugin.Log.LogWarning("TalentTree found, but " + WindowTypeName +
                                          ".Toggle/IsOpen have an unexpected shape (different TalentTree version?). Hotkey disabled.");
                    RefreshActive();
                    return;
                }

                _toggle = (Action)Delegate.CreateDelegate(typeof(Action), toggleMethod);
                _isOpen = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), isOpenGetter);

                Plugin.Log.LogInfo("TalentTree found; the TalentTree hotkey is ready.");
            }
            catch (Exception e)
            {
                // The first CreateDelegate can succeed before the second throws, so both are
                // cleared to keep Available and IsWindowOpen from seeing half a hook.
                _toggle = null;
                _isOpen = null;
                Plugin.Log.LogWarning("Could not hook TalentTree, hotkey disabled: " + e.Message);
            }

            RefreshActive();
        }

        /// <summary>
        /// Whether TalentTree's window was resolved and can be toggled.
        /// </summary>
        internal static bool Available => _toggle != null;

        /// <summary>
        /// Opens or closes TalentTree's window, if it was resolved.
        /// </summary>
        /// <returns>Whether the call reached TalentTree.</returns>
        internal static bool TryToggle()
        {
            if (_toggle == null) return false;
            try { _toggle(); return true; }
            catch (Exception e)
            {
                // Only the first failure is logged, since a broken Toggle would fail on every
                // press. The flag is never reset, so later failures stay silent, even after
                // another Resolve.
                if (!_toggleFailureLogged)
                {
                    _toggleFailureLogged = true;
                    Plugin.Log.LogWarning("TalentTree Toggle failed: " + e.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// The hotkey to show in the UI (for example a button's label), or empty if
        /// the hotkey is disabled.
        /// </summary>
        internal static string HotkeyText => _configEnabled ? _shortcut.ToString() : "";

        /// <summary>
        /// Called from Update every frame by the plugin.
        /// </summary>
        internal static void Tick()
        {
            if (!_active) return;

            // IsDown only reports the frame the key goes down.
            if (!_shortcut.IsDown()) return;

            // Runs after the key check, so the focus checks cost nothing on frames without a key
            // press.
            if (!CanTrigger()) return;

            try
            {
                _toggle();
            }
            catch (Exception e)
            {
                if (!_toggleFailureLogged)
                {
                    _toggleFailureLogged = true;
                    Plugin.Log.LogWarning("TalentTree Toggle failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Chat, the console and plain text fields take priority over the tweak.
        /// </summary>
        private static bool CanTrigger()
        {
            if (Player.m_localPlayer == null) return false;

            if (Chat.instance != null && Chat.instance.HasFocus()) return false;

            if (Console.IsVisible()) return false;

            if (TextInput.IsVisible()) return false;

            return !IsTypingInInputField();
        }

        private static bool IsTypingInInputField()
        {
            var eventSystem = EventSystems.EventSystem.current;
            // EventSystem.current can be null when no UI event system exists.
            var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;

            if (selected == null) return false;

            // Both TextMeshPro and legacy fields are checked, since either can be selected; a
            // selected field without focus does not block the hotkey.
            var tmp = selected.GetComponent<TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;

            var legacy = selected.GetComponent<InputField>();
            return legacy != null && legacy.isFocused;
        }

        private static void OnConfigChanged(object sender, EventArgs e)
        {
            RefreshConfig();
        }

        private static void RefreshConfig()
        {
            _configEnabled = QolConfig.TalentTreeHotkeyEnabled.Value;
            _shortcut = QolConfig.TalentTreeHotkey.Value;
            RefreshActive();
        }

        private static void RefreshActive()
        {
            // Tick calls _toggle without a null check and relies on this rule. Before Resolve
            // runs, _toggle is null, so the hotkey stays inactive whatever the config says.
            _active = _configEnabled && _toggle != null;
        }
    }
}
