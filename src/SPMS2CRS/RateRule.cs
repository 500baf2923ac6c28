namespace SPMS2CRS {
    public static class RateRule {
        public struct IntegratorCodes {
            public string UserName;
            public string Password;
        }

        /// <summary>The channel's login for a venue, or the channel-wide one for venue -1; empty when none is stored.</summary>
        public static IntegratorCodes GetIntegratorCodes(SdlDB.ChannelID pChannel, int pVenueID) {
            IntegratorCodes ret = new IntegratorCodes { UserName = string.Empty, Password = string.Empty };
            foreach (IntegratorCodes codes in SdlDB.Query("SELECT UserName, Password FROM SdIntegratorCodes WHERE ChannelID = @channel AND VenueID = @venue",
                r => new IntegratorCodes { UserName = SdlDB.Get<string>(r, "UserName"), Password = SdlDB.Get<string>(r, "Password") },
                "@channel", (int)pChannel, "@venue", pVenueID))
                ret = codes;
            return ret;
        }
    }
}
