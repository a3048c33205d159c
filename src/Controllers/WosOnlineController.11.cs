/*
 * Serves the WOS onboarding and order endpoints: it lists onboarding posters, fills a region's
 * agreement template with business and region metadata, uploads a signed agreement to blob storage
 * and records its URL, then mails and WhatsApp-messages the agreement and confirms onboarding. It
 * also checks a business prefix and returns one order's totals and lines. Most endpoints open
 * their own MySQL connection on the WOS India string from objlogin and query the common schema
 * named by the "commondb" app setting, while per-business tables sit in a schema named by c_code.
 * wosagreementsubmit sets Onboard_stauts to 'agreement' and stores agreement_url, which
 * AgreementSend reads back before moving the row to 'confirm'. Every endpoint answers 200 OK with
 * its outcome in the body, and exceptions are written to audit log files instead of being
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using ems.utilities.Functions;
using System.Data.Odbc;
using System.Configuration;
using StoryboardAPI.Models.MdlWosOnline;
using System.IO;
using System.Data;
using System.Web;
using System.Net.Mail;
using RestSharp;
using MySql.Data.MySqlClient;
using StoryboardAPI.Models;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        /// <summary>
        /// Supplies the default connection used by ScalarWithValue, and through GetDataReader,
        /// GetDataTable and GetExecuteScalar by the controller-server lookup, template queries and
        /// order queries below; the endpoints that call objlogin open a separate connection
        /// instead.
        /// </summary>
        dbconn objdbconn = new dbconn();

        cmnfunctions objcmnfunctions = new cmnfunctions();
        Fnazurestorage fnazurestorage = new Fnazurestorage();
        result objresult = new result();
        /// <summary>
        /// Shared statement text that each method overwrites before running it, so its value after
        /// any call is only the last statement built, e.g. getbranch sets it and then hands it
        /// straight to ScalarWithValue.
        /// </summary>
        string msSQL = String.Empty;
        string msSQL1 = String.Empty;
        PorterDeliveryController objporter = new PorterDeliveryController();
        WOSdeliveryController objwosdelivery = new WOSdeliveryController();
        MealshiftDeliveryController objmealshift = new MealshiftDeliveryController();
        LePontController objlepont = new LePontController();
        /// <summary>
        /// objlogin.GetWosINDConnection gives the connection string opened by Getclientposter,
        /// wosagreementmetadata, wosagreementsubmit and checkprefix.
        /// </summary>
        LoginController objlogin = new LoginController();
        private static readonly Random _random = new Random();
        /// <summary>
        /// Readers are instance fields, not locals, so the finally blocks in wosagreementmetadata
        /// and viewmyorder close whatever reader the field last held on this controller instance.
        /// </summary>
        MySqlDataReader objODBCdatareader, objODBCdatareader1, objOdbcDataReader, objODBCDataReader, objOdbcDataReader2, objOdbcDataReader3;
        MySqlDataReader objlatlongdatareader, orderobjODBCdatareader, detaworeaderinsert;
        int mnResult, mnResult1;
        DataTable dt_datatable;
        string lsserver_details, lsserver_name, lsserver_gid, company_code, lsconnectionstring, msGetGid;
        string lsSQLpath, baseDirectory, GetFilesinPath, Scripts, inserpath;
        string[] createtables;
        // the WOS users' database (dortavex_wos) that FetchNearbyPincodes searches
        string ConnectionString = ConfigurationManager.ConnectionStrings["dortavex_wos"].ConnectionString;

        /// <summary>
        /// Body of a nearby-pincode search; radius starts at 3000 when the JSON omits it, because
        /// Newtonsoft only overwrites properties present in the input.
        /// </summary>
        public class NearbyPincodeRequest
        {
            public double latitude { get; set; }
            public double longitude { get; set; }
            public int radius { get; set; } = 3000;
            public string address { get; set; }
            public DistanceFilter distanceFilter { get; set; }
            public int deliveryType { get; set; }
        }

        public class DistanceFilter
        {
            public string condition { get; set; }
            public double from { get; set; }
            public double to { get; set; }
        }

        /// <summary>
        /// One user row of a nearby search: the user's gid, pincode and business code, with the
        /// integer fields copied as read.
        /// </summary>
        public class NearbyPincodeResult
        {
            public string user_gid { get; set; }
            public int WOut_ET { get; set; }
            public int user_pincode { get; set; }
            public int W_ET { get; set; }
            public string c_code { get; set; }
            public int latitude_status { get; set; }
        }

        /// <summary>
        /// A candidate pincode with its coordinates and computed DistanceKm; NearbyPincodeResponse
        /// carries just the pincode, area and distance of such a candidate.
        /// </summary>
        public class NearbyPincode
        {
            public string Pincode { get; set; }
            public string Area { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public double DistanceKm { get; set; }
            public string PincodeH3 { get; set; }
            public string CityH3 { get; set; }
        }

        /// <summary>
        /// Address split into street, city, state, pincode and country strings.
        /// </summary>
        public class AddressParts
        {
            public string Street1 { get; set; }
            public string Street2 { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string Pincode { get; set; }
            public string Country { get; set; }
        }

        public class NearbyPincodeResponse
        {
            public string pincode { get; set; }
            public string area { get; set; }
            public double distanceKm { get; set; }
        }

        /// <summary>
        /// Gives the branch_gid of the order row whose kot_gid equals order_gid in the business
        /// schema c_code, or "" when no such row exists; the schema name goes through
        /// QuoteIdentifier while the id is bound as a parameter.
        /// </summary>
        public string getbranch(string c_code, string order_gid)
        {
            msSQL = "select branch_gid from " + QuoteIdentifier(c_code) + " .otl_trn_tkot where kot_gid = @kot_gid";
            return ScalarWithValue(msSQL, "@kot_gid", order_gid);
        }

        // The first value the statement selects, with one value given as a parameter; "" when none.
        private string ScalarWithValue(string sql, string name, string value)
        {
            // Opens a fresh connection on objdbconn's string for every call and closes it when the
            // using block ends, so callers hold no connection between statements.
            using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                command.Parameters.AddWithValue(name, value);
                // Convert.ToString maps both a missing row (null) and a NULL column (DBNull) to
                // "", so callers cannot tell those two cases apart.
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        // true when the number is a known WhatsApp contact of the shop (a free text may go to it);
        // otherwise the contact is looked up in Bird and recorded, and false asks for a template message
        public bool woscreatebirdContact(string c_code, string number, string branch_gid)
        {
            // Local check first: any row with this number in the shop's crm_smm_whatsapp table
            // returns true without an HTTP call, whatever branch_gid it was stored under.
            msSQL = "select id from " + QuoteIdentifier(c_code) + " .crm_smm_whatsapp where wvalue = @wvalue";
            if (ScalarWithValue(msSQL, "@wvalue", number) != "")
            {
                return true;
            }
            // Workspace id and access token for this shop and branch; both go into the search
            // request below.
            StoryboardAPI.Models.MdlWosOnline.OOwhatsappconfiguration whatsappcredentials_Properties = whatsappcredentials(c_code, branch_gid);

            // Search body asks the messaging service for contacts whose phonenumber identifier
            // equals number, with the number inserted into the JSON text as given.
            string arg = "{ \"identifier\": { \"key\": \"phonenumber\", \"value\": \"" + number + "\" }, \"platformAddress\": \"text\" }";
            // ServicePointManager is process-wide, so this enables TLS 1.0 to 1.2 for every later
            // outgoing connection, not only this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            var client = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
            var request = new RestRequest("/workspaces/" + whatsappcredentials_Properties.workspace_id + "/contacts/search", Method.POST);
            request.AddHeader("authorization", whatsappcredentials_Properties.access_token ?? "");
            request.AddParameter("application/json", arg, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            // Any non-OK status skips the recording step and falls through to return false.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                StoryboardAPI.Models.MdlContactResponse1 MdlContactResponse = JsonConvert.DeserializeObject<StoryboardAPI.Models.MdlContactResponse1>(response.Content);
                // A null or empty results array returns false without writing anything.
                if (!(MdlContactResponse.results?.Length > 0))
                    return false;
                // insert ignore makes a repeat of an existing key a silent no-op, so two
                // concurrent first messages to one number do not fail; the first search result's
                // id is stored with displayName 'Manager'.
                msSQL = "insert ignore into " + QuoteIdentifier(c_code) + ".crm_smm_whatsapp(id,displayName,branch_gid,wkey,wvalue,created_date )" +
                        "values(@id,'Manager',@branch_gid,'phonenumber',@wvalue,now())";
                using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
                {
                    connection.Open();
                    MySqlCommand command = new MySqlCommand(msSQL, connection);
                    command.Parameters.AddWithValue("@id", MdlContactResponse.results[0].id);
                    command.Parameters.AddWithValue("@branch_gid", branch_gid);
                    command.Parameters.AddWithValue("@wvalue", number);
                    mnResult = command.ExecuteNonQuery();
                }
            }
            // Still false right after recording, so the current message takes the template path;
            // the next call for the same number finds the row at the top and returns true.
            return false;
        }

        [HttpPost]
        [ActionName("Getclientposter")]
        public HttpResponseMessage Getclientposter(MdlWosOnline values)
        {
            try
            {
                // The query has no filter, so every row of the onboarding table becomes one poster
                // entry, whatever the request sent.
                string commondb = ConfigurationManager.AppSettings["commondb"].ToString();
                lsserver_details = objlogin.GetWosINDConnection();

                using (MySqlConnection MyConnection = new MySqlConnection(lsserver_details))
                {
                    MyConnection.Open();
                    msSQL = " select poster,bussiness_name,bussiness_category, country from " + commondb + ".otl_mst_onboardform";
                    MySqlDataAdapter objODBCDataAdapter = new MySqlDataAdapter(msSQL, MyConnection);
                    dt_datatable = new DataTable();
                    objODBCDataAdapter.Fill(dt_datatable);
                    List<mdlposterlist> li = new List<mdlposterlist>();
                    // With no rows, values.mdlposterlist keeps whatever the caller sent.
                    if (dt_datatable.Rows.Count != 0)
                    {
                        foreach (DataRow row1 in dt_datatable.Rows)
                        {
                            li.Add(new mdlposterlist
                            {
                                image = row1["poster"].ToString(),
                                category = row1["bussiness_category"].ToString(),
                                title = row1["bussiness_name"].ToString(),
                                country = row1["country"].ToString(),
                            });
                        }
                        values.mdlposterlist = li;
                    }
                    dt_datatable.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the request's values still come back with 200.
                objcmnfunctions.LogForAudit("Excception occured in Getproductgrouplist : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Getproductgrouplist.txt");

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        [HttpPost]
        [ActionName("wosagreementmetadata")]
        public HttpResponseMessage wosagreementmetadata(mdlagreement values)
        {

            try
            {
                lsserver_details = objlogin.GetWosINDConnection();
                using (MySqlConnection pConnection = new MySqlConnection(lsserver_details))
                {
                    pConnection.Open();
                    string COMMONDB = ConfigurationManager.AppSettings["commondb"].ToString();
                    // The business row found by prefix supplies the name, address and owner for
                    // the template, and its country picks the region metadata row.
                    msSQL = "select country,bussiness_name,bussiness_address,bussiness_ownername from " + COMMONDB + ".otl_mst_onboardform where bussiness_nameprefix=@c_code";
                    MySqlCommand Mycommand = new MySqlCommand(msSQL, pConnection);
                    Mycommand.Parameters.AddWithValue("@c_code", values.c_code);
                    objODBCdatareader1 = Mycommand.ExecuteReader();
                    // An unknown prefix returns values unchanged, with no status or message set.
                    if (objODBCdatareader1.Read())
                    {
                        string country = objODBCdatareader1["country"].ToString();
                        string bussiness_name = objODBCdatareader1["bussiness_name"].ToString();
                        string bussiness_address = objODBCdatareader1["bussiness_address"].ToString();
                        string bussiness_ownername = objODBCdatareader1["bussiness_ownername"].ToString();
                        // Closed before the next query because one MySqlConnection can have only
                        // one open data reader at a time.
                        objODBCdatareader1.Close();

                        msSQL = "select * from " + COMMONDB + ".otl_mst_tagreementmetadata where region=@country";
                        MySqlCommand cmd2 = new MySqlCommand(msSQL, pConnection);
                        cmd2.Parameters.AddWithValue("@country", country);
                        objODBCdatareader = cmd2.ExecuteReader();
                        if (objODBCdatareader.Read())
                        {
                            values.alais_name = objODBCdatareader["alais_name"].ToString();
                            values.company_name = objODBCdatareader["company_name"].ToString();
                            values.address = objODBCdatareader["address"].ToString();
                            values.currency = objODBCdatareader["currency"].ToString();
                            // int.Parse throws on empty or fractional text such as "12.50", which
                            // lands in the catch below with status false and message "202".
                            values.cost = int.Parse(objODBCdatareader["cost"].ToString());
                            values.tax = objODBCdatareader["tax"].ToString();
                            values.l3support_number = objODBCdatareader["l3support_number"].ToString();
                            values.l3support_mail = objODBCdatareader["l3support_mail"].ToString();
                            values.website = objODBCdatareader["website"].ToString();
                            values.login_url = objODBCdatareader["login_url"].ToString();
                            values.support_timing = objODBCdatareader["support_timing"].ToString();
                            values.logo = objODBCdatareader["logo"].ToString();

                            // The template is read through objdbconn's connection rather than
                            // pConnection, looked up by the same country as the metadata row.
                            msSQL = "select agreement_content from " + COMMONDB + ".wos_mst_tagreementtemplate where region_name='" + MySqlHelper.EscapeString(country) + "'";
                            values.agreement_content = objdbconn.GetExecuteScalar(msSQL);

                            // Only a non-null template is filled; otherwise agreement_content is
                            // returned as the lookup gave it.
                            if (values.agreement_content != null)
                            {
                                // Each {{token}} maps to a metadata, business or date value; date
                                // uses yyyy-MM-dd and month the full month name, both from the
                                // server clock and culture, e.g. 2 March gives "2024-03-02"-style
                                // text and "March".
                                Dictionary<string, string> placeholders = new Dictionary<string, string>
                        {
                                { "{{company_name}}", values.company_name },
                                { "{{alais_name}}", values.alais_name },
                                { "{{address}}", values.address },
                                { "{{currency}}", values.currency },
                                { "{{cost}}", values.cost.ToString() },
                                { "{{tax}}", values.tax},
                                { "{{l3support_number}}", values.l3support_number },
                                { "{{l3support_mail}}", values.l3support_mail},
                                { "{{website}}", values.website},
                                { "{{login_url}}", values.login_url},
                                { "{{support_timing}}", values.support_timing},
                                { "{{logo}}", values.logo},
                                { "{{bussiness_name}}", bussiness_name },
                                { "{{bussiness_address}}", bussiness_address },
                                { "{{bussiness_ownername}}", bussiness_ownername },
                                { "{{date}}", DateTime.Now.ToString("yyyy-MM-dd") },
                                { "{{month}}", DateTime.Now.ToString("MMMM") }
                        };
                                string updatedContent = values.agreement_content;
                                foreach (var placeholder in placeholders)
                                {
                                    // Replace is ordinal and case-sensitive, so "{{Cost}}" stays
                                    // untouched while "{{cost}}" with cost 4999 becomes "4999"; a
                                    // null value replaces its token with "" and tokens not in the
                                    // map stay in the text.
                                    updatedContent = updatedContent.Replace(placeholder.Key, placeholder.Value ?? "".ToString());
                                }
                                values.agreement_content = updatedContent;
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a parse error, marks the response false with message
                // "202" while keeping fields already filled.
                values.status = false;
                values.message = "202";
                objcmnfunctions.LogForAudit("Excception occured in addchannelpartner : "
                + ex.ToString(), "/WhatsAppOrders/ErrorLog/Insert/addchannelpartner.txt");
            }
            finally
            {
                if (objODBCdatareader != null)
                {
                    objODBCdatareader.Close();
                }
                if (objODBCdatareader1 != null)
                {
                    objODBCdatareader1.Close();
                }
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);

        }

        [ActionName("wosagreementsubmit")]
        [HttpPost]
        public HttpResponseMessage wosagreementsubmit()
        {
            result objdeviceresult = new result();
            try
            {

                // Multipart form data is read from the current HTTP context, which is why the
                // action takes no parameter.
                var httpRequest = HttpContext.Current.Request;
                string file_url = "";
                string c_code = httpRequest.Form["c_code"];
                string branch_gid = httpRequest.Form["branch_gid"];
                string commondb = ConfigurationManager.AppSettings["commondb"].ToString();
                // c_code becomes a folder in the blob path, so a slash, backslash or ".." is
                // refused before any upload; a null c_code passes this check.
                if (c_code != null && (c_code.IndexOfAny(new[] { '/', '\\' }) >= 0 || c_code.Contains("..")))
                {
                    objdeviceresult.status = false;
                    objdeviceresult.message = "Invalid business prefix";
                    return Request.CreateResponse(HttpStatusCode.OK, objdeviceresult);
                }
                // With no files the result goes back with its default status and no message.
                if (httpRequest.Files.Count > 0)
                {
                    var files = httpRequest.Files;
                    for (int i = 0; i < files.Count; i++)
                    {
                        var postedFile = httpRequest.Files[i];
                     
                        MemoryStream ms = new MemoryStream();
                        // The name is lower-cased, so "Signed.PDF" for c_code "abc" is stored at
                        // "detawo/Agreement//abc/signed.pdf".
                        string filename = System.IO.Path.GetFileNameWithoutExtension(postedFile.FileName).ToLower();
                        string ext = System.IO.Path.GetExtension(postedFile.FileName).ToLower();
                        string upload_filename = filename + ext;
                        var file = postedFile.InputStream;
                        file.CopyTo(ms);

                        bool isDocumentUploaded = objcmnfunctions.UploadStream(ConfigurationManager.AppSettings["blob_containername"], "detawo/Agreement//" + c_code + "/" + filename + ext, ext, ms);
                        if (isDocumentUploaded)
                        {
                            ms.Close();
                            // The URL is blob_imagepath1 + container path + file name +
                            // blob_imagepath2, followed by blob_imagepath3 to blob_imagepath8 each
                            // preceded by "&".
                            var temp = ConfigurationManager.AppSettings["blob_containername"] + "/detawo/Agreement//" + c_code + "/";
                            file_url = ConfigurationManager.AppSettings["blob_imagepath1"] + temp + filename + ext +
                                ConfigurationManager.AppSettings["blob_imagepath2"] + "&" + ConfigurationManager.AppSettings["blob_imagepath3"] + "&" + ConfigurationManager.AppSettings["blob_imagepath4"] + "&" + ConfigurationManager.AppSettings["blob_imagepath5"] + "&" + ConfigurationManager.AppSettings["blob_imagepath6"] + "&" + ConfigurationManager.AppSettings["blob_imagepath7"] + "&" + ConfigurationManager.AppSettings["blob_imagepath8"];

                        }
                        else
                        {
                            objdeviceresult.status = false;
                            objdeviceresult.message = "File Not Uploaded to blob";
                        }

                        // The database is touched only once some upload in this request has
                        // produced a URL.
                        if (file_url != "")
                        {

                            lsserver_details = objlogin.GetWosINDConnection();
                            using (MySqlConnection MyConnection4 = new MySqlConnection(lsserver_details))
                            {
                                MyConnection4.Open();
                                // Sets the agreement URL and moves Onboard_stauts to 'agreement'
                                // for the matching branch and prefix; a missing form field is
                                // bound as "" and so matches only rows holding an empty value.
                                msSQL = "update " + commondb + " .otl_mst_onboardform set agreement_url = @agreement_url,Onboard_stauts = 'agreement'  where branch_gid = @branch_gid and bussiness_nameprefix = @c_code";
                                MySqlCommand MyCommand4 = new MySqlCommand(msSQL, MyConnection4);
                                MyCommand4.Parameters.AddWithValue("@agreement_url", file_url);
                                MyCommand4.Parameters.AddWithValue("@branch_gid", branch_gid ?? "");
                                MyCommand4.Parameters.AddWithValue("@c_code", c_code ?? "");
                                mnResult = MyCommand4.ExecuteNonQuery();

                                // Success is reported only when exactly one row changed; zero or
                                // several rows leave the status as it was.
                                if (mnResult == 1)
                                {
                                    objdeviceresult.status = true;
                                    objdeviceresult.message = "KYC Updated Successfully";
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the partly filled result is still returned with 200.
                objcmnfunctions.LogForAudit("Excception occured in Agreement upload : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Agreement.txt");
            }
            return Request.CreateResponse(HttpStatusCode.OK, objdeviceresult);
        }

        [HttpPost]
        [ActionName("AgreementSend")]

        public HttpResponseMessage AgreementSend(agreement_list values)
        {

            try
            {
                string commondb = ConfigurationManager.AppSettings["commondb"].ToString();
                string onboard_branch = ConfigurationManager.AppSettings["onboard_branch"].ToString();
                string project_id = "";
                 string customer_name = "";
                 string customer_mobile = "";
                 string customer_email = "";
                 string file_url = "";
                 string file_url1 = "";
                 string smtp_user_name = "";
                 string smtp_password = "";
                 string smtp_server = "";
                int smtp_port=0;
                string version_id = "";
                string whatsapp_template_name = "";
                string header_token = "";
                string wa_template = "";

                // The connection string comes from the open server row with server_gid '1006' in
                // the controller table, with "Database=detawo;" appended to its hosting details.
                msSQL = " select concat(hosting_details,'Database=detawo;') as hosting_details  from vcxcontroller.adm_mst_tserver " +
                " where server_status='Open' and server_gid='1006'";
                objODBCDataReader = objdbconn.GetDataReader(msSQL);
                if (objODBCDataReader.Read())
                {
                    lsserver_details = objODBCDataReader["hosting_details"].ToString();
                }
                else
                {
                    // When no row is found only a log entry is written; lsserver_details keeps its
                    // earlier value and the open below may throw into the outer catch.
                    objcmnfunctions.LogForAudit("Excception occured while sending mail or whatsapp : India connection string not found in vcxcontroller ", "/WhatsAppOrders/ErrorLog/Select/Agreement.txt");
                }
                objODBCDataReader.Close();

                using (MySqlConnection pConnection = new MySqlConnection(lsserver_details))
                {
                    pConnection.Open();

                    // Country of the business, read through ExecuteScalarODBC on the same
                    // connection, with the prefix escaped into the text.
                    msSQL = "select country from " + commondb + " .otl_mst_onboardform where bussiness_nameprefix = '" + MySqlHelper.EscapeString(values.c_code ?? "") + "'";
                    string country = ExecuteScalarODBC(pConnection, msSQL);

                    // agreement_mail holds the comma-separated CC list kept in
                    // whatsapp_template_name, and agreement_body the HTML mail template kept in
                    // wa_template.
                    msSQL = "select agreement_mail,agreement_body from " + commondb + " .otl_mst_tagreementmetadata where region = @country";
                    MySqlCommand objMySql4command = new MySqlCommand(msSQL, pConnection);
                    objMySql4command.Parameters.AddWithValue("@country", country);
                    objODBCdatareader = objMySql4command.ExecuteReader();
                    if (objODBCdatareader.Read())
                    {
                        whatsapp_template_name = objODBCdatareader["agreement_mail"].ToString();
                        wa_template = objODBCdatareader["agreement_body"].ToString();
                    }
                    objODBCdatareader.Close();
                    msSQL = @"select bussiness_ownername,agreement_url,bussiness_mobilenumber,bussiness_email from " + commondb + " .otl_mst_onboardform where bussiness_nameprefix = @c_code";
                    MySqlCommand Command = new MySqlCommand(msSQL, pConnection);
                    Command.Parameters.AddWithValue("@c_code", values.c_code);
                    objODBCdatareader = Command.ExecuteReader();
                    if (objODBCdatareader.Read())
                    {
                        customer_name = objODBCdatareader["bussiness_ownername"].ToString();
                        customer_mobile = objODBCdatareader["bussiness_mobilenumber"].ToString();
                        customer_email = objODBCdatareader["bussiness_email"].ToString();
                        // file_url is the stored URL with the blob_imagepath1 prefix removed, for
                        // the WhatsApp pdf_url parameter; file_url1 keeps the full URL for the
                        // mail body.
                        file_url = objODBCdatareader["agreement_url"].ToString().Replace(ConfigurationManager.AppSettings["blob_imagepath1"].ToString(), "");
                        file_url1 = objODBCdatareader["agreement_url"].ToString();
                    }
                    objODBCdatareader.Close();

                    // SMTP settings come from the first company row, taken from columns named
                    // pop_*.
                    msSQL = " SELECT company_mail, pop_server, pop_port, pop_username, pop_password " +
                      " FROM " + commondb + ".adm_mst_tcompany";

                    MySqlCommand Command1 = new MySqlCommand(msSQL, pConnection);
                    objODBCdatareader1 = Command1.ExecuteReader();

                    if (objODBCdatareader1.Read())
                    {
                        smtp_server = objODBCdatareader1["pop_server"].ToString();
                        // A NULL pop_port makes Convert.ToInt32 throw, so nothing is sent and the
                        // outer catch logs it.
                        smtp_port = Convert.ToInt32(objODBCdatareader1["pop_port"]);
                        smtp_user_name = objODBCdatareader1["pop_username"].ToString();
                        smtp_password = objODBCdatareader1["pop_password"].ToString();
                    }

                    objODBCdatareader1.Close();
         
                    // Only {{business_owner_name}} and {{agreement_url}} are replaced in the mail
                    // body.
                    string wa_template1 = wa_template.Replace("{{business_owner_name}}", customer_name).Replace("{{agreement_url}}", file_url1);
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    MailMessage mailMessage = new MailMessage();
                    System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient();
                    string[] emailAddresses = whatsapp_template_name.Split(',');
                    mailMessage.From = new System.Net.Mail.MailAddress(smtp_user_name);
                    // An empty customer email makes MailAddress throw before sending, so the whole
                    // step ends in the outer catch.
                    mailMessage.To.Add(new MailAddress(customer_email));

                    if (!string.IsNullOrEmpty(emailAddresses[0]))
                    {
                        mailMessage.CC.Add(new System.Net.Mail.MailAddress(emailAddresses[0]));
                    }
                    if(emailAddresses.Length > 1 && !string.IsNullOrEmpty(emailAddresses[1]))
                    {
                        mailMessage.CC.Add(new System.Net.Mail.MailAddress(emailAddresses[1]));
                    }
                    
                    mailMessage.Subject = "WOS Onboarding Completed - Agreement Confirmation";
                    mailMessage.IsBodyHtml = true;
                    mailMessage.Body = wa_template1; ;
                    smtpClient.Port = smtp_port;
                    smtpClient.Host = smtp_server;
                    smtpClient.EnableSsl = true;
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Credentials = new System.Net.NetworkCredential(smtp_user_name, smtp_password);
                    smtpClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                    // Only an SmtpException sets Status false, which skips the WhatsApp message
                    // and the status update and leaves values.status as the caller sent it.
                    bool Status = false;
                    try
                    {
                        smtpClient.Send(mailMessage);
                        Status = true;
                    }
                    catch (SmtpException)
                    {
                        Status = false;
                    }
                    if (Status) {
                        // Project and version of the 'AGREEMENT PDF' template for the configured
                        // onboarding branch, read through objdbconn's connection.
                        msSQL = " select project_id,version_id from " + commondb + ".otl_trn_twhatsapptemplate where branch_gid = '" + onboard_branch + "' and template_message_purpose = 'AGREEMENT PDF'";

                        objODBCdatareader = objdbconn.GetDataReader(msSQL);


                        if (objODBCdatareader.Read())
                        {
                            project_id = objODBCdatareader["project_id"].ToString();
                            version_id = objODBCdatareader["version_id"].ToString();
                        }
                        objODBCdatareader.Close();

                        // Credentials are looked up with commondb passed as the business code and
                        // the onboarding branch as the branch.
                        OOwhatsappconfiguration objwconfig = whatsappcredentials(commondb, onboard_branch);
                        // Template message to the owner's mobile with two parameters, pdf_url and
                        // bussiness_ownername, both placed into the JSON text as they were read.
                        string output = "{\"receiver\":{\"contacts\":[{\"identifierValue\":\"" + customer_mobile + "\",\"identifierKey\":\"phonenumber\"}]},\"template\":{\"projectId\":\"" + project_id + "\",\"version\":\"" + version_id + "\",\"locale\":\"en\",\"parameters\":[{\"type\":\"string\",\"key\":\"pdf_url\",\"value\":\"" + file_url + "\"},{\"type\":\"string\",\"key\":\"bussiness_ownername\",\"value\":\"" + customer_name + "\"}]}}";
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var client1 = new RestClient(ConfigurationManager.AppSettings["messagebirdbaseurl"].ToString());
                        var request1 = new RestRequest("/workspaces/" + objwconfig.workspace_id + "/channels/" + objwconfig.channel_id + "/messages", Method.POST);
                        request1.AddHeader("authorization", objwconfig.access_token ?? "");
                        request1.AddParameter("application/json", output, ParameterType.RequestBody);
                        IRestResponse response1 = client1.Execute(request1);
                        var t1 = JsonConvert.DeserializeObject<MdlWosOnline.Results>(response1.Content);
                        // This update runs whatever the messaging service answered, moving the row
                        // from its earlier status to 'confirm'.
                        msSQL = "update " + commondb + " .otl_mst_onboardform set Onboard_stauts = 'confirm' where bussiness_nameprefix = @c_code and  branch_gid = @branch_gid";
                        MySqlCommand Command2 = new MySqlCommand(msSQL, pConnection);
                        Command2.Parameters.AddWithValue("@c_code", values.c_code);
                        Command2.Parameters.AddWithValue("@branch_gid", values.branch_gid);
                        mnResult = Command2.ExecuteNonQuery();
                        // Only when exactly one row was confirmed are the temporary products for
                        // c_code deleted and values.status set true.
                        if (mnResult == 1)
                        {
                            msSQL = "delete from " + commondb + " .pmr_tmp_tproduct where c_code = @c_code";
                            MySqlCommand Command3 = new MySqlCommand(msSQL, pConnection);
                            Command3.Parameters.AddWithValue("@c_code", values.c_code);
                            mnResult = Command3.ExecuteNonQuery();
                            values.status = true;
                        }

                    }
                        }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Excception occured while sending mail or whatsapp : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Agreement.txt");
            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        [HttpPost]
        [ActionName("checkprefix")]
        public HttpResponseMessage checkprefix(MdlWosOnline values)
        {
            try
            {
                string commondb = ConfigurationManager.AppSettings["commondb"].ToString();
                lsserver_details = objlogin.GetWosINDConnection();

                using (MySqlConnection pConnection = new MySqlConnection(lsserver_details))
                {
                    pConnection.Open();
                    // status true with message "200" when any onboarding row already has this
                    // prefix; otherwise false with "Error Occured".
                    msSQL = "select onboard_gid from " + commondb + ".otl_mst_onboardform where bussiness_nameprefix=@c_code";
                    MySqlCommand Mycommand = new MySqlCommand(msSQL, pConnection);
                    Mycommand.Parameters.AddWithValue("@c_code", values.c_code);
                    objODBCdatareader = Mycommand.ExecuteReader();
                    if (objODBCdatareader.Read())
                    {
                        values.status = true;
                        values.message = "200";
                    }
                    else
                    {
                        values.status = false;
                        values.message = "Error Occured";
                    }
                    objODBCdatareader.Close();

                }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Excception occured in Getproductgrouplist : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Getproductgrouplist.txt");

            }
            return Request.CreateResponse(HttpStatusCode.OK, values);
        }

        [HttpPost]
        [ActionName("viewmyorder")]
        public HttpResponseMessage viewmyorder(mdlreorder values)
        {
            try
            {
                try
                {
                    // Backticks wrap the schema name and any inner backtick is doubled, while
                    // kot_gid is escaped for use inside quotes.
                    string c_code = "`" + (values.c_code ?? "").Replace("`", "``") + "`";
                    string kot_gid = MySqlHelper.EscapeString(values.kot_gid ?? "");
                    msSQL = " select a.kot_tot_price,a.line_items_total,a.discount_amount," +
                            " a.kot_delivery_charges from " + c_code + ". otl_trn_tkot a where a.kot_gid='" + kot_gid + "'";
                    objOdbcDataReader = objdbconn.GetDataReader(msSQL);
                    // Totals are copied as text; when no order matches they stay as the caller
                    // sent them and the line query below still runs.
                    if (objOdbcDataReader.Read())
                    {
                        values.line_items_total = objOdbcDataReader["line_items_total"].ToString();
                        values.kot_tot_price = objOdbcDataReader["kot_tot_price"].ToString();
                        values.discount_amount = objOdbcDataReader["discount_amount"].ToString();
                        values.kot_delivery_charges = objOdbcDataReader["kot_delivery_charges"].ToString();
                    }

                    // Left joins keep an order line whose branch product or product row is
                    // missing, with its product fields read back as "".
                    msSQL = " select b.kot_product_gid,b.kot_product_price,b.product_quantity,b.product_amount,b.currency," +
                        " c.product_gid,d.product_name,d.product_image,d.product_desc from " + c_code + ". otl_trn_tkotdtl b " +
                        " left join " + c_code + ". otl_trn_branch2product c on b.kot_product_gid=c.branch2product_gid left " +
                        " join " + c_code + ". pmr_mst_tproduct d on d.product_gid=c.product_gid where b.kot_gid='" + kot_gid + "'";
                    dt_datatable = objdbconn.GetDataTable(msSQL);
                    List<reorderproduct_list> li = new List<reorderproduct_list>();
                    if (dt_datatable.Rows.Count != 0)
                    {
                        foreach (DataRow row2 in dt_datatable.Rows)
                        {
                            // A NULL product_quantity makes Convert.ToInt32 throw, which skips the
                            // list assignment and goes to the inner catch.
                            li.Add(new reorderproduct_list
                            {
                                kot_product_gid = row2["kot_product_gid"].ToString(),
                                kot_product_price = row2["kot_product_price"].ToString(),
                                p_qty = Convert.ToInt32(row2["product_quantity"]),
                                p_amount = row2["product_amount"].ToString(),
                                currencyCode = row2["currency"].ToString(),
                                product_gid = row2["product_gid"].ToString(),
                                product_name = row2["product_name"].ToString(),
                                product_image = row2["product_image"].ToString(),
                                product_desc = row2["product_desc"].ToString()
                            });

                        }
                        values.reorderproduct_list = li;
                    }
                    dt_datatable.Dispose();
                }
                catch (Exception ex)
                {
                    objcmnfunctions.LogForAudit("Excception occured in Getproductgrouplist : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Select/Getproductgrouplist.txt");
                }
            }
            finally
            {
                // The finally closes the totals reader whether the queries succeeded or were
                // caught and logged.
                if (objOdbcDataReader != null) { objOdbcDataReader.Close(); }
            }

            return Request.CreateResponse(HttpStatusCode.OK, values);
        }
     }
}
