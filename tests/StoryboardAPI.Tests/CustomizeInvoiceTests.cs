using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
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
            for (int i = 0; i < 3; i++)
                Order("DELIVERY", 300, 0, phone, "CONFIRMED", "PAID");
            Order("DELIVERY", 300, 0, phone, "CONFIRMED", "");
            string next = Order("DELIVERY", 300, 0, phone);

            Assert.Equal("promo limit exceeds", (string)Promo(next, "3")["message"]);
            Assert.Equal("promo limit exceeds", (string)Promo(next, "2")["message"]);
            Assert.Equal("", Kot(next, "ifnull(promo_code, '')"));
            Assert.Null((string)Promo(next, "4")["message"]);
            Assert.Equal("DELIVERY|30.00", Kot(next, "concat_ws('|', promo_code, discount_amount)"));
        }

        [Fact]
        public void FlatPromoAppliesWithinItsRangeAndAnEndedPromoNot()
        {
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
        static readonly HttpClient bird = new HttpClient();

        /// <summary>The Bird stand-in's contact id of the phone number: the participantId of a message it sent.</summary>
        static string Participant(string phone)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Site.Outside + "bird/workspaces/ws-demo/contacts/identifiers/phonenumber/" + Uri.EscapeDataString(phone));
            request.Headers.TryAddWithoutValidation("Authorization", "AccessKey demo-bird-key");
            return (string)JObject.Parse(bird.SendAsync(request).Result.Content.ReadAsStringAsync().Result)["id"];
        }

        static JObject FromPhone(string action, string phone)
        {
            return Site.Post("WOSCustomize/" + action, new { message = new { channelId = "ch-demo-30", sender = new { participant = new { participantId = Participant(phone) } } } });
        }

        /// <summary>The messages the Bird stand-in received holding the text, waiting for the program's thread to send them.</summary>
        static JObject[] Sent(string text)
        {
            for (int i = 0; ; i++)
            {
                var sent = Site.Received("/channels/ch-demo-30/messages").Select(r => JObject.Parse((string)r["body"])).Where(b => b.ToString().Contains(text)).ToArray();
                if (sent.Length > 0 || i == 25)
                    return sent;
                Thread.Sleep(200);
            }
        }

        static string KotOrder(string type, string order_id, string table = "")
        {
            string gid = Site.NewId("VSOP");
            Site.Exec("insert into otl_trn_tkot (kot_gid, branch_gid, order_type, order_id, kot_tot_price, contactperson_name, customer_phone, address, table_number, created_date) values ('"
                + gid + "','HBRM0030','" + type + "','" + order_id + "',430,'Anitha','+919840001111','12 Lake Road, Chennai','" + table + "',now())");
            Site.Exec("insert into otl_trn_tkotdtl (kot_gid, kot_product_gid, product_quantity) values ('" + gid + "','B2PR0021',2),('" + gid + "','PRDT0022',1)");
            return gid;
        }

        [Fact]
        public void ExpenseTrackerKnowsTheManagerAndEmployeesAndSendsTheManagerTheOrder()
        {
            string order_id = Site.NewId("ORD");
            KotOrder("DELIVERY", order_id);
            string stranger = Site.NewId("+9197");

            Assert.Equal("200", (string)FromPhone("checkmanagernumber", Manager)["api_message"]);
            Assert.Equal("201", (string)FromPhone("checkmanagernumber", stranger)["api_message"]);
            var employee = FromPhone("checknumberexist", "+919800000031");
            Assert.Equal("200|demo|USR0031", employee["api_message"] + "|" + employee["company_code"] + "|" + employee["user_gid"]);
            Assert.Equal("202", (string)FromPhone("checknumberexist", stranger)["api_message"]);

            Assert.Equal("200", (string)Site.Post("WOSCustomize/sendorderdetails", new { order_id, identifierValue = Manager })["api_message"]);
            var sent = Sent("Order No:*" + order_id + "*").Single();
            Assert.Equal(Manager, (string)sent["receiver"]["contacts"][0]["identifierValue"]);
            Assert.Contains("Customer Name:*Anitha*\nCustomer No:*+919840001111*\n\nAddress:*12 Lake Road, Chennai*\n\n2 Sugar 1 kg\n1 Tea Dust 250 g\n", (string)sent["body"]["text"]["text"]);
        }

        [Fact]
        public void ANumberOfTwoCompaniesIsNoSingleEmployee()
        {
            string phone = Site.NewId("+9197");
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

            Assert.Contains("Order Type:*DINE-IN*\nCustomer No:*+919840001111*\nTable No:*7*", (string)Sent("Order No:*" + order_id + "*").Single()["body"]["text"]["text"]);
        }
    }
}
