/*
 * Runs the two-room example booking and a malformed file through the confirmation feed, then
 * checks what is stored, grouped, charged and acknowledged.
 */
using System.Linq;
using SPMS2CRS;
using Xunit;

namespace WEB2APIBookingComReceive.Tests {
    public class NewBookingTests : Channel {
        [Fact]
        public void A_two_room_booking_is_saved_charged_and_acknowledged() {
            Drop("new-booking.xml", Example("new-booking.xml"));

            WEB2APIBookingComReceive.retreiveBookingComResers("confirmation");

            var rooms = ExampleRooms();
            Assert.Equal(2, rooms.Count);
            Assert.Equal(new[] { 1001, 1003 }, rooms.Select(r => r.ProductID));
            Assert.Equal(new[] { "Smith", "Smith" }, rooms.Select(r => r.Contacts[0].LastName));
            Assert.Equal("Jane", rooms[1].Contacts.Last().FirstName);
            // Room 1 heads the group with -1 and is the master room; room 2 points at its row id.
            Assert.Equal(-1, rooms[0].CRS_GroupID);
            Assert.Equal(rooms[0].Row_ReservationID, rooms[1].CRS_GroupID);
            Assert.Equal(1L, SdlDB.Scalar("SELECT IsMasterRoom FROM SdReservations WHERE Row_ReservationID = " + rooms[0].Row_ReservationID));
            // Nights less breakfast (2 x 150), breakfast, parking and the city tax for two adults.
            Assert.Equal(2500m + 3600m + 2 * 100m + 2 * 60m, System.Convert.ToDecimal(SdlDB.Scalar("SELECT SUM(Amount) FROM SdTransactions")));
            // The total above is made up of ten transaction rows.
            Assert.Equal(10L, SdlDB.Scalar("SELECT COUNT(*) FROM SdTransactions"));
            Assert.False(Pending("new-booking.xml"));
        }

        [Fact]
        public void A_booking_that_is_not_well_formed_does_not_stop_the_bookings_after_it() {
            // RoomStays is never closed, so this file cannot be parsed; the test expects it to
            // stay pending while the good booking is stored and taken.
            Drop("a.xml", "<HotelReservation><RoomStays></HotelReservation>");
            Drop("new-booking.xml", Example("new-booking.xml"));

            WEB2APIBookingComReceive.retreiveBookingComResers("confirmation");

            Assert.Equal(2, ExampleRooms().Count);
            Assert.Equal(new[] { true, false }, new[] { Pending("a.xml"), Pending("new-booking.xml") });
        }
    }
}
