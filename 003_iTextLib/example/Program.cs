// Adds a signature placeholder to a PDF, signs it in one pass with a key made here, and prints
// what GetSignaturesData reads back. Usage: dotnet run --project 003_iTextLib/example -- in.pdf [out.pdf]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Signatures;
using iTextLib;

var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=iTextLib example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

var cfg = new ITextSignatureConfig
{
    SignatureName = "Signature1", Page = 1, X = 50, Y = 50, Width = 200, Height = 60,
    DigestAlgorithm = "SHA256", Reason = "Example", Certificate = certificate
};

var wrapper = new ITextSignatureWrapper();
var pdf = wrapper.AddSignaturePlaceholder(File.ReadAllBytes(args[0]), cfg);
var signed = wrapper.ApplyExternalSignature(pdf, cfg, new RsaSignature(rsa));
File.WriteAllBytes(args.Length > 1 ? args[1] : Path.ChangeExtension(args[0], ".signed.pdf"), signed);

var data = wrapper.GetSignaturesData(signed);
Console.WriteLine($"Pages: {data.PagesCount}, fields: {data.FieldsCount}, signed: {data.SignedFieldsCount}, locked: {data.IsLocked}");
foreach (var field in data.SignedFields)
    Console.WriteLine($"Signed field {field.Name} on page {field.Page} at ({field.X}, {field.Y}), {field.Width} x {field.Height}");

/// <summary>The caller's side of one-pass signing: the key never leaves this class.</summary>
class RsaSignature(RSA key) : IExternalSignature
{
    public string GetDigestAlgorithmName() => "SHA256";
    public string GetSignatureAlgorithmName() => "RSA";
    public byte[] Sign(byte[] message) => key.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
}
