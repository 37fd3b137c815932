using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SyveRio.Helpers
{
    /// <summary>
    /// Google sign-in for an installed app: the system browser opens Google's consent page, which
    /// redirects to a loopback listener with a code; the code and the PKCE verifier are exchanged
    /// for the id token that Firebase accepts.
    /// </summary>
    public class GoogleAuthSystemBrowser
    {
        // Custom project config: the OAuth client of type "Desktop app" in the Google project.
        private const string ClientId = "your-google-client-id.apps.googleusercontent.com";
        private const string ClientSecret = "your-google-client-secret";
        private static readonly TimeSpan WaitForUser = TimeSpan.FromMinutes(3);

        /// <summary>
        /// FIREBASE_AUTH_EMULATOR_HOST puts both Google endpoints on that host, the local stand-in.
        /// </summary>
        private static (string Authorize, string Token) Endpoints()
        {
            string? emulator = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST");
            return string.IsNullOrEmpty(emulator)
                ? ("https://accounts.google.com/o/oauth2/v2/auth", "https://oauth2.googleapis.com/token")
                : ($"http://{emulator}/o/oauth2/v2/auth", $"http://{emulator}/token");
        }

        /// <summary>
        /// The id token, or null when the user refuses consent or does not answer in time; a wrong
        /// state, a missing code or a refused token exchange throws, with the user's message.
        /// </summary>
        public async Task<string?> GetGoogleIdToken()
        {
            var (authorizeUrl, tokenUrl) = Endpoints();
            string redirectUri = $"http://127.0.0.1:{GetFreePort()}/";
            string state = RandomToken(16);
            string verifier = RandomToken(32);
            string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();
            try
            {
                string url = $"{authorizeUrl}?response_type=code&scope={Uri.EscapeDataString("openid email profile")}" +
                             $"&client_id={Uri.EscapeDataString(ClientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                             $"&state={state}&code_challenge={challenge}&code_challenge_method=S256";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

                var contextTask = listener.GetContextAsync();
                if (await Task.WhenAny(contextTask, Task.Delay(WaitForUser)) != contextTask)
                {
                    // listener.Stop() fails the pending task; observing it keeps the timeout a quiet cancel.
                    _ = contextTask.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    System.Console.WriteLine("[GoogleAuth] No answer from the browser in time.");
                    return null;
                }

                var context = await contextTask;
                string? code = context.Request.QueryString["code"];
                string? error = context.Request.QueryString["error"];
                bool stateOk = context.Request.QueryString["state"] == state;

                byte[] page = Encoding.UTF8.GetBytes("<html dir=\"rtl\"><head><meta charset=\"utf-8\"></head><body style=\"font-family:sans-serif;text-align:center;margin-top:60px\">" +
                    "<h2>يمكنك إغلاق هذه النافذة والعودة إلى التطبيق.</h2></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = page.Length;
                await context.Response.OutputStream.WriteAsync(page);
                context.Response.Close();

                if (error == "access_denied")
                {
                    System.Console.WriteLine("[GoogleAuth] The user refused consent.");
                    return null;
                }
                if (error != null || !stateOk || string.IsNullOrEmpty(code))
                {
                    System.Console.WriteLine($"[GoogleAuth] Sign-in not completed: {error ?? "state or code missing"}");
                    throw new InvalidOperationException("لم تكتمل عملية تسجيل الدخول بجوجل. يرجى المحاولة مرة أخرى.");
                }

                using var http = new HttpClient();
                using var response = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "code", code },
                    { "client_id", ClientId },
                    { "client_secret", ClientSecret },
                    { "redirect_uri", redirectUri },
                    { "grant_type", "authorization_code" },
                    { "code_verifier", verifier }
                }));
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    System.Console.WriteLine($"[GoogleAuth] Token exchange refused: {body}");
                    throw new InvalidOperationException("رفضت جوجل تسجيل الدخول. يرجى المحاولة مرة أخرى.");
                }
                return (string?)JObject.Parse(body)["id_token"];
            }
            finally
            {
                listener.Stop();
            }
        }

        private static int GetFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
