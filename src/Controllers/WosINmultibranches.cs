/*
 * Records the delivery details a customer submits for an order, works out the delivery charge and
 * adds it to the order total. MB_deliveryform reads the tenant schema name from the c_code header
 * and loads the order row and its branch settings. It takes the base delivery cost from a partner
 * quote (PORTER or LEPONT, after getlatitudeandlongitude makes sure the order has coordinates),
 * from the branch's pincode table, or zero. It then adds a service charge or an addon1-based
 * surcharge and writes the totals and contact fields back to otl_trn_tkot. The SQL text in msSQL
 * and the data readers are instance fields, and each helper overwrites msSQL when it runs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StoryboardAPI.Models;
using ems.utilities.Functions;
using System.Data;
using static StoryboardAPI.Models.MdlgoogleMaps;
using System.Configuration;
using MySql.Data.MySqlClient;
using RestSharp;

namespace StoryboardAPI.Controllers
{
    [RoutePrefix("api/INbranchwise")]
    [AllowAnonymous]
    public class INbranchwiseController : ApiController
    {
        /// <summary>
        /// Shared database helper used for every scalar, reader and update call in this controller.
        /// </summary>
        dbconn objdbconn = new dbconn();
        MySqlDataReader objMySqlDataReader;
        cmnfunctions objcmnfunctions = new cmnfunctions();
        /// <summary>
        /// Partner controllers whose cost methods supply the PORTER and LEPONT delivery quotes.
        /// </summary>
        PorterDeliveryController objporter = new PorterDeliveryController();
        LePontController objlepont = new LePontController();
        WOSdeliveryController objwosdelivery = new WOSdeliveryController();
        MySqlDataReader odbcDataReader;
        MySqlDataReader kotdtlreader;
        MySqlDataReader objlatlongdatareader;
        MySqlDataReader branch2productreader;
        MySqlDataReader taxreader;
        MySqlDataReader productreader;
        MySqlDataReader orderstatusreader;
        MySqlDataReader petpoojaconfigreader;
        MySqlDataReader petpoojagetorderreader;
        MySqlDataReader productgroupreader;
        result objresult = new result();
        DataTable dt_datatable;
        DataTable dt_datatable1;
        MySqlDataReader objOdbcDataReader;
        MySqlDataReader ordermorereader;
        MySqlDataReader orderodbcreader;
        MySqlDataReader catalogDataReader;
        MySqlDataReader trackingodbcreader;
        MySqlDataReader objODBCdatareader;
        MySqlDataReader objODBCdatareader1;
        MySqlDataReader deltypedatareader;
        MySqlDataReader objODBCdatareader2;
        MySqlDataReader sendconfirmationreader;
        MySqlDataReader eposnowgetorderreader;
        MySqlDataReader eposnowconfigreader;
        /// <summary>
        /// Receives affected-row counts from ExecuteNonQuerySQL; callers treat exactly 1 as
        /// success.
        /// </summary>
        int mnResult;
        int mnResult1;
        int mnResult2;
        int mnResult3;
        int mnResult4;
        int mnResult5;
        int mnResult6;
        /// <summary>
        /// Reused by every method here, so its contents after a helper call belong to that helper,
        /// not to the caller.
        /// </summary>
        string msSQL = string.Empty;
        DataTable objDataTable;

        /// <summary>
        /// Quotes a schema name as a MySQL identifier, doubling any backtick inside it, so ab`c
        /// becomes `ab``c`.
        /// </summary>
        private static string SqlSchema(string c_code)
        {
            return "`" + (c_code ?? string.Empty).Replace("`", "``") + "`";
        }

        /// <summary>
        /// Escapes text for use inside single-quoted SQL literals; null is returned as null, which
        /// string concatenation turns into empty text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        #region Deliverypartner
        /// <summary>
        /// Reads the branch's delivery_partner value as a scalar; callers compare it exactly to
        /// "PORTER" and "LEPONT", so any other value falls through to the pincode or zero cost.
        /// </summary>
        public string getdeliverypartner(string c_code, string branch_gid)
        {
            msSQL = "select delivery_partner from " + SqlSchema(c_code) + " .hrm_mst_tbranch where  branch_gid = '" + SqlText(branch_gid) + "' ";
            string deliverypartner = objdbconn.GetExecuteScalar(msSQL);

            return deliverypartner;
        }
        #endregion

        #region common address
        /// <summary>
        /// Joins the non-empty address parts with commas, escaping each one except pin_code, which
        /// the caller has already escaped. For example line1 "12 Main St", city "Pune" and pin
        /// "411001" give "12 Main St,Pune,411001"; if line1 is empty the result starts with a
        /// comma.
        /// </summary>
        public string concatAddress(MdlOrderDispatchMode values)
        {
            string address = (!string.IsNullOrEmpty(values.formResponse.jsonResponse.address_line1) ? SqlText(values.formResponse.jsonResponse.address_line1) : "") +
                                        (!string.IsNullOrEmpty(values.formResponse.jsonResponse.address_line2) ? "," + SqlText(values.formResponse.jsonResponse.address_line2) : "") +
                                        (!string.IsNullOrEmpty(values.formResponse.jsonResponse.city) ? "," + SqlText(values.formResponse.jsonResponse.city) : "") +
                                        (!string.IsNullOrEmpty(values.formResponse.jsonResponse.state) ? "," + SqlText(values.formResponse.jsonResponse.state) : "") +
                                        (!string.IsNullOrEmpty(values.pin_code) ? "," + values.pin_code : "");
            return address;
        }

        #endregion

        #region getlatitudeandlongitude
        /// <summary>
        /// Returns true at once when the order already has stored coordinates; otherwise it
        /// geocodes the address and returns true only when storing the first result updates exactly
        /// one row. A non-OK HTTP status leaves the result false.
        /// </summary>
        public bool getlatitudeandlongitude(string c_code, string order_gid, string address)
        {
            bool status = false;

            String strlatval = "";
            String strlongval = "";
            //get from db 
            msSQL = "select latitude_to,longitude_to from " + SqlSchema(c_code) + " .otl_trn_tkot where kot_gid = '" + SqlText(order_gid) + "' ";
            objlatlongdatareader = objdbconn.GetDataReader(msSQL);

            if (objlatlongdatareader.Read())
            {
                strlatval = objlatlongdatareader["latitude_to"].ToString();
                strlongval = objlatlongdatareader["longitude_to"].ToString();
            }
            objlatlongdatareader.Close();
            // Geocoding runs only when both columns are empty; if just one of them has a value,
            // the coordinates are treated as present.
            if (((strlatval == "" && strlongval == "")) || (strlatval == null && strlongval == null))
            {
                // here get the lat and long form google maps 
                string googlemapsapi = ConfigurationManager.AppSettings["GoogleMapsApiKey"].ToString();
                // The address is URL-escaped so commas and spaces survive in the query string.
                string apiaddress = "/maps/api/geocode/json?address= " + Uri.EscapeDataString(address) + " &key=" + googlemapsapi ?? "";

                // Sets the allowed TLS versions for the whole process before the outbound call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
                var request = new RestRequest(apiaddress, Method.GET);
                string strpostdata = "";
                request.AddParameter("text/plain", strpostdata, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (HttpStatusCode.OK == response.StatusCode)
                {
                    // Only results[0] is used; a response with an empty results list throws here
                    // and the exception propagates to the caller's catch.
                    googlemaps strresponse = JsonConvert.DeserializeObject<googlemaps>(response.Content);

                    msSQL = "update  " + SqlSchema(c_code) + ".otl_trn_tkot set latitude_to = '" + strresponse.results[0].geometry.location.lat + "', longitude_to = '" + strresponse.results[0].geometry.location.lng + "' where kot_gid = '" + SqlText(order_gid) + "' ";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        status = true;
                    }
                    else
                    {
                        status = false;
                    }
                }
            }
            else
            {
                status = true;
            }
            if (objlatlongdatareader != null) objlatlongdatareader.Close();

            return status;
        }
        #endregion

        #region deliveryform
        /// <summary>
        /// Needs a c_code header; if it is absent, GetValues throws inside the try and the reply
        /// carries "Exception occured". The order's outcome is reported in status and message, with
        /// "102" for an unserved pincode or a failed geocode and "101" for a failed update.
        /// </summary>
        [HttpPost]
        [ActionName("MB_deliveryform")]
        public HttpResponseMessage MB_deliveryform(MdlOrderDispatchMode values)
        {
            try
            {
                double orderAmount = 0.0;
                double orderQty = 0.0;
                double servicecharges = 0.0;
                string strcompanypincodebase = "";
                string strkotbranchgid = "";
                string deliverypartner = "";
                double porterprice = 0.00;
                double serviceamount = 0.0;
                double addoncharges = 0.0;
                string additional_charges = "";
                string kot_type = "";
                string strorderType = "";

                string c_code = Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code"));

                // Spaces are removed before escaping, so "411 001" is stored and matched as
                // "411001".
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? SqlText(values.formResponse.jsonResponse.pin_code.Replace(" ", "")) : null;
                values.order_instructions = values.formResponse.jsonResponse.order_instructions != null ? SqlText(values.formResponse.jsonResponse.order_instructions) : null;
                values.contact_email = values.formResponse.jsonResponse.contact_email != null ? SqlText(values.formResponse.jsonResponse.contact_email) : null;
                values.dayof_delivery = values.formResponse.jsonResponse.dayof_delivery != null ? SqlText(values.formResponse.jsonResponse.dayof_delivery) : null;

                //  concatenate address
                string concatenateAddress = concatAddress(values);

                #region get details from database


                // A pincode_base of "Y" switches to the path that only accepts pincodes listed for
                // the order's branch.
                msSQL = "select pincode_base from " + SqlSchema(c_code) + ".adm_Mst_tcompany ";
                strcompanypincodebase = objdbconn.GetExecuteScalar(msSQL);
                // get value from otl track
                msSQL = "select kot_tot_price,line_items_total,branch_gid,order_type from " + SqlSchema(c_code) + ".otl_trn_tkot where kot_gid = '" + SqlText(values.order_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);

                // If the order is not found, amount and quantity stay 0 and the branch id stays
                // empty, so the branch lookups below match nothing.
                if (objODBCdatareader.Read())
                {
                    // double.Parse throws on an empty or non-numeric column, and the catch block
                    // then handles it.
                    orderAmount = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    orderQty = double.Parse(objODBCdatareader["line_items_total"].ToString());
                    strkotbranchgid = objODBCdatareader["branch_gid"].ToString();
                    strorderType = objODBCdatareader["order_type"].ToString();
                }
                objODBCdatareader.Close();


                msSQL = "select addon1,addon2,additional_charges from " + SqlSchema(c_code) + " .hrm_mst_tbranch where  branch_gid = '" + SqlText(strkotbranchgid) + "' ";

                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    // addon1 is the multiplier applied to the rounded delivery cost when the
                    // branch has no additional charges.
                    porterprice = double.Parse(objODBCdatareader["addon1"].ToString());
                    serviceamount = double.Parse(objODBCdatareader["addon2"].ToString());
                    additional_charges = objODBCdatareader["additional_charges"].ToString();
                }

                deliverypartner = getdeliverypartner(c_code, strkotbranchgid);
                objODBCdatareader.Close();
                #endregion

                // On this path the pincode row only has to exist for the branch; a partner quote
                // still replaces its deliverycost.
                if (strcompanypincodebase == "Y")
                {
                    // MySQL FORMAT returns text with two decimals (for example 45.00), which the
                    // fallback branch below parses back to a number.
                    msSQL = " select pincode_code,format(deliverycost,2) as deliverycost from " + SqlSchema(c_code) + ".adm_mst_tpincode where pincode_code = '" + values.pin_code + "'  and branch_gid = '" + SqlText(strkotbranchgid) + "'";
                    msSQL = msSQL.TrimStart();

                    objODBCdatareader = objdbconn.GetDataReader(msSQL);

                    if (objODBCdatareader.Read())
                    {
                        #region Deliverycost
                        if (deliverypartner == "PORTER")
                        {
                            bool latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, concatenateAddress);


                            if (latlongstatus == true)
                            {

                                values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, concatenateAddress);
                            }
                            else
                            {
                                // The same "102" code covers a failed geocode and an unserved
                                // pincode. The reader is closed before the early return.
                                values.status = false;
                                values.message = "102";
                                objODBCdatareader.Close();
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }

                        }
                        else if (deliverypartner == "LEPONT")
                        {
                            bool latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, concatenateAddress);

                            if (latlongstatus == true)
                            {


                                values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                            }
                            else
                            {
                                values.status = false;
                                values.message = "102";
                                objODBCdatareader.Close();
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }
                        }
                        else
                        {
                            // Parsing and reformatting turns "45.00" into "45" before the charge
                            // rules below.
                            values.delivery_cost = double.Parse(objODBCdatareader["deliverycost"].ToString()).ToString();
                        }

                        // With additional charges enabled, the service charge for the order's
                        // order_type at this branch is added unrounded. If no row matches,
                        // servicecharges stays 0, and addon_charges records only that service
                        // charge.
                        if (additional_charges == "Y")
                        {
                            msSQL = "select service_charges,name from " + SqlSchema(c_code) + " .otl_trn_additionalcharges where order_type = '" + SqlText(strorderType) + "' and branch_gid = '" + SqlText(strkotbranchgid) + "'";

                            objODBCdatareader2 = objdbconn.GetDataReader(msSQL);

                            if (objODBCdatareader2.Read())
                            {

                                servicecharges = double.Parse(objODBCdatareader2["service_charges"].ToString());

                            }


                            values.delivery_cost = (double.Parse(values.delivery_cost) + servicecharges).ToString();

                            addoncharges = servicecharges;
                            objODBCdatareader2.Close();
                        }
                        else
                        {
                            // Otherwise the cost is rounded to a whole number (Math.Round rounds
                            // halves to even, so 48.5 becomes 48) and the addon is cost times
                            // addon1. For example 47.6 becomes 48, and with addon1 0.1 the addon
                            // is 4.8 and the cost becomes 52.8.
                            values.delivery_cost = (Math.Round((double.Parse(values.delivery_cost)), 0)).ToString();
                            addoncharges = double.Parse(values.delivery_cost) * porterprice;
                            values.delivery_cost = (double.Parse(values.delivery_cost) + addoncharges).ToString();
                        }
                        #endregion
                        // kot_tot_price was read from this same row, so any charge written by an
                        // earlier submit is already in it and the new charge is added on top.
                        orderAmount = orderAmount + double.Parse(values.delivery_cost);
                        // Writes the new total, the delivery charge, the address and the contact
                        // fields in one statement; opt_in is stored as its ToString text.
                        msSQL = "update " + SqlSchema(c_code) + ".otl_trn_tkot set kot_tot_price = '" + orderAmount + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode='" + values.pin_code + "' , address='" + concatenateAddress + "', addon_charges = '" + addoncharges + "', contactperson_name = '" + SqlText(values.formResponse.jsonResponse.contactperson_name) + "', order_instructions='" + values.order_instructions + "',contact_email='" + values.contact_email + "',dayof_delivery='" + values.dayof_delivery + "',opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + SqlText(values.order_gid) + "'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                        if (mnResult == 1)
                        {
                            // estimate_total returns the order's line_items_total, not a money
                            // amount.
                            values.kot_total_price = orderAmount.ToString();
                            values.estimate_total = orderQty.ToString();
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
                        // The pincode is not listed for this branch, so nothing is written to the
                        // order.
                        values.status = false;
                        values.message = "102";
                    }

                    objODBCdatareader.Close();
                }
                else
                {
                    #region Deliverycost
                    // Without pincode restriction the partner logic is the same, but a branch with
                    // no known partner starts from a cost of zero.
                    if (deliverypartner == "PORTER")
                    {
                        bool latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, concatenateAddress);


                        if (latlongstatus == true)
                        {

                            values.delivery_cost = objporter.CalculateDOprice(c_code, values.order_gid, concatenateAddress);
                        }
                        else
                        {
                            values.status = false;
                            values.message = "102";
                            // No reader is open on this path, so the early return needs no Close.
                            return Request.CreateResponse(HttpStatusCode.OK, values);
                        }

                    }
                    else if (deliverypartner == "LEPONT")
                    {
                        bool latlongstatus = getlatitudeandlongitude(c_code, values.order_gid, concatenateAddress);

                        if (latlongstatus == true)
                        {


                            values.delivery_cost = objlepont.calculatedeliverycost(c_code, values.order_gid);
                        }
                        else
                        {
                            values.status = false;
                            values.message = "102";
                            return Request.CreateResponse(HttpStatusCode.OK, values);
                        }
                    }
                    else
                    {
                        // With no additional charges configured this stays 0 after rounding and
                        // the addon multiplication, so only service charges can make it non-zero.
                        values.delivery_cost = "0.00";
                    }

                    if (additional_charges == "Y")
                    {
                        msSQL = "select service_charges,name from " + SqlSchema(c_code) + " .otl_trn_additionalcharges where order_type = '" + SqlText(strorderType) + "' and branch_gid = '" + SqlText(strkotbranchgid) + "'";

                        // Uses the primary reader field here because that reader was closed after
                        // the branch lookup.
                        objODBCdatareader = objdbconn.GetDataReader(msSQL);

                        if (objODBCdatareader.Read())
                        {

                            servicecharges = double.Parse(objODBCdatareader["service_charges"].ToString());

                        }


                        values.delivery_cost = (double.Parse(values.delivery_cost) + servicecharges).ToString();

                        addoncharges = servicecharges;
                        objODBCdatareader.Close();
                    }
                    else
                    {
                        values.delivery_cost = (Math.Round((double.Parse(values.delivery_cost)), 0)).ToString();
                        addoncharges = double.Parse(values.delivery_cost) * porterprice;
                        values.delivery_cost = (double.Parse(values.delivery_cost) + addoncharges).ToString();
                    }
                    #endregion

                    orderAmount = orderAmount + double.Parse(values.delivery_cost);

                    // Same update as the pincode path; success again requires exactly one affected
                    // row, otherwise the message is "101".
                    msSQL = "update " + SqlSchema(c_code) + ".otl_trn_tkot set kot_tot_price = '" + orderAmount + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode='" + values.pin_code + "' , address='" + concatenateAddress + "', addon_charges = '" + addoncharges + "', contactperson_name = '" + SqlText(values.formResponse.jsonResponse.contactperson_name) + "', order_instructions='" + values.order_instructions + "',contact_email='" + values.contact_email + "',dayof_delivery='" + values.dayof_delivery + "',opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + SqlText(values.order_gid) + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        values.kot_total_price = orderAmount.ToString();
                        values.estimate_total = orderQty.ToString();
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
                // The full exception text goes to the audit log file, and the response still
                // returns with HTTP 200.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");

            }
            finally
            {
                // Both readers are fields, so the finally block closes whichever of them was
                // opened during this request, including after an exception.
                if (objODBCdatareader != null) objODBCdatareader.Close();
                if (objODBCdatareader2 != null) objODBCdatareader2.Close();
            }
            // Every outcome returns HTTP 200; callers must read status and message to tell success
            // from failure.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        #endregion
    }
}
