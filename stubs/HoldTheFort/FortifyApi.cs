// Stand-in for the host mod the mod builds on: its API (data kept per save, save events, drawing,
// keys, notices, the shared-state table, materials, the clock), the rows of its Fort app on the
// phone, its walls, its building pieces, and the crew that guards the player's property.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using GameStandIn;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone;

[assembly: MelonInfo(typeof(HoldTheFort.Core), "HoldTheFort", "1.4.0", "")]

namespace HoldTheFort
{
    public sealed class Core : MelonMod
    {
        private float _nextWatch;

        public override void OnInitializeMelon()
        {
            Saves.Loaded += FortifyApi.Loaded;
            Saves.Unloading += FortifyApi.Unloading;
            Saves.Saving += FortifyApi.Saving;
            Commands.Register("app", "", a => FortApp.Print());
            Commands.Register("tap", "NAME", a => FortApp.Tap(string.Join(" ", a)));
            Commands.Register("share", "VALUE", a => FortifyApi.HostShares(string.Join(" ", a)));
        }

        public override void OnUpdate()
        {
            if (!FortifyApi.InGame || Time.unscaledTime < _nextWatch) return;
            _nextWatch = Time.unscaledTime + 3f;
            Fighters.Watch();
        }
    }

    public static class FortifyApi
    {
        public static event Action AfterLoad, BeforeSave, Unloaded;
        public static string Version => "1.4.0";
        public static bool InGame { get; private set; }
        public static bool DataReady { get; private set; }
        public static bool IsHost => !MelonLaunchOptions.ExternalArguments.ContainsKey("guest");
        public static bool DevKeys => MelonLaunchOptions.ExternalArguments.ContainsKey("dev");
        public static int Day => Clock.Day;
        public static int GameMinute => Clock.Minute;
        public static KeyCode UseKey => KeyCode.E;

        // ---- data kept in each save's folder ----

        private static Dictionary<string, string> _data = new();
        private static string DataFile => Path.Combine(Saves.Folder, "HoldTheFort.json");

        public static string GetData(string key) => _data.TryGetValue(key, out var v) ? v : null;
        public static void SetData(string key, string value) { _data[key] = value; }

        internal static void Loaded()
        {
            _data = File.Exists(DataFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DataFile)) : new();
            InGame = DataReady = true;
            Walls.Build();
            AfterLoad?.Invoke();
        }

        internal static void Unloading()
        {
            Unloaded?.Invoke();
            InGame = DataReady = false;
            _data = new();
            // A new session begins with nothing shared.
            Shared.Clear();
        }

        internal static void Saving()
        {
            BeforeSave?.Invoke();
            File.WriteAllText(DataFile, JsonSerializer.Serialize(_data));
        }

        // ---- notices ----

        public static void Notify(string title, string text) => Out.Line($"[notice] {title}: {text}");
        public static void LogEvent(string who, string where, int count, string what) => Out.Line($"[HoldTheFort log] {who} at {where} ({count}): {what}");

        // ---- drawing, through the engine's GUI ----

        public static string OpenedMenu { get; private set; }
        public static void OpenMenu(string id) { OpenedMenu = id; }
        public static void CloseMenu(string id) { if (OpenedMenu == id) OpenedMenu = null; }

        // Plain fills and frames carry no words, so they leave nothing for `screen` to print.
        public static void UiFill(Rect r, Color c) { }
        public static void UiFrame(Rect r, Color c, float width) { }

        public static void UiText(Rect r, string text, int size, Color c, TextAnchor anchor, bool bold = false)
        {
            GUI.color = c;
            GUI.Label(r, text);
            GUI.color = Color.white;
        }

        public static bool UiButton(Rect r, string label, bool enabled = true, bool selected = false, int size = 18)
        {
            GUI.enabled = enabled;
            bool pressed = GUI.Button(r, label);
            GUI.enabled = true;
            return pressed;
        }

        public static void Hint(string text) => UiText(new Rect(Screen.width * 0.35f, Screen.height * 0.8f, Screen.width * 0.3f, 30f), text, 18, Color.white, TextAnchor.MiddleCenter);

        public static bool KeyDown(KeyCode k) => Input.GetKeyDown(k);
        public static bool KeyHeld(KeyCode k) => Input.GetKey(k);

        // ---- the table mods share across the session (the host publishes, guests read) ----

        private static readonly Dictionary<string, string> Shared = new();
        private static readonly HashSet<string> Asked = new();
        public static void ShareState(string key, string value) { Shared[key] = value; }
        public static string SharedState(string key) { Asked.Add(key); return Shared.TryGetValue(key, out var v) ? v : null; }
        /// <summary>`share VALUE`: what the host publishes under every key read here.</summary>
        internal static void HostShares(string value)
        {
            foreach (string k in Asked) Shared[k] = value;
            Out.Line($"[HoldTheFort] The host shares \"{value}\".");
        }

        // ---- materials, one per key ----

        private static readonly Dictionary<string, Material> Mats = new();
        public static Material Mat(string key, Color color, float metallic = 0f, float smoothness = 0.5f) =>
            Mats.TryGetValue(key, out var m) && m != null ? m : Mats[key] = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = key, color = color };
        public static Material Emissive(string key, Color color, Color emission, float smoothness = 0.5f)
        {
            var m = Mat(key, color, 0f, smoothness);
            m.SetColor("_EmissionColor", emission);
            return m;
        }
    }

    public sealed class FortFeature
    {
        public string Id, Name, Info;
        public Func<string> Value, Status;
        public Action Cycle;
    }

    /// <summary>The Fort app on the phone: a row per feature, with its button text and status.</summary>
    public static class FortApp
    {
        public static IList Features = new List<FortFeature>();
        private static readonly List<string> Shown = new();

        /// <summary>Reads every row's button and status again.</summary>
        public static void Refresh()
        {
            Shown.Clear();
            foreach (FortFeature f in Features)
                Shown.Add($"{f.Name}  [{f.Value?.Invoke()}]  {f.Status?.Invoke()}");
        }

        internal static void Print()
        {
            Refresh();
            Out.Line(Shown.Count == 0 ? "The Fort app has no rows." : "Fort app:\n  " + string.Join("\n  ", Shown));
        }

        internal static void Tap(string name)
        {
            var f = Features.Cast<FortFeature>().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) || x.Id == name);
            if (f == null) { Out.Line($"The Fort app has no row \"{name}\"."); return; }
            Il2CppScheduleOne.DevUtilities.PlayerSingleton<Phone>.Instance.SetIsOpen(true);
            f.Cycle?.Invoke();
            Engine.Frame();
        }
    }

    /// <summary>Closed walls around each owned property, each with hit points.</summary>
    public static class Walls
    {
        private const int HitPoints = 10;
        private static readonly Dictionary<BuildableItem, (Vector3 a, Vector3 b, int hp)> All = new();

        internal static void Build()
        {
            All.Clear();
            foreach (var prop in Property.OwnedProperties)
            {
                var box = prop.propertyBoundsColliders[0];
                Vector3 h = box.size * 0.5f;
                var c = box.transform.TransformPoint(box.center);
                Vector3[] corners = { c + new Vector3(-h.x, 0f, -h.z), c + new Vector3(h.x, 0f, -h.z), c + new Vector3(h.x, 0f, h.z), c + new Vector3(-h.x, 0f, h.z) };
                for (int i = 0; i < 4; i++)
                {
                    var g = new GameObject("HTF_Wall");
                    g.transform.SetParent(prop.transform, true);
                    g.transform.position = (corners[i] + corners[(i + 1) % 4]) * 0.5f;
                    All[g.AddComponent<BuildableItem>()] = (corners[i], corners[(i + 1) % 4], HitPoints);
                }
            }
        }

        /// <summary>The nearest wall still standing within radius, and the point of it nearest.</summary>
        public static BuildableItem Nearest(Vector3 at, float radius, out Vector3 face)
        {
            BuildableItem best = null;
            face = at;
            float bd = radius;
            foreach (var (w, (a, b, hp)) in All)
            {
                if (w == null || hp <= 0) continue;
                Vector3 ab = b - a;
                Vector3 p = a + ab * Mathf.Clamp01(Vector3.Dot(at - a, ab) / ab.sqrMagnitude);
                p.y = at.y;
                float d = Vector3.Distance(p, at);
                if (d <= bd) { bd = d; best = w; face = p; }
            }
            return best;
        }

        public static void Hit(BuildableItem w, Vector3 face, Vector3 from)
        {
            if (w == null || !All.TryGetValue(w, out var s) || s.hp <= 0) return;
            All[w] = (s.a, s.b, s.hp - 1);
            if (s.hp - 1 == 0) Out.Line($"[HoldTheFort] Your wall at {w.transform.position} is down.");
        }

        public static bool IsDown(BuildableItem w) => w == null || !All.TryGetValue(w, out var s) || s.hp <= 0;
    }

    /// <summary>Plain building pieces, as the host mod builds them.</summary>
    public static class Models
    {
        public static GameObject Sandbags() => Piece("HTF_Sandbags", new Vector3(1.4f, 0.6f, 0.5f));
        public static GameObject RazorWire() => Piece("HTF_RazorWire", new Vector3(3f, 0.8f, 0.3f));
        public static GameObject WoodFence() => Piece("HTF_WoodFence", new Vector3(3f, 1.6f, 0.1f));
        public static GameObject Wall(float length) => Piece("HTF_Wall", new Vector3(length, 2.5f, 0.2f));

        private static GameObject Piece(string name, Vector3 size)
        {
            var g = new GameObject(name);
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.transform.SetParent(g.transform, false);
            box.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
            box.transform.localScale = size;
            return g;
        }
    }

    /// <summary>The crew at the player's property: every few seconds it looks for threats and
    /// engages them.</summary>
    public static class Fighters
    {
        private static readonly HashSet<GameObject> Engaged = new();

        /// <summary>Who threatens a property. In a quiet town nobody does; other mods add theirs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<GameObject> Threats(Property prop, Vector3 home) => new List<GameObject>();

        internal static void Watch()
        {
            foreach (var prop in Property.OwnedProperties)
            {
                if (prop == null) continue;
                var box = prop.propertyBoundsColliders[0];
                foreach (var g in Threats(prop, box.transform.TransformPoint(box.center)))
                    if (g != null && Engaged.Add(g)) Out.Line($"[HoldTheFort] Your crew at {prop.PropertyName} engages {g.name}.");
            }
        }
    }
}
