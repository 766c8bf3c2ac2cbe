/*
 * Loads a password-protected PKCS#12 file and fills the inherited signing certificate, private key
 * and certificate path from one of its entries. The constructor only stores the path and password,
 * so ProcessCert must run before those properties are read. Failures while opening or reading the
 * store and failures while extracting its contents are wrapped in HandledException with separate
 * codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace Elrelia.Signer.Core.Certificates
{
	public class CertificateFile : CertificateExportablePk
	{
		protected string path;

		public CertificateFile(string certPath, string password)
		{
			path = certPath;
			Password = password;
		}

		public override void ProcessCert()
		{
			var alias = "";
			Pkcs12Store pkcs12Store;

			try
			{
				pkcs12Store = new Pkcs12StoreBuilder().Build();
				// Any failure here, such as a missing file or a wrong password, is reported as a
				// loading error.
				pkcs12Store.Load(new FileStream(path, FileMode.Open, FileAccess.Read), Password.ToCharArray());
			}
			catch (Exception e)
			{
				throw new HandledException(Resource.ErrorLoadingCertificate, e, (int)HandledException.Codes.CertificateLoadingError);
			}

			try
			{
				// Picks the first alias that holds a private key; if none does, alias is left at
				// the last alias listed.
				foreach (String temp in pkcs12Store.Aliases)
				{
					alias = temp;
					if (pkcs12Store.IsKeyEntry(alias))
					{
						break;
					}
				}

				SigningCertificate = pkcs12Store.GetCertificate(alias).Certificate;
				Pk = pkcs12Store.GetKey(alias).Key;
				// Chain entries are unwrapped so the path builder receives plain X509Certificate
				// objects.
				var chain = new List<X509Certificate>(pkcs12Store.GetCertificateChain(alias).Select(x => x.Certificate));
				CertificatePath = BuildCertificatePath(SigningCertificate, chain, true);
			}
			catch (Exception e)
			{
				throw new HandledException(Resource.ErrorProcessingCertificate, e, (int)HandledException.Codes.CertificateProcessingError);
			}
		}
	}
}
