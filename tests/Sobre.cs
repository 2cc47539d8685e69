using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanleFen.Tests
{
    /// <summary>Arma sobres firmados en el formato que lee VerificadorEnvelope.</summary>
    internal static class Sobre
    {
        /// <summary>
        /// PE firmado con: openssl req -x509 -newkey rsa:2048 -nodes -subj "/CN=LanleFen Pruebas" ...;
        /// osslsigncode sign -certs cert.pem -key clave.pem -h sha256 -in Hola.dll -out firmado.exe
        /// </summary>
        public const string Firmado = "datos/firmado.exe";
        public const string Firmante = "LanleFen Pruebas";

        public static string Payload(string version, string sha256, long bytes, string firmante = Firmante)
            => JsonSerializer.Serialize(new { version, sha256, bytes, firmante });

        /// <summary>Firma <paramref name="payload"/>; el sobre lleva <paramref name="enviado"/> si se da.</summary>
        public static string Firmar(RSA clave, string payload, string enviado = null)
        {
            byte[] firma = clave.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return JsonSerializer.Serialize(new
            {
                payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(enviado ?? payload)),
                signature = Convert.ToBase64String(firma),
            });
        }
    }
}
