/*
 * Tests that the reservations summary turns dropped XML reservation files into SdlReservation
 * objects for hotel 1234567 at venue 101, and mails a report for any reservation it rejects.
 * Reservation and Room build the XML, and Summary runs the summary for that venue and hotel. Each
 * test drops files, calls Summary, then checks the return value, the list and the mails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SPMS2CRS;
using Xunit;

namespace WEB2APIBookingComReceive.Tests {
    /// <summary>The legacy XML reservations summary.</summary>
    public class SummaryTests : Channel {
        /// <summary>
        /// Values are concatenated without escaping, and the last name is "Lee" plus the ID, so ID
        /// 801 gives Lee801 and each contact can be matched to its reservation.
        /// </summary>
        private static string Reservation(string pID, string pHotel, string pRoom) {
            return "<reservation><id>" + pID + "</id><hotel_id>" + pHotel + "</hotel_id><customer><first_name>Ann</first_name><last_name>Lee" + pID + "</last_name></customer>" + pRoom + "</reservation>";
        }

        /// <summary>
        /// Two nights with nightly prices that sum to the total: 1000.00 + 1100.50 = 2100.50.
        /// </summary>
        private const string Room = "<room><id>123456701</id><arrival_date>2030-06-01</arrival_date><departure_date>2030-06-03</departure_date>" +
            "<price date=\"2030-06-01\" rate_id=\"RO\">1000.00</price><price date=\"2030-06-02\" rate_id=\"RO\">1100.50</price><totalprice>2100.50</totalprice><meal_plan>Breakfast included</meal_plan></room>";

        /// <summary>
        /// The list is passed by ref because the summary may replace it. Single() throws unless
        /// exactly one venue row has ID 101.
        /// </summary>
        private bool Summary(ref List<SdlReservation> pReservations) {
            return BookingCom.RetrieveReservationsSummary(ref pReservations, SdlVenues.loadAPIVenues("WHERE VenueID = 101").Single(), "1234567",
                SdlRoomType.GetRoomInfos(SdlReservation.SyncType.BOOKING_COM, -1, -1, true));
        }

        [Fact]
        public void The_summary_returns_the_hotels_reservations() {
            // The first one with a closing-tag slip, as the channel sometimes sends.
            Drop("r1.xml", Reservation("801", "1234567", Room).Replace("</first_name>", "</</first_name>"));
            // A different room id gives the second reservation its own expected product type, 12
            // instead of 11.
            Drop("r2.xml", Reservation("802", "1234567", Room.Replace("123456701", "123456702")));
            // This hotel differs from the code passed to the summary, so reservation 803 is
            // expected to be left out.
            Drop("r3.xml", Reservation("803", "7654321", Room));
            List<SdlReservation> reservations = null;

            Assert.True(Summary(ref reservations));

            Assert.Equal(new[] { "801 Lee801 11", "802 Lee802 12" }, reservations.Select(r => r.WebResNumber + " " + r.Contacts[0].LastName + " " + r.ProductTypeID));
            SdlReservation res = reservations[0];
            // Adults is expected to be 1 even though the XML carries no guest count.
            Assert.Equal(new object[] { new DateTime(2030, 6, 1), new DateTime(2030, 6, 3), 2100.50m, "Breakfast included", 101, (short)1 },
                new object[] { res.DateArrival, res.DateDeparture, res.AccommodationTotal, res.Remarks, res.VenueID, res.Adults });
            Assert.Equal(new[] { 1000m, 1100.50m }, res.RateDetails.Select(r => r.AmountAfterTax));
        }

        [Theory]
        [InlineData("", "No room specified.")]
        [InlineData("<room><id>123456701</id><arrival_date>2030-06-01</arrival_date></room>", "No Departure date specified.")]
        public void A_reservation_without_a_room_or_dates_is_reported_and_not_returned(string pRoom, string pReason) {
            Drop("r1.xml", Reservation("804", "1234567", pRoom));
            List<SdlReservation> reservations = null;

            // A rejected reservation makes the call return false and leaves an empty list rather
            // than null.
            Assert.False(Summary(ref reservations));

            Assert.Empty(reservations);
            Assert.Contains("Web Ref # : 804", Assert.Single(Mails()));
            Assert.Contains(pReason, Mails()[0]);
        }

        [Fact]
        public void An_empty_summary_returns_true() {
            // With no files dropped, the call returns true and never assigns the list.
            List<SdlReservation> reservations = null;
            Assert.True(Summary(ref reservations));
            Assert.Null(reservations);
        }
    }
}
