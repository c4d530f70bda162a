using System.Runtime.InteropServices;

namespace AppUpdater;

// The NAS login of this PC, kept in the Windows credential store, and a
// check of which NAS folders this PC can and cannot reach.
public static class NasCredentialService
{
    const uint CredTypeDomainPassword = 2; // CRED_TYPE_DOMAIN_PASSWORD
    const uint CredPersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredWrite(ref Credential credential, uint flags);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll")] static extern void CredFree(nint buffer);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetCancelConnection2(string name, uint flags, bool force);

    /// <summary>
    /// Field order and types must match the Windows CREDENTIAL structure, because CredRead and
    /// CredWrite marshal it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        public uint Flags, Type;
        public string TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist, AttributeCount;
        public nint Attributes;
        public string TargetAlias, UserName;
    }

    // The names the NAS is reached by; the login is saved for each of them.
    public static readonly string[] Targets = Environment.GetEnvironmentVariable("APPUPDATER_NAS_HOSTS")?.Split(',') ?? ["nashost.example", "nashost-1.example",
        "100.81.198.103", "192.168.1.241"
    ];

    // Shares of other PCs that must stay blocked from this one.
    static readonly string[] OtherShares =
    [
        "PcAlpha", "PcAlphaMini", "PcBetaMini", "PcBeta",
        "PcGamma_Laptop", "PcDeltaMini", "_releases", "Releases"
    ];

    // Read the saved login. Windows hands the secret of a domain password to no application, so
    // the password is then null: a connection made with it uses the saved one.
    internal static bool TryReadLogin(out string user, out string? password)
    {
        user = "";
        password = null;
        try
        {
            // Only the first target is read, because Save writes it first and gives every target
            // the same login.
            if (!CredRead(Targets[0], CredTypeDomainPassword, 0, out var credPtr)) return false;
            try
            {
                var cred = Marshal.PtrToStructure<Credential>(credPtr);
                user = cred.UserName ?? "";
                if (cred.CredentialBlobSize > 0 && cred.CredentialBlob != nint.Zero)
                    password = Marshal.PtrToStringUni(cred.CredentialBlob,
                        (int)(cred.CredentialBlobSize / 2));
                // A credential with an empty user name counts as no login.
                return user.Length > 0;
            }
            finally { CredFree(credPtr); }
        }
        catch { return false; }
    }

    // The saved login's name only, or null when there is none.
    public static string? SavedUser()
    {
        try
        {
            if (!CredRead(Targets[0], CredTypeDomainPassword, 0, out var credPtr)) return null;
            try { return Marshal.PtrToStructure<Credential>(credPtr).UserName; }
            finally { CredFree(credPtr); }
        }
        catch { return null; }
    }

    // Saves the same name+password for every target. Returns null on success.
    public static string? Save(string user, string password)
    {
        user = user.Trim();
        if (user.Length == 0 || password.Length == 0)
            return "a user name and a password are both needed";
        var blob = System.Text.Encoding.Unicode.GetBytes(password);
        // One unmanaged copy is shared by every CredWrite and is freed only after the loop.
        var ptr = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, ptr, blob.Length);
            var written = new List<string>();
            foreach (var target in Targets)
            {
                var cred = new Credential
                {
                    Type = CredTypeDomainPassword,
                    TargetName = target,
                    UserName = user,
                    CredentialBlobSize = (uint)blob.Length,
                    CredentialBlob = ptr,
                    Persist = CredPersistLocalMachine
                };
                if (!CredWrite(ref cred, 0))
                {
                    int err = Marshal.GetLastWin32Error();
                    // The targets already written hold the new login, so their open connections
                    // are dropped before returning.
                    if (written.Count > 0) DropConnections();
                    return $"Windows refused to save the login for {target} (error {err})" +
                        (written.Count > 0 ? $" - already saved with the NEW login: {string.Join(", ", written)}; still the OLD one: {string.Join(", ", Targets.Except(written))}. Try again." : "");
                }
                written.Add(target);
            }
        }
        catch (Exception e) { return e.Message; }
        finally
        {
            // Wipe the password out of memory again
            for (int i = 0; i < blob.Length; i++) { blob[i] = 0; Marshal.WriteByte(ptr, i, 0); }
            Marshal.FreeHGlobal(ptr);
        }
        // A connection opened before this change keeps its old login -
        // the mapping must actually be dropped
        DropConnections();
        return null;
    }

    // Remove the saved login. NOT_FOUND is not an error - there was nothing.
    public static string? Remove()
    {
        try
        {
            var failed = new List<string>();
            foreach (var target in Targets)
                if (!CredDelete(target, CredTypeDomainPassword, 0))
                {
                    int err = Marshal.GetLastWin32Error();
                    // Deletion goes on through every target, so one failure does not leave the
                    // others in place.
                    if (err != 1168) failed.Add($"{target} (error {err})"); // 1168 = not found
                }
            // Connections are dropped even when some deletes failed, so no mapping keeps using a
            // login that was removed.
            DropConnections();
            return failed.Count == 0 ? null : "Windows could not remove the login for: " + string.Join(", ", failed);
        }
        catch (Exception e) { return e.Message; }
    }

    // Close this PC's own connections to the NAS shares.
    static void DropConnections()
    {
        // Only these shares are cancelled, and nothing forces them closed (force is false).
        // Results and exceptions are ignored.
        var shares = new[] { NasLayout.DefaultShare(Environment.MachineName), "_releases", "Obbetec App logs", "PCs" };
        foreach (var target in Targets)
            foreach (var share in shares)
                try { WNetCancelConnection2($@"\\{target}\{share}", 0, false); } catch { }
    }

    // Confirm the protection from this PC - both directions: its own folders
    // open and are writable where they should be, other PCs' shares stay
    // blocked. Returns what was checked and what actually happened.
    public static List<(bool ok, string text)> AccessTest()
    {
        var rows = new List<(bool, string)>();
        var machineRaw = Environment.MachineName;
        var machine = NasLayout.DefaultShare(machineRaw);
        var root = RemoteReleasesService.NasReleasesRoot;
        var hostRoot = NasLayout.HostRoot(root);

        // With no saved credential, Windows connects as the signed-in account.
        rows.Add((true, "Signed in as: " + (SavedUser() ?? "(no saved login - using this Windows account)")));

        var own = NasLayout.PcDir(hostRoot, machine);
        bool layout = NasLayout.OnPcsShare(hostRoot, machine);
        rows.Add((Directory.Exists(own),
            $"own folder {own.Substring(hostRoot.Length).TrimStart('\\')} opens"));
        rows.Add((CanWrite(Path.Combine(own, "_release", "_machines", MachineStatusService.SafeHostname(machineRaw)), out var wErr),
            "can write its own status folder" + (wErr == "" ? "" : " - " + wErr)));
        bool cfg = CanWrite(Path.Combine(own, "config"), out var cfgErr);
        // This check is inverted: the row passes only when the write fails.
        rows.Add((!cfg, cfg ? "config folder is WRITABLE (should be read-only)" : "config folder is read-only (expected)"));
        rows.Add((CanWrite(Path.Combine(hostRoot, "Obbetec App logs", "appupdater", machine), out var lErr),
            "can write its own logs folder" + (lErr == "" ? "" : " - " + lErr)));
        rows.Add((CanWrite(Path.Combine(hostRoot, "Obbetec App logs", "_sweep", machine), out var sErr),
            "can write its sweep folder" + (sErr == "" ? "" : " - " + sErr)));
        if (layout)
        {
            // the PCs share must list only this PC's own folder
            try
            {
                // The listing runs on a worker with a 4-second limit because an unreachable share
                // can block for a long time. On timeout the worker keeps running and the row says
                // "no answer".
                var listing = Task.Run(() => Directory.GetDirectories(Path.Combine(hostRoot, "PCs"))
                    .Select(Path.GetFileName)
                    .Where(n => !string.Equals(n, "#recycle", StringComparison.OrdinalIgnoreCase)).ToList());
                var names = listing.Wait(TimeSpan.FromSeconds(4)) ? listing.Result : null;
                // This passes only for exactly one folder besides "#recycle", named as this PC
                // (case-insensitive).
                bool only = names is { Count: 1 } && string.Equals(names[0], machine, StringComparison.OrdinalIgnoreCase);
                rows.Add((only, only
                    ? "PCs lists only this PC's own folder (expected)"
                    : "PCs lists other folders: " + (names == null ? "no answer" : string.Join(", ", names)) + " (should be only " + machine + ")"));
            }
            catch (Exception e) { rows.Add((false, "PCs could not be listed - " + e.GetType().Name)); }
        }
        foreach (var other in OtherShares)
        {
            // A PC whose own share name is in the blocked list skips that entry.
            if (string.Equals(other, machine, StringComparison.OrdinalIgnoreCase)) continue;
            bool reachable;
            try
            {
                var probe = Task.Run(() => Directory.Exists(Path.Combine(hostRoot, other)));
                // A probe that times out counts as blocked, the same as one that throws.
                reachable = probe.Wait(TimeSpan.FromSeconds(4)) && probe.Result;
            }
            catch { reachable = false; } // a share the account cannot even connect to counts as blocked
            rows.Add((!reachable, reachable ? $"{other}: OPEN (should be blocked)" : $"{other}: blocked (expected)"));
        }
        return rows;
    }

    // Writes and deletes a probe file; the error is the exception's type name.
    internal static bool CanWrite(string dir, out string error)
    {
        error = "";
        try
        {
            Directory.CreateDirectory(dir);
            // The random 8-character suffix keeps parallel tests from hitting the same file.
            var probe = Path.Combine(dir, ".accesstest-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(probe, "x");
            // If the delete throws, the result is false even though the write worked.
            File.Delete(probe);
            return true;
        }
        catch (Exception e) { error = e.GetType().Name; return false; }
    }
}

// Hide every folder the account is not to use - attribute only, no ACL
// changes, nobody else loses access.
public static class NasHide
{
    static readonly string[] ShareFolders = ["Logs", "PcBeta-archive", "AI-Memory", "Obbetec-Vault", "Ai memory",
        @"AppUpdaterReleases\_machines",
        @"AppUpdaterReleases\_bug-reports", @"AppUpdaterReleases\_support",
        @"_Betarelease", @"Projects-Backup\AppUpdater-Beta"];

    public static void Apply(string shareRoot, IEnumerable<string> machineFolders)
    {
        int ok = 0, fail = 0;
        // Case-insensitive Distinct hides a machine folder that matches a fixed entry only once.
        var all = ShareFolders.Concat(machineFolders).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var rel in all)
        {
            var d = new DirectoryInfo(Path.Combine(shareRoot, rel));
            try
            {
                // A missing folder counts as neither hidden nor failed.
                if (!d.Exists) continue;
                // The attribute is set only when missing, and |= keeps the other attributes.
                if (!d.Attributes.HasFlag(FileAttributes.Hidden))
                    d.Attributes |= FileAttributes.Hidden;
                ok++;
            }
            catch (Exception e) { fail++; Console.Error.WriteLine($"hide {d.FullName}: {e.Message}"); }
        }
        // With zero failures the result is reported as healthy even if nothing was hidden.
        if (fail == 0) ServiceHealth.Ok("nas.hide", $"{ok} folders hidden");
        else ServiceHealth.Issue("nas.hide", $"{fail} folder(s) could not be hidden");
    }
}
