using System;
using System.Collections.Generic;

namespace SPMS2CRS {
    public static class SdhRate {
        /// <summary>An extra that a rate name's package includes.</summary>
        public struct RateValues {
            public string Name;
            public decimal Amount;
            public int PriceMode;
            public int Type;
        }

        /// <summary>The rate name mapped to the channel's rate plan code for that room type; 0 when none.</summary>
        public static int getRateNameID(int pVenueID, string pRateCode, int pProductTypeID, SdlDB.ChannelID pChannel) {
            object value = SdlDB.Scalar("SELECT RateNameID FROM SdRateChannelCodes WHERE VenueID = @venue AND ChannelID = @channel AND RateCode = @code AND ProductTypeID = @type",
                "@venue", pVenueID, "@channel", (int)pChannel, "@code", pRateCode, "@type", pProductTypeID);
            return value == null ? 0 : Convert.ToInt32(value);
        }

        /// <summary>The extras that the rate name's package includes on that date.</summary>
        public static RateValues[] getPackageExtras(int pVenueID, int pRateNameID, DateTime pDate) {
            return SdlDB.Query("SELECT Name, Amount, PriceMode, Type FROM SdPackageExtras WHERE VenueID = @venue AND RateNameID = @rate AND DateFrom <= @date AND DateTo >= @date ORDER BY ExtraID",
                r => new RateValues {
                    Name = SdlDB.Get<string>(r, "Name"),
                    Amount = SdlDB.Get<decimal>(r, "Amount"),
                    PriceMode = SdlDB.Get<int>(r, "PriceMode"),
                    Type = SdlDB.Get<int>(r, "Type")
                }, "@venue", pVenueID, "@rate", pRateNameID, "@date", pDate.ToString("yyyy-MM-dd")).ToArray();
        }

        /// <summary>
        /// Takes each extra's amount (per adult where its price mode is per person) out of the night's
        /// rate, and adds the extra to the reservation's add-ons once for the whole stay.
        /// </summary>
        public static void getExtraProductAmounts(RateValues[] pValues, ref SdlReservation pRes, ref rateInfo pRate) {
            if (pValues == null)
                return;
            int nights = (pRes.DateDeparture - pRes.DateArrival).Days;
            foreach (RateValues extra in pValues) {
                bool perPerson = extra.PriceMode == 2 || extra.PriceMode == 4;
                decimal amount = extra.Amount * (perPerson ? pRes.Adults : 1);
                if (pRate.AmountAfterTax != 0)
                    pRate.AmountAfterTax -= amount;
                else
                    pRate.AmountBeforeTax -= amount;

                if (pRes.AddOns == null)
                    pRes.AddOns = new List<SdlReservation.AddOn>();
                if (!pRes.AddOns.Exists(a => a.name == extra.Name))
                    pRes.AddOns.Add(new SdlReservation.AddOn {
                        name = extra.Name,
                        nights = nights,
                        persons = perPerson ? pRes.Adults : 1,
                        price_per_unit = extra.Amount,
                        totalprice = amount * nights,
                        price_mode = extra.PriceMode,
                        type = extra.Type
                    });
            }
        }
    }
}
