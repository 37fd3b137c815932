using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Xunit;

namespace SyveRio.Tests
{
    /// <summary>
    /// Points local application data at a temporary folder and writes the service account file
    /// FirebaseService needs, with a fresh key; nothing reaches Google.
    /// </summary>
    public class AppFixture
    {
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
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
