/*
 * Fetches hotel reservations from Booking.com over HTTPS, turns each XML reservation into
 * SdlReservation objects and posts acknowledgements back. RetrieveOTAReservation pulls bookings
 * for all mapped hotels through doWebRequest(pType), cuts the response into per-reservation
 * fragments by string search, matches each fragment to a venue through the room mappings and
 * builds one reservation per RoomStay; notifyBookingCom confirms a booking afterwards.
 * RetrieveReservationsSummary does the same for one venue through the XML summary endpoint.
 * Lookups reparse strings through the getNodes, getNode and getSingleNode helpers, rejected
 * bookings are emailed through sendUndownloadable, and failures are logged through SdlDB rather
 * than thrown.
 */
using SPMS2CRS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Newtonsoft.Json;

namespace WEB2APIBookingComReceive
{
    public class BookingCom
    {
        /// <summary>
        /// XML-API endpoint built once from the configured base address. doWebRequest falls back to
        /// it when no URL is passed, and the summary call passes its own sibling path instead.
        /// </summary>
        private static string mURL = Properties.Settings.Default.BookingComURL + "/hotels/xml/reservations";
        /// <summary>
        /// doWebRequest(pType) reads this endpoint with GET and notifyBookingCom posts to it, both
        /// only when the type is "confirmation".
        /// </summary>
        private static string mOTAURL = Properties.Settings.Default.BookingComURL + "/hotels/ota/OTA_HotelResNotif";
        /// <summary>
        /// Used in place of mOTAURL for every type other than "confirmation", so "modification" and
        /// "cancellation" both read from and acknowledge to this address.
        /// </summary>
        private static string mOTAModifyCancelURL = Properties.Settings.Default.BookingComURL + "/hotels/ota/OTA_HotelResModifyNotif";

        /// <summary>
        /// Builds the auth string for Booking.com
        /// </summary>
        /// <param name="pVenue"></param>
        /// <param name="pHotelCode"></param>
        /// <returns></returns>
        private static string getAuthentication(SdlVenues.APIVenue pVenue, string pHotelCode)
        {
            // Produces the credential elements that doWebRequest places at the front of every
            // non-OTA request body, ahead of the caller's own XML. The password appears here as it
            // is and is masked only when the body is written to the log.
            return "<username>" + pVenue.BookingComUserName + "</username>" +
                   "<password>" + pVenue.BookingComPassword + "</password>" +
                   "<hotel_id>" + pHotelCode + "</hotel_id>";
        }

        /// <summary>
        /// Does a webresponse to Booking.com
        /// </summary>
        /// <param name="pVenue"></param>
        /// <param name="data"></param>
        /// <param name="isOTA"></param>
        /// <param name="pHotelCode"></param>
        /// <param name="pURL"></param>
        /// <returns></returns>
        public static string doWebRequest(SdlVenues.APIVenue pVenue, string data, bool isOTA, string pHotelCode, string pURL = "")
        {
            // Without a hotel code nothing is logged or sent, and the caller receives an empty
            // string, the same value it gets after a failed request.
            if (String.IsNullOrEmpty(pHotelCode))
                return String.Empty;

            string responseFromServer = String.Empty;
            try
            {
                // The XML API carries credentials inside the body, so non-OTA data becomes
                // <request>credentials + data</request>. This makes data non-empty, so every
                // non-OTA call goes out as a POST below.
                if (!isOTA)
                    data = "<request>" + getAuthentication(pVenue, pHotelCode) + data + "</request>";

                // An explicit pURL wins, and an empty one selects the XML reservations endpoint.
                string address = String.IsNullOrEmpty(pURL) ? mURL : pURL;

                // The body is logged with the venue's password element replaced by asterisks, and
                // a body-less GET logs the target address instead. The masking only matches the
                // exact <password>…</password> text that getAuthentication builds.
                if (!String.IsNullOrEmpty(data))
                    SdlDB.WriteLog(data.Replace("<password>" + pVenue.BookingComPassword + "</password>", "<password>*****</password>"), pVenue.VenueID, SdlDB.LogType.APIReceive);
                else
                    SdlDB.WriteLog(address, pVenue.VenueID, SdlDB.LogType.APIReceive);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(address);

                if (isOTA)
                {
                    string login = string.Empty;

                    // OTA calls authenticate by HTTP header. The venue's own user name and
                    // password are used when both are present. Otherwise the channel-wide
                    // integrator codes are loaded, and when those are also incomplete the problem
                    // is logged and the call ends with an empty result before any request is sent.
                    if (string.IsNullOrEmpty(pVenue.BookingComUserName) || string.IsNullOrEmpty(pVenue.BookingComPassword))
                    {
                        RateRule.IntegratorCodes IC = RateRule.GetIntegratorCodes(SdlDB.ChannelID.BookingCom, -1);
                        if (string.IsNullOrEmpty(IC.UserName) || string.IsNullOrEmpty(IC.Password))
                        {
                            SdlDB.APIWriteLog(pVenue.VenueID, new Exception("Username or password empty"), SdlDB.LogType.APIReceive);
                            return string.Empty;
                        }
                        login = IC.UserName + ":" + IC.Password;
                    }
                    else
                    {
                        login = pVenue.BookingComUserName + ":" + pVenue.BookingComPassword;                        
                    }
                    // Basic authentication: the "name:password" text is UTF-8 encoded and then
                    // Base64 encoded, so "u:p" becomes "dTpw" and the header reads "Basic dTpw".
                    request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login)));

                    // An OTA call with no body is a reservation read. It is sent as GET over
                    // HTTP/1.0 without keep-alive, after the process-wide TLS settings have been
                    // applied.
                    if (String.IsNullOrEmpty(data))
                    {
                        OverrideValidation();
                        request.KeepAlive = false;
                        request.ProtocolVersion = HttpVersion.Version10;
                        request.Method = "GET";
                    }                 
                }

                // Any call with a body is posted form-encoded over HTTP/1.0 without keep-alive.
                // ContentLength must be set from the byte array before the request stream is
                // opened.
                if (!string.IsNullOrEmpty(data))
                {
                    OverrideValidation();                    
                    request.ContentType = "application/x-www-form-urlencoded";                
                    request.KeepAlive = false;
                    request.ProtocolVersion = HttpVersion.Version10;                    
                    request.Method = "POST";

                    // The body is encoded as ASCII, one byte per character, so ContentLength
                    // equals the character count of data.
                    byte[] byteArray = Encoding.ASCII.GetBytes(data);
                    request.ContentLength = byteArray.Length;
                    using (Stream dataStream = request.GetRequestStream())
                    {
                        dataStream.Write(byteArray, 0, byteArray.Length);
                    }
                }

                // Reads the whole response as text. The using blocks close the response, the
                // stream and the reader whether or not reading succeeds.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream dataStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(dataStream))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException we)
            {
                // HTTP error statuses arrive here as WebException. The error is logged against the
                // venue, and any attached response is disposed so its connection is released; a
                // failure during disposal is ignored.
                SdlDB.APIWriteLog(pVenue.VenueID, we, SdlDB.LogType.APIReceive);

                try
                {
                    if (we.Response != null)
                        we.Response.Dispose();
                }
                catch { }
            }
            catch (Exception ex)
            {
                SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.APIReceive);
            }
            // Stays empty unless the response was read completely, so callers treat an empty
            // string as nothing received.
            return responseFromServer;
        }

        /// <summary>
        /// Does a webresponse to Booking.com
        /// </summary>
        /// <param name="pType"></param>
        /// <returns></returns>
        public static string doWebRequest(string pType)
        {
            // "confirmation" reads the new-reservations endpoint, and any other value, including a
            // misspelt one, reads the modify endpoint. The trailing "?" is kept even when no query
            // follows.
            string call = string.Empty;
            if (pType == "confirmation")
                call = mOTAURL + "?";
            else
                call = mOTAModifyCancelURL + "?";

            string responseFromServer = string.Empty;
            try
            {
                // The mapped hotel codes are added as one comma-separated query value only when
                // the workgroup check at the end of the class reports true; codes A, B and C give
                // "hotel_ids=A,B,C". Otherwise the request carries no hotel filter.
                if (IsLordaliaPC())
                {                    
                    List<string> pHotelCodes = SdlRoomType.GetBDCHotelCodes();
                    if (!SdlDB.ListIsNullOrEmpty(pHotelCodes))
                    {
                        string pHotelCodesS = string.Empty;
                        // Commas go only between codes, because the separator is added before
                        // every code except the first.
                        for (int i = 0; i < pHotelCodes.Count; i++)
                        {
                            if (!String.IsNullOrEmpty(pHotelCodesS))
                                pHotelCodesS += ",";

                            pHotelCodesS += pHotelCodes[i];
                        }
                        call += "hotel_ids=" + pHotelCodesS;
                    }
                }
                // Logged under venue -1 because this request is not tied to one venue.
                SdlDB.WriteLog(call, -1, SdlDB.LogType.APIReceive);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(call);

                // This overload always authenticates with the channel-wide integrator codes, never
                // with venue credentials, and does not check whether they are empty.
                RateRule.IntegratorCodes IC = RateRule.GetIntegratorCodes(SdlDB.ChannelID.BookingCom, -1);
                string login = IC.UserName + ":" + IC.Password;
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login)));

                OverrideValidation();
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = "GET";

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream dataStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(dataStream))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException we)
            {
                // Same error handling as the venue overload, logged under venue -1; the caller
                // then receives an empty string.
                SdlDB.APIWriteLog(-1, we, SdlDB.LogType.APIReceive);

                try
                {
                    if (we.Response != null)
                        we.Response.Dispose();
                }
                catch { }
            }
            catch (Exception ex)
            {
                SdlDB.APIWriteLog(-1, ex, SdlDB.LogType.APIReceive);
            }
            return responseFromServer;
        }

        //OTA Push Extra functions
        private static bool OnValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Returns true only when the platform found no SSL policy errors for the server
            // certificate and its chain.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static void OverrideValidation()
        {
            // ServicePointManager settings apply to the whole process, not to one request. Calling
            // this before a request therefore also sets the certificate callback above, TLS 1.2 as
            // the only protocol and Expect: 100-continue for every later HTTP connection in the
            // application.
            ServicePointManager.ServerCertificateValidationCallback = OnValidateCertificate;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;
        }

        /// <summary>
        /// Acknowledges one reservation to Booking.com. It builds an OTA notification response that
        /// carries the reservation's identifiers, posts it to the endpoint matching pType and logs
        /// the reply after stripping payment card blocks. The reply is not examined, so a rejected
        /// acknowledgement shows up only in the log.
        /// </summary>
        internal static void notifyBookingCom(SdlVenues.APIVenue pVenue, SdlReservation pRes, string pType)
        {
            //----------Write up Timestamp-----------
            string timestamp = "";

            // Builds an ISO 8601 UTC timestamp by hand, padding each part below 10 with a leading
            // zero. Hour 7, minute 5 and second 30 become "T07:05:30", and the final "Z" marks
            // UTC.
            DateTime localUTCtime = DateTime.UtcNow;
            timestamp += (localUTCtime.Date.Year > 9 ? localUTCtime.Date.Year.ToString() : "0" + localUTCtime.Date.Year.ToString());
            timestamp += "-" + (localUTCtime.Date.Month > 9 ? localUTCtime.Date.Month.ToString() : "0" + localUTCtime.Date.Month.ToString());
            timestamp += "-" + (localUTCtime.Date.Day > 9 ? localUTCtime.Date.Day.ToString() : "0" + localUTCtime.Date.Day.ToString());
            timestamp += "T" + (localUTCtime.Hour > 9 ? localUTCtime.Hour.ToString() : "0" + localUTCtime.Hour.ToString());
            timestamp += ":" + (localUTCtime.Minute > 9 ? localUTCtime.Minute.ToString() : "0" + localUTCtime.Minute.ToString());
            timestamp += ":" + (localUTCtime.Second > 9 ? localUTCtime.Second.ToString() : "0" + localUTCtime.Second.ToString());

            //Designate as UTC
            timestamp += "Z";


            string _resNotif;
            string _hotelRes;
            string _hotelResNotif;

            // The element names of the OTA envelope depend on the type. Confirmations use the
            // reservation names and every other type uses the modify names, matching the endpoint
            // chosen in the call below.
            if (pType == "confirmation")
            {
                _resNotif = "OTA_HotelResNotifRS";
                _hotelRes = "HotelReservation";
                _hotelResNotif = "HotelReservations";
            }
            else
            {
                _resNotif = "OTA_HotelResModifyNotifRS";
                _hotelRes = "HotelResModify";
                _hotelResNotif = "HotelResModifies";
            }

            // The envelope carries three HotelReservationID entries: the web reservation number
            // and the local row ID (source "RT"), both with ResID_Type 14, and the confirmation
            // number with ResID_Type 18.
            string pOTAXSI = "<" + _resNotif + " xmlns=\"http://www.opentravel.org/OTA/2003/05\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.opentravel.org/OTA/2003/05 " + _resNotif + ".xsd\" TimeStamp=\"" + timestamp + "\" Target=\"Production\" Version=\"2.001\"><Success/><" + _hotelResNotif + "><" + _hotelRes + "><ResGlobalInfo><HotelReservationIDs><HotelReservationID ResID_Source=\"BOOKING.COM\" ResID_Value=\"" + pRes.WebResNumber + "\" ResID_Type=\"14\"/><HotelReservationID ResID_Source=\"RT\" ResID_Value=\"" + pRes.Row_ReservationID.ToString() + "\" ResID_Type=\"14\"/><HotelReservationID ResID_Source=\"BOOKING.COM\" ResID_Value=\"" + pRes.Confirmation + "\" ResID_Type=\"18\"/></HotelReservationIDs></ResGlobalInfo></" + _hotelRes + "></" + _hotelResNotif + "></" + _resNotif + ">";
            // isOTA is true, so the envelope is posted as it is with a Basic header. An empty
            // pRes.HotelCode makes doWebRequest return an empty string without sending anything.
            string xml = doWebRequest(pVenue, pOTAXSI, true, pRes.HotelCode, pType == "confirmation" ? mOTAURL : mOTAModifyCancelURL);

            // Each pass cuts from the first "<PaymentCard" to its closing tag and removes that
            // text, so card details are dropped before the reply is written to the log.
            while (xml.Contains("PaymentCard"))
            {
                string data = xml.Substring(xml.IndexOf("<PaymentCard"));
                if (!string.IsNullOrEmpty(data))
                {
                    data = data.Substring(0, data.IndexOf("</PaymentCard>")) + "</PaymentCard>";
                    xml = xml.Replace(data, String.Empty);
                }
            }
            SdlDB.WriteLog(xml, pVenue.VenueID, SdlDB.LogType.APIReceive);
        }


        public struct requestData
        {
            public string HotelID;
            public int BookingID;
            public string Type;
            public int VenueID;
        }

        /// <summary>
        /// This function is called from a form from booking via the SPMS web service
        /// </summary>
        /// <param name="pType"></param>
        /// <param name="pNewReservations"></param>
        /// <param name="pVenues"></param>
        /// <returns></returns>
        public static bool RetrieveOTAReservation(string pType, ref List<SdlReservation> pNewReservations, out List<SdlVenues.APIVenue> pVenues)
        {
            // Both outputs are replaced with new lists. pVenues stays empty unless the feed holds
            // at least one reservation fragment.
            pVenues = new List<SdlVenues.APIVenue>();
            // Reads the whole feed for pType in one GET; the response is parsed only after the
            // card details are stripped below.
            string xml = doWebRequest(pType);
            SdlCountry[] countries = null;
            pNewReservations = new List<SdlReservation>();
            XmlNodeList nodeList;
            XmlDocument xmlDoc;
            SdlReservation pRes = null;

            try
            {
                // An empty feed, whether nothing was pending or the request failed, is reported as
                // success with empty lists.
                if (String.IsNullOrEmpty(xml))
                    return true;

                // Payment card blocks are removed before anything else reads or logs the feed.
                while (xml.Contains("PaymentCard"))
                {
                    string data = xml.Substring(xml.IndexOf("<PaymentCard"));
                    if (!string.IsNullOrEmpty(data))
                    {
                        data = data.Substring(0, data.IndexOf("</PaymentCard>")) + "</PaymentCard>";
                        xml = xml.Replace(data, String.Empty);
                    }
                }

                // An error reply from the service is logged with an "Error :" prefix and treated
                // as an empty result, so the caller still receives true.
                if (xml.Contains("<Error Message"))
                {
                    SdlDB.WriteLog("Error : " + xml, -1, SdlDB.LogType.APIReceive);
                    return true;
                }

                SdlDB.WriteLog(xml, -1, SdlDB.LogType.APIReceive);

                string nodeString = string.Empty;
                ArrayList pNodeList = new ArrayList();

                string lo_res = string.Empty;
                string lo_resNotif = string.Empty;

                // Fragment tag names follow pType: "confirmation" selects HotelReservation inside
                // HotelReservations, and every other type selects HotelResModify inside
                // HotelResModifies.
                if (pType == "confirmation")
                {
                    lo_res = "HotelReservation";
                    lo_resNotif = "HotelReservations";
                }
                else
                {
                    lo_res = "HotelResModify";
                    lo_resNotif = "HotelResModifies";
                }

                if (String.IsNullOrEmpty(lo_res) || String.IsNullOrEmpty(lo_resNotif))
                {
                    SdlDB.WriteLog("Error in pData.Type - " + pType, -1, SdlDB.LogType.APIReceive);
                    lo_res = "HotelReservation";
                    lo_resNotif = "HotelReservations";
                }

                // A feed that is exactly an empty wrapper element, either self-closing or
                // open-close, holds no reservations. Any added whitespace or attribute makes this
                // comparison fail, and the scan below then finds nothing.
                if (xml == "<" + lo_resNotif + " />" || xml == "<" + lo_resNotif + "></" + lo_resNotif + ">")
                    return true;

                // For confirmations the search text ends in ">" so it cannot match the start of
                // the plural wrapper "<HotelReservations". The modify tag needs no such guard,
                // because "<HotelResModify" is not a prefix of "<HotelResModifies", and without
                // ">" it also matches a start tag that carries attributes.
                while (xml.Contains("<" + lo_res + (pType=="confirmation" ? ">" : String.Empty)))
                {
                    int start = xml.IndexOf("<" + lo_res + (pType == "confirmation" ? ">" : String.Empty));
                    // The first closing tag in the remaining text ends the fragment. If it lies at
                    // or before the start, the scan stops and any remaining fragments are ignored.
                    int end = xml.IndexOf("</" + lo_res + ">");

                    if (end - start <= 0)
                        break;

                    // A fragment runs from its start tag to the first closing tag, and that
                    // closing tag is added back. Removing the fragment text (every identical copy)
                    // from xml moves the loop forward, so a feed with two reservations yields two
                    // fragments.
                    nodeString = xml.Substring(start, end - start) + "</" + lo_res + ">";
                    xml = xml.Replace(nodeString, String.Empty);
                    // The repairs run only after the removal, so the exact extracted text could
                    // still be found in xml.
                    nodeString = nodeString.Replace("</</", "</");
                    nodeString = nodeString.Replace("<</", "</"); //Booking.com occasionally mess up the closing tags
                    pNodeList.Add(nodeString);  //Add reservations to a list
                }
                

                // Venues and room mappings are loaded only once a fragment exists. Only venues
                // that have a Booking.com hotel code on some room type and non-null credentials
                // are considered.
                if (pNodeList != null && pNodeList.Count > 0)
                {
                    string where = "WHERE VenueID IN (SELECT VenueID FROM SdRoomTypes (NOLOCK) WHERE BookingComHotelCode IS NOT NULL AND BookingComHotelCode <> '?') AND BookingComUserName IS NOT NULL AND BookingComPassword IS NOT NULL";

                    pVenues = SdlVenues.loadAPIVenues(where);
                    // Room mappings for the Booking.com sync type are loaded once and reused for
                    // every fragment to resolve both hotel codes and room codes.
                    List<SdlRoomType.RoomInfo> roomInfos = SdlRoomType.GetRoomInfos(SdlReservation.SyncType.BOOKING_COM, -1, -1, true);

                    foreach(string node in pNodeList)
                    {
                        // Each fragment starts with a new venue, which stays as created unless a
                        // room mapping with this fragment's hotel code leads to a loaded venue.
                        SdlVenues.APIVenue aVenue = new SdlVenues.APIVenue();

                        xmlDoc = new XmlDocument();

                        try
                        {
                            // A bare "&" in the feed would make LoadXml throw, so every "&" is escaped
                            // first. An entity that is already escaped, such as "&amp;", becomes
                            // "&amp;amp;" and reads back as the literal text "&amp;".
                            xmlDoc.LoadXml(node.Replace("&", "&amp;"));
                            // Counts RoomStay elements anywhere in the fragment. A count of zero,
                            // like the "cancellation" type, marks the booking as cancelled further
                            // down.
                            int roomStayNodes = getNodes(node, "RoomStay").Count;
                            XmlNodeList resIDNodes = getNodes(node, "HotelReservationID");
                            string webRef = String.Empty;
                            string hotelCode = String.Empty;
                            string confNumber = String.Empty;
                            string source = String.Empty;

                            // Sorts the reservation IDs. ResID_Type 18 gives the confirmation
                            // number, and any other entry not from source "RT" gives the web
                            // reference and the hotel code (its ResID_SourceContext). When several
                            // entries qualify, the last one wins. source keeps the first non-empty
                            // ResID_Source seen.
                            for (int idNodeCount = 0; idNodeCount < resIDNodes.Count; idNodeCount++)
                            {
                                if (getSingleNode(resIDNodes[idNodeCount], "@ResID_Type") == "18")
                                    confNumber = getSingleNode(resIDNodes[idNodeCount], "@ResID_Value");
                                else if (getSingleNode(resIDNodes[idNodeCount], "@ResID_Source") != "RT")
                                {
                                    webRef = getSingleNode(resIDNodes[idNodeCount], "@ResID_Value");
                                    hotelCode = getSingleNode(resIDNodes[idNodeCount], "@ResID_SourceContext");
                                }

                                if (String.IsNullOrEmpty(source))
                                    source = getSingleNode(resIDNodes[idNodeCount], "@ResID_Source");
                            }

                            // Without a hotel code the venue cannot be resolved, so a notice is
                            // emailed using the new, unresolved venue and nothing is added for
                            // this fragment.
                            if (String.IsNullOrEmpty(hotelCode))
                            {
                                pRes = new SdlReservation();
                                pRes.HotelCode = hotelCode;
                                pRes.VenueID = aVenue.VenueID;
                                pRes.WebResNumber = webRef;
                                pRes.Confirmation = confNumber;

                                string outstring = string.Empty;
                                string body = string.Empty;

                                outstring += "\nNo Hotel number specified.";

                                body += "\n\nThe reason for this was :" + outstring;

                                sendUndownloadable(aVenue, pRes, body, hotelCode);
                            }
                            else
                            {

                                // Venue resolution takes the first room mapping whose hotel code
                                // matches and then the loaded venue with that mapping's VenueID. A
                                // later mapping with the same hotel code is never consulted.
                                for (int x = 0; x < roomInfos.Count; x++)
                                {
                                    if (roomInfos[x].HotelCode == hotelCode)
                                    {
                                        for (int y = 0; y < pVenues.Count; y++)
                                        {
                                            if (pVenues[y].VenueID == roomInfos[x].VenueID)
                                            {
                                                aVenue = pVenues[y];
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }

                                // An unresolved venue is only logged, not emailed, and the
                                // fragment is skipped.
                                if (aVenue.VenueID <= 0)
                                {
                                    SdlDB.APIWriteLog(-1, new Exception("Could not load Venue with hotelcode : " + hotelCode), SdlDB.LogType.APIReceive);
                                    continue;
                                }

                                // A fragment with no RoomStay, or any fragment read as
                                // "cancellation", becomes a bare reservation with only IDs and the
                                // status "cancelled". It is added without checkResInfo, so it
                                // needs no room, dates or guests.
                                if (roomStayNodes == 0 || pType == "cancellation")
                                {
                                    try
                                    {
                                        pRes = new SdlReservation();
                                        pRes.HotelCode = hotelCode;
                                        pRes.VenueID = aVenue.VenueID;
                                        pRes.WebResNumber = webRef;
                                        pRes.Confirmation = confNumber;
                                        pRes.ReservationStatus = "cancelled";
                                        pNewReservations.Add(pRes);
                                        continue;
                                    }
                                    catch (Exception ex)
                                    {
                                        SdlDB.WriteLog("Could not load cancelled reservation! " + ex.Message, aVenue.VenueID, SdlDB.LogType.APIReceive);
                                        continue;
                                    }
                                }
                                // Fragments that reach this point have rooms. "confirmation" and
                                // any unknown type give "new", and "modification" gives
                                // "modified".
                                string status = String.Empty;
                                switch (pType)
                                {
                                    case "confirmation":
                                        status = "new";
                                        break;
                                    case "modification":
                                        if (roomStayNodes == 0)
                                            status = "cancelled";
                                        else
                                            status = "modified";
                                        break;
                                    case "cancellation":
                                        status = "cancelled";
                                        break;
                                    default:
                                        status = "new";
                                        break;
                                }


                                // Without a web reference the booking cannot be identified later,
                                // so it is reported by email and not added.
                                if (String.IsNullOrEmpty(webRef))
                                {
                                    pRes = new SdlReservation();
                                    pRes.HotelCode = hotelCode;
                                    pRes.VenueID = aVenue.VenueID;
                                    pRes.WebResNumber = webRef;
                                    pRes.Confirmation = confNumber;
                                    pRes.ReservationStatus = status;
                                    string outstring = string.Empty;
                                    string body = string.Empty;

                                    if (String.IsNullOrEmpty(webRef))
                                        outstring += "\nNo reservation number specified.";

                                    body += "\n\nThe reason for this was :" + outstring;

                                    sendUndownloadable(aVenue, pRes, body, hotelCode);
                                }
                                else
                                {
                                    // Each RoomStay becomes its own SdlReservation sharing the web
                                    // reference, confirmation number and status, and the rooms are
                                    // told apart by a RoomReservationID taken from the stay's
                                    // IndexNumber. A booking with three rooms yields three
                                    // reservations.
                                    for (int stayIndex = 0; stayIndex < roomStayNodes; stayIndex++)
                                    {
                                        nodeList = xmlDoc.GetElementsByTagName("RoomStay");

                                        // A missing or attribute-less RoomStay at this index is
                                        // reported and skipped, and the other rooms of the booking
                                        // are still processed.
                                        if (nodeList == null || nodeList.Count <= 0 || nodeList[stayIndex] == null || nodeList[stayIndex].Attributes == null)
                                        {
                                            string outstring = string.Empty;
                                            string body = string.Empty;

                                            if (nodeList == null || nodeList.Count <= 0 || nodeList[stayIndex] == null || nodeList[stayIndex].Attributes == null)
                                                outstring += "\nNo RoomStays specified.";

                                            body += "\n\nThe reason for this was :" + outstring;

                                            sendUndownloadable(aVenue, pRes, body, hotelCode);
                                            continue;
                                        }

                                        // The paths below are XPath from the root of this single
                                        // RoomStay's XML, so they start with "RoomStay/".
                                        string NODE = nodeList[stayIndex].OuterXml;
                                        string webRoomRef = getSingleNode(NODE, "RoomStay/@IndexNumber", false);

                                        pRes = new SdlReservation();
                                        pRes.addContact(new SdlContact());
                                        pRes.WebResNumber = webRef;
                                        pRes.HotelCode = hotelCode;
                                        pRes.ReservationStatus = status;
                                        pRes.Confirmation = confNumber;

                                        pRes.RoomReservationID = webRoomRef;
                                        string bookingComRoomCode = getSingleNode(NODE, "RoomStay/RoomTypes/RoomType/@RoomTypeCode", false);

                                        #region GuestCount
                                        // ProductTypeID comes from the first mapping with both the
                                        // same room code and the same hotel code. With no match it
                                        // keeps its initial value, and checkResInfo later rejects
                                        // the room.
                                        for (int j = 0; j < roomInfos.Count; j++)
                                        {
                                            if (roomInfos[j].RoomCode == bookingComRoomCode && roomInfos[j].HotelCode == hotelCode)
                                            {
                                                pRes.ProductTypeID = roomInfos[j].ProductTypeID;
                                                break;
                                            }
                                        }
                                        try
                                        {
                                            // Each GuestCount is read. AgeQualifyingCode 10 sets
                                            // Adults, 8 sets Child1, a missing code also sets
                                            // Adults and any other code is ignored; for example,
                                            // code 10 with Count 2 gives two adults. A later
                                            // GuestCount with the same code overwrites the earlier
                                            // count instead of adding to it.
                                            XmlNodeList guestCounts = getNodes(NODE, "GuestCount");

                                            if (guestCounts != null)
                                            {
                                                foreach (XmlNode guestCountNode in guestCounts)
                                                {
                                                    var ageQualifyingCode = getSingleNode(guestCountNode, "@AgeQualifyingCode");
                                                    short qCode = Convert.ToInt16(!String.IsNullOrEmpty(ageQualifyingCode) ? ageQualifyingCode : "0");
                                                    string guestCount = getSingleNode(guestCountNode, "@Count");


                                                    if (qCode != 0)
                                                    {
                                                        //AgeCategoryCode corresponds to the AgeQualifyingCode
                                                        if (qCode == 10)
                                                            pRes.Adults = Convert.ToInt16(!String.IsNullOrEmpty(guestCount) ? guestCount : "0");
                                                        if (qCode == 8)
                                                            pRes.Child1 = Convert.ToInt16(!String.IsNullOrEmpty(guestCount) ? guestCount : "0");
                                                    }
                                                    else
                                                        pRes.Adults = Convert.ToInt16(!String.IsNullOrEmpty(guestCount) ? guestCount : "0");
                                                }
                                            }
                                            else
                                                pRes.Adults = 0; /*default */
                                        }
                                        catch (Exception ex)
                                        {
                                            SdlDB.APIWriteLog(aVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                        }
                                        #endregion

                                        #region Rate

                                        pRes.ChannelID = (int)SdlDB.ChannelID.BookingCom;
                                        pRes.VenueID = aVenue.VenueID;
                                        try
                                        {
                                            // Commission is stored only where SaveCommissions
                                            // allows it, and only from the first
                                            // CommissionPayableAmount. Amount is divided by 10 to
                                            // the power DecimalPlaces (2 when absent), so Amount
                                            // 1550 with 2 places gives 15.50, and
                                            // CommissionDeducted is set.
                                            if (SdlVenueChannel.SaveCommissions(pRes.ChannelID, pRes.VenueID))
                                            {
                                                XmlNodeList commNodes = getNodes(NODE, "CommissionPayableAmount");
                                                if (commNodes != null && commNodes.Count > 0)
                                                {
                                                    string amount = getSingleNode(commNodes[0], "@Amount");
                                                    string decimalplaces = getSingleNode(commNodes[0], "@DecimalPlaces");

                                                    if (!String.IsNullOrEmpty(amount))
                                                    {
                                                        double holder = Convert.ToDouble(amount, CultureInfo.GetCultureInfo("en"));
                                                        int dp = 2;
                                                        // A DecimalPlaces value that does not parse leaves
                                                        // dp at 0, because TryParse writes 0 on failure, so
                                                        // the amount is then used unscaled.
                                                        if (!String.IsNullOrEmpty(decimalplaces))
                                                            Int32.TryParse(decimalplaces, out dp);

                                                        pRes.CommissionAmount = Convert.ToDecimal(holder / Math.Pow(10, dp));
                                                        pRes.CommissionDeducted = true;
                                                    }
                                                }
                                            }

                                            // Each RoomRate becomes one rateInfo. The amount is
                                            // taken in this order: Base after tax, Total after
                                            // tax, Base before tax, Total before tax. It is
                                            // divided by 10 to the power DecimalPlaces (Base
                                            // first, then Total, then 2), so 45000 with 2 places
                                            // gives 450.00.
                                            XmlNodeList rateNodes = getNodes(NODE, "RoomRate");

                                            DateTime minDate = DateTime.MinValue;   //First date in stay 
                                            DateTime maxDate = DateTime.MinValue;   //Last date in stay   

                                            //Booking.com are starting to only provide a daily rate for nights not booked together...  
                                            DateTime holdDate = DateTime.MinValue;  //The date of the previous entry - usually same as arrive date

                                            for (int k = 0; k < rateNodes.Count; k++)
                                            {
                                                rateInfo pRate = new rateInfo();
                                                string date = getSingleNode(rateNodes[k], "@EffectiveDate");
                                                string rateid = getSingleNode(rateNodes[k], "@RatePlanCode");

                                                string amt = getSingleNode(rateNodes[k], "Rates/Rate/Base/@AmountAfterTax");
                                                string holder = getSingleNode(rateNodes[k], "Rates/Rate/Base/@DecimalPlaces");
                                                if (String.IsNullOrEmpty(holder))
                                                    holder = getSingleNode(rateNodes[k], "Rates/Rate/Total/@DecimalPlaces");

                                                int dec = 2;
                                                if (!String.IsNullOrEmpty(holder))
                                                    dec = Convert.ToInt32(holder);

                                                if (String.IsNullOrEmpty(amt))
                                                    amt = getSingleNode(rateNodes[k], "Rates/Rate/Total/@AmountAfterTax");

                                                // A before-tax figure is stored, in AmountBeforeTax,
                                                // only when no after-tax figure exists; the other
                                                // amount field keeps its initial value.
                                                if (String.IsNullOrEmpty(amt))
                                                {
                                                    string amtpre = getSingleNode(rateNodes[k], "Rates/Rate/Base/@AmountBeforeTax");
                                                    if (String.IsNullOrEmpty(amtpre))
                                                        amtpre = getSingleNode(rateNodes[k], "Rates/Rate/Total/@AmountBeforeTax");
                                                    pRate.AmountBeforeTax = Convert.ToDecimal(!String.IsNullOrEmpty(amtpre) ? amtpre : "0", CultureInfo.GetCultureInfo("en")) / Convert.ToDecimal(Math.Pow(10, dec));
                                                }
                                                else
                                                    pRate.AmountAfterTax = Convert.ToDecimal(!String.IsNullOrEmpty(amt) ? amt : "0", CultureInfo.GetCultureInfo("en")) / Convert.ToDecimal(Math.Pow(10, dec));

                                                // A date of at least 10 characters is read as
                                                // yyyy-MM-dd from its first 10 characters. A missing
                                                // or short date on a later rate takes the day after
                                                // the previous rate's date, so undated rates count
                                                // as consecutive nights. A short date on the first
                                                // rate leaves holdDate at DateTime.MinValue.
                                                if (date.Length >= 10)
                                                    holdDate = DateTime.ParseExact(date.Substring(0, 10), "yyyy-MM-dd", null);
                                                else
                                                {
                                                    if (k > 0)
                                                        holdDate = holdDate.AddDays(1);
                                                }

                                                pRate.EffectiveDate = holdDate;

                                                // Arrival is the earliest effective date and
                                                // departure is the day after the latest. Rates for
                                                // nights D, D+1 and D+2 give arrival D and departure
                                                // D+3, and rates listed out of order give the same
                                                // result.
                                                if (k == 0)
                                                {
                                                    minDate = pRate.EffectiveDate;
                                                    maxDate = minDate.AddDays(1);
                                                }
                                                else
                                                {
                                                    if (pRate.EffectiveDate < minDate)
                                                        minDate = pRate.EffectiveDate;
                                                    if (pRate.EffectiveDate >= maxDate)
                                                        maxDate = pRate.EffectiveDate.AddDays(1);
                                                }
                                                
                                                #region find product extras
                                                // The rate plan comes from the first rate whose code
                                                // maps to a positive RateNameID. Later rates retry
                                                // only while the ID is still not positive, and a
                                                // failed lookup is logged so the next rate can try
                                                // again.
                                                if(pRes.RateNameID <= 0)
                                                {
                                                    try
                                                    {
                                                        if(!string.IsNullOrEmpty(rateid))                                                      
                                                            pRes.RateNameID = SdhRate.getRateNameID(aVenue.VenueID, rateid, pRes.ProductTypeID, SdlDB.ChannelID.BookingCom);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        SdlDB.APIWriteLog(aVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                                    }
                                                }

                                                // The per-day price is the first positive figure
                                                // seen. The after-tax amount is preferred, with the
                                                // before-tax amount used when after tax is zero.
                                                if(pRes.PricePerDayUnit <= 0)
                                                    pRes.PricePerDayUnit = pRate.AmountAfterTax == 0 ? pRate.AmountBeforeTax : pRate.AmountAfterTax;
                                                #endregion

                                                pRes.RateDetails.Add(pRate);
                                            }

                                            // With no RoomRate elements both dates stay
                                            // DateTime.MinValue, and the room is reported further
                                            // down.
                                            pRes.DateArrival = minDate;
                                            pRes.DateDeparture = maxDate;

                                            try
                                            {
                                                SdhRate.RateValues[] values = null;

                                                // Package extras are fetched once with today's date
                                                // and applied to every rate. Each updated rateInfo
                                                // is written back at its index, because it is passed
                                                // by ref and its changes must land in the list.
                                                if (pRes.RateNameID > 0)
                                                {
                                                    values = SdhRate.getPackageExtras(aVenue.VenueID, pRes.RateNameID, DateTime.Now);

                                                    for (int i = 0; i < pRes.RateDetails.Count; i++)
                                                    {
                                                        rateInfo pRate = pRes.RateDetails[i];

                                                        SdhRate.getExtraProductAmounts(values, ref pRes, ref pRate);

                                                        pRes.RateDetails[i] = pRate;
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                SdlDB.APIWriteLog(aVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                            }

                                            //Save add on days
                                            if (pRes.AddOns != null && pRes.AddOns.Count > 0)
                                            {
                                                // Add-ons already attached, for example by
                                                // getExtraProductAmounts, are rebuilt so that each
                                                // one carries the stay length in nights; arrival D
                                                // and departure D+3 give 3.
                                                List<SdlReservation.AddOn> tempAddons = pRes.AddOns;
                                                pRes.AddOns = new List<SdlReservation.AddOn>();
                                                for (int j = 0; j < tempAddons.Count; j++)
                                                {
                                                    SdlReservation.AddOn temp = tempAddons[j];
                                                    temp.nights = (pRes.DateDeparture - pRes.DateArrival).Days;

                                                    pRes.AddOns.Add(temp);
                                                }
                                            }

                                            // A room with no usable arrival or departure is
                                            // emailed with the missing fields named and then
                                            // skipped, so it never reaches checkResInfo.
                                            if (pRes.DateArrival == DateTime.MinValue || pRes.DateDeparture == DateTime.MinValue)
                                            {
                                                string outstring = string.Empty;
                                                string body = string.Empty;

                                                if (pRes.DateArrival == DateTime.MinValue)
                                                    outstring += "\nNo Date Arrival specified.";
                                                if (pRes.DateDeparture == DateTime.MinValue)
                                                    outstring += "\nNo Date Departure specified.";

                                                body += "\n\nThe reason for this was :" + outstring;
                                                sendUndownloadable(aVenue, pRes, body, hotelCode);
                                                continue;
                                            }

                                            try
                                            {
                                                // The room total comes from RoomStay/Total after
                                                // tax, scaled by its DecimalPlaces (2 when absent).
                                                // A missing total becomes 0.
                                                string total = getSingleNode(NODE, "RoomStay/Total/@AmountAfterTax", false);   
                                                string holder = getSingleNode(NODE, "RoomStay/Total/@DecimalPlaces", false);
                                                int dec = 2;
                                                if (!String.IsNullOrEmpty(holder))
                                                    dec = Convert.ToInt32(holder);

                                                pRes.AccommodationTotal = Convert.ToDecimal(!String.IsNullOrEmpty(total) ? total : "0", CultureInfo.GetCultureInfo("en")) / Convert.ToDecimal(Math.Pow(10, dec));

                                                pRes.DepositTotal = 0;

                                                // Deposit details come from the first
                                                // DepositPayments element anywhere in the whole
                                                // reservation, so every room of a multi-room booking
                                                // gets the same deposit and payment flags.
                                                rateNodes = getNodes(node, "DepositPayments");

                                                if (rateNodes != null && rateNodes.Count > 0)
                                                {
                                                    string txt = getSingleNode(rateNodes[0].OuterXml, "Text", ReturnType.InnerText, false);
                                                    // A payment text that names both the payout type and
                                                    // a virtual credit card, in any letter case, marks
                                                    // the booking as paid by virtual card.
                                                    if (!String.IsNullOrEmpty(txt) && txt.ToLower().Contains("payout type:") && txt.ToLower().Contains("virtual credit card"))
                                                        pRes.HasVirtualCardPayment = true;

                                                    if (!String.IsNullOrEmpty(txt))
                                                    {
                                                        // These two exact, case-sensitive phrases mark the
                                                        // booking as prepaid. The Guarantee check further
                                                        // down can also set PrePaid.
                                                        if (txt.Contains("Payment via Booking.com") || txt.Contains("payment_on_Booking.com"))
                                                            pRes.ReservationStatusID = (int)SdlReservation.Status.PrePaid;
                                                    }

                                                    // DepositDue is the first AmountPercent Amount
                                                    // scaled by its DecimalPlaces (2 when absent). An
                                                    // Amount that does not parse as a decimal leaves
                                                    // DepositDue untouched.
                                                    rateNodes = getNodes(rateNodes[0].OuterXml, "AmountPercent");

                                                    if (rateNodes != null && rateNodes.Count > 0)
                                                    {
                                                        string holdervalue = getSingleNode(rateNodes[0], "@Amount");
                                                        string pDecimal = getSingleNode(rateNodes[0], "@DecimalPlaces");

                                                        decimal bdcPaymentAmount;
                                                        if (!String.IsNullOrEmpty(holdervalue) && decimal.TryParse(holdervalue, out bdcPaymentAmount))
                                                        {
                                                            dec = 2;
                                                            if (!String.IsNullOrEmpty(pDecimal))
                                                                dec = Convert.ToInt32(pDecimal);

                                                            pRes.DepositDue = bdcPaymentAmount / Convert.ToDecimal(Math.Pow(10, dec));
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                SdlDB.APIWriteLog(aVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            SdlDB.APIWriteLog(aVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                        }
                                        #endregion

                                        #region Guests
                                        // Remarks are rebuilt here for each room. The company
                                        // address, payment details, comments, special requests and
                                        // flags are then appended in that order.
                                        pRes.Remarks = string.Empty;
                                        string addy = string.Empty;
                                        try
                                        {
                                            List<SdlContact> contacts = new List<SdlContact>();
                                            SdlContact mainContact = new SdlContact();

                                            // Profiles are read from the booking-wide
                                            // ResGlobalInfo, so every room of the booking receives
                                            // the same profile contacts. Its inner XML is wrapped
                                            // again so that it parses as one document.
                                            string profiles = getSingleNode(node, "ResGlobalInfo", ReturnType.InnerXML, false);
                                            nodeList = getNodes("<ResGlobalInfo>" + profiles + "</ResGlobalInfo>", "ProfileInfo");

                                            for (int profNO = 0; profNO < nodeList.Count; profNO++)
                                            {
                                                SdlContact cont = new SdlContact();

                                                string holder = nodeList[profNO].InnerXml;
                                                // Only the first Profile inside each ProfileInfo is
                                                // read, cut out by string position. A ProfileInfo
                                                // without a complete Profile is skipped.
                                                int pos1 = holder.IndexOf("<Profile");
                                                int pos2 = holder.IndexOf("</Profile>");

                                                if (pos2 - pos1 > 0)
                                                {
                                                    holder = holder.Substring(pos1, pos2 - pos1) + "</Profile>";

                                                    string data = getSingleNode(holder, "Profile", ReturnType.InnerXML, false);
                                                    // A UniqueID Type other than 1 is treated as a
                                                    // company profile, whose details go to Remarks
                                                    // instead of a contact. A missing Type counts as a
                                                    // guest.
                                                    string profileType = getSingleNode(nodeList[profNO], "UniqueID/@Type");   //1 - guest, 19(AccountInfo) - company
                                                    if (string.IsNullOrEmpty(profileType))
                                                        profileType = "1";

                                                    if (profileType != "1")
                                                    {

                                                        #region CUSTOMER
                                                        XmlNodeList adrNodes = getNodes(data, "AddressLine");
                                                        // Company details form a block in Remarks. It starts
                                                        // with "Address Details - ", then the company name
                                                        // followed by " :", each address line on its own
                                                        // line, the postal code and the city each on a new
                                                        // line, and finally the province and the country.
                                                        pRes.Remarks += pRes.Remarks == string.Empty ? "Address Details - " : Environment.NewLine + "Address Details - ";

                                                        string holdervalue = getSingleNode(data, "CompanyName", ReturnType.InnerText, false);
                                                        pRes.Remarks += !String.IsNullOrEmpty(holdervalue) ? holdervalue + " :" : String.Empty;

                                                        for (int i = 0; i < adrNodes.Count; i++)
                                                        {
                                                            if (i == 0)
                                                                addy = adrNodes[i] != null && adrNodes[i].InnerXml != null ? adrNodes[i].InnerXml : string.Empty;
                                                            else
                                                                addy = adrNodes[i] != null && adrNodes[i].InnerXml != null ? " " + adrNodes[i].InnerXml : string.Empty;

                                                            if (!String.IsNullOrEmpty(addy))
                                                                pRes.Remarks += Environment.NewLine + addy;
                                                        }

                                                        pRes.Remarks += getSingleNode(data, "PostalCode", ReturnType.InnerText, true);
                                                        pRes.Remarks += getSingleNode(data, "CityName", ReturnType.InnerText, true);

                                                        // Province and country come from the company address
                                                        // path. For South Africa the state code is turned
                                                        // into a province name, and a known country name
                                                        // follows on its own line. Country names come from
                                                        // SdlCountries, with the countries array shared by
                                                        // every lookup in this call.
                                                        string state = getSingleNode(data, "CompanyInfo/AddressInfo/StateProv/@StateCode", false);
                                                        holdervalue = SdlCountries.GetCountryName(getSingleNode(data, "CompanyInfo/AddressInfo/CountryName/@Code", false), ref countries);

                                                        if (!String.IsNullOrEmpty(state))
                                                        {
                                                            if (!String.IsNullOrEmpty(holdervalue))
                                                            {
                                                                // The province line comes from the state code, named
                                                                // through getProvinceName for South Africa, and the
                                                                // country name is then appended on its own line.
                                                                pRes.Remarks += Environment.NewLine + (holdervalue != "South Africa" ? state : getProvinceName(state));
                                                                pRes.Remarks += Environment.NewLine + holdervalue;
                                                            }
                                                            else
                                                                pRes.Remarks += Environment.NewLine + state;
                                                        }
                                                        else if (!String.IsNullOrEmpty(holdervalue))
                                                            pRes.Remarks += Environment.NewLine + holdervalue;

                                                        pRes.Remarks += getSingleNode(data, "PostalCode", ReturnType.InnerText, true);
                                                        #endregion

                                                    }
                                                    else
                                                    {
                                                        #region GUEST
                                                        // Guest profiles become contacts. Names, title and
                                                        // e-mail use inner XML, so any child markup stays in
                                                        // the text.
                                                        string firstName = getSingleNode(data, "GivenName", ReturnType.InnerXML, false);
                                                        string lastName = getSingleNode(data, "Surname", ReturnType.InnerXML, false);
                                                        cont.FirstName = firstName;
                                                        cont.LastName = lastName;
                                                        cont.Title = getSingleNode(data, "NamePrefix", ReturnType.InnerXML, false);

                                                        //Number//
                                                        XmlNodeList numNodes = getNodes(data, "Telephone");
                                                        for (int i = 0; i < numNodes.Count; i++)
                                                        {
                                                            string telTech = getSingleNode(numNodes[i], "@PhoneTechType");

                                                            // PhoneTechType picks the field: 0 (or missing) and
                                                            // 1 set the work number, 3 the fax and 5 the mobile.
                                                            // Other types are ignored, and a later number of the
                                                            // same type overwrites an earlier one. A non-numeric
                                                            // type throws, which ends guest processing for this
                                                            // room through the catch below.
                                                            switch (Convert.ToInt16(!String.IsNullOrEmpty(telTech) ? telTech : "0"))
                                                            {
                                                                case 0: //Other
                                                                    cont.TellWork = getSingleNode(numNodes[i], "@PhoneNumber");
                                                                    break;

                                                                case 1: //Voice
                                                                    cont.TellWork = getSingleNode(numNodes[i], "@PhoneNumber");
                                                                    break;

                                                                case 3: //Fax
                                                                    cont.FaxHome = getSingleNode(numNodes[i], "@PhoneNumber");
                                                                    break;

                                                                case 5: //Mobile
                                                                    cont.Cell = getSingleNode(numNodes[i], "@PhoneNumber");
                                                                    break;
                                                            }
                                                        }

                                                        cont.Email = getSingleNode(data, "Email", ReturnType.InnerXML, false);

                                                        //Address//
                                                        numNodes = getNodes(data, "AddressLine");
                                                        string addressLine = string.Empty;

                                                        // Address lines are joined with single spaces, so
                                                        // lines L1 and L2 give "L1 L2", and each piece is
                                                        // appended to whatever cont.Address already holds.
                                                        for (int i = 0; i < numNodes.Count; i++)
                                                        {
                                                            if (i == 0)
                                                                addressLine = numNodes[i].InnerXml != null ? numNodes[i].InnerXml : string.Empty;
                                                            else
                                                                addressLine = numNodes[i].InnerXml != null ? " " + numNodes[i].InnerXml : string.Empty;

                                                            cont.Address += addressLine;
                                                        }

                                                        cont.AddressCity = getSingleNode(data, "CityName", ReturnType.InnerXML, false);
                                                        cont.AddressCode = getSingleNode(data, "PostalCode", ReturnType.InnerXML, false);

                                                        // The country is named from the customer address
                                                        // code. A South African state code is converted by
                                                        // getProvinceName, and any other country keeps the
                                                        // raw state code.
                                                        cont.AddressCountry = SdlCountries.GetCountryName(getSingleNode(data, "Customer/Address/CountryName/@Code", false), ref countries);

                                                        string prov = getSingleNode(data, "Customer/Address/StateProv/@StateCode", false);
                                                        cont.AddressProvince = cont.AddressCountry == "South Africa" ? getProvinceName(prov) : prov;

                                                        if (String.IsNullOrEmpty(cont.LastName) && !String.IsNullOrEmpty(firstName) && !String.IsNullOrEmpty(lastName))
                                                        {
                                                            cont.FirstName = firstName;
                                                            cont.LastName = lastName;
                                                        }

                                                        cont.LastName = SdlReservation.SetLastName(cont.FirstName, cont.LastName);

                                                        // A guest is kept only when the last name is not
                                                        // empty, and the first guest kept becomes the main
                                                        // contact.
                                                        if (!String.IsNullOrEmpty(cont.LastName))
                                                        {
                                                            contacts.Add(cont);
                                                            if (contacts.Count == 1)
                                                                mainContact = cont;
                                                        }
                                                        #endregion
                                                    }
                                                }
                                            }

                                            // Each guest referenced by this RoomStay's ResGuestRPH
                                            // is then looked up among all ResGuest elements of the
                                            // booking by a matching ResGuestRPH.
                                            XmlNodeList guestRPHNodes = getNodes(NODE, "ResGuestRPH");
                                            for (int profilenumber = 0; profilenumber < guestRPHNodes.Count; profilenumber++)
                                            {
                                                string profilerph = getSingleNode(guestRPHNodes[profilenumber], "@RPH");
                                                nodeList = getNodes(node, "ResGuest");

                                                for (int guestCount = 0; guestCount < nodeList.Count; guestCount++)
                                                {
                                                    if (getSingleNode(nodeList[guestCount], "@ResGuestRPH") == profilerph)
                                                    {
                                                        //found corresponding guest
                                                        SdlContact cont = new SdlContact();
                                                        string lastName = getSingleNode(nodeList[guestCount].InnerXml, "Surname", ReturnType.InnerText, false);
                                                        string firstName = getSingleNode(nodeList[guestCount].InnerXml, "GivenName", ReturnType.InnerText, false);
                                                        bool nameDuplicate = false;
                                                        // A guest whose trimmed first and last name equals
                                                        // that of an already collected contact is not added
                                                        // again.
                                                        foreach (SdlContact contact in contacts)
                                                        {
                                                            if (contact.FirstName.Trim() + " " + contact.LastName.Trim() == firstName.Trim() + " " + lastName.Trim())
                                                            {
                                                                nameDuplicate = true;
                                                                break;
                                                            }
                                                        }

                                                        if (!nameDuplicate)         //if a duplicate name don't add - already added from profile//
                                                        {
                                                            // With no given name, a surname that contains a
                                                            // space is split at its first space, so "X Y Z"
                                                            // gives first name "X" and last name "Y Z". A
                                                            // surname without a space stays the last name.
                                                            if (String.IsNullOrEmpty(firstName))
                                                            {
                                                                int pos = lastName.IndexOf(" ");
                                                                if (pos > 0)
                                                                {
                                                                    cont.FirstName = lastName.Substring(0, pos);
                                                                    cont.LastName = lastName.Substring(pos + 1);
                                                                }
                                                                else
                                                                    cont.LastName = lastName;
                                                            }
                                                            else
                                                            {
                                                                cont.FirstName = firstName;
                                                                cont.LastName = lastName;
                                                            }

                                                            if (!String.IsNullOrEmpty(cont.LastName))
                                                                contacts.Add(cont);
                                                        }
                                                    }
                                                }
                                            }

                                            // Contacts[0] is the main contact, and the collected
                                            // contacts follow from index 1, so a found main
                                            // contact appears at both 0 and 1. With nothing
                                            // collected, the array holds only the new, empty
                                            // contact created at the start of this block.
                                            pRes.Contacts = new SdlContact[contacts.Count + 1];
                                            pRes.Contacts[0] = mainContact;
                                            for (int x = 0; x < contacts.Count; x++)
                                            {
                                                pRes.Contacts[x + 1] = contacts[x];
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            SdlDB.APIWriteLog(aVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                        }
                                        #endregion

                                        #region Payment
                                        // The guarantee type is mapped by getPaymentType and
                                        // appended to Remarks, and "CC/DC/Voucher" also marks the
                                        // booking as prepaid.
                                        string pmtType = getPaymentType(getSingleNode(NODE, "RoomStay/Guarantee/@GuaranteeType", false));

                                        pRes.Remarks += !String.IsNullOrEmpty(pmtType) ? Environment.NewLine + "Payment Details :" + Environment.NewLine + pmtType : String.Empty;

                                        if (pmtType == "CC/DC/Voucher")
                                            pRes.ReservationStatusID = (int)SdlReservation.Status.PrePaid;

                                        #endregion

                                        #region Comments
                                        // Every Comment text in the booking-wide ResGlobalInfo is
                                        // appended, each on a new line once Remarks already has
                                        // content.
                                        XmlNode globalInfoNode = getNode(node, "ResGlobalInfo");

                                        if (globalInfoNode != null)
                                        {
                                            XmlNodeList commentNodes = getNodes(globalInfoNode.OuterXml, "Comment");

                                            if (commentNodes != null && commentNodes.Count > 0)
                                            {
                                                for (int i = 0; i < commentNodes.Count; i++)
                                                {
                                                    pRes.Remarks += getSingleNode(commentNodes[i].OuterXml, "Text", ReturnType.InnerText, !String.IsNullOrEmpty(pRes.Remarks));
                                                }
                                            }
                                        }
                                        #endregion

                                        #region Services

                                        try
                                        {
                                            // AddOns may already hold package extras from the rate
                                            // section, and services and taxes are appended after
                                            // them.
                                            if (pRes.AddOns == null)
                                                pRes.AddOns = new List<SdlReservation.AddOn>();

                                            nodeList = getNodes(node, "Service");

                                            for (int i = 0; i < nodeList.Count; i++)
                                            {
                                                // Services apply to the whole booking. ID 5000 holds
                                                // special requests, whose texts are appended to
                                                // Remarks each on a new line. Every other service
                                                // becomes an add-on through getAddon and is kept
                                                // only with a name and a positive unit price.
                                                if (getSingleNode(nodeList[i], "@ID") == "5000")
                                                {
                                                    XmlNodeList SpecialNodes = getNodes(nodeList[i].InnerXml, "SpecialRequest");
                                                    for (int j = 0; j < SpecialNodes.Count; j++)
                                                    {
                                                        string name = getSingleNode(SpecialNodes[j].InnerXml, "Text", ReturnType.InnerXML, true);

                                                        if (!string.IsNullOrEmpty(name))
                                                            pRes.Remarks += name;
                                                    }
                                                }
                                                else
                                                {
                                                    SdlReservation.AddOn serve = getAddon(nodeList[i], (pRes.DateDeparture - pRes.DateArrival).Days);

                                                    if (!string.IsNullOrEmpty(serve.name) && serve.price_per_unit > 0)         //no value if still equay to default 0          - ignore
                                                        pRes.AddOns.Add(serve);
                                                }
                                            }

                                            //Grab taxes
                                            nodeList = getNodes(node, "Tax");
                                            // Taxes also apply to the whole booking. getSingleNode
                                            // reads "Code", "Amount" and "DecimalPlaces" as
                                            // attribute names because these paths contain no "@",
                                            // and a tax with Code 14 is skipped.
                                            for (int taxCount = 0; taxCount < nodeList.Count; taxCount++)
                                            {
                                                if (getSingleNode(nodeList[taxCount], "Code") != "14") //ignore VAT
                                                {
                                                    SdlReservation.AddOn addUp = new SdlReservation.AddOn();

                                                    addUp.name = getSingleNode(nodeList[taxCount].OuterXml, "Text", ReturnType.InnerText, false);

                                                    string tempValue = getSingleNode(nodeList[taxCount], "Amount");
                                                    string tempDecimal = getSingleNode(nodeList[taxCount], "DecimalPlaces");
                                                    decimal parse;
                                                    int it;
                                                    // Amount is scaled by DecimalPlaces, or divided by
                                                    // 100 when DecimalPlaces does not parse, so Amount
                                                    // 250 with 2 places gives 2.50. An Amount that does
                                                    // not parse leaves the price unset.
                                                    if (decimal.TryParse(tempValue, out parse))
                                                    {
                                                        if (int.TryParse(tempDecimal, out it))
                                                            addUp.price_per_unit = parse / (decimal)Math.Pow(10, it);
                                                        else
                                                            addUp.price_per_unit = parse / 100;
                                                    }

                                                    // Nights default to 1, and ChargeFrequency 19 and 21
                                                    // use the stay length instead, for example 3 for
                                                    // arrival D and departure D+3. Codes 12, 19, 20 and
                                                    // 21 set price modes 1, 3, 2 and 4, and any other
                                                    // code leaves the mode unset.
                                                    addUp.nights = 1;

                                                    string chargeFrequency = getSingleNode(nodeList[taxCount], "@ChargeFrequency");
                                                    if (chargeFrequency != null)
                                                    {
                                                        switch (chargeFrequency)
                                                        {
                                                            case "12":      //One - Time
                                                                addUp.price_mode = 1; //Per Stay
                                                                break;
                                                            case "19":      //Per-Night
                                                                addUp.price_mode = 3; //Per Night
                                                                addUp.nights = (pRes.DateDeparture - pRes.DateArrival).Days;
                                                                break;
                                                            case "20":      //Per-Person
                                                                addUp.price_mode = 2;
                                                                break;
                                                            case "21":      //Per-Person-Night
                                                                addUp.price_mode = 4; //Per Person Per Night
                                                                addUp.nights = (pRes.DateDeparture - pRes.DateArrival).Days;
                                                                break;
                                                        }
                                                    }

                                                    // Persons is always this room's adult count,
                                                    // whatever the charge frequency.
                                                    addUp.persons = pRes.Adults;

                                                    if (!string.IsNullOrEmpty(addUp.name) && addUp.price_per_unit > 0)
                                                        pRes.AddOns.Add(addUp);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            SdlDB.APIWriteLog(aVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                        }

                                        // Flag elements add a "flag :" line to Remarks, followed
                                        // by each non-empty name on its own line.
                                        XmlNodeList flagNodes = getNodes(node, "flag");

                                        if (flagNodes != null && flagNodes.Count > 0)
                                        {
                                            pRes.Remarks += "flag :\n";

                                            for (int i = 0; i < flagNodes.Count; i++)
                                            {

                                                string flagName = getSingleNode(flagNodes[i], "@name");
                                                if (!string.IsNullOrEmpty(flagName))
                                                    pRes.Remarks += flagName + "\n";
                                            }
                                        }


                                        #endregion

                                        pRes.InternationalGroundHandler = "Booking.Com";
                                        // BookedByName is the first ResID_Source seen among the
                                        // reservation IDs, or "Booking.Com" when none was present.
                                        pRes.BookedByName = String.IsNullOrEmpty(source) ? pRes.InternationalGroundHandler : source;

                                        // Only rooms that pass checkResInfo are returned; a
                                        // failing room is recorded and reported inside that check.
                                        if (checkResInfo(pRes, aVenue, bookingComRoomCode, hotelCode))
                                            pNewReservations.Add(pRes);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in one fragment, such as XML that still does not parse, is
                            // logged, and the loop moves on to the next fragment.
                            SdlDB.APIWriteLog(-1, ex, SdlDB.LogType.APIReceive);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SdlDB.APIWriteLog(-1, ex, SdlDB.LogType.APIReceive);
            }
            // Always true, even after errors, so callers learn the outcome only from
            // pNewReservations.
            return true;
        }

        /// <summary>
        /// This function makes one of two receive requests required by Lordalia and Booking.com 
        /// As specified here : https://developers.booking.com/connectivity/docs/availability-and-reservations/#retrieveres
        /// </summary>
        /// <param name="pNewReservations"></param>
        /// <param name="pVenue"></param>
        /// <param name="pHotelCode"></param>
        /// <param name="pRoomInfos"></param>
        /// <returns></returns>
        public static bool RetrieveReservationsSummary(ref List<SdlReservation> pNewReservations, SdlVenues.APIVenue pVenue, string pHotelCode, List<SdlRoomType.RoomInfo> pRoomInfos)
        {
            // Summary read for one hotel through the XML API. isOTA is false, so the credential
            // wrapper is posted as the body.
            string xml = doWebRequest(pVenue, string.Empty, false, pHotelCode, Properties.Settings.Default.BookingComURL + "/hotels/xml/reservationssummary");

            // An empty response, which also follows a failed request or a missing hotel code,
            // returns false without touching pNewReservations.
            if (String.IsNullOrEmpty(xml))
                return false;

            while (xml.Contains("PaymentCard"))
            {
                string data = xml.Substring(xml.IndexOf("<PaymentCard"));
                if (!string.IsNullOrEmpty(data))
                {
                    data = data.Substring(0, data.IndexOf("</PaymentCard>")) + "</PaymentCard>";
                    xml = xml.Replace(data, String.Empty);
                }
            }
            SdlDB.WriteLog(xml, pVenue.VenueID, SdlDB.LogType.APIReceive);

            // Only this exact empty-list text, with a single newline, counts as no reservations.
            // Any other empty form falls through, finds no fragment and returns according to the
            // list the caller passed in.
            if (xml.Contains("<reservations>\n</reservations>"))
                return true;

            List<string> pNodeList = new List<string>();
            string nodeString = string.Empty;

            // Fragments are cut out the same way as in RetrieveOTAReservation: from the first
            // <reservation> to the first </reservation>, removed from xml, with the closing tags
            // repaired.
            while (xml.Contains("<reservation>"))
            {
                int start = xml.IndexOf("<reservation>");
                int end = xml.IndexOf("</reservation>");

                if (end - start <= 0)
                    break;

                nodeString = xml.Substring(start, end - start) + "</reservation>";
                xml = xml.Replace(nodeString, String.Empty);
                nodeString = nodeString.Replace("</</", "</");
                nodeString = nodeString.Replace("<</", "</");   //Booking.com occasionally mess up the closing tags
                pNodeList.Add(nodeString);//Add reservations to a list
            }

            if (pNodeList != null && pNodeList.Count > 0)
            {
                // The caller's list is replaced only when at least one fragment exists.
                pNewReservations = new List<SdlReservation>();
                for (int i = 0; i < pNodeList.Count; i++)
                {
                    SdlReservation pRes = new SdlReservation();
                    pRes.addContact(new SdlContact());

                    string bookingComId = getSingleNode(pNodeList[i], "id", ReturnType.InnerText, false);

                    pRes.HotelCode = pHotelCode;
                    pRes.VenueID = pVenue.VenueID;
                    // Summary bookings are marked "Book". Each fragment yields at most one
                    // reservation, built from its first room element only.
                    pRes.ReservationStatus = "Book";

                    // A fragment without an id is emailed and not returned. At that point it
                    // carries only the hotel code, the venue and the status.
                    if (String.IsNullOrEmpty(bookingComId))
                    {
                        string outstring = string.Empty;
                        string body = string.Empty;

                        if (String.IsNullOrEmpty(bookingComId))
                            outstring += "\nNo reservation number specified.";

                        body += "\n\nThe reason for this was :" + outstring;
                        sendUndownloadable(pVenue, pRes, body, pHotelCode);
                    }
                    else
                    {
                        pRes.WebResNumber = bookingComId;

                        // The first customer element supplies the only contact, written to
                        // Contacts[0]. The array is created with one slot only when it is null or
                        // empty.
                        XmlNode customerNode = getNode(pNodeList[i], "customer");
                        if (customerNode != null)
                        {
                            SdlContact cont = new SdlContact();
                            string firstName = getSingleNode(customerNode.OuterXml, "first_name", ReturnType.InnerText, false);
                            string lastName = getSingleNode(customerNode.OuterXml, "last_name", ReturnType.InnerText, false);

                            cont.FirstName = firstName;
                            cont.LastName = SdlReservation.SetLastName(cont.FirstName, lastName);

                            if (pRes.Contacts == null || pRes.Contacts.Length == 0)
                                pRes.Contacts = new SdlContact[1];

                            pRes.Contacts[0] = cont;
                        }

                        XmlNode roomNode = getNode(pNodeList[i], "room");
                        if (roomNode != null)
                        {
                            string arrive = getSingleNode(roomNode.OuterXml, "arrival_date", ReturnType.InnerText, false);
                            string depart = getSingleNode(roomNode.OuterXml, "departure_date", ReturnType.InnerText, false);

                            // Dates are read from the first 10 characters as yyyy-MM-dd, and
                            // shorter or empty text becomes DateTime.MinValue. Either missing date
                            // sends an email instead of returning a reservation.
                            pRes.DateArrival = arrive == "" || arrive.Length < 10 ? DateTime.MinValue : DateTime.ParseExact(arrive.Substring(0, 10), "yyyy-MM-dd", null);
                            pRes.DateDeparture = depart == "" || depart.Length < 10 ? DateTime.MinValue : DateTime.ParseExact(depart.Substring(0, 10), "yyyy-MM-dd", null);

                            if (String.IsNullOrEmpty(arrive) || pRes.DateArrival == DateTime.MinValue || String.IsNullOrEmpty(depart) || pRes.DateDeparture == DateTime.MinValue)
                            {
                                string outstring = string.Empty;
                                string body = string.Empty;

                                if (String.IsNullOrEmpty(arrive) || pRes.DateArrival == DateTime.MinValue)
                                    outstring += "\nNo Arrival date specified.";
                                if (String.IsNullOrEmpty(depart) || pRes.DateDeparture == DateTime.MinValue)
                                    outstring += "\nNo Departure date specified.";

                                body += "\n\nThe reason for this was :" + outstring;

                                sendUndownloadable(pVenue, pRes, body, pHotelCode);
                            }
                            else
                            {
                                string roomId = getSingleNode(roomNode.OuterXml, "id", ReturnType.InnerText, false);

                                if (!String.IsNullOrEmpty(roomId))
                                {
                                    // The product type comes from the first mapping whose room
                                    // code equals the room id, whatever its hotel code, unlike the
                                    // OTA path, which also matches the hotel code.
                                    for (int x = 0; x < pRoomInfos.Count; x++)
                                    {
                                        if (pRoomInfos[x].RoomCode == roomId)
                                        {
                                            pRes.ProductTypeID = pRoomInfos[x].ProductTypeID;
                                            break;
                                        }
                                    }
                                }

                                // Each price element is one night's rate. Its text is read in
                                // English number format without decimal-place scaling, and empty
                                // or zero amounts ("0", "0.00", "0,00") are logged and skipped.
                                XmlNodeList priceNodes = getNodes(roomNode.OuterXml, "price");

                                if (priceNodes != null && priceNodes.Count > 0)
                                {
                                    for (int j = 0; j < priceNodes.Count; j++)
                                    {
                                        rateInfo pRate = new rateInfo();
                                        string date = getSingleNode(priceNodes[j], "@date");
                                        string rateId = getSingleNode(priceNodes[j], "@rate_id");
                                        string amount = priceNodes[j].InnerText;
                                        if (String.IsNullOrEmpty(amount))
                                            SdlDB.APIWriteLog(pVenue.VenueID, new Exception("No amount received for reservation summary.\nWeb reference : " + pRes.WebResNumber), SdlDB.LogType.APIReceive);
                                        else if(amount == "0" || amount == "0.00" || amount == "0,00")
                                            SdlDB.APIWriteLog(pVenue.VenueID, new Exception("Zero amount received for reservation summary.\nWeb reference : " + pRes.WebResNumber), SdlDB.LogType.APIReceive);
                                        else
                                        {
                                            pRate.AmountAfterTax = Convert.ToDecimal(!String.IsNullOrEmpty(amount) ? amount : "0", CultureInfo.GetCultureInfo("en"));


                                            // The rate plan and the per-day price come from the
                                            // first price element only, and only when its amount
                                            // is not zero. Once a rate plan is known, package
                                            // extras are fetched again for every price.
                                            if (j == 0)
                                            {
                                                #region find product extras - single entry due to multiple children - default to first

                                                try
                                                {
                                                    if (!string.IsNullOrEmpty(rateId))
                                                        pRes.RateNameID = SdhRate.getRateNameID(pVenue.VenueID, rateId, pRes.ProductTypeID, SdlDB.ChannelID.BookingCom);
                                                }
                                                catch (Exception ex)
                                                {
                                                    SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                                }
                                                pRes.PricePerDayUnit = pRate.AmountAfterTax;
                                                #endregion
                                            }
                                            try
                                            {
                                                if (pRes.RateNameID > 0)
                                                    SdhRate.getExtraProductAmounts(SdhRate.getPackageExtras(pVenue.VenueID, pRes.RateNameID, DateTime.Now), ref pRes, ref pRate);
                                            }
                                            catch (Exception ex)
                                            {
                                                SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                            }

                                            pRes.RateDetails.Add(pRate); //This may not be correct as the calculations may require other values than Date
                                        }
                                    }
                                }

                                try
                                {
                                    // The room total is the totalprice text. When it is missing or
                                    // zero, the nightly amounts are summed instead, so 100 and 120
                                    // give 220.
                                    string total = getSingleNode(roomNode.OuterXml, "totalprice", ReturnType.InnerText, false);
                                    pRes.AccommodationTotal = Convert.ToDecimal(!String.IsNullOrEmpty(total) ? total : "0", CultureInfo.GetCultureInfo("en"));
                                    if (pRes.AccommodationTotal == 0 && pRes.RateDetails != null && pRes.RateDetails.Count > 0)
                                    {
                                        foreach (rateInfo rate in pRes.RateDetails)
                                        {
                                            pRes.AccommodationTotal += rate.AmountAfterTax;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                                }
                                // Remarks hold only the meal plan text on this path.
                                pRes.Remarks = getSingleNode(roomNode.OuterXml, "meal_plan", ReturnType.InnerText, false);
                                pRes.ChannelID = (int)SdlDB.ChannelID.BookingCom;
                                pRes.InternationalGroundHandler = "Booking.Com";
                                pRes.BookedByName = pRes.InternationalGroundHandler;

                                pRes.VenueID = pVenue.VenueID;
                                try
                                {
                                    pRes.Adults = (short)pRes.Contacts.Length;
                                }
                                finally
                                {
                                    pRes.Adults = 1; /*default */
                                }

                                // Reservations that fail checkResInfo are recorded and reported
                                // inside that check and are left out of the list.
                                if (checkResInfo(pRes, pVenue, roomId, pHotelCode))
                                    pNewReservations.Add(pRes);
                            }
                        }
                        else
                        {
                            // A fragment without a room element is reported by email and not
                            // returned.
                            string outstring = string.Empty;
                            string body = string.Empty;

                            outstring += "\nNo room specified.";

                            body += "\n\nThe reason for this was :" + outstring;

                            sendUndownloadable(pVenue, pRes, body, pHotelCode);
                        }
                    }
                }
            }
            // True only when the list ends up non-empty, which can include reservations the caller
            // passed in when no fragment was found.
            return pNewReservations != null && pNewReservations.Count > 0;
        }

        /// <summary>
        /// Gets the value of a specified node  (xmlDoc.SelectSingleNode(..)), REQUIRES FULL PATH
        /// </summary>
        /// <param name="pXML"></param>
        /// <param name="pPath"></param>
        /// <param name="pNewLine"></param>
        /// <returns></returns>
        private static string getSingleNode(string pXML, string pPath, bool pNewLine)
        {
            // Parses the whole string on each call, escaping every "&" first, and evaluates pPath
            // as XPath from the document root. Only nodes that carry a value, such as attributes,
            // return text; an element's Value is null, so an element path yields an empty string.
            // pNewLine puts a line break before a non-empty result.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(pXML.Replace("&", "&amp;"));
            XmlNode node = xmlDoc.SelectSingleNode(pPath);
            if (node == null || String.IsNullOrEmpty(node.Value))
                return string.Empty;
            return pNewLine ? Environment.NewLine + node.Value : node.Value;
        }

        /// <summary>
        /// Gets the value of a specified node  (xmlDoc.GetElementsByTagName(..)[0]), only takes first node
        /// </summary>
        /// <param name="pXML"></param>
        /// <param name="pNode"></param>
        /// <param name="pType"></param>
        /// <param name="pNewLine"></param>
        /// <returns></returns>
        private static string getSingleNode(string pXML, string pNode, ReturnType pType, bool pNewLine)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(pXML.Replace("&", "&amp;"));
            // Takes the first element with this tag name anywhere in the document. InnerText,
            // InnerXML and Value return its text, its markup or its node value; Value is null for
            // elements, so that choice returns empty. An empty result never gets the line break.
            XmlNodeList nodes = xmlDoc.GetElementsByTagName(pNode);
            if (nodes == null || nodes.Count == 0)
                return string.Empty;

            string holder = string.Empty;
            switch (pType)
            {
                case ReturnType.InnerText:
                    holder = nodes[0].InnerText;
                    if (!String.IsNullOrEmpty(holder))
                        return pNewLine ? Environment.NewLine + holder : holder;
                    break;
                case ReturnType.InnerXML:
                    holder = nodes[0].InnerXml;
                    if (!String.IsNullOrEmpty(holder))
                        return pNewLine ? Environment.NewLine + holder : holder;
                    break;
                case ReturnType.Value:
                    holder = nodes[0].Value;
                    if (!String.IsNullOrEmpty(holder))
                        return pNewLine ? Environment.NewLine + holder : holder;
                    break;
            }
            return string.Empty;
        }

        private static string getSingleNode(XmlNode pXmlNode, string pPath)
        {
            // Works on an already parsed node, with no reparsing. A path containing "@" is XPath
            // relative to pXmlNode, such as "Rates/Rate/Base/@AmountAfterTax". Any other path is
            // taken as an attribute name on pXmlNode itself, so "Code" reads the Code attribute,
            // not a child element.
            if (pXmlNode == null || String.IsNullOrEmpty(pPath))
                return string.Empty;

            if (pPath.Contains("@"))
            {
                XmlNode node = pXmlNode.SelectSingleNode(pPath);
                if (node != null && node.Value != null)
                    return node.Value;
            }
            else
            {
                if (pXmlNode.Attributes[pPath] == null)
                    return string.Empty;
                return pXmlNode.Attributes[pPath].Value;
            }

            return string.Empty;
        }

        private static SdlReservation.AddOn getAddon(XmlNode pNode)
        {
            SdlReservation.AddOn addy = new SdlReservation.AddOn();
            string NODE = "<addon>" + pNode.InnerXml + "</addon>";

            addy.name = getNodes(NODE, "name")[0].InnerText;
            addy.nights = Convert.ToInt32(getNodes(NODE, "nights")[0].InnerText);
            addy.persons = Convert.ToInt32(getNodes(NODE, "persons")[0].InnerText);
            addy.totalprice = Convert.ToDecimal(getNodes(NODE, "totalprice")[0].InnerText);
            addy.price_per_unit = Convert.ToDecimal(getNodes(NODE, "price_per_unit")[0].InnerText);
            addy.price_mode = Convert.ToInt32(getNodes(NODE, "price_mode")[0].InnerText);
            addy.type = Convert.ToInt32(getNodes(NODE, "type")[0].InnerText);
            return addy;
        }

        /// <summary>
        /// This will return a nodelist for a selected node where the node has multiple instances
        /// </summary>
        /// <param name="pXML"></param>
        /// <param name="pNode"></param>
        /// <returns></returns>
        private static XmlNodeList getNodes(string pXML, string pNode)
        {
            // Escapes every "&", parses the string and returns all elements with that tag name at
            // any depth. Each call costs a full parse, and the list stays bound to the new
            // document.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(pXML.Replace("&", "&amp;"));
            return xmlDoc.GetElementsByTagName(pNode);
        }

        /// <summary>
        /// This will return a single node (first occurrence should there be more than one.
        /// </summary>
        /// <param name="pXML"></param>
        /// <param name="pNode"></param>
        /// <returns></returns>
        private static XmlNode getNode(string pXML, string pNode)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(pXML.Replace("&", "&amp;"));
            // Returns the first element with that tag name at any depth, or null when there is
            // none, because the node-list indexer returns null past its end.
            return xmlDoc.GetElementsByTagName(pNode)[0];
        }

        

        /// <summary>
        /// Builds the addon and extra cost object
        /// Besides the usual callout requirements also requires the total number days between arrival and departure
        /// </summary>
        /// <param name="pNode"></param>
        /// <param name="pDays"></param>
        private static SdlReservation.AddOn getAddon(XmlNode pNode, int pDays)
        {
            // Builds an add-on from an OTA Service element: the name from the description table,
            // the pricing mode, a total from Price or ServiceDetails, and a unit price per night
            // when the mode is nightly. A service without ServiceInventoryCode returns an empty
            // add-on, which the caller discards.
            SdlReservation.AddOn addy = new SdlReservation.AddOn();

            //Name
            string name = getSingleNode(pNode, "@ServiceInventoryCode");
            if (!String.IsNullOrEmpty(name))
            {
                // A code without a table entry comes back unchanged, so the name is either the
                // description or the raw code.
                addy.name = getServiceDescription(name); //description
                if (String.IsNullOrEmpty(addy.name))
                {
                    if (!string.IsNullOrEmpty(name))
                        addy.name = name; //if no description to match, use label...
                }
            }
            else
                return addy;

            //Mode
            addy.price_mode = getPriceMode(getSingleNode(pNode, "@ServicePricingType"));

            string amount = string.Empty;
            // Price totals follow the same order as rates: Total after tax, then Base after tax.
            // They are scaled by Total's DecimalPlaces (2 when absent), so 1500 with 2 places
            // gives 15.00.
            if (pNode.InnerXml.Contains("Price"))
            {
                string d = getSingleNode(pNode, "Price/Total/@DecimalPlaces");
                int dec = 2;
                if (!string.IsNullOrEmpty(d))
                    dec = Convert.ToInt32(d);

                amount = getSingleNode(pNode, "Price/Total/@AmountAfterTax");
                if (String.IsNullOrEmpty(amount))
                    amount = getSingleNode(pNode, "Price/Base/@AmountAfterTax");

                if (!String.IsNullOrEmpty(amount))
                    addy.totalprice = Convert.ToDecimal(amount, CultureInfo.GetCultureInfo("en")) / Convert.ToDecimal(Math.Pow(10, dec));
                else
                    addy.totalprice = 0;
            }
            else if (pNode.InnerXml.Contains("ServiceDetails"))
            {
                try
                {
                    // Without a Price element the fee comes from ServiceDetails and is divided by
                    // the guest count (1 when absent), with no decimal scaling, so Fee 200 for
                    // Count 2 gives 100. A count of 0 throws DivideByZeroException, which is
                    // logged while the total keeps its earlier value.
                    string guestCount = getSingleNode(pNode, "ServiceDetails/GuestCounts/GuestCount/@Count");
                    addy.persons = 1;
                    if (!String.IsNullOrEmpty(guestCount))
                        addy.persons = Convert.ToInt32(guestCount);
                        
                    amount = getSingleNode(pNode, "ServiceDetails/Fees/Fee/@Amount");
                    if (!String.IsNullOrEmpty(amount))
                        addy.totalprice = Convert.ToDecimal(amount, CultureInfo.GetCultureInfo("en")) / addy.persons;
                    else
                        addy.totalprice = 0;
                }
                catch (Exception ex)
                {
                    SdlDB.WriteLog(ex, -1, SdlDB.LogType.Error);
                }
            }

            // Modes 3 and 4 spread the total over the stay, so a total of 300 for 3 nights gives
            // 100 per unit. Every other mode is one unit, so price_per_unit equals the total. With
            // a nightly mode, a pDays of 0 makes the division throw, and the exception reaches the
            // caller's catch.
            if (addy.price_mode == 3 || addy.price_mode == 4)
                addy.nights = pDays;
            else
                addy.nights = 1;

            addy.price_per_unit = addy.totalprice / addy.nights;

            return addy;
        }

        /// <summary>
        /// Maps a service inventory code to a readable label. Any code not listed, and null, are
        /// returned unchanged.
        /// </summary>
        public static string getServiceDescription(string pCode)
        {
            if (pCode != null)
            {
                switch (pCode)
                {
                    //Smart Deals
                    case "GF_1":
                        return "Early check in";
                    case "GF_2":
                        return "Free airport shuttle";
                    case "GF_3":
                        return "Free drink upon arrival";
                    case "GF_4":
                        return "Free bike rental";
                    case "GF_5":
                        return "Genius check out +2 hours";
                    case "GF_6":
                        return "Free breakfast";
                    case "GF_7":
                        return "Free parking on availability";
                    case "GF_8":
                        return "Free Wifi";
                    case "1":
                        return "Breakfast";
                    case "2":
                        return "Continental breakfast";
                    case "3":
                        return "American breakfast";
                    case "4":
                        return "Buffet breakfast";
                    case "5":
                        return "Full english breakfast";
                    case "6":
                        return "Lunch";
                    case "7":
                        return "Dinner";
                    case "8":
                        return "Half board";
                    case "9":
                        return "Full board";

                    case "11":
                        return "Breakfast for Children";
                    case "12":
                        return "Continental breakfast for Children";
                    case "13":
                        return "American breakfast for Children";
                    case "14":
                        return "Buffet breakfast for Children";
                    case "15":
                        return "Full english breakfast for Children";
                    case "16":
                        return "Lunch for Children";
                    case "17":
                        return "Dinner for Children";
                    case "18":
                        return "Half board for Children";
                    case "19":
                        return "Full board for Children";
                    case "20":
                        return "WiFi";
                    case "21":
                        return "Internet";
                    case "22":
                        return "Parking space";
                    case "23":
                        return "Extrabed";
                    case "24":
                        return "Babycot";

                    default:
                        return pCode;
                }
            }
            return pCode;
        }

        /// <summary>
        /// A numeric type is returned as its number. Text is matched case-insensitively to 0, 1, 3
        /// or 4, and unknown text, like an empty value, gives 0.
        /// </summary>
        private static int getPriceMode(string pType)
        {
            if (string.IsNullOrEmpty(pType))
                return 0;            //Not Applicable

            int it = 0;
            if (!Int32.TryParse(pType, out it))
            {
                switch (pType.ToLower())
                {
                    case "not applicable":
                        return 0;        
                    case "per stay":
                        return 1;        
                    case "per night":
                        return 3;        
                    case "per person per night":
                        return 4;        
                }
            }
            return it;
        }

        /// <summary>
        /// Turns a state code into a South African province name by case-insensitive substring
        /// search in a fixed order, where the first match wins, so "GAU" gives "Gauteng". A code
        /// that matches none is returned in lower case.
        /// </summary>
        private static string getProvinceName(string province)      //Lookup Booking.com province code
        {
            if (String.IsNullOrEmpty(province))
                return String.Empty;

            province = province.ToLower();
            if (province.Contains("gau"))
                return "Gauteng";
            if (province.Contains("wes"))
                return "Western Cape";
            if (province.Contains("eas"))
                return "Eastern Cape";
            if (province.Contains("nor"))
                return "Northern Cape";
            if (province.Contains("fre"))
                return "Freestate";
            if (province.Contains("mpu"))
                return "Mpumalanga";
            if (province.Contains("nw"))
                return "North West";
            if (province.Contains("kzn"))
                return "Kwazulu Natal";
            if (province.Contains("lim"))
                return "Limpopo";
            return province;     
        }

        /// <summary>
        /// Checks a built reservation before it is returned: the venue, the room code and its
        /// mapping, the web reference and the guest's last name. Each failing check adds a reason
        /// line. On failure the reservation is recorded as undownloadable and emailed, and the
        /// method returns false; an exception inside the check is logged and the method returns
        /// true.
        /// </summary>
        private static bool checkResInfo(SdlReservation pRes, SdlVenues.APIVenue pVenue, string pBookingComRoomCode, string pHotelCode)
        {
            try
            {
                string outstring = string.Empty;
                bool err = false;

                if (pRes.VenueID <= 0)
                {
                    //LO #//
                    err = true;
                    outstring += "\nNo LO # specified.";
                }
                // A room code that is present but mapped to no product type gets its own reason
                // naming the code. A missing code reports only that it is missing.
                if (String.IsNullOrEmpty(pBookingComRoomCode))
                {
                    err = true;
                    outstring += "\nNo room code specified.";
                }
                else if (pRes.ProductTypeID <= 0)
                {
                    err = true;
                    outstring += "\nRoom code does not match any in the Lordalia System - " + pBookingComRoomCode;
                }
                if (String.IsNullOrEmpty(pRes.WebResNumber))
                {
                    err = true;
                    outstring += "\nNo reference specified.";
                }
                // Only Contacts[0] is checked for a last name: the main contact on the OTA path
                // and the customer on the summary path.
                if (pRes.Contacts == null || pRes.Contacts.Length == 0)
                {
                    err = true;
                    outstring += "\nNo Guest Details specified.";
                }
                else if (String.IsNullOrEmpty(pRes.Contacts[0].LastName))
                {
                    err = true;
                    outstring += "\nGuest LastName not specified.";
                }

                if (err)
                {
                    //logging an undownloadable reservation
                    if (String.IsNullOrEmpty(pRes.WebResNumber) || !SdlReservation.IsUndownloadable(pRes.WebResNumber)) //Check that there is no previous entry
                    {
                        // Reached only when there is no web reference or IsUndownloadable does not
                        // yet know it, so a web reference already recorded is neither recorded nor
                        // emailed again.
                        string body = "\n\nLO # : " + pRes.VenueID.ToString();
                        body += "\nHotel Code : " + pHotelCode;
                        body += "\nDate : " + DateTime.Now.ToString();
                        body += "\nArrival : " + pRes.DateArrival.ToShortDateString();
                        body += "\nDeparture : " + pRes.DateDeparture.ToShortDateString();
                        body += "\nWeb Ref # : " + pRes.WebResNumber;
                        body += "\nRoom Code : " + pBookingComRoomCode;
                        body += "\nProductTypeID : " + pRes.ProductTypeID.ToString();
                        body += "\nGuest : " + (pRes.Contacts == null || pRes.Contacts.Length == 0 ? "None" : pRes.Contacts[0].getDisplayName());
                        body += "\n\nThe reason for this was :" + outstring;
                        body += "\n\nNOTE: you must record the reservation manually if it proves a valid reservation as Lordalia has marked this reservation as processed.";

                        // The record is made before sending, and sendUndownloadable handles its
                        // own failures, so the record stays in place even when the email cannot be
                        // sent.
                        pRes.AddToUndownloadables(pHotelCode, pBookingComRoomCode);

                        sendUndownloadable(pVenue, pRes, body, pHotelCode);
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                SdlDB.APIWriteLog(pRes.VenueID, ex, SdlDB.LogType.APIReceive);
            }

            return true;
        }

        /// <summary>
        /// This email notification is sent when a reservation cannot be downloaded
        /// </summary>
        /// <param name="pVenue"></param>
        /// <param name="pRes"></param>
        /// <param name="pBody"></param>
        /// <param name="pHotelCode"></param>
        private static void sendUndownloadable(SdlVenues.APIVenue pVenue, SdlReservation pRes, string pBody, string pHotelCode)
        {
            // Builds the plain-text notice and sends it to the configured API address, with a copy
            // to the venue's admin address when one is set. Any failure, including a malformed
            // address or an SMTP error, is logged and not rethrown, so callers go on with the next
            // reservation.
            try
            {

                // One fixed venue ID never receives these notices.
                if (pVenue.VenueID == 17358)
                    return;

                StringBuilder str = new StringBuilder();

                str.Append("Lordalia was unable to download a reservation to your system received from Booking.com");
                str.Append("\n\nPlease contact Booking.com urgently and supply the following information :");
                str.Append("\n\nName : " + pVenue.Name);
                str.Append("\nLO # : " + pVenue.VenueID.ToString());
                str.Append("\nHotel Code : " + pHotelCode);
                str.Append("\nWeb Ref # : " + pRes.WebResNumber);
                str.Append("\nRoom Reservation ID # : " + pRes.RoomReservationID);
                str.Append(pBody);

                // Line breaks are converted to CRLF after the body is complete, so every "\n" in
                // pBody is converted as well.
                str.Replace("\n", "\r\n");

                MailAddress address = new MailAddress(SdlDB.APIEmail);
                MailMessage message = new MailMessage(new MailAddress("support@helpdesk.example"), address);

                // A bad admin address is logged, and the mail still goes to the main recipient.
                try
                {
                    if (!string.IsNullOrEmpty(pVenue.AdminEmail))
                        message.CC.Add(pVenue.AdminEmail);
                }
                catch (Exception ex)
                {
                    SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.APIReceive);
                }

                message.Subject = "URGENT ATTENTION: Could not retrieve a real-time reservation";
                message.Body = str.ToString();
                message.BodyEncoding = System.Text.Encoding.UTF8;
                message.IsBodyHtml = false;

                // The message and the client are both disposed after the send. The SMTP host and
                // credentials come from SdlDB settings.
                using (message)
                using (SmtpClient client = new SmtpClient
                {
                    Host = SdlDB.APIHost,
                    Credentials = new NetworkCredential(SdlDB.APIUser, SdlDB.APIPass)
                })
                    client.Send(message);
            }
            catch (Exception ex) { SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.APIReceive); }
        }

        private static XmlNode getNode(System.Xml.XmlNameTable pNameTable, System.Xml.XmlNode pNode, string pNodeName)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(pNameTable);
            nsmgr.AddNamespace("nd", "http://www.opentravel.org/OTA/2003/05");
            return pNode.SelectSingleNode("//nd:" + pNodeName, nsmgr);
        }

        /// <summary>
        /// Builds the payment type string
        /// </summary>
        /// <param name="pType"></param>
        /// <returns></returns>
        private static string getPaymentType(string pType)
        {
            // "Profile" is shown as "Account" and "None" as "Cash". Any other guarantee type,
            // including an empty one, passes through unchanged.
            switch (pType)
            {
                case "CC/DC/Voucher": return "CC/DC/Voucher";
                case "Profile": return "Account";
                case "None": return "Cash";
                default:
                    return pType;
            }
        }

        /// <summary>
        /// Selects which text of the first matched element getSingleNode returns.
        /// </summary>
        private enum ReturnType
        {
            Value,
            InnerXML,
            InnerText
        }

        public struct Booking
        {
            public int ResID;
            public string WebResNumber;
        }

        /// <summary>
        /// Queries WMI for the computer system and reports true when its Workgroup matches the
        /// fixed name, ignoring letter case. A WMI failure is logged and yields false, so the feed
        /// request is then sent without a hotel filter.
        /// </summary>
        private static bool IsLordaliaPC()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("Win32_ComputerSystem"));

                string workgroup = string.Empty;
                using (searcher)
                using (ManagementObjectCollection items = searcher.Get())
                foreach (var baseItem in items)
                {
                    ManagementObject mObj = (ManagementObject)baseItem;
                    workgroup = mObj["Workgroup"] as string;
                    if (!string.IsNullOrEmpty(workgroup) && workgroup.ToUpper() == "LORDALIA")
                        break;
                }
                if (!string.IsNullOrEmpty(workgroup) && workgroup.ToUpper() == "LORDALIA")
                    return true;
            }
            catch (Exception ex)
            {
                SdlDB.APIWriteLog(-1, ex, SdlDB.LogType.Error);
            }
            return false;
        }
    }
}
