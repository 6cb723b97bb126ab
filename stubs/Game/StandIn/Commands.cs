// The commands a player types, one a line; each part registers its own (the game here, the
// host mod and the loader theirs). The same interpreter serves standard input and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;

namespace GameStandIn
{
    public static class Commands
    {
        private static readonly SortedDictionary<string, (string help, Action<string[]> run)> All = new();

        public static void Register(string name, string help, Action<string[]> run) { All[name] = (help, run); }

        /// <summary>Runs one line; false once the player quits.</summary>
        public static bool Run(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return true;
            if (w[0] == "quit") return false;
            if (!All.TryGetValue(w[0].ToLowerInvariant(), out var c))
            {
                Out.Line("Commands: " + string.Join(", ", All.Select(k => k.Key + (k.Value.help.Length > 0 ? " " + k.Value.help : ""))) + ", quit");
                return true;
            }
            try { c.run(w.Skip(1).ToArray()); }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException) { Out.Line($"Usage: {w[0]} {c.help}"); }
            return true;
        }

        static Commands()
        {
            Register("wait", "SECONDS", a => Engine.Wait(F(a[0])));
            Register("time", "HH:MM", a =>
            {
                string[] hm = a[0].Split(':');
                Clock.SetTime(int.Parse(hm[0]) * 100 + int.Parse(hm[1]));
                // Frames run only when a command calls Engine.Frame. In Unity, the player loop
                // runs frames by itself, whether or not anything is typed.
                Engine.Frame();
                Out.Line("[game] It is " + Clock.Text + ".");
            });
            Register("sleep", "", a =>
            {
                Clock.Sleep();
                // Sleep heals.
                Player.Local.Health.CurrentHealth = 100f;
                Engine.Frame();
                Out.Line("[game] You sleep. It is " + Clock.Text + ".");
            });
            Register("goto", "X Z", a =>
            {
                Player.Local.Goal = new Vector3(F(a[0]), 0f, F(a[1]));
                for (int i = 0; i < 3000 && Player.Local.Goal != null; i++) Engine.Frame();
                Out.Line($"[game] You are at {Player.Local.transform.position}.");
            });
            Register("look", "", a => Look.Print());
            Register("screen", "", a => Screen());
            Register("click", "LABEL", a =>
            {
                // Unity's GUI has no Click member, and its GUI.Button returns true on a real mouse
                // click. Here a button reports a press only on a frame when its label, with spaces
                // collapsed and case ignored, matches this text. A match clears the text, so a
                // value left over after the frame means no button matched.
                GUI.Click = string.Join(" ", a);
                Engine.Frame();
                if (GUI.Click != null) Out.Line($"No button \"{GUI.Click}\" on screen.");
                GUI.Click = null;
                // A second frame, so the screen shows what the click did.
                Engine.Frame();
            });
            Register("key", "KEY [shift]", a =>
            {
                var k = Enum.Parse<KeyCode>(a[0], true);
                // Unity's Input reads the keyboard. Here Down and Held are plain sets filled by
                // hand and emptied at the end of every frame, so the key counts as pressed only on
                // the first of the two frames, and shift is held only when asked for.
                Input.Down.Add(k);
                Input.Held.Add(k);
                if (a.Length > 1 && a[1] == "shift") Input.Held.Add(KeyCode.LeftShift);
                Engine.Frame();
                // A second frame, so the screen shows what the key did.
                Engine.Frame();
            });
            Register("hit", "NAME [DAMAGE]", a =>
            {
                var n = Find(a[0]);
                if (n == null) return;
                n.Health.TakeDamage(a.Length > 1 ? F(a[1]) : 20f, true);
                n.Health.NotifyAttackedByPlayer(Player.Local);
                Out.Line($"[game] You hit {n.FirstName}: health {n.Health.Health:0}{(n.Health.IsDead ? ", dead" : n.Health.IsKnockedOut ? ", knocked out" : "")}.");
                Engine.Frame();
            });
            Register("deal", "NAME", a =>
            {
                var n = Find(a[0]);
                var cu = n?.GetComponent<Customer>();
                if (n == null) return;
                var info = cu?.TryGenerateContract();
                if (info == null) { Out.Line($"[game] {n.FirstName} has no deal for you."); return; }
                new Contract { Payment = info.Payment, Buyer = n.FirstName }.SubmitPayment(0f);
                Engine.Frame();
            });
            Register("inventory", "", a =>
            {
                var items = PlayerSingleton<PlayerInventory>.Instance.Slots.Where(s => s.ItemInstance != null).Select(s => s.ItemInstance.ToString());
                Out.Line($"Cash ${NetworkSingleton<MoneyManager>.Instance.cashBalance:N0}. Items: {string.Join(", ", items)}.");
            });
            Register("save", "", a => Saves.Save());
            Register("load", "", a => { Saves.Load(Saves.Name); Engine.Frame(); });
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static NPC Find(string name)
        {
            var n = NPCManager.NPCRegistry.FirstOrDefault(x => x != null && (string.Equals(x.FirstName, name, StringComparison.OrdinalIgnoreCase) || x.ID == name));
            if (n == null) Out.Line($"Nobody called {name} here.");
            return n;
        }

        // What the last frame drew, top to bottom: texts, and buttons as [label].
        private static void Screen()
        {
            var sb = new StringBuilder();
            string last = null;
            foreach (var i in GUI.Last.Where(i => i.Alpha > 0.02f && !string.IsNullOrEmpty(i.Text)).OrderBy(i => i.R.y).ThenBy(i => i.R.x))
            {
                string s = i.Button ? $"[{i.Text}]{(i.Enabled ? "" : " (greyed)")}" : i.Text;
                if (s == last) continue;
                sb.AppendLine("  " + s);
                last = s;
            }
            Out.Line(sb.Length == 0 ? "The screen shows nothing of note." : "On screen:\n" + sb.ToString().TrimEnd());
        }
    }
}
