using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace AppUpdater;

// The NAS connection nobody should make by hand.
//
// Windows keys mapped drives by USER, so this service makes the connection the
// user's own: with a NAS login saved on this PC it checks the connection and
// maps it if it is missing, through the home network or through Tailscale.
public sealed record NasLinkResult(bool Linked, string Letter, string Remote, string Route, string Error);

public static class NasLinkService
{
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string username, uint flags);
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetCancelConnection2(string name, uint flags, bool force);
        private const uint ResourceTypeDisk = 1;
        private const uint ConnectUpdateProfile = 1;   // remember it from now on
        private const int ErrAlreadyAssigned = 85;
        private const int ErrMultipleConnections = 1219;
        private const int ErrBadLogin = 1326;
        private const int ErrNotConnected = 2250;      // letter not in use yet
        private const int ErrInvalidPassword = 86;
        private const int ErrConnectionUnavailable = 1201; // remembered but offline
        /// <summary>
        /// Field order and Unicode marshalling must match the native NETRESOURCE layout. Do not
        /// reorder these fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public uint Scope, Type, DisplayType, Usage;
            public string LocalName, RemoteName, Comment, Provider;
        }

        // The file that remembers which drive letter this login uses.
        private static string SettingsFile() => DataDir.File("nas-link.json");

        // The drive letter this login prefers; N when none is saved.
        public static string PreferredLetter()
        {
            try
            {
                string f = SettingsFile();
                if (f != null && File.Exists(f))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    // Only a single letter is accepted, uppercased. Anything else, or a missing or
                    // unreadable file, gives "N".
                    if (doc.RootElement.TryGetProperty("letter", out var l)
                        && l.GetString() is { Length: 1 } s && char.IsLetter(s[0]))
                        return s.ToUpperInvariant();
                }
            }
            catch { }
            return "N";
        }

        public static void SaveLetter(string letter)
        {
            try
            {
                string f = SettingsFile(); if (f == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // Stored uppercased under "letter", the key PreferredLetter reads.
                File.WriteAllText(f, JsonSerializer.Serialize(new { letter = letter.ToUpperInvariant() }));
            }
            catch (Exception ex) { Console.Error.WriteLine("drive letter not saved: " + ex.Message); }
        }

        // What is mapped to a letter for THIS login (null = nothing). A remembered
        // connection that is currently unavailable still counts.
        private static string MappedRemote(char letter)
        {
            var sb = new StringBuilder(512);
            int len = sb.Capacity;
            int err = WNetGetConnection(letter + ":", sb, ref len);
            if (err == 0) return sb.ToString();
            // A remembered but offline mapping returns its remote, so that letter is never taken
            // for free.
            if (err == ErrConnectionUnavailable && sb.Length > 0) return sb.ToString();
            return null;
        }

        // The letter to use: the preferred one if this login already has it on
        // this share or nothing uses it, else the first usable letter from N up
        // to Z, then from M down to D.
        internal static char PickLetter(char preferred, string wantedRemote, Func<char, string> mapped, Func<char, bool> localDriveExists)
        {
            bool Usable(char c)
            {
                string m = mapped(c);
                // This login already has the letter pointed at this share, through any address.
                if (m != null) return string.Equals(m, wantedRemote, StringComparison.OrdinalIgnoreCase)
                    || SameShare(m, wantedRemote);
                // An unmapped letter is usable only when no drive on the PC already uses it.
                return !localDriveExists(c);
            }
            // The preferred letter is checked first even when it lies outside D to Z.
            if (Usable(preferred)) return preferred;
            // A, B and C are never picked from the band. For example, if N belongs to another
            // share and O is free, O is used.
            const string bandUp = "NOPQRSTUVWXYZ" + "MLKJIHGFED";   // N up to Z, then M down to D
            foreach (char c in bandUp) if (Usable(c)) return c;
            // '\0' tells the caller that no letter is usable.
            return '\0';
        }

        private static string ShareOf(string unc)
        {
            string[] p = unc.TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // "\\nas\PCs\X" gives "PCs" and "\\nas\share\" gives "share". Fewer than two parts
            // give "".
            return p.Length >= 2 ? p[1] : "";
        }

        // Same share through any address.
        internal static bool SameShare(string a, string b) => ShareOf(a).Length > 0
            && string.Equals(ShareOf(a), ShareOf(b), StringComparison.OrdinalIgnoreCase);

        // How a name was reached - so a status line can say whether Tailscale
        // was actually used.
        internal static string RouteLabel(string host)
            => host.Equals("nas-home.example", StringComparison.OrdinalIgnoreCase) ? "home network" : "Tailscale";

        // Only for PCs with an own NAS login saved: not with a releases override,
        // not on the publisher's PC, and not for the NAS admin logins.
        public static bool Applies()
        {
            if (MainForm.ReleasesRootOverride != null) return false;
            if (NasLayout.IsPublisherPc()) return false;
            string user = NasCredentialService.SavedUser();
            // The admin logins are excluded so they never become a user's mapped drive.
            return user != null && !user.Equals("nasowner", StringComparison.OrdinalIgnoreCase)
                && !user.Equals("admin", StringComparison.OrdinalIgnoreCase);
        }

        // One line for the screens: what the NAS connection is right now.
        public static string Describe()
        {
            try
            {
                if (!Applies()) return "no own NAS login saved on this PC";
                // PreferredLetter always returns exactly one letter.
                char letter = PreferredLetter()[0];
                string mapped = MappedRemote(letter);
                return mapped == null ? letter + ": is not linked" : letter + ": -> " + mapped;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Makes sure the NAS connection exists, using the saved NAS login, and
        // reports the outcome for the service health table.
        public static NasLinkResult EnsureLinked()
        {
            try
            {
                if (!Applies()) return new NasLinkResult(false, "", "", "", "no own NAS login saved on this PC");
                if (!NasCredentialService.TryReadLogin(out string user, out string? password))
                    return new NasLinkResult(false, "", "", "", "the saved NAS login could not be read");
                string share = NasLayout.DefaultShare(Environment.MachineName);

                // Only the addresses that answer are tried.
                var hosts = NasCredentialService.Targets.Where(RemoteReleasesService.IsHostReachableSync).ToList();
                if (hosts.Count == 0)
                    return Report(new NasLinkResult(false, "", "", "", "the NAS is not reachable (home network and Tailscale both unavailable)"));

                // Each reachable address is tried in turn until one links; the last
                // outcome is the one reported.
                NasLinkResult result = null;
                foreach (string host in hosts)
                {
                    // On the PCs share the machine's folder lives under "PCs".
                    string s = NasLayout.OnPcsShare($@"\\{host}", share) ? "PCs\\" + share : share;
                    result = TryLinkVia(host, s, user, password);
                    // Hosts is non-empty here, so result is set before Report.
                    if (result.Linked) break;
                }
                return Report(result);
            }
            catch (Exception ex) { return Report(new NasLinkResult(false, "", "", "", ex.Message)); }
        }

        private static NasLinkResult TryLinkVia(string host, string share, string user, string? password)
        {
            try
            {
                string remote = $@"\\{host}\{share}";
                char letter = PickLetter(PreferredLetter()[0], remote, MappedRemote,
                    c => System.IO.DriveInfo.GetDrives().Any(d => d.Name.StartsWith(c.ToString(), StringComparison.OrdinalIgnoreCase)));
                if (letter == '\0')
                    return new NasLinkResult(false, "", remote, RouteLabel(host), "no free drive letter on this PC (D: to Z: are all in use)");

                string via = RouteLabel(host);
                // Already this share for this user and answering.
                if (string.Equals(MappedRemote(letter), remote, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(letter + @":\"))
                    return new NasLinkResult(true, letter + ":", remote, via, null);

                // Someone else's old share on that letter: release it so the
                // letter becomes free for this login.
                WNetCancelConnection2(letter + ":", 0, false);

                var res = new NetResource
                {
                    Type = ResourceTypeDisk, LocalName = letter + ":", RemoteName = remote,
                };
                // First without credentials (Windows may already hold them for the NAS),
                // then with the saved login.
                int err = WNetAddConnection2(ref res, null, null, ConnectUpdateProfile);
                if (err == ErrMultipleConnections)
                {
                    // This login already has the share open under another address:
                    // close those connections for this share and try again.
                    foreach (var t in NasCredentialService.Targets)
                        WNetCancelConnection2(@"\\" + t + @"\" + share.Split('\\')[0], 0, false);
                    err = WNetAddConnection2(ref res, null, null, ConnectUpdateProfile);
                }
                if (err != 0)
                {
                    // Any failure of the credential-less attempt leads to the saved login. Only
                    // this attempt's error is reported.
                    err = WNetAddConnection2(ref res, password, user, ConnectUpdateProfile);
                    if (err == ErrMultipleConnections)
                    {
                        foreach (var t in NasCredentialService.Targets)
                            WNetCancelConnection2(@"\\" + t + @"\" + share.Split('\\')[0], 0, false);
                        err = WNetAddConnection2(ref res, password, user, ConnectUpdateProfile);
                    }
                }
                if (err == 0)
                {
                    // The letter is saved only after a success, so the next run prefers a letter
                    // that worked.
                    SaveLetter(letter.ToString());
                    return new NasLinkResult(true, letter + ":", remote, via, null);
                }

                string reason;
                switch (err)
                {
                    case ErrBadLogin: reason = "the NAS refused the saved login"; break;
                    case ErrInvalidPassword: reason = "the NAS did not accept the saved login for this drive (Windows error 86) - if this PC's own folder already shows in Explorer it is linked and this can be ignored; otherwise check the share name and enter the password again in NAS sign-in"; break;
                    case ErrMultipleConnections: reason = "another login to the NAS is open on this PC (Windows error 1219) - restart the PC and try again"; break;
                    // Account states: password must change, locked out, expired.
                    case 1907: reason = "this NAS account must change its password first (turn that off in DSM)"; break;
                    case 1909: reason = "this NAS account is locked out"; break;
                    case 1330: case 1793: reason = "this NAS account or its password has expired (DSM)"; break;
                    case ErrAlreadyAssigned: reason = "the drive letter is already in use"; break;
                    case 5: reason = "access denied for this login"; break;
                    case 53: case 67: reason = "the share name was not found on the NAS"; break;
                    default: reason = "Windows error " + err; break;
                }
                // Failures still carry the letter and remote so the status line can name them.
                return new NasLinkResult(false, letter + ":", remote, via, reason);
            }
            catch (Exception ex) { return new NasLinkResult(false, "", "", "", ex.Message); }
        }

        private static NasLinkResult Report(NasLinkResult r)
        {
            if (r.Linked) ServiceHealth.Ok("nas.link", r.Letter + " -> " + r.Remote + " (" + r.Route + ")");
            else if (r.Error == "no own NAS login saved on this PC") ServiceHealth.Remove("nas.link");
            else ServiceHealth.Issue("nas.link", r.Error);
            return r;
        }
}
