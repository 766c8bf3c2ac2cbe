/*
 * Declares save, load and restore for the enroll configuration, plus saving, loading and clearing
 * enroll certificate text kept under a caller-supplied file name.
 */
using Elrelia.Signer.API.DataTransferObjects;
using System;

namespace Elrelia.Signer.API.Interfaces
{
    public interface IEnrollService
    {
        void SaveConfiguration(EnrollConfigurationDTO newModel);

        EnrollConfigurationDTO LoadConfiguration();

        EnrollConfigurationDTO RestoreConfiguration();

        void SaveEnrollCertificateData(String certificate, String filename);

        String LoadEnrollCertificateData(String filename);

        void ClearEnrollCertificateData(String filename);
    }
}
