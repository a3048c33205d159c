/*
 * Runs the follow-up work for one order row (kot_gid) in the tenant schema named by c_code. It
 * reads the order, sends the customer a confirmation through the messaging API, alerts the branch
 * managers and owner, hands the order to a point-of-sale save chosen by currency, emails the
 * customer, raises a real-time notification and copies the order into a shared table. Most steps
 * are gated by branch switches in hrm_mst_tbranch and by per-order 'N' flags in otl_trn_tkot that
 * become 'Y' only when the step succeeds, so a repeat call skips finished steps. Every API send
 * posts a hand-built JSON body using credentials from whatsappcredentials and treats only HTTP 202
 * Accepted as success. Values pass between steps through locals and through controller fields
 * (msSQL, the reader fields, dt_datatable, mnResult) that each step overwrites, and exceptions are
 * caught and written to audit log files.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using System.Threading.Tasks;
using System.Data;
using ems.utilities.Models;
using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using System.Data.Odbc;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Configuration;
using static StoryboardAPI.Controllers.WosOnlineController;
using StoryboardAPI.Models.MdlWosOnline;
using System.Web.Hosting;
using System.Runtime.ConstrainedExecution;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        /// <summary>
        /// order_gid is the order's kot_gid and c_code names the tenant schema; both are quoted or
        /// escaped before being pasted into SQL. The method returns nothing, so each step's outcome
        /// shows only in the flags it updates in otl_trn_tkot and in the audit logs.
        /// </summary>
        public void sendConfirmationMessage(String order_gid, String c_code)
        {
            try
            {
                // Every value starts as "", so a missing order or branch row leaves the == "N" and
                // == "Y" checks below false and skips those steps instead of failing on null.
                String pp_order = "", my_flag = "", isActive = "", emailActive = "", mail_send = "", currency = "",
                 ph_number = "", product_details = "", owner_number = "", order_id = "", send_ownerMsg = "", branch = "", kot_tot_price = "",
                manager_message = "",payment_link = "", order_type = "", customer_name = "", address = "", contact_mail = "", dayofdelivery = "", 
                created_date = "", owner_message = "", WOSOnlineorderCreationFlag = "", WOSOnlinegeneraldetailsFlag = "", branch_name = "";
                // Wraps the tenant code in backticks and doubles any backtick inside it, so c_code
                // acts as a single quoted identifier; for example ab`c becomes `ab``c`.
                String schema = "`" + (c_code ?? "").Replace("`", "``") + "`";
                // The escaped id is reused in every string-built query on otl_trn_tkot and
                // otl_trn_tkotdtl below, while the parameterised commands on the shared database
                // use the raw order_gid.
                String kot_gid = MySql.Data.MySqlClient.MySqlHelper.EscapeString(order_gid ?? "");
                msSQL = "select order_type,PP_order,contactperson_name,address,kot_tot_price,contact_email,dayof_delivery,created_date,customer_phone,payment_message,order_creation,general_details,branch_gid,manager_message,payment_link,owner_message,order_id from " + schema + ".otl_trn_tkot where kot_gid = '" + kot_gid + "'";        
                objOdbcDataReader= objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                // Only the first matching row is read. With no row, payment_message,
                // manager_message, owner_message and PP_order are never "N", so those sends and
                // hand-offs do not run.
                if(objOdbcDataReader.Read())
                {
                    branch = objOdbcDataReader["branch_gid"].ToString();
                    kot_tot_price = objOdbcDataReader["kot_tot_price"].ToString();
                    pp_order = objOdbcDataReader["PP_order"].ToString();
                    ph_number = objOdbcDataReader["customer_phone"].ToString();
                    manager_message = objOdbcDataReader["manager_message"].ToString();
                    payment_link = objOdbcDataReader["payment_link"].ToString();
                    order_type = objOdbcDataReader["order_type"].ToString();
                    // Name and address are JavaScript-string encoded because they are pasted
                    // inside JSON string literals in the manager message, where an unescaped quote
                    // or backslash would end the string early.
                    customer_name = HttpUtility.JavaScriptStringEncode(objOdbcDataReader["contactperson_name"].ToString());
                    address = HttpUtility.JavaScriptStringEncode(objOdbcDataReader["address"].ToString());
                    contact_mail = objOdbcDataReader["contact_email"].ToString();
                    dayofdelivery = objOdbcDataReader["dayof_delivery"].ToString();
                    created_date = objOdbcDataReader["created_date"].ToString();
                    owner_message = objOdbcDataReader["owner_message"].ToString();
                    order_id = objOdbcDataReader["order_id"].ToString();
                    WOSOnlineorderCreationFlag = objOdbcDataReader["order_creation"].ToString();
                    WOSOnlinegeneraldetailsFlag = objOdbcDataReader["general_details"].ToString();

                    //create or update the contact in messagebird
                    WoosCreateContactBird(c_code, order_gid, branch);

                    // payment_message 'N' means the customer confirmation has not gone out; it
                    // becomes 'Y' only after the API accepts the message, which stops a repeat
                    // call from confirming twice.
                    if (objOdbcDataReader["payment_message"].ToString() == "N")
                    {
                        // A newly generated order number replaces the one read from the row. It is
                        // written back to the order only after a successful send, and the manager,
                        // owner and point-of-sale steps later use this local value.
                        order_id = objcmnfunctions.GetMasterGID("SOR", c_code, "", "");
                        // The recipient is the stored customer phone given as identifierValue. The
                        // \\n sequences are JSON escapes that the recipient sees as line breaks,
                        // and the asterisks mark emphasised words.
                        String jsondata = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + objOdbcDataReader["customer_phone"].ToString() + "\"}]},\"body\":{\"type\":\"text\",\"text\":{\"text\":\"*Order* *Confirmed*\\n\\nDear Customer, Your Order No is *" + order_id + "*.\\n\\nWe will process your request and keep you posted on the progress.\\n\\nThank You\"}}}";
                        // Plain-newline copy of the same text, used only as the message_text
                        // stored in crm_trn_twhatsappmessages.
                        product_details = "Order Confirmed\n\nDear Customer,\n\nYour Order No is " + order_id + ". We will process your request and keep you posted on the progress.\n\nThank You";
                        Models.MdlWosOnline.OOwhatsappconfiguration otl = whatsappcredentials(c_code, branch);
                        // ServicePointManager.SecurityProtocol is process-wide, so this sets the
                        // allowed TLS versions for every outgoing .NET Framework connection in the
                        // app domain, not just this request.
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                        // The message path carries the workspace and channel ids from the branch's
                        // stored credentials.
                        var request = new RestRequest("/workspaces/" + otl.workspace_id + "/channels/" + otl.channel_id + "/messages", Method.POST);
                        // The stored access_token is sent as the full authorization header value;
                        // a null token is sent as an empty header.
                        request.AddHeader("authorization", otl.access_token ?? "");
                        request.AddParameter("application/json", jsondata, ParameterType.RequestBody);
                        IRestResponse response = client.Execute(request);
                        // The reply is parsed before the status check. Its id, direction, status
                        // and first receiver contact id feed the message log insert below.
                        var objResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.MdlWosOnline.MdlWosOnline.Results>(response.Content);
                        // Only 202 Accepted counts as sent. Any other status, including 200, goes
                        // to the error log and leaves payment_message at 'N' so a later call tries
                        // again.
                        if (response.StatusCode == HttpStatusCode.Accepted)
                        {
                            // The new order number is stored together with the sent flag, so the
                            // order row carries the same number the customer was given.
                            msSQL = "update " + schema + ".otl_trn_tkot set payment_message = 'Y', order_id = '" + order_id + "' where kot_gid = '" + kot_gid + "'";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                            // Records the outbound message against the branch with the API's
                            // message id, contact id and status, stamped with the server's local
                            // time.
                            msSQL = "insert into " + schema + ".crm_trn_twhatsappmessages(message_id,branch_gid,contact_id,direction,type,message_text,status,created_date)values('" + objResult.id + "','" + branch + "','" + objResult.receiver.contacts[0].id + "','" + objResult.direction + "','text','" + product_details.Replace("'", "\'") + "','" + objResult.status + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                        }
                        else
                        {
                            // Logs the request body and the API reply. The file name includes the
                            // date and hour, so entries collect in one file per hour.
                            objcmnfunctions.LogForAudit("Error Occured while sending confirmationmessage: " + jsondata + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                        }
                    }
                }
                // The order reader is closed before the branch query below reuses the same reader
                // field.
                objOdbcDataReader.Close();

                //Get Branch Level WhatsAppsettings flag 
                msSQL = "select msgsend_manger,PP_flag,branch_name from " + schema + ".hrm_mst_tbranch where branch_gid = '" + branch + "'";
                objOdbcDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if(objOdbcDataReader.Read())
                {
                    // msgsend_manger switches manager alerts for the branch and PP_flag switches
                    // the point-of-sale hand-off. branch_name is encoded for the same JSON reason
                    // as the customer name.
                    isActive = objOdbcDataReader["msgsend_manger"].ToString();
                    my_flag = objOdbcDataReader["PP_flag"].ToString();
                    branch_name = HttpUtility.JavaScriptStringEncode(objOdbcDataReader["branch_name"].ToString());
                }
                objOdbcDataReader.Close();

                // Manager alerts go out only when this order has not yet alerted the managers and
                // the branch has manager alerts switched on.
                if (manager_message == "N" && isActive == "Y")
                {
                     msSQL = "select manager_number from " + schema + ".hrm_mst_tbranch where branch_gid = '"+branch +"'";
                     owner_number = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                    // manager_number may hold several comma-separated numbers; for example
                    // "111,,222" splits into "111", "" and "222", and the blank entry is skipped
                    // below.
                    String[] numbers = owner_number.Split(',');
                   
                    // count tracks whether the first non-blank number has been handled. Only that
                    // number goes through the contact check and template fallback; every later
                    // number gets the free-text message directly.
                    int count = 0;
                    foreach (String number in numbers)
                    {
                        if (string.IsNullOrWhiteSpace(number))
                        {
                            continue;
                        }
                        else
                        {
                            
                            if (count == 0)
                            {
                                // The boolean from woscreatebirdContact for this number decides
                                // between the free-text order message and the template message in
                                // the else branch.
                                Boolean flag = woscreatebirdContact(c_code, number, branch);

                                if (flag)
                                {
                                    // Clears the text built for the customer confirmation, so the
                                    // item list for the manager starts empty.
                                    send_ownerMsg = ""; product_details = "";
                                    // Lists the order's items with quantity and name. The name
                                    // comes from the product table when kot_product_gid matches a
                                    // product_gid, and otherwise from a subquery through
                                    // otl_trn_branch2product.
                                    msSQL = "select c.product_gid,a.product_quantity, case when c.product_gid is not null then c.product_name else (select product_name from " + schema + ".pmr_mst_tproduct a left join " + schema + ".otl_trn_branch2product b on a.product_gid = b.product_gid where b.branch2product_gid = a.kot_product_gid) end as product_name from " + schema + ".otl_trn_tkotdtl a left join " + schema + ".otl_trn_branch2product b on a.kot_product_gid = b.branch2product_gid left join " + schema + ".pmr_mst_tproduct c on c.product_gid = a.kot_product_gid where a.kot_gid = '" + kot_gid + "'";
                                    dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");
                                    if (dt_datatable != null)
                                    {
                                        if (dt_datatable.Rows.Count > 0)
                                        {
                                            foreach (DataRow row in dt_datatable.Rows)
                                            {
                                                // Each item adds one line of quantity followed by
                                                // the encoded name; for example, quantity 2 of Tea
                                                // adds 2 Tea\\n, which the JSON body turns into a
                                                // line break.
                                                product_details = product_details + row["product_quantity"].ToString() + " " + HttpUtility.JavaScriptStringEncode(row["product_name"].ToString()) + "\\n";
                                                owner_number = owner_number + row["product_name"].ToString() + " " + row["product_quantity"].ToString() + " No.s\\n";
                                            }
                                        }
                                    }
                                    dt_datatable.Dispose();
                                    // Delivery and cash-on-delivery orders also show the order
                                    // date, customer name and address. Every other order type
                                    // shows only order number, type and customer number.
                                    if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY")
                                    {
                                        // The text ends with a double quote. Together with the
                                        // closing quote that jsondata adds, this forms "", which
                                        // the Replace on the request body turns back into one
                                        // quote.
                                        send_ownerMsg = "*New* *Order* *Received*" + "\\n\\n" + "Please find below the order details" + "\\n\\n" + "Order No:" + "*" + order_id + " " + branch_name + "*" + "\\n" + "Order Date:" + "*" + created_date +"*"+"\\n\\n" +"Order Type:" + "*" + order_type + "*" + "\\n" + "Customer Name:" + "*"+customer_name+"*"+ "\\n" + "Customer No:"+ "*" + ph_number + "*" + "\\n\\n" + "Address:" + "*" + address+ "*" + "\\n\\n" + product_details+ "\"";
                                    }
                                    else
                                    {
                                        send_ownerMsg = "*New* *Order* *Received*" + "\\n\\n" + "Please find below the order details" + "\\n\\n" + "Order No:" + "*" + order_id + " " + branch_name + "*" + "\\n" + "Order Type:" + "*" + order_type + "*" + "\\n" + "Customer No:" + ph_number + "\\n\\n" + product_details + "\"";
                                    }
                                    // Long item lists are cut to a fixed length: 4093 characters
                                    // kept plus the three dots gives exactly 4096.
                                    if (send_ownerMsg.Length > 4096)
                                    {
                                        send_ownerMsg = send_ownerMsg.Substring(0, 4093) + "...";
                                    }

                                    // The number is used as stored, with no identifierKey, unlike
                                    // the template body in the fallback.
                                    String jsondata = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + number + "\"}]},\"body\":{\"type\":\"text\",\"text\":{\"text\":\"" + send_ownerMsg + "\"}}}";
                                    Models.MdlWosOnline.OOwhatsappconfiguration otlk = whatsappcredentials(c_code, branch);
                                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                    var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                                    var request = new RestRequest("/workspaces/" + otlk.workspace_id + "/channels/" + otlk.channel_id + "/messages", Method.POST);
                                    request.AddHeader("authorization", otlk.access_token ?? "");
                                    // Replace collapses the "" made by the text's trailing quote
                                    // and the closing quote, so the text value ends with a single
                                    // quote.
                                    request.AddParameter("application/json", jsondata.Replace("\"\"", "\""), ParameterType.RequestBody);
                                    IRestResponse response = client.Execute(request);
                                    // On acceptance the order is marked manager_message = 'Y', and
                                    // an update that touches no rows is logged. The loop still
                                    // goes on to the remaining numbers in this call.
                                    if (response.StatusCode == HttpStatusCode.Accepted)
                                    {
                                        msSQL = "update " + schema + ".otl_trn_tkot set manager_message = 'Y' where kot_gid = '" + kot_gid + "'";
                                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                                        if (mnResult == 0)
                                        {
                                            objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                        }
                                    }
                                    else
                                    {
                                        objcmnfunctions.LogForAudit("Error Occured while sending message to manager: " + jsondata + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                    }
                                }
                                else
                                {
                                    // When the contact step returns false, the first number gets a
                                    // template message instead, built from the branch's
                                    // owner_project_id and owner_version_id.
                                    msSQL = "select owner_project_id,owner_version_id,branch_name from " + schema + ". hrm_mst_tbranch where branch_gid = '" + branch + "'";
                                    objODBCDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                                    if (objODBCDataReader.Read())
                                    {
                                        String jsondata = "";
                                        // The template parameters carry the order number joined
                                        // with the branch name, the creation date, order type,
                                        // customer number and total price. The recipient is marked
                                        // as a phone number through identifierKey.
                                        jsondata = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + number + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + objODBCDataReader["owner_project_id"].ToString() + "\",\"version\":\"" + objODBCDataReader["owner_version_id"].ToString() + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"order_id\",\"value\":\"" + order_id + " "+branch_name+"\"},{\"type\":\"string\",\"key\":\"created_date\",\"value\":\"" + created_date + "\"},{\"type\":\"string\",\"key\":\"order_type\",\"value\":\"" + order_type + "\"},{\"type\":\"string\",\"key\":\"customer_no\",\"value\":\"" + ph_number + "\"},{\"type\":\"string\",\"key\":\"kot_tot_price\",\"value\":\"" + kot_tot_price + "\"}]}}";

                                        Models.MdlWosOnline.OOwhatsappconfiguration otlk = whatsappcredentials(c_code, branch);
                                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                        var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                                        var request = new RestRequest("/workspaces/" + otlk.workspace_id + "/channels/" + otlk.channel_id + "/messages", Method.POST);
                                        request.AddHeader("authorization", otlk.access_token ?? "");
                                        request.AddParameter("application/json", jsondata.Replace("\"\"", "\""), ParameterType.RequestBody);
                                        IRestResponse response = client.Execute(request);
                                        // Only acceptance sets manager_message to 'Y'. On any
                                        // other status the flag stays 'N', so a later call sends
                                        // again.
                                        if (response.StatusCode == HttpStatusCode.Accepted)
                                        {
                                            msSQL = "update " + schema + ".otl_trn_tkot set manager_message = 'Y' where kot_gid = '" + kot_gid + "'";
                                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                                            if (mnResult == 0)
                                            {
                                                objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                            }
                                        }
                                    }
                                    objODBCDataReader.Close();
                                }
                                // count goes up only here, after the first non-blank number, so
                                // every later number takes the else branch.
                                count++;

                            }
                            else
                            {
                                // Both strings are cleared before each later number, so the item
                                // list is rebuilt from scratch instead of growing with each
                                // message.
                                product_details = "";
                                owner_number = "";
                                msSQL = "select c.product_gid,a.product_quantity, case when c.product_gid is not null then c.product_name else (select product_name from " + schema + ".pmr_mst_tproduct a left join " + schema + ".otl_trn_branch2product b on a.product_gid = b.product_gid where b.branch2product_gid = a.kot_product_gid) end as product_name from " + schema + ".otl_trn_tkotdtl a left join " + schema + ".otl_trn_branch2product b on a.kot_product_gid = b.branch2product_gid left join " + schema + ".pmr_mst_tproduct c on c.product_gid = a.kot_product_gid where a.kot_gid = '" + kot_gid + "'";
                                dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");
                                if (dt_datatable != null)
                                {
                                    if (dt_datatable.Rows.Count > 0)
                                    {
                                        foreach (DataRow row in dt_datatable.Rows)
                                        {
                                            product_details = product_details + row["product_quantity"].ToString() + " " + HttpUtility.JavaScriptStringEncode(row["product_name"].ToString()) + "\\n";
                                            owner_number = owner_number + row["product_name"].ToString() + " " + row["product_quantity"].ToString() + " No.s\\n";
                                        }
                                    }
                                }
                                dt_datatable.Dispose();
                                if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY")
                                {
                                    send_ownerMsg = "*New* *Order* *Received*" + "\\n\\n" + "Please find below the order details" + "\\n\\n" + "Order No:" + "*" + order_id +" " + branch_name +"*"+"\\n" + "Order Date:" + "*" + created_date+ "*" + "\\n\\n" + "Order Type:" + "*" + order_type + "*" + "\\n"+ "Customer Name:" + "*" + customer_name + "*" + "\\n" + "Customer No:" + "*" + ph_number + "*" + "\\n\\n" + "Address:" + "*" + address + "*" + "\\n\\n" + product_details+ "\"";
                                }
                                else
                                {
                                    send_ownerMsg = "*New* *Order* *Received*" + "\\n\\n" + "Please find below the order details" + "\\n\\n" + "Order No:" + "*" + order_id + " "+branch_name +"*"+"\\n" + "Order Type:" + "*" + order_type + "*" + "\\n" + "Customer No:" + ph_number + "\\n\\n"+ product_details + "\"";
                                }
                                if (send_ownerMsg.Length > 4096)
                                {
                                    send_ownerMsg = send_ownerMsg.Substring(0, 4093) + "...";
                                }

                                // Same free-text body and request as for the first number, but
                                // without the contact check or template fallback.
                                String jsondata = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + number + "\"}]},\"body\":{\"type\":\"text\",\"text\":{\"text\":\"" + send_ownerMsg + "\"}}}";
                                Models.MdlWosOnline.OOwhatsappconfiguration otlk = whatsappcredentials(c_code, branch);
                                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                                var request = new RestRequest("/workspaces/" + otlk.workspace_id + "/channels/" + otlk.channel_id + "/messages", Method.POST);
                                request.AddHeader("authorization", otlk.access_token ?? "");
                                request.AddParameter("application/json", jsondata.Replace("\"\"", "\""), ParameterType.RequestBody);
                                IRestResponse response = client.Execute(request);
                                if (response.StatusCode == HttpStatusCode.Accepted)
                                {
                                    msSQL = "update " + schema + ".otl_trn_tkot set manager_message = 'Y' where kot_gid = '" + kot_gid + "'";
                                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                                    if (mnResult == 0)
                                    {
                                        objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                    }
                                }
                                else
                                {
                                    objcmnfunctions.LogForAudit("Error Occured while sending message to manager: " + jsondata + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                }
                            }
                        }
                    }
                }


                // The currency of the order's first detail row decides the point-of-sale target.
                // INR selects one save method, GBP selects the other, and any other value sends
                // the order to neither.
                msSQL = "select currency from " + schema + " .otl_trn_tkotdtl where kot_gid = '" + kot_gid + "' limit 1";
                String loyalty_status = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");

                //Sending Orders To Petpooja
                if (my_flag == "Y" && pp_order == "N" && loyalty_status == "INR")
                {
                    // Both hand-offs need the branch PP_flag at 'Y' and the order's PP_order at
                    // 'N'. The INR save also receives the order number produced or read above.
                    bool value = objlogin.petpoojasaveorder(c_code, order_gid, order_id);
                    if (value)
                    {
                        // PP_order becomes 'Y' only when the save reports success, so a failed
                        // hand-off is tried again on the next call.
                        msSQL = "update " + schema + " .otl_trn_tkot set PP_order = 'Y' where kot_gid = '" + kot_gid + "'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                    }
                }

                //Sending Orders To EposNow
                if (my_flag == "Y" && pp_order == "N" && loyalty_status == "GBP")
                {
                    // The GBP save gets only the tenant code and order id, and it shares the
                    // PP_order flag with the INR save.
                    bool value = objlogin.eposnowsaveorder(c_code, order_gid);
                    if (value)
                    {
                        msSQL = "update " + schema + " .otl_trn_tkot set PP_order = 'Y' where kot_gid = '" + kot_gid + "'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                    }
                }

                //Updating table with owner's whatsapp status
                msSQL = "select msgsend_owner from " + schema + ".hrm_mst_tbranch where branch_gid = '" + branch + "'";
                 // isActive is reused here for the branch's msgsend_owner switch and replaces the
                 // manager switch read earlier.
                 isActive = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                // The owner alert follows the same once-per-order pattern as the manager alert,
                // with owner_message as its flag.
                if (owner_message == "N" && isActive == "Y")
                {
                    msSQL = "select owner_number from " + schema + ".hrm_mst_tbranch where branch_gid = '" + branch + "'";
                    objOdbcDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                    if (objOdbcDataReader.Read())
                    {
                        // owner_number is used whole as a single recipient; unlike the manager
                        // numbers, it is not split on commas.
                        owner_number = objOdbcDataReader["owner_number"].ToString();
                            msSQL = "select owner_project_id,owner_version_id,branch_name from " + schema + ". hrm_mst_tbranch where branch_gid = '" + branch + "'";
                            objODBCDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                            if (objODBCDataReader.Read())
                            {
                                String jsondata = "";
                                // The owner always gets the template message, with the same
                                // parameters as the manager fallback.
                                jsondata = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + owner_number + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + objODBCDataReader["owner_project_id"].ToString() + "\",\"version\":\"" + objODBCDataReader["owner_version_id"].ToString() + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"order_id\",\"value\":\"" + order_id + " "+branch_name+"\"},{\"type\":\"string\",\"key\":\"created_date\",\"value\":\"" + created_date + "\"},{\"type\":\"string\",\"key\":\"order_type\",\"value\":\"" + order_type + "\"},{\"type\":\"string\",\"key\":\"customer_no\",\"value\":\"" + ph_number + "\"},{\"type\":\"string\",\"key\":\"kot_tot_price\",\"value\":\"" + kot_tot_price + "\"}]}}";

                                Models.MdlWosOnline.OOwhatsappconfiguration otlk = whatsappcredentials(c_code, branch);
                                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                                var request = new RestRequest("/workspaces/" + otlk.workspace_id + "/channels/" + otlk.channel_id + "/messages", Method.POST);
                                request.AddHeader("authorization", otlk.access_token ?? "");
                                request.AddParameter("application/json", jsondata.Replace("\"\"", "\""), ParameterType.RequestBody);
                                IRestResponse response = client.Execute(request);
                                if (response.StatusCode == HttpStatusCode.Accepted)
                                {
                                    // Marks the owner alert as sent. Owner failures go to the
                                    // sendnewordermessage log file, not the confirmation one.
                                    msSQL = "update " + schema + ".otl_trn_tkot set owner_message = 'Y' where kot_gid = '" + kot_gid + "'";
                                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                                    if (mnResult == 0)
                                    {
                                        objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendnewordermessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                    }
                                }
                                else
                                {
                                    objcmnfunctions.LogForAudit("Error Occured while sending message to owner: " + jsondata + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendnewordermessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                }
                                objODBCDataReader.Close();
                            }
                            objODBCDataReader.Close();
                    }
                    objOdbcDataReader.Close();
                }

                //send confirmation mail to customer
                msSQL = "select confirm_mail from " + schema + ".hrm_mst_tbranch  where branch_gid = '" + branch + "'";
                 emailActive = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                msSQL = "select mail_sent from " + schema + ".otl_trn_tkot  where kot_gid = '" + kot_gid + "'";
                 mail_send = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                // Mail goes out only when the branch has confirm_mail 'Y' and the order's
                // mail_sent is still 'N'. Only a true result from confirmmail sets mail_sent to
                // 'Y'.
                if (emailActive == "Y" && mail_send == "N")
                {
                    Boolean emailsendflag = objlogin.confirmmail(c_code, order_gid);
                    if (emailsendflag)
                    {
                        msSQL = "update " + schema + ".otl_trn_tkot set mail_sent = 'Y' where kot_gid = '" + kot_gid + "'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");



                    }
                }

                // ********** Firebase Real-Time Notification **********
                try
                {
                    // This block has its own try, so a failure in initialisation or the branch
                    // lookup is logged and the shared-table copy below still runs. No order flag
                    // guards it, so it runs on every call.
                    FirebaseHelper.Initialize();

                    // The branch id is fetched through getbranch, and the notification is queued
                    // with Task.Run. An exception thrown inside that delegate stays on the task
                    // and never reaches the catch below.
                    String branch_gid = getbranch(c_code, order_gid);

                    // Send notification asynchronously (fire & forget)
                    Task.Run(() => FirebaseHelper.SendNotification(c_code, branch_gid, order_gid, order_id));
                }
                catch (Exception ex)
                {
                    objcmnfunctions.LogForAudit("Firebase Notification Error: " + ex.ToString(),
                        "/WhatsAppOrders/ErrorLog/Firebase/updateOrderPayment.txt");
                }




                String my_details = "";

                // Reads a connection string for a separate database from the server table and
                // appends a Database clause. If no open row matches, my_details stays empty.
                msSQL = " select concat(hosting_details,'Database=detawo;') as hosting_details  from talrino.adm_mst_tserver  where server_status='Open' and server_gid='1006'";
                objODBCDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCDataReader.Read())
                {
                    my_details = objODBCDataReader["hosting_details"].ToString();
                }
                objODBCDataReader.Close();
                // commondb names the shared database that holds the onboarding and order-copy
                // tables. Its name is pasted into the SQL text, while values are passed as
                // parameters.
                String commcrmdb = ConfigurationManager.AppSettings["commondb"].ToString();
                //SQL Connection
                using (MySqlConnection objConn = new MySqlConnection(my_details))
                {
                    try
                    {
                        string bussiness_status;
                        // objConn is opened only for commands on the shared database; the order
                        // row itself is still read through objdbconn.
                        objConn.Open();

                        // The full order row is read again after the steps above, so the copy gets
                        // order_id and the other columns as they stand now.
                        msSQL = "select * from " + schema + " .otl_trn_tkot where kot_gid = '" + kot_gid + "'";
                        detaworeaderinsert= objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                        if (detaworeaderinsert.Read())
                        {
                            // branch_name is fetched again without encoding for the copy,
                            // replacing the JSON-encoded value used in the messages.
                            String selqry = "select branch_name from " + schema + " .hrm_mst_tbranch where branch_gid = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(detaworeaderinsert["branch_gid"].ToString()) + "'";
                           branch_name = objdbconn.GetExecuteScalar(selqry, "", null, null, "Log");

                            selqry = "select currency from " + schema + " .otl_trn_tkotdtl where kot_gid = '" + kot_gid + "' limit 1";
                            currency = objdbconn.GetExecuteScalar(selqry, "", null, null, "Log");

                            // status and version come from the onboarding record whose
                            // bussiness_nameprefix equals c_code. When no such record exists,
                            // ExecuteScalar returns null and the status check below is false.
                            selqry = "select status from " + commcrmdb + " .otl_mst_onboardform where bussiness_nameprefix = @bussiness_nameprefix";
                            MySqlCommand cmdget = new MySqlCommand(selqry, objConn);
                            cmdget.Parameters.AddWithValue("@bussiness_nameprefix", c_code);
                            bussiness_status = (string)cmdget.ExecuteScalar();

                            selqry = "select version from " + commcrmdb + " .otl_mst_onboardform where bussiness_nameprefix = @bussiness_nameprefix";
                            MySqlCommand cmdget1 = new MySqlCommand(selqry, objConn);
                            cmdget1.Parameters.AddWithValue("@bussiness_nameprefix", c_code);
                            string bussiness_version = (string)cmdget1.ExecuteScalar();

                            //the order (its kot_gid and creation time) goes into the common table once
                            selqry = "select count(*) from " + commcrmdb + " .otl_trn_tkotmyorders where kot_gid = @kot_gid and c_code = @c_code and created_date = @created_date";
                            MySqlCommand cmdget2 = new MySqlCommand(selqry, objConn);
                            cmdget2.Parameters.AddWithValue("@kot_gid", order_gid);
                            cmdget2.Parameters.AddWithValue("@c_code", c_code);
                            cmdget2.Parameters.AddWithValue("@created_date", detaworeaderinsert["created_date"].ToString());
                            // The duplicate check matches kot_gid, c_code and created_date
                            // together, so copying the same order again is skipped.
                            long myorder_count = Convert.ToInt64(cmdget2.ExecuteScalar());

                            // The copy is made only when the tenant's onboarding status is 'Y',
                            // its version is anything other than Beta, and the order is not yet in
                            // the shared table.
                            if (bussiness_status== "Y" && bussiness_version != "Beta" && myorder_count == 0)
                            {
                                //Push data to whatsapp orders
                                msSQL = "insert into " + commcrmdb + " .otl_trn_tkotmyorders( kot_gid,currency,order_id,c_code,branch_gid,branch_name,line_items_total,kot_delivery_charges,kot_tot_price,  customer_phone,contactperson_name,address,order_type,payment_link,deliveryOrder_id,tracking_link,paymentupdated_date,  created_date,created_by) values( @kot_gid,@currency,@order_id,@c_code,@branch_gid,@branch_name,@line_items_total,@kot_delivery_charges,@kot_tot_price,@customer_phone,@contactperson_name,@address,@order_type,@payment_link,@deliveryOrder_id,@tracking_link,@paymentupdated_date,@created_date,@created_by )";
                                // Every value is passed as a parameter. All columns except
                                // currency and branch_name come from the freshly read order row,
                                // converted to strings.
                                MySqlCommand comd = new MySqlCommand(msSQL, objConn);
                                comd.Parameters.AddWithValue("@kot_gid", order_gid);
                                comd.Parameters.AddWithValue("@currency", currency);
                                comd.Parameters.AddWithValue("@order_id", detaworeaderinsert["order_id"].ToString());
                                comd.Parameters.AddWithValue("@c_code", c_code);
                                comd.Parameters.AddWithValue("@branch_gid", detaworeaderinsert["branch_gid"].ToString());
                                comd.Parameters.AddWithValue("@branch_name", branch_name);
                                comd.Parameters.AddWithValue("@line_items_total", detaworeaderinsert["line_items_total"].ToString());
                                comd.Parameters.AddWithValue("@kot_delivery_charges", detaworeaderinsert["kot_delivery_charges"].ToString());
                                comd.Parameters.AddWithValue("@kot_tot_price", detaworeaderinsert["kot_tot_price"].ToString());
                                comd.Parameters.AddWithValue("@customer_phone", detaworeaderinsert["customer_phone"].ToString());
                                comd.Parameters.AddWithValue("@contactperson_name", detaworeaderinsert["contactperson_name"].ToString());
                                comd.Parameters.AddWithValue("@address", detaworeaderinsert["address"].ToString());
                                comd.Parameters.AddWithValue("@order_type", detaworeaderinsert["order_type"].ToString());
                                comd.Parameters.AddWithValue("@payment_link", detaworeaderinsert["payment_link"].ToString());
                                comd.Parameters.AddWithValue("@deliveryOrder_id", detaworeaderinsert["deliveryOrder_id"].ToString());
                                comd.Parameters.AddWithValue("@tracking_link", detaworeaderinsert["tracking_link"].ToString());
                                comd.Parameters.AddWithValue("@paymentupdated_date", detaworeaderinsert["paymentupdated_date"].ToString());
                                comd.Parameters.AddWithValue("@created_date", detaworeaderinsert["created_date"].ToString());
                                comd.Parameters.AddWithValue("@created_by", detaworeaderinsert["created_by"].ToString());
                                mnResult1 = comd.ExecuteNonQuery();
                                // Zero inserted rows are logged here. Exceptions from any command
                                // on objConn go to the catch below, which writes to the same log
                                // file.
                                if (mnResult1 == 0)
                                {
                                    objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/otl_trn_tkotmyorders.txt");
                                }
                            }
                        }
                        detaworeaderinsert.Close();
                    }
                    catch (Exception ex)
                    {
                        objcmnfunctions.LogForAudit("Exception Occured while adding the order to otl_trn_tkotmyorders: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/otl_trn_tkotmyorders.txt");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that no inner block catches ends the remaining steps. Flags already
                // set to 'Y' stay, so a later call skips those steps.
                objcmnfunctions.LogForAudit("Exception Occured while sending confirmationmessage: " +ex.ToString(), "/WhatsAppOrders/ErrorLog/SummarysendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                // Closes the main reader field if an exception left it open.
                if (objOdbcDataReader != null)
                {
                    if (!objOdbcDataReader.IsClosed) objOdbcDataReader.Close();
                }
            }
        }
    }
}
