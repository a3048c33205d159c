// Stand-in for the FirebaseAdmin package (Firebase Admin SDK), which the package registry here does not serve.
// It has only what FirebaseHelper.cs calls: FirebaseApp.Create(AppOptions) with a GoogleCredential, and
// FirebaseMessaging.DefaultInstance.SendAsync(Message) (in Messaging.cs).
using Google.Apis.Auth.OAuth2;
using System;

namespace FirebaseAdmin
{
    public sealed class AppOptions
    {
        public GoogleCredential Credential { get; set; }
    }

    public sealed class FirebaseApp
    {
        private static readonly object appLock = new object();

        private FirebaseApp(AppOptions options)
        {
            Options = options;
        }

        public AppOptions Options { get; }

        public static FirebaseApp DefaultInstance { get; private set; }

        /// <summary>Creates the default app; as the SDK does, a second default app is refused.</summary>
        public static FirebaseApp Create(AppOptions options)
        {
            if (options?.Credential == null)
                throw new ArgumentException("AppOptions.Credential is required");
            lock (appLock)
            {
                if (DefaultInstance != null)
                    throw new ArgumentException("The default FirebaseApp already exists.");
                DefaultInstance = new FirebaseApp(options);
                return DefaultInstance;
            }
        }
    }
}
