/*
 * Defines signing a byte array and listing the certificates the user can pick.
 */
using ValbeTo.Shared.Signing;
using ValbeTo.Common;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ValbeTo.Signing;

public interface ISigningService
{
    /// <summary>
    /// The thumbprint picks the certificate, and the PIN is passed on for the private key.
    /// </summary>
    byte[] Sign(byte[] dataToSign, ISignatureLibrary signatureLibrary, string thumbprint, string PIN);

    List<X509Certificate2Ext> GetAvailableCertificates(bool showAllCertificates = false);
}
