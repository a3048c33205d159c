using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using StoryboardAPI.Models;
using StoryboardAPI.Models.MdlWosINmultibranches;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Http;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// AllowAnonymous lets every action run without an authenticated user, so each call is tied to
    /// a schema only by the c_code it sends and to an order only by the order_gid it posts.
    /// </summary>
    [RoutePrefix("api/WosINmultibranches")]
    [System.Web.Http.AllowAnonymous]
    public class WosINmultibranchesController : ApiController
    {
        /// <summary>
        /// Every statement in the class goes through this dbconn instance (GetDataReader,
        /// GetExecuteScalar, ExecuteNonQuerySQL and GetDataTable), with MySqlParameter values bound
        /// to the @ names in the SQL text. The callers compare ExecuteNonQuerySQL's return with 0
        /// or 1 as an affected-row count.
        /// </summary>
        dbconn objdbconn = new dbconn();
        /// <summary>
        /// Supplies GetMasterGID, which mints the ids used here for new orders (VSOP), saved files
        /// (UPLF), payment references (RQST) and confirmed order numbers (SOR), and LogForAudit,
        /// which every catch block and failed statement calls with a message and a log path.
        /// </summary>
        cmnfunctions objcmnfunctions = new cmnfunctions();
        /// <summary>
        /// Holds the current statement text. It is reassigned before every query and included in
        /// many audit messages. Because it is an instance field, thread-run methods that do not
        /// declare a local of the same name (InmbfnOrderLineItems, InmbupdatePaymentLink,
        /// InmbupdatePaymentLink1) assign the same field that the request thread is using.
        /// </summary>
        string msSQL = String.Empty;
        /// <summary>
        /// Inmbwhatsappcredentials declares locals with these two names, so its query and its
        /// reader do not go through these fields.
        /// </summary>
        string keymsSQL = String.Empty;
        MySqlDataReader keyobjOdbcDataReader;
        MySqlDataReader objODBCdatareader;
        MySqlDataReader gsobjdatareader;
        MySqlDataReader objODBCdatareader1;
        MySqlDataReader sendconfirmationreader;
        MySqlDataReader objOdbcDataReader;
        MySqlDataReader objlatlongdatareader;
        MySqlDataReader objODBCdatareader2;
        MySqlDataReader objODBCdatareader11;
        MySqlDataReader objODBCdatareader111;
        MySqlDataReader objMySqlDataReader111;
        /// <summary>
        /// WhatsAppMessage and InmbwosfnWhatsAppMessage each declare a local objresult that hides
        /// this field.
        /// </summary>
        result objresult = new result();
        /// <summary>
        /// Every fare calculation in the class goes through this object: CalculateDOprice(c_code,
        /// order_gid, address) returns the base delivery fare as text, which the callers parse with
        /// Double.Parse before they add the branch addon.
        /// </summary>
        PorterDeliveryController objporter = new PorterDeliveryController();
        /// <summary>
        /// Inmbconfirmmail fills these from the first adm_mst_tcompany row and builds its SMTP
        /// client from them. As fields they keep their last values between calls on the same
        /// controller instance. body receives the finished HTML of that mail.
        /// </summary>
        string ls_server, ls_username, ls_password, shipping_id, body;
        /// <summary>
        /// Order columns that Inmbconfirmmail copies here before it builds the mail body.
        /// </summary>
        string lsorder_id, lsorder_type, lscontactperson_name, lsaddress, lscustomer_phone,
            lsbranch_gid, lstable_number, lsday_of_delivery, lscontact_email, lscreated_date, lskot_delivery_charges;
        int ls_port;

        /// <summary>
        /// Affected-row counts from ExecuteNonQuerySQL. Request methods and thread-run methods both
        /// assign mnResult. InmbwosfnWhatsAppMessage, InmbwoscreateWAContact and
        /// InmbwosdownloadWAFiles use locals of that name instead.
        /// </summary>
        int mnResult, mnResult1, mnResult2, mnResult3;
        /// <summary>
        /// Shared DataTable slot used by InmbsendConfirmationMessage, Inmbgetproductstatus and
        /// Inmboutofstocklist. Inmbconfirmmail declares its own local with this name.
        /// </summary>
        DataTable dt_datatable ;

        // The shop's database (the c_code header) named as a quoted identifier in the statements.
        private static string QuoteSchema(string name)
        {
            // Wraps the name in backticks and doubles any backtick inside it, so the whole value
            // stays one quoted identifier: a`b becomes `a``b`. Callers append ".table", and some
            // append " .table" with a space. MySQL treats the qualifying dot as a separate token,
            // so both forms address the table in this schema.
            return "`" + (name ?? "").Replace("`", "``") + "`";
        }

        #region WOS INMB Starts hereIG

        /// <summary>
        /// Returns the branch_gid stored on the order row for kot_gid = order_gid, as last set by a
        /// form, location or branch endpoint. InmbupdateOrderPayment uses it to find the branch
        /// whose WhatsApp number goes into the redirect.
        /// </summary>
        public string Inmbgetbranch(string c_code, string order_gid)
        {
            msSQL = "select branch_gid from " + QuoteSchema(c_code) + " .otl_trn_tkot where kot_gid = @kot_gid";
            return objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", order_gid));
        }
        /// <summary>
        /// Reads the messaging settings of one branch into an Inmbwhatsappconfiguration. The
        /// workspace and channel ids address the API calls and access_token authorises them. Errors
        /// are logged and swallowed, and a missing branch row leaves the properties unassigned, so
        /// callers receive an object in every case and build their request URLs from whatever it
        /// holds. The contact, file, line-item and confirmation paths call it, and some of those
        /// run on spawned threads.
        /// </summary>
        public Inmbwhatsappconfiguration Inmbwhatsappcredentials(string c_code, string branch_gid)
        {
            Inmbwhatsappconfiguration objwhatsappcredentials = new Inmbwhatsappconfiguration();
            // the spawned threads call this too: their own query and reader, not the controller's
            string keymsSQL;
            // The reader is local, so concurrent calls from different threads do not reuse the
            // controller's keyobjOdbcDataReader field.
            MySqlDataReader keyobjOdbcDataReader = null;
            try
            {
                keymsSQL = "select waworkspace_id,waaccess_token,wacatalouge_id,manager_number,meta_phone_id,wachannel_id,bird_token,delivery_partner from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid = @branch_gid";
                keyobjOdbcDataReader = objdbconn.GetDataReader(keymsSQL, new MySqlParameter("@branch_gid", branch_gid));
                // Only the first row that matches branch_gid is used. With no row, the credentials
                // object is returned empty.
                if (keyobjOdbcDataReader.Read())
                {
                    objwhatsappcredentials.workspace_id = keyobjOdbcDataReader["waworkspace_id"].ToString();
                    objwhatsappcredentials.channel_id = keyobjOdbcDataReader["wachannel_id"].ToString();
                    // access_token is taken from the bird_token column, not from waaccess_token.
                    // Every caller in this class sends this value as the authorization header of
                    // its messaging API requests.
                    objwhatsappcredentials.access_token = keyobjOdbcDataReader["bird_token"].ToString();
                    objwhatsappcredentials.delivery_partner = keyobjOdbcDataReader["delivery_partner"].ToString();
                    objwhatsappcredentials.meta_phone_id = keyobjOdbcDataReader["meta_phone_id"].ToString();
                    objwhatsappcredentials.waaccess_token = keyobjOdbcDataReader["waaccess_token"].ToString();
                    objwhatsappcredentials.manager_number = keyobjOdbcDataReader["manager_number"].ToString();
                }
                keyobjOdbcDataReader.Close();
            }
            catch (Exception ex)
            {
                // The log file name ends in the date and hour, so failures of this lookup are
                // grouped into one file per hour.
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" +
                String.Format("DataAccess:{0}", System.Reflection.MethodBase.GetCurrentMethod().Name) + "***********"
                + ex.Message.ToString() + "*****Query****" + msSQL + "*******Apiref********", "/WhatsAppOrders/ErrorLog/Configuartionwhatsappcredentials " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                // Closes the reader when Read or a column lookup throws before the Close inside
                // the try block. On the normal path the reader has already been closed once by
                // then.
                if (keyobjOdbcDataReader != null) { keyobjOdbcDataReader.Close(); }
            }

            return objwhatsappcredentials;
        }
        /// <summary>
        /// Reads the payment keys of one branch. The SQL routes key1 by payment_gateway: for
        /// RAZORPAY it goes to razorpay_accname, for STRIPE to stripe_key, and key2 goes to
        /// razorpay_accpwd for any gateway. Both payment-link endpoints build Basic authentication
        /// from razorpay_accname and razorpay_accpwd, so a branch set to STRIPE gives them an empty
        /// user name. Failures are logged and the object is returned as far as it was filled.
        /// </summary>
        public Inmbpaymentgatewayconfiguration Inmbpaymentgatewaycredentials(string c_code, string branch_gid)
        {
            Inmbpaymentgatewayconfiguration objpaymentgatewaycredentials = new Inmbpaymentgatewayconfiguration();
            try
            {
                // Worked case: a row with payment_gateway 'STRIPE' and key1 'k' yields key1 NULL
                // and key3 'k'. razorpay_accname then reads as an empty string, because DBNull
                // converts to "", and stripe_key is 'k'. Any other gateway value leaves both key1
                // and key3 NULL.
                msSQL = " SELECT CASE WHEN payment_gateway = 'RAZORPAY' THEN key1 ELSE NULL END AS key1,key2,CASE WHEN payment_gateway = 'STRIPE' THEN key1 ELSE NULL END AS key3,payment_gateway FROM " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid = @branch_gid; ";
                // Uses the objOdbcDataReader field. Inmbconfirmmail also assigns that field on the
                // confirmation thread, and InmbsendConfirmationMessage closes it in its finally
                // block.
                objOdbcDataReader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                if (objOdbcDataReader.Read())
                {
                    objpaymentgatewaycredentials.razorpay_accname = objOdbcDataReader["key1"].ToString();
                    objpaymentgatewaycredentials.razorpay_accpwd = objOdbcDataReader["key2"].ToString();
                    objpaymentgatewaycredentials.stripe_key = objOdbcDataReader["key3"].ToString();
                    objpaymentgatewaycredentials.payment_gateway = objOdbcDataReader["payment_gateway"].ToString();
                }
                objOdbcDataReader.Close();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" +
                String.Format("DataAccess:{0}", System.Reflection.MethodBase.GetCurrentMethod().Name) + "***********" + ex.Message.ToString() + "*****Query****" + msSQL +
                "*******Apiref********", "/WhatsAppOrders/ErrorLog/Configuration/DaWhatsappproductpricemanagement.cs " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                if (objOdbcDataReader != null) { objOdbcDataReader.Close(); }
            }
            return objpaymentgatewaycredentials;
        }
        /// <summary>
        /// Chooses the branch for incoming WhatsApp traffic without looking at any order. It first
        /// takes the branch whose name equals the INmultibranhes app setting. If that yields
        /// nothing, it takes the branch with the earliest created_date. The setting must exist,
        /// because ToString on the null returned for a missing key throws before any query runs.
        /// </summary>
        public string InmbgetBranchGID(string c_code)
        {
            string branch_gid = null;
            string branch = System.Configuration.ConfigurationManager.AppSettings["INmultibranhes"].ToString();
            msSQL = "select  branch_gid from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_name=@branch_name ";
            branch_gid = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_name", branch));
            // IsNullOrEmpty covers both a missing row and a blank branch_gid. If the setting
            // matches no branch name, the fallback still resolves to an existing branch instead of
            // returning an empty value.
            if (string.IsNullOrEmpty(branch_gid))
            {
                // Ascending created_date with LIMIT 1 picks the oldest branch. Branches with equal
                // dates come back in whatever order MySQL returns them.
                msSQL = "select branch_gid from " + QuoteSchema(c_code) + ".hrm_mst_tbranch order by created_date asc limit 1 ;";
                branch_gid = objdbconn.GetExecuteScalar(msSQL);
            }
            return branch_gid;
        }

        /// <summary>
        /// Webhook for an incoming WhatsApp message. It picks the branch with InmbgetBranchGID,
        /// hands the message to InmbwosfnWhatsAppMessage and answers 200 with that result. The
        /// c_code header and the branch are read before the try block, so a missing header makes
        /// GetValues throw out of the action instead of being logged.
        /// </summary>
        [HttpPost, ActionName("InmbWhatsAppMessage")]
        public HttpResponseMessage WhatsAppMessage(mdlIncomingMessage values)
        {
            string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
            string branch_gid = InmbgetBranchGID(c_code);
            // The value returned by InmbwosfnWhatsAppMessage replaces this local. That method
            // catches its own exceptions, so the reply carries its status and message.
            result objresult = new result();

            try
            {
                objresult = InmbwosfnWhatsAppMessage(branch_gid, values);
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured at MBWhatsAppMessage: " + ex.ToString(), "");
            }
            finally
            {
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, objresult);
        }
        /// <summary>
        /// Stores one incoming message in crm_trn_twhatsappmessages. When exactly one row is
        /// inserted, it starts a thread that registers the sender as a contact and downloads any
        /// attached images or files. The insert differs by body type: location messages keep
        /// coordinates and use messageId and contact.contactId, while every other type uses
        /// conversationMessageId and participant.participantId. It reads c_code from
        /// Request.Headers itself, including when it runs from the thread started by
        /// InmbfnOrderLineItems. An exception, including a missing body part, leaves status false
        /// and sets the message text.
        /// </summary>
        public result InmbwosfnWhatsAppMessage(string branch_gid, mdlIncomingMessage values)
        {
            result objresult = new result();
            // this runs on a spawned thread too (InmbfnOrderLineItems): its own query, not the controller's
            string msSQL;
            int mnResult;
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                string type = string.Empty, file_path = string.Empty;

                // Location rows store the latitude and longitude in lat and lon with the fixed
                // text 'Location'. The coordinates and the timestamp are written into the SQL
                // text, not passed as parameters.
                if (values.message.body.type == "location")
                {
                    msSQL = "insert into " + QuoteSchema(c_code) + ".crm_trn_twhatsappmessages(message_id,branch_gid,contact_id,direction,type,message_text,lat,lon,created_date)" +
                        "values(@message_id,@branch_gid,@contact_id,'incoming',@type,'Location','" + values.message.body.location.coordinations.latitude + "','" +
                        values.message.body.location.coordinations.longitude + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    parameters.Add(new MySqlParameter("@message_id", values.message.messageId));
                    parameters.Add(new MySqlParameter("@contact_id", values.message.sender.contact.contactId));
                }
                else
                {
                    msSQL = "insert into " + QuoteSchema(c_code) + ".crm_trn_twhatsappmessages(message_id,branch_gid,contact_id,direction,type,message_text,content_type,status,created_date)" +
                        "values(@message_id,@branch_gid,@contact_id,'incoming',@type,";
                    // Non-location messages are keyed by the conversation message id and the
                    // participant id. The download thread later stores the same
                    // conversationMessageId as message_gid, which links saved files to this row.
                    parameters.Add(new MySqlParameter("@message_id", values.message.conversationMessageId));
                    parameters.Add(new MySqlParameter("@contact_id", values.message.sender.participant.participantId));
                    if (values.message.body.type == "text")
                    {
                        type = "text";
                        // A text message whose text is null is stored as an empty string, so the
                        // parameter value is not null.
                        if (values.message.body.text.text == null)
                        {
                            values.message.body.text.text = "";
                        }
                        msSQL += "@message_text,null,";
                        parameters.Add(new MySqlParameter("@message_text", values.message.body.text.text));
                    }
                    else if (values.message.body.type == "image")
                    {
                        type = "image";
                        // An image message with an empty images array throws here. The exception
                        // lands in the catch block, and no row is inserted.
                        file_path = values.message.body.image.images[0].mediaUrl;
                        msSQL += "'Image',null,";
                    }
                    else if (values.message.body.type == "list")
                    {
                        type = "list";
                        // List messages store only the label 'List'. Their items are not saved.
                        msSQL += "'List',null,";
                    }
                    else
                    {
                        // Any type not matched above is recorded as 'File' and needs
                        // body.file.files[0]. When that part is missing, the code throws and the
                        // message is not stored. The content type falls back to "" when the file
                        // entry has none.
                        type = "file";
                        msSQL += "'File',@content_type,";
                        parameters.Add(new MySqlParameter("@content_type", values.message.body.file.files[0].contentType ?? ""));
                    }
                    // The status parameter falls back to "" when the webhook omits it.
                    // created_date is server local time written as text.
                    msSQL += "@status,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    parameters.Add(new MySqlParameter("@status", values.message.status ?? ""));
                }
                // The parameters are named, so adding @branch_gid and @type after the
                // type-specific ones does not matter. @type stores the raw body.type such as
                // "image", while the local type variable holds the value passed to the download
                // thread. For a location message that local variable stays empty.
                parameters.Add(new MySqlParameter("@branch_gid", branch_gid));
                parameters.Add(new MySqlParameter("@type", values.message.body.type));
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, parameters.ToArray());

                // Only a single inserted row counts as success. Zero rows leave status false and
                // start no thread.
                if (mnResult == 1)
                {
                    objresult.status = true;
                    objresult.message = "Success";
                    // The request's HttpContext is captured here and assigned on the new thread,
                    // so code that reads HttpContext.Current from that thread sees the request
                    // context. The thread keeps references to values, c_code and branch_gid after
                    // the response has been sent.
                    var ctx = System.Web.HttpContext.Current;

                    var t1 = new System.Threading.Thread(() =>
                    {
                        System.Web.HttpContext.Current = ctx;
                        InmbwoscreateWAContact(values, c_code, branch_gid);
                        // Contact creation finishes before file download starts, and both run on
                        // the same thread. InmbwoscreateWAContact catches its own exceptions, so a
                        // failure there does not stop the download.
                        InmbwosdownloadWAFiles(values, type, c_code, branch_gid);
                    });
                    t1.Start();
                }
            }
            catch (Exception ex)
            {
                objresult.message = "Exception occured at wosfnMBWhatsAppMessage";
                objcmnfunctions.LogForAudit("Exception occured at wosfnMBWhatsAppMessage: " + ex.ToString(), "");
            }
            return objresult;
        }

        /// <summary>
        /// Registers the sender in crm_smm_whatsapp the first time that sender is seen. When no row
        /// carries the participant id, it fetches the contact from the messaging API workspace and
        /// inserts it as 'New Customer' with the first featured identifier's key and value. API
        /// errors and an insert that affects no row are logged, and exceptions are logged and
        /// swallowed.
        /// </summary>
        public void InmbwoscreateWAContact(mdlIncomingMessage values, string c_code, string branch_gid)
        {
            // runs on a spawned thread: its own query, not the controller's
            string msSQL;
            int mnResult;
            try
            {
                Inmbwhatsappconfiguration objwhatsappcredentials = Inmbwhatsappcredentials(c_code, branch_gid);
                msSQL = "select id from " + QuoteSchema(c_code) + ". crm_smm_whatsapp where id =@id";
                // Existence is tested by a scalar query. If the returned id equals the participant
                // id, the contact is already known and nothing else happens. Any other result goes
                // on to the API call.
                var id = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@id", values.message.sender.participant.participantId));

                if (id != values.message.sender.participant.participantId)
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so this assignment
                    // applies to every outgoing connection in the application, not just this call.
                    // The same line is repeated before each outbound request in this class.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                    RestClient client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                    // The resource path is /workspaces/{workspace_id}/contacts/{participantId} on
                    // the messagebirdbaseurl base. When access_token is null, the header is still
                    // sent, with an empty value.
                    RestRequest request = new RestRequest("/workspaces/" + objwhatsappcredentials.workspace_id + "/contacts/" + values.message.sender.participant.participantId, Method.GET);
                    request.AddHeader("authorization", objwhatsappcredentials.access_token ?? "");
                    IRestResponse response = client.Execute(request);
                    // The body is deserialised before the status check. A non-JSON error body
                    // therefore throws here and ends in the catch block instead of in the error
                    // log below.
                    MdlContactResponse data_List = JsonConvert.DeserializeObject<MdlContactResponse>(response.Content);

                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        msSQL = "insert into " + QuoteSchema(c_code) + ".crm_smm_whatsapp(id,displayName,branch_gid,wkey,wvalue,created_date )" +
                            "values(@id,'New Customer',@branch_gid,@wkey,@wvalue,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                        // featuredIdentifiers must hold at least one entry. Its key and value
                        // become wkey and wvalue of the new contact row, and displayName is the
                        // fixed 'New Customer'.
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@id", values.message.sender.participant.participantId), new MySqlParameter("@branch_gid", branch_gid),
                            new MySqlParameter("@wkey", data_List.featuredIdentifiers[0].key), new MySqlParameter("@wvalue", data_List.featuredIdentifiers[0].value));
                        if (mnResult == 0)
                        {
                            objcmnfunctions.LogForAudit("Insert failed at InmbwoscreateWAContact: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/InmbwoscreateWAContact.txt");
                        }
                    }
                    else
                    {
                        // Non-200 replies are logged to a per-schema, per-hour file under
                        // c_code/errorLog.
                        objcmnfunctions.LogForAudit("Error occured while InmbwoscreateWAContact: " + response.Content, c_code + "/errorLog/InmbwoscreateWAContact/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                    }
                }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while posting contact to BIRD at InmbwoscreateWAContact: " + ex.ToString(), "");
            }
        }

        /// <summary>
        /// Saves the media of an image or file message to disk and records each saved file in
        /// crm_trn_tfiles. For each entry it downloads the media with the branch access token and
        /// names it with a new UPLF id plus the extension taken from the Content-Disposition
        /// header. It writes the file under the file_path setting in
        /// /erp_documents/{c_code}/WOS/IMAGES or /FILES/{participantId}/. Other types do nothing. A
        /// single exception ends the loop, so later entries of the same message are skipped.
        /// </summary>
        public void InmbwosdownloadWAFiles(mdlIncomingMessage values, string type, string c_code, string branch_gid)
        {
            // runs on a spawned thread: its own query, not the controller's
            string msSQL;
            int mnResult;
            try
            {
                Inmbwhatsappconfiguration objwhatsappcredentials = Inmbwhatsappcredentials(c_code, branch_gid);
                if (type == "image")
                {
                    foreach (Image1 imgList in values.message.body.image.images)
                    {
                        string file_name, fileName = "";
                        // This relative folder is what the database keeps. The absolute path on
                        // disk is the file_path setting followed by it.
                        string file_url = "/erp_documents/" +
                            c_code + "/WOS/IMAGES/" + values.message.sender.participant.participantId + "/";
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                        RestClient client = new RestClient(ConfigurationManager.AppSettings["messageBirdMediaURL"].ToString());
                        // The media URL becomes a resource path by removing the configured
                        // messageBirdMediaURL base, and the client is built on that same base.
                        // Example: base B and mediaUrl B/m/1 give the resource /m/1.
                        RestRequest request = new RestRequest(imgList.mediaUrl.Replace(ConfigurationManager.AppSettings["messageBirdMediaURL"].ToString(), ""), Method.GET);
                        request.AddHeader("authorization", objwhatsappcredentials.access_token);
                        IRestResponse response = client.Execute(request);

                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // The original file name comes from a Content-Disposition value such
                            // as inline; filename="p.JPG", which the two replacements reduce to
                            // p.JPG. With no such header the name is null, Path.GetExtension
                            // returns null and ToLower throws, which ends the loop in the catch
                            // block.
                            string fileNameWithExtn = response.Headers.FirstOrDefault(h => h.Name.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))?.Value.ToString().Replace("inline; filename=\"", "").Replace("\"", "");
                            // Lower-casing turns "p.JPG" into ".jpg". The saved name is the new id
                            // plus this extension, so the customer's own file name survives only
                            // in document_name.
                            string fileExtn = Path.GetExtension(fileNameWithExtn).ToLower();
                            string filename = objcmnfunctions.GetMasterGID("UPLF", c_code);
                            file_name = file_url + filename + fileExtn;
                            fileName = ConfigurationManager.AppSettings["file_path"].ToString() + file_url +
                            filename + fileExtn;
                            // The folder is created on the first download for each participant.
                            // WriteAllBytes then replaces any existing file of the same name.
                            if (!Directory.Exists(ConfigurationManager.AppSettings["file_path"].ToString() + file_url))
                            {
                                Directory.CreateDirectory(ConfigurationManager.AppSettings["file_path"].ToString() + file_url);
                            }
                            System.IO.File.WriteAllBytes(fileName, response.RawBytes);
                            // document_path holds the relative path and document_name holds the
                            // original name. message_gid links the file to the message row stored
                            // by InmbwosfnWhatsAppMessage.
                            msSQL = "insert into " + QuoteSchema(c_code) + ".crm_trn_tfiles(file_gid,message_gid,branch_gid,contact_gid,document_name,document_path)" +
                                "values(@file_gid,@message_gid,@branch_gid,@contact_gid,@document_name,@document_path)";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@file_gid", filename), new MySqlParameter("@message_gid", values.message.conversationMessageId), new MySqlParameter("@branch_gid", branch_gid),
                                new MySqlParameter("@contact_gid", values.message.sender.participant.participantId), new MySqlParameter("@document_name", fileNameWithExtn), new MySqlParameter("@document_path", file_name));
                            if (mnResult == 0)
                            {
                                objcmnfunctions.LogForAudit("Insert failed at InmbwosdownloadWAFiles: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/InmbwosdownloadWAFiles.txt");
                            }
                        }
                        else
                        {
                            objcmnfunctions.LogForAudit("Error occured while InmbwosdownloadWAFiles: " + response.Content, c_code + "/errorLog/InmbwosdownloadWAFiles/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                        }
                    }
                }
                else if (type == "file")
                {
                    // The same steps as the image loop, with files stored under WOS/FILES.
                    foreach (File1 files in values.message.body.file.files)
                    {
                        string file_name, fileName = "";
                        string file_url = "/erp_documents/" +
                            c_code + "/WOS/FILES/" + values.message.sender.participant.participantId + "/";
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                        RestClient client = new RestClient(ConfigurationManager.AppSettings["messageBirdMediaURL"].ToString());
                        RestRequest request = new RestRequest(files.mediaUrl.Replace(ConfigurationManager.AppSettings["messageBirdMediaURL"].ToString(), ""), Method.GET);
                        request.AddHeader("authorization", objwhatsappcredentials.access_token);
                        IRestResponse response = client.Execute(request);
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            string fileNameWithExtn = response.Headers.FirstOrDefault(h => h.Name.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))?.Value.ToString().Replace("inline; filename=\"", "").Replace("\"", "");
                            string fileExtn = Path.GetExtension(fileNameWithExtn).ToLower();
                            string filename = objcmnfunctions.GetMasterGID("UPLF", c_code);
                            file_name = file_url + filename + fileExtn;
                            fileName = ConfigurationManager.AppSettings["file_path"].ToString() + file_url +
                            filename + fileExtn;
                            if (!Directory.Exists(ConfigurationManager.AppSettings["file_path"].ToString() + file_url))
                            {
                                Directory.CreateDirectory(ConfigurationManager.AppSettings["file_path"].ToString() + file_url);
                            }
                            System.IO.File.WriteAllBytes(fileName, response.RawBytes);
                            msSQL = "insert into " + QuoteSchema(c_code) + ".crm_trn_tfiles(file_gid,message_gid,branch_gid,contact_gid,document_name,document_path)" +
                                "values(@file_gid,@message_gid,@branch_gid,@contact_gid,@document_name,@document_path)";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@file_gid", filename), new MySqlParameter("@message_gid", values.message.conversationMessageId), new MySqlParameter("@branch_gid", branch_gid),
                                new MySqlParameter("@contact_gid", values.message.sender.participant.participantId), new MySqlParameter("@document_name", fileNameWithExtn), new MySqlParameter("@document_path", file_name));
                            if (mnResult == 0)
                            {
                                objcmnfunctions.LogForAudit("Insert failed at InmbwosdownloadWAFiles: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/InmbwosdownloadWAFiles.txt");
                            }
                        }
                        else
                        {
                            objcmnfunctions.LogForAudit("Error occured while InmbwosdownloadWAFiles: " + response.Content, c_code + "/errorLog/InmbwosdownloadWAFiles/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, to an hourly file under
                // SocialMedia/ErrorLog/Whatsapp.
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + ex.Message.ToString(), "SocialMedia/ErrorLog/Whatsapp/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
        }

        #region order From WhatsApp

        /// <summary>
        /// Webhook for a catalogue order. It mints a VSOP order id, prefills the customer's last
        /// known address, pincode, delivery cost and contact name from earlier orders, and inserts
        /// a new otl_trn_tkot row with source 'W', an empty order_id and creator 'U1'. When the
        /// insert affects a row, a thread writes the line items and totals. The response carries
        /// order_gid and the prefilled values with status true. Only the id, contact, name and
        /// message id are written at this point.
        /// </summary>
        [HttpPost, ActionName("InmbincomingOrderfromWhatsApp")]
        public HttpResponseMessage InmbincomingOrderfromWhatsApp(mdlIncomingMessage values)
        {
            MdlIncomingOrder objMdlIncomingOrder = new MdlIncomingOrder();
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                objMdlIncomingOrder.order_gid = objcmnfunctions.GetMasterGID("VSOP", c_code);
                // Takes the contact's latest order with a non-null address, by created_date. An
                // empty address string still qualifies, and the next lines turn it into null.
                msSQL = "select  address,pincode from " + QuoteSchema(c_code) + ".otl_trn_tkot  where contact_id = @contact_id" +
                    " and address is not null order by created_date desc limit 1";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@contact_id", values.message.sender.participant.participantId));
                if (objODBCdatareader.Read())
                {
                    objMdlIncomingOrder.pin_code = objODBCdatareader["pincode"].ToString();
                    objMdlIncomingOrder.address = objODBCdatareader["address"].ToString();
                }
                // Empty strings become null, so absent values all read as null in the response and
                // the pincode lookup below is skipped.
                objMdlIncomingOrder.address = String.IsNullOrEmpty(objMdlIncomingOrder.address) ? null : objMdlIncomingOrder.address;
                objMdlIncomingOrder.pin_code = String.IsNullOrEmpty(objMdlIncomingOrder.pin_code) ? null : objMdlIncomingOrder.pin_code;
                objODBCdatareader.Close();
                if (!String.IsNullOrEmpty(objMdlIncomingOrder.pin_code))
                {
                    // MySQL FORMAT returns text with two decimals and thousands separators: 1234.5
                    // becomes "1,234.50", and delivery_cost is returned as that text. pin_code is
                    // overwritten by the matched pincode_code.
                    msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode  where pincode_code = @pincode_code";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", objMdlIncomingOrder.pin_code));
                    if (objODBCdatareader.Read())
                    {
                        objMdlIncomingOrder.pin_code = objODBCdatareader["pincode_code"].ToString();
                        objMdlIncomingOrder.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                    }
                    objODBCdatareader.Close();
                }
                msSQL = "select contactperson_name from " + QuoteSchema(c_code) + ".otl_trn_tkot where contact_id = @contact_id" +
                    " and contactperson_name is not null and contactperson_name<>'' order by created_date desc limit 1";
                // The contact's latest non-empty name. With none, the name becomes "" so the
                // insert parameter is not null.
                objMdlIncomingOrder.contactperson_name = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@contact_id", values.message.sender.participant.participantId));
                objMdlIncomingOrder.contactperson_name = String.IsNullOrEmpty(objMdlIncomingOrder.contactperson_name) ? "" : objMdlIncomingOrder.contactperson_name;

                msSQL = " insert into " + QuoteSchema(c_code) + ".otl_trn_tkot(kot_gid,order_id,contact_id,source,contactperson_name,message_id,created_date,created_by)" +
                    "values(@kot_gid,'',@contact_id,'W',@contactperson_name,@message_id,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','U1')";

                // The id minted above becomes the row key. @message_id falls back to "" when the
                // webhook carries no conversation message id.
                mnResult1 = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", objMdlIncomingOrder.order_gid), new MySqlParameter("@contact_id", values.message.sender.participant.participantId),
                    new MySqlParameter("@contactperson_name", objMdlIncomingOrder.contactperson_name), new MySqlParameter("@message_id", values.message.conversationMessageId ?? ""));

                if (mnResult1 != 0)
                {

                    // The thread receives the same values object. The line-item step rescales its
                    // price amounts in place while or after this response is built.
                    var ctx = System.Web.HttpContext.Current;
                    var t2 = new System.Threading.Thread(() =>
                    {
                        System.Web.HttpContext.Current = ctx;
                        InmbfnOrderLineItems(values, c_code, objMdlIncomingOrder.order_gid);
                    });
                    t2.Start();

                    // status becomes true as soon as the order row exists. Failures on the
                    // line-item thread are only logged and never reach this response.
                    objMdlIncomingOrder.status = true;
                }
                else
                {
                    // A zero-row insert is logged and starts no thread. The response still returns
                    // the minted order_gid, with status left false.
                    objcmnfunctions.LogForAudit("Insert failed at InmbincomingOrderfromWhatsApp: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/InmbincomingOrderfromWhatsApp.txt");
                }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Excception occured in InmbincomingOrderfromWhatsApp : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/InmbincomingOrderfromWhatsApp.txt");
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, objMdlIncomingOrder);
            return response;
        }

        /// <summary>
        /// Runs on a spawned thread after intake. It inserts every catalogue product as one
        /// otl_trn_tkotdtl row in a single statement and writes the rounded total to
        /// line_items_total and kot_tot_price. It then starts another thread that stores the order
        /// message through InmbwosfnWhatsAppMessage, fetches the contact from the messaging API,
        /// and saves the contact's first featured identifier value as customer_phone. It uses the
        /// controller fields msSQL, mnResult and mnResult2. Failures are logged and not rethrown.
        /// </summary>
        public void InmbfnOrderLineItems(mdlIncomingMessage values, string c_code, string order_gid)
        {
            try
            {
                double total_price = 0;
                // The branch comes from InmbgetBranchGID, not from the order row. It supplies both
                // the messaging credentials and the branch for the message thread.
                string branch_gid = InmbgetBranchGID(c_code);

                msSQL = " insert into " + QuoteSchema(c_code) + ".otl_trn_tkotdtl(kot_gid,kot_product_gid,kot_product_price,product_quantity,product_amount,currency,created_date,created_by) values";
                // @kot_gid is parameter 0, so parameters.Count gives each product distinct names.
                // Two parameters are added per product, so the first product uses @product1 and
                // @currency1, and the second uses @product3 and @currency3.
                List<MySqlParameter> parameters = new List<MySqlParameter> { new MySqlParameter("@kot_gid", order_gid) };
                foreach (Product productlist in values.message.meta.order.products)
                {
                    // Scales the catalogue amount by ten to the power of exponent and writes it
                    // back into the model: amount 1250 with exponent -2 becomes 12.5.
                    productlist.price.amount = productlist.price.amount * Math.Pow(10, productlist.price.exponent);
                    // The line amount is quantity times unit price, for example 3 × 12.5 = 37.5,
                    // and total_price sums these over all products.
                    double price = productlist.quantity * productlist.price.amount;
                    total_price += price;
                    string n = parameters.Count.ToString();
                    // Each row ends with a comma. Unit price, quantity and line amount are written
                    // into the SQL text, while product id and currency are bound as parameters. A
                    // null currency code is stored as "".
                    msSQL += "(@kot_gid,@product" + n + ",'" + productlist.price.amount + "', '" + productlist.quantity + "','" + price + "', @currency" + n + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','U1'),";
                    parameters.Add(new MySqlParameter("@product" + n, productlist.externalProductId));
                    parameters.Add(new MySqlParameter("@currency" + n, productlist.price.currencyCode ?? ""));
                }
                // TrimEnd drops the trailing comma after the last row. With an empty product list
                // the statement ends at "values" with no rows. A null list throws in the foreach
                // and lands in the catch block.
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL.TrimEnd(','), parameters.ToArray());

                if (mnResult == 0)
                {
                    objcmnfunctions.LogForAudit("Insert Failed at InmbfnOrderLineItems: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/InmbfnOrderLineItems.txt");
                }


                // Both totals get the same value rounded to two places, so 37.499 becomes 37.5.
                // The fare steps later add the delivery charge to kot_tot_price only, which leaves
                // line_items_total as the goods total.
                msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set line_items_total='" + Math.Round(total_price, 2) + "'," +
                    "kot_tot_price = '" + Math.Round(total_price, 2) + "' where kot_gid = @kot_gid";

                mnResult2 = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", order_gid));

                if (mnResult2 == 0)
                {
                    objcmnfunctions.LogForAudit("Update Failed at InmbfnOrderLineItems: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbfnOrderLineItems.txt");
                }

                // The incoming order message is stored through the same path as plain messages, on
                // its own thread, while this thread goes on to the contact lookup.
                var ctx = System.Web.HttpContext.Current;
                var t1 = new System.Threading.Thread(() =>
                {
                    System.Web.HttpContext.Current = ctx;
                    InmbwosfnWhatsAppMessage(branch_gid, values);
                });
                t1.Start();

                Inmbwhatsappconfiguration objwhatsappcredentials = Inmbwhatsappcredentials(c_code, branch_gid);

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                RestClient client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                RestRequest request = new RestRequest("/workspaces/" + objwhatsappcredentials.workspace_id + "/contacts/" + values.message.sender.participant.participantId, Method.GET);
                request.AddHeader("authorization", objwhatsappcredentials.access_token ?? "");
                IRestResponse response = client.Execute(request);
                // The reply is parsed before its status is checked, so a non-JSON body throws here
                // and skips the error log below.
                MdlContactResponse data_List = JsonConvert.DeserializeObject<MdlContactResponse>(response.Content);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set customer_phone = @customer_phone where kot_gid = @kot_gid";
                    // customer_phone becomes the contact's first featured identifier value. The
                    // confirmation step later sends its customer message to this value and shows
                    // it to managers and in the mail.
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@customer_phone", data_List.featuredIdentifiers[0].value), new MySqlParameter("@kot_gid", order_gid));
                    if (mnResult == 0)
                    {
                        objcmnfunctions.LogForAudit("Update Failed at InmbfnOrderLineItems: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbfnOrderLineItems.txt");
                    }
                }
                else
                {
                    objcmnfunctions.LogForAudit("Error occured while Fetching Customer Number: " + response.Content, c_code + "/errorLog/InmbfnOrderLineItems/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }

            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured at InmbfnOrderLineItems " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/InmbfnOrderLineItems.txt");
            }
        }


        #endregion

      
        /// <summary>
        /// Joins address_line1, address_line2, city, state and the cleaned pin_code with commas,
        /// skipping empty parts. For example, line1 "A", an empty line2, city "C", an empty state
        /// and pin "P" give "A,C,P". When line1 is empty the result starts with a comma, as in
        /// ",C,P". Callers use the text both as the stored address and as the geocoding query.
        /// </summary>
        public string InmbconcatAddress(MdlOrderDispatchMode values)
        {
            string address = (!String.IsNullOrEmpty(values.formResponse.jsonResponse.address_line1) ? values.formResponse.jsonResponse.address_line1 : "") +
                    (!String.IsNullOrEmpty(values.formResponse.jsonResponse.address_line2) ? "," + values.formResponse.jsonResponse.address_line2 : "") +
                    (!String.IsNullOrEmpty(values.formResponse.jsonResponse.city) ? "," + values.formResponse.jsonResponse.city : "") +
                    (!String.IsNullOrEmpty(values.formResponse.jsonResponse.state) ? "," + values.formResponse.jsonResponse.state : "") +
                    (!String.IsNullOrEmpty(values.pin_code) ? "," + values.pin_code : "");
            return address;
        }
        /// <summary>
        /// Handles the new-customer delivery form. It cleans the posted pincode, picks one branch
        /// that serves it, moves the order to that branch, geocodes the address when the order has
        /// no coordinates, prices delivery, and writes the fare, totals and form fields to the
        /// order. The outcome is in status and message: 104 when no pincode row matches, 106 when
        /// the branch update does not change exactly one row, 105 when there is no fare, and 101
        /// when the final update does not change exactly one row.
        /// </summary>
        [HttpPost, ActionName("InmbDeliveryForm")]
        public HttpResponseMessage InmbDeliveryForm(MdlOrderDispatchMode values)
        {
            try
            {
                double kot_total_price = 0.00;
                double estimate_total = 0.00;
                string delivery_cost = "";
                string addon_charge1 = "";
                string default_multiplier = "";
                string delivery_partner = "";
                string order_type = "";
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                // order_type must be sent as a header. GetValues throws when it is absent, and
                // that ends in the catch block with the generic message.
                order_type = Request.Headers.GetValues("order_type").FirstOrDefault();
                // Spaces are removed from the pincode, so "560 001" is looked up as "560001".
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? values.formResponse.jsonResponse.pin_code.Replace(" ", "") : null;
                values.order_instructions = values.formResponse.jsonResponse.order_instructions;
                values.contact_email = values.formResponse.jsonResponse.contact_email;
                values.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery;
                string address = InmbconcatAddress(values);
                // When several branches serve the pincode, ORDER BY RAND() LIMIT 1 picks one at
                // random on each call, so repeating the form can move the order to another branch.
                msSQL = "select branch_gid,format(deliverycost,2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code = @pincode_code order by rand() limit 1 ";
                objODBCdatareader11 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.pin_code));
                if (objODBCdatareader11.Read())
                {
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set branch_gid = @branch_gid where kot_gid= @kot_gid";
                    // The branch id is read from the open pincode reader. That reader stays open
                    // until after the fare is computed, because the addon lookup below reads the
                    // same column again.
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@branch_gid", objODBCdatareader11["branch_gid"].ToString()), new MySqlParameter("@kot_gid", values.order_gid));
                    if (mnResult == 1)
                    {
                        msSQL = "select kot_tot_price,branch_gid,line_items_total from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                        objODBCdatareader111 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                        if (objODBCdatareader111.Read())
                        {
                            // The totals are parsed from text. A NULL kot_tot_price or
                            // line_items_total reads as "", which makes Double.Parse throw, and
                            // the request ends in the catch block.
                            kot_total_price = Double.Parse(objODBCdatareader111["kot_tot_price"].ToString());
                            estimate_total = Double.Parse(objODBCdatareader111["line_items_total"].ToString());
                            delivery_partner = objODBCdatareader111["branch_gid"].ToString();
                        }
                        objODBCdatareader111.Close();
                        // Coordinates are fetched only when the order has none. Pricing goes ahead
                        // only when they are present or were stored now.
                        bool latandlonginsert = getlatitudeandlongitude(c_code, values.order_gid, address);

                        if (latandlonginsert)
                        {
                            // The fare comes from CalculateDOprice for this order and the
                            // concatenated address. The delivery_cost the client posted is
                            // replaced.
                            values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, address);
                            msSQL = "select addon1 from " + QuoteSchema(c_code) + " .hrm_mst_tbranch " +
                                   "where  branch_gid = @branch_gid ";
                            addon_charge1 = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", objODBCdatareader11["branch_gid"].ToString()));
                            // The addon is a multiplier on the fare, rounded to whole units with
                            // Math.Round's default banker's rounding. Fare 80 with addon1 0.1
                            // gives 8, and fare 25 with 0.1 gives 2.5, which rounds to 2. An
                            // addon1 that does not parse as a number throws.
                            default_multiplier = Math.Round((Double.Parse(values.delivery_cost) * Double.Parse(addon_charge1)), 0).ToString();
                            // The stored fare is the fare plus the addon, rounded: 80 + 8 = 88,
                            // and 25 + 2 = 27. addon_charges keeps the addon part on its own.
                            values.delivery_cost = Math.Round((Double.Parse(values.delivery_cost) + Double.Parse(default_multiplier)), 0).ToString();
                        }
                        else
                        {
                            // the address was not located: no fare, whatever delivery_cost was posted
                            values.delivery_cost = null;
                        }

                        if (!String.IsNullOrEmpty(values.delivery_cost))
                        {
                            // The fare is added to the kot_tot_price read above, so 200 + 88 =
                            // 288, and kot_delivery_charges receives 88.
                            kot_total_price = kot_total_price + Double.Parse(values.delivery_cost);
                            // The totals, the addon and opt_in go into the SQL text, while the
                            // form fields are bound as parameters. The address written is the
                            // concatenated text also used for geocoding.
                            msSQL = " update " + QuoteSchema(c_code) + ".otl_trn_tkot set order_type=@order_type,kot_tot_price = '" + kot_total_price +
                                "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) +
                                "',pincode=@pincode , address=@address" +
                                ", addon_charges = '" + default_multiplier + "',  contactperson_name = @contactperson_name" +
                                ",  order_instructions=@order_instructions,contact_email=@contact_email" +
                                ",dayof_delivery=@dayof_delivery,opt_in='" + values.formResponse.jsonResponse.opt_in +
                                "'  where kot_gid = @kot_gid";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@order_type", order_type ?? ""), new MySqlParameter("@pincode", values.pin_code ?? ""), new MySqlParameter("@address", address),
                                new MySqlParameter("@contactperson_name", values.formResponse.jsonResponse.contactperson_name ?? ""), new MySqlParameter("@order_instructions", values.order_instructions ?? ""),
                                new MySqlParameter("@contact_email", values.contact_email ?? ""), new MySqlParameter("@dayof_delivery", values.dayof_delivery ?? ""), new MySqlParameter("@kot_gid", values.order_gid));

                            if (mnResult == 1)
                            {
                                // Success returns the new order total and the goods total from
                                // line_items_total, for example 288 and 200.
                                values.kot_total_price = kot_total_price.ToString();
                                values.estimate_total = estimate_total.ToString();
                                values.status = true;
                            }
                            else
                            {
                                values.status = false;
                                values.message = "101";
                            }
                        }
                        else
                        {
                            values.status = false;
                            values.message = "105";
                        }
                    }
                    else
                    {
                        values.status = false;
                        values.message = "106";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "104";
                }
                objODBCdatareader11.Close();

            }
            catch (Exception ex)
            {
                // An exception sets only the message text, so status stays whatever the client
                // posted.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // Closes both readers when an exception interrupts the normal Close calls.
                if (objODBCdatareader11 != null) { objODBCdatareader11.Close(); }
                if (objODBCdatareader111 != null) { objODBCdatareader111.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Makes sure the order has delivery coordinates. If latitude_to and longitude_to are both
        /// empty, it geocodes the address with the Google Geocoding API and stores the first
        /// result's location. If they are already set, it returns true without a request. It
        /// returns false when the geocoder answers with a non-200 status or the update does not
        /// change exactly one row. It has no try block, so parse errors and an empty results array
        /// reach the calling endpoint's catch block.
        /// </summary>
        public bool getlatitudeandlongitude(string c_code, string order_gid, string address)
        {
            bool latandlongupdated = false;
            string latitude_to = "";
            string longitude_to = "";
            msSQL = "select latitude_to,longitude_to from " + QuoteSchema(c_code) + " .otl_trn_tkot where kot_gid = @kot_gid ";
            objlatlongdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", order_gid));
            if (objlatlongdatareader.Read())
            {
                latitude_to = objlatlongdatareader["latitude_to"].ToString();
                longitude_to = objlatlongdatareader["longitude_to"].ToString();
            }
            objlatlongdatareader.Close();
            // Geocoding runs only when both stored values are empty strings, and NULL columns read
            // as "". With one coordinate set and the other empty, the order counts as located and
            // true is returned.
            if (latitude_to == "" && longitude_to == "" || latitude_to == null && longitude_to == null)
            {

                string apiKey = ConfigurationManager.AppSettings["GoogleMapsApiKey"].ToString();
                // EscapeDataString encodes the commas and spaces of the address, so "A,C,P" is
                // sent as A%2CC%2CP. The key comes from the GoogleMapsApiKey setting and the host
                // from GoogleMapsBaseURL.
                string urlPath = "/maps/api/geocode/json?address= " + Uri.EscapeDataString(address) + " &key=" + apiKey ?? "";

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                RestClient client = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
                RestRequest request = new RestRequest(urlPath, Method.GET);
                string p_body = "";
                request.AddParameter("text/plain", p_body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (System.Net.HttpStatusCode.OK == response.StatusCode)
                {
                    // Only results[0] is used. An HTTP 200 reply with an empty results array
                    // throws on the index.
                    StoryboardAPI.Models.MdlgoogleMaps.googlemaps values = JsonConvert.DeserializeObject<StoryboardAPI.Models.MdlgoogleMaps.googlemaps>(response.Content);

                    // The coordinates are written into the SQL text using the default ToString of
                    // the double values.
                    msSQL = "update  " + QuoteSchema(c_code) + ".otl_trn_tkot set " +
                        "latitude_to = '" + values.results[0].geometry.location.lat + "', longitude_to = '" + values.results[0].geometry.location.lng + "' " +
                        "where kot_gid = @kot_gid ";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", order_gid));
                    if (mnResult == 1)
                    {
                        latandlongupdated = true;
                    }
                    else
                    {
                        latandlongupdated = false;
                    }
                }
            }
            else
            {
                latandlongupdated = true;
            }

            if (objlatlongdatareader != null) { objlatlongdatareader.Close(); }

            return latandlongupdated;

        }

        /// <summary>
        /// Creates a Razorpay payment link that routes the delivery charge to the branch's partner
        /// account. It reads the order total and, when the branch has promo_flag 'Y' and no link
        /// exists yet, applies a promo first. It subtracts the discount once and sends a transfer
        /// of kot_delivery_charges to the branch account with acc_type 'ALL'. On HTTP 200 it
        /// returns the short link code and totals. A thread then stores the link id, request id,
        /// addon and discounted total on the order.
        /// </summary>
        [HttpPost, ActionName("Inmbsplitpaymentlinkrp")]
        public HttpResponseMessage Inmbsplitpaymentlinkrp(MdlOrderDispatchMode values)
        {
            try
            {
                string branch_gid = "";
                string payment_link = "";
                double delivery_cost = 0;

                double addon_charges = 0;


                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                msSQL = "select kot_tot_price from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                // The scalar query runs twice. An empty result is treated as "0.00", so an order
                // with no total reaches the zero-amount message below.
                double amount = Double.Parse(objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) != "" ? objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) : "0.00");

                msSQL = "select branch_gid,kot_delivery_charges,addon_charges,payment_link from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                objMySqlDataReader111 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                if (objMySqlDataReader111.Read())
                {
                    branch_gid = objMySqlDataReader111["branch_gid"].ToString();
                    payment_link = objMySqlDataReader111["payment_link"].ToString();
                    // The delivery and addon charges are parsed from text. If no fare step has
                    // priced the order, these columns read as "" and Double.Parse throws.
                    delivery_cost = Double.Parse(objMySqlDataReader111["kot_delivery_charges"].ToString());
                    addon_charges = Double.Parse(objMySqlDataReader111["addon_charges"].ToString());
                }
                objMySqlDataReader111.Close();

                msSQL = "select promo_flag from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where branch_gid = @branch_gid ";
                string promo_flag = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                // The promo check runs only before the first link. Once InmbupdatePaymentLink has
                // stored a link, payment_link is non-empty and the discount already in the row is
                // used as it stands.
                if (promo_flag == "Y" && payment_link == "")
                {
                    Inmbcheckpromocode(values.order_gid, c_code);
                }

                msSQL = "select discount_amount from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                // The discount is read after the promo check, so a discount that check just wrote
                // is included.
                Double discount_amount = Double.Parse(objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) != "" ? objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) : "0.00");

                if (amount != 0)
                {
                    if (discount_amount != 0.00)
                    {
                        // an order that has had a link keeps its discounted total (InmbupdatePaymentLink): the discount is taken once
                        if (payment_link == "")
                        {
                            // Worked case: a total of 288 with a discount of 25 gives a link for
                            // 263. On a later call payment_link is set and kot_tot_price already
                            // holds 263, so the total is not reduced again.
                            amount = amount - discount_amount;
                        }
                        values.discount_amount = discount_amount.ToString();
                    }




                    // The transfer goes to the branch's account row with acc_type 'ALL'. With no
                    // such row, the account field in the request is empty.
                    msSQL = "select account_id from " + QuoteSchema(c_code) + " .otl_trn_paymentlinkaccounts where branch_gid = @branch_gid and " +
                        "acc_type = 'ALL' ";
                    string partner_account_id = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", branch_gid));

                    string request_ID = objcmnfunctions.GetMasterGID("RQST", c_code);
                    // The reference sent to Razorpay is the schema code, a pipe and a new RQST id,
                    // so the reference carries the schema before the pipe.
                    request_ID = c_code + "|" + request_ID;

                    Inmbpaymentgatewayconfiguration objpaymentgatewaycredentials = Inmbpaymentgatewaycredentials(c_code, branch_gid);

                    // Basic authentication header: the Base64 of
                    // "razorpay_accname:razorpay_accpwd", encoded as ASCII.
                    var data = Convert.ToBase64String(Encoding.ASCII.GetBytes(objpaymentgatewaycredentials.razorpay_accname + ":" + objpaymentgatewaycredentials.razorpay_accpwd));
                    string basicfinal = "Basic " + data;

                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    RestClient client = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);
                    RestRequest request = new RestRequest("/v1/payment_links", Method.POST);
                    request.AddHeader("Content-Type", "application/json");
                    request.AddHeader("Authorization", basicfinal);


                    // Amounts are sent in the smallest currency unit, so 263 becomes 26300 and a
                    // delivery charge of 88 becomes a transfer of 8800. The body is assembled as
                    // text. The callback URL appends order_gid directly to the paymentredirect_URL
                    // setting and adds c_code as v2.
                    string body_request = "{" +
                                        "\"accept_partial\": false," +
                                        "\"amount\": " + (amount * 100) + "," +
                                        "\"currency\": \"INR\"," +
                                        "\"reference_id\": \"" + request_ID + "\"," +
                                        "\"reminder_enable\": false," +
                                        "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                        "\"callback_method\": \"get\"," +
                                        "\"options\":{\"order\":{\"transfers\":[{\"account\":\"" + partner_account_id + "\",\"amount\":" + (delivery_cost * 100) + ",\"currency\":\"INR\"}]}}," +
                                          "\"notify\": {\"" +
                                            "sms\": true, " +
                                            "\"email\": true}" +
                                        "}";
                    request.AddParameter("application/json", body_request, ParameterType.RequestBody);
                    IRestResponse response = client.Execute(request);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        Inmbcreatepaymentlinkresponse objcreatepaymentlinkresponse = JsonConvert.DeserializeObject<Inmbcreatepaymentlinkresponse>(response.Content);

                        // The short-link prefix is stripped, leaving only the link code in the
                        // response.
                        values.payment_link = objcreatepaymentlinkresponse.short_url.Replace("https://rzp.io/", "");
                        values.kot_total_price = amount.ToString();
                        // estimate_total is the linked amount minus delivery, for example 263 − 88
                        // = 175, so the discount comes off the goods figure.
                        values.estimate_total = (amount - delivery_cost).ToString();
                        var ctx = System.Web.HttpContext.Current;
                        var t1 = new System.Threading.Thread(() =>
                        {
                            System.Web.HttpContext.Current = ctx;
                            // The argument order matters: the link id goes into the payment_link
                            // column, request_ID goes into payment_id, and the linked amount
                            // replaces kot_tot_price. This runs on a separate thread, so the
                            // response does not wait for the update.
                            InmbupdatePaymentLink(c_code, objcreatepaymentlinkresponse.id, values.order_gid, addon_charges.ToString(), request_ID, amount.ToString());
                        });
                        t1.Start();

                        values.status = true;

                    }
                    else
                    {
                        // A non-200 reply puts the raw response body into message, and status is
                        // not set to true.
                        values.message = "Error occured while genreating link at Inmbsplitpaymentlinkrp: " + response.Content.ToString();
                    }
                }
                else
                {
                    values.message = "Error occured while generating payment link: Order values is 0 for the order: " + values.order_gid;
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured at Inmbsplitpaymentlinkrp";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/Inmbsplitpaymentlinkrp.txt");
            }
            finally
            {
                if (objMySqlDataReader111 != null) { objMySqlDataReader111.Close(); }

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Applies an automatic promo to an order. It looks up an active otl_mst_tpromocode row
        /// whose promo_code equals the order's order_type (PICK UP, DELIVERY or DINE-IN), checks
        /// the goods total against the promo's minimum and maximum, and writes promo_code and
        /// discount_amount. A percentage promo is computed on kot_tot_price minus
        /// kot_delivery_charges. Nothing is written when no promo or no range matches, and errors
        /// are logged.
        /// </summary>
        public void Inmbcheckpromocode(string order_gid, string c_code)
        {
            try
            {
                string min_amount = "";
                string max_amount = "";
                string promo_code = "";
                string promo_code1 = "";
                string order_type = "";
                string discount_amount = "";
                msSQL = "select order_type from " + QuoteSchema(c_code) + " .otl_trn_tkot where kot_gid = @kot_gid";
                string ordertype = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", order_gid));
                // Only these three order types are used as the code. Any other value leaves
                // order_type empty, and the lookup then searches for an empty code.
                switch (ordertype)
                {
                    case "PICK UP":
                        order_type = ordertype;
                        break;
                    case "DELIVERY":
                        order_type = ordertype;
                        break;
                    case "DINE-IN":
                        order_type = ordertype;
                        break;
                }
                // The char_length comparison rejects codes that differ only by trailing spaces,
                // which MySQL's = ignores under PAD SPACE collations. end_date >=
                // CURRENT_TIMESTAMP keeps a promo valid until its end moment.
                msSQL = "select promo_code,format(discount_amount,2) as discount_amount,min_amount,max_amount,is_percentage " +
                    " from " + QuoteSchema(c_code) + ".otl_mst_tpromocode " +
                    " where promo_code = @promo_code and char_length(promo_code) = char_length(@promo_code) " +
                    " and status='Y' and  end_date >= CURRENT_TIMESTAMP";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@promo_code", order_type.Trim()));
                if (objODBCdatareader.Read())
                {
                    min_amount = objODBCdatareader["min_amount"].ToString();
                    max_amount = objODBCdatareader["max_amount"].ToString();
                    discount_amount = objODBCdatareader["discount_amount"].ToString();
                    promo_code1 = objODBCdatareader["is_percentage"].ToString();
                    // A max_amount that reads back as "0.00" means no upper limit. Any other value
                    // bounds line_items_total from above. Both limits are inclusive and are
                    // written into the SQL text.
                    if (max_amount == "0.00")
                    {
                        msSQL = "select kot_tot_price,kot_delivery_charges from " + QuoteSchema(c_code) + ".otl_trn_tkot " +
                           "where line_items_total >= '" + min_amount + "'  and kot_gid = @kot_gid";
                    }
                    else
                    {
                        msSQL = "select kot_tot_price,kot_delivery_charges from " + QuoteSchema(c_code) + ".otl_trn_tkot " +
                            "where line_items_total >= '" + min_amount + "' and line_items_total <= '" + max_amount + "' and kot_gid = @kot_gid";
                    }
                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", order_gid));
                    // No row means the goods total lies outside the promo range, and nothing is
                    // written.
                    if (objODBCdatareader1.Read())
                    {
                        if (promo_code1 == "Y")
                        {
                            double total_price = Double.Parse(objODBCdatareader1["kot_tot_price"].ToString());
                            double delivery_cost = Double.Parse(objODBCdatareader1["kot_delivery_charges"].ToString());
                            total_price = total_price - delivery_cost;
                            double percentage = Double.Parse(discount_amount);
                            // Worked case: kot_tot_price 300, kot_delivery_charges 50 and
                            // discount_amount 10 as a percentage give 250 × 10 / 100 = 25. A fixed
                            // promo keeps the formatted text, such as "20.00".
                            discount_amount = (total_price * (percentage / 100)).ToString();
                        }
                        // The discount value goes into the SQL text. promo_code stores the order
                        // type that served as the code.
                        msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot  set promo_code = @promo_code, discount_amount = '" + discount_amount + "' where kot_gid = @kot_gid";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@promo_code", order_type), new MySqlParameter("@kot_gid", order_gid));
                        if (mnResult == 0)
                        {
                            objcmnfunctions.LogForAudit("Update failed at Inmbcheckpromocode: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/Inmbcheckpromocode.txt");
                        }
                    }
                    objODBCdatareader1.Close();
                }
                objODBCdatareader.Close();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while updating promo code at Inmbcheckpromocode: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/Inmbcheckpromocode.txt");
            }
            finally
            {
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
                if (objODBCdatareader1 != null) { objODBCdatareader1.Close(); }
            }
        }

        /// <summary>
        /// Records a created payment link on the order. It writes payment_link, payment_id and
        /// addon_charges, and also kot_tot_price when amount is given. It logs and returns false
        /// when no row changes or an exception occurs. Its caller runs it on a thread and does not
        /// read the result.
        /// </summary>
        public bool InmbupdatePaymentLink(string c_code, string payment_link, string order_gid, string addon, string payment_id, string amount = "")
        {
            try
            {
                // An empty addon is stored as 0. A non-numeric addon makes Double.Parse throw into
                // the catch block.
                if (String.IsNullOrEmpty(addon))
                {
                    addon = "0";
                }
                if (String.IsNullOrEmpty(amount))
                {
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set payment_link = @payment_link, payment_id = @payment_id,addon_charges = '" + Double.Parse(addon) + "'" +
                        "where kot_gid = @kot_gid";
                }
                else
                {
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set payment_link = @payment_link,  payment_id = @payment_id, addon_charges = '" + Double.Parse(addon) + "',kot_tot_price = @kot_tot_price where kot_gid = @kot_gid";
                }
                // @kot_tot_price is passed in both cases. The first statement simply does not
                // reference it.
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@payment_link", payment_link ?? ""), new MySqlParameter("@payment_id", payment_id ?? ""),
                    new MySqlParameter("@kot_tot_price", amount), new MySqlParameter("@kot_gid", order_gid));

                if (mnResult == 0)
                {
                    objcmnfunctions.LogForAudit("Update failed at InmbupdatePaymentLink: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbupdatePaymentLink.txt");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while updating payment link at InmbupdatePaymentLink: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/InmbupdatePaymentLink.txt");
                return false;
            }
        }

        /// <summary>
        /// Writes payment_link and, when amount is given, kot_tot_price. InmbcreatePaymentLinkRP
        /// calls it from a thread with the link id and the discounted amount. It logs and returns
        /// false when no row changes or an exception occurs.
        /// </summary>
        public bool InmbupdatePaymentLink1(string c_code, string payment_link, string order_gid, string payment_id, string amount = "")
        {
            try
            {
                if (String.IsNullOrEmpty(amount))
                {
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set payment_link = @payment_link where kot_gid = @kot_gid";
                }
                else
                {
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set payment_link = @payment_link, kot_tot_price = @kot_tot_price where kot_gid = @kot_gid";
                }
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@payment_link", payment_link ?? ""), new MySqlParameter("@kot_tot_price", amount), new MySqlParameter("@kot_gid", order_gid));
                if (mnResult == 0)
                {
                    objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/createPaymentLinkRP.txt");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while updating payment link: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/createPaymentLinkRP.txt");
                return false;
            }
        }

        /// <summary>
        /// Stores a posted address and pincode, plus the order_type header, on the order, then
        /// looks up the pincode's zone. Messages: 101 when the update changes no row, 200 with
        /// zone_gid when the pincode is known, and 206 when it is not. An empty address or pincode
        /// is stored as "". A missing pincode is looked up as NULL and finds no zone.
        /// </summary>
        [HttpPost, ActionName("InmbupdateOrderAddress")]
        public HttpResponseMessage InmbupdateOrderAddress(MdlOrderDispatchMode values)
        {
            try
            {
                string order_type = "";
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                order_type = Request.Headers.GetValues("order_type").FirstOrDefault();

                values.address = String.IsNullOrEmpty(values.address) ? null : values.address;
                values.pin_code = String.IsNullOrEmpty(values.pin_code) ? null : values.pin_code;

                msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot " +
               "set address = @address,order_type=@order_type, pincode=@pincode " +

               " where kot_gid = @kot_gid";

                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@address", values.address ?? ""), new MySqlParameter("@order_type", order_type ?? ""),
                    new MySqlParameter("@pincode", values.pin_code ?? ""), new MySqlParameter("@kot_gid", values.order_gid));
                if (mnResult == 0)
                {
                    values.status = false;
                    values.message = "101";
                    objcmnfunctions.LogForAudit("Update Failed at InmbupdateOrderAddress: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbupdateOrderAddress.txt");
                }
                else
                {
                    msSQL = "select zone_gid from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code=@pincode_code";
                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.pin_code));
                    if (objODBCdatareader1.Read())
                    {
                        values.zone_gid = objODBCdatareader1["zone_gid"].ToString();
                        values.status = true;
                        values.message = "200";
                    }
                    else
                    {
                        values.status = false;
                        values.message = "206";
                    }
                    objODBCdatareader1.Close();
                }
            }
            catch (Exception ex)
            {
                // An exception, including a missing order_type header, sets only the message text.
                values.message = "Exception occured at InmbupdateOrderAddress";
                objcmnfunctions.LogForAudit("Exception occured at InmbupdateOrderAddress " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/InmbupdateOrderAddress.txt");
            }
            finally
            {
                if (objODBCdatareader1 != null) { objODBCdatareader1.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        #endregion
        #region opt5 sc Starts here

        /// <summary>
        /// Delivery form for a returning customer whose address is already known. The pincode comes
        /// from the order row or, if that is empty, from the last comma-separated part of the
        /// posted address. A random branch serving it is set on the order together with the
        /// order_type header, and the fare is then computed as in InmbDeliveryForm. Unlike that
        /// endpoint, it does not write the address or pincode. Messages 104, 106, 105 and 101 mark
        /// the same failure points.
        /// </summary>
        [HttpPost, ActionName("InmbExistingCustomerDeliveryform")]
        public HttpResponseMessage InmbExistingCustomerDeliveryform(MdlOrderDispatchMode values)
        {
            try
            {
                double kot_total_price = 0.00;
                double estimate_total = 0.00;
                string delivery_cost = "";
                string addon_charge1 = "";
                string default_multiplier = "";
                string order_type = "";
                string contactperson_name = "";
                string db_pincode = "";
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                order_type = Request.Headers.GetValues("order_type").FirstOrDefault();
                // Null form fields become "", so the parameters below are not null.
                values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions == null ? "" : values.formResponse.jsonResponse.order_instructions;
                values.formResponse.jsonResponse.contact_email = values.formResponse.jsonResponse.contact_email == null ? "" : values.formResponse.jsonResponse.contact_email;
                values.formResponse.jsonResponse.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery == null ? "" : values.formResponse.jsonResponse.dayof_delivery;
                values.formResponse.jsonResponse.contactperson_name = values.formResponse.jsonResponse.contactperson_name == null ? "" : values.formResponse.jsonResponse.contactperson_name;

                msSQL = "select pincode from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                db_pincode = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                // An empty stored pincode falls back to the posted address: "A,C,560001" yields
                // "560001". A null address throws in Split and ends in the catch block.
                if (db_pincode == "")
                {
                    string[] t_pin = values.address.Split(',');
                    db_pincode = t_pin.LastOrDefault();
                }


                msSQL = "select branch_gid,format(deliverycost,2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code = @pincode_code order by rand() limit 1 ";
                objODBCdatareader11 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", db_pincode));
                if (objODBCdatareader11.Read())
                {
                    // The branch and the header's order_type are written together. Exactly one
                    // changed row is needed to go on, otherwise the reply is 106.
                    msSQL = "update " + QuoteSchema(c_code) + " .otl_trn_tkot set branch_gid = @branch_gid,order_type=@order_type  where kot_gid = @kot_gid";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@branch_gid", objODBCdatareader11["branch_gid"].ToString()), new MySqlParameter("@order_type", order_type ?? ""), new MySqlParameter("@kot_gid", values.order_gid));
                    if (mnResult == 1)
                    {
                        msSQL = "select kot_tot_price,line_items_total,order_type,contactperson_name from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                        objODBCdatareader111 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                        if (objODBCdatareader111.Read())
                        {
                            kot_total_price = Double.Parse(objODBCdatareader111["kot_tot_price"].ToString());
                            estimate_total = Double.Parse(objODBCdatareader111["line_items_total"].ToString());
                            // Reads back the order_type that the update just wrote from the
                            // header, so the value does not change here.
                            order_type = objODBCdatareader111["order_type"].ToString();
                            contactperson_name = objODBCdatareader111["contactperson_name"].ToString();
                        }
                        objODBCdatareader111.Close();
                        // A stored name wins, and the posted name is used only when the order has
                        // none. InmbzoneExistingCustomer does the opposite.
                        if (contactperson_name == "")
                        {
                            contactperson_name = values.formResponse.jsonResponse.contactperson_name;
                        }
                        // The posted address is used for geocoding and pricing even though this
                        // endpoint does not store it.
                        bool latandlonginsert = getlatitudeandlongitude(c_code, values.order_gid, values.address);

                        if (latandlonginsert)
                        {
                            values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            msSQL = "select addon1 from " + QuoteSchema(c_code) + " .hrm_mst_tbranch " +
                                   "where  branch_gid = @branch_gid ";
                            // The addon comes from the branch picked at random above, read again
                            // from the still-open pincode reader.
                            addon_charge1 = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", objODBCdatareader11["branch_gid"].ToString()));
                            default_multiplier = Math.Round((Double.Parse(values.delivery_cost) * Double.Parse(addon_charge1)), 0).ToString();
                            values.delivery_cost = Math.Round((Double.Parse(values.delivery_cost) + Double.Parse(default_multiplier)), 0).ToString();
                        }
                        else
                        {
                            // the address was not located: no fare, whatever delivery_cost was posted
                            values.delivery_cost = null;
                        }

                        if (!String.IsNullOrEmpty(values.delivery_cost))
                        {
                            kot_total_price = kot_total_price + Double.Parse(values.delivery_cost);
                            msSQL = " update " + QuoteSchema(c_code) + ".otl_trn_tkot set order_type=@order_type,  kot_tot_price = '" + kot_total_price +
                                "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) + "' ,  addon_charges = '" + default_multiplier +
                                "', contactperson_name = @contactperson_name, order_instructions = @order_instructions,  opt_in='" + values.formResponse.jsonResponse.opt_in +
                                "',  contact_email=@contact_email" +
                                ",  dayof_delivery=@dayof_delivery where kot_gid = @kot_gid";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@order_type", order_type ?? ""), new MySqlParameter("@contactperson_name", contactperson_name ?? ""),
                                new MySqlParameter("@order_instructions", values.formResponse.jsonResponse.order_instructions), new MySqlParameter("@contact_email", values.formResponse.jsonResponse.contact_email),
                                new MySqlParameter("@dayof_delivery", values.formResponse.jsonResponse.dayof_delivery), new MySqlParameter("@kot_gid", values.order_gid));

                            // Here any non-zero count is success, while InmbDeliveryForm needs
                            // exactly one changed row.
                            if (mnResult != 0)
                            {
                                values.kot_total_price = kot_total_price.ToString();
                                values.estimate_total = estimate_total.ToString();
                                values.status = true;
                            }
                            else
                            {
                                objcmnfunctions.LogForAudit("Update failed at InmbExistingCustomerDeliveryform: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbExistingCustomerDeliveryform.txt");
                                values.status = false;
                                values.message = "101";
                            }
                        }
                        else
                        {
                            values.status = false;
                            values.message = "105";
                        }
                    }
                    else
                    {
                        values.status = false;
                        values.message = "106";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "104";
                }
                objODBCdatareader11.Close();
            }
            catch (Exception ex)
            {
                values.message = "Exception occured at InmbExistingCustomerDeliveryform";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details.InmbExistingCustomerDeliveryform " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/InmbExistingCustomerDeliveryform.txt");
            }
            finally
            {
                if (objODBCdatareader11 != null) { objODBCdatareader11.Close(); }
                if (objODBCdatareader111 != null) { objODBCdatareader111.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Prices delivery for an order whose branch is already set, for example by
        /// Inmbgetaddressfromlatandlong. It does no pincode lookup and no branch change. It reads
        /// totals, name and branch_gid from the order, prices delivery with that branch's addon,
        /// and writes the fare and form fields. Messages 105 and 101 mark a missing fare and a
        /// failed update. When the order row is missing, the totals stay 0 and branch_gid stays
        /// empty.
        /// </summary>
        [HttpPost, ActionName("InmbExistingCustomerlocDeliveryform")]
        public HttpResponseMessage InmbExistingCustomerlocDeliveryform(MdlOrderDispatchMode values)
        {
            try
            {
                double kot_total_price = 0.00;
                double estimate_total = 0.00;
                string delivery_cost = "";
                string addon_charge1 = "";
                string default_multiplier = "";
                string delivery_partner = "";
                string order_type = "";
                string contactperson_name = "";
                string branch_gid = "";
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                order_type = Request.Headers.GetValues("order_type").FirstOrDefault();
                values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions == null ? "" : values.formResponse.jsonResponse.order_instructions;
                values.formResponse.jsonResponse.contact_email = values.formResponse.jsonResponse.contact_email == null ? "" : values.formResponse.jsonResponse.contact_email;
                values.formResponse.jsonResponse.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery == null ? "" : values.formResponse.jsonResponse.dayof_delivery;
                values.formResponse.jsonResponse.contactperson_name = values.formResponse.jsonResponse.contactperson_name == null ? "" : values.formResponse.jsonResponse.contactperson_name;


                msSQL = "select kot_tot_price,line_items_total,contactperson_name,branch_gid from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                objODBCdatareader111 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));

                if (objODBCdatareader111.Read())
                {
                    kot_total_price = Double.Parse(objODBCdatareader111["kot_tot_price"].ToString());
                    estimate_total = Double.Parse(objODBCdatareader111["line_items_total"].ToString());
                    contactperson_name = objODBCdatareader111["contactperson_name"].ToString();
                    branch_gid = objODBCdatareader111["branch_gid"].ToString();
                }
                objODBCdatareader111.Close();
                if (contactperson_name == "")
                {
                    contactperson_name = values.formResponse.jsonResponse.contactperson_name;
                }

                // Geocoding uses the posted address. If the order already has coordinates, such as
                // those stored from a shared location, no request is made.
                bool latandlonginsert = getlatitudeandlongitude(c_code, values.order_gid, values.address);

                if (latandlonginsert)
                {
                    values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                    msSQL = "select addon1 from " + QuoteSchema(c_code) + " .hrm_mst_tbranch " +
                           "where  branch_gid = @branch_gid ";
                    // The addon is that of the branch already on the order, not a newly chosen
                    // one.
                    addon_charge1 = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                    default_multiplier = Math.Round((Double.Parse(values.delivery_cost) * Double.Parse(addon_charge1)), 0).ToString();
                    values.delivery_cost = Math.Round((Double.Parse(values.delivery_cost) + Double.Parse(default_multiplier)), 0).ToString();
                }
                else
                {
                    // the address was not located: no fare, whatever delivery_cost was posted
                    values.delivery_cost = null;
                }

                if (!String.IsNullOrEmpty(values.delivery_cost))
                {
                    kot_total_price = kot_total_price + Double.Parse(values.delivery_cost);
                    // The update writes order_type, fare, totals, name and form fields, but not
                    // the address, pincode or branch.
                    msSQL = " update " + QuoteSchema(c_code) + ".otl_trn_tkot set order_type=@order_type,  kot_tot_price = '" + kot_total_price +
                        "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) + "' ,  addon_charges = '" + default_multiplier +
                        "', contactperson_name = @contactperson_name, order_instructions = @order_instructions,  opt_in='" + values.formResponse.jsonResponse.opt_in +
                        "',  contact_email=@contact_email" +
                        ",  dayof_delivery=@dayof_delivery where kot_gid = @kot_gid";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@order_type", order_type ?? ""), new MySqlParameter("@contactperson_name", contactperson_name ?? ""),
                        new MySqlParameter("@order_instructions", values.formResponse.jsonResponse.order_instructions), new MySqlParameter("@contact_email", values.formResponse.jsonResponse.contact_email),
                        new MySqlParameter("@dayof_delivery", values.formResponse.jsonResponse.dayof_delivery), new MySqlParameter("@kot_gid", values.order_gid));

                    if (mnResult != 0)
                    {
                        values.kot_total_price = kot_total_price.ToString();
                        values.estimate_total = estimate_total.ToString();
                        values.status = true;
                    }
                    else
                    {
                        objcmnfunctions.LogForAudit("Update failed at InmbExistingCustomerlocDeliveryform: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbExistingCustomerlocDeliveryform.txt");
                        values.status = false;
                        values.message = "101";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "105";
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured at InmbExistingCustomerDeliveryform";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details.InmbExistingCustomerDeliveryform " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/InmbExistingCustomerDeliveryform.txt");
            }
            finally
            {
                if (objODBCdatareader111 != null) { objODBCdatareader111.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Reverse-geocodes a shared location for an order. It asks the Google Geocoding API about
        /// the posted latitude and longitude, takes the first result's formatted address and postal
        /// code, picks a random branch serving that postal code, and writes branch, coordinates,
        /// pincode and address to the order. Messages: 200 on success, 101 when the update does not
        /// change exactly one row, 104 when the postal code has no branch, and 102 when the
        /// geocoder does not answer 200.
        /// </summary>
        [HttpPost, ActionName("Inmbgetaddressfromlatandlong")]
        public HttpResponseMessage Inmbgetaddressfromlatandlong(Mdlgetlocation values)
        {
            try
            {
                bool formatedaddressinserted = false;
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                string apiKey = ConfigurationManager.AppSettings["GoogleMapsApiKey"].ToString();
                // The coordinates go into the latlng parameter unescaped, separated by a comma.
                // The key comes from GoogleMapsApiKey.
                string urlPath = "/maps/api/geocode/json?latlng= " + values.latitude + "," + values.longtitude + " &key=" + apiKey ?? "";
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                RestClient client = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
                RestRequest request = new RestRequest(urlPath, Method.GET);
                string p_body = "";
                request.AddParameter("text/plain", p_body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (System.Net.HttpStatusCode.OK == response.StatusCode)
                {
                    StoryboardAPI.Models.MdlgoogleMaps.googlemaps googlemapdata = JsonConvert.DeserializeObject<StoryboardAPI.Models.MdlgoogleMaps.googlemaps>(response.Content);
                    // Only the first result is used. An empty results array throws here and ends
                    // in the catch block.
                    values.formatted_address = googlemapdata.results[0].formatted_address;


                    for (int i = 0; i < googlemapdata.results[0].address_components.Length; i++)
                    {
                        StoryboardAPI.Models.MdlgoogleMaps.Address_Components data = googlemapdata.results[0].address_components[i];
                        // A component counts when postal_code appears anywhere in its types, and
                        // when several match the last one wins. With no match, pincode keeps the
                        // posted value and the branch lookup uses that.
                        if (data.types != null && data.types.Length > 0 && data.types.Contains("postal_code"))
                        {
                            values.pincode = googlemapdata.results[0].address_components[i].long_name;
                        }
                    }
                    // When the postal code is served by several branches, one is picked at random,
                    // as in InmbDeliveryForm.
                    msSQL = "select branch_gid from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code = @pincode_code order by rand() limit 1 ";
                    objODBCdatareader11 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.pincode));
                    if (objODBCdatareader11.Read())
                    {


                        msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_Tkot " +
                           "set branch_gid=@branch_gid, latitude_to = @latitude_to, longitude_to = @longitude_to," +
                           "pincode=@pincode ,  address=@address where kot_gid = @kot_gid ";
                        // The stored coordinates are the posted ones, not the geocoder's, so
                        // getlatitudeandlongitude later finds them set and skips geocoding.
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@branch_gid", objODBCdatareader11["branch_gid"].ToString()), new MySqlParameter("@latitude_to", values.latitude),
                            new MySqlParameter("@longitude_to", values.longtitude), new MySqlParameter("@pincode", values.pincode), new MySqlParameter("@address", values.formatted_address), new MySqlParameter("@kot_gid", values.order_gid));
                        if (mnResult == 1)
                        {

                            values.status = true;
                            values.message = "200";
                            values.formatted_address = values.formatted_address;
                        }
                        else
                        {
                            values.status = false;
                            values.message = "101";
                            objcmnfunctions.LogForAudit("Upadate failed at Inmbgetaddressfromlatandlong: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/Inmbgetaddressfromlatandlong.txt");
                        }

                    }
                    else
                    {
                        values.status = false;
                        values.message = "104";
                    }
                    objODBCdatareader11.Close();
                }
                else
                {
                    values.status = false;
                    values.message = "102";
                    objcmnfunctions.LogForAudit("Error occured while fetching address at Inmbgetaddressfromlatandlong: " + response.Content, c_code + "/errorLog/Inmbgetaddressfromlatandlong/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured at Inmbgetaddressfromlatandlong";
                objcmnfunctions.LogForAudit("Exception occured while Updating Formatted Address: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/Inmbgetaddressfromlatandlong.txt");
            }
            finally
            {
                if (objODBCdatareader11 != null) { objODBCdatareader11.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Payment callback. It marks the order PAID and CONFIRMED with the current time and, when
        /// exactly one row changes, starts InmbsendConfirmationMessage on a thread. It then returns
        /// a WhatsApp click-to-chat redirect built from the order branch's waphone_number, even
        /// when the update failed. The schema comes from c_code in the posted body, not from a
        /// header.
        /// </summary>
        [HttpPost, ActionName("InmbupdateOrderPayment")]
        public HttpResponseMessage InmbupdateOrderPayment(MdlOrderDispatchMode values)
        {

            try
            {
                string manager_phone = "";
                string contact_phone = "";
                // paymentupdated_date is server local time written as yyyy-MM-dd HH:mm:ss text.
                msSQL = "update " + QuoteSchema(values.c_code) + ".otl_trn_tkot set payment_status = 'PAID',paymentupdated_date = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',order_status = 'CONFIRMED' where kot_gid = @kot_gid";
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                // Only a single changed row starts the confirmation thread. A zero count is
                // logged, and the redirect is still built below.
                if (mnResult == 1)
                {
                    var ctx = System.Web.HttpContext.Current;
                    var t1 = new System.Threading.Thread(() =>
                    {
                        System.Web.HttpContext.Current = ctx;
                        InmbsendConfirmationMessage(values.order_gid, values.c_code);
                    });
                    t1.Start();

                    values.status = true;
                }
                else
                {
                    objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updateOrderPayment.txt");
                }

                // The branch lookup runs after the status update and uses the branch stored on the
                // order.
                string branch_gid_db = Inmbgetbranch(values.c_code, values.order_gid);
                msSQL = " select waphone_number from " + QuoteSchema(values.c_code) + " .hrm_mst_tbranch  where branch_gid = @branch_gid";
                string waphone_number = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", branch_gid_db));
                // Leading plus signs are removed for the link, so "+123" becomes "123".
                waphone_number = waphone_number.TrimStart(('+'));
                values.redirect_URL = "https://wa.me/" + waphone_number;

            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/updateOrderPayment.txt");
            }
            finally
            {
                if (objOdbcDataReader != null) { objOdbcDataReader.Close(); }
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        /// <summary>
        /// Sends the post-payment notices for one order, each guarded by a flag: the customer
        /// confirmation when payment_message is 'N'; the manager text when manager_message is 'N'
        /// and the branch's msgsend_manger is 'Y'; the owner template when owner_message is 'N' and
        /// msgsend_owner is 'Y'; and the manager mail when confirm_mail is 'Y' and mail_sent is
        /// 'N'. Each flag turns 'Y' only after the messaging API answers 202 Accepted or the mail
        /// is sent, so a step that failed would run again on a later call. It runs on a thread from
        /// InmbupdateOrderPayment, and errors are logged.
        /// </summary>
        public void InmbsendConfirmationMessage(string order_gid, string c_code)
        {
            string message = "", branch_gid = "", msgsend_mang = "", manager_number = "", msgsend_owner = "", owner_number = "", order_id = "", managerm = "", ownerm = "";
            string order_type = "", contactperson_name = "", address = "", contact_email = "", dayof_delivery = "", created_date = "";
            string customer_phone = "", cmail = "", total = "", payment_link = "", PP_flag = "", dp_order = "", OC = "", last_ow = "", General = "";
            string managerParamlist = "", product_total = "", managerMessage = "";
            // runs on a spawned thread beside the request's own statements: its own query, not the controller's
            string msSQL;

            try
            {
                msSQL = "select order_type,PP_order,contactperson_name,address,kot_tot_price,contact_email,dayof_delivery,created_date,customer_phone,payment_message,order_creation,dp_order,general_details,branch_gid,manager_message,payment_link,owner_message,order_id from " + QuoteSchema(c_code) +
                                   ".otl_trn_tkot where kot_gid = @kot_gid";
                // The sendconfirmationreader field serves this read and the branch reads below,
                // and it is closed before each reuse.
                sendconfirmationreader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", order_gid));
                if (sendconfirmationreader.Read())
                {
                    branch_gid = sendconfirmationreader["branch_gid"].ToString();
                    total = sendconfirmationreader["kot_tot_price"].ToString();
                    PP_flag = sendconfirmationreader["PP_order"].ToString();
                    customer_phone = sendconfirmationreader["customer_phone"].ToString();
                    managerm = sendconfirmationreader["manager_message"].ToString();
                    payment_link = sendconfirmationreader["payment_link"].ToString();
                    order_type = sendconfirmationreader["order_type"].ToString();
                    contactperson_name = sendconfirmationreader["contactperson_name"].ToString();
                    address = sendconfirmationreader["address"].ToString();
                    contact_email = sendconfirmationreader["contact_email"].ToString();
                    dayof_delivery = sendconfirmationreader["dayof_delivery"].ToString();
                    created_date = sendconfirmationreader["created_date"].ToString();
                    ownerm = sendconfirmationreader["owner_message"].ToString();
                    dp_order = sendconfirmationreader["dp_order"].ToString();
                    OC = sendconfirmationreader["order_creation"].ToString();
                    General = sendconfirmationreader["general_details"].ToString();
                    order_id = sendconfirmationreader["order_id"].ToString();
                    // A NULL or 'Y' payment_message skips the customer message. order_id then
                    // keeps the value read from the row.
                    if (sendconfirmationreader["payment_message"].ToString() == "N")
                    {
                        // A new SOR order number is minted each time this branch runs. It is
                        // saved, together with payment_message 'Y', only after the send succeeds,
                        // so a failed send discards that number.
                        order_id = objcmnfunctions.GetMasterGID("SOR", c_code);

                        // The JSON is assembled by hand. "\\n" in the C# source puts a backslash-n
                        // escape into the JSON, which the receiver reads as a line break, and the
                        // asterisks mark bold text in WhatsApp.
                        string jsonbody = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + customer_phone + "\"}]}," +
                            "\"body\":{\"type\":\"text\",\"text\":{\"text\":\"*Order* *Confirmed*\\n\\nDear Customer, Your Order No is *" + order_id +
                            "*.\\n\\nWe will process your request and keep you posted on the progress.\\n\\nThank You\"}}}";
                        // The copy stored in the message log uses real line breaks and no bold
                        // markers.
                        message = "Order Confirmed\n\nDear Customer,\n\nYour Order No is " + order_id + ". We will process your request and keep you posted on the progress.\n\nThank You";

                        Inmbwhatsappconfiguration objwhatsappcredentials = Inmbwhatsappcredentials(c_code, branch_gid);
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                        RestClient client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                        RestRequest request = new RestRequest("/workspaces/" + objwhatsappcredentials.workspace_id + "/channels/" + objwhatsappcredentials.channel_id + "/messages", Method.POST);
                        request.AddHeader("authorization", objwhatsappcredentials.access_token ?? "");
                        request.AddParameter("application/json", jsonbody, ParameterType.RequestBody);
                        IRestResponse response = client.Execute(request);
                        // The reply is parsed before the status check. Its id, receiver contact
                        // id, direction and status go into the message log below.
                        Results objresults = JsonConvert.DeserializeObject<Results>(response.Content);
                        // The messaging API signals success with 202 Accepted, not 200.
                        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                        {
                            msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set payment_message = 'Y', order_id = @order_id where kot_gid = @kot_gid";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@order_id", order_id), new MySqlParameter("@kot_gid", order_gid));
                            msSQL = "insert into " + QuoteSchema(c_code) + ".crm_trn_twhatsappmessages(message_id,branch_gid,contact_id,direction,type,message_text,status,created_date)" +
                                "values(@message_id,@branch_gid,@contact_id,@direction,'text',@message_text,@status,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                            // The log row takes the receiver id from the first contact of the
                            // reply. A reply without contacts throws here and ends in the catch
                            // block.
                            mnResult3 = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@message_id", objresults.id), new MySqlParameter("@branch_gid", branch_gid), new MySqlParameter("@contact_id", objresults.receiver.contacts[0].id),
                                new MySqlParameter("@direction", objresults.direction ?? ""), new MySqlParameter("@message_text", message), new MySqlParameter("@status", objresults.status ?? ""));
                            if (mnResult3 == 0)
                            {
                                objcmnfunctions.LogForAudit("Insert failed at InmbsendConfirmationMessage: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/InmbsendConfirmationMessage.txt");
                            }
                        }
                        else
                        {
                            objcmnfunctions.LogForAudit("Error Occured while sending InmbsendConfirmationMessage: " + jsonbody + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/InmbsendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                        }
                    }
                }
                sendconfirmationreader.Close();

                // The branch's PP_flag replaces the PP_order value read from the order above.
                // msgsend_manger decides whether managers get the text.
                msSQL = "select msgsend_manger,PP_flag from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid = @branch_gid";
                sendconfirmationreader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                if (sendconfirmationreader.Read())
                {
                    msgsend_mang = sendconfirmationreader["msgsend_manger"].ToString();
                    PP_flag = sendconfirmationreader["PP_flag"].ToString();
                }
                sendconfirmationreader.Close();

                if (managerm == "N" && msgsend_mang == "Y")
                {
                    msSQL = "select manager_number from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid = @branch_gid";
                    manager_number = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", branch_gid));

                    // manager_number can hold several comma-separated numbers, and each non-blank
                    // part gets its own message. Blank parts, such as the middle of "a,,b", are
                    // skipped.
                    string[] numbers = manager_number.Split(',');

                    foreach (string number in numbers)
                    {
                        if (!string.IsNullOrWhiteSpace(number))
                        {
                            managerParamlist = "";
                            product_total = "";
                            // The product name comes from pmr_mst_tproduct when kot_product_gid is
                            // itself a product id, and otherwise from the subquery through
                            // otl_trn_branch2product. The query is rerun for each number and
                            // returns the same rows.
                            msSQL = "select c.product_gid,a.product_quantity, case when c.product_gid is not null then c.product_name else (select product_name from " + QuoteSchema(c_code) + ".pmr_mst_tproduct a left join " + QuoteSchema(c_code) +
                                ".otl_trn_branch2product b on a.product_gid = b.product_gid where b.branch2product_gid = a.kot_product_gid) end as product_name from " + QuoteSchema(c_code) + ".otl_trn_tkotdtl a left join " + QuoteSchema(c_code) +
                                ".otl_trn_branch2product b on a.kot_product_gid = b.branch2product_gid left join " + QuoteSchema(c_code) + ".pmr_mst_tproduct c on c.product_gid = a.kot_product_gid where a.kot_gid = @kot_gid";
                            dt_datatable = objdbconn.GetDataTable(msSQL, new MySqlParameter("@kot_gid", order_gid));
                            if (dt_datatable != null)
                            {
                                if (dt_datatable.Rows.Count > 0)
                                {
                                    foreach (DataRow dt1 in dt_datatable.Rows)
                                    {
                                        // Each line reads "quantity name" followed by a literal
                                        // backslash-n for the JSON, for example "2 Tea\n".
                                        managerParamlist = managerParamlist + dt1["product_quantity"].ToString() + " " + dt1["product_name"].ToString() + "\\n";
                                        product_total = product_total + dt1["product_name"].ToString() + " " + dt1["product_quantity"].ToString() + " No.s\\n";
                                    }
                                }
                            }

                            // The layout depends on order_type. PICK UP shows the day of pick up
                            // or the customer name when present. DINE-IN shows the table number.
                            // DELIVERY and CASH ON DELIVERY show the address, plus email and day
                            // of delivery when present. Any other type gets a short form.
                            if (order_type == "PICK UP")
                            {
                                if (!string.IsNullOrEmpty(dayof_delivery))
                                {
                                    // Every variant ends with a double quote. After jsonbody adds
                                    // its own closing quote, the Replace at send time collapses
                                    // the pair: ...\n" followed by "}}} gives ...\n"}}}.
                                    managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Date:*" + created_date
                                        + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer No:*" + customer_phone + "*\\n\\nDay Of Pick Up:*" + dayof_delivery + "*\\n\\n" + managerParamlist + "\"";
                                }
                                else if (!string.IsNullOrEmpty(contactperson_name))
                                {
                                    managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Date:*" + created_date
                                        + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\n\\nCustomer No:*" + customer_phone + "*\\n\\n" + managerParamlist + "\"";
                                }
                                else
                                {
                                    managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Type:*" + order_type + "*\\nCustomer No:*" + customer_phone
                                        + "*\\n\\n" + managerParamlist + "\"";
                                }
                            }
                            else if (order_type == "DINE-IN")
                            {
                                msSQL = "select table_number from " + QuoteSchema(c_code) + " .otl_trn_tkot where kot_gid = @kot_gid";
                                // The table number is fetched only for dine-in orders.
                                string table_number = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", order_gid));

                                managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Type:*" + order_type
                                    + "*\\nCustomer No:*" + customer_phone + "*\\nTable No:*" + table_number + "*\\n\\n" + managerParamlist + "\"";
                            }
                            else if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY")
                            {
                                if (!string.IsNullOrEmpty(dayof_delivery) && string.IsNullOrEmpty(contact_email))
                                {
                                    managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Date:*" + created_date
                                        + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_phone + "*\\nDay Of Delivery:*" + dayof_delivery
                                        + "*\\n\\nAddress:*" + address + "*\\n\\n" + managerParamlist + "\"";
                                }
                                else if (string.IsNullOrEmpty(dayof_delivery) && !string.IsNullOrEmpty(contact_email))
                                {
                                    managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Date:*" + created_date
                                        + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nEmail:*" + contact_email + "*\\nCustomer No:*" + customer_phone + "*\\n\\nAddress:*" + address + "*\\n\\n" + managerParamlist + "\"";
                                }
                                else if (!string.IsNullOrEmpty(dayof_delivery) && !string.IsNullOrEmpty(contact_email))
                                {
                                    managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Date:*" + created_date
                                        + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nEmail:*" + contact_email + "*\\nCustomer No:*" + customer_phone + "*\\nDay Of Delivery:*" + dayof_delivery + "*\\n\\nAddress:*" + address + "*\\n\\n" + managerParamlist + "\"";
                                }
                                else
                                {
                                    managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Date:*" + created_date
                                        + "*\\n\\nOrder Type:*" + order_type + "*\\nCustomer Name:*" + contactperson_name + "*\\nCustomer No:*" + customer_phone + "*\\n\\nAddress:*" + address + "*\\n\\n" + managerParamlist + "\"";
                                }
                            }
                            else
                            {
                                managerMessage = "*New* *Order* *Received*\\n\\nPlease find below the order details\\n\\nOrder No:*" + order_id + "*\\nOrder Type:*" + order_type + "*\\nCustomer No:" + customer_phone
                                    + "\\n\\n" + managerParamlist + "\"";
                            }
                            // Long texts are cut to 4096 characters: a 5000-character text keeps
                            // its first 4093 characters plus "...". The cut also drops the
                            // trailing quote described above, leaving a single closing quote.
                            if (managerMessage.Length > 4096)
                            {
                                managerMessage = managerMessage.Substring(0, 4093) + "...";
                            }

                            string jsonbody = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + number + "\"}]}," +
                                "\"body\":{\"type\":\"text\",\"text\":{\"text\":\"" + managerMessage + "\"}}}";

                            Inmbwhatsappconfiguration objwhatsappcredentials = Inmbwhatsappcredentials(c_code, branch_gid);
                            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                            RestClient client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                            RestRequest request = new RestRequest("/workspaces/" + objwhatsappcredentials.workspace_id + "/channels/" + objwhatsappcredentials.channel_id + "/messages", Method.POST);
                            request.AddHeader("authorization", objwhatsappcredentials.access_token ?? "");
                            // Replacing "" with " collapses the doubled quote at the end of the
                            // text before the body is sent.
                            request.AddParameter("application/json", jsonbody.Replace("\"\"", "\""), ParameterType.RequestBody);
                            IRestResponse response = client.Execute(request);
                            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                            {
                                msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set manager_message = 'Y' where kot_gid = @kot_gid";
                                // manager_message turns 'Y' after the first accepted send, but the
                                // loop still sends to the remaining numbers in this call.
                                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", order_gid));
                                if (mnResult == 0)
                                {
                                    objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                }
                            }
                            else
                            {
                                objcmnfunctions.LogForAudit("Error Occured while sending message to manager: " + jsonbody + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                            }
                        }
                    }
                }

                msSQL = "select msgsend_owner from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid = @branch_gid";
                // The owner step is controlled separately from the manager step: the branch must
                // have msgsend_owner 'Y' and the order owner_message 'N'.
                msgsend_owner = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                if (ownerm == "N" && msgsend_owner == "Y")
                {
                    msSQL = "select owner_number from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid = @branch_gid";
                    sendconfirmationreader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                    if (sendconfirmationreader.Read())
                    {
                        owner_number = sendconfirmationreader["owner_number"].ToString();
                        msSQL = "select owner_project_id,owner_version_id from " + QuoteSchema(c_code) + ". hrm_mst_tbranch where branch_gid = @branch_gid";
                        // The template's project and version come from the branch row. The owner
                        // receives a template message, not free text.
                        objODBCdatareader2 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                        if (objODBCdatareader2.Read())
                        {
                            // The named parameters are order id, date, type, customer number and
                            // product list. managerParamlist is filled only when the manager step
                            // ran in this call, so otherwise the products value is empty.
                            string jsonbody = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + owner_number + "\",\"identifierKey\":\"phonenumber\"}]}," +
                                "\"template\":{\"projectId\":\"" + objODBCdatareader2["owner_project_id"].ToString() + "\",\"version\":\"" + objODBCdatareader2["owner_version_id"].ToString() + "\",\"locale\":\"en\"," +
                                "\"parameters\":[" +
                                "{\"type\":\"string\",\"key\":\"order_id\",\"value\":\"" + order_id + "\"}," +
                                "{\"type\":\"string\",\"key\":\"created_date\",\"value\":\"" + created_date + "\"}," +
                                "{\"type\":\"string\",\"key\":\"order_type\",\"value\":\"" + order_type + "\"}," +
                                "{\"type\":\"string\",\"key\":\"customer_no\",\"value\":\"" + customer_phone + "\"}," +
                                "{\"type\":\"string\",\"key\":\"products\",\"value\":\"" + managerParamlist.Replace("\n", "\\n") + "\"}]}}";

                            Inmbwhatsappconfiguration objwhatsappcredentials = Inmbwhatsappcredentials(c_code, branch_gid);
                            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                            RestClient client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                            RestRequest request = new RestRequest("/workspaces/" + objwhatsappcredentials.workspace_id + "/channels/" + objwhatsappcredentials.channel_id + "/messages", Method.POST);
                            request.AddHeader("authorization", objwhatsappcredentials.access_token ?? "");
                            request.AddParameter("application/json", jsonbody.Replace("\"\"", "\""), ParameterType.RequestBody);
                            IRestResponse response = client.Execute(request);
                            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                            {
                                msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set owner_message = 'Y' where kot_gid = @kot_gid";
                                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", order_gid));
                                if (mnResult == 0)
                                {
                                    objcmnfunctions.LogForAudit("Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendnewordermessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                                }
                            }
                            else
                            {
                                objcmnfunctions.LogForAudit("Error Occured while sending message to owner: " + jsonbody + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendnewordermessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                            }
                            objODBCdatareader2.Close();
                        }
                        objODBCdatareader2.Close();
                    }
                    sendconfirmationreader.Close();
                }
                msSQL = "select confirm_mail from " + QuoteSchema(c_code) + ".hrm_mst_tbranch  where branch_gid = @branch_gid";
                cmail = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", branch_gid));
                msSQL = "select mail_sent from " + QuoteSchema(c_code) + ".otl_trn_tkot  where kot_gid = @kot_gid";
                last_ow = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", order_gid));
                if (cmail == "Y" && last_ow == "N")
                    {
                        bool mail_sent = Inmbconfirmmail(c_code, order_gid);
                        if (mail_sent)
                        {

                            msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set mail_sent = 'Y' where kot_gid = @kot_gid";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", order_gid));
                        }
                    }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception Occured while sending confirmationmessage: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummarysendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                // Closes the objOdbcDataReader field that Inmbconfirmmail opens, if an exception
                // left it open.
                if (objOdbcDataReader != null)
                {
                    if (!objOdbcDataReader.IsClosed) objOdbcDataReader.Close();
                }
            }
        }
        /// <summary>
        /// Mails a new-order notice in HTML to the manager_mail of the order's branch. It copies
        /// the order into the ls* fields, builds a product table priced with the default currency
        /// symbol, adds totals and address or contact details according to order_type, reads SMTP
        /// settings from the company's pop_* columns, and sends over SSL. It returns true after
        /// Send, and false on any exception without logging it.
        /// </summary>
        public bool Inmbconfirmmail(string c_code, string order_gid)
        {
            // runs on the confirmation thread: its own query, not the controller's
            string msSQL;
            try
            {
                msSQL = "SELECT order_id, order_type,dayof_delivery,contact_email,created_date, contactperson_name, address, customer_phone, branch_gid, table_number,kot_delivery_charges " +
                         "FROM " + QuoteSchema(c_code) + ".otl_trn_tkot WHERE kot_gid = @kot_gid";
                // Uses the objOdbcDataReader field, closed right after the read.
                // InmbsendConfirmationMessage closes it again in its finally block.
                objOdbcDataReader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", order_gid));
                if (objOdbcDataReader.Read())
                {
                    lsorder_id = objOdbcDataReader["order_id"].ToString();
                    lsorder_type = objOdbcDataReader["order_type"].ToString();
                    lscontactperson_name = objOdbcDataReader["contactperson_name"].ToString();
                    lsaddress = objOdbcDataReader["address"].ToString();
                    lscustomer_phone = objOdbcDataReader["customer_phone"].ToString();
                    lsbranch_gid = objOdbcDataReader["branch_gid"].ToString();
                    lstable_number = objOdbcDataReader["table_number"].ToString();
                    lskot_delivery_charges = objOdbcDataReader["kot_delivery_charges"].ToString();
                    lsday_of_delivery = objOdbcDataReader["dayof_delivery"].ToString();
                    lscontact_email = objOdbcDataReader["contact_email"].ToString();
                    lscreated_date = objOdbcDataReader["created_date"].ToString();
                }
                objOdbcDataReader.Close();

                msSQL = "select symbol from " + QuoteSchema(c_code) + ".crm_trn_tcurrencyexchange where default_currency='Y'";
                // The symbol of the currency flagged default_currency 'Y' prefixes every amount,
                // so a symbol "$" with 37.5 prints as $37.50.
                string symbol = objdbconn.GetExecuteScalar(msSQL);

                string productTable = "<table border='1' cellspacing='0' cellpadding='5' style='border-collapse: collapse; width: 100%;'>";
                productTable += "<tr><th>Product</th><th>Quantity</th><th>Price</th></tr>";

                decimal totalAmount = 0;

                // Product names come through otl_trn_branch2product here. A line whose
                // kot_product_gid is not a branch2product id therefore shows an empty name.
                msSQL = "SELECT c.product_gid, a.product_quantity, a.kot_product_price, c.product_name " +
                        "FROM " + QuoteSchema(c_code) + ".otl_trn_tkotdtl a " +
                        "LEFT JOIN " + QuoteSchema(c_code) + ".otl_trn_branch2product b ON a.kot_product_gid = b.branch2product_gid " +
                        "LEFT JOIN " + QuoteSchema(c_code) + ".pmr_mst_tproduct c ON c.product_gid = b.product_gid " +
                        "WHERE a.kot_gid = @kot_gid";
                DataTable dt_datatable = objdbconn.GetDataTable(msSQL, new MySqlParameter("@kot_gid", order_gid));

                if (dt_datatable != null && dt_datatable.Rows.Count > 0)
                {
                    foreach (DataRow dt1 in dt_datatable.Rows)
                    {
                        string product_name = dt1["product_name"].ToString();
                        // The line price is unit price times quantity, for example 12.5 × 3 =
                        // 37.50. A NULL quantity or price throws in Convert, and the mail is not
                        // sent.
                        int product_quantity = Convert.ToInt32(dt1["product_quantity"]);
                        decimal product_price = Convert.ToDecimal(dt1["kot_product_price"]) * product_quantity;

                        totalAmount += product_price;

                        // Append each product row to the table
                        productTable += $"<tr>";
                        productTable += $"<td>{product_name}</td>";
                        productTable += $"<td style='text-align: center;'>{product_quantity}</td>";
                        productTable += $"<td style='text-align: right;'>{symbol}{product_price:F2}</td>";
                        productTable += $"</tr>";
                    }
                }

                productTable += "</table>";
                // Email content creation
                if (!string.IsNullOrEmpty(lscontactperson_name))
                {
                    // The time shown is the send time, formatted dd/MM/yyyy hh:mm on a 12-hour
                    // clock with no AM/PM marker, so 14:05 shows as 02:05.
                    body = $@"<p>You've received the following order from {lscontactperson_name}:</p>
                          <p><a href='#' style='color:red; font-weight:bold;'>Order #{lsorder_id} </a> 
                          <span style='color:red;'>({DateTime.Now:dd/MM/yyyy hh:mm})</span></p>";
                }
                else
                {
                    body = $@"<p>You've received the following order:</p>
                          <p><a href='#' style='color:red; font-weight:bold;'>Order #{lsorder_id} </a> 
                          <span style='color:red;'>({DateTime.Now:dd/MM/yyyy hh:mm})</span></p>";
                }

                body += productTable;

                if (lsorder_type == "DELIVERY" || lsorder_type == "CASH ON DELIVERY")
                {
                    // Delivery total: a subtotal of 37.50 plus delivery of 88 gives 125.50. An
                    // empty kot_delivery_charges throws in Convert.ToDecimal, and the mail is not
                    // sent.
                    decimal deliveryCharge = Convert.ToDecimal(lskot_delivery_charges);
                    decimal grandTotal = totalAmount + deliveryCharge;

                    string shippingAddress = "<div style='border:1px;'>";
                    if (!string.IsNullOrEmpty(lscontactperson_name))
                    {
                        shippingAddress += $"<strong>{lscontactperson_name}</strong><br/>";
                    }
                    if (!string.IsNullOrEmpty(lscontact_email))
                    {
                        shippingAddress += $"{lscontact_email}<br/>";
                    }

                    // The shipping block ends with the stored address and customer_phone. Name and
                    // email appear only when present.
                    shippingAddress += $"{lsaddress}<br/>{lscustomer_phone}</div>";
                    body += $"<p style='text-align: right;'><strong>Sub Total:</strong> {symbol}{totalAmount:F2}</p>";
                    body += $"<p style='text-align: right;'><strong>Delivery Cost:</strong> {symbol}{deliveryCharge:F2}</p>";
                    body += $"<p style='text-align: right;'><strong>Total:</strong> {symbol}{grandTotal:F2}</p>";
                    if (!string.IsNullOrEmpty(lsday_of_delivery))
                    {
                        body += $"<p><b><a href='#' style='color:red; font-weight:bold;'>Day Of Delivery</a></b><span style='color:red;'> : {lsday_of_delivery}</span></p>";
                    }

                    body += $"<h3>Shipping Address</h3>{shippingAddress}";
                }
                else if (lsorder_type == "COURIER")
                {
                    // COURIER orders get the same figures and shipping block as delivery orders.
                    decimal deliveryCharge = Convert.ToDecimal(lskot_delivery_charges);
                    decimal grandTotal = totalAmount + deliveryCharge;

                    string shippingAddress = "<div style='border:1px;'>";
                    if (!string.IsNullOrEmpty(lscontactperson_name))
                    {
                        shippingAddress += $"<strong>{lscontactperson_name}</strong><br/>";
                    }
                    if (!string.IsNullOrEmpty(lscontact_email))
                    {
                        shippingAddress += $"{lscontact_email}<br/>";
                    }

                    shippingAddress += $"{lsaddress}<br/>{lscustomer_phone}</div>";
                    body += $"<p style='text-align: right;'><strong>Sub Total:</strong> {symbol}{totalAmount:F2}</p>";
                    body += $"<p style='text-align: right;'><strong>Delivery Cost:</strong> {symbol}{deliveryCharge:F2}</p>";
                    body += $"<p style='text-align: right;'><strong>Total:</strong> {symbol}{grandTotal:F2}</p>";
                    if (!string.IsNullOrEmpty(lsday_of_delivery))
                    {
                        body += $"<p><b><a href='#' style='color:red; font-weight:bold;'>Day Of Delivery</a></b><span style='color:red;'> : {lsday_of_delivery}</span></p>";
                    }
                    body += $"<h3>Shipping Address</h3>{shippingAddress}";
                }
                else if (lsorder_type == "DINE-IN")
                {
                    // Dine-in shows only the goods total, with the table number in the contact
                    // block.
                    string contactDetails = "<div style='border:1px;'>";
                    if (!string.IsNullOrEmpty(lscontactperson_name))
                    {
                        contactDetails += $"<strong>{lscontactperson_name}</strong>";
                    }
                    contactDetails += $"<p><strong> Table No:</strong>{lstable_number}</p>";
                    contactDetails += $"{lscustomer_phone}</div>";
                    body += $"<p style='text-align: right;'><strong>Total:</strong> {symbol}{totalAmount:F2}</p>";
                    body += $"<h3>Contact Details</h3>{contactDetails}";
                }
                else if (lsorder_type == "PICK UP")
                {
                    string contactDetails = "<div style='border:1px;'>";
                    if (!string.IsNullOrEmpty(lscontactperson_name))
                    {
                        contactDetails += $"<strong>{lscontactperson_name}</strong>";
                    }
                    contactDetails += $"{lscustomer_phone}</div>";
                    body += $"<p style='text-align: right;'><strong>Total:</strong> {symbol}{totalAmount:F2}</p>";
                    if (!string.IsNullOrEmpty(lsday_of_delivery))
                    {
                        body += $"<p><b><a href='#' style='color:red; font-weight:bold;'>Day Of Pick Up</a></b><span style='color:red;'> : {lsday_of_delivery}</span></p>";
                    }
                    body += $"<h3>Contact Details</h3>{contactDetails}";
                }
                else
                {
                    // Any other order type is laid out like PICK UP, including the Day Of Pick Up
                    // label.
                    string contactDetails = "<div style='border:1px;'>";
                    if (!string.IsNullOrEmpty(lscontactperson_name))
                    {
                        contactDetails += $"<strong>{lscontactperson_name}</strong>";
                    }
                    contactDetails += $"{lscustomer_phone}</div>";
                    body += $"<p style='text-align: right;'><strong>Total:</strong> {symbol}{totalAmount:F2}</p>";
                    if (!string.IsNullOrEmpty(lsday_of_delivery))
                    {
                        body += $"<p><b><a href='#' style='color:red; font-weight:bold;'>Day Of Pick Up</a></b><span style='color:red;'> : {lsday_of_delivery}</span></p>";
                    }
                    body += $"<h3>Contact Details</h3>{contactDetails}";
                }

                // SMTP settings come from the company table with no filter. Only the first row is
                // read.
                msSQL = "SELECT company_mail, pop_server, pop_port, pop_username, pop_password FROM " + QuoteSchema(c_code) + ".adm_mst_tcompany";
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader1.Read())
                {
                    // If no company row exists, the ls_* fields keep their values from an earlier
                    // call on this instance, or their defaults.
                    ls_server = objODBCdatareader1["pop_server"].ToString();
                    // Convert.ToInt32 on a NULL pop_port throws, which ends in the false return.
                    ls_port = Convert.ToInt32(objODBCdatareader1["pop_port"]);
                    ls_username = objODBCdatareader1["pop_username"].ToString();
                    ls_password = objODBCdatareader1["pop_password"].ToString();
                }
                objODBCdatareader1.Close();

                msSQL = "SELECT a.manager_mail FROM " + QuoteSchema(c_code) + ".hrm_mst_tbranch a LEFT JOIN " + QuoteSchema(c_code) + ".otl_trn_tkot b ON b.branch_gid = a.branch_gid WHERE b.kot_gid = @kot_gid";
                // The recipient is the manager_mail of the branch joined from the order.
                string mailid = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", order_gid));

                //Email Sending Part
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                var message = new System.Net.Mail.MailMessage();
                System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();

                // The sender address is the SMTP user name, so pop_username must be a valid mail
                // address or the MailAddress constructor throws.
                message.From = new System.Net.Mail.MailAddress(ls_username);
                message.To.Add(new System.Net.Mail.MailAddress(mailid));
                message.Subject = "New Order Arrival";
                message.IsBodyHtml = true;
                message.Body = body;
                client.Port = ls_port;
                client.Host = ls_server;
                client.EnableSsl = true;
                client.UseDefaultCredentials = false;
                client.Credentials = new System.Net.NetworkCredential(ls_username, ls_password);
                client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                // Send blocks the confirmation thread until the SMTP server accepts the message or
                // the call fails.
                client.Send(message);

                return true;

            }
            catch (Exception ex)
            {
                // The exception is discarded. The caller only sees false and leaves mail_sent
                // unchanged.
                return false;
            }
        }
        /// <summary>
        /// Applies the same promo rules as Inmbcheckpromocode, including the order type as the
        /// code. It differs in logging nothing when the update changes no row and in its exception
        /// log path. Inmbgetlocdetails calls it when the temppromo setting is 'Y'.
        /// </summary>
        public void inmbcheckpromocode(string order_gid, string c_code)
        {
            try
            {
                string min_amount = "";
                string max_amount = "";
                string promo_code = "";
                string promo_code1 = "";
                string order_type = "";
                string discount_amount = "";
                msSQL = "select order_type from " + QuoteSchema(c_code) + " .otl_trn_tkot where kot_gid = @kot_gid";
                string ordertype = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", order_gid));
                switch (ordertype)
                {
                    case "PICK UP":
                        order_type = ordertype;
                        break;
                    case "DELIVERY":
                        order_type = ordertype;
                        break;
                    case "DINE-IN":
                        order_type = ordertype;
                        break;
                }
                msSQL = "select promo_code,format(discount_amount,2) as discount_amount,min_amount,max_amount,is_percentage " +
                    " from " + QuoteSchema(c_code) + ".otl_mst_tpromocode " +
                    " where promo_code = @promo_code and char_length(promo_code) = char_length(@promo_code) " +
                    " and status='Y' and  end_date >= CURRENT_TIMESTAMP";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@promo_code", order_type.Trim()));
                if (objODBCdatareader.Read())
                {
                    min_amount = objODBCdatareader["min_amount"].ToString();
                    max_amount = objODBCdatareader["max_amount"].ToString();
                    discount_amount = objODBCdatareader["discount_amount"].ToString();
                    promo_code1 = objODBCdatareader["is_percentage"].ToString();
                    if (max_amount == "0.00")
                    {
                        msSQL = "select kot_tot_price,kot_delivery_charges from " + QuoteSchema(c_code) + ".otl_trn_tkot " +
                           "where line_items_total >= '" + min_amount + "'  and kot_gid = @kot_gid";
                    }
                    else
                    {
                        msSQL = "select kot_tot_price,kot_delivery_charges from " + QuoteSchema(c_code) + ".otl_trn_tkot " +
                            "where line_items_total >= '" + min_amount + "' and line_items_total <= '" + max_amount + "' and kot_gid = @kot_gid";
                    }
                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", order_gid));
                    if (objODBCdatareader1.Read())
                    {
                        if (promo_code1 == "Y")
                        {
                            double total_price = Double.Parse(objODBCdatareader1["kot_tot_price"].ToString());
                            double delivery_cost = Double.Parse(objODBCdatareader1["kot_delivery_charges"].ToString());
                            total_price = total_price - delivery_cost;
                            double percentage = Double.Parse(discount_amount);
                            discount_amount = (total_price * (percentage / 100)).ToString();
                        }
                        msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot  set promo_code = @promo_code, discount_amount = '" + discount_amount + "' where kot_gid = @kot_gid";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@promo_code", order_type), new MySqlParameter("@kot_gid", order_gid));
                    }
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
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
                if (objODBCdatareader1 != null) { objODBCdatareader1.Close(); }
            }
        }

        /// <summary>
        /// Returns the figures a payment screen needs for an order: delivery charge, total,
        /// discount, and the branch's address1, branch_location, manager_number and
        /// default_tot_amount. When the temppromo setting is 'Y', it first applies the promo again,
        /// so the returned discount reflects the current range check. api_message is true when the
        /// order row exists.
        /// </summary>
        [HttpPost, ActionName("Inmbgetlocdetails")]
        public HttpResponseMessage Inmbgetlocdetails(Mdllocdetails values)
        {
            try
            {

                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                if (ConfigurationManager.AppSettings["temppromo"].ToString() == "Y")
                {
                    inmbcheckpromocode(values.order_gid, c_code);
                }

                // The left join keeps the order when its branch_gid matches no branch, and the
                // branch fields then come back empty. manager_number is returned in the
                // msgsend_manger property.
                msSQL = "select a.kot_delivery_charges,a.kot_tot_price,a.branch_gid,b.address1,b.default_tot_amount,a.discount_amount,b.split_flag,a.line_items_total,b.branch_location,b.manager_number from " + QuoteSchema(c_code) + ".otl_trn_tkot a left join " + QuoteSchema(c_code) + ".hrm_mst_tbranch b on b.branch_gid=a.branch_gid where a.kot_gid=@kot_gid";
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                if (objODBCdatareader1.Read())
                {
                    values.delivery_cost = objODBCdatareader1["kot_delivery_charges"].ToString();
                    values.kot_tot_price = objODBCdatareader1["kot_tot_price"].ToString();
                    values.address1 = objODBCdatareader1["address1"].ToString();
                    values.branch_location = objODBCdatareader1["branch_location"].ToString();
                    values.msgsend_manger = objODBCdatareader1["manager_number"].ToString();
                    values.default_tot_amount = objODBCdatareader1["default_tot_amount"].ToString();
                    values.discount_amount = objODBCdatareader1["discount_amount"].ToString();
                    values.api_message = true;
                }
                else
                {
                    values.api_message = false;
                }
                objODBCdatareader1.Close();
            }
            catch (Exception ex)
            {
                // Exceptions are logged under the confirmation-message log name, and api_message
                // stays as posted.
                objcmnfunctions.LogForAudit("Exception Occured while sending confirmationmessage: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummarysendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }

        #endregion

        #region opt5_go
        /// <summary>
        /// Handles the takeaway form. If the posted pincode exists in adm_mst_tpincode, it writes
        /// pincode, instructions, name, email and opt_in to the order and returns the pincode's
        /// zone_gid with status true and message 200. An unknown pincode gives 206. A failed update
        /// is only logged and leaves status and message as posted.
        /// </summary>
        [HttpPost, ActionName("Inmbtakeawayform")]
        public HttpResponseMessage Inmbtakeawayform(mdltakeaway values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                msSQL = "select pincode_code,zone_gid from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code=@pincode_code";
                // A null posted pincode is looked up as NULL and reaches the 206 branch.
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.formResponse.jsonResponse.pincode));
                if (objODBCdatareader1.Read())
                {
                    values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions == null ? "" : values.formResponse.jsonResponse.order_instructions;
                    values.formResponse.jsonResponse.contactperson_name = values.formResponse.jsonResponse.contactperson_name == null ? "" : values.formResponse.jsonResponse.contactperson_name;
                    values.formResponse.jsonResponse.contact_email = values.formResponse.jsonResponse.contact_email == null ? "" : values.formResponse.jsonResponse.contact_email;
                    values.formResponse.jsonResponse.pincode = values.formResponse.jsonResponse.pincode == null ? "" : values.formResponse.jsonResponse.pincode;

                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set pincode=@pincode,order_instructions = @order_instructions,contactperson_name = @contactperson_name, contact_email=@contact_email ,opt_in='" + values.formResponse.jsonResponse.opt_in + "' where kot_gid = @kot_gid";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@pincode", values.formResponse.jsonResponse.pincode), new MySqlParameter("@order_instructions", values.formResponse.jsonResponse.order_instructions),
                        new MySqlParameter("@contactperson_name", values.formResponse.jsonResponse.contactperson_name), new MySqlParameter("@contact_email", values.formResponse.jsonResponse.contact_email), new MySqlParameter("@kot_gid", values.order_gid));
                    if (mnResult == 0)
                    {
                        objcmnfunctions.LogForAudit("Update failed at Inmbtakeawayform: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/Inmbtakeawayform " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                    }
                    else
                    {
                        // zone_gid is read from the pincode reader, which stays open through the
                        // update.
                        values.zone_gid = objODBCdatareader1["zone_gid"].ToString();
                        values.status = true;
                        values.message = "200";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "206";
                }
                objODBCdatareader1.Close();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception Occured while Inmbtakeawayform: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummaryInmbtakeawayform " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        /// <summary>
        /// Moves an order to a posted branch after checking that the branch exists: 200 on success,
        /// 206 for an unknown branch, and a failed update is only logged. Fare and totals are not
        /// recomputed here.
        /// </summary>
        [HttpPost, ActionName("Inmbbranchupdate")]
        public HttpResponseMessage Inmbbranchupdate(mdltakeaway values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                msSQL = "select branch_gid from " + QuoteSchema(c_code) + ".hrm_mst_tbranch where branch_gid=@branch_gid";
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@branch_gid", values.branch_gid));
                if (objODBCdatareader1.Read())
                {
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set branch_gid=@branch_gid where kot_gid = @kot_gid";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@branch_gid", values.branch_gid), new MySqlParameter("@kot_gid", values.order_gid));

                    if (mnResult == 0)
                    {
                        objcmnfunctions.LogForAudit("Update failed at Inmbbranchupdate: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/Inmbbranchupdate " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                    }
                    else
                    {
                        values.status = true;
                        values.message = "200";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "206";
                }
                objODBCdatareader1.Close();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception Occured while sending confirmationmessage: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummarysendConfirmationMessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        /// <summary>
        /// Creates a plain Razorpay payment link for the order total minus any discount, without a
        /// transfer and with a 24-hour expiry. It does not apply promos again, and it subtracts the
        /// discount only while no link exists. On HTTP 200 it returns the short link code and
        /// totals, and a thread stores the link id and discounted total through
        /// InmbupdatePaymentLink1.
        /// </summary>
        [HttpPost, ActionName("InmbcreatePaymentLinkRP")]
        public HttpResponseMessage InmbcreatePaymentLinkRP(MdlOrderDispatchMode values)
        {

            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                msSQL = "select kot_tot_price from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                // Each column comes from its own scalar query, each run twice, and empty results
                // count as 0.00. Unlike the split link, an empty delivery charge does not throw
                // here.
                Double amount = Double.Parse(objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) != "" ? objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) : "0.00");

                msSQL = "select kot_delivery_charges from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                double delivery_cost = Double.Parse(objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) != "" ? objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) : "0.00");

                msSQL = "select branch_gid from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                string branch_gid = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid));

                msSQL = "select payment_link from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                string payment_link = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid));

                msSQL = "select discount_amount from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                Double discount_amount = Double.Parse(objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) != "" ? objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid)) : "0.00");

                if (amount != 0)
                {
                    if (discount_amount != 0.00)
                    {
                        // an order that has had a link keeps its discounted total (InmbupdatePaymentLink1): the discount is taken once
                        if (payment_link == "")
                        {
                            // Worked case: a total of 288 with a discount of 25 gives 263. Once a
                            // link is stored, kot_tot_price already holds 263 and is not reduced
                            // again.
                            amount = amount - discount_amount;
                        }
                        values.discount_amount = discount_amount.ToString();
                    }

                    string request_ID = objcmnfunctions.GetMasterGID("RQST", c_code);
                    request_ID = c_code + "|" + request_ID;

                    Inmbpaymentgatewayconfiguration objpaymentgatewaycredentials = Inmbpaymentgatewaycredentials(c_code, branch_gid);

                    var data = Convert.ToBase64String(Encoding.ASCII.GetBytes(objpaymentgatewaycredentials.razorpay_accname + ":" + objpaymentgatewaycredentials.razorpay_accpwd));
                    string basicfinal = "Basic " + data;

                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    RestClient client = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);
                    RestRequest request = new RestRequest("/v1/payment_links", Method.POST);
                    request.AddHeader("Content-Type", "application/json");
                    request.AddHeader("Authorization", basicfinal);

                    // The expiry is the current UTC time plus 24 hours, in Unix seconds.
                    long expire_by = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds();

                    // UPI_ENABLE is inserted unquoted, so it must be a JSON literal such as true
                    // or false. The callback appends order_gid to paymentredirect_URL, followed by
                    // c_code as v2 and the fixed v3=INMB.
                    string body_request = "{" +
                                        "\"upi_link\": " + ConfigurationManager.AppSettings["UPI_ENABLE"] + ", " +
                                        "\"accept_partial\": false," +
                                        "\"amount\": " + (amount * 100) + "," +
                                        "\"currency\": \"INR\"," +
                                        "\"reference_id\": \"" + request_ID + "\"," +
                                        "\"reminder_enable\": false," +
                                        "\"expire_by\":" + expire_by + "," +
                                        "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "&v3=INMB\"," +
                                        "\"callback_method\": \"get\"" +
                                        "}";
                    request.AddParameter("application/json", body_request, ParameterType.RequestBody);
                    IRestResponse response = client.Execute(request);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        Inmbcreatepaymentlinkresponse objMdlRazorpayResponse = JsonConvert.DeserializeObject<Inmbcreatepaymentlinkresponse>(response.Content);

                        values.payment_link = objMdlRazorpayResponse.short_url.Replace("https://rzp.io/", "");
                        values.kot_total_price = amount.ToString();
                        // estimate_total is the linked amount minus delivery, for example 263 − 88
                        // = 175.
                        values.estimate_total = (amount - delivery_cost).ToString();

                        var ctx = System.Web.HttpContext.Current;
                        var t1 = new System.Threading.Thread(() =>
                        {
                            System.Web.HttpContext.Current = ctx;
                            InmbupdatePaymentLink1(c_code, objMdlRazorpayResponse.id, values.order_gid, request_ID, amount.ToString());
                        });
                        t1.Start();

                        values.status = true;

                    }
                    else
                    {
                        values.message = "Error occured while genreating link: " + response.Content.ToString();
                    }
                }
                else
                {
                    values.message = "Error occured while generating payment link: Order values is 0 for the order: " + values.order_gid;
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            var result = Request.CreateResponse(HttpStatusCode.OK, values);
            return result;
        }
        #endregion



        #region WOS INMB ends here


        /// <summary>
        /// Zone form for delivery. It looks up the zone of the cleaned posted pincode and, when the
        /// pincode is known, writes address, the order_type header, email, day of delivery,
        /// pincode, instructions, name and opt_in to the order without pricing it. Messages: 200
        /// with zone_gid, 201 when the update changes no row, and 206 for an unknown pincode.
        /// </summary>
        [HttpPost, ActionName("Inmbzonedeliveryform")]
        public HttpResponseMessage Inmbzonedeliveryform(MdlOrderDispatchMode values)
        {
            try
            {
                string order_type = "";
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                order_type = Request.Headers.GetValues("order_type").FirstOrDefault();
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? values.formResponse.jsonResponse.pin_code.Replace(" ", "") : null;
                values.order_instructions = values.formResponse.jsonResponse.order_instructions;
                values.contact_email = values.formResponse.jsonResponse.contact_email;
                values.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery;
                string address = InmbconcatAddress(values);

                msSQL = "select zone_gid from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code=@pincode_code";
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.pin_code));
                if (objODBCdatareader1.Read())
                {

                    msSQL = " update " + QuoteSchema(c_code) + ".otl_trn_tkot set address=@address" +
                        ",order_type=@order_type,contact_email=@contact_email" +
                        ",dayof_delivery=@dayof_delivery ,pincode=@pincode,order_instructions = @order_instructions" +
                        ",contactperson_name = @contactperson_name" +
                        ", contact_email=@contact_email ,opt_in='" + values.formResponse.jsonResponse.opt_in + "' where kot_gid = @kot_gid";

                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@address", address), new MySqlParameter("@order_type", order_type ?? ""), new MySqlParameter("@contact_email", values.contact_email ?? ""),
                        new MySqlParameter("@dayof_delivery", values.dayof_delivery ?? ""), new MySqlParameter("@pincode", values.pin_code ?? ""), new MySqlParameter("@order_instructions", values.order_instructions ?? ""),
                        new MySqlParameter("@contactperson_name", values.formResponse.jsonResponse.contactperson_name ?? ""), new MySqlParameter("@kot_gid", values.order_gid));
                    if (mnResult == 0)
                    {
                        values.message = "201";
                        values.status = false;
                        objcmnfunctions.LogForAudit("Update failed at Inmbzonedeliveryform: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/Inmbzonedeliveryform " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                    }
                    else
                    {
                        // zone_gid is read from the pincode reader, which stays open through the
                        // update.
                        values.zone_gid = objODBCdatareader1["zone_gid"].ToString();
                        values.status = true;
                        values.message = "200";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "206";
                }
                objODBCdatareader1.Close();
            }
            catch (Exception ex)
            {
                // Unlike most endpoints here, an exception sets status false and leaves the
                // message as posted.
                values.status = false;
                objcmnfunctions.LogForAudit("Exception Occured while Inmbzonedeliveryform: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummaryInmbzonedeliveryform " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                if (objODBCdatareader1 != null) { objODBCdatareader1.Close(); }
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        /// <summary>
        /// Prices delivery for a branch the client chose within a zone. It sets the posted
        /// branch_gid on the order and requires that branch to serve the posted pincode. It then
        /// geocodes and prices as InmbDeliveryForm does, and writes fare, address and form fields.
        /// Messages: 106 when the branch update changes nothing, 206 when the branch does not serve
        /// the pincode, 105 when there is no fare, and 101 when the final update does not change
        /// exactly one row.
        /// </summary>
        [HttpPost, ActionName("Inmbzonebranchupdate")]
        public HttpResponseMessage Inmbzonebranchupdate(MdlOrderDispatchMode values)
        {
            try
            {
                double kot_total_price = 0.00;
                double estimate_total = 0.00;
                string delivery_cost = "";
                string addon_charge1 = "";
                string default_multiplier = "";
                string delivery_partner = "";
                string order_type = "";
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                order_type = Request.Headers.GetValues("order_type").FirstOrDefault();
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? values.formResponse.jsonResponse.pin_code.Replace(" ", "") : null;
                values.order_instructions = values.formResponse.jsonResponse.order_instructions;
                values.contact_email = values.formResponse.jsonResponse.contact_email;
                values.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery;
                string address = InmbconcatAddress(values);

                msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set branch_gid=@branch_gid where kot_gid = @kot_gid";
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@branch_gid", values.branch_gid), new MySqlParameter("@kot_gid", values.order_gid));
                if (mnResult != 0)
                {
                    // Unlike InmbDeliveryForm, the pincode row must belong to the chosen branch.
                    // Its deliverycost is not used, because the fare comes from CalculateDOprice.
                    msSQL = "select format(deliverycost,2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code = @pincode_code and branch_gid=@branch_gid ";
                    objODBCdatareader11 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.pin_code), new MySqlParameter("@branch_gid", values.branch_gid));
                    if (objODBCdatareader11.Read())
                    {
                        msSQL = "select kot_tot_price,line_items_total from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                        objODBCdatareader111 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                        if (objODBCdatareader111.Read())
                        {
                            kot_total_price = Double.Parse(objODBCdatareader111["kot_tot_price"].ToString());
                            estimate_total = Double.Parse(objODBCdatareader111["line_items_total"].ToString());
                        }
                        objODBCdatareader111.Close();
                        bool latandlonginsert = getlatitudeandlongitude(c_code, values.order_gid, address);

                        if (latandlonginsert)
                        {
                            values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, address);
                            msSQL = "select addon1 from " + QuoteSchema(c_code) + " .hrm_mst_tbranch " +
                                   "where  branch_gid = @branch_gid ";
                            // The addon comes from the posted branch, which was just set on the
                            // order.
                            addon_charge1 = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", values.branch_gid));
                            default_multiplier = Math.Round((Double.Parse(values.delivery_cost) * Double.Parse(addon_charge1)), 0).ToString();
                            values.delivery_cost = Math.Round((Double.Parse(values.delivery_cost) + Double.Parse(default_multiplier)), 0).ToString();
                        }
                        else
                        {
                            // the address was not located: no fare, whatever delivery_cost was posted
                            values.delivery_cost = null;
                        }

                        if (!String.IsNullOrEmpty(values.delivery_cost))
                        {
                            kot_total_price = kot_total_price + Double.Parse(values.delivery_cost);
                            msSQL = " update " + QuoteSchema(c_code) + ".otl_trn_tkot set order_type=@order_type,kot_tot_price = '" + kot_total_price +
                                "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) +
                                "',pincode=@pincode , address=@address" +
                                ", addon_charges = '" + default_multiplier + "',  contactperson_name = @contactperson_name" +
                                ",  order_instructions=@order_instructions,contact_email=@contact_email" +
                                ",dayof_delivery=@dayof_delivery,opt_in='" + values.formResponse.jsonResponse.opt_in +
                                "'  where kot_gid = @kot_gid";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@order_type", order_type ?? ""), new MySqlParameter("@pincode", values.pin_code ?? ""), new MySqlParameter("@address", address),
                                new MySqlParameter("@contactperson_name", values.formResponse.jsonResponse.contactperson_name ?? ""), new MySqlParameter("@order_instructions", values.order_instructions ?? ""),
                                new MySqlParameter("@contact_email", values.contact_email ?? ""), new MySqlParameter("@dayof_delivery", values.dayof_delivery ?? ""), new MySqlParameter("@kot_gid", values.order_gid));

                            if (mnResult == 1)
                            {
                                values.kot_total_price = kot_total_price.ToString();
                                values.estimate_total = estimate_total.ToString();
                                values.status = true;
                            }
                            else
                            {
                                values.status = false;
                                values.message = "101";
                                objcmnfunctions.LogForAudit("Update failed at Inmbzonebranchupdate: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/Inmbzonebranchupdate " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                            }
                        }
                        else
                        {
                            values.status = false;
                            values.message = "105";
                        }
                    }
                    else
                    {
                        values.status = false;
                        values.message = "206";
                    }
                    objODBCdatareader11.Close();
                }
                else
                {
                    values.status = false;
                    values.message = "106";
                    objcmnfunctions.LogForAudit("Update failed at Inmbzonebranchupdate: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/Inmbzonebranchupdate " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details at Inmbzonebranchupdate " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/Inmbzonebranchupdate.txt");
            }
            finally
            {
                if (objODBCdatareader11 != null) { objODBCdatareader11.Close(); }
                if (objODBCdatareader111 != null) { objODBCdatareader111.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Looks up the zone of the cleaned posted pincode without touching the order: 200 with
        /// zone_gid, or 206.
        /// </summary>
        [HttpPost, ActionName("Inmbgetzonedtl")]
        public HttpResponseMessage Inmbgetzonedtl(MdlOrderDispatchMode values)
        {
            try
            {
                string order_type = "";
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? values.formResponse.jsonResponse.pin_code.Replace(" ", "") : null;
                msSQL = "select zone_gid from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code=@pincode_code";
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.pin_code));
                if (objODBCdatareader1.Read())
                {
                    values.zone_gid = objODBCdatareader1["zone_gid"].ToString();
                    values.status = true;
                    values.message = "200";

                }
                else
                {
                    values.status = false;
                    values.message = "206";
                }
                objODBCdatareader1.Close();
            }
            catch (Exception ex)
            {

                objcmnfunctions.LogForAudit("Exception Occured while Inmbzonedeliveryform: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummaryInmbzonedeliveryform " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                if (objODBCdatareader1 != null) { objODBCdatareader1.Close(); }
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        /// <summary>
        /// Zone variant of Inmbgetaddressfromlatandlong. It reverse-geocodes the posted
        /// coordinates, requires the postal code to have a zone, and writes coordinates, pincode
        /// and formatted address to the order without changing its branch. It returns zone_gid with
        /// 200, 101 on a failed update, 206 for an unknown pincode, and 102 when the geocoder does
        /// not answer 200.
        /// </summary>
        [HttpPost, ActionName("Inmbzoneadressfromlatandlong")]
        public HttpResponseMessage Inmbzoneadressfromlatandlong(Mdlgetlocation values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                string apiKey = ConfigurationManager.AppSettings["GoogleMapsApiKey"].ToString();
                string urlPath = "/maps/api/geocode/json?latlng= " + values.latitude + "," + values.longtitude + " &key=" + apiKey ?? "";
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                RestClient client = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
                RestRequest request = new RestRequest(urlPath, Method.GET);
                string p_body = "";
                request.AddParameter("text/plain", p_body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (System.Net.HttpStatusCode.OK == response.StatusCode)
                {
                    StoryboardAPI.Models.MdlgoogleMaps.googlemaps googlemapdata = JsonConvert.DeserializeObject<StoryboardAPI.Models.MdlgoogleMaps.googlemaps>(response.Content);
                    values.formatted_address = googlemapdata.results[0].formatted_address;


                    for (int i = 0; i < googlemapdata.results[0].address_components.Length; i++)
                    {
                        StoryboardAPI.Models.MdlgoogleMaps.Address_Components data = googlemapdata.results[0].address_components[i];
                        // Here postal_code must be the first entry of a component's types, which
                        // is stricter than the Contains check in Inmbgetaddressfromlatandlong.
                        if (data.types != null && data.types.Length > 0 && data.types[0] == "postal_code")
                        {
                            values.pincode = googlemapdata.results[0].address_components[i].long_name;

                        }
                    }

                    msSQL = "select zone_gid from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code=@pincode_code";
                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", values.pincode));
                    if (objODBCdatareader1.Read())
                    {
                        msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_Tkot" +
                          " set  latitude_to = @latitude_to, longitude_to = @longitude_to," +
                          "pincode=@pincode ,  address=@address where kot_gid = @kot_gid ";
                        // The coordinates stored are the posted ones, so later geocoding of this
                        // order is skipped.
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@latitude_to", values.latitude), new MySqlParameter("@longitude_to", values.longtitude),
                            new MySqlParameter("@pincode", values.pincode), new MySqlParameter("@address", values.formatted_address), new MySqlParameter("@kot_gid", values.order_gid));
                        if (mnResult == 1)
                        {

                            values.status = true;
                            values.message = "200";
                            values.formatted_address = values.formatted_address;
                            values.zone_gid = objODBCdatareader1["zone_gid"].ToString();
                        }
                        else
                        {
                            values.status = false;
                            values.message = "101";
                            objcmnfunctions.LogForAudit("Upadate failed at Inmbgetaddressfromlatandlong: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/Inmbgetaddressfromlatandlong.txt");
                        }

                    }
                    else
                    {
                        values.status = false;
                        values.message = "206";
                    }
                    objODBCdatareader1.Close();
                }
                else
                {
                    values.status = false;
                    values.message = "102";
                    objcmnfunctions.LogForAudit("Error occured while fetching address at Inmbgetaddressfromlatandlong: " + response.Content, c_code + "/errorLog/Inmbgetaddressfromlatandlong/Log" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured at Inmbgetaddressfromlatandlong";
                objcmnfunctions.LogForAudit("Exception occured while Updating Formatted Address: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/Inmbgetaddressfromlatandlong.txt");
            }
            finally
            {
                if (objODBCdatareader11 != null) { objODBCdatareader11.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Existing-customer pricing for a branch the client chose. The pincode comes from the
        /// order or from the posted address, as in InmbExistingCustomerDeliveryform. The posted
        /// branch is set on the order and must serve that pincode. The fare is then priced and
        /// written together with branch, name and form fields. Messages: 101 when the branch update
        /// changes nothing or the final update fails, 104 when the branch does not serve the
        /// pincode, and 105 when there is no fare.
        /// </summary>
        [HttpPost, ActionName("InmbzoneExistingCustomer")]
        public HttpResponseMessage InmbzoneExistingCustomer(MdlOrderDispatchMode values)
        {
            try
            {
                double kot_total_price = 0.00;
                double estimate_total = 0.00;
                string delivery_cost = "";
                string addon_charge1 = "";
                string default_multiplier = "";
                string order_type = "";
                string contactperson_name = "";
                string db_pincode = "";

                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                order_type = Request.Headers.GetValues("order_type").FirstOrDefault();
                values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions == null ? "" : values.formResponse.jsonResponse.order_instructions;
                values.formResponse.jsonResponse.contact_email = values.formResponse.jsonResponse.contact_email == null ? "" : values.formResponse.jsonResponse.contact_email;
                values.formResponse.jsonResponse.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery == null ? "" : values.formResponse.jsonResponse.dayof_delivery;
                values.formResponse.jsonResponse.contactperson_name = values.formResponse.jsonResponse.contactperson_name == null ? "" : values.formResponse.jsonResponse.contactperson_name;

                msSQL = "select pincode from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                db_pincode = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                // An empty stored pincode falls back to the last comma-separated part of the
                // posted address, and a null address throws in Split.
                if (db_pincode == "")
                {
                    string[] t_pin = values.address.Split(',');
                    db_pincode = t_pin.LastOrDefault();
                }


                msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set branch_gid=@branch_gid where kot_gid = @kot_gid";
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@branch_gid", values.branch_gid), new MySqlParameter("@kot_gid", values.order_gid));
                if (mnResult != 0)
                {
                    msSQL = "select format(deliverycost,2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code = @pincode_code and branch_gid=@branch_gid ";
                    objODBCdatareader11 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pincode_code", db_pincode), new MySqlParameter("@branch_gid", values.branch_gid));
                    if (objODBCdatareader11.Read())
                    {
                        msSQL = "select kot_tot_price,line_items_total,order_type,contactperson_name from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = @kot_gid";
                        objODBCdatareader111 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                        if (objODBCdatareader111.Read())
                        {
                            kot_total_price = Double.Parse(objODBCdatareader111["kot_tot_price"].ToString());
                            estimate_total = Double.Parse(objODBCdatareader111["line_items_total"].ToString());
                            contactperson_name = objODBCdatareader111["contactperson_name"].ToString();
                        }
                        objODBCdatareader111.Close();
                        // Here a non-empty posted name replaces the stored one, the reverse of
                        // InmbExistingCustomerDeliveryform.
                        if (values.formResponse.jsonResponse.contactperson_name != "" && values.formResponse.jsonResponse.contactperson_name != null)
                        {
                            contactperson_name = values.formResponse.jsonResponse.contactperson_name;
                        }
                        bool latandlonginsert = getlatitudeandlongitude(c_code, values.order_gid, values.address);

                        if (latandlonginsert)
                        {
                            values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            msSQL = "select addon1 from " + QuoteSchema(c_code) + " .hrm_mst_tbranch " +
                                   "where  branch_gid = @branch_gid ";
                            addon_charge1 = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@branch_gid", values.branch_gid));
                            default_multiplier = Math.Round((Double.Parse(values.delivery_cost) * Double.Parse(addon_charge1)), 0).ToString();
                            values.delivery_cost = Math.Round((Double.Parse(values.delivery_cost) + Double.Parse(default_multiplier)), 0).ToString();
                        }
                        else
                        {
                            // the address was not located: no fare, whatever delivery_cost was posted
                            values.delivery_cost = null;
                        }

                        if (!String.IsNullOrEmpty(values.delivery_cost))
                        {
                            kot_total_price = kot_total_price + Double.Parse(values.delivery_cost);
                            // The update writes branch_gid again along with the fare, totals and
                            // form fields, but not the address or pincode.
                            msSQL = " update " + QuoteSchema(c_code) + ".otl_trn_tkot set order_type=@order_type,branch_gid=@branch_gid , kot_tot_price = '" + kot_total_price +
                                "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) + "' ,  addon_charges = '" + default_multiplier +
                                "', contactperson_name = @contactperson_name, order_instructions = @order_instructions,  opt_in='" + values.formResponse.jsonResponse.opt_in +
                                "',  contact_email=@contact_email" +
                                ",  dayof_delivery=@dayof_delivery where kot_gid = @kot_gid";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@order_type", order_type ?? ""), new MySqlParameter("@branch_gid", values.branch_gid), new MySqlParameter("@contactperson_name", contactperson_name ?? ""),
                                new MySqlParameter("@order_instructions", values.formResponse.jsonResponse.order_instructions), new MySqlParameter("@contact_email", values.formResponse.jsonResponse.contact_email),
                                new MySqlParameter("@dayof_delivery", values.formResponse.jsonResponse.dayof_delivery), new MySqlParameter("@kot_gid", values.order_gid));

                            if (mnResult != 0)
                            {
                                values.kot_total_price = kot_total_price.ToString();
                                values.estimate_total = estimate_total.ToString();
                                values.status = true;
                            }
                            else
                            {
                                objcmnfunctions.LogForAudit("Update failed at InmbExistingCustomerDeliveryform: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbExistingCustomerDeliveryform.txt");
                                values.status = false;
                                values.message = "101";
                            }
                        }
                        else
                        {
                            values.status = false;
                            values.message = "105";
                        }
                    }
                    else
                    {
                        values.status = false;
                        values.message = "104";
                    }
                    objODBCdatareader11.Close();
                }
                else
                {
                    objcmnfunctions.LogForAudit("Update failed at InmbExistingCustomerDeliveryform: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/InmbExistingCustomerDeliveryform.txt");
                    values.status = false;
                    values.message = "101";
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured at InmbExistingCustomerDeliveryform";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details.InmbExistingCustomerDeliveryform " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/InmbExistingCustomerDeliveryform.txt");
            }
            finally
            {
                if (objODBCdatareader11 != null) { objODBCdatareader11.Close(); }
                if (objODBCdatareader111 != null) { objODBCdatareader111.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Checks every line of the order against otl_trn_branch2productstock for the posted
        /// branch, and marks a line stock_status 'N' when its product has a row there. The reply is
        /// 101 when any line was marked and 200 when none was. An order with no lines leaves status
        /// and message as posted. A failed mark sets 500, which the final check then overwrites
        /// with 101.
        /// </summary>
        [HttpPost, ActionName("Inmbgetproductstatus")]
        public HttpResponseMessage Inmbgetproductstatus(MdlOrderDispatchMode values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                msSQL = "select a.kot_product_gid from " + QuoteSchema(c_code) + ".otl_trn_tkotdtl a left join " + QuoteSchema(c_code) + ".otl_trn_tkot b on b.kot_gid=a.kot_gid where a.kot_gid=@kot_gid";
                dt_datatable = objdbconn.GetDataTable(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                if (dt_datatable != null && dt_datatable.Rows.Count > 0)
                {
                    bool stock_status = true;
                    foreach (DataRow dt1 in dt_datatable.Rows)
                    {
                        // The line's branch2product id is mapped to its product_gid through
                        // otl_trn_branch2product. A row for that product and branch in the stock
                        // table is what marks the line.
                        msSQL = "select product_gid from " + QuoteSchema(c_code) + ".otl_trn_branch2productstock where branch_gid=@branch_gid and product_gid in (select product_gid from " + QuoteSchema(c_code) + ".otl_trn_branch2product where branch2product_gid=@branch2product_gid)";
                        objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@branch_gid", values.branch_gid), new MySqlParameter("@branch2product_gid", dt1["kot_product_gid"].ToString()));
                        if (objODBCdatareader.Read())
                        {
                            stock_status = false;
                            msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkotdtl set stock_status='N' where kot_product_gid=@kot_product_gid and kot_gid=@kot_gid";
                            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_product_gid", dt1["kot_product_gid"].ToString()), new MySqlParameter("@kot_gid", values.order_gid));
                            if (mnResult == 0)
                            {
                                objcmnfunctions.LogForAudit("Update failed at Inmbgetproductstatus: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/Inmbgetproductstatus.txt");
                                values.status = false;
                                values.message = "500";
                            }
                        }
                        // Each line gets a fresh reader, closed before the next line is checked.
                        objODBCdatareader.Close();
                    }
                    if (!stock_status)
                    {
                        values.status = false;
                        values.message = "101";
                    }
                    else
                    {
                        values.status = true;
                        values.message = "200";
                    }
                }
                dt_datatable.Dispose();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception Occured at Inmbgetproductstatus: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummaryInmbgetproductstatus " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        /// <summary>
        /// Lists the names of the order's lines marked 'N' as a comma-separated string in
        /// out_of_stock. It first requires at least one line still marked 'Y', and otherwise
        /// returns message 202. status is true when any 'N' line exists.
        /// </summary>
        [HttpPost, ActionName("Inmboutofstocklist")]
        public HttpResponseMessage Inmboutofstocklist(MdlOrderDispatchMode values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                msSQL = "select kot_gid from " + QuoteSchema(c_code) + ".otl_trn_tkotdtl where kot_gid=@kot_gid and stock_status ='Y' ";
                objODBCdatareader11 = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                if (objODBCdatareader11.Read())
                {
                    // Names come through otl_Trn_branch2product, so a line whose product is not
                    // linked there adds an empty name.
                    msSQL = "select a.kot_product_gid,b.product_gid,c.product_name from " + QuoteSchema(c_code) + ".otl_trn_tkotdtl a left join " + QuoteSchema(c_code) + ".otl_Trn_branch2product b on b.branch2product_gid = " +
                    "a.kot_product_gid left join " + QuoteSchema(c_code) + ".pmr_mst_tproduct c on c.product_gid = b.product_gid  where a.kot_gid = @kot_gid and A.stock_status = 'N'";
                    dt_datatable = objdbconn.GetDataTable(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                    if (dt_datatable != null)
                    {
                        if (dt_datatable.Rows.Count > 0)
                        {
                            foreach (DataRow dt1 in dt_datatable.Rows)
                            {
                                // Names are appended to whatever out_of_stock was posted. A null
                                // starting value concatenates as empty.
                                values.out_of_stock = values.out_of_stock + dt1["product_name"].ToString() + ", ";
                                values.status = true;
                            }
                            // Example: "A, B, " is trimmed to "A, B,", and TrimEnd then gives "A,
                            // B".
                            values.out_of_stock = values.out_of_stock.Trim().TrimEnd(',');
                            // Line breaks inside product names are removed, so the list stays on
                            // one line.
                            values.out_of_stock = values.out_of_stock.Replace("\r", "").Replace("\n", "").Trim();
                        }
                        else
                        {
                            values.status = false;
                        }

                    }
                    else
                    {
                        values.status = false;
                    }
                    dt_datatable.Dispose();
                }
                else
                {
                    values.status = false;
                    values.message = "202";
                }
                objODBCdatareader11.Close();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception Occured at Inmboutofstocklist: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummaryInmboutofstocklist " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                if (objODBCdatareader11 != null) { objODBCdatareader11.Close(); }
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        /// <summary>
        /// Deletes the order's lines marked 'N' and resets both kot_tot_price and line_items_total
        /// to the sum of product_amount over the remaining lines. Messages: 200 after the total
        /// update, 102 when that update does not change exactly one row, and 101 when no line was
        /// deleted.
        /// </summary>
        [HttpPost, ActionName("InmbdeleteoutofstocK")]
        public HttpResponseMessage InmbdeleteoutofstocK(MdlOrderDispatchMode values)
        {
            try
            {
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                msSQL = "delete from " + QuoteSchema(c_code) + " .otl_trn_tkotdtl where kot_gid=@kot_gid and stock_status ='N'";
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                if (mnResult != 0)
                {
                    msSQL = "select sum(product_amount) as order_total from " + QuoteSchema(c_code) + " .otl_trn_tkotdtl where kot_gid = @kot_gid";
                    gsobjdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                    gsobjdatareader.Close();
                    // The scalar supplies the new sum, so remaining lines of 37.5 and 20 give
                    // 57.5. Both columns receive it, so kot_tot_price then equals the goods sum
                    // without any delivery charge added earlier.
                    string amount = objdbconn.GetExecuteScalar(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                    msSQL = "update " + QuoteSchema(c_code) + " .otl_trn_tkot set kot_tot_price = '" + amount + "',line_items_total = '" + amount + "' where kot_gid = @kot_gid";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@kot_gid", values.order_gid));
                    if (mnResult == 1)
                    {
                        values.status = true;
                        values.message = "200";
                    }
                    else
                    {
                        values.status = false;
                        values.message = "102";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "101";
                }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception Occured at Inmboutofstocklist: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/SummaryInmboutofstocklist " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
            }
            var response = Request.CreateResponse(HttpStatusCode.OK, values);
            return response;
        }
        #endregion

    }
}
