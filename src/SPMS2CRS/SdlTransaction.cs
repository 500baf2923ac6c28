using System;
using Mono.Data.Sqlite;

namespace SPMS2CRS {
    /// <summary>The charges of a room.</summary>
    public static class SdlTransaction {
        /// <summary>
        /// Charges the room one charge a night from its rates (after tax, else before tax), and one for
        /// each add-on: unit price times nights, times persons where the price mode is per person.
        /// </summary>
        public static void ChargeIntegrators(SdlReservation pRes, SdlVenues.APIVenue pVenue, bool pUnused) {
            using (SqliteConnection con = SdlDB.Open())
            using (SqliteTransaction tran = con.BeginTransaction()) {
                foreach (rateInfo rate in pRes.RateDetails)
                    charge(con, pRes, rate.EffectiveDate, "Accommodation", rate.AmountAfterTax != 0 ? rate.AmountAfterTax : rate.AmountBeforeTax);
                foreach (SdlReservation.AddOn addOn in pRes.AddOns)
                    charge(con, pRes, pRes.DateArrival, addOn.name,
                        addOn.price_per_unit * addOn.nights * (addOn.price_mode == 2 || addOn.price_mode == 4 ? addOn.persons : 1));
                tran.Commit();
            }
        }

        private static void charge(SqliteConnection pCon, SdlReservation pRes, DateTime pDate, string pDescription, decimal pAmount) {
            SdlDB.Command(pCon, "INSERT INTO SdTransactions (Row_ReservationID, VenueID, TransDate, Description, Amount, UserID, DateCreated) " +
                "VALUES (@row, @venue, @date, @description, @amount, @user, @now)", "@row", pRes.Row_ReservationID, "@venue", pRes.VenueID,
                "@date", pDate, "@description", pDescription, "@amount", pAmount, "@user", SdlDB.LordaliaUserID, "@now", DateTime.Now).ExecuteNonQuery();
        }

        /// <summary>
        /// Reverses every charge of the room that is not yet reversed, with the reason and user. True
        /// when done, also when there is nothing to reverse; false, with a log line, when it failed.
        /// </summary>
        public static bool CancelAllTransactions(int pRowID, string pReason, int pUserID, bool pUnused1, bool pUnused2, bool pUnused3) {
            try {
                using (SqliteConnection con = SdlDB.Open())
                using (SqliteTransaction tran = con.BeginTransaction()) {
                    SdlDB.Command(con, "INSERT INTO SdTransactions (Row_ReservationID, VenueID, TransDate, Description, Amount, ReversesID, Reason, UserID, DateCreated) " +
                        "SELECT Row_ReservationID, VenueID, TransDate, Description, -Amount, TransactionID, @reason, @user, @now FROM SdTransactions " +
                        "WHERE Row_ReservationID = @row AND ReversesID IS NULL AND ReversedByID IS NULL",
                        "@row", pRowID, "@reason", pReason, "@user", pUserID, "@now", DateTime.Now).ExecuteNonQuery();
                    SdlDB.Command(con, "UPDATE SdTransactions SET ReversedByID = (SELECT r.TransactionID FROM SdTransactions r WHERE r.ReversesID = SdTransactions.TransactionID) " +
                        "WHERE Row_ReservationID = @row AND ReversesID IS NULL AND ReversedByID IS NULL", "@row", pRowID).ExecuteNonQuery();
                    tran.Commit();
                }
                return true;
            } catch (Exception ex) {
                SdlDB.WriteLog(ex, -1, SdlDB.LogType.Error);
                return false;
            }
        }
    }
}
