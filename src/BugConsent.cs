using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppUpdater;

/// <summary>The user's answer to whether failure reports may be shared, kept in its own small
/// file in the profile's state directory. It records when it was given, against which wording,
/// by whom and on which machine.</summary>
public sealed class BugConsent
{
    /// <summary>Incremented whenever the wording users are shown changes in a way that would make
    /// an earlier answer not representative of an informed one. The prompt asks again when the
    /// stored version differs.</summary>
    public const int CurrentVersion = 5;

    /// <summary>
    /// A file without this field reads back as 0, which never equals the wording version, so that
    /// answer is asked for again.
    /// </summary>
    public int    Version    { get; set; }
    public bool   Accepted   { get; set; }
    public DateTime DecidedUtc { get; set; }
    public string AppVersion { get; set; } = "";
    public string User       { get; set; } = "";
    public string Machine    { get; set; } = "";

    /// <summary>The running application's version, recorded with each answer.</summary>
    internal static string CurrentAppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
    /// <summary>The wording version an answer is recorded against, so a consent given to other
    /// wording is not treated as consent to what is shown now.</summary>
    internal static int    WordingVersion => CurrentVersion;

    /// <summary>
    /// Null when there is no data root. Load then reports no answer, and Record reports failure.
    /// </summary>
    private static string? FilePath
    {
        get
        {
            var root = DataDir.Root;
            return root == null ? null : Path.Combine(AppProfile.StateDir(root), "bug-consent.json");
        }
    }

    public static BugConsent? Load()
    {
        var path = FilePath;
        if (path == null || !File.Exists(path)) return null;
        // A file holding only the JSON literal null also yields null here, so it counts as no
        // answer.
        try { return JsonSerializer.Deserialize<BugConsent>(File.ReadAllText(path)); }
        catch (Exception ex)
        {
            // Treated as absent: an unreadable answer is asked for again.
            Console.Error.WriteLine("bug consent unreadable: " + ex.Message);
            return null;
        }
    }

    /// <summary>True only when the user has accepted <i>this</i> wording. A declined answer
    /// reads as false here.
    /// Bound to the person who answered: one user's answer never decides another's reports.</summary>
    public static bool IsAccepted()
    {
        // The file is read on every call, so an answer just recorded takes effect at once.
        var c = Load();
        // The user name is compared exactly, case included, so a name that differs only in case
        // counts as another user.
        return c != null && c.Accepted && c.Version == WordingVersion
                         && c.User == Environment.UserName;
    }

    /// <summary>True when the application start should put the dialog up: there is no answer on
    /// disk, the wording has changed since it was given, or it was given by another user. Yes and
    /// No both count as answers — declining is a decision, and the prompt must not ask twice.</summary>
    public static bool ShouldPromptAtStart()
    {
        var c = Load();
        // Accepted is not checked here, so a declined answer to the current wording by the same
        // user also stops the prompt.
        return c == null || c.Version != WordingVersion || c.User != Environment.UserName;
    }

    /// <summary>Record an answer. Returns false if it could not be written — a consent the user
    /// gave but that did not stick is reported, not swallowed.</summary>
    public static bool Record(bool accepted)
    {
        var path = FilePath;
        if (path == null) return false;
        try
        {
            // The state directory may not exist yet; creating it does nothing when it already
            // does.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(new BugConsent
            {
                Version    = WordingVersion,
                Accepted   = accepted,
                DecidedUtc = DateTime.UtcNow,
                AppVersion = CurrentAppVersion,
                User       = Environment.UserName,
                Machine    = Environment.MachineName,
            }, Json));
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("bug consent not saved: " + ex.Message);
            return false;
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
