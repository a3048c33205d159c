/*
 * Web API controller for buyer sign-in and for resetting a buyer's password by emailed code; every
 * table it reads lives in a schema named by the caller's company code. buyerlogin runs four
 * 'Y'/'N' checks in turn (the login row exists, the buyer's supplier tag is active, an institution
 * is active, an anchor supplier is active), then asks the token endpoint through Token for an
 * access token, saves it through a stored procedure and returns the buyer's gid. Password reset is
 * three calls in order: forgotmailtrigger stores and mails a six-digit code in forgot_code,
 * verifypassword checks it and marks it with '+', and submitforgot changes the password only where
 * that mark is present. The SQL text is built in the shared msSQL field, with schema names passed
 * through SafeSchema and quoted values through EscapeSql.
 */
using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using StoryboardAPI.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Data;
using ems.utilities.Models;
using System.Web.Http.Results;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// AllowAnonymous lets every action here run without a bearer token, since buyerlogin is the
    /// action that issues one.
    /// </summary>
    [RoutePrefix("api/Actualbuyerlogin")]
    [AllowAnonymous]
    public class ActualbuyerloginController : ApiController
    {
        /// <summary>
        /// Holds "Bearer " plus the access token from the current buyerlogin call; it is both
        /// stored by the procedure and returned to the client.
        /// </summary>
        private string tokenvalue;
        private string domain = string.Empty;

        MySqlDataReader odbcDataReader;
        string msSQL;
        MySqlDataReader objMySqlDataReader;

        /// <summary>
        /// buyerlogin works through dbconn and cnmf, while the three reset actions use objdbconn
        /// and objcmnfunctions.
        /// </summary>
        dbconn dbconn = new dbconn();
        cmnfunctions cnmf = new cmnfunctions();

        string body;
        string email;
        string customer_code;
        string password;
        string ls_server;
        string ls_password;
        string ls_username;
        int ls_port;

        dbconn objdbconn = new dbconn();
        cmnfunctions objcmnfunctions = new cmnfunctions();

        /// <summary>
        /// Always answers HTTP 200; the outcome is in res.status, which becomes true only when the
        /// token procedure returns a row. The checks run in order and the first one that fails
        /// supplies the message.
        /// </summary>
        [ActionName("buyerlogin")]
        [HttpPost]
        public HttpResponseMessage buyerlogin(buyeruser_list values)
        {
            buyerloginResponse res = new buyerloginResponse();

            try
            {
                // An empty company code gets a message back without any query being run.
                if (!string.IsNullOrEmpty(values.company_code))
                {
                    // The code becomes a schema qualifier, so it is reduced to identifier
                    // characters; the email goes inside single quotes, so it is escaped.
                    string code = SafeSchema(values.company_code);
                    string email_id = EscapeSql(values.buyer_emailid);


                    #region Pre-Login Check: Email
                    msSQL = string.Format(" SELECT CASE  WHEN EXISTS (SELECT 1 FROM {0}.bsb_mst_tbuyerlogindtl \r\n                                    WHERE email_id = '{1}')\r\n                                    THEN 'Y'\r\n                                    ELSE 'N' \r\n                                    END AS email_exists", (object)code, (object)email_id);
                    string str_email_status = dbconn.GetExecuteScalar(msSQL, "", (string)null, (string)null, "Log");
                    // Only the exact string "N" returns early; any other result moves on to the
                    // next check.
                    if (str_email_status == "N")
                    {
                        res.message = "Buyer  does not exist";
                        return Request.CreateResponse(HttpStatusCode.OK, res);

                    }
                    #endregion


                    #region Pre-Login Check: Status
                    // The '=' subquery expects a single login row per email; if there were more,
                    // MySQL would raise an error, which the catch turns into the response message.
                    msSQL = string.Format("\r\n                                     SELECT\r\n                                     CASE\r\n                                     WHEN EXISTS (\r\n                                     SELECT 1\r\n                                     FROM {0}.bsb_mst_tanchorsuppliertagbuyer\r\n                                     WHERE buyer_gid = (\r\n                                     SELECT buyer_gid\r\n                                     FROM {1}.bsb_mst_tbuyerlogindtl\r\n                                     WHERE email_id = '{2}'\r\n                                     )AND status = 'Y' ) THEN 'Y'ELSE 'N'\r\n                                      END AS active_status ", (object)code, (object)code, (object)email_id);
                    string str_status = dbconn.GetExecuteScalar(msSQL, "", (string)null, (string)null, "Log");
                    if (str_status == "N")
                    {
                        res.message = "Buyer Login is Inactive";
                        return Request.CreateResponse(HttpStatusCode.OK, res);

                    }
                    #endregion

                    #region Pre-Login Check: Institution_Status
                    // Gives 'Y' when any anchor supplier tagged to the buyer belongs to an
                    // institution whose status is 'Y'. The same schema fills all five placeholders
                    // through the object array.
                    msSQL = string.Format("\r\n                            SELECT \r\n                                CASE \r\n                                    WHEN EXISTS (\r\n                                        SELECT 1\r\n                                        FROM {0}.bsb_mst_tanchorsupplier\r\n                                        WHERE anchorsupplier_gid IN (\r\n                                            SELECT anchorsupplier_gid\r\n                                            FROM {1}.bsb_mst_tanchorsuppliertagbuyer\r\n                                            WHERE buyer_gid = (\r\n                                                SELECT buyer_gid \r\n                                                FROM {2}.bsb_mst_tbuyerlogindtl \r\n                                                WHERE email_id = '{3}'\r\n                                            )\r\n                                        )\r\n                                        AND institution_gid IN (\r\n                                            SELECT institution_gid \r\n                                            FROM {4}.bsb_mst_tinstitution\r\n                                            WHERE status = 'Y'\r\n                                        )\r\n                                    ) \r\n                                    THEN 'Y'\r\n                                    ELSE 'N' \r\n                                END AS institution_status", new object[]
                                    {
                                         code,
                                         code,
                             code, email_id,
                             code
                                    });
                    string str_institution_status = dbconn.GetExecuteScalar(msSQL, "", (string)null, (string)null, "Log");
                    if (str_institution_status == "N")
                    {
                        res.message = "Financial Institution is Inactive";
                        return Request.CreateResponse(HttpStatusCode.OK, res);
                    }
                    #endregion

                    #region Pre-Login Check: Anchorsupplier
                    // Passes when at least one tag row for the buyer points to an anchor supplier
                    // that is active either in bsb_mst_tanchorsupplier or in
                    // bsb_mst_tanchorsupplierforinstitution.
                    msSQL = string.Format("\r\n                                    SELECT \r\n                                    CASE \r\n                                    WHEN EXISTS ( SELECT 1 FROM {0}.bsb_mst_tanchorsuppliertagbuyer ts\r\n                                    WHERE ts.buyer_gid = (SELECT buyer_gid  FROM {1}.bsb_mst_tbuyerlogindtl \r\n                                    WHERE email_id = '{2}' )\r\n                                    AND (EXISTS (\r\n                                    SELECT 1 \r\n                                    FROM {3}.bsb_mst_tanchorsupplier ab \r\n                                    WHERE ab.anchorsupplier_gid = ts.anchorsupplier_gid \r\n                                    AND ab.status = 'Y' )\r\n                                    OR  EXISTS (\r\n                                    SELECT 1 \r\n                                    FROM {4}.bsb_mst_tanchorsupplierforinstitution ai \r\n                                    WHERE ai.anchorsupplier_gid = ts.anchorsupplier_gid \r\n                                    AND ai.status = 'Y') )  )\r\n                                    THEN 'Y'\r\n                                    ELSE 'N'\r\n                                    END AS anchorsupplier_status", (object)code, (object)code, (object)email_id, (object)code, (object)code);
                    string str_Anchorsupplier_status = dbconn.GetExecuteScalar(msSQL, "", (string)null, (string)null, "Log");

                    if (str_Anchorsupplier_status == "N")
                    {
                        res.message = "Anchorsupplier Login is Inactive";
                        return Request.CreateResponse(HttpStatusCode.OK, res);

                    }
                    #endregion

                    // Uses the same ConvertToAscii transform that submitforgot writes to the
                    // password column; the transformed value, not the typed one, goes to the token
                    // endpoint and the procedure.
                    string encryptedPassword = cnmf.ConvertToAscii(values.buyer_password);
                    string strToken = Token(values.buyer_emailid, encryptedPassword, values.company_code.ToLower());
                    // A JSON error body has no access_token, so the dynamic lookup gives null and
                    // the result is "Invalid Credentials"; a body that is not JSON throws and ends
                    // in the catch.
                    dynamic data = JsonConvert.DeserializeObject(strToken);
                    if (data.access_token != null)
                    {
                        tokenvalue = "Bearer " + data.access_token;

                        // The procedure receives the bearer string, the email, the transformed
                        // password and the company code, and the first row it returns supplies
                        // buyer_gid.
                        msSQL = " call adm_mst_spactualbuyerstoretoken('" + EscapeSql(tokenvalue) + "','" + EscapeSql(values.buyer_emailid) + "','" + EscapeSql(cnmf.ConvertToAscii(values.buyer_password)) + "','" + EscapeSql(values.company_code) + "')";

                        odbcDataReader = dbconn.GetDataReader(msSQL, "", null, null, "Log");

                        // When the procedure returns no row, status stays false and no message is
                        // set.
                        if (odbcDataReader.Read())
                        {
                            res.token = tokenvalue;
                            res.buyer_gid = odbcDataReader["buyer_gid"].ToString();
                            res.c_code = values.company_code;
                            res.message = "Login Successfully";
                            res.dashboard_flag = "buyer";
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
                // Failures of the queries, the token request or the parsing reach the client as
                // the exception text, still with HTTP 200.
                res.message = ex.Message.ToString();
            }
            return Request.CreateResponse(HttpStatusCode.OK, res);
        }

        /// <summary>
        /// Posts a form-encoded password grant (username, Password, Scope, RouterPrefix) to
        /// protocol + token_domain + "/StoryboardAPI/token" and returns the raw response body. It
        /// blocks on .Result rather than awaiting.
        /// </summary>
        public string Token(
     string customer_code,
     string password,
     string company_code = null)
        {
            List<KeyValuePair<string, string>> nameValueCollection = new List<KeyValuePair<string, string>>()
    {
      new KeyValuePair<string, string>("grant_type", "password"),
      new KeyValuePair<string, string>("username", customer_code),
      new KeyValuePair<string, string>("Password", password),
      new KeyValuePair<string, string>("Scope", company_code),
      new KeyValuePair<string, string>("RouterPrefix", "api/ActualBuyerLogin")
    };
            List<KeyValuePair<string, string>> t = nameValueCollection;
            FormUrlEncodedContent content = new FormUrlEncodedContent((IEnumerable<KeyValuePair<string, string>>)t);
            using (HttpClient httpClient = new HttpClient())
            {
                this.domain = ConfigurationManager.AppSettings["token_domain"];
                if (HttpContext.Current.Request.Url.Host == "localhost")
                {
                    // ServicePointManager.SecurityProtocol applies to the whole process, so this
                    // setting also affects every later outgoing connection the application makes.
                    global::System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // The body is returned whatever the HTTP status, so the caller must tell
                    // success from failure by whether access_token is present.
                    HttpResponseMessage result = httpClient.PostAsync(global::System.Configuration.ConfigurationManager.AppSettings["protocol"].ToString() + this.domain + "/StoryboardAPI/token", (HttpContent)new FormUrlEncodedContent((IEnumerable<KeyValuePair<string, string>>)nameValueCollection)).Result;
                    return result.Content.ReadAsStringAsync().Result;
                }
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpResponseMessage result1 = httpClient.PostAsync(ConfigurationManager.AppSettings["protocol"].ToString() + this.domain + "/StoryboardAPI/token", (HttpContent)new FormUrlEncodedContent((IEnumerable<KeyValuePair<string, string>>)nameValueCollection)).Result;
                return result1.Content.ReadAsStringAsync().Result;
            }
        }
        /// <summary>
        /// Reads forgot_code for the email and compares it with the submitted code. Always answers
        /// HTTP 200, echoing the request object with status and message set.
        /// </summary>
        [HttpPost]
        [ActionName("verifypassword")]
        public HttpResponseMessage verifypassword(PostUserLogin values)
        {
            msSQL = "select forgot_code from  `" + SafeSchema(values.company_code) + "`.bsb_mst_tbuyerlogindtl  where email_id='" + EscapeSql(values.email_id) + "'";
            string forgot_code = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");

            // forgot_code: the mailed OTP, a '-' added for each wrong code (the fifth voids it); once verified a '+' marks it for submitforgot, which clears it.
            if (!string.IsNullOrEmpty(forgot_code) && forgot_code.TrimEnd('-') == values.code)
            {
                // Example: a stored "123456--" with TrimEnd gives "123456", so it matches and
                // becomes "123456--+". After that, TrimEnd no longer gives a match, so a repeat
                // call goes to the else branch.
                objdbconn.ExecuteNonQuerySQL("update `" + SafeSchema(values.company_code) + "`.bsb_mst_tbuyerlogindtl set forgot_code = concat(forgot_code, '+') where email_id = @email_id and forgot_code not like '%+'", new MySqlParameter("@email_id", values.email_id));
                values.status = true;
                values.message = "OTP Verified Successfully";
                return Request.CreateResponse(HttpStatusCode.OK, values);
            }
            else
            {
                // Example of the counting: "123456" takes a '-' on each miss up to "123456----",
                // and the next miss sets it to null. The regexp counts only digit codes with
                // trailing dashes, so a null or '+'-marked code is left unchanged.
                objdbconn.ExecuteNonQuerySQL("update `" + SafeSchema(values.company_code) + "`.bsb_mst_tbuyerlogindtl set forgot_code = if(forgot_code like '%----', null, concat(forgot_code, '-')) where email_id = @email_id and forgot_code regexp '^[0-9]+-*$'", new MySqlParameter("@email_id", values.email_id));
                values.status = false;
                values.message = "Invalid OTP!";
                return Request.CreateResponse(HttpStatusCode.OK, values);
            }
        }

        /// <summary>
        /// Looks up the buyer by email, writes a new code to forgot_code and mails it. Every
        /// outcome, including an exception, is answered with HTTP 200.
        /// </summary>
        [ActionName("forgotmailtrigger")]
        public HttpResponseMessage forgormailtrigger(PostUserForgotbuyer values)
        {
            PostUserForgotbuyer objPostUserForgotbuyer = new PostUserForgotbuyer();


            try
            {
                string email = null;
                string buyer_gid = null;
                string additional_mailid = null;



                // A missing row ends the call with status false before any code is generated.
                string sql = "SELECT email_id,buyer_gid FROM " + SafeSchema(values.companyid) + ".bsb_mst_tbuyerlogindtl WHERE email_id = '" + EscapeSql(values.email_id) + "'";

                objMySqlDataReader = objdbconn.GetDataReader(sql, "", null, null, "Log");

                if (objMySqlDataReader.Read())
                {
                    email = objMySqlDataReader["email_id"].ToString();
                    buyer_gid = objMySqlDataReader["buyer_gid"].ToString();

                }
                else
                {
                    objPostUserForgotbuyer.status = false;
                    objPostUserForgotbuyer.message = "Email Cannot Exist";
                    objMySqlDataReader.Close();
                    return Request.CreateResponse(HttpStatusCode.OK, objPostUserForgotbuyer);
                }
                objMySqlDataReader.Close();

                byte[] otpBytes = new byte[4];
                using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
                {
                    rand.GetBytes(otpBytes);
                }
                // ToUInt32 % 900000 gives 0 to 899999, and adding 100000 keeps the code at six
                // digits. Example: 1234567 % 900000 = 334567, giving 434567.
                int otp = 100000 + (int)(BitConverter.ToUInt32(otpBytes, 0) % 900000);
                // Overwrites any earlier code together with its '-' or '+' marks, so a new mail
                // resets the failure count and cancels a pending verification.
                sql = "update " + SafeSchema(values.companyid) + ".bsb_mst_tbuyerlogindtl set forgot_code=" + otp + " where buyer_gid='" + EscapeSql(buyer_gid) + "'";


                int res = objdbconn.ExecuteNonQuerySQL(sql, null, null, "Log");


                var msg = "<p>Dear " + additional_mailid + ",</p>" +
            "<p>Please use the verification code below to sign in.</p>" +
            "<table style=\"font-family: Arial, sans-serif; border-collapse: collapse; width: 50%;\">" +
            "<tr><td style=\"padding: 10px; border: 1px solid #ccc;\"><b>" + otp + "</b></td></tr></table>" +
            "<p>If you didn’t request this, you can ignore this email.</p>" +
            "<p>Thanks,</p>" +"<p>Best regards,<br> Ralmemex Support Team</p>";




                ems.utilities.Models.MdlSendMail objMdlSendMail = new ems.utilities.Models.MdlSendMail();
                objMdlSendMail.subject = "Verification code";
                objMdlSendMail.body = msg;

                string to = email;
                // An empty stored email throws here, and the catch reports it as "Error: Email
                // list is empty."
                if (string.IsNullOrEmpty(to))
                {
                    throw new InvalidOperationException("Email list is empty.");
                }
                objMdlSendMail.to_mail = new string[] { to };

                // The sender is company_mail from adm_mst_tcompany, read without a WHERE clause.
                sql = "SELECT company_mail FROM adm_mst_tcompany ";
                objMdlSendMail.from_mail = objdbconn.GetExecuteScalar(sql, "", null, null, "Log");

                result1 result = new result1();
                result = objcmnfunctions.sendMail(objMdlSendMail);

                // The code was saved before sending, so after a failed send it stays in the table
                // and can still be verified.
                if (result.status)
                {
                    objPostUserForgotbuyer.status = true;
                    objPostUserForgotbuyer.message = "The OTP has been sent to your email";
                }
                else
                {
                    objPostUserForgotbuyer.status = false;
                    objPostUserForgotbuyer.message = "Failed to send the OTP. Please try again";
                }
            }
            catch (Exception ex)
            {
                objPostUserForgotbuyer.message = "Error: " + ex.Message;
            }
            return Request.CreateResponse(HttpStatusCode.OK, objPostUserForgotbuyer);
        }
        /// <summary>
        /// The update matches only when forgot_code ends in '+', which verifypassword sets, and
        /// clearing forgot_code means each verified code allows one reset. password gets the
        /// ConvertToAscii value and passwordtext gets the value as typed.
        /// </summary>
        [HttpPost]
        [ActionName("submitforgot")]
        public HttpResponseMessage submitforgot(PostUserForgot values)
        {
            PostUserForgot objPostUserForgot = new PostUserForgot();

            msSQL = " update " + SafeSchema(values.companyid) + ".bsb_mst_tbuyerlogindtl set  password = '" + EscapeSql(objcmnfunctions.ConvertToAscii(values.forgot_pwd)) + "', passwordtext = '" + EscapeSql(values.forgot_pwd) + "', forgot_code = null where email_id='" + EscapeSql(values.email_id) + "' and forgot_code like '%+'  ";


            int res = objdbconn.ExecuteNonQuerySQLForgot(msSQL, "", null, null, "Log");

            // Only a count of exactly one row counts as success; zero rows (no verification or an
            // unknown email) gives the error message, and so does a count above one.
            if (res == 1)
            {
                objPostUserForgot.status = true;
                objPostUserForgot.message = "Password Updated Successfully";
                return Request.CreateResponse(HttpStatusCode.OK, objPostUserForgot);
            }
            else
            {
                objPostUserForgot.status = false;
                objPostUserForgot.message = "Error Occur While Updating Forgot Password";
                return Request.CreateResponse(HttpStatusCode.OK, objPostUserForgot);
            }
        }

        /// <summary>
        /// Escapes text meant for single-quoted MySQL literals and lets null through unchanged;
        /// concatenating null into the SQL gives an empty literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Keeps only letters, digits, '_' and '$', so for example "ab-c.d" becomes "abcd", and no
        /// dot or quote can end up in the schema name.
        /// </summary>
        private static string SafeSchema(string value)
        {
            return value == null ? null : Regex.Replace(value, "[^A-Za-z0-9_$]", "");
        }

    }
}
