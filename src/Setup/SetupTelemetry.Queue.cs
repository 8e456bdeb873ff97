namespace PhoenixGuardian.Setup;

internal sealed partial class SetupTelemetry
{
    /// <summary>This process's client-day id, which a relaunched copy reports under too.</summary>
    internal static string CurrentClientDayId => ClientDayId.Value;

    /// <summary>
    /// Sends at most one failure and one success report per attempt. Each delivery is chained
    /// behind those already queued, so FinishAfterWindowCloses waits for all of them.
    /// </summary>
    private void Queue(string stage, string outcome, string code, SetupTelemetryDetail detail)
    {
        if (Interlocked.Exchange(ref outcome == "failure" ? ref _failureQueued : ref _successQueued, 1) != 0) return;
        lock (DeliveryGate)
        {
            _pendingDeliveries = _pendingDeliveries
                .ContinueWith(_ => DeliverAsync(stage, outcome, code, detail), TaskScheduler.Default).Unwrap();
        }
    }
}
