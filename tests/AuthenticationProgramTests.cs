/*
 * Tests the authentication program in two ways. In process, a fake HTTP handler scripts the
 * authorize and decision answers and records each request with its form body. End to end, the
 * built program runs as a separate dotnet process. The in-process tests check the PKCE authorize
 * form, the decision post that carries the session cookie and token, and that a broken answer
 * raises AuthenticationException whose inner message names what went wrong. The process tests tie
 * the printed code and verifier to the server log named by AUTH_SERVER_LOG, and check that each
 * failure gives a nonzero exit with its cause in the output.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging.Abstractions;
using DelegatedAuthenication;
using Xunit;

namespace DelegatedAuthenication.Tests
{
    public class AuthenticationProgramTests
    {
        /// <summary>
        /// ReplyTo appears inside AuthorizationJson and is also the expected decision URI, so the
        /// tests prove the program posts to whatever replyTo the answer names.
        /// </summary>
        private const string ReplyTo = "https://auth.test/WS_AUTH/decision";
        private const string AuthorizationJson = "{\"replyTo\":\"" + ReplyTo + "\",\"authenticityToken\":\"token-1\"}";
        /// <summary>
        /// Only the name=value part before the first semicolon is expected back on the decision
        /// request, as "SESSION=abc123".
        /// </summary>
        private const string SessionSetCookie = "SESSION=abc123; Path=/; Secure; HttpOnly";

        /// <summary>
        /// Answers the authorize post with the given answer and every later post with the decision
        /// answer, keeping each request with its form body.
        /// </summary>
        private sealed class FakeHandler : HttpMessageHandler
        {
            private readonly HttpResponseMessage _authorization;
            private readonly HttpResponseMessage _decision;

            public FakeHandler(HttpResponseMessage authorization, HttpResponseMessage decision)
            {
                _authorization = authorization;
                _decision = decision;
            }

            public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The body is read during the send so tests can parse the form later; a request
                // without content is recorded with an empty body.
                var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
                Requests.Add((request, body));
                // Only the first request gets the authorization answer, and every later one gets
                // the decision answer.
                return Requests.Count == 1 ? _authorization : _decision;
            }
        }

        /// <summary>
        /// A null setCookie omits the Set-Cookie header, which simulates an answer with no session.
        /// </summary>
        private static HttpResponseMessage Authorization(string json, string? setCookie)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            if (setCookie is not null) response.Headers.Add("Set-Cookie", setCookie);
            return response;
        }

        private static HttpResponseMessage Decision(HttpStatusCode status, string? location, string body = "")
        {
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            // A null location leaves the response without a Location header.
            if (location is not null) response.Headers.Location = new Uri(location);
            return response;
        }

        private static async Task<(FakeHandler Handler, Exception? Error)> RunAsync(
            HttpResponseMessage authorization, HttpResponseMessage decision)
        {
            var handler = new FakeHandler(authorization, decision);
            using var program = new AuthenticationProgram(
                NullLogger<AuthenticationProgram>.Instance, new HttpClient(handler));
            // Record.ExceptionAsync captures the failure instead of throwing it, so callers can
            // inspect both the recorded requests and the error; the error is null on success.
            var error = await Record.ExceptionAsync(() => program.AuthenticateAndNavigateAsync());
            return (handler, error);
        }

        [Fact]
        public async Task SendsPkceAuthorizationThenDecisionTiedToTheSession()
        {
            var (handler, _) = await RunAsync(
                Authorization(AuthorizationJson, SessionSetCookie),
                Decision(HttpStatusCode.RedirectMethod, "https://nams.test/web/app/index.html?code=c-1"));

            Assert.Equal(2, handler.Requests.Count);
            var (authorize, authorizeBody) = handler.Requests[0];
            Assert.Equal(HttpMethod.Post, authorize.Method);
            Assert.Equal("application/x-www-form-urlencoded", authorize.Content!.Headers.ContentType!.MediaType);
            var authorizeForm = HttpUtility.ParseQueryString(authorizeBody);
            Assert.Equal("ams-public-pkce", authorizeForm["client_id"]);
            Assert.Equal("code", authorizeForm["response_type"]);
            Assert.Equal("S256", authorizeForm["code_challenge_method"]);
            // Base64url without padding turns a 32-byte SHA-256 digest into exactly 43 characters,
            // the length S256 produces.
            Assert.Matches("^[A-Za-z0-9_-]{43}$", authorizeForm["code_challenge"]);

            var (decision, decisionBody) = handler.Requests[1];
            Assert.Equal(HttpMethod.Post, decision.Method);
            Assert.Equal(new Uri(ReplyTo), decision.RequestUri);
            // Assert.Single also proves that exactly one Cookie value was sent.
            Assert.Equal("SESSION=abc123", Assert.Single(decision.Headers.GetValues("Cookie")));
            var decisionForm = HttpUtility.ParseQueryString(decisionBody);
            Assert.Equal("token-1", decisionForm["session_authenticity_token"]);
            Assert.Equal("allow", decisionForm["oauthDecision"]);
        }

        /// <summary>
        /// Each row removes one piece: the Set-Cookie header, replyTo or authenticityToken. The
        /// last argument is text the inner exception's message must contain.
        /// </summary>
        [Theory]
        [InlineData(AuthorizationJson, null, "No session cookie")]
        [InlineData("{\"authenticityToken\":\"token-1\"}", SessionSetCookie, "'replyTo'")]
        [InlineData("{\"replyTo\":\"" + ReplyTo + "\"}", SessionSetCookie, "'authenticityToken'")]
        public async Task BrokenAuthorizationAnswerFailsNamingWhatIsMissing(
            string json, string? setCookie, string missing)
        {
            var (handler, error) = await RunAsync(
                Authorization(json, setCookie), Decision(HttpStatusCode.RedirectMethod, null));

            // A single recorded request shows the program stopped before posting the decision.
            Assert.Single(handler.Requests);
            var failure = Assert.IsType<AuthenticationException>(error);
            Assert.Contains(missing, failure.InnerException!.Message);
        }

        /// <summary>
        /// The first row answers 200 with a body instead of a redirect, so the message must carry
        /// both the status and the body. The second answers 303 to a Location with a state but no
        /// code parameter.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.OK, null, "login page", new[] { "OK", "login page" })]
        [InlineData(HttpStatusCode.RedirectMethod, "https://nams.test/web/app/index.html?state=s", "", new[] { "No authorization code" })]
        public async Task DecisionThatIsNoUsableRedirectFails(
            HttpStatusCode status, string? location, string body, string[] expected)
        {
            var (_, error) = await RunAsync(
                Authorization(AuthorizationJson, SessionSetCookie), Decision(status, location, body));

            var failure = Assert.IsType<AuthenticationException>(error);
            foreach (var part in expected)
                Assert.Contains(part, failure.InnerException!.Message);
        }

        /// <summary>
        /// Runs the built program as its users do, with the environment that stubs/with-auth-server
        /// exported plus the given overrides, and returns its exit code and all it printed.
        /// </summary>
        private static (int ExitCode, string Output) RunProgram(string? variable = null, string? value = null)
        {
            // typeof(Program).Assembly.Location is the built program's assembly, which dotnet then
            // runs.
            var startInfo = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The child starts with this process's environment, so at most one variable is
            // overridden per run.
            if (variable is not null) startInfo.Environment[variable] = value;
            using var process = Process.Start(startInfo)!;
            // Standard error is drained asynchronously while standard output is read, so neither
            // full pipe can block the child.
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Error text is appended after all output, so the two streams keep no relative order.
            return (process.ExitCode, output + errors.Result);
        }

        [Fact]
        public void LogsInAndOpensTheBrowserWithIssuedCodeAndItsVerifier()
        {
            var (exitCode, output) = RunProgram();

            // Passing the output as the message shows what the program printed whenever the
            // assertion fails.
            Assert.True(exitCode == 0, output);
            // Group 1 captures the issued code and group 2 captures the code verifier.
            var opened = Regex.Match(output,
                @"browser opened: https://nams-prod-at\.nmvs\.eu/web/app/alert#x-nams-delegated-login-flow" +
                @"&x-nams-delegated-login-flow-code=(\S+)&x-nams-delegated-login-flow-code-verifier=(\S+)");
            Assert.True(opened.Success, output);
            var verifier = opened.Groups[2].Value;
            Assert.Matches("^[A-Za-z0-9_-]{128}$", verifier);
            // Recomputes the S256 challenge as base64url(SHA-256(ASCII verifier)); finding it in
            // the server's log line proves the printed verifier matches the challenge the code was
            // issued for.
            var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // AUTH_SERVER_LOG must already be set in the test's own environment, or the
            // null-forgiving read fails.
            var serverLog = File.ReadAllText(Environment.GetEnvironmentVariable("AUTH_SERVER_LOG")!);
            Assert.Contains($"issued code {opened.Groups[1].Value} for code_challenge {challenge}", serverLog);
        }

        /// <summary>
        /// Each row sets one variable to a bad value and names text that the output must contain.
        /// </summary>
        [Theory]
        [InlineData("NMVS_PASSWORD", "wrong-password", "Expected redirect (303) but got Unauthorized")]
        [InlineData("NMVS_CERTIFICATE_PASSWORD", "wrong-password", "Failed to load client certificate")]
        [InlineData("BROWSER_PATH", "/nonexistent/browser", "Failed to launch browser")]
        public void FailureEndsTheProgramNamingItsCause(string variable, string value, string cause)
        {
            var (exitCode, output) = RunProgram(variable, value);

            Assert.NotEqual(0, exitCode);
            Assert.Contains(cause, output);
        }
    }
}
