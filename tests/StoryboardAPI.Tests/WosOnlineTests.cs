/*
 * Drives the WosOnline endpoints end to end against the demo database. Orders are placed through
 * CashOnDeliveryonlineorder with a random customer phone, then later steps such as payment mode,
 * links, tracking and my-orders are posted with the returned order_gid. Results are read from the
 * HTTP answer, from rows in the shop and common databases, and from the requests the program made
 * to outside services, found by a distinctive text such as the phone, gid or order number. Work
 * the program does after answering is awaited through Site.ScalarWhen and Site.Sent, which poll
 * for about ten seconds.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Jobs 1 to 9: WhatsApp orders and payments through api/WosOnline, and the rules they rest on.</summary>
    public class WosOnlineTests
    {
        // The demo branch HBRM0080 (db/demo.sql): pincodes 600017 at 45 and 600040 at 60, default delivery 40,
        // Razorpay split with addon1 0.05, manager +919800000021, owner +919800000022, Petpooja and EposNow keys.
        const string Branch = "HBRM0080", Commondb = "meltabex";
        /// <summary>
        /// Shared by all tests of the class; Random isn't thread-safe, hence the lock in Phone.
        /// </summary>
        static readonly Random random = new Random();

        static string Phone()
        {
            // Next's upper bound is exclusive, so this gives +9197 and eight digits; since checks
            // search messages, mails and myorders rows by phone, a random one keeps tests apart.
            lock (random) return "+9197" + random.Next(10000000, 99999999);
        }

        // 2 x Masala Dosa at 80 and 1 x Filter Coffee at 25.5: 185.50 of items.
        static JObject Order(string phone, string pin = "600017", string type = "DELIVERY", string pincodeBase = "Y", string currency = "INR", string branch = Branch)
        {
            // Items come to 2 × 80 + 25.5 = 185.50; pin 600017 adds 45 for 230.50 and 600040 adds
            // 60 for 245.50, while pincode_base N takes the branch default instead.
            return Site.Post("WosOnline/CashOnDeliveryonlineorder", new
            {
                c_code = Site.Shop, branch_gid = branch, contactperson_name = "Ravi", customer_phone = phone, order_type = type, order_instructions = "Less spicy",
                address_line1 = "12 Usman Road", city = "Chennai", state = "Tamil Nadu", pin_code = pin, pincode_base = pincodeBase,
                product_list = new[]
                {
                    new { branch2product_gid = "BPRO0001", p_amount = "80", p_qty = 2, currencyCode = currency },
                    new { branch2product_gid = "BPRO0002", p_amount = "25.5", p_qty = 1, currencyCode = currency },
                },
            });
        }


        static JArray PostArray(string controllerAction, object body)
        {
            var content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            // FetchNearbyPlacePincodes answers with a JSON array, which the JObject.Parse in
            // Site.Post would reject; this post sends no c_code header.
            return JArray.Parse(new HttpClient().PostAsync(Site.Api + controllerAction, content).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>As Fnazurestorage.EncryptData: AES-256 with the SHA-256 of appSetting TokenEncryptionKey, the IV first.</summary>
        static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // A 32-byte SHA-256 digest as key selects AES-256; mode and padding stay the Aes
                // defaults, CBC with PKCS7.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("wos-local-token-key"));
                byte[] data = Encoding.UTF8.GetBytes(text);
                // Aes.Create makes a fresh random IV each time, so equal texts encrypt
                // differently; the 16-byte IV goes in front of the cipher text so the receiver can
                // split it back off.
                return Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).ToArray());
            }
        }

        [Fact]
        public void CashOnDeliveryOrderIsStoredWithItsLinesDeliveryCostAndTotals()
        {
            var answer = Order(Phone());

            string gid = (string)answer["order_gid"];
            Assert.Equal("200", (string)answer["message"]);
            Assert.Equal("45", (string)answer["delivery_cost"]);
            // 230.50 = 185.50 items + 45 for pincode 600017; the address is line1, city, state and
            // pin joined with commas.
            Assert.Equal("230.50|185.50|45.00|600017|W|12 Usman Road,Chennai,Tamil Nadu,600017",
                Site.Scalar("select concat_ws('|', kot_tot_price, line_items_total, kot_delivery_charges, pincode, source, address) from otl_trn_tkot where kot_gid='" + gid + "'"));
            // Each line stores quantity × price, 2 × 80 = 160.00, ordered by product gid so the
            // joined text is stable.
            Assert.Equal("BPRO0001 2 160.00 INR,BPRO0002 1 25.50 INR",
                Site.Scalar("select group_concat(concat_ws(' ', kot_product_gid, product_quantity, product_amount, currency) order by kot_product_gid) from otl_trn_tkotdtl where kot_gid='" + gid + "'"));
        }

        [Fact]
        public void PincodeCheckAnswersFromTheBranchPincodes()
        {
            // The pin is sent with a space in it and is still found among the branch's pincodes.
            var known = Site.Post("WosOnline/onlineorderpincodecheck", new { c_code = Site.Shop, branch_gid = Branch, pin_code = "600 040" });

            Assert.True((bool)known["status"]);
            Assert.Equal("200", (string)known["message"]);
            Assert.Equal("WOS", (string)known["delivery_partner"]);
            Assert.Equal("Y", (string)known["pincode_base"]);
        }

        [Fact]
        public void OrderTypesAreTheBranchs()
        {
            var answer = Site.Post("WosOnline/Getordertypes", new { c_code = Site.Shop, branch_gid = Branch });

            // Sorted so the test doesn't depend on the order the branch's types come back in.
            Assert.Equal(new[] { "DELIVERY", "DINE-IN", "PICK UP" }, answer["ordertype_list"].Select(t => (string)t["order_type"]).OrderBy(t => t));
        }

        [Fact]
        public void PaymentModeConfirmsTheOrderAndItsThreadSendsMessagesPosOrderMailAndPush()
        {
            string phone = Phone();
            string gid = (string)Order(phone)["order_gid"];

            // The answer returns before the messages, POS order, mail and push are sent by the
            // program's thread; each is awaited below.
            var answer = Site.Post("WosOnline/updatePaymentMode", new { c_code = Site.Shop, order_gid = gid, payment_mode = "CASH ON DELIVERY" });

            Assert.True((bool)answer["status"]);
            // Polls until an SOR order_id is set, then takes the part after the space.
            string orderId = Site.ScalarWhen("select concat(order_status, ' ', order_id) from otl_trn_tkot where kot_gid='" + gid + "'", v => v.Contains(" SOR")).Split(' ')[1];
            Assert.Contains("Your Order No is *" + orderId + "*", Site.Sent("/bird/workspaces/ws-demo/channels/ch-demo/messages", phone));
            // Quoting the number makes it match the JSON string exactly and not a longer number
            // containing it.
            Assert.NotNull(Site.Sent("/messages", "\"+919800000021\"", orderId));                          // manager
            Assert.Contains("\"tpl-new-order\"", Site.Sent("/messages", "\"+919800000022\"", orderId));      // owner
            // Petpooja's payload for the order: restaurant id, order type, the 230.50 total and
            // the first line's item id and quantity.
            var pos = JObject.Parse(Site.Sent("/petpooja/save_order", orderId))["orderinfo"]["OrderInfo"];
            Assert.Equal("PPREST20|H|230.50|1001 x 2", pos["Restaurant"]["details"]["restID"] + "|" + pos["Order"]["details"]["order_type"] + "|"
                + pos["Order"]["details"]["total"] + "|" + pos["OrderItem"]["details"][0]["id"] + " x " + pos["OrderItem"]["details"][0]["quantity"]);
            // The push goes to a topic made of the shop code and branch gid, with the order number
            // in its data.
            var push = JObject.Parse(Site.Sent("/firebase/v1/projects/demo-wos/messages:send", gid))["message"];
            Assert.Equal("demo_HBRM0080 " + orderId, push["topic"] + " " + push["data"]["order_id"]);
            // All five flags read Y only once each step of the thread has run.
            Assert.Equal("Y Y Y Y Y", Site.ScalarWhen("select concat_ws(' ', payment_message, manager_message, PP_order, owner_message, mail_sent) from otl_trn_tkot where kot_gid='" + gid + "'", v => v == "Y Y Y Y Y"));
            Assert.Contains(Site.Mails("manager@demo.local"), m => ((string)m["subject"]).Contains(orderId) && ((string)m["html"]).Contains(phone));
            // The myorders row in the common database is written too, keyed by gid and phone.
            Assert.Equal(orderId + " 230.50", Site.ScalarWhen("select concat(order_id, ' ', kot_tot_price) from " + Commondb + ".otl_trn_tkotmyorders where kot_gid='" + gid + "' and customer_phone='" + phone + "'", v => v != ""));
        }

        [Fact]
        public void MyOrdersListStatusAndViewAnswerFromTheStoredOrders()
        {
            string phone = Phone();
            string gid = (string)Order(phone)["order_gid"];
            // The row is written directly so the list and status checks don't wait on a
            // confirmation thread; it sets no payment_mode, yet ONLINE is expected in the list.
            Site.Exec("insert into " + Commondb + ".otl_trn_tkotmyorders (kot_gid, currency, order_id, c_code, branch_name, kot_tot_price, customer_phone, order_type) values ('"
                + gid + "','INR','SOR1','demo','Demo Kitchen Online',230.50,'" + phone + "','DELIVERY')");

            var list = Site.Post("WosOnline/myorderlist", new { customer_phone = phone });
            var check = Site.Post("WosOnline/myorderstatuscheck", new { customer_phone = phone });
            // A fresh phone has no orders and gets 102.
            var none = Site.Post("WosOnline/myorderstatuscheck", new { customer_phone = Phone() });
            var view = Site.Post("WosOnline/viewmyorder", new { c_code = Site.Shop, kot_gid = gid });

            Assert.Equal(gid + " SOR1 230.50 ONLINE", string.Join(" ", list["order_list"].Single().Value<string>("kot_gid"), list["order_list"][0]["order_id"], list["order_list"][0]["kot_tot_price"], list["order_list"][0]["payment_mode"]));
            Assert.Equal("200", (string)check["message"]);
            Assert.Equal("102", (string)none["message"]);
            Assert.Equal("230.50 185.50 45.00", view["kot_tot_price"] + " " + view["line_items_total"] + " " + view["kot_delivery_charges"]);
            // The view answers from the stored order and its lines, with product names joined in.
            Assert.Equal(new[] { "Masala Dosa 2 160.00", "Filter Coffee 1 25.50" }, view["reorderproduct_list"].Select(p => p["product_name"] + " " + p["p_qty"] + " " + p["p_amount"]));
        }

        [Fact]
        public void TrackingGivesTheBranchAndDeliveryCoordinatesOfTheEncryptedOrder()
        {
            string gid = (string)Order(Phone())["order_gid"];
            // Delivery coordinates are set by hand; the from pair is the branch's own.
            Site.Exec("update otl_trn_tkot set latitude_to='13.0339', longitude_to='80.2619' where kot_gid='" + gid + "'");

            // Both values are sent encrypted with Encrypt; an unknown order leaves latitude_to
            // null.
            var answer = Site.Post("WosOnline/GETTracking", new { c_code = Encrypt(Site.Shop), order_id = Encrypt(gid) });
            var unknown = Site.Post("WosOnline/GETTracking", new { c_code = Encrypt(Site.Shop), order_id = Encrypt("VSOP-unknown") });

            Assert.Equal("13.0418,80.2341 -> 13.0339,80.2619", answer["latitude_from"] + "," + answer["longitude_from"] + " -> " + answer["latitude_to"] + "," + answer["longitude_to"]);
            Assert.Null((string)unknown["latitude_to"]);
        }

        [Fact]
        public void NearbyPincodesComeFromTheWosUsersAndFromThePlaceSearchAndGetpincodeStoresThem()
        {
            var users = Site.Post("WosOnline/FetchNearbyPincodes", new { address = "Usman Road, T. Nagar, Chennai, Tamil Nadu 600017, India", latitude = 13.0418, longitude = 80.2341, deliveryType = 0, distanceFilter = new { condition = ">=", from = 0, to = 10 } });
            var places = PostArray("WosOnline/FetchNearbyPlacePincodes", new { latitude = 13.0418, longitude = 80.2341, radius = 5000 });
            // Getpincode is a GET with query parameters, so the address is escaped for its '#',
            // commas and spaces.
            var stored = new HttpClient().GetAsync(Site.Api + "WosOnline/Getpincode?c_code=demo&address=" + Uri.EscapeDataString("#14, Usman Road, T. Nagar, Chennai 600017")).Result;

            Assert.Equal("WUSR0001 600017 45 30", string.Join(" ", users["message_data"].Single().Value<string>("user_gid"), users["message_data"][0]["user_pincode"], users["message_data"][0]["WOut_ET"], users["message_data"][0]["W_ET"]));
            Assert.Equal(new[] { "600017 0", "600004 3.14" }, places.Select(p => p["pincode"] + " " + p["distanceKm"]));
            Assert.Equal(HttpStatusCode.NoContent, stored.StatusCode);
            // Rounded to two places so small geocoder differences don't matter; branch_gid '' is
            // the row stored for a plain address.
            Assert.Equal("13.04,80.23", Site.Scalar("select concat(round(latitude,2), ',', round(longitude,2)) from adm_mst_tpincode where pincode_code='600017' and branch_gid=''"));   // the post office of the address itself
        }

        [Fact]
        public void SplitPaymentLinkOfAnOnlineOrderComesFromRazorpayAndGoesToTheCustomer()
        {
            string phone = Phone();
            string gid = (string)Order(phone, "600040")["order_gid"];

            var answer = Site.Post("WosOnline/OOPrimarysplitpaymentlinkrp", new { c_code = Site.Shop, order_gid = gid, currency_code = "INR" });

            Assert.True((bool)answer["status"], (string)answer["message"]);
            // 245.5 = 185.5 items + 60 for pincode 600040; estimate_total is the items alone.
            Assert.Equal("245.5 185.5", answer["kot_total_price"] + " " + answer["estimate_total"]);
            var sent = JObject.Parse(Site.Sent("/razorpay/v1/payment_links", gid));
            Assert.Equal(24550, (double)sent["amount"]);
            // 245.5 × 0.05 = 12.275 must come to 12.28 here: 245.5 − 60 − 12.28 = 173.22 → 17322;
            // precision 2 absorbs float noise from the scaling.
            Assert.Equal(17322, (double)sent["options"]["order"]["transfers"][0]["amount"], 2);   // less delivery 60 and round(245.5 * addon1 0.05, 2)
            // The link the answer returns appears quoted in the customer's WhatsApp message.
            Assert.Contains("\"" + (string)answer["payment_link"] + "\"", Site.Sent("/bird/workspaces/ws-demo/channels/ch-demo/messages", phone));
            Assert.StartsWith("plink_", Site.ScalarWhen("select payment_link from otl_trn_tkot where kot_gid='" + gid + "'", v => v.StartsWith("plink_")));
        }

        [Fact]
        public void PaymentRequestIsRaisedLinkedAnnouncedCheckedAndPaid()
        {
            string mobile = Phone();

            // paid_amount 1499.50 goes to Razorpay as 149950.
            var raised = Site.Post("WosOnline/raisepayment", new { region = "India", bussiness_ownername = "Kumar", bussiness_name = "Kumar Sweets", bussiness_mobilenumber = mobile, details = "Onboarding fee", payment_gateway = "RAZORPAY", raisedby_number = "+919800000101", paid_amount = 1499.50 });
            string gid = (string)raised["payment_gid"];
            // The link is made after the answer, so poll until payment_flag is Y; Substring(2)
            // below drops the leading "Y ".
            string link = Site.ScalarWhen("select concat(payment_flag, ' ', payment_link) from " + Commondb + ".otl_trn_tpayment where payment_gid='" + gid + "'", v => v.StartsWith("Y "));
            // Posted with the common database as c_code, checking the number that raised the
            // request.
            var allowed = Site.Post("WosOnline/paymentnumbercheck", new { mobilenumber = "+919800000101" }, Commondb);
            var paid = Site.Post("WosOnline/updatepaymentstatus", new { c_code = Commondb, payment_gid = gid });

            Assert.Equal("Record captured", (string)raised["message"]);
            Assert.Equal(149950, (double)JObject.Parse(Site.Sent("/razorpay/v1/payment_links", gid))["amount"]);
            Assert.Contains(link.Substring(2), Site.Sent("/bird/workspaces/ws-wos-common/channels/ch-wos-common/messages", mobile, "tpl-rzp-request"));
            Assert.NotNull(Site.Sent("/messages", "\"+919800000101\"", "tpl-payment-raised", mobile));
            Assert.Equal("200", (string)allowed["message"]);
            Assert.True((bool)paid["status"]);
            Assert.Equal("https://wa.me/919800000100", (string)paid["redirect_URL"]);
            // Paying sets status Paid, and the confirmation to the business number follows,
            // marking send_confirmation Y.
            Assert.Equal("Paid Y", Site.ScalarWhen("select concat(payment_status, ' ', send_confirmation) from " + Commondb + ".otl_trn_tpayment where payment_gid='" + gid + "'", v => v == "Paid Y"));
            Assert.NotNull(Site.Sent("/messages", mobile, "tpl-payment-confirm"));
        }

        [Fact]
        public void StripePaymentRequestAsksForWholePenceAndItsLinkReachesTheCustomer()
        {
            string mobile = Phone();

            var raised = Site.Post("WosOnline/raisepayment", new { region = "United Kingdom", bussiness_ownername = "Kumar", bussiness_name = "Kumar Sweets", bussiness_mobilenumber = mobile, details = "Onboarding fee", payment_gateway = "STRIPE", raisedby_number = "+919800000101", paid_amount = 149.99 });
            string gid = (string)raised["payment_gid"];
            string link = Site.ScalarWhen("select concat(payment_flag, ' ', payment_link) from " + Commondb + ".otl_trn_tpayment where payment_gid='" + gid + "'", v => v.StartsWith("Y "));

            // 149.99 becomes 14999 whole pence; the form body is percent-encoded, so it is
            // unescaped before the brackets can match.
            Assert.Contains("[unit_amount]=14999&", Uri.UnescapeDataString(Site.Sent("/stripe/v1/payment_links", gid)));
            Assert.StartsWith("Y plink_", link);
            Assert.Contains(link.Substring(2), Site.Sent("/bird/workspaces/ws-wos-common/channels/ch-wos-common/messages", mobile, "tpl-stripe-request"));
        }

        // ---------- rules ----------

        [Fact]
        public void WithoutPincodeBaseTheBranchDefaultDeliveryChargeApplies()
        {
            // pincode_base N ignores pin 110001 and takes the default 40: 185.50 + 40 = 225.50.
            var answer = Order(Phone(), "110001", pincodeBase: "N");

            Assert.Equal("40", (string)answer["delivery_cost"]);
            Assert.Equal("225.50", Site.Scalar("select kot_tot_price from otl_trn_tkot where kot_gid='" + answer["order_gid"] + "'"));
        }

        [Fact]
        public void UnknownPincodeUnknownOrderAndANumberNotAllowedGetTheCodesAnswers()
        {
            // 110001 is not among the branch's pincodes, so both the check and an order with it
            // get status false and 102.
            var check = Site.Post("WosOnline/onlineorderpincodecheck", new { c_code = Site.Shop, branch_gid = Branch, pin_code = "110001" });
            var order = Order(Phone(), "110001");
            var link = Site.Post("WosOnline/OOPrimarysplitpaymentlinkrp", new { c_code = Site.Shop, order_gid = "VSOP-unknown", currency_code = "INR" });
            // A fresh number may not raise payments and gets 201.
            var number = Site.Post("WosOnline/paymentnumbercheck", new { mobilenumber = Phone() }, Commondb);

            Assert.Equal("False 102", check["status"] + " " + check["message"]);
            Assert.Equal("False 102", order["status"] + " " + order["message"]);
            Assert.Contains("Order values is 0 for the order: VSOP-unknown", (string)link["message"]);
            Assert.Equal("False 201", number["status"] + " " + number["message"]);
        }

        [Fact]
        public void StripeBranchSplitsTheCheckoutToItsAccount()
        {
            string branch = Site.NewId("HB"), phone = Phone();
            // Runs as one batch on one connection, since the temporary table only exists in that
            // session; it copies the demo branch under a new gid with STRIPE, adds an ALL account,
            // and an order whose gid is the branch gid: 300 total, 50 delivery.
            Site.Exec("create temporary table b select * from hrm_mst_tbranch where branch_gid='" + Branch + "'; update b set branch_gid='" + branch + "', payment_gateway='STRIPE', key1='sk_test_demo';"
                + "insert into hrm_mst_tbranch select * from b; drop temporary table b; insert into otl_trn_paymentlinkaccounts (account_id, branch_gid, acc_type) values ('acct_" + branch + "','" + branch + "','ALL');"
                + "insert into otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, kot_delivery_charges, customer_phone) values ('" + branch + "','" + branch + "','DELIVERY',300,50,'" + phone + "')");

            var answer = Site.Post("WosOnline/OOPrimarysplitpaymentlinkrp", new { c_code = Site.Shop, order_gid = branch, currency_code = "INR" });

            Assert.StartsWith("c/pay/cs_test_", (string)answer["payment_link"]);
            // Searches for the percent-encoded v1=<gid>& so only that field matches, not the acct_
            // id that also carries the gid.
            string sent = Uri.UnescapeDataString(Site.Sent("/stripe/v1/checkout/sessions", "v1%3D" + branch + "%26"));
            // 300 × 100 = 30000 is charged; the transfer is 15 + 50 = 65.00 → 6500.
            Assert.Contains("[unit_amount]=30000&", sent);
            Assert.Contains("[destination]=acct_" + branch + "&payment_intent_data[transfer_data][amount]=6500&", sent);   // 5 % of 300 and the delivery 50
        }

        [Fact]
        public void QwqerBranchDeliversWithinTheDistanceSetting()
        {
            // HBRM0081 decides by distance from the address text; no pin_code is sent.
            var near = Site.Post("WosOnline/onlineorderpincodecheck", new { c_code = Site.Shop, branch_gid = "HBRM0081", address = "Royapettah High Road, Mylapore, Chennai 600004" });
            var far = Site.Post("WosOnline/onlineorderpincodecheck", new { c_code = Site.Shop, branch_gid = "HBRM0081", address = "2nd Avenue, Anna Nagar, Chennai 600040" });

            Assert.Equal("True 200", near["status"] + " " + near["message"]);    // 3.1 km
            Assert.Equal("False 102", far["status"] + " " + far["message"]);    // 5.5 km, QWQER_distance 5
        }

        [Fact]
        public void PoundOrderGoesToEposNowAndAKnownManagerGetsTheItemsAsText()
        {
            // insert ignore skips the row instead of failing when it collides with one already
            // there; a manager listed in crm_smm_whatsapp is expected to get the order as plain
            // text.
            Site.Exec("insert ignore into crm_smm_whatsapp (id, displayName, branch_gid, wkey, wvalue) values ('" + Site.NewId("CT") + "','Manager','" + Branch + "','phonenumber','+919800000021')");
            // GBP items send the order to EposNow instead of Petpooja.
            string gid = (string)Order(Phone(), currency: "GBP")["order_gid"];

            Site.Post("WosOnline/updatePaymentMode", new { c_code = Site.Shop, order_gid = gid, payment_mode = "CASH ON DELIVERY" });

            // Waits until PP_order is Y before looking for the POS request.
            string orderId = Site.ScalarWhen("select order_id from otl_trn_tkot where kot_gid='" + gid + "' and PP_order='Y'", v => v != "");
            var tx = JObject.Parse(Site.Sent("/eposnow/api/v4/Transaction", orderId));
            // ServiceType 2, total 230.5, and the item ids with their quantities.
            Assert.Equal("2 230.5 1001:2,1002:1", tx["ServiceType"] + " " + tx["TotalAmount"] + " " + string.Join(",", tx["TransactionItems"].Select(i => i["ProductId"] + ":" + i["Quantity"])));
            Assert.DoesNotContain(Site.Received("/petpooja/"), r => ((string)r["body"]).Contains(orderId));
            var text = (string)JObject.Parse(Site.Sent("/messages", "\"+919800000021\"", orderId))["body"]["text"]["text"];
            Assert.Contains("2 Masala Dosa\n1 Filter Coffee", text);
        }

        [Fact]
        public void StripeCheckoutOfAPickUpOrderAsksForWholePence()
        {
            string branch = Site.NewId("HB");
            // Same branch copy as above, this time with a pick-up order of 160.70 and no delivery.
            Site.Exec("create temporary table b select * from hrm_mst_tbranch where branch_gid='" + Branch + "'; update b set branch_gid='" + branch + "', payment_gateway='STRIPE', key1='sk_test_demo';"
                + "insert into hrm_mst_tbranch select * from b; drop temporary table b; insert into otl_trn_paymentlinkaccounts (account_id, branch_gid, acc_type) values ('acct_" + branch + "','" + branch + "','ALL');"
                + "insert into otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, kot_delivery_charges, customer_phone) values ('" + branch + "','" + branch + "','PICK UP',160.70,0,'" + Phone() + "')");

            Site.Post("WosOnline/OOPrimarysplitpaymentlinkrp", new { c_code = Site.Shop, order_gid = branch, currency_code = "GBP" });

            string sent = Uri.UnescapeDataString(Site.Sent("/stripe/v1/checkout/sessions", "v1%3D" + branch + "%26"));
            // 160.70 × 100 = 16070; the transfer is the 5 % alone, 8.035 rounded to 8.04 → 804,
            // with no delivery added.
            Assert.Contains("[unit_amount]=16070&", sent);
            Assert.Contains("[transfer_data][amount]=804&", sent);   // round(160.70 * 0.05, 2)
        }

        [Fact]
        public void ASecondLinkForADiscountedOnlineOrderAsksForTheSameTotal()
        {
            string phone = Phone();
            string gid = (string)Order(phone, "600040")["order_gid"];
            // The promo and a discount of 20 are set by hand before any link is asked for.
            Site.Exec("update otl_trn_tkot set promo_code='DELIVERY', discount_amount=20 where kot_gid='" + gid + "'");

            var first = Site.Post("WosOnline/OOPrimarysplitpaymentlinkrp", new { c_code = Site.Shop, order_gid = gid, currency_code = "INR" });
            string link = Site.ScalarWhen("select ifnull(payment_link,'') from otl_trn_tkot where kot_gid='" + gid + "'", v => v != "");
            // The second call must start from the stored values and not take 20 off again, which
            // would give 205.5.
            var second = Site.Post("WosOnline/OOPrimarysplitpaymentlinkrp", new { c_code = Site.Shop, order_gid = gid, currency_code = "INR" });

            Assert.Equal("225.5 225.5", first["kot_total_price"] + " " + second["kot_total_price"]);   // 245.50 less the discount 20, once
            // Last picks the second link's request: 225.5 → 22550.
            Assert.Equal(22550, (double)JObject.Parse((string)Site.Received("/razorpay/v1/payment_links").Last(r => ((string)r["body"]).Contains(gid))["body"])["amount"]);
            // Polls until the second link has replaced the first on the row, then reads the stored
            // total.
            Assert.Equal("225.50", Site.ScalarWhen("select kot_tot_price from otl_trn_tkot where kot_gid='" + gid + "' and payment_link<>'" + link + "'", v => v != ""));
        }

        [Fact]
        public void ALinkThatFailsTellsNoExceptionText()
        {
            string branch = Site.NewId("HB");
            // An empty addon1 on the copied branch makes link generation throw.
            Site.Exec("create temporary table b select * from hrm_mst_tbranch where branch_gid='" + Branch + "'; update b set branch_gid='" + branch + "', addon1='';"
                + "insert into hrm_mst_tbranch select * from b; drop temporary table b;"
                + "insert into otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, kot_delivery_charges, customer_phone) values ('" + branch + "','" + branch + "','DELIVERY',300,50,'" + Phone() + "')");

            var answer = Site.Post("WosOnline/OOPrimarysplitpaymentlinkrp", new { c_code = Site.Shop, order_gid = branch, currency_code = "INR" });

            Assert.False((bool)answer["status"]);
            Assert.Equal("Exception occured while generating payment link", (string)answer["message"]);
        }

        [Fact]
        public void AnAddressWithABackslashOrAHashIsStoredAndGeocodedAsTyped()
        {
            var order = Site.Post("WosOnline/CashOnDeliveryonlineorder", new
            {
                c_code = Site.Shop, branch_gid = Branch, contactperson_name = "Ravi", customer_phone = Phone(), order_type = "DELIVERY",
                address_line1 = @"Flat 12\4, Usman Road", city = "Chennai", pin_code = "600017", pincode_base = "Y",
                product_list = new[] { new { branch2product_gid = "BPRO0001", p_amount = "80", p_qty = 1, currencyCode = "INR" } },
            });
            // A '#' at the start of the address still geocodes to the same 3.1 km.
            var check = Site.Post("WosOnline/onlineorderpincodecheck", new { c_code = Site.Shop, branch_gid = "HBRM0081", address = "#12, Royapettah High Road, Mylapore, Chennai 600004" });

            // No state is given, so the stored address joins line1, city and pin only, with the
            // backslash unchanged.
            Assert.Equal(@"Flat 12\4, Usman Road,Chennai,600017", Site.Scalar("select address from otl_trn_tkot where kot_gid='" + order["order_gid"] + "'"));
            Assert.Equal("True 200", check["status"] + " " + check["message"]);    // 3.1 km
        }

        [Fact]
        public void UnservedPincodeIsRefusedWhateverDeliveryCostTheOrderCarriesAndAnEmptyDefaultChargeIsNone()
        {
            string branch = Site.NewId("HB");
            // The copy has no default delivery charge at all.
            Site.Exec("create temporary table b select * from hrm_mst_tbranch where branch_gid='" + Branch + "'; update b set branch_gid='" + branch + "', default_delivery_charges=null;"
                + "insert into hrm_mst_tbranch select * from b; drop temporary table b");
            var items = new[] { new { branch2product_gid = "BPRO0001", p_amount = "80", p_qty = 2, currencyCode = "INR" }, new { branch2product_gid = "BPRO0002", p_amount = "25.5", p_qty = 1, currencyCode = "INR" } };

            // The branch's pincodes decide: delivery_cost 0 from the client doesn't get 110001
            // through.
            var unserved = Site.Post("WosOnline/CashOnDeliveryonlineorder", new { c_code = Site.Shop, branch_gid = Branch, customer_phone = Phone(), order_type = "DELIVERY", pin_code = "110001", pincode_base = "Y", delivery_cost = "0", product_list = items });
            var noDefault = Site.Post("WosOnline/CashOnDeliveryonlineorder", new { c_code = Site.Shop, branch_gid = branch, customer_phone = Phone(), order_type = "DELIVERY", pin_code = "", pincode_base = "N", product_list = items });

            Assert.Equal("False 102", unserved["status"] + " " + unserved["message"]);
            // No detail lines exist under the refused order's gid.
            Assert.Equal("0", Site.Scalar("select count(*) from otl_trn_tkotdtl where kot_gid='" + unserved["order_gid"] + "'"));
            // With pincode_base N and a null default the charge is 0.00, so the total is just the
            // items 185.50.
            Assert.Equal("True 200 0.00", noDefault["status"] + " " + noDefault["message"] + " " + noDefault["delivery_cost"]);
            Assert.Equal("185.50", Site.Scalar("select kot_tot_price from otl_trn_tkot where kot_gid='" + noDefault["order_gid"] + "'"));
        }

        [Fact]
        public void NearbySearchWithoutAPincodeFindsEachStoreCoveringTheAddressOnceAndPassesOverOneWithoutCoordinates()
        {
            string shop = Site.NewId("near"), near = Site.NewId("WU"), blank = Site.NewId("WU");
            // Rows go into dortavex_wos under a new c_code so the answer can be filtered to them:
            // one user with coordinates and one with blank ones, both at 600017, and radius rows
            // for DelType 0 at 3 km and 1 at 5 km.
            Site.Exec("insert into dortavex_wos.wos_users_details (user_gid, c_code, user_status, location, country, latitude, longitude, user_pincode, user_radius) values ('"
                + near + "','" + shop + "',1,'india','India','13.0418','80.2341',600017,2), ('" + blank + "','" + shop + "',1,'india','India','','',600017,2);"
                + "insert into dortavex_wos.which_uses_delivery (user_gid, DeliveryType, isactive_wud) values ('" + near + "',0,1), ('" + blank + "',0,1);"
                + "insert into dortavex_wos.wos_radius_setting (c_code, DelType, isactive_wrs, radius_km, WOut_ET, W_ET, P_ET) values ('" + shop + "',0,1,3,45,30,20), ('" + shop + "',1,1,5,50,35,25)");
            try
            {
                // The address carries no pincode, so coverage must come from the coordinates, a
                // few tens of metres from the near user.
                var answer = Site.Post("WosOnline/FetchNearbyPincodes", new { address = "Usman Road, T. Nagar, Chennai, India", latitude = 13.0420, longitude = 80.2345, deliveryType = 0, distanceFilter = new { condition = "<=", from = 0, to = 10 } });

                Assert.True((bool)answer["status"], (string)answer["message"]);
                // Only near, listed once, with the DelType 0 times 45 and 30; blank is passed
                // over.
                Assert.Equal(new[] { near + " 45 30" }, answer["message_data"].Where(u => (string)u["c_code"] == shop).Select(u => u["user_gid"] + " " + u["WOut_ET"] + " " + u["W_ET"]));
            }
            finally
            {
                // The rows live in a database other tests read, so they are removed even when an
                // assert fails.
                Site.Exec("delete from dortavex_wos.which_uses_delivery where user_gid in ('" + near + "','" + blank + "'); delete from dortavex_wos.wos_users_details where c_code='" + shop + "';"
                    + "delete from dortavex_wos.wos_radius_setting where c_code='" + shop + "'");
            }
        }

        [Fact]
        public void ConfirmingAgainAfterAStepFailedSendsItWithTheStoredOrderNumberAndKeepsOneMyOrdersRow()
        {
            string phone = Phone();
            string gid = (string)Order(phone)["order_gid"];
            Site.Post("WosOnline/updatePaymentMode", new { c_code = Site.Shop, order_gid = gid, payment_mode = "CASH ON DELIVERY" });
            // Waits until the first run has sent the manager message, POS order and mail.
            string orderId = Site.ScalarWhen("select order_id from otl_trn_tkot where kot_gid='" + gid + "' and manager_message='Y' and PP_order='Y' and mail_sent='Y'", v => v != "");
            // Waits for the single myorders row of the first run.
            Site.ScalarWhen("select count(*) from " + Commondb + ".otl_trn_tkotmyorders where kot_gid='" + gid + "' and customer_phone='" + phone + "'", v => v == "1");
            Site.Exec("update otl_trn_tkot set manager_message='N', PP_order='N' where kot_gid='" + gid + "'");    // the manager's message and the POS order did not go through

            // The second confirmation must redo the steps marked N with the order_id already
            // stored.
            Site.Post("WosOnline/updatePaymentMode", new { c_code = Site.Shop, order_gid = gid, payment_mode = "CASH ON DELIVERY" });

            Assert.Equal("Y Y", Site.ScalarWhen("select concat_ws(' ', manager_message, PP_order) from otl_trn_tkot where kot_gid='" + gid + "'", v => v == "Y Y"));
            // Two POS requests with the same orderID: the first run's and the retry's.
            Assert.Equal(2, Site.Received("/petpooja/save_order").Count(r => ((string)r["body"]).Contains("\"orderID\":\"" + orderId + "\"")));
            Assert.Equal(2, Site.Received("/messages").Count(r => ((string)r["body"]).Contains("\"+919800000021\"") && ((string)r["body"]).Contains(orderId + " Demo Kitchen Online")));
            // Waits the full ten seconds for any count other than 1, so a late second row would be
            // seen; it must still be 1.
            Assert.Equal("1", Site.ScalarWhen("select count(*) from " + Commondb + ".otl_trn_tkotmyorders where kot_gid='" + gid + "' and customer_phone='" + phone + "'", v => v != "1"));
        }

        [Fact]
        public void ManagerTextKeepsTheQuotesAndLineBreaksOfTheCustomersNameAndAddress()
        {
            Site.Exec("insert ignore into crm_smm_whatsapp (id, displayName, branch_gid, wkey, wvalue) values ('" + Site.NewId("CT") + "','Manager','" + Branch + "','phonenumber','+919800000021')");
            string phone = Phone();
            // The name holds double quotes and the address a line break; both must reach the
            // manager's text unchanged.
            string gid = (string)Site.Post("WosOnline/CashOnDeliveryonlineorder", new
            {
                c_code = Site.Shop, branch_gid = Branch, contactperson_name = "Ravi \"Kutty\" Kumar", customer_phone = phone, order_type = "DELIVERY",
                address_line1 = "Flat 2B, Lake View\n12 Usman Road", city = "Chennai", pin_code = "600017", pincode_base = "Y",
                product_list = new[] { new { branch2product_gid = "BPRO0001", p_amount = "80", p_qty = 2, currencyCode = "INR" } },
            })["order_gid"];

            Site.Post("WosOnline/updatePaymentMode", new { c_code = Site.Shop, order_gid = gid, payment_mode = "CASH ON DELIVERY" });

            string orderId = Site.ScalarWhen("select order_id from otl_trn_tkot where kot_gid='" + gid + "'", v => v != "");
            // JObject.Parse unescapes the JSON, so the text compares with raw quotes and line
            // breaks.
            var text = (string)JObject.Parse(Site.Sent("/messages", "\"+919800000021\"", orderId))["body"]["text"]["text"];
            Assert.Contains("Customer Name:*Ravi \"Kutty\" Kumar*\nCustomer No:*" + phone + "*\n\nAddress:*Flat 2B, Lake View\n12 Usman Road,Chennai,600017*\n\n2 Masala Dosa\n", text);
        }
    }
}
