/*
 * Turns a WhatsApp form submission into a stored invoice, attaches a payment link in the
 * background, and later sends the invoice and the link to the customer through a messaging API.
 * The form endpoints insert a row into otl_trn_whatsappinvoice, reply at once, and start a thread
 * that picks Razorpay, Stripe or a UPI QR code from the payment_gateway header; each of those
 * writes payment_link and payment_id back onto the same row. Checkpdfandpaymenturl reports whether
 * pdf_url and payment_link are both filled, and UPISendinvoicetocustomer then sends two template
 * messages, the second only after the first is accepted. Every endpoint takes the tenant schema
 * from the c_code header, catches and logs its exceptions, and answers HTTP 200 with the request
 * model, whose api_message carries the outcome code.
 */
using RestSharp;
using StoryboardAPI.Models;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ems.utilities.Functions;
using System.Text;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Web;
using System.IO;
using System.Globalization;
using QRCoder;

namespace StoryboardAPI.Controllers
{
    public partial class WOSCustomizeController : ApiController
    {
        /// <summary>
        /// Sends a stored invoice to its customer as two WhatsApp template messages: first the PDF,
        /// name and amount, then the payment link. api_message becomes "500" if the first send is
        /// not accepted and "200" only if both are accepted. If the invoice row is missing, or only
        /// the second send fails, api_message keeps whatever the caller sent. The HTTP status is
        /// 200 in every case, including exceptions, which are only logged.
        /// </summary>
        [HttpPost]
        [ActionName("UPISendinvoicetocustomer")]
        public HttpResponseMessage UPISendinvoicetocustomer(Mdlinvoiceform values)
        {
            try
            {
                // GetValues throws when the c_code header is absent; the catch below logs that and
                // the caller still gets 200.
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                // Branch-specific workspace, channel and access token for the messaging API, used
                // by both sends below.
                whatsappconfiguration1 whatsappcredentialsV2 = whatsappcredentials(c_code, values.branch_gid);
                // Reads the row written by whatsappinvoiceform and completed by the payment-link
                // methods; payment_link holds whatever those methods stored, which can be a short
                // code or a QR image address.
                msSQL = "select customer_contactnumber,invoice_date,customer_name,invoice_amount,pdf_url,payment_link from " + QuoteSchemaName(c_code) + ".otl_trn_whatsappinvoice where pinvoice_gid = '" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                // Only the first matching row is used. This reader stays open until after the
                // second message body is built, because that body also reads
                // customer_contactnumber and payment_link from it.
                if (objODBCdatareader.Read())
                {

                    // Every interpolated value passes through JavaScriptStringEncode, so a quote
                    // or backslash in a name or URL cannot end the JSON string early. The
                    // template's project and version come from the request model, not from the
                    // database.
                    var jsonBody = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["customer_contactnumber"].ToString()) + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + HttpUtility.JavaScriptStringEncode(values.project_id) + "\",\"version\":\"" + HttpUtility.JavaScriptStringEncode(values.version_id) + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"pdf_url\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["pdf_url"].ToString()) + "\"},{\"type\":\"string\",\"key\":\"customer_name\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["customer_name"].ToString()) + "\"},{\"type\":\"string\",\"key\":\"invoice_amount\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["invoice_amount"].ToString()) + "\"}]}}";
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // Create a client object that represents the MessageBird API.
                    var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());

                    // Messages are posted to the channel that belongs to the branch's workspace,
                    // so both the workspace and channel ids must be set for the call to reach the
                    // right sender.
                    var request = new RestRequest("/workspaces/" + whatsappcredentialsV2.workspace_id + "/channels/" + whatsappcredentialsV2.channel_id + "/messages", Method.POST);
                    // The stored token is sent as the whole authorization header value, so it must
                    // already contain any scheme prefix the API expects.
                    request.AddHeader("authorization", "" + whatsappcredentialsV2.access_token + "");
                    request.AddParameter("application/json", jsonBody, ParameterType.RequestBody);
                    IRestResponse response = client.Execute(request);
                    var responseData = JsonConvert.DeserializeObject<Results>(response.Content);

                    // The API answers 202 Accepted for a queued message. The second message is
                    // attempted only in that case; any other status, including a failed
                    // connection, sets "500".
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {

                        // Default to empty strings so a branch without UPI template settings still
                        // yields a body, just with empty projectId and version.
                        var upi_project_id = "";
                        var upi_version_id = "";
                        msSQL = $"select upi_project_id,upi_version_id from {QuoteSchemaName(c_code)}.hrm_mst_tbranch where branch_gid = '" + MySqlHelper.EscapeString(values.branch_gid ?? "") + "'";
                        objOdbcDataReader3 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                        // branch_gid is treated as unique; only the first row is read.
                        if (objOdbcDataReader3.Read())
                        {
                            upi_project_id = objOdbcDataReader3["upi_project_id"].ToString();
                            upi_version_id = objOdbcDataReader3["upi_version_id"].ToString();

                        }
                        // Closed here because objOdbcDataReader3 has no finally block of its own.
                        objOdbcDataReader3.Close();

                        // The second template carries only the payment_link parameter, sent to the
                        // same contact number as the first message.
                        var jsonBody2 = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["customer_contactnumber"].ToString()) + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + HttpUtility.JavaScriptStringEncode(upi_project_id) + "\",\"version\":\"" + HttpUtility.JavaScriptStringEncode(upi_version_id) + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"payment_link\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["payment_link"].ToString()) + "\"}]}}";
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                        // Create a client object that represents the MessageBird API.
                        var client1 = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());

                        var request1 = new RestRequest("/workspaces/" + whatsappcredentialsV2.workspace_id + "/channels/" + whatsappcredentialsV2.channel_id + "/messages", Method.POST);
                        request1.AddHeader("authorization", "" + whatsappcredentialsV2.access_token + "");
                        request1.AddParameter("application/json", jsonBody2, ParameterType.RequestBody);
                        IRestResponse response1 = client.Execute(request1);
                        var responseData1 = JsonConvert.DeserializeObject<Results>(response1.Content);

                        // Only when the second message is also accepted is the invoice treated as
                        // delivered; a rejected second send leaves api_message unchanged.
                        if (response1.StatusCode == HttpStatusCode.Accepted)
                        {
                            values.api_message = "200";

                            // Marking invoice_send='Y' records that both messages went out.
                            msSQL = $"update {QuoteSchemaName(c_code)}.otl_trn_whatsappinvoice set invoice_send='Y' where pinvoice_gid='{MySqlHelper.EscapeString(values.pinvoice_gid ?? "")}'";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                            // Zero affected rows means no row matched pinvoice_gid; this is logged
                            // but does not change the "200" already set.
                            if (mnResult == 0)
                            {
                                objcmnfunctions.LogForAudit("Invoice send flag Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Sendinvoicetocustomer.txt");

                            }
                        }
                    }
                    else
                    {
                        // Reached only when the first message is not accepted.
                        values.api_message = "500";
                    }

                }
                // Closed after both sends, since the second body still needs the open row.
                objODBCdatareader.Close();

            }
            catch (Exception e)
            {
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0} ", MethodBase.GetCurrentMethod().Name) + " **********" + e.Message.ToString() + "***********" + values?.message + "*****Query****" + msSQL + "*******Apiref********", "ErrorLog/WOS/ Log" + DateTime.Now.ToString("yyyy - MM - dd HH") + ".txt");

            }
            finally
            {
                // Releases the reader when an exception skipped the close in the try block.
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);

        }


        /// <summary>
        /// Loads one branch's payment gateway keys into a new model. The query splits the shared
        /// key1 column by gateway, so razorpay_accname is filled only for RAZORPAY and stripe_key
        /// only for STRIPE; the other is NULL, which ToString turns into "". key2 is returned for
        /// every gateway. With no matching branch, or on an exception (logged), the model comes
        /// back with its default field values.
        /// </summary>
        public paymentgatewayconfiguration1 paymentgatewaycredentials1(string c_code,string branch_gid)
        {
            paymentgatewayconfiguration1 mdlwhatsappconfiguration = new paymentgatewayconfiguration1();
            try
            {
                // Example: a branch with payment_gateway 'STRIPE' yields key1 NULL and key3 equal
                // to its stored key1.
                msSQL = $" SELECT CASE WHEN payment_gateway = 'RAZORPAY' THEN key1 ELSE NULL END AS key1,key2,CASE WHEN payment_gateway = 'STRIPE' THEN key1 ELSE NULL END AS key3,payment_gateway FROM {QuoteSchemaName(c_code)}.hrm_mst_tbranch where branch_gid = '{MySqlHelper.EscapeString(branch_gid ?? "")}'; ";
                rzoobjODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                // Only the first row is read; branch_gid is treated as unique.
                if (rzoobjODBCdatareader.Read())
                {
                    mdlwhatsappconfiguration.razorpay_accname = rzoobjODBCdatareader["key1"].ToString();
                    mdlwhatsappconfiguration.razorpay_accpwd = rzoobjODBCdatareader["key2"].ToString();
                    mdlwhatsappconfiguration.stripe_key = rzoobjODBCdatareader["key3"].ToString();
                    mdlwhatsappconfiguration.payment_gateway = rzoobjODBCdatareader["payment_gateway"].ToString();

                }
                rzoobjODBCdatareader.Close();

            }
            catch (Exception e)
            {
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0}", MethodBase.GetCurrentMethod().Name) + "***********" + e.Message.ToString() + "*****Query****" + msSQL + "*******Apiref********", "/WhatsAppOrders/ErrorLog/Configuration/DaWhatsappproductpricemanagement.cs " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                // Runs even when an exception skipped the close in the try block.
                if (rzoobjODBCdatareader != null) { rzoobjODBCdatareader.Close(); }
            }
            return mdlwhatsappconfiguration;
        }


        /// <summary>
        /// Tells the caller whether the invoice is ready to send. api_message is "200" only when
        /// the row exists and both pdf_url and payment_link are non-empty, and "201" otherwise.
        /// Because the payment link is written by a background thread after whatsappinvoiceform
        /// returns, a caller can repeat this call until it gets "200" and then call
        /// UPISendinvoicetocustomer.
        /// </summary>
        [HttpPost]
        [ActionName("Checkpdfandpaymenturl")]
        public HttpResponseMessage Checkpdfandpaymenturl(Mdlinvoiceform values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                // The pinvoice_gid returned by whatsappinvoiceform identifies the row.
                msSQL = "select pdf_url,payment_link from " + QuoteSchemaName(c_code) + ".otl_trn_whatsappinvoice where pinvoice_gid = '" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                if (objODBCdatareader.Read())
                {

                    // A NULL column reads as "" through ToString, so NULL and empty text both
                    // count as not ready.
                    if (!string.IsNullOrEmpty(objODBCdatareader["pdf_url"].ToString()) && !string.IsNullOrEmpty(objODBCdatareader["payment_link"].ToString()))
                    {
                        values.api_message = "200";
                    }
                    else
                    {
                        values.api_message = "201";
                    }


                }
                else
                {
                    // A missing row is reported the same way as an unfinished one.
                    values.api_message = "201";
                }
                objODBCdatareader.Close();

            }
            catch (Exception e)
            {
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0} ", MethodBase.GetCurrentMethod().Name) + " **********" + e.Message.ToString() + "***********" + values?.message + "*****Query****" + msSQL + "*******Apiref********", "ErrorLog/WOS/ Log" + DateTime.Now.ToString("yyyy - MM - dd HH") + ".txt");
            }
            finally
            {
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }





        /// <summary>
        /// Creates an invoice from a WhatsApp form reply and starts payment-link creation. It
        /// resolves the branch from the channel, loads the invoice template ids and the tenant's
        /// default currency, inserts the invoice row, then starts a thread for the gateway named in
        /// the payment_gateway header. "200" is returned as soon as the insert succeeds, before the
        /// link exists; the caller learns the new pinvoice_gid from the returned model.
        /// </summary>
        [HttpPost]
        [ActionName("whatsappinvoiceform")]
        public HttpResponseMessage whatsappinvoiceform(Mdlinvoiceform values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                // Accepted values are RAZORPAY, STRIPE and QR_UPI; any other value still inserts
                // the invoice but starts a thread that creates no link.
                string payment_gateway= Request.Headers.GetValues("payment_gateway").FirstOrDefault();
                // The branch comes from the WhatsApp channel the message arrived on, so every
                // later branch lookup depends on this value.
                values.branch_gid = getBranchGID(values.message.channelId, c_code);

                string currency_code = "";
                string currencyexchange_gid = "";

                // When the branch has no WHATSAPP INVOICE template, project_id, version_id and
                // template_status keep the values the caller sent.
                msSQL = $"select project_id,version_id from {QuoteSchemaName(c_code)}.otl_trn_twhatsapptemplate where template_message_purpose = 'WHATSAPP INVOICE' and branch_gid='" + MySqlHelper.EscapeString(values.branch_gid ?? "") + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                // template_status "200" tells the caller a template was found.
                if (objODBCdatareader.Read())
                {
                    values.project_id= objODBCdatareader["project_id"].ToString();
                    values.version_id = objODBCdatareader["version_id"].ToString();
                    values.template_status = "200";
                }
                objODBCdatareader.Close();

                // Only the first default currency row is read; when none exists, currency_code
                // stays "" and no dialling prefix is added.
                msSQL = $"select currency_code,currencyexchange_gid from {QuoteSchemaName(c_code)}.crm_trn_tcurrencyexchange where default_currency = 'Y'";
                orderobjODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                if (orderobjODBCdatareader.Read())
                {
                    currency_code = orderobjODBCdatareader["currency_code"].ToString();
                    currencyexchange_gid = orderobjODBCdatareader["currencyexchange_gid"].ToString();

                }
                orderobjODBCdatareader.Close();

                // Spaces are removed from the name only. Each field then has backslashes doubled
                // and single quotes backslash-escaped, because these values are placed directly
                // into the insert text. Example: "A B'C" becomes "AB\'C".
                values.customer_name = values.formResponse.jsonResponse.customer_name != null ? values.formResponse.jsonResponse.customer_name.Replace(" ", "").Replace("\\", "\\\\").Replace("'", "\\'") : null;
                // A null field stays null and is inserted as empty text between the quotes.
                values.customer_contactnumber = values.formResponse.jsonResponse.customer_contactnumber != null ? values.formResponse.jsonResponse.customer_contactnumber.Replace("\\", "\\\\").Replace("'", "\\'") : null;
                values.customer_address = values.formResponse.jsonResponse.customer_address != null ? values.formResponse.jsonResponse.customer_address.Replace("\\", "\\\\").Replace("'", "\\'") : null;
                values.details = values.formResponse.jsonResponse.details != null ? values.formResponse.jsonResponse.details.Replace("\\", "\\\\").Replace("'", "\\'") : null;
                values.amount = values.formResponse.jsonResponse.amount != null ? values.formResponse.jsonResponse.amount.Replace("\\", "\\\\").Replace("'", "\\'") : null;

                // The country dialling prefix is chosen from the default currency: INR adds +91
                // and GBP adds +44. Example: "9876543210" with INR becomes "+919876543210". Other
                // currencies keep the number as typed.
                if (currency_code == "INR")
                {
                    values.customer_contactnumber = "+91" + values.customer_contactnumber;
                }
                else if (currency_code == "GBP")
                {
                    values.customer_contactnumber = "+44" + values.customer_contactnumber;
                }


                // New invoice id; it later keys the payment-link update, the redirect URL and the
                // QR file name.
                values.pinvoice_gid = objcmnfunctions.GetMasterGID("VSOP", c_code, "", "");// VSOP -WHATSAPP INVOICE 
                // invoice_date holds only the date, raised_date holds date and time, and
                // raisedby_number records the sender's identifier.
                msSQL = $"insert into {QuoteSchemaName(c_code)}.otl_trn_whatsappinvoice(pinvoice_gid,invoice_date,customer_name,customer_contactnumber,customer_address,invoice_details,invoice_amount,raisedby_number,raised_date,branch_gid,currency_gid,currency_code)" +
                        "values('" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "','" + DateTime.Now.ToString("yyyy-MM-dd") + "','" + values.customer_name + "','" + values.customer_contactnumber + "','" + values.customer_address + "','" + values.details + "','" + values.amount + "','" + MySqlHelper.EscapeString(values.identifierValue ?? "") + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + MySqlHelper.EscapeString(values.branch_gid ?? "") + "','" + MySqlHelper.EscapeString(currencyexchange_gid ?? "") + "','" + MySqlHelper.EscapeString(currency_code ?? "") + "')";
                mnResult1 = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                // A non-zero count means the row exists, so the background work has a row to
                // update.
                if (mnResult1 != 0) //Master Table insert
                {
                    // HttpContext.Current is tied to the request thread, so it is captured here
                    // and assigned again inside the new thread for code that needs it there.
                    var ctx = HttpContext.Current;
                    // The thread receives this same values instance and writes payment_link and
                    // related fields onto it; the request does not wait for it.
                    Thread x = new Thread(new ThreadStart(() => {
                        HttpContext.Current = ctx;

                        // Razorpay links are always created in INR, while Stripe and UPI use the
                        // tenant's default currency code.
                        if (payment_gateway== "RAZORPAY")
                        {
                            rzoinvoicepaymentlink(values, c_code);
                        }
                        else if (payment_gateway == "STRIPE")
                        {
                            stripeinvoicepaymentlink(values, c_code, currency_code);
                        }
                        else if (payment_gateway == "QR_UPI")
                        {
                            UPIInvoiceGenerateqrcode(values, c_code, currency_code);
                        }

                    }));
                    // Started without Join, so the response is built while the link is still being
                    // created.
                    x.Start();

                    // "200" confirms the insert only; use Checkpdfandpaymenturl to learn when the
                    // payment link is stored.
                    values.api_message = "200";
                }
                else
                {
                    values.api_message = "500";
                }


            }
            catch (Exception e)
            {
                // Any exception, including a missing header or missing formResponse, is reported
                // with this text instead of a numeric code.
                values.api_message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while Inserting Form Details. " + e.ToString(), "/WhatsAppOrders/ErrorLog/Update/whatsappinvoiceform.txt");
            }
            finally
            {
                // The readers are shared members, so they are closed here even if an exception
                // came before their own close calls.
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
                if (orderobjODBCdatareader != null)
                {
                    orderobjODBCdatareader.Close();
                }

            }

            // The returned model includes the new pinvoice_gid and the cleaned customer fields.
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;

        }


        /// <summary>
        /// Goes through the same steps as whatsappinvoiceform with the same queries, escaping,
        /// dialling prefixes, background dispatch and result codes, under its own action name; a
        /// change to either method usually has to be made in both.
        /// </summary>
        [HttpPost]
        [ActionName("whatsappinvoiceformV2")]
        public HttpResponseMessage whatsappinvoiceformV2(Mdlinvoiceform values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                // An unknown or empty gateway value still inserts the invoice but creates no link.
                string payment_gateway = Request.Headers.GetValues("payment_gateway").FirstOrDefault();
                // Branch resolution from the channel drives the template, credentials and UPI
                // lookups that follow.
                values.branch_gid = getBranchGID(values.message.channelId, c_code);

                string currency_code = "";
                string currencyexchange_gid = "";

                msSQL = $"select project_id,version_id from {QuoteSchemaName(c_code)}.otl_trn_twhatsapptemplate where template_message_purpose = 'WHATSAPP INVOICE' and branch_gid='" + MySqlHelper.EscapeString(values.branch_gid ?? "") + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                if (objODBCdatareader.Read())
                {
                    values.project_id = objODBCdatareader["project_id"].ToString();
                    values.version_id = objODBCdatareader["version_id"].ToString();
                    values.template_status = "200";
                }
                objODBCdatareader.Close();

                msSQL = $"select currency_code,currencyexchange_gid from {QuoteSchemaName(c_code)}.crm_trn_tcurrencyexchange where default_currency = 'Y'";
                orderobjODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                if (orderobjODBCdatareader.Read())
                {
                    currency_code = orderobjODBCdatareader["currency_code"].ToString();
                    currencyexchange_gid = orderobjODBCdatareader["currencyexchange_gid"].ToString();

                }
                orderobjODBCdatareader.Close();

                // Same cleaning as the first form method: spaces are removed from the name, and
                // backslashes and quotes are escaped for the insert text.
                values.customer_name = values.formResponse.jsonResponse.customer_name != null ? values.formResponse.jsonResponse.customer_name.Replace(" ", "").Replace("\\", "\\\\").Replace("'", "\\'") : null;
                values.customer_contactnumber = values.formResponse.jsonResponse.customer_contactnumber != null ? values.formResponse.jsonResponse.customer_contactnumber.Replace("\\", "\\\\").Replace("'", "\\'") : null;
                values.customer_address = values.formResponse.jsonResponse.customer_address != null ? values.formResponse.jsonResponse.customer_address.Replace("\\", "\\\\").Replace("'", "\\'") : null;
                values.details = values.formResponse.jsonResponse.details != null ? values.formResponse.jsonResponse.details.Replace("\\", "\\\\").Replace("'", "\\'") : null;
                values.amount = values.formResponse.jsonResponse.amount != null ? values.formResponse.jsonResponse.amount.Replace("\\", "\\\\").Replace("'", "\\'") : null;

                // Dialling prefix chosen from the default currency, +91 for INR and +44 for GBP.
                if (currency_code == "INR")
                {
                    values.customer_contactnumber = "+91" + values.customer_contactnumber;
                }
                else if (currency_code == "GBP")
                {
                    values.customer_contactnumber = "+44" + values.customer_contactnumber;
                }


                values.pinvoice_gid = objcmnfunctions.GetMasterGID("VSOP", c_code, "", "");// VSOP -WHATSAPP INVOICE 
                msSQL = $"insert into {QuoteSchemaName(c_code)}.otl_trn_whatsappinvoice(pinvoice_gid,invoice_date,customer_name,customer_contactnumber,customer_address,invoice_details,invoice_amount,raisedby_number,raised_date,branch_gid,currency_gid,currency_code)" +
                        "values('" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "','" + DateTime.Now.ToString("yyyy-MM-dd") + "','" + values.customer_name + "','" + values.customer_contactnumber + "','" + values.customer_address + "','" + values.details + "','" + values.amount + "','" + MySqlHelper.EscapeString(values.identifierValue ?? "") + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + MySqlHelper.EscapeString(values.branch_gid ?? "") + "','" + MySqlHelper.EscapeString(currencyexchange_gid ?? "") + "','" + MySqlHelper.EscapeString(currency_code ?? "") + "')";
                mnResult1 = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                if (mnResult1 != 0) //Master Table insert
                {
                    // Captures the request context so the gateway methods on the new thread see
                    // the same HttpContext.
                    var ctx = HttpContext.Current;
                    Thread x = new Thread(new ThreadStart(() => {
                        HttpContext.Current = ctx;

                        if (payment_gateway == "RAZORPAY")
                        {
                            rzoinvoicepaymentlink(values, c_code);
                        }
                        else if (payment_gateway == "STRIPE")
                        {
                            stripeinvoicepaymentlink(values, c_code, currency_code);
                        }
                        else if (payment_gateway == "QR_UPI")
                        {
                            UPIInvoiceGenerateqrcode(values, c_code, currency_code);
                        }


                    }));
                    x.Start();

                    // Reports only that the insert succeeded; the link is created afterwards.
                    values.api_message = "200";
                }
                else
                {
                    values.api_message = "500";
                }


            }
            catch (Exception e)
            {
                values.api_message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while Inserting Form Details. " + e.ToString(), "/WhatsAppOrders/ErrorLog/Update/whatsappinvoiceform.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
                if (orderobjODBCdatareader != null)
                {
                    orderobjODBCdatareader.Close();
                }

            }

            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;

        }

        /// <summary>
        /// Creates a Razorpay payment link for the invoice amount and stores its short code and
        /// reference on the invoice row. It runs on the background thread started by the form
        /// endpoints and reports nothing to the caller; failures only go to the log.
        /// </summary>
        public void rzoinvoicepaymentlink(Mdlinvoiceform values, string c_code)
        {
            try
            {
                // The reference sent to Razorpay and stored as payment_id is the tenant code and a
                // new request id joined by '|'.
                string payment_id = objcmnfunctions.GetMasterGID("RQST", c_code, "", "");
                payment_id = c_code + '|' + payment_id;

                // Razorpay credentials are the branch's key1 and key2; key1 is empty unless the
                // branch gateway is RAZORPAY.
                paymentgatewayconfiguration1 paymentgatewayconfigurationMdl = paymentgatewaycredentials1(c_code,values.branch_gid);

                // HTTP Basic authentication: "id:secret" encoded in Base64 after the "Basic "
                // scheme.
                var Base64Code = Convert.ToBase64String(Encoding.ASCII.GetBytes(paymentgatewayconfigurationMdl.razorpay_accname + ":" + paymentgatewayconfigurationMdl.razorpay_accpwd));
                var Authorization = "Basic " + Base64Code;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);
                var request = new RestRequest("/v1/payment_links", Method.POST);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", Authorization);

                long expiryTimeInSeconds;
                // The link expires 24 hours from now, sent as Unix seconds.
                DateTimeOffset aabb = DateTimeOffset.UtcNow;
                aabb = aabb.AddHours(24);
                expiryTimeInSeconds = aabb.ToUnixTimeSeconds();
                // Amount is converted to the smallest currency unit: "149.99" becomes 14999. A
                // null amount makes decimal.Parse throw, which the catch below logs. UPI_ENABLE is
                // placed unquoted, so the setting must be a JSON literal. The invoice id is
                // appended straight after the configured redirect URL, followed by the tenant code
                // as v2.
                var body = "{\"upi_link\": " + ConfigurationManager.AppSettings["UPI_ENABLE"] + ", " +
                    "\"accept_partial\": false," +
                    "\"amount\": " + (int)(decimal.Parse(values.amount, CultureInfo.InvariantCulture) * 100) + "," +
                    "\"currency\": \"INR\"," +
                    "\"reference_id\": \"" + payment_id + "\"," +
                    "\"reminder_enable\": false," +
                    "\"expire_by\":" + expiryTimeInSeconds + "," +
                    "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString()
                    + $"{values.pinvoice_gid}&v2={c_code}&v3=SBS" +
                "\",\"callback_method\": \"get\"}";
                request.AddParameter("application/json", body, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                // Success is taken as 200 OK only; any other status logs the response body under
                // the tenant's folder.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    MdlRazorpayResponse mdlRazorpayResponse = JsonConvert.DeserializeObject<MdlRazorpayResponse>(response.Content);
                    // Only the part after Razorpay's short-link host is stored, so payment_link
                    // holds the short code rather than the full URL.
                    values.payment_link = mdlRazorpayResponse.short_url.Replace("https://rzp.io/", "");
                    msSQL = $"update {QuoteSchemaName(c_code)}.otl_trn_whatsappinvoice set payment_link = '" + MySqlHelper.EscapeString(values.payment_link ?? "") + "',payment_id='" + MySqlHelper.EscapeString(payment_id ?? "") + "' where pinvoice_gid = '" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                    // Zero rows means the invoice row was not found; this is logged.
                    if (mnResult == 0)
                    {
                        objcmnfunctions.LogForAudit("Invoice PaymentlinkUpdate failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/rzoinvoicepaymentlink.txt");

                    }

                }
                else
                {
                    objcmnfunctions.LogForAudit("Error occured while creatingrzpaymentlink: " + response.Content, c_code + "/errorLog/rzoinvoicepaymentlink/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }

            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while Creatingrzpaymentlink " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/rzoinvoicepaymentlink.txt");
            }
        }

        /// <summary>
        /// Creates a Stripe payment link for a single line item, the invoice details at the invoice
        /// amount, and stores the link code and Stripe's link id on the invoice row. Like the
        /// Razorpay method it runs on the background thread and only logs failures.
        /// </summary>
        public void stripeinvoicepaymentlink(Mdlinvoiceform values, string c_code,string currency_code)
        {
            try
            {

                paymentgatewayconfiguration1 paymentgatewayconfigurationMdl = paymentgatewaycredentials1(c_code, values.branch_gid);

                // Stripe uses the secret key as the Basic auth user name with an empty password,
                // hence the trailing ":".
                var Base64Code = Convert.ToBase64String(Encoding.ASCII.GetBytes(paymentgatewayconfigurationMdl.stripe_key + ":"));
                                var Authorization = "Basic " + Base64Code;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["stripeBaseURL"].ToString());

                string expiryTimeInSeconds;
                DateTimeOffset aabb = DateTimeOffset.Now;
                aabb = aabb.AddMinutes(60);
                expiryTimeInSeconds = aabb.ToUnixTimeSeconds().ToString();
                // Converted to the smallest currency unit, e.g. "25.50" becomes 2550; a null or
                // non-numeric amount throws into the catch.
                int amtVal = (int)(decimal.Parse(values.amount, CultureInfo.InvariantCulture) * 100);

                var request = new RestRequest("/v1/payment_links", Method.POST);
                request.AddHeader("Authorization", Authorization);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                // The request is form-encoded, so nested fields use Stripe's bracket key syntax;
                // the invoice details text becomes the product name.
                request.AddParameter("line_items[0][price_data][product_data][name]", values.details);
                request.AddParameter("line_items[0][price_data][currency]", currency_code);
                    request.AddParameter("line_items[0][price_data][unit_amount]", amtVal); 
                request.AddParameter("line_items[0][quantity]", 1);
                request.AddParameter("after_completion[type]", "redirect");
                    // After payment the customer is redirected to the configured URL with the
                    // invoice id appended and the tenant code as v2.
                    request.AddParameter("after_completion[redirect][url]", ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.pinvoice_gid + $"&v2={c_code}&v3=SBS");

                IRestResponse response = client.Execute(request);
                // Only 200 OK counts as success; other statuses log the response body.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    MdlStripePaymentLink mdlRazorpayResponse = JsonConvert.DeserializeObject<MdlStripePaymentLink>(response.Content);
                    // The stored link keeps only the part after Stripe's checkout host, and
                    // payment_id takes Stripe's own link id.
                    values.payment_link = mdlRazorpayResponse.url.Replace("https://buy.stripe.com/", "");
                    msSQL = $"update {QuoteSchemaName(c_code)}.otl_trn_whatsappinvoice set payment_link = '" + MySqlHelper.EscapeString(values.payment_link ?? "") + "',payment_id='" + MySqlHelper.EscapeString(mdlRazorpayResponse.id ?? "") + "' where pinvoice_gid = '" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                    if (mnResult == 0)
                    {
                        objcmnfunctions.LogForAudit("Invoice stpaymentlinkUpdate failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/stripeinvoicepaymentlink.txt");

                    }

                }
                else
                {
                    objcmnfunctions.LogForAudit("Error occured while creatingstpaymentlink: " + response.Content, c_code + "/errorLog/rzoinvoicepaymentlink/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }

            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while creatingstpaymentlink " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/stripeinvoicepaymentlink.txt");
            }
        }

        /// <summary>
        /// Builds a UPI payment URI for the invoice, draws it as a PNG QR code, uploads the image
        /// to blob storage and stores the image address as the invoice's payment_link. It runs on
        /// the background thread, writes request_ID, transaction_refid, upiLink, qr_code and
        /// payment_link onto the model, and logs every failure instead of throwing.
        /// </summary>
        public void UPIInvoiceGenerateqrcode(Mdlinvoiceform values, string c_code, string currency_code)
        {
            try
            {
                // The transaction reference is the tenant code and a new request id joined by '|';
                // it is placed in the UPI URI and stored as payment_id.
                values.request_ID = objcmnfunctions.GetMasterGID("RQST", c_code, "", "");
                values.transaction_refid = c_code + '|' + values.request_ID;

                string upi_id = "";
                string branch_name = "";
                // The branch's UPI id and name become the payee fields of the URI; if the branch
                // row is missing both stay "", which yields an empty payee.
                msSQL = $"select upi_id,branch_name from {QuoteSchemaName(c_code)}.hrm_mst_tbranch where branch_gid = @branch_gid";
                using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
                {
                    connection.Open();
                    MySqlCommand command = new MySqlCommand(msSQL, connection);
                    command.Parameters.AddWithValue("@branch_gid", values.branch_gid);
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read.
                        if (reader.Read())
                        {
                            upi_id = reader["upi_id"].ToString();
                            branch_name = reader["branch_name"].ToString();
                        }
                    }
                }

                // UPI payment link: payee, payee name, amount, currency, note and the transaction reference
                values.upiLink = "upi://pay?pa=" + Uri.EscapeDataString(upi_id) + "&pn=" + Uri.EscapeDataString(branch_name) +
                    "&am=" + decimal.Parse(values.amount, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture) +
                    "&cu=" + currency_code + "&tn=" + Uri.EscapeDataString("Invoice " + values.pinvoice_gid) + "&tr=" + Uri.EscapeDataString(values.transaction_refid);

                // Anything else in the URI must be percent-encoded, which is why each free-text
                // value is passed through EscapeDataString. Amount example: "149.5" becomes
                // "149.50", always with two decimals and a dot.
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // Error correction level Q lets the code still scan with part of it damaged.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(values.upiLink, QRCodeGenerator.ECCLevel.Q);
                // 10 is the pixel size of each QR module in the PNG.
                byte[] qrCodeImage = new PngByteQRCode(qrCodeData).GetGraphic(10);

                // The file is named after the invoice id, so regenerating for the same invoice in
                // the same month targets the same blob path.
                string qrFileName = BlobFileNameConvert(values.pinvoice_gid) + ".png";
                // Images are grouped by tenant, year and month; the month is not zero-padded, e.g.
                // 3 rather than 03.
                string qrPath = c_code + "/WOS/InvoiceQR/" + DateTime.Now.Year + "/" + DateTime.Now.Month + "/";
                MemoryStream ms = new MemoryStream(qrCodeImage);
                // The link is stored only when the upload reports success; otherwise the UPI URI
                // is logged and payment_link stays unchanged.
                if (objcmnfunctions.UploadStream(ConfigurationManager.AppSettings["blob_containername"], qrPath + qrFileName, ".png", ms))
                {
                    // Builds the image address from the container, path and file name, followed by
                    // the configured blob_imagepath settings; the first is appended directly and
                    // the rest are joined with '&'.
                    values.qr_code = ConfigurationManager.AppSettings["blob_containername"] + "/" + qrPath + qrFileName + ConfigurationManager.AppSettings["blob_imagepath2"] + "&" + ConfigurationManager.AppSettings["blob_imagepath3"] + "&" + ConfigurationManager.AppSettings["blob_imagepath4"] + "&" + ConfigurationManager.AppSettings["blob_imagepath5"] + "&" + ConfigurationManager.AppSettings["blob_imagepath6"] + "&" + ConfigurationManager.AppSettings["blob_imagepath7"] + "&" + ConfigurationManager.AppSettings["blob_imagepath8"];
                    // The QR image address serves as the payment link, so Checkpdfandpaymenturl
                    // sees it as set and UPISendinvoicetocustomer sends it in the payment_link
                    // template.
                    values.payment_link = values.qr_code;
                    // The update uses bound parameters, so the link and reference need no manual
                    // escaping.
                    msSQL = $"update {QuoteSchemaName(c_code)}.otl_trn_whatsappinvoice set payment_link = @payment_link, payment_id = @payment_id where pinvoice_gid = @pinvoice_gid";
                    using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
                    {
                        connection.Open();
                        MySqlCommand command = new MySqlCommand(msSQL, connection);
                        command.Parameters.AddWithValue("@payment_link", values.payment_link);
                        command.Parameters.AddWithValue("@payment_id", values.transaction_refid);
                        command.Parameters.AddWithValue("@pinvoice_gid", values.pinvoice_gid);
                        mnResult = command.ExecuteNonQuery();
                    }
                    // Zero rows means no invoice row matched; this is logged.
                    if (mnResult == 0)
                    {
                        objcmnfunctions.LogForAudit("Invoice UPI QR code Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/UPIInvoiceGenerateqrcode.txt");
                    }
                }
                else
                {
                    objcmnfunctions.LogForAudit("Error occured while uploading UPI QR code: " + values.upiLink, c_code + "/errorLog/UPIInvoiceGenerateqrcode/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while creating UPI QR code " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/UPIInvoiceGenerateqrcode.txt");
            }
        }

    }
}
