using System.Security.Cryptography;
using System.Text.Json;

namespace AppUpdater.Tests;

// Alone, after the parallel collections: MainForm.ReleasesRootOverride, which UpdateTests, StartupGuardTests
// and MainFormTests set, moves the state folder that consent and done marks live in.
[CollectionDefinition("admin key", DisableParallelization = true)]
public sealed class AdminKeyCollection { }

/// <summary>Remote support between an admin key and this PC, over a NAS folder the test makes.</summary>
[Collection("admin key")]
public class SupportTests
{
    static readonly string Host = Environment.MachineName;

    // The tests switch this user's consent: only ever in the tests' own data folder.
    public SupportTests() => Assert.StartsWith(TestHome.Dir, DataDir.Root ?? "");

    /// <summary>A NAS feed root with the layout the services expect: share\_releases.</summary>
    static string NewNas() => Directory.CreateDirectory(Path.Combine(TestHome.NewFolder("nas"), "share", "_releases")).FullName;

    static Task Run(string nas, string? releasesRoot, IReadOnlyList<AppStatus> statuses, Func<Task<string>>? sync = null) =>
        SupportRunner.RunPendingAsync(nas, releasesRoot, statuses, (_, _) => "", _ => { },
            sync ?? (() => Task.FromResult("nothing to do")));

    [Fact]
    public void Consent_turns_on_with_the_pinned_key_and_part_E_and_turns_off()
    {
        {
            Assert.False(SupportConsent.Accept(""));          // no key published: support cannot be turned on

            Assert.True(SupportConsent.Accept(" KEY-1 "));
            Assert.True(SupportConsent.IsEnabled());
            Assert.Equal("KEY-1", SupportConsent.Load()!.AdminPublicKey);
            Assert.True(BugConsent.IsAccepted());              // turning support on accepts Part E too
            Assert.False(SupportConsent.ShouldPrompt());

            Assert.True(SupportConsent.TurnOff());
            Assert.False(SupportConsent.IsEnabled());
            Assert.Equal("", SupportConsent.Load()!.AdminPublicKey);
            Assert.False(SupportConsent.ShouldPrompt());       // "off" is an answer: not asked again

            Assert.True(SupportConsent.Defer());
            Assert.False(SupportConsent.IsEnabled());
            Assert.False(SupportConsent.ShouldPrompt());       // "decide later" pauses the prompt...
            var path = Path.Combine(AppProfile.StateDir(DataDir.Root!), "support-consent.json");
            var old = SupportConsent.Load()!;
            old.DecidedUtc = DateTime.UtcNow - SupportConsent.DeferFor - TimeSpan.FromMinutes(1);
            File.WriteAllText(path, JsonSerializer.Serialize(old));
            Assert.True(SupportConsent.ShouldPrompt());        // ...for a while only
        }
    }

    [Fact]
    public async Task A_signed_verify_and_collect_logs_request_is_taken_run_and_answered()
    {
        var nas = NewNas();
        // The admin side: its key published on the NAS; the client pins it by turning support on.
        SupportService.EnsureAdminKeyPublished(nas);
        var published = SupportService.ReadPublishedAdminKey(nas);
        Assert.NotEqual("", published);

        // One installed app whose file matches its release's SHA-256.
        var releases = TestHome.NewFolder("releases");
        var live = Path.Combine(TestHome.NewFolder("apps"), "Tool.exe");
        File.WriteAllText(live, "tool 1.0");
        var status = new AppStatus
        {
            Entry = new AppEntry { Id = "tool", Name = "Tool" },
            LocalOverridePath = live,
            InstalledVersion = "1.0.0",
            Releases = [new ReleaseEntry { Version = "1.0.0", File = "1.0.0/Tool.exe", Sha256 = VerificationService.ComputeSha256(live) }],
        };

        {
            Assert.True(SupportConsent.Accept(published));
            var verify = SupportService.SendRequest(nas, Host, "verify", "");
            var logs = SupportService.SendRequest(nas, Host, "collect-logs", "");
            await Run(nas, releases, [status]);

            var v = SupportService.ReadResult(nas, Host, verify.Id)!;
            Assert.True(v.Ok, v.Detail);
            Assert.StartsWith("1 checked, 0 mismatch", v.Detail);
            var l = SupportService.ReadResult(nas, Host, logs.Id)!;
            Assert.True(l.Ok, l.Detail);
            Assert.StartsWith("health + logs sent to the NAS Logs folder", l.Detail);
            Assert.True(File.Exists(Path.Combine(AppLogCollector.AppDir(nas, "appupdater"), "health.json")));

            // Answered requests are not run again; a changed file is reported as a mismatch.
            Assert.Empty(SupportService.TakePendingRequests(nas));
            File.WriteAllText(live, "tampered");
            var again = SupportService.SendRequest(nas, Host, "verify", "");
            await Run(nas, releases, [status]);
            var bad = SupportService.ReadResult(nas, Host, again.Id)!;
            Assert.False(bad.Ok);
            Assert.StartsWith("1 checked, 1 mismatch", bad.Detail);

            // A release that records its companions: a file beside the exe that the list leaves
            // out was never checked, so it is not OK either.
            File.WriteAllText(live, "tool 1.0");
            string notes = Path.Combine(Path.GetDirectoryName(live)!, "notes.txt");
            File.WriteAllText(notes, "listed");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(live)!, "helper.cmd"), "side-loaded");
            status.Releases[0].Files = [new ReleaseFileHash { Name = "notes.txt", Sha256 = VerificationService.ComputeSha256(notes) }];
            var extra = SupportService.SendRequest(nas, Host, "verify", "");
            await Run(nas, releases, [status]);
            Assert.StartsWith("1 checked, 1 mismatch", SupportService.ReadResult(nas, Host, extra.Id)!.Detail);
            SupportConsent.TurnOff();
        }
    }

    [Fact]
    public void Requests_need_consent_and_the_pinned_key()
    {
        var nas = NewNas();
        SupportService.EnsureAdminKeyPublished(nas);
        {
            SupportConsent.TurnOff();
            SupportService.SendRequest(nas, Host, "verify", "");
            Assert.Empty(SupportService.TakePendingRequests(nas));        // support off: nothing runs

            // On, but pinned to another key: the admin's signature does not verify.
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Assert.True(SupportConsent.Accept(SupportSecurity.PublicKeyBase64(other)));
            Assert.Empty(SupportService.TakePendingRequests(nas));
            Assert.Contains(ServiceHealth.Snapshot(), e => e.Key == "support.request" && e.Detail!.Contains("bad signature"));

            Assert.True(SupportConsent.Accept(SupportService.ReadPublishedAdminKey(nas)));
            Assert.Single(SupportService.TakePendingRequests(nas));
            SupportConsent.TurnOff();
        }
    }

    [Fact]
    public void Request_ids_with_upper_case_hex_are_valid()
    {
        // SendRequest builds the suffix from NewNonce, which is upper-case hex.
        Assert.True(SupportService.ValidId("20261025120000-" + SupportSecurity.NewNonce().Substring(0, 8)));
        Assert.True(SupportService.ValidId("20261025120000-ABCDEF12"));
        Assert.False(SupportService.ValidId("20261025120000-ABCDEF1G"));
        Assert.False(SupportService.ValidId("20261025120000-..\\..\\x"));
    }

    [Fact]
    public async Task An_entitlement_sync_that_skips_a_hidden_app_is_not_a_failure()
    {
        var nas = NewNas();
        SupportService.EnsureAdminKeyPublished(nas);
        {
            Assert.True(SupportConsent.Accept(SupportService.ReadPublishedAdminKey(nas)));
            // The texts EntitlementSyncService gives: a skip, then a real install failure.
            var skip = SupportService.SendRequest(nas, Host, "sync-entitlements", "");
            await Run(nas, null, [], () => Task.FromResult("nothing to do; notes not installed: hidden on this PC"));
            var fail = SupportService.SendRequest(nas, Host, "sync-entitlements", "");
            await Run(nas, null, [], () => Task.FromResult("Notes: not installed - disk full"));
            SupportConsent.TurnOff();

            Assert.True(SupportService.ReadResult(nas, Host, skip.Id)!.Ok);
            Assert.False(SupportService.ReadResult(nas, Host, fail.Id)!.Ok);
        }
    }

    [Fact]
    public async Task A_screen_session_request_starts_the_installed_remote_desktop_host_and_the_admin_can_connect()
    {
        var nas = NewNas();
        SupportService.EnsureAdminKeyPublished(nas);
        // Remote Desktop installed from a feed: the stand-in app of stubs/install.sh, run bit and all.
        var payload = Path.Combine(Environment.GetEnvironmentVariable("APPUPDATER_STANDINS")!, "payloads", "RemoteDesktopApp.exe");
        var releases = TestHome.NewFolder("releases");
        var version = Directory.CreateDirectory(Path.Combine(releases, "remote-desktop-app", "0.3.10")).FullName;
        File.Copy(payload, Path.Combine(version, "RemoteDesktopApp.exe"));
        var live = Path.Combine(TestHome.NewFolder("apps"), "RemoteDesktopApp.exe");
        var status = new AppStatus
        {
            Entry = new AppEntry { Id = "remote-desktop-app", Name = "Remote Desktop" },
            ReleasesRootDir = Path.GetDirectoryName(version)!,
            LocalOverridePath = live,
            Releases = [new ReleaseEntry { Version = "0.3.10", File = "0.3.10/RemoteDesktopApp.exe", Sha256 = VerificationService.ComputeSha256(payload) }],
        };
        UpdateService.InstallVersion(releases, status, status.Releases[0], null, false);

        Assert.True(SupportConsent.Accept(SupportService.ReadPublishedAdminKey(nas)));
        string? pairing = null;
        try
        {
            var req = SupportService.SendRequest(nas, Host, "screen-session", "");
            await SupportRunner.RunPendingAsync(nas, releases, [status],
                (s, nonce) => SupportRunner.StartScreenSession(nas, s, releases, nonce), _ => { },
                () => Task.FromResult("nothing to do"));

            var result = SupportService.ReadResult(nas, Host, req.Id)!;
            Assert.True(result.Ok, result.Detail);
            pairing = result.PairingFile;
            Assert.Equal(SupportService.ScreenPairingPath(nas, Host, req.Nonce), pairing);
            Assert.True(File.Exists(pairing));
            // The admin's viewer reads the pairing file the host published.
            Assert.Equal(0, StandIns.Run(live, "--connect", pairing!).Code);
        }
        finally
        {
            SupportConsent.TurnOff();
            // The host ends once its pairing file is gone.
            if (pairing != null) File.Delete(pairing);
        }
    }
}
