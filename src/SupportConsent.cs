using System.Text.Json;

namespace AppUpdater;

/// <summary>The user's answer to remote support (Part D), kept in its own small file in the
/// profile's state directory like <see cref="BugConsent"/>. Turning support on pins the admin
/// public key published at that moment: only requests signed with that key are ever run.</summary>
public sealed class SupportConsent
{
    /// <summary>The wording version the answer was given to. Remote support and Part E are one
    /// agreement (SupportEula), so they share BugConsent's version: a changed text asks again
    /// before support continues (G2).</summary>
    public int Version { get; set; }
    /// <summary>True only after "Turn on remote support and accept Part E".</summary>
    public bool Enabled { get; set; }
    /// <summary>"Decide later": no answer yet, only a pause of the start-up prompt.</summary>
    public bool Deferred { get; set; }
    /// <summary>The admin public key (base64 SPKI) pinned when support was turned on; "" when off.</summary>
    public string AdminPublicKey { get; set; } = "";
    public DateTime DecidedUtc { get; set; }
    public string AppVersion { get; set; } = "";
    public string User { get; set; } = "";
    public string Machine { get; set; } = "";

    /// <summary>How long "Decide later" keeps the start-up prompt away, so a PC that starts App
    /// Updater at every boot is not asked at every boot.</summary>
    internal static readonly TimeSpan DeferFor = TimeSpan.FromDays(7);

    /// <summary>Null when there is no data root: then there is no answer, and nothing can be saved.</summary>
    private static string? FilePath
    {
        get
        {
            var root = DataDir.Root;
            return root == null ? null : Path.Combine(AppProfile.StateDir(root), "support-consent.json");
        }
    }

    /// <summary>The stored answer, or null when there is none or it cannot be read.</summary>
    public static SupportConsent? Load()
    {
        var path = FilePath;
        if (path == null || !File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<SupportConsent>(File.ReadAllText(path)); }
        catch (Exception ex)
        {
            // An unreadable answer counts as none: support stays off and the prompt asks again.
            Console.Error.WriteLine("support consent unreadable: " + ex.Message);
            return null;
        }
    }

    /// <summary>True only when this user turned support on for the current wording and a key
    /// was pinned. Read on every call, so turning it off takes effect at once (D5).</summary>
    public static bool IsEnabled()
    {
        var c = Load();
        return c != null && c.Enabled && c.Version == BugConsent.WordingVersion
               && c.User == Environment.UserName && c.AdminPublicKey.Length > 0;
    }

    /// <summary>True when the start-up prompt should be shown: no answer by this user to the
    /// current wording, unless "Decide later" was chosen less than <see cref="DeferFor"/> ago.
    /// "No thanks" is an answer and stops the prompt.</summary>
    public static bool ShouldPrompt()
    {
        var c = Load();
        if (c == null || c.Version != BugConsent.WordingVersion || c.User != Environment.UserName) return true;
        return c.Deferred && DateTime.UtcNow - c.DecidedUtc >= DeferFor;
    }

    /// <summary>Turns remote support on with <paramref name="adminPublicKey"/> pinned, and accepts
    /// Part E with it (the button reads "Turn on remote support and accept Part E"). False when
    /// there is no key or either answer could not be saved; support is then not on.</summary>
    public static bool Accept(string adminPublicKey)
    {
        adminPublicKey = adminPublicKey.Trim();
        if (adminPublicKey.Length == 0) return false;
        // Part E first: if it cannot be saved, support is not turned on either.
        return BugConsent.Record(true) && Save(enabled: true, deferred: false, adminPublicKey);
    }

    /// <summary>Turns remote support off (also the "No thanks" answer): blocks every signed
    /// request at once and forgets the pinned key. False when it could not be saved.</summary>
    public static bool TurnOff() => Save(enabled: false, deferred: false, "");

    /// <summary>"Decide later": support stays off and the prompt comes back after
    /// <see cref="DeferFor"/>. False when it could not be saved.</summary>
    public static bool Defer() => Save(enabled: false, deferred: true, "");

    private static bool Save(bool enabled, bool deferred, string adminPublicKey)
    {
        var path = FilePath;
        if (path == null) return false;
        try
        {
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(new SupportConsent
            {
                Version = BugConsent.WordingVersion,
                Enabled = enabled,
                Deferred = deferred,
                AdminPublicKey = adminPublicKey,
                DecidedUtc = DateTime.UtcNow,
                AppVersion = BugConsent.CurrentAppVersion,
                User = Environment.UserName,
                Machine = Environment.MachineName,
            }, Json));
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("support consent not saved: " + ex.Message);
            return false;
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
