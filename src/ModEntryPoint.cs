/*
 * Holds the mod's logger for other code to use and gives each loaded world one YardRunner object,
 * which is destroyed again when the world or the mod unloads.
 */
using System;
using Railroader.Modding;
using UnityEngine;

namespace RadialLogYard
{
    public class ModEntryPoint : IModEntryPoint, IWorldLifecycle
    {
        public const string Version = "0.2.0";
        public static IModLogger Log { get; private set; }

        private GameObject _runner;

        public void OnModLoad(IModContext context)
        {
            Log = context.Log;
            Log.Info($"RadialLogYard {Version} loaded");
        }

        public void OnModUnload()
        {
            // Unloading the mod while a world is still loaded removes the runner too.
            OnWorldUnload();
            Log = null;
        }

        public void OnWorldLoad()
        {
            _runner = new GameObject("RadialLogYard");
            _runner.AddComponent<YardRunner>();
        }

        public void OnWorldUnload()
        {
            if (_runner != null)
                UnityEngine.Object.Destroy(_runner);
            _runner = null;
        }
    }
}
