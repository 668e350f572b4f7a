// The host game's part, on the stand-ins of stubs/: a small world for the mod (map root with one yard marker,
// a ladder, the game's log model, track with a crane span and its storage twin, a log industry and log cars),
// the game's log unloader or loader, and the frame loop. The example and the tests share it.
using System;
using System.Collections.Generic;
using System.Linq;
using Character;
using Game;
using Game.State;
using Helpers;
using Model;
using Model.Definition.Data;
using Model.Ops;
using Model.Ops.Definition;
using Railroader.Modding;
using Track;
using UnityEngine;

namespace RadialLogYard.Example
{
    public class World
    {
        public const string Logs = "rr/logs";
        public const float Capacity = 200f;   // logs the industry stores
        public const float CarLoad = 40f;     // logs a car carries
        public const float Rate = 0.5f;       // logs a second the game's unloader or loader moves

        public readonly List<string> Lines = new List<string>();
        public Action<string> Echo;
        public ModEntryPoint Mod;
        public Transform Root, Marker;
        public PlayerCharacterController Player;
        public Industry Industry;
        public TrackSpan Crane, Storage;
        public readonly List<Car> Cars = new List<Car>();
        public bool Loading;

        // Storage on the same track beside the crane span, or on a parallel track joined by a switch. When
        // loading, the industry's log loader fills empty cars from a full store; else its unloader empties full cars.
        public static World Build(bool sameTrack = true, bool loading = false, int cars = 3, bool gameLog = true)
        {
            Engine.Reset();
            var w = new World { Loading = loading };
            WorldTransformer.Offset = new Vector3(1000f, 0f, 1000f);
            StateManager.IsHost = true;
            TrainController tc = TrainController.Shared = new TrainController();
            OpsController.Shared = new OpsController();
            CarLoadLibrary.Loads[Logs] = new Load { id = Logs, carTypeFilter = new CarTypeFilter { Types = new[] { "FL" } } };
            w.Root = new GameObject("Map").transform;
            MapObjectManager.Shared = new MapObjectManager { Root = w.Root };
            w.Marker = w.AddYard(Vector3.zero);
            Part("Ladder", w.Root, new Vector3(5f, 0f, 3f)).gameObject.AddComponent<Ladder>();
            if (gameLog)
            {
                var log = new GameObject("log-large-01");
                log.AddComponent<BoxCollider>();
                log.SetActive(false);
                tc.ContentLibrary.Prefabs["rr/log-large-01"] = log;
            }
            w.Player = new GameObject("Player").AddComponent<PlayerCharacterController>();
            w.Player.transform.localPosition = new Vector3(300f, 0f, 300f);

            Graph g = tc.Graph;
            TrackNode N(float x, float z) => new TrackNode(new Vector3(x, 0f, z) + WorldTransformer.Offset);
            Location head;
            if (sameTrack)
            {
                TrackNode n1 = N(50.5f, 10f);
                TrackSegment s0 = g.Add(N(50.5f, -60f), n1), s1 = g.Add(n1, N(50.5f, 120f));
                w.Crane = Span("logyard-crane", s0, 50f, 70f);      // z -10 .. 10, beside the crane
                w.Storage = Span("logyard-storage", s1, 0f, 50f);   // z 10 .. 60
                head = new Location(s1, 1f, TrackSegment.End.A);
            }
            else
            {
                TrackNode sw = N(50.5f, -40f), q = N(55.5f, -25f);
                g.Add(N(50.5f, -100f), sw);
                TrackSegment main = g.Add(sw, N(50.5f, 100f)), side = g.Add(q, N(55.5f, 100f));
                g.Add(sw, q);
                w.Crane = Span("logyard-crane", main, 30f, 50f);       // z -10 .. 10
                w.Storage = Span("logyard-storage", side, 25f, 85f);   // z 0 .. 60, 5 m to the side
                head = new Location(side, 26f, TrackSegment.End.A);
            }
            for (int i = 0; i < cars; i++)
            {
                Car car = w.AddCar("L" + (i + 1));
                if (i == 0) tc.MoveCar(car, head);
                else tc.MoveCarCoupleTo(car, w.Cars[i - 1].LocationB, w.Cars[i - 1]);
            }
            IndustryComponent worker = loading
                ? new IndustryLoaderBase { loadId = Logs, trackSpans = new[] { w.Crane } }
                : (IndustryComponent)new IndustryUnloader { loadId = Logs, trackSpans = new[] { w.Crane } };
            w.Industry = AddIndustry("logyard", new Vector3(60f, 0f, 30f), loading ? Capacity : 0f, worker);
            return w;
        }

        private static Transform Part(string name, Transform parent, Vector3 at = default)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }

        private static void Slots(Transform group, int n)
        {
            for (int i = 0; i < n; i++)
                Part("slot-" + i, group, new Vector3(i, 0f, 0f));
        }

        // A yard marker with the crane's parts, all blank placeholders.
        public Transform AddYard(Vector3 at)
        {
            Transform marker = Part("RadialLogYard|" + at, Root, at);
            Transform slew = Part("Slew", marker);
            var deck = slew.gameObject.AddComponent<BoxCollider>();
            deck.center = new Vector3(20f, 10f, 0f);
            deck.size = new Vector3(40f, 2f, 4f);
            Transform carriage = Part("Carriage", slew);
            Part("Ropes", carriage);
            Transform rotator = Part("Rotator", Part("Hook", carriage));
            Part("Rod0", Part("JawPivotA", rotator), new Vector3(0f, -1f, 0.5f));
            Part("JawPivotB", rotator);
            Part("Barrel0", rotator, new Vector3(0f, 1f, 0f));
            Slots(Part("Load", rotator), 2);
            Transform ring = Part("Ring", marker);
            for (int i = 0; i < 24; i++)
            {
                Slots(Part("seg-" + i, ring), 3);
                if (i > 0) Slots(Part("cap-" + i, ring), 1);
            }
            Transform standin = Part("StandinLog", marker);
            standin.gameObject.AddComponent<BoxCollider>();
            standin.gameObject.SetActive(false);
            return marker;
        }

        private static TrackSpan Span(string id, TrackSegment s, float from, float to)
        {
            TrackSpan span = new GameObject(id).AddComponent<TrackSpan>();
            span.id = id;
            span.lower = new Location(s, from, TrackSegment.End.A);
            span.upper = new Location(s, to, TrackSegment.End.A);
            return span;
        }

        public Car AddCar(string id)
        {
            Car car = new GameObject(id).AddComponent<Car>();
            car.id = car.DisplayName = id;
            car.CarType = "FL";
            car.Definition.LoadSlots.Add(new LoadSlot { RequiredLoadIdentifier = Logs, MaximumCapacity = CarLoad });
            car.Loads[0] = new CarLoadInfo { LoadId = Logs, Quantity = Loading ? 0f : CarLoad };
            car.air.BrakeCylinder.Pressure = 50f;
            TrainController.Shared.Cars.Add(car);
            Cars.Add(car);
            return car;
        }

        public static Industry AddIndustry(string id, Vector3 world, float stored, params IndustryComponent[] components)
        {
            var industry = new Industry { identifier = id, Position = WorldTransformer.WorldToGame(world), Components = components };
            industry.Storage.Capacities[Logs] = Capacity;
            industry.Storage.Quantities[Logs] = stored;
            OpsController.Shared.AllIndustries.Add(industry);
            return industry;
        }

        // The host loads the mod and then the world.
        public void Start()
        {
            Mod = new ModEntryPoint();
            Mod.OnModLoad(new ModContext { Write = line => { Lines.Add(line); Echo?.Invoke(line); } });
            Mod.OnWorldLoad();
        }

        public void Stop()
        {
            Mod.OnWorldUnload();
            Mod.OnModUnload();
        }

        // Frames at a fixed step, with the game's unloader or loader at work.
        public void Run(float seconds, float step = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-3f; t += step)
            {
                Work(step);
                Engine.RunFrame(step);
            }
        }

        // The game's log unloader (or loader): moves logs at a steady rate between the industry's storage and
        // the car whose middle stands on the middle of the crane span.
        public void Work(float dt)
        {
            Vector3 mid = Crane.GetCenterPoint();
            var on = new List<Car>();
            TrainController.Shared.GetCarsOnSpan(Crane, on, int.MaxValue);
            Car car = on.OrderBy(c => Off(c, mid)).FirstOrDefault();
            if (car == null || Off(car, mid) > car.carLength / 2f) return;
            float inCar = car.Loads[0]?.Quantity ?? 0f, stored = Industry.Storage.Quantities[Logs];
            float q = Loading ? Math.Min(Rate * dt, Math.Min(CarLoad - inCar, stored)) : -Math.Min(Rate * dt, Math.Min(inCar, Capacity - stored));
            car.Loads[0] = new CarLoadInfo { LoadId = Logs, Quantity = inCar + q };
            Industry.Storage.Quantities[Logs] = stored - q;
        }

        // How far the car's middle stands from mid.
        public static float Off(Car car, Vector3 mid) => Mathf.Sqrt((WorldTransformer.WorldToGame(car.transform.position) - mid).sqrMagnitude);

        // The cars in their order along the track.
        public IEnumerable<Car> AlongTheTrack() => Cars.OrderBy(c => c.transform.position.z);

        // The slew angle in degrees, from +x toward +z, as the crane's transform shows it.
        public static float SlewAngle(Transform marker)
        {
            Vector3 r = marker.Find("Slew").rotation * new Vector3(1f, 0f, 0f);
            return Mathf.Atan2(r.z, r.x) * Mathf.Rad2Deg;
        }

        public static int Stacks(Transform marker) => marker.Find("Ring").Cast<Transform>().Count(t => t.name.StartsWith("seg-") && t.gameObject.activeSelf);
        public static bool Carrying(Transform marker) => marker.Find("Slew/Carriage/Hook/Rotator/Load").gameObject.activeSelf;

        // One line of what the world shows.
        public string Describe() =>
            string.Format("{0} stacks, slew {1:0}°, {2}; cars along the track: {3}", Stacks(Marker), SlewAngle(Marker),
                Carrying(Marker) ? "carrying logs" : "empty grapple",
                string.Join(", ", AlongTheTrack()
                    .Select(c => string.Format("{0} {1:0}%", c.DisplayName, 100f * (c.Loads[0]?.Quantity ?? 0f) / CarLoad))));
    }
}
