/*
 * Runs a staged end-of-the-world scenario on top of the game. Begin resets the saved run state,
 * and Update runs every frame. For every player, Update handles sky, fires, power and dev keys. On
 * the host only, it also advances the arc and runs throttled work off unscaled time: actors every
 * 0.25 s, story events every 2 s, sharing to guests every 1 s, and a fort refresh every 5 s. Story
 * beats fire once per arc day through Once. Actors queued by Infect wait in Rising until Rise
 * turns them. Recover tears the run down, and ResetAll wipes every subsystem.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using HoldTheFort;
using S1API.GameTime;

namespace EndOfTheWorld
{
    // The whole show: it owns the schedule (stage, day, clock), the story beats, the dev keys, and the recovery.
    internal static class World
    {
        /// <summary>
        /// Unscaled-time deadlines; they start at 0, so the first host frame runs every throttled
        /// tick at once.
        /// </summary>
        private static float _nextTick;
        private static float _nextEvents;
        private static float _nextShare;
        private static float _nextFortRefresh;
        /// <summary>
        /// Districts to black out again after a load; it is applied once and then zeroed, and a
        /// value of 0 or less does nothing.
        /// </summary>
        private static int _darkWanted;
        /// <summary>
        /// Set on load when an evacuate or restore ending was under way; the next host Update
        /// consumes it.
        /// </summary>
        private static bool _rebuildEnding;

        // ---------------------------------------------------------------- lifecycle

        public static void Begin()
        {
            // Guests only get a notice; all run state is set by the host.
            if (!FortifyApi.IsHost)
            {
                FortifyApi.Notify("End Of The World", "Only the host can begin the end.");
                return;
            }
            var s = State.S;
            s.Active = true;
            s.Started = true;
            // Game day 0 is stored as 1 here, while LastElapsed keeps the raw day.
            s.StartElapsed = Mathf.Max(1, FortifyApi.Day);
            s.LastElapsed = FortifyApi.Day;
            s.ArcDay = 1;
            s.NightsSurvived = 0;
            s.Kills = 0;
            s.ZombiesDown = 0;
            s.Helped = 0;
            // -100 puts the last bribe far below any arc day.
            s.BribedDay = -100;
            s.Ending = "";
            s.Outcome = "";
            s.Recruits.Clear();
            s.Generators.Clear();
            s.RaidedForts.Clear();
            s.LootTaken.Clear();
            // Clearing Fired lets beats keyed by day fire again in the new run.
            Arc.Reset();
            Fired.Clear();
            Hud.Banner("THE END BEGINS", $"Day 1 of {EotwCore.TotalDays}. Listen to the radio.", new Color(1f, 0.5f, 0.12f));
            Sky.Siren(25);
            Radio.Alert("EMERGENCY ALERT",
                "This is the Hyland Point emergency broadcast. Severe storms and civil unrest " +
                "expected. Stay tuned.");
            FortifyApi.LogEvent("End Of The World", "Hyland Point", 0, "the end began");
            EotwCore.Msg($"The end has begun in this save (game day {s.StartElapsed}, {EotwCore.TotalDays} days).");
        }

        /// <summary>
        /// Per-session caches are cleared even when no run is active. For an active run, the number
        /// of dark districts is worked out from the stage. Storm gives 2, Riots or later gives 4,
        /// and After gives 5 minus the restarted generators. For example, with 2 generators
        /// restarted After gives 3.
        /// </summary>
        public static void OnLoaded()
        {
            Arc.Reset();
            Fired.Clear();
            Rising.Clear();
            if (!State.S.Active) return;
            var stage = Arc.Now;
            int darkWanted = stage == Stage.Storm ? 2 : (stage >= Stage.Riots ? 4 : 0);
            if (stage == Stage.After) darkWanted = 5 - State.S.Generators.Count;
            _darkWanted = darkWanted;
            // The rebuild is deferred to the host branch of Update rather than done during load.
            if (State.S.Ending == "evacuate" || State.S.Ending == "restore") _rebuildEnding = true;
        }

        // Runs every frame; the world simulation below the shared part runs on the host only.
        public static void Update()
        {
            // Ticked before the Active check so the end screen works between runs.
            EndScreen.Tick();
            var s = State.S;
            bool host = FortifyApi.IsHost;

            // With no run, the host still updates the sky as Stage.None, and guests run
            // Guest.Update instead.
            if (!s.Active)
            {
                if (host) Sky.Update(Stage.None, false);
                else Guest.Update();
                Fires.Update();
                DevKeys();
                return;
            }

            // Only the host advances the arc; guests read Arc.Now and Arc.IsNight without ticking.
            if (host) Arc.Tick();
            var stage = Arc.Now;
            bool night = Arc.IsNight;

            // Everyone may do these.
            Sky.Update(stage, night);
            Sky.Lightning(stage);
            Sky.SirenTick();
            Power.Hold();
            Fires.Update();
            Usables.Update();
            DevKeys();

            // Everything below is host-only simulation.
            if (!host) return;

            float now = Time.unscaledTime;
            // Time.unscaledTime counts from game start, so after a load early in a session the
            // catch-up waits until 5 s have passed. Zeroing the field makes it run once.
            if (_darkWanted > 0 && now > 5f) { Power.Catchup(_darkWanted); _darkWanted = 0; }
            // The flag is cleared before the call, so Rebuild runs at most once per load, even if
            // it throws.
            if (_rebuildEnding) { _rebuildEnding = false; Ending.Rebuild(); }
            Sky.Weather(stage);
            Radio.Update();

            // Each deadline is set from now rather than from the old deadline, so a long frame
            // never causes a burst of catch-up ticks.
            if (now >= _nextTick)
            {
                _nextTick = now + 0.25f;
                Nearby.Refresh(Gfx.PlayerPos(), false);
                People.Tidy();
                Zombies.Update();
                Gangs.Update();
                Survivors.Update();
                Cops.Update();
                Loot.Update();
                Ending.Update();
                // Rise runs inside the 0.25 s tick, so an actor turns up to a quarter second after
                // its due time.
                Rise(now);
            }
            if (now >= _nextEvents)
            {
                _nextEvents = now + 2f;
                Events(stage);
            }
            if (now >= _nextShare) { _nextShare = now + 1f; Guest.Share(); }
            if (now >= _nextFortRefresh)
            {
                _nextFortRefresh = now + 5f;
                // A throw here is swallowed so it cannot stop Update; it is retried 5 s later.
                try { FortApp.Refresh(); } catch { }
            }
        }

        /// <summary>
        /// The key is prefixed with the arc day, so "panic" on day 3 becomes "3:panic". The method
        /// returns true only the first time per day. Fired is in memory and is cleared on load, so
        /// a beat whose window is still open fires again after a reload.
        /// </summary>
        private static bool Once(string key)
        {
            key = Arc.Day + ":" + key;
            if (Fired.Contains(key)) return false;
            Fired.Add(key);
            return true;
        }

        // One-off story beats, keyed to the clock. Host only.
        private static void Events(Stage st)
        {
            // Windows are minutes of the day: 1240–1260 is 20:40–21:00, matching the curfew's
            // "twenty minutes" before nine. Events is checked every 2 s, so a window gets many
            // checks and Once keeps each beat to one firing.
            int m = Arc.Minute;
            var me = Gfx.PlayerPos();

            switch (st)
            {
                case Stage.Warning:
                    if (m >= 720 && m < 750 && Once("siren_test"))
                    {
                        Sky.Siren(20);
                        Radio.Say("That was the noon test of the emergency siren. This was not a drill. Repeat: this was not a drill.");
                    }
                    if (m >= 960 && Once("panic"))
                        Radio.Alert("EMERGENCY ALERT", "Panic buying reported across the county. Shops are rationing. Customers are paying anything.");
                    break;

                case Stage.Storm:
                    // Five blackout slots (10:00, 13:00, 16:00, 19:00, 22:00), each open for 90
                    // minutes inclusive. The hour is part of the key, so each slot fires once a
                    // day. In 40% of cases the blackout is aimed at the player's position. A null
                    // return means nothing went dark, so nothing is broadcast.
                    foreach (int h in new[] { 600, 780, 960, 1140, 1320 })
                        if (m >= h && m <= h + 90 && Once("blackout" + h))
                        {
                            string goes = Power.Blackout(Random.value < 0.4f ? (Vector3?)me : null);
                            if (goes != null) Radio.Alert("POWER OUTAGE", $"The power is out across {goes}. Crews can't reach the substations in this weather.");
                        }
                    if (m >= 1080 && m < 1140 && Once("storm_siren")) Sky.Siren(15);
                    break;

                case Stage.Riots:
                    // No clock window applies, so this fires on the first events tick of each
                    // Riots day that has fewer than 4 dark districts.
                    if (Power.DarkCount < 4 && Once("riot_blackout"))
                    {
                        string goes = Power.Blackout();
                        if (goes != null) Radio.Say($"Rioters have wrecked the substation for {goes}. No power there until further notice.");
                    }
                    if (m >= 1240 && m < 1260 && Once("curfew_siren"))
                    {
                        Sky.Siren(20);
                        Radio.Alert("CURFEW", "Curfew begins in twenty minutes. Anyone outside after nine will be shot.");
                    }
                    // This matches the first three minutes of each two-hour block, and the key
                    // names the block. For example, m = 483 gives "wreck4", so it happens once per
                    // block per day.
                    if (m % 120 < 3 && Once("wreck" + (m / 120))) TownDamage(me);
                    break;

                case Stage.Infection:
                case Stage.Final:
                    if (m >= 1180 && m < 1200 && Once("night_siren"))
                    {
                        Sky.Siren(25);
                        Radio.Alert("EMERGENCY ALERT",
                            st == Stage.Final ? "The horde is coming tonight. Every one of them. Barricade and hold."
                                              : "Nightfall in twenty minutes. Get inside. Barricade your doors.");
                    }
                    // Same idea with three-hour blocks; m = 545 gives block 3.
                    if (m % 180 < 3 && Once("wreck" + (m / 180))) TownDamage(me);
                    // Once per day, one more district goes dark while fewer than 5 are dark.
                    if (Power.DarkCount < 5 && Once("dark5")) Power.Blackout();
                    break;
            }
        }

        /// <summary>
        /// Each placement is skipped when SpawnAround finds no spot. The wreck goes 25–70 units
        /// from the player, and the barricade 30–80 units out with a random yaw. The car fire
        /// searches 50 units around a random point up to 40 units away.
        /// </summary>
        private static void TownDamage(Vector3 me)
        {
            if (Places.SpawnAround(me, 25, 70, out var p)) Props.Wreck(p, Random.Range(0f, 360f));
            if (Places.SpawnAround(me, 30, 80, out var q)) Props.Barricade(q, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            Fires.StartNearestCar(me + Vec.Flat(Random.insideUnitSphere) * 40f, 50f);
        }

        // Stage boundaries: fires, sounds, radio cues.
        public static void OnStageChanged(Stage was, Stage now)
        {
            // Only entering Storm or Riots sounds a siren here.
            EotwCore.Msg($"Stage: {Arc.Name(was)} -> {Arc.Name(now)} (day {Arc.Day}).");
            if (now == Stage.Storm) Sky.Siren(20);
            if (now == Stage.Riots) Sky.Siren(25);
        }

        public static void OnNightfall(int day, Stage st)
        {
            // Nightfall sirens are only for Infection and Final.
            if (st == Stage.Infection || st == Stage.Final) Sky.Siren(18);
        }

        public static void OnDawn(int day, Stage st)
        {
            Survivors.OnDawn();
            // back is post-decremented, and only for awake zombies. The first two awake zombies
            // see 2 and 1 and are kept. From the third on, any zombie more than 25 units from the
            // player is put away.
            int back = 2;
            foreach (var a in People.List)
                if (a.Side == Side.Zombie && !a.Dormant && back-- <= 0 && Vector3.Distance(a.Pos, Gfx.PlayerPos()) > 25f)
                    People.PutAway(a);
        }

        public static void OnFinalNightSurvived()
        {
            // "choose" marks the state as waiting for the player's pick, which ChooseEnding later
            // replaces.
            State.S.Ending = "choose";
            State.S.EndingDay = Arc.Day;
            Hud.Banner("YOU SURVIVED", $"{State.S.NightsSurvived} nights. Now choose how this ends.", new Color(1f, 0.82f, 0.35f));
            Radio.Alert("EMERGENCY ALERT",
                "The convoys are moving and the generators can still be restarted. Choose: get out, or take the town back.");
            FortifyApi.LogEvent("End Of The World", "Hyland Point", State.S.NightsSurvived, "survived the final night");
            EndScreen.OpenEnding();
        }

        // ---------------------------------------------------------------- external hooks

        // Lightning hits: sometimes a fire, and sometimes part of a grid.
        public static void OnLightningStrike(Vector3 at)
        {
            // Strikes before the Storm stage, or on a guest, are ignored.
            if (Arc.Now < Stage.Storm || !FortifyApi.IsHost) return;
            if (Random.value < 0.35f) Fires.Start(at, Random.Range(120f, 300f), Random.Range(0.7f, 1.2f));
            // A blackout is only tried while at least one district is still lit.
            if (Power.DarkCount < Power.DistrictCount && Random.value < 0.15f)
            {
                string goes = Power.Blackout(at);
                if (goes != null) Radio.Alert("POWER OUTAGE", $"Lightning hit the lines: {goes} has lost power.");
            }
        }

        // The fallen get back up as infected a little later.
        public static void Infect(Actor a)
        {
            // Null actors and existing zombies are ignored, and the reference check keeps an actor
            // queued only once. Each queued actor rises 10–18 unscaled seconds later.
            if (a == null || a.Side == Side.Zombie) return;
            foreach (var (x, _) in Rising) if (ReferenceEquals(x, a)) return;
            Rising.Add((a, Time.unscaledTime + Random.Range(10f, 18f)));
        }

        private static void Rise(float now)
        {
            // The loop walks backwards so RemoveAt does not skip entries. A due entry is dropped
            // even if it cannot turn, for example when its NPC is gone, it is dormant, or it has
            // left People.List.
            for (int i = Rising.Count - 1; i >= 0; i--)
            {
                var (a, at) = Rising[i];
                if (now < at) continue;
                Rising.RemoveAt(i);
                if (a?.Npc == null || a.Dormant || !People.List.Contains(a)) continue;
                People.Turn(a, Side.Zombie, Kind.Normal);
                Zombies.Setup(a);
                Sfx.At(a.Pos, "groan3", 0.9f, 30f);
                EotwCore.Msg($"{a.Name} got back up as one of the infected.");
            }
        }

        public static void OnActorDown(Actor a)
        {
            // Only killer leaders and allies produce notices; other deaths pass silently.
            if (a.Side == Side.Killer && a.Kind == Kind.Leader)
            {
                FortifyApi.Notify("Killer leader down", "Search the body: leaders carry guns, ammo and cash.");
                Radio.Maybe("One of the masked gangs lost its leader tonight. Good riddance.");
            }
            if (a.Side == Side.Ally) FortifyApi.Notify("Your recruit is down", $"{a.Name} took a beating.");
        }

        // A customer paid far more than the price; mark the moment (rate-limited).
        public static void Desperate(float extra)
        {
            // _desperateAt starts at -100, so the first call always passes; later calls need 30 s
            // between them.
            if (Time.unscaledTime - _desperateAt < 30f) return;
            _desperateAt = Time.unscaledTime;
            FortifyApi.Notify("Desperate times", $"Your customer paid ${extra:N0} over the price. Everyone wants to forget.");
        }

        public static void ChooseEnding(string which)
        {
            // EndingDay records the arc day the choice was made.
            State.S.Ending = which;
            State.S.EndingDay = Arc.Day;
            Ending.Start(which);
        }

        public static string EndingText() => Ending.Text();
        public static string EvacDescription() => Ending.EvacDescription();

        // ---------------------------------------------------------------- end

        public static void Recover(string outcome)
        {
            EotwCore.Msg("The world recovers: " + outcome);
            // Each teardown step has its own try so one failing subsystem cannot block the rest.
            // risen stays 0 if ReviveTouched throws.
            try { People.ReleaseAll(); } catch (System.Exception e) { EotwCore.Warn("Recovery (people): " + e.Message); }
            int risen = 0; try { risen = People.ReviveTouched(); } catch { }
            try { Power.RestoreAll(); } catch { }
            try { Sky.RestoreWeather(); Sky.StopSiren(); } catch { }
            try { Cops.LowerCheckpoints(); } catch { }
            try { Fires.Reset(); } catch { }
            try { Survivors.Clear(); } catch { }
            try { Loot.Clear(); } catch { }
            try { Ending.Clear(); } catch { }
            try { Props.Clear(); } catch { }
            Usables.Clear();
            Gangs.Reset(); Zombies.Reset(); Allies.Reset(); Arc.Reset();
            Rising.Clear(); Fired.Clear();

            var s = State.S;
            s.Active = false;
            // Update returns early once Active is false, before the 1 s share tick. This direct
            // call is therefore what passes the ended run on to guests.
            Guest.Share();
            s.Ending = "";
            s.Outcome = outcome;
            // TimesEnded counts finished runs and is not reset by Begin.
            s.TimesEnded++;
            Hud.Banner("THE WORLD RECOVERS", outcome, new Color(0.55f, 0.85f, 1f));
            Radio.Say("This is Hyland Point radio. The power is back, the streets are clear and people are coming home. It's over.");
            FortifyApi.LogEvent("End Of The World", "Hyland Point", s.NightsSurvived, outcome);
            EotwCore.Msg($"Recovery done: everyone given back, {risen} brought round, lights on, weather back to normal.");
        }

        /// <summary>
        /// The parameter is not read. Unlike Recover, this calls Forget and Reset rather than the
        /// release and restore calls, and it also clears Radio, Hud and the two local flags.
        /// </summary>
        public static void ResetAll(bool unused)
        {
            People.Forget(); Props.Forget(); Fires.Reset(); Sky.Reset();
            Power.Reset(); Places.Reset(); Cops.Reset(); Survivors.Reset(); Loot.Reset();
            Ending.Reset(); Usables.Clear(); Gangs.Reset(); Zombies.Reset(); Allies.Reset();
            Arc.Reset(); Radio.Reset(); Hud.Reset(); EndScreen.Reset();
            Rising.Clear(); Fired.Clear();
            _darkWanted = 0; _rebuildEnding = false;
        }

        // ---------------------------------------------------------------- diagnostics and dev

        public static string CensusText()
        {
            // Town size is floored at 1. The figures are fractions of it, not live counts. For
            // example, with 3 infection nights on night 3 and 200 townspeople: zf = 0.15 +
            // 0.45·2/3 = 0.45, so 90 infected; kf = 0.35 − 0.135 = 0.215, so 43 survivors; rf =
            // 0.1, so 20 killers. Earlier stages give zeros.
            int total = Mathf.Max(1, People.TownCount);
            var st = Arc.Now;
            float zf = 0, rf = 0, kf = 0;
            int night = Arc.ZombieNight(Arc.Day);
            switch (st)
            {
                case Stage.Riots: rf = 0.06f; kf = 0.35f; break;
                case Stage.Infection: zf = 0.15f + 0.45f * (night - 1) / Mathf.Max(1, EotwCore.InfectionNights); rf = 0.1f; kf = 0.35f - zf * 0.3f; break;
                case Stage.Final: case Stage.After: zf = 0.7f; rf = 0.06f; kf = 0.12f; break;
            }
            int z = Mathf.RoundToInt(total * zf), r = Mathf.RoundToInt(total * rf), k = Mathf.RoundToInt(total * kf);
            int cops = 0;
            // Any failure reading the game's officer list reports 0 police.
            try { cops = Il2CppScheduleOne.Police.PoliceOfficer.Officers?.Count ?? 0; } catch { }
            return $"{z} infected, {k} survivors holed up, {r} killers, {cops} police   " +
                   $"(near you: {People.Count(Side.Zombie, true)} infected, {Gangs.Rioters} rioters, {Gangs.Killers} killers, {Survivors.Forts.Count} forts)";
        }

        // Called by Commands / dev keys / the end screen.
        public static void DevNextDay() { State.S.ArcDay++; Arc.DevRestartNight(); EotwCore.Msg($"Dev: day {Arc.Day} ({Arc.StageName})."); }
        public static void DevJumpTo(Stage st)
        {
            // Each stage maps to its first day. With 2 days per stage and 3 infection nights, that
            // gives Warning 1, Storm 3, Riots 5, Infection 7 and Final 10. Any other stage keeps
            // the current day.
            int per = EotwCore.DaysPerStage;
            State.S.ArcDay = st switch
            {
                Stage.Warning => 1,
                Stage.Storm => per + 1,
                Stage.Riots => 2 * per + 1,
                Stage.Infection => 3 * per + 1,
                Stage.Final => 3 * per + EotwCore.InfectionNights + 1,
                _ => State.S.ArcDay
            };
            Arc.DevRestartNight();
            EotwCore.Msg($"Dev: jumped to day {Arc.Day} ({Arc.StageName}).");
        }
        /// <summary>
        /// The time is passed to the game as hhmm, so 1955 is 19:55, just before the evening beats.
        /// </summary>
        public static void DevTime(int hhmm) { try { TimeManager.SetTime(hhmm); EotwCore.Msg($"Dev: time set to {hhmm}."); } catch (System.Exception e) { EotwCore.Warn("Dev time: " + e.Message); } }

        private static void DevKeys()
        {
            // Dev keys need dev keys enabled, the end screen closed and a Shift held. Shift+7
            // works even with no run. Update calls this before its host check, so the keys act on
            // guests as well.
            if (!FortifyApi.DevKeys || EndScreen.Open) return;
            if (!(FortifyApi.KeyHeld(KeyCode.LeftShift) || FortifyApi.KeyHeld(KeyCode.RightShift))) return;
            if (FortifyApi.KeyDown(KeyCode.Alpha7)) { EndScreen.OpenMain(); return; }
            if (!State.S.Active) return;
            if (FortifyApi.KeyDown(KeyCode.Alpha4)) DevNextDay();
            if (FortifyApi.KeyDown(KeyCode.Alpha5)) DevTime(1955);
            if (FortifyApi.KeyDown(KeyCode.Alpha6)) Arc.DevWaveNow();
            if (FortifyApi.KeyDown(KeyCode.Alpha8)) DevSides();
        }

        /// <summary>
        /// Fired holds day-prefixed beat keys. Rising holds each actor paired with the unscaled
        /// time it rises.
        /// </summary>
        private static readonly HashSet<string> Fired = new();
        private static readonly List<(Actor a, float at)> Rising = new();
        private static float _desperateAt = -100f;

        // Made-up people, one of each side, lined up in front of you so you can stand and look at
        // them: infected, brute, killer, rioter, survivor.
        private static void DevSides()
        {
            var p = Gfx.PlayerPos();
            var cam = Gfx.Cam();
            // The camera's forward is flattened; world forward is used if there is no camera.
            var fwd = cam != null ? Vec.Flat(cam.forward).normalized : Vector3.forward;
            int n = 0;
            foreach (var (side, kind) in new[]
            {
                (Side.Zombie, Kind.Normal), (Side.Zombie, Kind.Brute), (Side.Killer, Kind.Leader),
                (Side.Rioter, Kind.Normal), (Side.Survivor, Kind.Normal)
            })
            {
                // Cross(up, fwd) is the right-hand direction. n runs 0–4, giving sideways offsets
                // of −3.2, −1.6, 0, 1.6 and 3.2, so the row is centred 7 units ahead.
                var spot = p + fwd * 7f + Vector3.Cross(Vector3.up, fwd) * ((n++) - 2) * 1.6f;
                var a = People.Spawn(side, kind, spot, p);
                // The first failed spawn stops the row; figures already spawned stay.
                if (a == null) { EotwCore.Msg("Dev: no free townsperson to show."); break; }
                if (side == Side.Zombie) Zombies.Setup(a);
                a.Dormant = false;
                try { a.Npc.Movement.FacePoint(p, 0.3f); } catch { }
                StandStill.Add(a);
            }
            EotwCore.Msg("Dev: one of each side in front of you (they stand still for 30 s).");
        }
    }

    // Actors we pose on purpose (Dev: One of everything) must not be given orders for a while.
    internal static class StandStill
    {
        private static readonly List<(Actor a, float until)> List = new();
        /// <summary>
        /// Entries are never removed from the list. Holding ignores expired ones, and Add also
        /// pushes the actor's next order and next think 30 s ahead.
        /// </summary>
        public static void Add(Actor a) { List.Add((a, Time.unscaledTime + 30f)); a.NextOrder = Time.unscaledTime + 30f; a.NextThink = Time.unscaledTime + 30f; }
        public static bool Holding(Actor a)
        {
            foreach (var (x, t) in List) if (ReferenceEquals(x, a) && Time.unscaledTime < t) return true;
            return false;
        }
    }
}
