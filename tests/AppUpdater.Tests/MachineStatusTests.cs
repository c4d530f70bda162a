/*
 * Checks that MachineStatusService.WriteSnapshotAsync puts this PC's status.json where
 * NasLayout.NewestStatusFile and the MachineManagerForm reader both find it. It covers the flat
 * layout and two per-PC pin folder layouts, and checks that nothing is written when the share is
 * unreachable. ReadBack opens the form over the shared root, selects this PC and pulls the private
 * _installed and _reportUtc fields by reflection, so each test writes first and reads second.
 * Every test works under its own _tmp folder, which Dispose removes. The last tests cover how the
 * form clears ticks when an entitlements list cannot be read, and how SafeHostname maps names.
 */
using System.Reflection;
using System.Text.Json;

namespace AppUpdater.Tests;

/// <summary>
/// This PC's status.json: written by MachineStatusService and read back by Machine Manager's own
/// reader (MachineManagerForm.LoadInstalled), on a NAS that is a local temp folder.
/// </summary>
public sealed class MachineStatusTests : IDisposable
{
    /// <summary>
    /// The random eight-hex-character suffix keeps repeated or parallel runs from sharing a folder.
    /// </summary>
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "machstatus-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// Paths are built from the sanitized name, which is how the writer names the PC's folder.
    /// NewestStatusFile is still given the raw Environment.MachineName, and the tests expect it to
    /// land on the same folder.
    /// </summary>
    private static readonly string Pc = MachineStatusService.SafeHostname(Environment.MachineName);

    public void Dispose()
    {
        // Cleanup errors are swallowed, so a file still held open cannot fail a test after its
        // asserts have passed.
        try { Directory.Delete(_tmp, true); } catch { }
    }

    /// <summary>
    /// There are three kinds of row: installed with a version, live exe missing, and no version.
    /// The snapshot is expected to keep the first and third rows and drop the missing one.
    /// </summary>
    private static List<AppStatus> Statuses() => new()
    {
        new AppStatus { Entry = new AppEntry { Id = "tool", Name = "Tool" }, InstalledVersion = "1.2.0" },
        new AppStatus { Entry = new AppEntry { Id = "gone", Name = "Gone" }, InstalledVersion = "3.0.0", LiveExeMissing = true },
        new AppStatus { Entry = new AppEntry { Id = "noversion", Name = "No version" } },
    };

    /// <summary>Opens Machine Manager on the NAS, selects this PC and returns what its reader found.</summary>
    private static (Dictionary<string, string?> Installed, DateTime? ReportUtc) ReadBack(string nasRoot, List<AppStatus> statuses)
    {
        using var form = new MachineManagerForm(nasRoot, statuses);
        // Fails early, before SelectForTest, if the form did not list this PC at all.
        Assert.Contains(Pc, form.MachineNamesForTest);
        form.SelectForTest(Pc);
        // The reader keeps its results only in private fields. Renaming _installed or _reportUtc
        // makes GetField return null, so these tests fail at run time with a null reference, not
        // at compile time.
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        var installed = (Dictionary<string, string?>)typeof(MachineManagerForm).GetField("_installed", flags)!.GetValue(form)!;
        var utc = (DateTime?)typeof(MachineManagerForm).GetField("_reportUtc", flags)!.GetValue(form);
        return (installed, utc);
    }

    [Fact]
    public async Task The_snapshot_lists_installed_apps_and_Machine_Manager_reads_it_back()
    {
        string nas = Path.Combine(_tmp, "nas", "share", "_releases");
        Directory.CreateDirectory(nas);
        var statuses = Statuses();

        // The local releases folder passed here is never created; the write still succeeds.
        Assert.True(await MachineStatusService.WriteSnapshotAsync(nas, Path.Combine(_tmp, "local-releases"), statuses));

        string file = Path.Combine(nas, "_machines", Pc, "status.json");
        // The writer's path and the lookup helper must agree, or Machine Manager would read a
        // missing or stale file.
        Assert.Equal(file, NasLayout.NewestStatusFile(nas, Environment.MachineName));
        // Apps keeps the Statuses order with the LiveExeMissing row removed, so the expected order
        // is tool, then noversion.
        using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
            Assert.Equal(new[] { "tool", "noversion" },
                doc.RootElement.GetProperty("Apps").EnumerateArray().Select(a => a.GetProperty("Id").GetString()).ToArray());

        var (installed, utc) = ReadBack(nas, statuses);
        Assert.Equal(2, installed.Count);
        Assert.Equal("1.2.0", installed["tool"]);
        // An app with no known version is still listed, with a null value rather than being left
        // out.
        Assert.Null(installed["noversion"]);
        Assert.False(installed.ContainsKey("gone"));
        Assert.NotNull(utc);
        // The report time must be UTC and recent; the five-minute window allows for a slow run.
        Assert.InRange(DateTime.UtcNow - utc!.Value, TimeSpan.Zero, TimeSpan.FromMinutes(5));
    }

    [Fact]
    public async Task On_the_v2_layout_the_snapshot_goes_to_the_PCs_own_feed_where_the_reader_looks()
    {
        string host = Path.Combine(_tmp, "server");
        string nas = Path.Combine(host, "share", "_releases");
        // The PC's own pin folder carries the v2 marker; the flat _machines folder is only the
        // entry Machine Manager lists (an admin's, holding nothing of ours).
        Directory.CreateDirectory(Path.Combine(host, Pc, "config"));
        File.WriteAllText(Path.Combine(host, Pc, "config", NasLayout.MarkerFile), "");
        // The flat _machines\Pc folder only lets the form list this PC; the status file must not
        // be written there.
        Directory.CreateDirectory(Path.Combine(nas, "_machines", Pc));

        Assert.True(await MachineStatusService.WriteSnapshotAsync(nas, "", Statuses()));

        // With the marker in host\Pc\config, the snapshot goes under host\Pc\_release, beside the
        // share rather than inside it.
        string own = Path.Combine(host, Pc, "_release", "_machines", Pc, "status.json");
        Assert.True(File.Exists(own));
        Assert.False(File.Exists(Path.Combine(nas, "_machines", Pc, "status.json")));
        Assert.Equal(own, NasLayout.NewestStatusFile(nas, Environment.MachineName));
        Assert.Equal("1.2.0", ReadBack(nas, Statuses()).Installed["tool"]);
    }

    [Fact]
    public async Task A_pin_folder_under_the_PCs_folder_holds_the_snapshot_where_the_reader_looks()
    {
        string host = Path.Combine(_tmp, "server");
        string nas = Path.Combine(host, "share", "_releases");
        // This is the same case as above, but the pin folder sits one level down, under
        // NasLayout.PcsShareName.
        string pin = Path.Combine(host, NasLayout.PcsShareName, Pc);
        Directory.CreateDirectory(Path.Combine(pin, "config"));
        File.WriteAllText(Path.Combine(pin, "config", NasLayout.MarkerFile), "");
        Directory.CreateDirectory(Path.Combine(nas, "_machines", Pc));

        Assert.True(await MachineStatusService.WriteSnapshotAsync(nas, "", Statuses()));

        string own = Path.Combine(pin, "_release", "_machines", Pc, "status.json");
        Assert.True(File.Exists(own));
        Assert.Equal(own, NasLayout.NewestStatusFile(nas, Environment.MachineName));
    }

    [Fact]
    public void Switching_to_a_machine_whose_app_list_cannot_be_read_keeps_none_of_the_last_machines_ticks()
    {
        string nas = Path.Combine(_tmp, "nas", "share", "_releases");
        foreach (var pc in new[] { "PC-A", "PC-B" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(nas, "_machines", pc)).FullName, "entitlements.txt"), "tool\n");
        using var form = new MachineManagerForm(nas, Statuses());
        form.SelectForTest("PC-A");
        Assert.Equal(new[] { "tool" }, form.CheckedIdsForTest());

        // Held open by another writer, PC-B's list cannot be read.
        using (new FileStream(Path.Combine(nas, "_machines", "PC-B", "entitlements.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            form.SelectForTest("PC-B");
        // With the file locked, the read fails during selection, and the form must show no apps
        // rather than keep PC-A's ticks.
        Assert.Equal(0, form.AppCountForTest);
    }

    [Fact]
    public async Task An_unreachable_NAS_gives_false_and_writes_nothing()
    {
        string nas = Path.Combine(_tmp, "absent", "_releases");
        // The share's parent does not exist, so the writer returns false and must not create the
        // folder chain.
        Assert.False(await MachineStatusService.WriteSnapshotAsync(nas, "", Statuses()));
        Assert.False(Directory.Exists(nas));
    }

    [Fact]
    public void Host_names_become_one_upper_case_path_segment()
    {
        // Lower case is raised, both slash kinds become underscores, and "../x" ends as "_X". A
        // name of only dots becomes UNKNOWN, and applying the mapping twice changes nothing.
        Assert.Equal("PC-KITCHEN", MachineStatusService.SafeHostname("pc-kitchen"));
        Assert.Equal("A_B_C", MachineStatusService.SafeHostname("a/b\\c"));
        Assert.Equal("_X", MachineStatusService.SafeHostname("../x"));
        Assert.Equal("UNKNOWN", MachineStatusService.SafeHostname(".."));
        Assert.Equal("PC-KITCHEN", MachineStatusService.SafeHostname(MachineStatusService.SafeHostname("Pc-Kitchen")));
    }
}
