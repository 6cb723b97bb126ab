/*
 * Draws the HUD each time Draw runs, using the host mod's FortifyApi UI calls. It shows a counter
 * box at the top, a timed centered banner, a fading radio ticker, the hint line and a full-screen
 * fade. Banner and Fade only record text and a start time in static fields, and Draw turns the
 * elapsed unscaled time into visibility and alpha. As a result, the timings keep running even when
 * game time is paused or slowed. Reset hides both effects by pushing their start times far into
 * the past.
 */
using System;
using UnityEngine;
using HoldTheFort;

namespace EndOfTheWorld;

// Day counter, stage banners, radio ticker, interaction hint and the final fade.
internal static class Hud
{
    /// <summary>
    /// Banner writes this state and DrawBanner reads it; _at starts at -100 so nothing shows before
    /// the first banner.
    /// </summary>
    private static string _title = "", _sub = "";
    private static Color _color;
    private static float _at = -100f, _len;
    private static bool _small;

    // A centered banner; small ones show shorter and without the sting sound.
    public static void Banner(string title, string sub, Color color, bool small = false)
    {
        _title = title; _sub = sub; _color = color; _at = Time.unscaledTime;
        _small = small;
        // Small banners last 4.5 s and full ones last 7 s.
        _len = small ? 4.5f : 7f;
        if (!small) Sfx.Ui("sting", 0.7f);
        EotwCore.Msg("Banner: " + title + (string.IsNullOrEmpty(sub) ? "" : " / " + sub));
    }

    public static void Reset() { _at = -100f; _fadeAt = -100f; }

    private static float _fadeAt = -100f;
    private static float _fadeLen;
    private static string _fadeText = "";

    public static void Fade(float seconds, string text)
    {
        _fadeAt = Time.unscaledTime; _fadeLen = seconds; _fadeText = text;
    }

    public static void Draw()
    {
        float w = Screen.width, h = Screen.height;
        // Layout scale is relative to 1080p and clamped: 720p gives 0.67, 2160p gives 2, and 480p
        // is held at 0.6.
        float s = Mathf.Clamp(h / 1080f, 0.6f, 2f);

        bool alive = State.S.Active;
        if (alive && EotwCore.ShowHud && !EndScreen.Open) Counter(w, h, s);

        float t = Time.unscaledTime - _at;
        // t is negative only if _at lies ahead of now, so a banner shows from the moment Banner is
        // called until _len seconds later.
        if (t >= 0f && t < _len) DrawBanner(w, h, s, t);

        if (alive && !EndScreen.Open)
        {
            float rt = Time.unscaledTime - Radio.TickerAt;
            if (rt < 12f && !string.IsNullOrEmpty(Radio.Ticker))
            {
                // The ticker fades in over 0.4 s and out over the last second of its 12 s window;
                // for example, rt 11.5 gives an alpha of 0.5.
                float a = Mathf.Clamp01(rt / 0.4f) * Mathf.Clamp01((12f - rt) / 1f);
                var rr = new Rect(20 * s, h - 120f * s, Mathf.Min(w * 0.55f, 900f * s), 46f * s);
                FortifyApi.UiFill(rr, new Color(0f, 0f, 0f, 0.6f * a));
                FortifyApi.UiFill(new Rect(rr.x, rr.y, 6f * s, rr.height), new Color(1f, 0.45f, 0.1f, a));
                FortifyApi.UiText(new Rect(rr.x + 16f * s, rr.y, rr.width - 22f * s, rr.height), "RADIO   " + Radio.Ticker, Mathf.RoundToInt(15f * s), new Color(1f, 0.92f, 0.82f, a), TextAnchor.MiddleLeft);
            }

            // Interaction prompts go through the host mod's hint line.
            if (!string.IsNullOrEmpty(Usables.CurrentHint)) FortifyApi.Hint(Usables.CurrentHint);
        }

        // Final fade to black, then the text.
        float ft = Time.unscaledTime - _fadeAt;
        if (ft >= 0f && ft < _fadeLen)
        {
            // Alpha ramps up over 1.2 s, holds at 1, then ramps down over the last 1.5 s. For
            // example, a 6 s fade at ft 5 gives (6 - 5) / 1.5, or 0.67.
            float a = ft < 1.2f ? ft / 1.2f : ft > _fadeLen - 1.5f ? (_fadeLen - ft) / 1.5f : 1f;
            FortifyApi.UiFill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, Mathf.Clamp01(a)));
            if (!string.IsNullOrEmpty(_fadeText))
                FortifyApi.UiText(new Rect(0, h * 0.42f, w, 90f * s), _fadeText, Mathf.RoundToInt(52f * s), new Color(1f, 0.85f, 0.6f, Mathf.Clamp01(a)), TextAnchor.MiddleCenter, true);
        }
    }

    /// <summary>
    /// Picks one of three modes. After the arc it names the ending, on wave nights it shows the
    /// night number and infected left, and otherwise it shows the day number and stage name.
    /// </summary>
    private static void Counter(float w, float h, float s)
    {
        Stage now = Arc.Now;
        string line;
        string? sub = null;
        Color c;
        if (now == Stage.After)
        {
            line = State.S.Ending == "evacuate" ? "EVACUATE" : State.S.Ending == "restore" ? "RESTORE THE TOWN" : "DAWN";
            sub = World.EndingText();
            c = new Color(1f, 0.85f, 0.4f);
        }
        else if (Arc.WaveNight)
        {
            line = Arc.FinalNight ? $"NIGHT {Arc.NightNumber}  THE HORDE" : $"NIGHT {Arc.NightNumber}";
            // Infected left counts the zombies alive now plus those still queued to spawn.
            int left = People.Count(Side.Zombie, true) + Zombies.Queued;
            // The wave shown is at least 1, so a wave night before the first wave still reads WAVE
            // 1.
            sub = Arc.AllWavesSent ? $"LAST WAVE   {left} INFECTED LEFT" : $"WAVE {Mathf.Max(1, Arc.Wave)} OF {Arc.WaveCount}   {left} INFECTED";
            c = new Color(1f, 0.25f, 0.2f);
        }
        else
        {
            line = $"DAY {Arc.Day} OF {EotwCore.TotalDays}";
            sub = Arc.Name(now).ToUpperInvariant();
            c = new Color(1f, 0.6f, 0.2f);
        }

        float bw = 520f * s, bh = 52f * s;
        var box = new Rect((w - bw) * 0.5f, 10f * s, bw, bh);
        FortifyApi.UiFill(box, new Color(0.05f, 0.02f, 0.01f, 0.62f));
        FortifyApi.UiFill(new Rect(box.x, box.yMax - 3f * s, box.width, 3f * s), c);
        FortifyApi.UiText(new Rect(box.x, box.y + 2f * s, box.width, 28f * s), line, Mathf.RoundToInt(22f * s), c, TextAnchor.MiddleCenter, true);
        if (!string.IsNullOrEmpty(sub))
            FortifyApi.UiText(new Rect(box.x, box.y + 27f * s, box.width, 20f * s), sub, Mathf.RoundToInt(13f * s), new Color(0.95f, 0.88f, 0.8f), TextAnchor.MiddleCenter);
    }

    private static void DrawBanner(float w, float h, float s, float t)
    {
        // Alpha rises over 0.35 s and falls over the banner's last 0.9 s.
        float a = Mathf.Clamp01(t / 0.35f) * Mathf.Clamp01((_len - t) / 0.9f);
        float scale = _small ? 0.6f : 1f;
        float y = _small ? h * 0.20f : h * 0.30f;
        float bh = (_small ? 120f : 210f) * s;
        FortifyApi.UiFill(new Rect(0, y - bh * 0.15f, w, bh), new Color(0f, 0f, 0f, 0.55f * a));
        FortifyApi.UiFill(new Rect(0, y - bh * 0.15f, w, 4f * s), new Color(_color.r, _color.g, _color.b, 0.9f * a));
        FortifyApi.UiFill(new Rect(0, y + bh * 0.85f - 4f * s, w, 4f * s), new Color(_color.r, _color.g, _color.b, 0.9f * a));
        int fs = Mathf.RoundToInt(86f * s * scale);
        // The title starts 6% larger and shrinks to normal over half a second; at s = 1, a full
        // banner goes from 91 to 86.
        float grow = 1f + 0.06f * Mathf.Clamp01(1f - t / 0.5f);
        fs = Mathf.RoundToInt(fs * grow);
        var rect = new Rect(0f, y, w, 110f * s * scale);
        // A black copy offset by 4 * s is drawn first as a drop shadow under the colored title.
        FortifyApi.UiText(new Rect(rect.x + 4f * s, rect.y + 4f * s, rect.width, rect.height), _title, fs, new Color(0f, 0f, 0f, 0.85f * a), TextAnchor.MiddleCenter, true);
        FortifyApi.UiText(rect, _title, fs, new Color(_color.r, _color.g, _color.b, a), TextAnchor.MiddleCenter, true);
        if (!string.IsNullOrEmpty(_sub))
        {
            // Subtitle sizes use at least 0.75 of normal, even on small banners whose title scale
            // is 0.6.
            var sr = new Rect(0f, rect.yMax + 2f * s, w, 44f * s * Mathf.Max(0.8f, scale));
            FortifyApi.UiText(new Rect(sr.x + 2f * s, sr.y + 2f * s, sr.width, sr.height), _sub, Mathf.RoundToInt(26f * s * Mathf.Max(0.75f, scale)), new Color(0f, 0f, 0f, 0.8f * a), TextAnchor.MiddleCenter);
            FortifyApi.UiText(sr, _sub, Mathf.RoundToInt(26f * s * Mathf.Max(0.75f, scale)), new Color(1f, 0.95f, 0.88f, a), TextAnchor.MiddleCenter);
        }
    }

}
