/*
 * Models one booked room and stores it. save writes the contacts, the reservation row and their
 * links in one transaction on one connection, and picks a free room of the requested type when
 * none is set; GetReservationsByWebResNum reads a booking's rooms back with their contacts in
 * order. Stored fields are listed in mColumns and moved by SdlDB.Fill and SdlDB.Save, so each
 * needs an entry there, a public field and a table column. save does not store RateDetails or
 * AddOns; SdlTransaction.ChargeIntegrators reads them. The other static methods work on the
 * booking reference: the master-room flag and the record of bookings that could not be taken in.
 */
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace SPMS2CRS {
    /// <summary>One room of a booking, as the property-management system stores it.</summary>
    public class SdlReservation {
        public enum Status { PrePaid = 1 }
        public enum SyncType { BOOKING_COM }

        public struct AddOn {
            public string name;
            public int nights;
            public int persons;
            public decimal totalprice;
            public decimal price_per_unit;
            public int price_mode;
            public int type;
        }

        /// <summary>
        /// -1 marks a room not yet stored: save inserts while it is not positive and afterwards
        /// holds the row key; the free-room check also excludes this row's own booking by it.
        /// </summary>
        public int Row_ReservationID = -1;
        /// <summary>
        /// When this is not positive, save sets it to the row key.
        /// </summary>
        public int ReservationID;
        public int VenueID;
        public int ChannelID;
        public string WebResNumber;
        public string RoomReservationID;
        public string Confirmation;
        public string HotelCode;
        public string ReservationStatus;
        public int ReservationStatusID;
        public int ProductTypeID;
        public int ProductID;
        public int PMSContactID;
        public DateTime DateArrival;
        public DateTime DateDeparture;
        public short Adults;
        public short Child1;
        public int RateNameID;
        public decimal PricePerDayUnit;
        public decimal AccommodationTotal;
        public decimal DepositTotal;
        public decimal DepositDue;
        public decimal CommissionAmount;
        public bool CommissionDeducted;
        public bool HasVirtualCardPayment;
        public string Remarks;
        public string InternationalGroundHandler;
        public string BookedByName;
        public int CRS_GroupID = -1;
        public string GroupName;
        /// <summary>
        /// Only rows with IsActive = 1 hold their room in the free-room search and pass the
        /// active-only filter of GetReservationsByWebResNum.
        /// </summary>
        public bool IsActive = true;
        public bool NoShow;
        public bool CRS_MustBeCanceled;
        public DateTime CancelAmendedDate;
        public string CancelUser;
        public string CancelReason;

        /// <summary>
        /// Order matters: the first contact becomes PMSContactID, and SortOrder follows array
        /// positions.
        /// </summary>
        public SdlContact[] Contacts;
        public List<rateInfo> RateDetails = new List<rateInfo>();
        public List<AddOn> AddOns = new List<AddOn>();

        /// <summary>
        /// Row_ReservationID is left out because Save takes it as the key; each name must match a
        /// public field here and a column of SdReservations.
        /// </summary>
        private static readonly string[] mColumns = { "ReservationID", "VenueID", "ChannelID", "WebResNumber", "RoomReservationID", "Confirmation", "HotelCode",
            "ReservationStatus", "ReservationStatusID", "ProductTypeID", "ProductID", "PMSContactID", "DateArrival", "DateDeparture", "Adults", "Child1",
            "RateNameID", "PricePerDayUnit", "AccommodationTotal", "DepositTotal", "DepositDue", "CommissionAmount", "CommissionDeducted",
            "HasVirtualCardPayment", "Remarks", "InternationalGroundHandler", "BookedByName", "CRS_GroupID", "GroupName", "IsActive", "NoShow",
            "CRS_MustBeCanceled", "CancelAmendedDate", "CancelUser", "CancelReason" };

        public void addContact(SdlContact pContact) {
            // A null Contacts starts as an empty array; each add copies into a new array.
            List<SdlContact> contacts = new List<SdlContact>(Contacts ?? new SdlContact[0]);
            contacts.Add(pContact);
            Contacts = contacts.ToArray();
        }

        /// <summary>
        /// Inserts the room, or updates its stored row, with its contacts; the first contact becomes
        /// PMSContactID. Without a ProductID it takes a room of ProductTypeID in the venue that no other
        /// active booking holds on those nights. Returns false, saving nothing, when there is no venue,
        /// no contact or no free room.
        /// </summary>
        public bool save() {
            if (VenueID <= 0 || Contacts == null || Contacts.Length == 0)
                return false;

            // Every write below runs on con inside tran, so an exception before Commit leaves none
            // of them stored; the no-free-room return happens before any write.
            using (SqliteConnection con = SdlDB.Open())
            using (SqliteTransaction tran = con.BeginTransaction()) {
                if (ProductID <= 0) {
                    // A booking holds the room when it arrives before this departure and leaves
                    // after this arrival, so back-to-back stays do not clash: with a stay from day
                    // 1 to day 4 and this one from day 4 to day 6, day 4 > day 4 is false and the
                    // room is free. The lowest free ProductID is taken, and Find gives 0 when no
                    // positive ID came back.
                    ProductID = SdlDB.Query(con, "SELECT ProductID FROM SdProducts p WHERE VenueID = @venue AND ProductTypeID = @type AND NOT EXISTS " +
                        "(SELECT 1 FROM SdReservations r WHERE r.ProductID = p.ProductID AND r.IsActive = 1 AND r.Row_ReservationID <> @row " +
                        "AND r.DateArrival < @departure AND r.DateDeparture > @arrival) ORDER BY ProductID LIMIT 1",
                        r => SdlDB.Get<int>(r, "ProductID"), "@venue", VenueID, "@type", ProductTypeID, "@row", Row_ReservationID,
                        "@arrival", DateArrival, "@departure", DateDeparture).Find(id => id > 0);
                    if (ProductID <= 0)
                        return false;
                }

                List<int> contactIDs = new List<int>();
                foreach (SdlContact contact in Contacts) {
                    // Save inserts a contact whose ContactID is 0 or less and writes its new key
                    // back, so saving again updates the same rows.
                    contact.ContactID = SdlDB.Save(con, "SdContacts", "ContactID", contact.ContactID, contact, SdlContact.Columns);
                    // The same contact listed twice, or two contacts with one stored key, is
                    // linked once.
                    if (!contactIDs.Contains(contact.ContactID))
                        contactIDs.Add(contact.ContactID);
                }
                // Contacts is non-empty here, so contactIDs holds at least one ID; this must be
                // set before the reservation row is saved, as it is one of its columns.
                PMSContactID = contactIDs[0];

                Row_ReservationID = SdlDB.Save(con, "SdReservations", "Row_ReservationID", Row_ReservationID, this, mColumns);
                // A new room takes its own row key as ReservationID; the UPDATE writes that value
                // into the row that the insert stored without it.
                if (ReservationID <= 0) {
                    ReservationID = Row_ReservationID;
                    SdlDB.Command(con, "UPDATE SdReservations SET ReservationID = @row WHERE Row_ReservationID = @row", "@row", Row_ReservationID).ExecuteNonQuery();
                }

                // Links are replaced as a whole, so SortOrder always equals the contact's
                // position, 0 for the first.
                SdlDB.Command(con, "DELETE FROM SdReservationContacts WHERE Row_ReservationID = @row", "@row", Row_ReservationID).ExecuteNonQuery();
                for (int i = 0; i < contactIDs.Count; i++)
                    SdlDB.Command(con, "INSERT INTO SdReservationContacts (Row_ReservationID, ContactID, SortOrder) VALUES (@row, @contact, @order)",
                        "@row", Row_ReservationID, "@contact", contactIDs[i], "@order", i).ExecuteNonQuery();

                tran.Commit();
            }
            return true;
        }

        /// <summary>The stored rooms of a booking, with their contacts.</summary>
        public static List<SdlReservation> GetReservationsByWebResNum(int pVenueID, SdlDB.ChannelID pChannel, string pWebResNumber, bool pActiveOnly = false) {
            // One connection serves the room query and each room's contact query.
            using (SqliteConnection con = SdlDB.Open()) {
                // @activeOnly 0 lets every row pass and 1 keeps only active rooms; rows come in
                // the order of their keys.
                List<SdlReservation> ret = SdlDB.Query(con, "SELECT * FROM SdReservations WHERE VenueID = @venue AND ChannelID = @channel AND WebResNumber = @ref " +
                    "AND (@activeOnly = 0 OR IsActive = 1) ORDER BY Row_ReservationID", r => {
                        SdlReservation res = new SdlReservation();
                        // Row_ReservationID is read apart because it is not in mColumns.
                        res.Row_ReservationID = SdlDB.Get<int>(r, "Row_ReservationID");
                        SdlDB.Fill(res, r, mColumns);
                        return res;
                    }, "@venue", pVenueID, "@channel", (int)pChannel, "@ref", pWebResNumber, "@activeOnly", pActiveOnly ? 1 : 0);

                // Each room's contacts are queried after the room reader has closed, since Query
                // returns a filled list.
                foreach (SdlReservation res in ret)
                    res.Contacts = SdlDB.Query(con, "SELECT c.* FROM SdContacts c JOIN SdReservationContacts rc ON rc.ContactID = c.ContactID " +
                        "WHERE rc.Row_ReservationID = @row ORDER BY rc.SortOrder", r => {
                            SdlContact contact = new SdlContact { ContactID = SdlDB.Get<int>(r, "ContactID") };
                            SdlDB.Fill(contact, r, SdlContact.Columns);
                            return contact;
                        }, "@row", res.Row_ReservationID).ToArray();
                return ret;
            }
        }

        /// <summary>Marks the room as its booking's master room.</summary>
        public static void MakeMasterRoom(int pRowID, string pWebRef) {
            // SQLite evaluates (Row_ReservationID = @row) to 1 or 0, so only the given row gets 1
            // and every other room with the reference gets 0; the OR also reaches the given row
            // when its WebResNumber differs.
            SdlDB.Execute("UPDATE SdReservations SET IsMasterRoom = (Row_ReservationID = @row) WHERE WebResNumber = @ref OR Row_ReservationID = @row",
                "@row", pRowID, "@ref", pWebRef);
        }

        /// <summary>The surname to store: the last name, else the first name.</summary>
        public static string SetLastName(string pFirstName, string pLastName) {
            // A null or empty last name falls back to the first name, which may itself be null or
            // empty.
            return !String.IsNullOrEmpty(pLastName) ? pLastName : pFirstName;
        }

        /// <summary>Whether the booking is already recorded as one that could not be taken in.</summary>
        public static bool IsUndownloadable(string pWebRef) {
            return Convert.ToInt32(SdlDB.Scalar("SELECT COUNT(*) FROM SdUndownloadables WHERE WebResNumber = @ref", "@ref", pWebRef)) > 0;
        }

        /// <summary>Records this booking as one that could not be taken in.</summary>
        public void AddToUndownloadables(string pHotelCode, string pRoomCode) {
            // Uses this instance's WebResNumber, VenueID and RoomReservationID with the given
            // codes; each call adds a row, so calling again records the booking again.
            SdlDB.Execute("INSERT INTO SdUndownloadables (WebResNumber, VenueID, HotelCode, RoomCode, RoomReservationID, DateAdded) VALUES (@ref, @venue, @hotel, @room, @roomRef, @date)",
                "@ref", WebResNumber, "@venue", VenueID, "@hotel", pHotelCode, "@room", pRoomCode, "@roomRef", RoomReservationID, "@date", DateTime.Now);
        }
    }
}
