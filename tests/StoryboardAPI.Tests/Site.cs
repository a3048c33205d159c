using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace StoryboardAPI.Tests
{
    /// <summary>The started program, its database and the outside-services stand-in, as the README starts them.</summary>
    public static class Site
    {
        public const string Api = "http://127.0.0.1:8080/StoryboardAPI/api/";
        public const string Outside = "http://127.0.0.1:9100/";
        public const string MailDev = "http://127.0.0.1:1080/";
        public const string Shop = "demo";
        const string Conn = "Server=127.0.0.1;Port=3306;Uid=storyboard;Pwd=storyboard;Database=demo;SslMode=None;Convert Zero Datetime=True";
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        public static JObject Post(string controllerAction, object body, string c_code = Shop)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Api + controllerAction)
            {
                Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("c_code", c_code);
            var response = http.SendAsync(request).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Posts with the order_type header too, as the order forms send it.</summary>
        public static JObject Post(string controllerAction, object body, string c_code, string order_type)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Api + controllerAction)
            {
                Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("c_code", c_code);
            request.Headers.Add("order_type", order_type);
            return JObject.Parse(http.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Post with more request headers, given as name, value pairs.</summary>
        public static JObject PostWith(string controllerAction, object body, string c_code, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Api + controllerAction)
            {
                Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("c_code", c_code);
            for (int i = 0; i < headers.Length; i += 2)
                request.Headers.Add(headers[i], headers[i + 1]);
            return JObject.Parse(http.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }

        public static void Exec(string sql)
        {
            using (var connection = new MySqlConnection(Conn))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public static string Scalar(string sql)
        {
            using (var connection = new MySqlConnection(Conn))
            {
                connection.Open();
                return Convert.ToString(new MySqlCommand(sql, connection).ExecuteScalar());
            }
        }

        /// <summary>Waits for a background thread of the program to write what the check looks for.</summary>
        public static string ScalarWhen(string sql, Func<string, bool> done)
        {
            string value = Scalar(sql);
            for (int i = 0; i < 50 && !done(value); i++)
            {
                Thread.Sleep(200);
                value = Scalar(sql);
            }
            return value;
        }

        /// <summary>The requests the stand-in received whose path contains the text.</summary>
        public static JObject[] Received(string pathPart)
        {
            var all = JArray.Parse(http.GetStringAsync(Outside + "received").Result);
            return all.Cast<JObject>().Where(r => ((string)r["path"]).Contains(pathPart)).ToArray();
        }

        /// <summary>The mails maildev received for the address, waiting a little for the first to arrive.</summary>
        public static JObject[] Mails(string to)
        {
            for (int i = 0; ; i++)
            {
                var mails = JArray.Parse(http.GetStringAsync(MailDev + "api/email").Result).Cast<JObject>()
                    .Where(m => m["to"].Any(t => (string)t["address"] == to)).ToArray();
                if (mails.Length > 0 || i == 25)
                    return mails;
                Thread.Sleep(200);
            }
        }

        /// <summary>The body of the first request of the stand-in whose path and body contain the texts, waiting for a background thread to send it.</summary>
        public static string Sent(string path, params string[] texts)
        {
            for (int i = 0; ; i++)
            {
                var sent = Received(path).Select(r => (string)r["body"]).FirstOrDefault(b => texts.All(b.Contains));
                if (sent != null || i == 50)
                    return sent;
                Thread.Sleep(200);
            }
        }

        public static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }
    }
}
