/*
 * Places up to six searchable loot piles at building doors near the player, hands out weighted
 * random items when one is searched, and fills armed actors' inventories. Update runs at most
 * every 15 seconds: it clears piles when the day changes, drops piles beyond 200 m and tops the
 * list back up from Places candidates, registering each new pile with Usables. Search marks the
 * pile, records its key in State.S.LootTaken so later placement skips that door, draws items
 * through Weighted and Give, and may add cash. Give and Put wrap the item registry so that a
 * failed lookup costs only that one item.
 */
using MelonLoader;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;

namespace EndOfTheWorld
{
    // Wrecked houses and shops near the player that can be searched once for a few items. A searched
    // place stays searched for that day.
    internal static class Loot
    {
        /// <summary>
        /// Key ties a pile to a day and a door; once Taken is set, the prompt delegate returns
        /// null.
        /// </summary>
        private sealed class Pile { public string Key; public Vector3 At; public GameObject Go; public bool Shop, Taken; }
        private static readonly List<Pile> Piles = new List<Pile>();
        private static float _next;
        private static int _day = -1;

        /// <summary>
        /// Reset also zeroes the timer so the next Update runs at once.
        /// </summary>
        public static void Reset() { Clear(); _day = -1; _next = 0f; }
        public static void Clear()
        {
            // Each pile's usable is unregistered before its object is destroyed; a failure skips
            // only that pile.
            foreach (var p in Piles) try { if (p.Go != null) { Usables.RemoveOwner(p.Go); Object.Destroy(p.Go); } } catch { }
            Piles.Clear();
        }

        /// <summary>
        /// Counts untaken piles only; searched piles stay listed until they fall out of range or
        /// the day changes.
        /// </summary>
        public static int Left { get { int n = 0; foreach (var p in Piles) if (!p.Taken) n++; return n; } }

        /// <summary>
        /// Weights are relative: shop weights sum to 8.2, so energydrink at 1.4 comes up in about
        /// 17% of draws.
        /// </summary>
        private static readonly (string id, int min, int max, float weight)[] ShopTable =
        {
            ("m1911mag", 1, 1, 0.8f), ("revolvercylinder", 1, 1, 0.5f), ("shotgunshell", 2, 4, 0.5f),
            ("paracetamol", 1, 3, 1.2f), ("energydrink", 1, 3, 1.4f), ("cuke", 1, 3, 1.2f),
            ("donut", 1, 2, 0.8f), ("banana", 1, 3, 0.8f), ("battery", 1, 2, 0.6f), ("gasoline", 1, 1, 0.4f),
        };
        /// <summary>
        /// House weights sum to 5.45, so paracetamol at 1.2 comes up in about 22% of draws.
        /// </summary>
        private static readonly (string id, int min, int max, float weight)[] HouseTable =
        {
            ("paracetamol", 1, 2, 1.2f), ("flumedicine", 1, 1, 0.6f), ("cuke", 1, 2, 1f), ("banana", 1, 2, 1f),
            ("chili", 1, 1, 0.5f), ("m1911mag", 1, 1, 0.35f), ("energydrink", 1, 2, 0.8f),
        };

        public static void Update()
        {
            var stage = Arc.Now;
            // Runs only from the Touched stage onward, going by the Stage enum's order, and never
            // in After.
            if (stage < Stage.Touched || stage == Stage.After) return;
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps the 15 s cadence when the game's time scale changes.
            _next = Time.unscaledTime + 15f;

            // A new day wipes every pile, searched or not; keys carry the day, so old ones would
            // not match anyway.
            if (_day != Arc.Day) { _day = Arc.Day; Clear(); }

            Vector3 me = Gfx.PlayerPos();
            // Piles more than 200 m away are removed and their objects and usables released, which
            // frees slots for nearer places.
            Piles.RemoveAll(p =>
            {
                bool drop = Vector3.Distance(p.At, me) > 200f;
                if (drop && p.Go != null) { Usables.RemoveOwner(p.Go); Object.Destroy(p.Go); }
                return drop;
            });

            int have = 0; foreach (var p in Piles) if (!p.Taken) have++;
            // At most 12 attempts to reach 6 untaken piles; rejected candidates use up attempts
            // too.
            for (int tries = 0; have < 6 && tries++ < 12;)
            {
                var cand = Places.Around(me, 25f, 150f);
                if (cand.Count == 0) break;
                var b = cand[Random.Range(0, cand.Count)];
                // The door is rounded to whole metres: day 3 with a door at (104.6, 0, -20.2)
                // gives "3:105,-20".
                string key = Arc.Day + ":" + Mathf.RoundToInt(b.Door.x) + "," + Mathf.RoundToInt(b.Door.z);
                // Gone for good the moment it is searched, and stays gone: re-placing a searched house
                // would hand out the same shelves twice.
                if (State.S.LootTaken.Contains(key)) continue;
                bool near = false;
                // Also skips any door within 12 m of an existing pile, which keeps piles spread
                // out.
                foreach (var p in Piles) if (p.Key == key || Vector3.Distance(p.At, b.Door) < 12f) { near = true; break; }
                if (near) continue;
                if (Places.OnOwned(b.Door)) continue;

                // 1.6 m out from the door and 1.2 m to the right of someone standing in it facing
                // out.
                Vector3 at = b.Door + b.Out * 1.6f + Vector3.Cross(Vector3.up, b.Out) * 1.2f;
                var go = Props.LootPile(at, Quaternion.LookRotation(b.Out).eulerAngles.y + 90f);
                var pile = new Pile { Key = key, At = at, Go = go, Shop = b.Shop };
                Piles.Add(pile);
                // The pile object is passed as owner, so RemoveOwner in Search, Clear or the range
                // sweep takes this usable away.
                Usables.Add(at, 2.2f, () => pile.Taken ? null : (pile.Shop ? "Search the wrecked shop" : "Search the wrecked house"), () => Search(pile), go);
                have++;
            }
        }

        private static void Search(Pile p)
        {
            if (p.Taken) return;
            // Set before anything is given, so any later call returns at the check above.
            p.Taken = true;
            if (!State.S.LootTaken.Contains(p.Key)) State.S.LootTaken.Add(p.Key);
            // Past 300 keys the oldest 100 are dropped, so long-searched doors can be placed
            // again.
            if (State.S.LootTaken.Count > 300) State.S.LootTaken.RemoveRange(0, 100);

            var got = new List<string>();
            var table = p.Shop ? ShopTable : HouseTable;
            // The top bound is excluded: shops draw 1 to 3 items, houses 1 or 2.
            int n = Random.Range(1, p.Shop ? 4 : 3);
            for (int i = 0; i < n; i++)
            {
                var pick = Weighted(table);
                // max + 1 because the integer Range excludes its top. A draw with no room is
                // listed with its no-room name.
                if (Give(pick.id, Random.Range(pick.min, pick.max + 1), out var nm) || nm != null) got.Add(nm);
            }
            // Some cash, occasionally.
            if (Random.value < 0.35f)
            {
                // 2 to 12 tens, so $20 to $120.
                int c = Random.Range(2, 13) * 10;
                try { S1API.Money.Money.ChangeCashBalance(c, true, true); got.Add("$" + c); } catch { }
            }
            Sfx.At(p.At, "glass", 0.4f, 20f);
            HoldTheFort.FortifyApi.Notify("Scavenged", got.Count > 0 ? string.Join(", ", got) : "Nothing left. Someone got here first.");
            // The usable is released, but the pile object stays until Clear or the range sweep.
            try { if (p.Go != null) Usables.RemoveOwner(p.Go); } catch { }
        }

        private static (string id, int min, int max, float weight) Weighted((string id, int min, int max, float weight)[] t)
        {
            float sum = 0f; foreach (var x in t) sum += x.weight;
            float r = Random.value * sum;
            // Roulette pick: for houses with r = 2.0, subtracting 1.2 leaves 0.8, 0.6 leaves 0.2,
            // and 1.0 goes below zero on cuke.
            foreach (var x in t) { r -= x.weight; if (r <= 0f) return x; }
            // Reached only if rounding leaves r above zero after every entry.
            return t[t.Length - 1];
        }

        // Item data straight off the registry; a wrong name here only costs that one item, never the mod.
        public static bool Give(string id, int qty, out string name)
        {
            name = null;
            try
            {
                var ps = PlayerSingleton<PlayerInventory>.Instance;
                var def = Il2CppScheduleOne.Registry.GetItem(id);
                // No player inventory or an unknown id gives false with a null name, so Search
                // lists nothing for that draw.
                if (ps == null || def == null) return false;
                var inst = def.GetDefaultInstance(qty);
                if (inst == null || !ps.CanItemFitInInventory(inst, qty))
                {
                    // Returns false but still sets a name, which Search reports.
                    name = def.Name + " (no room in your pockets)";
                    return false;
                }
                ps.AddItemToInventory(inst);
                // A quantity above one is prefixed, e.g. 3 gives "3 x " before the item name.
                name = qty > 1 ? qty + " x " + def.Name : def.Name;
                return true;
            }
            catch (System.Exception e) { EotwCore.ErrorOnce("give " + id, e); return false; }
        }

        // One small stash each for an armed actor: ammo for the weapon carried, maybe a medicine or a
        // drink, and some cash; a leader also carries a gun and more cash.
        public static void Stash(Actor a, bool leader)
        {
            var inv = a?.Npc?.Inventory;
            if (inv == null) return;
            try
            {
                // Ammo follows the weapon name: Shotgun first, then Revolver, otherwise the pistol
                // magazine.
                string ammo = a.Weapon != null && a.Weapon.Contains("Shotgun") ? "shotgunshell"
                    : a.Weapon != null && a.Weapon.Contains("Revolver") ? "revolvercylinder" : "m1911mag";
                // Leaders always get two, since a chance of 1 never fails Put's check; others get
                // one 45% of the time.
                Put(inv, ammo, leader ? 2 : 1, leader ? 1f : 0.45f);
                Put(inv, Random.value < 0.5f ? "paracetamol" : "energydrink", 1, 0.5f);
                if (leader)
                {
                    Put(inv, a.Weapon != null && a.Weapon.Contains("Shotgun") ? "pumpshotgun" : "m1911", 1, 0.8f);
                    // Leaders get three cash instances; others have a 60% chance of one.
                    for (int i = 0; i < 3; i++) try { inv.AddRandomCashInstance(); } catch { }
                }
                else if (Random.value < 0.6f) try { inv.AddRandomCashInstance(); } catch { }
            }
            catch { }
        }

        private static void Put(NPCInventory inv, string id, int qty, float chance)
        {
            // Skips when the roll exceeds chance, so chance 1 always passes and 0.45 passes about
            // 45% of the time.
            if (Random.value > chance) return;
            try
            {
                var inst = Il2CppScheduleOne.Registry.GetItem(id)?.GetDefaultInstance(qty);
                if (inst != null && inv.CanItemFit(inst)) inv.InsertItem(inst, true);
            }
            catch { }
        }
    }
}
