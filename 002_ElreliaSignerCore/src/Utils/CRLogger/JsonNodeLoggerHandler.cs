/*
 * Stores trees of LogNode as JSON and rebuilds them. Load reads a list of roots and walks each
 * tree depth-first to restore parent links and each report's nodeRef. Save and SaveForAttachment
 * walk the same way to stamp non-root nodes and their reports with path ids, then clear parent
 * links so the tree serializes without a child-to-parent cycle. Saving therefore changes the tree
 * passed in: afterwards the nodes no longer point to their parents, and only Load links them
 * again.
 */
using Elrelia.Signer.Core.Utils.CRLogger.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elrelia.Signer.Core.Utils.CRLogger
{
    public static class JsonNodeLoggerHandler
    {
        /// <summary>
        /// Prefix for export files; a counter is appended, giving NodeLog_0, NodeLog_1 and so on.
        /// </summary>
        private const string BaseFileName = "NodeLog_";
        public static List<LogNode> Load(string filePath)
        {
            // OpenOrCreate turns a missing file into an empty one, so a first run reads an empty
            // string, which deserializes to null and is replaced by an empty list.
            using (FileStream utilityFileStream = new FileStream(filePath, FileMode.OpenOrCreate))
            {
                StreamReader streamReader = new StreamReader(utilityFileStream);
                string contents = streamReader.ReadToEnd();
                var toReturn = JsonConvert.DeserializeObject<List<LogNode>>(contents);
                toReturn = toReturn == null ? new List<LogNode>() : toReturn;
                foreach (var node in toReturn)
                {
                    var queueNode = node;
                    List<LogNode> checkedNodes = new List<LogNode>();
                    // Iterative depth-first walk: enter the first child not yet visited, and once
                    // a node has no unvisited children, link its reports and climb to its parent.
                    // The walk ends when it climbs out of the root, whose parent is null.
                    while (queueNode != null)
                    {
                        // checkedNodes compares LogNode by reference, so a child counts as visited
                        // only if that same object was entered.
                        if (queueNode.children.Count == 0 || queueNode.children.All(x => checkedNodes.Contains(x)))
                        {
                            foreach (var report in queueNode.contents)
                                report.nodeRef = queueNode;
                            queueNode = queueNode.parent;
                        }
                        else
                        {
                            var uncheckedNode = queueNode.children.FirstOrDefault(x => !checkedNodes.Contains(x));
                            checkedNodes.Add(uncheckedNode);
                            // The JSON holds no parent links because Save clears them, so each
                            // child's link is rebuilt as the walk enters it; the climb back up
                            // depends on this link.
                            uncheckedNode.parent = queueNode;
                            queueNode = uncheckedNode;
                        }
                    }
                }
                return toReturn;
            }
        }
        public static void Save(string filePath, List<LogNode> treeRoots)
        {
            // Create truncates an existing file, so the whole list of roots is rewritten each
            // time.
            using (FileStream utilityFileStream = new FileStream(filePath, FileMode.Create))
            {
                StreamWriter streamWriter = new StreamWriter(utilityFileStream);
                treeRoots = treeRoots == null ? new List<LogNode>() : treeRoots;
                foreach (var node in treeRoots)
                {
                    var queueNode = node;
                    List<LogNode> checkedNodes = new List<LogNode>();
                    // Post-order walk: a node is stamped only after all its children, because a
                    // child's NodeID reads through its parent's link, and that link is cleared as
                    // soon as the parent is stamped.
                    while (queueNode != null)
                    {
                        if (queueNode.children.Count == 0 || queueNode.children.All(x => checkedNodes.Contains(x)))
                        {
                            var parentNode = queueNode.parent;
                            // Roots are skipped: their id is set when the tree is filed, and their
                            // reports get no NodeID or ReportID here.
                            if(parentNode != null)
                            {
                                // A grandchild with orderID 2 under child 0 of root 5 gets id
                                // "5_0_2".
                                queueNode.id = queueNode.NodeID;
                                for (int i = queueNode.contents.Count - 1; i >= 0; i--)
                                {
                                    queueNode.contents[i].NodeID = queueNode.NodeID;
                                    // ReportID is the report's index in contents, which
                                    // GetReportFromIDs uses to find it again.
                                    queueNode.contents[i].ReportID = i;
                                }
                                // With the child-to-parent reference gone, each node appears once
                                // in the JSON, nested under its parent's children.
                                queueNode.parent = null;
                            }
                            queueNode = parentNode;
                        }
                        else
                        {
                            var uncheckedNode = queueNode.children.FirstOrDefault(x => !checkedNodes.Contains(x));
                            checkedNodes.Add(uncheckedNode);
                            queueNode = uncheckedNode;
                        }
                    }
                }
                string json = JsonConvert.SerializeObject(treeRoots);
                streamWriter.Write(json);
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Exports a node and its subtree to the first unused NodeLog_N file, running the same
        /// id-assigning and link-clearing walk as Save over that subtree only.
        /// </summary>
        public static string SaveForAttachment(LogNode node)
        {
            if (node == null)
                throw new Exception("Nodes sent for storage cannot be null.");
            // Probes NodeLog_0, NodeLog_1 and so on under the app data path; if _0 and _1 exist,
            // the export goes to NodeLog_2.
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
                var queueNode = node;
                // Kept so the exported node's own link can be put back after serializing.
                var nodeParent = node.parent;
                List<LogNode> checkedNodes = new List<LogNode>();
                while (queueNode != null)
                {
                    if (queueNode.children.Count == 0 || queueNode.children.All(x => checkedNodes.Contains(x)))
                    {
                        var parentNode = queueNode.parent;
                        // If the exported node is a root, it has no parent, so it keeps its id and
                        // its reports are not stamped.
                        if (parentNode != null)
                        {
                            queueNode.id = queueNode.NodeID;
                            for (int i = queueNode.contents.Count - 1; i >= 0; i--)
                            {
                                queueNode.contents[i].NodeID = queueNode.NodeID;
                                queueNode.contents[i].ReportID = i;
                            }
                            // Descendants keep this cleared link after the method returns; only
                            // the exported node's link is restored below.
                            queueNode.parent = null;
                        }
                        // The walk ends at the exported node: its parent and siblings are not part of it.
                        queueNode = queueNode == node ? null : parentNode;
                    }
                    else
                    {
                        var uncheckedNode = queueNode.children.FirstOrDefault(x => !checkedNodes.Contains(x));
                        checkedNodes.Add(uncheckedNode);
                        queueNode = uncheckedNode;
                    }
                }
                string json = JsonConvert.SerializeObject(node);
                // The node's own link is dropped only while it is written, so the tree it sits in stays whole.
                node.parent = nodeParent;
                streamWriter.Write(json);
                streamWriter.Close();
            }
            // Returns the full path of the file written.
            return toReturn;
        }
    }
}
