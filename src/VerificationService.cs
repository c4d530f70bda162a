using System.Security.Cryptography;

namespace AppUpdater;

/// <summary>
/// Checks an installed file against the checksum recorded with its release.
/// </summary>
public static class VerificationService
{
    public enum Result
    {
        Verified,       // the installed file matches the recorded checksum
        Mismatch,        // it does not - damaged, modified, or not the release it claims to be
        NoRecordedHash, // release.json has no checksum, so there is nothing to check against
        Missing,        // the installed copy is not there
        Unreadable      // the file could not be read
    }

    /// <summary>
    /// Pairs the input status with the result, so callers can match outcomes back to apps without
    /// relying on list order.
    /// </summary>
    public sealed record VerificationOutcome(AppStatus Status, Result Result, string Detail);

    public static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        // Lowercase hex digest of the whole file. Every comparison here ignores case anyway, so
        // recorded hashes in either case match.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Everything in the release folder except the payload itself - the companion files (a dashboard's
    /// .docx templates, say) whose checksums release.json records alongside it. Sorted so the order you
    /// read back is the order you wrote in, not whatever the underlying directory hands back.
    /// </summary>
    public static List<string> CompanionFiles(string releaseDir, string payloadFileName)
    {
        // Top-level files only, so companions in subfolders are never listed. The payload is
        // excluded by name regardless of case.
        return Directory.GetFiles(releaseDir)
            .Where(p => !string.Equals(Path.GetFileName(p), payloadFileName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>What you would record for a release folder, were it being published right now.</summary>
    public static List<ReleaseFileHash> HashCompanions(string releaseDir, string payloadFileName)
    {
        return CompanionFiles(releaseDir, payloadFileName)
            .Select(p => new ReleaseFileHash { Name = Path.GetFileName(p), Sha256 = ComputeSha256(p) })
            .ToList();
    }

    /// <summary>
    /// Lock-file-like behavior: never let a side-loaded companion display as OK when release.json omits its hash
    /// or lists a different hash. The payload proves the release; companions should prove themselves or fail loudly.
    /// </summary>
    public static string? FindCompanionMismatch(
        string releaseDir,
        string payloadFileName,
        string appName,
        ReleaseEntry release,
        out List<string> unverified)
    {
        // Returns at the first failing companion, so unverified may hold only the names seen
        // before that point.
        unverified = new List<string>();
        foreach (var path in CompanionFiles(releaseDir, payloadFileName))
        {
            var name = Path.GetFileName(path);
            var expected = RecordedCompanionHash(release, name);
            if (expected == null)
            {
                // Once a release records any companion list, a file missing from it is a hard
                // failure. Only a release with no list lets it through as unverified.
                if (RecordsCompanions(release))
                    return UnrecordedCompanionMessage(appName, release.Version, path);
                unverified.Add(name);
                continue;
            }
            var actual = ComputeSha256(path);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                return CompanionMismatchMessage(appName, release.Version, path, expected, actual);
        }
        return null;
    }

    public static string? RecordedCompanionHash(ReleaseEntry release, string fileName)
    {
        var expected = release.Files?.FirstOrDefault(f =>
            string.Equals(f.Name, fileName, StringComparison.OrdinalIgnoreCase))?.Sha256;
        // A blank or whitespace hash counts as not recorded. Surrounding whitespace is trimmed
        // before comparing.
        return string.IsNullOrWhiteSpace(expected) ? null : expected.Trim();
    }

    /// <summary>
    /// Every segment split on either slash must be a plain folder name. An empty or whitespace path
    /// is rejected outright.
    /// </summary>
    public static bool IsSafeReleaseFile(string file) =>
        !string.IsNullOrWhiteSpace(file)
        && file.Split('\\', '/').All(RemoteReleasesService.IsPlainFolderName);

    /// <summary>
    /// An empty list is treated the same as no list.
    /// </summary>
    public static bool RecordsCompanions(ReleaseEntry release) =>
        release.Files is { Count: > 0 };

    /// <summary>
    /// New releases (build date on/after 2026-10-08) must carry payload sha256 - older pipelines did not.
    /// </summary>
    public static bool HashRequiredButMissing(ReleaseEntry release)
    {
        // A recorded payload hash always satisfies the rule. A missing or unparseable date never
        // makes the hash required.
        if (!string.IsNullOrWhiteSpace(release.Sha256))
            return false;
        // Compared by calendar day, so any time on the cutoff day already counts as required.
        return DateTime.TryParse(release.Date, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out var built)
               && built.Date >= HashRequiredFrom;
    }

    private static readonly DateTime HashRequiredFrom = new(2026, 10, 8);

    public static string MissingHashMessage(string appName, string version) =>
        string.Format(Localization.T("VerifyRefusingToInstallV"), appName, version);

    public static string UnrecordedCompanionMessage(string appName, string version, string filePath) =>
        string.Format(Localization.T("VerifyRefusingToInstallV2"),
            appName, version, Path.GetFileName(filePath), filePath);

    public static string CompanionMismatchMessage(
        string appName, string version, string filePath, string expected, string actual) =>
        string.Format(Localization.T("VerifyRefusingToInstallV3"),
            appName, version, Path.GetFileName(filePath), expected, actual, filePath);

    public static string CompanionWarningMessage(
        string appName, string version, IEnumerable<string> names) =>
        Localization.Pick(
            $"\"{appName}\" v{version} ships extra file(s) with no published SHA-256 " +
            $"({string.Join(", ", names)}), so they could not be checked against what was published. " +
            "They were installed anyway.",
            $"« {appName} » v{version} contient des fichiers supplémentaires sans SHA-256 publié " +
            $"({string.Join(", ", names)}) ; ils n'ont pas pu être vérifiés. Ils ont tout de même été installés.");

    public static VerificationOutcome Verify(string releasesRoot, AppStatus status)
    {
        var livePath = ManifestService.ResolveLiveExePath(releasesRoot, status);
        // The status flag is honoured even when a file still sits at the resolved path.
        if (status.LiveExeMissing || !File.Exists(livePath))
            return new VerificationOutcome(status, Result.Missing, Localization.T("VerifyNotInstalledOnThis"));

        // No release matching the installed version, or one without a payload hash (blank counts
        // as none), ends as NoRecordedHash.
        var release = status.Releases.FirstOrDefault(r =>
            string.Equals(r.Version, status.InstalledVersion, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(release?.Sha256))
        {
            return new VerificationOutcome(status, Result.NoRecordedHash,
                Localization.T("VerifyNoRecordedHashFor"));
        }

        string actual;
        try { actual = ComputeSha256(livePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new VerificationOutcome(status, Result.Unreadable,
                string.Format(Localization.T("VerifyCouldNotReadThe"), ex.Message));
        }

        // A payload mismatch returns before any companion is checked.
        if (!string.Equals(actual, release!.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new VerificationOutcome(status, Result.Mismatch,
                string.Format(Localization.T("VerifyMISMATCHInstalledFileS"), release.Version));
        }

        // The payload matched; the companion files are checked the same way, against the list the
        // release recorded. A release.json without a list is not a failure -- there is simply no
        // list to check against.
        var releaseDir = Path.GetDirectoryName(livePath)!;
        // Only listed entries are checked here; entries with blank hashes are skipped. Files on
        // disk that the list omits or lists blank are caught after the loop.
        foreach (var companion in release.Files ?? new List<ReleaseFileHash>())
        {
            if (string.IsNullOrWhiteSpace(companion.Sha256)) continue;
            // GetFileName drops any directory part of the recorded name, so the lookup stays
            // inside the release folder.
            var companionPath = Path.Combine(releaseDir, Path.GetFileName(companion.Name));
            try
            {
                if (!File.Exists(companionPath))
                {
                    // A missing companion reports as Mismatch; Missing is used only for the
                    // payload itself.
                    return new VerificationOutcome(status, Result.Mismatch,
                        string.Format(Localization.T("VerifyMISSINGTheInstalledFile"),
                            companion.Name, release.Version));
                }
                if (!string.Equals(ComputeSha256(companionPath), companion.Sha256.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new VerificationOutcome(status, Result.Mismatch,
                        string.Format(Localization.T("VerifyMISMATCHTheInstalledFile"),
                            companion.Name, release.Version));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new VerificationOutcome(status, Result.Unreadable,
                    string.Format(Localization.T("VerifyCouldNotReadTo"),
                        companion.Name, ex.Message));
            }
        }

        // The lock-file rule of FindCompanionMismatch: once the release records a list, a file
        // beside the exe with no recorded hash was never checked, so it is not OK. VERSION.txt is
        // the one the install writes itself.
        if (RecordsCompanions(release))
            foreach (var path in CompanionFiles(releaseDir, Path.GetFileName(livePath)))
                if (RecordedCompanionHash(release, Path.GetFileName(path)) == null
                    && !string.Equals(Path.GetFileName(path), "VERSION.txt", StringComparison.OrdinalIgnoreCase))
                    return new VerificationOutcome(status, Result.Mismatch,
                        string.Format(Localization.T("VerifyMISMATCHTheInstalledFile"),
                            Path.GetFileName(path), release.Version));

        return new VerificationOutcome(status, Result.Verified,
            string.Format(Localization.T("VerifyOKMatchesPublishedV"), release.Version));
    }

    /// <summary>
    /// ToList runs every verification immediately instead of deferring it to enumeration.
    /// </summary>
    public static List<VerificationOutcome> VerifyAll(string releasesRoot, IEnumerable<AppStatus> statuses) =>
        statuses.Select(s => Verify(releasesRoot, s)).ToList();
}
