// Stand-in for MelonLoader's preferences: categories of typed entries kept in a plain text file,
// one "[Category]" header and "Key = value" lines, strings quoted. Only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>Relative preference paths start here; the current directory unless the host sets it.</summary>
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
    }
}

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        internal static void Reset() { Categories.Clear(); }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category cat = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (cat != null) return cat;
            cat = new MelonPreferences_Category(identifier);
            Categories.Add(cat);
            return cat;
        }

        /// <summary>Writes every category into its file, all categories sharing a file together.</summary>
        public static void Save()
        {
            foreach (IGrouping<string, MelonPreferences_Category> file in Categories.GroupBy(c => c.FullPath))
            {
                var text = new StringBuilder();
                foreach (MelonPreferences_Category cat in file)
                {
                    text.Append('[').Append(cat.Identifier).Append("]\n");
                    foreach (MelonPreferences_Entry e in cat.Entries) text.Append(e.Identifier).Append(" = ").Append(e.Write()).Append('\n');
                    text.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file.Key));
                File.WriteAllText(file.Key, text.ToString());
            }
        }
    }

    public sealed class MelonPreferences_Category
    {
        string _path = "UserData/MelonPreferences.cfg";
        Dictionary<string, string> _stored = new Dictionary<string, string>();
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        internal string FullPath { get { return Path.Combine(Utils.MelonEnvironment.GameRootDirectory, _path); } }

        /// <summary>Moves the category to another file and reads its stored values from there.</summary>
        public void SetFilePath(string path)
        {
            _path = path;
            _stored = Read(FullPath, Identifier);
            foreach (MelonPreferences_Entry e in Entries) e.Load(_stored);
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);
            if (entry != null) return entry;
            entry = new MelonPreferences_Entry<T>(identifier, default_value);
            entry.Load(_stored);
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Reads by hand only "[Section]" header lines and "Key = value" lines, and keeps each
        /// value as raw trimmed text, whereas MelonLoader keeps its preference file as TOML and
        /// reads it with a TOML parser; a key above the first header or in another section is
        /// skipped.
        /// </summary>
        static Dictionary<string, string> Read(string path, string section)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(path)) return values;
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { current = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (current == section && eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Write();
        internal abstract void Load(Dictionary<string, string> stored);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; }

        internal MelonPreferences_Entry(string identifier, T defaultValue)
        {
            Identifier = identifier;
            DefaultValue = Value = defaultValue;
        }

        internal override string Write()
        {
            object v = Value;
            if (v is string) return "\"" + ((string)v).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>A stored value that does not parse as T leaves the default.</summary>
        internal override void Load(Dictionary<string, string> stored)
        {
            string text;
            if (!stored.TryGetValue(Identifier, out text)) return;
            try
            {
                if (typeof(T) == typeof(string))
                {
                    if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                        text = text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                    Value = (T)(object)text;
                }
                else Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
        }
    }
}
