using System;

namespace SPMS2CRS {
    public class SdlCountry {
        public string Code;
        public string Name;
    }

    public static class SdlCountries {
        /// <summary>
        /// The English name of an ISO 3166-1 alpha-2 code, empty when unknown. The countries table is
        /// loaded into pCountries when it is null, so one list serves a whole batch.
        /// </summary>
        public static string GetCountryName(string pCode, ref SdlCountry[] pCountries) {
            if (String.IsNullOrEmpty(pCode))
                return string.Empty;
            if (pCountries == null)
                pCountries = SdlDB.Query("SELECT Code, Name FROM SdCountries",
                    r => new SdlCountry { Code = SdlDB.Get<string>(r, "Code"), Name = SdlDB.Get<string>(r, "Name") }).ToArray();
            SdlCountry country = Array.Find(pCountries, c => String.Equals(c.Code, pCode, StringComparison.OrdinalIgnoreCase));
            return country == null ? string.Empty : country.Name;
        }
    }
}
