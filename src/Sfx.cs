/*
 * Synthesizes each sound as raw mono float samples at 22050 Hz, turns them into AudioClips on
 * first demand, and plays them either flat through one shared UI source or as a positioned 3D
 * source. Prewarm, Clip, Ui and At all go through Ready, which builds the whole table once;
 * because _built stays set, a failed build is not retried. The generators shape seeded noise and
 * oscillators with envelopes and one-pole filters, so the same waveforms come out on each run.
 * When a name is unknown or nothing was built, Clip returns null and both players do nothing.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace EndOfTheWorld
{
    /// <summary>
    /// Procedural sounds. None shipped - thunder, sirens, alarms, groans and a news sting
    /// are synthesized once and played as real spatial AudioSources where appropriate.
    /// </summary>
    static class Sfx
    {
        /// <summary>
        /// Keyed by the names in Build and filled only inside Ready.
        /// </summary>
        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Used for generating samples and for AudioClip.Create. The filter coefficients are per
        /// sample, so changing the rate also shifts every filter's effective cutoff.
        /// </summary>
        const int Rate = 22050;
        static AudioSource _ui;
        static GameObject _root;
        /// <summary>
        /// Set before building, so a throwing Build runs only once.
        /// </summary>
        static bool _built;

        public static void Prewarm() { Ready(); }

        /// <summary>
        /// Returns true once any clip exists. A clip that fails on its own is logged and skipped,
        /// so the table can be partial, and its name then makes Clip return null.
        /// </summary>
        static bool Ready()
        {
            if (Clips.Count > 0) return true;
            if (_built) return false;
            _built = true;
            Dictionary<string, float[]> waves;
            try { waves = Build(); }
            catch (Exception e) { EotwCore.Warn($"Sounds could not be made: {e.Message}"); return false; }
            foreach (var kv in waves)
            {
                try
                {
                    var clip = AudioClip.Create("EOTW_" + kv.Key, kv.Value.Length, 1, Rate, false);
                    // SetData takes an IL2CPP array, so the managed samples are wrapped before the
                    // upload at offset 0.
                    clip.SetData(new Il2CppStructArray<float>(kv.Value), 0);
                    // Keeps Unity from unloading these cached clips as unused assets while nothing
                    // is playing them.
                    clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    Clips[kv.Key] = clip;
                }
                catch (Exception e) { EotwCore.Warn($"Sound {kv.Key}: {e.Message}"); }
            }
            return Clips.Count > 0;
        }

        public static AudioClip Clip(string name) => Ready() && Clips.TryGetValue(name, out var c) ? c : null;

        /// <summary>
        /// Lazily creates one object holding the 2D source used by Ui. DontDestroyOnLoad keeps it,
        /// and _ui with it, across scene loads.
        /// </summary>
        static void EnsureRoot()
        {
            if (_root != null) return;
            _root = new GameObject("EOTW_Audio");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _ui = _root.AddComponent<AudioSource>();
            _ui.playOnAwake = false;
            // Fully 2D, so UI sounds ignore where the listener is.
            _ui.spatialBlend = 0f;
        }

        public static void Ui(string name, float volume)
        {
            var c = Clip(name);
            if (c == null) return;
            // Volume is scaled by the global EotwCore.Volume and clamped to 0..1. Errors from
            // creating the root or from playing are swallowed.
            try { EnsureRoot(); _ui.PlayOneShot(c, SafeMath.Clamp01(volume * EotwCore.Volume)); }
            catch { }
        }

        /// <summary>
        /// Creates a new GameObject with its own 3D source on each call. With follow set, the sound
        /// is parented 1.5 units above that transform and pos is ignored. Returns the source so a
        /// caller can stop a looping sound, or null when the clip is missing or setup throws.
        /// </summary>
        public static AudioSource At(Vector3 pos, string name, float volume, float range = 60f,
                                     bool loop = false, float pitch = 1f, Transform follow = null, float minDist = 3f)
        {
            var c = Clip(name);
            if (c == null) return null;
            try
            {
                var go = new GameObject("EOTW_Sound_" + name);
                if (follow != null) { go.transform.SetParent(follow, false); go.transform.localPosition = Vector3.up * 1.5f; }
                else go.transform.position = pos;
                var src = go.AddComponent<AudioSource>();
                // A 3D sound gets half of the clamped volume: volume 1 with global volume 1 gives
                // 0.5.
                src.clip = c; src.loop = loop; src.volume = SafeMath.Clamp01(volume * EotwCore.Volume) * 0.5f;
                src.pitch = pitch; src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Linear;
                // Linear rolloff: full volume within minDist units, silent at range.
                src.minDistance = minDist; src.maxDistance = range; src.dopplerLevel = 0f;
                src.Play();
                // One-shots destroy themselves after the clip's play time at this pitch plus 0.3
                // s, with pitches below 0.3 treated as 0.3. For example, a 6.5 s clip at pitch 2
                // lives 3.25 + 0.3 = 3.55 s. Looping sources are not destroyed here.
                if (!loop) UnityEngine.Object.Destroy(go, c.length / SafeMath.Max(0.3f, pitch) + 0.3f);
                return src;
            }
            catch { return null; }
        }

        /// <summary>
        /// Every entry is generated eagerly in one call, so one throwing generator loses the whole
        /// table; Ready catches that.
        /// </summary>
        static Dictionary<string, float[]> Build() => new Dictionary<string, float[]>
        {
            ["thunder_near"] = Thunder(1, 6.5f, true),
            ["thunder_far1"] = Thunder(2, 7f, false),
            ["thunder_far2"] = Thunder(3, 6f, false),
            ["siren"] = Siren(9f),
            ["alert"] = Alert(2.2f),
            ["static"] = Static(0.7f),
            ["groan1"] = Groan(11, 1.6f, 105f),
            ["groan2"] = Groan(12, 1.3f, 135f),
            ["groan3"] = Groan(13, 2.0f, 82f),
            ["roar"] = Roar(4.5f),
            ["crackle"] = Crackle(4f),
            ["glass"] = Glass(0.8f),
            ["bash"] = Bash(0.5f),
            ["sting"] = Sting(3.2f)
        };

        /// <summary>
        /// Builds an envelope from several claps, each with a 0.08 s linear attack and an
        /// exponential decay, and applies it to three low-passed copies of one noise stream. Near
        /// thunder has four claps starting at 0 plus a fast-dying crack. Far thunder has five claps
        /// starting at 0.2 s and a quieter body.
        /// </summary>
        static float[] Thunder(int seed, float secs, bool near)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            var rnd = new System.Random(seed * 7919);
            float low = 0f, band = 0f, hi = 0f;
            // main crack plus a few afterclaps
            var hits = new List<(float at, float gain, float decay)>();
            float at = near ? 0f : 0.2f;
            for (int h = 0; h < (near ? 4 : 5); h++)
            {
                hits.Add((at, (float)(0.5 + rnd.NextDouble() * 0.5), (float)(1.2 + rnd.NextDouble() * 2.2)));
                at += (float)(0.3 + rnd.NextDouble() * 1.1);
            }
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rnd.NextDouble() * 2 - 1;
                // Each of these is a one-pole low-pass; a smaller coefficient gives a darker
                // output, so low is the deepest band.
                low += (w - low) * 0.02f;          // rumble
                band += (w - band) * 0.08f;        // body
                hi += (w - hi) * 0.35f;            // crack
                // envelope = sum of claps (each fast attack, long decay)
                float env = 0;
                foreach (var hit in hits)
                {
                    if (t < hit.at) continue;
                    float p = (t - hit.at) / hit.decay;
                    // With decay 2 s, one second after a clap the exponential term is exp(-1.1),
                    // about 0.33.
                    env += hit.gain * SafeMath.Clamp01((t - hit.at) / 0.08f) * SafeMath.Exp(-p * 2.2f);
                }
                float s = low * 9f * env + band * 2.2f * env * (near ? 0.9f : 0.35f);
                if (near) s += hi * 1.6f * SafeMath.Exp(-t * 9f) + w * 0.5f * SafeMath.Exp(-t * 26f);
                s *= SafeMath.Clamp01((secs - t) / 0.6f);
                d[i] = SafeMath.Clamp(s * 0.9f, -1f, 1f);
            }
            return d;
        }

        static float[] Siren(float secs)
        {
            // slow rising and falling wail
            int n = (int)(secs * Rate);
            var d = new float[n];
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float c = 0.5f - 0.5f * SafeMath.Cos(t / secs * SafeMath.PI * 2);  // 0..1 over whole clip
                float f = 340f + (880f - 360f) * c;                                 // slow sweep
                // Phase is accumulated sample by sample rather than computed as t·f, so the
                // sweeping frequency does not make the waveform jump.
                ph += 2 * Math.PI * f / Rate;
                float s = (float)(Math.Sin(ph) * 0.55 + Math.Sin(ph * 2) * 0.22 + Math.Sin(ph * 3) * 0.10);
                d[i] = s * (0.45f + 0.55f * c) * 0.8f;
            }
            // echo for distance
            const int delay = (int)(0.35 * Rate);
            // The loop runs backward, so each sample adds the still-dry sample from 7717 samples
            // earlier. The result is a single echo, not repeating feedback.
            for (int i = n - 1; i >= delay; i--) d[i] = SafeMath.Clamp(d[i] + d[i - delay] * 0.35f, -1f, 1f);
            return d;
        }

        static float[] Alert(float secs)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // 0.55s tone in every 0.7s cycle
                float cycle = t % 0.7f;
                // A gate with 10 ms ramps at both edges: at cycle 0.005 s the gain is 0.5, from
                // 0.01 to 0.54 s it is 1, and after 0.55 s it is 0.
                float on = cycle < 0.55f ? SafeMath.Clamp01(cycle / 0.01f) * SafeMath.Clamp01((0.55f - cycle) / 0.01f) : 0f;
                float s = SafeMath.Sin(t * SafeMath.PI * 2 * 853f) + SafeMath.Sin(t * SafeMath.PI * 2 * 960f);
                // The two summed sines reach ±2, so scaling and then clipping at ±0.75 flattens
                // their peaks.
                s = SafeMath.Clamp(s * 0.9f, -0.75f, 0.75f);
                d[i] = s * on * 0.7f;
            }
            return d;
        }

        static float[] Static(float secs)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            var r = new System.Random(5);
            float band = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)r.NextDouble() * 2 - 1;
                band += (w - band) * 0.6f;
                // About 0.2% of samples get a random pop in -1..1.
                float pop = r.NextDouble() < 0.002 ? (float)(r.NextDouble() * 2 - 1) : 0f;   // occasional crackle
                // A 30 ms fade-in and a 150 ms fade-out keep the edges from clicking.
                d[i] = (band * 0.35f + pop) * SafeMath.Clamp01(t / 0.03f) * SafeMath.Clamp01((secs - t) / 0.15f);
            }
            return d;
        }

        /// <summary>A rotting cow noise: unstable buzzing tone with wet breaths.</summary>
        static float[] Groan(int seed, float secs, float pitch)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            var rnd = new System.Random(seed);
            double ph = 0;
            // The wobble rate is 3..6 Hz, fixed per seed.
            float vib = (float)(3 + rnd.NextDouble() * 3);
            float a = 0, b = 0, c = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float x = t / secs;
                // pitch drifts down as the cow gives up, with a slow wobble
                float p = pitch * (1 + 0.25f * SafeMath.Sin(x * SafeMath.PI) - 0.2f * x)
                          * (1 + 0.04f * SafeMath.Sin(t * vib * SafeMath.PI * 2));
                // ph counts cycles rather than radians, so its fractional part is the sawtooth
                // position.
                ph += p / Rate;
                float saw = (float)(ph - Math.Floor(ph)) * 2 - 1;   // sawtooth "vocal fold buzz"
                float breath = ((float)rnd.NextDouble() * 2 - 1);
                float src = saw * 0.7f + breath * 0.45f;
                // a resonance sweeping down over the clip
                float cutoff = SafeMath.Lerp(900f, 450f, x) / Rate * 2 * SafeMath.PI;
                // c is the high-pass term, b the band-pass and a the low-pass. b must be updated
                // before a uses it, and 0.25 is the damping. The output is mostly b with some a.
                c = src - a - 0.25f * b; b += cutoff * c; a += cutoff * b;               // state-variable low-pass
                float env = SafeMath.Clamp01(t / 0.18f) * SafeMath.Clamp01((secs - t) / 0.35f);
                d[i] = SafeMath.Clamp((b * 0.9f + a * 0.25f) * env * 0.8f, -1f, 1f);
            }
            return d;
        }

        /// <summary>
        /// Layers four groans of the same length at different pitches, reading three of them from
        /// offsets of 3000, 7000 and 11000 samples so their swells do not line up. Low-passed
        /// breath noise is mixed in under a 0.8 s fade-in and a 1.2 s fade-out.
        /// </summary>
        static float[] Roar(float secs)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            var parts = new[] { Groan(21, secs, 95f), Groan(22, secs, 120f), Groan(23, secs, 70f), Groan(24, secs, 150f) };
            var rnd = new System.Random(3);
            float breath = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float nz = (float)rnd.NextDouble() * 2 - 1;
                breath += (nz - breath) * 0.05f;
                float env = SafeMath.Clamp01(t / 0.8f) * SafeMath.Clamp01((secs - t) / 1.2f);
                // The modulo wraps reads past the end back to the start: with n = 99225 for 4.5 s,
                // i = 97000 reads sample 775 of the second groan.
                int o = (i + 3000) % n, o2 = (i + 7000) % n, o3 = (i + 11000) % n;
                d[i] = SafeMath.Clamp((parts[0][i] + parts[1][o] * 0.8f + parts[2][o2] * 0.9f + parts[3][o3] * 0.6f) * 0.4f * env + breath * 1.8f * env, -1f, 1f);
            }
            return d;
        }

        static float[] Crackle(float secs)
        {
            // House radio "noise" carrier: filtered noise with static pops
            int n = (int)(secs * Rate);
            var d = new float[n];
            var rnd = new System.Random(77);
            float band = 0f;
            for (int i = 0; i < n; i++)
            {
                float w = (float)rnd.NextDouble() * 2 - 1;
                band += (w - band) * 0.05f;
                // Pops are always positive, in 0.3..1.2, on about 0.16% of samples; the clamp caps
                // them at 1.
                float pop = rnd.NextDouble() < 0.0016 ? (float)(rnd.NextDouble() * 0.9 + 0.3) : 0f;
                d[i] = SafeMath.Clamp(band * 1.7f + pop, -1f, 1f);
            }
            // loop-friendly: crossfade the top and bottom ends together, then drop the tail so the
            // loop runs on from the last kept sample into the first
            const int fade = (int)(0.1 * Rate);
            for (int i = 0; i < fade; i++)
            {
                float k = i / (float)fade;
                // fade is 2205 samples. At i = 0 the first sample becomes d[n - fade], the sample
                // that originally followed the last kept one, so the loop point is continuous. By
                // the end of the fade the start is almost entirely its own signal.
                d[i] = d[i] * k + d[n - fade + i] * (1 - k);
            }
            System.Array.Resize(ref d, n - fade);
            return d;
        }

        static float[] Glass(float secs)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            var rnd = new System.Random(31);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)rnd.NextDouble() * 2 - 1;
                // inharmonic ring that dies fast
                float ring = SafeMath.Sin(t * SafeMath.PI * 2 * (4200f + 900f * SafeMath.Sin(t * 37))) *
                             (SafeMath.Repeat(t * 23f, 1f) < 0.3f ? 1f : 0.2f);
                // Noise dies with exp(-16t) and the ring more slowly with exp(-5t); at 0.2 s these
                // are about 0.04 and 0.37.
                d[i] = noise * 0.8f * SafeMath.Exp(-t * 16f) + ring * 0.35f * SafeMath.Exp(-t * 5f);
            }
            return d;
        }

        static float[] Bash(float secs)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            var rnd = new System.Random(41);
            float low = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rnd.NextDouble() * 2 - 1;
                low += (w - low) * 0.08f;
                // A 62 Hz sine that decays with exp(-18t) gives the body, and low-passed noise
                // gives the impact.
                float thud = SafeMath.Sin(t * SafeMath.PI * 2 * 62f) * SafeMath.Exp(-t * 18f);
                d[i] = SafeMath.Clamp(low * 5f * SafeMath.Exp(-t * 14f) + thud * 0.9f, -1f, 1f);
            }
            return d;
        }

        static float[] Sting(float secs)
        {
            int n = (int)(secs * Rate);
            var d = new float[n];
            var rnd = new System.Random(8);
            float low = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = (float)rnd.NextDouble() * 2 - 1;
                low += (w - low) * 0.03f;
                // deep news-broadcast riser then resolve to a held minor chord
                float riser = SafeMath.Sin(t * SafeMath.PI * 2 * (55 - 15 * SafeMath.Clamp01(t))) * SafeMath.Exp(-t * 2.2f);
                // The chord fades in over 0.6 s and out over the last 1.4 s; 110, 116.5 and 164.8
                // are its partial frequencies in Hz.
                float chord = (SafeMath.Sin(t * SafeMath.PI * 2 * 110) * 0.5f +
                               SafeMath.Sin(t * SafeMath.PI * 2 * 116.5f) * 0.4f +
                               SafeMath.Sin(t * SafeMath.PI * 2 * 164.8f) * 0.3f) *
                              SafeMath.Clamp01(t / 0.6f) * SafeMath.Clamp01((secs - t) / 1.4f) * 0.35f;
                // The noise rumble fades with exp(-3t), and the clamp keeps the sum in -1..1.
                d[i] = SafeMath.Clamp(riser * 0.9f + chord + low * 2.5f * SafeMath.Exp(-t * 3f), -1f, 1f);
            }
            return d;
        }
    }
}
