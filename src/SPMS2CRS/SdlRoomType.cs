/*
 * Reads the room types that carry channel codes, pairing the property's venue and room type with
 * the channel's hotel and room codes, and lists the distinct hotel codes. Both queries skip a NULL
 * hotel code; only GetBDCHotelCodes also skips an empty one.
 */
using System.Collections.Generic;

namespace SPMS2CRS {
    public static class SdlRoomType {
        public struct RoomInfo {
            public int VenueID;
            public int ProductTypeID;
            public string HotelCode;
            public string RoomCode;
        }

        /// <summary>The room types that carry the channel's hotel and room codes; -1 selects every venue or room type.</summary>
        public static List<RoomInfo> GetRoomInfos(SdlReservation.SyncType pSyncType, int pVenueID, int pProductTypeID, bool pUnused) {
            // The query uses only the venue and type arguments; -1 turns that filter off, so (-1,
            // 5) gives room type 5 in every venue, ordered by room type.
            return SdlDB.Query("SELECT VenueID, ProductTypeID, BookingComHotelCode, BookingComRoomCode FROM SdRoomTypes " +
                "WHERE BookingComHotelCode IS NOT NULL AND (@venue = -1 OR VenueID = @venue) AND (@type = -1 OR ProductTypeID = @type) ORDER BY ProductTypeID",
                r => new RoomInfo {
                    VenueID = SdlDB.Get<int>(r, "VenueID"),
                    ProductTypeID = SdlDB.Get<int>(r, "ProductTypeID"),
                    HotelCode = SdlDB.Get<string>(r, "BookingComHotelCode"),
                    RoomCode = SdlDB.Get<string>(r, "BookingComRoomCode")
                }, "@venue", pVenueID, "@type", pProductTypeID);
        }

        /// <summary>The distinct Booking.com hotel codes of all room types.</summary>
        public static List<string> GetBDCHotelCodes() {
            return SdlDB.Query("SELECT DISTINCT BookingComHotelCode FROM SdRoomTypes WHERE BookingComHotelCode IS NOT NULL AND BookingComHotelCode <> '' ORDER BY 1",
                r => SdlDB.Get<string>(r, "BookingComHotelCode"));
        }
    }
}
