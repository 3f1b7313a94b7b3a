/*
 * Keeps one connection's analysed database structure, statistics and load state, plus a cache of
 * query results keyed by query text, and round-trips them through XML. Attribute-marked properties
 * go through XmlTool's core property routines, while the cache is written by hand as QueryResult
 * children, each holding a Query text and an optional Result element.
 */
using System;
using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;
using System.Xml;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Project
{
    public class ConnectionAnalysedData : IExplicitXmlPersistent
    {
        [XmlSubElem]
        public DatabaseInfo Structure { get; set; }
        [XmlSubElem]
        public DatabaseStatistics Statistics { get; set; }

        [XmlElem]
        public bool IsFullLoaded { get; set; }
        [XmlElem]
        public DatabaseAnalysePhase LoadedPhases { get; set; }

        public DateTime? LastUpdateStructure;
        public Dictionary<string, QueryResultInfo> QueryResultCache = new Dictionary<string, QueryResultInfo>();


        /// <summary>
        /// Structure and Statistics start as empty objects rather than null.
        /// </summary>
        public ConnectionAnalysedData()
        {
            Structure = new DatabaseInfo();
            Statistics = new DatabaseStatistics();
        }


        public void SaveToXml(XmlElement xml)
        {
            XmlTool.SavePropertiesCore(this, xml);
            foreach (var pair in QueryResultCache)
            {
                XmlElement xelQR = XmlTool.AddChild(xml, "QueryResult");
                XmlTool.AddChild(xelQR, "Query").InnerText = pair.Key;
                // A null cached result is saved as a Query with no Result element.
                if(pair.Value!=null)
                    XmlTool.SaveProperties(pair.Value, XmlTool.AddChild(xelQR, "Result"));
            }
        }

        public void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadPropertiesCore(this, xml);
            // Loaded entries are added to the existing cache, which is not cleared first.
            foreach (XmlElement xelQR in xml.SelectNodes("QueryResult"))
            {
                var key = XmlTool.FindElement(xelQR, "Query").InnerText;
                var xel = XmlTool.FindElement(xelQR, "Result");
                if (xel != null)
                {
                    QueryResultInfo queryResultInfo = new QueryResultInfo();
                    XmlTool.LoadProperties(queryResultInfo, xel);
                    // Indexer assignment lets a repeated Query text overwrite the earlier entry
                    // instead of throwing.
                    QueryResultCache[key] = queryResultInfo;
                }
                else
                {
                    // A missing Result element restores the null entry, so null results survive a
                    // save and load.
                    QueryResultCache[key] = null;
                }
            }
        }
    }
}
