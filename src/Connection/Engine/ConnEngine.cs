/*
 * Exposes SQL Server access to COM clients through integer handles. ConnectToMSServer builds a
 * connection string, opens a Connection and stores it in a static list. QRequestQuery then wraps
 * that Connection in a Query with its own handle, kept in a second static list. The session,
 * execution and cursor methods find that Query by handle and forward to it. Both lists are static,
 * so handles are shared by every ConnEngine instance in the process. Most calls report failure as
 * a returned message string plus an out success flag rather than by throwing; QEndQuery and
 * DisconnectToMSServer take entries back out of the lists.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Quest.Tuning.SQLSvr.Connection.Engine
{
    /// <summary>
    /// Connection engine to provide the following functionalities:
    /// 1. Connect to a SQL server. 
    /// 2. Disconnect the server and all the opened cursros created on 
    ///    the sever
    /// 3. Define and maintain the query cursors.
    /// 4. Providing query methods.
    /// 5. Capturing any exceptions and store in a stack for further
    ///    process.
    /// </summary>
    [Guid("424BB0C1-BBA7-465A-8139-423E4628A10C")]
    [ComVisible(true)]
    [ProgId("Quest.Tuning.SQLSvr.Connection.Engine.ConnEngine")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class ConnEngine:IQTConnEngine
    {
        /// <summary>
        /// Every Connection opened by ConnectToMSServer, searched linearly by Handle; adds and
        /// removes lock on the list object itself.
        /// </summary>
        private static List<Connection> FConnList = new List<Connection>();
        /// <summary>
        /// Every Query handed out by QRequestQuery, searched and locked the same way as the
        /// connection list.
        /// </summary>
        private static List<Query> FQuerylist = new List<Query>();
        private const string CONST_SET_FMTONLY_ON = "set fmtonly on";
        private const string CONST_SET_FMTONLY_OFF = "set fmtonly off";
        /// <summary>
        /// Assembly name that IsTraceAPIAvailable looks for.
        /// </summary>
        private const string CONST_ASSEMBLY_NAME = "Microsoft.SqlServer.ConnectionInfo";

        public static bool IsTraceAPIAvailable
        {
            get
            {
                // The lookup runs on first access only; after that the cached list answers, so an
                // empty result stays false without searching again.
                if (FConnInfoExtendedAssemblies == null)
                {
                    FConnInfoExtendedAssemblies = LoadAssemblyList(CONST_ASSEMBLY_NAME);
                }
                // True when at least one matching assembly was found.
                return FConnInfoExtendedAssemblies.Count > 0;
            }
        }

        public static string CurrentClinetVersion
        {
            get
            {
                // Passes AssemblyCacheEnum.CurrentClientVersion through unchanged.
                return Quest.Tuning.SQLSvr.GAC.AssemblyCacheEnum.CurrentClientVersion();               
            }
        }

        /// <summary>
        /// Check if there is a duplicated id in the link list.
        /// </summary>
        /// <param name="aNewID"></param>
        /// <returns></returns>
        internal static bool IsDuplicateConnID(int aNewID)
        {
            // Locking keeps a concurrent add or remove from invalidating the enumeration;
            // Connection calls this while generating a handle and retries until it gets false.
            lock (FConnList)
            {
                foreach (Connection connection in FConnList)
                {
                    if (connection.Handle == aNewID)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check if there is a duplicated id in the link list.
        /// </summary>
        /// <param name="aNewID"></param>
        /// <returns></returns>
        internal static bool IsDuplicateQueryID(int aNewID)
        {
            // Same check over the query list: true means the candidate value is already some
            // Query's handle.
            lock (FQuerylist)
            {
                foreach (Query query in FQuerylist)
                {
                    if (query.Handle == aNewID)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Find a connection object based on the connection handle. 
        /// </summary>
        /// <param name="aHandle"></param>
        /// <returns></returns>
        private Connection FindConnObj(int aHandle)
        {
            Connection found;
            found = null; 
            // Linear search that returns null when no connection has this handle.
            foreach (Connection connection in FConnList)
            {
                if (connection.Handle == aHandle)
                {
                    found = connection;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Add the connection profile to the link list. 
        /// </summary>
        /// <param name="aProfile"></param>
        private void AddConnToList(Connection aConnProfile)
        {
            lock (FConnList)
            {
                FConnList.Add(aConnProfile);
            }
        }

        /// <summary>
        /// Find a cursor based on the handle. 
        /// </summary>
        /// <param name="aPIDQueryID"></param>
        /// <returns></returns>
        private Query FindQuery(int aHandle)
        {
            Query found = null;
            // Returns null for an unknown handle; every caller in this class checks for that and
            // answers with its own message or default value instead of throwing.
            foreach (Query query in FQuerylist)
            {
                if (query.Handle == aHandle)
                {
                    found = query;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// For connection this will return the ADO Connetion object based on the client handle
        /// For use only within Automation Server when another component, such as Quest.Tuning.SQLSvr.BPU
        /// requests the connection. An Automation client will _never_ call this method.
        /// </summary>
        public static Connection FindConnectionEng(int aHandle)
        {
            Connection conn;
            conn = null;
            // Same search as FindConnObj, but static and public, so another component can reach a
            // connection by handle without an engine instance; null when not found.
            foreach (Connection connection in FConnList)
            {
                if (connection.Handle == aHandle)
                {
                    conn = connection;
                    break;
                }
            }
            return conn;
        }

        /// <summary>
        /// Returns the SqlConnection from the handle
        /// </summary>
        public static SqlConnection FindConnection(int aHandle)
        {
            // Null for an unknown handle; otherwise the SqlConnection owned by that Connection,
            // the same object ReSet, ChangeDatabase and Dispose act on.
            Connection conn = FindConnectionEng(aHandle);
            if (conn != null)
                return conn.ConnInstance;
            return null;
        }

        /// <summary>
        /// Connect to a SQL Server.
        /// </summary>
        /// <param name="aUID">If UID is empty it will use integrated Windows security. </param>
        /// <param name="aPwd"></param>
        /// <param name="aDSN">DSN representing a connection to a SQL server</param>
        /// <param name="aHandle">Return the connection handler as an identification</param>
        /// <param name="succeed"></param>
        /// <returns></returns>
        public string ConnectToMSServer(
            string aUID, string aPwd, string aDSN, string aConnectToDatabase,
            bool aTestConn, 
            out int aHandle,
            out bool aSucceed)
        {
            string exmsg;
            exmsg = "";
            aSucceed = false;
            // Callers get -1 and false unless every step below completes; the handle is assigned
            // only after the profile is in the list.
            aHandle = -1;
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.ApplicationName = "Quest SQL Optimizer for SQL Server";
                // With pooling off, each opened Connection is its own server session, and closing
                // it ends that session instead of returning it to a pool.
                builder.Pooling = false;
                // Integrated security is used only when both user and password are empty. Example:
                // aUID = "" and aPwd = "" gives IntegratedSecurity = true, while aUID = "u1" and
                // aPwd = "" takes the else branch and sends UserID u1 with an empty Password.
                if (String.IsNullOrEmpty(aUID) && String.IsNullOrEmpty(aPwd))
                {
                    builder.DataSource = aDSN;
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.DataSource = aDSN;
                    builder.UserID = aUID;
                    builder.Password = aPwd;
                    // A data source containing database.windows.net, in any letter case, gets an
                    // encrypted connection with certificate validation; this check is made only on
                    // the user/password path.
                    if (aDSN.ToLower().IndexOf("database.windows.net") >= 0)
                    {
                        builder.Encrypt = true;
                        builder.TrustServerCertificate = false;
                    }    
                }
                // Without a database name the login's default database is used; Connection later
                // reads which one it got through db_name().
                if (!String.IsNullOrEmpty(aConnectToDatabase))
                {
                    builder.InitialCatalog = aConnectToDatabase;
                }

                // The test connection is opened and disposed on its own, so an unreachable server
                // or a rejected login throws here; the Connection constructor then opens a
                // separate session of its own.
                if (aTestConn)
                {
                    using (SqlConnection validateConn = new SqlConnection(builder.ToString()))
                    {
                        validateConn.Open();
                    }
                }

                // The constructor opens the session and queries server settings; if it throws,
                // control goes to the catch and nothing is added to the list.
                Connection profile = new Connection(builder.ToString());

                AddConnToList(profile);
                aHandle = profile.Handle;
                aSucceed = true;
            }
            catch (Exception e)
            {
                // Only the message is kept; aSucceed stays false and aHandle stays -1.
                exmsg = e.Message;
            }

            return exmsg;
        }

        /// <summary>
        /// Disconnect to SQL Server
        /// </summary>
        /// <param name="aHandle"></param>
        /// <param name="succeed"></param>
        public string DisconnectToMSServer(int aHandle, out bool aSucceed)
        {
            aSucceed = false;
            string exmsg;
            exmsg = "";
            try
            {
                // An unknown handle matches nothing and still reports success with an empty
                // message.
                foreach (Connection connection in FConnList)
                {
                    if (connection.Handle == aHandle)
                    {
                        lock (FConnList)
                        {
                            // ReSet runs before Close because it has to send its command over the
                            // still-open session.
                            connection.ReSet();
                            if(connection.ConnInstance != null)
                                connection.ConnInstance.Close();
                            // Removing from the list being enumerated works only because the break
                            // that follows leaves the loop before the enumerator advances again.
                            FConnList.Remove(connection);
                            break;
                        }
                    }
                }
                aSucceed = true;
            }
            catch (Exception e)
            {
                exmsg = e.Message;
            }
            return exmsg;
        }

        public string SetQuotedIdentifier(int aHandle, bool aSetOn, out bool aSucceed)
        {
            aSucceed = false;
            string exmsg;
            exmsg = "";
            // aHandle here is a query handle from QRequestQuery; an unknown one returns the
            // message below with aSucceed false.
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    aQuery.QuotedIdentifier = aSetOn;
                    // The Connection's SessionInitialOptions entry is overwritten, or added if the
                    // key is absent, so the per-connection record matches the value just given to
                    // the Query.
                    aQuery.InterConnection.SessionInitialOptions[ConnectionOptions.QuotedIdentifier] = aSetOn;
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;

                }
            }
            else
            {
                exmsg = "The connection doesn't exist.";
            }
            return exmsg;
        }

        public string UseDatabase(int aHandle, string aDatabase, out bool aSucceed)
        {
            aSucceed = false;
            string exmsg;
            exmsg = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // Forwards the name to the Query; anything the Query throws comes back as the
                    // returned message.
                    aQuery.UseDatabase = aDatabase;
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The connection doesn't exist.";
            }
            return exmsg;
        }

        public string SetUser(int aHandle, string aUser, out bool aSucceed)
        {
            aSucceed = false;
            string exmsg;
            exmsg = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // Forwards aUser to the Query's SetUser property; exceptions become the
                    // returned message.
                    aQuery.SetUser = aUser;
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The connection doesn't exist.";
            }
            return exmsg;
        }

        public string SetAnsiNulls(int aHandle, bool aSetOn, out bool aSucceed)
        {
            aSucceed = false;
            string exmsg;
            exmsg = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    aQuery.AnsiNulls = aSetOn;
                    // Keeps the connection's recorded ANSI_NULLS value in step with the Query, as
                    // SetQuotedIdentifier does for QUOTED_IDENTIFIER.
                    aQuery.InterConnection.SessionInitialOptions[ConnectionOptions.AnsiNulls] = aSetOn;
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The connection doesn't exist.";
            }
            return exmsg;
        }

        public string GetDataType(int aHandle, string aSQL, out bool aSucceed)
        {
            // Unlike most methods here, success starts out true and the returned string is the
            // Query's result on success, so callers must read aSucceed to tell a result from an
            // error message.
            aSucceed = true;
            string exmsg;
            exmsg = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    exmsg = aQuery.GetDataType(aSQL);
                }
                catch (System.Exception e)
                {
                    aSucceed = false;
                    exmsg = e.Message;
                }

            }
            else
            {
                exmsg = "The connection doesn't exist.";
                aSucceed = false;
            }
            return exmsg;
        }

        /// <summary>
        /// Returns the column information of the result set of the given SQL.
        /// </summary>
        /// <param name="aHandle"></param>
        /// <param name="aSQL"></param>
        /// <param name="aSucceed"></param>
        /// <returns></returns>
        public string GetColumnInfo(int aHandle, string aSQL, out bool aSucceed)
        {
            // Same convention as GetDataType: the returned string holds either the column
            // information or an error message, and only aSucceed tells them apart.
            aSucceed = true;
            string exmsg;
            exmsg = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    exmsg = aQuery.GetColumnInfo(aSQL);
                }
                catch (System.Exception e)
                {
                    aSucceed = false;
                    exmsg = e.Message;
                }

            }
            else
            {
                exmsg = "The connection doesn't exist.";
                aSucceed = false;
            }
            return exmsg;
        }

        public string GetRunTime(int aHandle,
            string aSQL,
            string aLang,
            int aRowCountPos,
            out bool aSucceed,
            out int aRecNo,
            string aScriptToBuildTempTables,
            bool aUseSpExecSQL,
            out string aActualPlan)
        {

            aSucceed = false;
            string exmsg;
            exmsg = "";
            aRecNo = 0;
            // The outputs are set before the lookup, so an unknown handle still returns aRecNo 0
            // and an empty aActualPlan.
            aActualPlan = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // The Query's return value becomes the returned string even on success, so
                    // aSucceed is the only failure signal.
                    exmsg = aQuery.GetRunTime(aSQL, aLang, aRowCountPos, out aRecNo,aScriptToBuildTempTables,aUseSpExecSQL,out aActualPlan);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }

            }
            else
            {
                exmsg = "The connection doesn't exist.";
            }
            return exmsg;
        }

        public string GetRunResult(int aHandle, string aSQL, int aRowCountPos, out bool aSucceed, int aRecNo)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        public string CursorRunTime(
            int aHandle, 
            string aSQL, 
            out bool aSucceed, 
            out int aRespTime, 
            out int aElsTime, 
            out int aRecNo,
            out int aErrCode)
        {
            aSucceed = false;
            string exmsg;
            exmsg = "";
            aErrCode = 0;
            aRespTime = 0;
            aElsTime = 0;
            // Every timing and count starts at 0, so an unknown handle hands back zeros.
            aRecNo = 0;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // Response time, elapsed time, row count and error code are all filled in by
                    // the Query; aErrCode is separate from the exception path, which is the only
                    // thing that leaves aSucceed false.
                    aQuery.GetCursorRunTime(aSQL, out aRespTime, out aElsTime, out aRecNo, out aErrCode);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }

            }
            else
            {
                exmsg = "The connection doesn't exist.";
            }
            return exmsg;
        }

        public string Kill(int aHandle, out bool aSucceed)
        {
            aSucceed = false;
            string exmsg;
            exmsg = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // Forwarded to the Query with no further checks; aSucceed becomes true unless
                    // the Query throws.
                    aQuery.Kill();
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;

                }
            }
            else
            {
                exmsg = "The connection doesn't exist.";
            }
            return exmsg;
        }

        public string QExecSql(int aHandle, string aSQL, out bool aSucceed)
        {
            string exmsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    aQuery.ExecSQL(aSQL);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {

                    exmsg = e.Message;
                }
            }
            else
            {
                // The Q-prefixed methods word the unknown-handle message as a missing Query,
                // unlike the session methods above.
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }
        
        public string QExecSqlWithMessage(int aHandle, string aSQL, out string aResultMsg, out bool aSucceed)
        {
            string exmsg = "";
            aResultMsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // On success the Query's text comes back in aResultMsg and the return value
                    // stays empty; on failure it is the other way round.
                    aResultMsg = aQuery.ExecSQLWithMessage(aSQL);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {

                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QOpen(int aHandle, string aSQL, string aLang, bool aGetPlan, out bool aSucceed)
        {
            string exmsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // SQL text, language and plan flag go straight to Query.Open; only a thrown
                    // exception marks failure.
                    aQuery.Open(aSQL, aLang, aGetPlan);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                   exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QNext(int aHandle, out bool aSucceed)
        {
            string exmsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // aSucceed only reports that the call did not throw; position and end of data
                    // are read afterwards through QEOF, QEOD and QRecNo.
                    aQuery.Next();
                    aSucceed =true;
                }
                catch (System.Exception e)
                {
                   exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QNextDataSet(int aHandle, out bool aSucceed)
        {
            string exmsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // aSucceed takes NextResultSet's own result, so it is false both on an error
                    // and when no further result set is reported; an empty returned message means
                    // the latter.
                    aSucceed = aQuery.NextResultSet();
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QClose(int aHandle, out bool aSucceed)
        {
            string exmsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // The Query stays in the list, so its handle remains valid after closing; only
                    // QEndQuery removes it.
                    aQuery.Close();
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public bool QEOD(int aHandle)
        {
            Query aQuery = FindQuery(aHandle);
            if (aQuery == null)
            {
                // An unknown handle reports end of data, so a caller's read loop ends instead of
                // running on.
                return true;
            }
            else
            {
                return aQuery.Eod;
            }
        }

        public bool QEOF(int aHandle)
        {
            Query aQuery = FindQuery(aHandle);
            if (aQuery == null)
            {
                // Unknown handles read as end of file as well, matching QEOD.
                return true;
            }
            else
            {
                return aQuery.Eof;
            }
        }

        public int QRecNo(int aHandle)
        {
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                return aQuery.RecNo;
            }
            // 0 when the handle is unknown.
            return 0;
        }

        public string QGetColAsStr(int aHandle, int aColumn, out bool aSucceed)
        { 
            string exmsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // Returns the column text as the Query gives it; QGetString makes the same
                    // call but trims trailing whitespace.
                    exmsg = aQuery.GetString(aColumn);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QGetString(int aHandle, int aColumn, out bool aSucceed)
        {
            string exmsg = "";
            aSucceed = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // TrimEnd drops trailing whitespace: a value padded to "abc       " comes back
                    // as "abc".
                    exmsg = aQuery.GetString(aColumn).TrimEnd();
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg; 
            
        }

        public string QGetInteger(
            int aHandle, 
            int aColumn, 
            out bool aSucceed, 
            out int aValue)
        {
            string exmsg = "";
            aSucceed = false;
            aValue = 0;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // aValue stays 0 on failure, so a 0 value does not by itself mean success;
                    // check aSucceed.
                    aValue = aQuery.GetInteger(aColumn);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                   exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QGetFloat(
            int aHandle,
            int aColumn,
            out bool aSucceed,
            out double aValue)
        {
            string exmsg = "";
            aSucceed = false;
            aValue = 0;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // The value goes out through aValue; the returned string is empty on success
                    // and holds the error otherwise.
                    aValue = aQuery.GetFloat(aColumn);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QGetDateTime(
            int aHandle,
            int aColumn,
            out bool aSucceed,
            out double aValue)
        {
            string exmsg = "";
            aSucceed = false;
            aValue = 0;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // ToOADate gives days since the OLE Automation epoch with the time of day as
                    // the fraction, a form COM clients read as a date; for example, 6 a.m. one day
                    // after the epoch is 1.25.
                    aValue = aQuery.GetDateTime(aColumn).ToOADate();
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public string QGetBoolean(
            int aHandle,
            int aColumn,
            out bool aSucceed,
            out bool aValue)
        {
            string exmsg = "";
            aSucceed = false;
            aValue = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    // aValue stays false on failure, so only aSucceed tells a false column value
                    // from an error.
                    aValue = aQuery.GetBoolean(aColumn);
                    aSucceed = true;
                }
                catch (System.Exception e)
                {
                    exmsg = e.Message;
                }
            }
            else
            {
                exmsg = "The Query doesn't exist.";
            }
            return exmsg;
        }

        public bool QIsNull(int aHandle, int aColumn)
        {
            bool isEmpty = false;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                // An unknown handle gives false; unlike the string-returning getters, exceptions
                // from the Query are not caught and reach the caller.
                isEmpty = aQuery.IsNull(aColumn);
            }
            return isEmpty;
        }

        public string QGetColumnName(int aHandle, int aColumn)
        {
            string columnName = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                // Empty string for an unknown handle; Query exceptions reach the caller.
                columnName = aQuery.GetColumnName(aColumn);
            }
            return columnName;
        }

        public int QColumnCount(int aHandle)
        {
            // -1 signals an unknown handle; this and the other metadata getters below let Query
            // exceptions propagate to the caller.
            int count =-1;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                count =aQuery.ColumnCount;
            }
            return count;
        }

        public string QGetText(int aHandle, int aColumn, out bool aGetText)
        {
            // An unknown handle returns an empty string with aGetText false and no message; on an
            // exception the message takes the place of the text.
            aGetText = false;
            string text = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                try
                {
                    text = aQuery.GetString(aColumn);
                    aGetText = true;
                }
                catch (System.Exception e)
                {
                    text = e.Message;
                }
            }
            return text;
        }

        public int QRequestQuery(int aHandle)
        {
            // Find a connect. Create a Query link list. Add a new query.
            // Return the handle of the query.
            Connection existConn = FindConnObj(aHandle);
            // Returns -1 when the connection handle is unknown; the returned handle is then looked
            // up in the query list, and several queries may be requested on one connection.
            if (existConn != null)
            {
                Query newQuery = new Query(existConn);
                lock (FQuerylist)
                {
                    FQuerylist.Add(newQuery);
                    return newQuery.Handle;
                }   
            }
            return -1;
        }

        public void QEndQuery(int aHandle)
        {
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                lock (FQuerylist)
                {
                    // Close runs before removal and inside the lock; an unknown handle is ignored
                    // without any report.
                    aQuery.Close();
                    FQuerylist.Remove(aQuery);
                }
            }
        }

        public int QGetColumnSize(int aHandle, int aColumn)
        {
            int size =-1;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                // -1 for an unknown handle, as with QGetColumnScale and QGetRowsCount below.
                size = aQuery.GetColumnSize(aColumn);
            } 
            return size;
        }

        public int QGetColumnScale(int aHandle, int aColumn)
        {
            int scale = -1;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                scale = aQuery.GetColumnScale(aColumn);
            }
            return scale;
        }

        public string QGetColumnType(int aHandle, int aColumn)
        {
            string type = "";
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                // Empty type name for an unknown handle.
                type = aQuery.GetColumnType(aColumn);
            }
            return type;
        }

        public int QGetRowsCount(int aHandle)
        {
            int count = -1;
            Query aQuery = FindQuery(aHandle);
            if (aQuery != null)
            {
                count = aQuery.RowsCount;
            }
            return count;
        }

        public bool QGetXmlPlan(int aHandle, string aSQLText, bool aForceAnsiNullsOn, out string aXMLPlan)
        {
            // True only when the query is found and the plan comes back; an unknown handle gives
            // false with an empty plan.
            aXMLPlan = "";
            try
            {
                Query aQuery = FindQuery(aHandle);
                if (aQuery != null)
                {
                    aXMLPlan = aQuery.GetXMLPlan(aSQLText, aForceAnsiNullsOn);
                    return true;
                }
            }
            catch (System.Exception err)
            {
                // On an exception the plan output carries the error message instead, together with
                // a false result.
                aXMLPlan = err.Message;
                return false;
            }
            return false;
        }
    }
}
