/*
 * Tests that a booking rejected during download is recorded once in SdUndownloadables and mailed
 * once with its reason, without creating any SdReservations row. The first test runs the download
 * twice to check that a repeat is ignored, and the second covers three rejection reasons through
 * Parse.
 */
using SPMS2CRS;
using Xunit;

namespace WEB2APIBookingComReceive.Tests {
    public class UndownloadableTests : Channel {
        [Fact]
        public void A_booking_with_an_unknown_room_code_is_recorded_and_mailed_once() {
            Drop("bad.xml", Booking("5001", Stay("1", "999")));

            WEB2APIBookingComReceive.retreiveBookingComResers("confirmation");
            // The second run sees the same file again, and the single row and single mail show
            // that the repeat is neither recorded nor mailed.
            WEB2APIBookingComReceive.retreiveBookingComResers("confirmation");

            Assert.Equal(1L, SdlDB.Scalar("SELECT COUNT(*) FROM SdUndownloadables WHERE WebResNumber = '5001' AND RoomCode = '999'"));
            var mail = Assert.Single(Mails());
            Assert.Contains("Web Ref # : 5001", mail);
            Assert.Contains("Room code does not match any in the Lordalia System - 999", mail);
            Assert.Equal(0L, SdlDB.Scalar("SELECT COUNT(*) FROM SdReservations"));
            // The rejected file is expected to stay pending rather than be consumed.
            Assert.True(Pending("bad.xml"));
        }

        [Theory]
        [InlineData("999", Guest, "Room code does not match any in the Lordalia System - 999")]
        [InlineData("", Guest, "No room code specified.")]
        [InlineData("123456701", "", "Guest LastName not specified.")]
        public void A_booking_that_checkResInfo_rejects_is_recorded_and_mailed_with_the_reason(string pRoomCode, string pProfiles, string pReason) {
            // An empty profiles argument leaves the booking without a guest last name.
            Drop("bad.xml", Booking("5002", Stay("1", pRoomCode), "", pProfiles));

            Assert.Empty(Parse());

            Assert.Equal(1L, SdlDB.Scalar("SELECT COUNT(*) FROM SdUndownloadables WHERE WebResNumber = '5002' AND VenueID = 101 AND HotelCode = '1234567'"));
            // The reason is expected on its own line, between CRLF line breaks.
            Assert.Contains("The reason for this was :\r\n" + pReason + "\r\n", Assert.Single(Mails()));
        }
    }
}
