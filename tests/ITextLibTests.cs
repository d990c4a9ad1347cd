/*
 * Runs ITextSignatureWrapper against small blank PDFs made with PdfSharp: adding and reading
 * placeholders, removing them, two-step signing with a hash returned and a signature filled in
 * later, one-pass signing in CMS and CAdES, error reporting for non-PDF input, and licence
 * loading. Results are checked outside the wrapper by finding the last /ByteRange in the raw
 * bytes, rebuilding the covered bytes and parsing the hex signature in the gap with BouncyCastle.
 * All signing uses one self-signed RSA certificate and its key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using iText.Commons.Exceptions;
using iText.Signatures;
using iTextLib;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;

namespace ValbeTo.Tests;

public class ITextLibTests
{
    /// <summary>
    /// The same key signs the certificate and also backs RsaSignature, so signatures made with it
    /// verify against Certificate.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly X509Certificate2 Certificate = new CertificateRequest("CN=Test", Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

    /// <summary>
    /// Built with no folders to search and no licence file name.
    /// </summary>
    private static readonly ITextSignatureWrapper Wrapper = new(new string[0], null);

    /// <summary>
    /// Returns a document of blank pages, two by default.
    /// </summary>
    private static byte[] MakePdf(int pages = 2)
    {
        var document = new PdfSharp.Pdf.PdfDocument();
        for (var i = 0; i < pages; i++)
            document.AddPage();
        var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Every placeholder gets the same rectangle, which PlaceholderIsReadBack checks on the way
    /// back.
    /// </summary>
    private static ITextSignatureConfig Config(string name, int page = 1) => new()
    {
        SignatureName = name, Page = page, X = 10, Y = 20, Width = 150, Height = 50,
        DigestAlgorithm = "SHA256", Certificate = Certificate
    };

    /// <summary>
    /// Aggregate feeds each result into the next call, so the placeholders are added one after
    /// another in the order given.
    /// </summary>
    private static byte[] WithPlaceholders(params string[] names) =>
        names.Aggregate(MakePdf(), (pdf, name) => Wrapper.AddSignaturePlaceholder(pdf, Config(name)));

    /// <summary>The /ByteRange of the last signature and the bytes it covers.</summary>
    private static (int GapStart, int GapEnd, byte[] Covered) Ranges(byte[] pdf)
    {
        // Latin1 maps each byte to one char, so string offsets equal byte offsets; for [0 100 300
        // 50] group 1 gives the gap start 100 and group 2 the gap end 300.
        var match = Regex.Matches(Encoding.Latin1.GetString(pdf), @"/ByteRange\s*\[0 (\d+) (\d+) (\d+)").Last();
        int start = int.Parse(match.Groups[1].Value), end = int.Parse(match.Groups[2].Value);
        // The covered bytes are everything before the gap plus everything from the gap end
        // onwards, e.g. bytes 0–99 and 300–349.
        return (start, end, pdf[..start].Concat(pdf[end..]).ToArray());
    }

    private static CmsSignedData Cms(byte[] pdf)
    {
        var (start, end, covered) = Ranges(pdf);
        // The gap holds "<hex>", so one byte is skipped at each end before the hex is decoded to
        // DER.
        var der = Convert.FromHexString(Encoding.ASCII.GetString(pdf, start + 1, end - start - 2));
        var contentInfo = ContentInfo.GetInstance(new Asn1InputStream(der).ReadObject());
        // The signature is detached, so the covered bytes are supplied as its signed content.
        return new CmsSignedData(new CmsProcessableByteArray(covered), contentInfo);
    }

    [Fact]
    public void PlaceholderIsReadBack()
    {
        var pdf = Wrapper.AddSignaturePlaceholder(MakePdf(), Config("Sig_A", page: 2));

        var data = Wrapper.GetSignaturesData(pdf);

        Assert.True(data.IsSuccessful);
        Assert.Equal(2, data.PagesCount);
        Assert.Equal((1, 0), (data.FieldsCount, data.SignedFieldsCount));
        var placeholder = Assert.Single(data.Placeholders);
        Assert.Equal(("Sig_A", 2), (placeholder.Name, placeholder.Page));
        // Y reads back as 70, the configured 20 plus the height 50, while X, width and height
        // match the config.
        Assert.Equal((10f, 70f, 150f, 50f), (placeholder.X, placeholder.Y, placeholder.Width, placeholder.Height));
    }

    [Fact]
    public void RemovePlaceholdersByNameOrAll()
    {
        // The first three names are ones LornemexOnly should remove; Mine should survive it.
        var pdf = WithPlaceholders("solveren_1", "x trust center", "Trust_Center_2", "Mine");

        var filtered = Wrapper.GetSignaturesData(Wrapper.RemovePlaceholders(pdf, RemovePlaceholdersBehavior.LornemexOnly));
        var all = Wrapper.GetSignaturesData(Wrapper.RemovePlaceholders(pdf, RemovePlaceholdersBehavior.All));

        Assert.Equal(new[] { "Mine" }, filtered.Placeholders.Select(p => p.Name));
        Assert.Equal(0, all.FieldsCount);
    }

    [Fact]
    public void DeferredSigningFillsTheGapOnly()
    {
        var cfg = Config("Deferred");
        // Reserves the signature gap and returns through hash the digest the external signer must
        // sign.
        var prepared = Wrapper.ApplyEmptySignature(MakePdf(), cfg, out var hash);
        var (start, end, covered) = Ranges(prepared);
        // The returned hash is the SHA-256 of the bytes outside the gap.
        Assert.Equal(SHA256.HashData(covered), hash);

        var signatureValue = Key.SignData(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // ApplySignedHash puts the given value into the reserved gap; the test checks the bytes
        // match, not that the signature is valid.
        var signed = Wrapper.ApplySignedHash(prepared, hash, signatureValue, cfg);

        // Same length and same covered bytes: only the gap is written, so the hash worked out
        // earlier still holds.
        Assert.Equal(prepared.Length, signed.Length);
        Assert.Equal(covered, Ranges(signed).Covered);
        var signer = Cms(signed).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        Assert.Equal(signatureValue, signer.GetSignature());
        // The message-digest signed attribute must carry the hash returned by ApplyEmptySignature.
        var digest = signer.SignedAttributes[CmsAttributes.MessageDigest].AttrValues[0];
        Assert.Equal(hash, Asn1OctetString.GetInstance(digest).GetOctets());
        var data = Wrapper.GetSignaturesData(signed);
        Assert.Equal(new[] { "Deferred" }, data.SignedFields.Select(f => f.Name));
    }

    [Theory]
    [InlineData(CryptographicStandard.CMS)]
    [InlineData(CryptographicStandard.CADES)]
    public void OnePassSignatureVerifies(CryptographicStandard standard)
    {
        var cfg = Config("OnePass");
        cfg.CryptographicStandard = standard;
        cfg.Text = "Signed by\nTest";

        // Signs into an existing placeholder with the same name instead of creating a new field.
        var signed = Wrapper.ApplyExternalSignature(WithPlaceholders("OnePass"), cfg, new RsaSignature());

        var signer = Cms(signed).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        // Checks the CMS signature against the certificate's public key after converting it to
        // BouncyCastle's type.
        Assert.True(signer.Verify(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(Certificate)));
        // Only CAdES adds the signing-certificate-v2 signed attribute; plain CMS must not have it.
        Assert.Equal(standard == CryptographicStandard.CADES,
            signer.SignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2] != null);
        Assert.Equal(1, Wrapper.GetSignaturesData(signed).SignedFieldsCount);
    }

    [Fact]
    public void NoPdfIsReportedNotThrown()
    {
        // Non-PDF input comes back as a failed result carrying the exception instead of throwing.
        var data = Wrapper.GetSignaturesData(Encoding.ASCII.GetBytes("no pdf here"));

        Assert.False(data.IsSuccessful);
        Assert.NotNull(data.Exception);
    }

    [Fact]
    public void LicenceFileIsRefusedAndItsAbsenceIsNot()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A null entry in the folder list and a missing licence file are both accepted.
        Assert.NotNull(new ITextSignatureWrapper(new[] { null, folder }, "licence.json"));

        File.WriteAllText(Path.Combine(folder, "licence.json"), "{}");
        // Once a licence file with that name exists, an invalid one makes the constructor throw.
        Assert.Throws<ITextException>(() => new ITextSignatureWrapper(new[] { folder }, "licence.json"));
    }

    /// <summary>
    /// One-pass signer for iText: Sign receives the data to sign, and SignData hashes it with
    /// SHA-256 before signing with PKCS#1 v1.5.
    /// </summary>
    private class RsaSignature : IExternalSignature
    {
        public string GetDigestAlgorithmName() => "SHA-256";
        public string GetSignatureAlgorithmName() => "RSA";
        public byte[] Sign(byte[] message) => Key.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
