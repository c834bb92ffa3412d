using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using Quest.Tuning.Common.Business.DebugLog;


namespace Quest.Tuning.SQLSvr.Connection.Engine
{
	/// <summary>
	/// ADO.NET Query implementation class.
	/// </summary>
	internal class Query : IDisposable
	{ 
		/// <summary>
		/// values of column names in column schema table.
		/// </summary>
		const string CONST_COL_DATA_TYPE_NAME = "DataTypeName";
		const string CONST_COL_NAME = "ColumnName";
		const string CONST_COL_COLUMN_SIZE = "ColumnSize";
		const string CONST_COL_COLUMN_ORDINAL ="ColumnOrdinal";
		const string CONST_COL_NUM_PRECISION = "NumericPrecision";
		const string CONST_COL_NUM_SCALE = "NumericScale";
		const string CONST_COL_ALLOWDBNULL = "AllowDBNull";
		const string CONST_COL_IS_IDENTITY = "IsIdentity";
		const string CONST_COL_IS_AUTOINCREMENT = "IsAutoIncrement";

		/// <summary>
		/// Some SQL script
		/// </summary>
		const string CONST_SET_SHOW_PLAN_ALL_ON = "set showplan_all on";
		const string CONST_SET_SHOW_PLAN_ALL_OFF = "set showplan_all off";
		const string CONST_SET_QUOTED_IDENTIFIER_ON = "set quoted_identifier on";
		const string CONST_SET_QUOTED_IDENTIFIER_OFF = "set quoted_identifier off";
		const string CONST_SET_ANSI_NULLS_ON = "set ansi_nulls on";
		const string CONST_SET_ANSI_NULLS_OFF = "set ansi_nulls off";
		const string CONST_SET_ANSI_WARNINGS_ON = "set ansi_warnings on";
		const string CONST_SET_ANSI_WARNINGS_OFF = "set ansi_warnings off";
		const string CONST_SET_STAT_TIME_ON = "set statistics time on";
		const string CONST_SET_STAT_TIME_OFF = "set statistics time off";
		const string CONST_SET_STAT_XML_ON = "set statistics xml on";
		const string CONST_SET_STAT_XML_OFF = "set statistics xml off";
		const string CONST_SET_STAT_PROFILE_ON = "set statistics profile on";
		const string CONST_SET_STAT_PROFILE_OFF = "set statistics profile off";

		const string CONST_SET_STAT_IO_ON = "set statistics io on";
		const string CONST_SET_STAT_IO_OFF = "set statistics io off";


		const string CONST_SHOWPLAN_XML_ON = "set showplan_xml on";
		const string CONST_SHOWPLAN_XML_OFF = "set showplan_xml off";
		const string SET_USER_2000 = "SETUSER N'{0}'";
		const string SET_USER_2005 = "EXECUTE AS USER = N'{0}'";
		const string SET_DEFAULT_USER_2005 = "REVERT";
		const string SET_DEFAULT_USER_2000 = "SETUSER";

		/// <summary>
		/// Whole-line markers that GetRunTime writes into FMessage and
		/// RemoveExecutionTimesForSpExecuteSql looks for. Both sides use these constants, so the
		/// text only has to change here.
		/// </summary>
		const string CONST_BEFORE_EXEC_KEY_STATEMENT = "__________________Before executing the key statement";
		const string CONST_AFTER_EXEC_KEY_STATEMENT = "__________________After executing the key statement";
		/// <summary>
		/// Servers whose major version is above this value are treated as 2005 or later throughout
		/// this class.
		/// </summary>
		internal const int CONST_SQLServer2000MajorVersion = 8;
		/// <summary>
		/// FindActualPlanXML compares the first column name against this to recognise the
		/// actual-plan result set.
		/// </summary>
		internal const string CONST_ActualPlanColumnName_2005OrLater = @"Microsoft SQL Server 2005 XML Showplan";


		IDbCommand FOpenCommand;
		IDataReader FDataReader;
		int FHandle = -1;
		int FRecNo = 1;
		string FLang = "";
		bool FEod;
		bool FEof;
		Connection FConn;
		SqlConnection FConnObj;
		bool FGetPlan;
		string FMessage = "";
		string FErrorMessage = "";
		int FRowsCount;

		const string CONST_TYPE_bigint = @"bigint";
		const string CONST_TYPE_int = @"int";
		const string CONST_TYPE_smallint = @"smallint";
		const string CONST_TYPE_tinyint = @"tinyint";
		const string CONST_TYPE_bit = @"bit";
		const string CONST_TYPE_decimal = @"decimal";
		const string CONST_TYPE_numeric = @"numeric";
		const string CONST_TYPE_money = @"money";
		const string CONST_TYPE_smallmoney = @"smallmoney";
		const string CONST_TYPE_float = @"float";
		const string CONST_TYPE_real = @"real";
		const string CONST_TYPE_char = @"char";
		const string CONST_TYPE_varchar = @"varchar";
		const string CONST_TYPE_text = @"text";
		const string CONST_TYPE_nchar = @"nchar";
		const string CONST_TYPE_nvarchar = @"nvarchar";
		const string CONST_TYPE_ntext = @"ntext";
		const string CONST_TYPE_binary = @"binary";
		const string CONST_TYPE_varbinary = @"varbinary";
		const string CONST_TYPE_image = @"image";
		const string CONST_TYPE_cursor = @"cursor";
		const string CONST_TYPE_sql_variant = @"sql_variant";
		const string CONST_TYPE_table = @"table";
		const string CONST_TYPE_timestamp = @"timestamp";
		const string CONST_TYPE_uniqueidentifier = @"uniqueidentifier";
		const string CONST_TYPE_xml = @"xml";

		/// <summary>
		/// Convert data type name and size to a string
		/// </summary>
		/// <param name="aDataTypeName"></param>
		/// <param name="aSize"></param>
		/// <param name="aPrecision">precision of decimal and numeric</param>
		/// <param name="aScale">scale of decimal and numeric</param>
		/// <returns></returns>
		string TypeSizeToStr(string aDataTypeName, int aSize, short aPrecision, short aScale)
		{
			// char and nchar keep the reported size. decimal and numeric use precision and scale,
			// so precision 10 with scale 2 gives decimal(10,2). All other types print the name
			// alone.
			switch (aDataTypeName)
			{
				case CONST_TYPE_nchar:
				case CONST_TYPE_char:
					return aDataTypeName + "(" + aSize.ToString() + ")";
				case CONST_TYPE_decimal:
				case CONST_TYPE_numeric:
					return aDataTypeName + "(" + aPrecision.ToString() + "," + aScale.ToString() + ")";
				// Variable-length types ignore aSize. Above major version 8 they always print
				// (MAX), otherwise (8000), so a varchar(50) column on a later server becomes
				// varchar(MAX).
				case CONST_TYPE_varchar:
				case CONST_TYPE_nvarchar:
				case CONST_TYPE_varbinary:
					if (FConn.ServerVersion.Major > CONST_SQLServer2000MajorVersion)
						return aDataTypeName + "(MAX)";
					else
						return aDataTypeName + "(8000)";
				default:
					return aDataTypeName;
			}
		}

		/// <summary>
		/// Return corresponding Connection object
		/// </summary>
		internal Connection InterConnection
		{
			get { return FConn; }
		}
		
		internal SqlConnection Connection
		{
			get {
				 // The connection is fetched and opened only on first use. Later reads return the
				 // cached object without checking its state; GetXMLPlan reopens it itself when it
				 // finds it closed.
				 if (FConnObj == null) {
					FConnObj = FConn.ConnInstance;
					if (FConnObj.State != ConnectionState.Open) 
						FConnObj.Open();
					
				}				
				return FConnObj;
			}
		}

		/// <summary>
		/// FMessage lines are joined with newlines, while error texts are appended to FErrorMessage
		/// with no separator. Callers clear FMessage before subscribing.
		/// </summary>
		void Connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			if (FMessage != "")
				FMessage += "\n" + e.Message;
			else
				FMessage = e.Message;
			foreach (SqlError error in e.Errors)
				FErrorMessage += error.Message;

		}

		bool StatisticsTime
		{
			set
			{
				// SET options last for the session, so each setter's effect stays on this
				// connection until it is switched off.
				string sql = value ? CONST_SET_STAT_TIME_ON : CONST_SET_STAT_TIME_OFF;
				TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.StatisticsTime, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();
				}
			}
		}

		bool StatisticsXML
		{
			set
			{
				string sql = value ? CONST_SET_STAT_XML_ON : CONST_SET_STAT_XML_OFF;
				TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.StatisticsXML, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();
				}
			}
		}

		bool StatisticsProfile
		{
			set
			{
                string sql = value ? CONST_SET_STAT_PROFILE_ON : CONST_SET_STAT_PROFILE_OFF;
				TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.StatisticsProfile, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();
				}
			}
		}

		bool StatisticsIO
		{
			set
			{
				string sql = value ? CONST_SET_STAT_IO_ON : CONST_SET_STAT_IO_OFF;
				TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.StatisticsIO, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();
				}
			}
		}

		bool ShowPlanAll
		{
			set
			{
				string sql = value ? CONST_SET_SHOW_PLAN_ALL_ON : CONST_SET_SHOW_PLAN_ALL_OFF;
                TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.ShowPlanAll, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();

				}
			}
		}

		bool Ansi_Warning
		{
			set
			{
				string sql = value ? CONST_SET_ANSI_WARNINGS_ON : CONST_SET_ANSI_WARNINGS_OFF;
                TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.ShowPlanAll, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();

				}
			}
		}

		/// <summary>
		/// The first four bytes of a new GUID become a non-negative int. The loop repeats until
		/// ConnEngine reports the value unused.
		/// </summary>
		int GenerateQueryUniqueID()
		{
			int result;

			do
			{	
				Guid newGUID = System.Guid.NewGuid();
				byte[] bytes = newGUID.ToByteArray();
				result =  Math.Abs(BitConverter.ToInt32(bytes, 0));
			} while (ConnEngine.IsDuplicateQueryID(result));

			return result;
		}


		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="aConn">the corresponding Connection object</param>		
		public Query(Connection aConn)
		{

			FHandle = GenerateQueryUniqueID();
			FConn = aConn;
		}

		public int Handle
		{
			get { return FHandle; }
		}

		/// <summary>
		/// Open a Cursor
		/// </summary>
		/// <param name="aSQL">SQL</param>
		/// <param name="aLang">language parameter</param>
		/// <param name="aGetPlan"></param>
		public void Open(string aSQL, string aLang, bool aGetPlan)
		{
			FGetPlan = aGetPlan;
			FConnObj = Connection;
			FLang = aLang;
			// SHOWPLAN_ALL is switched on before the command runs, so with aGetPlan the reader
			// returns plan rows and the statement is not executed. Close switches it off again.
			if (FGetPlan)
				ShowPlanAll = true;

            TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.Open, the SQL: \r\n" + aSQL + "\r\n  the Language: \r\n" + aLang);
			FOpenCommand = Connection.CreateCommand();
			FOpenCommand.CommandText = aSQL;
			FOpenCommand.CommandType = CommandType.Text;
			// 0 means the command never times out.
			FOpenCommand.CommandTimeout = 0;
			FDataReader = FOpenCommand.ExecuteReader();
			// The first row is read immediately, so after Open the reader already sits on row 1,
			// and Eod is true for an empty result.
			FEod = !FDataReader.Read();
			FEof = false;
		}
		
		/// <summary>
		/// Close the cursor
		/// </summary>
		public void Close()
		{
			// Cancel comes before closing the reader, so Close does not have to read through the
			// rest of a large result.
			if (FOpenCommand != null)
				FOpenCommand.Cancel();
			
			if (FDataReader != null)
				FDataReader.Close();
			FDataReader = null;

			if (FGetPlan)
				ShowPlanAll = false;
		}

		/// <summary>
		/// Execute a SQL
		/// </summary>
		/// <param name="aSQL">SQL to be executed.</param>
		public void ExecSQL(string aSQL)
		{
			// With showplan on the statement would not be executed, so it is switched off first.
			// FGetPlan stays set, so Close issues the off statement again.
			if (FGetPlan)
				ShowPlanAll = false;

            TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.ExecSQL, the SQL: \r\n" + aSQL);
			using (IDbCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = aSQL;
				cmd.CommandType = CommandType.Text;
				cmd.CommandTimeout = 0;
				// ExecuteNonQuery returns -1 for statements that affect no rows.
				FRowsCount = cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Execute a SQL
		/// </summary>
		/// <param name="aSQL">SQL to be executed</param>
		public string ExecSQLWithMessage(string aSQL)
		{
			string mesg = "";

			QuotedIdentifier = true;   // require quoted for executing UDT functions
			StatisticsIO =true;
			StatisticsTime = true;
			// Cleared before the handler is attached, so the returned text holds only what this
			// statement produced.
			FMessage = "";

			Connection.InfoMessage += Connection_InfoMessage;

			try
			{                
                TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.ExecSQLWithMessage, the SQL: \r\n" + aSQL);
				using (SqlCommand cmd = new SqlCommand(aSQL, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandTimeout = 0;
					cmd.ExecuteNonQuery();
					mesg = FMessage;
				}
			}
			catch (SqlException e)
			{
				throw new Exception(e.Message);
			}
			finally
			{
				Connection.InfoMessage -= Connection_InfoMessage;
				// The options are switched off, not restored to whatever they were before the
				// call.
				QuotedIdentifier = false;
				StatisticsIO = false;
				StatisticsTime = false;
			}
			return mesg;
		}

		/// <summary>
		/// Move record pointer to next record of cursor.
		/// </summary>
		/// <returns></returns>
		public bool Next()
		{
			// RecNo advances even when Read fails, so it ends one past the last row. With 3 rows
			// it is 1 after Open, 3 after two successful Next calls and 4 after the failing one.
			bool result = FDataReader.Read();
			FEod = !result;
			FRecNo++;
			return result;
		}

		/// <summary>
		/// Move record pointer to next dataset of cursor.
		/// </summary>
		/// <returns></returns>
		public bool NextResultSet()
		{
			bool result;
			// The first row of the next result set is read at once, as in Open. Eof turns true
			// when there is no further result set, and RecNo restarts at 1.
			result = FDataReader.NextResult();
			FEod = !FDataReader.Read();
			FEof = !result;
			FRecNo = 1;
			return result;
		}

		/// <summary>
		/// Get current record No.
		/// </summary>
		public int RecNo
		{
			get { return FRecNo; }
		}

		/// <summary>
		///  If the record pointer is at the end of dataset return true, otherwise return false.
		/// </summary>
		public bool Eod
		{
			get { return FEod; }
		}

		/// <summary>
		/// If the record pointer is at the end of result sets return true, otherwise return false
		/// </summary>
		public bool Eof
		{
			get { return FEof; }
		}
		
		/// <summary>
		/// Get value of specified column of current cursor record.
		/// </summary>
		/// <param name="aCol">column sequence number.</param>
		/// <returns>value of the specified column.</returns>
		public string GetString(int aCol)
		{

			// NULL reads as an empty string, the same as an empty value; use IsNull to tell them
			// apart. Byte arrays become 0x followed by uppercase hex, so {0x0A, 0xFF} gives
			// "0x0AFF".
			if (FDataReader.IsDBNull(aCol))
				return "";

			Object obj = FDataReader.GetValue(aCol);
			if(obj != null)
			{
				if (obj.GetType() == typeof(byte[]))
				{
					StringBuilder sb = new StringBuilder("0x");
					return sb.Append(BitConverter.ToString((byte[])obj).Replace("-", "")).ToString();
				}
				else
					return Convert.ToString(obj);
			}
			else
				return "";

		}

		/// <summary>
		/// Get DateTime value of specified column
		/// </summary>
		/// <param name="aCol">column sequence number</param>
		/// <returns>DateTime value of the specified column.</returns>
		public DateTime GetDateTime(int aCol)
		{
			return FDataReader.GetDateTime(aCol);
		}

	
		/// <summary>
		/// Get float value of specified column
		/// </summary>
		/// <param name="aCol">column sequence number.</param>
		/// <returns>float value of the specified column.</returns>
		public double GetFloat(int aCol)
		{
			// This goes through GetString, so NULL and empty values both give 0.0.
			string s = GetString(aCol);
			if (s != "")
				return Convert.ToDouble(s);
			else
				return 0.0;
		
		}

		/// <summary>
		/// Get integer value of specified column.
		/// </summary>
		/// <param name="aCol">column sequence number.</param>
		/// <returns>value of the specified column.</returns>
		public int GetInteger(int aCol)
		{
			// Unlike GetFloat, NULL is not mapped to a number: Convert.ToInt32 throws on DBNull,
			// so check IsNull first.
			return Convert.ToInt32(FDataReader.GetValue(aCol));
		}

		/// <summary>
		/// Get boolean value of specified column.
		/// </summary>
		/// <param name="aCol">column sequence number.</param>
		/// <returns>value of the specified column.</returns>
		public bool GetBoolean(int aCol)
		{
			return FDataReader.GetBoolean(aCol);
		}

		/// <summary>
		/// Tell whether the value of the specified column of current record is NULL.
		/// </summary>
		/// <param name="aCol">column sequence number.</param>
		/// <returns>true if the value of the specified column is NULL.</returns>
		public bool IsNull(int aCol)
		{
			return FDataReader.IsDBNull(aCol);
		}

		/// <summary>
		/// Get the specifed column name of cursor table.
		/// </summary>
		/// <param name="aCol">column sequence number</param>
		/// <returns>Column name of the specified column </returns>
		public string GetColumnName(int aCol)
		{
			// The schema table is fetched on every call and searched by ColumnOrdinal, which is
			// zero-based. An ordinal that is not found gives an empty string.
			using (DataTable schemaTable = FDataReader.GetSchemaTable())
			{
				foreach (DataRow row in schemaTable.Rows)
				{
					if ((int)row[CONST_COL_COLUMN_ORDINAL] == aCol)
						return row[CONST_COL_NAME].ToString();
				}
				return "";
			}

		}

		public int ColumnCount
		{
			get 
			{
				using (DataTable schemaTable = FDataReader.GetSchemaTable())
				{
					// There is one schema row per column of the current result set.
					return schemaTable.Rows.Count; 
				}
			}
			
		}

		/// <summary>
		/// Get type name of the specifed column of cursor table.
		/// </summary>
		/// <param name="aCol">column sequence number</param>
		/// <returns>Type of the specified column</returns>
		public string GetColumnType(int aCol)
		{

			using (DataTable schemaTable = FDataReader.GetSchemaTable())
			{
				foreach (DataRow row in schemaTable.Rows)
				{
					if ((int)row[CONST_COL_COLUMN_ORDINAL] == aCol)
						return row[CONST_COL_DATA_TYPE_NAME].ToString();
				}
				return "";
			}

		}

		/// <summary>
		/// Get the affectected rows of Execute SQL statement
		/// </summary>
		public int RowsCount
		{
			get { return FRowsCount; }
		}

		/// <summary>
		/// Get column size of the specified column
		/// </summary>
		/// <param name="aCol">column sequence number.</param>
		/// <returns>column length. </returns>
		public int GetColumnSize(int aCol)
		{
			// Same lookup as GetColumnName; an ordinal that is not found gives 0.
			using (DataTable schemaTable = FDataReader.GetSchemaTable())
			{
				foreach (DataRow row in schemaTable.Rows)
				{
					if ((int)row[CONST_COL_COLUMN_ORDINAL] == aCol)
						return (int)row[CONST_COL_COLUMN_SIZE];
				}
				return 0;
			}
		}

		/// <summary>
		/// Get column scale of the specified column
		/// </summary>
		/// <param name="aCol">column sequence number.</param>
		/// <returns>column scale. </returns>
		public int GetColumnScale(int aCol)
		{
			// Same lookup as GetColumnName; an ordinal that is not found gives 0.
			using (DataTable schemaTable = FDataReader.GetSchemaTable())
			{
				foreach (DataRow row in schemaTable.Rows)
				{
					if ((int)row[CONST_COL_COLUMN_ORDINAL] == aCol)
						return Convert.ToInt32(row[CONST_COL_NUM_SCALE]);
				}
				return 0;
			}
		}

		/// <summary>
		/// Write-only property
		/// </summary>
		public string UseDatabase
		{
			set
			{
				// On Azure the change goes through FConn instead of a USE statement.
				if (FConn.IsSQLAzure)
				{
					FConn.ChangeDatabase(value);
				}
				else
				{
					// A null or empty name returns to FConn.DefaultDatabase.
					if (value == "" || value == null)
						Connection.ChangeDatabase(FConn.DefaultDatabase);
					else
					{				
						// The name goes into USE as given, so a name that needs brackets must
						// arrive already bracketed.
						string sql = string.Format("USE {0}", value);
                        TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.UseDatabase, the SQL: \r\n" + sql);
						using (SqlCommand cmd = new SqlCommand(sql, Connection))
						{
							cmd.CommandType = CommandType.Text;
							cmd.ExecuteNonQuery();
						}
					}		
				}	
			}

		}

		/// <summary>
		/// Write-only property
		/// </summary>
		public string SetUser
		{
			set
			{
				string sql = "";
				// The major version is the text before the first dot of ServerVersion with leading
				// zeros dropped: "09.00..." gives 9 and "10.50..." gives 10.
				string major = Connection.ServerVersion.Substring(0, Connection.ServerVersion.IndexOf('.'));
				int majorVersion = Convert.ToInt32(major.TrimStart('0'));
				if (majorVersion > CONST_SQLServer2000MajorVersion)
				{
					if (!String.IsNullOrEmpty(value))
					{
						// Single quotes are doubled so the name stays inside the N'...' literal;
						// a'b becomes N'a''b'.
						sql = String.Format(SET_USER_2005, value.Replace("'", "''"));
					}
					else
					{
						// A null or empty value returns to the original context: REVERT on later
						// servers, a bare SETUSER on version 8.
						sql = SET_DEFAULT_USER_2005;
					}
				}
				else
				{
					if (!String.IsNullOrEmpty(value))
					{
						sql = String.Format(SET_USER_2000, value.Replace("'", "''"));
					}
					else
					{
						sql = SET_DEFAULT_USER_2000;
					}
				}
				TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.SetUser, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();
				}
			}
		}

		public bool QuotedIdentifier
		{
			
			set
			{
				string sql = value ? CONST_SET_QUOTED_IDENTIFIER_ON : CONST_SET_QUOTED_IDENTIFIER_OFF;
                TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.QuotedIdentifier, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();
				}
				
			}

		}

		public bool AnsiNulls
		{ 	
			set
			{
				string sql = value ? CONST_SET_ANSI_NULLS_ON : CONST_SET_ANSI_NULLS_OFF;
				TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.AnsiNulls, the SQL: \r\n" + sql);
				using (SqlCommand cmd = new SqlCommand(sql, Connection))
				{
					cmd.CommandType = CommandType.Text;
					cmd.ExecuteNonQuery();
				}
			}
		
		}

		#region IDisposable Members

		/// <summary>
		/// Release resource hold by the instance.
		/// </summary>
		public void Dispose()
		{
			// The Query owns FConn and disposes it. After this, members that use FConn fail, so
			// the instance cannot be reused.
			if (FConn != null)
			{
				FConn.Dispose();
				FConn = null;
			}
		}

		#endregion

		#region private methods

		private int RowCount
		{
			get
			{
				// Reads @@ROWCOUNT for the last statement run on this connection, so it has to
				// follow the statement it measures directly.
				using (SqlCommand command = new SqlCommand("select @@rowcount", this.Connection))
				{
					return (int)command.ExecuteScalar();
				}
			}
			set
			{
				// SET ROWCOUNT 0 removes the limit, which the cleanup in GetRunTime relies on.
				using (SqlCommand command = new SqlCommand(string.Format("set rowcount {0}", value), this.Connection))
				{
					command.ExecuteNonQuery();
				}
			}
		}

		private void BeginTran()
		{
			using (SqlCommand command = new SqlCommand("begin transaction", Connection))
			{
				command.ExecuteNonQuery();
			}
		}

		private void Rollback()
		{
			// The @@TRANCOUNT check keeps the rollback from raising an error when no transaction
			// is open.
			string sql = "if @@TRANCOUNT > 0 " + "\n\r" + "    rollback";
			using (SqlCommand command = new SqlCommand(sql, Connection))
			{
				command.ExecuteNonQuery();
			}
		}

		#endregion

		/// <summary>
		/// Holds the commands currently executing in GetRunTime and GetCursorRunTime. Kill reads
		/// this list, so every access goes through a lock on it.
		/// </summary>
		private List<SqlCommand> RunTimeSqlCommandList = new List<SqlCommand>();
       
		/// <summary>
		/// Remove the execution times with one special format.
		/// Just remove the font parts of sp_executesql execution times.
        /// for investigate the case 171452
		/// </summary>
		/// <param name="aRunTimeMessage"></param>
		/// <returns></returns>

		private string RemoveExecutionTimesForSpExecuteSql(string aRunTimeMessage)
		{
			// Keeps only the first execution-times block between the two markers. For example, the
			// lines 'SQL Server Execution Times:', 'a', 'SQL Server Execution Times:', 'b' between
			// the markers come out as just the first two. Lines outside the markers are kept, and
			// every output line, the last included, ends with a newline.
			string flag = @"SQL Server Execution Times:";
			List<string> strs = new List<string>();
			string[] lineSeparators = { "\n" };
			strs.AddRange(aRunTimeMessage.Split(lineSeparators, StringSplitOptions.None));


			List<int> indexs = new List<int>();
			
			//To record the postion of the begin and end statement.
			int beforeCmdPos = -1;
			int afterCmdPos = -1;

			//To record the execution times for sp_executesql.
			int flagCarryCount = 0;

			//To record the line numbers when backward more than one line from the begin postion of real statement in the format.
			int lineNumbersCount = 1;

			for(int i = 0; i < strs.Count; i++)
			{

				//search the position of current sql command
				if(strs[i] == CONST_BEFORE_EXEC_KEY_STATEMENT)
				{
					beforeCmdPos = i;
					continue;					
				}

			    //search the position of ending sql command
				if(strs[i] == CONST_AFTER_EXEC_KEY_STATEMENT)
				{
					afterCmdPos = i;					
					break;
				}

				//ignore the font part lines of execution times format
				if (beforeCmdPos != -1 && strs[i].IndexOf(flag) >= 0)
				{
					flagCarryCount++;
				}

				// From the second timing header after the start marker onward, only two lines are
				// blanked and removed: that header and the line right after it. Every later line
				// only advances lineNumbersCount, so a third timing block is kept.
				if((flagCarryCount > 1) && (afterCmdPos == -1))
				{
					if(lineNumbersCount < 3)
					{
						strs[i] = "";
						indexs.Add(i);
					}
					lineNumbersCount ++;
				}
			}
			// The marker lines are removed as well. GetRunTime writes both markers whenever it
			// calls this method with aUseSpExecSQL set.
			indexs.Add(beforeCmdPos);
			indexs.Add(afterCmdPos);
			indexs.Sort();

			// Entries are removed from the highest index down, so each RemoveAt leaves the lower
			// indexes still to be removed pointing at the right lines.
			for(int j = (indexs.Count - 1); j >=0; j--)
			{
				strs.RemoveAt(indexs[j]);
			}


			string messages = "";
			foreach(string str in strs)
			{
				messages += str + "\n" ;
			}

			return  messages;

         }

        /// <summary>
        ///  Calculate runtime for adhoc query.
        /// </summary>
        /// <param name="aSQL"> the sql string.</param>
        /// <param name="aLang"> the string stored the information about language.</param>
        /// <param name="aRowCountPos"> the row count.</param>
        /// <param name="aRecNo"> the RecNo of the sql command.</param>
        /// <param name="aScriptToBuildTempTables">script to build the temp tables</param>
        /// <param name="aUseSpExecSQL">true if the passed sql statement is a sp_execsql</param>
        /// <returns></returns>

        public string GetRunTime(string aSQL, string aLang, int aRowCountPos, out int aRecNo, string aScriptToBuildTempTables, bool aUseSpExecSQL, out string aActualPlan)
        {
            string result = "";
            aRecNo = 0;

            // STATISTICS XML is used above major version 8 and STATISTICS PROFILE otherwise. The
            // finally block repeats the same test, so the option switched off matches the one
            // switched on.
            if (FConn.ServerVersion.Major > CONST_SQLServer2000MajorVersion)
            {
                StatisticsXML = true;
            }
            else
            {
                StatisticsProfile = true;
            }
            StatisticsIO = true;
            StatisticsTime = true;
            // Both message buffers are cleared before the handler is attached, so only output from
            // this run is collected.
            FMessage = "";
            FErrorMessage = "";
            aActualPlan = "";
         
			Connection.InfoMessage += Connection_InfoMessage;

            try
            {
                TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.GetRunTime, the SQL: \r\n" + aSQL);
                // Generate temp table(s)

                if (aScriptToBuildTempTables != null && aScriptToBuildTempTables != "")
                {
                    using (SqlCommand buildTempTableCmd = new SqlCommand(aScriptToBuildTempTables, Connection))
                    {
                        buildTempTableCmd.CommandTimeout = 0;
                        // Each running command is registered under the lock so Kill can cancel it
                        // from another thread. The finally block removes it even when execution
                        // fails.
                        lock (RunTimeSqlCommandList)
                        {
                            RunTimeSqlCommandList.Add(buildTempTableCmd);
                        }
                        try
                        {
                            buildTempTableCmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            lock (RunTimeSqlCommandList)
                            {
                                RunTimeSqlCommandList.Remove(buildTempTableCmd);
                            }
                        }
                    }
                }

                // A negative position becomes 0, which SET ROWCOUNT treats as no limit. The limit
                // is applied only after the temp-table script, so that script is not capped. The
                // statistics options are already on by then, so the script's messages also land in
                // FMessage.
                RowCount = aRowCountPos < 0 ? 0 : aRowCountPos;

                using (SqlCommand cmd = new SqlCommand(aSQL, Connection))
                {
                    lock (RunTimeSqlCommandList)
                    {
                        RunTimeSqlCommandList.Add(cmd);
                    }
                    try
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 0;

                        if (aUseSpExecSQL)
                        {
                            // The surrounding newlines give the marker a line of its own, because
                            // RemoveExecutionTimesForSpExecuteSql matches whole lines exactly.
                            FMessage += "\n" + CONST_BEFORE_EXEC_KEY_STATEMENT + "\n";
                        }

                        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        {
                            using (DataSet dataSet = new DataSet())
                            {

                                adapter.Fill(dataSet);

                                // With statistics on, the plan arrives as an extra result set
                                // after any query rows. One table means plan only, two means rows
                                // and then plan, and any other count leaves aActualPlan empty.
                                switch (dataSet.Tables.Count)
                                {
                                    case 1:
                                        aRecNo = 0;
                                        aActualPlan = FindActualPlanXML(dataSet.Tables[0]);
                                        break;
                                    case 2:
                                        aRecNo = dataSet.Tables[0].Rows.Count;
                                        aActualPlan = FindActualPlanXML(dataSet.Tables[1]);

                                        break;
                                }

                            }
                        }

                        if (aUseSpExecSQL)
                        {
                            FMessage += "\n" + CONST_AFTER_EXEC_KEY_STATEMENT + "\n";
                        }

                        aRecNo = RowCount;
                        if (aUseSpExecSQL)
                        {
                            result = RemoveExecutionTimesForSpExecuteSql(FMessage);
                        }
                        else
                        {
                            result = FMessage;
                        }

                    }
                    finally
                    {
                        lock (RunTimeSqlCommandList)
                        {
                            RunTimeSqlCommandList.Remove(cmd);
                        }
                    }
                }
            }

            catch (SqlException e)
            {
                // Only the message text is kept; the SqlException type, error number and stack are
                // not passed on.
                throw new Exception(e.Message);
            }
            
			finally
			{
				// Cleanup runs even after a failure: the handler is detached, the options are
				// switched off, and RowCount 0 lifts the row limit for later statements on this
				// connection.
				Connection.InfoMessage -= Connection_InfoMessage;
				StatisticsIO = false;
				StatisticsTime = false;
				RowCount = 0;

				if (FConn.ServerVersion.Major > CONST_SQLServer2000MajorVersion)
				{
					StatisticsXML = false;
				}
				else
				{
					StatisticsProfile = false;
				}
			}
            TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.GetRunTime, the Result: \r\n" + result);
            return result;
        }

		/// <summary>
		/// Find Actual Execution Plan in XML format for a table
		/// </summary>
		/// <param name="aTable"></param>
		/// <returns></returns>
		private string FindActualPlanXML(DataTable aTable)
		{
			string result = "";
			// Above major version 8 the plan is the first cell, but only when the first column
			// carries the showplan column name. Any other table leaves the result empty.
			if (FConn.ServerVersion.Major > CONST_SQLServer2000MajorVersion)
			{
				if (aTable.Columns[0].ColumnName == CONST_ActualPlanColumnName_2005OrLater)
				{
					result = aTable.Rows[0][0].ToString();
				}
			}
			else
			{
				// for SQL Server 2000
				//If the SQL is Createquery,will hit the Rows row,which will cause problems 
				if ((aTable.Columns[0].ColumnName == "Rows")&&(aTable.Columns[1].ColumnName == "Executes")&&(aTable.Columns[2].ColumnName == "StmtText"))
				{
					// On version 8 the STATISTICS PROFILE rows are written out whole as XML
					// without a schema.
					using (System.IO.StringWriter stringWriter = new System.IO.StringWriter())
					{
						aTable.WriteXml(stringWriter, XmlWriteMode.IgnoreSchema, false );
						result = stringWriter.ToString();
					}
				}

			}

			return result;
		}

        /// <summary>
        /// Get runtime for cursor SQL.
        /// </summary>
        /// <param name="aSQL">sql string</param>
        /// <param name="aRespTime"> response time</param>
        /// <param name="aElsTime"> elapsed time </param>
        /// <param name="aRecNo"> No of recode </param>
        /// <param name="aErrCode">error code</param>
        /// 
        public void GetCursorRunTime(string aSQL, out int aRespTime, out int aElsTime, out int aRecNo, out int aErrCode)
        {
            aRespTime = 0;
            aElsTime = 0;
            aRecNo = 0;
            aErrCode = 0;
         
            try
            {
                TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.GetCursorRunTime, the SQL: \r\n" + aSQL);
                using (SqlCommand cmd = new SqlCommand(aSQL, Connection))
                {
                    lock (RunTimeSqlCommandList)
                    {
                        RunTimeSqlCommandList.Add(cmd);
                    }
                    try
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 0;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // The SQL must return its figures as the first four int columns of its
                            // first row: response time, elapsed time, record count and error code.
                            // With no row, all four stay 0.
                            if (reader.Read())
                            {
                                aRespTime = reader.GetInt32(0);
                                aElsTime = reader.GetInt32(1);
                                aRecNo = reader.GetInt32(2);
                                aErrCode = reader.GetInt32(3);
                            }

                            reader.Close();
                        }
                    }
                    finally
                    {
                        lock (RunTimeSqlCommandList)
                        {
                            RunTimeSqlCommandList.Remove(cmd);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, not only SqlException, is rewrapped keeping only its message.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Kill current adhoc query.
        /// </summary>
        public void Kill()
        {
            try
            {
                lock (RunTimeSqlCommandList)
                {
                    if (RunTimeSqlCommandList.Count > 0)
                    {
                        // Only the earliest command still registered is cancelled; with nothing
                        // registered, Kill does nothing.
                        RunTimeSqlCommandList[0].Cancel();
                    }
                }
            }
            catch (SqlException e)
            {
                throw new Exception(e.Message);
            }
        }

		/// <summary>
		/// Get the data type declarations of the result columns of a SQL
		/// </summary>
		/// <param name="aSQL"></param>
		/// <returns></returns>
		public string GetDataType(string aSQL)
		{
			string result = "";
            TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.GetDataType, the SQL: \r\n" + aSQL);
			using (SqlCommand cmd = new SqlCommand(aSQL, Connection))
			{
				cmd.CommandType = CommandType.Text;
			
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					DataTable schemaTable= reader.GetSchemaTable();
					// The statement is executed to read its schema. One declaration is produced
					// per result column, each followed by a newline.
					foreach (DataRow row in schemaTable.Rows)
					{
						result += TypeSizeToStr((string)row[CONST_COL_DATA_TYPE_NAME], (int)row[CONST_COL_COLUMN_SIZE], (short)row[CONST_COL_NUM_PRECISION], (short)row[CONST_COL_NUM_SCALE]) + "\n";
					}

					reader.Close();
				}
			}
			return result;

		}

		/// <summary>
		/// Retrieve instance of the column, 
		/// which will be used to save infomation in schema table
		/// </summary>
		/// <param name="aSQL"></param>
		/// <returns></returns>
		public string GetColumnInfo(string aSQL)
		{				
			System.Text.StringBuilder strResult = new System.Text.StringBuilder();
            TBaseLogMessage.SendLog(LogCategory.Connection,"Execute in Query.GetColumnInfo, the SQL: \r\n" + aSQL);
			using (SqlCommand cmd = new SqlCommand(aSQL, Connection))
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandTimeout = 0;			
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					DataTable schemaTable = reader.GetSchemaTable();
					// Writes one comma-separated line per column: name, type, size, precision,
					// scale, AllowDBNull, IsIdentity, IsAutoIncrement. A missing precision or
					// scale is stored as DBNull, which Convert.ToString turns into an empty field.
					foreach (DataRow row in schemaTable.Rows)
					{
						strResult.Append((string)row[CONST_COL_NAME]);
						strResult.Append(",");
						strResult.Append((string)row[CONST_COL_DATA_TYPE_NAME]);
						strResult.Append(",");
						strResult.Append(Convert.ToString((int)row[CONST_COL_COLUMN_SIZE]));
						strResult.Append(",");
						strResult.Append(row[CONST_COL_NUM_PRECISION] == null ? "" :
							Convert.ToString(row[CONST_COL_NUM_PRECISION]));
						strResult.Append(",");
						strResult.Append(row[CONST_COL_NUM_SCALE] == null  ? "" :
							Convert.ToString(row[CONST_COL_NUM_SCALE]));
						strResult.Append(",");						
						strResult.Append(Convert.ToString((bool)row[CONST_COL_ALLOWDBNULL]));
						strResult.Append(",");
						strResult.Append(Convert.ToString((bool)row[CONST_COL_IS_IDENTITY]));
						strResult.Append(",");
						strResult.Append(Convert.ToString((bool)row[CONST_COL_IS_AUTOINCREMENT]));
						strResult.Append("\n");
					}
					reader.Close();
				}
			}

			return strResult.ToString();
		}

		/// <summary>
		/// Apply to both 2000 and 2005
		/// </summary>
		/// <param name="aSQLText"></param>
		/// <param name="aForceAnsiNullsOn"></param>
		/// <returns></returns>
		public string GetXMLPlan(string aSQLText, bool aForceAnsiNullsOn)
		{
			string result = "";

			try
			{
				// ANSI_NULLS is switched on before SHOWPLAN_XML and switched back off only after
				// it, and only when the session started with it off.
				if (aForceAnsiNullsOn)
				{
					using (SqlCommand cmd = new SqlCommand(CONST_SET_ANSI_NULLS_ON, Connection))
					{
						cmd.ExecuteNonQuery();
					}
				}
                try
                {
                    // While SHOWPLAN_XML is on the statement is compiled but not executed. The
                    // plan comes back as XML in the first column of the first row.
                    using (SqlCommand cmd = new SqlCommand(CONST_SHOWPLAN_XML_ON, Connection))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    using (SqlCommand cmd = new SqlCommand(aSQLText, Connection))
                    {
                        cmd.CommandTimeout = 0;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                result = reader.GetString(0);
                            }
                        }
                    }
                }
                finally
                {
                    // Reopen connection if it's closed, cased by "command timeout" exception
                    if (Connection.State == ConnectionState.Closed)
                        Connection.Open();

                    // This runs even when the statement failed, so the session does not stay in
                    // showplan mode.
                    using (SqlCommand cmd = new SqlCommand(CONST_SHOWPLAN_XML_OFF, Connection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                } 
			}
			finally
			{
				if ( (aForceAnsiNullsOn) && (!FConn.SessionInitialOptions[ConnectionOptions.AnsiNulls]))
				{
					using (SqlCommand cmd = new SqlCommand(CONST_SET_ANSI_NULLS_OFF, Connection))
					{
						cmd.ExecuteNonQuery();
					}
				}
			}
			return result;

		}
		public IDataReader DataReader
		{
			get { return FDataReader; }
		}
	
    }
}
