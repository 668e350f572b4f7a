using System.Linq;
using RadialLogYard;
using RadialLogYard.Example;
using UnityEngine;
using Xunit;

// The engine and game stand-ins are static singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LifecycleTests
{
    [Fact]
    public void ModLoadLogsTheVersionAndUnloadRemovesARunnerStillThere()
    {
        var w = World.Build();
        w.Start();
        Assert.Equal("info: RadialLogYard 0.2.0 loaded", w.Lines[0]);
        Assert.NotNull(Object.FindAnyObjectByType<YardRunner>());

        w.Mod.OnModUnload();
        Assert.Null(Object.FindAnyObjectByType<YardRunner>());
    }

    [Fact]
    public void WorldLoadStartsARunnerAndUnloadDestroysItAndResetsTheLogRequest()
    {
        var w = World.Build();
        w.Start();
        YardRunner runner = Object.FindAnyObjectByType<YardRunner>();
        Assert.Equal("RadialLogYard", runner.name);
        w.Run(0.1f);
        Assert.Contains("info: RadialLogYard: yard found at (0.00, 0.00, 0.00)", w.Lines);

        w.Mod.OnWorldUnload();
        // Unity overloads == so a destroyed object compares equal to null even though the C#
        // reference is still held, which is why this is not Assert.Null.
        Assert.True(runner == null);
        w.Mod.OnWorldLoad();
        w.Run(0.1f);
        // A count of exactly two shows that world unload cleared the earlier log request, so the
        // reload asked for the game's log again instead of reusing the first answer.
        Assert.Equal(2, w.Lines.Count(l => l == "info: RadialLogYard: using the game's log rr/log-large-01"));
    }
}
