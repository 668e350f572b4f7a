using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Track;

namespace RadialLogYard
{
    // Moves the cut of log cars on the crane and storage spans so each car comes under the crane in turn.
    //
    // Only log cars are moved, and only once the cut has stood still for a while and the cranes are clear.
    //
    // Two layouts:
    //  storage on the same track as the crane: the cut slides up so its head car is under the crane; a
    //    done head car goes to the far end of the cut and the rest close up behind it.
    //  storage on another track: one car at a time is driven across to the crane and, once done, back to
    //    the far end of the cut.
    internal class Mover
    {
        /// <summary>
        /// Seconds the same cars must stand still before a move.
        /// </summary>
        private const float Settle = 10f;
        private const float Blocked = 30f;   // longest a refused move waits before trying again (s)
        private const float Rescan = 30f;   // how often the spans are re-read if nothing changed
        private const float Near = 300f;
        private const float DoneUnload = 0.01f;   // a car takes part until this much of it has gone
        private const float DoneLoad = 0.99f;     // and until it is this full again
        /// <summary>
        /// Gap in metres left past the tail before the room check starts.
        /// </summary>
        private const float Room = 1f;

        private readonly Yard _yard;

        private Model.Ops.Industry _industry;
        private TrackSpan _crane, _storage;
        private bool _same;
        private int _mode;                       // +1 cars unloaded under the crane, -1 cars loaded
        private float _since;
        private string _sig;
        private string _firstId;
        private string _wait;
        private string _spansNote;
        private bool _doneLogged;
        private float _nextScan = -1f;
        private float _blockedUntil = -1f;

        private static TrainController TC => TrainController.Shared;
        private static Graph G => TrainController.Shared.Graph;

        public Mover(Yard yard) { _yard = yard; }

        // The -crane span nearest the yard start, its matching -storage span, and whether the crane span
        // is on the industry's log unloader or loader. Re-read when the industry changes, or every 30 s.
        public void Spans(Model.Ops.Industry ind, Vector3 yardWorld, float now, bool industryChanged)
        {
            if (!industryChanged && now < _nextScan) return;
            _nextScan = now + Rescan;
            _industry = ind;

            Vector3 yardGame = Helpers.WorldTransformer.WorldToGame(yardWorld);
            TrackSpan crane = null, store = null;
            string prefix = null;
            // best is a squared distance: Near is 300 m, about 984 ft, so only -crane
            // spans whose centre is within 300 m horizontally of the yard start qualify, and the
            // nearest one wins.
            float best = Near * Near;                       // start within 300 m of the yard start
            TrackSpan[] all = UnityEngine.Object.FindObjectsByType<TrackSpan>(FindObjectsSortMode.None);
            var storages = new Dictionary<string, TrackSpan>();
            foreach (TrackSpan s in all)
            {
                if (s == null || string.IsNullOrEmpty(s.id) || !s.IsValid) continue;
                string id = s.id.ToLowerInvariant();
                // "-storage" is 8 characters, so storage spans are keyed by the text before it; if
                // two spans share a prefix, the later one found replaces the earlier.
                if (id.EndsWith("-storage")) { storages[id.Substring(0, id.Length - 8)] = s; continue; }
                if (!id.EndsWith("-crane")) continue;
                Vector3 c = s.GetCenterPoint();
                float dx = c.x - yardGame.x, dz = c.z - yardGame.z;
                float d = dx * dx + dz * dz;
                if (d >= best) continue;
                // "-crane" is 6 characters; prefix is used to look up the matching
                // storage span.
                best = d; crane = s; prefix = id.Substring(0, id.Length - 6);
            }
            if (crane != null) storages.TryGetValue(prefix, out store);

            int mode = 0;
            bool obsolete = false;
            if (crane != null)
                foreach (Model.Ops.IndustryComponent c in ind.Components)
                {
                    if (c is null || c.trackSpans is null) continue;
                    bool mine = Array.IndexOf(c.trackSpans, crane) >= 0;
                    // A storage span listed on any component is noted in the log. It does not stop
                    // moves.
                    if (store != null && Array.IndexOf(c.trackSpans, store) >= 0) obsolete = true;
                    if (!mine) continue;
                    // If several components list the crane span, the last log one found sets the
                    // mode.
                    if (c is Model.Ops.IndustryUnloader unloader && unloader.loadId == Yard.LoadId) mode = +1;
                    else if (c is Model.Ops.IndustryLoaderBase loader && loader.loadId == Yard.LoadId) mode = -1;
                }
            bool same = crane != null && store != null && SameTrack(crane, store);

            string what = crane == null && store == null
                ? "no -crane / -storage spans: the crane works the cars where they stand"
                : crane == null
                    ? "a -storage span but no -crane span within 980 ft: cars are not moved"
                    : store == null
                        ? "span " + crane.id + " but no matching '" + prefix + "-storage' span: cars are not moved"
                        : mode == 0
                            ? "spans " + crane.id + " + " + store.id + ", but " + crane.id +
                              " is not ticked on " + ind.identifier +
                              "'s log unloader or loader: cars are not moved"
                            : "spans " + crane.id + " + " + store.id + " (" + (same ? "same track" : "another track") +
                              ", cars " + (mode > 0 ? "unloaded" : "loaded") + " under the crane): cars come to the crane" +
                              (obsolete
                                  ? "; note " + store.id + " is ticked on the industry too, untick it so only the car under the crane is worked"
                                  : "");
            // Logged only when the description changes, not on every rescan.
            if (what != _spansNote)
            {
                _spansNote = what;
                ModEntryPoint.Log?.Info("RadialLogYard: '" + ind.identifier + "': " + what);
            }
            // A change of span, layout or mode drops the signature, rotation state and last wait
            // message, so the cut is treated as new.
            if (crane != _crane || store != _storage || mode != _mode || same != _same)
            {
                _sig = null; _firstId = null; _doneLogged = false; _wait = null;
            }
            _crane = crane; _storage = store; _mode = mode; _same = same;
        }

        // True if the two spans are joined without a switch between them, searched up to 2000 along the track.
        private static bool SameTrack(TrackSpan a, TrackSpan b)
        {
            var seen = new HashSet<TrackSegment>(b.GetSegments());
            var walked = new HashSet<TrackSegment>();
            var queue = new Queue<(TrackSegment s, float walked)>();
            foreach (TrackSegment s in a.GetSegments())
            {
                if (seen.Contains(s)) return true;
                if (walked.Add(s)) queue.Enqueue((s, 0f));
            }
            while (queue.Count > 0)
            {
                (TrackSegment seg, float done) = queue.Dequeue();
                // Checked when dequeued, so a segment that starts within 2000 is still expanded
                // even if it runs past it.
                if (done > 2000f) continue;
                foreach (TrackSegment.End end in new[] { TrackSegment.End.A, TrackSegment.End.B })
                {
                    TrackNode node = seg.NodeForEnd(end);
                    if (node is null) continue;
                    IReadOnlyList<TrackSegment> next = G.SegmentsConnectedTo(node);
                    // A node joining exactly two segments is plain track; one means the end of the
                    // line and three or more a switch, and the walk stops at either.
                    if (next is null || next.Count != 2) continue;
                    foreach (TrackSegment n in next)
                    {
                        if (n == seg || !walked.Add(n)) continue;
                        if (seen.Contains(n)) return true;
                        queue.Enqueue((n, done + n.GetLength()));
                    }
                }
            }
            return false;
        }

        public bool Active => _crane != null && _storage != null && _mode != 0;

        // Advances the cars one move toward the layout the rules want. True if the cut was moved, so the
        // caller checks the cranes are clear again before the next one.
        public bool Step(float now, bool craneClear)
        {
            // Only the host moves cars. A refused or failed move also holds off until
            // _blockedUntil.
            if (!Active || TC == null || !Game.State.StateManager.IsHost || now < _blockedUntil) return false;

            List<Model.Car> onCrane = OnSpan(_crane);
            var onCraneIds = new HashSet<string>(onCrane.Select(c => c.id));
            // A car counted on both spans is treated as on the crane only, so it is never handled
            // twice.
            List<Model.Car> onStore = OnSpan(_storage).Where(c => !onCraneIds.Contains(c.id)).ToList();

            var mine = new HashSet<Model.Car>(onCrane);
            mine.UnionWith(onStore);
            if (mine.Count == 0)
            {
                _sig = null; _firstId = null; _doneLogged = false; Wait(null);
                return false;                                          // nothing on the spans
            }
            foreach (Model.Car c in mine)
            {
                if (!Yard.LogShare(c, out _))
                {
                    Wait("car " + c.DisplayName + " on the spans is not a log car, nothing is moved");
                    _sig = null;
                    return false;
                }
                // Any car moving faster than 0.01 restarts the settle clock.
                if (Mathf.Abs(c.velocity) > DoneUnload) { _since = now; return false; }  // still settling
            }
            foreach (Model.Car c in mine)
                foreach (Model.Car.LogicalEnd end in new[] { Model.Car.LogicalEnd.A, Model.Car.LogicalEnd.B })
                    if (c.TryGetAdjacentCar(end, out Model.Car nb) && nb != null && !mine.Contains(nb))
                    {
                        // Moving the cut would pull on or part from a car that is not on the
                        // spans, so nothing moves.
                        Wait(nb.DisplayName + " (off the spans) is coupled to the cut, nothing is moved");
                        _since = now;
                        return false;
                    }
            // Ordinal-sorted ids make the signature depend only on which cars are present. Any
            // change restarts the settle clock and the rotation.
            string sig = string.Join(",", mine.Select(c => c.id).OrderBy(x => x, StringComparer.Ordinal));
            if (sig != _sig)
            {
                _sig = sig; _since = now; _firstId = null; _doneLogged = false;
                return false;
            }
            // Moves start only after the same cars have stood still for Settle seconds and the
            // crane is clear.
            if (now - _since < Settle || !craneClear) return false;

            // Any failure during a move holds off every move for Blocked seconds, not just the one
            // that failed.
            try { return _same ? StepSame(onCrane, onStore, mine) : StepOther(onCrane, onStore, mine); }
            catch (Exception e)
            {
                ModEntryPoint.Log?.Warning(string.Format("RadialLogYard: car move failed ({0}); trying again in {1:0} s",
                                                         e.Message, Blocked));
                _blockedUntil = now + Blocked;
                return false;
            }
        }

        // Whether the crane still has to work this car.
        private bool NeedsWork(Model.Car c)
        {
            Yard.LogShare(c, out float share);
            // Worked numbers: when unloading, a car with share 0.005 is done; when loading, a car
            // at 0.995 is done.
            return _mode > 0 ? share > DoneUnload : share < DoneLoad;
        }

        private string Done => _mode > 0 ? "empty" : "loaded";

        // ---- storage on the same track as the crane: the cut slides through head first ----

        // One move per call: either the cut slides up under the crane, or the done head car goes to the
        // far end and the rest close up behind the next one.
        private bool StepSame(List<Model.Car> onCrane, List<Model.Car> onStore, HashSet<Model.Car> mine)
        {
            Vector3 cm = _crane.GetCenterPoint();              // centre of the crane span
            Vector3 fromStore = _storage.GetCenterPoint() - cm;
            fromStore.y = 0;
            // Centres less than 2 m apart horizontally give no usable direction from crane to
            // storage.
            if (fromStore.sqrMagnitude < 4f) { Wait(_storage.id + " must lie to one side of " + _crane.id); return false; }
            fromStore.Normalize();
            // Cars are sorted by how far they lie toward the storage side, so line[0] is the car
            // nearest the crane end.
            List<Model.Car> line = mine.OrderBy(c => Vector3.Dot(Centre(c) - cm, fromStore)).ToList();
            Model.Car head = line[0];
            // The head's centre lying more than half a car plus 2 m past the crane centre, away
            // from storage, means the cut reaches across the crane.
            if (Vector3.Dot(Centre(head) - cm, fromStore) < -(head.carLength * 0.5f + 2f))
            { Wait("the cut is parked across the crane, nothing is moved"); return false; }
            // Remembered so the rotation can tell when the original head car has come round again;
            // it is cleared whenever the set of cars changes.
            if (_firstId == null) _firstId = head.id;

            if (!onCrane.Contains(head))
            {
                // Slide the whole cut up so its head car sits in the middle of the crane, the others
                // following coupled behind it.
                Location anchor = AnchorOnCrane(head, FarEnd(line[line.Count - 1], cm));
                float dist = G.GetDistanceBetweenClose(NearEnd(head, cm), anchor);
                if (!LineClear(Away(NearEnd(head, cm), FarEnd(head, cm)), dist, mine))
                { Block("something is in the way between the cut and the crane"); return false; }
                Transaction(mine, () => LayOut(line, anchor));
                ModEntryPoint.Log?.Info(string.Format("RadialLogYard: slid the cut of {0} up {1} so {2} is under the crane", line.Count, Ft(dist), head.DisplayName));
                Wait(null);
                return true;
            }

            if (NeedsWork(head)) { Wait(null); return false; }        // the crane works it first
            // All cars done is not enough: the cut keeps rotating done cars to the far end until
            // the car that was first at the head is back there, so the cut ends in its original
            // order.
            if (line.All(c => !NeedsWork(c)) && head.id == _firstId)
            {
                if (!_doneLogged) { _doneLogged = true; ModEntryPoint.Log?.Info(string.Format("RadialLogYard: all {0} cars {1}, the cut is back in its original order", line.Count, Done)); }
                return false;                                          // nothing left, the cut is back as it was
            }

            if (line.Count < 2) return false;                       // a single-car cut cannot move, nothing to do
            // The head car needs room beyond the tail of the cut.
            Model.Car last = line[line.Count - 1];
            if (!RoomBeyond(last, head.carLength, cm, mine))
            { Block("no room for one more car past the far end of the cut on " + _storage.id); return false; }
            // The head goes to the far end, the rest slide up so the next car is under the crane.
            Model.Car next = line[1];
            Location anchor2 = AnchorOnCrane(next, FarEnd(last, cm));
            List<Model.Car> order = line.Skip(1).Concat(new[] { head }).ToList();
            Transaction(mine, () =>
            {
                // The head is first coupled on past the tail. LayOut then places it again as the
                // last car of the new order.
                TC.MoveCarCoupleTo(head, FarEnd(last, cm), last);      // head to the storage end, onto the cut
                LayOut(order, anchor2);                                           // the cut closes up, next head under the crane
            });
            ModEntryPoint.Log?.Info("RadialLogYard: " + head.DisplayName + " (" + Done + ") to the far end, the rest slid up one car, " + next.DisplayName + " under the crane");
            Wait(null);
            return true;
        }

        // ---- storage on another track: the cars are driven to and from the crane ----

        private bool StepOther(List<Model.Car> onCrane, List<Model.Car> onStore, HashSet<Model.Car> mine)
        {
            Vector3 cm = _crane.GetCenterPoint();
            // Ordered by straight-line distance to the crane centre, not distance along the track.
            List<Model.Car> line = onStore.OrderBy(c => (Centre(c) - cm).sqrMagnitude).ToList();   // nearest the crane first
            if (onCrane.Count > 1) { Wait("more than one car on " + _crane.id + ", nothing is moved"); return false; }

            if (onCrane.Count == 1)
            {
                Model.Car underCrane = onCrane[0];
                // A car still being worked stays put. A done car also stays when the storage span
                // is empty, because there is no tail to couple it to.
                if (NeedsWork(underCrane) || line.Count == 0)
                {
                    Wait(null);
                    return false;                                             // a working crane is not moved
                }
                // Done: back to the far end of the cut.
                Model.Car last = line[line.Count - 1];
                if (!RoomBeyond(last, underCrane.carLength, cm, mine))
                { Block("no room for one more car past the far end of the cut on " + _storage.id); return false; }
                Location to = FarEnd(last, cm);
                if (!PathClear(underCrane.LocationFor(underCrane.ClosestLogicalEndTo(to, G)), to, mine))
                { Block("no clear route from " + _crane.id + " back to the far end of the cut (crossovers?)"); return false; }
                Transaction(mine, () => TC.MoveCarCoupleTo(underCrane, to, last));
                ModEntryPoint.Log?.Info("RadialLogYard: " + underCrane.DisplayName + " (" + Done + ") back to the far end of the cut");
                Wait(null);
                return true;
            }

            if (line.Count == 0) return false;                        // nothing on the storage span
            Model.Car head = line[0];
            if (_firstId == null) _firstId = head.id;

            // No car on the crane: the car nearest the crane is the next one.
            List<Model.Car> rest = line.Skip(1).ToList();
            // The location at the head's crane-side end, facing away from it. The remaining cars are
            // laid out from here when the cut closes up.
            Location near = Away(NearEnd(head, cm), FarEnd(head, cm));     // the crane end of the cut

            // A car already done goes to the far end of the cut and the rest close up behind it.
            if (!NeedsWork(head))
            {
                if (line.All(c => !NeedsWork(c)))
                {
                    if (!_doneLogged) { _doneLogged = true; ModEntryPoint.Log?.Info(string.Format("RadialLogYard: all {0} cars {1}, the cut is back in its original order", line.Count, Done)); }
                    return false;                                         // nothing left to move
                }
                Model.Car last = line[line.Count - 1];
                if (!RoomBeyond(last, head.carLength, cm, mine))
                { Block("no room for one more car past the far end of the cut on " + _storage.id); return false; }
                Transaction(mine, () => {
                    TC.MoveCarCoupleTo(head, FarEnd(last, cm), last);     // storage end of the cut, up against the rest
                    LayOut(rest.Concat(new[] { head }).ToList(), near);    // the cut closes up behind it
                });
                ModEntryPoint.Log?.Info("RadialLogYard: " + head.DisplayName + " (already " + Done + ") to the far end of the cut");
                Wait(null);
                return true;
            }
            Location from = CraneMid();
            if (!PathClear(head.LocationFor(head.ClosestLogicalEndTo(from, G)), from, mine))
            { Block("no clear route from the cut to " + _crane.id + " (crossovers?)"); return false; }
            // The crane's lower end is passed as the cut side, so a car driven across always sits
            // the same way on the crane.
            Location at = AnchorOnCrane(head, _crane.lower.Value);
            Transaction(mine, () => {
                TC.MoveCar(head, at);                                     // under the crane
                if (rest.Count > 0) LayOut(rest, near);                  // and the rest of the cut is pulled up behind
            });
            ModEntryPoint.Log?.Info("RadialLogYard: " + head.DisplayName + " across to the crane" + (rest.Count > 0 ? ", the cut closed up" : ""));
            Wait(null);
            return true;
        }

        // Cars slide up until the head one is at `front`, the rest stay coupled to it one after another.
        private void LayOut(List<Model.Car> cars, Location front)
        {
            TC.MoveCar(cars[0], front);
            Vector3 frontPos = G.GetPosition(front);
            // Each car couples to the end of the one before it that lies farthest from front. cars
            // must not be empty.
            for (int i = 1; i < cars.Count; i++)
                TC.MoveCarCoupleTo(cars[i], FarEnd(cars[i - 1], frontPos), cars[i - 1]);
        }

        // All moves in one transaction, then the brakes are set on the moved cars.
        private static void Transaction(HashSet<Model.Car> moved, Action moves)
        {
            // Moves and brakes share one transaction, so they apply together.
            using (Game.State.StateManager.TransactionScope())
            {
                moves();
                Brakes(moved.ToList());
            }
        }

        // A handbrake on at least three cars of each group of coupled cars, the air connected along the
        // group, and every brake cylinder still under pressure bled.
        private static void Brakes(List<Model.Car> cars)
        {
            // Each group of cars still coupled gets three of its own whether it holds one car or twelve,
            // a car on the spur by itself is its own group.
            var done = new HashSet<Model.Car>();
            var groups = new List<List<Model.Car>>();
            foreach (Model.Car c in cars)
            {
                if (done.Contains(c)) continue;
                // Each coupled group is walked once from its A end. Cars already seen through
                // another member are skipped.
                List<Model.Car> g = c.EnumerateCoupled(Model.Car.LogicalEnd.A).ToList();
                foreach (Model.Car x in g) done.Add(x);
                groups.Add(g);
            }
            foreach (List<Model.Car> g in groups)
            {
                int have = g.Count(c => c.air != null && c.air.handbrakeApplied);
                // Tops each group up to three applied handbrakes. For example, 5 cars with 1
                // applied get 2 more. A group with fewer than three air-braked cars gets all of
                // them.
                foreach (Model.Car c in g.Where(c => c.air != null && !c.air.handbrakeApplied).Take(Mathf.Max(0, 3 - have)))
                    Model.CarPropertyChanges.SetHandbrake(c, true);
                if (g.Count > 1)
                    TrainController.ConnectCars(g, true);
                foreach (Model.Car c in g)
                    if (Model.CarPropertyChanges.SupportsBleed(c) && c.air != null && c.air.BrakeCylinder.Pressure > 0.1f)
                        Model.CarPropertyChanges.SetBleed(c);
            }
        }

        // ---- helpers ----

        private static List<Model.Car> OnSpan(TrackSpan s)
        {
            var cars = new List<Model.Car>();
            TC.GetCarsOnSpan(s, cars, int.MaxValue);
            return cars.Where(c => c != null).ToList();   // a torn-down train leaves a null behind
        }

        private static Vector3 Centre(Model.Car c)
        {
            return (G.GetPosition(c.LocationA) + G.GetPosition(c.LocationB)) * 0.5f;
        }

        private static Location FarEnd(Model.Car c, Vector3 from)
        {
            Vector3 a = G.GetPosition(c.LocationA);
            Vector3 b = G.GetPosition(c.LocationB);
            // On a tie FarEnd returns A and NearEnd returns B, so the two never pick the same end.
            return (a - from).sqrMagnitude >= (b - from).sqrMagnitude ? c.LocationA : c.LocationB;
        }

        private static Location NearEnd(Model.Car c, Vector3 from)
        {
            Vector3 a = G.GetPosition(c.LocationA);
            Vector3 b = G.GetPosition(c.LocationB);
            return (a - from).sqrMagnitude < (b - from).sqrMagnitude ? c.LocationA : c.LocationB;
        }

        private static Location FarEnd(Model.Car c, Location from) => FarEnd(c, G.GetPosition(from));

        /// <summary>
        /// The location at `at`, turned to face away from `from`.
        /// </summary>
        private static Location Away(Location at, Location from) => G.LocationOrientedToward(at, from).Flipped();

        // The middle of the crane span.
        private Location CraneMid()
        {
            Location lo = G.LocationOrientedToward(_crane.lower.Value, _crane.upper.Value);
            // lower is turned to face upper, then moved half the span length.
            return G.LocationByMoving(lo, _crane.Length * 0.5f, false, false);
        }

        // A location that puts a car head on across the crane's mid-point, the cut on the `cutSide`.
        private Location AnchorOnCrane(Model.Car car, Location cutSide)
        {
            Location cm = CraneMid();
            // From the crane middle, facing away from the cut side, move half a car. For a 12 m
            // car that is 6 m past the middle, which puts the car's centre on the middle.
            return G.LocationByMoving(Away(cm, cutSide), car.carLength * 0.5f, false, false);
        }

        // A route from a to b with nothing on it but the cut. Blocked rather than risked.
        private bool PathClear(Location a, Location b, HashSet<Model.Car> mine)
        {
            var points = new List<Vector3>();
            Track.Search.RouteSearchPoints.FindPoints(G.Current, a, b, 2f, "RadialLogYard", points, null);
            // No points means the two locations are not connected by track.
            if (points.Count == 0) return false;                       // not connected
            foreach (Vector3 p in points)
            {
                Model.Car c = TC.CheckForCarAtPoint(p, 1f);
                if (c != null && !mine.Contains(c)) return false;
            }
            return true;
        }

        // The same check every 2 m along the track from `from`.
        private static bool LineClear(Location from, float dist, HashSet<Model.Car> mine)
        {
            // Samples at 0.5, 2.5, 4.5 … up to dist. For dist 7 they are 0.5, 2.5, 4.5 and 6.5.
            for (float d = 0.5f; d <= dist + 0.01f; d += 2f)
            {
                Location p;
                // Running off the end of the track counts as blocked.
                try { p = G.LocationByMoving(from, Mathf.Min(d, dist), false, false); }
                catch { return false; }
                Model.Car c = TC.CheckForCarAtPoint(G.GetPosition(p), 1f);
                if (c != null && !mine.Contains(c)) return false;
            }
            return true;
        }

        // The length of one more car beyond `last` on the away side of the crane, all on the storage span.
        private bool RoomBeyond(Model.Car last, float length, Vector3 crane, HashSet<Model.Car> mine)
        {
            // Starts at the tail's far end and faces away from the cut.
            Location away = Away(FarEnd(last, crane), NearEnd(last, crane));
            // Samples from 1 m to car length plus 1 m past the tail, every 2 m. A 12 m car is
            // checked at 1, 3 … 13 m.
            for (float d = length + Room, s = Room; s <= d + 0.01f; s += 2f)
            {
                Location p;
                try { p = G.LocationByMoving(away, Mathf.Min(s, d), false, false); }
                catch { return false; }
                // The room has to lie on the storage span itself.
                if (!_storage.Contains(p)) return false;
                Model.Car c = TC.CheckForCarAtPoint(G.GetPosition(p), 1f);
                if (c != null && !mine.Contains(c)) return false;
            }
            return true;
        }

        private void Wait(string why)
        {
            // A repeated reason is not logged again; null clears it silently, so the next wait is
            // logged.
            if (why == _wait) return;
            _wait = why;
            if (why != null) ModEntryPoint.Log?.Info("RadialLogYard: waiting: " + why);
        }

        private void Block(string why)
        {
            Wait(why);
            // Sets the hold-off from the unscaled clock.
            _blockedUntil = Time.unscaledTime + Blocked;
        }

        /// <summary>
        /// Metres to feet.
        /// </summary>
        private static string Ft(float m) => string.Format("{0:0} ft", m * 3.28084f);
    }
}
