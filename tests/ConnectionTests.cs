/*
 * Exercises ConnEngine's connection handles against the server at StandIn.DataSource. It covers
 * connecting and disconnecting, a failed login, query handles and their end, session options,
 * switching database and user, lookup by handle, and tracing of executed SQL.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using Quest.Tuning.SQLSvr.Connection.Engine;
using Xunit;

public class ConnectionTests
{
    private readonly ConnEngine FEngine = new ConnEngine();

    [Fact]
    public void ConnectToMSServer_WithTestConnectionAndStartDatabase_ThenDisconnects()
    {
        int handle;
        bool succeed;
        // On success the returned message is expected to be empty, and db_name() on a query of the
        // new handle should report the start database.
        string message = FEngine.ConnectToMSServer(StandIn.CONST_LOGIN, StandIn.CONST_PASSWORD, StandIn.DataSource, "startdb", true, out handle, out succeed);

        Assert.True(succeed, message);
        Assert.Equal("", message);
        Assert.Equal("startdb", StandIn.Scalar(FEngine, FEngine.QRequestQuery(handle), "select db_name()"));
        message = FEngine.DisconnectToMSServer(handle, out succeed);
        Assert.True(succeed, message);
        // Once disconnected, asking for a query on the same handle gives -1, the same value an
        // unknown handle gives.
        Assert.Equal(-1, FEngine.QRequestQuery(handle));
    }

    [Fact]
    public void ConnectToMSServer_WrongPassword_GivesTheServersMessage()
    {
        int handle;
        bool succeed;
        // A wrong password should fail, give handle -1 and pass on the server's login-failure
        // text.
        string message = FEngine.ConnectToMSServer(StandIn.CONST_LOGIN, "wrong", StandIn.DataSource, "", false, out handle, out succeed);

        Assert.False(succeed);
        Assert.Equal(-1, handle);
        Assert.Contains("Login failed for user 'sa'.", message);
    }

    [Fact]
    public void QueryHandles_AreRequestedOnAConnectionAndEnded()
    {
        int query = StandIn.Query(FEngine);
        bool succeed;
        StandIn.Exec(FEngine, query, "create table t (a int)");

        // After QEndQuery the number is unknown both as a query and as a connection for
        // SetAnsiNulls. Each call reports this through its returned message.
        FEngine.QEndQuery(query);

        Assert.Equal("The Query doesn't exist.", FEngine.QExecSql(query, "select 1", out succeed));
        Assert.False(succeed);
        Assert.Equal("The connection doesn't exist.", FEngine.SetAnsiNulls(query, true, out succeed));
        Assert.Equal(-1, FEngine.QRequestQuery(12345));
    }

    [Fact]
    public void SetQuotedIdentifierAndSetAnsiNulls_TurnTheSessionsOptionsOff()
    {
        int query = StandIn.Query(FEngine);
        bool succeed;
        bool value;
        FEngine.SetQuotedIdentifier(query, false, out succeed);
        Assert.True(succeed);
        FEngine.SetAnsiNulls(query, false, out succeed);
        Assert.True(succeed);

        // Columns 0 and 1 should read false after the two calls, while ansi_warnings in column 2
        // stays true, so only the two options changed.
        FEngine.QOpen(query, "select quoted_identifier,ansi_nulls,ansi_warnings,ansi_defaults from sys.dm_exec_sessions where session_id = @@SPID", "", false, out succeed);

        FEngine.QGetBoolean(query, 0, out succeed, out value);
        Assert.False(value);
        FEngine.QGetBoolean(query, 1, out succeed, out value);
        Assert.False(value);
        FEngine.QGetBoolean(query, 2, out succeed, out value);
        Assert.True(value);
    }

    [Fact]
    public void UseDatabase_SwitchesDatabase_AndEmptyGoesBackToTheLoginsDatabase()
    {
        string database;
        int query = StandIn.Query(FEngine, out database);
        bool succeed;

        // The table made in the other database must not be visible after the empty name returns to
        // the login's database, so the last statement is expected to give a non-empty error
        // message.
        string message = FEngine.UseDatabase(query, "other" + database, out succeed);
        Assert.True(succeed, message);
        StandIn.Exec(FEngine, query, "create table only_here (a int)", "insert into only_here values (7)");
        Assert.Equal("7", StandIn.Scalar(FEngine, query, "select a from only_here"));

        message = FEngine.UseDatabase(query, "", out succeed);
        Assert.True(succeed, message);
        Assert.Equal(database, StandIn.Scalar(FEngine, query, "select db_name()"));
        Assert.NotEqual("", FEngine.QExecSql(query, "select a from only_here", out succeed));
    }

    [Fact]
    public void SetUser_ImpersonatesAUser_AndEmptyReverts()
    {
        int query = StandIn.Query(FEngine);
        bool succeed;

        FEngine.SetUser(query, "bob", out succeed);
        Assert.True(succeed);
        Assert.Equal("bob", StandIn.Scalar(FEngine, query, "select user_name()"));

        // An empty user name brings user_name() back to the login itself.
        FEngine.SetUser(query, "", out succeed);
        Assert.True(succeed);
        Assert.Equal(StandIn.CONST_LOGIN, StandIn.Scalar(FEngine, query, "select user_name()"));
    }

    [Fact]
    public void FindConnection_GivesTheOpenConnectionOfAHandle_UntilDisconnected()
    {
        int handle;
        bool succeed;
        FEngine.ConnectToMSServer(StandIn.CONST_LOGIN, StandIn.CONST_PASSWORD, StandIn.DataSource, "", false, out handle, out succeed);

        // Both static lookups take the connection handle, and FindConnection gives null once the
        // handle is disconnected.
        Assert.Equal(handle, ConnEngine.FindConnectionEng(handle).Handle);
        Assert.Equal(ConnectionState.Open, ConnEngine.FindConnection(handle).State);
        Assert.Equal("master", ConnEngine.FindConnection(handle).Database);

        FEngine.DisconnectToMSServer(handle, out succeed);
        Assert.Null(ConnEngine.FindConnection(handle));
    }

    [Fact]
    public void EverySqlThatQueryRuns_IsTracedUnderItsCategory()
    {
        int query = StandIn.Query(FEngine);
        StringWriter log = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(log);
        // The listener is removed in finally because Trace.Listeners is shared by the whole
        // process and would otherwise keep writing into this StringWriter.
        Trace.Listeners.Add(listener);
        try
        {
            StandIn.Exec(FEngine, query, "create table traced (a int)");
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
        listener.Flush();
        // SendLog calls Trace.WriteLine(message, category), which writes the category name and a
        // colon before the message, so the expected text starts with "Connection:".
        Assert.Contains("Connection: Execute in Query.ExecSQL, the SQL: \r\ncreate table traced (a int)", log.ToString());
    }
}
