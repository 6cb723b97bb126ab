/*
 * Runs small survivor forts that appear around the player in the later stages of the arc, the
 * followers recruited from them, and a walk-up action prompt. Survivors.Update gates its work by
 * unscaled time: every 10 seconds it closes far forts and may open one, and every 0.6 seconds it
 * drives each fort's guards and then the allies. Open picks a house, Build places props and
 * registers the crate with Usables under the fort's root object, and Man spawns the guards. Raids,
 * recruits and dawn help are written to State.S, so a raided house stays looted when it is
 * reopened. Usables.Update picks the nearest prompt in front of the camera and runs its action
 * when the use key is pressed.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;

namespace EndOfTheWorld;

/// <summary>Small groups holing up in ordinary houses. They hold off the street, trade supplies, and turn on you if you raid them.</summary>
internal static class Survivors
{
    /// <summary>
    /// Open adds to this list and Close removes from it, so Update walks it backward while closing.
    /// </summary>
    public static readonly List<Fort> Forts = new();

    public static void Reset()
    {
        Forts.Clear();
        // Zeroed timers make the next Update do both the spawn check and the think pass at once.
        _nextCheck = _nextThink = 0f;
    }


    public static void Clear()
    {
        // Each destroy is wrapped separately, so one failing root doesn't stop the others before
        // the list is emptied.
        foreach (var f in Forts)
        {
            try
            {
                if (f.Root != null) Object.Destroy(f.Root);
            }
            catch { }
        }
        Forts.Clear();
    }

    public static int Alive
    {
        get
        {
            // Counts guards that are up, not dormant and still on the survivor side, so recruited
            // or turned people drop out.
            int n = 0;
            foreach (var f in Forts)
                foreach (var p in f.People)
                    if (p.Up && !p.Dormant && p.Side == Side.Survivor) n++;
            return n;
        }
    }

    private static float _nextCheck;
    private static float _nextThink;

    public static void Update()
    {
        float now = Time.unscaledTime;
        var pl = Player.Local;
        if (pl == null) return;
        Vector3 me = pl.transform.position;
        var stage = Arc.Now;
        // Forts only spawn in these three stages.
        bool peaked = stage == Stage.Riots || stage == Stage.Infection || stage == Stage.Final;

        if (now >= _nextCheck)
        {
            _nextCheck = now + 10f;
            // Close forts far away.
            for (int i = Forts.Count - 1; i >= 0; i--)
            {
                var f = Forts[i];
                if (Vector3.Distance(f.Door, me) > 170f) Close(f);
            }
            // Open new ones near the player.
            int want = peaked ? (stage == Stage.Riots ? 2 : 3) : 0;
            // Headroom left under the shared population cap. At least 2 is required because Man
            // spawns two or three guards. At most one fort opens per 10-second check.
            int room = EotwCore.MaxPeople - People.Live(Side.Rioter) - People.Live(Side.Killer) - People.Live(Side.Survivor);
            if (Forts.Count < want && room >= 2) Open(me);
        }

        if (now < _nextThink) return;
        _nextThink = now + 0.6f;
        foreach (var f in Forts)
        {
            // Each fort is isolated, so an exception in one still lets the rest and Allies run.
            try { Watch(f, now, me); }
            catch (System.Exception ex) { EotwCore.ErrorOnce("fort", ex); }
        }
        Allies.Update(now, me);
    }

    private static void Open(Vector3 me)
    {
        var places = Places.Around(me, 35f, 140f, false);
        if (places.Count == 0) return;
        // Up to 10 random draws, which may repeat. If every draw is rejected, no fort opens until
        // the next check.
        for (int tries = 0; tries < 10; tries++)
        {
            var b = places[UnityEngine.Random.Range(0, places.Count)];
            // The key is the place name plus the rounded door x and z. For example, "Diner" with
            // its door at (120.4, y, -44.6) gives "Diner@120,-45". This is what RaidedForts
            // remembers.
            string key = b.Name + "@" + Mathf.RoundToInt(b.Door.x) + "," + Mathf.RoundToInt(b.Door.z);
            bool taken = false;
            // A candidate is rejected if it has the same key or its door is within 30 units of any
            // existing fort.
            foreach (var g in Forts) if (g.Key == key || Vector3.Distance(g.Door, b.Door) < 30f) taken = true;
            if (taken || Places.OnOwned(b.Door, 25f)) continue;
            var f = new Fort { Key = key, Name = Gangs.Pretty(b.Name), Door = b.Door, Out = b.Out };
            // A raided house gets its props but no guards.
            f.Looted = State.S.RaidedForts.Contains(key);
            Build(f);
            if (!f.Looted) Man(f, me);
            Forts.Add(f);
            EotwCore.Msg($"Survivors: a fort at {f.Name} ({f.People.Count} inside).");
            return;
        }
    }

    private static void Build(Fort f)
    {
        f.Root = new GameObject("EOTW_Fort");
        // The root faces f.Out, so local +z in Build and Man points out from the door.
        var rot = Quaternion.LookRotation(f.Out, Vector3.up);
        f.Root.transform.SetPositionAndRotation(f.Door, rot);
        var root = f.Root.transform;

        // Ring of sandbags with two openings.
        for (int i = -3; i <= 3; i++)
        {
            // Indices -3..3 without 0 give six bags 17° apart, from ±17° to ±51°, on a 4.2-unit
            // arc. If a piece can't be made, placement stops early.
            if (i == 0) continue;
            var sb = FybLink.Piece("Sandbags", root);
            if (sb == null) break;
            float a = i * 17f;
            var dir = Quaternion.Euler(0, a, 0) * new Vector3(0, 0, 4.2f);
            sb.transform.localPosition = Ground(root, dir);
            sb.transform.localRotation = Quaternion.Euler(0, a, 0);
        }
        // Razor wire out front.
        for (int side = -1; side <= 1; side += 2)
        {
            // Two coils, 3.5 units to the left and right and 7.5 out, each angled 15° toward its
            // own side.
            var rz = FybLink.Piece("RazorWire", root);
            if (rz == null) break;
            var dir = new Vector3(side * 3.5f, 0, 7.5f);
            rz.transform.localPosition = Ground(root, dir);
            rz.transform.localRotation = Quaternion.Euler(0, side * 15f, 0);
        }
        var boards = FybLink.Piece("WoodFence", root);
        if (boards != null)
        {
            boards.transform.localPosition = Ground(root, new Vector3(-5.5f, 0, 3f));
            boards.transform.localRotation = Quaternion.Euler(0, 90f, 0);
        }

        // Supplies and a sign.
        var crate = Gfx.Model("eotw_crate", root, true) ?? Fallback.Crate(root);
        crate.transform.localPosition = Ground(root, new Vector3(1.6f, 0, 1.6f));
        crate.transform.localRotation = Quaternion.Euler(0, -20f, 0);
        // Stored in world space because Usables compares it with the player's world position.
        f.Crate = crate.transform.position;

        var sign = Gfx.Model("eotw_sign_survivors", root, true);
        if (sign != null)
        {
            sign.transform.localPosition = Ground(root, new Vector3(-1.8f, 0, 4.9f));
            sign.transform.localRotation = Quaternion.Euler(0, 180f, 0);
        }

        // The same offset as a root-local (2.4, 0, 3.2), but given in world space and not snapped
        // to the ground.
        Fires.Barrel(f.Door + rot * new Vector3(2.4f, 0, 3.2f), root);

        // Registered under f.Root so Close can remove it. Returning null once looted hides the
        // prompt, and a hostile fort shows the search text instead of trade.
        Usables.Add(f.Crate, 2.2f, () =>
        {
            if (f.Looted) return null;
            return f.Hostile ? "Search their supplies" : "Trade with the survivors";
        }, () => EndScreen.OpenTrade(f), f.Root);
    }

    private static Vector3 Ground(Transform root, Vector3 local)
    {
        var w = root.TransformPoint(local);
        try
        {
            // The ray starts 3 above and reaches 8 down, so ground from 3 above to 5 below is
            // found. Otherwise the point keeps its height. The default layers leave out Unity's
            // Ignore Raycast layer.
            if (UnityEngine.Physics.Raycast(w + Vector3.up * 3f, Vector3.down, out var hit, 8f, UnityEngine.Physics.DefaultRaycastLayers,
                    UnityEngine.QueryTriggerInteraction.Ignore))
                w = hit.point;
        }
        catch { }
        // Converted back to root space because callers assign it to localPosition.
        return root.InverseTransformPoint(w);
    }

    private static void Man(Fort f, Vector3 me)
    {
        // The upper bound is exclusive for integers, so this gives 2 or 3.
        int count = UnityEngine.Random.Range(2, 4);
        var rot = Quaternion.LookRotation(f.Out, Vector3.up);
        for (int i = 0; i < count; i++)
        {
            // Guards are spread 2.2 apart and 2.6 out. With 3 the sideways offsets are -2.2, 0 and
            // 2.2; with 2 they are -1.1 and 1.1.
            var pos = f.Door + rot * new Vector3((i - (count - 1) * 0.5f) * 2.2f, 0, 2.6f);
            var a = People.Spawn(Side.Survivor, Kind.Normal, pos, me);
            // A refused spawn stops manning, and the fort keeps whoever already spawned.
            if (a == null) break;
            a.Fort = f;
            a.Home = pos;
            // The first guard always carries the shotgun, and the others get an even chance of
            // pistol or revolver.
            a.Weapon = i == 0 ? Shotgun : (UnityEngine.Random.value < 0.5f ? Pistol : Revolver);
            try { a.Combat?.SetWeapon(a.Weapon); } catch { }
            try { a.Npc.Movement.FacePoint(pos + f.Out * 10f, 0.5f); } catch { }
            Loot.Stash(a, false);
            f.People.Add(a);
        }
    }

    private const string Shotgun = "Avatar/Equippables/PumpShotgun";
    private const string Pistol = "Avatar/Equippables/M1911";
    private const string Revolver = "Avatar/Equippables/Revolver";

    private static void Close(Fort f)
    {
        // Only actors still on the survivor side are put away; anyone whose side has changed stays
        // in the world.
        foreach (var a in f.People) if (a.Side == Side.Survivor) People.PutAway(a);
        f.People.Clear();
        Usables.RemoveOwner(f.Root);
        try { if (f.Root != null) Object.Destroy(f.Root); } catch { }
        Forts.Remove(f);
    }

    private static void Watch(Fort f, float now, Vector3 me)
    {
        int alive = 0;
        foreach (var a in f.People)
        {
            if (a.Side != Side.Survivor || a.Dormant || !a.Up) continue;
            alive++;
            // f.Hostile is passed through, and Raided sets it.
            var enemy = Nearby.Enemy(a, 26f, f.Hostile);
            if (enemy != null)
            {
                // An attack is reissued only for a new target or an idle fighter, and at most
                // every 1.5 seconds.
                if (a.Target != enemy || !People.Fighting(a))
                    if (now >= a.NextOrder)
                    {
                        a.NextOrder = now + 1.5f;
                        People.Attack(a, enemy, a.Weapon);
                        People.Say(a, Lines.Pick(Lines.Survivor), 4f);
                    }
            }
            else
            {
                if (a.Target != null) People.StandDown(a);
                // 6.25 is 2.5 squared, so a guard more than 2.5 units from its post walks back, at
                // most every 3 seconds.
                if ((a.Pos - a.Home).sqrMagnitude > 6.25f && now >= a.NextThink)
                {
                    a.NextThink = now + 3f;
                    People.Walk(a, a.Home);
                }
                // A 6% chance per 0.6-second tick while the player is within 7 units of a friendly
                // fort.
                if (!f.Hostile && Vector3.Distance(a.Pos, me) < 7f && UnityEngine.Random.value < 0.06f)
                    People.Say(a, Lines.Pick(Lines.SurvivorCalm), 4f);
            }
        }

        // They lose the house when everyone's down.
        if (f.People.Count > 0 && alive == 0 && !f.Fallen)
        {
            f.Fallen = true;
            f.FellAt = now;
            bool rioterNear = false;
            foreach (var a in People.List)
                if (a.Side == Side.Rioter && a.Up && !a.Dormant && Vector3.Distance(a.Pos, f.Door) < 25f)
                    rioterNear = true;
            // A night fall with a live rioter within 25 units of the door infects the whole
            // garrison. Otherwise a hostile fort becomes lootable again, and a friendly fort
            // falling by day does nothing more.
            if (rioterNear && Arc.IsNight)
            {
                Radio.Say("We've lost the house at " + f.Name + ". They're inside. God help them.");
                HoldTheFort.FortifyApi.Notify("A fort has fallen", "The survivors at " + f.Name + " were overrun.");
                foreach (var a in f.People) World.Infect(a);
            }
            else if (f.Hostile)
            {
                f.Looted = false;
                HoldTheFort.FortifyApi.Notify("Fort taken", "The survivors at " + f.Name + " are down. Their supplies are yours.");
            }
        }
    }

    /// <summary>Called when the player hits one of their people.</summary>
    public static void Raided(Actor a)
    {
        var f = a?.Fort;
        // A fort can be raided only once; after it turns hostile, further hits change nothing
        // here.
        if (f == null || f.Hostile) return;
        f.Hostile = true;
        f.AttackedAt = Time.unscaledTime;
        foreach (var p in f.People) { p.AttackedByPlayer = true; People.Say(p, "Traitor! Light him up!", 4f); }
        // Remember it even if they scatter later.
        if (!State.S.RaidedForts.Contains(f.Key)) State.S.RaidedForts.Add(f.Key);
    }

    /// <summary>At dawn, standing forts near the player that made it through the night count as helped.</summary>
    public static void OnDawn()
    {
        var me = Gfx.PlayerPos();
        foreach (var f in Forts)
            if (!f.Fallen && !f.Hostile && Vector3.Distance(f.Door, me) < 60f && !f.Helped)
            {
                f.Helped = true;
                State.S.Helped++;
                HoldTheFort.FortifyApi.Notify("Survivors", "The people at " + f.Name + " made it through the night. They'll give you a better deal.");
            }
    }

    public static Fort Nearest(Vector3 p, float r)
    {
        Fort best = null;
        float bd = r;
        foreach (var f in Forts)
        {
            float d = Vector3.Distance(f.Door, p);
            // The comparison is strict and starts at r, so this returns null when no door is
            // closer than r.
            if (d < bd) { bd = d; best = f; }
        }
        return best;
    }

    /// <summary>One of their people volunteers to follow the player.</summary>
    public static bool Recruit(Fort f)
    {
        // At most two followers; Count prunes lost allies before the check.
        if (Allies.Count >= 2) return false;
        foreach (var a in f.People)
        {
            if (a.Side != Side.Survivor || !a.Up || a.Dormant) continue;
            // Returning right after the removal means the loop never continues over the changed
            // list.
            f.People.Remove(a);
            People.Turn(a, Side.Ally, Kind.Normal);
            // A survivor with no weapon set gets a pistol.
            a.Weapon ??= Pistol;
            try { a.Combat?.SetWeapon(a.Weapon); } catch { }
            Allies.Add(a);
            People.Say(a, "Lead the way.", 4f);
            return true;
        }
        return false;
    }
}

internal static class Allies
{
    private static readonly List<Actor> List = new();

    public static int Count
    {
        get
        {
            // Reading Count drops entries that are destroyed, turned to another side, or dormant.
            List.RemoveAll(a => a == null || a.Side != Side.Ally || a.Dormant);
            return List.Count;
        }
    }

    public static void Add(Actor a)
    {
        if (!List.Contains(a)) List.Add(a);
        // Recruit ids stay in the save even after the actor is pruned from the live list.
        if (!State.S.Recruits.Contains(a.Id)) State.S.Recruits.Add(a.Id);
    }

    public static void Reset() { List.Clear(); }

    public static void Update(float now, Vector3 me)
    {
        foreach (var a in List)
        {
            // Every entry is still visited, but only active allies get orders.
            if (a.Dormant || !a.Up || a.Side != Side.Ally) continue;
            try
            {
                var enemy = Nearby.Enemy(a, 24f, false);
                if (enemy != null)
                {
                    if (a.Target != enemy || !People.Fighting(a))
                        if (now >= a.NextOrder) { a.NextOrder = now + 1.5f; People.Attack(a, enemy, a.Weapon); }
                    continue;
                }
                if (a.Target != null) People.StandDown(a);
                float d = Vector3.Distance(a.Pos, me);
                // An ally more than 40 units away is placed 4 units behind the camera's flattened
                // forward direction, with no walk.
                if (d > 40f) { People.Place(a, me - Vec.Flat(Gfx.Cam().forward).normalized * 4f); continue; }
                // Between 4.5 and 40 units, an ally walks to a point within 2 units of the player,
                // at most every 1.2 seconds.
                if (d > 4.5f && now >= a.NextThink)
                {
                    a.NextThink = now + 1.2f;
                    People.Walk(a, me + new Vector3(UnityEngine.Random.Range(-2f, 2f), 0, UnityEngine.Random.Range(-2f, 2f)));
                }
                // A 1% chance per call while the ally is within 3 units.
                if (d < 3f && UnityEngine.Random.value < 0.01f) People.Say(a, Lines.Pick(Lines.Ally), 4f);
            }
            catch { }
        }
    }
}

/// <summary>Things you can do by walking up and pressing the action key. One prompt at a time, nearest wins.</summary>
internal static class Usables
{
    private sealed class Use
    {
        public Vector3 At;
        public float Radius;
        public System.Func<string> Hint;
        public System.Action Act;
        public GameObject Owner;
        /// <summary>
        /// This tells "no owner" apart from an owner Unity has since destroyed, which compares
        /// equal to null.
        /// </summary>
        public bool HasOwner;
    }

    private static readonly List<Use> All = new();
    private static Use _current;

    public static string CurrentHint { get; private set; }

    public static void Add(Vector3 at, float radius, System.Func<string> hint, System.Action act, GameObject owner = null)
    {
        All.Add(new Use { At = at, Radius = radius, Hint = hint, Act = act, Owner = owner, HasOwner = owner != null });
    }

    public static void RemoveOwner(GameObject owner)
    {
        if (owner == null) return;
        // This also removes any entry whose owner was already destroyed.
        All.RemoveAll(u => u.HasOwner && (u.Owner == null || u.Owner == owner));
    }

    public static void Clear() { All.Clear(); _current = null; CurrentHint = null; }

    public static void Update()
    {
        // The prompt is rebuilt every call, so it disappears as soon as nothing qualifies.
        CurrentHint = null;
        _current = null;
        if (EndScreen.Open) return;
        var cam = Gfx.Cam();
        if (cam == null) return;
        var me = Gfx.PlayerPos();
        float best = float.MaxValue;
        // Walked backward so RemoveAt doesn't skip the next entry.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            var u = All[i];
            if (u.HasOwner && u.Owner == null) { All.RemoveAt(i); continue; }
            var d = u.At - me;
            // The target must be within 2.5 units vertically; range is then measured on the flat.
            if (Mathf.Abs(d.y) > 2.5f) continue;
            d.y = 0;
            float flat = d.magnitude;
            if (flat > u.Radius) continue;
            // Needs to be roughly where you're looking, or close enough that it doesn't matter.
            var fwd = cam.forward; fwd.y = 0;
            // Beyond 0.8 units, the target must lie within about 69° of the flat camera direction,
            // since 0.35 is that angle's cosine.
            if (flat > 0.8f && Vector3.Dot(fwd.normalized, d / flat) < 0.35f) continue;
            if (flat < best) { best = flat; _current = u; }
        }
        if (_current == null) return;
        string h = null;
        try { h = _current.Hint?.Invoke(); } catch { }
        // The nearest candidate wins before its hint is read. If its hint is empty, no prompt
        // shows this call, even when a farther one would have one.
        if (string.IsNullOrEmpty(h)) { _current = null; return; }
        CurrentHint = "[" + HoldTheFort.FortifyApi.UseKey + "] " + h;
        // The action runs on the key-down of the use key while the prompt is showing.
        if (HoldTheFort.FortifyApi.KeyDown(HoldTheFort.FortifyApi.UseKey))
        {
            try { _current.Act?.Invoke(); } catch (System.Exception ex) { EotwCore.ErrorOnce("use", ex); }
        }
    }
}
