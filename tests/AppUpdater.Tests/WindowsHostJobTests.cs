using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace AppUpdater.Tests;

/// <summary>
/// The stand-ins of stubs/install.sh in the folder $APPUPDATER_STANDINS names (.ci/run installs them and
/// sources their env.sh before the tests). As in a run, that folder is the working directory, so the jobs
/// find PowerShell, tailscale.exe and the hosts file at their relative Windows paths.
/// </summary>
public sealed class StandIns : IDisposable
{
    private readonly string _cwd = Environment.CurrentDirectory;

    public StandIns()
    {
        // Without the address settings the jobs would reach the fixed addresses the code names.
        if (Environment.GetEnvironmentVariable("APPUPDATER_PIHOLE_HOSTS") is null)
            throw new InvalidOperationException("no stand-ins: run stubs/install.sh DIR and . DIR/env.sh before the tests");
        Dir = Environment.GetEnvironmentVariable("APPUPDATER_STANDINS")!;
        Environment.CurrentDirectory = Dir;
    }

    public string Dir { get; }

    public string State(string name) => Path.Combine(Dir, "state", name);

    public static (int Code, string Output) Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public static string Sha256(string file)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
    }

    public void Dispose() => Environment.CurrentDirectory = _cwd;
}

[CollectionDefinition("stand-ins", DisableParallelization = true)]
public sealed class StandInsCollection : ICollectionFixture<StandIns> { }

[Collection("stand-ins")]
public class WindowsHostJobTests(StandIns standIns)
{
    [Fact]
    public void The_built_exe_copied_alone_into_an_empty_folder_runs_a_headless_flag_to_its_end()
    {
        // The program copies, moves and rolls back itself as one file, so its libraries are inside it.
        string dir = TestHome.NewFolder("one-exe"), feed = Directory.CreateDirectory(Path.Combine(dir, "feed")).FullName;
        string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "App Updater")).FullName, "AppUpdater.exe");
        File.Copy(Environment.ProcessPath!, exe);

        var (code, output) = StandIns.Run("mono", exe, "--diagnose-now", feed, "1");

        Assert.Equal((0, 1), (code, Directory.GetFiles(Path.GetDirectoryName(exe)!).Length));
        Assert.StartsWith("diagnose.json written", output);
        Assert.True(File.Exists(Path.Combine(AppLogCollector.AppDir(feed, "appupdater"), "diagnose.json")));
    }

    [Fact]
    public void Nas_sign_in_saves_the_login_for_every_nas_name_and_removing_it_forgets_it()
    {
        Assert.Equal("a user name and a password are both needed", NasCredentialService.Save("anna", ""));
        Assert.Null(NasCredentialService.Save(" anna ", "pässwörd 1"));
        try
        {
            Assert.Equal("anna", NasCredentialService.SavedUser());
            Assert.True(NasCredentialService.TryReadLogin(out var user, out var password));
            // Windows keeps a domain password's secret for the logon: only the name comes back.
            Assert.Equal(("anna", (string?)null), (user, password));
            // One credential per name the NAS is reached by, each holding the password.
            string secret = string.Concat(System.Text.Encoding.Unicode.GetBytes("pässwörd 1").Select(b => b.ToString("x2")));
            var saved = File.ReadAllLines(standIns.State("credentials.tsv")).Select(l => l.Split('\t')).ToList();
            Assert.All(NasCredentialService.Targets, t => Assert.Contains(saved, r => r[0] == t && r[4] == secret));
        }
        finally { Assert.Null(NasCredentialService.Remove()); }
        Assert.Null(NasCredentialService.SavedUser());
        Assert.False(NasCredentialService.TryReadLogin(out _, out _));
        // Nothing left to remove is not an error.
        Assert.Null(NasCredentialService.Remove());
    }

    [Fact]
    public void Start_tailscale_hands_back_the_sign_in_link_when_signed_out_and_connects_a_stopped_client()
    {
        var state = standIns.State("tailscale.json");
        File.WriteAllText(state, """{"BackendState":"NeedsLogin","CorpDNS":true,"HostName":"PC-ONE","TailscaleIPs":["100.64.0.1"]}""");
        Assert.Equal(TailscaleState.NeedsLogin, TailscaleService.Status().State);
        var (ok, _, loginUrl) = TailscaleService.Start();
        Assert.False(ok);
        Assert.StartsWith("https://login.tailscale.com/a/", loginUrl);

        File.WriteAllText(state, """{"BackendState":"Stopped","CorpDNS":true,"HostName":"PC-ONE","TailscaleIPs":["100.64.0.1"]}""");
        var (started, message, noLink) = TailscaleService.Start();
        Assert.True(started, message);
        Assert.Null(noLink);
        Assert.Equal((TailscaleState.Running, "connected as PC-ONE"), TailscaleService.Check());
        Assert.Contains(ServiceHealth.Snapshot(), e => e.Key == "tailscale" && e.State == HealthState.Ok);
    }

    [Fact]
    public void Dns_fail_safe_switches_tailscale_dns_off_on_the_second_failing_tick()
    {
        File.WriteAllText(standIns.State("tailscale.json"), """{"BackendState":"Running","CorpDNS":true,"HostName":"PC-ONE","TailscaleIPs":["100.64.0.1"]}""");
        NasNameService.ResolveForTest = _ => false;     // internet names do not resolve...
        NasNameService.InternetForTest = () => true;    // ...while the internet answers
        NasNameService.FailSafeFileForTest = Path.Combine(TestHome.NewFolder("job"), "failsafe.json");
        try
        {
            Assert.Null(NasNameService.DnsFailSafeTick());   // one failure can be a slow resolver
            Assert.Equal(Localization.T("NasNameTailscaleDNSFailSafe"), NasNameService.DnsFailSafeTick());
            Assert.Contains("\"CorpDNS\": false", StandIns.Run("Tailscale/tailscale.exe", "debug", "prefs").Output);
            Assert.True(File.Exists(NasNameService.FailSafeFileForTest));
            // Off now: the next tick has nothing to watch.
            Assert.Null(NasNameService.DnsFailSafeTick());
        }
        finally
        {
            NasNameService.ResolveForTest = null;
            NasNameService.InternetForTest = null;
            NasNameService.FailSafeFileForTest = null;
        }
    }

    [Fact]
    public void Tailscale_dns_that_cuts_the_NAS_off_and_cannot_be_switched_back_is_reported_and_the_next_watchdog_switches_it_off()
    {
        // At home, the NAS share opened before the switch-on and does not after it.
        var probes = new Queue<(bool, bool)>([(true, true), (false, true)]);
        NasNameService.LanReachableForTest = () => true;
        NasNameService.ProbeForTest = () => probes.Count > 0 ? probes.Dequeue() : (false, true);
        NasNameService.ElevatedForTest = script => script.Contains("--accept-dns=true") ? 0 : -1;   // the switch-off prompt is declined
        NasNameService.ChangeFileForTest = Path.Combine(TestHome.NewFolder("job"), "change.json");
        try
        {
            Assert.Equal((false, string.Format(Localization.T("NasNameTailscaleDNSStillOn"), NasNameService.NasName, -1)),
                NasNameService.EnableTailscaleDns());
            NasNameService.ElevatedForTest = _ => 0;
            Assert.Equal(Localization.T("NasNameTailscaleDNSAutoReverted"), NasNameService.RevertIfBroken());
            Assert.False(File.Exists(NasNameService.ChangeFileForTest));
        }
        finally
        {
            NasNameService.LanReachableForTest = null;
            NasNameService.ProbeForTest = null;
            NasNameService.ElevatedForTest = null;
            NasNameService.ChangeFileForTest = null;
        }
    }

    [Fact]
    public void Nas_name_repair_rewrites_the_hosts_line_elevated_and_the_name_then_resolves()
    {
        var hosts = Path.Combine(standIns.Dir, "drivers", "etc", "hosts");
        var before = File.ReadAllText(hosts);
        File.WriteAllText(hosts, "127.0.0.1 localhost\n# 127.9.9.9 NorriTo (old)\n");
        NasNameService.LanReachableForTest = () => true;   // at home: the NAS answers on its LAN address
        try
        {
            var (ok, message) = NasNameService.RepairHosts();
            Assert.True(ok, message);
            Assert.Equal(new[] { "127.0.0.1 localhost", "# 127.9.9.9 NorriTo (old)", NasNameService.LanIp + " NorriTo" },
                File.ReadAllLines(hosts));
            Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(hosts)!, "hosts.bak-obbetec-*"),
                f => File.ReadAllText(f).Contains("NorriTo (old)"));
            Assert.Equal(NasNameState.Fine, NasNameService.Check());
        }
        finally
        {
            NasNameService.LanReachableForTest = null;
            File.WriteAllText(hosts, before);
        }
    }

    [Fact]
    public void Boot_task_is_registered_once_to_check_this_exe_headless_at_logon()
    {
        StandIns.Run("schtasks.exe", "/delete", "/tn", BootTaskService.TaskName, "/f");
        BootTaskService.EnsureRegistered();
        Assert.Contains(ServiceHealth.Snapshot(), e => e.Key == "boot.task" && e.State == HealthState.Ok && e.Detail == "registered");
        BootTaskService.EnsureRegistered();
        Assert.Contains(ServiceHealth.Snapshot(), e => e.Key == "boot.task" && e.State == HealthState.Ok && e.Detail == "unchanged");

        var (code, xml) = StandIns.Run("schtasks.exe", "/query", "/tn", BootTaskService.TaskName, "/xml");
        Assert.Equal(0, code);
        Assert.Contains("<Command>conhost.exe</Command>", xml);
        Assert.Contains(WebUtility.HtmlEncode($"--headless \"{typeof(BootTaskService).Assembly.Location}\" --boot-check"), xml);
    }

    /// <summary>A live folder holding an "exe" that records how it was started, and a staged release beside it.</summary>
    private static (string Live, string Stage, string Script) SelfUpdateFolders(string newExe)
    {
        var root = TestHome.NewFolder("job");
        var live = Directory.CreateDirectory(Path.Combine(root, "live dir")).FullName;
        var stage = Directory.CreateDirectory(Path.Combine(root, "stage")).FullName;
        File.WriteAllText(Path.Combine(live, "AppUpdater.exe"), "#!/bin/sh\necho \"old $*\" >> \"$(dirname \"$0\")/started.txt\"\n");
        File.WriteAllText(Path.Combine(live, "VERSION.txt"), "1.0.0\n");
        File.WriteAllText(Path.Combine(stage, "AppUpdater.exe"), newExe);
        File.WriteAllText(Path.Combine(stage, "VERSION.txt"), "2.0.0\n");
        StandIns.Run("chmod", "+x", Path.Combine(live, "AppUpdater.exe"), Path.Combine(stage, "AppUpdater.exe"));
        var script = Path.Combine(root, "selfupdate.ps1");
        File.WriteAllText(script, SelfUpdateService.ScriptText());
        return (live, stage, script);
    }

    /// <summary>Runs the self-update script as BeginSelfUpdateAndExit hands it to PowerShell, for an app that already exited.</summary>
    private static (int Code, string Started) RunSelfUpdate(string script, string stage, string live, string sha)
    {
        var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit();
        var (code, _) = StandIns.Run(SelfUpdateService.PowerShellPath, "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script,
            gone.Id.ToString(), stage, live, "AppUpdater.exe", "2.0.0", "AppUpdater.exe", sha, "/tmp/feed root",
            "|VERSION.txt|" + StandIns.Sha256(Path.Combine(stage, "VERSION.txt")).ToLowerInvariant());
        var started = Path.Combine(live, "started.txt");
        for (var i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(200);
        Thread.Sleep(200);
        return (code, File.Exists(started) ? File.ReadAllText(started).Trim() : "");
    }

    [Fact]
    public void Self_update_installs_the_verified_release_and_restarts_it_with_no_relaunch()
    {
        var newExe = "#!/bin/sh\necho \"new $*\" >> \"$(dirname \"$0\")/started.txt\"\n";
        var (live, stage, script) = SelfUpdateFolders(newExe);
        var sha = StandIns.Sha256(Path.Combine(stage, "AppUpdater.exe")).ToLowerInvariant();
        var (code, started) = RunSelfUpdate(script, stage, live, sha);
        Assert.Equal(0, code);
        Assert.Equal("new --no-relaunch --releases-root /tmp/feed root", started);
        Assert.Equal(newExe, File.ReadAllText(Path.Combine(live, "AppUpdater.exe")));
        Assert.Equal("2.0.0\n", File.ReadAllText(Path.Combine(live, "VERSION.txt")));
        Assert.False(File.Exists(script));   // the script removes itself
    }

    [Fact]
    public void Self_update_refuses_a_release_whose_hash_differs_and_restarts_the_old_exe_to_say_so()
    {
        var (live, stage, script) = SelfUpdateFolders("#!/bin/sh\necho tampered\n");
        var (code, started) = RunSelfUpdate(script, stage, live, new string('0', 64));
        Assert.Equal(1, code);
        Assert.Equal("old --selfupdate-failed --releases-root /tmp/feed root", started);
        Assert.Equal("1.0.0\n", File.ReadAllText(Path.Combine(live, "VERSION.txt")));
        Assert.Contains("SHA-256 mismatch", File.ReadAllText(Path.Combine(live, "AppUpdater-selfupdate.log")));
    }

    [Fact]
    public void Desktop_icon_is_routed_through_the_updater_and_unrouting_points_it_straight_at_the_app()
    {
        var desk = TestHome.NewFolder("job");
        var exe = Path.Combine(TestHome.NewFolder("job"), "Tool.exe");
        File.WriteAllText(exe, "tool");
        var path = ShortcutService.CreateDesktopShortcut(new AppEntry { Id = "tool", Name = "Tool" }, exe, out var error, desk);
        Assert.Null(error);
        Assert.Equal(Path.Combine(desk, "Tool.lnk"), path);
        using (var link = ShellLink.Open(path!, out _)!)
        {
            Assert.Equal(typeof(ShellLink).Assembly.Location, link.Get("TargetPath"));   // the updater's own exe
            Assert.Contains("--open", link.Get("Arguments"));
            Assert.Equal("Tool - installed by AppUpdater", link.Get("Description"));
        }

        Assert.Equal(1, ShortcutService.UnrouteAllIcons([desk]));
        using var unrouted = ShellLink.Open(path!, out _)!;
        Assert.Equal(exe, unrouted.Get("TargetPath"));
        Assert.Equal("", unrouted.Get("Arguments"));
    }

    [Fact]
    public void Open_pihole_picks_the_address_that_answers()
    {
        // The Pi-hole's second (tailnet) address from the settings answers; the first stays silent.
        var tailnet = Environment.GetEnvironmentVariable("APPUPDATER_PIHOLE_HOSTS")!.Split(',')[1];
        var listener = new TcpListener(IPAddress.Parse(tailnet), 80);
        listener.Start();
        try { Assert.Equal(tailnet, PiHoleLink.FindReachableHostAsync().Result); }
        finally { listener.Stop(); }
    }

    [Fact]
    public void Remote_desktop_firewall_is_set_up_elevated_only_for_the_published_build()
    {
        var rule = standIns.State("firewall-rule");
        File.Delete(rule);
        var exe = Path.Combine(TestHome.NewFolder("job"), "RemoteDesktopApp.exe");
        File.Copy(Path.Combine(standIns.Dir, "payloads", "RemoteDesktopApp.exe"), exe);
        StandIns.Run("chmod", "+x", exe);
        var entry = new AppEntry { Id = "remote-desktop-app", Name = "Remote Desktop" };

        RemoteDesktopFirewall.EnsureAfterInstall(entry, "0.3.1", exe, allowElevation: true, expectedSha256: new string('0', 64));
        Assert.False(File.Exists(rule));   // a build that is not the published one is never elevated

        RemoteDesktopFirewall.EnsureAfterInstall(entry, "0.3.1", exe, allowElevation: true, expectedSha256: StandIns.Sha256(exe));
        Assert.True(File.Exists(rule));
        Assert.Equal(0, StandIns.Run(exe, "--check-firewall").Code);
    }

    [Fact]
    public async Task GitHub_token_is_saved_the_mirror_feed_built_and_a_missing_release_downloaded_and_installed()
    {
        // A private repository on stubs/github_api.py: one app, its release assets under _release-assets.
        var repo = TestHome.NewFolder("gh");
        Directory.CreateDirectory(Path.Combine(repo, "tool"));
        var assets = Directory.CreateDirectory(Path.Combine(repo, "_release-assets", "tool-v1.2.0")).FullName;
        File.WriteAllText(Path.Combine(assets, "Tool.exe"), "tool 1.2.0");
        File.WriteAllText(Path.Combine(repo, "manifest.json"), """{"apps":[{"id":"tool","name":"Tool","releasesDir":"tool","liveExePath":"../installs/tool/Tool.exe"}]}""");
        File.WriteAllText(Path.Combine(repo, "tool", "releases.json"),
            $$"""{"releases":[{"version":"1.2.0","file":"1.2.0/Tool.exe","sha256":"{{StandIns.Sha256(Path.Combine(assets, "Tool.exe"))}}"}]}""");
        const string token = "ghp_0123456789abcdefghij0123456789";
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(standIns.Dir, "servers", "github_api.py")}\" --root \"{repo}\" --token {token} --port {port}") { UseShellExecute = false })!;
        var api = Environment.GetEnvironmentVariable("APPUPDATER_GITHUB_API");
        Environment.SetEnvironmentVariable("APPUPDATER_GITHUB_API", $"http://127.0.0.1:{port}");
        try
        {
            for (var i = 0; i < 50 && !NasNameService.TcpOpen("127.0.0.1", port); i++) Thread.Sleep(100);
            Assert.Equal("that does not look like a GitHub token", ReleaseSources.SaveToken("short"));
            Assert.Null(ReleaseSources.SaveToken(token));
            Assert.Equal(HealthState.Ok, (await ReleaseSources.ProbeGitHubAsync()).State);

            var feed = await ReleaseSources.BuildGitHubFeedAsync();
            Assert.NotNull(feed);
            var status = ManifestService.LoadAppStatuses(feed!, false).Single();
            var release = status.LatestRelease!;
            Assert.False(File.Exists(Path.Combine(status.ReleasesRootDir, release.File)));   // the mirror holds the lists only

            Assert.Null(await MainForm.EnsureReleaseFileAvailableAsync(status, release));
            Assert.Equal("tool 1.2.0", File.ReadAllText(Path.Combine(release.SourceRoot!, release.File)));
            status.LocalOverridePath = Path.Combine(TestHome.NewFolder("job"), "Tool.exe");
            UpdateService.InstallVersion(feed!, status, release, null, false);
            Assert.Equal("tool 1.2.0", File.ReadAllText(status.LocalOverridePath));

            // An asset that no longer matches its recorded SHA-256 is not kept.
            File.WriteAllText(Path.Combine(assets, "Tool.exe"), "tampered");
            var (dir, error) = await ReleaseSources.DownloadReleaseAsync("tool", release);
            Assert.Null(dir);
            Assert.Contains("does not match its recorded SHA-256", error);
        }
        finally
        {
            Assert.Null(ReleaseSources.RemoveToken());
            Environment.SetEnvironmentVariable("APPUPDATER_GITHUB_API", api);
            server.Kill();
        }
    }
}
