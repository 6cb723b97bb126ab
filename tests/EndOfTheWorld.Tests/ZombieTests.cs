/*
 * Covers the zombie nights, the hooks into damage, fleeing, deals and the host mod's crew, and how
 * each side is dressed. Tests start through Play.Start with settings lines or a --dev flag, issue
 * Play.Do commands and read state through People, Zombies and Play.Of. Ending the mod from the app
 * must undo every look it applied.
 */
using System.Linq;
using GameStandIn;
using HoldTheFort;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace EndOfTheWorld.Tests
{
    // Jobs 19 to 21: the zombie nights, the hooks into the game and the host mod, and the looks.
    public class ZombieTests
    {
        /// <summary>
        /// Settings go to Play.Start as config lines; the three sleeps after Begin carry the save
        /// to the day these wave tests run on.
        /// </summary>
        private static void InfectionDay(params string[] settings)
        {
            Play.Start(settings);
            Play.Begin();
            Play.Do("sleep", "sleep", "sleep");
        }

        /// <summary>
        /// First throws if no registered NPC has that first name, so a missing townsperson fails
        /// the test at once.
        /// </summary>
        private static NPC Townsperson(string name) => NPCManager.NPCRegistry.First(n => n.FirstName == name);

        [Fact]
        public void AWaveIsQueuedAtItsTimeAndComesOutUpToTheCapToHunt()
        {
            InfectionDay("MaxZombies = 4", "MaxPeople = 4");
            Play.Do("time 20:55", "wait 2");
            // At 20:55 nothing may be queued yet; the wave has to arrive at its own time.
            Assert.Equal(0, Zombies.Queued);
            string wave = Play.WaitFor(() => Zombies.Queued > 0 || People.Count(Side.Zombie) > 0, 30);
            Assert.Contains("Zombies: wave 1 of 3 (night 1): 6 infected coming.", wave);
            for (int i = 0; i < 10; i++)
            {
                Assert.InRange(People.Count(Side.Zombie), 0, 4);
                // The banner counts zombies out plus those still queued: with the cap of 4, four
                // out and two queued still read 6, matching the announced wave.
                Assert.Contains($"WAVE 1 OF 3   {People.Count(Side.Zombie) + Zombies.Queued} INFECTED", Play.Do("screen"));
                Play.Do("wait 1");
            }
            Assert.True(People.Count(Side.Zombie) > 0);
            Play.WaitFor(() => Play.Of(Side.Zombie).Any(z => z.Target == Player.Local.gameObject), 60);
            var hunter = Play.Of(Side.Zombie).First(z => z.Target == Player.Local.gameObject);
            Assert.True(Vector3.Distance(hunter.Pos, Player.Local.transform.position) < 20f);
            Assert.True(hunter.Npc.Behaviour.CombatBehaviour.Active);
            // Part of the wave must still be waiting, showing the cap held the rest back.
            Assert.True(Zombies.Queued > 0);
            float dawn = Time.unscaledTime;
            Play.Do("sleep", "wait 10");
            // After sleeping, no zombie may have spawned later than the time taken just before, so
            // the queued ones are not released.
            Assert.DoesNotContain(Play.Of(Side.Zombie), z => z.Spawned > dawn);
        }

        [Fact]
        public void ZombiesBashTheBaseGroanAndMostGoAwayAtDawn()
        {
            InfectionDay("MaxPeople = 4");
            Play.Do("goto 60 -60", "time 20:59");
            // With the player near the base at (60, -60), waits until the newest output line
            // reports something down, with 300 as the limit.
            string night = Play.WaitFor(() => Out.Lines.Last().Contains("is down"), 300);
            Assert.Contains("[sound] bash", night);
            Assert.Contains("[sound] groan", night);
            Assert.Contains("[HoldTheFort] Your wall at", night);
            Assert.Contains(Play.Of(Side.Zombie), z => z.Loop != null && z.Loop.isPlaying);
            Play.Do("sleep", "wait 1");
            // At most two zombies may still be more than 25 units from the player after the night
            // ends.
            Assert.InRange(Play.Of(Side.Zombie).Count(z => Vector3.Distance(z.Pos, Player.Local.transform.position) > 25f), 0, 2);
            Assert.All(People.List.Where(a => a.Dormant), a => Assert.Null(a.Loop));
        }

        [Fact]
        public void TheHooksTouchDamageResponsesContractsPaymentsAndTheCrew()
        {
            // NoKillMode makes a 500-point hit leave Pete knocked out at health 0 rather than
            // dead.
            Play.Start(new[] { "NoKillMode = true" }, "--dev");
            Play.Begin();
            Assert.Contains("[game] Ben runs from you.", Play.Do("hit Ben"));
            Assert.Contains("[game] You hit Pete: health 0, knocked out.", Play.Do("hit Pete 500"));
            Assert.False(Townsperson("Pete").Health.IsDead);
            string deal = Play.Do("deal Anna");
            Assert.Contains("[game] Anna pays $100 and a bonus of $25.", deal);
            Assert.Contains("[notice] Desperate times: Your customer paid $25 over the price.", deal);

            // With --dev, Alpha8 with shift must bring exactly one brute and one rioter into play,
            // as the Single calls require.
            Play.Do("key Alpha8 shift");
            var brute = Play.Of(Side.Zombie).Single(a => a.Kind == Kind.Brute);
            Play.Do($"hit {brute.Name} 20");
            Assert.Equal(189f, brute.Npc.Health.Health);
            var rioter = Play.Of(Side.Rioter).Single();
            Assert.DoesNotContain("runs from you", Play.Do($"hit {rioter.Name}"));
            Assert.Contains($"[game] {rioter.Name} has no deal for you.", Play.Do($"deal {rioter.Name}"));
            Zombies.Spawn(Kind.Runner, Player.Local.transform.position + new Vector3(0f, 0f, 6f));
            var runner = Play.Of(Side.Zombie).Single(a => a.Kind == Kind.Runner);
            float health = runner.Npc.Health.Health;
            Play.Do($"hit {runner.Name} 20");
            // A 20-point hit costs the runner 24 health, a fifth more than the nominal damage.
            Assert.Equal(health - 24f, runner.Npc.Health.Health);
            Play.Do("wait 4");
            Assert.Contains($"[HoldTheFort] Your crew at Your place engages {runner.Npc.gameObject.name}.", Play.Since);
        }

        [Fact]
        public void EachSideWearsItsLookUntilGivenBack()
        {
            Play.Start(null, "--dev");
            Play.Begin();
            Play.Do("key Alpha8 shift");
            // The list is copied before the mod is ended, so the same actors can be checked after
            // their looks are given back.
            var line = People.List.ToList();
            var brute = line.Single(a => a.Kind == Kind.Brute);
            var zombie = line.Single(a => a.Side == Side.Zombie && a.Kind == Kind.Normal);
            string look = Play.Do("look");
            Assert.Contains($"{brute.Name} (townsperson)", look);
            Assert.Equal(1.14f, brute.Npc.Scale, 2);
            Assert.Contains(brute.Npc.transform.GetComponentsInChildren<Transform>(), t => t.name == "Rags");
            Assert.Contains(zombie.Npc.transform.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("GoreChest"));
            // A zombie's applied skin must differ from its recorded Skin until the end restores
            // it.
            Assert.NotEqual(zombie.Skin, zombie.Npc.Avatar.Appearance._appliedSkinColor);
            Assert.Contains(line.Single(a => a.Kind == Kind.Leader).Npc.transform.GetComponentsInChildren<Transform>(), t => t.name == "MaskLeader");
            Assert.Contains(line.Single(a => a.Side == Side.Survivor).Npc.transform.GetComponentsInChildren<Transform>(), t => t.name == "EOTW_Armband");
            Assert.Contains(GameObject.Live, g => g.name == "eotw_gear" && !g.activeInHierarchy);

            Play.Do("tap End Of The World", "click End it now", "click Yes, end it", "wait 1");
            foreach (var a in line)
            {
                Assert.DoesNotContain(a.Npc.transform.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("EOTW_") || t.name.StartsWith("Mask") || t.name.StartsWith("Gore") || t.name == "Rags");
                Assert.Equal(1f, a.Npc.Scale);
                Assert.Equal(a.Skin, a.Npc.Avatar.Appearance._appliedSkinColor);
            }
        }
    }
}
