/*
 * Acts as the HTTP handler for the tests. A POST to the API URL gets a JSON body with an envelope
 * signed over a payload that describes Archivo. Every other request is treated as a download: the
 * handler serves the bytes from the requested Range offset and can make the body fail partway. The
 * public fields are settings that each test changes between runs, and Pedidos records every
 * request in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanleFen.Tests
{
    /// <summary>
    /// Hace de API (<c>POST {Api}/descarga/instalador</c>) y de servidor https del archivo, con Range
    /// y con cuerpos que se cortan.
    /// </summary>
    internal sealed class TiendaFalsa : HttpMessageHandler
    {
        public const string Api = "https://tienda.prueba/api-op";

        /// <summary>
        /// The key that the verifier trusts; setting ClaveQueFirma makes the envelope be signed
        /// with a different key.
        /// </summary>
        public readonly RSA Clave = RSA.Create(2048);
        public readonly List<string> Pedidos = new List<string>();
        public byte[] Archivo = File.ReadAllBytes(Sobre.Firmado);
        /// <summary>
        /// When set, these bytes are served in place of Archivo, while the manifest still describes
        /// Archivo.
        /// </summary>
        public byte[] Servido;
        public string Firmante = Sobre.Firmante;
        public RSA ClaveQueFirma;
        public string Url = "https://descargas.prueba/POSSetup.exe";
        public HttpStatusCode EstadoApi = HttpStatusCode.OK;
        /// <summary>
        /// When set, this replaces the whole API response body.
        /// </summary>
        public string CuerpoApi;

        /// <summary>Cuántos cuerpos más se cortan, y en qué byte de lo que se sirve.</summary>
        public int Cortes;
        /// <summary>
        /// An absolute offset in the served file, not relative to the requested range.
        /// </summary>
        public long CortarEn;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            Pedidos.Add(req.Method + " " + req.RequestUri + " " + req.Headers.Range);
            // EstadoApi sets the status of API replies; download replies overwrite it at the
            // status line below, so a non-OK EstadoApi affects only the POST.
            var resp = new HttpResponseMessage(EstadoApi) { RequestMessage = req };
            if (req.Method == HttpMethod.Post && req.RequestUri.ToString() == Api + "/descarga/instalador")
            {
                // Convert.ToHexString returns uppercase hex, which the verifier lowercases.
                string payload = Sobre.Payload("2.4.1", Convert.ToHexString(SHA256.HashData(Archivo)), Archivo.Length, Firmante);
                resp.Content = new StringContent(CuerpoApi ?? JsonSerializer.Serialize(new
                {
                    ok = true,
                    manifest = Sobre.Firmar(ClaveQueFirma ?? Clave, payload),
                    url = Url,
                    release = "prueba",
                }));
                return Task.FromResult(resp);
            }

            byte[] servido = Servido ?? Archivo;
            // Only the start of the first range is honored. For example, "bytes=2000-" gives 2000,
            // and no header gives 0.
            long desde = req.Headers.Range?.Ranges.First().From ?? 0;
            byte[] resto = servido.Skip((int)desde).ToArray();
            resp.StatusCode = desde > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK;
            // Cortes is decremented on every download. While it is positive, the body is cut at
            // CortarEn - desde bytes into the slice; with CortarEn 0 and desde 2000 the cut is at
            // -2000, so the first read fails.
            resp.Content = new StreamContent(Cortes-- > 0 ? new Cortado(resto, CortarEn - desde) : new MemoryStream(resto));
            // For example, desde 2000 of a 5000-byte file gives "bytes 2000-4999/5000".
            if (desde > 0) resp.Content.Headers.ContentRange = new ContentRangeHeaderValue(desde, servido.Length - 1, servido.Length);
            return Task.FromResult(resp);
        }

        /// <summary>Anuncia todo el largo, pero la lectura falla al llegar al corte.</summary>
        private sealed class Cortado : MemoryStream
        {
            private readonly long _corte;

            public Cortado(byte[] datos, long corte) : base(datos) { _corte = corte; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Reads are clamped so that exactly _corte bytes get through; the next read
                // throws.
                if (Position >= _corte) throw new IOException("conexion cortada");
                return base.Read(buffer, offset, (int)Math.Min(count, _corte - Position));
            }
        }
    }
}
