/*
 * Declares report handling: registering a handler that receives text output, fetching reports
 * filtered by kind with an optional refresh callback, and expanding a short report into a
 * ReportExpandedDTO tree. It also declares sending a single report or the application log, with
 * optional attachments, contact details and other information.
 */
using Elrelia.Signer.API.DataTransferObjects;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.API.Interfaces
{
    public interface IReportingService
    {

        void RegisterEventOutput(Action<string> outputHandler);

        List<ReportDTO> GetFilteredReports(bool collapsed = true, bool includeErrors = true, bool includeWarning = false, bool includeDebug = false, bool includeSign = false, Action refresh = null);

        ReportExpandedDTO GetExpandedReportFor(ReportDTO shortReport);

        void SendReport(String versionName, DataTransferObjects.ReportDTO report, bool attachApplog = true, String[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null);

        void SendApplicationLog(String versionName, String[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null);
    }
}
