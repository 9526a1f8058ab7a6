// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): entries bound by section and key,
// kept in memory, clamped to their acceptable range, raising SettingChanged when their value changes;
// and the keyboard shortcut read through Unity's Input.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly Dictionary<(string, string), object> _entries = new();

    /// <summary>The entry of section and key, made with the default value the first time.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!_entries.TryGetValue((section, key), out var entry))
        {
            _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, configDescription);
        }
        return (ConfigEntry<T>)entry;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));
}

public sealed class ConfigEntry<T>
{
    private T _value;

    internal ConfigEntry(T defaultValue, ConfigDescription description)
    {
        Description = description;
        _value = Clamp(defaultValue);
    }

    public ConfigDescription Description { get; }
    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}

public struct KeyboardShortcut
{
    public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

    public KeyCode MainKey { get; }

    /// <summary>True on the frame the key goes down.</summary>
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);

    public override string ToString() => MainKey == KeyCode.None ? "Not set" : MainKey.ToString();
}
