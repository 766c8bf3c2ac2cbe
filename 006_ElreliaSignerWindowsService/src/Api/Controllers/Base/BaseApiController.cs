/*
 * Inbox and outbox folder paths for the signing controllers, under the user's Documents folder,
 * with each folder created on first use. It also deletes files without failing when they are
 * missing. Returned paths end in a backslash, so callers append a bare file name.
 */
using Elrelia.Signer.Core;
using Elrelia.Signer.WindowsService.Exceptions;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Http;

namespace Elrelia.Signer.WindowsService.Api.Controllers.Base
{
    public class BaseApiController : ApiController
    {
        #region Métodos comunes.
        /// <summary>
        /// Reads the signature settings through Core.Configuration.Load on every call. Callers
        /// change the returned object for one request.
        /// </summary>
        public Configuration GetSignatureConfig()
        {
            return Core.Configuration.Load();
        }

        public string GetInboxDirectory()
        {
            string path = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\lkt-web-signer\inbox\";

            CheckDirectory(path);

            return path;
        }

        public string GetOutboxDirectory()
        {
            string path = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\lkt-web-signer\outbox\";

            CheckDirectory(path);

            return path;
        }

        /// <summary>
        /// Creates the folder only when it is absent, so GetInboxDirectory and GetOutboxDirectory
        /// can run before any file write.
        /// </summary>
        private void CheckDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Does nothing when the path does not exist.
        /// </summary>
        protected void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        #endregion
    }
}
