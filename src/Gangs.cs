/*
 * Spawns and steers two kinds of hostile groups around the local player: rioter crowds tied to a
 * shop and killer squads that roam toward the player. Update drives everything off unscaled time:
 * every 8 seconds it prunes stale groups and, if the population cap leaves room, spawns at most
 * one new group sized by the current Arc stage; every half second it gives each member an order
 * through Think and lets rioter groups cause damage through Mischief. Groups live in Mobs, and
 * each member's Group field holds its mob's Id so Provoked can reach a whole crowd from one actor.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Property;

namespace EndOfTheWorld
{
    // Rioters and organised killers. Rioters swarm the shops and break things. Killers come in
    // groups, sometimes with a leader, and hunt the player.
    internal static class Gangs
    {
        /// <summary>
        /// A tracked group: Site is the point members return to, Until the unscaled time after
        /// which Prune disbands it, and NextMischief when Mischief may next fire.
        /// </summary>
        private class Mob
        {
            public int Id;
            public Side Side;
            public Vector3 Site;
            public string SiteName;
            public float Until;
            public float NextMischief;
            public readonly List<Actor> Members = new List<Actor>();
        }

        private static readonly List<Mob> Mobs = new List<Mob>();
        /// <summary>
        /// Ids start at 1 and keep rising across Reset.
        /// </summary>
        private static int _nextId = 1;
        private static float _nextCheck, _nextThink;

        private const string Pipe = "Avatar/Equippables/Pipe";
        private const string Hammer = "Avatar/Equippables/Hammer";
        private const string Knife = "Avatar/Equippables/Knife";
        private const string Bottle = "Avatar/Equippables/BrokenBottle";
        private const string Baton = "Avatar/Equippables/Baton";
        private const string Pistol = "Avatar/Equippables/M1911";
        private const string Revolver = "Avatar/Equippables/Revolver";
        private const string Shotgun = "Avatar/Equippables/PumpShotgun";

        // The mischief weapon pool: anything that reads as "what people fight with when they
        // break into each other's shops".
        private static readonly string[] Melee = new[] { Pipe, Hammer, Knife, Bottle, Baton, Pipe };
        /// <summary>
        /// Duplicates raise an entry's odds, as Pipe does in Melee. Gun picks elsewhere use
        /// Random.Range(0, 2), whose integer upper bound is exclusive, so they only take index 0 or
        /// 1: pistol or revolver.
        /// </summary>
        private static readonly string[] Guns = new[] { Pistol, Revolver, Pistol, Shotgun };

        /// <summary>
        /// Clears tracking and makes both timers fire on the next Update; members are not put away
        /// here.
        /// </summary>
        public static void Reset()
        {
            Mobs.Clear();
            _nextCheck = 0f;
            _nextThink = 0f;
        }

        public static int Rioters => People.Live(Side.Rioter);
        public static int Killers => People.Live(Side.Killer);

        public static void Update()
        {
            float now = Time.unscaledTime;
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (player == null) return;
            Vector3 me = player.transform.position;

            Stage stage = Arc.Now;

            if (now >= _nextCheck)
            {
                _nextCheck = now + 8f;
                Prune(me);

                // Rioters, killers and survivors all count against the shared cap, so room can be
                // zero or negative, and then nothing spawns.
                int live = People.Live(Side.Rioter) + People.Live(Side.Killer) + People.Live(Side.Survivor);
                int cap = EotwCore.MaxPeople;
                int room = cap - live;

                // Example: in Riots at 40% progress with RiotNumbers 1, the target is 4 + 5 × 0.4
                // = 6 rioters; outside the listed stages it stays 0.
                int wantRioters = 0;
                if (stage == Stage.Riots)
                    wantRioters = Mathf.RoundToInt((4f + 5f * Arc.StageProgress) * EotwCore.RiotNumbers);
                else if (stage == Stage.Infection && !Arc.IsNight)
                    wantRioters = Mathf.RoundToInt(3f * EotwCore.RiotNumbers);
                else if (stage == Stage.Storm && Arc.StageProgress > 0.6f)
                    wantRioters = Mathf.RoundToInt(2f * EotwCore.RiotNumbers); // the still-uncounted slip out to loot for a bit
                int wantKillers = 0;
                if (stage == Stage.Riots)
                    wantKillers = Arc.IsNight ? 3 : 0;
                else if (stage == Stage.Infection || stage == Stage.Final)
                    wantKillers = 3;
                // Killer target is 3 at night in Riots and 3 through Infection and Final, then
                // scaled; RiotNumbers 0.5 gives RoundToInt(1.5) = 2.
                wantKillers = Mathf.RoundToInt(wantKillers * EotwCore.RiotNumbers);

                // A group spawns only when a full trio fits under both cap and target: with 6
                // wanted and 2 live rioters, 2 + 3 ≤ 6 spawns; with 4 live it waits. Rioters take
                // priority, so at most one group appears per check, and killer groups outside
                // Riots get a leader.
                if (room >= 3 && Rioters + 3 <= wantRioters) SpawnRiot(me);
                else if (room >= 3 && Killers + 3 <= wantKillers) SpawnKillers(me, stage != Stage.Riots);
            }

            if (now >= _nextThink)
            {
                _nextThink = now + 0.5f;
                // Members whose Side no longer matches their mob are skipped, and a failure in one
                // actor's Think is logged once without stopping the others.
                foreach (Mob m in Mobs)
                    foreach (Actor a in m.Members)
                        if (!a.Dormant && a.Up && a.Side == m.Side)
                            try { Think(m, a, now, me); } catch (System.Exception e) { EotwCore.ErrorOnce("gang", e); }
                foreach (Mob m in Mobs)
                    if (m.Side == Side.Rioter && now >= m.NextMischief) Mischief(m, now, me);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt doesn't shift unvisited entries. A group is dropped when
        /// empty, when no member is within 140 of the player, or when its time runs out; members
        /// over 50 away or down are put away, while closer standing ones stay in the world
        /// untracked.
        /// </summary>
        private static void Prune(Vector3 me)
        {
            for (int i = Mobs.Count - 1; i >= 0; i--)
            {
                Mob m = Mobs[i];
                m.Members.RemoveAll(a => a.Dormant || a.Side != m.Side);
                bool tooFar = true;
                foreach (Actor a in m.Members)
                    if (Vector3.Distance(a.Pos, me) < 140f) { tooFar = false; break; }
                if (m.Members.Count == 0 || tooFar || Time.unscaledTime > m.Until)
                {
                    foreach (Actor a in m.Members)
                        if (Vector3.Distance(a.Pos, me) > 50f || !a.Up) People.PutAway(a);
                    Mobs.RemoveAt(i);
                }
            }
        }

        // ---- rioters ----

        private static void SpawnRiot(Vector3 me)
        {
            // Prefer a shop the player could plausibly see being hit later; fall back to any.
            var places = Places.Around(me, 30f, 110f, true);
            // The first search passes true, the fallback null, widening the choice when the first
            // finds nothing.
            if (places.Count == 0) places = Places.Around(me, 30f, 110f, null);
            if (places.Count == 0) return;
            Places.Building b = places[Random.Range(0, places.Count)];

            // Members gather 2 units out from the door, and the riot lasts up to 600 seconds.
            var mob = new Mob
            {
                Id = _nextId++, Side = Side.Rioter,
                Site = b.Door + b.Out * 2f, SiteName = b.Name,
                Until = Time.unscaledTime + 600f
            };

            // Integer Random.Range excludes its upper bound, so 3 to 5 rioters. A failed spawn
            // position skips that member, while a failed People.Spawn ends the loop.
            int count = Random.Range(3, 6);
            for (int i = 0; i < count; i++)
            {
                if (!Places.SpawnAround(mob.Site, 6f, 22f, out Vector3 at)) continue;
                Actor a = People.Spawn(Side.Rioter, Kind.Normal, at, me);
                if (a == null) break;
                a.Group = mob.Id;
                // 22% carry a gun, the rest a melee weapon.
                a.Weapon = Random.value < 0.22f ? Guns[Random.Range(0, 2)] : Melee[Random.Range(0, Melee.Length)];
                Arm(a);
                mob.Members.Add(a);
            }
            // A group with no members is never registered, so Prune never sees it.
            if (mob.Members.Count == 0) return;

            Mobs.Add(mob);
            // The barricade goes 6 units further out than the site, facing away from the door.
            Props.Barricade(mob.Site + b.Out * 6f, Quaternion.LookRotation(b.Out));
            EotwCore.Msg($"Riot: {mob.Members.Count} rioters at {b.Name}.");
            Radio.Maybe("Reports of looting at " + Pretty(b.Name) + ". Stay away from the area.");
        }

        // ---- killers ----

        private static void SpawnKillers(Vector3 me, bool leader)
        {
            // Killers appear 60 to 95 units from the player, each within 2 units of that one
            // point.
            if (!Places.SpawnAround(me, 60f, 95f, out Vector3 at)) return;

            var mob = new Mob
            {
                Id = _nextId++, Side = Side.Killer, Site = at, SiteName = "the streets",
                Until = Time.unscaledTime + 900f
            };
            int count = 3;
            for (int i = 0; i < count; i++)
            {
                Actor a = People.Spawn(Side.Killer, i == 0 && leader ? Kind.Leader : Kind.Normal,
                    at + new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f)), me);
                if (a == null) break;
                a.Group = mob.Id;
                // The leader always gets the shotgun; others get a pistol or revolver 65% of the
                // time, else a knife.
                a.Weapon = a.Kind == Kind.Leader ? Shotgun : (Random.value < 0.65f ? Guns[Random.Range(0, 2)] : Knife);
                Arm(a);
                if (a.Kind == Kind.Leader)
                {
                    // If raising and refilling the leader's health throws, the leader keeps its
                    // existing health.
                    try { a.Npc.Health.MaxHealth = 260f; a.Npc.Health.RestoreHealth(); } catch { }
                    Loot.Stash(a, true);
                }
                else
                {
                    Loot.Stash(a, false);
                }
                mob.Members.Add(a);
            }
            if (mob.Members.Count == 0) return;
            Mobs.Add(mob);
            // One of their first acts: lighting the nearest car to draw people out.
            Fires.StartNearestCar(at, 30f);
            EotwCore.Msg($"Killers: a group of {mob.Members.Count}{(leader ? " with a leader" : "")} is hunting near you.");
        }

        private static void Arm(Actor a)
        {
            try
            {
                CombatBehaviour cb = a.Combat;
                if (cb == null) return;
                cb.SetWeapon(a.Weapon);
                // Killers get a default combat movement speed of 0.75, rioters 0.6.
                cb.DefaultMovementSpeed = a.Side == Side.Killer ? 0.75f : 0.6f;
            }
            catch { }
        }

        private static void Think(Mob m, Actor a, float now, Vector3 me)
        {
            if (StandStill.Holding(a)) return;
            bool killer = a.Side == Side.Killer;
            // Killers hunt the player wherever they are; rioters stick to their neighbourhood and
            // come after the player when they've joined in or the player barges into their shop.
            float sight = killer ? 32f : 18f;
            // Rioters engage with hunt set only once the player has provoked their group or come
            // within 9 units; killers always pass it to Nearby.Enemy.
            bool hunt = killer || a.AttackedByPlayer || Vector3.Distance(a.Pos, me) < 9f;

            GameObject enemy = Nearby.Enemy(a, sight, hunt);
            if (enemy != null)
            {
                // An attack order is reissued only when the target changed or the actor stopped
                // fighting, and at most every 1.5 seconds, so the same enemy isn't re-ordered
                // every half-second tick. Tune follows Attack so it adjusts whatever weapon is
                // equipped by then.
                if (a.Target != enemy || !People.Fighting(a))
                {
                    if (now >= a.NextOrder)
                    {
                        a.NextOrder = now + 1.5f;
                        People.Attack(a, enemy, a.Weapon);
                        Tune(a);
                        People.Say(a, killer ? Lines.Pick(Lines.Killer) : Lines.Pick(Lines.Rioter), 4f);
                    }
                }
                return;
            }
            // With no enemy in sight, a leftover target is dropped before idling.
            if (a.Target != null) People.StandDown(a);

            if (now < a.NextThink) return;
            // Idle moves happen every 4 to 8 seconds, on a timer separate from attack orders.
            a.NextThink = now + Random.Range(4f, 8f);

            if (killer)
            {
                // Roam towards the player if they're close, otherwise keep to the area.
                Vector3 goal = Vector3.Distance(a.Pos, me) < 120f ? me : m.Site;
                // The ±6 jitter keeps a squad from stacking on one point.
                goal += new Vector3(Random.Range(-6f, 6f), 0f, Random.Range(-6f, 6f));
                People.Walk(a, goal);
            }
            else
            {
                People.Walk(a, m.Site + new Vector3(Random.Range(-5f, 5f), 0f, Random.Range(-5f, 5f)));
                if (Random.value < 0.25f) People.Say(a, Lines.Pick(Lines.Rioter), 4f);
            }
        }

        // Gang guns are too accurate and too hard-hitting at range: cap their hit chance,
        // soften heavy damage, and let them shoot while moving.
        private static void Tune(Actor a)
        {
            try
            {
                // TryCast yields null for non-ranged equippables, so only guns are changed.
                var aw = a.Npc.Avatar?.CurrentEquippable?.TryCast<Il2CppScheduleOne.AvatarFramework.Equipping.AvatarRangedWeapon>();
                if (aw == null) return;
                aw.HitChance_MinRange = Mathf.Min(aw.HitChance_MinRange, 0.55f);
                aw.HitChance_MaxRange = Mathf.Min(aw.HitChance_MaxRange, 0.22f);
                // A 50-damage gun drops to 30; a 30-damage gun keeps 30.
                if (aw.Damage > 30f) aw.Damage *= 0.6f;
                aw.CanShootWhileMoving = true;
                aw.RepositionAfterHit = true;
            }
            catch { }
        }

        // Every so often a rioter crew near the player does some damage: breaking glass,
        // setting a car alight, or starting a fire.
        private static void Mischief(Mob m, float now, Vector3 me)
        {
            // Rescheduled first so the early returns below still wait 14 to 30 seconds before the
            // next try.
            m.NextMischief = now + Random.Range(14f, 30f);
            if (Vector3.Distance(m.Site, me) > 120f) return;
            int live = 0;
            foreach (Actor a in m.Members) if (a.Up && !a.Dormant) live++;
            if (live == 0) return;

            // Odds: 45% breaking glass, 25% a car fire, 15% a ground fire, and the remaining 15%
            // nothing.
            float r = Random.value;
            if (r < 0.45f)
            {
                Sfx.At(m.Site, "glass", 0.9f, 55f, false, Random.Range(0.85f, 1.15f));
            }
            else if (r < 0.7f)
            {
                Fires.StartNearestCar(m.Site, 25f);
            }
            else if (r < 0.85f)
            {
                Fires.Start(m.Site + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f)), 90f, 1.4f);
            }
        }

        public static string Pretty(string s)
        {
            // Null or empty names read as "the shops" in radio messages.
            return !string.IsNullOrEmpty(s) ? s.Trim() : "the shops";
        }

        /// <summary>
        /// Matches groups by the actor's Group id; an id belonging to no tracked group changes
        /// nothing. Setting AttackedByPlayer makes every member hunt in Think.
        /// </summary>
        public static void Provoked(Actor a)
        {
            // Fighting back at a rioter turns the whole crowd, not just that one.
            foreach (Mob m in Mobs)
                if (m.Id == a.Group)
                    foreach (Actor x in m.Members) x.AttackedByPlayer = true;
        }
    }
}
