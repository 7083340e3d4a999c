// Stand-in for the Unity engine's navigation (UnityEngine.AI): a navmesh of the triangles the game bakes, queries and obstacles.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshObstacleShape { Capsule, Box }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public bool carving { get; set; }
    }

    public static class NavMesh
    {
        static readonly List<Vector3> vertices = new List<Vector3>();
        static readonly List<int> indices = new List<int>();
        // How far off the mesh a path end may lie and still be mapped onto it.
        const float PathEndTolerance = .5f;

        /// <summary>Host side: the game bakes walkable triangles when a level is generated.</summary>
        public static void AddTriangles(Vector3[] triangleVertices, int[] triangleIndices)
        {
            foreach (int index in triangleIndices) indices.Add(vertices.Count + index);
            vertices.AddRange(triangleVertices);
        }

        /// <summary>Host side: the baked mesh is dropped with its level.</summary>
        public static void RemoveAllNavMeshData()
        {
            vertices.Clear();
            indices.Clear();
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                Vector3 point = Closest(sourcePosition, vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]]);
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance > best) continue;
                best = distance;
                hit = new NavMeshHit { position = point };
                found = true;
            }
            return found;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The facility is one walkable floor, so a path between two ends on it is the straight walk.
            bool complete = SamplePosition(sourcePosition, out NavMeshHit from, PathEndTolerance, areaMask) & SamplePosition(targetPosition, out NavMeshHit to, PathEndTolerance, areaMask);
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            path.corners = complete ? new[] { from.position, to.position } : new Vector3[0];
            return complete;
        }

        public static NavMeshTriangulation CalculateTriangulation()
        {
            return new NavMeshTriangulation { vertices = vertices.ToArray(), indices = indices.ToArray() };
        }

        // Closest point on a triangle, by which of its regions the point projects into.
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float denominator = 1 / (va + vb + vc);
            return a + ab * (vb * denominator) + ac * (vc * denominator);
        }
    }
}
