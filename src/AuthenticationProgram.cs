/*
 * Runs a PKCE authorization-code login over HTTP and then opens a browser that already holds the
 * result. AuthenticateAndNavigateAsync runs the steps in order. It makes a random verifier and its
 * SHA-256 challenge, then posts the challenge to the authorization endpoint. That reply's JSON and
 * session cookie feed a second post carrying the credentials and an allow decision. The code read
 * from the second post's 303 Location header goes, with the verifier, into the fragment of the URL
 * handed to the browser. One HttpClient serves both posts and is disposed with the object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;

namespace DelegatedAuthenication
{
    public sealed class AuthenticationProgram : IDisposable
    {
        /// <summary>
        /// Built by CreateHttpClient unless a client is passed in; in either case Dispose disposes
        /// it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<AuthenticationProgram> _logger;
        private bool _disposed;

        /// <summary>
        /// Fixed request values: the client id and scope sent in step 1, the challenge method, the
        /// prefix of the fragment keys written by BuildFinalUrl, and the verifier's random byte
        /// count.
        /// </summary>
        private static class AuthenticationConfig
        {
            public const string ClientId = "ams-public-pkce";
            public const string Scope = "location_id orga_type region_code refreshToken";
            public const string FragmentPrefix = "x-nams-delegated-login-flow";
            public const string CodeChallengeMethod = "S256";
            /// <summary>
            /// 96 bytes encode to exactly 128 Base64 characters, because 96 is a multiple of 3, so
            /// there is no '=' padding to trim.
            /// </summary>
            public const int CodeVerifierBytes = 96;
        }

        public AuthenticationProgram(
            ILogger<AuthenticationProgram> logger,
            HttpClient? httpClient = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Building the default client loads the certificate now, so a bad certificate throws
            // CertificateConfigurationException from the constructor rather than
            // AuthenticationException from the flow.
            _httpClient = httpClient ?? CreateHttpClient();
        }

        /// <summary>
        /// The default must be a compile-time constant, which is why Configuration.targetLocation
        /// is a const.
        /// </summary>
        public async Task AuthenticateAndNavigateAsync(string targetLocation = Configuration.targetLocation)
        {
            try
            {
                // The verifier stays local until BuildFinalUrl, and only its challenge is sent in
                // step 1; the same verifier must travel with the code that step 2 yields.
                _logger.LogInformation("Starting authentication flow for: {TargetLocation}", targetLocation);

                // PKCE parameters
                var (codeVerifier, codeChallenge) = GeneratePkceParameters();
                
                // Step 1: Request authorization
                var authResponse = await RequestAuthorizationAsync(codeChallenge);
                
                // Step 2: Submit decision
                var authorizationCode = await SubmitDecisionAsync(authResponse);
                
                // Step 3: Construct and launch final URL
                var finalUri = BuildFinalUrl(targetLocation, authorizationCode, codeVerifier);
                
                LaunchBrowser(finalUri);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Authentication flow failed");
                // Every failure, including the AuthenticationException and BrowserLaunchException
                // the steps throw themselves, is wrapped again, so callers see one
                // AuthenticationException with the original as InnerException.
                throw new AuthenticationException("Authentication flow failed", ex);
            }
        }

        private HttpClient CreateHttpClient()
        {
            // Redirects are not followed, so SubmitDecisionAsync sees the 303 and its Location
            // header instead of the handler fetching the target.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            ConfigureClientCertificate(handler);
            return new HttpClient(handler);
        }

        private void ConfigureClientCertificate(HttpClientHandler handler)
        {
            // With no path, requests go without a client certificate.
            if (string.IsNullOrEmpty(Configuration.CertificatePath)) return;

            try
            {
                // The key goes into the user's key store, is kept there and can be exported.
                var cert = new X509Certificate2(
                    Configuration.CertificatePath,
                    Configuration.CertificatePassword,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                handler.ClientCertificates.Add(cert);
                _logger.LogInformation("Client certificate loaded: {CertPath}", Configuration.CertificatePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load certificate: {CertPath}", Configuration.CertificatePath);
                throw new CertificateConfigurationException("Failed to load client certificate", ex);
            }
        }

        private static (string verifier, string challenge) GeneratePkceParameters()
        {
            var codeVerifier = GenerateCodeVerifier();
            var codeChallenge = CreateCodeChallenge(codeVerifier);
            return (codeVerifier, codeChallenge);
        }

        private static string GenerateCodeVerifier()
        {
            var randomBytes = new byte[AuthenticationConfig.CodeVerifierBytes];
            RandomNumberGenerator.Fill(randomBytes);
            return Base64UrlEncode(randomBytes);
        }

        private static string CreateCodeChallenge(string codeVerifier)
        {
            // The challenge hashes the ASCII bytes of the encoded verifier string, not the raw
            // random bytes; the 32-byte digest gives 44 Base64 characters with one '=', trimmed to
            // 43.
            var hash = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
            return Base64UrlEncode(hash);
        }

        private static string Base64UrlEncode(byte[] input)
        {
            // Base64url without padding: for example, 'a+b/cw==' becomes 'a-b_cw'.
            return Convert.ToBase64String(input)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private async Task<AuthorizationResponse> RequestAuthorizationAsync(string codeChallenge)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Configuration.NmvsAuthorizationUri)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = AuthenticationConfig.ClientId,
                    ["response_type"] = "code",
                    ["scope"] = AuthenticationConfig.Scope,
                    ["redirect_uri"] = $"{Configuration.NamsBaseUri}/index.html",
                    ["code_challenge"] = codeChallenge,
                    ["code_challenge_method"] = AuthenticationConfig.CodeChallengeMethod
                })
            };

            // The reply is read as JSON by ParseAuthorizationResponseAsync, which needs its
            // replyTo and authenticityToken fields.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await _httpClient.SendAsync(request);
            // A non-success status throws HttpRequestException, which the catch in
            // AuthenticateAndNavigateAsync wraps.
            response.EnsureSuccessStatusCode();

            return await ParseAuthorizationResponseAsync(response);
        }

        private static async Task<AuthorizationResponse> ParseAuthorizationResponseAsync(HttpResponseMessage response)
        {
            var responseJson = await response.Content.ReadAsStringAsync();
            // Only the first Set-Cookie header counts, cut at its first ';' to drop the
            // attributes: 'id=abc; Path=/' becomes 'id=abc', which step 2 sends back as its Cookie
            // header.
            var sessionCookie = response.Headers.TryGetValues("Set-Cookie", out var cookies)
                ? cookies.FirstOrDefault()?.Split(';')[0]
                : null;
            
            if (sessionCookie is null)
            {
                throw new AuthenticationException("No session cookie received from authorization server");
            }

            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;

            if (!root.TryGetProperty("replyTo", out var replyToElement))
                throw new AuthenticationException("Authorization response missing 'replyTo' property");

            if (!root.TryGetProperty("authenticityToken", out var authenticityTokenElement))
                throw new AuthenticationException("Authorization response missing 'authenticityToken' property");

            // GetString gives null for a JSON null and throws InvalidOperationException for a
            // value that is not a string.
            var replyTo = replyToElement.GetString()
                ?? throw new AuthenticationException("'replyTo' value is null");

            var authenticityToken = authenticityTokenElement.GetString()
                ?? throw new AuthenticationException("'authenticityToken' value is null");

            return new AuthorizationResponse(replyTo, authenticityToken, sessionCookie);
        }

        private async Task<string> SubmitDecisionAsync(AuthorizationResponse authResponse)
        {
            // The second post goes to the replyTo address taken from the server's reply, not to a
            // configured address.
            var request = new HttpRequestMessage(HttpMethod.Post, authResponse.ReplyTo)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["username"] = Configuration.Username,
                    ["password"] = Configuration.Password,
                    ["session_authenticity_token"] = authResponse.AuthenticityToken,
                    ["oauthDecision"] = "allow"
                })
            };

            // The cookie ties this post to the session opened in step 1, and the token must come
            // from that same reply.
            request.Headers.Add("Cookie", authResponse.SessionCookie);
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");

            var response = await _httpClient.SendAsync(request);

            // Only 303 is accepted; any other status, including 200 or 302, throws with the
            // response body in the message.
            if (response.StatusCode == HttpStatusCode.RedirectMethod) // 303
            {
                return ExtractAuthorizationCode(response);
            }

            var content = await response.Content.ReadAsStringAsync();
            throw new AuthenticationException($"Expected redirect (303) but got {response.StatusCode}. Content: {content}");
        }

        private static string ExtractAuthorizationCode(HttpResponseMessage response)
        {
            var locationUri = response.Headers.Location
                ?? throw new AuthenticationException("No Location header in decision response");

            // ParseQueryString decodes the values, so a query of '?code=XYZ&x=1' yields 'XYZ'.
            var queryParams = HttpUtility.ParseQueryString(locationUri.Query);
            return queryParams["code"]
                ?? throw new AuthenticationException("No authorization code in decision response");
        }

        private static string BuildFinalUrl(string targetLocation, string authorizationCode, string codeVerifier)
        {
            // With code 'abc' and verifier 'xyz', the fragment reads
            // 'P&P-code=abc&P-code-verifier=xyz', where P is FragmentPrefix; the verifier needs no
            // escaping because Base64url uses only URL-safe characters.
            var fragment = string.Join("&",
                AuthenticationConfig.FragmentPrefix,
                $"{AuthenticationConfig.FragmentPrefix}-code={authorizationCode}",
                $"{AuthenticationConfig.FragmentPrefix}-code-verifier={codeVerifier}");

            // targetLocation is appended as it is, so it must start with '/', as '/alert' does.
            return $"{Configuration.NamsBaseUri}{targetLocation}#{fragment}";
        }

        private void LaunchBrowser(string url)
        {
            try
            {
                // The whole URL is passed as the browser's argument string.
                var startInfo = new ProcessStartInfo
                {
                    FileName = Configuration.BrowserPath,
                    Arguments = url,
                    UseShellExecute = true
                };

                // Disposing the Process object only releases its handle, and the browser keeps
                // running; Start may return null, which the using statement tolerates.
                using var process = Process.Start(startInfo);
                _logger.LogInformation("Browser launched successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch browser");
                throw new BrowserLaunchException("Failed to launch browser", ex);
            }
        }

        public void Dispose()
        {
            // A repeated Dispose does nothing.
            if (_disposed) return;
            
            _httpClient.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Carries the step-1 results into SubmitDecisionAsync.
    /// </summary>
    public record AuthorizationResponse(
        string ReplyTo,
        string AuthenticityToken,
        string SessionCookie);

    #region Exceptions
    public class AuthenticationException : Exception
    {
        /// <summary>
        /// The inner exception is optional because the checks on response content throw without an
        /// underlying cause.
        /// </summary>
        public AuthenticationException(string message, Exception? inner = null)
            : base(message, inner) { }
    }

    public class CertificateConfigurationException : Exception
    {
        public CertificateConfigurationException(string message, Exception inner)
            : base(message, inner) { }
    }

    public class BrowserLaunchException : Exception
    {
        public BrowserLaunchException(string message, Exception inner)
            : base(message, inner) { }
    }
    #endregion
}
