/*
 * Handles ordering against a per-tenant MySQL schema, which the c_code value picks on each call.
 * One endpoint checks whether an address can be served. It does this either by road distance from
 * the branch, using Google geocoding and distance-matrix calls, or by looking in a per-branch
 * pincode table. Another endpoint writes an order header and its product lines, then stores totals
 * that include a delivery charge. Helper methods read a branch's payment and messaging settings,
 * or add a promo discount and add-on charges to an order row that already exists. Most methods
 * share the controller's msSQL, mnResult and reader fields, and they catch exceptions and log them
 * to files.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web.Http;
using System.Web.UI;
using MySql.Data.MySqlClient;
using StoryboardAPI.Models;
using static StoryboardAPI.Models.MdlWosOnline.MdlWosOnline;
using ems.utilities.Functions;
using RestSharp;
using StoryboardAPI.Models.MdlWosOnline;
using System.Configuration;
using Newtonsoft.Json;
using static StoryboardAPI.Models.MdlgoogleMaps;
using StoryboardAPI.Controllers;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Web;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {

        //**********************************PLACE THE ORDER*************************************

        [HttpPost]
        [ActionName("CashOnDeliveryonlineorder")]
        public HttpResponseMessage CashOnDeliveryonlineorder(MdlWosOnline.mdlonlineorders values)
        {
            // Any exception from here on marks the order failed and is logged. The caller still
            // gets HTTP 200 with the model, so callers must read status and message rather than
            // the HTTP code.
            try
            {
                string c_code = values.c_code;

                string default_delivery_charge = "0.00";
                // Built before any database work so the same string is written into the header
                // row; see concatonlineAddress for how empty parts are skipped.
                string contact_address = concatonlineAddress(values);


                // Branch-level flat delivery charge, used only when pincode pricing is off
                // (pincode_base is not "Y"). An empty result falls back to 0.00 further down.
                msSQL = "select default_delivery_charges from " + QuoteIdentifier(c_code) + " .hrm_mst_tbranch where branch_gid = '" + EscapeSql(values.branch_gid) + "'";
                default_delivery_charge = objdbconn.GetExecuteScalar(msSQL);


                // The new id becomes kot_gid of the header and of every detail row, and is sent
                // back to the caller in values.order_gid.
                values.order_gid = objcmnfunctions.GetMasterGID("VSOP", c_code, "", "");


                //source = W ....for WhatsApp orders
                msSQL = " insert into " + QuoteIdentifier(c_code) + ".otl_trn_tkot(kot_gid,branch_gid,order_id,source,contactperson_name,customer_phone,order_type,order_instructions,address,created_date,created_by)" +
                        "values('" + values.order_gid + "','" + EscapeSql(values.branch_gid) + "','','W','" + EscapeSql(values.contactperson_name) + "','" + EscapeSql(values.customer_phone) + "','" + EscapeSql(values.order_type) + "','" + EscapeSql(values.order_instructions) + "',@address,'" + (System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "','U1')";

                // The address is passed as a bound parameter rather than spliced into the text.
                // Exactly one inserted row counts as success.
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@address", contact_address));

                if (mnResult == 1)
                {
                    // With pincode pricing, the delivery cost comes from this branch's pincode
                    // row. Spaces are stripped from the pincode first, so "600 001" matches
                    // "600001".
                    if ((values.pincode_base == "Y"))
                    {
                        msSQL = "select pincode_code,format(deliverycost,2) as deliverycost from " + QuoteIdentifier(c_code) + ".adm_mst_tpincode where pincode_code = '" + EscapeSql(values.pin_code.Trim().Replace(" ", "")) + "'  and branch_gid = '" + EscapeSql(values.branch_gid) + "'";


                        objODBCdatareader = objdbconn.GetDataReader(msSQL);


                        if (objODBCdatareader.Read())
                        {
                            // The formatted value is parsed and printed again, so "40.00" becomes
                            // "40". Later code parses it back into a number.
                            values.delivery_cost = double.Parse(objODBCdatareader["deliverycost"].ToString()).ToString();
                        }
                        else
                        {
                            // Unserved pincode: the header row inserted above is kept, but no
                            // lines are written and message 102 is returned at once.
                            values.status = false;
                            values.message = "102";
                            objODBCdatareader.Close();
                            return Request.CreateResponse(HttpStatusCode.OK, values);
                        }
                    }

                    else
                    {
                        if ((default_delivery_charge != "0.00" && default_delivery_charge != ""))
                        {
                            values.delivery_cost = default_delivery_charge;
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }

                    double kot_tot_price = 0;
                    double total_amount = 0;

                    // One multi-row insert is built here. Each product appends a "(...)," tuple,
                    // and the trailing comma is trimmed before the statement runs.
                    msSQL = " insert into " + QuoteIdentifier(c_code) + ".otl_trn_tkotdtl(kot_gid,kot_product_gid,kot_product_price,product_quantity,product_amount,currency,created_date,created_by) values";

                    foreach (var item in values.product_list)
                    {
                        double pprice = Convert.ToDouble(item.p_amount);
                        // Line total is quantity times unit price, e.g. 3 × 2.50 = 7.5. The
                        // running sum feeds the header totals.
                        double line_total = (item.p_qty * pprice);

                        total_amount += line_total;

                        msSQL += "('" + values.order_gid + "','" + EscapeSql(item.branch2product_gid) + "','" + EscapeSql(Convert.ToString(item.p_amount)) + "', '" + item.p_qty + "','" + line_total + "', '" + EscapeSql(item.currencyCode) + "','" + (System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "','U1'),";


                    }
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL.TrimEnd(','));

                    // A zero result means the lines were not stored. The header row stays as
                    // inserted, with no totals written to it.
                    if (mnResult == 0)
                    {
                        values.status = false;
                        objcmnfunctions.LogForAudit("Insert Failed at Deliveryonlineorder productdtl: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/Deliveryonlineorder.txt");

                    }
                    else
                    {
                        kot_tot_price = Math.Round(total_amount, 2) + double.Parse(values.delivery_cost);

                        msSQL = " update " + QuoteIdentifier(c_code) + ".otl_trn_tkot set kot_tot_price = '" + kot_tot_price + "', line_items_total='" + Math.Round(total_amount, 2) + "',  kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "', pincode='" + EscapeSql(values.pin_code) + "' where kot_gid = '" + values.order_gid + "'";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                        if (mnResult == 1)
                        {
                            values.status = true;
                            values.order_gid = values.order_gid;
                            values.delivery_cost = values.delivery_cost;
                            values.message = "200";
                        }
                        else
                        {
                            values.status = false;
                            values.message = "Error Occured..";
                            objcmnfunctions.LogForAudit("Update Failed 2 at Deliveryonlineorder : " + msSQL, "/WhatsAppOrders/ErrorLog/Update/Deliveryonlineorder.txt");
                        }


                    }



                }
                else
                {
                    values.status = false;
                    objcmnfunctions.LogForAudit("Insert Failed at Deliveryonlineorder at maindtl: " + msSQL, "/WhatsAppOrders/ErrorLog/Insert/Deliveryonlineorder.txt");
                }






            }
            catch (Exception ex)
            {
                values.status = false;
                objcmnfunctions.LogForAudit("Excception occured in Deliveryonlineorder : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/Deliveryonlineorder.txt");
            }
            finally
            {
                // Runs on every path, including the early 102 return, so the shared reader field
                // is not left open for the next call.
                if (objODBCdatareader != null) objODBCdatareader.Close();
            }


            return Request.CreateResponse(HttpStatusCode.OK, values);
        }



        /// <summary>
        /// Joins the non-empty address parts with commas in the fixed order line1, line2, city,
        /// state, pincode. For example, line1 "12 Main St", an empty line2, city "Town" and pincode
        /// "600001" give "12 Main St,Town,600001". If line1 is empty, the result starts with a
        /// comma.
        /// </summary>
        public string concatonlineAddress(MdlWosOnline.mdlonlineorders values)
        {
            //concat the full address"

            var address = ((!string.IsNullOrEmpty(values.address_line1)) ? (values.address_line1) : "") + ((!string.IsNullOrEmpty(values.address_line2)) ? ("," + values.address_line2) : "") + ((!string.IsNullOrEmpty(values.city)) ? ("," + values.city) : "") + ((!string.IsNullOrEmpty(values.state)) ? ("," + values.state) : "") + ((!string.IsNullOrEmpty(values.pin_code)) ? ("," + values.pin_code) : "");

            return address;
        }


        //  ****************************************PINCODE CHECK***************************************

        [HttpPost]
        [ActionName("onlineorderpincodecheck")]
        public HttpResponseMessage onlineorderpincodecheck(MdlWosOnline.mdlonlineorders values)
        {
            // Fills delivery_partner and pincode_base into the model and returns it, so a later
            // order call can send pincode_base back. Exceptions are only logged, which leaves
            // status and message as the caller sent them.
            try
            {
                msSQL = "select delivery_partner from " + QuoteIdentifier(values.c_code) + " .hrm_mst_tbranch where branch_gid ='" + EscapeSql(values.branch_gid) + "' " + "" + "";
                values.delivery_partner = objdbconn.GetExecuteScalar(msSQL);

                // Read with no where clause, so this is one setting for the whole tenant schema
                // rather than one per branch.
                msSQL = "select pincode_base from " + QuoteIdentifier(values.c_code) + ".adm_Mst_tcompany " + "" + "";
                values.pincode_base = objdbconn.GetExecuteScalar(msSQL);



                //if delivery_partner is QWQER use QWQER method to check the distance

                if (values.delivery_partner == "QWQER")
                {
                    // Branch origin coordinates. If the branch row is missing they stay empty, and
                    // the distance request goes out with an empty origin.
                    string latitude_from = "";
                    string longitude_from = "";
                    msSQL = "select latitude_from,longitude_from from " + QuoteIdentifier(values.c_code) + " .hrm_mst_tbranch where branch_gid ='" + EscapeSql(values.branch_gid) + "' " + "" + "";

                    objlatlongdatareader = objdbconn.GetDataReader(msSQL);
                    if (objlatlongdatareader.Read())
                    {
                        latitude_from = objlatlongdatareader["latitude_from"].ToString();
                        longitude_from = objlatlongdatareader["longitude_from"].ToString();
                    }
                    objlatlongdatareader.Close();



                    string googlemapsApikey = System.Configuration.ConfigurationManager.AppSettings["GoogleMapsApiKey"].ToString();

                    // The customer's free-text address is URL-encoded and geocoded against
                    // GoogleMapsBaseURL. The same key is reused for the distance request below.
                    string googleAddressurl = "" + "/maps/api/geocode/json?address= " + HttpUtility.UrlEncode(values.address) + " &key=" + googlemapsApikey + "" + "";


                    // This sets the allowed protocols for outgoing HTTPS across the whole process,
                    // not just for these two requests.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    var googleAddress = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
                    var googleAddressRequest = new RestRequest(googleAddressurl);
                    googleAddressRequest.Method = Method.GET;
                    string jsonToSend = "";
                    googleAddressRequest.AddParameter("text/plain", jsonToSend, ParameterType.RequestBody);

                    IRestResponse googleAddressResponse = googleAddress.Execute(googleAddressRequest);

                    // If either request does not return 200, status and message are left
                    // untouched.
                    if (googleAddressResponse.StatusCode == HttpStatusCode.OK)
                    {
                        var serializedResult = JsonConvert.DeserializeObject<googlemaps>(googleAddressResponse.Content);

                        // Only the first geocode match is used, joined as "lat,lng" for the
                        // destination. An empty results array throws, and the catch logs it.
                        string to_latlong = string.Join(",", new object[] { serializedResult.results[0].geometry.location.lat, serializedResult.results[0].geometry.location.lng });

                        string url = "" + "maps/api/distancematrix/json?" + string.Format("origins={0},{1}", latitude_from, longitude_from) + string.Format("&destinations={0}", to_latlong) + string.Format("&key={0}", googlemapsApikey);


                        var client = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);

                        var request = new RestRequest(url);

                        request.Method = Method.GET;

                        IRestResponse responsesvm = client.Execute(request);

                        if (responsesvm.StatusCode == HttpStatusCode.OK)
                        {
                            dynamic test1 = JsonConvert.DeserializeObject(responsesvm.Content);

                            // The distance matrix reports metres, so e.g. 4500 becomes 4.5, which
                            // is compared against the QWQER_distance setting. A distance exactly
                            // at the limit still counts as served.
                            double distance = (double)(test1.rows[0].elements[0].distance.value) / 1000;

                            if (distance <= double.Parse(ConfigurationManager.AppSettings["QWQER_distance"]))
                            {
                                values.status = true;
                                values.message = "200";


                            }
                            else
                            {
                                values.status = false;
                                values.message = "102";


                            }
                        }
                    }
                }



                else
                {
                    // For other partners, pincode mode needs a row for this branch and the
                    // space-stripped pincode. With pincode mode off, every address is accepted.
                    if ((values.pincode_base == "Y"))
                    {
                        msSQL = "select pincode_code from " + QuoteIdentifier(values.c_code) + ".adm_mst_tpincode where pincode_code = '" + EscapeSql(values.pin_code.Trim().Replace(" ", "")) + "' and branch_gid = '" + EscapeSql(values.branch_gid) + "'";

                        objODBCdatareader = objdbconn.GetDataReader(msSQL);


                        if (objODBCdatareader.Read())
                        {
                            values.status = true;
                            values.message = "200";
                        }
                        else
                        {
                            values.status = false;
                            values.message = "102";
                        }
                    }

                    else
                    {

                        values.status = true;
                        values.message = "200";

                    }

                }





            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Excception occured in onlineorderpincodecheck : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/onlineorderpincodecheck.txt");
            }

            finally
            {
                // Only the pincode reader is closed here; the distance path closes its coordinate
                // reader inline.
                if (objODBCdatareader != null) objODBCdatareader.Close();
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        //*******************************PAYMENT GATEWAY***********************************************

        public MdlWosOnline.onlineorderpaymentgateway onlineorderpaymentgateway(string c_code, string branch_gid)
        {
            // An empty model is returned when the branch row is missing or the query fails, so
            // callers should check payment_gateway before using the keys.
            MdlWosOnline.onlineorderpaymentgateway values = new MdlWosOnline.onlineorderpaymentgateway();
            try
            {
                // key1 is routed by gateway: it comes back as key1 for RAZORPAY and as key3 for
                // STRIPE, and as NULL in the other column. key2 is returned for every gateway.
                msSQL = " SELECT CASE WHEN payment_gateway = 'RAZORPAY' THEN key1 ELSE NULL END AS key1,key2,CASE WHEN payment_gateway = 'STRIPE' THEN key1 ELSE NULL END AS key3,payment_gateway FROM " + QuoteIdentifier(c_code) + ".hrm_mst_tbranch where branch_gid = '" + EscapeSql(branch_gid) + "'; ";

                objOdbcDataReader2 = objdbconn.GetDataReader(msSQL);

                if (objOdbcDataReader2.Read())
                {
                    // NULL columns read through ToString come back as empty strings, so the unused
                    // gateway's field is empty.
                    values.razorpay_accname = objOdbcDataReader2["key1"].ToString();
                    values.razorpay_accpwd = objOdbcDataReader2["key2"].ToString();
                    values.stripe_key = objOdbcDataReader2["key3"].ToString();
                    values.payment_gateway = objOdbcDataReader2["payment_gateway"].ToString();

                }
            }
            catch (Exception e)
            {
                // The log file name carries the date and hour, giving one error file per hour.
                objcmnfunctions.LogForAudit("*******Date*****" + System.DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0}", MethodInfo.GetCurrentMethod().Name) + "***********" + e.Message.ToString() + "*****Query****" + msSQL + "*******Apiref********", "/WhatsAppOrders/ErrorLog/Configuration/DaWhatsappproductpricemanagement.cs " + System.DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                if (objOdbcDataReader2 != null)
                    objOdbcDataReader2.Close();
            }
            return values;
        }



        //*****************************************promo code****************************************

        public string onlineordercheckpromocode(string order_gid, string c_code)
        {
            // Stays empty unless a percentage promo is applied. A flat promo or no promo returns
            // an empty string, even when the order row is updated.
            string discount_Amount = "";

            try
            {


                var min_amount = "";
                var max_amount = "";
                var is_percentage = "";
                var is_primary = "";
                var promo_discount = "";

                //select order_type from order_table
                msSQL = "select order_type from " + QuoteIdentifier(c_code) + " .otl_trn_tkot where kot_gid = '" + EscapeSql(order_gid) + "'";
                var order_type = objdbconn.GetExecuteScalar(msSQL);


                // Only these three order types select a promo. Any other value leaves is_primary
                // empty, so the lookup below searches for an empty promo code.
                if (order_type == "PICK UP")
                {
                    is_primary = order_type;
                }
                else if
                    (order_type == "DELIVERY")
                {
                    is_primary = order_type;
                }
                else if
                    (order_type == "DINE-IN")
                {
                    is_primary = order_type;
                }



                //check for promo_code eligibility for particular order_type
                msSQL = "select promo_code,format(discount_amount,2) as discount_amount,min_amount,max_amount,is_percentage  from " + QuoteIdentifier(c_code) + ".otl_mst_tpromocode  where promo_code = '" + is_primary.Trim().Replace("'", "\\'") + "' and char_length(promo_code) = char_length('" + is_primary.Trim().Replace("'", "\\'") + "')  and status='Y' and  end_date >= CURRENT_TIMESTAMP";
                // The promo row is keyed by the order type itself. promo_code must equal it, have
                // the same length, have status Y and not be past its end date.
                objODBCdatareader = objdbconn.GetDataReader(msSQL);

                if (objODBCdatareader.Read())
                {
                    min_amount = objODBCdatareader["min_amount"].ToString();
                    max_amount = objODBCdatareader["max_amount"].ToString();
                    promo_discount = objODBCdatareader["discount_amount"].ToString();
                    is_percentage = objODBCdatareader["is_percentage"].ToString();


                    // A max_amount of 0.00 means no upper bound, so only the minimum is checked.
                    // Otherwise line_items_total must lie between min and max inclusive. Both
                    // bounds apply to line items only, not to delivery.
                    if (max_amount == "0.00")
                    {


                        msSQL = "select kot_tot_price,kot_delivery_charges from " + QuoteIdentifier(c_code) + ".otl_trn_tkot where line_items_total >= '" + min_amount + "'  and kot_gid = '" + EscapeSql(order_gid) + "'";
                    }


                    else
                    {
                        msSQL = "select kot_tot_price,kot_delivery_charges from " + QuoteIdentifier(c_code) + ".otl_trn_tkot where line_items_total >= '" + min_amount + "' and line_items_total <= '" + max_amount + "' and kot_gid = '" + EscapeSql(order_gid) + "'";


                    }


                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL);
                    // No row means the order's line total falls outside the promo's range, and the
                    // order is left unchanged.
                    if (objODBCdatareader1.Read())
                    {

                        if (is_percentage == "Y")
                        {
                            double kot_tot_price = double.Parse(objODBCdatareader1["kot_tot_price"].ToString());
                            double delivery_charges = double.Parse(objODBCdatareader1["kot_delivery_charges"].ToString());


                            // Percentage discounts exclude delivery. For example, a total of 110
                            // with delivery 10 and a 15 percent promo gives 100 × 0.15 = 15.
                            kot_tot_price = kot_tot_price - delivery_charges;

                            double discountamount = double.Parse(promo_discount);
                            var discount_amount = kot_tot_price * (discountamount / 100);
                            promo_discount = discount_amount.ToString();
                            discount_Amount = discount_amount.ToString();
                        }

                        // For a flat promo, the stored discount is the formatted amount from the
                        // promo table, unchanged. For a percentage promo, it is the computed
                        // value.
                        msSQL = "update " + QuoteIdentifier(c_code) + ".otl_trn_tkot set promo_code = '" + is_primary.Replace("'", "\\'") + "', discount_amount = '" + promo_discount + "' where kot_gid = '" + EscapeSql(order_gid) + "'";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                        if (mnResult == 0)
                        {
                            objcmnfunctions.LogForAudit("Update Failed at onlineordercheckpromocode : " + msSQL, "/WhatsAppOrders/ErrorLog/Update/onlineordercheckpromocode.txt");
                        }

                    }

                }

            }

            catch (Exception ex)
            {

                objcmnfunctions.LogForAudit("Exception occured while updating promo code at onlineordercheckpromocode: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/onlineordercheckpromocode.txt");

            }

            finally
            {
                // Both readers are fields shared with other methods, so each is closed on every
                // path.
                if (objODBCdatareader != null) objODBCdatareader.Close();
                if (objODBCdatareader1 != null) objODBCdatareader1.Close();
            }

            return discount_Amount;
        }



        //*****************************************Calculate additional charges****************************************
        public string calculateadditionalcharges(string c_code, string order_gid, string branch_gid, string order_type)
        {


            // Stays 0 when no charge rule exists for this order type and branch. The method then
            // returns "0" without updating the order.
            decimal addon_charges;
            addon_charges = 0;


            try
            {

                string tax_amount1 = "";
                string total_amount1 = "";
                string service_percentage1 = "";
                string service_charges1 = "";

                double net_amount;

                msSQL = "select kot_tot_price from " + QuoteIdentifier(c_code) + ".otl_trn_tkot where kot_gid = '" + EscapeSql(order_gid) + "'";

                // An empty scalar result becomes 0.00, so the parse below does not fail on a
                // missing order.
                var max_amount = objdbconn.GetExecuteScalar(msSQL) != "" ? objdbconn.GetExecuteScalar(msSQL) : "0.00";

                // net_amount is the stored kot_tot_price, so it already includes delivery charges.
                net_amount = double.Parse(max_amount);



                msSQL = "select service_charges,name,service_percentage,total_amount,tax from " + QuoteIdentifier(c_code) + " .otl_trn_additionalcharges where order_type = '" + EscapeSql(order_type) + "' and branch_gid = '" + EscapeSql(branch_gid) + "'";

                objODBCdatareader = objdbconn.GetDataReader(msSQL);

                if (objODBCdatareader.Read())
                {
                    service_charges1 = objODBCdatareader["service_charges"].ToString();
                    tax_amount1 = objODBCdatareader["tax"].ToString();
                    service_percentage1 = objODBCdatareader["service_percentage"].ToString();
                    total_amount1 = objODBCdatareader["total_amount"].ToString();


                    // total_amount acts as a threshold. Orders at or below it pay a percentage
                    // charge plus tax on that charge; larger orders pay the flat service_charges.
                    if (net_amount <= double.Parse(total_amount1))
                    {

                        double service_percentage = double.Parse(service_percentage1);

                        // Both rates are used as plain multipliers. For example, net 200,
                        // service_percentage 0.05 and tax 0.18 give 10 + 1.8 = 11.8.
                        var additional_charge = net_amount * (service_percentage);
                        var tax_amount = additional_charge * double.Parse(tax_amount1);

                        var add_ons = additional_charge + tax_amount;

                        addon_charges = decimal.Parse(add_ons.ToString());

                    }

                    else

                    {
                        addon_charges = decimal.Parse(service_charges1);
                    }



                    // Stores the computed charge on the order; the row count of this update is not
                    // checked.
                    msSQL = "update " + QuoteIdentifier(c_code) + " .otl_trn_tkot set addon_charges = '" + addon_charges.ToString() + "' where kot_gid = '" + EscapeSql(order_gid) + "'";

                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);



                }
            }

            catch (Exception ex)
            {

                objcmnfunctions.LogForAudit("Exception occured while calulating additionalcharges at calculateadditionalcharges: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/calculateadditionalcharges.txt");

            }

            finally
            {
                if (objODBCdatareader != null) objODBCdatareader.Close();
            }

            return addon_charges.ToString();
        }


        //*******************************WHATSAPP CREDENTIALS***************************************

        public OOwhatsappconfiguration whatsappcredentials(string c_code, string branch_gid)
        {
            OOwhatsappconfiguration values = new OOwhatsappconfiguration();
            // called by the sign-up's request and its background task at once: its own query and reader, not the controller's
            string msSQL = null;
            MySqlDataReader objOdbcDataReader3 = null;
            try
            {
                msSQL = "select waworkspace_id,wachannel_id,bird_token from " + QuoteIdentifier(c_code) + ".hrm_mst_tbranch where branch_gid = '" + EscapeSql(branch_gid) + "'";

                objOdbcDataReader3 = objdbconn.GetDataReader(msSQL);

                // With no branch row, the returned model's fields are left unset.
                if (objOdbcDataReader3.Read())
                {
                    values.workspace_id = objOdbcDataReader3["waworkspace_id"].ToString();
                    values.channel_id = objOdbcDataReader3["wachannel_id"].ToString();
                    values.access_token = objOdbcDataReader3["bird_token"].ToString();

                }
            }
            catch (Exception e)
            {
                // Logs the method name, the message and the query. The file name includes the date
                // and hour.
                objcmnfunctions.LogForAudit("*******Date*****" + System.DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0}", MethodInfo.GetCurrentMethod().Name) + "***********" + e.Message.ToString() + "*****Query****" + msSQL + "*******Apiref********", "/WhatsAppOrders/ErrorLog/Configuartionwhatsappcredentials " + System.DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                if (objOdbcDataReader3 != null)
                    objOdbcDataReader3.Close();
            }
            return values;
        }

    }
}
