/*
 * Runs as a Windows service that polls Booking.com every 30 seconds for new or changed
 * reservations and writes them into the reservation store. Each tick fetches confirmations and
 * then modifications through BookingCom.RetrieveOTAReservation. retrieveBookingComReservations
 * then walks the result venue by venue: cancelled bookings cancel or flag their stored rooms,
 * while other bookings have each room saved and grouped under a master room, and stored rooms
 * missing from the booking are cancelled. saveRes keeps fields from the stored room, fills gaps
 * and charges integrators. Booking.com is notified only while nothing has failed for that venue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using SPMS2CRS;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace WEB2APIBookingComReceive {
    public partial class WEB2APIBookingComReceive : ServiceBase {
        /// <summary>
        /// Set while a poll runs; Timer_Elapsed checks it so that a tick which finds a poll already
        /// running returns without starting another.
        /// </summary>
        private bool mBusy = false;
        public WEB2APIBookingComReceive() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            SdlDB.APIWriteLog(-1, new Exception("Service Started (Booking.Com Receive)"), SdlDB.LogType.BookingComAPI);

            // The timer is held only by a local, and OnStop does not stop it. Each tick runs on a
            // thread-pool thread.
            System.Timers.Timer time = new System.Timers.Timer();
            time.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            // 30000 ms, so a poll is attempted every 30 seconds; Enabled and Start both switch on
            // the same timer.
            time.Interval = 30000;
            time.Enabled = true;
            time.Start();
        }
        protected override void OnStop() {
            SdlDB.APIWriteLog(-1, new Exception("Service Stopped (Booking.Com Receive)"), SdlDB.LogType.BookingComAPI);
        }

        /// <summary>
        /// Reads the per-venue last-poll time stored under HKLM SOFTWARE\Lordalia\CRS in a value
        /// named BookingComLastPoll plus the venue ID, e.g. BookingComLastPoll12 for venue 12. When
        /// the value is absent, it returns the current time.
        /// </summary>
        private static DateTime getBookingComLastPoll(int venueID) {
            DateTime ret = DateTime.Now;

            // The key is opened for writing and created when missing, so both this method and
            // setBookingComLastPoll need write access to HKLM.
            RegistryKey lordaliaKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lordalia\CRS", true);
            if (lordaliaKey == null) lordaliaKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lordalia\CRS");
            if (lordaliaKey != null) {
                object value = lordaliaKey.GetValue("BookingComLastPoll" + venueID.ToString());
                if (value != null) {
                    ret = Convert.ToDateTime(value);
                }
                lordaliaKey.Close();
            }
            return ret;
        }
        /// <summary>
        /// Writes the time under the same per-venue value name that getBookingComLastPoll reads; a
        /// DateTime is stored in its string form and read back through Convert.ToDateTime.
        /// </summary>
        private static void setBookingComLastPoll(int venueID, DateTime nextPoll) {
            RegistryKey lordaliaKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lordalia\CRS", true);
            if (lordaliaKey == null) lordaliaKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lordalia\CRS");
            if (lordaliaKey != null) {
                lordaliaKey.SetValue("BookingComLastPoll" + venueID.ToString(), nextPoll);
                lordaliaKey.Close();
            }
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            if (mBusy) return;
            mBusy = true;
            // The flag is reset after every poll because retrieveReservations catches its own
            // exceptions.
            retrieveReservations();
            mBusy = false;
        }

        private void retrieveReservations() {
            try {
                // Confirmations are processed before modifications, and each call catches its own
                // exceptions, so a failure in one still lets the other run.
                retreiveBookingComResers("confirmation");
                retreiveBookingComResers("modification"); 
            } catch (Exception ex) {
                SdlDB.APIWriteLog(-1, ex, SdlDB.LogType.BookingComAPI);
            }
        }
        /// <summary>
        /// Fetches reservations of type pType together with the venues they belong to, and
        /// processes them only when the fetch reports success; pType is passed on for the
        /// notification back to Booking.com.
        /// </summary>
        public static void retreiveBookingComResers(string pType) {
            try {
                List<SdlReservation> reservations = null;
                List<SdlVenues.APIVenue> lVenues = null;
                if (BookingCom.RetrieveOTAReservation(pType, ref reservations, out lVenues)) {
                    retrieveBookingComReservations(lVenues, reservations, true, pType);
                }
            } catch (Exception ex) {
                SdlDB.APIWriteLog(-1, ex, SdlDB.LogType.BookingComAPI);
            }
        }
        /// <summary>
        /// Handles each venue in turn, taking only the reservations with that venue's ID. Rooms of
        /// one booking share a WebResNumber and are matched to stored rooms by RoomReservationID.
        /// </summary>
        private static void retrieveBookingComReservations(List<SdlVenues.APIVenue> pVenues, List<SdlReservation> newReservations, bool IsOTA, string pType = "") {
            if(newReservations == null || newReservations.Count <= 0 || pVenues == null || pVenues.Count <= 0) {
                return;
            }
            for(int i = 0; i < pVenues.Count; i++) {
                try {
                    // Set by any unsaved room or failed transaction cancel, and never reset
                    // between bookings of the same venue. One failure therefore stops the
                    // notification for that booking and for every later one in this venue.
                    bool failed = false;

                    // Booking numbers already saved in this venue. The first entry of a booking
                    // saves all of its rooms, so later entries with that number are skipped.
                    List<string> savedWebResNumbers = new List<string>();

                    if(newReservations != null && newReservations.Count > 0) {
                        List<string> notifiedOTA = new List<string>();

                        for(int j = 0; j < newReservations.Count; j++) {
                            if(newReservations[j].VenueID != pVenues[i].VenueID)
                                continue;

                            // A cancelled or null status always goes through, even for a number
                            // already saved, because only the save branch adds numbers to
                            // savedWebResNumbers.
                            if(newReservations[j].ReservationStatus == null || newReservations[j].ReservationStatus.Contains("cancelled") || !savedWebResNumbers.Contains(newReservations[j].WebResNumber)) {
                                if(newReservations[j].ReservationStatus != null && newReservations[j].ReservationStatus.Contains("cancelled")) {
                                    //Find all bookings against that ResNumber
                                    if(string.IsNullOrEmpty(newReservations[j].WebResNumber))
                                        continue;

                                    // Loads every stored room of the booking on the Booking.com
                                    // channel, so a cancellation covers all of its rooms.
                                    List<SdlReservation> res = SdlReservation.GetReservationsByWebResNum(newReservations[j].VenueID, SdlDB.ChannelID.BookingCom, newReservations[j].WebResNumber);
                                    if(res != null && res.Count > 0) {
                                        int ActiveUserID = -1;
                                        for(int k = 0; k < res.Count; k++) {
                                            JObject jActivityLog = new JObject();
                                            JObject jActivityNote = new JObject();
                                            bool bNote = false;

                                            // Rooms already marked no-show are left as they are
                                            // and are not saved again.
                                            if(res[k].NoShow) {
                                                if(IsOTA && !notifiedOTA.Contains(res[k].WebResNumber)) {
                                                    notifiedOTA.Add(res[k].WebResNumber);
                                                }
                                                continue;
                                            }
                                            // Where cancelling is allowed, the venue's
                                            // SaveCancelAsNoShow setting chooses between flagging
                                            // the room as a no-show and cancelling its
                                            // transactions and deactivating it. Otherwise only the
                                            // remark is added.
                                            if(WEB2API.Functions.CanCancelBooking(res[k], SdlDB.LogType.BookingComAPI)) {
                                                //Cancel the arrivals
                                                if(pVenues[i].SaveCancelAsNoShow) {
                                                    res[k].NoShow = true;
                                                    // The line break is added only when Remarks already
                                                    // has text: empty Remarks gives the bare note, while
                                                    // "Late arrival" gives "Late arrival" followed by
                                                    // the note on a new line.
                                                    res[k].Remarks += (string.IsNullOrEmpty(res[k].Remarks) ? "" : "\r\n") + "Cancelled From Booking.Com";
                                                } else {
                                                    if(SdlTransaction.CancelAllTransactions(res[k].Row_ReservationID, "Cancelled From Booking.Com", SdlDB.LordaliaUserID, false, false, true)) {
                                                        res[k].IsActive = false;
                                                        res[k].CRS_MustBeCanceled = true;
                                                        res[k].CancelAmendedDate = DateTime.Now;
                                                        res[k].CancelUser = "Booking.Com";
                                                        res[k].CancelReason = "Cancelled From Booking.Com";
                                                    } else {
                                                        // The room is neither saved nor given the cancelled
                                                        // status, and failed blocks the notification.
                                                        failed = true;
                                                        continue;
                                                    }
                                                }
                                            } else {
                                                res[k].Remarks += (string.IsNullOrEmpty(res[k].Remarks) ? "" : "\r\n") + "Cancelled From Booking.Com";
                                            }

                                            // ActiveUserID starts at -1 and is looked up once;
                                            // after a successful lookup, the check short-circuits
                                            // for the booking's remaining rooms. Without a user,
                                            // no log or note is written.
                                            if(ActiveUserID > 0 || WEB2API.Functions.GetInterfaceUserID(res[k].VenueID, SdlDB.LogType.BookingComAPI, ref ActiveUserID)) {
                                                jActivityLog["Description"] = "Booking was cancelled on Booking.com";
                                                jActivityLog["Category"] = "Reservation";
                                                jActivityLog["Tag"] = res[k].ReservationID;
                                                jActivityLog["ActiveUserID"] = ActiveUserID;

                                                jActivityNote["Description"] = "Booking was cancelled on Booking.com";
                                                jActivityNote["DueDate"] = DateTime.Now;
                                                jActivityNote["ReservationID"] = res[k].ReservationID;
                                                jActivityNote["UserID"] = ActiveUserID;
                                                jActivityNote["ContactID"] = res[k].PMSContactID;
                                                jActivityNote["IsReminded"] = false;

                                                bNote = true;
                                            }

                                            // The cancelled status also keeps saveRes from
                                            // charging the room.
                                            res[k].ReservationStatus = "cancelled";
                                            if(!saveRes(res[k], null, pVenues[i])) {
                                                failed = true;
                                            } else {
                                                // The log and note are written only after the room
                                                // saves.
                                                if(bNote) {
                                                    WEB2API.Functions.AddActivityLog(jActivityLog, res[k].VenueID, SdlDB.LogType.BookingComAPI);
                                                    if(jActivityNote != null) WEB2API.Functions.AddNote(jActivityNote, res[k].VenueID, ActiveUserID, SdlDB.LogType.BookingComAPI);
                                                }
                                            }
                                        }
                                    }

                                    // Sent once per cancellation entry, after all its rooms are
                                    // handled, and only when nothing in this venue has failed so
                                    // far.
                                    if(IsOTA && !failed) {
                                        BookingCom.notifyBookingCom(pVenues[i], newReservations[j], pType);
                                    }
                                } else {
                                    int reservationCount = 0;
                                    int masterResID = -1;

                                    string lastName = string.Empty;
                                    string bookingRef = string.Empty;

                                    // Recorded before the rooms are saved, so a later entry of
                                    // this booking is skipped even if a save fails.
                                    savedWebResNumbers.Add(newReservations[j].WebResNumber);

                                    //Find all the bookings against that ResNumber
                                    List<SdlReservation> oldReservations = SdlReservation.GetReservationsByWebResNum(pVenues[i].VenueID, SdlDB.ChannelID.BookingCom, newReservations[j].WebResNumber, true);

                                    for(int k = 0; k < newReservations.Count; k++) {
                                        // Scans the whole list for rooms of the same booking,
                                        // skipping those whose Adults is -2. Each room starts with
                                        // Row_ReservationID -1 and takes the row ID of the stored
                                        // room with the same RoomReservationID, so an unmatched
                                        // room carries no stored row ID.
                                        if(newReservations[k].Adults != -2 && newReservations[k].WebResNumber == newReservations[j].WebResNumber) {
                                            newReservations[k].Row_ReservationID = -1;

                                            SdlReservation oldRes = null;

                                            if(oldReservations != null && oldReservations.Count > 0) {
                                                for(int l = 0; l < oldReservations.Count; l++) {
                                                    if(oldReservations[l].WebResNumber == newReservations[k].WebResNumber && oldReservations[l].RoomReservationID == newReservations[k].RoomReservationID) {
                                                        newReservations[k].Row_ReservationID = oldReservations[l].Row_ReservationID;
                                                        oldRes = oldReservations[l];
                                                        break;
                                                    }
                                                }
                                            }

                                            // The first room that saves becomes the master. For a
                                            // booking with rooms A, B and C, A is saved with
                                            // CRS_GroupID -1; B and C then get A's row ID, and A's
                                            // contact last name as GroupName. If A fails to save,
                                            // B becomes the master.
                                            newReservations[k].CRS_GroupID = masterResID;
                                            newReservations[k].GroupName = (!string.IsNullOrEmpty(lastName) ? lastName : (newReservations[k].Contacts != null && newReservations[k].Contacts.Length > 0 ? newReservations[k].Contacts[0].LastName : string.Empty));

                                            if(saveRes(newReservations[k], oldRes, pVenues[i])) {
                                                reservationCount++;
                                                if(reservationCount == 1) {
                                                    masterResID = newReservations[k].Row_ReservationID;
                                                    lastName = newReservations[k].Contacts[0].LastName;
                                                    bookingRef = newReservations[k].WebResNumber;
                                                }
                                            } else failed = true;

                                            // Removes the matched stored room, saved or not, so only
                                            // rooms that were dropped from the booking remain.
                                            if(oldReservations != null) oldReservations.RemoveAll(existing => existing.Row_ReservationID == newReservations[k].Row_ReservationID);
                                        }
                                    }

                                    // Stored rooms left over here were dropped from the booking;
                                    // each one not marked no-show is cancelled and saved. When
                                    // cancelling its transactions fails, the room stays as it is
                                    // and failed is not set.
                                    if(oldReservations != null && oldReservations.Count > 0) {
                                        foreach(SdlReservation oldRes in oldReservations) {
                                            if(!oldRes.NoShow) {
                                                if(SdlTransaction.CancelAllTransactions(oldRes.Row_ReservationID, "Cancelled From Booking.Com", SdlDB.LordaliaUserID, false, false, true)) {
                                                    oldRes.IsActive = false;
                                                    oldRes.CRS_MustBeCanceled = true;
                                                    oldRes.CancelAmendedDate = DateTime.Now;
                                                    oldRes.CancelUser = "Booking.Com";
                                                    oldRes.CancelReason = "Cancelled From Booking.Com";
                                                    // As for a cancellation, the status stops saveRes
                                                    // from charging the room again.
                                                    oldRes.ReservationStatus = "cancelled";
                                                    if(!saveRes(oldRes, null, pVenues[i])) {
                                                        failed = true;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Runs only when at least two rooms saved, so a one-room
                                    // booking is not grouped.
                                    if(reservationCount > 1 && masterResID > 0 && !string.IsNullOrEmpty(bookingRef)) {
                                        SdlReservation.MakeMasterRoom(masterResID, bookingRef);
                                    }

                                    if(IsOTA && !failed) {
                                        BookingCom.notifyBookingCom(pVenues[i], newReservations[j], pType);
                                    }
                                }
                            }
                        }


                        // Removes this venue's entries from the caller's list, so later venues
                        // scan fewer entries. This step is skipped if the venue throws.
                        if(newReservations != null) newReservations.RemoveAll(oldRes => oldRes.VenueID == pVenues[i].VenueID);
                    }
                } catch(Exception ex) {
                    // An exception stops only the current venue; it is logged with that venue's ID
                    // and the next venue is processed.
                    SdlDB.APIWriteLog(pVenues[i].VenueID, ex, SdlDB.LogType.BookingComAPI);
                }
            }
        }

        public static void retreiveBookingComResers(BookingCom.requestData pData, SdlVenues.APIVenue pVenue) {
            return;
        }

        /// <summary>
        /// Saves one room, carrying over fields from its stored version when pOldRes is given, and
        /// returns the result of newRes.save().
        /// </summary>
        private static bool saveRes(SdlReservation newRes, SdlReservation pOldRes, SdlVenues.APIVenue pVenue) {
            if(pOldRes != null && pOldRes.Row_ReservationID > 0) {
                // The stored ProductID is kept only while the product type is unchanged; a new
                // type keeps the incoming ProductID. The stored ReservationStatusID always
                // replaces the incoming one.
                if(pOldRes.ProductTypeID == newRes.ProductTypeID) {
                    newRes.ProductID = pOldRes.ProductID;
                }
                newRes.ReservationStatusID = pOldRes.ReservationStatusID;
            }
            if(pOldRes != null && pOldRes.ReservationID > 0) {
                newRes.ReservationID = pOldRes.ReservationID;
            }

            // A reservation without contacts is given the contact loaded by con.load(10). If that
            // load fails, it gets a new contact with the last name Unspecified.
            if(newRes.Contacts == null || newRes.Contacts.Length == 0) {
                SdlContact con = new SdlContact();
                SdlDB.WriteLog("No Contacts Recieved - " + newRes.WebResNumber + " !", newRes.VenueID, SdlDB.LogType.BookingComAPI);
                if(!con.load(10)) {
                    SdlDB.WriteLog("Could Not Load Temp Contact - " + newRes.WebResNumber + " !", newRes.VenueID, SdlDB.LogType.BookingComAPI);
                    con = new SdlContact();
                    con.LastName = "Unspecified";
                }
                newRes.addContact(con);
            }

            // AddressCode is cut to its first 10 characters, e.g. a 12-character code keeps
            // characters 1 to 10.
            if(newRes.Contacts != null && newRes.Contacts.Length > 0 && !string.IsNullOrEmpty(newRes.Contacts[0].AddressCode) && newRes.Contacts[0].AddressCode.Length > 10) {
                newRes.Contacts[0].AddressCode = newRes.Contacts[0].AddressCode.Substring(0, 10);
            }

            bool ret = newRes.save();
            // On failure, the log lists the booking details and the first matching reason, checked
            // in this order: venue ID, null contacts, empty contacts, then product ID.
            if(!ret) {
                string error = "Could not save reservation.";
                error += "\n\nLO # : " + newRes.VenueID.ToString();
                error += "\nDate : " + DateTime.Now.ToString();
                error += "\nArrival : " + newRes.DateArrival.ToShortDateString();
                error += "\nDeparture : " + newRes.DateDeparture.ToShortDateString();
                error += "\nWeb Ref # : " + newRes.WebResNumber;
                error += "\nProductID : " + newRes.ProductID.ToString();
                error += "\nProductTypeID : " + newRes.ProductTypeID.ToString();
                error += "\nContact : " + (newRes.Contacts == null || newRes.Contacts.Length == 0 ? "None" : newRes.Contacts[0].getDisplayName());

                if(newRes.VenueID <= 0) {
                    error += "\n\nReason : No LO # specified.";
                } else if(newRes.Contacts == null) {
                    error += "\n\nReason : No contact specified.";
                } else if(newRes.Contacts.Length == 0) {
                    error += "\n\nReason : No contacts specified.";
                } else if(newRes.ProductID <= 0) {
                    error += "\n\nReason : No room specified.";
                }
                SdlDB.APIWriteLog(newRes.VenueID, new Exception(error), SdlDB.LogType.BookingComAPI);
            } else if(newRes.ReservationStatus != null && !newRes.ReservationStatus.Contains("cancelled")) {
                try {
                    // For a room that replaces a stored one, the existing transactions are
                    // cancelled before ChargeIntegrators charges it again.
                    if(pOldRes != null && newRes.Row_ReservationID > 0) {
                        SdlTransaction.CancelAllTransactions(newRes.Row_ReservationID, "Cancelled From Booking.Com", SdlDB.LordaliaUserID, false, false, true);
                    }

                    SdlTransaction.ChargeIntegrators(newRes, pVenue, false);
                } catch(Exception ex) {
                    SdlDB.APIWriteLog(newRes.VenueID, ex, SdlDB.LogType.BookingComAPI);
                }
            }

            return ret;
        }
    }
}
