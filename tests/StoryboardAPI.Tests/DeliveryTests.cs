/*
 * Drives the delivery-charge, partner-order and token actions over HTTP, then checks both the JSON
 * answers and the order rows they leave behind. Each test inserts a fresh order with Order and
 * prices it through Deliver or DeliverTyped. It then reads the row back through Kot and checks
 * answer and row together in AssertCharged. Outgoing partner and geocoding requests are read back
 * with Site.Received and picked out by the text they carry, usually the order's gid. Tests can
 * therefore share the demo branches without reading each other's calls.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace StoryboardAPI.Tests
{
    /// <summary>Jobs 37 and 38: delivery charges priced by the branch's partner (api/WOSdelivery), Mealshift and LePont
    /// orders (api/MealshiftDelivery, api/LePont), and the rules the charges rest on.</summary>
    public class DeliveryTests
    {
        // Demo branches, all with addon1 0.05: HBRM0010 Porter from Anna Nagar (adjusted: a fare up to 100 -> 40, above -> 80),
        // HBRM0011 LePont from Adyar (packing charge 10), HBRM0012 Mealshift, HBRM0013 own delivery priced by pincode
        // (service charge 15). The stand-in's fares: Porter 30 + 10/km, LePont 35 + 9/km, Mealshift 40 + 8/km from T Nagar.
        static string Order(string branch, string type = "DELIVERY", string extraColumns = "", string extraValues = "")
        {
            // The gid is new on every call, so each test works on its own order row and can find
            // its own outgoing requests in the shared logs by this id.
            string gid = Site.NewId("VSOP");
            // extraColumns and extraValues are appended as raw SQL, so each must start with a
            // comma. The gid doubles as the contact name, and the 300 in both totals is the base
            // that every expected charge is added to.
            Site.Exec("insert into otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, line_items_total, contactperson_name, customer_phone" + extraColumns
                + ") values ('" + gid + "','" + branch + "','" + type + "',300,300,'" + gid + "','+919840012345'" + extraValues + ")");
            return gid;
        }

        // The WhatsApp form (read by the WOSDelivery... actions) and the saved address (read by the Existing... actions).
        static JObject Deliver(string action, string gid, string area, string pin, string delivery_cost = null)
        {
            return Site.Post("WOSdelivery/" + action, new
            {
                order_gid = gid, delivery_cost,
                address = gid + "," + area + ",Chennai," + pin,
                formResponse = new { jsonResponse = new { address_line1 = gid, address_line2 = area, city = "Chennai", state = "Tamil Nadu", pin_code = pin, contactperson_name = gid, opt_in = true } }
            });
        }

        // A form as customers type it: an apostrophe, a backslash, '#' and '&' (Adyar, 600020).
        static JObject DeliverTyped(string action, string gid, string line1)
        {
            // The gid is not in this address, so requests made from these calls have to be found
            // by the typed text instead.
            return Site.Post("WOSdelivery/" + action, new
            {
                order_gid = gid,
                address = line1 + ",Adyar,Chennai,600020",
                formResponse = new { jsonResponse = new { address_line1 = line1, address_line2 = "Adyar", city = "Chennai", state = "Tamil Nadu", pin_code = "600020",
                    contactperson_name = "Nila O'Brien", order_instructions = @"Gate code 12\34, ring twice", opt_in = true } }
            });
        }

        /// <summary>
        /// Returns the first column of the order's row as a string; column may be any SQL
        /// expression, which the tests use to join several values with '|'.
        /// </summary>
        static string Kot(string gid, string column) => Site.Scalar("select " + column + " from otl_trn_tkot where kot_gid='" + gid + "'");

        // The Mealshift and LePont actions take their arguments from the query string; some answer 204.
        static int Call(string actionWithQuery)
        {
            // Only the status code is read, so an answer with no body, such as 204, can still be
            // checked.
            using (var http = new HttpClient())
                return (int)http.PostAsync(Site.Api + actionWithQuery, new StringContent("")).Result.StatusCode;
        }

        /// <summary>
        /// The answer and the stored row must agree: both charges equal charge, and both totals
        /// equal 300 plus charge, e.g. 45 gives 345.
        /// </summary>
        static void AssertCharged(string gid, JObject answer, double charge)
        {
            Assert.True((bool)answer["status"], (string)answer["message"]);
            Assert.Equal(charge, (double)answer["delivery_cost"]);
            Assert.Equal(300 + charge, (double)answer["kot_total_price"]);
            Assert.Equal(charge, double.Parse(Kot(gid, "kot_delivery_charges")));
            Assert.Equal(300 + charge, double.Parse(Kot(gid, "kot_tot_price")));
        }

        /// <summary>
        /// The six charges line up with the actions in order: the form, the existing-customer form,
        /// the existing customer, then each of these with addon. HBRM0011 gives 45 + 0.05 × (45 +
        /// 300) = 62.25, and HBRM0012 gives 81 + 0.05 × 381 = 100.05. HBRM0010 gives 136 + 0.05 ×
        /// 435.87 ≈ 157.8. For HBRM0013 the addon form adds only the service 15 (65), while the
        /// last action adds 5 % of 50 as well, giving 67.5.
        /// </summary>
        [Theory]
        [InlineData("HBRM0010", 80, 80, 135.87, 157.8, 157.8, 157.8)]     // fare 135.87: adjusted, then round(fare) + 5 % of (fare + items)
        [InlineData("HBRM0011", 45, 45, 45, 62.25, 62.25, 62.25)]         // 0 km: 35 + packing 10
        [InlineData("HBRM0012", 81, 81, 81, 100.05, 100.05, 100.05)]
        [InlineData("HBRM0013", 50, 50, 50, 65, 65, 67.5)]                // pincode 50; + service 15, but the last action always adds 5 %
        public void EachDeliveryFormChargesWhatTheBranchsPartnerAsks(string branch, params double[] charges)
        {
            string[] actions = { "WOSDeliveryPartnerForm", "ExistingCustomerDeliveryCODPartnerform", "ExistingCustomerDeliveryCODPartner",
                "WOSDeliveryPartnerFormwithaddon", "ExistingCustomerDeliveryCODPartnerformwithaddon", "ExistingCustomerDeliveryCODPartnerwithaddon" };
            for (int i = 0; i < actions.Length; i++)
            {
                // A fresh order for each action, so every action starts from a total of 300 and no
                // delivery charge.
                string gid = Order(branch);
                AssertCharged(gid, Deliver(actions[i], gid, "Adyar", "600020"), charges[i]);
            }
        }

        [Fact]
        public void MealshiftAndLePontOrdersReachTheirPartnersWithTheOrdersData()
        {
            // Both orders are priced through the form first, so each has its address and charge
            // saved before its partner order is created.
            string meal = Order("HBRM0012");
            string lepont = Order("HBRM0011");
            Deliver("WOSDeliveryPartnerForm", meal, "Adyar", "600020");
            Deliver("WOSDeliveryPartnerForm", lepont, "Adyar", "600020");

            // The token renewal for HBRM0012 and the order creation for HBRM0011 answer 204 with
            // no body, so they go through Call; the HBRM0012 order creation answers JSON with a
            // status.
            Assert.Equal(204, Call("MealshiftDelivery/MsexpiresTokenRegenrate?branch_gid=HBRM0012&c_code=demo"));
            Assert.True((bool)Site.Post("MealshiftDelivery/DeliveryOrderCreations?c_code=demo&order_gid=" + meal, new { })["status"]);
            Assert.Equal(204, Call("LePont/LePontOrderCreation?c_code=demo&order_gid=" + lepont));

            // The last token request must send the branch's secret in the request body.
            Assert.Equal("secret=ms-secret-12", (string)Site.Received("/mealshift/auth/token").Last()["body"]);
            // The publish request is matched by gid, which appears in its id, name and address.
            var publish = Site.Received("/mealshift/integration/tech-one/publish").Last(r => ((string)r["body"]).Contains(meal));
            Assert.Equal(Site.Scalar("select delivery_partner_token from hrm_mst_tbranch where branch_gid='HBRM0012'"), (string)publish["headers"]["ms-partner-token"]);
            var order = JObject.Parse((string)publish["body"]);
            // The amount must be the whole number 81, the charge priced earlier. The full address
            // adds the state between city and pincode, which the form's joined address lacks.
            Assert.Equal(new object[] { meal, "MS-CLIENT-12", meal, "+919840012345", 81L, meal + ",Adyar,Chennai,Tamil Nadu,600020" },
                new object[] { (string)order["id"], (string)order["clientReference"], (string)order["customer"]["name"], (string)order["customer"]["phone"], (long)order["payment"]["amount"], (string)order["location"]["fullAddress"] });
            // The partner's order reference is saved on the order row.
            Assert.StartsWith("MS-", Kot(meal, "deliveryOrder_id"));

            var create = JObject.Parse((string)Site.Received("/lepont/create-order").Last(r => ((string)r["body"]).Contains(lepont))["body"]);
            // The drop point is the geocoded Adyar point, and the customer's number is sent as
            // 9840012345, the stored +919840012345 without its +91.
            Assert.Equal(new object[] { 13.0012, 80.2565, "9840012345", "9800000011", "Food" },
                new object[] { (double)create["dropAddress"][0]["geoLocation"]["latitude"], (double)create["dropAddress"][0]["geoLocation"]["longitude"],
                    (string)create["customerContactNo"], (string)create["restaurantContactNo"], (string)create["packageContents"] });
            Assert.StartsWith("LP", Kot(lepont, "deliveryOrder_id"));
            // Order created, with a fee of 35.00 for 0.00 km: at 0 km only the base fare is left.
            Assert.Equal("Y|35.00|0.00", Kot(lepont, "concat_ws('|', order_creation, delivery_fee_amount, delivery_km)"));
            // estimated_pickup_time must lie within 300 seconds of the database's UTC clock in
            // either direction.
            Assert.Equal("1", Kot(lepont, "abs(timestampdiff(second, estimated_pickup_time, utc_timestamp())) < 300"));   // LePont's createdAt, as MariaDB reads it
        }

        [Fact]
        public void PorterIsAskedFromTheBranchToTheGeocodedDropAndItsFareIsAdjusted()
        {
            string gid = Order("HBRM0010");

            // Anna Nagar geocodes to the branch's own point, so the trip is 0 km and the fare is
            // 30, which the adjustment raises to 40.
            AssertCharged(gid, Deliver("WOSDeliveryPartnerForm", gid, "Anna Nagar", "600040"), 40);   // fare 30 <= 100: the minimum

            // The quote is matched by gid, which its body carries in the customer's details.
            var quote = Site.Received("/porter/v1/get_quote").Last(r => ((string)r["body"]).Contains(gid));
            Assert.Equal("porter-demo-key", (string)quote["headers"]["x-api-key"]);
            var body = JObject.Parse((string)quote["body"]);
            // Pickup and drop are the same point: the branch origin, and Anna Nagar's geocode.
            Assert.Equal(new[] { 13.085, 80.2101, 13.085, 80.2101 }, new[] { (double)body["pickup_details"]["lat"], (double)body["pickup_details"]["lng"],
                (double)body["drop_details"]["lat"], (double)body["drop_details"]["lng"] });
            // The mobile is sent as ten digits, with the +91 of the stored phone removed.
            Assert.Equal("9840012345", (string)body["customer"]["mobile"]["number"]);
            // The geocoded drop point is saved on the order row.
            Assert.Equal("13.085|80.2101", Kot(gid, "concat(latitude_to, '|', longitude_to)"));
        }

        [Fact]
        public void AStoredDropPointIsNotGeocodedAgain()
        {
            // The extras start with commas, as Order needs, so the row has a drop point before any
            // delivery call.
            string gid = Order("HBRM0010", "DELIVERY", ", latitude_to, longitude_to", ",'13.0339','80.2619'");   // Mylapore

            // This action passes the fare through unadjusted, as the theory's 135.87 shows, so
            // 109.86 is the fare to the stored point rather than to Adyar.
            AssertCharged(gid, Deliver("ExistingCustomerDeliveryCODPartner", gid, "Adyar", "600020"), 109.86);

            // Any geocoding request for this order would carry its gid inside the address, so no
            // request path may contain it.
            Assert.DoesNotContain(Site.Received("/google/maps/api/geocode/json"), r => ((string)r["path"]).Contains(gid));
        }

        [Fact]
        public void PorterRefusingTheQuotePricesTheDeliveryAtZero()
        {
            // A fresh branch with an empty delivery_token, so the failing quote touches no demo
            // branch.
            string branch = Site.NewId("HBRM");
            Site.Exec("insert into hrm_mst_tbranch (branch_gid, delivery_partner, latitude_from, longitude_from, delivery_token) values ('" + branch + "','PORTER','13.085','80.2101','')");
            string gid = Order(branch);

            // The refused quote leaves a charge of 0 and a total of 300, while the answer's status
            // is still true.
            AssertCharged(gid, Deliver("ExistingCustomerDeliveryCODPartner", gid, "Adyar", "600020"), 0);
            // 401 is the quote's own status as logged by Site.Received.
            Assert.Equal(401, (int)Site.Received("/porter/v1/get_quote").Last(r => ((string)r["body"]).Contains(gid))["status"]);
        }

        [Fact]
        public void ALePontBranchWithoutAnExtraChargeIsPricedByLePontAlone()
        {
            string branch = Site.NewId("HBRM");
            // This branch has no packing charge set, unlike HBRM0011.
            Site.Exec("insert into hrm_mst_tbranch (branch_gid, delivery_partner, latitude_from, longitude_from, delivery_token) values ('" + branch + "','LEPONT','13.0012','80.2565','lepont-demo-key')");
            string gid = Order(branch);

            // 35 is the base fare alone, where HBRM0011 adds packing 10 to reach 45.
            AssertCharged(gid, Deliver("ExistingCustomerDeliveryCODPartner", gid, "Adyar", "600020"), 35);   // 0 km
        }

        [Fact]
        public void WhatTheCustomerTypedReachesGoogleThePartnerAndTheOrderUnchanged()
        {
            // line1 holds '#', '&', a backslash and an apostrophe, any of which can break URL,
            // JSON or SQL text built by concatenation.
            string line1 = @"Flat #4 & 5\B, O'Brien Lane";
            // Four orders on three branches, each paired with the charge its action gives in the
            // theory above; the tuple names let the loop deconstruct them.
            var orders = new[] { ("HBRM0010", "WOSDeliveryPartnerForm", 80.0), ("HBRM0012", "WOSDeliveryPartnerFormwithaddon", 100.05),
                ("HBRM0013", "ExistingCustomerDeliveryCODPartnerform", 50.0), ("HBRM0013", "ExistingCustomerDeliveryCODPartnerformwithaddon", 65.0) }
                .Select(o => (gid: Order(o.Item1), action: o.Item2, charge: o.Item3)).ToArray();
            // The doubled quote is SQL's escape, so the stored contact name holds a single
            // apostrophe, the same as the form's.
            Site.Exec("update otl_trn_tkot set contactperson_name = 'Nila O''Brien' where kot_gid in ('" + string.Join("','", orders.Select(o => o.gid)) + "')");

            foreach (var (gid, action, charge) in orders)
            {
                // Each call must price correctly and store the name and instructions exactly as
                // typed, backslash included.
                AssertCharged(gid, DeliverTyped(action, gid, line1), charge);
                Assert.Equal(@"Nila O'Brien|Gate code 12\34, ring twice", Kot(gid, "concat_ws('|', contactperson_name, order_instructions)"));
            }
            // Only the first two orders have their saved address checked; it must match the typed
            // line with the state added.
            foreach (var gid in orders.Take(2).Select(o => o.gid))
                Assert.Equal(line1 + ",Adyar,Chennai,Tamil Nadu,600020", Kot(gid, "address"));
            // The typed Adyar address geocodes to the same point sent as the drop in the
            // partner-order test above.
            Assert.Equal("13.0012|80.2565", Kot(orders[0].gid, "concat(latitude_to, '|', longitude_to)"));   // Porter's drop point, geocoded
            // These requests carry no gid, so the quote is found by the typed "Flat #4" text.
            var quote = JObject.Parse((string)Site.Received("/mealshift/integration/tech-one/request-quote").Last(r => ((string)r["body"]).Contains("Flat #4"))["body"]);
            Assert.Equal(line1 + ",Adyar,Chennai,Tamil Nadu,600020", (string)quote["address"]);
        }

        [Fact]
        public void SavedOrdersArePricedByTheirOwnPincodeBeforeTheAddress()
        {
            // The row's own pincode, 600004, is set before delivery, so the charge comes from it
            // and not from the form's 600020.
            string gid = Order("HBRM0013", "DELIVERY", ", pincode", ",'600004'");

            // 30 is that pincode's price, compared with the 50 that 600020 gives in the theory.
            AssertCharged(gid, Deliver("ExistingCustomerDeliveryCODPartner", gid, "Adyar", "600020"), 30);
        }

        [Fact]
        public void OrdersTheBranchDoesNotDeliverAreNotCharged()
        {
            // Velachery 600042 is not served by HBRM0010, and a PICK UP order at HBRM0013 is not a
            // delivery.
            string unserved = Order("HBRM0010");
            string pickUp = Order("HBRM0013", "PICK UP");

            var form = Deliver("WOSDeliveryPartnerForm", unserved, "Velachery", "600042");
            // Each refused entry below uses a fresh HBRM0013 order, four actions each with no cost
            // and with a cost of 25, plus the form's answer, nine in all.
            var notDelivery = Deliver("ExistingCustomerDeliveryCODPartnerform", pickUp, "Adyar", "600020");
            // the existing-customer actions stop at an unserved pincode as the form does, whether or not the request brings a delivery cost
            var refused = new[] { "ExistingCustomerDeliveryCODPartnerform", "ExistingCustomerDeliveryCODPartner", "ExistingCustomerDeliveryCODPartnerformwithaddon",
                "ExistingCustomerDeliveryCODPartnerwithaddon" }.SelectMany(action => new[] { null, "25" }.Select(cost =>
                { string gid = Order("HBRM0013"); return (gid, Deliver(action, gid, "Velachery", "600042", cost)); })).Append((unserved, form)).ToArray();

            // "103" marks an order that isn't a delivery, and "102" an unserved pincode.
            Assert.Equal("103", (string)notDelivery["message"]);
            Assert.All(refused, x => Assert.Equal("102", (string)x.Item2["message"]));
            // No refusal may touch the order: the total stays 300.00 and the charge 0.00, with the
            // two decimals the columns hold.
            foreach (var (gid, answer) in refused.Append((pickUp, notDelivery)))
            {
                Assert.False((bool)answer["status"]);
                Assert.Equal("300.00|0.00", Kot(gid, "concat(kot_tot_price, '|', kot_delivery_charges)"));
            }
            // The unserved order must be stopped before any partner quote is asked for.
            Assert.DoesNotContain(Site.Received("/porter/v1/get_quote"), r => ((string)r["body"]).Contains(unserved));
        }

        [Theory]
        [InlineData("'2024-01-01'")]
        [InlineData("null")]                                   // never had a token
        [InlineData("utc_timestamp() - interval 1 minute")]    // ran out earlier today
        public void AnExpiredMealshiftTokenIsRenewedBeforeTheQuote(string expiry)
        {
            // expiry is spliced in as raw SQL, so it can be a literal, null or a computed time;
            // each case leaves the token unusable.
            Site.Exec("update hrm_mst_tbranch set msexpiry_date = " + expiry + " where branch_gid = 'HBRM0012'");
            string gid = Order("HBRM0012");

            // The quote still prices at 81, so the token must have been renewed before it.
            AssertCharged(gid, Deliver("ExistingCustomerDeliveryCODPartner", gid, "Adyar", "600020"), 81);

            var quote = Site.Received("/mealshift/integration/tech-one/request-quote").Last(r => ((string)r["body"]).Contains(gid));
            // The quote must carry the token now stored, and the stored expiry must lie in the
            // future.
            Assert.Equal(Site.Scalar("select delivery_partner_token from hrm_mst_tbranch where branch_gid='HBRM0012'"), (string)quote["headers"]["ms-partner-token"]);
            Assert.Equal("1", Site.Scalar("select msexpiry_date > utc_timestamp() from hrm_mst_tbranch where branch_gid='HBRM0012'"));
            // delivery_fee_amount keeps the fee that the partner quoted.
            Assert.Equal("81.00", Kot(gid, "delivery_fee_amount"));
        }
    }
}
