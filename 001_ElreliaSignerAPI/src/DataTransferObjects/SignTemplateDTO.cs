using System.Collections.Generic;

namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Site of certificate data that is collected to give the user more information about the certificate format. 
    /// </summary>
    public class SignTemplateDTO
    {
        public string Name { get; set; }

        /// <summary>
        /// The key holds the template id; the object value is untyped, so cast it with care.
        /// </summary>
        public KeyValuePair<int, object> TemplateID { get; set; }

        public string WatermarkFrom { get; set; }

        public int IdTemplate { get; set; }

        public SignTemplateKeysDTO Subject { get; set; }

        public SignTemplateKeysDTO SubjectAlternativeNames { get; set; }

    }
}
