/*
 * Checks the promo-code, expense-tracker, WhatsApp-invoice, PDF and invoice-payment actions of
 * api/WOSCustomize. Orders and invoices are written straight into the tables. Results are read
 * back from the database, from the requests the outside-services server logged, and from blob
 * storage. Several actions send their WhatsApp messages or store links on another thread, so Sent
 * and Invoiced wait for what they look for instead of reading once. Tests tell their data apart by
 * fresh ids and phone numbers from Site.NewId, so they can share the demo tables and the request
 * log.
 */
using Newtonsoft.Json.Linq;
using QRCoder;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Jobs 24 to 28 through api/WOSCustomize: promo codes, the expense tracker, WhatsApp invoices, their PDF and payment.</summary>
    public class CustomizeInvoiceTests
    {
        // demo promo codes: DELIVERY 10 % from 100, PICK UP 25 off from 200 to 600, DINE-IN ended.
        static string Order(string type, double total, double delivery, string phone = "", string status = "", string paid = "")
        {
            // Orders go to the default shop on HBRM0020, and line_items_total is the total without
            // delivery. Order("DELIVERY", 550, 50) therefore stores items worth 500, which is what
            // the 10 % promo is taken from.
            string gid = Site.NewId("VSOP");
            Site.Exec("insert into otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, line_items_total, kot_delivery_charges, customer_phone, order_status, payment_status) values ('"
                + gid + "','HBRM0020','" + type + "'," + total + "," + (total - delivery) + "," + delivery + ",'" + phone + "','" + status + "','" + paid + "')");
            return gid;
        }

        static string Kot(string gid, string column)
        {
            return Site.Scalar("select " + column + " from otl_trn_tkot where kot_gid='" + gid + "'");
        }

        static JObject Promo(string gid, string promo_count = "3")
        {
            // Sends the customer's limit of paid orders as promo_count through Site.PostWith. An
            // applied promo answers with no message.
            return Site.PostWith("WOSCustomize/PromoCodeApply", new { order_gid = gid }, Site.Shop, "promo_count", promo_count);
        }

        [Fact]
        public void PromoCodeDiscountsTheOrder()
        {
            string gid = Order("DELIVERY", 550, 50, Site.NewId("+91"));

            Assert.Null((string)Promo(gid)["message"]);
            Assert.Equal("DELIVERY|50.00", Kot(gid, "concat_ws('|', promo_code, discount_amount)"));   // 10 % of the items, not of the delivery
        }

        [Fact]
        public void PromoIsRefusedFromTheCustomersLimitOfPaidOrders()
        {
            string phone = Site.NewId("+91");
            // The customer has three paid confirmed orders and one confirmed unpaid order. Limits
            // of 3 and 2 are refused and 4 is accepted, so only paid orders count, and a limit
            // equal to their number is already exceeded.
            for (int i = 0; i < 3; i++)
                Order("DELIVERY", 300, 0, phone, "CONFIRMED", "PAID");
            Order("DELIVERY", 300, 0, phone, "CONFIRMED", "");
            string next = Order("DELIVERY", 300, 0, phone);

            Assert.Equal("promo limit exceeds", (string)Promo(next, "3")["message"]);
            Assert.Equal("promo limit exceeds", (string)Promo(next, "2")["message"]);
            // A refused promo leaves promo_code null, hence the ifnull.
            Assert.Equal("", Kot(next, "ifnull(promo_code, '')"));
            Assert.Null((string)Promo(next, "4")["message"]);
            // Once accepted, the discount is 10 % of 300, which is 30.00.
            Assert.Equal("DELIVERY|30.00", Kot(next, "concat_ws('|', promo_code, discount_amount)"));
        }

        [Fact]
        public void FlatPromoAppliesWithinItsRangeAndAnEndedPromoNot()
        {
            // PICK UP at 400 lies inside the 200 to 600 range of the flat 25 off, and 700 lies
            // above it. The DINE-IN promo has ended. Only the stored rows are checked, not the
            // answers.
            string pickUp = Order("PICK UP", 400, 0);
            string overRange = Order("PICK UP", 700, 0);
            string dineIn = Order("DINE-IN", 400, 0);

            Promo(pickUp);
            Promo(overRange);
            Promo(dineIn);

            Assert.Equal("PICK UP|25.00", Kot(pickUp, "concat_ws('|', promo_code, discount_amount)"));
            Assert.Equal("|0.00", Kot(overRange, "concat_ws('|', ifnull(promo_code, ''), discount_amount)"));
            Assert.Equal("|0.00", Kot(dineIn, "concat_ws('|', ifnull(promo_code, ''), discount_amount)"));
        }

        // HBRM0030 has the WhatsApp channel ch-demo-30 and the manager +919800000030; +919800000031 is an employee of demo.
        const string Manager = "+919800000030";
        /// <summary>
        /// One client serves both the Bird contact search and the blob downloads. Every call blocks
        /// on .Result.
        /// </summary>
        static readonly HttpClient bird = new HttpClient();

        /// <summary>The Bird stand-in's contact id of the phone number, found by the contact search the program itself sends.</summary>
        static string Participant(string phone)
        {
            // Searches the Bird stub with the same identifier body and AccessKey header the
            // program sends, and takes the first result's id. An empty results array makes the
            // lookup throw.
            var request = new HttpRequestMessage(HttpMethod.Post, Site.Outside + "bird/workspaces/ws-demo/contacts/search")
            {
                Content = new StringContent(new JObject { ["identifier"] = new JObject { ["key"] = "phonenumber", ["value"] = phone } }.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("Authorization", "AccessKey demo-bird-key");
            return (string)JObject.Parse(bird.SendAsync(request).Result.Content.ReadAsStringAsync().Result)["results"][0]["id"];
        }

        static JObject FromPhone(string action, string phone)
        {
            // Imitates an incoming Bird message on HBRM0030's channel ch-demo-30 from the contact
            // of the phone. These actions learn their sender from it.
            return Site.Post("WOSCustomize/" + action, new { message = new { channelId = "ch-demo-30", sender = new { participant = new { participantId = Participant(phone) } } } });
        }

        /// <summary>The messages the Bird stand-in received holding the text, waiting for the program's thread to send them.</summary>
        static JObject[] Sent(string text)
        {
            for (int i = 0; ; i++)
            {
                // Looks through the stub's log every 200 ms, up to 26 times (about 5 s), and
                // returns whatever holds the text, possibly nothing; an empty result therefore
                // costs the full wait. Bodies are matched on JObject.ToString(), which is indented
                // JSON, so a search text must be written as that output shows it, with a space
                // after each colon.
                var sent = Site.Received("/bird/workspaces/ws-demo/channels/").Select(r => JObject.Parse((string)r["body"])).Where(b => b.ToString().Contains(text)).ToArray();
                if (sent.Length > 0 || i == 25)
                    return sent;
                Thread.Sleep(200);
            }
        }

        static string KotOrder(string type, string order_id, string table = "", string branch = "HBRM0030", string name = "Anitha", string address = "12 Lake Road, Chennai")
        {
            string gid = Site.NewId("VSOP");
            // Every KotOrder costs 430, with the same customer phone and two detail lines, 2 ×
            // B2PR0021 and 1 × PRDT0022. The summary prints these as quantity and product name.
            Site.Exec("insert into otl_trn_tkot (kot_gid, branch_gid, order_type, order_id, kot_tot_price, contactperson_name, customer_phone, address, table_number, created_date) values ('"
                + gid + "','" + branch + "','" + type + "','" + order_id + "',430,'" + name + "','+919840001111','" + address + "','" + table + "',now())");
            Site.Exec("insert into otl_trn_tkotdtl (kot_gid, kot_product_gid, product_quantity) values ('" + gid + "','B2PR0021',2),('" + gid + "','PRDT0022',1)");
            return gid;
        }

        [Fact]
        public void ExpenseTrackerKnowsTheManagerAndEmployeesAndSendsTheManagerTheOrder()
        {
            string order_id = Site.NewId("ORD");
            KotOrder("DELIVERY", order_id);
            string stranger = Site.NewId("+9197");

            // checkmanagernumber answers 200 for the manager and 201 for an unknown number.
            // checknumberexist answers 200 with the employee's company and user, and 202 for an
            // unknown number.
            Assert.Equal("200", (string)FromPhone("checkmanagernumber", Manager)["api_message"]);
            Assert.Equal("201", (string)FromPhone("checkmanagernumber", stranger)["api_message"]);
            var employee = FromPhone("checknumberexist", "+919800000031");
            Assert.Equal("200|demo|USR0031", employee["api_message"] + "|" + employee["company_code"] + "|" + employee["user_gid"]);
            Assert.Equal("202", (string)FromPhone("checknumberexist", stranger)["api_message"]);

            // The order is found by order_id alone, and its summary must go exactly once, to the
            // number given as identifierValue.
            Assert.Equal("200", (string)Site.Post("WOSCustomize/sendorderdetails", new { order_id, identifierValue = Manager })["api_message"]);
            var sent = Sent("Order No:*" + order_id + "*").Single();
            Assert.Equal(Manager, (string)sent["receiver"]["contacts"][0]["identifierValue"]);
            Assert.Contains("Customer Name:*Anitha*\nCustomer No:*+919840001111*\n\nAddress:*12 Lake Road, Chennai*\n\n2 Sugar 1 kg\n1 Tea Dust 250 g\n", (string)sent["body"]["text"]["text"]);
        }

        /// <summary>A branch of a Bird workspace of its own, ws-{branch}, with HBRM0030's templates and numbers.</summary>
        static string Branch()
        {
            // A workspace of its own puts this branch's messages under their own path in the
            // stub's log, apart from HBRM0030's. The INVOICE CONFIRMATION template lets a payment
            // send the customer a confirmation.
            string branch = Site.NewId("HBRM");
            Site.Exec("insert into hrm_mst_tbranch (branch_gid, waworkspace_id, wachannel_id, bird_token, upi_project_id, upi_version_id, waphone_number) values ('"
                + branch + "','ws-" + branch + "','ch-" + branch + "','AccessKey demo-bird-key','upi-project','upi-v1','+919800000039')");
            Site.Exec("insert into otl_trn_twhatsapptemplate (branch_gid, template_message_purpose, project_id, version_id) values ('" + branch + "','INVOICE CONFIRMATION','paid-project','paid-v1')");
            return branch;
        }

        [Fact]
        public void QuotesInTheCustomersNameAndAddressReachTheManager()
        {
            string branch = Branch();
            string order_id = Site.NewId("ORD");
            // The name and address contain double quotes, and the message must still parse as JSON
            // and show them unchanged.
            KotOrder("DELIVERY", order_id, branch: branch, name: "Anitha \"Ani\"", address: "\"Sri Nilayam\", 12 Lake Road");

            Site.Post("WOSCustomize/sendorderdetails", new { order_id, identifierValue = Manager });

            var sent = JObject.Parse(Site.Sent("/bird/workspaces/ws-" + branch + "/", order_id));
            Assert.Contains("Customer Name:*Anitha \"Ani\"*\nCustomer No:*+919840001111*\n\nAddress:*\"Sri Nilayam\", 12 Lake Road*", (string)sent["body"]["text"]["text"]);
        }

        [Fact]
        public void AnUnknownOrderIdIsRefusedAndSendsNoOtherOrder()
        {
            string number = Site.NewId("+9197");

            // Both the order id and the number are fresh, so no order matches. The answer is 202,
            // and after Sent's full wait no message has gone to that number.
            var answer = Site.Post("WOSCustomize/sendorderdetails", new { order_id = Site.NewId("ORD"), identifierValue = number });

            // A Newtonsoft bool value prints as False, hence the capitalised text.
            Assert.Equal("202|False", answer["api_message"] + "|" + answer["status"]);
            Assert.Empty(Sent("\"identifierValue\": \"" + number + "\""));
        }

        [Fact]
        public void ANumberOfTwoCompaniesIsNoSingleEmployee()
        {
            string phone = Site.NewId("+9197");
            // The same number is an employee of both demo and demo2, so checknumberexist finds no
            // single employee and answers 201 with no user_gid.
            Site.Exec("insert into vcx_mst_texpense2employee (employee_number, company_code, user_gid) values ('" + phone + "','demo','USR1'),('" + phone + "','demo2','USR2')");

            var answer = FromPhone("checknumberexist", phone);

            Assert.Equal("201", (string)answer["api_message"]);
            Assert.Null((string)answer["user_gid"]);
        }

        [Fact]
        public void DineInSummaryTellsTheTable()
        {
            string order_id = Site.NewId("ORD");
            KotOrder("DINE-IN", order_id, "7");

            Site.Post("WOSCustomize/sendorderdetails", new { order_id, identifierValue = Manager });

            // A dine-in summary puts Order Type, Customer No and Table No on consecutive lines,
            // with no address between them.
            Assert.Contains("Order Type:*DINE-IN*\nCustomer No:*+919840001111*\nTable No:*7*", (string)Sent("Order No:*" + order_id + "*").Single()["body"]["text"]["text"]);
        }

        // Invoices of channel ch-demo-30 (HBRM0030) are paid by Razorpay or UPI (demokitchen@okaxis), of ch-demo-31 (HBRM0031) by Stripe.
        const string Blob = "http://127.0.0.1:10000/devstoreaccount1/";

        static JObject Invoice(string payment_gateway, string channelId, string phone, string amount = "1250.50")
        {
            // payment_gateway travels beside the form through Site.PostWith and chooses how the
            // link is made. The manager's number becomes the raiser, and channelId picks the
            // branch. The helper fails the test at once unless the form answers 200.
            var answer = Site.PostWith("WOSCustomize/whatsappinvoiceform", new
            {
                identifierValue = Manager,
                message = new { channelId },
                formResponse = new { jsonResponse = new { customer_name = "Anitha", customer_contactnumber = phone, customer_address = "12 Lake Road, Chennai", details = "Catering for 20", amount } }
            }, Site.Shop, "payment_gateway", payment_gateway);
            Assert.Equal("200", (string)answer["api_message"]);
            return answer;
        }

        static string Invoiced(string pinvoice_gid, string column)
        {
            // Links, PDF paths and flags can be written after the answer, so the column is read
            // through ScalarWhen with a non-empty condition.
            return Site.ScalarWhen("select " + column + " from otl_trn_whatsappinvoice where pinvoice_gid='" + pinvoice_gid + "'", v => v != "");
        }

        static JObject[] Templates(string phone)
        {
            // Customer messages are found by the receiver's number as the indented JSON prints it,
            // +91 followed by the number. Only messages carrying a template count.
            return Sent("\"identifierValue\": \"+91" + phone + "\"").Where(b => b["template"] != null).ToArray();
        }

        [Fact]
        public void WhatsAppInvoiceIsStoredWithItsPaymentLinkAndSentToTheCustomer()
        {
            // A number of its own, so Templates sees only this test's messages. The form sends it
            // without +91, and the invoice stores it with the prefix.
            string phone = Site.NewId("98").Substring(0, 10);
            var form = Invoice("RAZORPAY", "ch-demo-30", phone);
            string gid = (string)form["pinvoice_gid"];

            // The form answer names the channel's branch and the invoice template's project and
            // version, which the send call needs next.
            Assert.Equal("HBRM0030|200|invoice-project|invoice-v1", form["branch_gid"] + "|" + form["template_status"] + "|" + form["project_id"] + "|" + form["version_id"]);
            Assert.StartsWith("i/", Invoiced(gid, "payment_link"));
            Assert.Equal("Anitha|+91" + phone + "|12 Lake Road, Chennai|Catering for 20|1250.50|" + Manager + "|HBRM0030|INR", Invoiced(gid,
                "concat_ws('|', customer_name, customer_contactnumber, customer_address, invoice_details, invoice_amount, raisedby_number, branch_gid, currency_code)"));
            // This invoice's Razorpay request is found by the v1=gid&v2=demo pair it carries. The
            // amount is in paise (1250.50 × 100 = 125050), and reference_id must equal the stored
            // payment_id.
            var link = JObject.Parse((string)Site.Received("/razorpay/v1/payment_links").Last(r => ((string)r["body"]).Contains("v1=" + gid + "&v2=demo"))["body"]);
            Assert.Equal(125050, (double)link["amount"]);
            Assert.Equal(Invoiced(gid, "payment_id"), (string)link["reference_id"]);
            Assert.Equal("201", (string)Site.Post("WOSCustomize/Checkpdfandpaymenturl", new { pinvoice_gid = gid })["api_message"]);   // no PDF yet

            var sent = Site.Post("WOSCustomize/Sendinvoicetocustomer", new { pinvoice_gid = gid, branch_gid = "HBRM0030", project_id = "invoice-project", version_id = "invoice-v1" });

            Assert.Equal("200", (string)sent["api_message"]);
            Assert.Equal("Y", Invoiced(gid, "invoice_send"));
            // Exactly one template goes to the customer. Parameter 1 holds the name, 2 the stored
            // link and 3 the amount.
            var template = Templates(phone).Single()["template"];
            Assert.Equal("invoice-project", (string)template["projectId"]);
            Assert.Equal(Invoiced(gid, "payment_link") + "|1250.50|Anitha", template["parameters"][2]["value"] + "|" + template["parameters"][3]["value"] + "|" + template["parameters"][1]["value"]);
        }

        [Fact]
        public void StripeInvoiceKeepsItsPaymentLinkId()
        {
            // 99.99 must reach Stripe as unit_amount 9999. The stored payment link is the plink_
            // id, which is also kept as payment_id.
            string gid = (string)Invoice("STRIPE", "ch-demo-31", Site.NewId("98").Substring(0, 10), "99.99")["pinvoice_gid"];

            string link = Invoiced(gid, "payment_link");
            Assert.StartsWith("plink_", link);
            Assert.Equal(link, Invoiced(gid, "payment_id"));
            // Stripe receives a form body, so it is unescaped before the bracketed line_items keys
            // are searched.
            string form = Site.Received("/stripe/v1/payment_links").Select(r => Uri.UnescapeDataString((string)r["body"])).Last(b => b.Contains("v1=" + gid + "&v2=demo"));
            Assert.Contains("line_items[0][price_data][currency]=INR&line_items[0][price_data][unit_amount]=9999&", form);
        }

        [Fact]
        public void UpiInvoiceIsPaidThroughAQrCodeOfItsUpiLink()
        {
            string phone = Site.NewId("98").Substring(0, 10);
            string gid = (string)Invoice("QR_UPI", "ch-demo-30", phone)["pinvoice_gid"];

            string link = Invoiced(gid, "payment_link");
            string reference = Invoiced(gid, "payment_id");
            // QR_UPI stores a blob path to a QR image as payment_link, and a demo|RQST reference
            // as payment_id.
            Assert.StartsWith("storyboard/demo/WOS/InvoiceQR/", link);
            Assert.StartsWith("demo|RQST", reference);
            // The UPI link must be built exactly as here, percent-encoded: payee, name, amount,
            // currency, a note of "Invoice" plus the gid, and tr as demo| plus the reference after
            // its five-character demo| prefix. The stored image must equal QRCoder's PNG byte for
            // byte, at ECC level Q and 10 pixels per module, so any change to the text, the level
            // or the scale fails here.
            string upi = "upi://pay?pa=demokitchen%40okaxis&pn=Demo%20Kitchen%20Nungambakkam&am=1250.50&cu=INR&tn=Invoice%20" + gid + "&tr=demo%7C" + reference.Substring(5);
            Assert.Equal(new PngByteQRCode(new QRCodeGenerator().CreateQrCode(upi, QRCodeGenerator.ECCLevel.Q)).GetGraphic(10), bird.GetByteArrayAsync(Blob + link).Result);

            // The UPI send gives the customer two templates in this order: the invoice one, then
            // the UPI one, whose first parameter is the QR path.
            Assert.Equal("200", (string)Site.Post("WOSCustomize/UPISendinvoicetocustomer", new { pinvoice_gid = gid, branch_gid = "HBRM0030", project_id = "invoice-project", version_id = "invoice-v1" })["api_message"]);
            var templates = Templates(phone);
            Assert.Equal("invoice-project|upi-project", templates[0]["template"]["projectId"] + "|" + templates[1]["template"]["projectId"]);
            Assert.Equal(link, (string)templates[1]["template"]["parameters"][0]["value"]);
        }

        static string RaisedInvoice(string branch, string amount, string currency = "INR", string phone = "+919840012345", string name = "Anitha")
        {
            string gid = Site.NewId("VSOP");
            // Invoices are made directly, as raised today by the manager with a fixed
            // payment_link, so the PDF and payment tests need no gateway.
            Site.Exec("insert into otl_trn_whatsappinvoice (pinvoice_gid, invoice_date, customer_name, customer_contactnumber, customer_address, invoice_details, invoice_amount, raisedby_number, raised_date, branch_gid, currency_code, payment_link) values ('"
                + gid + "', curdate(), '" + name + "', '" + phone + "', '12 Lake Road, Chennai', 'Catering for 20', '" + amount + "', '" + Manager + "', now(), '" + branch + "', '" + currency + "', 'i/demo')");
            return gid;
        }

        /// <summary>The text of the invoice's PDF in blob storage, once generatepdf's thread has stored its link.</summary>
        static string Pdf(string pinvoice_gid)
        {
            // Waits for pdf_url, downloads the file and checks the %PDF- header. The whole file is
            // returned as ASCII so that text written uncompressed into it can be searched.
            string url = Invoiced(pinvoice_gid, "pdf_url");
            Assert.StartsWith("storyboard/demo/WOS/Invoice/", url);
            byte[] pdf = bird.GetByteArrayAsync(Blob + url).Result;
            Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
            return Encoding.ASCII.GetString(pdf);
        }

        [Fact]
        public void InvoicePdfWithItsRowsAndAmountInWordsGoesToBlobStorage()
        {
            string gid = RaisedInvoice("HBRM0030", "1250.50");

            Assert.Equal("200", (string)Site.Post("WOSCustomize/generatepdf", new { pinvoice_gid = gid })["api_message"]);

            string pdf = Pdf(gid);
            // 1250.50 must be spelt out in rupees and paise, and printed with a thousands
            // separator. Each value is looked for as a PDF string that starts with "(  ". A
            // parenthesis inside a PDF string is escaped, so the logo row shows \(.
            foreach (var line in new[] { "amount_in_words: ONE THOUSAND TWO HUNDRED AND FIFTY RUPEES AND FIFTY PAISA ONLY", "invoice_amount: 1,250.50",
                "customer_name: Anitha", "customer_mobile: +919840012345", "billing_address: 12 Lake Road, Chennai", "invoice_refno: " + gid,
                "product_name: Catering for 20", "qty: 1", "product_total: 1,250.50", "branch_logo: \\(image, " })
                Assert.Contains("(  " + line, pdf);
            // Once the PDF is stored, the same check answers 200 instead of the 201 it gave
            // before.
            Assert.Equal("200", (string)Site.Post("WOSCustomize/Checkpdfandpaymenturl", new { pinvoice_gid = gid })["api_message"]);
        }

        [Fact]
        public void NoPdfWithoutTheBranchLogoAndSignature()
        {
            string branch = Site.NewId("HBRM");
            // This branch points its logo at HBRM0030's file but its signature at a path with no
            // file, and generatepdf answers 201. HBRM0031 sets neither path and answers 202. An
            // unknown invoice answers with no api_message at all.
            Site.Exec("insert into hrm_mst_tbranch (branch_gid, branch_logo_path, authorized_sign_path) values ('" + branch + "', './branch/HBRM0030/logo.png', './branch/" + branch + "/sign.png')");
            string missingFile = RaisedInvoice(branch, "100");
            string noPaths = RaisedInvoice("HBRM0031", "100");

            Assert.Equal("201", (string)Site.Post("WOSCustomize/generatepdf", new { pinvoice_gid = missingFile })["api_message"]);
            Assert.Equal("202", (string)Site.Post("WOSCustomize/generatepdf", new { pinvoice_gid = noPaths })["api_message"]);
            Assert.Null((string)Site.Post("WOSCustomize/generatepdf", new { pinvoice_gid = "VSOP-unknown" })["api_message"]);
        }

        static JObject Paid(string pinvoice_gid)
        {
            // c_code names the shop. The call may be repeated for one invoice, as the confirm-once
            // test does.
            return Site.Post("WOSCustomize/updateInvoicePayment", new { c_code = Site.Shop, pinvoice_gid });
        }

        [Fact]
        public void PaidInvoiceIsMarkedAndConfirmedToCustomerAndRaiser()
        {
            string phone = Site.NewId("98").Substring(0, 10);
            string gid = RaisedInvoice("HBRM0030", "1250.50", phone: "+91" + phone);

            var answer = Paid(gid);

            Assert.True((bool)answer["status"]);
            // The payer is sent back to the branch's waphone_number, written without its plus
            // sign.
            Assert.Equal("https://wa.me/919800000039", (string)answer["redirect_URL"]);
            // The comparison gives 1 when paid_on was stamped within the last minute.
            Assert.Equal("Paid|1", Invoiced(gid, "concat_ws('|', payment_status, paid_on > now() - interval 1 minute)"));
            // payment_send becomes Y once the confirmation has gone, so ScalarWhen waits for
            // exactly that value.
            Assert.Equal("Y", Site.ScalarWhen("select payment_send from otl_trn_whatsappinvoice where pinvoice_gid='" + gid + "'", v => v == "Y"));
            var template = Templates(phone).Single()["template"];
            Assert.Equal("paid-project|pinvoice_gid", template["projectId"] + "|" + template["parameters"][0]["key"]);
            Assert.Contains(gid, (string)template["parameters"][0]["value"]);
            var raiser = Sent("Invoice No:*" + gid + "*").Single();
            Assert.Equal(Manager, (string)raiser["receiver"]["contacts"][0]["identifierValue"]);
            Assert.Contains("Customer No:*+91" + phone + "*\n\nPaid Amount:*1250.50*", (string)raiser["body"]["text"]["text"]);
            // The raiser's message is also logged as outgoing with the status accepted, and is
            // found by the gid in its text.
            Assert.Equal("HBRM0030|outgoing|text|accepted", Site.Scalar("select concat_ws('|', branch_gid, direction, type, status) from crm_trn_twhatsappmessages where message_text like '%No is " + gid + ". %'"));
        }

        [Fact]
        public void CustomerIsConfirmedOnceAndOnlyWithATemplate()
        {
            string phone = Site.NewId("98").Substring(0, 10);
            string twice = RaisedInvoice("HBRM0030", "100", phone: "+91" + phone);
            // HBRM0031 has no INVOICE CONFIRMATION template, so paying that invoice informs only
            // the raiser and leaves payment_send at N.
            string noTemplate = RaisedInvoice("HBRM0031", "100", phone: "+91" + phone);

            Paid(twice);
            // Waits for the first confirmation to go out before paying again, so the second Paid
            // starts after the first has sent.
            Sent("Invoice No:*" + twice + "*");
            Paid(twice);
            Paid(noTemplate);

            Assert.Single(Sent("Invoice No:*" + noTemplate + "*"));       // the raiser hears of it all the same
            Assert.Single(Sent("Invoice No:*" + twice + "*"));
            // Only one template goes to the shared phone, although its invoices were paid three
            // times in all.
            Assert.Single(Templates(phone));
            Assert.Equal("N", Invoiced(noTemplate, "payment_send"));
        }

        [Fact]
        public void QuotesInTheCustomersNameReachTheInvoiceMessages()
        {
            string branch = Branch();
            string gid = RaisedInvoice(branch, "100", phone: "+91" + Site.NewId("98").Substring(0, 10), name: "Anitha \"Ani\"");
            string workspace = "/bird/workspaces/ws-" + branch + "/";
            var form = new { pinvoice_gid = gid, branch_gid = branch, project_id = "invoice-project", version_id = "invoice-v1" };

            // Each send action gives the customer one invoice-project template, so two carry the
            // quoted name. The raiser's paid message carries it too.
            Assert.Equal("200", (string)Site.Post("WOSCustomize/Sendinvoicetocustomer", form)["api_message"]);
            Assert.Equal("200", (string)Site.Post("WOSCustomize/UPISendinvoicetocustomer", form)["api_message"]);
            Paid(gid);

            var invoices = Site.Received(workspace).Select(r => JObject.Parse((string)r["body"])).Where(b => (string)b["template"]?["projectId"] == "invoice-project").ToArray();
            Assert.Equal(new[] { "Anitha \"Ani\"", "Anitha \"Ani\"" }, invoices.Select(b => (string)b["template"]["parameters"][1]["value"]));
            Assert.Contains("Customer Name:*Anitha \"Ani\"*", (string)JObject.Parse(Site.Sent(workspace, "Invoice No:*" + gid))["body"]["text"]["text"]);
        }
    }
}
