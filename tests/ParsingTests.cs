/*
 * Builds single bookings from the Channel helpers and checks what Parse turns them into, one
 * aspect per test. The aspects are rates and dates, guest counts, commission, taxes, services and
 * special requests, and a company profile. The last test instead runs the full confirmation import
 * with a room already taken, to see a failed save left unacknowledged and served again.
 */
using System;
using System.Linq;
using SPMS2CRS;
using Xunit;

namespace WEB2APIBookingComReceive.Tests {
    /// <summary>How the new-bookings feed is turned into reservations.</summary>
    public class ParsingTests : Channel {
        /// <summary>
        /// The file is always booking.xml with reference 7001, so a second call overwrites the
        /// first file and Assert.Single still sees one booking.
        /// </summary>
        private SdlReservation ParseOne(string pStays, string pMore = "", string pProfiles = Guest) {
            Drop("booking.xml", Booking("7001", pStays, pMore, pProfiles));
            return Assert.Single(Parse());
        }

        [Fact]
        public void Rates_give_the_dates_and_amounts_scaled_by_their_decimal_places() {
            // The first night's 9999 at one decimal place is 999.9 before tax. The undated second
            // night takes the next day, and its 5000, with no DecimalPlaces, reads as 50.
            // Departure is the day after the last night, and the stay total of 15 at zero places
            // stays 15.
            SdlReservation res = ParseOne(Stay("1", "123456701", "<Total AmountAfterTax=\"15\" DecimalPlaces=\"0\"/>",
                "<RoomRate EffectiveDate=\"2030-05-01\"><Rates><Rate><Base AmountBeforeTax=\"9999\" DecimalPlaces=\"1\"/></Rate></Rates></RoomRate>" +
                "<RoomRate><Rates><Rate><Total AmountAfterTax=\"5000\"/></Rate></Rates></RoomRate>"));

            Assert.Equal(new DateTime(2030, 5, 1), res.DateArrival);
            Assert.Equal(new DateTime(2030, 5, 3), res.DateDeparture);
            Assert.Equal(new DateTime(2030, 5, 2), res.RateDetails[1].EffectiveDate);
            Assert.Equal(new[] { 999.9m, 0m, 0m, 50m }, new[] { res.RateDetails[0].AmountBeforeTax, res.RateDetails[0].AmountAfterTax, res.RateDetails[1].AmountBeforeTax, res.RateDetails[1].AmountAfterTax });
            Assert.Equal(999.9m, res.PricePerDayUnit);
            Assert.Equal(15m, res.AccommodationTotal);
        }

        [Fact]
        public void Guest_counts_give_adults_and_children() {
            // A count without a code gives the adults, code 8 gives Child1, and the code 7 count
            // of nine goes into neither.
            SdlReservation res = ParseOne(Stay("1", "123456701", "<GuestCounts><GuestCount Count=\"3\"/><GuestCount AgeQualifyingCode=\"8\" Count=\"2\"/><GuestCount AgeQualifyingCode=\"7\" Count=\"9\"/></GuestCounts>"));
            Assert.Equal(new short[] { 3, 2 }, new[] { res.Adults, res.Child1 });
        }

        [Fact]
        public void Commission_is_scaled_and_kept_only_for_a_venue_that_saves_commissions() {
            string commission = "<CommissionPayableAmount Amount=\"1550\"/>";
            SdlReservation res = ParseOne(Stay("1", "123456701", commission));
            Assert.Equal(15.5m, res.CommissionAmount);
            Assert.True(res.CommissionDeducted);

            // 1550 with no DecimalPlaces read as 15.5; turning off SaveCommissions for the venue
            // channel drops both the amount and the deduction.
            SdlDB.Execute("UPDATE SdVenueChannels SET SaveCommissions = 0");
            res = ParseOne(Stay("1", "123456701", commission));
            Assert.Equal(0m, res.CommissionAmount);
            Assert.False(res.CommissionDeducted);
        }

        [Theory]
        [InlineData("12", 1, 1)]
        [InlineData("19", 3, 2)]
        [InlineData("20", 2, 1)]
        [InlineData("21", 4, 2)]
        public void Taxes_are_charged_by_their_frequency_and_VAT_is_left_out(string pFrequency, int pMode, int pNights) {
            SdlReservation res = ParseOne(Stay("1", "123456701", "<GuestCounts><GuestCount AgeQualifyingCode=\"10\" Count=\"2\"/></GuestCounts><Total><Taxes>" +
                "<Tax Code=\"3\" Amount=\"1500\" DecimalPlaces=\"2\" ChargeFrequency=\"" + pFrequency + "\"><TaxDescription><Text>City tax</Text></TaxDescription></Tax>" +
                "<Tax Code=\"14\" Amount=\"9000\" DecimalPlaces=\"2\" ChargeFrequency=\"12\"><TaxDescription><Text>VAT</Text></TaxDescription></Tax></Taxes></Total>"));

            // City tax of 1500 at two places is 15 for the 2 guests; the frequency sets mode and
            // nights, and the VAT tax gives no add-on, so one remains.
            SdlReservation.AddOn tax = Assert.Single(res.AddOns);
            Assert.Equal(new object[] { "City tax", 15m, pMode, pNights, 2 }, new object[] { tax.name, tax.price_per_unit, tax.price_mode, tax.nights, tax.persons });
        }

        [Fact]
        public void Services_become_add_ons_and_special_requests_remarks() {
            SdlReservation res = ParseOne(Stay("1", "123456701"), "<Services>" +
                "<Service ServiceInventoryCode=\"22\" ServicePricingType=\"Per stay\"><Price><Total AmountAfterTax=\"5000\"/></Price></Service>" +
                "<Service ServiceInventoryCode=\"GF_6\" ServicePricingType=\"Per night\"><ServiceDetails><GuestCounts><GuestCount Count=\"2\"/></GuestCounts><Fees><Fee Amount=\"40\"/></Fees></ServiceDetails></Service>" +
                "<Service ServiceInventoryCode=\"GF_8\" ServicePricingType=\"Per stay\"><Price><Total AmountAfterTax=\"0\"/></Price></Service>" +
                "<Service ServiceInventoryCode=\"Kayak\" ServicePricingType=\"1\"><Price><Total AmountAfterTax=\"2500\" DecimalPlaces=\"1\"/></Price></Service>" +
                "<Service ID=\"5000\"><SpecialRequests><SpecialRequest><Text>Quiet room</Text></SpecialRequest></SpecialRequests></Service></Services>");

            // Code 22 becomes Parking space at 50 once per stay. GF_6's fee of 40 comes out as 10
            // per unit over 2 nights and 2 persons. The zero-priced GF_8 adds nothing, and Kayak
            // keeps its code as its name, with 2500 at one place being 250.
            Assert.Equal(new[] { "Parking space 50 1 1 0", "Free breakfast 10 3 2 2", "Kayak 250 1 1 0" },
                res.AddOns.Select(a => a.name + " " + a.price_per_unit + " " + a.price_mode + " " + a.nights + " " + a.persons));
            // The special request of the service without a price ends the remarks on a new line.
            Assert.EndsWith(Environment.NewLine + "Quiet room", res.Remarks);
        }

        [Theory]
        [InlineData("ZA", "wes", "Western Cape\nSouth Africa")]
        [InlineData("GB", "LND", "LND\nUnited Kingdom")]
        public void A_company_profile_goes_into_the_remarks(string pCountry, string pState, string pLines) {
            SdlReservation res = ParseOne(Stay("1", "123456701"), "", Guest + "<ProfileInfo><UniqueID Type=\"19\"/><Profile><CompanyInfo><CompanyName>Acme</CompanyName><AddressInfo>" +
                "<AddressLine>5 Long Street</AddressLine><CityName>Cape Town</CityName><PostalCode>8001</PostalCode><StateProv StateCode=\"" + pState + "\"/><CountryName Code=\"" + pCountry + "\"/>" +
                "</AddressInfo></CompanyInfo></Profile></ProfileInfo>");

            // The address block opens the remarks, with the postal code both before the city and
            // at the end; state code wes with ZA gives a province name, while GB keeps LND as
            // given.
            Assert.StartsWith(("Address Details - Acme :\n5 Long Street\n8001\nCape Town\n" + pLines + "\n8001").Replace("\n", Environment.NewLine), res.Remarks);
            Assert.Equal("Lee", res.Contacts[0].LastName);
        }

        [Fact]
        public void A_booking_that_fails_to_save_is_not_acknowledged_and_is_served_again() {
            // This booking holds product 1003, the room the example's second room takes in the
            // new-booking test, so the example cannot be fully saved.
            SdlDB.Execute("INSERT INTO SdReservations (VenueID, ChannelID, WebResNumber, ProductTypeID, ProductID, DateArrival, DateDeparture) VALUES (101, 1, 'other', 12, 1003, '2030-03-01 00:00:00', '2030-04-01 00:00:00')");
            Drop("new-booking.xml", Example("new-booking.xml"));

            WEB2APIBookingComReceive.retreiveBookingComResers("confirmation");
            WEB2APIBookingComReceive.retreiveBookingComResers("confirmation");

            // After two runs the file is still pending and its request was logged once per run.
            // Only one row carries the reference, so the retry stored nothing twice.
            Assert.True(Pending("new-booking.xml"));
            Assert.Equal(2L, SdlDB.Scalar("SELECT COUNT(*) FROM SdLog WHERE Message LIKE '<OTA_HotelResNotifRQ%4105902353%'"));
            Assert.Equal(1L, SdlDB.Scalar("SELECT COUNT(*) FROM SdReservations WHERE WebResNumber = '4105902353'"));
        }
    }
}
