using Newtonsoft.Json.Linq;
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
    }
}
