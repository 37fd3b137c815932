using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SyveRio.Helpers;
using SyveRio.Models;
using SyveRio.Services;
using Xunit;

namespace SyveRio.Tests
{
    [Collection("App")]
    public class AuthTests
    {
        private static AuthService Auth => AuthService.Instance;
        private static FirebaseService Db => FirebaseService.Instance;

        /// <summary>
        /// Register leaves the new account signed in, which callers rely on when they read
        /// Auth.CurrentUser right after it; the random email keeps accounts from clashing, and the
        /// message is shown if registration fails.
        /// </summary>
        private static async Task<string> RegisterNew(string password = "secret1")
        {
            string email = $"s{Guid.NewGuid():N}@example.com";
            var (ok, message) = await Auth.Register("سارة", email, "0599000000", password);
            Assert.True(ok, message);
            return email;
        }

        [Fact]
        public async Task RegisterThenSignIn()
        {
            string email = await RegisterNew();
            var registered = Auth.CurrentUser!;
            Assert.Equal(("سارة", email, "0599000000", "student"), (registered.Name, registered.Email, registered.Phone, registered.Role));
            var stored = await Db.GetUserByUid(registered.Uid);
            Assert.False(stored!.IsSubscribed);
            Assert.Empty(stored.SubscribedCategories);
            // Registration ties the account to this computer by storing the local device id.
            Assert.Equal(DeviceIdHelper.GetUniqueDeviceId(), stored.DeviceId);

            Auth.SignOut();
            // A wrong password fails with the generic message and leaves nobody signed in.
            var (wrongOk, wrongMessage) = await Auth.SignIn(email, "wrong-password");
            Assert.False(wrongOk);
            Assert.Equal("البريد الإلكتروني أو كلمة المرور غير صحيحة.", wrongMessage);
            Assert.Null(Auth.CurrentUser);

            Assert.True((await Auth.SignIn(email, "secret1")).Item1);
            Assert.Equal(registered.Uid, Auth.CurrentUser!.Uid);

            // A five-character password is turned down, and the message names six as the minimum.
            var (weakOk, weakMessage) = await Auth.Register("x", $"w{Guid.NewGuid():N}@example.com", "1", "12345");
            Assert.False(weakOk);
            Assert.Equal("كلمة المرور ضعيفة، يجب ألا تقل عن 6 أحرف.", weakMessage);
        }

        [Fact]
        public async Task OneDevicePerStudent()
        {
            string email = await RegisterNew();
            string uid = Auth.CurrentUser!.Uid;
            Auth.SignOut();

            // Writing another id into deviceId stands for an account first used elsewhere; sign-in
            // then answers with the DEVICE_MISMATCH code instead of a readable message.
            await Db.UpdateUserField(uid, "deviceId", "another-computer");
            Assert.Equal((false, "DEVICE_MISMATCH"), await Auth.SignIn(email, "secret1"));
            Assert.Null(Auth.CurrentUser);

            // After the reset, the next sign-in binds the account to this computer again, as the
            // read-back below shows.
            await Db.ResetUserDeviceId(uid);
            Assert.True((await Auth.SignIn(email, "secret1")).Item1);
            Assert.Equal(DeviceIdHelper.GetUniqueDeviceId(), (await Db.GetUserByUid(uid))!.DeviceId);

            // Admins are never bound to a computer; deleted accounts can't sign in at all.
            await Db.UpdateUserField(uid, "role", "admin");
            await Db.UpdateUserField(uid, "deviceId", "another-computer");
            Assert.True((await Auth.SignIn(email, "secret1")).Item1);
            Assert.Equal("another-computer", (await Db.GetUserByUid(uid))!.DeviceId);

            // A deleted account still fails to sign in, with some message other than the device
            // one.
            await Db.DeleteUser(uid);
            var (deletedOk, deletedMessage) = await Auth.SignIn(email, "secret1");
            Assert.False(deletedOk);
            Assert.NotEqual("DEVICE_MISMATCH", deletedMessage);
        }

        [Fact]
        public async Task StartUp_StoredSessionAndOnlineCheck()
        {
            string email = await RegisterNew();
            // Registering stores a session that CheckOfflineSession accepts, and signing out
            // removes it.
            Assert.True(await Auth.CheckOfflineSession());
            Auth.SignOut();
            Assert.False(await Auth.CheckOfflineSession());

            Assert.True((await Auth.SignIn(email, "secret1")).Item1);
            string uid = Auth.CurrentUser!.Uid;
            // The subscription changes only in the store; the online check pulls the fresh
            // document into CurrentUser, as the next assertion shows.
            await Db.UpdateUserSubscription(uid, false, new() { "literary_1" });
            Assert.True(await Auth.VerifyDeviceSessionOnline());
            Assert.Contains("literary_1", Auth.CurrentUser!.SubscribedCategories);

            // With the stored device id cleared, the online check fails and ends the session both
            // in memory and in the stored copy.
            await Db.ResetUserDeviceId(uid);
            Assert.False(await Auth.VerifyDeviceSessionOnline());
            Assert.Null(Auth.CurrentUser);
            Assert.False(await Auth.CheckOfflineSession());
        }

        [Fact]
        public async Task StartUp_StoredSessionOfAnotherComputer_KeptForAdminsOnly()
        {
            // The session is written straight to the cache under current_user, as if it had been
            // saved on another computer; a student's is refused and an admin's is accepted.
            var cache = new CacheService();
            var stored = new UserModel { Uid = "u" + Guid.NewGuid().ToString("N"), Role = "student", DeviceId = "another-computer" };
            cache.CacheData("current_user", JsonConvert.SerializeObject(stored));
            Assert.False(await Auth.CheckOfflineSession());

            stored.Role = "admin";
            cache.CacheData("current_user", JsonConvert.SerializeObject(stored));
            Assert.True(await Auth.CheckOfflineSession());
            Assert.Equal(stored.Uid, Auth.CurrentUser!.Uid);
            // Signs the fake admin out so later tests don't start with it as the current user.
            Auth.SignOut();
        }

        [Fact]
        public async Task GoogleSignIn_CreatesTheStudentDocument()
        {
            string? idToken = await new GoogleAuthSystemBrowser().GetGoogleIdToken();
            Assert.False(string.IsNullOrEmpty(idToken));

            var (ok, message) = await Auth.SignInWithGoogle(idToken!);
            Assert.True(ok, message);
            var stored = await Db.GetUserByUid(Auth.CurrentUser!.Uid);
            Assert.Equal((AppFixture.GoogleName, AppFixture.GoogleEmail, "student", false), (stored!.Name, stored.Email, stored.Role, stored.IsSubscribed));
            Assert.Equal(DeviceIdHelper.GetUniqueDeviceId(), stored.DeviceId);
        }

        [Fact]
        public async Task ForgotPassword_KnownAndUnknownEmail()
        {
            string email = await RegisterNew();
            Assert.True((await Auth.ForgotPassword(email)).Item1);
            // An unknown email gets the not-registered message instead of a silent success.
            Assert.Equal((false, "هذا البريد الإلكتروني غير مسجل."), await Auth.ForgotPassword($"nobody{Guid.NewGuid():N}@example.com"));
        }

        [Fact]
        public async Task Profile_NameAndPasswordChanges()
        {
            string email = await RegisterNew();
            string uid = Auth.CurrentUser!.Uid;

            // UpdateUserProfile changes the stored document and UpdateCurrentUserLocal the
            // signed-in user; the new values still hold after CheckOfflineSession.
            Assert.True(await Db.UpdateUserProfile(uid, "سارة محمد", "0591111111"));
            Auth.UpdateCurrentUserLocal("سارة محمد", "0591111111");
            Assert.Equal("سارة محمد", Auth.CurrentUser!.Name);
            Assert.True(await Auth.CheckOfflineSession());
            Assert.Equal(("سارة محمد", "0591111111"), (Auth.CurrentUser!.Name, Auth.CurrentUser.Phone));

            // The password is changed through the data service by uid alone, without the old
            // password, and afterwards only the new one signs in.
            Assert.True(await Db.UpdateUserPassword(uid, "newsecret"));
            Auth.SignOut();
            Assert.False((await Auth.SignIn(email, "secret1")).Item1);
            Assert.True((await Auth.SignIn(email, "newsecret")).Item1);
        }
    }
}
