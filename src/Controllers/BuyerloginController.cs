/*
 * Serves anonymous anchor-buyer login and a three-step password reset, with each action working on
 * tables inside a per-company schema named by the request's company code. Login runs three 'Y'/'N'
 * scalar checks in order: the buyer's email exists, a linked institution is active, and the buyer
 * or one of its institution mappings is active. It then asks the token endpoint for a bearer token
 * and records it through a stored procedure. Reset must be called in order: forgormailtrigger
 * writes a six-digit code to forgot_code and mails it, verifypassword marks it verified, and
 * submitforgot changes the password only on a verified code. User input enters SQL text through
 * SqlValue for escaped literals and SqlName for filtered identifiers.
 */
using ems.utilities.Functions;
using ems.utilities.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using StoryboardAPI.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Web.Http;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// Every action is anonymous because each one runs before the caller holds a bearer token.
    /// </summary>
    [RoutePrefix("api/Buyerlogin")]
    [AllowAnonymous]
    public class BuyerloginController : ApiController
    {
        /// <summary>
        /// Connection and helper objects used by the login path; the reset actions use objdbconn
        /// and objcmnfunctions, declared at the end of the class.
        /// </summary>
        ems.utilities.Functions.dbconn dbconn = new dbconn();
        cmnfunctions cnmf = new cmnfunctions();
        /// <summary>
        /// msSQL is overwritten by every statement in turn, so each query is built immediately
        /// before the call that runs it. tokenvalue carries the "Bearer ..." string from the token
        /// fetch to the stored-procedure call and the response.
        /// </summary>
        String tokenvalue, msSQL, body, domain = string.Empty;
        String email, customer_code, password;
        /// <summary>
        /// Holds the stored procedure's result; only its first row is read before it is closed.
        /// </summary>
        private MySqlDataReader odbcDataReader;

        [ActionName("BuyerUserLogin")]
        [HttpPost]
        public HttpResponseMessage buyerlogin(Postbuyeruser_list values)
        {
            // status is set true only when the whole login path succeeds. Each early exit sets
            // just a message.
            buyerloginResponse res = new buyerloginResponse();
            try
            {
                // A null or empty company code cannot name a schema, so the request stops with a
                // message.
                if (!String.IsNullOrEmpty(values.company_code))
                {
                    // Only letters, digits, '_' and '$' survive, so "acme-01" becomes "acme01"
                    // before it is spliced in as the schema qualifier.
                    String schema = SqlName(values.company_code);
                    String mailid = SqlValue(values.anchorbuyer_emailid);

                    msSQL = @" SELECT CASE  WHEN EXISTS (SELECT 1 FROM " + schema + @".bsb_mst_tanchorbuyer 
                                    WHERE email_id ='" + mailid + @"')
                                    THEN 'Y'
                                    ELSE 'N' 
                                    END AS email_exists";

                    // The CASE yields exactly 'Y' or 'N', so comparing with "N" is enough to
                    // reject an unknown email.
                    String emailStatus = dbconn.GetExecuteScalar(msSQL);

                    if (emailStatus == "N")
                    {
                        res.message = "Anchor buyer does not exist";
                        return Request.CreateResponse(HttpStatusCode.OK, res);
                    }

                    // The institution counts as active if one with status 'Y' is linked either
                    // directly through the buyer row's institution_gid or through any row in the
                    // bsb_mst_tanchorbuyerforinstitution mapping for the same anchorbuyer_gid.
                    msSQL = @"
                                   SELECT 
                                   CASE 
                                    WHEN EXISTS (
                                      SELECT 1
                                      FROM " + schema + @".bsb_mst_tanchorbuyer ab
                                      WHERE ab.email_id = '" + mailid + @"'
                                        AND (
                                          EXISTS (
                                            SELECT 1
                                            FROM " + schema + @".bsb_mst_tinstitution i
                                            WHERE i.status = 'Y'
                                              AND i.institution_gid IN (
                                                SELECT ab1.institution_gid
                                                FROM " + schema + @".bsb_mst_tanchorbuyer  ab1
                                                WHERE ab1.anchorbuyer_gid = ab.anchorbuyer_gid
                                              )
                                          )
                                          OR
                                          EXISTS (
                                            SELECT 1
                                            FROM " + schema + @".bsb_mst_tinstitution i
                                            WHERE i.status = 'Y'
                                              AND i.institution_gid IN (
                                                SELECT abi.institution_gid
                                                FROM " + schema + @".bsb_mst_tanchorbuyerforinstitution abi
                                                WHERE abi.anchorbuyer_gid = ab.anchorbuyer_gid
                                              )
                                          )
                                        )
                                    )
                                    THEN 'Y'
                                    ELSE 'N'
                                  END AS status_from_anchorbuyer;";

                    String instStatus = dbconn.GetExecuteScalar(msSQL);

                    if (instStatus == "N")
                    {
                        res.message = "Financial Institution is Inactive";
                        return Request.CreateResponse(HttpStatusCode.OK, res);
                    }

                    // The buyer may log in when its own row has status 'Y' or when any of its
                    // institution mapping rows has status 'Y'; the UNION lets either source
                    // satisfy EXISTS.
                    msSQL = @"
                                SELECT 
                                   CASE 
                                   WHEN EXISTS (
                                       SELECT 1 
                                       FROM " + schema + @".bsb_mst_tanchorbuyer 
                                       WHERE email_id = '" + mailid + @"' 
                                         AND status = 'Y'

                                       UNION	

                                       SELECT 1 
                                       FROM " + schema + @".bsb_mst_tanchorbuyerforinstitution 
                                       WHERE anchorbuyer_gid = (
                                           SELECT anchorbuyer_gid 
                                           FROM " + schema + @".bsb_mst_tanchorbuyer 
                                           WHERE email_id = '" + mailid + @"'
                                       )
                                         AND status = 'Y'
                                   ) 
                                   THEN 'Y' 
                                   ELSE 'N' 
                                END AS status_from_anchorbuyer;";

                    String buyerStatus = dbconn.GetExecuteScalar(msSQL);

                    if (buyerStatus == "N")
                    {
                        res.message = "Anchor Buyer Login is Inactive";
                        return Request.CreateResponse(HttpStatusCode.OK, res);
                    }

                    // The password is converted with ConvertToAscii before it is sent, matching
                    // the form passed to the stored procedure below and written by submitforgot.
                    // The company code is lowercased for the Scope field.
                    string token = Token(values.anchorbuyer_emailid, cnmf.ConvertToAscii(values.anchorbuyer_password), values.company_code.ToLower());

                    // The token reply is parsed dynamically. A non-JSON body throws here and ends
                    // in the catch, while a JSON error reply without access_token falls to
                    // "Invalid Credentials".
                    dynamic jsonObj = JsonConvert.DeserializeObject(token);

                    if (jsonObj.access_token != null)
                    {
                        tokenvalue = "Bearer " + jsonObj.access_token;

                        // Hands the issued token, email, converted password and company code to
                        // the stored procedure, whose first row must supply anchorbuyer_gid.
                        msSQL = @" call adm_mst_spanchorbuyerstoretoken('" + SqlValue(tokenvalue) + @"','" + mailid + @"','" + SqlValue(cnmf.ConvertToAscii(values.anchorbuyer_password)) + @"','" + SqlValue(values.company_code) + @"')";

                        odbcDataReader = dbconn.GetDataReader(msSQL);

                        // If the procedure returns no row, none of the success fields are set and
                        // status stays false.
                        if (odbcDataReader.Read())
                        {
                            res.token = tokenvalue;
                            res.anchorbuyer_gid = odbcDataReader["anchorbuyer_gid"].ToString();
                            res.c_code = values.company_code;
                            res.message = "Login Successfull";
                            res.dashboard_flag = "Anchorbuyer";
                            res.status = true;
                        }
                        odbcDataReader.Close();
                    }
                    else
                    {
                        res.message = "Invalid Credentials";
                    }

                }
                else
                {
                    res.message = "Company code can't be empty";
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a database or token-endpoint error, returns the exception
                // text in the body with HTTP 200.
                res.message = ex.Message.ToString();
            }

            return Request.CreateResponse(HttpStatusCode.OK, res);
        }
        /// <summary>
        /// Posts an OAuth-style password grant as form fields and returns the endpoint's raw reply
        /// body for the caller to parse. The email travels in the username field, and RouterPrefix
        /// tells the endpoint which login flow is calling.
        /// </summary>
        public string Token(string customer_code, string password, string company_code = null)
        {
            var loginInfo = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("username", customer_code),
                new KeyValuePair<string, string>("Password", password),
                new KeyValuePair<string, string>("Scope", company_code),
                new KeyValuePair<string, string>("RouterPrefix", "api/BuyerUserLogin"),
            };
            var content = new FormUrlEncodedContent(loginInfo);

            using (var client = new HttpClient())
            {
                // The token URL is built from the protocol and token_domain app settings plus
                // "/StoryboardAPI/token".
                domain = System.Configuration.ConfigurationManager.AppSettings["token_domain"];

                string host = System.Web.HttpContext.Current.Request.Url.Host;
                // Both branches enable TLS 1.0–1.2 process-wide through ServicePointManager and
                // post the same form. .Result blocks the request thread until the reply body is
                // read.
                if (host == "localhost")
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    var response = client.PostAsync(System.Configuration.ConfigurationManager.AppSettings["protocol"].ToString() + domain + "/StoryboardAPI" + "/token",
                                            new FormUrlEncodedContent(loginInfo)).Result;
                    return response.Content.ReadAsStringAsync().Result;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    var response = client.PostAsync(System.Configuration.ConfigurationManager.AppSettings["protocol"].ToString() + domain + "/StoryboardAPI" + "/token",
                                            new FormUrlEncodedContent(loginInfo)).Result;
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        [HttpPost]
        [ActionName("forgormailtrigger")]
        public HttpResponseMessage forgormailtrigger(PostUserForgotinstitution values)
        {
            // A fresh object carries the reply, so none of the request's fields are echoed back.
            PostUserForgotinstitution res = new PostUserForgotinstitution();
            try
            {
                string usrmail = null;
                string pwde = null;
                string email = null;
                string empcode = null;
                string pwd = null;
                string name = null;
                // Looks up the buyer by email in the company schema to get the address to mail and
                // the gid to update.
                msSQL = "SELECT email_id,anchorbuyer_gid FROM " + SqlName(values.companyid) + ".bsb_mst_tanchorbuyer WHERE email_id = '" + SqlValue(values.email_id) + "'";

                objMySqlDataReader = objdbconn.GetDataReader(msSQL);
                if (objMySqlDataReader.Read())
                {
                    email = objMySqlDataReader["email_id"].ToString();
                    empcode = objMySqlDataReader["anchorbuyer_gid"].ToString();
                }
                else
                {
                    // An unknown email ends the request here, before any code is generated or
                    // stored.
                    res.status = false;
                    res.message = "Email Cannot Exist";
                    objMySqlDataReader.Close();
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }

                objMySqlDataReader.Close();
                int myRandomNo;
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    byte[] bytes = new byte[4];
                    rng.GetBytes(bytes);
                    // A cryptographic random 32-bit value is reduced modulo 900000 and offset so
                    // the code always falls in 100000–999999. For example, 1234567 % 900000 =
                    // 334567, which gives 434567.
                    myRandomNo = 100000 + (int)(BitConverter.ToUInt32(bytes, 0) % 900000);
                }

                // Writing a new code replaces any earlier value, including trailing '-' miss
                // markers or a '+' verification mark, so each mail restarts the attempt count.
                msSQL = "update " + SqlName(values.companyid) + ".bsb_mst_tanchorbuyer set forgot_code=" + myRandomNo + " where anchorbuyer_gid='" + SqlValue(empcode) + "'";
                int iexe = objdbconn.ExecuteNonQuerySQL(msSQL);
                // HTML body for the mail, showing the same number that was just stored in
                // forgot_code.
                string msg = "<p>Dear " + name + ",</p>" +
                                              "<p>Please use the verification code below to sign in.</p>" +
                                               "<table style=\"font-family: Arial, sans-serif; border-collapse: collapse; width: 50%;\">" +
                                              "<tr>" +
                                              "<td style=\"padding: 10px; border: 1px solid #ccc;\"><b>" + myRandomNo + "</b></td>" +
                                              "</tr>" +
                                              "</table>" +
                                              "<p>If you didn’t request this, you can ignore this email.</p>" +
                                              "<p>Thanks,</p>" +
                                              "<p>Best regards,<br> Ralmemex Support Team</p>";

                MdlSendMail head = new MdlSendMail();

                head.subject = "Verification code";
                head.body = msg;

                string to_mail = email;
                // Defensive check; a found row can still hold an empty email_id, which would make
                // sending meaningless, so it is treated as an error.
                if (!string.IsNullOrEmpty(to_mail))
                {
                    head.to_mail = new string[] { to_mail };
                }
                else
                {
                    throw new InvalidOperationException("Email list is empty.");
                }
                // The sender address comes from adm_mst_tcompany with no schema prefix, so it is
                // read from the connection's default database rather than the company schema.
                msSQL = "SELECT company_mail FROM adm_mst_tcompany ";
                head.from_mail = objdbconn.GetExecuteScalar(msSQL);

                result1 item = new result1();
                item = objcmnfunctions.sendMail(head);
                // The reply reports only whether sending succeeded. The code stays stored either
                // way.
                if (item.status)
                {
                    res.status = true;
                    res.message = "The OTP has been sent to your email";

                }
                else
                {
                    res.status = false;
                    res.message = "Failed to send the OTP. Please try again";
                }
            }
            catch (Exception ex)
            {
                res.message = "Error: " + ex.Message;
            }

            return Request.CreateResponse(HttpStatusCode.OK, res);


        }

        [HttpPost]
        [ActionName("verifypassword")]
        public HttpResponseMessage verifypassword(PostUserLogin values)
        {
            // The company code is filtered and wrapped in backticks as the schema name. A missing
            // row or null column makes forgot_code null or empty, which fails the check below.
            msSQL = "select forgot_code from  `" + SqlName(values.company_code) + "`.bsb_mst_tanchorbuyer where email_id='" + SqlValue(values.email_id) + "'";
            string forgot_code = objdbconn.GetExecuteScalar(msSQL);

            // forgot_code: the mailed OTP, a '-' added for each wrong code (the fifth voids it); once verified a '+' marks it for submitforgot, which clears it.
            if (!string.IsNullOrEmpty(forgot_code) && forgot_code.TrimEnd('-') == values.code)
            {
                // For example, stored "434567--" trims to "434567" and matches the code 434567, so
                // it becomes "434567--+". Once a '+' is present, TrimEnd no longer yields the
                // digits, so later calls fall to the miss branch.
                objdbconn.ExecuteNonQuerySQL("update `" + SqlName(values.company_code) + "`.bsb_mst_tanchorbuyer set forgot_code = concat(forgot_code, '+') where email_id = @email_id and forgot_code not like '%+'", new MySqlParameter("@email_id", values.email_id));
                // The reply is the request object itself with status and message filled in.
                values.status = true;
                values.message = "OTP Verified Successfully";
                return Request.CreateResponse(HttpStatusCode.OK, values);
            }
            else
            {
                // After four misses the value is "434567----", which matches '%----', so the fifth
                // miss sets it to null. The regexp only admits digits followed by dashes, so a
                // verified "...+" value or a null is left unchanged by a wrong guess.
                objdbconn.ExecuteNonQuerySQL("update `" + SqlName(values.company_code) + "`.bsb_mst_tanchorbuyer set forgot_code = if(forgot_code like '%----', null, concat(forgot_code, '-')) where email_id = @email_id and forgot_code regexp '^[0-9]+-*$'", new MySqlParameter("@email_id", values.email_id));
                values.status = false;
                values.message = "Invalid OTP";
                return Request.CreateResponse(HttpStatusCode.OK, values);
            }

        }

        [HttpPost]
        [ActionName("submitforgot")]
        public HttpResponseMessage submitforgot(PostUserForgot values)
        {
            PostUserForgot res = new PostUserForgot();
            // The update matches only a row whose forgot_code ends with '+', so a successful
            // verifypassword must come first. Setting forgot_code to null stops the same
            // verification from being reused. The password is stored in both its converted form
            // and as entered.
            msSQL = " update " + SqlName(values.companyid) + ".bsb_mst_tanchorbuyer set "+
                    " password = '" + SqlValue(objcmnfunctions.ConvertToAscii(values.forgot_pwd)) + "', "+
                    " passwordtext = '" + SqlValue(values.forgot_pwd) + "', forgot_code = null where email_id='" + SqlValue(values.email_id) + "' and forgot_code like '%+'  ";
            int result = objdbconn.ExecuteNonQuerySQLForgot(msSQL);
            // Only a return of 1 counts as success; anything else, including no matching verified
            // row, gets the error message.
            if (result == 1)
            {
                res.status = true;
                res.message = "Password Updated Successfully";
                return Request.CreateResponse(HttpStatusCode.OK, res);
            }
            else
            {
                res.status = false;
                res.message = "Error Occur While Updating Forgot Password";
                return Request.CreateResponse(HttpStatusCode.OK, res);
            }



        }

        /// <summary>
        /// MySqlHelper.EscapeString escapes quote and backslash characters so the value can sit
        /// inside a single-quoted SQL literal. A null input stays null.
        /// </summary>
        private static string SqlValue(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Drops every character that is not a letter, digit, '_' or '$'. For example, "co`de;x"
        /// becomes "codex", and input made only of other characters becomes an empty string.
        /// </summary>
        private static string SqlName(string value)
        {
            return value == null ? null : new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '$').ToArray());
        }

        String ls_server, ls_password, ls_username;
        int ls_port;
        /// <summary>
        /// Connection and helper instances used by forgormailtrigger, verifypassword and
        /// submitforgot.
        /// </summary>
        ems.utilities.Functions.dbconn objdbconn = new dbconn();
        MySqlDataReader objMySqlDataReader, objODBCDatareader;
        ems.utilities.Functions.cmnfunctions objcmnfunctions = new cmnfunctions();

    }
}
