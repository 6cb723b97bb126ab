using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EndOfTheWorld.Tests
{
    /// <summary>Starts the mod through the loader's in-process entry with the town, in a folder of
    /// its own, and plays it with the commands a player types.</summary>
    internal static class Play
    {
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "eotw-tests-" + Environment.ProcessId);
        private static string _defaults;
        private static int _saves;
        private static int _mark;

        public static string Mod => typeof(EotwCore).Assembly.Location;
        public static string Host => typeof(HoldTheFort.FortifyApi).Assembly.Location;

        /// <summary>Starts (again) on a fresh save, with default settings plus the given cfg lines.</summary>
        public static void Start(string[] settings = null, params string[] options)
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            bool first = _defaults == null;
            if (!first) File.WriteAllText(MelonLoader.MelonPreferences.FilePath, With(_defaults, settings));
            UnityEngine.Random.InitState(7);
            _mark = Out.Lines.Count;
            MelonLoader.Loader.Start(options.Concat(new[] { "--save", "s" + ++_saves, Host, Mod }).ToArray());
            _defaults ??= File.ReadAllText(MelonLoader.MelonPreferences.FilePath);
            // The first start writes the defaults; the settings take a second.
            if (first && settings != null) Start(settings, options);
        }

        private static string With(string cfg, string[] settings)
        {
            foreach (string s in settings ?? new string[0])
            {
                string key = s.Split('=')[0].Trim();
                cfg = string.Join("\n", cfg.Split('\n').Select(l => l.StartsWith(key + " =") ? s : l));
            }
            return cfg;
        }

        /// <summary>Runs the commands and returns what was printed meanwhile.</summary>
        public static string Do(params string[] commands)
        {
            int from = Out.Lines.Count;
            foreach (string c in commands) Commands.Run(c);
            return string.Join("\n", Out.Lines.Skip(from));
        }

        /// <summary>All printed since the last start.</summary>
        public static string Since => string.Join("\n", Out.Lines.Skip(_mark));

        /// <summary>Where the nearest prompt of the mod is (past the first <paramref name="skip"/>), for walking to it.</summary>
        public static (float x, float z) NearestUsable(int skip = 0)
        {
            var me = Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position;
            var p = UnityEngine.GameObject.Live.Where(g => g.name.StartsWith("EOTW_eotw_loot"))
                .OrderBy(g => UnityEngine.Vector3.Distance(g.transform.position, me)).Skip(skip).First().transform.position;
            return (p.x, p.z);
        }

        /// <summary>Lets time pass, a second at a time, until the condition holds or the time is up.</summary>
        public static string WaitFor(System.Func<bool> until, int seconds = 120)
        {
            int from = Out.Lines.Count;
            for (int i = 0; i < seconds && !until(); i++) Commands.Run("wait 1");
            return string.Join("\n", Out.Lines.Skip(from));
        }

        /// <summary>The mod's actors on a side, on the map.</summary>
        public static List<Actor> Of(Side side) => People.List.Where(a => a.Side == side && !a.Dormant).ToList();

        /// <summary>Walks to a spot and presses the use key there.</summary>
        public static string Use(UnityEngine.Vector3 at) => Do(FormattableString.Invariant($"goto {at.x} {at.z}"), "key E");

        /// <summary>Begins the end as a player does.</summary>
        public static string Begin() => Do("tap End Of The World", "click BEGIN THE END");
    }
}
