/*
 * Holds the endpoints, credentials, certificate and browser settings, each read once, when the
 * class is first used, from an environment variable, with the value written here used when the
 * variable is unset.
 */
using System;

namespace DelegatedAuthenication
{
    public abstract class Configuration
    {
        /// <summary>
        /// Because these are static readonly fields, changing an environment variable after first
        /// use has no effect for the rest of the run.
        /// </summary>
        public static readonly string NmvsAuthorizationUri = Setting("NMVS_AUTHORIZATION_URI", "https://ws-auth-prod-at.nmvs.eu:8462/WS_AUTH/services/authorize");
        public static readonly string NamsBaseUri = Setting("NAMS_BASE_URI", "https://nams-prod-at.nmvs.eu/web/app");
        public static readonly string Username = Setting("NMVS_USERNAME", "NMVO/AMVS-EXAMPLEUSER");
        public static readonly string Password = Setting("NMVS_PASSWORD", "YOUR_PASSWORD");
        public static readonly string CertificatePath = Setting("NMVS_CERTIFICATE_PATH", @"C:\Users\example.user\Documents\AMVS-EXAMPLEUSER.p12");
        public static readonly string CertificatePassword = Setting("NMVS_CERTIFICATE_PASSWORD", "YOUR_CERTIFICATE_PASSWORD");
        public static readonly string BrowserPath = Setting("BROWSER_PATH", @"C:\Program Files\Google\Chrome\Application\chrome.exe");
        /// <summary>
        /// A const, so it can serve as a default parameter value.
        /// </summary>
        public const string targetLocation = "/alert";

        /// <summary>
        /// The environment variable's value when it is set, else the fallback written here.
        /// </summary>
        private static string Setting(string name, string fallback) =>
            Environment.GetEnvironmentVariable(name) ?? fallback;
    }
}
