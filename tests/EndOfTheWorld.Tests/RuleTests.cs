using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace EndOfTheWorld.Tests
{
    // The rules the mod's jobs rest on: the arc's clock, the saved state, the settings, the power
    // grid, fires, prompts, who fights whom, the bribe, the radio, looks.
    public class RuleTests
    {
        // ---------------------------------------------------------------- the arc

        [Fact]
        public void EachStageRunsFromItsFirstToItsLastDay()
        {
            Play.Start();
            State.S.Active = true;
            Assert.Equal(new[] { Stage.Warning, Stage.Storm, Stage.Riots, Stage.Infection, Stage.Infection, Stage.Infection, Stage.Final, Stage.Final },
                Enumerable.Range(1, 8).Select(Arc.StageOf));

            Play.Start(new[] { "DaysPerStage = 3" });
            State.S.Active = true;
            var edges = new (int day, Stage stage)[]
            {
                (1, Stage.Warning), (3, Stage.Warning), (4, Stage.Storm), (6, Stage.Storm), (7, Stage.Riots),
                (9, Stage.Riots), (10, Stage.Infection), (12, Stage.Infection), (13, Stage.Final), (20, Stage.Final),
            };
            foreach (var (day, stage) in edges) Assert.Equal((day, stage), (day, Arc.StageOf(day)));
            State.S.Ending = "choose";
            Assert.Equal(Stage.After, Arc.StageOf(5));
            State.S.Active = false;
            Assert.Equal(Stage.None, Arc.StageOf(5));
        }

        [Fact]
        public void ANightAfterMidnightIsTheDayBeforesAndDawnCountsItOnlyBeforeNoon()
        {
            Play.Start();
            Play.Begin();
            // On day 1 there is no day before: the night is still night 1.
            Play.Do("time 01:00", "wait 1");
            Assert.Equal(1, Arc.NightNumber);
            Play.Do("time 06:00", "wait 1", "sleep", "sleep", "sleep", "sleep", "wait 1");
            Assert.Equal(5, Arc.Day);

            Assert.Contains("Banner: NIGHT 4 / 3 waves tonight.", Play.Do("time 01:00", "wait 1"));
            Assert.Equal(4, Arc.NightNumber);
            // 4 to 5 AM: no longer night, not yet dawn.
            Play.Do("time 04:30", "wait 1");
            Assert.Equal(4, Arc.NightNumber);
            Assert.Equal(0, State.S.NightsSurvived);
            Assert.Contains("Banner: YOU SURVIVED THE NIGHT / 1 of 4 nights", Play.Do("time 05:00", "wait 1"));
            Assert.Equal(0, Arc.NightNumber);
            Assert.Equal(1, State.S.NightsSurvived);

            // Before midnight the night is the day's own; from noon on it is dropped uncounted.
            Assert.Contains("Banner: NIGHT 5 / 4 waves tonight.", Play.Do("time 23:00", "wait 1"));
            Assert.Equal(5, Arc.NightNumber);
            Assert.DoesNotContain("YOU SURVIVED", Play.Do("time 12:00", "wait 1"));
            Assert.Equal(0, Arc.NightNumber);
            Assert.Equal(1, State.S.NightsSurvived);
        }

        [Fact]
        public void WavesGoOutFromNinePmToThreeFifteenAmAtMostOneATick()
        {
            Play.Start();
            Play.Begin();
            Play.Do("sleep", "sleep", "sleep", "time 20:00", "wait 1");
            Assert.Equal("Wave 1 of 3 at 9:00 PM", Arc.NextEventText());
            Play.Do("time 20:59", "wait 0.5");
            Assert.Equal(0, Arc.Wave);
            Play.Do("time 21:00", "wait 0.5");
            Assert.Equal(1, Arc.Wave);
            Assert.Equal("Wave 2 of 3 at 12:07 AM", Arc.NextEventText());
            Play.Do("time 00:07", "wait 0.5");
            Assert.Equal("Wave 3 of 3 at 3:15 AM", Arc.NextEventText());
            Play.Do("time 03:14", "wait 0.5");
            Assert.Equal(2, Arc.Wave);
            Play.Do("time 03:15", "wait 0.5");
            Assert.Equal("Hold on until dawn", Arc.NextEventText());

            // The same night again, with the clock jumped past all three wave times at once.
            Play.Do("time 06:00", "wait 1", "time 20:00", "wait 1", "time 03:30");
            var seen = new List<int> { Arc.Wave };
            for (int i = 0; i < 30; i++) { Play.Do("wait 0.1"); seen.Add(Arc.Wave); }
            Assert.Equal(new[] { 0, 1, 2, 3 }, seen.Prepend(0).Distinct());
            Assert.All(seen.Zip(seen.Skip(1)), p => Assert.InRange(p.Second - p.First, 0, 1));
        }

        [Fact]
        public void TheClockAndTheNextEventReadRightAtTheirEdges()
        {
            Play.Start();
            Assert.Equal("12:00 AM", Arc.Clock(0));
            Assert.Equal("11:59 AM", Arc.Clock(719));
            Assert.Equal("12:00 PM", Arc.Clock(720));
            Assert.Equal("11:59 PM", Arc.Clock(1439));
            Assert.Equal("12:00 AM", Arc.Clock(1440));
            Assert.Equal("11:00 PM", Arc.Clock(-60));

            Play.Begin();
            Assert.Equal("Day 7 is the last", Arc.NextEventText());
            State.S.ArcDay = 3;
            Assert.Equal("Curfew at 9:00 PM", Arc.NextEventText());
            State.S.ArcDay = 4;
            // With no night open yet, as before the first tick of the evening.
            string At(string hhmm) { Play.Do("time " + hhmm); Arc.Reset(); return Arc.NextEventText(); }
            Assert.Equal("Nightfall at 8:00 PM (20h 0m)", At("00:00"));
            Assert.Equal("Nightfall at 8:00 PM (8h 0m)", At("12:00"));
            Assert.Equal("Nightfall at 8:00 PM (0h 1m)", At("19:59"));
            Assert.Equal("Night", At("20:00"));
            Assert.Equal("Night", At("23:59"));
        }

        // ---------------------------------------------------------------- state and settings

        [Fact]
        public void StateLoadsCleanFromAnythingAndKeepsEveryFieldThroughASave()
        {
            Play.Start();
            State.Clear();
            string fresh = State.Save();
            foreach (string json in new[] { null, "", "null", "{not json", "{\"ArcDay\":\"three\"}",
                         "{\"Recruits\":null,\"Generators\":null,\"RaidedForts\":null,\"LootTaken\":null,\"Outcome\":null,\"Ending\":null}" })
            {
                State.Load(json);
                Assert.Equal(fresh, State.Save());
            }

            int n = 0;
            var props = typeof(SaveData).GetProperties();
            foreach (var p in props)
            {
                n++;
                object v = p.PropertyType == typeof(int) ? 100 + n
                    : p.PropertyType == typeof(bool) ? true
                    : p.PropertyType == typeof(string) ? "s" + n
                    : p.PropertyType == typeof(List<string>) ? new List<string> { "a" + n, "b" }
                    : p.PropertyType == typeof(List<int>) ? new List<int> { n, 7 }
                    : throw new InvalidOperationException("No test value for " + p.Name);
                p.SetValue(State.S, v);
            }
            var before = props.ToDictionary(p => p.Name, p => JsonSerializer.Serialize(p.GetValue(State.S)));
            string saved = State.Save();
            State.Clear();
            State.Load(saved);
            foreach (var p in props) Assert.Equal((p.Name, before[p.Name]), (p.Name, JsonSerializer.Serialize(p.GetValue(State.S))));
        }

        [Fact]
        public void SettingsOutOfRangeAreClampedAndCopLethalityReadsLoosely()
        {
            Play.Start(new[] { "DaysPerStage = 9", "MaxFires = -3", "Volume = 4", "CopLethality = \"off\"" });
            Assert.Equal(3, EotwCore.DaysPerStage);
            Assert.Equal(0, EotwCore.MaxFires);
            Assert.Equal(1f, EotwCore.Volume);
            Assert.Equal("Off", EotwCore.CopLethality);
            Play.Start(new[] { "DaysPerStage = 0", "MaxFires = 40", "Volume = -1", "CopLethality = \" non-lethal \"" });
            Assert.Equal(1, EotwCore.DaysPerStage);
            Assert.Equal(16, EotwCore.MaxFires);
            Assert.Equal(0f, EotwCore.Volume);
            Assert.Equal("NonLethal", EotwCore.CopLethality);
            Play.Start(new[] { "CopLethality = \"Letahl\"" });
            Assert.Equal("Lethal", EotwCore.CopLethality);
        }

        // ---------------------------------------------------------------- power

        [Fact]
        public void BlackoutsTakeTheNearestLitDistrictAndGiveBackOnlyWhatWasOn()
        {
            Play.Start();
            var lamps = UnityEngine.Object.FindObjectsOfType<Light>(true).Where(l => l.name == "StreetLamp").ToList();
            Light Lamp(float x, float z) => lamps.Single(l => l.transform.position.x == x && l.transform.position.z == z);
            var alreadyOff = Lamp(150f, 200f);
            alreadyOff.enabled = false;

            var eastEdge = new Vector3(150f, 0f, 200f);
            Assert.Equal("the east side", Power.Blackout(eastEdge));
            Assert.False(Lamp(100f, 150f).enabled);
            Assert.True(Lamp(-150f, -50f).enabled);
            // With the east dark the same spot takes the next nearest lit district: downtown's lamps
            // average 195 m away, the south side's 211 m and the north side's 214 m.
            Assert.Equal("downtown", Power.Blackout(eastEdge));

            Power.RestoreAll();
            Assert.Equal(0, Power.DarkCount);
            Assert.True(Lamp(100f, 150f).enabled);
            Assert.False(alreadyOff.enabled);

            Power.Catchup(2);
            Assert.Equal(2, Power.DarkCount);
            int from = GameStandIn.Out.Lines.Count;
            Power.Catchup(99);
            Assert.Equal(4, GameStandIn.Out.Lines.Skip(from).Count(l => l.Contains("Blackout:")));
            Assert.Equal(6, Power.DistrictCount);
            Assert.Equal(6, Power.DarkCount);
            Assert.All(lamps, l => Assert.False(l.enabled));
            Assert.Null(Power.Blackout(eastEdge));
        }

        // ---------------------------------------------------------------- fires

        private static Vector3 Spot(float x) => new Vector3(x, 0f, -50f);

        private static float[] FiresAt() => GameObject.Live.Where(g => g.name == "EOTW_FireLight")
            .Select(g => Mathf.Round(g.transform.position.x)).OrderBy(x => x).ToArray();

        [Fact]
        public void AtTheCapANewFireEvictsTheOldestCarFireAndABarrelNever()
        {
            Play.Start(new[] { "MaxFires = 3" });
            var owner = new GameObject("drum stand");
            Assert.True(Fires.Start(Spot(-10f), 100f, 0.35f, true, owner));
            foreach (float x in new[] { 0f, 10f, 20f })
            {
                Play.Do("wait 0.1");
                Assert.True(Fires.Start(Spot(x), 100f, 1f));
            }
            Play.Do("wait 0.1");
            Assert.Equal(3, Fires.Count);
            Assert.Equal(new[] { -10f, 10f, 20f }, FiresAt());

            Fires.Reset();
            foreach (float x in new[] { 0f, 10f, 20f }) Fires.Start(Spot(x), 100f, 0.35f, true, owner);
            Assert.False(Fires.Start(Spot(40f), 100f, 1f));
            Assert.Equal(3, Fires.Count);
            // A barrel is always added, cap or not.
            Assert.True(Fires.Start(Spot(60f), 100f, 0.35f, true, owner));
            Assert.Equal(4, Fires.Count);
        }

        [Fact]
        public void AStartCloseToAFireMakesItBurnLongerNotTwice()
        {
            Play.Start();
            Assert.True(Fires.Start(Spot(0f), 5f, 1f));
            Assert.True(Fires.Start(Spot(2f), 30f, 1f));
            Assert.Equal(1, Fires.Count);
            // A shorter start nearby never cuts it short.
            Assert.True(Fires.Start(Spot(-2f), 1f, 1f));
            Play.Do("wait 10");
            Assert.Equal(1, Fires.Count);
            Assert.Equal(new[] { 0f }, FiresAt());
            Play.Do("wait 25");
            Assert.Equal(0, Fires.Count);
        }

        // ---------------------------------------------------------------- prompts

        [Fact]
        public void ThePromptIsTheNearestInFrontOnThisFloorThatHasSomethingToSay()
        {
            Play.Start();
            Play.Begin();
            var me = Player.Local.transform;
            me.position = new Vector3(-150f, 0f, -150f);
            me.rotation = Quaternion.identity;
            var used = new List<string>();
            void Add(string name, float x, float y, float z, string hint) =>
                Usables.Add(me.position + new Vector3(x, y, z), 3f, () => hint, () => used.Add(name));
            string Press() { used.Clear(); return Play.Do("key E", "screen"); }

            Usables.Clear();
            Add("behind", 0f, 0f, -1.2f, "Behind");
            Add("far", 0f, 0f, 2.5f, "Far");
            Add("near", 0.6f, 0f, 1.4f, "Near");
            Add("upstairs", 0f, 2.6f, 1f, "Upstairs");
            Assert.Contains("[E] Near", Press());
            Assert.Equal(new[] { "near" }, used);

            foreach (var (name, x, y, z, hint) in new[] { ("behind", 0f, 0f, -2f, "Behind"), ("upstairs", 0f, 2.6f, 1f, "Upstairs"), ("silent", 0f, 0f, 1f, (string)null) })
            {
                Usables.Clear();
                Add(name, x, y, z, hint);
                Assert.DoesNotContain("[E]", Press());
                Assert.Null(Usables.CurrentHint);
                Assert.Empty(used);
            }
        }

        // ---------------------------------------------------------------- who fights whom

        [Fact]
        public void EnemiesAreEveryMixButFriendsAndTheSameSide()
        {
            Play.Start();
            Actor A(Side s, int group = 0) => new Actor { Side = s, Group = group };
            var cases = new (Actor a, Actor b, bool enemies)[]
            {
                (A(Side.Killer), A(Side.Killer), false), (A(Side.Zombie), A(Side.Zombie), false),
                (A(Side.Survivor), A(Side.Survivor), false), (A(Side.Rioter, 1), A(Side.Rioter, 1), false),
                (A(Side.Rioter, 1), A(Side.Rioter, 2), true), (A(Side.Survivor), A(Side.Ally), false),
                (A(Side.Zombie), A(Side.Ally), true), (A(Side.Zombie), A(Side.Survivor), true),
                (A(Side.Killer), A(Side.Rioter), true), (A(Side.Ally), A(Side.Killer), true), (A(Side.Survivor), A(Side.Rioter), true),
            };
            foreach (var (a, b, enemies) in cases)
            {
                Assert.Equal((a.Side, b.Side, enemies), (a.Side, b.Side, Nearby.Enemies(a, b)));
                Assert.Equal((b.Side, a.Side, enemies), (b.Side, a.Side, Nearby.Enemies(b, a)));
            }
        }

        // ---------------------------------------------------------------- the checkpoint bribe

        [Fact]
        public void TheBribeCostsMoreEachDayAfterTheThirdAndLapsesWithTheDay()
        {
            Play.Start();
            Play.Begin();
            string Offer(int day)
            {
                State.S.ArcDay = day;
                EndScreen.OpenBribe();
                return Play.Do("wait 0.1", "screen");
            }
            Assert.Contains("[Pay $300]", Offer(1));
            Assert.Contains("[Pay $300]", Offer(3));
            Assert.Contains("[Pay $450]", Offer(4));
            Assert.Contains("[Pay $600]", Offer(5));
            Assert.False(Cops.Bribed);
            string paid = Play.Do("click Pay $600", "screen");
            Assert.Contains("We've got an understanding", paid);
            Assert.DoesNotContain("[Pay", paid);
            Assert.True(Cops.Bribed);
            Play.Do("click Leave", "time 23:00", "wait 1");
            Assert.True(Cops.Bribed);
            Play.Do("sleep", "wait 1");
            Assert.Equal(6, Arc.Day);
            Assert.False(Cops.Bribed);
            Assert.Contains("[Pay $750]", Offer(6));
        }

        // ---------------------------------------------------------------- radio and looks

        [Fact]
        public void TheRadioKeepsTheLatestFortyLines()
        {
            Play.Start();
            for (int i = 1; i <= 45; i++) Radio.Say("bulletin " + i);
            Assert.Equal(40, Radio.Log.Count);
            Assert.EndsWith("bulletin 45", Radio.Log[0]);
            Assert.EndsWith("bulletin 6", Radio.Log[39]);
        }

        private static int Parts(Transform t)
        {
            int n = 1;
            for (int i = 0; i < t.childCount; i++) n += Parts(t.GetChild(i));
            return n;
        }

        [Fact]
        public void LooksAppliedTwiceLeaveOneSetOfGear()
        {
            Play.Start();
            NPC npc = NPCManager.NPCRegistry.First(n => People.Takeable(n));
            Actor a = People.Take(npc, Side.Killer, Kind.Leader, npc.transform.position);
            Play.Do("wait 0.1");
            var first = a.Gear.ToList();
            int parts = Parts(npc.transform);
            Assert.NotEmpty(first);

            Looks.Apply(a);
            Play.Do("wait 0.1");
            Assert.Equal(first.Count, a.Gear.Count);
            Assert.All(first, g => Assert.True(g == null));
            Assert.Equal(parts, Parts(npc.transform));

            // A brute grows once, not once per Apply.
            People.Turn(a, Side.Zombie, Kind.Brute);
            Looks.Apply(a);
            Assert.Equal(1.14f, npc.Scale, 3);
        }
    }
}
