/*
 * Drives the bug report window as a user would: pick the app, type a description, attach files
 * through AddFile, then await SendAsync and inspect what landed under the drop root of a temporary
 * NAS folder. Each test instance gets its own folder under TestHome.Dir. The constructor turns off
 * WinForms context auto-install before any form is built. The queued-report test points the NAS
 * environment variable at the test folder so the log collector can flush the outbox, and Dispose
 * clears that variable again for the rest of the collection.
 */
namespace AppUpdater.Tests;

/// <summary>The "Report a bug" window, through its own fields and send. Shares the collection that
/// owns the NAS setting, since the queued report is flushed by a log collection that reads it.</summary>
[Collection("FeedTests")]
public class BugDropFormTests : IDisposable
{
    /// <summary>
    /// A separate folder per test instance, named with a GUID without dashes.
    /// </summary>
    readonly string _dir = Path.Combine(TestHome.Dir, "bugform-" + Guid.NewGuid().ToString("N"));
    readonly string _nas;

    public BugDropFormTests()
    {
        // No WinForms context: the test thread runs no message loop for the send's continuation.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        // The NAS releases root handed to each form; the tests find sent reports through
        // BugDropService.DropRoot of this path.
        _nas = Path.Combine(_dir, "nas", "AppUpdaterReleases");
        Directory.CreateDirectory(_nas);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", null);

    /// <summary>
    /// Writes an 8x8 PNG filled with one colour and returns its path, so AddFile has a real picture
    /// to accept.
    /// </summary>
    string Picture(string name, Color colour)
    {
        string path = Path.Combine(_dir, name);
        using var bmp = new Bitmap(8, 8);
        using (var g = Graphics.FromImage(bmp)) g.Clear(colour);
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    [Fact]
    public async Task A_report_with_two_pictures_is_sent_and_more_is_added_to_it()
    {
        using var form = new BugDropForm(_nas, ["Notes App"]);
        form.App.SelectedItem = "Notes App";
        form.Description.Text = "The list stays empty after a refresh.";
        // AddFile returns null when it accepts a file, and a refusal message otherwise.
        Assert.Null(form.AddFile(Picture("a.png", Color.Red)));
        Assert.Null(form.AddFile(Picture("b.png", Color.Blue)));

        BugDropOutcome sent = await form.SendAsync();

        Assert.Equal(BugDropResult.Sent, sent.Result);
        string report = Path.Combine(BugDropService.DropRoot(_nas), sent.ReportId!);
        Assert.Equal(2, Directory.GetFiles(report, "image-*.png").Length);
        Assert.Contains("The list stays empty", File.ReadAllText(Path.Combine(report, "report.txt")));
        Assert.Empty(form.Files);                                       // a sent form is clear

        Assert.Contains(BugDropService.ListOwn(_nas), r => r.Id == sent.ReportId);
        // Passing a sent report's id opens the form in add-more mode: the send adds one more-*
        // folder inside that report instead of making a new report.
        using var more = new BugDropForm(_nas, [], sent.ReportId);
        more.Description.Text = "It happens on every start.";
        Assert.Null(more.AddFile(Picture("c.png", Color.Green)));
        Assert.Equal(BugDropResult.Sent, (await more.SendAsync()).Result);
        Assert.Single(Directory.GetDirectories(report, "more-*"));
    }

    [Fact]
    public async Task Programs_and_an_empty_description_are_refused_with_their_messages()
    {
        using var form = new BugDropForm(_nas, []);
        string program = Path.Combine(_dir, "screenshot.png");
        // Bytes the guard reads as a program, saved under a picture name, so the refusal has to
        // come from the content rather than the extension.
        File.WriteAllBytes(program, [(byte)'M', (byte)'Z', 0x90, 0, 3, 0, 0, 0]);

        Assert.Equal(Localization.T("BugRefusedProgram"), form.AddFile(program));
        Assert.Empty(form.Files);

        BugDropOutcome empty = await form.SendAsync();
        Assert.Equal(BugDropResult.Failed, empty.Result);
        Assert.Equal("BugNoText", empty.FailKey);
        // The empty description fails before any drop folder is created.
        Assert.False(Directory.Exists(BugDropService.DropRoot(_nas)));
    }

    [Fact]
    public async Task A_report_made_while_the_NAS_is_away_is_queued_and_sent_by_the_next_log_collection()
    {
        // A NAS root under a plain file cannot be written: the report waits in this PC's outbox.
        string blocked = Path.Combine(_dir, "not-a-folder");
        // An empty file sits where a folder is expected, so no path under it can be created.
        File.WriteAllText(blocked, "");
        using var form = new BugDropForm(Path.Combine(blocked, "AppUpdaterReleases"), []);
        form.Description.Text = "Sound stops after sleep.";
        BugDropOutcome queued = await form.SendAsync();
        Assert.Equal(BugDropResult.Queued, queued.Result);

        // The collector reads the NAS root from this variable, which Dispose clears afterwards.
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", _nas);
        await AppLogCollector.CollectAsync();

        Assert.True(File.Exists(Path.Combine(BugDropService.DropRoot(_nas), queued.ReportId!, "report.txt")));
        // Once flushed, the report is no longer listed as this PC's own.
        Assert.DoesNotContain(BugDropService.ListOwn(null), r => r.Id == queued.ReportId);
    }
}
