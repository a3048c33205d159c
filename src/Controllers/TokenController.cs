/*
 * Answers the token route registered in WebApiConfig. It checks the form fields and then counts
 * rows in the role's table whose email_id and password equal the posted values. A count above zero
 * returns a freshly generated token in OAuth JSON form. Failed checks, no match and database
 * errors all end in the same 400 response.
 */
using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Cryptography;
using System.Web.Http;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// The program's own token endpoint, POST /StoryboardAPI/token (route "token"), that the login controllers' Token() call:
    /// a password grant whose username and Password (as the login encodes it) match a user of the role RouterPrefix names,
    /// in the shop database Scope names, is answered with a bearer token; anything else with 400 invalid_grant.
    /// </summary>
    [AllowAnonymous]
    public class TokenController : ApiController
    {
        dbconn objdbconn = new dbconn();

        /// <summary>
        /// Maps each login route prefix to its user table. Lookup ignores case, so
        /// API/buyeruserlogin also matches, and an unknown prefix ends in 400.
        /// </summary>
        static readonly Dictionary<string, string> roleTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "api/ActualBuyerLogin", "bsb_mst_tbuyerlogindtl" },
            { "api/BuyerUserLogin", "bsb_mst_tanchorbuyer" },
            { "api/InstitutionUserLogin", "bsb_mst_tinstitution" },
            { "api/SupplierUserLogin", "bsb_mst_tanchorsupplier" }
        };

        [HttpPost]
        public HttpResponseMessage Token(FormDataCollection values)
        {
            string table;
            // Every condition is checked before any database work: a form body exists, grant_type
            // is exactly password, Scope is non-empty, and RouterPrefix is in roleTables.
            if (values != null && values.Get("grant_type") == "password" && !string.IsNullOrEmpty(values.Get("Scope"))
                && roleTables.TryGetValue(values.Get("RouterPrefix") ?? "", out table))
            {
                try
                {
                    using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
                    {
                        connection.Open();
                        // Scope is backtick-quoted with inner backticks doubled, the table name
                        // comes only from roleTables, and the username and password are
                        // parameters.
                        MySqlCommand command = new MySqlCommand("select count(*) from `" + values.Get("Scope").Replace("`", "``") + "`." + table + " where email_id = @username and password = @password", connection);
                        command.Parameters.AddWithValue("@username", values.Get("username"));
                        command.Parameters.AddWithValue("@password", values.Get("Password"));
                        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
                        {
                            // The 32 random bytes give 44 base64 characters ending in one =.
                            // Trimming it and replacing + and / yields a 43-character URL-safe
                            // token.
                            byte[] bytes = new byte[32];
                            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                            {
                                rng.GetBytes(bytes);
                            }
                            // expires_in 86399 is one second short of 24 hours.
                            return Request.CreateResponse(HttpStatusCode.OK, new { access_token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'), token_type = "bearer", expires_in = 86399 });
                        }
                    }
                }
                catch (MySqlException ex)
                {
                    // Only MySqlException is caught; it is logged to a file named by the day, then
                    // falls through to the 400 below.
                    new cmnfunctions().LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "*****Token*****" + ex.Message, "/ErrorLog/Token/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                }
            }
            return Request.CreateResponse(HttpStatusCode.BadRequest, new { error = "invalid_grant", error_description = "The user name or password is incorrect." });
        }
    }
}
