namespace PhoenixGuardian.Setup;

/// <summary>Moves the temporary backup of an install folder back to its target.</summary>
internal static class InstallTargetBackup
{
    /// <summary>
    /// Returns false when there is no backup or the move fails with an IO or access error; other
    /// exceptions propagate to the caller.
    /// </summary>
    internal static bool RestoreBeforeCreate(string target, string backup)
    {
        if (backup == null)
            return false;
        try
        {
            Directory.Move(backup, target);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
