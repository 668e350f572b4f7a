// Stand-in for the host game: its map, state, train controller, cars and loads, industries, player and
// content loading. Not the game's code: only the members the mod calls, written from its calls, plus the
// few setters the host's part needs to build a world.
using System;
using System.Collections.Generic;
using System.Linq;
using Model;
using Model.Database;
using Track;
using UnityEngine;

namespace Game
{
    public class MapObjectManager
    {
        public static MapObjectManager Shared;
        public Transform Root;
    }
}

namespace Game.State
{
    public static class StateManager
    {
        public static bool IsHost;

        public static IDisposable TransactionScope() => new Scope();

        private sealed class Scope : IDisposable
        {
            public void Dispose() { }
        }
    }
}

namespace Helpers
{
    public static class WorldTransformer
    {
        // Game coordinates are world coordinates plus this offset.
        public static Vector3 Offset;
        public static Vector3 WorldToGame(Vector3 world) => world + Offset;
    }
}

public class TrainController
{
    public static TrainController Shared;
    public ContentLibrary ContentLibrary = new ContentLibrary();
    public Graph Graph = new Graph();
    public readonly List<Car> Cars = new List<Car>();

    // The cars with an end on the span.
    public void GetCarsOnSpan(TrackSpan span, List<Car> cars, int max)
    {
        foreach (Car c in Cars)
            if (cars.Count < max && c != null && (span.Contains(c.LocationA) || span.Contains(c.LocationB)))
                cars.Add(c);
    }

    // End A at location, the body behind it, uncoupled.
    public void MoveCar(Car car, Location location)
    {
        car.Uncouple();
        car.Place(Graph, location);
    }

    // One end at location, the body away from other, coupled to other.
    public void MoveCarCoupleTo(Car car, Location location, Car other)
    {
        car.Uncouple();
        Car.LogicalEnd near = other.ClosestLogicalEndTo(location, Graph);
        car.Place(Graph, Graph.LocationOrientedToward(location, other.LocationFor(near == Car.LogicalEnd.A ? Car.LogicalEnd.B : Car.LogicalEnd.A)));
        car.coupled[0] = other;
        other.coupled[(int)near] = car;
    }

    // The car whose body lies within radius of the point.
    public Car CheckForCarAtPoint(Vector3 point, float radius)
    {
        foreach (Car c in Cars)
        {
            if (c == null) continue;
            Vector3 a = Graph.GetPosition(c.LocationA), ab = Graph.GetPosition(c.LocationB) - a;
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            if ((a + ab * t - point).sqrMagnitude <= radius * radius) return c;
        }
        return null;
    }

    public static void ConnectCars(List<Car> cars, bool connect)
    {
        foreach (Car c in cars)
            c.air.connected = connect;
    }
}

namespace Model
{
    public struct CarLoadInfo
    {
        public string LoadId;
        public float Quantity;
    }

    public class CarDefinition
    {
        public List<Model.Definition.Data.LoadSlot> LoadSlots = new List<Model.Definition.Data.LoadSlot>();
    }

    public class CarAir
    {
        public bool handbrakeApplied;
        public bool connected;
        public BrakeCylinder BrakeCylinder = new BrakeCylinder();
    }

    public class BrakeCylinder
    {
        public float Pressure;
    }

    public class Car : MonoBehaviour
    {
        public enum LogicalEnd { A, B }

        public string id;
        public string DisplayName;
        public string CarType;
        public float velocity;
        public float carLength = 12f;
        public CarDefinition Definition = new CarDefinition();
        public CarLoadInfo?[] Loads = new CarLoadInfo?[1];
        public CarAir air = new CarAir();
        public Location LocationA, LocationB;
        internal readonly Car[] coupled = new Car[2];

        public CarLoadInfo? GetLoadInfo(string loadId, out int slotIndex)
        {
            slotIndex = Array.FindIndex(Loads, l => l?.LoadId == loadId);
            return slotIndex >= 0 ? Loads[slotIndex] : null;
        }

        public CarLoadInfo? GetLoadInfo(int slot) => Loads[slot];
        public Location LocationFor(LogicalEnd end) => end == LogicalEnd.A ? LocationA : LocationB;

        public LogicalEnd ClosestLogicalEndTo(Location location, Graph graph)
        {
            Vector3 p = graph.GetPosition(location);
            return (graph.GetPosition(LocationA) - p).sqrMagnitude <= (graph.GetPosition(LocationB) - p).sqrMagnitude ? LogicalEnd.A : LogicalEnd.B;
        }

        public bool TryGetAdjacentCar(LogicalEnd end, out Car car)
        {
            car = coupled[(int)end];
            return car != null;
        }

        // The whole coupled group, this car first.
        public IEnumerable<Car> EnumerateCoupled(LogicalEnd end)
        {
            var group = new List<Car> { this };
            for (int i = 0; i < group.Count; i++)
                foreach (Car c in group[i].coupled)
                    if (c != null && !group.Contains(c)) group.Add(c);
            return group;
        }

        internal void Uncouple()
        {
            for (int i = 0; i < 2; i++)
            {
                Car other = coupled[i];
                if (other != null) other.coupled[Array.IndexOf(other.coupled, this)] = null;
                coupled[i] = null;
            }
        }

        // End A at front, facing out; the body and end B behind it. The transform follows: centre, forward along the track.
        internal void Place(Graph graph, Location front)
        {
            LocationA = front;
            LocationB = graph.LocationByMoving(front.Flipped(), carLength, false, false);
            Vector3 a = graph.GetPosition(LocationA), b = graph.GetPosition(LocationB);
            transform.localPosition = (a + b) * 0.5f - Helpers.WorldTransformer.Offset;
            transform.localRotation = Quaternion.LookRotation(a - b, Vector3.up);
        }
    }

    public static class CarPropertyChanges
    {
        public static void SetHandbrake(Car car, bool applied) => car.air.handbrakeApplied = applied;
        public static bool SupportsBleed(Car car) => car.air != null;
        public static void SetBleed(Car car) => car.air.BrakeCylinder.Pressure = 0f;
    }
}

namespace Model.Definition.Data
{
    public class LoadSlot
    {
        public string RequiredLoadIdentifier;
        public float MaximumCapacity;
        public float CalculateMaximumCapacity(Model.Ops.Definition.Load load, Car car) => MaximumCapacity;
    }
}

namespace Model.Ops.Definition
{
    public class CarTypeFilter
    {
        // Car types, or "*" for all of them.
        public string[] Types = new string[0];
        public bool IsEmpty => Types.Length == 0;
        public bool MatchesAll => Types.Contains("*");
        public bool Matches(string carType) => MatchesAll || Types.Contains(carType);
    }

    public class Load
    {
        public string id;
        public CarTypeFilter carTypeFilter = new CarTypeFilter();
    }

    public static class CarLoadLibrary
    {
        public static readonly Dictionary<string, Load> Loads = new Dictionary<string, Load>();
        public static Load GetLoad(string id) => Loads.TryGetValue(id, out Load load) ? load : null;
    }
}

namespace Model.Ops
{
    using Model.Ops.Definition;

    public class OpsController
    {
        public static OpsController Shared;
        public List<Industry> AllIndustries = new List<Industry>();
    }

    public class IndustryStorage
    {
        public readonly Dictionary<string, float> Quantities = new Dictionary<string, float>();
        public readonly Dictionary<string, float> Capacities = new Dictionary<string, float>();
        public float QuantityInStorage(Load load, string destination) => Quantities.TryGetValue(load.id, out float q) ? q : 0f;
    }

    public class Industry
    {
        public string identifier;
        public Vector3 Position;
        public IndustryComponent[] Components = new IndustryComponent[0];
        public IndustryStorage Storage = new IndustryStorage();

        public bool TryGetStorageCapacity(Load load, ref float capacity)
        {
            if (!Storage.Capacities.TryGetValue(load.id, out float c)) return false;
            capacity = c;
            return true;
        }
    }

    public class IndustryComponent
    {
        public TrackSpan[] trackSpans = new TrackSpan[0];
    }

    public class IndustryUnloader : IndustryComponent
    {
        public string loadId;
    }

    public class IndustryLoaderBase : IndustryComponent
    {
        public string loadId;
    }

    public class TeleportLoadingIndustry : IndustryComponent
    {
        public TrackSpan[] inputSpans;
        public TrackSpan[] outputSpans;
    }
}

namespace Character
{
    public class PlayerCharacterController : MonoBehaviour
    {
        public bool IsOnLadder;
    }

    public class Ladder : MonoBehaviour { }
}

namespace Model.Database
{
    // The game's content: prefabs by their locator.
    public class ContentLibrary
    {
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        internal GameObject Find(AssetLocator locator) =>
            Prefabs.TryGetValue(locator.Path, out GameObject prefab) ? prefab : throw new KeyNotFoundException("no asset " + locator.Path);
    }

    public struct AssetLocator
    {
        public string Path;
        public static AssetLocator Parse(string text) => new AssetLocator { Path = text };
    }

    public class LoadedAsset
    {
        public GameObject Asset;
    }

    public class ModelAssetManager<TKey> : IDisposable
    {
        private readonly ContentLibrary _library;
        private readonly Dictionary<TKey, LoadedAsset> _loaded = new Dictionary<TKey, LoadedAsset>();

        public ModelAssetManager(ContentLibrary library) { _library = library; }

        public Batch BuildBatch() => new Batch(this);
        public LoadedAsset GetLoadedAsset(TKey key) => _loaded.TryGetValue(key, out LoadedAsset asset) ? asset : null;
        public void Dispose() => _loaded.Clear();

        public class Batch
        {
            private readonly ModelAssetManager<TKey> _manager;
            private readonly List<(TKey key, AssetLocator locator, Action<GameObject> onLoaded)> _loads = new List<(TKey, AssetLocator, Action<GameObject>)>();

            internal Batch(ModelAssetManager<TKey> manager) { _manager = manager; }

            public Batch Load(TKey key, AssetLocator locator, Action<GameObject> onLoaded)
            {
                _loads.Add((key, locator, onLoaded));
                return this;
            }

            // Loads each asset from the content library; the first that fails goes to onError, else onDone follows.
            public void Execute(Action onDone, Action<TKey, Exception> onError)
            {
                foreach ((TKey key, AssetLocator locator, Action<GameObject> onLoaded) in _loads)
                {
                    GameObject asset;
                    try { asset = _manager._library.Find(locator); }
                    catch (Exception e)
                    {
                        onError(key, e);
                        return;
                    }
                    _manager._loaded[key] = new LoadedAsset { Asset = asset };
                    onLoaded(asset);
                }
                onDone();
            }
        }
    }
}
