// Stand-in for the game's roles and deals: customers who buy under contract, dealers, suppliers,
// staff, the cartel, and the police who chase the player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using GameStandIn;

namespace Il2CppScheduleOne.Economy
{
    /// <summary>A townsperson's record as a buyer.</summary>
    public class Customer : MonoBehaviour
    {
        public Contract CurrentContract;
        /// <summary>What they pay for a deal.</summary>
        public float Spend = 200f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ContractInfo TryGenerateContract() => new ContractInfo { Payment = Spend };
    }

    public class Dealer : NPC { }
    public class Supplier : NPC { }
}

namespace Il2CppScheduleOne.Employees { public class Employee : NPC { } }

namespace Il2CppScheduleOne.Cartel { public class CartelGoon : NPC { } }

namespace Il2CppScheduleOne.Quests
{
    public class ContractInfo : Il2CppObjectBase { public float Payment; }

    public class Contract : Il2CppObjectBase
    {
        public float Payment;
        public string Buyer;

        /// <summary>The buyer pays the price plus any bonus.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitPayment(float bonusTotal)
        {
            Out.Line($"[game] {Buyer} pays ${Payment:N0}{(bonusTotal != 0f ? $" and a bonus of ${bonusTotal:N0}" : "")}.");
            NetworkSingleton<Money.MoneyManager>.Instance.ChangeCashBalance(Payment + bonusTotal, true, true);
        }
    }
}

namespace Il2CppScheduleOne.Police
{
    public class PursuitBehaviour
    {
        public bool Active;
        public Player Target;
    }

    public class PoliceOfficer : NPC
    {
        public static List<PoliceOfficer> Officers = new();
        public readonly PursuitBehaviour PursuitBehaviour = new();

        protected internal override void Awake()
        {
            Officers.RemoveAll(o => o == null);
            Officers.Add(this);
        }

        public void BeginFootPursuit_Networked(string playerCode, bool includeColleagues = true)
        {
            PursuitBehaviour.Active = true;
            PursuitBehaviour.Target = Player.Local;
            Out.Line($"[game] Officer {FirstName} begins a foot pursuit of you ({Player.Local.CrimeData.CurrentPursuitLevel}).");
        }

        /// <summary>One frame of the chase: the officer runs after the player.</summary>
        public void Step(float dt)
        {
            if (!PursuitBehaviour.Active || PursuitBehaviour.Target == null || !IsConscious) return;
            Movement.MoveToward(PursuitBehaviour.Target.transform.position, NPCMovement.WalkSpeed * 2.5f * dt);
        }
    }
}
