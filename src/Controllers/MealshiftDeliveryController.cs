/*
 * Quotes and books deliveries for kitchen orders with an external delivery partner over HTTP,
 * keeping prices, tokens and partner order ids in a MySQL schema named by the caller.
 * CalculateDeliveryOrder finds the order's branch and refreshes the branch's partner token when
 * its stored expiry is blank or past. It then requests a price quote and writes the rounded fee
 * and the address onto the order row. DeliveryOrderCreations reads order and branch details,
 * publishes the order and saves the partner's order id. Status, message, SQL text and readers live
 * in instance fields, so calls on one controller instance share and overwrite them.
 */
using ems.utilities.Functions;
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Http;
using MySql.Data.MySqlClient;
using StoryboardAPI.Models;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using RestSharp;
using System.Data;
using static StoryboardAPI.Models.msorder;

namespace StoryboardAPI.Controllers
{
    [RoutePrefix("api/MealshiftDelivery")]

    [AllowAnonymous]

    public class MealshiftDeliveryController : ApiController
    {
        /// <summary>
        /// Holds the SQL most recently built by any method; failed updates write it to the audit
        /// log.
        /// </summary>
        string msSQL = string.Empty;
        string msSQLDEL = string.Empty;
        /// <summary>
        /// Price text from the last successful quote; it keeps its previous value, null on a new
        /// instance, when a quote request does not return 200.
        /// </summary>
        String Do_price;
        string delivery_price;
        int mnResult;
        int mnResult1;
        int mnResult2;
        int mnResult3;
        int mnResult4;
        int mnResult5;
        int mnResult6;
        int mnResultDEL;
        /// <summary>
        /// Of these reader fields, objMySqlDataReader and objODBCdatareader are the ones assigned
        /// below; each method reassigns them and the finally blocks close them.
        /// </summary>
        MySqlDataReader objMySqlDataReader;
        MySqlDataReader odbcDataReader;
        MySqlDataReader objOdbcDataReader;
        MySqlDataReader objODBCdatareader;
        MySqlDataReader objODBCdatareader1;


        dbconn objdbconn = new dbconn();
        /// <summary>
        /// Status and message collect here across calls and are returned by DeliveryOrderCreations.
        /// </summary>
        result objresult = new result();
        cmnfunctions objcmnfunctions = new cmnfunctions();


        /// <summary>
        /// Null passes through; otherwise quotes and backslashes are escaped so the value can sit
        /// inside a single-quoted SQL literal, e.g. O'Neil becomes O\'Neil.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Wraps the schema name in backticks and doubles any inner backtick, e.g. a`b becomes
        /// `a``b`; null or empty is returned unchanged.
        /// </summary>
        private static string QuoteSchema(string value)
        {
            return string.IsNullOrEmpty(value) ? value : "`" + value.Replace("`", "``") + "`";
        }


        /// <summary>
        /// Returns the branch_gid on the order row whose kot_gid matches, as a single scalar.
        /// </summary>
        public string getbranch(string c_code, string order_gid)
        {
            msSQL = " select branch_gid from " + QuoteSchema(c_code) + " .otl_trn_tkot where kot_gid = '" + EscapeSql(order_gid) + "'";
            return objdbconn.GetExecuteScalar(msSQL);
        }


        /// <summary>
        /// Returns delivery_price, which changes only when the partner case runs; on an unknown
        /// partner or an exception the caller gets whatever the field held before.
        /// </summary>
        public string CalculateDeliveryOrder(string c_code, string order_gid, string customer_address)
        {
            try
            {
                string branch_gid = getbranch(c_code, order_gid);

                string clientid = "";
                string msexpirydate = "";
                


                // The WHERE filter on b turns this left join into a match on branches that own
                // this order row.
                msSQL = " select a.client_id,msexpiry_date from " + QuoteSchema(c_code) + ".hrm_mst_tbranch a  left join "
                        + " " + QuoteSchema(c_code) + ".otl_trn_tkot b on b.branch_gid=a.branch_gid  where b.kot_gid='" + EscapeSql(order_gid) + "'";

                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    clientid = objODBCdatareader["client_id"].ToString();
                    msexpirydate = objODBCdatareader["msexpiry_date"].ToString();
                }
                objODBCdatareader.Close();

                // A blank expiry means no token was ever stored; the stored text uses the UTC
                // yyyy-MM-dd HH:mm:ss format written by MsexpiresTokenRegenrate, so it is compared
                // with UtcNow.
                if (msexpirydate == "" || Convert.ToDateTime(msexpirydate) < DateTime.UtcNow)
                {
                    MsexpiresTokenRegenrate(branch_gid, c_code);
                }


                if (clientid != null)
                {

                    // Read after any refresh above, so delivery_partner_token here is the newly
                    // stored token.
                    msSQL = " select delivery_partner,delivery_token,delivery_partner_token,secret_token from " + QuoteSchema(c_code) + ". hrm_mst_tbranch where " +
                                                 " branch_gid = '" + EscapeSql(branch_gid) + "'";

                    objODBCdatareader = objdbconn.GetDataReader(msSQL);

                    if (objODBCdatareader.Read())
                    {
                        // Dispatches on the branch's delivery_partner column; any other value sets
                        // status false with a message and leaves the price unchanged.
                        switch (objODBCdatareader["delivery_partner"].ToString())
                        {
                            case "MEALSHIFT":
                                

                                // The reader is still on the branch row, so the helper reads the
                                // partner id and token headers from it before it is closed below.
                                delivery_price = MealshiftDelivery(objODBCdatareader, order_gid, c_code, customer_address, clientid);

                                break;

                            default :
                                objresult.status = false;
                                objresult.message = "Unknown Delivery Partner!!";
                                break;

                        }
                    }
                    objODBCdatareader.Close();


                }

            }

            catch (Exception ex)
            {
                // Only the message is set; status keeps its earlier value.
                objresult.message = "Error Occured: " + ex.Message.ToString() ?? "";
            }
            finally
            {
                if (objMySqlDataReader != null)
                    objMySqlDataReader.Close();
                if (objODBCdatareader != null)
                    objODBCdatareader.Close();
            }
            return delivery_price;
        }

        /// <summary>
        /// Posts the client reference and address as JSON; on 200 it stores the rounded price and
        /// the address on the order and returns the price text.
        /// </summary>
        private string MealshiftDelivery(IDataReader objODBCdatareader, string order_gid, string c_code, string customer_address, string client_id)
        {
            MdlmealShiftquote ms = new MdlmealShiftquote();

            ms.clientReference = client_id;
            ms.address = customer_address;

            String final = JsonConvert.SerializeObject(ms);

            // ServicePointManager is process-wide, so this choice of TLS versions applies to every
            // outgoing connection in the application domain.
            System.Net.ServicePointManager.SecurityProtocol =
                       System.Net.SecurityProtocolType.Tls |
                       System.Net.SecurityProtocolType.Tls11 |
                       System.Net.SecurityProtocolType.Tls12;


            // The base URL comes from the mealshift_url app setting; a missing key throws on
            // ToString and is caught by the caller.
            RestClient client = new RestClient(ConfigurationManager.AppSettings["mealshift_url"].ToString());

            RestRequest request = new RestRequest("integration/tech-one/request-quote", Method.POST);
            request.AddHeader("ms-partner-id", objODBCdatareader["delivery_token"].ToString());
            request.AddHeader("ms-partner-token", objODBCdatareader["delivery_partner_token"].ToString());

            request.AddParameter("application/json", final, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {

                Rootobject3 data1 = JsonConvert.DeserializeObject<Rootobject3>(response.Content);

                // Math.Round uses to-even rounding at midpoints, e.g. 4.567 gives 4.57 and 0.125
                // gives 0.12.
                double roundedNumber = Math.Round(data1.price.DecimalPlaces, 2);


                // ToString uses the current culture, so the decimal separator stored in
                // delivery_fee_amount follows the server's culture settings.
                Do_price = roundedNumber.ToString();


                msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set address = '" + EscapeSql(customer_address) + "', delivery_fee_amount = '" + EscapeSql(Do_price) + "'" +
                        " where kot_gid = '" + EscapeSql(order_gid) + "'";

                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                // Exactly one affected row counts as success; zero, e.g. no row with this kot_gid,
                // logs the failing SQL.
                if (mnResult == 1)
                {
                    objresult.status = true;
                }
                else
                {
                    objresult.status = false;
                    objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updateOrderAddress.txt");
                }

            }

            return Do_price;
        }

        /// <summary>
        /// Sends the branch's partner id and secret to auth/token; on 200 it stores the new token
        /// and its expiry on the branch. Other outcomes change nothing and report nothing.
        /// </summary>
        public void MsexpiresTokenRegenrate(string branch_gid, string c_code)
        {

            string clientId = "";
            string secret_token = "";;

            msSQL = "select secret_token,delivery_token from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid = '" + EscapeSql(branch_gid) + "'";

            objODBCdatareader = objdbconn.GetDataReader(msSQL);

            if (objODBCdatareader.Read())
            {
                clientId = objODBCdatareader["delivery_token"].ToString();
                secret_token = objODBCdatareader["secret_token"].ToString();



                System.Net.ServicePointManager.SecurityProtocol =
                       System.Net.SecurityProtocolType.Tls |
                       System.Net.SecurityProtocolType.Tls11 |
                       System.Net.SecurityProtocolType.Tls12;


                RestClient client = new RestClient(ConfigurationManager.AppSettings["mealshift_url"].ToString());

                RestRequest request = new RestRequest("auth/token", Method.POST);
                request.AddHeader("ms-partner-id", objODBCdatareader["delivery_token"].ToString());


                // With no parameter type on a POST, RestSharp sends the secret as a form field in
                // the request body.
                request.AddParameter("secret", secret_token);

                IRestResponse response = client.Execute(request);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {

                    Msexpiretoken msexpire = JsonConvert.DeserializeObject<Msexpiretoken>(response.Content);

                    // Expiry is now plus expiresIn seconds, e.g. 3600 at 10:00:00 UTC is stored as
                    // 11:00:00.
                    DateTime msExpireDate = DateTime.UtcNow.AddSeconds(msexpire.expiresIn);
                    string msExpireDates = msExpireDate.ToString("yyyy-MM-dd HH:mm:ss");



                    // Besides the token and expiry, this update also blanks porter_req_id on the
                    // branch.
                    msSQL = "update " + QuoteSchema(c_code) + " .hrm_mst_tbranch set delivery_partner_token = '" + EscapeSql(msexpire.token) + "', porter_req_id = '', msexpiry_date = '" + msExpireDates + "' where branch_gid = '" + EscapeSql(branch_gid) + "' ";

                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                }


            }

            // Closes the shared reader field, which CalculateDeliveryOrder reassigns right after
            // this returns.
            objODBCdatareader.Close();

        }

        /// <summary>
        /// Returns the shared result; status is set by the publish step, the unknown-partner
        /// branch, or stays as before if no order row is found.
        /// </summary>
        public result DeliveryOrderCreations(string c_code, string order_gid)
        {
            try
            {
                string branch_gid = "";
                branch_gid = getbranch(c_code, order_gid);
                msSQL = " select b.customer_phone,b.contactperson_name,b.kot_delivery_charges, a.address1, b.address,a.manager_number, a.branch_name,a.client_id, a.latitude_from, a.longitude_from, "
                       + " b.latitude_to, b.longitude_to from " + QuoteSchema(c_code) + ".hrm_mst_tbranch a "
                       + " left join " + QuoteSchema(c_code) + ".otl_trn_tkot b on a.branch_gid=b.branch_gid "
                       + " where b.kot_gid='" + EscapeSql(order_gid) + "';";

            // This reader stays on the joined order and branch row while the partner query runs,
            // so the publish step can read customer and address fields from it.
            objMySqlDataReader = objdbconn.GetDataReader(msSQL);
            if (objMySqlDataReader.Read())
            {
                // msexpiry_date is selected but no refresh happens here; the stored
                // delivery_partner_token is sent as is.
                msSQL = " select delivery_partner,delivery_token,delivery_partner_token,secret_token ,msexpiry_date from " + QuoteSchema(c_code) + ". hrm_mst_tbranch where " +
                                                " branch_gid = '" + EscapeSql(branch_gid) + "'";

                objODBCdatareader = objdbconn.GetDataReader(msSQL);

                if (objODBCdatareader.Read())
                {

                    switch (objODBCdatareader["delivery_partner"].ToString())
                    {
                        case "MEALSHIFT":


                            MealshiftDelivery_order(objODBCdatareader, objMySqlDataReader, order_gid, c_code, branch_gid);

                            break;

                        default:
                            objresult.status = false;
                            objresult.message = "Unknown Delivery Partner!!";
                            break;

                    }
                }
                objODBCdatareader.Close();


            }

                objMySqlDataReader.Close();

            }

            catch (Exception ex)
            {
                // Logs the exception text; status keeps its earlier value and only the message
                // changes.
                objcmnfunctions.LogForAudit("Update failed : " + ex.Message.ToString(), "/WhatsAppOrders/ErrorLog/Update/DeliveryOrderCreations.txt");
                objresult.message = ex.Message.ToString();
            }
            finally
            {
                if (objMySqlDataReader != null)
                    objMySqlDataReader.Close();
                if (objODBCdatareader != null)
                    objODBCdatareader.Close();
            }
            return objresult;
        }

        /// <summary>
        /// Builds the publish payload from the order row and the partner headers from the branch
        /// row, then records the partner's order id on success.
        /// </summary>
        private void MealshiftDelivery_order(IDataReader objODBCdatareader, IDataReader objMySqlDataReader, string order_gid, string c_code, string branch_gid)
        {
            msorder ord = new  msorder();

            ord.id = order_gid;
            ord.clientReference = objMySqlDataReader["client_id"].ToString();
            ord.customer = new customer1();
            ord.customer.name = objMySqlDataReader["contactperson_name"].ToString();
            ord.customer.phone = objMySqlDataReader["customer_phone"].ToString();
            ord.payment = new payment1();
            // Payment type is fixed as PAID for every published order.
            ord.payment.paymentType = "PAID";
            // If the charge is a decimal it is rounded to even, e.g. 12.5 gives 12 and 13.5 gives
            // 14; a NULL charge throws InvalidCastException, caught by DeliveryOrderCreations.
            int val = Convert.ToInt32(objMySqlDataReader["kot_delivery_charges"]);
            ord.payment.amount = val;
            ord.location = new location();
            // Uses the order's delivery address (b.address), not the branch address1.
            ord.location.fullAddress = objMySqlDataReader["address"].ToString();

            String final = JsonConvert.SerializeObject(ord);

            System.Net.ServicePointManager.SecurityProtocol =
                       System.Net.SecurityProtocolType.Tls |
                       System.Net.SecurityProtocolType.Tls11 |
                       System.Net.SecurityProtocolType.Tls12;


            RestClient client = new RestClient(ConfigurationManager.AppSettings["mealshift_url"].ToString());

            RestRequest request = new RestRequest("integration/tech-one/publish", Method.POST);
            request.AddHeader("ms-partner-id", objODBCdatareader["delivery_token"].ToString());
            request.AddHeader("ms-partner-token", objODBCdatareader["delivery_partner_token"].ToString());



            request.AddParameter("application/json", final, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {

                // Only the id from the response is used, as the partner's order reference.
                Mdlorderres ord1 = JsonConvert.DeserializeObject<Mdlorderres>(response.Content);

                


                // Sets order_creation to Y alongside the partner id so the order row shows it was
                // published.
                msSQL = " UPDATE " + QuoteSchema(c_code) + ".otl_trn_tkot SET " +
                        "  deliveryOrder_id = '" + EscapeSql(ord1.id) + "', " +
                        "order_creation = 'Y'  " +
                        " WHERE kot_gid = '" + EscapeSql(order_gid) + "'";

                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                // One affected row sets status true; otherwise status is false and the SQL is
                // written to the tracking log.
                if (mnResult == 1)
                {
                    objresult.status = true;
                }
                else
                {
                    objresult.status = false;
                    objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updateTrackingUrls.txt");
                }


            }

        }
    }

}
