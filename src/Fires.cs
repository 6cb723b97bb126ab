using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.DevUtilities;

namespace EndOfTheWorld
{
    /// <summary>Fires: a burning car or a burning drum. They light up, smoke and
    /// crackle; car fires hurt when you stand in them.</summary>
    internal static class Fires
    {
        private sealed class Fire
        {
            public Vector3 Pos;
            public float Size;
            public float Until;          // unscaled time it stops (huge for barrels)
            public float NextPuff;
            public float NextBurn;
            public float Started;
            public Light Light;
            public AudioSource Crackle;
            public bool Barrel;
            public GameObject Owner;     // a barrel's parent, so the fire goes with it
        }

        private static readonly List<Fire> All = new List<Fire>();
        /// <summary>
        /// Native pointers of cars already set alight. A car burns at most once until Reset.
        /// </summary>
        private static readonly HashSet<System.IntPtr> Burnt =
            new HashSet<System.IntPtr>();

        public static int Count { get { return All.Count; } }

        /// <summary>
        /// Also clears Burnt, so cars can be set alight again.
        /// </summary>
        public static void Reset()
        {
            for (int i = 0; i < All.Count; i++) Kill(All[i]);
            All.Clear();
            Burnt.Clear();
            Puffs.Clear();
        }

        /// <summary>A fire. Barrels are always added. Other sources respect the fire cap.</summary>
        public static bool Start(Vector3 at, float seconds, float size, bool barrel = false, GameObject owner = null)
        {
            // 6.25 is 2.5 squared. A start within 2.5 m of any fire only extends that fire's end
            // time, never shortens it, and keeps its size and kind.
            foreach (Fire f in All)
                if ((f.Pos - at).sqrMagnitude < 6.25f)
                {
                    f.Until = Mathf.Max(f.Until, Time.unscaledTime + seconds);
                    return true;
                }
            // The cap counts every fire but only evicts non-barrel ones, oldest first, so a start
            // that extends a fire nearby never evicts. If every fire is a barrel, the start fails.
            // With the cap at 0 and no car fire burning, every non-barrel start that extends no
            // fire returns false.
            if (!barrel && All.Count >= EotwCore.MaxFires)
            {
                Fire oldest = null;
                foreach (Fire f in All)
                {
                    if (f.Barrel) continue;
                    if (oldest == null || f.Started < oldest.Started) oldest = f;
                }
                if (oldest == null) return false;
                Kill(oldest);
                All.Remove(oldest);
            }
            // Sit on the ground below, not in mid-air.
            try
            {
                RaycastHit h;
                // Casts from 1.5 m above down 6 m, so ground up to 4.5 m below is found. The default
                // layers leave out Ignore Raycast, and triggers are skipped. On a miss the
                // given point is kept.
                if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out h, 6f, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
                    at = h.point;
            }
            catch { }
            // NextPuff and NextBurn start at 0, so the first update in range puffs and burns at
            // once.
            All.Add(new Fire
            {
                Pos = at,
                Size = size,
                Until = Time.unscaledTime + seconds,
                Started = Time.unscaledTime,
                Barrel = barrel,
                Owner = owner
            });
            return true;
        }

        /// <summary>Sets the nearest car on fire with a real slow flame.</summary>
        public static bool StartNearestCar(Vector3 near, float range)
        {
            try
            {
                LandVehicle best = null;
                float bestD = range * range;
                var all = NetworkSingleton<VehicleManager>.Instance != null
                    ? NetworkSingleton<VehicleManager>.Instance.AllVehicles : null;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    LandVehicle v = all[i];
                    // If the occupied or owned checks throw, the car stays a candidate.
                    if (v == null || Burnt.Contains(v.Pointer)) continue;
                    try { if (v.IsOccupied || v.IsPlayerOwned) continue; } catch { }
                    float d = (v.transform.position - near).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = v; }
                }
                if (best == null) return false;
                // Marked before Start, so the car counts as burnt even when the cap refuses the
                // fire.
                Burnt.Add(best.Pointer);
                Vector3 at = best.transform.position + Vector3.up * 0.6f;
                bool ok = Start(at, Random.Range(240f, 420f), 1.25f, false, null);
                if (ok) Sfx.At(at, "glass", 0.8f, 50f);
                return ok;
            }
            catch (System.Exception ex) { EotwCore.ErrorOnce("car fire", ex); return false; }
        }

        /// <summary>A burning drum: the mod's barrel model (or a plain stand-in)
        /// with a small fire on top that lasts as long as its parent.</summary>
        public static void Barrel(Vector3 at, Transform parent)
        {
            GameObject drum = Gfx.Model("eotw_barrel", parent, true) ?? Fallback.Drum(parent);
            try
            {
                RaycastHit h;
                if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out h, 6f, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
                    at = h.point;
                drum.transform.position = at;
            }
            catch { }
            // A lifetime of 1e7 s means only a lost owner or Reset ends it. With no parent the
            // owner is null, so the next Update removes this fire.
            Start(at + Vector3.up * 0.95f, 1e7f, 0.35f, true,
                parent != null ? parent.gameObject : null);
        }

        public static void Update()
        {
            // Puffs still update with no fires so puffs already out can finish.
            if (All.Count == 0) { Puffs.Update(); return; }
            float now = Time.unscaledTime;
            // Barrel fires go out once their owner is gone.
            Player me = Player.Local;
            // With no local player, distances are measured from the origin.
            Vector3 meAt = me != null ? me.transform.position : Vector3.zero;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                Fire f = All[i];
                // Owner == null uses Unity's equality, so a destroyed parent counts as gone.
                if (now > f.Until || (f.Barrel && f.Owner == null))
                {
                    Kill(f);
                    All.RemoveAt(i);
                    continue;
                }
                float toMe = Vector3.Distance(f.Pos, meAt);
                bool near = toMe < 140f;
                bool close = toMe < 60f;
                if (close && f.Light == null) MakeLight(f);
                else if (!close && f.Light != null)
                {
                    Object.Destroy(f.Light.gameObject);
                    f.Light = null;
                }
                // Starts under 35 m and stops at 38 m. The 3 m gap stops the sound toggling at the
                // edge.
                if (toMe < 35f && f.Crackle == null)
                    f.Crackle = Sfx.At(f.Pos, "crackle", f.Barrel ? 0.35f : 0.8f, f.Barrel ? 14f : 32f,
                        true, Random.Range(0.9f, 1.1f));
                else if (toMe >= 38f && f.Crackle != null)
                {
                    Object.Destroy(f.Crackle.gameObject);
                    f.Crackle = null;
                }
                if (f.Light != null)
                    f.Light.intensity = (2.2f + Mathf.PerlinNoise(now * 8f, i * 3.1f) * 2.4f)
                        * Mathf.Clamp(f.Size, 0.4f, 1.5f);
                if (near)
                {
                    // A close car makes 26 * 1.25 = 32.5 puffs/s, the same car far off makes 10/s,
                    // and a close barrel makes 9.1/s.
                    float rate = (close ? 26f : 8f) * f.Size;
                    while (f.NextPuff <= now)
                    {
                        // The catch-up is capped at 0.1 s, so after a gap a close car emits about
                        // 3 puffs, not a burst.
                        f.NextPuff = Mathf.Max(f.NextPuff, now - 0.1f) + 1f / rate;
                        float size = 0.7f * f.Size;
                        Vector2 r = Random.insideUnitCircle * size;
                        Vector3 at = f.Pos + new Vector3(r.x, 0.05f, r.y);
                        float g = Puffs.Range(0.5f, 1f) * f.Size;
                        bool tongue = Random.value < 0.15f;
                        Puffs.Emit(tongue ? Puffs.Look.Flame : Puffs.Look.Ember, at,
                            new Vector3(Puffs.Range(-0.2f, 0.2f), Puffs.Range(1f, 2.4f), Puffs.Range(-0.2f, 0.2f)),
                            tongue ? g * 0.22f : g * 0.6f, tongue ? g * 0.35f : g * 1.3f,
                            Puffs.Range(0.45f, 0.9f), 0.95f, 1.8f, 0.6f, 0f);
                        if (Random.value < (f.Barrel ? 0.1f : 0.3f))
                            Puffs.Emit(Puffs.Look.DarkSmoke, at + Vector3.up * f.Size,
                                Vector3.up * Puffs.Range(1.2f, 2.4f) + new Vector3(Puffs.Range(-0.3f, 0.3f), 0, Puffs.Range(-0.3f, 0.3f)),
                                0.6f * f.Size, Puffs.Range(2.5f, 4.5f) * f.Size, Puffs.Range(4f, 7f), 0.55f, 0.5f, 0.25f, 0f);
                    }
                    // Only car fires harm, every 0.5 s, and only inside the 140 m band.
                    if (now >= f.NextBurn && !f.Barrel)
                    {
                        f.NextBurn = now + 0.5f;
                        Burn(f, me);
                    }
                }
            }
            Puffs.Update();
        }

        private static void MakeLight(Fire f)
        {
            try
            {
                GameObject go = new GameObject("EOTW_FireLight");
                // Not parented, so the light stays at the fire's spot. Range for a car is 12.5 m.
                go.transform.position = f.Pos + Vector3.up * (0.9f * Mathf.Max(0.5f, f.Size));
                f.Light = go.AddComponent<Light>();
                f.Light.type = LightType.Point;
                f.Light.color = new Color(1f, 0.5f, 0.16f);
                f.Light.range = 10f * Mathf.Clamp(f.Size, 0.5f, 1.5f);
                f.Light.shadows = LightShadows.None;
            }
            catch { }
        }

        private static void Burn(Fire f, Player me)
        {
            if (me == null) return;
            Vector3 d = me.transform.position - f.Pos;
            // A car's reach is 1.625 m across and under 2 m vertically, so standing in it costs 4
            // health every 0.5 s.
            float reach = 1.3f * f.Size;
            if (Mathf.Abs(d.y) >= 2f) return;
            if (new Vector2(d.x, d.z).sqrMagnitude >= reach * reach) return;
            try { me.Health.TakeDamage(4f, true, false); } catch { }
        }

        /// <summary>
        /// Only destroys the light and sound. Removing the fire from All is left to the caller.
        /// </summary>
        private static void Kill(Fire f)
        {
            try { if (f.Light != null) Object.Destroy(f.Light.gameObject); } catch { }
            try { if (f.Crackle != null) Object.Destroy(f.Crackle.gameObject); } catch { }
            f.Light = null;
            f.Crackle = null;
        }
    }
}
