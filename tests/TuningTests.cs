using System.Text.RegularExpressions;
using System.Threading;
using Quest.Tuning.SQLSvr.Connection.Engine;
using Xunit;

public class TuningTests
{
    private const string CONST_EXEC_TIMES = "SQL Server Execution Times:";
    private readonly ConnEngine FEngine = new ConnEngine();
    /// <summary>
    /// Query handle from the constructor, used by every engine call in one test.
    /// </summary>
    private readonly int FQuery;

    public TuningTests()
    {
        FQuery = StandIn.Query(FEngine);
        StandIn.Exec(FEngine, FQuery, "create table t (id int)", "insert into t values (1); insert into t values (2); insert into t values (3)");
    }

    /// <summary>
    /// GetRunTime takes the script and sp_executesql flag after its first two out parameters, so
    /// this wrapper reorders them.
    /// </summary>
    private string RunTime(string aSQL, int aRowCountPos, string aScript, bool aUseSpExecSQL, out bool aSucceed, out int aRecNo, out string aPlan)
    {
        return FEngine.GetRunTime(FQuery, aSQL, "", aRowCountPos, out aSucceed, out aRecNo, aScript, aUseSpExecSQL, out aPlan);
    }

    [Fact]
    public void GetRunTime_GivesStatisticsRowCountAndActualPlan()
    {
        bool succeed;
        int recNo;
        string plan;
        // With a row count position of 2, recNo comes back as 2 even though t holds three rows.
        string messages = RunTime("select id from t", 2, "", false, out succeed, out recNo, out plan);

        Assert.True(succeed, messages);
        Assert.Equal(2, recNo);
        Assert.Contains(CONST_EXEC_TIMES, messages);
        Assert.Contains("Table 't'. Scan count 1.", messages);
        Assert.Contains("<ShowPlanXML", plan);
        Assert.Contains("StatementText=\"select id from t\"", plan);
        // the run's row limit is set back: a later cursor sees the third row
        FEngine.QOpen(FQuery, "select id from t", "", false, out succeed);
        FEngine.QNext(FQuery, out succeed);
        FEngine.QNext(FQuery, out succeed);
        Assert.False(FEngine.QEOD(FQuery));
        FEngine.QClose(FQuery, out succeed);

        // The script creates #built in the same session before the statement runs, and a position
        // of 0 gives the full count of 1.
        messages = RunTime("select a from #built", 0, "create table #built (a int); insert into #built values (5)", false, out succeed, out recNo, out plan);
        Assert.True(succeed, messages);
        Assert.Equal(1, recNo);
        Assert.Contains("Table '#built", messages);
    }

    [Fact]
    public void GetRunTime_WithSpExecSQL_RemovesTheOuterCallsExecutionTimes()
    {
        bool succeed;
        int recNo;
        string plan;
        string sql = "exec sp_executesql N'select id from t where id = @id', N'@id int', @id = 1";
        string plain = RunTime(sql, 0, "", false, out succeed, out recNo, out plan);
        Assert.True(succeed, plain);

        string messages = RunTime(sql, 0, "", true, out succeed, out recNo, out plan);

        Assert.True(succeed, messages);
        Assert.Equal(1, recNo);
        // A plain run of this statement gives, say, three "Execution Times" blocks; with the flag
        // set, exactly two must remain.
        Assert.Equal(Regex.Matches(plain, CONST_EXEC_TIMES).Count - 1, Regex.Matches(messages, CONST_EXEC_TIMES).Count);
        Assert.DoesNotContain("__________________", messages);
        Assert.Contains("where id = @id", plan);
    }

    [Fact]
    public void Kill_CancelsARunningGetRunTime()
    {
        bool succeed = true;
        int recNo;
        string plan;
        string messages = null;
        bool killed = false;
        int respTime, elsTime, errCode;
        // failed runs leave no command for Kill to cancel in place of the running one
        RunTime("select id from t", 0, "insert into missing values (1)", false, out succeed, out recNo, out plan);
        Assert.False(succeed);
        FEngine.CursorRunTime(FQuery, "select x from missing", out succeed, out respTime, out elsTime, out recNo, out errCode);
        Assert.False(succeed);
        // The two-second wait keeps the run busy while Kill is called; succeed, recNo, plan and
        // messages are written by this thread and read only after Join returns.
        Thread run = new Thread(() => messages = RunTime("waitfor delay '00:00:02'", 0, "", false, out succeed, out recNo, out plan));
        run.Start();

        // SqlClient's managed network layer sends the attention once the waiting read returns
        while (!run.Join(200))
        {
            // Kill is repeated every 200 ms until the run ends, and killed keeps the last call's
            // result.
            FEngine.Kill(FQuery, out killed);
        }

        Assert.True(killed);
        Assert.False(succeed);
        Assert.Equal("Operation cancelled by user.", messages);
        // After the cancel, the same handle still opens a cursor, and t still has three rows.
        Assert.Equal("3", StandIn.Scalar(FEngine, FQuery, "select count(*) from t"));
    }

    [Fact]
    public void CursorRunTime_ReadsTheFourTimings()
    {
        bool succeed;
        int respTime, elsTime, recNo, errCode;
        // The four selected columns go, in order, into the four timing out values.
        string message = FEngine.CursorRunTime(FQuery, "select 10, 20, 30, 40", out succeed, out respTime, out elsTime, out recNo, out errCode);

        Assert.True(succeed, message);
        Assert.Equal(new int[] { 10, 20, 30, 40 }, new int[] { respTime, elsTime, recNo, errCode });
    }

    [Fact]
    public void QGetXmlPlan_GivesTheEstimatedPlanWithoutRunning_AndRestoresAnsiNulls()
    {
        bool succeed;
        bool ansiNulls;
        string plan;
        // ANSI_NULLS is set off first, so the check below shows it is unchanged after the plan
        // request.
        FEngine.SetAnsiNulls(FQuery, false, out succeed);

        Assert.True(FEngine.QGetXmlPlan(FQuery, "delete from t where id > 1", true, out plan), plan);

        Assert.Contains("<ShowPlanXML", plan);
        Assert.Contains("StatementText=\"delete from t where id &gt; 1\"", plan);
        // The delete was only planned: all three rows remain.
        Assert.Equal("3", StandIn.Scalar(FEngine, FQuery, "select count(*) from t"));
        FEngine.QOpen(FQuery, "select quoted_identifier,ansi_nulls,ansi_warnings,ansi_defaults from sys.dm_exec_sessions where session_id = @@SPID", "", false, out succeed);
        // Column 1 of the session query is ansi_nulls.
        FEngine.QGetBoolean(FQuery, 1, out succeed, out ansiNulls);
        Assert.False(ansiNulls);
    }
}
