/*
 * Chooses floor poses for safes inside the generated facility, or returns an empty list when the
 * level has no facility or no usable main entrance. Select collects navigation-mesh points seeded
 * from interior AI nodes and navmesh triangles, keeping only points with a complete path from the
 * main entrance and at least the hard clearance from every interior entrance point. ChooseFirst
 * then prefers the longest walks from the entrance, and ChooseExtras adds more safes kept apart by
 * a minimum separation. Both try a wall-backed pose before a clear-floor pose, and both end in the
 * same floor, body, access-area and reachability checks in Clear. A single generator built from
 * the seed drives every shuffle and probe start direction, so the order of calls fixes the outcome
 * for a given seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace IndustrialGoldSafe.Runtime
{
    internal static class SafePlacement
    {
        /// <summary>
        /// Mutable record for one sampled navmesh point, holding its path length from the entrance
        /// and its distance to the nearest exit. Tested, Usable and Placement cache the clear-floor
        /// result of Resolve. The Wall fields cache ResolveWall's result, with a length and exit
        /// distance recomputed for the wall-snapped point, so each mode runs its physics tests at
        /// most once per candidate.
        /// </summary>
        private sealed class Candidate
        {
            internal Vector3 Point;
            internal float Length;
            internal float ExitDistance;
            internal bool Tested;
            internal bool Usable;
            internal Pose Placement;
            internal bool WallTested;
            internal bool WallUsable;
            internal Pose WallPlacement;
            internal float WallLength;
            internal float WallExitDistance;
        }

        /// <summary>
        /// Minimum distance from any interior entrance point, enforced on sampled points and
        /// resolved poses even when the fallback relaxes the configurable limits.
        /// </summary>
        private const float HardExitClearance = 2.5f;
        private const int MaximumNodeSeeds = 128;
        private const int MaximumCandidates = 2048;
        private const int MaximumTriangleSeeds = 512;
        /// <summary>
        /// Sixteen directions at 22.5 degrees each cover a full circle around the candidate.
        /// </summary>
        private const int WallProbeDirections = 16;
        private const float WallSearchDistance = 5f;
        /// <summary>
        /// Distance the safe's origin sits in front of the wall hit point; BackingWall expects the
        /// wall at this same distance, within 0.06.
        /// </summary>
        private const float WallOriginOffset = 0.47f;

        internal static List<Pose> Select(RoundManager round, SafeSettings settings, int seed, int requestedSafeCount = 0)
        {
            List<Pose> chosen = new List<Pose>();
            // Clamped to 1..11. For example, requested 0 with a MaxSafes setting of 20 gives 11,
            // requested 3 gives 3, and a MaxSafes setting of 0 gives 1.
            int desiredSafeCount = Math.Max(1, Math.Min(11, requestedSafeCount > 0 ? requestedSafeCount : settings.MaxSafes.Value));
            // Seeded from the given seed, so the same seed and the same level geometry repeat the
            // same choices, provided every later call draws from the generator in the same order.
            System.Random random = new System.Random(seed ^ 0x5A31A9);
            if (round == null || round.currentLevel == null || !round.currentLevel.spawnEnemiesAndScrap)
            {
                SafePlugin.Log.LogInfo("Safe placement skipped: this level does not generate an explorable facility.");
                return chosen;
            }

            EntranceTeleport entrance = RoundManager.FindMainEntranceScript(false);
            NavMeshHit entranceHit;
            // Requires the main entrance with id 0, its interior-side teleport, and a navmesh
            // point within 5 units. entranceHit.position is the start of every path test that
            // follows.
            if (entrance == null || entrance.entranceId != 0 || entrance.isEntranceToBuilding || entrance.entrancePoint == null || !NavMesh.SamplePosition(entrance.entrancePoint.position, out entranceHit, 5f, -1))
            {
                SafePlugin.Log.LogWarning("Safe placement skipped: no valid interior main entrance / navigation mesh.");
                return chosen;
            }

            // Floors and walls outside the generated dungeon hierarchy are rejected.
            Transform dungeonRoot = GetDungeonRoot(round);
            // Entrance test mode returns early with its own search near the entrance and skips the
            // depth and exit-distance rules.
            if (settings.EntranceTest.Value)
            {
                return SelectEntranceTest(entranceHit.position, entrance.entrancePoint.forward, dungeonRoot);
            }
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Entrance points of every interior-side teleport, including the main entrance.
            // Distance to the nearest of them is both a scoring value and a hard limit.
            Vector3[] exits = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => !e.isEntranceToBuilding && e.entrancePoint != null).Select(e => e.entrancePoint.position).ToArray();
            List<Candidate> candidates = new List<Candidate>();
            // One path object is reused across all AddCandidate calls, because each call reads its
            // corners before the next call overwrites them.
            NavMeshPath scoringPath = new NavMeshPath();

            // Interior AI nodes and a ring of points around each of them.
            GameObject[] aiNodes = round.insideAINodes;
            // At most 128 nodes are seeded, spread evenly over the whole array instead of taken
            // from its start.
            int nodeSeedCount = aiNodes == null ? 0 : Math.Min(aiNodes.Length, MaximumNodeSeeds);
            for (int i = 0; i < nodeSeedCount; i++)
            {
                // With 300 nodes and 128 seeds, i = 127 maps to 127 * 300 / 128 = 297. The long
                // arithmetic keeps the product from overflowing.
                GameObject node = aiNodes[(int)((long)i * aiNodes.Length / nodeSeedCount)];
                if (node == null)
                {
                    continue;
                }
                // r = 0 samples the node itself, and r = 1..4 sample points 1.25 units away at yaw
                // 0, 90, 180 and 270 degrees.
                for (int r = 0; r < 5; r++)
                {
                    Vector3 p = node.transform.position;
                    if (r != 0)
                    {
                        p += Quaternion.Euler(0, (r - 1) * 90, 0) * Vector3.forward * 1.25f;
                    }
                    AddCandidate(candidates, p, 1.5f, entranceHit.position, exits, scoringPath);
                }
            }

            // A wider, randomly rotated ring around the same nodes.
            for (int i = 0; i < nodeSeedCount; i++)
            {
                GameObject node = aiNodes[(int)((long)i * aiNodes.Length / nodeSeedCount)];
                if (node == null)
                {
                    continue;
                }
                // One random yaw is drawn per non-null node, so null nodes also change how much of
                // the generator is used later.
                float yaw = random.Next(0, 360);
                for (int a = 0; a < 6; a++)
                {
                    // Six points 60 degrees apart at 3.5 units, sampled with a tighter 0.75 radius
                    // so they only count where navmesh lies close to the ring.
                    AddCandidate(candidates, node.transform.position + Quaternion.Euler(0, yaw + a * 60f, 0) * Vector3.forward * 3.5f, 0.75f, entranceHit.position, exits, scoringPath);
                }
            }

            // Navigation mesh triangles: each centroid plus a point pulled towards one corner.
            NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
            int triangleCount = triangulation.indices == null ? 0 : triangulation.indices.Length / 3;
            int triangleSeedCount = Math.Min(triangleCount, MaximumTriangleSeeds);
            // A random starting triangle, so that with more triangles than seeds a different
            // evenly spaced subset is visited each seed.
            long triangleStart = triangleCount > 0 ? random.Next(triangleCount) : 0;
            for (int i = 0; i < triangleSeedCount && candidates.Count < MaximumCandidates; i++)
            {
                // Indices wrap past the end. With 1000 triangles, 512 seeds and start 700, i = 511
                // gives (700 + 998) % 1000 = 698, then times 3 for its first index.
                int first = (int)((triangleStart + (long)i * triangleCount / triangleSeedCount) % triangleCount) * 3;
                Vector3 a = triangulation.vertices[triangulation.indices[first]];
                Vector3 b = triangulation.vertices[triangulation.indices[first + 1]];
                Vector3 c = triangulation.vertices[triangulation.indices[first + 2]];
                Vector3 centroid = (a + b + c) / 3f;
                AddCandidate(candidates, centroid, 0.65f, entranceHit.position, exits, scoringPath);
                // The corner cycles through a, b and c as i advances; the second point lies 60
                // percent of the way from the centroid to that corner.
                Vector3 corner = i % 3 == 0 ? a : i % 3 == 1 ? b : c;
                AddCandidate(candidates, centroid * 0.4f + corner * 0.6f, 0.65f, entranceHit.position, exits, scoringPath);
            }

            // A strict pass first, then a fallback pass that drops MinPath and MinExitDistance.
            // The hard exit clearance, reachability and clearance checks still apply in the
            // fallback.
            ChooseFirst(candidates, chosen, settings, entranceHit.position, exits, dungeonRoot, mask, random, false);
            if (chosen.Count == 0)
            {
                ChooseFirst(candidates, chosen, settings, entranceHit.position, exits, dungeonRoot, mask, random, true);
                if (chosen.Count > 0)
                {
                    SafePlugin.Log.LogInfo("Guaranteed safe fallback used: preferred depth/exit distance relaxed; interior reachability and floor/body/door clearance retained.");
                }
            }

            // Extras are only attempted once a first safe exists, so a level never gets extras
            // without a primary placement.
            if (chosen.Count > 0 && desiredSafeCount > 1)
            {
                ChooseExtras(candidates, chosen, desiredSafeCount, settings, entranceHit.position, exits, dungeonRoot, mask, random);
            }

            if (chosen.Count == 0)
            {
                SafePlugin.Log.LogWarning($"Safe placement found no safe-sized reachable floor after bounded fallback ({candidates.Count} candidates); no obstructed or exterior spawn was forced.");
            }
            else if (chosen.Count < desiredSafeCount)
            {
                SafePlugin.Log.LogInfo($"Safe placement kept {chosen.Count}/{desiredSafeCount} requested safes; optional extras had no sufficiently separated indoor floor.");
            }
            return chosen;
        }

        /// <summary>
        /// Prefers the generator's root and falls back to the dungeon generator's own Root. A null
        /// result makes InteriorFloor accept any collider.
        /// </summary>
        private static Transform GetDungeonRoot(RoundManager round)
        {
            if (round.dungeonGenerator == null)
            {
                return null;
            }
            GameObject root = round.dungeonGenerator.Generator != null ? round.dungeonGenerator.Generator.Root : null;
            if (root == null)
            {
                root = round.dungeonGenerator.Root;
            }
            return root != null ? root.transform : null;
        }

        private static void AddCandidate(List<Candidate> candidates, Vector3 point, float radius, Vector3 entry, Vector3[] exits, NavMeshPath path)
        {
            NavMeshHit hit;
            // Skips the point when the cap is reached, when no navmesh lies within the radius, or
            // when the snapped point is within about 0.71 units of an existing candidate (squared
            // distance 0.5).
            if (candidates.Count >= MaximumCandidates || !NavMesh.SamplePosition(point, out hit, radius, -1) || candidates.Any(c => (c.Point - hit.position).sqrMagnitude < 0.5f))
            {
                return;
            }
            // With no exits found, the distance to the entrance stands in for the nearest exit
            // distance.
            float exitDistance = exits.Length == 0 ? Vector3.Distance(entry, hit.position) : exits.Min(e => Vector3.Distance(e, hit.position));
            if (exitDistance < HardExitClearance || !NavMesh.CalculatePath(entry, hit.position, -1, path) || path.status != NavMeshPathStatus.PathComplete)
            {
                return;
            }
            float total = 0f;
            Vector3[] corners = path.corners;
            // Path length is the sum of the straight segments between path corners, so it measures
            // the walk rather than the direct distance.
            for (int i = 1; i < corners.Length; i++)
            {
                total += Vector3.Distance(corners[i - 1], corners[i]);
            }
            candidates.Add(new Candidate { Point = hit.position, Length = total, ExitDistance = exitDistance });
        }

        private static void ChooseFirst(List<Candidate> candidates, List<Pose> chosen, SafeSettings settings, Vector3 entry, Vector3[] exits, Transform dungeonRoot, int mask, System.Random random, bool fallback)
        {
            List<Candidate> ordered = candidates
                .Where(c => CanStillResolve(c) && (fallback || (c.Length >= settings.MinPath.Value && c.ExitDistance >= Math.Max(HardExitClearance, settings.MinExitDistance.Value))))
                .OrderByDescending(c => c.Length)
                .ToList();
            // With 40 filtered candidates and DeepFraction 0.25, bucketSize is 10, giving four
            // depth tiers from longest to shortest path. A fraction that rounds to zero still
            // gives buckets of one.
            int bucketSize = Math.Max(1, (int)Math.Ceiling(ordered.Count * settings.DeepFraction.Value));
            for (int start = 0; start < ordered.Count; start += bucketSize)
            {
                // A Fisher-Yates shuffle restricted to one bucket, so order changes inside a depth
                // tier but deeper tiers always come first.
                for (int i = Math.Min(start + bucketSize, ordered.Count) - 1; i > start; i--)
                {
                    int swap = random.Next(start, i + 1);
                    Candidate candidate = ordered[i];
                    ordered[i] = ordered[swap];
                    ordered[swap] = candidate;
                }
            }
            for (int start = 0; start < ordered.Count; start += bucketSize)
            {
                // Inside each bucket every candidate is tried wall-backed first, then as clear
                // floor, before the next shallower bucket is tried. Depth therefore outranks the
                // wall preference.
                for (int preferWall = 0; preferWall < 2; preferWall++)
                {
                    for (int i = start; i < Math.Min(start + bucketSize, ordered.Count); i++)
                    {
                        Candidate candidate = ordered[i];
                        bool wall = preferWall == 0;
                        Pose selected;
                        float length, exitDistance;
                        // Thresholds are checked again on the resolved values, because a
                        // wall-backed pose moves the point and recomputes its path length and exit
                        // distance.
                        if (ResolvePose(candidate, entry, exits, dungeonRoot, mask, random, wall, out selected, out length, out exitDistance) && (fallback || (length >= settings.MinPath.Value && exitDistance >= Math.Max(HardExitClearance, settings.MinExitDistance.Value))))
                        {
                            chosen.Add(selected);
                            SafePlugin.Log.LogInfo($"First safe placement{(fallback ? " fallback" : "")}: path {length:F1}m from entrance, {(wall ? "wall-backed" : "clear-floor fallback")}, {candidates.Count} reachable indoor candidates.");
                            return;
                        }
                    }
                }
            }
        }

        private static void ChooseExtras(List<Candidate> candidates, List<Pose> chosen, int maximum, SafeSettings settings, Vector3 entry, Vector3[] exits, Transform dungeonRoot, int mask, System.Random random)
        {
            float separation = settings.MinSafeSeparation.Value;
            // A NaN or infinite setting becomes 12, and the result is then clamped to 3..100
            // units.
            if (float.IsNaN(separation) || float.IsInfinity(separation))
            {
                separation = 12f;
            }
            separation = Math.Max(3f, Math.Min(100f, separation));
            float minimumSquared = separation * separation;
            // Candidates are not filtered by depth here. The one behind the first safe stays in
            // the list, and the separation test rejects it.
            List<Candidate> ordered = candidates.Where(CanStillResolve).ToList();
            for (int i = ordered.Count - 1; i > 0; i--)
            {
                int swap = random.Next(0, i + 1);
                Candidate candidate = ordered[i];
                ordered[i] = ordered[swap];
                ordered[swap] = candidate;
            }
            // Pass 0 places only wall-backed poses and pass 1 only clear-floor poses, so a
            // candidate that failed against a wall can still succeed on open floor.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Candidate candidate in ordered)
                {
                    Pose pose;
                    float length;
                    float exitDistance;
                    bool wall = pass == 0;
                    if (!ResolvePose(candidate, entry, exits, dungeonRoot, mask, random, wall, out pose, out length, out exitDistance))
                    {
                        continue;
                    }
                    // Separation is measured against every pose chosen so far, including extras
                    // added earlier in this loop.
                    if (chosen.Any(p => (p.position - pose.position).sqrMagnitude < minimumSquared))
                    {
                        continue;
                    }
                    chosen.Add(pose);
                    SafePlugin.Log.LogInfo($"Extra safe placement: path {length:F1}m from entrance, {(wall ? "wall-backed" : "clear-floor fallback")}, at least {separation:F1}m from other safes.");
                    if (chosen.Count >= maximum)
                    {
                        return;
                    }
                }
            }
        }

        private static bool CanStillResolve(Candidate candidate)
        {
            // False only when both the clear-floor test and the wall test have already run and
            // both failed, so untested candidates stay eligible.
            return !candidate.Tested || candidate.Usable || (!candidate.WallTested || candidate.WallUsable);
        }

        /// <summary>
        /// Runs or reuses the cached test for the chosen mode and copies that mode's cached pose,
        /// length and exit distance. The outputs carry a result only when it returns true. In
        /// clear-floor mode the length is the candidate's original sample length.
        /// </summary>
        private static bool ResolvePose(Candidate candidate, Vector3 entry, Vector3[] exits, Transform dungeonRoot, int mask, System.Random random, bool wall, out Pose placement, out float length, out float exitDistance)
        {
            bool usable = wall
                ? ResolveWall(candidate, entry, exits, dungeonRoot, mask, random)
                : Resolve(candidate, entry, exits, dungeonRoot, mask, random);
            placement = wall ? candidate.WallPlacement : candidate.Placement;
            length = wall ? candidate.WallLength : candidate.Length;
            exitDistance = wall ? candidate.WallExitDistance : candidate.ExitDistance;
            return usable;
        }

        private static bool ResolveWall(Candidate candidate, Vector3 entry, Vector3[] exits, Transform dungeonRoot, int mask, System.Random random)
        {
            if (candidate.WallTested)
            {
                return candidate.WallUsable;
            }
            candidate.WallTested = true;
            // The probe sweep starts from a random one of the 16 directions, so the first
            // acceptable wall differs between seeds.
            int first = random.Next(0, WallProbeDirections);
            // The probe is cast 0.7 units above the sampled point, roughly body height, so low
            // floor clutter does not count as a wall.
            Vector3 origin = candidate.Point + Vector3.up * 0.7f;
            for (int i = 0; i < WallProbeDirections; i++)
            {
                Vector3 forward = Quaternion.Euler(0, ((i + first) % WallProbeDirections) * 22.5f, 0) * Vector3.forward;
                RaycastHit hit;
                // Skips misses, surfaces that are not close to vertical (|normal.y| > 0.15), and
                // colliders outside the dungeon hierarchy.
                if (!Physics.Raycast(origin, forward, out hit, WallSearchDistance, mask, QueryTriggerInteraction.Ignore) || Math.Abs(hit.normal.y) > 0.15f || !InteriorFloor(hit.collider, dungeonRoot))
                {
                    continue;
                }
                Vector3 normal = hit.normal;
                normal.y = 0;
                // After the vertical part is removed, the normal must keep a horizontal length of
                // at least about 0.95 before it is normalized into a facing direction.
                if (normal.sqrMagnitude < 0.9f)
                {
                    continue;
                }
                normal.Normalize();
                // Face away from the wall and stand just in front of it, at the candidate's floor height.
                Quaternion rotation = Quaternion.LookRotation(normal);
                Vector3 outside = hit.point + normal * WallOriginOffset;
                // The height is reset to the candidate's floor level, so Clear's downward ray from
                // 1.25 units above finds floor within its 0.5-unit height tolerance.
                outside.y = candidate.Point.y;
                Vector3 floor;
                // Besides clearance and a verified backing wall, the body must stay at least 2.5
                // units from every exit, and the access point 1.5 units in front of it at least
                // 1.25 units from every exit.
                if (!Clear(outside, rotation, mask, entry, dungeonRoot, out floor) || !BackingWall(floor, rotation, mask, dungeonRoot) || exits.Any(e => Vector3.Distance(e, floor) < HardExitClearance || Vector3.Distance(e, floor + rotation * new Vector3(0, 0, 1.5f)) < 1.25f))
                {
                    continue;
                }
                // The path is recomputed to the snapped floor point, because the wall offset can
                // move it off the original candidate's route.
                NavMeshPath path = new NavMeshPath();
                if (!NavMesh.CalculatePath(entry, floor, -1, path) || path.status != NavMeshPathStatus.PathComplete)
                {
                    continue;
                }
                float total = 0f;
                for (int p = 1; p < path.corners.Length; p++)
                {
                    total += Vector3.Distance(path.corners[p - 1], path.corners[p]);
                }
                candidate.WallPlacement = new Pose(floor, rotation);
                candidate.WallLength = total;
                // The exit distance is taken again from the wall-snapped point, matching how
                // AddCandidate scores sample points.
                candidate.WallExitDistance = exits.Length == 0 ? Vector3.Distance(entry, floor) : exits.Min(e => Vector3.Distance(e, floor));
                candidate.WallUsable = true;
                return true;
            }
            return false;
        }

        private static bool BackingWall(Vector3 floor, Quaternion rotation, int mask, Transform dungeonRoot)
        {
            // Rays at both sides and at a low and a high point must all hit an upright interior
            // wall directly behind the body, at the expected offset.
            Vector3 backward = rotation * Vector3.forward;
            float[] lateral = { -0.4f, 0.4f };
            float[] heights = { 0.22f, 1.2f };
            for (int i = 0; i < lateral.Length; i++)
            {
                for (int h = 0; h < heights.Length; h++)
                {
                    RaycastHit hit;
                    // Four rays, from left and right at low and high points, are cast toward the
                    // wall over a range of 0.7 units.
                    if (!Physics.Raycast(floor + rotation * new Vector3(lateral[i], heights[h], 0), -backward, out hit, 0.7f, mask, QueryTriggerInteraction.Ignore))
                    {
                        return false;
                    }
                    // Each hit must be upright, face the pose's forward within about 25 degrees
                    // (dot product at least 0.9), lie 0.41–0.53 units away, and belong to the
                    // dungeon. For example, a hit at 0.55 fails.
                    if (Math.Abs(hit.normal.y) > 0.15f || Vector3.Dot(hit.normal, backward) < 0.9f || Math.Abs(hit.distance - WallOriginOffset) > 0.06f || !InteriorFloor(hit.collider, dungeonRoot))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool Resolve(Candidate candidate, Vector3 entry, Vector3[] exits, Transform dungeonRoot, int mask, System.Random random)
        {
            if (candidate.Tested)
            {
                return candidate.Usable;
            }
            candidate.Tested = true;
            // Eight yaws 45 degrees apart, starting at a random one; the first yaw that passes is
            // cached and later calls return it.
            int first = random.Next(0, 8);
            for (int i = 0; i < 8; i++)
            {
                Quaternion rotation = Quaternion.Euler(0, ((i + first) % 8) * 45f, 0);
                Vector3 floor;
                if (!Clear(candidate.Point, rotation, mask, entry, dungeonRoot, out floor) || exits.Any(e => Vector3.Distance(e, floor) < HardExitClearance || Vector3.Distance(e, floor + rotation * new Vector3(0, 0, 1.5f)) < 1.25f))
                {
                    continue;
                }
                candidate.Placement = new Pose(floor, rotation);
                candidate.Usable = true;
                break;
            }
            return candidate.Usable;
        }

        private static List<Pose> SelectEntranceTest(Vector3 entrance, Vector3 entranceForward, Transform dungeonRoot)
        {
            List<Pose> chosen = new List<Pose>();
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            NavMeshPath path = new NavMeshPath();
            entranceForward.y = 0;
            if (entranceForward.sqrMagnitude < 0.01f)
            {
                entranceForward = Vector3.forward;
            }
            entranceForward.Normalize();

            // Look for indoor floor a short walk from the main entrance; no depth or exit-distance
            // preferences apply here.
            List<Candidate> candidates = new List<Candidate>();
            // Rings from 3 to 9 units in 0.75 steps (nine rings) times 24 directions 15 degrees
            // apart give 216 sample points around the entrance.
            for (float distance = 3f; distance <= 9f; distance += 0.75f)
            {
                for (int angle = 0; angle < 24; angle++)
                {
                    Vector3 p = entrance + Quaternion.Euler(0, angle * 15, 0) * entranceForward * distance;
                    NavMeshHit hit;
                    if (!NavMesh.SamplePosition(p, out hit, 0.65f, -1) || Vector3.Distance(hit.position, entrance) < HardExitClearance || !NavMesh.CalculatePath(entrance, hit.position, -1, path) || path.status != NavMeshPathStatus.PathComplete)
                    {
                        continue;
                    }
                    float total = 0f;
                    Vector3[] corners = path.corners;
                    for (int i = 1; i < corners.Length; i++)
                    {
                        total += Vector3.Distance(corners[i - 1], corners[i]);
                    }
                    // Keeps only points within a 13-unit walk, and drops points within about 0.39
                    // units of an earlier one (squared distance 0.15).
                    if (total <= 13f && !candidates.Any(c => (c.Point - hit.position).sqrMagnitude < 0.15f))
                    {
                        candidates.Add(new Candidate { Point = hit.position, Length = total });
                    }
                }
            }
            // The shortest walk is tried first, so the test safe lands as close to the entrance as
            // the checks allow.
            foreach (Candidate candidate in candidates.OrderBy(c => c.Length))
            {
                Vector3 away = entrance - candidate.Point;
                away.y = 0;
                // At offset 0 the pose's forward points toward the entrance, and the offsets then
                // fan out on both sides up to facing directly away.
                float awayYaw = Quaternion.LookRotation(away).eulerAngles.y;
                foreach (float offset in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
                {
                    Quaternion rotation = Quaternion.Euler(0, awayYaw + offset, 0);
                    Vector3 floor;
                    if (!Clear(candidate.Point, rotation, mask, entrance, dungeonRoot, out floor))
                    {
                        continue;
                    }
                    Vector3 validationCenter = floor + rotation * new Vector3(0, 0, 1.5f);
                    // Neither the body nor its access area may block the main entrance.
                    if (Vector3.Distance(floor, entrance) < HardExitClearance || Vector3.Distance(validationCenter, entrance) < 1f)
                    {
                        continue;
                    }
                    chosen.Add(new Pose(floor, rotation));
                    SafePlugin.Log.LogInfo($"Entrance test safe placement: {candidate.Length:F1}m walking path from interior main entrance at {floor}.");
                    return chosen;
                }
            }
            SafePlugin.Log.LogWarning($"Entrance test safe placement skipped: {candidates.Count} reachable candidates, no clear floor/body/door space within 9m.");
            return chosen;
        }

        private static bool Clear(Vector3 p, Quaternion q, int mask, Vector3 entry, Transform dungeonRoot, out Vector3 floor)
        {
            floor = p;
            RaycastHit floorHit;
            // Casts down 2.5 units from 1.25 above p. The surface must be within about 11 degrees
            // of level (dot 0.98), within 0.5 units of p's height, and inside the dungeon.
            if (!Physics.Raycast(p + Vector3.up * 1.25f, Vector3.down, out floorHit, 2.5f, mask, QueryTriggerInteraction.Ignore) || Vector3.Dot(floorHit.normal, Vector3.up) < 0.98f || Math.Abs(floorHit.point.y - p.y) > 0.5f || !InteriorFloor(floorHit.collider, dungeonRoot))
            {
                return false;
            }
            // The pose is raised 0.015 units above the hit so the body does not start embedded in
            // the floor.
            floor = floorHit.point + Vector3.up * 0.015f;
            // The first box is the safe's body, centered 0.12 forward; the second is the access
            // area centered 1.25 forward. Any overlap with the mask rejects the pose.
            if (Physics.CheckBox(floor + q * new Vector3(0, 0.7f, 0.12f), new Vector3(0.51f, 0.6f, 0.53f), q, mask, QueryTriggerInteraction.Ignore) || Physics.CheckBox(floor + q * new Vector3(0, 0.7f, 1.25f), new Vector3(0.68f, 0.6f, 0.65f), q, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The body and the area a player must stand in each need flat interior floor at the
            // same height.
            Vector3[] offsets = {
                new Vector3(-0.46f, 0f, -0.3f), new Vector3(0.46f, 0f, -0.3f), new Vector3(-0.46f, 0f, 0.55f), new Vector3(0.46f, 0f, 0.55f),
                new Vector3(0f, 0f, 1.5f), new Vector3(-0.25f, 0f, 1.25f), new Vector3(0.25f, 0f, 1.25f), new Vector3(-0.25f, 0f, 1.75f), new Vector3(0.25f, 0f, 1.75f)
            };
            // The first four offsets are body corners and the last five cover the access area.
            // Each probe, cast down 0.8 units from 0.45 up, must land within 0.12 of the main
            // floor height.
            for (int i = 0; i < offsets.Length; i++)
            {
                RaycastHit probe;
                if (!Physics.Raycast(floor + q * offsets[i] + Vector3.up * 0.45f, Vector3.down, out probe, 0.8f, mask, QueryTriggerInteraction.Ignore) || Math.Abs(probe.point.y - floorHit.point.y) > 0.12f || Vector3.Dot(probe.normal, Vector3.up) < 0.98f || !InteriorFloor(probe.collider, dungeonRoot))
                {
                    return false;
                }
            }
            NavMeshPath pathToDoor = new NavMeshPath();
            NavMeshPath pathToArea = new NavMeshPath();
            NavMeshHit center;
            // The access center 1.5 units in front must snap to navmesh within about 0.51 units,
            // and both that point and the body point need complete paths from the entry.
            if (!NavMesh.SamplePosition(floor + q * new Vector3(0, 0, 1.5f), out center, 0.5f, -1) || (center.position - (floor + q * new Vector3(0, 0, 1.5f))).sqrMagnitude >= 0.26f || !NavMesh.CalculatePath(entry, center.position, -1, pathToDoor) || pathToDoor.status != NavMeshPathStatus.PathComplete || !NavMesh.CalculatePath(entry, floor, -1, pathToArea) || pathToArea.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }
            return true;
        }

        private static bool InteriorFloor(Collider collider, Transform dungeonRoot)
        {
            // A null root accepts any collider, even a null one; otherwise the collider must be
            // the root or one of its descendants.
            return dungeonRoot == null || (collider != null && (collider.transform == dungeonRoot || collider.transform.IsChildOf(dungeonRoot)));
        }
    }
}
