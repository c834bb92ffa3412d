// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    /// <summary>
    /// Plans made from SQLite's EXPLAIN QUERY PLAN rows (id, parent, detail).
    /// </summary>
    internal static class Showplan
    {
        public const string CONST_XML_COLUMN = "Microsoft SQL Server 2005 XML Showplan";
        private static readonly XNamespace CONST_NAMESPACE = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";

        /// <summary>
        /// One row of one nvarchar(max) column holding a ShowPlanXML document: the statement's text,
        /// a RelOp for each plan row, and the actual rows where aActualRows is not negative.
        /// </summary>
        public static ResultSet Xml(string aStatement, List<string[]> aPlan, long aActualRows)
        {
            XElement queryPlan = new XElement(CONST_NAMESPACE + "QueryPlan");
            if (aActualRows >= 0)
            {
                queryPlan.Add(new XElement(CONST_NAMESPACE + "RunTimeInformation",
                    new XElement(CONST_NAMESPACE + "RunTimeCountersPerThread", new XAttribute("Thread", 0), new XAttribute("ActualRows", aActualRows))));
            }
            foreach (string[] step in aPlan)
            {
                queryPlan.Add(new XElement(CONST_NAMESPACE + "RelOp", new XAttribute("NodeId", step[0]), new XAttribute("Parent", step[1]),
                    new XAttribute("PhysicalOp", step[2].Split(' ')[0]), new XAttribute("LogicalOp", step[2])));
            }
            XElement document = new XElement(CONST_NAMESPACE + "ShowPlanXML", new XAttribute("Version", "1.564"), new XAttribute("Build", "16.0.1000.6"),
                new XElement(CONST_NAMESPACE + "BatchSequence", new XElement(CONST_NAMESPACE + "Batch", new XElement(CONST_NAMESPACE + "Statements",
                    new XElement(CONST_NAMESPACE + "StmtSimple", new XAttribute("StatementText", aStatement), new XAttribute("StatementId", 1), queryPlan)))));
            ResultSet set = new ResultSet();
            set.Columns.Add(new Column(CONST_XML_COLUMN, "nvarchar", -1));
            set.Rows.Add(new object[] { document.ToString(SaveOptions.DisableFormatting) });
            return set;
        }

        /// <summary>
        /// SHOWPLAN_ALL's rows: one for the statement, then one for each plan row.
        /// </summary>
        public static ResultSet All(string aStatement, List<string[]> aPlan)
        {
            ResultSet set = new ResultSet();
            foreach (string name in new string[] { "StmtText", "StmtId", "NodeId", "Parent", "PhysicalOp", "LogicalOp", "Argument" })
            {
                set.Columns.Add(new Column(name, name.EndsWith("Id") || name == "Parent" ? "int" : "nvarchar", 4000));
            }
            set.Rows.Add(new object[] { aStatement, 1L, 1L, 0L, DBNull.Value, DBNull.Value, DBNull.Value });
            foreach (string[] step in aPlan)
            {
                set.Rows.Add(new object[] { "  |--" + step[2], 1L, long.Parse(step[0]) + 1, long.Parse(step[1]) + 1, step[2].Split(' ')[0], step[2], step[2] });
            }
            return set;
        }
    }
}
