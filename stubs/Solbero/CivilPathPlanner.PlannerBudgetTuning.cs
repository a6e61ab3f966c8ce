// Stand-in for the planner's physical route search (PlannerBudgetTuning): a one-shot A* over a
// 0.82 m grid around start and goal whose cells are probed for body clearance, fire, standing
// bodies and doorways, followed by line-of-sight smoothing.
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class CivilPathPlanner
    {
        private const float CellSize = 0.82f;
        private const int MaxCells = 11000;
        private const int MaxExpandedNodes = 12000;

        // Grid buffers, shared by every search and grown as needed.
        private static bool[] _evaluated = new bool[0], _walkable = new bool[0], _closed = new bool[0], _doorCell = new bool[0];
        private static Vector3[] _nudge = new Vector3[0];
        private static float[] _heights = new float[0], _costs = new float[0];
        private static int[] _parents = new int[0];

        /// <summary>Characters standing still near the route; their cells are refused.</summary>
        private static readonly List<Character> StandingBodies = new List<Character>();
        private static bool _standingBodyMattered;
        private static readonly List<Vector3> Hazards = new List<Vector3>();
        private static readonly List<Vector3> Doorways = new List<Vector3>();

        // Why cells were refused or taken, for the last grid.
        private static int _cellsAtDoorways, _refusedFire, _refusedBody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryBuildPath(Vector3 start, Vector3 goal, Transform mover, string actor, ref List<Vector3> path, bool allowPartial, float budgetMs)
        {
            Stopwatch clock = Stopwatch.StartNew();
            path = null;
            GatherStandingBodies(start, goal, mover);
            float direct = DistanceXZ(start, goal);
            float padding = Mathf.Clamp(direct * 0.58f, 8f, 24f);
            float minX = Mathf.Min(start.x, goal.x) - padding, maxX = Mathf.Max(start.x, goal.x) + padding;
            float minZ = Mathf.Min(start.z, goal.z) - padding, maxZ = Mathf.Max(start.z, goal.z) + padding;
            CollectHazards(minX, maxX, minZ, maxZ, start, goal);
            CollectDoorways(minX, maxX, minZ, maxZ, start.y);
            float cell = CellSize;
            int cells = (Mathf.CeilToInt((maxX - minX) / cell) + 1) * (Mathf.CeilToInt((maxZ - minZ) / cell) + 1);
            if (cells > MaxCells) cell *= Mathf.Sqrt(cells / (float)MaxCells);
            minX = start.x - Mathf.Ceil((start.x - minX) / cell) * cell;
            minZ = start.z - Mathf.Ceil((start.z - minZ) / cell) * cell;
            int width = Mathf.CeilToInt((maxX - minX) / cell) + 1, height = Mathf.CeilToInt((maxZ - minZ) / cell) + 1;
            int startNode = Mathf.RoundToInt((start.z - minZ) / cell) * width + Mathf.RoundToInt((start.x - minX) / cell);
            int endNode = -1, bestNode = -1;
            bool partial = false;
            for (int attempt = 0; attempt < 2 && endNode < 0; attempt++)
            {
                _standingBodyMattered = false;
                ResetGrid(width * height);
                _evaluated[startNode] = _walkable[startNode] = true;
                _heights[startNode] = start.y;
                _costs[startNode] = 0f;
                var open = new SortedSet<(float, int)> { (direct, startNode) };
                float bestDistance = float.MaxValue;
                int expanded = 0;
                while (open.Count > 0 && expanded < MaxExpandedNodes)
                {
                    int node = open.Min.Item2;
                    open.Remove(open.Min);
                    if (_closed[node]) continue;
                    _closed[node] = true;
                    expanded++;
                    int x = node % width, z = node / width;
                    Vector3 point = NodePoint(node, x, z, minX, minZ, cell, _heights[node]);
                    float distance = DistanceXZ(point, goal);
                    if (distance < bestDistance) { bestDistance = distance; bestNode = node; }
                    if (distance <= cell * 1.5f && SegmentClear(point, goal, mover, cell)) { endNode = node; break; }
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            int nx = x + dx, nz = z + dz;
                            if ((dx == 0 && dz == 0) || nx < 0 || nx >= width || nz < 0 || nz >= height) continue;
                            int next = nz * width + nx;
                            float expected = _heights[node];
                            if (_closed[next] || !EvaluateNode(next, nx, nz, minX, minZ, cell, expected, mover, _evaluated, _walkable, _heights)) continue;
                            bool diagonal = dx != 0 && dz != 0;
                            if (diagonal && (!EvaluateNode(z * width + nx, nx, z, minX, minZ, cell, expected, mover, _evaluated, _walkable, _heights)
                                || !EvaluateNode(nz * width + x, x, nz, minX, minZ, cell, expected, mover, _evaluated, _walkable, _heights))) continue;
                            float step = diagonal ? cell * 1.414214f : cell;
                            float wade = ZoneSystem.instance != null && _heights[next] < ZoneSystem.instance.m_waterLevel ? step * 5f : 0f;
                            float cost = _costs[node] + step + Mathf.Abs(_heights[next] - _heights[node]) * 1.5f + wade + (_doorCell[next] ? 4f : 0f);
                            if (cost >= _costs[next]) continue;
                            _costs[next] = cost;
                            _parents[next] = node;
                            open.Add((cost + DistanceXZ(NodePoint(next, nx, nz, minX, minZ, cell, _heights[next]), goal), next));
                        }
                    // The budget is checked after each expanded node.
                    if (clock.Elapsed.TotalMilliseconds >= budgetMs) break;
                }
                if (endNode < 0 && allowPartial && bestNode >= 0 && bestNode != startNode && direct - bestDistance >= Mathf.Max(3f, direct * 0.25f))
                {
                    endNode = bestNode;
                    partial = true;
                }
                if (endNode < 0 && _standingBodyMattered) StandingBodies.Clear();
                else break;
            }
            StandingBodies.Clear();
            if (endNode < 0) return false;

            List<Vector3> raw = new List<Vector3>();
            if (!partial) raw.Add(goal);
            for (int node = endNode; node >= 0 && node != startNode; node = _parents[node])
                raw.Add(NodePoint(node, node % width, node / width, minX, minZ, cell, _heights[node]));
            raw.Add(start);
            raw.Reverse();
            List<Vector3> smooth = new List<Vector3> { raw[0] };
            for (int anchor = 0; anchor < raw.Count - 1;)
            {
                int chosen = anchor + 1;
                for (int candidate = Mathf.Min(raw.Count - 1, anchor + 12); candidate > anchor + 1; candidate--)
                    if (SegmentClear(raw[anchor], raw[candidate], mover, cell)) { chosen = candidate; break; }
                smooth.Add(raw[chosen]);
                anchor = chosen;
            }
            if (DistanceXZ(smooth[0], start) < 0.65f) smooth.RemoveAt(0);
            if (smooth.Count == 0) return false;
            path = smooth;
            return true;
        }

        /// <summary>Characters other than the mover standing still within reach of the route.</summary>
        public static void GatherStandingBodies(Vector3 start, Vector3 goal, Transform mover)
        {
            StandingBodies.Clear();
            float reach = DistanceXZ(start, goal) + 8f;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && (mover == null || !c.transform.IsChildOf(mover.root)) && c.GetVelocity().sqrMagnitude < 0.01f
                    && DistanceXZ(c.transform.position, start) <= reach) StandingBodies.Add(c);
        }

        /// <summary>Fires inside the search box.</summary>
        public static void CollectHazards(float minX, float maxX, float minZ, float maxZ, Vector3 start, Vector3 goal)
        {
            Hazards.Clear();
            foreach (Fireplace fire in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                Vector3 p = fire.transform.position;
                if (p.x >= minX && p.x <= maxX && p.z >= minZ && p.z <= maxZ) Hazards.Add(p);
            }
        }

        /// <summary>Doors inside the search box, about the given height.</summary>
        public static void CollectDoorways(float minX, float maxX, float minZ, float maxZ, float aboutHeight)
        {
            Doorways.Clear();
            foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                Vector3 p = door.transform.position;
                if (p.x >= minX && p.x <= maxX && p.z >= minZ && p.z <= maxZ && Mathf.Abs(p.y - aboutHeight) <= 3f) Doorways.Add(p);
            }
        }

        /// <summary>Probes one grid cell once: walkable when clear of fire and standing bodies and
        /// the body fits, or only a door is in the way. Fills heights[node] (flat ground).</summary>
        public static bool EvaluateNode(int node, int x, int z, float minX, float minZ, float cellSize, float expectedHeight, Transform mover, bool[] evaluated, bool[] walkable, float[] heights)
        {
            if (evaluated[node]) return walkable[node];
            evaluated[node] = true;
            heights[node] = expectedHeight;
            Vector3 point = NodePoint(node, x, z, minX, minZ, cellSize, expectedHeight);
            bool ok = false;
            if (Hazards.Exists(h => DistanceXZ(h, point) < 1.5f)) _refusedFire++;
            else if (StandingBodies.Exists(c => c != null && DistanceXZ(c.transform.position, point) < c.GetRadius() + cellSize * 0.5f))
            {
                _standingBodyMattered = true;
                _refusedBody++;
            }
            else if (HasBodyClearance(point, mover)) ok = true;
            else if (NearDoorway(point) && BlockedOnlyByDoor(point, mover))
            {
                _doorCell[node] = ok = true;
                _cellsAtDoorways++;
            }
            else _refusedBody++;
            walkable[node] = ok;
            return ok;
        }

        /// <summary>True when the body fits (or only a door blocks it) all along the segment.</summary>
        public static bool SegmentClear(Vector3 from, Vector3 to, Transform mover, float cellSize)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(DistanceXZ(from, to) / (cellSize * 0.5f)));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / (float)steps);
                if (!HasBodyClearance(p, mover) && !(NearDoorway(p) && BlockedOnlyByDoor(p, mover))) return false;
            }
            return true;
        }

        public static Vector3 NodePoint(int node, int x, int z, float minX, float minZ, float cellSize, float y)
        {
            return new Vector3(minX + x * cellSize, y, minZ + z * cellSize);
        }

        private static bool NearDoorway(Vector3 p) { return Doorways.Exists(d => DistanceXZ(d, p) < 1.5f); }

        private static void ResetGrid(int total)
        {
            if (_evaluated.Length < total)
            {
                int capacity = Mathf.NextPowerOfTwo(total);
                _evaluated = new bool[capacity]; _walkable = new bool[capacity]; _closed = new bool[capacity]; _doorCell = new bool[capacity];
                _nudge = new Vector3[capacity]; _heights = new float[capacity]; _costs = new float[capacity]; _parents = new int[capacity];
            }
            for (int i = 0; i < total; i++)
            {
                _evaluated[i] = _walkable[i] = _closed[i] = _doorCell[i] = false;
                _nudge[i] = Vector3.zero;
                _heights[i] = 0f;
                _costs[i] = float.MaxValue;
                _parents[i] = -1;
            }
            _cellsAtDoorways = _refusedFire = _refusedBody = 0;
        }

        private static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    }
}
