/*
 * Wraps the SQLite database named by the SPMS connection string in small helpers that the other
 * classes call. Execute, Scalar and the first Query each open and dispose their own connection,
 * while the overloads that take a connection let a caller run several statements on one connection
 * and its transaction. Parameters travel as flat name, value pairs, and Get, Fill and Save map
 * columns to fields by name, using reflection and Convert.ChangeType with the invariant culture.
 * It also reads the API settings from the app config and writes log rows.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Reflection;
using Mono.Data.Sqlite;

namespace SPMS2CRS {
    /// <summary>
    /// The property-management database: its connection (the SPMS connection string), the log
    /// and the alert settings. Every call opens its own connection.
    /// </summary>
    public static class SdlDB {
        public enum LogType { APIReceive, BookingComAPI, Error }
        /// <summary>
        /// The int value is what the ChannelID columns store; callers cast it, so changing it
        /// changes which rows match.
        /// </summary>
        public enum ChannelID { BookingCom = 1 }

        /// <summary>The system user, who does what no person does.</summary>
        public const int LordaliaUserID = 1;

        /// <summary>
        /// Each read goes to the config file's appSettings; a key that is not there gives null.
        /// </summary>
        public static string APIEmail { get { return ConfigurationManager.AppSettings["APIEmail"]; } }
        public static string APIHost { get { return ConfigurationManager.AppSettings["APIHost"]; } }
        public static string APIUser { get { return ConfigurationManager.AppSettings["APIUser"]; } }
        public static string APIPass { get { return ConfigurationManager.AppSettings["APIPass"]; } }

        public static bool ListIsNullOrEmpty<T>(List<T> pList) {
            return pList == null || pList.Count == 0;
        }

        /// <summary>Writes one row to the log; a failure to log is swallowed.</summary>
        public static void WriteLog(string pMessage, int pVenueID, LogType pType) {
            try {
                // The try wraps the whole insert, so a logging failure does not reach the caller;
                // the date is local time.
                Execute("INSERT INTO SdLog (LogDate, VenueID, LogType, Message) VALUES (@date, @venue, @type, @message)",
                    "@date", DateTime.Now, "@venue", pVenueID, "@type", pType.ToString(), "@message", pMessage);
            } catch (Exception) { }
        }

        public static void WriteLog(Exception pEx, int pVenueID, LogType pType) {
            // An exception that was never thrown has no stack trace, so only its message is
            // logged; a thrown one logs its full ToString, with type, message and trace.
            WriteLog(pEx.StackTrace == null ? pEx.Message : pEx.ToString(), pVenueID, pType);
        }

        public static void APIWriteLog(int pVenueID, Exception pEx, LogType pType) {
            WriteLog(pEx, pVenueID, pType);
        }

        internal static SqliteConnection Open() {
            // The caller owns the opened connection and must dispose it.
            SqliteConnection con = new SqliteConnection(ConfigurationManager.ConnectionStrings["SPMS"].ConnectionString);
            con.Open();
            return con;
        }

        /// <summary>A command on the connection, with its parameters given as name, value pairs.</summary>
        internal static SqliteCommand Command(SqliteConnection pCon, string pSql, params object[] pParams) {
            SqliteCommand cmd = pCon.CreateCommand();
            cmd.CommandText = pSql;
            // Items are read as a name at an even index and its value after it; the i + 1 bound
            // skips a trailing unpaired item, and null is sent as DBNull so the column gets NULL.
            // Example: ("@a", 1, "@b", null) adds @a = 1 and @b = NULL.
            for (int i = 0; i + 1 < pParams.Length; i += 2)
                cmd.Parameters.AddWithValue((string)pParams[i], pParams[i + 1] ?? DBNull.Value);
            return cmd;
        }

        internal static int Execute(string pSql, params object[] pParams) {
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = Command(con, pSql, pParams))
                return cmd.ExecuteNonQuery();
        }

        internal static object Scalar(string pSql, params object[] pParams) {
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = Command(con, pSql, pParams))
                return cmd.ExecuteScalar();
        }

        internal static List<T> Query<T>(string pSql, Func<IDataRecord, T> pRead, params object[] pParams) {
            // The connection stays open until every row is read and mapped, because Query returns
            // a filled list rather than a lazy sequence.
            using (SqliteConnection con = Open())
                return Query(con, pSql, pRead, pParams);
        }

        internal static List<T> Query<T>(SqliteConnection pCon, string pSql, Func<IDataRecord, T> pRead, params object[] pParams) {
            List<T> ret = new List<T>();
            using (SqliteCommand cmd = Command(pCon, pSql, pParams))
            using (IDataReader reader = cmd.ExecuteReader()) {
                // pRead gets the live reader, so it must copy values out before the next Read
                // moves it on.
                while (reader.Read())
                    ret.Add(pRead(reader));
            }
            return ret;
        }

        /// <summary>The column's value as T, or T's default for NULL.</summary>
        internal static T Get<T>(IDataRecord pRecord, string pColumn) {
            object value = pRecord[pColumn];
            // Example: a NULL Amount read as decimal gives 0 and a NULL Name read as string gives
            // null; a stored integer is narrowed by ChangeType, which throws if it does not fit in
            // T.
            if (value == null || value is DBNull)
                return default(T);
            return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Sets each of the object's fields named in pColumns from the record's column of that name.</summary>
        internal static void Fill(object pTarget, IDataRecord pRecord, string[] pColumns) {
            foreach (string column in pColumns) {
                // GetField finds only public fields, and the column name must match the field name
                // exactly, case included.
                FieldInfo field = pTarget.GetType().GetField(column);
                object value = pRecord[column];
                // A NULL column leaves the field's current value, such as an initializer's empty
                // string or -1, rather than resetting it.
                if (!(value is DBNull))
                    field.SetValue(pTarget, Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>INSERT (pKey &lt;= 0) or UPDATE of the fields named in pColumns; returns the row's key.</summary>
        internal static int Save(SqliteConnection pCon, string pTable, string pKeyColumn, int pKey, object pSource, string[] pColumns) {
            // @key is passed for an insert too, where the SQL does not use it.
            List<object> param = new List<object> { "@key", pKey };
            foreach (string column in pColumns)
                param.AddRange(new object[] { "@" + column, pSource.GetType().GetField(column).GetValue(pSource) });

            // Example: pColumns { "A", "B" } builds "UPDATE T SET A = @A, B = @B WHERE K = @key",
            // or "INSERT INTO T (A, B) VALUES (@A, @B); SELECT last_insert_rowid()".
            string sql = pKey > 0
                ? "UPDATE " + pTable + " SET " + string.Join(", ", Array.ConvertAll(pColumns, c => c + " = @" + c)) + " WHERE " + pKeyColumn + " = @key"
                : "INSERT INTO " + pTable + " (" + string.Join(", ", pColumns) + ") VALUES (@" + string.Join(", @", pColumns) + "); SELECT last_insert_rowid()";
            using (SqliteCommand cmd = Command(pCon, sql, param.ToArray())) {
                if (pKey > 0) {
                    cmd.ExecuteNonQuery();
                    return pKey;
                }
                // The new key comes from the SELECT last_insert_rowid() in the same command on the
                // same connection, so it is this insert's row.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }
}
