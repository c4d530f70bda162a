/*
 * Exercises ReleaseSignature.Check, SupportSecurity's request and text signatures with the admin
 * key file, and WhatsNew.ShouldAutoShow. Feed entries are signed with a fresh P-256 key over
 * ReleaseSignature.CanonicalBytes for one feed id, so a test can change the id, key id or key list
 * and see the state change. The collection attribute keeps these tests from running at the same
 * time as others in the "admin key" collection.
 */
using System.Security.Cryptography;
using Obbetec;

namespace AppUpdater.Tests;

/// <summary>Release-feed signatures, signed support requests and texts, the admin key file, and the
/// What's New auto-show rule.</summary>
[Collection("admin key")]
public class SecurityTests
{
    /// <summary>
    /// Every entry has the same version, file and hash; only the date and key id vary. For unsigned
    /// entries, the date decides between Legacy and UnsignedNew.
    /// </summary>
    static ReleaseEntry Entry(string date, string? keyId = null) =>
        new() { Version = "1.2.0", File = "1.2.0/App.exe", Date = date, Sha256 = new string('c', 64), KeyId = keyId };

    [Fact]
    public void Feed_entries_are_checked_against_the_embedded_keys()
    {
        using var key = AppUpdater.ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = new List<(string Id, string Spki)> { ("k1", SupportSecurity.PublicKeyBase64(key)) };
        ReleaseEntry signed = Entry("2026-12-05", "k1");
        // Signs in DER sequence form, and Check accepts that form as Valid.
        signed.Signature = Convert.ToBase64String(key.SignData(ReleaseSignature.CanonicalBytes("tool", signed),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        Assert.Equal(SignatureState.Valid, ReleaseSignature.Check("tool", signed, keys));
        Assert.Equal(SignatureState.Invalid, ReleaseSignature.Check("other-feed", signed, keys));   // signed for another app
        signed.KeyId = "k2";
        // A key id that is not in the list gives UnknownKey, even though the signature bytes are
        // unchanged.
        Assert.Equal(SignatureState.UnknownKey, ReleaseSignature.Check("tool", signed, keys));
        // The two unsigned entries differ only by date: the earlier one is Legacy and the later
        // one UnsignedNew, so the cutoff lies between them.
        Assert.Equal(SignatureState.Legacy, ReleaseSignature.Check("tool", Entry("2026-11-30"), keys));
        Assert.Equal(SignatureState.UnsignedNew, ReleaseSignature.Check("tool", Entry("2026-12-01"), keys));
        // An empty key list gives NoKeysConfigured even for an entry that verified above.
        Assert.Equal(SignatureState.NoKeysConfigured, ReleaseSignature.Check("tool", signed, []));
    }

    [Fact]
    public void Support_requests_and_texts_verify_only_untouched_and_under_their_own_key()
    {
        var admin = SupportSecurity.LoadOrCreateAdminKey();
        Assert.NotNull(admin);
        string pub = SupportSecurity.PublicKeyBase64(admin!);
        // The key file is reused, not replaced: a second load gives the same key.
        Assert.Equal(pub, SupportSecurity.PublicKeyBase64(SupportSecurity.LoadOrCreateAdminKey()!));

        // The signature covers the request's fields, so changing Action after signing makes the
        // same signature fail.
        var r = new SupportRequest { Id = "ab12", TargetHost = "PC-A", Action = "verify", Nonce = "n1",
                                     IssuedUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow.AddMinutes(10) };
        string sig = SupportSecurity.Sign(admin!, r);
        Assert.True(SupportSecurity.Verify(pub, r, sig));
        using var other = AppUpdater.ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(SupportSecurity.Verify(SupportSecurity.PublicKeyBase64(other), r, sig));
        r.Action = "update-all";
        Assert.False(SupportSecurity.Verify(pub, r, sig));

        // A text signature fails if a single character is added or if it is checked under another
        // key.
        string textSig = SupportSecurity.SignText(admin!, "admin.pub contents");
        Assert.True(SupportSecurity.VerifyText(pub, "admin.pub contents", textSig));
        Assert.False(SupportSecurity.VerifyText(pub, "admin.pub contents!", textSig));
        Assert.False(SupportSecurity.VerifyText(SupportSecurity.PublicKeyBase64(other), "admin.pub contents", textSig));
    }

    [Fact]
    public void Whats_new_opens_once_for_a_version_with_notes()
    {
        // A fresh folder under TestHome.Dir means ShouldAutoShow has no record of earlier shows.
        string dir = Path.Combine(TestHome.Dir, "whatsnew-" + Guid.NewGuid().ToString("N"));
        // Single fails the test unless exactly one release note is shipped.
        string shipped = WhatsNew.Releases().Single().Version;
        Assert.True(WhatsNew.ShouldAutoShow(dir, shipped));        // first start of a version with notes
        Assert.False(WhatsNew.ShouldAutoShow(dir, shipped));       // already seen
        Assert.False(WhatsNew.ShouldAutoShow(dir, "0.9.0"));       // a downgrade never re-opens it
        Assert.False(WhatsNew.ShouldAutoShow(dir, "99.0.0"));      // newer, but no notes in between
    }
}
