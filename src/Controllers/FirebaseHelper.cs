/*
 * Sends Firebase Cloud Messaging data messages to a per-branch topic and appends a line about each
 * step to a text log under App_Data. SendNotification calls Initialize first, so the default
 * Firebase app is created once per process from a credentials file, guarded by a static flag and
 * lock. Initialize and Log both map paths through HttpContext.Current, so they expect to run
 * during a web request.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using System;
using System.IO;

namespace StoryboardAPI.Controllers
{
    public class FirebaseHelper
    {
        private static bool initialized = false;
		private static readonly object _lock = new object();

		public static void Initialize()
		{
			// The unlocked check skips the lock on the common path, and the second check stops a
			// waiting thread from calling FirebaseApp.Create twice.
			if (initialized) return;

			lock (_lock)
			{
				if (initialized) return;

				string jsonPath = System.Web.HttpContext.Current.Server.MapPath("~/App_Data/YOUR_FIREBASE_CREDENTIALS.json");

				if (string.IsNullOrEmpty(jsonPath))
					throw new Exception("Firebase JSON path is NULL");

				if (!File.Exists(jsonPath))
					throw new Exception("Firebase JSON file not found at: " + jsonPath);

				var options = new AppOptions()
				{
					Credential = GoogleCredential.FromFile(jsonPath)
				};

				FirebaseApp.Create(options);
				// The flag is set only after Create succeeds, so a missing file or bad credential
				// throws and the next call retries.
				initialized = true;

				Log("Firebase initialized successfully");
			}
		}

		public static async System.Threading.Tasks.Task SendNotification(
		string companyCode,
		string branchGid,
		string kotGid,
		string order_id)
		{
			Initialize();

			// Company code and branch gid joined by an underscore, e.g. "C01" and "B7" give
			// "C01_B7"; only devices subscribed to that name receive it.
			var topic = companyCode + "_" + branchGid;

			Log("Sending to topic: " + topic + " | KOT: " + kotGid);

			var message = new Message()
			{
				Topic = topic,

				// 🔥 Android HIGH PRIORITY (VERY IMPORTANT)
				Android = new AndroidConfig
				{
					Priority = Priority.High,
					TimeToLive = TimeSpan.FromHours(24)
				},

				// 🔥 Data payload (for background handling)
				Data = new System.Collections.Generic.Dictionary<string, string>()
		{
			{ "kot_gid", kotGid },
			{ "order_id", order_id },
			{ "title", "New Order" },
			{ "body", "Order #" + order_id + " received" },
			{ "company", companyCode },
			{ "branch", branchGid }
		}
			};

			try
			{
				var response = await FirebaseMessaging.DefaultInstance.SendAsync(message);
				Log("SUCCESS | TOPIC: " + topic + " | KOT: " + order_id + " | RESPONSE: " + response);
			}
			catch (Exception ex)
			{
				Log("ERROR | TOPIC: " + topic + " | KOT: " + order_id + " | " + ex.ToString());
				throw;
			}
		}

		private static void Log(string message)
		{
			// Any logging failure, including a missing HttpContext, is swallowed so it cannot
			// break initialization or a send.
			try
			{
				var path = System.Web.HttpContext.Current.Server.MapPath("~/App_Data/firebase_log.txt");

				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

				System.IO.File.AppendAllText(path,
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine);
			}
			catch { }
		}
	}
}
