using System;
using Quest.Tuning.SQLSvr.Connection.Engine;
using SqlServerStandIn;
using Xunit;

// ConnEngine's connection and query lists are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The stand-in for SQL Server, started once in-process on a free port.
/// </summary>
internal static class StandIn
{
    public const string CONST_LOGIN = "sa";
    public const string CONST_PASSWORD = "Secret1";
    /// <summary>
    /// Lazy starts the server only once, on the first DataSource read, and all tests share it; port
    /// 0 lets the OS pick, and Port reads it back.
    /// </summary>
    private static readonly Lazy<StandInServer> FServer = new Lazy<StandInServer>(() =>
    {
        StandInServer server = new StandInServer(CONST_LOGIN, CONST_PASSWORD);
        server.Start(0);
        return server;
    });

    public static string DataSource
    {
        // host,port is the data-source form SqlClient takes for an explicit port.
        get { return "127.0.0.1," + FServer.Value.Port; }
    }

    /// <summary>
    /// Connects on a database of its own and requests a query handle.
    /// </summary>
    public static int Query(ConnEngine aEngine, out string aDatabase)
    {
        int handle;
        bool succeed;
        // A fresh database per call keeps tests apart on the shared server.
        aDatabase = "db" + Guid.NewGuid().ToString("N");
        string message = aEngine.ConnectToMSServer(CONST_LOGIN, CONST_PASSWORD, DataSource, aDatabase, false, out handle, out succeed);
        Assert.True(succeed, message);
        // Gives the query handle; the connection handle is not returned.
        return aEngine.QRequestQuery(handle);
    }

    public static int Query(ConnEngine aEngine)
    {
        string database;
        return Query(aEngine, out database);
    }

    /// <summary>
    /// Runs statements with QExecSql, asserting that each succeeds.
    /// </summary>
    public static void Exec(ConnEngine aEngine, int aQuery, params string[] aSQL)
    {
        bool succeed;
        foreach (string sql in aSQL)
        {
            string message = aEngine.QExecSql(aQuery, sql, out succeed);
            Assert.True(succeed, message);
        }
    }

    /// <summary>
    /// Opens a cursor and gives the first column of its first row.
    /// </summary>
    public static string Scalar(ConnEngine aEngine, int aQuery, string aSQL)
    {
        bool succeed;
        string message = aEngine.QOpen(aQuery, aSQL, "", false, out succeed);
        Assert.True(succeed, message);
        // Read before QClose, because closing ends the cursor.
        string value = aEngine.QGetString(aQuery, 0, out succeed);
        aEngine.QClose(aQuery, out succeed);
        return value;
    }
}
