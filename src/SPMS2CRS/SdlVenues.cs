using System.Collections.Generic;

namespace SPMS2CRS {
    public static class SdlVenues {
        public class APIVenue {
            public int VenueID;
            public string Name;
            public string AdminEmail;
            public string BookingComUserName;
            public string BookingComPassword;
            public bool SaveCancelAsNoShow;
        }

        private static readonly string[] mColumns = { "VenueID", "Name", "AdminEmail", "BookingComUserName", "BookingComPassword", "SaveCancelAsNoShow" };

        /// <summary>
        /// The venues that the caller's WHERE clause selects. The clause runs as given, but for SQL
        /// Server's (NOLOCK) table hint, which SQLite does not know.
        /// </summary>
        public static List<APIVenue> loadAPIVenues(string pWhere) {
            return SdlDB.Query("SELECT " + string.Join(", ", mColumns) + " FROM SdVenues " + pWhere.Replace("(NOLOCK)", string.Empty), r => {
                APIVenue venue = new APIVenue();
                SdlDB.Fill(venue, r, mColumns);
                return venue;
            });
        }
    }
}
