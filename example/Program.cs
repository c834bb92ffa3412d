/*
 * Connects to SQL Server through the engine and runs the command line's statements on one query
 * handle. It runs each middle argument as a statement, opens the last argument as the SELECT, and
 * prints its column names and rows tab-separated. It then prints the run-time message with the row
 * count, the XML plan and the cached assembly names. Last, it ends the query and disconnects. A
 * failed connect, statement, open, run-time or plan step prints its message to standard error and
 * returns 1.
 */
using System;
using Quest.Tuning.SQLSvr.Connection.Engine;

/// <summary>
/// The COM client's part: creates the engine and uses it through IQTConnEngine.
/// Usage: Example SERVER LOGIN PASSWORD [SQL ...] SELECT
/// </summary>
public static class Program
{
    private static int Fail(string aMessage)
    {
        Console.Error.WriteLine(aMessage);
        return 1;
    }

    public static int Main(string[] aArgs)
    {
        if (aArgs.Length < 4)
        {
            return Fail("usage: Example SERVER LOGIN PASSWORD [SQL ...] SELECT");
        }
        IQTConnEngine engine = new ConnEngine();
        int handle;
        bool succeed;
        // Passes the command line's LOGIN, PASSWORD and SERVER in that order, so the arguments are
        // shifted from how they are typed.
        string message = engine.ConnectToMSServer(aArgs[1], aArgs[2], aArgs[0], "", false, out handle, out succeed);
        if (!succeed)
        {
            return Fail(message);
        }
        int query = engine.QRequestQuery(handle);
        // Runs arguments 3 through the second-to-last; with six arguments, 3 and 4 run as
        // statements and 5 is the SELECT, and with exactly four this loop runs zero times.
        for (int i = 3; i < aArgs.Length - 1; i++)
        {
            message = engine.QExecSql(query, aArgs[i], out succeed);
            if (!succeed)
            {
                return Fail(message);
            }
        }
        string select = aArgs[aArgs.Length - 1];
        message = engine.QOpen(query, select, "", false, out succeed);
        if (!succeed)
        {
            return Fail(message);
        }
        string[] values = new string[engine.QColumnCount(query)];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = engine.QGetColumnName(query, i);
        }
        Console.WriteLine(string.Join("\t", values));
        // QEOD is checked before each row and QNext runs after it, so an empty result prints only
        // the header; the array sized for the header is refilled for each row.
        for (; !engine.QEOD(query); engine.QNext(query, out succeed))
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = engine.QGetString(query, i, out succeed);
            }
            Console.WriteLine(string.Join("\t", values));
        }
        engine.QClose(query, out succeed);

        int rows;
        string plan;
        message = engine.GetRunTime(query, select, "", 0, out succeed, out rows, "", false, out plan);
        if (!succeed)
        {
            return Fail(message);
        }
        Console.WriteLine(message + "\nRows: " + rows);
        // On failure the plan out parameter holds the message that gets printed.
        if (!engine.QGetXmlPlan(query, select, false, out plan))
        {
            return Fail(plan);
        }
        Console.WriteLine("Plan: " + plan);
        Console.WriteLine("Assemblies: " + string.Join("; ", engine.GetAssemblyList("Microsoft.SqlServer.ConnectionInfo")));
        engine.QEndQuery(query);
        message = engine.DisconnectToMSServer(handle, out succeed);
        return succeed ? 0 : Fail(message);
    }
}
