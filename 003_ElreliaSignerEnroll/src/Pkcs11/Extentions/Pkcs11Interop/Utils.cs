using System.Collections.Generic;
using Org.BouncyCastle.Asn1.X509;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    public static class Utils
    {
        /// <summary>
        /// The values of a distinguished name by attribute OID ("2.5.4.3" for the common name), in
        /// the order they appear.
        /// </summary>
        public static Dictionary<string, List<string>> ParseX509Name(X509Name name)
        {
            var result = new Dictionary<string, List<string>>();
            var oids = name.GetOidList();
            var values = name.GetValueList();
            for (int i = 0; i < oids.Count; i++)
            {
                if (!result.ContainsKey(oids[i].Id))
                {
                    result[oids[i].Id] = new List<string>();
                }
                result[oids[i].Id].Add(values[i]);
            }
            return result;
        }
    }
}
