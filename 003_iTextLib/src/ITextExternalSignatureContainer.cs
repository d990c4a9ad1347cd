/*
 * Supplies the two signature containers iText calls during a two-step external signing.
 * ExternalEmptySignatureContainer runs first: iText streams it the bytes the signature will cover,
 * it keeps their digest in DocumentHash and returns no bytes, so the reserved signature space
 * stays empty. ExternalHashSignatureContainer runs in a later deferred pass. It packs a signature
 * value made elsewhere, the certificate chain and the earlier hash into a detached PKCS#7 blob,
 * and iText writes that blob into the reserved space. Both containers set the same Filter and
 * SubFilter, so the dictionary matches what is finally written.
 */
using System;
using System.IO;
using iText.Commons.Bouncycastle.Cert;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.X509;
using iText.Bouncycastle.X509;

namespace iTextLib
{
    #region Containers

    public class ExternalEmptySignatureContainer : IExternalSignatureContainer
    {
        private readonly string _hashAlgorithm;
        protected X509Certificate[] chain;

        public string HashAlgorithm => _hashAlgorithm;
        /// <summary>
        /// Null until Sign has run; the wrapper reads it right after SignExternalContainer returns.
        /// </summary>
        public byte[] DocumentHash { get; private set; }

        public ExternalEmptySignatureContainer(string hashAlgorithm, X509Certificate[] chain)
        {
            _hashAlgorithm = hashAlgorithm;
            this.chain = chain;
        }

        public byte[] Sign(Stream inputStream)
        {
            try
            {
                // The stream covers only the signature's byte ranges, so the reserved contents gap
                // is not part of this digest.
                this.DocumentHash = DigestAlgorithms.Digest(inputStream, HashAlgorithm);

                return new byte[0];   
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Put(PdfName.Filter, PdfName.Adobe_PPKLite);
            signDic.Put(PdfName.SubFilter, PdfName.Adbe_pkcs7_detached);
        }
    }

    public class ExternalHashSignatureContainer : IExternalSignatureContainer
    {
        private readonly byte[] _signedHash;
        private readonly byte[] _hash;
        protected X509Certificate[] chain;
        private readonly ITextSignatureConfig _config;

        public string HashAlgorithm => _config.DigestAlgorithm;
        public PdfSigner.CryptoStandard CryptographicStandard => _config.ITextCryptographicStandard;

        public ExternalHashSignatureContainer(X509Certificate[] chain, byte[] hash, byte[] signedHash, ITextSignatureConfig cfg)
        {
            _hash = hash;
            _signedHash = signedHash;
            this.chain = chain;
            this._config = cfg;
        }

        public byte[] Sign(Stream inputStream)
        {
            try
            {
                var wrappedChain = new IX509Certificate[this.chain.Length];

                for (int i = 0; i < wrappedChain.Length; i++)
                {
                    wrappedChain[i] = new X509CertificateBC(this.chain[i]);
                }

                // No private key is passed because the signing happened outside this code; false
                // asks for no encapsulated content, which matches the detached SubFilter.
                PdfPKCS7 signature = new PdfPKCS7(null, wrappedChain, HashAlgorithm, false);

                signature.SetExternalSignatureValue(_signedHash, null, "RSA");

                // No timestamp client, OCSP responses or CRLs are passed, so the blob carries only
                // the chain, the hash and the signature value.
                return signature.GetEncodedPKCS7(_hash, this.CryptographicStandard, null, null, null);
            }
            catch (System.IO.IOException ioe)
            {
                throw new Exception(ioe.Message);
            }
        }

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Put(PdfName.Filter, PdfName.Adobe_PPKLite);
            signDic.Put(PdfName.SubFilter, PdfName.Adbe_pkcs7_detached);
        }
    }

    #endregion
}
