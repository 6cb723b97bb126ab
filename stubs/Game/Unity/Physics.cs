// Stand-in for UnityEngine's physics and navigation: the town is a flat ground at y = 0 and
// nothing else, so rays hit only the ground and every line of sight above it is clear.
namespace UnityEngine
{
    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int AllLayers = ~0;
        public const int DefaultRaycastLayers = ~4;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            Vector3 d = direction.normalized;
            // The ground is the plane y = 0, hit from above only.
            if (origin.y < 0f || d.y >= 0f) return false;
            float t = origin.y / -d.y;
            if (t > maxDistance) return false;
            hit.point = origin + d * t;
            hit.point.y = 0f;
            hit.distance = t;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The point put on the ground, when the ground is within range of it.</summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(source.x, 0f, source.z) };
            return System.Math.Abs(source.y) <= maxDistance;
        }
    }
}
