/*
 * Handles supplier sign-in and password recovery for a tenant whose MySQL schema is named by the
 * company code sent in each request. Login runs three Y/N checks against that schema: the account
 * exists, an active institution is linked, and the account is active. It then obtains a bearer
 * token by posting the credentials to the API's own token endpoint and stores the token through a
 * stored procedure. Recovery needs three calls in order: forgormailtrigger writes a six-digit code
 * to forgot_code and mails it, verifypassword checks and marks it, and submitforgot only updates a
 * row whose code carries that mark.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using StoryboardAPI.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Configuration;
using System.Net.NetworkInformation;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// AllowAnonymous lets these actions run without a bearer token, since they are the ones that
    /// issue or reset the credentials behind it.
    /// </summary>
    [RoutePrefix("api/Supplierlogin")]
    [AllowAnonymous]
    public class SupplierloginController : ApiController
    {
        /// <summary>
        /// The login action uses this pair of helpers, while the recovery actions use the
        /// objdbconn/objcmnfunctions pair declared below.
        /// </summary>
        ems.utilities.Functions.dbconn dbconn = new ems.utilities.Functions.dbconn();
        ems.utilities.Functions.cmnfunctions cnmf = new ems.utilities.Functions.cmnfunctions();
        /// <summary>
        /// msSQL is one instance field that each action overwrites before every query, so a
        /// statement must be executed before the next one is assigned.
        /// </summary>
        string tokenvalue, msSQL;
        
        MySqlDataReader odbcDataReader;
        string body;
        string email;
        string customer_code;
        string password;
        /// <summary>
        /// Filled inside Token from the token_domain app setting on each call.
        /// </summary>
        string domain = string.Empty;
        string ls_server;
        string ls_password;
        string ls_username;
        int ls_port;
     
        ems.utilities.Functions.dbconn objdbconn = new ems.utilities.Functions.dbconn();
        ems.utilities.Functions.cmnfunctions objcmnfunctions = new ems.utilities.Functions.cmnfunctions();
        MySqlDataReader objMySqlDataReader;

        /// <summary>
        /// Escapes a value for use inside a single-quoted SQL literal, so a quote in O'Brien is
        /// escaped instead of ending the string. Null passes through as null, which string
        /// concatenation turns into an empty literal.
        /// </summary>
        private static string SqlValue(string value)
        {
            return value == null ? null : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Keeps only word characters and $, so a schema name such as "acme-01" becomes "acme01".
        /// Null stays null.
        /// </summary>
        private static string SqlName(string name)
        {
            return name == null ? null : Regex.Replace(name, @"[^\w$]", "");
        }

        /// <summary>
        /// Every outcome, including failures, is returned as HTTP 200, and the caller reads status
        /// and message to tell them apart.
        /// </summary>
        [ActionName("SupplierUserLogin")]
        [HttpPost]
        //This API Is Mainly Used For http://localhost:53816/api/Supplierlogin/SupplierUserLogin
        // Mainly Used For Login Futher Purpose
        public HttpResponseMessage supplierlogin(Postsupplieruser_list values)
        {
           
            supplierloginResponse objsupplierloginResponse = new supplierloginResponse();
            try
            {
                // The scalar comes back as the text 'Y' or 'N'. The checks below only stop on an
                // exact "N", so any other value lets the login continue.
                msSQL = @" SELECT CASE  WHEN EXISTS (SELECT 1 FROM " + SqlName(values.company_code) + @".bsb_mst_tanchorsupplier 
                                    WHERE email_id ='" + SqlValue(values.anchorsupplier_emailid) + @"')
                                    THEN 'Y'
                                    ELSE 'N' 
                                    END AS email_exists";
                var emailcheck = dbconn.GetExecuteScalar(msSQL);
                if (emailcheck =="N")
                {
                    objsupplierloginResponse.message = "Anchorsupplier  does not exist";
                    return Request.CreateResponse(HttpStatusCode.OK, objsupplierloginResponse);
                }
                // The checks after this point need the company code to qualify table names and to
                // act as the token scope.
                if (!string.IsNullOrEmpty(values.company_code))
                {

                    // For Check Financial Institution Status Is Inactive
                    string fsstatus = @"
                                   SELECT 
                                   CASE 
                                    WHEN EXISTS (
                                      SELECT 1
                                      FROM " + SqlName(values.company_code) + @".bsb_mst_tanchorsupplier ab
                                      WHERE ab.email_id = '"+SqlValue(values.anchorsupplier_emailid)+@"'
                                        AND (
                                          EXISTS (
                                            SELECT 1
                                            FROM " + SqlName(values.company_code) + @".bsb_mst_tinstitution i
                                            WHERE i.status = 'Y'
                                              AND i.institution_gid IN (
                                                SELECT ab1.institution_gid
                                                FROM " + SqlName(values.company_code) + @".bsb_mst_tanchorsupplier  ab1
                                                WHERE ab1.anchorsupplier_gid = ab.anchorsupplier_gid
                                              )
                                          )
                                          OR
                                          EXISTS (
                                            SELECT 1
                                            FROM " + SqlName(values.company_code) + @".bsb_mst_tinstitution i
                                            WHERE i.status = 'Y'
                                              AND i.institution_gid IN (
                                                SELECT abi.institution_gid
                                                FROM " + SqlName(values.company_code) + @".bsb_mst_tanchorsupplierforinstitution abi
                                                WHERE abi.anchorsupplier_gid = ab.anchorsupplier_gid
                                              )
                                          )
                                        )
                                    )
                                    THEN 'Y'
                                    ELSE 'N'
                                  END AS status_from_anchorsupplier;";

                    // Yields Y when the supplier is tied to at least one institution with status
                    // Y. The tie can come from the institution_gid on its own row or from a row in
                    // the supplier-for-institution link table.
                    var fsstatuscheck = dbconn.GetExecuteScalar(fsstatus);
                    if (fsstatuscheck =="N")
                    {
                        objsupplierloginResponse.message = "Financial Institution is Inactive";
                        return Request.CreateResponse(HttpStatusCode.OK, objsupplierloginResponse);
                    }



                    // Yields Y when the supplier row itself is active, or when any of its link
                    // rows in the supplier-for-institution table is active.
                    string anchorsupplierstatus = @"
                            SELECT 
                               CASE 
                               WHEN EXISTS (
                                   SELECT 1 
                                   FROM " + SqlName(values.company_code) + @".bsb_mst_tanchorsupplier 
                                   WHERE email_id = '"+SqlValue(values.anchorsupplier_emailid)+@"' 
                                     AND status = 'Y'

                                   UNION	

                                   SELECT 1 
                                   FROM " + SqlName(values.company_code) + @".bsb_mst_tanchorsupplierforinstitution 
                                   WHERE anchorsupplier_gid = (
                                       SELECT anchorsupplier_gid 
                                       FROM " + SqlName(values.company_code) + @".bsb_mst_tanchorsupplier 
                                       WHERE email_id = '"+SqlValue(values.anchorsupplier_emailid)+@"'
                                   )
                                     AND status = 'Y'
                               ) 
                               THEN 'Y' 
                               ELSE 'N' 
                            END AS status_from_anchorsuplier;";

                    var anchorsupplierstatuscheck = dbconn.GetExecuteScalar(anchorsupplierstatus);
                    if (anchorsupplierstatuscheck == "N")
                    {
                        objsupplierloginResponse.message = "Anchor Supplier login is Inactive";
                        return Request.CreateResponse(HttpStatusCode.OK, objsupplierloginResponse);
                    }

                


                    // The email is sent as the username, the password after ConvertToAscii, and
                    // the company code lowercased as scope. The response text is parsed
                    // dynamically, so a non-JSON body throws into the catch below.
                    var output1 = Token(values.anchorsupplier_emailid, cnmf.ConvertToAscii(values.anchorsupplier_password), values.company_code.ToLower());
                    dynamic array = JsonConvert.DeserializeObject(output1);

                    // A body without access_token, such as an error reply from the token endpoint,
                    // leaves this null and falls to Invalid Credentials.
                    if (array.access_token != null)
                    {
                        // The stored value carries the "Bearer " prefix, so it is already in the
                        // form of a complete Authorization header value.
                        tokenvalue = "Bearer " + array.access_token;

                        // The procedure stores the token against the supplier and returns a row
                        // holding anchorsupplier_gid. If it returns no row, the response goes out
                        // with status still false and without a token or message.
                        msSQL = " call adm_mst_spanchorsupplierstoretoken('" + SqlValue(tokenvalue) + "','" + SqlValue(values.anchorsupplier_emailid) + "','" + SqlValue(cnmf.ConvertToAscii(values.anchorsupplier_password)) + "','" + SqlValue(values.company_code) + "')";

                        odbcDataReader = dbconn.GetDataReader(msSQL);
                        if (odbcDataReader.Read())
                        {
                            objsupplierloginResponse.token = tokenvalue;
                            objsupplierloginResponse.anchorsupplier_gid = odbcDataReader["anchorsupplier_gid"].ToString();
                            objsupplierloginResponse.c_code = values.company_code;
                            objsupplierloginResponse.message = "Login Successfully";
                            objsupplierloginResponse.dashboard_flag = "Anchorsupplier";
                            objsupplierloginResponse.status = true;
                        }
                        // Closed whether or not a row was read, before the shared response is
                        // returned.
                        odbcDataReader.Close();
                    }
                    else
                    {
                        objsupplierloginResponse.message = "Invalid Credentials";
                    }

                }
                else
                {
                    objsupplierloginResponse.message = "Company code can't be empty";
                }
            }
            catch (Exception ex)
            {
                // Database, HTTP and JSON errors all end up here as the message text, and status
                // is not set on this path.
                objsupplierloginResponse.message = ex.Message.ToString();
            }
            return Request.CreateResponse(HttpStatusCode.OK, objsupplierloginResponse);
        }



        //User Login Password & Email For Token Generation Based On company_code
        public string Token(string customer_code, string password, string company_code = null)
        {
            // These are form fields for a password grant. Scope carries the company code, and
            // RouterPrefix travels as one more field next to the standard ones.
            var pairs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("username", customer_code),
                new KeyValuePair<string, string>("Password", password),
                new KeyValuePair<string, string>("Scope", company_code),
                 new KeyValuePair<string, string>("RouterPrefix", "api/SupplierUserLogin")
            };

            var content = new FormUrlEncodedContent(pairs);

            using (var client = new HttpClient())
            {
                domain = ConfigurationManager.AppSettings["token_domain"];
                var hostname = HttpContext.Current.Request.Url.Host;

                if (hostname == "localhost")
                {
                    // ServicePointManager.SecurityProtocol is a process-wide setting, so this
                    // choice of TLS 1.0 to 1.2 also applies to other outbound connections made
                    // afterwards.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // .Result blocks until the reply arrives. The raw body is returned whatever
                    // the HTTP status, so the caller can only detect failure by a missing
                    // access_token.
                    HttpResponseMessage response12 = client.PostAsync(ConfigurationManager.AppSettings["protocol"].ToString() + domain + "/StoryboardAPI/token", new FormUrlEncodedContent(pairs)).Result;
                    return response12.Content.ReadAsStringAsync().Result;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    HttpResponseMessage response = client.PostAsync(ConfigurationManager.AppSettings["protocol"].ToString() + domain + "/StoryboardAPI/token", new FormUrlEncodedContent(pairs)).Result;
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        //User Verify OTP For Forgot
        [HttpPost]
        [ActionName("verifypassword")]
        public HttpResponseMessage verifypassword(PostUserLogin values)
        {
            // The schema name is wrapped in backticks after SqlName has filtered it.
            msSQL = "select forgot_code from  `" + SqlName(values.company_code) + "`.bsb_mst_tanchorsupplier  where email_id='"+SqlValue(values.email_id)+"'";
            string forgot_code = objdbconn.GetExecuteScalar(msSQL);

            // forgot_code: the mailed OTP, a '-' added for each wrong code (the fifth voids it); once verified a '+' marks it for submitforgot, which clears it.
            if (!string.IsNullOrEmpty(forgot_code) && forgot_code.TrimEnd('-') == values.code)
            {
                // With code 483920, a match turns "483920--" into "483920--+". The not-like guard
                // stops a repeat from adding a second '+'. Once marked, TrimEnd no longer strips
                // down to the code, so later verifications fail without changing the row.
                objdbconn.ExecuteNonQuerySQL("update `" + SqlName(values.company_code) + "`.bsb_mst_tanchorsupplier set forgot_code = concat(forgot_code, '+') where email_id = @email_id and forgot_code not like '%+'", new MySqlParameter("@email_id", values.email_id));
                // The response echoes the request object, with status and message filled in.
                values.status = true;
                values.message = "OTP Verified Successfully";
                return Request.CreateResponse(HttpStatusCode.OK, values);
            }
            else
            {
                // The regexp limits counting to unverified codes. Wrong tries turn "483920" into
                // "483920-" and then onward, and a wrong try on "483920----" sets it to null. Rows
                // whose code is null or already ends in '+' are left untouched.
                objdbconn.ExecuteNonQuerySQL("update `" + SqlName(values.company_code) + "`.bsb_mst_tanchorsupplier set forgot_code = if(forgot_code like '%----', null, concat(forgot_code, '-')) where email_id = @email_id and forgot_code regexp '^[0-9]+-*$'", new MySqlParameter("@email_id", values.email_id));
                values.status = false;
                values.message = "Invalid OTP";
                return Request.CreateResponse(HttpStatusCode.OK, values);
            }
        }

        //User Forgot Password OTP Mail Trigger
        [HttpPost]
        [ActionName("forgormailtrigger")]
        public HttpResponseMessage forgormailtrigger(PostUserForgotinstitution values)
        {
            PostUserForgotinstitution objupi = new PostUserForgotinstitution();
            try
            {
                string email_id = null;
                string body = null;
                string pwd = null;
                string anchorsupplier_gid = null;

                // This action reads the schema from companyid, while login and verifypassword read
                // it from company_code.
                msSQL = "SELECT email_id,anchorsupplier_gid FROM " + SqlName(values.companyid) + ".bsb_mst_tanchorsupplier WHERE email_id = '" + SqlValue(values.email_id) + "'";
                objMySqlDataReader = objdbconn.GetDataReader(msSQL);


                if (objMySqlDataReader.Read())
                {
                    email_id = objMySqlDataReader["email_id"].ToString();
                    anchorsupplier_gid = objMySqlDataReader["anchorsupplier_gid"].ToString();
                }
                else
                {
                    // The reader is closed before the early return because the normal path closes
                    // it only after the if/else.
                    objMySqlDataReader.Close();
                    objupi.status = false;
                    objupi.message = "Email Cannot Exist";
                    return Request.CreateResponse(HttpStatusCode.OK, objupi);
                }

                objMySqlDataReader.Close();

                // The code is drawn from a cryptographic generator rather than System.Random.
                int otpNumber;
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    byte[] randomBytes = new byte[4];
                    rng.GetBytes(randomBytes);
                    // Four random bytes give an unsigned value, which is reduced modulo 900000 and
                    // then offset. For example, 1,234,567 % 900000 = 334,567, plus 100,000 gives
                    // 434,567. The result always has six digits, from 100000 to 999999.
                    otpNumber = 100000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 900000);
                }

                // Writes the bare number, which resets any '-' count or '+' mark from an earlier
                // request. The int is concatenated without quotes.
                msSQL = @"update " + SqlName(values.companyid) + ".bsb_mst_tanchorsupplier set forgot_code=" + otpNumber + " where anchorsupplier_gid='" + SqlValue(anchorsupplier_gid) + "'";
                int newuser = objdbconn.ExecuteNonQuerySQL(msSQL);
                // The code appears in bold in a single-cell table in the HTML body.
                body = "<p>Dear " + pwd + "," + "</p>" +
                               "<p>Please use the verification code below to sign in.</p>" +
                               "<table style=\"font-family: Arial, sans-serif; border-collapse: collapse; width: 50%;\">" +
                                   "<tr>" +
                                       "<td style=\"padding: 10px; border: 1px solid #ccc;\"><b>" + otpNumber + "</b></td>" +
                                   "</tr>" +
                               "</table>" +
                               "<p>If you didn’t request this, you can ignore this email.</p>" +
                               "<p>Thanks,</p>" +
                                "<p>Best regards,<br> Ralmemex Support Team</p>";

                ems.utilities.Models.MdlSendMail _objMdlSendMail = new ems.utilities.Models.MdlSendMail();
                _objMdlSendMail.subject = "Verification code";
                _objMdlSendMail.body = body;

                // There is a single recipient: the address read back from the supplier row.
                string to_mailCollection = email_id;
                if (!string.IsNullOrEmpty(to_mailCollection))
                {
                    _objMdlSendMail.to_mail = new string[] { to_mailCollection };
                }
                else
                {
                    // The catch below turns this into an "Error: ..." message.
                    throw new InvalidOperationException("Email list is empty.");
                }


                // The table name is unqualified, so it resolves against the connection's default
                // database rather than the tenant schema used above.
                msSQL = "SELECT company_mail FROM adm_mst_tcompany ";

                _objMdlSendMail.from_mail = objdbconn.GetExecuteScalar(msSQL);

                ems.utilities.Models.result1 objResult = new ems.utilities.Models.result1();
                objResult = objcmnfunctions.sendMail(_objMdlSendMail);

                // forgot_code has already been overwritten by this point, so even when sending
                // fails the earlier code no longer verifies.
                if (objResult.status == true)
                {
                    objupi.status = true;
                    objupi.message = "The OTP has been sent to your email";
                }
                else
                {
                    objupi.status = false;
                    objupi.message = "Failed to send the OTP. Please try again.";
                }

                return Request.CreateResponse(HttpStatusCode.OK, objupi);
            }
            catch (Exception ex)
            {
                // status is left as constructed here, and only the message reports the error.
                objupi.message = "Error: " + ex.Message;
            }
            return Request.CreateResponse(HttpStatusCode.OK, objupi);
        }


        // Submit Forgot Password To Update The Anchor Supplier Password
         [HttpPost]
        [ActionName("submitforgot")]
        public HttpResponseMessage submitforgot(PostUserForgot values)
        {
            PostUserForgot objupi = new PostUserForgot();

            // Sets password to its ConvertToAscii form and passwordtext to the submitted value,
            // and clears forgot_code. The '%+' condition only matches a code that verifypassword
            // has marked, and clearing it means one verification allows one reset.
            msSQL = " update " + SqlName(values.companyid) + ".bsb_mst_tanchorsupplier set  password = '" + SqlValue(objcmnfunctions.ConvertToAscii(values.forgot_pwd)) + "', passwordtext = '" + SqlValue(values.forgot_pwd) + "', forgot_code = null where email_id='"+SqlValue(values.email_id)+"' and forgot_code like '%+'  ";
            int newuser = objdbconn.ExecuteNonQuerySQLForgot(msSQL);

            // Success requires exactly one changed row. Zero rows means no verified code or no
            // matching email. Two or more rows, for a duplicated email, is also reported as
            // failure even though the rows were changed.
            if (newuser == 1)
            {
                objupi.status = true;
                objupi.message = "Password Updated Successfully";
                return Request.CreateResponse(HttpStatusCode.OK, objupi);
            }
            else
            {
                objupi.status = false;
                objupi.message = "Error Occur While Updating Forgot Password";
                return Request.CreateResponse(HttpStatusCode.OK, objupi);
            }

        }
    }
}
