/*
 * Builds record IDs from a per-module sequence table on a separately supplied MySQL server, and
 * registers a new shop on a hosting server found by lookup. It also issues a four-hour web token
 * for a mobile number and sends it in a chat template message. Two endpoints return an Excel
 * product template and accept a filled one, which is saved to disk and handed to ImportExcelThread
 * on a background task. The MySQL command wrappers serve GetMasterGID_OtherServer, QuoteIdentifier
 * guards schema names built into SQL, and NormalizeName feeds FindProductImage's name-to-image
 * matching. DBcustomercreation and Web_token read and write controller fields and helper objects
 * shared with the rest of the partial class.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using StoryboardAPI.Models;
using System.Net.Http.Headers;
using ems.utilities.Functions;
using Newtonsoft.Json.Linq;
using RestSharp;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Data.Odbc;
using OfficeOpenXml;
using MdlWosOnline = StoryboardAPI.Models.MdlWosOnline;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        /// <summary>
        /// Reads the newest financial year and then the sequence row for pModule_Code, so the year
        /// lookup must come first. A flag of "N" yields pModule_Code plus a six-digit yyMMdd stamp
        /// plus the next number. Any other flag yields the bare next number. The new number is then
        /// written back to sequence_curval, and "E" is returned when no ID could be built.
        /// </summary>
        public string GetMasterGID_OtherServer(string pModule_Code, string company_code, string lsserver_details, string branch = "", string user_gid = "")
        {
            // Read once, so the date part of the ID comes from one clock reading.
            DateTime current_datetime = DateTime.Now;

            string mGet_MasterGID = "";
            string my_company_code = "";
            string finyear = "";
            string sequence_flag = "";
            string mcurrval = "";
            string mformatval = "";
            string myear_flag = "";
            string mdepartment_flag = "";
            string mlocation_flag = "";
            string mdelimeter = "";
            string mcompany_code = "";
            string mmonth_flag = "";
            int mgetNewNumber = 0;
            // lsserver_details is a full connection string, and the connection closes when the
            // block ends.
            using (MySqlConnection cn_file = new MySqlConnection((lsserver_details)))
            {
                cn_file.Open();
                // company_code is the schema name prefixed to every table in this method.
                string msSQL = "select company_code from " + company_code + ".adm_mst_tcompany";
                my_company_code = ExecuteScalarODBC(cn_file, msSQL);

                // year() turns the start date into a four-digit year string, and the highest
                // finyear_gid is taken as current. An empty result means no sequence row will
                // match below.
                msSQL = "select year(fyear_start) as finyear from " + company_code + ".adm_mst_tyearendactivities order by finyear_gid desc limit 0,1";
                finyear = ExecuteScalarODBC(cn_file, msSQL);

                msSQL = "select sequence_flag from " + company_code + ".adm_mst_tsequence " +
                        "where sequence_code='" + pModule_Code + "' and finyear='" + finyear + "'";
                sequence_flag = ExecuteScalarODBC(cn_file, msSQL);

                // Only the exact value "N" takes the date-stamped form. A missing row gives ""
                // here, which falls to the else branch.
                if (sequence_flag == "N")
                {
                    // The increment happens in the query, so the stored value isn't changed until
                    // the update at the end.
                    msSQL = "select sequence_curval + 1 AS sequence_curval from " + company_code + ".adm_mst_tsequence " +
                            "where sequence_code='" + pModule_Code + "' and finyear='" + finyear + "'";
                    using (MySqlDataReader objSQLdatareader = ExecuteReaderODBC(cn_file, msSQL))
                    {
                        if (objSQLdatareader.Read())
                        {
                            mgetNewNumber = Convert.ToInt32(objSQLdatareader["sequence_curval"]);
                            // Example: a code of "AB" with curval 41 gives "AB", then the six date
                            // digits, then "42".
                            mGet_MasterGID = pModule_Code + current_datetime.ToString("yyMMdd") + mgetNewNumber;
                        }
                    }
                }
                else
                {
                    msSQL = "select sequence_curval, sequence_format, branch_flag, year_flag, department_flag, " +
                        "location_flag, delimeter, company_code, month_flag, runningno_prefix from " + company_code + ".adm_mst_tsequence " +
                         "where sequence_code='" + pModule_Code + "' and finyear='" + finyear + "'";
                    // The reader sits in a using block, so it is closed before the update runs on
                    // the same connection. MySQL allows only one open reader per connection.
                    using (MySqlDataReader objSQLdatareader = ExecuteReaderODBC(cn_file, msSQL))
                    {
                        if (objSQLdatareader.Read())
                        {
                            mdelimeter = objSQLdatareader["delimeter"].ToString();
                            mcurrval = objSQLdatareader["sequence_curval"].ToString();
                            mformatval = objSQLdatareader["sequence_format"].ToString();

                            // Convert.ToInt32 throws if sequence_curval is empty or not numeric.
                            mgetNewNumber = Convert.ToInt32(mcurrval) + 1;

                            myear_flag = objSQLdatareader["year_flag"].ToString() == "Y" ? finyear.Substring(2, 2) + "-" + (Convert.ToInt32(finyear) + 1).ToString().Substring(2, 2) + mdelimeter : "";
                            mmonth_flag = objSQLdatareader["month_flag"].ToString() == "Y" ? (System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(System.DateTime.Today.Month).Substring(0, 3)).ToUpper() + mdelimeter : "";
                            // In this branch the ID is only the number, so curval 41 gives "42".
                            mGet_MasterGID = mgetNewNumber.ToString();
                        }
                    }
                }
                // Writes back the number just handed out, so the next call continues from it. The
                // WHERE clause matches the reads, so when no row was found nothing changes.
                msSQL = "update " + company_code + ".adm_mst_tsequence set sequence_curval='" + mgetNewNumber + "' where sequence_code='" + pModule_Code + "' and finyear='" + finyear + "'";
                ExecuteNonQueryODBC(cn_file, msSQL);
            }

            // "E" covers both a missing sequence row and a reader that returned no row.
            return (String.IsNullOrEmpty(mGet_MasterGID) ? "E" : mGet_MasterGID);
        }

        /// <summary>
        /// Returns the first column of the first row as text. A null result gives "", and a
        /// database NULL also gives "" because DBNull's string form is empty.
        /// </summary>
        public string ExecuteScalarODBC(MySqlConnection con, string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                var result = cmd.ExecuteScalar();
                if (result == null)
                    return "";
                return result.ToString();
            }
        }

        /// <summary>
        /// The command is not disposed here, and the caller owns the returned reader and must close
        /// it before issuing another command on con.
        /// </summary>
        private MySqlDataReader ExecuteReaderODBC(MySqlConnection con, string sql)
        {
            MySqlCommand cmd = new MySqlCommand(sql, con);
            return cmd.ExecuteReader();
        }
        /// <summary>
        /// Returns the affected-row count reported by the server.
        /// </summary>
        private int ExecuteNonQueryODBC(MySqlConnection con, string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks up a hosting connection string, takes a new ID from GetMasterGID_OtherServer on
        /// that server, and inserts a script-management row and a consumer row. Any exception is
        /// logged to the audit file and not rethrown, so callers get no failure signal.
        /// </summary>
        public void DBcustomercreation(MdlWosOnline.Mdlonboardform values, string lsserver_name, string company_code)
        {
            string msSQL;   // sign-up's background task: not the controller's query
            // concat appends a fixed Database= clause, so the resulting connection string opens
            // that database by default.
            msSQL = " select concat(hosting_details,'Database=ralmemex;') as hosting_details  from talrino.adm_mst_tserver " +
                        " where server_status='Open' and server_gid='1024'";
            // Uses the shared objdbconn connection and the shared objODBCDataReader field, which
            // is closed right after the single read.
            objODBCDataReader = objdbconn.GetDataReader(msSQL, "", null, null, "Log");
            if (objODBCDataReader.Read())
            {
                // This assigns the controller field. If no open server row exists, the field keeps
                // whatever value it already had.
                lsserver_details = objODBCDataReader["hosting_details"].ToString();
            }
            objODBCDataReader.Close();
            using (MySqlConnection connection = new MySqlConnection(lsserver_details))
            {
                try
                {
                    connection.Open();
                    // GetMasterGID_OtherServer opens its own connection with the same string,
                    // separate from this one.
                    msGetGid = GetMasterGID_OtherServer("DYNA", "talrino", lsserver_details, "", "");
                    // The ID and timestamp are spliced into the text, while the business prefix,
                    // server name and category are bound as parameters.
                    msSQL = " insert into talrino.sub_mst_tdynamicdbscriptmanagement( dynamicdbscriptmanagement_gid, module_name, company_code, " +
                            " server_name , productmodule_name, category, created_by, created_date )" +
                            "values('" + msGetGid + "','kot',@bussiness_nameprefix,@server_name,'KOT',@category,'U1','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    MySqlCommand cmd = new MySqlCommand(msSQL, connection);
                    // A null value is replaced by "", so the columns get empty text rather than
                    // NULL.
                    cmd.Parameters.AddWithValue("bussiness_nameprefix", (object)values.bussiness_nameprefix ?? "");
                    cmd.Parameters.AddWithValue("server_name", (object)lsserver_name ?? "");
                    cmd.Parameters.AddWithValue("category", (object)values.bussiness_category ?? "");
                    // Each insert runs on its own with no transaction, so if the second fails the
                    // first row stays.
                    int execute = cmd.ExecuteNonQuery();
                    // lsserver_gid is a controller field that this method does not set, so it must
                    // be assigned before the call.
                    msSQL = "insert into " + "talrino.adm_mst_tconsumer(server_gid,server_name,start_date,company_code,consumer_url,subscription_details,created_by,created_date,status) " +
                       "values ('" + lsserver_gid + "',@server_name,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@company_code,'','Free','U1','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','Y')";
                    MySqlCommand cmd1 = new MySqlCommand(msSQL, connection);
                    cmd1.Parameters.AddWithValue("server_name", (object)lsserver_name ?? "");
                    cmd1.Parameters.AddWithValue("company_code", (object)company_code ?? "");
                    execute = cmd1.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Exceptions from either insert or from the ID lookup end up here, and the
                    // method then returns normally.
                    objcmnfunctions.LogForAudit("Exception occured while registering the shop " + company_code + ": " + ex.ToString(),
                                     "/WhatsAppOrders/ErrorLog/Insert/wosonboardform.txt");
                }
            }
        }
        /// <summary>
        /// Creates a token row, then sends the encrypted token in a template message. It returns
        /// status true only when the message API answers 202. It returns status false when no
        /// template exists or the send is not accepted. It returns null when the token insert did
        /// not affect exactly one row.
        /// </summary>
        public MdlWosOnline.TokenResponse Web_token(string commonbranch_gid, string common_db, string c_code, string mobile_no, string bussiness_ownername, string bussiness_nameprefix, string shop_no)
        {
            // sign-up's background task: its own query, result and reader, not the controller's
            string msSQL;
            int mnResult;
            MySqlDataReader objODBCdatareader;
            // The "N" format gives 32 hex digits with no hyphens.
            string token = Guid.NewGuid().ToString("N");

            // Generate an expiry timestamp (4 hours from now)
            DateTime expiryTimestamp = DateTime.Now.AddHours(4);

            // This row ID also goes into the encrypted payload, linking the link to its database
            // row.
            string m_token_gid = objcmnfunctions.GetMasterGID("OWT", c_code, "", "");

            // The branch in the token comes from configuration, not from commonbranch_gid, which
            // is used only to find the template below.
            string sbranch_gid = ConfigurationManager.AppSettings["branch_value"];
            // Fields are joined with '&' in a fixed order, for example "c1&b1&9999&<token>&<gid>".
            // Whatever decrypts this payload must split it in the same order.
            string plainText = $"{c_code}&{sbranch_gid}&{mobile_no}&{token}&{m_token_gid}";

            // fnazurestorage.EncryptData belongs to the controller and its output is treated as
            // text.
            string encryptedText = fnazurestorage.EncryptData(plainText);

            var generatedUrl = ConfigurationManager.AppSettings["WOOS_BASE_URL"] + $"{Uri.EscapeDataString(encryptedText)}";

            // The escaped ciphertext alone is both stored as url_token and sent as the token_main
            // template value.
            var token_url = $"{Uri.EscapeDataString(encryptedText)}";
            // Insert token into database
            msSQL = " Insert Into " + QuoteIdentifier(c_code) + ".otl_trn_twebtoken " +
                    " (token_gid, mobile_number, token, branch_gid, url_token, flag, expiry_time, created_date) " +
                    " Values " +
                    " (@token_gid,@mobile_number,@token,@branch_gid,@url_token,'C','" + expiryTimestamp.ToString("yyyy-MM-dd HH:mm:ss") + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
            // Flag 'C' and the expiry time go in as literal text, and the remaining values are
            // bound parameters.
            mnResult = objdbconn.ExecuteNonQuerySQL(msSQL, new MySqlParameter("@token_gid", m_token_gid), new MySqlParameter("@mobile_number", mobile_no ?? ""), new MySqlParameter("@token", token),
                new MySqlParameter("@branch_gid", sbranch_gid ?? ""), new MySqlParameter("@url_token", token_url));

            // Exactly one inserted row is required before any message is sent.
            if (mnResult == 1)
            {
                msSQL = "select project_id,version_id from " + QuoteIdentifier(common_db) + ".otl_trn_twhatsapptemplate" +
                        " where template_message_purpose = 'MENU URL' and branch_gid=@branch_gid ";
                // The template is looked up in the common database by purpose 'MENU URL' and the
                // caller's branch.
                objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@branch_gid", commonbranch_gid ?? ""));

                if (objODBCdatareader.Read())
                {
                    MdlWosOnline.OOwhatsappconfiguration objwa_cred = whatsappcredentials(common_db, commonbranch_gid);

                    // The JSON addresses one contact by phone number and fills four named string
                    // parameters in the template, with the locale fixed to "en".
                    var clientURL = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + mobile_no + "\",\"identifierKey\":\"phonenumber\"}]}," +
     "\"template\":{\"projectId\":\"" + objODBCdatareader["project_id"].ToString() + "\",\"version\":\"" + objODBCdatareader["version_id"].ToString() + "\",\"locale\":\"en\"," +
     "\"parameters\":[{\"type\":\"string\",\"key\":\"bussiness_ownername\",\"value\":\"" + bussiness_ownername + "\"},{\"type\":\"string\",\"key\":\"bussiness_nameprefix\",\"value\":\"" + bussiness_nameprefix + "\"},{\"type\":\"string\",\"key\":\"token_main\",\"value\":\"" + token_url + "\"},{\"type\":\"string\",\"key\":\"shop_no\",\"value\":\"" + shop_no + "\"}]}}";
                    // The reader is closed only after project_id and version_id have been copied
                    // into the JSON.
                    objODBCdatareader.Close();




                    // ServicePointManager is process-wide, so this protocol setting also applies
                    // to every later outgoing connection.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    RestClient WAC_client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                    // The message path is built from the workspace and channel IDs in the stored
                    // credentials.
                    RestRequest WAC_request = new RestRequest("/workspaces/" + objwa_cred.workspace_id + "/channels/" + objwa_cred.channel_id + "/messages", Method.POST);
                    // A null access token is sent as an empty authorization header.
                    WAC_request.AddHeader("authorization", objwa_cred.access_token == null ? "" : objwa_cred.access_token);
                    WAC_request.AddParameter("application/json", clientURL, ParameterType.RequestBody);
                    IRestResponse WAC_response = WAC_client.Execute(WAC_request);
                    // Only 202 Accepted counts as sent, so any other status, 200 included, returns
                    // false.
                    if (WAC_response.StatusCode == System.Net.HttpStatusCode.Accepted)
                    {
                        return new MdlWosOnline.TokenResponse { status = true };
                    }
                    else
                    {
                        return new MdlWosOnline.TokenResponse { status = false };
                    }
                }
                else
                {
                    // The reader is also closed on this path, so the shared connection is free for
                    // later queries.
                    objODBCdatareader.Close();
                    return new MdlWosOnline.TokenResponse { status = false };
                }
            }
            else
            {
                // Callers must handle null separately from a false status, because null means the
                // token row was not stored.
                return null;

            }


        }

            // =================== Download & Import Format Excel ===================
            [System.Web.Http.HttpGet]
        [ActionName("productExcelDownload")]

        public HttpResponseMessage DaproductExcelDownload()
        {
            // Writes thirteen bold, thin-bordered headers in A1 to M1, leaving the data rows
            // empty, then sizes the columns to fit the headers.
            using (ExcelPackage excelPackage = new ExcelPackage())
            {
                ExcelWorksheet worksheet = excelPackage.Workbook.Worksheets.Add("Sheet1");
                worksheet.Cells["A1"].Value = "ProductGroup*";
                worksheet.Cells["A1"].Style.Font.Bold = true;
                worksheet.Cells["A1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["A1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["A1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["A1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["B1"].Value = "ProductCode";
                worksheet.Cells["B1"].Style.Font.Bold = true;
                worksheet.Cells["B1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["B1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["B1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["B1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["C1"].Value = "SKU*";
                worksheet.Cells["C1"].Style.Font.Bold = true;
                worksheet.Cells["C1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["C1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["C1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["C1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["D1"].Value = "Product*";
                worksheet.Cells["D1"].Style.Font.Bold = true;
                worksheet.Cells["D1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["D1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["D1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["D1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["E1"].Value = "Description";
                worksheet.Cells["E1"].Style.Font.Bold = true;
                worksheet.Cells["E1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["E1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["E1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["E1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["F1"].Value = "ProductUnit*";
                worksheet.Cells["F1"].Style.Font.Bold = true;
                worksheet.Cells["F1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["F1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["F1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["F1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["G1"].Value = "ProductPrice*";
                worksheet.Cells["G1"].Style.Font.Bold = true;
                worksheet.Cells["G1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["G1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["G1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["G1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["H1"].Value = "CostPrice*";
                worksheet.Cells["H1"].Style.Font.Bold = true;
                worksheet.Cells["H1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["H1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["H1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["H1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["I1"].Value = "StrikeoutPrice*";
                worksheet.Cells["I1"].Style.Font.Bold = true;
                worksheet.Cells["I1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["I1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["I1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["I1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["J1"].Value = "Product Type";
                worksheet.Cells["J1"].Style.Font.Bold = true;
                worksheet.Cells["J1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["J1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["J1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["J1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["K1"].Value = "TaxName*";
                worksheet.Cells["K1"].Style.Font.Bold = true;
                worksheet.Cells["K1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["K1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["K1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["K1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["L1"].Value = "TaxName2";
                worksheet.Cells["L1"].Style.Font.Bold = true;
                worksheet.Cells["L1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["L1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["L1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["L1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                worksheet.Cells["M1"].Value = "weight";
                worksheet.Cells["M1"].Style.Font.Bold = true;
                worksheet.Cells["M1"].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["M1"].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["M1"].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                worksheet.Cells["M1"].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

                // Runs after every header is set, so widths match the header text.
                worksheet.Cells["A:M"].AutoFitColumns();

                MemoryStream memoryStream = new MemoryStream();
                // The workbook is serialized into memory, so no file touches disk.
                excelPackage.SaveAs(memoryStream);
                byte[] bytes = memoryStream.ToArray();

                // The stream goes through fnazurestorage.ConvertDocumentToByteArray with name
                // "Products" and extension "xlsx", and that result is the response body.
                var attachment = fnazurestorage.ConvertDocumentToByteArray(memoryStream, "Products", "xlsx");
                return Request.CreateResponse(HttpStatusCode.OK, attachment);
            }
        }

        /// <summary>
        /// Saves the first uploaded file under a per-company, year and month folder, then starts
        /// ImportExcelThread in the background and answers at once. The response only confirms the
        /// upload, and import results are not reported back.
        /// </summary>
        [System.Web.Http.ActionName("ImportExcel")]
        [System.Web.Http.HttpPost]

        public HttpResponseMessage ImportExcel()
        {
            try
            {
                var httpRequest = HttpContext.Current.Request;
                // c_code is the schema of the company whose data is imported, and it is quoted
                // before use in SQL.
                string c_code = httpRequest.Form["c_code"];

                // With no file in the request, Files[0] throws, and the outer catch turns that
                // into a 500 response.
                var postedFile = httpRequest.Files[0];

                // Step 1: Get company code
                var companyCode = objdbconn.GetExecuteScalar($"SELECT company_code FROM {QuoteIdentifier(c_code)}.adm_mst_tcompany");
                // Example: company code X in month 3 gives a path ending in
                // "erp_documents/X/Wos_module/Import_Excel/Product_Details/<year>/3/". The month
                // is not zero-padded.
                var rootPath = ConfigurationManager.AppSettings["importexcelfile1"] +
                               $"erp_documents/{companyCode}/Wos_module/Import_Excel/Product_Details/{DateTime.Now.Year}/{DateTime.Now.Month}/";

                // Ensure directory exists
                if (!System.IO.Directory.Exists(rootPath)) System.IO.Directory.CreateDirectory(rootPath);

                // Step 2: Save file
                string fileName = objcmnfunctions.GetMasterGID("UPLF", c_code) + System.IO.Path.GetExtension(postedFile.FileName);
                // The new file name is a fresh ID plus the uploaded extension, so repeated uploads
                // of the same name don't overwrite each other.
                string filePath = System.IO.Path.Combine(rootPath, fileName);

                // FileMode.Create replaces any file already at this path.
                using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                {
                    postedFile.InputStream.CopyTo(fileStream);
                }

                // Captured on the request thread, because HttpContext.Current is empty on
                // thread-pool threads.
                var ctx = HttpContext.Current;

                // The task is not awaited, so the request returns before the import starts or
                // finishes.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Restores the request context so ImportExcelThread can use code that
                        // reads HttpContext.Current.
                        HttpContext.Current = ctx;
                        ImportExcelThread(filePath, c_code);
                    }
                    catch(Exception ex)
                    {
                        
                    }
                    finally
                    {
                        // Clears the context so the pool thread doesn't keep a finished request.
                        HttpContext.Current = null;
                    }
                });


                // Success here means only that the file was saved and the task was queued.
                return Request.CreateResponse(HttpStatusCode.OK, new d<bool, string>(true, "Product Add Inprogress..."));
            }
            catch (Exception ex)
            {
                // Any failure before the task is queued, such as a missing file or an I/O error,
                // returns 500 with the exception message.
                return Request.CreateResponse(HttpStatusCode.InternalServerError, new d<bool, string>(false, ex.Message));
            }
        }

        /// <summary>
        /// Wraps a schema or table name in backticks and doubles any backtick inside, so ab`c
        /// becomes `ab``c`. A null name gives an empty quoted name.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "`" + (name ?? "").Replace("`", "``") + "`";
        }

        /// <summary>
        /// Lowercases the text, then removes every character outside a to z and 0 to 9. For example
        /// "Chicken Farin-2" becomes "chickenfarin2". Accented and other non-ASCII letters are
        /// dropped entirely.
        /// </summary>
        private string NormalizeName(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Convert to lowercase and remove non-alphanumeric characters
            text = text.ToLower();
            text = System.Text.RegularExpressions.Regex.Replace(text, @"[^a-z0-9]", "");
            return text;
        }

        /// <summary>
        /// Tries four lookups in order: exact normalized key, substring match either way, a
        /// "default_" key, then "defaultimage". When a matching key holds several URLs, the first
        /// three steps pick one at random. Returns "" when nothing matches or the inputs are empty.
        /// </summary>
        private string FindProductImage(string productName, Dictionary<string, List<string>> imageDict)
        {
            // Keys are compared to NormalizeName output, so the dictionary keys must already be
            // normalized the same way for matches to work.
            if (string.IsNullOrWhiteSpace(productName) || imageDict == null || imageDict.Count == 0) return "";

            // 1. Exact normalized match
            string normProd = NormalizeName(productName);
            List<string> exactMatches;
            // Checked before the substring loop, so an exact key wins over whichever partial key
            // dictionary enumeration would reach first.
            if (imageDict.TryGetValue(normProd, out exactMatches) && exactMatches.Count > 0)
            {
                // _random picks among the URLs, so the same product can get a different image on
                // each call.
                return exactMatches[_random.Next(exactMatches.Count)];
            }

            // 2. Substring match (e.g. 'farin' in 'chicken_farin')
            foreach (var kvp in imageDict)
            {
                var key = kvp.Key;
                // Matching runs both ways: "chickenfarin" matches key "farin", and "tea" matches
                // key "greentea". The first key found in enumeration order wins.
                if (normProd.Contains(key) || key.Contains(normProd))
                {
                    // Keys with null or empty lists are skipped, and the search continues.
                    if (kvp.Value != null && kvp.Value.Count > 0)
                    {
                        var imageUrl = kvp.Value[_random.Next(kvp.Value.Count)];
  

                        return imageUrl;
                    }
                }
            }

            // 3. Keyword matches (from customized filenames like `default_chicken.png`)
            string[] prodTokens = normProd.Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Normalized names contain only letters and digits, so the split gives one token, the
            // whole name.
            foreach (var token in prodTokens)
            {
                string dynamicKey = "default_" + token;
                List<string> defaultMatches;
                if (imageDict.TryGetValue(dynamicKey, out defaultMatches) && defaultMatches.Count > 0)
                {
                    return defaultMatches[_random.Next(defaultMatches.Count)];
                }
            }

            // 4. Ultimate fallback to defaultimage
            List<string> ultimateDefaults;
            // Unlike the earlier steps, the fallback always takes the first URL in the list rather
            // than a random one.
            if (imageDict.TryGetValue("defaultimage", out ultimateDefaults) && ultimateDefaults.Count > 0)
            {
                return ultimateDefaults[0];
            }

            // Reached when the dictionary has no usable match and no non-empty "defaultimage"
            // entry.
            return "";
        }
    }
}
