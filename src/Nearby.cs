/*
 * Keeps throttled lists of visible outdoor NPCs and police officers within 80 m of a point and
 * answers targeting questions from them. Prey and Enemy read these lists as they stood at the last
 * Refresh, not the live registry. Both scan players first, then actors or NPCs, keeping the
 * closest one under a squared-distance bound that starts at range squared and shrinks with each
 * closer hit. Enemies decides whether two actors are hostile, and Sees makes a single raycast
 * line-of-sight check.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;

namespace EndOfTheWorld
{
    // Who is around, refreshed on a throttle instead of on every question.
    internal static class Nearby
    {
        public const float Range = 80f;
        public static readonly List<NPC> Npcs = new List<NPC>();
        public static readonly List<PoliceOfficer> Cops = new List<PoliceOfficer>();
        /// <summary>
        /// Starting at -10 means the first Refresh is never throttled.
        /// </summary>
        private static float _at = -10f;

        public static void Refresh(Vector3 centre, bool force = false)
        {
            // At most one rebuild per 0.8 s of unscaled time unless forced.
            if (!force && Time.unscaledTime - _at < 0.8f) return;
            _at = Time.unscaledTime;
            // Both lists are emptied before the registry walk, so an exception partway leaves them
            // holding only what was gathered so far.
            Npcs.Clear();
            Cops.Clear();
            try
            {
                var reg = NPCManager.NPCRegistry;
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    var n = reg[i];
                    if (n == null) continue;
                    try
                    {
                        // Compared squared: 80 m becomes 6400.
                        if ((n.transform.position - centre).sqrMagnitude > Range * Range) continue;
                        if (n.isInBuilding) continue;
                        if (!n.isVisible) continue;
                        Npcs.Add(n);
                        // Officers stay in Npcs as well as being added to Cops.
                        var o = n.TryCast<PoliceOfficer>();
                        if (o != null) Cops.Add(o);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static bool Alive(NPC n)
        {
            // Any exception counts as not alive, so broken entries drop out of targeting.
            try { return n != null && n.Health != null && !n.Health.IsDead && !n.Health.IsKnockedOut && n.IsConscious; }
            catch { return false; }
        }
        public static bool Alive(Player p)
        {
            try { return p != null && p.Health != null && p.Health.IsAlive && !p.IsArrested && !p.IsUnconscious; }
            catch { return false; }
        }

        // Nearest living prey within range: any player, or a nearby NPC that is not a zombie or a dormant
        // actor. Townsfolk who are no actor count only within 10 m. The engine lists are indexed, not
        // enumerated.
        public static GameObject Prey(Vector3 from, float range, Actor me)
        {
            GameObject best = null;
            // The bound starts at range squared, e.g. range 30 gives 900, and tightens with each
            // closer find.
            float bd = range * range;
            try
            {
                var pl = Player.PlayerList;
                for (int i = 0; pl != null && i < pl.Count; i++)
                {
                    var p = pl[i];
                    if (!Alive(p)) continue;
                    float d = (p.transform.position - from).sqrMagnitude;
                    if (d < bd) { bd = d; best = p.gameObject; }
                }
            }
            catch { }
            foreach (var n in Npcs)
            {
                if (n == null || !Alive(n)) continue;
                var a = People.Get(n);
                if (a != null && (a.Side == Side.Zombie || a.Dormant)) continue;
                float d;
                try { d = (n.transform.position - from).sqrMagnitude; } catch { continue; }
                // For non-actors the bound is capped at 100: with range 30, a townsperson at 12 m
                // (144) is skipped while an actor at the same distance is taken.
                float cap = a != null ? bd : Mathf.Min(bd, 100f);
                if (d < cap) { bd = d; best = n.gameObject; }
            }
            return best;
        }

        // Nearest enemy to a Rioter's side
        public static GameObject Enemy(Actor me, float range, bool includePlayer)
        {
            Vector3 p = me.Pos;
            GameObject best = null;
            float bd = range * range;
            if (includePlayer)
            {
                try
                {
                    var pl = Player.PlayerList;
                    for (int i = 0; pl != null && i < pl.Count; i++)
                    {
                        var x = pl[i];
                        if (!Alive(x)) continue;
                        float d = (x.transform.position - p).sqrMagnitude;
                        if (d < bd) { bd = d; best = x.gameObject; }
                    }
                }
                catch { }
            }
            foreach (var a in People.List)
            {
                // Skips the caller itself and actors that are dormant or not Up.
                if (a == me || a.Dormant || !a.Up) continue;
                if (!Enemies(me, a)) continue;
                float d = (a.Pos - p).sqrMagnitude;
                if (d < bd) { bd = d; best = a.Npc.gameObject; }
            }
            // Only killers and rioters treat police as enemies, and cops are held to the same
            // shrinking bound.
            if (me.Side == Side.Killer || me.Side == Side.Rioter)
                foreach (var c in Cops)
                {
                    if (c == null || !Alive(c)) continue;
                    float d;
                    try { d = (c.transform.position - p).sqrMagnitude; } catch { continue; }
                    if (d < bd) { bd = d; best = c.gameObject; }
                }
            return best;
        }

        public static bool Enemies(Actor a, Actor b)
        {
            // The same side is friendly, except that rioters fight rioters from another group.
            if (a.Side == b.Side) return a.Side == Side.Rioter && a.Group != b.Group;
            // Zombies are hostile to every other side.
            if (a.Side == Side.Zombie || b.Side == Side.Zombie) return true;
            bool ga = a.Side == Side.Survivor || a.Side == Side.Ally;
            bool gb = b.Side == Side.Survivor || b.Side == Side.Ally;
            // Survivors and allies are on one team; every other mixed pair is hostile, e.g. Killer
            // against Rioter.
            if (ga && gb) return false;
            return true;
        }

        // Is the line from someone's head to their target's head even remotely open? A wall in between is
        // a graze at best, so nobody pulls a trigger they cannot possibly hit.
        public static bool Sees(Vector3 eyesFrom, Vector3 to, Transform ignoreRoot = null)
        {
            try
            {
                // Only the source gets the 1.6 m eye lift; the target point is used as given.
                Vector3 from = eyesFrom + Vector3.up * 1.6f;
                Vector3 d = to - from;
                float dist = d.magnitude;
                // Within half a metre counts as visible without a cast.
                if (dist < 0.5f) return true;
                d /= dist;
                // The ray starts 0.6 m out and stops 0.2 m short of the target, so colliders
                // within those margins at either end are never hit; trigger colliders are ignored.
                if (!Physics.Raycast(from + d * 0.6f, d, out var hit, dist - 0.8f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                    return true;
                // A hit on anything whose root is ignoreRoot still counts as clear.
                return ignoreRoot != null && hit.collider != null && hit.collider.transform.root == ignoreRoot;
            }
            catch { return false; }
        }
    }
}
