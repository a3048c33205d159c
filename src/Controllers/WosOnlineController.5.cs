/*
 * Imports products from a spreadsheet into one company's schema, and records that company's bank
 * and manager details during onboarding. Each step moves the company's row in a shared onboarding
 * table to 'product' or 'bank'. The import loads existing product codes and names, units, groups
 * and taxes once, then walks the sheet row by row. It creates missing groups, units and taxes
 * through the CreateNew helpers and sends the queued product, branch-link and tax-mapping rows as
 * three multi-row inserts at the end. The code shares the controller's msSQL, mnResult and reader
 * fields, so each reader is closed before another query reuses it.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StoryboardAPI.Models;
using StoryboardAPI.Models.MdlWosOnline;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using static StoryboardAPI.Models.MdlWosOnline.MdlWosOnline;
using static System.Net.Mime.MediaTypeNames;
using static System.Net.WebRequestMethods;

namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        // Imports products from an Excel sheet into the given company's catalogue
        public void ImportExcelThread(string filePath, string c_code)
        {
            // The lookups below are loaded once, before the loop. When a row names a missing
            // group, unit or tax, the new gid is written back into its dictionary, so a later row
            // with the same name reuses it instead of creating a second record.
            try
            {
                // 1. Optimize: Load DB Data into Dictionaries ONCE (Reduces SQL calls)
                string schema = QuoteSchema(c_code);

                // Products (Code & Name) - Load all to avoid repeated SQL calls per row
                var existingProducts = objdbconn.GetDataTable($"select product_code from {schema}.pmr_mst_tproduct")
                                          .AsEnumerable().Select(r => r["product_code"].ToString()).ToHashSet();
                // Codes and names are checked as two separate sets, and neither is refreshed as
                // rows are queued, so both reflect the catalogue as it was before this import. The
                // unit, group and tax maps group rows by name and keep the first gid, so a name
                // stored twice does not make ToDictionary throw.
                var existingProductNames = objdbconn.GetDataTable($"select product_name from {schema}.pmr_mst_tproduct")
                                          .AsEnumerable().Select(r => r["product_name"].ToString()).ToHashSet();

                // UOMs
                var uoms = objdbconn.GetDataTable($"select productuom_name, productuom_gid from {schema}.pmr_mst_tproductuom")
                           .AsEnumerable().GroupBy(r => r["productuom_name"].ToString()).ToDictionary(g => g.Key, g => g.First()["productuom_gid"].ToString());

                // Product Groups
                var productGroups = objdbconn.GetDataTable($"select productgroup_name, productgroup_gid from {schema}.pmr_mst_tproductgroup")
               .AsEnumerable().GroupBy(r => r["productgroup_name"].ToString()).ToDictionary(g => g.Key, g => g.First()["productgroup_gid"].ToString());

                // Taxes
                var taxes = objdbconn.GetDataTable($"select tax_name, tax_gid from {schema}.acp_mst_ttax")
                           .AsEnumerable().GroupBy(r => r["tax_name"].ToString()).ToDictionary(g => g.Key, g => g.First()["tax_gid"].ToString());

                // Get Product Images in one connection
                lsserver_details = objlogin.GetWosINDConnection();
                // Image URLs are read from another database through the WosIND connection string.
                // This connection stays open for the whole import and is reused at the end for the
                // onboarding status update.
                using (MySqlConnection con1 = new MySqlConnection(lsserver_details))
                {
                    con1.Open();
                    string productImageSql = @"
                                  SELECT productdtl_name, image_url
                                  FROM detawo.otl_mst_tproductimagedtl";

                    var productImageAdapter = new MySqlDataAdapter(productImageSql, con1);
                    DataTable productImageDt = new DataTable();
                    // Rows are grouped by NormalizeName of the product detail name, so all URLs
                    // stored under names that normalize alike end up in one list, which
                    // FindProductImage receives.
                    productImageAdapter.Fill(productImageDt);

                    // Group images by product name (normalized)
                    var productImagesDict = productImageDt.AsEnumerable()
                        .GroupBy(r => NormalizeName(r["productdtl_name"].ToString()))
                        .ToDictionary(g => g.Key, g => g.Select(r => r["image_url"].ToString()).ToList());

                    // Prepare Batch Lists
                    var insertValues = new List<string>();
                    // Each list holds one parenthesised VALUES tuple per queued row. After the
                    // loop, each list is joined with commas into a single insert.
                    var taxInserts = new List<string>();
                    var branch2productInserts = new List<string>();
                    // the sheet's text goes into the batch inserts as their parameters
                    var productParameters = new List<MySqlParameter>();
                    // Each parameter list belongs to one batch statement, so the product and
                    // branch-link tuples can both use @price and @weight with the same row suffix
                    // without clashing.
                    var taxParameters = new List<MySqlParameter>();
                    var branch2productParameters = new List<MySqlParameter>();
                    // The branch gid comes from configuration, not the sheet, so every imported
                    // product is linked to that one branch. The same value selects the onboarding
                    // row updated at the end.
                    string branch = ConfigurationManager.AppSettings["branch_value"];
                    using (var package = new OfficeOpenXml.ExcelPackage(new FileInfo(filePath)))
                    {
                        // A workbook without a sheet named Sheet1, or a sheet with no cells,
                        // leaves worksheet or its Dimension null. The exception that follows lands
                        // in the catch below.
                        var worksheet = package.Workbook.Worksheets["Sheet1"];
                        int rows = worksheet.Dimension.Rows;

                        // Row 1 is treated as a header and data starts at row 2; columns 2 and 10
                        // are never read.
                        for (int row = 2; row <= rows; row++)
                        {
                            string category = worksheet.Cells[row, 1].Text.Trim();
                            string productCode = worksheet.Cells[row, 3].Text.Trim();
                            string productName = worksheet.Cells[row, 4].Text.Trim();
                            string productDesc = worksheet.Cells[row, 5].Text.Trim();
                            string uomName = worksheet.Cells[row, 6].Text.Trim();
                            string weight = worksheet.Cells[row, 7].Text.Trim();
                            string currency = worksheet.Cells[row, 8].Text.Trim();
                            string price = worksheet.Cells[row, 9].Text.Trim();
                            string taxgid = worksheet.Cells[row, 11].Text.Trim();
                            string taxgid2 = worksheet.Cells[row, 12].Text.Trim();
                            // A blank weight cell becomes "0". The emptiness test looks at the
                            // untrimmed text, so a cell holding only spaces yields an empty string
                            // instead.
                            string productWeight = string.IsNullOrEmpty(worksheet.Cells[row, 13].Text) ? "0" : worksheet.Cells[row, 13].Text.Trim();
                            // Rows without a product name are skipped before any lookup runs or
                            // any gid is generated.
                            if (string.IsNullOrEmpty(productName)) continue;
                            // A row is dropped when either its code or its name already exists in
                            // the catalogue.
                            if (existingProducts.Contains(productCode) || existingProductNames.Contains(productName)) continue;

                            // Get Product Image (Already loaded above)
                            string productImage = FindProductImage(productName, productImagesDict);



                            // Check Group
                            string productGroupGid = productGroups.ContainsKey(category)
                                ? productGroups[category]
                                : (productGroups[category] = CreateNewProductGroup(category, c_code));

                            // Groups and units follow the same pattern. A hit returns the cached
                            // gid; a miss calls the helper, which checks the table again by name
                            // and inserts only if needed. The assignment stores the result, so the
                            // next row with that name hits the cache.
                            string productUomGid = uoms.ContainsKey(uomName)
                                ? uoms[uomName]
                                : (uoms[uomName] = CreateNewUOM(uomName, c_code));

                            // Two gids are drawn per row: PPTM for the product itself and BPRO for
                            // its branch-link row.
                            string productGid = objcmnfunctions.GetMasterGID("PPTM", c_code);
                            string productgid = objcmnfunctions.GetMasterGID("BPRO", c_code);
                            // The current PPTM sequence value for the latest financial year drives
                            // the readable codes. With 45 stored, product_code becomes PC0045, and
                            // a blank sheet code becomes P0045.
                            string lastseq = objdbconn.GetExecuteScalar($"select sequence_curval from {schema}.adm_mst_tsequence where sequence_code ='PPTM' order by finyear desc limit 1");
                            string product_code = "PC00" + lastseq;
                            if (string.IsNullOrEmpty(productCode)) productCode = "P00" + lastseq;
                            // Both tax columns resolve through the taxes map using the whole cell
                            // text. A miss goes to CreateNewTax, which inserts a tax with that
                            // name when the table has none. A blank cell is looked up the same
                            // way, under the empty name.
                            string taxGid = taxes.ContainsKey(taxgid)
                                ? taxes[taxgid]
                                : (taxes[taxgid] = CreateNewTax(taxgid, c_code));
                            string taxGid2 = taxes.ContainsKey(taxgid2)
                                ? taxes[taxgid2]
                                : (taxes[taxgid2] = CreateNewTax(taxgid2, c_code));
                            // Values are positional against the bulk insert's column list. The
                            // sheet's code goes to customerproduct_code and the generated PC code
                            // to product_code. Sheet column 8 lands in cost_price, column 7 in
                            // mrp_price and column 9 in strike_price. Gids, type, status, user and
                            // timestamp are written as literals.
                            insertValues.Add($@"('{productGid}','{productGroupGid}','{productUomGid}',@code{row},
                        @desc{row},'{product_code}',
                        @name{row},'Tradable Goods','PG003',
                        @productweight{row},'1',@currency{row},@weight{row},@price{row},'{taxGid}','{taxGid2}',
                        '','','U1',@image{row},
                        '{DateTime.Now:yyyy-MM-dd HH:mm:ss}')");
                            // Parameter names carry the row number, so @name5 and @name6 stay
                            // distinct inside the one combined statement. Skipped rows leave gaps
                            // in the numbering.
                            productParameters.AddRange(new[] { new MySqlParameter("@code" + row, productCode), new MySqlParameter("@desc" + row, productDesc), new MySqlParameter("@name" + row, productName),
                                new MySqlParameter("@productweight" + row, productWeight), new MySqlParameter("@currency" + row, currency), new MySqlParameter("@weight" + row, weight),
                                new MySqlParameter("@price" + row, price), new MySqlParameter("@image" + row, productImage) });

                            // Prepare for 4. Add to otl_trn_branch2product
                            branch2productInserts.Add($@"(
                            '{productgid}',
                            '{branch}',
                            '{productGid}',
                            @price{row},
                            'U1',
                            '{DateTime.Now:yyyy-MM-dd HH:mm:ss}',
                            'null',
                            'Y',
                            @weight{row},
                            'Y')");
                            // The 'null' in the tuple above is a four-letter string, not SQL NULL.
                            // cost_price takes the price parameter and whatsapp_price takes the
                            // weight.
                            branch2productParameters.AddRange(new[] { new MySqlParameter("@price" + row, price), new MySqlParameter("@weight" + row, weight) });
                            // Add Product Taxes (looking up by name first)
                            if (!string.IsNullOrEmpty(taxgid))
                            {
                                // Split the input taxgid (handling potential comma-separated values from Excel)
                                string[] taxValues = taxgid.Split(',');
                                // Each comma-separated piece is looked up directly in the database
                                // without trimming, so "A, B" searches for " B" with its leading
                                // space. Reassigning taxGid here does not change the product tuple
                                // already queued.
                                foreach (var val in taxValues)
                                {
                                    // Step 1: Look up the actual GID from the Name (tax_name)
                                    taxGid = objdbconn.GetExecuteScalar($"SELECT tax_gid FROM {schema}.acp_mst_ttax WHERE tax_name = @tax_name", new MySqlParameter("@tax_name", val));

                                    if (!string.IsNullOrEmpty(taxGid))
                                    {
                                        // Step 2: Fetch segment and percentage details for this specific Tax GID
                                        DataTable taxDetails = objdbconn.GetDataTable($@"
                                            SELECT taxsegment_gid, tax_prefix, percentage 
                                            FROM {schema}.acp_mst_ttax 
                                            WHERE tax_gid = '{taxGid}' AND reference_type = 'Customer'");

                                        // Only taxes whose reference_type is 'Customer' produce a
                                        // mapping, and only their first row is used. CreateNewTax
                                        // writes that type, so taxes created earlier in this
                                        // import qualify.
                                        if (taxDetails.Rows.Count > 0)
                                        {
                                            DataRow detailRow = taxDetails.Rows[0];
                                            string taxSegmentGid = detailRow["taxsegment_gid"].ToString();
                                            string taxPrefix = detailRow["tax_prefix"].ToString();
                                            string percentage = detailRow["percentage"].ToString();

                                            // Step 3: Generate new mapping ID and Insert
                                            string mappingId = objcmnfunctions.GetMasterGID_SP("TS2P");
                                            // The tuple passes the tax's prefix into tax_name
                                            // through a parameter and copies the percentage text
                                            // unchanged; its date carries no time part.
                                            string taxInsert = $@"('{mappingId}', '{taxSegmentGid}', '{taxGid}',
                                                   @taxprefix{taxInserts.Count}, '{percentage}', '{productGid}', 'U1', '{DateTime.Now:yyyy-MM-dd}')";
                                            // The parameter suffix is read from taxInserts.Count
                                            // before the tuple is added, so it matches the
                                            // placeholder built above. The first mapping uses
                                            // @taxprefix0, and the count then becomes 1.
                                            taxParameters.Add(new MySqlParameter("@taxprefix" + taxInserts.Count, taxPrefix));
                                            taxInserts.Add(taxInsert);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // 3. Execute Batch Inserts
                    if (insertValues.Count > 0)
                    {
                        // Products are inserted before branch links and tax mappings, which carry
                        // these product gids. The three statements run separately through
                        // objdbconn, so a failure in a later one leaves the earlier rows in place.
                        string bulkProductSQL = $@"INSERT INTO {schema}.pmr_mst_tproduct (
                                        product_gid, productgroup_gid, productuom_gid,
                                        customerproduct_code, product_desc, product_code,
                                        product_name, producttype_name, producttype_gid,
                                        product_weight, status, cost_price, mrp_price,strike_price,
                                        tax_gid,tax_gid1, serial_flag, serialtracking_flag,
                                        created_by, product_image, created_date
                                    ) VALUES {string.Join(",", insertValues)}";

                        objdbconn.ExecuteNonQuerySQL(bulkProductSQL, productParameters.ToArray());
                    }
                    // Each batch is skipped when nothing was queued for it, for example when every
                    // row already existed.
                    if (branch2productInserts.Count > 0)
                    {
                        string bulkBranch2ProductSQL = $@"
                                INSERT INTO {schema}.otl_trn_branch2product (
                                    branch2product_gid,
                                    branch_gid,
                                    product_gid,
                                    cost_price,
                                    created_by,
                                    created_date,
                                    whatsapp_id,
                                    whatsappstock_status,
                                    whatsapp_price,
                                    Website_flag
                                )
                                VALUES {string.Join(",", branch2productInserts)}";

                        mnResult = objdbconn.ExecuteNonQuerySQL(bulkBranch2ProductSQL, branch2productParameters.ToArray());
                    }


                    if (taxInserts.Count > 0)
                    {
                        string bulkTaxSQL = $@"
                        INSERT INTO {schema}.acp_mst_ttaxsegment2product (
                            taxsegment2product_gid, taxsegment_gid, tax_gid,
                            tax_name, tax_percentage, product_gid,
                            created_by, created_date
                        ) VALUES " + string.Join(",", taxInserts);

                        objdbconn.ExecuteNonQuerySQL(bulkTaxSQL, taxParameters.ToArray());
                    }
                    // The onboarding row is marked 'product' on the image connection once the
                    // batches have run, even when no rows were imported. It is matched by the
                    // company code and the configured branch.
                    string commondb = System.Configuration.ConfigurationManager.AppSettings["commondb"];

                    msSQL = "update " + commondb + ".otl_mst_onboardform set Onboard_stauts ='product' " +
                              "where bussiness_nameprefix =@bussiness_nameprefix and branch_gid=@branch_gid";
                    MySqlCommand objCommand = new MySqlCommand(msSQL, con1);
                    objCommand.Parameters.AddWithValue("bussiness_nameprefix", c_code ?? "");
                    objCommand.Parameters.AddWithValue("branch_gid", branch ?? "");
                    mnResult1 = objCommand.ExecuteNonQuery();

                }

                objcmnfunctions.LogForAudit($"[{DateTime.Now}] Excel import completed successfully", "Log/Wos/ImportExcelSuccess.txt");
            }
            catch (Exception ex)
            {
                // Any exception ends the import here and is only logged. The method returns
                // nothing, so the caller is not told, and batches already executed stay written.
                objcmnfunctions.LogForAudit($"[{DateTime.Now}] Excel import failed: {ex}", "ErrorLog/Wos/ImportProductError.txt");
            }
        }
        /// <summary>
        /// Returns the gid of the group with this name, inserting one if none exists. A blank or
        /// whitespace name is stored as "General". If the PPGM sequence value read is 7, the new
        /// group's code is PGC007.
        /// </summary>
        private string CreateNewProductGroup(string groupName, string c_code)
        {
            if (string.IsNullOrWhiteSpace(groupName))
            {
                groupName = "General";
            }

            msSQL = "select productgroup_gid from " + QuoteSchema(c_code) + ".pmr_mst_tproductgroup where productgroup_name=@productgroup_name";
            // The import's dictionary is keyed by the sheet text, so this database check also
            // finds a group already stored under the substituted "General" name.
            objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@productgroup_name", groupName));

            if (objODBCdatareader.Read())
            {
                string result = objODBCdatareader["productgroup_gid"].ToString();
                // The shared reader is closed on both paths before any further query runs through
                // objdbconn.
                objODBCdatareader.Close();
                return result;
            }
            else
            {
                objODBCdatareader.Close();
                string gid = objcmnfunctions.GetMasterGID("PPGM", c_code);
                string invoiceCode = objdbconn.GetExecuteScalar($"select sequence_curval from {QuoteSchema(c_code)}.adm_mst_tsequence where sequence_code ='PPGM' order by finyear desc limit 0,1");
                string productgroupcode = "PGC00" + invoiceCode;
                string insertSQL = $@"insert into {QuoteSchema(c_code)}.pmr_mst_tproductgroup (productgroup_gid, productgroup_code, productgroup_name) values ('{gid}', '{productgroupcode}', @productgroup_name)";
                mnResult =  objdbconn.ExecuteNonQuerySQL(insertSQL, new MySqlParameter("@productgroup_name", groupName));
                return gid;
            }
        }
        /// <summary>
        /// Returns a tax gid by name, inserting a 'Customer' tax when none matches. The new tax
        /// reuses whichever tax segment the table returns first, and a 'General' segment is created
        /// when that query comes back empty.
        /// </summary>
        private string CreateNewTax(string taxname, string c_code)
        {
            // Always look up tax by name, not by gid
            msSQL = "select tax_gid from " + QuoteSchema(c_code) + ".acp_mst_ttax where tax_name=@tax_name";
            objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@tax_name", taxname));

            if (objODBCdatareader.Read())
            {
                string result = objODBCdatareader["tax_gid"].ToString();
                objODBCdatareader.Close();
                return result;
            }
            else
            {
                objODBCdatareader.Close();
                string gid = objcmnfunctions.GetMasterGID("STXM", c_code);
                string taxsegmentgid = objdbconn.GetExecuteScalar($"select taxsegment_gid from {QuoteSchema(c_code)}.acp_mst_ttaxsegment limit 1");
                if(taxsegmentgid == "")
                {
                    taxsegmentgid = objcmnfunctions.GetMasterGID("TXSG", c_code);
                    msSQL = $" insert into {QuoteSchema(c_code)}.acp_mst_ttaxsegment( taxsegment_gid, taxsegment_code, taxsegment_name, taxsegment_description, reference_type, active_flag, created_by,  created_date) " +
        $"values('" + taxsegmentgid + "','General','General','General','Customer','Y','U1','" + System.DateTime.Now.ToString("yyyy-MM-dd") + "')";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                }
                // the rate is the first number of the name ("GST 2.5%" is 2.5), none is 0
                var rate = System.Text.RegularExpressions.Regex.Match(taxname, @"\d+(\.\d+)?");
                string percent = rate.Success ? rate.Value : "0";
                // The name fills tax_prefix, tax_name and gl_code through one parameter. A name
                // with no digits, such as "VAT", gets percentage 0.
                string insertSQL = $@"insert into {QuoteSchema(c_code)}.acp_mst_ttax (tax_gid, taxsegment_gid, tax_prefix,percentage,reference_type,active_flag,tax_name,gl_code) " +
                                  $"values ('{gid}', '{taxsegmentgid}', @tax_name,'{percent}','Customer','Y',@tax_name,@tax_name)";
                mnResult = objdbconn.ExecuteNonQuerySQL(insertSQL, new MySqlParameter("@tax_name", taxname));
                return gid;
            }
        }

        /// <summary>
        /// Uses the same lookup-or-insert pattern for units. If the PPMM sequence value read is 12,
        /// the new unit's code is PU00012, and every new unit gets the same fixed unit class gid.
        /// </summary>
        private string CreateNewUOM(string uomName, string c_code)
        {
            msSQL = "select productuom_gid from " + QuoteSchema(c_code) + ".pmr_mst_Tproductuom where productuom_name=@productuom_name";
            objODBCdatareader = objdbconn.GetDataReader(msSQL, new MySqlParameter("@productuom_name", uomName));

            if (objODBCdatareader.Read())
            {
                string result = objODBCdatareader["productuom_gid"].ToString();
                objODBCdatareader.Close();
                return result;
            }
            else
            {
                objODBCdatareader.Close();
                string gid = objcmnfunctions.GetMasterGID("PPMM", c_code);
                string invoiceCode = objdbconn.GetExecuteScalar($"select sequence_curval from {QuoteSchema(c_code)}.adm_mst_tsequence where sequence_code ='PPMM' order by finyear desc limit 0,1");
                string productuomcode = "PU000" + invoiceCode;
                string insertSQL = $@"insert into {QuoteSchema(c_code)}.pmr_mst_tproductuom (productuom_gid, productuom_code, productuom_name, productuomclass_gid) values ('{gid}', '{productuomcode}', @productuom_name, 'PUCM2406123')";
                mnResult = objdbconn.ExecuteNonQuerySQL(insertSQL, new MySqlParameter("@productuom_name", uomName));
                return gid;
            }
        }

        /// <summary>
        /// Null becomes the empty string. Other text has quotes and backslashes escaped by
        /// MySqlHelper so it can sit inside a single-quoted SQL literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Wraps a schema name in backticks and doubles any backtick inside it, so ab`c becomes
        /// `ab``c`. Null becomes an empty quoted name.
        /// </summary>
        private static string QuoteSchema(string name)
        {
            return "`" + (name ?? "").Replace("`", "``") + "`";
        }
        #region POST:bank details
        /// <summary>
        /// Records payment details for a branch in one of three ways, chosen by exact,
        /// case-sensitive matches. STRIPE with an existing account stores the gateway and key on
        /// the onboarding row. STRIPE with "no", and every other combination, insert a payment-link
        /// account row. All three mark the onboarding row 'bank'.
        /// </summary>
        [HttpPost]
        [ActionName("bankdtladd")]
        public HttpResponseMessage bankdtladd(mdlbankdtl_list values)
        {
            try
            {
                if (values.payment_gateway == "STRIPE" && values.stripe_account_available == "yes")
                {
                    lsserver_details = objlogin.GetWosINDConnection();
                    using (MySqlConnection con1 = new MySqlConnection(lsserver_details))
                    {
                        con1.Open();
                        string commondb = System.Configuration.ConfigurationManager.AppSettings["commondb"];
                        // The Stripe secret key is stored in key1 of the onboarding row in the
                        // common database, not in the company schema.
                        msSQL = "update " + commondb + ".otl_mst_onboardform set Onboard_stauts ='bank',payment_gateway=@payment_gateway,key1=@key1 where bussiness_nameprefix =@bussiness_nameprefix and branch_gid=@branch_gid";
                        MySqlCommand objCommand = new MySqlCommand(msSQL, con1);
                        objCommand.Parameters.AddWithValue("payment_gateway", values.payment_gateway ?? "");
                        objCommand.Parameters.AddWithValue("key1", values.stripe_secret_key ?? "");
                        objCommand.Parameters.AddWithValue("bussiness_nameprefix", values.c_code ?? "");
                        objCommand.Parameters.AddWithValue("branch_gid", values.branch_gid ?? "");
                        mnResult = objCommand.ExecuteNonQuery();
                        // Success means exactly one onboarding row was updated. No match, or
                        // several matches, reports an error while still answering 200.
                        if (mnResult == 1)
                        {
                            values.message = "Bank Details Added";
                            values.status = true;
                        }
                        else
                        {
                            values.message = "Error occurred while Adding Bank Details!";
                            values.status = false;
                        }
                    }
                }
                else if (values.payment_gateway == "STRIPE" && values.stripe_account_available == "no")
                {
                    // Branch name and address are copied into values only when the branch exists,
                    // and they are returned in the response.
                    msSQL = "select branch_name,address1 from " + QuoteSchema(values.c_code) + ".hrm_mst_tbranch where branch_gid='" + EscapeSql(values.branch_gid) + "'";
                    objOdbcDataReader = objdbconn.GetDataReader(msSQL);
                    if (objOdbcDataReader.Read())
                    {
                        values.branch_name = objOdbcDataReader["branch_name"].ToString();
                        values.branch_address = objOdbcDataReader["address1"].ToString();
                    }
                    objOdbcDataReader.Close();

                    // acc_type is always 'All' and created_by 'U1'. The same statement is repeated
                    // in the last branch.
                    msSQL = "Insert into " + QuoteSchema(values.c_code) + ".otl_trn_paymentlinkaccounts (branch_gid,name,email,phone_no,acc_type,bank_name,bank_branch,account_no,ifsc_code,created_by,created_date) " +
                            " values('" + EscapeSql(values.branch_gid) + "','" + EscapeSql(values.name) + "','" + EscapeSql(values.email) + "','" + EscapeSql(values.phone_no) + "','All','" + EscapeSql(values.bank_name) + "','" + EscapeSql(values.bank_branch) + "','" + EscapeSql(values.account_no) + "','" + EscapeSql(values.ifsc_code) + "','U1','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        values.message = "Bank Details Added";
                        values.status = true;
                    }
                    else
                    {
                        values.message = "Error occurred while Adding Bank Details!";
                        values.status = false;
                    }
                    // The status is set to 'bank' whatever the insert returned, so the message
                    // above reflects only the payment-link insert.
                    lsserver_details = objlogin.GetWosINDConnection();
                    using (MySqlConnection con1 = new MySqlConnection(lsserver_details))
                    {
                        con1.Open();
                        string commondb = System.Configuration.ConfigurationManager.AppSettings["commondb"];
                        msSQL = "update " + commondb + ".otl_mst_onboardform set Onboard_stauts ='bank' where bussiness_nameprefix =@bussiness_nameprefix and branch_gid=@branch_gid";
                        MySqlCommand objCommand = new MySqlCommand(msSQL, con1);
                        objCommand.Parameters.AddWithValue("bussiness_nameprefix", values.c_code ?? "");
                        objCommand.Parameters.AddWithValue("branch_gid", values.branch_gid ?? "");
                        mnResult = objCommand.ExecuteNonQuery();
                    }

                }
                else
                {
                    msSQL = "select branch_name,address1 from " + QuoteSchema(values.c_code) + ".hrm_mst_tbranch where branch_gid='" + EscapeSql(values.branch_gid) + "'";
                    objOdbcDataReader = objdbconn.GetDataReader(msSQL);

                    if (objOdbcDataReader.Read())
                    {
                        values.branch_name = objOdbcDataReader["branch_name"].ToString();
                        values.branch_address = objOdbcDataReader["address1"].ToString();
                    }
                    objOdbcDataReader.Close();

                    // Split address into components
                    var parts = SplitAddress(values.branch_address);

                    string street1 = parts.Street1;
                    string street2 = parts.Street2;
                    string city = parts.City;
                    string state = parts.State; // Fixed state
                    string pincode = parts.Pincode;
                    string country = parts.Country;   // Always IN

                    // The address split and the gateway key lookup run before the insert. An
                    // exception from either reaches the catch and skips both the insert and the
                    // status update.
                    var paymentGatewayKeys = onlineorderpaymentgateway(values.c_code, values.branch_gid);
                    msSQL = "Insert into " + QuoteSchema(values.c_code) + ".otl_trn_paymentlinkaccounts (branch_gid,name,email,phone_no,acc_type,bank_name,bank_branch,account_no,ifsc_code,created_by,created_date) " +
                            " values('" + EscapeSql(values.branch_gid) + "','" + EscapeSql(values.name) + "','" + EscapeSql(values.email) + "','" + EscapeSql(values.phone_no) + "','All','" + EscapeSql(values.bank_name) + "','" + EscapeSql(values.bank_branch) + "','" + EscapeSql(values.account_no) + "','" + EscapeSql(values.ifsc_code) + "','U1','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                    if (mnResult == 1)
                    {
                        values.message = "Bank Details Added";
                        values.status = true;
                    }
                    else
                    {
                        values.message = "Error occurred while Adding Bank Details!";
                        values.status = false;
                    }
                    lsserver_details = objlogin.GetWosINDConnection();
                    using (MySqlConnection con1 = new MySqlConnection(lsserver_details))
                    {
                        con1.Open();
                        string commondb = System.Configuration.ConfigurationManager.AppSettings["commondb"];
                        msSQL = "update " + commondb + ".otl_mst_onboardform set Onboard_stauts ='bank' where bussiness_nameprefix =@bussiness_nameprefix and branch_gid=@branch_gid";
                        MySqlCommand objCommand = new MySqlCommand(msSQL, con1);
                        objCommand.Parameters.AddWithValue("bussiness_nameprefix", values.c_code ?? "");
                        objCommand.Parameters.AddWithValue("branch_gid", values.branch_gid ?? "");
                        mnResult = objCommand.ExecuteNonQuery();
                    }
                }
                // Outcome flags travel inside values with status 200. Only an exception produces a
                // 500 with a fixed message.
                return Request.CreateResponse(HttpStatusCode.OK, values);
            }
            catch (Exception ex)
            {
                // Exception Log  
                objcmnfunctions.LogForAudit("Excception occured in postbankdtl : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/BankDetails/postbankdtl.txt");
                return Request.CreateResponse(HttpStatusCode.InternalServerError, "Exception occurred while Adding Bank Details!");
            }
        }
        /// <summary>
        /// Splits an address into parts. The first standalone six-digit number becomes the pincode.
        /// Every such number, with any dashes or spaces before it, is removed, and the rest is
        /// split on commas with blanks dropped. "12 Main Rd, Anna Nagar, Chennai - 600040" gives
        /// Street1 "12 Main Rd", Street2 "Anna Nagar", City "Chennai" and pincode 600040.
        /// </summary>
        public AddressParts SplitAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return new AddressParts();

            // Extract pincode (6 digits)
            var pinMatch = System.Text.RegularExpressions.Regex.Match(address, @"\b\d{6}\b");
            string pincode = pinMatch.Success ? pinMatch.Value : "";

            // Remove pincode from address
            string withoutPin = System.Text.RegularExpressions.Regex.Replace(address, @"[-\s]*\b\d{6}\b", "").Trim();

            // Split remaining address by commas
            var parts = withoutPin.Split(',')
                                  .Select(p => p.Trim())
                                  .Where(p => p.Length > 0)
                                  .ToList();

            AddressParts ap = new AddressParts();

            ap.Street1 = parts.FirstOrDefault() ?? "";
            // With one part, the whole text becomes Street1 and City stays empty; with two parts
            // there is no Street2.
            ap.City = parts.Count > 1 ? parts.Last() : "";
            ap.Street2 = parts.Count > 2 ? string.Join(", ", parts.Skip(1).Take(parts.Count - 2)) : "";
            // State and Country are fixed values, not read from the address.
            ap.State = "Tamil Nadu";
            ap.Country = "IN";
            ap.Pincode = pincode;

            return ap;
        }
        #endregion
        #region POST:manager details
        /// <summary>
        /// Sets the branch's manager number and mail and sets both notification flags to 'Y'.
        /// Exactly one updated row counts as success, so an unknown branch gid reports an error
        /// with status 200.
        /// </summary>
        [HttpPost]
        [ActionName("managerdtlupdate")]
        public HttpResponseMessage managerdtlupdate(managerupdate_list values)
        {
            try
            {

                msSQL = "update " + QuoteSchema(values.c_code) + ".hrm_mst_tbranch set " +
                         "manager_number='" + EscapeSql(values.manager_number) + "',manager_mail='" + EscapeSql(values.manager_mail) + "',msgsend_manger='Y',confirm_mail='Y' " +
                         "where branch_gid='" + EscapeSql(values.branch_gid) + "'";
                mnResult = objdbconn.ExecuteNonQuerySQL(msSQL);
                if (mnResult == 1)
                {
                    values.message = "Manager Details Added";
                    values.status = true;
                }
                else
                {
                    values.message = "Error occurred while Adding Manager Details!";
                    values.status = false;
                }

                return Request.CreateResponse(HttpStatusCode.OK, values);
            }
            catch (Exception ex)
            {
                // Exception Log  
                objcmnfunctions.LogForAudit("Excception occured in PostManager : " + ex.ToString(), "/WhatsAppOrders/ErrorLog/ManagerDetails/postmanager.txt");
                return Request.CreateResponse(HttpStatusCode.InternalServerError, "Exception occurred while Adding Manager Details!");
            }
        }
        #endregion
    }

}
