/*
 * A named group in a report tree, holding its own reports and its child groups.
 */
using System.Collections.Generic;

namespace Elrelia.Signer.Core.Utils.CRLogger.Models
{
    public class LogNode
    {
        public string id;
        public int orderID;
        public string nodeName;
        public List<Report> contents;
        public List<LogNode> children;
        public LogNode parent;
        /// <summary>
        /// Path of orderIDs from the root, joined by '_': root 5, child 0, grandchild 2 gives
        /// "5_0_2". With parent null, only the orderID remains.
        /// </summary>
        public string NodeID
        {
            get
            {
                if (parent != null)
                    return parent.NodeID + "_" + orderID.ToString();
                return orderID.ToString();
            }
        }
    }
}
