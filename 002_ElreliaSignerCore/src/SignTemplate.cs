using System.Collections.Generic;

namespace Elrelia.Signer.Core
{
    /// <summary>
    /// A named set of certificate data shown on the signature, kept in the configuration.
    /// </summary>
    public class SignTemplate
    {
        public string Name { get; set; }

        public KeyValuePair<int, object> TemplateID { get; set; }

        public string WatermarkFrom { get; set; }

        public int IdTemplate { get; set; }

        public SignTemplateKeys Subject { get; set; }

        public SignTemplateKeys SubjectAlternativeNames { get; set; }
    }

    /// <summary>
    /// Which certificate fields a sign template shows.
    /// </summary>
    public class SignTemplateKeys
    {
        public bool CommonName { get; set; }

        public bool SerialNumber { get; set; }

        public bool Organization { get; set; }
    }
}
