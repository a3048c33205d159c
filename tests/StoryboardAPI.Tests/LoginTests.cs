/*
 * Exercises four login controllers through one table of roles. Each role gives its action names,
 * field prefix, user table, inactive message and the SQL that seeds a user. NewUser fills that SQL
 * and returns gid and email, and Login posts the role's field-prefixed body, with an optional Host
 * header. The forgot-password tests run one fixed sequence against a single user: send the OTP,
 * read it from the mail or the row, verify it, then set the password. Each step rests on the state
 * the one before left stored.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Jobs 40 and 41: the four logins with a bearer token from /StoryboardAPI/token, and the forgotten-password OTP mail.</summary>
    public class LoginTests
    {
        class Role
        {
            /// <summary>
            /// Login and Forgot are action names appended to the controller, and Field prefixes the
            /// request keys and the returned gid. Table is where email, token and forgot_code are
            /// read, Inactive is the expected refusal text, and Rows is the seeding SQL.
            /// </summary>
            public string Login, Forgot, Field, Table, Inactive, Rows;
        }

        // Rows: {i} a new institution, {g} the user's gid, {e} email, {p} stored password, {s} the user's status.
        static readonly Dictionary<string, Role> Roles = new Dictionary<string, Role>
        {
            ["Actualbuyerlogin"] = new Role { Login = "buyerlogin", Forgot = "forgotmailtrigger", Field = "buyer", Table = "bsb_mst_tbuyerlogindtl", Inactive = "Buyer Login is Inactive",
                Rows = "insert into bsb_mst_tinstitution (institution_gid, status) values ('{i}','Y'); insert into bsb_mst_tanchorsupplier (anchorsupplier_gid, institution_gid, status) values ('{i}','{i}','Y');"
                     + "insert into bsb_mst_tbuyerlogindtl (buyer_gid, email_id, password) values ('{g}','{e}','{p}'); insert into bsb_mst_tanchorsuppliertagbuyer (buyer_gid, anchorsupplier_gid, status) values ('{g}','{i}','{s}')" },
            ["Buyerlogin"] = new Role { Login = "BuyerUserLogin", Forgot = "forgormailtrigger", Field = "anchorbuyer", Table = "bsb_mst_tanchorbuyer", Inactive = "Anchor Buyer Login is Inactive",
                Rows = "insert into bsb_mst_tinstitution (institution_gid, status) values ('{i}','Y'); insert into bsb_mst_tanchorbuyer (anchorbuyer_gid, institution_gid, email_id, password, status) values ('{g}','{i}','{e}','{p}','{s}')" },
            ["Institutionlogin"] = new Role { Login = "InstitutionUserLogin", Forgot = "forgormailtrigger", Field = "institution", Table = "bsb_mst_tinstitution", Inactive = "Activate the Institution for the customer",
                Rows = "insert into bsb_mst_tinstitution (institution_gid, email_id, password, status) values ('{g}','{e}','{p}','{s}')" },
            ["Supplierlogin"] = new Role { Login = "SupplierUserLogin", Forgot = "forgormailtrigger", Field = "anchorsupplier", Table = "bsb_mst_tanchorsupplier", Inactive = "Anchor Supplier login is Inactive",
                Rows = "insert into bsb_mst_tinstitution (institution_gid, status) values ('{i}','Y'); insert into bsb_mst_tanchorsupplier (anchorsupplier_gid, institution_gid, email_id, password, status) values ('{g}','{i}','{e}','{p}','{s}')" },
        };

        /// <summary>A new user of the role with the password (stored as its character codes); returns gid and email.</summary>
        static string[] NewUser(Role role, string password, string status = "Y")
        {
            // The email is built from the gid, so each user's address is unique and their mail can
            // be found by it.
            string gid = Site.NewId("BU"), email = gid.ToLower() + "@login.test";
            // Every placeholder is replaced wherever it occurs, and a fresh institution id is
            // drawn on each call. The password is stored as its decimal character codes run
            // together, e.g. "Ab" becomes "6598".
            Site.Exec(role.Rows.Replace("{i}", Site.NewId("BI")).Replace("{g}", gid).Replace("{e}", email)
                .Replace("{p}", string.Concat(password.Select(c => (int)c))).Replace("{s}", status));
            return new[] { gid, email };
        }

        static JObject Login(string controller, string email, string password, string company = Site.Shop, string host = null)
        {
            var field = Roles[controller].Field;
            // e.g. Supplierlogin sends anchorsupplier_emailid and anchorsupplier_password.
            var body = new Dictionary<string, string> { ["company_code"] = company, [field + "_emailid"] = email, [field + "_password"] = password };
            // With a host, the request goes through PostWith, which gives it that Host header;
            // otherwise it is a plain post.
            return host == null ? Site.Post(controller + "/" + Roles[controller].Login, body) : Site.PostWith(controller + "/" + Roles[controller].Login, body, Site.Shop, "Host", host);
        }

        [Theory]
        [InlineData("Actualbuyerlogin")]
        [InlineData("Buyerlogin")]
        [InlineData("Institutionlogin")]
        [InlineData("Supplierlogin")]
        public void LoginGivesBearerTokenAndGidWrongPasswordIsRefused(string controller)
        {
            var role = Roles[controller];
            var user = NewUser(role, "Right@1");

            // A request that reached the site under its public name (through a proxy) still takes the token from the site itself.
            var proxied = Login(controller, user[1], "Right@1", host: "api.storyboard.example");
            var answer = Login(controller, user[1], "Right@1");
            // The failed attempt comes last, so the stored token checked below must survive it.
            var wrong = Login(controller, user[1], "Wrong@1");

            Assert.True((bool)proxied["status"], (string)proxied["message"]);
            Assert.True((bool)answer["status"], (string)answer["message"]);
            Assert.Equal(user[0], (string)answer[role.Field + "_gid"]);
            // "Bearer " followed by 43 base64url characters, the unpadded length of 32 bytes.
            Assert.Matches("^Bearer [A-Za-z0-9_-]{43}$", (string)answer["token"]);
            // The token returned must be the one saved on the user's row.
            Assert.Equal((string)answer["token"], Site.Scalar("select token from " + role.Table + " where email_id='" + user[1] + "'"));
            Assert.False((bool)wrong["status"]);
            Assert.Equal("Invalid Credentials", (string)wrong["message"]);
            Assert.Null((string)wrong["token"]);
        }

        [Theory]
        [InlineData("Actualbuyerlogin")]
        [InlineData("Buyerlogin")]
        [InlineData("Institutionlogin")]
        [InlineData("Supplierlogin")]
        public void ForgotPasswordMailsAnOtpAndTheNewPasswordLogsIn(string controller)
        {
            var role = Roles[controller];
            var user = NewUser(role, "Old@1");

            // Sent before any OTP exists, so it must fail.
            var early = Site.Post(controller + "/submitforgot", new { companyid = Site.Shop, email_id = user[1], forgot_pwd = "Early@2" });
            var empty = Site.Post(controller + "/verifypassword", new { company_code = Site.Shop, email_id = user[1], code = "" });
            var sent = Site.Post(controller + "/" + role.Forgot, new { companyid = Site.Shop, email_id = user[1] });
            // Single requires that exactly one mail reached this address.
            var mail = Site.Mails(user[1]).Single();
            // The OTP is the six digits in bold in the mail body.
            string otp = Regex.Match((string)mail["html"], @"<b>(\d{6})</b>").Groups[1].Value;
            string stored = Site.Scalar("select forgot_code from " + role.Table + " where email_id='" + user[1] + "'");
            // Picks a wrong code that differs from the real one whatever the real one is.
            var mistyped = Site.Post(controller + "/verifypassword", new { company_code = Site.Shop, email_id = user[1], code = otp == "123456" ? "654321" : "123456" });
            var verified = Site.Post(controller + "/verifypassword", new { company_code = Site.Shop, email_id = user[1], code = otp });
            var changed = Site.Post(controller + "/submitforgot", new { companyid = Site.Shop, email_id = user[1], forgot_pwd = "New@2" });
            // The same OTP is tried again after the password change and must fail.
            var again = Site.Post(controller + "/verifypassword", new { company_code = Site.Shop, email_id = user[1], code = otp });
            var resubmit = Site.Post(controller + "/submitforgot", new { companyid = Site.Shop, email_id = user[1], forgot_pwd = "Later@3" });

            // No password is set before an OTP was verified, and an empty code verifies nothing.
            Assert.Equal("Error Occur While Updating Forgot Password", (string)early["message"]);
            Assert.False((bool)empty["status"]);
            Assert.Equal("The OTP has been sent to your email", (string)sent["message"]);
            Assert.Equal("support@storyboard.local", (string)mail["from"][0]["address"]);
            Assert.Equal("Verification code", (string)mail["subject"]);
            // The mailed code and the stored forgot_code must match.
            Assert.Equal(otp, stored);
            // A mistyped code is refused without the answer telling the right one.
            Assert.False((bool)mistyped["status"]);
            Assert.Null((string)mistyped["email"]);
            Assert.Equal("OTP Verified Successfully", (string)verified["message"]);
            Assert.Equal("Password Updated Successfully", (string)changed["message"]);
            // The OTP is used once.
            Assert.False((bool)again["status"]);
            Assert.Equal("Error Occur While Updating Forgot Password", (string)resubmit["message"]);
            // Only the new password logs in; the old one is refused.
            Assert.True((bool)Login(controller, user[1], "New@2")["status"]);
            Assert.Equal("Invalid Credentials", (string)Login(controller, user[1], "Old@1")["message"]);
        }

        [Theory]
        [InlineData("Actualbuyerlogin")]
        [InlineData("Buyerlogin")]
        [InlineData("Institutionlogin")]
        [InlineData("Supplierlogin")]
        public void FiveWrongCodesVoidTheOtp(string controller)
        {
            var user = NewUser(Roles[controller], "Right@1");
            Site.Post(controller + "/" + Roles[controller].Forgot, new { companyid = Site.Shop, email_id = user[1] });
            // The OTP is read from the row, so no mail is needed.
            string otp = Site.Scalar("select forgot_code from " + Roles[controller].Table + " where email_id='" + user[1] + "'");

            // Sends the five six-digit codes after the OTP, wrapping past 999999 to 100000, so
            // none equals it; e.g. OTP 999998 gives 999999, then 100000, 100001, 100002 and
            // 100003.
            for (int i = 0; i < 5; i++)
                Site.Post(controller + "/verifypassword", new { company_code = Site.Shop, email_id = user[1], code = (100000 + (int.Parse(otp) - 100000 + 1 + i) % 900000).ToString() });
            // After five wrong tries even the right code fails.
            var answer = Site.Post(controller + "/verifypassword", new { company_code = Site.Shop, email_id = user[1], code = otp });

            Assert.False((bool)answer["status"]);
        }

        [Theory]
        [InlineData("Actualbuyerlogin")]
        [InlineData("Buyerlogin")]
        [InlineData("Institutionlogin")]
        [InlineData("Supplierlogin")]
        public void InactiveUserIsRefusedBeforeAnyToken(string controller)
        {
            var role = Roles[controller];
            // "N" lands in the role's status column, which for Actualbuyerlogin is on the buyer's
            // supplier tag.
            var user = NewUser(role, "Right@1", "N");

            var answer = Login(controller, user[1], "Right@1");

            Assert.False((bool)answer["status"]);
            Assert.Equal(role.Inactive, (string)answer["message"]);
            // ifnull turns a null token into "", so a token never set and an empty one both pass.
            Assert.Equal("", Site.Scalar("select ifnull(token,'') from " + role.Table + " where email_id='" + user[1] + "'"));
        }

        [Fact]
        public void UnknownCompanyCodeIsRefused()
        {
            var buyer = NewUser(Roles["Actualbuyerlogin"], "Right@1");
            var institution = NewUser(Roles["Institutionlogin"], "Right@1");

            // The buyer's pre-checks fail open on the missing database; the token endpoint then refuses the grant.
            Assert.Equal("Invalid Credentials", (string)Login("Actualbuyerlogin", buyer[1], "Right@1", "nosuchshop")["message"]);
            // With an unknown company code the institution login answers with its inactive
            // message.
            Assert.Equal("Activate the Institution for the customer", (string)Login("Institutionlogin", institution[1], "Right@1", "nosuchshop")["message"]);
            var forgot = Site.Post("Actualbuyerlogin/forgotmailtrigger", new { companyid = "nosuchshop", email_id = buyer[1] });
            Assert.False((bool)forgot["status"]);
            // The failure comes back as a message that starts with "Error: ".
            Assert.StartsWith("Error: ", (string)forgot["message"]);
        }

        [Fact]
        public void WrongOtpIsNotVerified()
        {
            var user = NewUser(Roles["Supplierlogin"], "Right@1");
            Site.Post("Supplierlogin/forgormailtrigger", new { companyid = Site.Shop, email_id = user[1] });
            string otp = Site.Scalar("select forgot_code from bsb_mst_tanchorsupplier where email_id='" + user[1] + "'");

            // Same pick as above: a code that always differs from the real one.
            var answer = Site.Post("Supplierlogin/verifypassword", new { company_code = Site.Shop, email_id = user[1], code = otp == "123456" ? "654321" : "123456" });

            Assert.False((bool)answer["status"]);
            Assert.Equal("Invalid OTP", (string)answer["message"]);
        }
    }
}
