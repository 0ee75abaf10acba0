using System;
using System.Security.Cryptography;
using System.Text;

namespace Calvedor.Licensing
{
    public static class MachineFingerprint
    {
        /// <summary>
        /// First 16 hex digits of SHA-256(salt + "|" + MACHINE NAME), upper-case; the salt is the
        /// registered product's FingerprintSalt.
        /// </summary>
        public static string Get()
        {
            string salt = LicenseContext.Product?.FingerprintSalt ?? "";
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "|" + Environment.MachineName.ToUpperInvariant()));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
