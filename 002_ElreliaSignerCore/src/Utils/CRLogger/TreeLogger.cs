/*
 * Collects reports into nested groups and files them as JSON. BeginReportGroup opens a root, or a
 * child under PointerNode, and moves PointerNode into it. The Report methods write to log4net, add
 * a report to PointerNode's contents and raise evLogUpdate; with no group open, the report goes to
 * the free list instead, and that file is rewritten at once. FinalizeReportGroup climbs back up by
 * group name, and closing the root numbers the tree, appends it to the filed roots and saves the
 * tree file. Both files are cached on first read, but Reports reloads both from disk.
 */
using Elrelia.Signer.Core.Exceptions;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Elrelia.Signer.Core.Utils.CRLogger.Models;

namespace Elrelia.Signer.Core.Utils.CRLogger
{
    public class TreeLogger
    {
        private static TreeLogger _instance;
        /// <summary>
        /// Root of the tree being built; null while no group is open.
        /// </summary>
        private LogNode ActiveTreeRoot = null;
        /// <summary>
        /// Group that new reports and child groups go into; set and cleared together with
        /// ActiveTreeRoot.
        /// </summary>
        private LogNode PointerNode = null;
        private const string treeReportFilePath = "TreeReportLog.txt";
        private const string freeReportFilePath = "FreeReportLog.txt";
        /// <summary>
        /// Lazy caches of the two files, filled by FiledTreeRoots and FiledFreeReports.
        /// </summary>
        private List<LogNode> _filedTreeRoots = null;
        private List<Report> _filedFreeReports = null;
        private ILog secureLogger;
        /// <summary>
        /// Starts with an empty handler, so invoking it needs no subscriber.
        /// </summary>
        public event Action<string> evLogUpdate = (message) => { };
        /// <summary>
        /// Called after reports are filed, so a view of Reports can reload.
        /// </summary>
        public Action Refresh { get; set; }
        private TreeLogger() {
            secureLogger = LogManager.GetLogger("ApplicationLog");
        }
        public static TreeLogger Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new TreeLogger();
                return _instance;
            }
        }
        private string TreeReportFilePath
        {
            get
            {
                return Constants.APP_DATA_PATH + treeReportFilePath;
            }
        }
        private string FreeReportFilePath
        {
            get
            {
                return Constants.APP_DATA_PATH + freeReportFilePath;
            }
        }
        /// <summary>
        /// The first get loads the tree file, and later gets return the cached list;
        /// FinalizeReportGroup and PurgeAllRecords replace that list.
        /// </summary>
        private List<LogNode> FiledTreeRoots
        {
            get
            {
                if (_filedTreeRoots == null)
                    _filedTreeRoots = JsonNodeLoggerHandler.Load(TreeReportFilePath);
                return _filedTreeRoots;
            }
        }
        private List<Report> FiledFreeReports
        {
            get
            {
                if (_filedFreeReports == null)
                    _filedFreeReports = JsonReportLoggerHandler.Load(FreeReportFilePath);
                return _filedFreeReports;
            }
        }
        /// <summary>
        /// Rebuilt from disk on every get, so it shows only filed data, not the group still open.
        /// </summary>
        public List<Report> Reports
        {
            get
            {
                return RetrieveAllReports();
            }
        }
        /// <summary>
        /// reportID is the index stamped into ReportID when the tree was saved. Returns null when
        /// the node is not found or the index is at or past the end of contents.
        /// </summary>
        public Report GetReportFromIDs(string nodeID, int reportID)
        {
            var node = RetrieveNodeForID(nodeID);
            if (node != null)
                if (reportID < node.contents.Count)
                    return node.contents[reportID];
            return null;
        }
        public void FinalizeReportGroup(string reportGroupName)
        {
            if (PointerNode == null)
            {
                secureLogger.Error(Resource.TreeLoggerErrorPrefix + Resource.TreeLoggerVoidTreeError);
                return;
            }
            // Searches from the current group up to the root for the nearest group with this name.
            LogNode targetNode = PointerNode;
            while (targetNode != null && targetNode.nodeName != reportGroupName)
                targetNode = targetNode.parent;
            if (targetNode == null)
            {
                secureLogger.Warn("Target branch not found in the current open tree.");
                return;
            }
            // Closing a group also closes every group opened inside it that is still open.
            while (PointerNode != targetNode)
                PointerNode = PointerNode.parent;
            if (PointerNode == ActiveTreeRoot)
            {
                secureLogger.Info(Resource.TreeLoggerTreeClosed + PointerNode.nodeName);
                // Reads the file, not the cache, to number this tree after the last saved root: if
                // the last root has orderID 7, this tree becomes 8 with id "8", and an empty file
                // gives 1.
                var existingRoots = JsonNodeLoggerHandler.Load(TreeReportFilePath);
                existingRoots = existingRoots == null ? new List<LogNode>() : existingRoots;
                var precedingNode = existingRoots.LastOrDefault();
                PointerNode.orderID = precedingNode == null ? 1 : precedingNode.orderID + 1;
                PointerNode.id = PointerNode.NodeID;
                // The first content report is the one BeginReportGroup added, so it exists. It
                // becomes the header, and if any report in the tree is an Exception, its level is
                // set to Error.
                var headReportLevel = RecursiveReportComparison(PointerNode);
                PointerNode.contents.First().LogLevel = headReportLevel.LogLevel == (int)LogLevel.Exception ? (int)LogLevel.Error : PointerNode.contents.First().LogLevel;
                PointerNode.contents.First().IsHeader = true;
                existingRoots.Add(PointerNode);
                // The reloaded list replaces the cache, and Save then stamps every node in it and
                // strips the parent links.
                _filedTreeRoots = existingRoots;
                JsonNodeLoggerHandler.Save(TreeReportFilePath, FiledTreeRoots);
                ActiveTreeRoot = null;
                PointerNode = null;
                Refresh?.Invoke();
            }
            else
            {
                // Not the root: step up to the parent, so later reports go to the enclosing group.
                PointerNode = PointerNode.parent;
            }
        }
        /// <summary>
        /// Finds the most severe report in a subtree, checking Exception, then Warning, then Debug;
        /// other levels never match, and a subtree with none of these gives null. For a node with
        /// children, the children's picks come first, then the node's own contents, and the highest
        /// level found anywhere wins. For example, a child's Warning and an own Exception gives the
        /// Exception.
        /// </summary>
        public Report RecursiveReportComparison(LogNode node)
        {
            Report toReturn;
            if (node.children.Count == 0)
            {
                Report reportToReturn;
                reportToReturn = node.contents.FirstOrDefault(x => x.LogLevel == (int)LogLevel.Exception);
                reportToReturn = reportToReturn != null ? reportToReturn : node.contents.FirstOrDefault(x => x.LogLevel == (int)LogLevel.Warning);
                reportToReturn = reportToReturn != null ? reportToReturn : node.contents.FirstOrDefault(x => x.LogLevel == (int)LogLevel.Debug);
                toReturn = reportToReturn;
            }
            else
            {
                List<Report> collectedReports = new List<Report>();
                foreach(var child in node.children)
                    collectedReports.Add(RecursiveReportComparison(child));
                var comparisonList = collectedReports.Concat(node.contents);
                Report reportToReturn;
                // Children whose subtree matched nothing contribute null, which is skipped here.
                reportToReturn = comparisonList.FirstOrDefault(x => x != null && x.LogLevel == (int)LogLevel.Exception);
                reportToReturn = reportToReturn != null ? reportToReturn : comparisonList.FirstOrDefault(x => x != null && x.LogLevel == (int)LogLevel.Warning);
                reportToReturn = reportToReturn != null ? reportToReturn : comparisonList.FirstOrDefault(x => x != null && x.LogLevel == (int)LogLevel.Debug);
                toReturn = reportToReturn;
            }
            return toReturn;
        }
        public void BeginReportGroup(string initialProgressReport)
        {
            if (ActiveTreeRoot == null)
            {
                // A new root keeps orderID 0 until FinalizeReportGroup numbers it.
                ActiveTreeRoot = new LogNode()
                {
                    nodeName = initialProgressReport,
                    contents = new List<Report>(),
                    children = new List<LogNode>(),
                    parent = null,
                };
                PointerNode = ActiveTreeRoot;
                // The group's name becomes its first report, marked as header; FinalizeReportGroup
                // relies on this report existing.
                ReportProgress(initialProgressReport, true);
            }
            else
            {
                LogNode newNode = new LogNode()
                {
                    orderID = PointerNode.children.Count,
                    nodeName = initialProgressReport,
                    contents = new List<Report>(),
                    children = new List<LogNode>(),
                    parent = PointerNode,
                };
                PointerNode.children.Add(newNode);
                PointerNode = newNode;
                ReportProgress(initialProgressReport, false);
            }
        }
        public void ReportException(Exception exception)
        {
            secureLogger.Error(exception.Message, exception);
            Report newReport = new Report()
            {
                LogLevel = (int)LogLevel.Exception,
                Contents = exception.Message,
                Details = ExceptionHelper.GetMessageStack(exception),
                ReportTime = DateTime.Now,
            };
            // With no open group, the report is filed at once as a free header report; inside a
            // group, it stays in memory until the root group is finalized.
            if (PointerNode == null)
            {
                newReport.IsHeader = true;
                FiledFreeReports.Add(newReport);
                JsonReportLoggerHandler.Save(FreeReportFilePath, FiledFreeReports);
                Refresh?.Invoke();
            }
            else
            {
                newReport.IsHeader = false;
                newReport.nodeRef = PointerNode;
                PointerNode.contents.Add(newReport);
            }
            evLogUpdate?.Invoke(Resource.TreeLoggerErrorPrefix + exception.Message);
        }
        public void ReportException(string exceptionMessage)
        {
            secureLogger.Error(exceptionMessage);
            Report newReport = new Report()
            {
                LogLevel = (int)LogLevel.Exception,
                Contents = exceptionMessage,
                ReportTime = DateTime.Now
            };
            if (PointerNode == null)
            {
                newReport.IsHeader = true;
                FiledFreeReports.Add(newReport);
                JsonReportLoggerHandler.Save(FreeReportFilePath, FiledFreeReports);
                Refresh?.Invoke();
            }
            else
            {
                newReport.IsHeader = false;
                newReport.nodeRef = PointerNode;
                PointerNode.contents.Add(newReport);
            }
            evLogUpdate?.Invoke(Resource.TreeLoggerErrorPrefix + exceptionMessage);
        }
        public void ReportProgress(string description, bool isHeader = false)
        {
            secureLogger.Info(description);
            Report newReport = new Report()
            {
                LogLevel = (int)LogLevel.Debug,
                Contents = description,
                ReportTime = DateTime.Now
            };
            if (PointerNode == null)
            {
                newReport.IsHeader = true;
                FiledFreeReports.Add(newReport);
                JsonReportLoggerHandler.Save(FreeReportFilePath, FiledFreeReports);
                Refresh?.Invoke();
            }
            else
            {
                // isHeader applies only inside a group; free reports are always headers.
                newReport.IsHeader = isHeader;
                newReport.nodeRef = PointerNode;
                PointerNode.contents.Add(newReport);
            }
            evLogUpdate?.Invoke(description);
        }
        public void ReportWarning(string warning)
        {
            secureLogger.Warn(warning);
            Report newReport = new Report()
            {
                LogLevel = (int)LogLevel.Warning,
                Contents = warning,
                ReportTime = DateTime.Now
            };
            if (PointerNode == null)
            {
                newReport.IsHeader = true;
                FiledFreeReports.Add(newReport);
                JsonReportLoggerHandler.Save(FreeReportFilePath, FiledFreeReports);
                Refresh?.Invoke();
            }
            else
            {
                newReport.IsHeader = false;
                newReport.nodeRef = PointerNode;
                PointerNode.contents.Add(newReport);
            }
            evLogUpdate?.Invoke(Resource.TreeLoggerWarningPrefix + warning);
        }
        /// <summary>
        /// The id is a path of child indexes joined by '_'. For example, "5_0_2" means the root
        /// with id "5", its child 0, then that child's child 2. Non-numeric parts make int.Parse
        /// throw. The node is returned only if its stored id equals the id asked for; an id naming no
        /// saved root or child gives null.
        /// </summary>
        public LogNode RetrieveNodeForID(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            var queueLocs = id.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)).ToList();
            if (queueLocs.Count == 0)
                return null;
            // The first part picks a filed root by its id; each later part is an index into
            // children.
            LogNode toReturn = RetrieveTreeRootForID(queueLocs[0]);
            queueLocs.RemoveAt(0);
            while (toReturn != null && queueLocs.Count > 0)
            {
                toReturn = queueLocs[0] < toReturn.children.Count ? toReturn.children[queueLocs[0]] : null;
                queueLocs.RemoveAt(0);
            }
            // The stored id must match too, so a node whose id was never stamped is not returned.
            if (toReturn != null && toReturn.id == id)
                return toReturn;
            else
                return null;
        }
        public LogNode RetrieveTreeRootForID(string id)
        {
            // Only the first part is used: "5_0_2" gives the filed root with id "5".
            var queueLocsPreliminary = id.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)).ToList();
            if (queueLocsPreliminary.Count == 0)
                return null;
            return RetrieveTreeRootForID(queueLocsPreliminary[0]);
        }
        public LogNode RetrieveTreeRootForID(int id)
        {
            string idString = id.ToString();
            // Searches the cached roots, loading the tree file on first use.
            return FiledTreeRoots.FirstOrDefault(x => string.Compare(x.id, idString) == 0);
        }
        private List<Report> RetrieveAllReports()
        {
            // Loads both files fresh, so the returned reports are separate objects from the cached
            // trees; free reports come first, then tree reports.
            List<Report> readFreeReports = JsonReportLoggerHandler.Load(FreeReportFilePath);
            List<LogNode> readTreeNodes = JsonNodeLoggerHandler.Load(TreeReportFilePath);
            List<Report> readDistributedReports = new List<Report>();
            foreach (var node in readTreeNodes)
            {
                var queueElement = node;
                List<LogNode> checkedNodes = new List<LogNode>();
                // The same walk as the handler's Load, but each node's reports are collected when
                // the node is first entered. checkedNodes also holds visited parents, so climbing
                // back up does not collect their reports twice.
                while (queueElement != null)
                {
                    if (queueElement.children.Count == 0 || queueElement.children.All(x => checkedNodes.Contains(x)))
                    {
                        if (!checkedNodes.Contains(queueElement))
                        {
                            checkedNodes.Add(queueElement);
                            foreach (var report in queueElement.contents)
                            {
                                report.nodeRef = queueElement;
                                readDistributedReports.Add(report);
                            }
                        }
                        queueElement = queueElement.parent;
                    }
                    else
                    {
                        var uncheckedNode = queueElement.children.FirstOrDefault(x => !checkedNodes.Contains(x));
                        if(!checkedNodes.Contains(queueElement))
                        {
                            checkedNodes.Add(queueElement);
                            // A node with children has its reports added from last to first and
                            // stamped with ReportID and NodeID; a leaf's reports keep their loaded
                            // values and are added in order.
                            for (int i = queueElement.contents.Count - 1; i >= 0; i--)
                            {
                                queueElement.contents[i].nodeRef = queueElement;
                                queueElement.contents[i].ReportID = i;
                                // NodeID here reads the parent links that Load restored, so it
                                // gives the full path.
                                queueElement.contents[i].NodeID = queueElement.NodeID;
                                readDistributedReports.Add(queueElement.contents[i]);
                            }
                        }
                        queueElement = uncheckedNode;
                    }
                }
            }
            return readFreeReports.Concat(readDistributedReports).ToList();
        }
        /// <summary>
        /// Empties both caches and rewrites both files as empty JSON lists. An open group is
        /// untouched and is still filed when finalized.
        /// </summary>
        public void PurgeAllRecords()
        {
            _filedFreeReports = new List<Report>();
            _filedTreeRoots = new List<LogNode>();
            JsonNodeLoggerHandler.Save(TreeReportFilePath, _filedTreeRoots);
            JsonReportLoggerHandler.Save(FreeReportFilePath, _filedFreeReports);
        }
    }
}
