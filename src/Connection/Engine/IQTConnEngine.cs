/*
 * Declares the COM-visible contract through which outside callers drive SQL Server work.
 * ConnectToMSServer hands back an integer in aHandle, and every other member except
 * GetAssemblyList takes that handle to pick the connection it acts on. Most members return a
 * string and report success through an out bool, so callers must check aSucceed rather than rely
 * on the returned string alone.
 */
using System;
using System.Runtime.InteropServices;

namespace Quest.Tuning.SQLSvr.Connection.Engine
{
	/// <summary>
	/// Internal, so COM clients cannot see it; the interface instead exposes these settings through
	/// bool arguments such as those of SetAnsiNulls and SetQuotedIdentifier.
	/// </summary>
	internal enum ConnectionOptions
	{
		AnsiNulls,
		AnsiWarning,
		AnsiDefaults,
		QuotedIdentifier
	};


	/// <summary>
	/// The fixed GUID and dual type let clients bind either late through IDispatch or early through
	/// the vtable. Early binding depends on member order and signatures, so reordering, inserting
	/// or changing members here breaks compiled clients unless the GUID changes too.
	/// </summary>
	[Guid("CA0F1AD1-09DE-479A-AB5B-7585376C9D25"),
	 ComVisible(true),
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IQTConnEngine
	{

		// | *+ Public Methods: Database Connection														
		string ConnectToMSServer(string aUID,
								 string aPwd,
								 string aDSN,
								 string aConnectToDatabase,
								 bool aTestConn,
								 out Int32 aHandle,
								 out bool aSucceed);

		string DisconnectToMSServer(Int32 aHandle, out bool aSucceed);

		string SetQuotedIdentifier(Int32 aHandle, bool aSetOn, out bool aSucceed);

		string UseDatabase(Int32 aHandle,
						   string aDatabase,
						   out bool aSucceed);

		string SetUser(Int32 aHandle,
					   string aUser,
					   out bool aSucceed);

		string SetAnsiNulls(Int32 aHandle,
							bool aSetOn,
							out bool aSucceed);

		string GetDataType(Int32 aHandle,
						   string aSQL,
						   out bool aSucceed);

		string GetColumnInfo(Int32 aHandle,
							 string aSQL,
							 out bool aSucceed);

		/// <summary>
		/// aRowCountPos is an input here, while aRecNo is an output that GetRunResult later takes
		/// back as an input.
		/// </summary>
		string GetRunTime(Int32 aHandle,
						  string aSQL,
						  string aLang,
						  Int32 aRowCountPos,
						  out bool aSucceed,
						  out Int32 aRecNo,
						  string aScriptToBuildTempTables,
						  bool aUseSpExecSQL,
						  out string aActualPlan);

		string GetRunResult(Int32 aHandle,
							string aSQL,
							Int32 aRowCountPos,
							out bool aSucceed,
							Int32 aRecNo);

		string CursorRunTime(Int32 aHandle,
							 string aSQL,
							 out bool aSucceed,
							 out Int32 aRespTime,
							 out Int32 aElsTime,
							 out Int32 aRecNo,
							 out Int32 aErrCode);

		string Kill(Int32 aHandle, out bool aSucceed);

		string QExecSql(int aHandle,
			            string aSQL,
	   			        out bool aSucceed);

		string QExecSqlWithMessage(Int32 aHandle,
								   string aSQL,
								   out string aResultMsg,
								   out bool aSucceed);

		string QOpen(Int32 aHandle,
					 string aSQL,
					 string aLang,
					 bool aGetPlan,
					 out bool aSucceed);

		string QNext(Int32 aHandle, out bool aSucceed);

		string QNextDataSet(Int32 aHandle, out bool aSucceed);

		string QClose(Int32 aHandle, out bool aSucceed);

		bool QEOD(Int32 aHandle);

		bool QEOF(Int32 aHandle);

		Int32 QRecNo(Int32 aHandle);

		string QGetColAsStr(Int32 aHandle,
							Int32 aColumn,
							out bool aSucceed);

		string QGetString(Int32 aHandle,
						  Int32 aColumn,
						  out bool aSucceed);

		string QGetInteger(Int32 aHandle,
						   Int32 aColumn,
						   out bool aSucceed,
						   out Int32 aValue);

		string QGetFloat(Int32 aHandle,
						 Int32 aColumn,
						 out bool aSucceed,
						 out double aValue);

		/// <summary>
		/// The date and time comes out as a double, not a DateTime.
		/// </summary>
		string QGetDateTime(Int32 aHandle,
							Int32 aColumn,
							out bool aSucceed,
							out double aValue);

		string QGetBoolean(Int32 aHandle,
						   Int32 aColumn,
						   out bool aSucceed,
						   out bool aValue);

		bool QIsNull(Int32 aHandle, Int32 aColumn);

		string QGetColumnName(Int32 aHandle,
							  Int32 aColumn);

		Int32 QColumnCount(Int32 aHandle);

		/// <summary>
		/// Unlike the other getters, this one reports success through aGetText.
		/// </summary>
		string QGetText(Int32 aHandle,
						Int32 aColumn,
						out bool aGetText);

		Int32 QRequestQuery(Int32 aHandle);

		void QEndQuery(Int32 aHandle);

		Int32 QGetColumnSize(Int32 aHandle,
							 Int32 aColumn);

		Int32 QGetColumnScale(Int32 aHandle,
							  Int32 aColumn);

		string QGetColumnType(Int32 aHandle,
							  Int32 aColumn);

		Int32 QGetRowsCount(Int32 aHandle);

		/// <summary>
		/// Success comes back as the bool result and the plan through aXMLPlan, the reverse of the
		/// string-returning members.
		/// </summary>
		bool QGetXmlPlan(Int32 aHandle,
						 string aSQLText,
						 bool aForceAnsiNullsOn, 
						 out string aXMLPlan);

        /// <summary>
        /// Takes no handle, so it runs apart from any connection.
        /// </summary>
        string[] GetAssemblyList(string strAssembly);
	} // IQTConnEngine
} // namespace Quest.Tuning.SQLSvr.Connection.Engine
