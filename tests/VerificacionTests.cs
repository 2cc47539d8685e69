/*
 * Checks VerificadorEnvelope with freshly generated keys and Autenticode.Verificar against a
 * signed sample PE. The envelope tests cover a valid envelope, a payload changed after signing and
 * a version that leaves the folder. The Authenticode test expects one specific verdict for each
 * case: a valid signature, the wrong signer, an unsigned file and a file with one byte changed.
 */
using System.IO;
using System.Security.Cryptography;
using LanleFen.Core;
using Xunit;

namespace LanleFen.Tests
{
    public class VerificacionTests
    {
        /// <summary>
        /// Uppercase hex lets the first test check that the parsed Sha256 comes back lowercase.
        /// </summary>
        private static readonly string Sha = new string('A', 64);

        [Fact]
        public void ElSobreFirmadoPasaYUnoAlteradoNo()
        {
            using (var clave = RSA.Create(2048))
            {
                var verificador = new VerificadorEnvelope(clave);
                Assert.True(verificador.TryParsear(Sobre.Firmar(clave, Sobre.Payload("2.4.1", Sha, 123)), out var m, out _));
                Assert.Equal(("2.4.1", new string('a', 64), 123L, Sobre.Firmante), (m.Version, m.Sha256, m.Bytes, m.Firmante));

                // El payload cambia después de firmado: la firma ya no calza.
                string alterado = Sobre.Firmar(clave, Sobre.Payload("2.4.1", Sha, 123), Sobre.Payload("2.4.1", Sha, 124));
                // A failure must leave m null and report the motivo.
                Assert.False(verificador.TryParsear(alterado, out m, out string motivo));
                Assert.Null(m);
                Assert.Equal("la firma no verifica", motivo);
            }
        }

        [Fact]
        public void UnaVersionQueSaleDeLaCarpetaSeRechaza()
        {
            using (var clave = RSA.Create(2048))
            {
                // ".." passes the separator check, so it has to be caught by the explicit
                // comparison.
                Assert.False(new VerificadorEnvelope(clave).TryParsear(Sobre.Firmar(clave, Sobre.Payload("..", Sha, 123)), out _, out string motivo));
                Assert.Equal("version invalida", motivo);
            }
        }

        [Fact]
        public void AutenticodeDaUnVeredictoPorCadaCaso()
        {
            Assert.Equal(Autenticode.Veredicto.Valido, Autenticode.Verificar(Sobre.Firmado, Sobre.Firmante));
            // The signature and digest still verify; only the expected CN differs.
            Assert.Equal(Autenticode.Veredicto.OtroFirmante, Autenticode.Verificar(Sobre.Firmado, "Otro"));
            // El ensamblado de la biblioteca es un PE sin firma Authenticode.
            Assert.Equal(Autenticode.Veredicto.SinFirma, Autenticode.Verificar(typeof(Descargador).Assembly.Location, Sobre.Firmante));

            string copia = Path.GetTempFileName();
            try
            {
                byte[] bytes = File.ReadAllBytes(Sobre.Firmado);
                // The DigestoNoCalza verdict depends on offset 600 lying inside the hashed ranges,
                // outside the checksum, the directory entry and the certificate table.
                bytes[600] ^= 1;
                File.WriteAllBytes(copia, bytes);
                Assert.Equal(Autenticode.Veredicto.DigestoNoCalza, Autenticode.Verificar(copia, Sobre.Firmante));
            }
            finally { File.Delete(copia); }
        }
    }
}
