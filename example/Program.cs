// The start: plays the host game's part. Loads the mod, builds a small world, runs the engine's frame loop
// for some minutes of game time and unloads, printing what the mod logs and, every minute, what the world shows.
using System;
using RadialLogYard.Example;
using UnityEngine;

var world = World.Build();
world.Echo = line => Console.WriteLine("{0,6:0.0} s  {1}", Time.unscaledTime, line);
world.Start();
for (int minute = 1; minute <= 10; minute++)
{
    world.Run(60f);
    Console.WriteLine("{0,6:0.0} s  world: {1}", Time.unscaledTime, world.Describe());
}
world.Stop();
