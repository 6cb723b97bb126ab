/*
 * Runs the mod: on start it checks that the HoldTheFort assembly is loaded, creates the
 * preferences, hooks Fortify Your Base's load, save and unload events, and only then sets Ok and
 * installs the patches, the Fort app row and the sound prewarm. Every frame, OnUpdate runs
 * World.Update only while in game with data ready, and OnGUI draws Hud and EndScreen while in
 * game. The mod's state is one value stored under DataKey: it is read into State after a load,
 * written before a save once started, and cleared on unload. Errors from the loops are logged at
 * most once a minute per site.
 */
using System;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using HoldTheFort;

[assembly: MelonInfo(typeof(EndOfTheWorld.EotwCore), "End Of The World", "1.0.2", "")]

namespace EndOfTheWorld
{
    /// <summary>End Of The World: a slow ending a save can go through, on top
    /// of Fortify Your Base.</summary>
    public sealed class EotwCore : MelonMod
    {
        internal static MelonLogger.Instance Log;
        internal static EotwCore Instance;

        /// <summary>True if Fortify Your Base is there and the mod is awake.</summary>
        internal static bool Ok;

        /// <summary>
        /// Key under which State.Save's value is stored in, and read back from, Fortify Your Base's
        /// save data.
        /// </summary>
        private const string DataKey = "eldelio.endoftheworld";

        /// <summary>
        /// These entries stay null when the dependency is missing or before start up, so each dial
        /// property below falls back to its default.
        /// </summary>
        private static MelonPreferences_Entry<int> _daysPerStage;
        private static MelonPreferences_Entry<int> _infectionNights;
        private static MelonPreferences_Entry<int> _maxZombies;
        private static MelonPreferences_Entry<int> _maxPeople;
        private static MelonPreferences_Entry<int> _maxFires;
        private static MelonPreferences_Entry<float> _storm;
        private static MelonPreferences_Entry<float> _zombieMult;
        private static MelonPreferences_Entry<float> _riotMult;
        private static MelonPreferences_Entry<float> _volume;
        private static MelonPreferences_Entry<string> _copLethality;
        private static MelonPreferences_Entry<bool> _noKill;
        private static MelonPreferences_Entry<bool> _texts;
        private static MelonPreferences_Entry<bool> _sirens;
        private static MelonPreferences_Entry<bool> _hud;
        private static MelonPreferences_Entry<bool> _skyTint;

        // ----------------------------------------------------- The dials

        /// <summary>In-game days each stage lasts (1 = a week in all).</summary>
        public static int DaysPerStage { get { return Mathf.Clamp(_daysPerStage != null ? _daysPerStage.Value : 1, 1, 3); } }
        /// <summary>Nights of wave fighting before the final horde night.</summary>
        public static int InfectionNights { get { return Mathf.Clamp(_infectionNights != null ? _infectionNights.Value : 3, 1, 6); } }
        /// <summary>How bad the storm is over the whole end.</summary>
        public static float StormStrength { get { return Mathf.Clamp(_storm != null ? _storm.Value : 1f, 0f, 2f); } }
        /// <summary>More or fewer zombies each wave.</summary>
        public static float ZombieNumbers { get { return Mathf.Clamp(_zombieMult != null ? _zombieMult.Value : 1f, 0.25f, 3f); } }
        /// <summary>More or fewer rioters and killers loose on the streets.</summary>
        public static float RiotNumbers { get { return Mathf.Clamp(_riotMult != null ? _riotMult.Value : 1f, 0.25f, 3f); } }
        /// <summary>Hard cap on zombies near you at once (performance).</summary>
        public static int MaxZombies { get { return Mathf.Clamp(_maxZombies != null ? _maxZombies.Value : 14, 4, 30); } }
        /// <summary>Hard cap on armed townspeople near you at once.</summary>
        public static int MaxPeople { get { return Mathf.Clamp(_maxPeople != null ? _maxPeople.Value : 10, 4, 24); } }
        /// <summary>Hard cap on fires near you at once.</summary>
        public static int MaxFires { get { return Mathf.Clamp(_maxFires != null ? _maxFires.Value : 6, 0, 16); } }
        /// <summary>Off / NonLethal / Lethal.</summary>
        public static string CopLethality
        {
            get
            {
                // Trimmed, then matched loosely: " off " gives Off, "nonlethal" or "None" give
                // NonLethal (only the prefix is checked), and anything else, empty included, gives
                // Lethal.
                string v = (_copLethality != null ? _copLethality.Value : "Lethal").Trim();
                if (v.Equals("Off", StringComparison.OrdinalIgnoreCase)) return "Off";
                if (v.StartsWith("Non", StringComparison.OrdinalIgnoreCase)) return "NonLethal";
                return "Lethal";
            }
        }
        /// <summary>
        /// Unlike the other switches, NoKill defaults to false when its entry is missing; the rest
        /// default to true.
        /// </summary>
        public static bool NoKill { get { return _noKill != null && _noKill.Value; } }
        public static bool Texts { get { return _texts == null || _texts.Value; } }
        public static bool Sirens { get { return _sirens == null || _sirens.Value; } }
        public static bool ShowHud { get { return _hud == null || _hud.Value; } }
        public static bool SkyTint { get { return _skyTint == null || _skyTint.Value; } }
        public static float Volume { get { return Mathf.Clamp01(_volume != null ? _volume.Value : 0.8f); } }

        /// <summary>Total in-game days to the end: three stages + infection nights + 1.</summary>
        public static int TotalDays { get { return 3 * DaysPerStage + InfectionNights + 1; } }

        // -------------------------------------------------------- Start up

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            Instance = this;

            // Looks for the dependency by assembly name without naming its types; if the scan
            // throws, fyb stays false and the mod stops.
            bool fyb = false;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "HoldTheFort") { fyb = true; break; }
            }
            catch { }

            if (!fyb)
            {
                Log.Error("End Of The World needs Fortify Your Base (HoldTheFort.dll) in your Mods folder. It is not there, so this mod does nothing.");
                return;
            }

            // Preferences are made only after the dependency check, so without HoldTheFort.dll no
            // category or entries exist.
            MelonPreferences_Category c = MelonPreferences.CreateCategory("EndOfTheWorld", "End Of The World");
            _daysPerStage = c.CreateEntry("DaysPerStage", 1, "Days per stage", "How fast the world falls apart: in-game days each stage lasts (1 = a week in all, 2 or 3 = slower).");
            _infectionNights = c.CreateEntry("InfectionNights", 3, "Zombie nights", "Nights of zombie waves before the final horde night (1 to 6).");
            _storm = c.CreateEntry("StormStrength", 1f, "Storm strength", "0 = no lightning or thunder, 1 = normal, 2 = constant.");
            _zombieMult = c.CreateEntry("ZombieNumbers", 1f, "Zombie numbers", "More or fewer zombies in each wave (0.25 to 3).");
            _riotMult = c.CreateEntry("RiotNumbers", 1f, "Riot numbers", "More or fewer rioters and killers on the streets (0.25 to 3).");
            _copLethality = c.CreateEntry("CopLethality", "Lethal", "Cop lethality", "Lethal = cops shoot curfew breakers on sight at night; NonLethal = they taser and arrest; Off = no curfew chases.");
            _noKill = c.CreateEntry("NoKillMode", false, "No-kill mode", "Townspeople are only knocked out, never killed (zombies too: they go down and get back up as people at the end).");
            _maxZombies = c.CreateEntry("MaxZombies", 14, "Most zombies at once", "Hard cap on zombies near you at the same time (performance).");
            _maxPeople = c.CreateEntry("MaxPeople", 10, "Most armed people at once", "Hard cap on rioters, killers and survivors near you at the same time (performance).");
            _maxFires = c.CreateEntry("MaxFires", 6, "Most fires at once", "Hard cap on burning cars and fires near you (performance).");
            _texts = c.CreateEntry("EmergencyTexts", true, "Emergency texts", "Emergency alerts and radio news on your phone.");
            _sirens = c.CreateEntry("Sirens", true, "Sirens", "The town's air-raid siren during the end.");
            _hud = c.CreateEntry("ShowCounter", true, "Day counter", "The DAY / NIGHT counter at the top of the screen.");
            _skyTint = c.CreateEntry("OrangeSky", true, "Orange sky", "The burnt orange sky and darker colours while the end is on.");
            _volume = c.CreateEntry("Volume", 0.8f, "Volume", "Volume of the mod's sounds (0 to 1).");

            // If hooking the events fails, Ok is never set, so OnUpdate and OnGUI stay idle for
            // the session.
            try { Link(); }
            catch (Exception ex)
            {
                Log.Error("End Of The World could not link up with Fortify Your Base: " + ex.Message);
                return;
            }

            // Ok is set before the optional steps, so a failing patch or Fort app row only warns
            // and the rest of the mod still runs.
            Ok = true;
            try { Patches.Apply(HarmonyInstance); }
            catch (Exception ex) { Warn("Patches: " + ex.Message); }
            try { FortHook.Install(); }
            catch (Exception ex) { Warn("Fort app: " + ex.Message); }
            Sfx.Prewarm();
            Log.Msg("End Of The World 1.0.2 ready (Fortify Your Base " + SafeFybVersion() + "). Start it from the Fort app on your phone.");
        }

        // Everything that names HoldTheFort's types stays out of OnInitializeMelon, OnUpdate and
        // OnGUI: compiling a method loads the assemblies it names, so without HoldTheFort.dll
        // those would fail before their own checks could run.
        private static void Link()
        {
            FortifyApi.AfterLoad += OnLoaded;
            FortifyApi.BeforeSave += OnSaving;
            FortifyApi.Unloaded += OnUnloaded;
        }

        private static bool InGame() => FortifyApi.InGame;
        private static bool DataReady() => FortifyApi.DataReady;

        /// <summary>
        /// Reading the version touches HoldTheFort, so any failure is shown as "?" instead of
        /// breaking the ready message.
        /// </summary>
        private static string SafeFybVersion()
        {
            try { return FortifyApi.Version; } catch { return "?"; }
        }

        /// <summary>
        /// Warn and Msg swallow every exception and do nothing before Log is set, so any code may
        /// call them from a catch block.
        /// </summary>
        internal static void Warn(string msg) { try { if (Log != null) Log.Warning(msg); } catch { } }
        internal static void Msg(string msg) { try { if (Log != null) Log.Msg(msg); } catch { } }

        // ------------------------------ Fortify Your Base: save + loop

        private static void OnLoaded()
        {
            try
            {
                // State is loaded first and World.OnLoaded runs after it; a failure in either is
                // only warned about.
                State.Load(FortifyApi.GetData(DataKey));
                World.OnLoaded();
                if (State.S.Active) Msg("This save is in the end of the world: day " + Arc.Day + " of " + TotalDays + " (" + Arc.StageName + ").");
            }
            catch (Exception ex) { Warn("Load: " + ex.Message); }
        }

        private static void OnSaving()
        {
            try
            {
                // Nothing is written until the end has been started in this save.
                if (State.S.Started) FortifyApi.SetData(DataKey, State.Save());
            }
            catch (Exception ex) { Warn("Save: " + ex.Message); }
        }

        private static void OnUnloaded()
        {
            // State.Clear sits outside the try, so state is cleared even when resetting the world
            // throws.
            try { World.ResetAll(false); } catch (Exception ex) { Warn("Unload: " + ex.Message); }
            State.Clear();
        }

        public override void OnUpdate()
        {
            if (!Ok) return;
            bool ready = false;
            // A throw while asking HoldTheFort counts as not ready, and the frame is skipped.
            try { ready = InGame() && DataReady(); } catch { }
            if (!ready) return;
            try { World.Update(); } catch (Exception ex) { ErrorOnce("update", ex); }
        }

        public override void OnGUI()
        {
            if (!Ok) return;
            try
            {
                // Drawing needs only InGame, not DataReady as OnUpdate does.
                if (InGame())
                {
                    Hud.Draw();
                    EndScreen.Draw();
                }
            }
            catch (Exception ex) { ErrorOnce("screen", ex); }
        }

        /// <summary>
        /// Last time, in unscaled seconds, a warning was logged for each site name.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> _errAt =
            new System.Collections.Generic.Dictionary<string, float>();

        internal static void ErrorOnce(string where, Exception ex)
        {
            float last;
            // Example: an "update" error at 10 s logs and stores 10; another at 40 s is dropped
            // without moving the stamp; one at 75 s logs and stores 75.
            if (_errAt.TryGetValue(where, out last) && Time.unscaledTime - last < 60f) return;
            _errAt[where] = Time.unscaledTime;
            Warn(where + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
