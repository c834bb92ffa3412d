/*
 * Checks ConnEngine's statement execution on a three-row table t: the row count of a change, the
 * messages gathered while a batch runs, and text descriptions of a statement's result columns.
 */
using Quest.Tuning.SQLSvr.Connection.Engine;
using Xunit;

public class ExecuteTests
{
    private readonly ConnEngine FEngine = new ConnEngine();
    private readonly int FQuery;

    public ExecuteTests()
    {
        FQuery = StandIn.Query(FEngine);
        StandIn.Exec(FEngine, FQuery, "create table t (id int, c nchar(10), n nvarchar(20))",
            "insert into t values (1, 'a', 'x'); insert into t values (2, 'b', 'y'); insert into t values (3, 'c', 'z')");
    }

    [Fact]
    public void QExecSql_ChangesRowsThatALaterCursorSees_AndCountsThem()
    {
        // The update touches ids 2 and 3, so QGetRowsCount reports 2, and an unknown handle gives
        // -1.
        StandIn.Exec(FEngine, FQuery, "update t set n = 'changed' where id >= 2");

        Assert.Equal(2, FEngine.QGetRowsCount(FQuery));
        Assert.Equal("changed", StandIn.Scalar(FEngine, FQuery, "select n from t where id = 3"));
        Assert.Equal(-1, FEngine.QGetRowsCount(12345));
    }

    [Fact]
    public void QExecSqlWithMessage_GivesTheStatisticsAndPrintMessages()
    {
        string messages;
        bool succeed;
        // The messages are expected to hold the statistics texts and the PRINT output on its own
        // line between newlines.
        string message = FEngine.QExecSqlWithMessage(FQuery, "insert into t (id) values (4); print 'inserted'", out messages, out succeed);

        Assert.True(succeed, message);
        Assert.Contains("SQL Server Execution Times:", messages);
        Assert.Contains("SQL Server parse and compile time:", messages);
        Assert.Contains("\ninserted\n", messages);
        Assert.Equal("4", StandIn.Scalar(FEngine, FQuery, "select count(*) from t"));

        message = FEngine.QExecSqlWithMessage(FQuery, "insert into missing values (1)", out messages, out succeed);
        Assert.False(succeed);
        Assert.Contains("no such table", message);
    }

    [Fact]
    public void GetDataTypeAndGetColumnInfo_DescribeAStatementsResult()
    {
        bool succeed;
        StandIn.Exec(FEngine, FQuery, "create table m (d decimal(10,2))");
        string types = FEngine.GetDataType(FQuery, "select c, n, id, d from t, m", out succeed);

        Assert.True(succeed, types);
        // Each column's type comes on its own newline-terminated line, and n, declared
        // nvarchar(20), is expected as nvarchar(MAX).
        Assert.Equal("nchar(10)\nnvarchar(MAX)\nint\ndecimal(10,2)\n", types);
        string info = FEngine.GetColumnInfo(FQuery, "select c, id from t", out succeed);
        Assert.True(succeed, info);
        // Each line describes one column in select order: name, type, size, two numeric fields and
        // three flags.
        Assert.Equal("c,nchar,10,255,255,True,False,False\nid,int,4,10,255,True,False,False\n", info);
        // A column that does not exist fails and returns a non-empty message.
        Assert.False(string.IsNullOrEmpty(FEngine.GetDataType(FQuery, "select nothing from t", out succeed)));
        Assert.False(succeed);
    }
}
