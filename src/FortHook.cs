/*
 * Adds the mod's row to the Fort app's list in Fortify Your Base, reaching the FortApp type, its
 * static Features field and the FortFeature type only by reflection. A new row is inserted at the
 * front unless one whose Id is "EndOfTheWorld" is already there. The row's delegates make the
 * button text, the status line and the click handler, each of which catches its own exceptions and
 * falls back to a fixed value.
 */
using System;
using System.Collections;
using System.Reflection;
using MelonLoader;

namespace EndOfTheWorld
{
    /// <summary>Puts a row for the mod in the Fort app's list, found by reflection
    /// in Fortify Your Base. If the list isn't there, a warning says to start it
    /// from the settings instead.</summary>
    internal static class FortHook
    {
        public static void Install()
        {
            Assembly fyb = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "HoldTheFort") { fyb = a; break; }
            if (fyb == null) return;
            Type fort = fyb.GetType("HoldTheFort.FortApp");
            // The field is looked up whether public or not, but it must be static, since it is
            // read with a null target.
            FieldInfo feats = fort == null ? null
                : fort.GetField("Features", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            Type featureType = fyb.GetType("HoldTheFort.FortFeature");
            if (featureType == null || feats == null)
            {
                EotwCore.Warn("Fort app: its list of rows wasn't found, so start the end from the settings instead.");
                return;
            }
            // The value must support the non-generic IList; if it doesn't, the method returns
            // without a warning.
            IList list = feats.GetValue(null) as IList;
            if (list == null) return;
            foreach (object o in list)
                if ((featureType.GetField("Id")?.GetValue(o) as string) == "EndOfTheWorld") return;   // already in
            // Passing true lets a non-public parameterless constructor be used.
            object row = Activator.CreateInstance(featureType, true);
            Set(featureType, row, "Id", "EndOfTheWorld");
            Set(featureType, row, "Name", "End Of The World");
            Set(featureType, row, "Info", "The slow end of the world, in this save only: storms, riots, the infection. Survive the nights.");
            // The delegate types must match the field types, or SetValue throws, which reaches the
            // "Fort app" warning in OnInitializeMelon.
            Set(featureType, row, "Value", (Func<string>)ButtonText);
            Set(featureType, row, "Cycle", (Action)Clicked);
            Set(featureType, row, "Status", (Func<string>)StatusText);
            list.Insert(0, row);
            EotwCore.Msg("Fort app: End Of The World row added.");
        }

        private static void Set(Type t, object o, string field, object value)
        {
            // A field that isn't found is skipped silently, leaving that part of the row at its
            // default.
            FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) f.SetValue(o, value);
        }

        private static string ButtonText()
        {
            try
            {
                if (!HoldTheFort.FortifyApi.InGame) return "OPEN";
                SaveData d = State.S;
                // Example: a save that has started and ended at least once, and is not active now,
                // shows "AGAIN".
                if (!d.Active) return (d.Started && d.TimesEnded > 0) ? "AGAIN" : "BEGIN";
                if (d.Ending == "choose") return "CHOOSE";
                return Arc.WaveNight ? ("NIGHT " + Arc.NightNumber) : ("DAY " + Arc.Day);
            }
            catch { return "OPEN"; }
        }

        private static string StatusText()
        {
            try
            {
                SaveData d = State.S;
                // With an inactive save the last outcome is shown only if it was started and has a
                // non-empty Outcome.
                if (!d.Active)
                    return d.Started && !string.IsNullOrEmpty(d.Outcome)
                        ? ("Last time: " + d.Outcome) : "Not started in this save.";
                return Arc.StageName + ". " + Arc.NextEventText();
            }
            catch { return null; }
        }

        private static void Clicked()
        {
            // Any failure opening the screen is turned into a warning so the click never throws
            // back into the app.
            try { EndScreen.OpenMain(); } catch (Exception ex) { EotwCore.Warn("Fort app: " + ex.Message); }
        }
    }
}
