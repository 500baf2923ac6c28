/*
 * Holds a guest contact as stored in SdContacts: it loads one by key, builds a display name, and
 * defines the per-night rate record that reservations and charges use. Columns drives both
 * SdlDB.Fill and SdlDB.Save.
 */
using System;

namespace SPMS2CRS {
    public class SdlContact {
        public int ContactID;
        public string FirstName = string.Empty;
        public string LastName = string.Empty;
        public string Title = string.Empty;
        public string TellWork = string.Empty;
        public string FaxHome = string.Empty;
        public string Cell = string.Empty;
        public string Email = string.Empty;
        public string Address = string.Empty;
        public string AddressCity = string.Empty;
        public string AddressCode = string.Empty;
        public string AddressCountry = string.Empty;
        public string AddressProvince = string.Empty;

        /// <summary>
        /// Each name must be both a public field here and a column of SdContacts, because Fill and
        /// Save look them up by these strings; ContactID is left out since Save takes it as the
        /// key.
        /// </summary>
        internal static readonly string[] Columns = { "FirstName", "LastName", "Title", "TellWork", "FaxHome", "Cell", "Email", "Address", "AddressCity", "AddressCode", "AddressCountry", "AddressProvince" };

        /// <summary>Loads the stored contact; false when there is none with that ID.</summary>
        public bool load(int pContactID) {
            // The reader callback fills this instance as a side effect, and any matching row makes
            // the result true.
            return SdlDB.Query("SELECT * FROM SdContacts WHERE ContactID = @id", r => {
                ContactID = pContactID;
                SdlDB.Fill(this, r, Columns);
                return true;
            }, "@id", pContactID).Count > 0;
        }

        public string getDisplayName() {
            // Each part is trimmed, then the whole, so a missing part leaves no stray space: first
            // " Ann " and last null give "Ann " and then "Ann".
            return ((FirstName ?? string.Empty).Trim() + " " + (LastName ?? string.Empty).Trim()).Trim();
        }
    }

    /// <summary>One night of a stay and its rate.</summary>
    public struct rateInfo {
        public DateTime EffectiveDate;
        public decimal AmountAfterTax;
        public decimal AmountBeforeTax;
    }
}
