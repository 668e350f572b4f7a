using System;
using System.Collections.Generic;
using Character;
using Helpers;
using Model.Database;
using UnityEngine;

namespace RadialLogYard
{
    // Finds the yard markers, reads each yard every few seconds and ticks it every frame.
    public class YardRunner : MonoBehaviour
    {
        private const string MarkerPrefix = "RadialLogYard|";
        private const float ScanEvery = 15f;
        private const float ReadEvery = 2f;   // how often the yards are read

        private readonly List<Yard> _yards = new List<Yard>();
        private float _nextScan;
        private float _nextRead;
        private float _lastRead;
        private PlayerCharacterController _player;

        private void Update()
        {
            float now = Time.unscaledTime;
            if (now >= _nextScan)
            {
                // The next scan is scheduled before scanning, so a scan that throws is retried
                // only after another 15 seconds.
                _nextScan = now + ScanEvery;
                Scan();
            }
            RequestGameLog(now);
            if (now >= _nextRead)
            {
                // The first read has no earlier one, so it assumes the regular interval; reads at
                // 10 s and 12 s give dt 2.
                float dt = _lastRead > 0 ? now - _lastRead : ReadEvery;
                _lastRead = now;
                _nextRead = now + ReadEvery;
                foreach (Yard y in _yards)
                    Safe(y, () => y.Read(dt, now));
            }

            float fdt = Time.deltaTime;
            // Ticks run every frame on scaled frame time, while reads use unscaled time.
            foreach (Yard y in _yards)
                Safe(y, () => y.Tick(fdt, PlayerOn(y)));
        }

        // A fault ends the work and is reported once. It must not reach the other mods or the game.
        private static void Safe(Yard y, Action a)
        {
            // A broken yard stays skipped while its marker exists, since the scan never recreates
            // a yard for a tracked marker.
            if (y.Broken) return;
            try
            {
                a();
            }
            catch (Exception e)
            {
                y.Broken = true;
                ModEntryPoint.Log?.Error($"RadialLogYard: yard at {y.Where} stopped: {e}");
            }
        }

        private void Scan()
        {
            // Destroyed markers compare equal to null in Unity, so their yards are dropped here.
            _yards.RemoveAll(y => y.Marker == null);
            var root = Game.MapObjectManager.Shared?.Root;
            if (root == null) return;

            foreach (Transform tr in root.GetComponentsInChildren<Transform>(true))
            {
                if (!tr.name.StartsWith(MarkerPrefix, StringComparison.Ordinal)) continue;
                if (_yards.Exists(y => y.Marker == tr)) continue;
                var yard = Yard.Create(tr);
                if (yard != null) _yards.Add(yard);
            }

            // Runs for every yard on each scan, not only the new ones.
            foreach (var y in _yards)
                Safe(y, y.AdoptLadders);

            if (_player == null)
                _player = UnityEngine.Object.FindAnyObjectByType<PlayerCharacterController>();
        }

        // The game's own log asset, requested once through the game's content library,
        // asynchronously. When it fails or comes back empty, the stand-in log is used.
        private static ModelAssetManager<int> _mgr;
        /// <summary>
        /// Negative means not requested yet; reset on destroy so the next world requests again.
        /// </summary>
        private static float _requestedAt = -1f;
        internal static GameObject GameLog;
        internal static bool GameLogFailed;

        private static void RequestGameLog(float now)
        {
            if (_requestedAt >= 0 || TrainController.Shared == null) return;
            _requestedAt = now;
            try
            {
                _mgr = new ModelAssetManager<int>(TrainController.Shared.ContentLibrary);
                // Key 0 must match the key read back in the completion callback.
                _mgr.BuildBatch().Load(0, AssetLocator.Parse("rr/log-large-01"),
                        _ => { })
                    .Execute(() => { GameLog = _mgr.GetLoadedAsset(0)?.Asset; if (GameLog == null) GameLogFailed = true;
                                     ModEntryPoint.Log?.Info(GameLog != null
                                         ? "RadialLogYard: using the game's log rr/log-large-01"
                                         : "RadialLogYard: rr/log-large-01 loaded empty, using the stand-in log"); },
                             (_, err) => { GameLogFailed = true;
                                           ModEntryPoint.Log?.Warning("RadialLogYard: could not load rr/log-large-01 (" + (err != null ? err.Message : null) + "), using the stand-in log"); });
            }
            catch (Exception e)
            {
                GameLogFailed = true;
                ModEntryPoint.Log?.Warning("RadialLogYard: could not request rr/log-large-01 (" + e.Message + "), using the stand-in log");
            }
        }

        // Yards wait for the answer to the request above, for a bounded time, so they
        // do not all flash a stand-in log at the start and then another at the end.
        internal static bool LogReady(float now) =>
            GameLog != null || GameLogFailed || (_requestedAt >= 0 && now - _requestedAt > 30f);

        private void OnDestroy()
        {
            try { _mgr?.Dispose(); } catch { }
            _mgr = null; GameLog = null; GameLogFailed = false; _requestedAt = -1f;
        }

        // The player counts as on the yard when close to the marker and either on a ladder
        // or standing on a collider that belongs to the yard's slew.
        private bool PlayerOn(Yard y)
        {
            if (_player == null) return false;
            Vector3 p = _player.transform.position;
            // Squared distance check: within 70 metres of the marker.
            if ((p - y.Marker.position).sqrMagnitude > 70f * 70f) return false;
            if (_player.IsOnLadder) return true;     // standing on a ladder
            // The ray starts 0.5 above the player and reaches 1.6 down, so ground up to 1.1 below
            // the feet counts; triggers are ignored.
            return Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.6f,
                                   ~0, QueryTriggerInteraction.Ignore)
               && hit.collider != null && hit.collider.transform.IsChildOf(y.Slew);
        }
    }
}
