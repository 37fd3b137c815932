using System;
using System.Security.Cryptography;
using System.Text;

namespace SyveRio.Helpers
{
    public static class DeviceIdHelper
    {
        /// <summary>
        /// A hash of values every OS reports and that stay the same across runs, so one computer
        /// always gets the same id and the account binding survives restarts.
        /// </summary>
        public static string GetUniqueDeviceId()
        {
            string raw = string.Join("|",
                Environment.MachineName,
                Environment.UserName,
                Environment.ProcessorCount,
                Environment.OSVersion.Platform,
                Environment.Is64BitOperatingSystem);
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}
