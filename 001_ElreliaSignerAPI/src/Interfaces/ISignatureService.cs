/*
 * Declares the stamp, page preview, path and signing operations that SignatureService implements.
 * There, every method with an optional ConfigurationDTO falls back to the stored configuration.
 * Sign yields one ResultDTO, while SignMultiple yields a single list for the whole batch.
 */
using Elrelia.Signer.API.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace Elrelia.Signer.API.Interfaces
{
    public interface ISignatureService
    {
        string GetSignatureTitle(ConfigurationDTO model = null);

        Image GetSignatureStamp(ConfigurationDTO model = null);

        string GetPagePreview(string sourcePath, int pageNumber);

        Tuple<double, double> GetPageSize(string sourcePath);

        string GetPrependedFilePath(string sourcePath, string prependText);

        string GetPrependedDirectoryPath(string sourcePath, string prependDirectory, string prependText);

        void BeginTransaction();

        void EndTransaction();

        Task<ResultDTO> Sign(string source, string destination, ConfigurationDTO model = null);

        Task<List<ResultDTO>> SignMultiple(List<string> multipleSource, string destination, ConfigurationDTO model = null);

    }
}
