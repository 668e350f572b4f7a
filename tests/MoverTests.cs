using System;
using System.Linq;
using Game.State;
using Model;
using RadialLogYard.Example;
using Track;
using Xunit;

public class MoverTests
{
    /// <summary>
    /// Car ids in their order along the track, so rotations of the cut can be compared as arrays
    /// such as L2, L3, L1.
    /// </summary>
    private static string[] Order(World w) => w.AlongTheTrack().Select(c => c.id).ToArray();

    // How far the car's middle stands from the middle of the crane span.
    private static float OffCrane(World w, Car car) => World.Off(car, w.Crane.GetCenterPoint());

    private static void RunUntil(World w, string line)
    {
        // Steps one simulated second at a time, at most 600 times (ten minutes), and stops as soon
        // as a line containing the text appears. The assertion after the loop then fails with the
        // missing text instead of the loop running forever.
        for (int i = 0; i < 600 && !w.Lines.Any(l => l.Contains(line)); i++) w.Run(1f);
        Assert.Contains(w.Lines, l => l.Contains(line));
    }

    [Theory]
    [InlineData(true, false, "spans logyard-crane + logyard-storage (same track, cars unloaded under the crane): cars come to the crane")]
    [InlineData(false, false, "spans logyard-crane + logyard-storage (another track, cars unloaded under the crane): cars come to the crane")]
    [InlineData(true, true, "spans logyard-crane + logyard-storage (same track, cars loaded under the crane): cars come to the crane")]
    public void TheSpansModeAndLayoutAreDescribedOnce(bool sameTrack, bool loading, string what)
    {
        var w = YardTests.Started(World.Build(sameTrack, loading));
        w.Run(65f);
        // 65 seconds spans several yard scans, so Single shows the mode and layout description is
        // logged once, not on every scan.
        Assert.Single(w.Lines, l => l.Contains("RadialLogYard: 'logyard': "));
        Assert.Contains("info: RadialLogYard: 'logyard': " + what, w.Lines);
    }

    [Theory]
    [InlineData(0, "span logyard-crane but no matching 'logyard-storage' span: cars are not moved")]
    [InlineData(1, "spans logyard-crane + logyard-storage, but logyard-crane is not ticked on logyard's log unloader or loader: cars are not moved")]
    [InlineData(2, "(same track, cars unloaded under the crane): cars come to the crane; note logyard-storage is ticked on the industry too")]
    public void SpansWithoutATwinOrAModeMoveNothingAndATickedStorageIsNoted(int fault, string what)
    {
        var w = World.Build();
        // Fault 0 renames the storage span so the crane span has no matching twin.
        if (fault == 0) w.Storage.id = "logyard-spare";
        // Fault 1 empties the spans on the industry's first component, so the crane span is not
        // ticked.
        if (fault == 1) w.Industry.Components[0].trackSpans = new TrackSpan[0];
        // Fault 2 ticks both spans, so cars still move but a note is added.
        if (fault == 2) w.Industry.Components[0].trackSpans = new[] { w.Crane, w.Storage };
        YardTests.Started(w);
        w.Run(20f);
        Assert.Contains(w.Lines, l => l.Contains(what));
        // Only fault 2 leads to a move, seen as the "slid the cut" line.
        Assert.Equal(fault == 2, w.Lines.Any(l => l.Contains("slid the cut")));
    }

    [Fact]
    public void SameTrackTheCutSlidesUpAndDoneHeadCarsGoToTheFarEndUntilItIsBackInOrder()
    {
        var w = YardTests.Started(World.Build());
        // After 9.5 seconds L1 is still more than 10 units from the crane middle. Three seconds
        // later the slide of 56 ft has finished and L1 sits within 0.01 of it.
        w.Run(9.5f);
        Assert.True(OffCrane(w, w.Cars[0]) > 10f);
        w.Run(3f);
        Assert.Contains("info: RadialLogYard: slid the cut of 3 up 56 ft so L1 is under the crane", w.Lines);
        Assert.InRange(OffCrane(w, w.Cars[0]), 0f, 0.01f);
        // L2's A end is still coupled to L1, so the same-track slide moves the cut as one coupled
        // group.
        Assert.True(w.Cars[1].TryGetAdjacentCar(Car.LogicalEnd.A, out Car front) && front == w.Cars[0]);

        // Once L1 is empty it goes to the far end and the rest slide up one car, putting L2 under
        // the crane in the order L2, L3, L1.
        RunUntil(w, "L1 (empty) to the far end, the rest slid up one car, L2 under the crane");
        Assert.InRange(OffCrane(w, w.Cars[1]), 0f, 0.01f);
        Assert.Equal(new[] { "L2", "L3", "L1" }, Order(w));
        RunUntil(w, "cut is back in its original order");
        Assert.Equal(new[] { "L1", "L2", "L3" }, Order(w));
        Assert.Single(w.Lines, l => l == "info: RadialLogYard: all 3 cars empty, the cut is back in its original order");
        // Each car's first load is at most 0.4 once the cut reports all cars empty.
        Assert.All(w.Cars, c => Assert.True(c.Loads[0].Value.Quantity <= 0.4f));
    }

    [Fact]
    public void OtherTrackEachCarIsDrivenAcrossAndBackToTheFarEndAndDoneCarsRotate()
    {
        var w = World.Build(sameTrack: false);
        // L1 starts with zero logs, so the first move only sends it to the far end without
        // crossing to the crane.
        w.Cars[0].Loads[0] = new CarLoadInfo { LoadId = World.Logs, Quantity = 0f };
        YardTests.Started(w);
        RunUntil(w, "L1 (already empty) to the far end of the cut");
        Assert.Equal(new[] { "L2", "L3", "L1" }, Order(w));
        RunUntil(w, "L2 across to the crane, the cut closed up");
        Assert.InRange(OffCrane(w, w.Cars[1]), 0f, 0.01f);
        // On the other track the car under the crane stands alone, uncoupled at both its A and B
        // ends.
        Assert.False(w.Cars[1].TryGetAdjacentCar(Car.LogicalEnd.A, out _) || w.Cars[1].TryGetAdjacentCar(Car.LogicalEnd.B, out _));

        RunUntil(w, "L2 (empty) back to the far end of the cut");
        // On return L2 is coupled behind L1 again at its A end.
        Assert.True(w.Cars[1].TryGetAdjacentCar(Car.LogicalEnd.A, out Car behind) && behind == w.Cars[0]);
        RunUntil(w, "all 3 cars empty");
        Assert.All(w.Cars, c => Assert.True(w.Storage.Contains(c.LocationA) && c.Loads[0].Value.Quantity <= 0.4f));
    }

    [Theory]
    [InlineData(0, null)]
    [InlineData(1, "waiting: car X on the spans is not a log car, nothing is moved")]
    [InlineData(2, "waiting: X (off the spans) is coupled to the cut, nothing is moved")]
    public void NothingMovesOffTheHostWithANonLogCarOrWithACarCoupledOffTheSpans(int fault, string wait)
    {
        var w = World.Build();
        // Fault 0 runs as a client, not the host, so no car may move and nothing is logged.
        if (fault == 0) StateManager.IsHost = false;
        else
        {
            // Fault 2 cuts the storage span off at 35, so the extra car X coupled past L3 stands
            // off the spans.
            if (fault == 2) w.Storage.upper = new Location(w.Storage.lower.Value.segment, 35f, TrackSegment.End.A);
            Car x = w.AddCar("X");
            // With its load slots cleared, X is not a log car.
            if (fault == 1) x.Definition.LoadSlots.Clear();
            TrainController.Shared.MoveCarCoupleTo(x, w.Cars[2].LocationB, w.Cars[2]);
        }
        // Positions are kept as one string so any movement at all, however small, breaks the
        // equality.
        string before = string.Join(";", w.Cars.Select(c => c.transform.position));
        YardTests.Started(w);
        w.Run(40f);
        Assert.Equal(before, string.Join(";", w.Cars.Select(c => c.transform.position)));
        if (wait != null) Assert.Contains("info: RadialLogYard: " + wait, w.Lines);
    }

    [Fact]
    public void WithNoRoomPastTheCutTheMoveWaits30Seconds()
    {
        var w = World.Build();
        TrackSegment s = w.Storage.lower.Value.segment;
        // An upper bound of 30 leaves no room for one more car past the cut.
        w.Storage.upper = new Location(s, 30f, TrackSegment.End.A);
        YardTests.Started(w);
        RunUntil(w, "waiting: no room for one more car past the far end of the cut on logyard-storage");
        // Room is made after the wait line appears. The next try comes only after the 30-second
        // wait: nothing moves within 27 seconds, and the move is logged by 32.
        w.Storage.upper = new Location(s, 50f, TrackSegment.End.A);
        w.Run(27f);
        Assert.DoesNotContain(w.Lines, l => l.Contains("to the far end"));
        w.Run(5f);
        Assert.Contains(w.Lines, l => l.Contains("L1 (empty) to the far end"));
    }

    [Fact]
    public void AfterAMoveEachCoupledGroupHasThreeHandbrakesAirConnectedAndCylindersBled()
    {
        // Four cars in one coupled group: after the slide three have handbrakes set, and every car
        // has its air connected and its brake cylinder at zero pressure.
        var w = YardTests.Started(World.Build(cars: 4));
        w.Run(12.5f);
        Assert.Contains(w.Lines, l => l.Contains("slid the cut of 4"));
        Assert.Equal(3, w.Cars.Count(c => c.air.handbrakeApplied));
        Assert.All(w.Cars, c => Assert.True(c.air.connected && c.air.BrakeCylinder.Pressure == 0f));
    }
}
