/*
 * Enums that describe an install asset failure: what kind of problem it was and at which stage it
 * happened.
 */
namespace PhoenixGuardian.Setup
{
    internal enum InstallAssetProblem
    {
        Download,
        Verification,
        Storage
    }

    /// <summary>
    /// ReuseExistingFile is 0, so it is the default stage.
    /// </summary>
    internal enum InstallAssetStage
    {
        ReuseExistingFile,
        ResponseHeaders,
        ReadResponse,
        CreateStagingFile,
        WriteStagingFile,
        VerifyStagingFile,
        RestoreFile,
        Request,
        DownloadFile,
        DownloadRead,
        DownloadWrite,
        DownloadFlush,
        DownloadVerify
    }
}
