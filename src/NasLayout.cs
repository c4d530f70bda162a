using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// NAS layout v2 - one pin folder per PC, holding its feed, its data and its config.
/// A PC is on v2 once its own pin folder carries the marker config\new-layout.txt.
/// Until then both layouts are tried; unreachable shares fall back to the v1 layout.
/// </summary>
public static class NasLayout
{
	/// <summary>
	/// Every NAS probe runs on a worker task and waits at most this long, so an unreachable share
	/// cannot hang the caller. A timeout counts as "absent", but the task keeps running in the
	/// background.
	/// </summary>
	private static readonly TimeSpan Cap = TimeSpan.FromSeconds(2);
	/// <summary>
	/// A single cache serves three key shapes: "nasRoot|host" for IsMigrated, "pcs|hostRoot|share"
	/// for OnPcsShare and "own|root" for IsOwnFeedRoot. A false answer caused by a timeout is
	/// cached too, and it stays until ResetCache.
	/// </summary>
	private static readonly Dictionary<string, bool> MigratedCache = new(StringComparer.OrdinalIgnoreCase);
	private static readonly object CacheLock = new();

	// Fixed pin folder names for known PCs.
	private static readonly Dictionary<string, string> ShareNames = new(StringComparer.OrdinalIgnoreCase)
	{
		["PRIMARY-LAPTOP"] = "Primary_Laptop",
		["SECONDARY-LAPTO"] = "Pc-Secondary",
		["SECONDARY-LAPTOP"] = "Pc-Secondary",
	};

	// Map for app folders that changed name.
	private static readonly Dictionary<string, string> AppIds = new(StringComparer.OrdinalIgnoreCase)
	{
		["RemoteDesktop"] = "remote-desktop-app",
	};

	/// <summary>Log folder name, beside the PC folders on the host root.</summary>
	public const string LogsShareName = "Obbetec App logs";

	public const string CentralShareName = "_releases";

	/// <summary>
	/// Only the file's presence is checked. Its content is never read.
	/// </summary>
	public const string MarkerFile = "new-layout.txt";

	/// <summary>Folder holding the PCs' pin folders on v2.</summary>
	public const string PcsShareName = "PCs";

	/// <summary>\\server\share\_release -> \\server.</summary>
	public static string HostRoot(string nasRoot)
	{
		// Trailing separators are removed so that a trailing slash does not count as an extra
		// level.
		string r = nasRoot.TrimEnd('\\', '/');
		if (r.StartsWith(@"\\", StringComparison.Ordinal))
		{
			// "\\server\share\_release" becomes "server\share\_release" after the trim. The first
			// segment gives "\\server".
			return @"\\" + r.TrimStart('\\').Split('\\')[0];
		}
		// A local path goes up two levels: "D:\nas\share\_release" gives "D:\nas". A root with no
		// parent is returned as it is.
		return Path.GetDirectoryName(Path.GetDirectoryName(r)) ?? r;
	}

	/// <summary>A PC's pin folder on the NAS.</summary>
	public static string MachineShare(string nasRoot, string host)
	{
		string pc = MachineStatusService.SafeHostname(host);
		// Known PCs keep their fixed pin folder; a 'top-level-folder.txt' does not move them.
		if (ShareNames.TryGetValue(pc, out string? own)) { return own; }
		// Every other PC: its 'top-level-folder.txt' wins, falling back to the host name.
		try
		{
			string pointer = Path.Combine(nasRoot, "_machines", pc, "top-level-folder.txt");
			var topTask = Task.Run(() => File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : null);
			// The pointer is used only when it is read within the cap and passes
			// IsPlainFolderName. Wait is checked first, so Result is never read on a timeout.
			if (topTask.Wait(Cap) && RemoteReleasesService.IsPlainFolderName(topTask.Result))
			{ return topTask.Result!; }
		}
		catch { }
		return ShareNames.TryGetValue(pc, out string? byName) ? byName : pc;
	}

	/// <summary>Current folder name for an application inside the app logs folder.</summary>
	public static string NormalizeAppId(string appId) => AppIds.TryGetValue(appId, out string? current) ? current : appId;

	public static string NewLogsRoot(string nasRoot) => Path.Combine(HostRoot(nasRoot), LogsShareName);

	/// <summary>
	/// Has this PC committed to the v2 layout? It has exactly when its own pin folder carries
	/// the marker. The answer is cached per feed root and host.
	/// </summary>
	public static bool IsMigrated(string nasRoot, string host)
	{
		string cacheKey = nasRoot + "|" + host;
		lock (CacheLock)
		{
			// The lock is not held while probing. Two threads can both miss the cache and both
			// probe, and the last write wins.
			if (MigratedCache.TryGetValue(cacheKey, out bool cm)) { return cm; }
		}
		bool migrated = false;
		try
		{
			// PcDir probes PCs\<share> first and otherwise looks for the flat
			// \\server\<share>\config marker, so a marker in either place counts. A cold call can
			// make three capped probes (pointer, PCs marker, marker), which is about 6 s at worst.
			string marker = Path.Combine(PcDir(HostRoot(nasRoot), MachineShare(nasRoot, host)),
				"config", MarkerFile);
			var migTask = Task.Run(() => File.Exists(marker));
			migrated = migTask.Wait(Cap) && migTask.Result;
		}
		catch { /* unreachable share -> read AND write the v1 way. */ }
		lock (CacheLock) { MigratedCache[cacheKey] = migrated; }
		return migrated;
	}

	/// <summary>Is a share one of the PCs' pin folders, i.e. does PCs\&lt;share&gt; carry the marker?</summary>
	public static bool OnPcsShare(string hostRoot, string share)
	{
		string cacheKey = "pcs|" + hostRoot + "|" + share;
		lock (CacheLock)
		{
			if (MigratedCache.TryGetValue(cacheKey, out bool cm)) { return cm; }
		}
		bool ok = false;
		try
		{
			string marker = Path.Combine(hostRoot, PcsShareName, share,
				"config", MarkerFile);
			var pcsTask = Task.Run(() => File.Exists(marker));
			ok = pcsTask.Wait(Cap) && pcsTask.Result;
		}
		catch { }
		lock (CacheLock) { MigratedCache[cacheKey] = ok; }
		return ok;
	}

	/// <summary>\\server\PCs\&lt;share&gt; on v2, the old flat \\server\&lt;share&gt; until then.</summary>
	public static string PcDir(string hostRoot, string share)
	{
		// A PCs\<share> folder without the marker is ignored and the flat \\server\<share> is used
		// instead.
		return OnPcsShare(hostRoot, share) ? Path.Combine(hostRoot, PcsShareName, share) : Path.Combine(hostRoot, share);
	}

	/// <summary>
	/// Without this, cached answers, including timeout falses, last for the life of the process.
	/// </summary>
	internal static void ResetCache() { lock (CacheLock) { MigratedCache.Clear(); } }

	/// <summary>\\server\&lt;logs&gt;\&lt;app&gt;\&lt;share&gt;</summary>
	public static string AppLogDir(string nasRoot, string appId, string host)
	{
		// For example, "RemoteDesktop" on a PC whose safe name is SECONDARY-LAPTOP gives
		// \\server\Obbetec App logs\remote-desktop-app\Pc-Secondary.
		return Path.Combine(NewLogsRoot(nasRoot), NormalizeAppId(appId), MachineShare(nasRoot, host));
	}

	/// <summary>
	/// Runs the NAS operations this PC depends on and prints each result. Returns 0 when all pass.
	/// </summary>
	public static int LiveCheck()
	{
		int fails = 0;
		void Check(bool ok, string what) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (!ok) { fails++; } }
		try
		{
			// The root is re-resolved before NasReleasesRoot is read, so every check runs against
			// the current feed.
			RemoteReleasesService.TryReResolveNasShareRoot(true);
			string nasRoot = RemoteReleasesService.NasReleasesRoot;
			string host = MachineStatusService.SafeHostname(Environment.MachineName);
			Console.WriteLine("feed=" + nasRoot + " host=" + host);

			// 1. the feed itself.
			Check(File.Exists(Path.Combine(nasRoot, "manifest.json")), "feed manifest readable");

			// 2. this PC's own pin folder.
			string share = MachineShare(nasRoot, host);
			Console.WriteLine("share=" + share + " root=" + HostRoot(nasRoot));
			Check(Directory.Exists(ShareDir(nasRoot, host)), "own share exists");

			// 3. the v2 layout marker and config.
			Check(IsMigrated(nasRoot, host), "marker config\\new-layout.txt present (this PC is on the new layout)");
			Check(File.Exists(Path.Combine(ShareDir(nasRoot, host), "config", "entitlements.txt")), "config\\entitlements.txt readable");

			// 4. write + read in its own pin folder and log folder.
			string probe = Path.Combine(ShareDir(nasRoot, host), ".selftest-probe");
			// Any exception from here on ends the run with a single extra FAIL, and the remaining
			// checks are skipped.
			File.WriteAllText(probe, "x");
			Check(File.ReadAllText(probe) == "x", "write + read in own share");
			File.Delete(probe);
			string logDir = AppLogDir(nasRoot, "appupdater", host);
			// This creates the app log folder on the NAS as a side effect of the check.
			Directory.CreateDirectory(logDir);
			string lp = Path.Combine(logDir, ".selftest-probe");
			File.WriteAllText(lp, "x");
			Check(File.ReadAllText(lp) == "x", "write + read in " + logDir);
			File.Delete(lp);

			// 5. the feed this PC is configured to read answers.
			string? own = OwnReleaseRoot(nasRoot, host);
			Check(own != null, "own feed " + NewPcReleaseRoot(nasRoot, share) + " answers");
			if (own != null)
			{
				// Anything the local releases have that this PC's feed is behind on.
				string? local = ManifestService.FindReleasesRoot();
				if (local == null) { Console.WriteLine("SKIP no local _releases to compare with"); }
				else
				{
					var behind = MirrorBehind(local, own);
					// Only the first five lagging apps are printed.
					Check(behind.Count == 0, behind.Count == 0
						? "own feed is as new as local _releases"
						: "own feed is behind: " + string.Join("; ", behind.Take(5)));
				}
			}
		}
		catch (Exception ex) { Console.WriteLine("FAIL exception: " + ex.Message); fails++; }
		Console.WriteLine(fails == 0 ? "ALL PASS" : $"{fails} FAILED");
		// The exit code is 0 or 1, never the number of failures.
		return fails == 0 ? 0 : 1;
	}

	/// <summary>
	/// This PC publishes releases exactly when it has a local releases root holding at least one app.
	/// </summary>
	public static bool IsPublisherPc()
	{
		try
		{
			string? root = ManifestService.FindReleasesRoot();
			// Any error reading local releases counts as "not a publisher".
			return root != null && ManifestService.CountApps(root) > 0;
		}
		catch { return false; }
	}

	/// <summary>The share name this machine has by default.</summary>
	public static string DefaultShare(string host)
	{
		string pc = MachineStatusService.SafeHostname(host);
		return ShareNames.TryGetValue(pc, out string? s) ? s : pc;
	}

	/// <summary>
	/// Is nasRoot a PC's own _release folder, i.e. does its parent folder carry the marker?
	/// </summary>
	public static bool IsOwnFeedRoot(string nasRoot)
	{
		try
		{
			string root = nasRoot.TrimEnd('\\', '/');
			// Any other last segment returns false without a probe and without a cache entry.
			if (!string.Equals(Path.GetFileName(root), "_release", StringComparison.OrdinalIgnoreCase)) { return false; }
			string? parent = Path.GetDirectoryName(root);
			if (parent == null) { return false; }
			string cacheKey = "own|" + root;
			lock (CacheLock)
			{ if (MigratedCache.TryGetValue(cacheKey, out bool cm)) { return cm; } }
			string marker = Path.Combine(parent, "config", MarkerFile);
			var ownTask = Task.Run(() => File.Exists(marker));
			bool own = ownTask.Wait(Cap) && ownTask.Result;
			lock (CacheLock) { MigratedCache[cacheKey] = own; }
			return own;
		}
		catch { return false; }
	}

	/// <summary>
	/// Entitlements, pin files etc: the own feed's config folder, or the machine's folder
	/// under _machines on the feed.
	/// </summary>
	public static string MachineFile(string nasRoot, string host, string fileName)
	{
		// For example, \\server\PCs\Pc-A\_release with entitlements.txt gives
		// \\server\PCs\Pc-A\config\entitlements.txt.
		return IsOwnFeedRoot(nasRoot)
			? Path.Combine(Path.GetDirectoryName(nasRoot.TrimEnd('\\', '/')) ?? nasRoot, "config", fileName)
			: Path.Combine(nasRoot, "_machines", MachineStatusService.SafeHostname(host), fileName);
	}

	/// <summary>
	/// The config files a machine folder holds. Used to mirror config down and to drop files the NAS no longer has.
	/// </summary>
	private static bool IsConfigFile(string name) =>
		name.Equals("entitlements.txt", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("language.txt", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("theme.txt", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("appearance.txt", StringComparison.OrdinalIgnoreCase) ||
		name.Equals("top-level-folder.txt", StringComparison.OrdinalIgnoreCase) ||
		name.EndsWith("-pin.txt", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Make a config folder exactly match the NAS copy - copy over a changed file, delete one
	/// the NAS no longer has. Returns the number of files changed.
	/// </summary>
	public static int MirrorConfig(string sourceDir, string configDir)
	{
		// A missing or unreachable source returns before any local file is touched, so local
		// config survives a NAS outage. A source that exists but holds no config files deletes
		// every local config file.
		if (!Directory.Exists(sourceDir)) { return 0; }
		Directory.CreateDirectory(configDir);
		int n = 0;
		Dictionary<string, string> src = Directory.GetFiles(sourceDir)
			.Where(f => IsConfigFile(Path.GetFileName(f)))
			.ToDictionary(f => Path.GetFileName(f), f => f, StringComparer.OrdinalIgnoreCase);
		foreach (var (name, srcPath) in src)
		{
			string dstPath = Path.Combine(configDir, name);
			// Files are compared byte for byte and timestamps are ignored, so an unchanged file is
			// never rewritten or counted.
			if (!File.Exists(dstPath)
				|| !File.ReadAllBytes(dstPath).AsSpan().SequenceEqual(File.ReadAllBytes(srcPath)))
			{
				File.Copy(srcPath, dstPath, overwrite: true);
				n++;
			}
		}
		// Delete anything the NAS no longer has.
		foreach (string dst in Directory.GetFiles(configDir))
		{
			string fileName = Path.GetFileName(dst);
			// Only names IsConfigFile accepts are deleted. Any other file in configDir is left
			// alone.
			if (IsConfigFile(fileName) && !src.ContainsKey(fileName))
			{
				File.Delete(dst);
				n++;
			}
		}
		return n;
	}

	/// <summary>
	/// The newer of the flat _machines status.json and the copy under the PC's own _release feed.
	/// </summary>
	public static string? NewestStatusFile(string flatNasRoot, string host)
	{
		string pc = MachineStatusService.SafeHostname(host);
		string flat = Path.Combine(flatNasRoot, "_machines", pc, "status.json");
		string? best = File.Exists(flat) ? flat : null;
		try
		{
			string under = Path.Combine(NewPcReleaseRoot(flatNasRoot, MachineShare(flatNasRoot, host)),
				"_machines", pc, "status.json");
			// The check is strictly newer, so on equal write times the flat copy is kept.
			if (File.Exists(under) && (best == null || File.GetLastWriteTimeUtc(under) > File.GetLastWriteTimeUtc(best)))
			{ best = under; }
		}
		catch { }
		return best;
	}

	/// <summary>A PC's release feed - the _release folder inside its pin folder.</summary>
	public static string NewPcReleaseRoot(string nasRoot, string folderName) =>
		Path.Combine(PcDir(HostRoot(nasRoot), folderName), "_release");

	/// <summary>
	/// This PC's own feed when it is on v2 and the feed's manifest answers within the cap; otherwise null.
	/// </summary>
	public static string? OwnReleaseRoot(string nasRoot, string host)
	{
		try
		{
			if (!IsMigrated(nasRoot, host)) { return null; }
			string folder = MachineShare(nasRoot, host);
			string root = NewPcReleaseRoot(nasRoot, folder);
			var t = Task.Run(() => File.Exists(Path.Combine(root, "manifest.json")));
			return t.Wait(Cap) && t.Result ? root : null;
		}
		catch { return null; }
	}

	/// <summary>
	/// Every app whose newest local version is newer than what the own feed holds:
	/// 'id version (feed has X)'.
	/// </summary>
	public static List<string> MirrorBehind(string localReleasesRoot, string ownRoot)
	{
		var behind = new List<string>();
		var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
		ManifestFile? own = JsonSerializer.Deserialize<ManifestFile>(File.ReadAllText(Path.Combine(ownRoot, "manifest.json")), json);
		ManifestFile? loc = JsonSerializer.Deserialize<ManifestFile>(File.ReadAllText(Path.Combine(localReleasesRoot, "manifest.json")), json);
		// A manifest that deserializes to null yields an empty list, which reads as "not behind".
		if (own == null || loc == null) { return behind; }
		// Only apps in both manifests are compared. An app that only the local manifest has is
		// never reported.
		foreach (AppEntry app in own.Apps)
		{
			AppEntry? l = loc.Apps.FirstOrDefault(a => string.Equals(a.Id, app.Id, StringComparison.OrdinalIgnoreCase));
			if (l == null) { continue; }
			Version? localTop = MaxVersion(localReleasesRoot, l.ReleasesDir, json);
			Version? ownTop = MaxVersion(ownRoot, app.ReleasesDir, json);
			// For example, local 1.4.0 against feed 1.3.2 adds "id 1.4.0 (feed has 1.3.2)". A feed
			// with no parseable release adds "(feed has none)".
			if (localTop != null && (ownTop == null || ownTop < localTop))
			{
				behind.Add(app.Id + " " + localTop + " (feed has " + (ownTop?.ToString() ?? "none") + ")");
			}
		}
		return behind;
	}

	public static string ShareDir(string nasRoot, string host) => PcDir(HostRoot(nasRoot), MachineShare(nasRoot, host));

	private static Version? MaxVersion(string root, string dir, JsonSerializerOptions json)
	{
		string rel = Path.Combine(root, dir, "releases.json");
		if (!File.Exists(rel)) { return null; }
		ReleasesFile? rf = JsonSerializer.Deserialize<ReleasesFile>(File.ReadAllText(rel), json);
		if (rf == null) { return null; }
		// Unparseable versions are dropped. If none remain, Max returns null.
		return rf.Releases.Select(r => VersionUtil.TryParse(r.Version)).Where(v => v != null).Max();
	}
}
