using Elrelia.Signer.API.DataTransferObjects;
using System;
using System.Threading.Tasks;

namespace Elrelia.Signer.API.Interfaces
{
    /// <summary>
    /// GetValidFileName derives a local name from a remote URL; GetOutboxPath places a file name in the outbox folder.
    /// </summary>
    public interface IFileTransferService
    {
        String DownloadFile(string sourceUrl, string fileName);

        /// <summary>
        /// Reports failures through the ResultDTO rather than by throwing.
        /// </summary>
        Task<ResultDTO> UploadFile(String source, String destUrl);

        String GetValidFileName(string sourceUrl);

        bool CheckRemoteFile(string target);

        String GetOutboxPath(string fileName);
    }
}
