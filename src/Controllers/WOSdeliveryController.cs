/*
 * Web API endpoints that price delivery for an order row in otl_trn_tkot and write the delivery
 * charge and the new total back to that row. The schema is chosen per request by the c_code
 * header. Each endpoint reads the order row and branch settings, finds the branch's delivery
 * partner through getdeliverypartner, and gets a cost from one of the partner controller
 * instances, from the adm_mst_tpincode table, or as a flat zero; two partner paths first need
 * getlatitudeandlongitude to store coordinates. Depending on the endpoint, that cost is then
 * replaced by the branch's minimum or maximum charge around an adjust amount, or raised by a
 * service charge or a percentage add-on, before it is added to kot_tot_price. Every endpoint
 * answers HTTP 200 with the same model and reports the outcome through status and a numeric
 * message code.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MySql.Data.MySqlClient;
using ems.utilities.Functions;
using System.Configuration;
using RestSharp;
using StoryboardAPI.Models;
using System.Net.Mail;
using QRCoder;
using System.Web.UI.WebControls;
using System.Drawing.Imaging;
using static StoryboardAPI.Models.MdlgoogleMaps;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// Class-level AllowAnonymous lets every action run without an authenticated user, so the
    /// c_code header alone selects which tenant schema the queries touch.
    /// </summary>
    [RoutePrefix("api/WOSdelivery")]
    [AllowAnonymous]
    public class WOSdeliveryController:ApiController
    {
        /// <summary>
        /// All SQL in this controller runs through this helper, as scalar reads, data readers or
        /// non-query updates that return an affected-row count.
        /// </summary>
        dbconn objdbconn = new dbconn();
        cmnfunctions objcmnfunctions = new cmnfunctions();
        /// <summary>
        /// The partner controllers are created as plain objects, and their pricing methods are
        /// called directly in process rather than through HTTP routing.
        /// </summary>
        MealshiftDeliveryController objmealshift = new MealshiftDeliveryController();
        PorterDeliveryController objporter = new PorterDeliveryController();
        LePontController objlepont = new LePontController();
        /// <summary>
        /// One SQL buffer is shared by every method here; each step overwrites it just before it
        /// runs, so a query must be built immediately before its execute call.
        /// </summary>
        string msSQL = string.Empty;
        /// <summary>
        /// Readers are fields rather than locals so that each action's finally block can close
        /// whichever reader was last assigned, even after an exception part-way through.
        /// </summary>
        MySqlDataReader objMySqlDataReader;
        MySqlDataReader objODBCdatareader;
        MySqlDataReader objlatlongdatareader;
        MySqlDataReader objODBCdatareader2;
        /// <summary>
        /// Holds the affected-row count of the latest update; the actions compare it against 1 or 0
        /// to set status.
        /// </summary>
        int mnResult;

        /// <summary>
        /// Wraps the tenant code in backticks and doubles any backtick inside it, so the value is
        /// read as one quoted schema identifier; "shop1" becomes `shop1`, and null becomes an empty
        /// quoted name.
        /// </summary>
        private static string QuoteSchema(string c_code)
        {
            return "`" + (c_code ?? string.Empty).Replace("`", "``") + "`";
        }

        /// <summary>
        /// Returns the branch's delivery_partner column as text; when it matches none of the three
        /// names the actions compare against, they fall back to pincode or zero pricing.
        /// </summary>
        public string getdeliverypartner(string c_code,string branch_gid)
        {
            msSQL = "select delivery_partner from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where  branch_gid = '" + branch_gid + "' ";
            string deliverypartner = objdbconn.GetExecuteScalar(msSQL);
            return deliverypartner;
        }
        /// <summary>
        /// Builds a single comma-joined address from the form fields plus values.pin_code, so
        /// callers must set pin_code before calling this.
        /// </summary>
        public string concatAddress(MdlOrderDispatchMode values)
        {
            // Empty parts are skipped along with their comma; for example line1 "12 Main St",
            // empty line2, city "Pune", state "MH" and pin "411001" give "12 Main
            // St,Pune,MH,411001". If line1 is empty, the result starts with a comma.
            string address = (!string.IsNullOrEmpty(values.formResponse.jsonResponse.address_line1) ? values.formResponse.jsonResponse.address_line1 : "")
                + (!string.IsNullOrEmpty(values.formResponse.jsonResponse.address_line2) ? "," + values.formResponse.jsonResponse.address_line2 : "")
                + (!string.IsNullOrEmpty(values.formResponse.jsonResponse.city) ? "," + values.formResponse.jsonResponse.city : "")
                + (!string.IsNullOrEmpty(values.formResponse.jsonResponse.state) ? "," + values.formResponse.jsonResponse.state : "")

                + (!string.IsNullOrEmpty(values.pin_code) ? "," + values.pin_code : "");
            return address;
        }
        //get latitude and longitude for calculate delivery amount
        public bool getlatitudeandlongitude(string c_code,string order_gid, string address)
        {
            // Makes sure the order row has destination coordinates before a partner is priced. It
            // returns true when they were already stored, or when a geocode lookup succeeded and
            // the update changed exactly one row.
            bool latlongstatus = false;
            string latitude = "";
            string longitude = "";
            // Stored coordinates are read first, so the external lookup only happens while they
            // are still blank.
            msSQL = "select latitude_to,longitude_to from " + QuoteSchema(c_code) + " .otl_trn_tkot where kot_gid = '" + order_gid + "' ";
            objlatlongdatareader = objdbconn.GetDataReader(msSQL);
            // If no order row exists, both values stay empty, so the method geocodes anyway; the
            // later update then affects zero rows and the result is false.
            if (objlatlongdatareader.Read())
            {
                latitude = objlatlongdatareader["latitude_to"].ToString();
                longitude = objlatlongdatareader["longitude_to"].ToString();
            }
            objlatlongdatareader.Close();
            // A NULL column converts to an empty string, so NULL and blank are treated alike.
            // Geocoding runs only when both values are empty; if either one is set, the stored
            // pair is accepted.
            if (latitude == "" && longitude == "" || (latitude == null && longitude == null))
            {
                // A missing GoogleMapsApiKey setting yields null, and the ToString call then
                // throws; the exception reaches the calling action's catch block.
                string GoogleMapsApiKey = System.Configuration.ConfigurationManager.AppSettings["GoogleMapsApiKey"].ToString();
                // The address is URI-escaped before it goes into the geocode query string, so
                // commas and spaces in it do not break the request.
                string resource = "/maps/api/geocode/json?address= " + Uri.EscapeDataString(address) + " &key=" + GoogleMapsApiKey + "";
                
                // This sets the process-wide protocol list used by every later outgoing
                // connection, not only this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
                var request = new RestRequest(resource, Method.GET);
                string param = "";
                request.AddParameter("text/plain", param, ParameterType.RequestBody);
                

                // The call is synchronous, so the request thread waits for the Google response
                // before any pricing continues.
                IRestResponse response = client.Execute(request);
                // For any non-OK status nothing is written and the method returns false, so the
                // caller skips the partner pricing call.
                if (HttpStatusCode.OK == response.StatusCode)
                {
                    // Only the first geocode result is used; an empty results array makes the
                    // index throw, which propagates to the caller's catch.
                    googlemaps googlemaps = JsonConvert.DeserializeObject<googlemaps>(response.Content);
                    // Writing the coordinates back means a later call for the same order finds
                    // them stored and returns true without calling the service again.
                    msSQL = "update  " + QuoteSchema(c_code) + ".otl_trn_tkot set latitude_to = '" + googlemaps.results[0].geometry.location.lat + "', longitude_to = '" + googlemaps.results[0].geometry.location.lng + "' where kot_gid = '" + order_gid + "' ";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    // True only when exactly one order row was updated; zero rows, for example for
                    // an unknown kot_gid, leaves the result false.
                    if (mnResult == 1)
                    {
                        latlongstatus = true;
                    }
                    else
                    {
                        latlongstatus = false;
                    }
                }
            }
            else
            {
                // Coordinates were already present, so no lookup or write is needed.
                latlongstatus = true;
            }

            if (objlatlongdatareader != null)
                objlatlongdatareader.Close();

            // The caller uses this flag only to decide whether to call the partner pricing method.
            return latlongstatus;
        }
        //WhatsApp order save and DeliveryPartnerForm wit priceupdate
        [HttpPost]
        [ActionName("WOSDeliveryPartnerForm")]
        public HttpResponseMessage WOSDeliveryPartnerForm(MdlOrderDispatchMode values)
        {
            // Prices delivery for an order whose address and contact details come from
            // formResponse.jsonResponse, and stores them with the price. When the company is
            // pincode-based, the submitted pin code must exist in adm_mst_tpincode for the branch
            // even if a partner computes the cost. If the branch adjust flag is set, the cost is
            // then replaced by the configured minimum or maximum charge.
            try
            {
                double pikot_total_price = 0;
                double estimatesubtotal = 0;
                string pincodebase = "";
                string deliverypartner = "";
                bool latlongstatus = false;
                string branchgid = "";
                string minvarprice = "";
                string maxvarprice = "";
                // A missing c_code header makes GetValues throw, which lands in the catch block,
                // so the response carries the exception message and no update is made.
                var c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                if (values.order_gid != null)
                {
                    // Escaping makes the order id fit inside the quoted SQL literals that every
                    // query below builds by concatenation.
                    values.order_gid = MySqlHelper.EscapeString(values.order_gid);
                }
                // All spaces are removed from the pin code, so "411 001" becomes "411001". This
                // has to happen before concatAddress, which reads values.pin_code.
                values.pin_code = values.formResponse.jsonResponse.pin_code!=null? values.formResponse.jsonResponse.pin_code.Replace(" ", ""):null;
                // Copying these form fields onto the model's top-level properties lets the final
                // update bind them as parameters.
                values.order_instructions = values.formResponse.jsonResponse.order_instructions;
                values.contact_email = values.formResponse.jsonResponse.contact_email;
                values.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery;

                string address = concatAddress(values);
                // The company-wide pincode_base flag decides which of the two pricing paths below
                // runs; only the exact value "Y" selects the pincode path.
                msSQL = "select pincode_base from " + QuoteSchema(c_code) + ".adm_Mst_tcompany ";
                pincodebase = objdbconn.GetExecuteScalar(msSQL);


                // Existing totals are read so the delivery charge can be added to the stored
                // kot_tot_price. If no row matches, the totals stay 0 and branchgid stays empty.
                msSQL = "select kot_tot_price,line_items_total,branch_gid from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = '" + values.order_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    // Parsing throws on a NULL or non-numeric price and sends the request to the
                    // catch block before anything is written.
                    pikot_total_price = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    estimatesubtotal = Double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branchgid = objODBCdatareader["branch_gid"].ToString();
                }
                // The partner lookup needs branchgid, so it runs only after the order row has been
                // read.
                deliverypartner = getdeliverypartner(c_code, branchgid);

                objODBCdatareader.Close();
                // When adjust_flag is "Y", the computed delivery cost is later replaced by the
                // branch's minimum or maximum charge.
                msSQL = "select adjust_flag from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where branch_gid = '" + branchgid + "'";
                string adjustflag = objdbconn.GetExecuteScalar(msSQL);

                // On the pincode path the pin lookup acts as a gate: an unknown pin for this
                // branch stops processing with message 102, whichever partner is configured.
                if (pincodebase == "Y")
                {

                    // The pin code is bound as a parameter here, while branchgid is concatenated;
                    // an empty pin is sent as "" rather than NULL.
                    msSQL = "select pincode_code,format(deliverycost,2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code = @pin_code  and branch_gid = '" + branchgid + "'";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pin_code", values.pin_code ?? ""));
                    // The reader must stay open through the partner branches because the fallback
                    // branch below reads deliverycost from this row.
                    if (objODBCdatareader.Read())
                    {

                        // Only one partner method runs, chosen by exact, case-sensitive string
                        // match on the branch setting.
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, address);
                           

                        }
                        else
                        if (deliverypartner == "PORTER")
                        {
                            // Porter pricing needs stored coordinates. If geocoding fails,
                            // delivery_cost keeps whatever value came in the request, and a null
                            // or non-numeric value later makes double.Parse throw into the catch.
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code,values.order_gid, address);
                              
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            
                                // SQL FORMAT adds two decimals and thousands separators, for
                                // example "1,250.00". double.Parse accepts those by default, so
                                // the stored string is normalised to "1250".
                                values.delivery_cost = double.Parse(objODBCdatareader["deliverycost"].ToString()).ToString();
                               
                            
                        }
                        // Adjusting replaces the computed cost with one of two fixed charges,
                        // using adjust_amount as the threshold.
                        if (adjustflag == "Y")
                        {
                            //Get Adjust amount for delivery charges calculation
                            msSQL = "select adjust_amount from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where branch_gid = '" + branchgid + "'";
                            // A branch with no adjust_amount makes this parse throw, so a branch
                            // with the flag set must also have an amount.
                            double adjustamount = double.Parse(objdbconn.GetExecuteScalar(msSQL));
                            //Get min and max delivery charges for take final delivery charge
                            msSQL = "select min_delivery_charges,max_delivery_charges from " + QuoteSchema(c_code) + " .otl_trn_tshippingconfig where branch_gid = '" + branchgid + "'";
                            objMySqlDataReader = objdbconn.GetDataReader(msSQL);
                            // If the branch has no shipping config row, both charges stay empty
                            // strings, and the later double.Parse of delivery_cost throws into the
                            // catch.
                            if (objMySqlDataReader.Read())
                            {
                                minvarprice = objMySqlDataReader["min_delivery_charges"].ToString();
                                maxvarprice = objMySqlDataReader["max_delivery_charges"].ToString();
                            }
                            objMySqlDataReader.Close();
                            // The threshold comparison is inclusive: with adjust_amount 50, a cost
                            // of 40 or 50 becomes the minimum charge and a cost of 60 becomes the
                            // maximum charge.
                            if (double.Parse(values.delivery_cost) <= adjustamount)
                            {
                                values.delivery_cost = minvarprice;

                            }
                            else if(double.Parse(values.delivery_cost) > adjustamount)
                            {
                                values.delivery_cost = maxvarprice;
                            }
                        }
                        // The charge is added on top of the stored total rather than to the item
                        // subtotal, so sending the same order twice adds delivery twice; for
                        // example 500 plus 40 gives 540, and a repeat call gives 580.
                        pikot_total_price += double.Parse(values.delivery_cost);
                        // Numeric values and opt_in are concatenated into the SQL; the free-text
                        // fields are bound as parameters, with null replaced by an empty string.
                        msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set kot_tot_price = '" + pikot_total_price + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode=@pin_code , address=@address, contactperson_name = @contactperson_name, order_instructions=@order_instructions,contact_email=@contact_email,dayof_delivery=@dayof_delivery,opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + values.order_gid + "'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@pin_code", values.pin_code ?? ""), new MySqlParameter("@address", address), new MySqlParameter("@contactperson_name", values.formResponse.jsonResponse.contactperson_name ?? ""), new MySqlParameter("@order_instructions", values.order_instructions ?? ""), new MySqlParameter("@contact_email", values.contact_email ?? ""), new MySqlParameter("@dayof_delivery", values.dayof_delivery ?? ""));
                        // Success requires exactly one updated row; any other count reports
                        // failure with message 101.
                        if (mnResult == 1)
                        {
                            // The response echoes the new total and the item subtotal as strings
                            // so the client can show both.
                            values.kot_total_price = pikot_total_price.ToString();
                            values.estimate_total = estimatesubtotal.ToString();
                            values.status = true;
                        }
                        else
                        {
                            values.status = false;
                            // Message 101 marks an update that did not report exactly one row.
                            values.message = "101";
                        }
                    }
                    else
                    {
                        values.status = false;
                        // Message 102 marks a pin code not configured for this branch; nothing is
                        // priced or written.
                        values.message = "102";
                    }
                    // Closing happens only after the partner and adjust steps, since the fallback
                    // branch needed this row.
                    objODBCdatareader.Close();
                }
                else
                {
                    // Without pincode-based pricing, the same partner selection applies, but no
                    // table lookup gates it and the fallback cost is zero.
                    if (deliverypartner == "MEALSHIFT")
                    {
                        values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, address);
                    }
                    else
                    if (deliverypartner == "PORTER")
                    {
                        latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                        if (latlongstatus == true)
                        {
                            values.delivery_cost = objporter.CalculateDOprice(c_code,values.order_gid, address);
                        }
                    }
                    else
                     if (deliverypartner == "LEPONT")
                    {
                        latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                        if (latlongstatus == true)
                        {
                            values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                        }
                    }
                    else
                    {
                        // Branches with no recognised partner get free delivery on this path,
                        // before any adjustment.
                        values.delivery_cost = "0.00";
                    }
                    // The adjustment can still turn a zero fallback cost into the minimum charge,
                    // because 0 is always at or below a non-negative adjust_amount.
                    if (adjustflag == "Y")
                    {
                        //Get Adjust amount for delivery charges calculation
                        msSQL = "select adjust_amount from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where branch_gid = '" + branchgid + "'";
                        double adjustamount = double.Parse(objdbconn.GetExecuteScalar(msSQL));
                        //Get min and max delivery charges for take final delivery charge
                        msSQL = "select min_delivery_charges,max_delivery_charges from " + QuoteSchema(c_code) + " .otl_trn_tshippingconfig where branch_gid = '" + branchgid + "'";
                        objMySqlDataReader = objdbconn.GetDataReader(msSQL);
                        if (objMySqlDataReader.Read())
                        {
                            minvarprice = objMySqlDataReader["min_delivery_charges"].ToString();
                            maxvarprice = objMySqlDataReader["max_delivery_charges"].ToString();
                        }
                        objMySqlDataReader.Close();
                        if (double.Parse(values.delivery_cost) <= adjustamount)
                        {
                            values.delivery_cost = minvarprice;
                        }
                          else if(double.Parse(values.delivery_cost) > adjustamount)
                        {
                            values.delivery_cost = maxvarprice;
                        }
                    }

                    // The total and update follow the same rules as the pincode path, including
                    // the cumulative addition on repeated calls.
                    pikot_total_price += double.Parse(values.delivery_cost);
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set kot_tot_price = '" + pikot_total_price + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode=@pin_code , address=@address, contactperson_name = @contactperson_name, order_instructions=@order_instructions,contact_email=@contact_email,dayof_delivery=@dayof_delivery,opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + values.order_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@pin_code", values.pin_code ?? ""), new MySqlParameter("@address", address), new MySqlParameter("@contactperson_name", values.formResponse.jsonResponse.contactperson_name ?? ""), new MySqlParameter("@order_instructions", values.order_instructions ?? ""), new MySqlParameter("@contact_email", values.contact_email ?? ""), new MySqlParameter("@dayof_delivery", values.dayof_delivery ?? ""));
                    if (mnResult == 1)
                    {
                        values.kot_total_price = pikot_total_price.ToString();
                        values.estimate_total = estimatesubtotal.ToString();
                        values.status = true;
                    }
                    else
                    {
                        values.status = false;
                        values.message = "101";
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch block leaves values.status as it arrived in the request and only
                // replaces the message. The full exception is appended to the audit log file.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // The readers are fields, so this closes whichever were last assigned, including
                // one left open when an exception interrupted the try block.
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
                if (objMySqlDataReader != null) { objMySqlDataReader.Close(); }

            }
            // The HTTP status is 200 even after an exception; clients must read status and message
            // in the body.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        //Existing Customer CashonDelivery when partner Order
        [HttpPost]
        [ActionName("ExistingCustomerDeliveryCODPartnerform")]
        public HttpResponseMessage ExistingCustomerDeliveryCODPartnerform(MdlOrderDispatchMode values)
        {
            // Prices delivery for an existing customer's order using values.address. It updates
            // the contact fields but not the stored address or pincode. Only DELIVERY and CASH ON
            // DELIVERY orders are priced; on the pincode path the table is consulted only when no
            // known partner is configured.
            try
            {
                double pikot_total_price = 0;
                double estimatesubtotal = 0;
                string pincodebase = "";
                string deliverypartner = "";
                string order_type = "";
                bool latlongstatus = false;
                var c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                string minvarprice = ""; string maxvarprice = "";
                string branchgid = "";
                string pincode = "";
                string contactname = "";
                if (values.order_gid != null)
                {
                    values.order_gid = MySqlHelper.EscapeString(values.order_gid);
                }

                // Null form fields become empty strings, so the update below stores "" rather than
                // NULL.
                values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions ?? "";
                values.formResponse.jsonResponse.contact_email = values.formResponse.jsonResponse.contact_email ?? "";
                values.formResponse.jsonResponse.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery ?? "";
                values.formResponse.jsonResponse.contactperson_name = values.formResponse.jsonResponse.contactperson_name ?? "";

                msSQL = "select pincode_base from " + QuoteSchema(c_code) + ".adm_Mst_tcompany ";
                pincodebase = objdbconn.GetExecuteScalar(msSQL);

                // order_type, the stored pincode and the contact name are read here because this
                // path relies on what the order row already holds.
                msSQL = "select kot_tot_price,line_items_total,branch_gid,order_type,pincode,contactperson_name from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = '" + values.order_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    pikot_total_price = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    estimatesubtotal = Double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branchgid = objODBCdatareader["branch_gid"].ToString();
                    order_type = objODBCdatareader["order_type"].ToString();
                  pincode = objODBCdatareader["pincode"].ToString();
                    contactname = objODBCdatareader["contactperson_name"].ToString();

                }
                // When the order has no stored pincode, the last comma-separated part of
                // values.address is used as is, without trimming; "12 Main St,Pune,411001" gives
                // "411001". A null address makes Split throw into the catch.
                if(pincode == "")
                {
                    string[] adrs = values.address.Split(',');
                    pincode = MySqlHelper.EscapeString(adrs.LastOrDefault()); 
                }
                // The form's contact name is used only when the order has none stored; an existing
                // stored name wins.
                if(contactname == "")
                {
                    contactname = values.formResponse.jsonResponse.contactperson_name;
                }
                objODBCdatareader.Close();
                // The partner lookup runs after the reader is closed, because it issues its own
                // query through the same helper.
                deliverypartner = getdeliverypartner(c_code, branchgid);

                msSQL = "select adjust_flag from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where branch_gid = '" + branchgid + "'";
                string adjustflag = objdbconn.GetExecuteScalar(msSQL);
                // Any other order type, such as pickup, is rejected with message 103 and nothing
                // is written.
                if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY")
                {
                    // Unlike the form endpoint, partner-priced orders here skip the pin lookup
                    // entirely; only the fallback branch consults the table.
                    if (pincodebase == "Y")
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            // The partner calculators receive the address exactly as sent in
                            // values.address, not a rebuilt one.
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);

                        }
                        else
                        if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);

                            }
                        }
                        else
                        if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            // The pin code is concatenated into the query here, after the escaping
                            // applied above when it came from the address.
                            msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode  where pincode_code = '" + pincode + "' and branch_gid = '" + branchgid + "'";
                            objODBCdatareader = objdbconn.GetDataReader(msSQL);
                            if (objODBCdatareader.Read())
                            {
                                // The formatted string, for example "1,250.00", is kept as is;
                                // double.Parse below accepts the separator.
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                            else
                            {
                                // An unknown pin ends the request at once with message 102; the
                                // finally block still runs on this return.
                                values.status = false;
                                values.message = "102";
                                objODBCdatareader.Close();
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }
                            objODBCdatareader.Close();
                        }
                    }
                    else
                    {
                        // On the non-pincode path, a branch with no recognised partner gets a zero
                        // cost before adjustment.
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);
                        }
                        else
                        if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            }
                        }
                        else
                        if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }
                    // The same inclusive threshold rule as the form endpoint applies: a cost at or
                    // below adjust_amount becomes the minimum charge, and any higher cost becomes
                    // the maximum.
                    if (adjustflag == "Y")
                    {
                        //Get Adjust amount for delivery charges calculation
                        msSQL = "select adjust_amount from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where branch_gid = '" + branchgid + "'";
                        double adjustamount = double.Parse(objdbconn.GetExecuteScalar(msSQL));
                        //Get min and max delivery charges for take final delivery charge
                        msSQL = "select min_delivery_charges,max_delivery_charges from " + QuoteSchema(c_code) + " .otl_trn_tshippingconfig where branch_gid = '" + branchgid + "'";
                        objMySqlDataReader = objdbconn.GetDataReader(msSQL);
                        if (objMySqlDataReader.Read())
                        {
                            minvarprice = objMySqlDataReader["min_delivery_charges"].ToString();
                            maxvarprice = objMySqlDataReader["max_delivery_charges"].ToString();
                        }
                        objMySqlDataReader.Close();
                        if (double.Parse(values.delivery_cost) <= adjustamount)
                        {
                            values.delivery_cost = minvarprice;
                        }
                          else if(double.Parse(values.delivery_cost) > adjustamount)
                        {
                            values.delivery_cost = maxvarprice;
                        }
                    }
                    // The charge is added to the stored total, so repeated calls for one order
                    // keep increasing kot_tot_price.
                    pikot_total_price += double.Parse(values.delivery_cost);
                    // Only the price and contact columns are updated here; the address and pincode
                    // on the order are left as they were.
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set  kot_tot_price = '" + pikot_total_price + "',contactperson_name = @contactperson_name, kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "' ,  order_instructions = @order_instructions,  opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "',  contact_email=@contact_email,  dayof_delivery=@dayof_delivery where kot_gid = '" + values.order_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@contactperson_name", contactname), new MySqlParameter("@order_instructions", values.formResponse.jsonResponse.order_instructions), new MySqlParameter("@contact_email", values.formResponse.jsonResponse.contact_email), new MySqlParameter("@dayof_delivery", values.formResponse.jsonResponse.dayof_delivery));
                    // Any non-zero affected count counts as success here, unlike the exact-one
                    // check in the form endpoints.
                    if (mnResult != 0)
                    {
                        values.kot_total_price = pikot_total_price.ToString();
                        values.estimate_total = estimatesubtotal.ToString();
                        values.status = true;
                    }
                    else
                    {
                        values.status = false;
                        values.message = "101";
                    }
                }
                else
                {
                    values.status = false;
                    // Message 103 marks an order type that is not a delivery type.
                    values.message = "103";
                }

            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // Both reader fields are closed, since the adjust step may have opened
                // objMySqlDataReader.
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
                if (objMySqlDataReader != null) { objMySqlDataReader.Close(); }

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        //Existing Customer CashonDelivery when Pickup and other Order
        [HttpPost]
        [ActionName("ExistingCustomerDeliveryCODPartner")]
        public HttpResponseMessage ExistingCustomerDeliveryCODPartner(MdlOrderDispatchMode values)
        {
            // Re-prices delivery for an existing DELIVERY or CASH ON DELIVERY order and updates
            // only kot_tot_price and kot_delivery_charges. No adjustment or add-on step applies,
            // so the partner, pincode or zero cost is added to the total unchanged.
            try
            {
                double pikot_total_price = 0;
                double estimatesubtotal = 0;
                string pincodebase = "";
                string branchgid = "";
                string deliverypartner = "";
                string order_type = "";
                string pincode = "";
                bool latlongstatus = false;

                var c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                if (values.order_gid != null)
                {
                    values.order_gid = MySqlHelper.EscapeString(values.order_gid);
                }

                msSQL = "select pincode_base from " + QuoteSchema(c_code) + ".adm_Mst_tcompany ";
                pincodebase = objdbconn.GetExecuteScalar(msSQL);

                // order_type gates pricing below, and the stored pincode is preferred over one
                // taken from the address.
                msSQL = "select kot_tot_price,branch_gid,line_items_total,order_type,pincode from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = '" + values.order_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    pikot_total_price = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    estimatesubtotal = double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branchgid = objODBCdatareader["branch_gid"].ToString();
                    order_type = objODBCdatareader["order_type"].ToString();
                     pincode = objODBCdatareader["pincode"].ToString();

                }
                // When no pincode is stored, the last comma-separated part of values.address,
                // untrimmed, becomes the lookup key.
                if (pincode == "")
                {
                    string[] adrs = values.address.Split(',');
                    pincode = MySqlHelper.EscapeString(adrs.LastOrDefault());
                }

                objODBCdatareader.Close();
                deliverypartner = getdeliverypartner(c_code, branchgid);

                // Non-delivery order types leave the order untouched and return message 103.
                if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY")
                {
                    if (pincodebase == "Y")
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);
                        }
                        else
                         if (deliverypartner == "PORTER")
                        {
                            // Coordinates must be stored before the partner call; if geocoding
                            // fails, the incoming delivery_cost is what gets parsed and added.
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            // The pincode table is used only when the branch has no recognised
                            // partner; a missing row returns message 102 at once.
                            msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode  where pincode_code = '" + pincode + "' and branch_gid = '" + branchgid + "'";
                            objODBCdatareader = objdbconn.GetDataReader(msSQL);
                            if (objODBCdatareader.Read())
                            {
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                            else
                            {
                                values.status = false;
                                values.message = "102";
                                objODBCdatareader.Close();
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }
                            objODBCdatareader.Close();
                        }
                    }
                    else
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);
                        }
                        else
                            if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            // With pincode pricing off and no recognised partner, delivery is
                            // free.
                            values.delivery_cost = "0.00";
                        }

                    }
                    
                    // The unchanged cost is added to the stored total; a second call for the same
                    // order adds it again.
                    pikot_total_price += double.Parse(values.delivery_cost);
                    // Contact, address and opt-in fields are not written here, only the two price
                    // columns.
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set  kot_tot_price = '" + pikot_total_price + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "' where kot_gid = '" + values.order_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    // A zero affected count, for example for an unknown order id, reports message
                    // 101.
                    if (mnResult != 0)
                    {
                        values.kot_total_price = pikot_total_price.ToString();
                        values.estimate_total = estimatesubtotal.ToString();
                        values.status = true;
                    }
                    else
                    {
                        values.status = false;
                        values.message = "101";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "103";
                }

            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // Only objODBCdatareader can be open in this action, so only it is closed here.
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        //WhatsAppOrder save and DeliveryPartnerForm with addons
        [HttpPost]
        [ActionName("WOSDeliveryPartnerFormwithaddon")]
        public HttpResponseMessage WOSDeliveryPartnerFormwithaddon(MdlOrderDispatchMode values)
        {
            // Prices delivery for an order whose address and contact details come from
            // formResponse.jsonResponse, then adds branch add-on charges. The add-on is either a
            // fixed service charge from otl_trn_additionalcharges when the branch
            // additional_charges flag is "Y", or a percentage of delivery plus item subtotal. The
            // add-on amount is stored separately in addon_charges and is also included in
            // kot_delivery_charges and the total.
            try
            {
                double pikot_total_price = 0;
                double estimatesubtotal = 0;
                string pincodebase = "";
                string deliverypartner = "";
                bool latlongstatus = false;
                string branchgid = "";
                string order_type = "";
                string addon_chargesflag = "";
                string contact_name = "";
                double servicecharges = 0;
                double addon1 = 0;
                double addon2 = 0;
                double addoncharges = 0;
                var c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                if (values.order_gid != null)
                {
                    values.order_gid = MySqlHelper.EscapeString(values.order_gid);
                }
                // Spaces are stripped from the pin before concatAddress, which appends
                // values.pin_code to the address.
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? values.formResponse.jsonResponse.pin_code.Replace(" ", "") : null;
                values.order_instructions = values.formResponse.jsonResponse.order_instructions;
                values.contact_email = values.formResponse.jsonResponse.contact_email;
                values.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery;

                string address = concatAddress(values);
                msSQL = "select pincode_base from " + QuoteSchema(c_code) + ".adm_Mst_tcompany ";
                pincodebase = objdbconn.GetExecuteScalar(msSQL);
                // The stored contact name is read as a fallback, and order_type selects the
                // service-charge row used later.
                msSQL = "select kot_tot_price,contactperson_name,line_items_total,branch_gid,order_type from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = '" + values.order_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    pikot_total_price = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    estimatesubtotal = Double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branchgid = objODBCdatareader["branch_gid"].ToString();
                    order_type = objODBCdatareader["order_type"].ToString();
                    contact_name = objODBCdatareader["contactperson_name"].ToString();
                }
                objODBCdatareader.Close();
                // A non-empty contact name from the form replaces the stored one.
                if (!string.IsNullOrEmpty(values.formResponse.jsonResponse.contactperson_name))
                {
                    contact_name = values.formResponse.jsonResponse.contactperson_name;
                }
                // The branch row supplies the add-on rate and the flag that chooses between the
                // service-charge mode and the percentage mode.
                msSQL = "select addon1,addon2,additional_charges from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where  branch_gid = '" + branchgid + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    // Parsing throws on a NULL rate, so a branch must have a numeric addon1 and
                    // addon2 even when the service-charge mode is used.
                    addon1 = double.Parse(objODBCdatareader["addon1"].ToString());
                    addon2 = double.Parse(objODBCdatareader["addon2"].ToString());
                    addon_chargesflag = objODBCdatareader["additional_charges"].ToString();
                }
                objODBCdatareader.Close();
                deliverypartner = getdeliverypartner(c_code, branchgid);
                // As in WOSDeliveryPartnerForm, a pin code not configured for the branch stops the
                // pincode path with message 102 before any partner is called.
                if (pincodebase == "Y")
                {
                    msSQL = "select pincode_code,format(deliverycost,2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode where pincode_code = @pin_code  and branch_gid = '" + branchgid + "'";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@pin_code", values.pin_code ?? ""));
                    if (objODBCdatareader.Read())
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, address);
                        }
                        else
                        if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, address);
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            // The fallback cost comes from the matched pincode row and is
                            // normalised by parsing, so "40.00" becomes "40".
                            values.delivery_cost = double.Parse(objODBCdatareader["deliverycost"].ToString()).ToString();
                        }
                        // The pincode row has already been used, so its reader is closed before
                        // the add-on queries run.
                        objODBCdatareader.Close();
                        // Only the exact value "Y" selects the fixed service charge; any other
                        // value applies the percentage add-on.
                        if (addon_chargesflag == "Y")
                        {
                            // The first matching row for this order type and branch supplies the
                            // charge; with no row, servicecharges stays 0.
                            msSQL = "select service_charges,name from " + QuoteSchema(c_code) + " .otl_trn_additionalcharges where order_type = '" + order_type + "' and branch_gid = '" + branchgid + "'";
                            // A second reader field is used here and stays open until the finally
                            // block closes it.
                            objODBCdatareader2 = objdbconn.GetDataReader(msSQL);
                            if (objODBCdatareader2.Read())
                            {
                                servicecharges = double.Parse(objODBCdatareader2["service_charges"].ToString());

                            }
                            // For example, a cost of 40 with a service charge of 15 gives a
                            // delivery cost of 55 and addon_charges of 15.
                            values.delivery_cost = (double.Parse(values.delivery_cost) + servicecharges).ToString();
                           addoncharges = servicecharges;
                        }
                        else
                        {
                            // The cost is first rounded to a whole number with banker's rounding,
                            // so 37.6 becomes 38 and 36.5 becomes 36.
                            values.delivery_cost = Math.Round(double.Parse(values.delivery_cost), 0).ToString();
                            // The add-on is the rate times the rounded delivery plus the item
                            // subtotal, rounded to 2 decimals; with 38, a subtotal of 200 and a
                            // rate of 0.05, that is 238 × 0.05 = 11.9.
                            addoncharges = Math.Round((double.Parse(values.delivery_cost) + estimatesubtotal) * addon1, 2);
                            // The add-on is folded into the delivery cost, giving 38 + 11.9 = 49.9
                            // in the example, so kot_delivery_charges includes it.
                            values.delivery_cost = (double.Parse(values.delivery_cost) + addoncharges).ToString();
                        }
                        objODBCdatareader.Close();
                        // The combined cost is added to the stored total, and repeated calls add
                        // it again.
                        pikot_total_price += double.Parse(values.delivery_cost);
                        // addon_charges stores the add-on on its own, while kot_delivery_charges
                        // holds delivery plus add-on.
                        msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set kot_tot_price = '" + pikot_total_price + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode=@pin_code , address=@address, addon_charges = '" + addoncharges + "', contactperson_name = @contactperson_name, order_instructions=@order_instructions,contact_email=@contact_email,dayof_delivery=@dayof_delivery,opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + values.order_gid + "'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@pin_code", values.pin_code ?? ""), new MySqlParameter("@address", address), new MySqlParameter("@contactperson_name", contact_name), new MySqlParameter("@order_instructions", values.order_instructions ?? ""), new MySqlParameter("@contact_email", values.contact_email ?? ""), new MySqlParameter("@dayof_delivery", values.dayof_delivery ?? ""));
                        // Exactly one updated row is required for success.
                        if (mnResult == 1)
                        {
                            values.kot_total_price = pikot_total_price.ToString();
                            values.estimate_total = estimatesubtotal.ToString();
                            values.status = true;
                        }
                        else
                        {
                            values.status = false;
                            values.message = "101";
                        }
                    }
                    else
                    {
                        values.status = false;
                        // Message 102 marks an unknown pin for this branch on the pincode path; no
                        // price is written.
                        values.message = "102";
                    }
                }
                else
                {
                    // The non-pincode path uses the same partner choice with a zero fallback, then
                    // the same two add-on modes.
                    if (deliverypartner == "MEALSHIFT")
                    {
                        values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, address);
                    }
                    else
                    if (deliverypartner == "PORTER")
                    {
                        latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                        if (latlongstatus == true)
                        {
                            values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, address);
                        }
                    }
                    else
                     if (deliverypartner == "LEPONT")
                    {
                        latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, address);
                        if (latlongstatus == true)
                        {
                            values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                        }
                    }
                    else
                    {
                        // A zero cost still attracts the add-on: with a subtotal of 200 and a rate
                        // of 0.05 the delivery charge becomes 10.
                        values.delivery_cost = "0.00";
                    }
                    if (addon_chargesflag == "Y")
                    {
                        msSQL = "select service_charges,name from " + QuoteSchema(c_code) + " .otl_trn_additionalcharges where order_type = '" + order_type + "' and branch_gid = '" + branchgid + "'";
                        // Here the service-charge row is read through objODBCdatareader, which is
                        // left open until the finally block closes it.
                        objODBCdatareader = objdbconn.GetDataReader(msSQL);
                        if (objODBCdatareader.Read())
                        {
                            servicecharges = double.Parse(objODBCdatareader["service_charges"].ToString());

                        }
                        values.delivery_cost = (double.Parse(values.delivery_cost) + servicecharges).ToString();
                        addoncharges = servicecharges;
                    }
                    else
                    {
                        // The same rounding and percentage add-on as the pincode path apply.
                        values.delivery_cost = Math.Round(double.Parse(values.delivery_cost), 0).ToString();
                        addoncharges = Math.Round((double.Parse(values.delivery_cost) + estimatesubtotal) * addon1, 2);
                        values.delivery_cost = (double.Parse(values.delivery_cost) + addoncharges).ToString();
                    }
                    pikot_total_price += double.Parse(values.delivery_cost);
                    // The same columns are written as on the pincode path, including address,
                    // pincode and addon_charges.
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set kot_tot_price = '" + pikot_total_price + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode=@pin_code , address=@address, addon_charges = '" + addoncharges + "', contactperson_name = @contactperson_name, order_instructions=@order_instructions,contact_email=@contact_email,dayof_delivery=@dayof_delivery,opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + values.order_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@pin_code", values.pin_code ?? ""), new MySqlParameter("@address", address), new MySqlParameter("@contactperson_name", contact_name), new MySqlParameter("@order_instructions", values.order_instructions ?? ""), new MySqlParameter("@contact_email", values.contact_email ?? ""), new MySqlParameter("@dayof_delivery", values.dayof_delivery ?? ""));
                    if (mnResult == 1)
                    {
                        values.kot_total_price = pikot_total_price.ToString();
                        values.estimate_total = estimatesubtotal.ToString();
                        values.status = true;
                    }
                    else
                    {
                        values.status = false;
                        values.message = "101";
                    }
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
                // The second reader opened on the pincode service-charge path is closed here.
                if (objODBCdatareader2 != null) { objODBCdatareader2.Close(); }

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        //Existing Customer CashonDelivery when partner Order
        [HttpPost]
        [ActionName("ExistingCustomerDeliveryCODPartnerformwithaddon")]
        public HttpResponseMessage ExistingCustomerDeliveryCODPartnerformwithaddon(MdlOrderDispatchMode values)
        {
            // Existing-customer version of the add-on pricing. It accepts only DELIVERY and CASH
            // ON DELIVERY orders, prices from values.address, applies either the service charge or
            // the percentage add-on, and updates the price and contact columns but not the
            // address.
            try
            {
                double pikot_total_price = 0;
                double estimatesubtotal = 0;
                string addon_chargesflag = "";
                double servicecharges = 0;
                string pincodebase = "";
                string deliverypartner = "";
                bool latlongstatus = false;
                string branchgid = "";
                string order_type = "";
                string pincode = "";
                double addoncharges = 0;
                double addon1 = 0;
                double addon2 = 0;
                string contactname = "";
                var c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                if (values.order_gid != null)
                {
                    values.order_gid = MySqlHelper.EscapeString(values.order_gid);
                }


                // Null instructions, email and delivery day become empty strings so the update
                // binds "" rather than NULL; the contact name is handled separately below.
                values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions ?? "";
                values.formResponse.jsonResponse.contact_email = values.formResponse.jsonResponse.contact_email ?? "";
                values.formResponse.jsonResponse.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery ?? "";

                msSQL = "select pincode_base from " + QuoteSchema(c_code) + ".adm_Mst_tcompany ";
                pincodebase = objdbconn.GetExecuteScalar(msSQL);

                msSQL = "select kot_tot_price,line_items_total,branch_gid,order_type,pincode,contactperson_name from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = '" + values.order_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    pikot_total_price = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    estimatesubtotal = Double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branchgid = objODBCdatareader["branch_gid"].ToString();
                    order_type = objODBCdatareader["order_type"].ToString();
                    pincode = objODBCdatareader["pincode"].ToString();
                    contactname = objODBCdatareader["contactperson_name"].ToString();

                }
                // With no stored pincode, the last comma-separated part of values.address is used
                // for the lookup.
                if (pincode == "")
                {
                    string[] adrs = values.address.Split(',');
                    pincode = MySqlHelper.EscapeString(adrs.LastOrDefault());
                }
                // A non-empty form contact name overrides the stored one here, unlike
                // ExistingCustomerDeliveryCODPartnerform, where the stored name wins.
                if (!string.IsNullOrEmpty(values.formResponse.jsonResponse.contactperson_name))
                {
                    contactname = values.formResponse.jsonResponse.contactperson_name;
                }

                objODBCdatareader.Close(); 
                // The add-on settings are read before the order-type check, so a NULL rate throws
                // even for orders that would be rejected with message 103.
                msSQL = "select addon1,addon2,additional_charges from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where  branch_gid = '" + branchgid + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    addon1 = double.Parse(objODBCdatareader["addon1"].ToString());
                    addon2 = double.Parse(objODBCdatareader["addon2"].ToString());
                    addon_chargesflag = objODBCdatareader["additional_charges"].ToString();

                }
                objODBCdatareader.Close();
                deliverypartner = getdeliverypartner(c_code, branchgid);

                // Other order types end with message 103 and no update.
                if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY")
                {
                    if (pincodebase == "Y")
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);

                        }
                        else
                        if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            // The pin table is used only when no recognised partner is set; a
                            // missing row returns message 102 before any add-on is computed.
                            msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode  where pincode_code = '" + pincode + "' and branch_gid = '" + branchgid + "'";
                            objODBCdatareader = objdbconn.GetDataReader(msSQL);
                            if (objODBCdatareader.Read())
                            {
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                            else
                            {
                                values.status = false;
                                values.message = "102";
                                objODBCdatareader.Close();
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }
                            objODBCdatareader.Close();
                        }
                    }
                    else
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);
                        }
                        else
                        if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }
                    // With the flag "Y", the first service-charge row for this order type is added
                    // as is; otherwise the percentage add-on applies.
                    if (addon_chargesflag == "Y")
                    {
                        msSQL = "select service_charges,name from " + QuoteSchema(c_code) + " .otl_trn_additionalcharges where order_type = '" + order_type + "' and branch_gid = '" + branchgid + "'";
                        objODBCdatareader = objdbconn.GetDataReader(msSQL);
                        if (objODBCdatareader.Read())
                        {
                            servicecharges = double.Parse(objODBCdatareader["service_charges"].ToString());

                        }
                        // The reader is closed here as well as in finally, since it is the only
                        // reader field this action uses.
                        objODBCdatareader.Close();
                        values.delivery_cost = (double.Parse(values.delivery_cost) + servicecharges).ToString();
                        addoncharges = servicecharges;
                    }
                    else
                    {
                        // Banker's rounding applies, so 36.5 becomes 36 before the add-on is
                        // computed.
                        values.delivery_cost = Math.Round(double.Parse(values.delivery_cost), 0).ToString();
                        addoncharges = Math.Round((double.Parse(values.delivery_cost) + estimatesubtotal) * addon1, 2);
                        values.delivery_cost = (double.Parse(values.delivery_cost) + addoncharges).ToString();
                    }

                    pikot_total_price += double.Parse(values.delivery_cost);
                    // Delivery plus add-on, the add-on alone and the contact fields are written;
                    // address and pincode are not touched.
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set  kot_tot_price = '" + pikot_total_price + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "' ,  addon_charges = '" + addoncharges + "',contactperson_name = @contactperson_name, order_instructions = @order_instructions,  opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "',  contact_email=@contact_email,  dayof_delivery=@dayof_delivery where kot_gid = '" + values.order_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@contactperson_name", contactname), new MySqlParameter("@order_instructions", values.formResponse.jsonResponse.order_instructions), new MySqlParameter("@contact_email", values.formResponse.jsonResponse.contact_email), new MySqlParameter("@dayof_delivery", values.formResponse.jsonResponse.dayof_delivery));
                    // Any non-zero affected count is treated as success.
                    if (mnResult != 0)
                    {
                        values.kot_total_price = pikot_total_price.ToString();
                        values.estimate_total = estimatesubtotal.ToString();
                        values.status = true;
                    }
                    else
                    {
                        values.status = false;
                        values.message = "101";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "103";
                }
            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        //Existing Customer CashonDelivery when Pickup and other Order
        [HttpPost]
        [ActionName("ExistingCustomerDeliveryCODPartnerwithaddon")]
        public HttpResponseMessage ExistingCustomerDeliveryCODPartnerwithaddon(MdlOrderDispatchMode values)
        {
            // Existing-customer add-on pricing that updates only the price columns. It always
            // applies the percentage add-on, because the branch's additional_charges flag is not
            // read here.
            try
            {
                double pikot_total_price = 0;
                double estimatesubtotal = 0;
                string pincodebase = "";
                string deliverypartner = "";
                string branchgid = "";
                string order_type = "";
                string pincode = "";
                bool latlongstatus = false;

                double addoncharges = 0;
                double addon1 = 0;
                double addon2 = 0;
                var c_code = Request.Headers.GetValues("c_code").FirstOrDefault();
                if (values.order_gid != null)
                {
                    values.order_gid = MySqlHelper.EscapeString(values.order_gid);
                }
                msSQL = "select pincode_base from " + QuoteSchema(c_code) + ".adm_Mst_tcompany ";
                pincodebase = objdbconn.GetExecuteScalar(msSQL);

                msSQL = "select kot_tot_price,line_items_total,branch_gid,order_type,pincode from " + QuoteSchema(c_code) + ".otl_trn_tkot where kot_gid = '" + values.order_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    pikot_total_price = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    estimatesubtotal = Double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branchgid = objODBCdatareader["branch_gid"].ToString();
                    order_type = objODBCdatareader["order_type"].ToString();
                    pincode = objODBCdatareader["pincode"].ToString();

                }
                // A stored pincode is preferred; otherwise the last comma-separated part of
                // values.address is used.
                if (pincode == "")
                {
                    string[] adrs = values.address.Split(',');
                    pincode = MySqlHelper.EscapeString(adrs.LastOrDefault());
                }

                objODBCdatareader.Close();
                // Only the two rate columns are read, so the service-charge mode is not available
                // on this path.
                msSQL = "select addon1,addon2 from " + QuoteSchema(c_code) + " .hrm_mst_tbranch where  branch_gid = '" + branchgid + "' ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    addon1 = double.Parse(objODBCdatareader["addon1"].ToString());
                    addon2 = double.Parse(objODBCdatareader["addon2"].ToString());
                }
                   // The partner lookup runs while the branch reader is still open; the reader is
                   // closed right after.
                   deliverypartner = getdeliverypartner(c_code, branchgid);
                objODBCdatareader.Close();

                // Only delivery order types are priced; others get message 103.
                if (order_type == "DELIVERY" || order_type == "CASH ON DELIVERY")
                {
                    if (pincodebase == "Y")
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);
                        }
                        else
                         if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            // The pin table gates only the fallback branch, returning message 102
                            // when the branch has no row for the pin.
                            msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + QuoteSchema(c_code) + ".adm_mst_tpincode  where pincode_code = '" + pincode + "' and branch_gid = '" + branchgid + "'";
                            objODBCdatareader = objdbconn.GetDataReader(msSQL);
                            if (objODBCdatareader.Read())
                            {
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                            else
                            {
                                values.status = false;
                                values.message = "102";
                                objODBCdatareader.Close();
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }
                            objODBCdatareader.Close();
                        }
                    }
                    else
                    {
                        if (deliverypartner == "MEALSHIFT")
                        {
                            values.delivery_cost = objmealshift.CalculateDeliveryOrder(c_code, values.order_gid, values.address);
                        }
                        else
                          if (deliverypartner == "PORTER")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, values.address);
                            }
                        }
                        else
                         if (deliverypartner == "LEPONT")
                        {
                            latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, values.address);
                            if (latlongstatus == true)
                            {
                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }

                    }
                    // Rounding and the add-on apply to every cost here, including the zero
                    // fallback; for example 0 with a subtotal of 300 and a rate of 0.1 gives 30.
                    values.delivery_cost = Math.Round(double.Parse(values.delivery_cost), 0).ToString();
                    addoncharges = Math.Round((double.Parse(values.delivery_cost) + estimatesubtotal) * addon1, 2);
                    values.delivery_cost = (double.Parse(values.delivery_cost) + addoncharges).ToString();

                    pikot_total_price += double.Parse(values.delivery_cost);
                    // Contact and address columns are left unchanged; only the total, add-on and
                    // delivery charge are written.
                    msSQL = "update " + QuoteSchema(c_code) + ".otl_trn_tkot set  kot_tot_price = '" + pikot_total_price + "',addon_charges = '" + addoncharges + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "' where kot_gid = '" + values.order_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    // A zero affected count reports message 101; any other count is success.
                    if (mnResult != 0)
                    {
                        values.kot_total_price = pikot_total_price.ToString();
                        values.estimate_total = estimatesubtotal.ToString();
                        values.status = true;
                    }
                    else
                    {
                        values.status = false;
                        values.message = "101";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "103";
                }

            }
            catch (Exception ex)
            {
                values.message = "Exception occured";
                // The exception text goes to the same audit log file as the other actions, and
                // status keeps its incoming value.
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                if (objODBCdatareader != null) { objODBCdatareader.Close(); }

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
    }

    }
