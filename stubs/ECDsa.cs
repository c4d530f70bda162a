// Stand-in for the platform's System.Security.Cryptography.ECDsa class, because Mono has none:
// ECDsa.Create() throws NotImplementedException there, and net48 lacks the SPKI/PEM import and
// export calls and DSASignatureFormat. Being AppUpdater.ECDsa, it binds the existing calls in
// ReleaseSignature.cs and SupportSecurity.cs unedited. Real ECDSA on BouncyCastle, with the same
// key formats as .NET (SPKI DER public keys, SEC1 "EC PRIVATE KEY" PEM) so keys and signatures
// move freely between this build and the Windows one.
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PemReader = Org.BouncyCastle.Utilities.IO.Pem.PemReader;

namespace AppUpdater;

/// <summary>Signature encodings, as .NET's System.Security.Cryptography.DSASignatureFormat (absent from net48).</summary>
public enum DSASignatureFormat {
    /// <summary>r||s, each fixed to the curve's field size (64 bytes on P-256). The default of SignData/VerifyData.</summary>
    IeeeP1363FixedFieldConcatenation = 0,
    /// <summary>DER SEQUENCE { INTEGER r, INTEGER s } (RFC 3279).</summary>
    Rfc3279DerSequence = 1,
}

/// <summary>ECDSA key (P-256 unless an imported key names another curve) with the subset of the platform API the program calls.</summary>
public sealed class ECDsa : IDisposable {
    private static readonly SecureRandom Rng = new();
    private ECPrivateKeyParameters? _private;
    private ECPublicKeyParameters? _public;

    private ECDsa() { }

    /// <summary>An instance without a key yet: an import sets one, or a P-256 key is made on first use.</summary>
    public static ECDsa Create() => new();

    /// <summary>An instance holding a fresh key on <paramref name="curve"/>; only named curves are supported (the program uses nistP256).</summary>
    public static ECDsa Create(ECCurve curve) {
        // Explicit curve parameters have no caller here; a named curve is found by its OID.
        string? oid = curve.IsNamed ? curve.Oid?.Value : null;
        if (string.IsNullOrEmpty(oid)) throw new PlatformNotSupportedException("only named curves given by OID are supported");
        var e = new ECDsa();
        e.Generate(new DerObjectIdentifier(oid));
        return e;
    }

    /// <summary>Replaces the key with the public key in a DER SubjectPublicKeyInfo; <paramref name="bytesRead"/> is the length of that structure.</summary>
    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead) {
        // Like .NET, trailing bytes after the structure are allowed and not counted.
        var ms = new MemoryStream(source.ToArray(), writable: false);
        Asn1Object obj = new Asn1InputStream(ms).ReadObject() ?? throw new CryptographicException("empty SubjectPublicKeyInfo");
        SetPublic(PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(obj)));
        bytesRead = (int)ms.Position;
    }

    /// <summary>The public key as DER SubjectPublicKeyInfo (id-ecPublicKey, named curve, uncompressed point).</summary>
    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(PublicKey()).GetDerEncoded();

    /// <summary>Imports the first key in PEM text: "EC PRIVATE KEY" (SEC1), "PRIVATE KEY" (PKCS#8) or "PUBLIC KEY" (SPKI). Other labels are skipped.</summary>
    public void ImportFromPem(string input) {
        var reader = new PemReader(new StringReader(input ?? throw new ArgumentNullException(nameof(input))));
        for (var pem = reader.ReadPemObject(); pem != null; pem = reader.ReadPemObject()) {
            switch (pem.Type) {
                case "EC PRIVATE KEY": {
                    // SEC1 carries its curve in [0] parameters; wrapping it as PKCS#8 lets one factory read both forms.
                    var sec1 = ECPrivateKeyStructure.GetInstance(pem.Content);
                    Asn1Encodable curve = sec1.Parameters ?? throw new CryptographicException("EC PRIVATE KEY without curve parameters");
                    SetPrivate(PrivateKeyFactory.CreateKey(new PrivateKeyInfo(new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, curve), sec1)));
                    return;
                }
                case "PRIVATE KEY": SetPrivate(PrivateKeyFactory.CreateKey(pem.Content)); return;
                case "PUBLIC KEY": SetPublic(PublicKeyFactory.CreateKey(pem.Content)); return;
            }
        }
        throw new ArgumentException("no EC key PEM found", nameof(input));
    }

    /// <summary>The private key as SEC1 "EC PRIVATE KEY" PEM (curve OID and public key included), as .NET writes it.</summary>
    public string ExportECPrivateKeyPem() {
        ECPrivateKeyParameters priv = _private ?? (_public == null ? Generate(SecObjectIdentifiers.SecP256r1) : throw new CryptographicException("the key has no private part"));
        // SEC1 as .NET writes it names the curve by OID; explicit curve parameters have no caller here.
        DerObjectIdentifier oid = (priv.Parameters as ECNamedDomainParameters)?.Name ?? throw new CryptographicException("only named-curve keys can be exported");
        int bits = priv.Parameters.N.BitLength;
        var sec1 = new ECPrivateKeyStructure(bits, priv.D, new DerBitString(PublicKey().Q.GetEncoded(false)), new X962Parameters(oid));
        return Pem("EC PRIVATE KEY", sec1.GetDerEncoded());
    }

    /// <summary>Signs <paramref name="data"/> hashed with <paramref name="hashAlgorithm"/>; IEEE P1363 (r||s) encoding.</summary>
    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm) =>
        SignData(data, hashAlgorithm, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>Signs <paramref name="data"/> hashed with <paramref name="hashAlgorithm"/>, encoded as <paramref name="signatureFormat"/>.</summary>
    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) {
        if (data == null) throw new ArgumentNullException(nameof(data));
        ECPrivateKeyParameters priv = _private ?? (_public == null ? Generate(SecObjectIdentifiers.SecP256r1) : throw new CryptographicException("the key has no private part"));
        ISigner s = Signer(hashAlgorithm, signatureFormat);
        s.Init(true, new ParametersWithRandom(priv, Rng));
        s.BlockUpdate(data, 0, data.Length);
        return s.GenerateSignature();
    }

    /// <summary>True when <paramref name="signature"/> (IEEE P1363, r||s) signs <paramref name="data"/> under this key.</summary>
    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm) =>
        VerifyData(data, signature, hashAlgorithm, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>True when <paramref name="signature"/>, encoded as <paramref name="signatureFormat"/>, signs <paramref name="data"/> under this key.</summary>
    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (signature == null) throw new ArgumentNullException(nameof(signature));
        ISigner s = Signer(hashAlgorithm, signatureFormat);
        s.Init(false, PublicKey());
        s.BlockUpdate(data, 0, data.Length);
        // A signature of the wrong length or a malformed DER comes back false, as on .NET.
        return s.VerifySignature(signature);
    }

    /// <summary>Drops the key.</summary>
    public void Dispose() { _private = null; _public = null; }

    private ECPrivateKeyParameters Generate(DerObjectIdentifier curve) {
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(curve, Rng));
        AsymmetricCipherKeyPair kp = g.GenerateKeyPair();
        _public = (ECPublicKeyParameters)kp.Public;
        return _private = (ECPrivateKeyParameters)kp.Private;
    }

    private ECPublicKeyParameters PublicKey() {
        if (_public == null) Generate(SecObjectIdentifiers.SecP256r1); // .NET also makes a key lazily when none was set.
        return _public!;
    }

    private void SetPublic(AsymmetricKeyParameter key) {
        _public = key as ECPublicKeyParameters ?? throw new CryptographicException("not an EC public key");
        _private = null;
    }

    private void SetPrivate(AsymmetricKeyParameter key) {
        var priv = key as ECPrivateKeyParameters ?? throw new CryptographicException("not an EC private key");
        // The public point is derived from d rather than trusted from the file, so the pair always matches.
        _public = new ECPublicKeyParameters(priv.Parameters.G.Multiply(priv.D).Normalize(), priv.Parameters);
        _private = priv;
    }

    private static ISigner Signer(HashAlgorithmName hash, DSASignatureFormat format) {
        IDigest digest = hash.Name switch {
            "SHA256" => new Sha256Digest(),
            "SHA384" => new Sha384Digest(),
            "SHA512" => new Sha512Digest(),
            "SHA1" => new Sha1Digest(),
            _ => throw new CryptographicException("unsupported hash algorithm: " + hash.Name),
        };
        IDsaEncoding encoding = format switch {
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation => PlainDsaEncoding.Instance,
            DSASignatureFormat.Rfc3279DerSequence => StandardDsaEncoding.Instance,
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
        return new DsaDigestSigner(new ECDsaSigner(), digest, encoding);
    }

    // .NET's PEM layout: 64-character base64 lines, "\n" line ends, no trailing newline.
    private static string Pem(string label, byte[] der) {
        string b64 = Convert.ToBase64String(der);
        var sb = new StringBuilder("-----BEGIN " + label + "-----\n");
        for (int i = 0; i < b64.Length; i += 64) sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
        return sb.Append("-----END " + label + "-----").ToString();
    }
}
