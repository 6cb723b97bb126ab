// The game stand-in's own machinery: what it prints, its clock, its saves and its frames. The
// engine runs one frame as Unity would (time moves on, people move and fight, then the loader's
// hooks call every mod's OnUpdate and OnGUI).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;

namespace GameStandIn
{
    /// <summary>Every line the game, the loader and the mods print, in order.</summary>
    public static class Out
    {
        public static readonly List<string> Lines = new();
        public static void Line(string s)
        {
            Lines.Add(s);
            Console.WriteLine(s);
        }
    }

    /// <summary>The game's clock: days elapsed and the minute of the day.</summary>
    public static class Clock
    {
        public static int Day { get; private set; }
        public static float Minutes { get; private set; }
        public static int Minute => (int)Minutes;

        internal static void Set(int day, float minutes) { Day = day; Minutes = minutes; }
        internal static void Advance(float minutes)
        {
            Minutes += minutes;
            while (Minutes >= 1440f) { Minutes -= 1440f; Day++; }
        }
        /// <summary>Sets the time of day, as HHMM (1955 is 7:55 PM).</summary>
        public static void SetTime(int hhmm) { Minutes = Math.Clamp(hhmm / 100 * 60 + hhmm % 100, 0, 1439); }
        internal static void Sleep() { Day++; Minutes = 7 * 60; }
        public static string Text => $"day {Day}, {Minute / 60:00}:{Minute % 60:00}";
    }

    /// <summary>The game's saves: each a folder, holding the clock and the cash the game keeps.</summary>
    public static class Saves
    {
        public static string Name { get; private set; }
        public static string Folder => Path.Combine(Environment.CurrentDirectory, "Saves", Name);
        /// <summary>Raised before the scene goes, after the new one is built, and before writing.</summary>
        public static event Action Unloading, Loaded, Saving;

        public static void Load(string name)
        {
            if (Name != null) Unloading?.Invoke();
            Town.Unload();
            Name = name;
            Directory.CreateDirectory(Folder);
            string file = Path.Combine(Folder, "game.txt");
            string[] kept = File.Exists(file) ? File.ReadAllText(file).Split(' ') : new[] { "1", "540", "1500" };
            Clock.Set(int.Parse(kept[0]), float.Parse(kept[1], CultureInfo.InvariantCulture));
            Town.Build(float.Parse(kept[2], CultureInfo.InvariantCulture));
            Out.Line($"[game] Save \"{name}\" loaded: {Clock.Text}.");
            Loaded?.Invoke();
        }

        public static void Save()
        {
            Saving?.Invoke();
            float cash = NetworkSingleton<MoneyManager>.Instance.cashBalance;
            File.WriteAllText(Path.Combine(Folder, "game.txt"),
                string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", Clock.Day, Clock.Minutes, cash));
            Out.Line($"[game] Saved \"{Name}\".");
        }
    }

    public static class Engine
    {
        public const float FrameTime = 0.1f;
        /// <summary>The loader's hooks into the frame.</summary>
        public static Action Update, Gui;

        public static void Frame()
        {
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            // One game minute per real second.
            Clock.Advance(FrameTime);
            foreach (var npc in NPCManager.NPCRegistry.ToArray())
            {
                if (npc == null) continue;
                npc.Movement.Step(FrameTime);
                npc.Behaviour.CombatBehaviour.Step(FrameTime);
                (npc as PoliceOfficer)?.Step(FrameTime);
            }
            WalkPlayer();
            Update?.Invoke();
            GUI.Frame = new List<GUI.Item>();
            Gui?.Invoke();
            GUI.Last = GUI.Frame;
            Input.Down.Clear();
            Input.Held.Clear();
            UnityEngine.Object.EndOfFrame();
        }

        public static void Wait(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / FrameTime); i < n; i++) Frame();
        }

        /// <summary>Walks the player toward where `goto` sent them, at a jog.</summary>
        private static void WalkPlayer()
        {
            var p = Player.Local;
            if (p == null || p.Goal == null) return;
            Vector3 d = p.Goal.Value - p.transform.position; d.y = 0f;
            float step = 4f * FrameTime;
            if (d.magnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(d);
            if (d.magnitude <= step) { p.transform.position = p.Goal.Value; p.Goal = null; }
            else p.transform.position += d.normalized * step;
        }
    }
}
