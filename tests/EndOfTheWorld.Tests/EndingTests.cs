/*
 * Plays the end's last stretch and its side paths through the Play helper: the choice after the
 * final night, the convoy and generator endings, the recovery, the dev keys, a guest following the
 * host and the sounds. The --dev and --guest flags given to Play.Start act through
 * FortifyApi.DevKeys and IsHost, which only check whether the loader saw those flags. Several
 * tests reach the choice through SurviveTheFinalNight, which jumps there with dev controls instead
 * of playing every day.
 */
using System.Linq;
using GameStandIn;
using HoldTheFort;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using Xunit;

namespace EndOfTheWorld.Tests
{
    // Jobs 22 to 26: the endings, the recovery, the dev keys, the guest and the sounds.
    public class EndingTests
    {
        /// <summary>
        /// Shift+7 opens the dev status screen, and its final-day button jumps ahead. Setting 23:00
        /// and then sleeping ends that night, and the returned text includes the screen shown at
        /// the choice.
        /// </summary>
        private static string SurviveTheFinalNight()
        {
            Play.Start(new[] { "MaxPeople = 4" }, "--dev");
            Play.Begin();
            Play.Do("key Alpha7 shift", "click Dev: final day", "click Close", "wait 1", "time 23:00", "wait 2");
            return Play.Do("sleep", "wait 1", "screen");
        }

        [Fact]
        public void SurvivingTheFinalNightOpensTheChoiceAndTheConvoyEndsIt()
        {
            string choice = SurviveTheFinalNight();
            Assert.Contains("Banner: YOU SURVIVED / 4 nights. Now choose how this ends.", choice);
            Assert.Contains("YOU SURVIVED THE FINAL NIGHT", choice);
            Assert.Contains("End Of The World  [CHOOSE]", Play.Do("app"));
            // Choosing to evacuate starts a convoy marker, which the next screen is expected to
            // show.
            Assert.Contains("Banner: EVACUATE / Get to the convoy at the east end of Suburbia.", Play.Do("click Evacuate"));
            Assert.Contains("CONVOY   ", Play.Do("wait 1", "screen"));
            // Using the point the test takes as the convoy ends the run, and the recovery banner
            // follows a few seconds later.
            Assert.Contains("YOU GOT OUT", Play.Use(new Vector3(150f, 0f, -104f)) + Play.Do("screen"));
            Assert.Contains("Banner: THE WORLD RECOVERS / You got out on the evacuation convoy.", Play.Do("wait 3"));
        }

        [Fact]
        public void RestartingTheThreeGeneratorsBringsTheHordeAndThenThePower()
        {
            SurviveTheFinalNight();
            Assert.Contains("Restore: 3 generators placed (0 already running).", Play.Do("click Restore the town"));
            // The three generators are found among live objects by name, and their positions are
            // taken before any are used.
            var gens = GameObject.Live.Where(g => g.name == "EOTW_eotw_generator").Select(g => g.transform.position).ToList();
            Assert.Equal(3, gens.Count);
            for (int i = 0; i < 3; i++)
            {
                var gen = gens[i];
                // Each use is expected to bring more zombies before its power comes back. After
                // the third use, the world recovers instead of a counter showing.
                int before = People.Count(Side.Zombie, false);
                Assert.Contains("Banner: HOLD ON", Play.Use(gen));
                Assert.True(People.Count(Side.Zombie, false) > before);
                Assert.Contains("Banner: POWER RESTORED", Play.Do("wait 26"));
                // Only the first two restarts leave a counter on screen: 1 OF 3, then 2 OF 3.
                if (i < 2) Assert.Contains(i + 1 + " OF 3", Play.Do("screen"));
            }
            Assert.Contains("Banner: THE WORLD RECOVERS / You brought the power back", Play.Since);
            Assert.Equal("", State.S.Ending);
        }

        [Fact]
        public void RecoveryGivesEveryoneBackBringsTheFallenRoundAndRelightsTheTown()
        {
            Play.Start(new[] { "NoKillMode = true" }, "--dev");
            Play.Begin();
            // Shift+8 brings one of each side in front of the player. They are taken here, so the
            // test can later check that each was given back.
            Play.Do("key Alpha8 shift");
            var taken = People.List.ToList();
            // This is an ordinary person the mod did not take. The 500 hit, with no-kill mode on,
            // is expected to leave them down to be brought round.
            var pete = NPCManager.NPCRegistry.First(n => n.GetType() == typeof(NPC) && !People.IsOurs(n));
            Play.Do($"hit {pete.FirstName} 500", "sleep", "time 10:00", "wait 3");
            string end = Play.Do("tap End Of The World", "click End it now", "click Yes, end it", "wait 1");
            // The count brought round must be positive with no leading zero: it matches 3 or 12,
            // but not 0.
            Assert.Matches(@"Recovery done: everyone given back, [1-9]\d* brought round, lights on, weather back to normal\.", end);
            Assert.Contains("[game] weather:", end);
            Assert.Contains("THE WORLD RECOVERS", Play.Do("screen"));
            Assert.Empty(People.List);
            Assert.All(taken, a => Assert.True(a.Npc.IsConscious && a.Npc.GetComponentInChildren<Il2CppScheduleOne.NPCs.Behaviour.NPCScheduleManager>().ScheduleEnabled));
            Assert.True(pete.IsConscious);
            Assert.Contains("street lamps off: 0 of 42", Play.Do("look"));
            Assert.Contains("[AGAIN]", Play.Do("app"));
        }

        [Fact]
        public void DevKeysAndButtonsMoveTheEndAlong()
        {
            Play.Start();
            Play.Begin();
            // Without --dev, DevKeys is false, so shift+4 and shift+7 show no dev controls.
            Assert.DoesNotContain("Dev:", Play.Do("key Alpha4 shift", "key Alpha7 shift", "screen"));

            Play.Start(null, "--dev");
            Assert.Contains("Begin the end", Play.Do("key Alpha7 shift", "screen"));
            Play.Do("click BEGIN THE END");
            Assert.Contains("Dev: day 2 (Storms and blackouts).", Play.Do("key Alpha4 shift"));
            Assert.Contains("Dev: time set to 1955.", Play.Do("key Alpha5 shift"));
            // This turns minutes since midnight into HHMM: 1195 minutes is 19 hours (1195 / 60)
            // and 55 minutes (1195 % 60), so 1900 + 55 = 1955.
            Assert.Equal(1955, Clock.Minute / 60 * 100 + Clock.Minute % 60);
            Assert.Contains("Dev: one of each side in front of you", Play.Do("key Alpha8 shift"));
            // One of each side in front of the player is expected to make five people in all.
            Assert.Equal(5, People.List.Count);
            Assert.Contains("Zombies: wave 1 of 1", Play.Do("key Alpha6 shift"));
            string status = Play.Do("key Alpha7 shift", "screen");
            foreach (string b in new[] { "[Dev: next day]", "[Dev: 7:55 PM]", "[Dev: wave now]", "[Dev: strike]", "[Dev: final day]" })
                Assert.Contains(b, status);
            Assert.Contains("Dev: jumped to day 7 (The final night).", Play.Do("click Dev: final day"));
            // On the final day, a forced wave is not expected to bring any night banner with it.
            string wave = Play.Do("click Dev: wave now", "wait 2");
            Assert.Contains("Zombies: wave 1 of 1", wave);
            Assert.DoesNotContain("NIGHT", wave);
            // Past 4:00 am, when the tick sends none, the next wave goes at once.
            Play.Do("time 20:00", "wait 2", "time 04:30", "wait 2", "key Alpha7 shift");
            Assert.Contains("Zombies: wave 1 of 6", Play.Do("click Dev: wave now", "wait 2"));
            // Once all waves are out, the last one goes again, and only once.
            Play.Do("key Alpha7 shift", "click Dev: final day", "key Escape", "time 20:00", "wait 2", "time 03:20", "wait 5", "key Alpha7 shift");
            // Assert.Single requires exactly one output line with wave 6 of 6, so the repeat of
            // the last wave happens once.
            Assert.Single(Play.Do("click Dev: wave now", "wait 2").Split('\n'), l => l.Contains("wave 6 of 6"));
        }

        [Fact]
        public void AGuestMirrorsTheHostsSkyAndTheHostPublishesItsState()
        {
            Play.Start();
            Play.Begin();
            Play.Do("wait 2");
            // Reading the shared table here also records the key. That is what lets a later share
            // command publish under the same key.
            Assert.Equal("1|2|0|1", FortifyApi.SharedState("eldelio.eotw"));
            Play.Do("tap End Of The World", "click End it now", "click Yes, end it");
            Assert.Equal("0", FortifyApi.SharedState("eldelio.eotw"));

            Play.Start(null, "--guest");
            // Before the host shares anything, the guest's picture effect stays at zero weight.
            Assert.Contains("picture weight 0.00", Play.Do("wait 2", "look"));
            // share publishes the value under every key read so far, as the host would. Within ten
            // seconds, the guest's weight is expected to rise to at least 0.4.
            Play.Do("share 1|6|1|7", "wait 10");
            Assert.Matches(@"EOTW_Grade: picture weight 0\.[4-9]", Play.Do("look"));
            // Sharing 0 brings the effect back to zero after a dozen seconds.
            Assert.Contains("picture weight 0.00", Play.Do("share 0", "wait 12", "look"));
        }

        [Fact]
        public void EverySoundIsMadeInCodeAndPlayed()
        {
            Play.Start();
            foreach (string n in new[] { "thunder_near", "thunder_far1", "thunder_far2", "siren", "alert", "static", "groan1", "groan2", "groan3", "roar", "crackle", "glass", "bash", "sting" })
                Assert.True(Sfx.Clip(n).length > 0.4f, n);
            string begun = Play.Begin();
            // Beginning the end is expected to play these four clips in its output.
            foreach (string n in new[] { "[sound] sting", "[sound] siren", "[sound] static", "[sound] alert" })
                Assert.Contains(n, begun);
        }
    }
}
