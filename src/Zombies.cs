using System.Collections.Generic;
using UnityEngine;

namespace EndOfTheWorld
{
    // The zombie nights. Arc sends each wave at its time; the wave waits in a queue and comes out
    // onto the street a few at a time, up to the cap, around the player's base. Zombies hunt the
    // nearest prey, walk on the base otherwise and bash its walls, and groan.
    internal static class Zombies
    {
        /// <summary>
        /// Zombies sent in a wave that are not on the street yet, each with its kind and wave.
        /// </summary>
        private static readonly Queue<(Kind kind, int wave)> Waiting = new Queue<(Kind, int)>();

        public static int Queued => Waiting.Count;

        public static void Reset() { Waiting.Clear(); }

        public static void SendWave(int wave, int waveCount, int zombieNight, bool final)
        {
            // Six on the first wave of the first night, two more each night and one more each
            // wave, twice that on the final night, times ZombieNumbers. Night 2, wave 3 gives
            // 6 + 2 + 2 = 10; the final night (night 4 after three infection nights), wave 6, gives
            // 2 * (6 + 6 + 5) = 34.
            float n = 6f + 2f * (zombieNight - 1) + (wave - 1);
            if (final) n *= 2f;
            int count = Mathf.Max(1, Mathf.RoundToInt(n * EotwCore.ZombieNumbers));
            for (int i = 0; i < count; i++)
            {
                // Every sixth is a Brute from the third night on and on the final night; every
                // fourth otherwise is a Runner from the second night on.
                Kind k = Kind.Normal;
                if (i % 6 == 5 && (final || zombieNight >= 3)) k = Kind.Brute;
                else if (i % 4 == 3 && (final || zombieNight >= 2)) k = Kind.Runner;
                Waiting.Enqueue((k, wave));
            }
            Sfx.Ui("roar", 0.6f);
            EotwCore.Msg($"Zombies: wave {wave} of {waveCount} (night {zombieNight}{(final ? ", the final night" : "")}): {count} infected coming.");
        }

        // World's 0.25 s tick, host only.
        public static void Update()
        {
            float now = Time.unscaledTime;
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (player == null) return;
            Vector3 me = player.transform.position;
            // They come for the player's place within 150 m, or for the player where there is none.
            var home = Places.HomeNear(me, 150f);
            Vector3 goal = home != null ? Places.Center(home) : me;

            // Two a tick at most, while fewer than the cap are up, 35 to 70 m out from the base.
            for (int i = 0; i < 2 && Waiting.Count > 0 && People.Count(Side.Zombie) < EotwCore.MaxZombies; i++)
            {
                if (!Places.SpawnAround(goal, 35f, 70f, out Vector3 at)) break;
                var (kind, wave) = Waiting.Peek();
                Actor a = People.Spawn(Side.Zombie, kind, at, me);
                // Nobody left to take: the rest wait for the next tick.
                if (a == null) break;
                Waiting.Dequeue();
                a.Wave = wave;
                Setup(a);
            }

            foreach (Actor a in People.List)
                if (a.Side == Side.Zombie && !a.Dormant && a.Up && !StandStill.Holding(a))
                    try { Think(a, now, goal); } catch (System.Exception e) { EotwCore.ErrorOnce("zombie", e); }
        }

        private static void Think(Actor a, float now, Vector3 goal)
        {
            // Runners see prey from 30 m, the rest from 20 m.
            GameObject prey = Nearby.Prey(a.Pos, a.Kind == Kind.Runner ? 30f : 20f, a);
            if (prey != null)
            {
                // New orders only on a change of prey or once fighting stops, at most every 1.5 s.
                if ((a.Target != prey || !People.Fighting(a)) && now >= a.NextOrder)
                {
                    a.NextOrder = now + 1.5f;
                    People.Attack(a, prey, null);
                }
            }
            else
            {
                if (a.Target != null) People.StandDown(a);
                // Moving a metre counts as moving.
                if ((a.Pos - a.LastPos).sqrMagnitude > 1f) { a.LastPos = a.Pos; a.LastMoved = now; }
                Vector3 d = goal - a.Pos; d.y = 0f;
                // Within 6 m of the base's centre it stops where it stands, at the walls.
                bool atBase = d.magnitude < 6f;
                if (atBase && a.HasGoal) { People.Walk(a, a.Pos); a.HasGoal = false; }
                else if (!atBase && now >= a.NextThink)
                {
                    a.NextThink = now + 3f;
                    People.Walk(a, goal);
                }
                // At the base, or stuck for 8 s, it bashes a wall every 2 s; a Brute hits twice.
                if ((atBase || now - a.LastMoved > 8f) && now >= a.NextHit)
                {
                    a.NextHit = now + 2f;
                    FybLink.BashWall(a.Pos, a.Kind == Kind.Brute ? 2 : 1);
                }
            }
            if (now >= a.NextNoise)
            {
                a.NextNoise = now + Random.Range(6f, 14f);
                Sfx.At(a.Pos, "groan" + Random.Range(1, 4), 0.7f, 30f, false, Random.Range(0.85f, 1.1f));
            }
        }

        // Makes an actor already on the zombie side a zombie in the world.
        public static void Setup(Actor a)
        {
            if (a?.Npc == null) return;
            // Bare hands.
            a.Weapon = null;
            try { a.Combat?.ClearWeapon(); } catch { }
            // Runners run at 1.8 times a walk, Brutes lumber at 0.7, the rest shamble at 0.85.
            float speed = a.Kind == Kind.Runner ? 1.8f : a.Kind == Kind.Brute ? 0.7f : 0.85f;
            try { a.Npc.Movement.SpeedController.SetSpeedMultiplier(speed); } catch { }
            try { var cb = a.Combat; if (cb != null) cb.DefaultMovementSpeed = speed * 0.6f; } catch { }
            // Brutes start at 200 health; Release puts the NPC's own maximum back.
            if (a.Kind == Kind.Brute)
                try { a.Npc.Health.MaxHealth = 200f; a.Npc.Health.RestoreHealth(); } catch { }
            // A low groan that follows it until it goes down or is given back.
            People.StopLoop(a);
            a.Loop = Sfx.At(a.Pos, "groan" + Random.Range(1, 4), 0.35f, 18f, true, Random.Range(0.8f, 1.1f), a.Npc.transform);
            a.NextNoise = Time.unscaledTime + Random.Range(3f, 10f);
        }

        // One zombie at a spot.
        public static void Spawn(Kind kind, Vector3 at)
        {
            Actor a = People.Spawn(Side.Zombie, kind, at, Gfx.PlayerPos());
            if (a != null) Setup(a);
        }
    }
}
