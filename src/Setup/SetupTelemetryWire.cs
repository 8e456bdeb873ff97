/*
 * Checks a setup telemetry event and writes it as a flat JSON object, and checks a configured
 * HTTPS address and sets its query to the setup event action. Serialize returns null when any
 * field is outside its allowed form, so its result must be checked for null before use. Endpoint
 * likewise returns null for a non-HTTPS address or one that carries user info.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PhoenixGuardian.Setup;

internal static class SetupTelemetryWire
{
    /// <summary>
    /// Matches exactly 32 lowercase hex characters; \A and \z anchor the match without allowing the
    /// trailing newline that $ would accept.
    /// </summary>
    private static readonly Regex Id = new(@"\A[a-f0-9]{32}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Token = new(@"\A[a-z][a-z0-9_]{0,47}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches three dot-separated numbers, each 0 or up to six digits with no leading zero, so
    /// "1.20.3" passes and "1.02.3" fails.
    /// </summary>
    private static readonly Regex Version = new(@"\A(?:0|[1-9][0-9]{0,5})(?:\.(?:0|[1-9][0-9]{0,5})){2}\z", RegexOptions.CultureInvariant);

    internal static bool IsId(string value)
    {
        return value is not null && value.Length == 32 && Id.IsMatch(value);
    }

    internal static string Serialize(SetupTelemetryEvent report)
    {
        // Relational patterns never match null, so a null Socket or Http passes these range checks
        // and is simply left out below.
        bool invalid = !IsId(report.AttemptId) ||
            !IsId(report.ClientDayId) ||
            report.Edition is not ("iran" or "global" or "legacy" or "pcmod") ||
            report.Version is null ||
            report.Version.Length > 20 ||
            !Version.IsMatch(report.Version) ||
            report.OsBuild is < 0 or > 999_999 ||
            report.Stage is null ||
            report.Stage.Length > 48 ||
            !Token.IsMatch(report.Stage) ||
            report.Code is null ||
            report.Code.Length > 48 ||
            !Token.IsMatch(report.Code) ||
            report.Outcome is not ("success" or "failure") ||
            report.Detail.Socket is < 0 or > 65_535 ||
            report.Detail.Http is < 100 or > 599;
        if (invalid)
        {
            return null;
        }

        var payload = new Dictionary<string, object>
        {
            ["action"] = "setup_event",
            ["schema"] = 1,
            ["attempt_id"] = report.AttemptId,
            ["client_day_id"] = report.ClientDayId,
            ["edition"] = report.Edition,
            ["version"] = report.Version,
            ["os_build"] = report.OsBuild,
            ["stage"] = report.Stage,
            ["outcome"] = report.Outcome,
            ["code"] = report.Code
        };
        var detail = new Dictionary<string, object>();
        if (report.Detail.Win32 is uint win32) detail["win32"] = win32;
        if (report.Detail.HResult is uint hresult) detail["hresult"] = hresult;
        if (report.Detail.Socket is int socket) detail["socket"] = socket;
        if (report.Detail.Http is int http) detail["http"] = http;
        // When all four detail values are null, the "detail" key is left out entirely.
        if (detail.Count > 0) payload["detail"] = detail;
        return JsonSerializer.Serialize(payload);
    }

    internal static Uri Endpoint(string configured)
    {
        if (!Uri.TryCreate(configured, UriKind.Absolute, out Uri configuredUri) ||
            configuredUri.Scheme != Uri.UriSchemeHttps ||
            configuredUri.UserInfo.Length != 0)
        {
            return null;
        }

        return new UriBuilder(configuredUri)
        {
            Query = "action=setup_event",
            Fragment = ""
        }.Uri;
    }
}
