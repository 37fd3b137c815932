using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Xunit;

namespace SyveRio.Tests
{
    /// <summary>
    /// Points local application data at a temporary folder and writes the service account file
    /// FirebaseService needs, with a fresh key; nothing reaches Google. Sign-in goes to the
    /// stand-in in stubs/, started here, and the browser is stubs/xdg-open.
    /// </summary>
    public class AppFixture
    {
        public const string GoogleEmail = "google.student@example.com";
        public const string GoogleName = "طالب جوجل";
        public string DataDir { get; }

        public AppFixture()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "syverio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);

            using var rsa = RSA.Create(2048);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "firebase-service-account.json"), JsonConvert.SerializeObject(new
            {
                type = "service_account",
                project_id = "syverio-test",
                private_key_id = "test-key",
                private_key = rsa.ExportPkcs8PrivateKeyPem(),
                client_email = "tests@syverio-test.iam.gserviceaccount.com",
                client_id = "1",
                token_uri = "https://oauth2.googleapis.com/token"
            }));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var authStandIn = AuthStandIn.Program.Build(new[] { "--urls", $"http://127.0.0.1:{port}", "--google-email", GoogleEmail, "--google-name", GoogleName });
            authStandIn.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", $"127.0.0.1:{port}");

            string stubs = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "xdg-open"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
            // Prepending with the Unix ':' separator makes the stub xdg-open win over any system
            // one.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
