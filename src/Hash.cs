using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanleFen.Core
{
    internal static class Hash
    {
        /// <summary>Hex en minúscula.</summary>
        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>El SHA-256 del stream desde su posición actual, en <see cref="Hex"/>.</summary>
        public static string Sha256Hex(Stream s)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(s));
        }
    }
}
