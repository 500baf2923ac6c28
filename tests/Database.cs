using System;
using System.Configuration;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WEB2APIBookingComReceive.Tests {
    /// <summary>A fresh database from the shipped schema for each test, and plain SQL on it.</summary>
    public abstract class Database : IDisposable {
        /// <summary>Where the tests' channel stand-in listens; the service's BookingComURL setting points there.</summary>
        protected const string StubURL = "http://127.0.0.1:18925";

        static Database() {
            Properties.Settings.Default["BookingComURL"] = StubURL;
        }

        protected Database() {
            SqliteConnection.ClearAllPools();
            File.Delete("tests.db");
            Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SPMS2CRS", "schema.sql")));
        }

        public virtual void Dispose() { }

        protected static void Exec(string pSql, params object[] pParams) {
            using (SqliteConnection con = new SqliteConnection(ConfigurationManager.ConnectionStrings["SPMS"].ConnectionString)) {
                con.Open();
                using (SqliteCommand cmd = con.CreateCommand()) {
                    cmd.CommandText = pSql;
                    for (int i = 0; i + 1 < pParams.Length; i += 2)
                        cmd.Parameters.AddWithValue((string)pParams[i], pParams[i + 1]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        protected static object Scalar(string pSql) {
            using (SqliteConnection con = new SqliteConnection(ConfigurationManager.ConnectionStrings["SPMS"].ConnectionString)) {
                con.Open();
                using (SqliteCommand cmd = con.CreateCommand()) {
                    cmd.CommandText = pSql;
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
