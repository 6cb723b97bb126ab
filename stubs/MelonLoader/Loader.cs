// The loader stand-in and the program's start, as the real loader is for players:
//   MelonLoader [--dev] [--guest] [--melon NAME] [--save NAME] <mod dlls...>
// It loads each dll and makes its melon, starts them, loads the town and its save, then runs
// frames while it reads commands, one a line, from standard input until `quit`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GameStandIn;

namespace MelonLoader
{
    public static class Loader
    {
        private static readonly List<MelonMod> Mods = new();
        private static readonly List<string> Folders = new();
        private static bool _started;

        public static int Main(string[] args)
        {
            Start(args);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                if (!Commands.Run(line)) break;
            }
            MelonPreferences.Save();
            return 0;
        }

        /// <summary>Starts the melons once per process; every start loads the town and the save
        /// again and re-reads the preferences, as starting the game again would.</summary>
        public static void Start(params string[] args)
        {
            string save = "one";
            var dlls = new List<string>();
            var extra = new List<string>();
            MelonLaunchOptions.ExternalArguments.Clear();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dev": MelonLaunchOptions.ExternalArguments["dev"] = null; break;
                    case "--guest": MelonLaunchOptions.ExternalArguments["guest"] = null; break;
                    case "--melon": extra.Add(args[++i]); break;
                    case "--save": save = args[++i]; break;
                    default: dlls.Add(Path.GetFullPath(args[i])); break;
                }
            }

            MelonBase.RegisteredMelons.Clear();
            bool first = !_started;
            if (first)
            {
                _started = true;
                UnityEngine.Random.InitState(1);
                foreach (string d in dlls) Folders.Add(Path.GetDirectoryName(d));
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                foreach (string dll in dlls) Make(dll);
                Engine.Update = () => Each(m => m.OnUpdate(), "update");
                Engine.Gui = () => Each(m => m.OnGUI(), "gui");
            }
            MelonBase.RegisteredMelons.AddRange(Mods);
            foreach (string name in extra)
                MelonBase.RegisteredMelons.Add(new MelonBase { Info = new MelonInfoAttribute(null, name, "", "") });

            MelonPreferences.Load();
            if (first)
            {
                Each(m => m.OnInitializeMelon(), "init");
                MelonPreferences.Save();
            }
            Saves.Load(save);
            Engine.Frame();
        }

        private static void Make(string dll)
        {
            Assembly asm = Assembly.LoadFrom(dll);
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
            {
                Out.Line($"[MelonLoader] {Path.GetFileName(dll)} has no MelonInfo; skipped.");
                return;
            }
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            Mods.Add(mod);
            Out.Line($"[MelonLoader] Loaded {info.Name} v{info.Version}{(string.IsNullOrEmpty(info.Author) ? "" : " by " + info.Author)}.");
        }

        // A failing melon is reported and the rest go on, as the real loader does.
        private static void Each(Action<MelonMod> call, string what)
        {
            foreach (var m in Mods)
            {
                try { call(m); }
                catch (Exception e) { Out.Line($"[MelonLoader] [Error] {m.Info.Name} {what}: {e.GetType().Name}: {e.Message}"); }
            }
        }

        // A mod's references are looked for beside the dlls given, as in the game's Mods folder.
        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string file = new AssemblyName(e.Name).Name + ".dll";
            foreach (string f in Folders)
                if (File.Exists(Path.Combine(f, file))) return Assembly.LoadFrom(Path.Combine(f, file));
            return null;
        }
    }
}
