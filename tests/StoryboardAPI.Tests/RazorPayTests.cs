/*
 * Checks the Razorpay payment-link actions of the RazorPay controller. Each test seeds
 * otl_trn_tkot rows directly and posts the order's gid. It then reads back what the program sent
 * to the outside Razorpay endpoint and what it wrote to the order row. Order creates each row
 * under a fresh gid, LinkRequest finds the newest captured link request whose body carries that
 * gid, and Transfers pulls per-account amounts out of that request. Amounts sent to Razorpay are a
 * hundred times the order values, so 550 becomes 55000, and values the program writes later are
 * read through Site.ScalarWhen, which polls.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Job 39: split payment links through api/RazorPay, and the amounts they rest on.</summary>
    public class RazorPayTests
    {
        // HBRM0001 has the DELIVERY promo (10 % from 100); HBRM0002 has none, addon1 0.05, free delivery from 1000.
        static string Order(string branch, string type, double total, double items, double delivery, double addon = 0, double oldDelivery = 0)
        {
            // The gid is VSOP plus ten hex characters of a new Guid, so every test works on its
            // own row and LinkRequest can find that row's request by gid alone.
            string gid = Site.NewId("VSOP");
            // total becomes kot_tot_price and items becomes line_items_total; addon and
            // oldDelivery are stored as 0 when a test passes no value for them.
            Site.Exec("insert into otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, line_items_total, kot_delivery_charges, old_delivery_cost, addon_charges) values ('"
                + gid + "','" + branch + "','" + type + "'," + total + "," + items + "," + delivery + "," + oldDelivery + "," + addon + ")");
            return gid;
        }

        static JObject LinkRequest(string gid)
        {
            // Received returns every captured request to the path, and Last keeps the newest one
            // carrying the gid, so after a second link for the same order the second request is
            // checked; Last throws if none matches, which fails the test.
            var sent = Site.Received("/razorpay/v1/payment_links").Last(r => ((string)r["body"]).Contains(gid));
            return JObject.Parse((string)sent["body"]);
        }

        static double[] Transfers(JObject request, params string[] accounts)
        {
            // Throws when the request has no options.order.transfers.
            var transfers = (JArray)request["options"]["order"]["transfers"];
            // Amounts come back in the order of the accounts asked for, not the order of the JSON
            // array; First throws when an account has no transfer.
            return accounts.Select(a => (double)transfers.First(t => (string)t["account"] == a)["amount"]).ToArray();
        }

        [Fact]
        public void SplitPaymentLinkComesFromRazorpayAndIsStoredOnTheOrder()
        {
            // 550 total is 500 items plus 50 delivery, on a branch without a promo, so nothing is
            // discounted.
            string gid = Order("HBRM0002", "DELIVERY", 550, 500, 50);

            var answer = Site.Post("RazorPay/splitpaymentlinkrp", new { order_gid = gid });

            Assert.True((bool)answer["status"], (string)answer["message"]);
            Assert.StartsWith("i/", (string)answer["payment_link"]);
            // estimate_total is the items total of 500, while the amount asked of Razorpay below
            // is the whole 550 × 100 = 55000.
            Assert.Equal("500", (string)answer["estimate_total"]);
            var sent = LinkRequest(gid);
            Assert.Equal(55000, (double)sent["amount"]);
            Assert.Equal(new[] { 5000.0 }, Transfers(sent, "acc_ALL0002"));
            Assert.StartsWith("demo|RQST", (string)sent["reference_id"]);
            // payment_link is written to the row after the answer returns, so ScalarWhen polls
            // until it is no longer empty.
            Assert.StartsWith("plink_", Site.ScalarWhen("select payment_link from otl_trn_tkot where kot_gid='" + gid + "'", v => v != ""));
        }

        [Fact]
        public void PrimarySplitTransfersFollowTheOrderType()
        {
            string dineIn = Order("HBRM0002", "DINE-IN", 200, 200, 0);
            string pickUp = Order("HBRM0002", "PICK UP", 300, 300, 0);
            string delivery = Order("HBRM0002", "DELIVERY", 550, 500, 50);

            foreach (var gid in new[] { dineIn, pickUp, delivery })
                Assert.True((bool)Site.Post("RazorPay/Primarysplitpaymentlinkrp", new { order_gid = gid })["status"]);

            // Worked: 200 − round(200 × 0.05) = 190 → 19000; pick-up 300 − 15 = 285 → 28500;
            // delivery 550 − 50 = 500 → 50000, with no addon taken off.
            Assert.Equal(new[] { 19000.0 }, Transfers(LinkRequest(dineIn), "acc_ALL0002"));   // total less round(total * addon1)
            Assert.Equal(new[] { 28500.0 }, Transfers(LinkRequest(pickUp), "acc_ALL0002"));
            Assert.Equal(new[] { 50000.0 }, Transfers(LinkRequest(delivery), "acc_ALL0002")); // total less delivery
        }

        [Fact]
        public void MultiSplitTransfersSeparateDeliveryServiceAndRestaurant()
        {
            // Both orders are the same, 560 = 500 items + 60 delivery with addon_charges 10, so
            // any difference in transfers comes from the action alone.
            string multi = Order("HBRM0002", "DELIVERY", 560, 500, 60, 10);
            string primaryMulti = Order("HBRM0002", "DELIVERY", 560, 500, 60, 10);

            Assert.True((bool)Site.Post("RazorPay/Multisplitpaymentlinkrp", new { order_gid = multi })["status"]);
            Assert.True((bool)Site.Post("RazorPay/PrimaryMultisplitpaymentlinkrp", new { order_gid = primaryMulti })["status"]);

            // The multi split pays only the delivery and service accounts, 5000 and 1000; the
            // primary multi split pays the restaurant the 500 items as 50000 and delivery 5000,
            // not the row's 60.
            Assert.Equal(new[] { 5000.0, 1000.0 }, Transfers(LinkRequest(multi), "acc_DEL0002", "acc_SRV0002"));
            Assert.Equal(new[] { 50000.0, 5000.0 }, Transfers(LinkRequest(primaryMulti), "acc_RST0002", "acc_DEL0002"));
        }

        [Fact]
        public void PromoDiscountAppliesOnlyWithinItsRange()
        {
            // In range: 10 % of 500 items is 50 off, 550 − 50 = 500 → 50000; under: 80 items is
            // below the 100 threshold, so 130 is charged as is → 13000 and no promo_code is
            // stored.
            string inRange = Order("HBRM0001", "DELIVERY", 550, 500, 50);
            string under = Order("HBRM0001", "DELIVERY", 130, 80, 50);

            var answer = Site.Post("RazorPay/splitpaymentlinkrp", new { order_gid = inRange });
            Site.Post("RazorPay/splitpaymentlinkrp", new { order_gid = under });

            Assert.Equal("50", (string)answer["discount_amount"]);        // 10 % of the items, not of the delivery
            Assert.Equal(50000, (double)LinkRequest(inRange)["amount"]);
            Assert.Equal(13000, (double)LinkRequest(under)["amount"]);
            Assert.Equal("", Site.Scalar("select ifnull(promo_code,'') from otl_trn_tkot where kot_gid='" + under + "'"));
        }

        [Fact]
        public void FreeDeliveryFromTheBranchThresholdRestoresTheOldCost()
        {
            // 1200 items pass the branch's 1000 free-delivery threshold and 500 don't; both pass
            // old_delivery_cost 0, so the first order's charge is expected to become that 0 while
            // the other keeps 50.
            string over = Order("HBRM0002", "DELIVERY", 1250, 1200, 50, 0, 0);
            string below = Order("HBRM0002", "DELIVERY", 550, 500, 50, 0, 0);

            Site.Post("RazorPay/Primarysplitpaymentlinkrp", new { order_gid = over });
            Site.Post("RazorPay/Primarysplitpaymentlinkrp", new { order_gid = below });

            Assert.Equal("0.00", Site.Scalar("select kot_delivery_charges from otl_trn_tkot where kot_gid='" + over + "'"));
            Assert.Equal("50.00", Site.Scalar("select kot_delivery_charges from otl_trn_tkot where kot_gid='" + below + "'"));
        }

        [Fact]
        public void OrderWithoutValueGetsNoLink()
        {
            // No row has this gid, so the order value reads as 0 and no link is asked for.
            var answer = Site.Post("RazorPay/splitpaymentlinkrp", new { order_gid = "VSOP-unknown" });

            Assert.False((bool)answer["status"]);
            Assert.Contains("Order values is 0", (string)answer["message"]);
        }

        [Fact]
        public void ASecondLinkForAPromoOrderAsksForTheSameDiscountedTotal()
        {
            string gid = Order("HBRM0001", "DELIVERY", 550, 500, 50);

            var first = Site.Post("RazorPay/splitpaymentlinkrp", new { order_gid = gid });
            string link = Site.ScalarWhen("select ifnull(payment_link,'') from otl_trn_tkot where kot_gid='" + gid + "'", v => v != "");
            // The first call takes 50 off 550; the second must reuse the stored 500 and 50 and not
            // discount 500 again to 450.
            var second = Site.Post("RazorPay/splitpaymentlinkrp", new { order_gid = gid });

            Assert.Equal("500 50", first["kot_total_price"] + " " + first["discount_amount"]);
            Assert.Equal("500 50", second["kot_total_price"] + " " + second["discount_amount"]);
            Assert.Equal(50000, (double)LinkRequest(gid)["amount"]);
            // Waits until the second link replaces the first on the row, so the stored totals are
            // read after the second call's write; ScalarWhen stops after about ten seconds and its
            // result is not asserted.
            Site.ScalarWhen("select payment_link from otl_trn_tkot where kot_gid='" + gid + "'", v => v != link);
            Assert.Equal("500.00 50.00", Site.Scalar("select concat(kot_tot_price, ' ', discount_amount) from otl_trn_tkot where kot_gid='" + gid + "'"));
        }

        [Fact]
        public void MultiSplitLinksOfAPickUpOrderPassOnNoDeliveryCharge()
        {
            // A pick-up order has no delivery charge, so items and total are both 300.
            string multi = Order("HBRM0002", "PICK UP", 300, 300, 0);
            string primaryMulti = Order("HBRM0002", "PICK UP", 300, 300, 0);

            var multiAnswer = Site.Post("RazorPay/Multisplitpaymentlinkrp", new { order_gid = multi });
            var primaryMultiAnswer = Site.Post("RazorPay/PrimaryMultisplitpaymentlinkrp", new { order_gid = primaryMulti });

            Assert.True((bool)multiAnswer["status"], (string)multiAnswer["message"]);
            Assert.True((bool)primaryMultiAnswer["status"], (string)primaryMultiAnswer["message"]);
            Assert.Equal(30000, (double)LinkRequest(multi)["amount"]);
            // The multi split request carries no options at all here, so nothing is transferred to
            // a delivery account.
            Assert.Null(LinkRequest(multi)["options"]);
            Assert.Single(LinkRequest(primaryMulti)["options"]["order"]["transfers"]);
            Assert.Equal(new[] { 30000.0 }, Transfers(LinkRequest(primaryMulti), "acc_RST0002"));   // the restaurant's share
        }

        [Fact]
        public void ALinkThatFailsTellsNoExceptionText()
        {
            string branch = Site.NewId("HB");
            // A branch row with an empty addon1 makes link generation fail; the answer must carry
            // only the fixed message and none of the exception's text.
            Site.Exec("insert into hrm_mst_tbranch (branch_gid, branch_name, payment_gateway, key1, key2, addon1) values ('" + branch + "','No addon rate','RAZORPAY','rzp_test_x','x_secret','')");
            string gid = Order(branch, "PICK UP", 300, 300, 0);

            var answer = Site.Post("RazorPay/Primarysplitpaymentlinkrp", new { order_gid = gid });

            Assert.False((bool)answer["status"]);
            Assert.Equal("Exception occured while generating payment link", (string)answer["message"]);
        }
    }
}
