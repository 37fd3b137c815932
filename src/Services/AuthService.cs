/*
 * Signs users in and up by posting JSON to the Firebase Authentication REST endpoints, then reads
 * or creates the users/{uid} profile through FirebaseService. Both sign-in paths end in
 * CompleteSignIn, which refuses deleted accounts and binds a student to this computer's id from
 * DeviceIdHelper. The accepted profile becomes CurrentUser and is serialized into the cache, which
 * CheckOfflineSession reads back at start and VerifyDeviceSessionOnline later checks against the
 * server. Public methods report refused or failed requests as a false flag with text for the user.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyveRio.Helpers;
using SyveRio.Models;

namespace SyveRio.Services
{
    /// <summary>
    /// Firebase Authentication accounts through its REST API, the users/{uid} profile through
    /// FirebaseService, the one-device rule for students, and the signed-in user kept in the cache
    /// for offline starts.
    /// </summary>
    public class AuthService
    {
        private static AuthService? _instance;
        /// <summary>
        /// Created on first access and shared after that; the private constructor leaves this the
        /// only way to get an instance.
        /// </summary>
        public static AuthService Instance => _instance ??= new AuthService();

        // Custom project config: the Web API key of the Firebase project.
        private const string WebApiKey = "your-firebase-web-api-key";
        /// <summary>
        /// Cache key of the signed-in user's JSON; CacheService turns it into the file
        /// current_user.cache.
        /// </summary>
        private const string SessionCacheKey = "current_user";
        /// <summary>
        /// Returned as the text of a refused sign-in, in place of a user message, when a student's
        /// profile is bound to another computer.
        /// </summary>
        private const string DeviceMismatch = "DEVICE_MISMATCH";

        /// <summary>
        /// One client for all calls; after 30 seconds a request is cancelled, which Call reports as
        /// a connection failure.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly CacheService _cache = new CacheService();

        public UserModel? CurrentUser { get; private set; }

        private AuthService() { }

        /// <summary>
        /// FIREBASE_AUTH_EMULATOR_HOST (host:port) sends the requests to a local emulator, the same
        /// setting FirebaseAdmin follows.
        /// </summary>
        private static string Endpoint(string method)
        {
            string? emulator = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST");
            string root = string.IsNullOrEmpty(emulator)
                ? "https://identitytoolkit.googleapis.com/v1/"
                : $"http://{emulator}/identitytoolkit.googleapis.com/v1/";
            return $"{root}{method}?key={WebApiKey}";
        }

        public async Task<(bool, string)> SignIn(string email, string password)
        {
            var (account, error) = await Call("accounts:signInWithPassword", new { email = email.Trim(), password, returnSecureToken = true });
            if (account == null) return (false, error);

            // localId is the Firebase uid, the same id that names the users document.
            var user = await FirebaseService.Instance.GetUserByUid((string)account["localId"]!);
            if (user == null) return (false, "تعذر العثور على بيانات الحساب. يرجى التواصل مع الإدارة.");
            return await CompleteSignIn(user);
        }

        public async Task<(bool, string)> SignInWithGoogle(string idToken)
        {
            // postBody carries the Google id token in form style, so the token is URL-escaped;
            // requestUri is a field this call requires.
            var (account, error) = await Call("accounts:signInWithIdp", new
            {
                postBody = $"id_token={Uri.EscapeDataString(idToken)}&providerId=google.com",
                requestUri = "http://localhost",
                returnSecureToken = true
            });
            if (account == null) return (false, error);

            string uid = (string)account["localId"]!;
            var user = await FirebaseService.Instance.GetUserByUid(uid);
            // Only a missing profile is created here; an existing one keeps its device binding and
            // role for CompleteSignIn to check.
            if (user == null)
            {
                // First Google sign-in: the profile is made as a registration makes it.
                user = NewStudent(uid, (string?)account["displayName"] ?? (string?)account["fullName"] ?? string.Empty,
                    (string?)account["email"] ?? string.Empty, string.Empty);
                try
                {
                    await FirebaseService.Instance.CreateUserDocument(user);
                }
                catch (Exception)
                {
                    return (false, "تعذر إنشاء بيانات الحساب. يرجى المحاولة مرة أخرى.");
                }
            }
            return await CompleteSignIn(user);
        }

        public async Task<(bool, string)> Register(string name, string email, string phone, string password)
        {
            var (account, error) = await Call("accounts:signUp", new { email = email.Trim(), password, returnSecureToken = true });
            if (account == null) return (false, error);

            // NewStudent binds the profile to this computer at once, so Register needs no
            // CompleteSignIn and calls SetSession directly.
            var user = NewStudent((string)account["localId"]!, name.Trim(), email.Trim(), phone.Trim());
            try
            {
                await FirebaseService.Instance.CreateUserDocument(user);
            }
            catch (Exception)
            {
                // By this point the Authentication account already exists; only the profile write
                // failed.
                return (false, "تم إنشاء الحساب ولكن تعذر حفظ بياناته. يرجى المحاولة مرة أخرى.");
            }
            SetSession(user);
            return (true, "تم إنشاء الحساب بنجاح");
        }

        public async Task<(bool, string)> ForgotPassword(string email)
        {
            // Asks Firebase to email a reset link; the success text does not depend on anything in
            // the answer.
            var (result, error) = await Call("accounts:sendOobCode", new { requestType = "PASSWORD_RESET", email = email.Trim() });
            if (result == null) return (false, error);
            return (true, "تم إرسال رابط إعادة تعيين كلمة المرور إلى بريدك الإلكتروني.");
        }

        /// <summary>
        /// Restores the stored session without the network: true when a user of this computer is
        /// stored.
        /// </summary>
        public Task<bool> CheckOfflineSession()
        {
            try
            {
                string? json = _cache.GetCachedData(SessionCacheKey);
                // An empty or missing cache entry gives null and so false; a corrupt one throws in
                // JsonConvert and is caught below.
                var user = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<UserModel>(json);
                // Admins pass on any computer; a student passes only when the stored deviceId
                // equals this computer's id.
                if (user != null && (user.Role == "admin" || user.DeviceId == DeviceIdHelper.GetUniqueDeviceId()))
                {
                    CurrentUser = user;
                    return Task.FromResult(true);
                }
            }
            catch (Exception ex)
            {
                // The unreadable entry is left in the cache; the method only reports that there is
                // no session.
                System.Console.WriteLine($"[Auth] Stored session unreadable: {ex.Message}");
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Reads the profile again: false, and signed out, when the account was deleted or is no
        /// longer bound to this computer. Without an answer from the server the session stays.
        /// </summary>
        public async Task<bool> VerifyDeviceSessionOnline()
        {
            var current = CurrentUser;
            if (current == null) return false;

            // Checked against the fresh profile rather than CurrentUser, so a binding or role
            // changed on the server takes effect here.
            var user = await FirebaseService.Instance.GetUserByUid(current.Uid);
            if (user == null) return true;

            // A deleted account fails on any device; an admin otherwise passes; a student fails
            // when the server now holds another computer's id.
            if (user.Role == "deleted" || (user.Role != "admin" && user.DeviceId != DeviceIdHelper.GetUniqueDeviceId()))
            {
                SignOut();
                return false;
            }
            // The fresh profile replaces the cached copy, so later offline starts see the server's
            // current data.
            SetSession(user);
            return true;
        }

        public void SignOut()
        {
            CurrentUser = null;
            _cache.Remove(SessionCacheKey);
        }

        public void UpdateCurrentUserLocal(string name, string phone)
        {
            if (CurrentUser == null) return;
            CurrentUser.Name = name;
            CurrentUser.Phone = phone;
            // Only the in-memory user and the cache change here; this method writes nothing to
            // Firestore.
            SetSession(CurrentUser);
        }

        /// <summary>
        /// Applies the account rules shared by both sign-in ways: deleted accounts are refused, and
        /// a student is bound to the first computer that signs in.
        /// </summary>
        private async Task<(bool, string)> CompleteSignIn(UserModel user)
        {
            if (user.Role == "deleted") return (false, "تم حذف هذا الحساب. يرجى التواصل مع الإدارة.");

            // Admins are not bound to a device and keep whatever deviceId they have.
            if (user.Role != "admin")
            {
                string thisDevice = DeviceIdHelper.GetUniqueDeviceId();
                // An empty deviceId means the account is not yet bound; the computer signing in
                // now claims it.
                if (string.IsNullOrEmpty(user.DeviceId))
                {
                    try
                    {
                        // The server is written first; if that fails, the user stays unbound and
                        // is refused, and a later sign-in tries the binding again.
                        await FirebaseService.Instance.UpdateUserField(user.Uid, "deviceId", thisDevice);
                    }
                    catch (Exception)
                    {
                        return (false, "تعذر ربط الحساب بهذا الجهاز. يرجى المحاولة مرة أخرى.");
                    }
                    // The local copy then matches the server, so the cached session carries the
                    // binding and passes CheckOfflineSession.
                    user.DeviceId = thisDevice;
                }
                else if (user.DeviceId != thisDevice)
                {
                    return (false, DeviceMismatch);
                }
            }

            SetSession(user);
            return (true, "تم تسجيل الدخول بنجاح");
        }

        /// <summary>
        /// Every new profile starts as an unsubscribed student already bound to this computer, with
        /// a UTC creation time.
        /// </summary>
        private static UserModel NewStudent(string uid, string name, string email, string phone) => new UserModel
        {
            Uid = uid,
            Name = name,
            Email = email,
            Phone = phone,
            Role = "student",
            DeviceId = DeviceIdHelper.GetUniqueDeviceId(),
            IsSubscribed = false,
            SubscribedCategories = new List<string>(),
            CreatedAt = DateTime.UtcNow
        };

        private void SetSession(UserModel user)
        {
            CurrentUser = user;
            // The whole model is stored as JSON, including RowNumber, which has no Firestore
            // attribute but is a public property.
            _cache.CacheData(SessionCacheKey, JsonConvert.SerializeObject(user));
        }

        /// <summary>
        /// Posts to the REST API; returns the answer, or null with the user's message.
        /// </summary>
        private static async Task<(JObject?, string)> Call(string method, object body)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(Endpoint(method), content);
                string text = await response.Content.ReadAsStringAsync();
                // Only the two exception types in the filter below are caught; anything else, such
                // as JObject.Parse failing on a success body, reaches the caller.
                if (response.IsSuccessStatusCode) return (JObject.Parse(text), string.Empty);

                string code = string.Empty;
                // Error bodies look like {"error":{"message":"EMAIL_EXISTS"}}; a body that is not
                // JSON or lacks the field leaves code empty, which MessageFor maps to the general
                // message.
                try { code = (string?)JObject.Parse(text)["error"]?["message"] ?? string.Empty; } catch (JsonException) { }
                System.Console.WriteLine($"[Auth] {method} refused: {code}");
                return (null, MessageFor(code));
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                System.Console.WriteLine($"[Auth] {method} failed: {ex.Message}");
                return (null, "تعذر الاتصال بالخادم. تحقق من اتصال الإنترنت وحاول مرة أخرى.");
            }
        }

        /// <summary>
        /// Firebase sends codes such as "WEAK_PASSWORD : Password should be at least 6 characters";
        /// the code before any detail picks the message.
        /// </summary>
        private static string MessageFor(string error)
        {
            // Splits on spaces and colons with empty parts removed: "INVALID_EMAIL" gives itself,
            // and an empty string gives no parts and so an empty code, which falls to the default
            // message.
            string code = error.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts ? parts[0] : string.Empty;
            return code switch
            {
                "EMAIL_EXISTS" => "هذا البريد الإلكتروني مسجل مسبقاً.",
                "EMAIL_NOT_FOUND" => "هذا البريد الإلكتروني غير مسجل.",
                "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS" => "البريد الإلكتروني أو كلمة المرور غير صحيحة.",
                "WEAK_PASSWORD" => "كلمة المرور ضعيفة، يجب ألا تقل عن 6 أحرف.",
                "INVALID_EMAIL" => "صيغة البريد الإلكتروني غير صحيحة.",
                "USER_DISABLED" => "تم تعطيل هذا الحساب. يرجى التواصل مع الإدارة.",
                "TOO_MANY_ATTEMPTS_TRY_LATER" => "محاولات كثيرة، يرجى المحاولة لاحقاً.",
                _ => "حدث خطأ غير متوقع، يرجى المحاولة مرة أخرى."
            };
        }
    }
}
