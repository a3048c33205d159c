/*
 * Turns a stored order into outside actions: a geocoded point, a confirmation mail and a POS
 * order. Each order query embeds the schema named by c_code, quoted by QuoteSchema, and binds the
 * order's kot_gid through OrderTable. confirmmail reads the order header, its product lines and
 * the company's SMTP row, then builds an HTML summary and mails it. petpoojasaveorder and
 * eposnowsaveorder both get the order and its lines from posorder, map them to each POS's JSON
 * shape and POST it. These three methods catch any exception, log it to a file and return false
 * instead of throwing.
 */
using ems.utilities.Functions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Web.Http;
using static StoryboardAPI.Models.MdlgoogleMaps;

namespace StoryboardAPI.Controllers
{
    /// <summary>
    /// Helpers the WhatsApp ordering controllers call through objlogin: the WOS-IND connection string, an address's
    /// coordinates, the order confirmation mail and the order push to the branch's point of sale (Petpooja, EposNow).
    /// </summary>
    [RoutePrefix("api/Login")]
    [AllowAnonymous]
    public class LoginController : ApiController
    {
        /// <summary>
        /// Every method of the instance shares msSQL and rewrites it before each query, so after a
        /// call it holds only the last statement run.
        /// </summary>
        dbconn objdbconn = new dbconn();
        cmnfunctions objcmnfunctions = new cmnfunctions();
        string msSQL = string.Empty;

        /// <summary>
        /// The coordinates getlatandlong returns; both stay at their default 0 unless the geocoding
        /// call answers 200 OK.
        /// </summary>
        public class LatLng
        {
            public double Lat { get; set; }
            public double Lng { get; set; }
        }

        // The rows of an order query, its kot_gid given as the parameter @kot_gid.
        private DataTable OrderTable(string sql, string order_gid)
        {
            DataTable table = new DataTable();
            using (MySqlConnection connection = new MySqlConnection(objdbconn.GetConnectionString()))
            {
                MySqlCommand command = new MySqlCommand(sql, connection);
                // Only order_gid is bound as a parameter; callers put just the quoted schema into
                // the SQL text, and every query passed here must use the name @kot_gid.
                command.Parameters.AddWithValue("@kot_gid", order_gid);
                // Fill opens and closes the connection itself, and the using block disposes it
                // afterwards; no matching row yields an empty table, not null.
                new MySqlDataAdapter(command).Fill(table);
            }
            return table;
        }

        private static string QuoteSchema(string name)
        {
            // Wraps the name in backticks and doubles any backtick inside, so ab`c becomes
            // `ab``c`; null becomes the empty identifier ``.
            return "`" + (name ?? "").Replace("`", "``") + "`";
        }

        //*******************************WOS-IND DATABASES***************************************

        [NonAction]
        public string GetWosINDConnection()
        {
            // Reads the WosINDConn entry of the connectionStrings section; if that entry is absent
            // the indexer returns null and this line throws NullReferenceException.
            return ConfigurationManager.ConnectionStrings["WosINDConn"].ConnectionString;
        }

        //*******************************ADDRESS TO COORDINATES***************************************

        [NonAction]
        public LatLng getlatandlong(string address)
        {
            LatLng values = new LatLng();
            // The address is percent-encoded, so spaces, commas and ampersands stay inside the
            // address value; the key comes from the GoogleMapsApiKey app setting.
            string resource = "/maps/api/geocode/json?address= " + Uri.EscapeDataString(address ?? "") + " &key=" + ConfigurationManager.AppSettings["GoogleMapsApiKey"];
            // SecurityProtocol is a process-wide setting, so this also sets the protocols that
            // later outgoing connections in the application may use.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            var client = new RestClient(ConfigurationManager.AppSettings["GoogleMapsBaseURL"]);
            var request = new RestRequest(resource, Method.GET);
            IRestResponse response = client.Execute(request);
            // Only a 200 answer is parsed, and only the first result's location is read; any other
            // status returns the default 0, 0.
            if (HttpStatusCode.OK == response.StatusCode)
            {
                googlemaps googlemaps = JsonConvert.DeserializeObject<googlemaps>(response.Content);
                values.Lat = googlemaps.results[0].geometry.location.lat;
                values.Lng = googlemaps.results[0].geometry.location.lng;
            }
            return values;
        }

        //*******************************ORDER CONFIRMATION MAIL***************************************

        // Mails the confirmed order to the branch's manager_mail through the company's SMTP server (adm_mst_tcompany pop_*).
        [NonAction]
        public bool confirmmail(string c_code, string order_gid)
        {
            try
            {
                // Every query in this method embeds this quoted schema, so c_code picks the shop
                // database the order, branch, product and company rows come from.
                string schema = QuoteSchema(c_code);
                msSQL = "select a.order_id,a.order_type,a.contactperson_name,a.customer_phone,a.address,a.kot_delivery_charges,a.kot_tot_price,b.manager_mail " +
                        "from " + schema + ".otl_trn_tkot a left join " + schema + ".hrm_mst_tbranch b on a.branch_gid = b.branch_gid where a.kot_gid = @kot_gid";
                DataTable order = OrderTable(msSQL, order_gid);
                // An unknown kot_gid returns false before any line or SMTP work is done.
                if (order.Rows.Count == 0)
                    return false;
                // Only the first row is read. Because of the left join, a missing branch leaves
                // manager_mail as DBNull, which gives an empty To address; MailAddress then
                // throws, and the catch returns false.
                DataRow kot = order.Rows[0];

                msSQL = "select c.product_name,a.product_quantity,a.product_amount,a.currency from " + schema + ".otl_trn_tkotdtl a " +
                        "left join " + schema + ".otl_trn_branch2product b on a.kot_product_gid = b.branch2product_gid " +
                        "left join " + schema + ".pmr_mst_tproduct c on c.product_gid = b.product_gid where a.kot_gid = @kot_gid";
                string body = "<p>Order <b>#" + kot["order_id"] + "</b> (" + kot["order_type"] + ") is confirmed.</p>" +
                              "<table border='1' cellspacing='0' cellpadding='5'><tr><th>Product</th><th>Quantity</th><th>Amount</th></tr>";
                // Adds one table row per order line, in the order the query returns them. A line
                // with no matching branch2product or product row shows an empty product name.
                foreach (DataRow item in OrderTable(msSQL, order_gid).Rows)
                    body += "<tr><td>" + item["product_name"] + "</td><td>" + item["product_quantity"] + "</td><td>" + item["currency"] + " " + item["product_amount"] + "</td></tr>";
                // Delivery charge and total are taken from the order header as stored, not summed
                // from the lines.
                body += "</table><p>Delivery Cost: " + kot["kot_delivery_charges"] + "<br/>Total: " + kot["kot_tot_price"] + "</p>" +
                        "<p>" + kot["contactperson_name"] + "<br/>" + kot["address"] + "<br/>" + kot["customer_phone"] + "</p>";

                msSQL = "select pop_server,pop_port,pop_username,pop_password from " + schema + ".adm_mst_tcompany";
                // This query has no parameters, so it goes through objdbconn's GetDataTable. The
                // first company row supplies the server, port and account, and no row returns
                // false.
                DataTable company = objdbconn.GetDataTable(msSQL);
                if (company.Rows.Count == 0)
                    return false;
                DataRow smtp = company.Rows[0];

                // TLS as system.net/mailSettings of Web.config says; the server and the account are the company's
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    // The SMTP login name also serves as the sender address. If pop_username is
                    // not a valid mail address, MailAddress throws and the method returns false.
                    message.From = new MailAddress(smtp["pop_username"].ToString());
                    message.To.Add(new MailAddress(kot["manager_mail"].ToString()));
                    message.Subject = "Order Confirmed #" + kot["order_id"];
                    message.IsBodyHtml = true;
                    message.Body = body;
                    client.Host = smtp["pop_server"].ToString();
                    // Convert.ToInt32 throws on DBNull or a non-numeric port; like any failure
                    // here, the catch logs it and returns false.
                    client.Port = Convert.ToInt32(smtp["pop_port"]);
                    client.Credentials = new NetworkCredential(smtp["pop_username"].ToString(), smtp["pop_password"].ToString());
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Send is synchronous, so the calling request waits until the server accepts
                    // or rejects the message.
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The log gets the full exception text including the stack; callers see only
                // false.
                objcmnfunctions.LogForAudit("Exception occured while sending confirmation mail: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/Mail/confirmmail.txt");
                return false;
            }
        }

        //*******************************POINT OF SALE***************************************

        // The order with its branch's POS settings and its lines (product_code is the item's id at the POS).
        private DataTable posorder(string c_code, string order_gid, out DataTable lines)
        {
            // Both queries share the quoted schema and the kot_gid parameter. The order query also
            // brings the branch's Petpooja keys and EposNow token, so each POS sender needs only
            // this call.
            string schema = QuoteSchema(c_code);
            msSQL = "select a.*,b.branch_name,b.address1,b.waphone_number,b.pp_app_key,b.pp_app_secret,b.pp_access_token,b.pp_restid,b.eposnow_token " +
                    "from " + schema + ".otl_trn_tkot a left join " + schema + ".hrm_mst_tbranch b on a.branch_gid = b.branch_gid where a.kot_gid = @kot_gid";
            DataTable order = OrderTable(msSQL, order_gid);
            msSQL = "select c.product_code,c.product_name,a.kot_product_price,a.product_quantity,a.product_amount from " + schema + ".otl_trn_tkotdtl a " +
                    "left join " + schema + ".otl_trn_branch2product b on a.kot_product_gid = b.branch2product_gid " +
                    "left join " + schema + ".pmr_mst_tproduct c on c.product_gid = b.product_gid where a.kot_gid = @kot_gid";
            // The lines come back through the out parameter. An order without lines gives an empty
            // table, and the POS payload then carries no items.
            lines = OrderTable(msSQL, order_gid);
            return order;
        }

        // Petpooja's save order, with the branch's pp_* keys and restaurant id; true when Petpooja answers success "1".
        [NonAction]
        public bool petpoojasaveorder(string c_code, string order_gid, string order_id)
        {
            try
            {
                DataTable lines;
                DataTable order = posorder(c_code, order_gid, out lines);
                // A kot_gid with no order returns false without calling Petpooja.
                if (order.Rows.Count == 0)
                    return false;
                DataRow kot = order.Rows[0];
                string order_type = kot["order_type"].ToString();
                // created_date feeds the preorder date, the preorder time and created_on below; a
                // DBNull value makes Convert.ToDateTime throw into the catch.
                DateTime created = Convert.ToDateTime(kot["created_date"]);

                // The branch's Petpooja app key, secret and access token travel inside the JSON
                // body, not in headers.
                save_order_json values = new save_order_json();
                values.app_key = kot["pp_app_key"].ToString();
                values.app_secret = kot["pp_app_secret"].ToString();
                values.access_token = kot["pp_access_token"].ToString();
                values.orderinfo = new Orderinfo { OrderInfo = new Orderinfo1() };
                values.orderinfo.OrderInfo.Restaurant = new Restaurant { details = new Details { res_name = kot["branch_name"].ToString(), address = kot["address1"].ToString(), contact_information = kot["waphone_number"].ToString(), restID = kot["pp_restid"].ToString() } };
                values.orderinfo.OrderInfo.Customer = new Customer { details = new Details1 { name = kot["contactperson_name"].ToString(), phone = kot["customer_phone"].ToString(), email = kot["contact_email"].ToString(), address = kot["address"].ToString(), latitude = kot["latitude_to"].ToString(), longitude = kot["longitude_to"].ToString() } };
                // PICK UP maps to P, DINE-IN to D and every other type to H. For example, DELIVERY
                // becomes H with enable_delivery 1, and PICK UP becomes P with enable_delivery 0.
                // Payment is ONLINE only for ONLINE; any other method is sent as COD.
                values.orderinfo.OrderInfo.Order = new Order
                {
                    details = new Details2
                    {
                        orderID = order_id,
                        preorder_date = created.ToString("yyyy-MM-dd"),
                        preorder_time = created.ToString("HH:mm:ss"),
                        advanced_order = "N",
                        order_type = order_type == "PICK UP" ? "P" : order_type == "DINE-IN" ? "D" : "H",
                        total = kot["kot_tot_price"].ToString(),
                        discount_total = kot["discount_amount"].ToString(),
                        tax_total = "0",
                        description = kot["order_instructions"].ToString(),
                        created_on = created.ToString("yyyy-MM-dd HH:mm:ss"),
                        payment_type = kot["payment_method"].ToString() == "ONLINE" ? "ONLINE" : "COD",
                        delivery_charges = kot["kot_delivery_charges"].ToString(),
                        enable_delivery = order_type == "DELIVERY" || order_type == "CASH ON DELIVERY" ? 1 : 0,
                    }
                };
                // Each order line becomes one item whose id is the product's product_code. Prices
                // and quantities go as strings, in the form the database values print.
                values.orderinfo.OrderInfo.OrderItem = new Orderitem
                {
                    details = lines.Rows.Cast<DataRow>().Select(line => new Detail
                    {
                        id = line["product_code"].ToString(),
                        name = line["product_name"].ToString(),
                        price = line["kot_product_price"].ToString(),
                        final_price = line["product_amount"].ToString(),
                        quantity = line["product_quantity"].ToString(),
                    }).ToList()
                };
                // Tax goes as an empty list, consistent with tax_total "0" above.
                values.orderinfo.OrderInfo.Tax = new Tax { details = new List<Detail2>() };

                string jsondata = JsonConvert.SerializeObject(values);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["petpooja_saveorder_url"]);
                var request = new RestRequest(Method.POST);
                request.AddParameter("application/json", jsondata, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // A non-200 answer or a body whose success is not "1" falls through to the log
                // below, which records the request JSON and the raw response.
                saveorderresponse result = response.StatusCode == HttpStatusCode.OK ? JsonConvert.DeserializeObject<saveorderresponse>(response.Content) : null;
                if (result != null && result.success == "1")
                    return true;
                objcmnfunctions.LogForAudit("Petpooja save order failed: " + jsondata + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/POS/petpoojasaveorder.txt");
                return false;
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while sending the order to Petpooja: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/POS/petpoojasaveorder.txt");
                return false;
            }
        }

        // An EposNow transaction with the branch's eposnow_token; true when EposNow answers it with its id.
        [NonAction]
        public bool eposnowsaveorder(string c_code, string order_gid)
        {
            try
            {
                DataTable lines;
                DataTable order = posorder(c_code, order_gid, out lines);
                if (order.Rows.Count == 0)
                    return false;
                DataRow kot = order.Rows[0];
                string order_type = kot["order_type"].ToString();

                epostransactionorder values = new epostransactionorder();
                values.DateTime = Convert.ToDateTime(kot["created_date"]);
                values.StatusId = 1;
                // DINE-IN maps to 0, PICK UP to 1 and any other type to 2, so DELIVERY and CASH ON
                // DELIVERY both send 2.
                values.ServiceType = order_type == "DINE-IN" ? 0 : order_type == "PICK UP" ? 1 : 2;
                // The invariant culture makes a decimal point parse the same on any server locale.
                // A DBNull total throws into the catch, while a DBNull discount becomes 0 on the
                // next line.
                values.TotalAmount = Convert.ToSingle(kot["kot_tot_price"], CultureInfo.InvariantCulture);
                values.DiscountValue = kot["discount_amount"] == DBNull.Value ? 0 : Convert.ToSingle(kot["discount_amount"], CultureInfo.InvariantCulture);
                values.ReferenceCode = kot["order_id"].ToString();
                // A product_code that is not an integer is sent as ProductId 0 instead of failing
                // the order; for example, A12 gives 0.
                values.TransactionItems = lines.Rows.Cast<DataRow>().Select(line => new Transactionitem
                {
                    ProductId = int.TryParse(line["product_code"].ToString(), out int product_id) ? product_id : 0,
                    UnitPrice = Convert.ToSingle(line["kot_product_price"], CultureInfo.InvariantCulture),
                    Quantity = Convert.ToInt32(line["product_quantity"]),
                    Notes = line["product_name"].ToString(),
                }).ToArray();
                // One tender pays the whole total, typed with payment_method as stored.
                values.Tenders = new[] { new Tender { Amount = values.TotalAmount, Type = kot["payment_method"].ToString() } };

                string jsondata = JsonConvert.SerializeObject(values);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var client = new RestClient(ConfigurationManager.AppSettings["eposnow_url"]);
                var request = new RestRequest("/api/v4/Transaction", Method.POST);
                // eposnow_token is placed after Basic exactly as stored; no encoding is applied
                // here.
                request.AddHeader("Authorization", "Basic " + kot["eposnow_token"]);
                request.AddParameter("application/json", jsondata, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // IsSuccessful accepts any 2xx answer. The order counts as saved only when the
                // returned object carries a non-zero Id.
                epostransactionorder result = response.IsSuccessful ? JsonConvert.DeserializeObject<epostransactionorder>(response.Content) : null;
                if (result != null && result.Id != 0)
                    return true;
                objcmnfunctions.LogForAudit("EposNow transaction failed: " + jsondata + " Error: " + response.Content, "/WhatsAppOrders/ErrorLog/POS/eposnowsaveorder.txt");
                return false;
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("Exception occured while sending the order to EposNow: " + ex.ToString(), "/WhatsAppOrders/ErrorLog/POS/eposnowsaveorder.txt");
                return false;
            }
        }
    }
}
