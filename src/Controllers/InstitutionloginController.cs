/*
 * Serves anonymous login and password-reset endpoints for institution users whose rows sit in a
 * per-company MySQL schema named by the request's company code. Login checks the institution is
 * active, gets a bearer token from the site's own token endpoint, then stores it through a stored
 * procedure. Reset takes three calls: forgormailtrigger saves and mails a six-digit code,
 * verifypassword checks and marks it, and submitforgot sets the new password only while that mark
 * is present. Handled outcomes return HTTP 200 with a status flag and message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web;
using MySql.Data.MySqlClient;
using System.Data;
using Newtonsoft.Json;
using StoryboardAPI.Models;
using ems.utilities.Functions;
using ems.utilities.Models;
using System.Net.Mail;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;
using System.Net.Http.Headers;
using System.Text;
using Google.Apis.Auth.OAuth2;

namespace StoryboardAPI.Controllers
{
	[RoutePrefix("api/Institutionlogin")]
	[AllowAnonymous]
	public class InstitutionloginController : ApiController
	{
		string tokenvalue;
		string msSQL;
		MySqlDataReader odbcDataReader;
		string body, email, customer_code, password;
		string ls_server, ls_password, ls_username;
		int ls_port;
		MySqlDataReader objMySqlDataReader;
		ems.utilities.Functions.dbconn dbconn = new ems.utilities.Functions.dbconn();
		ems.utilities.Functions.cmnfunctions cnmf = new ems.utilities.Functions.cmnfunctions();
		string domain = string.Empty;

		/// <summary>
		/// Escapes a value for use inside single quotes in SQL text; null stays null, which
		/// concatenation turns into an empty literal.
		/// </summary>
		private static string SqlValue(string value)
		{
			return value == null ? null : MySqlHelper.EscapeString(value);
		}

		/// <summary>
		/// Doubles backticks so the company code stays inside its backtick-quoted schema name, e.g.
		/// a`b becomes a``b.
		/// </summary>
		private static string SqlName(string value)
		{
			return value == null ? null : value.Replace("`", "``");
		}

		[ActionName("InstitutionUserLogin")]
		[HttpPost]
		public HttpResponseMessage institutionlogin(Postinstitutionuser_list values)
		{
			institutionloginResponse res = new institutionloginResponse();
			try
			{

				if (!string.IsNullOrEmpty(values.company_code))
				{
					msSQL = " select status from `" + SqlName(values.company_code) + "`.bsb_mst_tinstitution where email_id='" + SqlValue(values.institution_emailid) + "'";
					string status = dbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
					// Only status "Y" goes on to the token request; any other value gives the
					// activation message.
					if (status == "Y")
					{
						// The password goes through ConvertToAscii before the token call, and the
						// lower-cased company code is sent as the scope.
						var responeMessage = Token(values.institution_emailid, cnmf.ConvertToAscii(values.institution_password), values.company_code.ToLower());
						var rs = JsonConvert.DeserializeObject<dynamic>(responeMessage);
						// A reply without access_token, such as an error body from the token
						// endpoint, is treated as bad credentials.
						if (rs.access_token != null)
						{
							tokenvalue = "Bearer " + rs.access_token;
							// The procedure gets the token with its "Bearer " prefix and must
							// return a row with institution_gid; with no row, res goes back
							// unfilled.
							msSQL = " call adm_mst_spinstitutionstoretoken('" + SqlValue(tokenvalue) + "','" + SqlValue(values.institution_emailid) + "','" + SqlValue(cnmf.ConvertToAscii(values.institution_password)) + "','" + SqlValue(values.company_code) + "')";
							odbcDataReader = dbconn.GetDataReader(msSQL, "", null, null, "Log");
							if (odbcDataReader.Read() == true)
							{
								res.token = tokenvalue;
								res.institution_gid = odbcDataReader["institution_gid"].ToString();
								res.c_code = values.company_code;
								res.message = "Login Successfully";
								res.dashboard_flag = "Institution";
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
						res.message = "Activate the Institution for the customer";
					}
				}
				else
				{
					res.message = "Company code can't be empty";
				}
			}
			catch (Exception e)
			{

				res.message = e.Message.ToString();

			}
			return Request.CreateResponse(HttpStatusCode.OK, res);
		}

		/// <summary>
		/// Posts a password grant as form fields to the protocol and token_domain app settings plus
		/// "/StoryboardAPI/token", blocks on .Result, and returns the raw body for the caller to
		/// parse.
		/// </summary>
		public string Token(string customer_code, string password, string company_code = null)
		{
			var pairs = new List<KeyValuePair<string, string>>{
			new KeyValuePair<string, string>( "grant_type", "password" ),
			new KeyValuePair<string, string>( "username", customer_code ),
			new KeyValuePair<string, string>( "Password", password ),
			new KeyValuePair<string, string>("Scope", company_code),
			new KeyValuePair<string, string>("RouterPrefix", "api/InstitutionUserLogin")
		};
			using (var client = new HttpClient())
			{
				domain = ConfigurationManager.AppSettings["token_domain"];
				string host = System.Web.HttpContext.Current.Request.Url.Host;
				if (host == "localhost")
				{
					// SecurityProtocol is process-wide, so this sets the TLS versions for every
					// outbound connection, not only this one.
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
					var response = client.PostAsync(System.Configuration.ConfigurationManager.AppSettings["protocol"].ToString() + domain + "/StoryboardAPI/token", new FormUrlEncodedContent(pairs)).Result;
					return response.Content.ReadAsStringAsync().Result;
				}
				else
				{
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
					var response = client.PostAsync(System.Configuration.ConfigurationManager.AppSettings["protocol"].ToString() + domain + "/StoryboardAPI/token", new FormUrlEncodedContent(pairs)).Result;
					return response.Content.ReadAsStringAsync().Result;
				}
			}
		}
		ems.utilities.Functions.dbconn objdbconn = new ems.utilities.Functions.dbconn();
		ems.utilities.Functions.cmnfunctions objcmnfunctions = new ems.utilities.Functions.cmnfunctions();

		[HttpPost]
		[ActionName("verifypassword")]
		public HttpResponseMessage verifypassword(PostUserLogin values)
		{
			msSQL = "select forgot_code from  `" + SqlName(values.company_code) + "`.bsb_mst_tinstitution  where email_id='" + SqlValue(values.email_id) + "'";
			string forgot_code = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
			// forgot_code: the mailed OTP, a '-' added for each wrong code (the fifth voids it); once verified a '+' marks it for submitforgot, which clears it.
			if (!string.IsNullOrEmpty(forgot_code) && forgot_code.TrimEnd('-') == values.code)
			{
				// The match is made after trimming dashes, so stored "482913--" accepts "482913".
				// The where clause adds '+' only once; a marked "482913+" no longer trims to the
				// digits, so later attempts fall to the else branch.
				objdbconn.ExecuteNonQuerySQL("update `" + SqlName(values.company_code) + "`.bsb_mst_tinstitution set forgot_code = concat(forgot_code, '+') where email_id = @email_id and forgot_code not like '%+'", new MySqlParameter("@email_id", values.email_id));
				values.status = true;
				values.message = "OTP Verified Successfully";
				return Request.CreateResponse(HttpStatusCode.OK, values);
			}
			else
			{
				// The regexp matches only digits followed by dashes, so a marked or cleared code
				// is left alone; "482913----" with one more miss becomes null.
				objdbconn.ExecuteNonQuerySQL("update `" + SqlName(values.company_code) + "`.bsb_mst_tinstitution set forgot_code = if(forgot_code like '%----', null, concat(forgot_code, '-')) where email_id = @email_id and forgot_code regexp '^[0-9]+-*$'", new MySqlParameter("@email_id", values.email_id));
				values.status = false;
				values.message = "Invalid OTP";
				return Request.CreateResponse(HttpStatusCode.OK, values);
			}
		}

		[HttpPost]
		[ActionName("forgormailtrigger")]
		public HttpResponseMessage forgormailtrigger(PostUserForgotinstitution values)
		{
			PostUserForgotinstitution objresult = new PostUserForgotinstitution();
			try
			{
				string msSQL;
				string id = null, upasswordhash = null, to_mail = null;

				msSQL = "SELECT email_id,institution_gid FROM `" + SqlName(values.companyid) + "`.bsb_mst_tinstitution WHERE email_id = '" + SqlValue(values.email_id) + "'";
				using (MySqlDataReader odbcDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log"))
				{

					if (odbcDataReader.Read())
					{
						// upasswordhash holds the row's email and becomes the only recipient; with
						// no row, the reply is sent before any code is made.
						upasswordhash = odbcDataReader["email_id"].ToString();
						id = odbcDataReader["institution_gid"].ToString();
					}
					else
					{
						objresult.status = false;
						objresult.message = "Email Cannot Exist";
						return Request.CreateResponse(HttpStatusCode.OK, objresult);
					}
				}
				int otp;
				using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
				{
					byte[] bytes = new byte[4];
					rng.GetBytes(bytes);
					// Four random bytes as an unsigned integer mod 900000, plus 100000, give
					// 100000 to 999999, always six digits; e.g. 1234567 % 900000 = 334567, giving
					// 434567.
					otp = 100000 + (int)(BitConverter.ToUInt32(bytes, 0) % 900000);
				}

				// Storing a new code overwrites any earlier code and its marks, restarting the
				// attempt count.
				msSQL = "update `" + SqlName(values.companyid) + "`.bsb_mst_tinstitution set forgot_code=" + otp + " where institution_gid='" + SqlValue(id) + "'";
				int n = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

				// Prepare the email body
				string emailBody = "<p>Dear " + to_mail + ",</p><p>Please use the verification code below to sign in.</p>" +
					"<table style=\"font-family: Arial, sans-serif; border-collapse: collapse; width: 50%;\">" +
					"<tr><td style=\"padding: 10px; border: 1px solid #ccc;\"><b>" + otp + "</b></td></tr></table>" +
					"<p>If you didn’t request this, you can ignore this email.</p><p>Thanks,</p><p>Best regards,<br> Ralmemex Support Team</p>";

				MdlSendMail objMail = new MdlSendMail();
				objMail.subject = "Verification code";
				objMail.body = emailBody;


				string emailRecipient = upasswordhash;
				if (!string.IsNullOrEmpty(emailRecipient))
				{
					objMail.to_mail = new string[] { emailRecipient };
				}
				else
				{
					throw new InvalidOperationException("Email list is empty.");
				}


				// The unqualified table reads the sender address from the connection's default
				// database, not the company schema.
				msSQL = "SELECT company_mail FROM adm_mst_tcompany ";

				objMail.from_mail = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");

				result1 objresult2 = new result1();

				objresult2 = objcmnfunctions.sendMail(objMail);

				// Only sendMail's status decides the reply; the stored code remains even when the
				// mail fails.
				if (objresult2.status == true)
				{
					objresult.status = true;
					objresult.message = "The OTP has been sent to your email";
				}
				else
				{
					objresult.status = false;
					objresult.message = "Failed to send the OTP. Please try again";
				}
			}
			catch (Exception e)
			{
				// Errors, including the empty-recipient exception, return their message with
				// status unset.
				objresult.message = "Error: " + e.Message;
			}
			return Request.CreateResponse(HttpStatusCode.OK, objresult);
		}
		[HttpPost]
		[ActionName("submitforgot")]
		public HttpResponseMessage submitforgot(PostUserForgot values)
		{
			PostUserForgot res = new PostUserForgot();
			// The like '%+' condition allows the update only after verifypassword marked the code,
			// and clearing forgot_code makes that mark single-use.
			msSQL = " update `" + SqlName(values.companyid) + "`.bsb_mst_tinstitution set  password = '" + SqlValue(objcmnfunctions.ConvertToAscii(values.forgot_pwd)) + "', passwordtext = '" + SqlValue(values.forgot_pwd) + "', forgot_code = null where email_id='" + SqlValue(values.email_id) + "' and forgot_code like '%+'  ";
			int passlog = objdbconn.ExecuteNonQuerySQLForgot(msSQL, "", null, null, "Log");
			// Only exactly one updated row counts as success; zero means no verified code exists
			// for that email.
			if (passlog == 1)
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
	}
}
