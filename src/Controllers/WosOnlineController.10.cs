/*
 * Handles the payment, KYC and channel-partner steps of an ordering backend kept in MySQL. It
 * stores payment links, sends WhatsApp template messages through a REST messaging API, marks
 * payments as paid and sends a confirmation, uploads KYC files to blob storage, deletes temporary
 * products, and creates or looks up channel partners. The methods share controller instance
 * fields: msSQL, mnResult, lsserver_details and several reader fields, and each method overwrites
 * them as it goes. updatepaymentstatus starts sendpaymentConfirmationMessage on a separate thread
 * once a payment turns Paid. Every action answers HTTP 200 and reports its outcome in the status
 * and message fields of the body.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Odbc;
using System.IO;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using ems.utilities.Functions;
using StoryboardAPI.Models;
using StoryboardAPI.Models.MdlWosOnline;
using System.Configuration;
using System.Web.Routing;
using System.Threading;
using RestSharp;
using System.Net.Sockets;
using static System.Net.Mime.MediaTypeNames;
using static StoryboardAPI.Models.MdlWosOnline.MdlWosOnline;
using System.Net.Mail;
using System.Net.NetworkInformation;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        /// <summary>
        /// Saves the payment link and id on the payment row. It then sends the link to the business
        /// over WhatsApp using the template for the gateway. When that message is accepted, it
        /// flags the payment and alerts the active Owner payment number with the PAYMENT RAISED
        /// template. commondb is a schema name joined straight into the SQL. values.status is only
        /// ever set to false here, so on full success it keeps the value the caller gave it.
        /// Nothing is returned, and exceptions are logged, not thrown.
        /// </summary>
        public void sendpayment(string commondb, mdlpayments values)
        {
            try
            {
                msSQL = "UPDATE " + commondb + ".otl_trn_tpayment SET payment_link = @payment_link,payment_id=@payment_id WHERE payment_gid = @payment_gid";
                // The connection string is fetched again for each statement and kept in the shared
                // lsserver_details field.
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection connLink = new MySqlConnection(lsserver_details))
                {
                    connLink.Open();
                    MySqlCommand cmdLink = new MySqlCommand(msSQL, connLink);
                    cmdLink.Parameters.AddWithValue("@payment_link", values.payment_link ?? "");
                    // Casting to object lets the ?? fall back to an empty string even though
                    // payment_id may not be a string.
                    cmdLink.Parameters.AddWithValue("@payment_id", (object)values.payment_id ?? "");
                    cmdLink.Parameters.AddWithValue("@payment_gid", values.payment_gid ?? "");
                    mnResult = cmdLink.ExecuteNonQuery();
                }
                // When zero rows are reported, no message is sent and no later step runs.
                if (mnResult == 0)
                {
                    objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/createPaymentLinkRP.txt");
                    values.status = false;
                }
                else
                {
                    // The gateway name picks the template purpose. Any gateway other than RAZORPAY
                    // or STRIPE leaves the purpose empty.
                    string payment_mode_string = "";
                    if (values.payment_gateway == "RAZORPAY")
                    {
                        payment_mode_string = "RAZORPAY PAYMENT REQUEST";
                    }
                    else if (values.payment_gateway == "STRIPE")
                    {
                        payment_mode_string = "STRIPE PAYMENT REQUEST";
                    }




                    // sent whatsapp message
                    msSQL = "select project_id,version_id,branch_gid from " + commondb + ".otl_trn_twhatsapptemplate where template_message_purpose = '"+ payment_mode_string + "'";

                    // This reader stays open past the send, because the flag update below still
                    // reads branch_gid from it.
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                    
                    // Only the first matching template row is used.
                    if (objODBCdatareader.Read())
                    {
                        
                        
                        // Messaging credentials are looked up by the branch stored on the template
                        // row, not by any branch on the payment.
                        OOwhatsappconfiguration objconfig = whatsappcredentials(commondb, objODBCdatareader["branch_gid"].ToString());
                        
                        // The request body names the business mobile number as receiver, the
                        // template project and version, the locale "en", and three parameters:
                        // owner name, business name and payment link. Values are joined into the
                        // text as they are.
                        var entity =
                        "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + values.bussiness_mobilenumber + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + objODBCdatareader["project_id"].ToString() +"\",\"version\":\""+ objODBCdatareader["version_id"].ToString() +"\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"bussiness_ownername\",\"value\":\"" + values.bussiness_ownername + "\"},{\"type\":\"string\",\"key\":\"bussiness_name\",\"value\":\"" + values.bussiness_name + "\"},{\"type\":\"string\",\"key\":\"payment_link\",\"value\":\"" + values.payment_link + "\"}]}}";

                        // ServicePointManager.SecurityProtocol is a process-wide static setting,
                        // so this affects every later outgoing connection in the application.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // The base URL comes from app settings. The path below adds the workspace
                        // and channel from the branch credentials.
                        var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                        var request = new RestRequest("/workspaces/" + objconfig.workspace_id + "/channels/" + objconfig.channel_id + "/messages", Method.POST);
                        // A null access token is sent as an empty authorization header.
                        request.AddHeader("authorization", objconfig.access_token ?? "");
                        request.AddParameter("application/json", entity, ParameterType.RequestBody);

                        IRestResponse response = client.Execute(request);


                        // Only 202 Accepted counts as sent. Any other status, including 200 or
                        // 201, goes to the error branch.
                        if (response.StatusCode == HttpStatusCode.Accepted)
                        {
                            // update whatsapp message flag
                            msSQL = "UPDATE " + commondb + ".otl_trn_tpayment SET payment_flag = 'Y',branch_gid=@branch_gid WHERE payment_gid = @payment_gid";
                            lsserver_details = objlogin.GetWosINDConnection();
                            using (MySqlConnection connFlag = new MySqlConnection(lsserver_details))
                            {
                                connFlag.Open();
                                MySqlCommand cmdFlag = new MySqlCommand(msSQL, connFlag);
                                // The branch saved on the payment is the template row's branch. It
                                // must be read before the reader is closed and reused further
                                // down.
                                cmdFlag.Parameters.AddWithValue("@branch_gid", objODBCdatareader["branch_gid"].ToString());
                                cmdFlag.Parameters.AddWithValue("@payment_gid", values.payment_gid ?? "");
                                mnResult = cmdFlag.ExecuteNonQuery();
                            }
                            // A failed flag update marks the call as failed, but the payment team
                            // is still notified below.
                            if (mnResult == 0)
                            {
                                objcmnfunctions.LogForAudit("Payment flag and branch Update failed at sendpayment : " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendpayment.txt");

                                values.status = false;
                            }
                            



                            //// send notification to payment team


                            // Get payment number 
                            msSQL = "select mobilenumber,name from " + commondb + ".otl_mst_tpaymentnumber where status='Y' and role='Owner' limit 1";
                            // A second reader field is used so the template reader above stays
                            // usable. It takes one active Owner row; with no ORDER BY, the
                            // database decides which one when several match.
                            objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                           
                            // With no active Owner number, no team message is sent and status is
                            // left unchanged.
                            if(objODBCdatareader1.Read()){


                              

                                msSQL = "select project_id,version_id from " + commondb + ".otl_trn_twhatsapptemplate where template_message_purpose = 'PAYMENT RAISED'";
                                // The first template reader is closed before the field is
                                // reassigned. Its branch_gid has already been consumed.
                                objODBCdatareader.Close();
                                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                                if (objODBCdatareader.Read())
                                {

                                    // The team message carries the owner's name, business name,
                                    // business mobile, details, paid amount and raised-by number,
                                    // addressed to the Owner's mobile.
                                    var entity2 =
                                    "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + objODBCdatareader1["mobilenumber"].ToString() + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + objODBCdatareader["project_id"].ToString() + "\",\"version\":\"" + objODBCdatareader["version_id"].ToString() + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"name\",\"value\":\"" + objODBCdatareader1["name"].ToString() + "\"},{\"type\":\"string\",\"key\":\"bussiness_name\",\"value\":\"" + values.bussiness_name + "\"},{\"type\":\"string\",\"key\":\"bussiness_mobilenumber\",\"value\":\"" + values.bussiness_mobilenumber + "\"},{\"type\":\"string\",\"key\":\"details\",\"value\":\"" + values.details + "\"},{\"type\":\"string\",\"key\":\"paid_amount\",\"value\":\"" + values.paid_amount + "\"},{\"type\":\"string\",\"key\":\"raisedby_number\",\"value\":\"" + values.raisedby_number + "\"}]}}";

                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                    var client2 = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                                    // This reuses the workspace, channel and token of the first
                                    // message's branch.
                                    var request2 = new RestRequest("/workspaces/" + objconfig.workspace_id + "/channels/" + objconfig.channel_id + "/messages", Method.POST);
                                    request2.AddHeader("authorization", objconfig.access_token ?? "");
                                    request2.AddParameter("application/json", entity2, ParameterType.RequestBody);

                                    IRestResponse response2 = client2.Execute(request2);


                                    if (response2.StatusCode == HttpStatusCode.Accepted)
                                    {

                                    }
                                    else
                                    {
                                        values.status = false;
                                        // The hour-stamped file name starts a new log file each
                                        // hour.
                                        objcmnfunctions.LogForAudit("Error Occured while sending payment raised message at sendpayment : " + entity2 + " Error: " + response2.Content, "/WhatsAppOrders/ErrorLog/sendpayment/sendpayment " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");

                                    }

                                }
                                else
                                {
                                    values.status = false;
                                    objcmnfunctions.LogForAudit("PAYMENT RAISED template not found: " + "/WhatsAppOrders/ErrorLog/Template/sendpayment " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");

                                }
                            }



                        }
                        else
                        {
                            values.status = false;
                            objcmnfunctions.LogForAudit("Error Occured while sending payment link at sendpayment : " + entity + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/sendpayment/sendpayment " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");


                        }

                    }
                    else
                    {
                        values.status = false;
                        objcmnfunctions.LogForAudit(payment_mode_string+" template not found: " + "/WhatsAppOrders/ErrorLog/Update/sendpayment " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");

                    }
                }
            }
            catch (Exception ex)
            {
                // The catch only logs and leaves values.status as it was.
                objcmnfunctions.LogForAudit("Exception occured while updating payment link: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/createPaymentLinkRP.txt");
            }
            finally
            {
                // Both reader fields are closed here whichever branch ran.
                if (objODBCdatareader1 != null)
                {
                    objODBCdatareader1.Close();
                }
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
            }
        }


        /// <summary>
        /// Tells whether a mobile number is an active payment number in the schema named by the
        /// c_code request header. The message is "200" when it is and "201" when it is not or when
        /// anything fails.
        /// </summary>
        [HttpPost]
        [ActionName("paymentnumbercheck")]
        public HttpResponseMessage paymentnumbercheck(mdlpayments values)
        {
            try
            {
                // HttpHeaders.GetValues throws when the header is absent, so a missing c_code ends
                // in the catch and a "201" reply.
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection conn = new MySqlConnection(lsserver_details))
                {
                    conn.Open();
                    // The header value goes through QuoteSchema before it is joined into the SQL.
                    // The number itself is bound as a parameter.
                    msSQL = "select mobilenumber from " + QuoteSchema(c_code) + ".otl_mst_tpaymentnumber where status='Y' and mobilenumber=@mobilenumber ";
                    MySqlCommand cmd = new MySqlCommand(msSQL, conn);
                    cmd.Parameters.AddWithValue("@mobilenumber", values.mobilenumber ?? "");
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        // One matching row is enough. Duplicates do not change the answer.
                        if (reader.Read())
                        {
                            values.status = true;
                            values.message = "200";


                        }
                        else
                        {
                            values.status = false;
                            values.message = "201";
                        }
                    }
                }





            }

            catch (Exception ex)
            {
                values.status = false;
                values.message = "201";
                objcmnfunctions.LogForAudit("Excception occured in paymentnumbercheck : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/paymentnumbercheck.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }


        /// <summary>
        /// Marks a payment Paid if it is still Pending, then starts the confirmation message in the
        /// background. It also returns a WhatsApp chat link for the payment's branch. The schema
        /// comes from values.c_code, and all statements share one connection.
        /// </summary>
        [HttpPost]
        [ActionName("updatepaymentstatus")]
        public HttpResponseMessage updatepaymentstatus(mdlpayments values)
        {
            try
            {
                string schema = QuoteSchema(values.c_code);
                string payment_status = "";
                string branch_gid = "";
                bool found = false;
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection conn = new MySqlConnection(lsserver_details))
                {
                    conn.Open();
                    // Status and branch are read first so the update can be limited to Pending
                    // rows and the branch phone can be found afterwards.
                    msSQL = "select payment_status,branch_gid from " + schema + ".otl_trn_tpayment where payment_gid=@payment_gid";
                    MySqlCommand cmd = new MySqlCommand(msSQL, conn);
                    cmd.Parameters.AddWithValue("@payment_gid", values.payment_gid ?? "");
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            found = true;
                            payment_status = reader["payment_status"].ToString();
                            branch_gid = reader["branch_gid"].ToString();
                        }
                    }

                    // The comparison is exact and case-sensitive, so only the text "Pending"
                    // qualifies. A payment already Paid is not updated twice.
                    if (found && payment_status == "Pending")
                    {
                        msSQL = "update " + schema + ".otl_trn_tpayment set payment_status = 'Paid',paid_on = @paid_on,status='Y' where payment_gid = @payment_gid";
                        MySqlCommand cmdUpdate = new MySqlCommand(msSQL, conn);
                        // paid_on is the server's local time, formatted as text.
                        cmdUpdate.Parameters.AddWithValue("@paid_on", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmdUpdate.Parameters.AddWithValue("@payment_gid", values.payment_gid ?? "");

                        mnResult = cmdUpdate.ExecuteNonQuery();
                        // The message is sent only when exactly one row changed. Zero or several
                        // rows are logged as a failure.
                        if (mnResult == 1){
                            // HttpContext.Current is tied to the request thread. It is captured
                            // here so the new thread can see it once it is reassigned inside the
                            // delegate.
                            HttpContext ctx = HttpContext.Current;

                            // The response is returned without waiting for the message. Failures
                            // in the thread only reach the audit log inside
                            // sendpaymentConfirmationMessage.
                            Thread background = new Thread(delegate ()
                            {
                                HttpContext.Current = ctx;
                                // code here are executed in separate thread
                                sendpaymentConfirmationMessage(values.payment_gid, values.c_code);


                            });
                            background.Start();
                            values.status = true;
                        }
                        else
                        {
                            values.status = false;
                            objcmnfunctions.LogForAudit("Payment Status Update failed : " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updatepaymentstatus.txt");
                        }

                    }


                    else
                    {
                        values.status = false;
                        // This branch covers both a missing row and a row whose status is not
                        // Pending, and both log the same text.
                        objcmnfunctions.LogForAudit("No payment found for this id : " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updatepaymentstatus.txt");

                    }


                    // The chat link is built whenever the payment row exists, so a repeat call on
                    // an already Paid payment still returns it.
                    if (found)
                    {
                        msSQL1 = " select waphone_number from " + schema + ".hrm_mst_tbranch  where branch_gid = @branch_gid";
                        MySqlCommand cmdPhone = new MySqlCommand(msSQL1, conn);
                        cmdPhone.Parameters.AddWithValue("@branch_gid", branch_gid);
                        // Convert.ToString turns a null or DBNull result into an empty string. A
                        // branch with no phone therefore yields a link with no number, not an
                        // exception.
                        string msGetwaphonenumber = Convert.ToString(cmdPhone.ExecuteScalar());
                        // Leading plus signs are removed for the link. For example, "+15550100"
                        // becomes "15550100".
                        msGetwaphonenumber = msGetwaphonenumber.TrimStart('+');


                        values.redirect_URL = "https://wa.me/" + msGetwaphonenumber + "";
                    }
                }


            }
            catch (Exception ex)
            {
                values.status = false;
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/updateOrderPayment.txt");

            }
            finally
            {
                if (objODBCdatareader1 != null)
                {
                    objODBCdatareader1.Close();
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }


       /// <summary>
       /// Sends the PAYMENT CONFIRM template to the business mobile stored on the payment row. It
       /// is marked sent by setting send_confirmation to 'Y' when the API answers 202. It returns
       /// nothing and only logs problems, as it normally runs on the background thread started by
       /// updatepaymentstatus.
       /// </summary>
       public void sendpaymentConfirmationMessage(string payment_gid,string c_code)
        {
            try
            {
                // sent whatsapp message

                string schema = QuoteSchema(c_code);
                string payment_branch_gid = "";
                string bussiness_mobilenumber = "";
                bool found = false;
                string connectionString = objlogin.GetWosINDConnection();
                msSQL = "select payment_gateway,branch_gid,bussiness_mobilenumber from " + schema + ".otl_trn_tpayment where payment_gid=@payment_gid ";
                // The payment lookup uses its own connection, closed before the template query and
                // the HTTP call.
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    conn.Open();
                    MySqlCommand cmd = new MySqlCommand(msSQL, conn);
                    cmd.Parameters.AddWithValue("@payment_gid", payment_gid ?? "");
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            found = true;
                            payment_branch_gid = reader["branch_gid"].ToString();
                            bussiness_mobilenumber = reader["bussiness_mobilenumber"].ToString();
                        }
                    }
                }

                // When no payment row matches, no message is sent and only the query text is
                // logged.
                if (found)
                {

                    msSQL = "select project_id,version_id,branch_gid  from " + schema + ".otl_trn_twhatsapptemplate where template_message_purpose = 'PAYMENT CONFIRM'";

                    // This uses the objODBCDataReader field, which differs in case from the
                    // objODBCdatareader field used by sendpayment.
                    objODBCDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");


                    if (objODBCDataReader.Read())
                    {


                       
                        // Credentials are looked up by the payment's branch, unlike sendpayment,
                        // which uses the template row's branch.
                        OOwhatsappconfiguration objconfig = whatsappcredentials(c_code, payment_branch_gid);

                        // This template is sent with an empty parameter list, so only the
                        // receiver, project and version vary.
                        var entity =
                        "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + bussiness_mobilenumber + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + objODBCDataReader["project_id"].ToString() + "\",\"version\":\"" + objODBCDataReader["version_id"].ToString() + "\",\"locale\":\"en\",\"parameters\":[]}}";

                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                        var request = new RestRequest("/workspaces/" + objconfig.workspace_id + "/channels/" + objconfig.channel_id + "/messages", Method.POST);
                        request.AddHeader("authorization", objconfig.access_token ?? "");
                        request.AddParameter("application/json", entity, ParameterType.RequestBody);

                        IRestResponse response = client.Execute(request);


                        // As in sendpayment, only 202 Accepted counts as sent.
                        if (response.StatusCode == HttpStatusCode.Accepted)
                        {
                            msSQL = "UPDATE " + schema + ".otl_trn_tpayment SET send_confirmation = 'Y' WHERE payment_gid = @payment_gid";
                            using (MySqlConnection connConfirm = new MySqlConnection(connectionString))
                            {
                                connConfirm.Open();
                                MySqlCommand cmdConfirm = new MySqlCommand(msSQL, connConfirm);
                                cmdConfirm.Parameters.AddWithValue("@payment_gid", payment_gid ?? "");
                                mnResult = cmdConfirm.ExecuteNonQuery();
                            }
                            // A failed flag update is logged, and the message itself is not
                            // resent.
                            if (mnResult == 0)
                            {
                                objcmnfunctions.LogForAudit("Confirmation Message Flag Update Error sendpaymentConfirmationMessage: " + msSQL, "/WhatsAppOrders/ErrorLog/sendpaymentConfirmationMessage/sendpayment.txt");
                            }









                        }
                        else
                        {

                            objcmnfunctions.LogForAudit("Error Occured while sending payment link at sendpayment : " + entity + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/sendpaymentConfirmationMessage/sendpaymentConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");


                        }

                    }
                    else
                    {

                        objcmnfunctions.LogForAudit("PAYMENT CONFIRM template not found: " + "/WhatsAppOrders/ErrorLog/Update/sendpaymentConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");

                    }
                }
                else
                {
                    objcmnfunctions.LogForAudit("No Record found for this id at sendpaymentConfirmationMessage : " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendpaymentConfirmationMessage.txt");
                }
            }
            catch (Exception ex)
            {
                // Every exception, including failed connections or missing app settings, is only
                // written to an hour-stamped log file.
                objcmnfunctions.LogForAudit("Exception Occured while sending confirmationmessage at sendOnboardConfirmationMessage: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummarysendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");


            }
            finally
            {
                // Both reader fields are closed if set, whichever path ran.
                if (objODBCDataReader != null)
                {
                    objODBCDataReader.Close();
                }
                if (objOdbcDataReader2 != null)
                {
                    objOdbcDataReader2.Close();
                }
            }
        }







        /// <summary>
        /// Deletes temporary product rows from the commondb schema, either for every entry in
        /// producttmp_list or, when that list is null or empty, for the single values.product_gid.
        /// </summary>
        [HttpPost]
        [ActionName("Getproducttempdelete")]
        public HttpResponseMessage Getproducttempdelete(MdlWosOnline values)
        {
            try
            {
                string commondb = ConfigurationManager.AppSettings["commondb"].ToString();
                
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection OdbConnectionStock = new MySqlConnection(lsserver_details))
                {
                    OdbConnectionStock.Open();
                    // A null or empty list falls through to the single-product delete below.
                    if (values.producttmp_list != null && values.producttmp_list.Count > 0)
                    {
                        foreach (producttmp_list list in values.producttmp_list)
                        {
                            msSQL = "delete from " + commondb + ".pmr_tmp_tproduct where product_gid=@product_gid";
                            MySqlCommand odbcCommand_stock_count = new MySqlCommand(msSQL, OdbConnectionStock);
                            odbcCommand_stock_count.Parameters.AddWithValue("@product_gid", list.product_gid ?? "");
                            // mnResult is overwritten on each pass, so only the last delete
                            // decides the reply.
                            mnResult = odbcCommand_stock_count.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // A null product_gid is bound as an empty string, so the delete matches
                        // only rows whose product_gid is empty.
                        msSQL = "delete from " + commondb + ".pmr_tmp_tproduct where product_gid=@product_gid";
                        MySqlCommand odbcCommand_stock_count = new MySqlCommand(msSQL, OdbConnectionStock);
                        odbcCommand_stock_count.Parameters.AddWithValue("@product_gid", values.product_gid ?? "");
                        mnResult = odbcCommand_stock_count.ExecuteNonQuery();
                    }
                    // Example: with three gids whose last one has no row, the first two rows are
                    // still deleted but status is false. Exceptions leave status untouched.
                    if (mnResult == 1)
                    {
                        values.status = true;

                    }
                    else
                    {
                        values.status = false;

                    }
                }

            }

            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Excception occured in Getproductlist : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Getproductlist.txt");
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Takes a multipart upload of KYC files for the business prefix in the c_code form field
        /// and stores each file in blob storage. The first and latest later file URLs are written
        /// to the onboarding row as the PAN and GST images, and the onboard status is set to 'kyc'.
        /// </summary>
        [ActionName("KYCdocumentsUpload")]
        [HttpPost]
        public HttpResponseMessage KYCdocumentsUpload()
        {
            result objresult = new result();
            try
            {
                var req = HttpContext.Current.Request;
                String fileNames = "";
                String PhotoGalleryCName = "";




                // c_code and branch_gid come from form fields. Either may be null, which is
                // handled by the check below and by the ?? fallbacks in the update.
                string c_code = req.Form["c_code"];
                string branch_gid = req.Form["branch_gid"];
                string commondb = ConfigurationManager.AppSettings["commondb"].ToString();


                // the shop's prefix names its own folder, so the files stay inside detawo/KYC (as wosagreementsubmit checks it)
                if (c_code != null && (c_code.IndexOfAny(new[] { '/', '\\' }) >= 0 || c_code.Contains("..")))
                {
                    objresult.status = false;
                    objresult.message = "Invalid business prefix";
                    return Request.CreateResponse(HttpStatusCode.OK, objresult);
                }
                

               
                // With no files, objresult is returned as it was constructed.
                if (req.Files.Count > 0)
                {
                    HttpFileCollection hfc = req.Files;
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile hpf = req.Files[i];
                        MemoryStream memoryStream = new MemoryStream();
                        // The file name and extension are lowercased, so uploads differing only in
                        // case land on the same blob path.
                        String filenameOnly = Path.GetFileNameWithoutExtension(hpf.FileName).ToLower();
                        String fileExtension = Path.GetExtension(hpf.FileName).ToLower();
                        string FileName = filenameOnly + fileExtension;
                        Stream inputStream = hpf.InputStream;
                        // The whole file is buffered in memory before upload.
                        inputStream.CopyTo(memoryStream);
                        // The blob path is the fixed KYC prefix, then c_code, then the lowercased
                        // name. The URL built below repeats the same prefix so it points at this
                        // blob.
                        var result = objcmnfunctions.UploadStream(ConfigurationManager.AppSettings["blob_containername"], "detawo/KYC//" + c_code + "/" + filenameOnly + fileExtension, fileExtension, memoryStream);
                        if (result == true)
                        {
                            memoryStream.Close();
                            string ls_filelocationpath = ConfigurationManager.AppSettings["blob_containername"] + "/" + "detawo/KYC//" + c_code + "/";
                            // The first uploaded file becomes the PAN image URL. The URL is the
                            // container path wrapped by the blob_imagepath1 to blob_imagepath8
                            // settings joined with '&'.
                            if (fileNames == "")
                            {
                                fileNames = ConfigurationManager.AppSettings["blob_imagepath1"] + ls_filelocationpath + filenameOnly + fileExtension + ConfigurationManager.AppSettings["blob_imagepath2"] +
                                    "&" + ConfigurationManager.AppSettings["blob_imagepath3"] + "&" + ConfigurationManager.AppSettings["blob_imagepath4"] + "&" + ConfigurationManager.AppSettings["blob_imagepath5"] + "&" + ConfigurationManager.AppSettings["blob_imagepath6"] +
                                    "&" + ConfigurationManager.AppSettings["blob_imagepath7"] + "&" + ConfigurationManager.AppSettings["blob_imagepath8"];
                            }
                            else
                            {
                                // Each later file overwrites the GST image URL, so with three
                                // files the second URL is replaced by the third.
                                PhotoGalleryCName = ConfigurationManager.AppSettings["blob_imagepath1"] + ls_filelocationpath + filenameOnly + fileExtension + ConfigurationManager.AppSettings["blob_imagepath2"] +
                                 "&" + ConfigurationManager.AppSettings["blob_imagepath3"] + "&" + ConfigurationManager.AppSettings["blob_imagepath4"] + "&" + ConfigurationManager.AppSettings["blob_imagepath5"] + "&" + ConfigurationManager.AppSettings["blob_imagepath6"] +
                                 "&" + ConfigurationManager.AppSettings["blob_imagepath7"] + "&" + ConfigurationManager.AppSettings["blob_imagepath8"];
                            }

                        }
                        else
                        {
                            // A failed upload sets the error result, but the loop goes on to the
                            // remaining files.
                            objresult.status = false;
                            objresult.message = "File Not Uploaded to blob";
                        }

                        // The update runs only once both URLs are set, and again after each later
                        // file. A single-file upload never reaches the database.
                        if (fileNames != "" && PhotoGalleryCName != "")
                        {
                            lsserver_details = objlogin.GetWosINDConnection();
                            using (MySqlConnection OdbConnectionStock = new MySqlConnection(lsserver_details))
                            {
                                OdbConnectionStock.Open();
                                // The row is matched on both branch_gid and the business prefix,
                                // so a wrong pair updates nothing.
                                msSQL = "update " + commondb + " .otl_mst_onboardform set businesspan_image = @businesspan_image" + ",businessgst_image = @businessgst_image" + ",Onboard_stauts = 'kyc' " +" where branch_gid = @branch_gid and bussiness_nameprefix = @bussiness_nameprefix";
                                MySqlCommand odbcCommand_stock_count = new MySqlCommand(msSQL, OdbConnectionStock);
                                odbcCommand_stock_count.Parameters.AddWithValue("@businesspan_image", fileNames);
                                odbcCommand_stock_count.Parameters.AddWithValue("@businessgst_image", PhotoGalleryCName);
                                odbcCommand_stock_count.Parameters.AddWithValue("@branch_gid", branch_gid ?? "");
                                odbcCommand_stock_count.Parameters.AddWithValue("@bussiness_nameprefix", c_code ?? "");
                                mnResult = odbcCommand_stock_count.ExecuteNonQuery();
                                // Success is reported only when exactly one onboarding row
                                // changed. Otherwise objresult keeps its earlier state, which may
                                // be the upload error.
                                if (mnResult == 1)
                                {
                                    objresult.status = true;
                                    objresult.message = "KYC Updated Successfully";
                                }
                            }
                        }




                    }

                   


                
                }

            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Excception occured in KYCdocumentupload : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/KYCdocumentupload.txt");
            }
            // Exceptions are only logged, and the caller gets whatever objresult held at that
            // point.
            return Request.CreateResponse(HttpStatusCode.OK, objresult);

        }

        /// <summary>
        /// Creates a type 'P' channel partner with the next numeric partner_id, taken as the
        /// highest existing id plus one. created_by is set to 'U1' and created_date to the server's
        /// local time.
        /// </summary>
        [HttpPost]
        [ActionName("addchannelpartner")]
        public HttpResponseMessage addchannelpartner(mdlwoscoomonlist values)
        {
            try
            {
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection conn = new MySqlConnection(lsserver_details))
                {
                    conn.Open();
                    string commondb = ConfigurationManager.AppSettings["commondb"].ToString();
                    msSQL = "select partner_id from " + commondb + ".otl_trn_channelpartner where type='P' order by partner_id desc limit 1 ";
                    // ExecuteScalarODBC runs on the already open connection and fills partner_id
                    // with the top id, or leaves it blank when none exist.
                    values.partner_id = ExecuteScalarODBC(conn, msSQL);

                    int ids = 1;
                    // For example, a top id of "41" gives 42, and an empty table gives 1. A
                    // non-numeric id makes Convert.ToInt32 throw, which ends in the catch with
                    // message "202".
                    if (!string.IsNullOrWhiteSpace(values.partner_id))
                    {
                        ids = Convert.ToInt32(values.partner_id) + 1;
                    }
                    values.partner_id = ids.ToString();
                    msSQL = "insert into " + commondb + " .otl_trn_channelpartner(partner_id,partner_name,partner_phone,created_by,created_date,type)" +
                    "values(@partner_id,@partner_name,@partner_phone,'U1',@created_date,'P')";
                    MySqlCommand cmd = new MySqlCommand(msSQL, conn);
                    cmd.Parameters.AddWithValue("@partner_id", values.partner_id);
                    cmd.Parameters.AddWithValue("@partner_name", values.partner_name ?? "");
                    cmd.Parameters.AddWithValue("@partner_phone", values.partner_phone ?? "");
                    cmd.Parameters.AddWithValue("@created_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    mnResult = cmd.ExecuteNonQuery();
                    // On success the message is "201". A failed insert gives "Error Occured", and
                    // an exception gives "202".
                    if (mnResult == 1)
                    {
                        values.status = true;
                        values.message = "201";
                    }
                    else
                    {
                        values.status = false;
                        values.message = "Error Occured";
                    }
                }
            }


            catch (Exception ex)
            {
                values.status = false;
                values.message = "202";
                objcmnfunctions.LogForAudit("Excception occured in addchannelpartner : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/addchannelpartner.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Looks up a type 'P' channel partner by phone number and returns the name and id of the
        /// first match with message "200". No match gives "Error Occured", and an exception gives
        /// "202".
        /// </summary>
        [HttpPost]
        [ActionName("checkchannelpartner")]
        public HttpResponseMessage checkchannelpartner(mdlwoscoomonlist values)
        {
            try
            {
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection conn = new MySqlConnection(lsserver_details))
                {
                    conn.Open();
                    string commondb = ConfigurationManager.AppSettings["commondb"].ToString();

                    msSQL = "select partner_name,partner_id from " + commondb + ".otl_trn_channelpartner where type='P' and partner_phone=@partner_phone ";
                    MySqlCommand cmd = new MySqlCommand(msSQL, conn);
                    cmd.Parameters.AddWithValue("@partner_phone", values.partner_phone ?? "");
                    // The reader is kept in the shared objODBCdatareader field so the finally
                    // block can close it after the connection block ends.
                    objODBCdatareader = cmd.ExecuteReader();
                    if (objODBCdatareader.Read())
                    {
                        values.status = true;
                        values.message = "200";
                        values.partner_name = objODBCdatareader["partner_name"].ToString();
                        values.partner_id = objODBCdatareader["partner_id"].ToString();
                    }
                    else
                    {
                        values.status = false;
                        values.message = "Error Occured";
                    }
                }
            }
            catch (Exception ex)
            {
                values.status = false;
                values.message = "202";
                objcmnfunctions.LogForAudit("Excception occured in addchannelpartner : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/addchannelpartner.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Reports whether an onboarding form exists for a mobile number, with message "200" if so
        /// and "Error Occured" if not. Exceptions give "202" and are logged to the same audit file
        /// as addchannelpartner.
        /// </summary>
        [HttpPost]
        [ActionName("checkregister")]
        public HttpResponseMessage checkregister(mdlwoscoomonlist values)
        {
            try
            {
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection conn = new MySqlConnection(lsserver_details))
                {
                    conn.Open();
                    string commondb = ConfigurationManager.AppSettings["commondb"].ToString();

                    msSQL = "select onboard_gid from " + commondb + ".otl_mst_onboardform where bussiness_mobilenumber=@bussiness_mobilenumber";
                    MySqlCommand cmd = new MySqlCommand(msSQL, conn);
                    // The phone is taken from partner_phone and matched against the form's
                    // bussiness_mobilenumber column.
                    cmd.Parameters.AddWithValue("@bussiness_mobilenumber", values.partner_phone ?? "");
                    objODBCdatareader = cmd.ExecuteReader();
                    if (objODBCdatareader.Read())
                    {
                        values.status = true;
                        values.message = "200";
                    }
                    else
                    {
                        values.status = false;
                        values.message = "Error Occured";
                    }
                }
            }
            catch (Exception ex)
            {
                values.status = false;
                values.message = "202";
                objcmnfunctions.LogForAudit("Excception occured in addchannelpartner : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/addchannelpartner.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
    }
}
