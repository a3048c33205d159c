/*
 * Works out delivery fees and places delivery orders with an external delivery service's HTTP API,
 * for orders stored in a per-customer MySQL schema. A caller passes a schema code and an order id.
 * The schema code is stripped to safe identifier characters and string values are escaped before
 * being joined into SQL. Each public method looks up the order's branch and takes that branch's
 * delivery token into the shared delivery_key field. It then builds a JSON body from the order's
 * and branch's coordinates and posts it. On an OK reply, results are written back to the order
 * row.
 */
using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using StoryboardAPI.Models;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using static StoryboardAPI.Controllers.LePontController;


namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// The prefix applies to attribute-routed actions, and AllowAnonymous lets Web API skip
    /// authorization filters for the whole controller.
    /// </summary>
    [RoutePrefix("api/LePontDelivery")]
    [AllowAnonymous]
    public class LePontController : ApiController
    {
        /// <summary>
        /// Methods reuse these fields instead of locals, so msSQL and the readers hold whatever the
        /// last call left in them.
        /// </summary>
        string msSQL, msSQL1;
        DataTable dt_datatable, dt_datatable1, objDataTable;
        MySqlDataReader objlepontDataReader, objlepontDataReader1, objlepontDataReader2, objlcredentialsDataReader2;
        dbconn objdbconn = new dbconn();
        cmnfunctions objcmnfunctions = new cmnfunctions();
        StoryboardAPI.Models.result objresult = new StoryboardAPI.Models.result();
        Fnazurestorage objFnazurestorage = new Fnazurestorage();
        int mnResult, mnResult1, mnResult2, mnResult3, mnResult4, mnResult5, mnResult6, mnResultDEL;
        /// <summary>
        /// Shared between the credential lookups and the outgoing requests: whichever method ran
        /// last decides the x-api-key header that is sent.
        /// </summary>
        string delivery_key = "";
        string delivery_partner;
        string package_content = "";
        string delivery_baseurl = "";

        /// <summary>
        /// Null becomes an empty string, so a missing id matches only rows whose key is empty
        /// rather than throwing.
        /// </summary>
        private static string escapesql(string value)
        {
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Keeps only letters, digits, underscore and dollar, because the schema name is joined
        /// into SQL unquoted; for example "abc-1;x" becomes "abc1x" and null becomes "".
        /// </summary>
        private static string getsafeschema(string c_code)
        {
            return Regex.Replace(c_code ?? "", @"[^A-Za-z0-9_$]", "");
        }

        /// <summary>
        /// Reads the company-level partner and key from the first row returned, and leaves both
        /// fields unchanged when the table has no rows.
        /// </summary>
        public void getlepontcredentials()
        {
            msSQL = " select delivery_partner,delivery_key from adm_mst_tcompany";
            objlepontDataReader = objdbconn.GetDataReader(msSQL);
            if (objlepontDataReader.Read())
            {
                delivery_key = objlepontDataReader["delivery_key"].ToString();
                delivery_partner = objlepontDataReader["delivery_partner"].ToString();
            }
            objlepontDataReader.Close();
        }

        /// <summary>
        /// Returns the order's branch id as the scalar result of the query; the order id is escaped
        /// but the schema is cleaned again here as well.
        /// </summary>
        public string getbranch(string c_code, string order_gid)
        {
            c_code = getsafeschema(c_code);
            msSQL = " select branch_gid from " + c_code + " .otl_trn_tkot where kot_gid = '" + escapesql(order_gid) + "'";
            return objdbconn.GetExecuteScalar(msSQL);
        }

        /// <summary>
        /// Returns the quoted fee as text, or "0" when the order row is missing or the service does
        /// not answer OK.
        /// </summary>
        public string calculatedeliverycost(string c_code, string order_gid)
        {
            c_code = getsafeschema(c_code);
            var deliveryfee = 0.0f;
            // The branch is needed separately because the branch's delivery token and its extra
            // charges are both keyed by branch id.
            var branch_gid = getbranch(c_code, order_gid);
            msSQL = " select a.latitude_to,a.longitude_to,b.latitude_from,b.longitude_from from " + c_code + ".otl_trn_tkot a "
                     + " left join " + c_code + ".hrm_mst_tbranch b on b.branch_gid = a.branch_gid "
                     + " where  a.kot_gid = '" + escapesql(order_gid) + "'";
            objlepontDataReader = objdbconn.GetDataReader(msSQL);
            // Only the first matching order row is used; with no row the method skips straight to
            // the cleanup and returns "0".
            if (objlepontDataReader.Read())
            {
                // Opens a second reader while the order reader is still open, so the connection
                // handling inside dbconn must allow both.
                msSQL = " select delivery_partner,delivery_token from " + c_code + " .hrm_mst_tbranch where branch_gid = '" + escapesql(branch_gid) + "'";
                objlcredentialsDataReader2 = objdbconn.GetDataReader(msSQL);
                // When the branch has no row, delivery_key keeps its previous value and that value
                // is sent as the API key.
                if (objlcredentialsDataReader2.Read())
                {
                    delivery_key = objlcredentialsDataReader2["delivery_token"].ToString();
                    delivery_partner = objlcredentialsDataReader2["delivery_partner"].ToString();
                }
                var calculatedeliverycost_list = new calculatedeliverycost_list();

                // float.Parse throws on an empty or non-numeric coordinate, for example when the
                // left join finds no branch and the pickup columns are null.
                calculatedeliverycost_list.pickup_lat = float.Parse(objlepontDataReader["latitude_from"].ToString());
                calculatedeliverycost_list.pickup_lng = float.Parse(objlepontDataReader["longitude_from"].ToString());
                calculatedeliverycost_list.drop_lat = float.Parse(objlepontDataReader["latitude_to"].ToString());
                calculatedeliverycost_list.drop_lng = float.Parse(objlepontDataReader["longitude_to"].ToString());
                // The coordinates have been copied out, so the order reader is closed before the
                // network call; the closes at the end cover the no-row path.
                objlepontDataReader.Close();

                var json = JsonConvert.SerializeObject(calculatedeliverycost_list);

                // This setting is process-wide and affects every later ServicePointManager
                // connection, not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The base URL comes from the lepont_url app setting, and a missing key throws
                // here because ToString is called on null.
                var client = new RestSharp.RestClient(System.Configuration.ConfigurationManager.AppSettings["lepont_url"].ToString());
                var request = new RestRequest("/calculate-price", Method.POST);
                request.AddHeader("x-api-key", delivery_key);
                objlcredentialsDataReader2.Close();
                // With RestSharp, a parameter named "application/json" of type RequestBody sends
                // the serialized text as a raw JSON body with that content type.
                request.AddParameter("application/json", json, ParameterType.RequestBody);
                var response = client.Post(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responsecalculatedelivery_list = JsonConvert.DeserializeObject<responsecalculatedelivery_list>(response.Content);
                    // If the reply body does not deserialize, the null result makes this line
                    // throw instead of returning a fee.
                    deliveryfee = responsecalculatedelivery_list.totaldeliverycost;

                    msSQL = " select service_charges,name from " + c_code + " .otl_trn_additionalcharges where branch_gid = '" + escapesql(branch_gid) + "'";
                    // A value that cannot be parsed, including no row, leaves the charge at 0.
                    float.TryParse(objdbconn.GetExecuteScalar(msSQL), out var deliveryfee_charge);
                    // The branch charge is stored on the order as its add-on charge before it is
                    // counted in the fee.
                    msSQL = " update " + c_code + " .otl_trn_tkot set addon_charges = '" + deliveryfee_charge + "' where kot_gid = '" + escapesql(order_gid) + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    // The charge counts only when exactly one order row was updated; for example a
                    // quoted fee of 120 plus a charge of 20 returns "140", but the result stays
                    // "120" if the update touched 0 rows.
                    if (mnResult == 1)
                    {
                        deliveryfee = deliveryfee + deliveryfee_charge;
                    }

                }

            }
            if (objlepontDataReader != null) objlepontDataReader.Close();
            if (objlcredentialsDataReader2 != null) objlcredentialsDataReader2.Close();
            return deliveryfee.ToString();
        }

        /// <summary>
        /// Sends the order to the delivery service and records the result in objresult; on success
        /// it also writes the delivery order id, fee, distance and time back to the order row.
        /// </summary>
        public void LePontOrderCreation(string c_code, string order_gid)
        {
            c_code = getsafeschema(c_code);
            var branch_gid = getbranch(c_code, order_gid);

            msSQL = " select delivery_partner,delivery_token from " + c_code + " .hrm_mst_tbranch where branch_gid = '" + escapesql(branch_gid) + "'";
            objlcredentialsDataReader2 = objdbconn.GetDataReader(msSQL);
            if (objlcredentialsDataReader2.Read())
            {
                delivery_key = objlcredentialsDataReader2["delivery_token"].ToString();
                delivery_partner = objlcredentialsDataReader2["delivery_partner"].ToString();
            }
            else
            {
                // This does not return, so the order query and the request still run with whatever
                // key delivery_key already held.
                objresult.status = false;
                objresult.message = "Kindly update the Lepont Credentials";
            }
            // The branch supplies the pickup side (address1, coordinates, manager number, package
            // content) and the order supplies the drop side.
            msSQL = " select a.contactperson_name, a.address,b.address1,b.package_content, a.order_instructions, a.customer_phone,b.manager_number, b.branch_name,a.latitude_to,a.longitude_to,b.latitude_from, "
                 + " b.longitude_from from " + c_code + " .otl_trn_tkot a left join " + c_code + " .hrm_mst_tbranch b on b.branch_gid = a.branch_gid  where a.kot_gid = '" + escapesql(order_gid) + "' ";

            objlepontDataReader = objdbconn.GetDataReader(msSQL);
            if (objlepontDataReader.Read())
            {
                var urberOrderCreation_list = new LePontOrderCreation_list();

                var custom_instructions = objlepontDataReader["order_instructions"].ToString();
                // Empty instructions are sent as the word "nil" rather than as an empty string.
                if (custom_instructions == "")
                {
                    custom_instructions = "nil";
                }

                var customer_phoneno = objlepontDataReader["customer_phone"].ToString();
                // Only the literal "+91" substring is removed; numbers in any other form are sent
                // as stored.
                customer_phoneno = customer_phoneno.Replace("+91", "");

                var manager_phoneno = objlepontDataReader["manager_number"].ToString();
                manager_phoneno = manager_phoneno.Replace("+91", "");


                urberOrderCreation_list.customerName = objlepontDataReader["contactperson_name"].ToString();
                Pickupaddress Pickupaddress = new Pickupaddress();
                Pickupaddress.address = objlepontDataReader["address1"].ToString();
                Pickupaddress.title = "Shop";
                Geolocation Geolocation = new Geolocation();
                Geolocation.latitude = float.Parse(objlepontDataReader["latitude_from"].ToString());
                Geolocation.longitude = float.Parse(objlepontDataReader["longitude_from"].ToString());
                Pickupaddress.geoLocation = Geolocation;
                // The request takes arrays, but only one pickup and one drop point are ever built
                // here.
                urberOrderCreation_list.pickupAddress = new Pickupaddress[1];
                urberOrderCreation_list.pickupAddress[0] = Pickupaddress;

                Dropaddress Dropaddress = new Dropaddress();
                Dropaddress.address = objlepontDataReader["address"].ToString();
                Dropaddress.title = "Home";
                Geolocation1 Geolocation1 = new Geolocation1();
                Geolocation1.latitude = float.Parse(objlepontDataReader["latitude_to"].ToString());
                Geolocation1.longitude = float.Parse(objlepontDataReader["longitude_to"].ToString());
                Dropaddress.geoLocation = Geolocation1;
                urberOrderCreation_list.dropAddress = new Dropaddress[1];
                urberOrderCreation_list.dropAddress[0] = Dropaddress;

                urberOrderCreation_list.packageContents = objlepontDataReader["package_content"].ToString();
                urberOrderCreation_list.instructions = custom_instructions;
                urberOrderCreation_list.customerContactNo = customer_phoneno;
                urberOrderCreation_list.restaurantContactNo = manager_phoneno;
                urberOrderCreation_list.restaurantName = objlepontDataReader["branch_name"].ToString();

                var json = JsonConvert.SerializeObject(urberOrderCreation_list);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var client = new RestSharp.RestClient(System.Configuration.ConfigurationManager.AppSettings["lepont_url"].ToString());
                var request = new RestRequest("/create-order", Method.POST);
                request.AddHeader("x-api-key", delivery_key);
                request.AddParameter("application/json", json, ParameterType.RequestBody);
                var response = client.Post(request);

                // A reply other than OK leaves objresult as it was before the request and writes
                // nothing back to the order.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var ResponseOrderCreation_list = JsonConvert.DeserializeObject<ResponseOrderCreation_list>(response.Content);

                    // The reply's createdAt is stored in estimated_pickup_time using the MySQL
                    // datetime text form, for example 2024-01-05 14:30:00.
                    msSQL1 = " update " + c_code + " .otl_trn_tkot set deliveryOrder_id = '" + escapesql(ResponseOrderCreation_list.orderId) + "', estimated_pickup_time = '" + ResponseOrderCreation_list.createdAt.ToString("yyyy-MM-dd HH:mm:ss") + "', "
                              + "delivery_fee_amount = '" + ResponseOrderCreation_list.totaldeliverycost + "', delivery_km = '" + ResponseOrderCreation_list.distanceInKm + "', order_creation = 'Y'  where kot_gid = '" + escapesql(order_gid) + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL1);
                    // Success is reported only when exactly one order row was updated.
                    if (mnResult == 1)
                    {
                        objresult.status = true;
                        objresult.message = "Order sent to LePont Successfully";

                    }
                    else
                    {
                        objresult.status = false;
                        objresult.message = "Error While Sending Order to LePont";
                    }

                }
            }

            else
            {
                objresult.status = true;
                objresult.message = "Data is not enough to send lepont for order creation";
            }
            if (objlepontDataReader != null) objlepontDataReader.Close();
            if (objlcredentialsDataReader2 != null) objlcredentialsDataReader2.Close();

        }


    /// <summary>
    /// Request body for order creation; with no JSON attributes, Newtonsoft uses these property
    /// names as the JSON keys exactly as written.
    /// </summary>
    public class LePontOrderCreation_list
        {
            public string customerName { get; set; }
            public Pickupaddress[] pickupAddress { get; set; }
            public Dropaddress[] dropAddress { get; set; }
            public string packageContents { get; set; }
            public string instructions { get; set; }
            public string customerContactNo { get; set; }
            public string restaurantContactNo { get; set; }
            public string restaurantName { get; set; }
        }

        /// <summary>
        /// Pickupaddress and Dropaddress have the same shape and differ only in their C# type, as
        /// do Geolocation and Geolocation1.
        /// </summary>
        public class Pickupaddress
        {
            public string address { get; set; }
            public string title { get; set; }
            public Geolocation geoLocation { get; set; }
        }

        public class Geolocation
        {
            public float latitude { get; set; }
            public float longitude { get; set; }
        }

        public class Dropaddress
        {
            public string address { get; set; }
            public string title { get; set; }
            public Geolocation1 geoLocation { get; set; }
        }

        public class Geolocation1
        {
            public float latitude { get; set; }
            public float longitude { get; set; }
        }

        /// <summary>
        /// Reply to order creation; its fields are copied into the order row's delivery columns.
        /// </summary>
        public class ResponseOrderCreation_list
        {
            public string orderId { get; set; }
            public float totaldeliverycost { get; set; }
            public DateTime createdAt { get; set; }
            public float distanceInKm { get; set; }

        }
        /// <summary>
        /// Request body for the price quote: pickup and drop coordinates as single-precision
        /// floats.
        /// </summary>
        public class calculatedeliverycost_list
        {
            public float pickup_lat { get; set; }
            public float pickup_lng { get; set; }
            public float drop_lat { get; set; }
            public float drop_lng { get; set; }

        }
        /// <summary>
        /// Reply to the price quote; only totaldeliverycost is read, and the branch charge is added
        /// to it.
        /// </summary>
        public class responsecalculatedelivery_list
        {
            public float distanceInKm { get; set; }
            public float totaldeliverycost { get; set; }
            public DateTime serverTimestamp { get; set; }

        }

    }
}
