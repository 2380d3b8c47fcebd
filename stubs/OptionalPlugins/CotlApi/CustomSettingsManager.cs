// Stand-in for the optional COTL_API plug-in's settings menu: saved dropdowns (value kept in PlayerPrefs) that call
// back when the player picks an option. Only the members the first plug-in's CustomSpineCompatibility uses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace COTL_API.CustomSettings;

public static class CustomSettingsManager
{
    // The dropdowns of the settings menu, in the order they were added.
    public static readonly List<SavedDropdown> Dropdowns = new List<SavedDropdown>();

    public static SavedDropdown AddSavedDropdown(string category, string guid, string text, string defaultValue, string[] options, Action<int> onChange)
    {
        SavedDropdown dropdown = new SavedDropdown(text, guid + "." + text, defaultValue, options, onChange);
        Dropdowns.Add(dropdown);
        return dropdown;
    }
}

public class SavedDropdown
{
    private readonly string _key;
    private readonly string _defaultValue;
    private readonly Action<int> _onChange;

    public SavedDropdown(string text, string key, string defaultValue, string[] options, Action<int> onChange)
    {
        Text = text;
        _key = key;
        _defaultValue = defaultValue;
        Options = options;
        _onChange = onChange;
    }

    public string Text { get; }
    public string[] Options { get; set; }

    public string Value
    {
        get => PlayerPrefs.GetString(_key, _defaultValue);
        set { PlayerPrefs.SetString(_key, value); PlayerPrefs.Save(); }
    }

    // The settings menu: the player picks the option at this index.
    public void Select(int index)
    {
        Value = Options[index];
        _onChange?.Invoke(index);
    }
}
