/*
 * Invisible object that moves along NavMesh corners and broadcasts a footstep after each stride of
 * distance covered. Ambience creates it and calls Begin once, then Update advances it every frame.
 * It destroys itself when the target leaves, its 6 to 14 s life ends, the route runs out, or any
 * inside player could see it.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CreepyHallways
{
    // An invisible walker that follows the route it was given, sending a footstep every stride, and vanishes
    // as soon as somebody could see it.
    internal class PhantomWalker : MonoBehaviour
    {
        internal PlayerControllerB Target;

        private Vector3[] corners;
        private int cornerIndex;
        private float speed;
        private float stride;
        private float sinceStep;
        private float endTime;

        internal void Begin(PlayerControllerB target, Vector3[] path, bool running)
        {
            Target = target;
            corners = path;
            // Corner 0 is the start point where the object was placed, so travel heads for corner
            // 1.
            cornerIndex = 1;
            speed = running ? Random.Range(5.5f, 7f) : Random.Range(2.6f, 3.6f);
            stride = running ? 2.1f : 1.35f;
            // Starting at a full stride makes the first footstep sound on the first frame.
            sinceStep = stride;
            endTime = Time.time + Random.Range(6f, 14f);
        }

        private void Update()
        {
            if (!Ambience.IsInside(Target) || Time.time > endTime || cornerIndex >= corners.Length
                || Ambience.AnyoneCanSee(transform.position + Vector3.up * 1.2f, 25f))
            {
                Destroy(gameObject);
                return;
            }

            Vector3 next = corners[cornerIndex];
            float step = speed * Time.deltaTime;
            float remaining = Vector3.Distance(transform.position, next);
            if (remaining <= step)
            {
                transform.position = next;
                cornerIndex++;
            }
            else
            {
                transform.position = Vector3.MoveTowards(transform.position, next, step);
            }

            // Only distance actually covered counts. For example, 3 m/s at 60 fps adds 0.05 m per
            // frame, so a 1.35 m walking stride fires every 27 frames.
            sinceStep += Mathf.Min(step, remaining);
            if (sinceStep >= stride)
            {
                sinceStep = 0f;
                Net.BroadcastStep(transform.position);
            }
        }
    }
}
