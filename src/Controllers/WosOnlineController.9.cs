/*
 * Finds post offices near an address through a Google Places text search and stores the nearby
 * postal codes, each with an H3 cell, in a per-company pincode table. It also records a payment
 * request and then, on background threads, creates a Razorpay or Stripe payment link and passes it
 * to sendpayment. raisepayment starts paymentcreatepaymentlink on a new thread, and that method
 * starts sendpayment on another one, so the HTTP response is sent before any link exists. msSQL,
 * mnResult and objOdbcDataReader2 are instance fields in the payment methods but locals in
 * Getpincode.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using QRCoder;
using StoryboardAPI.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Security;
using static StoryboardAPI.Controllers.LoginController;
using StoryboardAPI.Models.MdlWosOnline;
using MdlWosOnline = StoryboardAPI.Models.MdlWosOnline;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        /// <summary>
        /// Geocodes the address, searches for post offices around that point, and reads a postal
        /// code from each result's formatted address. It keeps only the nearest result per code and
        /// inserts each code found within 5 km into the adm_mst_tpincode table of the c_code
        /// schema.
        /// </summary>
        public async System.Threading.Tasks.Task Getpincode(string address, string c_code)
        {
            // sign-up's background task: its own query and result, not the controller's
            string msSQL;
            int mnResult;
            string apiKey = ConfigurationManager.AppSettings["GoogleMapsApiKey"];

            using (var http = new System.Net.Http.HttpClient())
            {
                // This point is the search centre, the origin for every distance, and the source
                // of the CityH3 value shared by all rows.
                LoginController.LatLng resultt = objlogin.getlatandlong(address);

                // The Places radius is in metres. The 5 km limit is applied later, to whatever
                // results the search returns.
                string url1 =  $"maps/api/place/textsearch/json?query=post+office&location={resultt.Lat},{resultt.Lng}&radius=3000&key={apiKey}" ?? "";
                // ServicePointManager settings are process-wide, so this changes the allowed
                // protocols for every later outgoing connection.
                ServicePointManager. SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var client1 = new RestSharp. RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
                var request1 = new RestSharp. RestRequest(url1, RestSharp. Method.GET);
                var body = @"";
                request1.AddParameter("text/plain", body, RestSharp. ParameterType.RequestBody);
                RestSharp.IRestResponse response1 = client1.Execute(request1);

                // Any status other than OK ends the method silently, with no rows inserted and
                // nothing logged.
                if (System.Net.HttpStatusCode.OK == response1.StatusCode)
                {
                    Googlemap objrootobject1 = JsonConvert.DeserializeObject<Googlemap>(response1.Content);

                    List<NearbyPincode> results = objrootobject1.results
                        .Select(place =>
                        {
                            string placeAddress = place.formatted_address;
                            double lat = place.geometry.location.lat;
                            double lng = place.geometry.location.lng;

                            // The country found in the address is passed to ExtractPostalCode, and
                            // that same text is removed from the Area string.
                            string country = GetCountryFromAddress(placeAddress);
                            string extractedPin = ExtractPostalCode(placeAddress, country);

                            // Results without a postal code become null and are removed by the
                            // Where after the Select.
                            if (string.IsNullOrEmpty(extractedPin)) return null;

                            double distance = CalculateDistance(resultt.Lat, resultt.Lng, lat, lng);

                            NearbyPincode x = new NearbyPincode();
                            x.Pincode = extractedPin;
                            // Removes every occurrence of the pin and the country, then trims
                            // spaces and commas. If the address is "12 Main Rd, Chennai, Tamil
                            // Nadu 600001, India", the pin is 600001 and the country is India,
                            // Area becomes "12 Main Rd, Chennai, Tamil Nadu " with its trailing
                            // space.
                            x.Area = placeAddress.Replace(extractedPin, "").Replace(country, "").Trim().Trim(',');
                            x.Latitude = lat;
                            x.Longitude = lng;
                            // The 5 km check below uses this rounded value, so a distance of 5.004
                            // km rounds to 5.0 and is inserted.
                            x.DistanceKm = Math.Round(distance, 2);
                            x.PincodeH3 = GenerateH3(lat, lng);      // local pincode H3
                            x.CityH3 = GenerateH3(resultt.Lat, resultt.Lng);
                            return x;


                        })
                        .Where(x => x != null)
                        .GroupBy(x => x.Pincode, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.OrderBy(x => x.DistanceKm).First())
                        .ToList();
                    foreach(NearbyPincode item in results)
                    {
                        if (item.DistanceKm <= 5)
                        {
                            // c_code is used as the schema name. created_date is the server's
                            // local time. Nothing checks whether the code already exists, so every
                            // call inserts its matches again.
                            msSQL = " Insert into " + QuoteIdentifier(c_code) + ". adm_mst_tpincode ( " +
                                    " pincode_code, latitude, longitude, h3_index, city_h3_index, created_date " +
                                    " )  Values ('" + EscapeSql(item.Pincode) + "','" + item.Latitude + "','" + item.Longitude + "'," +
                                    " '" + EscapeSql(item.PincodeH3) + "','" + EscapeSql(item.CityH3) + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                        }
 
                    }
                }
            }
        }
        /// <summary>
        /// Resolution 9 is used unless a caller passes another. The index's string form is what
        /// gets stored.
        /// </summary>
        private string GenerateH3(double lat, double lng, int resolution = 9)
        { 
            H3.H3Index h3 = H3.H3Index.FromGeoCoord(new H3.Model.GeoCoord(lat, lng), resolution);
            return h3.ToString();
        }
        [HttpPost]
        [ActionName("raisepayment")]
        public HttpResponseMessage raisepayment(MdlWosOnline.mdlpayments values)
        {
            Thread pt;
            try
            {
                string commondb = System.Configuration.ConfigurationManager.AppSettings["commondb"].ToString();
                // The "SIPT" gid becomes the row key. It is also appended later to the payment
                // callback and redirect URLs, which ties a completed payment back to this row.
                values.payment_gid = objcmnfunctions.GetMasterGID("SIPT", commondb, "", "");
                msSQL = " insert into "+ commondb + ".otl_trn_tpayment(" +
                    " payment_gid, region, bussiness_ownername, bussiness_name,bussiness_mobilenumber,details," +
                    " payment_gateway,raisedby_number,paid_amount,raised_date)" +
                    " values('"+ values.payment_gid + "','"+ EscapeSql(values.region) + "','"+ EscapeSql(values.bussiness_ownername) + "','"+
                    EscapeSql(values.bussiness_name) + "','" + EscapeSql(values.bussiness_mobilenumber) + "','"+ EscapeSql(values.details) + "'," +
                    "'"+ EscapeSql(values.payment_gateway) + "','"+ EscapeSql(values.raisedby_number) + "'," +
                    "'"+ values.paid_amount+ "','"+ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"')";
                // Only exactly one affected row counts as success.
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                if(mnResult == 1)
                {
                    values.status = true;
                    values.message = "Record captured";
                    // A new thread has no HttpContext, so the request's context is captured here
                    // and set inside the thread before paymentcreatepaymentlink runs.
                    var ctx = System.Web.HttpContext.Current; 
                    pt = new System.Threading.Thread(() =>
                    {
                        System.Web.HttpContext.Current = ctx;
                        paymentcreatepaymentlink(values, commondb);
                        
                    });
                    // Execution does not wait for the thread. status true in the response only
                    // means the row was stored; the link results are written onto values after the
                    // reply is sent.
                    pt.Start();
                }
                else
                {
                    values.status = false;
                    values.message = "Error Occured";
                    objcmnfunctions.LogForAudit("Insert Failed at raisepayment " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/raisepayment.txt");
                }

            }
            catch (Exception ex){
                values.status = false;
                values.message = "Excception Occured";
                objcmnfunctions.LogForAudit("Excception occured in raisepayment : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/raisepayment.txt");
            }
            // The reply is always HTTP 200, and success or failure is carried in values.status and
            // values.message.
            HttpResponseMessage response = Request.CreateResponse(System.Net.HttpStatusCode.OK, values);
            return response;
            }


        /// <summary>
        /// Looks up the credentials for the requested gateway, creates a payment link with that
        /// gateway's REST API, and hands the link to sendpayment on another thread. Any gateway
        /// name other than RAZORPAY or STRIPE leaves status unchanged.
        /// </summary>
        public void paymentcreatepaymentlink(MdlWosOnline.mdlpayments values,string commondb)
        {
            try
            {
                // key1 is returned as key1 only for RAZORPAY rows and as key3 only for STRIPE
                // rows, so each branch reads its own credential column. A null gateway is queried
                // as an empty string.
                msSQL = " SELECT CASE WHEN payment_gateway = 'RAZORPAY' THEN key1 ELSE NULL END AS key1,key2,CASE WHEN payment_gateway = 'STRIPE' THEN key1 ELSE NULL END AS key3,payment_gateway FROM "+ QuoteIdentifier(commondb) + ".otl_mst_tpayment where payment_gateway = @payment_gateway";
                          objOdbcDataReader2 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@payment_gateway", values.payment_gateway ?? ""));                        
                // Only the first matching row is read. If no row matches, the else branch logs the
                // miss and sets status to false.
                if (objOdbcDataReader2.Read())
                {
                    if (values.payment_gateway == "RAZORPAY")
                    {
                        string g = objcmnfunctions.GetMasterGID("RQST", commondb, "", "");
                        string bussinessPart = values.bussiness_name ?? "";
                        // Keeps at most 20 characters of the business name. "Sunrise Bakery and
                        // Confectionery" becomes "Sunrise Bakery and C", and the reference is
                        // "Sunrise Bakery and C|" followed by the RQST gid.
                        string bussinessName = bussinessPart.Substring(0, Math.Min(20, bussinessPart.Length));
                        g = bussinessName + "|" + g;
                        // Basic authentication is built from key1 as the user and key2 as the
                        // password.
                        string authToken = Convert.ToBase64String(Encoding.ASCII.GetBytes(objOdbcDataReader2["key1"].ToString() + ":" + objOdbcDataReader2["key2"].ToString()));
                        string Base64 = "Basic " + authToken;
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var client = new RestSharp.RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);
                        var request = new RestSharp.RestRequest("/v1/payment_links", RestSharp.Method.POST);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddHeader("Authorization", Base64);
                        long expireInUnix;
                        // The link expires 48 hours from now. If the current time is 1700000000
                        // seconds, expire_by is 1700000000 + 172800 = 1700172800.
                        DateTimeOffset future = DateTimeOffset.UtcNow;
                        future = future.AddHours(48);                                      
                        expireInUnix= future.ToUnixTimeSeconds();
                        // UPI_ENABLE is inserted unquoted, so it must hold a JSON literal. The
                        // amount is multiplied by 100 to get the smallest currency unit. The
                        // callback URL is the configured prefix followed directly by payment_gid,
                        // then commondb in v2 and PAYMENT in v3.
                        string textRequestt = "{\"upi_link\": " + ConfigurationManager.AppSettings["UPI_ENABLE"] + ", \"accept_partial\": false," +
                            "\"amount\": " + values.paid_amount * 100 + ",\"currency\": \"INR\"," +
                            "\"reference_id\": \"" + g + "\",\"reminder_enable\": false,\"expire_by\":"+ expireInUnix + ""+
                            ",\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString()+  values.payment_gid+ "&v2="+ commondb + "&v3=PAYMENT\",\"callback_method\": \"get\",\"notify\": {\"sms\": true, \"email\": true}}";
                        request.AddParameter("application/json",  textRequestt, RestSharp.ParameterType.RequestBody);
                        request.AddParameter("application/json", textRequestt, RestSharp.ParameterType.RequestBody);
                        RestSharp.IRestResponse response = client.Execute(request);
                        // A non-OK reply leaves status and payment_link unset and logs nothing.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            RazorPayController.createpaymentlinkresponse objrootobject = Newtonsoft.Json.JsonConvert.DeserializeObject<RazorPayController.createpaymentlinkresponse>(response.Content);
                            // Only the short code after the Razorpay host is stored. A URL with
                            // any other prefix is kept whole.
                            values.payment_link = objrootobject.short_url.Replace("https://rzp.io/", "");
                            // For Razorpay, payment_id is the reference built above; in the Stripe
                            // branch it is Stripe's link id.
                            values.payment_id = g;
                            var ctx =  HttpContext.Current;
                            Thread p = new System.Threading.Thread(() =>
                            {
                                System.Web.HttpContext.Current = ctx;
                               
                                sendpayment(commondb, values);
                            });
                            p.Start();
                            values.status = true;
                        }
                    }
                    else if (values.payment_gateway == "STRIPE")
                    {

                        // Stripe uses the secret key as the Basic user with an empty password.
                        string authToken = Convert.ToBase64String(Encoding.ASCII.GetBytes(objOdbcDataReader2["key3"].ToString()+":"));
                        string Base64 = "Basic " + authToken;
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var client = new RestSharp. RestClient(ConfigurationManager.AppSettings["stripeBaseURL"].ToString());
                        var request = new RestSharp.RestRequest("/v1/payment_links", RestSharp. Method.POST);
                        request.AddHeader("Authorization", Base64);
                        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

                        // The currency is fixed to GBP. The int cast drops any fraction, so 12.345
                        // * 100 = 1234.5 is sent as 1234.
                        request.AddParameter("line_items[0][price_data][currency]", "gbp");
                        request.AddParameter("line_items[0][price_data][unit_amount]", (int)(values.paid_amount * 100));
                        request.AddParameter("line_items[0][price_data][product_data][name]", values.bussiness_name);
                        request.AddParameter("line_items[0][quantity]", "1");
                        request.AddParameter("allow_promotion_codes", "true");
                        request.AddParameter("after_completion[type]", "redirect");
                        // After a completed payment, Stripe redirects to the same callback URL
                        // that the Razorpay branch uses.
                        request.AddParameter("after_completion[redirect][url]", ConfigurationManager.AppSettings["paymentredirect_URL"].ToString()+ values.payment_gid + "&v2="+ commondb+ "&v3=PAYMENT");
                        RestSharp.IRestResponse response = client.Execute(request);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            MdlStripeCheckout root = JsonConvert.DeserializeObject<MdlStripeCheckout>(response.Content);
                            values.payment_link = root.url.Replace("https://buy.stripe.com/", "");
                            values.payment_id = root.id;
                            var ctx =  HttpContext.Current;
                            Thread p = new System.Threading.Thread(() =>
                            {
                                System.Web.HttpContext.Current = ctx;

                                sendpayment(commondb, values);
                            });
                            p.Start();
                            values.status = true;

                        }

                    }

                }
                else
                {
                    values.status = false;
                    // This single-argument call logs a message that contains a path with the
                    // current hour.
                    objcmnfunctions.LogForAudit("Paymentgateway not found: /WhatsAppOrders/ErrorLog/Template/paymentcreatepaymentlink " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }

            }
            catch (Exception ex)
            {
                values.status = false;
                objcmnfunctions.LogForAudit("Exception occured at paymentcreatepaymentlink " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/paymentcreatepaymentlink.txt");
            }
            finally
            {
                // The reader is closed on every path, including after an exception, whenever the
                // field holds one.
                if (objOdbcDataReader2 != null)
                {
                    objOdbcDataReader2.Close();
                }
            }
        }

    }
}
