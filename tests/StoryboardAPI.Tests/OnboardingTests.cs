/*
 * Integration tests that drive merchant onboarding through the WosOnline endpoints and then check
 * the results directly in MySQL, in blob storage, in captured mail and in captured channel
 * messages. SignUp is the usual starting point: it posts a sign-up form and, when the sign-up
 * succeeds, waits for the new shop schema and its web token. Upload and Sheet build the multipart
 * bodies and the product spreadsheet, and Decrypt opens the encrypted URL tokens so their fields
 * can be compared with the token table. Each test makes its own prefix and mobile numbers, so
 * tests share only the common tables and never each other's rows.
 */
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Jobs 10 to 18: merchant onboarding through api/WosOnline, and the rules they rest on.</summary>
    public class OnboardingTests
    {
        // The common database meltabex, its branch HBRM0100 (Bird channel ch-wos-common, owners +919800000102/103), and the
        // branch every new shop starts with (appSetting branch_value).
        const string Commondb = "meltabex", Branch = "HBRM0500", Channel = "/bird/workspaces/ws-wos-common/channels/ch-wos-common/messages";

        /// <summary>A sign-up form as Bird posts it; waits for the background task to finish the new shop (its web token).</summary>
        static JObject SignUp(string prefix, string mobile, string country = null, string name = "Kumar Sweets", string owner = "Kumar", string street = "12 Usman Road")
        {
            // The mobile number goes into both identifierValue and bussiness_mobilenumber. The
            // form fields sit under formResponse.jsonResponse, and the country is passed through
            // as given, so the default of null exercises the service's default country.
            var answer = Site.Post("WosOnline/detawoonboardform", new
            {
                message = new { channelId = "ch-wos-common" },
                identifierValue = mobile, bussiness_mobilenumber = mobile,
                formResponse = new
                {
                    jsonResponse = new
                    {
                        bussiness_nameprefix = prefix, bussiness_name = name, bussiness_ownername = owner, bussiness_email = prefix + "@shop.test",
                        bussiness_category = "Sweets", bussiness_type = "Shop", address_line1 = street, city = "Chennai", state = "Tamil Nadu", pin_code = "600017", country,
                    },
                },
            });
            // Only a successful sign-up is waited on. A refused one, such as the duplicate prefix
            // at 97, returns at once because nothing is built for it.
            if ((bool)answer["status"])
            {
                // The wait first checks that the token table exists, because counting its rows
                // before the background task has created it would make the query fail. It then
                // waits for exactly one token row, which marks the shop as finished.
                Site.ScalarWhen("select count(*) from information_schema.tables where table_schema='" + prefix + "' and table_name='otl_trn_twebtoken'", v => v == "1");
                Site.ScalarWhen("select count(*) from `" + prefix + "`.otl_trn_twebtoken", v => v == "1");
            }
            return answer;
        }

        /// <summary>
        /// Builds "+9196" followed by eight random digits, for example +919612345678, which is +91
        /// and ten digits. Next's upper bound is exclusive, so the last part runs from 10000000 to
        /// 99999998. The generator is seeded from a new Guid so that tests starting at the same
        /// moment get different numbers.
        /// </summary>
        static string Mobile()
        {
            return "+9196" + new Random(Guid.NewGuid().GetHashCode()).Next(10000000, 99999999);
        }


        /// <summary>Posts the files as a multipart form with the shop's c_code (and branch_gid), as the onboarding pages upload them.</summary>
        static JObject Upload(string controllerAction, string c_code, string branch_gid, params (string name, byte[] data)[] files)
        {
            // c_code is always sent, and branch_gid only when it is given. Every file is added
            // under the same field name "files". When no files are passed the request carries no
            // file part at all, which the test at 352 relies on.
            var form = new MultipartFormDataContent { { new StringContent(c_code), "c_code" } };
            if (branch_gid != null)
                form.Add(new StringContent(branch_gid), "branch_gid");
            foreach (var file in files)
                form.Add(new ByteArrayContent(file.data), "files", file.name);
            // Blocks on the response and parses its body as a JSON object. A body that is not JSON
            // makes Parse throw, and the test then fails with that exception.
            return JObject.Parse(new HttpClient().PostAsync(Site.Api + controllerAction, form).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>The product template of productExcelDownload (its header row in headers), filled with the rows.</summary>
        static byte[] Sheet(out string headers, params object[][] rows)
        {
            // The download endpoint returns a JSON string holding base64. Parsing it as a token
            // and casting to string removes the JSON quoting before the base64 is decoded into the
            // workbook bytes.
            byte[] template = Convert.FromBase64String((string)JToken.Parse(new HttpClient().GetStringAsync(Site.Api + "WosOnline/productExcelDownload").Result));
            using (var package = new ExcelPackage(new MemoryStream(template)))
            {
                // Only the sheet named Sheet1 is filled, since that is where the template's header
                // row is read from.
                var cells = package.Workbook.Worksheets["Sheet1"].Cells;
                // Reads the first 13 header cells and joins them with "|", so the test at 197 can
                // pin the column order that the rows below depend on.
                headers = string.Join("|", Enumerable.Range(1, 13).Select(c => cells[1, c].Text));
                // Cell indexes are 1-based and row 1 holds the headers, so rows[r][c] lands in row
                // r+2, column c+1. For example rows[0][2] ("SKU-1") goes to C2. A shorter row
                // leaves its trailing template columns empty.
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                        cells[r + 2, c + 1].Value = rows[r][c];
                return package.GetAsByteArray();
            }
        }

        /// <summary>As Fnazurestorage.DecryptData: AES-256 with the SHA-256 of appSetting TokenEncryptionKey, the IV first.</summary>
        static string Decrypt(string token)
        {
            // The token may arrive URL-escaped, so it is unescaped before base64 decoding.
            byte[] data = Convert.FromBase64String(Uri.UnescapeDataString(token));
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // The key is the SHA-256 of the key text, which gives the 32 bytes that AES-256
                // needs.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("wos-local-token-key"));
                // The first 16 bytes are the IV (one AES block), and the ciphertext starts right
                // after them. Aes.Create defaults to CBC with PKCS7 padding, which the decryptor
                // uses.
                aes.IV = data.Take(16).ToArray();
                // The plaintext is an '&'-separated list. The tests read the prefix, branch and
                // mobile from its first three fields and the token and token_gid from the fourth
                // and fifth.
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        /// <summary>
        /// Signs up once, then again with the same prefix and another number. It checks everything
        /// the first sign-up builds and that the second one is refused without adding a row.
        /// </summary>
        [Fact]
        public void SignUpBuildsTheShopsDatabaseRegistersItAndSendsItsMessagesAndTheSamePrefixExists()
        {
            string prefix = Site.NewId("ks"), mobile = Mobile();

            var answer = SignUp(prefix, mobile);
            var again = SignUp(prefix, Mobile());

            Assert.Equal("True 200", answer["status"] + " " + answer["api_message"]);
            string shopNo = (string)answer["shop_no"];
            Assert.StartsWith("SHN", shopNo);
            // The new schema must have the same number of tables as the demo schema, which shows
            // the shop database is built as a full copy.
            Assert.Equal(Site.Scalar("select count(*) from information_schema.tables where table_schema='demo'"),
                Site.Scalar("select count(*) from information_schema.tables where table_schema='" + prefix + "'"));   // one schema with the demo shop
            string db = "`" + prefix + "`.";
            Assert.Equal("Kumar Sweets " + mobile + " Kumar", Site.Scalar("select concat_ws(' ', company_name, company_phone, contact_person) from " + db + "adm_mst_tcompany where company_code='" + prefix + "'"));
            Assert.Equal("Kumar Sweets|12 Usman Road,Chennai,Tamil Nadu,600017|" + mobile, Site.Scalar("select concat_ws('|', branch_name, address1, manager_number) from " + db + "hrm_mst_tbranch where branch_gid='" + Branch + "'"));
            // The user codes come from the first letter of the prefix plus its last two
            // characters. For a prefix such as "ks7f3" that gives "kf3", with expected users
            // kf3A001 and kf3K001 in user_gid order.
            string code = prefix.Substring(0, 1) + prefix.Substring(prefix.Length - 2);
            Assert.Equal(code + "A001 " + code + "K001", Site.Scalar("select group_concat(user_code order by user_gid separator ' ') from " + db + "adm_mst_tuser"));
            Assert.Equal("Kumar Sweets", Site.Scalar("select entity_name from " + db + "adm_mst_tentity"));
            // With no country in the form, the default currency is the rupee. Compare the UK
            // sign-up at 417.
            Assert.Equal("Rs. INR", Site.Scalar("select group_concat(concat_ws(' ', symbol, currency_code)) from " + db + "crm_trn_tcurrencyexchange where default_currency='Y'"));
            Assert.NotEqual("0", Site.Scalar("select count(*) from " + db + "adm_mst_tpincode where pincode_code='600017'"));
            // The common onboarding row records the prefix with status "onboard", the returned
            // shop number and the starting branch.
            Assert.Equal(prefix + " onboard " + shopNo + " " + Branch, Site.Scalar("select concat_ws(' ', bussiness_nameprefix, Onboard_stauts, shop_no, branch_gid) from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'"));
            Assert.Contains("Database=" + prefix + ";", Site.Scalar("select connection_string from storyboard.adm_mst_tconsumerdb where company_code='" + prefix + "'"));
            Assert.Equal("Free Y Sweets", Site.Scalar("select concat_ws(' ', c.subscription_details, c.status, s.category) from talrino.adm_mst_tconsumer c join talrino.sub_mst_tdynamicdbscriptmanagement s on s.company_code=c.company_code where c.company_code='" + prefix + "'"));
            // Both owner numbers must get the sign-up notice naming the new mobile. Quoting the
            // recipient makes the match a whole JSON string value, so it cannot match a longer
            // number that contains it.
            foreach (string owner in new[] { "+919800000102", "+919800000103" })
                Assert.NotNull(Site.Sent(Channel, "\"" + owner + "\"", "tpl-signup-received", mobile));
            // The sign-up token is the row with flag 'C'. Tokens issued by shopnumbercheck carry
            // 'S' instead (157, 339).
            string token = Site.Scalar("select url_token from " + db + "otl_trn_twebtoken where mobile_number='" + mobile + "' and flag='C'");
            Assert.NotNull(Site.Sent(Channel, "\"" + mobile + "\"", "tpl-menu-url", token, shopNo));
            var parts = Decrypt(token).Split('&');
            Assert.Equal(prefix + " " + Branch + " " + mobile, string.Join(" ", parts.Take(3)));
            // The token and token_gid inside the encrypted URL token must equal the columns of the
            // row stored under that URL token.
            Assert.Equal(parts[3] + " " + parts[4], Site.Scalar("select concat(token, ' ', token_gid) from " + db + "otl_trn_twebtoken where url_token='" + token + "'"));
            // A repeated prefix is refused with api_message 201, and the check at 123 shows it
            // wrote no second onboarding row.
            Assert.Equal("False 201", again["status"] + " " + again["api_message"]);
            Assert.Equal("1", Site.Scalar("select count(*) from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'"));
        }
    

        /// <summary>
        /// Names and an address that contain apostrophes must come through unchanged in the common
        /// row, in the shop's company, branch and entity rows, and in the message variables.
        /// </summary>
        [Fact]
        public void ASignUpKeepsTheApostrophesOfItsNamesAndAddress()
        {
            string prefix = Site.NewId("ap"), mobile = Mobile(), db = "`" + prefix + "`.";

            var answer = SignUp(prefix, mobile, name: "Kumar's Sweets", owner: "D'Souza", street: "3 St. Mary's Road");

            Assert.Equal("True 200", answer["status"] + " " + answer["api_message"]);
            Assert.Equal("Kumar's Sweets|D'Souza|3 St. Mary's Road,Chennai,Tamil Nadu,600017", Site.Scalar("select concat_ws('|', bussiness_name, bussiness_ownername, bussiness_address) from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'"));
            // The comma join of the three tables is used without join conditions because the new
            // shop has one company and one entity row, and the branch is fixed by branch_gid.
            Assert.Equal("Kumar's Sweets|D'Souza|Kumar's Sweets|3 St. Mary's Road,Chennai,Tamil Nadu,600017|Kumar's Sweets", Site.Scalar("select concat_ws('|', c.company_name, c.contact_person, b.branch_name, b.address1, e.entity_name) from "
                + db + "adm_mst_tcompany c, " + db + "hrm_mst_tbranch b, " + db + "adm_mst_tentity e where b.branch_gid='" + Branch + "'"));
            Assert.NotNull(Site.Sent(Channel, "\"+919800000102\"", "tpl-signup-received", "\"Kumar's Sweets\"", mobile));
            Assert.NotNull(Site.Sent(Channel, "\"" + mobile + "\"", "tpl-menu-url", "\"D'Souza\""));
        }

        /// <summary>
        /// A shop number given by a customer returns the shop's prefix and branch together with a
        /// fresh token for that customer. checkprefix only confirms that a prefix exists.
        /// </summary>
        [Fact]
        public void ShopNumberGivesTheShopAndAWebTokenAndThePrefixIsKnown()
        {
            string prefix = Site.NewId("sn"), customer = Mobile();
            string shopNo = (string)SignUp(prefix, Mobile())["shop_no"];

            var shop = Site.Post("WosOnline/shopnumbercheck", new { text = shopNo, customer_number = customer });
            var unknownShop = Site.Post("WosOnline/shopnumbercheck", new { text = "SHN-unknown", customer_number = customer });
            var known = Site.Post("WosOnline/checkprefix", new { c_code = prefix });
            var unknown = Site.Post("WosOnline/checkprefix", new { c_code = Site.NewId("none") });

            // A known shop number reports its own prefix and the starting branch.
            Assert.Equal("True 200 " + prefix + " " + Branch, shop["status"] + " " + shop["api_message"] + " " + shop["c_code"] + " " + shop["branch_gid"]);
            string token = (string)shop["token_main"];
            var parts = Decrypt(token).Split('&');
            Assert.Equal(prefix + " " + Branch + " " + customer, string.Join(" ", parts.Take(3)));
            // The token made for a customer carries flag 'S', unlike the sign-up token.
            Assert.Equal(parts[3] + " " + parts[4] + " S", Site.Scalar("select concat_ws(' ', token, token_gid, flag) from `" + prefix + "`.otl_trn_twebtoken where url_token='" + token + "'"));
            // An unknown shop number answers with api_message 202. checkprefix reports through
            // "message" rather than "api_message" (159, 160).
            Assert.Equal("False 202", unknownShop["status"] + " " + unknownShop["api_message"]);
            Assert.Equal("True 200", known["status"] + " " + known["message"]);
            Assert.Equal("False Error Occured", unknown["status"] + " " + unknown["message"]);
        }
    

        /// <summary>
        /// An OTP is stored in the common referral table and sent to the number. Only that OTP
        /// verifies, and only once. A wrong code, a reused code, or a number with no OTP sent are
        /// all refused.
        /// </summary>
        [Fact]
        public void ReferralOtpIsSentByWhatsAppAndOnlyItVerifiesOnce()
        {
            string mobile = Mobile();

            var sent = Site.Post("WosOnline/sendotpmessage", new { mobile_no = mobile, Name = "Anita", email_id = "anita@refer.test" });
            string otp = Site.Scalar("select otp from " + Commondb + ".otl_mst_wosreferfriends where customer_phone='" + mobile + "'");
            var right = Site.Post("WosOnline/verifyotpmessage", new { mobile_no = mobile, otp });
            // The wrong code is chosen so that it can never equal the stored one. If the OTP is
            // 123456 the test sends 654321, and otherwise it sends 123456.
            var wrong = Site.Post("WosOnline/verifyotpmessage", new { mobile_no = mobile, otp = otp == "123456" ? "654321" : "123456" });
            // The same correct OTP is sent a second time and must now be refused.
            var again = Site.Post("WosOnline/verifyotpmessage", new { mobile_no = mobile, otp });
            var noneSent = Site.Post("WosOnline/verifyotpmessage", new { mobile_no = Mobile(), otp = "" });

            Assert.Equal("True Please check your WhatsApp message for OTP ch-wos-common", sent["status"] + " " + sent["message"] + " " + sent["chennal_id"]);
            // Six digits with a non-zero first digit, so 482913 matches and 048291 does not.
            Assert.Matches("^[1-9][0-9]{5}$", otp);
            Assert.NotNull(Site.Sent(Channel, "\"" + mobile + "\"", "tpl-referral-otp", "\"otp\",\"value\":\"" + otp + "\""));
            Assert.Equal("True OTP Verified Successfully!!", right["status"] + " " + right["message"]);
            Assert.Equal("False Invaild OTP", wrong["status"] + " " + wrong["message"]);
            Assert.Equal("False Invaild OTP", again["status"] + " " + again["message"]);
            Assert.Equal("False Invaild OTP", noneSent["status"] + " " + noneSent["message"]);
        }
    

        /// <summary>
        /// Fills the downloaded product template with two rows, imports it and checks the product,
        /// group, unit, tax and branch rows it creates. It then lists temporary products from the
        /// common table, deletes one and lists them again.
        /// </summary>
        [Fact]
        public void ProductTemplateIsFilledAndImportedIntoTheShopAndTheTempProductsAreListedAndDeleted()
        {
            string prefix = Site.NewId("pr"), db = "`" + prefix + "`.";
            SignUp(prefix, Mobile());
            // The values follow the header order pinned at 197. ProductCode and Product Type are
            // left blank, the second row sets a second tax, and the last value is the weight.
            byte[] sheet = Sheet(out string headers,
                new object[] { "Sweets", "", "SKU-1", "Mysore Pak", "Ghee sweet", "Box", 250, 180, 300, "", "GST 5%", "", 0.5 },
                new object[] { "Snacks", "", "SKU-2", "Kara Boondi", "Spicy", "Pack", 120, 80, 150, "", "GST 12%", "Cess 1%", 0.25 });

            var answer = Upload("WosOnline/ImportExcel", prefix, null, ("products.xlsx", sheet));

            Assert.Equal("ProductGroup*|ProductCode|SKU*|Product*|Description|ProductUnit*|ProductPrice*|CostPrice*|StrikeoutPrice*|Product Type|TaxName*|TaxName2|weight", headers);
            // The import answers before it finishes, so the test at 199 waits until the onboarding
            // status turns to "product" before reading any rows.
            Assert.Equal("True Product Add Inprogress...", answer["status"] + " " + answer["message"]);
            Assert.Equal("product", Site.ScalarWhen("select Onboard_stauts from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'", v => v == "product"));
            // Exactly one uploaded workbook, named UPLF*, must be kept under the shop's import
            // folder.
            Assert.Single(Directory.GetFiles("/tmp/StoryboardAPI/erp_documents/" + prefix + "/Wos_module/Import_Excel/Product_Details", "UPLF*.xlsx", SearchOption.AllDirectories));   // appSetting importexcelfile1
            // The second tax comes through a left join and ifnull, so a product without one shows
            // an empty field. Prices are stored with two decimals and weights with three (0.5
            // becomes 0.500), and only the last path segment of the image is compared.
            Assert.Equal(new[] { "SKU-1|Mysore Pak|Sweets|Box|250.00|180.00|300.00|0.500|GST 5%||default.png", "SKU-2|Kara Boondi|Snacks|Pack|120.00|80.00|150.00|0.250|GST 12%|Cess 1%|kara-boondi.png" },
                Site.Scalar("select group_concat(concat_ws('|', p.customerproduct_code, p.product_name, g.productgroup_name, u.productuom_name, p.mrp_price, p.cost_price, p.strike_price, p.product_weight, t.tax_name, ifnull(t1.tax_name, ''), substring_index(p.product_image, '/', -1)) order by p.customerproduct_code separator '\n') from "
                    + db + "pmr_mst_tproduct p join " + db + "pmr_mst_tproductgroup g on g.productgroup_gid=p.productgroup_gid join " + db + "pmr_mst_tproductuom u on u.productuom_gid=p.productuom_gid join "
                    + db + "acp_mst_ttax t on t.tax_gid=p.tax_gid left join " + db + "acp_mst_ttax t1 on t1.tax_gid=p.tax_gid1").Split('\n'));
            // The branch link stores the sheet's ProductPrice as whatsapp_price and the
            // StrikeoutPrice in its cost_price (250.00 and 300.00 for Mysore Pak). The tax
            // percentage is read from the tax name, so "GST 5%" gives 5.00.
            Assert.Equal("Mysore Pak 250.00 300.00 GST 5% 5.00,Kara Boondi 120.00 150.00 GST 12% 12.00", Site.Scalar("select group_concat(concat_ws(' ', p.product_name, b.whatsapp_price, b.cost_price, s.tax_name, s.tax_percentage) order by p.customerproduct_code) from "
                + db + "otl_trn_branch2product b join " + db + "pmr_mst_tproduct p on p.product_gid=b.product_gid join " + db + "acp_mst_ttaxsegment2product s on s.product_gid=p.product_gid where b.branch_gid='" + Branch + "'"));

            // Temporary products are inserted directly, with gids built from the prefix so that
            // the delete at 210 touches only this test's row.
            Site.Exec("insert into " + Commondb + ".pmr_tmp_tproduct (product_gid, product_name, productuom_name, branch_gid, product_price, c_code) values ('" + prefix + "1','Jangiri','Box','" + Branch + "',200,'" + prefix + "'),('" + prefix + "2','Laddu','Box','" + Branch + "',180,'" + prefix + "')");
            var list = Site.Post("WosOnline/Getproducttemplist", new { c_code = prefix, branch_gid = Branch });
            var deleted = Site.Post("WosOnline/Getproducttempdelete", new { product_gid = prefix + "1" });
            var after = Site.Post("WosOnline/Getproducttemplist", new { c_code = prefix, branch_gid = Branch });

            // The list response also carries the onboarding status, which is still "product" from
            // the import.
            Assert.Equal("product Jangiri 200.00,Laddu 180.00", list["Onboard_stauts"] + " " + string.Join(",", list["producttmp_list"].Select(p => p["product_name"] + " " + p["product_price"])));
            Assert.True((bool)deleted["status"]);
            Assert.Equal("Laddu", after["producttmp_list"].Single().Value<string>("product_name"));
        }
    

        /// <summary>
        /// Razorpay bank details are stored for the branch with acc_type "All" and move the
        /// onboarding to "bank". The manager's number and mail are then set on the branch with both
        /// notice flags set to Y.
        /// </summary>
        [Fact]
        public void BankAccountAndManagerAreStoredForTheShopsBranch()
        {
            string prefix = Site.NewId("bk"), db = "`" + prefix + "`.";
            SignUp(prefix, Mobile());

            var bank = Site.Post("WosOnline/bankdtladd", new { c_code = prefix, branch_gid = Branch, payment_gateway = "RAZORPAY", name = "Kumar", email = "kumar@bank.test", phone_no = "+919811100009",
                bank_name = "State Bank", bank_branch = "T Nagar", account_no = "30012345678", ifsc_code = "SBIN0000123" });
            var manager = Site.Post("WosOnline/managerdtlupdate", new { c_code = prefix, branch_gid = Branch, manager_number = "+919811100010", manager_mail = "manager@" + prefix + ".test" });

            Assert.Equal("True Bank Details Added Kumar Sweets", bank["status"] + " " + bank["message"] + " " + bank["branch_name"]);
            Assert.Equal("All Kumar kumar@bank.test State Bank T Nagar 30012345678 SBIN0000123", Site.Scalar("select concat_ws(' ', acc_type, name, email, bank_name, bank_branch, account_no, ifsc_code) from " + db + "otl_trn_paymentlinkaccounts where branch_gid='" + Branch + "'"));
            Assert.Equal("bank", Site.Scalar("select Onboard_stauts from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'"));
            Assert.Equal("True Manager Details Added", manager["status"] + " " + manager["message"]);
            Assert.Equal("+919811100010 manager@" + prefix + ".test Y Y", Site.Scalar("select concat_ws(' ', manager_number, manager_mail, msgsend_manger, confirm_mail) from " + db + "hrm_mst_tbranch where branch_gid='" + Branch + "'"));
        }
    

        /// <summary>
        /// The new partner's id is read as the highest existing type 'P' id plus one. The test then
        /// checks lookup by phone and whether a phone belongs to a registered business.
        /// </summary>
        [Fact]
        public void ChannelPartnerIsAddedWithTheNextIdAndFoundByPhoneAndARegisteredBusinessIsKnown()
        {
            string phone = Mobile(), registered = Mobile();
            // A business is registered by inserting an onboarding row straight into the common
            // table, which is enough for checkregister to find it.
            Site.Exec("insert into " + Commondb + ".otl_mst_onboardform (bussiness_nameprefix, bussiness_mobilenumber) values ('" + Site.NewId("cp") + "','" + registered + "')");
            // Prefixing "0" turns an empty result from max over no rows into 0, and otherwise
            // leaves the number unchanged ("017" parses to 17). The new partner is then expected
            // to get id 18.
            int last = int.Parse("0" + Site.Scalar("select max(partner_id) from " + Commondb + ".otl_trn_channelpartner where type='P'"));

            var added = Site.Post("WosOnline/addchannelpartner", new { partner_name = "Selvi Agencies", partner_phone = phone });
            var found = Site.Post("WosOnline/checkchannelpartner", new { partner_phone = phone });
            var notFound = Site.Post("WosOnline/checkchannelpartner", new { partner_phone = Mobile() });
            var isRegistered = Site.Post("WosOnline/checkregister", new { partner_phone = registered });
            var notRegistered = Site.Post("WosOnline/checkregister", new { partner_phone = phone });

            Assert.Equal("True 201 " + (last + 1), added["status"] + " " + added["message"] + " " + added["partner_id"]);
            Assert.Equal("Selvi Agencies U1", Site.Scalar("select concat_ws(' ', partner_name, created_by) from " + Commondb + ".otl_trn_channelpartner where partner_id=" + (last + 1) + " and type='P'"));
            Assert.Equal("True 200 Selvi Agencies " + (last + 1), found["status"] + " " + found["message"] + " " + found["partner_name"] + " " + found["partner_id"]);
            Assert.Equal("False Error Occured", notFound["status"] + " " + notFound["message"]);
            Assert.Equal("True 200", isRegistered["status"] + " " + isRegistered["message"]);
            Assert.Equal("False Error Occured", notRegistered["status"] + " " + notRegistered["message"]);
        }
    

        /// <summary>
        /// A poster stored on an onboarding row is returned with its business name as the title and
        /// with its category and country.
        /// </summary>
        [Fact]
        public void ClientPostersAreThoseOfTheOnboardedShops()
        {
            string prefix = Site.NewId("po");
            Site.Exec("insert into " + Commondb + ".otl_mst_onboardform (bussiness_nameprefix, bussiness_name, bussiness_category, country, poster) values ('" + prefix + "','Poster Bakery " + prefix + "','Bakery','India','http://posters.test/" + prefix + ".png')");

            var answer = Site.Post("WosOnline/Getclientposter", new { });

            // The poster list covers every onboarded shop, so this shop's entry is picked out by
            // its title, which is unique through the prefix.
            var poster = answer["mdlposterlist"].Single(p => (string)p["title"] == "Poster Bakery " + prefix);
            Assert.Equal("http://posters.test/" + prefix + ".png Bakery India", poster["image"] + " " + poster["category"] + " " + poster["country"]);
        }
    

        /// <summary>
        /// PAN and GST files upload to blob storage under the prefix. Their links are stored on the
        /// onboarding row, the status moves to "kyc", and both links return the exact bytes that
        /// were sent.
        /// </summary>
        [Fact]
        public void KycDocumentsGoToBlobStorageAndTheirLinksToTheOnboarding()
        {
            string prefix = Site.NewId("ky");
            Site.Exec("insert into " + Commondb + ".otl_mst_onboardform (bussiness_nameprefix, branch_gid, Onboard_stauts) values ('" + prefix + "','" + Branch + "','bank')");
            byte[] pan = Encoding.UTF8.GetBytes("PAN card of " + prefix), gst = Encoding.UTF8.GetBytes("GST certificate of " + prefix);

            var answer = Upload("WosOnline/KYCdocumentsUpload", prefix, Branch, ("PAN.png", pan), ("gst.pdf", gst));

            Assert.Equal("True KYC Updated Successfully", answer["status"] + " " + answer["message"]);
            // The three values are split on spaces, which assumes the status and both links
            // contain none.
            var row = Site.Scalar("select concat_ws(' ', Onboard_stauts, businesspan_image, businessgst_image) from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'").Split(' ');
            Assert.Equal("kyc", row[0]);
            // The link points at the local storage emulator account and carries a SAS query. The
            // stored blob name is lower case (pan.png) even though PAN.png was uploaded.
            Assert.StartsWith("http://127.0.0.1:10000/devstoreaccount1/storyboard/detawo/KYC//" + prefix + "/pan.png?sv=", row[1]);
            Assert.Equal(pan, new HttpClient().GetByteArrayAsync(row[1]).Result);
            Assert.Equal(gst, new HttpClient().GetByteArrayAsync(row[2]).Result);
        }
    

        /// <summary>
        /// Covers the agreement step: its generated text, the upload of the signed PDF, and the
        /// sending step. Sending mails the owner, posts the PDF template to the owner's number,
        /// sets the status to "confirm" and clears the shop's temporary products.
        /// </summary>
        [Fact]
        public void AgreementIsFilledSignedStoredMailedAndSentAndFinishesTheOnboarding()
        {
            string prefix = Site.NewId("ag"), mobile = Mobile(), email = prefix + "@shop.test";
            // Two statements in one call. The second one adds a temporary product so the last
            // check can show that sending the agreement removes it.
            Site.Exec("insert into " + Commondb + ".otl_mst_onboardform (bussiness_nameprefix, branch_gid, bussiness_name, bussiness_address, bussiness_ownername, bussiness_mobilenumber, bussiness_email, country, Onboard_stauts) values ('"
                + prefix + "','" + Branch + "','Kumar Sweets','12 Usman Road,Chennai','Kumar','" + mobile + "','" + email + "','India','kyc');"
                + "insert into " + Commondb + ".pmr_tmp_tproduct (product_gid, product_name, c_code) values ('" + prefix + "','Jangiri','" + prefix + "')");
            byte[] signed = Encoding.UTF8.GetBytes("%PDF- signed agreement of " + prefix);

            var metadata = Site.Post("WosOnline/wosagreementmetadata", new { c_code = prefix });
            var submitted = Upload("WosOnline/wosagreementsubmit", prefix, Branch, ("Agreement.PDF", signed));
            string url = Site.Scalar("select agreement_url from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'");
            var send = Site.Post("WosOnline/AgreementSend", new { c_code = prefix, branch_gid = Branch });

            // The expected text is built from today's date and month name plus the business name,
            // address and owner from the inserted row.
            Assert.Equal("Agreement of " + DateTime.Now.ToString("yyyy-MM-dd") + " (" + DateTime.Now.ToString("MMMM") + ") between Storyboard Technologies (WOS), 1 Mount Road, Chennai 600002, and Kumar Sweets, 12 Usman Road,Chennai, owned by Kumar: INR 4999 a month plus 18% GST. "
                + "Support +914400000100 / support@storyboard.test, 9 am to 9 pm; https://storyboard.test, login at https://storyboard.test/login. https://storyboard.test/logo.png", (string)metadata["agreement_content"]);
            Assert.Equal("True KYC Updated Successfully", submitted["status"] + " " + submitted["message"]);
            // The signed PDF is stored as agreement.pdf in lower case under the Agreement folder
            // for the prefix.
            Assert.StartsWith("http://127.0.0.1:10000/devstoreaccount1/storyboard/detawo/Agreement//" + prefix + "/agreement.pdf?sv=", url);
            Assert.Equal(signed, new HttpClient().GetByteArrayAsync(url).Result);
            Assert.True((bool)send["status"]);
            var mail = Site.Mails(email).Single();
            // The mail's sender and both cc addresses are joined in order, so a change in their
            // order also fails the test.
            Assert.Equal("WOS Onboarding Completed - Agreement Confirmation|onboarding@storyboard.test|onboarding@storyboard.test accounts@storyboard.test",
                mail["subject"] + "|" + mail["from"][0]["address"] + "|" + string.Join(" ", mail["cc"].Select(c => c["address"])));
            Assert.Contains("<p>Dear Kumar,</p><p>Welcome to WOS. Your signed agreement: <a href=\"" + url + "\">", (string)mail["html"]);
            // The pdf_url variable holds the blob link without the emulator host and account, for
            // example "storyboard/detawo/Agreement//<prefix>/agreement.pdf?sv=…".
            Assert.NotNull(Site.Sent(Channel, "\"" + mobile + "\"", "tpl-agreement-pdf", "\"pdf_url\",\"value\":\"" + url.Substring("http://127.0.0.1:10000/devstoreaccount1/".Length) + "\"", "\"value\":\"Kumar\""));
            Assert.Equal("confirm 0", Site.Scalar("select concat(Onboard_stauts, ' ', (select count(*) from " + Commondb + ".pmr_tmp_tproduct where c_code='" + prefix + "')) from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'"));
        }
    

        // ---------- rules ----------

        [Fact]
        public void AnotherOtpReplacesTheFirstAndAnotherShopTokenTheCustomersLast()
        {
            // A second OTP send replaces the first: the old code verifies only if both sends
            // happened to produce the same value. A second shop-number check by the same customer
            // leaves only the newest 'S' token.
            string mobile = Mobile(), prefix = Site.NewId("rn"), customer = Mobile();
            string sql = "select otp from " + Commondb + ".otl_mst_wosreferfriends where customer_phone='" + mobile + "'";
            Site.Post("WosOnline/sendotpmessage", new { mobile_no = mobile, Name = "Anita" });
            string first = Site.Scalar(sql);
            Site.Post("WosOnline/sendotpmessage", new { mobile_no = mobile, Name = "Anita" });
            string second = Site.Scalar(sql);
            string shopNo = (string)SignUp(prefix, Mobile())["shop_no"];

            var old = Site.Post("WosOnline/verifyotpmessage", new { mobile_no = mobile, otp = first });
            var current = Site.Post("WosOnline/verifyotpmessage", new { mobile_no = mobile, otp = second });
            Site.Post("WosOnline/shopnumbercheck", new { text = shopNo, customer_number = customer });
            var last = Site.Post("WosOnline/shopnumbercheck", new { text = shopNo, customer_number = customer });

            Assert.Equal(first == second, (bool)old["status"]);
            Assert.True((bool)current["status"]);
            // group_concat would list two tokens if the first had been kept. The one remaining
            // token must be the last one returned and expire four hours after it was created.
            Assert.Equal(last["token_main"] + " 4", Site.Scalar("select group_concat(concat(url_token, ' ', timestampdiff(hour, created_date, expiry_time))) from `" + prefix + "`.otl_trn_twebtoken where mobile_number='" + customer + "' and flag='S'"));
        }

        [Fact]
        public void ImportMakesEachGroupUnitTaxAndProductOnceAndARequestWithoutASheetIsRefused()
        {
            // Importing two products that share a group, unit and tax pair makes one row of each
            // master. Importing the same sheet again adds no products, and an upload without any
            // file is refused.
            string prefix = Site.NewId("im"), db = "`" + prefix + "`.";
            SignUp(prefix, Mobile());
            // These rows stop at twelve columns, so no weight is given, and the same tax appears
            // as both the first and the second tax.
            byte[] sheet = Sheet(out _,
                new object[] { "Sweets", "", "SKU-1", "Mysore Pak", "", "Box", 250, 180, 300, "", "GST 5%", "GST 5%" },
                new object[] { "Sweets", "", "SKU-2", "Jangiri", "", "Box", 200, 150, 240, "", "GST 5%", "GST 5%" });

            var answer = Upload("WosOnline/ImportExcel", prefix, null, ("products.xlsx", sheet));
            var none = Upload("WosOnline/ImportExcel", prefix, null);

            Assert.True((bool)answer["status"]);
            Site.ScalarWhen("select Onboard_stauts from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'", v => v == "product");
            // The status is reset to "onboard" so that the wait at 358 really waits for the second
            // import. Without the reset it would pass at once on the status left by the first
            // import.
            Site.Exec("update " + Commondb + ".otl_mst_onboardform set Onboard_stauts='onboard' where bussiness_nameprefix='" + prefix + "'");
            var again = Upload("WosOnline/ImportExcel", prefix, null, ("products.xlsx", sheet));   // the same sheet once more
            Site.ScalarWhen("select Onboard_stauts from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'", v => v == "product");
            // count(distinct tax_gid, tax_gid1) counts distinct pairs. One pair means both
            // products point at the same tax row in both columns.
            Assert.Equal("2 1 1 1", Site.Scalar("select concat_ws(' ', count(*), count(distinct productgroup_gid), count(distinct productuom_gid), count(distinct tax_gid, tax_gid1)) from " + db + "pmr_mst_tproduct"));
            // A single tax row shows that "GST 5%" used in both tax columns is created only once.
            Assert.Equal("1 1 1", Site.Scalar("select concat_ws(' ', (select count(*) from " + db + "pmr_mst_tproductgroup), (select count(*) from " + db + "pmr_mst_tproductuom), (select count(*) from " + db + "acp_mst_ttax))"));
            Assert.False((bool)none["status"]);
            Assert.True((bool)again["status"]);
        }

        /// <summary>
        /// Apostrophes in the SKU, name and description are stored as they are. Taxes of 2.5% are
        /// created with a percentage of 2.50, and the product's tax segment uses the first tax.
        /// </summary>
        [Fact]
        public void ImportTakesTheSheetsTextAsItIsAndTheFractionOfATaxRate()
        {
            string prefix = Site.NewId("it"), db = "`" + prefix + "`.";
            SignUp(prefix, Mobile());
            byte[] sheet = Sheet(out _,
                new object[] { "Pickles", "", "NANI'S-01", "Nani's Mango Pickle", "Grandma's recipe", "Jar", 150, 90, 180, "", "CGST 2.5%", "SGST 2.5%", 0.4 });

            Upload("WosOnline/ImportExcel", prefix, null, ("products.xlsx", sheet));

            Site.ScalarWhen("select Onboard_stauts from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'", v => v == "product");
            // Rows are ordered by tax name, so CGST comes before SGST.
            Assert.Equal("CGST 2.5% 2.50,SGST 2.5% 2.50", Site.Scalar("select group_concat(concat_ws(' ', tax_name, percentage) order by tax_name) from " + db + "acp_mst_ttax"));
            Assert.Equal("NANI'S-01|Nani's Mango Pickle|Grandma's recipe|150.00|90.00|180.00|CGST 2.5% 2.50", Site.Scalar("select concat_ws('|', p.customerproduct_code, p.product_name, p.product_desc, p.mrp_price, p.cost_price, p.strike_price, concat_ws(' ', s.tax_name, s.tax_percentage)) from "
                + db + "pmr_mst_tproduct p join " + db + "acp_mst_ttaxsegment2product s on s.product_gid=p.product_gid"));
        }

        /// <summary>
        /// With Stripe and the shop's own account, the secret key goes into key1 on the onboarding
        /// row, the gateway is recorded, and the status moves from "product" to "bank".
        /// </summary>
        [Fact]
        public void StripeWithItsOwnAccountKeepsItsKeyOnTheOnboarding()
        {
            string prefix = Site.NewId("st");
            Site.Exec("insert into " + Commondb + ".otl_mst_onboardform (bussiness_nameprefix, branch_gid, Onboard_stauts) values ('" + prefix + "','" + Branch + "','product')");

            var answer = Site.Post("WosOnline/bankdtladd", new { c_code = prefix, branch_gid = Branch, payment_gateway = "STRIPE", stripe_account_available = "yes", stripe_secret_key = "sk_test_" + prefix });

            Assert.Equal("True Bank Details Added", answer["status"] + " " + answer["message"]);
            Assert.Equal("bank STRIPE sk_test_" + prefix, Site.Scalar("select concat_ws(' ', Onboard_stauts, payment_gateway, key1) from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'"));
        }

        [Fact]
        public void OneKycDocumentAndAnAgreementOfAPathLikePrefixAreNotRecorded()
        {
            // A KYC upload with only one document is refused, and an agreement whose prefix holds
            // a path step is refused as an invalid prefix. Neither one changes the onboarding row.
            string prefix = Site.NewId("nr");
            Site.Exec("insert into " + Commondb + ".otl_mst_onboardform (bussiness_nameprefix, branch_gid, Onboard_stauts) values ('" + prefix + "','" + Branch + "','bank')");
            byte[] file = Encoding.UTF8.GetBytes("document of " + prefix);

            var kyc = Upload("WosOnline/KYCdocumentsUpload", prefix, Branch, ("pan.png", file));
            var agreement = Upload("WosOnline/wosagreementsubmit", "../" + prefix, Branch, ("agreement.pdf", file));

            Assert.False((bool)kyc["status"]);
            Assert.Equal("False Invalid business prefix", agreement["status"] + " " + agreement["message"]);
            // concat_ws skips NULL values, so a result of just "bank" shows that both link columns
            // stayed empty and the status stayed as inserted.
            Assert.Equal("bank", Site.Scalar("select concat_ws(' ', Onboard_stauts, businesspan_image, agreement_url) from " + Commondb + ".otl_mst_onboardform where bussiness_nameprefix='" + prefix + "'"));
        }
    

        /// <summary>
        /// A sign-up with the country set to United Kingdom echoes the country in its answer and
        /// sets the pound as the shop's default currency, instead of the rupee seen at 110.
        /// </summary>
        [Fact]
        public void ASignUpFromTheUnitedKingdomGetsTheUkMetadataWithThePound()
        {
            string prefix = Site.NewId("uk");

            var answer = SignUp(prefix, Mobile(), country: "United Kingdom");

            Assert.Equal("True United Kingdom", answer["status"] + " " + answer["country"]);
            Assert.Equal("£ GBP", Site.Scalar("select group_concat(concat_ws(' ', symbol, currency_code)) from `" + prefix + "`.crm_trn_tcurrencyexchange where default_currency='Y'"));
        }
    }
}
