/*
 * Holds one open SQL Server session identified by a random integer handle. The constructor opens
 * the connection, records the server version and switches the session language to us_english. It
 * then reads the current database and whether the server is Azure, and finally captures the
 * session's initial QUOTED_IDENTIFIER, ANSI_NULLS, ANSI_WARNINGS and ANSI_DEFAULTS settings; the
 * version has to come first because the option lookup branches on it. ChangeDatabase later reopens
 * the same SqlConnection against another database, while ReSet and Dispose act on it before it is
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace Quest.Tuning.SQLSvr.Connection.Engine
{
    /// <summary>
    /// Owns the SqlConnection; Dispose closes it unless it is already closed.
    /// </summary>
    public class Connection:IDisposable
    {
        // fields
        private int FHandle;
        private SqlConnection FConnection;
        private string FDefaultDatabase = "";
        private bool FIsSQLAzure = false;
        private string FConnStr = "";
        private System.Version FServerVersion;
        /// <summary>
        /// Filled once by the constructor; ConnEngine overwrites entries when a session option is
        /// changed through a Query.
        /// </summary>
        Dictionary<ConnectionOptions, bool> FSessionInitialOptions = new Dictionary<ConnectionOptions, bool>();

        private string GetDBOptionForSQLServer2000(string aOptionName)
        {
            using (SqlCommand cmd = new SqlCommand("sp_dboption @dbname, @optname", FConnection))
            {
                cmd.Parameters.AddWithValue("@dbname", FConnection.Database);
                cmd.Parameters.AddWithValue("@optname", aOptionName);
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // Returns the second column of sp_dboption's first row, the option's current
                    // value; with no row the result is an empty string, which
                    // GetSessionInitialOptions treats as off.
                    if (r.Read())
                    {
                        return r.GetString(1);
                    }
                    r.Close();
                }
            }
            return "";
        }

        private void SetLanguageToEnglish(SqlConnection aConnection)
        {
            string strcmd = "set language N'us_english'";

            // Called on every open, because the language is a session setting and a reopened
            // connection starts a new session.
            using (SqlCommand cmd = new SqlCommand(strcmd, aConnection))
            {
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
        }

        private void GetSessionInitialOptions()
        {
            // Servers at or below the SQL Server 2000 major version lack sys.dm_exec_sessions, so
            // these values come from the current database's options instead of the session.
            if (ServerVersion.Major <= Query.CONST_SQLServer2000MajorVersion)
            {
                FSessionInitialOptions.Add(ConnectionOptions.QuotedIdentifier, GetDBOptionForSQLServer2000("quoted identifier").ToUpper() == "ON");
                FSessionInitialOptions.Add(ConnectionOptions.AnsiNulls, GetDBOptionForSQLServer2000("ANSI nulls").ToUpper() == "ON");
                FSessionInitialOptions.Add(ConnectionOptions.AnsiWarning, GetDBOptionForSQLServer2000("ANSI warnings").ToUpper() == "ON");
                FSessionInitialOptions.Add(ConnectionOptions.AnsiDefaults, GetDBOptionForSQLServer2000("ANSI null default").ToUpper() == "ON");
            }
            else
            {
                using (SqlCommand cmd = new SqlCommand("select quoted_identifier,ansi_nulls,ansi_warnings,ansi_defaults from sys.dm_exec_sessions where session_id = @@SPID",FConnection))
                {
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        // If no row comes back the dictionary stays empty, and ConnEngine's
                        // indexer writes then add the keys.
                        if (r.Read())
                        {
                            FSessionInitialOptions.Add(ConnectionOptions.QuotedIdentifier, r.GetBoolean(0));
                            FSessionInitialOptions.Add(ConnectionOptions.AnsiNulls, r.GetBoolean(1));
                            FSessionInitialOptions.Add(ConnectionOptions.AnsiWarning, r.GetBoolean(2));
                            FSessionInitialOptions.Add(ConnectionOptions.AnsiDefaults, r.GetBoolean(3));
                        }
                        r.Close();
                    }
                }
            }
        }

        private int GenerateConnUniqueID()
        {
            Guid g ;
            byte[] b;
            int id = -1;
            do
            {
                g = Guid.NewGuid();
                // The first four GUID bytes become an int whose absolute value is taken, and this
                // is retried until ConnEngine reports the value unused in its connection list.
                b = g.ToByteArray();
                // Convert the first four bytes of the array to an integer.
                id = Math.Abs(BitConverter.ToInt32(b, 0));
            }
            while(ConnEngine.IsDuplicateConnID(id));

            return id;
        }

        public bool IsSQLAzure
        {
            get { return FIsSQLAzure; }
        }

        public Version ServerVersion
        {
            get { return FServerVersion; }
        }

        public Connection(string aConnString)
        {
            // The handle is made before this connection is opened or listed, so uniqueness is
            // checked only against connections already registered.
            FHandle = GenerateConnUniqueID();
            FConnection = new SqlConnection(aConnString);
            FConnection.Open();
            // ServerVersion has to be set before GetSessionInitialOptions, which branches on its
            // major number.
            FServerVersion = new Version(FConnection.ServerVersion);
            SetLanguageToEnglish(FConnection);
            FConnStr = aConnString;
            GetDefaultDatabaseVersion();
            GetSessionInitialOptions();
        }

        private void GetDefaultDatabaseVersion()
        {
            using (SqlCommand cmd = new SqlCommand("select db_name(), @@version", FConnection))
            {
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        FDefaultDatabase = (string) r[0];
                        // Azure is detected by this text appearing in @@version.
                        FIsSQLAzure = ((string)r[1]).IndexOf("Microsoft SQL Azure") >= 0;
                    }
                    r.Close();
                }
            }
        }

        /// <summary>
        /// Most clients uses the connection pooling to connect to the servers. When a connection 
        /// pooling is used, we need to reset the user context of the conection specifically back
        /// to its original state. This function resets the user context of the client.
        /// </summary>
        public void ReSet()
        {
            if (FConnection.State == ConnectionState.Open)
            {
                string strcmd = "";
                // SETUSER on the older servers and REVERT on later ones return the session to its
                // original login context; nothing is sent when the connection is not open.
                if (ServerVersion.Major <= Query.CONST_SQLServer2000MajorVersion) // SQL Server 2000
                {
                    strcmd = "SETUSER";
                }
                else
                {
                    strcmd = "REVERT";
                }
                using (SqlCommand cmd=FConnection.CreateCommand())
                {
                    cmd.CommandText = strcmd;
                    cmd.CommandType = CommandType.Text;  
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            if ((FConnection != null)&&(FConnection.State != ConnectionState.Closed))
            {
                FConnection.Close();
            }
        }
        #endregion

        public int Handle
        {
            get { return FHandle; }
        }

        public SqlConnection ConnInstance
        {
            get { return FConnection; }
        }

        public string DefaultDatabase
        {
            get { return FDefaultDatabase; }
        }

        public void ChangeDatabase(string aDatabaseName)
        {
            // A name equal to DefaultDatabase does nothing; otherwise the same SqlConnection is
            // closed and reopened with the new initial catalog, which with pooling off starts a
            // fresh session.
            if (aDatabaseName != DefaultDatabase)
            {
                FConnection.Close();
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(FConnStr);
                sb.InitialCatalog = UnBracketString(aDatabaseName); // remove []
                // The rebuilt string always requests encryption with certificate validation,
                // whatever the original connection string specified.
                sb.Encrypt = true;
                sb.TrustServerCertificate = false;
                FConnection.ConnectionString = sb.ToString();
                FConnection.Open();
                SetLanguageToEnglish(FConnection);
                // Refreshes DefaultDatabase and the Azure flag for the new session;
                // SessionInitialOptions is not read again and keeps the values from the first
                // connect.
                GetDefaultDatabaseVersion();
            }
        }

        private string UnBracketString(string theQuotedString)
        {
            // Undoes bracket quoting: "[My]]Db]" becomes "[My]Db]" after the replace, "My]Db]"
            // once the leading bracket goes, then "My]Db"; a name without brackets such as "Db" is
            // unchanged.
            string strRet = theQuotedString.Replace("]]", "]");

            if (strRet.IndexOf("[") == 0 )
            {
                strRet = strRet.Remove(0,1);
            }

            if (strRet.LastIndexOf("]") == strRet.Length -1  )
            {
                strRet = strRet.Remove(strRet.Length -1);
            }

            return strRet;
        }

        internal Dictionary<ConnectionOptions, bool> SessionInitialOptions
        {
            get { return FSessionInitialOptions; }
        }
    }
}
