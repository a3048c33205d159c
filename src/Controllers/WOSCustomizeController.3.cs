/*
 * Web API actions that price an order's delivery by product weight and save it, that set an
 * order's dispatch mode only when the order's amount or weight passes a branch setting, and that
 * read a customer's B2B flag. Each action takes the schema name from the c_code request header,
 * reads the order row from otl_trn_tkot by order_gid, reads company, branch, pincode or shipping
 * settings from the same schema, and then runs an update keyed on kot_gid. Query text is built by
 * joining strings, with request strings passed through EscapeSqlText and the schema through
 * QuoteSchemaName. The actions reuse instance members for the query text, readers, data table and
 * update count, so a reader is closed before its member is reassigned. Each path returns HTTP 200
 * with the results written into the input model.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StoryboardAPI.Models;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Web.Http;

namespace StoryboardAPI.Controllers
{
    public partial class WOSCustomizeController : ApiController
    {
        /// <summary>
        /// Passes null through unchanged and otherwise escapes the value with
        /// MySqlHelper.EscapeString, for use between the single quotes of the concatenated SQL
        /// below. It does not add the quotes itself.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Wraps the name in backticks and doubles any backtick inside it, so the header value is
        /// read as one identifier. For example, ab`c becomes `ab``c`. A null value becomes two
        /// backticks with nothing between them.
        /// </summary>
        private static string QuoteSchemaName(string value)
        {
            return "`" + (value ?? "").Replace("`", "``") + "`";
        }

        /// <summary>
        /// Works out a weight-based delivery charge for an order, adds it to the order's stored
        /// total, and saves the pincode, address, contact name, instructions and opt-in from the
        /// form response. If the company's pincode_base flag is "Y", the rate comes from the
        /// pincode table for the order's branch, and a missing pincode gives message "102".
        /// Otherwise the rate is the branch default_delivery_charges. A failed update gives "101".
        /// On success the new total and the line-items total are returned.
        /// </summary>
        [HttpPost, ActionName("Weightbaseddeleiverycharges")]
        public HttpResponseMessage Weightbaseddeleiverycharges(MdlOrderDispatchMode values)
        {
            try
            {
                double deliverycharges = 0;
                double estimatedtotal = 0;
                string pincodeflag = "";
                double totalproductweight = 0;
                double pincode_totalDeliveryCharges = 0;
                string branch_gid = "";
                string roundoffflag = "";
                // Every later query puts this quoted schema in front of its table names. If the
                // header is absent, GetValues throws, and the catch block handles it.
                string c_code = QuoteSchemaName(Request.Headers.GetValues("c_code").FirstOrDefault());
                // Spaces are removed before escaping, so "600 001" is looked up and stored as
                // "600001". A null pin_code stays null and is concatenated into the SQL as an
                // empty string.
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? EscapeSqlText(values.formResponse.jsonResponse.pin_code.Replace(" ", "")) : null;
                values.order_instructions = values.formResponse.jsonResponse.order_instructions != null ? EscapeSqlText(values.formResponse.jsonResponse.order_instructions) : null;
                // Builds the address text stored on the order at the update below.
                var fulladdress = concatAddress(values);
                // Reads the company-wide switches. Only the exact value "Y" turns on pincode
                // pricing or weight round-up. If there is no row, both flags stay "" and the
                // branch-default path is used without rounding.
                msSQL = " select pincode_base,roundoffweight from " + c_code + ".adm_Mst_tcompany ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    pincodeflag = objODBCdatareader["pincode_base"].ToString();
                    roundoffflag = objODBCdatareader["roundoffweight"].ToString();  
                }
                objODBCdatareader.Close();
                // kot_tot_price is the running order total that the delivery charge is added to.
                // line_items_total is only echoed back as estimate_total.
                msSQL = " select kot_tot_price,line_items_total,branch_gid from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    // Double.Parse throws on an empty or non-numeric value, for example when the
                    // column is NULL. The catch block then sets message "Exception occured" and
                    // leaves status as it was sent.
                    deliverycharges = Double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    estimatedtotal = Double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branch_gid = objODBCdatareader["branch_gid"].ToString();
                }
                objODBCdatareader.Close();
                if (pincodeflag == "Y")
                {
                    // format(deliverycost,2) returns the rate as text with two decimals. This
                    // reader stays open through the weight query and the update, because
                    // deliverycost is read from it only inside the weight branch, and it is closed
                    // after the if/else.
                    msSQL = " select pincode_code,format(deliverycost,2) as deliverycost from " + c_code + ".adm_mst_tpincode where pincode_code = '" + values.pin_code + "' and branch_gid = '" + branch_gid + "'";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL);
                    if (objODBCdatareader.Read())
                    {
                        // Sums weight × quantity over the order's detail lines by joining product,
                        // branch2product, kotdtl and kot. The where filter on d.kot_gid keeps only
                        // rows that reach this order.
                        msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + c_code + " .pmr_mst_tproduct a " +
                                " left join " + c_code + " .otl_trn_branch2product b on a.product_gid = b.product_gid " +
                                " left join " + c_code + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                                " left join " + c_code + " .otl_trn_tkot d on d.kot_gid = c.kot_gid " +
                                " where d.kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                        dt_datatable = objdbconn.GetDataTable(msSQL);

                        // If the order has no matching lines, delivery_cost is not set here and
                        // keeps whatever value came in the request. The parse at the next step
                        // then works on that value.
                        if (dt_datatable.Rows.Count != 0)
                        {
                            foreach (DataRow dr in dt_datatable.Rows)
                            {
                                totalproductweight = totalproductweight + Double.Parse(dr["product_weight"].ToString()) * Double.Parse(dr["product_quantity"].ToString());
                            }
                            // Rounding up happens after summing, not per line. For example, 0.5 kg
                            // × 3 = 1.5 becomes 2.
                            if(roundoffflag == "Y")
                            {
                                totalproductweight = Math.Ceiling(totalproductweight);
                            }

                            // Weights above 1 are charged per unit of weight. At or below 1, the
                            // flat rate applies. For example, a rate of 40.00 with weight 2 gives
                            // 80, and with weight 0.8 gives 40.00.
                            if (totalproductweight > 1)
                            {
                                pincode_totalDeliveryCharges = Double.Parse(objODBCdatareader["deliverycost"].ToString()) * totalproductweight;
                                values.delivery_cost = pincode_totalDeliveryCharges.ToString();
                            }
                            else
                            {
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                        }

                        // Adds the charge to the total read earlier, so the stored kot_tot_price
                        // rises by the charge on every successful call.
                        deliverycharges = deliverycharges + Double.Parse(values.delivery_cost);
                        // kot_tot_price and kot_delivery_charges are written from doubles
                        // converted to text. The pincode and instructions were already escaped
                        // above, while the contact name is escaped here.
                        msSQL = " update " + c_code + ".otl_trn_tkot set kot_tot_price = '" + deliverycharges + "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) + "',pincode='" + values.pin_code + "' , " +
                                " address='" + fulladdress + "', contactperson_name = '" + EscapeSqlText(values.formResponse.jsonResponse.contactperson_name) + "', order_instructions='" + values.order_instructions + "',opt_in='"+ values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                        // Success requires exactly one row to be updated.
                        if (mnResult == 1)
                        {
                            values.kot_total_price = deliverycharges.ToString();
                            values.estimate_total = estimatedtotal.ToString();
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
                        values.message = "102";
                    }
                    objODBCdatareader.Close();
                }
                else
                {
                    // Same weight sum as the pincode path, used here with the branch's default
                    // rate.
                    msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + c_code + " .pmr_mst_tproduct a " +
                                " left join " + c_code + " .otl_trn_branch2product b on a.product_gid = b.product_gid " +
                                " left join " + c_code + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                                " left join " + c_code + " .otl_trn_tkot d on d.kot_gid = c.kot_gid " +
                                " where d.kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                    dt_datatable = objdbconn.GetDataTable(msSQL);

                    if (dt_datatable.Rows.Count != 0)
                    {
                        foreach (DataRow dr in dt_datatable.Rows)
                        {
                            totalproductweight = totalproductweight + Double.Parse(dr["product_weight"].ToString()) * Double.Parse(dr["product_quantity"].ToString());
                        }

                        if (roundoffflag == "Y")
                        {
                            totalproductweight = Math.Ceiling(totalproductweight);
                        }

                        // The branch default rate is read only when the order has weight lines.
                        // With no lines, pincode_totalDeliveryCharges stays 0 and the charge
                        // becomes "0.00".
                        msSQL = " select default_delivery_charges from " +
                                " " + c_code + ".hrm_mst_Tbranch where branch_gid='" + branch_gid + "'";
                        objODBCdatareader1 = objdbconn.GetDataReader(msSQL);
                        if (objODBCdatareader1.Read())
                        {
                            pincode_totalDeliveryCharges = Double.Parse(objODBCdatareader1["default_delivery_charges"].ToString());
                        }
                        objODBCdatareader1.Close();
                    }

                    // For example, a default of 30 with weight 2.4, rounded up to 3, gives 90. A
                    // weight of 1 or less keeps 30. A default of 0 or below charges "0.00".
                    if (pincode_totalDeliveryCharges > 0)
                    {
                        if (totalproductweight > 1)
                        {
                            pincode_totalDeliveryCharges = pincode_totalDeliveryCharges * totalproductweight;
                            values.delivery_cost = pincode_totalDeliveryCharges.ToString();
                        }
                        else
                        {
                            values.delivery_cost = pincode_totalDeliveryCharges.ToString();
                        }
                    }
                    else
                    {
                        values.delivery_cost = "0.00";
                    }

                    deliverycharges = deliverycharges + Double.Parse(values.delivery_cost);

                    // Same update as the pincode path, so both paths store the pincode, address
                    // and form details the same way.
                    msSQL = " update " + c_code + ".otl_trn_tkot set kot_tot_price = '" + deliverycharges + "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) + "',pincode='" + values.pin_code + "' , " +
                            " address='" + fulladdress + "', contactperson_name = '" + EscapeSqlText(values.formResponse.jsonResponse.contactperson_name) + "', order_instructions='" + values.order_instructions + "',opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";

                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        values.kot_total_price = deliverycharges.ToString();
                        values.estimate_total = estimatedtotal.ToString();
                        values.status = true;
                    }
                    else
                    {
                        values.status = false;
                        values.message = "101";
                    }

                }
            }
            catch (Exception exception)
            {
                // Status is not changed here, so the caller sees whatever status the model held
                // when the exception was thrown.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + exception.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // Both readers are closed again here so that any left open by an exception are
                // released, including the pincode reader that stays open across several steps.
                if (objODBCdatareader != null) objODBCdatareader.Close();
                if (objODBCdatareader1 != null) objODBCdatareader1.Close();
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Delivery pricing for a returning customer. The pincode and contact name come from the
        /// stored order when present and from the request when absent. The charge is added to
        /// kot_tot_price, and the name, instructions, opt-in, email and day of delivery are saved.
        /// It uses the same pincode-or-branch-default rule as Weightbaseddeleiverycharges, but a
        /// missing pincode returns at once with "102". Success is any non-zero update count, and
        /// the totals are not returned.
        /// </summary>
        [HttpPost, ActionName("ExistingCustomerWeightbasedDelivery")]
        public HttpResponseMessage ExistingCustomerWeightbasedDelivery(MdlOrderDispatchMode values)
        {
            try
            {
                double deliverycharges = 0;
                string pincodeflag = "";
                string branch_gid = "";
                string pincode = "";
                double totalproductweight = 0;
                double pincode_totalDeliveryCharges = 0;
                double branchDeliveryCharges = 0;
                string roundoffflag = "";
                string contactperson_name = "";
                string c_code = QuoteSchemaName(Request.Headers.GetValues("c_code").FirstOrDefault());
                // Null instructions and contact name become "" so the update and the contact-name
                // fallback below get text. Non-null values are escaped in place on the model.
                values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions == null ? "" : EscapeSqlText(values.formResponse.jsonResponse.order_instructions);
                values.formResponse.jsonResponse.contactperson_name = values.formResponse.jsonResponse.contactperson_name == null ? "" : EscapeSqlText(values.formResponse.jsonResponse.contactperson_name);

                msSQL = " select pincode_base,roundoffweight from " + c_code + ".adm_Mst_tcompany ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    pincodeflag = objODBCdatareader["pincode_base"].ToString();
                    roundoffflag = objODBCdatareader["roundoffweight"].ToString();
                }
                objODBCdatareader.Close();
                msSQL = " select kot_tot_price,branch_gid,pincode,contactperson_name from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    deliverycharges = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    branch_gid = objODBCdatareader["branch_gid"].ToString();
                    pincode = objODBCdatareader["pincode"].ToString();
                    // The stored name is escaped because it is put into the update SQL again.
                    contactperson_name = EscapeSqlText(objODBCdatareader["contactperson_name"].ToString());
                }
                objODBCdatareader.Close();
                // Without a stored pincode, the last comma-separated part of the request address
                // is used as it stands. For example, "Street,City,600001" gives "600001". A null
                // address throws and is handled by the catch block.
                if (pincode == "")
                {
                    var arraylist = values.address.Split(',');
                    pincode = arraylist.LastOrDefault();
                }
                if(contactperson_name == "")
                {
                    contactperson_name = values.formResponse.jsonResponse.contactperson_name;
                }
                    if (pincodeflag == "Y")
                {
                    // The pincode comes from either the order row or the address, so it is escaped
                    // here, unlike the already escaped value in the first action.
                    msSQL = " select pincode_code,format(deliverycost,2) as deliverycost from " + c_code + ".adm_mst_tpincode where pincode_code = '" + EscapeSqlText(pincode) + "' and branch_gid = '" + branch_gid + "'";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL);
                    if (objODBCdatareader.Read())
                    {
                        msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + c_code + " .pmr_mst_tproduct a " +
                                " left join " + c_code + " .otl_trn_branch2product b on a.product_gid = b.product_gid " +
                                " left join " + c_code + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                                " left join " + c_code + " .otl_trn_tkot d on d.kot_gid = c.kot_gid " +
                                " where d.kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                        dt_datatable = objdbconn.GetDataTable(msSQL);

                        // With no weight lines, delivery_cost keeps the value sent in the request,
                        // as in the first action.
                        if (dt_datatable.Rows.Count != 0)
                        {
                            foreach (DataRow dr in dt_datatable.Rows)
                            {
                                totalproductweight = totalproductweight + Double.Parse(dr["product_weight"].ToString()) * Double.Parse(dr["product_quantity"].ToString());
                            }
                            if (roundoffflag == "Y")
                            {
                                totalproductweight = Math.Ceiling(totalproductweight);
                            }

                            if (totalproductweight > 1)
                            {
                                pincode_totalDeliveryCharges = Double.Parse(objODBCdatareader["deliverycost"].ToString()) * totalproductweight;
                                values.delivery_cost = pincode_totalDeliveryCharges.ToString();
                            }
                            else
                            {
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                        }
                    }
                    else
                    {
                        values.status = false;
                        values.message = "102";
                        // Returning inside the try still runs the finally block, which closes the
                        // pincode reader still open here.
                        return Request.CreateResponse(HttpStatusCode.OK, values);
                    }
                    objODBCdatareader.Close();

                }
                else
                {
                    msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + c_code + " .pmr_mst_tproduct a " +
                                " left join " + c_code + " .otl_trn_branch2product b on a.product_gid = b.product_gid " +
                                " left join " + c_code + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                                " left join " + c_code + " .otl_trn_tkot d on d.kot_gid = c.kot_gid " +
                                " where d.kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                    dt_datatable = objdbconn.GetDataTable(msSQL);

                    if (dt_datatable.Rows.Count != 0)
                    {
                        foreach (DataRow dr in dt_datatable.Rows)
                        {
                            totalproductweight = totalproductweight + Double.Parse(dr["product_weight"].ToString()) * Double.Parse(dr["product_quantity"].ToString());
                        }

                        if (roundoffflag == "Y")
                        {
                            totalproductweight = Math.Ceiling(totalproductweight);
                        }

                        msSQL = " select default_delivery_charges from " +
                                " " + c_code + ".hrm_mst_Tbranch where branch_gid='" + branch_gid + "'";
                        objODBCdatareader1 = objdbconn.GetDataReader(msSQL);
                        if (objODBCdatareader1.Read())
                        {
                            branchDeliveryCharges = Double.Parse(objODBCdatareader1["default_delivery_charges"].ToString());
                        }
                        objODBCdatareader1.Close();
                    }

                    // This uses a separate branchDeliveryCharges variable, so
                    // pincode_totalDeliveryCharges only holds the product of rate and weight.
                    if (branchDeliveryCharges > 0)
                    {
                        if (totalproductweight > 1)
                        {
                            pincode_totalDeliveryCharges = branchDeliveryCharges * totalproductweight;
                            values.delivery_cost = pincode_totalDeliveryCharges.ToString();
                        }
                        else
                        {
                            values.delivery_cost = branchDeliveryCharges.ToString();
                        }
                    }
                    else
                    {
                        values.delivery_cost = "0.00";
                    }
                }
                // Both paths join here. The stored total rises by the charge on each successful
                // call.
                deliverycharges = deliverycharges + Double.Parse(values.delivery_cost);
                msSQL = " update " + c_code + ".otl_trn_tkot set  kot_tot_price = '" + deliverycharges + "',contactperson_name = '" + contactperson_name + "', kot_delivery_charges = '" + Double.Parse(values.delivery_cost) + "' , " +
                        "  order_instructions = '" + values.formResponse.jsonResponse.order_instructions + "', " +
                        " opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "', " +
                        " contact_email='" + EscapeSqlText(values.formResponse.jsonResponse.contact_email) + "', " +
                        " dayof_delivery='" + EscapeSqlText(values.formResponse.jsonResponse.dayof_delivery) + "' " +
                        " where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                // Any update count other than zero counts as success here, not exactly one as in
                // the other actions.
                if (mnResult != 0)
                {
                    values.status = true;
                }
                else
                {
                    values.status = false;
                    values.message = "101";
                }
            }
            catch (Exception exception)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + exception.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                if (objODBCdatareader != null) objODBCdatareader.Close();
                if (objODBCdatareader1 != null) objODBCdatareader1.Close();
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Sets the order's dispatch mode only when the order total is at least the branch's
        /// order_value. Otherwise it returns "102". For example, a total of 450 against 500 is
        /// refused, while 500 against 500 is accepted. On a one-row update, a WhatsApp message is
        /// sent on a background thread, and a failed update is logged with message "101".
        /// </summary>
        [HttpPost, ActionName("updateOrderDispatchModeWithtotalchecking")]
        public HttpResponseMessage updateOrderDispatchModeWithtotalchecking(MdlOrderDispatchMode values)
        {
            try
            {
                string c_code = QuoteSchemaName(Request.Headers.GetValues("c_code").FirstOrDefault());
                string branch_gid = "";
                double order_amount = 0;
                double branchtotal = 0;
                // If the order is not found, branch_gid stays "" and order_amount stays 0. The
                // branch lookup then finds nothing, branchtotal stays 0, and 0 >= 0 lets the
                // update run. That update matches no row and ends with "101".
                msSQL = "select branch_gid,kot_tot_price from  " + c_code + " .otl_trn_tkot where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                odbcDataReader = objdbconn.GetDataReader(msSQL);
                if (odbcDataReader.Read())
                {
                    branch_gid = odbcDataReader["branch_gid"].ToString();
                    order_amount = double.Parse(odbcDataReader["kot_tot_price"].ToString());
                }
                odbcDataReader.Close();
                msSQL = "select order_value from " + c_code + " .hrm_mst_tbranch where branch_gid = '" + branch_gid + "' ";
                odbcDataReader = objdbconn.GetDataReader(msSQL);
                if (odbcDataReader.Read())
                {
                    branchtotal = double.Parse(odbcDataReader["order_value"].ToString());
                }
                odbcDataReader.Close();
                if (order_amount >= branchtotal)
                {
                    msSQL = "update " + c_code + ".otl_trn_tkot set order_type = '" + EscapeSqlText(values.dispatch_mode) + "' where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        values.status = true;
                        // HttpContext.Current is not carried over to a new thread, so the request
                        // context is captured here and set on the worker before fnWhatsAppMessage1
                        // runs.
                        HttpContext ctx = HttpContext.Current;
                        System.Threading.Thread childref = new System.Threading.Thread(delegate ()
                        {
                            HttpContext.Current = ctx;
                            fnWhatsAppMessage1(branch_gid, values.customer_message);

                        });
                        // The thread is started and not joined, so the response is returned
                        // without waiting for the message, and any error inside the thread does
                        // not reach this catch block.
                        childref.Start();
                    }
                    else
                    {
                        objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updateOrderDispatchMode.txt");
                        values.status = false;
                        values.message = "101";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "102";
                }
            }
            catch (Exception exception)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + exception.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                if (odbcDataReader != null)
                {
                    odbcDataReader.Close();
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Sets the order's dispatch mode only when the order's total product weight is at or under
        /// the branch's default_kg from otl_trn_tshippingconfig. Otherwise it returns "102". Unlike
        /// the delivery pricing actions, the weight is not rounded up. For example, 3 × 1.2 = 3.6
        /// passes a default of 5, but 6 does not. On a one-row update, the same background WhatsApp
        /// message is sent.
        /// </summary>
        [HttpPost, ActionName("updateOrderDispatchModeWithKGchecking")]
        public HttpResponseMessage updateOrderDispatchModeWithKGchecking(MdlOrderDispatchMode values)
        {
            try
            {
                string c_code = QuoteSchemaName(Request.Headers.GetValues("c_code").FirstOrDefault());
                string branch_gid = "";
                double order_amount = 0;
                double totalproductweight = 0;
                double defaulttotalweight = 0;
                msSQL = "select branch_gid,kot_tot_price from  " + c_code + " .otl_trn_tkot where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                odbcDataReader = objdbconn.GetDataReader(msSQL);
                if (odbcDataReader.Read())
                {
                    branch_gid = odbcDataReader["branch_gid"].ToString();
                    // order_amount is read but not used in the weight check.
                    order_amount = double.Parse(odbcDataReader["kot_tot_price"].ToString());
                }
                odbcDataReader.Close();
                msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + c_code + " .pmr_mst_tproduct a " +
                                " left join " + c_code + " .otl_trn_branch2product b on a.product_gid = b.product_gid " +
                                " left join " + c_code + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                                " left join " + c_code + " .otl_trn_tkot d on d.kot_gid = c.kot_gid " +
                                " where d.kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                dt_datatable = objdbconn.GetDataTable(msSQL);

                if (dt_datatable.Rows.Count != 0)
                {
                    foreach (DataRow dr in dt_datatable.Rows)
                    {
                        double totalweight = Double.Parse(dr["product_weight"].ToString()) * Double.Parse(dr["product_quantity"].ToString());
                        totalproductweight = totalproductweight + totalweight;
                    }

                    // default_kg is read only when the order has weight lines. With no lines, both
                    // values stay 0, and 0 <= 0 lets the update run.
                    msSQL = "select default_kg from " + c_code +" .otl_trn_tshippingconfig where branch_gid = '"+branch_gid+"'";
                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL);
                    if (objODBCdatareader1.Read())
                    {
                        defaulttotalweight = Double.Parse(objODBCdatareader1["default_kg"].ToString());
                    }
                    objODBCdatareader1.Close();
                }
                if (totalproductweight <= defaulttotalweight)
                {
                    msSQL = "update " + c_code + ".otl_trn_tkot set order_type = '" + EscapeSqlText(values.dispatch_mode) + "' where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        values.status = true;
                        HttpContext ctx = HttpContext.Current;
                        System.Threading.Thread childref = new System.Threading.Thread(delegate ()
                        {
                            HttpContext.Current = ctx;
                            fnWhatsAppMessage1(branch_gid, values.customer_message);

                        });
                        childref.Start();
                    }
                    else
                    {
                        objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updateOrderDispatchMode.txt");
                        values.status = false;
                        values.message = "101";
                    }
                }
                else
                {
                    values.status = false;
                    values.message = "102";
                }
            }
            catch (Exception exception)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + exception.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                if (odbcDataReader != null)
                {
                    odbcDataReader.Close();
                }
                if (objODBCdatareader1 != null) objODBCdatareader1.Close();
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }


        /// <summary>
        /// Looks up whether the customer who placed the order is flagged as B2B. It reads the
        /// order's phone and branch, then reads the B2B column from crm_smm_whatsapp where wvalue
        /// matches the phone for that branch. It returns "200" with the flag when found, "102" when
        /// no row is found, and "101" when the order itself is missing.
        /// </summary>
        [HttpPost, ActionName("checkb2bcustomerexists")]
        public HttpResponseMessage checkb2bcustomerexists(Mdlb2bcustomer values)
        {
            try
            {
                string c_code = QuoteSchemaName(Request.Headers.GetValues("c_code").FirstOrDefault());
                msSQL = " select customer_phone,branch_gid from " + c_code + ".otl_trn_tkot where kot_gid = '" + EscapeSqlText(values.order_gid) + "'";
                objODBCdatareader2 = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader2.Read())
                {
                    // The phone and branch are copied to the model, so the caller gets them back
                    // even when the B2B lookup fails.
                    values.customer_phone = objODBCdatareader2["customer_phone"].ToString();
                    values.branch_gid = objODBCdatareader2["branch_gid"].ToString();
                    
                    // The reader is closed before the member is reassigned to the second query, so
                    // the first result set is released first.
                    objODBCdatareader2.Close();
                    msSQL = " select B2B from " + c_code + ".crm_smm_whatsapp where wvalue ='"+ EscapeSqlText(values.customer_phone) + "' and branch_gid ='"+ values.branch_gid + "'";
                    objODBCdatareader2 = objdbconn.GetDataReader(msSQL);
                    if (objODBCdatareader2.Read())
                    {
                        values.B2B = objODBCdatareader2["B2B"].ToString();
                        values.status = true;
                        values.message = "200";
                    }
                    else
                    {
                        values.status = false;
                        values.message = "102";
                    }
                    objODBCdatareader2.Close();
                }
                else
                {
                    values.status = false;
                    values.message = "101";
                }
                // This closes the second reader again on the found path, or the first reader on
                // the order-missing path. The finally block closes it once more.
                objODBCdatareader2.Close();

            }
            catch (Exception exception)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while checking B2B Customer: " + exception.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            finally
            {
                if (objODBCdatareader2 != null) objODBCdatareader2.Close();
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

    }
}
