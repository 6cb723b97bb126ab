using System;
using UnityEngine;

namespace EndOfTheWorld;

// Cross-mod bridge through HoldTheFort's shared state: publishes the current stage and mirrors a shared one on the sky.
internal static class Guest
{
    private const string Key = "eldelio.eotw";
    private static float _nextRead;
    private static Stage _stage;
    private static bool _night;

    public static void Share()
    {
        try
        {
            SaveData s = State.S;
            // Shared value is "1|stage|night|day" while active, e.g. "1|3|1|4", and "0" otherwise.
            // Any failure is swallowed so other mods never see an exception here.
            HoldTheFort.FortifyApi.ShareState(Key, s.Active
                ? $"1|{(int)Arc.Now}|{(Arc.IsNight ? 1 : 0)}|{Arc.Day}"
                : "0");
        }
        catch { }
    }

    public static void Update()
    {
        if (Time.unscaledTime >= _nextRead)
        {
            // Shared state is polled at most once per unscaled second. Sky is still driven every
            // frame from the cached values.
            _nextRead = Time.unscaledTime + 1f;
            try
            {
                string? v = HoldTheFort.FortifyApi.SharedState(Key);
                // Anything not starting with '1' clears the stage, and a stage field that does not
                // parse becomes 0.
                if (string.IsNullOrEmpty(v) || v![0] != '1') { _stage = Stage.None; _night = false; }
                else { string[] f = v.Split('|'); _stage = (Stage)(f.Length > 1 && int.TryParse(f[1], out int st) ? st : 0); _night = f.Length > 2 && f[2] == "1"; }
            }
            catch { _stage = Stage.None; }
        }
        // With no active stage shared, the sky goes back as the host's does, with no lightning.
        if (_stage == Stage.None) { Sky.Update(Stage.None, false); return; }
        Sky.Update(_stage, _night);
        Sky.Lightning(_stage);
    }
}
