/*
 * Finds the Fortify Your Base assembly by name once, caches reflected handles to its wall,
 * model-builder and fighter methods, and exposes them as calls that quietly do nothing when that
 * assembly or a method is absent. Init runs lazily at the top of every public entry point, so
 * callers need no setup order. BashWall lets crowds damage the base's walls, Piece and Wall return
 * copies of its building models parented to a given transform, and PatchFighters hooks its threat
 * list so the base's crew also targets hostile people from People.List.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EndOfTheWorld
{
    // Talks to Fortify Your Base by reflection only (no compile dependency): its closed walls
    // can be smashed by the crowds and its building pieces reused for free barricades.
    internal static class FybLink
    {
        private static Assembly _fyb;
        private static MethodInfo _wallNearest, _wallHit, _wallIsDown;
        private static Type _modelsType;
        private static bool _init;

        private static void Init()
        {
            if (_init) return;
            // Set before the search runs, so a failed or empty lookup is never repeated; the
            // handles just stay null and callers return early.
            _init = true;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "HoldTheFort") { _fyb = a; break; }
                // Without an assembly of exactly that simple name every handle stays null.
                if (_fyb == null) return;
                var wallsType = _fyb.GetType("HoldTheFort.Walls");
                if (wallsType != null)
                {
                    _wallNearest = wallsType.GetMethod("Nearest", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _wallHit = wallsType.GetMethod("Hit", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _wallIsDown = wallsType.GetMethod("IsDown", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                _modelsType = _fyb.GetType("HoldTheFort.Models");
                // Walls count as linked only when both Nearest and Hit resolved, the pair BashWall
                // needs.
                EotwCore.Msg($"Fortify Your Base link: walls {(_wallNearest != null && _wallHit != null ? "yes" : "no")}, building pieces {(_modelsType != null ? "yes" : "no")}.");
            }
            catch (Exception e) { EotwCore.Warn("Fortify Your Base link: " + e.Message); }
        }

        // Lets an angry crowd smash a neighbouring closed wall.
        public static bool BashWall(Vector3 at, int hits)
        {
            Init();
            if (_wallNearest == null || _wallHit == null) return false;
            try
            {
                // The third slot is read back after Invoke: reflection leaves in args[2] the value
                // Nearest wrote to that by-reference parameter, used below as the wall's face
                // point.
                object[] args = new object[] { at, 2.6f, Vector3.zero };
                Il2CppScheduleOne.EntityFramework.BuildableItem w = _wallNearest.Invoke(null, args) as Il2CppScheduleOne.EntityFramework.BuildableItem;
                if (w == null) return false;
                Vector3 face = (Vector3)args[2];
                // Each hit is a separate Hit call; the impact point is 1.2 units above the crowd's
                // position, and the sound plays at the face point.
                for (int i = 0; i < hits; i++) _wallHit.Invoke(null, new object[] { w, face, at + Vector3.up * 1.2f });
                Sfx.At(face, "bash", 0.9f, 40f, false, UnityEngine.Random.Range(0.85f, 1.1f));
                return true;
            }
            catch (Exception e) { EotwCore.ErrorOnce("walls", e); return false; }
        }

        // A copy of one of Fortify Your Base's own building pieces, looked up by builder name.
        private static readonly Dictionary<string, MethodInfo> Builders = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Caches the lookup per name, including a null result, so an unknown builder name is
        /// searched for only once and afterwards returns null at once. Only parameterless builders
        /// match.
        /// </summary>
        public static GameObject Piece(string name, Transform parent)
        {
            Init();
            if (_modelsType == null) return null;
            try
            {
                if (!Builders.TryGetValue(name, out MethodInfo mi))
                {
                    mi = _modelsType.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
                    Builders[name] = mi;
                }
                if (mi == null) return null;
                GameObject g = mi.Invoke(null, null) as GameObject;
                if (g == null) return null;
                // Passing false keeps the piece's local transform, so it sits relative to parent
                // rather than where the builder left it in the world.
                g.transform.SetParent(parent, false);
                g.name = "EOTW_FYB_" + name;
                g.SetActive(true);
                return g;
            }
            catch (Exception e) { EotwCore.ErrorOnce("fyb piece " + name, e); return null; }
        }

        /// <summary>
        /// Unlike Piece, looks up the float overload of Models.Wall on every call; any failure
        /// yields null and is logged once.
        /// </summary>
        public static GameObject Wall(float length, Transform parent)
        {
            Init();
            if (_modelsType == null) return null;
            try
            {
                MethodInfo mi = _modelsType.GetMethod("Wall", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(float) }, null);
                GameObject g = mi?.Invoke(null, new object[] { length }) as GameObject;
                if (g == null) return null;
                g.transform.SetParent(parent, false);
                g.SetActive(true);
                return g;
            }
            catch (Exception e) { EotwCore.ErrorOnce("fyb wall", e); return null; }
        }

        // Your base's crew wades in on what's breaking in around it instead of standing guard.
        public static void PatchFighters(Harmony h)
        {
            Init();
            if (_fyb == null) return;
            try
            {
                MethodInfo m = _fyb.GetType("HoldTheFort.Fighters")?.GetMethod("Threats",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) { EotwCore.Warn("Fortify Your Base: its crew won't fight the infected (Fighters.Threats not found)."); return; }
                // Harmony then runs ThreatsPostfix after each Threats call, letting it append to
                // the list Threats returned.
                h.Patch(m, postfix: new HarmonyMethod(typeof(FybLink), nameof(ThreatsPostfix)));
            }
            catch (Exception e) { EotwCore.Warn("Fortify Your Base crew link: " + e.Message); }
        }

        /// <summary>
        /// Adds a hostile, awake, standing actor when it is within 16 units of home, or failing
        /// that within 22 of the property's centre. Example: an actor 18 from home and 20 from the
        /// centre is added; one 18 and 25 away is not. An exception only stops the appending,
        /// leaving whatever is already in the list.
        /// </summary>
        private static void ThreatsPostfix(Il2CppScheduleOne.Property.Property prop, Vector3 home, List<GameObject> __result)
        {
            try
            {
                if (__result == null || !State.S.Active || People.List.Count == 0) return;
                foreach (Actor e in People.List)
                {
                    if (!e.Hostile || e.Dormant || !e.Up) continue;
                    Vector3 p = e.Pos;
                    // Zeroing y measures ground distance only, so height differences don't affect
                    // the check.
                    Vector3 d = p - home; d.y = 0f;
                    bool near = d.sqrMagnitude < 16f * 16f;
                    if (!near && prop != null)
                    {
                        Vector3 c = Places.Center(prop);
                        Vector3 d2 = p - c; d2.y = 0f;
                        near = d2.sqrMagnitude < 22f * 22f;
                    }
                    if (near) __result.Add(e.Npc.gameObject);
                }
            }
            catch { }
        }
    }
}
