/*
 * Asks Porter for a delivery fare for one order. CalculateDOprice filters the schema name and
 * reads the order's drop point and contact together with the branch's pickup point and token. It
 * then posts these as a get_quote request and returns the fare of the chosen vehicle as a string.
 * The nested classes are the request and response JSON shapes. A missing order, a non-200 answer
 * or an empty vehicle list yields "0".
 */
using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;


namespace StoryboardAPI.Controllers
{
    [RoutePrefix("api/PorterDelivery")]
    [AllowAnonymous]
    public class PorterDeliveryController : ApiController
    {
        string msSQL;
        MySqlDataReader objporterDataReader;
        dbconn objdbconn = new dbconn();

        private static string getsafeschema(string c_code)
        {
            // Drops every character other than letters, digits, _ and $, so shop-01 becomes shop01
            // and null becomes empty; the result goes into the SQL unquoted.
            return Regex.Replace(c_code ?? "", @"[^A-Za-z0-9_$]", "");
        }

        // Porter's fare from the branch to the order's drop point (latitude_to, longitude_to already stored by the caller)
        public string CalculateDOprice(string c_code, string order_gid, string address)
        {
            c_code = getsafeschema(c_code);
            var deliveryfee = 0.0f;
            msSQL = " select a.latitude_to,a.longitude_to,a.contactperson_name,a.customer_phone,b.latitude_from,b.longitude_from,b.delivery_token from " + c_code + ".otl_trn_tkot a "
                     + " left join " + c_code + ".hrm_mst_tbranch b on b.branch_gid = a.branch_gid "
                     + " where  a.kot_gid = @order_gid";
            using (var connection = new MySqlConnection(objdbconn.GetConnectionString()))
            {
                connection.Open();
                var command = new MySqlCommand(msSQL, connection);
                // Only order_gid is bound as a parameter; the schema was filtered above.
                command.Parameters.AddWithValue("@order_gid", order_gid);
                objporterDataReader = command.ExecuteReader();
                // With no matching order the quote is skipped and "0" is returned.
                if (objporterDataReader.Read())
                {
                    var getquote_list = new getquote_list();
                    getquote_list.pickup_details = new Latlng();
                    getquote_list.pickup_details.lat = float.Parse(objporterDataReader["latitude_from"].ToString());
                    getquote_list.pickup_details.lng = float.Parse(objporterDataReader["longitude_from"].ToString());
                    getquote_list.drop_details = new Latlng();
                    getquote_list.drop_details.lat = float.Parse(objporterDataReader["latitude_to"].ToString());
                    getquote_list.drop_details.lng = float.Parse(objporterDataReader["longitude_to"].ToString());
                    getquote_list.customer = new Porter_customer();
                    getquote_list.customer.name = objporterDataReader["contactperson_name"].ToString();
                    getquote_list.customer.mobile = new Porter_mobile();
                    // The country code is fixed at +91, and any +91 in the stored phone is
                    // removed, so a number saved as +91 plus ten digits is sent as just the ten
                    // digits.
                    getquote_list.customer.mobile.country_code = "+91";
                    getquote_list.customer.mobile.number = objporterDataReader["customer_phone"].ToString().Replace("+91", "");

                    var json = JsonConvert.SerializeObject(getquote_list);

                    // This process-wide setting allows only TLS 1.2, and it also applies to later
                    // outgoing connections in the application.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var client = new RestSharp.RestClient(System.Configuration.ConfigurationManager.AppSettings["porter_url"].ToString());
                    var request = new RestRequest("/v1/get_quote", Method.POST);
                    // Each branch authenticates with its own delivery_token, sent as the x-api-key
                    // header.
                    request.AddHeader("x-api-key", objporterDataReader["delivery_token"].ToString());
                    request.AddParameter("application/json", json, ParameterType.RequestBody);
                    var response = client.Post(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var responsegetquote_list = JsonConvert.DeserializeObject<responsegetquote_list>(response.Content);
                        // Picks the vehicle typed exactly "2 Wheeler" and otherwise the first one
                        // listed; an empty list leaves the fee at 0.
                        var vehicle = responsegetquote_list.vehicles.FirstOrDefault(v => v.type == "2 Wheeler") ?? responsegetquote_list.vehicles.FirstOrDefault();
                        if (vehicle != null)
                        {
                            // minor_amount counts hundredths, so 4550 becomes 45.5.
                            deliveryfee = vehicle.fare.minor_amount / 100f;
                        }
                    }
                }
                objporterDataReader.Close();
            }
            // float.ToString uses the current culture, so the decimal separator follows the server
            // locale; 45.5 may come back as "45.5" or "45,5".
            return deliveryfee.ToString();
        }

        /// <summary>
        /// The JSON body of get_quote; the keys are these property names.
        /// </summary>
        public class getquote_list
        {
            public Latlng pickup_details { get; set; }
            public Latlng drop_details { get; set; }
            public Porter_customer customer { get; set; }
        }

        public class Latlng
        {
            public float lat { get; set; }
            public float lng { get; set; }
        }

        public class Porter_customer
        {
            public string name { get; set; }
            public Porter_mobile mobile { get; set; }
        }

        public class Porter_mobile
        {
            public string country_code { get; set; }
            public string number { get; set; }
        }

        public class responsegetquote_list
        {
            public Vehicle[] vehicles { get; set; }
        }

        public class Vehicle
        {
            public string type { get; set; }
            public Fare fare { get; set; }
        }

        public class Fare
        {
            /// <summary>
            /// The fare in hundredths of its currency, divided by 100 above.
            /// </summary>
            public long minor_amount { get; set; }
            public string currency { get; set; }
        }
    }
}
