// Stand-in for Unity's navigation: the nav mesh is a set of flat walkable areas that the level
// declares; agents follow straight paths on it with speed, acceleration and stopping distance,
// and the frame loop advances them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; public float distance; public bool hit; }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners = Array.Empty<Vector3>();
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly List<(Vector3 center, Vector2 half)> areas = new();
        /// <summary>Declares a flat walkable rectangle at the centre's height.</summary>
        public static void AddArea(Vector3 center, Vector2 size) => areas.Add((center, size * .5f));
        public static void ClearAreas() => areas.Clear();
        /// <summary>
        /// areaMask is ignored here, so every declared area counts; Unity filters by the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default; hit.distance = float.PositiveInfinity;
            foreach (var (center, half) in areas)
            {
                var point = new Vector3(Mathf.Clamp(source.x, center.x - half.x, center.x + half.x), center.y, Mathf.Clamp(source.z, center.z - half.y, center.z + half.y));
                float distance = Vector3.Distance(point, source);
                if (distance <= maxDistance && distance < hit.distance) hit = new NavMeshHit { position = point, distance = distance, hit = true };
            }
            return hit.hit;
        }
        internal static bool OnMesh(Vector3 point) => SamplePosition(point, out _, .3f, AllAreas);
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float radius = .5f, height = 2f, speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance;
        public bool updatePosition = true, updateRotation = true, isStopped;
        public Vector3 velocity { get; private set; }
        public Vector3 desiredVelocity { get; private set; }
        public Vector3 nextPosition { get; set; }
        public bool hasPath { get; private set; }
        Vector3 destination;

        void Awake() => nextPosition = transform.position;
        public bool isOnNavMesh => enabled && NavMesh.OnMesh(nextPosition);
        public bool Warp(Vector3 position)
        {
            if (!NavMesh.SamplePosition(position, out var hit, .3f, NavMesh.AllAreas)) return false;
            nextPosition = hit.position; velocity = Vector3.zero; hasPath = false;
            if (updatePosition) transform.position = nextPosition;
            return true;
        }
        public bool CalculatePath(Vector3 target, NavMeshPath path)
        {
            path.corners = Array.Empty<Vector3>(); path.status = NavMeshPathStatus.PathInvalid;
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out var end, .3f, NavMesh.AllAreas)) return false;
            path.corners = new[] { nextPosition, end.position };
            // The path is always one straight segment, and partial only means that line leaves the
            // declared areas; Unity routes the path around gaps in the mesh.
            path.status = Enumerable.Range(1, 15).All(i => NavMesh.OnMesh(Vector3.Lerp(nextPosition, end.position, i / 16f))) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
        public bool SetPath(NavMeshPath path)
        {
            if (path.corners.Length == 0) return false;
            destination = path.corners[^1]; hasPath = true;
            return true;
        }
        public void ResetPath() => hasPath = false;

        void Update()
        {
            if (!isOnNavMesh) return;
            var toGoal = Vector3.ProjectOnPlane(destination - nextPosition, Vector3.up);
            desiredVelocity = hasPath && !isStopped && toGoal.magnitude > stoppingDistance ? toGoal.normalized * speed : Vector3.zero;
            var change = desiredVelocity - velocity;
            float step = acceleration * Time.deltaTime;
            velocity = change.magnitude <= step ? desiredVelocity : velocity + change.normalized * step;
            var moved = nextPosition + velocity * Time.deltaTime;
            if (NavMesh.SamplePosition(moved, out var onMesh, 1f, NavMesh.AllAreas)) nextPosition = onMesh.position;
            if (updatePosition) transform.position = nextPosition;
        }
    }
}
