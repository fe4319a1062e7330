// Stand-in for the Unity engine's navigation (UnityEngine.AIModule): the NavMesh is a set of walkable
// boxes that a scene lays out with AddWalkableArea; sampling returns the nearest point on them, and an
// agent's path is complete when both ends lie on the same box. Agents do not move by themselves.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static readonly List<Bounds> WalkableAreas = new List<Bounds>();

        public static void AddWalkableArea(Bounds area) => WalkableAreas.Add(area);

        public static void ClearWalkableAreas() => WalkableAreas.Clear();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (Bounds area in WalkableAreas)
            {
                Vector3 point = ClosestPoint(area, sourcePosition);
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hit.position = point;
                }
            }
            return best < float.MaxValue;
        }

        internal static int AreaIndexOf(Vector3 point)
        {
            for (int i = 0; i < WalkableAreas.Count; i++)
            {
                if (Vector3.Distance(ClosestPoint(WalkableAreas[i], point), point) <= 0.01f) return i;
            }
            return -1;
        }

        private static Vector3 ClosestPoint(Bounds area, Vector3 point)
        {
            Vector3 min = area.min;
            Vector3 max = area.max;
            return new Vector3(Clamp(point.x, min.x, max.x), Clamp(point.y, min.y, max.y), Clamp(point.z, min.z, max.z));
        }

        private static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// The hit carries only a position here; Unity's NavMeshHit also has distance, normal, mask and
    /// hit.
    /// </summary>
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh => enabled && NavMesh.AreaIndexOf(transform.position) >= 0;

        public bool hasPath { get; private set; }

        /// <summary>
        /// Fixed at false: a path is computed at once here, while Unity may compute it over later
        /// frames.
        /// </summary>
        public bool pathPending => false;

        public Vector3 destination { get; private set; }

        public float stoppingDistance { get; set; }

        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;

        /// <summary>
        /// A target off the agent's box gives no path and false here, whereas Unity's agent also
        /// accepts a partial path toward it.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            var path = new NavMeshPath();
            hasPath = CalculatePath(target, path);
            if (hasPath) destination = target;
            return hasPath;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (NavMesh.AreaIndexOf(newPosition) < 0) return false;
            transform.position = newPosition;
            hasPath = false;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            int from = NavMesh.AreaIndexOf(transform.position);
            bool complete = isOnNavMesh && from == NavMesh.AreaIndexOf(targetPosition);
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return complete;
        }
    }
}
