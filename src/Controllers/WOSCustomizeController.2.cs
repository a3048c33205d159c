/*
 * Works out the delivery charge for an order from the total weight of its products and the
 * branch's shipping tiers, then writes the new total back to the order row. Each action takes the
 * database schema name from the c_code request header. It reads the company's pincode_base flag
 * and the order's stored prices, and when the flag is "Y" it first checks that the delivery
 * pincode is served by the order's branch. It sums product weight times quantity, picks
 * FirstLevel, SecondLevel or ThirdLevel by comparing the order total with the branch's min_amount
 * and max_amount, and adds the result to kot_tot_price. Every action returns HTTP 200 with the
 * posted model, and the outcome is carried in status and message.
 */
using StoryboardAPI.Models;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using MySql.Data.MySqlClient;


namespace StoryboardAPI.Controllers
{
    public partial class WOSCustomizeController : ApiController

    {
        /// <summary>
        /// Handles a delivery form for an order whose address, pincode, contact name, instructions
        /// and opt_in come from values.formResponse.jsonResponse. The charge is computed and the
        /// order row is updated with the new total, the charge and all of those form fields. With
        /// pincode_base "Y" an unknown pincode/branch pair stops the update and sets message "102".
        /// Success needs exactly one updated row. Otherwise message is "101". A null formResponse
        /// or jsonResponse throws inside the try, so it ends in the catch block.
        /// </summary>
        [HttpPost]
        [ActionName("DeliveryFormWithKg")]
        public HttpResponseMessage DeliveryFormWithKg(MdlOrderDispatchMode values)
        {
            try
            {
                // Holds line_items_total from the order row. It is only echoed back as
                // estimate_total and never enters the charge calculation.
                Double mnlinetprice = 0;
                // Holds kot_tot_price from the order row. It chooses the shipping tier, and the
                // delivery charge is then added to it before it is written back.
                Double mnkottotprice = 0;
                string mspincodebase = "";
                double mindeliverycost = 0, maxdeliverycost = 0;
                double minnum = 0, maxnum = 0, defaultkg = 0, kgprice = 0;
                Double mnprdweight = 0;
                string branch_gid = "";
                // Removes every character other than letters, digits and underscore from the first
                // c_code header value, because the result is pasted in as the schema prefix of
                // each table name. If the header is absent, HttpHeaders.GetValues throws, and the
                // catch block handles it.
                string mscod = Regex.Replace(System.Linq.Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code")) ?? "", "[^A-Za-z0-9_]", "");
                // The order id is escaped once here and then reused in every query and in the
                // final update. A null order_gid becomes an empty string, which matches no order.
                string msorder_gid = MySqlHelper.EscapeString(values.order_gid ?? "");
                // Starts at "0" so that double.Parse later always has a number to read, even when
                // no weight rows or tier branch set a charge.
                values.delivery_cost = "0";
                // Spaces are removed before escaping, so "600 001" is stored and looked up as
                // "600001". A null pin_code stays null and is concatenated into SQL as an empty
                // string.
                values.pin_code = values.formResponse.jsonResponse.pin_code != null ? MySqlHelper.EscapeString(values.formResponse.jsonResponse.pin_code.Replace(" ", "")) : null;
                values.order_instructions = values.formResponse.jsonResponse.order_instructions != null ? MySqlHelper.EscapeString(values.formResponse.jsonResponse.order_instructions) : null;
                // Builds the address text that the update below writes into the order's address
                // column.
                string mscoonmbined=concatAddress(values);

                // Only the first row of the company table is read. If there is no row,
                // mspincodebase stays empty and the non-pincode path runs.
                msSQL = " select pincode_base from " + mscod + ".adm_Mst_tcompany ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    mspincodebase = objODBCdatareader["pincode_base"].ToString();
                }
                objODBCdatareader.Close();

                // If no order matches, both prices stay 0 and branch_gid stays empty. The shipping
                // config lookup then finds nothing, and the later update changes no row. The
                // reader is closed before the next query reuses the same member.
                msSQL = "select kot_tot_price,line_items_total,branch_gid from " + mscod + ".otl_trn_tkot where kot_gid = '" + msorder_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    mnkottotprice = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    mnlinetprice = double.Parse(objODBCdatareader["line_items_total"].ToString());
                    branch_gid = MySqlHelper.EscapeString(objODBCdatareader["branch_gid"].ToString());
                }
                objODBCdatareader.Close();
                // "Y" means deliveries are limited to pincodes listed for the branch. Any other
                // value skips that check and always tries to compute the charge.
                if (mspincodebase == "Y")
                {
                    // The deliverycost column is read but never used. The query only tests whether
                    // the pincode/branch pair exists, and this reader stays open until the update
                    // result is known.
                    msSQL = "select pincode_code,format(deliverycost,2) as deliverycost from " + mscod + ".adm_mst_tpincode where pincode_code = '" + values.pin_code + "' and branch_gid = '" + branch_gid + "' ";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                    if (objODBCdatareader.Read())
                    {
                        // Because the WHERE clause tests d.kot_gid, any row where one of the left
                        // joins found no match is dropped. What remains is one row per order line
                        // whose product can be traced through branch2product.
                        msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + mscod + " .pmr_mst_tproduct a " +
                            " left join " + mscod + " .otl_trn_branch2product b on a.product_gid = b.product_gid  " +
                            " left join " + mscod + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                            " left join " + mscod + " .otl_trn_tkot d on d.kot_gid = c.kot_gid where d.kot_gid = '" + msorder_gid + "'";
                        dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");

                        // If no order lines are found, delivery_cost stays "0", but the update
                        // below still runs and rewrites the form fields.
                        if (dt_datatable.Rows.Count != 0)
                        {
                            foreach (DataRow dr in dt_datatable.Rows)
                            {
                                // Weight is summed as product_weight × product_quantity for each
                                // line. For example, lines of 0.5×3 and 1.25×2 give 1.5 + 2.5 = 4,
                                // which is passed on as "4". A NULL in either column becomes an
                                // empty string, which double.Parse rejects, so the request ends in
                                // the catch block.
                                Double qty = double.Parse(dr["product_weight"].ToString()) * double.Parse(dr["product_quantity"].ToString());
                                mnprdweight += qty;
                            }

                            // Reads the branch's tier thresholds into locals. The reader is also
                            // handed to the level helpers whether or not Read found a row. If
                            // there is no row, min and max stay 0, so any positive order total
                            // picks ThirdLevel.
                            msSQL = " select * from " + mscod + " .otl_trn_tshippingconfig where branch_gid = '" + branch_gid + "'";
                            objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                            if (objODBCdatareader1.Read())
                            {
                                mindeliverycost = double.Parse(objODBCdatareader1["min_amount"].ToString());
                                maxdeliverycost = double.Parse(objODBCdatareader1["max_amount"].ToString());
                                minnum = double.Parse(objODBCdatareader1["min_delivery_charges"].ToString());
                                maxnum = double.Parse(objODBCdatareader1["max_delivery_charges"].ToString());
                                defaultkg = double.Parse(objODBCdatareader1["default_kg"].ToString());
                                kgprice = double.Parse(objODBCdatareader1["kg_per_price"].ToString());
                            }

                            // The tier is chosen from the pre-delivery order total. With
                            // min_amount 500 and max_amount 1000, a total of 300 goes to
                            // FirstLevel, 700 to SecondLevel and 1200 to ThirdLevel. The three
                            // tests cover every ordinary number, so the final branch leaves "0"
                            // only when a comparison involves NaN.
                            if (mnkottotprice <= mindeliverycost)
                            {
                                values.delivery_cost = FirstLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else if (mnkottotprice > mindeliverycost && mnkottotprice <= maxdeliverycost)
                            {
                                values.delivery_cost = SecondLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else if (mnkottotprice > maxdeliverycost)
                            {
                                values.delivery_cost = ThirdLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else
                            {
                                ////Do Nothing
                            }
                            // The helpers receive the reader before this Close, so any use they
                            // make of it has to happen during their call.
                            objODBCdatareader1.Close();
                        }
                        // The charge is added to the total as read at the start. For example, 450
                        // plus "40" gives 490. The stored total already holds any charge from an
                        // earlier call, so calling again on the same order adds onto it.
                        mnkottotprice += double.Parse(values.delivery_cost);
                        // Writes the new total, the charge, the pincode, the combined address, the
                        // contact name, the instructions and opt_in in one statement. A null or
                        // empty contact name is concatenated unescaped, which becomes an empty
                        // string, and any other name is escaped first.
                        msSQL = "update " + mscod + ".otl_trn_tkot set kot_tot_price = '" + mnkottotprice + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode='" + values.pin_code + "' , address='" + mscoonmbined + "', contactperson_name = '" + (string.IsNullOrEmpty(values.formResponse.jsonResponse.contactperson_name) ? values.formResponse.jsonResponse.contactperson_name : MySqlHelper.EscapeString(values.formResponse.jsonResponse.contactperson_name)) + "', order_instructions='" + values.order_instructions + "',opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + msorder_gid + "'";
                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                        // Only a count of exactly one counts as success. In that case the response
                        // carries the new total and the line-item total.
                        if (mnResult == 1)
                        {
                            values.kot_total_price = mnkottotprice.ToString();
                            values.estimate_total = mnlinetprice.ToString();
                            values.status = true;
                        }
                        else
                        {
                            values.status = false;
                            // "101" tells the caller that the update did not change exactly one
                            // order row.
                            values.message = "101";
                        }
                    }
                    else
                    {
                        values.status = false;
                        // "102" tells the caller that the pincode is not listed for the order's
                        // branch. Nothing is written in that case.
                        values.message = "102";
                    }
                    // This closes the pincode reader opened above. It is closed after the weight
                    // and config queries that ran while it was open.
                    objODBCdatareader.Close();
                }
                else
                {
                    // Without pincode checking, the same weight sum, tier choice and update run
                    // with no pincode lookup and no check on order type.
                    msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + mscod + " .pmr_mst_tproduct a " +
                            " left join " + mscod + " .otl_trn_branch2product b on a.product_gid = b.product_gid  " +
                            " left join " + mscod + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                            " left join " + mscod + " .otl_trn_tkot d on d.kot_gid = c.kot_gid where d.kot_gid = '" + msorder_gid + "'";
                    dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");

                    if (dt_datatable.Rows.Count != 0)
                    {
                        foreach (DataRow dr in dt_datatable.Rows)
                        {
                            Double qty = double.Parse(dr["product_weight"].ToString()) * double.Parse(dr["product_quantity"].ToString());
                            mnprdweight += qty;
                        }

                        msSQL = " select * from " + mscod + " .otl_trn_tshippingconfig where branch_gid = '" + branch_gid + "'";
                        objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                        if (objODBCdatareader1.Read())
                        {
                            mindeliverycost = double.Parse(objODBCdatareader1["min_amount"].ToString());
                            maxdeliverycost = double.Parse(objODBCdatareader1["max_amount"].ToString());
                            minnum = double.Parse(objODBCdatareader1["min_delivery_charges"].ToString());
                            maxnum = double.Parse(objODBCdatareader1["max_delivery_charges"].ToString());
                            defaultkg = double.Parse(objODBCdatareader1["default_kg"].ToString());
                            kgprice = double.Parse(objODBCdatareader1["kg_per_price"].ToString());
                        }

                        // Same tier rule as the pincode path: total ≤ min_amount uses FirstLevel,
                        // total ≤ max_amount uses SecondLevel, and anything above that uses
                        // ThirdLevel.
                        if (mnkottotprice <= mindeliverycost)
                        {
                            values.delivery_cost = FirstLevel(mnprdweight.ToString(), objODBCdatareader1);
                        }
                        else if (mnkottotprice > mindeliverycost && mnkottotprice <= maxdeliverycost)
                        {
                            values.delivery_cost = SecondLevel(mnprdweight.ToString(), objODBCdatareader1);
                        }
                        else if (mnkottotprice > maxdeliverycost)
                        {
                            values.delivery_cost = ThirdLevel(mnprdweight.ToString(), objODBCdatareader1);
                        }
                        else
                        {
                            ////Do Nothing
                        }
                        objODBCdatareader1.Close();
                    }
                    // This update runs even when no order lines were found. The charge is then "0"
                    // and only the form fields change.
                    mnkottotprice += double.Parse(values.delivery_cost);
                    msSQL = "update " + mscod + ".otl_trn_tkot set kot_tot_price = '" + mnkottotprice + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "',pincode='" + values.pin_code + "' , address='" + mscoonmbined + "', contactperson_name = '" + (string.IsNullOrEmpty(values.formResponse.jsonResponse.contactperson_name) ? values.formResponse.jsonResponse.contactperson_name : MySqlHelper.EscapeString(values.formResponse.jsonResponse.contactperson_name)) + "', order_instructions='" + values.order_instructions + "',opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "' where kot_gid = '" + msorder_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                    if (mnResult == 1)
                    {
                        values.kot_total_price = mnkottotprice.ToString();
                        values.estimate_total = mnlinetprice.ToString();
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
                // On any exception the message is replaced and status is not changed here. The
                // full exception text is appended to the audit log file, and the response is still
                // HTTP 200.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // Closes whatever readers are still open after an exception partway through. On
                // the normal path they were already closed above.
                if (objODBCdatareader != null)
                    objODBCdatareader.Close();
                if (objODBCdatareader1 != null)
                    objODBCdatareader1.Close();

            }
            // The same model object is returned with the charge, totals, status and message filled
            // in by the paths above.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Recalculates the charge for a known customer's order, using the pincode and contact name
        /// stored on the order before the posted values. The charge is computed only for order
        /// types "DELIVERY" and "CASH ON DELIVERY". Other types keep a charge of 0, but contact,
        /// instructions and opt_in are still written. With pincode_base "Y" an unlisted pincode
        /// returns "102" at once. Success means at least one row was updated.
        /// </summary>
        [HttpPost]
        [ActionName("ExistingCustomerDeliveryCODformWithKg")]
        public HttpResponseMessage ExistingCustomerDeliveryCODformWithKg(MdlOrderDispatchMode values)
        {
            try
            {
                Double mnlinetprice = 0;
                Double mnkottotprice = 0;
                string mspincodebase = "";
                double mindeliverycost = 0, maxdeliverycost = 0;
                double minnum = 0, maxnum = 0, defaultkg = 0, kgprice = 0;
                Double mnprdweight = 0;
                string mnorder_type = "";
                string mnbid = "", mspincode_DB = "", mscontactperson = "";

                // Same schema-name cleaning as in the first action. The result is used as the
                // table prefix in every statement below.
                string mscod = Regex.Replace(System.Linq.Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code")) ?? "", "[^A-Za-z0-9_]", "");
                string msorder_gid = MySqlHelper.EscapeString(values.order_gid ?? "");
                values.delivery_cost = "0";
                // Instructions and contact name are replaced in the posted model with escaped
                // text. A null becomes "", so the update below never writes a null into the SQL
                // text.
                values.formResponse.jsonResponse.order_instructions = values.formResponse.jsonResponse.order_instructions == null ? "" : MySqlHelper.EscapeString(values.formResponse.jsonResponse.order_instructions);
                values.formResponse.jsonResponse.contactperson_name = values.formResponse.jsonResponse.contactperson_name == null ? "" : MySqlHelper.EscapeString(values.formResponse.jsonResponse.contactperson_name);
                msSQL = " select pincode_base from " + mscod + ".adm_Mst_tcompany ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    mspincodebase = objODBCdatareader["pincode_base"].ToString();
                }
                objODBCdatareader.Close();

                // Order type, stored pincode and stored contact name are read as well. They decide
                // whether a charge applies and which values take priority over the form.
                msSQL = "select kot_tot_price,line_items_total,branch_gid,order_type,pincode,contactperson_name from " + mscod + ".otl_trn_tkot where kot_gid = '" + msorder_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    mnkottotprice = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    mnlinetprice = double.Parse(objODBCdatareader["line_items_total"].ToString());
                    mnorder_type = objODBCdatareader["order_type"].ToString();
                    mnbid = MySqlHelper.EscapeString(objODBCdatareader["branch_gid"].ToString());
                    mspincode_DB = objODBCdatareader["pincode"].ToString();
                    // The stored name is escaped here because it is written back into the update
                    // statement later.
                    mscontactperson = MySqlHelper.EscapeString(objODBCdatareader["contactperson_name"].ToString());

                }
                objODBCdatareader.Close();

                // An empty stored pincode falls back to the last comma-separated piece of the
                // posted address. For example, "Main Road,Town,600001" gives "600001". A null
                // address throws, which leads to the catch block.
                if (mspincode_DB == "")
                {
                    string[] words = values.address.Split(',');
                    mspincode_DB = words.LastOrDefault();
                }

                // The contact name stored on the order wins. The form's name is used only when
                // none is stored.
                if (mscontactperson == "")
                {
                    mscontactperson = values.formResponse.jsonResponse.contactperson_name;
                }

                if (mspincodebase == "Y")
                {
                    // Only these two order types get a pincode check and a weight-based charge.
                    // Any other type goes straight to the update with a charge of "0".
                    if (mnorder_type == "DELIVERY" || mnorder_type == "CASH ON DELIVERY")
                    {
                        // The fallback pincode is escaped here because, unlike the stored contact
                        // name, it was not escaped when it was read.
                        msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + mscod + ".adm_mst_tpincode  where pincode_code = '" + MySqlHelper.EscapeString(mspincode_DB) + "' and branch_gid = '" + mnbid + "'";
                        objcheckdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                        if (objcheckdatareader.Read())
                        {
                            msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + mscod + " .pmr_mst_tproduct a " +
                            " left join " + mscod + " .otl_trn_branch2product b on a.product_gid = b.product_gid  " +
                            " left join " + mscod + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                            " left join " + mscod + " .otl_trn_tkot d on d.kot_gid = c.kot_gid where d.kot_gid = '" + msorder_gid + "'";
                            dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");

                            if (dt_datatable.Rows.Count != 0)
                            {
                                foreach (DataRow dr in dt_datatable.Rows)
                                {
                                    Double qty = double.Parse(dr["product_weight"].ToString()) * double.Parse(dr["product_quantity"].ToString());
                                    mnprdweight += qty;
                                }

                                msSQL = " select * from " + mscod + " .otl_trn_tshippingconfig where branch_gid = '" + mnbid + "'";
                                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                                if (objODBCdatareader1.Read())
                                {
                                    mindeliverycost = double.Parse(objODBCdatareader1["min_amount"].ToString());
                                    maxdeliverycost = double.Parse(objODBCdatareader1["max_amount"].ToString());
                                    minnum = double.Parse(objODBCdatareader1["min_delivery_charges"].ToString());
                                    maxnum = double.Parse(objODBCdatareader1["max_delivery_charges"].ToString());
                                    defaultkg = double.Parse(objODBCdatareader1["default_kg"].ToString());
                                    kgprice = double.Parse(objODBCdatareader1["kg_per_price"].ToString());
                                }

                                // Tier choice, with thresholds from this branch's shipping config.
                                // With min 500 and max 1000, a total of 500 still counts as the
                                // first level and 500.01 counts as the second.
                                if (mnkottotprice <= mindeliverycost)
                                {
                                    values.delivery_cost = FirstLevel(mnprdweight.ToString(), objODBCdatareader1);
                                }
                                else if (mnkottotprice > mindeliverycost && mnkottotprice <= maxdeliverycost)
                                {
                                    values.delivery_cost = SecondLevel(mnprdweight.ToString(), objODBCdatareader1);
                                }
                                else if (mnkottotprice > maxdeliverycost)
                                {
                                    values.delivery_cost = ThirdLevel(mnprdweight.ToString(), objODBCdatareader1);
                                }
                                else
                                {
                                    ////Do Nothing
                                }
                                objODBCdatareader1.Close();
                            }
                        }
                        else
                        {
                            // "102" means the pincode is not listed for the branch. Nothing is
                            // written.
                            values.status = false;
                            values.message = "102";
                            // Returning here skips the Close of objcheckdatareader below. The
                            // finally block still runs and closes it.
                            return Request.CreateResponse(HttpStatusCode.OK, values);
                        }
                        // This runs only after a pincode match. It frees the check reader before
                        // the update.
                        objcheckdatareader.Close();
                    }

                    // A charge of "0" is added for non-delivery types, so the total is written
                    // back unchanged.
                    mnkottotprice += double.Parse(values.delivery_cost);
                    // This update leaves pincode and address untouched. It writes the total, the
                    // charge, the chosen contact name, the instructions and opt_in.
                    msSQL = "update " + mscod + ".otl_trn_tkot set " +
                     " kot_tot_price = '" + mnkottotprice + "',contactperson_name = '" + mscontactperson + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "' , " +
                     " order_instructions = '" + values.formResponse.jsonResponse.order_instructions + "', " +
                    " opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "'" +
                     " where kot_gid = '" + msorder_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                    // Unlike the first action, any non-zero row count is treated as success.
                    if (mnResult != 0)
                    {
                        values.kot_total_price = mnkottotprice.ToString();
                        values.estimate_total = mnlinetprice.ToString();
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
                    // Without pincode checking, the order type alone decides whether the
                    // weight-based charge is computed.
                    if (mnorder_type == "DELIVERY" || mnorder_type == "CASH ON DELIVERY")
                    {
                        msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + mscod + " .pmr_mst_tproduct a " +
                                " left join " + mscod + " .otl_trn_branch2product b on a.product_gid = b.product_gid  " +
                                " left join " + mscod + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                                " left join " + mscod + " .otl_trn_tkot d on d.kot_gid = c.kot_gid where d.kot_gid = '" + msorder_gid + "'";
                        dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");

                        if (dt_datatable.Rows.Count != 0)
                        {
                            foreach (DataRow dr in dt_datatable.Rows)
                            {
                                Double qty = double.Parse(dr["product_weight"].ToString()) * double.Parse(dr["product_quantity"].ToString());
                                mnprdweight += qty;
                            }

                            msSQL = " select * from " + mscod + " .otl_trn_tshippingconfig where branch_gid = '" + mnbid + "'";
                            objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                            if (objODBCdatareader1.Read())
                            {
                                mindeliverycost = double.Parse(objODBCdatareader1["min_amount"].ToString());
                                maxdeliverycost = double.Parse(objODBCdatareader1["max_amount"].ToString());
                                minnum = double.Parse(objODBCdatareader1["min_delivery_charges"].ToString());
                                maxnum = double.Parse(objODBCdatareader1["max_delivery_charges"].ToString());
                                defaultkg = double.Parse(objODBCdatareader1["default_kg"].ToString());
                                kgprice = double.Parse(objODBCdatareader1["kg_per_price"].ToString());
                            }

                            if (mnkottotprice <= mindeliverycost)
                            {
                                values.delivery_cost = FirstLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else if (mnkottotprice > mindeliverycost && mnkottotprice <= maxdeliverycost)
                            {
                                values.delivery_cost = SecondLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else if (mnkottotprice > maxdeliverycost)
                            {
                                values.delivery_cost = ThirdLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else
                            {
                                ////Do Nothing
                            }
                            objODBCdatareader1.Close();
                        }
                    }
                    // Reached for every order type. The instructions and opt_in from the form are
                    // written even when no charge was computed.
                    mnkottotprice += double.Parse(values.delivery_cost);
                    msSQL = "update " + mscod + ".otl_trn_tkot set " +
                     " kot_tot_price = '" + mnkottotprice + "', " +
                     " contactperson_name = '" + mscontactperson + "', " +
                     " kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "' , " +
                     " order_instructions = '" + values.formResponse.jsonResponse.order_instructions + "', " +
                     " opt_in='" + values.formResponse.jsonResponse.opt_in.ToString() + "'" +
                     " where kot_gid = '" + msorder_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                    if (mnResult != 0)
                    {
                        values.kot_total_price = mnkottotprice.ToString();
                        values.estimate_total = mnlinetprice.ToString();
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
                // Same failure handling as the other actions. It logs to the same file, and status
                // is not changed here.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // Closes all three reader members, including the check reader used only in the
                // pincode path.
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
                if (objcheckdatareader != null)
                    objcheckdatareader.Close();

                if (objODBCdatareader1 != null)
                    objODBCdatareader1.Close();

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Same charge calculation as the previous action for "DELIVERY" and "CASH ON DELIVERY"
        /// orders, but the update writes only kot_tot_price and kot_delivery_charges. No contact,
        /// instructions or opt_in are changed, and formResponse is never read. The pincode still
        /// comes from the order row first and the posted address second. Success means at least one
        /// row was updated.
        /// </summary>
        [HttpPost]
        [ActionName("ExistingCustomerDeliveryCODWithKg")]
        public HttpResponseMessage ExistingCustomerDeliveryCODWithKg(MdlOrderDispatchMode values)
        {
            try
            {
                Double mnlinetprice = 0;
                Double mnkottotprice = 0;
                string mspincodebase = "";
                double mindeliverycost = 0, maxdeliverycost = 0;
                double minnum = 0, maxnum = 0, defaultkg = 0, kgprice = 0;
                Double mnprdweight = 0;
                string mnorder_type = "";
                string mnbid = "", mspincode_DB = "";

                string mscod = Regex.Replace(System.Linq.Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code")) ?? "", "[^A-Za-z0-9_]", "");
                string msorder_gid = MySqlHelper.EscapeString(values.order_gid ?? "");
                // The model starts with a charge of "0", so non-delivery orders and orders with no
                // matching lines are written back with their total unchanged.
                values.delivery_cost = "0";
                msSQL = " select pincode_base from " + mscod + ".adm_Mst_tcompany ";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    mspincodebase = objODBCdatareader["pincode_base"].ToString();
                }
                objODBCdatareader.Close();

                // Unlike the previous action, contactperson_name is not read, because nothing
                // about the contact is written.
                msSQL = "select kot_tot_price,line_items_total,branch_gid,order_type,pincode from " + mscod + ".otl_trn_tkot where kot_gid = '" + msorder_gid + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                if (objODBCdatareader.Read())
                {
                    mnkottotprice = double.Parse(objODBCdatareader["kot_tot_price"].ToString());
                    mnlinetprice = double.Parse(objODBCdatareader["line_items_total"].ToString());
                    mnorder_type = objODBCdatareader["order_type"].ToString();
                    mnbid = MySqlHelper.EscapeString(objODBCdatareader["branch_gid"].ToString());
                    mspincode_DB = objODBCdatareader["pincode"].ToString();
                }
                objODBCdatareader.Close();

                // This is the same fallback to the last comma-separated part of values.address. A
                // null address throws and ends in the catch block.
                if (mspincode_DB == "")
                {
                    string[] words = values.address.Split(',');
                    mspincode_DB = words.LastOrDefault();
                }

                if (mspincodebase == "Y")
                {
                    // Non-delivery order types skip the pincode check and fall through to the
                    // update with a charge of 0.
                    if (mnorder_type == "DELIVERY" || mnorder_type == "CASH ON DELIVERY")
                    {
                        // The pincode is checked against the order's branch. A miss returns "102"
                        // below without writing anything.
                        msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + mscod + ".adm_mst_tpincode  where pincode_code = '" + MySqlHelper.EscapeString(mspincode_DB) + "' and branch_gid = '" + mnbid + "'";
                        objcheckdatareader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                        if (objcheckdatareader.Read())
                        {
                            msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + mscod + " .pmr_mst_tproduct a " +
                            " left join " + mscod + " .otl_trn_branch2product b on a.product_gid = b.product_gid  " +
                            " left join " + mscod + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                            " left join " + mscod + " .otl_trn_tkot d on d.kot_gid = c.kot_gid where d.kot_gid = '" + msorder_gid + "'";
                            dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");

                            if (dt_datatable.Rows.Count != 0)
                            {
                                foreach (DataRow dr in dt_datatable.Rows)
                                {
                                    Double qty = double.Parse(dr["product_weight"].ToString()) * double.Parse(dr["product_quantity"].ToString());
                                    mnprdweight += qty;
                                }

                                msSQL = " select * from " + mscod + " .otl_trn_tshippingconfig where branch_gid = '" + mnbid + "'";
                                objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                                if (objODBCdatareader1.Read())
                                {
                                    mindeliverycost = double.Parse(objODBCdatareader1["min_amount"].ToString());
                                    maxdeliverycost = double.Parse(objODBCdatareader1["max_amount"].ToString());
                                    minnum = double.Parse(objODBCdatareader1["min_delivery_charges"].ToString());
                                    maxnum = double.Parse(objODBCdatareader1["max_delivery_charges"].ToString());
                                    defaultkg = double.Parse(objODBCdatareader1["default_kg"].ToString());
                                    kgprice = double.Parse(objODBCdatareader1["kg_per_price"].ToString());
                                }

                                if (mnkottotprice <= mindeliverycost)
                                {
                                    values.delivery_cost = FirstLevel(mnprdweight.ToString(), objODBCdatareader1);
                                }
                                else if (mnkottotprice > mindeliverycost && mnkottotprice <= maxdeliverycost)
                                {
                                    values.delivery_cost = SecondLevel(mnprdweight.ToString(), objODBCdatareader1);
                                }
                                else if (mnkottotprice > maxdeliverycost)
                                {
                                    values.delivery_cost = ThirdLevel(mnprdweight.ToString(), objODBCdatareader1);
                                }
                                else
                                {
                                    ////Do Nothing
                                }
                                objODBCdatareader1.Close();
                            }
                        }
                        else
                        {
                            values.status = false;
                            values.message = "102";
                            // The early return leaves objcheckdatareader for the finally block to
                            // close.
                            return Request.CreateResponse(HttpStatusCode.OK, values);
                        }
                        objcheckdatareader.Close();
                    }

                    mnkottotprice += double.Parse(values.delivery_cost);
                    // Only the total and the charge are written. For example, a stored total of
                    // 800 and a "60" charge give 860 and 60.
                    msSQL = "update " + mscod + ".otl_trn_tkot set " +
                     " kot_tot_price = '" + mnkottotprice + "', " +
                     " kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "'  " +
                     " where kot_gid = '" + msorder_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");

                    if (mnResult != 0)
                    {
                        values.kot_total_price = mnkottotprice.ToString();
                        values.estimate_total = mnlinetprice.ToString();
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
                    // Without pincode checking, delivery types go straight to the weight sum and
                    // the tier choice.
                    if (mnorder_type == "DELIVERY" || mnorder_type == "CASH ON DELIVERY")
                    {
                        msSQL = " select a.product_weight,c.product_quantity,a.product_name from " + mscod + " .pmr_mst_tproduct a " +
                                " left join " + mscod + " .otl_trn_branch2product b on a.product_gid = b.product_gid  " +
                                " left join " + mscod + " .otl_trn_tkotdtl c on c.kot_product_gid = b.branch2product_gid " +
                                " left join " + mscod + " .otl_trn_tkot d on d.kot_gid = c.kot_gid where d.kot_gid = '" + msorder_gid + "'";
                        dt_datatable = objdbconn.GetDataTable(msSQL, null, null, "Log");

                        if (dt_datatable.Rows.Count != 0)
                        {
                            foreach (DataRow dr in dt_datatable.Rows)
                            {
                                Double qty = double.Parse(dr["product_weight"].ToString()) * double.Parse(dr["product_quantity"].ToString());
                                mnprdweight += qty;
                            }

                            msSQL = " select * from " + mscod + " .otl_trn_tshippingconfig where branch_gid = '" + mnbid + "'";
                            objODBCdatareader1 = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
                            if (objODBCdatareader1.Read())
                            {
                                mindeliverycost = double.Parse(objODBCdatareader1["min_amount"].ToString());
                                maxdeliverycost = double.Parse(objODBCdatareader1["max_amount"].ToString());
                                minnum = double.Parse(objODBCdatareader1["min_delivery_charges"].ToString());
                                maxnum = double.Parse(objODBCdatareader1["max_delivery_charges"].ToString());
                                defaultkg = double.Parse(objODBCdatareader1["default_kg"].ToString());
                                kgprice = double.Parse(objODBCdatareader1["kg_per_price"].ToString());
                            }

                            if (mnkottotprice <= mindeliverycost)
                            {
                                values.delivery_cost = FirstLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else if (mnkottotprice > mindeliverycost && mnkottotprice <= maxdeliverycost)
                            {
                                values.delivery_cost = SecondLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else if (mnkottotprice > maxdeliverycost)
                            {
                                values.delivery_cost = ThirdLevel(mnprdweight.ToString(), objODBCdatareader1);
                            }
                            else
                            {
                                ////Do Nothing
                            }
                            objODBCdatareader1.Close();
                        }
                    }
                    mnkottotprice += double.Parse(values.delivery_cost);
                    // Same two-column update as the pincode path. It runs even when no charge was
                    // computed.
                    msSQL = "update " + mscod + ".otl_trn_tkot set " +
                     " kot_tot_price = '" + mnkottotprice + "', " +
                     " kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "'  " +
                     " where kot_gid = '" + msorder_gid + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, null, null, "Log");
                    // A count of zero means the order id matched no row. That is reported as
                    // "101".
                    if (mnResult != 0)
                    {
                        values.kot_total_price = mnkottotprice.ToString();
                        values.estimate_total = mnlinetprice.ToString();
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
                // Exceptions from header lookup, parsing or SQL end here. The message is
                // overwritten and the error is appended to the audit log.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
                if (objcheckdatareader != null)
                    objcheckdatareader.Close();

                if (objODBCdatareader1 != null)
                    objODBCdatareader1.Close();

            }
            // The response is always HTTP 200. Callers must read status and message to tell
            // success from failure.
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }





    }
}
