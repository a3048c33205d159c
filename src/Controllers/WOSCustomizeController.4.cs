// CASE : NEW
// NAME OF THE FORM : WOS NUMBER TRIGGER FROM MESSAGEBIRD DIRECT
// DESCRIPTION : SEND CONFIRMATION MESSAGE TO STAFF NUMBER
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Data;
using System.Configuration;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Dynamic;
using System.Threading;
using StoryboardAPI.Models;
using MySql.Data.MySqlClient;
using RestSharp;
using Newtonsoft.Json;
using ems.utilities.Functions;
using System.Web;
using Google.Apis.Auth.OAuth2;

namespace StoryboardAPI.Controllers
{
    public partial class WOSCustomizeController : ApiController
    {
        /// <summary>
        /// Quotes the tenant code as a MySQL identifier so it can be placed in front of a table
        /// name, doubling each backtick inside it and treating null as empty; for example "ab`c"
        /// becomes "`ab``c`", and "shop1" yields the prefix "`shop1`.hrm_mst_tbranch" in the
        /// queries below.
        /// </summary>
        private static string SchemaName(string c_code)
        {
            return "`" + (c_code ?? "").Replace("`", "``") + "`";
        }
        #region CheckManagerNumber
        /// <summary>
        /// Checks whether the sender of an inbound message is the manager of the branch behind its
        /// channel, and reports the result in values.api_message: "200" when it matches and
        /// order_detailsmsg is "Y", "201" when the number differs or the flag is not "Y", "202"
        /// when no branch row is found, "203" when the contact lookup is not HTTP 200, and "204" on
        /// any exception.
        /// </summary>
        [HttpPost]
        [ActionName("checkmanagernumber")]
        public HttpResponseMessage checkmanagernumber(mdlwosexpensetracker values)
        {
            try
            {
                // The c_code header picks the tenant schema for every query; if the header is
                // absent, GetValues throws, and the catch turns that into "204".
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                // The branch comes from the inbound channel id, and the credentials for that
                // branch supply the workspace id and token used for the contact lookup below.
                string bracnh_gid,manager_number,manager_message;
                // Retrieve the branch_gid based on the channel id
                bracnh_gid = getBranchGID(values.message.channelId,c_code);
                // Retrieve WhatsApp credentials
                var whatsAppCredentials = whatsappcredentials(c_code,bracnh_gid);

                // Set the security protocol
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Initialize RestSharp client for fetching contact information
                var client = new RestClient(System.Configuration.ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());


                //Contact number GET API
                var request = new RestRequest("/workspaces/" + whatsAppCredentials.workspace_id + "/contacts/" + values.message.sender.participant.participantId, Method.GET);
                // A null token is sent as an empty authorization value rather than leaving the
                // header out, so the remote call still runs and its status decides the outcome.
                request.AddHeader("authorization", whatsAppCredentials.access_token ?? "");

                // Execute client request
                IRestResponse response = client.Execute(request);

                // The body is parsed before the status is checked, but contact_values is read only
                // inside the HTTP 200 branch; if parsing throws, the request ends with "204".
                var contact_values = JsonConvert.DeserializeObject<MdlContactResponse>(response.Content);

                // Only an HTTP 200 from the contact lookup leads to the database check; any other
                // status returns "203" without querying the branch table.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Query to get manager number
                    msSQL = "select manager_number,order_detailsmsg from " + SchemaName(c_code) + ".hrm_mst_tbranch where branch_gid='" + MySqlHelper.EscapeString(bracnh_gid ?? "") + "'";
                    // objODBCdatareader and msSQL are members shared by the class's methods rather
                    // than locals, so the finally block below can close whichever reader is still
                    // open.
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                    // Only the first row is read, so if branch_gid matched several branch rows,
                    // only one manager number would be compared.
                    if (objODBCdatareader.Read())
                    {
                        // Retrieve the manager number from the query result
                        manager_number = objODBCdatareader["manager_number"].ToString();
                        // order_detailsmsg acts as a switch: only the exact value "Y" lets a
                        // matching number succeed, so "y" or an empty value gives "201".
                        manager_message = objODBCdatareader["order_detailsmsg"].ToString();
                        // The sender's number is taken from the first featured identifier and
                        // written back into values, so the caller gets it in the response;
                        // sendorderdetails later reads the same property as the recipient. An
                        // empty identifier list throws here and ends as "204".
                        values.identifierValue = contact_values.featuredIdentifiers[0].value;

                        // This is an exact string comparison with no normalisation, so the stored
                        // number and the contact number must be formatted the same way; for
                        // example "+441234" against "441234" gives "201". An empty manager_number
                        // never matches.
                        if (!string.IsNullOrEmpty(manager_number) && manager_number == values.identifierValue  && manager_message == "Y")
                        {
                            values.api_message = "200";
                            values.status = true;
                        }
                        else
                        {
                            values.api_message = "201";
                            values.status = false;
                        }
                        // Closed on the path where a row was found; the finally block closes the
                        // reader again on every path.
                        objODBCdatareader.Close();
                    }
                    else
                    {
                        // The branch id from the channel has no row in hrm_mst_tbranch.
                        values.api_message = "202";
                        values.status = false;
                    }
                }
                else
                {
                    // The contact lookup returned a status other than 200, so the number could not
                    // be checked.
                    values.api_message = "203";
                    values.status = false;
                }

            }
            catch (Exception ex)
            {
                // Covers a missing header, a null message or sender in the payload, an empty
                // identifier list and any database or HTTP failure.
                values.api_message = "204";
                values.status = false;
                objcmnfunctions.LogForAudit("Exception occurred while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/wosexpensetracker.txt");
            }
            finally
            {
                // Runs on success and on failure, so an exception thrown after the reader was
                // opened still releases it.
                if (objODBCdatareader != null)
                objODBCdatareader.Close();
            }
            // The HTTP status is always 200; callers must read values.status and
            // values.api_message to learn the outcome.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        #endregion

        #region SendOrderDetails
        /// <summary>
        /// Finds the KOT record for an order and starts a background thread that sends the order
        /// summary, then returns without waiting. A matching row with a non-empty kot_gid is used
        /// directly. A matching row with an empty kot_gid, or an empty order_id with no match,
        /// falls back to the row with the highest order_id. A non-empty order_id with no match
        /// gives "202". "200" means only that the send was started.
        /// </summary>
        [HttpPost]
        [ActionName("sendorderdetails")]
        public HttpResponseMessage sendorderdetails(mdlwosexpensetracker values)
        {
            string bracnh_gid = "";
            try
            {
                // The tenant code is read on the request thread and captured by the thread
                // closures below, so the background send queries the same schema.
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                // Assigned before each thread is started, so the closure that captures it sees the
                // kot_gid that was found.
                string lskot_gid = "";
                // A null order_id is escaped as an empty string; if no row has an empty order_id,
                // this falls to the branch that uses the latest order.
                msSQL = "select kot_gid from " + SchemaName(c_code) + ".otl_trn_tkot where order_id='" + MySqlHelper.EscapeString(values.order_id ?? "") + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    // A row whose kot_gid is empty is not treated as a failure; the else branch
                    // retries with the latest order instead.
                    if (!string.IsNullOrEmpty(objODBCdatareader["kot_gid"].ToString()))
                    {
                        values.status = true;
                        values.api_message = "200";
                        lskot_gid = objODBCdatareader["kot_gid"].ToString();

                        // HttpContext.Current belongs to the request thread and is not carried to
                        // a new Thread, so it is captured here and set again inside the closure.
                        HttpContext ctx = HttpContext.Current;
                        //  to pass the current HTTP context to the background thread using closure
                        Thread processes = new Thread(() =>
                        {
                            // Set the HttpContext.Current property with the captured context
                            HttpContext.Current = ctx;

                            // values.identifierValue comes from the request body and becomes the
                            // recipient number that sendConfirmationMessage posts to.
                            sendConfirmationMessage(lskot_gid, c_code, values.identifierValue);
                        });

                        // The thread is never joined, so the response is sent at once; errors
                        // during the send are only written to the log inside
                        // sendConfirmationMessage and never reach this caller.
                        processes.Start();
                    }
                    else
                    {
                        // The first reader is closed before the shared field is pointed at a new
                        // one, so the earlier reader is not left open once the field is
                        // overwritten.
                        objODBCdatareader.Close();
                        // Fallback query: takes the single row with the highest order_id, whatever
                        // order was asked for.
                        msSQL = "select kot_gid from " + SchemaName(c_code) + ".otl_trn_tkot order by order_id desc limit 1  ";
                        objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                        if (objODBCdatareader.Read())
                        {
                            if (!string.IsNullOrEmpty(objODBCdatareader["kot_gid"].ToString()))
                            {
                                values.status = true;
                                values.api_message = "200";
                                lskot_gid = objODBCdatareader["kot_gid"].ToString();

                                HttpContext ctx = HttpContext.Current;
                                //  to pass the current HTTP context to the background thread using closure
                                Thread process = new Thread(() =>
                                {
                                    // Set the HttpContext.Current property with the captured context
                                    HttpContext.Current = ctx;

                                    sendConfirmationMessage(lskot_gid, c_code, values.identifierValue);
                                });

                                process.Start();

                            }
                            else
                            {

                                // The latest order row exists but has no kot_gid, so nothing is
                                // sent.
                                values.api_message = "201";
                                values.status = false;
                            }


                        }
                        else
                        {
                            // The KOT table has no rows at all.
                            values.api_message = "202";
                            values.status = false;
                        }
                        objODBCdatareader.Close();
                    }
                   
                   
                    objODBCdatareader.Close();

                }
                else if (!string.IsNullOrEmpty(values.order_id))
                {
                    // A specific order id was given but not found, so no fallback to the latest
                    // order is made.
                    values.api_message = "202";
                    values.status = false;
                }
                else
                {
                    // Reached only when order_id is null or empty and no row matched it, so the
                    // most recent order is used instead.
                    objODBCdatareader.Close();
                    msSQL = "select kot_gid from " + SchemaName(c_code) + ".otl_trn_tkot order by order_id desc limit 1  ";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                    if (objODBCdatareader.Read())
                    {
                        // Same check as in the fallback above: an empty kot_gid on the latest row
                        // yields "201" instead of a send.
                        if (!string.IsNullOrEmpty(objODBCdatareader["kot_gid"].ToString()))
                        {
                            values.status = true;
                            values.api_message = "200";
                            lskot_gid = objODBCdatareader["kot_gid"].ToString();

                            // Same context hand-over as in the first branch, because this closure
                            // also runs on a separate thread.
                            HttpContext ctx = HttpContext.Current;
                            //  to pass the current HTTP context to the background thread using closure
                            Thread processesss = new Thread(() =>
                            {
                                // Set the HttpContext.Current property with the captured context
                                HttpContext.Current = ctx;

                                sendConfirmationMessage(lskot_gid, c_code, values.identifierValue);
                            });

                            processesss.Start();
                        }
                        else
                        {

                            values.api_message = "201";
                            values.status = false;
                        }


                    }
                    else
                    {
                        values.api_message = "202";
                        values.status = false;
                    
                    }
               
                    objODBCdatareader.Close();
                }
                objODBCdatareader.Close();


            }

            catch (Exception ex)
            {
                // Any exception gives "204", but a thread that was already started before the
                // exception keeps running and may still send its message.
                values.api_message = "204";
                values.status = false;
                objcmnfunctions.LogForAudit("Exception occurred while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/wosexpensetracker.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                    objODBCdatareader.Close();
            }
            // As in the other endpoints, the HTTP status is 200 whatever the outcome.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        // Function to send confirmation message
        public void sendConfirmationMessage(string order_gid, string c_code, string manager_number)
        {

            // Runs on the background thread started by sendorderdetails. It loads the KOT row for
            // order_gid, builds a text summary whose layout depends on order_type, and posts it as
            // a JSON text message to manager_number through the channel of the order's own branch.
            // If no row is found, nothing is sent and nothing is logged. Failures are only logged,
            // since no caller waits for a result.
            string body;
               
                // Every field starts empty, so a value that is not read still joins the message
                // text as nothing rather than as null.
                string branch_gid = "";
                string order_number ="";
                string order_type = "";
                string kot_totprice = "";
                string manager_message = "";
                string customer_num = "";
                string emailaddress = "";
                string contactperson_name ="";
                string general_details = "";
                string dayof_delivery = "";
                string created_date = "";
                string product_name = "";
                string address = "";
                string owner_message = "";
                string payment_link = "";
                string order_message = "";


            // The outer try only ensures the reader is closed in its finally; the inner catch
            // writes exceptions to an hourly log file.
            try
            {
                try
                {
                    // Specific query to get relevant order details for the given order_gid

                    msSQL = "select order_type,contactperson_name,order_id,address,kot_tot_price,contact_email,dayof_delivery,created_date,customer_phone,payment_message,general_details,branch_gid,manager_message,payment_link,owner_message from " + SchemaName(c_code) + ".otl_trn_tkot where kot_gid = '" + MySqlHelper.EscapeString(order_gid ?? "") + "'";
                    // sendconfirmationreader is a different member from objODBCdatareader, which
                    // the request thread closes in its finally while this thread may still be
                    // reading.
                    sendconfirmationreader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                    // When no KOT row matches order_gid, the method skips straight to closing the
                    // reader without sending or logging.
                    if (sendconfirmationreader.Read())
                    {
                        // Assign query results to variables
                        branch_gid = sendconfirmationreader["branch_gid"].ToString();
                        // JavaScriptStringEncode escapes quotes, backslashes and control
                        // characters, so the value can sit inside the hand-built JSON string
                        // literal; for example, a customer name such as O"Neil is stored as
                        // O\"Neil.
                        order_number = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["order_id"].ToString());
                        kot_totprice = sendconfirmationreader["kot_tot_price"].ToString();
                        customer_num = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["customer_phone"].ToString());
                        manager_message = sendconfirmationreader["manager_message"].ToString();
                        payment_link = sendconfirmationreader["payment_link"].ToString();
                        order_type = sendconfirmationreader["order_type"].ToString();
                        contactperson_name = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["contactperson_name"].ToString());
                        address = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["address"].ToString());                       
                        emailaddress = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["contact_email"].ToString());
                        dayof_delivery = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["dayof_delivery"].ToString());
                        created_date = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["created_date"].ToString());
                        owner_message = sendconfirmationreader["owner_message"].ToString();
                        general_details = HttpUtility.JavaScriptStringEncode(sendconfirmationreader["general_details"].ToString());
                        // Query to get product details for the given order_gid
                        msSQL = "select c.product_gid,a.product_quantity, case when c.product_gid is not null then c.product_name else (select product_name from " + SchemaName(c_code) + ".pmr_mst_tproduct a left join " + SchemaName(c_code) + ".otl_trn_branch2product b on a.product_gid = b.product_gid where b.branch2product_gid = a.kot_product_gid) end as product_name from " + SchemaName(c_code) + ".otl_trn_tkotdtl a left join " + SchemaName(c_code) + ".otl_trn_branch2product b on a.kot_product_gid = b.branch2product_gid left join " + SchemaName(c_code) + ".pmr_mst_tproduct c on c.product_gid = a.kot_product_gid where a.kot_gid = '" + MySqlHelper.EscapeString(order_gid ?? "") + "'";

                        // Returns one row per order line with its quantity and a product name,
                        // taken from the product master when the line's kot_product_gid matches a
                        // product_gid, and otherwise from the subquery that joins through the
                        // branch product mapping.
                        dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");


                        // A null or empty table leaves product_name empty, and the message is
                        // still sent without a product list.
                        if (dt_datatable != null)
                        {
                            if (dt_datatable.Rows.Count > 0)
                            {
                                foreach (DataRow dt_row in dt_datatable.Rows)
                                {
                                    // Each line adds "quantity name" followed by a literal
                                    // backslash-n, which becomes a newline once the JSON body is
                                    // parsed; for example, rows (2, Tea) and (1, Cake) build the
                                    // text 2 Tea\n1 Cake\n.
                                    product_name = product_name + dt_row["product_quantity"].ToString() + " " + HttpUtility.JavaScriptStringEncode(dt_row["product_name"].ToString()) + "\\n";
                                }
                            }
                        }
                        // Set confirmation message based on order type



                        //ORDER CONFIRMATION


                        if (order_type == "PICK UP")
                        {
                            // Pick-up orders show the pick-up day only when dayof_delivery is set.
                            if (!string.IsNullOrEmpty(dayof_delivery))
                            {
                                // The text between asterisks is sent as bold formatting. The
                                // trailing quote character pairs with the closing quote in the
                                // body template and is collapsed later by the Replace call on the
                                // request body.
                                order_message = (" *Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number + "*\\nOrder Date:*"+ created_date +"*\\n\\nOrder Type:*" + order_type + "*\\nCustomer No:*" + customer_num + "*\\n\\nDay Of Pick Up:*" + dayof_delivery + "*\\n\\n" + product_name + "\"");
                            }
                            else
                            {
                                order_message = ("*Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number + "*\\nOrder Type:*" + order_type + "*\\nCustomer No:*" + customer_num + "*\\n\\n" + product_name + "\"");
                            }

                        }
                        else if (order_type == "DINE-IN")
                        {
                            // The table number is read again with a scalar query on the same
                            // kot_gid and encoded, because it goes straight into the JSON text.
                            msSQL = "select table_number from " + SchemaName(c_code) + " .otl_trn_tkot where kot_gid = '" + MySqlHelper.EscapeString(order_gid ?? "") + "'";
                            string tablemessage = HttpUtility.JavaScriptStringEncode(objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log"));

                                order_message = ("*Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number  + "*\\nOrder Type:*" + order_type + "*\\nCustomer No:*" + customer_num + "*\\nTable No:*" + tablemessage + "*\\n\\n" + product_name + "\"");
                           

                        }
                        else if (order_type == "DONATION" || order_type == "DONATIONS")
                        {
                            // The donation amount is read again with a scalar query and shown
                            // after a pound sign; unlike the order texts, this message does not
                            // end with the extra quote.
                            msSQL = "select kot_tot_price from " + SchemaName(c_code) + " .otl_trn_tkot where kot_gid = '" + MySqlHelper.EscapeString(order_gid ?? "") + "'";
                            string tablemessage = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");

                                order_message = ("*Donation* *Received*\\n\\nPlease find below the donation details\\n\\nDonation Id:*" + order_number + "*\\nDonor No:*" + customer_num + "*\\n\\n*Details:*\\n£" + tablemessage + "\\n\\n*Thank You*" );
                            

                        }

                        else if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY" )
                        {
                            // Four delivery layouts are chosen by which of the delivery day and
                            // email are present: day only, email only, both, or neither.
                            if (!string.IsNullOrEmpty(dayof_delivery) && string.IsNullOrEmpty(emailaddress))
                            {                              
                                    order_message = (" *Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number + "*\\nOrder Date:*"+created_date+"*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_num + "*\\nDay Of Delivery:*" + dayof_delivery + "*\\n\\nAddress:*" + address + "*\\n\\n" + product_name + "\"");

                            }
                            else if (string.IsNullOrEmpty(dayof_delivery) && !string.IsNullOrEmpty(emailaddress))
                            {
                                    order_message = ("*Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number + "*\\nOrder Date:*"+ created_date +"*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nEmail:*" + emailaddress + "*\\nCustomer No:*" + customer_num + "*\\n\\nAddress:*" + address + "*\\n\\n" + product_name + "\"");

                            }
                            else if (!string.IsNullOrEmpty(dayof_delivery) && !string.IsNullOrEmpty(emailaddress))
                            {
                                    order_message = ("*Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number + "*\\nOrder Date:*"+ created_date + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nEmail:*" + emailaddress + "*\\nCustomer No:*" + customer_num + "*\\nDay Of Delivery:*" + dayof_delivery + "*\\n\\nAddress:*" + address + "*\\n\\n" + product_name + "\"");

                            }
                            else
                            {
                                order_message = ("*Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number + "*\\nOrder Date:*"+created_date+"*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_num + "*\\n\\nAddress:*" + address + "*\\n\\n" + product_name + "\"");

                            }
                        }
                        else if (order_type == "BOOKING")
                        {
                          
                            // Bookings add a Details line only when general_details is set;
                            // neither booking layout ends with the extra quote.
                            if (!string.IsNullOrEmpty(general_details))
                            {
                                order_message = ("*Booking* *Details*\\n\\nPlease find below the Booking details\\n\\nBooking Reference No:*" + order_number + "*\\nBooked Initiated Date:*"+ created_date + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_num + "*\\n\\nDetails:*" + general_details + "*\\n\\n" + product_name);

                            }
                            else
                            {
                                order_message = ("*Booking* *Details*\\n\\nPlease find below the Booking details\\n\\nBooking Reference No:*" + order_number + "*\\nBooked Initiated Date:*" + created_date + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_num + "*\\n" + product_name);

                            }
                        }
                        else if (order_type == "TICKET")
                        {

                            // Tickets follow the same pattern; without general_details the text
                            // uses the booking labels and the created date.
                            if (!string.IsNullOrEmpty(general_details))
                            {
                                order_message = ("*Ticket* *Details*\\n\\nPlease find below the Ticket details\\n\\nTicket No:*" + order_number + "*\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_num + "*\\n\\nDetails:*" + general_details + "*\\n\\n" + product_name);

                            }
                            else
                            {
                                order_message = ("*Ticket* *Details*\\n\\nPlease find below the Booking details\\n\\nBooking Reference No:*" + order_number + "*\\nBooked Initiated Date:*"+ created_date + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_num + "*\\n" + product_name);

                            }
                        }
                        else
                        {
                            // Any other order_type, including an empty one, gets a generic layout
                            // in which the customer number is not bold.
                            order_message = ("*Order* *Details*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_number + "*\\nOrder Type:*" + order_type + "*\\nCustomer No:" + customer_num + "\\n\\n" + product_name + "\"");
                        }

                        // Truncate the message if it exceeds 4096 characters
                        if (order_message.Length > 4096)
                        {
                            // Messages over 4096 characters keep the first 4093 and add "...", so
                            // the result is exactly 4096; for example, a 5000-character text
                            // becomes 4093 characters plus three dots.
                            order_message = order_message.Substring(0, 4093) + "...";
                        }
                        // using RestContent type:json
                        body = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + HttpUtility.JavaScriptStringEncode(manager_number) + "\"}]},\"body\":{\"type\":\"text\",\"text\":{\"text\":\"" + order_message + "\"}}}";

                        // Retrieve WhatsApp credentials
                        var whatsAppCredentials = whatsappcredentials(c_code, branch_gid);

                        // Set the security protocol
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                        // Initialize RestSharp client
                        var client = new RestClient(System.Configuration.ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());

                        // Create RestSharp request
                        var request = new RestRequest("/workspaces/" + whatsAppCredentials.workspace_id + "/channels/" + whatsAppCredentials.channel_id + "/messages", Method.POST);
                        // The token comes from the credentials of the order's own branch, which
                        // was read from the KOT row, not from the request.
                        request.AddHeader("authorization", whatsAppCredentials.access_token ?? "");
                        // Replacing a doubled quote with a single one merges the quote at the end
                        // of most order texts with the closing quote of the text field; for
                        // example, ...Cake\n""}}} becomes ...Cake\n"}}}, which closes the string
                        // once.
                        request.AddParameter("application/json", body.Replace("\"\"", "\""), ParameterType.RequestBody);

                        // Execute client request
                        IRestResponse response = client.Execute(request);

                        // Check whether the message was accepted
                        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                        {
                        }
                        else
                        {
                            // Log the error if the request execution fails
                            objcmnfunctions.LogForAudit("Error Occured while sending message to manager: " + body + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                        }
                    }

                    // Reached both when a row was found and when none was; the finally block
                    // checks IsClosed before closing again.
                    sendconfirmationreader.Close();
                }
                catch (Exception ex)
                {
                    // Handle the exception that occurred during the sending of confirmation message
                    objcmnfunctions.LogForAudit("Exception Occured while sending confirmationmessage: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummarysendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }
            }
            finally
            {
                // Close the reader if it is open
                if (sendconfirmationreader != null)
                {
                    // The reader may already be closed at this point, so it is closed here only if
                    // it is still open.
                    if (!sendconfirmationreader.IsClosed)
                        sendconfirmationreader.Close();
                }

            }
        }
        #endregion

        #region Getcustomerdetails

        /// <summary>
        /// Sends an invoice template message to the customer on the invoice row and, when the API
        /// answers 202 Accepted, marks that invoice as sent. api_message becomes "200" or "500"; if
        /// no invoice row is found or an exception occurs, api_message keeps whatever the request
        /// brought in.
        /// </summary>
        [HttpPost]
        [ActionName("Sendinvoicetocustomer")]
        public HttpResponseMessage Getcustomerdetails(Mdlinvoiceform values)
        {
            try
            {
                // A missing c_code header throws here and is only logged by the catch, so values
                // is returned as received.
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                // Credentials are fetched from the branch_gid in the request before the invoice
                // lookup, so this call is made even when no invoice row exists.
                var whatsAppCredentials = whatsappcredentials(c_code, values.branch_gid);   

                // Only one invoice row is read for pinvoice_gid; a null id is escaped as an empty
                // string.
                msSQL = "select customer_contactnumber,invoice_date,customer_name,invoice_amount,pdf_url,payment_link from " + SchemaName(c_code) + ".otl_trn_whatsappinvoice where pinvoice_gid = '" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                // With no matching row nothing is sent, the flag is left unchanged, and values is
                // returned untouched.
                if (objODBCdatareader.Read())
                {
                    // POST customer - Invoice send message
                    var body = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["customer_contactnumber"].ToString()) + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + HttpUtility.JavaScriptStringEncode(values.project_id) + "\",\"version\":\"" + HttpUtility.JavaScriptStringEncode(values.version_id) + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"pdf_url\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["pdf_url"].ToString()) + "\"},{\"type\":\"string\",\"key\":\"customer_name\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["customer_name"].ToString()) + "\"},{\"type\":\"string\",\"key\":\"payment_link\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["payment_link"].ToString()) + "\"},{\"type\":\"string\",\"key\":\"invoice_amount\",\"value\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader["invoice_amount"].ToString()) + "\"}]}}";

                    // Set the security protocol
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // Initialize RestSharp client
                    var client = new RestClient(System.Configuration.ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());

                    // Create RestSharp request
                    var request = new RestRequest("/workspaces/" + whatsAppCredentials.workspace_id + "/channels/" + whatsAppCredentials.channel_id + "/messages", Method.POST);
                    request.AddHeader("authorization", whatsAppCredentials.access_token ?? "");
                    // The body is passed unchanged because every value inside it is encoded and
                    // none ends with an extra quote, unlike the order texts, which need the
                    // Replace step.
                    request.AddParameter("application/json", body, ParameterType.RequestBody);

                    // Execute client request
                    IRestResponse response = client.Execute(request);
                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Results>(response.Content);

                    // Only 202 Accepted counts as sent; any other status, including 200, gives
                    // "500" and leaves invoice_send unchanged.
                    if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                    {
                        // This is set before the flag update, so an update that affects no rows
                        // still reports "200" to the caller, because the message has already gone
                        // out.
                        values.api_message = "200";

                        //invoice send flag update
                        msSQL = "update " + SchemaName(c_code) + ".otl_trn_whatsappinvoice set invoice_send='Y' where pinvoice_gid='" + MySqlHelper.EscapeString(values.pinvoice_gid ?? "") + "'";

                        // mnResult is compared with zero to find an update that changed no rows;
                        // such a failure is only logged.
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL,null,null,"Log");

                        if (mnResult == 0)
                        {
                            objcmnfunctions.LogForAudit("Invoice send flag Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Sendinvoicetocustomer.txt");
                        }
                    }
                    else
                    {
                        // The failure is reported only in the body; the HTTP status stays 200.
                        values.api_message = "500";
                    }


                }
                // Reached whether or not a row was found; the finally block closes the reader
                // again on every path.
                objODBCdatareader.Close();
            }
            catch (Exception ex)
            {
                // The log records the exception message, the request's message field and the last
                // msSQL. api_message is not set here, so an exception after a successful send can
                // still return "200".
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0} ", MethodBase.GetCurrentMethod().Name) + " **********" + ex.Message.ToString() + "***********" + values?.message + "*****Query****" + msSQL + "*******Apiref********", "ErrorLog/WOS/ Log" + DateTime.Now.ToString("yyyy - MM - dd HH") + ".txt");
            }
            finally
            {
                // Releases the reader even when an exception was thrown after it was opened.
                if (objODBCdatareader !=null)
                    objODBCdatareader.Close();
            }
            // The caller reads api_message to tell a sent invoice ("200") from a rejected one
            // ("500").
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        #endregion
    }
}
