/*
 * Lists the outcomes of signing a document. Signed, 0, is the only success.
 */
namespace ValbeTo;

public enum SignatureStatus
{
    Signed = 0, // OK

    DownloadDocumentFailed = 1,
    EmptyFile = 2,
    SignDocumentFailed = 3,
    EmptyResult = 4,

    CertificateNotSpecified = 5,
    CertificateFailedToLoad = 6,
    InvalidOrExpiredToken = 7,
    NetworkError = 8,

    EmptyHash = 9,
    DownloadDataFailed = 10,

    SignDocumentCancelled = 11,

    CertificateKeyEmpty = 12,
    FailedToRetrieveCertificate = 13,
    InvalidServerResponse = 14,

    InvalidServerResponse_Upload = 15,

    DocumentLocked = 16,

    KeysetNotDefined = 17,
    NotConfiguredToApplySignatureImage = 18,

    SignatureConfigurationNotFound = 19,
    DocumentIsEmpty = 20,
    VersionNotSupported = 21,

    /// <summary>
    /// Sits apart from the others at 100, so new codes can be added below it.
    /// </summary>
    UnknownError = 100
}
