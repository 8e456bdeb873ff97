using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PhoenixGuardian.App.Services;

/// <summary>
/// Why the helper service is — or is not — runnable, and nothing else.
///
/// This type classifies service start error codes and reads the service's
/// registry configuration. It is read-only: it does NOT start the service
/// (doing so would be a repair hidden in a status path) and changes no state.
/// </summary>
internal static class HelperServiceDiag
{
    /// <summary>The identity-appropriate Windows service name. A property
    /// (never cached) so one process can evaluate the identity.</summary>
    public static string ServiceName => InstallationIdentity.Current.ServiceName;
    /// <summary>
    /// Built on each access because ServiceName is not cached.
    /// </summary>
    private static string ServiceKey => @"SYSTEM\CurrentControlSet\Services\" + ServiceName;

    internal enum StartFailure
    {
        None,
        /// <summary>The service doesn't exist at all — distinct from a crash.</summary>
        NotInstalled,
        /// <summary>The service is disabled.</summary>
        Disabled,
        /// <summary>Marked for deletion, not yet removed.</summary>
        MarkedForDeletion,
        /// <summary>The service binary or its path is not on disk.</summary>
        BinaryMissing,
        /// <summary>Not a usable PE (e.g. 0x000000C1) — wrong arch build, or corrupted.</summary>
        BinaryInvalid,
        /// <summary>Policy, code-integrity rules, or an AV/EDR block refused
        /// the launch outright.</summary>
        Blocked,
        /// <summary>Started, then died or timed out before completing startup.</summary>
        CrashedOnStart,
        /// <summary>The caller has no rights to query or start it.</summary>
        AccessDenied,
        Other,
    }

    // Verified winerror.h values for a service start attempt. Anything else
    // is reported as Other.
    internal static StartFailure Classify(int win32)
    {
        return win32 switch
        {
            0 or 1056 => StartFailure.None,
            1060 => StartFailure.NotInstalled,
            1058 => StartFailure.Disabled,
            1072 => StartFailure.MarkedForDeletion,
            2 or 3 => StartFailure.BinaryMissing,
            193 or 216 => StartFailure.BinaryInvalid,
            225 or 226 or 577 or 1260 or 4551 => StartFailure.Blocked,
            1053 or 1067 => StartFailure.CrashedOnStart,
            5 => StartFailure.AccessDenied,
            _ => StartFailure.Other,
        };
    }

    internal static string Token(StartFailure f) => f switch
    {
        StartFailure.None => "none",
        StartFailure.NotInstalled => "not-installed",
        StartFailure.Disabled => "disabled",
        StartFailure.MarkedForDeletion => "marked-for-deletion",
        StartFailure.BinaryMissing => "binary-missing",
        StartFailure.BinaryInvalid => "binary-invalid",
        StartFailure.Blocked => "blocked-by-security-software",
        StartFailure.CrashedOnStart => "crashed-on-start",
        StartFailure.AccessDenied => "access-denied",
        _ => "other",
    };

    internal static string StartTypeName(int? start) => start switch
    {
        0 => "boot",
        1 => "system",
        2 => "auto",
        3 => "manual",
        4 => "DISABLED",
        null => "?",
        _ => start.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>Service ImagePath → owning executable path. Quoted paths are
    /// taken up to the closing quote; unquoted paths are cut after the first
    /// ".exe" rather than at the first space.</summary>
    internal static string? ExePathOf(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        var p = imagePath.Trim();
        if (p.StartsWith('"'))
        {
            var end = p.IndexOf('"', 1);
            // A lone or unterminated opening quote makes IndexOf return -1, and the path is then
            // just stripped of quotes.
            return end > 1 ? p.Substring(1, end - 1) : p.Trim('"');
        }
        // Unquoted: cut at the first ".exe" (the only image shape this suite
        // ships) — never blindly at the first space.
        var exe = p.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // The four extra characters keep ".exe" itself; "C:\A\h.exe -run" becomes "C:\A\h.exe".
        return exe > 0 ? p.Substring(0, exe + 4) : p;
    }

    /// <summary>Reads WIN32_EXIT_CODE from <c>sc.exe query</c> output. Plain
    /// text scraping; null when the field is absent or not a valid Int32.</summary>
    internal static int? ParseScQueryExitCode(string scQueryOutput)
    {
        if (string.IsNullOrEmpty(scQueryOutput)) return null;
        // Only decimal digits are matched, so hex or negative forms return null, as does a value
        // past Int32.MaxValue because TryParse fails.
        var m = Regex.Match(scQueryOutput, @"WIN32_EXIT_CODE\s*:\s*(\d+)");
        return m.Success
            && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var code) ? code : null;
    }

    /// <summary>Start type / binary / delete-flag triage as one line. A missing
    /// or unreadable service key is reported as such instead of throwing.</summary>
    internal static string DescribeConfig()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ServiceKey);
            if (k is null) return "service key missing in the registry";
            // The raw ImagePath stays unexpanded so imageQuoted describes the registry text as
            // stored; the expanded copy is used only for the existence check.
            var raw = k.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // Values stored as another registry type fail the cast and render as "?" or "no"
            // instead of throwing.
            var start = k.GetValue("Start") as int?;
            var delete = k.GetValue("DeleteFlag") as int?;
            var exePath = ExePathOf(raw is null ? null : Environment.ExpandEnvironmentVariables(raw));
            var exeState = exePath is null ? "?" : (File.Exists(exePath) ? "yes" : "NO");
            return $"start={StartTypeName(start)} · image={exePath ?? "?"} exists={exeState} · imageQuoted={(raw?.TrimStart().StartsWith('"') == true ? "yes" : "no")} · deleteFlag={(delete == 1 ? "SET (marked for deletion)" : "no")}";
        }
        catch (Exception ex)
        {
            return "service config unreadable (" + ex.GetType().Name + ")";
        }
    }
}
