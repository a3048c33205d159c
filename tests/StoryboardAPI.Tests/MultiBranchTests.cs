/*
 * Drives the multi-branch WhatsApp ordering endpoints over HTTP through Site and then reads the
 * resulting rows straight from the database to check them. Most tests first seed otl_trn_tkot
 * through Order, then post JSON bodies built by Incoming, Product or Form, and finally compare
 * pipe-joined column lists built by Row or Site.Scalar against fixed strings. Requests to outside
 * services are checked through Site.Received, and mail through Site.Mails. Each test makes its own
 * ids with Site.NewId, so tests share the demo branch setup but not their order rows.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Jobs 29 to 36: multi-branch WhatsApp ordering through api/WosINmultibranches and api/INbranchwise, and the rules
    /// they rest on.</summary>
    public class MultiBranchTests
    {
        // Demo branches: HBRM0070 Koramangala (Porter, addon1 0.10, managers, owner and mail told) serves 560038 Indiranagar in ZONE-EAST,
        // HBRM0071 Anna Nagar West (LePont, packing 10, promo) serves 600001 George Town in ZONE-NORTH, HBRM0072
        // Malleshwaram (own delivery, packing 15) serves 560034 Koramangala in ZONE-BLR. Stand-in fares: Porter 30 + 10/km, LePont 35 + 9/km.
        const string Wa = "WosINmultibranches/";
        /// <summary>
        /// Root folder for downloaded files; the stored document_path is appended to it to reach
        /// the file on disk.
        /// </summary>
        const string Files = "/tmp/StoryboardAPI/files";   // appSettings file_path

        /// <summary>
        /// Seeds a bare order row and returns its gid; kot_tot_price is items plus delivery, so
        /// Order("HBRM0070", 300, 40) stores 340 total, 300 line items and 40 delivery. A null
        /// branch writes SQL null rather than a quoted string, which leaves the endpoint under test
        /// to choose the branch.
        /// </summary>
        static string Order(string branch, double items, double delivery = 0, string type = "DELIVERY")
        {
            // The VSOP prefix matches the gids that the incoming-order endpoint issues (see
            // CatalogOrderBecomesAnOrderWithItsLinesAndTotals).
            string gid = Site.NewId("VSOP");
            // The doubles go into the SQL text through their default string form, so 40.5 is
            // written as 40.5 and the database column rounds it to two places.
            Site.Exec("insert into otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, line_items_total, kot_delivery_charges, customer_phone) values ('"
                + gid + "'," + (branch == null ? "null" : "'" + branch + "'") + ",'" + type + "'," + (items + delivery) + "," + items + "," + delivery + ",'" + Phone() + "')");
            return gid;
        }

        /// <summary>
        /// concat_ws skips NULL values, so a NULL column drops out of the result instead of leaving
        /// an empty field, and every later field moves one slot left; queries elsewhere wrap
        /// columns in ifnull when an empty slot must stay.
        /// </summary>
        static string Row(string gid, string columns) => Site.Scalar("select concat_ws('|'," + columns + ") from otl_trn_tkot where kot_gid='" + gid + "'");

        /// <summary>
        /// Builds "+9197" followed by eight zero-padded digits, for example +919700001234, so every
        /// phone has 13 characters and matches the ^\+919\d{9}$ pattern the tests assert.
        /// </summary>
        static string Phone() => "+9197" + (System.Math.Abs(System.Guid.NewGuid().GetHashCode()) % 100000000).ToString("D8");

        /// <summary>
        /// Shapes a delivered message webhook: the sender id sits under
        /// sender.participant.participantId and the message id under conversationMessageId, and
        /// meta stays null unless a catalog order is passed.
        /// </summary>
        static object Incoming(string participant, string messageId, object body, object meta = null) => new
        {
            message = new { conversationMessageId = messageId, status = "delivered", sender = new { participant = new { participantId = participant } }, body, meta }
        };

        /// <summary>
        /// Price uses exponent 0, so amount is already in rupees; Product("OB2P0071", 1, 40.5)
        /// stands for one line of 40.50.
        /// </summary>
        static object Product(string id, int quantity, double amount) => new { externalProductId = id, quantity, price = new { amount, exponent = 0, currencyCode = "INR" } };

        /// <summary>
        /// Form fields arrive under formResponse.jsonResponse; branch_gid is null unless a zone or
        /// branch action needs it.
        /// </summary>
        static object Form(string gid, string line1, string pin, string branch = null) => new
        {
            order_gid = gid,
            branch_gid = branch,
            formResponse = new { jsonResponse = new { address_line1 = line1, pin_code = pin, contactperson_name = "Ravi", contact_email = "ravi@demo.test", dayof_delivery = "Today", opt_in = true } }
        };

        /// <summary>
        /// Filters recorded channel sends by the exact substring "identifierValue":"&lt;phone&gt;",
        /// so it only finds bodies serialized without spaces around the colon.
        /// </summary>
        static JObject[] BirdMessagesTo(string phone) => Site.Received("/channels/ch-demo-inmb/messages").Where(r => ((string)r["body"]).Contains("\"identifierValue\":\"" + phone + "\"")).ToArray();

        [Fact]
        public void IncomingTextAndImageAreLoggedWithTheContactAndTheDownloadedFile()
        {
            // Each message id is fresh, so the lookups by message_id below hit only this test's
            // rows.
            string participant = Site.NewId("pt-"), text = Site.NewId("cm-"), image = Site.NewId("cm-");
            // The media URL ends in menu.png; the stored document_name and file extension are
            // checked against that name.
            string mediaUrl = Site.Outside + "bird/media/workspaces/ws-demo-inmb/messages/" + image + "/menu.png";

            // The text message and the image go to the same endpoint; only body.type differs.
            Assert.True((bool)Site.Post(Wa + "InmbWhatsAppMessage", Incoming(participant, text, new { type = "text", text = new { text = "One dosa please" } }))["status"]);
            Assert.True((bool)Site.Post(Wa + "InmbWhatsAppMessage", Incoming(participant, image, new { type = "image", image = new { images = new[] { new { mediaUrl } } } }))["status"]);

            // The branch named by appSettings INmultibranhes logs them.
            Assert.Equal("HBRM0070|" + participant + "|text|One dosa please|delivered", Site.Scalar("select concat_ws('|',branch_gid,contact_id,type,message_text,status) from crm_trn_twhatsappmessages where message_id='" + text + "'"));
            // An image message is logged with message_text "Image" rather than any caption.
            Assert.Equal("image|Image", Site.Scalar("select concat_ws('|',type,message_text) from crm_trn_twhatsappmessages where message_id='" + image + "'"));
            // The contact's phone is stored as a key/value pair keyed by the participant id, and
            // the value is checked against the same +919 pattern that Phone produces.
            Assert.Matches(@"^phonenumber\|\+919\d{9}$", Site.ScalarWhen("select concat_ws('|',wkey,wvalue) from crm_smm_whatsapp where id='" + participant + "'", v => v != ""));
            // The contact lookup call must carry the AccessKey authorization header.
            Assert.Equal("AccessKey demo-inmb-key", (string)Site.Received("/contacts/" + participant).First()["headers"]["Authorization"]);
            // The file row can appear after the post returns, so the read waits for a non-empty
            // path.
            string path = Site.ScalarWhen("select document_path from crm_trn_tfiles where message_gid='" + image + "'", v => v != "");
            // Files land under a per-participant IMAGES folder with a generated UPLF number and
            // the original extension.
            Assert.Matches("^/erp_documents/demo/WOS/IMAGES/" + participant + "/UPLF\\d+\\.png$", path);
            Assert.Equal("menu.png", Site.Scalar("select document_name from crm_trn_tfiles where message_gid='" + image + "'"));
            // Reads the saved file from disk and compares its first four bytes with the expected
            // fixed bytes, which shows the download was written rather than only recorded.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Files + path).Take(4).ToArray());
        }

        /// <summary>
        /// Turns a catalog order message into an order header plus one detail row per product.
        /// </summary>
        [Fact]
        public void CatalogOrderBecomesAnOrderWithItsLinesAndTotals()
        {
            string participant = Site.NewId("pt-"), message = Site.NewId("cm-");
            // Two lines: 2 × 120 = 240 and 1 × 40.5 = 40.50, so the expected total is 280.50.
            var meta = new { order = new { products = new[] { Product("OB2P0070", 2, 120), Product("OB2P0071", 1, 40.5) } } };

            var answer = Site.Post(Wa + "InmbincomingOrderfromWhatsApp", Incoming(participant, message, new { type = "order" }, meta));

            Assert.True((bool)answer["status"]);
            // The endpoint returns the new order's gid, which every later lookup uses.
            string gid = (string)answer["order_gid"];
            Assert.StartsWith("VSOP", gid);
            // Waits until the totals are no longer 0.00, then expects line_items_total and
            // kot_tot_price both to be 280.50, since no delivery charge is known yet.
            Assert.Equal("280.50|280.50", Site.ScalarWhen("select concat(line_items_total,'|',kot_tot_price) from otl_trn_tkot where kot_gid='" + gid + "'", v => v != "0.00|0.00"));
            // Detail rows are ordered by product gid so the expected string does not depend on
            // insert order.
            Assert.Equal("OB2P0070 120.00 2 240.00 INR,OB2P0071 40.50 1 40.50 INR", Site.Scalar("select group_concat(concat_ws(' ',kot_product_gid,kot_product_price,product_quantity,product_amount,currency) order by kot_product_gid) from otl_trn_tkotdtl where kot_gid='" + gid + "'"));
            // Source W, the sender's participant id and the message id are stored on the header,
            // with created_by U1.
            Assert.Equal("W|" + participant + "|" + message + "|U1", Row(gid, "source,contact_id,message_id,created_by"));
            Assert.Matches(@"^\+919\d{9}$", Site.ScalarWhen("select ifnull(customer_phone,'') from otl_trn_tkot where kot_gid='" + gid + "'", v => v != ""));
        }

        /// <summary>
        /// A contact with an earlier order gets that order's address, pincode and contact name
        /// copied into the new order.
        /// </summary>
        [Fact]
        public void ReturningCustomerStartsWithTheLastAddressItsDeliveryCostAndName()
        {
            string participant = Site.NewId("pt-");
            // created_date one day back makes this the contact's earlier order.
            Site.Exec("insert into otl_trn_tkot (kot_gid, contact_id, address, pincode, contactperson_name, created_date) values ('" + Site.NewId("VSOP") + "','" + participant
                + "','100 Feet Road,Bengaluru,560038','560038','Meera', now() - interval 1 day)");

            var answer = Site.Post(Wa + "InmbincomingOrderfromWhatsApp", Incoming(participant, Site.NewId("cm-"), new { type = "order" }, new { order = new { products = new[] { Product("OB2P0070", 1, 120) } } }));

            // The answer carries the earlier address and pincode and a delivery cost of 40.00 for
            // that pincode; all four fields are joined so one comparison covers them.
            Assert.Equal("100 Feet Road,Bengaluru,560038|560038|40.00|Meera", string.Join("|", answer["address"], answer["pin_code"], answer["delivery_cost"], answer["contactperson_name"]));
            // The contact name is written to the new order row, not only returned.
            Assert.Equal("Meera", Row((string)answer["order_gid"], "contactperson_name"));
        }

        /// <summary>
        /// Three form endpoints (new address, stored address, stored coordinates) must all reach
        /// the same branch and the same 89 charge.
        /// </summary>
        [Fact]
        public void DeliveryFormsPickTheServingBranchAndWriteThePorterCharge()
        {
            // Porter quotes 81.18 for the 5.1 km from Koramangala to Indiranagar; addon1 0.10 adds round(8.118) = 8: charge 89.
            string fresh = Order(null, 280), existing = Order(null, 280), located = Order("HBRM0070", 280);
            // With coordinates already on the row, the located form prices the order without
            // geocoding an address.
            Site.Exec("update otl_trn_tkot set latitude_to='12.9784', longitude_to='77.6408' where kot_gid='" + located + "'");

            // Site.Shop and the order type are passed with each form post; the third post sends
            // PICK UP, and the PICK UP type is stored on that row.
            var answer = Site.Post(Wa + "InmbDeliveryForm", Form(fresh, "100 Feet Road", "560038"), Site.Shop, "DELIVERY");
            Site.Post(Wa + "InmbExistingCustomerDeliveryform", new { order_gid = existing, address = "100 Feet Road,Bengaluru,560038", formResponse = new { jsonResponse = new { opt_in = true } } }, Site.Shop, "DELIVERY");
            Site.Post(Wa + "InmbExistingCustomerlocDeliveryform", new { order_gid = located, formResponse = new { jsonResponse = new { contactperson_name = "Ravi", opt_in = true } } }, Site.Shop, "PICK UP");

            Assert.True((bool)answer["status"], (string)answer["message"]);
            // 89 delivery plus 280 items gives 369; estimate_total stays at the item total.
            Assert.Equal("89|369|280", string.Join("|", answer["delivery_cost"], answer["kot_total_price"], answer["estimate_total"]));
            // The row keeps the addon of 8.00 (round of 10 % of the 81.18 quote) alongside the
            // 89.00 charge, and the address is stored as line one and pincode joined by a comma.
            Assert.Equal("HBRM0070|DELIVERY|369.00|89.00|8.00|560038|100 Feet Road,560038|12.9784|77.6408|Ravi|ravi@demo.test|Today|True",
                Row(fresh, "branch_gid,order_type,kot_tot_price,kot_delivery_charges,addon_charges,pincode,address,latitude_to,longitude_to,contactperson_name,contact_email,dayof_delivery,opt_in"));
            // The stored-address form geocodes to the same latitude, so the price matches the
            // fresh form's.
            Assert.Equal("HBRM0070|DELIVERY|369.00|89.00|12.9784", Row(existing, "branch_gid,order_type,kot_tot_price,kot_delivery_charges,latitude_to"));
            Assert.Equal("HBRM0070|PICK UP|369.00|89.00|Ravi", Row(located, "branch_gid,order_type,kot_tot_price,kot_delivery_charges,contactperson_name"));
            // At least one quote request must carry the configured x-api-key header.
            Assert.Contains(Site.Received("/porter/v1/get_quote"), r => (string)r["headers"]["x-api-key"] == "porter-inmb-key");
        }

        /// <summary>
        /// INbranchwise prices by the order's own branch: distance fare for a partner branch, a
        /// flat per-pincode charge plus packing for a branch that delivers itself.
        /// </summary>
        [Fact]
        public void BranchwiseDeliveryFormPricesByTheBranchsPartnerAndPincode()
        {
            // LePont: 8.7 km from Anna Nagar West to George Town, 35 + 9/km = 113.37, with its packing 10: 123.37, rounded.
            string lepont = Order("HBRM0071", 200), own = Order("HBRM0072", 200), unserved = Order("HBRM0072", 200);

            // The lepont order: 123 delivery on 200 items gives the 323.00 total checked below.
            var answer = Site.Post("INbranchwise/MB_deliveryform", Form(lepont, "Rajaji Salai", "600001"));
            Site.Post("INbranchwise/MB_deliveryform", Form(own, "80 Feet Road", "560034"));
            // HBRM0072 does not serve 600001, so this order must be refused and left unpriced.
            var refused = Site.Post("INbranchwise/MB_deliveryform", Form(unserved, "Rajaji Salai", "600001"));

            Assert.True((bool)answer["status"], (string)answer["message"]);
            Assert.Equal("323.00|123.00|600001|13.0905", Row(lepont, "kot_tot_price,kot_delivery_charges,pincode,latitude_to"));
            Assert.Equal("245.00|45.00|15.00|80 Feet Road,560034", Row(own, "kot_tot_price,kot_delivery_charges,addon_charges,address"));   // pincode 30 + packing 15
            // Code 102 marks a pincode that the order's branch does not serve; the row keeps
            // 200.00 with no delivery charge.
            Assert.Equal("102", (string)refused["message"]);
            Assert.Equal("200.00|0.00", Row(unserved, "kot_tot_price,kot_delivery_charges"));
        }

        /// <summary>
        /// The address, reverse-geocode and location-detail actions each store what the geocoding
        /// endpoint returns.
        /// </summary>
        [Fact]
        public void AddressUpdatesAndCoordinatesStoreWhatTheStandInReturns()
        {
            // Only priced starts with a branch and a 40 delivery charge, which the location-detail
            // call reads back.
            string typed = Order(null, 300), pinned = Order(null, 300), priced = Order("HBRM0070", 300, 40);

            var zone = Site.Post(Wa + "InmbupdateOrderAddress", new { order_gid = typed, address = "Rajaji Salai, George Town", pin_code = "600001" }, Site.Shop, "DELIVERY");
            // The request field is spelled longtitude, matching what the endpoint reads.
            var located = Site.Post(Wa + "Inmbgetaddressfromlatandlong", new { order_gid = pinned, latitude = "12.978", longtitude = "77.641" });
            var details = Site.Post(Wa + "Inmbgetlocdetails", new { order_gid = priced });

            // Typing a George Town address resolves to ZONE-NORTH with code 200.
            Assert.Equal("ZONE-NORTH|200", zone["zone_gid"] + "|" + zone["message"]);
            Assert.Equal("Rajaji Salai, George Town|600001|DELIVERY", Row(typed, "address,pincode,order_type"));
            // The reverse-geocoded address and pincode are returned and then stored, and the order
            // gets HBRM0070, the branch serving 560038.
            Assert.Equal("100 Feet Road, Indiranagar, Bengaluru, Karnataka 560038, India|560038|200", located["formatted_address"] + "|" + located["pincode"] + "|" + located["message"]);
            // Coordinates are stored as sent in the request, without rounding.
            Assert.Equal("HBRM0070|12.978|77.641|560038|100 Feet Road, Indiranagar, Bengaluru, Karnataka 560038, India", Row(pinned, "branch_gid,latitude_to,longitude_to,pincode,address"));
            // appSettings temppromo=Y applies the DELIVERY promo (10 % of the items) first.
            Assert.Equal("40.00|340.00|30.00|80 Feet Road, Koramangala|Koramangala|+919800000071,+919800000072|True",
                string.Join("|", details["delivery_cost"], details["kot_tot_price"], details["discount_amount"], details["address1"], details["branch_location"], details["msgsend_manger"], details["api_message"]));
        }

        /// <summary>
        /// Builds a split-payment link, a plain link, then marks the order paid and checks every
        /// confirmation channel.
        /// </summary>
        [Fact]
        public void PaymentLinksComeFromRazorpayAndAPaidOrderIsConfirmed()
        {
            string split = Order("HBRM0070", 300, 40), plain = Order("HBRM0072", 300, 50);
            // Gives the split order a contact name, an address and a fresh created_date before the
            // payment flow reads them.
            Site.Exec("update otl_trn_tkot set contactperson_name='Ravi', address='100 Feet Road,560038', created_date=now() where kot_gid='" + split + "'");
            // Two detail lines, 240 + 60, match the 300 item total seeded by Order.
            Site.Exec("insert into otl_trn_tkotdtl (kot_gid, kot_product_gid, kot_product_price, product_quantity, product_amount) values ('" + split + "','OB2P0070',120,2,240),('" + split + "','OB2P0071',60,1,60)");
            // The seeded phone is kept to find the customer's confirmation message later.
            string phone = Row(split, "customer_phone");

            var link = Site.Post(Wa + "Inmbsplitpaymentlinkrp", new { order_gid = split });
            var plainLink = Site.Post(Wa + "InmbcreatePaymentLinkRP", new { order_gid = plain });

            Assert.StartsWith("i/", (string)link["payment_link"]);
            // 300 items plus 40 delivery gives 340; estimate_total is the item total.
            Assert.Equal("340|300", link["kot_total_price"] + "|" + link["estimate_total"]);
            // Picks the last link request whose body carries v1=<gid>&, which tells this order's
            // request apart from others sent in the same run.
            var sent = JObject.Parse((string)Site.Received("/razorpay/v1/payment_links").Last(r => ((string)r["body"]).Contains("v1=" + split + "&"))["body"]);
            // Amounts are sent in paise: 340 becomes 34000, and the 40 delivery charge (4000) is
            // routed as a transfer to the branch's linked account.
            Assert.Equal("34000|acc_ALL0070|4000", sent["amount"] + "|" + sent["options"]["order"]["transfers"][0]["account"] + "|" + sent["options"]["order"]["transfers"][0]["amount"]);
            Assert.StartsWith("plink_", Site.ScalarWhen("select ifnull(payment_link,'') from otl_trn_tkot where kot_gid='" + split + "'", v => v != ""));
            // payment_id is stored with the demo company code first, then a RQST reference.
            Assert.StartsWith("demo|RQST", Row(split, "payment_id"));
            var plainSent = JObject.Parse((string)Site.Received("/razorpay/v1/payment_links").Last(r => ((string)r["body"]).Contains("v1=" + plain + "&"))["body"]);
            // The plain link asks for UPI and charges 300 + 50 = 350, sent as 35000.
            Assert.Equal("True|35000", plainSent["upi_link"] + "|" + plainSent["amount"]);
            // The callback URL ends with the company code and the INMB marker, which the payment
            // callback uses.
            Assert.EndsWith("&v2=demo&v3=INMB", (string)plainSent["callback_url"]);
            Assert.StartsWith("i/", (string)plainLink["payment_link"]);

            var paid = Site.Post(Wa + "InmbupdateOrderPayment", new { c_code = "demo", order_gid = split });

            // After payment the caller is sent to a wa.me link with the branch's number without
            // the plus.
            Assert.Equal("https://wa.me/919800000070", (string)paid["redirect_URL"]);
            // Each of the four flags turns Y once its message or mail has gone out; the read waits
            // for all of them.
            Assert.Equal("Y|Y|Y|Y", Site.ScalarWhen("select concat_ws('|',payment_message,manager_message,owner_message,mail_sent) from otl_trn_tkot where kot_gid='" + split + "'", v => v == "Y|Y|Y|Y"));
            // order_id is assigned at payment and used to find every outgoing message below.
            string orderId = Row(split, "order_id");
            Assert.Equal("PAID|CONFIRMED", Row(split, "payment_status,order_status"));
            Assert.StartsWith("SOR", orderId);
            // Exactly one channel message goes to the customer's phone, and it carries the order
            // number.
            Assert.Contains("Your Order No is *" + orderId + "*", (string)BirdMessagesTo(phone).Single()["body"]);
            // The customer's confirmation is logged as an outgoing message with status accepted.
            Assert.Equal("outgoing|accepted", Site.Scalar("select concat_ws('|',direction,status) from crm_trn_twhatsappmessages where message_text like '%" + orderId + ".%'"));
            var managers = Site.Received("/channels/ch-demo-inmb/messages").Where(r => ((string)r["body"]).Contains("Order No:*" + orderId + "*")).Select(r => JObject.Parse((string)r["body"])).ToArray();
            // Manager messages go to both numbers configured for HBRM0070, compared in sorted
            // order.
            Assert.Equal(new[] { "+919800000071", "+919800000072" }, managers.Select(m => (string)m["receiver"]["contacts"][0]["identifierValue"]).OrderBy(n => n));
            // The manager text lists each line as quantity then product name, one per line.
            Assert.Contains("2 Masala Dosa\n1 Filter Coffee", (string)managers[0]["body"]["text"]["text"]);
            // The owner message is the only template send carrying this order number.
            var owner = JObject.Parse((string)Site.Received("/channels/ch-demo-inmb/messages").Single(r => ((string)r["body"]).Contains("\"template\"") && ((string)r["body"]).Contains("\"" + orderId + "\""))["body"]);
            var mail = Site.Mails("koramangala.manager@demo.test").Single(m => ((string)m["html"]).Contains("Order #" + orderId + " "));
            Assert.Equal("New Order Arrival|orders@demo.test", mail["subject"] + "|" + mail["from"][0]["address"]);
            // The mail lists each line with its quantity and amount; 2 × 120 gives Rs.240.00.
            Assert.Contains("<td>Masala Dosa</td><td style='text-align: center;'>2</td><td style='text-align: right;'>Rs.240.00</td>", (string)mail["html"]);
            Assert.Contains("<strong>Total:</strong> Rs.340.00", (string)mail["html"]);
            // The owner template goes to the owner number, uses the owner project, and carries the
            // customer's phone as its fourth parameter.
            Assert.Equal("+919800000073|prj-owner-demo|" + phone, owner["receiver"]["contacts"][0]["identifierValue"] + "|" + owner["template"]["projectId"] + "|" + owner["template"]["parameters"][3]["value"]);

            // Resetting only manager_message makes the next payment call redo only that step.
            Site.Exec("update otl_trn_tkot set manager_message='N' where kot_gid='" + split + "'");   // as if the managers' step had failed
            Site.Post(Wa + "InmbupdateOrderPayment", new { c_code = "demo", order_gid = split });
            // Waits for the flag to come back to Y before counting sends.
            Site.ScalarWhen("select manager_message from otl_trn_tkot where kot_gid='" + split + "'", v => v == "Y");

            // Two manager sends from the first payment plus two from the repeat gives 4, all with
            // the same order number.
            Assert.Equal(4, Site.Received("/channels/ch-demo-inmb/messages").Count(r => ((string)r["body"]).Contains("Order No:*" + orderId + "*")));   // sent again with the stored number
        }

        /// <summary>
        /// For a promo branch the link charges items plus delivery less the promo, and the delivery
        /// charge still goes out as its own transfer.
        /// </summary>
        [Fact]
        public void PromoBranchLinksChargeTheDiscountedAmountAndSplitTheDelivery()
        {
            string gid = Order("HBRM0071", 300, 50);

            // HBRM0071 has a promo, so the link call applies it before creating the link.
            var link = Site.Post(Wa + "Inmbsplitpaymentlinkrp", new { order_gid = gid });

            // 300 + 50 − 30 = 320.
            Assert.Equal("30|320", link["discount_amount"] + "|" + link["kot_total_price"]);   // DELIVERY promo: 10 % of the items
            var sent = JObject.Parse((string)Site.Received("/razorpay/v1/payment_links").Last(r => ((string)r["body"]).Contains("v1=" + gid + "&"))["body"]);
            // 320 becomes 32000 paise; the 50 delivery charge is transferred as 5000.
            Assert.Equal("32000|5000", sent["amount"] + "|" + sent["options"]["order"]["transfers"][0]["amount"]);
            // The discounted total, the promo code and the discount are stored on the row.
            Assert.Equal("320.00|DELIVERY|30.00", Site.ScalarWhen("select concat_ws('|',kot_tot_price,promo_code,discount_amount) from otl_trn_tkot where kot_gid='" + gid + "'", v => v.StartsWith("320")));
            // Waits until the first link is stored so the repeat calls below see a priced order.
            Site.ScalarWhen("select ifnull(payment_link,'') from otl_trn_tkot where kot_gid='" + gid + "'", v => v != "");

            var again = Site.Post(Wa + "Inmbsplitpaymentlinkrp", new { order_gid = gid });
            var plain = Site.Post(Wa + "InmbcreatePaymentLinkRP", new { order_gid = gid });   // a second link takes the discount once

            // Both repeat calls report 30 and 320, so the stored 320 is not discounted a second
            // time.
            Assert.Equal("30|320 30|320", again["discount_amount"] + "|" + again["kot_total_price"] + " " + plain["discount_amount"] + "|" + plain["kot_total_price"]);
        }

        /// <summary>
        /// HBRM0071 names no managers, owner or mail, so only the customer is told.
        /// </summary>
        [Fact]
        public void ConfirmationGoesOutOnceAndOnlyToWhomTheBranchNames()
        {
            string gid = Order("HBRM0071", 300, 50);
            string phone = Row(gid, "customer_phone");

            Site.Post(Wa + "InmbupdateOrderPayment", new { c_code = "demo", order_gid = gid });
            string orderId = Site.ScalarWhen("select ifnull(order_id,'') from otl_trn_tkot where kot_gid='" + gid + "'", v => v != "");
            // A repeat payment call must not send the customer's confirmation again.
            Site.Post(Wa + "InmbupdateOrderPayment", new { c_code = "demo", order_gid = gid });
            // The pause leaves time for any late sends before the asserts that none went out.
            System.Threading.Thread.Sleep(1500);

            Assert.Single(BirdMessagesTo(phone));
            // Only payment_message is Y; the other three flags stay N for this branch.
            Assert.Equal(orderId + "|Y|N|N|N", Row(gid, "order_id,payment_message,manager_message,owner_message,mail_sent"));
            Assert.DoesNotContain(Site.Received("/channels/ch-demo-inmb/messages"), r => ((string)r["body"]).Contains("Order No:*" + orderId + "*"));
        }

        /// <summary>
        /// Takeaway form and branch update write onto a PICK UP order.
        /// </summary>
        [Fact]
        public void TakeawayFormAndBranchUpdateWriteTheOrder()
        {
            string gid = Order(null, 150, 0, "PICK UP");

            var form = Site.Post(Wa + "Inmbtakeawayform", new { order_gid = gid, formResponse = new { jsonResponse = new { pincode = "600001", contactperson_name = "Anu", contact_email = "anu@demo.test", order_instructions = "No onion", opt_in = true } } });
            var branch = Site.Post(Wa + "Inmbbranchupdate", new { order_gid = gid, branch_gid = "HBRM0071" });
            // An unknown branch gid gets code 206 and leaves the stored branch as it was.
            var unknown = Site.Post(Wa + "Inmbbranchupdate", new { order_gid = gid, branch_gid = "HBRM9999" });
            // A pincode in no zone also gets 206, and the fields written by the first form remain.
            var unzoned = Site.Post(Wa + "Inmbtakeawayform", new { order_gid = gid, formResponse = new { jsonResponse = new { pincode = "999999" } } });

            Assert.Equal("ZONE-NORTH|200|200|206|206", string.Join("|", form["zone_gid"], form["message"], branch["message"], unknown["message"], unzoned["message"]));
            // The row keeps the first form's values and the HBRM0071 branch set by the update.
            Assert.Equal("HBRM0071|600001|Anu|anu@demo.test|No onion|True", Row(gid, "branch_gid,pincode,contactperson_name,contact_email,order_instructions,opt_in"));
        }

        /// <summary>
        /// Zone actions store the zone, then the branch, then the 89 charge for 560038.
        /// </summary>
        [Fact]
        public void ZoneActionsWriteTheZoneTheBranchAndThePorterCharge()
        {
            string form = Order(null, 200), located = Order(null, 200), existing = Order(null, 200);
            // The existing-customer action reads the pincode already on the row.
            Site.Exec("update otl_trn_tkot set pincode='560038' where kot_gid='" + existing + "'");

            var zone = Site.Post(Wa + "Inmbzonedeliveryform", Form(form, "100 Feet Road", "560038"), Site.Shop, "DELIVERY");
            // Inmbgetzonedtl with pincode 560034 returns ZONE-BLR, the zone of HBRM0072.
            var detail = Site.Post(Wa + "Inmbgetzonedtl", Form(form, "", "560034"));
            // Naming HBRM0070 prices the form order at 89 + 200 = 289.
            var priced = Site.Post(Wa + "Inmbzonebranchupdate", Form(form, "100 Feet Road", "560038", "HBRM0070"), Site.Shop, "DELIVERY");
            var pinned = Site.Post(Wa + "Inmbzoneadressfromlatandlong", new { order_gid = located, latitude = "13.09", longtitude = "80.29" });
            var again = Site.Post(Wa + "InmbzoneExistingCustomer", new { order_gid = existing, branch_gid = "HBRM0070", address = "100 Feet Road,Bengaluru,560038", formResponse = new { jsonResponse = new { contactperson_name = "Old", opt_in = true } } }, Site.Shop, "DELIVERY");

            Assert.Equal("ZONE-EAST|200|ZONE-BLR|200", string.Join("|", zone["zone_gid"], zone["message"], detail["zone_gid"], detail["message"]));
            // 89 delivery plus 200 items.
            Assert.Equal("89|289", priced["delivery_cost"] + "|" + priced["kot_total_price"]);
            Assert.Equal("HBRM0070|DELIVERY|289.00|89.00|8.00|560038|100 Feet Road,560038|Ravi", Row(form, "branch_gid,order_type,kot_tot_price,kot_delivery_charges,addon_charges,pincode,address,contactperson_name"));
            Assert.Equal("ZONE-NORTH|600001|200", pinned["zone_gid"] + "|" + pinned["pincode"] + "|" + pinned["message"]);
            // The reverse-geocoded Chennai address is stored with pincode 600001 in ZONE-NORTH.
            Assert.Equal("13.09|80.29|600001|Rajaji Salai, George Town, Chennai, Tamil Nadu 600001, India", Row(located, "latitude_to,longitude_to,pincode,address"));
            Assert.Equal("89|289", again["delivery_cost"] + "|" + again["kot_total_price"]);
            // The existing-customer action stores HBRM0070 and 289.00, with the contact name from
            // its form.
            Assert.Equal("HBRM0070|289.00|89.00|Old", Row(existing, "branch_gid,kot_tot_price,kot_delivery_charges,contactperson_name"));
        }

        /// <summary>
        /// Out-of-stock lines are flagged, listed by name and then removed with the totals
        /// recomputed.
        /// </summary>
        [Fact]
        public void StockActionsMarkListAndDropWhatTheBranchLacks()
        {
            string gid = Order("HBRM0071", 300);
            // The second line, OB2P0072, is the product HBRM0071 lacks.
            Site.Exec("insert into otl_trn_tkotdtl (kot_gid, kot_product_gid, kot_product_price, product_quantity, product_amount) values ('" + gid + "','OB2P0070',120,2,240),('" + gid + "','OB2P0072',60,1,60)");

            var status = Site.Post(Wa + "Inmbgetproductstatus", new { order_gid = gid, branch_gid = "HBRM0071" });
            var list = Site.Post(Wa + "Inmboutofstocklist", new { order_gid = gid });
            var dropped = Site.Post(Wa + "InmbdeleteoutofstocK", new { order_gid = gid });
            var after = Site.Post(Wa + "Inmbgetproductstatus", new { order_gid = gid, branch_gid = "HBRM0071" });

            // 101 marks missing stock, the list names the missing product, and after the drop the
            // status call returns 200.
            Assert.Equal("101|Idli Vada|200|200", string.Join("|", status["message"], list["out_of_stock"], dropped["message"], after["message"]));
            // Only OB2P0070 remains, marked Y.
            Assert.Equal("OB2P0070 Y", Site.Scalar("select group_concat(concat_ws(' ',kot_product_gid,stock_status)) from otl_trn_tkotdtl where kot_gid='" + gid + "'"));
            // Totals fall from 300 to the remaining 240.
            Assert.Equal("240.00|240.00", Row(gid, "kot_tot_price,line_items_total"));
        }

        /// <summary>
        /// Pincodes with no serving branch get 104 and leave the order unpriced.
        /// </summary>
        [Fact]
        public void PincodesNoBranchServesGetTheCodesOwnStatus()
        {
            string gid = Order(null, 200);

            var form = Site.Post(Wa + "InmbDeliveryForm", Form(gid, "MG Road", "411001"), Site.Shop, "DELIVERY");
            // These coordinates resolve to 560011, a pincode with no serving branch.
            var located = Site.Post(Wa + "Inmbgetaddressfromlatandlong", new { order_gid = gid, latitude = "12.925", longtitude = "77.584" });   // Jayanagar, 560011
            var zone = Site.Post(Wa + "Inmbzonebranchupdate", Form(gid, "80 Feet Road", "560034", "HBRM0070"), Site.Shop, "DELIVERY");
            var existing = Site.Post(Wa + "InmbzoneExistingCustomer", new { order_gid = gid, branch_gid = "HBRM0071", address = "100 Feet Road,560038", formResponse = new { jsonResponse = new { opt_in = true } } }, Site.Shop, "DELIVERY");

            // Three answers give 104; the zone update naming HBRM0070 for 560034 gives 206.
            Assert.Equal("104|104|206|104", string.Join("|", form["message"], located["message"], zone["message"], existing["message"]));
            // None of the failed actions changes the total or delivery charge.
            Assert.Equal("200.00|0.00", Row(gid, "kot_tot_price,kot_delivery_charges"));
        }

        [Fact]
        public void LocationMessageIsLoggedWithItsCoordinates()
        {
            string location = Site.NewId("cm-");

            // This body shape uses messageId and sender.contact.contactId instead of
            // conversationMessageId and a participant, and is still logged.
            Site.Post(Wa + "InmbWhatsAppMessage", new { message = new { messageId = location, status = "delivered", sender = new { contact = new { contactId = Site.NewId("ct-") } },
                body = new { type = "location", location = new { coordinates = new { latitude = 12.9716, longitude = 77.5946 } } } } });

            // Latitude and longitude are stored in the lat and lon columns.
            Assert.Equal("location|12.9716|77.5946", Site.Scalar("select concat_ws('|',type,lat,lon) from crm_trn_twhatsappmessages where message_id='" + location + "'"));
        }

        /// <summary>
        /// Values with a single quote must be stored exactly as sent.
        /// </summary>
        [Fact]
        public void NamesAndMailsWithAnApostropheAreWrittenAsGiven()
        {
            string participant = Site.NewId("pt-"), located = Order("HBRM0070", 280), zoned = Order(null, 200);
            // The doubled quote in the SQL literal stores a single apostrophe.
            Site.Exec("insert into otl_trn_tkot (kot_gid, contact_id, contactperson_name, created_date) values ('" + Site.NewId("VSOP") + "','" + participant + "','Anne D''Souza', now() - interval 1 day)");
            Site.Exec("update otl_trn_tkot set contactperson_name='Anne D''Souza', latitude_to='12.9784', longitude_to='77.6408' where kot_gid='" + located + "'");

            var order = Site.Post(Wa + "InmbincomingOrderfromWhatsApp", Incoming(participant, Site.NewId("cm-"), new { type = "order" }, new { order = new { products = new[] { Product("OB2P0070", 1, 120) } } }));
            var priced = Site.Post(Wa + "InmbExistingCustomerlocDeliveryform", new { order_gid = located, formResponse = new { jsonResponse = new { order_instructions = "Ring the bell, don't knock", opt_in = true } } }, Site.Shop, "DELIVERY");
            var zone = Site.Post(Wa + "Inmbzonedeliveryform", new { order_gid = zoned, formResponse = new { jsonResponse = new { address_line1 = "100 Feet Road", pin_code = "560038", contact_email = "o'neil@demo.test", opt_in = true } } }, Site.Shop, "DELIVERY");

            Assert.True((bool)order["status"]);
            // The returning-customer name is copied with its apostrophe.
            Assert.Equal("Anne D'Souza", Row((string)order["order_gid"], "contactperson_name"));
            // The located form still prices at 89 and stores the instructions with their
            // apostrophe.
            Assert.Equal("89|Anne D'Souza|Ring the bell, don't knock", priced["delivery_cost"] + "|" + Row(located, "contactperson_name,order_instructions"));
            // A mail with an apostrophe is accepted with 200 and stored as sent.
            Assert.Equal("200|o'neil@demo.test", zone["message"] + "|" + Row(zoned, "contact_email"));
        }

        /// <summary>
        /// A hash or an ampersand in the address must not stop geocoding.
        /// </summary>
        [Fact]
        public void AddressesWithAHashOrAnAmpersandAreLocated()
        {
            string fresh = Order(null, 280), lepont = Order("HBRM0071", 200);

            var porter = Site.Post(Wa + "InmbDeliveryForm", Form(fresh, "#12, 100 Feet Road", "560038"), Site.Shop, "DELIVERY");
            var branchwise = Site.Post("INbranchwise/MB_deliveryform", Form(lepont, "Shop 4 & 5, Rajaji Salai", "600001"));

            // The hash address still geocodes, prices at 89 and is stored as typed.
            Assert.Equal("89|12.9784|#12, 100 Feet Road,560038", porter["delivery_cost"] + "|" + Row(fresh, "latitude_to,address"));
            // The ampersand address gets the same 123.00 charge and latitude as the plain one.
            Assert.Equal("True|123.00|13.0905", branchwise["status"] + "|" + Row(lepont, "kot_delivery_charges,latitude_to"));
        }

        /// <summary>
        /// Forms missing their fields fail with a message that does not contain the StoryboardAPI
        /// name.
        /// </summary>
        [Fact]
        public void FailedFormsTellNoInternals()
        {
            string gid = Order("HBRM0071", 200);

            // Only the order gid is sent, with no form data.
            var branchwise = Site.Post("INbranchwise/MB_deliveryform", new { order_gid = gid });
            var form = Site.Post(Wa + "InmbDeliveryForm", new { order_gid = gid }, Site.Shop, "DELIVERY");

            Assert.Equal("False|False", branchwise["status"] + "|" + form["status"]);
            Assert.DoesNotContain("StoryboardAPI", (string)branchwise["message"]);
            Assert.DoesNotContain("StoryboardAPI", (string)form["message"]);
        }

        [Fact]
        public void UnknownOrdersGetTheCodesOwnStatus()
        {
            // An order gid that matches no row.
            var details = Site.Post(Wa + "Inmbgetlocdetails", new { order_gid = "VSOP-unknown" });
            var stock = Site.Post(Wa + "Inmboutofstocklist", new { order_gid = "VSOP-unknown" });
            var link = Site.Post(Wa + "InmbcreatePaymentLinkRP", new { order_gid = "VSOP-unknown" });

            // Location details report api_message false.
            Assert.False((bool)details["api_message"]);
            // The stock list answers 202.
            Assert.Equal("202", (string)stock["message"]);
            // The plain link refuses with a message that the order value is 0.
            Assert.Contains("Order values is 0", (string)link["message"]);
        }
    }
}
