using System;
using System.Collections.Generic;
using HoldTheFort;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using Random = UnityEngine.Random;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace EndOfTheWorld
{
    /// <summary>
    /// The arc's clock. Game days advance the arc day, and the arc day picks the stage.
    /// Night runs from 8 PM to 4 AM. Wave times are offsets from 8 PM.
    /// </summary>
    internal static class Arc
    {
        static int _lastMinute = -1;
        static Stage _lastStage = Stage.None;
        static int _nightDay;                 // 0 = daytime or unknown, else the game day of tonight
        static int _lastBannerDay;
        static float _nextTick;

        // ---------- basics ----------

        /// <summary>The arc day, never below 1. Day 1 is the first warning day.</summary>
        public static int Day => Mathf.Max(1, State.S.ArcDay);
        public static int Minute => HoldTheFort.FortifyApi.GameMinute;
        /// <summary>
        /// The day has 1440 minutes. Night is 8 PM (1200) to 4 AM (240) and wraps midnight, hence
        /// the OR.
        /// </summary>
        public static bool IsNight { get { int m = Minute; return m >= 1200 || m < 240; } }
        /// <summary>
        /// Curfew is 9 PM to 5 AM, an hour later on each end than the night.
        /// </summary>
        public static bool IsCurfew { get { int m = Minute; return m >= 1260 || m < 300; } }

        /// <summary>
        /// With 3 days per stage, days 1-3 are Warning, 4-6 Storm and 7-9 Riots. Infection runs for
        /// the next InfectionNights days, then Final. A set ending overrides all of these. An
        /// inactive state is None.
        /// </summary>
        public static Stage StageOf(int day)
        {
            if (!State.S.Active) return Stage.None;
            if (!string.IsNullOrEmpty(State.S.Ending)) return Stage.After;
            int per = EotwCore.DaysPerStage;
            if (day <= per) return Stage.Warning;
            if (day <= per * 2) return Stage.Storm;
            if (day <= per * 3) return Stage.Riots;
            if (day <= per * 3 + EotwCore.InfectionNights) return Stage.Infection;
            return Stage.Final;
        }
        public static Stage Now => StageOf(Day);
        /// <summary>The stage of the night that is current. During the last night of a stage, this is still that stage, not the next.</summary>
        public static Stage NightStage => _nightDay > 0 ? StageOf(_nightDay) : Now;
        public static string StageName => Name(Now);
        public static string Name(Stage s)
        {
            return s switch
            {
                Stage.Warning => "Warning signs",
                Stage.Storm => "Storms and blackouts",
                Stage.Riots => "Riots",
                Stage.Infection => "The infection",
                Stage.Final => "The final night",
                Stage.After => "After the end",
                _ => "Normal",
            };
        }

        /// <summary>0..1 from the start of the current stage to its end, for the HUD.</summary>
        public static float StageProgress
        {
            get
            {
                int per = EotwCore.DaysPerStage;
                int d = Day;
                // dw is the fraction of the game day gone by; noon (720) gives 0.5.
                float dw = Mathf.Clamp01(Minute / 1440f);
                switch (Now)
                {
                    // With 3 days per stage, day 2 at noon gives (2 - 1 + 0.5) / 3 = 0.5.
                    case Stage.Warning: return Mathf.Clamp01((d - 1 + dw) / per);
                    case Stage.Storm: return Mathf.Clamp01((d - per - 1 + dw) / per);
                    case Stage.Riots: return Mathf.Clamp01((d - 2 * per - 1 + dw) / per);
                    case Stage.Infection: return Mathf.Clamp01((d - 3 * per - 1 + dw) / EotwCore.InfectionNights);
                    default: return 1;
                }
            }
        }
        /// <summary>Zombie night number for a day after the riot stage. 1,2,3...</summary>
        public static int ZombieNight(int day) { return Mathf.Max(0, day - 3 * EotwCore.DaysPerStage); }

        public static void Reset()
        {
            _lastMinute = -1; _nightDay = 0; _lastStage = Stage.None; _lastBannerDay = 0;
            _nextTick = 0; Waves.Clear(); _wave = 0; _waveCount = 0;
        }

        // ---------- update ----------

        public static void Tick()
        {
            // The throttle uses unscaled real time, so checks run every half second whatever the
            // game's time scale.
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.5f;
            var s = State.S;

            // Take the game day as the baseline if none is set yet, then count the game days that passed
            if (s.LastElapsed <= 0 && HoldTheFort.FortifyApi.Day > 0 && s.StartElapsed > 0)
                s.LastElapsed = HoldTheFort.FortifyApi.Day;
            int gameNow = HoldTheFort.FortifyApi.Day;
            // A jump of several game days adds them all at once. A game day below the baseline is
            // ignored, so the arc day never goes back.
            if (gameNow > s.LastElapsed)
            {
                s.ArcDay += gameNow - s.LastElapsed;
                s.LastElapsed = gameNow;
            }

            int m = Minute;
            if (_lastMinute < 0) _lastMinute = m;
            // The night opens at 8 PM or on the first tick after it. After midnight it is keyed to
            // the previous day, and never below day 1. From 4:00 to 5:00 AM it stays open. Dawn
            // fires from 5 AM until noon. From noon on, the night is dropped with no OnDawn and no
            // survived count.
            bool night = IsNight;

            // Night began. After midnight it belongs to the previous day
            if (night && _nightDay == 0)
                BeginNight(m < 720 ? Day - 1 : Day);
            // Morning. Dawn once per night, i.e. as soon as we're clearly in the day again
            if (!night && _nightDay > 0 && m >= 300 && m < 720)
                EndNight();
            else if (!night && _nightDay > 0 && m >= 720)
            {
                // Missed the dawn window. Just clear the night
                _nightDay = 0; Waves.Clear();
            }

            Stage now = Now;
            // The day banner shows once per arc day and waits until daytime. A day that starts
            // after midnight gets its banner after 4 AM.
            if (Day != _lastBannerDay && !night)
            {
                _lastBannerDay = Day;
                NewDay(now);
            }
            if (now != _lastStage)
            {
                var from = _lastStage;
                _lastStage = now;
                // The first tick after a reset only records the stage and sends no change event.
                if (from != Stage.None) World.OnStageChanged(from, now);
            }

            // Wave releases
            if (_nightDay > 0) UpdateWaves(m);
            _lastMinute = m;
        }

        static void NewDay(Stage st)
        {
            string line = st switch
            {
                Stage.Warning => "Something is wrong. Listen to the radio.",
                Stage.Storm => "The storms are here. The power won't last.",
                Stage.Riots => "Everyone is armed. The police are losing control.",
                Stage.Infection => ZombieNight(Day) == 1 ? "The dead are walking. Scavenge by day. Survive the night." : "Scavenge by day. Survive the night.",
                Stage.Final => "This is the last night. Hold on until dawn.",
                _ => "",
            };
            if (st == Stage.After) return; // after the end, the ending banner already said it
            Hud.Banner($"DAY {Day}", line, new Color(1f, 0.55f, 0.15f));
            Radio.OnNewDay(st, Day);
        }

        // ---------- zombie nights ----------

        static readonly List<int> Waves = new List<int>();   // offsets from 8:00 pm, in tonight's clock
        static int _wave;                                    // how many tonight's waves have fired
        static int _waveCount;

        /// <summary>
        /// This uses the stage of the night's own day, not the current day. A night begun on the
        /// last infection day keeps its waves even after the arc day rolls over at midnight.
        /// </summary>
        public static bool WaveNight => _nightDay > 0 && StageOf(_nightDay) is Stage.Infection or Stage.Final;
        public static bool FinalNight => _nightDay > 0 && StageOf(_nightDay) == Stage.Final;
        public static int NightNumber => _nightDay;
        public static int Wave => _wave;
        public static int WaveCount => _waveCount;
        public static bool AllWavesSent => _waveCount > 0 && _wave >= _waveCount;
        /// <summary>
        /// Maps a minute of the day to minutes since 8 PM. Adding 1440 keeps the result
        /// non-negative, since C# % keeps the sign of the left side. For example, 2:00 AM (120)
        /// gives (120 - 1200 + 1440) % 1440 = 360.
        /// </summary>
        static int SinceEight(int m) { return ((m - 1200) + 1440) % 1440; }

        static void BeginNight(int day)
        {
            _nightDay = Mathf.Max(1, day);
            Waves.Clear(); _wave = 0;
            var st = StageOf(_nightDay);
            if (st is Stage.Infection or Stage.Final)
            {
                int zn = ZombieNight(_nightDay);
                bool final = st == Stage.Final;
                // Infection nights get 3, 4, then 5 waves from the third zombie night on. The
                // final night gets 6.
                _waveCount = final ? 6 : Mathf.Clamp(2 + zn, 3, 5);
                // Wave times spread evenly from 9:00 pm to 3:15 am
                int start = 60;
                int end = 435;
                for (int i = 0; i < _waveCount; i++)
                    Waves.Add(start + (end - start) * i / Mathf.Max(1, _waveCount - 1));
                string title = final ? $"NIGHT {_nightDay}: THE HORDE IS COMING" : $"NIGHT {_nightDay}";
                string sub = final ? "Survive until dawn. Hold your fort." : $"{_waveCount} waves tonight. Get to your fort.";
                Hud.Banner(title, sub, new Color(0.9f, 0.12f, 0.1f));
                Radio.Say(final ? "This is the last broadcast. Whoever is still out there: barricade, and do not open your doors until sunrise." : "Night is falling. Stay inside. Do not open your doors for anyone.");
                Sfx.Ui("sting", 0.8f);
            }
            else
            {
                _waveCount = 0;
                // during the riot stage, nights are curfew
                if (st == Stage.Riots) Hud.Banner($"NIGHT {_nightDay}: CURFEW", "Police will shoot anyone on the streets.", new Color(0.3f, 0.5f, 1f));
            }
            World.OnNightfall(_nightDay, st);
        }

        static void EndNight()
        {
            // Read the stage before clearing _nightDay, because StageOf(n) is what decides the
            // dawn handling.
            int n = _nightDay; Stage st = StageOf(n);
            _nightDay = 0; Waves.Clear(); Zombies.Reset();
            if (st is Stage.Infection or Stage.Final)
            {
                // Max keeps the count from dropping if an earlier night is survived again.
                State.S.NightsSurvived = Mathf.Max(State.S.NightsSurvived, ZombieNight(n));
                // The final night returns before the survived banner and before World.OnDawn; only
                // OnFinalNightSurvived runs.
                if (st == Stage.Final) { World.OnFinalNightSurvived(); return; }
                // The total counts the final night on top of the infection nights.
                Hud.Banner("YOU SURVIVED THE NIGHT", $"{ZombieNight(n)} of {EotwCore.InfectionNights + 1} nights", new Color(1f, 0.85f, 0.4f));
            }
            World.OnDawn(n, st);
        }

        static void UpdateWaves(int m)
        {
            if (!WaveNight) return;
            if (_wave >= Waves.Count) return;
            int offset = SinceEight(m);
            // At most one wave fires per tick. If the clock jumps past several wave times, the
            // waves go out one every half second rather than all together.
            if (offset < Waves[_wave]) return;
            // do not rush past multiple thresholds: we fire at most one wave per check
            if (offset > 480) return; // past 4:00 am the night is over. Skip so we don't dump the remaining waves at once
            _wave++;
            Zombies.SendWave(_wave, _waveCount, ZombieNight(_nightDay), FinalNight);
        }

        // ---------- Admin "Wave Now" ----------

        /// <summary>Force the next wave. By day, or if tonight isn't a zombie night, it spawns a small wave anyway so you can see them.</summary>
        public static void DevWaveNow()
        {
            if (_nightDay == 0 && IsNight) BeginNight(Day);
            if (!WaveNight)
            {
                EotwCore.Msg("Dev: no zombie night is on (stage " + Name(NightStage) + ").");
                Zombies.SendWave(1, 1, Mathf.Max(1, ZombieNight(Day)), false);
                return;
            }
            // move the next wave to now; the tick sends it, but none past 4:00 am
            int now = SinceEight(Minute);
            if (_wave < Waves.Count && now <= 480) { Waves[_wave] = now; return; }
            // Past 4:00 am the next wave goes at once; once all waves are out, the last is sent again.
            _wave = Mathf.Min(_wave + 1, Waves.Count);
            Zombies.SendWave(_wave, _waveCount, ZombieNight(_nightDay), FinalNight);
        }

        /// <summary>Clear the current night so it begins again on the next tick.</summary>
        public static void DevRestartNight() { _nightDay = 0; Waves.Clear(); _wave = 0; }

        // ---------- events ----------

        public static string NextEventText()
        {
            var st = Now; int m = Minute;
            if (_nightDay > 0 && WaveNight)
            {
                if (_wave < Waves.Count)
                {
                    // Converts the offset back to a minute of day: 435 gives 1635 % 1440 = 195,
                    // which is 3:15 AM.
                    int toTime = (1200 + Waves[_wave]) % 1440;
                    return $"Wave {_wave + 1} of {_waveCount} at {Clock(toTime)}";
                }
                return "Hold on until dawn";
            }
            if (st is Stage.Infection or Stage.Final)
            {
                if (m >= 1200) return "Night";
                // At 6:30 PM (1110) this reads "1h 30m".
                return $"Nightfall at 8:00 PM ({(1200 - m) / 60}h {(1200 - m) % 60}m)";
            }
            if (st == Stage.Riots) return "Curfew at 9:00 PM";
            return "Day " + EotwCore.TotalDays + " is the last";
        }

        public static string Clock(int minute)
        {
            // Double modulo also normalizes negative input: -60 becomes 1380, which is 11:00 PM.
            minute = ((minute % 1440) + 1440) % 1440;
            int h = minute / 60, mn = minute % 60;
            string ap = h >= 12 ? "PM" : "AM";
            int h12 = h % 12; if (h12 == 0) h12 = 12;
            return $"{h12}:{mn:00} {ap}";
        }
    }

    // ======================================================================
    // CIVIL ORDER: police fight hostile people, a curfew holds after dark from the riot stage on, and martial law
    // puts checkpoints on the roads where the player can pay a bribe to be left alone for the night
    // ======================================================================
    internal static class Cops
    {
        static float _nextThink, _nextCurfew, _curfewWarned;

        const string Gun = "Avatar/Equippables/M1911";
        const string Taser = "Avatar/Equippables/Taser";
        const string Baton = "Avatar/Equippables/Baton";

        static readonly CheckpointManager.ECheckpointLocation[] Points =
        {
            CheckpointManager.ECheckpointLocation.Highway,
            CheckpointManager.ECheckpointLocation.HwyWestEntrance,
            CheckpointManager.ECheckpointLocation.DockEntrance,
            CheckpointManager.ECheckpointLocation.HwyUtahEntrance,
        };

        /// <summary>
        /// Holds only checkpoints this code switched on, so lowering leaves any the game had
        /// running itself.
        /// </summary>
        static readonly HashSet<CheckpointManager.ECheckpointLocation> Raised = new HashSet<CheckpointManager.ECheckpointLocation>();
        static readonly List<(Vector3 pos, GameObject post)> Posts = new List<(Vector3, GameObject)>();
        static float _nextLaw;
        static bool _up;
        static int _warnedNight = -1;

        public static bool MartialLaw => _up;

        public static void Reset()
        {
            _up = false;
            Raised.Clear();
            Posts.Clear();
            _nextThink = 0; _nextCurfew = 0; _nextLaw = 0;
            _warnedNight = -1;
        }

        /// <summary>
        /// The bribe holds only while tonight's day (the night's own day after midnight, the arc
        /// day otherwise) equals the one it was paid for, so it lapses at that night's dawn.
        /// </summary>
        public static bool Bribed => State.S.BribedDay == Tonight;
        static int Tonight => Arc.NightNumber > 0 ? Arc.NightNumber : Arc.Day;

        public static void Update()
        {
            float now = Time.unscaledTime;
            Stage st = Arc.Now;
            // This relies on the Stage order: law runs from Riots up to Final, with After
            // excluded.
            bool lawOn = st >= Stage.Riots && st != Stage.After;

            // Martial law puts a visible checkpoint up on the real town roads. Re-checked every 20 seconds
            if (now >= _nextLaw)
            {
                // A stage change can take up to 20 seconds to raise or lower the checkpoints.
                _nextLaw = now + 20f;
                if (lawOn && !_up) RaiseCheckpoints();
                else if (!lawOn && _up) LowerCheckpoints();
            }

            // Cops fight hostile people from the storm stage on. Curfew runs after this check and
            // needs the riot stage.
            if (st < Stage.Storm || now < _nextThink) return;
            _nextThink = now + 1f;

            foreach (var cop in Nearby.Cops)
            {
                try
                {
                    if (cop == null || !Nearby.Alive(cop)) continue;
                    if (cop.PursuitBehaviour != null && cop.PursuitBehaviour.Active) continue; // already chasing someone, leave it
                    var cb = cop.Behaviour != null ? cop.Behaviour.CombatBehaviour : null;
                    if (cb == null || cb.Active) continue;

                    // nearest hostile Actor within 32 m of this cop, if any
                    Actor target = null; float best = 1024f;
                    Vector3 mine = cop.transform.position;
                    foreach (var a in People.List)
                    {
                        if (!a.Hostile || a.Dormant || !a.Up) continue;
                        float d = (a.Pos - mine).sqrMagnitude;
                        if (d < best) { best = d; target = a; }
                    }
                    if (target == null) continue;
                    if (!Nearby.Sees(mine, target.Pos + Vector3.up * 1.2f, target.Npc.transform.root)) continue;

                    // rioters without a firearm get a taser or baton, everyone else the gun
                    string wep = target.Side == Side.Rioter && target.Weapon != null && !target.Weapon.Contains("M1911") && !target.Weapon.Contains("Revolver")
                        ? (Random.value < 0.5f ? Taser : Baton) : Gun;
                    // NonLethal gives the taser against everyone but the infected.
                    if (EotwCore.CopLethality == "NonLethal" && target.Side != Side.Infected) wep = Taser;
                    // A high hit count keeps the fight from ending early; only range ends it.
                    cb.GiveUpRange = 40f; cb.GiveUpAfterSuccessfulHits = 1000;
                    cb.SetWeapon(wep);
                    cb.SetTargetAndEnable_Server(target.Npc.NetworkObject);
                    if (Random.value < 0.3f) { try { cop.ShowWorldSpaceDialogue(Lines.Pick(Lines.Cop), 3f); } catch { } }
                }
                catch (Exception e) { EotwCore.ErrorOnce("cops", e); }
            }

            Curfew(now, st);
        }

        // ---------- curfew ----------

        static void Curfew(float now, Stage st)
        {
            if (st < Stage.Riots) return;
            if (!Arc.IsCurfew) return;
            if (EotwCore.CopLethality == "Off") return;
            if (Bribed) return;
            if (now < _nextCurfew) return;
            // The cheap checks run before this throttle, so the 2 second timer only starts once
            // curfew actually applies.
            _nextCurfew = now + 2f;

            Player local = Player.Local;
            if (local == null || !Nearby.Alive(local)) return;
            if (local.IsInVehicle && Random.value < 0.5f) return; // in a vehicle, only half the checks count
            Vector3 spot = local.transform.position;

            // Standing on or within 3 m of owned property is exempt.
            if (Places.OnOwned(spot, 3f)) return;
            // under a roof is fine

            try
            {
                var em = NetworkSingleton<EnvironmentManager>.Instance;
                if (em != null && em.IsPositionUnderCover(spot)) return;
            }
            catch { }
            // already being pursued: leave it to that pursuit
            try { if (local.CrimeData != null && local.CrimeData.CurrentPursuitLevel != 0) return; } catch { }

            foreach (var cop in Nearby.Cops)
            {
                try
                {
                    if (cop == null || !Nearby.Alive(cop)) continue;
                    Vector3 mine = cop.transform.position;
                    if ((mine - spot).sqrMagnitude > 38 * 38) continue;
                    if (!Nearby.Sees(mine, spot + Vector3.up * 1.4f, local.transform.root)) continue;

                    bool lethal = EotwCore.CopLethality == "Lethal";
                    local.CrimeData.SetPursuitLevel(lethal ? PlayerCrimeData.EPursuitLevel.Lethal : PlayerCrimeData.EPursuitLevel.NonLethal);
                    local.CrimeData.RecordLastKnownPosition(true);
                    cop.BeginFootPursuit_Networked(local.PlayerCode, true);
                    try { cop.ShowWorldSpaceDialogue(lethal ? "Curfew! Open fire!" : "Curfew! On the ground!", 3f); } catch { }
                    if (_warnedNight != Arc.Day)
                    {
                        _warnedNight = Arc.Day;
                        Hud.Banner("CURFEW", lethal ? "Police are shooting on sight. Get indoors." : "Police are arresting anyone outside.", new Color(0.3f, 0.5f, 1f), true);
                    }
                    // After a spotting, the next curfew check waits 25 seconds.
                    _nextCurfew = now + 25f;
                    EotwCore.Msg("Curfew: an officer spotted you on the street.");
                    // Only the first cop that sees the player starts a pursuit.
                    return;
                }
                catch (Exception e) { EotwCore.ErrorOnce("curfew", e); }
            }
        }

        // ---------- martial law checkpoints ----------

        static void RaiseCheckpoints()
        {
            CheckpointManager cm = null;
            try { cm = NetworkSingleton<CheckpointManager>.Instance; } catch { }
            if (cm == null) return;
            // _up is set once the manager exists, even if every checkpoint then fails, so there is
            // no retry until the checkpoints are lowered.
            _up = true;
            foreach (var loc in Points)
            {
                try
                {
                    var ck = cm.GetCheckpoint(loc);
                    if (ck == null) continue;
                    bool already = false;
                    try { already = ck.ActivationState == RoadCheckpoint.ECheckpointState.Operational; } catch { }
                    // A checkpoint that is already operational still gets a post and a prompt, but
                    // it is not recorded in Raised.
                    if (!already) { cm.SetCheckpointEnabled(loc, true, 2); Raised.Add(loc); }

                    Vector3 pos = ck.transform.position;
                    var post = Props.CheckpointPost(pos, ck.transform.rotation);
                    Posts.Add((pos, post));
                    // The prompt sits 3.5 m to the checkpoint's right. It returns null at night or
                    // once bribed, so the bribe is offered only by day.
                    Usables.Add(pos + ck.transform.right * 3.5f, 4f, () =>
                    {
                        if (Arc.IsNight || Bribed) return null;
                        return "Talk to the officer at the checkpoint";
                    },
                    () => EndScreen.OpenBribe(), post);
                }
                catch (Exception e) { EotwCore.ErrorOnce("checkpoint " + loc, e); }
            }
            if (Posts.Count > 0)
            {
                EotwCore.Msg($"Martial law: {Posts.Count} police checkpoints up ({Raised.Count} raised by us).");
                Radio.Say("The governor has declared martial law. Checkpoints are going up on every road out of town.");
            }
        }

        public static void LowerCheckpoints()
        {
            CheckpointManager cm = null;
            try { cm = NetworkSingleton<CheckpointManager>.Instance; } catch { }
            foreach (var loc in Raised)
            {
                // Without a manager, only the local lists are cleared.
                try { cm?.SetCheckpointEnabled(loc, false, 0); } catch { }
            }
            Raised.Clear(); _up = false;
            foreach (var p in Posts)
            {
                var go = p.post;
                // The post's usables are removed before the post is destroyed.
                try { Usables.RemoveOwner(go); if (go != null) UnityEngine.Object.Destroy(go); } catch { }
            }
            Posts.Clear();
        }

        /// <summary>Nearest checkpoint post position, or null.</summary>
        public static Vector3? NearestPost(Vector3 p)
        {
            Vector3? best = null; float bd = float.MaxValue;
            foreach (var post in Posts)
            {
                var at = post.pos;
                float d = (at - p).sqrMagnitude;
                if (d < bd) { bd = d; best = at; }
            }
            return best;
        }

        public static void Bribe()
        {
            State.S.BribedDay = Tonight;
            HoldTheFort.FortifyApi.Notify("Checkpoint", "Paid off. The night patrols won't shoot you tonight.");
            EotwCore.Msg("Checkpoint: bribe paid for tonight.");
        }
    }
}
