/*
 * Constructors for two partial exception classes. Each builds its message through Describe and
 * keeps the problem it was given. The download one also exposes the failing error's HResult and
 * socket error, and the HTTP status.
 */
using System.Net;

namespace PhoenixGuardian.Setup;

internal sealed partial class DesktopRuntimeBlocked
{
    internal DesktopRuntimeBlocked(DesktopRuntimeProblem problem, Exception? inner = null)
        : base(Describe(problem), inner)
    {
        Problem = problem;
    }
}

internal sealed partial class InstallAssetDownloadBlocked
{
    internal InstallAssetDownloadBlocked(string label, bool english, InstallAssetProblem problem,
        InstallAssetStage stage, Exception? error, HttpStatusCode? status)
        : base(Describe(label, english, problem), error)
    {
        _label = label;
        _english = english;
        _problem = problem;
        _stage = stage;
        // The unchecked cast keeps a negative HResult as its unsigned bit pattern, so -2147467259
        // becomes 0x80004005.
        ErrorHResult = error is null ? null : unchecked((uint)error.HResult);
        HttpStatus = (int?)status;
        SocketError = error is null ? null : FindSocketError(error);
    }
}
