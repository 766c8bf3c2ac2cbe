/*
 * Connects the presentation layer to the IServiceAdministrator report API. It keeps one current
 * set of event filters, which GetReports reads on every call, so a SetEventFilters call changes
 * what the next fetch returns. Expanded reports are fetched and then mapped into tree models for
 * display. Reports and application logs are sent along with the version that IApplicationService
 * gives at send time.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Model;
using Elrelia.Signer.Presentation.ViewModels;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class ReportingService : IReportingService
    {
        private IServiceAdministrator _serviceAdministrator;
        private IMapperService _mapperService;
        private IApplicationService _applicationService;
        /// <summary>
        /// Holds the current filter state shared by GetReports, GetEventFilters and
        /// SetEventFilters.
        /// </summary>
        private EventFiltersModel _eventFiltersModel { get; set; }

        public ReportingService(
            IServiceAdministrator serviceAdministrator,
            IMapperService mapperService,
            IApplicationService applicationService)
        {
            _serviceAdministrator = serviceAdministrator;
            _mapperService = mapperService;
            _applicationService = applicationService;
            // The starting filters show only errors, not collapsed; IncludeSignFile is not set
            // here, so it keeps the EventFiltersModel default.
            _eventFiltersModel = new EventFiltersModel()
            {
                IsCollapsed = false,
                IncludeError = true,
                IncludeWarning = false,
                IncludeDebug = false
            };
        }

        public ReportTreeModel GetExpandedReportFor(ReportDTO shortReport)
        {
            ReportExpandedDTO expandedReport = _serviceAdministrator.GetExpandedReportFor(shortReport);
            // The type arguments are target first and source second: ReportExpandedDTO is mapped
            // into ReportTreeModel.
            return _mapperService.Map<ReportTreeModel, ReportExpandedDTO>(expandedReport);
        }

        public List<ReportDTO> GetReports(Action refresh)
        {
            // Each filter flag is read when the call is made, and the refresh callback is passed
            // through unchanged for the administrator to call.
            return _serviceAdministrator
                .GetFilteredReports(
                    _eventFiltersModel.IsCollapsed,
                    _eventFiltersModel.IncludeError,
                    _eventFiltersModel.IncludeWarning,
                    _eventFiltersModel.IncludeDebug,
                    _eventFiltersModel.IncludeSignFile,
                    refresh);
        }

        public void SendReport(ReportDTO report, bool attachApplog = true, string[] fileAttachments = null, Dictionary<string, string> contactInformation =null, Dictionary<string, string> otherInformation = null)
        {
            // The version is looked up again on every send rather than stored.
            _serviceAdministrator.SendReport(_applicationService.GetApplicationVersion(), report, attachApplog, fileAttachments, contactInformation, otherInformation);
        }

        public void SendApplicationLog(string[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null)
        {
            // Sends with a null report and attachApplog set to true, so only the application log
            // and any given attachments or information go out.
            _serviceAdministrator.SendReport(_applicationService.GetApplicationVersion(), null, true, fileAttachments, contactInformation, otherInformation);
        }

        public EventFiltersModel GetEventFilters()
        {
            return _eventFiltersModel;
        }

        public void SetEventFilters(EventFiltersModel EventFilters)
        {
            // The new filters replace the stored ones and apply from the next GetReports call.
            _eventFiltersModel = EventFilters;
        }
    }
}
