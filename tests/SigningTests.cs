/*
 * Runs SigningServiceMacOS against the SoftHSM2 token from the shared SmartCard fixture to check
 * certificate listing, signing with the right and the wrong PIN, and the timeout when no signer is
 * running. It then runs SigningManager end to end against a BackEndProcess and checks the status
 * of each document, plus the .sig files and fallback report the back end writes. Both classes
 * share the "App" collection, so they run one at a time and get the same SmartCard. Each test
 * starts the signer itself, because WaitingWithoutASignerTimesOut stops it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ValbeTo.Common;
using ValbeTo.MacCatalyst.Signing;
using ValbeTo.Signing;

namespace ValbeTo.Tests;

/// <summary>
/// The fixture comes in through the primary constructor, and the collection creates it once.
/// </summary>
[Collection("App")]
public class SigningServiceTests(SmartCard card)
{
    [Fact]
    public async Task ListsTheCertificatesWithAKeyUnlessAllAreAsked()
    {
        var service = await card.StartSignerAsync();

        // By default only the certificate whose id matches a key on the token is listed.
        var withKey = Assert.Single(service.GetAvailableCertificates());
        var all = service.GetAvailableCertificates(showAllCertificates: true);

        Assert.Equal(card.WithKey.Thumbprint, withKey.Thumbprint);
        Assert.True(withKey.SignatureLibrary.IsPinRequired);
        // With showAllCertificates the keyless certificate appears as well; both lists are sorted
        // so order does not matter.
        Assert.Equal(new[] { card.WithKey.Thumbprint, card.WithoutKey.Thumbprint }.Order(), all.Select(c => c.Thumbprint).Order());
    }

    [Fact]
    public async Task SignsWithTheRightPinOnly()
    {
        var service = await card.StartSignerAsync();
        var certificate = service.GetAvailableCertificates().Single();
        // The service is given a finished SHA-256 digest, not the document itself.
        var hash = SHA256.HashData("document"u8.ToArray());

        var signature = service.Sign(hash, certificate.SignatureLibrary, certificate.Thumbprint, SmartCard.Pin);
        // A wrong PIN comes back as a SignerException that carries the PKCS#11 return code.
        var wrongPin = Assert.Throws<SignerException>(() => service.Sign(hash, certificate.SignatureLibrary, certificate.Thumbprint, "0000"));

        // VerifyHash does not hash again, so this proves the card signed the digest exactly as it
        // was passed in.
        Assert.True(card.Key.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Equal("CKR_PIN_INCORRECT", wrongPin.Code);
    }

    [Fact]
    public async Task WaitingWithoutASignerTimesOut()
    {
        // With the signer stopped, a 200 ms wait must end in TimeoutException.
        SigningServiceMacOS.StopSignerProcess();

        await Assert.ThrowsAsync<TimeoutException>(() => SigningServiceMacOS.WaitForSignerReadyAsync(200));
    }
}

[Collection("App")]
public class SigningManagerTests(SmartCard card)
{
    /// <summary>
    /// Pairs a manager built on a started service with the one keyed certificate.
    /// </summary>
    private async Task<(SigningManager, X509Certificate2Ext)> StartAsync()
    {
        var service = await card.StartSignerAsync();
        return (new SigningManager(service), service.GetAvailableCertificates().Single());
    }

    [Fact]
    public async Task SignsEveryDocument()
    {
        var (manager, certificate) = await StartAsync();
        using var backEnd = new BackEndProcess();
        backEnd.Link();

        var statuses = manager.RunSigningProcedure(certificate, SmartCard.Pin);

        // The stub numbers the documents 1 and 2 in the order a.pdf, b.pdf, and the statuses come
        // back in that order.
        Assert.Equal(new[] { (1, "a.pdf", SignatureStatus.Signed), (2, "b.pdf", SignatureStatus.Signed) },
            statuses.Select(s => (s.attId, s.name, s.status)));
        foreach (var name in new[] { "a.pdf", "b.pdf" })
        {
            var document = File.ReadAllBytes(Path.Combine(backEnd.Documents, name));
            var signature = File.ReadAllBytes(Path.Combine(backEnd.Documents, name + ".sig"));
            // The back end saves each signature it receives as name.sig, and it must verify
            // against the hash of that document's bytes.
            Assert.True(card.Key.VerifyHash(SHA256.HashData(document), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }

    [Fact]
    public async Task WrongPinSignsNothing()
    {
        var (manager, certificate) = await StartAsync();
        using var backEnd = new BackEndProcess();
        backEnd.Link();

        var statuses = manager.RunSigningProcedure(certificate, "0000");

        // A wrong PIN fails every document on its own, and no signature reaches the back end.
        Assert.Equal(new[] { SignatureStatus.SignDocumentFailed, SignatureStatus.SignDocumentFailed }, statuses.Select(s => s.status));
        Assert.Empty(Directory.GetFiles(backEnd.Documents, "*.sig"));
    }

    [Fact]
    public async Task WrongOrClosedTokenIsRefused()
    {
        var (manager, certificate) = await StartAsync();
        using var backEnd = new BackEndProcess();

        backEnd.Link(token: "wrong");
        // A refused token gives one status in total, not one per document.
        var wrongToken = Assert.Single(manager.RunSigningProcedure(certificate, SmartCard.Pin));
        backEnd.Link();
        // After the session is closed, the correct token is refused the same way.
        manager.CloseSigningSession();
        var closed = Assert.Single(manager.RunSigningProcedure(certificate, SmartCard.Pin));

        Assert.Equal(SignatureStatus.InvalidOrExpiredToken, wrongToken.status);
        Assert.Equal(SignatureStatus.InvalidOrExpiredToken, closed.status);
    }

    [Fact]
    public async Task NoBackEndIsANetworkError()
    {
        var (manager, certificate) = await StartAsync();
        // Nothing listens on a freshly freed port, so the request fails with a network error and a
        // single status.
        MauiProgram.url = $"http://127.0.0.1:{BackEndProcess.FreePort()}";

        Assert.Equal(SignatureStatus.NetworkError, Assert.Single(manager.RunSigningProcedure(certificate, SmartCard.Pin)).status);
    }

    [Fact]
    public async Task MassSigningSendsTheFallbackReport()
    {
        var (manager, certificate) = await StartAsync();
        using var backEnd = new BackEndProcess();
        // Giving both attIds and conId turns on fallback reporting, and only document 2 is signed.
        backEnd.Link(attIds: "2", conId: "c1");

        var status = Assert.Single(manager.RunSigningProcedure(certificate, SmartCard.Pin));

        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(backEnd.Documents, "fallback.json")));
        Assert.Equal("c1", report.RootElement.GetProperty("conId").GetString());
        var reported = Assert.Single(report.RootElement.GetProperty("statuses").EnumerateArray());
        // The report stores the status as the enum's integer value.
        Assert.Equal((2, (int)SignatureStatus.Signed), (reported.GetProperty("attId").GetInt32(), reported.GetProperty("status").GetInt32()));
        Assert.Equal(2, status.attId);
    }
}
