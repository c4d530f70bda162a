using System.Diagnostics;

namespace AppUpdater;

/// <summary>
/// Self-updates the App Updater exe. The installed copy can't just overwrite itself while
/// it's running (Windows locks the running PE file), so it writes a helper PowerShell script,
/// starts it hidden and lets the caller exit. The script waits for the exit, verifies the
/// staged files, copies them over the install and relaunches it.
/// </summary>
public static class SelfUpdateService
{
    /// <summary>
    /// Files for a self-update are staged under a folder whose name starts with this prefix.
    /// </summary>
    internal const string StagePrefix = "stage-";

    // Returns null if clear to proceed, or a user-facing message to surface instead of
    // silently doing nothing.
    public static string? PreflightRefusal(AppStatus status, ReleaseEntry release, string sourceDir)
    {
        ReleaseSignature.Observe("appupdater", [release]);
        try
        {
            // Only the file name is taken from release.File, so the release file is always looked
            // up directly inside sourceDir, whatever folders the entry names.
            var sourceFileName = Path.GetFileName(release.File);
            var sourcePath = Path.Combine(sourceDir, sourceFileName);
            if (!File.Exists(sourcePath))
                return Localization.IsFrench
                    ? $"Impossible de se mettre à jour vers la v{release.Version} - le fichier de la version est introuvable :\n\n{sourcePath}"
                    : $"Can't self-update to v{release.Version} - the release file is missing:\n\n{sourcePath}";

            // A release that requires a hash but publishes none is refused here, before any file
            // is hashed.
            if (VerificationService.HashRequiredButMissing(release))
                return VerificationService.MissingHashMessage(status.Entry.Name, release.Version);

            // Belt and braces: the helper script re-checks the payload hash itself, but only
            // if it actually ran to that point - checking here too means a bad file is
            // caught before this process hands off at all, rather than only inside it.
            if (!string.IsNullOrWhiteSpace(release.Sha256))
            {
                var actualHash = VerificationService.ComputeSha256(sourcePath);
                // The comparison ignores case, so a published hash in lower-case hex still matches
                // the same digest written in upper case.
                if (!string.Equals(actualHash, release.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Localization.IsFrench
                        ? $"Mise à jour refusée vers la v{release.Version} - le fichier ne correspond pas à son SHA-256 publié." +
                          $"\n\nPublié : {release.Sha256}\nRéel :   {actualHash}\n\nFichier : {sourcePath}\n\n" +
                          "L'installation en cours n'a pas été modifiée. Le fichier a été corrompu pendant le transfert ou remplacé après sa publication."
                        : $"Refusing to self-update to v{release.Version} - the release file does not match its " +
                          $"published SHA-256.\n\nPublished: {release.Sha256}\nActual:    {actualHash}\n\n" +
                          $"File: {sourcePath}\n\nThe running install was left untouched. The file was either " +
                          $"corrupted in transfer or replaced after it was published.";
            }
            // Companion files are checked last. A null from here means every check passed, so it
            // is also this method's "clear to proceed" result.
            return VerificationService.FindCompanionMismatch(sourceDir, sourceFileName, status.Entry.Name, release, out _);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A network share that disconnects mid-read raises these here.
            Console.Error.WriteLine($"Self-update preflight could not read the release: {e}");
            // Nothing has been staged, backed up or started at this point, which is why the
            // message can say the installation is unchanged.
            return Localization.IsFrench
                ? "Impossible de lire les fichiers de mise à jour. Vérifiez la connexion au NAS et les droits d'accès, puis réessayez. L'installation actuelle n'a pas été modifiée."
                : "Could not read the update files. Check the NAS connection and access permissions, then retry. The current installation has not been changed.";
        }
    }

    /// <summary>Full path to Windows PowerShell.</summary>
    internal static string PowerShellPath =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Starts the hidden helper script and returns null, so the caller can exit and let it
    /// replace the exe; returns a user-facing error message if the handoff couldn't be set up
    /// at all, so the caller can show it instead of exiting into a silent relaunch.
    /// `liveExePath` is the exe that is physically running right now - not always
    /// $"{status.Entry.Id}.exe" (e.g. AppUpdater-1.85.2.exe), so every relaunch/backup path
    /// below uses it instead of recomputing it.
    /// </summary>
    public static string? BeginSelfUpdateAndExit(
        AppStatus status,
        ReleaseEntry release,
        string sourceDir,
        string liveExePath,
        string? releasesRootOverride = null)
    {
        var liveDir = Path.GetDirectoryName(liveExePath)!;
        var liveFileName = Path.GetFileName(liveExePath);
        var sourceFileName = Path.GetFileName(release.File);

        // This first check reads the source folder. StageLocally runs the same checks again on the
        // local copy, so a file that changes during the transfer is caught too.
        if (PreflightRefusal(status, release, sourceDir) is { } reason)
            return reason;

        // Copy the verified files into a local staging folder and run the rest from there,
        // so nothing after this point reads from the source, which may be a network path.
        var stagedDir = StageLocally(status, release, sourceDir, out var stageError);
        if (stagedDir is null)
            return stageError;
        // From here on sourceDir is the local stage folder. The cleanup below and the script's own
        // Remove-Stage only ever delete that folder, never the release folder.
        sourceDir = stagedDir;

        string scriptPath;
        ProcessStartInfo psi;

        // With no exe at liveExePath there is nothing to back up, and the update goes ahead
        // without a backup.
        if (File.Exists(liveExePath))
        {
            // The script overwrites whatever is in the live dir without asking, so save the
            // outgoing exe (and its VERSION.txt) first: one copy per self-update, pruned by
            // UpdateService.PruneLocalBackups.
            var localBackupRoot = UpdateService.LocalBackupRoot(liveDir, status.Entry.Id);
            // The folder is named version_yyyyMMdd_HHmmss in local time. Two runs within the same
            // second share a folder, and overwrite: true lets the second run's copies replace the
            // first.
            var localBackup = Path.Combine(localBackupRoot,
                $"{UpdateService.SafeSegment(status.InstalledVersion ?? "unknown")}_{DateTime.Now:yyyyMMdd_HHmmss}");
            try
            {
                Directory.CreateDirectory(localBackup);
                File.Copy(liveExePath, Path.Combine(localBackup, liveFileName), overwrite: true);
                var liveVersion = Path.Combine(liveDir, "VERSION.txt");
                if (File.Exists(liveVersion)) File.Copy(liveVersion, Path.Combine(localBackup, "VERSION.txt"), overwrite: true);
                // Pruning runs after the new backup is written, so the backup just made is already
                // among the copies pruning sees.
                UpdateService.PruneLocalBackups(liveDir, status.Entry.Id);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A failed backup means no recovery after the overwrite that follows, and an
                // unwritable live dir means the overwrite probably fails too. Stop instead.
                Console.Error.WriteLine($"Self-update backup failed: {e}");
                // The stage folder is removed here because no script will be started to remove it.
                TryDeleteStageDir(sourceDir);
                return Localization.IsFrench
                    ? $"La sauvegarde de l'installation actuelle a échoué ({e.Message}). La mise à jour n'a pas été lancée et rien n'a été modifié."
                    : $"Could not back up the current installation ({e.Message}). The update was not started and nothing was changed.";
            }
        }

        // This is the same folder StageLocally uses by default, so the sweep below also finds
        // stage folders that earlier runs left behind.
        var tempDir = Path.Combine(Path.GetTempPath(), "AppUpdater-selfupdate");
        Directory.CreateDirectory(tempDir);
        // The sweep runs before this run's script is written. Its one-hour cutoff would spare a
        // fresh script anyway.
        SweepStaleScripts(tempDir);

        // A new GUID for each run keeps this script from overwriting a script that another run may
        // still be executing.
        scriptPath = Path.Combine(tempDir, $"{Guid.NewGuid():N}.ps1");
        File.WriteAllText(scriptPath, BuildScript());

        // CreateNoWindow only takes effect when UseShellExecute is false.
        psi = new ProcessStartInfo(PowerShellPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // ArgumentList quotes each entry on its own, so a path with spaces reaches the script as a
        // single argument. -File has to come last among the PowerShell switches, because
        // everything after the script path goes to the script's param() block.
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-File");
        psi.ArgumentList.Add(scriptPath);
        // These positional arguments must stay in the same order as the param() block in
        // BuildScript. Reordering one silently shifts every value after it.
        psi.ArgumentList.Add(Environment.ProcessId.ToString()); // wait for us
        psi.ArgumentList.Add(sourceDir);                        // release folder to copy FROM
        psi.ArgumentList.Add(liveDir);                          // AppUpdater install folder to copy INTO
        psi.ArgumentList.Add(liveFileName);                     // which exe to copy over, and relaunch
        psi.ArgumentList.Add(release.Version);                  // for the script's log
        // The exe isn't the only thing that has to match: its siblings are copied over too, and an
        // unchecked bootstrap.ps1 would mean the payload hash protects nothing.
        psi.ArgumentList.Add(sourceFileName);                   // payload that must match Sha256, not just be copied
        // An empty string rather than null keeps the argument count fixed. The script treats blank
        // as "no published hash": it logs a warning and installs anyway.
        psi.ArgumentList.Add(release.Sha256 ?? "");             // expected hash for that payload; empty = no hash recorded
        psi.ArgumentList.Add(releasesRootOverride ?? "");       // keep a staging instance isolated across its own self-update

        // One '|name|sha256' argument per companion file, exactly as the release publishes them -
        // both facts in one argument so no comparison logic (case, whitespace) exists on this side
        // that doesn't also exist in the script. Appended after the 8 named parameters of
        // BuildScript's signature; these arrive in $CompanionSpecs.
        foreach (var file in release.Files ?? [])
            psi.ArgumentList.Add($"|{file.Name}|{file.Sha256}");

        // Disposing releases only this process's handle. The script keeps running after this
        // process exits.
        using var _ = Process.Start(psi);

        // Null tells the caller the script is running and this process should now exit, so the exe
        // is no longer locked.
        return null;
    }

    /// <summary>
    /// Returns the stage folder path, or null with a user-facing message in error. On null, no
    /// stage folder is left behind.
    /// </summary>
    internal static string? StageLocally(AppStatus status, ReleaseEntry release, string sourceDir, out string? error, string? stageRootOverride = null)
    {
        error = null;
        var stageRoot = stageRootOverride ?? Path.Combine(Path.GetTempPath(), "AppUpdater-selfupdate");
        // The "N" format gives 32 hex digits with no dashes, so every run gets its own "stage-…"
        // folder.
        var stageDir = Path.Combine(
            stageRoot,
            StagePrefix + Guid.NewGuid().ToString("N"));
        try
        {
            // Top-level files only, the same set the script copies.
            Directory.CreateDirectory(stageDir);
            // Subdirectories are not copied, matching the top-level-only set that the script
            // hashes and installs.
            foreach (var file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(stageDir, Path.GetFileName(file)), overwrite: true);
            // Re-verify locally, same contract as the preflight on the source.
            if (PreflightRefusal(status, release, stageDir) is { } reason)
                { TryDeleteStageDir(stageDir); error = reason; return null; }
            return stageDir;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Self-update staging failed: {e}");
            TryDeleteStageDir(stageDir);
            error = Localization.IsFrench
                ? "Impossible de copier les fichiers de mise à jour sur ce PC. Vérifiez la connexion au NAS et l'espace disque, puis réessayez. L'installation actuelle n'a pas été modifiée."
                : "Could not copy the update files to this PC. Check the NAS connection and free disk space, then retry. The current installation has not been changed.";
            return null;
        }
    }

    /// <summary>Delete <paramref name="dir"/> only if it sits under <paramref name="root"/> - a botched expansion must never become a tree delete (see DeleteGuard).</summary>
    private static void TryDeleteDir(string dir, string root)
    {
        // The guard runs before the recursive delete. Anything the guard or the delete throws is
        // swallowed, and nothing further is attempted.
        try { if (Directory.Exists(dir)) { DeleteGuard.AssertInside(dir, root); Directory.Delete(dir, recursive: true); } }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// The stage folder's OWN parent is the root to check against, because this class decides where
    /// its stage folders are created (Path.GetTempPath() or a caller-supplied override), so the parent
    /// already is the root by construction. Only a folder named with StagePrefix is deleted.
    /// </summary>
    internal static void TryDeleteStageDir(string dir)
    {
        // The trailing separator is trimmed first; otherwise GetDirectoryName would return the
        // folder itself. For example, C:\T\stage-ab\ becomes C:\T\stage-ab, whose parent is C:\T.
        var root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)));
        // The prefix check is ordinal and case-sensitive: "Stage-x" is not deleted, and neither is
        // any folder whose name lacks the prefix.
        if (root is null || !Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)).StartsWith(StagePrefix, StringComparison.Ordinal)) return;
        TryDeleteDir(dir, root);
    }

    /// <summary>1.90.1: BeginSelfUpdateAndExit used to leak one .ps1 into %TEMP% per run; clear anything this area abandoned (a crash can orphan one of these).</summary>
    private static void SweepStaleScripts(string scriptDir)
    {
        // Scripts younger than an hour are kept, so a helper script that is still waiting or
        // copying does not lose its file.
        var cutoff = DateTime.UtcNow.AddHours(-1);
        void SweepDir(string dir, string pattern)
        {
            try
            {
                foreach (var old in Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                    try { if (File.GetLastWriteTimeUtc(old) < cutoff) File.Delete(old); } catch { /* best-effort */ }
            }
            catch { /* best-effort */ }
        }
        SweepDir(scriptDir, "*.ps1");
        // This matches only files with that name pattern directly in the temp folder. GetFiles
        // never returns the AppUpdater-selfupdate folder itself.
        SweepDir(Path.GetTempPath(), "AppUpdater-selfupdate-*.ps1"); // pre-1.90.1 leak, now orphaned too
        // Also sweep stage dirs older than a day that a crashed run orphaned.
        try
        {
            // Stage folders get a one-day cutoff. A directory's write time changes only when
            // entries are added or removed, not when a file inside is rewritten.
            foreach (var stage in Directory.GetDirectories(scriptDir, StagePrefix + "*"))
                if (Directory.GetLastWriteTimeUtc(stage) < DateTime.UtcNow.AddDays(-1)) TryDeleteDir(stage, scriptDir);
        }
        catch { /* best-effort */ }
    }

    /// <summary>The wrapper's script, for tests. Nothing at runtime reads this.</summary>
    internal static string ScriptText() => BuildScript();

    /// <summary>
    /// This is a raw string literal with no interpolation, so every $, brace and quote reaches
    /// PowerShell unchanged. The script's parameter order is the contract with the ArgumentList
    /// built in BeginSelfUpdateAndExit.
    /// </summary>
    private static string BuildScript()
    {
        // Runs with NO UI under it - CreateNoWindow, and its parent (the old AppUpdater) is gone by
        // the time it starts - so an exception or a failed copy never fails visibly. It logs next to
        // the app, and tells the user in the app too: on abort the old exe comes back up with
        // --selfupdate-failed, which shows the user what happened.
        //
        // Files are copied only AFTER the payload and its companion files are confirmed to match
        // their published SHA-256, so a bad file is caught while the installed exe is still intact.
        return """
param(
    [int]$ProcId,
    [string]$SourceDir,
    [string]$LiveDir,
    [string]$ExeName,
    [string]$Version,
    [string]$PayloadName,
    [string]$ExpectedHash,
    [string]$ReleasesRootOverride,
    [Parameter(ValueFromRemainingArguments = $true)]
    [string[]]$CompanionSpecs
)

$ScriptPath = $MyInvocation.MyCommand.Path
$LogPath = Join-Path $LiveDir 'AppUpdater-selfupdate.log'

# Everything below runs after the UI is gone, so a failure has nowhere to report itself.
# The log sits next to the app where the user will look; if the app folder isn't writable
# (Program Files under a standard account) it falls back to TEMP rather than losing it.
# 1.90.1: the files were staged on this PC by the app before it exited; remove that folder when done (never a feed folder).
function Remove-Stage {
    if ($SourceDir -like '*\AppUpdater-selfupdate\stage-*') { Remove-Item -LiteralPath $SourceDir -Recurse -Force -ErrorAction SilentlyContinue }
}

function Write-Log([string]$Message) {
    $line = "[{0}] {1}" -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'), $Message
    try { Add-Content -LiteralPath $LogPath -Value $line -ErrorAction Stop }
    catch { Add-Content -LiteralPath (Join-Path $env:TEMP 'AppUpdater-selfupdate.log') -Value $line -ErrorAction SilentlyContinue }
}

try { Wait-Process -Id $ProcId -Timeout 30 -ErrorAction SilentlyContinue } catch {}

# Second safety net: MainForm already closes/kills every other AppUpdater instance before
# handing off to this script, but if a new one somehow started in that brief gap, copying
# over a running exe would fail anyway - so wait here too rather than assuming the caller's
# cleanup was perfectly timed.
$deadline = (Get-Date).AddSeconds(15)
while ((Get-Process -Name "AppUpdater*" -ErrorAction SilentlyContinue) -and (Get-Date) -lt $deadline) {
    Start-Sleep -Milliseconds 300
}

# The integrity gate, and the reason it lives here rather than in the C# caller: these are
# the exact bytes the next few lines copy over the installed exe, hashed a moment before
# the copy. Checking in the caller instead would leave a real window - it exits, and this
# script then copies whatever is in the folder by then.
$payload = Join-Path $SourceDir $PayloadName
$abort = $null
# Hash that was verified for each source file; the staged copies are checked against it below,
# so a file that changes on the share between the check and the copy is caught.
$verified = @{}
if (-not (Test-Path -LiteralPath $payload)) {
    $abort = "Release file not found: $payload"
} elseif ([string]::IsNullOrWhiteSpace($ExpectedHash)) {
    # Matches UpdateService.InstallVersion: no published hash still installs, but says so.
    Write-Log "WARNING: v$Version has no published SHA-256, so the file installed over App Updater could not be checked. Installed anyway."
} else {
    $actual = (Get-FileHash -LiteralPath $payload -Algorithm SHA256).Hash
    $verified[$PayloadName] = $actual
    # -ne on strings is case-insensitive in PowerShell, which is what's wanted here:
    # Get-FileHash returns upper-case hex, releases.json stores lower-case.
    if ($actual -ne $ExpectedHash) {
        $abort = "SHA-256 mismatch on $payload -- expected $ExpectedHash but the file hashes to $actual"
    }
}

# Every file that will be copied has to clear the same bar as the payload. bootstrap.ps1 ends in Start-Process on the exe:
# leaving it unhashed meant swapping it gave exactly the code execution the payload hash
# exists to prevent. Each spec arrives as its own argument, formatted "|name|sha256".
if (-not $abort) {
    $expectedByName = @{}
    foreach ($spec in $CompanionSpecs) {
        $parts = $spec.Split('|')
        if ($parts.Count -eq 3) { $expectedByName[$parts[1]] = $parts[2] }
    }

    $unverified = @()
    # -Force is load-bearing: without it Get-ChildItem skips hidden files while the
    # Copy-Item below happily copies them, so marking a swapped bootstrap.ps1 Hidden
    # walked straight past this check and installed silently. Enumerate exactly what
    # the copy will take, or the gate is decorative.
    $sourceFiles = @(Get-ChildItem -LiteralPath $SourceDir -File -Force)
    foreach ($file in $sourceFiles) {
        if ($file.Name -eq $PayloadName) { continue }
        $want = $expectedByName[$file.Name]
        if ([string]::IsNullOrWhiteSpace($want)) { $unverified += $file.Name; continue }
        $got = (Get-FileHash -LiteralPath $file.FullName -Algorithm SHA256).Hash
        if ($got -ne $want) {
            $abort = "SHA-256 mismatch on companion file $($file.FullName) -- expected $want but the file hashes to $got"
            break
        }
        $verified[$file.Name] = $got
    }

    # Warn, don't refuse, for a companion with no recorded hash: every entry published
    # before the "files" array existed is in that state, and refusing would make already
    # published versions uninstallable. Same policy as a payload with no recorded hash.
    if (-not $abort -and $unverified.Count -gt 0) {
        Write-Log ("WARNING: v$Version ships extra file(s) with no published SHA-256 ({0}), so they could not be checked. Installed anyway." -f ($unverified -join ', '))
    }
}

$failArgs = @('--selfupdate-failed')
if (-not [string]::IsNullOrEmpty($ReleasesRootOverride)) { $failArgs += '--releases-root'; $failArgs += $ReleasesRootOverride }
if ($abort) {
    # Nothing has been copied at this point, so the installed exe is still the old one and
    # is simply left alone. Two pieces of evidence, because this runs with no UI: the log
    # next to the app, and the old exe relaunched with -selfupdate-failed so it says what
    # happened on the way back up. A log alone would only be found by someone who knew to
    # look, and a silent relaunch looks identical to "the update just didn't happen".
    Write-Log "ABORTED self-update to v$Version. Nothing was copied; the installed version is unchanged."
    Write-Log $abort
    $oldExe = Join-Path $LiveDir $ExeName
    if (Test-Path -LiteralPath $oldExe) {
        Start-Process -FilePath $oldExe -ArgumentList $failArgs
    } else {
        Write-Log "The installed exe is not at $oldExe, so the failure could not be shown in the app."
    }
    Remove-Stage
    Remove-Item -LiteralPath $ScriptPath -Force -ErrorAction SilentlyContinue
    exit 1
}

# The OS can take a moment to fully release the exe's file handle after the process
# exits - retry the copy instead of failing on the first locked-file error.
# Copy exactly the files that were verified above - never `Copy-Item $SourceDir\*`.
# That form is -Recurse and -Force, so it also took subdirectory contents and hidden
# files, neither of which the hash loop enumerated. Copying the verified list instead
# keeps "what was checked" and "what gets installed" the same set by construction, and
# matches UpdateService, which also treats a release as top-level files only.
#
# All-or-nothing: every file is first staged beside its destination (a failed or dropped
# NAS read here leaves the install untouched), then swapped in with the old file kept as
# .old. If any swap throws, the swaps already done are rolled back, so a retry - or the
# user - never sees a new exe next to an old bootstrap.ps1.
$copied = $false
$lastError = ''
for ($i = 0; $i -lt 20; $i++) {
    $staged = @()
    $swapped = New-Object System.Collections.ArrayList
    try {
        foreach ($file in $sourceFiles) {
            $tmp = Join-Path $LiveDir ($file.Name + '.incoming')
            Copy-Item -LiteralPath $file.FullName -Destination $tmp -Force -ErrorAction Stop
            $staged += $tmp
        }
        foreach ($file in $sourceFiles) {
            $want = $verified[$file.Name]
            if ([string]::IsNullOrWhiteSpace($want)) { continue }
            $gotStaged = (Get-FileHash -LiteralPath (Join-Path $LiveDir ($file.Name + '.incoming')) -Algorithm SHA256).Hash
            if ($gotStaged -ne $want) { throw "Staged copy of $($file.Name) does not match the verified hash (the file changed while it was being copied)" }
        }
        foreach ($file in $sourceFiles) {
            # 1.93.1: the payload goes over the exe that is actually running ($ExeName), which is not always
            # "AppUpdater.exe" (Pc-Sytanor runs AppUpdater-1.85.2.exe). Writing it under the feed's name left the old exe
            # in place and the relaunch below started it again, so the update looked like it never took.
            $destName = if ($file.Name -eq $PayloadName -and -not [string]::IsNullOrWhiteSpace($ExeName)) { $ExeName } else { $file.Name }
            $dest = Join-Path $LiveDir $destName
            $old = $dest + '.old'
            $hadOld = Test-Path -LiteralPath $dest
            if ($hadOld) { Move-Item -LiteralPath $dest -Destination $old -Force -ErrorAction Stop }
            [void]$swapped.Add([pscustomobject]@{ Dest = $dest; Old = $old; HadOld = $hadOld })
            Move-Item -LiteralPath (Join-Path $LiveDir ($file.Name + '.incoming')) -Destination $dest -Force -ErrorAction Stop
        }
        $copied = $true
        foreach ($s in $swapped) {
            if ($s.HadOld) { Remove-Item -LiteralPath $s.Old -Force -ErrorAction SilentlyContinue }
        }
        break
    } catch {
        $lastError = $_.Exception.Message
        for ($k = $swapped.Count - 1; $k -ge 0; $k--) {
            $s = $swapped[$k]
            try {
                if (Test-Path -LiteralPath $s.Dest) { Remove-Item -LiteralPath $s.Dest -Force -ErrorAction Stop }
                if ($s.HadOld) { Move-Item -LiteralPath $s.Old -Destination $s.Dest -Force -ErrorAction Stop }
            } catch { Write-Log "Rollback of $($s.Dest) failed: $($_.Exception.Message)" }
        }
        foreach ($t in $staged) { Remove-Item -LiteralPath $t -Force -ErrorAction SilentlyContinue }
        Start-Sleep -Milliseconds 500
    }
}

if (-not $copied) {
    # Used to fall through silently: no log, no relaunch, App Updater just vanished.
    # Mirror the abort path - the rollback above restored the old files - so the user is
    # told, in the app, that the update did not happen.
    Write-Log "FAILED self-update to v$Version after 20 attempts. Files were rolled back; the installed version is unchanged. Last error: $lastError"
    $oldExe = Join-Path $LiveDir $ExeName
    if (Test-Path -LiteralPath $oldExe) {
        Start-Process -FilePath $oldExe -ArgumentList $failArgs
    } else {
        Write-Log "The installed exe is not at $oldExe, so the failure could not be shown in the app."
    }
    Remove-Stage
    Remove-Item -LiteralPath $ScriptPath -Force -ErrorAction SilentlyContinue
    exit 1
}

if ($copied) {
    # App Updater reads its embedded version; do not create a desktop text document.
    # --no-relaunch: this script just verified and installed these exact files at this exact
    # path, so the new process starting up has nothing to re-check - without this flag it
    # runs SelfBootService.TryHandOffToKeeper from scratch on startup like any other launch,
    # and if that resolution ever disagrees (a stale duplicate install elsewhere still on
    # record), the just-updated copy would hand off away from itself immediately, undoing
    # the self-update from the user's point of view: it looks exactly like the update never
    # took, and they have to go find a "new version" themselves.
    # ReleasesRootOverride: re-passed through so a staging (--releases-root) instance stays
    # isolated after self-updating instead of coming back up with no flag at all and falling
    # through to discover the real production manifest - a real gap found by the staging
    # test itself before this shipped.
    $relaunchArgs = @('--no-relaunch')
    if (-not [string]::IsNullOrEmpty($ReleasesRootOverride)) {
        $relaunchArgs += '--releases-root'
        $relaunchArgs += $ReleasesRootOverride
    }
    Start-Process -FilePath (Join-Path $LiveDir $ExeName) -ArgumentList $relaunchArgs
}

Remove-Stage
Remove-Item -LiteralPath $ScriptPath -Force -ErrorAction SilentlyContinue
""";
    }
}
