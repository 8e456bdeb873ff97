/*
 * Defines the maintenance command-line switch and the setup exit codes. Maps parsed arguments and
 * service registration results onto those codes.
 */
namespace PhoenixGuardian.Setup;

internal static class OwnerMaintenancePolicy {
	internal const string Argument = "--ping-owner-maintenance";
	internal const int Success = 0;
	internal const int InvalidArguments = 87;
	internal const int Cancelled = 1602;
	internal const int Failed = 1603;
	internal const int Busy = 1618;
	internal const bool OwnerBetaBuild = false;

	internal enum Mode {
		Ordinary,
		Maintenance,
		Invalid
	}

	/// <summary>
	/// Any argument that starts with the switch, ignoring case, yields Invalid; otherwise the mode
	/// is Ordinary.
	/// </summary>
	internal static Mode Parse(string[] args, string exeStem) {
		return args.Any(a => a.StartsWith(Argument, StringComparison.OrdinalIgnoreCase))
			? Mode.Invalid : Mode.Ordinary;
	}

	/// <summary>
	/// Zero maps to Success, and any other code maps to Failed.
	/// </summary>
	internal static int FinishedInstall(int serviceRegistrationCode) =>
		serviceRegistrationCode == 0 ? Success : Failed;
}
