/*
 * Checks how ConnEngine's cursor calls read results from a table t with one fully filled row and
 * one row of nulls. The tests walk rows and result sets, read typed values, inspect column
 * metadata, and check the error and plan results of QOpen.
 */
using System;
using Quest.Tuning.SQLSvr.Connection.Engine;
using Xunit;

public class CursorTests
{
    private readonly ConnEngine FEngine = new ConnEngine();
    private readonly int FQuery;

    /// <summary>
    /// xUnit builds a new instance for every test, so a query handle is made and this setup runs
    /// again before each one.
    /// </summary>
    public CursorTests()
    {
        FQuery = StandIn.Query(FEngine);
        StandIn.Exec(FEngine, FQuery,
            "create table t (id int, name nvarchar(20), f float, b bit, d datetime, v varbinary(10), m decimal(10,2))",
            "insert into t values (1, N'abc  ', 1.5, 1, '2024-01-02 12:00:00', x'0A0B', 12.34)",
            "insert into t values (2, null, null, null, null, null, null)");
    }

    [Fact]
    public void Cursor_WalksTheRowsAndTheResultSets()
    {
        bool succeed;
        string message = FEngine.QOpen(FQuery, "select id from t order by id; select 'second' as s", "", false, out succeed);
        Assert.True(succeed, message);
        // Record numbers count from 1. After QNext passes the last of the two rows, QEOD turns
        // true and QRecNo reads 3, one past the end.
        Assert.Equal(1, FEngine.QRecNo(FQuery));

        FEngine.QNext(FQuery, out succeed);
        Assert.Equal("2", FEngine.QGetString(FQuery, 0, out succeed));
        Assert.False(FEngine.QEOD(FQuery));
        FEngine.QNext(FQuery, out succeed);
        Assert.True(FEngine.QEOD(FQuery));
        Assert.Equal(3, FEngine.QRecNo(FQuery));

        // QNextDataSet moves to the second select's result and restarts the count at 1. With no
        // further result it fails and QEOF turns true.
        FEngine.QNextDataSet(FQuery, out succeed);
        Assert.True(succeed);
        Assert.False(FEngine.QEOF(FQuery));
        Assert.Equal(1, FEngine.QRecNo(FQuery));
        Assert.Equal("second", FEngine.QGetString(FQuery, 0, out succeed));
        FEngine.QNextDataSet(FQuery, out succeed);
        Assert.False(succeed);
        Assert.True(FEngine.QEOF(FQuery));
        FEngine.QClose(FQuery, out succeed);
        Assert.True(succeed);
    }

    [Fact]
    public void ColumnValues_ComeBackInTheirTypes()
    {
        bool succeed;
        int integer;
        double number;
        bool flag;
        FEngine.QOpen(FQuery, "select id, name, f, b, d, v from t order by id", "", false, out succeed);

        FEngine.QGetInteger(FQuery, 0, out succeed, out integer);
        Assert.Equal(1, integer);
        // The nvarchar value keeps its trailing spaces in QGetColAsStr and QGetText, while
        // QGetString is expected to return it trimmed.
        Assert.Equal("abc  ", FEngine.QGetColAsStr(FQuery, 1, out succeed));
        Assert.Equal("abc", FEngine.QGetString(FQuery, 1, out succeed));
        Assert.Equal("abc  ", FEngine.QGetText(FQuery, 1, out succeed));
        FEngine.QGetFloat(FQuery, 2, out succeed, out number);
        Assert.Equal(1.5, number);
        FEngine.QGetBoolean(FQuery, 3, out succeed, out flag);
        Assert.True(flag);
        FEngine.QGetDateTime(FQuery, 4, out succeed, out number);
        // Date-time values come back as an OLE Automation date in a double, so the test compares
        // against DateTime.ToOADate.
        Assert.Equal(new DateTime(2024, 1, 2, 12, 0, 0).ToOADate(), number);
        // Binary values are read as a hex string prefixed with 0x.
        Assert.Equal("0x0A0B", FEngine.QGetString(FQuery, 5, out succeed));
        Assert.False(FEngine.QIsNull(FQuery, 1));

        FEngine.QNext(FQuery, out succeed);
        Assert.True(FEngine.QIsNull(FQuery, 1));
        // On the row of nulls, a null binary reads as an empty string and a null float as 0.
        // Reading the null bit column as an integer fails and returns a message.
        Assert.Equal("", FEngine.QGetString(FQuery, 5, out succeed));
        FEngine.QGetFloat(FQuery, 2, out succeed, out number);
        Assert.Equal(0.0, number);
        string message = FEngine.QGetInteger(FQuery, 3, out succeed, out integer);
        Assert.False(succeed);
        Assert.NotEqual("", message);
    }

    [Fact]
    public void ResultMetadata_DescribesTheColumns()
    {
        bool succeed;
        FEngine.QOpen(FQuery, "select m, id, name from t", "", false, out succeed);

        Assert.Equal(3, FEngine.QColumnCount(FQuery));
        Assert.Equal("name", FEngine.QGetColumnName(FQuery, 2));
        Assert.Equal("decimal", FEngine.QGetColumnType(FQuery, 0));
        Assert.Equal("nvarchar", FEngine.QGetColumnType(FQuery, 2));
        Assert.Equal(20, FEngine.QGetColumnSize(FQuery, 2));
        Assert.Equal(4, FEngine.QGetColumnSize(FQuery, 1));
        Assert.Equal(2, FEngine.QGetColumnScale(FQuery, 0));
        // SqlClient's schema table gives NumericScale 255 for a type without a scale
        Assert.Equal(255, FEngine.QGetColumnScale(FQuery, 1));
        // A handle that was never issued gives -1.
        Assert.Equal(-1, FEngine.QGetColumnScale(12345, 0));
    }

    [Fact]
    public void QOpen_WithAnError_GivesTheServersMessage()
    {
        bool succeed;
        string message = FEngine.QOpen(FQuery, "selec id from t", "", false, out succeed);

        Assert.False(succeed);
        Assert.Contains("syntax error", message);
    }

    [Fact]
    public void QOpen_WithPlan_GivesThePlanRows_UntilClosed()
    {
        bool succeed;
        // With the plan flag set, QOpen returns plan rows whose first column is StmtText, holding
        // the statement. After QClose, an ordinary open returns the data again.
        FEngine.QOpen(FQuery, "select id from t", "", true, out succeed);
        Assert.Equal("StmtText", FEngine.QGetColumnName(FQuery, 0));
        Assert.Equal("select id from t", FEngine.QGetString(FQuery, 0, out succeed));
        FEngine.QClose(FQuery, out succeed);

        FEngine.QOpen(FQuery, "select id from t order by id", "", false, out succeed);
        Assert.Equal("id", FEngine.QGetColumnName(FQuery, 0));
        Assert.Equal("1", FEngine.QGetString(FQuery, 0, out succeed));
    }
}
