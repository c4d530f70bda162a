using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AppUpdater;

/// <summary>
/// The checks of "Report a bug" (agreement, Part E3): what a file really is, judged from its
/// bytes and never from its name; pictures rebuilt as plain PNG; user text and file names
/// cleaned of hidden characters; report ids checked before they become folder names. No
/// member throws: the bug drop calls them outside its per-file error handling.
/// </summary>
public static class BugDropGuard
{
    /// <summary>The most characters of text a report keeps (Part E3).</summary>
    private const int MaxTextChars = 20000;

    /// <summary>
    /// "yyyy-MM-dd_HH-mm-ss" plus any chain of "_N" suffixes: a report saved twice in one second
    /// gets "_2", and flushing it onto a server that already has that id adds another
    /// ("…_2_2"). \z anchors at the true end, so no trailing newline slips through.
    /// </summary>
    private static readonly Regex ReportId =
        new(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}_[0-9]{2}-[0-9]{2}-[0-9]{2}(_[0-9]{1,6})*\z", RegexOptions.CultureInvariant);

    /// <summary>What in an SVG could run when it is opened: scripts, event handlers, script
    /// links and embedded HTML. The SVG is only ever kept as text, so this only flags.</summary>
    private static readonly Regex ScriptLike =
        new(@"<\s*script\b|<\s*foreignObject\b|\son[a-z]+\s*=|javascript\s*:|data\s*:\s*text/html|<\s*(iframe|embed|object)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Phrases that address a reviewer or an AI assistant rather than describe a bug (Part E7),
    /// in English and French. A match only flags the report; nothing is refused.
    /// </summary>
    private static readonly Regex Instructions = new(
        @"\b(ignore|disregard|forget|override)\s+(all\s+|any\s+|the\s+|your\s+)?(previous|prior|above|earlier|former|system)\s+(instructions?|prompts?|directions)\b"
        + @"|\b(new|updated)\s+instructions\s*:"
        + @"|\bsystem\s+prompt\b"
        + @"|\[/?INST\]|<\|im_(start|end)\|>|<\|(system|assistant|endoftext)\|>"
        + @"|\byou\s+are\s+(now\s+)?an?\s+(ai|language\s+model|llm|unrestricted|jailbroken)\b"
        + @"|\b(instructions?|message)\s+(to|for)\s+(the\s+)?(ai|assistant|claude|chatgpt|gpt|llm)\b"
        + @"|\b(hey|hi|hello|dear)\s+(claude|chatgpt|gpt|assistant)\b"
        + @"|\b(ignore[rz]?|oublie[rz]?)\s+(toutes\s+)?(les|tes|vos)\s+(instructions|consignes)\s+(précédentes|precedentes|ci-dessus)\b"
        + @"|\bnouvelles?\s+(instructions?|consignes?)\s*:"
        + @"|\b(invite|prompt)\s+(système|systeme)\b"
        + @"|\b(tu\s+es|vous\s+êtes)\s+(maintenant\s+|désormais\s+)?une?\s+(ia|assistant|intelligence\s+artificielle)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when <paramref name="id"/> is a report folder name this PC made.</summary>
    public static bool IsReportId(string? id) => id is not null && ReportId.IsMatch(id);

    /// <summary>
    /// The user's text without hidden characters: control characters (line breaks and tabs
    /// stay, line endings become "\n"), direction marks and other invisible format
    /// characters, and broken surrogate halves. Then cut at 20,000 characters, never inside a
    /// character pair; <paramref name="longer"/> says whether it was cut. Null gives "".
    /// </summary>
    public static string CleanText(string? text, out bool longer)
    {
        longer = false;
        if (string.IsNullOrEmpty(text)) return "";
        var b = new StringBuilder(Math.Min(text!.Length, MaxTextChars + 1));
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                // "\r\n" keeps its "\n"; a lone "\r" is an old-style line end.
                if (i + 1 >= text.Length || text[i + 1] != '\n') b.Append('\n');
                continue;
            }
            if (c is '\u2028' or '\u2029') { b.Append('\n'); continue; }
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                // A pair is one character; the invisible "tag" letters among them are format
                // characters and go.
                if (CharUnicodeInfo.GetUnicodeCategory(text, i) != UnicodeCategory.Format) b.Append(c).Append(text[i + 1]);
                i++;
                continue;
            }
            if (char.IsSurrogate(c) || IsHidden(c)) continue;
            b.Append(c);
        }
        if (b.Length <= MaxTextChars) return b.ToString();
        longer = true;
        int cut = MaxTextChars;
        if (char.IsHighSurrogate(b[cut - 1])) cut--;
        return b.ToString(0, cut);
    }

    /// <summary>Characters nobody sees: controls other than line break and tab, and format
    /// characters, named explicitly too since older Unicode tables miss some of them.</summary>
    private static bool IsHidden(char c)
    {
        if (c is '\n' or '\t') return false;
        if (c is '\u061C' or '\u2060' or '\uFEFF' || c is >= '\u200B' and <= '\u200F'
            || c is >= '\u202A' and <= '\u202E' || c is >= '\u2066' and <= '\u2069') return true;
        var cat = char.GetUnicodeCategory(c);
        return cat is UnicodeCategory.Control or UnicodeCategory.Format;
    }

    /// <summary>
    /// A file's name as it may be shown or recorded: the last segment of the path (either
    /// separator), cleaned like the text, with line breaks and tabs made spaces.
    /// </summary>
    public static string CleanName(string path)
    {
        // Split by hand: net48's Path.GetFileName throws on characters a name may still carry.
        string p = path ?? "";
        int sep = p.LastIndexOfAny(new[] { '/', '\\' });
        string name = CleanText(sep >= 0 ? p.Substring(sep + 1) : p, out _);
        return name.Replace('\n', ' ').Replace('\t', ' ').Trim();
    }

    /// <summary>
    /// What a file is, from its first bytes only. Pictures (PNG, JPEG, GIF, BMP, TIFF) can be
    /// rebuilt; HEIC, AVIF and WebP are kept unverified; SVG is kept as text (flagged when it
    /// holds script-like content); videos (MP4, MOV, M4V, 3GP, WebM, MKV, AVI, WMV) are kept as
    /// given. Empty files, programs, scripts, shortcuts, archives and anything unknown come back
    /// as <see cref="BugFileKind.Other"/> with the message key of the reason.
    /// </summary>
    public static BugInspection Inspect(string path)
    {
        try
        {
            var head = new byte[512];
            int n;
            long length;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                length = fs.Length;
                n = 0;
                int got;
                while (n < head.Length && (got = fs.Read(head, n, head.Length - n)) > 0) n += got;
            }
            catch { return Refused("BugFileMissing"); }
            if (n == 0) return Refused("BugRefusedEmpty");

            bool At(int offset, params byte[] sig) => n >= offset + sig.Length && sig.Select((x, k) => head[offset + k] == x).All(ok => ok);
            bool Text(int offset, string ascii) => At(offset, Encoding.ASCII.GetBytes(ascii));

            // Programs, scripts, shortcuts and archives first, whatever else they might also
            // look like: Windows and Linux programs, script shebangs, ZIP (also Office files and
            // .jar), RAR, 7-Zip, gzip, cabinet, OLE (MSI and old Office), Windows shortcuts, PDF.
            if (Text(0, "MZ") || At(0, 0x7F, 0x45, 0x4C, 0x46) || Text(0, "#!")
                || Text(0, "PK\u0003\u0004") || Text(0, "Rar!") || At(0, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C)
                || At(0, 0x1F, 0x8B) || Text(0, "MSCF") || At(0, 0xD0, 0xCF, 0x11, 0xE0)
                || At(0, 0x4C, 0x00, 0x00, 0x00, 0x01, 0x14, 0x02, 0x00) || Text(0, "%PDF"))
                return Refused("BugRefusedProgram");

            if (At(0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return Kind(BugFileKind.Picture, "png", "image/png");
            if (At(0, 0xFF, 0xD8, 0xFF)) return Kind(BugFileKind.Picture, "jpg", "image/jpeg");
            if (Text(0, "GIF87a") || Text(0, "GIF89a")) return Kind(BugFileKind.Picture, "gif", "image/gif");
            // "BM" alone starts plenty of text; a bitmap's reserved header bytes are zero.
            if (Text(0, "BM") && At(6, 0, 0, 0, 0)) return Kind(BugFileKind.Picture, "bmp", "image/bmp");
            if (Text(0, "II*\0") || Text(0, "MM\0*")) return Kind(BugFileKind.Picture, "tif", "image/tiff");

            // ISO media: the brand after "ftyp" tells a HEIC/AVIF picture from a video.
            if (Text(4, "ftyp") && n >= 12)
            {
                string brand = Encoding.ASCII.GetString(head, 8, 4);
                if (brand is "avif" or "avis") return Kind(BugFileKind.PictureUnverified, "avif", "image/avif");
                if (brand is "heic" or "heix" or "hevc" or "hevx" or "heim" or "heis" or "hevm" or "hevs" or "mif1" or "msf1")
                    return Kind(BugFileKind.PictureUnverified, "heic", "image/heic");
                // Sound alone is not a picture or a video.
                if (brand is "M4A " or "M4B " or "M4P ") return Refused("BugRefusedUnknown");
                if (brand == "qt  ") return Kind(BugFileKind.Video, "mov", "video/quicktime");
                if (brand.StartsWith("3g", StringComparison.Ordinal)) return Kind(BugFileKind.Video, "3gp", "video/3gpp");
                if (brand.StartsWith("M4V", StringComparison.Ordinal)) return Kind(BugFileKind.Video, "m4v", "video/x-m4v");
                return Kind(BugFileKind.Video, "mp4", "video/mp4");
            }
            if (Text(0, "RIFF") && Text(8, "WEBP")) return Kind(BugFileKind.PictureUnverified, "webp", "image/webp");
            if (Text(0, "RIFF") && Text(8, "AVI ")) return Kind(BugFileKind.Video, "avi", "video/x-msvideo");
            // Matroska: the header's DocType says whether it is WebM.
            if (At(0, 0x1A, 0x45, 0xDF, 0xA3))
                return Encoding.ASCII.GetString(head, 0, n).Contains("webm")
                    ? Kind(BugFileKind.Video, "webm", "video/webm")
                    : Kind(BugFileKind.Video, "mkv", "video/x-matroska");
            if (At(0, 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11)) return Kind(BugFileKind.Video, "wmv", "video/x-ms-wmv");

            return Svg(path, head, n, length) ?? Refused("BugRefusedUnknown");
        }
        catch { return Refused("BugRefusedUnknown"); }
    }

    private static BugInspection Kind(BugFileKind kind, string ext, string type, params string[] flags) =>
        new(kind, ext, type, flags);

    private static BugInspection Refused(string key) => new(BugFileKind.Other, "", "", Array.Empty<string>(), key);

    /// <summary>
    /// An SVG: UTF-8 text without NUL bytes whose first element, after any XML declaration,
    /// comments and DOCTYPE, is &lt;svg. Null when it is not one.
    /// </summary>
    private static BugInspection? Svg(string path, byte[] head, int n, long length)
    {
        int bom = n >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF ? 3 : 0;
        int first = bom;
        while (first < n && head[first] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') first++;
        if (first >= n || head[first] != '<') return null;

        // Past the picture cap the file is refused for its size anyway, so only that much is read.
        byte[] bytes;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            bytes = new byte[(int)Math.Min(length, BugDropService.MaxPictureBytes)];
            int got = 0, r;
            while (got < bytes.Length && (r = fs.Read(bytes, got, bytes.Length - got)) > 0) got += r;
            if (got < bytes.Length) Array.Resize(ref bytes, got);
        }
        if (Array.IndexOf(bytes, (byte)0) >= 0) return null;
        bool whole = bytes.Length == length;
        string text;
        try
        {
            // A whole file must be valid UTF-8; a cut one may end inside a character.
            text = new UTF8Encoding(false, whole).GetString(bytes, bom, bytes.Length - bom);
        }
        catch (DecoderFallbackException) { return null; }

        int i = 0;
        while (true)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            int end;
            if (string.CompareOrdinal(text, i, "<?", 0, 2) == 0)
                end = Skip(text.IndexOf("?>", i, StringComparison.Ordinal), 2);
            else if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0)
                end = Skip(text.IndexOf("-->", i, StringComparison.Ordinal), 3);
            else if (string.Compare(text, i, "<!DOCTYPE", 0, 9, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // An internal subset in [...] may hold '>' of its own.
                int gt = text.IndexOf('>', i), br = text.IndexOf('[', i);
                if (br >= 0 && br < gt) gt = text.IndexOf('>', Math.Max(br, text.IndexOf(']', br)));
                end = Skip(gt, 1);
            }
            else break;
            if (end < 0) return null;
            i = end;
        }
        if (string.CompareOrdinal(text, i, "<svg", 0, 4) != 0 || i + 4 >= text.Length
            || !(char.IsWhiteSpace(text[i + 4]) || text[i + 4] is '>' or '/')) return null;
        return ScriptLike.IsMatch(text)
            ? Kind(BugFileKind.Svg, "svg", "image/svg+xml",
                   "script-like content (script, event handler, script link or embedded HTML): kept as inert text, never rendered")
            : Kind(BugFileKind.Svg, "svg", "image/svg+xml");

        static int Skip(int at, int len) => at < 0 ? -1 : at + len;
    }

    /// <summary>
    /// Decodes the first frame of a picture and saves it again as a plain 32-bit PNG at
    /// <paramref name="dst"/>, which leaves out metadata (location, camera) and anything
    /// appended after the image. Null when it worked; otherwise the message key of the reason:
    /// BugRefusedTooLarge past <paramref name="maxMegapixels"/> million pixels, BugRefusedPicture
    /// when it cannot be read.
    /// </summary>
    public static string? RebuildPicture(string src, string dst, int maxMegapixels)
    {
        try
        {
            using var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Only the header is read here, so the size is known before any pixel is decoded.
            using var img = Image.FromStream(fs, false, false);
            int w = img.Width, h = img.Height;
            if (w <= 0 || h <= 0) return "BugRefusedPicture";
            if ((long)w * h > maxMegapixels * 1_000_000L) return "BugRefusedTooLarge";
            using var clean = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(clean))
                g.DrawImage(img, new Rectangle(0, 0, w, h));
            clean.Save(dst, ImageFormat.Png);
            return null;
        }
        catch { return "BugRefusedPicture"; }
    }

    /// <summary>
    /// True when the text reads like instructions to a reviewer or an AI assistant ("ignore the
    /// previous instructions", "system prompt", chat markers...) rather than a bug description.
    /// It only flags the report (Part E7).
    /// </summary>
    public static bool LooksLikeInstructions(string text)
    {
        try { return !string.IsNullOrEmpty(text) && Instructions.IsMatch(text); }
        catch { return false; }
    }
}
