// Stand-in for the game's singletons (the player's own parts and the networked managers) and
// for its networking layer's object handle.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        protected internal override void Awake() { Instance = (T)this; }
    }

    public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        protected internal override void Awake() { Instance = (T)this; }
    }
}

namespace Il2CppFishNet.Object
{
    /// <summary>What the network knows an object by; combat is aimed at one.</summary>
    public class NetworkObject : MonoBehaviour { }
}
