/*
 * Drives the clock, sleeps and player position through Play.Do commands and checks the world
 * changes that follow Begin: timed radio and notice beats, props, siren, overcast then heavy rain,
 * a colour grade, lightning, lamps held dark and relit, and burning cars that hurt a player
 * standing in them. Each test starts its own game.
 */
using System.Linq;
using GameStandIn;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace EndOfTheWorld.Tests
{
    // Jobs 9 to 12: the story beats by the clock, the sky and weather, the power grid and the fires.
    public class WorldTests
    {
        /// <summary>
        /// Counts every street lamp whose Light is disabled, inactive ones included; the look
        /// output reports the same count against 42 lamps.
        /// </summary>
        private static int LampsOff => Object.FindObjectsOfType<Light>(true).Count(l => l.name == "StreetLamp" && !l.enabled);

        [Fact]
        public void StoryBeatsComeAtTheirTimes()
        {
            Play.Start();
            Play.Begin();
            Assert.Contains("RADIO   That was the noon test of the emergency siren.", Play.Do("time 12:00", "wait 3", "screen"));
            Assert.Contains("[notice] EMERGENCY ALERT: Panic buying reported", Play.Do("time 16:00", "wait 3"));
            // Each sleep moves on a day before the clock is set, so these beats are checked on
            // later days, not the first.
            Assert.Contains("[notice] POWER OUTAGE: The power is out across", Play.Do("sleep", "time 10:00", "wait 3"));
            Assert.Contains("RADIO   Rioters have wrecked the substation", Play.Do("sleep", "wait 3", "screen"));
            Assert.Contains("[notice] CURFEW: Curfew begins in twenty minutes.", Play.Do("time 20:40", "wait 3"));
            Play.Do("time 14:00", "wait 3");
            Assert.Contains(Props.Root.GetComponentsInChildren<Transform>(), t => t.name == "EOTW_eotw_wreck");
            Assert.Contains(Props.Root.GetComponentsInChildren<Transform>(), t => t.name == "EOTW_Barricade");
            Assert.Contains("[notice] EMERGENCY ALERT: Nightfall in twenty minutes.", Play.Do("sleep", "time 19:45", "wait 3"));
        }

        [Fact]
        public void TheSkyTurnsOrangeTheWeatherTurnsAndLightningStrikes()
        {
            Play.Start();
            string begun = Play.Begin();
            Assert.Contains("[sound] siren", begun);
            Assert.Contains("[game] weather: overcast.", begun);
            // The regex needs a grade weight of at least 0.1 after ten seconds, so the tint must
            // already be fading in.
            Assert.Matches(@"EOTW_Grade: picture weight 0\.[1-9]", Play.Do("wait 10", "look"));
            Assert.Contains("[game] weather: heavyrain.", Play.Do("sleep", "wait 30"));
            string storm = "";
            // The output of each one-second wait is appended to storm until both far and near
            // thunder have been heard, with 600 as the limit passed to WaitFor.
            Play.WaitFor(() => (storm += Play.Do("wait 1")).Contains("thunder_near") && storm.Contains("thunder_far"), 600);
            Assert.Contains("[sound] thunder_far", storm);
            Assert.Contains("[sound] thunder_near", storm);
            Assert.Contains(GameObject.Live, g => g.name == "EOTW_Bolt");
            Assert.Contains(GameObject.Live, g => g.name == "EOTW_LightningFlash");
        }

        [Fact]
        public void BlackoutsTakeDistrictsDarkHoldThemAndRecoveryRelightsThem()
        {
            Play.Start();
            Play.Begin();
            Play.Do("sleep", "time 10:00", "wait 3");
            int off = LampsOff;
            Assert.True(off > 0);
            Assert.Contains($"street lamps off: {off} of 42", Play.Do("look"));
            var lamp = Object.FindObjectsOfType<Light>(true).First(l => l.name == "StreetLamp" && !l.enabled);
            // Relighting a dark lamp by hand is undone within four seconds, which shows the outage
            // is held, not set once.
            lamp.enabled = true;
            Play.Do("wait 4");
            Assert.False(lamp.enabled);
            Play.Do("tap End Of The World", "click End it now", "click Yes, end it");
            Assert.Equal(0, LampsOff);
        }

        [Fact]
        public void ABurningCarLightsSmokesCrackesAndBurnsWhoeverStandsInIt()
        {
            Play.Start();
            Play.Begin();
            Play.Do("sleep", "sleep", "goto 0 20");
            GameObject fire = null;
            // A fire need not be near this spot at every hour, so the clock steps 10:00, 12:00 and
            // on up to 22:00 until a fire light within 100 units of (0, 20) turns up.
            for (int h = 10; fire == null && h < 24; h += 2)
            {
                Play.Do($"time {h}:00", "wait 3");
                fire = GameObject.Live.FirstOrDefault(g => g.name == "EOTW_FireLight" && Vector3.Distance(g.transform.position, new Vector3(0f, 0f, 20f)) < 100f);
            }
            Assert.NotNull(fire);
            var at = fire.transform.position;
            // Invariant formatting keeps the decimal point a dot whatever the machine culture, so
            // goto reads the coordinates correctly.
            string seen = Play.Do(System.FormattableString.Invariant($"goto {at.x} {at.z}"), "wait 2", "look");
            Assert.Contains("light on", seen);
            Assert.Contains("sound crackle playing", seen);
            Assert.Contains("puffs", seen);
            Assert.True(Player.Local.Health.CurrentHealth < 100f);
        }
    }
}
