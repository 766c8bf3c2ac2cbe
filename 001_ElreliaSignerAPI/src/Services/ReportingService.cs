/*
 * Reads reports from the TreeLogger singleton, filters them, and converts them to DTOs through the
 * injected mapper. It can also rebuild the log tree around one report and hand reports to
 * EmailHelper for sending. GetFilteredReports produces short DTOs. GetExpandedReportFor takes one
 * of those back, finds its Report by node and report ID, and nests it inside its ancestors and
 * above its descendants. The output handler and refresh action are stored on the singleton, so
 * they outlive the call that set them.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Logger = Elrelia.Signer.Core.Utils.CRLogger;
using Models = Elrelia.Signer.Core.Utils.CRLogger.Models;
using Core = Elrelia.Signer.Core;

namespace Elrelia.Signer.API.Services {
    public class ReportingService : IReportingService {        
        IMapperService MapperService { get; set; }

        public ReportingService(IMapperService mappingService) {
            MapperService = mappingService;
        }

        public void RegisterEventOutput(Action<string> outputHandler) {
            // Handlers are added with += and never removed here, so registering the same handler
            // twice delivers each update twice.
            Logger.TreeLogger.Instance.evLogUpdate += outputHandler;
        }

        public List<ReportDTO> GetFilteredReports(bool collapsed = true, 
                                                  bool includeErrors = true, 
                                                  bool includeWarning = false, 
                                                  bool includeDebug = false, 
                                                  bool includeSign = false,
                                                  Action refresh = null) {

            // Replaces the logger's Refresh action on every call; the default null clears it.
            Logger.TreeLogger.Instance.Refresh = refresh;

            // A report passes if its level matches an enabled category, or if includeSign is on
            // and its text contains the fixed phrase. When collapsed is true, it must also be a
            // header. With the defaults, an Error header passes, a Warning never does, and a
            // non-header Error passes only with collapsed false.
            var processed = Core.Utils.CRLogger.TreeLogger.Instance.Reports.Where(x =>
            {
                return ((includeErrors && (x.LogLevel == (int)Logger.LogLevel.Error || x.LogLevel == (int)Logger.LogLevel.Exception)) ||
                        (includeWarning && x.LogLevel == (int)Logger.LogLevel.Warning) ||
                        (includeDebug && x.LogLevel == (int)Logger.LogLevel.Debug) ||
                        (includeSign && x.Contents?.Contains("Firmando il file") == true)) &&
                        (!collapsed || x.IsHeader);
            }).Select(x => {
                return MapperService.Map<Models.Report, ReportDTO>(x);
            });

            // ToList runs the filter and mapping now, over the logger's current Reports.
            return processed.ToList();
        }

        public ReportExpandedDTO GetExpandedReportFor(ReportDTO shortReport) {
            Models.Report reportRef = null;
            ReportExpandedDTO reportExpandedDTO = null;

            // Without a NodeID, or when the IDs find no report, the short DTO is only copied into
            // an expanded one with no tree around it.
            if (string.IsNullOrEmpty(shortReport.NodeID)) {
                reportExpandedDTO = MapperService.Map<ReportDTO, ReportExpandedDTO>(shortReport);
            } else {
                reportRef = Logger.TreeLogger.Instance.GetReportFromIDs(shortReport.NodeID, shortReport.ReportID);
                if (reportRef == null)
                    return MapperService.Map<ReportDTO, ReportExpandedDTO>(shortReport);
                ReportExpandedDTO child = MapperService.Map<Models.Report, ReportExpandedDTO>(reportRef);
                // Only the requested report is marked active; every ancestor level built below
                // gets IsActive false.
                child.IsActive = true;
                ReportExpandedDTO holder = child;
                Models.LogNode parentNode = reportRef.nodeRef.parent;

                reportExpandedDTO = holder;
                // Climbs one parent node per step, starting above the report's own node. Each new
                // level holds that node's reports followed by the level built so far, and becomes
                // the returned root. For a report in node C under B under A, the result is A's
                // reports plus [B's reports plus [report]]. With no parent, the report itself is
                // returned.
                while (parentNode != null) {
                    ReportExpandedDTO parent = new ReportExpandedDTO();
                    parent.Children = MapperService.Map<List<Models.Report>, List<ReportExpandedDTO>>(parentNode.contents);
                    parent.IsActive = false;
                    parent.Children.Add(holder);
                    holder = parent;
                    reportExpandedDTO = parent;
                    parentNode = parentNode.parent;
                }
                // Add Children
                Models.LogNode lastNodeRef = reportRef.nodeRef;
                // holder goes back to the report itself, so its Children are filled from its own
                // node's reports and subnodes.
                holder = child;
                holder.Children = GatherChildren(lastNodeRef);
            }

            return reportExpandedDTO;
        }

        public void SendReport(string versionName, ReportDTO report, bool attachApplog = true, string[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null) {
            // The DTO is mapped back to the logger's Report model; every other argument passes
            // through unchanged.
            Core.Utils.EmailHelper.SendReportMail(versionName, MapperService.Map<ReportDTO, Models.Report>(report), attachApplog, fileAttachments, contactInformation, otherInformation);
        }

        public void SendApplicationLog(string versionName, string[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null) {
            // Reuses SendReportMail with a null report and the application log flag forced to
            // true.
            Core.Utils.EmailHelper.SendReportMail(versionName, null, true, fileAttachments, contactInformation, otherInformation);

        }
        #region Private Methods
        /// <summary>
        /// Recursive copy of a node's subtree. The node's reports come first, then one placeholder
        /// per child node, whose Contents is the child's nodeName and whose Children hold that
        /// child's subtree. Recursion depth equals the depth of the tree.
        /// </summary>
        List<ReportExpandedDTO> GatherChildren(Models.LogNode source) {
            var target = MapperService.Map<List<Models.Report>, List<ReportExpandedDTO>>(source.contents);
            // Guards against the mapper returning null for the node's contents, so the Add calls
            // below always have a list.
            if (target == null) target = new List<ReportExpandedDTO>();
            foreach(var child in source.children)
            {
                ReportExpandedDTO r = new ReportExpandedDTO()
                {
                    Children = null,
                    IsActive = false
                };
                r.Contents = child.nodeName;
                r.Children = GatherChildren(child);
                target.Add(r);
            }

            return target;
        }
        #endregion
    }
}
