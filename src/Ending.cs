/*
 * Runs the two end-game routes: evacuation and restoring generators. Start or Rebuild first calls
 * Clear, then builds either a convoy with a climb-aboard interaction, only a ground-snapped target
 * point when a mod named Copper Mesa is registered, or up to three generator props wired into
 * Usables. Update must run every frame: it finishes the delayed leave, checks the player's x
 * position for the bus route, completes spinning generators and records their indices in
 * State.S.Generators, calling World.Recover on success. Text builds the HUD line from the same
 * state.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace EndOfTheWorld;

/// The route the player picks in the companion app.
/// EVACUATE: get to the convoy at the east end of Suburbia to win.
/// RESTORE: restart the three emergency generators.
static class Ending
{
    static readonly Vector3 EastRoadEnd = new(150, 4, -104);   // where the convoy waits
    static GameObject _convoy;
    /// <summary>
    /// Ground-snapped evacuation point; it is the HUD target in both variants, and the convoy's
    /// position when one is built.
    /// </summary>
    static Vector3 _evacAt;

    static readonly List<Gen> Gens = new();
    /// <summary>
    /// Index is the generator's slot in the chosen list and the value saved in State.S.Generators;
    /// a SpinUntil of 0 means idle, otherwise it holds the unscaled time when startup finishes.
    /// </summary>
    sealed class Gen { public int Index; public Vector3 At; public GameObject Go; public float SpinUntil; public bool Done; public string Where; }

    static bool _copperMesa;
    static bool _leaving;
    static float _leaveAt;

    /// <summary>
    /// Only drops references without destroying anything; Clear is the destroying path. _copperMesa
    /// and _evacAt are kept.
    /// </summary>
    public static void Reset() { _convoy = null; Gens.Clear(); _leaving = false; }

    public static void Clear()
    {
        try
        {
            if (_convoy != null) { Usables.RemoveOwner(_convoy); UnityEngine.Object.Destroy(_convoy); }
        }
        catch { }
        foreach (var g in Gens)
            try { if (g.Go != null) { Usables.RemoveOwner(g.Go); UnityEngine.Object.Destroy(g.Go); } } catch { }
        Reset();
    }

    static bool CopperMesaInstalled()
    {
        try
        {
            // Case-insensitive substring match on registered mod names; any exception counts as
            // not installed.
            foreach (var m in MelonBase.RegisteredMelons)
                if (m?.Info != null && m.Info.Name.IndexOf("Copper Mesa", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        catch { }
        return false;
    }

    /// Summary of the evacuation goal; it differs when Copper Mesa is installed.
    public static string EvacDescription()
    {
        if (!CopperMesaInstalled()) return "A convoy of armored vans is waiting at the east end of the Suburbia road (flares burning). Get there alive and climb aboard. The world recovers behind you.";
        return "The last bus out is running. Get to the Copper Mesa bus stop at the east end of the Suburbia road and ride it out of town. " +
               "Make it there alive and the world recovers behind you.";
    }

    /// <summary>
    /// Any value other than "evacuate" builds the generator route.
    /// </summary>
    public static void Start(string which)
    {
        Clear();
        if (which == "evacuate")
        {
            BuildConvoy();
            Hud.Banner("EVACUATE", _copperMesa ? "Get to the Copper Mesa bus stop and ride out." : "Get to the convoy at the east end of Suburbia.", new Color(1, 0.82f, 0.35f));
            Radio.Alert("EVACUATION", _copperMesa ? "The last bus out leaves from the east end of the Suburbia road. Go now." : "The convoy is waiting at the east end of the Suburbia road. It won't wait forever.");
        }
        else
        {
            BuildGenerators();
            Hud.Banner("RESTORE THE TOWN", "Restart the three emergency generators.", new Color(1, 0.82f, 0.35f));
            Radio.Alert("EMERGENCY ALERT", "If anyone can reach the emergency generators, start them. Every one gives a part of town its power back.");
        }
    }

    public static void Rebuild()   // after loading a save while an ending is active
    {
        // Unlike Start, this posts no banner or radio alert; an unknown Ending value leaves
        // nothing built.
        Clear();
        if (State.S.Ending == "evacuate") BuildConvoy();
        else if (State.S.Ending == "restore") BuildGenerators();
    }

    static void BuildConvoy()
    {
        _copperMesa = CopperMesaInstalled();
        _evacAt = EastRoadEnd;
        // Snaps the point to the ground within 15 units, writing the result into _evacAt.
        People.Ground(EastRoadEnd, 15f, out _evacAt);
        // No convoy or interaction here; Update detects the win once the player's x passes 1500.
        if (_copperMesa) return;   // the bus stop is the marker then
        _convoy = Props.Convoy(_evacAt, Quaternion.Euler(0, 90, 0));
        // The label goes null once leaving, and Leave guards itself too, so a second use does
        // nothing.
        Usables.Add(_evacAt, 6f, () => _leaving ? null : "Climb aboard the convoy", () => Leave(), _convoy);
    }

    static void BuildGenerators()
    {
        // Seeding from StartElapsed picks the same buildings again after Rebuild, keeping saved
        // indices tied to the same generators; StartElapsed 10 gives seed 317.
        var rng = new System.Random(State.S.StartElapsed * 31 + 7);
        var pool = new List<Places.Building>(Places.Buildings);
        var chosen = new List<Places.Building>();
        // Draws with replacement for up to 200 tries; an already chosen building fails its own
        // distance check (0 < 110), and fewer than three may be chosen.
        for (int tries = 0; tries < 200 && chosen.Count < 3 && pool.Count > 0; tries++)
        {
            var b = pool[rng.Next(pool.Count)];
            bool far = true;
            foreach (var c in chosen) if (Vector3.Distance(c.Door, b.Door) < 110f) { far = false; break; }
            if (far && !Places.OnOwned(b.Door, 15f)) chosen.Add(b);
        }
        for (int i = 0; i < chosen.Count; i++)
        {
            var b = chosen[i];
            // 3.2 units outward from the door and 2.2 sideways; the cross product with up gives
            // the horizontal perpendicular.
            var pos = b.Door + b.Out * 3.2f + Vector3.Cross(Vector3.up, b.Out) * 2.2f;   // a little aside from the door
            var g = new Gen { Index = i, At = pos, Where = Gangs.Pretty(b.Name), Done = State.S.Generators.Contains(i) };
            g.Go = Props.Generator(pos, Quaternion.LookRotation(b.Out));
            // Generators already running from the save get a prop but no interaction.
            if (!g.Done) Usables.Add(pos, 2.6f, () => g.Done ? null : (g.SpinUntil > 0 ? null : "Start the emergency generator"), () => StartGen(g), g.Go);
            Gens.Add(g);
        }
        EotwCore.Msg($"Restore: {Gens.Count} generators placed ({State.S.Generators.Count} already running).");
    }

    static void StartGen(Gen g)
    {
        if (g.Done || g.SpinUntil > 0) return;
        // Startup takes 25 s of unscaled time; Update completes it.
        g.SpinUntil = Time.unscaledTime + 25f;
        Hud.Banner("HOLD ON", "The generator is starting. They heard it.", new Color(1, 0.6f, 0.2f), true);
        Sfx.At(g.At, "bash", 1.0f, 40f, loop: false, minDist: 0.6f);
        // the whole neighborhood comes over
        for (int i = 0; i < 5; i++)
            if (Places.SpawnAround(g.At, 25f, 40f, out var p)) Zombies.Spawn(i == 0 ? Kind.Runner : Kind.Infected, p);
    }

    static void Leave()
    {
        if (_leaving) return;
        _leaving = true;
        // Recover fires 2.2 s later in Update while the fade runs.
        _leaveAt = Time.unscaledTime + 2.2f;
        Hud.Fade(7f, "YOU GOT OUT");
    }

    public static void Update()
    {
        var s = State.S;
        if (s.Ending == "evacuate")
        {
            if (_leaving && Time.unscaledTime >= _leaveAt)
            {
                // Cleared first so this branch runs only once.
                _leaving = false;
                World.Recover("You got out on the evacuation convoy. Weeks later, the town was rebuilt.");
                return;
            }
            if (_copperMesa && Gfx.PlayerPos().x > 1500f)
                World.Recover("You rode the last bus out to Copper Mesa. Back home, the town was rebuilt.");
        }
        else if (s.Ending == "restore")
        {
            float now = Time.unscaledTime;
            foreach (var g in Gens)
            {
                if (g.Done || g.SpinUntil <= 0) continue;
                if (now >= g.SpinUntil)
                {
                    g.Done = true; g.SpinUntil = 0;
                    // Guards against a duplicate index in the saved list.
                    if (!s.Generators.Contains(g.Index)) s.Generators.Add(g.Index);
                    // Falls back to a generic name if RestoreOne returns null.
                    string had = Power.RestoreOne() ?? "part of town";
                    Hud.Banner("POWER RESTORED", $"{had} has its lights back ({s.Generators.Count} of {Gens.Count}).", new Color(0.6f, 0.9f, 1f), true);
                    Radio.Say("The lights are back on in " + had + "! Whoever did that: thank you.");
                }
                else if (UnityEngine.Random.value < 0.05f) Sfx.At(g.At, "bash", 0.5f, 25f, loop: false, minDist: 1.6f);
            }
            // If no generators were placed, this never completes the route.
            if (Gens.Count > 0 && s.Generators.Count >= Gens.Count)
                World.Recover("You brought the power back and cleared the streets. Hyland Point lives.");
        }
    }

    /// Direction arrow + distance for the HUD.
    public static string Text()
    {
        var s = State.S;
        var p = Gfx.PlayerPos();
        if (s.Ending == "evacuate") return (_copperMesa ? "BUS STOP" : "CONVOY") + "   " + Where(p, _evacAt);
        if (s.Ending == "restore")
        {
            Gen nearest = null; float best = float.MaxValue;
            // Nearest unfinished generator, spinning ones included.
            foreach (var g in Gens) if (!g.Done) { float d = Vector3.Distance(p, g.At); if (d < best) { best = d; nearest = g; } }
            // Any spinning generator overrides the rest; 12.3 s left shows as 13.
            foreach (var g in Gens) if (g.SpinUntil > 0) return $"GENERATOR STARTING   {Mathf.CeilToInt(g.SpinUntil - Time.unscaledTime)} s   HOLD ON";
            if (nearest != null) return $"GENERATORS {s.Generators.Count} OF {Gens.Count}   NEXT: {Where(p, nearest.At)}";
            return "ALL GENERATORS RUNNING";
        }
        return "OPEN THE FORT APP TO CHOOSE";
    }

    static string Where(Vector3 from, Vector3 to)
    {
        // Distance is horizontal only.
        var d = to - from; d.y = 0; float dist = d.magnitude;
        string dir = "";
        // Within 5 m no compass direction is shown.
        if (dist > 5f)
        {
            // Angle measured from +z toward +x, so +z reads N and +x reads E.
            float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Wraps into 0–360 and rounds to eight sectors: -90° becomes 270°, index 6, "W"; 350°
            // rounds to 8, which wraps to "N".
            dir = names[Mathf.RoundToInt(((a + 360) % 360) / 45f) % 8];
        }
        return $"{dist:0} m {dir}";
    }
}
