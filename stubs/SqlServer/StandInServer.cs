// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it.
// It speaks TDS 7.4 on 127.0.0.1 and keeps each database in its own SQLite in-memory database.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1, checks the one login it was started with and keeps the databases.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly string FLogin;
        private readonly string FPassword;
        private readonly Dictionary<string, SqliteConnection> FDatabases = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        private TcpListener FListener;
        private int FLastSpid = 50;

        /// <summary>
        /// Statements of all sessions run one at a time under this lock.
        /// </summary>
        internal readonly object SqlLock = new object();

        /// <summary>
        /// user_name() of the session whose statement runs under SqlLock.
        /// </summary>
        internal string CurrentUser = "";

        public StandInServer(string aLogin, string aPassword)
        {
            FLogin = aLogin;
            FPassword = aPassword;
        }

        /// <summary>
        /// The port it listens on.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)FListener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Start listening on 127.0.0.1; port 0 takes a free one.
        /// </summary>
        public void Start(int aPort)
        {
            FListener = new TcpListener(IPAddress.Loopback, aPort);
            FListener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = FListener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                TdsSession session = new TdsSession(this, client, Interlocked.Increment(ref FLastSpid));
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        internal bool CheckLogin(string aLogin, string aPassword)
        {
            return aLogin == FLogin && aPassword == FPassword;
        }

        /// <summary>
        /// The SQLite database of that name, made the first time it is named; call under SqlLock.
        /// </summary>
        internal SqliteConnection Database(string aName)
        {
            SqliteConnection db;
            if (!FDatabases.TryGetValue(aName, out db))
            {
                db = new SqliteConnection("Data Source=:memory:");
                db.Open();
                db.CreateFunction("db_name", () => aName);
                db.CreateFunction("user_name", () => CurrentUser);
                FDatabases.Add(aName, db);
            }
            return db;
        }

        public void Dispose()
        {
            FListener.Stop();
        }
    }
}
