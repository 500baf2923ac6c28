/*
 * Starts every test from the two-room example booking, stored through the confirmation feed. A
 * test then drops a modification or cancellation example, runs the modification feed, and reads
 * back the rooms, their net charges, activity logs and notes. The cancellation tests vary the
 * outcome through the venue's SaveCancelAsNoShow flag, an arrival moved to today, and a venue with
 * no users. A modification that fails to save must leave room 1 untouched and the file pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SPMS2CRS;
using Xunit;

namespace WEB2APIBookingComReceive.Tests {
    /// <summary>The modification feed: a booking taken in from the new-bookings feed, then modified or cancelled.</summary>
    public class ModificationTests : Channel {
        public ModificationTests() {
            Drop("new-booking.xml", Example("new-booking.xml"));
            WEB2APIBookingComReceive.retreiveBookingComResers("confirmation");
        }

        private List<SdlReservation> Rooms(string pFile) {
            Drop(pFile, Example(pFile));
            WEB2APIBookingComReceive.retreiveBookingComResers("modification");
            // The file must be gone, that is acknowledged, before the rooms are read back.
            Assert.False(Pending(pFile));
            return ExampleRooms();
        }

        private static decimal Charged(SdlReservation pRoom) {
            // SQLite's TOTAL gives 0 rather than NULL when a room has no transactions, so such a
            // room reads as 0.
            return Convert.ToDecimal(SdlDB.Scalar("SELECT TOTAL(Amount) FROM SdTransactions WHERE Row_ReservationID = " + pRoom.Row_ReservationID));
        }

        [Fact]
        public void A_modification_updates_kept_rooms_cancels_dropped_ones_and_adds_new_ones() {
            List<SdlReservation> rooms = Rooms("modify-booking.xml");

            Assert.Equal(3, rooms.Count);
            SdlReservation kept = rooms[0], dropped = rooms[1], added = rooms[2];
            // Room 1 keeps its product and its own row as ReservationID, and takes the new
            // departure and status.
            Assert.Equal(new object[] { "1", 1001, "modified", (int)SdlReservation.Status.PrePaid, kept.Row_ReservationID, new DateTime(2030, 3, 13), true },
                new object[] { kept.RoomReservationID, kept.ProductID, kept.ReservationStatus, kept.ReservationStatusID, kept.ReservationID, kept.DateDeparture, kept.IsActive });
            Assert.Equal(900m + 1000m + 1000m + 3 * 300m, Charged(kept));
            // Its five earlier charges are reversed and the modified stay is charged anew, which
            // the total above checks.
            Assert.Equal(5L, SdlDB.Scalar("SELECT COUNT(*) FROM SdTransactions WHERE ReversesID IS NOT NULL AND Row_ReservationID = " + kept.Row_ReservationID));

            Assert.Equal(new object[] { "2", false, true, "Booking.Com", "Cancelled From Booking.Com", DateTime.Today, 0m, "cancelled" },
                new object[] { dropped.RoomReservationID, dropped.IsActive, dropped.CRS_MustBeCanceled, dropped.CancelUser, dropped.CancelReason, dropped.CancelAmendedDate.Date, Charged(dropped), dropped.ReservationStatus });

            // Room 3 is new: it gets 1002 and joins room 1's group, with its own guest as the last
            // contact.
            Assert.Equal(new object[] { "3", 1002, kept.Row_ReservationID, "Smith", "Peter" },
                new object[] { added.RoomReservationID, added.ProductID, added.CRS_GroupID, added.GroupName, added.Contacts.Last().FirstName });
            Assert.Equal(1L, SdlDB.Scalar("SELECT IsMasterRoom FROM SdReservations WHERE Row_ReservationID = " + kept.Row_ReservationID));
        }

        [Fact]
        public void A_kept_room_that_cannot_be_saved_stays_as_it_was_and_the_modification_is_not_acknowledged() {
            // Room 1 moves to the suite type, whose one suite room 2 still holds when room 1 is saved.
            string xml = Example("modify-booking.xml");
            decimal charged = Charged(ExampleRooms()[0]);
            // Replace with a count of 1 changes only the first match of the room code.
            Drop("modify-booking.xml", new Regex("123456701").Replace(xml, "123456702", 1));

            WEB2APIBookingComReceive.retreiveBookingComResers("modification");

            SdlReservation kept = ExampleRooms()[0];
            // Room 1 keeps its product, its new status and its charges, and the file stays for a
            // later run.
            Assert.Equal(new object[] { "1", true, 1001, "new", charged }, new object[] { kept.RoomReservationID, kept.IsActive, kept.ProductID, kept.ReservationStatus, Charged(kept) });
            Assert.True(Pending("modify-booking.xml"));
        }

        [Fact]
        public void A_cancellation_reverses_the_charges_and_deactivates_every_room_with_a_log_and_a_note() {
            List<SdlReservation> rooms = Rooms("cancel-booking.xml");

            Assert.All(rooms, r => Assert.Equal(new object[] { false, true, "Booking.Com", "cancelled", 0m }, new object[] { r.IsActive, r.CRS_MustBeCanceled, r.CancelUser, r.ReservationStatus, Charged(r) }));
            // One log entry and one note per room, two in all, written under user 50 of venue 101.
            Assert.Equal(2L, SdlDB.Scalar("SELECT COUNT(*) FROM SdActivityLog WHERE Description = 'Booking was cancelled on Booking.com' AND ActiveUserID = 50 AND VenueID = 101"));
            Assert.Equal(2L, SdlDB.Scalar("SELECT COUNT(*) FROM SdNotes WHERE UserID = 50 AND CreatedByUserID = 50 AND ContactID > 0 AND ReservationID IN (SELECT ReservationID FROM SdReservations)"));
        }

        [Fact]
        public void A_venue_that_saves_cancellations_as_no_shows_keeps_the_rooms_and_charges() {
            // With SaveCancelAsNoShow the rooms stay active and charged, are marked NoShow, and
            // get the cancel remark.
            SdlDB.Execute("UPDATE SdVenues SET SaveCancelAsNoShow = 1");
            List<SdlReservation> rooms = Rooms("cancel-booking.xml");

            Assert.All(rooms, r => Assert.Equal(new object[] { true, true, true }, new object[] { r.IsActive, r.NoShow, Charged(r) > 0 }));
            Assert.All(rooms, r => Assert.EndsWith(Environment.NewLine + "Cancelled From Booking.Com", r.Remarks));
        }

        [Fact]
        public void A_booking_whose_stay_has_begun_only_gets_the_remark() {
            // Moves every stored arrival to today, so the stay has begun when the cancellation
            // comes in.
            SdlDB.Execute("UPDATE SdReservations SET DateArrival = @today", "@today", DateTime.Today);
            List<SdlReservation> rooms = Rooms("cancel-booking.xml");

            Assert.All(rooms, r => Assert.Equal(new object[] { true, false, true }, new object[] { r.IsActive, r.NoShow, r.Remarks.EndsWith("Cancelled From Booking.Com") }));
            // Room 1's two accommodation charges stay unreversed.
            Assert.Equal(2L, SdlDB.Scalar("SELECT COUNT(*) FROM SdTransactions WHERE Description = 'Accommodation' AND ReversedByID IS NULL AND Row_ReservationID = " + rooms[0].Row_ReservationID));
        }

        [Fact]
        public void A_venue_without_an_interface_user_cancels_without_a_log_or_a_note() {
            // Without any user of venue 101 the rooms are still cancelled, but nothing is logged
            // or noted.
            SdlDB.Execute("DELETE FROM SdUsers WHERE VenueID = 101");
            List<SdlReservation> rooms = Rooms("cancel-booking.xml");

            Assert.All(rooms, r => Assert.False(r.IsActive));
            Assert.Equal(0L, SdlDB.Scalar("SELECT COUNT(*) FROM SdActivityLog"));
            Assert.Equal(0L, SdlDB.Scalar("SELECT COUNT(*) FROM SdNotes"));
        }
    }
}
