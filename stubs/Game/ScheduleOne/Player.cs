// Stand-in for the game's local player: health, crimes and pursuit, camera, inventory and phone.
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using GameStandIn;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; private set; }
        public static List<Player> PlayerList = new();

        public string PlayerCode = "local";
        public bool IsArrested, IsUnconscious, IsInVehicle;
        public PlayerHealth Health => GetComponent<PlayerHealth>();
        public PlayerCrimeData CrimeData => GetComponent<PlayerCrimeData>();

        /// <summary>
        /// Any Player that wakes becomes Local in this stub, the last one woken winning, where in
        /// the game Local is only the player this client owns.
        /// </summary>
        protected internal override void Awake()
        {
            Local = this;
            PlayerList.RemoveAll(p => p == null);
            PlayerList.Add(this);
        }

        /// <summary>Where the player is walking to, if anywhere.</summary>
        internal Vector3? Goal;
    }

    public class PlayerHealth : MonoBehaviour
    {
        public float CurrentHealth = 100f;
        public bool IsAlive => CurrentHealth > 0f;

        public void TakeDamage(float damage, bool flinch = true, bool playBloodMist = true)
        {
            if (!IsAlive) return;
            CurrentHealth = System.Math.Max(0f, CurrentHealth - damage);
            if (!IsAlive) Out.Line("[game] You are down.");
        }
    }

    public class PlayerCrimeData : MonoBehaviour
    {
        public enum EPursuitLevel { None, Investigating, Arresting, NonLethal, Lethal }
        public EPursuitLevel CurrentPursuitLevel { get; private set; }
        public Vector3 LastKnownPosition;
        public void SetPursuitLevel(EPursuitLevel level) { CurrentPursuitLevel = level; }
        public void RecordLastKnownPosition(bool resetTimeSinceSighted) { LastKnownPosition = transform.position; }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
    }

    public class HotbarSlot : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ItemInstance ItemInstance;

        public void ChangeQuantity(int change, bool display = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public readonly List<HotbarSlot> Slots = new();
        /// <summary>
        /// Always the first hotbar slot in this stub, whatever is selected, where in the game it
        /// follows the slot the player has equipped.
        /// </summary>
        public HotbarSlot equippedSlot => Slots.Count > 0 ? Slots[0] : null;

        protected internal override void Awake()
        {
            base.Awake();
            for (int i = 0; i < 8; i++) Slots.Add(new HotbarSlot());
        }

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1) => Place(item) != null;

        public void AddItemToInventory(ItemInstance item)
        {
            var slot = Place(item);
            if (slot == null) return;
            if (slot.ItemInstance == null) slot.ItemInstance = item;
            else slot.ItemInstance.Quantity += item.Quantity;
            Out.Line($"[game] item added: {item}");
        }

        // A slot holding the same item with room left, else an empty one.
        private HotbarSlot Place(ItemInstance item)
        {
            foreach (var s in Slots)
                if (s.ItemInstance != null && s.ItemInstance.Definition == item.Definition
                    && s.ItemInstance.Quantity + item.Quantity <= item.Definition.StackLimit) return s;
            foreach (var s in Slots) if (s.ItemInstance == null) return s;
            return null;
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Only the flag changes in this stub, where the game also opens or closes the phone on
        /// screen.
        /// </summary>
        public void SetIsOpen(bool open) { IsOpen = open; }
    }
}
