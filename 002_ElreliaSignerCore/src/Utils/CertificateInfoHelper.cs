namespace Elrelia.Signer.Core.Utils
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Elrelia.Signer.Core.Certificates;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;

    /// <summary>
    /// Names shown on stamps and lists, read from a certificate or from a distinguished name string.
    /// </summary>
    public static class CertificateInfoHelper
    {
        /// <summary>
        /// Common name of the issuer.
        /// </summary>
        public static string ExtractCertificateIssuerName(Certificate cert)
        {
            return GetValue(cert.SigningCertificate.IssuerDN, X509Name.CN);
        }

        /// <summary>
        /// Common name of the subject.
        /// </summary>
        public static string ExtractCertificateSubjectName(Certificate cert)
        {
            return GetValue(cert.SigningCertificate.SubjectDN, X509Name.CN);
        }

        /// <summary>
        /// First subject alternative name (e-mail, DNS name, URI or the CN of a directory name); empty when there is none.
        /// </summary>
        public static string ExtractCertificateAlternativeSubjectName(Certificate cert)
        {
            var names = cert.SigningCertificate.GetSubjectAlternativeNames();
            if (names == null)
                return "";
            foreach (var name in names)
            {
                if (name.Count < 2)
                    continue;
                if (name[1] is string text && text.Length > 0)
                {
                    if ((int)name[0] == GeneralName.DirectoryName)
                        return GetValue(new X509Name(text), X509Name.CN);
                    return text;
                }
            }
            return "";
        }

        /// <summary>
        /// Given name and surname of the subject; the common name when the certificate has neither.
        /// </summary>
        public static string ExtractCertificateFullName(Certificate cert)
        {
            X509Name subject = cert.SigningCertificate.SubjectDN;
            string fullName = (GetValue(subject, X509Name.GivenName) + " " + GetValue(subject, X509Name.Surname)).Trim();
            return fullName.Length > 0 ? fullName : GetValue(subject, X509Name.CN);
        }

        /// <summary>
        /// Organization of the subject.
        /// </summary>
        public static string ExtractCertificateOrganizationName(Certificate cert)
        {
            return GetValue(cert.SigningCertificate.SubjectDN, X509Name.O);
        }

        /// <summary>
        /// CN of a distinguished name such as "CN=Name, O=Org, L=City".
        /// </summary>
        public static string GetCN(string subjectDN)
        {
            return GetValue(subjectDN, "CN");
        }

        public static string GetOrganization(string subjectDN)
        {
            return GetValue(subjectDN, "O");
        }

        /// <summary>
        /// Locality, else state, else country.
        /// </summary>
        public static string GetPlace(string subjectDN)
        {
            return GetValue(subjectDN, "L", "ST", "S", "C");
        }

        public static string GetSerialNumber(string subjectDN)
        {
            return GetValue(subjectDN, "SERIALNUMBER", "SN", "OID.2.5.4.5", "2.5.4.5");
        }

        private static string GetValue(X509Name name, DerObjectIdentifier oid)
        {
            return name.GetValueList(oid).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// First value of the first key found; the DN's parts are split at commas outside quotes and escapes.
        /// </summary>
        private static string GetValue(string dn, params string[] keys)
        {
            var parts = new Dictionary<string, string>();
            if (dn != null)
            {
                var part = new StringBuilder();
                bool quoted = false;
                for (int i = 0; i <= dn.Length; i++)
                {
                    char c = i < dn.Length ? dn[i] : ',';
                    if (c == '\\' && i + 1 < dn.Length)
                        part.Append(dn[++i]);
                    else if (c == '"')
                        quoted = !quoted;
                    else if ((c == ',' || c == ';' || c == '+') && !quoted)
                    {
                        string[] pair = part.ToString().Split(new[] { '=' }, 2);
                        if (pair.Length == 2 && !parts.ContainsKey(pair[0].Trim().ToUpperInvariant()))
                            parts[pair[0].Trim().ToUpperInvariant()] = pair[1].Trim();
                        part.Clear();
                    }
                    else
                        part.Append(c);
                }
            }
            foreach (string key in keys)
                if (parts.TryGetValue(key, out string value))
                    return value;
            return "";
        }
    }
}
