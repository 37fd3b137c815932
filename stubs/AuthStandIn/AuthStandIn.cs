// Stand-in for Firebase Authentication (the identitytoolkit v1 REST calls the app and FirebaseAdmin
// make) and for Google's consent and token endpoints, answering as one Google user who consents.
// Start: dotnet run --project stubs/AuthStandIn -- --urls http://127.0.0.1:9099 --google-email a@b.c --google-name "A B"
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AuthStandIn
{
    public static class Program
    {
        private sealed record Account(string LocalId, string Email, string DisplayName)
        {
            public string? PasswordHash { get; set; }
        }

        private sealed record Grant(string Challenge, string RedirectUri);

        public static void Main(string[] args) => Build(args).Run();

        /// <summary>
        /// The server, not yet started; options: --urls, --google-email, --google-name.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            string googleEmail = app.Configuration["google-email"] ?? "student@example.com";
            string googleName = app.Configuration["google-name"] ?? "Google Student";
            var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
            var grants = new ConcurrentDictionary<string, Grant>();
            var resetRequests = new ConcurrentQueue<string>();

            app.MapPost("/identitytoolkit.googleapis.com/v1/{**method}", async (string method, HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
                string email = (string?)body["email"] ?? string.Empty;
                string? password = (string?)body["password"];

                switch (method[(method.LastIndexOf('/') + 1)..])
                {
                    case "accounts:signUp":
                        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Error("INVALID_EMAIL");
                        if (password == null || password.Length < 6) return Error("WEAK_PASSWORD : Password should be at least 6 characters");
                        var created = new Account(NewId(), email, string.Empty) { PasswordHash = Hash(password) };
                        if (!accounts.TryAdd(email, created)) return Error("EMAIL_EXISTS");
                        return Results.Json(Session(created));

                    case "accounts:signInWithPassword":
                        if (!accounts.TryGetValue(email, out var account)) return Error("EMAIL_NOT_FOUND");
                        if (account.PasswordHash == null || account.PasswordHash != Hash(password ?? string.Empty)) return Error("INVALID_PASSWORD");
                        return Results.Json(Session(account));

                    case "accounts:signInWithIdp":
                        var form = System.Web.HttpUtility.ParseQueryString((string?)body["postBody"] ?? string.Empty);
                        // The claims are read without checking signature, audience or expiry, all
                        // of which Firebase verifies.
                        JsonObject? claims = ReadJwt(form["id_token"]);
                        string? idpEmail = (string?)claims?["email"];
                        if (idpEmail == null) return Error("INVALID_IDP_RESPONSE");
                        bool isNew = !accounts.ContainsKey(idpEmail);
                        var googleAccount = accounts.GetOrAdd(idpEmail, e => new Account(NewId(), e, (string?)claims!["name"] ?? string.Empty));
                        var answer = Session(googleAccount);
                        answer["displayName"] = googleAccount.DisplayName;
                        answer["fullName"] = googleAccount.DisplayName;
                        answer["isNewUser"] = isNew;
                        return Results.Json(answer);

                    case "accounts:sendOobCode":
                        if ((string?)body["requestType"] != "PASSWORD_RESET") return Error("INVALID_REQ_TYPE");
                        if (!accounts.ContainsKey(email)) return Error("EMAIL_NOT_FOUND");
                        // Firebase emails a reset link; this stub only queues the address and logs
                        // it.
                        resetRequests.Enqueue(email);
                        Console.WriteLine($"[AuthStandIn] Password reset requested for {email}");
                        return Results.Json(new { email });

                    case "accounts:update":
                        // The user is found only by localId in the body; an idToken naming the
                        // user is ignored and no credentials are checked.
                        var target = accounts.Values.FirstOrDefault(a => a.LocalId == (string?)body["localId"]);
                        if (target == null) return Error("USER_NOT_FOUND");
                        if (password != null)
                        {
                            if (password.Length < 6) return Error("WEAK_PASSWORD : Password should be at least 6 characters");
                            target.PasswordHash = Hash(password);
                        }
                        return Results.Json(new { localId = target.LocalId, email = target.Email });

                    case "accounts:lookup":
                        // Only localId is matched, and emailVerified and disabled are always
                        // false, whatever the account.
                        var ids = (body["localId"] as JsonArray)?.Select(n => (string?)n).ToHashSet() ?? new HashSet<string?>();
                        var users = accounts.Values.Where(a => ids.Contains(a.LocalId))
                            .Select(a => new { localId = a.LocalId, email = a.Email, displayName = a.DisplayName, emailVerified = false, disabled = false });
                        return Results.Json(new { kind = "identitytoolkit#GetAccountInfoResponse", users });

                    default:
                        return Results.NotFound();
                }
            });

            // Google's consent page, answering at once as the configured user who consents.
            app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) =>
            {
                string? redirectUri = request.Query["redirect_uri"];
                string? challenge = request.Query["code_challenge"];
                // Google also accepts plain PKCE challenges and checks client_id; this stub
                // refuses anything but S256 and ignores client_id.
                if (string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(challenge) || request.Query["code_challenge_method"] != "S256")
                    return Results.BadRequest(new { error = "invalid_request" });
                string code = NewId();
                grants[code] = new Grant(challenge!, redirectUri!);
                return Results.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(request.Query["state"].ToString())}");
            });

            app.MapPost("/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                // client_id, client_secret and grant_type are not checked here, unlike Google's
                // token endpoint.
                if (!grants.TryRemove(form["code"].ToString(), out var grant) || grant.RedirectUri != form["redirect_uri"]
                    || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != grant.Challenge)
                    return Results.BadRequest(new { error = "invalid_grant" });

                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var claims = new JsonObject
                {
                    ["iss"] = "https://accounts.google.com", ["aud"] = form["client_id"].ToString(),
                    ["sub"] = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(googleEmail)))[..21],
                    ["email"] = googleEmail, ["email_verified"] = true, ["name"] = googleName,
                    ["iat"] = now, ["exp"] = now + 3600
                };
                // Unsigned (alg none): only this stand-in reads it back.
                string idToken = $"{Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}"))}.{Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()))}.";
                return Results.Json(new { access_token = NewId(), id_token = idToken, token_type = "Bearer", expires_in = 3600 });
            });

            return app;
        }

        private static IResult Error(string message) =>
            Results.Json(new { error = new { code = 400, message, errors = new[] { new { message, domain = "global", reason = "invalid" } } } }, statusCode: 400);

        /// <summary>
        /// Both tokens are random strings, not the signed JWT Firebase issues, so they cannot be
        /// decoded or verified.
        /// </summary>
        private static JsonObject Session(Account account) => new JsonObject
        {
            ["localId"] = account.LocalId, ["email"] = account.Email,
            ["idToken"] = NewId(), ["refreshToken"] = NewId(), ["expiresIn"] = "3600"
        };

        private static JsonObject? ReadJwt(string? jwt)
        {
            try
            {
                string payload = jwt!.Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                return JsonNode.Parse(Convert.FromBase64String(payload)) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("stand-in:" + password)));

        private static string NewId() => Base64Url(RandomNumberGenerator.GetBytes(21));

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
