/*
 * Passes file downloads, uploads, name checks and outbox paths on to the Core file helpers. Only
 * `UploadFile` changes behaviour: an exception becomes a failure `ResultDTO`, built through the
 * mapper service, instead of being thrown. The other methods return the helper's result unchanged
 * and let its exceptions pass.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Core.Utils;
using System;
using System.Threading.Tasks;

namespace Elrelia.Signer.API.Services
{
    public class FileTransferService : IFileTransferService
    {
        IMapperService _mapperService;

        public FileTransferService(IMapperService mapperService)
        {
            _mapperService = mapperService;
        }

        public string DownloadFile(string sourceUrl, string fileName)
        {
            return FileTransferHelper.DownloadFile(sourceUrl, fileName);
        }

        public async Task<ResultDTO> UploadFile(string source, string destUrl)
        {
            try
            {
                // Runs synchronously; the method completes only after the upload has finished or
                // thrown.
                FileTransferHelper.UploadFile(source, destUrl);
                // The success result is built directly as a DTO, while the failure path goes
                // through the mapper.
                return new ResultDTO()
                {
                    SuccessState = (int)ResultDTO.ResultStates.Success,
                    Message = "Ok"
                };
            }
            catch (Exception ex)
            {
                // The failure result has the Failure state, with the code 80003 and the message.
                var result = new Result((int)Core.HandledException.Codes.RemoteFileUploadError)
                {
                    SuccessState = Result.RESULT_FAIL,
                    HandledException = ex,
                    Message = ex.Message
                };
                // Mapping turns the Core `Result` into the DTO form that the success path returns,
                // so callers get one type either way.
                return await Task.FromResult(_mapperService.Map<Result, ResultDTO>(result));
            }
        }

        public string GetValidFileName(string sourceUrl)
        {
            return FileHelper.GetValidFileName(sourceUrl);
        }

        public bool CheckRemoteFile(string target)
        {
            return FileTransferHelper.CheckRemoteFile(target);
        }

        public string GetOutboxPath(string fileName)
        {
            return FileTransferHelper.GetOutboxPath(fileName);
        }
    }
}
