/*
 * Opens a token session for each call to create a signing request, list the token's objects or
 * delete dummy objects, and disposes the session when the call ends. Enrollment runs in order:
 * check space, generate the request, check for a key under the returned label, then hex-encode the
 * request into the returned model.
 */
using Elrelia.Signer.Core;
using Elrelia.Signer.Enroll.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Elrelia.Signer.Enroll {
	public class EnrollWorker {

		#region enroll

		public EnrollModel createCsrInToken(string subject, string userName, string password, string labelCommon, string librarySelected, int slot = 0) {
			EnrollModel enrollModel;
			using (TokenTransaction tokenTransaction = new TokenTransaction( slot, librarySelected, password)) {
				tokenTransaction.HasEnoughSpace();
				Dictionary<string, byte[]> csrKeys = tokenTransaction.CreateCsrForToken(userName, labelCommon);
                // Only the first dictionary entry is used; its key is both the label checked here
                // and the CommonLabel returned.
                tokenTransaction.ExistPrivateKeyWithLabel(csrKeys.FirstOrDefault().Key);
				String csr = Services.BuildCSRHexa(csrKeys.FirstOrDefault().Value);
				enrollModel = new EnrollModel() { UserName = userName, CommonLabel = csrKeys.FirstOrDefault().Key, Csr = csr };
			}
			return enrollModel;
		}

		public void GetObjects(string librarySelected, int slot = 0) {
			// The session is opened with an empty password, unlike enrollment.
			using (TokenTransaction tokenTransaction = new TokenTransaction(slot, librarySelected, "")) {
				tokenTransaction.GetObjects();
			}
		}

		public void DeleteObjects(string librarySelected, int slot = 0) {
			using (TokenTransaction tokenTransaction = new TokenTransaction(slot, librarySelected, "")) {
				tokenTransaction.DeleteDummyObjects();
			}
		}

		#endregion

	}
}
