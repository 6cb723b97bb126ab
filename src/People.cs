/*
 * Keeps the records of townspeople the mod has taken over and moves them between being in play,
 * put away and given back. All maps each NPC's native pointer to its Actor, and List holds the
 * same actors for iteration; Take adds to both, Release removes from both, and ReleaseAll and
 * Forget clear them. Spawn reuses a Dormant actor through Reuse before it takes a new person from
 * Candidates through Take. Tidy, called repeatedly, notes who went down and puts them away after a
 * delay. Touched gathers NPCs hurt while active for ReviveTouched, and Custom, refreshed at most
 * every 30 seconds, keeps other mods' NPCs out.
 */
using System;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using UnityEngine.AI;

namespace EndOfTheWorld;

// One taken-over NPC and what this mod keeps about it.
internal sealed class Actor
{
    public Il2CppScheduleOne.NPCs.NPC Npc;
    public string Id;
    public string Name;
    public Side Side;
    public Kind Kind;
    public Color Skin, Hair;
    public bool SkinSaved;
    /// <summary>
    /// Max health at takeover, 100 when unreadable; Release restores it only when above 1.
    /// </summary>
    public float OrigMax;
    public float OrigScale = 1f;
    public string Weapon;

    public GameObject Target;        // the GameObject handed to their combat behaviour
    public float TargetSince;
    /// <summary>
    /// All are Time.unscaledTime stamps; Say sets NextSay.
    /// </summary>
    public float NextThink, NextHit, NextNoise, NextSay;
    public float DownSince;          // when they hit the ground (0 = up)
    public float LastMoved;
    public float NextOrder;
    public float Spawned;

    public Vector3 Goal, LastPos, Home;
    public bool HasGoal;
    public bool Hidden;
    public bool AttackedByPlayer;
    public bool Dormant;             // Not on the map: kept aside to be reused.
    public Fort Fort;
    /// <summary>
    /// Destroyed by Forget.
    /// </summary>
    public readonly List<GameObject> Gear = new();
    public int Group;
    public int Wave;

    public AudioSource Loop;

    /// <summary>
    /// False when any read throws, so an NPC that cannot be read counts as down.
    /// </summary>
    public bool Up
    {
        get
        {
            try { return Npc != null && Npc.Health != null && !Npc.Health.IsDead && !Npc.Health.IsKnockedOut && Npc.IsConscious; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Falls back to the origin, so distances to an unreadable NPC are measured from there.
    /// </summary>
    public Vector3 Pos
    {
        get { try { return Npc != null ? Npc.transform.position : Vector3.zero; } catch { return Vector3.zero; } }
    }

    public CombatBehaviour Combat
    {
        get { try { return Npc != null && Npc.Behaviour != null ? Npc.Behaviour.CombatBehaviour : null; } catch { return null; } }
    }

    public bool Hostile => Side == Side.Zombie || Side == Side.Killer || Side == Side.Rioter;
}

// Real people, taken over.
internal static class People
{
    /// <summary>
    /// Keyed by the native object pointer, so two wrappers around the same game NPC find the same
    /// Actor.
    /// </summary>
    public static readonly Dictionary<nint, Actor> All = new();
    /// <summary>
    /// Filled by TakeDamagePrefix; cleared by ReviveTouched and Forget.
    /// </summary>
    public static readonly HashSet<nint> Touched = new();
    public static readonly List<Actor> List = new();

    // NPCs that other mods publish through S1API; those are never taken.
    private static readonly HashSet<nint> Custom = new();
    /// <summary>
    /// Starts at -100 so the first RefreshCustom runs at once: unscaledTime minus -100 is at least
    /// 100, over the 30 s limit.
    /// </summary>
    private static float _customAt = -100f;

    /// <summary>
    /// Candidates returns this list itself, so each call overwrites the previous result.
    /// </summary>
    private static readonly List<Il2CppScheduleOne.NPCs.NPC> Scratch = new();

    public static Actor Get(Il2CppScheduleOne.NPCs.NPC n)
    {
        if (n == null) return null;
        try { return All.TryGetValue(n.Pointer, out var a) ? a : null; }
        catch { return null; }
    }

    public static bool IsOurs(Il2CppScheduleOne.NPCs.NPC n) => Get(n) != null;

    /// <summary>
    /// Dormant actors are never counted; with upOnly the down ones are skipped too.
    /// </summary>
    public static int Count(Side s, bool upOnly = true)
    {
        int n = 0;
        foreach (var a in List)
            if (a.Side == s && !a.Dormant && (!upOnly || a.Up)) n++;
        return n;
    }

    private static void RefreshCustom()
    {
        // At most one refresh per 30 s: a call at 40 s after one at 20 s returns early.
        if (Time.unscaledTime - _customAt < 30f) return;
        _customAt = Time.unscaledTime;
        Custom.Clear();
        try
        {
            var baseAsm = typeof(S1API.Entities.NPC).Assembly;
            foreach (var x in S1API.Entities.NPC.All)
            {
                // Wrappers from S1API's own assembly are skipped; only NPC types from other
                // assemblies are marked custom.
                if (x == null || x.GetType().Assembly == baseAsm) continue;
                try
                {
                    var go = x.gameObject;
                    var np = go != null ? go.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                    if (np != null) Custom.Add(np.Pointer);
                }
                catch { }
            }
        }
        catch { }
    }

    // Only plain townspeople: no police, staff, dealers, suppliers or cartel,
    // nobody on a contract or in a vehicle. allowDown lets the dead and
    // knocked-out through.
    public static bool Takeable(Il2CppScheduleOne.NPCs.NPC n, bool allowDown = true)
    {
        if (n == null) return false;
        try
        {
            // Already held counts as not takeable, so Take never registers the same NPC twice.
            if (All.ContainsKey(n.Pointer)) return false;
            if (Custom.Contains(n.Pointer)) return false;           // another mod's NPC
            if (n.TryCast<Il2CppScheduleOne.Police.PoliceOfficer>() != null) return false;
            if (n.TryCast<Il2CppScheduleOne.Employees.Employee>() != null) return false;
            if (n.TryCast<Il2CppScheduleOne.Economy.Dealer>() != null) return false;
            if (n.TryCast<Il2CppScheduleOne.Economy.Supplier>() != null) return false;
            if (n.TryCast<Il2CppScheduleOne.Cartel.CartelGoon>() != null) return false;
            var cu = n.GetComponent<Customer>();
            if (cu == null) return false;           // only the people who live in the town
            if (cu.CurrentContract != null) return false;
            if (n.IsInVehicle) return false;
            if (n.Health == null) return false;
            // The dead and knocked-out pass by default; Take revives them.
            if (!allowDown && (n.Health.IsDead || n.Health.IsKnockedOut)) return false;
            return true;
        }
        catch { return false; }
    }

    // Up to `want` takeable people: those out of sight first, in random order,
    // then the visible ones, farthest first.
    public static List<Il2CppScheduleOne.NPCs.NPC> Candidates(Vector3 near, float minDist, int want)
    {
        RefreshCustom();
        Scratch.Clear();
        var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
        if (reg == null) return Scratch;
        var unseen = new System.Collections.Generic.List<(Il2CppScheduleOne.NPCs.NPC n, float d)>();
        var seen = new System.Collections.Generic.List<(Il2CppScheduleOne.NPCs.NPC n, float d)>();
        for (int i = 0; i < reg.Count; i++)
        {
            var cand = reg[i];
            if (!Takeable(cand)) continue;
            float d;
            try { d = Vector3.Distance(cand.transform.position, near); }
            catch { continue; }
            bool hidden = false;
            // Hidden means in a building, not visible or farther than minDist; if the read throws,
            // the person is treated as seen.
            try { hidden = cand.isInBuilding || !cand.isVisible || d > minDist; }
            catch { }
            // With minDist 45, someone visible 60 m away still goes into the out-of-sight group.
            if (hidden) unseen.Add((cand, d)); else seen.Add((cand, d));
        }
        Shuffle(unseen);
        foreach (var t in unseen)
        {
            if (Scratch.Count >= want) break;
            Scratch.Add(t.n);
        }
        // Descending distance, so the farthest seen person comes first.
        seen.Sort((a, b) => b.d.CompareTo(a.d));
        foreach (var t in seen)
        {
            if (Scratch.Count >= want) break;
            Scratch.Add(t.n);
        }
        return Scratch;
    }

    private static readonly System.Random Rng = new();
    private static void Shuffle<T>(System.Collections.Generic.List<T> l)
    {
        // Fisher-Yates shuffle: each slot from the end swaps with a random index at or below it.
        for (int i = l.Count - 1; i > 0; i--) { int j = Rng.Next(i + 1); (l[i], l[j]) = (l[j], l[i]); }
    }

    // Townspeople with a customer record, other mods' NPCs left out.
    public static int TownCount
    {
        get
        {
            RefreshCustom();
            int n = 0;
            try
            {
                var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
                // Counts every customer in the registry, held and down ones included.
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    var c = reg[i];
                    if (c == null || Custom.Contains(c.Pointer)) continue;
                    if (c.GetComponent<Il2CppScheduleOne.Economy.Customer>() != null) n++;
                }
            }
            catch { }
            return n;
        }
    }

    public static Actor Take(Il2CppScheduleOne.NPCs.NPC n, Side side, Kind kind, Vector3 at)
    {
        if (!Takeable(n)) return null;

        var a = new Actor { Npc = n, Side = side, Kind = kind, Spawned = Time.unscaledTime,
                            LastMoved = Time.unscaledTime };
        // Both fall back together when either read throws.
        try { a.Id = n.ID; a.Name = n.FirstName; } catch { a.Id = "?"; a.Name = "someone"; }
        try
        {
            var app = n.Avatar != null ? n.Avatar.Appearance : null;
            if (app != null) { a.Skin = app._appliedSkinColor; a.SkinSaved = true; }
        }
        catch { }
        try { a.OrigMax = n.Health.MaxHealth; } catch { a.OrigMax = 100f; }
        // Registered before the calls below, which each swallow their own failure, so the actor
        // stays held even if those steps fail.
        All[n.Pointer] = a;
        List.Add(a);

        // The schedule stays off while held; Release turns it back on.
        try { Schedule(n, false); } catch { }
        try { if (n.isInBuilding && n.CurrentBuilding != null) n.ExitBuilding(n.CurrentBuilding); } catch { }
        try { if (n.Health.IsDead || n.Health.IsKnockedOut) n.Health.Revive(); } catch { }
        try { n.SetVisible(true, true); } catch { }

        Place(a, at);
        Looks.Apply(a);
        return a;
    }

    // Onto the nav mesh near the given point.
    public static bool Ground(Vector3 p, float radius, out Vector3 at)
    {
        at = p;
        try
        {
            // SamplePosition finds the nearest nav-mesh point within radius; on failure at stays
            // at p and false is returned.
            if (NavMesh.SamplePosition(p, out var hit, radius, NavMesh.AllAreas)) { at = hit.position; return true; }
        }
        catch { }
        return false;
    }

    public static void Place(Actor a, Vector3 at)
    {
        if (a?.Npc == null) return;
        try
        {
            // Searches 8 m; with no nav mesh that close, the NPC is warped to the raw point.
            if (Ground(at, 8f, out var onto)) at = onto;
            a.Npc.Movement.Warp(at);
            a.LastPos = at;
            a.LastMoved = Time.unscaledTime;
        }
        catch { }
    }

    private static void Schedule(Il2CppScheduleOne.NPCs.NPC n, bool on)
    {
        var sm = n.GetComponentInChildren<NPCScheduleManager>(true);
        if (sm == null) return;
        if (on) sm.EnableSchedule(); else sm.DisableSchedule();
    }

    // ---- what a person does, one person at a time ----

    public static void Turn(Actor a, Side side, Kind kind)
    {
        if (a == null) return;
        // Looks are removed under the old side and applied again under the new one.
        Looks.Remove(a);
        StandDown(a);
        a.Side = side; a.Kind = kind;
        a.Target = null; a.HasGoal = false;
        a.Fort = null;
        a.Dormant = false;            // back in play, no longer put away
        try { if (a.Npc.Health.IsDead || a.Npc.Health.IsKnockedOut) a.Npc.Health.Revive(); } catch { }
        Looks.Apply(a);
    }

    public static void Attack(Actor a, GameObject target, string weapon)
    {
        if (a == null || target == null) return;
        var cb = a.Combat;
        if (cb == null) return;
        try
        {
            var net = target.GetComponent<NetworkObject>();
            // A target without a NetworkObject leaves the actor's combat and Target unchanged.
            if (net == null) return;
            // Raises the give-up count to at least 1000 and keeps any higher value; zombies chase
            // out to 45 m and search 20 s, others 35 m and 8 s.
            if (cb.GiveUpAfterSuccessfulHits < 1000) cb.GiveUpAfterSuccessfulHits = 1000;
            cb.GiveUpRange = a.Side == Side.Zombie ? 45f : 35f;
            cb.DefaultSearchTime = a.Side == Side.Zombie ? 20f : 8f;
            // A null or empty weapon keeps whatever the combat behaviour already holds.
            if (!string.IsNullOrEmpty(weapon)) cb.SetWeapon(weapon);
            cb.SetTargetAndEnable_Server(net);
            a.Target = target;
            a.TargetSince = Time.unscaledTime;
        }
        catch { }
    }

    public static bool Fighting(Actor a)
    {
        try { var cb = a?.Combat; return cb != null && cb.Active; } catch { return false; }
    }

    public static void StandDown(Actor a)
    {
        try
        {
            var cb = a?.Combat;
            if (cb != null && (cb.Active || cb.Enabled)) cb.Disable();
        }
        catch { }
        if (a != null) a.Target = null;
    }

    public static void Walk(Actor a, Vector3 to)
    {
        try { a.Npc.Movement.SetDestination(to); a.Goal = to; a.HasGoal = true; }
        catch { }
    }

    public static void Say(Actor a, string line, float secs = 4f)
    {
        if (a == null || string.IsNullOrEmpty(line) || Time.unscaledTime < a.NextSay) return;
        // With the default 4 s, the line shows for 4 s and the next is accepted 8 s after this
        // one.
        a.NextSay = Time.unscaledTime + secs + 4f;
        try { a.Npc.ShowWorldSpaceDialogue(line, secs); } catch { }
    }

    // ---- giving a person back, and never holding one that is gone ----

    public static void Release(Actor a)
    {
        if (a == null) return;
        var n = a.Npc;
        StopLoop(a);
        Looks.Remove(a);
        if (n != null)
        {
            StandDown(a);
            // Each step is wrapped on its own, so one failure does not stop the rest of the
            // hand-back.
            try { a.Npc.Behaviour.CombatBehaviour.ClearWeapon(); } catch { }
            try { n.SetEquippable_Return(string.Empty); } catch { }
            try { n.Movement.SpeedController.SetSpeedMultiplier(1f); } catch { }
            // The max is restored before the revive and RestoreHealth, so health refills to the
            // original maximum.
            try { if (a.OrigMax > 1f) n.Health.MaxHealth = a.OrigMax; } catch { }
            try { if (n.Health.IsDead || n.Health.IsKnockedOut) n.Health.Revive(); } catch { }
            try { n.Health.RestoreHealth(); } catch { }
            try { n.SetVisible(true, true); } catch { }
            try { Schedule(n, true); } catch { }
            // Schedule state is enforced right away after the schedule is re-enabled.
            try { var sm = n.GetComponentInChildren<NPCScheduleManager>(true); if (sm != null) sm.EnforceState(true); } catch { }
        }
        try { if (n != null) All.Remove(n.Pointer); } catch { }
        List.Remove(a);
    }

    public static void ReleaseAll()
    {
        // Iterates a copy because Release removes from List.
        foreach (var a in new List<Actor>(List))
        {
            try { Release(a); }
            catch (Exception e) { EotwCore.Warn("Giving back " + a?.Name + ": " + e.Message); }
        }
        // Clearing afterwards also drops actors whose Release threw.
        All.Clear();
        List.Clear();
    }

    // Heal everyone this mod touched; returns how many were brought back up.
    public static int ReviveTouched()
    {
        int healed = 0;
        try
        {
            var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
            for (int i = 0; reg != null && i < reg.Count; i++)
            {
                var n = reg[i];
                if (n == null || !Touched.Contains(n.Pointer)) continue;
                try
                {
                    // Only revivals are counted; RestoreHealth runs for every touched NPC.
                    if (n.Health.IsDead || n.Health.IsKnockedOut) { n.Health.Revive(); healed++; }
                    n.Health.RestoreHealth();
                }
                catch { }
            }
        }
        catch { }
        // Cleared even when the loop above failed partway.
        Touched.Clear();
        return healed;
    }

    // Drops every record and destroys the gear handed out.
    public static void Forget()
    {
        // Unlike ReleaseAll, the NPCs are not given back: gear is destroyed and records dropped.
        foreach (var a in List)
        {
            try { foreach (var g in a.Gear) if (g != null) UnityEngine.Object.Destroy(g); } catch { }
        }
        All.Clear();
        List.Clear();
        Touched.Clear();
        Custom.Clear();
        _customAt = -100f;          // the next visit looks again
    }

    // Notices who went down, and puts away those down long enough:
    // after 45 s when the player is more than 35 m off, after 120 s regardless.
    public static void Tidy()
    {
        var me = Gfx.PlayerPos();
        var now = Time.unscaledTime;
        foreach (var a in List)
        {
            if (a.Dormant) continue;
            if (a.Up) { a.DownSince = 0f; continue; }
            // DownSince of 0 means up; the first tick found down stamps the time and calls OnDown
            // once.
            if (a.DownSince <= 0f) { a.DownSince = now; OnDown(a); continue; }
            float d = Vector3.Distance(a.Pos, me);
            // Down at t=100 with the player 50 m away: put away after t=145; with the player 10 m
            // away: after t=220.
            if (now - a.DownSince > 45f && (d > 35f || now - a.DownSince > 120f)) PutAway(a);
        }
    }

    private static void OnDown(Actor a)
    {
        StopLoop(a);
        // Adds one to ZombiesDown for each zombie that falls, once per fall.
        if (a.Side == Side.Zombie) State.S.ZombiesDown++;
        World.OnActorDown(a);
    }

    /// <summary>Stops and destroys the actor's looping sound (a zombie's groan), if any.</summary>
    public static void StopLoop(Actor a)
    {
        try { if (a.Loop != null) { UnityEngine.Object.Destroy(a.Loop.gameObject); a.Loop = null; } } catch { }
    }

    public static void PutAway(Actor a)
    {
        if (a == null) return;
        // A put-away actor stays in All and List so Spawn can reuse it; Count and Live skip it.
        a.Dormant = true;
        a.Target = null;
        a.HasGoal = false;
        StandDown(a);
        StopLoop(a);
        Looks.Remove(a);
        try { a.Npc.SetVisible(false, true); } catch { }
        a.Hidden = true;
    }

    // Give an Actor a NEW job: bring them back into play.
    // Returns false when the NPC has already been destroyed (caller falls back to Spawn).
    public static bool Reuse(Actor a, Side side, Kind kind, Vector3 at)
    {
        if (a?.Npc == null) return false;
        a.Dormant = false;
        a.Hidden = false;
        a.DownSince = 0f;
        // Cleared so AttackedPrefix's first-attack reaction can fire again for the new role.
        a.AttackedByPlayer = false;
        a.Side = side;
        a.Kind = kind;
        a.Target = null;
        a.HasGoal = false;
        a.Fort = null;
        a.Spawned = Time.unscaledTime;
        try { if (a.Npc.Health.IsDead || a.Npc.Health.IsKnockedOut) a.Npc.Health.Revive(); } catch { }
        try { a.Npc.Health.RestoreHealth(); } catch { }
        try { a.Npc.SetVisible(true, true); } catch { }
        Place(a, at);
        Looks.Apply(a);
        return true;
    }

    // A put-away person is reused first; otherwise a new one is taken from the town.
    public static Actor Spawn(Side side, Kind kind, Vector3 at, Vector3 player)
    {
        // The first Dormant actor that Reuse accepts is returned; one with a null Npc is skipped.
        foreach (var existing in List)
            if (existing.Dormant && Reuse(existing, side, kind, at)) return existing;

        // Asks for one person near the player, out of sight or over 45 m away first; null when
        // nobody qualifies or Take refuses.
        var list = Candidates(player, 45f, 1);
        return list.Count > 0 ? Take(list[0], side, kind, at) : null;
    }

    public static int Live(Side s)
    {
        // Unlike Count's default, down actors still count as long as they are not Dormant.
        int n = 0; foreach (var a in List) if (a.Side == s && !a.Dormant) n++; return n;
    }
}
