/*
 * Drives the data layer directly on the demo data, without the stub. The tests cover how save
 * picks and refuses rooms, updates stored rooms and finds them by reference, and how nights and
 * add-ons are charged and reversed. They also check which venues the feed's filter loads and how
 * package extras come out of night amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SPMS2CRS;
using Xunit;

namespace WEB2APIBookingComReceive.Tests {
    public class DataLayerTests : Database {
        public DataLayerTests() {
            SdlDB.Execute(Example("demo.sql"));
        }

        /// <summary>
        /// Builds an unsaved room of venue 101 on channel 1, which the lookups find under
        /// SdlDB.ChannelID.BookingCom; it carries one contact because save refuses a room without
        /// one.
        /// </summary>
        private static SdlReservation Room(string pRef, int pProductTypeID, string pArrival, int pNights) {
            SdlReservation res = new SdlReservation { VenueID = 101, ChannelID = 1, WebResNumber = pRef, ProductTypeID = pProductTypeID, DateArrival = DateTime.Parse(pArrival) };
            res.DateDeparture = res.DateArrival.AddDays(pNights);
            res.addContact(new SdlContact { FirstName = "Ann", LastName = "Lee" });
            return res;
        }

        [Fact]
        public void Save_takes_a_room_of_the_type_that_no_other_active_booking_holds() {
            // second arrives two days into first's three-night stay, and full shares a night with
            // both.
            SdlReservation first = Room("A", 11, "2030-01-10", 3), second = Room("B", 11, "2030-01-12", 2), full = Room("C", 11, "2030-01-12", 1);
            Assert.True(first.save());
            Assert.True(second.save());
            // first gets 1001, then second gets 1002, because first still holds 1001 on the night
            // they share.
            Assert.Equal(new[] { 1001, 1002 }, new[] { first.ProductID, second.ProductID });

            // The demo venue has no third room of type 11, so the failed save stores nothing and
            // the count stays at two.
            Assert.False(full.save());
            Assert.Equal(2L, SdlDB.Scalar("SELECT COUNT(*) FROM SdReservations"));

            // Arrives on the day first departs, and the departure day is not an occupied night, so
            // 1001 is free again while second still holds 1002.
            SdlReservation backToBack = Room("D", 11, "2030-01-13", 2);
            Assert.True(backToBack.save());
            Assert.Equal(1001, backToBack.ProductID);

            // Deactivating first releases 1001; ProductID goes back to 0 so save chooses a room
            // again, and full's one night ends on the day backToBack starts on 1001.
            first.IsActive = false;
            Assert.True(first.save());
            full.ProductID = 0;
            Assert.True(full.save());
            Assert.Equal(1001, full.ProductID);
        }

        [Fact]
        public void Save_refuses_a_room_without_venue_or_contact() {
            SdlReservation noVenue = Room("A", 11, "2030-01-10", 1), noContact = Room("B", 11, "2030-01-10", 1);
            noVenue.VenueID = 0;
            noContact.Contacts = new SdlContact[0];
            Assert.False(noVenue.save());
            Assert.False(noContact.save());
            Assert.Equal(0L, SdlDB.Scalar("SELECT COUNT(*) FROM SdReservations"));
            Assert.Equal(0L, SdlDB.Scalar("SELECT COUNT(*) FROM SdContacts"));
        }

        [Fact]
        public void Saving_a_stored_room_updates_it_and_rooms_are_found_by_booking_reference() {
            SdlReservation first = Room("A", 11, "2030-01-10", 3), second = Room("A", 12, "2030-01-10", 3);
            Assert.True(first.save());
            Assert.True(second.save());
            Assert.Equal(first.Row_ReservationID, first.ReservationID);

            second.IsActive = false;
            second.Contacts[0].LastName = "Leigh";
            Assert.True(second.save());
            // Saving rooms that are already stored updates their rows: the count stays at two and
            // the new surname is kept.
            Assert.Equal(2L, SdlDB.Scalar("SELECT COUNT(*) FROM SdReservations"));

            List<SdlReservation> all = SdlReservation.GetReservationsByWebResNum(101, SdlDB.ChannelID.BookingCom, "A");
            Assert.Equal(new[] { true, false }, all.Select(r => r.IsActive));
            Assert.Equal("Leigh", all[1].Contacts.Single().LastName);
            Assert.Equal(all[1].Contacts[0].ContactID, all[1].PMSContactID);
            // With the last argument true only active rooms come back, here just first.
            Assert.Equal(first.Row_ReservationID, SdlReservation.GetReservationsByWebResNum(101, SdlDB.ChannelID.BookingCom, "A", true).Single().Row_ReservationID);
        }

        [Fact]
        public void Charges_a_night_and_each_add_on_and_reverses_them_all() {
            SdlReservation res = Room("A", 11, "2030-01-10", 2);
            Assert.True(res.save());
            res.RateDetails.Add(new rateInfo { EffectiveDate = res.DateArrival, AmountAfterTax = 100 });
            res.RateDetails.Add(new rateInfo { EffectiveDate = res.DateArrival.AddDays(1), AmountBeforeTax = 80 });
            res.AddOns.Add(new SdlReservation.AddOn { name = "Per stay", price_per_unit = 10, nights = 1, persons = 2, price_mode = 1 });
            res.AddOns.Add(new SdlReservation.AddOn { name = "Per person per night", price_per_unit = 5, nights = 2, persons = 2, price_mode = 4 });
            res.AddOns.Add(new SdlReservation.AddOn { name = "Per night", price_per_unit = 7, nights = 2, persons = 2, price_mode = 3 });
            SdlTransaction.ChargeIntegrators(res, null, false);
            // Expected total: 100 + 80 for the nights, 10 once for the per-stay add-on (mode 1), 5
            // x 2 persons x 2 nights = 20 for mode 4, and 7 x 2 nights = 14 for mode 3, 224 in
            // all.
            Assert.Equal(100m + 80m + 10m + 20m + 14m, Convert.ToDecimal(SdlDB.Scalar("SELECT SUM(Amount) FROM SdTransactions")));

            // A second cancellation still returns true but adds no reversal: there are five
            // reversals, one per charge, and no original charge is left unreversed.
            Assert.True(SdlTransaction.CancelAllTransactions(res.Row_ReservationID, "Gone", 9, false, false, true));
            Assert.True(SdlTransaction.CancelAllTransactions(res.Row_ReservationID, "Gone", 9, false, false, true));
            Assert.Equal(0m, Convert.ToDecimal(SdlDB.Scalar("SELECT SUM(Amount) FROM SdTransactions")));
            Assert.Equal(5L, SdlDB.Scalar("SELECT COUNT(*) FROM SdTransactions WHERE ReversesID IS NOT NULL AND Reason = 'Gone' AND UserID = 9"));
            Assert.Equal(0L, SdlDB.Scalar("SELECT COUNT(*) FROM SdTransactions WHERE ReversesID IS NULL AND ReversedByID IS NULL"));
        }

        [Fact]
        public void Venues_are_loaded_with_the_where_clause_of_the_feed() {
            // 102 has no room type with a Booking.com hotel code and 103 has no password, so the
            // filter drops both.
            SdlDB.Execute("INSERT INTO SdVenues (VenueID, Name, BookingComUserName, BookingComPassword) VALUES (102, 'No room types', 'u', 'p'), (103, 'No password', 'u', NULL)");
            SdlDB.Execute("INSERT INTO SdRoomTypes (VenueID, BookingComHotelCode) VALUES (103, '99')");

            List<SdlVenues.APIVenue> venues = SdlVenues.loadAPIVenues("WHERE VenueID IN (SELECT VenueID FROM SdRoomTypes (NOLOCK) WHERE BookingComHotelCode IS NOT NULL AND BookingComHotelCode <> '?') AND BookingComUserName IS NOT NULL AND BookingComPassword IS NOT NULL");

            SdlVenues.APIVenue venue = Assert.Single(venues);
            Assert.Equal(new object[] { 101, "Seaview Lodge", "admin@seaview.example", "integrator", "secret", false },
                new object[] { venue.VenueID, venue.Name, venue.AdminEmail, venue.BookingComUserName, venue.BookingComPassword, venue.SaveCancelAsNoShow });
        }

        [Fact]
        public void Package_extras_come_out_of_each_night_and_are_added_once() {
            SdhRate.RateValues[] extras = SdhRate.getPackageExtras(101, SdhRate.getRateNameID(101, "BB", 11, SdlDB.ChannelID.BookingCom), DateTime.Now);
            SdlReservation res = Room("A", 11, "2030-01-10", 2);
            res.Adults = 2;
            rateInfo first = new rateInfo { AmountAfterTax = 1000 }, second = new rateInfo { AmountBeforeTax = 500 };

            // Each call takes the extras out of whichever amount the night carries: 150 breakfast
            // for 2 adults is 300, so 1000 becomes 700 and 500 becomes 200.
            SdhRate.getExtraProductAmounts(extras, ref res, ref first);
            SdhRate.getExtraProductAmounts(extras, ref res, ref second);

            Assert.Equal(new[] { 700m, 200m }, new[] { first.AmountAfterTax, second.AmountBeforeTax });
            // Two calls still leave one breakfast add-on, per person per night (mode 4), over the
            // room's 2 nights.
            SdlReservation.AddOn breakfast = Assert.Single(res.AddOns);
            Assert.Equal(new object[] { "Breakfast", 150m, 2, 2, 4 }, new object[] { breakfast.name, breakfast.price_per_unit, breakfast.nights, breakfast.persons, breakfast.price_mode });
        }
    }
}
