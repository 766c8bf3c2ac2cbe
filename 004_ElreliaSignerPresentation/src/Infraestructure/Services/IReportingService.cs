/*
 * Lists reports, taking a refresh callback, and expands a short report into a tree model. Also
 * sends a report or the application log with optional file attachments and key-value contact and
 * other details, and gets or sets the event filters.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Model;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IReportingService
    {
        List<ReportDTO> GetReports(Action refresh);
        ReportTreeModel GetExpandedReportFor(ReportDTO shortReport);
        /// <summary>
        /// Defaults attach the application log and leave the other extras null, so implementations
        /// have to accept nulls.
        /// </summary>
        void SendReport(ReportDTO report, bool attachApplog = true, string [] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null);
        void SendApplicationLog(string[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null);

        EventFiltersModel GetEventFilters();
        void SetEventFilters(EventFiltersModel EventFilters);


    }
}
