using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace AppUpdater;

// A real .ico for a shortcut, even when the app hasn't got one.
//
// Without IconLocation, Explorer draws the target EXE's icon - so a shortcut
// onto the self-contained .NET updater looks like the .NET runtime.

public static class IconCacheService
{
    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    [DllImport("shell32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    // User32 exports this one by name.
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int PrivateExtractIconsW(
        string file,
        int index,
        int cx,
        int cy,
        [Out] nint[] icons,
        [Out] int[] ids,
        int count,
        int flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool DestroyIcon(nint handle);

    // %ProgramData%.
    private static string LegacyCacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Obbetec", "AppUpdater", "icons");

    // On the drive App Updater lives on - same rule as Desktop.ini and the
    // download cache, so an SSD C: isn't half full of thumbnails.
    private static string CacheDir =>
        DataDir.Root == null ? LegacyCacheDir : Path.Combine(DataDir.Root, "icons");

    // For the tests - the folder a new shortcut's icon is written to.
    internal static string CacheDirForTest => CacheDir;

    // Once the data folder has moved, the shortcuts still point at C:. Re-point
    // them, and take the old cache's icons with them: otherwise the new shortcut
    // has no icon and an old one keeps a path that no longer exists.
    public static void MoveCacheOffSystemDrive()
    {
        try
        {
            // With no data root the cache already lives in the legacy folder, so there is nothing
            // to move.
            if (DataDir.Root == null) return;

            var (repointed, deleted, issues) = MigrateShortcutIcons(null, LegacyCacheDir, CacheDir);
            // Issues outweigh successes in the health report, and only the first three are named.
            if (issues.Count > 0)
                ServiceHealth.Issue(
                    "icons.cache",
                    $"re-pointed {repointed} shortcut(s), {issues.Count} not yet: {string.Join("; ", issues.Take(3))}");
            else if (repointed > 0 || deleted > 0)
                ServiceHealth.Ok(
                    "icons.cache",
                    $"re-pointed {repointed} shortcut(s) to {CacheDir}, removed {deleted} old icon file(s) from the system drive");
            else
                ServiceHealth.Ok("icons.cache", "icons in " + CacheDir);
        }
        catch (Exception ex)
        {
            ServiceHealth.Broken(
                "icons.cache",
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    internal static (int repointed, int deleted, List<string> issues) MigrateShortcutIcons(
        IEnumerable<string> desktops, string legacyDir, string newDir)
    {
        var issues = new List<string>();
        var repointed = 0;
        var deleted = 0;
        if (!Directory.Exists(legacyDir)) return (0, 0, issues);
        // Migrating a folder onto itself must stop here: every icon would count as re-pointed,
        // nothing would land in need, and the sweep below would delete the live cache.
        if (string.Equals(Path.GetFullPath(legacyDir).TrimEnd('\\'), Path.GetFullPath(newDir).TrimEnd('\\'),
                          StringComparison.OrdinalIgnoreCase))
            return (0, 0, issues);

        desktops ??= new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };

        // The trailing backslash keeps a sibling such as "icons2" from matching the prefix of
        // "icons".
        var legacyPrefix = Path.GetFullPath(legacyDir).TrimEnd('\\') + '\\';
        // Old icons a shortcut may still point at are recorded here; every other
        // file in the old folder is removed afterwards.
        var need = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Set when a shortcut cannot be opened: it may still point into the old folder.
        var unread = false;
        using var host = ShellLink.Host.Create(out var hostError);
        // No shell-link host means nothing was re-pointed, so this returns before the sweep and
        // every old icon stays.
        if (host == null) { issues.Add(hostError); return (0, 0, issues); }
        foreach (var desktop in desktops.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var link in ShortcutService.LinksIncludingFolders(desktop))
            {
                string oldIcon = null;
                try
                {
                    using var shortcut = host.Open(link, out var openError);
                    if (shortcut == null) { unread = true; issues.Add(Path.GetFileName(link) + ": " + openError); continue; }
                    var loc = shortcut.Get("IconLocation") ?? "";
                    // The last comma separates the index, since the path itself may contain
                    // commas. "…\app-0123456789ab.ico,0" gives that path and "0", and a location
                    // with no comma gets index "0".
                    var comma = loc.LastIndexOf(',');
                    oldIcon = (comma > 0 ? loc.Substring(0, comma) : loc).Trim().Trim('"');
                    var index = comma > 0 ? loc.Substring(comma + 1).Trim() : "0";
                    // Shortcuts whose icon lies outside the old folder are left alone and add
                    // nothing to need.
                    if (oldIcon.Length == 0 || !oldIcon.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var newIcon = Path.Combine(newDir, Path.GetFileName(oldIcon));
                    // An existing file under the new name is kept, because the name is keyed by
                    // content.
                    if (!File.Exists(newIcon) && File.Exists(oldIcon))
                    {
                        Directory.CreateDirectory(newDir);
                        File.Copy(oldIcon, newIcon);
                    }
                    if (!File.Exists(newIcon)) { need.Add(oldIcon); continue; } // already gone - nothing to lose

                    shortcut.Set("IconLocation", newIcon + "," + index);
                    shortcut.Save();
                    repointed++;
                }
                catch (Exception ex)
                {
                    // The shortcut may still point at the old path, so its
                    // icon is kept.
                    if (oldIcon != null) need.Add(oldIcon);
                    issues.Add(Path.GetFileName(link) + ": " + (ex.InnerException ?? ex).Message);
                }
            }
        // A shortcut that could not be read may need any old icon, so nothing is swept this time.
        if (unread) return (repointed, 0, issues);
        // The listing is taken first because files are deleted while walking it.
        foreach (var old in Directory.EnumerateFiles(legacyDir).ToList())
            if (!need.Contains(old))
            {
                try { File.Delete(old); deleted++; }
                catch (Exception ex) { issues.Add(Path.GetFileName(old) + ": " + ex.Message); }
            }
        // The emptied folders go as well, up to %ProgramData% itself.
        var programData = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)).TrimEnd('\\');
        // Walks upward and stops at the first folder that is missing or still holds anything, and
        // never deletes %ProgramData% itself.
        for (var d = Path.GetFullPath(legacyDir).TrimEnd('\\');
             !string.IsNullOrEmpty(d) && !string.Equals(d, programData, StringComparison.OrdinalIgnoreCase);
             d = Path.GetDirectoryName(d))
        {
            try
            {
                if (!Directory.Exists(d) || Directory.EnumerateFileSystemEntries(d).Any()) break;
                Directory.Delete(d);
            }
            catch (Exception cleanupException)
            {
                // The folder going is cosmetic - every icon has already been
                // re-pointed, so a failure here costs nothing the program needs,
                // but the reason still belongs in the log.
                Console.Error.WriteLine("icon cache cleanup " + d + ": " + cleanupException.Message);
                break;
            }
        }
        // The shell is told to refresh its icons only when a shortcut actually changed.
        if (repointed > 0) SHChangeNotify(SHCNE_ASSOCCHANGED, 0, 0, 0);
        return (repointed, deleted, issues);
    }

    // Sizes a .ico is built from - 256 must be in there, the others for the
    // places that show 48, 32 and 16 px copies.
    private static readonly int[] Sizes = { 256, 48, 32, 16 };

    // Removes an app's older stamped .ico files, keeping keepPath.
    internal static void PruneOlder(string appId, string keepPath)
    {
        try
        {
            // The glob also matches ids that merely start with this one. For "app",
            // "app-beta-0123456789ab.ico" matches the glob, but this pattern wants exactly 12 hex
            // digits and rejects it. ".tmp" files never match.
            var stamped = new Regex("^" + Regex.Escape(appId) + @"-[0-9a-f]{12}\.ico$", RegexOptions.IgnoreCase);
            foreach (var file in Directory.EnumerateFiles(CacheDir, appId + "-*.ico"))
                if (stamped.IsMatch(Path.GetFileName(file)) &&
                    !string.Equals(file, keepPath, StringComparison.OrdinalIgnoreCase))
                    // Explorer may hold an old one open - leaving it is fine.
                    try { File.Delete(file); } catch { }
        }
        catch { }
    }

    // The pixels, not the file: ICO bytes carry timestamps and other churn
    // that would give the same icon a new name every rebuild.
    private static string PixelHash(Bitmap bmp)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // 32bpp ARGB gives a stride of width × 4, so a 256 px frame is 1024 × 256 = 262144
            // bytes.
            var bytes = new byte[Math.Abs(data.Stride) * bmp.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            // Twelve hex digits are the first 6 bytes, or 48 bits, of the SHA-256.
            return Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 12).ToLowerInvariant();
        }
        finally { bmp.UnlockBits(data); }
    }

    // Each size is extracted on its own; a size the file lacks is scaled from
    // the first frame that was found.
    private static List<Bitmap> ExtractFrames(string exePath)
    {
        var frames = new List<Bitmap>();
        Bitmap source = null;
        try
        {
            foreach (var size in Sizes)
            {
                // Sizes run largest first. If 256 is missing there is no source yet, so that size
                // is skipped and the .ico is built without it.
                var frame = ExtractAt(exePath, size)
                    ?? (source != null ? new Bitmap(source, new Size(size, size)) : null);
                if (frame == null) continue;
                // The source is one of the frames, so it is disposed with them and never on its
                // own.
                source ??= frame;
                frames.Add(frame);
            }
        }
        catch { foreach (var f in frames) f.Dispose(); throw; }
        return frames;
    }

    private static Bitmap ExtractAt(string exePath, int size)
    {
        var ids = new int[1];
        var handles = new nint[1];
        // Asks for one icon, the file's first, at size × size. A result of 0 or less, or a zero
        // handle, means the file has none.
        if (PrivateExtractIconsW(exePath, 0, size, size, handles, ids, 1, 0) <= 0 || handles[0] == 0)
            return null;
        try
        {
            using var ico = Icon.FromHandle(handles[0]);
            var bmp = ico.ToBitmap();
            // Extraction may hand back another size, so the result is rescaled to the one
            // requested.
            if (bmp.Width == size && bmp.Height == size) return bmp;
            using (bmp) return new Bitmap(bmp, new Size(size, size));
        }
        finally { DestroyIcon(handles[0]); }
    }

    // Frames are embedded as PNG - the modern .ico format, and Explorer reads
    // it the same as the classic one.
    private static byte[] BuildIco(List<Bitmap> frames)
    {
        var pngs = new List<byte[]>();
        foreach (var frame in frames)
        {
            using var png = new MemoryStream();
            frame.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            pngs.Add(png.ToArray());
        }

        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write((ushort)0);                 // reserved
        writer.Write((ushort)1);                 // type: icon
        writer.Write((ushort)frames.Count);
        // The header is 6 bytes and each directory entry 16. With 4 frames the first PNG starts at
        // 6 + 64 = 70.
        var offset = 6 + 16 * frames.Count;
        for (var i = 0; i < frames.Count; i++)
        {
            // A size byte of 0 stands for 256, since 256 does not fit in a byte.
            writer.Write((byte)(frames[i].Width >= 256 ? 0 : frames[i].Width));
            writer.Write((byte)(frames[i].Height >= 256 ? 0 : frames[i].Height));
            writer.Write((byte)0);               // no palette
            writer.Write((byte)0);               // reserved
            writer.Write((ushort)1);             // planes
            writer.Write((ushort)32);            // bits per pixel
            // The byte length and then the offset are each written as 4-byte ints.
            writer.Write(pngs[i].Length);
            writer.Write(offset);
            offset += pngs[i].Length;
        }
        foreach (var png in pngs) writer.Write(png);
        writer.Flush();
        return output.ToArray();
    }

    // A .ico copied from somewhere rather than rendered. Keyed by its own
    // content, so several shortcuts share it and changing the file is enough
    // to refresh every icon that uses it.
    public static string EnsureFromIcoFile(string icoPath, string appId)
    {
        try
        {
            if (!File.Exists(icoPath)) return null;
            var key = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(icoPath))).Substring(0, 12).ToLowerInvariant();
            // Every entry point cleans the id the same way, so PruneOlder's pattern matches the
            // names written here.
            foreach (var c in Path.GetInvalidFileNameChars()) appId = appId.Replace(c, '_');
            var ico = Path.Combine(CacheDir, appId + "-" + key + ".ico");
            // The name already encodes the content, so an existing file is returned without being
            // rewritten.
            if (File.Exists(ico)) return ico;
            Directory.CreateDirectory(CacheDir);
            // The file is written to .tmp and then moved in, so the final name only ever holds a
            // complete .ico.
            var tmp = ico + ".tmp";
            File.Copy(icoPath, tmp, true);
            File.Move(tmp, ico, true);
            PruneOlder(appId, ico);
            return ico;
        }
        catch { return null; }
    }

    public static string EnsureIconFile(string exePath, string appId)
    {
        try
        {
            if (!File.Exists(exePath)) return null;

            // One extraction - its first frame is where the key comes from.
            var frames = ExtractFrames(exePath);
            if (frames.Count == 0) return null;
            try
            {
                // frames[0] is the 256 px frame when the file has one, and otherwise the largest
                // size found.
                var key = PixelHash(frames[0]);

                foreach (var c in Path.GetInvalidFileNameChars()) appId = appId.Replace(c, '_');
                // Keyed by the pixels: the same app opened from a second copy of
                // itself (portable copy, second install) may ship a different
                // binary but the same icon - one file backs both shortcuts.
                var ico = Path.Combine(CacheDir, appId + "-" + key + ".ico");
                if (File.Exists(ico)) return ico;

                Directory.CreateDirectory(CacheDir);

                var bytes = BuildIco(frames);

                var tmp = ico + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, ico, true);

                PruneOlder(appId, ico);
                return ico;
            }
            finally { foreach (var f in frames) f.Dispose(); }
        }
        catch { return null; }
    }

    // A .ico embedded in this assembly as a resource, cached the same way
    // and keyed by its content.
    public static string EnsureFromEmbeddedIcon(string resourceName, string appId)
    {
        try
        {
            using var stream = typeof(IconCacheService).Assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;

            using var source = new MemoryStream();
            stream.CopyTo(source);
            var bytes = source.ToArray();
            // An empty resource gives no icon rather than an empty .ico.
            if (bytes.Length == 0) return null;

            var key = Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 12).ToLowerInvariant();
            foreach (var c in Path.GetInvalidFileNameChars())
                appId = appId.Replace(c, '_');

            var ico = Path.Combine(CacheDir, appId + "-" + key + ".ico");
            if (File.Exists(ico)) return ico;

            Directory.CreateDirectory(CacheDir);
            var tmp = ico + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, ico, true);
            PruneOlder(appId, ico);
            return ico;
        }
        catch { return null; }
    }
}
