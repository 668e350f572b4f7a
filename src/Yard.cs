/*
 * Drives a log-yard crane model from live game data. Create finds the crane's parts under a marker
 * and returns null when a required part is missing. Read runs repeatedly: it finds the nearest
 * industry storing logs, redraws the 24-slice ring from its fill level, and turns changes in
 * nearby cars' log loads into a trend, a credit and a rate. Tick consumes those through a queue of
 * steps built by Park, CycleIn or CycleOut. Each step moves Axis values with StepAxis, and Pose
 * then writes every axis to the transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using Model;
using Model.Definition.Data;
using Model.Ops;
using Model.Ops.Definition;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RadialLogYard
{
    // The crane: a slewing jib with a trolley, a hoist and a rotating grapple,
    // standing in a ring of 24 log stacks that show how full the nearest
    // log-storing industry is. Loading cars takes logs from the pile, unloading
    // cars puts logs onto it; with no change the crane parks.
    internal class Yard
    {
        /// <summary>
        /// Carriage local x is the trolley radius minus this, so a trolley value of 35 puts the
        /// carriage at its modelled local origin.
        /// </summary>
        const float PoseX = 35f;
        /// <summary>
        /// Radius used for the car when no active car can be located.
        /// </summary>
        const float RTrack = 50.5f;
        const float RPile = 34.5f;
        /// <summary>
        /// Trolley radius when parked, and the trolley's starting value.
        /// </summary>
        const float RPark = 40f;
        /// <summary>
        /// A car counts as reachable only if its horizontal radius from the marker lies in
        /// RMin..RMax.
        /// </summary>
        const float RMin = 14f;
        const float RMax = 51.5f;
        /// <summary>
        /// Cars beyond this radius are accepted at any angle; closer ones only within 20° of angle
        /// 0.
        /// </summary>
        const float RingOuter = 46.5f;
        /// <summary>
        /// Pile angles are Gap + Slice * n, so the 24 slices span 22° to 338°, leaving 44° centred
        /// on angle 0.
        /// </summary>
        const float Gap = 22f;
        const float Slice = 13.166667f;
        /// <summary>
        /// Rope scaling in Pose keeps the rope point at height RopeTop fixed, and stretches as the
        /// hook's height offset falls.
        /// </summary>
        const float RopeTop = 19f;
        const float RopeBot = 12.9f;
        const float BundleZ = 9f;
        const float BundleH = 2.516f;
        /// <summary>
        /// Added to a car's local height and reduced by BundleZ to get the hoist offset over that
        /// car.
        /// </summary>
        const float CarBundleOverRail = 2.358f;
        /// <summary>
        /// Hoist offsets: DzTravel is the raised height for moving, DzEdge and DzTop are pile drop
        /// heights, DzPick is the pile pick height.
        /// </summary>
        const float DzTravel = 3f;
        const float DzEdge = -3f;
        const float DzTop = 0f;
        const float DzPick = -1.2f;
        const float DzCarDefault = -6.142f;
        /// <summary>
        /// Each jaw pivot turns this many degrees times the jaw value, with 0 closed and 1 open.
        /// </summary>
        const float OpenDeg = 40f;
        const float Wait = 2f;
        /// <summary>
        /// Seconds of crane simulation time for which the last load trend stays valid after a
        /// change.
        /// </summary>
        const float Hold = 6f;
        /// <summary>
        /// Multiplied by the measured transfer rate to get the step pace, which is then clamped to
        /// PaceMin..PaceMax.
        /// </summary>
        const float TNat = 135f;
        const float PaceMin = 0.6f;
        const float PaceMax = 2f;
        /// <summary>
        /// Upper bound on stored credit, so at most two gated cycles can be paid for in advance.
        /// </summary>
        const float CreditMax = 2f;
        /// <summary>
        /// Only industries within this horizontal distance of the marker are followed.
        /// </summary>
        const float MaxDistance = 500f;
        const float Hysteresis = 0.15f;
        internal const string LoadId = "rr/logs";

        private Mover _mover;
        public Transform Marker;
        public Transform Slew;
        public bool Broken;
        private Transform _carriage;
        private Transform _hook;
        private Transform _rotator;
        private Transform _pivA;
        private Transform _pivB;
        private Transform _ropes;
        private Transform _load;
        private Transform _standin;
        private Industry _industry;
        private float _capacity;
        private Load _logLoad;
        /// <summary>
        /// Set after the first missing-industry warning so the warning is logged once.
        /// </summary>
        private bool _warned;
        /// <summary>
        /// Car with the largest load change in the latest read that saw movement; CarTarget aims at
        /// it for 24 s after.
        /// </summary>
        private Car _active;
        private float _simTime;
        /// <summary>
        /// Load share moved by cars and not yet spent; each Gate step spends 1.
        /// </summary>
        private float _credit;
        /// <summary>
        /// Smoothed load share moved per second, used by Pace.
        /// </summary>
        private float _rate;
        /// <summary>
        /// 1 means cars are unloading (car to pile), -1 means loading (pile to car).
        /// </summary>
        private int _trend;
        private Axis _slew;
        private Axis _trolley;
        private Axis _hoist;
        private Axis _rot;
        private Axis _jaw;
        /// <summary>
        /// True while the grapple holds logs; Pose shows the Load group only then.
        /// </summary>
        private bool _carrying;
        /// <summary>
        /// Pile angle and hoist depth picked by a pile Move and read by the following Hoist of the
        /// same cycle.
        /// </summary>
        private float _pileA;
        private float _pileDz;

        private Transform[] _segs = new Transform[24];
        private readonly Transform[] _caps = new Transform[24];
        private readonly List<(Transform, Transform)> _cyls = new List<(Transform, Transform)>();
        /// <summary>
        /// Groups whose slots have been queued for log models; each group is queued once.
        /// </summary>
        private readonly HashSet<Transform> _filled = new HashSet<Transform>();
        private readonly Queue<Transform> _fillQueue = new Queue<Transform>();
        private readonly HashSet<Transform> _ladders = new HashSet<Transform>();
        /// <summary>
        /// Number of ring slices shown; -1 forces the next SetRing to redraw.
        /// </summary>
        private int _shown = -1;
        /// <summary>
        /// Last seen log share per car id, the baseline for load change deltas.
        /// </summary>
        private readonly Dictionary<string, float> _lastQ = new Dictionary<string, float>();
        private readonly List<Car> _cars = new List<Car>();
        private readonly HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// Set far in the past so TrendNow returns 0 and CarTarget ignores _active until real
        /// movement is seen.
        /// </summary>
        private float _activeAt = -1e9f;
        private float _lastChange = -1e9f;
        private bool _parked = true;
        /// <summary>
        /// Queue of crane steps; only the head runs, and it is removed when its Fn returns true.
        /// </summary>
        private readonly List<Step> _steps = new List<Step>();

        public string Where => Marker != null ? Marker.position.ToString() : "?";

        public static Yard Create(Transform marker)
        {
            // Null-propagating lookup so a missing parent yields null instead of throwing.
            Transform Find(Transform from, string path) => from != null ? from.Find(path) : null;

            Yard yard = new Yard { Marker = marker };
            yard.Slew = Find(marker, "Slew");
            yard._carriage = Find(yard.Slew, "Carriage");
            yard._hook = Find(yard._carriage, "Hook");
            yard._rotator = Find(yard._hook, "Rotator");
            yard._ropes = Find(yard._carriage, "Ropes");
            yard._pivA = Find(yard._rotator, "JawPivotA");
            yard._pivB = Find(yard._rotator, "JawPivotB");
            yard._load = Find(yard._rotator, "Load");
            yard._standin = Find(marker, "StandinLog");
            Transform ring = Find(marker, "Ring");
            // Only these parts are required; Pose null-checks carriage, hook, pivots and ropes, so
            // those may be absent.
            if (yard.Slew == null || yard._rotator == null || ring == null || yard._load == null)
            {
                ModEntryPoint.Log?.Warning(string.Format("RadialLogYard: {0} at {1} is missing parts, left alone", marker.name, marker.position));
                return null;
            }

            // Caps are looked up from index 1, so _caps[0] stays null and rings at 0 or 24 slices
            // show no cap.
            for (int i = 0; i < 24; i++)
            {
                yard._segs[i] = ring.Find("seg-" + i);
                if (i > 0)
                    yard._caps[i] = ring.Find("cap-" + i);
            }

            // Barrels are read as Barrel0, Barrel1 and so on until the first missing index. A
            // barrel's rod is looked up under pivot A, then pivot B, and a barrel with no rod is
            // skipped.
            for (int i = 0; ; i++)
            {
                Transform barrel = yard._rotator.Find("Barrel" + i);
                if (barrel == null)
                    break;
                Transform rod = Find(yard._pivA, "Rod" + i) ?? Find(yard._pivB, "Rod" + i);
                if (rod != null)
                    yard._cyls.Add((barrel, rod));
            }

            yard.InitAxes();
            yard._mover = new Mover(yard);
            // A kinematic body with gravity off keeps physics from moving the slewing part while
            // Pose sets its rotation directly.
            Rigidbody body = yard.Slew.gameObject.GetComponent<Rigidbody>() ?? yard.Slew.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            // Applies the initial axis values so the crane starts in its parked posture.
            yard.Pose();
            ModEntryPoint.Log?.Info(string.Format("RadialLogYard: yard found at {0}", marker.position));
            return yard;
        }

        /// <summary>
        /// Each axis starts at v, moves at most max units per second and changes speed by at most
        /// acc per second squared. Slew and rot are in degrees, the trolley in marker-relative
        /// radius, and the jaw from 0 (closed) to 1 (open).
        /// </summary>
        private void InitAxes()
        {
            _slew = new Axis { v = 0f, max = 3.6f, acc = 1.5f };
            _trolley = new Axis { v = RPark, max = 1f, acc = 0.5f };
            _hoist = new Axis { v = DzTravel, max = 0.6f, acc = 0.6f };
            _rot = new Axis { v = 0f, max = 15f, acc = 20f };
            _jaw = new Axis { v = 0f, max = 0.35f, acc = 0.8f };
        }

        // Ladders near the yard are re-parented to the slewing part so they turn with it.
        public void AdoptLadders()
        {
            // Ladders are searched under the marker's grandparent, or its parent, or the marker
            // itself when it has no parent.
            Transform root;
            if (Marker.parent == null || Marker.parent.parent == null)
                root = Marker.parent ?? Marker;
            else
                root = Marker.parent.parent;

            foreach (Character.Ladder ladder in root.GetComponentsInChildren<Character.Ladder>(true))
            {
                Transform t = ladder.transform;
                // Ladders already adopted or already under the slewing part are skipped, so
                // repeated calls are harmless.
                if (_ladders.Contains(t) || t.IsChildOf(Slew))
                    continue;
                // 6400 is 80 m squared, so only ladders within 80 m of the marker are taken.
                if ((t.position - Marker.position).sqrMagnitude > 6400f)
                    continue;
                // The ladder's offset and rotation in the marker's frame are reused as its local
                // pose under Slew.
                Vector3 localPos = Marker.InverseTransformPoint(t.position);
                Quaternion localRot = Quaternion.Inverse(Marker.rotation) * t.rotation;
                t.SetParent(Slew, false);
                t.localPosition = localPos;
                t.localRotation = localRot;
                _ladders.Add(t);
                ModEntryPoint.Log?.Info("RadialLogYard: ladder '" + t.name + "' turns with the crane");
            }
        }

        public void Read(float dt, float now)
        {
            OpsController ops = OpsController.Shared;
            if (ops == null || ops.AllIndustries == null)
                return;
            // Casting to object makes this a plain reference check on the cached load. A failed
            // lookup is retried on the next Read.
            if ((object)_logLoad == null)
                _logLoad = CarLoadLibrary.GetLoad(LoadId);
            if ((object)_logLoad == null)
                return;

            Industry industry = NearestStoring(ops, _logLoad, Marker.position, out float capacity);
            if ((object)industry == null)
            {
                if (!_warned)
                    ModEntryPoint.Log?.Warning(string.Format("RadialLogYard: no industry storing logs within {0:0} m of the yard at {1}; ring left full, crane parked", MaxDistance, Marker.position));
                _warned = true;
                // With no industry to follow, the ring shows all 24 slices and nothing else is
                // updated, so no trend arises and the crane stays parked.
                SetRing(24);
                return;
            }

            bool changed = !ReferenceEquals(industry, _industry);
            if (changed)
            {
                _industry = industry;
                _capacity = capacity;
                // Switching industry forces a ring redraw and drops the old car baselines, so
                // stale shares do not count as a load change.
                _shown = -1;
                _lastQ.Clear();
                ModEntryPoint.Log?.Info(string.Format("RadialLogYard: yard at {0} follows '{1}' ({2}, capacity {3:N0})", Marker.position, industry.identifier, LoadId, capacity));
            }

            _mover.Spans(industry, Marker.position, now, changed);

            // Fill in slices, e.g. 5,000 stored of 20,000 capacity gives 0.25 * 24 = 6. The Max(1,
            // …) guards against a zero capacity.
            float fill = Mathf.Clamp01(industry.Storage.QuantityInStorage(_logLoad, (string)null) / Mathf.Max(1f, _capacity)) * 24f;
            // With 6 shown, the ring is redrawn only once fill reaches 6.65 or drops to 5.35, so
            // small changes do not flicker the ring.
            if (_shown < 0 || Mathf.Abs(fill - _shown) >= 0.65f)
                SetRing(Mathf.RoundToInt(fill));

            ReadCars(industry, dt);

            // When Mover.Step reports true while the hook is near travel height and nothing is
            // carried, the queued cycle is dropped. NextWork then builds a fresh one on the next
            // Tick.
            if (_mover.Step(now, _hoist.v >= 2.7f) && !_carrying)
            {
                _steps.Clear();
                _parked = false;
            }

            // Once logs are ready, the grapple's Load group is queued for log models, once only.
            if (YardRunner.LogReady(now) && _load.childCount > 0 && !_filled.Contains(_load))
                Enqueue(_load);
        }

        private static Industry NearestStoring(OpsController ops, Load load, Vector3 worldPos, out float capacity)
        {
            capacity = 0f;
            Industry nearest = null;
            // Starting from MaxDistance squared limits the search to 500 m; the strict comparison
            // keeps the first industry on a tie.
            float best = MaxDistance * MaxDistance;
            // Distance is compared horizontally in game coordinates, the same space as
            // industry.Position.
            Vector3 gamePos = WorldTransformer.WorldToGame(worldPos);
            float cap = 0f;
            foreach (Industry industry in ops.AllIndustries)
            {
                // Only industries reporting a positive storage capacity for logs are candidates.
                if ((object)industry == null || !industry.TryGetStorageCapacity(load, ref cap) || cap <= 0f)
                    continue;
                float dx = industry.Position.x - gamePos.x;
                float dz = industry.Position.z - gamePos.z;
                float d2 = dx * dx + dz * dz;
                if (d2 < best)
                {
                    best = d2;
                    nearest = industry;
                    capacity = cap;
                }
            }
            return nearest;
        }

        private void SetRing(int n)
        {
            n = Mathf.Clamp(n, 0, 24);
            if (n == _shown)
                return;
            for (int i = 0; i < 24; i++)
            {
                if (_segs[i] == null)
                    continue;
                // Slices 0..n-1 are shown, and only the cap with index n marks the edge of the
                // fill.
                bool on = i < n;
                _segs[i].gameObject.SetActive(on);
                // Newly shown groups are queued so FillSome gives their slots log models.
                if (on)
                    Enqueue(_segs[i]);
            }
            for (int i = 1; i < 24; i++)
            {
                if (_caps[i] == null)
                    continue;
                bool on = i == n;
                _caps[i].gameObject.SetActive(on);
                if (on)
                    Enqueue(_caps[i]);
            }
            _shown = n;
        }

        private void Enqueue(Transform group)
        {
            // Each group is queued once; its direct children are its slots.
            if (_filled.Contains(group))
                return;
            _filled.Add(group);
            foreach (Transform slot in group)
                _fillQueue.Enqueue(slot);
        }

        // Puts log models into queued empty slots, a few per frame.
        private void FillSome(int budget)
        {
            // Filling waits until logs are ready. A game log model is preferred, with the
            // StandinLog child as a fallback.
            if (_fillQueue.Count == 0 || !YardRunner.LogReady(Time.unscaledTime))
                return;
            GameObject prefab = YardRunner.GameLog != null ? YardRunner.GameLog : _standin != null ? _standin.gameObject : null;
            if (prefab == null)
                return;

            // At most budget slots are handled per call; slots that are gone or already hold a
            // child are dropped without using a model.
            while (budget-- > 0 && _fillQueue.Count > 0)
            {
                Transform slot = _fillQueue.Dequeue();
                if (slot == null || slot.childCount > 0)
                    continue;
                GameObject log = Object.Instantiate(prefab, slot, false);
                log.SetActive(true);
                log.transform.localPosition = Vector3.zero;
                log.transform.localRotation = Quaternion.identity;
                log.transform.localScale = Vector3.one;
                // Colliders are stripped from the copies, so the ring logs are only visual.
                foreach (Collider collider in log.GetComponentsInChildren<Collider>(true))
                    Object.Destroy(collider);
            }
        }

        private void ReadCars(Industry ind, float dt)
        {
            TrainController tc = TrainController.Shared;
            if (tc == null)
                return;
            _cars.Clear();
            _seen.Clear();
            List<Car> onSpan = new List<Car>();

            // Gathers cars on the given spans into _cars, de-duplicated by car id through _seen.
            void FromSpans(Track.TrackSpan[] spans)
            {
                if (spans == null)
                    return;
                foreach (Track.TrackSpan span in spans)
                {
                    if (span == null)
                        continue;
                    onSpan.Clear();
                    tc.GetCarsOnSpan(span, onSpan, int.MaxValue);
                    foreach (Car car in onSpan)
                    {
                        if (car != null && _seen.Add(car.id))
                            _cars.Add(car);
                    }
                }
            }

            // Cars are taken from every component's spans and, for teleport loading components,
            // from their input and output spans as well.
            foreach (IndustryComponent component in ind.Components)
            {
                FromSpans(component.trackSpans);
                if (component is TeleportLoadingIndustry teleport)
                {
                    FromSpans(teleport.inputSpans);
                    FromSpans(teleport.outputSpans);
                }
            }

            float unloaded = 0f;
            float loaded = 0f;
            float biggest = 0f;
            Car busiest = null;
            foreach (Car car in _cars)
            {
                if (!LogShare(car, out float share))
                    continue;
                // A car seen for the first time only records its baseline share. Decreases add to
                // unloaded and increases to loaded, with 1e-5 ignored as noise.
                if (_lastQ.TryGetValue(car.id, out float last))
                {
                    float delta = share - last;
                    if (delta < -1e-5f)
                        unloaded -= delta;
                    else if (delta > 1e-5f)
                        loaded += delta;
                    if (Mathf.Abs(delta) > biggest)
                    {
                        biggest = Mathf.Abs(delta);
                        busiest = car;
                    }
                }
                _lastQ[car.id] = share;
            }

            // Baselines of cars no longer on the spans are removed, so a returning car starts with
            // a fresh baseline.
            List<string> gone = new List<string>();
            foreach (string id in _lastQ.Keys)
            {
                if (!_seen.Contains(id))
                    gone.Add(id);
            }
            foreach (string id in gone)
                _lastQ.Remove(id);

            float moved = Mathf.Max(unloaded, loaded);
            if (moved > 0f)
            {
                // Unloading wins ties and gives trend 1 (CycleIn). A reversed or expired trend
                // resets credit to 1 before adding, e.g. 0.3 then flip with 0.25 moved gives
                // min(2, 1.25) = 1.25.
                int trend = unloaded >= loaded ? 1 : -1;
                if (TrendNow() != trend)
                    _credit = 1f;
                _trend = trend;
                _lastChange = _simTime;
                _credit = Mathf.Min(CreditMax, _credit + moved);
                _active = busiest;
                _activeAt = _simTime;
            }

            // Exponential smoothing with a 30 s time constant. With dt 0.5 and 0.1 moved, the
            // sample is 0.2 per second, weighted 1/60. When nothing moved, the sample equals
            // _rate, so the rate holds instead of decaying.
            float blend = Mathf.Min(1f, dt / 30f);
            _rate += ((moved > 0f ? moved / Mathf.Max(0.1f, dt) : _rate) - _rate) * blend;
        }

        // The car's log load as a share of what it can carry; false if the car does not carry logs.
        internal static bool LogShare(Car car, out float q)
        {
            q = 0f;
            List<LoadSlot> slots = car.Definition?.LoadSlots;
            if (slots == null || slots.Count == 0)
                return false;
            Load load = CarLoadLibrary.GetLoad(LoadId);
            CarLoadInfo? info = car.GetLoadInfo(LoadId, out int slotIndex);
            // A car already holding logs: share is quantity over the slot's capacity for this
            // load, or the slot's plain maximum if the load is unknown.
            if (info.HasValue && slotIndex >= 0 && slotIndex < slots.Count)
            {
                float max = (object)load != null ? slots[slotIndex].CalculateMaximumCapacity(load, car) : slots[slotIndex].MaximumCapacity;
                if (max <= 0f)
                    return false;
                q = Mathf.Clamp01(info.Value.Quantity / max);
                return true;
            }

            // A car holding more than 0.1 of any other load is not treated as a log car.
            for (int i = 0; i < slots.Count; i++)
            {
                CarLoadInfo? other = car.GetLoadInfo(i);
                if (other.HasValue && other.Value.LoadId != LoadId && other.Value.Quantity > 0.1f)
                    return false;
            }

            // An empty car qualifies, with share 0, if a slot requires logs, or if an unrestricted
            // slot meets a real, non-match-all car type filter on the log load.
            foreach (LoadSlot slot in slots)
            {
                if (slot.RequiredLoadIdentifier == LoadId)
                    return true;
                if (string.IsNullOrEmpty(slot.RequiredLoadIdentifier)
                    && load?.carTypeFilter != null
                    && !load.carTypeFilter.IsEmpty
                    && !load.carTypeFilter.MatchesAll
                    && load.carTypeFilter.Matches((string)car.CarType))
                    return true;
            }
            return false;
        }

        private int TrendNow()
        {
            // The trend counts only within Hold seconds of simulation time since the last load
            // change, otherwise 0.
            if (!(_simTime - _lastChange <= Hold))
                return 0;
            return _trend;
        }

        public void Tick(float dt, bool playerOn)
        {
            // Log filling runs even when time is paused or the player is on the crane; the crane
            // itself moves only otherwise.
            FillSome(60);
            if (dt <= 0f || playerOn)
                return;
            _simTime += dt;

            // A cycle still waiting at its Gate is abandoned for parking once the trend has
            // expired.
            if (_steps.Count > 0 && _steps[0].Gate && TrendNow() == 0)
            {
                _steps.Clear();
                _steps.AddRange(Park());
                _parked = true;
            }
            if (_steps.Count == 0)
                NextWork();
            // Only the head step advances per tick. Gate steps get the raw dt, while moving steps
            // get dt scaled by Pace.
            if (_steps.Count > 0)
            {
                Step step = _steps[0];
                if (step.Fn(step.Gate ? dt : dt * Pace()))
                    _steps.RemoveAt(0);
            }
            Pose();
        }

        private float Pace()
        {
            // No measured rate means normal speed. Otherwise a rate of 0.01 share per second gives
            // 135 * 0.01 = 1.35, clamped to 0.6..2.
            if (!(_rate > 0f))
                return 1f;
            return Mathf.Clamp(TNat * _rate, PaceMin, PaceMax);
        }

        private void NextWork()
        {
            int trend = TrendNow();
            if (trend > 0)
            {
                _parked = false;
                _steps.AddRange(CycleIn());
                return;
            }
            if (trend < 0)
            {
                _parked = false;
                _steps.AddRange(CycleOut());
                return;
            }
            // Park is queued once when work stops; the _parked flag stops it being queued again
            // every tick.
            if (!_parked)
            {
                _parked = true;
                _steps.AddRange(Park());
            }
        }

        /// <summary>
        /// Moves an axis toward target with limited speed and acceleration and returns true on
        /// arrival.
        /// </summary>
        private static bool StepAxis(ref Axis a, float target, float dt)
        {
            float diff = target - a.v;
            // Arrival is declared only when both close (0.001) and nearly stopped (0.02), so a
            // fast pass through the target does not count.
            if (Mathf.Abs(diff) < 0.001f && Mathf.Abs(a.vel) < 0.02f)
            {
                a.v = target;
                a.vel = 0f;
                return true;
            }
            // Desired speed is the most that still allows stopping in the remaining distance. With
            // 10 left, acc 0.5 and max 1, sqrt(10) ≈ 3.16 is capped to 1.
            float want = Mathf.Sign(diff) * Mathf.Min(a.max, Mathf.Sqrt(2f * a.acc * Mathf.Abs(diff)));
            float dv = a.acc * dt;
            a.vel += Mathf.Clamp(want - a.vel, -dv, dv);
            float step = a.vel * dt;
            // A step that would pass the target snaps to it instead.
            if (Mathf.Abs(step) > Mathf.Abs(diff))
            {
                a.v = target;
                a.vel = 0f;
                return true;
            }
            a.v += step;
            return false;
        }

        /// <summary>
        /// Returns the version of ang within 180° of the current slew. With slew 350 and ang 10, it
        /// gives 370, so the jib turns 20° rather than 340°, and slew values may exceed 360.
        /// </summary>
        private float Near(float ang)
        {
            return _slew.v + Mathf.Repeat(ang - _slew.v + 180f, 360f) - 180f;
        }

        private Target CarTarget()
        {
            // The active car is used only within 24 s of its last load change.
            Car car = _active != null && _simTime - _activeAt <= 24f ? _active : null;
            if (car != null && car.transform != null)
            {
                Vector3 local = Marker.InverseTransformPoint(car.transform.position);
                float r = Mathf.Sqrt(local.x * local.x + local.z * local.z);
                float a = Mathf.Atan2(local.z, local.x) * Mathf.Rad2Deg;
                // Reachable cars lie within RMin..RMax and outside the ring or inside the 20° gap
                // at angle 0.
                if (r >= RMin && r <= RMax && (r > RingOuter || Mathf.Abs(a) < 20f))
                {
                    Vector3 fwd = Marker.InverseTransformDirection(car.transform.forward);
                    // Grapple angle is the car's heading relative to the radial direction, folded
                    // into -90..90 because the grapple is symmetric end to end.
                    float rot = Mathf.Repeat(Mathf.Atan2(fwd.z, fwd.x) * Mathf.Rad2Deg - a + 90f, 180f) - 90f;
                    return new Target { A = a, R = r, Rot = rot, Dz = local.y + CarBundleOverRail - BundleZ };
                }
            }
            return new Target { A = 0f, R = RTrack, Rot = 90f, Dz = DzCarDefault };
        }

        private float EdgeAngle(float n)
        {
            return Gap + Slice * n;
        }

        /// <summary>
        /// The target is computed on the step's first run, not when the step is built, so it
        /// reflects the state at that moment. A jaw of -1 leaves the jaw alone.
        /// </summary>
        private Step Move(Func<Target> tgt, string label, float jaw = -1f)
        {
            Target t = default(Target);
            bool has = false;
            return new Step
            {
                Label = label,
                Fn = dt =>
                {
                    if (!has)
                    {
                        t = tgt();
                        has = true;
                    }
                    bool slewDone = StepAxis(ref _slew, Near(t.A), dt);
                    bool trolleyDone = StepAxis(ref _trolley, t.R, dt);
                    bool rotDone = StepAxis(ref _rot, t.Rot, dt);
                    bool jawDone = jaw < 0f || StepAxis(ref _jaw, jaw, dt);
                    // Non-short-circuit & makes every axis advance each tick, so all of them move
                    // together.
                    return slewDone & trolleyDone & rotDone & jawDone;
                }
            };
        }

        private Step Hoist(Func<float> dz, string label, float jaw = -1f)
        {
            bool has = false;
            float z = 0f;
            return new Step
            {
                Label = label,
                Fn = dt =>
                {
                    if (!has)
                    {
                        // The depth is read on first run, so a Hoist after a Move sees the car or
                        // pile values that Move just stored.
                        z = dz();
                        has = true;
                    }
                    bool jawDone = jaw < 0f || StepAxis(ref _jaw, jaw, dt);
                    return StepAxis(ref _hoist, z, dt) & jawDone;
                }
            };
        }

        private Step Clamp(Action done, string label)
        {
            return new Step
            {
                Label = label,
                Fn = dt =>
                {
                    // The jaw closes to 0 before the callback marks the load as held.
                    if (StepAxis(ref _jaw, 0f, dt))
                    {
                        done();
                        return true;
                    }
                    return false;
                }
            };
        }

        private Step Release(Action done, string label)
        {
            bool fired = false;
            return new Step
            {
                Label = label,
                Fn = dt =>
                {
                    bool open = StepAxis(ref _jaw, 1f, dt);
                    // The load is let go once the jaw passes 0.33 open, before fully open; the
                    // step ends only when fully open and fired.
                    if (!fired && _jaw.v > 0.33f)
                    {
                        fired = true;
                        done();
                    }
                    return open & fired;
                }
            };
        }

        // Waits until a car has moved enough logs to pay for one crane cycle.
        private Step Gate(string label)
        {
            return new Step
            {
                Label = label,
                Gate = true,
                Fn = dt =>
                {
                    // 0.9999 tolerates float rounding. Each pass spends one unit, e.g. 1.25 leaves
                    // 0.25.
                    if (_credit >= 0.9999f)
                    {
                        _credit--;
                        return true;
                    }
                    return false;
                }
            };
        }

        private IEnumerable<Step> Park()
        {
            // Raising before swinging keeps the grapple at travel height while it moves to park.
            yield return Hoist(() => DzTravel, "raise");
            yield return Move(() => new Target { A = 0f, R = RPark, Rot = 0f }, "park", 0f);
        }

        // Car to pile.
        private IEnumerable<Step> CycleIn()
        {
            // car is captured by the closures. The Move stores the car target, and the later Hoist
            // reads its Dz.
            Target car = default(Target);
            yield return Hoist(() => DzTravel, "raise");
            yield return Move(() => car = CarTarget(), "to the car", 1f);
            // The crane waits at the car with the jaw open until enough logs have moved to pay for
            // this cycle.
            yield return Gate("wait for the next car load");
            yield return Hoist(() => car.Dz, "lower over the logs", 1f);
            yield return Clamp(() => _carrying = true, "grab");
            yield return Hoist(() => DzTravel, "lift");
            yield return Move(() =>
            {
                int shown = Mathf.Max(0, _shown);
                // Drops just past the fill edge, e.g. 6 shown gives EdgeAngle(6.5) ≈ 107.6°. A
                // full ring uses the last slice at top height; an empty ring uses a deep drop.
                _pileA = EdgeAngle(shown >= 24 ? 23.5f : shown + 0.5f);
                _pileDz = shown >= 24 ? DzTop : shown == 0 ? -7.742f : DzEdge;
                return new Target { A = _pileA, R = RPile, Rot = 0f };
            }, "to the pile");
            yield return Hoist(() => _pileDz, "lower onto the pile");
            yield return Release(() => _carrying = false, "release");
            yield return Hoist(() => DzTravel, "raise");
        }

        // Pile to car.
        private IEnumerable<Step> CycleOut()
        {
            Target car = default(Target);
            yield return Hoist(() => DzTravel, "raise");
            yield return Move(() =>
            {
                int shown = Mathf.Max(0, _shown);
                // Picks from the last filled slice, e.g. 6 shown gives EdgeAngle(5.5) ≈ 94.4°. An
                // empty ring uses the first slice at the deep height.
                _pileA = EdgeAngle(shown == 0 ? 0.5f : shown - 0.5f);
                _pileDz = shown == 0 ? -7.742f : DzPick;
                return new Target { A = _pileA, R = RPile, Rot = 0f };
            }, "to the pile", 1f);
            yield return Gate("wait for the next car load");
            yield return Hoist(() => _pileDz, "lower into the pile", 1f);
            yield return Clamp(() => _carrying = true, "grab");
            yield return Hoist(() => DzTravel, "lift");
            yield return Move(() => car = CarTarget(), "to the car");
            yield return Hoist(() => car.Dz, "lower onto the car");
            yield return Release(() => _carrying = false, "release");
            yield return Hoist(() => DzTravel, "raise");
        }

        private void Pose()
        {
            // Axes are applied with negated angles about Y, so positive slew and rot turn the
            // opposite way to Unity's positive Y rotation.
            Slew.localRotation = Quaternion.Euler(0f, -_slew.v, 0f);
            if (_carriage != null)
                _carriage.localPosition = new Vector3(_trolley.v - PoseX, 0f, 0f);
            if (_hook != null)
                _hook.localPosition = new Vector3(0f, _hoist.v, 0f);
            _rotator.localRotation = Quaternion.Euler(0f, -_rot.v, 0f);
            if (_pivA != null)
                _pivA.localRotation = Quaternion.Euler(-OpenDeg * _jaw.v, 0f, 0f);
            if (_pivB != null)
                _pivB.localRotation = Quaternion.Euler(OpenDeg * _jaw.v, 0f, 0f);
            if (_ropes != null)
            {
                // At hoist 3, scale is (19 − 15.9) / 6.1 ≈ 0.51, and the offset 19 * (1 − scale)
                // keeps the rope point at height RopeTop in place.
                float scale = (RopeTop - (RopeBot + _hoist.v)) / (RopeTop - RopeBot);
                _ropes.localScale = new Vector3(1f, scale, 1f);
                _ropes.localPosition = new Vector3(0f, RopeTop * (1f - scale), 0f);
            }
            if (_load.gameObject.activeSelf != _carrying)
                _load.gameObject.SetActive(_carrying);
            // Both world positions are read before either LookAt, so each barrel and rod aim at
            // each other's current points.
            foreach ((Transform barrel, Transform rod) in _cyls)
            {
                Vector3 barrelPos = barrel.position;
                Vector3 rodPos = rod.position;
                barrel.LookAt(rodPos, Slew.up);
                rod.LookAt(barrelPos, Slew.up);
            }
        }

        /// <summary>
        /// One crane action. Fn gets the scaled time step and returns true when done; Gate marks a
        /// step that waits on credit rather than moving.
        /// </summary>
        private class Step
        {
            public string Label;
            public Func<float, bool> Fn;
            public bool Gate;
        }

        /// <summary>
        /// Mutable struct, so StepAxis takes it by ref; v is position, vel is current speed, max
        /// and acc are limits.
        /// </summary>
        private struct Axis
        {
            public float v;
            public float vel;
            public float max;
            public float acc;
        }

        /// <summary>
        /// Slew angle in degrees, trolley radius, grapple angle, and hoist offset for the step.
        /// </summary>
        private struct Target
        {
            public float A;
            public float R;
            public float Rot;
            public float Dz;
        }
    }
}
