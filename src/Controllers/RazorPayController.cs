/*
 * Creates Razorpay payment links for restaurant orders and records each link against its order.
 * Each of the four POST actions reads the tenant schema from the c_code header and loads the order
 * row and its branch. When the branch allows it, the action applies an order-type promo through
 * checkpromocode, then fetches the branch's gateway keys through paymentgatewaycredentials1. It
 * posts a hand-built JSON body to the gateway's payment_links endpoint with zero, one or two route
 * transfers; the actions differ in which linked accounts receive transfers and how those amounts
 * are derived. On success the link id, addon charges and final total are written back by
 * updatePaymentLink on a separate thread while the response returns at once, and SQL text and row
 * counts pass through shared instance fields.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using StoryboardAPI.Models;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// Every action sits under api/RazorPay and is chosen by its ActionName; AllowAnonymous lets
    /// the calls through without the Authorize filter's identity check.
    /// </summary>
    [RoutePrefix("api/RazorPay")]
    [AllowAnonymous]
    public class RazorPayController : ApiController
    {
        /// <summary>
        /// Shared database helper: every query and update here runs through its GetDataReader,
        /// GetExecuteScalar and ExecuteNonQuerySQL calls, each given the complete SQL text built in
        /// msSQL.
        /// </summary>
        ems.utilities.Functions.dbconn objdbconn = new ems.utilities.Functions.dbconn();
        ems.utilities.Functions.Fnazurestorage objFnazurestorage = new ems.utilities.Functions.Fnazurestorage();
        /// <summary>
        /// Supplies LogForAudit, which writes error text to the named log file, and GetMasterGID,
        /// which the actions use to generate the request-specific part of reference_id.
        /// </summary>
        ems.utilities.Functions.cmnfunctions objcmnfunctions = new ems.utilities.Functions.cmnfunctions();

        /// <summary>
        /// Typed shape of the payment-link request body; the actions write the same fields as a
        /// JSON string rather than serializing this class, so wire-format changes are made in those
        /// strings.
        /// </summary>
        public class createpaymentlinkrequest
        {
            public int amount { get; set; }
            public String currency { get; set; }
            public bool accept_partial { get; set; }
            public String reference_id { get; set; }
            public bool reminder_enable { get; set; }
            public String callback_url { get; set; }
            public String callback_method { get; set; }
            /// <summary>
            /// options.order.transfers carries the route split: each Transfer moves part of the
            /// paid amount to a linked account.
            /// </summary>
            public Options options { get; set; }
        }

        public class Options
        {
            public Order order { get; set; }
        }

        public class Order
        {
            public Transfer[] transfers { get; set; }
        }

        public class Transfer
        {
            public string account { get; set; }
            /// <summary>
            /// Smallest currency unit: the actions multiply rupee values by 100, so 45.50 is sent
            /// as 4550.
            /// </summary>
            public int amount { get; set; }
            public string currency { get; set; }
        }

        /// <summary>
        /// Target for JsonConvert on a successful create call; the actions read only id and
        /// short_url from it, and any field absent from the JSON keeps its default.
        /// </summary>
        public class createpaymentlinkresponse
        {
            public bool accept_partial { get; set; }
            public int amount { get; set; }
            public int amount_paid { get; set; }
            public string callback_method { get; set; }
            public string callback_url { get; set; }
            public int cancelled_at { get; set; }
            public int created_at { get; set; }
            public String currency { get; set; }
            public Object[] customer { get; set; }
            public String description { get; set; }
            public int expire_by { get; set; }
            public int expired_at { get; set; }
            public int first_min_partial_amount { get; set; }
            /// <summary>
            /// Gateway link id; this, not the short URL, is what updatePaymentLink stores in the
            /// order's payment_link column.
            /// </summary>
            public String id { get; set; }
            public Object notes { get; set; }
            public Notify notify { get; set; }
            public Object[] options { get; set; }
            public Object payments { get; set; }
            public String reference_id { get; set; }
            public bool reminder_enable { get; set; }
            public Object[] reminders { get; set; }
            /// <summary>
            /// Customer-facing link; the actions return only the part after the short-link host in
            /// values.payment_link.
            /// </summary>
            public String short_url { get; set; }
            public String status { get; set; }
            public int updated_at { get; set; }
            public bool upi_link { get; set; }
            public String user_id { get; set; }
            public bool whatsapp_link { get; set; }
        }

        public class Notify
        {
            public bool email { get; set; }
            public bool sms { get; set; }
            public bool whatsapp { get; set; }
        }


        MySqlDataReader objMySqlDataReader;
        MySqlDataReader odbcDataReader;
        /// <summary>
        /// Reader used by paymentgatewaycredentials1 for the branch key row.
        /// </summary>
        MySqlDataReader objOdbcDataReader;
        /// <summary>
        /// Reader the actions use for the order row and, in Primarysplitpaymentlinkrp, reuse for
        /// the branch row after the first one is closed.
        /// </summary>
        MySqlDataReader objMySqlDataReader11;
        MySqlDataReader catalogDataReader;
        MySqlDataReader trackingodbcreader;
        /// <summary>
        /// Promo row reader in checkpromocode; objODBCdatareader1 below holds the order row that is
        /// checked against the promo's amount range.
        /// </summary>
        MySqlDataReader objODBCdatareader;
        MySqlDataReader objODBCdatareader1;
        MySqlDataReader deltypedatareader;
        MySqlDataReader objODBCdatareader2;
        MySqlDataReader sendconfirmationreader;

        /// <summary>
        /// Holds the most recent SQL text; each method overwrites it before running a query, so the
        /// error log in paymentgatewaycredentials1 records whatever query was last assigned.
        /// </summary>
        string msSQL = string.Empty;
        /// <summary>
        /// Affected-row count from the latest ExecuteNonQuerySQL; updatePaymentLink reads it to
        /// decide whether the update succeeded.
        /// </summary>
        int mnResult;
        int mnResult1;
        int mnResult2;
        int mnResult3;
        int mnResult4;
        int mnResult5;
        int mnResult6;
        DataTable dt_datatable;
        DataTable dt_datatable1;
        DataTable objDataTable;
        result objresult = new result();

        /// <summary>
        /// Escapes quotes and other special characters for a MySQL string literal through
        /// MySqlHelper.EscapeString; null comes back unchanged, and string concatenation in the
        /// queries then turns it into an empty literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? value : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Reduces a schema name to letters, digits and underscores so it can be placed in front of
        /// a table name; for example "ab-c.d" becomes "abcd", and null passes through.
        /// </summary>
        private static string SqlName(string value)
        {
            return value == null ? value : new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
        }

        /// <summary>
        /// Reads the gateway keys for one branch. The CASE expressions route key1 by gateway: for a
        /// RAZORPAY branch key1 fills razorpay_accname and stripe_key is empty, for a STRIPE branch
        /// the reverse, while key2 is always returned as razorpay_accpwd. A null column reads as an
        /// empty string through DBNull.ToString. When no row matches or the query throws, the
        /// object is returned with its fields as constructed, and the failure goes only to the
        /// audit log.
        /// </summary>
        public paymentgatewayconfiguration1 paymentgatewaycredentials1(string c_code, string branch_gid)
        {
            paymentgatewayconfiguration1 objpaymentConfigurtion = new paymentgatewayconfiguration1();
            try
            {
                c_code = SqlName(c_code);
                branch_gid = EscapeSql(branch_gid);

                msSQL = " SELECT CASE WHEN payment_gateway = 'RAZORPAY' THEN key1 ELSE NULL END AS key1,key2,CASE WHEN payment_gateway = 'STRIPE' THEN key1 ELSE NULL END AS key3,payment_gateway FROM " + c_code + ".hrm_mst_tbranch where branch_gid = '" + branch_gid + "'; ";
                objOdbcDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                // Only the first matching row is read; any further branch rows with the same gid
                // are ignored.
                if (objOdbcDataReader.Read())
                {
                    objpaymentConfigurtion.razorpay_accname = objOdbcDataReader["key1"].ToString();
                    objpaymentConfigurtion.razorpay_accpwd = objOdbcDataReader["key2"].ToString();
                    objpaymentConfigurtion.stripe_key = objOdbcDataReader["key3"].ToString();
                    objpaymentConfigurtion.payment_gateway = objOdbcDataReader["payment_gateway"].ToString();
                }
                objOdbcDataReader.Close();
            }
            catch (Exception ex)
            {
                // The log file name carries an hour stamp, so errors land in one file per hour;
                // the entry holds the method name, the exception message and the query in msSQL.
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0}", System.Reflection.MethodInfo.GetCurrentMethod().Name) + "***********" + ex.Message + "*****Query****" + msSQL + "*******Apiref********", "/WhatsAppOrders/ErrorLog/Configuration/DaWhatsappproductpricemanagement.cs " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");

            }
            finally
            {
                // Closes the reader on the error path, where the Close inside the try was skipped
                // by the throw.
                if ((objOdbcDataReader != null))
                {
                    objOdbcDataReader.Close();
                }
            }
            return objpaymentConfigurtion;
        }

        /// <summary>
        /// Writes the gateway link id to the order and, when amount is given, also the addon
        /// charges and the final total. The actions call it from a background thread after a
        /// successful create and pass the total after any discount. A later request therefore sees
        /// a non-empty payment_link and skips both the promo step and the discount subtraction.
        /// Returns false when the update touches no row or throws; the calling threads ignore the
        /// result, so failures show only in the log.
        /// </summary>
        public bool updatePaymentLink(string c_code, String payment_link, String order_gid, string addon, string amount="")
        {
            try
            {
                c_code = SqlName(c_code);
                payment_link = EscapeSql(payment_link);
                order_gid = EscapeSql(order_gid);

                // An empty addon becomes 0 so that double.Parse below has a number; a non-numeric
                // addon still throws and ends as a false result.
                if (string.IsNullOrEmpty(addon))
                {
                    addon = "0";
                }


                // With no amount, only the link column changes; the stored addon charges and total
                // stay as they were.
                if (string.IsNullOrEmpty(amount))
                {
                    msSQL = " update " + c_code + ".otl_trn_tkot set payment_link = '" + payment_link + "'" +
                   "where kot_gid = '" + order_gid + "'";
                }
                else
                {
                    // The addon passes through double.Parse, so text such as "12.50" is written
                    // back as 12.5, while amount is written as the caller's string.
                    msSQL = " update " + c_code + ".otl_trn_tkot set payment_link = '" + payment_link + "'" +
                   ", addon_charges = '" + double.Parse(addon) + "',kot_tot_price = '" + amount + "' where kot_gid = '" + order_gid + "'";
                }



                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                // Zero affected rows counts as failure: the SQL with its values is logged and
                // false returned.
                if (mnResult == 0)
                {
                    objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/createPaymentLinkRP.txt");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // ex.ToString includes the stack trace, unlike the ex.Message logged by
                // paymentgatewaycredentials1.
                objcmnfunctions.LogForAudit("Exception occured while updating payment link: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/createPaymentLinkRP.txt");
                return false;
            }
        }

        // Applies the promo code of the order type when the cart value falls within its min and max value
        public void checkpromocode(string order_gid, string c_code)
        {
            // The promo looked up is the one whose code equals the order's type. When that promo
            // is active and unexpired, and the order's line_items_total falls within its range,
            // promo_code and discount_amount are written to the order row. Callers read
            // discount_amount again afterward instead of getting a return value. Exceptions are
            // logged and swallowed, and the order row is left without a discount.
            try
            {
                string min_amount = "";
                string max_amount = "";
                string is_percentage = "";
                string discount_amount = "";
                string order_type = "";
                string promocode="";

                c_code = SqlName(c_code);
                order_gid = EscapeSql(order_gid);

                msSQL = "select order_type from "+ c_code + " .otl_trn_tkot where kot_gid = '"+ order_gid + "'";
              // Only the three known order types are kept; any other value, including an empty
              // result, leaves order_type empty, and the promo lookup then searches for an empty
              // code.
              string order_type1 = objdbconn.GetExecuteScalar(msSQL);
                if(order_type1 == "PICK UP")
                { 
                    order_type = order_type1;
                }
                else if(order_type1 == "DELIVERY")
                {
                    order_type = order_type1;
                }
                else if(order_type1 == "DINE-IN")
                {
                    order_type = order_type1;
                }

                // The char_length test next to the equality requires the stored code to have
                // exactly the order type's length, so a code with trailing spaces does not match
                // even where the collation would compare it as equal. FORMAT returns the discount
                // as text with two decimals, for example 25 as "25.00".
                msSQL = " select promo_code, format(discount_amount,2) as discount_amount,min_amount,max_amount" +
                    ",is_percentage  from " + c_code + ".otl_mst_tpromocode  where promo_code = '" + order_type.Trim().Replace("'", "\\'") + "' " +
                    " and char_length(promo_code) = char_length('" + order_type.Trim().Replace("'", "\\'") + "') " +
                    " and status='Y' "+
                    " and  end_date >= CURRENT_TIMESTAMP";
                // Only the first row read is used; with several active rows for one code and no
                // ORDER BY, which one comes first is not fixed.
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    min_amount = objODBCdatareader["min_amount"].ToString();
                    max_amount = objODBCdatareader["max_amount"].ToString();
                    discount_amount = objODBCdatareader["discount_amount"].ToString();
                    is_percentage = objODBCdatareader["is_percentage"].ToString();

                    // A max_amount read as "0.00" means no ceiling, so only the minimum is
                    // checked. Example: with min 200 and max 0.00 a line total of 350 qualifies;
                    // with max 300 it does not.
                    if (max_amount == "0.00")
                    {
                        msSQL = " select kot_tot_price,kot_delivery_charges from " + c_code + ".otl_trn_tkot where line_items_total >= '" + min_amount + "'  and kot_gid = '" + order_gid + "'";

                    }
                    else
                    {
                        msSQL = " select kot_tot_price,kot_delivery_charges from " + c_code + ".otl_trn_tkot where line_items_total >= '" + min_amount + "' and line_items_total <= '" + max_amount + "' and kot_gid = '" + order_gid + "'";
                    }
                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                    // No row means the line total lies outside the range, or the order is missing,
                    // and nothing is written.
                    if (objODBCdatareader1.Read())
                    {
                        // For percentage promos the stored amount is a rate applied to the total
                        // without delivery: a total of 550 with delivery 50 and rate 10 gives (550
                        // − 50) × 0.10 = 50. Flat promos keep the formatted amount from the promo
                        // row as it is.
                        if (is_percentage == "Y")
                        {
                            // A null price or delivery column reads as an empty string,
                            // double.Parse throws, and the catch logs it without writing a
                            // discount.
                            double kot_tot_price = double.Parse(objODBCdatareader1["kot_tot_price"].ToString());
                            double kot_delivery_charges = double.Parse(objODBCdatareader1["kot_delivery_charges"].ToString());
                            kot_tot_price = kot_tot_price - kot_delivery_charges;
                            double percentage = double.Parse(discount_amount);
                            discount_amount = ((kot_tot_price * (percentage / 100))).ToString();
                        }
                        // The code written is the order type itself, the same text matched as the
                        // promo's code above.
                        msSQL = " update " + c_code + ".otl_trn_tkot set promo_code = '" + order_type.Replace("'", "\\'") + "'" +
                            ", discount_amount = '" + discount_amount + "' where kot_gid = '" + order_gid + "'";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                    }


                    // The order-row reader is closed before the promo reader that encloses it.
                    objODBCdatareader1.Close();


                }
                objODBCdatareader.Close();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while updating promo code: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }

            finally
            {
                // Closing both readers here covers the paths where an exception skipped the Close
                // calls above.
                if ((objODBCdatareader != null))
                {
                    objODBCdatareader.Close();
                }

                if ((objODBCdatareader1 != null))
                {
                    objODBCdatareader1.Close();
                }
            }
        }

        /// <summary>
        /// Creates a single-transfer payment link. It charges the order total, minus a discount the
        /// first time only, and routes the order's delivery charge to the branch account registered
        /// with acc_type ALL. The HTTP status is always 200; success is signalled by values.status
        /// and failures by values.message.
        /// </summary>
        [HttpPost, ActionName("splitpaymentlinkrp")]
        public HttpResponseMessage splitpaymentlinkrp(MdlOrderDispatchMode values)
        {
            try
            {
                String branch_gid = "";
                String payment_link = "";
                double delivery_charges = 0;
                String promo_flag = "";
                double addon_charges = 0;

                // The schema comes from the c_code header; a missing header makes GetValues throw,
                // which lands in the catch below. SqlName strips the value to a bare identifier
                // before it is placed in front of each table name.
                string c_code = SqlName(Request.Headers.GetValues("c_code").FirstOrDefault());

                //Get total estimate value.
                msSQL = " select kot_tot_price from " + c_code + ".otl_trn_tkot where kot_gid='" + EscapeSql(values.order_gid) + "'";
                // The scalar query runs twice, once to test for an empty result and once to use
                // it; an empty result becomes 0.00, which ends the request at the zero check
                // below.
                double kot_tot_price = Double.Parse(objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00");

                msSQL = " select branch_gid,kot_delivery_charges, addon_charges, payment_link from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                objMySqlDataReader11 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                // If the order row is missing, branch_gid stays empty and the later branch,
                // account and key queries find nothing. A null delivery or addon column reads as
                // an empty string and makes double.Parse throw into the catch.
                if (objMySqlDataReader11.Read())
                {
                    branch_gid = objMySqlDataReader11["branch_gid"].ToString();
                    payment_link = objMySqlDataReader11["payment_link"].ToString();
                    delivery_charges = double.Parse(objMySqlDataReader11["kot_delivery_charges"].ToString());
                    addon_charges = double.Parse(objMySqlDataReader11["addon_charges"].ToString());
                }
                objMySqlDataReader11.Close();

                msSQL = " select promo_flag from " + c_code + " .hrm_mst_tbranch " +
               " where branch_gid = '" + branch_gid + "' ";
                promo_flag = objdbconn.GetExecuteScalar(msSQL);
                // The promo step runs only when the branch allows promos and the order has no link
                // yet, so a repeated link request does not recompute the discount.
                if (promo_flag == "Y" && payment_link == "")
                {
                    checkpromocode(values.order_gid, c_code);
                }

                // Promo code 
                msSQL = " select discount_amount from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                // Read after checkpromocode so that a discount it has just written is included.
                double discount = Double.Parse(objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00");


                // A zero total returns at once with the message; values.status is left as the
                // caller sent it.
                if (kot_tot_price == 0)
                {
                    values.message = "Error occured while generating payment link: Order values is 0 for the order: " + values.order_gid;
                    return Request.CreateResponse(HttpStatusCode.OK, values);
                }

                // Example: a first request with total 500 and discount 50 charges 450 and stores
                // 450 as kot_tot_price; a later request finds the link set, charges the stored 450
                // unchanged and still reports a discount of 50.
                if (discount != 0)
                {
                    // an order that has had a link keeps its discounted total (updatePaymentLink): the discount is taken once
                    if (payment_link == "")
                    {
                        kot_tot_price -= discount;
                    }
                    // The discount is reported whenever it is non-zero, including requests where
                    // it was not subtracted.
                    values.discount_amount = discount.ToString();
                }

                // Get Accounts for restraunt
                msSQL = " select account_id from " + c_code + " .otl_trn_paymentlinkaccounts " +
                            " where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                // Linked account that receives the transfer; with no matching row it is empty, the
                // body carries a blank account id, and the outcome then depends on the gateway
                // reply handled below.
                String restraunt_account_id = objdbconn.GetExecuteScalar(msSQL);

                //to get reference id
                String reference_id = objcmnfunctions.GetMasterGID("RQST", c_code, "", "");
                // The reference is prefixed with the schema: for schema abc and a generated id X1
                // it reads abc|X1.
                reference_id = c_code + "|" + reference_id;

                paymentgatewayconfiguration1 objpay = paymentgatewaycredentials1(c_code, branch_gid);

                // HTTP Basic credentials: key1 and key2 joined by a colon and Base64-encoded as
                // ASCII; for a branch whose gateway is not RAZORPAY key1 came back empty, so only
                // ':' and key2 are encoded.
                var texttoencode = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(objpay.razorpay_accname + ':' + objpay.razorpay_accpwd));
                var auth_code = "Basic " + texttoencode;

                // Sets TLS 1.2 process-wide on ServicePointManager before the outbound call; this
                // affects every later connection in the process, not only this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The base address and the callback prefix both come from appSettings; a missing
                // paymentredirect_URL key makes ToString throw into the catch.
                var client = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);

                var request = new RestRequest("/v1/payment_links", Method.POST);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", auth_code);


                // Amounts go out in paise: a total of 249.5 becomes 24950 and delivery 40 becomes
                // 4000. The callback URL is the configured prefix with the order gid, then '&v2='
                // and the schema, appended, so the prefix has to end where the order gid belongs.
                request.AddParameter("application/json", "{\"accept_partial\": false," +
                    "\"amount\": " + (kot_tot_price * 100) + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\"," +
                    "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                    "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":" +
                    "[{\"account\":\"" + restraunt_account_id + "\"," +
                    "\"amount\":" + (delivery_charges * 100) + "," +
                    " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}", ParameterType.RequestBody);
                // Synchronous call; the request thread waits for the gateway reply.
                IRestResponse response = client.Execute(request);

                // Only status 200 counts as success; any other status, including other 2xx codes,
                // is reported with the raw response body.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    createpaymentlinkresponse objcreatepaymentlinkresponse = JsonConvert.DeserializeObject<createpaymentlinkresponse>(response.Content);

                    // The caller gets only the path part after the short-link host.
                    values.payment_link = objcreatepaymentlinkresponse.short_url.Replace("https://rzp.io/", "");
                    values.kot_total_price = kot_tot_price.ToString();
                    // estimate_total is the charged total less delivery; with 450 charged and
                    // delivery 40 it is 410.
                    values.estimate_total = (kot_tot_price - delivery_charges).ToString();
                    // The thread writes back the link id, addon charges and charged total without
                    // the response waiting for it, so a caller that reads the order at once may
                    // still see the earlier row. The captured HttpContext lets code that uses
                    // HttpContext.Current work on that thread.
                    var ctx = HttpContext.Current;
                    var t1 = new Thread(() =>
                    {
                        // Making the HttpContext available to the new thread.
                        HttpContext.Current = ctx;

                        updatePaymentLink(c_code, objcreatepaymentlinkresponse.id, values.order_gid, addon_charges.ToString(), kot_tot_price.ToString());
                    });

                    t1.Start();

                    values.status = true;

                }
                else
                {
                    // The gateway body is passed back in the message; values.status is not set
                    // here.
                    values.message = "Error occured while genreating link: " + response.Content.ToString();

                }
            }
            catch (Exception ex)
            {
                // Any exception, including parse failures on null columns, yields this fixed
                // message; the detail goes only to the log.
                values.message = "Exception occured while generating payment link";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Variant in which the restaurant account (acc_type ALL) receives the main share, shaped
        /// by the order type and the branch's addon1, default_tot_amount and split_flag. DINE-IN
        /// and PICK UP keep back a rounded addon1 share of the total; DELIVERY and any other type
        /// keep back the delivery charge. As in splitpaymentlinkrp, the promo step runs only before
        /// the first link, and the write-back runs on a separate thread.
        /// </summary>
        [HttpPost, ActionName("Primarysplitpaymentlinkrp")]
        public HttpResponseMessage Primarysplitpaymentlinkrp(MdlOrderDispatchMode values)
        {
            try
            {
                String branch_gid = "";
                String payment_link = "";
                double delivery_charges = 0;
                String no_delivery_charge_value = "";
                String promo_flag = "";
                String is_split = "";
                String order_type = "";
                double addon1_option = 0;
                double addon_charges = 0.0;
                double order_value = 0;

                string c_code = SqlName(Request.Headers.GetValues("c_code").FirstOrDefault());

                //Get total estimate value.
                msSQL = " select kot_tot_price from " + c_code + ".otl_trn_tkot where kot_gid='" + EscapeSql(values.order_gid) + "'";
                double kot_tot_price = Double.Parse(objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00");

                msSQL = " select branch_gid,kot_delivery_charges,line_items_total, addon_charges, order_type, payment_link from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                objMySqlDataReader11 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objMySqlDataReader11.Read())
                {
                    branch_gid = objMySqlDataReader11["branch_gid"].ToString();
                    payment_link = objMySqlDataReader11["payment_link"].ToString();
                    order_type = objMySqlDataReader11["order_type"].ToString();
                    delivery_charges = double.Parse(objMySqlDataReader11["kot_delivery_charges"].ToString());
                    addon_charges = double.Parse(objMySqlDataReader11["addon_charges"].ToString());
                    order_value = double.Parse(objMySqlDataReader11["line_items_total"].ToString());
                }
                objMySqlDataReader11.Close();

                // Branch settings: addon1 is a rate applied to the total, and default_tot_amount
                // is an order-value threshold for the delivery-charge update below, where "0"
                // turns the update off. A null addon1 reads as an empty string and makes
                // double.Parse throw.
                msSQL = " select promo_flag,addon1,default_tot_amount,split_flag from " + c_code + " .hrm_mst_tbranch " +
               " where branch_gid = '" + branch_gid + "' ";
                objMySqlDataReader11 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                // If no branch row is found, promo_flag and split_flag stay empty and addon1 stays
                // 0, so the DINE-IN and PICK UP transfer becomes the whole total.
                if(objMySqlDataReader11.Read())
                {
                    promo_flag = objMySqlDataReader11["promo_flag"].ToString();
                    is_split = objMySqlDataReader11["split_flag"].ToString();
                    no_delivery_charge_value = objMySqlDataReader11["default_tot_amount"].ToString();
                    addon1_option = double.Parse(objMySqlDataReader11["addon1"].ToString());
                   
                }
                objMySqlDataReader11.Close();
                // Same once-only promo rule as in splitpaymentlinkrp.
                if (promo_flag == "Y" && payment_link == "")
                {
                    checkpromocode(values.order_gid, c_code);
                }

                // Promo code 
                msSQL = " select discount_amount from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                double discount = Double.Parse(objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00");


                if (kot_tot_price == 0)
                {
                    values.message = "Error occured while generating payment link: Order values is 0 for the order: " + values.order_gid;
                    return Request.CreateResponse(HttpStatusCode.OK, values);
                }

                if (discount != 0)
                {
                    // an order that has had a link keeps its discounted total (updatePaymentLink): the discount is taken once
                    if (payment_link == "")
                    {
                        kot_tot_price -= discount;
                    }
                    values.discount_amount = discount.ToString();
                }

                // Get Accounts for restraunt
                msSQL = " select account_id from " + c_code + " .otl_trn_paymentlinkaccounts " +
                            " where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                String restraunt_account_id = objdbconn.GetExecuteScalar(msSQL);

                //to get reference id
                String reference_id = objcmnfunctions.GetMasterGID("RQST", c_code, "", "");
                reference_id = c_code + "|" + reference_id;

                paymentgatewayconfiguration1 objpay = paymentgatewaycredentials1(c_code, branch_gid);

                var texttoencode = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(objpay.razorpay_accname + ':' + objpay.razorpay_accpwd));
                var auth_code = "Basic " + texttoencode;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);

                var request = new RestRequest("/v1/payment_links", Method.POST);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", auth_code);
                String json = "";
                // Example for DINE-IN with total 1000 and addon1 0.05: the kept share is
                // Math.Round(50, 2) = 50, so the transfer is 950 × 100 = 95000 paise out of 100000
                // charged.
                if (order_type == "DINE-IN")
                {
                    double addonserviceval = Math.Round(kot_tot_price * addon1_option, 2);
                    json = "{\"accept_partial\": false,\"amount\": "
                                + (kot_tot_price * 100)
                                + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\","
                                + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                + "{\"account\":\"" + restraunt_account_id + "\","
                                + "\"amount\":" + ((kot_tot_price - addonserviceval) * 100) + ","
                                + " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                }
                else if (order_type == "PICK UP")
                {
                    // PICK UP uses the same addon1 split as DINE-IN.
                    double addonserviceval = Math.Round(kot_tot_price * addon1_option, 2);
                    json = "{\"accept_partial\": false,\"amount\": "
                                        + (kot_tot_price * 100)
                                        + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                        + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\","
                                        + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                        + "{\"account\":\"" + restraunt_account_id + "\","
                                        + "\"amount\":" + ((kot_tot_price - addonserviceval) * 100) + ","
                                        + " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                }
                else if (order_type == "DELIVERY")
                {
                    // Delivery orders transfer the total less the delivery charge: a total of 560
                    // with delivery 60 sends 50000 of the 56000 paise.
                    json = "{\"accept_partial\": false,\"amount\": "
                                        + (kot_tot_price * 100)
                                        + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                        + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\","
                                        + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                        + "{\"account\":\"" + restraunt_account_id + "\","
                                        + "\"amount\":" + ((kot_tot_price - delivery_charges) * 100) + ","
                                        + " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                    // When the branch threshold is set, line_items_total reaches it and split_flag
                    // is N, the stored delivery charge is replaced by old_delivery_cost. An empty
                    // default_tot_amount is not "0" and makes double.Parse throw into the catch.
                    if (no_delivery_charge_value != "0" && order_value >= double.Parse(no_delivery_charge_value) && is_split == "N")
                    { 
                        msSQL = " update " + c_code + ".otl_trn_tkot set  kot_delivery_charges = old_delivery_cost where kot_gid = '" + EscapeSql(values.order_gid) + "'";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                    }
                    // The body is built again after the update, but from the delivery_charges
                    // value read at the start, so the transfer amount equals the one computed
                    // above; the update changes only the stored row.
                    json = "{\"accept_partial\": false,\"amount\": "
                                        + (kot_tot_price * 100)
                                        + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                        + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\","
                                        + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                        + "{\"account\":\"" + restraunt_account_id + "\","
                                        + "\"amount\":" + ((kot_tot_price - delivery_charges) * 100) + ","
                                        + " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                }
                else
                {
                    // Any other order type, including an empty one, uses the delivery split.
                    json = "{\"accept_partial\": false,\"amount\": "
                                        + (kot_tot_price * 100)
                                        + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                        + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\","
                                        + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                        + "{\"account\":\"" + restraunt_account_id + "\","
                                        + "\"amount\":" + ((kot_tot_price - delivery_charges) * 100) + ","
                                        + " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                }
                request.AddParameter("application/json", json, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    createpaymentlinkresponse objcreatepaymentlinkresponse = JsonConvert.DeserializeObject<createpaymentlinkresponse>(response.Content);

                    values.payment_link = objcreatepaymentlinkresponse.short_url.Replace("https://rzp.io/", "");
                    values.kot_total_price = kot_tot_price.ToString();
                    // estimate_total here subtracts delivery for every order type, including
                    // DINE-IN and PICK UP, whose transfer used the addon1 share instead.
                    values.estimate_total = (kot_tot_price - delivery_charges).ToString();
                    var ctx = HttpContext.Current;
                    var t1 = new Thread(() =>
                    {
                        // Making the HttpContext available to the new thread.
                        HttpContext.Current = ctx;

                        // addon_charges is the order's stored value, passed back unchanged, while
                        // the total is the charged amount after any discount.
                        updatePaymentLink(c_code, objcreatepaymentlinkresponse.id, values.order_gid, addon_charges.ToString(), kot_tot_price.ToString());
                    });

                    t1.Start();

                    values.status = true;

                }
                else
                {
                    values.message = "Error occured while genreating link: " + response.Content.ToString();

                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured while generating payment link";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// For delivery orders, splits the delivery charge between the DELIVERYCHARGES and
        /// SERVICECHARGES linked accounts; for other orders the link carries no transfers. The
        /// order's addon_charges column is read as the service charge, and the steps before the
        /// gateway call follow splitpaymentlinkrp.
        /// </summary>
        [HttpPost, ActionName("Multisplitpaymentlinkrp")]
        public HttpResponseMessage Multisplitpaymentlinkrp(MdlOrderDispatchMode values)
        {
            try
            {
                String branch_gid = "";
                String payment_link = "";
                String order_type = "";
                double delivery_charges = 0;
                String promo_flag = "";
                String service_restaurant = "";
                double service_charges = 0;

                string c_code = SqlName(Request.Headers.GetValues("c_code").FirstOrDefault());

                //Get total estimate value.
                msSQL = " select kot_tot_price from " + c_code + ".otl_trn_tkot where kot_gid='" + EscapeSql(values.order_gid) + "'";
                // An empty scalar result becomes 0.00 and ends the request at the zero check.
                double kot_tot_price = Double.Parse(objdbconn.GetExecuteScalar(msSQL)!=""? objdbconn.GetExecuteScalar(msSQL) :"0.00");

                msSQL = " select branch_gid,kot_delivery_charges, order_type,addon_charges, payment_link from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                objMySqlDataReader11 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objMySqlDataReader11.Read())
                {
                    branch_gid = objMySqlDataReader11["branch_gid"].ToString();
                    payment_link = objMySqlDataReader11["payment_link"].ToString();
                    order_type = objMySqlDataReader11["order_type"].ToString();
                    delivery_charges = double.Parse(objMySqlDataReader11["kot_delivery_charges"].ToString());
                    // addon_charges serves as the service share carved out of the delivery charge
                    // in the transfers below.
                    service_charges = double.Parse(objMySqlDataReader11["addon_charges"].ToString());
                }
                objMySqlDataReader11.Close();

                 msSQL = " select promo_flag from " + c_code + " .hrm_mst_tbranch " +
                " where branch_gid = '" + branch_gid + "' ";
                 promo_flag = objdbconn.GetExecuteScalar(msSQL);
                if (promo_flag == "Y" && payment_link == "")
                {
                checkpromocode(values.order_gid, c_code);
                }

                // Promo code 
                msSQL = " select discount_amount from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                double discount = Double.Parse(objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00");


                if(kot_tot_price == 0)
                {
                    values.message = "Error occured while generating payment link: Order values is 0 for the order: " + values.order_gid;
                    return Request.CreateResponse(HttpStatusCode.OK, values);
                }

                if(discount != 0)
                {
                    // an order that has had a link keeps its discounted total (updatePaymentLink): the discount is taken once
                    if (payment_link == "")
                    {
                        kot_tot_price -= discount;
                    }
                    values.discount_amount = discount.ToString();
                }

                // Get Accounts for delivery charges
                msSQL = " select account_id from " + c_code + " .otl_trn_paymentlinkaccounts " +
                            " where branch_gid = '" + branch_gid + "' and acc_type = 'DELIVERYCHARGES' ";
                // Either account id is empty when the branch has no row of that type, and the body
                // then carries a blank account.
                String delivery_charges_account_id = objdbconn.GetExecuteScalar(msSQL);

                msSQL = " select account_id from " + c_code + " .otl_trn_paymentlinkaccounts " +
                            " where branch_gid = '" + branch_gid + "' and acc_type = 'SERVICECHARGES' ";
                service_restaurant = objdbconn.GetExecuteScalar(msSQL);

                //to get reference id
                String reference_id = objcmnfunctions.GetMasterGID("RQST", c_code, "","");
                reference_id = c_code + "|" + reference_id;
                paymentgatewayconfiguration1 objpay =  paymentgatewaycredentials1(c_code, branch_gid);

                var texttoencode = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(objpay.razorpay_accname + ':' + objpay.razorpay_accpwd));
                var auth_code = "Basic " + texttoencode;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);

                var request = new RestRequest("/v1/payment_links", Method.POST);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", auth_code);
                String json = "";
                // Example: delivery 60 and service charge 10 send (60 − 10) × 100 = 5000 paise to
                // the delivery account and 1000 to the service account; no transfer is listed for
                // the rest of the charged total.
                if (order_type == "DELIVERY")
                {
                    json = "{\"accept_partial\": false,\"amount\": "+ (kot_tot_price*100)
                                +",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                +"\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\","
                                + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                + "{\"account\":\"" + delivery_charges_account_id + "\","
                                + "\"amount\":" + ((delivery_charges - service_charges) * 100) + ","
                                + "\"currency\":\"INR\"},"

                                + "{\"account\":\"" + service_restaurant + "\","
                                + "\"amount\":" + (service_charges * 100) + ","
                                + " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                }
                else
                {
                    // no delivery, so none of the delivery charge (and its service share) to pass on
                    json = "{\"accept_partial\": false,\"amount\": " + (kot_tot_price * 100)
                                + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\","
                                + "\"callback_method\": \"get\", \"notify\": {\"sms\": true, \"email\": true}}";
                }
               
                
                request.AddParameter("application/json", json, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    createpaymentlinkresponse objcreatepaymentlinkresponse = JsonConvert.DeserializeObject<createpaymentlinkresponse>(response.Content);

                    values.payment_link = objcreatepaymentlinkresponse.short_url.Replace("https://rzp.io/", "");
                    values.kot_total_price = kot_tot_price.ToString();
                    // estimate_total is the charged total less delivery, for example 560 − 60 =
                    // 500.
                    values.estimate_total = (kot_tot_price - delivery_charges).ToString();
                    var ctx = HttpContext.Current;
                    var t1 = new Thread(() =>
                    {
                        // Making the HttpContext available to the new thread.
                        HttpContext.Current = ctx;

                        // service_charges is written back as addon_charges, the column it was read
                        // from.
                        updatePaymentLink(c_code, objcreatepaymentlinkresponse.id, values.order_gid, service_charges.ToString(), kot_tot_price.ToString());
                    });

                    t1.Start();

                    values.status = true;

                }
                else
                {
                    values.message = "Error occured while genreating link: " + response.Content.ToString();

                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured while generating payment link";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Like Multisplitpaymentlinkrp, but the RESTAURANTCHARGES account always receives the
        /// total less the delivery charge. For delivery orders the delivery account also receives
        /// the delivery charge less the service charge. The service charge itself is routed to no
        /// account in the body.
        /// </summary>
        [HttpPost, ActionName("PrimaryMultisplitpaymentlinkrp")]
        public HttpResponseMessage PrimaryMultisplitpaymentlinkrp(MdlOrderDispatchMode values)
        {
            try
            {
                String branch_gid = "";
                String payment_link = "";
                String order_type = "";
                double delivery_charges = 0;
                String promo_flag = "";
                String service_restaurant = "";
                double service_charges = 0;

                string c_code = SqlName(Request.Headers.GetValues("c_code").FirstOrDefault());

                //Get total estimate value.
                msSQL = " select kot_tot_price from " + c_code + ".otl_trn_tkot where kot_gid='" + EscapeSql(values.order_gid) + "'";
                double kot_tot_price = Double.Parse(objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00");

                msSQL = " select branch_gid,kot_delivery_charges, order_type,addon_charges, payment_link from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                objMySqlDataReader11 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objMySqlDataReader11.Read())
                {
                    branch_gid = objMySqlDataReader11["branch_gid"].ToString();
                    payment_link = objMySqlDataReader11["payment_link"].ToString();
                    order_type = objMySqlDataReader11["order_type"].ToString();
                    delivery_charges = double.Parse(objMySqlDataReader11["kot_delivery_charges"].ToString());
                    service_charges = double.Parse(objMySqlDataReader11["addon_charges"].ToString());
                }
                objMySqlDataReader11.Close();

                msSQL = " select promo_flag from " + c_code + " .hrm_mst_tbranch " +
               " where branch_gid = '" + branch_gid + "' ";
                promo_flag = objdbconn.GetExecuteScalar(msSQL);
                // Same once-only promo rule as in the other actions.
                if (promo_flag == "Y" && payment_link == "")
                {
                    checkpromocode(values.order_gid, c_code);
                }

                // Promo code 
                msSQL = " select discount_amount from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSql(values.order_gid) + "'";
                double discount = Double.Parse(objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00");


                if (kot_tot_price == 0)
                {
                    values.message = "Error occured while generating payment link: Order values is 0 for the order: " + values.order_gid;
                    return Request.CreateResponse(HttpStatusCode.OK, values);
                }

                if (discount != 0)
                {
                    // an order that has had a link keeps its discounted total (updatePaymentLink): the discount is taken once
                    if (payment_link == "")
                    {
                        kot_tot_price -= discount;
                    }
                    values.discount_amount = discount.ToString();
                }

                // Get Accounts for delivery charges
                msSQL = " select account_id from " + c_code + " .otl_trn_paymentlinkaccounts " +
                            " where branch_gid = '" + branch_gid + "' and acc_type = 'DELIVERYCHARGES' ";
                // Empty when the branch has no DELIVERYCHARGES row.
                String delivery_charges_account_id = objdbconn.GetExecuteScalar(msSQL);

                msSQL = " select account_id from " + c_code + " .otl_trn_paymentlinkaccounts " +
                            " where branch_gid = '" + branch_gid + "' and acc_type = 'RESTAURANTCHARGES' ";
                // service_restaurant here holds the RESTAURANTCHARGES account.
                service_restaurant = objdbconn.GetExecuteScalar(msSQL);

                //to get reference id
                String reference_id = objcmnfunctions.GetMasterGID("RQST", c_code, "", "");
                reference_id = c_code + "|" + reference_id;
                paymentgatewayconfiguration1 objpay = paymentgatewaycredentials1(c_code, branch_gid);

                var texttoencode = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(objpay.razorpay_accname + ':' + objpay.razorpay_accpwd));
                var auth_code = "Basic " + texttoencode;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);

                var request = new RestRequest("/v1/payment_links", Method.POST);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", auth_code);
                String json = "";
                // Example: total 560, delivery 60 and service 10 give transfers of 50000 paise to
                // the restaurant and 5000 to delivery; 1000 of the 56000 paise charged appear in
                // no transfer.
                if (order_type == "DELIVERY")
                {
                    json = "{\"accept_partial\": false,\"amount\": " + (kot_tot_price * 100)
                                + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() 
                                + values.order_gid + "&v2=" + c_code + "\","
                                + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                + "{\"account\":\"" + service_restaurant + "\","
                                + "\"amount\":" + ((kot_tot_price - delivery_charges) * 100) + ","
                                + " \"currency\":\"INR\"},"
                                + "{\"account\":\"" + delivery_charges_account_id + "\","
                                + "\"amount\":" + ((delivery_charges - service_charges) * 100) + ","
                                + "\"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                }
                else
                {
                    // no delivery: the restaurant's share alone
                    json = "{\"accept_partial\": false,\"amount\": " + (kot_tot_price * 100)
                                + ",\"currency\": \"INR\",\"reference_id\": \"" + reference_id + "\","
                                + "\"reminder_enable\": false,\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString()
                                + values.order_gid + "&v2=" + c_code + "\","
                                + "\"callback_method\": \"get\", \"options\":{\"order\":{\"transfers\":["
                                + "{\"account\":\"" + service_restaurant + "\","
                                + "\"amount\":" + ((kot_tot_price - delivery_charges) * 100) + ","
                                + " \"currency\":\"INR\"} ]}},\"notify\": {\"sms\": true, \"email\": true}}";
                }

                request.AddParameter("application/json", json, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    createpaymentlinkresponse objcreatepaymentlinkresponse = JsonConvert.DeserializeObject<createpaymentlinkresponse>(response.Content);

                    values.payment_link = objcreatepaymentlinkresponse.short_url.Replace("https://rzp.io/", "");
                    values.kot_total_price = kot_tot_price.ToString();
                    // estimate_total equals the restaurant transfer expressed in rupees.
                    values.estimate_total = (kot_tot_price - delivery_charges).ToString();
                    var ctx = HttpContext.Current;
                    var t1 = new Thread(() =>
                    {
                        // Making the HttpContext available to the new thread.
                        HttpContext.Current = ctx;

                        // The service charge is passed back as addon_charges, and the total is the
                        // charged amount after any discount.
                        updatePaymentLink(c_code, objcreatepaymentlinkresponse.id, values.order_gid, service_charges.ToString(), kot_tot_price.ToString());
                    });

                    t1.Start();

                    values.status = true;

                }
                else
                {
                    values.message = "Error occured while genreating link: " + response.Content.ToString();

                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured while generating payment link";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
    }
}
