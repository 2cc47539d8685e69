/*
 * Drives Descargador end to end through TiendaFalsa as its HTTP handler, with a fresh folder for
 * each test instance. Every result goes into a list so that Dispose can close the retained streams
 * before deleting the folder. The tests change the fake store's fields to cover resumption, API
 * status codes, signature and hash failures, disk space, reuse of a verified file and
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanleFen.Core;
using Xunit;

namespace LanleFen.Tests
{
    public sealed class DescargadorTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps the folders of concurrently running test classes apart.
        /// </summary>
        private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "LanleFen.Tests", Guid.NewGuid().ToString("N"));
        private readonly TiendaFalsa _tienda = new TiendaFalsa();
        /// <summary>
        /// Results are kept because a retained FileStream left open would make the recursive delete
        /// in Dispose fail.
        /// </summary>
        private readonly List<ResultadoInstalar> _resultados = new List<ResultadoInstalar>();

        /// <summary>
        /// The "2.4.1" segment is the version that TiendaFalsa puts in its signed payload.
        /// </summary>
        private string Final => Path.Combine(_carpeta, "2.4.1", "POSSetup.exe");

        private async Task<ResultadoInstalar> EjecutarAsync(Descargador d = null, CancellationToken ct = default)
        {
            var r = await (d ?? Crear()).EjecutarAsync(ct);
            _resultados.Add(r);
            return r;
        }

        /// <summary>
        /// By default the free space reported is exactly EspacioMinimo, so the disk check passes by
        /// a margin of zero.
        /// </summary>
        private Descargador Crear(Func<string, long> espacioLibre = null)
            => new Descargador(_tienda, new VerificadorEnvelope(_tienda.Clave), Autenticode.Verificar, _carpeta,
                TiendaFalsa.Api, espacioLibre ?? (_ => Descargador.EspacioMinimo));

        public void Dispose()
        {
            foreach (var r in _resultados) r.Retencion?.Dispose();
            if (Directory.Exists(_carpeta)) Directory.Delete(_carpeta, true);
        }

        [Fact]
        public async Task BajaVerificaYDejaElInstaladorAbierto()
        {
            var d = Crear();
            var pasos = new List<(Paso, long, long)>();
            d.Progreso += (p, b, t) => pasos.Add((p, b, t));

            var r = await EjecutarAsync(d);

            Assert.True(r.Ok, r.Detalle);
            Assert.Equal(Final, r.RutaVerificada);
            Assert.Equal(_tienda.Archivo, File.ReadAllBytes(Final));
            Assert.True(r.Retencion.CanRead);
            long total = _tienda.Archivo.Length;
            // The expected sequence is one Consultando event with zeros, then Descargando at 0 and
            // at the full length, then Verificando at 0 of the full length.
            Assert.Equal(new[] { (Paso.Consultando, 0L, 0L), (Paso.Descargando, 0L, total), (Paso.Descargando, total, total), (Paso.Verificando, 0L, total) }, pasos);
            // The log file is expected inside the download folder.
            Assert.NotEmpty(File.ReadAllLines(Path.Combine(_carpeta, "LanleFen.log")));
        }

        [Fact]
        public async Task UnCorteSeRetomaDesdeLoGuardadoYCortesSeguidosSonSinConexion()
        {
            // One cut at byte 2000: the first download body delivers 2000 bytes and then throws an
            // IOException.
            _tienda.Cortes = 1;
            _tienda.CortarEn = 2000;
            var r = await EjecutarAsync();
            Assert.True(r.Ok, r.Detalle);
            // The fourth recorded request must be a GET that asks for the rest of the file with
            // Range bytes=2000-.
            Assert.Equal("GET https://descargas.prueba/POSSetup.exe bytes=2000-", _tienda.Pedidos[3]);
            Assert.Equal(_tienda.Archivo, File.ReadAllBytes(Final));
            r.Retencion.Dispose();
            // The verified file is deleted so that the second run has to download again instead of
            // reusing it.
            File.Delete(Final);

            _tienda.Pedidos.Clear();
            // With CortarEn at 0, every body fails on its first read, so each attempt fails; the
            // run must stop after exactly MaxIntentos GETs.
            _tienda.Cortes = Descargador.MaxIntentos;
            _tienda.CortarEn = 0;
            r = await EjecutarAsync();
            Assert.Equal(FalloInstalar.SinConexion, r.Fallo);
            Assert.Equal(Descargador.MaxIntentos, _tienda.Pedidos.Count(p => p.StartsWith("GET")));
        }

        [Theory]
        [InlineData(HttpStatusCode.ServiceUnavailable, FalloInstalar.ServidorPublicando)]
        [InlineData((HttpStatusCode)429, FalloInstalar.LimiteDeIntentos)]
        [InlineData((HttpStatusCode)426, FalloInstalar.InstaladorObsoleto)]
        [InlineData(HttpStatusCode.InternalServerError, FalloInstalar.SinConexion)]
        public async Task CadaRespuestaDeLaApiTieneSuFallo(HttpStatusCode estado, FalloInstalar fallo)
        {
            // Each API status code maps to its own FalloInstalar; a 500 falls under SinConexion.
            _tienda.EstadoApi = estado;
            Assert.Equal(fallo, (await EjecutarAsync()).Fallo);
        }

        [Fact]
        public async Task UnCuerpoQueNoEsElJsonEsperadoEsSinConexion()
        {
            // "ok" here is the string "true" rather than a boolean, so the body counts as
            // unreadable.
            _tienda.CuerpoApi = "{\"ok\":\"true\"}";
            var r = await EjecutarAsync();
            Assert.Equal(FalloInstalar.SinConexion, r.Fallo);
            Assert.Equal("respuesta de la API ilegible", r.Detalle);
        }

        [Fact]
        public async Task LoQueNoVerificaSeRechazaSinDejarNadaEnDisco()
        {
            // The envelope is signed with a key other than the one the verifier trusts.
            _tienda.ClaveQueFirma = RSA.Create(2048);
            var r = await EjecutarAsync();
            Assert.Equal((FalloInstalar.VerificacionFallida, "manifiesto rechazado: la firma no verifica"), (r.Fallo.Value, r.Detalle));
            _tienda.ClaveQueFirma = null;

            // A plain http download URL has to be rejected as a verification failure.
            _tienda.Url = "http://descargas.prueba/POSSetup.exe";
            Assert.Equal(FalloInstalar.VerificacionFallida, (await EjecutarAsync()).Fallo);
            _tienda.Url = "https://descargas.prueba/POSSetup.exe";

            _tienda.Servido = (byte[])_tienda.Archivo.Clone();
            // Flipping one bit of the served copy leaves the manifest hash, which is computed from
            // Archivo, unchanged, so the download must fail the sha256 check and leave no file
            // behind.
            _tienda.Servido[600] ^= 1;
            r = await EjecutarAsync();
            Assert.Equal(FalloInstalar.VerificacionFallida, r.Fallo);
            Assert.StartsWith("sha256 no calza", r.Detalle);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Final)));
            _tienda.Servido = null;

            // The signed manifest names "Otro", while the PE is signed by "LanleFen Pruebas", so
            // the Authenticode step reports OtroFirmante.
            _tienda.Firmante = "Otro";
            r = await EjecutarAsync();
            Assert.Equal(FalloInstalar.VerificacionFallida, r.Fallo);
            Assert.Equal("Authenticode OtroFirmante (esperado CN=Otro)", r.Detalle);
            Assert.False(File.Exists(Final));
        }

        [Fact]
        public async Task SinEspacioNoSePideNada()
        {
            // One byte below the minimum must fail before any request is sent.
            var r = await EjecutarAsync(Crear(_ => Descargador.EspacioMinimo - 1));
            Assert.Equal(FalloInstalar.DiscoInsuficiente, r.Fallo);
            Assert.Empty(_tienda.Pedidos);
        }

        [Fact]
        public async Task UnInstaladorYaVerificadoNoSeBajaDeNuevo()
        {
            (await EjecutarAsync()).Retencion.Dispose();
            // Clearing the log means only the second run's requests are checked; its API POST is
            // still allowed.
            _tienda.Pedidos.Clear();

            var r = await EjecutarAsync();
            Assert.True(r.Ok, r.Detalle);
            Assert.DoesNotContain(_tienda.Pedidos, p => p.StartsWith("GET"));
        }

        [Fact]
        public async Task CancelarDuranteLaDescargaLanzaOperationCanceled()
        {
            using (var cts = new CancellationTokenSource())
            {
                var d = Crear();
                // The first Descargando event cancels the token. ThrowsAnyAsync also accepts
                // derived types such as TaskCanceledException.
                d.Progreso += (p, b, t) => { if (p == Paso.Descargando) cts.Cancel(); };
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => EjecutarAsync(d, cts.Token));
            }
        }

        [Fact]
        public void LanzarUnaRutaQueNoExisteDicePorQue()
        {
            Assert.Null(Descargador.Lanzar(Path.Combine(_carpeta, "no-existe.exe"), out string detalle));
            Assert.NotEmpty(detalle);
        }
    }
}
