// Stand-in for BepInEx.Configuration: a plugin's settings file (sections of "key = value" lines),
// read when it is created and written again on every change, and the keyboard shortcut setting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is > 0 and int eq)
                    _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue(section + "\n" + key, out string text) && ConfigEntry<T>.TryParse(text, out T value)) entry.Load(value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                    text.Append("## ").Append(entry.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set { _value = value; _file.Save(); }
        }

        internal void Load(T value) => _value = value;

        internal override string Text => _value?.ToString() ?? "";

        /// <summary>The text forms of strings, enums and keyboard shortcuts.</summary>
        internal static bool TryParse(string text, out T value)
        {
            // Only strings, enums and shortcuts load in this stub, whereas BepInEx also reads
            // bool, numeric and other types; other saved values are ignored here and the default
            // stays.
            object parsed = null;
            if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T).IsEnum && Enum.TryParse(typeof(T), text, out object member) && Enum.IsDefined(typeof(T), member)) parsed = member;
            else if (typeof(T) == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out KeyboardShortcut shortcut)) parsed = shortcut;
            value = parsed is T t ? t : default;
            return parsed != null;
        }
    }

    /// <summary>A main key with the modifier keys that must be held with it.</summary>
    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && Modifiers.All(UnityInput.Current.GetKey);

        /// <summary>The main key, then each modifier, joined by " + ".</summary>
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key)) return false;
                keys.Add(key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }
    }
}
