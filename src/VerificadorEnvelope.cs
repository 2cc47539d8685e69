/*
 * Checks a manifest envelope in a fixed order: it reads the outer JSON, decodes both base64
 * fields, and verifies an RSA PKCS#1 v1.5 SHA-256 signature over the raw payload bytes. Only after
 * that does it parse the payload and validate each field. Each rejection returns false with a
 * short motivo and a null Manifiesto.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanleFen.Core
{
    /// <summary>
    /// Verifica el sobre firmado del manifiesto:
    /// <c>{"payload":"&lt;base64 del JSON&gt;","signature":"&lt;base64 de la firma RSA PKCS#1 v1.5 con SHA-256 del payload&gt;"}</c>.
    /// Ningún campo se usa antes de que la firma verifique con la clave del publicador.
    /// </summary>
    public sealed class VerificadorEnvelope
    {
        /// <summary>
        /// Both separators are listed explicitly because Path.GetInvalidFileNameChars does not
        /// include the backslash on every platform.
        /// </summary>
        private static readonly char[] Separadores = { '/', '\\' };

        private readonly RSA _clave;

        public VerificadorEnvelope(RSA clavePublica)
        {
            _clave = clavePublica ?? throw new ArgumentNullException(nameof(clavePublica));
        }

        /// <summary>
        /// On success motivo is null; on failure m is null and motivo names the first check that
        /// failed.
        /// </summary>
        public bool TryParsear(string manifiesto, out Manifiesto m, out string motivo)
        {
            m = null;
            var sobre = JsonTolerante.Objeto(manifiesto);
            // Each field must be a JSON string; a number, an object or a missing key all give
            // "sobre ilegible".
            if (sobre == null || !sobre.TryGetValue("payload", out object p) || !(p is string payload64)
                || !sobre.TryGetValue("signature", out object s) || !(s is string firma64))
            {
                motivo = "sobre ilegible";
                return false;
            }

            byte[] payload, firma;
            try
            {
                payload = Convert.FromBase64String(payload64);
                firma = Convert.FromBase64String(firma64);
            }
            catch (FormatException)
            {
                motivo = "base64 invalido";
                return false;
            }

            bool valida;
            // A CryptographicException counts as a bad signature, so a signature that cannot be
            // checked gets the same motivo as one that does not match.
            try { valida = _clave.VerifyData(payload, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
            catch (CryptographicException) { valida = false; }
            if (!valida)
            {
                motivo = "la firma no verifica";
                return false;
            }

            // The payload is decoded and parsed only after the signature has verified, so every
            // field below comes from the signed bytes.
            var campos = JsonTolerante.Objeto(Encoding.UTF8.GetString(payload));
            if (campos == null)
            {
                motivo = "payload ilegible";
                return false;
            }
            // La versión nombra una carpeta: nada que salga de la carpeta temporal ni que el sistema rechace.
            if (!campos.TryGetValue("version", out object v) || !(v is string version) || version.Length == 0
                || version == "." || version == ".."
                || version.IndexOfAny(Separadores) >= 0 || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                motivo = "version invalida";
                return false;
            }
            // Hex digits of either case are accepted here. For example, 64 'A' characters pass and
            // are lowercased at construction.
            if (!campos.TryGetValue("sha256", out object h) || !(h is string sha) || sha.Length != 64
                || !sha.All(Uri.IsHexDigit))
            {
                motivo = "sha256 invalido";
                return false;
            }
            // JsonTolerante yields a long only for integral numbers, so a fractional value arrives
            // as a double and is rejected, as are zero and negative values.
            if (!campos.TryGetValue("bytes", out object b) || !(b is long bytes) || bytes <= 0)
            {
                motivo = "bytes invalido";
                return false;
            }
            if (!campos.TryGetValue("firmante", out object f) || !(f is string firmante) || firmante.Length == 0)
            {
                motivo = "firmante invalido";
                return false;
            }

            // Lowercasing makes Sha256 comparable with the lowercase output of Hash.Hex.
            m = new Manifiesto { Version = version, Sha256 = sha.ToLowerInvariant(), Bytes = bytes, Firmante = firmante };
            motivo = null;
            return true;
        }
    }
}
