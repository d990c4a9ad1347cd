/*
 * RunSigningProcedure posts the certificate chain to the hash endpoint and gets one DocumentHash
 * per document. It signs each hash through the ISigningService, uploads each signature on its own,
 * and collects one AttStatus per document. A failure before the loop gives a one-element list
 * holding just that status. Every request uses a new RestClient on MauiProgram's static url, with
 * the bearer token. CloseSigningSession ends the session on the back end with a DELETE and only
 * logs the outcome.
 */
using System.Net;
using System.Text.Json;
using RestSharp;
using RestSharp.Serializers.Json;
using ValbeTo.Common;
using ValbeTo.MacCatalyst.Signing;
using ValbeTo.Pages;

namespace ValbeTo.Signing;

/// <summary>
/// Talks to the back end named by the link (MauiProgram's url, endpoints and token): fetches the
/// documents' hashes, has them signed and uploads the signatures.
/// </summary>
public class SigningManager
{
    private readonly ISigningService signingService;
    /// <summary>
    /// Made here, not injected.
    /// </summary>
    private readonly ValbeTo.Shared.Common.ILogger logger = new Logger();

    public SigningManager(ISigningService _signingService)
    {
        signingService = _signingService;
    }

    public List<AttStatus> RunSigningProcedure(X509Certificate2Ext? certificate, string? PIN)
    {
        // No request is sent; the caller gets a single CertificateNotSpecified status.
        if (certificate?.Certificate is null)
            return Failed(SignatureStatus.CertificateNotSpecified);

        // The same base64 list goes into the hash request and into every upload.
        var certificates = MainPage.GetBase64Certificates(certificate.Certificate);
        using var client = CreateClient();

        var response = client.Execute<List<DocumentHash>>(CreateRequest(MauiProgram.hashEndpoint, Method.Post)
            .AddJsonBody(new { MauiProgram.reportId, MauiProgram.attIds, MauiProgram.conId, certificates }));

        // The order matters: 401/403 are checked first, and then status 0, which RestSharp gives
        // when no HTTP response came back. Any other non-success code means DownloadDataFailed,
        // and a success whose body did not deserialise means InvalidServerResponse.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return Failed(SignatureStatus.InvalidOrExpiredToken);
        if (response.StatusCode == 0)
            return Failed(SignatureStatus.NetworkError);
        if (!response.IsSuccessStatusCode)
            return Failed(SignatureStatus.DownloadDataFailed);
        if (response.Data is null)
            return Failed(SignatureStatus.InvalidServerResponse);

        var statuses = new List<AttStatus>();
        // Documents are handled one at a time in the order received; a failing document gets its
        // own status and the rest still run.
        foreach (var document in response.Data)
        {
            var attStatus = new AttStatus { name = document.Name ?? "", attId = document.AttId, caseId = document.CaseId, ppaId = document.PpaId };
            attStatus.status = SignDocument(client, document, certificate, certificates, PIN);
            logger.Log(attStatus.generateInfo());
            statuses.Add(attStatus);
        }

        // Sent once, after all documents, with every status; its result is only logged and does
        // not change what is returned.
        if (MauiProgram.ShouldSendMassSigningFallback)
        {
            var fallback = client.Execute(CreateRequest(MauiProgram.endpoint + "/fallback", Method.Post)
                .AddJsonBody(new { MauiProgram.conId, MauiProgram.attIds, statuses }));
            logger.Log($"Mass signing fallback sent: {(int)fallback.StatusCode}");
        }

        return statuses;
    }

    /// <summary>
    /// Tells the back end that the signing session is over. Best effort: never throws.
    /// </summary>
    public void CloseSigningSession()
    {
        // CreateClient needs the url, so nothing is sent without one.
        if (string.IsNullOrEmpty(MauiProgram.url))
            return;
        try
        {
            using var client = CreateClient();
            var response = client.Execute(CreateRequest(MauiProgram.endpoint, Method.Delete));
            logger.Log($"Signing session closed: {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            logger.LogError($"Closing the signing session failed: {ex.Message}");
        }
    }

    private SignatureStatus SignDocument(RestClient client, DocumentHash document, X509Certificate2Ext certificate, List<string>? certificates, string? PIN)
    {
        // A nonzero status from the back end is cast straight to SignatureStatus, and that
        // document is neither signed nor uploaded.
        if (document.Status != 0)
            return (SignatureStatus)document.Status;
        if (string.IsNullOrEmpty(document.Hash))
            return SignatureStatus.EmptyHash;

        byte[] signature;
        try
        {
            // The back end's base64 hash is decoded here and passed as the data to sign.
            signature = signingService.Sign(Convert.FromBase64String(document.Hash), certificate.SignatureLibrary, certificate.Thumbprint, PIN!);
        }
        catch (SignerException ex) when (ex.Code == SignerException.CertificateNotFound)
        {
            // Only these two SignerException codes get their own status; other codes, such as
            // PKCS#11 return values, fall through to SignDocumentFailed below.
            return SignatureStatus.FailedToRetrieveCertificate;
        }
        catch (SignerException ex) when (ex.Code == SignerException.NoPrivateKey)
        {
            return SignatureStatus.CertificateKeyEmpty;
        }
        catch (Exception ex)
        {
            logger.LogError($"Signing {document.Name} failed: {ex.Message}");
            return SignatureStatus.SignDocumentFailed;
        }
        // A missing or empty signature is reported and not uploaded.
        if (signature is null || signature.Length == 0)
            return SignatureStatus.EmptyResult;

        // The upload goes to the main endpoint, not the hash endpoint, carrying the document's
        // three ids and the certificate list.
        var upload = client.Execute(CreateRequest(MauiProgram.endpoint, Method.Post).AddJsonBody(new
        {
            MauiProgram.reportId, document.AttId, document.CaseId, document.PpaId,
            signature = Convert.ToBase64String(signature), certificates
        }));
        // A non-success reply, or no reply at all, marks only this document as failed.
        return upload.IsSuccessful ? SignatureStatus.Signed : SignatureStatus.InvalidServerResponse_Upload;
    }

    private static RestClient CreateClient()
    {
        // ServerCertValidationHelper adjusts the options before the client is built from them.
        var options = new RestClientOptions(MauiProgram.url!);
        ServerCertValidationHelper.ConfigureRestClientOptions(options);
        // AttStatus keeps its values in fields.
        return new RestClient(options, configureSerialization: s => s.UseSystemTextJson(new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true }));
    }

    /// <summary>
    /// The token is read at each call, so every request carries the current MauiProgram.token.
    /// </summary>
    private static RestRequest CreateRequest(string? resource, Method method) =>
        new RestRequest(resource, method).AddHeader("Authorization", $"Bearer {MauiProgram.token}");

    private List<AttStatus> Failed(SignatureStatus status)
    {
        // Only the status is set; the name and ids keep their defaults.
        var attStatus = new AttStatus { status = status };
        logger.Log(attStatus.generateInfo());
        return new List<AttStatus> { attStatus };
    }

    /// <summary>
    /// A document the back end hands out: its hash to sign, or a status when it won't.
    /// </summary>
    private record DocumentHash(int AttId, int CaseId, int PpaId, string? Name, string? Hash, int Status);
}
