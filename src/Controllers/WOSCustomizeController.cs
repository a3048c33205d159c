/*
 * Web API endpoints for a WhatsApp ordering flow, working against a MySQL database with one schema
 * per company. Each request names its company schema in the "c_code" header. SqlSchemaName quotes
 * that name and SqlEscapeValue escapes values before they are spliced into SQL text. The three
 * delivery endpoints follow the same path: read the company's pincode_base flag, load the order
 * from otl_trn_tkot, and load the branch's free-delivery threshold and flat charge. They then pick
 * a delivery cost from either the per-pincode table or the branch defaults, add it to
 * kot_tot_price and write the order back. They always answer HTTP 200 with the posted model and
 * put the outcome in its fields: message "101" means the update did not report the expected row
 * count, "102" means no pincode charge was found, and "103" means the order type is not a delivery
 * type. FirstLevel, SecondLevel and ThirdLevel are separate weight-based charge calculators that
 * read one rate row.
 */
using StoryboardAPI.Models;
using StoryboardAPI.Controllers;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Net;
using System.Net.Mail;
using ems.utilities.Functions;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Data.Common;
using Message = StoryboardAPI.Models.Message;
using Newtonsoft.Json;
using RestSharp;
using MySql.Data.MySqlClient;
using System.Drawing;
using System.Net.Http.Headers;

namespace StoryboardAPI.Controllers
{
    [RoutePrefix("api/WOSCustomize")]
    [AllowAnonymous]
    public partial class WOSCustomizeController : ApiController
    {
        MySqlDataReader objMySqlDataReader;
        /// <summary>
        /// Shared by every delivery endpoint for its successive reads. Each endpoint closes it in a
        /// finally block, so a reader left open by an exception or an early return is still closed.
        /// </summary>
        MySqlDataReader objODBCdatareader;
        DataTable dt_datatable;
        int mnResult;
        MySqlDataReader objOdbcDataReader;
        MySqlDataReader keyobjOdbcDataReader;
        DataTable dt_datatable1;
        MySqlDataReader promoreader;
        MySqlDataReader rzoobjODBCdatareader;
        int mnResult1;
        MySqlDataReader pdfobjOdbcDataReader;
        MySqlDataReader sendconfirmationreader;
        MySqlDataReader odbcDataReader;
        MySqlDataReader objcheckdatareader;
        DataTable objDataTable;
        int mnresult;
        MySqlDataReader objODBCdatareader1;
        MySqlDataReader objODBCdatareader2;
        MySqlDataReader objOdbcDataReader3;
        MySqlDataReader orderobjODBCdatareader;
        int mnResult2;
        int mnResult3;
        /// <summary>
        /// Holds the SQL text most recently built by any method. whatsappcredentials writes it into
        /// its error log, so the logged query is the one that failed.
        /// </summary>
        string msSQL;
        string WamsSQL;
        string WamsSQL1;
        string tempsql;
        DataTable dt1;
        DataTable DataTable1 = new DataTable();
        /// <summary>
        /// Source of the connection string and of the scalar, reader and non-query helpers that run
        /// every statement here.
        /// </summary>
        dbconn objdbconn = new dbconn();
        cmnfunctions objcmnfunctions = new cmnfunctions();

        /// <summary>
        /// Escapes text with MySqlHelper.EscapeString so it can sit inside a single-quoted SQL
        /// literal. For example, O'Brien becomes O\'Brien. Null passes through as null, and string
        /// concatenation turns that into an empty literal ''.
        /// </summary>
        private static string SqlEscapeValue(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Wraps a schema name in backticks and doubles any backtick inside it, so the header value
        /// stays one identifier: ab`c becomes `ab``c`. Null returns null, which concatenation
        /// treats as empty.
        /// </summary>
        private static string SqlSchemaName(string name)
        {
            return name == null ? null : "`" + name.Replace("`", "``") + "`";
        }

        public string concatAddress(MdlOrderDispatchMode values)
        {
            string address = ((!string.IsNullOrEmpty(values.formResponse.jsonResponse.address_line1)) ? (SqlEscapeValue(values.formResponse.jsonResponse.address_line1)) : "");
            address += ((!string.IsNullOrEmpty(values.formResponse.jsonResponse.address_line2)) ? "," + (SqlEscapeValue(values.formResponse.jsonResponse.address_line2)) : "");
            address += ((!string.IsNullOrEmpty(values.formResponse.jsonResponse.city)) ? "," + (SqlEscapeValue(values.formResponse.jsonResponse.city)) : "");
            address += ((!string.IsNullOrEmpty(values.formResponse.jsonResponse.state)) ? "," + (SqlEscapeValue(values.formResponse.jsonResponse.state)) : "");
            address += ((!string.IsNullOrEmpty(values.pin_code)) ? "," + (SqlEscapeValue(values.pin_code)) : "");
            return address;
        }

        /// <summary>
        /// Looks up the branch that owns an order by kot_gid. What comes back for an unknown order
        /// depends on GetExecuteScalar.
        /// </summary>
        public string getbranch(string c_code, string order_gid)
        {
            msSQL = "select branch_gid from " + SqlSchemaName(c_code) + " .otl_trn_tkot where kot_gid = '" + SqlEscapeValue(order_gid) + "'";
            return objdbconn.GetExecuteScalar(msSQL);
        }

        /// <summary>
        /// Same lookup as getbranch, keyed by invoice id in the WhatsApp invoice table.
        /// </summary>
        public string getinvoicebranch(string c_code, string pinvoice_gid)
        {
            msSQL = "select branch_gid from " + SqlSchemaName(c_code) + " .otl_trn_whatsappinvoice where pinvoice_gid = '" + SqlEscapeValue(pinvoice_gid) + "'";
            return objdbconn.GetExecuteScalar(msSQL);
        }

        /// <summary>
        /// Maps a WhatsApp channel id to its branch with a bound parameter instead of splicing the
        /// value in. Convert.ToString turns a missing row (null) or DBNull into an empty string.
        /// The connection is disposed when the using block ends.
        /// </summary>
        public string getBranchGID(string channel_id, string c_code)
        {
            msSQL = "select branch_gid from " + SqlSchemaName(c_code) + ".hrm_mst_tbranch where wachannel_id = @channel_id";
            using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(msSQL, connection);
                command.Parameters.AddWithValue("@channel_id", channel_id);
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Reads the workspace id, channel id and token of one branch into a new object. On no
        /// matching row, or on any exception, the object comes back with those fields unset.
        /// Exceptions are logged, not rethrown, so callers must check the fields themselves.
        /// </summary>
        public whatsappconfiguration1 whatsappcredentials(string c_code, string branch_gid)
        {
            whatsappconfiguration1 values = new whatsappconfiguration1();
            try
            {
                msSQL = "select waworkspace_id,wachannel_id,bird_token from " + SqlSchemaName(c_code) + ".hrm_mst_tbranch where branch_gid = @branch_gid";
                using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
                {
                    connection.Open();
                    MySqlCommand command = new MySqlCommand(msSQL, connection);
                    command.Parameters.AddWithValue("@branch_gid", branch_gid);
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        // Only the first matching row is read. A branch_gid that matches several
                        // rows still yields a single set of credentials.
                        if (reader.Read())
                        {
                            values.workspace_id = reader["waworkspace_id"].ToString();
                            values.channel_id = reader["wachannel_id"].ToString();
                            values.access_token = reader["bird_token"].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The log file name carries the date and hour, so errors are grouped into one file
                // per hour.
                objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********DataAccess:whatsappcredentials***********" + e.Message.ToString() + "*****Query****" + msSQL + "*******Apiref********", "/WhatsAppOrders/ErrorLog/Configuartionwhatsappcredentials " + DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            return values;
        }

        /// <summary>
        /// Stores one incoming WhatsApp message. Location messages take their ids from messageId
        /// and sender.contact and store latitude and longitude. All other types take
        /// conversationMessageId and sender.participant and store content type and status. status
        /// is set true only when the insert reports exactly one row; failures are logged and
        /// reported as "Exception occured".
        /// </summary>
        public result fnWhatsAppMessage1(string branch_gid, Message values)
        {
            result objResult = new result();
            try
            {
                // HttpHeaders.GetValues throws when the header is absent. That happens inside the
                // try, so a request without c_code ends in the catch.
                string Company_Code = System.Linq.Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code"));

                string message_type = string.Empty;
                string mediaUrl = string.Empty;

                if (values.body.type == "location")
                {
                    msSQL = "insert into " + SqlSchemaName(Company_Code) + ".crm_trn_twhatsappmessages(message_id,branch_gid,contact_id,direction,type,message_text,lat,lon,created_date)" +
                        "values('" + SqlEscapeValue(Convert.ToString(values.messageId)) + "','" + SqlEscapeValue(branch_gid) + "','" + SqlEscapeValue(Convert.ToString(values.sender.contact.contactId)) + "','incoming','" + SqlEscapeValue(values.body.type) + "','Location','" + SqlEscapeValue(Convert.ToString(values.body.location.coordinations.latitude)) + "','" + SqlEscapeValue(Convert.ToString(values.body.location.coordinations.longitude)) + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                }
                else
                {
                    // The nine-column insert is built in three pieces: five values here, then
                    // message_text and content_type from the type branch below, then status and
                    // created_date. Any new type branch must append exactly two values ending with
                    // a comma.
                    msSQL = "insert into " + SqlSchemaName(Company_Code) + ".crm_trn_twhatsappmessages(message_id,branch_gid,contact_id,direction,type,message_text,content_type,status,created_date)" +
                     "values('" + SqlEscapeValue(Convert.ToString(values.conversationMessageId)) + "','" + SqlEscapeValue(branch_gid) + "','" + SqlEscapeValue(Convert.ToString(values.sender.participant.participantId)) + "','incoming','" + SqlEscapeValue(values.body.type) + "',";
                    if (values.body.type == "text")
                    {
                        message_type = "text";
                        // A null text body is stored as an empty message_text rather than failing
                        // the insert.
                        values.body.text.text = ((values.body.text.text == null) ? "" : values.body.text.text);
                        msSQL += "'" + SqlEscapeValue(values.body.text.text) + "',null,";
                    }
                    else if (values.body.type == "image")
                    {
                        message_type = "image";
                        // Only the first image entry is read. An empty image list throws and ends
                        // in the catch.
                        mediaUrl = values.body.image.images[0].mediaUrl;
                        msSQL += "'Image',null,";
                    }
                    else if (values.body.type == "list")
                    {
                        message_type = "list";
                        msSQL += "'List',null,";
                    }
                    else
                    {
                        // Any type not handled above is stored as 'File', with the content type of
                        // its first file entry.
                        message_type = "file";
                        msSQL += "'File','" + SqlEscapeValue(Convert.ToString(values.body.file.files[0].contentType)) + "',";
                    }
                    // created_date is the server's local time, formatted for MySQL.
                    msSQL += "'" + SqlEscapeValue(Convert.ToString(values.status)) + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                }


                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                if (mnResult == 1)
                {
                    objResult.status = true;
                    objResult.message = "Success";
                }
            }
            catch (Exception ex)
            {
                objResult.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while inserting WhatsApp message: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/fnWhatsAppMessage1.txt");
            }
            return objResult;
        }

        /// <summary>
        /// Handles a delivery form for an order. It copies the form fields onto the model and
        /// builds the address. It prices delivery from the pincode table when pincode_base is "Y",
        /// otherwise from branch defaults. It then writes the new total, charge, address and
        /// contact details to the order row.
        /// </summary>
        [HttpPost, ActionName("CustomizeDeliveryForm")]
        public HttpResponseMessage CustomizeDeliveryForm(MdlOrderDispatchMode values)
        {
            try
            {
                double total_amount = 0, estimate_total = 0;
                string delivery_form_source = "", branch_gid = "";
                double default_tot_amount = 0, default_delivery_charges = 0;
                string Company_Code = System.Linq.Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code"));

                // Spaces are removed so "411 001" matches a stored "411001". The same cleaned
                // value goes into the address and the pincode column.
                values.pin_code = (values.formResponse.jsonResponse.pin_code != null) ? (values.formResponse.jsonResponse.pin_code.Replace(" ", "")) : null;
                values.order_instructions = (values.formResponse.jsonResponse.order_instructions != null) ? (values.formResponse.jsonResponse.order_instructions) : null;
                values.contact_email = (values.formResponse.jsonResponse.contact_email != null) ? (values.formResponse.jsonResponse.contact_email) : null;
                values.dayof_delivery = (values.formResponse.jsonResponse.dayof_delivery != null) ? (values.formResponse.jsonResponse.dayof_delivery) : null;

                // Must run after pin_code is set above, since concatAddress reads values.pin_code.
                string address = concatAddress(values);

                // "Y" selects per-pincode charges. Any other value uses the branch's flat
                // defaults.
                msSQL = "select pincode_base from " + SqlSchemaName(Company_Code) + ".adm_Mst_tcompany ";
                delivery_form_source = objdbconn.GetExecuteScalar(msSQL);

                // If the order is not found, the totals stay 0 and branch_gid stays empty. The
                // branch query then matches nothing and the defaults stay 0.
                msSQL = "select kot_tot_price,line_items_total,branch_gid from " + SqlSchemaName(Company_Code) + ".otl_trn_tkot where kot_gid = '" + SqlEscapeValue(values.order_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    total_amount = Convert.ToDouble(objODBCdatareader["kot_tot_price"].ToString());
                    estimate_total = Convert.ToDouble(objODBCdatareader["line_items_total"].ToString());
                    branch_gid = objODBCdatareader["branch_gid"].ToString();
                }
                objODBCdatareader.Close();

                // default_tot_amount is the order value from which delivery becomes free;
                // default_delivery_charges is the flat charge below it.
                msSQL = "select default_tot_amount, default_delivery_charges from " + SqlSchemaName(Company_Code) + " .hrm_mst_tbranch where  branch_gid = '" + SqlEscapeValue(branch_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    default_tot_amount = Convert.ToDouble(objODBCdatareader["default_tot_amount"].ToString());
                    default_delivery_charges = Convert.ToDouble(objODBCdatareader["default_delivery_charges"].ToString());
                }
                objODBCdatareader.Close();
                if (delivery_form_source == "Y")
                {
                    // Here the pincode must be configured for the branch even when delivery will
                    // be free. With no row the order is left unchanged and "102" is returned.
                    msSQL = "select pincode_code,format(deliverycost,2) as deliverycost from " + SqlSchemaName(Company_Code) + ".adm_mst_tpincode where pincode_code = '" + SqlEscapeValue(values.pin_code) + "'  and branch_gid = '" + SqlEscapeValue(branch_gid) + "'";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL);
                    if (objODBCdatareader.Read())
                    {
                        // Example: total 450, threshold 500, pincode cost 40 gives 450 < 500, so
                        // the cost is 40 and the new total is 490. With a total of 600 the cost is
                        // 0.00. With a threshold of 0, no non-negative total is below it, so
                        // delivery is free.
                        if (total_amount < default_tot_amount)
                        {
                            values.delivery_cost = Convert.ToDouble(objODBCdatareader["deliverycost"].ToString()).ToString();
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                        // The charge is added to the stored kot_tot_price and written back, so the
                        // saved total includes delivery from then on.
                        total_amount += Convert.ToDouble(values.delivery_cost);
                        msSQL = "update " + SqlSchemaName(Company_Code) + ".otl_trn_tkot set kot_tot_price = '" + total_amount + "', kot_delivery_charges = '" + Convert.ToDouble(values.delivery_cost) +
                            "',pincode='" + SqlEscapeValue(values.pin_code) + "' , address='" + address + "', contactperson_name = '" + SqlEscapeValue(values.formResponse.jsonResponse.contactperson_name) + "', order_instructions='" + SqlEscapeValue(values.order_instructions) + "',contact_email='" + SqlEscapeValue(values.contact_email) + "',dayof_delivery='" + SqlEscapeValue(values.dayof_delivery) + "',opt_in='" + SqlEscapeValue(values.formResponse.jsonResponse.opt_in.ToString()) + "' where kot_gid = '" + SqlEscapeValue(values.order_gid) + "'";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                        // Only an update that reports exactly one affected row counts as success
                        // here; anything else is "101".
                        if (mnResult == 1)
                        {
                            values.kot_total_price = total_amount.ToString();
                            values.estimate_total = estimate_total.ToString();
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
                    // Both defaults set means the threshold decides. Only a charge set means it
                    // always applies: threshold 0 and charge 30 gives 30 on every order. A charge
                    // of 0 means free delivery whatever the threshold.
                    if (default_tot_amount != 0 && default_delivery_charges != 0)
                    {
                        if (total_amount < default_tot_amount)
                        {
                            values.delivery_cost = default_delivery_charges.ToString();
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }
                    else if (default_tot_amount == 0 && default_delivery_charges != 0)
                    {
                        values.delivery_cost = default_delivery_charges.ToString();
                    }
                    else
                    {
                        values.delivery_cost = "0.00";
                    }

                    // Same write as the pincode path, with the cost taken from branch defaults; no
                    // pincode row is needed.
                    total_amount += Convert.ToDouble(values.delivery_cost);
                    msSQL = "update " + SqlSchemaName(Company_Code) + ".otl_trn_tkot set kot_tot_price = '" + total_amount + "', kot_delivery_charges = '" + Convert.ToDouble(values.delivery_cost) +
                        "',pincode='" + SqlEscapeValue(values.pin_code) + "' , address='" + address + "', contactperson_name = '" + SqlEscapeValue(values.formResponse.jsonResponse.contactperson_name) + "', order_instructions='" + SqlEscapeValue(values.order_instructions) + "',contact_email='" + SqlEscapeValue(values.contact_email) + "',dayof_delivery='" + SqlEscapeValue(values.dayof_delivery) + "',opt_in='" + SqlEscapeValue(values.formResponse.jsonResponse.opt_in.ToString()) + "' where kot_gid = '" + SqlEscapeValue(values.order_gid) + "'";

                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        values.kot_total_price = total_amount.ToString();
                        values.estimate_total = estimate_total.ToString();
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
                // status is not set here, so it keeps whatever value the posted model carried.
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating Form Details. " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/metaForms.txt");
            }
            finally
            {
                // Closes a reader left open when an exception interrupted a read.
                objODBCdatareader?.Close();
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// For a returning customer whose order row may already hold a pincode and contact name. It
        /// prices delivery only for DELIVERY or CASH ON DELIVERY orders. It updates the total,
        /// charge, name, instructions, opt-in, email and delivery day, but not the address or
        /// pincode.
        /// </summary>
        [HttpPost, ActionName("CustomizeExistingCustomerDeliveryCODform")]
        public HttpResponseMessage ExistingCustomerDeliveryCODform(MdlOrderDispatchMode values)
        {
            try
            {
                double total_amount = 0, estimate_total = 0;
                string delivery_form_source = "";
                double default_tot_amount = 0, default_delivery_charges = 0;
                bool order_type = false;
                string branch_gid = "", order_type_ = "", pincode_ = "", contactperson_name_ = "";
                string Company_Code = System.Linq.Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code"));

                // Nulls become empty strings so the update writes '' and the contact-name fallback
                // below compares against "".
                values.formResponse.jsonResponse.order_instructions = (values.formResponse.jsonResponse.order_instructions == null) ? "" : values.formResponse.jsonResponse.order_instructions;
                values.formResponse.jsonResponse.contact_email = (values.formResponse.jsonResponse.contact_email == null) ? "" : values.formResponse.jsonResponse.contact_email;
                values.formResponse.jsonResponse.dayof_delivery = (values.formResponse.jsonResponse.dayof_delivery == null) ? "" : values.formResponse.jsonResponse.dayof_delivery;
                values.formResponse.jsonResponse.contactperson_name = (values.formResponse.jsonResponse.contactperson_name == null) ? "" : values.formResponse.jsonResponse.contactperson_name;


                msSQL = "select pincode_base from " + SqlSchemaName(Company_Code) + ".adm_Mst_tcompany ";
                delivery_form_source = objdbconn.GetExecuteScalar(msSQL);

                msSQL = "select kot_tot_price,branch_gid,line_items_total,order_type,pincode,contactperson_name from " + SqlSchemaName(Company_Code) + ".otl_trn_tkot where kot_gid = '" + SqlEscapeValue(values.order_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    total_amount = Convert.ToDouble(objODBCdatareader["kot_tot_price"].ToString());
                    estimate_total = Convert.ToDouble(objODBCdatareader["line_items_total"].ToString());
                    branch_gid = objODBCdatareader["branch_gid"].ToString();
                    order_type_ = objODBCdatareader["order_type"].ToString();
                    pincode_ = objODBCdatareader["pincode"].ToString();
                    contactperson_name_ = objODBCdatareader["contactperson_name"].ToString();
                }
                objODBCdatareader.Close();
                // With no stored pincode, the last comma-separated part of the posted address is
                // used, matching concatAddress's pin-last layout. For example, "12
                // Main,Pune,411001" gives "411001". Spaces are not trimmed here, and a null
                // address throws into the catch.
                if (pincode_ == "")
                {
                    var addrSplit = values.address.Split(',');
                    pincode_ = addrSplit.LastOrDefault();
                }
                // A stored contact name is kept; the form's name only fills an empty one.
                if (contactperson_name_ == "")
                {
                    contactperson_name_ = values.formResponse.jsonResponse.contactperson_name;
                }
                msSQL = "select default_tot_amount, default_delivery_charges from " + SqlSchemaName(Company_Code) + " .hrm_mst_tbranch where  branch_gid = '" + SqlEscapeValue(branch_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    default_tot_amount = Convert.ToDouble(objODBCdatareader["default_tot_amount"].ToString());
                    default_delivery_charges = Convert.ToDouble(objODBCdatareader["default_delivery_charges"].ToString());
                }
                objODBCdatareader.Close();
                // Other order types get "103" and the order is not touched.
                if (order_type_ == "DELIVERY" || order_type_ == "CASH ON DELIVERY")
                {

                    if (delivery_form_source == "Y")
                    {
                        // Unlike CustomizeDeliveryForm, the pincode table is consulted only below
                        // the threshold. At or above it, delivery is free and no pincode row is
                        // needed.
                        if (total_amount < default_tot_amount)
                        {
                            msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + SqlSchemaName(Company_Code) + ".adm_mst_tpincode  where pincode_code = '" + SqlEscapeValue(pincode_) + "' and branch_gid = '" + SqlEscapeValue(branch_gid) + "'";
                            objODBCdatareader = objdbconn.GetDataReader(msSQL);
                            if (objODBCdatareader.Read())
                            {
                                // The cost is kept as the FORMAT text and parsed with double.Parse
                                // when the total is updated.
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                            else
                            {
                                values.status = false;
                                values.message = "102";
                                // Returns before the update, so the order keeps its old total. The
                                // finally block still closes the open reader.
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }
                            objODBCdatareader.Close();
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }
                    else
                    {
                        if (default_tot_amount != 0 && default_delivery_charges != 0)
                        {
                            if (total_amount < default_tot_amount)
                            {
                                values.delivery_cost = default_delivery_charges.ToString();
                            }
                            else
                            {
                                values.delivery_cost = "0.00";
                            }
                        }
                        else if (default_tot_amount == 0 && default_delivery_charges != 0)
                        {
                            values.delivery_cost = default_delivery_charges.ToString();
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }
                    // double.Parse uses the current culture, so the cost text must use that
                    // culture's decimal mark.
                    total_amount += double.Parse(values.delivery_cost);
                    msSQL = "update " + SqlSchemaName(Company_Code) + ".otl_trn_tkot set  kot_tot_price = '" + total_amount + "',contactperson_name = '" + SqlEscapeValue(contactperson_name_) + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) +
                        "' ,  order_instructions = '" + SqlEscapeValue(values.formResponse.jsonResponse.order_instructions) + "',  opt_in='" + SqlEscapeValue(values.formResponse.jsonResponse.opt_in.ToString()) + "',  contact_email='" + SqlEscapeValue(values.formResponse.jsonResponse.contact_email) + "',  dayof_delivery='" + SqlEscapeValue(values.formResponse.jsonResponse.dayof_delivery) + "' where kot_gid = '" + SqlEscapeValue(values.order_gid) + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    // Any non-zero affected-row count counts as success here, not exactly one.
                    if (mnResult != 0)
                    {
                        values.kot_total_price = total_amount.ToString();
                        values.estimate_total = estimate_total.ToString();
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
                objODBCdatareader?.Close();
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        /// <summary>
        /// Same order-type check and cost rules as ExistingCustomerDeliveryCODform, including the
        /// pincode fallback from the address. It writes only kot_tot_price and kot_delivery_charges
        /// and takes no contact or form fields.
        /// </summary>
        [HttpPost, ActionName("CustomizeExistingCustomerDeliveryCOD")]
        public HttpResponseMessage CustomizeExistingCustomerDeliveryCOD(MdlOrderDispatchMode values)
        {
            try
            {
                double total_amount = 0, estimate_total = 0;
                string delivery_form_source = "";
                double default_tot_amount = 0, default_delivery_charges = 0;
                bool order_type = false;
                string branch_gid = "", order_type_ = "", pincode_ = "";

                string Company_Code = System.Linq.Enumerable.FirstOrDefault(Request.Headers.GetValues("c_code"));

                msSQL = "select pincode_base from " + SqlSchemaName(Company_Code) + ".adm_Mst_tcompany ";
                delivery_form_source = objdbconn.GetExecuteScalar(msSQL);

                msSQL = "select kot_tot_price,line_items_total,branch_gid,order_type,pincode from " + SqlSchemaName(Company_Code) + ".otl_trn_tkot where kot_gid = '" + SqlEscapeValue(values.order_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    total_amount = Convert.ToDouble(objODBCdatareader["kot_tot_price"].ToString());
                    estimate_total = Convert.ToDouble(objODBCdatareader["line_items_total"].ToString());
                    branch_gid = objODBCdatareader["branch_gid"].ToString();
                    order_type_ = objODBCdatareader["order_type"].ToString();
                    pincode_ = objODBCdatareader["pincode"].ToString();
                }
                objODBCdatareader.Close();

                // Same fallback as the form variant. A null address throws and ends in the catch.
                if (pincode_ == "")
                {
                    var addrSplit = values.address.Split(',');
                    pincode_ = addrSplit.LastOrDefault();
                }
                msSQL = "select default_tot_amount, default_delivery_charges from " + SqlSchemaName(Company_Code) + " .hrm_mst_tbranch where  branch_gid = '" + SqlEscapeValue(branch_gid) + "'";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);
                if (objODBCdatareader.Read())
                {
                    default_tot_amount = Convert.ToDouble(objODBCdatareader["default_tot_amount"].ToString());
                    default_delivery_charges = Convert.ToDouble(objODBCdatareader["default_delivery_charges"].ToString());
                }
                objODBCdatareader.Close();
                if (order_type_ == "DELIVERY" || order_type_ == "CASH ON DELIVERY")
                {
                    if (delivery_form_source == "Y")
                    {
                        if (total_amount < default_tot_amount)
                        {
                            msSQL = "select pincode_code,format(deliverycost, 2) as deliverycost from " + SqlSchemaName(Company_Code) + ".adm_mst_tpincode  where pincode_code = '" + SqlEscapeValue(pincode_) + "' and branch_gid = '" + SqlEscapeValue(branch_gid) + "'";
                            objODBCdatareader = objdbconn.GetDataReader(msSQL);
                            if (objODBCdatareader.Read())
                            {
                                values.delivery_cost = objODBCdatareader["deliverycost"].ToString();
                            }
                            else
                            {
                                values.status = false;
                                values.message = "102";
                                return Request.CreateResponse(HttpStatusCode.OK, values);
                            }
                            objODBCdatareader.Close();
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }
                    else
                    {
                        if (default_tot_amount != 0 && default_delivery_charges != 0)
                        {
                            if (total_amount < default_tot_amount)
                            {
                                values.delivery_cost = default_delivery_charges.ToString();
                            }
                            else
                            {
                                values.delivery_cost = "0.00";
                            }
                        }
                        else if (default_tot_amount == 0 && default_delivery_charges != 0)
                        {
                            values.delivery_cost = default_delivery_charges.ToString();
                        }
                        else
                        {
                            values.delivery_cost = "0.00";
                        }
                    }
                    total_amount += double.Parse(values.delivery_cost);

                    // Only the two price columns change; the order's address and contact fields
                    // are left as stored.
                    msSQL = "update " + SqlSchemaName(Company_Code) + ".otl_trn_tkot set  kot_tot_price = '" + total_amount + "', kot_delivery_charges = '" + double.Parse(values.delivery_cost) + "' where kot_gid = '" + SqlEscapeValue(values.order_gid) + "'";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult != 0)
                    {
                        values.kot_total_price = total_amount.ToString();
                        values.estimate_total = estimate_total.ToString();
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
                objODBCdatareader?.Close();
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
        /// <summary>
        /// Weight-based charge from a rate row. The reader must already be positioned on a row with
        /// default_kg, max_delivery_charges and kg_per_price. Up to default_kg the flat maximum
        /// charge applies; beyond it each extra kg adds kg_per_price. Example: default_kg 5, max
        /// 100, 20 per kg, OrderKg "7.5" gives 2.5 × 20 = 50, so the result is 150. A non-numeric
        /// OrderKg throws to the caller.
        /// </summary>
        public string FirstLevel(string OrderKg, IDataReader objODBCdatareader1)
        {
            double delivery_cost = 0; double totalDefkg = 0; double OneKg = 0;
            if (double.Parse(OrderKg) <= Convert.ToDouble(objODBCdatareader1["default_kg"].ToString()))
            {
                delivery_cost = Convert.ToDouble(objODBCdatareader1["max_delivery_charges"].ToString());
            }
            else
            {
                totalDefkg = double.Parse(OrderKg) - Convert.ToDouble(objODBCdatareader1["default_kg"].ToString());
                OneKg = totalDefkg * Convert.ToDouble(objODBCdatareader1["kg_per_price"].ToString());
                // Rounded to two decimals only on this path; the flat charge above is returned as
                // read.
                delivery_cost = Math.Round(Convert.ToDouble(objODBCdatareader1["max_delivery_charges"].ToString()) + OneKg, 2);
            }
            return delivery_cost.ToString();
        }
        /// <summary>
        /// Same rule as FirstLevel but based on min_delivery_charges. Example: default_kg 5, min
        /// 60, 20 per kg: 3 kg gives 60, and 6 kg gives 60 + 20 = 80.
        /// </summary>
        public string SecondLevel(string OrderKg, IDataReader objODBCdatareader1)
        {
            double delivery_cost = 0, totalDefkg = 0, OneKg = 0;
            if (double.Parse(OrderKg) <= Convert.ToDouble(objODBCdatareader1["default_kg"].ToString()))
            {
                delivery_cost = Convert.ToDouble(objODBCdatareader1["min_delivery_charges"].ToString());
            }
            else
            {
                totalDefkg = double.Parse(OrderKg) - Convert.ToDouble(objODBCdatareader1["default_kg"].ToString());
                OneKg = totalDefkg * Convert.ToDouble(objODBCdatareader1["kg_per_price"].ToString());
                delivery_cost = Math.Round(Convert.ToDouble(objODBCdatareader1["min_delivery_charges"].ToString()) + OneKg, 2);
            }
            return delivery_cost.ToString();
        }
        /// <summary>
        /// Charges only the weight above default_kg, with no base charge, so orders within
        /// default_kg cost 0. Example: default_kg 5, 12.5 per kg, 8 kg gives 3 × 12.5 = 37.5.
        /// </summary>
        public string ThirdLevel(string OrderKg, IDataReader objODBCdatareader1)
        {
            double delivery_cost = 0, totalDefkg = 0, OneKg = 0;
            if (double.Parse(OrderKg) <= Convert.ToDouble(objODBCdatareader1["default_kg"].ToString()))
            {
                delivery_cost = 0;
            }
            else
            {
                totalDefkg = double.Parse(OrderKg) - Convert.ToDouble(objODBCdatareader1["default_kg"].ToString());
                OneKg = totalDefkg * Convert.ToDouble(objODBCdatareader1["kg_per_price"].ToString());
                delivery_cost = Math.Round(OneKg, 2);
            }
            // The string uses the current culture's number format, matching how callers parse it
            // back with double.Parse.
            return delivery_cost.ToString();
        }

    }
}
