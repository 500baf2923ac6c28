-- What a try of the service needs in the database, as the property-management system would hold it:
-- one venue with its Booking.com login, room types carrying the channel's hotel and room codes,
-- rooms of those types, the channel-wide integrator login and the venue's interface user.
-- Load it after the schema: sqlite3 spms.db < stubs/demo.sql
-- The logins are the stand-in's default (integrator:secret).

INSERT INTO SdVenues (VenueID, Name, AdminEmail, BookingComUserName, BookingComPassword, SaveCancelAsNoShow)
VALUES (101, 'Seaview Lodge', 'admin@seaview.example', 'integrator', 'secret', 0);
INSERT INTO SdUsers (UserID, VenueID, UserName, IsInterfaceUser) VALUES (50, 101, 'Booking.com interface', 1);

INSERT INTO SdRoomTypes (ProductTypeID, VenueID, Name, BookingComHotelCode, BookingComRoomCode) VALUES
(11, 101, 'Double room', '1234567', '123456701'),
(12, 101, 'Family suite', '1234567', '123456702');
INSERT INTO SdProducts (ProductID, VenueID, ProductTypeID, Name) VALUES
(1001, 101, 11, 'Room 1'), (1002, 101, 11, 'Room 2'), (1003, 101, 12, 'Suite 1');

-- ChannelID 1 is Booking.com; VenueID -1 is the channel-wide integrator login.
INSERT INTO SdIntegratorCodes (ChannelID, VenueID, UserName, Password) VALUES (1, -1, 'integrator', 'secret');
INSERT INTO SdVenueChannels (VenueID, ChannelID, SaveCommissions) VALUES (101, 1, 1);

-- The rate plan BB (bed and breakfast) includes breakfast at 150.00 a person a night (price mode 4).
INSERT INTO SdRateNames (RateNameID, VenueID, Name) VALUES (7, 101, 'Bed and breakfast');
INSERT INTO SdRateChannelCodes (VenueID, ChannelID, RateCode, ProductTypeID, RateNameID) VALUES (101, 1, 'BB', 11, 7), (101, 1, 'BB', 12, 7);
INSERT INTO SdPackageExtras (VenueID, RateNameID, Name, Amount, PriceMode, Type, DateFrom, DateTo)
VALUES (101, 7, 'Breakfast', 150, 4, 1, '2000-01-01', '2099-12-31');
