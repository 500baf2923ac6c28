namespace SPMS2CRS {
    public static class SdlVenueChannel {
        /// <summary>Whether the venue stores the commission of bookings from that channel.</summary>
        public static bool SaveCommissions(int pChannelID, int pVenueID) {
            object value = SdlDB.Scalar("SELECT SaveCommissions FROM SdVenueChannels WHERE ChannelID = @channel AND VenueID = @venue",
                "@channel", pChannelID, "@venue", pVenueID);
            return value != null && System.Convert.ToInt32(value) != 0;
        }
    }
}
