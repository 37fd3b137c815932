/*
 * Stores each string value as a UTF-8 text file named after its escaped key; when a file operation
 * fails it logs the error and returns null or does nothing, instead of throwing.
 */
using System;
using System.IO;

namespace SyveRio.Services
{
    /// <summary>
    /// Small string store for offline use: one file per key under the app's folder in local
    /// application data, so every instance, and every later run, sees the same values.
    /// </summary>
    public class CacheService
    {
        /// <summary>
        /// Static, so every instance in the process takes the same lock around the shared files.
        /// </summary>
        private static readonly object FileLock = new object();

        private static string CacheDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyveRio", "Cache");

        /// <summary>
        /// EscapeDataString keeps a key to one file name: "a/b" becomes the file a%2Fb.cache.
        /// </summary>
        private static string PathFor(string key) => Path.Combine(CacheDir, Uri.EscapeDataString(key) + ".cache");

        public void CacheData(string key, string value)
        {
            try
            {
                lock (FileLock)
                {
                    // The folder is made before each write, so a write succeeds even when the
                    // folder does not exist yet.
                    Directory.CreateDirectory(CacheDir);
                    File.WriteAllText(PathFor(key), value);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[Cache] Error writing {key}: {ex.Message}");
            }
        }

        public string? GetCachedData(string key)
        {
            try
            {
                lock (FileLock)
                {
                    string path = PathFor(key);
                    // A key never written gives null, the same as a failed read.
                    return File.Exists(path) ? File.ReadAllText(path) : null;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[Cache] Error reading {key}: {ex.Message}");
                return null;
            }
        }

        public void Remove(string key)
        {
            try
            {
                lock (FileLock)
                {
                    File.Delete(PathFor(key));
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[Cache] Error removing {key}: {ex.Message}");
            }
        }
    }
}
