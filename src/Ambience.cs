/*
 * Host-side scheduler for ambient shrieks and phantom footsteps inside the facility. HostTick runs
 * every frame on the host. It rebuilds the list of players inside, drops the schedules of players
 * who left and any destroyed walkers, and gives each player a Schedule the first time they are
 * seen inside, ticking it from the next frame on. TickPlayer fires at most one event per call, in
 * priority order: a pending follow-up run, then a shriek, then footsteps. Per-player and global
 * cooldowns push events back. Sources come from AI nodes no inside player can see, and footsteps
 * spawn a PhantomWalker that follows a NavMesh path, with the shared walkers list capping how many
 * exist at once.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace CreepyHallways
{
    // The host runs the ambience: shrieks and walking footsteps timed per player, placed on inside nodes
    // that nobody could see them from.
    internal static class Ambience
    {
        /// <summary>
        /// Seconds that must pass after this player's last event before another can fire for them;
        /// compared with Schedule.LastEvent in TickPlayer.
        /// </summary>
        private const float MinGapPerPlayer = 8f;
        /// <summary>
        /// Seconds that must pass after any player's event, so events for different players don't
        /// land within a few seconds of each other.
        /// </summary>
        private const float MinGapOverall = 3f;
        /// <summary>
        /// Cap on live walkers across all players, checked before both regular and follow-up
        /// footsteps start.
        /// </summary>
        private const int MaxWalkers = 2;

        /// <summary>
        /// Per-player timers. An entry exists only while its player is inside, so a player who
        /// leaves and comes back starts over with fresh intervals.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Schedule> schedules = new Dictionary<PlayerControllerB, Schedule>();
        /// <summary>
        /// Walkers started by StartFootsteps. A walker destroys itself, and Unity's overloaded ==
        /// then treats it as null, which is how entries get pruned.
        /// </summary>
        private static readonly List<PhantomWalker> walkers = new List<PhantomWalker>();
        /// <summary>
        /// Scratch list refilled at the start of every HostTick; TooCloseToAnyone reads it, so it
        /// holds this frame's inside players.
        /// </summary>
        private static readonly List<PlayerControllerB> inside = new List<PlayerControllerB>();
        /// <summary>
        /// Set far in the past so the first event of a round isn't held back by the global gap.
        /// </summary>
        private static float lastEventOverall = -100f;

        /// <summary>
        /// Timers for one player, all as Time.time values.
        /// </summary>
        private class Schedule
        {
            internal float NextShriek;
            internal float NextFootstep;
            /// <summary>
            /// -100 means the per-player gap is already satisfied for a new schedule.
            /// </summary>
            internal float LastEvent = -100f;
            /// <summary>
            /// When above zero, a run of footsteps from FollowUpFrom is due at this time; -1 means
            /// none is pending.
            /// </summary>
            internal float FollowUpTime = -1f;
            internal Vector3 FollowUpFrom;
        }

        internal static void HostTick()
        {
            StartOfRound sor = StartOfRound.Instance;
            // Outside a landed round the schedules are wiped, so every player gets new random
            // delays after the next landing.
            if (sor == null || sor.inShipPhase || !sor.shipHasLanded || sor.allPlayerScripts == null)
            {
                schedules.Clear();
                return;
            }

            inside.Clear();
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (IsInside(p))
                {
                    inside.Add(p);
                }
            }

            // Players who left the facility lose their schedule; destroyed walkers are dropped.
            List<PlayerControllerB> gone = new List<PlayerControllerB>();
            // Removals are collected first because a Dictionary can't be changed while its keys
            // are being enumerated.
            foreach (PlayerControllerB p in schedules.Keys)
            {
                if (!inside.Contains(p))
                {
                    gone.Add(p);
                }
            }
            foreach (PlayerControllerB p in gone)
            {
                schedules.Remove(p);
            }
            walkers.RemoveAll(w => w == null);

            foreach (PlayerControllerB p in inside)
            {
                Schedule schedule;
                // A newly seen player only gets timers this frame. Each delay comes from Interval,
                // so with the default shriek range of 40 to 130 the first shriek is 40 to 130 s
                // away.
                if (!schedules.TryGetValue(p, out schedule))
                {
                    schedule = new Schedule();
                    schedule.NextShriek = Time.time + Interval(Plugin.ShriekIntervalMin.Value, Plugin.ShriekIntervalMax.Value);
                    schedule.NextFootstep = Time.time + Interval(Plugin.FootstepIntervalMin.Value, Plugin.FootstepIntervalMax.Value);
                    schedules[p] = schedule;
                    continue;
                }
                TickPlayer(p, schedule);
            }
        }

        private static void TickPlayer(PlayerControllerB player, Schedule schedule)
        {
            float now = Time.time;
            // True while this player had an event less than 8 s ago or anyone had one less than 3
            // s ago. For example, LastEvent 100 and now 105 gives 5 < 8, so events are deferred.
            bool quietSpell = now - schedule.LastEvent < MinGapPerPlayer || now - lastEventOverall < MinGapOverall;

            // A due follow-up takes the whole tick even if no walker can start. It runs from the
            // shriek spot at a run and heads for the player half the time. It does not check
            // quietSpell.
            if (schedule.FollowUpTime > 0f && now >= schedule.FollowUpTime)
            {
                schedule.FollowUpTime = -1f;
                if (walkers.Count < MaxWalkers && StartFootsteps(player, schedule.FollowUpFrom, true, Random.value < 0.5f))
                {
                    MarkEvent(schedule);
                }
                return;
            }

            if (Plugin.ShrieksEnabled.Value && now >= schedule.NextShriek)
            {
                // Deferred shrieks retry in 4 to 10 s rather than waiting a full interval. They
                // also wait while a walker is already tied to this player.
                if (quietSpell || HasWalker(player))
                {
                    schedule.NextShriek = now + Random.Range(4f, 10f);
                    return;
                }
                if (TryShriek(player, schedule))
                {
                    MarkEvent(schedule);
                    schedule.NextShriek = now + Interval(Plugin.ShriekIntervalMin.Value, Plugin.ShriekIntervalMax.Value);
                }
                else
                {
                    // No hidden node was found, so the shriek is tried again in 5 s.
                    schedule.NextShriek = now + 5f;
                }
                // Returning here means footsteps can't also start in the same frame as a shriek
                // attempt.
                return;
            }

            if (Plugin.FootstepsEnabled.Value && now >= schedule.NextFootstep)
            {
                // Footsteps also wait while the walker cap is reached or a follow-up run is still
                // pending from a shriek.
                if (quietSpell || HasWalker(player) || walkers.Count >= MaxWalkers || schedule.FollowUpTime > 0f)
                {
                    schedule.NextFootstep = now + Random.Range(4f, 10f);
                    return;
                }
                if (TryFootsteps(player))
                {
                    MarkEvent(schedule);
                    schedule.NextFootstep = now + Interval(Plugin.FootstepIntervalMin.Value, Plugin.FootstepIntervalMax.Value);
                }
                else
                {
                    schedule.NextFootstep = now + 5f;
                }
            }
        }

        /// <summary>
        /// Destroys every live walker, clears all timers and stops sounds. StartOfRoundPatches
        /// calls this when the ship leaves and when StartOfRound is destroyed.
        /// </summary>
        internal static void StopAll()
        {
            foreach (PhantomWalker walker in walkers)
            {
                if (walker != null)
                {
                    Object.Destroy(walker.gameObject);
                }
            }
            walkers.Clear();
            schedules.Clear();
            Sounds.StopAll();
        }

        internal static bool IsInside(PlayerControllerB player)
        {
            // A player counts as inside only while controlled, alive and in the facility; null
            // counts as outside.
            return player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory;
        }

        internal static Vector3 Eye(PlayerControllerB player)
        {
            // Without a gameplay camera, 1.6 m above the player's feet stands in for the eye.
            return player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.6f;
        }

        /// <summary>
        /// True if any inside player's eye is within 6 m of the point, walls or not, or within the
        /// given range with nothing solid on the line between them. Nearness alone counts as being
        /// seen, so sources aren't placed right beside anyone.
        /// </summary>
        internal static bool AnyoneCanSee(Vector3 point, float within)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsInside(p))
                {
                    continue;
                }
                Vector3 eye = Eye(p);
                float dist = Vector3.Distance(eye, point);
                // Trigger colliders are ignored, so only solid geometry on the game's collider,
                // room and default mask hides a point.
                if (dist < 6f || (dist < within && !Physics.Linecast(eye, point, mask, QueryTriggerInteraction.Ignore)))
                {
                    return true;
                }
            }
            return false;
        }

        private static void MarkEvent(Schedule schedule)
        {
            // Both stamps feed the quietSpell check in TickPlayer.
            schedule.LastEvent = Time.time;
            lastEventOverall = Time.time;
        }

        private static bool HasWalker(PlayerControllerB player)
        {
            foreach (PhantomWalker walker in walkers)
            {
                if (walker != null && walker.Target == player)
                {
                    return true;
                }
            }
            return false;
        }

        private static float Interval(float min, float max)
        {
            // Intervals are at least 5 s, and a max below the min collapses to the min. For
            // example, min 2 and max 3 gives exactly 5.
            min = Mathf.Max(5f, min);
            return Random.Range(min, Mathf.Max(min, max));
        }

        private static bool TryShriek(PlayerControllerB player, Schedule schedule)
        {
            Vector3 source;
            // Returns false with no side effects when no hidden node exists, and TickPlayer then
            // retries in 5 s.
            if (!FindHiddenNode(player, Plugin.ShriekDistanceMin.Value, Plugin.ShriekDistanceMax.Value, out source))
            {
                return false;
            }
            // The sound source is lifted 1.6 m above the node, the same height Eye falls back to.
            source += Vector3.up * 1.6f;
            // Sent to the other clients and played locally, with the pitch varied between 0.85 and
            // 1.12.
            Net.BroadcastShriek(source, SoundBank.RandomShriekIndex(), Random.Range(0.85f, 1.12f));
            // Can queue a run of footsteps 1.5 to 4 s later from the shriek point; TickPlayer
            // starts it once it is due.
            if (Plugin.FootstepsEnabled.Value && Random.value < Plugin.FootstepsAfterShriekChance.Value)
            {
                schedule.FollowUpTime = Time.time + Random.Range(1.5f, 4f);
                schedule.FollowUpFrom = source;
            }
            return true;
        }

        private static bool TryFootsteps(PlayerControllerB player)
        {
            Vector3 near;
            if (!FindHiddenNode(player, Plugin.FootstepDistanceMin.Value, Plugin.FootstepDistanceMax.Value, out near))
            {
                return false;
            }
            // About one in five regular walkers runs.
            bool running = Random.value < 0.2f;
            bool approach = Random.value < Plugin.ApproachChance.Value;
            return StartFootsteps(player, near, running, approach);
        }

        /// <summary>
        /// Snaps the point to the NavMesh within 4 m and picks a destination: the player's current
        /// position or a wander node. It then computes a path and spawns a walker along its
        /// corners. Any failed step returns false before anything is created.
        /// </summary>
        private static bool StartFootsteps(PlayerControllerB player, Vector3 near, bool running, bool approach)
        {
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(near, out hit, 4f, NavMesh.AllAreas))
            {
                return false;
            }
            Vector3 origin = hit.position;

            Vector3 target;
            if (approach)
            {
                target = player.transform.position;
            }
            else if (!FindWanderTarget(origin, player, out target))
            {
                return false;
            }

            NavMeshPath path = new NavMeshPath();
            // At least two corners are required because the walker starts at the first corner and
            // moves toward the second.
            if (!NavMesh.CalculatePath(origin, target, NavMesh.AllAreas, path) || path.corners.Length < 2)
            {
                return false;
            }

            GameObject go = new GameObject("CreepyHallways Walker");
            go.transform.position = origin;
            PhantomWalker walker = go.AddComponent<PhantomWalker>();
            walker.Begin(player, path.corners, running);
            walkers.Add(walker);
            return true;
        }

        // An inside node within the distance band from the player, not too close to anyone and out of everyone's sight;
        // a wider band is tried if none is found.
        private static bool FindHiddenNode(PlayerControllerB player, float minDistance, float maxDistance, out Vector3 position)
        {
            // Assigned up front because an out parameter must be set on every return path,
            // including failure.
            position = Vector3.zero;
            GameObject[] nodes = InsideNodes();
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }

            List<Vector3> candidates = new List<Vector3>();
            // A second, wider pass runs only if the first found nothing, using 1.6 times the max
            // and 0.6 times the min. For example, 22 to 60 m widens to 13.2 to 96 m.
            for (int pass = 0; pass < 2 && candidates.Count == 0; pass++)
            {
                float maxDist = pass == 0 ? maxDistance : maxDistance * 1.6f;
                float minDist = pass == 0 ? minDistance : minDistance * 0.6f;
                foreach (GameObject node in nodes)
                {
                    if (node == null)
                    {
                        continue;
                    }
                    Vector3 point = node.transform.position;
                    float dist = Vector3.Distance(point, player.transform.position);
                    if (dist < minDist || dist > maxDist)
                    {
                        continue;
                    }
                    // The current minimum also applies to every other inside player, and
                    // visibility is tested 1 m above the node with a 200 m range.
                    if (TooCloseToAnyone(point, minDist) || AnyoneCanSee(point + Vector3.up, 200f))
                    {
                        continue;
                    }
                    candidates.Add(point);
                }
            }
            if (candidates.Count == 0)
            {
                return false;
            }
            // Integer Random.Range excludes the upper bound, so any candidate can be picked
            // uniformly.
            position = candidates[Random.Range(0, candidates.Count)];
            return true;
        }

        private static bool TooCloseToAnyone(Vector3 point, float minDistance)
        {
            foreach (PlayerControllerB p in inside)
            {
                if (Vector3.Distance(point, p.transform.position) < minDistance)
                {
                    return true;
                }
            }
            return false;
        }

        // A node 6 to 24 meters from the start that doesn't bring the walker much closer to the player
        private static bool FindWanderTarget(Vector3 start, PlayerControllerB player, out Vector3 target)
        {
            target = Vector3.zero;
            GameObject[] nodes = InsideNodes();
            // An empty array leads to no candidates and a false return below.
            if (nodes == null)
            {
                return false;
            }
            float playerDistance = Vector3.Distance(start, player.transform.position);
            List<Vector3> candidates = new List<Vector3>();
            foreach (GameObject node in nodes)
            {
                if (node == null)
                {
                    continue;
                }
                Vector3 point = node.transform.position;
                float dist = Vector3.Distance(point, start);
                // The end must be 6 to 24 m from the start and more than 70% of the start's
                // distance from the player. For example, starting 20 m from the player, the end
                // must stay over 14 m from them.
                if (dist > 6f && dist < 24f && Vector3.Distance(point, player.transform.position) > playerDistance * 0.7f)
                {
                    candidates.Add(point);
                }
            }
            if (candidates.Count == 0)
            {
                return false;
            }
            target = candidates[Random.Range(0, candidates.Count)];
            return true;
        }

        private static GameObject[] InsideNodes()
        {
            // The round's cached inside nodes are used when present; otherwise the scene is
            // searched for objects tagged AINode.
            if (RoundManager.Instance != null && RoundManager.Instance.insideAINodes != null && RoundManager.Instance.insideAINodes.Length > 0)
            {
                return RoundManager.Instance.insideAINodes;
            }
            return GameObject.FindGameObjectsWithTag("AINode");
        }
    }
}
