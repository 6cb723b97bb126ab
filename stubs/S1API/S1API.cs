// Stand-in for the S1API modding library: a managed face on the game's people, money and clock.
// Its own NPC type wraps each of the game's people; another mod's NPCs would be subclasses from
// that mod's assembly.
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;

namespace S1API.Entities
{
    public class NPC
    {
        private readonly Il2CppScheduleOne.NPCs.NPC _npc;
        protected NPC(Il2CppScheduleOne.NPCs.NPC npc) { _npc = npc; }
        public GameObject gameObject => _npc != null ? _npc.gameObject : null;

        /// <summary>Every person in the game, as S1API sees them.</summary>
        public static List<NPC> All
        {
            get
            {
                var all = new List<NPC>();
                foreach (var n in NPCManager.NPCRegistry) if (n != null) all.Add(new NPC(n));
                return all;
            }
        }
    }
}

namespace S1API.Money
{
    public static class Money
    {
        public static float GetCashBalance() => NetworkSingleton<MoneyManager>.Instance.cashBalance;
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) =>
            NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(amount, visualizeChange, playCashSound);
    }
}

namespace S1API.GameTime
{
    public static class TimeManager
    {
        /// <summary>Sets the time of day, as HHMM.</summary>
        public static void SetTime(int hhmm) => GameStandIn.Clock.SetTime(hhmm);
    }
}
