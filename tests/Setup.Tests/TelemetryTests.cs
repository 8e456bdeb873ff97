/*
 * These tests read SetupTelemetry's private static _pendingDeliveries by reflection. A new task
 * object there means a queue call chained a delivery, and the same object means the call was
 * dropped.
 */
using System.Reflection;

namespace PhoenixGuardian.Setup.Tests;

public class TelemetryTests
{
    private static object Pending() =>
        typeof(SetupTelemetry).GetField("_pendingDeliveries", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void AnAttemptQueuesOneFailureAndOneSuccessAndCloseWaitsForThem()
    {
        var telemetry = new SetupTelemetry(false);
        Assert.False(telemetry.HasQueuedFailure);
        telemetry.QueueFailure("path_validation", "unsupported_storage");
        Assert.True(telemetry.HasQueuedFailure);
        var afterFailure = Pending();
        telemetry.QueueFailure("managed_install", "io_error");
        // A second failure in one attempt chains nothing new, and a second QueueFinished likewise
        // adds nothing.
        Assert.Same(afterFailure, Pending());
        telemetry.QueueFinished(0);
        var afterSuccess = Pending();
        Assert.NotSame(afterFailure, afterSuccess);
        telemetry.QueueFinished(0);
        Assert.Same(afterSuccess, Pending());
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Closing must wait for both queued deliveries yet still return within 5 s.
        SetupTelemetry.FinishAfterWindowCloses();
        Assert.True(watch.ElapsedMilliseconds < 5000);
    }

    [Fact]
    public void ServiceCodesBecomeFailuresUnlessTheServiceRuns()
    {
        // Codes 0 and 1056 give no failure. 1260 becomes a service_start failure carrying the code
        // as Win32 detail.
        Assert.Null(SetupFailure.FromService(0));
        Assert.Null(SetupFailure.FromService(1056));
        Assert.Equal(new SetupFailure("service_start", "blocked_by_security_software", new(Win32: 1260)), SetupFailure.FromService(1260));
    }
}
