// Stand-in for the parts of the game's town the mod uses: buildings with doors, owned property,
// built items, parked cars, road checkpoints and the weather.
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using GameStandIn;

namespace Il2CppScheduleOne.Map
{
    public class StaticDoor : MonoBehaviour { public Transform AccessPoint; }

    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName;
        public StaticDoor[] Doors = new StaticDoor[0];
        /// <summary>Half the building's width and depth.</summary>
        public float HalfSize = 5f;
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static List<Property> OwnedProperties = new();
        public string PropertyName;
        public BoxCollider[] propertyBoundsColliders = new BoxCollider[0];
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>Something the player built.</summary>
    public class BuildableItem : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour { public bool IsOccupied, IsPlayerOwned; }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public List<LandVehicle> AllVehicles = new();
    }
}

namespace Il2CppScheduleOne.Law
{
    public class RoadCheckpoint : MonoBehaviour
    {
        public enum ECheckpointState { Disabled, Operational }
        public ECheckpointState ActivationState;
    }

    public class CheckpointManager : NetworkSingleton<CheckpointManager>
    {
        public enum ECheckpointLocation { Highway, HwyWestEntrance, DockEntrance, HwyUtahEntrance }
        internal readonly Dictionary<ECheckpointLocation, RoadCheckpoint> Checkpoints = new();

        public RoadCheckpoint GetCheckpoint(ECheckpointLocation loc) => Checkpoints.TryGetValue(loc, out var c) ? c : null;

        public void SetCheckpointEnabled(ECheckpointLocation loc, bool enabled, int requiredCops)
        {
            var c = GetCheckpoint(loc);
            if (c == null) return;
            c.ActivationState = enabled ? RoadCheckpoint.ECheckpointState.Operational : RoadCheckpoint.ECheckpointState.Disabled;
            Out.Line($"[game] checkpoint {loc} {(enabled ? "raised" : "lowered")}.");
        }
    }
}

namespace Il2CppScheduleOne.Weather
{
    public class WeatherSequence { public string Id; }

    public class EnvironmentManager : NetworkSingleton<EnvironmentManager>
    {
        private static readonly string[] Sequences = { "clear", "overcast", "lightrain", "lightraintoheavyrain", "heavyrain" };
        public WeatherSequence _currentWeatherSequence = new WeatherSequence { Id = "clear" };

        public void SetWeatherSequence(string id)
        {
            _currentWeatherSequence = new WeatherSequence { Id = id };
            Out.Line($"[game] weather: {id}.");
        }

        public void SetRandomWeatherSequence() => SetWeatherSequence(Sequences[Random.Range(0, 2)]);

        /// <summary>Under a roof: inside a building.</summary>
        public bool IsPositionUnderCover(Vector3 p)
        {
            foreach (var b in Object.FindObjectsOfType<Map.NPCEnterableBuilding>())
            {
                Vector3 d = b.transform.InverseTransformPoint(p);
                if (System.Math.Abs(d.x) < b.HalfSize && System.Math.Abs(d.z) < b.HalfSize) return true;
            }
            return false;
        }
    }
}
