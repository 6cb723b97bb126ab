/*
 * Drives the mod by typed commands, as a player would, and checks the text printed, the screen and
 * the mod's state. Play.Do runs commands in order and returns what they print, and Play.Since
 * holds later output. The app, tap and share commands are the ones Core registers on the Fort app
 * and the shared table. A Fort app row prints as its name, its button text in brackets, then its
 * status, so each expected row below reads in that order.
 */
using System.IO;
using HoldTheFort;
using Xunit;

namespace EndOfTheWorld.Tests
{
    // Jobs 2 to 8: the settings, the Fort app row, beginning, saving, the arc, the HUD and the
    // status screen, played as a player does.
    public class ArcTests
    {
        [Fact]
        public void SettingsAreClampedShownAndChangeTheArc()
        {
            // Play.Start takes preference lines first. InfectionNights = 9 is out of range: the
            // summary checked just below expects it shown as 6 zombie nights, so the value is
            // clamped before use.
            Play.Start(new[] { "DaysPerStage = 2", "InfectionNights = 9", "CopLethality = \"off\"", "NoKillMode = true", "ShowCounter = false" });
            // The chosen setting is expected to be written back to the preferences file on disk,
            // not only held in memory.
            Assert.Contains("DaysPerStage = 2", File.ReadAllText(MelonLoader.MelonPreferences.FilePath));
            Assert.Contains("Settings: 2 day(s) per stage, 6 zombie nights + the final night, cops: Off, no-kill mode.", Play.Do("tap End Of The World", "screen"));
            // With two days per stage, the first sleep still leaves the arc in the warning stage.
            // With the default setting, the arc test expects storms by day 2.
            Play.Do("click BEGIN THE END", "sleep", "wait 2");
            Assert.Equal(Stage.Warning, Arc.Now);
            // The test fixes the total these settings should give rather than working it out, so
            // changing how the length is counted changes this number.
            Assert.Equal(13, EotwCore.TotalDays);
            // With ShowCounter = false, no day counter is drawn, even after more time passes.
            Assert.DoesNotContain("DAY 2 OF 13", Play.Do("wait 8", "screen"));
        }

        [Fact]
        public void TheFortAppRowFollowsTheEndAndOpensTheScreen()
        {
            Play.Start();
            // Before any end is begun, the button reads BEGIN and the status names this save.
            Assert.Contains("End Of The World  [BEGIN]  Not started in this save.", Play.Do("app"));
            Assert.Contains("Begin the end of the world in THIS save?", Play.Do("tap End Of The World", "screen"));
            Play.Do("click BEGIN THE END", "wait 1");
            // Once begun, the button text becomes the current day and the status names the stage
            // and the last day.
            Assert.Contains("End Of The World  [DAY 1]  Warning signs. Day 7 is the last", Play.Do("app"));
            Play.Do("tap End Of The World", "click End it now", "click Yes, end it");
            // Calling the end off makes the button AGAIN and keeps the reason in the status.
            Assert.Contains("End Of The World  [AGAIN]  Last time: You called it off.", Play.Do("app"));
        }

        [Fact]
        public void OnlyTheHostBeginsTheEnd()
        {
            Play.Start();
            // Not now closes the prompt without beginning, so the begin button is gone from the
            // next screen.
            Assert.Contains("[Not now]", Play.Do("tap End Of The World", "screen"));
            Play.Do("click Not now");
            Assert.DoesNotContain("BEGIN THE END", Play.Do("screen"));
            Assert.Contains("Banner: THE END BEGINS / Day 1 of 7.", Play.Begin());
            Assert.True(State.S.Active);
            Assert.Contains("DAY 1 OF 7", Play.Do("screen"));

            // The --guest flag makes FortifyApi.IsHost false. The same begin is then refused with
            // a notice, and nothing becomes active.
            Play.Start(null, "--guest");
            Assert.Contains("[notice] End Of The World: Only the host can begin the end.", Play.Begin());
            Assert.False(State.S.Active);
        }

        [Fact]
        public void TheEndIsSavedLoadedAndCaughtUp()
        {
            Play.Start();
            Play.Begin();
            // Loading again before any save gives up the begun end. FortifyApi.Loaded replaces the
            // in-memory per-save data with what the save's file holds.
            Play.Do("load");
            Assert.False(State.S.Active);
            Play.Begin();
            // Saving writes the data file, and the load after it is expected to report the day and
            // stage it catches up to.
            Play.Do("sleep", "wait 2", "save", "load");
            Assert.Contains("This save is in the end of the world: day 2 of 7 (Storms and blackouts).", Play.Since);
            // After the load, the second day's blackout is expected to come as play goes on.
            Play.Do("wait 6");
            Assert.Contains("Blackout:", Play.Since);
            Assert.Equal(2, Power.DarkCount);
            // The end's state is kept as JSON text under its own key in the per-save table.
            Assert.Contains("\"Active\":true", FortifyApi.GetData("eldelio.endoftheworld"));
        }

        [Fact]
        public void GameDaysMoveTheArcThroughItsStagesNightsAndDawns()
        {
            Play.Start();
            Play.Begin();
            // The day-2 banner, alert, stage change and siren all come from the one sleep that
            // moves the day.
            string storm = Play.Do("wait 30", "sleep", "wait 2");
            Assert.Contains("Banner: DAY 2 / The storms are here.", storm);
            Assert.Contains("[notice] EMERGENCY ALERT: Extreme storm warning.", storm);
            Assert.Contains("Stage: Warning signs -> Storms and blackouts (day 2).", storm);
            Assert.Contains("[sound] siren", storm);
            // Each of the next steps sleeps to the next day and then sets the evening clock, so
            // the night's banner fires.
            Assert.Contains("Banner: NIGHT 3: CURFEW", Play.Do("sleep", "wait 2", "time 20:30", "wait 1"));
            string night = Play.Do("sleep", "wait 2", "time 20:00", "wait 1");
            Assert.Contains("Stage: Riots -> The infection (day 4).", night);
            Assert.Contains("Banner: NIGHT 4 / 3 waves tonight.", night);
            // Sleeping through the first infection night counts it as survived, out of four
            // nights.
            Assert.Contains("Banner: YOU SURVIVED THE NIGHT / 1 of 4 nights", Play.Do("sleep", "wait 1"));
            Assert.Equal(1, State.S.NightsSurvived);
        }

        [Fact]
        public void TheHudShowsCounterBannerTickerAndHint()
        {
            Play.Start();
            Play.Begin();
            string screen = Play.Do("wait 3", "screen");
            Assert.Contains("DAY 1 OF 7", screen);
            Assert.Contains("WARNING SIGNS", screen);
            Assert.Contains("Something is wrong. Listen to the radio.", screen);
            Assert.Contains("RADIO   Severe weather and civil unrest warning", screen);
            // The first hint is gone after eight more seconds, while the counter stays.
            Assert.DoesNotContain("Something is wrong", Play.Do("wait 8", "screen"));
            var pile = Play.NearestUsable();
            Play.Do($"goto {pile.x} {pile.z}");
            // Standing by a usable pile shows its prompt with E, the key FortifyApi.UseKey names.
            Assert.Contains("[E] Search the wrecked", Play.Do("screen"));
        }

        [Fact]
        public void TheStatusScreenReportsAndEndItNowGivesTheWorldBack()
        {
            Play.Start();
            Play.Begin();
            string status = Play.Do("wait 2", "tap End Of The World", "screen");
            Assert.Contains("DAY 1 OF 7", status);
            Assert.Contains("Hyland Point: 0 infected", status);
            Assert.Contains("Power: 0 of 0 districts dark   |   Fires: 0   |   Martial law: no", status);
            Assert.Contains("Nights survived: 0", status);
            Assert.Contains("EMERGENCY RADIO", status);
            Assert.Contains("Stay tuned.", status);
            // End it now asks for a confirmation first, and No, keep going returns to the status
            // screen with the button back.
            Assert.Contains("No, keep going", Play.Do("click End it now", "screen"));
            Assert.Contains("[End it now]", Play.Do("click No, keep going", "screen"));
            string end = Play.Do("click End it now", "click Yes, end it", "screen");
            Assert.Contains("THE WORLD RECOVERS", end);
            Assert.False(State.S.Active);
        }
    }
}
