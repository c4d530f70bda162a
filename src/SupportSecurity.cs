using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AppUpdater;

/// <summary>Signed time-boxed support request. The signature is ECDSA-SHA256 over the canonical bytes
/// (<see cref="SupportSecurity.CanonicalBytes"/>).</summary>
public sealed class SupportRequest
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public string Id { get; set; } = "";
    public string TargetHost { get; set; } = "";
    public string Action { get; set; } = "";   // verify | update | update-all | full-reinstall | screen-session | collect-logs | diagnose | sync-entitlements
    public string? Arg { get; set; }           // slug for update / full-reinstall
    public string Nonce { get; set; } = "";
    public DateTime IssuedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

public sealed class SignedSupportRequest
{
    public SupportRequest Request { get; set; } = new();
    /// <summary>
    /// The signature covers only Request; IssuedByHost is not part of the signed bytes.
    /// </summary>
    public string Signature { get; set; } = "";   // base64 ECDSA P-256 over SupportSecurity.CanonicalBytes
    public string IssuedByHost { get; set; } = "";
}

/// <summary>Result of a support request, written back by the PC.</summary>
public sealed class SupportResult
{
    public string Id { get; set; } = "";
    public string Host { get; set; } = "";
    public bool Ok { get; set; }
    public string Detail { get; set; } = "";
    public DateTime FinishedUtc { get; set; }
    /// <summary>Path (on the PC) of the pairing file the remote-desktop host published for a screen session.</summary>
    public string? PairingFile { get; set; }
}

public static class SupportSecurity
{
    /// <summary>
    /// Fields are joined with "\n" in a fixed order, with dates in the round-trip "O" format. A
    /// null Arg and an empty Arg sign the same. The signer and the verifier must build identical
    /// bytes, so changing the order, the separator or the format breaks existing signatures.
    /// </summary>
    public static byte[] CanonicalBytes(SupportRequest r) =>
        Encoding.UTF8.GetBytes(string.Join("\n",
            r.Id, r.TargetHost, r.Action, r.Arg ?? "",
            r.IssuedUtc.ToString("O"), r.ExpiresUtc.ToString("O"), r.Nonce));

    /// <summary>
    /// Null when DataDir offers no path; LoadOrCreateAdminKey then returns no key.
    /// </summary>
    static string? AdminKeyPath => DataDir.File("support-admin-key.pem");

    /// <summary>ADMIN-side private key, created on first use.</summary>
    public static ECDsa? LoadOrCreateAdminKey()
    {
        var path = AdminKeyPath;
        if (path == null) return null;
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            if (File.Exists(path))
            {
                // An existing key file is always reused; a PEM that fails to import returns null
                // and the file is not replaced.
                ecdsa.ImportFromPem(File.ReadAllText(path));
                return ecdsa;
            }
            var pem = ecdsa.ExportECPrivateKeyPem();
            // The private key must hit the disk with a DACL that already permits only the owner, so there is
            // no moment in which a default ACL lets anybody else read it.
            var tmp = path + ".tmp";
            // A leftover .tmp from an interrupted run would make CreateNew fail, so it is removed
            // first.
            if (File.Exists(tmp)) File.Delete(tmp);
            using (var fs = CreateLockedFile(tmp))
                fs.Write(Encoding.UTF8.GetBytes(pem));
            // The key is written under a temporary name and then moved, so the final path never
            // holds a partly written key.
            File.Move(tmp, path, overwrite: true);
            return ecdsa;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("admin key: " + ex.Message);
            ecdsa.Dispose();
            return null;
        }
    }

    public static string PublicKeyBase64(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static string Sign(ECDsa key, SupportRequest r) =>
        Convert.ToBase64String(key.SignData(CanonicalBytes(r), HashAlgorithmName.SHA256));

    /// <summary>PC side: verify against the PINNED public key only. Timing/host checks are done by the caller.</summary>
    public static bool Verify(string pinnedPublicKeyBase64, SupportRequest r, string signatureBase64)
    {
        try
        {
            // The curve comes from the imported SubjectPublicKeyInfo, so none is fixed here.
            using var e = ECDsa.Create();
            e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pinnedPublicKeyBase64), out _);
            return e.VerifyData(CanonicalBytes(r), Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("support verify: " + ex.Message);
            // Bad base64, a malformed key and a wrong signature all come out as false.
            return false;
        }
    }

    /// <summary>Sign arbitrary text with the ADMIN key - the same P-256 key the support requests use.</summary>
    public static string SignText(ECDsa key, string text) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    public static bool VerifyText(string publicKeyBase64, string text, string signatureBase64)
    {
        try
        {
            using var e = ECDsa.Create();
            e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return e.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signatureBase64),
                                HashAlgorithmName.SHA256);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("text verify: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 16 random bytes give 32 uppercase hex characters.
    /// </summary>
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Create <paramref name="file"/> for writing with a protected DACL that gives only the current
    /// account any access, set at the moment the file is made. Off Windows it is a plain exclusive new file.</summary>
    internal static FileStream CreateLockedFile(string file)
    {
        // Off Windows no ACL is set; CreateNew still fails if the file already exists.
        if (!OperatingSystem.IsWindows())
            return new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User!;
        var acl = new FileSecurity();
        // Protection is on with no inherited entries, so the parent folder's ACL adds nothing and
        // the single rule below is the only access.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new FileSystemAccessRule(user,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData
            | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes
            | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            AccessControlType.Allow));
        // The ACL is applied as the file is created. CreateNew fails on an existing file, and
        // FileShare.None keeps other handles out while this stream is open.
        return new FileStream(file,
            FileMode.CreateNew,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData
            | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes
            | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            FileShare.None, 4096, FileOptions.None, acl);
    }
}
