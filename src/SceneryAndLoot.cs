using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.Property;

namespace EndOfTheWorld
{
    // ===================================================================
    // WHERE THINGS ARE – and which things are off-limits
    // ===================================================================
    static class Places
    {
        // Places the mod must never build, barricade, light or replace.
        // Each (centre, radius), measured across the ground.
        static readonly (Vector3 at, float r)[] Keep =
        {
            (new Vector3(-112f, 0f, -150f), 70f),
            (new Vector3(-19f, 0f, -97f), 18f),
            (new Vector3(156f, 4f, -104.5f), 18f),
            (new Vector3(-146.7f, -3.9f, 80.9f), 10f),
        };

        public static bool Claimed(Vector3 p)
        {
            foreach (var z in Keep)
            {
                // Height is ignored, so a kept place covers everything above and below its circle.
                var d = p - z.at; d.y = 0;
                if (d.sqrMagnitude < z.r * z.r) return true;
            }
            // Everything beyond x = 1500 is treated as kept too.
            return p.x > 1500f;
        }

        // Centre of a property: its first bounds box, else its transform.
        public static Vector3 Center(Property prop)
        {
            try
            {
                var cols = prop.propertyBoundsColliders;
                // Only the first bounds box is used, even when a property has several.
                if (cols != null && cols.Length > 0 && cols[0] != null)
                    return cols[0].transform.TransformPoint(cols[0].center);
            }
            catch { }
            try { return prop.transform.position; }
            catch { return Vector3.zero; }
        }

        // The owned property whose centre lies nearest a position, within
        // range; height counts for less than distance across the ground.
        public static Property HomeNear(Vector3 p, float range)
        {
            Property best = null;
            // Starting at range² means nothing beyond the range can win. With no owned property in
            // range, the result is null.
            float bestSq = range * range;
            try
            {
                var list = Property.OwnedProperties;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var prop = list[i];
                    if (prop == null) continue;
                    // Height is scaled to 30%. A property 10 m above and 4 m away across the
                    // ground counts as √(16 + 9) = 5 m away.
                    var d = Center(prop) - p; d.y *= 0.3f;
                    float sq = d.sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = prop; }
                }
            }
            catch { }
            return best;
        }

        // ---- Buildings, found from their own doors --------------------
        // The stock door component carries the building's name and its
        // two points either side of the threshold. Every enterable
        // building the game knows about, outside the kept places, is
        // part of the town.
        public sealed class Building
        {
            public string Name;
            public Vector3 Door;    // outdoors side of the threshold
            public Vector3 Inside;  // indoors side
            public Vector3 Out;     // outward unit vector from the door
            public bool Shop;       // one of the game's own named businesses
        }

        static readonly List<Building> _buildings = new List<Building>();
        static bool _scanned;

        // Words in a building's name that mark it as a shop or business.
        static readonly string[] ShopWords =
        {
            "mart", "shop", "store", "hardware", "pharmacy", "market",
            "pawn", "liquor", "bakery", "diner", "cafe", "café", "bar",
            "bank", "motel", "laundromat", "gas", "tattoo", "casino",
            "office", "restaurant", "salon", "barber", "dealership",
            "warehouse",
        };

        public static List<Building> Buildings
        {
            get
            {
                if (_scanned) return _buildings;
                // The flag is set before scanning, so a scan that throws or finds nothing stays
                // cached, and the doors are not scanned again until Reset.
                _scanned = true;
                try
                {
                    foreach (var b in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.NPCEnterableBuilding>())
                    {
                        if (b == null || b.Doors == null || b.Doors.Length == 0) continue;
                        var d = b.Doors[0];
                        if (d == null) continue;
                        // Without an access point, the door's own position is used, which leaves
                        // Out to come from the door's facing.
                        var acc = d.AccessPoint != null ? d.AccessPoint.position : d.transform.position;
                        if (Claimed(acc)) continue;
                        string n = b.BuildingName ?? b.gameObject.name ?? "";
                        string l = n.ToLowerInvariant(); bool shop = false;
                        // This is a substring match, so any name containing the letters of a word
                        // counts. "bar" matches inside longer words.
                        foreach (var w in ShopWords) if (l.Contains(w)) { shop = true; break; }
                        var o = acc - d.transform.position; o.y = 0;
                        // When the access point and the door are under 0.1 m apart across the
                        // ground, the door's backward direction stands in as outward.
                        if (o.sqrMagnitude < 0.01f) o = -d.transform.forward;
                        _buildings.Add(new Building
                        {
                            Name = n, Door = acc, Inside = d.transform.position,
                            Out = o.normalized, Shop = shop,
                        });
                    }
                    int shops = 0; foreach (var x in _buildings) if (x.Shop) shops++;
                    EotwCore.Msg(
                        $"Town: {_buildings.Count} buildings with doors ({shops} shops and businesses).");
                }
                catch (Exception e) { EotwCore.Warn("Town buildings: " + e.Message); }
                return _buildings;
            }
        }

        // Forget the roster so the next request scans the doors again.
        public static void Reset() { _buildings.Clear(); _scanned = false; }

        // Buildings within a band of a position, shops optionally only.
        public static List<Building> Around(Vector3 p, float min, float max, bool? shop = null)
        {
            var list = new List<Building>();
            foreach (var b in Buildings)
            {
                if (shop != null && b.Shop != shop.Value) continue;
                var d = b.Door - p; d.y = 0;
                float m = d.magnitude;
                // Both ends of the band are inclusive. A null shop flag takes every building.
                if (m >= min && m <= max) list.Add(b);
            }
            return list;
        }

        // True when a position lies inside, or within a margin of, the
        // bounds of any property the player owns.
        public static bool OnOwned(Vector3 p, float margin = 6f)
        {
            try
            {
                var props = Property.OwnedProperties;
                for (int i = 0; props != null && i < props.Count; i++)
                {
                    var prop = props[i];
                    if (prop == null) continue;
                    var cols = prop.propertyBoundsColliders;
                    if (cols == null) continue;
                    for (int j = 0; j < cols.Length; j++)
                    {
                        var bc = cols[j];
                        if (bc == null) continue;
                        var local = bc.transform.InverseTransformPoint(p) - bc.center;
                        var half = bc.size * 0.5f;
                        var ls = bc.transform.lossyScale;
                        // The margin is in metres, so it is divided by the collider's scale to get
                        // local units. At scale 2, a 6 m margin becomes 3 local units. The 0.01
                        // floor avoids dividing by a zero scale.
                        float mx = margin / Mathf.Max(0.01f, Mathf.Abs(ls.x));
                        float mz = margin / Mathf.Max(0.01f, Mathf.Abs(ls.z));
                        if (Mathf.Abs(local.x) <= half.x + mx
                            && Mathf.Abs(local.z) <= half.z + mz
                            && Mathf.Abs(local.y) <= half.y + 4f) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // A navmesh position around a centre, away from players and kept
        // places, preferably one the camera cannot see.
        public static bool SpawnAround(Vector3 centre, float min, float max, out Vector3 at)
        {
            at = centre;
            var cam = Gfx.Cam();
            Vector3? hidden = null;
            for (int i = 0; i < 14; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                var wish = centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * UnityEngine.Random.Range(min, max);
                UnityEngine.AI.NavMeshHit h;
                // Sampling starts 2 m above the wish, looks up to 10 m for navmesh, and includes
                // all areas.
                try { if (!UnityEngine.AI.NavMesh.SamplePosition(wish + Vector3.up * 2f, out h, 10f, UnityEngine.AI.NavMesh.AllAreas)) continue; }
                catch { continue; }
                var p = h.position;
                // This rejects spots on another floor or level more than 12 m above or below the
                // centre.
                if (Mathf.Abs(p.y - centre.y) > 12f) continue;
                if (NearAnyPlayer(p, 18f) || Claimed(p)) continue;
                // The first visible spot is kept as a fallback, and the search goes on for a
                // hidden one.
                if (cam != null && Visible(cam.position, p)) { hidden = hidden ?? p; continue; }
                at = p; return true;
            }
            // Every try was rejected outright, so at is still the centre and false is returned.
            if (hidden != null) { at = hidden.Value; return true; }
            return false;
        }

        public static bool NearAnyPlayer(Vector3 p, float r)
        {
            try
            {
                var list = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
                for (int i = 0; list != null && i < list.Count; i++)
                    if (list[i] != null && (list[i].transform.position - p).sqrMagnitude < r * r) return true;
            }
            catch { }
            return false;
        }

        static bool Visible(Vector3 eye, Vector3 p)
        {
            try
            {
                var dir = (p + Vector3.up * 1.4f) - eye;
                float len = dir.magnitude;
                // The ray stops 0.5 m short so it does not hit the target spot's own surroundings.
                // The default layers leave out Unity's Ignore Raycast layer. Anything closer than
                // 1 m counts as seen.
                return len < 1f || !Physics.Raycast(eye, dir / len, len - 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
        }
    }

    // ===================================================================
    // THE POWER GRID
    //
    // The town's realtime lamps are gathered once, the first time there
    // is a blackout to be had, and split into districts by where they
    // stand around the middle of town. A blackout switches off every
    // lamp of one district; restoring puts back what was there.
    // ===================================================================
    static class Power
    {
        sealed class District
        {
            public string Name;
            public Vector3 Centre;
            public bool Dark;
            public readonly List<Light> Lights = new List<Light>();
        }
        static readonly List<District> Districts = new List<District>();
        public static int DarkCount { get { int n = 0; foreach (var d in Districts) if (d.Dark) n++; return n; } }
        public static int DistrictCount { get { return Districts.Count; } }

        // Forget the districts so the next blackout scans the lamps again.
        public static void Reset() { Districts.Clear(); Off.Clear(); OffList.Clear(); WasOn.Clear(); _scanned = false; }

        // The districts lie around the middle of town in wedges: north,
        // east, downtown, west, the docks and the south side. Named so a
        // line can say "the docks are dark" instead of a number.
        static readonly string[] Names =
        {
            "the north side", "the east side", "downtown", "the west side", "the docks", "the south side",
        };

        static bool _scanned;
        static readonly HashSet<IntPtr> Off = new HashSet<IntPtr>();
        static readonly List<Light> OffList = new List<Light>();
        static readonly Dictionary<IntPtr, bool> WasOn = new Dictionary<IntPtr, bool>();

        static void Scan()
        {
            if (_scanned) return;
            _scanned = true;
            var all = new List<Light>();
            var world = Vector3.zero;
            try
            {
                // A lamp is any non-directional light source. Directional
                // lights have no walls to be dark behind and stay where
                // they are.
                foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>(true))
                {
                    if (l == null || l.type == LightType.Directional) continue;
                    var go = l.gameObject;
                    // EOTW_ is the prefix of this mod's own objects. Names with these prefixes are
                    // skipped.
                    if (go.name.StartsWith("EOTW_") || go.name.StartsWith("HTF_") || go.name.StartsWith("TW_")) continue;
                    // A light with an owner is that person's property and
                    // stays how it was found: vehicle headlights especially,
                    // which other mods and the game itself drive.
                    if (l.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null
                        || l.GetComponentInParent<Il2CppScheduleOne.PlayerScripts.Player>() != null
                        || l.GetComponentInParent<Il2CppScheduleOne.Vehicles.LandVehicle>() != null
                        || l.GetComponentInParent<Il2CppScheduleOne.EntityFramework.BuildableItem>() != null) continue;
                    var p = l.transform.position;
                    // A lamp on owned land is the player's, not the town's.
                    if (Places.OnOwned(p, 4f) || Places.Claimed(p)) continue;
                    all.Add(l);
                    world += p;
                }
            }
            catch (Exception e) { EotwCore.Warn("Blackout scan: " + e.Message); }
            // With no lamps found, no districts exist. Because _scanned is already set, every
            // blackout returns null until Reset.
            if (all.Count == 0) return;
            var centre = world / all.Count;
            // All six districts are created in the order of Names, so the wedge index picks the
            // matching name. Empty ones are removed only after every lamp is placed.
            for (int k = 0; k < Names.Length; k++) Districts.Add(new District { Name = Names[k] });
            foreach (var l in all)
            {
                var o = l.transform.position - centre; o.y = 0;
                int wedge;
                // Within 70 m of the average lamp position, a lamp goes to downtown whatever its
                // direction.
                if (o.magnitude < 70f) wedge = 2; // close to the middle: downtown
                else
                {
                    // This is the angle from +x, turning toward +z, brought into 0–360. There are
                    // five 72° wedges. For example, an offset of (0, 0, 100) gives 90°, which
                    // lands in index 0, "the north side".
                    float a = Mathf.Atan2(o.z, o.x) * Mathf.Rad2Deg; a = (a + 360f) % 360f;
                    wedge = a < 72 ? 1 : a < 144 ? 0 : a < 216 ? 3 : a < 288 ? 4 : 5;
                }
                Districts[wedge].Lights.Add(l);
            }
            foreach (var d in Districts)
            {
                if (d.Lights.Count == 0) continue;
                var c = Vector3.zero;
                foreach (var l in d.Lights) c += l.transform.position;
                d.Centre = c / d.Lights.Count;
            }
            // From here on, indices no longer match Names. Nothing below uses them.
            Districts.RemoveAll(d => d.Lights.Count == 0);
            EotwCore.Msg($"Power grid: {all.Count} lamps in {Districts.Count} districts.");
        }

        // Switch off the lit district nearest a position, or a random lit
        // one when no position is given; returns its name, or null.
        public static string Blackout(Vector3? near = null)
        {
            Scan();
            District pick = null;
            float best = float.MaxValue;
            foreach (var d in Districts)
            {
                if (d.Dark) continue;
                // Without a position, a random draw stands in for distance, so the lowest draw
                // picks a random lit district.
                float dist = near != null ? (d.Centre - near.Value).sqrMagnitude : UnityEngine.Random.value;
                if (dist < best) { best = dist; pick = d; }
            }
            if (pick == null) return null;
            pick.Dark = true;
            foreach (var l in pick.Lights)
            {
                try
                {
                    if (l == null) continue;
                    // A lamp is recorded only the first time it is switched off. WasOn therefore
                    // keeps the state from before any blackout touched it, and a second switch-off
                    // cannot record "off" over an original "on". Lamps are keyed by their native
                    // pointer.
                    if (Off.Add(l.Pointer)) { OffList.Add(l); WasOn[l.Pointer] = l.enabled; }
                    l.enabled = false;
                }
                catch { }
            }
            EotwCore.Msg($"Blackout: {pick.Name} ({pick.Lights.Count} lamps).");
            return pick.Name;
        }

        // Hold: something else switched the town back on (daylight, another
        // script), so the lamps are switched off again now and then.
        static float _nextHold;
        public static void Hold()
        {
            // This uses unscaled time, so the three-second recheck keeps going while game time is
            // slowed or paused.
            if (OffList.Count == 0 || Time.unscaledTime < _nextHold) return;
            _nextHold = Time.unscaledTime + 3f;
            foreach (var l in OffList) { try { if (l != null && l.enabled) l.enabled = false; } catch { } }
        }

        // Restore one district; returns its name, or null when all are on.
        public static string RestoreOne()
        {
            // The first dark district in list order comes back, not the one darkened last.
            foreach (var d in Districts)
            {
                if (!d.Dark) continue;
                d.Dark = false;
                foreach (var l in d.Lights)
                {
                    try
                    {
                        // Only lamps this mod switched off are touched. A lamp with no recorded
                        // state comes back on.
                        if (l != null && Off.Remove(l.Pointer))
                        {
                            bool was; l.enabled = !WasOn.TryGetValue(l.Pointer, out was) || was;
                            OffList.Remove(l);
                        }
                    }
                    catch { }
                }
                return d.Name;
            }
            return null;
        }

        // Give the town back what this mod took.
        public static void RestoreAll()
        {
            // A lamp gets back the state it had when this mod switched it
            // off, so one that was already off stays off.
            foreach (var l in OffList)
            {
                try { if (l != null) { bool was; l.enabled = !WasOn.TryGetValue(l.Pointer, out was) || was; } }
                catch { }
            }
            // Districts are kept, so the next blackout reuses them without scanning again.
            OffList.Clear(); Off.Clear(); WasOn.Clear();
            foreach (var d in Districts) d.Dark = false;
        }

        // Darken districts until as many are dark as wanted, up to ten
        // per call.
        public static void Catchup(int darkWanted)
        {
            int n = 0;
            // The cap bounds the loop to ten blackouts. It stops early once no lit district is
            // left.
            while (DarkCount < darkWanted && n++ < 10)
                if (Blackout() == null) break;
        }
    }

    // ===================================================================
    // SCENERY PROPS
    // ===================================================================
    static class Props
    {
        static GameObject _root;
        public static Transform Root
        {
            // Unity's == treats a destroyed root as null, so a fresh root is made after
            // destruction.
            get { if (_root == null) _root = new GameObject("EOTW_World"); return _root.transform; }
        }

        public static void Clear()
        {
            // Destroy is deferred to the end of the frame, so the reference is dropped right away.
            try { if (_root != null) UnityEngine.Object.Destroy(_root); } catch { }
            _root = null;
            Barricades.Clear(); // forget the barricades too: their GameObjects were under the tree
        }

        // Forget without destroying. Scene unload already destroys the
        // whole tree, and touching a destroyed Il2Cpp object throws a
        // native exception the managed side cannot catch, so reloads must
        // drop the reference instead of tearing down again.
        public static void Forget() { _root = null; Barricades.Clear(); } // the barricades went with the tree

        // Down to real ground: a prop must never hang in the sky or sink
        // into the terrain, whatever its spot was worked out at.
        static Vector3 Ground(Vector3 p)
        {
            try
            {
                // The ray starts 4 m above and reaches 10 m, so ground is found from 4 m above
                // down to 6 m below the spot. Otherwise the spot is kept.
                if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out var h, 10f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    return h.point;
            }
            catch { }
            return p;
        }

        // A barrier with sandbags at either end and razor wire in front.
        // At most eight stand at once, none within 15 metres of another.
        static readonly List<GameObject> Barricades = new List<GameObject>();

        public static void Barricade(Vector3 at, Quaternion facing)
        {
            // Kept places and owned lots get an 8 m margin. A rejected spot returns before
            // anything is evicted.
            if (Places.Claimed(at) || Places.OnOwned(at, 8f)) return; // lots people own are theirs
            foreach (var b in Barricades)
                if (b != null && (b.transform.position - at).sqrMagnitude < 15f * 15f) return;
            // The list runs oldest first. The oldest barricade is destroyed before the new one is
            // added, so at most eight stand.
            if (Barricades.Count >= 8)
            {
                var old = Barricades[0]; Barricades.RemoveAt(0);
                if (old != null) UnityEngine.Object.Destroy(old);
            }
            var root = new GameObject("EOTW_Barricade");
            root.transform.SetParent(Root, false);
            // The barricade is turned 90° so its long side lies across the facing direction.
            root.transform.SetPositionAndRotation(Ground(at), facing * Quaternion.Euler(0, 90f, 0));

            // When no model loads, a box built from primitives stands in.
            var wall = Gfx.Model("eotw_barricade", root.transform, true) ?? Fallback.Barricade(root.transform);
            wall.transform.localPosition = Vector3.zero;

            // Sandbags at either end and razor wire in front, where those
            // pieces are available.
            for (int s = -1; s <= 1; s += 2)
            {
                var sb = FybLink.Piece("Sandbags", root.transform);
                if (sb != null)
                {
                    // The sandbags sit 2.6 m either side of centre, angled 12° outward, and 0.4 m
                    // forward.
                    sb.transform.localPosition = new Vector3(s * 2.6f, 0f, 0.4f);
                    sb.transform.localRotation = Quaternion.Euler(0, s * 12f, 0);
                }
            }
            var wire = FybLink.Piece("RazorWire", root.transform);
            if (wire != null) wire.transform.localPosition = new Vector3(0, 0, 1.6f);

            Barricades.Add(root);
        }

        public static void Wreck(Vector3 at, float yaw)
        {
            if (Places.Claimed(at) || Places.OnOwned(at, 6f)) return; // a car in a garage stays there
            var go = Gfx.Model("eotw_wreck", Root, true) ?? Fallback.Wreck(Root);
            go.transform.SetPositionAndRotation(Ground(at), Quaternion.Euler(0, yaw, 0));
        }

        public static GameObject CheckpointPost(Vector3 at, Quaternion rot)
        {
            var g = new GameObject("EOTW_Post");
            g.transform.SetParent(Root, false);
            // The post itself is not grounded. Only the van and the sign are.
            g.transform.SetPositionAndRotation(at, rot);
            var van = Gfx.Model("eotw_van", g.transform, true) ?? Fallback.Van(g.transform);
            // The van sits 6.5 m to the right of the post and 3 m back, turned crosswise.
            var vp = g.transform.TransformPoint(new Vector3(6.5f, 0, -3f));
            van.transform.position = Ground(vp);
            van.transform.rotation = rot * Quaternion.Euler(0, 90f, 0);
            var sign = Gfx.Model("eotw_sign_martial", g.transform, true);
            if (sign != null)
            {
                var sp = g.transform.TransformPoint(new Vector3(3.5f, 0, 0));
                sign.transform.position = Ground(sp);
                sign.transform.rotation = rot;
            }
            return g;
        }

        public static GameObject Generator(Vector3 at, Quaternion rot)
        {
            var go = Gfx.Model("eotw_generator", Root, true) ?? Fallback.Generator(Root);
            go.transform.SetPositionAndRotation(Ground(at), rot);
            return go;
        }

        public static GameObject Convoy(Vector3 at, Quaternion rot)
        {
            var g = new GameObject("EOTW_Convoy");
            g.transform.SetParent(Root, false);
            g.transform.SetPositionAndRotation(Ground(at), rot);
            for (int i = 0; i < 2; i++)
            {
                var v = Gfx.Model("eotw_van", g.transform, true) ?? Fallback.Van(g.transform);
                // The two vans are 7.5 m apart along the convoy's forward direction. Each one is
                // grounded on its own.
                var vp = g.transform.TransformPoint(new Vector3(0, 0, i * 7.5f));
                v.transform.position = Ground(vp);
                v.transform.rotation = rot;
            }
            for (int i = 0; i < 3; i++)
                Fires.Start(g.transform.TransformPoint(new Vector3(-3f + i * 3f, 0, -5f)), 1e6f, 0.25f, true, g);
            return g;
        }

        public static GameObject LootPile(Vector3 at, float yaw)
        {
            var go = Gfx.Model("eotw_loot", Root, true) ?? Fallback.Crate(Root);
            go.transform.SetPositionAndRotation(Ground(at), Quaternion.Euler(0, yaw, 0));
            return go;
        }
    }

    static class Fallback
    {
        public static GameObject Crate(Transform parent)
        {
            var g = new GameObject("EOTW_Crate");
            g.transform.SetParent(parent, false);
            var wood = Gfx.Mat("crate_wood", new Color(0.45f, 0.32f, 0.18f), 0f, 0.2f);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 0.3f, 0), new Vector3(0.9f, 0.6f, 0.6f), wood, null, true);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 0.62f, 0), new Vector3(0.95f, 0.05f, 0.65f),
                Gfx.Mat("crate_lid", new Color(0.35f, 0.24f, 0.13f), 0f, 0.3f), null, false);
            return g;
        }

        public static GameObject Drum(Transform parent)
        {
            var g = new GameObject("EOTW_Drum");
            g.transform.SetParent(parent, false);
            Gfx.Prim(PrimitiveType.Cylinder, g.transform, new Vector3(0, 0.45f, 0), new Vector3(0.58f, 0.45f, 0.58f),
                Gfx.Mat("drum", new Color(0.25f, 0.12f, 0.07f), 0.5f, 0.3f), null, true);
            return g;
        }

        public static GameObject Barricade(Transform parent)
        {
            var g = new GameObject("EOTW_BarricadeFallback");
            g.transform.SetParent(parent, false);
            var jersey = Gfx.Mat("jersey", new Color(0.62f, 0.62f, 0.6f), 0f, 0.1f);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 0.4f, 0), new Vector3(3.2f, 0.8f, 0.6f), jersey, null, true);
            var tyre = Gfx.Mat("tyre", new Color(0.05f, 0.05f, 0.05f), 0f, 0.2f);
            for (int i = 0; i < 3; i++)
                Gfx.Prim(PrimitiveType.Cylinder, g.transform, new Vector3(-1f + i, 0.95f, 0.1f), new Vector3(0.7f, 0.12f, 0.7f), tyre, null, false);
            return g;
        }

        public static GameObject Wreck(Transform parent)
        {
            var g = new GameObject("EOTW_WreckFallback");
            g.transform.SetParent(parent, false);
            var burnt = Gfx.Mat("burnt", new Color(0.07f, 0.06f, 0.055f), 0.3f, 0.1f);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 0.55f, 0), new Vector3(1.9f, 0.7f, 4.3f), burnt, null, true);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 1.15f, -0.2f), new Vector3(1.7f, 0.55f, 2.2f), burnt, null, false);
            return g;
        }

        public static GameObject Van(Transform parent)
        {
            var g = new GameObject("EOTW_VanFallback");
            g.transform.SetParent(parent, false);
            var black = Gfx.Mat("van_black", new Color(0.06f, 0.06f, 0.07f), 0.5f, 0.45f);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 1.25f, 0), new Vector3(2.2f, 2f, 5.6f), black, null, true);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 2.3f, 0.8f), new Vector3(1.2f, 0.12f, 0.3f),
                Gfx.Mat("lightbar", Color.red, 0f, 0.5f, new Color(3f, 0.1f, 0.1f)), null, false);
            return g;
        }

        public static GameObject Generator(Transform parent)
        {
            var g = new GameObject("EOTW_GeneratorFallback");
            g.transform.SetParent(parent, false);
            Gfx.Prim(PrimitiveType.Cube, g.transform, new Vector3(0, 0.5f, 0), new Vector3(1.4f, 1f, 0.9f),
                Gfx.Mat("gen_yellow", new Color(0.85f, 0.65f, 0.1f), 0.3f, 0.4f), null, true);
            return g;
        }
    }
}
