/*
 * Gives the channel interfaces shared database steps: a date check before cancelling, a lookup of
 * the venue's interface user, and inserts of activity-log and note rows built from JSON objects.
 * The JObject values are cast to string or nullable types, so a property that is missing is stored
 * as NULL.
 */
using System;
using Newtonsoft.Json.Linq;
using SPMS2CRS;

namespace WEB2API {
    /// <summary>What the channel interfaces share: cancellation rules, the interface user, activity log and notes.</summary>
    public static class Functions {
        /// <summary>A booking can be cancelled until its stay has begun; after that, false with a log line.</summary>
        public static bool CanCancelBooking(SdlReservation pRes, SdlDB.LogType pType) {
            // Only dates are compared: arrival tomorrow passes, while arrival today or earlier
            // fails because the stay has begun.
            if (pRes.DateArrival.Date > DateTime.Today)
                return true;
            SdlDB.WriteLog("Booking " + pRes.WebResNumber + " can not be cancelled: its stay began on " + pRes.DateArrival.ToShortDateString(), pRes.VenueID, pType);
            return false;
        }

        /// <summary>The venue's interface user; false, with a log line, when it has none.</summary>
        public static bool GetInterfaceUserID(int pVenueID, SdlDB.LogType pType, ref int pUserID) {
            // When several users are flagged, the lowest UserID is taken; ExecuteScalar gives null
            // when no row matches.
            object value = SdlDB.Scalar("SELECT UserID FROM SdUsers WHERE VenueID = @venue AND IsInterfaceUser = 1 ORDER BY UserID LIMIT 1", "@venue", pVenueID);
            if (value == null) {
                SdlDB.WriteLog("No interface user for venue " + pVenueID, pVenueID, pType);
                return false;
            }
            // pUserID keeps its passed value when false is returned.
            pUserID = Convert.ToInt32(value);
            return true;
        }

        public static void AddActivityLog(JObject pLog, int pVenueID, SdlDB.LogType pType) {
            // A value that cannot be cast, such as non-numeric text for ActiveUserID, throws
            // before the insert runs.
            SdlDB.Execute("INSERT INTO SdActivityLog (VenueID, LogDate, Description, Category, Tag, ActiveUserID) VALUES (@venue, @date, @description, @category, @tag, @user)",
                "@venue", pVenueID, "@date", DateTime.Now, "@description", (string)pLog["Description"], "@category", (string)pLog["Category"],
                "@tag", (string)pLog["Tag"], "@user", (int?)pLog["ActiveUserID"]);
        }

        public static void AddNote(JObject pNote, int pVenueID, int pUserID, SdlDB.LogType pType) {
            // IsReminded defaults to false when absent, while a missing DueDate, ReservationID,
            // UserID or ContactID is stored as NULL.
            SdlDB.Execute("INSERT INTO SdNotes (VenueID, Description, DueDate, ReservationID, UserID, ContactID, IsReminded, CreatedByUserID, DateCreated) " +
                "VALUES (@venue, @description, @due, @reservation, @user, @contact, @reminded, @createdBy, @now)",
                "@venue", pVenueID, "@description", (string)pNote["Description"], "@due", (DateTime?)pNote["DueDate"], "@reservation", (int?)pNote["ReservationID"],
                "@user", (int?)pNote["UserID"], "@contact", (int?)pNote["ContactID"], "@reminded", (bool?)pNote["IsReminded"] ?? false, "@createdBy", pUserID, "@now", DateTime.Now);
        }
    }
}
