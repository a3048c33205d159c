// Stand-in for FirebaseAdmin.Messaging (Firebase Cloud Messaging of the Firebase Admin SDK).
// SendAsync does what the SDK does over HTTP: it gets an OAuth access token for the app's service account
// (Google.Apis.Auth posts a signed JWT to the token_uri of the credentials file) and posts the message to
// {FirebaseMessagingBaseURL}/v1/projects/{project_id}/messages:send, answering the message name FCM returns.
// FirebaseMessagingBaseURL is an appSetting of the site (the real service is https://fcm.googleapis.com).
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace FirebaseAdmin.Messaging
{
    public enum Priority
    {
        Normal,
        High,
    }

    public sealed class AndroidConfig
    {
        public Priority? Priority { get; set; }
        public TimeSpan? TimeToLive { get; set; }
    }

    public sealed class Message
    {
        public string Topic { get; set; }
        public AndroidConfig Android { get; set; }
        public IReadOnlyDictionary<string, string> Data { get; set; }
    }

    public sealed class FirebaseMessaging
    {
        private static readonly HttpClient http = new HttpClient();

        private readonly FirebaseApp app;

        private FirebaseMessaging(FirebaseApp app)
        {
            this.app = app;
        }

        public static FirebaseMessaging DefaultInstance =>
            FirebaseApp.DefaultInstance == null ? null : new FirebaseMessaging(FirebaseApp.DefaultInstance);

        public async Task<string> SendAsync(Message message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            // Only a topic target exists in this stub, and the topic is sent as given; the Admin
            // SDK also takes a token or a condition and strips a leading /topics/ prefix before
            // sending.
            if (string.IsNullOrEmpty(message.Topic))
                throw new ArgumentException("The message needs a Topic.");

            GoogleCredential credential = app.Options.Credential.CreateScoped("https://www.googleapis.com/auth/firebase.messaging");
            string projectId = (credential.UnderlyingCredential as ServiceAccountCredential)?.ProjectId;
            if (string.IsNullOrEmpty(projectId))
                throw new ArgumentException("The credential has no project_id.");
            string accessToken = await ((ITokenAccess)credential).GetAccessTokenForRequestAsync();

            JObject body = new JObject { ["message"] = Json(message) };
            string baseUrl = ConfigurationManager.AppSettings["FirebaseMessagingBaseURL"] ?? "https://fcm.googleapis.com";
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/projects/" + projectId + "/messages:send")
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            HttpResponseMessage response = await http.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("FCM answered " + (int)response.StatusCode + ": " + content);
            return (string)JObject.Parse(content)["name"];
        }

        private static JObject Json(Message message)
        {
            JObject json = new JObject { ["topic"] = message.Topic };
            if (message.Android != null)
            {
                JObject android = new JObject();
                if (message.Android.Priority != null) android["priority"] = message.Android.Priority.ToString().ToLowerInvariant();
                // Time to live is cut to whole seconds, so 1.5 s goes out as "1s"; the SDK keeps
                // the fraction.
                if (message.Android.TimeToLive != null) android["ttl"] = (long)message.Android.TimeToLive.Value.TotalSeconds + "s";
                json["android"] = android;
            }
            if (message.Data != null)
                json["data"] = new JObject(message.Data.Select(d => new JProperty(d.Key, d.Value)));
            return json;
        }
    }
}
