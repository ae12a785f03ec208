// Stand-in for Unity's physics and navigation: world-aligned box colliders, line and ray casts
// against them, and a flat navmesh that is walkable everywhere. Layer masks are ignored.
using System;
using UnityEngine.AI;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size;
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(start, end - start, 1f, out _) != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit { collider = Cast(origin, direction * (1f / direction.magnitude), maxDistance, out _) };
            return hitInfo.collider != null;
        }

        // The box that origin + direction * t first enters for t from 0 to length, by the slab
        // test on each axis; a box around the origin is entered at 0.
        private static BoxCollider Cast(Vector3 origin, Vector3 direction, float length, out float nearest)
        {
            BoxCollider found = null;
            nearest = length;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                Vector3 center = box.transform.position + box.center;
                float enter = 0f;
                float exit = length;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float from = origin[axis] - center[axis];
                    float half = box.size[axis] * 0.5f;
                    if (direction[axis] == 0f)
                    {
                        exit = Math.Abs(from) <= half ? exit : -1f;
                        continue;
                    }
                    float a = (-half - from) / direction[axis];
                    float b = (half - from) / direction[axis];
                    enter = Math.Max(enter, Math.Min(a, b));
                    exit = Math.Min(exit, Math.Max(a, b));
                }
                if (enter <= exit && enter <= nearest)
                {
                    found = box;
                    nearest = enter;
                }
            }
            return found;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        // Nothing stands in the way on this navmesh, so the path is the straight line.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            return true;
        }
    }
}
