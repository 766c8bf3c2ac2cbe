/*
 * Collects every certificate in the current user's personal certificate store that has a private
 * key, logging the store count and each issuer at debug level. The store is opened read-only and
 * closed before the collection is returned. An empty store gives an empty collection.
 */
namespace Elrelia.Signer.Core.Utils
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;

    public class StoreCertHelper
    {
        public static X509Certificate2Collection getCertificatesFromStore()
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            LogHelper.Log.Debug("Get store certs");
            LogHelper.Log.Debug("Store certs count= " + store.Certificates.Count);


            X509Certificate2Enumerator storeenum = store.Certificates.GetEnumerator();

            while (storeenum.MoveNext())
            {
                X509Certificate2 cert = storeenum.Current;
                LogHelper.Log.Debug(cert.Issuer);
                if (cert.HasPrivateKey)
                    certificates.Add(cert);
            }


            store.Close();
            return certificates;
        }
    }
}
