/*
 * Wraps iText to sign PDFs held as byte arrays, to add or remove empty signature fields and to
 * report the signatures and fields a file holds. Each writing method reads the input into a
 * PdfReader and writes an incremental update to a fresh MemoryStream, then returns that stream's
 * bytes as a new array. There are two ways to sign. ApplyExternalSignature signs in one call
 * through an IExternalSignature. ApplyEmptySignature reserves space and returns the document hash,
 * and ApplySignedHash later puts a signature made from that hash into the same named field.
 * Construction first loads an iText license file from the first hint path that has one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Signatures;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Annot;
using Org.BouncyCastle.Security;
using iText.Forms;
using iText.Forms.Fields;
using iText.Forms.Form.Element;
using iText.IO.Image;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Bouncycastle.X509;
using Org.BouncyCastle.X509;
using iText.Commons.Bouncycastle.Cert;
using iText.Layout.Borders;
using iText.Licensing.Base;

namespace iTextLib
{
    #region Wrapper Interface

    /// <summary>
    /// ApplySignedHash must get the same SignatureName and DigestAlgorithm that the earlier
    /// ApplyEmptySignature call used.
    /// </summary>
    public interface IITextSignatureWrapper
    {
        byte[] ApplyEmptySignature(byte[] fileContent, ITextSignatureConfig cfg, out byte[] documentHash);
        byte[] ApplySignedHash(byte[] fileContent, byte[] originalHash, byte[] signedHash, ITextSignatureConfig cfg);
        byte[] ApplyExternalSignature(byte[] fileContent, ITextSignatureConfig cfg, IExternalSignature externalSignature);
        ITextDocumentData GetSignaturesData(byte[] fileContent);
        byte[] AddSignaturePlaceholder(byte[] fileContent, ITextSignatureConfig cfg);
        byte[] RemovePlaceholders(byte[] fileContent, RemovePlaceholdersBehavior behavior);
    }

    public class ITextSignatureWrapper : IITextSignatureWrapper
    {
        public ITextSignatureWrapper()
        {
            var hintPaths = new []
            {
                System.Reflection.Assembly.GetExecutingAssembly().Location,
                System.Reflection.Assembly.GetAssembly(typeof(ITextSignatureWrapper)).Location,
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "bins")
            };

            Initialize(hintPaths, "iTextLicence.json");
        }

        public ITextSignatureWrapper(string[] hintPaths, string fileName) => Initialize(hintPaths, fileName);

        public void Initialize(string[] hintPaths, string fileName)
        {
            // A null name falls back to the default file name; if no hint path has the file, no
            // license is loaded and no error is raised.
            if (fileName == null) fileName = "iTextLicence.json";

            foreach (var hint in hintPaths)
            {
                if (hint is null) continue;

                var licensePath = Path.Combine(hint, fileName);

                if (!File.Exists(licensePath)) continue;

                LicenseKey.LoadLicenseFile(new FileInfo(licensePath));
                // Only the first file found is loaded; later hint paths are not checked.
                break;
            }
        }

        public byte[] ApplyEmptySignature(byte[] fileContent, ITextSignatureConfig cfg, out byte[] documentHash)
        {
            PdfReader reader;
            using (var sourceStream = new MemoryStream(fileContent))
            {
                reader = new PdfReader(sourceStream);
            }

            var resultStream = new MemoryStream();

            var signer = CreateSignerWithAppearance(cfg, reader, resultStream);
            var estimatedSize = EstimateSignatureSize(cfg);

            var emptyCert = DotNetUtilities.FromX509Certificate(cfg.Certificate);

            var signature = new ExternalEmptySignatureContainer(cfg.DigestAlgorithm, new[] { emptyCert });

            // Reserves estimatedSize bytes, lets the container hash the rest of the file and
            // writes the update to resultStream; the gap stays empty until ApplySignedHash fills
            // it, and DocumentHash is only set once this call returns.
            signer.SignExternalContainer(signature, estimatedSize);

            documentHash = signature.DocumentHash;

            return resultStream.ToArray();
        }

        /// <summary>
        /// Est. max. 4KB for certificate + max. 2KB for OSCP/CRL + image size
        /// </summary>
        private static int EstimateSignatureSize(ITextSignatureConfig cfg)
        {
            // A 10,000-byte image gives 35,000 bytes; no image or an empty one gives 25,000. The
            // final PKCS#7 blob has to fit in this space when ApplySignedHash writes it.
            var estimatedSize = 25000; //heuristic value

            if (cfg.Img != null && cfg.Img.Length > 0)
                estimatedSize += cfg.Img.Length;

            return estimatedSize;
        }

        private static PdfSigner CreateSignerWithAppearance(ITextSignatureConfig cfg, PdfReader reader, MemoryStream resultStream)
        {
            var properties = CreateStampingProperties();
            var signer = new PdfSigner(reader, resultStream, properties);

            // Reason
            signer.SetReason(cfg.Reason);

            // Visualization
            if (cfg.Text != null || cfg.Img != null)
            {
                // Only a signature with text or an image gets a page box and page number;
                // otherwise the signer keeps its defaults for both.
                signer.SetPageRect(cfg.Rectangle);
                signer.SetPageNumber(cfg.Page);
            }

            // Unique signature name
            signer.SetFieldName(cfg.SignatureName);

            // Appearance
            var signatureField = new SignatureFieldAppearance("app")
                                 .SetBorder(Border.NO_BORDER)
                                 .SetHeight(cfg.Height)
                                 .SetHorizontalAlignment(HorizontalAlignment.LEFT);

            var paragraph = new Paragraph()
                .SetMargin(0)
                .SetPadding(0);

            var div = new Div();
            div.SetFillAvailableArea(true);

            if (cfg.Text != null)
            {
                // FreeSans comes from embedded resources and uses the Windows-1252 single-byte
                // encoding.
                var font = PdfFontFactory.CreateFont(ITextResources.FreeSans, "Windows-1252"
                    , PdfFontFactory.EmbeddingStrategy.PREFER_EMBEDDED);

                var lines = cfg.Text?.Split('\n');
                var counter = lines?.Length ?? 0;
                // Lines is non-null here because Text is set; the line with the most characters is
                // the one used to limit the font size.
                var longestLine = lines?.OrderByDescending(line => line.Length).First();


                var longestLineWidth = font.GetWidth(longestLine);
                var fontSize = 1000 * cfg.Width / longestLineWidth;
                // Each line is taken to need 1.6 times the font size. Three lines at size 40 need
                // 192; with cfg.Height 96 the size is divided by 192/96 and becomes 20, so the
                // text fits both ways.
                var height = counter * fontSize * 1.6f;
                if (height > cfg.Height)
                    fontSize = fontSize / (height / cfg.Height);

                paragraph.SetFont(font);
                paragraph.SetFontSize(fontSize);
                paragraph.Add(cfg.Text);

                // With text present, the image follows the text in the same paragraph and is
                // auto-scaled.
                if (cfg.Img != null)
                {
                    var img = new Image(ImageDataFactory.Create(cfg.Img));
                    img.SetAutoScale(true);
                    img.SetMargins(0, 0, 0, 0);
                    img.SetPaddings(0, 0, 0, 0);

                    paragraph.Add(img);
                }

                div.Add(paragraph);
            }
            else if (cfg.Img != null)
            {
                var img = new Image(ImageDataFactory.Create(cfg.Img));
                img.SetAutoScale(true);
                // Without text, FILL stretches the image over the whole box, so its aspect ratio
                // can change.
                img.SetObjectFit(ObjectFit.FILL);
                img.SetMargins(0, 0, 0, 0);
                img.SetPaddings(0, 0, 0, 0);

                paragraph.Add(img);
                div.SetMargin(0);
                div.Add(paragraph);
            }

            // The appearance is set even with neither text nor image, in which case its content is
            // an empty div.
            signatureField.SetContent(div);
            signer.SetSignatureAppearance(signatureField);

            return signer;
        }

        private static StampingProperties CreateStampingProperties()
        {
            var properties = new StampingProperties();
            // Append mode writes an incremental update, so the byte ranges of earlier signatures
            // stay intact; PreserveEncryption keeps an encrypted input encrypted.
            properties.UseAppendMode();
            properties.PreserveEncryption();

            return properties;
        }

        public byte[] ApplyExternalSignature(byte[] fileContent, ITextSignatureConfig cfg, IExternalSignature externalSignature)
        {
            PdfReader reader;
            using (var sourceStream = new MemoryStream(fileContent))
            {
                reader = new PdfReader(sourceStream);
            }

            var resultStream = new MemoryStream();

            var signer = CreateSignerWithAppearance(cfg, reader, resultStream);
            var estimatedSize = EstimateSignatureSize(cfg);

            var cert = DotNetUtilities.FromX509Certificate(cfg.Certificate);
            var chain = new IX509Certificate[] { new X509CertificateBC(cert) };

            // The chain holds only the signer's certificate, and no CRL, OCSP or timestamp client
            // is passed; iText obtains the value from externalSignature during this call.
            signer.SignDetached(externalSignature, chain, null, null, null, estimatedSize, cfg.ITextCryptographicStandard);

            return resultStream.ToArray();
        }

        public byte[] ApplySignedHash(byte[] fileContent, byte[] originalHash, byte[] signedHash, ITextSignatureConfig cfg)
        {
            var cert = DotNetUtilities.FromX509Certificate(cfg.Certificate);

            PdfReader reader;
            using (var sourceStream = new MemoryStream(fileContent))
            {
                reader = new PdfReader(sourceStream);
            }

            var resultStream = new MemoryStream();

            var properties = CreateStampingProperties();

            PdfSigner signer = new PdfSigner(reader, resultStream, properties);

            // Signing
            IExternalSignatureContainer external = new ExternalHashSignatureContainer(new[] { cert }, originalHash, signedHash, cfg);
            // Finds the field by cfg.SignatureName and writes the container's PKCS#7 into its
            // reserved gap; the blob must fit the size reserved in ApplyEmptySignature.
            PdfSigner.SignDeferred(signer.GetDocument(), cfg.SignatureName, resultStream, external);

            return resultStream.ToArray();
        }

        public ITextDocumentData GetSignaturesData(byte[] fileContent)
        {

            // No exception leaves this method: it is stored on the result, which makes
            // IsSuccessful false, and data gathered before the failure is kept.
            var result = new ITextDocumentData();

            try
            {
                PdfReader reader;
                using (var stream = new MemoryStream(fileContent))
                {
                    reader = new PdfReader(stream);
                    var pdfDocument = new PdfDocument(reader);

                    result.IsLocked = false;
                    result.PagesCount = pdfDocument.GetNumberOfPages();

                    // Only the first page's size is reported; with no pages, PageDetails stays
                    // null.
                    if (result.PagesCount > 0)
                    {
                        var firstPage = pdfDocument.GetPage(1);
                        var size = firstPage.GetPageSize();

                        result.PageDetails = new ITextPageDetails
                        {
                            Height = size.GetHeight(),
                            Width = size.GetWidth()
                        };
                    }

                    var acroForm = PdfAcroForm.GetAcroForm(pdfDocument, false);
                    var signUtil = new SignatureUtil(pdfDocument);

                    var signatureNames = new List<string>();
                    // With no form the flags count as 0, so signed fields are not collected.
                    var acroFormFlags = acroForm?.GetSignatureFlags() ?? 0;

                    // We will try to gather signature names only if document contains some signatures
                    if (acroFormFlags >= 1)
                    {
                        // Any nonzero SigFlags value leads here, such as bit 1, SignaturesExist.
                        signatureNames = signUtil.GetSignatureNames().ToList();
                        result.FieldsNames.AddRange(signatureNames);
                        result.SignedFieldsCount = signatureNames?.Count ?? 0;

                        SignaturePermissions perms = null;
                        foreach (var fieldName in signatureNames)
                        {
                            var signature = signUtil.GetSignature(fieldName);
                            var signatureFormField = acroForm.GetField(fieldName);
                            // Each field's position and page come from its first widget only.
                            var widget = signatureFormField.GetWidgets()[0];
                            var page = widget.GetPage();
                            var pageNumber = pdfDocument.GetPageNumber(page);
                            var rec = widget.GetRectangle().ToRectangle();

                            // Y here is the rectangle's top edge, while
                            // ITextSignatureConfig.Rectangle treats Y as the bottom edge.
                            result.SignedFields.Add(new ITextSignedFieldDetails()
                            {
                                X = rec.GetLeft(),
                                Y = rec.GetTop(),
                                Width = rec.GetWidth(),
                                Height = rec.GetHeight(),
                                Name = fieldName,
                                Page = pageNumber
                            });

                            var sigDict = signUtil.GetSignatureDictionary(fieldName);
                            // Each signature's permissions build on the previous ones, so field
                            // locks add up in signing order; once a lock is seen, IsLocked stays
                            // true.
                            perms = new SignaturePermissions(sigDict, perms);
                            if (perms.GetFieldLocks().Count > 0)
                                result.IsLocked = true;
                        }
                    }

                    // Geting placeholders...
                    var placeholders = signUtil.GetBlankSignatureNames().ToList();
                    // FieldsNames lists the signed names first and then the blank ones;
                    // FieldsCount is the sum of both lists.
                    result.FieldsNames.AddRange(placeholders);

                    result.FieldsCount = (placeholders?.Count ?? 0) + (signatureNames?.Count ?? 0);

                    foreach (var fieldName in placeholders)
                    {
                        var signature = signUtil.GetSignature(fieldName);
                        var signatureFormField = acroForm.GetField(fieldName);
                        var widget = signatureFormField.GetWidgets()[0];
                        var page = widget.GetPage();
                        var pageNumber = pdfDocument.GetPageNumber(page);
                        var rec = widget.GetRectangle().ToRectangle();

                        result.Placeholders.Add(new ITextPlaceholderDetails
                        {
                            X = rec.GetLeft(),
                            Y = rec.GetTop(),
                            Width = rec.GetWidth(),
                            Height = rec.GetHeight(),
                            Name = fieldName,
                            Page = pageNumber
                        });
                    }

                    pdfDocument.Close();
                }
            }
            catch (Exception ex)
            {
                result.Exception = ex;
            }

            return result;
        }

        public byte[] AddSignaturePlaceholder(byte[] fileContent, ITextSignatureConfig cfg)
        {
            PdfReader reader;
            using (var stream = new MemoryStream(fileContent))
            {
                reader = new PdfReader(stream);
            }

            var resultStream = new MemoryStream();

            var properties = CreateStampingProperties();

            var pdfDocument = new PdfDocument(reader, new PdfWriter(resultStream), properties);

            // Creates an empty signature field with one widget at cfg.Rectangle on cfg.Page.
            var field = new SignatureFormFieldBuilder(pdfDocument, cfg.SignatureName)
                            .SetWidgetRectangle(cfg.Rectangle)
                            .SetPage(cfg.Page)
                            .CreateSignature();

            // The PRINT flag lets the widget show when the page is printed.
            field.GetWidgets()[0]
                .SetHighlightMode(PdfAnnotation.HIGHLIGHT_OUTLINE)
                .SetFlags(PdfAnnotation.PRINT);

            // Passing true creates a form when the document has none, so a plain PDF can take a
            // placeholder.
            var acroForm = PdfFormCreator.GetAcroForm(pdfDocument, true);

            acroForm.AddField(field);

            // Closing writes the update; MemoryStream.ToArray still works on a closed stream.
            pdfDocument.Close();

            return resultStream.ToArray();
        }

        public byte[] RemovePlaceholders(byte[] fileContent, RemovePlaceholdersBehavior behavior)
        {
            PdfReader reader;
            using (var stream = new MemoryStream(fileContent))
            {
                reader = new PdfReader(stream);
            }

            var resultStream = new MemoryStream();

            var properties = CreateStampingProperties();

            var pdfDocument = new PdfDocument(reader, new PdfWriter(resultStream), properties);

            var acroForm = PdfAcroForm.GetAcroForm(pdfDocument, false);
            var signUtil = new SignatureUtil(pdfDocument);

            // Geting placeholders...
            var placeholders = signUtil.GetBlankSignatureNames().ToList();
            // Only blank signature fields are listed, so signed fields are never removed.
            foreach (var name in placeholders)
            {
                // All removes every blank field; LornemexOnly removes a blank field only when its
                // name contains one of three fixed substrings, ignoring case.
                if(behavior == RemovePlaceholdersBehavior.All)
                    PdfFormCreator.GetAcroForm(pdfDocument, false).RemoveField(name);

                else if(behavior == RemovePlaceholdersBehavior.LornemexOnly)
                {
                    // With three arguments this binds to Tools.Contains rather than
                    // string.Contains, and it matches if any of the substrings occurs.
                    if (name.Contains("SOLVEREN", "Trust_Center", "Trust Center"))
                    {
                        PdfFormCreator.GetAcroForm(pdfDocument, false).RemoveField(name);
                    }
                }
            }

            pdfDocument.Close();

            return resultStream.ToArray();
        }
    }
    #endregion

    public enum RemovePlaceholdersBehavior
    {
        LornemexOnly,
        All
    }

    internal static class Tools
    {
        /// <summary>
        /// Converts hex string (eg: "FFFF00") to byte array
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(this string hex)
        {
            // Null, empty or whitespace input gives null, not an empty array.
            if (string.IsNullOrWhiteSpace(hex))
                return null;

            // Two characters make one byte: "FFFF00" gives 0xFF, 0xFF, 0x00. With odd length the
            // last character is dropped, so "ABC" gives only 0xAB. A non-hex pair makes
            // Convert.ToByte throw.
            return Enumerable.Range(0, hex.Length / 2)
                        .Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16)).ToArray();
        }

        public static bool Contains(this string str, params string[] arguments)
        {
            for (var i = 0; i < arguments.Length; i++)
            {
                // Returns at the first argument found; an empty argument list gives false.
                if (str.IndexOf(arguments[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
    }
}
