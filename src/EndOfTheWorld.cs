/*
 * Runs three parts of the end-of-world layer: pooled camera-facing quads for smoke, flame and
 * embers; a timed radio feed; and reflection helpers that inspect native method entries.
 * Puffs.Emit takes a spare quad or makes one, and the first make also builds the shared root,
 * textures and banded materials. Puffs.Update then ages, moves and fades each live puff, and
 * returns expired ones to the pool. Radio keeps a newest-first log and ticker that Say, Maybe and
 * Alert feed, while OnNewDay and Update post stage alerts and rotating news.
 */
using System;
using System.Collections.Generic;
using HoldTheFort;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace EndOfTheWorld
{
    internal static class Puffs
    {
        /// <summary>
        /// Go and Renderer are set once in Make; every other field is rewritten by Emit, so a
        /// recycled puff carries nothing over from its last life.
        /// </summary>
        private sealed class Puff
        {
            public GameObject Go;
            public Renderer Renderer;
            public Look Kind;
            public Vector3 Pos, Vel;
            /// <summary>
            /// Born is in Time.time and lies in the future for a delayed emit; Size0 and Size1 are
            /// start and end widths, and Stretch scales only the height.
            /// </summary>
            public float Born, Life, Size0, Size1, Alpha, Spin, Rise, Drag, Stretch;
        }

        public enum Look { Smoke, DarkSmoke, Flame, Ember }

        /// <summary>
        /// Emit drops requests once this many puffs are live, and quads only reach Spare from Live,
        /// so this also bounds how many quads get created while Max stays unchanged.
        /// </summary>
        public static int Max = 700;
        private static readonly List<Puff> Live = new List<Puff>();
        private static readonly Stack<Puff> Spare = new Stack<Puff>();
        /// <summary>
        /// Ten shared materials per look, indexed by opacity band; filled once by Ensure and
        /// retinted in place by Tint.
        /// </summary>
        private static readonly Dictionary<Look, Material[]> Mats = new Dictionary<Look, Material[]>();
        private static Transform _root;
        private static Texture2D _soft, _flame;
        /// <summary>
        /// Used by Range only; Soft seeds its own generator so its textures come out the same on
        /// every run.
        /// </summary>
        private static readonly Random Rng = new Random();

        /// <summary>
        /// Uniform in [a, b); for example Range(-6, 6) gives a flame spin between -6 and 6 degrees
        /// per second.
        /// </summary>
        public static float Range(float a, float b) { return a + (float)Rng.NextDouble() * (b - a); }
        public static int Count { get { return Live.Count; } }

        public static void Emit(Look kind, Vector3 at, Vector3 vel, float size0, float size1,
            float life, float alpha, float rise = 0.06f, float drag = 1.4f, float delay = 0f)
        {
            // Over the cap the emission is discarded, not queued.
            if (Live.Count >= Max) return;
            var p = Spare.Count > 0 ? Spare.Pop() : Make();
            // Make returns null when building the quad or the materials throws, and the emit is
            // then dropped.
            if (p == null) return;
            p.Kind = kind;
            p.Pos = at; p.Vel = vel;
            // With a delay, Born lies ahead and Update skips the puff until that time.
            p.Born = Time.time + delay;
            p.Life = life;
            p.Size0 = size0; p.Size1 = size1;
            p.Alpha = alpha;
            p.Rise = rise; p.Drag = drag;
            bool flamey = kind == Look.Flame || kind == Look.Ember;
            // Update multiplies Spin by age, so this is degrees per second: flame turns slowly,
            // smoke up to 40 degrees per second.
            p.Spin = flamey ? Range(-6f, 6f) : Range(-40f, 40f);
            p.Stretch = kind == Look.Flame ? Range(1.5f, 2.2f) : 1f;
            p.Go.transform.position = at;
            // Zero scale keeps a delayed puff invisible until Update first sizes it.
            p.Go.transform.localScale = Vector3.zero;
            // Starts on band 0, the faintest, until Update picks the band that matches its fade.
            p.Renderer.sharedMaterial = Mats[kind][0];
            p.Go.SetActive(true);
            Live.Add(p);
        }

        private static Puff Make()
        {
            try
            {
                Ensure();
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Object.Destroy(go.GetComponent<Collider>());      // a collider would turn every line of sight into a chord of cloud
                go.name = "EOTW_Puff";
                // Parenting under the root ties every quad to the object kept across scene loads.
                go.transform.SetParent(_root, false);
                var r = go.GetComponent<Renderer>();
                // Shadow flags sit in their own try so a failure there still yields a usable puff.
                try { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
                catch { }
                go.SetActive(false);
                return new Puff { Go = go, Renderer = r };
            }
            catch { return null; }
        }

        public static void Update()
        {
            if (Live.Count == 0) return;
            // Its position and up orient each quad; when null, rotation is left as it was.
            var cam = Gfx.Cam();
            float now = Time.time, dt = Time.deltaTime;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var p = Live[i];
                // A quad destroyed elsewhere is dropped from Live and never pushed to Spare.
                if (p.Go == null) { Live.RemoveAt(i); continue; }
                float age = now - p.Born;
                if (age < 0f) continue;                            // delayed: not born yet
                float f = age / p.Life;
                // An expired puff is hidden and pooled for the next Emit.
                if (f >= 1f) { p.Go.SetActive(false); Live.RemoveAt(i); Spare.Push(p); continue; }

                // The clamp stops a long frame from reversing the velocity; with Drag 1.4 and dt
                // 0.02 the factor is 0.972.
                p.Vel *= Mathf.Max(0f, 1f - dt * p.Drag);
                // Rise acts as a steady upward acceleration on top of the damped velocity.
                p.Vel += Vector3.up * dt * p.Rise;
                p.Pos += p.Vel * dt;

                // Ease-out: at f = 0.5 the size is already 0.75 of the way from Size0 to Size1.
                float size = Mathf.Lerp(p.Size0, p.Size1, 1f - (1f - f) * (1f - f));   // grows fast at birth
                // Smoke dissolves slowly at the end, flame by a quick flicker; neither reaches a hard stop.
                bool flamey = p.Kind == Look.Flame || p.Kind == Look.Ember;
                // At f = 0.5 and past the fade-in, smoke shows 0.75 of Alpha and flame 0.5; flame
                // fades in over 0.08 s, smoke over 0.4 s.
                float fade = flamey ? p.Alpha * Mathf.Clamp01(age / 0.08f) * (1f - f)
                                    : p.Alpha * Mathf.Clamp01(age / 0.40f) * (1f - f * f);

                var t = p.Go.transform;
                t.position = p.Pos;
                t.localScale = new Vector3(size, size * p.Stretch, size);
                // Turns the quad to face along the line from the camera, then rolls it about that
                // axis by Spin times age degrees.
                if (cam != null) t.rotation = Quaternion.LookRotation(p.Pos - cam.position, cam.up) * Quaternion.Euler(0f, 0f, p.Spin * age);

                // Fade 0.55 gives round(4.95) = 5, and band 5 has alpha 0.6; band 0 still has
                // alpha 0.1 even at zero fade.
                int band = Mathf.Clamp(Mathf.RoundToInt(fade * 9f), 0, 9);
                var m = Mats[p.Kind][band];
                if (p.Renderer.sharedMaterial != m) p.Renderer.sharedMaterial = m;   // one material per look and band, never per puff
            }
        }

        /// <summary>
        /// Starts at -1 so the first call with any k not within 0.02 of it retints.
        /// </summary>
        private static float _shade = -1f;

        // Every puff here is unlit, which is the point, but unlit also means the clouds kept their colours
        // after dark. This brings the plumes down with the world instead of floating above a black village.
        // Flames keep their light: fire is the one thing the night is not allowed to take.
        public static void Shade(float k)
        {
            // Before Ensure has run the call is dropped without recording k; changes under 0.02,
            // such as 0.50 to 0.51, are ignored.
            if (Mats.Count == 0 || Mathf.Abs(k - _shade) < 0.02f) return;
            _shade = k;
            // Smoke scales straight with k, while DarkSmoke only falls to 60% at k = 0; Flame and
            // Ember are never retinted.
            Tint(Look.Smoke,     new Color(0.72f, 0.73f, 0.74f) * k);
            Tint(Look.DarkSmoke, new Color(0.12f, 0.11f, 0.1f) * Mathf.Lerp(0.6f, 1f, k));
        }
        private static void Tint(Look kind, Color c)
        {
            var set = Mats[kind];
            for (int i = 0; i < set.Length; i++)
            {
                // Keeps each band's alpha at (i+1)/10 as Set built it, and only RGB changes; the
                // materials are shared, so every live puff of that look changes at once.
                var col = new Color(c.r, c.g, c.b, (i + 1) / 10f);
                set[i].color = col;
                if (set[i].HasProperty("_BaseColor")) set[i].SetColor("_BaseColor", col);
            }
        }

        // The puffs live under a root kept by DontDestroyOnLoad, so they outlive a scene change.
        public static void Clear()
        {
            // Puffs whose quads were destroyed are dropped, as in Update, not pushed to Spare.
            foreach (var p in Live) if (p.Go != null) p.Go.SetActive(false);
            foreach (var p in Live) if (p.Go != null) Spare.Push(p);
            // Update then returns at once until the next Emit.
            Live.Clear();
        }

        private static void Ensure()
        {
            // Unity's null test is also true for a destroyed object, so a lost root is rebuilt on
            // the next Make.
            if (_root == null)
            {
                var go = new GameObject("EOTW_Fx");
                Object.DontDestroyOnLoad(go);
                _root = go.transform;
            }
            // Materials and textures are built once; a non-empty Mats also lets Shade act.
            if (Mats.Count > 0) return;
            // The flame texture has fewer lumps and a smaller core than smoke.
            _soft = Soft(64, 7, 0.42f, "EOTW_SoftTex");
            _flame = Soft(64, 4, 0.30f, "EOTW_FlameTex");

            Mats[Look.Smoke] = Set("Smoke", new Color(0.72f, 0.73f, 0.74f), _soft, false);
            Mats[Look.DarkSmoke] = Set("DarkSmoke", new Color(0.12f, 0.11f, 0.10f), _soft, false);
            Mats[Look.Flame] = Set("Flame", new Color(1.0f, 0.36f, 0.05f), _flame, true);
            Mats[Look.Ember] = Set("Ember", new Color(1.0f, 0.58f, 0.14f), _flame, true);
        }

        // Ten transparency bands per look, each a shared unlit material.
        private static Material[] Set(string name, Color c, Texture2D tex, bool additive)
        {
            // Falls back to the built-in transparent unlit shader when the URP one is not found.
            var sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Transparent");
            var bands = new Material[10];
            // Band i gets alpha (i+1)/10: band 0 is 0.1 and band 9 is 1.0.
            for (int i = 0; i < 10; i++)
            {
                float a = (i + 1) / 10f;
                var col = new Color(c.r, c.g, c.b, a);
                // The hide flag keeps these materials from being unloaded while no puff uses them.
                var m = new Material(sh) { name = "EOTW_" + name + "_" + i, hideFlags = HideFlags.DontUnloadUnusedAsset };
                m.color = col;
                // If a property call throws, the material keeps its colour and is still stored.
                try
                {
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
                    m.mainTexture = tex;
                    if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                    m.SetFloat("_Surface", 1f);
                    if (additive)
                    {
                        m.SetFloat("_Blend", 2f);                     // URP additive: light adds, never tints the dark
                        m.SetOverrideTag("RenderType", "Transparent");
                        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                        m.SetInt("_ZWrite", 0);
                        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        m.EnableKeyword("_BLENDMODE_ADD");
                        // Queue 3150 draws fire after the alpha-blended smoke at 3100, so flame
                        // adds on top of smoke.
                        m.renderQueue = 3150;
                    }
                    else
                    {
                        m.SetFloat("_Blend", 0f);                     // alpha
                        m.SetOverrideTag("RenderType", "Transparent");
                        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        m.SetInt("_ZWrite", 0);
                        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        m.renderQueue = 3100;
                    }
                }
                catch { }
                bands[i] = m;
            }
            return bands;
        }

        // A soft white ball with a few overlapping lumps, smoothed, and feathered to zero
        // before the quad's edge so no square corner ever shows.
        private static Texture2D Soft(int n, int lumps, float core, string name)
        {
            var px = new byte[n * n * 4];
            // The seed comes from the name and lump count: 12*31+7 = 379 for the soft texture and
            // 13*31+4 = 407 for flame, so each run builds the same shapes.
            var rng = new Random(name.Length * 31 + lumps);
            // x and y are offsets in [-0.3, 0.3), z a lump radius in [0.16, 0.30).
            var seeds = new Vector3[lumps];                          // offset, and its own fall-off rate
            for (int i = 0; i < seeds.Length; i++)
                seeds[i] = new Vector3((float)rng.NextDouble() * 0.6f - 0.3f,
                                       (float)rng.NextDouble() * 0.6f - 0.3f,
                                       0.16f + (float)rng.NextDouble() * 0.14f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres mapped to about [-0.5, 0.5); with n = 64, x = 0 gives -0.492.
                    float dx = (x + 0.5f) / n - 0.5f, dy = (y + 0.5f) / n - 0.5f;
                    // The core disc is 1 at the centre and falls linearly to 0 at distance core.
                    float e = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / core);
                    foreach (var s in seeds)
                    {
                        float lx = dx - s.x, ly = dy - s.y;
                        // Lumps peak at 0.8, and Max keeps whichever shape is brightest at this
                        // pixel.
                        e = Mathf.Max(e, 0.8f * Mathf.Clamp01(1f - Mathf.Sqrt(lx * lx + ly * ly) / s.z));
                    }
                    // Smoothstep softens the linear ramps into rounded edges.
                    e = e * e * (3f - 2f * e);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Between radius 0.48 and 0.5 the alpha ramps to zero, halving at 0.49; beyond
                    // 0.5 it clamps to zero, so the corners are empty.
                    if (r > 0.48f) e *= Mathf.Clamp01((0.5f - r) / 0.02f);   // hard zero short of the quad's edge
                    int o = (y * n + x) * 4;
                    // Pixels are pure white, so the material colour sets the hue.
                    px[o] = 255; px[o + 1] = 255; px[o + 2] = 255;
                    px[o + 3] = (byte)(e * 255f);
                }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            // The managed byte array is wrapped in an IL2CPP array before being handed to the
            // texture.
            tex.LoadRawTextureData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(px));
            // No mipmaps are built, and the CPU-side copy is released once uploaded.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }
    }

    internal static class Radio
    {
        /// <summary>
        /// Newest line first, capped at 40 entries by Say.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        public static string Ticker { get; private set; }
        /// <summary>
        /// Starts well before unscaled time 0 so no ticker looks recent before the first Say.
        /// </summary>
        public static float TickerAt { get; private set; } = -100f;

        /// <summary>
        /// One pool per stage; Update picks from the pool for Arc.Now.
        /// </summary>
        private static readonly string[] Warning =
        {
            "Hyland Point radio. Store shelves are emptying fast. Bottled water is gone at most shops.",
            "Gas lines are backing up onto the highway. Prices have doubled since this morning.",
            "The weather service says the sky colour is from wildfire smoke and dust in the upper air. Nobody has seen it this orange.",
            "Phone lines are jammed. Text, don't call, if you need to reach family.",
            "Police are asking residents to stay calm after fights broke out at the supermarket.",
            "Unconfirmed reports of people falling sick across the county. The clinic has closed its doors."
        };
        private static readonly string[] Storm =
        {
            "Lightning strikes reported across town. Fire crews are stretched thin. If your street is burning, get out.",
            "The substation has taken another hit. Expect the power to go district by district.",
            "Do not touch downed lines. Do not drive through floodwater.",
            "Looters were seen at a shop downtown when the lights went out. Police are on their way.",
            "The hospital is running on backup generators and asking people to stay away unless it's life or death."
        };
        private static readonly string[] Riots =
        {
            "The National Guard has not arrived. Officers have been told to hold the checkpoints at all costs.",
            "Masked groups are setting fires and attacking anyone they find. Stay away from windows.",
            "If you see a fire, do not try to fight it. There is no one coming.",
            "People are boarding up their homes. If you have neighbours, check on them in daylight only.",
            "Reports of bodies in the street that... got back up. We cannot confirm this."
        };
        private static readonly string[] Infection =
        {
            "The infected are slow by day and hunt at night. Scavenge in daylight. Be indoors by eight.",
            "Do not let anyone bitten inside. We repeat: do not let anyone bitten inside.",
            "Survivors are holding out in houses across town. Some will trade. Some will shoot.",
            "Ammunition is running out everywhere. Make every shot count.",
            "If you can hear this, you are not alone. Keep your radio on."
        };
        private static readonly string[] Final =
        {
            "This is the last of the batteries. The infected are everywhere. Find somewhere strong and hold it.",
            "Rescue convoys will move at first light. Survive the night."
        };

        public static void Reset()
        {
            // A zero _nextNews lets the next Update post news at once if the stage has a pool.
            Log.Clear(); Ticker = null; TickerAt = -100f; _nextNews = 0f; _cursor = 0;
        }

        public static void Say(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            string stamp = Arc.Clock(FortifyApi.GameMinute);
            Log.Insert(0, stamp + "  " + line);
            // Drops the oldest line once a 41st is inserted.
            if (Log.Count > 40) Log.RemoveAt(Log.Count - 1);
            Ticker = line;
            // Unscaled time keeps ticker timing independent of pause and time scale.
            TickerAt = Time.unscaledTime;
            Sfx.Ui("static", 0.35f);
        }

        private static float _maybeAt;

        public static void Maybe(string line)
        {
            // At most one line per 60 s of unscaled time; _maybeAt starts at 0, so calls in the
            // first 60 s are dropped too.
            if (Time.unscaledTime - _maybeAt < 60f) return;
            _maybeAt = Time.unscaledTime;
            Say(line);
        }

        public static void Alert(string title, string text)
        {
            Say(text);
            // The line is always logged; the notification is sent only when Texts is set, and its
            // failures are ignored.
            if (EotwCore.Texts) try { FortifyApi.Notify(title, text); } catch { }
            Sfx.Ui("alert", 0.55f);
        }

        public static void OnNewDay(Stage st, int day)
        {
            // Restarts the rotation so each day's news begins from its day offset.
            _cursor = 0;
            switch (st)
            {
                case Stage.Warning:
                    if (day == 1) Alert("EMERGENCY ALERT", "Severe weather and civil unrest warning for Hyland Point. Stock up and stay tuned.");
                    else Alert("EMERGENCY ALERT", "Conditions are getting worse. Avoid unnecessary travel.");
                    break;
                case Stage.Storm:
                    Alert("EMERGENCY ALERT", "Extreme storm warning. Expect power cuts across the county. Stay off the roads.");
                    break;
                case Stage.Riots:
                    Alert("EMERGENCY ALERT", "Martial law is in effect. Curfew from 9 PM. Police will use lethal force.");
                    break;
                case Stage.Infection:
                    Alert("EMERGENCY ALERT", Arc.ZombieNight(day) == 1
                        ? "An unknown infection is spreading. The infected are violent. Do NOT approach them. Shelter in place."
                        : "The infection is spreading. Barricade your homes before dark.");
                    break;
                case Stage.Final:
                    Alert("EMERGENCY ALERT", "Evacuation flights have been cancelled. Hold out until morning. Rescue is coming.");
                    break;
            }
            // The first news line follows 40 s after the day's alert.
            _nextNews = Time.unscaledTime + 40f;
        }

        private static float _nextNews;
        private static int _cursor;

        public static void Update()
        {
            if (Time.unscaledTime < _nextNews) return;
            // Rescheduled before the pool check, so a stage without a pool still waits its full
            // interval.
            _nextNews = Time.unscaledTime + UnityEngine.Random.Range(110f, 200f);
            var pool = Arc.Now == Stage.Warning ? Warning
                     : Arc.Now == Stage.Storm ? Storm
                     : Arc.Now == Stage.Riots ? Riots
                     : Arc.Now == Stage.Infection ? Infection
                     : Arc.Now == Stage.Final ? Final : null;
            if (pool == null) return;
            // Day offsets the start: with Riots (5 lines) on day 4, cursor 0 gives 12 % 5 = 2,
            // then 3, 4, 0.
            Say(pool[(_cursor++ + Arc.Day * 3) % pool.Length]);
        }
    }

    internal static class SafePatch
    {
        // False when the method's native entry is shared with another method of its type, or looks like a tiny stub.
        public static unsafe bool Ok(System.Reflection.MethodBase m)
        {
            try
            {
                // A method without a declaring type passes, as does any exception below.
                var type = m?.DeclaringType;
                if (type == null) return true;
                // This prefix also matches fields of other methods whose names start with this
                // name followed by an underscore.
                string own = "NativeMethodInfoPtr_" + m.Name + "_";

                var occurrences = new System.Collections.Generic.Dictionary<nint, int>();
                var ownNames = new System.Collections.Generic.List<nint>();
                // Only static fields declared on the type itself are read.
                var fields = type.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static |
                                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    var f = fields[i];
                    if (f.FieldType != typeof(nint) || !f.Name.StartsWith("NativeMethodInfoPtr_", System.StringComparison.Ordinal)) continue;
                    nint p = (nint)f.GetValue(null);
                    if (p == IntPtr.Zero) continue;
                    // Reads the first pointer-sized word at the field's pointer as the entry
                    // address.
                    nint addr = *(nint*)p;
                    if (addr == IntPtr.Zero) continue;
                    // Counts how many such fields share each entry address.
                    occurrences[addr] = occurrences.TryGetValue(addr, out int c) ? c + 1 : 1;
                    if (f.Name.StartsWith(own, System.StringComparison.Ordinal)) ownNames.Add(addr);
                }
                // Fails if any of this method's entries is shared by two fields or passes the
                // Small test.
                foreach (nint addr in ownNames)
                    if (occurrences[addr] > 1 || Small((byte*)addr)) return false;
            }
            catch { }
            return true;
        }

        // True when a ret followed by padding (or a bare ret) turns up within the first 64 bytes.
        private static unsafe bool Small(byte* p)
        {
            // Entries starting with these byte values count as not small without scanning.
            if (p[0] == 0xE9 || (p[0] == 0xFF && p[1] == 0x25)) return false;
            for (int b = 0; b < 64; b++)
                if (p[b] == 0xC3 && (b == 0 || p[b + 1] == 0xCC || p[b + 1] == 0x90))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the base type first, then every type in its own assembly that it is assignable
        /// from, including implementers when it is an interface.
        /// </summary>
        public static List<Type> WithSubclasses(Type baseType)
        {
            var types = new List<Type> { baseType };
            Type[] all;
            try { all = baseType.Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { all = e.Types; }
            foreach (var t in all)
                if (t != null && t != baseType && baseType.IsAssignableFrom(t)) types.Add(t);
            return types;
        }
    }
}
