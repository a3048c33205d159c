using ems.utilities.Models;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using MySql.Data.MySqlClient;
using System;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Web;

namespace ems.utilities.Functions
{
    /// <summary>
    /// Shared helpers of the controllers: the audit log, the ids handed out from adm_mst_tsequence, the stored
    /// form of a password, mail, amounts in words and the upload to blob storage.
    /// </summary>
    public class cmnfunctions
    {
        private static readonly object logLock = new object();

        /// <summary>Appends the text to the log file that path names under the site's folder.</summary>
        public void LogForAudit(string text, string path = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    path = "/ErrorLog/Audit/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                string file = Path.Combine(HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', '/').TrimStart('/'));
                lock (logLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Hands out the next id of the sequence code in the shop's database c_code.</summary>
        public string GetMasterGID(string pModule_Code, string c_code = null, string branch = null, string user_gid = null)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(new dbconn().GetConnectionString()))
                {
                    connection.Open();
                    MySqlCommand command = new MySqlCommand("select year(fyear_start) from " + c_code + ".adm_mst_tyearendactivities order by finyear_gid desc limit 0,1", connection);
                    string finyear = Convert.ToString(command.ExecuteScalar());
                    string where = " where sequence_code = @code and finyear = @finyear";
                    command = new MySqlCommand("update " + c_code + ".adm_mst_tsequence set sequence_curval = last_insert_id(sequence_curval + 1)" + where, connection);
                    command.Parameters.AddWithValue("@code", pModule_Code);
                    command.Parameters.AddWithValue("@finyear", finyear);
                    if (command.ExecuteNonQuery() != 1)
                        return "E";
                    string mgetNewNumber = Convert.ToString(new MySqlCommand("select last_insert_id()", connection).ExecuteScalar());
                    command.CommandText = "select sequence_flag from " + c_code + ".adm_mst_tsequence" + where;
                    return Convert.ToString(command.ExecuteScalar()) == "N" ? pModule_Code + DateTime.Now.ToString("yyMMdd") + mgetNewNumber : mgetNewNumber;
                }
            }
            catch (Exception ex)
            {
                LogForAudit("GetMasterGID " + pModule_Code + " " + c_code + ": " + ex.Message);
                return "E";
            }
        }

        /// <summary>The form a password is stored and compared in: the character codes of the text, one after another.</summary>
        public string ConvertToAscii(string text)
        {
            StringBuilder ascii = new StringBuilder();
            foreach (char c in text)
                ascii.Append((int)c);
            return ascii.ToString();
        }

        static readonly string[] units = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
            "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        static readonly string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

        /// <summary>The number in English words: 1250 is "one thousand two hundred and fifty".</summary>
        public string NumberToWords(int number)
        {
            if (number < 0)
                return "minus " + NumberToWords(-number);
            if (number < 20)
                return units[number];
            if (number < 100)
                return tens[number / 10] + (number % 10 > 0 ? "-" + units[number % 10] : "");
            int[] scales = { 1000000000, 1000000, 1000, 100 };
            string[] names = { "billion", "million", "thousand", "hundred" };
            for (int i = 0; ; i++)
            {
                if (number >= scales[i])
                {
                    int rest = number % scales[i];
                    return NumberToWords(number / scales[i]) + " " + names[i] +
                        (rest == 0 ? "" : (rest < 100 ? " and " : " ") + NumberToWords(rest));
                }
            }
        }

        /// <summary>Sends the mail as HTML through the SMTP server of Web.config's system.net/mailSettings.</summary>
        public result1 sendMail(MdlSendMail values)
        {
            result1 result = new result1();
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    message.From = new MailAddress(values.from_mail);
                    foreach (string to in values.to_mail)
                        message.To.Add(new MailAddress(to));
                    message.Subject = values.subject;
                    message.Body = values.body;
                    message.IsBodyHtml = true;
                    client.Send(message);
                }
                result.status = true;
            }
            catch (Exception ex)
            {
                LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "*****sendMail*****" + ex.Message, "/ErrorLog/Mail/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                result.status = false;
            }
            return result;
        }

        /// <summary>Hands out the next id of the sequence code in AuthConn's own database.</summary>
        public string GetMasterGID_SP(string pModule_Code)
        {
            return GetMasterGID(pModule_Code, new MySqlConnectionStringBuilder(new dbconn().GetConnectionString()).Database);
        }

        /// <summary>Stores the stream as the blob path in the container of the storage account of appSetting
        /// blob_connectionstring; false when the upload failed.</summary>
        public bool UploadStream(string container, string path, string extension, MemoryStream stream)
        {
            try
            {
                CloudBlobContainer blobContainer = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["blob_connectionstring"]).CreateCloudBlobClient().GetContainerReference(container);
                blobContainer.CreateIfNotExists();
                stream.Position = 0;
                blobContainer.GetBlockBlobReference(path).UploadFromStream(stream);
                return true;
            }
            catch (Exception ex)
            {
                LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "*****UploadStream*****" + ex.Message, "/ErrorLog/Blob/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                return false;
            }
        }
    }
}
