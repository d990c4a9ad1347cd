// Stand-in for iText: its exception, licence check and certificate wrapper.
using System;
using System.IO;

namespace iText.Commons.Exceptions
{
    public class ITextException : Exception
    {
        public ITextException(string message) : base(message) { }

        public ITextException(string message, Exception cause) : base(message, cause) { }
    }
}

namespace iText.Licensing.Base
{
    /// <summary>
    /// The licence check. No licence can be verified here, so every licence file is refused.
    /// </summary>
    public static class LicenseKey
    {
        public static void LoadLicenseFile(FileInfo licenseFile)
        {
            throw new iText.Commons.Exceptions.ITextException(
                $"No licence can be verified: {licenseFile.FullName} is refused.");
        }
    }
}

namespace iText.Commons.Bouncycastle.Cert
{
    public interface IX509Certificate
    {
        byte[] GetEncoded();
    }
}

namespace iText.Bouncycastle.X509
{
    public class X509CertificateBC : iText.Commons.Bouncycastle.Cert.IX509Certificate
    {
        private readonly Org.BouncyCastle.X509.X509Certificate certificate;

        public X509CertificateBC(Org.BouncyCastle.X509.X509Certificate certificate) => this.certificate = certificate;

        public byte[] GetEncoded() => certificate.GetEncoded();
    }
}
