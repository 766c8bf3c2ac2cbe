namespace Elrelia.Signer.Core.Utils
{
    using System.Security.Cryptography.X509Certificates;

    public class CertificateRootHelper
    {
        /// <summary>
        /// Installs the given root certificate (DER) into the current user's trusted root store,
        /// unless it is there already.
        /// </summary>
        public static void InstalCertificate(byte[] certificate)
        {
            X509Certificate2 root = new X509Certificate2(certificate);

            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false).Count == 0)
            {
                LogHelper.Log.Debug("Installing root certificate " + root.Subject);
                store.Add(root);
            }
            store.Close();
        }
    }
}
