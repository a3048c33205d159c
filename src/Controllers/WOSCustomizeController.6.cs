/*
 * Implements order and invoice endpoints for a multi-tenant MySQL database, where a c_code value
 * picks the schema and is passed through SchemaNameConvert before it is placed in front of each
 * table name. PromoCodeApply counts a customer's confirmed, paid orders against a promo_count
 * header and, below that limit, calls checkpromocode, which applies a promo whose code equals the
 * order type. generatepdf reads branch image paths and adds the image columns to DataTable1; it
 * then starts fngeneratepdf on a new thread, which fills those columns, renders the invoice report
 * to PDF, uploads it and stores its URL. updateInvoicePayment marks an invoice paid and sends
 * messages from a background thread through sendInvoiceConfirmationMessage. checknumberexist
 * resolves a messaging contact to a phone number and looks it up among expense employees.
 */
using System;
using System.Drawing;
using System.IO;
using System.Data.Odbc;
using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web;
using StoryboardAPI.Models;
using System.Threading;
using System.Net;
using System.Reflection;
using System.Data;
using System.Configuration;
using System.Text.RegularExpressions;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;



namespace StoryboardAPI.Controllers
{
    public partial class WOSCustomizeController : ApiController
    {
        /// <summary>
        /// Turns null into an empty string so callers can concatenate without a check. Any other
        /// value goes through MySqlHelper.EscapeString, which backslash-escapes quotes and
        /// backslashes so the value can sit inside a single-quoted SQL literal. For example,
        /// O'Brien becomes O\'Brien.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, underscore and dollar sign, so "ab-c;d" becomes "abcd"
        /// and null becomes "". Callers place the result directly before ".table" as a schema
        /// qualifier.
        /// </summary>
        private static string SchemaNameConvert(string schemaName)
        {
            return Regex.Replace(schemaName ?? "", "[^A-Za-z0-9_$]", "");
        }

        /// <summary>
        /// Takes the order's order_type and looks for an active, unexpired promo whose promo_code
        /// is exactly that text. If the order's line_items_total lies in the promo's range, it
        /// writes promo_code and discount_amount onto the order row. Every no-match path ends
        /// silently and exceptions are only logged, so the void result gives the caller no sign of
        /// whether a discount was applied.
        /// </summary>
        public void checkpromocode(string order_gid, string c_code)
        {
            // Sanitizing again is idempotent: a value already cleaned by PromoCodeApply passes
            // through unchanged.
            c_code = SchemaNameConvert(c_code);
            try
            {
                string min_amount = "";
                string max_Amount = "";
                string final_amount = "";
                string is_percent = "";
                string order_type = "";
                string discount = "";
                msSQL = "select order_type from " + c_code + " .otl_trn_tkot where kot_gid = '" + SqlEscape(order_gid) + "'";
                string order_type1 = objdbconn.GetExecuteScalar(msSQL);
                // Only these three values are kept. Any other value, including a null scalar when
                // the order is not found, leaves order_type empty, and the promo query below then
                // searches for an empty code.
                if (order_type1 == "PICK UP")
                {
                    order_type = order_type1;
                }
                else if (order_type1 == "DELIVERY")
                {
                    order_type = order_type1;
                }
                else if (order_type1 == "DINE-IN")
                {
                    order_type = order_type1;
                }
                // Besides equality, the code must have the same character length as the order
                // type. The promo's status must be 'Y' and its end_date must not have passed.
                // FORMAT returns discount_amount as text with two decimals.
                msSQL = "select promo_code,format(discount_amount,2) as discount_amount,min_amount,max_amount,is_percentage  from " + c_code + ".otl_mst_tpromocode"+" "+ " where promo_code = '" + order_type.Trim().Replace("'", "\\'") + "' and char_length(promo_code) = char_length('" + order_type.Trim().Replace("'", "\\'") + "')"+" "+" and status='Y' and  end_date >= CURRENT_TIMESTAMP";
                objODBCdatareader = objdbconn.GetDataReader(msSQL);

                // Only the first matching promo row is used; any further rows are ignored.
                if (objODBCdatareader.Read())
                {
                    min_amount = objODBCdatareader["min_amount"].ToString();
                    max_Amount = objODBCdatareader["max_amount"].ToString();
                    discount = objODBCdatareader["discount_amount"].ToString();
                    is_percent = objODBCdatareader["is_percentage"].ToString();
                    // The text "0.00" in max_amount means no upper bound, so only the minimum is
                    // checked. This is a string comparison, so "0" or "0.0" would not be treated
                    // as unbounded.
                    if (max_Amount == "0.00")
                    {
                        msSQL = "select kot_tot_price,kot_delivery_charges from " + c_code + ".otl_trn_tkot" + " where line_items_total >= '" + min_amount + "' " + " and kot_gid = '" + SqlEscape(order_gid) + "'";

                    }
                    else
                    {
                        msSQL = "select kot_tot_price,kot_delivery_charges from " + c_code + ".otl_trn_tkot" + " where line_items_total >= '" + min_amount + "' and line_items_total <= '" + max_Amount + "' and kot_gid = '" + SqlEscape(order_gid) + "'";
                    }
                    // A row comes back only when the order's line_items_total lies inside the
                    // promo's range. Otherwise nothing is updated.
                    objODBCdatareader1 = objdbconn.GetDataReader(msSQL);

                    if (objODBCdatareader1.Read())
                    {
                        // For a percentage promo, the rate applies to the order total minus
                        // delivery charges. Example: kot_tot_price 550, kot_delivery_charges 50,
                        // discount 10 gives 500 × 0.10 = 50, stored as "50". A fixed promo keeps
                        // the two-decimal amount text from the promo row.
                        if (is_percent == "Y")
                        {
                            double price = Double.Parse(objODBCdatareader1["kot_tot_price"].ToString());
                            double delivery_charges = Double.Parse(objODBCdatareader1["kot_delivery_charges"].ToString());
                            price = price - delivery_charges;
                            double discount_per = Double.Parse(discount);
                            discount = (price * (discount_per / 100)).ToString();
                        }
                        // Records the matched code and the final discount on the order. Running
                        // this again simply overwrites both values.
                        msSQL = "update " + c_code + ".otl_trn_tkot set promo_code = '" + order_type.Replace("'", "\\'") + "', discount_amount = '" + discount + "' where kot_gid = '" + SqlEscape(order_gid) + "'";

                        mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);

                    }
                    else
                    {

                    }
                    objODBCdatareader1.Close();
                }
                else
                {

                }
                objODBCdatareader.Close();
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while updating promo code: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/CancelOrder.txt");
            }
            finally
            {
                // Runs even after an exception, when the Close calls above were skipped, so both
                // readers are released on every path.
                if (objODBCdatareader != null)
                    objODBCdatareader.Close();
                if (objODBCdatareader1 != null)
                    objODBCdatareader1.Close();
            }
        }


        /// <summary>
        /// Returns HTTP 200 on every path that reaches the end. status is set only on refusal
        /// (false) and otherwise keeps whatever value the request body carried.
        /// </summary>
        [HttpPost]
        [ActionName("PromoCodeApply")]
        public HttpResponseMessage PromoCodeApply(MdlOrderDispatchMode values)
        {
            // GetValues throws InvalidOperationException when a header is missing. This method has
            // no try block, so that exception propagates out of the action.
            string c_code = SchemaNameConvert(Request.Headers.GetValues("c_code").FirstOrDefault());
            string promo_count = Request.Headers.GetValues("promo_count").FirstOrDefault();
            // The inner subquery finds the phone number of the given order. The outer query counts
            // that phone number's CONFIRMED, PAID orders and returns a row only if the count
            // reaches promo_count. Example: promo_count 3 with 3 such orders yields a row, so the
            // promo is refused; with 2 orders there is no row and the promo is applied. An unknown
            // order_gid yields no row, so checkpromocode still runs.
            msSQL = "SELECT customer_phone, COUNT(kot_gid) AS total_orders FROM " + c_code + " .otl_trn_tkot " + "WHERE  customer_phone = (select customer_phone from " + c_code + ".otl_trn_tkot where kot_gid = '" + SqlEscape(values.order_gid) + "') AND order_status = 'CONFIRMED' AND payment_status = 'PAID'" + " " + "GROUP BY customer_phone HAVING COUNT(kot_gid) >= '" + SqlEscape(promo_count) + "'";
            promoreader = objdbconn.GetDataReader(msSQL);
            if (promoreader.Read())
            {
                values.message = "promo limit exceeds";
                values.status = false;
            }
            else
            {
              checkpromocode(values.order_gid,c_code);
            }
            // The reader is closed only after checkpromocode returns, which uses its own readers.
            promoreader.Close();
            return Request.CreateResponse(HttpStatusCode.OK, values);

        }

        /// <summary>
        /// api_message codes: "200" means generation was started on a worker thread, "201" means a
        /// logo or signature file is missing on disk, and "202" means a path is empty in the
        /// database. If no invoice row is found, api_message is left unchanged. The response
        /// returns before the PDF exists.
        /// </summary>
        [HttpPost]
        [ActionName("generatepdf")]
        public HttpResponseMessage generatepdf(Mdlinvoiceform values)
        {

            Thread thread;
            try
            {
                string c_code = SchemaNameConvert(Request.Headers.GetValues("c_code").FirstOrDefault());
                string invoice_amount = string.Empty;
                string currency_code = string.Empty;                

                // The WHERE clause on the left-joined invoice table keeps only branches that have
                // this invoice. GROUP BY gives one row per branch.
                msSQL = "select a.branch_logo_path as branch_logo, a.authorized_sign_path as auth_sign, b.invoice_amount,b.currency_code from " + c_code + ".hrm_mst_tbranch a left join " + c_code + ".otl_trn_whatsappinvoice b on b.branch_gid = a.branch_gid " +
                    "where b.pinvoice_gid = '" + SqlEscape(values.pinvoice_gid) + "' group by a.branch_gid";

                pdfobjOdbcDataReader = objdbconn.GetDataReader(msSQL);
                if (pdfobjOdbcDataReader.Read())
                {                    
                    // Runs the same query again into dt1, which fngeneratepdf later disposes.
                    dt1 = objdbconn.GetDataTable(msSQL);                    
                    // Columns.Add throws DuplicateNameException if DataTable1 already has a column
                    // with this name. The catch below would log that, and no thread would be
                    // started.
                    DataTable1.Columns.Add("branch_logo", typeof(System.Byte[]));
                    DataTable1.Columns.Add("auth_sign", typeof(System.Byte[]));                    
                    invoice_amount = pdfobjOdbcDataReader["invoice_amount"].ToString();
                    currency_code = pdfobjOdbcDataReader["currency_code"].ToString();
                    // Turns a relative path such as "./uploads/logo.png" into "/uploads/logo.png",
                    // so it can be appended to the localUI_path setting.
                    values.branch_logo = pdfobjOdbcDataReader["branch_logo"].ToString().Replace("./","/");
                    values.authorized_sign = pdfobjOdbcDataReader["auth_sign"].ToString().Replace("./","/");
                    if (!string.IsNullOrEmpty(values.branch_logo) && !string.IsNullOrEmpty(values.authorized_sign))
                    {
                        values.branch_logo_path = ConfigurationManager.AppSettings["localUI_path"].ToString() + values.branch_logo;
                        values.authorized_sign_path = ConfigurationManager.AppSettings["localUI_path"].ToString() + values.authorized_sign;
                        if (File.Exists(values.branch_logo_path) && File.Exists(values.authorized_sign_path))
                        {
                            // HttpContext.Current does not flow to a new Thread. Capturing it here
                            // and assigning it inside the worker gives fngeneratepdf the request
                            // context it expects.
                            HttpContext ctx = HttpContext.Current;
                            thread = new Thread(() => {
                                HttpContext.Current = ctx;
                                fngeneratepdf(values, c_code, invoice_amount, currency_code);
                            });
                            thread.Start();
                            // "200" only confirms that the thread started. Failures inside
                            // fngeneratepdf are logged and never reach this response.
                            values.api_message = "200";
                        }
                        else
                        {
                            values.api_message = "201";
                        }
                    }
                    else
                    {
                        values.api_message = "202";
                    }
                }
                pdfobjOdbcDataReader.Close();
            }
            catch (Exception e)
            {
                // The log entry holds a timestamp, the method name, the error message and the last
                // SQL text. The response is still 200, with whatever api_message was set before
                // the failure.
                objcmnfunctions.LogForAudit("*******Date*****" + System.DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0} ", MethodBase.GetCurrentMethod().Name) + " **********" + e.Message.ToString() + "***********" + values?.message + "*****Query****" + msSQL + "*******Apiref********", "ErrorLog/WOS/ Log" + System.DateTime.Now.ToString("yyyy - MM - dd HH") + ".txt");
            }

            HttpResponseMessage hrm = Request.CreateResponse(HttpStatusCode.OK, values);
            return hrm;

        }

        /// <summary>
        /// Runs on the worker thread started by generatepdf and depends on that method having added
        /// the byte[] columns to DataTable1 and set the image paths. It builds a DataSet with
        /// DataTable1 (logo and signature bytes), DataTable2 (invoice header with amount in words)
        /// and DataTable3 (line items). It then exports the report to a local PDF, uploads it,
        /// stores the URL and deletes the local file.
        /// </summary>
        public void fngeneratepdf(Mdlinvoiceform values,string c_code,string invoice_amount,string currency_code)
        {
            c_code = SchemaNameConvert(c_code);
            try
            {
                
                
                    // create datasource for invoice(crystal report) 

                    MySqlConnection DbConnection = new MySqlConnection();
                    // The connection is never opened here. DbDataAdapter.Fill opens a closed
                    // connection itself and closes it again after each fill.
                    DbConnection.ConnectionString = objdbconn.GetConnectionString();
                    MySqlCommand DbCommand = new MySqlCommand();
                    DbCommand.Connection = DbConnection;
                    System.Data.DataSet SqlDs = new System.Data.DataSet();
                    MySqlDataAdapter da = new MySqlDataAdapter();

                    System.Drawing.Image logoimage = System.Drawing.Image.FromFile(values.branch_logo_path);
                    System.Drawing.Image authorizedimage = System.Drawing.Image.FromFile(values.authorized_sign_path);
                    // ImageConverter turns each loaded image into its encoded bytes, which is the
                    // form the byte[] report columns hold.
                    byte[] logo_byteimage = (byte[])new ImageConverter().ConvertTo(logoimage, typeof(byte[]));
                    byte[] authorized_byteimage = (byte[])new ImageConverter().ConvertTo(authorizedimage, typeof(byte[]));
                    // The row uses the columns added in generatepdf. Without them the column
                    // indexers below throw ArgumentException, which the outer catch logs.
                    DataRow drNewRow11 = DataTable1.NewRow();

                    drNewRow11["branch_logo"] = logo_byteimage;
                    drNewRow11["auth_sign"] = authorized_byteimage;                   

                    DataTable1.Rows.Add(drNewRow11);
                    dt1.Dispose();
                    // SetDataSource pairs DataSet tables with the report's tables by name, so the
                    // names DataTable1, DataTable2 and DataTable3 must match the report.
                    DataTable1.TableName = "DataTable1";                   
                    SqlDs.Tables.Add(DataTable1);                   

                    // Uses the raw invoice_amount and currency_code read in generatepdf, so the
                    // words match the stored amount and not the formatted one below.
                    currency convert1 = convertnumbertowords(invoice_amount, currency_code);

                    // The amount in words is embedded as a literal column, for example 'ONE
                    // HUNDRED RUPEES ONLY'. Billing and shipping address both come from
                    // customer_address, and GROUP BY reduces the invoice's rows to one header row.
                    msSQL = "select '" + convert1.number2words + "' AS amount_in_words ,DATE_FORMAT(a.invoice_date,'%d/%m/%Y') as invoice_date,Format(a.invoice_amount,2) as invoice_amount, a.customer_name,a.customer_contactnumber as customer_mobile,a.customer_address as billing_address,a.customer_address as shipping_address,a.customer_email,a.pinvoice_gid as invoice_refno from " + c_code + ".otl_trn_whatsappinvoice a " +
                     " where a.pinvoice_gid='" + SqlEscape(values.pinvoice_gid) + "' group by a.pinvoice_gid ";

                    DbCommand.CommandText = msSQL;
                    DbCommand.CommandType = CommandType.Text;
                    da.SelectCommand = DbCommand;
                    // Turning off constraint checks lets Fill load each table without constraint
                    // errors across the DataSet.
                    SqlDs.EnforceConstraints = false;
                    da.Fill(SqlDs, "DataTable2");

                    // Unlike the header query, this query has no grouping, so each invoice row
                    // with this pinvoice_gid becomes one line item.
                    msSQL = "select invoice_details as product_name,qty_invoice as qty,Format(invoice_amount,2) as product_total from " + c_code + ". otl_trn_whatsappinvoice where pinvoice_gid = '" + SqlEscape(values.pinvoice_gid) + "'";

                    DbCommand.CommandText = msSQL;
                    DbCommand.CommandType = CommandType.Text;
                    da.SelectCommand = DbCommand;
                    SqlDs.EnforceConstraints = false;
                    da.Fill(SqlDs, "DataTable3");

                    // Characters that are unsafe in a path or URL become underscores; for example,
                    // "INV/23#1" becomes "INV_23_1.pdf".
                    string pdfFileName = BlobFileNameConvert(values.pinvoice_gid) + ".pdf";
                    string rptfilepath;
                    String pdfFilePath = "";


                    // The report template path comes from the report_file_path_wos setting. The
                    // exported PDF is written under the report_path setting.
                    rptfilepath = Path.Combine(ConfigurationManager.AppSettings["report_file_path_wos"].ToString(), "otl_trn_whatsappinvoice.rpt");

                    using (ReportDocument rdoc = new ReportDocument())
                    {
                        try
                        {
                            rdoc.Load(rptfilepath);                            
                            rdoc.SetDataSource(SqlDs);
                            pdfFilePath = Path.Combine(ConfigurationManager.AppSettings["report_path"].ToString(), pdfFileName);
                            rdoc.ExportToDisk(ExportFormatType.PortableDocFormat, pdfFilePath);

                            MemoryStream ms = new MemoryStream(File.ReadAllBytes(pdfFilePath));
                            var retVal = objcmnfunctions.UploadStream(ConfigurationManager.AppSettings["blob_containername"]?.ToString(), c_code + "/WOS/Invoice/" + System.DateTime.Now.Year + "/" + System.DateTime.Now.Month + "/" + pdfFileName, ".pdf", ms);
                            if (retVal)
                            {
                                string urlpath = ConfigurationManager.AppSettings["blob_containername"] + "/" + c_code + "/WOS/Invoice/" + System.DateTime.Now.Year + "/" + System.DateTime.Now.Month + "/";
                                // The URL is the container name, the same year/month path and the
                                // file name, followed by the blob_imagepath2 to blob_imagepath8
                                // settings joined with "&".
                                string temp_URL = urlpath + pdfFileName + ConfigurationManager.AppSettings["blob_imagepath2"] + "&" + ConfigurationManager.AppSettings["blob_imagepath3"] + "&" + ConfigurationManager.AppSettings["blob_imagepath4"] + "&" + ConfigurationManager.AppSettings["blob_imagepath5"] + "&" + ConfigurationManager.AppSettings["blob_imagepath6"] + "&" + ConfigurationManager.AppSettings["blob_imagepath7"] + "&" + ConfigurationManager.AppSettings["blob_imagepath8"];

                                msSQL = "update " + c_code + ".otl_trn_whatsappinvoice set pdf_url='" + SqlEscape(temp_URL) + "' where pinvoice_gid='" + SqlEscape(values.pinvoice_gid) + "'";
                                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                                // A zero row count means no invoice row matched. This is logged,
                                // but the uploaded blob stays.
                                if (mnResult == 0)
                                {
                                    objcmnfunctions.LogForAudit("PDF URL Update failed: " + msSQL, "/WhatsAppOrders/ErrorLog/fngeneratepdf.txt");
                                }
                            }

                            // The local PDF is deleted after upload. The finally block below
                            // repeats this, so the file is also removed when an earlier step
                            // throws.
                            if (File.Exists(pdfFilePath))
                            {
                                File.Delete(pdfFilePath);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Covers loading, exporting, uploading and the URL update. Failures
                            // before the report stage, such as a missing image file, reach the
                            // outer catch instead.
                            objcmnfunctions.LogForAudit("*******Date*****" + System.DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0} ", MethodBase.GetCurrentMethod().Name) + " **********" + ex.Message.ToString() + "***********" + values?.message + "*****Query****" + msSQL + "*******Apiref********", "ErrorLog/WOS/ Log" + System.DateTime.Now.ToString("yyyy - MM - dd HH") + ".txt");
                        }
                        finally
                        {
                            rdoc.Close();
                            rdoc.Dispose();
                            DbConnection.Close();
                            if (File.Exists(pdfFilePath))
                            {
                                File.Delete(pdfFilePath);
                            }
                        }
                    }                

            }
            catch (Exception e)
            {
                objcmnfunctions.LogForAudit("*******Date*****" + System.DateTime.Now.ToString("yyyy - MM - dd HH: mm:ss") + "***********" + string.Format("DataAccess:{0} ", MethodBase.GetCurrentMethod().Name) + " **********" + e.Message.ToString() + "***********" + values?.message + "*****Query****" + msSQL + "*******Apiref********", "ErrorLog/WOS/ Log" + System.DateTime.Now.ToString("yyyy - MM - dd HH") + ".txt");
            }
        }

        /// <summary>
        /// Replaces backslash, slash, #, ?, %, *, :, |, double quote, &lt; and &gt; with
        /// underscores. A null name makes Regex.Replace throw ArgumentNullException.
        /// </summary>
        public static string BlobFileNameConvert(string fileName)
        {
            return Regex.Replace(fileName, @"[\\/\#\?%\*:\|""<>]", "_");
        }

        /// <summary>
        /// Splits the amount at the first '.' and converts the whole part and the fractional digits
        /// separately with NumberToWords. Example: "1250.05" with INR gives parts "1250" and "05",
        /// and the fraction parses to 5, giving "&lt;1250 in words&gt; RUPEES AND FIVE PAISA ONLY"
        /// in upper case. Any currency other than INR, GBP or EUR leaves number2words empty and
        /// symbol unset. A whole part above int.MaxValue, or text with thousand separators, makes
        /// int.Parse throw.
        /// </summary>
        public currency convertnumbertowords(string number, string currency_code)
        {            
            currency curr1 = new currency();
            string formatted_amount = string.Empty;
            
            string[] parts = number.Split('.');

            string integerPart = objcmnfunctions.NumberToWords(int.Parse(parts[0]));    // Convert amount to number

            string decimalPart = "";
            // With no fractional part, as in "1250", decimalPart stays empty and the shorter "...
            // ONLY" wording below is used.
            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
            {
                decimalPart = objcmnfunctions.NumberToWords(int.Parse(parts[1]));        // Convert decimal part
            }
            if (!string.IsNullOrEmpty(decimalPart))
            {
                if (currency_code == "INR")
                {
                    formatted_amount = integerPart + " RUPEES" + " AND " + decimalPart + " PAISA ONLY";
                    formatted_amount = formatted_amount.ToUpper();
                    curr1.symbol = "₹";

                }
                else if (currency_code == "GBP")
                {
                    formatted_amount = integerPart + " POUNDS" + " AND " + decimalPart + " PENCE ONLY";
                    formatted_amount = formatted_amount.ToUpper();
                    curr1.symbol = "£";

                }
                else if (currency_code == "EUR")
                {
                    formatted_amount = integerPart + " EUROS" + " AND " + decimalPart + " CENTS ONLY";
                    formatted_amount = formatted_amount.ToUpper();
                    curr1.symbol = "€";

                }

            }
            else
            {
                if (currency_code == "INR")
                {
                    formatted_amount = integerPart + " RUPEES ONLY";
                    formatted_amount = formatted_amount.ToUpper();
                    curr1.symbol = "₹";
                }
                else if (currency_code == "GBP")
                {
                    formatted_amount = integerPart + " POUNDS ONLY";
                    formatted_amount = formatted_amount.ToUpper();
                    curr1.symbol = "£";
                }
                else if (currency_code == "EUR")
                {
                    formatted_amount = integerPart + " EUROS ONLY";
                    formatted_amount = formatted_amount.ToUpper();
                    curr1.symbol = "€";
                }
            }
            curr1.number2words = formatted_amount;

            return curr1;
        }

        /// <summary>
        /// Uses c_code from the request body rather than a header. Whether or not the update
        /// matched, it still looks up the branch's phone number and builds redirect_URL. Any
        /// exception sets message to "Exception occured", and the response is still 200.
        /// </summary>
        [HttpPost]
        [ActionName("updateInvoicePayment")]
        public HttpResponseMessage updateInvoicePayment(MdlOrderDispatchMode values)
        {
            try
            {
                // paid_on is the server's local time in MySQL DATETIME text form.
                msSQL = "update " + SchemaNameConvert(values.c_code) + ".otl_trn_whatsappinvoice set payment_status = 'Paid',paid_on = '"+ System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +"' where pinvoice_gid = '" + SqlEscape(values.pinvoice_gid) + "'";
            
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                // Messages are sent, and status set to true, only when exactly one invoice row
                // changed. Sending runs on its own thread with the captured HttpContext, so the
                // response does not wait for it.
                if (mnResult == 1)
                {
                    HttpContext ctx = HttpContext.Current;
                    Thread setContext = new Thread(() => {
                        HttpContext.Current = ctx;
                        sendInvoiceConfirmationMessage(values.pinvoice_gid,values.c_code); });
                    setContext.Start();                   
                    values.status = true;
                }
                else
                {
                    objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/updateOrderPayment.txt");
                }
                // created_by holds the branch returned by getinvoicebranch, and it is used as the
                // branch_gid key below.
                string created_by = getinvoicebranch(values.c_code,values.pinvoice_gid);
                WamsSQL1 = " select waphone_number from " + SchemaNameConvert(values.c_code) + " .hrm_mst_tbranch " + " where branch_gid = '" + SqlEscape(created_by) + "'";
                string phone_number = objdbconn.GetExecuteScalar(WamsSQL1);
                // Removes a leading plus, so "+441234567890" becomes "441234567890". If the scalar
                // is null, this line throws and the catch below handles it.
                phone_number = phone_number.TrimStart('+');
                values.redirect_URL = "https://wa.me/" + phone_number;

            }
          
            catch (Exception ex)
            {
                values.message = "Exception occured";
                objcmnfunctions.LogForAudit("Exception occured while updating payment status: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Update/updateOrderPayment.txt");
            }
            finally
            {
            }
            HttpResponseMessage hrm = Request.CreateResponse(HttpStatusCode.OK, values);
            return hrm;
        }


        /// <summary>
        /// Does anything only while the invoice's payment_send is "N". It first sends a template
        /// message to the customer; only on HTTP 202 does it store the outgoing message and set
        /// payment_send to 'Y'. It then sends a text summary to raisedby_number whatever the
        /// customer send returned. Errors are logged and never thrown.
        /// </summary>
        public void sendInvoiceConfirmationMessage(string pinvoice_gid, string c_code)
        {
            c_code = SchemaNameConvert(c_code);

            string phone_no = "";
            
            string branch_Gid = "";
            string customer_name = "";
            string raised_date = "";
            string invoice_details = "";
            string invoice_amount = "";
            string raised_byno = "";
            string message = "";
            
            try
            {
                WamsSQL = "select raised_date,branch_gid,customer_name,customer_contactnumber,invoice_details,invoice_amount,raisedby_number,payment_send from " + c_code + ".otl_trn_whatsappinvoice where pinvoice_gid = '" + SqlEscape(pinvoice_gid) + "'";
                sendconfirmationreader = objdbconn.GetDataReader(WamsSQL);
                if (sendconfirmationreader.Read())
                {
                    raised_date = sendconfirmationreader["raised_date"].ToString();
                    customer_name = sendconfirmationreader["customer_name"].ToString();
                    branch_Gid = sendconfirmationreader["branch_gid"].ToString();
                    phone_no = sendconfirmationreader["customer_contactnumber"].ToString();
                    invoice_details = sendconfirmationreader["invoice_details"].ToString();
                    invoice_amount = sendconfirmationreader["invoice_amount"].ToString();
                    raised_byno = sendconfirmationreader["raisedby_number"].ToString();   
                    if (sendconfirmationreader["payment_send"].ToString() == "N")
                    {
                        tempsql = "select project_id,version_id from "+ c_code + " .otl_trn_twhatsapptemplate where branch_gid = '" + SqlEscape(branch_Gid) + "'" +" "+ " and template_message_purpose = 'INVOICE CONFIRMATION'";

                        objODBCdatareader2 = objdbconn.GetDataReader(tempsql);

                        if (objODBCdatareader2.Read())
                        {

                            // Builds the JSON by concatenation. JavaScriptStringEncode escapes
                            // quotes and backslashes in each inserted value. The pinvoice_gid
                            // parameter is wrapped in single quotes inside the JSON string, so
                            // "INV1" is sent as "'INV1'".
                            string requestParameters = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + HttpUtility.JavaScriptStringEncode(phone_no) + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader2["project_id"].ToString()) + "\",\"version\":\"" + HttpUtility.JavaScriptStringEncode(objODBCdatareader2["version_id"].ToString()) + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"pinvoice_gid\",\"value\":\"'" + HttpUtility.JavaScriptStringEncode(pinvoice_gid) + "'\"}]}}";

                            message = "Payment Confirmed\n\nDear Customer,\n\nYour Invoice Reference No is " + pinvoice_gid + ". \n\nThank You";
                            whatsappconfiguration1 whatsapp_Credentials = whatsappcredentials(c_code, branch_Gid);
                            // ServicePointManager.SecurityProtocol is process-wide, so this
                            // setting affects every later outgoing connection in the application,
                            // not only this request.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            var client = new RestSharp.RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                            var request = new RestSharp.RestRequest("/workspaces/" + whatsapp_Credentials.workspace_id + "/channels/" + whatsapp_Credentials.channel_id + "/messages", RestSharp.Method.POST);
                            request.AddHeader("authorization", whatsapp_Credentials.access_token ?? "");

                            request.AddParameter("application/json", requestParameters, RestSharp.ParameterType.RequestBody);
                            RestSharp.IRestResponse response = client.Execute(request);
                            // The response is parsed before its status is checked. The parsed
                            // fields are used only on the 202 path.
                            Results results = Newtonsoft.Json.JsonConvert.DeserializeObject<Results>(response.Content);
                            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                            {
                                // Records the outgoing message with the id, the first receiver
                                // contact id and the status returned by the API. Single quotes in
                                // the text are backslash-escaped for the SQL literal.
                                msSQL = "insert into " + c_code + ".crm_trn_twhatsappmessages(message_id,branch_gid,contact_id,direction,type,message_text,status,created_date)" +
                                        "values('" + SqlEscape(results.id) + "','" + SqlEscape(branch_Gid) + "','" + SqlEscape(results.receiver.contacts[0].id) + "','" + SqlEscape(results.direction) + "','text','" + message.Replace("'", "\\'") + "','" + SqlEscape(results.status) + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                                mnResult3 = objdbconn.ExecuteNonQuerySQL(msSQL);
                                msSQL = "update " + c_code + ".otl_trn_whatsappinvoice"+" set payment_send = 'Y' where pinvoice_gid = '" + SqlEscape(pinvoice_gid) + "'";
                                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                                if (mnResult == 0)
                                {
                                    objcmnfunctions.LogForAudit("Update Failed: " + msSQL, "/WhatsAppOrders/ErrorLog/Update/sendInvoiceConfirmationMessage.txt");
                                }
                            }
                            else
                            {
                                objcmnfunctions.LogForAudit("Error Occured while sending confirmationmessage to customer: " + phone_no + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + System.DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                            }

                        }
                        else
                        {
                            objcmnfunctions.LogForAudit("Invoice confirmation template not found: " + "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + System.DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                        }

                        objODBCdatareader2.Close();

                        //send payment details message to manager

                        string message2 = "*" +"New"+"*" + " " + "*" + "Payment" + "*" + " " + "*" + "Received" + "*" + "\\n\\n" +
                                               "Please find below the payment details" + "\\n\\n" +
                                                 "Invoice No:" + "*" + HttpUtility.JavaScriptStringEncode(pinvoice_gid) + "*" + "\\n" +
                                                  "Invoice Date:" + "*" + HttpUtility.JavaScriptStringEncode(raised_date) + "*" + "\\n\\n" +

                                                  "Customer Name:" + "*" + HttpUtility.JavaScriptStringEncode(customer_name) + "*" + "\\n\\n" +

                                                  "Customer No:" + "*" + HttpUtility.JavaScriptStringEncode(phone_no) + "*" + "\\n\\n" +
                                                  "Paid Amount:" + "*" + HttpUtility.JavaScriptStringEncode(invoice_amount) + "*" + "\"";

                        //truncate at 4096 characters if message length is too long
                        if (message2.Length > 4096)
                        {
                            // 4093 characters plus "..." gives exactly 4096.
                            message2 = message2.Substring(0, 4093) + "...";
                        }
                        // The "\\n" pieces in message2 are literal backslash-n pairs, which become
                        // newlines once they are read as JSON escapes.
                        string requestParameters1 = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + HttpUtility.JavaScriptStringEncode(raised_byno) + "\"}]},\"body\":{\"type\":\"text\",\"text\":{\"text\":\"" + message2 + "\"}}}";
                        // Fetches the same branch credentials again for the second message.
                        whatsappconfiguration1 whatsapp_Credentials1 = whatsappcredentials(c_code, branch_Gid);
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var client_1 = new RestSharp.RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                        var request1 = new RestSharp.RestRequest("/workspaces/" + whatsapp_Credentials1.workspace_id + "/channels/" + whatsapp_Credentials1.channel_id + "/messages", RestSharp.Method.POST);
                        request1.AddHeader("authorization", whatsapp_Credentials1.access_token ?? "");

                        // message2 ends with a quote, and the JSON adds its own closing quote,
                        // giving "". This Replace collapses that pair back into a single quote. It
                        // also collapses any other empty-string pair in the body.
                        request1.AddParameter("application/json", requestParameters1.Replace("\"\"", "\""), RestSharp.ParameterType.RequestBody);
                        RestSharp.IRestResponse response1 = client_1.Execute(request1);
                        // On a 202 nothing more happens. Any other status logs the request body
                        // together with the response content.
                        if (response1.StatusCode == HttpStatusCode.Accepted)
                        {
                           
                        }
                        else
                        {
                            objcmnfunctions.LogForAudit("Error Occured while sending confirmationmessage to manager: " + requestParameters1 + " Error: " + response1.Content, "/WhatsAppOrders/ErrorLog/Update/sendConfirmationMessage " + System.DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
                        }
                    }                    
                }
                sendconfirmationreader.Close();
            }
            catch (Exception e)
            {
                objcmnfunctions.LogForAudit("Exception Occured while sending confirmationmessage: " + e.ToString(), "/WhatsAppOrders/ErrorLog/SummarysendConfirmationMessage " + System.DateTime.Now.ToString("yyyy-MM-dd HH") + ".txt");
            }
            finally
            {
                // Closes the invoice reader even when an exception skipped the Close above.
                if (sendconfirmationreader != null)
                    sendconfirmationreader.Close();
            }
        }

        /// <summary>
        /// Reads the tenant's messaging keys, fetches the sending contact by participantId, and
        /// takes the first featured identifier as contact_number. api_message codes: "200" means
        /// exactly one matching employee (company_code and user_gid are returned), "201" means
        /// several, "202" means none, and "203" means the contact lookup did not return OK. With no
        /// keys row, values comes back unchanged. There is no try block, so exceptions propagate.
        /// </summary>
        [HttpPost]
        [ActionName("checknumberexist")]
        public HttpResponseMessage checknumberexist(mdlwosexpensetracker values)
        {

            string c_code = SchemaNameConvert(Request.Headers.GetValues("c_code").FirstOrDefault());
            msSQL = "select waworkspace_id,waaccess_token,wacatalouge_id,manager_number,meta_phone_id,wachannel_id,bird_token from " + c_code + ".otl_mst_whatsappkeys";
            // Only the first row of otl_mst_whatsappkeys is used.
            objODBCdatareader = objdbconn.GetDataReader(msSQL);
            if (objODBCdatareader.Read())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var w_client_id = new RestSharp.RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                var request = new RestSharp.RestRequest("/workspaces/" + objODBCdatareader["waworkspace_id"].ToString() + "/contacts/" + values.message.sender.participant.participantId + "", RestSharp.Method.GET);
                request.AddHeader("authorization", objODBCdatareader["bird_token"].ToString() ?? "");

                RestSharp.IRestResponse response = w_client_id.Execute(request);
                // The content is parsed before the status is checked. featuredIdentifiers[0]
                // throws if the list is empty.
                MdlContactResponse results = Newtonsoft.Json.JsonConvert.DeserializeObject<MdlContactResponse>(response.Content);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    values.contact_number = results.featuredIdentifiers[0].value;
                    
                    // Closing the keys reader before reassigning the member lets the employee
                    // query reuse it. The Close at the end then acts on whichever reader the
                    // member holds.
                    objODBCdatareader.Close();
                    // COUNT with no GROUP BY returns one row even when nothing matches, with a
                    // count of 0. A 0 count therefore takes the 202 branch inside. With a count of
                    // 1, company_code and user_gid come from that single row.
                    msSQL = "select count(employee_number)  as employeenumber_count,company_code,user_gid from " + c_code + ".vcx_mst_texpense2employee WHERE employee_number='" + SqlEscape(values.contact_number) + "'";
                    objODBCdatareader = objdbconn.GetDataReader(msSQL);
                    if (objODBCdatareader.Read())
                    {
                        int employeenumber_count = Convert.ToInt32(objODBCdatareader["employeenumber_count"]);
                        if (employeenumber_count == 1)
                        {

                            values.status = true;
                            values.api_message = "200";
                            values.company_code = objODBCdatareader["company_code"].ToString();
                            values.user_gid = objODBCdatareader["user_gid"].ToString();
                        }
                        else if (employeenumber_count > 1)
                        {
                            values.status = false;
                            values.api_message = "201";
                        }
                        else
                        {
                            values.status = false;
                            values.api_message = "202";
                        }
                    }
                    else
                    {
                        values.status = false;
                        values.api_message = "202";
                    }

                    objODBCdatareader.Close();

                }
                else
                {
                    values.status = false;
                    values.api_message = "203";
                }

            }
            objODBCdatareader.Close();
            return Request.CreateResponse(HttpStatusCode.OK, values);

        }


    }






}
