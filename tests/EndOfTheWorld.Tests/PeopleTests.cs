using System.Linq;
using GameStandIn;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace EndOfTheWorld.Tests
{
    // Jobs 13 to 18: rioters and killers, survivor forts and their trade, allies, the police and
    // the loot piles.
    public class PeopleTests
    {
        private static float Cash => NetworkSingleton<MoneyManager>.Instance.cashBalance;

        private static Fort RiotsWithAFort()
        {
            Play.Start();
            Play.Begin();
            Play.Do("sleep", "sleep");
            Play.WaitFor(() => Survivors.Forts.Count > 0);
            return Survivors.Forts[0];
        }

        [Fact]
        public void RiotersLootShopsAProvokedCrowdTurnsAndKillersHuntWithALeader()
        {
            Play.Start(new[] { "MaxPeople = 24" });
            Play.Begin();
            string riot = Play.Do("sleep", "sleep", "wait 10");
            Assert.Matches(@"Riot: \d rioters at ", riot);
            var crowd = Play.Of(Side.Rioter);
            Assert.All(crowd, r => Assert.NotNull(r.Weapon));
            string mischief = Play.WaitFor(() => Out.Lines.Last().Contains("[sound] glass") || Fires.Count > 1);
            Assert.True(mischief.Contains("[sound] glass") || Fires.Count > 1);
            Play.Do("hit " + crowd[0].Name);
            Assert.All(crowd.Where(r => r.Group == crowd[0].Group), r => Assert.True(r.AttackedByPlayer));

            Assert.Contains("Killers: a group of 3 with a leader is hunting near you.", Play.Do("sleep", "wait 10"));
            var leader = Play.Of(Side.Killer).Single(a => a.Kind == Kind.Leader);
            Assert.Equal(260f, leader.Npc.Health.MaxHealth);
            Assert.Contains("Avatar/Equippables/PumpShotgun", leader.Weapon);
            Assert.True(leader.Npc.Inventory.Items.Count > 0 && leader.Npc.Inventory.Cash > 0);
        }

        [Fact]
        public void AFortOpensNearThePlayerAndTurnsWhenRaided()
        {
            var fort = RiotsWithAFort();
            Assert.Contains($"Survivors: a fort at {fort.Name} ({fort.People.Count} inside).", Play.Since);
            Assert.InRange(fort.People.Count, 2, 3);
            string raid = Play.Do("hit " + fort.People[0].Name);
            Assert.Contains("\"Traitor! Light him up!\"", raid);
            Assert.True(fort.Hostile);
            Assert.Contains(fort.Key, State.S.RaidedForts);
        }

        [Fact]
        public void AFortNearThePlayerThatHoldsTheNightIsHelpedAtDawn()
        {
            var fort = RiotsWithAFort();
            Play.Do(System.FormattableString.Invariant($"goto {fort.Door.x - 20f} {fort.Door.z}"), "time 23:00", "wait 2");
            Assert.Contains($"[notice] Survivors: The people at {fort.Name} made it through the night.", Play.Do("sleep", "wait 1"));
            Assert.True(fort.Helped);
            Assert.Equal(1, State.S.Helped);
        }

        [Fact]
        public void AtAFortsCrateThePlayerBuysSellsAndTakesASurvivorAlong()
        {
            var fort = RiotsWithAFort();
            Assert.Contains("Survivors at " + fort.Name, Play.Use(fort.Crate) + Play.Do("screen"));
            Assert.Contains("[game] item added: M1911 Magazine", Play.Do("click 9mm magazine   $160"));
            Assert.Equal(1340f, Cash);
            Assert.Contains("They paid $80.", Play.Do("click Sell them 1 of the product in your hand", "screen"));
            Assert.Equal(9, PlayerSingleton<PlayerInventory>.Instance.equippedSlot.ItemInstance.Quantity);
            Assert.Contains("One of them grabs a gun and comes with you.", Play.Do("click Take one with you  $400", "screen"));
            Assert.Equal(1020f, Cash);
            Assert.Equal(Side.Ally, Play.Of(Side.Ally).Single().Side);
        }

        [Fact]
        public void AFallenHostileFortIsLootedOnce()
        {
            var fort = RiotsWithAFort();
            foreach (var a in fort.People.ToList()) Play.Do($"hit {a.Name} 500");
            Play.Do("wait 2");
            // The fort's 0.6 s watch may fall within the last hit, so all printed since the start is searched.
            Assert.Contains("[notice] Fort taken:", Play.Since);
            Assert.Contains("They're down. What they had is yours.", Play.Use(fort.Crate) + Play.Do("screen"));
            Assert.Contains("You took:", Play.Do("click Take their supplies", "screen"));
            Assert.DoesNotContain("[Take their supplies]", Play.Do("screen"));
        }

        [Fact]
        public void AlliesFollowFightAndAreTwoAtMost()
        {
            var fort = RiotsWithAFort();
            Play.Use(fort.Crate);
            Play.Do("click Take one with you  $400", "click Take one with you  $400");
            Assert.Contains("[Two are already with you] (greyed)", Play.Do("screen"));
            Assert.Equal(2, Allies.Count);
            Play.Do("click Leave", "goto 0 -40", "wait 40");
            Assert.All(Play.Of(Side.Ally), a => Assert.True(Vector3.Distance(a.Pos, Player.Local.transform.position) < 6f));
            var foe = People.Spawn(Side.Rioter, Kind.Normal, new Vector3(8f, 0f, -40f), Player.Local.transform.position);
            Play.Do("wait 3");
            Assert.True(foe.Npc.Health.Health < 100f);
        }

        [Fact]
        public void ThePoliceRaiseCheckpointsChaseCurfewBreakersAndTakeABribe()
        {
            Play.Start();
            Play.Begin();
            Assert.Contains("[game] checkpoint Highway raised.", Play.Do("sleep", "sleep", "wait 25"));
            Assert.Contains("Martial law checkpoint", Play.Use(new Vector3(3.5f, 0f, -180f)) + Play.Do("screen"));
            string paid = Play.Do("click Pay $300");
            Assert.Contains("[notice] Checkpoint: Paid off.", paid);
            Assert.Equal(1200f, Cash);
            Play.Do("click Leave", "goto -50 -10", "time 21:30");
            Assert.DoesNotContain("begins a foot pursuit", Play.Do("wait 10"));
            Play.Do("time 23:59", "wait 11");
            Assert.True(Cops.Bribed);

            Play.Start(new[] { "CopLethality = \"NonLethal\"" });
            Play.Begin();
            Play.Do("sleep", "sleep", "goto -50 -10", "time 21:30");
            string chase = Play.WaitFor(() => Out.Lines.Last().Contains("foot pursuit"), 30);
            Assert.Contains("begins a foot pursuit of you (NonLethal).", chase);
            Assert.Contains("Banner: CURFEW / Police are arresting anyone outside.", chase);
        }

        [Fact]
        public void APileIsSearchedOnce()
        {
            Play.Start();
            Play.Begin();
            var (x, z) = Play.NearestUsable();
            string found = Play.Use(new Vector3(x, 0f, z));
            Assert.Contains("[notice] Scavenged:", found);
            Assert.Single(State.S.LootTaken);
            Assert.DoesNotContain("Scavenged", Play.Do("key E"));
            // With full pockets, the pile says what did not fit.
            foreach (var s in PlayerSingleton<PlayerInventory>.Instance.Slots)
                s.ItemInstance = new Il2CppScheduleOne.ItemFramework.ItemInstance { Definition = new() { Name = "Brick", StackLimit = 1 }, Quantity = 1 };
            (x, z) = Play.NearestUsable(1);
            Assert.Contains("(no room in your pockets)", Play.Use(new Vector3(x, 0f, z)));
        }
    }
}
