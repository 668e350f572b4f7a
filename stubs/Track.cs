// Stand-in for the host game's track model (namespace Track): nodes joined by straight segments, places
// on them that face one way, spans and the route search. Not the game's code. Positions are game coordinates.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Track
{
    public class TrackNode
    {
        public Vector3 position;
        public TrackNode(Vector3 position) { this.position = position; }
    }

    public class TrackSegment
    {
        public enum End { A, B }

        internal readonly TrackNode a, b;

        public TrackSegment(TrackNode a, TrackNode b)
        {
            this.a = a;
            this.b = b;
        }

        public TrackNode NodeForEnd(End end) => end == End.A ? a : b;
        public float GetLength() => Mathf.Sqrt((b.position - a.position).sqrMagnitude);
        // How far the place `distance` from A lies from the given end.
        internal float To(End end, float distance) => end == End.A ? distance : GetLength() - distance;
    }

    // A place on a segment, `distance` from its A end, facing toward `end`.
    public struct Location
    {
        public TrackSegment segment;
        public float distance;
        public TrackSegment.End end;

        public Location(TrackSegment segment, float distance, TrackSegment.End end)
        {
            this.segment = segment;
            this.distance = distance;
            this.end = end;
        }

        public Location Flipped() => new Location(segment, distance, end == TrackSegment.End.A ? TrackSegment.End.B : TrackSegment.End.A);
    }

    public class Graph
    {
        private static readonly TrackSegment.End[] Ends = { TrackSegment.End.A, TrackSegment.End.B };
        private readonly List<TrackSegment> _segments = new List<TrackSegment>();

        public Graph Current => this;

        public TrackSegment Add(TrackNode a, TrackNode b)
        {
            var s = new TrackSegment(a, b);
            _segments.Add(s);
            return s;
        }

        public IReadOnlyList<TrackSegment> SegmentsConnectedTo(TrackNode node) => _segments.Where(s => s.a == node || s.b == node).ToList();

        public Vector3 GetPosition(Location l) =>
            l.segment.a.position + (l.segment.b.position - l.segment.a.position) * (l.distance / l.segment.GetLength());

        // Moves the way the location faces; at a switch the straightest way on is taken. Past the end of the track it throws.
        public Location LocationByMoving(Location l, float distance, bool checkSwitchAgainstMovement, bool stopAtEndOfTrack)
        {
            while (true)
            {
                float room = l.segment.To(l.end, l.distance);
                if (distance <= room)
                    return new Location(l.segment, l.end == TrackSegment.End.B ? l.distance + distance : l.distance - distance, l.end);
                distance -= room;
                TrackNode node = l.segment.NodeForEnd(l.end);
                Vector3 heading = node.position - l.segment.NodeForEnd(l.Flipped().end).position;
                TrackSegment next = SegmentsConnectedTo(node).Where(s => s != l.segment)
                    .OrderByDescending(s => Vector3.Dot(Far(s, node).position - node.position, heading) / s.GetLength()).FirstOrDefault();
                if (next == null) throw new InvalidOperationException("moved past the end of the track");
                l = next.a == node ? new Location(next, 0f, TrackSegment.End.B) : new Location(next, next.GetLength(), TrackSegment.End.A);
            }
        }

        private static TrackNode Far(TrackSegment s, TrackNode node) => s.a == node ? s.b : s.a;

        public Location LocationOrientedToward(Location at, Location toward) =>
            new Location(at.segment, at.distance, Length(Route(at, toward, TrackSegment.End.A)) <= Length(Route(at, toward, TrackSegment.End.B))
                ? TrackSegment.End.A : TrackSegment.End.B);

        public float GetDistanceBetweenClose(Location a, Location b)
        {
            float d = Length(Route(a, b));
            if (float.IsInfinity(d)) throw new InvalidOperationException("no track joins the two locations");
            return d;
        }

        internal static float Length(List<(TrackSegment s, float from, float to)> route) =>
            route == null ? float.PositiveInfinity : route.Sum(leg => Math.Abs(leg.to - leg.from));

        // The point `along` metres down the route.
        internal Vector3 Along(List<(TrackSegment s, float from, float to)> route, float along)
        {
            foreach ((TrackSegment s, float from, float to) in route)
            {
                float len = Math.Abs(to - from);
                if (along <= len)
                    return GetPosition(new Location(s, from + Math.Sign(to - from) * along, TrackSegment.End.A));
                along -= len;
            }
            (TrackSegment last, _, float end) = route[route.Count - 1];
            return GetPosition(new Location(last, end, TrackSegment.End.A));
        }

        // The shortest way along the track from a to b, leaving a toward `first` when it is given: the legs
        // (segment, from, to), or null where no track joins them.
        internal List<(TrackSegment s, float from, float to)> Route(Location a, Location b, TrackSegment.End? first = null)
        {
            var cost = new Dictionary<TrackNode, float>();
            var prev = new Dictionary<TrackNode, (TrackNode node, TrackSegment s)>();
            foreach (TrackSegment.End e in Ends)
                if (first == null || first == e)
                    cost[a.segment.NodeForEnd(e)] = a.segment.To(e, a.distance);
            var open = new HashSet<TrackNode>(cost.Keys);
            while (open.Count > 0)
            {
                TrackNode n = open.OrderBy(x => cost[x]).First();
                open.Remove(n);
                foreach (TrackSegment s in SegmentsConnectedTo(n))
                {
                    TrackNode o = Far(s, n);
                    float c = cost[n] + s.GetLength();
                    if (cost.TryGetValue(o, out float old) && old <= c) continue;
                    cost[o] = c;
                    prev[o] = (n, s);
                    open.Add(o);
                }
            }

            float best = float.PositiveInfinity;
            TrackSegment.End? via = null;
            if (b.segment == a.segment && (first == null || (first == TrackSegment.End.B) == (b.distance >= a.distance)))
                best = Math.Abs(b.distance - a.distance);
            foreach (TrackSegment.End e in Ends)
                if (cost.TryGetValue(b.segment.NodeForEnd(e), out float c) && c + b.segment.To(e, b.distance) < best)
                {
                    best = c + b.segment.To(e, b.distance);
                    via = e;
                }
            if (float.IsInfinity(best)) return null;
            var legs = new List<(TrackSegment s, float from, float to)>();
            if (via == null)
            {
                legs.Add((a.segment, a.distance, b.distance));
                return legs;
            }
            float At(TrackSegment s, TrackNode node) => node == s.a ? 0f : s.GetLength();
            TrackNode at = b.segment.NodeForEnd(via.Value);
            legs.Add((b.segment, At(b.segment, at), b.distance));
            while (prev.TryGetValue(at, out var p))
            {
                legs.Insert(0, (p.s, At(p.s, p.node), At(p.s, at)));
                at = p.node;
            }
            legs.Insert(0, (a.segment, a.distance, At(a.segment, at)));
            return legs;
        }
    }

    public class TrackSpan : MonoBehaviour
    {
        public string id;
        public Location? lower;
        public Location? upper;

        private static Graph G => TrainController.Shared.Graph;

        public bool IsValid => lower.HasValue && upper.HasValue;
        public float Length => G.GetDistanceBetweenClose(lower.Value, upper.Value);
        public Vector3 GetCenterPoint()
        {
            var route = G.Route(lower.Value, upper.Value);
            return G.Along(route, Graph.Length(route) / 2f);
        }
        public IEnumerable<TrackSegment> GetSegments() => G.Route(lower.Value, upper.Value).Select(leg => leg.s).Distinct();

        public bool Contains(Location l) =>
            Graph.Length(G.Route(lower.Value, l)) + Graph.Length(G.Route(l, upper.Value)) <= Length + 0.01f;
    }
}

namespace Track.Search
{
    public static class RouteSearchPoints
    {
        // Points every `spacing` along the route from `from` to `to`; none where no track joins them.
        public static void FindPoints(Graph graph, Location from, Location to, float spacing, string tag, List<Vector3> points, object options)
        {
            var route = graph.Route(from, to);
            if (route == null) return;
            float length = Graph.Length(route);
            for (float d = 0f; d <= length; d += spacing)
                points.Add(graph.Along(route, d));
        }
    }
}
