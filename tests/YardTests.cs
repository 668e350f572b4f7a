/*
 * Tests the visual and crane side of a yard built from marker objects under the scene root. The
 * tests check when markers become yards and how the ring of stacks and slots shows the industry's
 * stored logs. Other tests cover the slew cycle between car and pile, ladders that ride the slew,
 * a player freezing the crane, and a failing yard being skipped. Started, Filled and Cycle are
 * shared helpers. MoverTests also uses Started so every test begins after one frame.
 */
using System;
using System.Linq;
using Character;
using RadialLogYard.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class YardTests
{
    // The host starts the mod and runs the first frame.
    internal static World Started(World w)
    {
        w.Start();
        w.Run(0.1f);
        return w;
    }

    /// <summary>
    /// Counts slot transforms holding at least one child, including inactive ones, because
    /// GetComponentsInChildren is passed true.
    /// </summary>
    private static int Filled(Transform marker) =>
        marker.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("slot-") && t.childCount > 0);

    // Runs until the grapple takes logs and lets them go again: the slew angles at both moments.
    private static (float grab, float release) Cycle(World w)
    {
        float? grab = null;
        // 6000 steps of 0.1 s cap the wait at 600 simulated seconds.
        for (int i = 0; i < 6000; i++)
        {
            w.Run(0.1f);
            bool carrying = World.Carrying(w.Marker);
            // Records the slew angle at the first frame the grapple carries logs. It returns once
            // carrying ends, giving the grab and release angles.
            if (carrying && grab == null) grab = World.SlewAngle(w.Marker);
            if (!carrying && grab != null) return (grab.Value, World.SlewAngle(w.Marker));
        }
        throw new Exception("no crane cycle");
    }

    [Fact]
    public void MarkersBecomeYardsEveryScanAndAnIncompleteOneIsWarnedAboutAndLeftAlone()
    {
        var w = World.Build();
        // This marker has only a Slew child, so it is incomplete: it gets a warning, and its Slew
        // gains no Rigidbody.
        Transform bare = new GameObject("RadialLogYard|bare").transform;
        bare.SetParent(w.Root, false);
        new GameObject("Slew").transform.SetParent(bare, false);
        Started(w);
        Assert.Contains("info: RadialLogYard: yard found at (0.00, 0.00, 0.00)", w.Lines);
        Assert.Contains("warning: RadialLogYard: RadialLogYard|bare at (0.00, 0.00, 0.00) is missing parts, left alone", w.Lines);
        Assert.Null(bare.Find("Slew").gameObject.GetComponent<Rigidbody>());

        // The first frame ran 0.1 s, so at 14.9 s the new marker is not yet a yard. It is found by
        // 15.1 s, on the next scan.
        w.AddYard(new Vector3(200f, 0f, 0f));
        w.Run(14.8f);
        Assert.DoesNotContain(w.Lines, l => l.Contains("yard found at (200.00"));
        w.Run(0.2f);
        Assert.Contains("info: RadialLogYard: yard found at (200.00, 0.00, 0.00)", w.Lines);
    }

    [Fact]
    public void LaddersWithin80MetresTurnWithTheCraneFromWhereTheyStood()
    {
        var w = World.Build();
        Transform far = new GameObject("Far").transform;
        far.SetParent(w.Root, false);
        // 81 m is just past the 80 m reach, so this ladder stays under the root.
        far.localPosition = new Vector3(81f, 0f, 0f);
        far.gameObject.AddComponent<Ladder>();
        Transform ladder = w.Root.Find("Ladder"), slew = w.Marker.Find("Slew");
        Started(w);
        Assert.Equal(slew, ladder.parent);
        Assert.Equal(w.Root, far.parent);
        // Reparenting keeps the ladder where it stood, at (5, 0, 3).
        Assert.Equal(new Vector3(5f, 0f, 3f).ToString(), ladder.position.ToString());

        while (Math.Abs(World.SlewAngle(w.Marker)) < 10f) w.Run(1f);
        // After the slew turns at least 10 degrees, the ladder's position is that same point
        // rotated by the slew.
        Assert.Equal((slew.rotation * new Vector3(5f, 0f, 3f)).ToString(), ladder.position.ToString());
    }

    [Theory]
    [InlineData(true, "log-large-01(Clone)")]
    [InlineData(false, "StandinLog(Clone)")]
    public void SlotsGetCopiesOfTheGamesLogOrTheStandInWithoutCollidersAtMost60AFrame(bool gameLog, string copy)
    {
        var w = World.Build(gameLog: gameLog);
        // A full store fills every slot. The first frame fills 60, the cap per frame, and the next
        // frame reaches 24 × 3 + 2 = 74.
        w.Industry.Storage.Quantities[World.Logs] = World.Capacity;
        Started(w);
        Assert.Equal(60, Filled(w.Marker));
        w.Run(0.1f);
        Assert.Equal(24 * 3 + 2, Filled(w.Marker));
        Transform slot = w.Marker.Find("Ring/seg-23/slot-2");
        Assert.Equal(copy, slot.Cast<Transform>().Single().name);
        // The ring holds no colliders, even on copies of the game's own log.
        Assert.Empty(w.Marker.Find("Ring").GetComponentsInChildren<Collider>(true));
        Assert.Equal(!gameLog, w.Lines.Contains("warning: RadialLogYard: could not load rr/log-large-01 (no asset rr/log-large-01), using the stand-in log"));
    }

    [Fact]
    public void TheRingShowsTheStoredShareWithItsCapAtTheCount()
    {
        var w = World.Build();
        // Half of capacity 200 gives 12 of 24 stacks. The zero-based seg-11 is the last one shown,
        // and only cap-12 is active.
        w.Industry.Storage.Quantities[World.Logs] = World.Capacity / 2f;
        Started(w);
        Assert.Contains("info: RadialLogYard: yard at (0.00, 0.00, 0.00) follows 'logyard' (rr/logs, capacity 200)", w.Lines);
        Assert.Equal(12, World.Stacks(w.Marker));
        Assert.True(w.Marker.Find("Ring/seg-11").gameObject.activeSelf);
        Assert.Equal(new[] { "cap-12" }, w.Marker.Find("Ring").Cast<Transform>().Where(t => t.name.StartsWith("cap-") && t.gameObject.activeSelf).Select(t => t.name));
    }

    [Fact]
    public void TheRingRedrawsOnlyPastThe065Hysteresis()
    {
        var w = World.Build();
        w.Industry.Storage.Quantities[World.Logs] = World.Capacity / 2f;
        Started(w);
        // 12.6/24 is 0.6 of a stack past 12, under the 0.65 margin, so the ring stays at 12. At
        // 12.7/24, 0.7 past, it redraws to 13. The 2.5-second runs give the ring time to refresh.
        w.Industry.Storage.Quantities[World.Logs] = World.Capacity * 12.6f / 24f;
        w.Run(2.5f);
        Assert.Equal(12, World.Stacks(w.Marker));
        w.Industry.Storage.Quantities[World.Logs] = World.Capacity * 12.7f / 24f;
        w.Run(2.5f);
        Assert.Equal(13, World.Stacks(w.Marker));
    }

    [Fact]
    public void WithNoIndustryWithin500MetresTheRingIsFullTheCraneParkedAndOneWarningLogged()
    {
        var w = World.Build();
        // (400, 0, 400) is about 566 m from the yard, outside the 500 m search.
        w.Industry.Position = Helpers.WorldTransformer.WorldToGame(new Vector3(400f, 0f, 400f));
        Started(w);
        w.Run(30f);
        // Over 30 seconds the warning appears once. The ring stays full, the crane parked at angle
        // 0, and the cars unmoved.
        Assert.Single(w.Lines, l => l.StartsWith("warning: RadialLogYard: no industry storing logs within 500 m of the yard at (0.00, 0.00, 0.00)"));
        Assert.Equal(24, World.Stacks(w.Marker));
        Assert.Equal(0f, World.SlewAngle(w.Marker));
        Assert.False(World.Carrying(w.Marker));
        Assert.Equal(new[] { "L1", "L2", "L3" }, w.AlongTheTrack().Select(c => c.id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheCraneCarriesCarToPileWhenCarsUnloadAndPileToCarWhenTheyLoadThenParks(bool loading)
    {
        var w = Started(World.Build(loading: loading));
        (float grab, float release) = Cycle(w);
        // When loading, logs go from the pile to the car, so the car angle is the release and the
        // pile angle the grab.
        float car = loading ? release : grab, pile = loading ? grab : release;
        Assert.InRange(car, -3f, 3f);
        Assert.True(Math.Abs(pile) > 20f, "pile at " + pile);

        // 400 seconds lets the whole cut be served and restored once. Another 60 lets the crane
        // park at angle 0 with the hook at (5, 3, 0), empty.
        w.Run(400f);
        Assert.Single(w.Lines, l => l.Contains("cut is back in its original order"));
        w.Run(60f);
        Assert.InRange(World.SlewAngle(w.Marker), -0.01f, 0.01f);
        Assert.Equal(new Vector3(5f, 3f, 0f).ToString(), w.Marker.Find("Slew/Carriage/Hook").position.ToString());
        Assert.False(World.Carrying(w.Marker));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void APlayerOnALadderOrOnTheCraneFreezesItWhileTheRingStillFills(bool onLadder)
    {
        var w = Started(World.Build());
        while (!World.Carrying(w.Marker)) w.Run(0.1f);
        // The crane is caught mid-carry, three seconds after the grab, before the player steps on.
        w.Run(3f);
        Transform slew = w.Marker.Find("Slew"), hook = w.Marker.Find("Slew/Carriage/Hook");
        w.Player.IsOnLadder = onLadder;
        // On a ladder the player stands at (10, 0, 0). On the crane the point (20, 11, 0) is
        // rotated with the slew so the player stays on it.
        w.Player.transform.localPosition = onLadder ? new Vector3(10f, 0f, 0f) : slew.rotation * new Vector3(20f, 11f, 0f);
        string pose = World.SlewAngle(w.Marker) + " " + hook.position;
        int filled = Filled(w.Marker);
        w.Run(40f);
        Assert.Equal(pose, World.SlewAngle(w.Marker) + " " + hook.position);
        // While frozen the crane keeps its pose for 40 seconds, yet more slots fill.
        Assert.True(Filled(w.Marker) > filled);

        // Moving the player far away lets the crane move again within five seconds.
        w.Player.transform.localPosition = new Vector3(300f, 0f, 300f);
        w.Run(5f);
        Assert.NotEqual(pose, World.SlewAngle(w.Marker) + " " + hook.position);
    }

    [Fact]
    public void AYardThatThrowsIsReportedOnceAndSkippedWhileAnotherGoesOn()
    {
        var w = World.Build();
        w.AddYard(new Vector3(3000f, 0f, 0f));
        // A second yard at 3000 m gets an industry 50 m away built with a null last argument. That
        // yard throws a NullReferenceException, reported once in 120 seconds, while the first yard
        // keeps moving cars and showing stacks.
        World.AddIndustry("faulty", new Vector3(3050f, 0f, 0f), 0f, null);
        Started(w);
        w.Run(120f);
        Assert.Single(w.Lines, l => l.StartsWith("error: RadialLogYard: yard at (3000.00, 0.00, 0.00) stopped: System.NullReferenceException"));
        Assert.Contains(w.Lines, l => l.Contains("L1 (empty) to the far end"));
        Assert.True(World.Stacks(w.Marker) > 0);
    }
}
