namespace DelegatedAuthenication
{
    public abstract class Configuration
    {
        /// <summary>
        /// Endpoint that starts the PKCE flow and returns the session cookie, replyTo address and
        /// authenticity token.
        /// </summary>
        public const string NmvsAuthorizationUri = "https://ws-auth-prod-at.nmvs.eu:8462/WS_AUTH/services/authorize";
        /// <summary>
        /// Base for both the redirect_uri (with "/index.html") and the final page URL; it must have
        /// no trailing slash.
        /// </summary>
        public const string NamsBaseUri = "https://nams-prod-at.nmvs.eu/web/app";
        public const string Username = "NMVO/AMVS-EXAMPLEUSER";
        public const string Password = "YOUR_PASSWORD";
        public const string CertificatePath = @"C:\Users\example.user\Documents\AMVS-EXAMPLEUSER.p12";
        public const string CertificatePassword = "YOUR_CERTIFICATE_PASSWORD";
        public const string BrowserPath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
        /// <summary>
        /// Must start with '/' since it is appended straight to NamsBaseUri.
        /// </summary>
        public const string targetLocation = "/alert";
    }
}
