/*
 * Runs the delivery-charge, weight-tier, dispatch-mode and B2B actions of api/WOSCustomize against
 * the demo and demo2 shops. Each test writes its orders straight into the shop's otl_trn_tkot and
 * otl_trn_tkotdtl tables with Order. It then posts one action with Send or Dispatch, and checks
 * both the JSON answer and the stored order row through Kot. Every expected charge follows from
 * the seed prices and weights described above Order, so changing that data or an action's rounding
 * changes the expected strings. Answers are compared as text, so each action's number format ("60"
 * against "60.00") is part of what is tested.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Jobs 19 to 23: delivery charges, weight tiers, dispatch-mode checks and the B2B check through api/WOSCustomize.</summary>
    public class CustomizeDeliveryTests
    {
        // demo prices by pincode. HBRM0020: 600042 costs 60, 600100 costs 35, free from 1000, minimum order 300;
        // tiers: up to 500 pays 50, up to 1000 pays 30, above pays nothing, for 5 kg, and 8 a kg beyond.
        // demo2 prices by branch (HBRM0021: 40, free from 1000; HBRM0022: 25 always) and rounds weights up.
        // Products: B2PR0020 weighs 5 kg, B2PR0021 1 kg, B2PR0022 0.25 kg.
        static string Order(string shop, string branch, string type, double total, string pincode = "", string phone = "", params object[] lines)
        {
            // Each order gets its own id from Site.NewId. The action receives it as order_gid and
            // Kot reads the row back by it.
            string gid = Site.NewId("VSOP");
            // The same total goes into both kot_tot_price and line_items_total, so an action
            // starts from the given amount whichever column it adds delivery to.
            Site.Exec("insert into " + shop + ".otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, line_items_total, pincode, customer_phone) values ('"
                + gid + "','" + branch + "','" + type + "'," + total + "," + total + ",'" + pincode + "','" + phone + "')");
            // lines comes in pairs of product gid and quantity, one detail row per pair. An odd
            // count throws IndexOutOfRangeException on the last product. With "B2PR0020", 1,
            // "B2PR0021", 2 the order weighs 5 + 2 = 7 kg.
            for (int i = 0; i < lines.Length; i += 2)
                Site.Exec("insert into " + shop + ".otl_trn_tkotdtl (kot_gid, kot_product_gid, product_quantity) values ('" + gid + "','" + lines[i] + "'," + lines[i + 1] + ")");
            return gid;
        }

        /// <summary>
        /// Posts both a free-text address and a form response, and the tests show which one each
        /// action reads. CustomizeExistingCustomerDeliveryCOD takes its pincode from the address.
        /// The form actions store address_line1, city and pin_code as the order's address.
        /// </summary>
        static JObject Send(string action, string gid, string pin = "600042", string address = "5 Main Rd,600042", string shop = "demo")
        {
            return Site.Post("WOSCustomize/" + action, new
            {
                order_gid = gid,
                address,
                formResponse = new { jsonResponse = new { pin_code = pin, address_line1 = "12 Lake Road", city = "Chennai", contactperson_name = "Anitha", opt_in = true } }
            }, shop);
        }

        /// <summary>
        /// Reads one column or SQL expression of the order. Callers pass concat_ws('|', ...) to
        /// compare several columns as one string; MySQL's concat_ws skips null columns, which is
        /// why some callers wrap a column in ifnull.
        /// </summary>
        static string Kot(string gid, string column, string shop = "demo")
        {
            return Site.Scalar("select " + column + " from " + shop + ".otl_trn_tkot where kot_gid='" + gid + "'");
        }

        /// <summary>
        /// Passes only when status is true, showing the answer's message otherwise. delivery_cost
        /// and kot_total_price must then match exactly as text.
        /// </summary>
        static void Charged(JObject answer, string cost, string total)
        {
            Assert.True((bool)answer["status"], (string)answer["message"]);
            Assert.Equal(cost, (string)answer["delivery_cost"]);
            Assert.Equal(total, (string)answer["kot_total_price"]);
        }

        [Fact]
        public void DeliveryFormsChargeThePincodeCost()
        {
            // Three orders of 400: one with no pincode, one already holding 600100, and one whose
            // pincode must be found in its address.
            string form = Order("demo", "HBRM0020", "DELIVERY", 400);
            string existingForm = Order("demo", "HBRM0020", "DELIVERY", 400, "600100");
            string existing = Order("demo", "HBRM0020", "CASH ON DELIVERY", 400);

            // The form pincode is sent with a space and still prices as 600042 (60). The second
            // order is charged 35, the price of its stored 600100, although the form says 600042.
            Charged(Send("CustomizeDeliveryForm", form, "600 042"), "60", "460");
            Charged(Send("CustomizeExistingCustomerDeliveryCODform", existingForm), "35.00", "435");
            Charged(Send("CustomizeExistingCustomerDeliveryCOD", existing), "60.00", "460");   // pincode from the address

            // The form action stores the new total, the charge and the form's pincode. Its address
            // is joined from address_line1, city and pin_code, not taken from the posted address
            // field.
            Assert.Equal("460.00|60.00|600042|12 Lake Road,Chennai,600042|Anitha",
                Kot(form, "concat_ws('|', kot_tot_price, kot_delivery_charges, pincode, address, contactperson_name)"));
            Assert.Equal("435.00|Anitha", Kot(existingForm, "concat_ws('|', kot_tot_price, contactperson_name)"));
            Assert.Equal("460.00", Kot(existing, "kot_tot_price"));
        }

        [Fact]
        public void DeliveryIsFreeFromTheBranchTotalUnlessTheBranchSetsNone()
        {
            // Totals of 1200 reach the free-delivery threshold of 1000 where one is set: demo sets
            // it by pincode, HBRM0021 by branch. HBRM0022 sets none, so 1200 still pays its 25.
            string pincodeOver = Order("demo", "HBRM0020", "DELIVERY", 1200);
            string branchUnder = Order("demo2", "HBRM0021", "DELIVERY", 400);
            string branchOver = Order("demo2", "HBRM0021", "DELIVERY", 1200);
            string noFreeTotal = Order("demo2", "HBRM0022", "DELIVERY", 1200);

            Charged(Send("CustomizeDeliveryForm", pincodeOver), "0.00", "1200");
            // Under the threshold HBRM0021 charges its flat 40, so 400 + 40 = 440.
            Charged(Send("CustomizeDeliveryForm", branchUnder, shop: "demo2"), "40", "440");
            Charged(Send("CustomizeDeliveryForm", branchOver, shop: "demo2"), "0.00", "1200");
            Charged(Send("CustomizeDeliveryForm", noFreeTotal, shop: "demo2"), "25", "1225");
        }

        [Fact]
        public void OrdersTheBranchCannotDeliverAreRefusedUnchanged()
        {
            // Every delivery action, whether it prices by pincode, by tier or by weight, must
            // refuse an unpriced pincode the same way.
            foreach (var action in new[] { "CustomizeDeliveryForm", "CustomizeExistingCustomerDeliveryCODform", "CustomizeExistingCustomerDeliveryCOD",
                "DeliveryFormWithKg", "ExistingCustomerDeliveryCODformWithKg", "ExistingCustomerDeliveryCODWithKg",
                "Weightbaseddeleiverycharges", "ExistingCustomerWeightbasedDelivery" })
            {
                // 600001 has no price in demo, neither on the order nor in the form. The 2 kg line
                // gives the weight actions something to price.
                string gid = Order("demo", "HBRM0020", "DELIVERY", 400, "600001", "", "B2PR0021", 2);
                var answer = Send(action, gid, "600001");
                Assert.False((bool)answer["status"], action);
                Assert.Equal("102", (string)answer["message"]);
                // A refused order keeps the total and the zero delivery charge it was inserted
                // with.
                Assert.Equal("400.00|0.00", Kot(gid, "concat_ws('|', kot_tot_price, kot_delivery_charges)"));
            }
            // A PICK UP order is answered 103 by the two existing-customer actions, and its total
            // stays 400.00.
            string pickUp = Order("demo", "HBRM0020", "PICK UP", 400, "600042");
            Assert.Equal("103", (string)Send("CustomizeExistingCustomerDeliveryCODform", pickUp)["message"]);
            Assert.Equal("103", (string)Send("CustomizeExistingCustomerDeliveryCOD", pickUp)["message"]);
            Assert.Equal("400.00", Kot(pickUp, "kot_tot_price"));
        }

        [Fact]
        public void AFailureIsAnsweredWithoutTheExceptionText()
        {
            // An unknown shop makes the action fail. The test requires the fixed message
            // "Exception occured" rather than any exception text.
            var answer = Send("DeliveryFormWithKg", Site.NewId("VSOP"), shop: "nosuchshop");

            Assert.False((bool)answer["status"]);
            Assert.Equal("Exception occured", (string)answer["message"]);
        }

        [Fact]
        public void WeightTierFormsChargeByTotalAndWeight()
        {
            // 7 kg at 400 falls in the first tier: 50 plus 2 kg beyond 5 at 8 each, giving 66 and
            // a total of 466.
            string form = Order("demo", "HBRM0020", "DELIVERY", 400, "", "", "B2PR0020", 1, "B2PR0021", 2);   // 7 kg
            // 700 with 3 kg falls in the second tier: 30 with no extra weight. The stored pincode
            // 600100 plays no part in tier pricing.
            string existingForm = Order("demo", "HBRM0020", "DELIVERY", 700, "600100", "", "B2PR0021", 3);
            // Two 5 kg items make 10 kg at 1200, which falls in the third tier: 0 plus 5 kg × 8 =
            // 40.
            string existing = Order("demo", "HBRM0020", "DELIVERY", 1200, "", "", "B2PR0020", 2);

            Charged(Send("DeliveryFormWithKg", form), "66", "466");                   // first tier: 50 + 2 kg x 8
            Charged(Send("ExistingCustomerDeliveryCODformWithKg", existingForm), "30", "730");
            Charged(Send("ExistingCustomerDeliveryCODWithKg", existing), "40", "1240"); // third tier: 5 kg x 8

            Assert.Equal("466.00|600042|Anitha", Kot(form, "concat_ws('|', kot_tot_price, pincode, contactperson_name)"));
            Assert.Equal("730.00|Anitha", Kot(existingForm, "concat_ws('|', kot_tot_price, contactperson_name)"));
            Assert.Equal("1240.00", Kot(existing, "kot_tot_price"));
        }

        [Fact]
        public void WeightBasedChargeIsThePincodeCostPerKg()
        {
            // 2.5 kg priced at the form's pincode 600042: 60 × 2.5 = 150, for a total of 550.
            string form = Order("demo", "HBRM0020", "DELIVERY", 400, "", "", "B2PR0021", 2, "B2PR0022", 2);   // 2.5 kg
            // 0.5 kg with the stored pincode 600100 (35). Under one kilogram the cost is charged
            // once, giving 35 rather than 17.5.
            string existing = Order("demo", "HBRM0020", "DELIVERY", 400, "600100", "", "B2PR0022", 2);     // 0.5 kg

            Charged(Send("Weightbaseddeleiverycharges", form), "150", "550");
            var answer = Send("ExistingCustomerWeightbasedDelivery", existing);

            Assert.True((bool)answer["status"]);
            Assert.Equal("35.00", (string)answer["delivery_cost"]);                     // up to 1 kg: the cost once
            Assert.Equal("550.00|150.00|600042", Kot(form, "concat_ws('|', kot_tot_price, kot_delivery_charges, pincode)"));
            Assert.Equal("435.00|35.00|Anitha", Kot(existing, "concat_ws('|', kot_tot_price, kot_delivery_charges, contactperson_name)"));
        }

        [Fact]
        public void WithoutPincodesTheBranchChargeIsPaidPerWholeKg()
        {
            // demo2 has no pincode prices, so the branch charge is paid per kilogram rounded up.
            // 2.5 kg becomes 3 × 40 = 120, and 1.25 kg becomes 2 × 25 = 50 on a total of 400,
            // giving 450.
            string form = Order("demo2", "HBRM0021", "DELIVERY", 400, "", "", "B2PR0021", 2, "B2PR0022", 2);      // 2.5 kg
            string existing = Order("demo2", "HBRM0022", "DELIVERY", 400, "", "", "B2PR0021", 1, "B2PR0022", 1);  // 1.25 kg

            Assert.Equal("120", (string)Send("Weightbaseddeleiverycharges", form, shop: "demo2")["delivery_cost"]);
            Assert.Equal("50", (string)Send("ExistingCustomerWeightbasedDelivery", existing, shop: "demo2")["delivery_cost"]);
            Assert.Equal("450.00", Kot(existing, "kot_tot_price", "demo2"));
        }

        /// <summary>
        /// Posts a dispatch mode together with an incoming Bird-shaped customer message.
        /// participantId becomes the stored contact_id, and the message id is how the test finds
        /// the logged row.
        /// </summary>
        static JObject Dispatch(string action, string gid, string mode, string messageId)
        {
            return Site.Post("WOSCustomize/" + action, new
            {
                order_gid = gid,
                dispatch_mode = mode,
                customer_message = new
                {
                    conversationMessageId = messageId,
                    status = "delivered",
                    sender = new { participant = new { participantId = "pp-" + messageId } },
                    body = new { type = "text", text = new { text = "Please deliver" } }
                }
            });
        }

        [Fact]
        public void DispatchModeIsSetFromTheMinimumTotalAndTheMaximumWeight()
        {
            // 300 equals demo's minimum order and 5 kg its weight limit. Both orders are accepted,
            // so each limit is inclusive.
            string atMinimum = Order("demo", "HBRM0020", "", 300);
            string atWeight = Order("demo", "HBRM0020", "", 900, "", "", "B2PR0020", 1);
            string message = Site.NewId("cm");

            Assert.True((bool)Dispatch("updateOrderDispatchModeWithtotalchecking", atMinimum, "DELIVERY", message)["status"]);
            Assert.True((bool)Dispatch("updateOrderDispatchModeWithKGchecking", atWeight, "CASH ON DELIVERY", Site.NewId("cm"))["status"]);

            Assert.Equal("DELIVERY", Kot(atMinimum, "order_type"));
            Assert.Equal("CASH ON DELIVERY", Kot(atWeight, "order_type"));
            // The customer message is stored with the order's branch, direction incoming, its text
            // and the delivered status.
            Assert.Equal("HBRM0020|pp-" + message + "|incoming|text|Please deliver|delivered", Site.ScalarWhen(
                "select concat_ws('|', branch_gid, contact_id, direction, type, message_text, status) from crm_trn_twhatsappmessages where message_id='" + message + "'", v => v != ""));
        }

        [Fact]
        public void DispatchModeIsRefusedUnderTheMinimumOrOverTheWeight()
        {
            // 299.5 is half a rupee under the minimum, and 5 kg + 0.25 kg passes the weight limit.
            // Both answer 102.
            string under = Order("demo", "HBRM0020", "", 299.5);
            string over = Order("demo", "HBRM0020", "", 900, "", "", "B2PR0020", 1, "B2PR0022", 1);

            Assert.Equal("102", (string)Dispatch("updateOrderDispatchModeWithtotalchecking", under, "DELIVERY", Site.NewId("cm"))["message"]);
            Assert.Equal("102", (string)Dispatch("updateOrderDispatchModeWithKGchecking", over, "DELIVERY", Site.NewId("cm"))["message"]);
            // Refused orders keep an empty order_type. The two values are joined so that one
            // assert checks both.
            Assert.Equal("|", Kot(under, "order_type") + "|" + Kot(over, "order_type"));
        }

        [Fact]
        public void B2bFlagComesFromTheCustomersContact()
        {
            // The order's phone belongs to a contact flagged B2B in demo. The answer echoes that
            // phone and the order's branch.
            var answer = Site.Post("WOSCustomize/checkb2bcustomerexists", new { order_gid = Order("demo", "HBRM0020", "DELIVERY", 400, "", "919840000020") });

            Assert.Equal("200", (string)answer["message"]);
            Assert.Equal("Y", (string)answer["B2B"]);
            Assert.Equal("919840000020", (string)answer["customer_phone"]);
            Assert.Equal("HBRM0020", (string)answer["branch_gid"]);
        }

        [Fact]
        public void B2bCheckTellsAnUnknownCustomerFromAnUnknownOrder()
        {
            var stranger = Site.Post("WOSCustomize/checkb2bcustomerexists", new { order_gid = Order("demo", "HBRM0020", "DELIVERY", 400, "", "919840000099") });
            var noOrder = Site.Post("WOSCustomize/checkb2bcustomerexists", new { order_gid = "VSOP-unknown" });

            // An order whose phone has no contact answers 102, and an order id with no row answers
            // 101. Neither answer sets status.
            Assert.Equal("102", (string)stranger["message"]);
            Assert.Equal("101", (string)noOrder["message"]);
            Assert.False((bool)stranger["status"] || (bool)noOrder["status"]);
        }
    }
}
