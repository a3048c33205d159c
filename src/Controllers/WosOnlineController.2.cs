/*
 * Creates a hosted payment link for a stored order through either Stripe Checkout or Razorpay
 * Payment Links, splitting the payout between connected accounts according to branch settings. The
 * one POST action checks the company code against the database schemas, reads the order's total,
 * charges, discount and existing link from the order row, and reads split factors and flags from
 * the branch row. It then asks onlineorderpaymentgateway which provider and credentials the branch
 * uses. Next it builds a provider-specific request whose line items or transfers depend on the
 * branch's gateway variation and the order type, and sends it synchronously. On success it stores
 * the shortened link on the request model and hands sending of the link to sendPaymentLink on a
 * separate thread.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using StoryboardAPI.Models;
using StoryboardAPI.Models.MdlWosOnline;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using static StoryboardAPI.Models.MdlWosOnline.MdlWosOnline;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        #region Primary split payment

        /// <summary>
        /// Bound by action name to a POST route; the same model instance carries the request inputs
        /// (c_code, order_gid, currency_code) in and the outcome (payment_link, status, message,
        /// discount and totals) back out.
        /// </summary>
        [HttpPost]
        [ActionName("OOPrimarysplitpaymentlinkrp")]
        public HttpResponseMessage OOPrimarysplitpaymentlinkrp([FromBody] MdlOnlineOrderDispatchMode values)
        {
            // Database reads, number parsing and both gateway calls all run inside this try, so a
            // malformed column value, a missing app setting or a network error ends in the catch
            // with a generic message.
            try
            {
                // These locals start empty or zero, so when the order or branch row is not found
                // they keep these defaults; the switches below then fall to their default or empty
                // branches instead of failing.
                string branch_gid = "";
                string customer_phone = "";
                double delivery_charges = 0;
                string hotel_promo_flag = "";
                string additional_charges = "";
                string gateway_variation = "";
                string order_type = "";
                string acc_id = "";
                string charges_amount_flag = "";
                double charges_amount = 0;
                // primary_amount (addon1) is used as a multiplier on the order amount and
                // Secondary_amount (addon2) as a fixed sum added to it when the split shares are
                // computed below.
                double primary_amount = 0;
                double Secondary_amount = 0;
                double addon_charges = 0;
                // Holds the link already stored on the order; an empty value marks the first link
                // for the order and decides whether the discount and add-on charges are applied to
                // amount.
                string payment_link = "";
                string c_code = values.c_code;
                // Company codes are schema names: this counts schemata whose name matches the
                // escaped code, so the code must name an existing schema before it is used as the
                // schema qualifier in each later query.
                msSQL = "select count(*) from information_schema.schemata where schema_name = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(c_code ?? "") + "'";
                string schema_count = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                // An empty or null code, an empty scalar result or a count of zero all reject the
                // request with a 200 response and a message; no order data is read in that case.
                if (string.IsNullOrEmpty(c_code) || string.IsNullOrEmpty(schema_count) || schema_count == "0")
                {
                    values.message = "Error occured while generating payment link: Unknown company code";
                    return Request.CreateResponse(HttpStatusCode.OK, values);
                }
                // A null order id becomes an empty string so the lookups simply find no row;
                // values.order_gid itself stays unescaped and is reused as-is in messages and
                // callback URLs.
                string order_gid = values.order_gid == null ? "" : MySql.Data.MySqlClient.MySqlHelper.EscapeString(values.order_gid);
                // kot_tot_price is the stored order total that every gateway amount below is
                // derived from.
                msSQL = "select kot_tot_price from " + c_code + ".otl_trn_tkot where kot_gid = '" + order_gid + "'";
                // The scalar query runs twice, once for the emptiness test and once for the value;
                // an empty result becomes 0.00, which the zero check below turns into an error
                // message, while non-numeric text makes double.Parse throw.
                double amount = double.Parse(objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log") != "" ? objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log") : "0.00");
                // One row of the order supplies the branch that owns it, the order type that
                // selects the split formula, and the delivery and add-on charges that some
                // formulas add or subtract.
                msSQL = "select branch_gid,customer_phone,kot_delivery_charges,addon_charges,order_type,payment_link from " + c_code + ".otl_trn_tkot where kot_gid = '" + order_gid + "'";
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                // Only the first row is read; if the order id matches nothing, branch_gid stays
                // empty and the branch query below finds no settings either.
                if (objODBCdatareader1.Read())
                {
                    branch_gid = objODBCdatareader1["branch_gid"].ToString();
                    order_type = objODBCdatareader1["order_type"].ToString();
                    // DBNull.ToString() yields an empty string, so a NULL delivery or add-on
                    // charge makes double.Parse throw and the request ends in the catch, unlike
                    // addon1 and addon2 below, which map NULL to zero.
                    delivery_charges = double.Parse(objODBCdatareader1["kot_delivery_charges"].ToString());
                    addon_charges = double.Parse(objODBCdatareader1["addon_charges"].ToString());
                    customer_phone = objODBCdatareader1["customer_phone"].ToString();
                    payment_link = objODBCdatareader1["payment_link"].ToString();
                }
                // The reader lives in the controller member objODBCdatareader1 and is reused for
                // the branch query, so it is closed here before being reassigned.
                objODBCdatareader1.Close();
                // The branch row supplies the gateway variation that selects the split scheme, the
                // flags that decide whether add-on and flat charges take part, and the two split
                // factors.
                msSQL = "select promo_flag,addon1,gateway_variation,addon2,additional_charges,charges_amount,charges_amount_flag from " + c_code + " .hrm_mst_tbranch where branch_gid = '" + branch_gid + "' ";
                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader1.Read())
                {
                    hotel_promo_flag = objODBCdatareader1["promo_flag"].ToString();
                    // additional_charges equal to "Y" lets the Stripe path add the order's add-on
                    // charges to the amount; charges_amount_flag equal to "Y" selects the Razorpay
                    // switch that also deducts charges_amount from transfers.
                    additional_charges = objODBCdatareader1["additional_charges"].ToString();
                    gateway_variation = objODBCdatareader1["gateway_variation"].ToString();
                    charges_amount_flag = objODBCdatareader1["charges_amount_flag"].ToString();
                    // Parsed the same way as the order's charges, so a NULL charges_amount on the
                    // branch throws and aborts the request through the catch.
                    charges_amount = double.Parse(objODBCdatareader1["charges_amount"].ToString());
                    primary_amount = objODBCdatareader1["addon1"] != DBNull.Value ? Convert.ToDouble(objODBCdatareader1["addon1"]) : 0.0;
                    Secondary_amount = objODBCdatareader1["addon2"] != DBNull.Value ? Convert.ToDouble(objODBCdatareader1["addon2"]) : 0.0;
                }
                // Closed before the next step so that only the finally block's safety close
                // remains pending if a later step throws.
                objODBCdatareader1.Close();
                msSQL = "select discount_amount from " + c_code + ".otl_trn_tkot where kot_gid = '" + order_gid + "'";
                // Read the same way as the total: an empty result becomes zero, and a zero
                // discount leaves amount untouched below.
                double discount_amount = double.Parse(objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log") != "" ? objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log") : "0.00");

                // The test runs on the stored total before any discount is subtracted, so only an
                // order with a zero or unfound total is rejected here; a discount that brings the
                // total to zero is not caught by this check.
                if (amount == 00)
                {
                    values.message = "Error occured while generating payment link: Order values is 0 for the order: " + values.order_gid;
                    return Request.CreateResponse(HttpStatusCode.OK, values);
                }
                else
                {
                    // Any non-zero discount, positive or negative, is recorded on the response; it
                    // is subtracted from amount only when no link exists yet.
                    if (discount_amount != 0)
                    {
                        // an order that has had a link keeps the total it was made for (sendPaymentLink): the discount is taken once
                        if (payment_link == "")
                        {
                            // For example, a stored total of 600 with a discount of 100 gives 500
                            // on the first link request; a repeat request for an order that
                            // already has a link keeps 600.
                            amount = amount - discount_amount;
                        }
                        // The discount is reported back even when it was not subtracted on this
                        // call, so the caller always sees the order's stored discount.
                        values.discount_amount = discount_amount.ToString();
                    }
                    // The lookup returns the provider name and credentials for the branch; a
                    // provider other than STRIPE or RAZORPAY matches neither branch, so no link is
                    // created and values.status is left as the caller sent it.
                    onlineorderpaymentgateway license_response = onlineorderpaymentgateway(c_code, branch_gid);
                    if (license_response.payment_gateway == "STRIPE")
                    {
                        // Stripe takes the secret key as the Basic-auth user name with an empty
                        // password, hence the trailing colon before Base64 encoding.
                        string token = Convert.ToBase64String(Encoding.ASCII.GetBytes(license_response.stripe_key + ":"));
                        string authorizationHeader = "Basic " + token;
                        // ServicePointManager.SecurityProtocol is process-wide, so this assignment
                        // affects every outgoing connection made by the application from here on,
                        // not only this request.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // The base URL comes from the stripeBaseURL app setting; if that key is
                        // absent, ToString() on null throws and the catch produces the generic
                        // message.
                        var client_response = new RestClient(ConfigurationManager.AppSettings["stripeBaseURL"].ToString());
                        // Checkout Sessions are created with form-encoded fields, which is why
                        // every value below is added with AddParameter using bracketed field names
                        // rather than as a JSON body.
                        var request = new RestRequest("/v1/checkout/sessions", Method.POST);
                        request.AddHeader("Authorization", authorizationHeader);
                        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                        string expiresAt;
                        // Sets the session to lapse 31 minutes after this request, expressed as
                        // Unix seconds as the expires_at field requires.
                        DateTimeOffset currentTime = DateTimeOffset.Now;
                        DateTimeOffset futureTime = currentTime.AddMinutes(31);
                        expiresAt = futureTime.ToUnixTimeSeconds().ToString();
                        // With additional_charges "Y" and no existing link, the add-on charges are
                        // folded into the charged amount, for example 500 + 20 = 520; this
                        // adjusted amount is also what sendPaymentLink receives.
                        if (additional_charges == "Y" && payment_link == "")
                        {
                            amount = amount + addon_charges;
                        }
                        // gateway_variation picks how money is divided: split and the default send
                        // a computed share to the branch's connected account, base sends nothing
                        // onward, basesplit forwards only charges, and multisplit adds no line
                        // items on this path.
                        switch (gateway_variation)
                        {
                            case "split":
                                // Every variation except base reads the branch's single connected
                                // account of type ALL; if none is stored, acc_id is empty and is
                                // sent as an empty destination.
                                msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                if (order_type == "DINE-IN")
                                {
                                    double main_price1;
                                    // Worked example: amount 500, addon1 0.1 and addon2 5 give
                                    // main_price1 = Math.Round(50, 2) + 5 = 55; the share is
                                    // rounded to two decimals before the fixed part is added.
                                    main_price1 = Math.Round(amount * primary_amount, 2) + Secondary_amount;
                                    // Stripe amounts are integer minor units, so both values are
                                    // scaled by 100 and rounded (Math.Round rounds exact midpoints
                                    // to even); here main is 5500 and stripe_amount is 50000.
                                    int main = (int)Math.Round((main_price1) * 100);
                                    int stripe_amount= (int)Math.Round((amount) * 100);
                                    // Stripe takes its currency from the request's currency_code,
                                    // whereas the Razorpay payloads below use INR, and the single
                                    // line item's product name comes from the stripe_final_value
                                    // app setting.
                                    request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                    request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                    request.AddParameter("line_items[0][price_data][unit_amount]", stripe_amount);
                                    request.AddParameter("line_items[0][quantity]", 1);
                                    // transfer_data sends the given amount of the charge to the
                                    // destination connected account; for dine-in that is the
                                    // computed share alone, without add-on or delivery charges.
                                    request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                    request.AddParameter("payment_intent_data[transfer_data][amount]", main);
                                }
                                else if (order_type == "PICK UP")
                                {
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2) + Secondary_amount;
                                        // Pick-up adds the add-on charges to the forwarded share:
                                        // with main_price1 55 and add-on 20, main = (55 + 20) ×
                                        // 100 = 7500, while the line item still carries the full
                                        // amount.
                                        int main = (int)Math.Round((main_price1 + addon_charges) * 100);
                                        int stripe_amount = (int)Math.Round((amount) * 100);
                                        request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                        request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                        request.AddParameter("line_items[0][price_data][unit_amount]", stripe_amount);
                                        request.AddParameter("line_items[0][quantity]", 1);
                                        request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                        request.AddParameter("payment_intent_data[transfer_data][amount]", main);
                                    }
                                }
                                else if (order_type == "DELIVERY")
                                {
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2) + Secondary_amount;
                                        // Delivery forwards the share plus add-on and delivery
                                        // charges: amount 560, addon1 0.1, addon2 5 give
                                        // main_price1 61; with add-on 20 and delivery 40, main =
                                        // (61 + 20 + 40) × 100 = 12100 of a 56000 line item.
                                        int main = (int)Math.Round((main_price1 + addon_charges + delivery_charges) * 100);
                                        int stripe_amount = (int)Math.Round((amount) * 100);
                                        request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                        request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                        request.AddParameter("line_items[0][price_data][unit_amount]", stripe_amount);
                                        request.AddParameter("line_items[0][quantity]", 1);
                                        request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                        request.AddParameter("payment_intent_data[transfer_data][amount]", main);
                                    }
                                }
                                else
                                {
                                }
                                // An order type other than the three handled adds no line items or
                                // transfer for this variation, and the request is still sent with
                                // only the common fields added after the switch.
                                break;
                            case "base":
                                {
                                    // base charges the whole amount as a single line item with no
                                    // transfer_data, so the full payment stays with the account
                                    // whose key signed the request.
                                    int stripe_amount = (int)Math.Round((amount) * 100);
                                    request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                    request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                    request.AddParameter("line_items[0][price_data][unit_amount]", (int)(stripe_amount));
                                    request.AddParameter("line_items[0][quantity]", 1);
                                }
                                break;
                            case "basesplit":
                                // basesplit looks up the same ALL-type account but forwards only
                                // the fixed charges, not a percentage share of the order.
                                msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                if (order_type == "DINE-IN")
                                {
                                    {
                                        // Dine-in under basesplit has no charges to forward, so it
                                        // sends the plain line item without transfer_data.
                                        int stripe_amount = (int)Math.Round((amount) * 100);
                                        request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                        request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                        request.AddParameter("line_items[0][price_data][unit_amount]", (int)(stripe_amount));
                                        request.AddParameter("line_items[0][quantity]", 1);
                                    }
                                }
                                else if (order_type == "PICK UP")
                                {
                                    {
                                        // For pick-up, stripe_amount holds the transferred add-on
                                        // charges and Stripe_value the charged total; with amount
                                        // 520 and add-on 20 the line item is 52000 and the
                                        // transfer 2000.
                                        int stripe_amount = (int)Math.Round((addon_charges) * 100);
                                        int Stripe_value = (int)Math.Round((amount) * 100);
                                        request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                        request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                        request.AddParameter("line_items[0][price_data][unit_amount]", Stripe_value);
                                        request.AddParameter("line_items[0][quantity]", 1);
                                        request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                        request.AddParameter("payment_intent_data[transfer_data][amount]", stripe_amount);
                                    }
                                }
                                else if (order_type == "DELIVERY")
                                {
                                    {
                                        // Delivery forwards add-on plus delivery charges: add-on
                                        // 20 and delivery 40 give a transfer of 6000 against the
                                        // full amount as the unit price.
                                        int stripe_amount = (int)Math.Round((addon_charges + delivery_charges) * 100);
                                        int Stripe_value = (int)Math.Round((amount) * 100);
                                        request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                        request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                        request.AddParameter("line_items[0][price_data][unit_amount]", Stripe_value);
                                        request.AddParameter("line_items[0][quantity]", 1);
                                        request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                        request.AddParameter("payment_intent_data[transfer_data][amount]", stripe_amount);
                                    }
                                }
                                else
                                {
                                }
                                break;
                            case "multisplit":
                                {
                                    // On the Stripe path multisplit breaks out immediately, so the
                                    // session request carries only mode, expiry and success URL.
                                    break;
                                }
                            default:
                                // Any unlisted variation, including an empty one from a missing
                                // branch row, repeats the split formulas against the ALL-type
                                // account.
                                msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                if (order_type == "DINE-IN")
                                {
                                    double main_price1;
                                    main_price1 = Math.Round(amount * primary_amount, 2) + Secondary_amount;
                                    int main = (int)Math.Round((main_price1) * 100);
                                    int stripe_amount = (int)Math.Round((amount) * 100);
                                    request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                    request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                    request.AddParameter("line_items[0][price_data][unit_amount]", (int)(stripe_amount));
                                    request.AddParameter("line_items[0][quantity]", 1);
                                    request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                    request.AddParameter("payment_intent_data[transfer_data][amount]", main);
                                }
                                else if (order_type == "PICK UP")
                                {
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2) + Secondary_amount;
                                        int main = (int)Math.Round((main_price1 + addon_charges) * 100);
                                        int stripe_amount = (int)Math.Round((amount) * 100);
                                        request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                        request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                        request.AddParameter("line_items[0][price_data][unit_amount]", (int)(stripe_amount));
                                        request.AddParameter("line_items[0][quantity]", 1);
                                        request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                        request.AddParameter("payment_intent_data[transfer_data][amount]", main);
                                    }
                                }
                                else if (order_type == "DELIVERY")
                                {
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2) + Secondary_amount;
                                        // In this default branch the delivery transfer is the
                                        // share plus add-on charges only; delivery_charges are not
                                        // added here, unlike the split case.
                                        int main = (int)Math.Round((main_price1 + addon_charges) * 100);
                                        int stripe_amount = (int)Math.Round((amount) * 100);
                                        request.AddParameter("line_items[0][price_data][currency]", values.currency_code);
                                        request.AddParameter("line_items[0][price_data][product_data][name]", ConfigurationManager.AppSettings["stripe_final_value"].ToString());
                                        request.AddParameter("line_items[0][price_data][unit_amount]", (int)(stripe_amount));
                                        request.AddParameter("line_items[0][quantity]", 1);
                                        request.AddParameter("payment_intent_data[transfer_data][destination]", acc_id);
                                        request.AddParameter("payment_intent_data[transfer_data][amount]", main);
                                    }
                                }
                                else
                                {
                                }
                                break;
                        }
                        // These fields are added for every variation: a one-off payment mode, the
                        // expiry computed above, and the return address.
                        request.AddParameter("mode", "payment");
                        request.AddParameter("expires_at", expiresAt);
                        // The paymentredirect_URL setting is concatenated directly with the order
                        // id, a literal "&v2=" and the company code, so the configured prefix must
                        // already end where the order id belongs in the query string.
                        request.AddParameter("success_url", ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code);
                        // The call blocks the request thread until Stripe answers; only an HTTP
                        // 200 reply counts as success below.
                        IRestResponse response = client_response.Execute(request);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // The reply is read into MdlStripeCheckout for its url and id; the id
                            // is passed on to sendPaymentLink together with the shortened link.
                            MdlStripeCheckout objMdlStripeCheckout = JsonConvert.DeserializeObject<MdlStripeCheckout>(response.Content);
                            // Only the part after the checkout host prefix is kept in
                            // values.payment_link; whatever consumes it must prepend that host
                            // again.
                            values.payment_link = objMdlStripeCheckout.url.Replace("https://checkout.stripe.com/", "");
                            // HttpContext.Current is bound to the request thread and is null on a
                            // new thread, so the current context is captured here and assigned
                            // inside the delegate before sendPaymentLink runs.
                            var ctx = HttpContext.Current;
                            Thread objthread = new Thread(delegate () { HttpContext.Current = ctx; sendPaymentLink(c_code, objMdlStripeCheckout.id, values.payment_link, branch_gid, customer_phone, values.order_gid, (addon_charges).ToString(), amount.ToString()); });
                            // The thread is started and not joined, so the response returns at
                            // once; anything sendPaymentLink throws happens outside this try and
                            // is not reflected in the response.
                            objthread.Start();

                            // status is set once the session exists, regardless of whether the
                            // background send later succeeds.
                            values.status = true;
                        }
                        else
                        {
                            // A non-200 Stripe reply is only written to the audit log;
                            // values.message is left unchanged, so the caller sees no status and
                            // no error text for this case.
                            objcmnfunctions.LogForAudit("error occured while generating payment link: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/createPaymentLink.txt");
                        }
                    }
                    else if (license_response.payment_gateway == "RAZORPAY")
                    {
                        // GetMasterGID issues a new id of the RQST kind for the company, and the
                        // company code is prefixed with a pipe separator to form the reference_id
                        // sent to Razorpay.
                        string reference_id = objcmnfunctions.GetMasterGID("RQST", c_code, "", "");
                        reference_id = c_code + "|" + reference_id;
                        // Razorpay uses Basic auth with the account name as user and the account
                        // password as secret, both taken from the gateway lookup.
                        string token = Convert.ToBase64String(Encoding.ASCII.GetBytes(license_response.razorpay_accname + ":" + license_response.razorpay_accpwd));
                        string authorizationHeader = "Basic " + token;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // On this path amount has the discount applied but, unlike the Stripe
                        // branch, has not had the add-on charges added.
                        var client_response = new RestClient(ConfigurationManager.AppSettings["RAZORPAY_BASE_URL"]);
                        var request = new RestRequest("/v1/payment_links", Method.POST);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddHeader("Authorization", authorizationHeader);
                        // payload stays empty for any combination the switches do not fill, and an
                        // empty string is then sent as the JSON body.
                        string payload = "";
                        IRestResponse response;
                        // charges_amount_flag "Y" selects the first switch, whose split transfers
                        // also deduct the branch's flat charges_amount from the connected
                        // account's portion.
                        if (charges_amount_flag == "Y")
                        {
                            // The variations here mirror the Stripe ones, but Razorpay splits are
                            // expressed as order transfers to connected accounts inside
                            // options.order.transfers.
                            switch (gateway_variation)
                            {
                                case "split":
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                    acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    if (order_type == "DINE-IN")
                                    {
                                        double main_price1;
                                        // Razorpay shares use only the rounded percentage part;
                                        // addon2 (Secondary_amount) takes no part in any Razorpay
                                        // transfer.
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Worked example: amount 500, charges_amount 10 and addon1
                                        // 0.1 give main_price1 50, so the link amount is 50000
                                        // paise and the account's transfer is (500 − 10 − 50) ×
                                        // 100 = 44000.
                                        payload = "{\"accept_partial\": false," +
                                   "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_id + "\"," +
                                 "\"amount\":" + (amount - charges_amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        // Pick-up uses the same transfer formula as dine-in,
                                        // deducting the flat charge and the share from the amount.
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        payload = "{\"accept_partial\": false," +
                                "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                     "\"options\":{" +
                                     "\"order\":{" +
                                     "\"transfers\":[{" +
                                     "\"account\":\"" + acc_id + "\"," +
                                     "\"amount\":" + (amount - charges_amount - main_price1) * 100 + "," +
                                     "\"currency\":\"INR\"" +
                                     "}]}}," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Delivery also deducts delivery_charges from the
                                        // transfer: amount 540, delivery 40, charges 10 and addon1
                                        // 0.1 give main_price1 54 and a transfer of (540 − 40 − 10
                                        // − 54) × 100 = 43600.
                                        payload = "{\"accept_partial\": false," +
                                "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                     "\"options\":{" +
                                     "\"order\":{" +
                                     "\"transfers\":[{" +
                                     "\"account\":\"" + acc_id + "\"," +
                                     "\"amount\":" + (amount - delivery_charges - charges_amount - main_price1) * 100 + "," +
                                     "\"currency\":\"INR\"" +
                                     "}]}}," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Any other order type is treated like delivery, so its
                                        // transfer also deducts delivery_charges, which come from
                                        // the order row.
                                        payload = "{\"accept_partial\": false," +
                                "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                     "\"options\":{" +
                                     "\"order\":{" +
                                     "\"transfers\":[{" +
                                     "\"account\":\"" + acc_id + "\"," +
                                     "\"amount\":" + (amount - delivery_charges - charges_amount - main_price1) * 100 + "," +
                                     "\"currency\":\"INR\"" +
                                     "}]}}," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    break;
                                // base builds the same transfer-free link for every order type, so
                                // the whole payment settles to the account that owns the API
                                // credentials.
                                case "base":
                                    if (order_type == "DINE-IN")
                                    {
                                        // Each payload asks for full payment only, states the
                                        // amount in paise, carries the reference id, disables
                                        // reminders, returns the payer to the callback URL by GET
                                        // and has Razorpay notify the customer by SMS and email.
                                        payload = "{\"accept_partial\": false," +
                                    "\"amount\": " + (amount * 100) + "," +
                                  "\"currency\": \"INR\"," +
                                  "\"reference_id\": \"" + reference_id + "\"," +
                                  "\"reminder_enable\": false," +
                                   "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                   "\"callback_method\": \"get\"," +
                                  "\"notify\": {\"sms\": true," +
                                  "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                "\"amount\": " + (amount * 100) + "," +
                              "\"currency\": \"INR\"," +
                              "\"reference_id\": \"" + reference_id + "\"," +
                              "\"reminder_enable\": false," +
                               "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                               "\"callback_method\": \"get\"," +
                              "\"notify\": {\"sms\": true," +
                              "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                   "\"amount\": " + (amount * 100) + "," +
                                 "\"currency\": \"INR\"," +
                                 "\"reference_id\": \"" + reference_id + "\"," +
                                 "\"reminder_enable\": false," +
                                  "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                  "\"callback_method\": \"get\"," +
                                 "\"notify\": {\"sms\": true," +
                                 "\"email\": true}}";
                                    }
                                    else
                                    {
                                        payload = "{\"accept_partial\": false," +
                                     "\"amount\": " + (amount * 100) + "," +
                                   "\"currency\": \"INR\"," +
                                   "\"reference_id\": \"" + reference_id + "\"," +
                                   "\"reminder_enable\": false," +
                                    "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                    "\"callback_method\": \"get\"," +
                                   "\"notify\": {\"sms\": true," +
                                   "\"email\": true}}";
                                    }
                                    break;
                                // basesplit reads the ALL-type account but builds the same
                                // transfer-free payload as base for each order type.
                                case "basesplit":
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                    acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    if (order_type == "DINE-IN")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                    "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        payload = "{\"accept_partial\": false," +
                             "\"amount\": " + (amount * 100) + "," +
                               "\"currency\": \"INR\"," +
                               "\"reference_id\": \"" + reference_id + "\"," +
                               "\"reminder_enable\": false," +
                                "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                "\"callback_method\": \"get\"," +
                               "\"notify\": {\"sms\": true," +
                               "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                 "\"amount\": " + (amount * 100) + "," +
                               "\"currency\": \"INR\"," +
                               "\"reference_id\": \"" + reference_id + "\"," +
                               "\"reminder_enable\": false," +
                                "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                "\"callback_method\": \"get\"," +
                               "\"notify\": {\"sms\": true," +
                               "\"email\": true}}";
                                    }
                                    else
                                    {
                                        payload = "{\"accept_partial\": false," +
                                 "\"amount\": " + (amount * 100) + "," +
                               "\"currency\": \"INR\"," +
                               "\"reference_id\": \"" + reference_id + "\"," +
                               "\"reminder_enable\": false," +
                                "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                "\"callback_method\": \"get\"," +
                               "\"notify\": {\"sms\": true," +
                               "\"email\": true}}";
                                    }
                                    break;
                                // With the flag set, multisplit sets no payload, so the request
                                // goes out with an empty body.
                                case "multisplit":
                                    break;
                                default:
                                    // The fallback for unknown or empty variations transfers the
                                    // amount less the share, without deducting the flat charge.
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                    acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    if (order_type == "DINE-IN")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // With amount 500 and addon1 0.1, main_price1 is 50 and
                                        // the transfer is (500 − 50) × 100 = 45000 against a link
                                        // amount of 50000.
                                        payload = "{\"accept_partial\": false," +
                                   "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_id + "\"," +
                                 "\"amount\":" + (amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        payload = "{\"accept_partial\": false," +
                            "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_id + "\"," +
                                 "\"amount\":" + (amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        payload = "{\"accept_partial\": false," +
                                      "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                     "\"options\":{" +
                                     "\"order\":{" +
                                     "\"transfers\":[{" +
                                     "\"account\":\"" + acc_id + "\"," +
                                     "\"amount\":" + (amount - main_price1) * 100 + "," +
                                     "\"currency\":\"INR\"" +
                                     "}]}}," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        payload = "{\"accept_partial\": false," +
                             "\"amount\": " + (amount * 100) + "," +
                                 "\"currency\": \"INR\"," +
                                 "\"reference_id\": \"" + reference_id + "\"," +
                                 "\"reminder_enable\": false," +
                                  "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                  "\"options\":{" +
                                  "\"order\":{" +
                                  "\"transfers\":[{" +
                                  "\"account\":\"" + acc_id + "\"," +
                                  "\"amount\":" + (amount - main_price1) * 100 + "," +
                                  "\"currency\":\"INR\"" +
                                  "}]}}," +
                                 "\"notify\": {\"sms\": true," +
                                 "\"email\": true}}";
                                    }
                                    break;
                            }
                        }
                        else
                        {

                            // Without the flag, the same variations apply but no flat
                            // charges_amount is deducted, and multisplit gets its own two-account
                            // layout.
                            switch (gateway_variation)
                            {
                                case "split":
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                    acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    if (order_type == "DINE-IN")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // With amount 500 and addon1 0.1 the account receives (500
                                        // − 50) × 100 = 45000 out of the 50000 paise charged.
                                        payload = "{\"accept_partial\": false," +
                                   "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_id + "\"," +
                                 "\"amount\":" + (amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        payload = "{\"accept_partial\": false," +
                            "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_id + "\"," +
                                 "\"amount\":" + (amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Delivery deducts delivery charges from the transfer:
                                        // amount 540, delivery 40 and addon1 0.1 give (540 − 40 −
                                        // 54) × 100 = 44600.
                                        payload = "{\"accept_partial\": false," +
                                      "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                     "\"options\":{" +
                                     "\"order\":{" +
                                     "\"transfers\":[{" +
                                     "\"account\":\"" + acc_id + "\"," +
                                     "\"amount\":" + (amount - delivery_charges - main_price1) * 100 + "," +
                                     "\"currency\":\"INR\"" +
                                     "}]}}," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Order types outside the three named fall into the
                                        // delivery formula, deducting delivery_charges as well.
                                        payload = "{\"accept_partial\": false," +
                             "\"amount\": " + (amount * 100) + "," +
                                 "\"currency\": \"INR\"," +
                                 "\"reference_id\": \"" + reference_id + "\"," +
                                 "\"reminder_enable\": false," +
                                  "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                  "\"options\":{" +
                                  "\"order\":{" +
                                  "\"transfers\":[{" +
                                  "\"account\":\"" + acc_id + "\"," +
                                  "\"amount\":" + (amount - delivery_charges - main_price1) * 100 + "," +
                                  "\"currency\":\"INR\"" +
                                  "}]}}," +
                                 "\"notify\": {\"sms\": true," +
                                 "\"email\": true}}";
                                    }
                                    break;
                                // As in the flagged switch, base sends no transfers for any order
                                // type.
                                case "base":
                                    if (order_type == "DINE-IN")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                    "\"amount\": " + (amount * 100) + "," +
                                  "\"currency\": \"INR\"," +
                                  "\"reference_id\": \"" + reference_id + "\"," +
                                  "\"reminder_enable\": false," +
                                   "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                   "\"callback_method\": \"get\"," +
                                  "\"notify\": {\"sms\": true," +
                                  "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                "\"amount\": " + (amount * 100) + "," +
                              "\"currency\": \"INR\"," +
                              "\"reference_id\": \"" + reference_id + "\"," +
                              "\"reminder_enable\": false," +
                               "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                               "\"callback_method\": \"get\"," +
                              "\"notify\": {\"sms\": true," +
                              "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                   "\"amount\": " + (amount * 100) + "," +
                                 "\"currency\": \"INR\"," +
                                 "\"reference_id\": \"" + reference_id + "\"," +
                                 "\"reminder_enable\": false," +
                                  "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                  "\"callback_method\": \"get\"," +
                                 "\"notify\": {\"sms\": true," +
                                 "\"email\": true}}";
                                    }
                                    else
                                    {
                                        payload = "{\"accept_partial\": false," +
                                     "\"amount\": " + (amount * 100) + "," +
                                   "\"currency\": \"INR\"," +
                                   "\"reference_id\": \"" + reference_id + "\"," +
                                   "\"reminder_enable\": false," +
                                    "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                    "\"callback_method\": \"get\"," +
                                   "\"notify\": {\"sms\": true," +
                                   "\"email\": true}}";
                                    }
                                    break;
                                // basesplit again reads the ALL-type account and builds
                                // transfer-free payloads identical to base.
                                case "basesplit":
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                    acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    if (order_type == "DINE-IN")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                    "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        payload = "{\"accept_partial\": false," +
                             "\"amount\": " + (amount * 100) + "," +
                               "\"currency\": \"INR\"," +
                               "\"reference_id\": \"" + reference_id + "\"," +
                               "\"reminder_enable\": false," +
                                "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                "\"callback_method\": \"get\"," +
                               "\"notify\": {\"sms\": true," +
                               "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        payload = "{\"accept_partial\": false," +
                                 "\"amount\": " + (amount * 100) + "," +
                               "\"currency\": \"INR\"," +
                               "\"reference_id\": \"" + reference_id + "\"," +
                               "\"reminder_enable\": false," +
                                "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                "\"callback_method\": \"get\"," +
                               "\"notify\": {\"sms\": true," +
                               "\"email\": true}}";
                                    }
                                    else
                                    {
                                        payload = "{\"accept_partial\": false," +
                                 "\"amount\": " + (amount * 100) + "," +
                               "\"currency\": \"INR\"," +
                               "\"reference_id\": \"" + reference_id + "\"," +
                               "\"reminder_enable\": false," +
                                "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                "\"callback_method\": \"get\"," +
                               "\"notify\": {\"sms\": true," +
                               "\"email\": true}}";
                                    }
                                    break;
                                case "multisplit":
                                    // multisplit uses two connected accounts, one of type
                                    // DELIVERYCHARGES and one of type RESTAURANTCHARGES, instead
                                    // of the single ALL-type account; either lookup may return
                                    // empty.
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'DELIVERYCHARGES' ";
                                    string delivery_acc = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'RESTAURANTCHARGES' ";
                                    string acc_restaurant = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    if (order_type == "DINE-IN")
                                    {
                                        // Dine-in under multisplit makes a plain link with no
                                        // transfers to either account.
                                        payload = "{\"accept_partial\": false," +
                                    "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Pick-up sends only the restaurant transfer, the amount
                                        // less the share: with 500 and addon1 0.1 that is 45000
                                        // paise.
                                        payload = "{\"accept_partial\": false," +
                            "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_restaurant + "\"," +
                                 "\"amount\":" + (amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Delivery pays both accounts: amount 540, delivery 40,
                                        // add-on 10 and addon1 0.1 give main_price1 54, a
                                        // restaurant transfer of (540 − 40 − 54) × 100 = 44600 and
                                        // a delivery transfer of (40 − 10) × 100 = 3000.
                                        payload = "{\"accept_partial\": false," +
                                      "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                     "\"options\":{" +
                                     "\"order\":{" +
                                     "\"transfers\":[{" +
                                     "\"account\":\"" + acc_restaurant + "\"," +
                                     "\"amount\":" + (amount - delivery_charges - main_price1) * 100 + "," +
                                     "\"currency\":\"INR\"" +
                                     "},{\"account\":\"" + delivery_acc + "\"," +
                                     "\"amount\":" + ((delivery_charges - addon_charges) * 100) + "," +
                                     "\"currency\":\"INR\"" +
                                     "}]}}," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Other order types send only the restaurant transfer of
                                        // amount less share, with no delivery account involved.
                                        payload = "{\"accept_partial\": false," +
                             "\"amount\": " + (amount * 100) + "," +
                                 "\"currency\": \"INR\"," +
                                 "\"reference_id\": \"" + reference_id + "\"," +
                                 "\"reminder_enable\": false," +
                                  "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                  "\"options\":{" +
                                  "\"order\":{" +
                                  "\"transfers\":[{" +
                                  "\"account\":\"" + acc_restaurant + "\"," +
                                  "\"amount\":" + (amount - main_price1) * 100 + "," +
                                  "\"currency\":\"INR\"" +
                                  "}]}}," +
                                 "\"notify\": {\"sms\": true," +
                                 "\"email\": true}}";
                                    }
                                    break;
                                default:
                                    // The unflagged fallback uses the ALL-type account, and for
                                    // pick-up and delivery it also keeps the add-on charges back
                                    // from the transfer.
                                    msSQL = "select account_id from " + c_code + " .otl_trn_paymentlinkaccounts where branch_gid = '" + branch_gid + "' and acc_type = 'ALL' ";
                                    acc_id = objdbconn.GetExecuteScalar(msSQL, "", null, null, "Log");
                                    if (order_type == "DINE-IN")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Dine-in here uses the plain formula: the account gets
                                        // the amount less the rounded share.
                                        payload = "{\"accept_partial\": false," +
                            "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_id + "\"," +
                                 "\"amount\":" + (amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "PICK UP")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // A non-zero add-on charge is added to the retained share,
                                        // so it is deducted from the transfer; with a zero add-on
                                        // the share is unchanged.
                                        if (addon_charges != 0)
                                        {
                                            if (addon_charges != 0)
                                            {
                                                main_price1 = addon_charges + main_price1;
                                            }
                                        }
                                        // Example: amount 500, addon1 0.1 and add-on 20 give
                                        // main_price1 70 and a transfer of (500 − 70) × 100 =
                                        // 43000.
                                        payload = "{\"accept_partial\": false," +
                            "\"amount\": " + (amount * 100) + "," +
                                "\"currency\": \"INR\"," +
                                "\"reference_id\": \"" + reference_id + "\"," +
                                "\"reminder_enable\": false," +
                                 "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                 "\"options\":{" +
                                 "\"order\":{" +
                                 "\"transfers\":[{" +
                                 "\"account\":\"" + acc_id + "\"," +
                                 "\"amount\":" + (amount - main_price1) * 100 + "," +
                                 "\"currency\":\"INR\"" +
                                 "}]}}," +
                                "\"notify\": {\"sms\": true," +
                                "\"email\": true}}";
                                    }
                                    else if (order_type == "DELIVERY")
                                    {
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        // Delivery keeps the add-on charge back the same way, but
                                        // delivery_charges are not deducted from the transfer in
                                        // this fallback.
                                        if (addon_charges != 0)
                                        {
                                            if (addon_charges != 0)
                                            {
                                                main_price1 = addon_charges + main_price1;
                                            }
                                        }
                                        payload = "{\"accept_partial\": false," +
                                      "\"amount\": " + (amount * 100) + "," +
                                    "\"currency\": \"INR\"," +
                                    "\"reference_id\": \"" + reference_id + "\"," +
                                    "\"reminder_enable\": false," +
                                     "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                     "\"callback_method\": \"get\"," +
                                     "\"options\":{" +
                                     "\"order\":{" +
                                     "\"transfers\":[{" +
                                     "\"account\":\"" + acc_id + "\"," +
                                     "\"amount\":" + (amount - main_price1) * 100 + "," +
                                     "\"currency\":\"INR\"" +
                                     "}]}}," +
                                    "\"notify\": {\"sms\": true," +
                                    "\"email\": true}}";
                                    }
                                    else
                                    {
                                        // Any other order type transfers the amount less the
                                        // share, with no add-on adjustment.
                                        double main_price1;
                                        main_price1 = Math.Round(amount * primary_amount, 2);
                                        payload = "{\"accept_partial\": false," +
                             "\"amount\": " + (amount * 100) + "," +
                                 "\"currency\": \"INR\"," +
                                 "\"reference_id\": \"" + reference_id + "\"," +
                                 "\"reminder_enable\": false," +
                                  "\"callback_url\": \"" + ConfigurationManager.AppSettings["paymentredirect_URL"].ToString() + values.order_gid + "&v2=" + c_code + "\"," +
                                 "\"callback_method\": \"get\"," +
                                  "\"options\":{" +
                                  "\"order\":{" +
                                  "\"transfers\":[{" +
                                  "\"account\":\"" + acc_id + "\"," +
                                  "\"amount\":" + (amount - main_price1) * 100 + "," +
                                  "\"currency\":\"INR\"" +
                                  "}]}}," +
                                 "\"notify\": {\"sms\": true," +
                                 "\"email\": true}}";
                                    }
                                    break;
                            }
                        }
                        // RestSharp treats the parameter name as the content type for a
                        // RequestBody parameter, so the hand-built JSON string is sent verbatim as
                        // the body.
                        request.AddParameter("application/json", payload, ParameterType.RequestBody);
                        // Sent synchronously, like the Stripe call; the reply decides between
                        // storing the link and reporting the error text.
                        response = client_response.Execute(request);
                        // Only HTTP 200 is treated as success; any other status, including other
                        // 2xx codes, takes the error branch.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // The reply is read into RazorPayController's
                            // createpaymentlinkresponse model for its short_url and id.
                            RazorPayController.createpaymentlinkresponse objcreatepaymentlinkresponse = JsonConvert.DeserializeObject<RazorPayController.createpaymentlinkresponse>(response.Content);
                            // Only the part after the short-link host prefix is stored, matching
                            // how the Stripe path stores its link.
                            values.payment_link = objcreatepaymentlinkresponse.short_url.Replace("https://rzp.io/", "");
                            // Reports the amount actually charged, after any discount, on the
                            // response; the Stripe path does not set these totals.
                            values.kot_total_price = amount.ToString();
                            // estimate_total is the charged amount less the order's delivery
                            // charges, for example 540 − 40 = 500.
                            values.estimate_total = (amount - delivery_charges).ToString();

                            // Same context hand-off as on the Stripe path, so sendPaymentLink sees
                            // the request's HttpContext on its own thread.
                            var ctx = HttpContext.Current;
                            Thread objthread = new Thread(delegate () { HttpContext.Current = ctx; sendPaymentLink(c_code, objcreatepaymentlinkresponse.id, values.payment_link, branch_gid, customer_phone, values.order_gid, (addon_charges).ToString(), amount.ToString()); });
                            objthread.Start();

                            // Marked successful once the link exists; the background send runs
                            // independently of this response.
                            values.status = true;
                        }
                        else
                        {
                            // Unlike the Stripe path, the gateway's error body is returned to the
                            // caller in values.message.
                            values.message = "Error occured while genreating link: " + response.Content.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The caller gets only a generic message, while the full exception text goes to
                // the audit log file.
                values.message = "Exception occured while generating payment link";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + e.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            finally
            {
                // The reader is normally closed after each query, but an exception between opening
                // it and the explicit Close would leave it open; this closes it on every exit from
                // the try.
                if (objODBCdatareader1 != null)
                {
                    objODBCdatareader1.Close();
                }
            }
            // Reached after success, gateway errors and caught exceptions alike, each returning
            // the model with whatever status, link and message were set along the way.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        #endregion
    }
}
