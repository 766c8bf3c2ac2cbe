using System;

namespace Elrelia.Signer.Enroll
{
    public static class Services
    {
        /// <summary>
        /// The certificate request as hex text, two upper-case digits a byte.
        /// </summary>
        public static string BuildCSRHexa(byte[] csr)
        {
            return BitConverter.ToString(csr).Replace("-", "");
        }
    }
}
