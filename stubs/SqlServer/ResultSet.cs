// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// The columns and rows of one result set.
    /// </summary>
    internal class ResultSet
    {
        public readonly List<Column> Columns = new List<Column>();
        public readonly List<object[]> Rows = new List<object[]>();
    }
}
