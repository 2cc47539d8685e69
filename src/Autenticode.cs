using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace LanleFen.Core
{
    /// <summary>
    /// La firma Authenticode de un PE, en código administrado: la tabla de certificados del PE
    /// lleva un PKCS#7 SignedData cuyo SpcIndirectDataContent trae el digesto del archivo. No se
    /// valida la cadena del certificado: el manifiesto firmado ya nombra al firmante.
    /// </summary>
    public static class Autenticode
    {
        public enum Veredicto
        {
            Valido,
            SinFirma,
            FirmaInvalida,
            DigestoNoCalza,
            OtroFirmante,
            Error,
        }

        private const string OidSha256 = "2.16.840.1.101.3.4.2.1";

        /// <summary>Índice de la tabla de certificados en los directorios de datos.</summary>
        private const int DirectorioCertificados = 4;

        /// <summary>
        /// Comprueba la firma del archivo contra el firmante esperado (el CN del certificado). El
        /// archivo se abre con <see cref="FileShare.Read"/>: Descargador lo tiene abierto mientras pregunta.
        /// </summary>
        public static Veredicto Verificar(string ruta, string firmante)
        {
            try
            {
                using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var lector = new BinaryReader(fs);
                    fs.Position = 0x3C;
                    long pe = lector.ReadInt32();
                    fs.Position = pe;
                    if (lector.ReadUInt32() != 0x00004550) return Veredicto.Error; // "PE\0\0"
                    long opcional = pe + 24;
                    fs.Position = opcional;
                    ushort magia = lector.ReadUInt16();
                    long checksum = opcional + 64;
                    long entrada = opcional + (magia == 0x20B ? 112 : 96) + DirectorioCertificados * 8;
                    fs.Position = entrada;
                    long tabla = lector.ReadUInt32();
                    long largo = lector.ReadUInt32();
                    if (largo == 0) return Veredicto.SinFirma;

                    // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType y el PKCS#7.
                    fs.Position = tabla;
                    int largoCert = lector.ReadInt32();
                    lector.ReadUInt16();
                    if (lector.ReadUInt16() != 0x0002) return Veredicto.SinFirma; // WIN_CERT_TYPE_PKCS_SIGNED_DATA
                    var cms = new SignedCms();
                    cms.Decode(lector.ReadBytes(largoCert - 8));
                    try { cms.CheckSignature(true); }
                    catch (CryptographicException) { return Veredicto.FirmaInvalida; }

                    // SpcIndirectDataContent ::= SEQUENCE { data, messageDigest DigestInfo }
                    var contenido = new AsnReader(cms.ContentInfo.Content, AsnEncodingRules.BER).ReadSequence();
                    contenido.ReadEncodedValue();
                    var digestInfo = contenido.ReadSequence();
                    string algoritmo = digestInfo.ReadSequence().ReadObjectIdentifier();
                    byte[] digesto = digestInfo.ReadOctetString();
                    // Se omiten el checksum, la entrada del directorio de certificados y la tabla misma.
                    using (var sha = SHA256.Create())
                    {
                        Hashear(fs, sha, 0, checksum);
                        Hashear(fs, sha, checksum + 4, entrada);
                        Hashear(fs, sha, entrada + 8, tabla);
                        Hashear(fs, sha, tabla + largo, fs.Length);
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        if (algoritmo != OidSha256 || !sha.Hash.SequenceEqual(digesto)) return Veredicto.DigestoNoCalza;
                    }

                    var certificado = cms.SignerInfos[0].Certificate;
                    return certificado != null && certificado.GetNameInfo(X509NameType.SimpleName, false) == firmante
                        ? Veredicto.Valido
                        : Veredicto.OtroFirmante;
                }
            }
            catch (Exception)
            {
                return Veredicto.Error;
            }
        }

        /// <summary>Pasa por el hash los bytes [desde, hasta) del archivo, de a trozos.</summary>
        private static void Hashear(FileStream fs, HashAlgorithm sha, long desde, long hasta)
        {
            fs.Position = desde;
            var buf = new byte[80 * 1024];
            while (desde < hasta)
            {
                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, hasta - desde));
                if (n <= 0) throw new EndOfStreamException();
                sha.TransformBlock(buf, 0, n, null, 0);
                desde += n;
            }
        }
    }
}
