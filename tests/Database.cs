using System;
using System.IO;
using SPMS2CRS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WEB2APIBookingComReceive.Tests {
    /// <summary>A fresh database from the shipped schema for each test.</summary>
    public abstract class Database : IDisposable {
        /// <summary>Where the tests' channel stand-in listens; the service's BookingComURL setting points there.</summary>
        protected const string StubURL = "http://127.0.0.1:18925";

        static Database() {
            Properties.Settings.Default["BookingComURL"] = StubURL;
        }

        protected Database() {
            File.Delete("tests.db");
            SdlDB.Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SPMS2CRS", "schema.sql")));
        }

        public virtual void Dispose() { }

        /// <summary>The demo data or an example booking of stubs/, as the build copies them.</summary>
        protected static string Example(string pName) {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", pName));
        }
    }
}
