/*
 * Holds the settings for one signing or placeholder call: the field name, its page and box, the
 * appearance text or image, the digest algorithm, the certificate and the CMS or CAdES choice. The
 * empty-signature and signed-hash steps can share one instance, which keeps the field name and
 * digest algorithm the same between them.
 */
using System.Security.Cryptography.X509Certificates;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Annot;
using iText.Signatures;
using Newtonsoft.Json;

namespace iTextLib
{
    #region Configuration

    public class ITextSignatureConfig
    {
        private float _height;
        private float _width;
        private float _y;
        private float _x;

        public string SignatureName { get; set; }
        public float Height { get => _height; set => _height = value; }
        public float Width { get => _width; set => _width = value; }
        public float Y { get => _y; set => _y = value; }
        public float X { get => _x; set => _x = value; }

        /// <summary>
        /// Rebuilt on every read, with X and Y as the lower-left corner plus Width and Height, so
        /// changes to those four show up at once.
        /// </summary>
        public Rectangle Rectangle { get
            {
                return new Rectangle(X, Y, Width, Height);
            } }

        public int Page { get; set; }
        public string DigestAlgorithm { get; set; }
        public bool EnableLtv { get; set; }
        public string ContactInfo { get; set; }
        public string LocationInfo { get; set; }
        public string Reason { get; set; }
        public string Text { get; set; }
        public bool EnableValidationAppearance { get; set; }
        public byte[] Img { get; set; }
        public bool UseExistingPlaceholder { get; set; }
        public int Pages { get; set; }
        public ITextPageDetails PageDetails { get; set; }
        /// <summary>
        /// Newtonsoft JSON skips this property, so a config read back from JSON has no certificate
        /// until one is assigned.
        /// </summary>
        [JsonIgnore]
        public X509Certificate2 Certificate { get; set; }
        public float Margin { get; set; }
        public CryptographicStandard CryptographicStandard { get; set; }
        public iText.Signatures.PdfSigner.CryptoStandard ITextCryptographicStandard
        {
            get
            {
                switch (this.CryptographicStandard)
                {
                    case CryptographicStandard.CMS:
                        return iText.Signatures.PdfSigner.CryptoStandard.CMS;
                    case CryptographicStandard.CADES:
                        return iText.Signatures.PdfSigner.CryptoStandard.CADES;
                    // Any value outside the two members, such as a cast integer, falls back to
                    // CMS; CMS is also the enum's zero value, so it is the default.
                    default:
                        return iText.Signatures.PdfSigner.CryptoStandard.CMS;
                }
            }
        }
    }

    #endregion

    public enum CryptographicStandard
    {
        CMS,
        CADES,
    }
}
