/*
 * Chooses between English and French text for the updater's windows, and can translate windows
 * that are already open. InitializeAsync sets IsFrench once at start-up from a NAS value or,
 * failing that, from this PC's saved choice. T and Pick read that flag on every call, so text
 * built later follows it. A live switch builds a one-off lookup from the old table to the new one,
 * saves the choice locally, flips IsFrench, rewrites the strings of every open form, then raises
 * LiveChanged so owners can rebuild text they composed in code. The restart path only saves the
 * choice and relaunches the process with the same arguments.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// Switches this PC's App Updater between English and French. The choice is a
/// file on the NAS (language.txt, read through the shared NasConfig helper);
/// with the NAS unreachable or no value there, it falls back to this PC's own
/// saved choice kept in the local state folder. This class never writes the
/// NAS file.
///
/// Translation works by swapping every Text/PlaceholderText/column header/list
/// cell/context-menu item in every open form against this class's own tables:
/// a dictionary from each key to its text in each language. A string missing
/// from the tables just stays as it is rather than breaking anything.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Starts false, so anything that calls T or Pick before InitializeAsync has finished gets
    /// English. Only InitializeAsync and SetLanguageLive assign it. SetLocalOverrideAndRestart
    /// leaves it alone, because the running process exits and the new one decides again. T and Pick
    /// read it on every call. Strings fetched before a live switch therefore keep the old language
    /// until their owner fetches them again, which is what LiveChanged is for.
    /// </summary>
    public static bool IsFrench { get; private set; }

    /// <summary>
    /// This PC's own language choice (language-override.txt in the local state folder).
    /// </summary>
    private static string OverridePath => System.IO.Path.Combine(
        AppProfile.StateDir(DataDir.BaseOr(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obbetec", "AppUpdater"))),
        "language-override.txt");

    /// <summary>
    /// Call once at start-up, before any window is built. The NAS value wins;
    /// without one, this PC's own saved choice applies, otherwise English.
    /// </summary>
    public static async Task InitializeAsync(string nasRoot, string hostname)
    {
        // Guards only the NAS step. A throw from the read, including one raised inside Task.Run
        // and rethrown by the await, is swallowed and treated the same as having no NAS value.
        // Start-up then drops through to the local choice instead of failing. The local read below
        // has its own guard and cannot throw out of this method.
        try
        {
            // The NAS read runs on a thread-pool thread, so a slow or unreachable share does not
            // block the calling thread; the await then resumes here. The null-conditional Trim
            // keeps a null result null and strips surrounding whitespace such as a trailing line
            // break. A file holding "fr" followed by a newline therefore still counts as French.
            var nas = (await Task.Run(() => NasConfig.Read(nasRoot, hostname, "language.txt")))?.Trim();
            // Any non-null NAS result settles the language and returns early, so this PC's saved
            // choice is not read at all. Only "fr" in any letter case gives French, and every
            // other text gives English. Example: a NAS value "Fr" sets IsFrench to true even when
            // this PC saved "en" earlier. A NAS value "en" gives English even when this PC saved
            // "fr".
            if (nas is not null) { IsFrench = string.Equals(nas, "fr", StringComparison.OrdinalIgnoreCase); return; }
        }
        catch { }

        // Reached only when the NAS read returned null or threw. TryReadLocalOverride never
        // throws; it yields null when the file is absent or cannot be read.
        var local = TryReadLocalOverride();
        // No saved file, an unreadable one, or any text other than "fr" (case ignored, already
        // trimmed) leaves English, which is also the property's starting value. Example: a local
        // file containing "en" or "de" gives false, and "FR" gives true.
        IsFrench = local is not null && string.Equals(local, "fr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>This PC's own saved choice, or null if there is none.</summary>
    public static string? TryReadLocalLanguageOverride() => TryReadLocalOverride();

    /// <summary>
    /// Shared by InitializeAsync and the public wrapper above it. Returns the trimmed file text, or
    /// null when the file does not exist or anything in the attempt throws. That includes working
    /// out OverridePath itself, since the property is evaluated inside the try. It does not check
    /// that the text is "fr" or "en"; callers compare it themselves.
    /// </summary>
    private static string? TryReadLocalOverride()
    {
        // Any exception, whether from resolving the state folder, the existence check or the read,
        // becomes null rather than propagating. Callers can therefore treat a broken local store
        // exactly like an absent one, and start-up still ends with a language.
        try
        {
            // OverridePath is an expression-bodied property, so the path is computed twice here,
            // once for the check and once for the read. If the file disappears between the two,
            // ReadAllText throws and the catch turns that into null, the same as a missing file.
            return File.Exists(OverridePath) ? File.ReadAllText(OverridePath).Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>Saves this PC's own choice only - never the NAS file.</summary>
    public static void SetLocalOverrideOnly(bool french)
    {
        // Errors are swallowed. If the folder cannot be created or the file cannot be written, the
        // choice is simply not saved and the caller is not told. SetLanguageLive still switches
        // the open windows in that case. Only the next start-up would fall back to the NAS value
        // or English.
        try
        {
            // Creates the state folder and any missing parent folders first, because WriteAllText
            // does not create directories. This does nothing when the folder already exists. The
            // null-forgiving operator is safe to rely on here because OverridePath is a file name
            // joined onto a folder, so it always has a parent.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(OverridePath)!);
            // Always stores exactly "fr" or "en" and overwrites any previous content. These are
            // the values InitializeAsync compares against, so a file written here always reads
            // back as one of the two languages.
            File.WriteAllText(OverridePath, french ? "fr" : "en");
        }
        catch { }
    }

    /// <summary>
    /// Saves this PC's own choice, then starts a fresh process with the same
    /// arguments and exits this one.
    /// </summary>
    public static void SetLocalOverrideAndRestart(bool french)
    {
        // The choice is saved before the relaunch so the new process can pick it up. If the save
        // fails silently, the new process starts with whatever was chosen before. If start-up goes
        // through InitializeAsync, a NAS value still wins over this saved choice, so on a PC with
        // a NAS setting the restart can come back in the same language.
        SetLocalOverrideOnly(french);
        // ProcessPath can be null. In that case no new process is started, but this one still
        // exits below, so the app closes without coming back.
        var exe = Environment.ProcessPath; if (exe is not null)
        {
            // Starts the same executable this process was launched from, with default start
            // settings, so the relaunched copy is the one currently running and not some other
            // installed copy.
            var psi = new ProcessStartInfo(exe);
            // GetCommandLineArgs puts the program name first, so Skip(1) keeps only the real
            // arguments. Each one is added to ArgumentList separately so the framework quotes it.
            // An argument containing spaces, such as a folder path, therefore reaches the new
            // process as a single argument instead of being split.
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) psi.ArgumentList.Add(arg);
            // The using disposes only this process's handle object for the child; it neither stops
            // nor waits for the new process. Process.Start may return null, and a using
            // declaration accepts a null value without throwing.
            using var p = Process.Start(psi);
        }
        // Tells the Windows Forms message loops to end and closes the open windows once pending
        // messages are handled. It returns to the caller rather than ending the process on the
        // spot. For a short time the old instance may still be shutting down while the new one
        // starts.
        Application.Exit();
    }

    /// <summary>
    /// Raised after a live switch has swapped every open form's own strings, so
    /// text built in code can be refreshed by its owner.
    /// </summary>
    public static event Action? LiveChanged;

    /// <summary>
    /// Switches this App Updater's already-open windows to French or English
    /// immediately, no restart, and saves the choice on this PC only.
    /// </summary>
    public static void SetLanguageLive(bool french)
    {
        // Does nothing when the requested language is already active, so a repeated click does not
        // rewrite the choice file, rebuild the lookup or raise LiveChanged. Without this guard
        // BuildSwap would get the same table twice. Every pair would then be skipped as identical,
        // and only the saved file and the event would change.
        if (french == IsFrench) return;
        // Must run before IsFrench changes, because the source table is chosen from the current
        // value. Example: going from English to French builds the lookup from En to Fr. If
        // IsFrench were flipped first, both arguments would be Fr and every pair would be skipped
        // as identical.
        var swap = BuildSwap(IsFrench ? Fr : En, french ? Fr : En);
        // Saved on this PC only, never on the NAS. On a PC whose NAS file has a value, the next
        // start-up returns to that value whatever was chosen live.
        SetLocalOverrideOnly(french);
        // Flipped before the forms are walked and before LiveChanged fires. Any T or Pick call
        // made from a TextChanged handler, or from a LiveChanged subscriber, therefore already
        // returns the new language.
        IsFrench = french;
        // Application.OpenForms holds every form currently open, dialogs included. Each form is
        // translated from its own title down through all of its children. Strings a form sets from
        // code after this point come from T or Pick and are already in the new language.
        foreach (Form f in Application.OpenForms) SwapTexts(f, swap);
        // Raised only after every form has been walked, synchronously on this thread, with
        // subscribers called in the order they subscribed. The swap only recognises text that
        // exactly equals a table entry or matches a placeholder pattern. Text assembled from
        // several pieces, or changed after it was set, is left for the subscribers to rebuild with
        // T or Pick.
        LiveChanged?.Invoke();
    }

    /// <summary>
    /// Builds, for one switch, a function that maps a from-language text to its to-language form,
    /// or to null when the text is not recognised. Entries without placeholders go into an exact
    /// lookup keyed by their text. Entries with {n} placeholders become anchored regular
    /// expressions that capture each placeholder's value and rebuild the destination with it. The
    /// function checks the exact lookup first, then the patterns. Everything is rebuilt on each
    /// call and used for a single walk over the forms.
    /// </summary>
    private static Func<string, Where, string?> BuildSwap(Dictionary<string, string> from, Dictionary<string, string> to)
    {
        // Maps each source text to every key that has that text, in table order. Several keys can
        // share one text. English "Status", for example, is NavStatus, ColStatus and
        // RemotePcsStatus, whose French texts are "État", "Statut" and "État". The list keeps them
        // all, and the lookup picks one by where the text appears.
        var exact = new Dictionary<string, List<(string key, string dest)>>();
        // Holds pattern and replacement pairs for texts with placeholders, in the order they were
        // added. The first pattern that matches wins, so an earlier entry takes precedence over a
        // later, more general one that would also match.
        var patterns = new List<(Regex regex, string repl)>();
        // Matches a composite-format placeholder: braces around digits, with an optional colon and
        // format string. Examples: "{0}" captures 0, "{12}" captures 12, and "{0:0}" in "{0:0} GB
        // free" captures 0 and drops the format. The value already shown on screen is then copied
        // across exactly as displayed.
        var placeholder = new Regex(@"\{(\d+)(?::[^}]*)?\}");
        // Walks the from-table only. The to-table is consulted by key, so a key that exists only
        // in the destination table plays no part in the switch.
        foreach (var (key, srcText) in from)
        {
            // Skips keys missing from the destination table, and pairs whose text is identical in
            // both languages. Example: ColVersion is "Version" in both, and MmAgoMin is "{0} min"
            // in both, so neither adds an entry. Such text is left untouched by a switch, and it
            // already reads correctly in either language.
            if (!to.TryGetValue(key, out var destText) || srcText == destText) continue;
            // Any text containing at least one placeholder goes down the pattern route only; it is
            // never added to the exact lookup below.
            if (placeholder.IsMatch(srcText))
            {
                // Escapes the source so its punctuation is literal, then restores the opening
                // braces that Regex.Escape escapes (it leaves closing braces alone). Each
                // placeholder then becomes a lazy named group g<n>, and the whole is anchored.
                // Example: "Update selected ({0})" escapes to "Update\ selected\ \(\{0}\)",
                // becomes "Update\ selected\ \({0}\)", then "^Update\ selected\ \((?<g0>.*?)\)$".
                // The anchors make the lazy group take everything between the fixed parts.
                var pattern = "^" + placeholder.Replace(Regex.Escape(srcText).Replace("\\{", "{"), m => "(?<g" + m.Groups[1].Value + ">.*?)") + "$";
                // Builds the substitution text from the destination string. Every $ is doubled
                // first, so a literal dollar sign in a translation is not read as a substitution.
                // Placeholders are turned into ${g<n>} references only after that, so the
                // references stay intact. Example: "Mettre à jour la sélection ({0})" becomes
                // "Mettre à jour la sélection (${g0})", so "Update selected (3)" turns into
                // "Mettre à jour la sélection (3)".
                var replacement = placeholder.Replace(destText.Replace("$", "$$"), m => "${g" + m.Groups[1].Value + "}");
                // Singleline lets the dot match line breaks. A placeholder value that spans
                // several lines, such as a multi-line error after "Delete failed:" and its
                // newline, is therefore still captured whole and carried into the translation.
                try { patterns.Add((new Regex(pattern, RegexOptions.Singleline), replacement)); }
                catch (ArgumentException) { } // a pattern that does not build is skipped rather than crashing
                // Keeps placeholder texts out of the exact lookup. A control still showing the raw
                // template, such as "Update selected ({0})", is still caught by its pattern; g0
                // captures the literal "{0}" and it is re-emitted in the destination template.
                continue;
            }
            // Creates the list the first time a text is seen. The chained assignment stores the
            // same new list in both the dictionary and the local, so the Add below always appends
            // to the list the dictionary holds.
            if (!exact.TryGetValue(srcText, out var list)) exact[srcText] = list = [];
            // Appended in the order the from-table is enumerated, so candidates[0] below is the
            // first key seen with this text. The fallback in the lookup relies on that.
            list.Add((key, destText));
        }

        // The closure captures exact and patterns, and neither changes after this point, so it can
        // be called any number of times during one walk. The where argument only matters when
        // several keys share a text. A null result tells the caller to leave the text as it is.
        return (text, where) =>
        {
            // An exact match wins over the patterns. The dictionary uses the default string
            // comparer, which is ordinal and case-sensitive. Example: "Not installed" finds
            // FilterNotInstalled, StatusNotFound and NotInstalled, while "not installed" finds
            // only the lower-case MmRowNotInstalled entry.
            if (exact.TryGetValue(text, out var candidates))
            {
                // Chooses among keys that share this text by their name prefix. Example, going to
                // French with the text "Not installed": a list cell takes StatusNotFound ("Non
                // installée"), while a button or label takes the first key not starting with
                // "Col", FilterNotInstalled ("Non installées").
                var pick = where switch
                {
                    // Column headers prefer keys starting with "Col". Going back to English,
                    // "État" in a header resolves to ColHealth ("Health"), while the same word on
                    // a button resolves to NavStatus ("Status").
                    Where.Column => candidates.FirstOrDefault(x => x.key.StartsWith("Col", StringComparison.Ordinal)),
                    Where.Cell => candidates.FirstOrDefault(x => x.key.StartsWith("Status", StringComparison.Ordinal)),
                    _ => candidates.FirstOrDefault(x => !x.key.StartsWith("Col", StringComparison.Ordinal)),
                };
                // FirstOrDefault on a tuple list returns the default tuple, whose key is null,
                // when no candidate fits the rule. The first candidate is then used instead of
                // giving up. Example: "Updates" in a list cell has candidates FilterUpdates and
                // NavUpdates. Neither starts with "Status", so FilterUpdates' text is used.
                return pick.key is not null ? pick.dest : candidates[0].dest;
            }
            // Patterns are tried in insertion order, and the first match decides. Each pattern is
            // anchored at both ends, so Replace rewrites the whole string exactly once. Example,
            // with the staging entry earlier in the list: "App Updater 2.4 (staging)" becomes
            // "Gestionnaire de mises à jour 2.4 (test)". Had the plain "App Updater {0}" pattern
            // been tried first, it would have captured "2.4 (staging)" and kept the English
            // suffix.
            foreach (var (regex, repl) in patterns)
                if (regex.IsMatch(text)) return regex.Replace(text, repl);
            // Neither an exact text nor a pattern fits. User data, app names, version numbers and
            // any string not taken from the tables all come back null and stay unchanged.
            return null;
        };
    }

    /// <summary>
    /// Goes depth-first over a control and everything it contains. It is called with each open
    /// form, and a form's own Text is its title bar, so window titles are translated too. Each kind
    /// of text is passed with the Where value that steers the choice between keys sharing a text.
    /// </summary>
    private static void SwapTexts(Control c, Func<string, Where, string?> swap)
    {
        // Skips text boxes and other TextBoxBase controls, because their Text holds typed or
        // loaded content, not a label. A typed word that happens to equal a table entry is
        // therefore not rewritten. Empty text is skipped without a lookup.
        if (c is not TextBoxBase && c.Text.Length > 0)
        {
            // Labels, buttons, check boxes, group boxes and the form itself go through as
            // Where.Control. That rule avoids keys starting with "Col" and otherwise takes the
            // first key with the text.
            var n = swap(c.Text, Where.Control);
            // Text is assigned only when a translation was found, so an unrecognised control is
            // left alone and raises no TextChanged event.
            if (n is not null) c.Text = n;
        }

        // TextBox is a TextBoxBase, so its Text was skipped above. Its placeholder is a prompt,
        // not user input, so it is translated. The property pattern requires a non-empty value.
        // Example: "Search apps" becomes "Rechercher une application".
        if (c is TextBox tb && tb.PlaceholderText is { Length: > 0 })
        {
            // Placeholder text is looked up with the same rule as ordinary control text.
            var n = swap(tb.PlaceholderText, Where.Control);
            // The placeholder is replaced only when a translation exists; otherwise it stays as it
            // was.
            if (n is not null) tb.PlaceholderText = n;
        }

        // A ListView's headers and rows are not child controls, so they are handled here rather
        // than by the recursion at the end.
        if (c is ListView lv)
        {
            // Each header goes through as Where.Column so that keys beginning with "Col" win.
            // Example: English "Status" in a header becomes "Statut" (ColStatus), not "État".
            foreach (ColumnHeader col in lv.Columns)
            {
                // The ?? "" turns a null header text into an empty string, because passing a null
                // key to the dictionary lookup would throw.
                var n = swap(col.Text ?? "", Where.Column);
                // The header text is replaced only when a translation was found; other header text
                // is left as it is.
                if (n is not null) col.Text = n;
            }
            // An item's SubItems collection starts with the item itself. Looping over SubItems
            // therefore also covers the first column's text, so no separate pass over item.Text is
            // needed.
            foreach (ListViewItem item in lv.Items)
                foreach (ListViewItem.ListViewSubItem si in item.SubItems)
                {
                    // Cells go through as Where.Cell, so keys starting with "Status" win. A cell
                    // showing "Up to date" or "Not installed" maps through StatusUpToDate or
                    // StatusNotFound. Every cell of every item is looked up, including app names
                    // and versions, which simply find nothing.
                    var n = swap(si.Text ?? "", Where.Cell);
                    // A cell is changed only on a match, so data columns such as paths and version
                    // numbers keep their values.
                    if (n is not null) si.Text = n;
                }
        }

        // Only the shortcut menu attached to a control is reached here. It is walked by SwapMenu,
        // including every submenu under it.
        if (c.ContextMenuStrip is { } cm) SwapMenu(cm.Items, swap);

        // Recurses into each child after the parent's own texts, so panels, tab pages and group
        // boxes at any depth are covered. The recursion is as deep as the form's controls are
        // nested.
        foreach (Control child in c.Controls) SwapTexts(child, swap);
    }

    /// <summary>
    /// Walks a tool-strip item collection and every nested submenu depth-first. Each item's text is
    /// translated as Where.Control.
    /// </summary>
    private static void SwapMenu(ToolStripItemCollection items, Func<string, Where, string?> swap)
    {
        // Covers every kind of item in the collection: menu items, labels, buttons and separators
        // alike.
        foreach (ToolStripItem item in items)
        {
            // A null item text becomes an empty string before the lookup, because a null
            // dictionary key would throw.
            var n = swap(item.Text ?? "", Where.Control);
            // Only a recognised text is replaced; item texts built in code are left for their
            // owner to refresh on LiveChanged.
            if (n is not null) item.Text = n;
            // Only drop-down items have children, so this check is what carries the walk into
            // submenus at any depth.
            if (item is ToolStripDropDownItem dd) SwapMenu(dd.DropDownItems, swap);
        }
    }

    // English and French texts by key. A key missing from a table shows as the key itself.
    private static readonly Dictionary<string, string> En = new()
    {
        ["CheckForUpdates"] = "Check for updates",
        ["UninstallAppUpdater"] = "Uninstall",
        ["ConfirmUninstallTitle"] = "Uninstall App Updater",
        ["ConfirmUninstallBody"] = "Remove App Updater from this PC?\n\nYour other Obbetec apps stay installed and keep working - only App Updater itself is removed. You will no longer get updates for them on this machine.",
        ["ConfirmUninstallFinal"] = "Last check.\n\nThis deletes:\n{0}\n\nplus its desktop shortcut and its own settings. Continue?",
        ["UpdateAll"] = "Update all",
        ["SearchApps"] = "Search apps",
        ["FilterAll"] = "All",
        ["FilterUpdates"] = "Updates",
        ["FilterNotInstalled"] = "Not installed",
        ["FilterProblems"] = "Problems",
        ["NoAppsMatch"] = "No apps match your search.",
        ["NavUpdates"] = "Updates",
        ["UpdateSelected"] = "Update selected",
        ["UpdateSelectedCount"] = "Update selected ({0})",
        ["SelectAllUpdates"] = "Tick updates",
        ["ClearChecks"] = "Clear ticks",
        ["SkipThisVersion"] = "Skip this version",
        ["StopSkipping"] = "Stop skipping",
        ["SkippedVersion"] = "Skipped {0}",
        ["TrayOpen"] = "Open App Updater",
        ["TrayExit"] = "Exit",
        ["TrayUpdates"] = "App Updater: {0} update(s) available",
        ["TrayUpToDate"] = "App Updater: everything is up to date",
        ["CantExitBusy"] = "App Updater is busy. Wait for the current job to finish before exiting.",
        ["NavStatus"] = "Status",
        ["NavServices"] = "Services",
        ["NavReleaseNotes"] = "Release notes",
        ["NReleases"] = "{0} releases",
        ["NotesAutoShow"] = "Show this page automatically after updates",
        ["NRelease1"] = "{0} release",
        ["WhyPrefix"] = "Why: ",
        ["ServicesTitle"] = "App Updater - services",
        ["UpdateAllCount"] = "Update ready ({0})",
        ["ScanForDuplicates"] = "Scan for duplicates…",
        ["ScanForNewApps"] = "Scan for new apps…",
        ["VerifyInstalls"] = "Verify installs",
        ["SyncNow"] = "Sync now",
        ["AppExplorer"] = "App Explorer",
        ["SelectedApp"] = "Selected app",
        ["VersionToInstall"] = "Version to install",
        ["Update"] = "Update",
        ["Install"] = "Install",
        ["UpdateTo"] = "Update ready - {0}",
        ["RollBackTo"] = "Roll Back to {0}",
        ["Reinstall"] = "Reinstall {0}",
        ["NoNotes"] = "(no notes)",
        ["LaunchApp"] = "Launch app",
        ["OpenAppFolder"] = "Open app folder",
        ["OpenReleaseFolder"] = "Open release folder",
        ["FullReinstallFixBugs"] = "Full reinstall (fix bugs)",
        ["DeleteApp"] = "Delete app",
        ["AppUpdaterTitle"] = "App Updater",
        ["Subtitle"] = "Every Obbetec app on this PC, checked against the NAS.",
        ["Checking"] = "Checking...",
        ["SyncingWithNas"] = "Syncing with NAS...",
        ["SyncComplete"] = "Sync complete.",
        ["SyncNowResult"] = "Sync now - result",
        ["Verifying"] = "Verifying installs...",
        ["ScanningUntracked"] = "Scanning for untracked apps...",
        ["CheckingPublished"] = "Checking what's already published...",
        ["SyncingToNas"] = "Syncing to NAS...",
        ["LastChecked"] = "Last checked {0}",
        ["NasConnected"] = "NAS: connected",
        ["NasUnreachable"] = "NAS: unreachable (checking local only)",
        ["Tracking"] = "Tracking: {0}",
        ["TrackingViaNas"] = "Tracking (via NAS - no local _releases found): {0}",
        ["TrackingViaGitHub"] = "Tracking via GitHub - the NAS is not reachable right now",
        ["SkipNoLocation"] = "no install folder chosen",
        ["SkipStillRunning"] = "the app is still open",
        ["NotVerifiedShort"] = "not verified",
        ["FailedNoDetail"] = "see the log",
        ["SelfUpdateNotDone"] = "App Updater was not updated",
        ["SelfUpdateNothingToDo"] = "App Updater is already up to date.",
        ["SelfUpdateAtPin"] = "App Updater is already on version {0}, the version this PC is set to.",
        ["DelTitle"] = "Delete {0} from this PC",
        ["DelWillRecycle"] = "These go to the Recycle Bin (you can restore them until you empty it):",
        ["DelExeOnlySource"] = "(only the program file: this folder holds source code)",
        ["DelExeOnlyShared"] = "(only the program file: other apps share this folder)",
        ["DelOthers"] = "Also remove {0} other copy/copies found on this PC: {1}",
        ["DelSettings"] = "Also remove its settings: {0}",
        ["DelButton"] = "Delete",
        ["DelCancel"] = "Cancel",
        ["DelProblems"] = "Some items could not be removed:\n{0}",
        ["DelCancelled"] = "Delete cancelled - nothing more was removed.",
        ["MissingReleaseFiles"] = "Release file missing: {0} - restore it from the NAS or GitHub",
        ["ReleaseFilesOk"] = "every latest release file is present",
        ["DelPartial"] = "The delete stopped part-way. The program itself is gone, so the app now shows as Not installed; anything left is still in:\n{0}",
        ["ColApp"] = "App",
        ["ColInstalled"] = "Installed",
        ["ColLatest"] = "Latest",
        ["ColStatus"] = "Status",
        ["ColSizeBefore"] = "Size Before",
        ["ColSizeAfter"] = "Size After",
        ["ColHealth"] = "Health",
        ["FailedReadManifest"] = "Failed to read manifest/releases:\n{0}",
        ["MirrorCannotPush"] = "This machine reads from a mirror (NAS) and cannot push. Run \"Sync now\" on the machine that owns the local _releases folder.",
        ["StagingSyncDisabled"] = "This is a staging instance (--releases-root). Sync now is disabled - a build under test must never push to the real production NAS.",
        ["SelfUpdateFailedPrefix"] = "Couldn't get the release file for App Updater v{0} - {1}",
        ["SelfUpdateFailedTitle"] = "App Updater - Self-Update Failed",
        ["NowOnVersion"] = "\"{0}\" is now on version {1}.",
        ["FullyReinstalledAt"] = "\"{0}\" was fully reinstalled at version {1}.",
        ["WasDeleted"] = "\"{0}\" was deleted from this PC.",
        ["InUseCouldNotRemove"] = "The file is in use and couldn't be removed. Close whatever has it open and try again.",
        ["DeleteFailedAfterClose"] = "Delete still failed after closing the app:\n{0}",
        ["DeleteFailed"] = "Delete failed:\n{0}",
        ["InstallAppsResults"] = "Install Apps - Results",
        ["ProblemsFound"] = "Verify Installs - {0} problem(s) found",
        ["AllClear"] = "Verify Installs - all clear",
        ["RestoredIcons"] = "\nRestored {0} missing desktop icon(s): {1}",
        ["MmTitle"] = "Machine Manager - Entitlements & Version Pins",
        ["MmHeading"] = "Machine Manager",
        ["MmSubtitle"] = "Which apps a machine can see, and which version it's pinned to",
        ["MmMachine"] = "Machine:",
        ["MmThisPc"] = "(this PC)",
        ["MmLinux"] = "(Linux)",
        ["MmHint"] = "Ticked = entitled on this machine (unticked = hidden, and removed from it)",
        ["MmSelectAll"] = "Select all",
        ["MmSelectNone"] = "Select none",
        ["MmSelectApp"] = "Select an app to manage its version pin",
        ["MmPinTo"] = "Pin to version:",
        ["MmPinBtn"] = "Pin to selected version",
        ["MmClearPinBtn"] = "Clear pin (use newest)",
        ["MmInstallBtn"] = "Install ticked to machine",
        ["MmSaveBtn"] = "Save entitlements",
        ["MmUnrestricted"] = "{0}: unrestricted (no entitlements.txt) - every app visible",
        ["MmEntitled"] = "{0}: {1} app(s) entitled, {2} installed",
        ["MmReportAgo"] = "  -  report from {0} ago",
        ["MmNoReport"] = "  -  no report from this PC yet",
        ["MmReadFail"] = "{0}: could not read entitlements.txt ({1}) - nothing changed",
        ["MmRowNotInstalled"] = "not installed",
        ["MmRowInstalledUpdate"] = "installed v{0}, update available",
        ["MmRowInstalled"] = "installed v{0}",
        ["MmAgoMin"] = "{0} min",
        ["MmAgoHours"] = "{0} h",
        ["MmAgoDays"] = "{0} days",
        ["MmPinned"] = "Currently pinned to: {0}",
        ["MmNotPinned"] = "Not pinned - follows newest",
        ["MmPinUnknown"] = "Pin unknown (could not read it)",
        ["MmPinReadFail"] = "Could not read the pin file: {0}",
        ["MmPinnedStatus"] = "Pinned {0} to {1} on {2}.",
        ["MmPinWriteFail"] = "Could not write pin file: {0}",
        ["MmClearedStatus"] = "Cleared pin for {0} on {1}.",
        ["MmPinRemoveFail"] = "Could not remove pin file: {0}",
        ["MmLinuxSaved"] = "Saved - {0}'s Linux App Updater applies the list itself (this window cannot install on a Linux PC).",
        ["MmWhatEvery"] = "every ticked app it does not have yet",
        ["MmWhatNothing"] = "nothing new (every ticked app is already installed) - the list is still saved",
        ["MmInstallConfirm"] = "Install on {0}:\n\n{1}\n\nContinue?",
        ["MmSavedNextStart"] = "Saved - installs at App Updater's next start here.",
        ["MmInstallingOn"] = "Installing on {0}...",
        ["MmSentTo"] = "Sent to {0}: installs within a minute if remote support is on there, otherwise at its next App Updater start.",
        ["MmSavedInstantFail"] = "Saved - {0} installs at its next App Updater start (instant request not sent: {1}).",
        ["MmTickOne"] = "Tick at least one app for {0}. An empty list would be read as \"every app\", not \"none\".",
        ["MmRemoveConfirm"] = "This will remove {0} from {1} - program, desktop icon and settings, to its Recycle Bin - the next time App Updater starts there (MAINPC never removes anything).\n\nContinue?",
        ["MmSavedStatus"] = "Saved: {0} gets {1} app(s) - ticked apps are installed and unticked ones removed at its next start.",
        ["MmSaveFail"] = "Could not save entitlements: {0}",
        ["AeManifestFail"] = "Could not load the manifest from the NAS: {0}",
        ["ColHost"] = "Host",
        ["BrReadFail"] = "(could not read file: {0})",
        ["SyncOk"] = "Synced to NAS.",
        ["SyncOkSkipped"] = "Synced to NAS ({0} file(s) skipped, e.g. locked by another process).",
        ["SyncIncomplete"] = "Sync to NAS incomplete: {0}",
        ["SyncRefused"] = "Not synced: {0}",
        ["SyncUnreachable"] = "NAS unreachable - not synced (release is saved locally; sync will need to happen later).",
        ["SyncFailed"] = "Sync to NAS failed: {0}",
        ["LaunchFailed"] = "Could not start {0}: {1}",
        ["NoReleasesRoot"] = "Could not find _releases/manifest.json near this exe, and the NAS mirror is not reachable.",
        ["RestoredIconsStatus"] = "Restored {0} icon(s): {1}",
        ["NasSyncStatus"] = "NAS sync: {0}",
        ["ReleaseFileNotFoundHere"] = "release file not found in local releases or on the NAS mirror ({0}).",
        ["ScanFailed"] = "Scan failed:\n{0}",
        ["NoUntrackedFound"] = "No untracked app folders found - every project folder with a built exe is already registered.",
        ["RegisterResults"] = "Register New Apps - Results",
        ["InstallNotVerifiedTitle"] = "App Updater - install warning",
        ["UpdShortcutFailed"] = "\"{0}\" was installed, but App Updater could not create its icon on the desktop or in the Start menu. Windows Security (Controlled Folder Access) can block this. The app still works: open it from its install folder, or allow App Updater in Windows Security and update again.",
        ["InstallFailed"] = "Install failed:\n{0}",
        ["NoLiveExeYet"] = "No live exe found for this app yet - install a version first.",
        ["FolderNotFound"] = "Folder not found:\n{0}",
        ["AppExplorerTitle"] = "App Explorer - Obbetec Portfolio",
        ["AppExplorerHeading"] = "App Explorer",
        ["AppExplorerSubtitle"] = "Every Obbetec app on this PC - versions, status, and quick actions.",
        ["Refresh"] = "Refresh",
        ["OpenFolder"] = "Open folder",
        ["ColName"] = "Name",
        ["ColVersion"] = "Version",
        ["ColVariant"] = "Variant",
        ["ColRunning"] = "Running",
        ["ColLastModified"] = "Last Modified",
        ["ColPath"] = "Path",
        ["CleanupTitle"] = "Clean Up Duplicate Installs",
        ["CleanupHeading"] = "More than one copy of these apps was found on this computer. Check the copies you want gone and click Delete Checked - they're sent to the Recycle Bin (recoverable), not permanently deleted. The recommended copy to keep starts unchecked.",
        ["DeleteChecked"] = "Delete Checked",
        ["Close"] = "Close",
        ["NothingChecked"] = "Nothing is checked - check the copies you want removed first.",
        ["DuplicateCleanupResults"] = "Duplicate Cleanup - Results",
        ["KeepInUse"] = "  [KEEP - in use]",
        ["RunningCantDelete"] = "  [RUNNING - can't delete]",
        ["Keep"] = "  [KEEP]",
        ["CantDeleteRunningCopyBody"] = "That copy is the one App Updater is running from right now, so Windows won't let it be deleted.\n\nTo remove this copy, start App Updater from the other location first, then run the duplicate cleanup again.",
        ["CantDeleteRunningCopyTitle"] = "Can't delete the running copy",
        ["ConfirmSendToRecycleBin"] = "Send {0} file(s) to the Recycle Bin?\n\n{1}",
        ["Deleted"] = "Deleted: {0}",
        ["FailedToDelete"] = "FAILED to delete {0}: {1}",
        ["Cancel"] = "Cancel",
        ["SelectAll"] = "Select All",
        ["SelectNone"] = "Select None",
        ["ChooseMyApps"] = "Choose my apps…",
        ["ChooseMyAppsCount"] = "Choose my apps… ({0} new)",
        ["ChooseMyAppsTitle"] = "Choose my apps",
        ["ChooseMyAppsHeading"] = "Tick the apps you want on this computer. Unticked apps are hidden from the main list; untick an installed app to remove it from this PC.",
        ["SaveChoice"] = "Save",
        ["InstallTicked"] = "Install ticked",
        ["TagInstalled"] = "  - installed",
        ["TagNew"] = "  - new",
        ["NewAppTitle"] = "New app available",
        ["NewAppBadge"] = "NEW",
        ["NewAppVersion"] = "Version {0}",
        ["NewAppNoBlurb"] = "A new app was added to the feed.",
        ["NewAppHint"] = "Open Choose my apps, tick it and press Install. Nothing is installed until you do.",
        ["NewAppChoose"] = "Choose my apps...",
        ["NewAppLater"] = "Not now",
        ["GroupSetUpHere"] = "Set up for this PC",
        ["GroupOtherApps"] = "Other apps available",
        ["SectionThisPc"] = "This PC",
        ["SectionOthers"] = "Other apps",
        ["SectionAll"] = "All",
        ["SectionNone"] = "None",
        ["RegisterAppsTitle"] = "Register New Apps",
        ["RegisterAppsHeading"] = "These project folders have a built exe but aren't tracked by App Updater yet. Check the ones to register - each gets added to manifest.json as version 1.0.0 and synced to the NAS so other computers can see and install it.",
        ["RegisterSelected"] = "Register Selected",
        ["UpdatesAvailableBody"] = "{0} app(s) have updates available ({1}):\n\n{2}\n\nUse \"Update All\" or select an app and click Update to install.",
        ["SourceNasMirror"] = "some may be from the NAS release mirror",
        ["SourceLocalHistory"] = "from local release history",
        ["UpdatesAvailableTitle"] = "Updates Available",
        ["VerbRollBack"] = "roll back",
        ["VerbInstall"] = "install",
        ["CouldntGetReleaseFileV"] = "Couldn't get the release file for v{0} - {1}",
        ["ConfirmUpdateBody"] = "{0} \"{1}\" to version {2}?\n\nThe current install folder will be moved to backup\\ automatically, then version {2} installed fresh - not just the exe overwritten in place. This guarantees no leftover file from an older version can cause a version-mismatch bug.",
        ["ConfirmTitle"] = "Confirm",
        ["ChooseInstallFolder"] = "Choose where to install App Updater. It cannot be installed on the Windows drive.",
        ["InstallRefusedSystemDrive"] = "App Updater is not installed on the Windows drive. Please choose a folder on another disk.",
        ["InstallOnlySystemDriveWarning"] = "This PC has no disk other than the Windows drive.\n\nApp Updater is normally never installed on the Windows drive. Installing it there anyway is not recommended, but it is the only option on this PC.\n\nInstall it on the Windows drive?",
        ["UninstallRefusedSandbox"] = "This is a sandbox build. Uninstalling is disabled here so a test can never remove the real App Updater.",
        ["UninstallRefusedUnknownDir"] = "Could not work out where App Updater is installed, so nothing was removed.",
        ["UninstallRefusedFeedFolder"] = "Refusing to uninstall: this copy is running from a release folder ({0}), not from an install. Deleting it would remove the release feed itself.",
        ["UninstallRefusedInsideFeed"] = "Refusing to uninstall: this copy is running from inside the release feed ({0}). Deleting it would remove a published version.\n\nUse \"Install on this PC\" in the main window to set up a proper local copy first.",
        ["UninstallRefusedDriveRoot"] = "Refusing to uninstall: App Updater appears to be running from a drive root ({0}).",
        ["UninstallRefusedLink"] = "Refusing to uninstall: the install folder contains a link (junction or symbolic link) at {0}. Deleting would follow it. Remove the link first.",
        ["UninstallRefusedUserFolder"] = "Refusing to uninstall: App Updater is sitting in a personal folder ({0}), and removing it would delete everything else in there. Move it into its own folder first.",
        ["InstallLocallyButton"] = "Install on this PC",
        ["RunningFromFeedBanner"] = "App Updater is running straight from the release feed ({0}), not from an install on this PC. Updates and uninstall cannot work properly from there.",
        ["InstallLocallyDone"] = "App Updater has been installed to {0} and will now restart from there.",
        ["InstallLocallyFailed"] = "Could not install App Updater locally: {0}",
        ["CantFullReinstallSelf"] = "Can't full-reinstall the copy of App Updater you're running right now. Close it and run a different copy (or use Update instead) to do this.",
        ["ConfirmFullReinstallBody"] = "Full reinstall \"{0}\" to version {1}?\n\nThis removes EVERYTHING currently in the app's install folder - not just the exe, but any settings, cache, or other files it left behind - then installs that version fresh. The removed folder is moved into backup\\ first, not deleted, in case anything in it was actually needed.",
        ["ConfirmFullReinstallTitle"] = "Confirm Full Reinstall",
        ["CantDeleteSelf"] = "Can't delete the copy of App Updater you're running right now. Close it and run a different copy to do this.",
        ["AppIsRunningDeleteConfirm"] = "\"{0}\" appears to be running. Close it now and retry the delete?",
        ["AppIsRunningInstallConfirm"] = "\"{0}\" appears to be running. Close it now and retry the install?",
        ["AppIsRunningTitle"] = "App is running",
        ["ScanDuplicatesPrompt"] = "Quick scan checks common install locations (fast, a few seconds).\n\nFull scan checks every folder on every fixed drive (much slower - can take several minutes - but nothing gets missed just because it's somewhere unexpected).\n\nYes = Full scan, No = Quick scan, Cancel = don't scan.",
        ["ScanDuplicatesTitle"] = "Scan for Duplicates",
        ["FullDiskScanStarting"] = "Full disk scan starting...",
        ["ScanningDuplicateInstalls"] = "Scanning for duplicate installs...",
        ["NoDuplicatesFullScan"] = "No duplicates found anywhere on the fixed drives scanned.",
        ["NoDuplicatesQuickScan"] = "No duplicates found in the common install locations checked (this isn't a full disk scan - use the Full scan option, or see the README for exactly what's covered).",
        ["ChooseBaseFolderDesc"] = "Choose a base folder - each selected app gets its own subfolder inside it",
        ["FirstReleaseNote"] = "First release, registered automatically by Scan for New Apps.",
        ["RegisteredAs"] = "{0}: registered as \"{1}\" (v1.0.0)",
        ["RegisterFailed"] = "{0}: FAILED - {1}",
        ["RegisterSkippedExists"] = "{0}: skipped - a releases.json already exists for \"{1}\" and was left untouched.",
        ["CouldntGetReleaseFileNamed"] = "Couldn't get the release file for \"{0}\" v{1} - {2}",
        ["InUseCouldntReplaceAfterRetry"] = "The file is in use and couldn't be replaced after retrying. Close whatever has it open and try again.\n\nDetails: {0}",
        ["InstallStillFailedAfterClose"] = "Install still failed after closing the app:\n{0}",
        ["ChooseInstallLocationDesc"] = "Choose where to install \"{0}\" on this computer",
        ["SkippedNoRelease"] = "{0}: skipped (no release available to install)",
        ["InstalledVersionResult"] = "{0}: installed {1}",
        ["FailedSeePreviousError"] = "{0}: FAILED - see previous error",
        ["Installed"] = "Installed",
        ["NotInstalled"] = "Not installed",
        ["Yes"] = "Yes",
        ["AppExplorerSummary"] = "  {0} apps  |  {1} installed  |  {2} not installed",
        ["BugReports"] = "Bug reports",
        ["BugReportsTitle"] = "Bug Reports",
        ["BugReportsHeading"] = "Bug Reports",
        ["BugReportsSubtitle"] = "Crash reports from every machine, newest first",
        ["BugReportsNone"] = "  No bug reports on the NAS - nothing has crashed and reported yet",
        ["BugReportsCount"] = "  {0} report(s)",
        ["StatusNotFound"] = "Not installed",
        ["StatusNoReleases"] = "No releases",
        ["StatusUpdateAvailable"] = "Update available",
        ["StatusUpToDate"] = "Up to date",
        ["PinnedSuffix"] = "pinned to {0}",
        ["PinMissingStatus"] = "Held: pin {0} is not in the feed",
        ["SelfUpToDate"] = "App Updater {0} — up to date",
        ["SelfUpdateAvailable"] = "Update App Updater to {0}",
        // Before SelfUpdateUnknown: a live switch tries the patterns in table order, and the shorter
        // one would take the staging label into its {0}.
        ["SelfUpdateStaging"] = "App Updater {0} (staging)",
        ["SelfUpdateUnknown"] = "App Updater {0}",
        ["AppearanceLight"] = "Light",
        ["AppearanceDark"] = "Dark",
        ["PadCaption"] = "Controller",
        ["PadAuto"] = "Auto",
        ["PadOn"] = "On",
        ["PadOff"] = "Off",
        ["UpdateProgressTitle"] = "Updating apps",
        ["UpdateProgressDone"] = "Updates finished",
        ["RowWaiting"] = "Waiting",
        ["RowUpdating"] = "Updating...",
        ["RowUpdatingPct"] = "Updating... {0}%",
        ["RowDone"] = "Done - now v{0}",
        ["RowFailed"] = "Failed: {0}",
        ["RowSkipped"] = "Skipped: {0}",
        ["RowRestarting"] = "Restarting App Updater to finish",
        ["ToolsHeading"] = "Tools",
        ["SelfUpdateReadyHeader"] = "ready - use the App Updater button at the top",
        ["ConsentAllowObbetecSupportTo"] = "Allow Obbetec support to help with this computer's apps?",
        ["ConsentClose"] = "Close",
        ["ConsentDecideLater"] = "Decide later",
        ["ConsentIHaveReadAnd"] = "I have read and agree to the terms above",
        ["ConsentNoThanks"] = "No thanks",
        ["ConsentRemoteSupport"] = "Remote support",
        ["ConsentRemoteSupportCannotBe"] = "Remote support cannot be turned on yet: no support key was found on the NAS.",
        ["ConsentTurnOnRemoteSupport"] = "Turn on remote support and accept Part E",
        ["ConsentYourChoiceCouldNot"] = "Your choice could not be saved on this computer, so remote support was not turned on. Check that this PC's App Updater data folder is writable and try again.",
        ["FnBootCheck"] = "Startup recovery check",
        ["FnBugReport"] = "Crash reports",
        ["FnIconCache"] = "Icon cache",
        ["FnIcons"] = "Desktop icon repair",
        ["FnInstall"] = "Last install",
        ["FnMachineStatus"] = "Machine status report",
        ["FnMigration"] = "Move settings off the system drive",
        ["FnNasSync"] = "Sync to NAS (every 15 min)",
        ["FnRefresh"] = "Update check",
        ["FnSelfUpdate"] = "App Updater's own update",
        ["InstallLocAppUpdaterAndAll"] = "App Updater and all its files (settings, icons, logs) move to that drive now. You can change this later from the Status page.",
        ["InstallLocAskMeLater"] = "Ask me later",
        ["InstallLocCIsTheWindows"] = "C: is the Windows drive. App Updater and all its files (settings, icons, logs) will live there, and a Windows reset or reinstall can wipe them.\n\nUse C: anyway?",
        ["InstallLocChooseTheDriveFor"] = "Choose the drive for App Updater",
        ["InstallLocGBFree"] = "{0:0} GB free",
        ["InstallLocUseThisDrive"] = "Use this drive",
        ["InstallLocWhereShouldAppUpdater"] = "Where should App Updater live?",
        ["InstallLocWindowsDrive"] = "  ·  Windows drive",
        ["MainFixNASNameLookup"] = "Fix NAS name lookup",
        ["MainThereAreNoApps"] = "There are no apps to scan yet.",
        ["MainThereAreNoApps2"] = "There are no apps to choose from yet.",
        ["MainThereAreNoApps3"] = "There are no apps to verify yet.",
        ["MainThereAreNoOther"] = "There are no other apps to choose: the list for this PC is managed by your administrator.",
        ["McpPiAuthenticationRejectedCheckPairing"] = "Authentication rejected: check pairing code",
        ["McpPiAutomaticRestarts"] = "Automatic restarts: ",
        ["McpPiChecked"] = "Checked: ",
        ["McpPiCopyPiPairingCode"] = "Copy Pi pairing code",
        ["McpPiLinkAnotherPC"] = "Link another PC…",
        ["McpPiMCPAuthenticatedAndResponding"] = "MCP authenticated and responding",
        ["McpPiMCPNotResponding"] = "MCP not responding",
        ["McpPiMCPPairingIsNot"] = "MCP pairing is not configured",
        ["McpPiNoPCHasA"] = "No PC has a Homelab Link folder on the NAS yet",
        ["McpPiPiPairingCodeCopied"] = "Pi pairing code copied. Paste into Homelab Link or MCP setup. Treat it like a password.",
        ["McpPiRestartPiMCP"] = "Restart Pi MCP",
        ["McpPiRestartThePiMCP"] = "Restart the Pi MCP server? Connected clients will briefly disconnect.",
        ["McpPiStartPiMCP"] = "Start Pi MCP",
        ["McpPiStarted"] = "Started: ",
        ["McpPiTheTokenFileMust"] = "The token file must not be linked.",
        ["McpPiWillLinkItselfTo"] = "{0} will link itself to the MCP server when its App Updater is open (within about 5 minutes).",
        ["NasNameDoneNowResolvesTo"] = "Done. {0} now resolves to {1}. A backup of the hosts file was kept next to it.",
        ["NasNameFixNASNameLookup"] = "Fix NAS name lookup",
        ["NasNameNothingWasChanged"] = "Nothing was changed.",
        ["NasNameResolvesNormallyOnThis"] = "{0} resolves normally on this PC. Nothing to fix.",
        ["NasNameTailscaleDNSWasNot"] = "Tailscale DNS was not changed (code {0}).",
        ["NasNameDoneTailscaleDnsOn"] = "Done. Tailscale DNS (the network ad blocker) is on for this PC and {0} still works.",
        ["NasNameTailscaleDNSRolledBack"] = "{0} stopped resolving with Tailscale DNS on, so it was switched back off. Nothing else was changed.",
        ["NasNameTailscaleDNSAccessLost"] = "With Tailscale DNS on, this PC could no longer open the update folder or its log folder on {0}, so it was switched back off. Nothing else was changed.",
        ["NasNameTailscaleDNSStillOn"] = "With Tailscale DNS on, this PC could no longer open the update folder or its log folder on {0}, and switching it back off failed (code {1}). App Updater tries again at its next start.",
        ["NasNameTailscaleDNSAutoReverted"] = "The update folder or the log folder on the NAS stopped opening after Tailscale DNS was turned on, so it was switched back off.",
        ["NasNameTailscaleDNSUndone"] = "Tailscale DNS is off again on this PC.",
        ["NasNameTailscaleDNSFailSafe"] = "Internet names stopped resolving while Tailscale DNS was on (its resolvers are not answering), so it was switched off to keep this PC working. You will be asked again later once it answers.",
        ["NasNameUndoTailscaleQuestion"] = "Tailscale DNS was turned on by App Updater on this PC. Turn it off again?",
        ["NasNameBusyTryLater"] = "App Updater is busy installing or updating. You will be asked again later.",
        ["NasNameTailscaleDNSTitle"] = "Tailscale DNS",
        ["NasNameUseTheTailnetAd"] = "Use the home network ad blocker over Tailscale on this PC? This turns on Tailscale DNS and keeps the NAS name working (one line in the Windows hosts file, a backup is kept). Windows will ask for administrator approval.",
        ["NasNameTailscaleIsNotInstalled"] = "Tailscale is not installed on this PC.",
        ["NasNameTheAdministratorPromptWas"] = "The administrator prompt was cancelled, so nothing was changed.",
        ["NasNameTheHostsFileCould"] = "The hosts file could not be changed (code {0}).",
        ["NasNameTheHostsLineWas"] = "The hosts line was added but the name still does not resolve.",
        ["NasNameThisPCDoesNot"] = "This PC does not reach the NAS on the home network ({0}), so there is nothing to fix here. Away from home the Tailscale route is used instead.",
        ["NasNameWindowsCannotLookUp"] = "Windows cannot look up the NAS name \"{0}\", although the NAS answers on your home network. This is why \\\\{0} fails in Explorer.\n\nFix: add one line to the Windows hosts file ({1} {0}). A backup of the file is kept. Windows will ask for administrator approval.\n\nFix it now?",
        ["PiHoleDown"] = "Pi-hole did not answer on the home network or Tailscale.",
        ["PiHoleOpen"] = "Open Pi-hole",
        ["PiHoleTitle"] = "Pi-hole (network ad blocker)",
        ["PiMcpTitle"] = "Raspberry Pi MCP server",
        ["RemotePcsAllowed"] = "allowed",
        ["RemotePcsAppUpdater"] = "App Updater",
        ["RemotePcsCollectLogs"] = "Collect logs",
        ["RemotePcsComputer"] = "Computer",
        ["RemotePcsDiagnose"] = "Diagnose",
        ["RemotePcsNoPCHasTurned"] = "No PC has turned on remote support yet.",
        ["RemotePcsNoValidScreenPairing"] = "{0}: no valid screen pairing found",
        ["RemotePcsNotSetUp"] = "not set up",
        ["RemotePcsOffline"] = "offline",
        ["RemotePcsOfflineAgo"] = "offline ({0} ago)",
        ["RemotePcsOnline"] = "online",
        ["RemotePcsOnlyTheMainPC"] = "Only the main PC can send support actions - this view is read-only here.",
        ["RemotePcsPickAPCFirst"] = "Pick a PC first.",
        ["RemotePcsProblems"] = "Problems",
        ["RemotePcsRefresh"] = "Refresh",
        ["RemotePcsRemoteDesktopAppNot"] = "Remote Desktop app not found.",
        ["RemotePcsRemotePCs"] = "Remote PCs",
        ["RemotePcsRequestSentWaitingFor"] = "Request sent — waiting for {0}",
        ["RemotePcsStatus"] = "Status",
        ["RemotePcsSupport"] = "Support",
        ["RemotePcsThatPCHasNot"] = "That PC has not turned on remote support yet.",
        ["RemotePcsUpdateAll"] = "Update all",
        ["RemotePcsVerifyInstalls"] = "Verify installs",
        ["RemotePcsViewScreen"] = "View screen",
        ["SelfStatusAbout"] = "This App Updater",
        ["SelfStatusAway"] = "not reachable from here (normal when you are away)",
        ["SelfStatusAwayChecking"] = "Checking the NAS drive and Tailscale…",
        ["SelfStatusAwayNoTs"] = "Tailscale is not installed on this PC.",
        ["SelfStatusAwayNote"] = "You are not connected to your NAS from here. That is normal when you are away from your home network, and nothing is lost: updates keep coming from GitHub, your settings are remembered on this PC, and your NAS drives reconnect on their own as soon as the home network or Tailscale is available.",
        ["SelfStatusAwayOn"] = "Tailscale is on, but the NAS did not answer - try Check again in a minute (the NAS may be switched off).",
        ["SelfStatusAwaySignedOut"] = "Tailscale is signed out - open Tailscale and sign in again.",
        ["SelfStatusAwayStopped"] = "Tailscale is switched off - press Start Tailscale below to reconnect to the NAS.",
        ["SelfStatusChecked"] = "Checked at",
        ["SelfStatusChecking"] = "Checking…",
        ["SelfStatusCurrent"] = "(up to date)",
        ["SelfStatusDisk"] = "Size on disk",
        ["SelfStatusDown"] = "down",
        ["SelfStatusFunctions"] = "Functions",
        ["SelfStatusIncludes"] = "includes",
        ["SelfStatusIssue"] = "reachable, with a problem",
        ["SelfStatusLinkDrive"] = "Link my drive now",
        ["SelfStatusLinkFailed"] = "The drive was not linked: ",
        ["SelfStatusLinked"] = "Linked apps",
        ["SelfStatusLocation"] = "Running from",
        ["SelfStatusLogsFolder"] = "Logs folder",
        ["SelfStatusMcpActionFailed"] = "The MCP server did not start: ",
        ["SelfStatusMcpAddress2"] = "Server address (not needed when you paste the pairing code)",
        ["SelfStatusMcpFailed"] = "The MCP server was not saved: ",
        ["SelfStatusMcpPair"] = "Copy pairing code",
        ["SelfStatusMcpPairDone"] = "Pairing code copied. On the other PC, open Obbetec Homelab Link, choose Link and paste it. Treat it like a password.",
        ["SelfStatusMcpPairNone"] = "Set the MCP server's address and token first (Set MCP server…).",
        ["SelfStatusMcpRemove"] = "Remove server",
        ["SelfStatusMcpRestart"] = "Restart MCP server",
        ["SelfStatusMcpStart"] = "Start MCP server",
        ["SelfStatusMcpToken2"] = "Token, or the pairing code copied on the server computer",
        ["SelfStatusMissing"] = "missing:",
        ["SelfStatusNasDrive"] = "NAS drive: ",
        ["SelfStatusNasForget"] = "Forget login",
        ["SelfStatusNasLogin"] = "NAS sign-in…",
        ["SelfStatusNasLoginDone"] = "Saved. Close and reopen App Updater so it uses the new login.",
        ["SelfStatusNasLoginFailed"] = "The login was not saved: ",
        ["SelfStatusNasLoginHint"] = "Enter this PC's own NAS account (for example pc-office) and its password. They are saved in Windows Credential Manager for this computer only - never in a file. Restart App Updater afterwards.",
        ["SelfStatusNasName"] = "Fix NAS name lookup",
        ["SelfStatusNasPass"] = "Password",
        ["SelfStatusSweepLogs"] = "Sweep logs",
        ["SelfStatusSweepRemove"] = "Remove swept logs...",
        ["SweepOffline"] = "The NAS is not reachable, so no logs were swept. Try again when this PC is on the home network or Tailscale.",
        ["SweepNone"] = "No app logs were found outside the places App Updater already sends.",
        ["SweepDone"] = "Sweep finished: {0} log file(s) copied to the NAS, {1} already there, {2} could not be copied.",
        ["SweepFailed"] = "The sweep could not copy {0} file(s): {1}",
        ["SweepRemoveNothing"] = "Nothing can be removed yet. A file only qualifies when it is safely on the NAS, unchanged, older than a week, small enough to have been sent whole, and not open in a program.",
        ["SweepRemoveCancelled"] = "Nothing was removed.",
        ["SweepRemoveTitle"] = "Remove swept logs",
        ["SweepRemoveQuestion"] = "{0} log file(s), {1} KB in total, are safely on the NAS (same content, checked just now). Move them to the Recycle Bin on this PC? You can still restore them from there.",
        ["SweepRemoveYes"] = "Move to the Recycle Bin",
        ["SweepRemoveNo"] = "Cancel",
        ["SweepRemoved"] = "{0} file(s) moved to the Recycle Bin.",
        ["SelfStatusNasTest"] = "NAS access test",
        ["SelfStatusNasTestAdmin"] = "With the admin login everything is open - that is expected until you sign in with this PC's own account.",
        ["SelfStatusNasUser"] = "User name",
        ["SelfStatusNoData"] = "No data yet",
        ["SelfStatusNoDataHint"] = "appears after the first refresh",
        ["SelfStatusNotConfigured"] = "not configured",
        ["SelfStatusNotInstalled"] = "not installed here",
        ["SelfStatusOwnFolder"] = "This PC's folder",
        ["SelfStatusRecheck"] = "Check again",
        ["SelfStatusSetMcp"] = "Set MCP server…",
        ["SelfStatusSetToken"] = "Set GitHub token…",
        ["SelfStatusSources"] = "Update sources",
        ["SelfStatusStartTailscale"] = "Start Tailscale",
        ["SelfStatusTitle"] = "App Updater - status",
        ["SelfStatusTokenFailed"] = "The token was not saved: ",
        ["SelfStatusTokenNoDrive"] = "No second drive on this computer - the token is never kept on the system drive.",
        ["SelfStatusTokenRemove"] = "Remove token",
        ["SelfStatusTokenSave"] = "Save",
        ["SelfStatusUnknownVersion"] = "(running version could not be read)",
        ["SelfStatusUp"] = "up",
        ["SelfStatusVersion"] = "Version",
        ["SizeData"] = "Settings and cache",
        ["SizeExe"] = "exe",
        ["SizeFull"] = "Full size (everything below)",
        ["SizeHistory"] = "Published versions (this PC publishes)",
        ["SizeInstall"] = "Program",
        ["SizeLegacy"] = "Old data on the system drive",
        ["SizeNoSecondDrive"] = "no second drive on this computer - kept on the system drive",
        ["SizeOnlyC"] = "only a C: drive was found, so the data is kept here",
        ["SizeRuntime"] = ".NET runtime (shared)",
        ["SizeRuntimeNote"] = "needed by every Obbetec .NET app, installed once by Microsoft",
        ["SizeTotal"] = "App Updater's own total",
        ["SupportClose"] = "Close",
        ["SupportOff"] = "Off.",
        ["SupportOnObbetecSupportCan"] = "On — Obbetec support can help with this PC's apps.",
        ["SupportReadTheAgreement"] = "Read the agreement",
        ["SupportRemoteSupport"] = "Remote support",
        ["SupportRemoteSupportCouldNot"] = "Remote support could not be turned off: the setting could not be saved on this computer.",
        ["SupportTurnOff"] = "Turn off",
        ["SupportTurnOn"] = "Turn on…",
        ["UpdRefusingReleaseItsFile"] = "Refusing release {0}: its file path \"{1}\" is not a plain path inside the release folder.",
        ["UpdRefusingToInstallV"] = "Refusing to install \"{0}\" v{1} - the release file does not match its published SHA-256.\n\nPublished: {2}\nActual:    {3}\n\nFile: {4}\n\nNothing was installed. If a Full reinstall had moved the old files aside, they were put back. The file was either corrupted in transfer or replaced after it was published.",
        ["UpdRefusingToInstallV2"] = "Refusing to install \"{0}\" v{1} - the release file does not match its published SHA-256.\n\nPublished: {2}\nActual:    {3}\n\nFile: {4}\n\nNothing was removed from the live folder. The file was either corrupted in transfer or replaced after it was published.",
        ["UpdReleaseFileNotFound"] = "Release file not found (or the NAS did not answer): {0}",
        ["UpdVHasNoPublished"] = "\"{0}\" v{1} has no published SHA-256, so the installed file could not be checked against what was published. It was installed anyway.",
        ["UpdatePromptANewVersionOf"] = "A new version of {0} is ready.",
        ["UpdatePromptClosing"] = "Closing {0}...",
        ["UpdatePromptInstalling"] = "Installing...",
        ["UpdatePromptIsStillBusySo"] = "{0} is still busy, so it was not closed. Close it yourself, then open it again to update.",
        ["UpdatePromptLater"] = "Later",
        ["UpdatePromptNoNotesForThis"] = "No notes for this version.",
        ["UpdatePromptTheUpdateCouldNot"] = "The update could not be installed, so the current version stays.\n\n{0}",
        ["UpdatePromptUpdateAvailable"] = "update available",
        ["UpdatePromptUpdateNow"] = "Update now",
        ["VerifyCouldNotReadThe"] = "Could not read the installed file to check it ({0}). Nothing is known to be wrong - try again.",
        ["VerifyCouldNotReadTo"] = "Could not read \"{0}\" to check it ({1}). Nothing is known to be wrong - try again.",
        ["VerifyMISMATCHInstalledFileS"] = "MISMATCH - installed file's hash doesn't match the published v{0} (corrupted transfer, or the file was modified after install). Reinstalling is recommended.",
        ["VerifyMISMATCHTheInstalledFile"] = "MISMATCH - the installed file \"{0}\" doesn't match the published v{1}. Reinstalling is recommended.",
        ["VerifyMISSINGTheInstalledFile"] = "MISSING - the installed file \"{0}\" recorded for v{1} is not there. Reinstalling is recommended.",
        ["VerifyNoRecordedHashFor"] = "No recorded hash for this version - can't verify (registered before verification was added).",
        ["VerifyNotInstalledOnThis"] = "Not installed on this computer.",
        ["VerifyOKMatchesPublishedV"] = "OK - matches published v{0}.",
        ["VerifyRefusingToInstallV"] = "Refusing to install \"{0}\" v{1} - this release was published without a SHA-256, so the file cannot be checked. Nothing was installed. Re-publish the release with its hash recorded.",
        ["VerifyRefusingToInstallV2"] = "Refusing to install \"{0}\" v{1} - the file \"{2}\" sits beside the release but is not in its published file list.\n\nFile: {3}\n\nNothing was installed. Companion files are copied into the install and run, so a file that was added after publishing is not trusted.",
        ["VerifyRefusingToInstallV3"] = "Refusing to install \"{0}\" v{1} - the companion file \"{2}\" does not match its published SHA-256.\n\nPublished: {3}\nActual:    {4}\n\nFile: {5}\n\nNothing was installed. Companion files (launcher scripts) are copied into the install and run, so a swapped one is as dangerous as a swapped exe.",
        ["NavBug"] = "Report a bug",
        ["NavTools"] = "Tools",
        ["ToolsTitle"] = "App Updater - tools",
        ["BugTitle"] = "Report a bug",
        ["BugSubtitle"] = "Tell us what went wrong - the report is saved on the NAS and read later",
        ["BugHint"] = "Problems with your computer itself (slowness, crashes, drivers, network, sound) are welcome too - pick \"My computer\" below. Describe what happened and what you expected. Pictures and videos may show private information - only attach what you are happy to share. Pictures up to 25 MB; up to 3 videos per report, 500 MB each (more can be added afterwards). Programs and scripts are not accepted. Reports are deleted automatically after 30 days.",
        ["BugWhichApp"] = "Which app, or your computer, is it about?",
        ["BugAppPc"] = "My computer (not an app)",
        ["BugAppOther"] = "Other / not sure",
        ["BugWhat"] = "What happened?",
        ["BugPictures"] = "Pictures and videos (any type, optional)",
        ["BugAddImages"] = "Add pictures...",
        ["BugPaste"] = "Paste picture",
        ["BugRemove"] = "Remove",
        ["BugSend"] = "Send",
        ["BugFilterImages"] = "Pictures",
        ["BugFilterAll"] = "All files",
        ["BugFileMissing"] = "That file could not be found.",
        ["BugFileTooBig"] = "{0} is larger than {1} MB and was not added.",
        ["BugSent"] = "Sent - thank you. The report is saved on the NAS. Report ID: {0}",
        ["BugQueued"] = "Saved on this PC. It will be sent as soon as the NAS answers. Report ID: {0}",
        ["BugFailed"] = "The report could not be saved. Please try again.",
        ["BugPasteNone"] = "There is no picture on the clipboard.",
        ["BugAttached"] = "{0} file(s) attached",
        ["BugSending"] = "Sending...",
        ["BugReportRowApp"] = "Bug report",
        ["BugReportOpenFolder"] = "Open folder",
        ["BugReportPictures"] = "Pictures in this report:",
        ["BugAddVideos"] = "Add videos...",
        ["BugFilterVideos"] = "Videos",
        ["BugDiscard"] = "Discard this report? What you typed and attached will be lost.",
        ["FnBugDrop"] = "Bug reports",
        ["BugRefusedProgram"] = "This looks like a program or script, not a picture or video, so it was not added.",
        ["BugRefusedUnknown"] = "This is not a picture or video type that can be accepted.",
        ["BugRefusedEmpty"] = "The file is empty.",
        ["BugRefusedPicture"] = "The picture could not be read safely, so it was not added.",
        ["BugRefusedTooLarge"] = "The picture has too many pixels to process safely.",
        ["BugVideoLimit"] = "Video limit for one report reached ({0}). Send this report, then use \"Add more to a report I sent\" to attach more.",
        ["BugPictureLimit"] = "Picture limit for one report reached ({0}). Send this report, then add more afterwards.",
        ["BugMoreFull"] = "This report has reached its limit for extra files.",
        ["BugDayLimit"] = "Too many reports from this PC today. Please try again tomorrow.",
        ["BugNoText"] = "Describe the problem first.",
        ["BugMoreMissing"] = "That report could not be found on this PC.",
        ["BugCounts"] = "Pictures: {0}    Videos: {1} of {2} per report",
        ["BugAddMoreButton"] = "Add more to a report I sent...",
        ["BugMoreTitle"] = "Add more to report {0}",
        ["BugMoreWhat"] = "Extra information (optional)",
        ["BugMoreHint"] = "These files are added to your earlier report (and keep it 30 more days); nothing in it is changed. Pictures and videos may show private information - only attach what you are happy to share.",
        ["BugMoreSent"] = "Added to report {0} - thank you.",
        ["BugMoreQueued"] = "Saved on this PC for report {0}. It will be sent as soon as the NAS answers.",
        ["BugRefusedList"] = "Not added:",
        ["BugChooseTitle"] = "Which report?",
        ["BugChooseHint"] = "Pick one of the reports you sent from this PC",
        ["BugChooseNone"] = "No reports from this PC were found.",
        ["BugChooseQueued"] = "(waiting to be sent)",
        ["BugColWhen"] = "Sent",
        ["BugColText"] = "What you wrote",
        ["BugChoose"] = "Choose",
        ["BugTermsTitle"] = "Report a bug - terms",
        ["BugTermsHeading"] = "Please read and accept the agreement (it includes Part E, report a bug)",
        ["BugTermsHeadingStart"] = "The agreement and the report-a-bug terms (Part E): please read and accept",
        ["BugTermsDecline"] = "Not now",
        ["BugTermsAgree"] = "I agree",
        ["BugTermsFull"] = "Read the full agreement...",
        ["BugTermsButton"] = "Terms...",
    };

    /// <summary>
    /// French table, keyed like En. A live switch relies on each key being present in both tables.
    /// BuildSwap skips any key the destination lacks, and T shows the raw key when the current
    /// table lacks it. Some French texts are shared by keys whose English differs, such as "Non
    /// installée" for StatusNotFound and NotInstalled, and the Where rules choose between them when
    /// switching back to English.
    /// </summary>
    private static readonly Dictionary<string, string> Fr = new()
    {
        ["CheckForUpdates"] = "Vérifier les mises à jour",
        ["UninstallAppUpdater"] = "Désinstaller",
        ["ConfirmUninstallTitle"] = "Désinstaller App Updater",
        ["ConfirmUninstallBody"] = "Retirer App Updater de ce PC ?\n\nVos autres applications Obbetec restent installées et continuent de fonctionner - seul App Updater est supprimé. Vous ne recevrez plus leurs mises à jour sur cette machine.",
        ["ConfirmUninstallFinal"] = "Dernière vérification.\n\nCeci supprime :\n{0}\n\nainsi que son raccourci du bureau et ses propres réglages. Continuer ?",
        ["UpdateAll"] = "Tout mettre à jour",
        ["SearchApps"] = "Rechercher une application",
        ["FilterAll"] = "Toutes",
        ["FilterUpdates"] = "Mises à jour",
        ["FilterNotInstalled"] = "Non installées",
        ["FilterProblems"] = "Problèmes",
        ["NoAppsMatch"] = "Aucune application ne correspond.",
        ["NavUpdates"] = "Mises à jour",
        ["UpdateSelected"] = "Mettre à jour la sélection",
        ["UpdateSelectedCount"] = "Mettre à jour la sélection ({0})",
        ["SelectAllUpdates"] = "Cocher les MAJ",
        ["ClearChecks"] = "Tout décocher",
        ["SkipThisVersion"] = "Ignorer cette version",
        ["StopSkipping"] = "Ne plus ignorer",
        ["SkippedVersion"] = "{0} ignorée",
        ["TrayOpen"] = "Ouvrir App Updater",
        ["TrayExit"] = "Quitter",
        ["TrayUpdates"] = "App Updater : {0} mise(s) à jour disponible(s)",
        ["TrayUpToDate"] = "App Updater : tout est à jour",
        ["CantExitBusy"] = "App Updater est occupé. Attendez la fin de la tâche en cours avant de quitter.",
        ["NavStatus"] = "État",
        ["NavServices"] = "Services",
        ["NavReleaseNotes"] = "Notes de version",
        ["NReleases"] = "{0} versions",
        ["NotesAutoShow"] = "Afficher cette page automatiquement après une mise à jour",
        ["NRelease1"] = "{0} version",
        ["WhyPrefix"] = "Pourquoi : ",
        ["ServicesTitle"] = "App Updater - services",
        ["UpdateAllCount"] = "Mise à jour prête ({0})",
        ["ScanForDuplicates"] = "Rechercher les doublons…",
        ["ScanForNewApps"] = "Rechercher de nouvelles applications…",
        ["VerifyInstalls"] = "Vérifier les installations",
        ["SyncNow"] = "Synchroniser maintenant",
        ["AppExplorer"] = "Explorateur d'applications",
        ["SelectedApp"] = "Application sélectionnée",
        ["VersionToInstall"] = "Version à installer",
        ["Update"] = "Mettre à jour",
        ["Install"] = "Installer",
        ["UpdateTo"] = "Mise à jour prête - {0}",
        ["RollBackTo"] = "Revenir à {0}",
        ["Reinstall"] = "Réinstaller {0}",
        ["NoNotes"] = "(aucune note)",
        ["LaunchApp"] = "Lancer l'application",
        ["OpenAppFolder"] = "Ouvrir le dossier de l'application",
        ["OpenReleaseFolder"] = "Ouvrir le dossier de version",
        ["FullReinstallFixBugs"] = "Réinstallation complète (corriger les bugs)",
        ["DeleteApp"] = "Supprimer l'application",
        ["AppUpdaterTitle"] = "Gestionnaire de mises à jour",
        ["Subtitle"] = "Chaque application Obbetec sur ce PC, vérifiée par rapport au NAS.",
        ["Checking"] = "Vérification...",
        ["SyncingWithNas"] = "Synchronisation avec le NAS...",
        ["SyncComplete"] = "Synchronisation terminée.",
        ["SyncNowResult"] = "Synchroniser maintenant - résultat",
        ["Verifying"] = "Vérification des installations...",
        ["ScanningUntracked"] = "Recherche d'applications non suivies...",
        ["CheckingPublished"] = "Vérification de ce qui est déjà publié...",
        ["SyncingToNas"] = "Synchronisation vers le NAS...",
        ["LastChecked"] = "Dernière vérification {0}",
        ["NasConnected"] = "NAS : connecté",
        ["NasUnreachable"] = "NAS : injoignable (vérification locale uniquement)",
        ["Tracking"] = "Suivi : {0}",
        ["TrackingViaNas"] = "Suivi (via NAS - aucun _releases local trouvé) : {0}",
        ["TrackingViaGitHub"] = "Suivi via GitHub - le NAS est injoignable pour le moment",
        ["SkipNoLocation"] = "aucun dossier d'installation choisi",
        ["SkipStillRunning"] = "l'application est encore ouverte",
        ["NotVerifiedShort"] = "non vérifiée",
        ["FailedNoDetail"] = "voir le journal",
        ["SelfUpdateNotDone"] = "le Gestionnaire n'a pas été mis à jour",
        ["SelfUpdateNothingToDo"] = "Le Gestionnaire de mises à jour est déjà à jour.",
        ["SelfUpdateAtPin"] = "Le Gestionnaire de mises à jour est déjà en version {0}, la version choisie pour ce PC.",
        ["DelTitle"] = "Supprimer {0} de ce PC",
        ["DelWillRecycle"] = "Ces éléments vont à la Corbeille (récupérables tant qu'elle n'est pas vidée) :",
        ["DelExeOnlySource"] = "(seulement le programme : ce dossier contient du code source)",
        ["DelExeOnlyShared"] = "(seulement le programme : d'autres applications partagent ce dossier)",
        ["DelOthers"] = "Supprimer aussi {0} autre(s) copie(s) trouvée(s) sur ce PC : {1}",
        ["DelSettings"] = "Supprimer aussi ses paramètres : {0}",
        ["DelButton"] = "Supprimer",
        ["DelCancel"] = "Annuler",
        ["DelProblems"] = "Certains éléments n'ont pas pu être supprimés :\n{0}",
        ["DelCancelled"] = "Suppression annulée - rien de plus n'a été supprimé.",
        ["MissingReleaseFiles"] = "Fichier de version manquant : {0} - restaurez-le depuis le NAS ou GitHub",
        ["ReleaseFilesOk"] = "tous les fichiers des dernières versions sont présents",
        ["DelPartial"] = "La suppression s'est arrêtée en cours de route. Le programme lui-même n'est plus là, l'application apparaît donc comme Non installée ; ce qui reste se trouve encore dans :\n{0}",
        ["ColApp"] = "Application",
        ["ColInstalled"] = "Installée",
        ["ColLatest"] = "Dernière",
        ["ColStatus"] = "Statut",
        ["ColSizeBefore"] = "Taille avant",
        ["ColSizeAfter"] = "Taille après",
        ["ColHealth"] = "État",
        ["FailedReadManifest"] = "Échec de la lecture du manifeste/des versions :\n{0}",
        ["MirrorCannotPush"] = "Cette machine lit depuis un miroir (NAS) et ne peut pas envoyer de données. Exécutez « Synchroniser maintenant » sur la machine qui possède le dossier _releases local.",
        ["StagingSyncDisabled"] = "Ceci est une instance de test (--releases-root). La synchronisation est désactivée - une version en cours de test ne doit jamais envoyer de données vers le NAS de production réel.",
        ["SelfUpdateFailedPrefix"] = "Impossible d'obtenir le fichier de version pour le Gestionnaire de mises à jour v{0} - {1}",
        ["SelfUpdateFailedTitle"] = "Gestionnaire de mises à jour - Échec de l'auto-mise à jour",
        ["NowOnVersion"] = "« {0} » est maintenant en version {1}.",
        ["FullyReinstalledAt"] = "« {0} » a été entièrement réinstallée en version {1}.",
        ["WasDeleted"] = "« {0} » a été supprimée de ce PC.",
        ["InUseCouldNotRemove"] = "Le fichier est en cours d'utilisation et n'a pas pu être supprimé. Fermez ce qui l'utilise et réessayez.",
        ["DeleteFailedAfterClose"] = "La suppression a encore échoué après la fermeture de l'application :\n{0}",
        ["DeleteFailed"] = "Échec de la suppression :\n{0}",
        ["InstallAppsResults"] = "Installer des applications - Résultats",
        ["ProblemsFound"] = "Vérifier les installations - {0} problème(s) trouvé(s)",
        ["AllClear"] = "Vérifier les installations - tout est correct",
        ["RestoredIcons"] = "\n{0} icône(s) de bureau manquante(s) restaurée(s) : {1}",
        ["MmTitle"] = "Gestionnaire de machines - Droits et versions épinglées",
        ["MmHeading"] = "Gestionnaire de machines",
        ["MmSubtitle"] = "Quelles applications une machine voit, et quelle version lui est épinglée",
        ["MmMachine"] = "Machine :",
        ["MmThisPc"] = "(ce PC)",
        ["MmLinux"] = "(Linux)",
        ["MmHint"] = "Cochée = autorisée sur cette machine (décochée = masquée, puis supprimée)",
        ["MmSelectAll"] = "Tout sélectionner",
        ["MmSelectNone"] = "Tout désélectionner",
        ["MmSelectApp"] = "Choisissez l'application à épingler",
        ["MmPinTo"] = "Épingler à la version :",
        ["MmPinBtn"] = "Épingler à la version choisie",
        ["MmClearPinBtn"] = "Retirer l'épingle (version la plus récente)",
        ["MmInstallBtn"] = "Installer les cochées sur la machine",
        ["MmSaveBtn"] = "Enregistrer les droits",
        ["MmUnrestricted"] = "{0} : sans restriction (pas d'entitlements.txt) - toutes les applications visibles",
        ["MmEntitled"] = "{0} : {1} application(s) autorisée(s), {2} installée(s)",
        ["MmReportAgo"] = "  -  rapport d'il y a {0}",
        ["MmNoReport"] = "  -  pas encore de rapport de ce PC",
        ["MmReadFail"] = "{0} : impossible de lire entitlements.txt ({1}) - rien n'a été modifié",
        ["MmRowNotInstalled"] = "non installée",
        ["MmRowInstalledUpdate"] = "v{0} installée, mise à jour disponible",
        ["MmRowInstalled"] = "v{0} installée",
        ["MmAgoMin"] = "{0} min",
        ["MmAgoHours"] = "{0} h",
        ["MmAgoDays"] = "{0} jours",
        ["MmPinned"] = "Actuellement épinglée à : {0}",
        ["MmNotPinned"] = "Non épinglée - suit la plus récente",
        ["MmPinUnknown"] = "Épingle inconnue (illisible)",
        ["MmPinReadFail"] = "Impossible de lire le fichier d'épingle : {0}",
        ["MmPinnedStatus"] = "{0} épinglée à {1} sur {2}.",
        ["MmPinWriteFail"] = "Impossible d'écrire le fichier d'épingle : {0}",
        ["MmClearedStatus"] = "Épingle retirée pour {0} sur {1}.",
        ["MmPinRemoveFail"] = "Impossible de supprimer le fichier d'épingle : {0}",
        ["MmLinuxSaved"] = "Enregistré - le Gestionnaire Linux de {0} applique lui-même la liste (cette fenêtre ne peut pas installer sur un PC Linux).",
        ["MmWhatEvery"] = "chaque application cochée qu'il n'a pas encore",
        ["MmWhatNothing"] = "rien de nouveau (toutes les applications cochées sont déjà installées) - la liste est quand même enregistrée",
        ["MmInstallConfirm"] = "Installer sur {0} :\n\n{1}\n\nContinuer ?",
        ["MmSavedNextStart"] = "Enregistré - l'installation aura lieu au prochain démarrage du Gestionnaire ici.",
        ["MmInstallingOn"] = "Installation sur {0}...",
        ["MmSentTo"] = "Envoyé à {0} : installation d'ici une minute si l'assistance à distance y est activée, sinon à son prochain démarrage du Gestionnaire.",
        ["MmSavedInstantFail"] = "Enregistré - {0} installera à son prochain démarrage du Gestionnaire (demande immédiate non envoyée : {1}).",
        ["MmTickOne"] = "Cochez au moins une application pour {0}. Une liste vide serait lue comme « toutes les applications », pas « aucune ».",
        ["MmRemoveConfirm"] = "Cela supprimera {0} de {1} - programme, icône du bureau et réglages, vers sa Corbeille - au prochain démarrage du Gestionnaire là-bas (MAINPC ne supprime jamais rien).\n\nContinuer ?",
        ["MmSavedStatus"] = "Enregistré : {0} reçoit {1} application(s) - les cochées sont installées et les décochées supprimées à son prochain démarrage.",
        ["MmSaveFail"] = "Impossible d'enregistrer les droits : {0}",
        ["AeManifestFail"] = "Impossible de charger le manifeste depuis le NAS : {0}",
        ["ColHost"] = "Hôte",
        ["BrReadFail"] = "(fichier illisible : {0})",
        ["SyncOk"] = "Synchronisé avec le NAS.",
        ["SyncOkSkipped"] = "Synchronisé avec le NAS ({0} fichier(s) ignoré(s), p. ex. verrouillé(s) par un autre processus).",
        ["SyncIncomplete"] = "Synchro NAS incomplète : {0}",
        ["SyncRefused"] = "Non synchronisé : {0}",
        ["SyncUnreachable"] = "NAS injoignable - non synchronisé (la version est enregistrée localement ; la synchro devra se faire plus tard).",
        ["SyncFailed"] = "Échec de la synchro NAS : {0}",
        ["LaunchFailed"] = "Impossible de démarrer {0} : {1}",
        ["NoReleasesRoot"] = "Impossible de trouver _releases/manifest.json près de cet exécutable, et le miroir NAS est injoignable.",
        ["RestoredIconsStatus"] = "{0} icône(s) restaurée(s) : {1}",
        ["NasSyncStatus"] = "synchro NAS : {0}",
        ["ReleaseFileNotFoundHere"] = "fichier de version introuvable dans les versions locales ou sur le miroir NAS ({0}).",
        ["ScanFailed"] = "Échec de la recherche :\n{0}",
        ["NoUntrackedFound"] = "Aucun dossier de projet non suivi trouvé - tous les dossiers avec un exécutable compilé sont déjà enregistrés.",
        ["RegisterResults"] = "Enregistrer de nouvelles applications - Résultats",
        ["InstallNotVerifiedTitle"] = "Gestionnaire de mises à jour - avertissement d'installation",
        ["UpdShortcutFailed"] = "« {0} » a été installée, mais le gestionnaire n'a pas pu créer son icône sur le bureau ni dans le menu Démarrer. La sécurité Windows (accès contrôlé aux dossiers) peut bloquer cela. L'application fonctionne : ouvrez-la depuis son dossier d'installation, ou autorisez le gestionnaire dans la sécurité Windows puis mettez à jour de nouveau.",
        ["InstallFailed"] = "Échec de l'installation :\n{0}",
        ["NoLiveExeYet"] = "Aucun exécutable trouvé pour cette application - installez d'abord une version.",
        ["FolderNotFound"] = "Dossier introuvable :\n{0}",
        ["AppExplorerTitle"] = "Explorateur d'applications - Portefeuille Obbetec",
        ["AppExplorerHeading"] = "Explorateur d'applications",
        ["AppExplorerSubtitle"] = "Chaque application Obbetec sur ce PC - versions, statut et actions rapides.",
        ["Refresh"] = "Actualiser",
        ["OpenFolder"] = "Ouvrir le dossier",
        ["ColName"] = "Nom",
        ["ColVersion"] = "Version",
        ["ColVariant"] = "Variante",
        ["ColRunning"] = "En cours",
        ["ColLastModified"] = "Dernière modification",
        ["ColPath"] = "Chemin",
        ["CleanupTitle"] = "Nettoyer les installations en double",
        ["CleanupHeading"] = "Plusieurs copies de ces applications ont été trouvées sur cet ordinateur. Cochez les copies que vous voulez supprimer et cliquez sur Supprimer les éléments cochés - elles sont envoyées vers la Corbeille (récupérables), pas supprimées définitivement. La copie recommandée à garder démarre décochée.",
        ["DeleteChecked"] = "Supprimer les éléments cochés",
        ["Close"] = "Fermer",
        ["NothingChecked"] = "Rien n'est coché - cochez d'abord les copies que vous voulez supprimer.",
        ["DuplicateCleanupResults"] = "Nettoyage des doublons - Résultats",
        ["KeepInUse"] = "  [GARDER - en cours d'utilisation]",
        ["RunningCantDelete"] = "  [EN COURS - suppression impossible]",
        ["Keep"] = "  [GARDER]",
        ["CantDeleteRunningCopyBody"] = "Cette copie est celle que le Gestionnaire de mises à jour exécute actuellement, donc Windows ne permettra pas de la supprimer.\n\nPour supprimer cette copie, lancez le Gestionnaire de mises à jour depuis l'autre emplacement d'abord, puis relancez le nettoyage des doublons.",
        ["CantDeleteRunningCopyTitle"] = "Impossible de supprimer la copie en cours d'exécution",
        ["ConfirmSendToRecycleBin"] = "Envoyer {0} fichier(s) vers la Corbeille ?\n\n{1}",
        ["Deleted"] = "Supprimé : {0}",
        ["FailedToDelete"] = "ÉCHEC de la suppression de {0} : {1}",
        ["Cancel"] = "Annuler",
        ["SelectAll"] = "Tout sélectionner",
        ["SelectNone"] = "Tout désélectionner",
        ["ChooseMyApps"] = "Choisir mes applications…",
        ["ChooseMyAppsCount"] = "Choisir mes applications… ({0} nouvelles)",
        ["ChooseMyAppsTitle"] = "Choisir mes applications",
        ["ChooseMyAppsHeading"] = "Cochez les applications voulues sur cet ordinateur. Celles non cochées sont masquées de la liste principale ; décochez une application installée pour la supprimer de ce PC.",
        ["SaveChoice"] = "Enregistrer",
        ["InstallTicked"] = "Installer les cochées",
        ["TagInstalled"] = "  - installée",
        ["TagNew"] = "  - nouvelle",
        ["NewAppTitle"] = "Nouvelle application disponible",
        ["NewAppBadge"] = "NOUVEAU",
        ["NewAppVersion"] = "Version {0}",
        ["NewAppNoBlurb"] = "Une nouvelle application a été ajoutée.",
        ["NewAppHint"] = "Ouvrez Choisir mes applications, cochez-la et appuyez sur Installer. Rien n'est installé avant.",
        ["NewAppChoose"] = "Choisir mes applications...",
        ["NewAppLater"] = "Pas maintenant",
        ["GroupSetUpHere"] = "Prévues pour ce PC",
        ["GroupOtherApps"] = "Autres applications disponibles",
        ["SectionThisPc"] = "Ce PC",
        ["SectionOthers"] = "Autres",
        ["SectionAll"] = "Tout",
        ["SectionNone"] = "Aucune",
        ["RegisterAppsTitle"] = "Enregistrer de nouvelles applications",
        ["RegisterAppsHeading"] = "Ces dossiers de projet ont un exécutable compilé mais ne sont pas encore suivis par le Gestionnaire de mises à jour. Cochez ceux à enregistrer - chacun est ajouté à manifest.json en version 1.0.0 et synchronisé vers le NAS afin que les autres ordinateurs puissent le voir et l'installer.",
        ["RegisterSelected"] = "Enregistrer la sélection",
        ["UpdatesAvailableBody"] = "{0} application(s) ont des mises à jour disponibles ({1}) :\n\n{2}\n\nUtilisez « Tout mettre à jour » ou sélectionnez une application et cliquez sur Mettre à jour.",
        ["SourceNasMirror"] = "certaines peuvent provenir du miroir de version NAS",
        ["SourceLocalHistory"] = "depuis l'historique de versions local",
        ["UpdatesAvailableTitle"] = "Mises à jour disponibles",
        ["VerbRollBack"] = "revenir à",
        ["VerbInstall"] = "installer",
        ["CouldntGetReleaseFileV"] = "Impossible d'obtenir le fichier de version pour v{0} - {1}",
        ["ConfirmUpdateBody"] = "{0} « {1} » vers la version {2} ?\n\nLe dossier d'installation actuel sera déplacé vers backup\\ automatiquement, puis la version {2} sera installée fraîchement - pas seulement l'exécutable remplacé sur place. Cela garantit qu'aucun fichier restant d'une ancienne version ne peut causer un bug de version incompatible.",
        ["ConfirmTitle"] = "Confirmer",
        ["ChooseInstallFolder"] = "Choisissez où installer le Gestionnaire de mises à jour. Il ne peut pas être installé sur le disque Windows.",
        ["InstallRefusedSystemDrive"] = "Le Gestionnaire de mises à jour ne s'installe pas sur le disque Windows. Veuillez choisir un dossier sur un autre disque.",
        ["InstallOnlySystemDriveWarning"] = "Ce PC ne possède aucun disque autre que le disque Windows.\n\nLe Gestionnaire de mises à jour n'est normalement jamais installé sur le disque Windows. L'y installer malgré tout n'est pas recommandé, mais c'est la seule option sur ce PC.\n\nInstaller sur le disque Windows ?",
        ["UninstallRefusedSandbox"] = "Ceci est une version bac à sable. La désinstallation y est désactivée afin qu'un test ne puisse jamais supprimer le véritable Gestionnaire de mises à jour.",
        ["UninstallRefusedUnknownDir"] = "Impossible de déterminer où le Gestionnaire de mises à jour est installé, donc rien n'a été supprimé.",
        ["UninstallRefusedFeedFolder"] = "Désinstallation refusée : cette copie s'exécute depuis un dossier de versions ({0}), et non depuis une installation. La supprimer effacerait le flux de versions lui-même.",
        ["UninstallRefusedInsideFeed"] = "Désinstallation refusée : cette copie s'exécute depuis l'intérieur du flux de versions ({0}). La supprimer effacerait une version publiée.\n\nUtilisez « Installer sur ce PC » dans la fenêtre principale pour créer d'abord une véritable copie locale.",
        ["UninstallRefusedDriveRoot"] = "Désinstallation refusée : le Gestionnaire de mises à jour semble s'exécuter depuis la racine d'un disque ({0}).",
        ["UninstallRefusedLink"] = "Désinstallation refusée : le dossier d'installation contient un lien (jonction ou lien symbolique) à {0}. La suppression le suivrait. Supprimez d'abord le lien.",
        ["UninstallRefusedUserFolder"] = "Désinstallation refusée : le Gestionnaire de mises à jour se trouve dans un dossier personnel ({0}) et le supprimer effacerait tout le reste. Déplacez-le d'abord dans son propre dossier.",
        ["InstallLocallyButton"] = "Installer sur ce PC",
        ["RunningFromFeedBanner"] = "Le Gestionnaire de mises à jour s'exécute directement depuis le flux de versions ({0}), et non depuis une installation sur ce PC. Les mises à jour et la désinstallation ne peuvent pas fonctionner correctement ainsi.",
        ["InstallLocallyDone"] = "Le Gestionnaire de mises à jour a été installé dans {0} et va maintenant redémarrer depuis cet emplacement.",
        ["InstallLocallyFailed"] = "Impossible d'installer le Gestionnaire de mises à jour localement : {0}",
        ["CantFullReinstallSelf"] = "Impossible de réinstaller complètement la copie du Gestionnaire de mises à jour que vous exécutez actuellement. Fermez-la et utilisez une autre copie (ou utilisez Mettre à jour à la place) pour faire cela.",
        ["ConfirmFullReinstallBody"] = "Réinstaller complètement « {0} » vers la version {1} ?\n\nCeci supprime TOUT ce qui se trouve actuellement dans le dossier d'installation de l'application - pas seulement l'exécutable, mais aussi les paramètres, le cache, ou tout autre fichier laissé derrière - puis installe cette version fraîchement. Le dossier supprimé est déplacé vers backup\\ d'abord, pas supprimé, au cas où quelque chose serait réellement nécessaire.",
        ["ConfirmFullReinstallTitle"] = "Confirmer la réinstallation complète",
        ["CantDeleteSelf"] = "Impossible de supprimer la copie du Gestionnaire de mises à jour que vous exécutez actuellement. Fermez-la et utilisez une autre copie pour faire cela.",
        ["AppIsRunningDeleteConfirm"] = "« {0} » semble être en cours d'exécution. La fermer maintenant et réessayer la suppression ?",
        ["AppIsRunningInstallConfirm"] = "« {0} » semble être en cours d'exécution. La fermer maintenant et réessayer l'installation ?",
        ["AppIsRunningTitle"] = "L'application est en cours d'exécution",
        ["ScanDuplicatesPrompt"] = "L'analyse rapide vérifie les emplacements d'installation courants (rapide, quelques secondes).\n\nL'analyse complète vérifie chaque dossier sur chaque disque fixe (beaucoup plus lent - peut prendre plusieurs minutes - mais rien n'est manqué même si c'est à un endroit inattendu).\n\nOui = Analyse complète, Non = Analyse rapide, Annuler = ne pas analyser.",
        ["ScanDuplicatesTitle"] = "Rechercher les doublons",
        ["FullDiskScanStarting"] = "Démarrage de l'analyse complète du disque...",
        ["ScanningDuplicateInstalls"] = "Recherche d'installations en double...",
        ["NoDuplicatesFullScan"] = "Aucun doublon trouvé sur les disques fixes analysés.",
        ["NoDuplicatesQuickScan"] = "Aucun doublon trouvé dans les emplacements d'installation courants vérifiés (ce n'est pas une analyse complète du disque - utilisez l'option d'analyse complète, ou consultez le README pour savoir exactement ce qui est couvert).",
        ["ChooseBaseFolderDesc"] = "Choisissez un dossier de base - chaque application sélectionnée obtient son propre sous-dossier à l'intérieur",
        ["FirstReleaseNote"] = "Première version, enregistrée automatiquement par Rechercher de nouvelles applications.",
        ["RegisteredAs"] = "{0} : enregistrée comme « {1} » (v1.0.0)",
        ["RegisterFailed"] = "{0} : ÉCHEC - {1}",
        ["RegisterSkippedExists"] = "{0} : ignoré - un releases.json existe déjà pour « {1} » et n'a pas été modifié.",
        ["CouldntGetReleaseFileNamed"] = "Impossible d'obtenir le fichier de version pour « {0} » v{1} - {2}",
        ["InUseCouldntReplaceAfterRetry"] = "Le fichier est en cours d'utilisation et n'a pas pu être remplacé après plusieurs tentatives. Fermez ce qui l'utilise et réessayez.\n\nDétails : {0}",
        ["InstallStillFailedAfterClose"] = "L'installation a encore échoué après la fermeture de l'application :\n{0}",
        ["ChooseInstallLocationDesc"] = "Choisissez où installer « {0} » sur cet ordinateur",
        ["SkippedNoRelease"] = "{0} : ignorée (aucune version disponible à installer)",
        ["InstalledVersionResult"] = "{0} : {1} installée",
        ["FailedSeePreviousError"] = "{0} : ÉCHEC - voir l'erreur précédente",
        ["Installed"] = "Installée",
        ["NotInstalled"] = "Non installée",
        ["Yes"] = "Oui",
        ["AppExplorerSummary"] = "  {0} applications  |  {1} installées  |  {2} non installées",
        ["BugReports"] = "Rapports de bogues",
        ["BugReportsTitle"] = "Rapports de bogues",
        ["BugReportsHeading"] = "Rapports de bogues",
        ["BugReportsSubtitle"] = "Rapports d'incident de chaque machine, les plus récents en premier",
        ["BugReportsNone"] = "  Aucun rapport de bogue sur le NAS - rien n'a encore planté",
        ["BugReportsCount"] = "  {0} rapport(s)",
        ["StatusNotFound"] = "Non installée",
        ["StatusNoReleases"] = "Aucune version",
        ["StatusUpdateAvailable"] = "Mise à jour disponible",
        ["StatusUpToDate"] = "À jour",
        ["PinnedSuffix"] = "épinglée à {0}",
        ["PinMissingStatus"] = "Retenue : l'épingle {0} n'est pas dans le flux",
        ["SelfUpToDate"] = "Gestionnaire de mises à jour {0} — à jour",
        ["SelfUpdateAvailable"] = "Mettre à jour le Gestionnaire de mises à jour vers {0}",
        ["SelfUpdateStaging"] = "Gestionnaire de mises à jour {0} (test)",
        ["SelfUpdateUnknown"] = "Gestionnaire de mises à jour {0}",
        ["AppearanceLight"] = "Clair",
        ["AppearanceDark"] = "Sombre",
        ["PadCaption"] = "Manette",
        ["PadAuto"] = "Auto",
        ["PadOn"] = "Oui",
        ["PadOff"] = "Non",
        ["UpdateProgressTitle"] = "Mise à jour des applications",
        ["UpdateProgressDone"] = "Mises à jour terminées",
        ["RowWaiting"] = "En attente",
        ["RowUpdating"] = "Mise à jour...",
        ["RowUpdatingPct"] = "Mise à jour... {0} %",
        ["RowDone"] = "Terminé - maintenant v{0}",
        ["RowFailed"] = "Échec : {0}",
        ["RowSkipped"] = "Ignorée : {0}",
        ["RowRestarting"] = "Redémarrage du Gestionnaire pour terminer",
        ["ToolsHeading"] = "Outils",
        ["SelfUpdateReadyHeader"] = "prête - utilisez le bouton du Gestionnaire en haut",
        ["ConsentAllowObbetecSupportTo"] = "Autoriser le support Obbetec à aider avec les applications de cet ordinateur ?",
        ["ConsentClose"] = "Fermer",
        ["ConsentDecideLater"] = "Décider plus tard",
        ["ConsentIHaveReadAnd"] = "J'ai lu et j'accepte les conditions ci-dessus",
        ["ConsentNoThanks"] = "Non merci",
        ["ConsentRemoteSupport"] = "Assistance à distance",
        ["ConsentRemoteSupportCannotBe"] = "L'assistance à distance ne peut pas encore être activée : aucune clé de support n'a été trouvée sur le NAS.",
        ["ConsentTurnOnRemoteSupport"] = "Activer l'assistance à distance et accepter la partie E",
        ["ConsentYourChoiceCouldNot"] = "Votre choix n'a pas pu être enregistré sur cet ordinateur, l'assistance à distance n'a donc pas été activée. Vérifiez que le dossier de données d'App Updater est accessible en écriture, puis réessayez.",
        ["FnBootCheck"] = "Vérification au démarrage",
        ["FnBugReport"] = "Rapports de plantage",
        ["FnIconCache"] = "Cache des icônes",
        ["FnIcons"] = "Réparation des icônes",
        ["FnInstall"] = "Dernière installation",
        ["FnMachineStatus"] = "Rapport d'état de la machine",
        ["FnMigration"] = "Déplacement des réglages hors du disque système",
        ["FnNasSync"] = "Synchro NAS (toutes les 15 min)",
        ["FnRefresh"] = "Vérification des mises à jour",
        ["FnSelfUpdate"] = "Mise à jour d'App Updater",
        ["InstallLocAppUpdaterAndAll"] = "App Updater et tous ses fichiers (réglages, icônes, journaux) sont déplacés sur ce disque maintenant. Modifiable plus tard depuis la page État.",
        ["InstallLocAskMeLater"] = "Plus tard",
        ["InstallLocCIsTheWindows"] = "C: est le disque de Windows. App Updater et tous ses fichiers (réglages, icônes, journaux) y seront placés, et une réinitialisation ou réinstallation de Windows peut les effacer.\n\nUtiliser C: quand même ?",
        ["InstallLocChooseTheDriveFor"] = "Choisissez le disque pour App Updater",
        ["InstallLocGBFree"] = "{0:0} Go libres",
        ["InstallLocUseThisDrive"] = "Utiliser ce disque",
        ["InstallLocWhereShouldAppUpdater"] = "Où installer App Updater ?",
        ["InstallLocWindowsDrive"] = "  ·  disque Windows",
        ["MainFixNASNameLookup"] = "Corriger le nom du NAS",
        ["MainThereAreNoApps"] = "Il n'y a pas encore d'applications à analyser.",
        ["MainThereAreNoApps2"] = "Il n'y a pas encore d'applications à choisir.",
        ["MainThereAreNoApps3"] = "Il n'y a pas encore d'applications à vérifier.",
        ["MainThereAreNoOther"] = "Il n'y a pas d'autres applications à choisir : la liste de ce PC est gérée par votre administrateur.",
        ["McpPiAuthenticationRejectedCheckPairing"] = "Authentification refusée : vérifiez le code",
        ["McpPiAutomaticRestarts"] = "Redémarrages automatiques : ",
        ["McpPiChecked"] = "Vérifié : ",
        ["McpPiCopyPiPairingCode"] = "Copier le code MCP Pi",
        ["McpPiLinkAnotherPC"] = "Relier un autre PC…",
        ["McpPiMCPAuthenticatedAndResponding"] = "MCP authentifié et joignable",
        ["McpPiMCPNotResponding"] = "MCP ne répond pas",
        ["McpPiMCPPairingIsNot"] = "Appairage MCP non configuré",
        ["McpPiNoPCHasA"] = "Aucun PC n'a encore de dossier Homelab Link sur le NAS",
        ["McpPiPiPairingCodeCopied"] = "Code MCP Pi copié. Collez-le dans Homelab Link ou la configuration MCP. Traitez-le comme un mot de passe.",
        ["McpPiRestartPiMCP"] = "Redémarrer MCP Pi",
        ["McpPiRestartThePiMCP"] = "Redémarrer le MCP du Pi ? Les clients seront brièvement déconnectés.",
        ["McpPiStartPiMCP"] = "Démarrer MCP Pi",
        ["McpPiStarted"] = "Démarré : ",
        ["McpPiTheTokenFileMust"] = "Le fichier du jeton ne doit pas être un lien.",
        ["McpPiWillLinkItselfTo"] = "{0} se reliera tout seul au serveur MCP quand son App Updater est ouvert (environ 5 minutes).",
        ["NasNameDoneNowResolvesTo"] = "Terminé. {0} pointe maintenant vers {1}. Une sauvegarde du fichier hosts a été gardée à côté.",
        ["NasNameFixNASNameLookup"] = "Corriger la recherche du nom du NAS",
        ["NasNameNothingWasChanged"] = "Rien n'a été modifié.",
        ["NasNameResolvesNormallyOnThis"] = "{0} se résout normalement sur ce PC. Rien à corriger.",
        ["NasNameTailscaleDNSWasNot"] = "Le DNS de Tailscale n'a pas été modifié (code {0}).",
        ["NasNameDoneTailscaleDnsOn"] = "Terminé. Le DNS de Tailscale (le bloqueur de publicités du réseau) est activé sur ce PC et {0} fonctionne toujours.",
        ["NasNameTailscaleDNSRolledBack"] = "{0} ne se résolvait plus avec le DNS de Tailscale activé, il a donc été désactivé de nouveau. Rien d'autre n'a été modifié.",
        ["NasNameTailscaleDNSAccessLost"] = "Avec le DNS de Tailscale activé, ce PC n'arrivait plus à ouvrir le dossier des mises à jour ni son dossier de journaux sur {0}, il a donc été désactivé de nouveau. Rien d'autre n'a été modifié.",
        ["NasNameTailscaleDNSStillOn"] = "Avec le DNS de Tailscale activé, ce PC n'arrivait plus à ouvrir le dossier des mises à jour ni son dossier de journaux sur {0}, et sa désactivation a échoué (code {1}). App Updater réessaiera à son prochain démarrage.",
        ["NasNameTailscaleDNSAutoReverted"] = "Le dossier des mises à jour ou celui des journaux sur le NAS ne s'ouvrait plus après l'activation du DNS de Tailscale, il a donc été désactivé de nouveau.",
        ["NasNameTailscaleDNSUndone"] = "Le DNS de Tailscale est de nouveau désactivé sur ce PC.",
        ["NasNameTailscaleDNSFailSafe"] = "Les noms Internet ne se résolvaient plus avec le DNS de Tailscale activé (ses résolveurs ne répondent pas), il a donc été désactivé pour que ce PC continue de fonctionner. La question sera reposée plus tard, une fois qu'il répond.",
        ["NasNameUndoTailscaleQuestion"] = "Le DNS de Tailscale a été activé par App Updater sur ce PC. Le désactiver de nouveau ?",
        ["NasNameBusyTryLater"] = "App Updater est occupé à installer ou à mettre à jour. La question sera reposée plus tard.",
        ["NasNameTailscaleDNSTitle"] = "DNS Tailscale",
        ["NasNameUseTheTailnetAd"] = "Utiliser le bloqueur de publicités du réseau domestique via Tailscale sur ce PC ? Cela active le DNS de Tailscale et garde le nom du NAS fonctionnel (une ligne dans le fichier hosts de Windows, une copie de sauvegarde est conservée). Windows demandera l'approbation de l'administrateur.",
        ["NasNameTailscaleIsNotInstalled"] = "Tailscale n'est pas installé sur ce PC.",
        ["NasNameTheAdministratorPromptWas"] = "L'invite administrateur a été annulée, rien n'a été modifié.",
        ["NasNameTheHostsFileCould"] = "Le fichier hosts n'a pas pu être modifié (code {0}).",
        ["NasNameTheHostsLineWas"] = "La ligne hosts a été ajoutée mais le nom ne se résout toujours pas.",
        ["NasNameThisPCDoesNot"] = "Ce PC n'atteint pas le NAS sur le réseau domestique ({0}), il n'y a donc rien à corriger ici. Hors de chez vous, la route Tailscale est utilisée.",
        ["NasNameWindowsCannotLookUp"] = "Windows ne trouve pas le nom du NAS « {0} », alors que le NAS répond sur votre réseau domestique. C'est pourquoi \\\\{0} échoue dans l'Explorateur.\n\nCorrectif : ajouter une ligne au fichier hosts de Windows ({1} {0}). Une sauvegarde du fichier est conservée. Windows demandera l'approbation de l'administrateur.\n\nCorriger maintenant ?",
        ["PiHoleDown"] = "Pi-hole ne répond ni sur le réseau local ni sur Tailscale.",
        ["PiHoleOpen"] = "Ouvrir Pi-hole",
        ["PiHoleTitle"] = "Pi-hole (bloqueur de pubs réseau)",
        ["PiMcpTitle"] = "Serveur MCP Raspberry Pi",
        ["RemotePcsAllowed"] = "autorisé",
        ["RemotePcsAppUpdater"] = "App Updater",
        ["RemotePcsCollectLogs"] = "Collecter les journaux",
        ["RemotePcsComputer"] = "Ordinateur",
        ["RemotePcsDiagnose"] = "Diagnostiquer",
        ["RemotePcsNoPCHasTurned"] = "Aucun PC n'a encore activé l'assistance à distance.",
        ["RemotePcsNoValidScreenPairing"] = "{0} : aucun jumelage d'écran valide",
        ["RemotePcsNotSetUp"] = "non configuré",
        ["RemotePcsOffline"] = "hors ligne",
        ["RemotePcsOfflineAgo"] = "hors ligne (il y a {0})",
        ["RemotePcsOnline"] = "en ligne",
        ["RemotePcsOnlyTheMainPC"] = "Seul le PC principal peut envoyer des actions d'assistance - vue en lecture seule ici.",
        ["RemotePcsPickAPCFirst"] = "Choisissez d'abord un PC.",
        ["RemotePcsProblems"] = "Problèmes",
        ["RemotePcsRefresh"] = "Actualiser",
        ["RemotePcsRemoteDesktopAppNot"] = "Application Bureau à distance introuvable.",
        ["RemotePcsRemotePCs"] = "PC à distance",
        ["RemotePcsRequestSentWaitingFor"] = "Demande envoyée — en attente de {0}",
        ["RemotePcsStatus"] = "État",
        ["RemotePcsSupport"] = "Assistance",
        ["RemotePcsThatPCHasNot"] = "Ce PC n'a pas encore activé l'assistance à distance.",
        ["RemotePcsUpdateAll"] = "Tout mettre à jour",
        ["RemotePcsVerifyInstalls"] = "Vérifier les installations",
        ["RemotePcsViewScreen"] = "Voir l'écran",
        ["SelfStatusAbout"] = "Cet App Updater",
        ["SelfStatusAway"] = "injoignable d'ici (normal hors de chez vous)",
        ["SelfStatusAwayChecking"] = "Vérification du lecteur NAS et de Tailscale…",
        ["SelfStatusAwayNoTs"] = "Tailscale n'est pas installé sur ce PC.",
        ["SelfStatusAwayNote"] = "Le NAS n'est pas joignable d'ici. C'est normal hors de votre réseau domestique et rien n'est perdu : les mises à jour continuent de venir de GitHub, vos réglages sont mémorisés sur ce PC et vos lecteurs NAS se reconnectent d'eux-mêmes dès que le réseau domestique ou Tailscale est disponible.",
        ["SelfStatusAwayOn"] = "Tailscale est actif, mais le NAS n'a pas répondu - réessayez dans une minute (le NAS est peut-être éteint).",
        ["SelfStatusAwaySignedOut"] = "Tailscale est déconnecté - ouvrez Tailscale et reconnectez-vous.",
        ["SelfStatusAwayStopped"] = "Tailscale est éteint - appuyez sur Démarrer Tailscale ci-dessous pour retrouver le NAS.",
        ["SelfStatusChecked"] = "Vérifié à",
        ["SelfStatusChecking"] = "Vérification…",
        ["SelfStatusCurrent"] = "(à jour)",
        ["SelfStatusDisk"] = "Taille sur le disque",
        ["SelfStatusDown"] = "hors ligne",
        ["SelfStatusFunctions"] = "Fonctions",
        ["SelfStatusIncludes"] = "inclut",
        ["SelfStatusIssue"] = "joignable, avec un problème",
        ["SelfStatusLinkDrive"] = "Relier mon lecteur maintenant",
        ["SelfStatusLinkFailed"] = "Le lecteur n'a pas été relié : ",
        ["SelfStatusLinked"] = "Applications liées",
        ["SelfStatusLocation"] = "Exécuté depuis",
        ["SelfStatusLogsFolder"] = "Dossier des journaux",
        ["SelfStatusMcpActionFailed"] = "Le serveur MCP n'a pas démarré : ",
        ["SelfStatusMcpAddress2"] = "Adresse du serveur (inutile si vous collez le code d'appairage)",
        ["SelfStatusMcpFailed"] = "Le serveur MCP n'a pas été enregistré : ",
        ["SelfStatusMcpPair"] = "Copier le code d'appairage",
        ["SelfStatusMcpPairDone"] = "Code d'appairage copié. Sur l'autre PC, ouvrez Obbetec Homelab Link, choisissez « Link » et collez-le. Traitez-le comme un mot de passe.",
        ["SelfStatusMcpPairNone"] = "Définissez d'abord l'adresse et le jeton du serveur MCP (Définir le serveur MCP…).",
        ["SelfStatusMcpRemove"] = "Supprimer le serveur",
        ["SelfStatusMcpRestart"] = "Redémarrer le serveur MCP",
        ["SelfStatusMcpStart"] = "Démarrer le serveur MCP",
        ["SelfStatusMcpToken2"] = "Jeton, ou le code d'appairage copié sur l'ordinateur serveur",
        ["SelfStatusMissing"] = "manquant :",
        ["SelfStatusNasDrive"] = "Lecteur NAS : ",
        ["SelfStatusNasForget"] = "Oublier la connexion",
        ["SelfStatusNasLogin"] = "Connexion au NAS…",
        ["SelfStatusNasLoginDone"] = "Enregistré. Fermez et rouvrez App Updater pour utiliser la nouvelle connexion.",
        ["SelfStatusNasLoginFailed"] = "La connexion n'a pas été enregistrée : ",
        ["SelfStatusNasLoginHint"] = "Entrez le compte NAS propre à ce PC (par exemple pc-office) et son mot de passe. Ils sont enregistrés dans le Gestionnaire d'identification Windows de cet ordinateur uniquement - jamais dans un fichier. Redémarrez ensuite App Updater.",
        ["SelfStatusNasName"] = "Corriger le nom du NAS",
        ["SelfStatusNasPass"] = "Mot de passe",
        ["SelfStatusSweepLogs"] = "Balayer les journaux",
        ["SelfStatusSweepRemove"] = "Retirer les journaux balayés...",
        ["SweepOffline"] = "Le NAS est injoignable, aucun journal n'a donc été balayé. Réessayez quand ce PC est sur le réseau de la maison ou sur Tailscale.",
        ["SweepNone"] = "Aucun journal d'application n'a été trouvé en dehors des endroits déjà envoyés par App Updater.",
        ["SweepDone"] = "Balayage terminé : {0} fichier(s) de journal copié(s) sur le NAS, {1} déjà présent(s), {2} impossible(s) à copier.",
        ["SweepFailed"] = "Le balayage n'a pas pu copier {0} fichier(s) : {1}",
        ["SweepRemoveNothing"] = "Rien ne peut être retiré pour l'instant. Un fichier n'est retenu que s'il est bien sur le NAS, inchangé, vieux de plus d'une semaine, assez petit pour avoir été envoyé en entier, et non ouvert dans un programme.",
        ["SweepRemoveCancelled"] = "Rien n'a été retiré.",
        ["SweepRemoveTitle"] = "Retirer les journaux balayés",
        ["SweepRemoveQuestion"] = "{0} fichier(s) de journal, {1} Ko au total, sont bien sur le NAS (même contenu, vérifié à l'instant). Les mettre dans la corbeille de ce PC ? Vous pourrez toujours les restaurer.",
        ["SweepRemoveYes"] = "Mettre dans la corbeille",
        ["SweepRemoveNo"] = "Annuler",
        ["SweepRemoved"] = "{0} fichier(s) mis dans la corbeille.",
        ["SelfStatusNasTest"] = "Test d'accès au NAS",
        ["SelfStatusNasTestAdmin"] = "Avec le compte administrateur tout est ouvert - c'est normal tant que vous n'êtes pas connecté avec le compte de ce PC.",
        ["SelfStatusNasUser"] = "Nom d'utilisateur",
        ["SelfStatusNoData"] = "Pas encore de données",
        ["SelfStatusNoDataHint"] = "apparaît après la première actualisation",
        ["SelfStatusNotConfigured"] = "non configuré",
        ["SelfStatusNotInstalled"] = "non installée ici",
        ["SelfStatusOwnFolder"] = "Dossier de ce PC",
        ["SelfStatusRecheck"] = "Vérifier à nouveau",
        ["SelfStatusSetMcp"] = "Définir le serveur MCP…",
        ["SelfStatusSetToken"] = "Définir le jeton GitHub…",
        ["SelfStatusSources"] = "Sources de mise à jour",
        ["SelfStatusStartTailscale"] = "Démarrer Tailscale",
        ["SelfStatusTitle"] = "App Updater - état",
        ["SelfStatusTokenFailed"] = "Le jeton n'a pas été enregistré : ",
        ["SelfStatusTokenNoDrive"] = "Pas de second disque sur cet ordinateur - le jeton n'est jamais gardé sur le disque système.",
        ["SelfStatusTokenRemove"] = "Supprimer le jeton",
        ["SelfStatusTokenSave"] = "Enregistrer",
        ["SelfStatusUnknownVersion"] = "(version en cours illisible)",
        ["SelfStatusUp"] = "en ligne",
        ["SelfStatusVersion"] = "Version",
        ["SizeData"] = "Réglages et cache",
        ["SizeExe"] = "exe",
        ["SizeFull"] = "Taille totale (tout ce qui suit)",
        ["SizeHistory"] = "Versions publiées (ce PC publie)",
        ["SizeInstall"] = "Programme",
        ["SizeLegacy"] = "Anciennes données sur le disque système",
        ["SizeNoSecondDrive"] = "pas de second disque - conservés sur le disque système",
        ["SizeOnlyC"] = "seul un disque C: a été trouvé, les données sont gardées ici",
        ["SizeRuntime"] = "Runtime .NET (partagé)",
        ["SizeRuntimeNote"] = "requis par toutes les applis .NET Obbetec, installé une fois par Microsoft",
        ["SizeTotal"] = "Total d'App Updater",
        ["SupportClose"] = "Fermer",
        ["SupportOff"] = "Désactivé.",
        ["SupportOnObbetecSupportCan"] = "Activé — le support Obbetec peut aider avec les applications de ce PC.",
        ["SupportReadTheAgreement"] = "Lire le contrat",
        ["SupportRemoteSupport"] = "Assistance à distance",
        ["SupportRemoteSupportCouldNot"] = "L'assistance à distance n'a pas pu être désactivée : le réglage n'a pas pu être enregistré sur cet ordinateur.",
        ["SupportTurnOff"] = "Désactiver",
        ["SupportTurnOn"] = "Activer…",
        ["UpdRefusingReleaseItsFile"] = "Version {0} refusée : son chemin de fichier « {1} » n'est pas un chemin simple dans le dossier de version.",
        ["UpdRefusingToInstallV"] = "Installation refusée de « {0} » v{1} - le fichier ne correspond pas à son SHA-256 publié.\n\nPublié : {2}\nRéel :   {3}\n\nFichier : {4}\n\nRien n'a été installé. Si une réinstallation complète avait déplacé les anciens fichiers, ils ont été remis en place. Le fichier a été corrompu pendant le transfert ou remplacé après sa publication.",
        ["UpdRefusingToInstallV2"] = "Installation refusée de « {0} » v{1} - le fichier ne correspond pas à son SHA-256 publié.\n\nPublié : {2}\nRéel :   {3}\n\nFichier : {4}\n\nRien n'a été retiré du dossier installé. Le fichier a été corrompu pendant le transfert ou remplacé après sa publication.",
        ["UpdReleaseFileNotFound"] = "Fichier de version introuvable (ou le NAS ne répond pas) : {0}",
        ["UpdVHasNoPublished"] = "« {0} » v{1} n'a pas de SHA-256 publié ; le fichier installé n'a donc pas pu être vérifié. Il a tout de même été installé.",
        ["UpdatePromptANewVersionOf"] = "Une nouvelle version de {0} est prête.",
        ["UpdatePromptClosing"] = "Fermeture de {0}...",
        ["UpdatePromptInstalling"] = "Installation...",
        ["UpdatePromptIsStillBusySo"] = "{0} est encore occupé et n'a pas été fermé. Fermez-le vous-même, puis rouvrez-le pour le mettre à jour.",
        ["UpdatePromptLater"] = "Plus tard",
        ["UpdatePromptNoNotesForThis"] = "Aucune note pour cette version.",
        ["UpdatePromptTheUpdateCouldNot"] = "La mise à jour n'a pas pu être installée ; la version actuelle reste en place.\n\n{0}",
        ["UpdatePromptUpdateAvailable"] = "mise à jour disponible",
        ["UpdatePromptUpdateNow"] = "Mettre à jour",
        ["VerifyCouldNotReadThe"] = "Impossible de lire le fichier installé pour le vérifier ({0}). Rien n'indique de problème - réessayez.",
        ["VerifyCouldNotReadTo"] = "Impossible de lire « {0} » pour le vérifier ({1}). Rien n'indique de problème - réessayez.",
        ["VerifyMISMATCHInstalledFileS"] = "DIFFÉRENCE - le hash du fichier installé ne correspond pas à la v{0} publiée (transfert corrompu, ou fichier modifié après l'installation). Une réinstallation est recommandée.",
        ["VerifyMISMATCHTheInstalledFile"] = "DIFFÉRENCE - le fichier installé « {0} » ne correspond pas à la v{1} publiée. Une réinstallation est recommandée.",
        ["VerifyMISSINGTheInstalledFile"] = "MANQUANT - le fichier « {0} » enregistré pour la v{1} est absent. Une réinstallation est recommandée.",
        ["VerifyNoRecordedHashFor"] = "Aucun hash enregistré pour cette version - vérification impossible (enregistrée avant l'ajout de la vérification).",
        ["VerifyNotInstalledOnThis"] = "Non installé sur cet ordinateur.",
        ["VerifyOKMatchesPublishedV"] = "OK - correspond à la v{0} publiée.",
        ["VerifyRefusingToInstallV"] = "Installation refusée de « {0} » v{1} - cette version a été publiée sans SHA-256 ; le fichier ne peut pas être vérifié. Rien n'a été installé. Republiez la version avec son hash enregistré.",
        ["VerifyRefusingToInstallV2"] = "Installation refusée de « {0} » v{1} - le fichier « {2} » est à côté de la version mais ne figure pas dans sa liste de fichiers publiée.\n\nFichier : {3}\n\nRien n'a été installé. Les fichiers compagnons sont copiés dans l'installation puis exécutés ; un fichier ajouté après la publication n'est donc pas approuvé.",
        ["VerifyRefusingToInstallV3"] = "Installation refusée de « {0} » v{1} - le fichier compagnon « {2} » ne correspond pas à son SHA-256 publié.\n\nPublié : {3}\nRéel :   {4}\n\nFichier : {5}\n\nRien n'a été installé. Les fichiers compagnons (scripts de lancement) sont copiés dans l'installation puis exécutés ; un fichier remplacé est aussi dangereux qu'un exe remplacé.",
        ["NavBug"] = "Signaler un bug",
        ["NavTools"] = "Outils",
        ["ToolsTitle"] = "App Updater - outils",
        ["BugTitle"] = "Signaler un bug",
        ["BugSubtitle"] = "Dites-nous ce qui ne va pas - le rapport est enregistré sur le NAS et lu plus tard",
        ["BugHint"] = "Les problèmes de votre ordinateur lui-même (lenteur, plantages, pilotes, réseau, son) sont aussi bienvenus - choisissez « Mon ordinateur » ci-dessous. Décrivez ce qui s'est passé et ce que vous attendiez. Les images et vidéos peuvent montrer des informations privées - joignez seulement ce que vous acceptez de partager. Images jusqu'à 25 Mo ; jusqu'à 3 vidéos par rapport, 500 Mo chacune (d'autres peuvent être ajoutées ensuite). Les programmes et les scripts ne sont pas acceptés. Les rapports sont supprimés automatiquement après 30 jours.",
        ["BugWhichApp"] = "De quelle application, ou de votre ordinateur, s'agit-il ?",
        ["BugAppPc"] = "Mon ordinateur (pas une application)",
        ["BugAppOther"] = "Autre / je ne sais pas",
        ["BugWhat"] = "Que s'est-il passé ?",
        ["BugPictures"] = "Images et vidéos (tout type, facultatif)",
        ["BugAddImages"] = "Ajouter des images...",
        ["BugPaste"] = "Coller l'image",
        ["BugRemove"] = "Retirer",
        ["BugSend"] = "Envoyer",
        ["BugFilterImages"] = "Images",
        ["BugFilterAll"] = "Tous les fichiers",
        ["BugFileMissing"] = "Ce fichier est introuvable.",
        ["BugFileTooBig"] = "{0} dépasse {1} Mo et n'a pas été ajouté.",
        ["BugSent"] = "Envoyé - merci. Le rapport est enregistré sur le NAS. Numéro du rapport : {0}",
        ["BugQueued"] = "Enregistré sur ce PC. Il sera envoyé dès que le NAS répondra. Numéro du rapport : {0}",
        ["BugFailed"] = "Le rapport n'a pas pu être enregistré. Réessayez.",
        ["BugPasteNone"] = "Il n'y a pas d'image dans le presse-papiers.",
        ["BugAttached"] = "{0} fichier(s) joint(s)",
        ["BugSending"] = "Envoi...",
        ["BugReportRowApp"] = "Rapport de bug",
        ["BugReportOpenFolder"] = "Ouvrir le dossier",
        ["BugReportPictures"] = "Images de ce rapport :",
        ["BugAddVideos"] = "Ajouter des vidéos...",
        ["BugFilterVideos"] = "Vidéos",
        ["BugDiscard"] = "Abandonner ce rapport ? Ce que vous avez saisi et joint sera perdu.",
        ["FnBugDrop"] = "Rapports de bug",
        ["BugRefusedProgram"] = "Ceci ressemble à un programme ou à un script, pas à une image ou une vidéo : il n'a pas été ajouté.",
        ["BugRefusedUnknown"] = "Ce type de fichier n'est pas une image ou une vidéo acceptée.",
        ["BugRefusedEmpty"] = "Le fichier est vide.",
        ["BugRefusedPicture"] = "L'image n'a pas pu être lue en toute sécurité : elle n'a pas été ajoutée.",
        ["BugRefusedTooLarge"] = "L'image contient trop de pixels pour être traitée en toute sécurité.",
        ["BugVideoLimit"] = "Limite de vidéos pour un rapport atteinte ({0}). Envoyez ce rapport, puis utilisez « Ajouter à un rapport déjà envoyé » pour en joindre d'autres.",
        ["BugPictureLimit"] = "Limite d'images pour un rapport atteinte ({0}). Envoyez ce rapport, puis ajoutez-en ensuite.",
        ["BugMoreFull"] = "Ce rapport a atteint sa limite de fichiers supplémentaires.",
        ["BugDayLimit"] = "Trop de rapports depuis ce PC aujourd'hui. Réessayez demain.",
        ["BugNoText"] = "Décrivez d'abord le problème.",
        ["BugMoreMissing"] = "Ce rapport est introuvable sur ce PC.",
        ["BugCounts"] = "Images : {0}    Vidéos : {1} sur {2} par rapport",
        ["BugAddMoreButton"] = "Ajouter à un rapport déjà envoyé...",
        ["BugMoreTitle"] = "Ajouter au rapport {0}",
        ["BugMoreWhat"] = "Informations supplémentaires (facultatif)",
        ["BugMoreHint"] = "Ces fichiers sont ajoutés à votre rapport précédent (qui est ainsi conservé 30 jours de plus) ; rien n'y est modifié. Les images et vidéos peuvent montrer des informations privées - joignez seulement ce que vous acceptez de partager.",
        ["BugMoreSent"] = "Ajouté au rapport {0} - merci.",
        ["BugMoreQueued"] = "Enregistré sur ce PC pour le rapport {0}. Il sera envoyé dès que le NAS répondra.",
        ["BugRefusedList"] = "Non ajouté :",
        ["BugChooseTitle"] = "Quel rapport ?",
        ["BugChooseHint"] = "Choisissez un des rapports envoyés depuis ce PC",
        ["BugChooseNone"] = "Aucun rapport de ce PC n'a été trouvé.",
        ["BugChooseQueued"] = "(en attente d'envoi)",
        ["BugColWhen"] = "Envoyé",
        ["BugColText"] = "Ce que vous avez écrit",
        ["BugChoose"] = "Choisir",
        ["BugTermsTitle"] = "Signaler un bug - conditions",
        ["BugTermsHeading"] = "Veuillez lire et accepter le contrat (il comprend la partie E, signaler un bug)",
        ["BugTermsHeadingStart"] = "Le contrat et les conditions de signalement de bugs (partie E) : à lire et accepter",
        ["BugTermsDecline"] = "Pas maintenant",
        ["BugTermsAgree"] = "J'accepte",
        ["BugTermsFull"] = "Lire le contrat complet...",
        ["BugTermsButton"] = "Conditions...",
    };

    /// <summary>
    /// Says where a text sits on screen, and is used only to break ties between keys that share a
    /// text. Column is used for ListView headers and Cell for ListView cells. Control covers
    /// everything else: control text, placeholders and menu items.
    /// </summary>
    private enum Where { Control, Column, Cell }

    /// <summary>
    /// Looks the key up in the current language's table on every call, so the first call after a
    /// live switch already returns the new language. A missing key comes back unchanged, so a
    /// misspelled key appears on screen as its own name rather than throwing. Templates come back
    /// as stored, with their {n} placeholders still in them.
    /// </summary>
    public static string T(string key) => (IsFrench ? Fr : En).TryGetValue(key, out var s) ? s : key;

    /// <summary>For text built in code rather than in a .Designer file (status lines, dynamic job descriptions, confirm dialogs).</summary>
    public static string Pick(string en, string fr) => IsFrench ? fr : en;
}
