/*
 * Base for Web API controllers that supplies the signature configuration and two per-user working
 * folders, inbox and outbox, under the user's Personal (Documents) folder. Each folder getter
 * creates its directory if it is missing, so any returned path names an existing directory. The
 * returned path ends in a backslash, so a file name can be appended directly.
 */
using Elrelia.Signer.API.Configuration;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Utils;
using Elrelia.Signer.Presentation.Helpers.Files;
using log4net;
using System;
using System.IO;
using System.Web.Http;

namespace Elrelia.Signer.Presentation.Api.Controllers.Base
{
    public class BaseApiController : ApiController
    {

        public ConfigurationDTO GetSignatureConfig()
        {          
            // The configuration is taken from NetHelper on every call.
            return NetHelper.GetConfiguration();
        }

        public String GetInboxDirectory()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            String path = documents + @"\lkt-web-signer\inbox\";

            // This must run before the return so that callers can write into the folder straight
            // away.
            CheckDirectory(path);

            return path;
        }


        public String GetOutboxDirectory()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            String path = documents + @"\lkt-web-signer\outbox\";

            CheckDirectory(path);

            return path;
        }

        private void CheckDirectory(string directory)
        {
            // Create the file directory if not exist.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// A path with no file behind it is skipped, so callers can delete without checking first.
        /// </summary>
        protected void DeleteFile(String path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

    }
}
