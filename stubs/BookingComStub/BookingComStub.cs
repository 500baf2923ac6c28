// Stand-in for Booking.com's reservation servers, which can't be had here. It serves, on this
// machine, what the service calls: the OTA feeds of new (OTA_HotelResNotif) and of modified and
// cancelled (OTA_HotelResModifyNotif) bookings behind a Basic login, their acknowledgements, and the
// legacy XML reservations summary. Pending bookings are files in one folder, one booking element a
// file; an acknowledged booking's file moves to the folder's "acknowledged" subfolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace BookingComStub {
    public class BookingComStub : IDisposable {
        private const string OTA = "http://www.opentravel.org/OTA/2003/05";
        private readonly HttpListener mListener = new HttpListener();
        private readonly string mFolder;
        private readonly string mUserName;
        private readonly string mPassword;

        /// <param name="pPrefix">where it listens, such as http://127.0.0.1:8925/</param>
        /// <param name="pFolder">the folder of pending booking files</param>
        public BookingComStub(string pPrefix, string pFolder, string pUserName, string pPassword) {
            mListener.Prefixes.Add(pPrefix.EndsWith("/") ? pPrefix : pPrefix + "/");
            mFolder = pFolder;
            mUserName = pUserName;
            mPassword = pPassword;
        }

        public void Start() {
            mListener.Start();
            mListener.BeginGetContext(serve, null);
        }

        private void serve(IAsyncResult pResult) {
            HttpListenerContext context;
            try {
                context = mListener.EndGetContext(pResult);
                mListener.BeginGetContext(serve, null);
            } catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) {
                return;
            }
            try {
                handle(context);
            } catch (Exception) {
                context.Response.Abort();   // the caller went away while it was answered
            }
        }

        public void Dispose() {
            mListener.Close();
        }

        private void handle(HttpListenerContext pContext) {
            string path = pContext.Request.Url.AbsolutePath;
            int status = 200;
            string answer;
            try {
                string body;
                using (StreamReader reader = new StreamReader(pContext.Request.InputStream))
                    body = reader.ReadToEnd();
                if (path == "/hotels/ota/OTA_HotelResNotif" || path == "/hotels/ota/OTA_HotelResModifyNotif") {
                    bool modify = path.EndsWith("ModifyNotif");
                    string element = modify ? "HotelResModify" : "HotelReservation";
                    string list = modify ? "HotelResModifies" : "HotelReservations";
                    string root = modify ? "OTA_HotelResModifyNotif" : "OTA_HotelResNotif";
                    if (pContext.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(mUserName + ":" + mPassword))) {
                        status = 401;
                        answer = "<" + root + "RS xmlns=\"" + OTA + "\"><Errors><Error Message=\"Authorization failed\"/></Errors></" + root + "RS>";
                    } else if (pContext.Request.HttpMethod == "POST") {
                        acknowledge(element, body);
                        answer = "<" + root + "RS xmlns=\"" + OTA + "\"><Success/></" + root + "RS>";
                    } else {
                        answer = "<" + root + "RQ xmlns=\"" + OTA + "\" Target=\"Production\" Version=\"2.001\"><" + list + ">" +
                            string.Concat(pending(element).Select(f => f.Text)) + "</" + list + "></" + root + "RQ>";
                    }
                } else if (path == "/hotels/xml/reservationssummary" && pContext.Request.HttpMethod == "POST") {
                    XmlDocument request = new XmlDocument();
                    request.LoadXml(body);
                    if (request.SelectSingleNode("request/username")?.InnerText != mUserName || request.SelectSingleNode("request/password")?.InnerText != mPassword) {
                        status = 401;
                        answer = "<fault>Authorization failed</fault>";
                    } else {
                        string hotel = request.SelectSingleNode("request/hotel_id")?.InnerText;
                        answer = "<reservations>\n" + string.Concat(pending("reservation").Where(f => f.Xml.DocumentElement == null || f.Xml.SelectSingleNode("reservation/hotel_id")?.InnerText == hotel)
                            .Select(f => f.Text + "\n")) + "</reservations>";
                    }
                } else {
                    status = 404;
                    answer = "<fault>Not found</fault>";
                }
            } catch (Exception ex) {
                status = 500;
                answer = "<fault>" + System.Security.SecurityElement.Escape(ex.Message) + "</fault>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            pContext.Response.StatusCode = status;
            pContext.Response.ContentType = "text/xml; charset=utf-8";
            pContext.Response.ContentLength64 = bytes.Length;
            pContext.Response.OutputStream.Write(bytes, 0, bytes.Length);
            pContext.Response.Close();
        }

        private class Booking {
            public string File;
            public string Text;
            public XmlDocument Xml;
        }

        /// <summary>The folder's booking files whose root element is pElement, in name order.</summary>
        private List<Booking> pending(string pElement) {
            List<Booking> ret = new List<Booking>();
            foreach (string file in Directory.GetFiles(mFolder, "*.xml").OrderBy(f => f, StringComparer.Ordinal)) {
                Booking booking = new Booking { File = file, Text = File.ReadAllText(file), Xml = new XmlDocument() };
                using (XmlReader reader = XmlReader.Create(new StringReader(booking.Text)))
                    if (reader.MoveToContent() != XmlNodeType.Element || reader.LocalName != pElement)
                        continue;
                try {
                    booking.Xml.LoadXml(booking.Text);
                    booking.Text = booking.Xml.DocumentElement.OuterXml;
                } catch (XmlException) {
                    // The channel's XML is not always well-formed: such a file is served as written, to
                    // every hotel, and as its IDs can't be read it is never acknowledged.
                    booking.Xml = new XmlDocument();
                }
                ret.Add(booking);
            }
            return ret;
        }

        /// <summary>The booking's Booking.com reservation ID (ResID_Type 14).</summary>
        private static IEnumerable<string> bookingIDs(XmlDocument pXml) {
            return pXml.GetElementsByTagName("HotelReservationID").Cast<XmlElement>()
                .Where(e => e.GetAttribute("ResID_Source") == "BOOKING.COM" && e.GetAttribute("ResID_Type") == "14")
                .Select(e => e.GetAttribute("ResID_Value"));
        }

        /// <summary>Moves the pending bookings that the acknowledgement names out of the feed.</summary>
        private void acknowledge(string pElement, string pBody) {
            XmlDocument ack = new XmlDocument();
            ack.LoadXml(pBody);
            List<string> ids = bookingIDs(ack).ToList();
            string done = Path.Combine(mFolder, "acknowledged");
            foreach (Booking booking in pending(pElement).Where(b => bookingIDs(b.Xml).Any(ids.Contains))) {
                Directory.CreateDirectory(done);
                File.Copy(booking.File, Path.Combine(done, Path.GetFileName(booking.File)), true);
                File.Delete(booking.File);
            }
        }

        /// <summary>BookingComStub FOLDER [PREFIX [USERNAME:PASSWORD]]: serves until it is stopped.</summary>
        public static void Main(string[] args) {
            if (args.Length < 1) {
                Console.Error.WriteLine("usage: BookingComStub.exe FOLDER [PREFIX] [USERNAME:PASSWORD]");
                Environment.Exit(2);
            }
            string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8925/";
            string[] login = (args.Length > 2 ? args[2] : "integrator:secret").Split(new[] { ':' }, 2);
            Directory.CreateDirectory(args[0]);
            using (BookingComStub stub = new BookingComStub(prefix, args[0], login[0], login[1])) {
                stub.Start();
                Console.WriteLine("Booking.com stand-in on " + prefix + ", serving the booking files in " + Path.GetFullPath(args[0]));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
