/*
 * Keeps three per-user settings as files in the roaming app-data folder, creating the folder on
 * every path lookup. The API key is encrypted with the Windows Data Protection API under the
 * current-user scope, so only that Windows account can decrypt it. The model and provider are
 * stored as plain text files. A missing key loads as null, and a missing model or provider loads
 * as a fixed default.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SoldaVik
{
    public static class Gen_SecureStore
    {
        private static string GetSettingsDir()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BriladexAI");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string GetKeyPath() => Path.Combine(GetSettingsDir(), "api_key.bin");
        private static string GetModelPath() => Path.Combine(GetSettingsDir(), "model.txt");
        private static string GetProviderPath() => Path.Combine(GetSettingsDir(), "provider.txt");

        public static void SaveKey(string key)
        {
            // No extra entropy is passed, so decryption needs only the same Windows user and no
            // other secret.
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(GetKeyPath(), encrypted);
        }

        public static string? LoadKey()
        {
            if (!File.Exists(GetKeyPath())) return null;

            byte[] encrypted = File.ReadAllBytes(GetKeyPath());
            // Throws if the blob cannot be decrypted for this user; the exception is not caught
            // here.
            byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }

        public static void SaveModel(string model)
        {
            File.WriteAllText(GetModelPath(), model);
        }

        public static string LoadModel()
        {
            return File.Exists(GetModelPath()) ? File.ReadAllText(GetModelPath()) : "gpt-4o-mini";
        }

        public static void SaveProvider(string provider)
        {
            File.WriteAllText(GetProviderPath(), provider);
        }

        public static string LoadProvider()
        {
            return File.Exists(GetProviderPath()) ? File.ReadAllText(GetProviderPath()) : "OpenAI (Cloud)";
        }
    }
}
