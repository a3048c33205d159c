/*
 * Exposes two POST actions on a partial Web API controller: one finds stores (user rows) that can
 * serve a customer's address, the other confirms an order's payment. FetchNearbyPincodes takes the
 * country from the address text and uses it to pick a postal-code pattern. It reads every active
 * store for the requested delivery type. Each store is kept either by an exact pincode match or,
 * failing that, by a haversine distance checked against its radius and the caller's range.
 * updatePaymentMode writes the payment method into a per-company order table, then sends the
 * confirmation message on a separate thread so the HTTP response does not wait for it.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using StoryboardAPI.Models;
using StoryboardAPI.Models.MdlWosOnline;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using ems.utilities.Functions;
using MdlOrderDispatchMode = StoryboardAPI.Models.MdlWosOnline.MdlOrderDispatchMode;


namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        /// <summary>
        /// Returns HTTP 200 with status true and the matched stores, which may be an empty list.
        /// Any exception is logged and turned into a 500 with status false.
        /// </summary>
        [HttpPost]
        [ActionName("FetchNearbyPincodes")]
        public async Task<HttpResponseMessage> FetchNearbyPincodes(NearbyPincodeRequest request)
        {
            // The main connection stays open for the whole reader loop, so per-row lookups inside
            // the loop need connections of their own.
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                List<NearbyPincodeResult> nearbyPincodes = new List<NearbyPincodeResult>();
                try
                {
                    // Both values come from the raw address string. For "12 Main Rd, Chennai
                    // 600001, India" the country is "india" and the postal code is "600001".
                    string countryFromAddress = GetCountryFromAddress(request.address);
                    string postalCode = ExtractPostalCode(request.address, countryFromAddress);

                    // With a postal code the filter is forced to ">". Without one, the inclusive
                    // forms are narrowed to their strict forms and a placeholder code is used,
                    // which turns off the pincode branch below.
                    if (!string.IsNullOrEmpty(postalCode))
                    {
                        request.distanceFilter.condition = ">";
                    }
                    else
                    {
                        if (request.distanceFilter.condition == ">=")
                        {
                            request.distanceFilter.condition = ">";
                        }
                        else if (request.distanceFilter.condition == "<=")
                        {
                            request.distanceFilter.condition = "<";
                        }

                        postalCode = "address-not-available";
                    }

                    // Maps the request's delivery type onto the DeliveryType value stored in the
                    // tables: 3 becomes 1, 4 becomes 2, and anything else becomes 0. The query
                    // then accepts stores set to 0 or to the mapped value.
                    int deliveryType = request.deliveryType == 3 ? 1 : (request.deliveryType == 4 ? 2 : 0);

                    string query = @"
                        SELECT 
                            wud.*, 
							IF(wub.DeliveryType = 0, IFNULL(rad.radius_km,0), IFNULL(rad1.radius_km,0)) AS radius_km,
                            IF(wub.DeliveryType = 0, IFNULL(rad.WOut_ET, 0), IFNULL(rad1.W_ET, 0)) AS WOut_ET,
                            IFNULL(rad.W_ET, 0) AS W_ET,
                            IFNULL(rad.P_ET, 0) AS P_ET
                        FROM 
                        /*fenvilix*/dortavex_wos.wos_users_details wud
                        LEFT JOIN /*fenvilix*/dortavex_wos.which_uses_delivery wub 
                            ON wud.user_gid = wub.user_gid AND wub.isactive_wud = 1
                        LEFT JOIN /*fenvilix*/dortavex_wos.wos_radius_setting rad 
                            ON rad.c_code = wud.c_code AND rad.DelType = 0 AND rad.isactive_wrs = 1
							LEFT JOIN /*fenvilix*/dortavex_wos.wos_radius_setting rad1 
                            ON rad1.c_code = wud.c_code AND rad1.DelType = @DeliveryType AND rad1.isactive_wrs = 1
                        WHERE 
                            wub.DeliveryType IN (0, @DeliveryType)
                            AND wud.user_status = 1
                            AND wud.location !=''";
                    MySqlCommand cmd = new MySqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@PostalCode", postalCode);
                    cmd.Parameters.AddWithValue("@DeliveryType", deliveryType);

                    conn.Open();
                    // The reader holds the connection until it is closed after the loop.
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // The store is kept if either its country column or its location column,
                        // lowercased and trimmed, equals the country taken from the address.
                        string storeCountry = reader["country"].ToString().ToLower().Trim();
                        string countryFromGPS = reader["location"].ToString().ToLower().Trim();

                        if (storeCountry != countryFromAddress && countryFromGPS != countryFromAddress)
                        {
                            continue;
                        }
                        if (postalCode != "address-not-available")
                        {
                            // Counts active pincode rows for this store and postal code. The store
                            // is accepted outright only when exactly one such row exists. A count
                            // of 0, or of more than one, falls through to the distance check.
                            string postalMatchQuery = "SELECT COUNT(*) FROM mdl_wos_pincode_setting WHERE isactive_wps = 1 AND pincode = @PostalCode AND user_gid = @UserGID";
                            int postalMatch;
                            // A second connection is opened because the first one is still busy
                            // with the open reader.
                            using (MySqlConnection postalConn = new MySqlConnection(ConnectionString))
                            {
                                MySqlCommand postalCmd = new MySqlCommand(postalMatchQuery, postalConn);
                                postalCmd.Parameters.AddWithValue("@PostalCode", postalCode);
                                postalCmd.Parameters.AddWithValue("@UserGID", reader["user_gid"]);
                                postalConn.Open();

                                // Execute the query to get the count synchronously
                                postalMatch = Convert.ToInt32(postalCmd.ExecuteScalar());
                            }

                            if (postalMatch == 1)
                            {
                                // latitude_status becomes 1 when longitude is non-empty and either
                                // coordinate is made only of letters. All() is true on an empty
                                // string, so an empty latitude next to a filled longitude also
                                // gives 1.
                                int isLongitude_Latitude_unfomret = 0;

                                if (!string.IsNullOrEmpty(reader["longitude"]?.ToString()))
                                {
                                    if (
                                     reader["longitude"].ToString().All(char.IsLetter)
                                     ||
                                     reader["latitude"].ToString().All(char.IsLetter)
                                     )
                                    {
                                        isLongitude_Latitude_unfomret = isLongitude_Latitude_unfomret + 1;
                                    }
                                }

                                nearbyPincodes.Add(new NearbyPincodeResult
                                {
                                    user_gid = reader["user_gid"].ToString(),
                                    WOut_ET = Convert.ToInt32(reader["WOut_ET"]),
                                    user_pincode = Convert.ToInt32(reader["user_pincode"]),
                                    W_ET = Convert.ToInt32(reader["W_ET"]),
                                    c_code = reader["c_code"].ToString(),
                                    latitude_status  = isLongitude_Latitude_unfomret
                                });

                                // A pincode match skips the distance test completely, so these
                                // stores are returned whatever their distance.
                                continue;
                            }
                        }

                        double store_latitude, store_longitude;
                        // Stores whose coordinates do not parse as numbers are dropped at this
                        // point.
                        if (!double.TryParse(reader["latitude"].ToString(), out store_latitude) || !double.TryParse(reader["longitude"].ToString(), out store_longitude))
                        {
                            continue;
                        }

                        // Distance in kilometres from the caller's coordinates to the store,
                        // rounded to two decimals.
                        double result_calculateDistance = CalculateDistance(
                                 request.latitude,
                                 request.longitude,
                                 store_latitude,
                                 store_longitude
                             );

                        // The effective radius is the country's radius setting plus the store's
                        // own radius. For example, 5 km plus 2 km gives 7 km.
                        double Radius_Km = Convert.ToDouble(reader["radius_km"]) + Convert.ToDouble(reader["user_radius"]);
                        if (request.distanceFilter.condition == "<" ? result_calculateDistance < Radius_Km : result_calculateDistance > Radius_Km)
                        {
                            bool isWithinRadius = request.distanceFilter.condition == ">="
              ? result_calculateDistance >= Radius_Km
              : result_calculateDistance <= Radius_Km;

                            if (!isWithinRadius) continue;


                            // Distance_Km measures how far the point lies from the radius edge,
                            // made positive for the chosen side. With condition "<", a distance of
                            // 3 km and a radius of 7 km give 7 − 3 = 4.
                            double Distance_Km = 0;
                            switch (request.distanceFilter.condition)
                            {
                                case ">":
                                    Distance_Km = result_calculateDistance - Radius_Km;
                                    break;
                                case "<":
                                    Distance_Km = result_calculateDistance - Radius_Km;
                                    Distance_Km = Distance_Km * -1;
                                    break;
                                case ">=":
                                    Distance_Km = result_calculateDistance - Radius_Km;
                                    Distance_Km = Distance_Km * -1;
                                    break;
                                case "<=":
                                    Distance_Km = result_calculateDistance - Radius_Km;
                                    break;
                                default:
                                    break;
                            }

                            // For delivery type 4, the store is also dropped when that edge
                            // distance is greater than the store's own radius.
                            if (request.deliveryType == 4)
                            {
                                if (Distance_Km > Convert.ToDouble(reader["user_radius"]))
                                {
                                    continue;
                                }
                            }

                            // The range check includes both ends. With from 0 and to 5, an edge
                            // distance of 4 is kept and 5.01 is not.
                            if (Distance_Km >= Convert.ToDouble(request.distanceFilter.from) && Distance_Km <= Convert.ToDouble(request.distanceFilter.to))
                            {
                                int isLongitude_Latitude_unfomret = 0;

                                if (!string.IsNullOrEmpty(reader["longitude"]?.ToString()))
                                {
                                    if (
                                     reader["longitude"].ToString().All(char.IsLetter)
                                     ||
                                     reader["latitude"].ToString().All(char.IsLetter)
                                     )
                                    {
                                        isLongitude_Latitude_unfomret = isLongitude_Latitude_unfomret + 1;
                                    }
                                }

                                nearbyPincodes.Add(new NearbyPincodeResult
                                {
                                    user_gid = reader["user_gid"].ToString(),
                                    WOut_ET = Convert.ToInt32(reader["WOut_ET"]),
                                    user_pincode = Convert.ToInt32(reader["user_pincode"]),
                                    W_ET = Convert.ToInt32(reader["W_ET"]),
                                    c_code = reader["c_code"].ToString(),
                                    latitude_status = isLongitude_Latitude_unfomret
                                });
                            }
                        }
                    }
                    // The reader is closed here only on the normal path. On an exception,
                    // disposing the connection ends it.
                    reader.Close();

                    return Request.CreateResponse(HttpStatusCode.OK, new
                    {
                        status = true,
                        message_info = nearbyPincodes.Count > 0 ? "Nearby pincodes fetched successfully." : "No nearby pincodes found.",
                        message_data = nearbyPincodes
                    });
                }
                catch (Exception ex)
                {
                    // Only a generic message goes back to the caller. The full exception text goes
                    // to the audit log file.
                    objcmnfunctions.LogForAudit("FetchNearbyPincodes Exception: " + ex, "/WhatsAppOrders/Error/FetchNearbyPincodes.txt");
                    return Request.CreateResponse(HttpStatusCode.InternalServerError, new { status = false, message = "Error" });
                }
            }
        }

        // Function to extract country from the address
        private string GetCountryFromAddress(string address)
        {
            // Blank input gives an empty country, and ExtractPostalCode then returns null for it.
            if (string.IsNullOrWhiteSpace(address))
                return string.Empty;

            // The country is taken to be the last comma-separated part. An address with no commas
            // is treated as a single part.
            var parts = address.Split(',');

            string lastPart = parts.Last().Trim();

            // Remove postal code if present
            lastPart = Regex.Replace(lastPart, @"\b\d{4,6}\b", "").Trim();

            // The result is lowercased so that it can be compared with the lowercased store
            // columns and the switch cases.
            return lastPart.ToLower();
        }

        private string ExtractPostalCode(string address, string country)
        {
            // Returns null for a blank address or country, and the caller treats null as "no
            // postal code".
            if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(country))
                return null;

            country = country.ToLower().Trim();

            Regex regex = null;

            // Each supported country chooses the pattern for its own postal code format. Any
            // country that is not listed returns null, so the caller falls back to distance
            // matching.
            switch (country)
            {
                case "india":
                case "singapore":
                        regex = new Regex(@"\b\d{6}\b");
                        break;

                case "malaysia":
                    regex = new Regex(@"\b\d{5}\b");
                    break;

                case "kuwait":
                    regex = new Regex(@"\b\d{5}\b");
                    break;

                case "uae":
                case "united arab emirates":
                case "qatar":
                case "oman":
                    // These countries usually do not use postal codes explicitly
                    return null;

                case "united kingdom":
                case "uk":
                case "england":
                case "scotland":
                case "wales":
                    // Accepts postcodes in the shape of "AB1 2CD", with or without the space, in
                    // any letter case.
                    regex = new Regex(@"\b([A-Z]{1,2}\d[A-Z\d]?\s?\d[A-Z]{2})\b", RegexOptions.IgnoreCase);
                    break;

                default:
                    return null;
            }

            // Searches the whole address and returns the first match, not only a match in the last
            // part.
            var match = regex.Match(address);
            return match.Success ? match.Value : null;
        }


        /// <summary>
        /// Haversine great-circle distance on a sphere of radius 6371 km, with degrees turned into
        /// radians.
        /// </summary>
        private double CalculateDistance(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * Math.PI / 180;
            double dLon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Result rounded to two decimals. One degree of latitude at the same longitude gives
            // 6371 × π / 180 ≈ 111.19 km.
            return Math.Round(6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)),2);
        }

        //updatePaymentMode
        [HttpPost]
        [ActionName("updatePaymentMode")]
        public HttpResponseMessage updatePaymentMode(MdlOrderDispatchMode values)
        {
            try
            {
                // The schema name is the company code with everything except letters, digits and
                // underscores removed. The text values are escaped with MySqlHelper. The order is
                // marked CONFIRMED and its payment link is set to '-'.
                msSQL = "update "+ Regex.Replace(values.c_code ?? "", @"[^A-Za-z0-9_]", "") + ".otl_trn_tkot set payment_method = '" + MySqlHelper.EscapeString(values.payment_mode ?? "") + "'," +
                    "payment_link = '-',order_status = 'CONFIRMED' where kot_gid = '" + MySqlHelper.EscapeString(values.order_gid ?? "") + "'";
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                // Success means exactly one row was changed. Zero rows, or more than one, is
                // logged as a failure and status stays unchanged.
                if (mnResult == 1)
                {
                    // The request's HttpContext is captured and set again on the new thread,
                    // because HttpContext.Current is not carried over to threads started by hand.
                    HttpContext ctx = HttpContext.Current;
                    // Run asynchronously
                    Thread t = new Thread(() =>
                    {
                        HttpContext.Current = ctx;
                        sendConfirmationMessage(values.order_gid, values.c_code);
                    });
                    // The thread is started and never joined, so the response is sent without
                    // waiting for the confirmation message.
                    t.Start();
                    
                    values.status = true;
                }
                else
                {
                    objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex, "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");

            }
            // Always answers 200 and echoes the input. Callers must check status, which is true
            // only on a single-row update, and message, which is set only when an exception
            // occurs.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

    }
}
