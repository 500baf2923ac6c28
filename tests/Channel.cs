/*
 * Sets each test up with the demo venue in the fresh database that Database builds, a private
 * folder, and a BookingComStub on StubURL that serves the folder's files as the channel's feed.
 * Tests write booking XML there with Drop, run the service or Parse, and use Pending to see
 * whether a file remains, reading its absence as acknowledgement. A static SMTP listener, started
 * once per AppDomain, collects every mail the service sends into a shared list. Each constructor
 * empties that list, and Mails copies it out. The string builders at the end assemble booking XML
 * from the parts a test varies.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SPMS2CRS;

namespace WEB2APIBookingComReceive.Tests {
    /// <summary>
    /// The demo venue in a fresh database, and the Booking.com stand-in in-process, serving the
    /// booking files of its own folder.
    /// </summary>
    public abstract class Channel : Database {
        /// <summary>
        /// A GUID-named folder under the temp path gives each test instance its own; Dispose
        /// deletes it with whatever files remain.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "bdc-" + Guid.NewGuid().ToString("N"));
        private readonly BookingComStub.BookingComStub mStub;

        protected Channel() {
            // The base constructor has already recreated the schema, so the demo rows go into
            // empty tables.
            SdlDB.Execute(Example("demo.sql"));
            Directory.CreateDirectory(Folder);
            // The list is static and shared by all tests, so it is emptied here to limit Mails to
            // the current test; the lock matches the one the SMTP callback takes on its own
            // thread.
            lock (mMails)
                mMails.Clear();
            // StubURL is what the Database static constructor writes into the BookingComURL
            // setting, so the service under test talks to this stub; the user name and password
            // match the ones the demo venue stores.
            mStub = new BookingComStub.BookingComStub(StubURL, Folder, "integrator", "secret");
            mStub.Start();
        }

        public override void Dispose() {
            mStub.Dispose();
            Directory.Delete(Folder, true);
        }

        protected void Drop(string pName, string pXml) {
            File.WriteAllText(Path.Combine(Folder, pName), pXml);
        }

        protected bool Pending(string pName) {
            return File.Exists(Path.Combine(Folder, pName));
        }

        /// <summary>The stored rooms of the example booking, stubs/examples/new-booking.xml.</summary>
        protected static List<SdlReservation> ExampleRooms() {
            return SdlReservation.GetReservationsByWebResNum(101, SdlDB.ChannelID.BookingCom, "4105902353");
        }

        /// <summary>
        /// Written by receive on thread-pool threads and read or cleared by tests, always under a
        /// lock on the list itself.
        /// </summary>
        private static readonly List<string> mMails = new List<string>();

        /// <summary>The mails that reached the tests' SMTP server (127.0.0.1:2526, as the tests' config says).</summary>
        protected static string[] Mails() {
            lock (mMails)
                return mMails.ToArray();
        }

        /// <summary>
        /// Static because the port can be bound only once, so one listener serves every test in the
        /// AppDomain.
        /// </summary>
        private static readonly TcpListener mSmtp = new TcpListener(IPAddress.Loopback, 2526);

        static Channel() {
            mSmtp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mSmtp.Start();
            mSmtp.BeginAcceptTcpClient(receive, null);
            // Stopping the listener makes a pending accept end with ObjectDisposedException, which
            // receive takes as the end of its accept chain.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => mSmtp.Stop();
        }

        /// <summary>Takes one SMTP session's mail, answering every command but DATA and QUIT with 250.</summary>
        private static void receive(IAsyncResult pResult) {
            TcpClient accepted;
            try {
                accepted = mSmtp.EndAcceptTcpClient(pResult);
            } catch (ObjectDisposedException) {
                return;
            }
            using (TcpClient client = accepted)
            using (StreamReader reader = new StreamReader(client.GetStream()))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" }) {
                // Re-armed before this session is served, so another client can connect while this
                // one is still talking.
                mSmtp.BeginAcceptTcpClient(receive, null);
                writer.WriteLine("220 tests");
                string line;
                while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT")) {
                    if (!line.StartsWith("DATA")) {
                        writer.WriteLine("250 OK");
                        continue;
                    }
                    writer.WriteLine("354 go on");
                    StringBuilder mail = new StringBuilder();
                    while ((line = reader.ReadLine()) != "." && line != null)
                        mail.AppendLine(line);
                    // Headers, then the base64 body that the service's UTF-8 mail carries, decoded.
                    string[] parts = mail.ToString().Split(new[] { Environment.NewLine + Environment.NewLine }, 2, StringSplitOptions.None);
                    // The separator matches the line ends AppendLine wrote, and the limit of two
                    // keeps blank lines inside the body; Convert.FromBase64String skips the line
                    // breaks between base64 lines, so the body decodes as one block.
                    lock (mMails)
                        mMails.Add(parts[0] + "\n\n" + Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])));
                    writer.WriteLine("250 OK");
                }
                writer.WriteLine("221 bye");
            }
        }

        /// <summary>What the new-bookings feed turns into reservations, without saving them.</summary>
        protected static List<SdlReservation> Parse() {
            List<SdlReservation> reservations = null;
            List<SdlVenues.APIVenue> venues;
            BookingCom.RetrieveOTAReservation("confirmation", ref reservations, out venues);
            return reservations;
        }

        protected const string Guest = "<ProfileInfo><Profile><Customer><PersonName><GivenName>Ann</GivenName><Surname>Lee</Surname></PersonName></Customer></Profile></ProfileInfo>";

        /// <summary>A booking of the demo hotel, from the pieces a test needs.</summary>
        protected static string Booking(string pID, string pStays, string pMore = "", string pProfiles = Guest) {
            // pID becomes the booking reference; pMore goes between the room stays and the global
            // info, where services are placed; pProfiles replaces the whole profile list.
            return "<HotelReservation><RoomStays>" + pStays + "</RoomStays>" + pMore + "<ResGlobalInfo><HotelReservationIDs><HotelReservationID ResID_Type=\"14\" ResID_Value=\"" + pID +
                "\" ResID_Source=\"BOOKING.COM\" ResID_SourceContext=\"1234567\"/></HotelReservationIDs><Profiles>" + pProfiles + "</Profiles></ResGlobalInfo></HotelReservation>";
        }

        /// <summary>
        /// Two rates on consecutive days, each 100000 with two decimal places, that is 1000.00 a
        /// night.
        /// </summary>
        protected const string Nights = "<RoomRate EffectiveDate=\"2030-05-01\" RatePlanCode=\"RO\"><Rates><Rate><Base AmountAfterTax=\"100000\" DecimalPlaces=\"2\"/></Rate></Rates></RoomRate>" +
            "<RoomRate EffectiveDate=\"2030-05-02\" RatePlanCode=\"RO\"><Rates><Rate><Base AmountAfterTax=\"100000\" DecimalPlaces=\"2\"/></Rate></Rates></RoomRate>";

        /// <summary>A room stay of two nights at 1000.00 for two adults, unless pInner or pRates say otherwise.</summary>
        protected static string Stay(string pIndex, string pRoomCode, string pInner = "<GuestCounts><GuestCount AgeQualifyingCode=\"10\" Count=\"2\"/></GuestCounts>", string pRates = Nights) {
            return "<RoomStay IndexNumber=\"" + pIndex + "\"><RoomTypes><RoomType RoomTypeCode=\"" + pRoomCode + "\"/></RoomTypes><RoomRates>" + pRates + "</RoomRates>" + pInner + "</RoomStay>";
        }
    }
}
