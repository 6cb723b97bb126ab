// Stand-in for the MelonLoader mod loader's API: mods (melons) with their info, a logger that
// prints "[name] message", a Harmony instance each, the registered melons, and preferences kept
// in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GameStandIn;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public class MelonBase
    {
        public static List<MelonBase> RegisteredMelons { get; } = new();
        public MelonInfoAttribute Info { get; internal set; }
    }

    public abstract class MelonMod : MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    /// <summary>Options given to the loader that it does not use itself, for the mods to read.</summary>
    public static class MelonLaunchOptions
    {
        public static Dictionary<string, string> ExternalArguments { get; } = new();
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string s) => Out.Line($"[{_name}] {s}");
            public void Warning(string s) => Out.Line($"[{_name}] [Warning] {s}");
            public void Error(string s) => Out.Line($"[{_name}] [Error] {s}");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
        internal abstract void Read(string text);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Text => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString(),
        };

        // A value that does not read as T leaves the entry as it was.
        internal override void Read(string text)
        {
            try
            {
                if (typeof(T) == typeof(string))
                    Value = (T)(object)(text.Length >= 2 && text[0] == '"' ? text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\") : text);
                else Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; internal set; }
        internal readonly List<MelonPreferences_Entry> Entries = new();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            // The display name is ignored in this stub, unlike MelonLoader, which keeps it on the
            // entry.
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            Entries.Add(e);
            if (MelonPreferences.Stored.TryGetValue(Identifier + "." + identifier, out string text)) e.Read(text);
            return e;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        internal static readonly Dictionary<string, string> Stored = new();
        public static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            foreach (var c in Categories) if (c.Identifier == identifier) return c;
            var cat = new MelonPreferences_Category { Identifier = identifier };
            Categories.Add(cat);
            return cat;
        }

        /// <summary>Reads the file, and gives every entry made so far the value it holds there.</summary>
        public static void Load()
        {
            Stored.Clear();
            if (!File.Exists(FilePath)) return;
            string section = "";
            // Only flat [section] headers, # comment lines and key = value lines are read here,
            // unlike MelonLoader, which parses the file as TOML.
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[') { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) Stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (var c in Categories)
                foreach (var e in c.Entries)
                    if (Stored.TryGetValue(c.Identifier + "." + e.Identifier, out string text)) e.Read(text);
        }

        /// <summary>Writes every category and entry, with its description as a comment.</summary>
        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var c in Categories)
            {
                sb.Append('[').Append(c.Identifier).AppendLine("]");
                foreach (var e in c.Entries)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("# ").AppendLine(e.Description);
                    sb.Append(e.Identifier).Append(" = ").AppendLine(e.Text);
                }
                sb.AppendLine();
            }
            // Sections of the file that no melon here made are kept as they were.
            foreach (var group in Stored.GroupBy(kv => kv.Key.Substring(0, kv.Key.IndexOf('.'))))
            {
                if (Categories.Exists(c => c.Identifier == group.Key)) continue;
                sb.Append('[').Append(group.Key).AppendLine("]");
                foreach (var kv in group) sb.Append(kv.Key.Substring(group.Key.Length + 1)).Append(" = ").AppendLine(kv.Value);
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }
    }
}
