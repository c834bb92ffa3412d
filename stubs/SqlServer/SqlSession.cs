// Stand-in for Microsoft SQL Server: it does only what the connection engine sends it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>
    /// One session's state and its statements: those SQL Server answers from the session itself
    /// are answered here, everything else goes to SQLite.
    /// </summary>
    internal class SqlSession
    {
        private const RegexOptions CONST_REGEX = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string CONST_QUOTED = @"N?'((?:[^']|'')*)'";
        private const string CONST_VERSION = "Microsoft SQL Server 2022 (RTM) - 16.0.1000.6 (X64) stand-in";
        private const string CONST_STAT_TIME = "statistics time";
        private const string CONST_STAT_IO = "statistics io";
        private const string CONST_STAT_XML = "statistics xml";
        private const string CONST_SHOWPLAN_XML = "showplan_xml";
        private const string CONST_SHOWPLAN_ALL = "showplan_all";
        private static readonly string[] CONST_SESSION_OPTIONS = { "quoted_identifier", "ansi_nulls", "ansi_warnings", "ansi_defaults" };

        private readonly StandInServer FServer;
        private readonly string FLogin;
        private readonly int FSpid;
        private readonly Dictionary<string, bool> FOptions = new Dictionary<string, bool>
        {
            { "quoted_identifier", true }, { "ansi_nulls", true }, { "ansi_warnings", true }, { "ansi_defaults", false }
        };
        private readonly Stack<string> FUsers = new Stack<string>();
        private string FDatabase;
        private int FRowCountLimit;
        private long FLastRowCount;

        public SqlSession(StandInServer aServer, string aLogin, int aSpid, string aDatabase)
        {
            FServer = aServer;
            FLogin = aLogin;
            FSpid = aSpid;
            FDatabase = aDatabase;
            lock (FServer.SqlLock)
            {
                FServer.Database(aDatabase);
            }
        }

        public string Database
        {
            get { return FDatabase; }
        }

        private bool Option(string aName)
        {
            bool on;
            return FOptions.TryGetValue(aName, out on) && on;
        }

        /// <summary>
        /// Runs the batch's statements one at a time; the first error stops it.
        /// </summary>
        public byte[] RunBatch(string aSql, CancellationToken aCancel)
        {
            TokenWriter writer = new TokenWriter();
            foreach (string statement in Split(aSql))
            {
                try
                {
                    RunStatement(writer, statement, new Dictionary<string, object>(), aCancel);
                }
                catch (Exception e)
                {
                    // Every failure becomes error 50000 at severity 16 and ends the batch in this
                    // stub, unlike SQL Server, which gives each error its own number and, for many
                    // errors, ends only the failing statement and runs the rest.
                    writer.Message(true, 50000, 16, e.Message);
                    writer.Done(TokenWriter.CONST_DONE_ERROR, 0, 0);
                    break;
                }
                if (aCancel.IsCancellationRequested)
                {
                    break;
                }
            }
            return writer.ToArray();
        }

        /// <summary>
        /// Splits a batch on ';' outside quotes.
        /// </summary>
        private static List<string> Split(string aSql)
        {
            // Statements are split only at ';' in this stub, unlike SQL Server, which finds
            // statement boundaries itself and needs no ';' between statements.
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            foreach (string piece in Pieces(aSql))
            {
                string[] parts = IsQuoted(piece) ? new string[] { piece } : piece.Split(';');
                current.Append(parts[0]);
                for (int i = 1; i < parts.Length; i++)
                {
                    statements.Add(current.ToString());
                    current = new StringBuilder(parts[i]);
                }
            }
            statements.Add(current.ToString());
            return statements.FindAll(s => s.Trim() != "").ConvertAll(s => s.Trim());
        }

        /// <summary>
        /// The text cut into quoted and unquoted pieces.
        /// </summary>
        private static List<string> Pieces(string aSql)
        {
            List<string> pieces = new List<string>();
            int start = 0;
            while (start < aSql.Length)
            {
                char quote = aSql[start];
                int end = start + 1;
                if (quote == '\'' || quote == '"')
                {
                    while (end < aSql.Length && !(aSql[end] == quote && (end + 1 == aSql.Length || aSql[end + 1] != quote)))
                    {
                        end += aSql[end] == quote ? 2 : 1;
                    }
                    end = Math.Min(end + 1, aSql.Length);
                }
                else
                {
                    end = aSql.IndexOfAny(new char[] { '\'', '"' }, start);
                    end = end < 0 ? aSql.Length : end;
                }
                pieces.Add(aSql.Substring(start, end - start));
                start = end;
            }
            return pieces;
        }

        private static bool IsQuoted(string aPiece)
        {
            return aPiece.StartsWith("'") || aPiece.StartsWith("\"");
        }

        /// <summary>
        /// What SQLite sees: N'…' as '…', @@VERSION, @@SPID, @@ROWCOUNT as their values,
        /// and a #table as the table of this session.
        /// </summary>
        private string Prepare(string aStatement)
        {
            StringBuilder result = new StringBuilder();
            List<string> pieces = Pieces(aStatement);
            for (int i = 0; i < pieces.Count; i++)
            {
                string piece = pieces[i];
                if (IsQuoted(piece))
                {
                    result.Append(piece);
                    continue;
                }
                if (i + 1 < pieces.Count && pieces[i + 1].StartsWith("'"))
                {
                    piece = Regex.Replace(piece, @"(?<![\w@#$])N$", "", CONST_REGEX);
                }
                piece = Regex.Replace(piece, @"(?<![\w@#$])#(\w+)", "\"#${1}_" + FSpid + "\"");
                result.Append(Regex.Replace(piece, @"@@(VERSION|SPID|ROWCOUNT)\b", m =>
                {
                    string name = m.Groups[1].Value.ToUpperInvariant();
                    return name == "VERSION" ? "'" + CONST_VERSION + "'" : name == "SPID" ? FSpid.ToString() : FLastRowCount.ToString();
                }, CONST_REGEX));
            }
            return result.ToString();
        }

        /// <summary>
        /// Runs one statement: statistics time around it, then its DONE, then its actual plan.
        /// </summary>
        private void RunStatement(TokenWriter aWriter, string aStatement, Dictionary<string, object> aParams, CancellationToken aCancel)
        {
            if (Option(CONST_STAT_TIME))
            {
                // Parse and compile time is always reported as 0 ms here, unlike SQL Server, which
                // measures it.
                aWriter.Message(false, 0, 0, "SQL Server parse and compile time: \n   CPU time = 0 ms, elapsed time = 0 ms.");
            }
            Stopwatch elapsed = Stopwatch.StartNew();
            TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
            ushort command = 0;
            long rows = 0;
            List<string[]> plan = null;
            Match m;
            if (!Regex.IsMatch(aStatement, @"^set\s", CONST_REGEX) && (Option(CONST_SHOWPLAN_XML) || Option(CONST_SHOWPLAN_ALL)))
            {
                List<string[]> estimated = Explain(Prepare(aStatement), aParams);
                aWriter.ResultSet(Option(CONST_SHOWPLAN_XML) ? Showplan.Xml(aStatement, estimated, -1) : Showplan.All(aStatement, estimated));
            }
            else if ((m = Regex.Match(aStatement, @"^set\s+rowcount\s+(\d+)$", CONST_REGEX)).Success)
            {
                // SET ROWCOUNT caps only result sets in this stub (see RunSqlite), unlike SQL
                // Server, which also stops INSERT, UPDATE and DELETE after that many rows.
                FRowCountLimit = int.Parse(m.Groups[1].Value);
            }
            else if (Regex.IsMatch(aStatement, @"^set\s+language\s", CONST_REGEX))
            {
            }
            else if ((m = Regex.Match(aStatement, @"^set\s+(\w+(?:\s+\w+)?)\s+(on|off)$", CONST_REGEX)).Success)
            {
                FOptions[Regex.Replace(m.Groups[1].Value.ToLowerInvariant(), @"\s+", " ")] = m.Groups[2].Value.ToLowerInvariant() == "on";
            }
            else if (Regex.IsMatch(aStatement, @"^select\s+quoted_identifier\s*,\s*ansi_nulls\s*,\s*ansi_warnings\s*,\s*ansi_defaults\s+from\s+sys\.dm_exec_sessions\b", CONST_REGEX))
            {
                ResultSet set = new ResultSet();
                set.Rows.Add(new object[CONST_SESSION_OPTIONS.Length]);
                for (int i = 0; i < CONST_SESSION_OPTIONS.Length; i++)
                {
                    set.Columns.Add(new Column(CONST_SESSION_OPTIONS[i], "bit", 1));
                    set.Rows[0][i] = FOptions[CONST_SESSION_OPTIONS[i]];
                }
                aWriter.ResultSet(set);
                command = TokenWriter.CONST_CMD_SELECT;
                rows = 1;
            }
            else if ((m = Regex.Match(aStatement, @"^use\s+(?:\[((?:[^\]]|\]\])+)\]|(\S+))$", CONST_REGEX)).Success)
            {
                string old = FDatabase;
                FDatabase = m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Value;
                lock (FServer.SqlLock)
                {
                    FServer.Database(FDatabase);
                }
                // Only the ENVCHANGE is sent here, unlike SQL Server, which also sends an
                // informational message that the database context changed.
                aWriter.EnvChange(TokenWriter.CONST_ENV_DATABASE, FDatabase, old);
            }
            else if ((m = Regex.Match(aStatement, @"^execute\s+as\s+user\s*=\s*" + CONST_QUOTED + "$", CONST_REGEX)).Success)
            {
                FUsers.Push(m.Groups[1].Value.Replace("''", "'"));
            }
            else if (Regex.IsMatch(aStatement, @"^revert$", CONST_REGEX))
            {
                if (FUsers.Count > 0)
                {
                    FUsers.Pop();
                }
            }
            else if ((m = Regex.Match(aStatement, @"^print\s+" + CONST_QUOTED + "$", CONST_REGEX)).Success)
            {
                aWriter.Message(false, 0, 0, m.Groups[1].Value.Replace("''", "'"));
            }
            else if ((m = Regex.Match(aStatement, @"^waitfor\s+delay\s+'(\d+:\d+:\d+(?:\.\d+)?)'$", CONST_REGEX)).Success)
            {
                aCancel.WaitHandle.WaitOne(TimeSpan.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            else if ((m = Regex.Match(aStatement, @"^exec(?:ute)?\s+sp_executesql\s+" + CONST_QUOTED + @"(?:\s*,\s*" + CONST_QUOTED + @")?(.*)$", CONST_REGEX)).Success)
            {
                // The parameter definitions in the second quoted string are ignored here, unlike
                // SQL Server, which checks and converts each value by its declared type.
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                foreach (Match p in Regex.Matches(m.Groups[3].Value, @",\s*(@\w+)\s*=\s*(?:" + CONST_QUOTED + @"|([^,\s]+))", CONST_REGEX))
                {
                    parameters[p.Groups[1].Value] = p.Groups[2].Success ? p.Groups[2].Value.Replace("''", "'") : Value(p.Groups[3].Value);
                }
                RunStatement(aWriter, m.Groups[1].Value.Replace("''", "'"), parameters, aCancel);
                rows = FLastRowCount;
            }
            else
            {
                rows = RunSqlite(aWriter, aStatement, aParams, out command, out plan);
            }
            FLastRowCount = rows;
            if (Option(CONST_STAT_TIME))
            {
                aWriter.Message(false, 0, 0, string.Format("SQL Server Execution Times:\n   CPU time = {0} ms,  elapsed time = {1} ms.",
                    (long)Math.Min((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds, elapsed.ElapsedMilliseconds), elapsed.ElapsedMilliseconds));
            }
            aWriter.Done(command == 0 ? (ushort)0 : TokenWriter.CONST_DONE_COUNT, command, rows);
            if (plan != null && Option(CONST_STAT_XML))
            {
                aWriter.ResultSet(Showplan.Xml(aStatement, plan, rows));
                aWriter.Done(TokenWriter.CONST_DONE_COUNT, TokenWriter.CONST_CMD_SELECT, 1);
            }
        }

        /// <summary>
        /// A parameter value of sp_executesql: NULL, an integer or a real.
        /// </summary>
        private static object Value(string aText)
        {
            long integer;
            if (aText.ToLowerInvariant() == "null")
            {
                return DBNull.Value;
            }
            return long.TryParse(aText, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer) ? integer : double.Parse(aText, CultureInfo.InvariantCulture);
        }

        private SqliteCommand Command(string aSql, Dictionary<string, object> aParams)
        {
            FServer.CurrentUser = FUsers.Count > 0 ? FUsers.Peek() : FLogin;
            SqliteCommand command = FServer.Database(FDatabase).CreateCommand();
            command.CommandText = aSql;
            foreach (KeyValuePair<string, object> p in aParams)
            {
                command.Parameters.AddWithValue(p.Key, p.Value);
            }
            return command;
        }

        /// <summary>
        /// SQLite's EXPLAIN QUERY PLAN of a prepared statement: id, parent and detail of each row.
        /// </summary>
        private List<string[]> Explain(string aSql, Dictionary<string, object> aParams)
        {
            List<string[]> plan = new List<string[]>();
            lock (FServer.SqlLock)
            {
                using (SqliteCommand command = Command("EXPLAIN QUERY PLAN " + aSql, aParams))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        plan.Add(new string[] { reader.GetInt64(0).ToString(), reader.GetInt64(1).ToString(), reader.GetString(3) });
                    }
                }
            }
            return plan;
        }

        /// <summary>
        /// Runs a statement in SQLite: its result set capped by SET ROWCOUNT, its statistics io messages,
        /// and for a select or DML statement its plan rows; returns the rows it returned or changed.
        /// </summary>
        private long RunSqlite(TokenWriter aWriter, string aStatement, Dictionary<string, object> aParams, out ushort aCommand, out List<string[]> aPlan)
        {
            string sql = Prepare(aStatement);
            string verb = Regex.Match(sql, @"^\w*").Value.ToLowerInvariant();
            bool select = verb == "select" || verb == "with";
            bool dml = verb == "insert" || verb == "update" || verb == "delete";
            aCommand = select ? TokenWriter.CONST_CMD_SELECT : dml ? TokenWriter.CONST_CMD_DML : (ushort)0;
            aPlan = (select || dml) && (Option(CONST_STAT_IO) || Option(CONST_STAT_XML)) ? Explain(sql, aParams) : null;
            long rows = 0;
            lock (FServer.SqlLock)
            {
                using (SqliteCommand command = Command(sql, aParams))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        ResultSet set = new ResultSet();
                        while ((FRowCountLimit == 0 || set.Rows.Count < FRowCountLimit) && reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            set.Rows.Add(row);
                        }
                        string[] declared = DeclaredTypes(sql, reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            Column column = Column.Declared(reader.GetName(i), declared[i]) ?? Column.FromValues(reader.GetName(i), set.Rows, i);
                            set.Columns.Add(column);
                            foreach (object[] row in set.Rows)
                            {
                                row[i] = column.Convert(row[i]);
                                column.Widen(row[i]);
                            }
                        }
                        aWriter.ResultSet(set);
                        rows = set.Rows.Count;
                        aCommand = TokenWriter.CONST_CMD_SELECT;
                    }
                    else if (dml)
                    {
                        rows = reader.RecordsAffected;
                    }
                }
            }
            if (aPlan != null && Option(CONST_STAT_IO))
            {
                List<string> tables = new List<string>();
                foreach (string[] step in aPlan)
                {
                    Match m = Regex.Match(step[2], @"^(?:SCAN|SEARCH)\s+([\w#]+)");
                    if (m.Success && !step[2].StartsWith("SCAN CONSTANT ROW"))
                    {
                        tables.Add(m.Groups[1].Value);
                    }
                }
                foreach (string table in tables.Distinct())
                {
                    // Only the scan count is reported in this stub, unlike SQL Server, whose
                    // STATISTICS IO message also gives logical, physical and read-ahead reads.
                    aWriter.Message(false, 0, 0, string.Format("Table '{0}'. Scan count {1}.", table, tables.FindAll(t => t == table).Count));
                }
            }
            return rows;
        }

        /// <summary>
        /// The declared types of a statement's columns, null for an expression.
        /// </summary>
        private string[] DeclaredTypes(string aSql, int aCount)
        {
            string[] types = new string[aCount];
            sqlite3_stmt statement;
            raw.sqlite3_prepare_v2(FServer.Database(FDatabase).Handle, aSql, out statement);
            using (statement)
            {
                for (int i = 0; i < aCount; i++)
                {
                    types[i] = raw.sqlite3_column_decltype(statement, i).utf8_to_string();
                }
            }
            return types;
        }
    }
}
