/*
 * Stores lists of Report as JSON and reloads them. Save stamps each report with its node's id and
 * its index in that node's contents. Load uses that NodeID to find the node again through the
 * TreeLogger singleton, which reads the filed trees on first use. SaveForAttachment writes one
 * report to the first free ReportLog_N file.
 */
using Elrelia.Signer.Core.Utils.CRLogger.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Elrelia.Signer.Core.Utils.CRLogger
{
    public class JsonReportLoggerHandler 
    {
        private const string BaseFileName = "ReportLog_";
        public static List<Report> Load(string filePath)
        {
            // OpenOrCreate makes a missing file empty, and an empty file deserializes to null,
            // which becomes an empty list.
            using (FileStream fileStream = new FileStream(filePath, FileMode.OpenOrCreate))
            {
                StreamReader streamReader = new StreamReader(fileStream);
                string contents = streamReader.ReadToEnd();
                var toReturn = JsonConvert.DeserializeObject<List<Report>>(contents);
                toReturn = toReturn == null ? new List<Report>() : toReturn;
                var nodeLogger = TreeLogger.Instance;
                foreach (var report in toReturn)
                    if (!string.IsNullOrEmpty(report.NodeID))
                        report.nodeRef = nodeLogger.RetrieveNodeForID(report.NodeID);
                return toReturn;
            }
        }
        public static void Save(string filePath, List<Report> reports)
        {
            using (FileStream utilityFileStream = new FileStream(filePath, FileMode.Create))
            {
                StreamWriter streamWriter = new StreamWriter(utilityFileStream);
                reports = reports == null ? new List<Report>() : reports;
                foreach (var report in reports)
                {
                    var nodeRef = report.nodeRef;
                    if (nodeRef != null)
                        report.ReportID = nodeRef.contents.IndexOf(report);
                    // A report without a node gets a null NodeID, which Load then treats as a free
                    // report.
                    report.NodeID = report.nodeRef?.id;
                }
                string json = JsonConvert.SerializeObject(reports);
                streamWriter.Write(json);
                streamWriter.Close();
            }
        }
        public static string SaveForAttachment(Report report)
        {
            if (report == null)
                throw new Exception("Reports sent for storage cannot be null.");
            // Probes ReportLog_0, ReportLog_1 and so on, and takes the first path that does not
            // exist.
            int index = 0;
            string toReturn = Constants.APP_DATA_PATH + BaseFileName + index;
            while (File.Exists(toReturn))
            {
                index++;
                toReturn = Constants.APP_DATA_PATH + BaseFileName + index;
            }
            using (FileStream utilityFileStream = new FileStream(toReturn, FileMode.OpenOrCreate))
            {
                StreamWriter streamWriter = new StreamWriter(utilityFileStream);
                var nodeRef = report.nodeRef;
                if (nodeRef != null)
                    report.ReportID = nodeRef.contents.IndexOf(report);
                report.NodeID = report.nodeRef?.id;
                string json = JsonConvert.SerializeObject(report);
                streamWriter.Write(json);
                streamWriter.Close();
            }
            return toReturn;
        }
    }
}
