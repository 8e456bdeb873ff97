/*
 * Checks and suggests install folders for setup. SuggestTarget keeps only ready, fixed NTFS
 * volumes with enough free space. It then probes up to 16 numbered folder names under the previous
 * install's drive root, then under the default folder's parent, then under each other usable drive
 * in order. Check rejects a target through CheckStoragePath, InstalledReleaseIntegrity or the
 * running-inside test. CheckNewTarget and IsVacant classify the target folder itself. Every
 * rejection surfaces as an InvalidOperationException built by PathError from a localized reason
 * plus the offending path.
 */
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup;

/// <summary>Chooses whether setup installs on the default drive or another ready drive.</summary>
internal static class InstallTargetValidation
{
    // Folders carrying any of these attributes are not accepted as install
    // targets or as parents of one.
    private const FileAttributes UnsupportedFolderAttributes =
        FileAttributes.Device | FileAttributes.SparseFile |
        FileAttributes.ReparsePoint | FileAttributes.Offline |
        FileAttributes.Encrypted;

    /// <summary>
    /// Returns the first candidate that passes every filter, or null when no drive yields one. The
    /// volumes, supports and isAvailable parameters replace the live drive list, the full Check and
    /// the emptiness probe.
    /// </summary>
    internal static string? SuggestTarget(string? previousTarget, string defaultTarget,
        long requiredBytes, IEnumerable<SetupRelaunch.WorkspaceVolume>? volumes = null,
        Func<string, bool>? supports = null, Func<string, bool>? isAvailable = null,
        string? rejectedTarget = null)
    {
        // Path.GetPathRoot returns null for a null path, so without a previous target the first
        // step is skipped.
        string? previousRoot = Path.GetPathRoot(previousTarget);
        string? defaultRoot = Path.GetPathRoot(defaultTarget);
        // Only ready, fixed NTFS volumes with enough free space are suggested.
        HashSet<string> usable = (volumes ?? SetupRelaunch.Volumes())
            .Where(v => v.Ready && v.Type == DriveType.Fixed && v.Format == "NTFS" && v.FreeBytes >= requiredBytes)
            .Select(v => v.Root)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        supports ??= CanUse;
        // Only missing folders or empty directories count as available.
        isAvailable ??= target => InspectNewTarget(target) != NewTarget.Blocked;
        // With defaultTarget "C:\Apps\Tool" and previousTarget "D:\Old\Tool", the first candidate
        // tried is "D:\Tool": the default folder's name placed directly under the previous drive's
        // root.
        if (previousRoot != null && usable.Contains(previousRoot))
            if (SuggestUnder(previousRoot) is { } preferred)
                return preferred;
        // On the default drive, candidates go under the default folder's own parent, so
        // "C:\Apps\Tool" is tried before any other drive.
        if (defaultRoot != null && usable.Contains(defaultRoot))
        {
            string? defaultParent = Path.GetDirectoryName(defaultTarget);
            if (defaultParent != null && SuggestUnder(defaultParent) is { } defaultCandidate)
                return defaultCandidate;
        }
        // Remaining drives are tried alphabetically. The previous root is skipped because it was
        // already probed, but the default root is probed again, this time directly under its root.
        foreach (string path in usable.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            if (string.Equals(path, previousRoot, StringComparison.OrdinalIgnoreCase))
                continue;
            if (SuggestUnder(path) is { } candidate)
                return candidate;
        }
        return null;

        string? SuggestUnder(string parent)
        {
            string baseName = Path.Combine(parent, Path.GetFileName(defaultTarget));
            for (int counter = 1; counter <= 16; counter++)
            {
                // Names run "D:\Tool", "D:\Tool-2" through "D:\Tool-16"; after 16 misses this
                // parent gives up.
                string candidate = counter == 1 ? baseName : baseName + "-" + counter;
                if (string.Equals(candidate, previousTarget,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // A target that was already rejected is not suggested again.
                if (string.Equals(candidate, rejectedTarget, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Candidates that PreviousInstallOwnership.Overlaps reports against the previous
                // target are skipped.
                if (previousTarget != null &&
                    PreviousInstallOwnership.Overlaps(previousTarget, candidate))
                    continue;
                // Setup never proposes the folder it is running from.
                if (IsRunningInside(candidate) || !supports(candidate) || !isAvailable(candidate))
                    continue;
                return candidate;
            }
            return null;
        }
    }

    private static bool IsRunningInside(string target)
    {
        // When Environment.ProcessPath is null, the target is treated as not containing setup.
        string? image = Environment.ProcessPath;
        return image != null && SetupRelaunch.IsWithin(target, image);
    }

    /// <summary>
    /// Turns any Check rejection into false. Only InvalidOperationException is caught, so other
    /// exceptions still propagate.
    /// </summary>
    private static bool CanUse(string target)
    {
        try { Check(target); return true; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>True only when the absent state is confirmed: an access error
    /// also means the next real operation fails, so probing must not then
    /// promise a usable install to the user.</summary>
    internal static bool IsVacant(string target)
    {
        // Any existing entry, file or folder, makes the target not vacant.
        try { File.GetAttributes(target); return false; }
        catch (FileNotFoundException) { return true; } // catch order is part of the contract
        catch (DirectoryNotFoundException) { return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private enum NewTarget { Missing, EmptyDirectory, Blocked }

    /// <summary>
    /// Missing means nothing exists yet. EmptyDirectory means an existing plain folder with no
    /// entries. Anything else, including read errors, is Blocked.
    /// </summary>
    private static NewTarget InspectNewTarget(string target)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(target);
            // The mask must equal exactly Directory. A folder that is also a ReparsePoint yields
            // Directory|ReparsePoint and is Blocked. Entries are enumerated only when the
            // attributes pass.
            return (attributes & (FileAttributes.Directory | UnsupportedFolderAttributes)) == FileAttributes.Directory &&
                !Directory.EnumerateFileSystemEntries(target).Any()
                    ? NewTarget.EmptyDirectory : NewTarget.Blocked;
        }
        catch (FileNotFoundException) { return NewTarget.Missing; }
        catch (DirectoryNotFoundException) { return NewTarget.Missing; }
        catch (IOException) { return NewTarget.Blocked; }
        catch (UnauthorizedAccessException) { return NewTarget.Blocked; }
    }

    /// <summary>Returns true for an existing empty folder and false for a missing one;
    /// any other target is refused.</summary>
    internal static bool CheckNewTarget(string target) => InspectNewTarget(target) switch
    {
        NewTarget.Missing => false,
        NewTarget.EmptyDirectory => true,
        _ => throw new InvalidOperationException(UiLang.IsEn
            ? "Choose an empty, accessible folder for installation."
            : "برای نصب، یک پوشهٔ خالی و در دسترس انتخاب کن.")
    };

    /// <summary>
    /// Returns normally only when all three tests pass; the first failing test throws.
    /// </summary>
    internal static void Check(string target)
    {
        CheckStoragePath(target);
        // PathError falls back to the target and a generic reason when failure is null.
        if (!InstalledReleaseIntegrity.SupportsInstallTarget(target, out var failure))
            throw PathError(target, failure);
        if (IsRunningInside(target))
            throw new InvalidOperationException(UiLang.IsEn
                ? "Setup is running from inside this folder. Move it to Downloads and reopen it."
                : "نصاب از داخل همین پوشه اجرا شده. به Downloads منتقلش کن و دوباره بازش کن.");
    }

    private static void CheckStoragePath(string target)
    {
        InvalidOperationException Fail(string path, InstallSecurity.PathFailure reason) =>
            PathError(target, new InstallSecurity.PathProtectionException(path, reason));

        string full;
        // Malformed paths that GetFullPath refuses are reported as unsupported storage rather than
        // escaping as argument errors.
        try { full = Path.GetFullPath(target); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        { throw Fail(target, InstallSecurity.PathFailure.UnsupportedStorage); }
        // Only a fully qualified drive-letter path gives a three-character root like "D:\". UNC
        // and relative paths are rejected, and full.Length == root.Length rejects a bare drive
        // root.
        string? root = Path.IsPathFullyQualified(target) ? Path.GetPathRoot(full) : null;
        if (root == null || root.Length != 3 || !char.IsAsciiLetter(root[0]) ||
            root[1] != ':' || root[2] != '\\' || full.Length == root.Length)
            throw Fail(target, InstallSecurity.PathFailure.UnsupportedStorage);
        var drive = new DriveInfo(root);
        try
        {
            // DriveFormat can throw on an unreadable drive, which maps to Unreadable. The
            // exception thrown by Fail here is an InvalidOperationException, so the filter below
            // does not catch it.
            if (drive.DriveType == DriveType.Network || !drive.IsReady ||
                drive.DriveFormat != "NTFS")
                throw Fail(root, InstallSecurity.PathFailure.UnsupportedStorage);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw Fail(root, InstallSecurity.PathFailure.Unreadable); }

        string current = root;
        // Walks the existing components from the root downward. For "D:\A\B\C" with B absent, it
        // checks D:\A, then stops at D:\A\B, since nothing beneath a missing folder can exist.
        foreach (string part in full[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { throw Fail(current, InstallSecurity.PathFailure.Unreadable); }
            // Every existing component must be a plain directory; a file or any unsupported
            // attribute along the way fails the whole path.
            if ((attributes & (FileAttributes.Directory | UnsupportedFolderAttributes)) != FileAttributes.Directory)
                throw Fail(current, InstallSecurity.PathFailure.UnsupportedStorage);
        }
    }

    internal static InstallSecurity.ProtectedReadLease PrepareParents(string target)
    {
        // Reports protection failures through the same InvalidOperationException shape as Check;
        // on success the lease goes back to the caller.
        try { return InstallSecurity.ProtectedReadLease.PrepareInstallParents(target); }
        catch (InstallSecurity.PathProtectionException ex) { throw PathError(target, ex); }
    }

    private static InvalidOperationException PathError(
        string target, InstallSecurity.PathProtectionException? failure)
    {
        // The path shown is the one the failure names, which may be a parent or the drive root
        // rather than the target.
        string path = failure?.Path ?? target;
        string reason = failure?.Failure switch
        {
            InstallSecurity.PathFailure.Unreadable => UiLang.IsEn
                ? "Windows could not read this folder or its permissions."
                : "ویندوز نتوانست این پوشه یا دسترسی\u200cهای آن را بخواند.",
            InstallSecurity.PathFailure.UnsupportedStorage => UiLang.IsEn
                ? "The folder or drive format is unsupported for installation."
                : "نوع پوشه یا قالب درایو برای نصب پشتیبانی نمی\u200cشود.",
            InstallSecurity.PathFailure.UnsupportedPermissions => UiLang.IsEn
                ? "A permission rule on this folder could not be verified."
                : "یکی از قوانین دسترسی این پوشه قابل بررسی نیست.",
            InstallSecurity.PathFailure.UnsafePermissions => UiLang.IsEn
                ? "The folder owner or its write permissions do not meet the installation requirements."
                : "مالک پوشه یا دسترسی نوشتن در آن برای نصب امن مناسب نیست.",
            InstallSecurity.PathFailure.Changed => UiLang.IsEn
                ? "This folder changed during verification."
                : "این پوشه هنگام بررسی تغییر کرد.",
            _ => UiLang.IsEn
                ? "The installation path could not be verified."
                : "مسیر نصب قابل تایید نبود."
        };
        // The message is the reason, a line break, then the path, and the protection exception is
        // kept as the inner exception.
        return new(reason + Environment.NewLine + path, failure);
    }
}
