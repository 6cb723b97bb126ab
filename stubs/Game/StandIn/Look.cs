// `look`: what a player standing there would see and hear. People near the player with their
// role, health, fight, weapon, skin, build and what they wear or carry; the mod's own objects
// (named EOTW_) with their light, sound or picture weight; the street lamps that are off.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using UnityEngine.Rendering;

namespace GameStandIn
{
    internal static class Look
    {
        private const float Range = 100f;
        private static readonly HashSet<string> Bones = new() { "Avatar", "Hips", "Spine1", "Spine2", "Head", "LeftShoulder", "LeftUpperArm", "LeftForearm", "Schedule", "Responses" };

        public static void Print()
        {
            var me = Player.Local;
            Vector3 at = me.transform.position;
            Out.Line($"You: at {at}, health {me.Health.CurrentHealth:0}, cash ${NetworkSingleton<MoneyManager>.Instance.cashBalance:N0}, " +
                     $"pursuit {me.CrimeData.CurrentPursuitLevel}, {Clock.Text}.");
            foreach (var n in NPCManager.NPCRegistry.Where(n => n != null && Vector3.Distance(n.transform.position, at) < Range)
                         .OrderBy(n => Vector3.Distance(n.transform.position, at)))
                Out.Line("  " + Describe(n));
            foreach (var g in GameObject.Live.Where(Shown).OrderBy(g => g.name))
                Out.Line("  " + g.name + State(g));
            // GameObject.Live is this stub's own list of existing objects. Unity's GameObject has
            // no such member, and a Unity scene is searched with Find or FindObjectsOfType
            // instead.
            int puffs = GameObject.Live.Count(g => g.name == "EOTW_Puff" && g.activeInHierarchy);
            if (puffs > 0) Out.Line($"  smoke and flame: {puffs} puffs");
            var lamps = Object.FindObjectsOfType<Light>(true).Where(l => l.name == "StreetLamp").ToList();
            Out.Line($"  street lamps off: {lamps.Count(l => !l.enabled)} of {lamps.Count}");
        }

        private static string Describe(NPC n)
        {
            var h = n.Health;
            string role = n is PoliceOfficer ? "police" : n.GetType() == typeof(NPC) ? "townsperson" : n.GetType().Name.ToLowerInvariant();
            var s = $"{n.FirstName} ({role}) at {n.transform.position}, health {h.Health:0}/{h.MaxHealth:0}";
            if (h.IsDead) s += ", dead"; else if (h.IsKnockedOut) s += ", knocked out";
            var cb = n.Behaviour.CombatBehaviour;
            if (cb.Active && cb.Target != null) s += ", fighting " + Name(cb.Target.gameObject);
            var av = n.Avatar;
            if (av.CurrentEquippable != null) s += ", holding " + av.CurrentEquippable;
            s += $", skin {av.Appearance._appliedSkinColor}";
            if (Mathf.Abs(n.Scale - 1f) > 0.01f) s += $", size {n.Scale:0.00}";
            var worn = new List<string>();
            Worn(n.transform, worn);
            if (worn.Count > 0) s += ", wearing " + string.Join(", ", worn);
            var inv = n.Inventory;
            if (inv.Items.Count > 0 || inv.Cash > 0) s += ", carrying " + string.Join(", ", inv.Items.Select(i => i.ToString()).Append(inv.Cash > 0 ? $"${inv.Cash:N0}" : null).Where(x => x != null));
            if (n.isInBuilding) s += ", indoors";
            else if (!n.isVisible) s += ", out of sight";
            return s;
        }

        // What hangs off a person that is not their own body: gear, and sounds that follow them.
        private static void Worn(Transform t, List<string> into)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (Bones.Contains(c.name)) { Worn(c, into); continue; }
                var src = c.GetComponent<AudioSource>();
                into.Add(src != null ? $"{c.name} ({(src.isPlaying ? "playing" : "silent")})" : c.name);
            }
        }

        private static string Name(GameObject g) => g.GetComponent<Player>() != null ? "you" : g.name;

        // The mod's own objects that stand on their own, or in its world root; not its pooled puffs
        // or hidden templates.
        private static bool Shown(GameObject g)
        {
            if (!g.name.StartsWith("EOTW_") || g.name == "EOTW_Puff" || !g.activeInHierarchy) return false;
            var p = g.transform.parent;
            if (p != null && p.name != "EOTW_World") return false;
            return g.GetComponent<Volume>() != null || g.GetComponent<AudioSource>() != null || g.GetComponent<Light>() != null
                || Vector3.Distance(g.transform.position, Player.Local.transform.position) < 2 * Range;
        }

        private static string State(GameObject g)
        {
            string s = g.GetComponent<Volume>() is Volume v ? $": picture weight {(v.enabled ? v.weight : 0f):0.00}" : $" at {g.transform.position}";
            if (g.GetComponent<Light>() is Light l) s += $", light {(l.enabled ? $"on ({l.intensity:0.0})" : "off")}";
            if (g.GetComponent<AudioSource>() is AudioSource a && a.clip != null) s += $", sound {a.clip.name.Replace("EOTW_", "")} {(a.isPlaying ? "playing" : "silent")}";
            return s;
        }
    }
}
