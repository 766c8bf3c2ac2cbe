/*
 * Drives a step-based certificate enrollment wizard whose current step is held as an integer that
 * callers can read and set. Enrollment can be initiated, cancelled with a reason, or exited. A
 * local web service is started to await a connection; a full or a quick request then ends that
 * step, and the outcome comes back through a callback taking a ResultDTO and an EnrollModel. Later
 * steps take a PKCS#11 token session and slot, then a certificate name. The CSR, download and
 * install tasks stream progress text through outputHandler and return a ResultDTO.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.Enroll.Model;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop;
using Elrelia.Signer.Presentation.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IEnrollProcessService
    {
        //0. Process control actions
        void InitiateProcess();
        void CancelProcess(string reason);
        void ExitProcess();

        //1. Process shared propierties
        int GetCurrentStep();

        //2. Await Connection properties
        void StartWebservice();
        void CloseWebservice();

        //Process control actions
        void SetCurrentStep(int step);

        //Await Connection actions
        void FinishAwaitConnectionStep(EnrollRequest request, Action<ResultDTO, EnrollModel> callback);
        void FinishAwaitConnectionStep(QuickEnrollRequest request, Action<ResultDTO, EnrollModel> callback);

        //Slot Selection Actions
        void FinishSlotSelectionStep(TokenSessionData tokenSession, Pkcs11Slot selectedSlot);

        //Certificate selection actions
        void FinishCertificateSelectionStep(string certificateName);

        void FinishEnrollStep();

        Task<Dictionary<string, TokenDetailDTO>> GetDetailedTokenListAsync();

        List<string> GetLocalCertificates();

        Task<ResultDTO> CreateCSRAsync(Action<string> outputHandler);

        Task<ResultDTO> DownloadCertificateAsync(Action<string> outputHandler);

        Task<ResultDTO> InstallCertificateAsync(Action<string> outputHandler);

    }
}
