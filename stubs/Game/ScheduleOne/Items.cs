// Stand-in for the game's items: definitions in a registry, instances carried by the player
// and by NPCs, products with a value, and cash.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.ItemFramework;
using GameStandIn;

namespace Il2CppScheduleOne
{
    public static class Registry
    {
        internal static readonly Dictionary<string, ItemDefinition> Items = new();
        public static ItemDefinition GetItem(string id) => id != null && Items.TryGetValue(id, out var d) ? d : null;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : Il2CppObjectBase
    {
        public string ID;
        public string Name;
        public int StackLimit = 20;
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance { Definition = this, Quantity = quantity };
    }

    public class ItemInstance : Il2CppObjectBase
    {
        public ItemDefinition Definition;
        public int Quantity;
        public override string ToString() => Quantity > 1 ? $"{Quantity} x {Definition.Name}" : Definition.Name;
    }
}

namespace Il2CppScheduleOne.Product
{
    public class ProductDefinition : ItemDefinition
    {
        public float MarketValue, Price;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance { Definition = this, Quantity = quantity };
    }

    public class ProductItemInstance : ItemInstance
    {
        /// <summary>Units in one package.</summary>
        public int Amount = 1;
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : DevUtilities.NetworkSingleton<MoneyManager>
    {
        public float cashBalance = 1500f;

        /// <summary>
        /// The stub ignores visualizeChange and playCashSound and only adds change to cashBalance
        /// and prints a line, where the game also shows the change on screen and can play the cash
        /// sound.
        /// </summary>
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance += change;
            Out.Line($"[game] cash {(change >= 0 ? "+" : "-")}${System.Math.Abs(change):N0} (now ${cashBalance:N0})");
        }
    }
}
