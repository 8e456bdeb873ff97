using System.Diagnostics;
using System.IO;

namespace PhoenixGuardian.App.Services;

internal static class ServiceRegistration
{
    internal static string ImagePath(string executable)
    {
        // Quotes, line breaks and NUL are rejected because ImagePath wraps the path in quotes, and
        // an embedded quote would end the path early.
        if (string.IsNullOrWhiteSpace(executable) || !Path.IsPathFullyQualified(executable) ||
            executable.IndexOfAny(['"', '\r', '\n', '\0']) >= 0)
            throw new ArgumentException("A fully qualified executable path is required.", nameof(executable));
        return "\"" + Path.GetFullPath(executable) + "\"";
    }

    /// <summary>Builds a complete argument vector for SC.exe, avoiding command-line
    /// concatenation and shell interpretation. Each option name (binPath=,
    /// start=, DisplayName=) and its value are passed as separate arguments.</summary>
    internal static ProcessStartInfo Configure(string scExe, string operation, string service, string executable, string displayName)
    {
        if (operation is not ("create" or "config")) throw new ArgumentOutOfRangeException(nameof(operation));
        var info = new ProcessStartInfo(scExe) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        // ArgumentList passes each item as its own argument, so option names and values are never
        // joined into a command line.
        foreach (var value in new[] { operation, service, "binPath=", ImagePath(executable), "start=", "auto", "DisplayName=", displayName })
            info.ArgumentList.Add(value);
        return info;
    }

    internal static bool Matches(string? registered, string executable) =>
        string.Equals(registered?.Trim(), ImagePath(executable), StringComparison.OrdinalIgnoreCase);

    /// <summary>Installed-mode uninstall may proceed only when this app is one of
    /// the install-tracked local copies, any recorded install directory is this
    /// directory, and any registered service points at this directory's helper.</summary>
    internal static bool AllowsUninstall(string directory, bool hasLocalApp, string? registeredDirectory, bool serviceRegistered, string? registeredImage, string helperRelativePath)
    {
        if (!hasLocalApp) return false;
        if (!string.IsNullOrWhiteSpace(registeredDirectory))
        {
            var marker = registeredDirectory.Trim();
            // A recorded directory that is not fully qualified blocks uninstall instead of being
            // resolved against the current directory.
            if (!Path.IsPathFullyQualified(marker) ||
                !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(marker)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)), StringComparison.OrdinalIgnoreCase))
                return false;
        }
        // With no service registered, only the local-app and directory checks apply.
        if (!serviceRegistered) return true;
        var helper = Path.GetFullPath(Path.Combine(directory, helperRelativePath));
        if (Matches(registeredImage, helper)) return true;
        // Older builds registered an unquoted path; accept that exact shape too.
        return string.Equals(registeredImage?.Trim(), helper, StringComparison.OrdinalIgnoreCase);
    }
}
