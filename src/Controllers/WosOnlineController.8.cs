/*
 * Serves the online ordering endpoints: signup OTP send and verify, order history, order existence
 * checks, shop lookup with a web token, delivery tracking coordinates, and temporary product
 * lists. Each action fills the posted model's status and message or api_message fields and returns
 * it with HTTP 200, even on failure, so callers must read those fields rather than the HTTP
 * status. sendotpmessage stores an OTP per phone in the common database's referral table, and
 * verifyotpmessage later compares against it and clears it on a match. Request strings placed in
 * SQL text go through EscapeSqlValue, and schema names taken from request or lookup data go
 * through QuoteIdentifier. The actions reuse the shared msSQL, mnResult and reader fields step by
 * step.
 */
using Newtonsoft.Json;
using RestSharp;
using StoryboardAPI.Models;
using StoryboardAPI.Models.MdlWosOnline;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ems.utilities.Functions;
using System.Configuration;
using System.Net;
using System.Data.Odbc;
using System.Data;
using MySql.Data.MySqlClient;
using QRCoder;
using System.Text;
using StoryboardAPI.Controllers;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        /// <summary>
        /// Escapes a string for use inside a single-quoted MySQL literal. Null stays null, and C#
        /// string concatenation turns a null into an empty string, so a null value becomes '' in
        /// the built SQL.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Creates or refreshes a six-digit OTP for the posted mobile number and sends it through a
        /// WhatsApp template. verifyotpmessage checks it later.
        /// </summary>
        [HttpPost]
        [ActionName("sendotpmessage")]
        public HttpResponseMessage sendotpmessage(StoryboardAPI.Models.MdlWosOnline.Online_signup values)
        {
            try
            {
                // Name of the shared database that prefixes the referral and template tables
                // below.
                string lscommondb = ConfigurationManager.AppSettings["commondb"].ToString();
                // Four random bytes give a 32-bit unsigned value, which becomes a 6-digit OTP in
                // the next steps.
                byte[] otpBytes = new byte[4];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    rng.GetBytes(otpBytes);
                }
                // The modulo keeps the offset in 0..899998, so the OTP runs from 100000 to 999998.
                // For example, a random value of 900000 gives 900000 % 899999 = 1 and an OTP of
                // 100001.
                values.otp = (100000 + (int)(BitConverter.ToUInt32(otpBytes, 0) % 899999)).ToString();


                // The referral table holds one row per customer phone. An empty result means the
                // number has not asked for an OTP before.
                msSQL = "select customer_phone from " + lscommondb + ".otl_mst_wosreferfriends where customer_phone='" + EscapeSqlValue(values.mobile_no) + "'";
                string Dup = objdbconn.GetExecuteScalar(msSQL,"", null, null, "Log");

                if (string.IsNullOrEmpty(Dup))

                {

                    // A first request inserts a new row with the contact details and the OTP.
                    // created_by is fixed to 'U1'.
                    msSQL = "Insert into " + lscommondb + ".otl_mst_wosreferfriends (customer_phone,name,email_id,created_by,created_date,otp) " +
                            "values('" + EscapeSqlValue(values.mobile_no) + "','" + EscapeSqlValue(values.Name) + "','" + EscapeSqlValue(values.email_id) + "','U1','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + values.otp + "')";

                   
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                  

                }
                else

                {

                    // A repeat request only replaces the stored OTP, which makes any earlier OTP
                    // for this phone stop matching in verifyotpmessage.
                    msSQL = "update " + lscommondb + ".otl_mst_wosreferfriends set otp = '" + values.otp + "' where customer_phone = '" + EscapeSqlValue(values.mobile_no) + "'";

                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                }

                // The message is sent only when exactly one row was inserted or updated. If the
                // update touched several rows for the same phone, mnResult is above 1 and the
                // caller gets "Unable to Generate OTP".
                if (mnResult == 1)
                {
                    // Reads the project, version and branch of the template whose purpose is
                    // 'REFERRAL OTP'. If no such row exists, nothing is sent, and status and
                    // message stay as they arrived in the request.
                    msSQL = "select project_id,version_id,branch_gid from " + lscommondb + " .otl_trn_twhatsapptemplate where template_message_purpose = 'REFERRAL OTP'";
                    objOdbcDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                    if (objOdbcDataReader.Read())
                    {

                        // Hand-built JSON body: one phone-number contact as receiver and a
                        // template whose single string parameter "otp" carries the generated code.
                        string paramsfields = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + values.mobile_no + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + objOdbcDataReader["project_id"].ToString() + "\",\"version\":\"" + objOdbcDataReader["version_id"].ToString() + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"otp\",\"value\":\"" + values.otp + "\"}]}}";

                        // The template's branch selects the workspace, channel and access token.
                        // The channel id is echoed back to the caller in values.chennal_id.
                        OOwhatsappconfiguration cfg = whatsappcredentials(lscommondb, objOdbcDataReader["branch_gid"].ToString());
                        values.chennal_id = cfg.channel_id;

                        // ServicePointManager is process-wide, so this protocol setting also
                        // applies to every later outgoing HTTPS call in the application.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // The send endpoint path is built from the workspace and channel ids,
                        // under the base URL from the messagebirdbaseurl setting.
                        var restrequest = new RestRequest("/workspaces/" + cfg.workspace_id + "/channels/" + cfg.channel_id + "/messages", Method.POST);
                        var restClient = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                        // A missing token sends an empty authorization header instead of failing
                        // here.
                        restrequest.AddHeader("authorization", cfg.access_token ?? "");
                        restrequest.AddParameter("application/json", paramsfields, ParameterType.RequestBody);
                        IRestResponse response = restClient.Execute(restrequest);

                        MdlWosOnline.Results myDeserializedClass = JsonConvert.DeserializeObject<MdlWosOnline.Results>(response.Content);

                        // Only HTTP 202 Accepted counts as sent. Any other status, including 200,
                        // reports "Unable to Send OTP" and logs the response body.
                        if (response.StatusCode == HttpStatusCode.Accepted)
                        {
                            values.status = true;
                            values.message = "Please check your WhatsApp message for OTP";
                        }
                        else
                        {
                            values.status = false;
                            values.message = "Unable to Send OTP";
                            
                            // The log file name includes the date and hour, so failures go to one
                            // file per hour.
                            objcmnfunctions.LogForAudit("Error Occured while sending Referal Otp Message sendotpmessage: " + response + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Response/sendotpmessage " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");

                        }


                        objOdbcDataReader.Close();
                    }
                    objOdbcDataReader.Close();


                }

                else
                {
                    values.status = false;
                    values.message = "Unable to Generate OTP";
                }





            }
            catch (Exception ex)
            {
                values.message = "Unable to Send OTP";
                values.status = false;
                // Any exception, including a missing commondb setting or a failed query, reports
                // "Unable to Send OTP" and still returns HTTP 200 with the model.
                objcmnfunctions.LogForAudit("Exception occured while checking refer number. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/getrefernumberstatus.txt");
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }




        /// <summary>
        /// Checks the posted OTP against the one stored for the mobile number and consumes it on
        /// success.
        /// </summary>
        [HttpPost]
        [ActionName("verifyotpmessage")]
        public HttpResponseMessage verifyotpmessage(StoryboardAPI.Models.MdlWosOnline.Online_signup values)
        {
            try
            {
                string lscommondb = ConfigurationManager.AppSettings["commondb"].ToString();

                msSQL = "select otp from " + lscommondb + ".otl_mst_wosreferfriends where customer_phone='" + EscapeSqlValue(values.mobile_no) + "'";
                // Returns null or empty when the phone has no row or its OTP was already cleared.
                // Either case fails the check below.
                string otp_no = objdbconn.GetExecuteScalar(msSQL,"", null, null, "Log");

                // Exact string comparison, so leading zeros or spaces in the submitted OTP make it
                // fail. Rejecting an empty stored value stops an empty submitted OTP from matching
                // a cleared row.
                if(!string.IsNullOrEmpty(otp_no) && otp_no == values.otp)
                {
                    // verified once: the OTP is used up
                    msSQL = "update " + lscommondb + ".otl_mst_wosreferfriends set otp = null where customer_phone = @customer_phone";
                    // Parameterized update. A null mobile number binds as an empty string, which
                    // keeps the parameter non-null.
                    objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@customer_phone", values.mobile_no ?? ""));
                    values.status = true;
                    values.message = "OTP Verified Successfully!!";
                }
                else
                {
                    values.status = false;
                    values.message = "Invaild OTP";
                }
               

            }
            catch (Exception ex)
            {
                values.message = "Invaild OTP";
                values.status = false;
                objcmnfunctions.LogForAudit("Exception occured while checking refer number. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/getrefernumberstatus.txt");
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Lists all orders for the posted customer phone from the meltabex orders table, marking
        /// each as an ONLINE payment.
        /// </summary>
        [HttpPost]
        [ActionName("myorderlist")]
        public HttpResponseMessage myorderlist(StoryboardAPI.Models.MdlWosOnline.MdlWosOnline values)
        {
            try
            {
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection con = new MySqlConnection(lsserver_details))
                {
                    con.Open();
                    msSQL = " select a.kot_gid,a.currency,a.order_id,a.c_code,a.branch_name,a.contactperson_name,a.address,a.order_type,a.created_date,a.kot_tot_price " +
                            "from meltabex.otl_trn_tkotmyorders a where a.customer_phone='" + EscapeSqlValue(values.customer_phone) + "' ";
                    MySqlDataAdapter SDA = new MySqlDataAdapter(msSQL, con);
                    DataTable dtv = new DataTable();
                    SDA.Fill(dtv);
                    List<order_list> orderlist = new List<order_list>();
                    // With no rows, order_list and status are left as they came in the request,
                    // and no error message is set.
                    if (dtv.Rows.Count != 0)
                    {
                        foreach (DataRow orddt in dtv.Rows)
                        {
                            // Every column is turned into a string, so a database NULL becomes an
                            // empty string. payment_mode is fixed to "ONLINE" for every row.
                            orderlist.Add(new order_list
                            {
                                kot_gid = orddt["kot_gid"].ToString(),
                                order_id = orddt["order_id"].ToString(),
                                c_code = orddt["c_code"].ToString(),
                                branch_name = orddt["branch_name"].ToString(),
                                contactperson_name = orddt["contactperson_name"].ToString(),
                                address = orddt["address"].ToString(),
                                order_type = orddt["order_type"].ToString(),
                                created_date = orddt["created_date"].ToString(),
                                kot_tot_price = orddt["kot_tot_price"].ToString(),
                                currency = orddt["currency"].ToString(),
                                payment_mode ="ONLINE"
                            });
                        }

                        values.order_list = orderlist;
                        values.status = true;
                    }
                    dtv.Dispose();
                }
            }
            catch (Exception ex)
            {
                values.message = "Error occured";
                values.status = false;
                objcmnfunctions.LogForAudit("Excception occured in Getmyorders : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Getproductgrouplist.txt");
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Reports whether the posted customer phone has any row in the common database's orders
        /// table. It sets message to "200" when a row is found and "102" when none is found or an
        /// error occurs.
        /// </summary>
        [HttpPost]
        [ActionName("myorderstatuscheck")]
        public HttpResponseMessage myorderstatuscheck(MdlWosOnline.mdlonlineorders values)
        {

            string lsserver_details = objlogin.GetWosINDConnection();
            string lscommondb = ConfigurationManager.AppSettings["commondb"].ToString();
            using (MySqlConnection odbccon = new MySqlConnection(lsserver_details))
            {

                try
                {
                    msSQL = "select customer_phone from " + lscommondb + ".otl_trn_tkotmyorders where customer_phone = '" + EscapeSqlValue(values.customer_phone) + "'";
                    // The query runs through the shared objdbconn helper, not through the odbccon
                    // connection opened above.
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");

                    if (objODBCdatareader.Read() == true)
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
                catch (Exception ex)
                {
                    values.status = false;
                    values.message = "102";
                    objcmnfunctions.LogForAudit("Excception occured in onlineorderpincodecheck : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/onlineorderpincodecheck.txt");
                }
                finally
                {
                    // Closes the shared reader whether the query succeeded or threw. The check
                    // guards against a reader that was never assigned.
                    if (objODBCdatareader != null)
                    {
                        objODBCdatareader.Close();
                    }
                }

                return Request.CreateResponse(HttpStatusCode.OK, values);
            }

        }


        /// <summary>
        /// Looks up a shop by number, finds its business schema and branch, and issues a fresh web
        /// token for the customer number that lasts four hours.
        /// </summary>
        [HttpPost]
        [ActionName("shopnumbercheck")]
        public HttpResponseMessage shopnumbercheck(StoryboardAPI.Models.MdlWosOnline.Mdlonboardform values)
        {
            try
            {
                // GetValues throws when the c_code header is absent. That lands in the catch and
                // returns api_message "202".
                string c_code = Request.Headers.GetValues("c_code").FirstOrDefault();

                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection con = new MySqlConnection(lsserver_details))
                {
                    con.Open();
                    // The shop's business name prefix, taken from the onboarding table, becomes
                    // values.c_code and is used below as the schema for the branch and token
                    // tables.
                    msSQL = "select bussiness_nameprefix from meltabex.otl_mst_onboardform where shop_no='" + EscapeSqlValue(values.text) + "'";
                    MySqlCommand cmd = new MySqlCommand(msSQL, con);
                    objODBCdatareader = cmd.ExecuteReader();
                    if (objODBCdatareader.Read() == true)
                    {
                        values.c_code = objODBCdatareader["bussiness_nameprefix"].ToString();

                        msSQL = "select branch_gid from " + QuoteIdentifier(values.c_code) + ".hrm_mst_tbranch ";
                        // Takes the first branch_gid the query returns from that schema's branch
                        // table. Which row that is depends on the database when the schema has
                        // several branches.
                        values.branch_gid = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");


                        // Removes this customer's earlier 'S' tokens in that schema, so normally
                        // only the token inserted below remains active for the number.
                        msSQL = "delete from " + QuoteIdentifier(values.c_code) + ".otl_trn_twebtoken where mobile_number='" + EscapeSqlValue(values.customer_number) + "' and flag='S'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                        string tokenGuid = Guid.NewGuid().ToString("N");
                        // The expiry is local server time plus four hours. For example, a request
                        // at 10:15 expires at 14:15, stored in yyyy-MM-dd HH:mm:ss format.
                        DateTime expirationTime = DateTime.Now.AddHours(4);

                        string tokengid = objcmnfunctions.GetMasterGID("OWT", values.c_code,"","");

                        // Joins schema, branch, customer number, random GUID and token gid with
                        // '&' before encryption. For example, "ab&BR1&9876&<guid>&OWT1" would be
                        // the plaintext shape.
                        string tokendata = string.Format("{0}&{1}&{2}&{3}&{4}", values.c_code, values.branch_gid, values.customer_number, tokenGuid, tokengid);

                        string token = fnazurestorage.EncryptData(tokendata);

                        string url_token = ConfigurationManager.AppSettings["WOOS_BASE_URL"] + string.Format("{0}", Uri.EscapeDataString(token));

                        // The encrypted token is URL-escaped so it can travel in a link. This
                        // escaped form is both stored and returned to the caller.
                        string url_encoded_token = string.Format("{0}", Uri.EscapeDataString(token));

                        // Stores the raw GUID in the token column and the escaped encrypted string
                        // in url_token, with flag 'S' matching the delete above.
                        msSQL = " Insert Into " + QuoteIdentifier(values.c_code) + ".otl_trn_twebtoken " +
                        " (token_gid, mobile_number, token, branch_gid, url_token, flag, expiry_time, created_date) " +
                        "Values " +
                        "('" + tokengid + "','" + EscapeSqlValue(values.customer_number) + "','" + tokenGuid + "','" + values.branch_gid + "','" + url_encoded_token + "','S','" + expirationTime.ToString("yyyy-MM-dd HH:mm:ss") + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                        // api_message "200" means the token was stored, "201" means the insert did
                        // not affect exactly one row, and "202" means the shop was not found or an
                        // exception occurred.
                        if (mnResult == 1)
                        {
                            values.token_main = url_encoded_token;
                            values.status = true;
                            values.api_message = "200";
                        }
                        else
                        {
                            values.status = false;
                            values.api_message = "201";
                        }

                    }
                    else
                    {
                        values.status = false;
                        values.api_message = "202";
                    }
                }



            }
            catch (Exception ex)
            {
                values.status = false;
                values.api_message = "202";
                objcmnfunctions.LogForAudit("Excception occured in shopnumbercheck : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/onlineorderpincodecheck.txt");
            }
            finally
            {
                // Runs after success, failure or exception, closing the reader opened on con
                // before the using block disposes the connection.
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }



        /// <summary>
        /// Returns the delivery destination and branch origin coordinates for an order whose schema
        /// and order id arrive encrypted.
        /// </summary>
        [HttpPost]
        [ActionName("GETTracking")]
        public HttpResponseMessage GETTracking(StoryboardAPI.Models.MdlWosOnline.Tracking_list values)
        {
            try
            {
                // Both values must decrypt successfully. A decryption failure is caught below and
                // reported with status false.
                String c_code = fnazurestorage.DecryptData(values.c_code);
                String order_id = fnazurestorage.DecryptData(values.order_id);

                // The left join keeps the order row even when its branch is missing, in which case
                // the origin fields come back as empty strings.
                msSQL = "select a.latitude_to,a.longitude_to ,b.latitude_from,b.longitude_from  from " + QuoteIdentifier(c_code) + ".otl_trn_tkot a left join " + QuoteIdentifier(c_code) + ".hrm_mst_tbranch b on a.branch_gid= b.branch_gid where kot_gid ='" + EscapeSqlValue(order_id) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL,"", null, null, "Log");
                // When no order matches, the coordinate fields stay as received and status is not
                // changed.
                if (objODBCdatareader.HasRows == true)
                {

                    if (objODBCdatareader.Read() == true)
                    {
                        values.latitude_to = objODBCdatareader["latitude_to"].ToString();
                        values.longitude_to = objODBCdatareader["longitude_to"].ToString();
                        values.latitude_from = objODBCdatareader["latitude_from"].ToString();
                        values.longitude_from = objODBCdatareader["longitude_from"].ToString();
                    }
                }


                objODBCdatareader.Close();



            }
            catch (Exception ex)
            {
                values.message = "Invaild OTP";
                values.status = false;
                objcmnfunctions.LogForAudit("Exception occured while checking refer number. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/getrefernumberstatus.txt");
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }



        /// <summary>
        /// Returns the temporary product rows for one business code and branch, plus that branch's
        /// onboarding status.
        /// </summary>
        [HttpPost]
        [ActionName("Getproducttemplist")]
        public HttpResponseMessage Getproducttemplist(MdlWosOnline values)
        {
            try
            {
               
                string lscommondb = ConfigurationManager.AppSettings["commondb"].ToString();
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection con = new MySqlConnection(lsserver_details))
                {
                    con.Open();
                    msSQL = " select product_gid,product_code,product_name,productuom_gid,productuom_name,branch_gid,product_price,cost_price,productgroup_name,product_image,c_code from " +
                            " " + lscommondb + ".pmr_tmp_tproduct where c_code = '" + EscapeSqlValue(values.c_code) + "' and branch_gid='" + EscapeSqlValue(values.branch_gid) + "'";
                    MySqlDataAdapter SDA = new MySqlDataAdapter(msSQL, con);
                    DataTable dtv = new DataTable();
                    SDA.Fill(dtv);
                    List<producttmp_list> producttmplist = new List<producttmp_list>();
                    if (dtv.Rows.Count != 0)
                    {
                        foreach (DataRow sqldr in dtv.Rows)
                        {
                            producttmplist.Add(new producttmp_list
                            {
                                product_gid = sqldr["product_gid"].ToString(),
                                product_code = sqldr["product_code"].ToString(),
                                product_name = sqldr["product_name"].ToString(),
                                branch_gid = sqldr["branch_gid"].ToString(),
                                product_price = sqldr["product_price"].ToString(),
                                cost_price = sqldr["cost_price"].ToString(),
                                productgroup_name = sqldr["productgroup_name"].ToString(),
                                c_code = sqldr["c_code"].ToString(),
                                product_image = sqldr["product_image"].ToString(),
                                productuom_name = sqldr["productuom_name"].ToString(),
                                productuom_gid = sqldr["productuom_gid"].ToString()
                            });
                        }

                        // producttmp_list is set only when rows exist. Otherwise the list stays as
                        // it came in the request.
                        values.producttmp_list = producttmplist;
                    }
                    dtv.Dispose();

                    msSQL = "select Onboard_stauts from " + lscommondb + ".otl_mst_onboardform where branch_gid ='" + EscapeSqlValue(values.branch_gid) + "' and bussiness_nameprefix='" + EscapeSqlValue(values.c_code) + "'";

                    // Runs on the already open connection, reading the onboarding status for the
                    // same branch and business prefix.
                    values.Onboard_stauts = ExecuteScalarODBC(con, msSQL);
                }


            }
            catch (Exception ex)
            {
                // On error the exception is only logged: status and message are not set, and the
                // partly filled model is still returned with HTTP 200.
                objcmnfunctions.LogForAudit("Excception occured in Getproductlist : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Getproductlist.txt");
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }




    }

}
