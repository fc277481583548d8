// Stand-in for iText 7 (not served by the package registry here): the signatures of a form, read
// with PDFsharp's objects and BouncyCastle's CMS.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using iText.Forms;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using PS = PdfSharp.Pdf;

namespace iText.Signatures
{
    public class SignatureUtil
    {
        private readonly PdfAcroForm _form;

        public SignatureUtil(PdfDocument document)
        {
            _form = PdfAcroForm.GetAcroForm(document, false);
        }

        // The full names of the signature fields (/FT /Sig, inherited too) that hold a signature.
        public IList<string> GetSignatureNames()
        {
            var names = new List<string>();
            _form?.Walk((name, field) =>
            {
                if (FieldType(field) == "/Sig" && field.Elements.GetDictionary("/V") != null) { names.Add(name); }
                return false;
            });
            return names;
        }

        public PdfPKCS7 ReadSignatureData(string name)
        {
            var signature = _form.GetField(name).Dictionary.Elements.GetDictionary("/V");
            return new PdfPKCS7(Encoding.Latin1.GetBytes(signature.Elements.GetString("/Contents")));
        }

        private static string FieldType(PS.PdfDictionary field)
        {
            for (; field != null; field = field.Elements.GetDictionary("/Parent"))
            {
                if (field.Elements.ContainsKey("/FT")) { return field.Elements.GetName("/FT"); }
            }
            return null;
        }
    }

    public class PdfPKCS7
    {
        private readonly X509Certificate _signingCertificate;

        // contents: a CMS SignedData, padded with zeros as a signature's /Contents holds it; read
        // from a stream, it ends at the end of its first object.
        internal PdfPKCS7(byte[] contents)
        {
            var signedData = new CmsSignedData(new MemoryStream(contents));
            var signer = signedData.GetSignerInfos().GetSigners().First();
            _signingCertificate = signedData.GetCertificates().EnumerateMatches(signer.SignerID).First();
        }

        public X509Certificate GetSigningCertificate()
        {
            return _signingCertificate;
        }
    }

    public class CertificateInfo
    {
        private readonly X509Name _subject;

        private CertificateInfo(X509Name subject)
        {
            _subject = subject;
        }

        public static CertificateInfo GetSubjectFields(X509Certificate certificate)
        {
            return new CertificateInfo(certificate.SubjectDN);
        }

        // The first value of a field named as in X509Name, such as "CN"; null where it is absent.
        public string GetField(string field)
        {
            return _subject.GetValueList(X509Name.DefaultLookup[field.ToLowerInvariant()]).FirstOrDefault();
        }
    }
}
