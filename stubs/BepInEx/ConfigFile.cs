// Stand-in for BepInEx's config file: Bind reads a value back from a plain .cfg text file, Save writes them all.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    // "Section\nKey" -> text of the value as read from the file.
    private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
    private readonly List<Setting> settings = new List<Setting>();

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath)) return;
        string section = string.Empty;
        foreach (string rawLine in File.ReadAllLines(configPath))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals > 0) fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
    }

    private readonly string ConfigFilePath;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        Setting bound = settings.Find(setting => setting.Section == section && setting.Key == key);
        if (bound != null) return (ConfigEntry<T>)bound.Entry;
        ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
        if (fileValues.TryGetValue(section + "\n" + key, out string text) && TryParse(text, out T value)) entry.Value = value;
        settings.Add(new Setting(section, key, description, entry, () => Format(entry.Value)));
        return entry;
    }

    // Writes every bound setting, grouped by section in the order the sections were first bound.
    public void Save()
    {
        // Only bound settings are written, with the description as their only comment. BepInEx
        // also adds type and default-value lines and keeps values from the file that were never
        // bound.
        StringBuilder text = new StringBuilder();
        List<string> sections = new List<string>();
        foreach (Setting setting in settings)
        {
            if (!sections.Contains(setting.Section)) sections.Add(setting.Section);
        }
        foreach (string section in sections)
        {
            text.Append('[').Append(section).Append(']').AppendLine().AppendLine();
            foreach (Setting setting in settings)
            {
                if (setting.Section != section) continue;
                if (!string.IsNullOrEmpty(setting.Description)) text.Append("# ").Append(setting.Description).AppendLine();
                text.Append(setting.Key).Append(" = ").Append(setting.Text()).AppendLine().AppendLine();
            }
        }
        string folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    private static string Format(object value)
    {
        if (value is bool boolean) return boolean ? "true" : "false";
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static bool TryParse<T>(string text, out T value)
    {
        try
        {
            // Any type that Convert.ChangeType handles is accepted. BepInEx's converter knows a
            // fixed set of types, and Bind rejects the others.
            if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
            else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception)
        {
            value = default;
            return false;
        }
    }

    private sealed class Setting
    {
        public Setting(string section, string key, string description, object entry, Func<string> text)
        {
            Section = section;
            Key = key;
            Description = description;
            Entry = entry;
            Text = text;
        }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public object Entry { get; }

        public Func<string> Text { get; }
    }
}

public sealed class ConfigEntry<T>
{
    internal ConfigEntry(T value)
    {
        Value = value;
    }

    /// <summary>
    /// Setting Value only changes the entry. In BepInEx it raises SettingChanged and, by default,
    /// saves the file.
    /// </summary>
    public T Value { get; set; }
}
