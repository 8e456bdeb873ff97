using PhoenixGuardian.Setup;

// The tests share process-wide state (the interface language, the telemetry queue, the Setup mutex).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoenixGuardian.Setup.Tests;

public class OwnerMaintenanceTests
{
    [Fact]
    public void MaintenanceFlagIsRefusedAsInvalid()
    {
        Assert.Equal(OwnerMaintenancePolicy.Mode.Invalid, OwnerMaintenancePolicy.Parse(["--PING-owner-maintenance=1"], "Setup"));
        Assert.Equal(OwnerMaintenancePolicy.Mode.Ordinary, OwnerMaintenancePolicy.Parse(["--lang", "en"], "Setup"));
    }
}
